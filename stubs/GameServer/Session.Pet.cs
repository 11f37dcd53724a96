// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Pet.cs: the pet (PET_*), and the pet and vehicle items the character holds in its bag.
// Layouts follow the client's parsers (World/RanPetClient.cs, WorldNet.Fashion.cs HandlePlayerItems).
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>The pet that lives in a pet card.</summary>
    public sealed partial class PetState
    {
        public int DbNum { get; set; }
        public long CardGuid { get; set; }
        public string Name { get; set; } = "";
        public int Full { get; set; }
        public int MaxFull { get; set; } = PetRules.MaxFull;
        public List<int[]> Learned { get; set; } = new List<int[]>();   // mid, sid, level
        public int[] Active { get; set; } = { -1, -1, -1, -1 };         // slot A mid, sid, slot B mid, sid
        public bool Out { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public sealed partial class Character
    {
        public PetState Pet { get; set; }
    }

    /// <summary>The stand-in's item kinds (mainIds 140-149 of Data/items) and its plain pet rules.</summary>
    public static class PetRules
    {
        public const int Card = 140, Food = 141, RenameTag = 142, SkillBook = 143;
        public const int Vehicle = 144, Battery = 145, BoostKit = 146, PaintCard = 147, Part = 148;
        public const int MaxFull = 1000, StartFull = 400, FoodFull = 300, MinFull = 10;
        public const int CrowMid = 1, CrowSid = 0;      // the pet's look: the card's row names crow 1/0
        public const int BookSkillMid = 60, BookSkillSid = 1;   // the lesson's skill (its row's skillBook)

        /// <summary>What a new character is given: pet card, two foods, a name tag, a lesson, a bike, two batteries, a booster kit, a paint card, a part.</summary>
        public static readonly int[] Starter = { Card, Food, Food, RenameTag, SkillBook, Vehicle, Battery, Battery, BoostKit, PaintCard, Part };

        /// <summary>Food and batteries pile in one bag cell (their rows: pileMax 10).</summary>
        public static bool Stacks(int mid) => mid == Food || mid == Battery;

        /// <summary>The client's pet-name rule (its refusal text: 4-12 characters, no spaces): 1 fine, 4 bad length, 9 bad name.</summary>
        public static int NameCode(string name)
        {
            string t = name ?? "";
            if (t.Length < 4 || t.Length > 12) return 4;
            return Session.NameCode(t) == 1 ? 1 : 9;
        }
    }

    public sealed partial class Session
    {
        private int PetGaeaId => 2_000_000 + ch.ChaNum;

        /// <summary>Gives the starter pet and vehicle items once, puts a pet that was out back in
        /// its card, sends the bag, and shows the newcomer the pets already out.</summary>
        [OnEnterWorld]
        private void PetEnterWorld()
        {
            GiveStarterItems();
            if (ch.Pet != null) ch.Pet.Out = false;
            SendItems("bag");
            foreach (var other in Others.Where(s => s.ch?.Pet?.Out == true))
                Send(NetMsgType.NET_MSG_PET_SPAWN_BRD, other.PetSpawnRecord(), $"'{other.ch.Name}''s pet");
        }

        // ---- the pet -------------------------------------------------------------------------

        /// <summary>The pet of that card, made on its first use.</summary>
        private PetState PetOfCard(HeldItem card)
        {
            if (ch.Pet == null || ch.Pet.CardGuid != card.Guid)
                ch.Pet = new PetState { DbNum = ch.ChaNum * 10 + 1, CardGuid = card.Guid, Name = "Puppy", Full = PetRules.StartFull };
            return ch.Pet;
        }

        /// <summary>
        /// 9382 as HandleInfo reads it: i32 petDbNum, gaeaId (0 = not out), ownerNum, str name,
        /// u8 petType, i32 crowMid, crowSid, i16 style, color, f32 walk, run, i32 full, maxFull,
        /// u8 skill slots, 2 × (i32 mid, sid) active, u8 learned count + (i32 mid, sid, i16 level),
        /// f32 x, y, z, u8 sad, i32 skin mid, sid, f32 scale, i32 seconds, u8 styles, u8 colour
        /// changeable, and per accessory slot u8 held + its record.
        /// </summary>
        private void SendPetInfo()
        {
            var pet = ch.Pet;
            var w = new Pw().I32(pet.DbNum).I32(pet.Out ? PetGaeaId : 0).I32(ch.ChaNum).Str16(pet.Name)
                .U8(0).I32(PetRules.CrowMid).I32(PetRules.CrowSid).U16(pet.Style).U16(pet.Color)
                .F32(15f).F32(35f).I32(pet.Full).I32(pet.MaxFull).U8(pet.SkillSlots)
                .I32(pet.Active[0]).I32(pet.Active[1]).I32(pet.Active[2]).I32(pet.Active[3])
                .U8(pet.Learned.Count);
            foreach (var l in pet.Learned) w.I32(l[0]).I32(l[1]).U16(l[2]);
            PetInfoTail(w.F32(pet.X).F32(pet.Y).F32(pet.Z).U8(0), pet);   // skin, looks, accessories: Session.PetCards.cs
            Send(NetMsgType.NET_MSG_PET_INFO, w, $"pet '{pet.Name}' {(pet.Out ? "out" : "in its card")}, full {pet.Full}/{pet.MaxFull}");
        }

        /// <summary>9383 as HandleSpawn reads it: i32 gaeaId, ownerNum, str name, i32 crowMid, crowSid, i16 style, color, f32 x, y, z, u8 sad.</summary>
        private Pw PetSpawnRecord() =>
            new Pw().I32(PetGaeaId).I32(ch.ChaNum).Str16(ch.Pet.Name).I32(PetRules.CrowMid).I32(PetRules.CrowSid)
                .U16(ch.Pet.Style).U16(ch.Pet.Color).F32(ch.Pet.X).F32(ch.Pet.Y).F32(ch.Pet.Z).U8(0);

        /// <summary>Those who see the character: the others in the world on its channel and map.</summary>
        private IEnumerable<Session> Others => Program.Sessions.Where(s => s != this && s.inWorld && s.channel == channel && s.worldMap == worldMap);

        /// <summary>9380: i64 card guid. Reply 9381 u8 (0 out, 2 not a pet card, 3 not in the bag,
        /// 4 too hungry, 1 a pet already out); then the pet's info, and its spawn to the others.</summary>
        [Handles(NetMsgType.NET_MSG_PET_CARD_USE)]
        private void OnPetCardUse(byte[] p)
        {
            var card = BagItem(new Pr(p).I64());
            int fb = card == null ? 3 : card.Mid != PetRules.Card ? 2 : ch.Pet?.Out == true ? 1 : 0;
            if (fb == 0 && PetOfCard(card).Full < PetRules.MinFull) fb = 4;
            Send(NetMsgType.NET_MSG_PET_CARD_USE_FB, new Pw().U8(fb), fb == 0 ? "pet out" : $"refused ({fb})");
            if (fb != 0) return;
            var pet = ch.Pet;
            pet.Out = true;
            pet.X = ch.X + 2f; pet.Y = ch.Y; pet.Z = ch.Z + 2f;
            SendPetInfo();
            foreach (var o in Others) o.Send(NetMsgType.NET_MSG_PET_SPAWN_BRD, PetSpawnRecord(), $"'{ch.Name}''s pet");
        }

        /// <summary>9385: i32 gaeaId, i32 petDbNum. The pet goes back in its card: its info with
        /// gaeaId 0, its despawn (9384 i32 gaeaId) to the others.</summary>
        [Handles(NetMsgType.NET_MSG_PET_UNUSE)]
        private void OnPetUnuse(byte[] p)
        {
            var r = new Pr(p);
            int gaeaId = r.I32();
            if (ch.Pet?.Out != true || gaeaId != PetGaeaId) { Log("   no such pet out"); return; }
            ch.Pet.Out = false;
            SendPetInfo();
            foreach (var o in Others) o.Send(NetMsgType.NET_MSG_PET_DESPAWN_BRD, new Pw().I32(gaeaId), $"'{ch.Name}''s pet");
        }

        /// <summary>9386: i32 gaeaId, f32 cur x, y, z, f32 target x, y, z, i32 flags; the pet's
        /// place is kept, and the others get 9388: i32 gaeaId, u8 1 (moving), cur, target, flags.</summary>
        [Handles(NetMsgType.NET_MSG_PET_GOTO)]
        private void OnPetGoto(byte[] p)
        {
            var r = new Pr(p);
            int gaeaId = r.I32();
            float cx = r.F32(), cy = r.F32(), cz = r.F32(), tx = r.F32(), ty = r.F32(), tz = r.F32();
            int flags = r.I32();
            if (ch.Pet?.Out != true || gaeaId != PetGaeaId) return;
            ch.Pet.X = tx; ch.Pet.Y = ty; ch.Pet.Z = tz;
            foreach (var o in Others)
                o.Send(NetMsgType.NET_MSG_PET_MOVE_BRD, new Pw().I32(gaeaId).U8(1).F32(cx).F32(cy).F32(cz).F32(tx).F32(ty).F32(tz).I32(flags),
                       $"'{ch.Name}''s pet goes to ({tx:0.#}, {tz:0.#})");
        }

        /// <summary>9387: i32 gaeaId, f32 x, y, z, i32 flags; the others get 9388 with state 0 (stopped) there.</summary>
        [Handles(NetMsgType.NET_MSG_PET_STOP)]
        private void OnPetStop(byte[] p)
        {
            var r = new Pr(p);
            int gaeaId = r.I32();
            float x = r.F32(), y = r.F32(), z = r.F32();
            int flags = r.I32();
            if (ch.Pet?.Out != true || gaeaId != PetGaeaId) return;
            ch.Pet.X = x; ch.Pet.Y = y; ch.Pet.Z = z;
            foreach (var o in Others)
                o.Send(NetMsgType.NET_MSG_PET_MOVE_BRD, new Pw().I32(gaeaId).U8(0).F32(x).F32(y).F32(z).F32(x).F32(y).F32(z).I32(flags),
                       $"'{ch.Name}''s pet stops at ({x:0.#}, {z:0.#})");
        }

        /// <summary>9408: i32 gaeaId, i16 act; the others see it (9409, the same fields).</summary>
        [Handles(NetMsgType.NET_MSG_PET_FUNNY)]
        private void OnPetFunny(byte[] p)
        {
            var r = new Pr(p);
            int gaeaId = r.I32(), act = r.U16();
            if (ch.Pet?.Out != true || gaeaId != PetGaeaId) return;
            foreach (var o in Others) o.Send(NetMsgType.NET_MSG_PET_FUNNY_BRD, new Pw().I32(gaeaId).U16(act), $"'{ch.Name}''s pet plays");
        }

        /// <summary>
        /// 9390: i64 card guid, i64 food guid. Reply 9391 u8 result, i32 petDbNum, i32 full:
        /// 0 fed (the food leaves the bag), 3 not the card of a pet, 2 not pet food, 1 with full 0
        /// the pet is not out, 1 with its full the pet is full.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_PET_GIVE_FOOD)]
        private void OnPetGiveFood(byte[] p)
        {
            var r = new Pr(p);
            var card = BagItem(r.I64());
            var food = BagItem(r.I64());
            var pet = ch.Pet;
            int fb = card == null || card.Mid != PetRules.Card ? 3
                   : food == null || food.Mid != PetRules.Food ? 2
                   : pet == null || pet.CardGuid != card.Guid || !pet.Out ? 1
                   : pet.Full >= pet.MaxFull ? 1
                   : 0;
            int full = fb == 1 && pet?.Out == true ? pet.Full : 0;
            if (fb == 0)
            {
                pet.Full = Math.Min(pet.MaxFull, pet.Full + PetRules.FoodFull);
                full = pet.Full;
                Spend(food);
            }
            Send(NetMsgType.NET_MSG_PET_GIVE_FOOD_FB, new Pw().U8(fb).I32(pet?.DbNum ?? 0).I32(full), fb == 0 ? $"fed: full {full}" : $"refused ({fb})");
            if (fb == 0) SendItems("bag");
        }

        /// <summary>
        /// 9396: i64 name-tag guid, str name. Reply 9397 u8 result, i32 the pet's id (the client
        /// matches it to the gaea id of its pet), str name: 1 renamed (the tag leaves the bag),
        /// 2 no tag, 3 not a name tag, 4 length, 9 letters, 0 no pet out.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_PET_RENAME)]
        private void OnPetRename(byte[] p)
        {
            var r = new Pr(p);
            var tag = BagItem(r.I64());
            string name = r.Str16();
            int fb = ch.Pet?.Out != true ? 0
                   : tag == null ? 2
                   : tag.Mid != PetRules.RenameTag ? 3
                   : PetRules.NameCode(name);
            if (fb == 1)
            {
                ch.Pet.Name = name;
                Spend(tag);
            }
            Send(NetMsgType.NET_MSG_PET_RENAME_FB, new Pw().U8(fb).I32(ch.Pet?.Out == true ? PetGaeaId : 0).Str16(name),
                 fb == 1 ? $"pet renamed '{name}'" : $"refused '{name}' ({fb})");
            if (fb != 1) return;
            SendItems("bag");
            foreach (var o in Others) o.Send(NetMsgType.NET_MSG_PET_SPAWN_BRD, PetSpawnRecord(), $"'{ch.Name}''s pet renamed");
        }

        /// <summary>
        /// 9392: i64 lesson guid. Reply 9393 u8 result, i32 petDbNum, i32 skill mid: 1 learned
        /// (the lesson leaves the bag; the pet's info follows with it), 2 no lesson, 3 not a pet
        /// lesson, 4 known already, 0 no pet out.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_PET_LEARN_SKILL)]
        private void OnPetLearnSkill(byte[] p)
        {
            var book = BagItem(new Pr(p).I64());
            var pet = ch.Pet;
            int fb = pet?.Out != true ? 0
                   : book == null ? 2
                   : book.Mid != PetRules.SkillBook ? 3
                   : pet.Learned.Any(l => l[0] == PetRules.BookSkillMid && l[1] == PetRules.BookSkillSid) ? 4
                   : 1;
            if (fb == 1)
            {
                pet.Learned.Add(new[] { PetRules.BookSkillMid, PetRules.BookSkillSid, 0 });
                Spend(book);
            }
            Send(NetMsgType.NET_MSG_PET_LEARN_SKILL_FB, new Pw().U8(fb).I32(pet?.DbNum ?? 0).I32(PetRules.BookSkillMid),
                 fb == 1 ? $"pet learned {PetRules.BookSkillMid}/{PetRules.BookSkillSid}" : $"refused ({fb})");
            if (fb != 1) return;
            SendItems("bag");
            SendPetInfo();
        }

        /// <summary>
        /// 9394: i16 slot, i32 mid, sid (a negative id empties the slot). Reply 9447 u8 result,
        /// u8 slot, i32 mid, sid: 0 done (the pet's info follows), 1 no pet out, 2 the slot is not
        /// open (one is), 3 not learned, 4 in the other slot already.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_PET_CHANGE_ACTIVE_SKILL)]
        private void OnPetActiveSkill(byte[] p)
        {
            var r = new Pr(p);
            int slot = (short)r.U16(), mid = r.I32(), sid = r.I32();
            var pet = ch.Pet;
            bool clear = mid < 0 || sid < 0;
            int fb = pet?.Out != true ? 1
                   : slot < 0 || slot >= pet.SkillSlots ? 2
                   : clear ? 0
                   : !pet.Learned.Any(l => l[0] == mid && l[1] == sid) ? 3
                   : pet.Active[2 - slot * 2] == mid && pet.Active[3 - slot * 2] == sid ? 4
                   : 0;
            if (fb == 0) { pet.Active[slot * 2] = clear ? -1 : mid; pet.Active[slot * 2 + 1] = clear ? -1 : sid; }
            Send(NetMsgType.NET_MSG_PET_CHANGE_ACTIVE_SKILL_FB, new Pw().U8(fb).U8(slot).I32(mid).I32(sid),
                 fb == 0 ? $"slot {slot}: {mid}/{sid}" : $"refused ({fb})");
            if (fb == 0) SendPetInfo();
        }

        /// <summary>
        /// 9415: i64 card guid. Reply 9416 as HandleCardInfoFb reads it: i64 guid, u8 ok, i32
        /// petDbNum, str name, u8 petType, i32 full, maxFull, u8 slots, u8 learned count +
        /// (i32 mid, sid), 2 × (i32 mid, sid) active, i16 style, color, i32 skin mid, sid, seconds.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_PET_CARD_INFO_REQ)]
        private void OnPetCardInfo(byte[] p)
        {
            long guid = new Pr(p).I64();
            var card = BagItem(guid);
            bool ok = card != null && card.Mid == PetRules.Card;
            var pet = ok ? PetOfCard(card) : new PetState();
            var w = new Pw().I64(guid).U8(ok ? 1 : 0).I32(pet.DbNum).Str16(pet.Name).U8(0).I32(pet.Full).I32(pet.MaxFull).U8(1)
                .U8(pet.Learned.Count);
            foreach (var l in pet.Learned) w.I32(l[0]).I32(l[1]);
            w.I32(pet.Active[0]).I32(pet.Active[1]).I32(pet.Active[2]).I32(pet.Active[3]).U16(0).U16(0x7FFF).I32(-1).I32(-1).I32(0);
            Send(NetMsgType.NET_MSG_PET_CARD_INFO_FB, w, ok ? $"card of '{pet.Name}'" : "not a pet card");
        }
    }

    // ---- the bag (the Items area's, Session.Items.cs) --------------------------------------------
    // The pet and vehicle handlers touch the bag only through the members below.

    public sealed partial class Character
    {
        /// <summary>The pet and vehicle items were given (once, on entering the world).</summary>
        public bool PetVehicleGiven { get; set; }
    }

    public sealed partial class Session
    {
        /// <summary>The pet and vehicle items, given once (both areas' enter-world hooks ask, in either order).</summary>
        private void GiveStarterItems()
        {
            GiveStartingItems();
            if (ch.PetVehicleGiven) return;
            ch.PetVehicleGiven = true;
            foreach (int mid in PetRules.Starter) Give(mid, 0, 1);
            Store.Save();
        }

        /// <summary>The whole item leaves the bag (it goes somewhere else, keeping its guid).</summary>
        private void TakeOut(HeldItem item) => ch.Items.Remove(item);

        /// <summary>An item comes back to the first free bag cell.</summary>
        private void PutBack(long guid, int mid, int sid) =>
            ch.Items.Add(new HeldItem { Guid = guid, Mid = mid, Sid = sid, Cell = FreeCell() });

        /// <summary>An item record as TryReadItemRecord reads it: i32 mid, sid, count, i64 bornTime, u8 sb, color,
        /// grade, 5 random bytes, i64 guid, u8 option count (0), u8 tail length (0).</summary>
        private static Pw ItemRecord(Pw w, int mid, int sid, int count, long guid) =>
            w.I32(mid).I32(sid).I32(count).I64(0).U8(0).U8(0).U8(0).Raw(new byte[5]).I64(guid).U8(0).U8(0);

    }
}
