// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.PetCards.cs: the pet's cards (twin skill slot 9411, skin pack 9413, colour and style 9398) and its
// accessories (9418 on, 9445 off). Layouts follow the client's parsers (World/RanPetClient.cs); the pet's info
// (Session.Pet.cs) carries what they change.
using System;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class PetState
    {
        public int SkillSlots { get; set; } = 1;
        public int Style { get; set; }
        public int Color { get; set; } = 0x7FFF;          // 5:5:5, white
        public int SkinMid { get; set; } = -1;
        public int SkinSid { get; set; } = -1;
        public long SkinUntil { get; set; }               // unix seconds
        public HeldItem[] Accessories { get; set; } = new HeldItem[PetCardRules.AccSlots];
    }

    /// <summary>The item kinds (typeId) of the pet's cards and the stand-in's plain rules for them.</summary>
    public static class PetCardRules
    {
        public const int DualSkill = 59, SkinPack = 52, ColorCard = 38, StyleCard = 39;
        public const int AccSlots = 2, FirstAccSuit = 9;   // suits 9 and 10: the pet's accessory slots A and B
        public const int Styles = 4;                       // the styles the pet may take
        public const int SkinSeconds = 3600;
        public const float SkinScale = 1f;
    }

    public sealed partial class Session
    {
        private int SkinSecondsLeft(PetState pet) =>
            pet.SkinMid < 0 ? 0 : (int)Math.Max(0, pet.SkinUntil - DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        /// <summary>The pet info's tail after the sad flag: i32 skin mid, sid, f32 scale, i32 seconds left, u8 styles,
        /// u8 colour changeable (1), and per accessory slot u8 held + the item's record.</summary>
        private void PetInfoTail(Pw w, PetState pet)
        {
            bool skin = SkinSecondsLeft(pet) > 0;
            w.I32(skin ? pet.SkinMid : -1).I32(skin ? pet.SkinSid : -1).F32(PetCardRules.SkinScale).I32(SkinSecondsLeft(pet))
             .U8(PetCardRules.Styles).U8(1);
            foreach (var acc in pet.Accessories)
            {
                w.U8(acc == null ? 0 : 1);
                if (acc != null) Record(w, acc);
            }
        }

        /// <summary>The pet that is out, with the card of that kind in the bag; the fb to send when there is none.</summary>
        private (PetState pet, HeldItem card) PetCardUse(long guid, int typeId)
        {
            var card = BagItem(guid);
            return (ch.Pet?.Out == true ? ch.Pet : null, card != null && ItemData.Get(card.Mid, card.Sid)?.TypeId == typeId ? card : null);
        }

        /// <summary>9411: i64 card guid [, i64 pet card guid]. Reply 9412 u8 result, u8 slots: 0 the pet's second skill
        /// slot opens (the card leaves the bag, its info follows), 2 not a twin skill card, 3 not this pet's card,
        /// 4 open already, 5 no pet out.</summary>
        [Handles(NetMsgType.NET_MSG_PET_SKILL_SLOT_EXPANSION)]
        private void OnPetDualSkill(byte[] p)
        {
            var r = new Pr(p);
            var (pet, card) = PetCardUse(r.I64(), PetCardRules.DualSkill);
            long petCard = r.Left >= 8 ? r.I64() : 0;
            int fb = pet == null ? 5 : card == null ? 2 : petCard != 0 && petCard != pet.CardGuid ? 3 : pet.SkillSlots >= 2 ? 4 : 0;
            if (fb == 0)
            {
                pet.SkillSlots = 2;
                Spend(card);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_PET_SKILL_SLOT_EXPANSION_FB, new Pw().U8(fb).U8(pet?.SkillSlots ?? 0), fb == 0 ? "pet has two skill slots" : $"refused ({fb})");
            if (fb != 0) return;
            SendItems("after the twin skill card");
            SendPetInfo();
        }

        /// <summary>9413: i64 skin pack guid. Reply 9414 i32 pet gaea id, u8 result, i32 mid, sid, f32 scale, i32 seconds,
        /// str name: 2 the pet takes the look of a crow drawn from the stand-in's mobs for an hour (the pack leaves the
        /// bag; the others see it too), 0 not a skin pack, 100 no pet out.</summary>
        [Handles(NetMsgType.NET_MSG_PET_SKIN_PACK_OPEN)]
        private void OnPetSkinPack(byte[] p)
        {
            var (pet, card) = PetCardUse(new Pr(p).I64(), PetCardRules.SkinPack);
            int fb = pet == null ? 100 : card == null ? 0 : 2;
            var kinds = new[] { FightWorld.Slime, FightWorld.Boar, FightWorld.Brute };
            var kind = kinds[Random.Shared.Next(kinds.Length)];
            if (fb == 2)
            {
                pet.SkinMid = kind.Main; pet.SkinSid = 0;
                pet.SkinUntil = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + PetCardRules.SkinSeconds;
                Spend(card);
                Store.Save();
            }
            var w = new Pw().I32(pet == null ? 0 : PetGaeaId).U8(fb).I32(fb == 2 ? kind.Main : -1).I32(fb == 2 ? 0 : -1)
                .F32(PetCardRules.SkinScale).I32(fb == 2 ? PetCardRules.SkinSeconds : 0).Str16(fb == 2 ? kind.Name : "");
            Send(NetMsgType.NET_MSG_PET_SKIN_PACK_FB, w, fb == 2 ? $"pet looks like '{kind.Name}'" : $"refused ({fb})");
            if (fb != 2) return;
            SendItems("after the skin pack");
            foreach (var o in Others) o.Send(NetMsgType.NET_MSG_PET_SKIN_PACK_FB, w, $"'{ch.Name}''s pet's look");
        }

        /// <summary>9398: i64 card guid, u8 kind (0 colour, 1 style), i16 value. Reply 9417 u8 result, u8 kind, i16 style,
        /// i16 colour: 2 colour changed, 1 style changed (the card leaves the bag; the others get 9399 i32 pet gaea id,
        /// i16 style, i16 colour), 3 no such card, 4 not a card of that kind, 5 no such style, 100 no pet out.</summary>
        [Handles(NetMsgType.NET_MSG_PET_CHANGE_COLOR_STYLE)]
        private void OnPetColorStyle(byte[] p)
        {
            var r = new Pr(p);
            var card = BagItem(r.I64());
            int kind = r.U8(), value = (short)r.U16();
            var pet = ch.Pet?.Out == true ? ch.Pet : null;
            int want = kind == 0 ? PetCardRules.ColorCard : PetCardRules.StyleCard;
            int fb = pet == null ? 100 : card == null ? 3 : ItemData.Get(card.Mid, card.Sid)?.TypeId != want ? 4
                   : kind != 0 && (value < 0 || value >= PetCardRules.Styles) ? 5 : kind == 0 ? 2 : 1;
            if (fb == 1 || fb == 2)
            {
                if (kind == 0) pet.Color = value & 0x7FFF; else pet.Style = value;
                Spend(card);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_PET_COLOR_STYLE_FB, new Pw().U8(fb).U8(kind).U16(pet?.Style ?? 0).U16(pet?.Color ?? 0),
                 fb <= 2 && fb > 0 ? $"pet style {pet.Style}, colour {pet.Color:X4}" : $"refused ({fb})");
            if (fb != 1 && fb != 2) return;
            SendItems("after the pet card");
            foreach (var o in Others)
                o.Send(NetMsgType.NET_MSG_PET_COLOR_STYLE_BRD, new Pw().I32(PetGaeaId).U16(pet.Style).U16(pet.Color), $"'{ch.Name}''s pet's look");
        }

        /// <summary>9419 as HandleAccFb reads it: u8 result, u8 suit, u8 held + the record of what the slot holds; the
        /// others get 9446: i32 pet gaea id, u8 suit, i32 mid, sid (-1 none).</summary>
        private void SendPetAccessory(int fb, int suit, PetState pet)
        {
            int slot = suit - PetCardRules.FirstAccSuit;
            var acc = fb == 1 ? pet.Accessories[slot] : null;
            var w = new Pw().U8(fb).U8(suit).U8(acc == null ? 0 : 1);
            if (acc != null) Record(w, acc);
            Send(NetMsgType.NET_MSG_PET_ACC_FB, w, fb == 1 ? $"pet slot {suit}: {(acc == null ? "empty" : $"{acc.Mid}/{acc.Sid}")}" : $"refused ({fb})");
            if (fb != 1) return;
            Store.Save();
            SendItems("after the pet's accessory");
            foreach (var o in Others)
                o.Send(NetMsgType.NET_MSG_PET_ACC_BRD, new Pw().I32(PetGaeaId).U8(suit).I32(acc?.Mid ?? -1).I32(acc?.Sid ?? -1), $"'{ch.Name}''s pet's accessory");
        }

        /// <summary>9418: i64 item guid, u8 suit. 1 the accessory goes on the pet (what the slot held comes back to the
        /// bag), 3 not a pet's accessory, 2 not for that slot, 100 no pet out.</summary>
        [Handles(NetMsgType.NET_MSG_PET_ACC_TO_SLOT)]
        private void OnPetAccessoryOn(byte[] p)
        {
            var r = new Pr(p);
            var item = BagItem(r.I64());
            int suit = r.U8();
            var pet = ch.Pet?.Out == true ? ch.Pet : null;
            var row = item == null ? null : ItemData.Get(item.Mid, item.Sid);
            int slot = suit - PetCardRules.FirstAccSuit;
            int fb = pet == null ? 100 : row == null || row.SuitSlot < PetCardRules.FirstAccSuit || row.SuitSlot >= PetCardRules.FirstAccSuit + PetCardRules.AccSlots ? 3
                   : row.SuitSlot != suit ? 2 : 1;
            if (fb == 1)
            {
                if (pet.Accessories[slot] is HeldItem old) PutBack(old.Guid, old.Mid, old.Sid);
                TakeOut(item);
                item.Cell = -1;
                pet.Accessories[slot] = item;
            }
            SendPetAccessory(fb, suit, pet);
        }

        /// <summary>9445: u8 suit. 1 the accessory comes back to the bag, 0 nothing there, 100 no pet out.</summary>
        [Handles(NetMsgType.NET_MSG_PET_ACC_SLOT_TO_INVEN)]
        private void OnPetAccessoryOff(byte[] p)
        {
            int suit = p.Length > 0 ? p[0] : -1;
            var pet = ch.Pet?.Out == true ? ch.Pet : null;
            int slot = suit - PetCardRules.FirstAccSuit;
            var acc = pet == null || slot < 0 || slot >= PetCardRules.AccSlots ? null : pet.Accessories[slot];
            int fb = pet == null ? 100 : acc == null ? 0 : 1;
            if (fb == 1)
            {
                PutBack(acc.Guid, acc.Mid, acc.Sid);
                pet.Accessories[slot] = null;
            }
            SendPetAccessory(fb, suit, pet);
        }
    }
}
