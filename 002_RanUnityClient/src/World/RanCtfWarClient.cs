/*
 * Holds the client's state for a scheduled three-school war: the registration window, join and
 * queue status, battle times, pillar ownership and capture shares, per-player statistics, the
 * reward and ally positions. Each On* method parses one server payload at fixed offsets into
 * static members, and most of them then raise Changed so windows re-read the state. Handle maps
 * the numeric message ids to these parsers. State moves to Ready, Start, Stop and Reward through
 * the matching packets, and OnPillarState can also overwrite it with any raw byte. Every
 * three-element array and school number uses the indexes 0-2.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// School War (ศึกชิงเสา) client state. Keep the message ids and payload layouts in sync with the server.
    /// </summary>
    public static class RanCtfWarClient
    {
        /// <summary>
        /// The member order matters because OnPillarState casts a raw byte straight to this enum,
        /// with 0 as Stop through 4 as Reward.
        /// </summary>
        public enum CtfState
        {
            Stop,   // ปิดรับ
            Ready,  // เปิดรับสมัคร
            Start,  // อยู่ในสนาม
            Done,
            Reward,
        }

        // ===== State (refreshed by server packets) =====
        public static CtfState State { get; private set; } = CtfState.Stop;
        public static int ReadyRemainMinutes { get; private set; }
        /// -1 = ทุกสถาบันรับได้; 0-2 = สถาบันที่ไม่มีสิทธิ์ชนะศึกรอบนี้ (ชนะติด)
        public static int BlockedSchool { get; private set; } = -1;
        /// <summary>
        /// Written by both OnReady (offset 6) and OnStop (offset 2).
        /// </summary>
        public static long NextStartUnix { get; private set; }
        // Server-authoritative event parameters (optional extension of the ready packet at 14..25).
        // 0 = not sent by the server.
        public static int ServerLevel { get; set; }
        /// <summary>
        /// These are set only when a ready packet reaches 26 bytes, and otherwise keep earlier
        /// values. Their public setters let other code write them too.
        /// </summary>
        public static int ServerDurationMin { get; set; }
        public static int ServerMaxPerSchool { get; set; }
        public static long StartUnix { get; private set; }
        public static long StopUnix { get; private set; }
        public static bool Joined { get; private set; }           // เข้าสมัครแล้ว
        /// <summary>
        /// Reset to -2 by an open ready packet, by OnStop and by a successful cancel in
        /// OnJoinResult.
        /// </summary>
        public static int Queued { get; private set; } = -2;      // 0 = เข้าสนาม, >0 = ลำดับคิว, -2 ยังไม่สมัคร
        public static byte LastJoinResult { get; private set; }
        public static int BattleRemainSec { get; private set; }
        /// <summary>
        /// Each entry is a school's player count, refreshed by OnPillarState.
        /// </summary>
        public static readonly int[] PlayerCounts = new int[3];
        /// <summary>
        /// A byte of 255 from the server maps to -1, and OnStart also resets it to -1.
        /// </summary>
        public static int WinnerSchool { get; private set; } = -1;

        public struct PillarInfo
        {
            public int Owner;        // -1 neutral
            public byte[] PoolPct;   // per school 0-2
        }
        /// <summary>
        /// Array elements are variables, so OnPillarState updates Owner in place. Each pillar's
        /// PoolPct array is created once here and then reused.
        /// </summary>
        public static readonly PillarInfo[] Pillars = { new PillarInfo { Owner = -1, PoolPct = new byte[3] },
                                                        new PillarInfo { Owner = -1, PoolPct = new byte[3] },
                                                        new PillarInfo { Owner = -1, PoolPct = new byte[3] } };
        public static readonly List<StatRow> Statistics = new List<StatRow>();

        /// <summary>
        /// Valid only once HasPillarPositions is true, and neither is ever cleared after being set.
        /// </summary>
        public static readonly UnityEngine.Vector2[] PillarPositions = new UnityEngine.Vector2[3];
        public static bool HasPillarPositions { get; private set; }
        public sealed class StatRow
        {
            public byte School, ClassIndex;
            public bool IsClub;
            public string Name = "";
            public long Damage, Heal;
            public int Kills, Deaths;
        }

        public sealed class RewardInfo
        {
            public bool InWar;
            public int ItemMid, ItemSid, ItemCount;
            public byte Given;
            public int Contribution;
            /// <summary>
            /// Stays 0 unless the reward packet carries the trailing exit-delay field.
            /// </summary>
            public float ExitAtTime;                   // Time.time ที่ server คิกออกจริง (กดออกเองได้)
            public readonly List<(int StatusId, int Sec)> Buffs = new List<(int, int)>();
        }
        /// <summary>
        /// Replaced by a fresh instance on every reward packet, so holders of the old object keep
        /// stale data.
        /// </summary>
        public static RewardInfo MyReward { get; private set; } = new RewardInfo();

        /// ตำแหน่ง(XZ)เพื่อนร่วมสถาบันในสนาม
        public static readonly List<UnityEngine.Vector2> AllyPositions = new List<UnityEngine.Vector2>();

        /// <summary>
        /// True only while the war is running and the player is on map 222.
        /// </summary>
        public static bool InBattleField => State == CtfState.Start
                                            && GameSession.MapId == WarMapId;

        // ===== School War constants =====
        public const int WarMapId = 222;
        public const uint MsgReady = 9900, MsgJoin = 9901, MsgJoinResult = 9902, MsgQueueUpdate = 9903,
                          MsgStart = 9904, MsgStop = 9905, MsgPillarState = 9906, MsgQuit = 9907,
                          MsgStatistics = 9908, MsgReward = 9909, MsgPositions = 9910;

        public static event Action Changed;
        /// <summary>
        /// Raised only for a ready packet whose open byte is nonzero.
        /// </summary>
        public static event Action ReadyOpened;

        // ===== Packet handlers =====
        public static void OnReady(byte[] p)
        {
            // Layout is open byte at 0, minutes at 1-4, blocked school at 5 (255 means none), next
            // start int64 at 6-13, and optionally level, duration and per-school cap at 14-25.
            // State becomes Ready even when the open byte is 0.
            if (p == null || p.Length < 14) return;
            bool open = p[0] != 0;
            State = CtfState.Ready;
            ReadyRemainMinutes = BitConverter.ToInt32(p, 1);
            BlockedSchool = p[5] == byte.MaxValue ? -1 : p[5];
            NextStartUnix = BitConverter.ToInt64(p, 6);
            if (p.Length >= 26)
            {
                ServerLevel = BitConverter.ToInt32(p, 14);
                ServerDurationMin = BitConverter.ToInt32(p, 18);
                ServerMaxPerSchool = BitConverter.ToInt32(p, 22);
            }
            Changed?.Invoke();
            // Changed has already fired with the old Joined/Queued. The reset and ReadyOpened
            // happen only when the open byte is nonzero.
            if (open) { Queued = -2; Joined = false; ReadyOpened?.Invoke(); }
        }

        public static void OnJoinResult(byte[] p)
        {
            // Layout is joined byte at 0, queue position at 1-4 and result code at 5, plus an
            // optional required level at 6-9. State changes only when the result is 0. A failed
            // attempt keeps the previous Joined and Queued values, and a join with a negative
            // position changes nothing and shows no notice.
            if (p == null || p.Length < 6) return;
            bool joined = p[0] != 0;
            int pos = BitConverter.ToInt32(p, 1);
            byte result = p[5];
            if (result == 0 && joined && pos >= 0) { Joined = true; Queued = pos; }
            else if (result == 0 && !joined) { Joined = false; Queued = -2; }
            LastJoinResult = result;
            // แจ้งผลการสมัครให้ผู้เล่น
            string msg = null;
            // For example, result 0, joined, position 3 shows the queue-position text with 3.
            // Result 0, joined, position 0 shows the waiting-to-enter text.
            if (result == 0) msg = !joined ? Tr.T("ยกเลิกการสมัคร School War แล้ว")
                : pos == 0 ? Tr.T("สมัคร School War แล้ว - รอเรียกเข้าสนาม")
                : pos > 0 ? Tr.F("สมัคร School War แล้ว - อยู่ในคิวลำดับที่ {0}", pos) : null;
            else if (result == 3 && p.Length >= 10)
                msg = Tr.F("สมัคร School War ไม่ได้: เลเวลไม่ถึง ต้อง Lv.{0} ขึ้นไป", BitConverter.ToInt32(p, 6));
            else msg = Tr.F("สมัคร School War ไม่ได้: {0}", JoinReason(result));
            if (msg != null) RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(msg);
            Changed?.Invoke();
        }

        // เหตุผลแบบเป็นรูปธรรม — แยกตามรหัสจาก server
        private static string JoinReason(byte result)
        {
            // Codes 1-7 get fixed texts and any other code shows its number. Code 3 reaches here
            // only when the packet lacks the level field.
            switch (result)
            {
                case 1: return Tr.T("ตัวละครไม่พร้อม (ตายอยู่ตอนเรียกเข้าสนาม)");
                case 2: return Tr.T("ต้องอยู่ชาแนลที่จัดศึก");
                case 3: return Tr.T("เลเวลของตัวละครน้อยเกินไป");
                case 4: return Tr.T("ไม่สามารถสมัครขณะอยู่ในดันเจี้ยน");
                case 5: return Tr.T("ยังไม่เปิดรับสมัคร");
                case 6: return Tr.T("สถาบันของคุณชนะติดต่อกัน - รอบนี้สมัครไม่ได้");
                case 7: return Tr.Pick("ตรวจพบว่าเป็นผู้เล่นคนเดียวกับตัวที่ลงศึกรอบนี้แล้ว (1 คนลงได้ 1 ตัว)",
                                       "You already have a character in this war (one character per player)");
                default: return Tr.F("รหัส {0}", result);
            }
        }

        public static void OnQueueUpdate(byte[] p)
        {
            // Updates only the queue position and leaves Joined as it was.
            if (p == null || p.Length < 4) return;
            Queued = BitConverter.ToInt32(p, 0);
            Changed?.Invoke();
        }

        public static void OnStart(byte[] p)
        {
            // Two int64 values at 0-7 and 8-15 give the start and stop times. Statistics and the
            // winner are cleared so the previous war's results do not show, but StatisticsVersion
            // is not bumped.
            if (p == null || p.Length < 16) return;
            State = CtfState.Start;
            StartUnix = BitConverter.ToInt64(p, 0);
            StopUnix = BitConverter.ToInt64(p, 8);
            Statistics.Clear();
            WinnerSchool = -1;
            Changed?.Invoke();
        }

        public static void OnStop(byte[] p)
        {
            // The winner byte is at 0 and byte 1 is skipped, then the next start int64 sits at
            // 2-9. Registration state is cleared for the next round.
            if (p == null || p.Length < 10) return;
            State = CtfState.Stop;
            WinnerSchool = p[0] == byte.MaxValue ? -1 : p[0];
            NextStartUnix = BitConverter.ToInt64(p, 2);
            Joined = false; Queued = -2;
            Changed?.Invoke();
        }

        /// <summary>
        /// Layout is state byte at 0, remaining seconds at 1-4 and three player counts at 5-16.
        /// Then come three 4-byte pillar records at 17-28, each holding an owner byte (255 means
        /// neutral) and three pool percentages.
        /// </summary>
        public static void OnPillarState(byte[] p)
        {
            // Pillar positions are an optional extension after the first 29 bytes.
            if (p == null || p.Length < 29) return;
            State = (CtfState)p[0];
            BattleRemainSec = BitConverter.ToInt32(p, 1);
            for (int i = 0; i < 3; i++) PlayerCounts[i] = BitConverter.ToInt32(p, 5 + i * 4);
            int o = 17;
            for (int i = 0; i < 3; i++)
            {
                Pillars[i].Owner = p[o] == byte.MaxValue ? -1 : p[o];
                o++;
                for (int s = 0; s < 3; s++) Pillars[i].PoolPct[s] = p[o++];
            }
            // o is 29 here, so the three X/Z float pairs need a payload of at least 53 bytes.
            if (p.Length >= o + 24)
            {
                for (int i = 0; i < 3; i++)
                {
                    PillarPositions[i] = new UnityEngine.Vector2(BitConverter.ToSingle(p, o), BitConverter.ToSingle(p, o + 4));
                    o += 8;
                }
                HasPillarPositions = true;
            }
            Changed?.Invoke();
        }

        public static void OnReward(byte[] p)
        {
            // Byte 0 is the winner. From 20 bytes on, the payload holds in-war at 1, item ids and
            // count at 2-13, given at 14, contribution at 15-18 and buff count at 19. Then come
            // 8-byte status/seconds pairs and an optional int32 exit delay. A shorter payload
            // leaves every reward field at its default.
            if (p == null || p.Length < 1) return;
            State = CtfState.Reward;
            WinnerSchool = p[0] == byte.MaxValue ? -1 : p[0];
            var r = new RewardInfo();
            if (p.Length >= 20)
            {
                int o = 1;
                r.InWar = p[o++] != 0;
                r.ItemMid = BitConverter.ToInt32(p, o); o += 4;
                r.ItemSid = BitConverter.ToInt32(p, o); o += 4;
                r.ItemCount = BitConverter.ToInt32(p, o); o += 4;
                r.Given = p[o++];
                r.Contribution = BitConverter.ToInt32(p, o); o += 4;
                int n = p[o++];
                // For example, a buff count of 2 reads buffs at 20-27 and 28-35, and bytes 36-39
                // then set ExitAtTime to the current Time.time plus that many seconds.
                for (int i = 0; i < n && o + 8 <= p.Length; i++, o += 8)
                    r.Buffs.Add((BitConverter.ToInt32(p, o), BitConverter.ToInt32(p, o + 4)));
                // กดออกเองได้: server ระบุเวลาที่จะคิกออกจริง
                if (o + 4 <= p.Length) r.ExitAtTime = UnityEngine.Time.time + BitConverter.ToInt32(p, o);
            }
            MyReward = r;
            Changed?.Invoke();
        }

        // Bumps on every statistics packet so dependent windows can detect fresh data even when
        // two packets give the same row count (e.g. damage only — no kills yet).
        public static int StatisticsVersion { get; private set; }

        public static void OnStatistics(byte[] p)
        {
            // The bump and clear happen before validation, so a null or short packet still yields
            // an empty table and a Changed event.
            StatisticsVersion++;
            Statistics.Clear();
            if (p == null || p.Length < 4) { Changed?.Invoke(); return; }
            int n = BitConverter.ToInt32(p, 0);
            int o = 4;
            // Each row starts with school, class and club bytes and a uint16 name length, which is
            // why 5 bytes must remain before the row is read.
            for (int i = 0; i < n && o + 2 + 1 + 1 + 1 <= p.Length; i++)
            {
                var row = new StatRow { School = p[o], ClassIndex = p[o + 1], IsClub = p[o + 2] != 0 };
                o += 3;
                int nameLen = BitConverter.ToUInt16(p, o); o += 2;
                // After the name come damage and heal as int64 and kills and deaths as int32, 24
                // bytes in all. A row cut short ends parsing.
                if (o + nameLen + 8 + 8 + 4 + 4 > p.Length) break;
                row.Name = Encoding.UTF8.GetString(p, o, nameLen); o += nameLen;
                row.Damage = BitConverter.ToInt64(p, o); o += 8;
                row.Heal = BitConverter.ToInt64(p, o); o += 8;
                row.Kills = BitConverter.ToInt32(p, o); o += 4;
                row.Deaths = BitConverter.ToInt32(p, o); o += 4;
                Statistics.Add(row);
            }
            Changed?.Invoke();
        }

        public static void OnPositions(byte[] p)
        {
            // Clears first, so a short packet leaves no positions. This handler raises no event,
            // so readers must poll the list.
            AllyPositions.Clear();
            if (p == null || p.Length < 4) return;
            int n = BitConverter.ToInt32(p, 0);
            int o = 4;
            for (int i = 0; i < n && o + 8 <= p.Length; i++, o += 8)
                AllyPositions.Add(new UnityEngine.Vector2(BitConverter.ToSingle(p, o), BitConverter.ToSingle(p, o + 4)));
        }

        /// <summary>Returns true if handled.</summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // Only the nine ids below are consumed. Any other id, including MsgJoin and MsgQuit,
            // returns false so the caller can route it elsewhere.
            switch (msgType)
            {
                case MsgReady: OnReady(payload); return true;
                case MsgJoinResult: OnJoinResult(payload); return true;
                case MsgQueueUpdate: OnQueueUpdate(payload); return true;
                case MsgStart: OnStart(payload); return true;
                case MsgStop: OnStop(payload); return true;
                case MsgPillarState: OnPillarState(payload); return true;
                case MsgStatistics: OnStatistics(payload); return true;
                case MsgReward: OnReward(payload); return true;
                case MsgPositions: OnPositions(payload); return true;
            }
            return false;
        }

        public static string SchoolNameOf(int sch)
        {
            // Uses the same 0-2 school index as PlayerCounts and PoolPct, so -1 from BlockedSchool
            // or WinnerSchool gives "-".
            switch (sch)
            {
                case 0: return Tr.T("เซนต์การ์เดียน");
                case 1: return Tr.T("ฮันบุล");
                case 2: return Tr.T("ฟีนิกซ์");
                default: return "-";
            }
        }

        public static UnityEngine.Color SchoolColorOf(int sch)
        {
            // Indexes 0-2 each get their own color, and anything else, such as a neutral owner of
            // -1, gets grey.
            switch (sch)
            {
                case 0: return new UnityEngine.Color(1.0f, 0.45f, 0.4f);
                case 1: return new UnityEngine.Color(0.45f, 0.7f, 1.0f);
                case 2: return new UnityEngine.Color(1.0f, 0.8f, 0.35f);
                default: return new UnityEngine.Color(0.7f, 0.7f, 0.7f);
            }
        }
    }
}
