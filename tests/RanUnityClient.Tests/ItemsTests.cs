using System;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The bag and what is done with its items, driven through the player against the game server stand-in.</summary>
    public sealed class ItemsTests : IClassFixture<ItemsTests.World>
    {
        /// <summary>The shared stand-in (xunit wants a fixture with one public constructor).</summary>
        public sealed class World : Game { }

        readonly Game m_game;
        public ItemsTests(World game) { m_game = game; }

        /// <summary>The inventory (I) of a character in the world, with its first cell's item selected.</summary>
        static PlayerDriver Bag(PlayerDriver p)
        {
            if (p.Screen("RanInventoryWindow") == null) p.Do("key I");
            p.Until("RanInventoryWindow/Frame/Body/Right/invView", "Cell0");
            return p;
        }

        static string Detail(PlayerDriver p, string cell, string name)
        {
            p.Do("click " + cell);
            return p.Until("RanInventoryWindow/Frame/Body/Detail", $"Name  text=\"{name}\"");
        }

        [Fact]
        public void Bag_ShowsTheStartingItems_TapShowsTheirInfo()
        {
            var p = Bag(m_game.InWorld("Baggins"));
            Assert.Contains("Count5  text=\"5\"", p.Screen("RanInventoryWindow/Frame/Body/Right/invView"));
            Assert.Contains("Plain practice knuckles.", Detail(p, "Cell0", "Padded Knuckles"));
            Detail(p, "Cell5", "Red Tonic");
        }

        [Fact]
        public void Wear_WeaponAndJacketGoOnAndComeBack_StatsFollow_OtherClassWeaponRefused()
        {
            var p = Bag(m_game.InWorld("Wearer"));
            Detail(p, "Cell0", "Padded Knuckles");
            p.Do("click DetailBtn0");                                                       // wear
            Detail(p, "Cell2", "Quilted Jacket");
            p.Do("click DetailBtn0");
            p.Do("click Wear8");                                                            // the weapon slot
            Assert.Contains("ถอด", p.Until("RanInventoryWindow/Frame/Body/Detail", "Name  text=\"Padded Knuckles\""));   // take off
            p.Do("click Wear2");
            p.Until("RanInventoryWindow/Frame/Body/Detail", "Name  text=\"Quilted Jacket\"");
            p.Do("key C");
            p.Until("RanStatusWindow", "DerivedValue0  text=\"11\"");                    // 5 power + 6 of the knuckles
            Assert.Contains("DerivedValue1  text=\"14\"", p.Screen("RanStatusWindow"));
            p.Do("key C");

            Detail(Bag(p), "Cell1", "Oak Blade");                                                // another class's weapon
            p.Do("click DetailBtn0");
            p.Until("ChatPeek", "ใส่ไม่ได้ - ไม่ผ่านเงื่อนไขของไอเทม");

            p.Do("click Wear8");
            p.Until("RanInventoryWindow/Frame/Body/Detail", "Name  text=\"Padded Knuckles\"");
            p.Do("click DetailBtn0");                                                       // take off
            p.Do("frames 10");
            Detail(p, "Cell0", "Padded Knuckles");
            p.Do("key C");
            p.Until("RanStatusWindow", "DerivedValue0  text=\"5\"");
        }
    }
}
