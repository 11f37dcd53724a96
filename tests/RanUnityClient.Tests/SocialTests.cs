using System;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>Between two players (Alicia and Bobbin, in one world for all these tests): trade, party, club, friends,
    /// mail, group chat, whisper, duel, inspect, emotes, driven through both players against the game server stand-in.</summary>
    public sealed class SocialTests : IClassFixture<SocialTests.World>
    {
        readonly PlayerDriver a, b;

        /// <summary>The shared game (an xunit fixture takes one public constructor).</summary>
        public sealed class World : Game { }

        public SocialTests(World game)
        {
            a = game.InWorld("Alicia");
            b = game.InWorld("Bobbin");
        }

        /// <summary>Taps the other player (Alicia is character 1, Bobbin 2) and presses a button of the player card.</summary>
        static void Card(PlayerDriver p, string other, string button)
        {
            string name = other == "Alicia" ? "RemotePlayer_1_Alicia" : "RemotePlayer_2_Bobbin";
            if (p.Screen("RanRosterDiag") != null) p.Do("click RanRosterDiag/Panel/Close");
            p.Until(name, name);
            for (int i = 0; i < 15 && p.Screen("RanPlayerTapWindow") == null; i++)
            {
                p.Do("tap " + name);                                // a notice over the player takes the tap: again after it
                p.Do("frames 40");
            }
            p.Do("click RanPlayerTapWindow/Frame/Body/" + button);
        }

        [Fact]
        public void Trade_RefusedThenAgreed()
        {
            Card(b, "Alicia", "Trade");
            a.Until("RanTradeInviteWindow", "Bobbin asks you to trade");
            a.Do("click RanTradeInviteWindow/Frame/Body/No");
            b.Until("ChatPeek", "Alicia turned down the trade");

            Card(b, "Alicia", "Trade");
            a.Until("RanTradeInviteWindow", "Bobbin asks you to trade");
            a.Do("click RanTradeInviteWindow/Frame/Body/Yes");
            Assert.Contains("Name  text=\"Bobbin\"", a.Until("RanTradeWindow/Frame/Body/Theirs", "Bobbin"));
            b.Until("RanTradeWindow/Frame/Body/Theirs", "Alicia");
            a.Do("click RanTradeWindow/Frame/Body/Lock");
            b.Do("click RanTradeWindow/Frame/Body/Lock");
            a.Until("RanTradeWindow/Frame/Body/Theirs/Mark", "[Lock]");
            b.Until("RanTradeWindow/Frame/Body/Theirs/Mark", "[Lock]");
            a.Do("click RanTradeWindow/Frame/Body/Ok");
            b.Do("click RanTradeWindow/Frame/Body/Ok");
            a.Until("ChatPeek", "The trade is done");
            b.Until("ChatPeek", "The trade is done");
            Assert.Null(a.Screen("RanTradeWindow"));
            Assert.Null(b.Screen("RanTradeWindow"));
        }
    

        [Fact]
        public void Party_InviteBarLeadOptionFinderLeaveDissolve()
        {
            Card(b, "Alicia", "Invite");
            a.Until("RanPartyInviteWindow", "Bobbin invites you to a party");
            a.Do("click RanPartyInviteWindow/Frame/Body/Yes");
            a.Do("click dockParty");
            b.Do("click dockParty");
            a.Until("RanPartyHudBar", "Bobbin");
            b.Until("RanPartyHudBar", "Alicia");

            b.Do("key P");
            b.Until("RanPartyWindow/Frame/Body", "★ Bobbin");
            b.Do("click RanPartyWindow/Frame/Body/Loot");
            a.Until("ChatPeek", "Party rules: items Free pick-up");
            b.Do("click RanPartyWindow/Frame/Body/Finder");
            b.Do("click RanPartyFinderWindow/Frame/Body/Search");
            Assert.Contains("Bobbin", b.Until("RanPartyFinderWindow/Frame/Body/List", "R0"));
            b.Do("click RanPartyFinderWindow/Frame/Close");

            b.Do("click RanPartyWindow/Frame/Body/Member1");
            b.Do("click RanPartyWindow/Frame/Body/Lead");
            a.Do("key P");
            a.Until("RanPartyWindow/Frame/Body", "★ Alicia");
            b.Until("ChatPeek", "Alicia now leads the party");
            b.Do("click RanPartyWindow/Frame/Body/Leave");
            a.Until("ChatPeek", "ปาร์ตี้ถูกยุบแล้ว");
            a.Until("RanPartyWindow/Frame/Body/Empty", "Empty");
            a.Do("key P");
            b.Do("key P");

            Card(a, "Bobbin", "Invite");
            b.Until("RanPartyInviteWindow", "Alicia invites you to a party");
            b.Do("click RanPartyInviteWindow/Frame/Body/Yes");
            a.Do("key P");
            a.Until("RanPartyWindow/Frame/Body", "★ Alicia");
            a.Do("click RanPartyWindow/Frame/Body/Dissolve");
            b.Until("ChatPeek", "ปาร์ตี้ถูกยุบแล้ว");
            a.Do("key P");
        }
    }
}
