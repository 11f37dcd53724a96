/*
 * Two static classes drive server-side events and channel moves. RanCdmClient decodes Club Death
 * Match packets routed to it through Handle into static properties and raises Changed; its
 * requests go out with empty bodies. RanChannelTransfer asks the server for a channel transfer or
 * a channel list and listens on PacketHandler for the reply. On a redirect, its persistent Watcher
 * disconnects, tears down the world, rebuilds the login UI and hands the transfer to
 * LoginUIController, then polls each frame until the new world is ready to run the pending event
 * action. The two meet in RequestGo: on a non-host channel it sets PendingGo and asks for the
 * "cdm" transfer, and OnState sends the go request once a state with Host set arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// อีเวนท์ Club Death Match — ฝั่ง client รับ state/ประกาศ/อันดับ/safeTime จากเซิร์ฟเวอร์
    /// ถ้าชาแนลนี้ไม่ใช่เจ้าภาพ จะย้ายไปชาแนลเจ้าภาพก่อนเข้าแข่ง
    /// </summary>
    public static class RanCdmClient
    {
        /// <summary>
        /// The *Req ids are only sent. The others are decoded in Handle.
        /// </summary>
        public const uint MsgState = 9950;
        public const uint MsgStateReq = 9951;
        public const uint MsgNotice = 9952;
        public const uint MsgRanking = 9953;
        public const uint MsgRankingReq = 9954;
        public const uint MsgMyRank = 9955;
        public const uint MsgSafeTime = 9956;
        public const uint MsgLandInfo = 9957;
        public const uint MsgGoReq = 9958;
        public const uint MsgLeaveReq = 9959;

        /// <summary>
        /// Values of the State byte. Only StateStart is tested in this class, through InBattle.
        /// </summary>
        public const int StateNoStart = 0;
        public const int StateReady = 1;
        public const int StateStart = 2;
        public const int StateEndAward = 3;
        public const int StateEnd = 4;

        /// <summary>ชาแนลนี้เป็นเจ้าภาพอีเวนท์ — ถ้าไม่ใช่ RequestGo จะย้ายไปชาแนลเจ้าภาพก่อน</summary>
        public static bool Host { get; private set; }
        public static bool Enabled { get; private set; }
        public static bool HaveState { get; private set; }
        public static int State { get; private set; }
        public static int Seconds { get; private set; }
        public static float SecondsStamp { get; private set; }
        public static long NextStartUnix { get; private set; }
        public static int ArenaMap { get; private set; }
        public static int HallMap { get; private set; }

        /// <summary>เข้าร่วมได้หรือไม่ตามที่เซิร์ฟส่งมา — เหตุผลอยู่ใน WhyNot</summary>
        public static bool CanEnter { get; private set; }

        /// <summary>อยู่ในแมพแข่ง/ลานล็อบบี้ ตามที่เซิร์ฟส่งมา</summary>
        public static bool OnArena { get; private set; }
        public static bool OnHall { get; private set; }
        // อันดับ/คิล/ตายของเรา — มากับตารางอันดับ หรือแพ็กเก็ตอันดับอย่างเดียว
        public static int MyRank { get; private set; }

        public static int MyKills { get; private set; }

        public static int MyDeaths { get; private set; }

        /// <summary>ตัวคูณความเร็วระหว่าง safeTime ตามที่เซิร์ฟส่ง (นอกช่วง = 1)</summary>
        public static float SpeedScale
        {
            // safeUntilRealtime starts at 0, so the scale is 1 until a safe-time packet arrives.
            get { return Time.realtimeSinceStartup < safeUntilRealtime ? safeSpeed : 1f; }
        }

        /// <summary>เวลา safeTime ที่เหลือ (วิ)</summary>
        public static float SafeSecondsLeft
        {
            get { return Mathf.Max(0f, safeUntilRealtime - Time.realtimeSinceStartup); }
        }

        /// <summary>กำลังแข่ง (State == StateStart)</summary>
        public static bool InBattle => State == StateStart;

        /// <summary>เวลาแข่งที่เหลือ — เซิร์ฟส่งมาพร้อม state แล้วนับถอยหลังเองฝั่ง client</summary>
        public static float RemainNow
        {
            get
            {
                if (!InBattle) return 0f;
                // Example: Seconds=300 stamped at 100s realtime and read at 160s gives 240. The
                // result stops at 0 instead of going negative.
                return Mathf.Max(0f, Seconds - (Time.realtimeSinceStartup - SecondsStamp));
            }
        }

        public static event Action Changed;
        public static event Action<string> Noticed;

        /// <summary>
        /// Clears the per-map flags, the board and our own rank, then asks for a fresh state. Host,
        /// HaveState and State keep their old values until the reply arrives.
        /// </summary>
        public static void OnWorldAttached()
        {
            OnArena = OnHall = false;
            safeUntilRealtime = 0f;
            Board.Clear();
            MyRank = MyKills = MyDeaths = 0;
            RequestState();
        }

        public static void RequestState()
        {
            Send(MsgStateReq, Array.Empty<byte>());
        }

        public static void RequestRanking()
        {
            Send(MsgRankingReq, Array.Empty<byte>());
        }

        /// <summary>ขอออกจากแมพแข่ง — เซิร์ฟเวอร์เป็นคนเช็คเงื่อนไขเอง</summary>
        public static void RequestLeave()
        {
            Send(MsgLeaveReq, Array.Empty<byte>());
        }

        /// <summary>ขอเข้าแข่ง — ชาแนลนี้ไม่ใช่เจ้าภาพ: ย้ายไปชาแนลเจ้าภาพก่อน แล้วส่งคำขอเมื่อได้ state ใหม่</summary>
        public static void RequestGo()
        {
            // Before any state has arrived, HaveState is false and the go request is sent straight
            // to the current channel.
            if (HaveState && !Host)
            {
                PendingGo = 1;
                if (!RanChannelTransfer.Ask("cdm"))
                {
                    RanChatManager.PrintSystem(Tr.T("ย้ายไปชาแนลเจ้าภาพไม่ได้ในตอนนี้"));
                }
                return;
            }
            Send(MsgGoReq, Array.Empty<byte>());
        }

        static void Send(uint type, byte[] body)
        {
            // With no NetworkManager the message is dropped without notice.
            if (NetworkManager.Instance == null)
            {
                return;
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body));
        }

        /// <summary>
        /// Returns true when the message was consumed, and false so the caller can route it
        /// elsewhere. The request ids are not handled here.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch (msgType)
            {
                case MsgState: OnState(p); return true;
                case MsgNotice: OnNotice(p); return true;
                case MsgRanking: OnRanking(p); return true;
                case MsgMyRank: OnMyRank(p); return true;
                case MsgSafeTime: OnSafeTime(p); return true;
                case MsgLandInfo: OnLandInfo(p); return true;
                default: return false;
            }
        }

        // ชื่ออีเวนท์ตามที่เซิร์ฟส่งมา
        public static string Name { get; private set; } = "Club Death Match";

        // เหตุผลที่เข้าร่วมไม่ได้ ตามที่เซิร์ฟส่งมา
        public static string WhyNot { get; private set; } = string.Empty;

        public static int MinClubRank { get; private set; } = 4;

        /// <summary>ค่าตั้งต้น 8 จนกว่าเซิร์ฟจะส่งมา</summary>
        public static int MemberLimit { get; private set; } = 8;

        // รายการอันดับ — เรียงตามที่เซิร์ฟเวอร์ส่งมา
        public static readonly List<RankRow> Board = new List<RankRow>();

        public sealed class RankRow { public int Rank; public string Club = string.Empty; public int Kills; public int Deaths; }

        // safeTime — เซิร์ฟเวอร์เป็นคนจับเวลา เราแค่ลดความเร็วตัวเอง
        static float safeUntilRealtime;
        static float safeSpeed = 1f;

        // ขอเข้าแข่งค้างไว้ระหว่างย้ายไปชาแนลเจ้าภาพ — ส่ง GoReq เมื่อ state บอกว่าเป็นเจ้าภาพ
        public static int PendingGo;

        static void OnState(byte[] p)
        {
            // host(1)+เปิดใช้(1)+state(1)+เวลา(4)+unix(8) = 15 ตามด้วย name/map/can/reason
            if (p == null || p.Length < 15)
            {
                return;
            }

            // BitConverter reads in the machine's byte order, so the layout assumes the sender
            // used the same order, little-endian on usual platforms.
            int at = 0;
            Host = p[at++] != 0;
            Enabled = p[at++] != 0;
            State = p[at++];
            Seconds = BitConverter.ToInt32(p, at);
            at += 4;
            // The stamp is taken on receipt, so RemainNow counts down from this moment.
            SecondsStamp = Time.realtimeSinceStartup;
            NextStartUnix = BitConverter.ToInt64(p, at);
            at += 8;

            // If the name is truncated, ReadStr moves at to the end of the packet, and the length
            // check below then stops parsing.
            Name = ReadStr(p, at, out at);
            // A packet that ends after the name leaves the maps, CanEnter, WhyNot and the limits
            // at their previous values. HaveState is not set, no pending go is sent and Changed is
            // not raised.
            if (at + 8 > p.Length)
            {
                return;
            }
            ArenaMap = BitConverter.ToInt32(p, at);
            at += 4;
            HallMap = BitConverter.ToInt32(p, at);
            at += 4;

            // Optional trailing fields: each group is read only if its bytes are present, and
            // otherwise the earlier values (or the defaults 4 and 8) remain.
            if (at < p.Length)
            {
                CanEnter = p[at++] != 0;
                WhyNot = ReadStr(p, at, out at);
            }
            if (at + 8 <= p.Length)
            {
                MinClubRank = BitConverter.ToInt32(p, at);
                at += 4;
                MemberLimit = BitConverter.ToInt32(p, at);
                at += 4;
            }

            HaveState = true;

            // Second half of RequestGo: after the transfer lands on the host channel, its first
            // state packet sends GoReq once and clears the flag.
            if (PendingGo != 0 && Host)
            {
                PendingGo = 0;
                Send(MsgGoReq, Array.Empty<byte>());
            }

            Changed?.Invoke();
        }

        static void OnNotice(byte[] p)
        {
            // At least a flag byte and a 2-byte string length are needed.
            if (p == null || p.Length < 3)
            {
                return;
            }
            bool big = p[0] != 0;
            string text = ReadStr(p, 1, out _);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The translated text is what the HUD shows. Noticed subscribers receive the raw
            // server text.
            string shown = Tr.Server(text);

            if (big)
            {
                RanHudMobile.Instance?.ShowNotice(shown);
            }
            RanHudMobile.Instance?.AddChatLine(shown);
            Noticed?.Invoke(text);
        }

        static void OnRanking(byte[] p)
        {
            // 7 bytes = three u16 values (rank, kills, deaths) plus a count byte.
            if (p == null || p.Length < 7)
            {
                return;
            }

            int at = 0;
            MyRank = BitConverter.ToUInt16(p, at);
            at += 2;
            MyKills = BitConverter.ToUInt16(p, at);
            at += 2;
            MyDeaths = BitConverter.ToUInt16(p, at);
            at += 2;

            // The count is one byte, so at most 255 rows. The loop also stops when the bytes run
            // out, and a row missing its kills/deaths is dropped.
            int n = p[at++];
            // The board is cleared before parsing, so a truncated packet leaves only the rows that
            // were complete.
            Board.Clear();
            for (int i = 0; i < n && at + 2 <= p.Length; i++)
            {
                RankRow r = new RankRow();
                r.Rank = BitConverter.ToUInt16(p, at);
                at += 2;
                r.Club = ReadStr(p, at, out at);
                if (at + 4 > p.Length)
                {
                    break;
                }
                r.Kills = BitConverter.ToUInt16(p, at);
                at += 2;
                r.Deaths = BitConverter.ToUInt16(p, at);
                at += 2;
                Board.Add(r);
            }

            Changed?.Invoke();
        }

        /// <summary>อันดับของเราอย่างเดียว ไม่มีตารางทั้งก้อน</summary>
        static void OnMyRank(byte[] p)
        {
            if (p == null || p.Length < 6)
            {
                return;
            }
            MyRank = BitConverter.ToUInt16(p, 0);
            MyKills = BitConverter.ToUInt16(p, 2);
            MyDeaths = BitConverter.ToUInt16(p, 4);
            Changed?.Invoke();
        }

        static void OnSafeTime(byte[] p)
        {
            // cha+วินาที+speed = 4+4+4
            if (p == null || p.Length < 12)
            {
                return;
            }
            int cha = BitConverter.ToInt32(p, 0);
            float secs = BitConverter.ToSingle(p, 4);
            float scale = BitConverter.ToSingle(p, 8);
            // Safe time addressed to another character is ignored.
            if (cha != GameSession.ChaNum)
            {
                return;
            }
            safeUntilRealtime = Time.realtimeSinceStartup + secs;
            // The scale can only slow us down, e.g. 0 becomes 0.01 and 2.5 becomes 1. A
            // non-positive seconds value puts the end time at or before now, which has no effect.
            safeSpeed = Mathf.Clamp(scale, 0.01f, 1f);
            RanHudMobile.Instance?.AddChatLine(Tr.F("{0} {1:0} วินาที (เดินช้าลง โจมตี/ถูกโจมตีไม่ได้)", RanGameWord.Get("CDM_SAFE_TIME", 0), secs));
            Changed?.Invoke();
        }

        static void OnLandInfo(byte[] p)
        {
            if (p == null || p.Length < 2)
            {
                return;
            }
            // Each flag is a separate byte, and any non-zero value counts as true.
            OnArena = p[0] != 0;
            OnHall = p[1] != 0;
            // ออกจากลานแล้ว — ล้างอันดับ ไม่งั้นของเก่าค้าง
            if (!OnArena)
            {
                Board.Clear();
            }
            Changed?.Invoke();
        }

        /// <summary>ความยาว u2 + utf8 คืนที่ต่อ;ไม่พอ=ค่าว่าง</summary>
        static string ReadStr(byte[] p, int offset, out int next)
        {
            // Reads a u16 length followed by that many UTF-8 bytes, e.g. [3,0,a,b,c] at 0 gives
            // "abc" with next=5. If the length field or the body runs past the end, it returns ""
            // (with next set to the end of the packet when the body is short).
            next = offset;
            if (offset + 2 > p.Length)
            {
                return string.Empty;
            }
            int len = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + len;
            if (offset + 2 + len > p.Length)
            {
                next = p.Length;
                return string.Empty;
            }
            return Encoding.UTF8.GetString(p, offset + 2, len);
        }
    }

    /// <summary>ย้ายชาแนล — ไปชาแนลที่จัดกิจกรรม หรือเปลี่ยนชาแนลเอง</summary>
    public static class RanChannelTransfer
    {
        /// <summary>
        /// Message ids for transfer request/result and channel list request/reply.
        /// </summary>
        const uint MsgTransferReq = 9195;
        const uint MsgTransferResult = 9196;
        const uint MsgChannelListReq = 9197;
        const uint MsgChannelList = 9198;

        /// <summary>
        /// Result codes in the first int of a transfer result.
        /// </summary>
        const int TransferOk = 0;
        const int DenyStopped = 1;
        const int TransferRedirect = 2;
        const int DenyFull = 3;
        const int DenyMaintenance = 4;
        const int TransferPending = 5;

        /// <summary>
        /// The handler instance we are currently subscribed to. It is compared by reference so a
        /// replaced handler gets subscribed again.
        /// </summary>
        static RanUnityClient.Network.PacketHandler hooked;

        /// <summary>
        /// PacketHandler ถูกแทนใหม่ตอนข้ามฉาก (login→world) event ที่ผูกไว้หาย;
        /// ข้อความตอบมาทีหลังเลยไม่ถึง เช็คทุกครั้งก่อนส่ง
        /// </summary>
        public static void EnsureListening()
        {
            // Calling this repeatedly is harmless: it only re-subscribes when
            // PacketHandler.Instance has changed, and it unsubscribes from the old handler first.
            PacketHandler cur = PacketHandler.Instance;
            if (cur == null || cur == hooked)
            {
                return;
            }
            if (hooked != null)
            {
                hooked.OnPacketReceived -= OnPacket;
            }
            hooked = cur;
            cur.OnPacketReceived += OnPacket;
        }

        /// <summary>ขอย้ายไปชาแนลของ eventId (หรือ ch:N) — true ถ้าส่งคำขอแล้วหรือกำลังย้ายอยู่</summary>
        public static bool Ask(string eventId)
        {
            // Returns false when there is no id or no connection. While a transfer is already
            // pending it returns true without sending anything.
            if (string.IsNullOrEmpty(eventId)
                || NetworkManager.Instance == null
                || !NetworkManager.Instance.IsConnected)
            {
                return false;
            }
            if (GameSession.PendingTransfer != null)
            {
                return true;
            }
            EnsureListening();
            // Remembered so a result that carries no event id can still be matched to this
            // request.
            asked = eventId;
            byte[] id = System.Text.Encoding.UTF8.GetBytes(eventId);
            // Body is a u16 byte count followed by the UTF-8 bytes, e.g. "cdm" gives 5 bytes.
            byte[] req = new byte[2 + id.Length];
            BitConverter.GetBytes((ushort)id.Length).CopyTo(req, 0);
            id.CopyTo(req, 2);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgTransferReq, req));
            return true;
        }

        static string asked = string.Empty;

        static void OnPacket(uint msgType, byte[] p)
        {
            if (msgType == MsgChannelList && p != null)
            {
                // Layout: int count, then per channel int number, pk byte, int online, int max,
                // string name and the optional current and maintenance bytes. Missing bytes read
                // as 0, false or "".
                int cur = 0;
                int count = ReadInt(p, ref cur);
                List<ChannelInfo> list = new List<ChannelInfo>();
                for (int i = 0; i < count && cur < p.Length; i++)
                {
                    ChannelInfo c = new ChannelInfo();
                    c.No = ReadInt(p, ref cur);
                    c.Pk = cur < p.Length && p[cur++] != 0;
                    c.Online = ReadInt(p, ref cur);
                    c.Max = ReadInt(p, ref cur);
                    c.Name = ReadStr(p, ref cur);
                    // ช่องท้าย — แพ็กเก็ตรุ่นเก่าไม่มี อ่านเท่าที่มี
                    c.Current = cur < p.Length && p[cur++] != 0;
                    c.Maintenance = cur < p.Length && p[cur++] != 0;
                    list.Add(c);
                }
                // The callback is taken and cleared before it is invoked, so one request gets at
                // most one answer, and a callback that calls RequestList again registers a fresh
                // one.
                Action<List<ChannelInfo>> cb = listCallback;
                listCallback = null;
                cb?.Invoke(list);
                return;
            }

            if (msgType != MsgTransferResult || p == null || p.Length < 4)
            {
                return;
            }
            // Layout: int reason, string host, int port, int channel, pk byte, string name, string
            // event id. Later fields may be missing.
            int at = 0;
            int reason = ReadInt(p, ref at);

            string host = ReadStr(p, ref at);
            int port = ReadInt(p, ref at);
            int channel = ReadInt(p, ref at);
            byte pk = at < p.Length ? p[at++] : (byte)0;
            string name = ReadStr(p, ref at);
            string ev = ReadStr(p, ref at);
            if (string.IsNullOrEmpty(ev))
            {
                ev = asked;
            }

            switch (reason)
            {
                case TransferOk:
                    // เปลี่ยนชาแนลเฉยๆ ไม่ต้องกดกิจกรรม
                    if (IsSwitch(ev))
                    {
                        break;
                    }
                    // ชาแนลนี้จัดกิจกรรมอยู่แล้ว — กดเข้ากิจกรรมทันที
                    RanEventWindow.RunAction(ev, quiet: false);
                    return;
                case DenyStopped:
                    RanChatManager.PrintSystem(IsSwitch(ev)
                        ? Tr.T("ชาแนลนี้ปิดอยู่ กรุณาเลือกชาแนลอื่น")
                        : Tr.T("ยังไม่มีชาแนลที่จัดกิจกรรม (ตั้งค่า eventHost ในหน้าแอดมิน /servers)"));
                    break;
                case DenyFull:
                    RanChatManager.PrintSystem(Tr.F("ชาแนล {0} เต็มแล้ว กรุณาเลือกชาแนลอื่น", channel));
                    RanHudMobile.Instance?.ShowNotice(Tr.F("ชาแนล {0} เต็มแล้ว", channel));
                    break;
                case DenyMaintenance:
                    RanChatManager.PrintSystem(Tr.F("ชาแนล {0} ปิดปรับปรุงอยู่ กรุณาเลือกชาแนลอื่น", channel));
                    RanHudMobile.Instance?.ShowNotice(Tr.F("ชาแนล {0} ปิดปรับปรุงอยู่", channel));
                    break;
                // Only a redirect with a host and a positive port starts the
                // disconnect-and-reconnect path.
                case TransferRedirect:
                    if (string.IsNullOrEmpty(host) || port <= 0)
                    {
                        RanChatManager.PrintSystem(Tr.T("ย้ายชาแนลไม่สำเร็จ กรุณาลองใหม่"));
                        break;
                    }
                    Watcher.Ensure().Go(host, port, channel, pk != 0, name, ev);
                    break;
                // The transfer is still pending, so nothing is shown and a later result is
                // expected.
                case TransferPending:
                    break;
                default:
                    RanChatManager.PrintSystem(Tr.T("ย้ายชาแนลไม่สำเร็จ กรุณาลองใหม่"));
                    break;
            }
        }

        /// <summary>
        /// When fewer than 4 bytes are left it returns 0 and moves at to the end, so every later
        /// read in the same packet also yields empty values.
        /// </summary>
        static int ReadInt(byte[] p, ref int at)
        {
            if (at + 4 > p.Length)
            {
                at = p.Length;
                return 0;
            }
            int v = BitConverter.ToInt32(p, at);
            at += 4;
            return v;
        }

        /// <summary>
        /// A zero length consumes the two length bytes and returns "". When the body is truncated,
        /// at has moved past the length field but not to the end.
        /// </summary>
        static string ReadStr(byte[] p, ref int at)
        {
            if (at + 2 > p.Length)
            {
                return string.Empty;
            }
            int len = BitConverter.ToUInt16(p, at);
            at += 2;
            if (len == 0 || at + len > p.Length)
            {
                return string.Empty;
            }
            string s = System.Text.Encoding.UTF8.GetString(p, at, len);
            at += len;
            return s;
        }

        public sealed class ChannelInfo
        {
            public int No;
            public bool Pk;
            public int Online;
            public int Max;
            public string Name = "";

            /// <summary>ช่องปัจจุบันของเรา</summary>
            public bool Current;

            /// <summary>ปิดปรับปรุง — ย้ายเข้าไม่ได้ ลิสต์ยังโชว์ให้เห็น ฝั่ง server เป็นคน enforce</summary>
            public bool Maintenance;

            /// <summary>
            /// Max of 0 or less never counts as full. Example: 50 online with Max 50 is full.
            /// </summary>
            public bool Full => Max > 0 && Online >= Max;
        }

        // รอรายการชาแนล — เรียกครั้งเดียวแล้วล้าง
        static Action<List<ChannelInfo>> listCallback;

        /// <summary>
        /// ขอรายชื่อชาแนล — ตอบกลับทาง onList ครั้งเดียว; false ถ้ายังไม่ได้เชื่อมต่อ
        /// </summary>
        public static bool RequestList(Action<List<ChannelInfo>> onList)
        {
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected)
            {
                return false;
            }
            EnsureListening();
            listCallback = onList;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgChannelListReq, new byte[0]));
            return true;
        }

        /// <summary>
        /// ย้ายไปชาแนล — ขอโอนด้วย eventId=ch:N ผ่าน server; ชาแนลเดิม = false
        /// </summary>
        public static bool SwitchTo(int channelNo)
        {
            // The current channel returns false with nothing sent. Otherwise, e.g. channel 3
            // becomes the event id "ch:3".
            if (channelNo == GameSession.ChannelNo)
            {
                return false;
            }
            return Ask("ch:" + channelNo);
        }

        /// <summary>
        /// "ch:" ids mark plain channel switches, as opposed to event ids.
        /// </summary>
        static bool IsSwitch(string id)
        {
            return !string.IsNullOrEmpty(id) && id.StartsWith("ch:", StringComparison.Ordinal);
        }

        /// <summary>ย้ายไปเซิร์ฟชาแนลอื่น แล้วรอเข้าโลกใหม่ จากนั้นกดเข้ากิจกรรมที่ค้างไว้</summary>
        sealed class Watcher : MonoBehaviour
        {
            /// <summary>
            /// One instance is kept across scenes. Ensure creates it on first use.
            /// </summary>
            static Watcher instance;

            /// <summary>สร้างครั้งเดียว อยู่ข้ามฉาก</summary>
            public static Watcher Ensure()
            {
                if (instance != null)
                {
                    return instance;
                }
                GameObject go = new GameObject("ChannelTransfer");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Watcher>();
                return instance;
            }

            /// <summary>
            /// Below zero means the post-arrival event attempt is not armed yet.
            /// </summary>
            float armedAt = -1f;

            public void Go(string host, int port, int channel, bool pk, string name, string eventId)
            {
                // A second redirect while one is in progress is ignored.
                if (GameSession.PendingTransfer != null)
                {
                    // กำลังย้ายอยู่แล้ว
                    return;
                }
                GameSession.PendingTransfer = new GameSession.ChannelTransfer
                {
                    Host = host,
                    Port = port,
                    ChannelNo = channel,
                    Pk = pk,
                    Name = name,
                    WorldGroup = GameSession.WorldGroup,
                    ChaNum = GameSession.ChaNum,
                    EventId = eventId,
                };
                // The event id, or "ch:N", is what Update resumes after the new world loads.
                GameSession.PendingEventAction = eventId;
                pendingSince = Time.unscaledTime;
                armedAt = -1f;
                string why = eventId == "xwar"
                    ? Tr.T("กำลังเข้าสู่ไฟฟ้าข้ามเซิร์ฟ...")
                    : eventId == "xwarhome"
                        ? Tr.T("กำลังพากลับเซิร์ฟของคุณ...")
                        : eventId == "xwarfail"
                            ? Tr.T("กำลังพากลับชาแนลเดิม...")
                            : IsSwitch(eventId)
                                ? Tr.F("กำลังย้ายไปชาแนล {0}...", channel)
                                : Tr.F("กำลังย้ายไปชาแนล {0} เพื่อเข้าร่วมกิจกรรม...", channel);
                RanChatManager.PrintSystem(why);
                // ม่านโหลดขึ้นก่อน แล้วค่อยตัดการเชื่อมต่อในเฟรมถัดไป
                RanLoadingScreen.Hold(why);
                // The coroutine waits one frame so the loading screen is up before the connection
                // drops.
                StartCoroutine(LeaveNextFrame());
            }

            IEnumerator LeaveNextFrame()
            {
                yield return null;
                GameSession.ChannelTransfer transfer = GameSession.PendingTransfer;
                if (transfer == null)
                {
                    yield break;
                }
                if (NetworkManager.Instance != null && NetworkManager.Instance.IsConnected)
                {
                    // RanConnectionWatch is told about the disconnect before it happens.
                    RanUnityClient.Network.RanConnectionWatch.ExpectDisconnect();
                    NetworkManager.Instance.Disconnect();
                }
                WorldSceneBuilder.Teardown();
                LoginSceneBuilder.BuildLoginUI(false);
                LoginUIController lc = LoginUIController.Instance;
                if (lc != null)
                {
                    lc.BeginChannelTransfer(transfer);
                }
                else
                {
                    // Without a login controller the transfer is abandoned. The state is cleared
                    // and the loading screen released so Update stops waiting.
                    GameSession.PendingTransfer = null;
                    GameSession.PendingEventAction = null;
                    RanLoadingScreen.Release();
                }
            }

            /// <summary>เวลากดกิจกรรมซ้ำครั้งถัดไป</summary>
            float retryAt;

            /// <summary>เริ่มย้ายเมื่อไร — ค้างเกิน PendingTimeoutSec ถือว่าล้มเหลว</summary>
            float pendingSince;

            /// <summary>
            /// Runs every frame while an event action is pending. It times out, waits for the
            /// transfer to be taken and the world to fill, finishes a plain switch, or arms and
            /// retries the event action.
            /// </summary>
            void Update()
            {
                string ev = GameSession.PendingEventAction;
                if (string.IsNullOrEmpty(ev))
                {
                    armedAt = -1f;
                    return;
                }
                // 120 seconds after Go the attempt is abandoned, even if the transfer is still
                // set.
                if (Time.unscaledTime - pendingSince > PendingTimeoutSec)
                {
                    GameSession.PendingEventAction = null;
                    GameSession.PendingTransfer = null;
                    RanLoadingScreen.Release();
                    return;
                }
                // Nothing happens while PendingTransfer is still set.
                if (GameSession.PendingTransfer != null)
                {
                    return;
                }
                WorldNet net = WorldNet.Instance;
                // รอให้ตัวละครและมอนในแมพมาครบก่อน ไม่งั้นกดกิจกรรมไม่ติด
                if (!GameSession.HasCharacter || net == null || net.MobCount <= 0 || !net.SpawnQueueDrained)
                {
                    armedAt = -1f;
                    return;
                }
                // เปลี่ยนชาแนลเฉยๆ ไม่ต้องกดกิจกรรม
                if (IsSwitch(ev))
                {
                    GameSession.PendingEventAction = null;
                    RanChatManager.PrintSystem(Tr.F("ย้ายมาชาแนล {0} แล้ว", GameSession.ChannelNo));
                    RanFriendClient.TryResumeWarp();
                    return;
                }
                // The first ready frame only arms the timer. The first attempt comes 1.5s later.
                if (armedAt < 0f)
                {
                    armedAt = Time.unscaledTime;
                    retryAt = armedAt + 1.5f;
                    return;
                }
                if (Time.unscaledTime < retryAt)
                {
                    return;
                }
                // Retries every 0.75s, quietly for the first 6s after arming. Example: armed at
                // t=10, quiet tries run at 11.5, 12.25, … 15.25, and the try at 16.0 is shown and
                // is the last, unless an earlier one returned true.
                retryAt = Time.unscaledTime + 0.75f;
                bool shown = RanEventWindow.RunAction(ev, quiet: Time.unscaledTime - armedAt < PendingRetryWindowSec);
                if (shown || Time.unscaledTime - armedAt >= PendingRetryWindowSec)
                {
                    GameSession.PendingEventAction = null;
                }
            }

            const float PendingTimeoutSec = 120f;

            const float PendingRetryWindowSec = 6f;
        }
    }
}
