using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>Progress and settings windows, opened from the menu, the keys or the system menu, against the game server stand-in.</summary>
    public sealed class ProgressTests : IClassFixture<ProgressTests.World>
    {
        /// <summary>The one Game of these tests (a class fixture takes a single constructor); Hana's account is a game master's.</summary>
        public sealed class World : Game { public World() : base("--gm hana1") { } }

        /// <summary>
        /// Shared by every test in the class, so characters and their state carry over between
        /// tests; the ranking test, for one, counts on Alicia and Bobbin both being held by the
        /// server.
        /// </summary>
        readonly Game m_game;

        public ProgressTests(World game) { m_game = game; }

        /// <summary>Opens the grid menu (the ` key) if it is closed and clicks that entry. A press made while a frame is slow
        /// may be taken by the HUD, so the key is pressed again only when the menu has not shown for five seconds: a second
        /// press on a menu that was only slow would close it.</summary>
        internal static void Menu(PlayerDriver p, string entry)
        {
            // At most three presses. If the menu is still closed after them, the Until below does
            // the waiting and fails the test when the menu never comes.
            for (int i = 0; i < 3 && p.Screen("RanMenuWindow") == null; i++)
            {
                p.Do("key Backquote");
                // Polls in steps of 15 frames, with a five-second wall-clock limit per press, so a
                // slow menu gets time to appear before the key is pressed again.
                for (var until = DateTime.UtcNow.AddSeconds(5); p.Screen("RanMenuWindow") == null && DateTime.UtcNow < until;)
                    p.Do("frames 15");
            }
            // The entry's cell must be in the menu's dump before the click, since a click on a
            // name not yet on screen would miss.
            p.Until("RanMenuWindow", "Cell_" + entry);
            p.Do("click Cell_" + entry);
        }

        /// <summary>Types a PIN on the open number pad, whose keys are shuffled after each press, and confirms it.</summary>
        static void Pin(PlayerDriver p, string pin)
        {
            foreach (char d in pin)
            {
                // The dump is read again for each digit because the pad reshuffles after every
                // press. The pattern finds the Key node whose Label child shows that digit, so the
                // PIN "2468" takes four lookups and four clicks on whichever keys hold 2, 4, 6 and
                // 8 at that moment.
                var key = Regex.Match(p.Screen("NumpadCard"), "(Key\\d+)\\s+Label  text=\"" + d + "\"");
                Assert.True(key.Success, "no key " + d);
                p.Do("click NumpadCard/" + key.Groups[1].Value);
            }
            // NumOK is clicked only once all the digits are in.
            p.Do("click NumpadCard/NumOK");
        }

        [Fact]
        public void DailyLogin_TodaysRewardReachesTheBagOnce_AttendanceChecksInOnce()
        {
            var p = m_game.InWorld("Alicia");
            Menu(p, "attendance");
            p.Until("Ep1AttendanceWindow", "ต่อเนื่อง 1 วัน");                 // opens on the daily tab: day 1 waiting
            // The claim is sent only after the window shows the streak of one day, so the reward
            // claimed is the first day's.
            p.Do("click Ep1AttendanceWindow/Frame/Body/Footer/Btn_claim");
            p.Until("RanHudMobile/ChatPeek", "ได้รับ Sunrise Coupon");
            p.Until("Ep1AttendanceWindow", "รับแล้ว");
            // A second claim on the same day must be refused with a chat line, and the coupon must
            // not be given twice.
            p.Do("click Ep1AttendanceWindow/Frame/Body/Footer/Btn_claim");   // the same day again: nothing left to take
            p.Until("RanHudMobile/ChatPeek", "ยังไม่มีรางวัลที่รับได้");

            // The other tab holds the check-in. Its button gets the same test, first press
            // accepted and second refused, and the streak must stay at one day.
            p.Do("click Btn_atab0");
            p.Until("Ep1AttendanceWindow", "เช็คชื่อได้แล้ว");
            p.Do("click Ep1AttendanceWindow/Frame/Body/Footer/Btn_check");
            Assert.Contains("ต่อเนื่อง 1 วัน", p.Until("Ep1AttendanceWindow", "วันนี้เช็คชื่อแล้ว"));
            p.Do("click Ep1AttendanceWindow/Frame/Body/Footer/Btn_check");
            p.Until("RanHudMobile/ChatPeek", "วันนี้เช็คชื่อไปแล้ว");
            p.Do("click Ep1AttendanceWindow/Frame/Body/Footer/Btn_close");

            p.Do("key I");
            p.Until("RanInventoryWindow", "Cell0");
            // The coupon's cell is not fixed, because it lands after the items the character
            // already has.
            int cell = 0;                                                      // the coupon follows the starting, pet and vehicle items
            p.Do("click Cell0");
            // The predicate has a side effect: each time the detail does not name the coupon it
            // clicks the next cell, so the detail panel walks through the bag one cell at a time
            // until the coupon turns up.
            p.Until("RanInventoryWindow", s =>
            {
                if (s.Contains("Name  text=\"Sunrise Coupon\"")) return true;
                p.Do("click Cell" + ++cell);
                return false;
            });
            p.Do("key I");
        }
            [Fact]
        public void BattlePass_LevelsAndMissionsShown_FreeRewardClaimed_PremiumRefused()
        {
            var p = m_game.InWorld("Alicia");
            Menu(p, "battlepass");
            p.Until("Ep1BattlePassWindow", "Btn_bp1n");                        // coming into the world made level 1
            // The free reward of level 1 is claimed.
            p.Do("click Btn_bp1n");
            p.Until("RanHudMobile/ChatPeek", "ได้รับ Pass Medal");
            p.Until("Ep1BattlePassWindow", "รับแล้ว");
            // The premium reward of the same level is refused with a chat line, and the test goes
            // on to check that line.
            p.Do("click Btn_bp1p");
            p.Until("RanHudMobile/ChatPeek", "ต้องมีแบทเทิลพาสพรีเมียม");
            p.Do("click Btn_bptab1");
            Assert.Contains("Enter the world once.", p.Until("Ep1BattlePassWindow", "Come into the world"));
            p.Do("click Ep1BattlePassWindow/Frame/Body/Footer/Btn_close");
        }

        [Fact]
        public void Activities_ProgressShown_BadgeChosenShowsOverTheCharacter()
        {
            var p = m_game.InWorld("Alicia");
            Menu(p, "activity");
            // The window must show the first activity with its progress at one of ten.
            Assert.Contains("First steps", p.Until("Ep1ActivityWindow", "1 / 10"));
            p.Do("click Btn_actab1");
            p.Until("Ep1ActivityWindow", "Level 1 Student");
            // Choosing the badge must show it both in the window and over the player's own head.
            p.Do("click Btn_badge1");
            p.Until("Ep1ActivityWindow", "<b>Newcomer</b>");
            p.Until("Player/Overhead", "< Newcomer >");
            p.Do("click Ep1ActivityWindow/Frame/Body/Footer/Btn_close");

            // Bobbin goes back through character select and enters again, so his client builds
            // Alicia anew. Her overhead text must then already carry the badge the server holds.
            var b = m_game.InWorld("Bobbin");                                  // comes into the world (again) after it was chosen
            b.Do("key Escape");
            b.Until("RanEscMenu", "เลือกตัวละครBtn");
            b.Do("click เลือกตัวละครBtn");
            b.Until("CharacterListPanel/CharacterCards", "Name  text=\"Bobbin\"");
            b.Enter("Bobbin");
            b.Until("RemotePlayer_*_Alicia", "< Newcomer >");
        }

        [Fact]
        public void Ranking_ListsTheCharactersTheServerHolds()
        {
            var p = m_game.InWorld("Alicia");
            m_game.InWorld("Bobbin");
            Menu(p, "ranking");
            // Until returns the window's dump once Bobbin's name shows. Alicia's name must come
            // earlier in it.
            string board = p.Until("Ep1RankingWindow", "Bobbin");              // by level, then as made: Alicia before Bobbin
            Assert.True(board.IndexOf("Alicia", StringComparison.Ordinal) < board.IndexOf("Bobbin", StringComparison.Ordinal));
            // Reads the count of ranked entries out of the dump. If the pattern is missing, the
            // group's value is empty and int.Parse throws, which fails the test. Two is the least,
            // since both Alicia and Bobbin are in the world.
            Assert.True(int.Parse(Regex.Match(board, "- (\\d+) อันดับ").Groups[1].Value) >= 2);
            // Switches to the server board and its level list; both names must show there as well.
            p.Do("click Btn_rk_db");                                           // the server board, by level
            p.Do("click Btn_rkd1");
            Assert.Contains("Alicia", p.Until("Ep1RankingWindow", "Bobbin"));
            p.Do("click Ep1RankingWindow/Frame/Body/Footer/Btn_close");
        }

        [Fact]
        public void Codex_ItemFromTheBagRegistered_StudentRecordShowsActivities()
        {
            var p = m_game.InWorld("Cassia");
            // The attendance claim puts the coupon in the bag, where the codex entry below needs
            // it.
            Menu(p, "attendance");                                             // the day's coupon into the bag
            p.Until("Ep1AttendanceWindow", "ต่อเนื่อง 1 วัน");
            p.Do("click Ep1AttendanceWindow/Frame/Body/Footer/Btn_claim");
            p.Until("RanHudMobile/ChatPeek", "ได้รับ Sunrise Coupon");
            p.Do("click Ep1AttendanceWindow/Frame/Body/Footer/Btn_close");

            Menu(p, "codex");
            // None of the two codex entries are done yet. Registering the coupon must move this to
            // one of two.
            p.Until("Ep7CodexWindow", "สำเร็จ <b>0/2</b>");
            p.Do("click Ep7CodexWindow/Frame/Body/List/Content/Row0");
            p.Until("Ep7CodexWindow", "มี 1 / ต้องใช้ 1");
            p.Do("click Btn_cxreg0");
            p.Until("RanConfirmDialog/Frame/Body/Buttons", "Ok");               // the confirm comes a frame or more later
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
            p.Until("Ep7CodexWindow", "สำเร็จ <b>1/2</b>");
            // The last tab sums the bonus that the finished entries give.
            p.Do("click Btn_cxtab2");
            p.Until("Ep7CodexWindow", "+10");                                  // HP from the entry done
            p.Do("click Ep7CodexWindow/Frame/Body/Footer/Btn_close");

            Menu(p, "record");
            // The combat record starts at zero kills, deaths and revives for a new character.
            p.Until("Ep7StudentRecordWindow", "ฆ่า 0  ตาย 0  ชุบ 0");                          // the combat record the server holds
            p.Do("click Btn_srtab1");
            Assert.Contains("Growing up", p.Until("Ep7StudentRecordWindow", "First steps"));
            p.Do("click Ep7StudentRecordWindow/Frame/Body/Footer/Btn_close");
        }

        [Fact]
        public void PersonalLock_PinSet_Locked_WrongPinRefused_Unlocked()
        {
            var p = m_game.InWorld("Alicia");
            Menu(p, "lock");
            p.Until("Ep7PersonalLockWindow", "Btn_req1");
            // The bag lock has no PIN yet, so the window offers the two PIN fields: Btn_pin0 for
            // the entry and Btn_pin1 for the second typing of the same PIN.
            p.Do("click Btn_req1");                                            // the bag lock: no PIN yet
            p.Until("Ep7PersonalLockWindow", "Btn_pin1");
            p.Do("click Btn_pin0");
            Pin(p, "2468");
            p.Do("click Btn_pin1");
            Pin(p, "2468");
            p.Do("click Ep7PersonalLockWindow/Frame/Body/Footer/Btn_ok");
            p.Until("RanHudMobile/ChatPeek", "PIN set.");

            // Opens the lock window again, chooses the bag lock and sends the given PIN. Each call
            // begins from the menu, so it works whether or not the window was closed by the answer
            // before.
            void Enter(string pin)
            {
                Menu(p, "lock");
                p.Until("Ep7PersonalLockWindow", "Btn_req1");
                p.Do("click Btn_req1");
                p.Until("Ep7PersonalLockWindow", "Btn_pin0");
                p.Do("click Btn_pin0");
                Pin(p, pin);
                p.Do("click Ep7PersonalLockWindow/Frame/Body/Footer/Btn_ok");
            }
            Enter("2468");
            p.Until("RanHudMobile/ChatPeek", "ล็อกกระเป๋า: เปิดใช้งานแล้ว");
            // A wrong PIN is refused. The window opened afterwards must still show the bag as
            // locked.
            Enter("1111");
            p.Until("RanHudMobile/ChatPeek", "Wrong PIN.");
            Menu(p, "lock");
            Assert.Contains("ล็อกอยู่", p.Until("Ep7PersonalLockWindow", "Btn_req1"));
            p.Do("click Ep7PersonalLockWindow/Frame/Body/Footer/Btn_close");
            // The right PIN again gets an answer that differs from the first one.
            Enter("2468");
            p.Until("RanHudMobile/ChatPeek", "ล็อกกระเป๋า: ปิดใช้งานแล้ว");
        }

        [Fact]
        public void NewsAndHelp_Shown_HelpTopicOpens()
        {
            var p = m_game.InWorld("Alicia");
            Menu(p, "news");
            p.Until("Ep1NewsWindow", "Welcome to the local test server.");
            p.Do("click Ep1NewsWindow/Frame/Body/Footer/Btn_close");
            Menu(p, "help");
            p.Until("Ep1HelpWindow", "Moving about");
            p.Do("click Ep1HelpWindow/Frame/Body/List/Content/Row1");
            p.Until("Ep1HelpWindow", "Press N for the large map");
            p.Do("click Ep1HelpWindow/Frame/Close");
        }

        [Fact]
        public void Maps_LargeMapShowsTheMark_ATapWalksThere_MinimapZooms()
        {
            var p = m_game.InWorld("Alicia");
            // The minimap's view rectangle before zooming, as x, y, width and height. After one
            // zoom-in the width and height go from 0.333 to 0.222, two thirds as wide, while the
            // centre stays near 0.45 (0.283 + 0.333 / 2 and 0.339 + 0.222 / 2).
            Assert.Contains("uv=(0.283, 0.283, 0.333, 0.333)", p.Screen("RanHudMobile/Minimap/MapDisc/MapImage"));
            p.Do("click Button_minimapzoomin");
            p.Until("RanHudMobile/Minimap/MapDisc/MapImage", "uv=(0.339, 0.339, 0.222, 0.222)");

            p.Do("key N");
            // The large map must show the cell of the player's ground position, the map's name and
            // the player mark.
            string map = p.Until("RanLargeMapWindow", "Coord  text=\"7 / 7\"");           // map-axis: 50 m a cell from -360
            Assert.Contains("School Grounds", map);
            Assert.Contains("PlayerMark", map);
            var start = PlayerDriver.Ground(p.Screen("Player"));
            p.Do("click RanLargeMapWindow/Frame/Body/MapFrame/Stage");                     // the map's middle: (40, 40)
            // The walk is accepted only when the character has gone more than 10 on both ground
            // axes towards the tapped point, and not on a rise in one axis alone.
            p.Until("Player", s => PlayerDriver.Ground(s).x > start.x + 10f && PlayerDriver.Ground(s).z > start.z + 10f);
            p.Do("key N");
        }

        /// <summary>Quits the client and starts it again on the same data folder, back into the world with that character.</summary>
        PlayerDriver Restart(PlayerDriver p, string name)
        {
            // Waits for the client to report that it has quit, so the new process does not start
            // while the old one still holds the data folder.
            p.Process.Send("quit");
            p.Process.WaitFor("^player: quit$");
            // The account name is the character's name in lower case followed by 1, so "Evelyn"
            // logs in as evelyn1 and "Hana" as hana1, the account the fixture starts as a game
            // master.
            var q = m_game.Player(name.ToLowerInvariant());
            q.Do("type UsernameField " + name.ToLowerInvariant() + "1");
            q.Login("secret12");
            q.Enter(name);
            return q;
        }

        [Fact]
        public void Options_ASettingChangedIsKeptAfterARestart()
        {
            var p = m_game.InWorld("Evelyn");
            const string bloom = "แสงฟุ้ง (สกิลเรืองแสง)_Box";
            Menu(p, "options");
            // The bloom option starts off and is switched on. The same state must show after a
            // restart, so the client saved it.
            p.Until("RanOptionWindow", bloom + "  toggle off");
            p.Do("click \"" + bloom + "\"");
            p.Until("RanOptionWindow", bloom + "  toggle on");
            p = Restart(p, "Evelyn");
            Menu(p, "options");
            p.Until("RanOptionWindow", bloom + "  toggle on");
            p.Do("click RanOptionWindow/TitleBar/XBtn");
        }

        [Fact]
        public void KeyBindings_FromTheSystemMenu_ARebindWorksInTheWorld_AClashUnbindsTheOther_AMoveKeyRefused()
        {
            var p = m_game.InWorld("Felix");
            void Keys()
            {
                p.Do("key Escape");
                p.Until("RanEscMenu", "ตั้งปุ่มลัดBtn");
                p.Do("click ตั้งปุ่มลัดBtn");
                p.Until("KeysPanel", "IBtn");
            }
            Keys();
            // Clicking a binding button and pressing a key rebinds that action. The panel's answer
            // names the key and the action.
            p.Do("click KeysPanel/IBtn");                                      // the bag: I → U
            p.Do("key U");
            // In the dump, quotes inside a text appear with a backslash in front, so the expected
            // text carries a backslash before each quote.
            p.Until("KeysPanel", "ตั้ง U ให้ \\\"กระเป๋า\\\" แล้ว");
            p.Do("click RanOptionWindow/TitleBar/XBtn");
            p.Do("key I");
            p.Do("frames 10");
            Assert.Null(p.Screen("RanInventoryWindow"));
            p.Do("key U");
            p.Until("RanInventoryWindow", "Cell0");
            p.Do("key U");

            Keys();
            // The status window is given U, which the bag already holds. The panel must unbind the
            // bag and say so.
            p.Do("click KeysPanel/CBtn");                                      // the status window takes U: the bag loses it
            p.Do("key U");
            string keys = p.Until("KeysPanel", "\\\"กระเป๋า\\\" ถูกปลดปุ่มเพราะซ้ำกัน");
            // Line endings are brought to \n so that the two-line expectation matches whichever
            // newline the dump uses. A key shown as "-" means the bag now has no binding.
            Assert.Contains("IBtn  button interactable\n    Text  text=\"-\"", keys.Replace("\r", ""));
            p.Do("click KeysPanel/CBtn");
            // W drives movement, so binding it is refused and the panel says why.
            p.Do("key W");
            p.Until("KeysPanel", "W เป็นปุ่มบังคับเดิน ตั้งเป็นปุ่มลัดไม่ได้");
            p.Do("click RanOptionWindow/TitleBar/XBtn");
        }

        [Fact]
        public void HudLayoutEditor_AButtonResizedIsKeptForTheAccountAfterARestart()
        {
            var p = m_game.InWorld("Gwenda");
            void Editor()
            {
                Menu(p, "options");
                p.Until("RanOptionWindow", "อินเตอร์เฟสBtn");
                p.Do("click อินเตอร์เฟสBtn");
                p.Do("click \"ปรับแต่ง UIBtn\"");
                p.Until("RanHudLayoutEditor", "Handle_bag");
                p.Do("click Handle_bag");
            }
            Editor();
            // The bag button starts at full size. One press of + makes it 110%, and that size must
            // be kept after saving and a restart.
            Assert.Contains("text=\"100%\"", p.Until("RanHudLayoutEditor/Toolbar", "กระเป๋า"));
            p.Do("click Btn_+");
            p.Until("RanHudLayoutEditor/Toolbar", "text=\"110%\"");
            p.Do("click Btn_บันทึก");
            p.Until("RanHudMobile", "บันทึกผัง UI แล้ว");
            p = Restart(p, "Gwenda");
            Editor();
            Assert.Contains("text=\"110%\"", p.Until("RanHudLayoutEditor/Toolbar", "กระเป๋า"));
            // Leaving the editor without saving, so nothing more is written.
            p.Do("click Btn_ยกเลิก");
        }

        /// <summary>Sends a line from the chat box, once the box takes one (it keeps a line typed within its send cooldown).</summary>
        internal static void Chat(PlayerDriver p, string line)
        {
            // Opens the chat box only when its input is not on screen.
            if (p.Screen("ChatInput") == null) p.Do("click Button_chat");
            p.Do("type ChatInput " + line);
            // The line counts as sent once the input no longer holds it. Each attempt clicks send
            // and waits 30 frames, for at most ten attempts. If the input is gone altogether the
            // null check ends the loop.
            for (int i = 0; i < 10 && p.Screen("ChatInput")?.Contains(line) == true; i++)
            {
                p.Do("click Button_chatsend");
                p.Do("frames 30");
            }
        }

        [Fact]
        public void GmPanel_OpensFromChat_ItsCommandsGoOutAsChatLinesTheServerAnswers_NoGmRefused()
        {
            var p = m_game.InWorld("Hana");
            Chat(p, "/uigm");
            // The panel opens for the GM account and shows its level, 22.
            Assert.Contains("ระดับของคุณ: 22", p.Until("RanGmWindow", "gm302_3"));
            // Both commands go out as chat lines. The system tab must then show the notice, and
            // the online list with Hana in it.
            p.Do("click gm302_3");                                             // who is online
            p.Do("type TextField hello everyone");
            p.Do("click gm302_0");                                             // a notice to all
            p.Do("click Button_chattab_system");
            string log = p.Until("ChatScroll", "[GM] hello everyone");
            Assert.Contains("Online (", log);
            Assert.Contains("Hana", log);
            p.Do("click RanGmWindow/Frame/Close");

            var a = m_game.InWorld("Alicia");
            // Alicia's account is not a GM, so /uigm must open no panel, and a GM command typed by
            // hand must be refused by the server.
            Chat(a, "/uigm");
            a.Do("frames 10");
            Assert.Null(a.Screen("RanGmWindow"));
            Chat(a, "/money 5");
            a.Do("click Button_chattab_system");
            a.Until("ChatScroll", "/money: GM only");
            a.Do("click Button_chat");
        }

        [Fact]
        public void SelfShot_FromTheCommandLine_WritesTheScreenshotAndQuits_DeviceLogWritten()
        {
            // A fresh temporary folder per run, so the screenshot and the log checked below can
            // only come from this run.
            string dir = Path.Combine(Path.GetTempPath(), "ran-selfshot-" + Guid.NewGuid().ToString("N"));
            string shot = Path.Combine(dir, "shots", "login.png"), data = Path.Combine(dir, "data");
            try
            {
                // The bundle and patch addresses point at a free port on which the test starts no
                // listener.
                int nothing = RepoProcess.FreePort();
                // The client is started on its own, without a PlayerDriver, and asked to take the
                // screenshot after its wait and then quit.
                using (var player = new RepoProcess("UnityPlayer", $"--quiet --data \"{data}\" --pref Ran_ServerIP=127.0.0.1 --pref Ran_ServerPort={m_game.Port} " +
                    $"--pref ep9.bundleBasePc=http://127.0.0.1:{nothing}/ --pref ep9.pcPatchBaseThin=http://127.0.0.1:{nothing}/ " +
                    $"-ep7-selfshot \"{shot}\" -ep7-selfshot-wait 3"))
                    player.WaitFor("^player: quit$", 60);                     // the shot taken, the client quits by itself
                // The first four bytes must be the PNG signature, 0x89 followed by "PNG".
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot)[..4]);
                // The client's log in the data folder must name the scene and the file the shot
                // was written to.
                string log = File.ReadAllText(Path.Combine(data, "ran-log.txt"));
                Assert.Contains("[ep7-selfshot] scene 'Main' -> " + shot, log);
            }
            finally { try { Directory.Delete(dir, true); } catch (IOException) { } }
        }

        // ---- the GM panel's other commands, the MMR badge, the bonus time --------------------------------

        /// <summary>Types into a GM panel field (when one is given), presses the button and waits for the server's answer in the
        /// system tab.</summary>
        static void Gm(PlayerDriver p, string field, string value, string button, string answer)
        {
            // A null field means the command takes no input, as with the mob kill and the rate
            // reset.
            if (field != null) p.Do($"type {field} {value}");
            p.Do("wait 2");                                                     // the chat takes a line every two seconds
            p.Do("click " + button);
            // The server's answer arrives as a system line, so the check waits for it in that tab.
            SystemTab(p, answer);
        }

        /// <summary>Opens the chat's system tab and waits for that line.</summary>
        static void SystemTab(PlayerDriver p, string line)
        {
            // A null ChatScroll means the chat is closed; the chat button is clicked to open it
            // first.
            if (p.Screen("ChatScroll") == null) p.Do("click Button_chat");
            p.Do("click Button_chattab_system");
            p.Until("ChatScroll", line);
        }

        [Fact]
        public void GmPanel_TheOtherCommands_OnThePlayersAndMobs_ANameNoOneHasAnswered()
        {
            var p = m_game.InWorld("Hana");
            var a = m_game.InWorld("Alicia");
            Chat(p, "/uigm");
            p.Until("RanGmWindow", "gm302_3");
            p.Do("click Button_chattab_system");
            // A name no one in the world has gets its own answer from the server before the real
            // name is tried.
            Gm(p, "NameField", "Nobody", "gm70_2", "/whois: no one named 'Nobody' is in the world");
            Gm(p, "NameField", "Alicia", "gm70_2", "Alicia: Lv.1 class");
            Gm(p, "NameField", "Alicia", "gm70_4", "Alicia: chat blocked 10 min");
            // After the chat block, Alicia's own line must be refused on her screen with a notice.
            Chat(a, "hello from Alicia");
            a.Until("NoticePill", "คุณถูกระงับการแชทถึง");
            Gm(p, "NameField", "Alicia", "gm70_5", "Alicia: chat open");
            p.Do("wait 2");                                                     // the GM to her (his world reloads, the answer in its new chat),
            p.Do("click gm70_0");                                               // then her to the GM: she stays where she was
            // The move is confirmed from the server's log before the client is watched.
            m_game.Server.WaitFor("MAP_CHANGE .* to map 2", 20);
            // An empty path waits on the whole screen, until the loading canvas is gone and the
            // HUD's chat button is back.
            p.Until("", s => !s.Contains("LoadingCanvas") && s.Contains("Button_chat"));
            // Ground positions must match exactly, so the GM stands where Alicia stands.
            Assert.Equal(PlayerDriver.Ground(a.Screen("Player")), PlayerDriver.Ground(p.Screen("Player")));
            SystemTab(p, "to Alicia");
            // The world reload can close the GM panel, so it is opened again only when it is
            // missing.
            if (p.Screen("RanGmWindow") == null) { Chat(p, "/uigm"); p.Until("RanGmWindow", "gm302_3"); }
            Gm(p, "NameField", "Alicia", "gm70_1", "Alicia brought here");
            m_game.Server.WaitFor("MAP_CHANGE .* to map 2", 20);
            a.Until("", s => !s.Contains("LoadingCanvas") && s.Contains("Button_chat"));   // her world again, where the GM stands
            Assert.Equal(PlayerDriver.Ground(p.Screen("Player")), PlayerDriver.Ground(a.Screen("Player")));
            SystemTab(a, "[GM] Hana brought you to map 2");
            a.Do("click Button_chattab_all");
            a.Do("click Button_chat");

            Gm(p, "NumField", "4", "gm154_1", "Hana: Lv.4");
            p.Until("RanHudMobile/Layout_vitals", "Lv.4");
            Gm(p, "NumField", "150", "gm154_2", "Hana: +150 exp");
            // The item command takes three numbers. The second call uses numbers the server knows
            // no item for, and its refusal must come back on the same path.
            Gm(p, "NumField", "100 0 3", "gm154_4", "Slime Jelly x3");
            Gm(p, "NumField", "999 0 1", "gm154_4", "/item: no item 999 0 1");
            Gm(p, "NumField", "100 0 1", "gm154_5", "Meadow Slime x1");
            m_game.Server.WaitFor("-> 887 GM_MOB_GEN .* 1 Meadow Slime summoned", 20);
            // The wildcard finds the summoned mob, and the regex takes its full name out of the
            // dump for the tap below.
            string name = Regex.Match(p.Until("Mob_60*_crow100", "crow100"), "Mob_60\\d+_crow100").Value;
            p.Do("click RanGmWindow/Frame/Close");                             // the panel covers the mob: the mob is targeted, the panel opened again
            p.Do("click Button_chat");
            // Sends a tap straight to the client process, for at most ten tries. A reply starting
            // "player: tap: " means the tap did not take, so the loop waits 30 frames and tries
            // again; "ok tap" ends the loop.
            for (int i = 0; i < 10; i++)
            {
                p.Process.Send("tap " + name);
                if (p.Process.WaitFor("^(ok tap$|player: tap: )", 60).Value == "ok tap") break;
                p.Do("frames 30");
            }
            // The server must log Hana's target before the kill command, which acts on it.
            m_game.Server.WaitFor("target Meadow Slime", 20);
            Chat(p, "/uigm");
            p.Until("RanGmWindow", "gm302_3");
            Gm(p, null, null, "gm218_5", "Meadow Slime killed");
            m_game.Server.WaitFor("Meadow Slime dies", 20);

            // A rate of 2 must reach Alicia's banner. After the reset the banner falls back to the
            // bonus time's x1.5, not to x1.
            Gm(p, "NumField", "2", "gm218_0", "event rates: exp x2, drop x1, money x1");
            a.Until("R75EventBanner", "text=\"x2\"");
            Gm(p, null, null, "gm218_3", "event rates: exp x1, drop x1, money x1");
            a.Until("R75EventBanner", "text=\"x1.5\"");                      // back to the bonus time's gauge
            // 30 turns free PK on for that many seconds, and 0 turns it off again.
            Gm(p, "NumField", "30", "gm218_4", "free PK for 30 s");
            Gm(p, "NumField", "0", "gm218_4", "free PK off");
            m_game.Server.WaitFor("free PK off", 20);
            p.Do("click RanGmWindow/Frame/Close");
            p.Do("click Button_chattab_all");
            p.Do("click Button_chat");
        }

        [Fact]
        public void MmrBadge_ShownOverHerAndOnTheOthersScreen_HiddenAgain_BonusTimeOnTheBanner()
        {
            var p = m_game.InWorld("Alicia");
            var h = m_game.InWorld("Hana");
            p.Until("R75EventBanner", "text=\"x1.5\"");                      // an hour of play earns the buster: the gauge charges
            Menu(p, "activity");
            p.Do("click Btn_actab2");
            // The badge must show over her own head and on Hana's screen. Hiding it must clear it
            // from Hana's screen again.
            p.Do("click Btn_mmrbadge");
            p.Until("Player/Overhead", "MMR");
            h.Until("RemotePlayer_*_Alicia", "MMR");
            // The button's text may be in either language; once it offers to hide the badge, the
            // badge is shown.
            p.Until("Btn_mmrbadge", s => s.Contains("ซ่อนป้าย MMR") || s.Contains("Hide MMR badge"));
            p.Do("click Btn_mmrbadge");
            h.Until("RemotePlayer_*_Alicia", s => !s.Contains("MMR"));
            p.Do("click Ep1ActivityWindow/Frame/Body/Footer/Btn_close");
        }

        [Fact]
        public void ExpRecovery_TheExpAFallTookIsOfferedAtTheRevive_BoughtBack()
        {
            var p = m_game.InWorld("Hana");
            // The chat's cooldown comes between the two commands; the purse of 1000 is the sum the
            // price is taken from below.
            Chat(p, "/exp 90");                                                 // the GM's own exp and purse, for the fall to take and the price
            p.Do("wait 2");
            Chat(p, "/money 1000");
            p.Do("click Button_chat");
            p.Do("click dockTarget");
            p.Do("click RanTargetListPanel/Tab1");
            // Finds the row of the target list whose name is Stone Brute and takes its Row name,
            // so the click does not depend on where the mob sits in the list.
            var row = Regex.Match(p.Until("RanTargetListPanel", "Stone Brute"),
                "(Row\\d+)  button interactable\\s+Lit\\s+FaceBack\\s+Face\\s+Initial  text=\"S\"\\s+Name  text=\"Stone Brute\"");
            p.Do("click RanTargetListPanel/Viewport/Content/" + row.Groups[1].Value);
            p.Do("key F");
            m_game.Server.WaitFor("'Hana' falls to Stone Brute", 60);
            p.Until("RanRebirthWindow", s => s.Contains("Revive here") && !s.Contains("กรุณารอ"));
            p.Do("click RanRebirthWindow/Frame/Body/Checkpoint");
            p.Do("wait 6");                                                     // the window's count-down before the request
            // The server logs the exp offered and its price. The window must show the same two
            // numbers.
            var quote = m_game.Server.WaitFor("exp recovery: (\\d+) for (\\d+)", 20);
            string offer = p.Until("RanEventPromptWindow", "EXP ที่ได้คืน</color> : " + quote.Groups[1].Value);
            Assert.Contains("ค่าใช้จ่าย</color> : " + quote.Groups[2].Value, offer);
            p.Do("click RanEventPromptWindow/Frame/Body/Ok");
            p.Until("NoticePill", "กู้คืนค่าประสบการณ์ " + quote.Groups[1].Value + " แล้ว");
            // The server must log the purse less the price: a price of 120, say, leaves "money
            // 880".
            m_game.Server.WaitFor("money " + (1000 - int.Parse(quote.Groups[2].Value)), 20);
            p.Do("click dockTarget");                                           // the target list closed again
        }
    }
}
