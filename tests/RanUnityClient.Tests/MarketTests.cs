using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The market and the mall, driven through the player against the game server stand-in: the personal stall,
    /// the stall search and the money exchange at the broker, the item mall and its top-ups, the item bank. Each new account
    /// finds a stall permit, a Glass Bead and a Copper Lantern in its item bank and 500 mall points; a new character holds
    /// no money.</summary>
    public sealed class MarketTests : IClassFixture<Game>
    {
        const string Setup = "RanStallSetupWindow/Frame/Body/", Bank = "Ep1ItemBankWindow/Frame/Body/", Mall = "RanItemMallWindow/Frame/Body/";
        const string Broker = "Mob_2000118_crow118", Talk0 = "RanNpcTalkWindow/Frame/Body/Rows/Content/";
        const int Free = 23;   // the first free bag cell: 14 starting items (Session.Items.cs), then 9 pet and vehicle cells (Session.Pet.cs)
        readonly Game m_game;

        public MarketTests(Game game) { m_game = game; }

        [Fact]
        public void Stall_OtherPlayerBuysFromIt_ItemChangesHands_SaleLogShowsIt_TooLittleMoneyRefused()
        {
            var a = StallOpen();
            var b = InWorld("Bruno");
            b.Do("hold S 1");
            b.Until("RemotePlayer_*_Alicia", "StallSign");
            b.Do("tap RemotePlayer_*_Alicia");
            b.Until("RanStallWindow/Frame/Body/Header", "Bead Corner - Alicia");
            Buy(b, 1);                                                   // the lantern: 3,000, and Bruno holds no money
            b.Until("RanStallWindow", "Price: 3,000");
            b.Until("RanHudMobile/ChatPeek", "Not enough money for that.");
            Buy(b, 0);                                                   // the bead
            b.Until("RanHudMobile/ChatPeek", "Bought from the stall.");
            b.Until("RanHudMobile/ItemGainFeed", "Glass Bead");
            Assert.Contains("ขาย 'Glass Bead' รวม 1 ชิ้นแล้ว", a.Until(Setup + "Left/Log0", "Glass Bead"));

            a.Do($"click {Setup}Left/SaleLog");
            string log = a.Until("RanStallSaleLogWindow", "Glass Bead");
            Assert.Contains("ผู้ซื้อ: Bruno", log);
            Assert.Contains("ขายไปแล้ว 1 รายการ", log);
            b.Do("click RanStallWindow/Frame/Close");
        }

        [Fact]
        public void Search_AtTheBroker_TheStallsItemFoundByName_ItsRowWalksToTheStall()
        {
            const string Search = "Ep1ItemSearchWindow/Frame/Body/";
            StallOpen();
            var b = InWorld("Bruno");
            b.Do("hold S 1");
            b.Until("Player", s => PlayerDriver.Ground(s).z < -40f);
            Talk(b, Broker, "Search the stalls");
            b.Do($"click {Talk0}Row");
            b.Until(Search, "Field");                                                               // the search window, open on the row's release
            b.Do($"type {Search}Field Lantern");
            b.Do($"click {Search}Footer/Btn_search_go");
            string row = b.Until(Search + "List/Content/Row0", "Copper Lantern");   // sent after the window's 5 s wait
            Assert.Contains("Bead Corner", row);
            Assert.Contains("3,000", row);
            b.Do($"click {Search}List/Content/Row0");
            b.Until("Player", s => PlayerDriver.Ground(s).z > -20f);           // Alicia stands at the start
            b.Do("tap RemotePlayer_*_Alicia");
            b.Until("RanStallWindow/Frame/Body/Header", "Bead Corner - Alicia");
            b.Do("click RanStallWindow/Frame/Close");
        }

        [Fact]
        public void MoneyExchange_AtTheBroker_MoneyBecomesLockedPoints_BothShown()
        {
            const string Shop = "RanNpcShopWindow/Frame/Body/", Exchange = "RanMoneyExchangeWindow/Panel/";
            var b = InWorld("Bruno");
            Talk(b, "Mob_2000111_crow111", "Show me your goods");             // money: the other class's blade sold at the trader
            b.Do($"click {Talk0}Row");
            b.Until(Shop, "Tab3");
            b.Do($"click {Shop}Tab3");
            b.Do($"click {Shop}Grid/GridContent/SellCell_1");
            b.Do($"click {Shop}DetailPane/ActionBtn");
            b.Until(Shop + "DetailPane/Money", "20 Gold");
            b.Do($"click {Shop}DetailPane/CloseBtn");

            Talk(b, Broker, "Change money for points");
            b.Do($"click {Talk0}Row#1");
            b.Until(Exchange + "Info", "เงินของคุณ: 20");                    // 10 money a point
            b.Do($"type {Exchange}Input 20");
            b.Do($"click {Exchange}Ok");
            b.Until(Exchange + "Status", "แลกสำเร็จ ได้รับ 2 พ้อยล็อค");
            Assert.Contains("เงินของคุณ: 0", b.Screen(Exchange + "Info"));
            b.Do($"click {Exchange}Close");
            b.Do("click RanNpcTalkWindow/Frame/Body/CloseBtn");
            b.Do("key Backslash");
            b.Until(Mall + "LockChip", "พ้อยล็อค 2");
            b.Do("click RanItemMallWindow/Frame/Close");
        }

        [Fact]
        public void Mall_BuysWithTheBalance_ItemComesByMail_TooSmallABalanceRefused()
        {
            var c = InWorld("Carla");
            c.Do("key Backslash");
            c.Until(Mall + "RealChip", "พ้อยจริง 500");
            c.Do($"click {Mall}Shop/Content/Card1");                    // Trail Tonic, 120 points
            c.Do($"click {Mall}Detail/BuyBtn");                         // arms
            c.Do($"click {Mall}Detail/BuyBtn");                         // buys
            Assert.Contains("หักพ้อยจริง 120", c.Until(Mall + "Detail/Result", "ซื้อสำเร็จ"));
            c.Until(Mall + "RealChip", "พ้อยจริง 380");
            c.Do($"click {Mall}Shop/Content/Card2");                    // Wayfarer Cloak Box, 2,000 points
            c.Do($"click {Mall}Detail/BuyBtn");
            c.Do($"click {Mall}Detail/BuyBtn");
            c.Until(Mall + "Detail/Result", "พอยต์ไม่พอ");
            Assert.Contains("พ้อยจริง 380", c.Screen(Mall + "RealChip"));
            c.Do($"click RanItemMallWindow/Frame/Close");
            c.Do("key O");
            c.Until("RanPostBoxWindow/Frame/Body/Inbox", "Item Mall - Trail Tonic");
            c.Do("click RanPostBoxWindow/Frame/Body/Inbox/Row0");
            c.Until("RanPostBoxWindow/Frame/Body/Read/Attach", "Trail Tonic x1");
            c.Do("click RanPostBoxWindow/Frame/Body/Read/Take");
            c.Until("RanPostBoxWindow/Frame/Body/Read/Attach", "(รับของแล้ว)");
            c.Until("RanHudMobile/ItemGainFeed", "Trail Tonic");            // into the bag
            c.Do("key O");
        }

        [Fact]
        public void Topup_CardCodeAndWebTopupAnswerUnpaid_BalanceStays()
        {
            var c = InWorld("Carla");
            c.Do("key Backslash");
            string before = c.Until(Mall + "RealChip", "พ้อยจริง");
            c.Do($"click {Mall}TopupBtn");
            c.Do($"type {Mall}Topup/CodeField ABCD-1234-EFGH");
            c.Do($"click {Mall}Topup/UseCode");
            c.Until(Mall + "Topup/CardResult", "โค้ดไม่ถูกต้อง");
            c.Do($"click {Mall}Topup/Packages/Pkg1");
            c.Until(Mall + "Topup/Status", "ร้านค้าปิดชั่วคราว");
            Assert.Equal(before, c.Screen(Mall + "RealChip"));
            c.Do($"click RanItemMallWindow/Frame/Close");
        }

        [Fact]
        public void ItemBank_HeldItemTakenIntoTheBag()
        {
            var c = InWorld("Carla");
            Menu(c, "itembank");
            string list = c.Until(Bank, "Copper Lantern");
            Assert.Contains("ของรอรับ 3 ชิ้น", list);
            Assert.Contains("Glass Bead", c.Screen(Bank + "List/Content/Row1"));
            c.Do($"click {Bank}List/Content/Row1/Btn_take");
            c.Until(Bank + "Header", "ของรอรับ 2 ชิ้น");
            Assert.DoesNotContain("Glass Bead", c.Screen(Bank + "List"));
            c.Until("RanHudMobile/ItemGainFeed", "Glass Bead");
            c.Do($"click {Bank}Footer/Btn_close");
        }

        static bool s_stallOpen;

        /// <summary>Alicia with her stall "Bead Corner" open, set up by the first test that needs it: the bank's permit,
        /// bead (free) and lantern (3,000) taken, the title set, the two listed.</summary>
        PlayerDriver StallOpen()
        {
            var a = InWorld("Alicia");
            if (s_stallOpen) return a;
            Menu(a, "itembank");
            a.Until(Bank, "Copper Lantern");
            for (int left = 2; left >= 0; left--)                      // permit, bead, lantern: bag cells Free, Free + 1, Free + 2
            {
                a.Do($"click {Bank}List/Content/Row0/Btn_take");
                a.Until(Bank + "Header", $"ของรอรับ {left} ชิ้น");
            }
            a.Do($"click {Bank}Footer/Btn_close");
            Menu(a, "stall");
            a.Do($"type {Setup}Left/TitleField Bead Corner");
            a.Do($"click {Setup}Left/SetTitle");
            a.Until("RanHudMobile/ChatPeek", "Stall title set");
            ListForSale(a, Free + 1, 0);                                // the bead: free
            ListForSale(a, Free + 2, 3000);
            a.Do($"click {Setup}Left/Open");
            a.Until(Setup + "Left/State", "กำลังขาย");
            s_stallOpen = true;
            return a;
        }

        /// <summary>Taps the NPC; its talk window shows the text.</summary>
        static void Talk(PlayerDriver p, string npc, string text)
        {
            p.Do("tap " + npc);
            p.Until("RanNpcTalkWindow/Frame/Body", text);
        }

        /// <summary>The character in the world, once the loading screen is gone (a window opened before then lands on it).</summary>
        PlayerDriver InWorld(string name)
        {
            var p = m_game.InWorld(name);
            p.Until("", s => !s.Contains("LoadingCanvas"));
            return p;
        }

        /// <summary>Opens the menu (`) and picks the entry.</summary>
        static void Menu(PlayerDriver p, string entry)
        {
            p.Do("key Backquote");
            p.Until("RanMenuWindow", "Cell_" + entry);
            p.Do("click Cell_" + entry);
        }

        /// <summary>Taps the bag cell in the stall setup, "put up for sale" in the item info, and the price on the numpad.</summary>
        static void ListForSale(PlayerDriver p, int cell, int price)
        {
            p.Do($"click {Setup}Right/stallbagView/Content/Cell{cell}");
            p.Do("click RanItemInfoWindow/Frame/Body/Use");
            Numpad(p, Setup, price);
            p.Do("frames 10");
        }

        static void Numpad(PlayerDriver p, string root, long value)
        {
            p.Do($"click {root}NumpadModal/NumpadCard/Key9");            // C
            foreach (char d in value.ToString()) p.Do($"click {root}NumpadModal/NumpadCard/Key{(d == '0' ? 10 : d - '1')}");
            p.Do($"click {root}NumpadModal/NumpadCard/NumOK");
        }

        static void Buy(PlayerDriver p, int cell)
        {
            p.Do($"click RanStallWindow/Frame/Body/Cell{cell}");
            p.Do("click RanItemInfoWindow/Frame/Body/Use");
        }
    }
}
