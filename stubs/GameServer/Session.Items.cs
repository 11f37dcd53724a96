// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Items.cs: the bag and the wear slots, and what is done with them (wear, use, drop, sort,
// move, split, boxes, skill books, upgrade, remodel, crafting) and where an item comes from (9976). Item rules come from the client's own
// Resources/Data/items.json (and product_recipes.json, random_options.json), read by the fields
// its loader reads. Layouts by the client's parsers, named at each reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>One item the character holds: in the bag (Cell ≥ 0) or worn (Slot ≥ 0).</summary>
    public sealed partial class HeldItem
    {
        public long Guid { get; set; }
        public int Mid { get; set; }
        public int Sid { get; set; }
        public int Count { get; set; } = 1;
        public int Cell { get; set; } = -1;
        public int Slot { get; set; } = -1;
        public int GradeDamage { get; set; }
        public int GradeDefense { get; set; }
        public List<int[]> Options { get; set; } = new List<int[]>();   // [type, value]
        public int WrappedMid { get; set; }      // a wrapped item: Mid/Sid are the gift box, these the packed item
        public int WrappedSid { get; set; }
    }

    public sealed partial class Character
    {
        public List<HeldItem> Items { get; set; } = new List<HeldItem>();
        public bool StartItemsGiven { get; set; }
        public List<int[]> Fashion { get; set; } = new List<int[]>();   // [slot, mid, sid]: looks worn over the gear
        public long NextGuid { get; set; } = 1;
    }

    /// <summary>The rows of the client's item table the stand-in's rules read.</summary>
    public static class ItemData
    {
        public sealed class Row
        {
            public int MainId, SubId, TypeId, ReqCharClass, ReqLevelMin, PileMax = 1, TradeFlags;
            public string Name = "";
            public int SuitSlot = -1, DamageMin, DamageMax, Defense, DrugId, CureVolume, GrindType;
            public int WrapBoxMid = -1, WrapBoxSid = -1;
            public int BookMid = -1, BookSid = -1;         // the skill a skill book teaches
            public int VehicleType = -1;                   // a vehicle's kind (its vehicle.type): 1 bike, 2 car
            public string RandomOpt = "";
            public bool ItemColorOn;                       // a piece costume colour cards may dye (Session.ItemCards.cs)
            public List<(int mid, int sid, int count)> Box = new List<(int, int, int)>();
        }

        private static Dictionary<(int, int), Row> rows;
        private static string dataDir;

        /// <summary>The client's Resources/Data folder, found upward from the server's folder.</summary>
        public static string DataDir
        {
            get
            {
                if (dataDir != null) return dataDir;
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    string p = Path.Combine(d.FullName, "002_RanUnityClient", "Resources", "Data");
                    if (Directory.Exists(p)) return dataDir = p;
                }
                return dataDir = "";
            }
        }

        public static JsonElement? Load(string name)
        {
            string f = Path.Combine(DataDir, name + ".json");
            return File.Exists(f) ? JsonDocument.Parse(File.ReadAllText(f)).RootElement : null;
        }

        private static int I(JsonElement e, string k, int d = 0) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : d;

        public static Row Get(int mid, int sid)
        {
            if (rows == null)
            {
                rows = new Dictionary<(int, int), Row>();
                if (Load("items") is JsonElement root)
                    foreach (var j in root.GetProperty("items").EnumerateArray())
                    {
                        var r = new Row
                        {
                            MainId = I(j, "mainId"), SubId = I(j, "subId"), TypeId = I(j, "typeId"),
                            ReqCharClass = I(j, "reqCharClass"), ReqLevelMin = I(j, "reqLevelMin"), TradeFlags = I(j, "tradeFlags"),
                            Name = j.TryGetProperty("name", out var n) ? n.GetString() : "",
                        };
                        if (j.TryGetProperty("suit", out var s) && s.TryGetProperty("slot", out _))
                        { r.SuitSlot = I(s, "slotId"); r.DamageMin = I(s, "damageMin"); r.DamageMax = I(s, "damageMax"); r.Defense = I(s, "defense"); }
                        if (j.TryGetProperty("drug", out var dr))
                        { r.DrugId = I(dr, "drugId"); r.CureVolume = I(dr, "cureVolume"); r.PileMax = Math.Max(1, I(dr, "pileMax")); }
                        if (j.TryGetProperty("grinding", out var g)) r.GrindType = I(g, "type");
                        if (j.TryGetProperty("wrapperBox", out var wb)) { r.WrapBoxMid = I(wb, "mainId"); r.WrapBoxSid = I(wb, "subId"); }
                        if (j.TryGetProperty("skillBook", out var sb)) { r.BookMid = I(sb, "mainId", -1); r.BookSid = I(sb, "subId", -1); }
                        if (j.TryGetProperty("vehicle", out var ve)) r.VehicleType = I(ve, "type", -1);
                        if (j.TryGetProperty("itemColor", out var ic) && ic.TryGetProperty("on", out var on)) r.ItemColorOn = on.GetBoolean();
                        if (j.TryGetProperty("randomOpt", out var ro) && ro.TryGetProperty("name", out var ron)) r.RandomOpt = ron.GetString();
                        if (j.TryGetProperty("box", out var b))
                            foreach (var e in b.EnumerateArray()) r.Box.Add((I(e, "mainId"), I(e, "subId"), Math.Max(1, I(e, "count"))));
                        rows[(r.MainId, r.SubId)] = r;
                    }
            }
            return rows.TryGetValue((mid, sid), out var row) ? row : null;
        }

        /// <summary>Every row of the item table.</summary>
        public static IEnumerable<Row> All { get { Get(0, 0); return rows.Values; } }
    }

    public sealed partial class Session
    {

        // ---- the bag ---------------------------------------------------------------------------

        /// <summary>
        /// 9120 → 9119 as HandlePlayerItems reads it: i32 worn count, (i32 slot + record) each, i32 bag
        /// count, (i32 cell + record) each. A new character first gets its starting items. Then the
        /// world starts, as the core does on the first world request.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_ITEMS_REQ)]
        private void OnItemsRequest(byte[] p)
        {
            GiveStartingItems();
            SendItems("bag and wear slots");
            SendFashion();
            EnterWorld();
        }

        /// <summary>A new character's starting items, once (before any other area's gifts, so they take the first cells).</summary>
        private void GiveStartingItems()
        {
            if (!ch.StartItemsGiven)
            {
                ch.StartItemsGiven = true;
                int weapon = Enumerable.Range(0, 5).FirstOrDefault(s => (ItemData.Get(1, s)?.ReqCharClass & (1 << ch.Class)) != 0);
                Give(1, weapon, 1);
                Give(1, (weapon + 1) % 5, 1);        // another class's weapon: this one cannot wear it
                Give(2, 0, 1); Give(2, 1, 1); Give(2, 2, 1);
                Give(3, 0, 5); Give(4, 0, 1); Give(5, 0, 2); Give(6, 0, 3); Give(7, 0, 1); Give(8, 0, 2); Give(9, 0, 1); Give(2, 3, 1);
                Store.Save();
            }
        }

        private void SendItems(string note)
        {
            var worn = ch.Items.Where(i => i.Slot >= 0).OrderBy(i => i.Slot).ToList();
            var bag = ch.Items.Where(i => i.Slot < 0).OrderBy(i => i.Cell).ToList();
            var w = new Pw().I32(worn.Count);
            foreach (var i in worn) Record(w.I32(i.Slot), i);
            w.I32(bag.Count);
            foreach (var i in bag) Record(w.I32(i.Cell), i);
            Send(NetMsgType.NET_MSG_PLAYER_ITEMS, w, $"{note}: {worn.Count} worn, {bag.Count} in the bag");
            VehicleChanged();   // a vehicle that came to the bag is the one held, or none is (Session.Vehicle.cs)
        }

        /// <summary>TryReadItemRecord: mid, sid, count, i64 born, u8 gen, u8 damage grade, u8 defense
        /// grade, 5 resist bytes, i64 guid, u8 option count + (u8 type, i16 value) each, u8 tail length:
        /// 0, or for a wrapped item, an extended costume, a set option or a costume 38 (8 bytes, u8 flags
        /// 0x02 when wrapped, i32, i32 the packed item, which the reader hands on as OwnedItem's wrapped,
        /// wrappedMid, wrappedSid; i64 the added period, a byte, i32, i32 the costume: OwnedItem's disguiseMid,
        /// disguiseSid; u16 set id, u16).</summary>
        private static void Record(Pw w, HeldItem i)
        {
            w.I32(i.Mid).I32(i.Sid).I32(i.Count).I64(i.Born).U8(i.Gen).U8(i.GradeDamage).U8(i.GradeDefense).Raw(new byte[5]).I64(i.Guid);
            w.U8(i.Options.Count);
            foreach (var o in i.Options) w.U8(o[0]).Raw(BitConverter.GetBytes((short)o[1]));
            if (i.WrappedMid == 0 && i.PeriodEx == 0 && i.SetId == 0 && i.DisguiseMid == 0) w.U8(0);
            else w.U8(38).Raw(new byte[8]).U8(i.WrappedMid == 0 ? 0 : 0x02).I32(i.WrappedMid).I32(i.WrappedSid)   // and (Session.GearCards.cs)
                  .I64(i.PeriodEx).U8(0).I32(i.DisguiseMid).I32(i.DisguiseSid).U16(i.SetId).U16(0);          // period, costume (Session.ItemCards.cs), set id
        }

        /// <summary>Puts count of an item in the bag: onto its own stacks first, then into free cells.
        /// False (and nothing added) when the cells do not hold it.</summary>
        private bool Give(int mid, int sid, int count)
        {
            var row = ItemData.Get(mid, sid);
            int pile = row?.PileMax ?? 1;
            int room = ch.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid).Sum(i => pile - i.Count)
                     + (BagCells - ch.Items.Count(i => i.Slot < 0)) * pile;
            if (room < count) return false;
            foreach (var i in ch.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid).ToList())
            {
                int add = Math.Min(count, pile - i.Count);
                i.Count += add; count -= add;
            }
            while (count > 0)
            {
                int add = Math.Min(count, pile);
                ch.Items.Add(new HeldItem { Guid = ch.NextGuid++, Mid = mid, Sid = sid, Count = add, Cell = FreeCell() });
                count -= add;
            }
            return true;
        }

        private int FreeCell()
        {
            var used = ch.Items.Where(i => i.Slot < 0).Select(i => i.Cell).ToHashSet();
            return Enumerable.Range(0, BagCells).First(c => !used.Contains(c));
        }

        /// <summary>The bag item a request names (i32 mid, sid, i64 guid) and its item row; both null when it is not in the bag.</summary>
        private (HeldItem it, ItemData.Row row) InBag(byte[] p)
        {
            var r = new Pr(p);
            int mid = r.I32(), sid = r.I32();
            long guid = r.Left >= 8 ? r.I64() : 0;
            var it = Find(guid, mid, sid);
            return it == null || it.Slot >= 0 ? (null, null) : (it, ItemData.Get(it.Mid, it.Sid));
        }

        /// <summary>The bag item (not a worn one) of that guid, or null.</summary>
        private HeldItem BagItem(long guid) => ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Guid == guid);

        /// <summary>The held item by guid, else the first bag stack of that id.</summary>
        private HeldItem Find(long guid, int mid = -1, int sid = -1) =>
            ch.Items.FirstOrDefault(i => guid != 0 && i.Guid == guid)
            ?? (guid == 0 ? ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid) : null);

        // ---- wear and take off ---------------------------------------------------------------

        /// <summary>The worn slot a suit kind goes to by default (RanItemTable.SlotsForSuit's first).</summary>
        private static int SlotOf(int suit) => suit switch
        {
            0 => 0, 1 => 1, 2 => 2, 3 => 3, 4 => 4, 5 => 5, 6 => 7, 7 => 8, 8 => 9, 11 => 13,
            19 => 14, 20 => 15, 21 => 16, 22 => 18, 23 => 19, _ => -1,
        };

        /// <summary>
        /// 9122: i32 mid, sid, slot (-1: the default), i64 guid. Refused with ITEM_ACTION_FB 0 when the
        /// class bit or the level does not meet the item's, 1 when it does not go in that slot; else
        /// the item goes on and what was in the slot takes its bag cell.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_EQUIP_ITEM)]
        private void OnEquip(byte[] p)
        {
            if (GearLocked("wear")) return;
            var r = new Pr(p);
            int mid = r.I32(), sid = r.I32(), slot = r.I32();
            long guid = r.Left >= 8 ? r.I64() : 0;
            var it = Find(guid, mid, sid);
            var row = it == null || it.Slot >= 0 ? null : ItemData.Get(it.Mid, it.Sid);
            if (row == null) { ItemAction(1, "no such item in the bag"); return; }
            if ((row.ReqCharClass != 0 && (row.ReqCharClass & (1 << ch.Class)) == 0) || ch.Level < row.ReqLevelMin)
            { ItemAction(0, $"class {ch.Class} / level {ch.Level} cannot wear '{row.Name}'"); return; }
            int want = SlotOf(row.SuitSlot);
            if (slot < 0) slot = want;
            if (want < 0 || (slot != want && !(row.SuitSlot == 5 && slot == 6) && !(want == 9 && slot == 10) && !(want == 16 && slot == 17)))
            { ItemAction(1, $"'{row.Name}' does not go in slot {slot}"); return; }
            var old = ch.Items.FirstOrDefault(i => i.Slot == slot);
            if (old != null) { old.Slot = -1; old.Cell = it.Cell; }
            it.Slot = slot; it.Cell = -1;
            WearChanged($"'{row.Name}' worn in slot {slot}");
        }

        /// <summary>9123: i32 slot. The item goes to a free bag cell; ITEM_ACTION_FB 2 when none is free.</summary>
        [Handles(NetMsgType.NET_MSG_UNEQUIP_ITEM)]
        private void OnUnequip(byte[] p)
        {
            if (GearLocked("take off")) return;
            int slot = new Pr(p).I32();
            var it = ch.Items.FirstOrDefault(i => i.Slot == slot);
            if (it == null) { ItemAction(1, $"nothing worn in slot {slot}"); return; }
            if (ch.Items.Count(i => i.Slot < 0) >= BagCells) { ItemAction(2, "no free bag cell"); return; }
            it.Cell = FreeCell(); it.Slot = -1;
            WearChanged($"slot {slot} taken off");
        }

        /// <summary>After a wear change: the look the join and spawn records carry, the bag (9119), the
        /// combat sheet (9131) and the look to the others (9124).</summary>
        private void WearChanged(string note)
        {
            HeldItem At(int s) => ch.Items.FirstOrDefault(i => i.Slot == s);
            (ch.WeaponMid, ch.WeaponSid) = At(5) is HeldItem w ? (w.Mid, w.Sid) : (0, -1);
            (ch.HeadMid, ch.HeadSid) = At(0) is HeldItem h ? (h.Mid, h.Sid) : (0, -1);
            (ch.UpperMid, ch.UpperSid) = At(1) is HeldItem u ? (u.Mid, u.Sid) : (0, -1);
            (ch.LowerMid, ch.LowerSid) = At(2) is HeldItem l ? (l.Mid, l.Sid) : (0, -1);
            (ch.FootMid, ch.FootSid) = At(4) is HeldItem f ? (f.Mid, f.Sid) : (0, -1);
            Store.Save();
            SendItems(note);
            SendCombatStats();
            var look = new Pw().I32(ch.ChaNum).I32(ch.Sex).I32(ch.Face).I32(ch.Hair).I32(ch.HairColor)
                .I32(ch.WeaponSid).I32(ch.UpperSid).I32(ch.LowerSid).I32(ch.FootSid);
            foreach (var other in Others)
                other.Send(NetMsgType.NET_MSG_PLAYER_APPEARANCE, look, $"'{ch.Name}' look");
        }

        /// <summary>Coming into the world: its combat sheet.</summary>
        [OnEnterWorld]
        private void CombatStatsOnEnter() => SendCombatStats();

        /// <summary>
        /// The combat sheet, 27 ints as HandlePlayerCombatStats reads them: damage low/high, defense, hit, avoid,
        /// the three powers, five resists, body and item defense; the summed Pow, Str, Spi, Dex, Int, Sta and the
        /// worn items' share of each. The sums are the class's own stats and the placed ones; the rows are what
        /// the status rules (Derived) make of them; the worn items add their damage and defense. Nothing held
        /// gives resists or stats by item, so those are 0.
        /// </summary>
        private int[] CombatSheet()
        {
            var worn = ch.Items.Where(i => i.Slot >= 0).Select(i => (i, row: ItemData.Get(i.Mid, i.Sid))).Where(x => x.row != null).ToList();
            int dmin = worn.Sum(x => x.row.DamageMin + x.i.GradeDamage), dmax = worn.Sum(x => x.row.DamageMax + x.i.GradeDamage);
            int itemDef = worn.Sum(x => x.row.Defense + x.i.GradeDefense);
            int[] st = ch.Stats.Zip(ClassBase(ch.Class), (a, b) => a + b).ToArray(), d = Derived(st);
            return new[] { d[0] + dmin, d[1] + dmax, d[2] + itemDef, d[6], d[7], d[3], d[4], d[5], 0, 0, 0, 0, 0, d[2], itemDef,
                           st[Pow], st[Str], st[Spi], st[Dex], st[Int], st[Stm], 0, 0, 0, 0, 0, 0 };
        }

        /// <summary>9131: the combat sheet and f32 the move rate (Session.Vehicle.cs).</summary>
        private void SendCombatStats()
        {
            int[] sheet = CombatSheet();
            var w = new Pw();
            foreach (int v in sheet) w.I32(v);
            Send(NetMsgType.NET_MSG_PLAYER_COMBAT_STATS, w.F32(MoveRate), $"damage {sheet[0]}~{sheet[1]}, defense {sheet[2]}, pow {sheet[15]}");
        }

        // ---- use, drop, sort, move, split, boxes, throw away -------------------------------------

        /// <summary>Takes n off a bag stack; the stack goes when it reaches 0.</summary>
        private void Spend(HeldItem it, int n = 1)
        {
            it.Count -= n;
            if (it.Count <= 0) ch.Items.Remove(it);
        }

        /// <summary>
        /// 9121: i32 mid, sid, i64 guid. A drug restores its volume of HP, MP or SP (the client's drug
        /// ids: 1 HP, 2 MP, 3 SP, 4 HP+MP, 5 MP+SP, 6 all), up to the maximum, and one of the stack is
        /// spent: 9101 (i32 chaNum, hp, maxHp, down) and the bag. Anything else: ITEM_ACTION_FB 1.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_USE_ITEM)]
        private void OnUseItem(byte[] p)
        {
            var (it, row) = InBag(p);
            if (TryUseCard(it, row)) return;                       // the Ep1 stat reset card (Session.ItemCards.cs)
            if (TryUseMore(it, row)) return;                       // Session.ItemUse.cs
            if (row == null || row.DrugId == 0) { ItemAction(1, "nothing to use"); return; }
            int d = row.DrugId, v = row.CureVolume;
            if (d == 1 || d == 4 || d == 6) ch.Hp = Math.Min(ch.MaxHp, ch.Hp + v);
            if (d == 2 || d == 4 || d == 5 || d == 6) ch.Mp = Math.Min(ch.MaxMp, ch.Mp + v);
            if (d == 3 || d == 5 || d == 6) ch.Sp = Math.Min(ch.MaxSp, ch.Sp + v);
            Spend(it);
            Store.Save();
            Send(NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(ch.Hp).I32(ch.MaxHp).I32(0), $"'{row.Name}' used: HP {ch.Hp}/{ch.MaxHp}");
            SendItems("after use");
        }

        /// <summary>
        /// 9136: i32 mid, sid, i64 guid, i32 count. That many leave the bag (ITEM_ACTION_FB 4 if the
        /// item may not be thrown) and lie at the character's feet for anyone to pick up, as the drops
        /// of mobs do (PutOnGround, Session.Fighting.cs), and the bag.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_DROP_ITEM)]
        private void OnDropItem(byte[] p)
        {
            var r = new Pr(p);
            int mid = r.I32(), sid = r.I32();
            long guid = r.I64();
            int count = r.Left >= 4 ? r.I32() : 1;
            var it = Find(guid, mid, sid);
            var row = it == null || it.Slot >= 0 ? null : ItemData.Get(it.Mid, it.Sid);
            if (row == null) { ItemAction(11, "no such item in the bag"); return; }
            if ((row.TradeFlags & 0x4) == 0) { ItemAction(4, $"'{row.Name}' may not be thrown"); return; }
            count = Math.Clamp(count, 1, it.Count);
            Spend(it, count);
            Store.Save();
            PutOnGround(0, it.Mid, it.Sid, count, ch.X, ch.Y, ch.Z, $"'{row.Name}' x{count} dropped by '{ch.Name}'");
            SendItems("after drop");
        }

        /// <summary>9146 (no body): stacks of one item merge up to their pile, and the bag is laid out
        /// from cell 0 by main id, sub id.</summary>
        [Handles(NetMsgType.NET_MSG_SORT_INVENTORY)]
        private void OnSort(byte[] p)
        {
            var bag = ch.Items.Where(i => i.Slot < 0).ToList();
            var sorted = new List<HeldItem>();
            foreach (var g in bag.GroupBy(i => (i.Mid, i.Sid)).OrderBy(g => g.Key.Mid).ThenBy(g => g.Key.Sid))
            {
                int pile = ItemData.Get(g.Key.Mid, g.Key.Sid)?.PileMax ?? 1;
                foreach (var i in g.OrderByDescending(i => i.Count))
                {
                    var last = sorted.LastOrDefault();
                    if (pile > 1 && last != null && last.Mid == i.Mid && last.Sid == i.Sid && last.Count < pile && i.Options.Count == 0)
                    {
                        int add = Math.Min(i.Count, pile - last.Count);
                        last.Count += add; i.Count -= add;
                        if (i.Count == 0) { ch.Items.Remove(i); continue; }
                    }
                    sorted.Add(i);
                }
            }
            for (int c = 0; c < sorted.Count; c++) sorted[c].Cell = c;
            Store.Save();
            SendItems("sorted");
        }

        /// <summary>
        /// 9333: i64 guid, i32 cell. Onto an empty cell it moves; onto the same item it stacks up to
        /// the pile; onto another item the two swap. INVEN_MOVE_FB i32 (0 done, 3 a bad cell), and the bag.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_INVEN_MOVE)]
        private void OnInvenMove(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64();
            int cell = r.I32();
            var it = Find(guid);
            if (it == null || it.Slot >= 0 || cell < 0 || cell >= BagCells)
            { Send(NetMsgType.NET_MSG_INVEN_MOVE_FB, new Pw().I32(3), "bad move"); return; }
            var there = ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Cell == cell && i != it);
            int pile = ItemData.Get(it.Mid, it.Sid)?.PileMax ?? 1;
            if (there != null && there.Mid == it.Mid && there.Sid == it.Sid && pile > 1 && there.Count < pile)
            {
                int add = Math.Min(it.Count, pile - there.Count);
                there.Count += add; Spend(it, add);
            }
            else
            {
                if (there != null) there.Cell = it.Cell;
                it.Cell = cell;
            }
            Store.Save();
            Send(NetMsgType.NET_MSG_INVEN_MOVE_FB, new Pw().I32(0), $"moved to cell {cell}");
            SendItems("after move");
        }

        /// <summary>
        /// 9334: i64 guid, u16 count, i32 cell (-1: the first free). count leave the stack for a new one
        /// in that cell. INVEN_MOVE_FB 4 (not a pile), 6 (a bad count), 5 (no free cell), 3 (cell taken).
        /// </summary>
        [Handles(NetMsgType.NET_MSG_INVEN_SPLIT)]
        private void OnInvenSplit(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64();
            int n = r.U16(), cell = r.Left >= 4 ? r.I32() : -1;
            var it = Find(guid);
            int code = it == null || it.Slot >= 0 || (ItemData.Get(it.Mid, it.Sid)?.PileMax ?? 1) <= 1 ? 4
                     : n < 1 || n >= it.Count ? 6
                     : ch.Items.Count(i => i.Slot < 0) >= BagCells ? 5
                     : cell >= BagCells || (cell >= 0 && ch.Items.Any(i => i.Slot < 0 && i.Cell == cell)) ? 3
                     : 0;
            if (code == 0)
            {
                it.Count -= n;
                ch.Items.Add(new HeldItem { Guid = ch.NextGuid++, Mid = it.Mid, Sid = it.Sid, Count = n, Cell = cell >= 0 ? cell : FreeCell() });
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_INVEN_MOVE_FB, new Pw().I32(code), code == 0 ? $"split {n} off" : $"split refused ({code})");
            if (code == 0) SendItems("after split");
        }

        /// <summary>
        /// 9147: i32 mid, sid, i64 guid. The box's contents (its box list) come into the bag and the box
        /// is spent: ITEM_ACTION_FB 10. 11: no such box; 12: not a box; 14: the bag has no room.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_OPEN_BOX)]
        private void OnOpenBox(byte[] p)
        {
            var (it, row) = InBag(p);
            if (row == null) { ItemAction(11, "no such box in the bag"); return; }
            if (TryOpenMore(it, row)) return;   // Session.ItemUse.cs
            if (row.TypeId != 12 || row.Box.Count == 0) { ItemAction(12, $"'{row.Name}' is not a box"); return; }
            var before = ch.Items.Select(i => (i, i.Count, i.Cell)).ToList();
            long nextGuid = ch.NextGuid;
            Spend(it);
            foreach (var (bm, bs, bn) in row.Box)
                if (!Give(bm, bs, bn))
                {
                    ch.Items.Clear();                              // put the bag back as it was
                    foreach (var (i, n, c) in before) { i.Count = n; i.Cell = c; ch.Items.Add(i); }
                    ch.NextGuid = nextGuid;
                    ItemAction(14, "no room for the contents");
                    return;
                }
            Store.Save();
            ItemAction(10, $"'{row.Name}' opened: {string.Join(", ", row.Box.Select(b => $"{b.mid}/{b.sid} x{b.count}"))}");
            SendItems("after the box");
        }

        /// <summary>
        /// 9343: i64 guid [, i64 garbage card guid]. Destroys the stack: GARBAGE_FB i32 1. 3: the item
        /// may not be destroyed (its garbage flag); 4: without a card the fee (10,000) is more than the money.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_GARBAGE_REQ)]
        private void OnGarbage(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64(), cardGuid = r.Left >= 8 ? r.I64() : 0;
            var it = Find(guid);
            var row = it == null || it.Slot >= 0 ? null : ItemData.Get(it.Mid, it.Sid);
            var card = cardGuid == 0 ? null : Find(cardGuid);
            if (card != null && ItemData.Get(card.Mid, card.Sid)?.TypeId != 50) card = null;
            int code = row == null || (row.TradeFlags & 0x80) == 0 ? 3 : card == null && ch.Money < 10000 ? 4 : 1;
            if (code == 1)
            {
                ch.Items.Remove(it);
                if (card != null) Spend(card);
                else { ch.Money -= 10000; SendMoney($"fee paid, {ch.Money} left"); }
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_GARBAGE_FB, new Pw().I32(code), code == 1 ? $"'{row.Name}' destroyed" : $"refused ({code})");
            if (code == 1) SendItems("after the destroy");
        }

        /// <summary>
        /// 9500: i32 mid, sid, i64 guid. A skill book (typeId 3, its skillBook names the skill) teaches
        /// that skill at level 1 and leaves the bag: SKILL_UP_FB (main, sub, level, check 0), the
        /// skills and the bag. Refused by RanSkillLearn's checks: 5 the skill is known, 3 another
        /// class's; ITEM_ACTION_FB 1 when it is no skill book.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_LEARN_SKILL_BOOK)]
        private void OnLearnSkillBook(byte[] p)
        {
            var (it, row) = InBag(p);
            var skill = row == null || row.TypeId != 3 ? null : SkillData.Get(row.BookMid, row.BookSid);
            if (skill == null) { ItemAction(1, "no skill book"); return; }
            int check = ch.Skills.Any(k => k[0] == skill.Main && k[1] == skill.Sub) ? 5
                      : skill.ClassMask != 0 && (skill.ClassMask & (1 << ch.Class)) == 0 ? 3
                      : 0;
            if (check == 0)
            {
                ch.Skills.Add(new[] { skill.Main, skill.Sub, 1 });
                Spend(it);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_SKILL_UP_FB, new Pw().I32(skill.Main).I32(skill.Sub).I32(check == 0 ? 1 : 0).I32(check),
                 check == 0 ? $"'{row.Name}' teaches skill {skill.Main}/{skill.Sub}" : $"'{row.Name}' refused ({check})");
            if (check != 0) return;
            SendSkills();
            SendItems("after the skill book");
        }

        // ---- upgrade ------------------------------------------------------------------------------

        /// <summary>
        /// 9165: i64 target guid, i64 stone guid. A damage stone (grind type 1) raises the damage grade of
        /// an item with damage, a defense stone (2) the defense grade of one without; the client's
        /// RanGrindingCondition answers otherwise (2 no item, 3 at the top grade +9, 8 the wrong stone).
        /// One stone is spent a try; below +4 it always takes, from +4 on at the stand-in's plain rate of
        /// one in two (a failure leaves the grade). GRIND_ITEM_FB: i32 condition, i32 result, u8 taken,
        /// reset, broken, grade before, grade after; then the bag.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_GRIND_ITEM)]
        private void OnGrind(byte[] p)
        {
            var r = new Pr(p);
            long targetGuid = r.I64(), stoneGuid = r.I64();
            HeldItem target = Find(targetGuid), stone = Find(stoneGuid);
            var tRow = target == null || target.Slot >= 0 ? null : ItemData.Get(target.Mid, target.Sid);
            var sRow = stone == null || stone.Slot >= 0 ? null : ItemData.Get(stone.Mid, stone.Sid);
            bool damage = tRow != null && (tRow.DamageMin != 0 || tRow.DamageMax != 0);
            int grade = target == null ? 0 : sRow?.GrindType == 1 ? target.GradeDamage : target.GradeDefense;
            int condition = tRow == null || sRow == null || tRow.SuitSlot < 0 || tRow.TypeId != 0 || sRow.TypeId != 6 ? 2
                          : (damage ? sRow.GrindType != 1 : sRow.GrindType != 2) ? 8
                          : grade >= 9 ? 3
                          : 1;
            bool taken = false;
            if (condition == 1)
            {
                taken = grade < 4 || Random.Shared.Next(2) == 0;
                if (taken && damage) target.GradeDamage++;
                else if (taken) target.GradeDefense++;
                Spend(stone);
                Store.Save();
            }
            int after = target == null ? 0 : damage ? target.GradeDamage : target.GradeDefense;
            Send(NetMsgType.NET_MSG_GRIND_ITEM_FB, new Pw().I32(condition).I32(0).U8(taken ? 1 : 0).U8(0).U8(0).U8(grade).U8(after),
                 condition != 1 ? $"condition {condition}" : taken ? $"'{tRow.Name}' +{grade} -> +{after}" : $"'{tRow.Name}' stays +{grade}");
            if (condition == 1) SendItems("after the upgrade");
        }

        // ---- remodel (rebuild) ----------------------------------------------------------------------

        private long rebuildBench;    // the item on the rebuild bench, 0 for none

        /// <summary>
        /// The random option table of that name (Data/random_options, the remodel bunches): 1 to
        /// capRemodel options between minGain and maxGain, each a bunch drawn by its chance (no type
        /// twice) with a value between its lo and hi.
        /// </summary>
        private static List<int[]> RollOptions(string table)
        {
            var rolled = new List<int[]>();
            if (!(ItemData.Load("random_options") is JsonElement root)) return rolled;
            var t = root.GetProperty("tables").EnumerateArray().FirstOrDefault(x => string.Equals(x.GetProperty("name").GetString(), table, StringComparison.OrdinalIgnoreCase));
            if (t.ValueKind != JsonValueKind.Object || !t.TryGetProperty("remodel", out var bunches)) return rolled;
            var pool = bunches.EnumerateArray().Select(b => (type: b.GetProperty("type").GetInt32(), chance: b.GetProperty("chance").GetDouble(),
                                                             lo: b.GetProperty("lo").GetInt32(), hi: b.GetProperty("hi").GetInt32())).ToList();
            int min = Math.Max(1, t.GetProperty("minGain").GetInt32());
            int max = Math.Min(Math.Max(min, t.GetProperty("maxGain").GetInt32()), t.GetProperty("capRemodel").GetInt32());
            int n = Random.Shared.Next(min, max + 1);
            while (rolled.Count < n && pool.Count > 0)
            {
                double pick = Random.Shared.NextDouble() * pool.Sum(b => b.chance);
                var b = pool.First(x => (pick -= x.chance) < 0 || x.Equals(pool[^1]));
                pool.Remove(b);
                rolled.Add(new[] { b.type, Random.Shared.Next(b.lo, b.hi + 1) });
            }
            return rolled;
        }

        /// <summary>9759: i64 remodel card guid → 9759 u8 (1 the bench opens, 2 no such card) + i64 guid.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_REMODEL_CARD_OPEN)]
        private void OnRemodelCardOpen(byte[] p)
        {
            long guid = new Pr(p).I64();
            var card = Find(guid);
            bool ok = card != null && ItemData.Get(card.Mid, card.Sid)?.TypeId == 44;
            rebuildBench = 0;
            Send(NetMsgType.NET_MSG_EP1_REMODEL_CARD_OPEN, new Pw().U8(ok ? 1 : 2).I64(guid), ok ? "rebuild bench opens" : "no remodel card");
        }

        /// <summary>9755: i64 guid (0 takes it off). An item with a random option table goes on the bench:
        /// 9755 i64 guid, then its fee 9756 i64 (nothing on the card path: the card is the price).</summary>
        [Handles(NetMsgType.NET_MSG_EP1_REBUILD_MOVE_ITEM)]
        private void OnRebuildMoveItem(byte[] p)
        {
            long guid = new Pr(p).I64();
            var it = guid == 0 ? null : Find(guid);
            var row = it == null || it.Slot >= 0 ? null : ItemData.Get(it.Mid, it.Sid);
            rebuildBench = row != null && row.TypeId == 0 && row.RandomOpt.Length >= 4 ? guid : 0;
            Send(NetMsgType.NET_MSG_EP1_REBUILD_MOVE_ITEM, new Pw().I64(rebuildBench), rebuildBench != 0 ? $"'{row.Name}' on the bench" : "bench empty");
            if (rebuildBench != 0) Send(NetMsgType.NET_MSG_EP1_REBUILD_COST_MONEY, new Pw().I64(0), "fee 0");
        }

        /// <summary>9757: i64 fee, accepted as it is echoed.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_REBUILD_INPUT_MONEY)]
        private void OnRebuildInputMoney(byte[] p) =>
            Send(NetMsgType.NET_MSG_EP1_REBUILD_INPUT_MONEY, new Pw().I64(new Pr(p).I64()), "fee accepted");

        /// <summary>
        /// 9754: u8 op (1 open, 2 rebuild, 5 close) [, i32 npc, 2 × (i32, u8, i16) sealed options]. A
        /// rebuild spends one remodel card and rolls the bench item's options anew (different from
        /// before): 9754 u8 2, and the bag. 4 when no card is left.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_EP1_REBUILD_RESULT)]
        private void OnRebuild(byte[] p)
        {
            int op = p.Length > 0 ? p[0] : 0;
            if (op == 1 || op == 5) { if (op == 5) rebuildBench = 0; return; }
            if (op != 2) return;
            var it = rebuildBench == 0 ? null : Find(rebuildBench);
            var row = it == null ? null : ItemData.Get(it.Mid, it.Sid);
            var card = ch.Items.FirstOrDefault(i => i.Slot < 0 && ItemData.Get(i.Mid, i.Sid)?.TypeId == 44);
            if (row == null || card == null) { Send(NetMsgType.NET_MSG_EP1_REBUILD_RESULT, new Pw().U8(4), "nothing on the bench or no card"); return; }
            string before = string.Join(",", it.Options.Select(o => $"{o[0]}:{o[1]}"));
            List<int[]> rolled;
            int tries = 0;
            do rolled = RollOptions(row.RandomOpt);
            while (string.Join(",", rolled.Select(o => $"{o[0]}:{o[1]}")) == before && ++tries < 20);
            it.Options = rolled;
            Spend(card);
            Store.Save();
            Send(NetMsgType.NET_MSG_EP1_REBUILD_RESULT, new Pw().U8(2), $"'{row.Name}' options {before} -> {string.Join(",", rolled.Select(o => $"{o[0]}:{o[1]}"))}");
            SendItems("after the rebuild");
        }

        // ---- crafting -------------------------------------------------------------------------------

        /// <summary>
        /// 9700: u32 recipe key, i32 count (Data/product_recipes). Each unit needs the recipe's
        /// materials, its price and its level, and takes by its rate (percent): the materials and the
        /// price leave, the result comes in. PRODUCT_CRAFT_FB: u32 key, u8 state (17 made; 0 no such
        /// recipe or no materials at all, 1 materials short, 5 money short, 6 bag full, 7 none took,
        /// 10 level short), i32 requested, i32 made; then the bag.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_PRODUCT_CRAFT_REQ)]
        private void OnProductCraft(byte[] p)
        {
            var r = new Pr(p);
            uint key = r.U32();
            int count = Math.Max(1, r.I32());
            JsonElement rec = default;
            if (ItemData.Load("product_recipes") is JsonElement root)
                rec = root.GetProperty("recipes").EnumerateArray().FirstOrDefault(x => x.GetProperty("key").GetInt64() == key);
            var mats = rec.ValueKind != JsonValueKind.Object ? new List<(int mid, int sid, int n)>()
                : rec.GetProperty("materials").EnumerateArray().Select(m => (mid: m.GetProperty("mainId").GetInt32(), sid: m.GetProperty("subId").GetInt32(), n: m.GetProperty("count").GetInt32())).ToList();
            int Held(int mid, int sid) => ch.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid).Sum(i => i.Count);
            long price = rec.ValueKind == JsonValueKind.Object ? rec.GetProperty("price").GetInt64() : 0;
            int level = rec.ValueKind == JsonValueKind.Object ? rec.GetProperty("level").GetInt32() : 0;
            byte state = rec.ValueKind != JsonValueKind.Object || mats.All(m => Held(m.mid, m.sid) == 0) ? (byte)0
                       : mats.Any(m => Held(m.mid, m.sid) < m.n * count) ? (byte)1
                       : level != 65535 && ch.Level < level ? (byte)10
                       : price * count > ch.Money ? (byte)5
                       : (byte)17;
            int made = 0;
            if (state == 17)
            {
                var res = rec.GetProperty("result");
                int rmid = res.GetProperty("mainId").GetInt32(), rsid = res.GetProperty("subId").GetInt32(), rn = res.GetProperty("count").GetInt32();
                long rate = rec.GetProperty("rate").GetInt64();
                var before = ch.Items.Select(i => (i, i.Count, i.Cell)).ToList();
                foreach (var (mid, sid, n) in mats)
                    for (int left = n * count; left > 0;)
                    {
                        var stack = ch.Items.First(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid);
                        int take = Math.Min(left, stack.Count);
                        Spend(stack, take); left -= take;
                    }
                for (int u = 0; u < count; u++) if (Random.Shared.Next(100) < rate) made++;
                if (made > 0 && !Give(rmid, rsid, rn * made))
                {
                    ch.Items.Clear();                              // put the bag back as it was
                    foreach (var (i, n, c) in before) { i.Count = n; i.Cell = c; ch.Items.Add(i); }
                    state = 6; made = 0;
                }
                else if (made == 0) state = 7;
                if (state != 6)
                {
                    ch.Money -= (int)(price * count);
                    Store.Save();
                }
            }
            Send(NetMsgType.NET_MSG_PRODUCT_CRAFT_FB, new Pw().Raw(BitConverter.GetBytes(key)).U8(state).I32(count).I32(made),
                 $"recipe {key} x{count}: state {state}, made {made}");
            if (state == 17 || state == 7) SendItems("after crafting");
        }

        // ---- wrap and unwrap -------------------------------------------------------------------------

        /// <summary>
        /// 9506: i64 target guid, i64 wrapper guid. A wrapper (its wrapperBox names the gift box) packs
        /// a bag item that is not yet wrapped: the item shows as the gift box holding it, one wrapper is
        /// spent, and the bag goes out; ITEM_ACTION_FB 1 otherwise.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_WRAP_ITEM)]
        private void OnWrap(byte[] p)
        {
            var r = new Pr(p);
            long targetGuid = r.I64(), wrapperGuid = r.I64();
            HeldItem target = Find(targetGuid), wrapper = Find(wrapperGuid);
            var wRow = wrapper == null || wrapper.Slot >= 0 ? null : ItemData.Get(wrapper.Mid, wrapper.Sid);
            var tRow = target == null || target.Slot >= 0 || target.WrappedMid != 0 || target == wrapper ? null : ItemData.Get(target.Mid, target.Sid);
            if (wRow == null || wRow.TypeId != 76 || wRow.WrapBoxMid < 0 || tRow == null || tRow.SuitSlot < 0)
            { ItemAction(1, "cannot wrap that"); return; }
            target.WrappedMid = target.Mid; target.WrappedSid = target.Sid;
            target.Mid = wRow.WrapBoxMid; target.Sid = wRow.WrapBoxSid;
            Spend(wrapper);
            Store.Save();
            SendItems($"'{tRow.Name}' wrapped");
        }

        /// <summary>9507: i64 guid. A wrapped item is itself again; ITEM_ACTION_FB 1 if it is not wrapped.</summary>
        [Handles(NetMsgType.NET_MSG_UNWRAP_ITEM)]
        private void OnUnwrap(byte[] p)
        {
            var it = Find(new Pr(p).I64());
            if (it == null || it.WrappedMid == 0) { ItemAction(1, "nothing wrapped"); return; }
            it.Mid = it.WrappedMid; it.Sid = it.WrappedSid;
            it.WrappedMid = it.WrappedSid = 0;
            Store.Save();
            SendItems($"'{ItemData.Get(it.Mid, it.Sid)?.Name}' unwrapped");
        }

        // ---- fashion -----------------------------------------------------------------------------------

        /// <summary>9897 as HandleFashionState reads it: i32 count, (i32 slot, mid, sid) each, then a
        /// u8 discount a row (none).</summary>
        private void SendFashion()
        {
            var w = new Pw().I32(ch.Fashion.Count);
            foreach (var f in ch.Fashion) w.I32(f[0]).I32(f[1]).I32(f[2]);
            foreach (var f in ch.Fashion) w.U8(0);
            Send(NetMsgType.NET_MSG_FASHION_STATE, w, $"{ch.Fashion.Count} fashion look(s)");
        }

        /// <summary>
        /// 9895: i32 mid, sid, i64 guid. A fashion item (the disguise flag 0x10, head to foot) leaves the
        /// bag for the fashion slot of its kind; a look already there comes back to the bag. Then the
        /// fashion state and the bag; ITEM_ACTION_FB 1 when it is no fashion item.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_FASHION_WEAR)]
        private void OnFashionWear(byte[] p)
        {
            var (it, row) = InBag(p);
            if (row == null || (row.TradeFlags & 0x10) == 0 || row.SuitSlot < 0 || row.SuitSlot > 4)
            { ItemAction(1, "no fashion item"); return; }
            int slot = SlotOf(row.SuitSlot);
            var old = ch.Fashion.FirstOrDefault(f => f[0] == slot);
            Spend(it);
            if (old != null) { ch.Fashion.Remove(old); Give(old[1], old[2], 1); }
            ch.Fashion.Add(new[] { slot, row.MainId, row.SubId });
            Store.Save();
            SendFashion();
            SendItems($"'{row.Name}' worn as the look of slot {slot}");
        }

        /// <summary>9896: i32 slot. The look there comes back to the bag (ITEM_ACTION_FB 2 when the bag is full).</summary>
        [Handles(NetMsgType.NET_MSG_FASHION_UNWEAR)]
        private void OnFashionUnwear(byte[] p)
        {
            int slot = new Pr(p).I32();
            var f = ch.Fashion.FirstOrDefault(x => x[0] == slot);
            if (f == null) { ItemAction(1, $"no look in slot {slot}"); return; }
            if (!Give(f[1], f[2], 1)) { ItemAction(2, "no free bag cell"); return; }
            ch.Fashion.Remove(f);
            Store.Save();
            SendFashion();
            SendItems($"the look of slot {slot} taken off");
        }


        private void ItemAction(int code, string note) => Send(NetMsgType.NET_MSG_ITEM_ACTION_FB, new Pw().I32(code), note);

        /// <summary>9976: i32 mid, i32 sid → 9977 as HandleItemSourceFb reads it: mid, sid, u8 count + (str16 name, str16 map)
        /// the kinds of mob that drop it and the boxes that hold it (on no map: "box" in its place), u8 count + (str16 NPC, str16 map) the NPCs that
        /// sell it, then a spot a row (crow, map, f32 x, f32 z): where the first such mob, or the NPC, stands (a box: map -1).</summary>
        [Handles(NetMsgType.NET_MSG_ITEM_SOURCE_REQ)]
        private void OnItemSourceReq(byte[] p)
        {
            var r = new Pr(p);
            int mid = r.I32(), sid = r.I32();
            var mobs = FightWorld.Mobs.Where(m => !m.IsNpc && m.Kind.DropMid == mid && m.Kind.DropSid == sid).GroupBy(m => m.Kind).Select(g => g.First()).ToList();
            var shops = NpcWorld.Npcs.Where(n => n.Goods != null && n.Goods.Any(g => g.Mid == mid && g.Sid == sid)).ToList();
            var boxes = ItemData.All.Where(b => b.Box.Any(x => x.mid == mid && x.sid == sid)).ToList();
            var w = new Pw().I32(mid).I32(sid).U8(mobs.Count + boxes.Count);
            foreach (var m in mobs) w.Str16(m.Kind.Name).Str16(NpcWorld.MapNames[m.Map]);
            foreach (var b in boxes) w.Str16(b.Name).Str16("box");
            w.U8(shops.Count);
            foreach (var n in shops) w.Str16(n.Name).Str16(NpcWorld.MapNames[n.Map]);
            foreach (var m in mobs) w.I32(m.CrowId).I32(m.Map).F32(m.X).F32(m.Z);
            foreach (var b in boxes) w.I32(0).I32(-1).F32(0f).F32(0f);
            foreach (var n in shops) w.I32(n.Crow).I32(n.Map).F32(n.X).F32(n.Z);
            Send(NetMsgType.NET_MSG_ITEM_SOURCE_FB, w, $"({mid},{sid}) from {mobs.Count} mob(s), {boxes.Count} box(es), {shops.Count} shop(s)");
        }
    }
}
