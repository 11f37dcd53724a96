using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The stand-in with a schedule for these tests: Tyranny over, Capture the Flag and Party Battlegrounds
    /// starting in 15 and 10 minutes, the lucky draw 45 s after the start, everything else running now; Gambler a GM.</summary>
    public sealed class WarsEventsGame : Game
    {
        public WarsEventsGame() : base("--schedule tyranny=-7200+3600,ctf=900+1800,pbg=600+1800,lucky=45 --gm gambler1") { }
    }

    /// <summary>The stand-in for the war fields: Club Death Match taking registrations for its first 120 s (a slow machine
    /// takes more than a minute to bring both players in and their clubs registered), then fought for 50 s, Party
    /// Battlegrounds fought from 190 s for 75 s (each then its reward turn); the rest running now. Its channel is
    /// numbered 0, where the client takes Club Death Match; Alicia and Bobbin GMs, their money set from the chat.</summary>
    public sealed class WarFieldsGame : Game
    {
        public WarFieldsGame() : base("--schedule cdm=120+50,pbg=190+75 --first-channel 0 --gm alicia1 --gm bobbin1") { }
    }

    /// <summary>The war fields after registration, with two characters, on a schedule of their own (the battle has to come
    /// after the registration within the test).</summary>
    public sealed class WarFieldsTests : IClassFixture<WarFieldsGame>
    {
        readonly WarFieldsGame m_game;
        public WarFieldsTests(WarFieldsGame game) { m_game = game; }

        const string PbgFooter = "Ep7WoePbgWindow/Frame/Body/Footer", CdmFooter = "Ep7CdmWindow/Frame/Body/Footer";

        static void Hub(PlayerDriver p, string tab)
        {
            p.Do("key Backquote");
            p.Until("RanMenuWindow", "Cell_pvp");
            p.Do("click Cell_pvp");
            p.Until("Ep1WarWindow", "Btn_" + tab);
            p.Do("click Btn_" + tab);
        }

        /// <summary>Taps the world object once nothing covers it (a name plate may, while the world settles).</summary>
        static void TapWhenShown(PlayerDriver p, string target)
        {
            for (int i = 0; ; i++)
            {
                p.Process.Send("tap " + target);
                string answer = p.Process.WaitFor("^(ok \\w+$|player: \\w+: )", 60).Value;
                if (answer.StartsWith("ok ")) return;
                Assert.True(i < 10, answer);
                p.Do("frames 30");
            }
        }

        /// <summary>Walks in short steps (a slow frame walks less) until the player's x is there, then lets the move reach the server.</summary>
        static void WalkUntil(PlayerDriver p, string key, System.Func<float, bool> there)
        {
            for (int i = 0; ; i++)
            {
                string at = p.Until("Player", s => s.StartsWith("Player  at ("));
                if (there(PlayerDriver.Ground(at).x)) break;
                Assert.True(i < 40, at);
                p.Do("hold " + key + " 0.25");
                p.Do("wait 0.3");
            }
            p.Do("wait 1");
        }

        /// <summary>Club Death Match's register button in its window (the hub's tab) until the notice says that, the window closed.</summary>
        static void CdmRegister(PlayerDriver p, string notice)
        {
            Hub(p, "wtab4");
            p.Until(CdmFooter, "Btn_reg");
            p.Do("click " + CdmFooter + "/Btn_reg");
            p.Until("NoticePill", notice);
            p.Do("click Ep7CdmWindow/Frame/Close");
        }

        [Fact]
        public void Fields_CdmAndPbgMoveTheRegisteredOn_AFallIsRevived_TheRewardLetsThemLeave_TyrannyRanks_CtfFlagsCapture_ACtfFoeFallsAndIsRevived()
        {
            var a = m_game.InWorld("Alicia");
            var b = m_game.InWorld("Bobbin");
            foreach (var (p, club) in new[] { (a, "Lanterns"), (b, "Embers") })                                   // a club each, on channel 0
            {
                Hub(p, "wtab6");
                p.Until(PbgFooter, "Btn_reg");
                p.Do("click " + PbgFooter + "/Btn_reg");
                p.Until("Ep7WoePbgWindow", "ลงทะเบียนแล้ว");
                p.Do("click Ep7WoePbgWindow/Frame/Close");
                SocialTests.MakeClub(p, club);
                p.Until("ChatPeek", $"The club {club} is founded");
                CdmRegister(p, "Your club's rank is too low.");                                   // below the rank: the client refuses
                SocialTests.RaiseRank(p, 1000, "The club rises a rank");
                CdmRegister(p, "Your club is registered for the club death match.");
            }
            a.Until("Ep7CdmBoard", s => s.Contains("(CDM) · ความคืบหน้าศึก"), 150);                                  // the battle: both on its field (map 232)
            b.Until("Ep7CdmBoard", "(CDM) · ความคืบหน้าศึก");
            a.Until("RanHudMobile", "[0] Club Death Match");                                     // the HUD's clock line names the field
            a.Until("", s => !s.Contains("LoadingCanvas"));
            a.Until("RemotePlayer_*_Bobbin", "Bobbin");
            a.Do("tap RemotePlayer_*_Bobbin");                                                     // another club: a foe
            b.Until("DeathCanvas", s => s.Contains("จะคืนชีพในอีก"), 60);                          // fallen: the war's revive counts down
            b.Until("", s => !s.Contains("DeathCanvas"), 30);                                      // revived (5023 → 5024)
            Assert.Contains("อันดับ <b>2</b>", b.Until("Ep7CdmBoard", "ฆ่า 0  ตาย 1"));
            Assert.Contains("อันดับ <b>1</b>", a.Until("Ep7CdmBoard", "ฆ่า 1  ตาย 0"));
            foreach (var p in new[] { a, b })
            {
                p.Do("click Ep7CdmBoard/Board/Rank");                                              // the ranking: both clubs
                p.Until("Ep7CdmWindow", s => s.Contains("Lanterns") && s.Contains("Embers"));
                p.Do("click Ep7CdmWindow/Frame/Close");
            }
            a.Until("Ep7CdmBoard", s => s.Contains("(CDM) · ความคืบหน้ารางวัล"), 60);                                // the battle over: the reward turn
            foreach (var p in new[] { a, b })
            {
                p.Do("click Ep7CdmBoard/Board/Leave");
                p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
                p.Until("", s => !s.Contains("(CDM) ·"));                                        // off the field
            }

            a.Until("Ep7WoePbgBoard", s => s.Contains("PBG · กำลังรบ"), 150);                                       // the battle: both on its field
            b.Until("Ep7WoePbgBoard", "PBG · กำลังรบ");
            a.Until("", s => !s.Contains("LoadingCanvas"));
            a.Until("RemotePlayer_*_Bobbin", "Bobbin");
            a.Do("tap RemotePlayer_*_Bobbin");                                                     // no party: foes
            b.Until("Ep7WoePbgBoard", s => s.Contains("ฟื้นที่จุดเกิดในอีก"), 60);                                   // fallen: the war's revive counts down
            Assert.Contains("ตาย 1", b.Until("Ep7WoePbgBoard", s => !s.Contains("ฟื้นที่จุดเกิด"), 30));   // revived, its fall on the board
            Assert.Contains("อันดับ 1", a.Until("Ep7WoePbgBoard", "ฆ่า 1"));
            a.Until("Ep7WoePbgBoard", s => s.Contains("PBG · แจกรางวัล"), 90);                                       // the battle over: the reward turn
            foreach (var p in new[] { a, b })
            {
                p.Do("click Ep7WoePbgBoard/Board/Leave");
                p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
                p.Until("", s => !s.Contains("PBG ·"));                                          // off the field
            }

            Hub(a, "wtab0");                                                                       // Tyranny, running: its field ranking
            a.Until("Ep1WarWindow/Frame/Body/Footer", "Btn_reg");
            a.Do("click Ep1WarWindow/Frame/Body/Footer/Btn_reg");
            a.Until("NoticePill", "You are registered for Tyranny");
            a.Do("click Ep1WarWindow/Frame/Body/Footer/Btn_rejoin");
            a.Until("Ep1WarBoard", "Tyranny · กำลังรบ");                                          // on its field (map 222)
            Hub(a, "wtab3");
            a.Until("Ep1WarWindow", "(คุณ) Alicia");
            a.Do("click Ep1WarWindow/Frame/Close");
            a.Do("click Ep1WarBoard/Board/Leave");
            a.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            a.Until("", s => !s.Contains("Tyranny · "));

            Hub(a, "wtab2");                                                                       // CTF, running
            a.Until("Ep1WarWindow/Frame/Body/Footer", s => s.Split("Btn_rejoin").Length == 2);   // the last tab's buttons go at the frame's end
            a.Do("click Ep1WarWindow/Frame/Body/Footer/Btn_rejoin");
            a.Until("NoticePill", "You are not registered for Capture the Flag.");                 // not registered: refused
            a.Do("click Ep1WarWindow/Frame/Body/Footer/Btn_regA");
            a.Until("Ep1WarWindow", "ลงทะเบียนแล้ว (ทีมแดง)");
            a.Do("click Ep1WarWindow/Frame/Body/Footer/Btn_rejoin");
            a.Until("Ep1WarBoard", "ชิงธง");
            a.Until("", s => !s.Contains("LoadingCanvas"));
            WalkUntil(a, "D", x => x >= 24f);                                                      // over to the blue flag (x 30)
            TapWhenShown(a, "Mob_5102_crow131");                                                   // within reach: taken
            a.Do("wait 1");
            WalkUntil(a, "A", x => x <= -24f);                                                     // home with it (x -30): a capture
            Assert.Contains("คะแนน 30", a.Until("Ep1WarBoard", "ทีมแดง  ธง 1"));

            Hub(b, "wtab2");                                                                       // Bobbin on the blue team: a fall between players
            b.Do("click Ep1WarWindow/Frame/Body/Footer/Btn_regB");
            b.Until("Ep1WarWindow", "ลงทะเบียนแล้ว (");
            b.Do("click Ep1WarWindow/Frame/Body/Footer/Btn_rejoin");
            b.Until("Ep1WarBoard", "ชิงธง");
            b.Until("", s => !s.Contains("LoadingCanvas"));
            a.Until("RemotePlayer_*_Bobbin", "Bobbin");
            TapWhenShown(a, "RemotePlayer_*_Bobbin");                                              // the other team: a foe
            b.Until("DeathCanvas", s => s.Contains("จะคืนชีพในอีก"), 60);                          // fallen: the war's revive counts down
            b.Until("", s => !s.Contains("DeathCanvas"), 30);                                      // revived (4805 → 3582)
            Assert.Contains("ตาย 1  คะแนน 0", b.Until("Ep1WarBoard", "ทีมน้ำเงิน  ธง 0  ฆ่า 0  ตาย 1"));
            a.Until("Ep1WarBoard", "ของคุณ: อันดับ 1  ฆ่า 1");
        }
    }

    /// <summary>Wars and events, driven through the player against the game server stand-in's schedule.</summary>
    public sealed class WarsEventsTests : IClassFixture<WarsEventsGame>
    {
        readonly WarsEventsGame m_game;
        public WarsEventsTests(WarsEventsGame game) { m_game = game; }

        PlayerDriver OpenMenu(string name, string cell)
        {
            var p = m_game.InWorld(name);
            p.Do("key Backquote");
            p.Until("RanMenuWindow", cell);
            p.Do("click " + cell);
            return p;
        }

        [Fact]
        public void PvpHub_OverIsRefused_RunningIsEnteredWithItsBoard_RegistrationOnlyRegisters()
        {
            var a = OpenMenu("Alicia", "Cell_pvp");
            string hub = a.Until("Ep1WarWindow", "<b>Tyranny</b>");
            Assert.Contains("ยังไม่เริ่ม", hub);                                                    // over: not running
            Assert.Contains("Party Battlegrounds", hub);                                           // the Ep7 wars' tabs: they have a state
            a.Do("click Btn_reg");
            a.Until("NoticePill", "Tyranny is not taking registrations now");                  // refused: not possible

            a.Do("click Btn_wtab5");                                                             // War of Emperium, running: a war of clubs
            a.Until("Ep7WoePbgWindow/Frame/Body/Footer", "Btn_reg");
            a.Do("click Ep7WoePbgWindow/Frame/Body/Footer/Btn_reg");
            a.Until("NoticePill", "ต้องมีคลับจึงลงทะเบียน War of Emperium ได้");                  // refused: she is in no club
            a.Do("click Ep7WoePbgWindow/Frame/Close");
            OpenMenu("Alicia", "Cell_pvp");
            a.Until("Ep1WarWindow", "<b>Tyranny</b>");

            a.Do("click Btn_wtab2");
            Assert.DoesNotContain("Btn_rejoin", a.Until("Ep1WarWindow", "เปิดลงทะเบียน"));       // CTF: registration only
            a.Do("click Btn_regA");
            a.Until("NoticePill", "You are registered for Capture the Flag on the red team");
            a.Until("Ep1WarWindow", "ลงทะเบียนแล้ว (ทีมแดง)");

            a.Do("click Btn_wtab1");
            a.Until("Ep1WarWindow", "<b>School Wars</b>  กำลังรบ");
            a.Do("click Btn_reg");
            a.Until("NoticePill", "You are registered for School Wars");
            a.Until("Ep1WarWindow", "Btn_unreg");
            a.Do("click Btn_rejoin");
            a.Until("Ep1WarBoard", "School Wars · กำลังรบ");
            Assert.Contains("ฆ่า 0", a.Until("Ep1WarBoard", "ของคุณ: อันดับ 1"));
            a.Until("", s => !s.Contains("LoadingCanvas"));                                          // the field shows
            a.Do("tap Mob_5001_crow100");                                                        // a mob on the field: its kill scores
            a.Until("Ep1WarBoard", s => s.Contains("คะแนน 2\""), 60);
        }

        [Fact]
        public void EventListClubWarAndBossTimes_FollowTheSchedule()
        {
            var a = OpenMenu("Alicia", "Cell_event");
            string list = a.Until("RanEventWindow", "รอบละ 60 นาที");                               // the stand-in's School Wars setting
            Assert.Contains("Card_oddeven", list);
            a.Do("click Card_clubwar_eroom/Btn");
            Assert.Contains("กำลังศึก", a.Until("RanClubWarWindow", "Old Library"));                 // the club war room, running now
            a.Do("click RanClubWarWindow/Frame/Close");

            a.Do("key Backquote");
            a.Until("RanMenuWindow", "Cell_boss");
            a.Do("click Cell_boss");
            string bosses = a.Until("RanBossInfoWindow", "Gloomwing");
            Assert.Matches("Rustjaw[^\\n]*\\n[^\\n]*\\n[^\\n]*เกิดแล้ว", bosses);                  // running now: up
            Assert.Matches("Gloomwing[^\\n]*\\n[^\\n]*\\n\\s*Clock  text=\"[23]\\d:\\d\\d\"", bosses);    // half an hour after the start
        }

        [Fact]
        public void OddEven_StakeNotHeld_IsRefused()
        {
            var a = OpenMenu("Alicia", "Cell_event");
            a.Until("RanEventWindow", "Card_oddeven");
            a.Do("click Card_oddeven/Btn");
            string game = a.Until("RanOddEvenWindow", "เงินไม่พอค่าเล่นรอบนี้ (100)");                 // a new character holds no money
            Assert.Contains("วางเดิมพัน (100)", game);
            Assert.Contains("Silver Luck Token", game);
            a.Do("click QuitBtn");
        }

        [Fact]
        public void OddEvenTable_ARoundOnAStakeHeld_MoneyChangesByTheWinOrTheStake()
        {
            const string Body = "Ep1OddEvenWindow/Frame/Body";
            var g = m_game.InWorld("Gambler");
            g.Do("click Button_chat");
            g.Do("type ChatInput /money 1000");
            g.Do("click Button_chatsend");
            g.Do("click Button_chat");
            g.Until("", s => !s.Contains("LoadingCanvas"));                                          // the world shows
            g.Do("tap Mob_2000115_crow115");                                                        // the dealer's table
            g.Until("RanNpcTalkWindow", "Play odd or even");
            g.Do("click RanNpcTalkWindow/Frame/Body/Rows/Content/Row");
            g.Until(Body + "/BetRow", "Field");                                                     // the table's window, open on the row's release
            g.Do("type " + Body + "/BetRow/Field 100");
            Assert.Contains("V  text=\"200\"", g.Screen(Body + "/GetRow"));                           // the win: Data/minigame_oddeven's first rate
            g.Do("click " + Body + "/Ok");
            g.Until(Body, "Call it");
            g.Do("click " + Body + "/Odd");
            bool won = g.Until(Body + "/Info", s => s.Contains("You win!") || s.Contains("You lose.")).Contains("You win!");
            if (won) { g.Until(Body, "cancel to take your winnings"); g.Do("click " + Body + "/Cancel"); }
            g.Do("key I");
            g.Until("RanInventoryWindow", won ? "Value  text=\"1,100\"" : "Value  text=\"900\"");
        }

        [Fact]
        public void WarLucky_TheGmSavesTheDrawsSettings_TheWindowShowsThemSavedByHer()
        {
            const string Body = "RanWarLuckyWindow/Frame/Body";
            var g = m_game.InWorld("Gambler");
            g.Do("click Button_chat");
            g.Do("type ChatInput /warlucky");
            g.Do("click Button_chatsend");
            g.Until(Body + "/Footer", "ยังเป็นค่าตั้งต้น");                                           // nobody saved them yet
            g.Do("type " + Body + "/Announce 90");
            g.Do("click " + Body + "/Save");
            g.Do("frames 30");
            g.Do("click RanWarLuckyWindow/Frame/Close");
            g.Do("wait 2");                                                                        // the chat's send cooldown
            g.Do("type ChatInput /warlucky");                                                      // opened again: as saved
            g.Do("click Button_chatsend");
            g.Until(Body + "/Footer", "ตั้งล่าสุดโดย Gambler");
            Assert.Contains("text=\"90\"", g.Screen(Body + "/Announce"));
            g.Do("click RanWarLuckyWindow/Frame/Close");
            g.Do("click Button_chat");
        }

        [Fact]
        public void LuckyDraw_AnnouncesOneCharacterOfEachSchoolInTheWorld_AndKeepsItAsTheLastResult()
        {
            var a = m_game.InWorld("Alicia");
            a.Until("RanWarLuckyBanner", s => s.Contains("Lucky draw") && s.Contains("Alicia (school 1)"), 90);
            a.Do("click RanWarLuckyBanner/View");
            Assert.Contains("C0  text=\"Alicia\"", a.Until("RanWarResultWindow", "WarTab0"));             // the last result: the draw
            a.Do("click RanWarResultWindow/Frame/Close");
        }
    }
}
