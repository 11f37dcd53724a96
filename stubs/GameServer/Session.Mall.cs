// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Mall.cs: the item bank (items held for the account, 9850-9854), the item mall (9920-9935:
// catalog, point balance, buying) and its top-ups, which go to the billing stand-in (Billing.cs) and
// so never credit anything; the money exchange (9992-9995: money for locked points, opened at the broker
// NPC); whether a product is a random box (9880). Layouts are those of the client's parsers (Ep1ItemBankWindow,
// RanItemMallClient, RanMoneyExchangeWindow, RanWebBoxCatalog), by their names.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>An item held for the account until a character takes it into its bag.</summary>
    public sealed class BankItem
    {
        public string Key { get; set; } = "";
        public int Mid { get; set; }
        public int Sid { get; set; }
    }

    public sealed partial class Character
    {
        /// <summary>The day (UTC) of the last money exchange and the money exchanged on it.</summary>
        public DateTime ExchangeDay { get; set; }
        public long ExchangedMoney { get; set; }
    }

    public sealed partial class Account
    {
        /// <summary>Mall points: bought with real money (never, here) and locked ones (from the money exchange).</summary>
        public long RealPoints { get; set; }
        public long LockedPoints { get; set; }
        public List<BankItem> ItemBank { get; set; } = new List<BankItem>();
        /// <summary>Whether the welcome points and items (Mall.Welcome*) were handed out.</summary>
        public bool WelcomeGiven { get; set; }
    }

    /// <summary>The mall's message numbers, as RanItemMallClient.Msg has them.</summary>
    public static class MallMsg
    {
        public const uint CatalogReq = 9920, CatalogState = 9921, BalanceReq = 9922, BalanceState = 9923, BuyReq = 9924, BuyFb = 9925,
            CardRedeemReq = 9926, CardFb = 9927, PromptPayReq = 9928, PromptPayFb = 9929, IntentStatusReq = 9930, IntentStatusFb = 9931,
            TierInfo = 9933, TopupWebReq = 9934, TopupWebFb = 9935;
        /// <summary>The money exchange's, as RanMoneyExchangeWindow has them.</summary>
        public const uint ExchangeOpen = 9992, ExchangeReq = 9993, ExchangeFb = 9994, ExchangeCards = 9995;
    }

    public static class Mall
    {
        public const long WelcomePoints = 500;
        /// <summary>Who the letters of a bought item come from.</summary>
        public const string Sender = "Item Mall";
        /// <summary>What a new account finds in its item bank: a stall permit and two goods to sell.</summary>
        public static readonly (int mid, int sid)[] WelcomeItems = { (130, 0), (131, 0), (131, 1) };

        public sealed class Product
        {
            public int Id, Category;
            public string Name = "";
            public long Price;
            public (int mid, int sid, int count)[] Items;
        }

        public static readonly (int id, string name)[] Categories = { (1, "Supplies") };

        public static readonly Product[] Catalog =
        {
            new Product { Id = 1, Category = 1, Name = "Trail Tonic", Price = 120, Items = new[] { (132, 0, 1) } },
            new Product { Id = 2, Category = 1, Name = "Wayfarer Cloak Box", Price = 2000, Items = new[] { (132, 1, 1) } },
        };

        /// <summary>Money exchange: money a locked point, and the most money a character exchanges a day.</summary>
        public const long ExchangeRate = 10, ExchangeDailyCap = 100000;
        /// <summary>The NPC basic service that opens the exchange (9992): a number the client gives no other meaning.</summary>
        public const int ExchangeService = 37;
        /// <summary>The point card the exchange window counts in the bag (RanMoneyExchangeWindow), and what it is worth.</summary>
        public const int PointCardMid = 900, PointCardSid = 424, PointCardPoints = 100;

        /// <summary>The web top-up amounts offered, in baht.</summary>
        public static readonly long[] TopupPackages = { 100, 300, 500 };
    }

    public sealed partial class Session
    {
        [OnEnterWorld]
        private void MallEnterWorld()
        {
            if (account.WelcomeGiven) return;
            account.WelcomeGiven = true;
            account.RealPoints += Mall.WelcomePoints;
            foreach (var (mid, sid) in Mall.WelcomeItems)
                account.ItemBank.Add(new BankItem { Key = "IB" + Market.NewKey().ToString("X16"), Mid = mid, Sid = sid });
            Store.Save();
        }

        // ---- item bank ------------------------------------------------------------------------------

        /// <summary>9850 → one 9851 per held item (u8 1, str8 key, u16 mid, u16 sid), then 9851 u8 0.</summary>
        [Handles(NetMsgType.NET_MSG_ITEMBANK_LIST_REQ)]
        private void OnItemBankList(byte[] p)
        {
            foreach (var b in account.ItemBank)
                Send(NetMsgType.NET_MSG_ITEMBANK_LIST_FB, new Pw().U8(1).U8(b.Key.Length).Raw(System.Text.Encoding.ASCII.GetBytes(b.Key)).U16(b.Mid).U16(b.Sid));
            Send(NetMsgType.NET_MSG_ITEMBANK_LIST_FB, new Pw().U8(0), $"item bank: {account.ItemBank.Count} item(s)");
        }

        /// <summary>9852: i32 row id, str8 key. Taken: the item into the bag, 9854 u32 row id, the bag.
        /// Refused: 9853 u8 result (2 no such item, 3 bag full).</summary>
        [Handles(NetMsgType.NET_MSG_ITEMBANK_TAKE_REQ)]
        private void OnItemBankTake(byte[] p)
        {
            var r = new Pr(p);
            uint rowId = r.U32();
            string key = System.Text.Encoding.ASCII.GetString(r.Bytes(r.U8()));
            var held = account.ItemBank.FirstOrDefault(b => b.Key == key);
            int result = held == null ? 2 : !Give(held.Mid, held.Sid, 1) ? 3 : 1;
            if (result != 1) { Send(NetMsgType.NET_MSG_ITEMBANK_TAKE_FB, new Pw().U8(result), $"take refused ({result})"); return; }
            account.ItemBank.Remove(held);
            Store.Save();
            Send(NetMsgType.NET_MSG_ITEMBANK_DEL, new Pw().I32((int)rowId), $"took ({held.Mid},{held.Sid})");
            SendItems("item bank");
        }

        // ---- item mall ------------------------------------------------------------------------------

        /// <summary>
        /// 9921: u8 ok, i32 categories (i32 id, str name, str), i32 products (i32 id, i32 category, str name,
        /// str, str, u8 currency (1 points), i64 price, i64 gift points, i32 gift baht, i32 discount, u8 flags,
        /// i32 items (i32 mid, i32 sid, i32 count, u8 slot, u8, i32 duration)); then the balance.
        /// </summary>
        [Handles((NetMsgType)MallMsg.CatalogReq)]
        private void OnMallCatalog(byte[] p)
        {
            var w = new Pw().U8(1).I32(Mall.Categories.Length);
            foreach (var (id, name) in Mall.Categories) w.I32(id).Str16(name).Str16("");
            w.I32(Mall.Catalog.Length);
            foreach (var pr in Mall.Catalog)
            {
                w.I32(pr.Id).I32(pr.Category).Str16(pr.Name).Str16("").Str16("").U8(1).I64(pr.Price).I64(0).I32(0).I32(0).U8(0).I32(pr.Items.Length);
                foreach (var (mid, sid, count) in pr.Items) w.I32(mid).I32(sid).I32(count).U8(0).U8(0).I32(0);
            }
            Send((NetMsgType)MallMsg.CatalogState, w, $"{Mall.Catalog.Length} product(s)");
            SendBalance();
        }

        /// <summary>9923: u8 ok, i64 total, i64 (not read), i64 real, i64 locked.</summary>
        private void SendBalance()
        {
            long total = account.RealPoints + account.LockedPoints;
            Send((NetMsgType)MallMsg.BalanceState, new Pw().U8(1).I64(total).I64(total).I64(account.RealPoints).I64(account.LockedPoints),
                 $"{total} point(s)");
        }

        /// <summary>9922: the balance; with the body {1}, the top-up tier too (9933: i32 0, str tier, str colour,
        /// i32 percent, i64 baht paid, i64 next threshold, str next tier, i32 tiers): nothing was ever paid
        /// (Billing), and there are no tiers.</summary>
        [Handles((NetMsgType)MallMsg.BalanceReq)]
        private void OnMallBalance(byte[] p)
        {
            SendBalance();
            if (p.Length == 1 && p[0] == 1)
                Send((NetMsgType)MallMsg.TierInfo, new Pw().I32(0).Str16("").Str16("").I32(0).I64(0).I64(0).Str16("").I32(0), "no tier");
        }

        /// <summary>9924: i32 product, i32 count, u8 wallet (0 either, 1 real, 3 locked) → 9925: i32 result
        /// (0 bought, 2 no such product, 6 too few points), str, u8 wallet, i64 balance; the items come by
        /// mail, a letter an item.</summary>
        [Handles((NetMsgType)MallMsg.BuyReq)]
        private void OnMallBuy(byte[] p)
        {
            var r = new Pr(p);
            int id = r.I32(), count = r.I32();
            byte wallet = r.U8();
            var pr = Mall.Catalog.FirstOrDefault(x => x.Id == id);
            long cost = pr == null ? 0 : pr.Price * count;
            long have = wallet == 1 ? account.RealPoints : wallet == 3 ? account.LockedPoints : account.RealPoints + account.LockedPoints;
            int res = pr == null || count < 1 ? 2 : have < cost ? 6 : 0;
            if (res == 0)
            {
                long fromLocked = wallet == 3 ? cost : wallet == 1 ? 0 : Math.Max(0, cost - account.RealPoints);
                account.LockedPoints -= fromLocked;
                account.RealPoints -= cost - fromLocked;
                foreach (var (mid, sid, n) in pr.Items)
                    Mail(ch, 0, Mall.Sender, pr.Name, $"{count} x {pr.Name}, bought for {cost} point(s).", 0,
                         new HeldItem { Guid = ch.NextGuid++, Mid = mid, Sid = sid, Count = n * count }, "mall item");
            }
            long total = account.RealPoints + account.LockedPoints;
            Send((NetMsgType)MallMsg.BuyFb, new Pw().I32(res).Str16("").U8(wallet).I64(total),
                 res == 0 ? $"bought {count} x '{pr.Name}' for {cost}" : $"refused ({res})");
        }

        // ---- money exchange: money for locked points --------------------------------------------------

        /// <summary>9992 opens the exchange window: i64 rate (money a point), i64 daily cap, i64 exchanged today,
        /// i64 money, i32 least amount.</summary>
        private void OpenMoneyExchange() =>
            Send((NetMsgType)MallMsg.ExchangeOpen, new Pw().I64(Mall.ExchangeRate).I64(Mall.ExchangeDailyCap).I64(ExchangedToday())
                 .I64(ch.Money).I32((int)Mall.ExchangeRate), "money exchange");

        private long ExchangedToday() => ch.ExchangeDay == DateTime.UtcNow.Date ? ch.ExchangedMoney : 0;

        /// <summary>9993: i64 money → 9994: u8 result (0 exchanged, 1 not a whole number of points or under
        /// the least, 2 more than the money held, 3 over today's cap), i32 points, i64 exchanged today, i64 money.
        /// The points are locked points of the account; the money falls (9128).</summary>
        [Handles((NetMsgType)MallMsg.ExchangeReq)]
        private void OnMoneyExchange(byte[] p)
        {
            long amount = new Pr(p).I64();
            long today = ExchangedToday();
            byte result = amount < Mall.ExchangeRate || amount % Mall.ExchangeRate != 0 ? (byte)1
                        : amount > ch.Money ? (byte)2
                        : today + amount > Mall.ExchangeDailyCap ? (byte)3 : (byte)0;
            int points = 0;
            if (result == 0)
            {
                points = (int)(amount / Mall.ExchangeRate);
                ch.Money -= (int)amount;
                account.LockedPoints += points;
                ch.ExchangeDay = DateTime.UtcNow.Date;
                ch.ExchangedMoney = today += amount;
                Store.Save();
            }
            Send((NetMsgType)MallMsg.ExchangeFb, new Pw().U8(result).I32(points).I64(today).I64(ch.Money),
                 result == 0 ? $"{amount} money -> {points} locked point(s)" : $"refused ({result})");
            if (result == 0) SendMarketMoney();
        }

        /// <summary>9995: the point cards (900/424) of the bag for real points, 100 each → 9994 result 6 with the
        /// points, or 7 with none in the bag.</summary>
        [Handles((NetMsgType)MallMsg.ExchangeCards)]
        private void OnRedeemPointCards(byte[] p)
        {
            var cards = ch.Items.Where(i => i.Slot < 0 && i.Mid == Mall.PointCardMid && i.Sid == Mall.PointCardSid).ToList();
            int points = cards.Sum(b => b.Count) * Mall.PointCardPoints;
            foreach (var c in cards) ch.Items.Remove(c);
            account.RealPoints += points;
            if (cards.Count > 0) Store.Save();
            Send((NetMsgType)MallMsg.ExchangeFb, new Pw().U8(cards.Count > 0 ? 6 : 7).I32(points).I64(ExchangedToday()).I64(ch.Money),
                 $"{cards.Count} point card(s) -> {points} point(s)");
            if (cards.Count > 0) { SendItems("point cards"); SendMarketMoney(); }
        }

        // ---- top-ups: the billing stand-in never answers paid ----------------------------------------

        /// <summary>9926: str code → 9927: i32 result (0 redeemed, 2 not a paid code), i64 points, i64 balance.</summary>
        [Handles((NetMsgType)MallMsg.CardRedeemReq)]
        private void OnCardRedeem(byte[] p)
        {
            string code = new Pr(p).Str16().Trim();
            bool paid = Billing.IsPaid(code);
            Send((NetMsgType)MallMsg.CardFb, new Pw().I32(paid ? 0 : 2).I64(0).I64(account.RealPoints + account.LockedPoints),
                 $"card '{code}': {(paid ? "paid" : "unpaid")}");
        }

        /// <summary>9928: i64 baht → 9929: i32 result (0 made, 2 amount outside 20-100,000), str reference,
        /// str QR text, i64, i64, i64 expiry (unix s). The intent is never paid (9930/9931).</summary>
        [Handles((NetMsgType)MallMsg.PromptPayReq)]
        private void OnPromptPay(byte[] p)
        {
            long thb = new Pr(p).I64();
            bool ok = thb >= 20 && thb <= 100000;
            string reference = ok ? "PP" + Market.NewKey().ToString("X16") : "";
            Send((NetMsgType)MallMsg.PromptPayFb, new Pw().I32(ok ? 0 : 2).Str16(reference).Str16(reference).I64(thb).I64(0)
                 .I64(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600), ok ? $"intent {reference} for {thb} baht" : "amount refused");
        }

        /// <summary>9930: str reference → 9931: i32 0, str reference, u8 status (0 unpaid, 1 paid), i64 points,
        /// i64 balance.</summary>
        [Handles((NetMsgType)MallMsg.IntentStatusReq)]
        private void OnIntentStatus(byte[] p)
        {
            string reference = new Pr(p).Str16();
            bool paid = Billing.IsPaid(reference);
            Send((NetMsgType)MallMsg.IntentStatusFb, new Pw().I32(0).Str16(reference).U8(paid ? 1 : 0).I64(0)
                 .I64(account.RealPoints + account.LockedPoints), $"intent {reference}: {(paid ? "paid" : "unpaid")}");
        }

        /// <summary>9934: i64 baht → 9935: i32 result, str pay link, str packages ("100,300,500"), i64 baht.
        /// Baht 0 asks for the packages only. An amount is a top-up of its own reference, answered by the billing
        /// stand-in: unpaid, so no link (1).</summary>
        [Handles((NetMsgType)MallMsg.TopupWebReq)]
        private void OnTopupWeb(byte[] p)
        {
            long thb = new Pr(p).I64();
            string packages = string.Join(",", Mall.TopupPackages);
            string reference = thb <= 0 ? "" : "WEB" + Market.NewKey().ToString("X16");
            bool paid = thb > 0 && Billing.IsPaid(reference);
            Send((NetMsgType)MallMsg.TopupWebFb, new Pw().I32(thb <= 0 || paid ? 0 : 1).Str16(paid ? reference : "").Str16(packages).I64(thb),
                 thb <= 0 ? "packages" : $"web top-up {reference} of {thb} baht: {(paid ? "paid" : "unpaid")}");
        }

        /// <summary>9880: i32 main (2000), i32 product → 9881 as RanWebBoxCatalog reads it: main, product, u8 valid (a random
        /// box on sale). Every product of the catalog gives the items it lists, none draws from them: valid 0.</summary>
        [Handles(NetMsgType.NET_MSG_WEB_BOX_INFO_REQ)]
        private void OnWebBoxInfo(byte[] p)
        {
            var r = new Pr(p);
            int mid = r.I32(), id = r.I32();
            var product = Mall.Catalog.FirstOrDefault(x => x.Id == id);
            Send(NetMsgType.NET_MSG_WEB_BOX_INFO_FB, new Pw().I32(mid).I32(id).U8(0),
                 product == null ? $"web box {id}: no such product" : $"web box {id}: '{product.Name}' is no random box");
        }
    }
}
