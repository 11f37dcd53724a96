/*
 * Plays out fights, each test with its own character, in one Game shared by the whole class
 * through xunit's class fixture, so every test joins the same world. Each client is driven by
 * commands and screen polls. Outcomes are confirmed both on screen and through Server.WaitFor,
 * which matches a regex against the server's log lines within a time limit. Each test quits its
 * client through Leave, so the tests that follow run with fewer players around.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>Fighting through the player against the game server stand-in: the mobs by the start, target and attack,
    /// pick-up, skills, status points, death and revive, the hunting bot.</summary>
    public sealed class FightingTests : IClassFixture<Game>
    {
        /// <summary>
        /// Supplied by xunit from the class fixture: the same Game for every test here, disposed
        /// after the last one.
        /// </summary>
        readonly Game m_game;
        public FightingTests(Game game) { m_game = game; }

        /// <summary>Quits the client when its test is done, so the tests after it share the world with fewer players.</summary>
        static void Leave(PlayerDriver p) => p.Process.Send("quit");

        [Fact]
        public void TapAMob_TargetsAndAttacksIt_ItsHpFallsItDies_ExpAndADrop()
        {
            var p = m_game.InWorld("Hunter");
            p.Until("Mob_5001_crow100", "Mob_");                                   // the slime stands there (alive)
            p.Do("tap Mob_5001_crow100");
            m_game.Server.WaitFor("target Meadow Slime", 10);
            // One or two digits, a dot and one digit in quotes, such as "87.5%". 100.0% has three
            // digits and does not match, so this passes only once the slime has taken damage.
            p.Until("TargetBar", s => s.Contains("Meadow Slime") && Regex.IsMatch(s, "\"\\d{1,2}\\.\\d%\""));   // its HP below 100%
            // The escaped parentheses match the literal (100/0) in the server's line, and the name
            // is quoted as the server writes it.
            m_game.Server.WaitFor("drop \\d+ \\(100/0\\) for 'Hunter'", 40);      // it died and dropped its item
            // The exp percentage moves off 0.00% once the kill's exp is counted.
            p.Until("ExpPercent", s => !s.Contains("\"0.00%\""));
            Leave(p);
        }

        [Fact]
        public void Space_PicksUpTheDrop_IntoTheBag()
        {
            var p = m_game.InWorld("Gatherer");
            // F starts the fight, and the wait below is for a drop made for this character with
            // any second number in its pair.
            p.Do("key F");
            m_game.Server.WaitFor("drop \\d+ \\(100/\\d\\) for 'Gatherer'", 40);
            p.Do("key Space");
            // Space is followed by the server's line that this character took the drop.
            m_game.Server.WaitFor("drop \\d+ taken by 'Gatherer'", 10);
            p.Until("ChatPeek", "Picked up ");
            p.Do("key I");
            p.Until("RanInventoryWindow", "Cell23");
            p.Do("click Cell23");                                                // after the 23 starting items
            string detail = p.Until("RanInventoryWindow", "Detail");
            Assert.Matches("Name  text=\"(Slime Jelly|Boar Tusk)\"", detail);
            Assert.DoesNotContain("Label  text=\"ใช้\"", detail);                   // a material: nothing to use
            Leave(p);
        }

        [Fact]
        public void SkillWindow_LearnPutOnTheBarCast_SpendsMpStartsTheCooldown_RefusedWithoutMp()
        {
            var p = m_game.InWorld("Caster");
            p.Do("key K");
            string window = p.Until("SkillWindow", "Palm Strike");
            // The character starts with three skill points, and learning one rank below leaves
            // two.
            Assert.Contains("PointsValue  text=\"3\"", window);
            Assert.Contains("text=\"Skills\"", window);
            Assert.Contains("Fist(", window);
            p.Do("click Skill_0_0/Steps/Up");
            p.Do("click SkillConfirm");
            p.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            p.Until("SkillWindow", s => s.Contains("PointsValue  text=\"2\"") && s.Contains("SetSlot"));
            p.Do("click Skill_0_0/SetSlot");
            p.Do("click RanSkillSlotPicker/Frame/Body/Slot0");
            // The server's summary once the skill is learnt and placed in slot 0.
            m_game.Server.WaitFor("1 skill\\(s\\), 1 on the bar", 10);
            p.Do("click SkillWindow/TitleBar/Close");
            p.Do("key F");
            p.Until("TargetBar", s => Regex.IsMatch(s, "\"\\d{1,2}\\.\\d%\""));   // in reach: the first blows landed
            p.Do("key Digit1");
            m_game.Server.WaitFor("skill 0/0 goes off", 10);
            // MP goes from 50 to 30, so a cast costs 20 here. A second cast leaves 10, and a third
            // is refused for lack of MP.
            p.Until("Layout_vitals/Vitals/MPGroove", "30/50");
            // Right after the cast, the slot shows 1 to 3 seconds of cooldown. The 3.5-second
            // waits let it run out before each next cast.
            Assert.Matches("CooldownText  text=\"[123]\"", p.Screen("RanPcSkillBar/PcSlot0"));
            p.Do("wait 3.5");
            p.Do("key Digit1");
            p.Until("Layout_vitals/Vitals/MPGroove", "10/50");
            p.Do("wait 3.5");
            p.Do("key Digit1");
            p.Until("ChatPeek", "Not enough MP.");
            p.Do("key K");
            Assert.Contains("Why  text=\"เลเวล 2\"", p.Until("Skill_0_0", "Up  button disabled"));   // its next rank wants level 2
            // The condition presses F on every poll, so the character keeps fighting until it
            // reaches level 2, with a longer limit of 90.
            p.Until("Layout_vitals", s => { p.Do("key F"); return s.Contains("Lv.2"); }, 90);   // fights on, the window open
            Assert.DoesNotContain("Why", p.Until("Skill_0_0", "Up  button interactable"));    // the row follows the level
            Leave(p);
        }

        [Fact]
        public void StatusWindow_PreviewAndSpend_StatsChange_NoPointLeftSpendsNothing()
        {
            var p = m_game.InWorld("Brawny");
            p.Do("key C");
            string before = p.Until("RanStatusWindow", "PointValue  text=\"3\"");
            // Reads the first base stat before spending, so it can be compared after the apply.
            int pow = int.Parse(Regex.Match(before, "StatBase0  text=\"(\\d+)\"").Groups[1].Value);
            p.Do("click StatPlus0");
            p.Do("click StatPlus0");
            p.Do("click StatPlus5");
            p.Until("RanStatusWindow", s => s.Contains("DerivedItem0  text=\"2\"") && s.Contains("DerivedItem8  text=\"5\""));
            p.Do("click StatApply");
            p.Do("click RanClubBattleAskWindow/Frame/Body/Yes");
            // The server lists the six stats after the spend: three points placed and none left.
            m_game.Server.WaitFor("stats 7 5 5 5 5 6, 0 point\\(s\\) left", 10);
            p.Until("RanStatusWindow", s => s.Contains($"StatBase0  text=\"{pow + 2}\"") && s.Contains("PointValue  text=\"0\""));
            p.Do("click StatPlus1");
            Assert.Contains("แต้มสถานะหมดแล้ว", p.Screen("NoticePill"));
            p.Do("click StatApply");
            p.Do("frames 10");
            // Apply with nothing staged opens no confirm window.
            Assert.Null(p.Screen("RanClubBattleAskWindow"));
            Leave(p);
        }

        [Fact]
        public void FightingTheBrute_HpReachesZero_RebirthOffered_ReviveStandsUpWithHp()
        {
            var p = m_game.InWorld("Fallen");
            p.Do("click dockTarget");
            p.Do("click RanTargetListPanel/Tab1");
            string list = p.Until("RanTargetListPanel", "Stone Brute");
            // A row in the target list is the row button, Lit, FaceBack, Face and the initial,
            // then the name. The capture is the row's name, used as the last path segment to
            // click.
            var row = Regex.Match(list, "(Row\\d+)  button interactable\\s+Lit\\s+FaceBack\\s+Face\\s+Initial  text=\"S\"\\s+Name  text=\"Stone Brute\"");
            Assert.True(row.Success, list);
            p.Do("click RanTargetListPanel/Viewport/Content/" + row.Groups[1].Value);
            p.Do("key F");
            m_game.Server.WaitFor("'Fallen' falls to Stone Brute", 40);
            p.Until("Layout_vitals/Vitals/HPGroove", "0/100");
            string offer = p.Until("RanRebirthWindow", s => s.Contains("Revive here") && !s.Contains("กรุณารอ"));   // the offer, past its short lock
            Assert.Contains("text=\"Revive\"", offer);
            Assert.Contains("You have fallen. Choose how to revive.", offer);
            p.Do("click RanRebirthWindow/Frame/Body/Checkpoint");
            p.Do("wait 6");                                          // the window's count-down before the request
            m_game.Server.WaitFor("'Fallen' stands up", 10);
            // Reviving at the checkpoint stands the character up with half of its 100 HP.
            p.Until("Layout_vitals/Vitals/HPGroove", "50/100");
            Assert.Null(p.Screen("RanRebirthWindow"));
            Leave(p);
        }

        [Fact]
        public void HuntingBot_FightsAndPicksUpByItself_AutoSellSellsTheLootOfThisRunOnly()
        {
            var p = m_game.InWorld("Botter");
            p.Do("click Button_auto");
            p.Until("RanBotWindow", "Check Meadow Slime");
            // Clicking the all-monsters box clears every choice, so only the slime is chosen after
            // the next click.
            p.Do("click \"Check มอนสเตอร์ทั้งหมด\"");
            p.Until("TargetSummary", "ยังไม่ได้เลือก");                       // no monster chosen
            p.Do("click \"Check Meadow Slime\"");
            p.Until("TargetSummary", "เลือกไว้ 1 ชนิด");                       // one kind chosen
            p.Do("click \"RanBotWindow/Frame/Body/Button START\"");
            m_game.Server.WaitFor("hunting bot on", 10);
            m_game.Server.WaitFor("drop \\d+ taken by 'Botter'", 90);
            p.Do("click \"RanBotWindow/Frame/Body/Button START\"");                     // stopped and started: a new run
            m_game.Server.WaitFor("hunting bot off", 10);
            p.Do("click \"RanBotWindow/Frame/Body/Button START\"");
            m_game.Server.WaitFor("hunting bot on", 10);
            m_game.Server.WaitFor("drop \\d+ taken by 'Botter'", 90);                      // onto the first run's stack
            p.Do("click RanBotWindow/Frame/TabStrip/Tab3");
            p.Do("click \"Check ขายอื่นๆ\"");                                  // sell what is in no other group
            p.Do("frames 20");
            p.Do("click \"Button ขายเดี๋ยวนี้\"");                             // sell now
            // The server reports the sale, which may only take the second run's loot, so the jelly
            // in cell 23 must still be there.
            m_game.Server.WaitFor("auto-sold \\d+ item\\(s\\) for \\d+", 20);
            p.Until("ChatPeek", "ขายอัตโนมัติ: ขาย");
            p.Do("key I");
            p.Until("RanInventoryWindow", "Cell23");
            p.Do("click Cell23");                                                // the first run's loot stays
            Assert.Contains("Name  text=\"Slime Jelly\"", p.Until("RanInventoryWindow", "Detail"));
            Leave(p);
        }
    }
}
