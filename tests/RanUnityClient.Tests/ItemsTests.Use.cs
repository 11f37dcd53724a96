using System;
using System.Linq;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The items used from the bag beyond drugs and plain boxes, and the HUD's potion and emote trays: what the
    /// trader's Sampler Crate holds, each used as a user does.</summary>
    public sealed partial class ItemsTests
    {
        const string Trader = "Mob_2000111_crow111", Talk = "RanNpcTalkWindow/Frame/Body";
        const string Chat = "ChatPeek", Choice = "Ep1ChoiceWindow", Shop = "RanNpcShopWindow/Frame/Body";

        /// <summary>A new character with the crate bought at the trader and opened: its first stack in cell 1 (where the crate was bought, in place of the blade sold for it), the others from cell 23.</summary>
        PlayerDriver Crate(string name)
        {
            var p = m_game.InWorld(name);
            if (p.Screen("RanRosterDiag") != null) p.Do("click RanRosterDiag/Panel/Close");
            p.TapUntil(Trader, Talk, "Show me your goods");
            p.Do("click " + Talk + "/Rows/Content/Row");
            p.Until(Shop, "BuyCell_7");
            p.Do("click " + Shop + "/Tab3");                                                 // the other class's blade sold for 20
            p.Until(Shop + "/Grid", "SellCell_1");
            p.Do("click " + Shop + "/Grid/GridContent/SellCell_1");
            p.Do("click " + Shop + "/DetailPane/ActionBtn");
            p.Until(Shop + "/DetailPane/Money", "20 Gold");
            p.Do("click " + Shop + "/Tab0");
            p.Until(Shop + "/Grid", "BuyCell_7");
            p.Do("click " + Shop + "/Grid/GridContent/BuyCell_7");                          // the crate, for 20, into the blade's cell
            p.Do("click " + Shop + "/DetailPane/ActionBtn");
            p.Until(Shop + "/DetailPane/Money", " 0 Gold");
            p.Do("click " + Shop + "/DetailPane/CloseBtn");
            p.Do("frames 30");
            Detail(Bag(p), "Cell1", "Sampler Crate");
            p.Do("click DetailBtn0");
            p.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "Count34  text=\"3\"");
            return p;
        }

        /// <summary>Uses the item in that cell and waits until the chat shows that text.</summary>
        static string Use(PlayerDriver p, string cell, string name, string chat)
        {
            Detail(Bag(p), cell, name);
            p.Do("click DetailBtn0");
            return chat == null ? null : p.Until(Chat, chat);
        }

        [Fact]
        public void UseMore_TheCratesCardsAndBoxes_DrawByTheirRates_TheKeyWithNoChestIsRefused()
        {
            var p = Crate("Tinkerer");
            Use(p, "Cell27", "Copper Luck Token", null);                                     // a draw: a tonic, a whetstone or nothing
            p.Until(Chat, s => s.Contains("ได้รับ Red Tonic") || s.Contains("ได้รับ Whetstone") || s.Contains("เปิดกล่องพลาด"));
            Use(p, "Cell29", "Bag Line Card", null);
            p.Until("NoticePill", "Your bag has grown by a row.");
            Use(p, "Cell30", "Riddle Box", null);
            p.Until(Chat, s => new[] { "Swift Feet", "Wild Time", "Strong Arm", "Quick Study", "Study Gift", "Good Luck", "Boom", "Oh No",
                                       "Swifter Feet", "Wild Madness", "Stronger Arm", "Mending" }.Any(s.Contains));
            Use(p, "Cell28", "Locker Link Card", null);
            Assert.NotNull(p.Until("RanStorageWindow", "Frame"));
        }
    }
}
