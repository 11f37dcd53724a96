// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Progress.cs: attendance and daily login, the battle pass, activities and badges, ranking,
// codex, the personal lock and country. Layouts by the client's readers' names (Ep1Progress,
// Ep1Ranking, RanRankingWindow, Ep7Net, RanCountryClient); each answer is computed from what the
// character holds here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Character
    {
        /// <summary>The local dates (yyyy-MM-dd) the character came into the world: the daily-login streak.</summary>
        public List<string> LoginDays { get; set; } = new List<string>();
        /// <summary>Attendance check-ins: [unix time, combo].</summary>
        public List<long[]> AttendRows { get; set; } = new List<long[]>();
        /// <summary>Daily-login days whose reward was taken.</summary>
        public List<int> DailyClaimed { get; set; } = new List<int>();
        public int PassExp { get; set; }
        public int PassLevel { get; set; }
        public bool PassPremium { get; set; }
        /// <summary>Battle-pass missions done, by id.</summary>
        public List<int> PassDone { get; set; } = new List<int>();
        /// <summary>Battle-pass rewards taken: [level, 0 free / 1 premium].</summary>
        public List<int[]> PassClaimed { get; set; } = new List<int[]>();
        public string Badge { get; set; } = "";
        /// <summary>Codex entries whose item was registered, by id.</summary>
        public List<int> CodexDone { get; set; } = new List<int>();
        /// <summary>The personal-lock PINs (equipment, bag, locker; "" = none set) and whether each is locked.</summary>
        public string[] LockPins { get; set; } = { "", "", "" };
        public bool[] Locks { get; set; } = { false, false, false };
        public int Continent { get; set; }
        public int Country { get; set; }
        /// <summary>The combat record (Ep7PkNet): by the wire's rows (all, Tyranny, club war, CTF, School Wars, CDM, PK map)
        /// the players killed, the deaths and the revives, three a row; the mobs killed and the falls to mobs.</summary>
        public int[] PvpRecord { get; set; } = new int[7 * 3];
        public int MobKills { get; set; }
        public int MobDeaths { get; set; }
    }

    public static partial class Store
    {
        /// <summary>Every character of every account: what the rankings are computed from.</summary>
        public static IEnumerable<Character> AllCharacters => data.Accounts.SelectMany(a => a.Characters);
    }

    public sealed partial class Session
    {
        private static string Today => DateTime.Now.ToString("yyyy-MM-dd");
        private long worldSince;

        private void Envelope(ushort inner, Pw body, string note)
        {
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(inner).Raw(body.ToArray()), note);
        }

        [OnEnterWorld]
        private void ProgressOnEnter()
        {
            worldSince = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!ch.LoginDays.Contains(Today)) ch.LoginDays.Add(Today);
            PassMission(1);
            SendDailyLogin();
            SendBattlePass();
            SendActivities();
            if (ch.Badge.Length > 0) Envelope(4690, new Pw().I32(2).Str32(ch.Badge), $"badge '{ch.Badge}'");
            foreach (var other in Others)   // the badges between it and those who see it
            {
                if (other.ch.Badge.Length > 0) BadgeOf(other.ch);
                if (ch.Badge.Length > 0) other.BadgeOf(ch);
            }
            SendCombatRecord(LobbyCombatRecord);
        }

        // ---- combat record ----------------------------------------------------------------------

        /// <summary>Ep7PkNet's combat record: at entry, and after each kill or fall counted.</summary>
        private const ushort LobbyCombatRecord = 2559, UpdateCombatRecord = 5422;

        /// <summary>The record as ReadCombatRecord reads it: u32 chaNum, 7 rows of (u32 kills, u32 deaths, u32 revives), u32 mobs
        /// killed, u32 falls to mobs, i64 money from mobs (they drop none here).</summary>
        private void SendCombatRecord(ushort id)
        {
            var w = new Pw().I32(ch.ChaNum);
            foreach (int n in ch.PvpRecord) w.I32(n);
            Envelope(id, w.I32(ch.MobKills).I32(ch.MobDeaths).I64(0), $"combat record: {ch.PvpRecord[0]} kill(s), {ch.MobKills} mob(s), {ch.MobDeaths} fall(s)");
        }

        // ---- attendance -------------------------------------------------------------------------

        /// <summary>Minutes online before the day's check-in counts.</summary>
        private const int AttendMinutes = 0;

        private static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().DateTime;

        private static Pw AttendRow(Pw w, long[] row) => w.I64(row[0]).I32((int)row[1]).U8(1);

        /// <summary>9607 → 9600: i64 login time, i32 minutes, i32 combo, u8 n, n × (i64 time, i32 combo, bool reward).</summary>
        [Handles(NetMsgType.NET_MSG_ATTENDANCE_OPEN_REQ)]
        private void OnAttendanceOpen(byte[] p)
        {
            var rows = ch.AttendRows.Where(r => Local(r[0]).Year == DateTime.Now.Year && Local(r[0]).Month == DateTime.Now.Month).ToList();
            var w = new Pw().I64(worldSince).I32(AttendMinutes).I32(AttendCombo()).U8(rows.Count);
            foreach (var r in rows) AttendRow(w, r);
            Send(NetMsgType.NET_MSG_ATTENDANCE_SYNC, w, $"{rows.Count} check-in(s) this month");
        }

        /// <summary>The combo of the last check-in if it was today or yesterday, else 0.</summary>
        private int AttendCombo()
        {
            var last = ch.AttendRows.LastOrDefault();
            return last != null && Local(last[0]).Date >= DateTime.Now.Date.AddDays(-1) ? (int)last[1] : 0;
        }

        /// <summary>9604 → 9605: u8 result (0 done + the row, 2 already today, 3 not online long enough).</summary>
        [Handles(NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_REQ)]
        private void OnAttendanceTake(byte[] p)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (ch.AttendRows.Any(r => Local(r[0]).Date == DateTime.Now.Date))
            { Send(NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_FB, new Pw().U8(2), "already checked in today"); return; }
            if (now - worldSince < AttendMinutes * 60)
            { Send(NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_FB, new Pw().U8(3), "not online long enough"); return; }
            var row = new[] { now, AttendCombo() + 1L };
            ch.AttendRows.Add(row);
            Store.Save();
            Send(NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_FB, AttendRow(new Pw().U8(0), row), $"checked in, combo {row[1]}");
            PassMission(2);
            SendActivities();
        }

        // ---- daily login ------------------------------------------------------------------------

        /// <summary>The daily-login plan: days 1–7, the seventh a charm (Data/daily_login holds the same).</summary>
        private static (int mid, int sid)? DailyReward(int day) => day >= 1 && day <= 7 ? (160, day == 7 ? 1 : 0) : null;

        /// <summary>Days in a row, up to today, the character came into the world (at most 28).</summary>
        private int Streak()
        {
            int n = 0;
            for (var d = DateTime.Now.Date; n < 28 && ch.LoginDays.Contains(d.ToString("yyyy-MM-dd")); d = d.AddDays(-1)) n++;
            return n;
        }

        /// <summary>9612: i32 streak, bool pending, i64 timer, u8 n, n × (i32 day, bool claimed).</summary>
        private void SendDailyLogin()
        {
            var w = new Pw().I32(Streak()).U8(0).I64(0).U8(ch.DailyClaimed.Count);
            foreach (int d in ch.DailyClaimed) w.I32(d).U8(1);
            Send(NetMsgType.NET_MSG_DAILY_LOGIN_SYNC, w, $"streak {Streak()}, {ch.DailyClaimed.Count} taken");
        }

        /// <summary>9615 i32 day → 9616: u8 result (1 not reached, 2 no reward, 3 already, 5 given), u16 mid, u16 sid;
        /// on 5 the item goes to the bag and 9617 (i32 day, bool claimed) follows.</summary>
        [Handles(NetMsgType.NET_MSG_DAILY_LOGIN_CLAIM_REQ)]
        private void OnDailyClaim(byte[] p)
        {
            int day = new Pr(p).I32();
            var reward = DailyReward(day);
            int result = ch.DailyClaimed.Contains(day) ? 3 : day > Streak() ? 1 : reward == null ? 2 : 5;
            var (mid, sid) = reward ?? (0, 0);
            Send(NetMsgType.NET_MSG_DAILY_LOGIN_CLAIM_FB, new Pw().U8(result).U16(mid).U16(sid), $"day {day}: result {result}");
            if (result != 5) return;
            ch.DailyClaimed.Add(day);
            Send(NetMsgType.NET_MSG_DAILY_LOGIN_COMPLETE, new Pw().I32(day).U8(1));
            Give(mid, sid, 1);
            Store.Save();
            SendItems($"reward {mid}/{sid}");
        }

        // ---- battle pass -------------------------------------------------------------------------

        /// <summary>The missions (Data/battlepass holds the same): 1 come into the world, 2 check in; each worth 100 exp.</summary>
        private static readonly (int id, int exp)[] PassMissions = { (1, 100), (2, 100) };
        private const int PassLevelExp = 100, PassLevelMax = 5;

        /// <summary>The level rewards: [level] → free, premium (Data/battlepass holds the same).</summary>
        private static readonly Dictionary<int, ((int, int)? free, (int, int)? premium)> PassRewards = new()
        {
            [1] = ((161, 0), (161, 1)),
            [2] = ((161, 0), null),
        };

        private static Pw PassRow(Pw w, int id, bool done) => w.I32(id).I32(0).U16(0).U16(0).I32(done ? 1 : 0).I32(1);

        /// <summary>9618: u32 level, u32 exp, bool premium, then missions in progress, missions done (u8 n each,
        /// i32 id, i32 type, u16 mid, u16 sid, u32 now, u32 max) and rewards taken (u8 n, i32 level, bool free, bool premium).</summary>
        private void SendBattlePass()
        {
            var open = PassMissions.Where(m => !ch.PassDone.Contains(m.id)).ToList();
            var w = new Pw().I32(ch.PassLevel).I32(ch.PassExp).U8(ch.PassPremium ? 1 : 0).U8(open.Count);
            foreach (var m in open) PassRow(w, m.id, false);
            w.U8(ch.PassDone.Count);
            foreach (int id in ch.PassDone) PassRow(w, id, true);
            var levels = ch.PassClaimed.Select(c => c[0]).Distinct().ToList();
            w.U8(levels.Count);
            foreach (int l in levels)
                w.I32(l).U8(PassTaken(l, false) ? 1 : 0).U8(PassTaken(l, true) ? 1 : 0);
            Send(NetMsgType.NET_MSG_BATTLE_PASS_SYNC, w, $"pass level {ch.PassLevel}, exp {ch.PassExp}");
        }

        private bool PassTaken(int level, bool premium) => ch.PassClaimed.Any(c => c[0] == level && c[1] == (premium ? 1 : 0));

        /// <summary>Marks a mission done (9623) and adds its exp (9625: u32 exp, u32 level), levelling up past each 100.</summary>
        private void PassMission(int id)
        {
            if (ch.PassDone.Contains(id)) return;
            ch.PassDone.Add(id);
            ch.PassExp += PassMissions.First(m => m.id == id).exp;
            while (ch.PassExp >= PassLevelExp && ch.PassLevel < PassLevelMax) { ch.PassExp -= PassLevelExp; ch.PassLevel++; }
            Store.Save();
            if (!inWorld) return;
            Send(NetMsgType.NET_MSG_BATTLE_PASS_COMPLETE, PassRow(new Pw(), id, true), $"mission {id} done");
            Send(NetMsgType.NET_MSG_BATTLE_PASS_EXP_LEVEL, new Pw().I32(ch.PassExp).I32(ch.PassLevel), $"pass level {ch.PassLevel}");
        }

        /// <summary>9626 i32 level, u8 premium → 9627: u8 result (1 level not reached, 2 no reward, 3 already, 4 not premium,
        /// 6 given), u16 mid, u16 sid; on 6 the item goes to the bag and 9628 (i32 level, bool free, bool premium) follows.</summary>
        [Handles(NetMsgType.NET_MSG_BATTLE_PASS_CLAIM_REQ)]
        private void OnPassClaim(byte[] p)
        {
            var r = new Pr(p);
            int level = r.I32();
            bool premium = r.U8() != 0;
            (int, int)? reward = PassRewards.TryGetValue(level, out var rw) ? (premium ? rw.premium : rw.free) : null;
            int result = level > ch.PassLevel ? 1 : reward == null ? 2 : PassTaken(level, premium) ? 3
                       : premium && !ch.PassPremium ? 4 : 6;
            var (mid, sid) = reward ?? (0, 0);
            Send(NetMsgType.NET_MSG_BATTLE_PASS_CLAIM_FB, new Pw().U8(result).U16(mid).U16(sid), $"level {level}: result {result}");
            if (result != 6) return;
            ch.PassClaimed.Add(new[] { level, premium ? 1 : 0 });
            Send(NetMsgType.NET_MSG_BATTLE_PASS_REWARD_DATA, new Pw().I32(level).U8(PassTaken(level, false) ? 1 : 0).U8(PassTaken(level, true) ? 1 : 0));
            Give(mid, sid, 1);
            Store.Save();
            SendItems($"reward {mid}/{sid}");
        }

        // ---- activities and badges ----------------------------------------------------------------

        /// <summary>The activities (Data/activities holds the same): id, what counts, how many, points, badge.</summary>
        private static readonly (int id, string kind, int max, int points, string badge)[] Activities =
        {
            (1, "level", 1, 10, "Newcomer"),
            (2, "attend", 1, 20, "Regular"),
            (3, "level", 10, 50, ""),
        };

        private int ActivityNow(string kind) => kind == "level" ? ch.Level : ch.AttendRows.Count;

        private IEnumerable<(int id, string kind, int max, int points, string badge)> ActivitiesDone =>
            Activities.Where(a => ActivityNow(a.kind) >= a.max);

        /// <summary>Env 2493/2494 (u32 n, n × u32 id, i32 type, u16 mid, u16 sid, u32 now, u32 max) and 4624 (u32 points,
        /// bool notify) for Ep1Progress; 9621 (i32 n, n × i32 id, status, value; 3 × i64 points) for RanActivityClient.</summary>
        private void SendActivities()
        {
            var done = ActivitiesDone.ToList();
            var open = Activities.Except(done).ToList();
            foreach (var (inner, list) in new[] { ((ushort)2493, open), ((ushort)2494, done) })
            {
                var w = new Pw().I32(list.Count);
                foreach (var a in list) w.I32(a.id).I32(0).U16(0).U16(0).I32(Math.Min(ActivityNow(a.kind), a.max)).I32(a.max);
                Envelope(inner, w, $"{list.Count} activit{(list.Count == 1 ? "y" : "ies")} {(inner == 2493 ? "open" : "done")}");
            }
            Envelope(4624, new Pw().I32(done.Sum(a => a.points)).U8(0), $"{done.Sum(a => a.points)} activity points");
            var raw = new Pw().I32(Activities.Length);
            foreach (var a in Activities) raw.I32(a.id).I32(done.Contains(a) ? 1 : 0).I32(ActivityNow(a.kind));
            raw.I64(done.Sum(a => a.points)).I64(0).I64(0);
            Send(NetMsgType.NET_MSG_ACTIVITY_SYNC, raw);
        }

        [Handles(NetMsgType.NET_MSG_ACTIVITY_SYNC_REQ)]
        private void OnActivitySync(byte[] p) => SendActivities();

        /// <summary>Env 5081 → 5082 per award title (u32 id, i32 type, str32 text), then 5083: one title per ten
        /// levels reached.</summary>
        [Envelope(5081)]
        private void OnAwardTitles(byte[] p)
        {
            int n = ch.Level / 10 + 1;
            for (int i = 0; i < n; i++)
                Envelope(5082, new Pw().I32(i + 1).I32(0).Str32($"Level {i * 10 + 1} Student"), $"award title {i + 1}");
            Envelope(5083, new Pw(), $"{n} award title(s)");
        }

        /// <summary>Env 4689 i32 id (all ones: take it off) → 4690 i32 result (2 set, 1 already worn, 0 not earned),
        /// str32 badge; 4691 (BadgeOf) to those who see the character.</summary>
        [Envelope(4689)]
        private void OnBadge(byte[] p)
        {
            var r = new Pr(p);
            r.U16();
            uint id = r.U32();
            string badge = id == uint.MaxValue ? "" : ActivitiesDone.FirstOrDefault(a => a.id == id).badge ?? "";
            int result = id != uint.MaxValue && badge.Length == 0 ? 0 : badge == ch.Badge ? 1 : 2;
            Envelope(4690, new Pw().I32(result).Str32(badge), $"badge '{badge}': result {result}");
            if (result != 2) return;
            ch.Badge = badge;
            Store.Save();
            foreach (var other in Others) other.BadgeOf(ch);
        }

        /// <summary>Env 4691: i32 chaNum, str32 the badge that character wears.</summary>
        private void BadgeOf(Character c) => Envelope(4691, new Pw().I32(c.ChaNum).Str32(c.Badge), $"'{c.Name}' wears '{c.Badge}'");

        // ---- ranking -------------------------------------------------------------------------------

        private static bool Online(Character c) => Program.Sessions.Any(s => s.inWorld && s.ch?.ChaNum == c.ChaNum);

        /// <summary>The row head Ep1Ranking.ReadHead reads: u32 chaNum, str32 name, u16 level, i32 class bits, u16 school,
        /// i32 online, u16 club id, u16 mark version, str32 club name (no clubs here).</summary>
        private static Pw RankHead(Pw w, Character c) =>
            w.I32(c.ChaNum).Str32(c.Name).U16(c.Level).I32(1 << c.Class).U16(c.School).I32(Online(c) ? 1 : 0).U16(0).U16(0).Str32("");

        /// <summary>Env 5779 → 5780 (i32 0 given, f32 wait) and the boards, ten rows a part: kills (5782) and the four
        /// class boards (5787–5793: pages, u16 part, u16 n, head + u32 kills, u32 deaths), rich (5784: head + i64 money),
        /// revives and MMR (5810, 5801: head + u32), clubs (5785: none). Kills, revives and MMR are 0 here,
        /// so those boards go by level.</summary>
        [Envelope(5779)]
        private void OnGlobalRanking(byte[] p)
        {
            Envelope(5780, new Pw().I32(0).F32(0f), "global ranking");
            var byLevel = Store.AllCharacters.OrderByDescending(c => c.Level).ThenBy(c => c.ChaNum).ToList();
            void Board(ushort id, IEnumerable<Character> list, Action<Pw, Character> value, bool withPages)
            {
                var rows = list.Take(50).ToList();
                int parts = Math.Max(1, (rows.Count + 9) / 10);
                for (int part = 0; part < parts; part++)
                {
                    var page = rows.Skip(part * 10).Take(10).ToList();
                    var w = withPages ? new Pw().I32(parts) : new Pw().U16(parts);
                    w.U16(part).U16(page.Count);
                    foreach (var c in page) value(RankHead(w, c), c);
                    Envelope(id, w, $"board {id}: {page.Count} row(s)");
                }
            }
            Board(5782, byLevel, (w, c) => w.I32(0).I32(0), true);
            foreach (var (id, cls) in new[] { ((ushort)5787, 0), ((ushort)5789, 1), ((ushort)5791, 2), ((ushort)5793, 3) })
                Board(id, byLevel.Where(c => c.Class == cls || c.Class == cls + 6), (w, c) => w.I32(0).I32(0), true);
            Board(5784, Store.AllCharacters.OrderByDescending(c => c.Money).ThenBy(c => c.ChaNum), (w, c) => w.I64(c.Money), false);
            Board(5810, byLevel, (w, c) => w.I32(0), false);
            Board(5801, byLevel, (w, c) => w.I32(0), false);
            Envelope(5785, new Pw().U16(1).U16(0).U16(0), "no clubs");
        }

        /// <summary>Env 7302 → 7303 i32 2 (begin), one row a character a set (i32 1, str32 name, i32 chaNum, i32 online,
        /// u32 club, u32 chaNum, u16 level, i64 money, u16 kills, u16 deaths, u16 school, u16 class, bool rich, bool level,
        /// bool pk, u16 draws, i32 dbnum, bool club, u32 mark), then i32 0 (end).</summary>
        [Envelope(7302)]
        private void OnServerRanking(byte[] p)
        {
            Envelope(7303, new Pw().I32(2), "server ranking begins");
            foreach (var c in Store.AllCharacters)
                foreach (int set in new[] { 0, 1, 2 })
                    Envelope(7303, new Pw().I32(1).Str32(c.Name).I32(c.ChaNum).I32(Online(c) ? 1 : 0).I32(0).I32(c.ChaNum)
                        .U16(c.Level).I64(c.Money).U16(0).U16(0).U16(c.School).U16(c.Class)
                        .U8(set == 2 ? 1 : 0).U8(set == 1 ? 1 : 0).U8(set == 0 ? 1 : 0).U16(0).I32(c.ChaNum).U8(0).I32(0), null);
            Envelope(7303, new Pw().I32(0), $"server ranking: {Store.AllCharacters.Count()} character(s)");
        }

        /// <summary>9730 u8 kind (0 level, 1 kills, 2 money) → 9731: u8 kind, i32 n, n × (i32 chaNum, str16 name, i32 level,
        /// i32 class, i32 school, i64 money, i32 kills, i32 club, str16 club name).</summary>
        [Handles(NetMsgType.NET_MSG_RANKING_REQ)]
        private void OnRanking(byte[] p)
        {
            int kind = p.Length > 0 ? p[0] : 0;
            var list = (kind == 2 ? Store.AllCharacters.OrderByDescending(c => c.Money) : Store.AllCharacters.OrderByDescending(c => c.Level))
                .ThenBy(c => c.ChaNum).Take(50).ToList();
            var w = new Pw().U8(kind).I32(list.Count);
            foreach (var c in list)
                w.I32(c.ChaNum).Str16(c.Name).I32(c.Level).I32(c.Class).I32(c.School).I64(c.Money).I32(0).I32(0).Str16("");
            Send(NetMsgType.NET_MSG_RANKING_LIST, w, $"ranking {kind}: {list.Count} row(s)");
        }

        // ---- codex ---------------------------------------------------------------------------------

        /// <summary>The codex (Data/codex holds the same): id, stat type, the one item to register, stat points.</summary>
        private static readonly (int id, int type, int mid, int sid, int points)[] CodexBook =
        {
            (1, 0, 160, 0, 10),
            (2, 1, 161, 0, 20),
        };

        /// <summary>A codex row as Codex.ReadOne reads it: u32 id, i32 type, 2 × u16, u32 now, u32 max, 5 × (u16 mid, u16 sid),
        /// 5 × u32 done, 5 × u16 quantity, 5 × u16 grade; the one item in slot 0, the others empty (65535).</summary>
        private Pw CodexRow(Pw w, (int id, int type, int mid, int sid, int points) e)
        {
            bool done = ch.CodexDone.Contains(e.id);
            w.I32(e.id).I32(e.type).U16(0).U16(0).I32(done ? 1 : 0).I32(1).U16(e.mid).U16(e.sid);
            for (int i = 1; i < 5; i++) w.U16(65535).U16(65535);
            w.I32(done ? 1 : 0).I32(0).I32(0).I32(0).I32(0).U16(1);
            for (int i = 1; i < 5; i++) w.U16(0);
            for (int i = 0; i < 5; i++) w.U16(0);
            return w;
        }

        /// <summary>7418: the 11 stat totals of the entries done.</summary>
        private void SendCodexStats()
        {
            var w = new Pw();
            for (int t = 0; t < 11; t++) w.I32(CodexBook.Where(e => e.type == t && ch.CodexDone.Contains(e.id)).Sum(e => e.points));
            Envelope(7418, w, "codex stats");
        }

        /// <summary>Env 7419 → 7412 (entries open) and 7413 (entries done): u32 n + rows; then 7418.</summary>
        [Envelope(7419)]
        private void OnCodexSync(byte[] p)
        {
            foreach (var (inner, done) in new[] { ((ushort)7412, false), ((ushort)7413, true) })
            {
                var list = CodexBook.Where(e => ch.CodexDone.Contains(e.id) == done).ToList();
                var w = new Pw().I32(list.Count);
                foreach (var e in list) CodexRow(w, e);
                Envelope(inner, w, $"{list.Count} codex entr{(list.Count == 1 ? "y" : "ies")} {(done ? "done" : "open")}");
            }
            SendCodexStats();
        }

        /// <summary>Env 7410 u16 mid, u16 sid, i32 codex id, u16 grade, u16 quantity → 7411 i32 (1 registered, 2 not enough
        /// in the bag, 3 already, 0 no such entry); on 1 the item leaves the bag, 7415 (the row, done) and 7418 follow.</summary>
        [Envelope(7410)]
        private void OnCodexRegister(byte[] p)
        {
            var r = new Pr(p);
            r.U16();
            int mid = r.U16(), sid = r.U16(), id = r.I32();
            r.U16();
            int quantity = Math.Max(1, (int)r.U16());
            var e = CodexBook.FirstOrDefault(x => x.id == id && x.mid == mid && x.sid == sid);
            var have = Find(0, mid, sid);
            int fb = e.id == 0 ? 0 : ch.CodexDone.Contains(id) ? 3 : have == null || have.Count < quantity ? 2 : 1;
            Envelope(7411, new Pw().I32(fb), $"codex {id}: {fb}");
            if (fb != 1) return;
            Spend(have, quantity);
            ch.CodexDone.Add(id);
            Store.Save();
            Envelope(7415, CodexRow(new Pw(), e), $"codex {id} done");
            SendCodexStats();
            SendItems($"codex {id} took its item");
        }

        // ---- personal lock -------------------------------------------------------------------------

        private static string Str8(Pr r)
        {
            int n = r.U8();
            var b = new byte[n];
            for (int i = 0; i < n; i++) b[i] = r.U8();
            return Encoding.ASCII.GetString(b);
        }

        /// <summary>10721: the three lock flags.</summary>
        [OnEnterWorld]
        private void SendLocks() =>
            Send(10721, new Pw().U8(ch.Locks[0] ? 1 : 0).U8(ch.Locks[1] ? 1 : 0).U8(ch.Locks[2] ? 1 : 0).ToArray(), "lock state");

        /// <summary>10715 u8 type → u8 type, u8 fb: 4 no PIN yet (the client asks for a new one), 5 a PIN set (it asks for it),
        /// 2 no such lock.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_LOCK_REQUEST)]
        private void OnLockRequest(byte[] p)
        {
            int type = p.Length > 0 ? p[0] : -1;
            int fb = type < 0 || type > 2 ? 2 : ch.LockPins[type].Length == 0 ? 4 : 5;
            Send((uint)NetMsgType.NET_MSG_EP7_LOCK_REQUEST, new Pw().U8(type).U8(fb).ToArray(), $"lock {type}: {fb}");
        }

        /// <summary>10716 u8 type, str8 pin, str8 again → u8 type, u8 fb: 9 set, 3 a PIN already set, 6 the two differ,
        /// 5 not four long, 7 not digits, 2 no such lock.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_LOCK_CREATE)]
        private void OnLockCreate(byte[] p)
        {
            var r = new Pr(p);
            int type = r.U8();
            string pin = Str8(r), again = Str8(r);
            int fb = type > 2 ? 2 : ch.LockPins[type].Length > 0 ? 3 : pin != again ? 6 : pin.Length != 4 ? 5
                   : !pin.All(char.IsAsciiDigit) ? 7 : 9;
            if (fb == 9) { ch.LockPins[type] = pin; Store.Save(); }
            Send((uint)NetMsgType.NET_MSG_EP7_LOCK_CREATE, new Pw().U8(type).U8(fb).ToArray(), $"lock {type} PIN: {fb}");
        }

        /// <summary>10717 u8 type, str8 pin → u8 type, u8 fb, bool locked: 9 the lock turned over, 7 a wrong PIN,
        /// 3 no PIN given, 2 no such lock or no PIN set.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_LOCK_INPUT)]
        private void OnLockInput(byte[] p)
        {
            var r = new Pr(p);
            int type = r.U8();
            string pin = Str8(r);
            int fb = type > 2 || ch.LockPins[type].Length == 0 ? 2 : pin.Length == 0 ? 3 : pin != ch.LockPins[type] ? 7 : 9;
            if (fb == 9) { ch.Locks[type] = !ch.Locks[type]; Store.Save(); }
            Send((uint)NetMsgType.NET_MSG_EP7_LOCK_INPUT, new Pw().U8(type).U8(fb).U8(fb == 9 && ch.Locks[type] ? 1 : 0).ToArray(),
                 fb == 9 ? $"lock {type} {(ch.Locks[type] ? "on" : "off")}" : $"lock {type}: {fb}");
        }

        // ---- country ---------------------------------------------------------------------------------

        /// <summary>9720: i32 continent, i32 country.</summary>
        [OnEnterWorld]
        private void SendCountry() => Send(NetMsgType.NET_MSG_COUNTRY_INFO, new Pw().I32(ch.Continent).I32(ch.Country), "country");

        /// <summary>9721 i32 continent, i32 country → 9722 u8 1 (set; 0 for a negative id), i32 continent, i32 country.</summary>
        [Handles(NetMsgType.NET_MSG_COUNTRY_SET_REQ)]
        private void OnCountrySet(byte[] p)
        {
            var r = new Pr(p);
            int continent = r.I32(), country = r.I32();
            bool ok = continent >= 0 && country >= 0;
            if (ok) { ch.Continent = continent; ch.Country = country; Store.Save(); }
            Send(NetMsgType.NET_MSG_COUNTRY_SET_FB, new Pw().U8(ok ? 1 : 0).I32(ch.Continent).I32(ch.Country), $"country {ch.Country}");
        }

        // ---- game master -----------------------------------------------------------------------------

        private bool IsGm => Program.GmUsers.Contains(account.User);
        private bool gmTag;

        /// <summary>GM_STATE to a game master's client: u8 level (22, the first GM grade), u8 tag, i32 level.</summary>
        [OnEnterWorld]
        private void SendGmState()
        {
            if (IsGm) Send(NetMsgType.NET_MSG_GM_STATE, new Pw().U8(22).U8(gmTag ? 1 : 0).I32(22), $"'{account.User}' is a GM");
        }

        /// <summary>A system line (9111 on channel 1, no sender) to this client.</summary>
        private void SystemLine(string text) =>
            Send(NetMsgType.NET_MSG_CHAT_LINK_FB, new Pw().I32(1).Str16("").Str16(text), $"system: {text}");

        /// <summary>The lines of a GM's move (/goto, /bring, /warp), told once the moved character's client has built the
        /// new map, on its friend-list request (Session.Friends.cs), which only the world's build sends, with the new chat:
        /// the map change builds a new chat, which loses them sent before, and the old world's moves and polls come after the change.</summary>
        private readonly List<string> linesOnArrival = new List<string>();

        private void TellOnArrival()
        {
            linesOnArrival.ForEach(SystemLine);
            linesOnArrival.Clear();
        }

        /// <summary>
        /// A chat line that starts with '/': the GM panel's commands. Served: /who (who is in the world), /where (map and
        /// place), /notice TEXT (to everyone in the world), /gm (the GM tag on or off), /money N (the character's money),
        /// /warlucky (the lucky draw's settings window), and the others of GmCommand (a player's name, a number, the event
        /// rates). Any other is answered as not served; a player who is no GM is refused.
        /// </summary>
        private void OnCommandLine(string text)
        {
            string[] w = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = w[0].ToLowerInvariant(), rest = w.Length > 1 ? w[1].Trim() : "";
            if (!IsGm) { SystemLine($"{verb}: GM only"); return; }
            var world = Program.Sessions.Where(s => s.inWorld && s.ch != null).ToList();
            switch (verb)
            {
                case "/who":
                    SystemLine($"Online ({world.Count}): {string.Join(", ", world.Select(s => s.ch.Name))}");
                    return;
                case "/where":
                    SystemLine(FormattableString.Invariant($"{ch.Name}: map {ch.MapId} at ({ch.X:0.#}, {ch.Z:0.#})"));
                    return;
                case "/notice" when rest.Length > 0:
                    foreach (var s in world) s.SystemLine("[GM] " + rest);
                    return;
                case "/gm":
                    gmTag = !gmTag;
                    SendGmState();
                    SystemLine($"GM tag {(gmTag ? "on" : "off")}");
                    return;
                case "/warlucky":
                    SendWarLucky("the war-lucky settings");
                    return;
                case "/money" when int.TryParse(rest, out int money) && money >= 0:
                    ch.Money = money;
                    Store.Save();
                    SendMoney();
                    SystemLine($"{ch.Name}: money {money}");
                    return;
            }
            if (GmCommand(verb, rest, world)) return;
            Log($"   command '{text}' not served");
            SystemLine($"{verb}: not served by this server");
        }

        /// <summary>The chat-blocked characters: chaNum → until (unix seconds).</summary>
        private static readonly Dictionary<int, long> ChatBlocks = new Dictionary<int, long>();
        private static int nextSummon = 6001;

        /// <summary>Called by OnChat: a line of a chat-blocked character is refused with CHAT_BLOCK_FB (i64 until).</summary>
        private bool ChatBlocked()
        {
            if (!ChatBlocks.TryGetValue(ch.ChaNum, out long until) || until <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return false;
            Send(NetMsgType.NET_MSG_CHAT_BLOCK_FB, new Pw().I64(until), $"'{ch.Name}' is chat-blocked");
            return true;
        }

        /// <summary>
        /// The GM panel's other commands, on the characters in the world (by name) and the mobs: /whois N, /goto N (the GM
        /// to N), /bring N (N to the GM), /kick N (N's link closed), /chatblock N MINUTES|off, /warp MAP (to the map's first
        /// spawn), /level N, /exp N, /item "mid sid count", /summon "mid sid count" (mobs of a kind before the GM, on the camera's side), /kill (the
        /// GM's target), /freepk SECONDS (env 3994 to everyone), /eventexp, /eventitem, /eventmoney N and /eventoff (the
        /// rates, EVENT_RATE_INFO to everyone). A name no one in the world has, or a bad number, is answered so.
        /// </summary>
        private bool GmCommand(string verb, string rest, List<Session> world)
        {
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int[] n = a.Select(x => int.TryParse(x, out int v) ? v : int.MinValue).ToArray();
            bool named = verb is "/whois" or "/goto" or "/bring" or "/kick" or "/chatblock";
            Session t = named && a.Length > 0 ? InWorldByName(a[0]) : null;
            if (named && t == null) { SystemLine($"{verb}: no one named '{(a.Length > 0 ? a[0] : "")}' is in the world"); return true; }
            if (!named && verb != "/kill" && verb != "/eventoff" && (n.Length == 0 || n.Any(v => v < 0)))
            {
                SystemLine($"{verb}: give a number");
                return true;
            }
            switch (verb)
            {
                case "/whois":
                    SystemLine(FormattableString.Invariant($"{t.ch.Name}: Lv.{t.ch.Level} class {t.ch.Class} school {t.ch.School}, map {t.ch.MapId} at ({t.ch.X:0.#}, {t.ch.Z:0.#}), channel {t.channel}, account {t.account.User}"));
                    return true;
                case "/goto":
                    MoveTo(t.ch.MapId, t.ch.GateId, t.ch.X, t.ch.Z);
                    linesOnArrival.Add($"to {t.ch.Name}");
                    return true;
                case "/bring":
                    SystemLine($"{t.ch.Name} brought here");
                    t.MoveTo(ch.MapId, ch.GateId, ch.X, ch.Z);
                    t.linesOnArrival.Add($"[GM] {ch.Name} brought you to map {ch.MapId}");
                    return true;
                case "/kick":
                    SystemLine($"{t.ch.Name} kicked");
                    Log($"   '{t.ch.Name}' kicked by '{ch.Name}'");
                    t.Close();
                    return true;
                case "/chatblock" when a.Length > 1 && a[1] == "off":
                    ChatBlocks.Remove(t.ch.ChaNum);
                    SystemLine($"{t.ch.Name}: chat open");
                    return true;
                case "/chatblock" when a.Length > 1 && int.TryParse(a[1], out int minutes) && minutes > 0:
                    ChatBlocks[t.ch.ChaNum] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + minutes * 60L;
                    SystemLine($"{t.ch.Name}: chat blocked {minutes} min");
                    return true;
                case "/chatblock":
                    SystemLine("/chatblock: give minutes or off");
                    return true;
                case "/warp":
                    var spawn = NpcWorld.Spawns.Where(x => x.Key.map == n[0]).OrderBy(x => x.Key.gate).ToList();
                    if (spawn.Count == 0) { SystemLine($"/warp: no map {n[0]}"); return true; }
                    MoveTo(n[0], spawn[0].Key.gate, spawn[0].Value.x, spawn[0].Value.z);
                    linesOnArrival.Add($"to map {n[0]}");
                    return true;
                case "/level" when n[0] >= 1 && n[0] <= 300:
                    ch.Level = n[0];
                    ch.Exp = 0;
                    ch.MaxExp = 100L * ch.Level;
                    Store.Save();
                    SendProgress(true);
                    SystemLine($"{ch.Name}: Lv.{ch.Level}");
                    return true;
                case "/level":
                    SystemLine("/level: give a level of 1-300");
                    return true;
                case "/exp":
                    GainExp(n[0]);
                    SystemLine($"{ch.Name}: +{n[0]} exp");
                    return true;
                case "/item" when n.Length >= 2 && ItemData.Get(n[0], n[1]) != null:
                    int count = Math.Max(1, n.Length > 2 ? n[2] : 1);
                    if (!Give(n[0], n[1], count)) { SystemLine("/item: the bag has no room"); return true; }
                    Store.Save();
                    SendItems($"GM item {n[0]}/{n[1]} x{count}");
                    SystemLine($"{ItemData.Get(n[0], n[1]).Name} x{count}");
                    return true;
                case "/item":
                    SystemLine($"/item: no item {rest}");
                    return true;
                case "/summon":
                    var kind = new[] { FightWorld.Slime, FightWorld.Boar, FightWorld.Brute }.FirstOrDefault(k => k.Main == n[0]);
                    if (kind == null || n.Length > 1 && n[1] != 0) { SystemLine($"/summon: no mob {rest}"); return true; }
                    var made = Enumerable.Range(0, Math.Clamp(n.Length > 2 ? n[2] : 1, 1, 10)).Select(i => new FightWorld.Mob
                    {
                        GaeaId = nextSummon++, Kind = kind, Map = ch.MapId, X = ch.X - 10f + 20f * i, Y = ch.Y, Z = ch.Z - 60f, Hp = kind.MaxHp,
                    }).ToList();
                    FightWorld.Mobs.AddRange(made);
                    ToMap(ch.MapId, NetMsgType.NET_MSG_GM_MOB_GEN, MobRecords(made, true), $"{made.Count} {kind.Name} summoned");
                    SystemLine($"{kind.Name} x{made.Count}");
                    return true;
                case "/kill":
                    var m = FightWorld.Find(selectedTarget);
                    if (m == null || m.Dead || m.IsNpc) { SystemLine("/kill: no mob targeted"); return true; }
                    SystemLine($"{m.Kind.Name} killed");
                    Hit(m, m.Hp, false);
                    return true;
                case "/freepk":
                    foreach (var s in world) s.Envelope(3994, new Pw().I32(n[0]).U8(0), n[0] > 0 ? $"free PK {n[0]} s" : "free PK off");
                    SystemLine(n[0] > 0 ? $"free PK for {n[0]} s" : "free PK off");
                    return true;
                case "/eventexp": case "/eventitem": case "/eventmoney": case "/eventoff":
                    float rate = verb == "/eventoff" ? 1f : Math.Clamp(n[0], 1, 10);
                    if (verb is "/eventexp" or "/eventoff") EventExp = rate;
                    if (verb is "/eventitem" or "/eventoff") EventItem = rate;
                    if (verb is "/eventmoney" or "/eventoff") EventMoney = rate;
                    foreach (var s in world) s.SendEventRates();
                    SystemLine($"event rates: exp x{EventExp}, drop x{EventItem}, money x{EventMoney}");
                    return true;
            }
            return false;
        }
    }
}
