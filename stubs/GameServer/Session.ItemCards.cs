// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.ItemCards.cs: the cards used from the bag that change the character: its look (hair, hair style, hair
// colour, face), name, gender, class, school, placed stats, scale, name colour and kill feed, a firecracker, a
// character slot, premium days, a worn piece's colours, and the costume over a piece (put on, washed off, split off).
// Each card leaves the bag when it does its job; what the others see goes to them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Account
    {
        /// <summary>Character slots added by character cards, over Store.MaxCharacters.</summary>
        public int CardSlots { get; set; }
        /// <summary>Until when (unix seconds) premium sets made the account premium.</summary>
        public long PremiumUntil { get; set; }
    }

    public sealed partial class HeldItem
    {
        /// <summary>The costume a piece wears over its look (a disguise item put on it), 0 for none.</summary>
        public int DisguiseMid { get; set; }
        public int DisguiseSid { get; set; }
    }

    public sealed partial class Character
    {
        /// <summary>The colours costume colour cards gave worn pieces: [slot, colour 1, colour 2].</summary>
        public List<int[]> ItemColors { get; set; } = new List<int[]>();
    }

    public sealed partial class Session
    {
        // Envelope inner ids (Ep1ItemCards, Ep1Gaps1, Ep7ItemColorNet).
        private const ushort DisguiseReq = 3394, DisguiseFb = 3395, CleanserReq = 3447, CleanserFb = 3448, ResetSkStReq = 3450, ResetSkStFb = 3451,
            CharCardReq = 3456, CharCardFb = 3457, PremiumReq = 3465, PremiumFb = 3466, DisjunctionReq = 3483, DisjunctionFb = 3484,
            ItemColorReq = 4714, ItemColorFb = 4715, ItemColorBrd = 4716;

        /// <summary>The character slots of this account: the plain ones and those added by cards.</summary>
        private int Slots => Store.MaxCharacters + account.CardSlots;

        /// <summary>The first bag item of that card kind (the Ep1 card requests name no guid), or null.</summary>
        private HeldItem CardOfType(int typeId) => ch.Items.FirstOrDefault(i => i.Slot < 0 && ItemData.Get(i.Mid, i.Sid)?.TypeId == typeId);

        /// <summary>The bag item of that guid if it is a card of that kind, or null.</summary>
        private HeldItem CardByGuid(long guid, int typeId) =>
            BagItem(guid) is HeldItem it && ItemData.Get(it.Mid, it.Sid)?.TypeId == typeId ? it : null;

        /// <summary>A changed look or name: a new spawn record to the others on the map (the client compares name, class,
        /// sex, face, hair and hair colour, and builds the avatar anew when one differs).</summary>
        private void LookToOthers(string note)
        {
            foreach (var other in Others) other.Send(NetMsgType.NET_MSG_PLAYER_SPAWN, SpawnRecord(), $"'{ch.Name}' {note}");
        }

        // ---- look, name, gender, class ---------------------------------------------------------

        /// <summary>
        /// 9510: i64 card guid, u8 kind (0 hair card, 1 hair style, 2 hair colour, 3 face), u16 value → 9511 as
        /// HandleLookChangeFb reads it: u8 kind, i32 num (1 done, 2 no such card, 3 the card is not of that kind or the
        /// value is none of its choices), u16 value. Done: the card is spent, the bag and the look to the others.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_LOOK_CHANGE)]
        private void OnLookChange(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64();
            int kind = r.U8(), value = r.U16();
            var card = BagItem(guid);
            int type = card == null ? 0 : ItemData.Get(card.Mid, card.Sid)?.TypeId ?? 0;
            int want = kind switch { 0 => 24, 1 => 32, 2 => 33, 3 => 53, _ => -1 };
            bool inRange = kind == 3 ? value <= 6 : kind == 2 || value <= 8;     // the window's chips: faces 0-6, hair 0-8
            int num = card == null ? 2 : type != want || !inRange ? 3 : 1;
            if (num == 1)
            {
                if (kind == 3) ch.Face = value;
                else if (kind == 2) ch.HairColor = value;
                else ch.Hair = value;
                Spend(card);
                Store.Save();
                SendItems("look card spent");
                LookToOthers($"look {kind} is {value}");
            }
            Send(NetMsgType.NET_MSG_LOOK_CHANGE_FB, new Pw().U8(kind).I32(num).U16(value), $"look {kind} -> {value}: {num}");
        }

        /// <summary>
        /// 9513: i64 card guid, u16 length + UTF-8 name → 9514 as HandleRenameFb reads it: i32 num, u16 length + UTF-8
        /// name. 1 done, 2 no such card, 3 not a rename card, 4 the length rule, 7 a letter the rule refuses, 6 the
        /// name is taken. Done: the card is spent, the bag, and the new name to the others.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_RENAME_REQ)]
        private void OnRename(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64();
            string name = Encoding.UTF8.GetString(r.Bytes(r.U16())).Trim();
            var card = BagItem(guid);
            int rule = NameCode(name);
            int num = card == null ? 2
                    : ItemData.Get(card.Mid, card.Sid)?.TypeId != 31 ? 3
                    : rule == 3 ? 4 : rule == 8 ? 7
                    : Store.NameTaken(name) ? 6 : 1;
            string old = ch.Name;
            if (num == 1)
            {
                ch.Name = name;
                Spend(card);
                Store.Save();
                SendItems("rename card spent");
                LookToOthers($"was '{old}'");
            }
            byte[] b = Encoding.UTF8.GetBytes(num == 1 ? name : "");
            Send(NetMsgType.NET_MSG_RENAME_FB, new Pw().I32(num).U16(b.Length).Raw(b), $"rename '{old}' -> '{name}': {num}");
        }

        /// <summary>The class of the other sex (the client's OppositeClassIndex).</summary>
        private static int OppositeClass(int c) => c switch
        {
            0 => 6, 6 => 0, 1 => 7, 7 => 1, 2 => 8, 8 => 2, 3 => 9, 9 => 3, 4 => 5, 5 => 4,
            >= 10 and <= 19 => c % 2 == 1 ? c - 1 : c + 1,
            _ => c,
        };

        /// <summary>Worn items the class may not wear go to the bag; false (nothing moved) when the bag has no room for them.</summary>
        private bool TakeOffWhatClassCannotWear(int cls, out int moved)
        {
            var off = ch.Items.Where(i => i.Slot >= 0 && ItemData.Get(i.Mid, i.Sid) is ItemData.Row row
                                          && row.ReqCharClass != 0 && (row.ReqCharClass & (1 << cls)) == 0).ToList();
            moved = off.Count;
            if (ch.Items.Count(i => i.Slot < 0) + off.Count > BagCells) return false;
            foreach (var i in off) { i.Cell = FreeCell(); i.Slot = -1; }
            return true;
        }

        /// <summary>
        /// 9515: i64 card guid, u16 face, u16 hair → 9516 i32 num as HandleGenderChangeFb reads it: 1 done (the client
        /// goes back to its character list), 2 no such card, 3 not a gender card, 5 a face or hair the window does not
        /// offer, 4 no bag room for the gear the new class may not wear. Done: the other sex and its class, the face and
        /// hair picked, the hair colour back to none; the card is spent.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_GENDER_CHANGE)]
        private void OnGenderChange(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64();
            int face = r.U16(), hair = r.U16();
            var card = BagItem(guid);
            int sex = ch.Sex == 0 ? 1 : 0, cls = OppositeClass(ch.Class);
            int num = card == null ? 2
                    : ItemData.Get(card.Mid, card.Sid)?.TypeId != 49 ? 3
                    : face > (sex == 0 ? 6 : 5) || hair > 5 ? 5
                    : !TakeOffWhatClassCannotWear(cls, out _) ? 4 : 1;
            if (num == 1)
            {
                ch.Sex = sex; ch.Class = cls; ch.Face = face; ch.Hair = hair; ch.HairColor = 0;
                Spend(card);
                WearChanged("gender card spent");
            }
            Send(NetMsgType.NET_MSG_GENDER_CHANGE_FB, new Pw().I32(num), $"gender -> {sex}, class {cls}: {num}");
        }

        private static readonly int[] MaleClasses = { 0, 1, 8, 9 }, FemaleClasses = { 6, 7, 2, 3 };

        /// <summary>
        /// 9526: i64 card guid, u16 class → 9527 as HandleClassChangeFb reads it: i32 result, u16 class, u16 items taken
        /// off, i64 refund. 1 done (the client goes back to its character list), 2 no such card, 3 not a class change
        /// card, 4 that class already, 5 a class outside the two groups, 6 a class of the other sex, 9 no bag room for
        /// the gear the new class may not wear. Done: the class, the gear it may not wear in the bag, its skills gone
        /// and their skill points given back, the placed stat points given back; the card is spent.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_CLASS_CHANGE)]
        private void OnClassChange(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64();
            int cls = r.U16();
            var card = BagItem(guid);
            var group = MaleClasses.Contains(ch.Class) ? MaleClasses : FemaleClasses.Contains(ch.Class) ? FemaleClasses : null;
            int moved = 0;
            int result = card == null ? 2
                       : ItemData.Get(card.Mid, card.Sid)?.TypeId != 202 ? 3
                       : cls == ch.Class ? 4
                       : group == null || !MaleClasses.Concat(FemaleClasses).Contains(cls) ? 5
                       : !group.Contains(cls) ? 6
                       : !TakeOffWhatClassCannotWear(cls, out moved) ? 9 : 1;
            if (result == 1)
            {
                foreach (var k in ch.Skills)
                    if (SkillData.Get(k[0], k[1]) is var row && row != null)
                        ch.SkillPoints += row.Steps.Take(k[2]).Sum(s => s.skp);
                ch.Skills.Clear();
                ch.SkillBar.Clear();
                ResetStats(65535);
                ch.Class = cls;
                Spend(card);
                WearChanged("class change card spent");
            }
            Send(NetMsgType.NET_MSG_CLASS_CHANGE_FB, new Pw().I32(result).U16(cls).U16(moved).I64(0), $"class -> {cls}: {result}");
        }

        // ---- placed stats --------------------------------------------------------------------------

        /// <summary>Takes placed points off the stats, one a stat in turn (as the reset window shows), up to amount
        /// (65535: all), each stat down to a new character's (NpcServices.StartStat, as the NPC's reset): they become stat
        /// points again, and what the stats made of max HP, MP and SP goes with them.</summary>
        private int ResetStats(int amount)
        {
            int[] st = ch.Stats;
            int taken = 0;
            for (bool moved = true; moved && (amount == 65535 || taken < amount);)
            {
                moved = false;
                for (int i = 0; i < 6 && (amount == 65535 || taken < amount); i++)
                    if (st[i] > NpcServices.StartStat) { st[i]--; taken++; moved = true; }
            }
            int[] before = Derived(ch.Stats), after = Derived(st);
            ch.Stats = st;
            ch.StatPoints += taken;
            ch.MaxHp = after[8]; ch.MaxMp = after[9]; ch.MaxSp = after[10];
            ch.Hp = Math.Min(ch.Hp, ch.MaxHp); ch.Mp = Math.Min(ch.Mp, ch.MaxMp); ch.Sp = Math.Min(ch.Sp, ch.MaxSp);
            return taken;
        }

        /// <summary>The points a reset card gives back (its drug volume; 65535 all), the card spent, then 3451 as
        /// Ep1Gaps1 reads it: u16 skill, u16, i32 error (1 done); the stats, the progress, the combat sheet and the bag.</summary>
        private void ResetWith(HeldItem card, ItemData.Row row)
        {
            int taken = ResetStats(row.TypeId == 11 ? row.CureVolume : 65535);
            Spend(card);
            Store.Save();
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(ResetSkStFb).U16(0).U16(0).I32(1), $"'{row.Name}': {taken} stat point(s) back");
            SendStats();
            SendProgress(false);
            SendCombatStats();
            SendItems("reset card spent");
        }

        /// <summary>3450 (the stat reset window's Ok): i64 card guid. A stat reset item (typeId 11) gives its points back;
        /// 3451 error 2 when there is no such card.</summary>
        [Envelope(ResetSkStReq)]
        private void OnResetSkSt(byte[] p)
        {
            var card = CardByGuid(new Pr(p, 2).I64(), 11);
            if (card == null) { Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(ResetSkStFb).U16(0).U16(0).I32(2), "no reset card"); return; }
            ResetWith(card, ItemData.Get(card.Mid, card.Sid));
        }

        /// <summary>From USE_ITEM (9121): the Ep1 stat reset card (-1913) gives all placed points back. False for any other item.</summary>
        private bool TryUseCard(HeldItem it, ItemData.Row row)
        {
            if (row?.TypeId != -1913) return false;
            ResetWith(it, row);
            return true;
        }

        // ---- scale, school, name colour, kill feed (9660 EP1_CARD_STATE) ---------------------------

        /// <summary>9663 as Ep1CardState.ReadLookBrd reads it (i32 chaNum, f32 scale, u16 name colour, u8 kill feed), to
        /// the others on the map and to itself.</summary>
        private void CardLookToAll()
        {
            Send(NetMsgType.NET_MSG_EP1_LOOK_BRD, CardLook(), "card look");
            foreach (var other in Others) other.Send(NetMsgType.NET_MSG_EP1_LOOK_BRD, CardLook(), $"'{ch.Name}' card look");
        }

        private Pw CardLook() => new Pw().I32(ch.ChaNum).F32(ch.CardScale).U16(ch.NameColorOn ? ch.NameColor : 0).U8(ch.KillFeed);

        /// <summary>After its spawn to another that comes into the map or that it meets there: its card look, if the cards
        /// changed it.</summary>
        private void CardLookTo(Session other)
        {
            if (ch.CardScale != 1f || ch.NameColorOn || ch.KillFeed != 0)
                other.Send(NetMsgType.NET_MSG_EP1_LOOK_BRD, CardLook(), $"'{ch.Name}' card look");
        }

        /// <summary>9662: f32 scale. With a scale card (75) in the bag and a scale of the picker's (88% to 112%), the card
        /// is spent and the character takes that size: the card state, the look to all, the bag. Without, the state as it is.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_CHANGE_SCALE)]
        private void OnChangeScale(byte[] p)
        {
            float scale = new Pr(p).F32();
            var card = CardOfType(75);
            if (card == null || scale < 0.879f || scale > 1.121f) { SendCardState($"scale {scale}: no card or not offered"); return; }
            ch.CardScale = scale;
            CardSpent(card, $"scale {scale:0.00}");
            CardLookToAll();
        }

        /// <summary>9661: u16 school (0-2). With a school change card (78) and another school, the card is spent and the
        /// character moves there: the card state and the bag. Without, the state as it is.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_CHANGE_SCHOOL)]
        private void OnChangeSchool(byte[] p)
        {
            int school = new Pr(p).U16();
            var card = CardOfType(78);
            if (card == null || school > 2 || school == ch.School) { SendCardState($"school {school}: no card, or that school already"); return; }
            ch.School = school;
            CardSpent(card, $"school {school}");
        }

        /// <summary>9664: u16 colour (1-20). With a colour-name card (-1911), the card is spent and the name takes the
        /// colour for thirty days: 9665 as ReadColorState reads it (u8 on, u16 colour, i64 until), the card state, the
        /// look to all, the bag. Without, the colour state as it is.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_COLOR_NAME)]
        private void OnColorName(byte[] p)
        {
            int color = new Pr(p).U16();
            var card = CardOfType(-1911);
            bool ok = card != null && color >= 1 && color <= 20;
            if (ok) { ch.NameColorOn = true; ch.NameColor = color; ch.NameColorUntil = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(); }
            Send(NetMsgType.NET_MSG_EP1_COLOR_NAME_STATE, new Pw().U8(ch.NameColorOn ? 1 : 0).U16(ch.NameColor).I64(ch.NameColorUntil),
                 ok ? $"name colour {color}" : $"colour {color}: no card");
            if (!ok) return;
            CardSpent(card, $"name colour {color}");
            CardLookToAll();
        }

        /// <summary>9666: u8 style (0-6). With a kill-feed card (-1910), the card is spent and the style kept: the card
        /// state, the look to all, the bag. Without, the state as it is.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_KILL_FEED)]
        private void OnKillFeed(byte[] p)
        {
            int style = p.Length > 0 ? p[0] : -1;
            var card = CardOfType(-1910);
            if (card == null || style < 0 || style > 6) { SendCardState($"kill feed {style}: no card"); return; }
            ch.KillFeed = style;
            CardSpent(card, $"kill feed {style}");
            CardLookToAll();
        }

        private void CardSpent(HeldItem card, string note)
        {
            Spend(card);
            Store.Save();
            SendCardState(note);
            SendItems("card spent");
        }

        /// <summary>Coming into the world: the card state the character holds.</summary>
        [OnEnterWorld]
        private void CardStateOnEnter() => SendCardState("card state");

        // ---- firecracker, character slot ------------------------------------------------------------

        /// <summary>9520: i64 guid. A firecracker (15) is spent and bursts where the character stands: 9521 as
        /// HandleFireCrackerBrd reads it (i32 chaNum, i32 mid, i32 sid, f32 x, y, z) to it and the others on the map.
        /// ITEM_ACTION_FB 1 for any other item.</summary>
        [Handles(NetMsgType.NET_MSG_FIRECRACKER)]
        private void OnFireCracker(byte[] p)
        {
            var card = CardByGuid(new Pr(p).I64(), 15);
            if (card == null) { ItemAction(1, "no firecracker"); return; }
            var w = new Pw().I32(ch.ChaNum).I32(card.Mid).I32(card.Sid).F32(ch.X).F32(ch.Y).F32(ch.Z);
            Spend(card);
            Store.Save();
            SendItems("firecracker spent");
            Send(NetMsgType.NET_MSG_FIRECRACKER_BRD, w, "firecracker");
            foreach (var other in Others) other.Send(NetMsgType.NET_MSG_FIRECRACKER_BRD, w, $"'{ch.Name}' firecracker");
        }

        /// <summary>3456: i64 guid. A character card (16) adds a character slot to the account and is spent: 3457 i32
        /// (1 done, 2 no such card) as Ep1ItemCards reads it, and the bag.</summary>
        [Envelope(CharCardReq)]
        private void OnCharCard(byte[] p)
        {
            var card = CardByGuid(new Pr(p, 2).I64(), 16);
            int e = card == null ? 2 : 1;
            if (card != null)
            {
                account.CardSlots++;
                Spend(card);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(CharCardFb).I32(e), e == 1 ? $"slots now {Slots}" : "no character card");
            if (card != null) SendItems("character card spent");
        }

        /// <summary>3465: i64 guid. A premium set (20) adds its days (its drug volume) to the account's premium, from now
        /// or from when it ends, and is spent: 3466 as Ep1ItemCards reads it (i64 until, i64 seconds added, i32: 1 done,
        /// 2 no such card), and the bag.</summary>
        [Envelope(PremiumReq)]
        private void OnPremiumSet(byte[] p)
        {
            var card = CardByGuid(new Pr(p, 2).I64(), 20);
            long add = card == null ? 0 : ItemData.Get(card.Mid, card.Sid).CureVolume * 86400L;
            if (card != null)
            {
                account.PremiumUntil = Math.Max(account.PremiumUntil, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) + add;
                Spend(card);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(PremiumFb).I64(account.PremiumUntil).I64(add).I32(card == null ? 2 : 1),
                 card == null ? "no premium set" : $"premium +{add / 86400} day(s)");
            if (card != null) SendItems("premium set spent");
        }

        /// <summary>4714: u32 slot, u16 colour 1, u16 colour 2. With a costume colour card (65) in the bag and a dyeable
        /// piece (its row's itemColor on) worn in that slot, the card is spent and the piece takes the colours: 4715 as
        /// Ep7ItemColorNet reads it (u32 3 done, 1 no card, 2 not that slot; u32 slot, u16, u16), 4716 (u32 chaNum, then
        /// the same) to the others on the map, and the bag.</summary>
        [Envelope(ItemColorReq)]
        private void OnItemColor(byte[] p)
        {
            var r = new Pr(p, 2);
            int slot = (int)r.U32(), c1 = r.U16(), c2 = r.U16();
            var card = CardOfType(65);
            var worn = ch.Items.FirstOrDefault(i => i.Slot == slot);
            uint fb = card == null ? 1u : worn == null || !ItemData.Get(worn.Mid, worn.Sid).ItemColorOn ? 2u : 3u;
            if (fb == 3)
            {
                ch.ItemColors.RemoveAll(c => c[0] == slot);
                ch.ItemColors.Add(new[] { slot, c1, c2 });
                Spend(card);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(ItemColorFb).I32((int)fb).I32(slot).U16(c1).U16(c2), $"slot {slot} colours {c1},{c2}: {fb}");
            if (fb != 3) return;
            foreach (var other in Others)
                other.Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(ItemColorBrd).I32(ch.ChaNum).I32(slot).U16(c1).U16(c2), $"'{ch.Name}' slot {slot} colours");
            SendItems("costume colour card spent");
        }

        // ---- costumes: put on (the bag drag), washed off (cleanser), split off (disjunction) --------------

        private void EnvelopeCode(ushort inner, int code, string note) => Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(inner).I32(code), note);

        /// <summary>3394 (a costume dropped on a piece in the bag): i64 piece guid, i64 costume guid. A costume (the
        /// disguise flag 0x10) of the piece's slot goes onto a plain piece (typeId 0) that wears none: the costume leaves the
        /// bag. 3395 as Ep1Gaps1 reads it: i32 1 done, 2 not in the bag, 3 no costume, 4 not a suit, 5 another slot, 6 one
        /// worn already; the bag.</summary>
        [Envelope(DisguiseReq)]
        private void OnDisguise(byte[] p)
        {
            var r = new Pr(p, 2);
            HeldItem target = BagItem(r.I64()), costume = BagItem(r.I64());
            var t = target == null ? null : ItemData.Get(target.Mid, target.Sid);
            var c = costume == null ? null : ItemData.Get(costume.Mid, costume.Sid);
            int code = t == null || c == null || target == costume ? 2
                     : (c.TradeFlags & 0x10) == 0 ? 3
                     : t.TypeId != 0 || c.TypeId != 0 || t.SuitSlot < 0 || (t.TradeFlags & 0x10) != 0 ? 4
                     : t.SuitSlot != c.SuitSlot ? 5
                     : target.DisguiseMid != 0 ? 6 : 1;
            if (code == 1)
            {
                (target.DisguiseMid, target.DisguiseSid) = (costume.Mid, costume.Sid);
                Spend(costume);
                Store.Save();
            }
            EnvelopeCode(DisguiseFb, code, code == 1 ? $"'{c.Name}' on '{t.Name}'" : $"costume refused ({code})");
            if (code == 1) SendItems("costume on");
        }

        /// <summary>3447: i64 piece guid, i64 cleanser guid. A cleanser (13) washes the costume off a piece (the costume
        /// is gone) and is spent. 3448: i32 1 done, 2 no cleanser, 3 no such piece, 4 no costume on it; the bag.</summary>
        [Envelope(CleanserReq)]
        private void OnCleanser(byte[] p)
        {
            var r = new Pr(p, 2);
            var target = BagItem(r.I64());
            var cleanser = CardByGuid(r.I64(), 13);
            int code = cleanser == null ? 2 : target == null ? 3 : target.DisguiseMid == 0 ? 4 : 1;
            if (code == 1)
            {
                target.DisguiseMid = target.DisguiseSid = 0;
                Spend(cleanser);
                Store.Save();
            }
            EnvelopeCode(CleanserFb, code, $"cleanser: {code}");
            if (code == 1) SendItems("cleanser spent");
        }

        /// <summary>3483: i64 card guid, i64 piece guid. A disjunction card (23) splits the costume off a piece: the
        /// costume comes back to the bag as itself and the card is spent. 3484 as Ep1ItemCards reads it: i32 1 done, 0
        /// no card, 2 no such piece, 3 no bag room for the costume, 4 no costume on it; the bag.</summary>
        [Envelope(DisjunctionReq)]
        private void OnDisjunction(byte[] p)
        {
            var r = new Pr(p, 2);
            var card = CardByGuid(r.I64(), 23);
            var target = BagItem(r.I64());
            int code = card == null ? 0 : target == null ? 2 : target.DisguiseMid == 0 ? 4
                     : card.Count > 1 && ch.Items.Count(i => i.Slot < 0) >= BagCells ? 3 : 1;
            if (code == 1)
            {
                Spend(card);
                Give(target.DisguiseMid, target.DisguiseSid, 1);
                target.DisguiseMid = target.DisguiseSid = 0;
                Store.Save();
            }
            EnvelopeCode(DisjunctionFb, code, $"disjunction: {code}");
            if (code == 1) SendItems("disjunction card spent");
        }
    }
}
