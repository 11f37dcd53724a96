/*
 * Plays the start area's NPCs through PlayerDriver, which takes text commands such as click,
 * press, hold, key, tap, type, wait and frames against paths into the UI. It returns text dumps
 * that the tests search. Screen gives a dump, or null when nothing is there; Until waits for a
 * text or a predicate and returns the dump; TapUntil, used on an NPC, returns its talk once the
 * talk shows a greeting. Helpers build on each other: FinishErrand earns the 1,000 money that
 * every buying test spends. Bag cells are counted from Bought, and each bought good lands one cell
 * after the last, so the amounts asserted follow from the prices paid.
 */
using System;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>
    /// The NPCs the game server stand-in places near the start, driven as a user drives them: a tap on the NPC (or its
    /// prompt) opens the talk window, each choice is clicked there, the windows it leads to are used, the result read off
    /// the dump. Each test has its own character, so no test rests on another's.
    /// </summary>
    public sealed class NpcTests : IClassFixture<NpcTests.Fixture>
    {
        /// <summary>The shared Game (xunit takes a class fixture with one public constructor only).</summary>
        public sealed class Fixture : Game { }

        /// <summary>
        /// The names of the NPCs' scene objects, by which taps and dumps find the guide, trader,
        /// keeper and bus driver.
        /// </summary>
        const string Guide = "Mob_2000110_crow110", Trader = "Mob_2000111_crow111", Keeper = "Mob_2000112_crow112", Driver = "Mob_2000113_crow113";
        /// <summary>
        /// FirstRow is the talk's first choice; a "#n" suffix, as Choose adds, picks the choice at
        /// index n instead.
        /// </summary>
        const string Talk = "RanNpcTalkWindow/Frame/Body", FirstRow = Talk + "/Rows/Content/Row";
        const int Bought = 23;   // a new character's first free bag cell: 14 starting items (Session.Items.cs), then 9 cells of pet and vehicle items
        readonly Game m_game;

        /// <summary>
        /// xunit passes the one shared Fixture to each test instance, so all tests run in the same
        /// Game.
        /// </summary>
        public NpcTests(Fixture game) { m_game = game; }

        /// <summary>The world of a new character, with nothing over it that takes a tap.</summary>
        PlayerDriver World(string name)
        {
            // Each name gives a separate character, entered into the world by the shared game.
            var p = m_game.InWorld(name);
            // The roster dialog, when shown, is closed first because it would take the taps meant
            // for the NPCs.
            if (p.Screen("RanRosterDiag") != null) p.Do("click RanRosterDiag/Panel/Close");
            return p;
        }

        static void CloseTalk(PlayerDriver p)
        {
            p.Do("click " + Talk + "/CloseBtn");
            // Thirty frames let the talk window close before the next tap.
            p.Do("frames 30");
        }

        /// <summary>Takes the guide's errand: the guide's first page, its choice to the second page, the quest row there.</summary>
        static void TakeErrand(PlayerDriver p)
        {
            p.TapUntil(Guide, Talk, "Welcome to the school grounds");
            // The first choice leads to the guide's second page, where the first row is the quest.
            p.Do("click " + FirstRow);
            p.Until(Talk, "[Quest] A first errand");
            p.Do("click " + FirstRow);
            // The tracker naming the quest shows it was taken before the talk is closed.
            p.Until("QuestTracker", "A First Errand");
            CloseTalk(p);
        }

        /// <summary>Buys the good in that cell at the trader's shop and closes it; the money left is shown there.</summary>
        static void Buy(PlayerDriver p, string cell, string moneyLeft)
        {
            p.TapUntil(Trader, Talk, "Show me your goods");
            // The trader's first choice opens the shop.
            p.Do("click " + FirstRow);
            p.Until("RanNpcShopWindow", cell);
            p.Do("click RanNpcShopWindow/Frame/Body/Grid/GridContent/" + cell);
            // ActionBtn buys the selected good; waiting on the money shown proves the purchase
            // went through before the shop is closed.
            p.Do("click RanNpcShopWindow/Frame/Body/DetailPane/ActionBtn");
            p.Until("RanNpcShopWindow/Frame/Body/DetailPane/Money", moneyLeft);
            p.Do("click RanNpcShopWindow/Frame/Body/DetailPane/CloseBtn");
            p.Do("frames 30");
        }

        [Fact]
        public void Talk_TheNpcsTextAndChoices_AChoiceLeadsToItsPage_ThePromptNearAnNpcOpensItsTalk()
        {
            var p = World("Talker");
            // TapUntil returns the talk's dump once it carries the greeting, so the NPC's name and
            // choices can be read off it.
            string page = p.TapUntil(Guide, Talk, "Welcome to the school grounds");
            Assert.Contains("NpcName  text=\"Guide Marlo\"", page);
            Assert.Contains("Label  text=\"What is there to do here?\"", page);
            Assert.Contains("Label  text=\"Goodbye\"", page);

            p.Do("click " + FirstRow);
            page = p.Until(Talk, "The trader keeps a stall");
            Assert.Contains("Label  text=\"[Quest] A first errand\"", page);
            Assert.Contains("Label  text=\"Back\"", page);
            // The first page's choices are gone once the second page is shown.
            Assert.DoesNotContain("What is there to do here?", page);
            p.Do("press " + FirstRow + " 1");                                                // the quest row held: its reward, the quest not taken
            page = p.Until(Talk, "GiftTip");
            Assert.Contains("L2  text=\"Money : 1000\"", page);
            Assert.Contains("Label  text=\"[Quest] A first errand\"", page);
            Assert.DoesNotContain("A First Errand", p.Screen("QuestTracker"));
            // A click on the catcher dismisses the tip, and the wait checks it is gone before the
            // talk is closed.
            p.Do("click " + Talk + "/GiftTipCatcher");
            p.Until(Talk, s => !s.Contains("GiftTip"));
            CloseTalk(p);

            // At the spawn point no prompt shows. Walking forward brings up the bus driver's
            // prompt, and clicking it opens his talk.
            Assert.Null(p.Screen("NpcTalkPrompt"));
            p.Do("hold W 1");
            p.Until("NpcTalkPrompt", "คุย");
            p.Do("click NpcTalkPrompt");
            page = p.Until(Talk, "The bus runs between the stops");
            Assert.Contains("NpcName  text=\"Driver Sol\"", page);
        }

        /// <summary>Takes the errand, does its step at the trader and completes it at the quest window: 1,000 money.</summary>
        static void FinishErrand(PlayerDriver p)
        {
            TakeErrand(p);
            // Once the errand is held, the trader greets differently and offers the errand's step
            // as a choice.
            string trader = p.TapUntil(Trader, Talk, "Fresh goods");
            Assert.Contains("[Step] The guide sent me", trader);
            p.Do("click " + FirstRow);
            // Choosing the step removes it from the talk.
            p.Until(Talk, s => !s.Contains("The guide sent me"));
            CloseTalk(p);

            // T opens the quest window, whose left button reads Complete once the step is done.
            // FinishErrand leaves the window open, so callers press T again to close it.
            p.Do("key T");
            string window = p.Until("RanQuestWindow", "Label  text=\"Complete\"");
            Assert.Contains("Label  text=\"Greet the trader\"", window);
            p.Do("click RanQuestWindow/Frame/Body/Left");
            p.Until("ChatPeek", "Reward received for A First Errand");
            Assert.Contains("1,000", p.Screen("ChatPeek"));
        }

        [Fact]
        public void Quest_TakenAndGivenUp_TakenAgain_TheNavigatorWalksToTheTrader_DoneForItsReward()
        {
            var p = World("Quester");
            // The same character takes the errand twice here: once to give it up, once to finish
            // it.
            TakeErrand(p);
            Assert.Contains("Greet the trader", p.Screen("QuestTracker"));
            p.Do("key T");
            // For a quest in progress, the left button gives it up after a Yes confirmation.
            p.Until("RanQuestWindow", "Label  text=\"Give up\"");
            p.Do("click RanQuestWindow/Frame/Body/Left");
            p.Do("click Yes");
            p.Until("QuestTracker", s => !s.Contains("A First Errand"));
            // T closes the quest window before the errand is taken again.
            p.Do("key T");
            p.Do("frames 30");

            TakeErrand(p);
            // Ground reads the player's x and z off the dump, so the positions before and after
            // the navigator's walk can be compared.
            var (x0, z0) = PlayerDriver.Ground(p.Screen("Player"));
            // After Go, the test clicks nothing more until the reward is reported.
            p.Do("click QuestTracker/Panel/Body/Viewport/Content/Go");
            p.Until("ChatPeek", "Reward received for A First Errand");
            var (x, z) = PlayerDriver.Ground(p.Screen("Player"));
            // The trader stands at (-250, 60), so the walk must end more than 100 units lower in x
            // and at a larger z than where it began.
            Assert.True(x < x0 - 100 && z > z0, $"the navigator walked from ({x0}, {z0}) to ({x}, {z}), not to the trader at (-250, 60)");
            p.Do("key T");
            p.Until("RanQuestWindow", "TabEnd");
            // TabEnd lists finished quests with how often each was done.
            p.Do("click RanQuestWindow/Frame/Body/TabEnd");
            p.Until("RanQuestWindow/Frame/Body/List", "A First Errand [Complete/Done:1]");
        }

        [Fact]
        public void Shop_TooLittleMoneyRefused_Bought_Sold_BoughtBack()
        {
            const string Shop = "RanNpcShopWindow/Frame/Body", Pane = Shop + "/DetailPane", Cells = Shop + "/Grid/GridContent/";
            var p = World("Shopper");
            FinishErrand(p);
            // T closes the quest window that FinishErrand left open.
            p.Do("key T");
            p.Do("frames 30");
            p.TapUntil(Trader, Talk, "Show me your goods");
            p.Do("click " + FirstRow);
            p.Until(Shop, "BuyCell_1");
            // The errand's reward is all the money the new character has.
            Assert.Contains("1,000 Gold", p.Screen(Pane + "/Money"));

            p.Do("click " + Cells + "BuyCell_1");
            Assert.Contains("Name  text=\"Lantern Charm\"", p.Screen(Pane));
            p.Do("click " + Pane + "/ActionBtn");
            // The Lantern Charm costs more than 1,000, so the shop refuses with a notice and the
            // money stays the same.
            p.Until("NoticePill", "เงินไม่พอ");
            Assert.Contains("1,000 Gold", p.Screen(Pane + "/Money"));

            p.Do("click " + Cells + "BuyCell_0");
            Assert.Contains("Name  text=\"Trail Bread\"", p.Screen(Pane));
            p.Do("click " + Pane + "/ActionBtn");
            // Trail Bread costs 300: 1,000 − 300 = 700.
            p.Until(Pane + "/Money", "700 Gold");
            // Tab3 lists the bag as SellCell_n; the bread lands in cell Bought, after the starting
            // items.
            p.Do("click " + Shop + "/Tab3");
            p.Until(Shop + "/Grid", "SellCell_" + Bought);

            p.Do("click " + Cells + "SellCell_" + Bought);
            p.Do("click " + Pane + "/ActionBtn");
            // The bread sells for 150: 700 + 150 = 850.
            p.Until(Pane + "/Money", "850 Gold");
            Assert.DoesNotContain("SellCell_" + Bought, p.Until(Shop + "/Grid", s => !s.Contains("SellCell_" + Bought)));

            p.Do("click " + Shop + "/Tab4");
            // Tab4 offers the sold bread back at the 150 it fetched, and buying it brings the
            // money back to 700.
            Assert.Contains("Price  text=\"150\"", p.Until(Shop + "/Grid", "RebuyCell_0"));
            p.Do("click " + Cells + "RebuyCell_0");
            p.Do("click " + Pane + "/ActionBtn");
            p.Until("NoticePill", "Bought back.");
            p.Until(Pane + "/Money", "700 Gold");
            p.Do("click " + Shop + "/Tab3");
            p.Until(Shop + "/Grid", "SellCell_" + Bought);
            p.Do("click " + Cells + "SellCell_7");                                                // the whetstones ticked, then the jacket before them worn
            Assert.Contains("Name  text=\"Whetstone\"", p.Screen(Pane));
            // Wearing the jacket empties bag cell 2, and the items after it move one cell forward,
            // so the rebought bread is no longer at SellCell_23.
            UseFromBag(p, "Cell2", "Quilted Jacket");
            p.Do("key I");
            p.Until(Shop + "/Grid", s => !s.Contains("SellCell_" + Bought));
            p.Do("click " + Pane + "/ActionBtn");                                                // nothing ticked now: the ore after them not sold
            p.Until("NoticePill", "เลือกไอเทมที่จะขายก่อน");
            p.Do("click " + Cells + "SellCell_7");
            // Cell 7 now holds the Iron Ore that was behind the whetstones, and the refused sale
            // leaves the money unchanged.
            Assert.Contains("Name  text=\"Iron Ore\"", p.Screen(Pane));
            Assert.Contains("700 Gold", p.Screen(Pane + "/Money"));
        }

        [Fact]
        public void Storage_ACardRentsASecondLocker_ItemAndMoneyPutIn_TakenOut()
        {
            const string Box = "RanStorageWindow/Frame/Body", Bag = Box + "/Right/storebagView/Content/";
            var p = World("Keeper");
            FinishErrand(p);
            p.Do("key T");
            p.Do("frames 30");
            // The bread costs 300 and the good in cell 6 costs 200, so 1,000 → 700 → 500; the deed
            // lands one cell after the bread.
            Buy(p, "BuyCell_0", "700 Gold");
            Buy(p, "BuyCell_6", "500 Gold");
            UseFromBag(p, "Cell" + (Bought + 1), "Locker Deed");
            // Using the deed opens a choice of cards; Card1 rents the second locker.
            p.Until("RanStorageCardWindow", "Card1");
            p.Do("click RanStorageCardWindow/Frame/Body/Card1");
            p.Until("ChatPeek", "The locker is rented.");
            Assert.Contains("Locker 2 is open until", p.Screen("ChatPeek"));
            p.Do("key I");
            p.Do("frames 30");

            OpenLocker(p);
            p.Do("click " + Box + "/Left/Tab1");
            // Tab1 is the rented second locker and shows its time left; Tab2 is not rented and
            // reads Locked.
            p.Until(Box + "/Left/State", "29 d 23 h");
            p.Do("click " + Box + "/Left/Tab2");
            p.Until(Box + "/Left/State", "Locked");
            p.Do("click " + Box + "/Left/Tab0");
            Assert.Contains("Storage: 0", p.Screen(Box + "/Left/StoreMoney"));
            // Pick taps the bag's first cell until the save button counts one picked item.
            Pick(p, Bag + "Cell0", Box + "/Right/SaveItems", "ฝากของ (1)");
            p.Do("click " + Box + "/Right/SaveItems");
            // After the deposit, the item sits in the locker's first cell and is picked there for
            // drawing.
            Pick(p, Box + "/Left/Cell0", Box + "/Left/DrawItems", "ถอนของ (1)");
            // A click on the bag's first cell now leaves nothing counted for saving.
            p.Do("click " + Bag + "Cell0");
            Assert.DoesNotContain("(1)", p.Screen(Box + "/Right/SaveItems"));

            p.Do("click " + Box + "/Right/SaveMoney");
            // The amount entered on the numpad puts 300 in storage, leaving 200 of the bag's 500.
            foreach (string key in new[] { "Key9", "Key2", "Key10", "Key10" }) p.Do("click NumpadModal/NumpadCard/" + key);
            p.Do("click NumpadModal/NumpadCard/NumOK");
            p.Until(Box + "/Left/StoreMoney", "Storage: 300");
            Assert.Contains("Bag: 200", p.Screen(Box + "/Right/BagMoney"));

            p.Do("click " + Box + "/Left/DrawItems");
            // Drawing the item clears the draw count, and the item is then picked in the bag
            // again.
            p.Until(Box + "/Left/DrawItems", s => !s.Contains("(1)"));
            Pick(p, Bag + "Cell0", Box + "/Right/SaveItems", "ฝากของ (1)");
            p.Do("click " + Box + "/Left/DrawMoney");
            // NumMax fills in the whole stored amount, so all 300 go back and the bag holds 500
            // again.
            p.Do("click NumpadModal/NumpadCard/NumMax");
            p.Do("click NumpadModal/NumpadCard/NumOK");
            p.Until(Box + "/Left/StoreMoney", "Storage: 0");
            Assert.Contains("Bag: 500", p.Screen(Box + "/Right/BagMoney"));
        }

        /// <summary>Talks to the keeper and opens the locker (the talk's first choice).</summary>
        internal static void OpenLocker(PlayerDriver p)
        {
            p.TapUntil(Keeper, Talk, "I keep what you leave with me");
            p.Do("click " + FirstRow);
            // The locker is ready once its state reads Open.
            p.Until("RanStorageWindow/Frame/Body/Left/State", "Open");
        }

        /// <summary>Taps a cell until the button reads PICKED (its item counted): a moved item shows only once the server's answer has come.</summary>
        internal static void Pick(PlayerDriver p, string cell, string button, string picked) =>
            p.Until(button, s =>
            {
                // Until calls this predicate on every poll, so the cell is clicked again each time
                // the count is still missing, and the clicking stops as soon as the count appears.
                if (s.Contains(picked)) return true;
                p.Do("click " + cell);
                return false;
            });

        /// <summary>Asks the driver for the bus to the second map's stop.</summary>
        static void RideToHilltop(PlayerDriver p)
        {
            p.TapUntil(Driver, Talk, "The bus runs");
            p.Do("click " + FirstRow);
            // Row1 of the left list is the second map; its stops appear on the right, with Hilltop
            // at Row0.
            p.Until("RanBusWindow", "Row1");
            p.Do("click RanBusWindow/Frame/Body/Left/Row1");
            p.Until("RanBusWindow/Frame/Body/Right", "Hilltop");
            p.Do("click RanBusWindow/Frame/Body/Right/Row0");
            // A few frames pass between choosing the stop and pressing Go.
            p.Do("frames 5");
            p.Do("click RanBusWindow/Frame/Body/Footer/Go");
        }

        [Fact]
        public void Bus_RefusedWithoutATicket_WithOneTakesTheCharacterToTheChosenStop()
        {
            var p = World("Rider");
            RideToHilltop(p);
            // Without a ticket the ride is refused and the character stays on School Grounds.
            p.Until("ChatPeek", "You need a bus ticket.");
            Assert.Contains("School Grounds", p.Screen("RanHudMobile"));

            FinishErrand(p);
            p.Do("key T");
            p.Do("frames 30");
            // The ticket is the third good, at 50: 1,000 − 50 = 950.
            Buy(p, "BuyCell_2", "950 Gold");
            RideToHilltop(p);
            p.Until("RanHudMobile", "Hill Road");
            // Arrival puts the player at x 0, z 120 on Hill Road.
            p.Until("Player", s => s.StartsWith("Player  at (0, ") && s.Contains(", 120)"));
        }

        /// <summary>Walks ahead a stretch at a time until the gate's prompt names that map.</summary>
        static void WalkToGate(PlayerDriver p, string map)
        {
            // Each try holds W for 2 and waits 2.2 before checking the gate prompt. A thirteenth
            // try without the prompt fails the test and names where the player stands.
            for (int i = 0; ; i++)
            {
                p.Do("hold W 2");
                p.Do("wait 2.2");
                string prompt = p.Screen("GatePrompt");
                if (prompt != null && prompt.Contains(map + ": Move to the area.")) return;
                Assert.True(i < 12, $"no gate to {map} ahead; the player is {p.Screen("Player")?.Split('\n')[0]}");
            }
        }

        [Fact]
        public void Gates_WalkingIntoTheGateTakesTheCharacterToTheSecondMapAndBack()
        {
            var p = World("Walker");
            // A second driver joins as Talker, so each side can check what the other sees.
            var o = World("Talker");                                                           // another player, at the start
            // Walker must see Talker before leaving, so Talker's later absence shows that Walker
            // left.
            p.Until("RemotePlayer_*_Talker", "Talker");
            WalkToGate(p, "Hill Road");
            p.Do("click GatePrompt/Move");
            p.Until("RanHudMobile", "Hill Road");
            // The second map's own NPC shows at x −120.
            p.Until("Mob_2000114_crow114", "at (-120, ");
            Assert.Null(p.Screen("Mob_2000110_crow110"));
            Assert.Null(p.Screen("Mob_5001_crow100"));                                         // nor the start map's mobs
            Assert.Null(p.Screen("RemotePlayer_*_Talker"));                                    // nor its players, who see him go
            // Talker's view must lose Walker as well.
            o.Until("Player", _ => o.Screen("RemotePlayer_*_Walker") == null);

            WalkToGate(p, "School Grounds");
            p.Do("click GatePrompt/Move");
            p.Until("RanHudMobile", "School Grounds");
            // Coming back from Hill Road places the player at x 0, z 200 on School Grounds, and
            // both players see each other again.
            p.Until("Player", s => s.StartsWith("Player  at (0, ") && s.Contains(", 200)"));
            p.Until("Mob_2000110_crow110", "at (-330, ");
            p.Until("RemotePlayer_*_Talker", "Talker");
            o.Until("RemotePlayer_*_Walker", "Walker");
        }

        /// <summary>Uses the item in that bag cell from the inventory window's detail pane (its first button).</summary>
        static void UseFromBag(PlayerDriver p, string cell, string name)
        {
            p.Do("key I");
            p.Until("RanInventoryWindow", "invView");
            p.Do("click RanInventoryWindow/Frame/Body/Right/invView/Content/" + cell);
            // The detail pane naming the item proves the right cell was chosen before its first
            // button is used.
            p.Until("RanInventoryWindow/Frame/Body/Detail", $"Name  text=\"{name}\"");
            p.Do("click RanInventoryWindow/Frame/Body/Detail/DetailBtn0");
        }

        [Fact]
        public void Transport_TaxiToAStationOfTheSecondMap_TeleportToTheStart_RecallBack()
        {
            const string Shop = "RanNpcShopWindow/Frame/Body/";
            var p = World("Traveller");
            FinishErrand(p);
            p.Do("key T");
            p.Do("frames 30");
            p.TapUntil(Trader, Talk, "Show me your goods");
            p.Do("click " + FirstRow);
            p.Until("RanNpcShopWindow", "BuyCell_5");
            // Three goods at 100 each: 1,000 → 900 → 800 → 700. They fill cells Bought, Bought + 1
            // and Bought + 2 in that order.
            foreach (var (cell, left) in new[] { ("BuyCell_3", "900 Gold"), ("BuyCell_4", "800 Gold"), ("BuyCell_5", "700 Gold") })
            {
                p.Do("click " + Shop + "Grid/GridContent/" + cell);
                p.Do("click " + Shop + "DetailPane/ActionBtn");
                p.Until(Shop + "DetailPane/Money", left);
            }
            p.Do("click " + Shop + "DetailPane/CloseBtn");

            UseFromBag(p, "Cell" + Bought, "Taxi Pass");
            p.Until("RanTaxiWindow", "Row1");
            p.Do("click RanTaxiWindow/Frame/Body/Left/Row1");
            // The fare to Ridge Path is 210, which the final 490 confirms: 700 − 210.
            Assert.Contains("Ridge Path   210", p.Until("RanTaxiWindow/Frame/Body/Right", "Ridge Path"));
            p.Do("click RanTaxiWindow/Frame/Body/Right/Row0");
            p.Do("frames 5");
            p.Do("click RanTaxiWindow/Frame/Body/Footer/Go");
            p.Until("RanHudMobile", "Hill Road");
            // The taxi puts the player at x −60, z 200 on Hill Road.
            p.Until("Player", s => s.StartsWith("Player  at (-60, ") && s.Contains(", 200)"));

            UseFromBag(p, "Cell" + (Bought + 1), "Waypoint Card");
            p.Until("RanHudMobile", "School Grounds");
            // The Waypoint Card takes the player to the start map's origin.
            p.Until("Player", s => s.StartsWith("Player  at (0, 0, 0)"));

            // The Return Scroll brings the player back to where the Waypoint Card was used.
            UseFromBag(p, "Cell" + (Bought + 2), "Return Scroll");
            p.Until("RanHudMobile", "Hill Road");
            p.Until("Player", s => s.StartsWith("Player  at (-60, ") && s.Contains(", 200)"));
            p.Do("key I");
            // 490 is left after the 210 taxi fare.
            Assert.Contains("Value  text=\"490\"", p.Until("RanInventoryWindow/Frame/Body/Right/Money", "Value"));
        }
    

        // ---- the service NPCs (Session.NpcServices.cs): the healer, the warden, the smith and the merchant ----

        const string Healer = "Mob_2000119_crow119", Warden = "Mob_2000120_crow120", Smith = "Mob_2000121_crow121", Merchant = "Mob_2000122_crow122";
        /// <summary>
        /// The HP bar's path; its dump shows current and maximum HP, as in "100/100".
        /// </summary>
        const string Hp = "Layout_vitals/Vitals/HPGroove";

        /// <summary>Taps the NPC until its talk shows that greeting and picks its choice of that index.</summary>
        static void Choose(PlayerDriver p, string npc, string greeting, int row)
        {
            p.TapUntil(npc, Talk, greeting);
            // The choice is picked by index, and ten frames follow so it can take effect.
            p.Do($"click {FirstRow}#{row}");
            p.Do("frames 10");
        }

        /// <summary>Closes the talk where a refusal or a prompt left it open.</summary>
        static void TalkDone(PlayerDriver p)
        {
            // Some choices close the talk themselves, so the talk is closed only if it is still
            // there.
            if (p.Screen(Talk) != null) CloseTalk(p);
        }

        /// <summary>Buys count of the good in that cell of the merchant's shop (its "Shop" row), the money left shown there.</summary>
        static void BuyAtMerchant(PlayerDriver p, string cell, int count, string moneyLeft)
        {
            const string Pane = "RanNpcShopWindow/Frame/Body/DetailPane";
            // The shop is opened only when it is not already showing, so several purchases share
            // one visit.
            if (p.Screen("RanNpcShopWindow") == null)
            {
                p.TapUntil(Merchant, Talk, "Goods by the tab");
                // Row 0 of the merchant's talk must be its Shop choice.
                Assert.Contains("Label  text=\"Shop\"", p.Screen(FirstRow + "#0"));
                p.Do("click " + FirstRow + "#0");
                p.Until("RanNpcShopWindow", "BuyCell_5");
            }
            p.Do("click RanNpcShopWindow/Frame/Body/Grid/GridContent/" + cell);
            // Reads the quantity from the quoted digits in QtyBtn's dump and clicks Plus or Minus
            // once per pass until it equals count. After buying 4 dust, asking for 1 takes three
            // Minus clicks.
            for (int q; (q = int.Parse(System.Text.RegularExpressions.Regex.Match(p.Screen(Pane + "/QtyBtn"), "\"(\\d+)\"").Groups[1].Value)) != count;)
                p.Do("click " + Pane + (q < count ? "/Plus" : "/Minus"));                     // the pane keeps the last count
            p.Do("click " + Pane + "/ActionBtn");
            // The money shown after the purchase must read moneyLeft.
            p.Until(Pane + "/Money", moneyLeft);
        }

        [Fact]
        public void HealerAndWarden_RefusedAsTheyCheck_ThenCureStartPointTradeBuffsResetHireAndTheClubsTaxAndLocker()
        {
            var p = World("Patient");
            Choose(p, Healer, "Rest a moment", 0);                                              // cure at full HP: nothing to do
            p.Until("ChatPeek", "There is nothing for it to restore.");
            TalkDone(p);
            p.Do("tap Mob_5003_crow101");                                                       // a boar's blows: it outlives its first
            // HP falls below full once the boar hits.
            p.Until(Hp, s => !s.Contains("100/100"));
            // Waits for the game server's output to show a drop line naming this character before
            // the healer is asked again.
            m_game.Server.WaitFor("drop \\d+ \\(100/\\d\\) for 'Patient'", 40);
            Choose(p, Healer, "Rest a moment", 0);
            // Now the cure has something to restore and brings HP back to 100/100.
            p.Until(Hp, "100/100");
            // Row 1 sets the start point here; the return scroll at the end of the test uses it.
            Choose(p, Healer, "Rest a moment", 1);
            p.Until("ChatPeek", "Your start point is set here.");
            Choose(p, Healer, "Rest a moment", 2);                                              // no ember dust to trade
            p.Until("ChatPeek", "You do not have the items for this exchange.");
            TalkDone(p);
            // Row 4, the blessings, is refused for lack of money before the errand is done.
            Choose(p, Healer, "Rest a moment", 4);
            p.Until("ChatPeek", "Not enough money for the buff.");

            Choose(p, Warden, "I keep the rolls", 0);                                           // no tonic
            // Row 0 of the warden opens a prompt, and Ok is refused because the bag holds no
            // tonic.
            p.Until("RanEventPromptWindow", "รีเซ็ตสถานะและสกิล");
            p.Do("click RanEventPromptWindow/Frame/Body/Ok");
            p.Until("NoticePill", "ไม่มีไอเทมรีเซ็ตแบบเต็มกองในกระเป๋า");
            TalkDone(p);
            Choose(p, Warden, "I keep the rolls", 1);                                           // no club of hers
            // Row 1 takes a tax rate in a field; with no club, it is refused.
            p.Do("type RanClubWarTaxWindow/Frame/Body/Field 4.5");
            p.Do("click RanClubWarTaxWindow/Frame/Body/Ok");
            p.Until("ChatPeek", "Your club does not hold this area.");
            TalkDone(p);
            Choose(p, Warden, "I keep the rolls", 3);                                           // a brute: above her level
            p.Until("ChatPeek", "Its level is too high for you.");
            // Row 2 hires a summon whose name appears in its HUD.
            Choose(p, Warden, "I keep the rolls", 2);
            p.Until("HireSummonHud", "Meadow Slime");

            FinishErrand(p);
            p.Do("key T");
            p.Do("frames 30");
            // 1,000 − 4 × 30 = 880 for the dust, then 200 for the tonic, then 30 for the card.
            BuyAtMerchant(p, "BuyCell_2", 4, "880 Gold");                                       // four ember dust
            BuyAtMerchant(p, "BuyCell_3", 1, "680 Gold");                                       // the tonic
            BuyAtMerchant(p, "BuyCell_6", 1, "650 Gold");                                       // a buff card
            p.Do("click RanNpcShopWindow/Frame/Body/DetailPane/CloseBtn");
            p.Do("frames 30");
            // With the dust in the bag, the exchange at row 2 now goes through.
            Choose(p, Healer, "Rest a moment", 2);
            p.Until("ChatPeek", "The exchange is done.");
            Choose(p, Healer, "Rest a moment", 4);                                              // every blessing: three buffs
            p.Until("NoticePill", "The buff is on you.");
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(p.Until("RanBuffBar", "Unit"), "\\bUnit\\b").Count);
            Choose(p, Healer, "Rest a moment", 3);                                              // the first blessing again: its own
            p.Do("key I");                                                                      // slot renewed, once it is paid for
            // After the paid blessings the bag holds 250, and the buff count stays at three.
            p.Until("RanInventoryWindow/Frame/Body/Right/Money", "Value  text=\"250\"");
            p.Do("key I");
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(p.Screen("RanBuffBar"), "\\bUnit\\b").Count);
            UseFromBag(p, "Cell" + (Bought + 2), "Vigour Card");                                // the card after them: a fourth beside them
            p.Do("key I");
            p.Until("RanBuffBar", s => System.Text.RegularExpressions.Regex.Matches(s, "\\bUnit\\b").Count == 4);
            p.Do("press RanBuffBar/Unit#3 1");                                                  // its icon held: asked, Yes, it is gone
            p.Until("RanBuffCancelWindow", "Cancel Vigour?");
            p.Do("click RanBuffCancelWindow/Frame/Body/Yes");
            p.Until("RanBuffBar", s => System.Text.RegularExpressions.Regex.Matches(s, "\\bUnit\\b").Count == 3);

            p.Do("key C");                                                                      // a stat point placed
            p.Until("RanStatusWindow", "PointValue  text=\"3\"");
            // StatPlus0 adds a point, Apply asks for confirmation and Yes confirms, so three
            // points become two.
            p.Do("click StatPlus0");
            p.Do("click StatApply");
            p.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            p.Until("RanStatusWindow", "PointValue  text=\"2\"");
            p.Do("key C");
            p.Do("key K");                                                                      // a skill learned
            p.Until("SkillWindow", "Palm Strike");
            // One step up on the first skill, confirmed the same way, leaves two skill points.
            p.Do("click Skill_0_0/Steps/Up");
            p.Do("click SkillConfirm");
            p.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            p.Until("SkillWindow", "PointsValue  text=\"2\"");
            p.Do("click SkillWindow/TitleBar/Close");
            // With the tonic now in the bag, the reset that was refused before goes through, and
            // its notice follows.
            Choose(p, Warden, "I keep the rolls", 0);
            p.Do("click RanEventPromptWindow/Frame/Body/Ok");
            p.Until("NoticePill", "คืนแต้มสถานะ 1 และแต้มสกิล 1");
            TalkDone(p);

            MakeClubHere(p, "Menders");                                                         // her club: its master, but the club war's area is no club's
            // She is now a club master, yet the tax at row 1 is still refused, this time through a
            // notice.
            Choose(p, Warden, "I keep the rolls", 1);
            p.Do("type RanClubWarTaxWindow/Frame/Body/Field 4.5");
            p.Do("click RanClubWarTaxWindow/Frame/Body/Ok");
            p.Until("NoticePill", "Your club does not hold this area.");
            TalkDone(p);
            const string Locker = "RanClubWindow/Frame/Body/LockerPane";
            // The clerk's choice at index 1 opens the club locker.
            p.TapUntil("Mob_2000117_crow117", Talk, "Open the club locker");
            p.Do("click " + FirstRow + "#1");
            p.Until(Locker, "Deposit");
            p.Do("click " + Locker + "/Deposit");
            // Deposit lists bag items to choose from; clicking the listed item moves one ember
            // dust in.
            p.Until("SheetCatcher", "Ember Dust x1");
            p.Do("click Item");
            p.Until(Locker, "Ember Dust x1");
            p.Do("click RanClubWindow/Frame/Close");
            // Reopened, the locker still lists the dust.
            p.TapUntil("Mob_2000117_crow117", Talk, "Open the club locker");                   // kept: it is there again
            p.Do("click " + FirstRow + "#1");
            string kept = p.Until(Locker, "Ember Dust x1");
            // The dust's cell name, with its number, is taken from the dump and clicked, which
            // withdraws it.
            p.Do("click " + Locker + "/" + System.Text.RegularExpressions.Regex.Match(kept, "Item\\d+").Value);
            p.Until(Locker, s => !s.Contains("Ember Dust"));
            p.Do("click RanClubWindow/Frame/Close");

            // The Buy leaves 150 in the bag, and the scroll lands at bag cell Bought + 1.
            Buy(p, "BuyCell_5", "150 Gold");                                                    // a return scroll: to the healer's start point
            UseFromBag(p, "Cell" + (Bought + 1), "Return Scroll");
            // Using the scroll returns the character to the start point set at the healer, at
            // ground (230, 0).
            p.Until("Player", s => PlayerDriver.Ground(s) == (230f, 0f));
        }

        /// <summary>Founds a club of that name at the clerk.</summary>
        static void MakeClubHere(PlayerDriver p, string name)
        {
            // The clerk's first choice opens the club-founding window, where the name is typed.
            p.TapUntil("Mob_2000117_crow117", Talk, "Found a club");
            p.Do("click " + FirstRow);
            p.Until("RanClubMakeWindow", "Name the club you want to found");
            p.Do("type RanClubMakeWindow/Frame/Body/Field " + name);
            p.Do("click RanClubMakeWindow/Frame/Body/Ok");
            // The chat reports the new club by its name.
            p.Until("ChatPeek", $"The club {name} is founded");
        }
    

        [Fact]
        public void MerchantAndSmith_ExchangeGoodRebuySuppliesShopExSwapsContributionShopChaosMachine_ThenTheLockersDrugAndBook()
        {
            const string Shop = "RanNpcShopWindow/Frame/Body", Pane = Shop + "/DetailPane", Cells = Shop + "/Grid/GridContent/";
            var p = World("Haggler");
            FinishErrand(p);
            p.Do("key T");
            p.Do("frames 30");
            BuyAtMerchant(p, "BuyCell_5", 1, "1,000 Gold");                                      // the key for two ember dust: none yet
            p.Until("NoticePill", "You do not have the items for this exchange.");
            BuyAtMerchant(p, "BuyCell_2", 4, "880 Gold");
            // With four dust in the bag, the key is exchanged and no gold is spent.
            BuyAtMerchant(p, "BuyCell_5", 1, "880 Gold");
            p.Until("NoticePill", "Exchanged for Brass Key.");
            BuyAtMerchant(p, "BuyCell_0", 1, "840 Gold");                                       // a draught: supplies
            p.Do("click " + Shop + "/Tab3");
            p.Until(Shop + "/Grid", "SellCell_" + (Bought + 2));
            // The draught sits at cell Bought + 2 in the sell grid and sells for 10: 840 → 850.
            p.Do("click " + Cells + "SellCell_" + (Bought + 2));
            Assert.Contains("Name  text=\"Mend Draught\"", p.Screen(Pane));
            p.Do("click " + Pane + "/ActionBtn");
            p.Until(Pane + "/Money", "850 Gold");
            p.Do("click " + Shop + "/Tab4");
            // Supplies are hidden from the rebuy list until the toggle is ticked; then the draught
            // appears at its price of 10.
            p.Until(Shop, "[  ] Supplies too");
            Assert.DoesNotContain("RebuyCell_0", p.Screen(Shop + "/Grid"));
            p.Do("click " + Shop + "/FilterRow/UsableToggle");
            Assert.Contains("Price  text=\"10\"", p.Until(Shop + "/Grid", "RebuyCell_0"));
            p.Do("click " + Cells + "RebuyCell_0");
            p.Do("click " + Pane + "/ActionBtn");
            // Buying it back returns the money to 840.
            p.Until(Pane + "/Money", "840 Gold");
            p.Do("click " + Pane + "/CloseBtn");
            p.Do("frames 30");

            const string Ex = "Ep1NpcShopExWindow/Frame/Body", Swap = "Ep1ItemExchangeWindow/Frame/Body", Contri = "Ep7ContributionShopWindow/Frame/Body";
            // Choice 1 opens the exchange shop. Each Rope Coil costs 80 and each purchase is
            // confirmed: 840 → 760 → 680.
            Choose(p, Merchant, "Goods by the tab", 1);
            p.Until(Ex, "Rope Coil");
            for (int i = 0; i < 2; i++)
            {
                p.Do("click " + Ex + "/List/Content/Row1/Btn_buy");
                p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
                p.Until(Ex + "/Header", i == 0 ? "เงิน 760" : "เงิน 680");
            }
            p.Do("click Ep1NpcShopExWindow/Frame/Close");
            Choose(p, Merchant, "Goods by the tab", 2);
            // Choice 2 lists trades, with each needed item counted as held/needed.
            p.Until(Swap, "Rope Coil 2/2");
            p.Do("click " + Swap + "/List/Content/Row1/Btn_trade");                            // the blade needs a ribbon too
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until("NoticePill", "You do not have the items for this exchange.");
            // Row 0 trades for a ribbon, after which the blade at row 1 takes both coils.
            p.Do("click " + Swap + "/List/Content/Row0/Btn_trade");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until(Swap, "Merchant Ribbon 1/1");
            p.Do("click " + Swap + "/List/Content/Row1/Btn_trade");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until(Swap, "Rope Coil 0/2");
            p.Do("click Ep1ItemExchangeWindow/Frame/Close");
            Choose(p, Merchant, "Goods by the tab", 3);
            // Choice 3 shows 500 contribution. Row 1 asks for more than that, while row 0 is paid
            // in money: 680 → 530.
            p.Until(Contri, "C: 500 / G: 0");
            p.Do("click " + Contri + "/List/Content/Row1/Btn_buy");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until("NoticePill", "Not enough contribution points.");
            p.Do("click " + Contri + "/List/Content/Row0/Btn_buy");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until(Contri + "/Header", "เงิน 530");
            p.Do("click Ep7ContributionShopWindow/Frame/Close");

            // The smith's rows 0 and 1 open the rebuild and production windows, which are only
            // checked and closed.
            Choose(p, Smith, "Bring me steel", 0);
            p.Until("Ep1RebuildWindow", "Btn_rebuild");
            p.Do("click Ep1RebuildWindow/Frame/Close");
            Choose(p, Smith, "Bring me steel", 1);
            p.Until("RanProductWindow", "Iron Bar");
            p.Do("click RanProductWindow/Frame/Close");
            // 530 → 430 → 330, then two dust at 30 each leave 270.
            BuyAtMerchant(p, "BuyCell_1", 1, "430 Gold");                                       // a dull blade
            BuyAtMerchant(p, "BuyCell_4", 1, "330 Gold");                                       // a primer
            BuyAtMerchant(p, "BuyCell_2", 2, "270 Gold");
            p.Do("click " + Pane + "/CloseBtn");
            const string Chaos = "Ep7ChaosMachineWindow/Frame/Body";
            Choose(p, Smith, "Bring me steel", 2);
            p.Until(Chaos, "ใส่ไอเทม");
            // Ok with nothing put in is refused.
            p.Do("click " + Chaos + "/Footer/Btn_ok");                                         // nothing put in
            p.Until("NoticePill", "That item cannot go in the machine.");
            // Row 0's pick opens a list of bag items, and its first row is clicked twice before
            // the machine shows its ready text.
            p.Do("click " + Chaos + "/List/Content/Row0/Btn_pick");
            p.Until("Ep1ChoiceWindow", "Dull Blade");
            p.Do("click Ep1ChoiceWindow/Frame/Body/List/Content/Row0");
            p.Do("click Ep1ChoiceWindow/Frame/Body/List/Content/Row0");
            p.Until(Chaos, "วัตถุดิบครบแล้ว");
            p.Do("click " + Chaos + "/Footer/Btn_ok");
            // Either outcome of the mix passes. The mix charges 200: 270 → 70.
            Assert.Matches("The mix (worked|failed)\\.", p.Until("NoticePill", "The mix"));
            p.Until(Chaos + "/Header", "เงิน 70");
            p.Do("click Ep7ChaosMachineWindow/Frame/Close");

            const string Box = "RanStorageWindow/Frame/Body", Bag = Box + "/Right/storebagView/Content/";
            OpenLocker(p);                                                                      // the draught and the primer into the locker, used there
            // The draught at cell Bought + 2 and the primer at Bought + 5 are ticked and saved
            // together.
            p.Do("click " + Bag + "Cell" + (Bought + 2));
            p.Do("click " + Bag + "Cell" + (Bought + 5));
            p.Do("click " + Box + "/Right/SaveItems");
            p.Until(Box + "/Left", "Cell1");
            foreach (var cell in new[] { "Cell1", "Cell0" })                                   // the last first: the other is Cell0 before and after the answer
            {
                Pick(p, Box + "/Left/" + cell, Box + "/Left/DrawItems", "ถอนของ (1)");           // picked once the deposit's answer has listed it
                p.Do("click " + Box + "/Left/UseItem");
                p.Until(Box + "/Left/DrawItems", s => !s.Contains("(1)"));                      // the used one unpicked, shown at the next redraw
            }
            p.Do("click RanStorageWindow/Frame/Close");
            p.Do("key K");
            // The skill window shows SetSlot once the items have been used from the locker.
            p.Until("SkillWindow", "SetSlot");
        }
    }
}
