using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The cards that change the character (Session.ItemCards.cs), bought free at the trader and used from the bag.</summary>
    public sealed partial class ItemsTests
    {
        const string Trader = "Mob_2000111_crow111", TraderTalk = "RanNpcTalkWindow/Frame/Body", TraderShop = "RanNpcShopWindow/Frame/Body/";
        const string Choice = "Ep1ChoiceWindow/Frame/Body/List/Content/";

        /// <summary>Buys the trader's goods of those names, one each, in that order (found by their names, which a tap on a
        /// cell shows): they take the bag's first free cells, from 23 (14 starting items, then 9 pet and vehicle cells); the
        /// server has sold the last (its main, sub id) once this returns.</summary>
        void BuyCards(PlayerDriver p, string last, params string[] names)
        {
            if (p.Screen("RanRosterDiag") != null) p.Do("click RanRosterDiag/Panel/Close");
            p.TapUntil(Trader, TraderTalk, "Show me your goods");
            p.Do("click " + TraderTalk + "/Rows/Content/Row");
            var cellOf = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(p.Until("RanNpcShopWindow", "BuyCell_0"), "BuyCell_\\d+"))
            {
                p.Do($"click {TraderShop}Grid/GridContent/{m.Value}");
                cellOf[Regex.Match(p.Screen(TraderShop + "DetailPane/Name"), "text=\"(.*)\"").Groups[1].Value] = m.Value;
            }
            foreach (string name in names)
            {
                p.Do($"click {TraderShop}Grid/GridContent/{cellOf[name]}");
                p.Do($"click {TraderShop}DetailPane/ActionBtn");
            }
            m_game.Server.WaitFor($"bought \\({last}\\) x1");
            p.Do($"click {TraderShop}DetailPane/CloseBtn");
        }

        /// <summary>Uses the card in that bag cell from the item info.</summary>
        static void Use(PlayerDriver p, string cell, string name)
        {
            Detail(Bag(p), cell, name);
            p.Do("click DetailBtn0");
        }

        /// <summary>Picks a row of the card's choice window (a first tap selects, a second confirms).</summary>
        static void Pick(PlayerDriver p, string row)
        {
            p.Until(Choice, row);
            p.Do("click " + Choice + row);
            p.Do("click " + Choice + row);
        }

        /// <summary>Opens a second card's choice window until ROW carries MARK (the window is built from the card state the server sends), then closes it.</summary>
        static void Marked(PlayerDriver p, string cell, string name, string row, string mark)
        {
            for (int i = 0; ; i++)
            {
                Use(p, cell, name);
                bool marked = p.Until(Choice + row, "Text").Contains(mark);
                p.Do("click Ep1ChoiceWindow/Frame/Close");
                if (marked) return;
                Assert.True(i < 10, $"{row} of {name}'s choices never showed '{mark}'");
                p.Do("frames 30");
            }
        }

        /// <summary>The name of the list row whose dump holds that text.</summary>
        static string RowOf(string list, string text)
        {
            string row = null;
            foreach (string line in list.Split('\n'))
            {
                var m = Regex.Match(line, "^\\s*(Row\\d+)");
                if (m.Success) row = m.Groups[1].Value;
                if (line.Contains(text)) return row;
            }
            return null;
        }

        /// <summary>Moves the Festival Hat (cell 13) onto the Straw Cap (cell 32) in the bag and confirms: the costume goes on.</summary>
        static void PutOnCap(PlayerDriver p)
        {
            Bag(p).Do("click BagButton5");                                                          // move
            p.Do("click Cell13");
            p.Do("click Cell32");
            Assert.Contains("Straw Cap", p.Until("RanConfirmDialog", "Festival Hat"));
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until("NoticePill", "The costume is on.");
        }

        [Fact]
        public void Cards_HairNameSizeNameColourKillFeedAndFirecracker_TheOtherSeesTheLookNameSizeAndBurst()
        {
            var a = m_game.InWorld("Carder");
            var b = m_game.InWorld("Onlooker");
            b.Log();
            BuyCards(a, "200,0", "Hairstyle Card", "Name Card", "Stature Card", "Name Ink Card", "Name Ink Card", "Kill Banner Card",
                     "Kill Banner Card", "Sky Popper", "Crop Card");

            Use(a, "Cell23", "Hairstyle Card");
            a.Until("RanLookCardWindow/Frame/Body/Grid", "Cell3");
            a.Do("click RanLookCardWindow/Frame/Body/Grid/Cell3");
            a.Do("click RanLookCardWindow/Frame/Body/Ok");
            a.Until("NoticePill", "Your hair is changed.");
            b.Until("RemotePlayer_*_Carder", s => b.Log().Contains("'Hair_m_03'"));              // rebuilt with the new hair
            Use(a, "Cell31", "Crop Card");                                                         // the hair card: the one hair of its row
            a.Until("RanLookCardWindow/Frame/Body/Grid", s => s.Contains("Label  text=\"2\"") && !s.Contains("Cell1"));
            a.Do("click RanLookCardWindow/Frame/Body/Ok");
            b.Until("RemotePlayer_*_Carder", s => b.Log().Contains("'Hair_m_02'"));

            Use(a, "Cell24", "Name Card");
            a.Do("type RanRenameWindow/Frame/Body/Field Cdr");                                     // too short: the window says so
            a.Do("click RanRenameWindow/Frame/Body/Ok");
            a.Until("NoticePill", "ชื่อต้องยาว 4-16 ตัวอักษร");
            a.Do("type RanRenameWindow/Frame/Body/Field Onlooker");                                // taken: the server says so
            a.Do("click RanRenameWindow/Frame/Body/Ok");
            a.Until("NoticePill", "That name is taken.");
            Use(a, "Cell24", "Name Card");                                                         // the card is still there
            a.Do("type RanRenameWindow/Frame/Body/Field Cardella");
            a.Do("click RanRenameWindow/Frame/Body/Ok");
            a.Until("NoticePill", "เปลี่ยนชื่อเป็น 'Cardella' แล้ว");
            a.Until("RanHudMobile/Layout_vitals", "Cardella");
            b.Until("RemotePlayer_*_Cardella", "Name  text=\"Cardella\"");

            Use(a, "Cell25", "Stature Card");
            Pick(a, "Row12");                                                                       // 112%
            b.Until("RemotePlayer_*_Cardella", "scale=1.12");

            Use(a, "Cell26", "Name Ink Card");
            Pick(a, "Row4");                                                                        // colour 5
            Marked(a, "Cell27", "Name Ink Card", "Row4", "สีปัจจุบัน");                                 // the second card shows it as the current one

            Use(a, "Cell28", "Kill Banner Card");
            Pick(a, "Row3");
            Marked(a, "Cell29", "Kill Banner Card", "Row3", "ใช้อยู่");

            Use(a, "Cell30", "Sky Popper");
            b.Until("Firecracker", s => true);                                                      // the burst where Cardella stands
            Detail(Bag(a), "Cell0", "Padded Knuckles");
            a.Do("click Cell30");                                                                   // spent: an empty cell
            Assert.Contains("Padded Knuckles", a.Screen("RanInventoryWindow/Frame/Body/Detail"));
        }

        [Fact]
        public void Cards_StatsSlotPremiumDyeCostumesSchoolClassAndGender_EachDoesItsJob_TheListShowsTheNewClassSchoolAndSex()
        {
            var p = m_game.InWorld("Shifter");
            BuyCards(p, "208,0", "Fresh Start Tonic", "Clean Slate Card", "Slot Card", "Transfer Letter", "Calling Card", "Mirror Card",
                     "Premium Week", "Plain Smock", "Dye Card", "Straw Cap", "Wash Water", "Splitting Card");
            p.Do("key C");
            p.Until("RanStatusWindow", "PointValue  text=\"3\"");
            p.Do("click StatPlus0");                                                               // three placed: Pow +1, Sta +2
            p.Do("click StatPlus5");
            p.Do("click StatPlus5");
            p.Do("click StatApply");
            p.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            p.Until("RanStatusWindow", "PointValue  text=\"0\"");
            p.Do("key C");

            Use(p, "Cell23", "Fresh Start Tonic");                                                  // every placed point back, and no more
            p.Until("RanStatsResetWindow", "5  →  -5");
            p.Do("click RanStatsResetWindow/Frame/Body/Ok");
            p.Until("NoticePill", "Your stat and skill points are given back.");
            p.Do("key C");
            p.Until("RanStatusWindow", "PointValue  text=\"3\"");
            p.Do("click StatPlus0");                                                               // one placed again
            p.Do("click StatApply");
            p.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            p.Until("RanStatusWindow", "PointValue  text=\"2\"");
            p.Do("key C");
            Use(p, "Cell24", "Clean Slate Card");                                                   // asked first, then back
            p.Until("RanConfirmDialog", "Ok");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Do("key C");
            p.Until("RanStatusWindow", "PointValue  text=\"3\"");
            p.Do("key C");

            Use(p, "Cell25", "Slot Card");
            p.Until("NoticePill", "เพิ่มช่องตัวละครแล้ว 1 ช่อง");
            Use(p, "Cell29", "Premium Week");
            p.Until("NoticePill", "พรีเมียม +7 วัน");

            Use(p, "Cell31", "Dye Card");                                                           // nothing worn takes colour
            p.Until("NoticePill", "ช่องที่เลือกเปลี่ยนสีไม่ได้");
            Use(p, "Cell30", "Plain Smock");                                                        // worn
            Use(p, "Cell31", "Dye Card");
            p.Until("Ep7ItemColorWindow/Frame/Body/List/Content/Row1", "Plain Smock");
            p.Do("click Ep7ItemColorWindow/Frame/Body/List/Content/Row4/Swatch3");
            p.Do("click Ep7ItemColorWindow/Frame/Body/Footer/Btn_ok");
            p.Until("NoticePill", "เปลี่ยนสีไอเทมแล้ว");
            m_game.Server.WaitFor("slot 1 colours .*: 3");

            PutOnCap(p);                                                                           // the hat over the cap
            Use(p, "Cell34", "Splitting Card");
            Pick(p, RowOf(p.Until(Choice, "Quilted Jacket"), "Quilted Jacket"));                   // one with no costume: refused
            p.Until("RanConfirmDialog", "Quilted Jacket");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until("NoticePill", "ไอเทมนี้ไม่มีโฉมซ้อน");
            Use(p, "Cell34", "Splitting Card");
            Pick(p, RowOf(p.Until(Choice, "Straw Cap"), "Straw Cap"));
            p.Until("RanConfirmDialog", "Straw Cap");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until("NoticePill", "แยกโฉมสำเร็จ");
            Detail(Bag(p), "Cell13", "Festival Hat");                                              // the hat back in its cell
            PutOnCap(p);
            Use(p, "Cell33", "Wash Water");
            Assert.Contains("Festival Hat", p.Until(Choice + "Row0", "Straw Cap"));                  // only the piece with a costume
            Pick(p, "Row0");
            p.Until("RanConfirmDialog", "Straw Cap");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until("NoticePill", "The costume is removed.");
            Detail(Bag(p), "Cell0", "Padded Knuckles");
            p.Do("click Cell13");                                                                  // the hat is gone
            Assert.Contains("Padded Knuckles", p.Screen("RanInventoryWindow/Frame/Body/Detail"));

            Use(p, "Cell26", "Transfer Letter");
            Pick(p, "Row1");
            m_game.Server.WaitFor("school 1");

            Use(p, "Cell27", "Calling Card");
            p.Until("RanClassChangeWindow", "Cell0");
            p.Do("click RanClassChangeWindow/Frame/Body/Grid/Cell0");
            p.Do("click RanClassChangeWindow/Frame/Body/Ok");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            string list = p.Until("CharacterListPanel/ProfilePanel", "Class  text=\"นักดาบ (Male)\"");   // the class picked, back on the list
            Assert.Contains("School  text=\"Hanbul Campus\"", list);                                      // and the school the letter gave

            p.Enter("Shifter");
            Use(p, "Cell28", "Mirror Card");
            p.Until("RanLookCardWindow/Frame/Body/Grid", "Cell7");
            p.Do("click RanLookCardWindow/Frame/Body/Grid/Cell1");                                  // face 1
            p.Do("click RanLookCardWindow/Frame/Body/Grid/Cell7");                                  // hair 1
            p.Do("click RanLookCardWindow/Frame/Body/Ok");
            p.Until("CharacterListPanel/ProfilePanel", "Class  text=\"นักดาบ (Female)\"");
        }
    }
}
