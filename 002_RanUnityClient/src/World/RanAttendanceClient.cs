/*
 * Holds the client's copy of the daily attendance book: four reusable task slots filled from
 * server byte payloads, with Changed raised after each change so the UI can redraw. A sync payload
 * rewrites the whole book. Update, reset and completed payloads each touch one slot picked by its
 * first byte. A take-reward reply marks a slot taken and raises RewardAnswered. Open and take
 * requests go out through the network manager and are dropped when there is none.
 */
using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Attendance book. The server sends the day's tasks and pushes per-task value
    /// updates, resets and completions, so nothing here has to poll. Taking a
    /// reward is a separate request.
    /// </summary>
    public static class RanAttendanceClient
    {
        public const bool Ep1Disabled = true;

        public const int TypeConnection = 0;
        public const int TypeSparringSolo = 1;
        public const int TypeSparringParty = 2;
        public const int TypeWhisper = 3;
        public const int TypeParty = 4;
        public const int TypeEnchantW = 5;
        public const int TypeEnchantWc = 6;
        public const int TypeEnchantA = 7;
        public const int TypeEnchantAc = 8;
        public const int TypePointItem = 9;
        public const int TypePostSend = 10;

        public const int StatusInProgress = 0;
        public const int StatusCompleted = 1;

        public const int TakeOk = 0;
        public const int TakeNotCompleted = 1;
        public const int TakeAlready = 2;
        public const int TakeNotReady = 3;

        public const int MaxTasks = 4;
        public const int MaxItemsPerTask = 3;
        public const int MaxDays = 7;

        /// <summary>
        /// One slot of the book: task type, status, current and target values, rewards, and up to
        /// three reward items.
        /// </summary>
        public sealed class Task
        {
            public int Type;
            public int Status;
            public int Value;
            public int ValueBase;
            public int RewardPoint;
            public int RewardExp;
            public int RewardMoney;
            public int NItems;
            public bool Took;
            /// <summary>One mid/sid pair per item slot; unused slots are zero.</summary>
            public readonly int[] ItemMid = new int[MaxItemsPerTask];
            public readonly int[] ItemSid = new int[MaxItemsPerTask];

            public bool IsCompleted { get { return Status == StatusCompleted; } }

            /// <summary>
            /// Value divided by ValueBase, clamped to 0..1: 30 of 60 gives 0.5 and 90 of 60 gives
            /// 1. A target of zero or below gives 0 and avoids division by zero.
            /// </summary>
            public float Progress
            {
                get
                {
                    if (ValueBase <= 0) return 0f;
                    return Mathf.Clamp01(Value / (float)ValueBase);
                }
            }
        }

        /// <summary>Current day, task count, and the four tasks for it.</summary>
        public static int Day { get; private set; }
        public static int TaskCount { get; private set; }
        public static bool HasBook { get; private set; }

        /// <summary>
        /// The four Task objects are created once and then only their fields are overwritten, so
        /// references held elsewhere keep seeing current data.
        /// </summary>
        public static readonly Task[] Tasks = NewTasks();

        public static event Action Changed;
        public static event Action OpenRequested;

        /// <summary>Raised after a take request is answered. (slot, ok, code).</summary>
        public static event Action<int, bool, int> RewardAnswered;

        /// <summary>
        /// Looks only at slot 0, and only after a sync has arrived.
        /// </summary>
        public static bool DayCompleted
        {
            get { return HasBook && Tasks[0].IsCompleted; }
        }

        private static RanUnityClient.Network.PacketHandler hooked;

        private static Task[] NewTasks()
        {
            var a = new Task[MaxTasks];
            for (int i = 0; i < a.Length; i++) a[i] = new Task();
            return a;
        }

        public static void SendOpen()
        {
            Send(RanUnityClient.Network.NetMsgType.NET_MSG_ATTENDANCE_OPEN_REQ, Array.Empty<byte>());
        }

        /// <summary>
        /// The index is cast to one byte, so only its low 8 bits reach the server.
        /// </summary>
        public static void SendTakeReward(int idx)
        {
            Send(RanUnityClient.Network.NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_REQ, new[] { (byte)idx });
        }

        private static void Send(RanUnityClient.Network.NetMsgType type, byte[] body)
        {
            if (RanUnityClient.Network.NetworkManager.Instance == null) return;
            RanUnityClient.Network.NetworkManager.Instance.SendData(
                RanUnityClient.Network.PacketHandler.CreatePacket((uint)type, body));
        }

        // ── Packets ──

        public static void EnsureListening() { }

        private static void OnPacket(uint msgType, byte[] payload)
        {
            Handle(msgType, payload);
        }

        public static bool Handle(uint msgType, byte[] p)
        {
            return false;
        }

        /// <summary>
        /// Layout: day byte, task count byte and open flag byte, then per task the type and status
        /// bytes, five 32-bit ints (value, target, point, exp and money rewards), the item count
        /// byte, three pairs of 16-bit item ids and a taken byte. That makes 36 bytes per record.
        /// </summary>
        private static void HandleSync(byte[] p)
        {
            if (p == null || p.Length < 3) return;
            int o = 0;
            Day = p[o++];
            int n = p[o++];
            bool openNow = p[o++] != 0;
            // Counts above four are clamped, and any extra records are ignored.
            if (n > MaxTasks) n = MaxTasks;

            for (int i = 0; i < MaxTasks; i++)
            {
                var t = Tasks[i];
                // Slots at or beyond the count, or met when fewer than 24 bytes remain, have their
                // numeric fields and taken flag reset to zero or false.
                if (i >= n || o + 24 > p.Length)
                {
                    t.Type = 0; t.Status = 0; t.Value = 0; t.ValueBase = 0;
                    t.RewardPoint = 0; t.RewardExp = 0; t.RewardMoney = 0; t.NItems = 0;
                    t.Took = false;
                    continue;
                }
                t.Type = p[o++];
                t.Status = p[o++];
                // BitConverter reads in the host machine's byte order.
                t.Value = BitConverter.ToInt32(p, o); o += 4;
                t.ValueBase = BitConverter.ToInt32(p, o); o += 4;
                t.RewardPoint = BitConverter.ToInt32(p, o); o += 4;
                t.RewardExp = BitConverter.ToInt32(p, o); o += 4;
                t.RewardMoney = BitConverter.ToInt32(p, o); o += 4;
                t.NItems = p[o++];
                for (int k = 0; k < MaxItemsPerTask; k++)
                {
                    t.ItemMid[k] = BitConverter.ToUInt16(p, o); o += 2;
                    t.ItemSid[k] = BitConverter.ToUInt16(p, o); o += 2;
                }
                t.Took = p[o++] != 0;
            }
            // TaskCount and HasBook are set only after every slot is written, so listeners see a
            // complete book.
            TaskCount = n;
            HasBook = true;
            if (Changed != null) Changed();
            // Asks the UI to open the book only when the sync carries a non-zero open flag.
            if (openNow && OpenRequested != null) OpenRequested();
        }

        private static void HandleUpdate(byte[] p)
        {
            // Needs at least 5 bytes: the slot index, then the new 32-bit value. The index comes
            // from a byte, so it is never negative.
            if (p == null || p.Length < 5) return;
            int idx = p[0];
            if (idx < 0 || idx >= MaxTasks) return;
            Tasks[idx].Value = BitConverter.ToInt32(p, 1);
            if (Changed != null) Changed();
        }

        private static void HandleReset(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            int idx = p[0];
            if (idx < 0 || idx >= MaxTasks) return;
            // Clears only the progress value; status and rewards stay as they were.
            Tasks[idx].Value = 0;
            if (Changed != null) Changed();
        }

        private static void HandleCompleted(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            int idx = p[0];
            if (idx < 0 || idx >= MaxTasks) return;
            // Sets only the status; the progress value is left as it was.
            Tasks[idx].Status = StatusCompleted;
            if (Changed != null) Changed();
        }

        private static void HandleTakeFb(byte[] p)
        {
            // Payload is slot index, ok flag and result code, the code matching the Take
            // constants. Changed and RewardAnswered fire even on failure or when the index is out
            // of range; only a successful, in-range answer marks the slot taken.
            if (p == null || p.Length < 3) return;
            int idx = p[0];
            bool ok = p[1] != 0;
            int code = p[2];
            if (ok && idx >= 0 && idx < MaxTasks) Tasks[idx].Took = true;
            if (Changed != null) Changed();
            if (RewardAnswered != null) RewardAnswered(idx, ok, code);
        }

        // ── Display ──

        public static string TypeCaption(int type)
        {
            // Type codes not listed fall back to a generic task caption.
            switch (type)
            {
                case TypeConnection: return Tr.T("ออนไลน์ต่อเนื่อง");
                case TypeSparringSolo: return Tr.T("ประลองเดี่ยว");
                case TypeSparringParty: return Tr.T("ประลองปาร์ตี้");
                case TypeWhisper: return Tr.T("กระซิบหาเพื่อน");
                case TypeParty: return Tr.T("ตั้งปาร์ตี้");
                case TypeEnchantW: return Tr.T("อัพเกรดอาวุธสำเร็จ");
                case TypeEnchantWc: return Tr.T("อัพเกรดอาวุธติดต่อกัน");
                case TypeEnchantA: return Tr.T("อัพเกรดชุดเกราะสำเร็จ");
                case TypeEnchantAc: return Tr.T("อัพเกรดชุดเกราะติดต่อกัน");
                case TypePointItem: return Tr.T("ซื้อไอเทมพอยท์");
                case TypePostSend: return Tr.T("ส่งจดหมาย");
            }
            return Tr.T("ภารกิจ");
        }

        /// <summary>Unit the target is measured in.</summary>
        public static string ValueUnit(int type)
        {
            // Connection time is counted in minutes and parties in members; every other type
            // counts occurrences.
            if (type == TypeConnection) return Tr.T("นาที");
            if (type == TypeParty) return Tr.T("คน");
            return Tr.T("ครั้ง");
        }
    }
}
