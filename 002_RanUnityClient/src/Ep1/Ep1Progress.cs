/*
 * Holds the client's copy of the progression data the server sends: attendance, daily login,
 * battle pass, activities, codex, award titles, MMR and play time. Packets come in through
 * HandleRaw, which switches on a NetMsgType, or through HandleEnvelope, which switches on one of
 * the ushort ids declared below. Each case hands an Ep1Wire.Reader to a nested Read method, which
 * parses fields in wire order and overwrites the static state. After most handled packets Raise
 * fires Changed so an open window can redraw. Plan data for daily login, battle pass and
 * activities is loaded lazily from JSON under Resources on first use, and Clear empties the
 * collections and flags.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    /// <summary>
    ///     ข้อมูลความคืบหน้าที่เซิร์ฟส่งมา (เช็คชื่อ/แบทเทิลพาส/แอ็คทีวิตี้/PlayTime)
    ///     UI อ่านจากคลาสนี้ขณะเปิดหน้าต่าง และ subscribe <see cref="Changed" />
    ///     เพื่อ refresh แบบ realtime ตอนกำลังดูอยู่
    /// </summary>
    public static class Ep1Progress
    {
        // ===== opcode ของ extra-protocol =====
        public const ushort ActivityProgList = 2493;
        public const ushort ActivityDoneList = 2494;
        public const ushort UpdateActivityPoint = 4624;
        public const ushort ActivityCompleteBrd = 4684;
        public const ushort ActivityUpdate = 4685;
        public const ushort ActivityComplete = 4686;
        public const ushort ActivityNotify = 4688;
        /// <summary>
        /// The Req ids here and below are the ones sent through Ep1Wire.SendEnvelope (badge, award
        /// title, MMR badge, codex register and sync). The others are matched by HandleEnvelope.
        /// </summary>
        public const ushort BadgeChangeReq = 4689;
        public const ushort BadgeChangeFb = 4690;
        public const ushort BadgeChangeBrd = 4691;
        public const ushort AwardTitleReq = 5081;
        public const ushort AwardTitleData = 5082;
        public const ushort AwardTitleDone = 5083;
        public const ushort UpdateMmr = 7025;
        public const ushort MmrBadgeReq = 7028;
        public const ushort MmrBadgeFb = 7029;
        public const ushort MmrBadgeBrd = 7030;
        public const ushort UpdatePlayTime = 5068;
        public const ushort UpdatePlayPoint = 5069;
        public const ushort MaxLevelNotice = 5248;

        // ===== eP7.5 codex opcodes =====
        public const ushort CodexRegisterReq = 7410;
        public const ushort CodexRegisterFb = 7411;
        public const ushort CodexProgList = 7412;
        public const ushort CodexDoneList = 7413;
        public const ushort CodexUpdate = 7414;
        public const ushort CodexComplete = 7415;
        public const ushort CodexCompleteBrd = 7416;
        public const ushort CodexNotify = 7417;
        public const ushort CodexStats = 7418;
        public const ushort CodexSyncReq = 7419;

        /// <summary>เรียกเมื่อข้อมูลใด ๆ ในนี้เปลี่ยน — UI ใช้ refresh แบบ realtime</summary>
        public static event Action Changed;

        /// <summary>
        /// Called at the end of both dispatchers and by setters that change state outside them,
        /// such as AwardTitles.Selected, Mmr.Set and BattlePass.OnPremiumCard. The null-conditional
        /// call makes having no subscribers harmless.
        /// </summary>
        internal static void Raise() => Changed?.Invoke();
        // ===== เช็คชื่อ =====
        public static class Attendance
        {
            /// <summary>
            /// One check-in as sent by the server: its Unix time in seconds, the combo count at
            /// that point, and a reward flag.
            /// </summary>
            public struct Row { public long Unix; public int Combo; public bool Reward; }
            public static readonly List<Row> Rows = new List<Row>();
            /// <summary>
            /// Server login time in Unix seconds, used by SecondsLeft as the start of the online
            /// timer.
            /// </summary>
            public static long LoginUnix;
            /// <summary>
            /// Minutes of online time the server requires before a check-in. Used by SecondsLeft
            /// and in the result 3 message.
            /// </summary>
            public static int AttendMinutes;
            public static int Combo;
            public static int LastRewardMid = -1, LastRewardSid = -1;
            public static bool HasList;
            /// <summary>
            /// Incremented by every ReadList, so a reader can tell a fresh list arrived by
            /// comparing the number, even when the rows are unchanged.
            /// </summary>
            public static int ListSerial;

            /// <summary>
            /// True when any row's time, converted to a local date, equals today's local date. An
            /// empty Rows gives false.
            /// </summary>
            public static bool TodayDone
            {
                get
                {
                    var today = DateTime.Now.Date;
                    foreach (var r in Rows)
                        if (FromUnix(r.Unix).Date == today) return true;
                    return false;
                }
            }

            /// <summary>
            /// Seconds still to wait before a check-in. Example: AttendMinutes 30, login at 10:00
            /// today, now 10:12 gives 1800 - 720 = 1080. If the login was yesterday at 23:50 and
            /// now is 00:10, the anchor moves to midnight, so 600 seconds have elapsed and 1200
            /// remain.
            /// </summary>
            public static int SecondsLeft
            {
                get
                {
                    var anchor = FromUnix(LoginUnix);
                    if (anchor < DateTime.Now.Date) anchor = DateTime.Now.Date; // เริ่มนับใหม่ทุกวัน
                    double left = AttendMinutes * 60 - (DateTime.Now - anchor).TotalSeconds;
                    // Ceiling keeps a fraction such as 0.3 s showing as 1 rather than 0. A
                    // negative remainder is clamped to 0.
                    return left <= 0 ? 0 : (int)Math.Ceiling(left);
                }
            }

            /// <summary>
            /// The open request has no payload. The check request carries a single int32 of 1.
            /// </summary>
            public static void SendOpen()   => Ep1Wire.Send(NetMsgType.NET_MSG_ATTENDANCE_OPEN_REQ);
            public static void SendCheck()  => Ep1Wire.Send(NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_REQ, Ep1Wire.W().I32(1));

            /// <summary>
            /// Indexed by the result byte in ReadFb: 0 success, 1 failure, 2 already checked in, 3
            /// not online long enough, matching the built-in fallback texts there.
            /// </summary>
            static readonly string[] FbKeys = { "EMREQ_ATTEND_FB_OK", "EMREQ_ATTEND_FB_FAIL", "EMREQ_ATTEND_FB_ALREADY", "EMREQ_ATTEND_FB_ATTENTIME" };

            /// <summary>
            /// Wire layout: i64 login time, i32 required minutes, i32 combo, a u8 count (so at most
            /// 255 rows), then per row an i64 time, i32 combo and bool reward. Rows is replaced,
            /// not merged, and the loop stops once the reader reports Short.
            /// </summary>
            internal static void ReadList(ref Ep1Wire.Reader r)
            {
                LoginUnix = r.I64(); AttendMinutes = r.I32(); Combo = r.I32();
                int n = r.U8();
                Rows.Clear();
                for (int i = 0; i < n && !r.Short; i++)
                    Rows.Add(new Row { Unix = r.I64(), Combo = r.I32(), Reward = r.Bool() });
                HasList = true;
                ListSerial++;
            }

            /// <summary>
            /// Wire layout: a u8 result, and only on result 0 a row follows. That row is appended,
            /// and Combo updated, only when it was read in full.
            /// </summary>
            internal static void ReadFb(ref Ep1Wire.Reader r)
            {
                int result = r.U8();
                if (result == 0)
                {
                    var row = new Row { Unix = r.I64(), Combo = r.I32(), Reward = r.Bool() };
                    if (!r.Short) { Rows.Add(row); Combo = row.Combo; }
                }
                // The number placed into the template is the required minutes for result 3 and the
                // current combo for every other result.
                int arg = result == 3 ? AttendMinutes : Combo;
                // The result is a byte, so only codes past the end of FbKeys need mapping. They
                // get a null key, which yields no template and falls to the generic failure text.
                string key = result >= 0 && result < FbKeys.Length ? FbKeys[result] : null;
                var tpl = RanGameText.GetOrNull(key);
                // Fmt passes a null template through, so ?? switches to built-in Thai/English text
                // chosen by result code.
                string msg = Fmt(tpl, arg) ?? (result == 0 ? Tr.Pick("เช็คชื่อเรียบร้อย", "Attendance checked")
                    : result == 2 ? Tr.Pick("วันนี้เช็คชื่อไปแล้ว", "Already checked in today")
                    : result == 3 ? Tr.Pick($"ต้องออนไลน์ให้ครบ {AttendMinutes} นาทีก่อน", $"Stay online {AttendMinutes} minutes first")
                    : Tr.Pick("เช็คชื่อไม่สำเร็จ", "Attendance failed"));
                // The second argument is true only for result 0.
                Ep1Protocol.Say(msg, result == 0);
            }

            /// <summary>
            /// Wire layout: two u16 values, the reward item's ids. They are stored before the Short
            /// check, so a truncated packet still leaves whatever was read, but no message is
            /// shown.
            /// </summary>
            internal static void ReadReward(ref Ep1Wire.Reader r)
            {
                LastRewardMid = r.U16();
                LastRewardSid = r.U16();
                if (r.Short) return;
                string tpl = RanGameText.GetOrNull("ATTEND_REWARD_ITEM");
                // ItemName falls back to "(mid/sid)" when the item table has no name, so the
                // message always names something.
                string msg = Fmt(tpl, ItemName(LastRewardMid, LastRewardSid))
                    ?? Tr.Pick($"รางวัลเช็คชื่อต่อเนื่อง: {ItemName(LastRewardMid, LastRewardSid)} (รับที่ธนาคารไอเทม)",
                               $"Attendance combo reward: {ItemName(LastRewardMid, LastRewardSid)} (claim at the Item Bank)");
                Ep1Protocol.Say(msg, true);
            }
        }

        // ===== ล็อกอินรายวัน =====
        public static class DailyLogin
        {
            /// <summary>
            /// Day number to claimed flag. Replaced by ReadSync and updated one day at a time by
            /// ReadComplete.
            /// </summary>
            public static readonly Dictionary<int, bool> Days = new Dictionary<int, bool>(); // day -> claimed
            /// <summary>
            /// Upper bound for the ClaimableDay scan, however long the streak is.
            /// </summary>
            public const int MaxDay = 28;
            public static int Streak;
            public static bool Pending;
            /// <summary>
            /// TimerUnix is stored from the sync as received. NotifyRemain is seconds from the last
            /// notify and NotifyAt is Time.unscaledTime when it arrived, so elapsed time since the
            /// notify is unscaledTime minus NotifyAt.
            /// </summary>
            public static long TimerUnix;
            public static float NotifyRemain, NotifyAt;
            public static bool HasData;

            // แผนรางวัลรายวันจาก Data/daily_login — (mid,sid) ต่อเลขวัน
            static Dictionary<int, (int mid, int sid)> rewards;
            /// <summary>
            /// On first call the rewards map is created before reading Data/daily_login. A missing
            /// asset or a null rewards array leaves it empty and the load is not retried. A later
            /// entry with the same day overwrites an earlier one. Unknown days return false with
            /// mid and sid set to -1.
            /// </summary>
            public static bool RewardOf(int day, out int mid, out int sid)
            {
                if (rewards == null)
                {
                    rewards = new Dictionary<int, (int, int)>();
                    var file = Resources.Load<TextAsset>("Data/daily_login");
                    if (file != null)
                    {
                        var data = JsonUtility.FromJson<FileJson>(file.text);
                        if (data?.rewards != null)
                            foreach (var e in data.rewards) rewards[e.day] = (e.mid, e.sid);
                    }
                }
                if (rewards.TryGetValue(day, out var item)) { mid = item.mid; sid = item.sid; return true; }
                mid = sid = -1;
                return false;
            }

            /// <summary>
            /// A day with no entry counts as unclaimed.
            /// </summary>
            public static bool IsClaimed(int day) => Days.TryGetValue(day, out bool c) && c;

            // วันแรกที่รับได้ หรือ 0 ถ้ารับครบ/ต่อเนื่องไม่พอ
            public static int ClaimableDay
            {
                // Scans days 1 up to the smaller of Streak and MaxDay. Example: Streak 3 with days
                // 1 and 2 claimed returns 3. Streak 0 returns 0 at once, and Streak 40 only scans
                // 1 to 28.
                get
                {
                    for (int d = 1; d <= Math.Min(Streak, MaxDay); d++)
                        if (!IsClaimed(d)) return d;
                    return 0;
                }
            }

            /// <summary>
            /// Payload is one int32 day number. The writer is disposed after Bytes has produced the
            /// payload.
            /// </summary>
            public static void SendClaim(int day)
            {
                using (var w = Ep1Wire.W())
                    Ep1Wire.Send(NetMsgType.NET_MSG_DAILY_LOGIN_CLAIM_REQ, w.I32(day).Bytes());
            }

            /// <summary>
            /// Indexed by the result byte in ReadClaimFb: 0 failure, 1 day not reached, 2 no
            /// reward, 3 already claimed, 4 inventory full, 5 success.
            /// </summary>
            static readonly string[] FbKeys =
            {
                "EMINVEN_REQ_DAILYLOGIN_REWARD_CLAIM_FAIL", "EMINVEN_REQ_DAILYLOGIN_REWARD_CLAIM_NOTDAY",
                "EMINVEN_REQ_DAILYLOGIN_REWARD_CLAIM_NOTREWARD", "EMINVEN_REQ_DAILYLOGIN_REWARD_CLAIM_ALREADY",
                "EMINVEN_REQ_DAILYLOGIN_REWARD_CLAIM_NOTINVEN", "EMINVEN_REQ_DAILYLOGIN_REWARD_CLAIM_SUCCESS"
            };

            /// <summary>
            /// Wire layout: i32 streak, bool pending, i64 timer, a u8 count, then count pairs of an
            /// i32 day and a bool claimed. Days is replaced, and a pair is stored only when read in
            /// full.
            /// </summary>
            internal static void ReadSync(ref Ep1Wire.Reader r)
            {
                Streak = r.I32();
                Pending = r.Bool();
                TimerUnix = r.I64();
                int n = r.U8();
                Days.Clear();
                for (int i = 0; i < n && !r.Short; i++)
                {
                    int day = r.I32();
                    bool claimed = r.Bool();
                    if (!r.Short) Days[day] = claimed;
                }
                HasData = true;
            }
            /// <summary>
            /// Wire layout: one f32 of remaining seconds. Receipt also marks a reward as pending.
            /// </summary>
            internal static void ReadNotify(ref Ep1Wire.Reader r) { NotifyRemain = r.F32(); NotifyAt = Time.unscaledTime; Pending = true; }
            /// <summary>
            /// Reads only the new streak and clears the notify countdown. The game-text line is
            /// printed as it is, without Fmt, while the fallback text embeds Streak.
            /// </summary>
            internal static void ReadUpdate(ref Ep1Wire.Reader r)
            {
                Streak = r.I32();
                NotifyRemain = 0;
                Ep1Protocol.Line(RanGameText.GetOrNull("DAILYLOGIN_COMPLETION")
                    ?? Tr.Pick($"ล็อกอินรายวัน: ต่อเนื่อง {Streak} วัน - รับรางวัลได้ที่หน้าต่างเช็คชื่อ",
                               $"Daily login: {Streak}-day streak - claim the reward in the attendance window"));
            }
            /// <summary>
            /// Wire layout: u8 result, then u16 mid and u16 sid of the item. The item name fills
            /// the template. Without a template, codes 1 to 5 get their own text and 0 or an
            /// unknown code gets the generic failure text.
            /// </summary>
            internal static void ReadClaimFb(ref Ep1Wire.Reader r)
            {
                int result = r.U8();
                int mid = r.U16(), sid = r.U16();
                string key = result >= 0 && result < FbKeys.Length ? FbKeys[result] : null;
                string msg = Fmt(RanGameText.GetOrNull(key), ItemName(mid, sid)) ?? (result == 1 ? Tr.Pick("ยังไม่ถึงวันรับรางวัลนี้", "This day is not reached yet") : result == 2 ? Tr.Pick("ไม่มีรางวัลของวันนี้", "No reward for this day") : result == 3 ? Tr.Pick("รับรางวัลวันนี้ไปแล้ว", "Already claimed") : result == 4 ? Tr.Pick("กระเป๋าเต็ม", "Inventory is full") : result == 5 ? Tr.Pick($"ได้รับ {ItemName(mid, sid)}", $"Received {ItemName(mid, sid)}") : Tr.Pick("รับรางวัลไม่สำเร็จ (23:00-00:00 รับไม่ได้)", "Claim failed (not between 23:00 and 00:00)"));
                Ep1Protocol.Say(msg, result == 5);
            }
            /// <summary>
            /// Wire layout: i32 day and bool claimed. A claimed day also clears Pending.
            /// </summary>
            internal static void ReadComplete(ref Ep1Wire.Reader r)
            {
                int day = r.I32();
                bool claimed = r.Bool();
                if (!r.Short) Days[day] = claimed;
                if (claimed) Pending = false;
            }

            // ---- JSON ของ Data/daily_login ----
            [Serializable] sealed class RewardJson { public int day, mid, sid; }
            /// <summary>
            /// JsonUtility fills fields by name, so these field names must match the keys in
            /// Data/daily_login.
            /// </summary>
            [Serializable] sealed class FileJson { public int maxDay; public RewardJson[] rewards; }
        }

        // ===== แบทเทิลพาส =====
        public static class BattlePass
        {
            /// <summary>
            /// One mission's progress: Now out of Max, with Mid and Sid as u16 item ids from the
            /// wire.
            /// </summary>
            public struct Mission
            {
                public int Id, Type;
                public int Mid, Sid;
                public uint Now, Max;
            }
            /// <summary>
            /// Prog and Done are keyed by mission id, and a completed mission moves from Prog to
            /// Done. Claimed is keyed by battle pass level and holds the normal and premium claim
            /// flags.
            /// </summary>
            public static readonly Dictionary<int, Mission> Prog = new Dictionary<int, Mission>();
            public static readonly Dictionary<int, Mission> Done = new Dictionary<int, Mission>();
            public static readonly Dictionary<int, (bool Normal, bool Premium)> Claimed = new Dictionary<int, (bool, bool)>();
            /// <summary>
            /// Last level and exp from the server. ReadExp compares new values against these to
            /// build its messages.
            /// </summary>
            public static uint Level, Exp;
            public static bool Premium;
            public static bool HasData;

            // ===== แผนจาก Data/battlepass =====
            public sealed class MissionDef
            {
                public int Id, Type, RewardPoint, Required;
                public string Kind, Title, Desc;
            }
            public sealed class RewardDef
            {
                public int Level;
                public int NMid = -1, NSid = -1; // ปกติ (ว่าง = ไม่มี)
                public int PMid = -1, PSid = -1; // พรีเมียม
            }
            static readonly Dictionary<int, MissionDef> missionDefs = new Dictionary<int, MissionDef>();
            static readonly List<RewardDef> rewardDefs = new List<RewardDef>();
            /// <summary>
            /// Exp needed per level, indexed by level number. LevelMax stays 50 unless the file
            /// gives a positive levelMax.
            /// </summary>
            static int[] levelExp = Array.Empty<int>();
            public static int LevelMax = 50;
            /// <summary>
            /// Set before the asset is read, so a missing or unparsable file is not retried and the
            /// plan stays empty.
            /// </summary>
            static bool loaded;

            /// <summary>
            /// Loads the battle pass plan once. Every public accessor below calls it first, so the
            /// plan is available however it is first reached.
            /// </summary>
            static void Load()
            {
                if (loaded) return;
                loaded = true;
                var asset = Resources.Load<TextAsset>("Data/battlepass");
                if (asset == null) return;
                var data = JsonUtility.FromJson<FileJson>(asset.text);
                if (data == null) return;
                if (data.levelMax > 0) LevelMax = data.levelMax;
                levelExp = data.levelExp?.values ?? Array.Empty<int>();
                if (data.missions != null)
                    foreach (var m in data.missions)
                        missionDefs[m.id] = new MissionDef { Id = m.id, Type = m.type, RewardPoint = m.rewardPoint,
                            Required = m.required, Kind = m.kind, Title = m.title, Desc = m.desc };
                if (data.levelRewards != null)
                    foreach (var l in data.levelRewards)
                    {
                        var def = new RewardDef { Level = l.level };
                        // A reward track needs at least two numbers, [mid, sid]. A shorter or
                        // missing array leaves -1, meaning no item on that track.
                        if (l.normal != null && l.normal.Length >= 2) { def.NMid = l.normal[0]; def.NSid = l.normal[1]; }
                        if (l.premium != null && l.premium.Length >= 2) { def.PMid = l.premium[0]; def.PSid = l.premium[1]; }
                        rewardDefs.Add(def);
                    }
                // Sorting makes Rewards come out in ascending level order regardless of the order
                // in the file.
                rewardDefs.Sort((p, q) => p.Level.CompareTo(q.Level));
            }

            public static IReadOnlyList<RewardDef> Rewards { get { Load(); return rewardDefs; } }
            public static MissionDef DefOf(int id) { Load(); return missionDefs.TryGetValue(id, out var d) ? d : null; }
            /// <summary>
            /// Returns the exp for that level from levelExp. Example: values [0, 100, 250, 450] and
            /// level 3 give 450, while a level past the array gives 0. A uint too large for int
            /// turns negative when cast, and also gives 0.
            /// </summary>
            public static int ExpNeed(uint level)
            {
                Load();
                int i = (int)level;
                return i >= 0 && i < levelExp.Length ? levelExp[i] : 0;
            }

            /// <summary>
            /// Indexed by the result byte in ReadClaimFb: 0 failure, 1 level not reached, 2 no
            /// reward, 3 already claimed, 4 premium needed, 5 inventory full, 6 success.
            /// </summary>
            static readonly string[] FbKeys =
            {
                "EMINVEN_REQ_BATTLEPASS_REWARD_CLAIM_FAIL", "EMINVEN_REQ_BATTLEPASS_REWARD_CLAIM_NOTLEVEL",
                "EMINVEN_REQ_BATTLEPASS_REWARD_CLAIM_NOTREWARD", "EMINVEN_REQ_BATTLEPASS_REWARD_CLAIM_ALREADY",
                "EMINVEN_REQ_BATTLEPASS_REWARD_CLAIM_NOTPREMIUM", "EMINVEN_REQ_BATTLEPASS_REWARD_CLAIM_NOTINVEN",
                "EMINVEN_REQ_BATTLEPASS_REWARD_CLAIM_SUCCESS"
            };

            /// <summary>
            /// Payload is an int32 level followed by a u8 of 1 for the premium track or 0 for the
            /// normal one.
            /// </summary>
            public static void SendClaim(int level, bool premium)
            {
                using (var w = Ep1Wire.W())
                    Ep1Wire.Send(NetMsgType.NET_MSG_BATTLE_PASS_CLAIM_REQ, w.I32(level).U8(premium ? 1 : 0).Bytes());
            }

            /// <summary>
            /// Wire layout: i32 id, i32 type, u16 mid, u16 sid, u32 now, u32 max. Object
            /// initializers evaluate in written order, so this order is the read order.
            /// </summary>
            static Mission ReadMission(ref Ep1Wire.Reader r) => new Mission
            {
                Id = r.I32(), Type = r.I32(), Mid = r.U16(), Sid = r.U16(), Now = r.U32(), Max = r.U32()
            };

            /// <summary>
            /// Wire layout: u32 level, u32 exp, bool premium, then three u8-counted lists: progress
            /// missions, done missions, and claimed levels as an i32 level plus two bools. All
            /// three collections are cleared first, so the sync fully replaces them.
            /// </summary>
            internal static void ReadSync(ref Ep1Wire.Reader r)
            {
                Level = r.U32(); Exp = r.U32(); Premium = r.Bool();
                Prog.Clear(); Done.Clear(); Claimed.Clear();
                int a = r.U8();
                for (int i = 0; i < a && !r.Short; i++) { var m = ReadMission(ref r); Prog[m.Id] = m; }
                a = r.U8();
                for (int i = 0; i < a && !r.Short; i++) { var m = ReadMission(ref r); Done[m.Id] = m; }
                a = r.U8();
                for (int i = 0; i < a && !r.Short; i++)
                {
                    int level = r.I32();
                    bool nrm = r.Bool(), prm = r.Bool();
                    if (!r.Short) Claimed[level] = (nrm, prm);
                }
                HasData = true;
            }
            /// <summary>
            /// Shared by the update and complete packets. An update upserts into Prog. A complete
            /// moves the mission into Done and announces it by its plan title, or by its id when
            /// there is no plan entry.
            /// </summary>
            internal static void ReadRow(ref Ep1Wire.Reader r, bool complete)
            {
                var m = ReadMission(ref r);
                if (r.Short) return;
                if (complete)
                {
                    Prog.Remove(m.Id);
                    Done[m.Id] = m;
                    var def = DefOf(m.Id);
                    Ep1Protocol.Say(Tr.Pick("แบทเทิลพาส: สำเร็จ \"" + (def?.Title ?? m.Id.ToString()) + "\"",
                                            "Battle Pass: completed \"" + (def?.Title ?? m.Id.ToString()) + "\""), true);
                }
                else Prog[m.Id] = m;
            }
            /// <summary>
            /// Wire layout: u32 exp then u32 level. The exp gain is shown only after a sync and
            /// only within the same level, e.g. Exp 120 to 180 at level 4 prints +60. A level-up
            /// prints the new level instead, and no gain is computed across levels.
            /// </summary>
            internal static void ReadExp(ref Ep1Wire.Reader r)
            {
                uint exp = r.U32(), level = r.U32();
                if (r.Short) return;
                if (exp > Exp && HasData && level == Level)
                    Ep1Protocol.Line(Fmt(RanGameText.GetOrNull("BATTLEPASS_EXP_UPDATE"), exp - Exp)
                        ?? Tr.Pick($"แบทเทิลพาส EXP +{exp - Exp}", $"Battle Pass EXP +{exp - Exp}"));
                if (level > Level && HasData)
                    Ep1Protocol.Say(Tr.Pick($"แบทเทิลพาส เลเวล {level}", $"Battle Pass level {level}"), true);
                Exp = exp; Level = level;
            }
            /// <summary>
            /// Same shape as the daily login feedback: u8 result, u16 mid, u16 sid. Code 6 is
            /// success and the only case passed as true.
            /// </summary>
            internal static void ReadClaimFb(ref Ep1Wire.Reader r)
            {
                int result = r.U8(); int mid = r.U16(), sid = r.U16();
                string key = result >= 0 && result < FbKeys.Length ? FbKeys[result] : null;
                string msg = Fmt(RanGameText.GetOrNull(key), ItemName(mid, sid)) ?? (result == 1 ? Tr.Pick("เลเวลแบทเทิลพาสยังไม่ถึง", "Battle Pass level not reached") : result == 2 ? Tr.Pick("ไม่มีรางวัลในเลเวลนี้", "No reward on this level") : result == 3 ? Tr.Pick("รับรางวัลนี้ไปแล้ว", "Already claimed") : result == 4 ? Tr.Pick("ต้องมีแบทเทิลพาสพรีเมียม", "Premium Battle Pass required") : result == 5 ? Tr.Pick("กระเป๋าเต็ม", "Inventory is full") : result == 6 ? Tr.Pick($"ได้รับ {ItemName(mid, sid)}", $"Received {ItemName(mid, sid)}") : Tr.Pick("รับรางวัลไม่สำเร็จ", "Claim failed"));
                Ep1Protocol.Say(msg, result == 6);
            }
            /// <summary>
            /// Wire layout: i32 level and two bools. Updates the claim flags of that one level.
            /// </summary>
            internal static void ReadRewardData(ref Ep1Wire.Reader r)
            {
                int level = r.I32();
                bool nrm = r.Bool(), prm = r.Bool();
                if (!r.Short) Claimed[level] = (nrm, prm);
            }
            /// <summary>
            /// Not reached through a dispatcher, so it raises Changed itself.
            /// </summary>
            internal static void OnPremiumCard() { Premium = true; Raise(); }

            // ---- JSON ของ Data/battlepass ----
            [Serializable] sealed class MissionJson
            {
                public int id, type, rewardPoint, required;
                public string kind, title, desc;
            }
            [Serializable] sealed class RewardJson { public int level; public int[] normal, premium; }
            [Serializable] sealed class ExpJson { public int[] values; }
            /// <summary>
            /// Field names must match the keys in Data/battlepass. levelExp is an object whose
            /// values field holds the array, i.e. "levelExp": {"values": [...]}.
            /// </summary>
            [Serializable] sealed class FileJson
            {
                public int dailyMissionMax, levelMax;
                public ExpJson levelExp;
                public MissionJson[] missions;
                public RewardJson[] levelRewards;
            }
        }

        // ===== แอ็คทีวิตี้ =====
        public static class Activity
        {
            /// <summary>
            /// One activity's progress, keyed by its uint Id: Now out of Max, with Mid and Sid read
            /// as u16 item ids.
            /// </summary>
            public struct Row { public uint Id; public int Type, Mid, Sid; public uint Now, Max; }
            public static readonly Dictionary<uint, Row> Prog = new Dictionary<uint, Row>();
            public static readonly Dictionary<uint, Row> Done = new Dictionary<uint, Row>();
            /// <summary>
            /// Point is the last total from ReadPoint and is used to work out the gain. MyBadge is
            /// the badge last confirmed by ReadBadgeFb, or empty.
            /// </summary>
            public static uint Point;
            public static string MyBadge = string.Empty;

            // แผน/badge ฝั่งไคลเอนต์มาจาก Data/activities
            public sealed class Def
            {
                public uint Id; public string Type, Title, Desc, Badge;
                public bool RewardBadge; public int RewardPoint;
            }
            /// <summary>
            /// Filled alongside defs inside the Defs getter. DefOf touches Defs first so this map
            /// is populated before lookup.
            /// </summary>
            static readonly Dictionary<uint, Def> byId = new Dictionary<uint, Def>();
            static List<Def> defs;
            public static IReadOnlyList<Def> Defs
            {
                // defs is assigned before the asset is read, so a missing file or empty data
                // caches an empty list and is not retried.
                get
                {
                    if (defs != null) return defs;
                    defs = new List<Def>();
                    var asset = Resources.Load<TextAsset>("Data/activities");
                    if (asset == null) return defs;
                    var data = JsonUtility.FromJson<FileJson>(asset.text);
                    if (data?.activities == null) return defs;
                    foreach (var e in data.activities)
                    {
                        // รูปแบบเดิม ep7 แปลงเป็น ep1
                        if ((e.ep1 == null || e.ep1.id < 0) && e.ep7 is { id: >= 0 })
                            e.ep1 = new Ep1Json { id = e.ep7.id, type = e.ep7.type, notify = e.ep7.notify,
                                                   badge = e.ep7.badge, rewardBadge = e.ep7.rewardBadge != 0 };
                        // Entries that have neither block with a non-negative id are skipped.
                        if (e.ep1 == null || e.ep1.id < 0) continue;
                        var d = new Def { Id = (uint)e.ep1.id, Type = e.ep1.type ?? string.Empty,
                            Title = e.title ?? string.Empty, Desc = e.desc ?? string.Empty,
                            Badge = e.ep1.badge ?? string.Empty,
                            RewardBadge = e.ep1.rewardBadge, RewardPoint = e.rewardPoint };
                        defs.Add(d);
                        byId[d.Id] = d;
                    }
                    return defs;
                }
            }

            /// <summary>
            /// The discard assignment forces the lazy load in Defs, so byId is filled before the
            /// lookup.
            /// </summary>
            public static Def DefOf(uint id) { _ = Defs; return byId.TryGetValue(id, out var d) ? d : null; }
            /// <summary>
            /// A typed message with no payload.
            /// </summary>
            public static void RequestResend() => Ep1Wire.Send(NetMsgType.NET_MSG_ACTIVITY_SYNC_REQ);
            /// <summary>
            /// Sent as an envelope with an int32 activity id as the payload.
            /// </summary>
            public static void SendBadge(uint id)
            {
                using (var w = Ep1Wire.W())
                    Ep1Wire.SendEnvelope(BadgeChangeReq, w.I32((int)id).Bytes());
            }

            /// <summary>
            /// Wire layout: u32 id, i32 type, u16 mid, u16 sid, u32 now, u32 max, read in
            /// initializer order.
            /// </summary>
            static Row ReadRow(ref Ep1Wire.Reader r) => new Row
            {
                Id = r.U32(), Type = r.I32(), Mid = r.U16(), Sid = r.U16(), Now = r.U32(), Max = r.U32()
            };

            /// <summary>
            /// Wire layout: a u32 count followed by rows. The target dictionary, Prog or Done
            /// depending on the packet, is cleared first, and only fully read rows are stored.
            /// </summary>
            internal static void ReadList(ref Ep1Wire.Reader r, Dictionary<uint, Row> into)
            {
                uint n = r.U32();
                into.Clear();
                for (uint i = 0; i < n && !r.Short; i++) { var row = ReadRow(ref r); if (!r.Short) into[row.Id] = row; }
            }
            /// <summary>
            /// Upserts one row into Prog.
            /// </summary>
            internal static void ReadUpdate(ref Ep1Wire.Reader r)
            {
                var row = ReadRow(ref r);
                if (!r.Short) Prog[row.Id] = row;
            }
            /// <summary>
            /// Moves the row from Prog to Done and announces it by its plan title, or by its id
            /// when there is no plan entry.
            /// </summary>
            internal static void ReadComplete(ref Ep1Wire.Reader r)
            {
                var row = ReadRow(ref r);
                if (r.Short) return;
                Prog.Remove(row.Id); Done[row.Id] = row;
                var def = DefOf(row.Id);
                Ep1Protocol.Say(Tr.Pick("กิจกรรมสำเร็จ: " + (def?.Title ?? row.Id.ToString()),
                                        "Activity complete: " + (def?.Title ?? row.Id.ToString())), true);
            }
            /// <summary>
            /// Wire layout: two length-prefixed strings, the player name then the activity title. A
            /// broadcast naming the local character (GameSession.Name) is ignored.
            /// </summary>
            internal static void ReadNotify(ref Ep1Wire.Reader r)
            {
                string who = r.Str32(), title = r.Str32();
                if (r.Short || who == GameSession.Name) return;
                // %s ที่ 1 = ชื่อผู้เล่น, %s ที่ 2 = ชื่อกิจกรรม
                string tpl = RanGameText.GetOrNull("RAN_ACTIVITY_COMPLETE");
                // The template is used only when it contains %s. The English fallback localizes
                // the title through RanLocaleText.Data, while the Thai fallback uses the raw
                // title.
                Ep1Protocol.Line(tpl != null && tpl.Contains("%s")
                    ? ReplaceTwo(tpl, who, RanLocaleText.Data(title))
                    : Tr.Pick(who + " ทำกิจกรรม \"" + title + "\" สำเร็จ",
                              who + " completed the activity \"" + RanLocaleText.Data(title) + "\""));
            }
            /// <summary>
            /// Replaces the first %s with a and the next %s with b. Example: "%s finished %s" with
            /// "A" and "B" gives "A finished B". The caller has checked that at least one %s
            /// exists. If there is only one, b is dropped.
            /// </summary>
            static string ReplaceTwo(string fmt, string a, string b)
            {
                int i = fmt.IndexOf("%s", StringComparison.Ordinal);
                fmt = fmt.Substring(0, i) + a + fmt.Substring(i + 2);
                int j = fmt.IndexOf("%s", StringComparison.Ordinal);
                return j < 0 ? fmt : fmt.Substring(0, j) + b + fmt.Substring(j + 2);
            }
            /// <summary>
            /// Wire layout: u32 total and a bool notify flag. Example: Point 100 and total 150 give
            /// a gain of 50. A lower total gives a gain of 0 but still becomes the new Point, and a
            /// message appears only when the flag is set and the gain is positive.
            /// </summary>
            internal static void ReadPoint(ref Ep1Wire.Reader r)
            {
                uint total = r.U32();
                bool ntf = r.Bool();
                if (r.Short) return;
                uint gained = total > Point ? total - Point : 0;
                Point = total;
                if (ntf && gained > 0)
                    Ep1Protocol.Line(Tr.Pick($"ได้รับแต้มกิจกรรม {gained:N0} (รวม {total:N0})",
                                             $"Activity points +{gained:N0} (total {total:N0})"));
            }
            /// <summary>
            /// Wire layout: i32 result and a string badge. Result 2 applies the badge to MyBadge
            /// and to the local character's overhead, and an empty badge means it was removed.
            /// Result 1 means already worn, and any other code means failure.
            /// </summary>
            internal static void ReadBadgeFb(ref Ep1Wire.Reader r)
            {
                int result = r.I32();
                string badge = r.Str32();
                if (r.Short) return;
                if (result == 2)
                {
                    MyBadge = badge;
                    Ep1Overhead.SetBadge(GameSession.ChaNum, badge);
                    Ep1Protocol.Say(string.IsNullOrEmpty(badge)
                        ? Tr.Pick("ถอดฉายาแล้ว", "Badge removed")
                        : Tr.Pick("ใช้ฉายา \"" + badge + "\"", "Badge set: \"" + RanLocaleText.Data(badge) + "\""), true);
                }
                else Ep1Protocol.Say(result == 1
                    ? Tr.Pick("ใช้ฉายานี้อยู่แล้ว", "Already wearing this badge")
                    : Tr.Pick("เปลี่ยนฉายาไม่สำเร็จ", "Could not change the badge"), false);
            }
            /// <summary>
            /// Wire layout: i32 character number and a string badge. Updates that character's
            /// overhead badge.
            /// </summary>
            internal static void ReadBadgeBrd(ref Ep1Wire.Reader r)
            {
                int cha = r.I32();
                string badge = r.Str32();
                if (!r.Short) Ep1Overhead.SetBadge(cha, badge);
            }

            // ---- JSON ของ Data/activities ----
            [Serializable] sealed class ActJson
            {
                public int rewardPoint, required;
                public string title, desc, rewardTitle;
                public Ep1Json ep1;
                public Ep7Json ep7;
            }
            /// <summary>
            /// id defaults to -1, and Defs treats a negative id as no ep1 block.
            /// </summary>
            [Serializable] sealed class Ep1Json
            {
                public int id = -1;
                public string type;
                public string notify;
                public string badge;
                public bool rewardBadge;
            }
            /// <summary>
            /// Same shape as the ep1 block except rewardBadge is an int. Defs converts it by
            /// testing for nonzero.
            /// </summary>
            [Serializable] sealed class Ep7Json
            {
                public int id = -1;
                public string type;
                public string notify;
                public string badge;
                public int rewardBadge;
            }
            [Serializable] sealed class FileJson { public ActJson[] activities; }
        }

        // ===== Codex Book (eP7.5) =====
        public static class Codex
        {
            /// <summary>
            /// One codex entry with five item slots. Each array has length 5 as built by ReadOne,
            /// and slot i of every array describes the same item.
            /// </summary>
            public struct Row
            {
                public uint Id;
                public int Type;
                public uint Now, Max;
                public int[] ItemMid, ItemSid, Quantity, Grade;
                public bool[] Done;
            }
            public static readonly Dictionary<uint, Row> Prog = new Dictionary<uint, Row>();
            public static readonly Dictionary<uint, Row> Done = new Dictionary<uint, Row>();
            /// <summary>
            /// Eleven u32 values filled in order by ReadStats.
            /// </summary>
            public static readonly uint[] Stats = new uint[11];
            public static int LastFb = -1; // ผลล่าสุด: 1 สำเร็จ 2 ไอเทมไม่พอ 3 ลงทะเบียนแล้ว

            /// <summary>
            /// Called by the outer Clear. LastFb returns to -1, meaning no feedback yet.
            /// </summary>
            internal static void Clear()
            {
                Prog.Clear(); Done.Clear();
                Array.Clear(Stats, 0, Stats.Length);
                LastFb = -1;
            }
            /// <summary>
            /// An envelope with no payload.
            /// </summary>
            public static void RequestSync() => Ep1Wire.SendEnvelope(CodexSyncReq);

            /// <summary>
            /// Returns without sending when Ep7FeatureState.Guard rejects "codex". Payload: u16
            /// mid, u16 sid, i32 codex id, u16 grade, u16 quantity.
            /// </summary>
            public static void SendRegister(int mid, int sid, uint codexId, int grade, int quantity)
            {
                if (!Ep7FeatureState.Guard("codex")) return;
                using (var w = Ep1Wire.W())
                    Ep1Wire.SendEnvelope(CodexRegisterReq, w
                        .U16(mid).U16(sid).I32((int)codexId).U16(grade).U16(quantity).Bytes());
            }

            /// <summary>
            /// Wire layout: u32 id, i32 type, two u16 values that are read and discarded, u32 now,
            /// u32 max, then blocks for all five slots: five mid/sid u16 pairs, five u32 done flags
            /// (only 1 counts as done), five u16 quantities and five u16 grades.
            /// </summary>
            static Row ReadOne(ref Ep1Wire.Reader r)
            {
                var row = new Row { Id = r.U32(), Type = r.I32() };
                r.U16(); r.U16();
                row.Now = r.U32();
                row.Max = r.U32();
                row.ItemMid = new int[5]; row.ItemSid = new int[5]; row.Quantity = new int[5];
                row.Grade = new int[5]; row.Done = new bool[5];
                for (int i = 0; i < 5; i++) { row.ItemMid[i] = r.U16(); row.ItemSid[i] = r.U16(); }
                for (int i = 0; i < 5; i++) row.Done[i] = r.U32() == 1;
                for (int i = 0; i < 5; i++) row.Quantity[i] = r.U16();
                for (int i = 0; i < 5; i++) row.Grade[i] = r.U16();
                return row;
            }
            /// <summary>
            /// Wire layout: a u32 count followed by entries. Unlike Activity.ReadList the target is
            /// not cleared, so entries merge into it, overwriting by id.
            /// </summary>
            internal static void ReadList(ref Ep1Wire.Reader r, Dictionary<uint, Row> into)
            {
                uint n = r.U32();
                for (uint i = 0; i < n && !r.Short; i++) { var e = ReadOne(ref r); if (!r.Short) into[e.Id] = e; }
            }
            internal static void ReadRow(ref Ep1Wire.Reader r, bool complete)
            {
                var row = ReadOne(ref r);
                if (r.Short) return;
                if (complete) { Prog.Remove(row.Id); Done[row.Id] = row; }
                else Prog[row.Id] = row;
            }
            /// <summary>
            /// Reads up to eleven u32 values and stops when the reader runs short. Slots not
            /// reached keep their earlier values.
            /// </summary>
            internal static void ReadStats(ref Ep1Wire.Reader r)
            {
                for (int i = 0; i < Stats.Length && !r.Short; i++) Stats[i] = r.U32();
            }
            /// <summary>
            /// Wire layout: one i32 code. It is stored in LastFb and shown, and only code 1 is
            /// passed as true.
            /// </summary>
            internal static void ReadFb(ref Ep1Wire.Reader r)
            {
                int fb = r.I32();
                if (r.Short) return;
                LastFb = fb;
                Ep1Protocol.Say(FbText(fb), fb == 1);
            }
            /// <summary>
            /// Only code 1 looks up game text. Codes 2 and 3 and anything else use built-in text.
            /// </summary>
            public static string FbText(int fb) => fb switch
            {
                1 => RanGameText.GetOrNull("EMREQ_REGISTER_CODEX_FB_DONE") ?? Tr.Pick("ลงทะเบียนไอเทมแล้ว", "Item registered"),
                2 => Tr.Pick("ไอเทมในกระเป๋าไม่พอ", "Not enough items"),
                3 => Tr.Pick("ช่องนี้ลงทะเบียนแล้ว", "Already registered"),
                _ => Tr.Pick("ลงทะเบียนไม่สำเร็จ", "Registration failed"),
            };
        }

        // ===== คำนำหน้าชื่อ =====
        public static class AwardTitles
        {
            /// <summary>
            /// One title row: a uint id, an int type and the display text.
            /// </summary>
            public struct Title { public uint Id; public int Type; public string Text; }
            public static readonly List<Title> List = new List<Title>();
            public static bool Loaded;
            /// <summary>
            /// The per-character preference key is this prefix plus GameSession.ChaNum, e.g.
            /// "ep1.awardTitle.7".
            /// </summary>
            const string PrefKey = "ep1.awardTitle.";

            /// <summary>
            /// Buffers rows between Request and ReadDone, so List changes only when the full set
            /// has arrived.
            /// </summary>
            static readonly List<Title> incoming = new List<Title>();
            public static uint Selected
            {
                // Stored as an int in PlayerPrefs and cast back to uint. Any exception reads as 0,
                // and a setter failure is swallowed but Changed is still raised.
                get { try { return (uint)PlayerPrefs.GetInt(PrefKey + GameSession.ChaNum, 0); } catch { return 0; } }
                set
                {
                    try { PlayerPrefs.SetInt(PrefKey + GameSession.ChaNum, (int)value); PlayerPrefs.Save(); }
                    catch { }
                    Raise();
                }
            }

            /// <summary>
            /// Called by the outer Clear. Loaded goes false until the next ReadDone.
            /// </summary>
            internal static void Clear() { List.Clear(); incoming.Clear(); Loaded = false; }
            /// <summary>
            /// Empties the buffer before asking, so rows from an earlier request are not mixed in.
            /// </summary>
            public static void Request() { incoming.Clear(); Ep1Wire.SendEnvelope(AwardTitleReq); }
            /// <summary>
            /// Wire layout: u32 id, i32 type, string text. The dispatcher returns without raising
            /// Changed for each row.
            /// </summary>
            internal static void ReadRow(ref Ep1Wire.Reader r)
            {
                var t = new Title { Id = r.U32(), Type = r.I32(), Text = r.Str32() };
                if (!r.Short) incoming.Add(t);
            }
            /// <summary>
            /// Swaps the buffered rows into List, marks it loaded, and the dispatcher then raises
            /// Changed once.
            /// </summary>
            internal static void ReadDone() { List.Clear(); List.AddRange(incoming); incoming.Clear(); Loaded = true; }
        }

        // ===== MMR =====
        public static class Mmr
        {
            /// <summary>
            /// Value is the local character's MMR and BadgeOn its badge toggle, last confirmed by
            /// ReadFb.
            /// </summary>
            public static uint Value;
            public static bool BadgeOn;
            /// <summary>
            /// Keyed by character number: Others holds badge visibility and OthersValue holds MMR.
            /// ReadFb also records the local character here.
            /// </summary>
            public static readonly Dictionary<int, bool> Others = new Dictionary<int, bool>();
            public static readonly Dictionary<int, uint> OthersValue = new Dictionary<int, uint>();
            /// <summary>
            /// Records a character's MMR and badge state from spawn data.
            /// </summary>
            internal static void SetFromSpawn(int cha, uint mmr, bool badge)
            {
                OthersValue[cha] = mmr;
                Others[cha] = badge;
            }

            public static int Rank(uint mmr) => Ep7PkData.MmrRank(mmr);
            /// <summary>
            /// Payload is an int32 of 1 to show the badge or 0 to hide it.
            /// </summary>
            public static void SendBadge(bool on)
            {
                using (var w = Ep1Wire.W())
                    Ep1Wire.SendEnvelope(MmrBadgeReq, w.I32(on ? 1 : 0).Bytes());
            }

            /// <summary>
            /// Updates the local MMR, redraws the local overhead and raises Changed. Unlike
            /// ReadValue, it is not routed through a dispatcher, so it raises Changed itself.
            /// </summary>
            internal static void Set(uint v)
            {
                Value = v;
                Ep1Overhead.Refresh(GameSession.ChaNum);
                Raise();
            }
            /// <summary>
            /// Wire layout: u32 value followed by a string that is read and discarded. The overhead
            /// is refreshed even when the packet was short.
            /// </summary>
            internal static void ReadValue(ref Ep1Wire.Reader r)
            {
                uint v = r.U32();
                r.Str32(); // mmr_rate
                if (!r.Short) Value = v;
                Ep1Overhead.Refresh(GameSession.ChaNum);
            }
            /// <summary>
            /// Wire layout: one i32 where nonzero means on. The local character is also written to
            /// Others so the overhead, looked up by character number, sees it.
            /// </summary>
            internal static void ReadFb(ref Ep1Wire.Reader r)
            {
                bool on = r.I32() != 0;
                if (r.Short) return;
                BadgeOn = on;
                Others[GameSession.ChaNum] = on;
                Ep1Overhead.Refresh(GameSession.ChaNum);
            }
            /// <summary>
            /// Wire layout: i32 character number and an i32 flag where nonzero means on.
            /// </summary>
            internal static void ReadBrd(ref Ep1Wire.Reader r)
            {
                int cha = r.I32();
                bool on = r.I32() != 0;
                if (r.Short) return;
                Others[cha] = on;
                Ep1Overhead.Refresh(cha);
            }
        }

        // ===== เวลาเล่น =====
        public static class PlayTime
        {
            /// <summary>
            /// Both values come straight from envelope packets as i64, with no Short check.
            /// </summary>
            public static long Time, Point;
        }

        // ===== ตัวช่วย =====
        public static void Clear()
        {
            // Empties collections and drops the HasList/HasData/Loaded flags. Scalars such as
            // Attendance.Combo, DailyLogin.Streak and BattlePass.Level keep their values until the
            // next sync overwrites them.
            Attendance.Rows.Clear(); Attendance.HasList = false;
            DailyLogin.Days.Clear(); DailyLogin.HasData = false;
            BattlePass.Prog.Clear(); BattlePass.Done.Clear(); BattlePass.Claimed.Clear(); BattlePass.HasData = false;
            Activity.Prog.Clear(); Activity.Done.Clear(); Activity.Point = 0; Activity.MyBadge = string.Empty;
            AwardTitles.Clear(); PlayTime.Time = PlayTime.Point = 0;
            Codex.Clear();
            Mmr.Value = 0; Mmr.BadgeOn = false; Mmr.Others.Clear(); Mmr.OthersValue.Clear();
            Raise();
        }

        /// <summary>
        /// Reads the payload from offset 0. Returns false for types it does not know, true
        /// otherwise. Cases that break raise Changed, while those that return directly do not.
        /// </summary>
        internal static bool HandleRaw(uint msgType, byte[] p)
        {
            var r = new Ep1Wire.Reader(p, 0);
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_ATTENDANCE_SYNC: Attendance.ReadList(ref r); break;
                case NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_FB: Attendance.ReadFb(ref r); break;
                case NetMsgType.NET_MSG_ATTENDANCE_REWARD_CLT: Attendance.ReadReward(ref r); break;
                case NetMsgType.NET_MSG_DAILY_LOGIN_SYNC: DailyLogin.ReadSync(ref r); break;
                case NetMsgType.NET_MSG_DAILY_LOGIN_NOTIFY: DailyLogin.ReadNotify(ref r); break;
                case NetMsgType.NET_MSG_DAILY_LOGIN_UPDATE: DailyLogin.ReadUpdate(ref r); break;
                case NetMsgType.NET_MSG_DAILY_LOGIN_CLAIM_FB: DailyLogin.ReadClaimFb(ref r); break;
                case NetMsgType.NET_MSG_DAILY_LOGIN_COMPLETE: DailyLogin.ReadComplete(ref r); break;
                case NetMsgType.NET_MSG_BATTLE_PASS_SYNC: BattlePass.ReadSync(ref r); break;
                case NetMsgType.NET_MSG_BATTLE_PASS_UPDATE: BattlePass.ReadRow(ref r, false); break;
                case NetMsgType.NET_MSG_BATTLE_PASS_COMPLETE: BattlePass.ReadRow(ref r, true); break;
                // The broadcast carries only an i32 character number. It flashes that character's
                // overhead and changes no state here, so Changed is skipped.
                case NetMsgType.NET_MSG_BATTLE_PASS_COMPLETE_BRD: Ep1Overhead.FlashOf(r.I32(), Ep1Overhead.Flash.BattlePass); return true;
                case NetMsgType.NET_MSG_BATTLE_PASS_EXP_LEVEL: BattlePass.ReadExp(ref r); break;
                case NetMsgType.NET_MSG_BATTLE_PASS_CLAIM_FB: BattlePass.ReadClaimFb(ref r); break;
                case NetMsgType.NET_MSG_BATTLE_PASS_REWARD_DATA: BattlePass.ReadRewardData(ref r); break;
                // These task and popup messages are accepted and ignored, without raising Changed.
                case NetMsgType.NET_MSG_ATTENDANCE_TASK_UPDATE:
                case NetMsgType.NET_MSG_ATTENDANCE_TASK_RESET:
                case NetMsgType.NET_MSG_ATTENDANCE_TASK_COMPLETED:
                case NetMsgType.NET_MSG_ATTENDANCE_POPUP_BRD:
                    return true;
                default: return false;
            }
            Raise();
            return true;
        }

        /// <summary>
        /// The envelope id picks the reader. Broadcasts, chat notices and per-row award title data
        /// return without raising Changed. Award titles raise once at AwardTitleDone instead.
        /// </summary>
        internal static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
                case ActivityProgList: Activity.ReadList(ref r, Activity.Prog); break;
                case ActivityDoneList: Activity.ReadList(ref r, Activity.Done); break;
                case ActivityUpdate: Activity.ReadUpdate(ref r); break;
                case ActivityComplete: Activity.ReadComplete(ref r); break;
                case ActivityCompleteBrd: Ep1Overhead.FlashOf(r.I32(), Ep1Overhead.Flash.Activity); return true;
                case ActivityNotify: Activity.ReadNotify(ref r); return true;
                case UpdateActivityPoint: Activity.ReadPoint(ref r); break;
                case BadgeChangeFb: Activity.ReadBadgeFb(ref r); break;
                case BadgeChangeBrd: Activity.ReadBadgeBrd(ref r); return true;
                case AwardTitleData: AwardTitles.ReadRow(ref r); return true;
                case AwardTitleDone: AwardTitles.ReadDone(); break;
                case UpdateMmr: Mmr.ReadValue(ref r); break;
                case MmrBadgeFb: Mmr.ReadFb(ref r); break;
                case MmrBadgeBrd: Mmr.ReadBrd(ref r); return true;
                case UpdatePlayTime: PlayTime.Time = r.I64(); break;
                case UpdatePlayPoint: PlayTime.Point = r.I64(); break;
                // Wire layout: string name then u16 level. The notice is printed only when both
                // were read.
                case MaxLevelNotice:
                    string nm = r.Str32();
                    int lv = r.U16();
                    if (!r.Short) Ep1Protocol.Line(Tr.Pick($"ขอแสดงความยินดีกับ '{nm}' ที่ถึงเลเวลสูงสุด {lv}!",
                                                           $"Congratulations to '{nm}' for reaching the max level {lv}!"));
                    return true;
                case CodexProgList: Codex.ReadList(ref r, Codex.Prog); break;
                case CodexDoneList: Codex.ReadList(ref r, Codex.Done); break;
                case CodexUpdate: Codex.ReadRow(ref r, false); break;
                case CodexComplete: Codex.ReadRow(ref r, true); break;
                case CodexStats: Codex.ReadStats(ref r); break;
                case CodexRegisterFb: Codex.ReadFb(ref r); break;
                // Accepted and ignored.
                case CodexCompleteBrd: return true;
                // Wire layout: two strings, the player name then the codex name, printed as one
                // line when both were read.
                case CodexNotify:
                    string who = r.Str32(), cname = r.Str32();
                    if (!r.Short) Ep1Protocol.Line(Tr.Pick(who + " สะสม Codex \"" + cname + "\" สำเร็จ",
                        who + " completed the codex \"" + cname + "\""));
                    return true;
                default: return false;
            }
            Raise();
            return true;
        }

        /// <summary>
        /// Uses the item table's name when present. Otherwise it returns "(mid/sid)", e.g.
        /// "(12/3)".
        /// </summary>
        internal static string ItemName(int mid, int sid)
        {
            var it = RanItemTable.Get(mid, sid);
            return it != null && !string.IsNullOrEmpty(it.Name) ? it.Name : $"({mid}/{sid})";
        }
        /// <summary>
        /// Fills C-style placeholders in order. For each argument it finds the earliest of %d, %u,
        /// %s, %.1f, %.0f or %f and replaces it with Convert.ToString of that argument. Example:
        /// "Got %s x%d" with "Potion" and 3 gives "Got Potion x3". It stops when no placeholder
        /// remains, ignoring extra arguments. Null or empty text is returned as it is, so callers'
        /// ?? fallbacks trigger on null.
        /// </summary>
        internal static string Fmt(string text, params object[] args)
        {
            if (string.IsNullOrEmpty(text)) return text;
            foreach (var a in args)
            {
                int at = -1;
                foreach (var t in new[] { "%d", "%u", "%s", "%.1f", "%.0f", "%f" })
                {
                    int i = text.IndexOf(t, StringComparison.Ordinal);
                    if (i >= 0 && (at < 0 || i < at)) at = i;
                }
                if (at < 0) break;
                // The %.1f and %.0f forms are four characters long and every other placeholder is
                // two, so the cut after the match uses the right length.
                int len = text.Substring(at).StartsWith("%.1f", StringComparison.Ordinal)
                       || text.Substring(at).StartsWith("%.0f", StringComparison.Ordinal) ? 4 : 2;
                text = text.Substring(0, at) + Convert.ToString(a) + text.Substring(at + len);
            }
            return text;
        }
        /// <summary>
        /// A negative time is clamped to 0, the epoch, before conversion to local time.
        /// </summary>
        internal static DateTime FromUnix(long t) => DateTimeOffset.FromUnixTimeSeconds(Math.Max(0, t)).ToLocalTime().DateTime;
    }
}
