// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Events.cs: the event hub's state (9820/9821), the event dungeons (9835-9838), the boss
// list (9830/9831), the odd-even game (9806-9812) and the odd-even table of an NPC (envelope 4116/4117,
// with Data/minigame_oddeven), run by the plain schedule (Schedule.cs). Layouts follow RanEventWindow,
// RanDungeonHubWindow, RanBossInfoWindow, RanOddEvenWindow and Ep1OddEvenWindow.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Character
    {
        /// <summary>Event dungeon id → runs used.</summary>
        public Dictionary<int, int> DungeonRuns { get; set; } = new Dictionary<int, int>();
        /// <summary>Odd-even prizes won, as [mainId, subId].</summary>
        public List<int[]> OddEvenPrizes { get; set; } = new List<int[]>();
    }

    public static class Events
    {
        public sealed class Dungeon
        {
            public int Id, MinLevel, MaxLevel, RunsPerDay, Party, PartyCap;
            public string Name, Note, Slot;
            public float X, Z;               // its spot on map 2
        }

        public static readonly Dungeon[] Dungeons =
        {
            new Dungeon { Id = 1, Name = "Mossy Cellar", Note = "Damp halls under the school grounds", Slot = "dungeon",
                          MinLevel = 1, RunsPerDay = 3, Party = 3, PartyCap = 5, X = 60f, Z = -60f },
            new Dungeon { Id = 2, Name = "Ember Vault", Note = "Hot stone and old locks", Slot = "dungeon",
                          MinLevel = 30, MaxLevel = 60, RunsPerDay = 1, Party = 2, PartyCap = 5, X = -60f, Z = -60f },
        };

        public sealed class Boss
        {
            public int CrowMain, CrowSub, Level;
            public string Name, Slot;
        }

        public static readonly Boss[] Bosses =
        {
            new Boss { CrowMain = 150, CrowSub = 0, Level = 15, Name = "Rustjaw", Slot = "boss" },
            new Boss { CrowMain = 150, CrowSub = 1, Level = 25, Name = "Gloomwing", Slot = "boss2" },
        };

        /// <summary>The event window's switch ids and the schedule slot each follows.</summary>
        public static readonly (string id, string slot)[] Switches =
        {
            ("schoolwar", "schoolwars"), ("ctf", "ctf"), ("crosswar", "xwar"), ("cti", "cti"), ("cdm", "cdm"),
            ("clubwar", "clubwar"), ("clubbattle", "clubbattle"), ("oddeven", "oddeven"), ("dungeon", "dungeon"),
            ("boss", "boss"), ("freepk", "freepk"),
        };

        /// <summary>Odd-even: rounds to win in a row, and the stake of a round (it doubles with each win).</summary>
        public const int OddEvenRounds = 4;
        public static long OddEvenStake(int step) => 100L << step;

        /// <summary>The four prize boxes of a round won at that step (main 150): better with each win.</summary>
        public static (int mid, int sid)[] OddEvenBoxes(int step) =>
            Enumerable.Range(0, 4).Select(i => (150, Math.Min(3, step + i / 2))).ToArray();

        /// <summary>The one box a lost round leaves.</summary>
        public static readonly (int mid, int sid) OddEvenConsolation = (150, 0);
    }

    public sealed partial class Session
    {
        /// <summary>
        /// 9820 (empty) → 9821: f32 exp, item, money rates; u8 free PK always, u8 free PK on, i32 its seconds left,
        /// u8 start hour, u8 term hours, u8 bright on, i32 seconds; u8 count + (i32 map, i32 runs a day, i32 runs left)
        /// a dungeon; u8 count + (str16 id, u8 on, u8 days Sunday-first, str16 time) a switch; u8 count +
        /// (str16 id, i32 level, duration, ready minutes, max a side) a setting. A switch is off once its slot is over.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_EVENT_MENU_REQ)]
        private void OnEventMenu(byte[] p)
        {
            DateTime pkStart = Schedule.StartAt("freepk");
            var w = new Pw().F32(1f).F32(1f).F32(1f)
                .U8(0).U8(Schedule.Running("freepk") ? 1 : 0).I32((int)Schedule.Remain("freepk"))
                .U8(pkStart.Hour).U8((int)Math.Ceiling(Schedule.Of("freepk").Length / 3600)).U8(0).I32(0);
            w.U8(Events.Dungeons.Length);
            foreach (var d in Events.Dungeons) w.I32(ch.MapId).I32(d.RunsPerDay).I32(d.RunsPerDay - RunsUsed(d));
            w.U8(Events.Switches.Length);
            foreach (var (id, slot) in Events.Switches)
            {
                DateTime at = Schedule.StartAt(slot);
                w.Str16(id).U8(Schedule.Phase(slot) != 2 ? 1 : 0).U8(1 << (int)at.DayOfWeek).Str16(at.ToString("HH:mm"));
            }
            var sw = Wars.All[1];
            w.U8(1).Str16("schoolwar").I32(1).I32((int)(Schedule.Of(sw.Name).Length / 60)).I32(0).I32(50);
            Send(NetMsgType.NET_MSG_EVENT_MENU_STATE, w, "event menu");
        }

        private int RunsUsed(Events.Dungeon d) => ch.DungeonRuns.TryGetValue(d.Id, out int n) ? n : 0;

        /// <summary>9835 (empty) → 9836: i32 count, (i32 id, i32 map, u8 open, i32 min, i32 max level, str16 name, str16 note)
        /// a row, then (u8 party mode, u8 cap) a row. Open while the dungeon's slot runs.</summary>
        [Handles(NetMsgType.NET_MSG_EVENTDUN_LIST_REQ)]
        private void OnDungeonList(byte[] p)
        {
            var w = new Pw().I32(Events.Dungeons.Length);
            foreach (var d in Events.Dungeons)
                w.I32(d.Id).I32(ch.MapId).U8(Schedule.Running(d.Slot) ? 1 : 0).I32(d.MinLevel).I32(d.MaxLevel).Str16(d.Name).Str16(d.Note);
            foreach (var d in Events.Dungeons) w.U8(d.Party).U8(d.PartyCap);
            Send(NetMsgType.NET_MSG_EVENTDUN_LIST_AC, w, $"{Events.Dungeons.Length} dungeon(s)");
        }

        /// <summary>9837 i32 id → 9838 i32 reason: 0 in (then the move, 9106), 1 closed, 2 level (+ i32 min, max),
        /// 3 no run left today, 4 dead.</summary>
        [Handles(NetMsgType.NET_MSG_EVENTDUN_ENTER_REQ)]
        private void OnDungeonEnter(byte[] p)
        {
            int id = new Pr(p).I32();
            var d = Events.Dungeons.FirstOrDefault(x => x.Id == id);
            int reason = d == null || !Schedule.Running(d.Slot) ? 1
                : ch.Level < d.MinLevel || (d.MaxLevel > 0 && ch.Level > d.MaxLevel) ? 2
                : ch.Hp <= 0 ? 4
                : RunsUsed(d) >= d.RunsPerDay ? 3
                : 0;
            var w = new Pw().I32(reason);
            if (reason == 2) w.I32(d.MinLevel).I32(d.MaxLevel);
            Send(NetMsgType.NET_MSG_EVENTDUN_ENTER_FB, w, $"dungeon {id}: reason {reason}");
            if (reason != 0) return;
            ch.DungeonRuns[d.Id] = RunsUsed(d) + 1;
            MoveTo(d.X, ch.Y, d.Z, $"into '{d.Name}'");
            Store.Save();
        }

        /// <summary>9830 (empty) → 9831: i32 count, (i32 map, i32 crow main, sub, i32 level, u8 state, i32 seconds to
        /// the respawn, str16 name, str16 killer, i64 killed at) a boss. State 1 up while its slot runs; 0 with the
        /// seconds to its start before; 4 (fallen) after.</summary>
        [Handles(NetMsgType.NET_MSG_BOSS_INFO_REQ)]
        private void OnBossInfo(byte[] p)
        {
            var w = new Pw().I32(Events.Bosses.Length);
            foreach (var b in Events.Bosses)
            {
                int phase = Schedule.Phase(b.Slot);
                w.I32(ch.MapId).I32(b.CrowMain).I32(b.CrowSub).I32(b.Level)
                 .U8(phase == 1 ? 1 : phase == 0 ? 0 : 4).I32(phase == 0 ? (int)Math.Ceiling(Schedule.Remain(b.Slot)) : 0);
                w.Str16(b.Name).Str16("").I64(0);
            }
            Send(NetMsgType.NET_MSG_BOSS_INFO_AC, w, $"{Events.Bosses.Length} boss(es)");
        }

        // ---- odd-even ------------------------------------------------------------------------------

        private const byte OddReady = 0, OddSelect = 1, OddSelectReward = 4;
        private const byte OddEven = 1, OddOdd = 2;
        private byte oddStage = OddReady;
        private int oddStep;
        private bool oddWon;

        /// <summary>
        /// 9807: u8 reason (0, 1 level, 2 money to hold, 3 money for the stake, 4 not at that step, 5 all rounds won,
        /// 6 closed), u8 stage, u8 step, u8 rounds, u8 a lost round leaves a box, i32 level, i64 money to hold,
        /// i64 stake, u8 count + (u16 main, u16 sub) the prizes of this step.
        /// </summary>
        private void OddState(int reason)
        {
            long stake = Events.OddEvenStake(oddStep);
            var boxes = Events.OddEvenBoxes(oddStep).Distinct().ToList();
            var w = new Pw().U8(reason).U8(oddStage).U8(oddStep).U8(Events.OddEvenRounds).U8(1)
                .I32(1).I64(stake).I64(stake).U8(boxes.Count);
            foreach (var (mid, sid) in boxes) w.U16(mid).U16(sid);
            Send(NetMsgType.NET_MSG_ODDEVEN_STATE, w, $"odd-even stage {oddStage} step {oddStep} reason {reason}");
        }

        /// <summary>9806 (empty): begin a round: the stake is paid and the guess is awaited. A round already paid
        /// for (or its boxes) is shown again.</summary>
        [Handles(NetMsgType.NET_MSG_ODDEVEN_START)]
        private void OnOddEvenStart(byte[] p)
        {
            long stake = Events.OddEvenStake(oddStep);
            int reason = oddStage != OddReady ? 0
                : !Schedule.Running("oddeven") ? 6
                : ch.Level < 1 ? 1
                : oddStep >= Events.OddEvenRounds ? 5
                : ch.Money < stake ? 3
                : 0;
            if (reason == 5) oddStep = 0;
            if (reason == 0 && oddStage == OddReady)
            {
                ch.Money -= (int)stake;
                oddStage = OddSelect;
                SendMoney($"stake {stake} paid");
                Store.Save();
            }
            OddState(reason);
        }

        /// <summary>9808 u8 guess (1 even, 2 odd) → 9809: u8 won, u8 die, u8 die, 2 bytes unread, u8 step, u8 stage.
        /// Two dice drawn plainly; a win moves the step up, a loss back to 0 after its box.</summary>
        [Handles(NetMsgType.NET_MSG_ODDEVEN_GUESS)]
        private void OnOddEvenGuess(byte[] p)
        {
            if (oddStage != OddSelect || p.Length < 1) { OddState(4); return; }
            int d1 = Random.Shared.Next(1, 7), d2 = Random.Shared.Next(1, 7);
            byte drawn = (d1 + d2) % 2 == 1 ? OddOdd : OddEven;
            oddWon = p[0] == drawn;
            if (oddWon) oddStep++;
            oddStage = OddSelectReward;
            Send(NetMsgType.NET_MSG_ODDEVEN_RESULT, new Pw().U8(oddWon ? 1 : 0).U8(d1).U8(d2).U8(0).U8(0).U8(oddStep).U8(oddStage),
                 $"dice {d1}+{d2}: {(oddWon ? "won" : "lost")}");
        }

        /// <summary>9810 u8 box → the next round's state, then 9811: u8 kept, u8 box, u16 main, u16 sub, u8 step,
        /// 4 × (u16 main, u16 sub) the boxes. After a loss only box 0 opens, and the steps start over.</summary>
        [Handles(NetMsgType.NET_MSG_ODDEVEN_PICK_REWARD)]
        private void OnOddEvenPick(byte[] p)
        {
            int box = p.Length > 0 ? p[0] : 0;
            if (oddStage != OddSelectReward || box > 3 || (!oddWon && box != 0)) { OddState(4); return; }
            var boxes = oddWon ? Events.OddEvenBoxes(oddStep - 1).OrderBy(_ => Random.Shared.Next()).ToArray()
                               : new[] { Events.OddEvenConsolation, (0, 0), (0, 0), (0, 0) };
            var (mid, sid) = boxes[box];
            ch.OddEvenPrizes.Add(new[] { mid, sid });
            Store.Save();
            oddStage = OddReady;
            if (!oddWon) oddStep = 0;
            OddState(0);
            var w = new Pw().U8(1).U8(box).U16(mid).U16(sid).U8(oddStep);
            foreach (var (m, s) in boxes) w.U16(m).U16(s);
            Send(NetMsgType.NET_MSG_ODDEVEN_REWARD, w, $"box {box}: ({mid},{sid})");
        }

        /// <summary>9812 (empty): leaves the game; a stake paid for an unplayed round stays paid.</summary>
        [Handles(NetMsgType.NET_MSG_ODDEVEN_QUIT)]
        private void OnOddEvenQuit(byte[] p)
        {
            oddStage = OddReady;
            oddStep = 0;
        }

        // ---- the event's host channel -----------------------------------------------------------------

        /// <summary>9195: u16 + UTF-8 event id (a card of the event window) → 9196: i32 reason (0 this channel hosts it),
        /// str16 host, i32 port, i32 channel, u8 PK, str16 name, str16 event. This stand-in is the one channel, so it hosts
        /// every event. Ids "ch:N" ask for another channel (Session.Channels.cs, which hands the others here).</summary>
        private void OnEventHost(byte[] p)
        {
            string ev = new Pr(p).Str16();
            Send(NetMsgType.NET_MSG_CHANNEL_TRANSFER_FB, new Pw().I32(0).Str16("").I32(Program.Port).I32(1).U8(0).Str16("Local").Str16(ev),
                 $"'{ev}' is hosted here");
        }

        // ---- the odd-even table of an NPC (Ep1OddEvenWindow) ---------------------------------------------

        private const ushort OddEvenReq = 4116, OddEvenFb = 4117;
        private long oeStake, oeDividend;
        private int oeWins, oeGuess = -1;
        private bool oeOpen, oeWon;

        /// <summary>The table's rates and limit, as the client's Data/minigame_oddeven holds them.</summary>
        private static (double[] rates, long maxBet) oddEvenTable;

        private static (double[] rates, long maxBet) OddEvenTable()
        {
            if (oddEvenTable.rates != null) return oddEvenTable;
            oddEvenTable = (new[] { 1.5, 2, 3, 4, 5 }, 1_000_000_000);
            for (var d = new System.IO.DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string f = System.IO.Path.Combine(d.FullName, "002_RanUnityClient", "Resources", "Data", "minigame_oddeven.json");
                if (!System.IO.File.Exists(f)) continue;
                var j = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(f)).RootElement;
                oddEvenTable = (j.GetProperty("returnRate").EnumerateArray().Select(x => x.GetDouble()).ToArray(),
                                j.GetProperty("maxBattingMoney").GetInt64());
                break;
            }
            return oddEvenTable;
        }

        /// <summary>4117: i32 result, i32 case (after the draw: what came up), i64 dividend, i64, u16 rounds won (the
        /// window's next payout is the dividend times the rate at that index).</summary>
        private void OddEvenReply(int result, string note) =>
            SendEnv(OddEvenFb, new Pw().I32(result).I32(oeGuess < 0 ? 1 : oeGuess).I64(oeDividend).I64(0).U16(oeWins), note);

        /// <summary>
        /// 4116: u32 npc, i32 step, i32 case (1 odd, 0 even), u32 stake. Steps: 0 the stake (refused 2 without the money,
        /// 3 over the table's most; else paid, 0), 2 the guess, 4 the draw after the shuffle (5 won: the dividend (the stake
        /// at first) times the rate of the round; 6 lost: the stake is gone), 5 the win settled (8, with the next round),
        /// 3 once more on the dividend (7; past the last rate 4, the dividend paid out), 1 leave (1; a dividend held is paid out). Money by 9128.
        /// </summary>
        [Envelope(OddEvenReq)]
        private void OnOddEvenTable(byte[] p)
        {
            var r = new Pr(p, 2);
            r.U32();
            int step = r.I32(), cs = r.I32();
            long bet = r.U32();
            var (rates, maxBet) = OddEvenTable();
            switch (step)
            {
                case 0:
                    if (bet <= 0 || bet > maxBet) { OddEvenReply(3, $"stake {bet} over {maxBet}"); return; }
                    if (ch.Money < bet) { OddEvenReply(2, $"stake {bet}: not held"); return; }
                    ch.Money -= (int)bet;
                    SendMoney($"odd-even stake {bet} paid");
                    Store.Save();
                    oeStake = bet; oeDividend = 0; oeWins = 0; oeGuess = -1; oeOpen = true;
                    OddEvenReply(0, "odd-even: stake taken");
                    return;
                case 2:
                    if (oeOpen) oeGuess = cs == 1 ? 1 : 0;
                    return;
                case 4:
                {
                    if (!oeOpen || oeGuess < 0) { OddEvenReply(1, "odd-even: no guess"); return; }
                    int d1 = Random.Shared.Next(1, 7), d2 = Random.Shared.Next(1, 7);
                    oeWon = (d1 + d2) % 2 == oeGuess;
                    if (oeWon) oeDividend = (long)((oeWins == 0 ? oeStake : oeDividend) * rates[Math.Min(oeWins, rates.Length - 1)]);
                    else { oeOpen = false; oeDividend = 0; }
                    oeGuess = (d1 + d2) % 2;
                    OddEvenReply(oeWon ? 5 : 6, $"odd-even: dice {d1}+{d2}, {(oeWon ? "won " + oeDividend : "lost")}");
                    oeGuess = -1;
                    return;
                }
                case 5:
                    if (!oeOpen || !oeWon) return;
                    oeWins++;
                    OddEvenReply(8, $"odd-even: round {oeWins} won");
                    return;
                case 3:
                    if (!oeOpen) return;
                    if (oeWins >= rates.Length) { PayOddEven(); OddEvenReply(4, "odd-even: no round left"); return; }
                    OddEvenReply(7, $"odd-even: round {oeWins + 1}");
                    return;
                default:
                    PayOddEven();
                    OddEvenReply(1, "odd-even: left");
                    return;
            }
        }

        /// <summary>A dividend held goes to the money.</summary>
        private void PayOddEven()
        {
            if (oeOpen && oeDividend > 0)
            {
                ch.Money += (int)oeDividend;
                SendMoney($"odd-even dividend {oeDividend} paid");
                Store.Save();
            }
            oeOpen = false;
            oeDividend = 0;
        }
    }
}
