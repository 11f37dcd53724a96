// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Market.cs: the money that the market and mall jobs move (the items go through the Items area's
// bag: HeldItem, Give, SendItems), the personal stall (PMARKET_*: title, sale slots, open and close, browse, buy, sale log) and the stall item search
// (9725). Layouts are those of the client's parsers (RanMarketClient, Ep1ItemSearchWindow, WorldNet's
// HandlePlayerItems / HandlePlayerMoney), by their names.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>One sale of the character's stall, as the sale log lists it.</summary>
    public sealed class SaleRecord
    {
        public int Mid { get; set; }
        public int Sid { get; set; }
        public int Count { get; set; }
        public long Price { get; set; }
        public string Buyer { get; set; } = "";
        public long WhenUnix { get; set; }
    }

    public sealed partial class Character
    {
        public List<SaleRecord> SaleLog { get; set; } = new List<SaleRecord>();
    }

    /// <summary>The open and set-up stalls of the server, by the seller's chaNum.</summary>
    public static class Market
    {
        public const int StallSlots = 24;          // RanMarketClient.Slots
        public const long PriceLimit = 99999999999L;
        /// <summary>The stall permit (typeId 21 in Data/items): a title and an open need it in the bag.</summary>
        public const int PermitMid = 130, PermitSid = 0;
        /// <summary>The NPC basic service of the stall item search (RanQuestState.BasicItemSearch): the client opens its window.</summary>
        public const int SearchService = 16;

        public sealed class Slot
        {
            public HeldItem Item;
            public long Price;
            public int Listed, Left;
        }

        public sealed class Stall
        {
            public string Title = "";
            public bool Open;
            public readonly Slot[] Slots = new Slot[StallSlots];
        }

        public static readonly Dictionary<int, Stall> Stalls = new Dictionary<int, Stall>();
        private static readonly Random Rng = new Random();

        /// <summary>A key no one guesses (item bank rows, payment references).</summary>
        public static long NewKey() => Rng.NextInt64(1, long.MaxValue);

        /// <summary>Item names as Data/items names them: the search matches on these.</summary>
        public static readonly Dictionary<(int, int), string> Names = new Dictionary<(int, int), string>
        {
            [(130, 0)] = "Stall Permit",
            [(131, 0)] = "Glass Bead",
            [(131, 1)] = "Copper Lantern",
            [(132, 0)] = "Trail Tonic",
            [(132, 1)] = "Wayfarer Cloak Box",
        };
    }

    public sealed partial class Session
    {
        // ---- money ------------------------------------------------------------------------------------

        /// <summary>PLAYER_MONEY: i64 money, i64 points (the account's mall points).</summary>
        private void SendMarketMoney() =>
            Send(NetMsgType.NET_MSG_PLAYER_MONEY, new Pw().I64(ch.Money).I64(account.RealPoints + account.LockedPoints), $"money {ch.Money}");

        /// <summary>The money and the open stalls on coming into the world. A stall of its own left from an earlier
        /// visit is gone.</summary>
        [OnEnterWorld]
        private void MarketEnterWorld()
        {
            Market.Stalls.Remove(ch.ChaNum);
            SendMarketMoney();
            foreach (var kv in Market.Stalls.Where(kv => kv.Value.Open && InWorldByChaNum(kv.Key) != null))
                Send(NetMsgType.NET_MSG_PMARKET_OPEN_BRD, new Pw().I32(kv.Key).Str16(kv.Value.Title).U8(0), "open stall");
        }

        // ---- personal stall ---------------------------------------------------------------------

        private Market.Stall MyStall => Market.Stalls.TryGetValue(ch.ChaNum, out var s) ? s : null;

        private bool HasPermit(long guid) =>
            BagItem(guid) is HeldItem i && i.Mid == Market.PermitMid && i.Sid == Market.PermitSid;

        /// <summary>9420: i64 permit guid, str title → 9421: u8 fb (1 set, 0 refused), str title. A new
        /// title starts an empty stall, as the client's reader does.</summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_TITLE)]
        private void OnStallTitle(byte[] p)
        {
            var r = new Pr(p);
            long permit = r.I64();
            string title = r.Str16().Trim();
            bool ok = HasPermit(permit) && title.Length > 0 && MyStall?.Open != true;
            if (ok) Market.Stalls[ch.ChaNum] = new Market.Stall { Title = title };
            Send(NetMsgType.NET_MSG_PMARKET_TITLE_FB, new Pw().U8(ok ? 1 : 0).Str16(ok ? title : ""),
                 ok ? $"stall '{title}'" : "title refused (no permit, empty, or open)");
        }

        /// <summary>9422: i64 guid, i64 price, i32 count → 9423: i32 fb (1 ok, 2 full, 3 listed already,
        /// 4 not for sale, 5 price over the ceiling, 0 fail), i64 guid, i64 price, i32 count, u8 slot.</summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_REGITEM)]
        private void OnStallRegister(byte[] p)
        {
            var r = new Pr(p);
            long guid = r.I64(), price = r.I64();
            int count = r.I32();
            var stall = MyStall;
            var item = BagItem(guid);
            int pos = stall == null ? -1 : Array.FindIndex(stall.Slots, s => s == null);
            int fb = stall == null || stall.Open || item == null || count < 1 || count > item.Count || price < 0 ? 0
                   : item.Mid == Market.PermitMid && item.Sid == Market.PermitSid ? 4
                   : stall.Slots.Any(s => s?.Item == item) ? 3
                   : price > Market.PriceLimit ? 5
                   : pos < 0 ? 2
                   : 1;
            if (fb == 1) stall.Slots[pos] = new Market.Slot { Item = item, Price = price, Listed = count, Left = count };
            Send(NetMsgType.NET_MSG_PMARKET_REGITEM_FB, new Pw().I32(fb).I64(guid).I64(price).I32(count).U8(Math.Max(pos, 0)),
                 fb == 1 ? $"slot {pos}: {count} x ({item.Mid},{item.Sid}) at {price}" : $"refused ({fb})");
        }

        /// <summary>9424: u8 slot → 9425: u8 slot (taken off), while the stall is not open.</summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_DISITEM)]
        private void OnStallUnregister(byte[] p)
        {
            int pos = new Pr(p).U8();
            var stall = MyStall;
            if (stall == null || stall.Open || pos >= Market.StallSlots || stall.Slots[pos] == null) { Log("   nothing to take off"); return; }
            stall.Slots[pos] = null;
            Send(NetMsgType.NET_MSG_PMARKET_DISITEM_FB, new Pw().U8(pos), $"slot {pos} taken off");
        }

        /// <summary>9426: i64 permit guid → 9427: i32 fb (1 open, 2 already, 3 nothing listed, 4 no permit,
        /// 0 no title), u8 offline (0); on opening 9428 to everyone in the world: i32 chaNum, str title,
        /// u8 premium.</summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_OPEN)]
        private void OnStallOpen(byte[] p)
        {
            long permit = new Pr(p).I64();
            var stall = MyStall;
            int fb = stall == null ? 0 : stall.Open ? 2 : !HasPermit(permit) ? 4 : stall.Slots.All(s => s == null) ? 3 : 1;
            Send(NetMsgType.NET_MSG_PMARKET_OPEN_FB, new Pw().I32(fb).U8(0), fb == 1 ? "stall open" : $"refused ({fb})");
            if (fb != 1) return;
            stall.Open = true;
            ToWorld(NetMsgType.NET_MSG_PMARKET_OPEN_BRD, new Pw().I32(ch.ChaNum).Str16(stall.Title).U8(0), $"'{ch.Name}' opened '{stall.Title}'");
        }

        /// <summary>9429 → 9430 to everyone in the world: i32 chaNum; the stall is gone.</summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_CLOSE)]
        private void OnStallClose(byte[] p)
        {
            if (!Market.Stalls.Remove(ch.ChaNum)) { Log("   no stall to close"); return; }
            ToWorld(NetMsgType.NET_MSG_PMARKET_CLOSE_BRD, new Pw().I32(ch.ChaNum), $"'{ch.Name}' closed the stall");
        }

        /// <summary>9431: i32 seller → 9432: i32 seller, str title, u8 count, then per slot u8 slot, i64 price,
        /// i32 left, u8 sold, item record. Only an open stall of a seller in the world is shown.</summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_ITEM_INFO_REQ)]
        private void OnStallBrowse(byte[] p)
        {
            int seller = new Pr(p).I32();
            if (!Market.Stalls.TryGetValue(seller, out var stall) || !stall.Open || InWorldByChaNum(seller) == null)
            { Log($"   no open stall of {seller}"); return; }
            var rows = Enumerable.Range(0, Market.StallSlots).Where(i => stall.Slots[i] != null).ToList();
            var w = new Pw().I32(seller).Str16(stall.Title).U8(rows.Count);
            foreach (int i in rows)
            {
                var s = stall.Slots[i];
                Record(w.U8(i).I64(s.Price).I32(s.Left).U8(s.Left == 0 ? 1 : 0), new HeldItem
                {
                    Guid = s.Item.Guid, Mid = s.Item.Mid, Sid = s.Item.Sid, Count = s.Left,
                    GradeDamage = s.Item.GradeDamage, GradeDefense = s.Item.GradeDefense, Options = s.Item.Options,
                });
            }
            Send(NetMsgType.NET_MSG_PMARKET_ITEMS, w, $"stall '{stall.Title}': {rows.Count} slot(s)");
        }

        /// <summary>
        /// 9433: i32 seller, u8 slot, i32 count. The buyer pays price x count to the seller, the count
        /// leaves the seller's bag and comes into the buyer's. 9434 (i32 fb: 1 bought, 2 bad count,
        /// 3 too little money, 4 sold out, 5 bag full, 0 fail; i32 seller, u8 slot, i32 left) to the buyer
        /// and, on a sale, to the seller with the count sold from the slot so far in place of left (its
        /// sold line reads it so); 9435 (i32 seller, u8 slot, i32 left, u8 sold) to everyone in the
        /// world; the bags and money of both.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_BUY)]
        private void OnStallBuy(byte[] p)
        {
            var r = new Pr(p);
            int seller = r.I32(), pos = r.U8(), count = r.I32();
            Session sellerSession = InWorldByChaNum(seller);
            Market.Stall stall = Market.Stalls.TryGetValue(seller, out var st) && st.Open ? st : null;
            Market.Slot slot = stall != null && pos < Market.StallSlots ? stall.Slots[pos] : null;
            HeldItem goods = slot == null || sellerSession == null ? null : sellerSession.BagItem(slot.Item.Guid);
            int fb = seller == ch.ChaNum || goods == null ? 0
                   : slot.Left == 0 ? 4
                   : count < 1 || count > slot.Left || count > goods.Count ? 2
                   : ch.Money < slot.Price * count ? 3
                   : !Give(goods.Mid, goods.Sid, count) ? 5
                   : 1;
            int left = slot?.Left ?? 0;
            if (fb != 1)
            {
                Send(NetMsgType.NET_MSG_PMARKET_BUY_FB, new Pw().I32(fb).I32(seller).U8(pos).I32(left), $"buy refused ({fb})");
                return;
            }
            long total = slot.Price * count;
            Character sc = sellerSession.ch;
            ch.Money -= (int)total;
            sc.Money += (int)total;
            goods.Count -= count;
            if (goods.Count == 0) sc.Items.Remove(goods);
            slot.Left = left = slot.Left - count;
            sc.SaleLog.Add(new SaleRecord { Mid = goods.Mid, Sid = goods.Sid, Count = count, Price = total, Buyer = ch.Name,
                                            WhenUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            Store.Save();
            Send(NetMsgType.NET_MSG_PMARKET_BUY_FB, new Pw().I32(1).I32(seller).U8(pos).I32(left), $"bought {count} x ({goods.Mid},{goods.Sid}) for {total}");
            sellerSession.Send(NetMsgType.NET_MSG_PMARKET_BUY_FB, new Pw().I32(1).I32(seller).U8(pos).I32(slot.Listed - left), $"sold to '{ch.Name}'");
            ToWorld(NetMsgType.NET_MSG_PMARKET_ITEM_UPDATE_BRD, new Pw().I32(seller).U8(pos).I32(left).U8(left == 0 ? 1 : 0), $"slot {pos}: {left} left");
            foreach (var s in new[] { this, sellerSession }) { s.SendItems("stall sale"); s.SendMarketMoney(); }
        }

        /// <summary>
        /// 9725: str name, i32 class, i32 weapon type, i32 level, u8 x3 stat flags → 9726: i32 total, u8 rows,
        /// then per row i32 seller, str stall title, f32 x, y, z (the seller's place), i32 mid, i32 sid, i64 price:
        /// the unsold goods of the open stalls whose name holds the text. The goods carry no class, weapon type,
        /// level or stat, so any of those filters set matches none.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_ITEM_SEARCH_REQ)]
        private void OnItemSearch(byte[] p)
        {
            var r = new Pr(p);
            string text = r.Str16().Trim();
            bool filtered = r.I32() != 0 | r.I32() != 0 | r.I32() != 0 | r.U8() != 0 | r.U8() != 0 | r.U8() != 0;
            var rows = (from kv in Market.Stalls
                        let seller = InWorldByChaNum(kv.Key)
                        where kv.Value.Open && seller != null && !filtered && text.Length > 0
                        from slot in kv.Value.Slots
                        where slot != null && slot.Left > 0 && Market.Names.TryGetValue((slot.Item.Mid, slot.Item.Sid), out var n)
                              && n.Contains(text, StringComparison.OrdinalIgnoreCase)
                        select (seller.ch, kv.Value.Title, slot)).ToList();
            var w = new Pw().I32(rows.Count).U8(Math.Min(rows.Count, 255));
            foreach (var (c, title, slot) in rows.Take(255))
                w.I32(c.ChaNum).Str16(title).F32(c.X).F32(c.Y).F32(c.Z).I32(slot.Item.Mid).I32(slot.Item.Sid).I64(slot.Price);
            Send(NetMsgType.NET_MSG_PMARKET_ITEM_SEARCH_RESULT, w, $"'{text}': {rows.Count} found");
        }

        /// <summary>9443 → 9444: i32 count, then per sale i32 mid, i32 sid, i32 count, i64 price, str buyer,
        /// i64 unix time.</summary>
        [Handles(NetMsgType.NET_MSG_PMARKET_SALELOG_REQ)]
        private void OnSaleLog(byte[] p)
        {
            var w = new Pw().I32(ch.SaleLog.Count);
            foreach (var s in ch.SaleLog) w.I32(s.Mid).I32(s.Sid).I32(s.Count).I64(s.Price).Str16(s.Buyer).I64(s.WhenUnix);
            Send(NetMsgType.NET_MSG_PMARKET_SALELOG, w, $"{ch.SaleLog.Count} sale(s)");
        }
    }
}
