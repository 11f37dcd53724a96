using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Club War client: room state, certification, commission and land info
    /// pushed by the server. The commission talk action (ACTIONTYPE 10 with
    /// result 0) opens the tax window; the server only hands over the room and
    /// map handle lists.
    /// </summary>
    public static class RanClubWarClient
    {
        /// <summary>
        /// Message ids for club war packets. Handle dispatches only the pushed ones: state, notice,
        /// certify answer, commission answer, certify status and land info.
        /// </summary>
        public const uint MsgState = 9940;
        public const uint MsgStateReq = 9941;
        public const uint MsgNotice = 9942;
        public const uint MsgCertifyFb = 9943;
        public const uint MsgCertifyReq = 9944;
        public const uint MsgCommissionReq = 9945;
        public const uint MsgCommissionFb = 9946;
        public const uint MsgLandInfo = 9947;
        public const uint MsgGoReq = 9948;
        public const uint MsgKillRank = 9996;

        /// <summary>
        /// Upper bound on the commission percentage, checked by RequestCommission before sending. A
        /// rate of 10 leaves the seller 90% in ApplySellTax.
        /// </summary>
        public const float MaxCommission = 10f; // GLCONST_GUIDANCE_FIGHT_MAX_COMM
        public const int EmCommission = 10;     // EMACTION_COMMISSION
        public const float CertifyReach = 2000f;

        // EMCD_CERTIFY_FB.
        public const int CdFail = 0, CdOk = 1, CdBadNpc = 2, CdNotMaster = 3,
            CdAlreadyCertify = 4, CdOtherCertifying = 5, CdAlreadyGuid = 6,
            CdNotTime = 7, CdDistance = 8, CdNotItem = 9, CdNotCondition = 10,
            CdAlready = 11, CdHaveGuidClub = 12, CdIngTimeout = 13,
            CdIngDistance = 14, CdIngDie = 15, CdComplete = 16;

        // EMCOMMSION_FB.
        public const int CmFail = 0, CmOk = 1, CmRange = 2, CmNotClub = 3,
            CmAlready = 4, CmBattle = 5;
        public const uint MsgCertifyStatus = 9949;

        /// <summary>Whether this channel hosts the club war (from the state message).</summary>
        public static bool Host { get; private set; }
        public static bool AnyBattle { get; private set; }
        public static bool HaveState { get; private set; }

        /// <summary>
        /// One room as decoded from the state message. Every state push replaces all rooms with new
        /// objects, so a Room held across pushes goes stale.
        /// </summary>
        public sealed class Room
        {
            public int Id;
            public string Name = string.Empty;
            public int ClubMap, HallMap;          // mcrow uiMap_ClubMap/uiMap_ClubStadium
            public int OwnerClub;
            public string OwnerName = string.Empty;
            public float Commission;
            public bool Battle;
            public int RemainSec;
            public float RemainStamp;             // Time.realtimeSinceStartup when RemainSec was measured
            public long NextStartUnix;
            public bool Pending;                  // set for the whole certification (EM_CD_REQ_CLEAR)
            public float PendingRate;
            public int OwnerMarkVer;              // owner-club mark version (shown on the banner)

            // Interpolate between pushes so the label ticks every second.
            public float RemainNow => Battle
                ? Mathf.Max(0f, RemainSec - (Time.realtimeSinceStartup - RemainStamp))
                : 0f;
            /// <summary>
            /// Refilled from the per-room tail block of the state message. It stays empty when the
            /// body ends before that block.
            /// </summary>
            public readonly List<int> TaxMaps = new List<int>(); // maps where sell tax applies (CdmIsTaxMap)
        }

        /// <summary>Rooms from the last state message.</summary>
        public static readonly List<Room> Rooms = new List<Room>();
        /// <summary>
        /// Linear search. Returns null for an id not in the last state, including 0.
        /// </summary>
        public static Room RoomById(int id) => Rooms.Find(r => r.Id == id);

        /// <summary>The room the current land belongs to, or null.</summary>
        public static Room LandRoom => LandRoomId != 0 ? RoomById(LandRoomId) : null;

        /// <summary>The room owned by the player's club, or null.</summary>
        public static Room MyClubRoom => RanClubClient.InClub
            ? Rooms.Find(r => r.OwnerClub == RanClubClient.ClubId)
            : null;

        // ---- Land info: the field server's answer about the current map ----
        public static event Action Changed;
        /// <summary>
        /// 0 means the current land is not a club map; LandRoom then yields null without a lookup.
        /// </summary>
        public static int LandRoomId { get; private set; }
        public static bool LandIsClubMap { get; private set; }
        public static bool LandIsHall { get; private set; }
        public static bool LandBattle { get; private set; }
        public static float LandCommission { get; private set; }
        public static int LandOwnerClub { get; private set; }
        public static string LandOwnerName { get; private set; } = string.Empty;
        public static int LandOwnerMarkVer { get; private set; }
        // PvP map flags; unknown when the land info body is too short to carry them.
        public static bool LandPvpKnown { get; private set; }
        public static bool LandPvpTyranny { get; private set; }
        public static bool LandPvpSchoolWars { get; private set; }
        public static bool LandPvpCtf { get; private set; }
        // Mini-PvP map flags, valid only for LandMapId (see LandFlagsFor).
        public static bool LandPrisanexKnown { get; private set; }
        public static bool LandCdmBattle { get; private set; }
        public static bool LandCdmLobby { get; private set; }
        public static bool LandPbgBattle { get; private set; }
        public static bool LandPbgLobby { get; private set; }
        public static bool LandWoe { get; private set; }
        /// <summary>
        /// Returns false after a map change until fresh land info arrives, because LandMapId is
        /// stamped from GameSession.MapId on receipt.
        /// </summary>
        public static bool LandFlagsFor(int mapId) =>
            LandPrisanexKnown && LandMapId == mapId;
        // Gaea id and position of the land's guardian object, from land info.
        public static int ComputerGaea { get; private set; }
        public static Vector3 ComputerPos { get; private set; }
        /// <summary>
        /// -1 so that LandFlagsFor matches no map before the first land info.
        /// </summary>
        public static int LandMapId { get; private set; } = -1;

        /// <summary>Earliest announced next start over all rooms, 0 when none.</summary>
        public static long NextStartUnix()
        {
            // 0 doubles as "none", so rooms with no positive start are skipped. For example,
            // starts of 0, 500 and 300 give 300.
            long best = 0;
            foreach (Room r in Rooms)
                if (r.NextStartUnix > 0 && (best == 0 || r.NextStartUnix < best))
                    best = r.NextStartUnix;
            return best;
        }

        /// <summary>Call on attaching to a world: clears the channel and land
        /// state, then asks for the room state.</summary>
        public static void OnWorldAttached()
        {
            Channelling = false; ChannelSecondsLeft = 0f; // EM_CD_REQ_ING_CLEAR
            // Cleared before the state request, so nothing from the previous world's land shows
            // until new land info arrives.
            LandRoomId = 0; LandBattle = LandIsHall = LandIsClubMap = false;
            LandWoe = LandPbgLobby = LandPbgBattle = LandCdmLobby = LandCdmBattle =
                LandPrisanexKnown = false;
            LandMapId = -1; LandCommission = 0f; LandOwnerClub = 0;
            LandOwnerName = string.Empty; LandOwnerMarkVer = 0;
            ComputerGaea = 0; ComputerPos = Vector3.zero;
            // Subscribes once however many worlds are attached, so one talk action opens the tax
            // window once.
            EnsureListening();
            RequestState();
        }

        private static bool listening;
        private static void EnsureListening()
        {
            if (listening) return;
            listening = true;
            RanQuestState.ActionReceived += OnTalkAction;
        }

        /// <summary>
        /// The commission talk action (OptionNo == EMACTION_COMMISSION with
        /// result 0) opens the tax window.
        /// </summary>
        private static void OnTalkAction(int gaeaId, int sub, int result)
        {
            // Any other talk action, or a non-zero result, is ignored.
            if (sub != EmCommission || result != 0) return;
            RanUnityClient.UI.Hud.RanClubWarTaxWindow.Open();
        }

        // ---- Certification channel ----
        // Starts on a successful certify answer and counts down locally.
        public static bool Channelling { get; private set; }
        public static float ChannelSecondsLeft { get; private set; }
        public static float ChannelTotalSeconds { get; private set; } = 60f;
        public static int ChannelRoomId { get; private set; }

        /// <summary>Live per-player certification announcement.</summary>
        public static int CertifyStatusRoom { get; private set; }
        public static string CertifyStatusName { get; private set; } = string.Empty;
        public static string CertifyStatusClub { get; private set; } = string.Empty;
        public static float CertifyStatusLeft { get; private set; }
        public static int CertifyStatusTotal { get; private set; } = 60;

        /// <summary>
        /// Counts both timers down by the frame delta and clamps them at zero. Channelling is not
        /// cleared at zero; only a certify answer, land info off a club map or OnWorldAttached ends
        /// it.
        /// </summary>
        public static void Tick(float dt)
        {
            if (CertifyStatusLeft > 0f)
                CertifyStatusLeft = Mathf.Max(0f, CertifyStatusLeft - dt);
            if (!Channelling) return;
            ChannelSecondsLeft = Mathf.Max(0f, ChannelSecondsLeft - dt);
        }

        public static void RequestState() => Send(MsgStateReq, Array.Empty<byte>());

        /// <summary>After the contract window confirms — the request itself is the start.</summary>
        public static void RequestCertify(int npcGaeaId)
        {
            // 0 means no NPC. A request while channelling is dropped, so only one certification
            // runs at a time.
            if (npcGaeaId == 0 || Channelling) return;
            // The body is the 4-byte gaea id in the platform's byte order.
            Send(MsgCertifyReq, BitConverter.GetBytes(npcGaeaId));
        }

        /// <summary>
        /// NET_MSG_GUIDANCE_COMMISSION_CF, 4-byte float body. The rate must lie
        /// within 0..MaxCommission.
        /// </summary>
        public static void RequestCommission(float rate)
        {
            // An out-of-range rate is refused locally with the same text as the server's range
            // answer, and nothing is sent.
            if (rate < 0f || rate > MaxCommission)
            {
                RanChatManager.PrintSystem(RanGameText.Get("EMGUIDCOMMISSION_FB_RANGE"));
                return;
            }
            Send(MsgCommissionReq, BitConverter.GetBytes(rate));
        }

        // Joining a room happens on the host channel.
        public static void RequestGo(int roomId)
        {
            if (roomId == 0) return;
            // Off the host channel, ask for a transfer first; the join is sent
            // once the state arrives there.
            if (HaveState && !Host)
            {
                // Kept even when the transfer ask fails. OnState sends it on the next state that
                // shows the host channel.
                PendingGoRoom = roomId;
                if (!RanChannelTransfer.Ask("clubwar_eroom"))
                    RanChatManager.PrintSystem(Tr.T("ย้ายไปชาแนลเจ้าภาพไม่ได้ในตอนนี้"));
                return;
            }
            Send(MsgGoReq, BitConverter.GetBytes(roomId));
        }

        /// <summary>Sends a club war packet through the network manager, when there is one.</summary>
        private static void Send(uint type, byte[] body)
        {
            // Without a network manager the packet is dropped.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body));
        }

        /// <summary>Returns true when handled.</summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            // Returning false lets the caller offer the message to other handlers.
            switch (msgType)
            {
                case MsgState: OnState(p); return true;
                case MsgNotice: OnNotice(p); return true;
                case MsgCertifyFb: OnCertifyFb(p); return true;
                case MsgCommissionFb: OnCommissionFb(p); return true;
                case MsgCertifyStatus: OnCertifyStatus(p); return true;
                case MsgLandInfo: OnLandInfo(p); return true;
                default: return false;
            }
        }

        /// <summary>Applies a room's seconds-to-siege pushed by the server.</summary>
        public static void ApplyRemain(int roomId, int seconds, bool battle)
        {
            // Pushes for rooms not in the last state are ignored. Negative seconds clamp to 0, and
            // the new stamp restarts RemainNow from this value.
            Room r = RoomById(roomId);
            if (r == null) return;
            r.Battle = battle;
            r.RemainSec = Mathf.Max(0, seconds);
            r.RemainStamp = Time.realtimeSinceStartup;
            Changed?.Invoke();
        }

        // ---- NET_MSG_CLUBWAR_STATE (payload, no flags word) ----
        private static void OnState(byte[] p)
        {
            // Header: host byte, any-battle byte, room count byte (so at most 255 rooms). Bodies
            // under 3 bytes leave the previous state untouched.
            if (p == null || p.Length < 3) return;
            int o = 0;
            Host = p[o++] != 0;
            AnyBattle = p[o++] != 0;
            int n = p[o++];
            // Cleared only after the header check, so a truncated body leaves just the rooms
            // decoded before the cut.
            Rooms.Clear();
            for (int i = 0; i < n && o < p.Length; i++)
            {
                Room r = new Room();
                r.Id = BitConverter.ToInt32(p, o); o += 4;
                r.Name = Tr.Server(ReadStr(p, o, out o)); // server-sent name
                if (o + 8 > p.Length) break;
                r.ClubMap = BitConverter.ToInt32(p, o); o += 4;
                r.HallMap = BitConverter.ToInt32(p, o); o += 4;
                r.OwnerClub = BitConverter.ToInt32(p, o); o += 4;
                r.OwnerName = ReadStr(p, o, out o);
                // The tail is 4 commission + 1 battle + 4 remaining + 8 next start + 1 pending + 4
                // pending rate = 22 bytes. Breaking here drops the half-read room, since Add comes
                // last.
                if (o + 4 + 1 + 4 + 8 + 1 + 4 > p.Length) break; // fixed tail width
                r.Commission = BitConverter.ToSingle(p, o); o += 4;
                r.Battle = p[o++] != 0;
                r.RemainSec = BitConverter.ToInt32(p, o); o += 4;
                r.RemainStamp = Time.realtimeSinceStartup;
                r.NextStartUnix = BitConverter.ToInt64(p, o); o += 8;
                r.Pending = p[o++] != 0;
                r.PendingRate = BitConverter.ToSingle(p, o); o += 4;
                Rooms.Add(r);
            }
            // Mark version and tax map tail, one block per room.
            for (int i = 0; i < Rooms.Count; i++)
            {
                // Each block is a 4-byte mark version, a 1-byte tax map count and that many 4-byte
                // map ids, in room order. Stopping early leaves later rooms at mark version 0 with
                // no tax maps.
                if (o + 5 > p.Length) break;
                Room r = Rooms[i];
                int markVer = BitConverter.ToInt32(p, o); o += 4;
                int nTax = p[o++];
                r.TaxMaps.Clear();
                // A count larger than the remaining bytes stops at the body end.
                for (int t = 0; t < nTax && o + 4 <= p.Length; t++, o += 4)
                    r.TaxMaps.Add(BitConverter.ToInt32(p, o));
                r.OwnerMarkVer = markVer;
                RanClubClient.NoteMarkVersion(r.OwnerClub, markVer);
            }
            // Set before the deferred join, so later RequestGo calls see the channel known.
            HaveState = true;
            // The join deferred by RequestGo goes out once, on the first state that shows the host
            // channel.
            if (PendingGoRoom != 0 && Host)
            {
                int go = PendingGoRoom;
                PendingGoRoom = 0;
                Send(MsgGoReq, BitConverter.GetBytes(go));
            }
            Changed?.Invoke();
        }

        // ---- NET_MSG_CDM_NOTICE_FB ----
        // [0]=ShowCenter, [1..2]=string length, [3..]=text. ShowCenter pops the
        // center notice; the text always goes to chat.
        public static event Action<string> Noticed;

        /// <summary>Room to join once the state shows this is the host channel.</summary>
        public static int PendingGoRoom;
        private static void OnNotice(byte[] p)
        {
            // Byte 0 is the center flag; the text starts at offset 1 with a 2-byte length. Empty
            // text shows nothing and raises no event.
            if (p == null || p.Length < 3) return;
            bool center = p[0] != 0;
            string text = Tr.Server(ReadStr(p, 1, out _)); // server-sent body
            if (string.IsNullOrEmpty(text)) return;
            if (center) RanHudMobile.Instance?.ShowNotice(text);
            RanHudMobile.Instance?.AddChatLine(text);
            Noticed?.Invoke(text);
        }

        // ---- EMCD_CERTIFY_FB ----
        private static void OnCertifyFb(byte[] p)
        {
            // The body is result, room id and total seconds, 4 bytes each.
            if (p == null || p.Length < 12) return;
            int res = BitConverter.ToInt32(p, 0);
            int roomId = BitConverter.ToInt32(p, 4);
            int totalSeconds = BitConverter.ToInt32(p, 8);
            string key = res switch
            {
                CdFail => "EMCDCERTIFY_FAIL",
                CdOk => "EMCDCERTIFY_OK",
                CdBadNpc => "EMCDCERTIFY_BADNPC",
                CdNotMaster => "EMCDCERTIFY_NOTMASTER",
                CdAlreadyCertify => "EMCDCERTIFY_AREADYCERTIFY",
                CdOtherCertifying => "EMCDCERTIFY_OTHERCERTIFING",
                CdAlreadyGuid => "EMCDCERTIFY_AREADYGUID",
                CdNotTime => "EMCDCERTIFY_NOTTIME",
                CdDistance => "EMCDCERTIFY_DISTANCE",
                CdNotItem => "EMCDCERTIFY_NOTITEM",
                CdNotCondition => "EMCDCERTIFY_NOTCONDITION",
                CdAlready => "EMCDCERTIFY_AREADY",
                CdHaveGuidClub => "EMCDCERTIFY_HAVEGUIDCLUB",
                CdIngTimeout => "EMCDCERTIFY_ING_TIMEOUT",
                CdIngDistance => "EMCDCERTIFY_ING_DISTANCE",
                CdIngDie => "EMCDCERTIFY_ING_DIE",
                CdComplete => "EMCDCERTIFY_COMPLETE",
                _ => null,
            };
            // An unknown result code falls back to a text carrying the raw number.
            string text = key != null ? RanGameText.Get(key) : $"Club War certify {res}";
            // Success-like answers go to the center notice and chat; all others go only to system
            // chat.
            if (res == CdOk || res == CdComplete || res == CdAlreadyCertify)
            {
                RanHudMobile.Instance?.ShowNotice(text);
                RanHudMobile.Instance?.AddChatLine(text);
            }
            else RanChatManager.PrintSystem(text);

            // A successful join starts the channel; a failure, an interruption
            // or completion ends it.
            if (res == CdOk)
            {
                Channelling = true;
                // A non-positive duration falls back to 60 seconds. ChannelTotalSeconds keeps the
                // starting value while ChannelSecondsLeft counts down; for a 45-second answer,
                // both start at 45.
                ChannelSecondsLeft = totalSeconds > 0 ? totalSeconds : 60f;
                ChannelTotalSeconds = ChannelSecondsLeft;
                ChannelRoomId = roomId;
            }
            else if (res == CdFail || (res >= CdIngTimeout && res <= CdComplete))
            {
                Channelling = false; ChannelSecondsLeft = 0f;
            }
            Changed?.Invoke();
        }

        // ---- EMCOMMSION_FB ----
        private static void OnCommissionFb(byte[] p)
        {
            // The body is the 4-byte result, then the rate as a 4-byte float.
            if (p == null || p.Length < 8) return;
            int res = BitConverter.ToInt32(p, 0);
            float rate = BitConverter.ToSingle(p, 4);
            string text = res switch
            {
                CmOk => RanGameText.Get("EMGUIDCOMMISSION_FB_OK").Replace("%2.2f%%", $"{rate:0.00}%"),
                CmRange => RanGameText.Get("EMGUIDCOMMISSION_FB_RANGE"),
                CmNotClub => RanGameText.Get("EMGUIDCOMMISSION_FB_NOTCLUB"),
                CmAlready => RanGameText.Get("EMGUIDCOMMISSION_FB_ALREADY"),
                CmBattle => RanGameText.Get("EMGUIDCOMMISSION_FB_BATTLE"),
                _ => RanGameText.Get("EMGUIDCOMMISSION_FB_FAIL"),
            };
            if (res == CmOk) { RanHudMobile.Instance?.ShowNotice(text); RanHudMobile.Instance?.AddChatLine(text); }
            else RanChatManager.PrintSystem(text);
            Changed?.Invoke();
        }

        // ---- NET_MSG_CERTIFY_STATUS ----
        // Payload: room, player, club, remaining seconds, total seconds.
        private static void OnCertifyStatus(byte[] p)
        {
            // Strings cut off by the body end read as empty. Negative remaining seconds clamp to
            // 0, and a non-positive total becomes 60.
            if (p == null || p.Length < 4) return;
            int o = 0;
            int roomId = BitConverter.ToInt32(p, o); o += 4;
            string player = ReadStr(p, o, out o);
            string club = ReadStr(p, o, out o);
            if (o + 8 > p.Length) return;
            int left = BitConverter.ToInt32(p, o); o += 4;
            int total = BitConverter.ToInt32(p, o);
            CertifyStatusRoom = roomId;
            CertifyStatusName = player ?? string.Empty;
            CertifyStatusClub = club ?? string.Empty;
            CertifyStatusTotal = total > 0 ? total : 60;
            CertifyStatusLeft = Mathf.Max(0, left);
        }


        // ---- NET_MSG_LAND_INFO ----
        // The room id is 0 outside a club map; commission/owner fields are 0/0/""
        // off a club map or with no owner.
        private static void OnLandInfo(byte[] p)
        {
            // Each truncation check returns early. Fields already read from this body are applied,
            // and later fields keep their previous values.
            if (p == null || p.Length < 4) return;
            int o = 0;
            LandRoomId = BitConverter.ToInt32(p, o); o += 4;
            if (o + 2 > p.Length) return;
            LandIsClubMap = p[o++] != 0;
            LandIsHall = p[o++] != 0;
            if (o + 8 > p.Length) return;
            LandCommission = BitConverter.ToSingle(p, o); o += 4;
            LandOwnerClub = BitConverter.ToInt32(p, o); o += 4;
            LandOwnerName = ReadStr(p, o, out o);
            if (o + 1 + 4 + 12 > p.Length) return; // battle + computer gaea + xyz
            LandBattle = p[o++] != 0;
            ComputerGaea = BitConverter.ToInt32(p, o); o += 4;
            float cx = BitConverter.ToSingle(p, o); o += 4;
            float cy = BitConverter.ToSingle(p, o); o += 4;
            float cz = BitConverter.ToSingle(p, o); o += 4;
            ComputerPos = new Vector3(cx, cy, cz);
            // A missing mark version reads as 0, but o still advances by 4, so the PvP check below
            // also fails for such a body.
            LandOwnerMarkVer = o + 4 <= p.Length ? BitConverter.ToInt32(p, o) : 0; o += 4;
            // Shorter bodies stop here and leave the PvP flags unknown.
            LandPvpKnown = o + 3 <= p.Length;
            LandPvpTyranny = LandPvpKnown && p[o] != 0;
            LandPvpSchoolWars = LandPvpKnown && p[o + 1] != 0;
            LandPvpCtf = LandPvpKnown && p[o + 2] != 0;
            o += 3;
            // Stamped with the current map so LandFlagsFor ties these flags to it.
            LandMapId = GameSession.MapId;
            LandPrisanexKnown = o + 5 <= p.Length;
            LandCdmBattle = LandPrisanexKnown && p[o] != 0;
            LandCdmLobby = LandPrisanexKnown && p[o + 1] != 0;
            LandPbgBattle = LandPrisanexKnown && p[o + 2] != 0;
            LandPbgLobby = LandPrisanexKnown && p[o + 3] != 0;
            LandWoe = LandPrisanexKnown && p[o + 4] != 0;
            if (LandOwnerClub != 0)
                RanClubClient.NoteMarkVersion(LandOwnerClub, LandOwnerMarkVer);
            // Leaving a club map ends any local certification channel.
            if (!LandIsClubMap) { Channelling = false; ChannelSecondsLeft = 0f; }
            Changed?.Invoke();
        }

        /// <summary>The sum the seller keeps after the land's commission is taken
        /// off; the price is unchanged where no commission applies.</summary>
        public static long ApplySellTax(long price)
        {
            // The negated test makes zero, negative and NaN commissions all leave the price
            // unchanged. A price of 1000 at 10 gives roughly 900; the cast truncates, so float
            // error can cost one unit.
            if (!(LandCommission > 0f)) return price;
            return (long)(price * ((100f - LandCommission) * 0.01f));
        }

        /// <summary>
        /// Reads a 2-byte length and then that many UTF-8 bytes. With no room for the length, it
        /// returns empty with next unchanged. A length past the end returns empty and moves next to
        /// the end, so callers' later size checks fail.
        /// </summary>
        private static string ReadStr(byte[] p, int offset, out int next)
        {
            next = offset;
            if (offset + 2 > p.Length) return string.Empty;
            int ch = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + ch;
            if (offset + 2 + ch > p.Length) { next = p.Length; return string.Empty; }
            return Encoding.UTF8.GetString(p, offset + 2, ch);
        }
    }
}
