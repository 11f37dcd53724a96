/*
 * Holds the client's view of the CTI battle in static state that the UI reads, fed by server
 * packets that the network layer passes to Handle. Handle routes each CTI message to a parser that
 * reads a BitConverter/length-prefixed layout, updates the shared properties and raises Changed,
 * Noticed or Resulted. Tick counts the timers down between snapshots. NearbyObjective picks what
 * the player may capture, and the Request methods send join, certify and exit messages, whose
 * answers come back through Handle. OnWorldAttached clears the battle state, and a state packet
 * with code 0 also runs it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>CTI ฝั่ง client.</summary>
    public static class RanCtiClient
    {
        /// <summary>
        /// One scoreboard row, rebuilt from each state snapshot; Players comes from a second list
        /// in the same packet and is matched to rows by position.
        /// </summary>
        public struct CountryRow
        {
            public int         Id;
            public string      Name;
            public int         Points;
            public int         Certifies;
            public int         Players;
        }

        /// <summary>เครื่อง (objective) ที่ต้องยึดในสนาม.</summary>
        public struct MachineState
        {
            public int   OwnerCountry;   // 0 = ยังไม่ยึด
            /// <summary>
            /// PointCount and MaxPointCount are read as single bytes, so each lies in 0–255;
            /// AddPoint and Locked are true for any nonzero byte.
            /// </summary>
            public byte  PointCount;
            public byte  MaxPointCount;
            public bool  AddPoint;
            /// <summary>
            /// While Locked is set, NearbyObjective never offers the machine.
            /// </summary>
            public bool  Locked;
            /// <summary>
            /// Ground position only; every range check works on the XZ plane and ignores height.
            /// </summary>
            public float X, Z;
        }

        /// <summary>
        /// Only Active entries can be offered by NearbyObjective, and an entry's array index i
        /// becomes the objective value 100 + i.
        /// </summary>
        public struct AcceleratorState
        {
            public bool  Active;
            public float X, Z;
        }

        /// <summary>
        /// Built only by OnResult and handed to Resulted listeners.
        /// </summary>
        public struct ResultRow
        {
            public int    Id;
            public string Name;
            public int    Points;
            public int    Rank;
            public int    Machines;
            public int    Certifies;
        }

        /// <summary>
        /// World units on the XZ plane, compared squared against 225.
        /// </summary>
        public const float InteractRange = 15f;

        /// <summary>
        /// Set true by a join reply or any full state snapshot, and cleared by OnWorldAttached.
        /// </summary>
        public static bool InBattle { get; private set; }
        public static int  MyCountry { get; private set; }
        public static string MyCountryName { get; private set; } = string.Empty;

        /// <summary>Objective:Phase.* (0 None, 1 Play, 2 End).</summary>
        public static byte  Phase { get; private set; }
        /// <summary>
        /// The server sends whole seconds as an int; Tick lowers the value smoothly until the next
        /// snapshot overwrites it.
        /// </summary>
        public static float SecondsLeft { get; private set; }
        /// <summary>
        /// Set by certify feedback and cleared when the result arrives; any value above zero means
        /// Channelling.
        /// </summary>
        public static float ChannelSecondsLeft { get; private set; }
        /// <summary>
        /// Stays 5000 until a snapshot carries a target, and OnWorldAttached does not reset it.
        /// </summary>
        public static int   TargetPoint { get; private set; } = 5000;

        /// <summary>
        /// A mutable public field; OnState writes its members in place, so a short snapshot leaves
        /// the older machine values standing.
        /// </summary>
        public static MachineState Machine;
        /// <summary>
        /// Reallocated only when the accelerator count changes; otherwise entries are overwritten
        /// in place.
        /// </summary>
        public static AcceleratorState[] Accelerators = Array.Empty<AcceleratorState>();
        public static readonly List<CountryRow> Countries = new List<CountryRow>();

        /// <summary>
        /// Raised after a join, each state snapshot, certify feedback and the result.
        /// </summary>
        public static event Action Changed;
        public static event Action<string> Noticed;
        public static event Action<bool, string, List<ResultRow>> Resulted;

        public static bool Channelling => ChannelSecondsLeft > 0f;

        /// <summary>
        /// Resets every battle field except TargetPoint and raises no event itself; the
        /// state-code-0 path raises Changed after calling it.
        /// </summary>
        public static void OnWorldAttached()
        {
            InBattle = false;
            MyCountry = 0;
            MyCountryName = string.Empty;
            Phase = 0;
            SecondsLeft = 0f;
            ChannelSecondsLeft = 0f;
            Countries.Clear();
            Machine = default;
            Accelerators = Array.Empty<AcceleratorState>();
        }

        /// <summary>นับถอยหลังเวลาในเครื่อง จนกว่า snapshot ถัดไปจะมา.</summary>
        public static void Tick(float dt)
        {
            // Clamped at zero so a long frame cannot go negative, e.g. 0.3 s left with dt 0.5
            // gives 0.
            if (SecondsLeft > 0f) SecondsLeft = Mathf.Max(0f, SecondsLeft - dt);
            if (ChannelSecondsLeft > 0f) ChannelSecondsLeft = Mathf.Max(0f, ChannelSecondsLeft - dt);
        }

        public static void RequestJoin()
        {
            // InBattle turns true only when the server answers with a joined message, not here.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_CTI_JOIN_REQ, Array.Empty<byte>()));
            RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังเข้าสงครามชิงเกาะ..."));
        }

        /// <summary>ขอยึด objective ตาม index (ดู NearbyObjective).</summary>
        public static void RequestCertify(int index)
        {
            if (NetworkManager.Instance == null) return;
            // The index goes out as a 4-byte int; pass the value NearbyObjective returned (0 or
            // 100 + i).
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_CTI_CERTIFY_REQ, BitConverter.GetBytes(index)));
        }

        public static void RequestExit()
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_CTI_EXIT_REQ, Array.Empty<byte>()));
        }

        /// <summary>จุดที่ยืนกดปุ่มได้ - 0 = เครื่อง, 100 + i = accelerator ตัวที่ i, -1 = ไม่มี.</summary>
        public static int NearbyObjective(Vector3 playerPos)
        {
            // Objectives are offered only while in battle and in phase 1.
            if (!InBattle || Phase != 1) return -1;
            float rangeSq = InteractRange * InteractRange;

            float dx = Machine.X - playerPos.x;
            float dz = Machine.Z - playerPos.z;
            // The machine takes priority over accelerators, and it is skipped when locked or
            // already owned by the player's country.
            if (dx * dx + dz * dz <= rangeSq && !Machine.Locked && Machine.OwnerCountry != MyCountry) return 0;

            for (int i = 0; i < Accelerators.Length; i++)
            {
                if (!Accelerators[i].Active) continue;
                float adx = Accelerators[i].X - playerPos.x;
                float adz = Accelerators[i].Z - playerPos.z;
                // The first active accelerator in range wins, in array order, e.g. index 2 returns
                // 102.
                if (adx * adx + adz * adz <= rangeSq) return 100 + i;
            }
            return -1;
        }

        /// <summary>รับ packet CTI จาก RanUnityClient.Network.</summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // Returns true for the five CTI message types so the caller knows the packet was
            // consumed; any other type returns false untouched.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CTI_JOINED:     OnJoined(payload);     return true;
                case NetMsgType.NET_MSG_CTI_STATE:      OnState(payload);      return true;
                case NetMsgType.NET_MSG_CTI_EVENT:      OnEvent(payload);      return true;
                case NetMsgType.NET_MSG_CTI_CERTIFY_FB: OnCertifyFb(payload);  return true;
                case NetMsgType.NET_MSG_CTI_RESULT:     OnResult(payload);     return true;
            }
            return false;
        }

        private static void OnJoined(byte[] p)
        {
            // Layout: int country id, length-prefixed name, optional int seconds; payloads under 4
            // bytes are ignored.
            if (p.Length < 4) return;
            int o = 0;
            MyCountry = BitConverter.ToInt32(p, o); o += 4;
            MyCountryName = ReadStr(p, o, out o);
            // If the seconds field is absent, SecondsLeft keeps its previous value.
            if (o + 4 <= p.Length) SecondsLeft = BitConverter.ToInt32(p, o);

            InBattle = true;
            Phase = 1;
            RanBattleLobbyWindow.NotifyCtiJoined();
            Changed?.Invoke();
        }

        private static void OnState(byte[] p)
        {
            if (p.Length < 1) return;
            // The first byte is a code, and 0 means leaving the battle, which resets all state.
            if (p[0] == 0) { OnWorldAttached(); Changed?.Invoke(); return; }   // code 0 = ตัวหลักกลับ world

            // 10 bytes cover the code, phase byte, seconds int and target int.
            if (p.Length < 10) return;
            int o = 1;
            Phase = p[o]; o += 1;
            SecondsLeft = BitConverter.ToInt32(p, o); o += 4;
            TargetPoint = BitConverter.ToInt32(p, o); o += 4;
            // The machine block is 16 bytes: owner int, four flag/count bytes and two floats.
            if (o + 16 > p.Length) return;   // snapshot สั้น - เก็บ state เดิม
            Machine.OwnerCountry = BitConverter.ToInt32(p, o); o += 4;
            Machine.PointCount = p[o]; o += 1;
            Machine.MaxPointCount = p[o]; o += 1;
            Machine.AddPoint = p[o] != 0; o += 1;
            Machine.Locked = p[o] != 0; o += 1;
            Machine.X = BitConverter.ToSingle(p, o); o += 4;
            Machine.Z = BitConverter.ToSingle(p, o); o += 4;

            if (o + 1 > p.Length) return;
            int accelCount = p[o]; o += 1;
            // A new array starts with default entries; with the same count, entries that a
            // truncated packet does not reach keep their old values.
            if (Accelerators.Length != accelCount) Accelerators = new AcceleratorState[accelCount];
            // Each accelerator entry is 9 bytes: an active byte and two floats.
            for (int i = 0; i < accelCount && o + 9 <= p.Length; i++)
            {
                Accelerators[i].Active = p[o] != 0; o += 1;
                Accelerators[i].X = BitConverter.ToSingle(p, o); o += 4;
                Accelerators[i].Z = BitConverter.ToSingle(p, o); o += 4;
            }

            // Cleared even when no country section follows, so a snapshot that ends here leaves an
            // empty scoreboard.
            Countries.Clear();
            if (o + 1 <= p.Length)
            {
                int n = p[o]; o += 1;
                // Each row is an int id, a length-prefixed name and two ints; a row with fewer
                // than 8 bytes after its name is dropped and ends the list.
                for (int i = 0; i < n && o < p.Length; i++)
                {
                    var row = new CountryRow();
                    row.Id = BitConverter.ToInt32(p, o); o += 4;
                    row.Name = ReadStr(p, o, out o);
                    if (o + 8 > p.Length) break;
                    row.Points = BitConverter.ToInt32(p, o); o += 4;
                    row.Certifies = BitConverter.ToInt32(p, o); o += 4;
                    Countries.Add(row);
                }
            }
            if (o + 1 <= p.Length)
            {
                // Extra player counts beyond the rows already parsed are ignored.
                int n = p[o]; o += 1;
                for (int i = 0; i < n && i < Countries.Count && o + 4 <= p.Length; i++)
                {
                    // CountryRow is a struct, so the row is copied, changed and stored back into
                    // the list.
                    var row = Countries[i];
                    row.Players = BitConverter.ToInt32(p, o); o += 4;
                    Countries[i] = row;
                }
            }

            // Marks the client in battle even if no joined message was seen.
            InBattle = true;
            Changed?.Invoke();
        }

        private static void OnEvent(byte[] p)
        {
            // The payload is one length-prefixed string; an empty translated result drops the
            // event.
            string msg = Tr.Server(ReadStr(p, 0, out _));
            if (string.IsNullOrEmpty(msg)) return;
            RanHudMobile.Instance?.ShowNotice(msg);
            RanHudMobile.Instance?.AddChatLine(msg);
            Noticed?.Invoke(msg);
        }

        private static void OnCertifyFb(byte[] p)
        {
            if (p.Length < 5) return;
            // Layout: flag byte then int seconds; a zero flag clears channelling whatever the
            // seconds say.
            ChannelSecondsLeft = p[0] != 0 ? BitConverter.ToInt32(p, 1) : 0f;
            Changed?.Invoke();
        }

        private static void OnResult(byte[] p)
        {
            // Layout: won byte, 4-byte rank (skipped), winner name, row-count byte, then rows.
            if (p.Length < 5) return;
            int o = 0;
            bool won  = p[o] != 0; o += 1;
            /* myRank */ o += 4;
            string winner = ReadStr(p, o, out o);
            // Nothing after the winner name means no events fire and Phase stays as it was.
            if (o >= p.Length) return;

            int count = p[o]; o += 1;
            var rows = new List<ResultRow>(count);
            for (int i = 0; i < count && o < p.Length; i++)
            {
                var row = new ResultRow();
                row.Id = BitConverter.ToInt32(p, o); o += 4;
                row.Name = ReadStr(p, o, out o);
                // Each row needs 16 bytes after its name: points, rank, machines, certifies.
                if (o + 16 > p.Length) break;
                row.Points = BitConverter.ToInt32(p, o); o += 4;
                row.Rank = BitConverter.ToInt32(p, o); o += 4;
                row.Machines = BitConverter.ToInt32(p, o); o += 4;
                row.Certifies = BitConverter.ToInt32(p, o); o += 4;
                rows.Add(row);
            }

            // Phase 2 makes NearbyObjective return -1 from now on.
            Phase = 2;
            ChannelSecondsLeft = 0f;
            Resulted?.Invoke(won, winner, rows);
            Changed?.Invoke();
        }

        /// <summary>
        /// Reads a 2-byte unsigned length then that many UTF-8 bytes, e.g. offset 4 with length 6
        /// reads bytes 6–11 and sets next to 12. Without a full prefix, next stays at offset; with
        /// a truncated body, next jumps to the array end so the callers' bounds checks stop further
        /// reads.
        /// </summary>
        private static string ReadStr(byte[] p, int offset, out int next)
        {
            next = offset;
            if (offset + 2 > p.Length) return string.Empty;
            int len = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + len;
            if (offset + 2 + len > p.Length) { next = p.Length; return string.Empty; }
            return Encoding.UTF8.GetString(p, offset + 2, len);
        }
    }
}
