/*
 * Client-side record of club battles: server packets are routed through Handle into the On*
 * parsers, which read little-endian-style fields with RdI and RdS, update entries in the shared
 * Wars list, show HUD notices and raise Changed so views can redraw. Outgoing requests (Declare,
 * Answer, OfferTruce, AnswerTruce, Surrender) are built as small fixed-size byte arrays and sent
 * through NetworkManager without touching local state; the server's replies arrive later as
 * feedback or state packets. Ordinary club battles and alliance battles share the Wars list but
 * are told apart by the Alliance flag. OnWorldAttached empties the list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// Đánh nhau giữa các club.
    /// Client chỉ giữ trạng thái chiến để vẽ chỉ định, còn điều phối/HP/điểm là của server.
    public static class RanClubBattleClient
    {
        /// <summary>
        /// One active battle against one opposing club, created on demand by WarOf and removed by
        /// OnOver or RemoveAllianceWar.
        /// </summary>
        public sealed class War
        {
            /// <summary>
            /// Opposing club id; together with Alliance it forms the lookup key in WarOf.
            /// </summary>
            public int Club;                 // đối thủ
            public string Name = string.Empty;
            /// <summary>
            /// Overwritten with totals from the server by OnKill and SetAllianceScore, never
            /// incremented locally.
            /// </summary>
            public int MyKills;              // lần này mình giết bao nhiêu
            public int MyDeaths;
            /// <summary>
            /// Zero means the end time has not been received yet; OnBegin and UpsertAllianceWar use
            /// that to decide whether a battle is newly started.
            /// </summary>
            public long EndsAtUnix;          // đếm ngược trên đồng hồ phục vụ
            /// <summary>
            /// Refilled from scratch by each scoreboard packet; Me marks rows the server flagged as
            /// belonging to this player.
            /// </summary>
            public readonly List<(string Name, int Score, bool Me)> Board = new();
            public bool Alliance;            // false với club-đánh-club; true với liên-kháng
            /// <summary>
            /// Incremented one at a time by AddAlliancePoint, unlike MyKills, which is replaced
            /// wholesale.
            /// </summary>
            public int PointKill;            // chỉ dùng khi Alliance: điểm bên mình
            public int PointDeath;           //   điểm đối phương
        }

        /// <summary>
        /// Position in this list also picks the highlight colour, so removing a war shifts the
        /// colour of every war after it.
        /// </summary>
        public static readonly List<War> Wars = new();
        // RGBA, alpha đầy đủ.
        private static readonly Color32[] WarColors =
        {
            new(0,255,255,255), new(30,144,255,255), new(0,38,255,255), new(178,0,255,255),
            new(255,0,220,255), new(127,0,110,255), new(255,233,127,255), new(255,215,0,255)
        };

        /// <summary>
        /// True for alliance battles as well as ordinary ones, since both live in Wars.
        /// </summary>
        public static bool InBattle => Wars.Count > 0;
        /// Màu chỉ định của club `clubId` trong trận đã chọn; null nếu không đánh.
        public static Color? WarColorOf(int clubId)
        {
            // Zero is treated as "no club" and never gets a colour.
            if (clubId == 0) return null;
            // Matches on Club only, so if a club has both an ordinary and an alliance war,
            // whichever comes first in the list decides the colour. Colours cycle: the tenth war
            // (index 9) gets 9 % 8 = 1, the second colour.
            for (var i = 0; i < Wars.Count; i++)
                if (Wars[i].Club == clubId) return (Color)WarColors[i % WarColors.Length];
            return null;
        }

        /// <summary>
        /// Raised after every change to Wars or to a War's fields, so listeners can rebuild from
        /// the current state.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// Raised only for incoming challenges; accepting or refusing is left to the subscriber,
        /// which answers through Answer.
        /// </summary>
        public static event Action<int, string, int> Challenged;  // fromClub, tên, phút
        public static event Action<int, string> TruceOffered;     // fromClub, tên

        /// <summary>
        /// Feedback codes for a battle request, compared against the first payload byte in OnFb, so
        /// every value must fit in a byte, which is why the last two sit at 250 and 251.
        /// </summary>
        public const int FbFail = 0, FbOk = 1, FbNotMaster = 2, FbTarNotMaster = 3,
                         FbAlready = 4, FbAlready2 = 5, FbMax = 6, FbTarMax = 7, FbRefuse = 8,
                         FbGuidMap = 9, // EMCLUB_BATTLE_REQ_FB_GUIDMAP
                         FbDissolution = 10, // EMCLUB_BATTLE_REQ_FB_MYDISS
                         FbDissolution2 = 11, // EMCLUB_BATTLE_REQ_FB_TARDISS
                         FbAlliance = 12, // EMCLUB_BATTLE_REQ_FB_ALLIANCE
                         FbRank = 13, // EMCLUB_BATTLE_REQ_FB_RANK
                         FbTarRank = 14, // EMCLUB_BATTLE_REQ_FB_TARRANK
                         FbConft = 15, // EMCLUB_BATTLE_REQ_FB_CONFT — bên này đang xung đột
                         FbTarConft = 16, // EMCLUB_BATTLE_REQ_FB_TARCONFT — đối thủ đang xung đột
                         FbGuidBattle = 17, // EMCLUB_BATTLE_REQ_FB_GUIDNBATTLE
                         FbTimeMin = 18, // EMCLUB_BATTLE_REQ_FB_TIME_MIN
                         FbTimeMax = 19, // EMCLUB_BATTLE_REQ_FB_TIME_MAX
                         FbCdmMap = 20, // EMCLUB_BATTLE_REQ_FB_CDMMAP
                         FbCdmBattle = 250, // EMCLUB_BATTLE_REQ_FB_CDMBATTLE
                         FbNoAuthority = 251; // EMCLUB_BATTLE_REQ_FB_NO_AUTHORITY
        /// <summary>
        /// Codes for the truce feedback packet, read the same way in OnTruceFb; codes not listed
        /// here, including ArmFbFail, fall into the generic error message.
        /// </summary>
        public const int ArmFbFail = 0, ArmFbOk = 1, ArmFbNotMaster = 2, ArmFbOffMaster = 3, ArmFbRefuse = 4,
                         ArmFbGuidMap = 5, ArmFbNoBattle = 6, ArmFbDisTime = 7, ArmFbCdmMap = 8,
                         ArmFbNoAuthority = 253;
        /// <summary>
        /// Codes for the surrender feedback packet, used by OnSubmitFb.
        /// </summary>
        public const int SubFbFail = 0, SubFbOk = 1, SubFbNotMaster = 2,
                         SubFbGuidMap = 3, SubFbNoBattle = 4, SubFbDisTime = 5, SubFbCdmMap = 6,
                         SubFbNoAuthority = 252;
        /// <summary>
        /// The bounds are 10 minutes and 1440 minutes (24 hours); Declare does not check them, so
        /// an out-of-range duration is rejected by the server with FbTimeMin or FbTimeMax.
        /// </summary>
        public const int TimeMinMinutes = 10, TimeMaxMinutes = 1440; // 10 min .. 24 hr

        /// <summary>
        /// Message types for outgoing requests only; incoming packets are matched through
        /// NetMsgType in Handle.
        /// </summary>
        private const uint MsgBattleReq = 9760, MsgBattleRep = 9762,
                           MsgArmisticeReq = 9767, MsgArmistice = 9769, MsgSubmitReq = 9781;

        /// Bản đồ thuộc vùng club battle. Danh sách nạp từ Resources "Data/club-battle-zones".
        private static HashSet<int> zones;
        /// <summary>
        /// Loaded lazily on the first call and cached for the rest of the session.
        /// </summary>
        public static bool IsClubBattleZone(int mapId)
        {
            if (zones == null)
            {
                // The set is assigned before loading, so a missing asset leaves it empty and is
                // never retried; every map then reports false.
                zones = new HashSet<int>();
                var asset = Resources.Load<TextAsset>("Data/club-battle-zones");
                // Each line is trimmed so trailing carriage returns do not break parsing; blank or
                // non-numeric lines are skipped and duplicates collapse in the set.
                if (asset != null)
                    foreach (var t in asset.text.Split('\n'))
                        if (int.TryParse(t.Trim(), out var m)) zones.Add(m);
            }
            return zones.Contains(mapId);
        }

        /// <summary>
        /// Wars are dropped when a world is attached, without raising Changed.
        /// </summary>
        public static void OnWorldAttached() => Wars.Clear();

        /// <summary>
        /// Linear search on the pair (club, alliance flag); with create set, a missing entry is
        /// appended with EndsAtUnix 0, which later marks it as not yet started.
        /// </summary>
        private static War WarOf(int clubId, bool create = false, bool alliance = false)
        {
            foreach (var w in Wars) if (w.Club == clubId && w.Alliance == alliance) return w;
            if (!create) return null;
            var nw = new War { Club = clubId, Alliance = alliance };
            Wars.Add(nw);
            return nw;
        }

        // -------- Đối kháng liên minh --------
        /// War đối kháng liên minh của club-thủ-lĩnh này; null nếu chưa có.
        public static War AllianceWar(int chiefClub) => WarOf(chiefClub, alliance: true);
        /// Nhận/cập nhật trạng thái đối kháng liên minh từ server. Trả true nếu MỚI bắt đầu
        /// (để hiện thông báo) thay vì chỉ refresh.
        public static bool UpsertAllianceWar(int chiefClub, string name, long endsUnix)
        {
            // Freshness is judged by EndsAtUnix, not by whether the entry existed, so a war first
            // created by SetAllianceScore still counts as newly started on its first upsert.
            var w = WarOf(chiefClub, create: true, alliance: true);
            var fresh = w.EndsAtUnix == 0;
            // An empty name keeps the name already stored.
            if (!string.IsNullOrEmpty(name)) w.Name = name;
            w.EndsAtUnix = endsUnix;
            Changed?.Invoke();
            return fresh;
        }
        public static void RemoveAllianceWar(int chiefClub)
        {
            var w = WarOf(chiefClub, alliance: true);
            // Nothing is raised when no such alliance war exists.
            if (w == null) return;
            Wars.Remove(w);
            Changed?.Invoke();
        }
        /// Cập nhật điểm tích lũy (kill/death) của đối kháng liên minh, tạo war nếu chưa có.
        public static void SetAllianceScore(int chiefClub, int kills, int deaths)
        {
            // Kills and deaths replace the stored values.
            var w = WarOf(chiefClub, create: true, alliance: true);
            w.MyKills = kills; w.MyDeaths = deaths;
            Changed?.Invoke();
        }
        /// Cộng 1 điểm đối kháng liên minh cho bên (true = bên mình, false = đối phương).
        public static void AddAlliancePoint(int chiefClub, bool kill)
        {
            // Unlike SetAllianceScore, this does not create a war; a point for an unknown alliance
            // war is dropped.
            var w = WarOf(chiefClub, alliance: true);
            if (w == null) return;
            if (kill) w.PointKill++; else w.PointDeath++;
            Changed?.Invoke();
        }

        /// Gửi yêu cầu đối kháng.
        public static void Declare(int targetClubDbNum, int minutes)
        {
            // Every sender returns silently when no network manager exists, so calls made before
            // connecting are lost.
            if (NetworkManager.Instance == null) return;
            // Eight bytes: target club id at offset 0 and duration in minutes at offset 4, each in
            // the machine's BitConverter byte order.
            var b = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(targetClubDbNum), 0, b, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(minutes), 0, b, 4, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgBattleReq, b));
        }
        /// Trả lời yêu cầu đối kháng - đồng ý/từ chối.
        public static void Answer(int fromClubDbNum, bool accept)
        {
            if (NetworkManager.Instance == null) return;
            // Five bytes: the challenging club id, then 1 to accept or 0 to refuse.
            var b = new byte[5];
            Buffer.BlockCopy(BitConverter.GetBytes(fromClubDbNum), 0, b, 0, 4);
            b[4] = accept ? (byte)1 : (byte)0;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgBattleRep, b));
        }
        /// Gửi đề nghị đình chiến cho đối phương.
        public static void OfferTruce(int enemyClubDbNum)
        {
            if (NetworkManager.Instance == null) return;
            // The payload is just the four bytes of the enemy club id.
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(MsgArmisticeReq, BitConverter.GetBytes(enemyClubDbNum)));
        }
        /// Đồng ý/từ chối đề nghị đình chiến.
        public static void AnswerTruce(int fromClubDbNum, bool accept)
        {
            if (NetworkManager.Instance == null) return;
            // Same five-byte layout as Answer, sent under the truce reply message type.
            var b = new byte[5];
            Buffer.BlockCopy(BitConverter.GetBytes(fromClubDbNum), 0, b, 0, 4);
            b[4] = accept ? (byte)1 : (byte)0;
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(MsgArmistice, b));
        }
        /// Đầu hàng đối phương.
        public static void Surrender(int enemyClubDbNum)
        {
            if (NetworkManager.Instance == null) return;
            // Like OfferTruce, a bare four-byte club id.
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(MsgSubmitReq, BitConverter.GetBytes(enemyClubDbNum)));
        }

        /// <summary>
        /// Returns false for messages outside club battles so the caller can route them elsewhere;
        /// true means the packet was consumed, even if its parser stopped early on a short payload.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CLUB_BATTLE_ASK:        OnAsk(p);       return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_FB:         OnFb(p);        return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_BEGIN:      OnBegin(p);     return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_KILL:       OnKill(p);      return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_BOARD:      OnBoard(p);     return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_OVER:       OnOver(p);      return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_ASK:  OnTruceAsk(p);   return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_FB:   OnTruceFb(p);    return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_SUBMIT_FB:      OnSubmitFb(p);   return true;
                default:                                        return false;
            }
        }

        /// MSGBOARD: bảng điểm của trận đấu. Payload · int (bỏ qua) · int club đối thủ
        /// · BYTE count · rồi từng dòng gồm tên, điểm, flag me.
        private static void OnBoard(byte[] p)
        {
            // Layout: int (skipped), int opposing club, one count byte (so at most 255 rows), then
            // per row a length-prefixed string, an int score and a one-byte flag.
            int at = 0;
            if (!RdI(p, ref at, out _)) return;
            if (!RdI(p, ref at, out int other)) return;
            if (at >= p.Length) return;
            byte count = p[at++];
            // A scoreboard can create an ordinary war before its begin packet, leaving EndsAtUnix
            // at 0 so the later begin still shows the start notice.
            var w = WarOf(other, create: true);
            // The board is cleared before parsing, so a payload cut short leaves only the rows
            // read so far, and Changed is still raised.
            w.Board.Clear();
            for (int i = 0; i < count; i++)
            {
                // Example row: name "A" takes 2 length bytes plus 1, the score 4 and the flag 1,
                // so 8 bytes; the loop stops at the first row that does not fit.
                if (!RdS(p, ref at, out var nm) || !RdI(p, ref at, out var sc) || at >= p.Length) break;
                bool me = p[at++] != 0;
                w.Board.Add((nm, sc, me));
            }
            Changed?.Invoke();
        }

        /// ARMISTICE_ASK: đối phương đề nghị đình chiến; báo qua TruceOffered.
        private static void OnTruceAsk(byte[] p)
        {
            int at = 0;
            // Layout: int club id of the proposer, then its length-prefixed name, which may be
            // empty.
            if (!RdI(p, ref at, out int fromClub)) return;
            if (!RdS(p, ref at, out var name)) return;
            TruceOffered?.Invoke(fromClub, name);
        }

        /// ARMISTICE_FB: kết quả đề nghị đình chiến.
        private static void OnTruceFb(byte[] p)
        {
            // Only the first byte is read; it selects the notice text.
            if (p == null || p.Length < 1) return;
            string s;
            switch (p[0])
            {
                case ArmFbOk: s = Tr.T("สโมสรฝ่ายตรงข้ามยอมรับการพักรบ"); break;
                case ArmFbNotMaster: s = Tr.T("หัวหน้าสโมสรเท่านั้นที่มีสิทธิ์จะขอพักรบได้"); break;
                case ArmFbOffMaster: s = Tr.T("หัวหน้าสโมสรฝ่ายตรงข้ามไม่ได้อยู่ในเกม"); break;
                case ArmFbRefuse: s = Tr.T("สโมสรฝ่ายตรงข้ามปฏิเสธการพักรบ"); break;
                // The map-restriction codes share one message.
                case ArmFbGuidMap: case ArmFbCdmMap: s = Tr.T("ไม่สามารถขอพักรบในแมพนี้"); break;
                case ArmFbNoBattle: s = Tr.T("ยังไม่ได้ดำเนินการท้าดวลแบบ Club Battle"); break;
                case ArmFbDisTime: s = Tr.T("หลังจากเริ่มการท้าดวลแล้ว จำเป็นต้องรออีกสักครู่หนึ่ง จึงจะสามารถพักรบได้"); break;
                case ArmFbNoAuthority: s = Tr.T("คุณไม่มีสิทธิ์"); break;
                default: s = Tr.T("เนื่องจากเกิดความผิดพลาด จึงไม่สามารถทำการพักรบได้"); break;
            }
            RanHudMobile.Instance?.ShowNotice(s);
        }

        /// SUBMIT_FB: kết quả đòi đầu hàng.
        private static void OnSubmitFb(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            string s;
            switch (p[0])
            {
                case SubFbOk: s = Tr.T("ขอยอมแพ้ฝ่ายตรงข้าม"); break;
                case SubFbNotMaster: s = Tr.T("หัวหน้าสโมสรเท่านั้นที่สามารถจะยอมแพ้ได้"); break;
                case SubFbGuidMap: case SubFbCdmMap: s = Tr.T("ไม่สามารถยอมแพ้ในแมพนี้"); break;
                case SubFbNoBattle: s = Tr.T("ยังไม่ได้ดำเนินการท้าดวลแบบ Club Battle"); break;
                case SubFbDisTime: s = Tr.T("หลังจากเริ่มการท้าดวลแล้ว จำเป็นต้องรออีกสักครู่หนึ่ง จึงจะสามารถยอมแพ้ได้"); break;
                case SubFbNoAuthority: s = Tr.T("คุณไม่มีสิทธิ์"); break;
                default: s = Tr.T("เนื่องจากเกิดความผิดพลาด จึงไม่สามารถทำการยอมแพ้ได้"); break;
            }
            RanHudMobile.Instance?.ShowNotice(s);
        }

        private static void OnAsk(byte[] p)
        {
            int at = 0;
            // Layout: challenger club id, its name, then the proposed duration in minutes, handed
            // unchanged to Challenged.
            if (!RdI(p, ref at, out int from)) return;
            if (!RdS(p, ref at, out var name)) return;
            if (!RdI(p, ref at, out int mins)) return;
            Challenged?.Invoke(from, name, mins);
        }

        private static void OnFb(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            string s;
            switch (p[0])
            {
                case FbOk:          s = Tr.T("การท้าดวลแบบ Club Battle ได้เริ่มขึ้นแล้ว"); break;
                case FbNotMaster:   s = Tr.T("หัวหน้าสโมสรเท่านั้นที่มีสิทธิ์จะขอท้าดวลแบบ Club Battle ได้"); break;
                case FbTarNotMaster:s = Tr.T("ฝ่ายตรงข้ามไม่ใช่หัวหน้าสโมสร หรือไม่ออนไลน์"); break;
                case FbAlready:     s = Tr.T("สโมสรฝ่ายตรงข้ามกำลังอยู่ในช่วงเวลา Club Battle"); break;
                // Text from the game table is preferred when present, with a built-in fallback.
                case FbAlready2:    s = RanGameText.GetOrNull("EMCLUB_BATTLE_REQ_FB_ALREADY2")
                                      ?? Tr.T("กำลังอยู่ระหว่างช่วงเวลาท้าดวลกับสโมสรฝ่ายตรงข้าม"); break;
                case FbMax:         s = Tr.T("ไม่สามารถท้าดวลได้ เนื่องจากเกินกว่าจำนวนสโมสรที่กำหนดให้ท้าดวลได้ในเวลาเดียวกัน"); break;
                case FbTarMax:      s = Tr.T("สโมสรฝ่ายตรงข้ามมีจำนวนครั้งการท้าดวลเกินกว่าที่กำหนด"); break;
                case FbRefuse:      s = Tr.T("สโมสรฝ่ายตรงข้ามปฏิเสธการท้าดวล"); break;
                case FbGuidMap:     s = Tr.T("ไม่สามารถท้าดวลแบบ Club Battle ได้ในแมพนี้"); break;
                case FbGuidBattle:  s = RanGameText.GetOrNull("EMCLUB_BATTLE_REQ_FB_GUIDNBATTLE")
                                      ?? Tr.Pick("ท้าดวลไม่ได้ระหว่างศึกชิงพื้นที่คลับ", "Not during a club war"); break;
                // These two codes rely only on the game text table and have no fallback string.
                case FbCdmBattle:   s = RanGameText.Get("EMCLUB_BATTLE_REQ_FB_CDMBATTLE"); break;
                case FbCdmMap:      s = RanGameText.Get("EMCLUB_BATTLE_REQ_FB_CDMMAP"); break;
                case FbDissolution: s = Tr.T("สโมสรของเรากำลังจะยกเลิกสโมสร จึงไม่สามารถขอท้าดวลแบบ Club Battle ได้"); break;
                case FbDissolution2:s = Tr.T("สโมสรฝ่ายตรงข้ามกำลังจะยกเลิกสโมสร จึงไม่สามารถท้าดวลได้"); break;
                case FbAlliance:    s = Tr.T("เป็นพันธมิตรกันอยู่ จึงไม่สามารถท้าดวลได้"); break;
                case FbRank:        s = Tr.T("ระดับขั้นสโมสรของเราไม่ตรงตามเงื่อนไขที่จะท้าดวลได้"); break;
                case FbTarRank:     s = Tr.T("ระดับขั้นสโมสรของฝ่ายตรงข้ามไม่ตรงตามเงื่อนไขที่จะท้าดวลได้"); break;
                case FbConft:       s = Tr.T("กำลังอยู่ในสถานะดวล จึงไม่สามารถขอท้าดวลแบบ Club Battle ได้"); break;
                case FbTarConft:    s = Tr.T("ฝ่ายตรงข้ามอยู่ในสถานะดวล จึงไม่สามารถท้าดวลได้"); break;
                // Formatted as 0 hours and TimeMinMinutes minutes, that is 0 hours 10 minutes.
                case FbTimeMin:     s = Tr.F("ระยะเวลาท้าดวลที่น้อยที่สุดที่กำหนดได้ คือ {0} ชั่วโมง {1} นาที", 0, TimeMinMinutes); break;
                case FbTimeMax:     s = Tr.F("ระยะเวลาท้าดวลที่มากที่สุดที่กำหนดได้ คือ {0} ชั่วโมง {1} นาที", 24, 0); break;
                case FbNoAuthority: s = Tr.T("คุณไม่มีสิทธิ์ที่จะส่งคำขอเล่นคลับแบทเทิล"); break;
                default:            s = Tr.T("เนื่องจากเกิดความผิดพลาด จึงไม่สามารถขอท้าดวลแบบ Club Battle ได้"); break;
            }
            RanHudMobile.Instance?.ShowNotice(s);
        }

        private static void OnBegin(byte[] p)
        {
            int at = 0;
            if (!RdI(p, ref at, out int c1)) return;
            if (!RdS(p, ref at, out var n1)) return;
            if (!RdI(p, ref at, out int c2)) return;
            if (!RdS(p, ref at, out var n2)) return;
            if (p.Length < at + 8) return;
            long ends = BitConverter.ToInt64(p, at);

            // If this client's club is club 1 the opponent is club 2; in every other case club 1
            // is taken as the opponent.
            bool iAmFirst = RanClubClient.ClubId == c1;
            int otherClub = iAmFirst ? c2 : c1;
            string otherName = iAmFirst ? n2 : n1;

            var w = WarOf(otherClub, create: true);
            // A repeated begin for the same opponent only refreshes the name and end time; the
            // start notice appears once.
            bool fresh = w.EndsAtUnix == 0;
            w.Name = otherName; w.EndsAtUnix = ends;
            if (fresh) RanHudMobile.Instance?.ShowNotice(
                Tr.F("คลับแบทเทิลระหว่างสโมสร {0} กับ {1} เริ่มต้นแล้ว", RanClubClient.ClubName, otherName));
            Changed?.Invoke();
        }

        private static void OnKill(byte[] p)
        {
            int at = 0;
            // Layout: int (skipped), opposing club, kills, deaths; the values are totals that
            // overwrite the war, creating it if absent.
            if (!RdI(p, ref at, out _)) return;
            if (!RdI(p, ref at, out int other)) return;
            if (!RdI(p, ref at, out int km)) return;
            if (!RdI(p, ref at, out int dm)) return;
            var w = WarOf(other, create: true);
            w.MyKills = km; w.MyDeaths = dm;
            Changed?.Invoke();
        }

        private static void OnOver(byte[] p)
        {
            int at = 0;
            // Layout: club, kills, deaths, then an optional result byte and an optional reason
            // byte.
            if (!RdI(p, ref at, out int club)) return;
            if (!RdI(p, ref at, out int km)) return;
            if (!RdI(p, ref at, out int dm)) return;
            // The index always advances, so the reason is read from the byte after the result
            // slot; a 12-byte payload yields result 2 and reason 0xFF, which lands in the default
            // branch and shows the draw message.
            byte res = at < p.Length ? p[at] : (byte)2; at++;
            byte reason = at < p.Length ? p[at] : (byte)0xFF;
            // Only an ordinary war matches here; the name falls back to a generic opponent label
            // when no entry is known, and the entry is removed before the notice.
            var w = WarOf(club);
            string otherName = w?.Name ?? Tr.T("ฝ่ายตรงข้าม");
            if (w != null) Wars.Remove(w);
            // Lý do kết thúc quyết định câu thông báo — đầu hàng/đình chiến/bị đầu hàng
            // không được hiện như thể chỉ là một kết quả thắng-thua thường tình.
            string msg;
            // Reasons 0 to 5 pick fixed messages; any other value falls back to the result byte,
            // where 1 is a win, 0 a loss and anything else a draw.
            switch (reason)
            {
                case 0: msg = Tr.F("คลับแบทเทิลระหว่างสโมสร {0} กับ {1} จบแล้ว ผลคือเสมอกัน", RanClubClient.ClubName, otherName); break;
                case 1: msg = Tr.F("ชนะสโมสร {0} ในคลับแบทเทิลด้วยคะแนน {1}:{2}", otherName, km, dm); break;
                case 2: msg = Tr.F("แพ้ต่อสโมสร {0} ในคลับแบทเทิลด้วยคะแนน {1}:{2}", otherName, km, dm); break;
                case 3: msg = Tr.F("ได้ตกลงพักรบคลับแบทเทิลกับสโมสร {0}", otherName); break;
                case 4: msg = Tr.F("ยอมแพ้คลับแบทเทิลกับสโมสร {0}", otherName); break;
                case 5: msg = Tr.F("สโมสร {0} ได้ยอมแพ้คลับแบทเทิล", otherName); break;
                default:
                    msg = res == 1 ? Tr.F("ชนะสโมสร {0} ในคลับแบทเทิล {1}:{2}", otherName, km, dm)
                        : res == 0 ? Tr.F("แพ้ต่อสโมสร {0} ในคลับแบทเทิล {1}:{2}", otherName, km, dm)
                        :            Tr.F("คลับแบทเทิลกับสโมสร {0} จบลงด้วยการเสมอ", otherName);
                    break;
            }
            RanHudMobile.Instance?.ShowNotice(msg);
            Changed?.Invoke();
        }

        /// <summary>
        /// Reads a 4-byte int at the index and advances it; on a null or short buffer it returns
        /// false, leaving the index unchanged and v at 0.
        /// </summary>
        private static bool RdI(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4; return true;
        }
        /// <summary>
        /// Reads a 2-byte unsigned length followed by that many UTF-8 bytes, with no terminator;
        /// length 0 gives an empty string and succeeds. If the body is short, the index has already
        /// moved past the length and v stays empty, but every caller stops on false.
        /// </summary>
        private static bool RdS(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (at + n > p.Length) return false;
            if (n > 0) { v = Encoding.UTF8.GetString(p, at, n); at += n; }
            return true;
        }
    }
}
