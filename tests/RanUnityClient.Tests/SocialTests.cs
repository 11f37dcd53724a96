/*
 * Drives end-to-end social scenarios with two player clients, and sometimes a third, in one shared
 * world. Each test acts through PlayerDriver commands (tap, click, key, type, hold, frames, wait)
 * and waits on screen text with Until, while some steps read the server's log through
 * game.Server.WaitFor. xUnit builds one SocialGame for the whole class and a new SocialTests for
 * each test, so every test must leave the world as it found it. That means closing the windows it
 * opened, dissolving its parties and clubs, setting Alicia's money where it needs it, and walking
 * players back. The static helpers hold the click sequences that the tests repeat.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The stand-in with Alicia a GM: her money is set from the chat for the postage.</summary>
    public sealed class SocialGame : Game
    {
        public SocialGame() : base("--gm alicia1") { }
    }

    /// <summary>Between two players (Alicia and Bobbin, in one world for all these tests): trade, party, friends and block,
    /// mail, whisper, duel, inspect, emotes, quick chat and an item shown in chat, driven through both players against the game server stand-in.</summary>
    public sealed class SocialTests : IClassFixture<SocialGame>
    {
        /// <summary>
        /// Drivers of the two characters, fetched by name in the constructor; because xUnit
        /// constructs this class anew for each test, they are fetched again before every test from
        /// the one shared Game.
        /// </summary>
        readonly PlayerDriver a, b;
        /// <summary>
        /// The shared fixture, kept for the server log (Server.WaitFor) and for the tests that
        /// bring in Carol through InWorld.
        /// </summary>
        readonly Game game;

        public SocialTests(SocialGame game)
        {
            this.game = game;
            a = game.InWorld("Alicia");
            b = game.InWorld("Bobbin");
        }

        /// <summary>Taps the other player (Alicia is character 1, Bobbin 2) and presses a button of the player card.</summary>
        static void Card(PlayerDriver p, string other, string button)
        {
            // Any name other than "Alicia" falls to Bobbin's object, so a third player such as
            // Carol cannot be tapped through this helper; the alliance battle test taps her by
            // hand.
            string name = other == "Alicia" ? "RemotePlayer_1_Alicia" : "RemotePlayer_2_Bobbin";
            // Waits until the remote player's object is in the dump under its own name, so no tap
            // goes out before the other player has appeared on this screen.
            p.Until(name, name);
            // Up to 15 tries, stopping as soon as the tap window shows, and sending no tap if it
            // is already open. Each try waits up to 60 for either the plain 'ok tap' answer or a
            // 'player: tap:' refusal, then lets 40 frames pass for the window to build.
            for (int i = 0; i < 15 && p.Screen("RanPlayerTapWindow") == null; i++)
            {
                p.Process.Send("tap " + name);                      // refused while the camera still swings in or a notice covers him
                p.Process.WaitFor("^(ok tap$|player: tap: )", 60);
                p.Do("frames 40");
            }
            // The button is clicked once the loop ends, whether or not a try opened the card;
            // button is the last part of the path, e.g. Trade, Invite, Duel, Refer or ClubBattle.
            p.Do("click RanPlayerTapWindow/Frame/Body/" + button);
        }

        /// <summary>Sends a line from the chat box (a prefix picks its channel, which it keeps), back to the all tab's plain chat,
        /// and closes the box again.</summary>
        static void Say(PlayerDriver p, string line)
        {
            ProgressTests.Chat(p, line);                            // sent once the box takes it (a line within its cooldown stays)
            // Back on the all tab and with the box closed, the chat is left as Money and the tests
            // expect to find it.
            p.Do("click Button_chattab_all");
            p.Do("click Button_chat");
        }

        /// <summary>The GM's command sets Alicia's money (the tests of this class share her purse).</summary>
        internal static void Money(PlayerDriver p, int money)
        {
            // Opens the box only if it is closed: Button_chat toggles it, so a blind click could
            // shut it.
            if (p.Screen("ChatInput") == null) p.Do("click Button_chat");
            p.Do("type ChatInput /money " + money);
            p.Do("wait 2");                                         // the send button takes a line every two seconds
            p.Do("click Button_chatsend");
            // The answer to the command is looked for on the system tab: Until blocks until the
            // line 'money N' shows there, e.g. 'money 5000' for Money(a, 5000).
            p.Do("click Button_chattab_system");
            p.Until("ChatScroll", "money " + money);
            // Leaves the chat as Say does: all tab, box closed.
            p.Do("click Button_chattab_all");
            p.Do("click Button_chat");
        }

        [Fact]
        public void Trade_RefusedThenAgreed()
        {
            // First ask: Alicia says No, and Bobbin reads the refusal in the closed chat's peek.
            Card(b, "Alicia", "Trade");
            a.Until("RanTradeInviteWindow", "Bobbin asks you to trade");
            a.Do("click RanTradeInviteWindow/Frame/Body/No");
            b.Until("ChatPeek", "Alicia turned down the trade");

            // Second ask, accepted: the trade window opens on both screens with the other player's
            // name in the Theirs pane.
            Card(b, "Alicia", "Trade");
            a.Until("RanTradeInviteWindow", "Bobbin asks you to trade");
            a.Do("click RanTradeInviteWindow/Frame/Body/Yes");
            Assert.Contains("Name  text=\"Bobbin\"", a.Until("RanTradeWindow/Frame/Body/Theirs", "Bobbin"));
            b.Until("RanTradeWindow/Frame/Body/Theirs", "Alicia");
            b.Do("click RanTradeWindow/Frame/Body/Bag/tradebagView/Content/Cell5");         // Bobbin offers his 5 Red Tonics
            a.Until("RanTradeWindow/Frame/Body/Theirs", "text=\"5\"");
            // Both lock, then each waits for the other's lock mark before pressing Ok, so no Ok is
            // sent while either side is still unlocked.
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
            a.Do("key I");                                                                  // Alicia's 5 and his 5 make one stack
            a.Until("RanInventoryWindow/Frame/Body/Right/invView/Content", "text=\"10\"");
            a.Do("key I");
        }
    

        [Fact]
        public void Party_InviteBarLeadOptionFinderLeaveDissolve()
        {
            // Bobbin invites from Alicia's card, so he leads at first, as the star by his name
            // later shows.
            Card(b, "Alicia", "Invite");
            a.Until("RanPartyInviteWindow", "Bobbin invites you to a party");
            a.Do("click RanPartyInviteWindow/Frame/Body/Yes");
            // dockParty shows the party bar on each screen, where the other member's name is then
            // awaited.
            a.Do("click dockParty");
            b.Do("click dockParty");
            a.Until("RanPartyHudBar", "Bobbin");
            b.Until("RanPartyHudBar", "Alicia");
            // The /p prefix sends on the party channel; Say returns the box to plain chat
            // afterwards.
            Say(b, "/p hello party");
            a.Until("ChatPeek", "hello party");

            b.Do("key P");
            b.Until("RanPartyWindow/Frame/Body", "★ Bobbin");
            // The loot button changes the party's item rule, and Alicia, the other member, sees
            // the new rule announced in chat.
            b.Do("click RanPartyWindow/Frame/Body/Loot");
            a.Until("ChatPeek", "Party rules: items Free pick-up");
            b.Do("click RanPartyWindow/Frame/Body/Finder");
            b.Do("click RanPartyFinderWindow/Frame/Body/Search");
            b.Until("ChatPeek", "Searching for parties...");                              // the search started: no failure
            // R0 is the first row of the finder's list; it must name the leader, Bobbin, and his
            // map.
            string found = b.Until("RanPartyFinderWindow/Frame/Body/List", "R0");
            Assert.Contains("Bobbin", found);
            Assert.Contains("School Grounds", found);                                       // the map its leader is on
            b.Do("click RanPartyFinderWindow/Frame/Close");

            // Member1 selects Alicia's row, then Lead hands her the lead, and her own window shows
            // the star by her name.
            b.Do("click RanPartyWindow/Frame/Body/Member1");
            b.Do("click RanPartyWindow/Frame/Body/Lead");
            a.Do("key P");
            a.Until("RanPartyWindow/Frame/Body", "★ Alicia");
            b.Until("ChatPeek", "Alicia now leads the party");
            // With two members, Bobbin leaving ends the party: Alicia gets the Thai dissolve
            // notice and an empty party window.
            b.Do("click RanPartyWindow/Frame/Body/Leave");
            a.Until("ChatPeek", "ปาร์ตี้ถูกยุบแล้ว");
            a.Until("RanPartyWindow/Frame/Body/Empty", "Empty");
            // Both close their party windows (P toggles) before the second round.
            a.Do("key P");
            b.Do("key P");

            // Second round with Alicia as leader, so the Dissolve button is hers; Bobbin then gets
            // the same dissolve notice.
            Card(a, "Bobbin", "Invite");
            b.Until("RanPartyInviteWindow", "Alicia invites you to a party");
            b.Do("click RanPartyInviteWindow/Frame/Body/Yes");
            a.Do("key P");
            a.Until("RanPartyWindow/Frame/Body", "★ Alicia");
            a.Do("click RanPartyWindow/Frame/Body/Dissolve");
            b.Until("ChatPeek", "ปาร์ตี้ถูกยุบแล้ว");
            a.Do("key P");
        }
    

        /// <summary>Presses the window's key until the window shows (a key the same frame as another window's
        /// build can be lost).</summary>
        static string Open(PlayerDriver p, string key, string window)
        {
            // At most five presses, 10 frames apart, and none if the window already shows: the key
            // toggles, so pressing it with the window open would close it.
            for (int i = 0; i < 5 && p.Screen(window) == null; i++)
            {
                p.Do("key " + key);
                p.Do("frames 10");
            }
            // Until with an always-true test waits for the window however it reads and returns its
            // dump, so callers can assert on its contents.
            return p.Until(window, s => true);
        }

        [Fact]
        public void Friends_AddListOnlineBlockUnblock()
        {
            // Alicia's request shows in Bobbin's friend window, where the IncomingCatcher's Yes
            // accepts it.
            Card(a, "Bobbin", "AddFriend");
            Open(b, "F", "RanFriendWindow");
            b.Until("RanFriendWindow", "Alicia wants to be your friend");
            b.Do("click IncomingCatcher/Incoming/Yes");
            // Each side's list must then show the other with the Thai online mark; on Alicia's
            // side Bobbin is the first row, FRow0.
            Assert.Contains("ออนไลน์", b.Until("RanFriendWindow/Frame/Body/FriendList", "Alicia"));
            Assert.Contains("ออนไลน์", Open(a, "F", "RanFriendWindow/Frame/Body/FriendList/Content/FRow0"));
            a.Do("key F");

            // Blocking from the card puts Bobbin on the list behind Tab1, shown with the Thai
            // blocked mark.
            Card(a, "Bobbin", "Block");
            Open(a, "F", "RanFriendWindow");
            a.Do("click RanFriendWindow/Frame/Body/Tab1");
            Assert.Contains("Bobbin", a.Until("RanFriendWindow/Frame/Body/FriendList", "บล็อกอยู่"));
            b.Do("key F");
            // A whisper from the blocked player is refused, and he is told so in his peek.
            Say(b, "/w Alicia are you there");
            b.Until("ChatPeek", "Alicia บล็อกคุณอยู่");
            // Unblocking means tapping Bobbin's row, picking the sheet's item and confirming; the
            // Tab1 count drops back to zero and the chat confirms it.
            a.Do("click FRow0/Tap");
            a.Do("click Sheet/Item");
            a.Do("click Confirm/Yes");
            a.Until("RanFriendWindow/Frame/Body/Tab1", "บล็อก 0/");
            a.Until("ChatPeek", "Bobbin is no longer blocked");
            a.Do("key F");
        }

        [Fact]
        public void Whisper_FromTheCardAndToNobodyRefused()
        {
            // The Whisper button leaves the chat set to whisper Alicia, so the typed line needs no
            // /w prefix; the box is opened only if the card did not already open it.
            Card(b, "Alicia", "Whisper");
            if (b.Screen("ChatInput") == null) b.Do("click Button_chat");
            b.Do("type ChatInput psst alicia");
            b.Do("click Button_chatsend");
            a.Until("ChatPeek", "psst alicia");

            b.Do("wait 2");                                         // the send button takes a line every two seconds
            // A /w to a name that no player in the world has.
            b.Do("type ChatInput /w Nobodyhere hello");
            b.Do("click Button_chatsend");
            b.Do("click Button_chat");                              // the refusal is no whisper: the closed chat's peek shows it
            b.Until("ChatPeek", "Nobodyhere is not online");
        }
    

        /// <summary>Bobbin asks Alicia to a duel from her card; both say yes.</summary>
        void AskAndAcceptADuel()
        {
            // Bobbin is the asker: his own confirmation window, naming Alicia and the
            // keep-to-the-area rule, comes first, and only after his Yes does Alicia get the
            // request.
            Card(b, "Alicia", "Duel");
            b.Until("RanDuelInviteWindow/Frame/Body/Text", "Alicia");
            Assert.Contains("Keep to the area", b.Screen("RanDuelInviteWindow"));
            b.Do("click RanDuelInviteWindow/Frame/Body/Yes");
            a.Until("RanDuelInviteWindow/Frame/Body/Text", "Bobbin");
            Assert.Contains("Duel request", a.Screen("RanDuelInviteWindow"));
            a.Do("click RanDuelInviteWindow/Frame/Body/Yes");
        }

        [Fact]
        public void Duel_AskAcceptFightAndLeavingTheCircleLoses()
        {
            AskAndAcceptADuel();
            // Alicia's banner names her opponent, and Bobbin's shows FIGHT! once the fight starts.
            a.Until("DuelBanner", "Bobbin");
            b.Until("DuelBanner", "FIGHT!");
            // Alicia's ground z before she runs is the spot she walks back to afterwards.
            float z0 = PlayerDriver.Ground(a.Screen("Player")).z;
            a.Do("hold W 6");                                       // out of the 140-unit circle
            // Waits for either outcome and then asserts LOSE, so a WIN fails the assert at once
            // instead of running out the wait.
            Assert.Contains("LOSE", a.Until("DuelBanner/Big", s => s.Contains("LOSE") || s.Contains("WIN")));
            b.Until("DuelBanner/Big", "WIN");
            a.Do("wait 6");
            // Walks back in 0.2-second steps, at most 60, until she is within 10 units of z0; if
            // she is already there, no step is taken.
            for (int i = 0; i < 60 && PlayerDriver.Ground(a.Screen("Player")).z > z0 + 10f; i++)
            {
                a.Do("hold S 0.2");                                 // back by the other, for the tests after
                a.Do("frames 15");
            }
        }

        [Fact]
        public void Duel_HitsLandUntilTheOtherFalls()
        {
            b.Do("hold S 0.2");                                     // a step ends any swing he still holds (F, the friends key, is the attack key too)
            AskAndAcceptADuel();
            a.Until("DuelBanner", "FIGHT!");
            // Bobbin's HP label before the fight, so the next wait can tell that a hit landed.
            string hp = b.Screen("HPGroove/Label");
            a.Do("key F");                                          // the attack key: Alicia swings at Bobbin till he falls
            b.Until("HPGroove/Label", s => s != hp);
            // As in the other duel test, either outcome ends the wait and the assert then requires
            // WIN.
            Assert.Contains("WIN", a.Until("DuelBanner/Big", s => s.Contains("LOSE") || s.Contains("WIN")));
            b.Until("DuelBanner/Big", "LOSE");
            b.Until("HPGroove/Label", "\"1/");                     // a duel kills nobody
            if (a.Screen("RanFriendWindow") != null) a.Do("click RanFriendWindow/Frame/Close");   // F is the friends key too
        }

        [Fact]
        public void Emote_TheOtherSeesItPlayed()
        {
            // Precondition: Bobbin's view of Alicia is not in the Skill animator state before the
            // emote, so the later wait shows the gesture changed it.
            Assert.DoesNotContain("animator=Skill", b.Until("RemotePlayer_1_Alicia", "Model"));
            Open(a, "J", "RanEmoteWindow");
            a.Do("click Emote1");
            // The server's log line, naming Alicia as sender and Bobbin as target, is awaited
            // before Bobbin's screen is checked.
            game.Server.WaitFor("gesture 1 of 'Alicia' to 'Bobbin'");
            b.Until("RemotePlayer_1_Alicia", "Model  animator=Skill");          // Bobbin sees her play it: the gesture's state
            a.Do("key J");
        }

        [Fact]
        public void Mail_SendReadReturnDelete_PostageCharged()
        {
            Money(a, 5000);                                         // for the postage
            Open(a, "O", "RanPostBoxWindow/Frame/Body/Inbox/Compose");
            // Compose takes a recipient, a name check, the title and body, and then the
            // attachment.
            a.Do("click RanPostBoxWindow/Frame/Body/Inbox/Compose");
            a.Do("type Recver Bobbin");
            a.Do("click CheckName");
            a.Do("type RanPostBoxWindow/Frame/Body/Compose/Title Hello Bobbin");
            a.Do("type ContentBox A letter for you.");
            a.Do("click postbagView/Content/Cell7");                // her 2 Whetstones: the keypad offers the whole stack
            a.Do("click NumOK");
            a.Until("RanPostBoxWindow/Frame/Body/Compose/AttachLine", "Whetstone x2");
            // The postage shown is about 2,000, which the final money check relies on: 5,000 -
            // 2,000 = 3,000.
            Assert.Contains("ค่าส่ง ~2,000", a.Screen("RanPostBoxWindow/Frame/Body/Compose/Fee"));
            a.Do("click RanPostBoxWindow/Frame/Body/Compose/Send");
            // Sending returns Alicia to the inbox, where the Compose button shows again.
            a.Until("RanPostBoxWindow/Frame/Body/Inbox", "Compose");

            Open(b, "O", "RanPostBoxWindow/Frame/Body/Inbox/Row0");
            b.Until("RanPostBoxWindow/Frame/Body/Inbox", "Alicia - Hello Bobbin");
            // Bobbin opens the letter, takes the two Whetstones (the attach line then shows the
            // Thai taken mark), and sends the letter back; his inbox is then empty.
            b.Do("click RanPostBoxWindow/Frame/Body/Inbox/Row0");
            b.Until("RanPostBoxWindow/Frame/Body/Read/ContentBox", "A letter for you.");
            b.Until("RanPostBoxWindow/Frame/Body/Read/Attach", "Whetstone x2");
            b.Do("click RanPostBoxWindow/Frame/Body/Read/Take");
            b.Until("RanPostBoxWindow/Frame/Body/Read/Attach", "(รับของแล้ว)");
            b.Do("click RanPostBoxWindow/Frame/Body/Read/Return");
            b.Until("RanPostBoxWindow/Frame/Body/Inbox", s => !s.Contains("Row0"));

            // Alicia's inbox is refreshed by hand to see the returned letter, now from Bobbin;
            // deleting it takes two taps.
            a.Do("click RanPostBoxWindow/Frame/Body/Inbox/Refresh");
            a.Until("RanPostBoxWindow/Frame/Body/Inbox", "Bobbin - Hello Bobbin");
            a.Do("click RanPostBoxWindow/Frame/Body/Inbox/Row0");
            a.Until("RanPostBoxWindow/Frame/Body/Read", "A letter for you.");
            a.Do("click RanPostBoxWindow/Frame/Body/Read/Delete");
            a.Do("click RanPostBoxWindow/Frame/Body/Read/Delete");  // the second tap confirms
            a.Until("RanPostBoxWindow/Frame/Body/Inbox", s => !s.Contains("Row0"));
            a.Do("key O");
            b.Do("key O");
            Assert.Contains("Count7  text=\"4\"", Open(b, "I", "RanInventoryWindow/Frame/Body/Right/invView/Content"));   // his 2 and hers
            // Alicia's slot 7 count is empty: her whole stack went with the letter.
            Assert.Contains("Count7  text=\"\"", Open(a, "I", "RanInventoryWindow/Frame/Body/Right/invView/Content"));
            Assert.Contains("Value  text=\"3,000\"", a.Screen("RanInventoryWindow/Frame/Body/Right/Money"));   // 5,000 less the postage
            a.Do("key I");
            b.Do("key I");
        }
    

        [Fact]
        public void QuickChat_EditedLineSentWithAlt()
        {
            a.Do("click Button_quickChat");
            // Edit writes a new line into the F5 field of the quick chat edit window.
            a.Do("click RanQuickChatWindow/Frame/Body/List/Edit");
            a.Do("type RanQuickChatEditWindow/Frame/Body/F5 meet at the gate");
            a.Do("click RanQuickChatEditWindow/Frame/Body/Ok");
            // Alt is held and Digit6 pressed; Bobbin then opens his chat, finds the line with her
            // name in the log, and closes the chat.
            a.Do("hold LeftAlt 0.5");
            a.Do("key Digit6");
            b.Do("click Button_chat");
            Assert.Contains("Alicia", b.Until("ChatScroll", "meet at the gate"));
            b.Do("click Button_chat");
        }

        [Fact]
        public void ItemInChat_SharedFromTheBag_TheServersChipOpensItsInfoOnTheOthersScreen()
        {
            Open(a, "I", "RanInventoryWindow/Frame/Body/Right/invView/Content");
            a.Do("click RanInventoryWindow/Frame/Body/Right/invView/Content/Cell0");
            // Cell0 holds her Padded Knuckles; the detail pane must name them before Share is
            // pressed.
            a.Until("RanInventoryWindow/Frame/Body/Detail", "Name  text=\"Padded Knuckles\"");
            a.Do("click RanInventoryWindow/Frame/Body/Detail/DetailBtn3");           // Share: the chip goes into her chat line
            a.Until("ChatInput", "input=\"[Padded Knuckles] \"");
            // The typed words follow the chip already in the input, as Bobbin's log line shows.
            a.Do("type ChatInput for sale");
            a.Do("click Button_chatsend");
            // With her bag and chat box closed, Bobbin opens his chat.
            a.Do("key I");
            a.Do("click Button_chat");
            b.Do("click Button_chat");
            b.Until("ChatScroll", "<color=#FFD84A>[Padded Knuckles]</color><color=#FFFFFF> for sale");   // the chip the server made
            // clicktext clicks the chip's text inside the log, and the info window then shows the
            // item.
            b.Do("clicktext ChatScroll/Viewport/Log [Padded Knuckles]");
            b.Until("RanItemInfoWindow/Frame/Body/Viewed", "Name  text=\"Padded Knuckles\"");   // her item's record, asked of the server
            b.Do("click RanItemInfoWindow/Frame/Close");
            b.Do("click Button_chat");
        }

        [Fact]
        public void Inspect_TheOthersCharacter_TheDamageAndDefenceOfHerSheet()
        {
            a.Do("key C");
            // Alicia's own status sheet, read once: rows DerivedValue0 to 2 hold the figures
            // compared below.
            string sheet = a.Until("RanStatusWindow", "DerivedValue1");
            a.Do("key C");
            // Refer on her card opens Bobbin's view of her character.
            Card(b, "Alicia", "Refer");
            string info = b.Until("Ep7CharInfoViewWindow", "Alicia");
            Assert.Contains("Lv. 1", info);
            foreach (var (row, label) in new[] { (0, "ความแรงต่ำสุด"), (1, "ความแรงสูงสุด"), (2, "ป้องกัน") })   // her damage and defence, as her sheet says
            {
                // Takes the digits of that row's text, e.g. DerivedValue0  text="12" gives 12, and
                // the view must show the same number after the matching label.
                string value = Regex.Match(sheet, $"DerivedValue{row}  text=\"(\\d+)\"").Groups[1].Value;
                Assert.Matches($"\"{label}\"\\s+Text  text=\"{value}\"", info);
            }
            b.Do("click Ep7CharInfoViewWindow/Frame/Close");
        }

        /// <summary>With that money set, asks the club clerk to raise the club to rank 2 until the chat gives that answer.</summary>
        internal static void RaiseRank(PlayerDriver p, int money, string answer)
        {
            Money(p, money);
            // TapUntil taps the clerk until its talk window lists the raise choice; Row#2 is then
            // picked, and the make window must show the rank asked for.
            p.TapUntil("Mob_2000117_crow117", "RanNpcTalkWindow/Frame/Body/Rows", "Raise the club's rank");
            p.Do("click RanNpcTalkWindow/Frame/Body/Rows/Content/Row#2");
            p.Until("RanClubMakeWindow", "Rank 2");
            p.Do("click RanClubMakeWindow/Frame/Body/Ok");
            p.Until("ChatPeek", answer);
        }

        /// <summary>Taps the club clerk, picks its first choice (found a club) and makes a club of that name in the make window.</summary>
        internal static void MakeClub(PlayerDriver p, string name)
        {
            p.TapUntil("Mob_2000117_crow117", "RanNpcTalkWindow/Frame/Body/Rows", "Found a club");
            // Row, with no index, is the first choice. The result is not awaited here: callers
            // wait for the founded or taken line themselves.
            p.Do("click RanNpcTalkWindow/Frame/Body/Rows/Content/Row");
            p.Until("RanClubMakeWindow", "Name the club you want to found");
            p.Do("type RanClubMakeWindow/Frame/Body/Field " + name);
            p.Do("click RanClubMakeWindow/Frame/Body/Ok");
        }

        [Fact]
        public void Club_MakeNameTakenInviteMembersNoticeLeaveDissolve()
        {
            MakeClub(a, "Lanterns");
            a.Until("ChatPeek", "The club Lanterns is founded");
            // Bobbin is refused the lower-case name, so the check treats 'lanterns' as taken by
            // 'Lanterns'.
            MakeClub(b, "lanterns");
            b.Until("ChatPeek", "The name lanterns is taken by another club");

            // ClubInvite asks Bobbin, and his Yes makes him the second member, row M2 in Alicia's
            // info pane, where Alicia carries the tag that Dissolve also looks for.
            Card(a, "Bobbin", "ClubInvite");
            b.Until("RanClubAskWindow", "Join the club Lanterns? (Alicia asks you)");
            b.Do("click RanClubAskWindow/Frame/Body/Yes");
            a.Until("ChatPeek", "Bobbin joined the club");
            // The /c prefix sends on the club channel.
            Say(a, "/c hello club");
            b.Until("ChatPeek", "hello club");
            Open(a, "G", "RanClubWindow");
            Assert.Contains("[หัวหน้า] Alicia", a.Until("RanClubWindow/Frame/Body/InfoPane", "M2"));
            Open(b, "G", "RanClubWindow");
            Assert.Contains("Bobbin", b.Until("RanClubWindow/Frame/Body/InfoPane", "[หัวหน้า] Alicia"));

            // Only Alicia edits the notice, and Bobbin's open window must show it.
            a.Do("click RanClubWindow/Frame/Body/InfoPane/NoteCard/EditNotice");
            a.Do("type Entry/Field Meet at the well at dusk");
            a.Do("click Entry/Ok");
            b.Until("RanClubWindow/Frame/Body/InfoPane/NoteCard/Notice", "Meet at the well at dusk");

            // Bobbin leaves and confirms; his window shows the Thai not-in-a-club text, and
            // Alicia's rank line reads [1/15].
            b.Do("click RanClubWindow/Frame/Body/InfoPane/Head/Leave");
            b.Do("click Sheet/Item");                                   // confirm
            b.Until("RanClubWindow/Frame/Body/Empty", "ยังไม่ได้เข้าคลับ");
            a.Until("RanClubWindow/Frame/Body/InfoPane/Head/Rank", "[1/15]");

            a.Do("key G");                                              // the rank at the clerk: refused while her purse is short of it
            // First with 0 money, refused at the cost of 1000, then with 5000, accepted; her rank
            // line then goes from [1/15] to [1/20].
            foreach (int money in new[] { 0, 5000 })
                RaiseRank(a, money, money == 0 ? "The next rank costs 1000" : "The club rises a rank");
            Open(a, "G", "RanClubWindow");
            a.Until("RanClubWindow/Frame/Body/InfoPane/Head/Rank", "[1/20]");
            a.Do("key G");

            b.Do("key G");                                              // his own club, allied to hers at her ask
            MakeClub(b, "Embers");
            b.Until("ChatPeek", "The club Embers is founded");
            // Alliance is asked from Alicia's card; Bobbin's ask names her club, Lanterns, and
            // after his Yes her alliance line reads Alliance 2.
            Card(a, "Bobbin", "Alliance");
            b.Until("RanClubAskWindow", "Lanterns");
            b.Do("click RanClubAskWindow/Frame/Body/Yes");
            a.Until("ChatPeek", "The clubs are allied");
            Open(a, "G", "RanClubWindow");
            a.Until("RanClubWindow/Frame/Body/InfoPane/Head/Alliance", "Alliance 2");
            Open(b, "G", "RanClubWindow");
            b.Do("click RanClubWindow/Frame/Body/InfoPane/Head/Alliance");
            b.Until("Sheet", "Lanterns, Embers");
            b.Do("click Sheet/Item");                                   // leave the alliance, then confirm
            b.Do("click Sheet/Item");
            b.Until("ChatPeek", "Your club left the alliance");
            a.Until("RanClubWindow/Frame/Body/InfoPane/Head/Alliance", s => !s.Contains("Alliance 2"));
            b.Do("click RanClubWindow/Frame/Body/InfoPane/M2/Tap");     // his own row: his club dissolved
            b.Do("click Sheet/Item");
            b.Do("click Sheet/Item");
            b.Until("RanClubWindow/Frame/Body/Empty", "ยังไม่ได้เข้าคลับ");

            a.Do("click RanClubWindow/Frame/Body/InfoPane/M1/Tap");     // her own row: dissolve, then confirm
            a.Do("click Sheet/Item");
            a.Do("click Sheet/Item");
            a.Until("ChatPeek", "The club is dissolved");
            a.Until("RanClubWindow/Frame/Body/Empty", "ยังไม่ได้เข้าคลับ");
            a.Do("key G");
            b.Do("key G");
        }

        // ---- club battle, the join from the finder and the question-box option, refuse trade -------------------

        /// <summary>Opens the club window (G) on its battle pane.</summary>
        static string BattlePane(PlayerDriver p, string text)
        {
            // Tab3 is the battle pane. The returned dump is the pane once it holds the given text,
            // and the window is left open for the caller.
            Open(p, "G", "RanClubWindow");
            p.Do("click RanClubWindow/Frame/Body/Tab3");
            return p.Until("RanClubWindow/Frame/Body/BattlePane", text);
        }

        /// <summary>The master's own row in the club window: dissolve, then confirm.</summary>
        static void Dissolve(PlayerDriver p, string master)
        {
            Open(p, "G", "RanClubWindow");
            p.Do("click RanClubWindow/Frame/Body/Tab0");
            // Tab0 shows the info pane with the member rows.
            string pane = p.Until("RanClubWindow/Frame/Body/InfoPane", "[หัวหน้า] " + master);
            // Member rows are headed by lines like '\n  M1\n'; of the headers before the master's
            // tag, the last is his row. E.g. a pane '\n  M1\n ... [tag] Alicia' gives M1, even
            // when other rows follow.
            string row = Regex.Matches(pane.Substring(0, pane.IndexOf("[หัวหน้า] " + master)), "\\n  (M\\d+)\\r?\\n")[^1].Groups[1].Value;
            p.Do($"click RanClubWindow/Frame/Body/InfoPane/{row}/Tap");
            // The first sheet item picks dissolve, the second confirms, as in the club test.
            p.Do("click Sheet/Item");
            p.Do("click Sheet/Item");
            p.Until("RanClubWindow/Frame/Body/Empty", "ยังไม่ได้เข้าคลับ");
            p.Do("key G");
        }

        [Fact]
        public void ClubBattle_TooShortRefused_AskedAndBegunOnBothScreens_ArmisticeAgreed_Submission()
        {
            MakeClub(a, "Sparks");
            a.Until("ChatPeek", "The club Sparks is founded");
            MakeClub(b, "Tides");
            b.Until("ChatPeek", "The club Tides is founded");

            // Alicia, master of Sparks, declares on Bobbin's club from his card; 5 minutes is
            // below the least allowed, so a notice refuses it and Bobbin gets no ask.
            Card(a, "Bobbin", "ClubBattle");
            a.Until("RanClubBattleDeclareWindow/Frame/Body/ClubName", "Tides");
            a.Do("type RanClubBattleDeclareWindow/Frame/Body/Min 5");
            a.Do("click RanClubBattleDeclareWindow/Frame/Body/Ok");
            a.Until("NoticePill", "ระยะเวลาท้าดวลที่น้อยที่สุดที่กำหนดได้ คือ 0 ชั่วโมง 10 นาที");
            Assert.Null(b.Screen("RanClubBattleAskWindow"));

            Card(a, "Bobbin", "ClubBattle");                                         // the ten minutes offered
            a.Do("click RanClubBattleDeclareWindow/Frame/Body/Ok");
            b.Until("RanClubBattleAskWindow", "สโมสร Sparks ได้ส่งคำขอเล่นคลับแบทเทิล");
            b.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            b.Until("NoticePill", "คลับแบทเทิลระหว่างสโมสร Tides กับ Sparks เริ่มต้นแล้ว");
            // Each side's pane names the other club after [VS].
            BattlePane(a, "[VS] Tides");
            BattlePane(b, "[VS] Sparks");

            // War0 picks the first war in the pane. Armistice is asked and confirmed, and once
            // Bobbin agrees Alicia's pane shows the Thai no-battle text.
            a.Do("click RanClubWindow/Frame/Body/BattlePane/War0");
            a.Do("click RanClubWindow/Frame/Body/BattlePane/Armistice");
            a.Do("click RanClubBattleAskWindow/Frame/Body/Yes");                     // confirm the ask
            b.Until("RanClubBattleAskWindow", "สโมสร Sparks ได้ขอพักรบ");
            b.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            a.Until("RanClubWindow/Frame/Body/BattlePane", "ไม่มีศึกสโมสรที่กำลังดำเนินอยู่");
            b.Until("NoticePill", "ได้ตกลงพักรบคลับแบทเทิลกับสโมสร Sparks");
            a.Do("key G");

            // A new battle; this time Bobbin, the asked side, submits, and both get a notice of
            // it.
            Card(a, "Bobbin", "ClubBattle");
            a.Do("click RanClubBattleDeclareWindow/Frame/Body/Ok");
            b.Until("RanClubBattleAskWindow", "Sparks");
            b.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            b.Until("RanClubWindow/Frame/Body/BattlePane", "[VS] Sparks");
            b.Do("click RanClubWindow/Frame/Body/BattlePane/War0");
            b.Do("click RanClubWindow/Frame/Body/BattlePane/Submit");
            b.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            b.Until("NoticePill", "ยอมแพ้คลับแบทเทิลกับสโมสร Sparks");
            a.Until("NoticePill", "สโมสร Tides ได้ยอมแพ้คลับแบทเทิล");
            b.Until("RanClubWindow/Frame/Body/BattlePane", "ไม่มีศึกสโมสรที่กำลังดำเนินอยู่");
            b.Do("key G");
            // Both clubs are dissolved by their masters, leaving no club behind.
            Dissolve(a, "Alicia");
            Dissolve(b, "Bobbin");
        }

        [Fact]
        public void Party_AThirdAsksToJoinFromTheFinder_DeclinedThenTaken_TheMastersQuestionBoxOption()
        {
            // A third player, Carol, is brought in, and Alicia forms a party with Bobbin before
            // Carol looks for it.
            var c = game.InWorld("Carol");
            Card(a, "Bobbin", "Invite");
            b.Until("RanPartyInviteWindow", "Alicia invites you to a party");
            b.Do("click RanPartyInviteWindow/Frame/Body/Yes");
            Open(a, "P", "RanPartyWindow");
            a.Until("RanPartyWindow/Frame/Body", "Bobbin");
            a.Do("key P");

            // Carol asks to join from the finder twice: Alicia declines the first ask, which is
            // awaited in the server log, and takes the second.
            foreach (bool yes in new[] { false, true })
            {
                Open(c, "P", "RanPartyWindow");
                c.Do("click RanPartyWindow/Frame/Body/Finder");
                c.Do("click RanPartyFinderWindow/Frame/Body/Search");
                c.Until("RanPartyFinderWindow/Frame/Body/List", "Alicia");
                // R0/Join is the join button of the first row, Alicia's party.
                c.Do("click R0/Join");
                a.Until("RanPartyJoinAskWindow", "Carol");
                a.Do("click RanPartyJoinAskWindow/Frame/Body/" + (yes ? "Yes" : "No"));
                if (!yes) game.Server.WaitFor("join ask declined by 'Alicia'", 20);
                c.Do("click RanPartyFinderWindow/Frame/Close");
                c.Do("key P");
            }
            // Carol's window then shows Alicia as leader.
            Open(c, "P", "RanPartyWindow");
            c.Until("RanPartyWindow/Frame/Body", "★ Alicia");
            c.Do("key P");

            a.Do("click RanQuestionItemDisplay/QBox/Icon");                           // the master closes the question boxes
            game.Server.WaitFor("question boxes closed", 20);
            // The second tap opens the boxes again, so the option ends as it began.
            a.Do("click RanQuestionItemDisplay/QBox/Icon");
            game.Server.WaitFor("question boxes open", 20);

            Open(a, "P", "RanPartyWindow");
            // With three members, the leader's Dissolve sends Carol the Thai dissolve notice.
            a.Do("click RanPartyWindow/Frame/Body/Dissolve");
            c.Until("ChatPeek", "ปาร์ตี้ถูกยุบแล้ว");
            a.Do("key P");
            c.Do("hold D 2");                                                  // off the start spot, where she would hide Alicia from the others' taps
        }

        [Fact]
        public void RefuseTrade_TheOptionOn_ATradeAskedOfHerIsRefusedByTheServer()
        {
            // The option's toggle as it is named in the option window.
            const string refuse = "ปฏิเสธคำขอแลกเปลี่ยนอัตโนมัติ (Refuse Trade)_Box";
            // Pass one turns the option on and tests it; pass two turns it off again and breaks,
            // so a later test finds trades taken.
            foreach (bool on in new[] { true, false })
            {
                ProgressTests.Menu(a, "options");
                a.Do("click เกมBtn");
                // Before each click the toggle must read the old state, and after it the new one.
                a.Until("RanOptionWindow", refuse + "  toggle " + (on ? "off" : "on"));
                a.Do("click \"" + refuse + "\"");
                a.Until("RanOptionWindow", refuse + "  toggle " + (on ? "on" : "off"));
                a.Do("click RanOptionWindow/TitleBar/XBtn");
                if (!on) break;
                // The server's log shows the option reached it before Bobbin asks.
                game.Server.WaitFor("'Alicia' refuses trades", 20);
                Card(b, "Alicia", "Trade");
                // Bobbin sees the same refusal as when Alicia says No, but Alicia never gets an
                // invite window, and the server log names the automatic refusal.
                b.Until("ChatPeek", "Alicia turned down the trade");
                game.Server.WaitFor("trade: 'Alicia' refuses trades", 20);
                Assert.Null(a.Screen("RanTradeInviteWindow"));
            }
            // After the loop the server logs that she takes trades again.
            game.Server.WaitFor("'Alicia' takes trades", 20);
        }

        [Fact]
        public void AllianceBattle_TheChiefDeclaresOnAThirdClub_AskedAndBegunOnAllSides_TheChiefSubmits()
        {
            var c = game.InWorld("Carol");
            MakeClub(a, "Sparks");
            a.Until("ChatPeek", "The club Sparks is founded");
            MakeClub(b, "Tides");
            b.Until("ChatPeek", "The club Tides is founded");
            MakeClub(c, "Stones");
            c.Until("ChatPeek", "The club Stones is founded");
            c.Do("hold D 2");                                                  // off the start spot and the clerk, where the others tap her
            // Bobbin's Tides allies to Alicia's Sparks before the battle is declared on Carol's
            // Stones.
            Card(a, "Bobbin", "Alliance");
            b.Until("RanClubAskWindow", "Sparks");
            b.Do("click RanClubAskWindow/Frame/Body/Yes");
            a.Until("ChatPeek", "The clubs are allied");

            a.Until("RemotePlayer_3_Carol", "RemotePlayer_3_Carol");
            // Card cannot tap Carol, so the tap loop is done by hand: a tap window without the
            // AllianceBattle button is closed, 20 frames pass, and Carol is tapped again, up to 15
            // times.
            for (int i = 0; i < 15 && a.Screen("RanPlayerTapWindow/Frame/Body/AllianceBattle") == null; i++)
            {
                if (a.Screen("RanPlayerTapWindow") != null) { a.Do("click RanPlayerTapWindow/Frame/Close"); a.Do("frames 20"); }
                a.Process.Send("tap RemotePlayer_3_Carol");
                a.Process.WaitFor("^(ok tap$|player: tap: )", 60);
                a.Do("frames 40");
            }
            a.Do("click RanPlayerTapWindow/Frame/Body/AllianceBattle");
            // The declare window names Stones; Btn_ok sends the challenge, and Carol's window
            // names Sparks.
            a.Until("Ep7AllianceBattleWindow", "Stones");
            a.Do("click Ep7AllianceBattleWindow/Frame/Body/Footer/Btn_ok");
            c.Until("Ep7AllianceBattleWindow", "'Sparks' ท้าศึกพันธมิตร");
            c.Do("frames 5");
            c.Do("click Ep7AllianceBattleWindow/Frame/Body/Footer/Btn_yes");
            BattlePane(a, "[ศึกพันธมิตร] Stones");
            BattlePane(b, "[ศึกพันธมิตร] Stones");                              // the chief's ally fights on her side
            BattlePane(c, "[ศึกพันธมิตร] Sparks");
            // Bobbin and Carol close their windows, while Alicia's stays open on the battle pane
            // for her submission.
            b.Do("key G");
            c.Do("key G");

            // Alicia submits from War0, and her pane then shows no battle.
            a.Do("click RanClubWindow/Frame/Body/BattlePane/War0");
            a.Do("click RanClubWindow/Frame/Body/BattlePane/Submit");
            a.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            a.Until("RanClubWindow/Frame/Body/BattlePane", "ไม่มีศึกสโมสรที่กำลังดำเนินอยู่");
            // WaitFor takes a pattern, hence the escaped brackets around the 5.
            game.Server.WaitFor("alliance battle of 'Stones' over \\(5\\)", 20);
            a.Do("key G");
            // Carol's own pane must show no battle either.
            BattlePane(c, "ไม่มีศึกสโมสรที่กำลังดำเนินอยู่");
            c.Do("key G");
            // Each master dissolves their own club.
            Dissolve(b, "Bobbin");
            Dissolve(a, "Alicia");
            Dissolve(c, "Carol");
        }
    }
}
