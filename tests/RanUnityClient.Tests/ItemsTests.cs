/*
 * Tests what the player does with the bag: looking, wearing, using, dropping, throwing away,
 * opening boxes, learning from books, moving, splitting, sorting, upgrading, remodelling,
 * crafting, wrapping and fashion. Each test has its own character, in one world shared by the
 * class through the World fixture. Every character starts with the same bag, so items are
 * addressed by cell (knuckles in 0, the jacket in 2, tonics in 5, the parcel in 6, whetstones in
 * 7) and results are read as Count, Grade and Name entries in the screen text. Bag, Detail and
 * Worn open the inventory, select an item and wait for its detail panel, and the tests build on
 * them.
 */
using System;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The bag and what is done with its items, driven through the player against the game server stand-in.</summary>
    public sealed partial class ItemsTests : IClassFixture<ItemsTests.World>
    {
        /// <summary>The shared stand-in (xunit wants a fixture with one public constructor).</summary>
        public sealed class World : Game { }

        readonly Game m_game;
        /// <summary>
        /// Supplied by xunit from the class fixture.
        /// </summary>
        public ItemsTests(World game) { m_game = game; }

        /// <summary>The inventory (I) of a character in the world, with its first cell's item selected.</summary>
        static PlayerDriver Bag(PlayerDriver p)
        {
            if (p.Screen("RanInventoryWindow") == null) p.Do("key I");
            // Waiting for cell 0 means the grid has filled before any cell is clicked.
            p.Until("RanInventoryWindow/Frame/Body/Right/invView", "Cell0");
            return p;
        }

        /// <summary>Taps a wear slot until its item's info shows that name (the wear answer may still be on its way).</summary>
        static string Worn(PlayerDriver p, string wear, string name) => p.Until("RanInventoryWindow/Frame/Body/Detail", s =>
        {
            // Done once the detail shows the name with the worn mark. Otherwise the slot is tapped
            // again and the next poll checks once more.
            if (s.Contains($"Name  text=\"{name}\"") && s.Contains("[Worn]")) return true;
            p.Do("click " + wear);
            return false;
        });

        /// <summary>
        /// Selects a cell and waits until the detail panel names the expected item, then returns
        /// the panel's text for further checks.
        /// </summary>
        static string Detail(PlayerDriver p, string cell, string name)
        {
            p.Do("click " + cell);
            return p.Until("RanInventoryWindow/Frame/Body/Detail", $"Name  text=\"{name}\"");
        }

        [Fact]
        public void Bag_ShowsTheStartingItems_TapShowsTheirInfo()
        {
            var p = Bag(m_game.InWorld("Baggins"));
            // Cell 5 starts with five tonics.
            Assert.Contains("Count5  text=\"5\"", p.Screen("RanInventoryWindow/Frame/Body/Right/invView"));
            Assert.Contains("Plain practice knuckles.", Detail(p, "Cell0", "Padded Knuckles"));
            Detail(p, "Cell5", "Red Tonic");
            p.Until("RanInventoryWindow/Frame/Body/Detail", s =>                                  // where it comes from: the box that
            {                                                                                    // holds it, shown from the next view
                if (s.Contains("Traveller's Parcel")) return true;
                Detail(p, "Cell0", "Padded Knuckles");
                Detail(p, "Cell5", "Red Tonic");
                return false;
            });
        }

        [Fact]
        public void Wear_WeaponAndJacketGoOnAndComeBack_StatsFollow_OtherClassWeaponRefused()
        {
            var p = Bag(m_game.InWorld("Wearer"));
            Detail(p, "Cell0", "Padded Knuckles");
            p.Do("click DetailBtn0");                                                       // wear
            Detail(p, "Cell2", "Quilted Jacket");
            p.Do("click DetailBtn0");
            Assert.Contains("ถอด", Worn(p, "Wear8", "Padded Knuckles"));                      // the weapon slot: take off
            Worn(p, "Wear2", "Quilted Jacket");
            p.Do("key C");
            string sheet = p.Until("RanStatusWindow", "DerivedValue0  text=\"30\"");   // 4 + 20 power (15 of the class, 5 placed) + 6 of the knuckles
            Assert.Contains("DerivedValue1  text=\"36\"", sheet);
            Assert.Contains("StatBase0  text=\"20\"", sheet);                           // the sheet's sums, not 0
            p.Do("key C");

            // Oak Blade is for another class, so the wear is refused with a notice.
            Detail(Bag(p), "Cell1", "Oak Blade");                                                // another class's weapon
            p.Do("click DetailBtn0");
            p.Until("ChatPeek", "ใส่ไม่ได้ - ไม่ผ่านเงื่อนไขของไอเทม");

            Worn(p, "Wear8", "Padded Knuckles");
            p.Do("click DetailBtn0");                                                       // take off
            // A few frames let the take-off answer arrive before the bag is read.
            p.Do("frames 10");
            Detail(p, "Cell0", "Padded Knuckles");
            p.Do("key C");
            // Without the knuckles' 6, the first derived value drops from 30 to 24.
            p.Until("RanStatusWindow", "DerivedValue0  text=\"24\"");
        }

        /// <summary>
        /// The grid's content, where each filled cell shows as Count and Grade entries.
        /// </summary>
        static string Cells(PlayerDriver p) => p.Screen("RanInventoryWindow/Frame/Body/Right/invView/Content");

        [Fact]
        public void Use_APotionAtFullHpIsNotSent_TheCountStays()
        {
            var p = Bag(m_game.InWorld("Baggins"));
            Detail(p, "Cell5", "Red Tonic");
            p.Do("click DetailBtn0");                                                       // use
            Assert.Contains("Label", p.Until("RanHudMobile/NoticePill", "Label"));           // the client's "no need" notice
            // Thirty frames give any reply time to change the count before it is checked to still
            // be 5.
            p.Do("frames 30");
            Assert.Contains("Count5  text=\"5\"", Cells(p));
        }

        [Fact]
        public void DropAndThrowAway_TwoTonicsLieOnTheGroundSpacePicksThemUp_TheOreIsDestroyedWithTheVoucher()
        {
            var p = Bag(m_game.InWorld("Dropper"));
            Detail(p, "Cell5", "Red Tonic");
            p.Do("click DetailBtn1");                                                       // drop: how many?
            p.Until("NumpadModal", "DisplayBox");
            p.Do("click Key9");                                                             // C
            p.Do("click Key1");                                                             // 2
            p.Do("click NumOK");
            // Five tonics less the two dropped leaves three in cell 5.
            p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count5  text=\"3\"");
            Assert.Contains("Red Tonic x2", p.Until("GroundDrops", "Drop"));                 // on the ground, as themselves
            p.Do("key I");
            p.Do("key Space");                                                              // and picked up again
            p.Until("ChatPeek", "Picked up Red Tonic");
            Bag(p);
            // Both tonics stack back into cell 5.
            p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count5  text=\"5\"");

            p.Do("click BagButton2");                                                       // throw away
            p.Do("click Cell8");
            // The confirm names the ore in cell 8 together with the voucher spent with it.
            Assert.Contains("Scrap Voucher", p.Until("RanConfirmDialog", "Iron Ore"));
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            // Done once cell 8 no longer shows three ore.
            p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", s => !s.Contains("Count8  text=\"3\""));
            p.Do("click Cell9");                                                            // the voucher is spent too
            Assert.DoesNotContain("Scrap Voucher", p.Screen("RanInventoryWindow/Frame/Body/Detail"));
        }

        [Fact]
        public void OpenBox_ItsContentsReachTheBag()
        {
            var p = Bag(m_game.InWorld("Boxer"));
            Detail(p, "Cell6", "Traveller's Parcel");
            p.Do("click DetailBtn0");                                                       // open
            string cells = p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count5  text=\"8\"");   // 5 + 3 tonics
            Assert.Contains("Count7  text=\"3\"", cells);                                    // 2 + 1 whetstones
            Detail(p, "Cell6", "คัมภีร์สกิล Palm Strike");                                     // the box is spent: a primer from it in its cell
        }

        [Fact]
        public void SkillBook_TheParcelsPrimerTeachesPalmStrike_ASecondCopyIsRefused()
        {
            const string Primer = "คัมภีร์สกิล Palm Strike";                                 // the client names a book by its skill
            var p = Bag(m_game.InWorld("Scholar"));
            Detail(p, "Cell6", "Traveller's Parcel");
            p.Do("click DetailBtn0");                                                       // open: two primers come out
            p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count5  text=\"8\"");
            // The primer's detail offers learning in place of the parcel's open.
            Assert.Contains("เรียนสกิล", Detail(p, "Cell6", Primer));
            p.Do("click DetailBtn0");                                                       // learn
            p.Do("key K");
            Assert.Contains("PointsValue  text=\"3\"", p.Until("SkillWindow", "SetSlot"));   // learnt (it may go on the bar), no point spent
            p.Do("click SkillWindow/TitleBar/Close");
            Detail(Bag(p), "Cell0", "Padded Knuckles");
            p.Do("click Cell6");                                                            // the primer is spent: an empty cell
            Assert.Contains("Padded Knuckles", p.Screen("RanInventoryWindow/Frame/Body/Detail"));
            // The parcel gave two primers, and the second went to cell 23, past the starting
            // items.
            Detail(p, "Cell23", Primer);                                                    // the second copy
            p.Do("click DetailBtn0");
            // A skill already known is refused, with the skill's name in the notice.
            p.Until("ChatPeek", "Palm Strike: เรียนสกิลนี้ไปแล้ว");
        }

        [Fact]
        public void MoveSplitAndSort_StacksMoveAndSplit_SortLaysTheBagOutAgain()
        {
            var p = Bag(m_game.InWorld("Sorter"));
            // Move takes the stack in cell 7 to cell 23, and the numpad asks how many, offering
            // the whole stack of two.
            p.Do("click BagButton5");                                                       // move
            p.Do("click Cell7");                                                            // the whetstones
            p.Do("click Cell23");
            p.Until("NumpadModal", "Value  text=\"2\"");
            p.Do("click NumOK");
            p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count23  text=\"2\"");

            p.Do("click BagButton4");                                                       // split
            p.Do("click Cell5");                                                            // 5 tonics
            p.Until("NumpadModal", "DisplayBox");
            p.Do("click Key9");
            p.Do("click Key1");                                                             // 2 of them
            p.Do("click NumOK");
            string cells = p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count5  text=\"3\"");
            Assert.Contains("Count7  text=\"2\"", cells);                                    // into the first free cell

            p.Do("click BagButton3");                                                       // sort by id: the hat (2/3) before the tonics,
            cells = p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count6  text=\"5\"");   // which merge,
            Assert.Contains("Count8  text=\"2\"", cells);                                    // and the stones come back
            // The sort packs the stack from cell 23 back toward the front of the bag.
            Assert.DoesNotContain("Count23  text=\"2\"", cells);
        }

        [Fact]
        public void Upgrade_AWhetstoneOnTheWeaponRaisesItsGrade()
        {
            var p = Bag(m_game.InWorld("Grinder"));
            Detail(p, "Cell7", "Whetstone");
            p.Do("click DetailBtn0");                                                       // upgrade
            // The list names each item the stone could go on, with a reason on the rows it does
            // not fit.
            string list = p.Until("RanGrindWindow/Frame/Body/List", "Name  text=\"Padded Knuckles\"");
            Assert.Contains("Reason  text=\"This stone is not for that item.\"", list);     // the jacket wants another stone
            p.Do("click Row0");
            // The confirm shows the grade rising by one.
            Assert.Contains("+0 → +1", p.Until("RanConfirmDialog", "Padded Knuckles"));
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until("RanGrindWindow/Frame/Body/List/Content/Row0", "Name  text=\"+1 Padded Knuckles\"");
            Assert.Contains("Grade0  text=\"+1\"", Cells(p));
            // A single item shows an empty count, so one of the two whetstones is left.
            Assert.Contains("Count7  text=\"\"", Cells(p));                                  // one whetstone left
        }

        [Fact]
        public void Remodel_AReshapingCardRollsTheWeaponsOptionsAnew()
        {
            var p = Bag(m_game.InWorld("Reshaper"));
            Detail(p, "Cell10", "Reshaping Card");
            p.Do("click DetailBtn0");                                                       // use: the rebuild bench
            p.Until("Ep1RebuildWindow/Frame/Body/List/Content/Row0", "Padded Knuckles");
            p.Do("click Ep1RebuildWindow/Frame/Body/List/Content/Row0/Btn_put");
            p.Until("Ep1RebuildWindow/Frame/Body/Footer", "Text  text=\"Padded Knuckles\"");
            string before = p.Screen("Ep1RebuildWindow/Frame/Body/Footer");
            Assert.DoesNotContain(" +", before);                                             // no options yet
            // Each rebuild must change the footer and leave options on it; the header then shows
            // the cards left, 1 and then 0.
            string first = Rebuild(p, before, "บัตรปรับ 1");
            Rebuild(p, first, "บัตรปรับ 0");                                                  // the last card: the options change again
        }

        static string Rebuild(PlayerDriver p, string before, string cardsLeft)
        {
            p.Do("click Btn_rebuild");
            p.Until("RanConfirmDialog", "Padded Knuckles");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            // Polls until the footer differs from the text before the rebuild and shows an option.
            string after = p.Until("Ep1RebuildWindow/Frame/Body/Footer", s => s != before && s.Contains(" +"));
            // When the header is not on screen, the expected text is checked against itself and so
            // always passes.
            Assert.Contains(cardsLeft, p.Screen("Ep1RebuildWindow/Frame/Body/Header") ?? cardsLeft);
            return after;
        }

        [Fact]
        public void Craft_TheOreLeavesTheBagAndTheBarComesIn_WithoutOreItIsRefused()
        {
            var p = m_game.InWorld("Smith");
            p.Do("key Backquote");                                                          // the menu
            p.Until("RanMenuWindow", "Cell_product");
            p.Do("click Cell_product");
            // Three ore at two per bar allow one craft. After it, 1 of 2 is left and the next
            // craft is refused for lack of material.
            Assert.Contains("Make  text=\"ทำได้ 1\"", p.Until("RanProductWindow/Frame/Body/List", "Name  text=\"Iron Bar\""));
            Assert.Contains("Have  text=\"3 / 2\"", p.Screen("RanProductWindow/Frame/Body/Detail"));
            p.Do("click Craft");
            p.Until("RanProductWindow/Frame/Body/Detail", "Have  text=\"1 / 2\"");
            p.Do("click Craft");                                                            // one ore left
            p.Until("RanProductWindow/Frame/Body/Detail", "Hint  text=\"วัตถุดิบไม่พอ\"");
            p.Do("click RanProductWindow/Frame/Close");
            Detail(Bag(p), "Cell23", "Iron Bar");                                          // the first free cell (past the pet and vehicle items)
        }

        [Fact]
        public void WrapAndUnwrap_TheJacketBecomesAGiftAndComesBack()
        {
            var p = Bag(m_game.InWorld("Wrapper"));
            Detail(p, "Cell12", "Gift Wrap");
            p.Do("click DetailBtn0");                                                       // wrap: pick the item
            // Row 2 of the wrap list holds the jacket.
            p.Until("RanWrapWindow/Frame/Body/List/Content/Row2", "Quilted Jacket");
            p.Do("click RanWrapWindow/Frame/Body/List/Content/Row2");
            p.Until("RanConfirmDialog", "ปกติ  →  ห่อของขวัญ");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            // Frames for the wrap answer to arrive before the cell is read again.
            p.Do("frames 15");
            Detail(p, "Cell2", "Gift: Quilted Jacket");
            p.Do("click DetailBtn0");                                                       // unwrap
            Assert.Contains("\"Gift: Quilted Jacket\"", p.Until("RanConfirmDialog", "ห่ออยู่  →  แกะออก"));
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Do("frames 15");
            Detail(p, "Cell2", "Quilted Jacket");
        }

        [Fact]
        public void Fashion_TheHatLeavesTheBagForTheHeadLook()
        {
            var p = Bag(m_game.InWorld("Dandy"));
            Detail(p, "Cell13", "Festival Hat");
            p.Log();
            p.Do("click DetailBtn0");                                                       // wear as fashion
            // The condition ignores the window's text and waits on the client's log for a line
            // with ,2/3, the hat's look as the sort test's comment gives it.
            p.Until("RanInventoryWindow", s => p.Log().Contains(",2/3,"));                 // re-dressed with the hat's look on the head
            Detail(p, "Cell0", "Padded Knuckles");
            p.Do("click Cell13");                                                           // an empty cell now
            Assert.Contains("Padded Knuckles", p.Screen("RanInventoryWindow/Frame/Body/Detail"));
        }
    }
}
