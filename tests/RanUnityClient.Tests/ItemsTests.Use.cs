using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The items used from the bag beyond drugs and plain boxes, and the HUD's potion and emote trays: what the
    /// trader's Sampler Crate holds, each used as a user does.</summary>
    public sealed partial class ItemsTests
    {
        const string CrateTrader = "Mob_2000111_crow111", CrateTalk = "RanNpcTalkWindow/Frame/Body";
        const string UseChat = "ChatPeek", UseChoice = "Ep1ChoiceWindow", CrateShop = "RanNpcShopWindow/Frame/Body";

        /// <summary>A new character with the crate bought at the trader and opened: its first stack in cell 1 (where the crate was bought, in place of the blade sold for it), the others from cell 23.</summary>
        PlayerDriver WithCrate(string name)
        {
            var p = m_game.InWorld(name);
            if (p.Screen("RanRosterDiag") != null) p.Do("click RanRosterDiag/Panel/Close");
            p.TapUntil(CrateTrader, CrateTalk, "Show me your goods");
            p.Do("click " + CrateTalk + "/Rows/Content/Row");
            p.Until(CrateShop, "BuyCell_9");
            p.Do("click " + CrateShop + "/Tab3");                                                 // the other class's blade sold for 20
            p.Until(CrateShop + "/Grid", "SellCell_1");
            p.Do("click " + CrateShop + "/Grid/GridContent/SellCell_1");
            p.Do("click " + CrateShop + "/DetailPane/ActionBtn");
            p.Until(CrateShop + "/DetailPane/Money", "20 Gold");
            p.Do("click " + CrateShop + "/Tab0");
            p.Until(CrateShop + "/Grid", "BuyCell_9");
            p.Do("click " + CrateShop + "/Grid/GridContent/BuyCell_9");                          // the crate, for 20, into the blade's cell
            p.Do("click " + CrateShop + "/DetailPane/ActionBtn");
            p.Until(CrateShop + "/DetailPane/Money", " 0 Gold");
            p.Do("click " + CrateShop + "/DetailPane/CloseBtn");
            p.Do("frames 30");
            Detail(Bag(p), "Cell1", "Sampler Crate");
            p.Do("click DetailBtn0");
            p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count34  text=\"3\"");
            return p;
        }

        /// <summary>Uses the item in that cell and waits until the chat shows that text.</summary>
        static string UseCell(PlayerDriver p, string cell, string name, string chat)
        {
            Detail(Bag(p), cell, name);
            p.Do("click DetailBtn0");
            return chat == null ? null : p.Until(UseChat, chat);
        }

        /// <summary>Picks that row of the choice window: a tap picks it, a second confirms.</summary>
        static void PickRow(PlayerDriver p, int row)
        {
            p.Do($"click {UseChoice}/Frame/Body/List/Content/Row{row}");
            p.Do($"click {UseChoice}/Frame/Body/List/Content/Row{row}");
        }

        /// <summary>The row of the choice window that clears the tray cell (the last, shown for a bound cell only).</summary>
        static int ClearRow(PlayerDriver p)
        {
            string s = p.Until(UseChoice, "ล้างช่องนี้");
            return int.Parse(Regex.Matches(s[..s.IndexOf("ล้างช่องนี้")], @"Row(\d+)")[^1].Groups[1].Value);
        }

        [Fact]
        public void UseMore_TheCratesBoxesAndCards_DrawByTheirRates_ThePotionAndEmoteTrays_AKeyWithNoChestIsRefused()
        {
            var p = WithCrate("Tinkerer");
            UseCell(p, "Cell27", "Copper Luck Token", null);                                     // a draw: a tonic, a whetstone or nothing
            p.Until(UseChat, s => s.Contains("ได้รับ Red Tonic") || s.Contains("ได้รับ Whetstone") || s.Contains("เปิดกล่องพลาด"));
            UseCell(p, "Cell29", "Bag Line Card", null);
            p.Until("NoticePill", "Your bag has grown by a row.");
            UseCell(p, "Cell30", "Riddle Box", null);
            p.Until(UseChat, s => new[] { "Swift Feet", "Wild Time", "Strong Arm", "Quick Study", "Study Gift", "Good Luck", "Boom", "Oh No",
                                       "Swifter Feet", "Wild Madness", "Stronger Arm", "Mending" }.Any(s.Contains));
            UseCell(p, "Cell28", "Locker Link Card", null);
            Assert.NotNull(p.Until("RanStorageWindow", "Frame"));

            UseCell(p, "Cell36", "Mystery Key", null);
            p.Until(UseChoice, "Mystery Chest");
            PickRow(p, 0);
            p.Until(UseChat, s => s.Contains("ได้รับ Iron Ore") || s.Contains("ได้รับ Scrap Voucher"));
            UseCell(p, "Cell37", "Mystery Key", "ไม่มีไอเทมที่ใช้กับบัตรนี้ได้");                     // the second key: no chest left
            UseCell(p, "Cell38", "Gacha Ticket", null);
            p.Until(UseChat, s => s.Contains("ได้รับ Gift Wrap") || s.Contains("ได้รับ Reshaping Card"));
            UseCell(p, "Cell39", "Merit Card", null);
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until(UseChat, "Contribution points added.");
            UseCell(p, "Cell40", "Swap Point Card", "Exchange points added: 15.");
            UseCell(p, "Cell41", "Pick-One Box", null);
            p.Until("Ep7BoxSpecificWindow", "Return Scroll");
            p.Do("click Ep7BoxSpecificWindow/Frame/Body/List/Content/Row2");
            p.Do("click Ep7BoxSpecificWindow/Frame/Body/Footer/Btn_ok");
            p.Until(UseChat, "The item is in your bag.");

            UseCell(p, "Cell32", "Pass Upgrade Card", null);
            UseCell(p, "Cell33", "Pass Step Card", null);
            p.Do("key I");
            ProgressTests.Menu(p, "battlepass");
            p.Until("Ep1BattlePassWindow", "Btn_bp2n");
            p.Do("click Btn_bp2n");                                                         // the step card: level 2's reward
            p.Until(UseChat, "ได้รับ Pass Medal");
            p.Do("click Btn_bp1p");                                                         // the upgrade card: the premium reward
            p.Until(UseChat, "ได้รับ Gold Pass Medal");
            p.Do("click Ep1BattlePassWindow/Frame/Body/Footer/Btn_close");
            UseCell(p, "Cell43", "Wayfarer Cloak Box", null);
            p.Until("NoticePill", "เปิดกล่องแล้ว");
            UseCell(p, "Cell44", "Picnic Basket", "Picnic Basket used: Hearty Meal for 10"); // the two food slots a new character has
            UseCell(p, "Cell44", "Picnic Basket", null);
            p.Until("RanBuffBar", s => s.Split("Remain  text=\"10").Length == 3);
            UseCell(p, "Cell44", "Picnic Basket", null);                                    // both full: refused
            p.Until("NoticePill", "ใช้อาหารไม่สำเร็จ (Picnic Basket)");
            UseCell(p, "Cell31", "Pantry Key", null);                                       // opens a third
            UseCell(p, "Cell44", "Picnic Basket", null);
            UseCell(p, "Cell45", "Vigour Card", null);                                      // and a buff card's buff
            p.Until("RanBuffBar", s => s.Split("Remain  text=\"10").Length == 5);
            p.Do("key I");

            p.Do("click Ep1PotionTray/Potion0");                                            // the potion tray: an empty cell picks
            p.Until(UseChoice, "Mending Draught");
            PickRow(p, 0);                                                                     // the first that fits: the two draughts
            p.Until("Ep1PotionTray/Potion0", "Count  text=\"2\"");
            p.Do("click Ep1PotionTray/Potion0");                                            // a bound cell uses it (drug 12)
            p.Until("Ep1PotionTray/Potion0", "Count  text=\"1\"");
            p.Do("press Ep1PotionTray/Potion0 0.6");                                        // held: the picker, with the clear
            PickRow(p, ClearRow(p));
            p.Until("Ep1PotionTray/Potion0", "Count  text=\"\"");
            p.Do("click Ep1PotionTray/Potion1");                                            // another cell bound, to be restored
            PickRow(p, 0);
            p.Until("Ep1PotionTray/Potion1", "Count  text=\"1\"");

            var o = m_game.InWorld("Onlooker");
            o.Until("RemotePlayer_*_Tinkerer", "RemotePlayer");                            // in his sight, the size drug:
            UseCell(p, "Cell26", "Stretch Tonic", null);                                    // he sees her grow as she does
            p.Do("key I");
            o.Until("RemotePlayer_*_Tinkerer", "scale=1.08");
            p.Do("click Button_ep1EmoteBtn");                                               // the emote tray: the stickers
            p.Do("click Ep1EmoteTray/Emote0");
            p.Until(UseChoice, "Wave Sticker");
            PickRow(p, 0);
            p.Until("Ep1EmoteTray/Emote0", "Count  text=\"3\"");
            p.Do("click Ep1EmoteTray/Emote0");
            p.Until("Ep1EmoteTray/Emote0", "Count  text=\"2\"");
            o.Until("RemotePlayer_*_Tinkerer", "Ep1EmoticonIcon");                          // the other sees it over her head
            p.Do("press Ep1EmoteTray/Emote0 0.6");
            PickRow(p, ClearRow(p));
            p.Until("Ep1EmoteTray/Emote0", "Count  text=\"\"");

            for (int i = 0; i < 5 && o.Screen("RanFriendWindow") == null; i++) { o.Do("key F"); o.Do("frames 10"); }
            o.Do("click RanFriendWindow/Frame/Body/Add");                                   // friends: the onlooker asks by name,
            o.Do("type NameEntry/Field Tinkerer");
            o.Do("click NameEntry/Ok");
            o.Do("key F");
            for (int i = 0; i < 5 && p.Screen("RanFriendWindow") == null; i++) { p.Do("key F"); p.Do("frames 10"); }
            p.Until("RanFriendWindow", "Onlooker wants to be your friend");
            p.Do("click IncomingCatcher/Incoming/Yes");                                     // she agrees
            p.Until("RanFriendWindow/Frame/Body/FriendList", "Onlooker");
            p.Do("key F");
            UseCell(p, "Cell46", "Friend Compass", null);                                   // the friend card: the friends window, Move
            p.Until("RanFriendWindow/Frame/Body/FriendList", "Onlooker");
            p.Do("click FRow0/Tap");
            o.Do("hold W 2");                                                               // he walks off
            static float Apart(string a, string b) =>
                MathF.Max(MathF.Abs(PlayerDriver.Ground(a).x - PlayerDriver.Ground(b).x), MathF.Abs(PlayerDriver.Ground(a).z - PlayerDriver.Ground(b).z));
            o.Until("Player", s => Apart(s, p.Screen("Player")) > 2f);
            p.Do("click Sheet/Item");                                                       // move: after its wait, where he stands
            p.Until("Player", s => Apart(s, o.Screen("Player")) < 1.5f, 60);

            p.Do("key Escape");                                                             // the world entered again: the stand-in
            p.Until("RanEscMenu", "เลือกตัวละครBtn");                                       // restores the bound cell, not the cleared
            p.Do("click เลือกตัวละครBtn");
            p.Until("CharacterListPanel/CharacterCards", "Name  text=\"Tinkerer\"");
            p.Enter("Tinkerer");
            p.Until("Ep1PotionTray/Potion1", "Count  text=\"1\"");
            Assert.Contains("Count  text=\"\"", p.Screen("Ep1PotionTray/Potion0"));
            p.Do("click Button_ep1EmoteBtn");
            Assert.Contains("Count  text=\"\"", p.Until("Ep1EmoteTray/Emote0", "Count"));
        }
    }
}
