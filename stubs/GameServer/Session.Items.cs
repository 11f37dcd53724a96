// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Items.cs: the bag and the wear slots, and what is done with them (wear, use, drop, sort,
// move, split, boxes, upgrade, remodel, crafting). Item rules come from the client's own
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
    public sealed class HeldItem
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
    }

    public sealed partial class Character
    {
        public List<HeldItem> Items { get; set; } = new List<HeldItem>();
        public bool StartItemsGiven { get; set; }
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
            public string RandomOpt = "";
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
                        if (j.TryGetProperty("randomOpt", out var ro) && ro.TryGetProperty("name", out var ron)) r.RandomOpt = ron.GetString();
                        if (j.TryGetProperty("box", out var b))
                            foreach (var e in b.EnumerateArray()) r.Box.Add((I(e, "mainId"), I(e, "subId"), Math.Max(1, I(e, "count"))));
                        rows[(r.MainId, r.SubId)] = r;
                    }
            }
            return rows.TryGetValue((mid, sid), out var row) ? row : null;
        }
    }

    public sealed partial class Session
    {
        private const int BagCells = 60;   // GameSession.UsableCells before any line card

        // ---- the bag ---------------------------------------------------------------------------

        /// <summary>
        /// 9120 → 9119 as HandlePlayerItems reads it: i32 worn count, (i32 slot + record) each, i32 bag
        /// count, (i32 cell + record) each. A new character first gets its starting items. Then the
        /// world starts, as the core does on the first world request.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_ITEMS_REQ)]
        private void OnItemsRequest(byte[] p)
        {
            if (!ch.StartItemsGiven)
            {
                ch.StartItemsGiven = true;
                int weapon = Enumerable.Range(0, 5).FirstOrDefault(s => (ItemData.Get(1, s)?.ReqCharClass & (1 << ch.Class)) != 0);
                Give(1, weapon, 1);
                Give(1, (weapon + 1) % 5, 1);        // another class's weapon: this one cannot wear it
                Give(2, 0, 1); Give(2, 1, 1); Give(2, 2, 1);
                Give(3, 0, 5); Give(4, 0, 1); Give(5, 0, 2); Give(6, 0, 3);
                Store.Save();
            }
            SendItems("bag and wear slots");
            EnterWorld();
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
        }

        /// <summary>TryReadItemRecord: mid, sid, count, i64 born, u8 gen, u8 damage grade, u8 defense
        /// grade, 5 resist bytes, i64 guid, u8 option count + (u8 type, i16 value) each, u8 tail length 0.</summary>
        private static void Record(Pw w, HeldItem i)
        {
            w.I32(i.Mid).I32(i.Sid).I32(i.Count).I64(0).U8(0).U8(i.GradeDamage).U8(i.GradeDefense).Raw(new byte[5]).I64(i.Guid);
            w.U8(i.Options.Count);
            foreach (var o in i.Options) w.U8(o[0]).Raw(BitConverter.GetBytes((short)o[1]));
            w.U8(0);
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

        /// <summary>The held item by guid, else the first bag stack of that id.</summary>
        private HeldItem Find(long guid, int mid = -1, int sid = -1) =>
            ch.Items.FirstOrDefault(i => guid != 0 && i.Guid == guid)
            ?? (guid == 0 ? ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid) : null);

        private void ItemAction(int code, string note) => Send(NetMsgType.NET_MSG_ITEM_ACTION_FB, new Pw().I32(code), note);
    }
}
