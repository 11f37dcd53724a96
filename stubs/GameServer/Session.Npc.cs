// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Npc.cs: the NPCs placed near the start, their talk (pages and choices), the quests they
// give, their shop, the storage (and its card), the bus, the taxi, teleport and recall, and the gates
// to a second map. The talk files are held here as plain
// tables (the client keys its wording by the names sent: Data/npctalk_text). Layouts by the
// client's parsers, named at each reply.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>A quest the character holds: its step and what of the step is done.</summary>
    public sealed class QuestProg
    {
        public int Id { get; set; }
        public int Step { get; set; }
        public long StartUnix { get; set; }
        public bool Talk { get; set; }
    }

    /// <summary>A quest the character finished or gave up.</summary>
    public sealed class QuestEnd
    {
        public int Id { get; set; }
        public bool Complete { get; set; }
        public int Count { get; set; }
        public long EndUnix { get; set; }
    }

    public sealed partial class Character
    {
        public List<QuestProg> Quests { get; set; } = new List<QuestProg>();
        public List<QuestEnd> QuestsDone { get; set; } = new List<QuestEnd>();
        /// <summary>The locker's items (their Slot holds the locker channel) and its money; the first channel
        /// is usable without a rental, channels 1-3 until their rental's end (unix seconds).</summary>
        public List<HeldItem> Storage { get; set; } = new List<HeldItem>();
        public long[] StorageRentEnd { get; set; } = new long[4];
        public long StorageMoney { get; set; }
        /// <summary>Where a recall takes the character back to (set by a teleport); map -1 for none.</summary>
        public int LastCallMap { get; set; } = -1;
        public float LastCallX { get; set; }
        public float LastCallZ { get; set; }
    }

    /// <summary>The NPCs, their talk and the quests, shared by every session.</summary>
    public static class NpcWorld
    {
        public const int CrowKindNpc = 3, FlagNpc = 1;
        // Row kinds, icons and actions as RanQuestState names them.
        public const byte KindBasic = 5, KindStep = 2, KindStart = 3;
        public const byte IconTrade = 1, IconStorage = 3, IconBus = 6, IconQuestStart = 7, IconQuestIng = 8, IconTalk = 9;
        public const int ActNothing = 0, ActPage = 1, ActBasic = 2, ActQuestStart = 3, ActQuestStep = 4;
        public const int BasicStorage = 0, BasicMarket = 1, BasicBus = 6, BasicOddEven = 13;

        /// <summary>One choice of a page: what the client shows (kind, icon, the wording's talk id) and
        /// what choosing it does (action kind and number: a page, a basic service, a quest).</summary>
        public sealed record Row(int Glob, int TalkNid, byte Kind, byte Icon, int Action, int No, int Quest = -1);

        public sealed record Npc(int Map, int Crow, string Name, string Ntk, float X, float Z, bool Shop,
                                 Dictionary<int, Row[]> Pages, Good[] Goods = null)
        {
            public int GaeaId => 2_000_000 + Crow;
        }

        /// <summary>One good of a shop's first channel, at the shop's price, or (Needs) for the items it needs.</summary>
        public sealed record Good(int Mid, int Sid, long Price, (int mid, int sid, int count)[] Needs = null);

        public sealed record Quest(int Id, int GiverCrow, int TalkCrow, int Money, int GiftMoney, long GiftExp);

        /// <summary>Main ids 110-122, sub 0: the crow id is the main id.</summary>
        public static readonly Npc[] Npcs =
        {
            new Npc(2, 110, "Guide Marlo", "guide.ntk", -330f, 60f, false, new Dictionary<int, Row[]>
            {
                [1] = new[] { new Row(1, 1, KindBasic, IconTalk, ActPage, 2) },
                [2] = new[]
                {
                    new Row(2, 1, KindStart, IconQuestStart, ActQuestStart, 1, 1),
                    new Row(3, 2, KindBasic, IconTalk, ActPage, 1),
                },
            }),
            new Npc(2, 111, "Trader Penn", "trader.ntk", -250f, 60f, false, new Dictionary<int, Row[]>
            {
                [1] = new[]
                {
                    new Row(1, 1, KindStep, IconQuestIng, ActQuestStep, 1, 1),
                    new Row(2, 2, KindBasic, IconTrade, ActBasic, BasicMarket),
                },
            }, new[] { new Good(110, 0, 300), new Good(111, 0, 5000), new Good(112, 0, 50),
                     new Good(113, 0, 100), new Good(114, 0, 100), new Good(115, 0, 100), new Good(116, 0, 200),
                     new Good(240, 0, 0), new Good(250, 0, 0),
                     new Good(220, 0, 20),   // the sampler crate of the items used from the bag (Session.ItemUse.cs)
                     // the character cards (Session.ItemCards.cs), free
                     new Good(200, 0, 0), new Good(200, 1, 0), new Good(200, 2, 0), new Good(200, 3, 0), new Good(201, 0, 0), new Good(202, 0, 0),
                     new Good(184, 3, 0), new Good(203, 0, 0), new Good(203, 1, 0), new Good(204, 0, 0), new Good(205, 0, 0), new Good(206, 0, 0),
                     new Good(206, 1, 0), new Good(206, 2, 0), new Good(206, 3, 0), new Good(205, 1, 0), new Good(207, 0, 0), new Good(207, 1, 0),
                     new Good(207, 2, 0), new Good(207, 3, 0), new Good(208, 0, 0),
                     new Good(144, 1, 0) }),   // the car (Session.Vehicle.cs), free
            new Npc(2, 112, "Keeper Oda", "keeper.ntk", -170f, 60f, false, new Dictionary<int, Row[]>
            {
                [1] = new[] { new Row(1, 1, KindBasic, IconStorage, ActBasic, BasicStorage) },
            }),
            new Npc(2, 113, "Driver Sol", "driver.ntk", -90f, 60f, false, new Dictionary<int, Row[]>
            {
                [1] = new[] { new Row(1, 1, KindBasic, IconBus, ActBasic, BasicBus) },
            }),
            new Npc(2, 115, "Dealer Vex", "dealer.ntk", 150f, 60f, false, new Dictionary<int, Row[]>
            {
                [1] = new[] { new Row(1, 1, KindBasic, IconTalk, ActBasic, BasicOddEven) },   // the odd-even table (Session.Events.cs)
            }),
            new Npc(2, 118, "Broker Vey", "broker.ntk", -490f, 60f, false, new Dictionary<int, Row[]>
            {
                [1] = new[]
                {
                    new Row(1, 1, KindBasic, IconTrade, ActBasic, Market.SearchService),
                    new Row(2, 2, KindBasic, IconTrade, ActBasic, Mall.ExchangeService),
                },
            }),
            new Npc(3, 114, "Ranger Tam", "ranger.ntk", -120f, 60f, false, new Dictionary<int, Row[]>
            {
                [1] = Array.Empty<Row>(),
            }),
            // The service NPCs (Session.NpcServices.cs), in a row beyond the dealer.
            new Npc(2, 119, "Healer Ines", "healer.ntk", 230f, 100f, false, new Dictionary<int, Row[]>
            {
                [1] = new[]
                {
                    new Row(1, 1, KindBasic, NpcServices.IconHeal, ActBasic, NpcServices.Cure), new Row(2, 2, KindBasic, NpcServices.IconStartPoint, ActBasic, NpcServices.StartPoint),
                    new Row(3, 3, KindBasic, IconTrade, ActBasic, NpcServices.ItemTrade), new Row(4, 4, KindBasic, IconTalk, ActBasic, NpcServices.BuffBaOnly),
                    new Row(5, 5, KindBasic, IconTalk, ActBasic, NpcServices.BuffFull), new Row(6, 6, KindBasic, IconTalk, ActBasic, NpcServices.BuffFullNoBa),
                },
            }),
            new Npc(2, 120, "Warden Osk", "warden.ntk", 310f, 100f, false, new Dictionary<int, Row[]>
            {
                [1] = new[]
                {
                    new Row(1, 1, KindBasic, NpcServices.IconResetPoint, ActBasic, NpcServices.CharReset), new Row(2, 2, KindBasic, IconTalk, ActBasic, NpcServices.Commission),
                    new Row(4, 4, KindBasic, IconTalk, ActBasic, NpcServices.Hire), new Row(5, 5, KindBasic, IconTalk, ActBasic, NpcServices.Hire),
                },
            }),
            new Npc(2, 121, "Smith Bram", "smith.ntk", 390f, 100f, false, new Dictionary<int, Row[]>
            {
                [1] = new[]
                {
                    new Row(1, 1, KindBasic, IconTalk, ActBasic, NpcServices.Rebuild), new Row(2, 2, KindBasic, IconTalk, ActBasic, NpcServices.ItemMix),
                    new Row(3, 3, KindBasic, IconTalk, ActBasic, NpcServices.Chaos),
                },
            }),
            new Npc(2, 122, "Merchant Lise", "merchant.ntk", 470f, 100f, true, new Dictionary<int, Row[]>
            {
                [1] = new[]
                {
                    new Row(1, 1, KindBasic, IconTrade, ActBasic, NpcServices.ShopEx), new Row(2, 2, KindBasic, IconTrade, ActBasic, NpcServices.Exchange),
                    new Row(3, 3, KindBasic, IconTrade, ActBasic, NpcServices.ContributionShop),
                },
            }, new[] { new Good(260, 0, 40), new Good(261, 0, 100), new Good(262, 0, 30), new Good(264, 0, 200), new Good(170, 0, 100),
                     new Good(271, 0, 0, new[] { (262, 0, 2) }), new Good(222, 1, 30) }),
            new Npc(2, 117, "Clerk Wren", "clerk.ntk", -410f, 60f, false, new Dictionary<int, Row[]>
            {
                [1] = new[] { new Row(1, 1, KindBasic, IconTalk, ActBasic, Clubs.BasicMake), new Row(2, 2, KindBasic, IconStorage, ActBasic, Clubs.BasicStorage),
                              new Row(3, 3, KindBasic, IconTalk, ActBasic, Clubs.BasicRankUp) },
            }),
        };

        /// <summary>A bus stop: where on which map the bus sets the character down.</summary>
        public sealed record Stop(int Id, int Map, string Name, float X, float Z);

        public static readonly Stop[] Stops = { new Stop(1, 2, "Old Well", 150f, -150f), new Stop(2, 3, "Hilltop", 0f, 120f) };

        /// <summary>A gate out of a map (map-gates rows with the out flag): its box and where it leads.</summary>
        public sealed record Gate(int Map, int Id, float MinX, float MinZ, float MaxX, float MaxZ, int ToMap, int ToGate);

        public static readonly Gate[] Gates =
        {
            new Gate(2, 1, -60f, 340f, 60f, 420f, 3, 0),
            new Gate(3, 1, -60f, 340f, 60f, 420f, 2, 2),
        };

        /// <summary>Where a gate's arrivals stand (the map-gates spawns).</summary>
        public static readonly Dictionary<(int map, int gate), (float x, float z)> Spawns = new Dictionary<(int, int), (float, float)>
        {
            [(2, 0)] = (0f, 0f), [(2, 2)] = (0f, 200f), [(3, 0)] = (0f, 0f),
        };

        /// <summary>Quest 1: take it from the guide, talk to the trader, get the reward back at the window.</summary>
        public static readonly Quest[] Quests = { new Quest(1, 110, 111, 0, 1000, 50) };

        private static Dictionary<(int, int), (long sellPrice, int typeId)> itemRows;

        /// <summary>An item's sellPrice and typeId in the client's item table (Resources/Data/items.json).</summary>
        public static (long sellPrice, int typeId) ItemRow(int mid, int sid)
        {
            if (itemRows == null)
            {
                itemRows = new Dictionary<(int, int), (long, int)>();
                for (var d = new System.IO.DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    string f = System.IO.Path.Combine(d.FullName, "002_RanUnityClient", "Resources", "Data", "items.json");
                    if (!System.IO.File.Exists(f)) continue;
                    foreach (var j in System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(f)).RootElement.GetProperty("items").EnumerateArray())
                        itemRows[(j.GetProperty("mainId").GetInt32(), j.GetProperty("subId").GetInt32())] =
                            (j.TryGetProperty("sellPrice", out var v) ? v.GetInt64() : 0, j.TryGetProperty("typeId", out var t) ? t.GetInt32() : 0);
                    break;
                }
            }
            return itemRows.TryGetValue((mid, sid), out var row) ? row : (0, 0);
        }

        // RanItemTable's types: a bus ticket, a recall scroll, a teleport card, a taxi card.
        public const int TypeTicket = 8, TypeRecall = 4, TypeTeleport = 51, TypeTaxi = 54, TypeStorageCard = 18;
        public const long StorageCardSpan = 30L * 86400L;   // a storage card rents a locker for 30 days

        /// <summary>The taxi's stations: where on which map a fare sets the character down.</summary>
        public sealed record TaxiStation(int Map, int Index, string Name, int Charge, float X, float Z);

        public const int TaxiBasicCharge = 100;

        public static readonly TaxiStation[] TaxiStations =
        {
            new TaxiStation(2, 0, "North Field", 50, 0f, 250f),
            new TaxiStation(3, 0, "Ridge Path", 100, -60f, 200f),
        };

        public static readonly Dictionary<int, string> MapNames = new Dictionary<int, string> { [2] = "School Grounds", [3] = "Hill Road" };

        public static Npc ByGaea(int gaeaId) => Npcs.FirstOrDefault(n => n.GaeaId == gaeaId);
        public static Quest QuestOf(int id) => Quests.FirstOrDefault(q => q.Id == id);
    }

    public sealed partial class Session
    {
        private NpcWorld.Npc talkingTo;   // the NPC whose page is open
        private int talkPage;

        /// <summary>The NPCs (887, NPC flag), their names and kind (9102), the quests held (9157) and
        /// the quest marks over the NPCs (9164).</summary>
        [OnEnterWorld]
        private void EnterWorldNpcs()
        {
            PlaceNpcs();
            SendQuestSync();
            SendMarkers();
        }

        /// <summary>The NPCs of the character's map (887) and their names (9102).</summary>
        private void PlaceNpcs()
        {
            var here = NpcWorld.Npcs.Where(n => n.Map == ch.MapId).ToList();
            var mobs = new Pw().I32(here.Count);
            foreach (var n in here)
                mobs.I32(n.GaeaId).I32(n.Crow).I32(1).F32(n.X).F32(0f).F32(n.Z).F32(180f)
                    .I32(100).I32(100).F32(1f).I32(NpcWorld.FlagNpc);
            Send(NetMsgType.NET_MSG_GM_MOB_GEN, mobs, $"{here.Count} NPCs on map {ch.MapId}");
            var names = new Pw().I32(here.Count);
            foreach (var n in here)
            {
                byte[] b = System.Text.Encoding.UTF8.GetBytes(n.Name);
                names.I32(n.Crow).U8(NpcWorld.CrowKindNpc).U16(b.Length).Raw(b);
            }
            Send(NetMsgType.NET_MSG_CROW_NAMES, names, "NPC names");
        }

        // ---- talk --------------------------------------------------------------------------------

        /// <summary>9148: i32 gaeaId → the NPC's first page.</summary>
        [Handles(NetMsgType.NET_MSG_NPC_TALK_OPEN)]
        private void OnNpcTalkOpen(byte[] p)
        {
            int gaeaId = new Pr(p).I32();
            var npc = NpcWorld.ByGaea(gaeaId);
            if (npc == null) { TalkAction(gaeaId, 0, 1, "no such NPC"); return; }
            SendPage(npc, 1);
        }

        /// <summary>9149: i32 gaeaId, i32 glob → the row's action: another page, a service (9151), a
        /// quest started or its talk step done.</summary>
        [Handles(NetMsgType.NET_MSG_NPC_TALK_SELECT)]
        private void OnNpcTalkSelect(byte[] p)
        {
            var r = new Pr(p);
            int gaeaId = r.I32(), glob = r.I32();
            var npc = NpcWorld.ByGaea(gaeaId);
            var row = npc != null && npc == talkingTo ? Rows(npc, talkPage).FirstOrDefault(x => x.Glob == glob) : null;
            if (row == null) { TalkAction(gaeaId, 0, 4, $"row {glob} not on the open page"); return; }
            switch (row.Action)
            {
                case NpcWorld.ActPage: SendPage(npc, row.No); return;
                case NpcWorld.ActBasic: OnBasic(npc, row.No); return;
                case NpcWorld.ActQuestStart: StartQuest(npc, row.Quest); return;
                case NpcWorld.ActQuestStep: TalkStepDone(npc, row.Quest); return;
            }
        }

        /// <summary>The rows of a page this character is shown: a quest start only while the quest is
        /// neither held nor done, a quest step only while its talk is still to do.</summary>
        private IEnumerable<NpcWorld.Row> Rows(NpcWorld.Npc npc, int page) =>
            (npc.Pages.TryGetValue(page, out var rows) ? rows : Array.Empty<NpcWorld.Row>()).Where(row =>
                row.Action == NpcWorld.ActQuestStart ? QuestHeld(row.Quest) == null && !ch.QuestsDone.Any(e => e.Id == row.Quest)
                : row.Action == NpcWorld.ActQuestStep ? QuestHeld(row.Quest) is QuestProg q && !q.Talk
                : true);

        /// <summary>9150 as HandlePage reads it: gaeaId, crowId, u16+UTF-8 ntk name, dlgNid, caseIdx,
        /// randomTime, u8 shop, row count, rows (glob, talkNid, u8 kind, u8 icon, action kind,
        /// action no, begin money, quest id).</summary>
        private void SendPage(NpcWorld.Npc npc, int page)
        {
            talkingTo = npc;
            talkPage = page;
            var rows = Rows(npc, page).ToList();
            var w = new Pw().I32(npc.GaeaId).I32(npc.Crow).Str16(npc.Ntk).I32(page).I32(0).I32(0)
                .U8(npc.Shop ? 1 : 0).I32(rows.Count);
            foreach (var row in rows)
                w.I32(row.Glob).I32(row.TalkNid).U8(row.Kind).U8(row.Icon).I32(row.Action).I32(row.No)
                 .I32(row.Quest >= 0 ? NpcWorld.QuestOf(row.Quest).Money : 0).I32(row.Quest);
            Send(NetMsgType.NET_MSG_NPC_TALK_PAGE, w, $"{npc.Name} page {page}, {rows.Count} row(s)");
        }

        /// <summary>9151 as HandleAction reads it: gaeaId, action (the basic service), result.</summary>
        private void TalkAction(int gaeaId, int action, int result, string note) =>
            Send(NetMsgType.NET_MSG_NPC_TALK_ACTION, new Pw().I32(gaeaId).I32(action).I32(result), note);

        private void OnBasic(NpcWorld.Npc npc, int service)
        {
            if (NpcService(npc, service)) return;   // Session.NpcServices.cs
            if (service == NpcWorld.BasicBus) SendBusStations(npc);
            if (service == Mall.ExchangeService) OpenMoneyExchange();
            TalkAction(npc.GaeaId, service, 0, $"{npc.Name}: service {service}");
        }

        // ---- shop ------------------------------------------------------------------------------

        /// <summary>What the character sold at NPCs, to buy back (the last ten, newest first).</summary>
        private readonly List<(long price, HeldItem item)> soldBack = new List<(long, HeldItem)>();

        /// <summary>9137: i32 gaeaId, i32 channel → 9138 as HandleNpcShopStock reads it: i32 channel, i32 name
        /// length + UTF-8 sale type, i32 count, (mid, sid, turn number, i64 price, u8 exchange type, i32 give
        /// count, u8 need count, (mid, sid, count) a need) each. An NPC without a shop gets 9141 reason 0.</summary>
        [Handles(NetMsgType.NET_MSG_NPC_SHOP_REQ)]
        private void OnNpcShopRequest(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int channel = r.I32();
            if (npc?.Goods == null) { ShopRefused(0, "no shop"); return; }
            var goods = channel == 0 ? npc.Goods : Array.Empty<NpcWorld.Good>();
            byte[] name = System.Text.Encoding.UTF8.GetBytes(channel == 0 ? "Goods" : "");
            var w = new Pw().I32(channel).I32(name.Length).Raw(name).I32(goods.Length);
            foreach (var g in goods)
            {
                w.I32(g.Mid).I32(g.Sid).I32(1).I64(g.Price).U8(g.Needs != null ? 1 : 0).I32(1).U8(g.Needs?.Length ?? 0);
                foreach (var (mid, sid, count) in g.Needs ?? Array.Empty<(int, int, int)>()) w.I32(mid).I32(sid).I32(count);
            }
            Send(NetMsgType.NET_MSG_NPC_SHOP_STOCK, w, $"{npc.Name} channel {channel}: {goods.Length} good(s)");
        }

        /// <summary>9141: i32 reason (3 too little money, 2 not sold here, 4 no room, 6 not in the bag).</summary>
        private void ShopRefused(int reason, string note) => Send(NetMsgType.NET_MSG_NPC_SHOP_FB, new Pw().I32(reason), note);

        /// <summary>9139: gaeaId, channel, mid, sid, count. The price is paid and the item comes into the
        /// bag: the bag (9119) and the money (9128) again.</summary>
        [Handles(NetMsgType.NET_MSG_BUY_FROM_NPC)]
        private void OnBuyFromNpc(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int channel = r.I32(), mid = r.I32(), sid = r.I32(), count = r.I32();
            var good = channel == 0 ? npc?.Goods?.FirstOrDefault(g => g.Mid == mid && g.Sid == sid && g.Needs == null) : null;
            if (good == null || count <= 0) { ShopRefused(2, $"({mid},{sid}) not sold here"); return; }
            long cost = good.Price * count;
            if (ch.Money < cost) { ShopRefused(3, $"({mid},{sid}) x{count} costs {cost}, money {ch.Money}"); return; }
            if (!Give(mid, sid, count)) { ShopRefused(4, "no room in the bag"); return; }
            ch.Money -= (int)cost;
            Store.Save();
            SendItems($"bought ({mid},{sid}) x{count} for {cost}");
            SendMoney();
        }

        /// <summary>9140: gaeaId, mid, sid, count, i64 guid. The item leaves the bag for its sell price, and
        /// is kept to buy back: the bag, the money and the buy-back list (9337) again.</summary>
        [Handles(NetMsgType.NET_MSG_SALE_TO_NPC)]
        private void OnSaleToNpc(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int mid = r.I32(), sid = r.I32(), count = r.I32();
            long guid = r.Left >= 8 ? r.I64() : 0;
            var item = ch.Items.FirstOrDefault(i => i.Slot < 0 && (guid != 0 ? i.Guid == guid : i.Mid == mid && i.Sid == sid));
            if (npc?.Goods == null) { ShopRefused(0, "no shop"); return; }
            if (item == null || count <= 0 || count > item.Count) { ShopRefused(6, $"({mid},{sid}) x{count} not in the bag"); return; }
            long gain = NpcWorld.ItemRow(item.Mid, item.Sid).sellPrice * count;
            var sold = item;
            if (count < item.Count)
            {
                item.Count -= count;
                sold = new HeldItem { Guid = ch.NextGuid++, Mid = item.Mid, Sid = item.Sid, Count = count };
            }
            else ch.Items.Remove(item);
            sold.Cell = -1;
            soldBack.Insert(0, (gain, sold));
            if (soldBack.Count > 10) soldBack.RemoveAt(10);
            ch.Money += (int)gain;
            Store.Save();
            SendItems($"sold ({mid},{sid}) x{count} for {gain}");
            SendMoney();
            SendRebuyList();
        }

        /// <summary>9336: i32 gaeaId → the buy-back list.</summary>
        [Handles(NetMsgType.NET_MSG_REBUY_LIST_REQ)]
        private void OnRebuyListRequest(byte[] p) => SendRebuyList();

        /// <summary>9337 as HandleRebuyList reads it: u8 supplies too (the pill), i32 count, (i64 price + item
        /// record) each.</summary>
        private void SendRebuyList()
        {
            var shown = soldBack.Where(s => RebuyShown(s.item)).ToList();   // the supplies pill (Session.NpcServices.cs)
            var w = new Pw().U8(rebuySupplies ? 1 : 0).I32(shown.Count);
            foreach (var (price, item) in shown) Record(w.I64(price), item);
            Send(NetMsgType.NET_MSG_REBUY_LIST, w, $"{shown.Count} to buy back");
        }

        /// <summary>9338: gaeaId, i64 guid, i64 price. The item comes back for what it was sold for: 9339
        /// (i32 result: 5 done, 1 too little money, 3 no room, 2 not on the list; i64 price), then the
        /// bag, the money and the list.</summary>
        [Handles(NetMsgType.NET_MSG_REBUY_BUY)]
        private void OnRebuyBuy(byte[] p)
        {
            var r = new Pr(p);
            r.I32();
            long guid = r.I64();
            int at = soldBack.FindIndex(s => s.item.Guid == guid);
            long price = at >= 0 ? soldBack[at].price : 0;
            int result = at < 0 ? 2 : ch.Money < price ? 1 : ch.Items.Count(i => i.Slot < 0) >= BagCells ? 3 : 5;
            if (result == 5)
            {
                var item = soldBack[at].item;
                soldBack.RemoveAt(at);
                item.Cell = FreeCell();
                ch.Items.Add(item);
                ch.Money -= (int)price;
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_REBUY_FB, new Pw().I32(result).I64(price), $"buy back {guid}: {result}");
            if (result != 5) return;
            SendItems("bought back");
            SendMoney();
            SendRebuyList();
        }

        // ---- storage ---------------------------------------------------------------------------

        private const int StorageChannels = 5, StorageCells = 24;

        private bool StorageUsable(int channel) =>
            channel == 0 || channel >= 1 && channel <= 3 && ch.StorageRentEnd[channel] > Now;

        /// <summary>9200: i32 gaeaId. At the keeper: the locker's info and items. Anywhere else 9209
        /// (channel 0, 3 = no such NPC).</summary>
        [Handles(NetMsgType.NET_MSG_STORAGE_OPEN_REQ)]
        private void OnStorageOpen(byte[] p)
        {
            var npc = NpcWorld.ByGaea(new Pr(p).I32());
            if (npc == null || !npc.Pages.Values.Any(rows => rows.Any(r => r.Action == NpcWorld.ActBasic && r.No == NpcWorld.BasicStorage)))
            {
                StorageFb(0, 3, "no storage NPC");
                return;
            }
            SendStorageInfo();
            for (int c = 0; c < StorageChannels; c++) if (StorageUsable(c)) SendStorageItems(c);
        }

        /// <summary>9201 as HandleInfo reads it: i64 money, a byte, u8 channel count, (u8 usable, i64 rental
        /// end) each.</summary>
        private void SendStorageInfo()
        {
            var w = new Pw().I64(ch.StorageMoney).U8(0).U8(StorageChannels);
            for (int c = 0; c < StorageChannels; c++) w.U8(StorageUsable(c) ? 1 : 0).I64(c >= 1 && c <= 3 ? ch.StorageRentEnd[c] : 0);
            Send(NetMsgType.NET_MSG_STORAGE_INFO, w, $"storage: money {ch.StorageMoney}");
        }

        /// <summary>9202 as HandleItems reads it: u8 channel, i32 count, item records.</summary>
        private void SendStorageItems(int channel)
        {
            var items = ch.Storage.Where(i => i.Slot == channel).OrderBy(i => i.Cell).ToList();
            var w = new Pw().U8(channel).I32(items.Count);
            foreach (var i in items) Record(w, i);
            Send(NetMsgType.NET_MSG_STORAGE_ITEMS, w, $"storage {channel}: {items.Count} item(s)");
        }

        /// <summary>9209 as HandleFb reads it: i32 channel, i32 feedback (1 done, 5 full, 7 no such item,
        /// 8 money, 9 channel not usable).</summary>
        private void StorageFb(int channel, int fb, string note) =>
            Send(NetMsgType.NET_MSG_STORAGE_FB, new Pw().I32(channel).I32(fb), note);

        /// <summary>9203: gaeaId, u8 channel, i64 guid, i32 count. The bag item goes into that locker:
        /// the bag (9119) and the locker (9202) again.</summary>
        [Handles(NetMsgType.NET_MSG_STORAGE_DEPOSIT)]
        private void OnStorageDeposit(byte[] p)
        {
            var r = new Pr(p);
            r.I32();
            int channel = r.U8();
            long guid = r.I64();
            var item = ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Guid == guid);
            if (!StorageUsable(channel)) { StorageFb(channel, 9, $"channel {channel} not usable"); return; }
            if (item == null) { StorageFb(channel, 7, $"no bag item {guid}"); return; }
            var used = ch.Storage.Where(i => i.Slot == channel).Select(i => i.Cell).ToHashSet();
            if (used.Count >= StorageCells) { StorageFb(channel, 5, "storage full"); return; }
            ch.Items.Remove(item);
            item.Cell = Enumerable.Range(0, StorageCells).First(c => !used.Contains(c));
            item.Slot = channel;
            ch.Storage.Add(item);
            Store.Save();
            SendItems($"({item.Mid},{item.Sid}) into storage {channel}");
            SendStorageItems(channel);
            StorageFb(channel, 1, "deposited");
        }

        /// <summary>9204: gaeaId, u8 channel, i64 guid, i32 count. The locker item comes back into the bag.</summary>
        [Handles(NetMsgType.NET_MSG_STORAGE_WITHDRAW)]
        private void OnStorageWithdraw(byte[] p)
        {
            var r = new Pr(p);
            r.I32();
            int channel = r.U8();
            long guid = r.I64();
            var item = ch.Storage.FirstOrDefault(i => i.Slot == channel && i.Guid == guid);
            if (item == null) { StorageFb(channel, 7, $"no storage item {guid}"); return; }
            if (ch.Items.Count(i => i.Slot < 0) >= BagCells) { StorageFb(9204, 5, "no room in the bag"); return; }
            ch.Storage.Remove(item);
            item.Cell = FreeCell();
            item.Slot = -1;
            ch.Items.Add(item);
            Store.Save();
            SendItems($"({item.Mid},{item.Sid}) out of storage {channel}");
            SendStorageItems(channel);
            StorageFb(channel, 1, "withdrawn");
        }

        /// <summary>9210: i64 card guid, u8 locker 1-3. A storage card in the bag is used up and rents that
        /// locker 30 days on (from now, or from its current end): 9211 as HandleCardFb reads it (i32 status 1,
        /// u8 locker, i64 end, i64 span), then the locker's info; 9211 status 2 without the card, 3 for a
        /// locker out of range.</summary>
        [Handles(NetMsgType.NET_MSG_STORAGE_CARD_USE)]
        private void OnStorageCardUse(byte[] p)
        {
            var r = new Pr(p);
            var card = CardOf(r.I64(), NpcWorld.TypeStorageCard);
            int no = r.U8();
            int status = card == null ? 2 : no < 1 || no > 3 ? 3 : 1;
            if (status == 1)
            {
                Consume(card);
                ch.StorageRentEnd[no] = Math.Max(ch.StorageRentEnd[no], Now) + NpcWorld.StorageCardSpan;
                Store.Save();
            }
            long end = status == 1 ? ch.StorageRentEnd[no] : 0;
            Send(NetMsgType.NET_MSG_STORAGE_CARD_FB, new Pw().I32(status).U8(no).I64(end).I64(status == 1 ? end - Now : 0),
                 $"storage card: locker {no}, status {status}");
            if (status == 1) SendStorageInfo();
        }

        /// <summary>9206: gaeaId, i64 money: from the purse into the locker; 9207 the reverse. Both
        /// answer the purse (9128) and the locker's money (9208, i64).</summary>
        [Handles(NetMsgType.NET_MSG_STORAGE_SAVE_MONEY)]
        private void OnStorageSaveMoney(byte[] p) => MoveStorageMoney(p, true);

        [Handles(NetMsgType.NET_MSG_STORAGE_DRAW_MONEY)]
        private void OnStorageDrawMoney(byte[] p) => MoveStorageMoney(p, false);

        private void MoveStorageMoney(byte[] p, bool save)
        {
            var r = new Pr(p);
            r.I32();
            long amount = r.I64();
            if (amount <= 0 || amount > (save ? ch.Money : ch.StorageMoney)) { StorageFb(0, 8, $"cannot move {amount}"); return; }
            ch.Money -= (int)(save ? amount : -amount);
            ch.StorageMoney += save ? amount : -amount;
            Store.Save();
            SendMoney();
            Send(NetMsgType.NET_MSG_STORAGE_MONEY, new Pw().I64(ch.StorageMoney), $"storage money {ch.StorageMoney}");
        }

        // ---- bus and map moves --------------------------------------------------------------------

        /// <summary>9374 as HandleBus reads it: npc gaeaId, village count, (map id, u16+UTF-8 map name, stop
        /// count, (station id, u16+UTF-8 name) each) each: one village a map.</summary>
        private void SendBusStations(NpcWorld.Npc npc)
        {
            var villages = NpcWorld.Stops.GroupBy(s => s.Map).ToList();
            var w = new Pw().I32(npc.GaeaId).I32(villages.Count);
            foreach (var v in villages)
            {
                w.I32(v.Key).Str16(NpcWorld.MapNames[v.Key]).I32(v.Count());
                foreach (var s in v) w.I32(s.Id).Str16(s.Name);
            }
            Send(NetMsgType.NET_MSG_BUS_STATIONS, w, $"{NpcWorld.Stops.Length} bus stop(s)");
        }

        /// <summary>9375: npc gaeaId, station id. At the driver, to a known stop, with a bus ticket in the
        /// bag: the ticket is used up, 9372 (u8 move type 2 = bus, u8 1 = done) and the move there; without
        /// a ticket 9372 (2, 2); else 9372 (2, 0).</summary>
        [Handles(NetMsgType.NET_MSG_BUS_REQ)]
        private void OnBusRequest(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int station = r.I32();
            var stop = NpcWorld.Stops.FirstOrDefault(s => s.Id == station);
            var ticket = ch.Items.FirstOrDefault(i => i.Slot < 0 && NpcWorld.ItemRow(i.Mid, i.Sid).typeId == NpcWorld.TypeTicket);
            bool there = stop != null && npc != null && npc.Map == ch.MapId
                && npc.Pages.Values.Any(rows => rows.Any(x => x.Action == NpcWorld.ActBasic && x.No == NpcWorld.BasicBus));
            int fb = !there ? 0 : ticket == null ? 2 : 1;
            Send(NetMsgType.NET_MSG_MOVEMAP_RESULT_FB, new Pw().U8(2).U8(fb), fb == 1 ? $"bus to {stop.Name}" : $"no bus ({fb})");
            if (fb != 1) return;
            Consume(ticket);
            MoveTo(stop.Map, 0, stop.X, stop.Z);
        }

        /// <summary>9376: i64 taxi card guid. With the card in the bag: 9377 as HandleTaxi reads it (i64 card
        /// guid, i32 basic charge, map count, (map index, map id, u16+UTF-8 name, station count, (station
        /// index, charge, u16+UTF-8 name, npc mid, npc sid) each) each); else 9372 (3 = taxi, 2 = no card).</summary>
        [Handles(NetMsgType.NET_MSG_TAXI_OPEN)]
        private void OnTaxiOpen(byte[] p)
        {
            long guid = new Pr(p).I64();
            if (CardOf(guid, NpcWorld.TypeTaxi) == null) { Send(NetMsgType.NET_MSG_MOVEMAP_RESULT_FB, new Pw().U8(3).U8(2), "no taxi card"); return; }
            var maps = NpcWorld.TaxiStations.GroupBy(t => t.Map).ToList();
            var w = new Pw().I64(guid).I32(NpcWorld.TaxiBasicCharge).I32(maps.Count);
            for (int m = 0; m < maps.Count; m++)
            {
                w.I32(m).I32(maps[m].Key).Str16(NpcWorld.MapNames[maps[m].Key]).I32(maps[m].Count());
                foreach (var t in maps[m]) w.I32(t.Index).I32(t.Charge).Str16(t.Name).I32(0).I32(0);
            }
            Send(NetMsgType.NET_MSG_TAXI_STATIONS, w, $"{NpcWorld.TaxiStations.Length} taxi station(s)");
        }

        private HeldItem CardOf(long guid, int type) =>
            ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Guid == guid && NpcWorld.ItemRow(i.Mid, i.Sid).typeId == type);

        /// <summary>9378: i64 card guid, map index, station index. The fare (as the taxi window shows it) is
        /// paid and the character set down there: 9372 (3, 1), money, the move; 9372 (3, 3) for too little
        /// money, (3, 2) without the card, (3, 6) for no such station.</summary>
        [Handles(NetMsgType.NET_MSG_TAXI_REQ)]
        private void OnTaxiRequest(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64();
            int mapIdx = r.I32(), stationIdx = r.I32();
            var maps = NpcWorld.TaxiStations.GroupBy(t => t.Map).ToList();
            var station = mapIdx >= 0 && mapIdx < maps.Count ? maps[mapIdx].FirstOrDefault(t => t.Index == stationIdx) : null;
            // The basic fare, the station's charge when it lies on another map, and the land's 5% tax.
            long fare = (NpcWorld.TaxiBasicCharge + (station != null && station.Map != ch.MapId ? station.Charge : 0)) * 105 / 100;
            int fb = CardOf(guid, NpcWorld.TypeTaxi) == null ? 2 : station == null ? 6 : ch.Money < fare ? 3 : 1;
            Send(NetMsgType.NET_MSG_MOVEMAP_RESULT_FB, new Pw().U8(3).U8(fb), fb == 1 ? $"taxi to {station.Name} for {fare}" : $"no taxi ({fb})");
            if (fb != 1) return;
            ch.Money -= (int)fare;
            SendMoney();
            MoveTo(station.Map, 0, station.X, station.Z);
        }

        /// <summary>9370: i64 card guid. A teleport card is used up and takes the character to the start of
        /// the school grounds; where it stood becomes the return point (9373: map, x, y, z). 9372 (0 =
        /// teleport, 0 done / 2 no such card).</summary>
        [Handles(NetMsgType.NET_MSG_INVEN_TELEPORT_REQ)]
        private void OnTeleport(byte[] p)
        {
            var card = CardOf(new Pr(p).I64(), NpcWorld.TypeTeleport);
            Send(NetMsgType.NET_MSG_MOVEMAP_RESULT_FB, new Pw().U8(0).U8(card == null ? 2 : 0), card == null ? "no teleport card" : "teleport");
            if (card == null) return;
            Consume(card);
            ch.LastCallMap = ch.MapId; ch.LastCallX = ch.X; ch.LastCallZ = ch.Z;
            Send(NetMsgType.NET_MSG_LASTCALL_UPDATE, new Pw().I32(ch.LastCallMap).F32(ch.LastCallX).F32(0f).F32(ch.LastCallZ),
                 $"return point map {ch.LastCallMap} ({ch.LastCallX}, {ch.LastCallZ})");
            var (x, z) = NpcWorld.Spawns[(2, 0)];
            MoveTo(2, 0, x, z);
        }

        /// <summary>9371: i64 scroll guid. A recall scroll is used up and takes the character back to the
        /// return point. 9372 (1 = recall, 0 done / 2 no such scroll / 4 no return point).</summary>
        [Handles(NetMsgType.NET_MSG_INVEN_RECALL_REQ)]
        private void OnRecall(byte[] p)
        {
            var scroll = CardOf(new Pr(p).I64(), NpcWorld.TypeRecall);
            int fb = scroll == null ? 2 : ch.LastCallMap < 0 ? 4 : 0;
            Send(NetMsgType.NET_MSG_MOVEMAP_RESULT_FB, new Pw().U8(1).U8(fb), fb == 0 ? "recall" : $"no recall ({fb})");
            if (fb != 0) return;
            Consume(scroll);
            MoveTo(ch.LastCallMap, 0, ch.LastCallX, ch.LastCallZ);
        }

        private void Consume(HeldItem item)
        {
            Spend(item);
            SendItems($"({item.Mid},{item.Sid}) used");
        }

        /// <summary>9106 as HandleMapChange reads it: map, gate, x, y, z, rotation. The client rebuilds
        /// its world there and asks again, so the world (the map's NPCs with it) is sent again on its first
        /// request, as at the join; the old map's players see it go.</summary>
        private void MoveTo(int map, int gate, float x, float z)
        {
            ch.MapId = map; ch.GateId = gate; ch.X = x; ch.Y = 0f; ch.Z = z;
            Store.Save();
            Send(NetMsgType.NET_MSG_MAP_CHANGE, new Pw().I32(map).I32(gate).F32(x).F32(0f).F32(z).F32(0f), $"to map {map} gate {gate} at ({x}, {z})");
            LeaveMap();
        }

        private int promptedGate = -1;

        /// <summary>412 (the core's move, see OnMove), then: inside a gate's box, the gate's prompt (9104: gate id, to map, to gate, name length + UTF-8 name), and
        /// on leaving it the prompt taken down (gate id -1).</summary>
        [Handles(NetMsgType.NET_MSG_GCTRL_MOVESTATE)]
        private void OnMoveNpc(byte[] p)
        {
            OnMove(p);
            var gate = NpcWorld.Gates.FirstOrDefault(g => g.Map == ch.MapId && ch.X >= g.MinX && ch.X <= g.MaxX && ch.Z >= g.MinZ && ch.Z <= g.MaxZ);
            int id = gate?.Id ?? -1;
            if (id == promptedGate) return;
            promptedGate = id;
            if (gate == null) { Send(NetMsgType.NET_MSG_GATE_PROMPT, new Pw().I32(-1).I32(0).I32(0).I32(0), "left the gate"); return; }
            byte[] name = System.Text.Encoding.UTF8.GetBytes(NpcWorld.MapNames[gate.ToMap]);
            Send(NetMsgType.NET_MSG_GATE_PROMPT, new Pw().I32(gate.Id).I32(gate.ToMap).I32(gate.ToGate).I32(name.Length).Raw(name),
                 $"at gate {gate.Id} to map {gate.ToMap}");
        }

        /// <summary>9105: gate id, exit index. Standing in that gate's box: the move to its map.</summary>
        [Handles(NetMsgType.NET_MSG_GATE_ENTER)]
        private void OnGateEnter(byte[] p)
        {
            int id = new Pr(p).I32();
            var gate = NpcWorld.Gates.FirstOrDefault(g => g.Map == ch.MapId && g.Id == id);
            if (gate == null || id != promptedGate) { Log($"   not at gate {id}"); return; }
            promptedGate = -1;
            var (x, z) = NpcWorld.Spawns[(gate.ToMap, gate.ToGate)];
            MoveTo(gate.ToMap, gate.ToGate, x, z);
        }

        // ---- quests ------------------------------------------------------------------------------

        private QuestProg QuestHeld(int id) => ch.Quests.FirstOrDefault(q => q.Id == id);

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>A quest started from its row: 9152 (reason, member limit, cost limit), then the
        /// record (9153), the marks and the page again.</summary>
        private void StartQuest(NpcWorld.Npc npc, int id)
        {
            var quest = NpcWorld.QuestOf(id);
            int reason = QuestHeld(id) != null ? 4 : ch.QuestsDone.Any(e => e.Id == id) ? 5 : ch.Money < quest.Money ? 8 : 0;
            Send(NetMsgType.NET_MSG_QUEST_START_FB, new Pw().I32(reason).I32(0).I32(quest.Money), $"quest {id}: start {reason}");
            if (reason != 0) return;
            var q = new QuestProg { Id = id, StartUnix = Now };
            ch.Quests.Add(q);
            Store.Save();
            Send(NetMsgType.NET_MSG_QUEST_PROG, ProgRecord(new Pw(), q), $"quest {id} taken");
            SendMarkers();
            SendPage(npc, talkPage);
        }

        /// <summary>The talk step done at the quest's NPC: 9159 (id, step, objective 0 = talk).</summary>
        private void TalkStepDone(NpcWorld.Npc npc, int id)
        {
            var q = QuestHeld(id);
            q.Talk = true;
            Store.Save();
            Send(NetMsgType.NET_MSG_QUEST_OBJ_DONE, new Pw().I32(id).I32(q.Step).I32(0), $"quest {id}: talked to {npc.Name}");
            SendMarkers();
            SendPage(npc, talkPage);
        }

        /// <summary>9162: i32 id. A held quest whose steps are all done ends: 9154 (record gone), 9155
        /// (ended, complete), the reward (money 9128, exp 9103), then 9163 (id, 1 = done); one not
        /// done gets 9163 (id, 0).</summary>
        [Handles(NetMsgType.NET_MSG_QUEST_COMPLETE_REQ)]
        private void OnQuestComplete(byte[] p)
        {
            int id = new Pr(p).I32();
            var q = QuestHeld(id);
            var quest = NpcWorld.QuestOf(id);
            if (q == null || quest == null || !q.Talk)
            {
                Send(NetMsgType.NET_MSG_QUEST_COMPLETE_FB, new Pw().I32(id).I32(0), $"quest {id} not done");
                return;
            }
            ch.Quests.Remove(q);
            var end = new QuestEnd { Id = id, Complete = true, Count = 1, EndUnix = Now };
            ch.QuestsDone.Add(end);
            ch.Money += quest.GiftMoney;
            ch.Exp += quest.GiftExp;
            Store.Save();
            Send(NetMsgType.NET_MSG_QUEST_PROG_DEL, new Pw().I32(id));
            Send(NetMsgType.NET_MSG_QUEST_END, new Pw().I32(id).U8(1).I32(end.Count).I64(end.EndUnix), $"quest {id} complete");
            SendMoney();
            SendExp();
            Send(NetMsgType.NET_MSG_QUEST_COMPLETE_FB, new Pw().I32(id).I32(1));
            SendMarkers();
        }

        /// <summary>9161: i32 id. The quest is dropped (9154) and may be taken again.</summary>
        [Handles(NetMsgType.NET_MSG_QUEST_GIVE_UP)]
        private void OnQuestGiveUp(byte[] p)
        {
            int id = new Pr(p).I32();
            var q = QuestHeld(id);
            if (q == null) { Log($"   quest {id} not held"); return; }
            ch.Quests.Remove(q);
            Store.Save();
            Send(NetMsgType.NET_MSG_QUEST_PROG_DEL, new Pw().I32(id), $"quest {id} given up");
            SendMarkers();
        }

        /// <summary>9128 as HandlePlayerMoney reads it: i64 money, i64 points.</summary>
        /// <summary>PLAYER_MONEY: i64 money, i64 points (0).</summary>
        private void SendMoney(string note = null) => Send(NetMsgType.NET_MSG_PLAYER_MONEY, new Pw().I64(ch.Money).I64(0), note ?? $"money {ch.Money}");

        /// <summary>9103 as HandlePlayerExp reads it: chaNum, i64 exp, i64 max, level, stat and skill
        /// points, hp/max, mp/max, sp/max, u8 levelled.</summary>
        private void SendExp() =>
            Send(NetMsgType.NET_MSG_PLAYER_EXP, new Pw().I32(ch.ChaNum).I64(ch.Exp).I64(ch.MaxExp).I32(ch.Level).I32(ch.StatPoints).I32(ch.SkillPoints)
                .I32(ch.Hp).I32(ch.MaxHp).I32(ch.Mp).I32(ch.MaxMp).I32(ch.Sp).I32(ch.MaxSp).U8(0), $"exp {ch.Exp}");

        /// <summary>ReadProg's record: id, step, count, i64 start, u8 talk, u8 qitem, u8 mob-all,
        /// i32 mob count, u8 reach, u8 level, item count (none). The objectives the step has not
        /// are sent done.</summary>
        private static Pw ProgRecord(Pw w, QuestProg q) =>
            w.I32(q.Id).I32(q.Step).I32(0).I64(q.StartUnix).U8(q.Talk ? 1 : 0).U8(1).U8(1).I32(0)
             .U8(1).U8(1).I32(0);

        /// <summary>9157 as HandleSync reads it: the records held, then the ended ones (id, u8
        /// complete, count, i64 end).</summary>
        private void SendQuestSync()
        {
            var w = new Pw().I32(ch.Quests.Count);
            foreach (var q in ch.Quests) ProgRecord(w, q);
            w.I32(ch.QuestsDone.Count);
            foreach (var e in ch.QuestsDone) w.I32(e.Id).U8(e.Complete ? 1 : 0).I32(e.Count).I64(e.EndUnix);
            Send(NetMsgType.NET_MSG_QUEST_SYNC, w, $"{ch.Quests.Count} quest(s) held, {ch.QuestsDone.Count} ended");
        }

        /// <summary>9164: count, (crow id, u8 mark) each: 1 over a giver of a quest to take, 2 over
        /// the NPC a held quest's talk step points to.</summary>
        private void SendMarkers()
        {
            var marks = new Dictionary<int, int>();
            foreach (var quest in NpcWorld.Quests)
            {
                var held = QuestHeld(quest.Id);
                if (held == null && !ch.QuestsDone.Any(e => e.Id == quest.Id)) marks[quest.GiverCrow] = 1;
                else if (held != null && !held.Talk) marks[quest.TalkCrow] = 2;
            }
            var w = new Pw().I32(marks.Count);
            foreach (var m in marks) w.I32(m.Key).U8(m.Value);
            Send(NetMsgType.NET_MSG_NPC_QUEST_MARKERS, w, $"{marks.Count} quest mark(s)");
        }
    }
}
