// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.GearCards.cs: the cards that act on gear (option transfer 9672, random values 9673, non-drop 9674,
// option rebuild 10707, set options 10705/10706, costume extender 10704), the equip lock (9667-9669, its state in
// 9660), the personal lock's cards (10718-10720), rebirth (10712/10713, by Data/reborn) and the item info's
// "possible options" (envelope 5357). Layouts by the client's readers (Ep1/Ep1CardState.cs, World/Ep7Net.cs,
// UI/Hud/Ep7MaxRvPreview.cs); the options come from Data/random_options.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class HeldItem
    {
        public int Gen { get; set; }          // how the copy came to be (8: bound, it may not leave its owner)
        public long Born { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();   // a timed item counts from here
        public long PeriodEx { get; set; }    // seconds a costume extender added to a timed item
        public int SetId { get; set; }        // the set option it holds, 0 none
    }

    public sealed partial class Character
    {
        public string EquipLockPin { get; set; } = "";
        public int Reborn { get; set; }
    }

    /// <summary>The item kinds (typeId) of the gear cards, as the client's item table names them.</summary>
    public static class GearCards
    {
        public const int Transfer = 81, RandomValue = 71, NonDrop = 72, LockEnable = -1921, LockRecover = -1920;
        public const int LockReset = 80, PinChange = 88, PinRecover = 89, Rebuild = 86, Seal = 85;
        public const int SetInsert = 90, SetReroll = 91, RebornA = 92, RebornB = 93, CostumeExtender = 96;
        public const int SetKinds = 4;        // the set options a set card draws from (ids 1-4)
        public const int FlagDisguise = 0x10, FlagTimeLimit = 0x20;   // the item table's trade flags of a timed costume
        public const int Bound = 8;           // the gen of a non-drop copy (the client's IsBound)
    }

    public sealed partial class Session
    {
        /// <summary>The first bag item of that kind (typeId), or null.</summary>
        private HeldItem CardOf(int typeId) =>
            ch.Items.Where(i => i.Slot < 0).OrderBy(i => i.Cell).FirstOrDefault(i => ItemData.Get(i.Mid, i.Sid)?.TypeId == typeId);

        /// <summary>A held suit (worn or in the bag) of that guid, or null.</summary>
        private HeldItem HeldSuit(long guid)
        {
            var it = guid == 0 ? null : ch.Items.FirstOrDefault(i => i.Guid == guid);
            var row = it == null ? null : ItemData.Get(it.Mid, it.Sid);
            return row != null && row.TypeId == 0 && row.SuitSlot >= 0 ? it : null;
        }

        private static string Opts(HeldItem it) => it.Options.Count == 0 ? "none" : string.Join(",", it.Options.Select(o => $"{o[0]}:{o[1]}"));

        // ---- cards on a piece of gear (state 9660, then the bag) ---------------------------------

        /// <summary>9672: i64 source, i64 target (suits, worn or in the bag). An option transfer card leaves the bag and
        /// the source's options and grades go to the target; the source keeps none. Then 9660, the bag (and the combat
        /// sheet, when one is worn).</summary>
        [Handles(NetMsgType.NET_MSG_EP1_ITEM_TRANSFER)]
        private void OnItemTransfer(byte[] p)
        {
            var r = new Pr(p);
            var from = HeldSuit(r.I64());
            var to = HeldSuit(r.I64());
            var card = CardOf(GearCards.Transfer);
            if (card == null || from == null || to == null || from == to || from.Options.Count == 0)
            { SendCardState($"transfer refused (card {card != null}, source {from != null}, target {to != null})"); return; }
            to.Options = from.Options; to.GradeDamage = from.GradeDamage; to.GradeDefense = from.GradeDefense;
            from.Options = new List<int[]>(); from.GradeDamage = 0; from.GradeDefense = 0;
            Spend(card);
            Store.Save();
            SendCardState($"options {Opts(to)} moved to {to.Mid}/{to.Sid}");
            SendItems("after the transfer");
            if (from.Slot >= 0 || to.Slot >= 0) SendCombatStats();   // worn grades moved
        }

        /// <summary>9673: i64 card, i64 target. The random value card leaves the bag and the target's random options
        /// are drawn anew from its table in Data/random_options. Then 9660 and the bag.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_RV_CARD)]
        private void OnRvCard(byte[] p)
        {
            var r = new Pr(p);
            var card = BagItem(r.I64());
            var target = HeldSuit(r.I64());
            var row = target == null ? null : ItemData.Get(target.Mid, target.Sid);
            if (card == null || ItemData.Get(card.Mid, card.Sid)?.TypeId != GearCards.RandomValue || row == null || row.RandomOpt.Length == 0)
            { SendCardState("random value card refused"); return; }
            target.Options = RollOptions(row.RandomOpt);
            Spend(card);
            Store.Save();
            SendCardState($"'{row.Name}' options {Opts(target)}");
            SendItems("after the random value card");
        }

        /// <summary>9674: i64 card, i64 target. The non-drop card leaves the bag and the target is bound to its owner
        /// (gen 8: no drop, no trade). Then 9660 and the bag.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_NONDROP_CARD)]
        private void OnNonDropCard(byte[] p)
        {
            var r = new Pr(p);
            var card = BagItem(r.I64());
            var target = HeldSuit(r.I64());
            if (card == null || ItemData.Get(card.Mid, card.Sid)?.TypeId != GearCards.NonDrop || target == null || target.Gen == GearCards.Bound)
            { SendCardState("non-drop card refused"); return; }
            target.Gen = GearCards.Bound;
            Spend(card);
            Store.Save();
            SendCardState($"{target.Mid}/{target.Sid} bound");
            SendItems("after the non-drop card");
        }

        // ---- the equip lock ------------------------------------------------------------------------

        /// <summary>Coming into the world with the equip lock set up: its state (9660), so the bag shows the lock.</summary>
        [OnEnterWorld]
        private void EquipLockOnEnter()
        {
            if (ch.EquipLockEnabled) SendCardState("equip lock");
        }

        /// <summary>The equip lock holds the gear: nothing is worn or taken off while it is on.</summary>
        private bool GearLocked(string what)
        {
            if (!ch.EquipLockOn) return false;
            ItemAction(1, $"{what}: the gear is locked");
            return true;
        }

        /// <summary>9667: str32 PIN, str32 again. A lock card leaves the bag and the lock is set up (off) with that PIN:
        /// four digits, both alike, no lock yet. Then 9660 (lock enabled).</summary>
        [Handles(NetMsgType.NET_MSG_EP1_EQUIP_LOCK_ENABLE)]
        private void OnEquipLockEnable(byte[] p)
        {
            var r = new Pr(p);
            string pin = r.Str32(), again = r.Str32();
            var card = CardOf(GearCards.LockEnable);
            bool ok = card != null && !ch.EquipLockEnabled && pin == again && pin.Length == 4 && pin.All(char.IsAsciiDigit);
            if (ok)
            {
                ch.EquipLockEnabled = true; ch.EquipLockOn = false; ch.EquipLockPin = pin;
                Spend(card);
                Store.Save();
                SendItems("after the lock card");
            }
            SendCardState(ok ? "equip lock set up" : "equip lock refused");
        }

        /// <summary>9668: str32 PIN. The right PIN turns the lock over (on, off). Then 9660.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_EQUIP_LOCK_INPUT)]
        private void OnEquipLockInput(byte[] p)
        {
            string pin = new Pr(p).Str32();
            bool ok = ch.EquipLockEnabled && pin == ch.EquipLockPin;
            if (ok) { ch.EquipLockOn = !ch.EquipLockOn; Store.Save(); }
            SendCardState(ok ? $"gear {(ch.EquipLockOn ? "locked" : "unlocked")}" : "wrong PIN");
        }

        /// <summary>9669 (empty). A recovery card leaves the bag and the PIN is told in a system line. Then 9660.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_EQUIP_LOCK_RECOVER)]
        private void OnEquipLockRecover(byte[] p)
        {
            var card = CardOf(GearCards.LockRecover);
            bool ok = card != null && ch.EquipLockEnabled;
            if (ok)
            {
                Spend(card);
                Store.Save();
                SendItems("after the recovery card");
                SystemLine($"Equipment lock PIN: {ch.EquipLockPin}");
            }
            SendCardState(ok ? "equip lock PIN told" : "no lock or no recovery card");
        }

        // ---- the personal lock's cards ------------------------------------------------------------

        /// <summary>The lock types a request names: one (0-2) or all (3).</summary>
        private static IEnumerable<int> LockTypes(int type) => type >= 3 ? Enumerable.Range(0, 3) : new[] { type };

        /// <summary>10718 u8 type (3 all) → u8 type, u8 fb, 3 × bool locked: 5 the PIN is gone and the lock off (a reset
        /// card leaves the bag), 4 no reset card, 2 no such lock.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_LOCK_RESET)]
        private void OnLockReset(byte[] p)
        {
            int type = p.Length > 0 ? p[0] : -1;
            var card = CardOf(GearCards.LockReset);
            int fb = type < 0 || type > 3 ? 2 : card == null ? 4 : 5;
            if (fb == 5)
            {
                foreach (int t in LockTypes(type)) { ch.LockPins[t] = ""; ch.Locks[t] = false; }
                Spend(card);
                Store.Save();
                SendItems("after the reset card");
            }
            Send((uint)NetMsgType.NET_MSG_EP7_LOCK_RESET, new Pw().U8(type).U8(fb).U8(ch.Locks[0] ? 1 : 0).U8(ch.Locks[1] ? 1 : 0).U8(ch.Locks[2] ? 1 : 0).ToArray(),
                 $"lock {type} reset: {fb}");
        }

        /// <summary>10719 u8 type, str8 old, str8 new, str8 again → u8 type, u8 fb: 9 the new PIN holds (a change card
        /// leaves the bag), 3 no change card, 2 no such lock or no PIN set, 8 the old PIN is wrong, 7 the new two differ,
        /// 5 not four long, 6 not digits.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_LOCK_CHANGE)]
        private void OnLockChange(byte[] p)
        {
            var r = new Pr(p);
            int type = r.U8();
            string old = Str8(r), pin = Str8(r), again = Str8(r);
            var card = CardOf(GearCards.PinChange);
            int fb = type > 2 || ch.LockPins[type].Length == 0 ? 2 : card == null ? 3 : old != ch.LockPins[type] ? 8
                   : pin != again ? 7 : pin.Length != 4 ? 5 : !pin.All(char.IsAsciiDigit) ? 6 : 9;
            if (fb == 9)
            {
                ch.LockPins[type] = pin;
                Spend(card);
                Store.Save();
                SendItems("after the PIN change card");
            }
            Send((uint)NetMsgType.NET_MSG_EP7_LOCK_CHANGE, new Pw().U8(type).U8(fb).ToArray(), $"lock {type} PIN change: {fb}");
        }

        /// <summary>10720 u8 type (3 all) → u8 type, u8 fb, 3 × str8 PIN: 5 the PINs of that type told (a recovery card
        /// leaves the bag; the others' are empty), 4 no recovery card, 2 no such lock.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_LOCK_RECOVER)]
        private void OnLockRecover(byte[] p)
        {
            int type = p.Length > 0 ? p[0] : -1;
            var card = CardOf(GearCards.PinRecover);
            int fb = type < 0 || type > 3 ? 2 : card == null ? 4 : 5;
            var w = new Pw().U8(type).U8(fb);
            for (int t = 0; t < 3; t++)
            {
                string pin = fb == 5 && LockTypes(type).Contains(t) ? ch.LockPins[t] : "";
                w.U8(pin.Length).Raw(System.Text.Encoding.ASCII.GetBytes(pin));
            }
            if (fb == 5)
            {
                Spend(card);
                Store.Save();
                SendItems("after the PIN recovery card");
            }
            Send((uint)NetMsgType.NET_MSG_EP7_LOCK_RECOVER, w.ToArray(), $"lock {type} PIN recovery: {fb}");
        }

        // ---- the option rebuild --------------------------------------------------------------------

        /// <summary>
        /// 10707: i64 target, i64 seal card (0 none), u8 lock mask. A rebuild card (and the seal card, if given)
        /// leaves the bag and the target's options are drawn anew (not as they were) from its table in
        /// Data/random_options, but for those the mask keeps (the client holds them to the seal card's count).
        /// Reply 10707 u8: 6 done, 1 no rebuild card, 2 no such target, 3 not a suit, 4 no random option table,
        /// 7 options kept without a seal card. Then the bag.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_EP7_RANDOM_OPTION_REBUILD)]
        private void OnRandomOptionRebuild(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64(), sealGuid = r.I64();
            int mask = r.U8();
            var card = CardOf(GearCards.Rebuild);
            var target = ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Guid == guid);
            var row = target == null ? null : ItemData.Get(target.Mid, target.Sid);
            var seal = sealGuid == 0 ? null : BagItem(sealGuid);
            var sealRow = seal == null ? null : ItemData.Get(seal.Mid, seal.Sid);
            int kept = Enumerable.Range(0, 4).Count(i => (mask & (1 << i)) != 0 && i < (target?.Options.Count ?? 0));
            int fb = card == null ? 1 : row == null ? 2 : row.TypeId != 0 || row.SuitSlot < 0 ? 3 : row.RandomOpt.Length == 0 ? 4
                   : kept > 0 && sealRow?.TypeId != GearCards.Seal ? 7 : 6;
            if (fb == 6)
            {
                var keep = target.Options.Where((o, i) => (mask & (1 << i)) != 0).ToList();
                List<int[]> next;
                int tries = 0;
                do next = keep.Concat(RollOptions(row.RandomOpt).Where(o => keep.All(k => k[0] != o[0]))).Take(4).ToList();
                while (Opts(new HeldItem { Options = next }) == Opts(target) && ++tries < 20);
                target.Options = next;
                Spend(card);
                if (seal != null && sealRow?.TypeId == GearCards.Seal) Spend(seal);
                Store.Save();
            }
            Send((uint)NetMsgType.NET_MSG_EP7_RANDOM_OPTION_REBUILD, new Pw().U8(fb).ToArray(),
                 fb == 6 ? $"'{row.Name}' options {Opts(target)}" : $"rebuild refused ({fb})");
            if (fb == 6) SendItems("after the rebuild");
        }

        // ---- set options ------------------------------------------------------------------------------

        /// <summary>
        /// 10705 (insert) / 10706 (reroll): i64 card, i64 target. The card leaves the bag and the target (a suit in
        /// the bag) takes a set option drawn from the stand-in's set kinds (a reroll: another than it held). Reply
        /// the same id, u8 fb, u16 set id: insert 6 done, 5 a set option there already; reroll 5 done, 4 none there
        /// to reroll; both 2 no such target, 3 not a suit, 1 not the card. Then the bag.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_EP7_SET_OPTION_INSERT)]
        private void OnSetOptionInsert(byte[] p) => SetOption(p, true);

        [Handles(NetMsgType.NET_MSG_EP7_SET_OPTION_REROLL)]
        private void OnSetOptionReroll(byte[] p) => SetOption(p, false);

        private void SetOption(byte[] p, bool insert)
        {
            var r = new Pr(p);
            var card = BagItem(r.I64());
            var target = BagItem(r.I64());
            var row = target == null ? null : ItemData.Get(target.Mid, target.Sid);
            int done = insert ? 6 : 5;
            int fb = card == null || ItemData.Get(card.Mid, card.Sid)?.TypeId != (insert ? GearCards.SetInsert : GearCards.SetReroll) ? 1
                   : row == null ? 2 : row.TypeId != 0 || row.SuitSlot < 0 ? 3
                   : insert && target.SetId != 0 ? 5 : !insert && target.SetId == 0 ? 4 : done;
            if (fb == done)
            {
                int id;
                do id = Random.Shared.Next(1, GearCards.SetKinds + 1); while (id == target.SetId);
                target.SetId = id;
                Spend(card);
                Store.Save();
            }
            Send((uint)(insert ? NetMsgType.NET_MSG_EP7_SET_OPTION_INSERT : NetMsgType.NET_MSG_EP7_SET_OPTION_REROLL),
                 new Pw().U8(fb).U16(target?.SetId ?? 0).ToArray(), fb == done ? $"'{row.Name}' set option {target.SetId}" : $"set option refused ({fb})");
            if (fb == done) SendItems("after the set card");
        }

        // ---- rebirth ----------------------------------------------------------------------------------

        /// <summary>The row of Data/reborn for that many rebirths (as the client's reborn window reads it), or null.</summary>
        private static JsonElement? RebornRow(int reborn)
        {
            if (!(ItemData.Load("reborn") is JsonElement f)) return null;
            if (reborn >= (f.TryGetProperty("dwMaxReborn", out var m) ? m.GetInt32() : 0))
                return f.TryGetProperty("rebornMax", out var max) && max.ValueKind == JsonValueKind.Object ? max : null;
            foreach (var row in f.GetProperty("rows").EnumerateArray())
                if (row.GetProperty("index").GetInt32() == reborn) return row;
            return null;
        }

        /// <summary>
        /// 10712 (card A, from its window) / 10713 (card B, at once): i64 card. With the level and the money its
        /// row of Data/reborn asks, the card leaves the bag, the price is paid, and the character starts again at
        /// the row's level with its stats and points, one rebirth more. Reply the same id, u8 fb (1 done, 0 no row,
        /// 3 the card is not in the bag, 5 not that card, 6 too little money, 7 too low a level; B: 1 done, 0 not),
        /// for B with i32 the rebirths; then the stats, the combat sheet, the level, the money and the bag.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_EP7_REBORN_A)]
        private void OnRebornA(byte[] p) => Reborn(p, false);

        [Handles(NetMsgType.NET_MSG_EP7_REBORN_B)]
        private void OnRebornB(byte[] p) => Reborn(p, true);

        private void Reborn(byte[] p, bool b)
        {
            var card = BagItem(new Pr(p).I64());
            var row = RebornRow(ch.Reborn);
            int Field(string k) => row.Value.TryGetProperty(k, out var v) ? v.GetInt32() : 0;
            int fb = card == null ? 3 : ItemData.Get(card.Mid, card.Sid)?.TypeId != (b ? GearCards.RebornB : GearCards.RebornA) ? 5
                   : row == null ? 0 : ch.Level < Field("wLevel") ? 7
                   : ch.Money < (row.Value.TryGetProperty("dwPrice", out var pr) ? pr.GetInt64() : 0) ? 6 : 1;
            if (fb == 1)
            {
                ch.Money -= (int)row.Value.GetProperty("dwPrice").GetInt64();
                ch.Level = Math.Max(1, Field("wLevelAfter"));
                ch.Exp = 0; ch.MaxExp = 100L * ch.Level;
                ch.Stats = new[] { Field("pow"), Field("dex"), Field("spi"), Field("int"), Field("str"), Field("sta") };
                ch.StatPoints = Field("wRemainStats");
                ch.Reborn += Field("wRebornIncrease");
                Spend(card);
                Store.Save();
            }
            var w = new Pw().U8(b && fb != 1 ? 0 : fb);   // B's answer: 0 not done, else done
            if (b) w.I32(ch.Reborn);
            Send((uint)(b ? NetMsgType.NET_MSG_EP7_REBORN_B : NetMsgType.NET_MSG_EP7_REBORN_A), w.ToArray(),
                 fb == 1 ? $"reborn ({ch.Reborn}): Lv.{ch.Level}, stats {string.Join(" ", ch.Stats)}" : $"rebirth refused ({fb})");
            if (fb != 1) return;
            SendStats();
            SendCombatStats();
            SendProgress(false);
            SendMoney();
            SendItems("after the rebirth");
        }

        // ---- the costume extender ---------------------------------------------------------------------

        /// <summary>The time limit (seconds) an item's row gives in Data/items (drug.timeLimitSec), 0 none.</summary>
        private static long TimeLimitOf(int mid, int sid)
        {
            if (!(ItemData.Load("items") is JsonElement root)) return 0;
            foreach (var j in root.GetProperty("items").EnumerateArray())
                if (j.GetProperty("mainId").GetInt32() == mid && j.GetProperty("subId").GetInt32() == sid)
                    return j.TryGetProperty("drug", out var d) && d.TryGetProperty("timeLimitSec", out var t) ? t.GetInt64() : 0;
            return 0;
        }

        /// <summary>10704: i64 card, i64 target. A timed costume in the bag lasts the card's time (its row's time
        /// limit) longer and the card leaves the bag. Reply 10704 u8 (1 done, 0 not done); then the bag.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_COSTUME_EXTEND)]
        private void OnCostumeExtend(byte[] p)
        {
            var r = new Pr(p);
            var card = BagItem(r.I64());
            var target = BagItem(r.I64());
            var row = target == null ? null : ItemData.Get(target.Mid, target.Sid);
            int timed = GearCards.FlagDisguise | GearCards.FlagTimeLimit;
            long more = card == null || ItemData.Get(card.Mid, card.Sid)?.TypeId != GearCards.CostumeExtender ? 0 : TimeLimitOf(card.Mid, card.Sid);
            bool ok = more > 0 && row != null && (row.TradeFlags & timed) == timed;
            if (ok)
            {
                target.PeriodEx += more;
                Spend(card);
                Store.Save();
            }
            Send((uint)NetMsgType.NET_MSG_EP7_COSTUME_EXTEND, new Pw().U8(ok ? 1 : 0).ToArray(),
                 ok ? $"'{row.Name}' lasts {target.PeriodEx} s longer" : "costume extension refused");
            if (ok) SendItems("after the costume extender");
        }

        // ---- the possible options (item info) ------------------------------------------------------

        /// <summary>
        /// Env 5357 u16 mid, u16 sid → 5358 u8 fb (4 start, 1 no such item, 2 no random option table); on 4, 5359
        /// u16 mid, u16 sid, u32 drop count, u32 rebuild count, then one 5360 per drop bunch and one 5361 per rebuild
        /// bunch of its table in Data/random_options: i32 type, f32 lowest, f32 highest.
        /// </summary>
        [Envelope(5357)]
        private void OnMaxRvPreview(byte[] p)
        {
            var r = new Pr(p);
            r.U16();
            int mid = r.U16(), sid = r.U16();
            var row = ItemData.Get(mid, sid);
            JsonElement table = default;
            if (row != null && row.RandomOpt.Length > 0 && ItemData.Load("random_options") is JsonElement root)
                table = root.GetProperty("tables").EnumerateArray()
                    .FirstOrDefault(t => string.Equals(t.GetProperty("name").GetString(), row.RandomOpt, StringComparison.OrdinalIgnoreCase));
            int fb = row == null ? 1 : table.ValueKind != JsonValueKind.Object ? 2 : 4;
            Envelope(5358, new Pw().U8(fb), $"possible options of {mid}/{sid}: {fb}");
            if (fb != 4) return;
            JsonElement[] Bunches(string k) => table.TryGetProperty(k, out var b) ? b.EnumerateArray().ToArray() : Array.Empty<JsonElement>();
            var drop = Bunches("drop");
            var remodel = Bunches("remodel");
            Envelope(5359, new Pw().U16(mid).U16(sid).I32(drop.Length).I32(remodel.Length), $"'{row.Name}': {drop.Length} + {remodel.Length} options");
            foreach (var b in drop)
                Envelope(5360, new Pw().I32(b.GetProperty("type").GetInt32()).F32(b.GetProperty("lo").GetInt32()).F32(b.GetProperty("hi").GetInt32()), null);
            foreach (var b in remodel)
                Envelope(5361, new Pw().I32(b.GetProperty("type").GetInt32()).F32(b.GetProperty("lo").GetInt32()).F32(b.GetProperty("hi").GetInt32()), null);
        }
    }
}
