/*
 * Keeps a client-side copy of the player's club and of the club tags of nearby players, and turns
 * club server messages into that state. Handle is the entry point for incoming messages: it sends
 * each one to a private decoder, which walks one shared byte cursor through the payload, updates
 * the static properties and lists, then raises Changed, StorageChanged, AskReceived, MarkChanged
 * or MarkUploadFb so UI can redraw. The send methods build request bodies with Writer and post
 * them through NetworkManager; replies come back later through Handle. Emblem textures are fetched
 * on demand and cached per club, with a shared 8-second ask window so repeated lookups don't flood
 * the server. OnWorldAttached must run on each world entry, because it clears state that belongs
 * to a different character and asks for fresh club info.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    // club emblems travel on messages 9791-9798
    public static class RanClubClient
    {
        public const int MarkHdW = 64, MarkHdH = 44, MarkHdMaxBytes = 24576;
        // emblem texture by club id; the HD emblem wins, unknown clubs are asked for at most every 8s
        public static Texture2D MarkOf(int clubId)
        {
            // Club id 0 is the "no club" value, the same one InClub tests, so there is nothing to
            // draw or request.
            if (clubId == 0) return null;
            // An HD entry with a null texture records a server "no HD emblem" reply, so the lookup
            // falls through to the 16x11 emblem.
            if (marksHd.TryGetValue(clubId, out var hd) && hd.Item2 != null) return hd.Item2;
            // Once a standard emblem is cached, this method never asks again; newer versions are
            // noticed through NoteMarkVersion or HandleInfo.
            if (marks.TryGetValue(clubId, out var e)) return e.Item3;
            float now = Time.realtimeSinceStartup;
            // Example: a request stamped at 100.0s, then a call at 105.0s, sends nothing and
            // returns null; a call at 108.5s is 8.5s later, above 8, so it sends again and
            // re-stamps. Callers get null until the reply arrives and MarkChanged fires.
            if (!markAskedAt.TryGetValue(clubId, out var last) || now - last > MarkAskRetrySeconds)
            {
                markAskedAt[clubId] = now;
                Send((NetMsgType)MsgMarkInfoReq, new Writer().Int(clubId).ToArray());
            }
            return null;
        }
        // a newer emblem version was seen; ask again unless asked recently
        public static void NoteMarkVersion(int clubId, int ver)
        {
            // A non-positive version means the club has no emblem to fetch.
            if (clubId == 0 || ver <= 0) return;
            // A cached copy at the same or a newer version already satisfies the notice.
            if (marks.TryGetValue(clubId, out var e) && e.Item1 >= ver) return;
            float now = Time.realtimeSinceStartup;
            // Uses the same timestamp table as MarkOf, so between them a club is asked at most
            // once per 8-second window; exactly 8s still counts as recent here.
            if (markAskedAt.TryGetValue(clubId, out var last) && now - last <= MarkAskRetrySeconds) return;
            markAskedAt[clubId] = now;
            Send((NetMsgType)MsgMarkInfoReq, new Writer().Int(clubId).ToArray());
        }
        public static byte[] MyMarkRaw()
        {
            // Returns the raw 704-byte ARGB block kept by HandleMarkInfoFb for our own club; null
            // outside a club or before that reply has arrived.
            return InClub && marks.TryGetValue(ClubId, out var e) ? e.Item2 : null;
        }
        private static void AskHd(int clubId)
        {
            // Any entry stops further asks, including a "no HD" entry with a null texture; only
            // Reset clears the table.
            if (marksHd.ContainsKey(clubId)) return;
            float now = Time.realtimeSinceStartup;
            if (markHdAskedAt.TryGetValue(clubId, out var last) && now - last <= MarkAskRetrySeconds) return;
            markHdAskedAt[clubId] = now;
            Send((NetMsgType)MsgMarkHdInfoReq, new Writer().Int(clubId).ToArray());
        }
        public static void SendMarkHdChange(byte[] png) { }
        private static void HandleMarkHdInfoFb(byte[] p)
        {
            // Nine bytes is the fixed header: one flag byte plus the club id and version ints.
            int off = 0; if (p == null || p.Length < 9) return;
            byte flag = p[off++]; if (!ReadInt(p, ref off, out int cid)) return; if (!ReadInt(p, ref off, out int vers)) return;
            marksHd.TryGetValue(cid, out var c0);
            // Flag 0 stores the version with no texture. MarkChanged fires only if an HD texture
            // was shown before, so the UI drops back to the standard emblem.
            if (flag == 0) { marksHd[cid] = (vers, null); if (c0.Item2 != null) MarkChanged?.Invoke(cid); return; }
            // The PNG length is a two-byte value read low byte first, so bytes 0x10 0x02 give 528.
            if (p.Length - off < 2) return; ushort n = (ushort)(p[off] | p[off + 1] << 8); off += 2;
            // A zero length, or fewer bytes left than the length claims, leaves the cache entry as
            // it was.
            if (n == 0 || p.Length - off < n) return;
            // The same version already loaded into a texture skips the decode.
            if (c0.Item1 == vers && c0.Item2 != null) return;
            byte[] png = new byte[n]; Buffer.BlockCopy(p, off, png, 0, n);
            Texture2D tex = c0.Item2;
            // The existing texture is reused so any UI still holding it sees the new image; a
            // fresh one starts at 2x2 because LoadImage resizes it to the PNG's size.
            if (tex == null) { tex = new Texture2D(2, 2, TextureFormat.RGBA32, false); tex.wrapMode = TextureWrapMode.Clamp; }
            // If the PNG doesn't decode, nothing is stored and no event fires.
            if (!ImageConversion.LoadImage(tex, png)) return;
            // Bilinear filtering smooths the larger image, unlike the point filter used for the
            // 16x11 emblem.
            tex.filterMode = FilterMode.Bilinear; marksHd[cid] = (vers, tex); MarkChanged?.Invoke(cid);
        }
        /// <summary>
        /// Only a block of exactly MarkBytes (16*11*4 = 704) is sent; any other length, or null, is
        /// dropped without feedback.
        /// </summary>
        public static void SendMarkChange(byte[] argb) { if (argb == null || argb.Length != MarkBytes) return; Send((NetMsgType)MsgMarkChange, argb); }
        private static void HandleMarkChangeFb(byte[] p)
        {
            // A null or empty payload counts as code 0 and shows the failure text.
            int code = p == null || p.Length < 1 ? 0 : p[0];
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(code == 1 ? Tr.T("เปลี่ยนโลโก้คลับแล้ว") : code == 2 ? Tr.T("เพิ่งเปลี่ยนโลโก้ไป รอครบ 1 นาทีแล้วลองใหม่") : Tr.T("เปลี่ยนโลโก้ไม่สำเร็จ"));
            // The raw code goes to listeners after the notice, so an upload dialog can react to
            // codes 1 and 2 itself.
            MarkUploadFb?.Invoke(code);
        }
        private static void HandleMarkInfoFb(byte[] p)
        {
            int off = 0;
            // Nine bytes covers the flag byte plus the club id and version ints.
            if (p == null || p.Length < 9) return;
            byte flag = p[off++];
            if (!ReadInt(p, ref off, out int cid)) return;
            if (!ReadInt(p, ref off, out int vers)) return;
            // A flag of 0, or pixel data shorter than 704 bytes, leaves any cached emblem in
            // place.
            if (flag == 0 || p.Length - off < MarkBytes) return; // not registered
            // On a miss c0 is the default tuple, so its texture is null and a new one is made
            // below.
            if (marks.TryGetValue(cid, out var c0) && c0.Item1 == vers) return;
            byte[] argb = new byte[MarkBytes]; Buffer.BlockCopy(p, off, argb, 0, MarkBytes);
            Texture2D tex = c0.Item3;
            // Point filtering keeps the 16x11 pixels sharp when scaled up, and Clamp stops edge
            // pixels from bleeding across.
            if (tex == null) { tex = new Texture2D(MarkW, MarkH, TextureFormat.RGBA32, false); tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp; }
            Color32[] pix = new Color32[MarkW * MarkH];
            for (int y = 0; y < MarkH; y++)
                for (int x = 0; x < MarkW; x++)
                {
                    // Each pixel takes four bytes, read as blue, green, red with the alpha byte
                    // ignored. Example: x=1, y=0 gives q=4, and the pixel is written at row
                    // MarkH-1=10, index 10*16+1=161, because Unity textures start at the bottom
                    // row while the data starts at the top.
                    int q = (y * MarkW + x) * 4;
                    pix[(MarkH - 1 - y) * MarkW + x] = new Color32(argb[q + 2], argb[q + 1], argb[q + 0], 255);
                }
            tex.SetPixels32(pix);
            // Uploads the pixels without mipmaps and keeps the texture readable on the CPU.
            tex.Apply(false, false);
            // The raw block is kept with the texture for MyMarkRaw.
            marks[cid] = (vers, argb, tex); MarkChanged?.Invoke(cid);
        }

        /// <summary>
        /// MarkUploadFb carries the upload result code; MarkChanged carries the id of the club
        /// whose emblem texture changed.
        /// </summary>
        public static event Action<int> MarkUploadFb, MarkChanged;
        /// <summary>
        /// Lets other code force emblem redraws; id 0 is ignored since it means no club.
        /// </summary>
        public static void RaiseMarkChanged(int clubId) { if (clubId != 0) MarkChanged?.Invoke(clubId); }

        // cached marks and per club the time of the last ask; re-asked after 8s
        private static readonly Dictionary<int, (int vers, byte[] raw, Texture2D tex)> marks = new Dictionary<int, (int, byte[], Texture2D)>();
        /// <summary>
        /// Last request time per club, shared by MarkOf, NoteMarkVersion and HandleInfo, so these
        /// three together keep to one 8-second window.
        /// </summary>
        private static readonly Dictionary<int, float> markAskedAt = new Dictionary<int, float>();
        // hi-res emblems: a PNG loaded as-is and bilinear-filtered
        private static readonly Dictionary<int, (int vers, Texture2D tex)> marksHd = new Dictionary<int, (int, Texture2D)>();
        /// <summary>
        /// Last HD request time per club, kept apart from the standard stamps so HD and standard
        /// asks don't block each other.
        /// </summary>
        private static readonly Dictionary<int, float> markHdAskedAt = new Dictionary<int, float>();

        // success text: club tone in chat plus a notice
        private static void Print(string text)
        {
            // Empty text is ignored, which is how FbText's empty result for unknown kinds ends up
            // showing nothing.
            if (string.IsNullOrEmpty(text)) return;
            // The chat line is wrapped in a rich-text color tag built from the RGB hex of the club
            // color, and the same plain text is also shown as a notice.
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Guild);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(text);
        }
        // refusal text: refused tone in chat plus a notice
        private static void Refuse(string text)
        {
            // Same output as Print, but with the refusal color, so the player can tell a rejection
            // from a success in chat.
            if (string.IsNullOrEmpty(text)) return;
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(text);
        }
        // game text by key, formatted with the arguments
        private static string G(string key, params object[] args) { return RanItemCustom.Printf(RanGameText.Get(key), args); }

        // local time; the current culture only when the UI is Thai
        public static string DateText(long unix)
        {
            // Zero or negative timestamps mean "not set" and show as a dash; otherwise the format
            // is like "5 Mar 2024 14:07".
            if (unix <= 0) return "-";
            return DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("d MMM yyyy HH:mm", Tr.IsThai ? System.Globalization.CultureInfo.CurrentCulture : System.Globalization.CultureInfo.InvariantCulture);
        }
        private static string FbText(int kind, int code, long value, string text)
        {
            // nm is the display form of the text field, used where the text carries a character
            // name; creation success and name errors pass the raw text instead.
            string nm = RanCharName.Display(text ?? string.Empty);
            switch (kind)
            {
            // Club creation replies. When the server sends 0, the limits fall back to 5 members,
            // level 15 and NewPay, the same values as NewPartyNum, NewMasterLevel and NewPay.
            case 0:
                switch (code)
                {
                case 1: return G("EMCLUB_NEW_FB_OK", text);
                case 2: return G("EMCLUB_NEW_FB_ALREADY");
                case 3: return G("EMCLUB_NEW_FB_NOTMASTER");
                case 4: return G("EMCLUB_NEW_FB_NOTMEMBER", value > 0 ? value : 5);
                case 5: return G("EMCLUB_NEW_FB_NOTEXIST_MEM");
                case 6: return string.IsNullOrEmpty(nm) ? G("EMCLUB_NEW_FB_MEM_ALREADY") : G("EMCLUB_NEW_FB_MEM_ALREADY") + " (" + nm + ")";
                case 7: return G("EMCLUB_NEW_FB_MASTER_LVL", value > 0 ? value : 15);
                case 8: return G("EMCLUB_NEW_FB_AVER_LIVING", value);
                case 9: return G("EMCLUB_NEW_FB_NOTMONEY", value > 0 ? value : NewPay);
                case 10: return G("EMCLUB_NEW_FB_NAME", text);
                case 11: return G("EMCLUB_NEW_FB_BADNAME", text);
                case 12: return string.IsNullOrEmpty(nm) ? G("EMCLUB_NEW_FB_OTHERSCHOOL") : G("EMCLUB_NEW_FB_OTHERSCHOOL") + " (" + nm + ")";
                case 13: return G("EMCLUB_NEW_FB_THAICHAR_ERROR");
                default: return G("EMCLUB_NEW_FB_FAIL");
                }
            // Dissolution: code 2 is the cancel confirmation, which IsOkCode also treats as a
            // success.
            case 1:
                return code == 1 ? G("EMCLUB_DIS_FB_OK") : code == 2 ? G("EMCLUB_DIS_FB_CANCEL") : G("EMCLUB_DIS_FB_FAIL");
            case 2:
                // Join request replies; the name is the one the server put in the text field, in
                // display form.
                switch (code)
                {
                case 1: return G("EMCLUB_MEMBER_REQ_FB_OK", nm);
                case 2: return G("EMCLUB_MEMBER_REQ_FB_REFUSE", nm);
                case 3: return G("EMCLUB_MEMBER_REQ_FB_ALREADY", nm);
                case 4: return G("EMCLUB_MEMBER_REQ_FB_MAXNUM");
                // The day count defaults to 1 when the server sends 0.
                case 5: return G("EMCLUB_MEMBER_REQ_FB_SECEDED", value > 0 ? value : 1);
                case 6: return G("EMCLUB_MEMBER_REQ_FB_OTHERSCHOOL", nm);
                case 7: return G("EMCLUB_MEMBER_REQ_FB_CLUBBATTLE");
                default: return G("EMCLUB_MEMBER_REQ_FB_FAIL", nm);
                }
            case 3:
                return G(code == 1 ? "EMCLUB_MEMBER_DEL_FB_OK" : "EMCLUB_MEMBER_DEL_FB_FAIL");
            case 4:
                return G(code == 1 ? "EMCLUB_MEMBER_SECEDE_FB_OK" : "EMCLUB_MEMBER_SECEDE_FB_FAIL");
            case 5:
                switch (code)
                {
                // value is the new master's character number, resolved through the local roster,
                // so the name is empty if that member isn't listed.
                case 1: return G("EMCLUB_AUTHORITY_REQ_FB_OK", ClubName, RanCharName.Display(MemberName(value)));
                case 2: return G("EMCLUB_AUTHORITY_REQ_FB_REFUSE");
                case 3: return G("EMCLUB_AUTHORITY_REQ_FB_NOMASTER");
                case 4: return G("EMCLUB_AUTHORITY_REQ_FB_NOONLINE");
                case 5: return G("EMCLUB_AUTHORITY_REQ_FB_ALLIANCE");
                case 6: return G("EMCLUB_AUTHORITY_REQ_FB_CLUBBATTLE");
                case 7: return G("EMCLUB_AUTHORITY_REQ_FB_CONFING");
                // value here is a Unix time in seconds, shown through DateText.
                case 8: return G("EMCLUB_AUTHORITY_REQ_FB_TIME", DateText(value));
                case 9: return G("EMCLUB_AUTHORITY_REQ_FB_GUIDNBATTLE");
                case 10: return G("EMCLUB_AUTHORITY_REQ_FB_CDMBATTLE");
                default: return G("EMCLUB_AUTHORITY_REQ_FB_FAIL");
                }
            case 6:
                switch (code)
                {
                case 1: return G("EMCLUB_RANK_FB_OK");
                case 2: return G("EMCLUB_RANK_FB_MAX");
                case 3: return G("EMCLUB_RANK_FB_MASTER_LVL", value);
                case 4: return G("EMCLUB_RANK_FB_AVER_LIVING", value);
                case 5: return G("EMCLUB_RANK_FB_NOTMONEY", value);
                default:
                    // Any code not listed gives the generic failure for the master; for everyone
                    // else it gives a fixed local text chosen by IsMaster.
                    return IsMaster ? G("EMCLUB_RANK_FB_FAIL")
                        : Tr.T("เฉพาะหัวหน้าคลับเท่านั้นที่เลื่อนระดับคลับได้");
                }
            case 7:
                return code == 1 ? G("EMCLUB_MEMBER_NICK_FB_OK") : code == 2 ? G("EMCLUB_MEMBER_NICK_FB_BADNAME") : G("EMCLUB_MEMBER_NICK_FB_FAIL");
            case 8:
                return code == 1 ? G("EMCLUB_NOTICE_FB_OK") : code == 2 ? G("EMCLUB_NOTICE_FB_NOTMATER") : G("EMCLUB_NOTICE_FB_FAIL");
            case 14:
                // Storage busy: the text field holds the name of whoever is using storage, used as
                // sent; if it is empty, a general message is used instead.
                return string.IsNullOrEmpty(text) ? Tr.T("มีสมาชิกคนอื่นกำลังใช้คลังสโมสรอยู่ ลองใหม่อีกครั้งภายหลัง") : Tr.F("{0} กำลังใช้คลังสโมสรอยู่ ลองใหม่อีกครั้งภายหลัง", text);
            case 15:
                // The default arm comes first here; that changes nothing, since C# picks a switch
                // arm by value, not by position.
                switch (code)
                {
                default: return G("EMCLUBSUBMASTER_FB_FAIL");
                // value is a character number; NameSuffix appends " (name)" only when that member
                // is in the local roster.
                case 1: return G("EMCLUBSUBMASTER_FB_OK") + NameSuffix(value);
                case 2: return G("EMCLUBSUBMASTER_FB_NOTMASTER");
                case 3: return G("EMCLUBSUBMASTER_FB_RESET") + NameSuffix(value);
                case 4: return G("EMCLUBSUBMASTER_FB_BATTLE");
                case 5: return G("EMCLUBSUBMASTER_FB_CDM");
                case 6: return G("EMCLUBSUBMASTER_FB_CDM_MEM", value);
                }
            case 10:
                // Alliance request replies. Codes 18 and 19 are not listed and fall to the generic
                // failure.
                switch (code)
                {
                case 1: return G("EMCLUB_ALLIANCE_REQ_FB_OK");
                case 2: return G("EMCLUB_ALLIANCE_REQ_FB_NOTMASTER");
                case 3: return G("EMCLUB_ALLIANCE_REQ_FB_NOTCHIEF");
                case 4: return G("EMCLUB_ALLIANCE_REQ_FB_TARNOTMASTER");
                case 5: return G("EMCLUB_ALLIANCE_REQ_FB_ALREADY");
                case 6: return G("EMCLUB_ALLIANCE_REQ_FB_MAX");
                case 7: return G("EMCLUB_ALLIANCE_REQ_FB_REFUSE");
                case 8: return G("EMCLUB_ALLIANCE_REQ_FB_DISTIME", DateText(value));
                case 9: return G("EMCLUB_ALLIANCE_REQ_FB_SECTIME", DateText(value));
                case 10: return G("EMCLUB_ALLIANCE_REQ_FB_TOSECTIME", DateText(value));
                case 11: return G("EMCLUB_ALLIANCE_REQ_FB_OTHERSCHOOL");
                case 12: return G("EMCLUB_ALLIANCE_REQ_FB_BOTHGUID");
                case 13: return G("EMCLUB_ALLIANCE_REQ_FB_GUIDMAP");
                case 14: return G("EMCLUB_ALLIANCE_REQ_FB_DISSOLUTION");
                case 15: return G("EMCLUB_ALLIANCE_REQ_FB_DISSOLUTION2");
                case 16: return G("EMCLUB_ALLIANCE_REQ_FB_CLUBBATTLE");
                case 17: return G("EMCLUB_ALLIANCE_REQ_FB_TARCLUBBATTLE");
                case 20: return G("EMCLUB_ALLIANCE_REQ_FB_DISABLED");
                default: return G("EMCLUB_ALLIANCE_REQ_FB_FAIL");
                }
            case 11:
                return code == 1 ? G("EMCLUB_ALLIANCE_DEL_FB_OK") : code == 2 ? G("EMCLUB_ALLIANCE_DEL_FB_NOTMASTER") : code == 3 ? G("EMCLUB_ALLIANCE_DEL_FB_NOTCHIEF") : code == 4 ? G("EMCLUB_ALLIANCE_DEL_FB_GUIDMAP") : code == 5 ? G("EMCLUB_ALLIANCE_DEL_FB_BATTLE") : G("EMCLUB_ALLIANCE_DEL_FB_FAIL");
            case 12:
                return code == 1 ? G("EMCLUB_ALLIANCE_SEC_FB_OK") : code == 2 ? G("EMCLUB_ALLIANCE_SEC_FB_NOTMASTER") : code == 3 ? G("EMCLUB_ALLIANCE_SEC_FB_ALLIANCE") : code == 4 ? G("EMCLUB_ALLIANCE_SEC_FB_GUIDMAP") : code == 5 ? G("EMCLUB_ALLIANCE_SEC_FB_BATTLE") : G("EMCLUB_ALLIANCE_SEC_FB_FAIL");
            case 13:
                return code == 1 ? G("EMCLUB_ALLIANCE_DIS_FB_OK") : code == 2 ? G("EMCLUB_ALLIANCE_DIS_FB_NOTMASTER") : code == 3 ? G("EMCLUB_ALLIANCE_DIS_FB_NOTCHIEF") : code == 4 ? G("EMCLUB_ALLIANCE_DIS_FB_GUIDMAP") : code == 5 ? G("EMCLUB_ALLIANCE_DIS_FB_BATTLE") : G("EMCLUB_ALLIANCE_DIS_FB_FAIL");
            // Unlisted kinds, including KindGradeName (9), give an empty string, and HandleFb then
            // shows nothing.
            default:
                return string.Empty;
            }
        }
        // " (name)" from the client's own member table, or empty
        private static string NameSuffix(long chaNum)
        {
            // MemberName searches the local roster, so a character not yet received gives no
            // suffix.
            string n = MemberName(chaNum);
            return string.IsNullOrEmpty(n) ? string.Empty : " (" + RanCharName.Display(n) + ")";
        }
        /// <summary>
        /// Public entry to the same text mapping, so other UI can show a reply text without going
        /// through a network message.
        /// </summary>
        public static string FbTextForShot(int kind, int code, long value, string text) { return FbText(kind, code, value, text); }

        // ------------------ local club state ------------------

        private static int ownerChaNum;
        /// <summary>
        /// True from the first roster batch until a batch marked last arrives; the next first batch
        /// clears the roster before adding to it.
        /// </summary>
        private static bool membersReceiving;

        /// <summary>
        /// 0 means no club; InClub, IsMaster and the mark lookups all test this value.
        /// </summary>
        public static int ClubId { get; private set; }
        public static string ClubName { get; private set; } = string.Empty;
        public static int MasterChaNum { get; private set; }
        public static string MasterName { get; private set; } = string.Empty;
        public static int MasterLevel { get; private set; }
        /// <summary>
        /// Set by HandleInfo and again by the optional trailing field of a member grade broadcast.
        /// </summary>
        public static int DeputyChaNum { get; private set; }
        public static int Rank { get; private set; }
        public static int MaxMember { get; private set; }
        public static long OrganizeUnix { get; private set; }
        public static long DissolutionUnix { get; private set; }
        public static long AuthorityUnix { get; private set; }
        public static long NoticeUnix { get; private set; }
        public static string Notice { get; private set; } = string.Empty;
        public static string NoticeBy { get; private set; } = string.Empty;
        public static int MyGrade { get; private set; }
        public static string MyNick { get; private set; } = string.Empty;
        public static int BattleWin { get; private set; }
        public static int BattleDraw { get; private set; }
        public static int BattleLose { get; private set; }
        public static int AllianceChiefId { get; private set; }
        /// <summary>
        /// Storage money, income and channel count are replaced by each full storage message; money
        /// and income can also change through update kind 2.
        /// </summary>
        public static long StorageMoney { get; private set; }
        public static long IncomeMoney { get; private set; }
        public static int StorageChannels { get; private set; }

        public static bool InClub => ClubId != 0;
        /// <summary>
        /// Compares against the logged-in character, so the answer changes when GameSession.ChaNum
        /// changes even if the club state does not.
        /// </summary>
        public static bool IsMaster => InClub && MasterChaNum == GameSession.ChaNum;
        // the master holds every right; others only the sub-master bits of their grade
        public static bool HasAuth(uint flag) { return IsMaster || (MyGrade & (int)SubMasterAll & (int)flag) != 0; }
        public static bool IsSubMaster(int chaNum)
        {
            // A character missing from the local roster always counts as not a sub-master.
            Member m = Find(chaNum);
            return m != null && (m.Grade & (int)SubMasterAll) != 0;
        }

        // sub-master permission bits, in SUBMASTER_OPTION order (1-based)
        public static readonly uint[] SubMasterFlags = { 1u, 2u, 4u, 16u, 8u, 32u };
        public static string SubMasterFlagName(uint flag)
        {
            int idx = Array.IndexOf(SubMasterFlags, flag);
            // A value that isn't one of the six single bits gives an empty name.
            return idx < 0 ? string.Empty : RanGameWord.Get("SUBMASTER_OPTION", idx + 1);
        }
        public static string SubMasterSummary(int flags)
        {
            List<string> names = new List<string>();
            // Names follow SubMasterFlags order, not bit order. Example: flags 24 lists the name
            // for 16 before the name for 8.
            foreach (uint f in SubMasterFlags) if ((flags & (int)f) != 0) names.Add(SubMasterFlagName(f));
            return string.Join(", ", names);
        }

        /// <summary>
        /// Filled in batches by HandleMembers and one at a time by HandleMemberAdd; each character
        /// number appears once after an add, because the add replaces any existing entry.
        /// </summary>
        public static readonly List<Member> Members = new List<Member>();
        /// <summary>
        /// Ten slots indexed by grade index; a slot stays null until HandleGrades fills it, and
        /// Reset clears them all.
        /// </summary>
        public static readonly Grade[] Grades = new Grade[10];
        public static readonly List<AllianceClub> Alliance = new List<AllianceClub>();
        // one bucket per storage channel
        public static readonly List<StorageItem>[] Storage = NewStorage();
        /// <summary>
        /// Club tags of characters seen through broadcasts, keyed by character number: club id,
        /// club name and nick. SetTag removes the entry for club id 0.
        /// </summary>
        private static readonly Dictionary<int, (int, string, string)> tags = new Dictionary<int, (int, string, string)>();

        private static List<StorageItem>[] NewStorage()
        {
            // Builds one empty list per channel, so Storage[c] is never null for 0 <= c < 5.
            var a = new List<StorageItem>[StorageChannelMax];
            for (int i = 0; i < a.Length; i++) a[i] = new List<StorageItem>();
            return a;
        }
        public static event Action Changed;
        public static event Action<int, int, string, string> AskReceived;
        public static event Action StorageChanged;

        public static Member Find(int chaNum)
        {
            // Linear search of the roster that returns the first match, or null.
            foreach (Member m in Members) if (m.ChaNum == chaNum) return m;
            return null;
        }

        // own roster first, then the tags of nearby players
        public static bool IsClubMate(int chaNum)
        {
            // The player themself is never their own clubmate.
            if (InClub && chaNum != GameSession.ChaNum && Find(chaNum) != null) return true;
            // Falls back to broadcast tags for players not in the roster; outside a club ClubId is
            // 0, and the non-zero tag check keeps that from matching.
            return tags.TryGetValue(chaNum, out var t) && t.Item1 != 0 && t.Item1 == ClubId;
        }

        // the chief's club and every allied club, but not our own
        public static bool IsAllianceMate(int chaNum)
        {
            // With no alliance chief, no one counts as an alliance mate.
            if (!InClub || AllianceChiefId == 0) return false;
            // Uses only broadcast tags, so a character whose tag hasn't arrived yet counts as not
            // allied.
            int cid = TagOf(chaNum).Item1;
            if (cid == 0 || cid == ClubId) return false;
            if (cid == AllianceChiefId) return true;
            foreach (var a in Alliance) if (a.ClubId == cid) return true;
            return false;
        }
        public static (int clubId, string name, string nick) TagOf(int chaNum) { return tags.TryGetValue(chaNum, out var t) ? t : (0, string.Empty, string.Empty); }
        public static void SetTag(int chaNum, int clubId, string clubName, string nick)
        {
            // Null names and nicks are stored as empty strings, so TagOf never returns null text.
            if (clubId == 0) tags.Remove(chaNum); else tags[chaNum] = (clubId, clubName ?? string.Empty, nick ?? string.Empty);
        }

        // club state belongs to one character; another character starts clean
        public static void OnWorldAttached()
        {
            // A ChaNum of 0 leaves state alone; the same character entering another world keeps
            // its cached club data.
            if (GameSession.ChaNum != 0 && ownerChaNum != GameSession.ChaNum) { Reset(); ownerChaNum = GameSession.ChaNum; }
            // Tags are cleared on every attach, since nearby players change with the world.
            tags.Clear();
            // Shows our tag at once from cached data, then asks the server for current info, which
            // HandleInfo applies.
            if (InClub) { PlayerNameplate.Local?.SetClubTag(MyNick, ClubName, true, ClubId); SendInfoReq(); }
        }

        public static void Reset()
        {
            // Among the scalar properties only ClubId and ClubName are cleared; InClub and
            // IsMaster read ClubId, so both become false.
            ClubId = 0; ClubName = string.Empty; Members.Clear(); Alliance.Clear(); tags.Clear();
            for (int i = 0; i < Grades.Length; i++) Grades[i] = null;
            for (int i = 0; i < Storage.Length; i++) Storage[i].Clear();
            // Clearing the ask stamps too lets emblems be requested again at once after a reset.
            marks.Clear(); marksHd.Clear(); markAskedAt.Clear(); markHdAskedAt.Clear();
            PlayerNameplate.Local?.SetClubTag(string.Empty, string.Empty, false, 0);
            Changed?.Invoke();
        }

        // ------------------ receive ------------------

        public static bool Handle(uint msgType, byte[] payload)
        {
            // Returns true when this class consumed the message, false so the caller can pass it
            // elsewhere.
            switch ((NetMsgType)msgType)
            {
            case NetMsgType.NET_MSG_CLUB_INFO: HandleInfo(payload); return true;
            case NetMsgType.NET_MSG_CLUB_MEMBERS: HandleMembers(payload); return true;
            case NetMsgType.NET_MSG_CLUB_MEMBER_ADD: HandleMemberAdd(payload); return true;
            case NetMsgType.NET_MSG_CLUB_MEMBER_DEL_BRD: HandleMemberDel(payload); return true;
            case NetMsgType.NET_MSG_CLUB_MEMBER_STATE: HandleMemberState(payload); return true;
            case NetMsgType.NET_MSG_CLUB_GRADES: HandleGrades(payload); return true;
            case NetMsgType.NET_MSG_CLUB_FB: HandleFb(payload); return true;
            case NetMsgType.NET_MSG_CLUB_ASK: HandleAsk(payload); return true;
            case NetMsgType.NET_MSG_CLUB_NOTICE: HandleNotice(payload); return true;
            case NetMsgType.NET_MSG_CLUB_MASTER_CHANGE: HandleMasterChange(payload); return true;
            case NetMsgType.NET_MSG_CLUB_MEMBER_GRADE_BRD: HandleMemberGradeBrd(payload); return true;
            case NetMsgType.NET_MSG_CLUB_DEL: HandleClubDel(payload); return true;
            case NetMsgType.NET_MSG_CLUB_BRD: HandleBrd(payload); return true;
            case NetMsgType.NET_MSG_CLUB_STORAGE: HandleStorage(payload); return true;
            case NetMsgType.NET_MSG_CLUB_STORAGE_UPDATE: HandleStorageUpdate(payload); return true;
            case (NetMsgType)MsgMarkChangeFb: HandleMarkChangeFb(payload); return true;
            case (NetMsgType)MsgMarkInfoFb: HandleMarkInfoFb(payload); return true;
            case (NetMsgType)MsgMarkHdInfoFb: HandleMarkHdInfoFb(payload); return true;
            // HD emblem change replies are consumed without any action.
            case (NetMsgType)MsgMarkHdChangeFb: return true;
            default: return false;
            }
        }

        private static void HandleInfo(byte[] p)
        {
            // Fields are read in wire order on one cursor. A missing trailing field reads as 0 or
            // empty, because a failed read leaves the cursor where it was, so a shorter payload
            // still updates what it carries.
            int at = 0;
            if (!ReadInt(p, ref at, out int id)) return;
            // A zero club id is the server saying we're not in a club.
            if (id == 0) { Reset(); return; }
            ClubId = id;
            ReadStr(p, ref at, out string name); ClubName = name;
            ReadInt(p, ref at, out int master); MasterChaNum = master;
            ReadStr(p, ref at, out string mn); MasterName = mn;
            ReadInt(p, ref at, out int ml); MasterLevel = ml;
            ReadInt(p, ref at, out int dep); DeputyChaNum = dep;
            ReadInt(p, ref at, out int rank); Rank = rank;
            ReadInt(p, ref at, out int mark);
            // Asks for the emblem only when the advertised version is newer than the cached one,
            // and stamps the ask so MarkOf won't repeat it within 8s.
            if (mark > 0 && (!marks.TryGetValue(id, out var mine) || mine.Item1 < mark)) { markAskedAt[id] = Time.realtimeSinceStartup; Send((NetMsgType)MsgMarkInfoReq, new Writer().Int(id).ToArray()); }
            ReadLong(p, ref at, out long org); OrganizeUnix = org;
            ReadLong(p, ref at, out long dis); DissolutionUnix = dis;
            ReadLong(p, ref at, out long aut); AuthorityUnix = aut;
            // won and live are read only to move the cursor to MaxMember and the notice fields.
            ReadInt(p, ref at, out int won); ReadInt(p, ref at, out int max); MaxMember = max;
            ReadInt(p, ref at, out int live);
            ReadLong(p, ref at, out long nt); NoticeUnix = nt;
            ReadStr(p, ref at, out string nc); Notice = nc;
            ReadStr(p, ref at, out string nb); NoticeBy = nb;
            // gn is read to keep the cursor in step with the wire layout.
            ReadStr(p, ref at, out string gn);
            ReadInt(p, ref at, out int grade); MyGrade = grade;
            ReadStr(p, ref at, out string nk); MyNick = nk;
            // alliance list, then the club battle record
            ReadInt(p, ref at, out int chief); AllianceChiefId = chief;
            // The list is rebuilt on every info message; if the count is missing it stays empty.
            Alliance.Clear();
            if (ReadInt(p, ref at, out int ac))
                for (int i = 0; i < ac; i++)
                {
                    // A truncated alliance entry ends the list at the entries read so far.
                    if (!ReadInt(p, ref at, out int aId)) break;
                    ReadStr(p, ref at, out string aName); ReadStr(p, ref at, out string aMaster);
                    Alliance.Add(new AllianceClub { ClubId = aId, Name = aName, MasterName = aMaster });
                }
            // Each battle count keeps its previous value if the payload ends before it.
            if (ReadInt(p, ref at, out int bw)) BattleWin = bw;
            if (ReadInt(p, ref at, out int bd)) BattleDraw = bd;
            if (ReadInt(p, ref at, out int bl)) BattleLose = bl;
            // Records our own tag so tag-based checks and nameplates see our club like any other
            // player's.
            SetTag(GameSession.ChaNum, ClubId, ClubName, MyNick);
            PlayerNameplate.Local?.SetClubTag(MyNick, ClubName, true, ClubId);
            Changed?.Invoke();
        }

        private static void HandleMembers(byte[] p)
        {
            int at = 0;
            // The batch number is read only to move the cursor; a payload without both header ints
            // is ignored.
            if (!ReadInt(p, ref at, out int batch) || !ReadInt(p, ref at, out int count)) return;
            // The first batch after a completed roster replaces it; later batches append.
            if (!membersReceiving) { Members.Clear(); membersReceiving = true; }
            // Max(0, count) keeps a negative count from throwing on list capacity.
            List<Member> batched = new List<Member>(Mathf.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                Member m = ReadMember(p, ref at);
                // A truncated member ends this batch; members already read stay added.
                if (m == null) break;
                Members.Add(m);
                batched.Add(m);
            }
            // the channel tail follows the batch in the same order; older servers omit it
            ReadByte(p, ref at, out byte last);
            // Channels are matched to this batch's members by position; members with no channel
            // entry keep channel 0.
            for (int i = 0; i < batched.Count; i++)
            {
                if (!ReadInt(p, ref at, out int ch)) break;
                batched[i].Channel = ch;
            }
            if (last != 0) membersReceiving = false;
            Changed?.Invoke();
        }

        private static void HandleMemberAdd(byte[] p)
        {
            int at = 0;
            Member m = ReadMember(p, ref at);
            if (m == null) return;
            // The channel is optional; without it the new member stays on channel 0.
            if (ReadInt(p, ref at, out int ch)) m.Channel = ch;
            Member existing = Find(m.ChaNum);
            // An existing entry for the same character is replaced, so the roster never holds it
            // twice.
            if (existing != null) Members.Remove(existing);
            Members.Add(m);
            Changed?.Invoke();
        }

        private static void HandleMemberDel(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int cha)) return;
            ReadByte(p, ref at, out byte forced);
            ReadStr(p, ref at, out string clubName);
            // Removing an unknown character is harmless; Changed still fires.
            Member m = Find(cha);
            if (m != null) Members.Remove(m);
            Changed?.Invoke();
        }

        private static void HandleMemberState(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int cha)) return;
            ReadByte(p, ref at, out byte online);
            ReadInt(p, ref at, out int map);
            ReadInt(p, ref at, out int lvl);
            // hasChan tells whether the optional channel field was present.
            bool hasChan = ReadInt(p, ref at, out int chan);
            Member m = Find(cha);
            // Channel rule: offline always sets 0; online sets the sent channel only if one was
            // present. Example: online with no channel keeps the old value; offline with channel 3
            // still sets 0.
            if (m != null) { m.Online = online != 0; m.MapId = map; m.Level = lvl; if (hasChan || !m.Online) m.Channel = m.Online ? chan : 0; }
            Changed?.Invoke();
        }

        private static void HandleGrades(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int n)) return;
            // At most 10 entries are processed even if n is larger; an index outside 0..9 is
            // skipped but still used up.
            for (int i = 0; i < n && i < Grades.Length; i++)
            {
                if (!ReadInt(p, ref at, out int idx)) break;
                ReadUInt(p, ref at, out uint flag);
                ReadStr(p, ref at, out string gname);
                if (idx >= 0 && idx < Grades.Length) Grades[idx] = new Grade { Index = idx, Flag = flag, Name = gname };
            }
            Changed?.Invoke();
        }

        private static void HandleFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int kind)) return;
            if (!ReadInt(p, ref at, out int code)) return;
            // value and text are optional and default to 0 and empty for replies that don't carry
            // them.
            ReadLong(p, ref at, out long value);
            ReadStr(p, ref at, out string text);
            // successes in the club tone, rejections in the refused tone
            string tip = FbText(kind, code, value, text);
            // IsOkCode picks the color; an empty text shows nothing at all.
            if (!string.IsNullOrEmpty(tip)) { if (IsOkCode(kind, code)) Print(tip); else Refuse(tip); }
        }

        private static void HandleAsk(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int kind)) return;
            if (!ReadInt(p, ref at, out int reqCha)) return;
            ReadStr(p, ref at, out string a);
            ReadStr(p, ref at, out string b);
            // kind is one of AskJoin, AskAuthority or AskAlliance; reqCha is the asking character,
            // which the matching Answer method sends back.
            AskReceived?.Invoke(kind, reqCha, a, b);
        }

        private static bool IsOkCode(int kind, int code)
        {
            // Code 1 is success for every kind. Example: KindDis with code 2 (cancel) and
            // KindSubMaster with code 3 (reset) are the only other codes shown as success.
            if (code == 1) return true;
            return (kind == KindDis && code == 2) || (kind == KindSubMaster && code == 3);
        }

        private static string MemberName(long chaNum)
        {
            // Returns the first matching roster name, or empty when the character isn't listed.
            foreach (Member m in Members) if (m.ChaNum == chaNum) return m.Name;
            return string.Empty;
        }

        private static void HandleNotice(byte[] p)
        {
            int at = 0;
            // Without the time field the message is ignored; the text and author then default to
            // empty.
            if (!ReadLong(p, ref at, out long when)) return;
            ReadStr(p, ref at, out string n);
            ReadStr(p, ref at, out string author);
            NoticeUnix = when;
            Notice = n;
            NoticeBy = author;
            Changed?.Invoke();
        }

        private static void HandleMasterChange(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int master)) return;
            ReadInt(p, ref at, out int level);
            ReadStr(p, ref at, out string name);
            // the previous master loses the flag with the throne
            Member prevMaster = Find(MasterChaNum); if (prevMaster != null) prevMaster.Grade = 0;
            // Our own grade is cleared whether we are the outgoing or the incoming master.
            if (MasterChaNum == GameSession.ChaNum || master == GameSession.ChaNum) MyGrade = 0;
            MasterChaNum = master;
            MasterName = name;
            MasterLevel = level;
            Member m = Find(master); // roster may not have this player yet
            if (m != null) m.Grade = 0;
            Changed?.Invoke();
        }

        private static void HandleMemberGradeBrd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int cha)) return;
            if (!ReadInt(p, ref at, out int grade)) return;
            Member m = Find(cha);
            // Roster entry and own grade are updated separately, so our grade changes even when we
            // aren't in the roster.
            if (m != null) m.Grade = grade;
            if (cha == GameSession.ChaNum) MyGrade = grade;
            // the trailing field is optional; without it the current value stays
            if (ReadInt(p, ref at, out int subCount)) DeputyChaNum = subCount;
            Changed?.Invoke();
        }

        private static void HandleClubDel(byte[] p)
        {
            // Clears everything first, then prints a fixed local text in the club color.
            Reset();
            Print(Tr.T("ยังไม่ได้เข้าคลับ"));
        }

        private static void HandleBrd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int cha)) return;
            if (!ReadInt(p, ref at, out int club)) return;
            ReadStr(p, ref at, out string name);
            ReadStr(p, ref at, out string nick);
            SetTag(cha, club, name, nick);
            // For our own character the nick is also stored, and the nameplate shows a tag only
            // when the club id is non-zero.
            if (cha == GameSession.ChaNum) { MyNick = nick; PlayerNameplate.Local?.SetClubTag(nick, name, club != 0, club); }
            // Remote characters redraw their nameplate tag from the tag table set just above.
            RemotePlayerManager.Instance?.GetPlayer(cha)?.RefreshClubTag();
        }

        private static void HandleStorage(byte[] p)
        {
            int at = 0;
            // All three header fields are required; a short header changes nothing and fires no
            // event.
            if (!ReadLong(p, ref at, out long money)) return;
            if (!ReadLong(p, ref at, out long income)) return;
            if (!ReadInt(p, ref at, out int ch)) return;
            StorageMoney = money;
            IncomeMoney = income;
            StorageChannels = ch;
            // Every channel is emptied before filling, so channels beyond the sent count end up
            // empty. Example: ch=2 fills channels 0 and 1 and leaves 2 to 4 empty.
            for (int c = 0; c < Storage.Length; c++) Storage[c].Clear();
            for (int c = 0; c < ch && c < Storage.Length; c++)
            {
                if (!ReadInt(p, ref at, out int n)) break;
                for (int i = 0; i < n; i++)
                {
                    // A record that fails to read ends that channel; the items read so far stay.
                    if (!WorldNet.TryReadItemRecord(p, ref at, -1, out var it)) break;
                    Storage[c].Add(new StorageItem { Item = it });
                }
            }
            StorageChanged?.Invoke();
        }

        private static void HandleStorageUpdate(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int kind)) return;
            if (!ReadInt(p, ref at, out int ch)) return;
            // Update kinds: 0 adds one item, 1 removes by GUID, 2 replaces both money values; any
            // other kind changes nothing but still raises StorageChanged.
            if (kind == 0)
            {
                if (WorldNet.TryReadItemRecord(p, ref at, -1, out var it) && ch >= 0 && ch < Storage.Length)
                    Storage[ch].Add(new StorageItem { Item = it });
            }
            else if (kind == 1)
            {
                if (ReadLong(p, ref at, out long g) && ch >= 0 && ch < Storage.Length)
                    Storage[ch].RemoveAll(s => s.Item.Guid == g);
            }
            else if (kind == 2)
            {
                // Missing money fields read as 0 and are stored as 0.
                ReadLong(p, ref at, out long money);
                ReadLong(p, ref at, out long income);
                StorageMoney = money;
                IncomeMoney = income;
            }
            StorageChanged?.Invoke();
        }

        // ------------------ send ------------------

        public static void CreateClub(int npcGaeaId, string name)
        { Send(NetMsgType.NET_MSG_CLUB_NEW, new Writer().Int(npcGaeaId).Str(name).ToArray()); }

        /// <summary>
        /// Empty body; the answer comes back as NET_MSG_CLUB_INFO and is applied by HandleInfo.
        /// </summary>
        public static void SendInfoReq()
        { Send(NetMsgType.NET_MSG_CLUB_INFO_REQ, Array.Empty<byte>()); }

        /// <summary>
        /// Body is the target character number, then a string with a length prefix; a null name
        /// goes as an empty string.
        /// </summary>
        public static void InviteMember(int chaNum, string name)
        { Send(NetMsgType.NET_MSG_CLUB_MEMBER_REQ, new Writer().Int(chaNum).Str(name ?? string.Empty).ToArray()); }

        /// <summary>
        /// masterChaNum should be the reqCha from the AskReceived join event; the answer goes as
        /// byte 1 or 0.
        /// </summary>
        public static void AnswerJoin(int masterChaNum, bool ok)
        { Send(NetMsgType.NET_MSG_CLUB_MEMBER_ANS, new Writer().Int(masterChaNum).Byte((byte)(ok ? 1 : 0)).ToArray()); }

        /// <summary>
        /// The result arrives as a feedback message of kind 3.
        /// </summary>
        public static void KickMember(int chaNum)
        { Send(NetMsgType.NET_MSG_CLUB_MEMBER_DEL, new Writer().Int(chaNum).ToArray()); }

        /// <summary>
        /// Empty body; the result arrives as a feedback message of kind 4.
        /// </summary>
        public static void Leave()
        { Send(NetMsgType.NET_MSG_CLUB_SECEDE, Array.Empty<byte>()); }

        /// <summary>
        /// Asks to pass leadership to chaNum; the result arrives as feedback kind 5, or the target
        /// gets an AskAuthority prompt.
        /// </summary>
        public static void HandOver(int chaNum)
        { Send(NetMsgType.NET_MSG_CLUB_AUTHORITY_REQ, new Writer().Int(chaNum).ToArray()); }

        /// <summary>
        /// Answer to an AskAuthority prompt; no character number is sent.
        /// </summary>
        public static void AnswerHandOver(bool ok)
        { Send(NetMsgType.NET_MSG_CLUB_AUTHORITY_ANS, new Writer().Byte((byte)(ok ? 1 : 0)).ToArray()); }

        /// <summary>
        /// The NPC id is sent with the request; the result arrives as feedback kind 6.
        /// </summary>
        public static void RankUp(int npcGaeaId)
        { Send(NetMsgType.NET_MSG_CLUB_RANK_UP, new Writer().Int(npcGaeaId).ToArray()); }

        /// <summary>
        /// A null nick goes as an empty string; the result arrives as feedback kind 7.
        /// </summary>
        public static void SetNick(string nick)
        { Send(NetMsgType.NET_MSG_CLUB_NICK, new Writer().Str(nick ?? string.Empty).ToArray()); }

        /// <summary>
        /// The new notice comes back through HandleNotice, and the result through feedback kind 8.
        /// </summary>
        public static void SetNotice(string notice)
        { Send(NetMsgType.NET_MSG_CLUB_NOTICE_REQ, new Writer().Str(notice ?? string.Empty).ToArray()); }

        // the member's sub-master permission bits (low six bits only)
        public static void SetMemberFlags(int chaNum, uint flags)
        { Send(NetMsgType.NET_MSG_CLUB_MEMBER_GRADE, new Writer().Int(chaNum).Int((int)flags & 0x3F).ToArray()); }
        // call sites passing a grade now post it as the flag word
        public static void SetMemberGrade(int chaNum, int grade)
        { SetMemberFlags(chaNum, (uint)grade); }

        // grade names are fixed by the server
        public static void SetGradeName(int index, string name) { }

        // grade flags are fixed by the server
        public static void SetGradeFlag(int index, uint flag) { }

        /// <summary>
        /// Byte 1 asks to cancel a pending dissolution; a successful cancel comes back as kind 1
        /// code 2.
        /// </summary>
        public static void DissolveClub(bool cancel)
        { Send(NetMsgType.NET_MSG_CLUB_DISSOLVE_REQ, new Writer().Byte((byte)(cancel ? 1 : 0)).ToArray()); }

        /// <summary>
        /// The storage contents arrive as NET_MSG_CLUB_STORAGE, which HandleStorage applies.
        /// </summary>
        public static void StorageReq(int npcGaeaId)
        { Send(NetMsgType.NET_MSG_CLUB_STORAGE_REQ, new Writer().Int(npcGaeaId).ToArray()); }

        /// <summary>
        /// Moves the item with this GUID out of the given channel; the change comes back as a
        /// storage update.
        /// </summary>
        public static void StorageToInven(int channel, long guid)
        { Send(NetMsgType.NET_MSG_CLUB_STORAGE_TO_INVEN, new Writer().Int(channel).Long(guid).ToArray()); }

        /// <summary>
        /// Sends the channel, the item GUID and a count.
        /// </summary>
        public static void InvenToStorage(int channel, long guid, int count)
        { Send(NetMsgType.NET_MSG_CLUB_INVEN_TO_STORAGE, new Writer().Int(channel).Long(guid).Int(count).ToArray()); }

        /// <summary>
        /// Deposited amount; the new totals come back through storage update kind 2 or a full
        /// storage message.
        /// </summary>
        public static void StorageSaveMoney(long money)
        { Send(NetMsgType.NET_MSG_CLUB_STORAGE_SAVE_MONEY, new Writer().Long(money).ToArray()); }

        /// <summary>
        /// Withdrawn amount, sent as a 64-bit value.
        /// </summary>
        public static void StorageDrawMoney(long money)
        { Send(NetMsgType.NET_MSG_CLUB_STORAGE_DRAW_MONEY, new Writer().Long(money).ToArray()); }

        /// <summary>
        /// The argument is a character number, sent as the target of the alliance request.
        /// </summary>
        public static void AllianceReq(int chaNum)
        { Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_REQ, new Writer().Int(chaNum).ToArray()); }
        /// <summary>
        /// Answer to an AskAlliance prompt, echoing the asking character.
        /// </summary>
        public static void AnswerAlliance(int reqChaNum, bool ok)
        { Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_ANS, new Writer().Int(reqChaNum).Byte((byte)(ok ? 1 : 0)).ToArray()); }
        /// <summary>
        /// Removes the allied club with this club id.
        /// </summary>
        public static void AllianceDel(int clubId) { Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_DEL_REQ, new Writer().Int(clubId).ToArray()); }
        /// <summary>
        /// Empty body; the result arrives as feedback kind 12.
        /// </summary>
        public static void AllianceSec() { Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_SEC_REQ, Array.Empty<byte>()); }
        /// <summary>
        /// Empty body; the result arrives as feedback kind 13.
        /// </summary>
        public static void AllianceDis() { Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_DIS_REQ, Array.Empty<byte>()); }

        private static void Send(NetMsgType type, byte[] body)
        {
            // Without a network manager the request is dropped and no feedback comes back.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        // ------------------ wire helpers ------------------

        private static bool ReadInt(byte[] p, ref int at, out int v) { v = 0; if (p == null || at + 4 > p.Length) return false; v = BitConverter.ToInt32(p, at); at += 4; return true; }
        /// <summary>
        /// Every reader shown here returns false with a default value and an unmoved cursor when
        /// the bytes run out; handlers rely on this to treat trailing fields as optional.
        /// </summary>
        private static bool ReadUInt(byte[] p, ref int at, out uint v) { v = 0; if (p == null || at + 4 > p.Length) return false; v = BitConverter.ToUInt32(p, at); at += 4; return true; }
        private static bool ReadLong(byte[] p, ref int at, out long v) { v = 0; if (p == null || at + 8 > p.Length) return false; v = BitConverter.ToInt64(p, at); at += 8; return true; }
        private static bool ReadByte(byte[] p, ref int at, out byte v) { v = 0; if (p == null || at + 1 > p.Length) return false; v = p[at]; at += 1; return true; }
        /// <summary>
        /// Strings are a two-byte length followed by UTF-8 bytes. Example: 03 00 61 62 63 gives
        /// "abc" and moves the cursor 5 bytes. If the body is short, it returns false with the
        /// cursor already past the two-byte prefix.
        /// </summary>
        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            int len = BitConverter.ToUInt16(p, at); at += 2;
            if (at + len > p.Length) return false;
            if (len > 0) { v = Encoding.UTF8.GetString(p, at, len); at += len; }
            return true;
        }

        /// <summary>
        /// Sub-master permission bits; SubMasterAll (63) is the union of all six, used as the mask
        /// in HasAuth and IsSubMaster.
        /// </summary>
        public const uint AuthJoin = 1;
        public const uint AuthKick = 2;
        public const uint AuthNotice = 4;
        public const uint AuthCd = 8;
        public const uint AuthMark = 16;
        public const uint AuthDeathMatch = 32;
        public const uint SubMasterAll = 63;

        public const bool Ep9Extras = false;
        public const int AllianceMaxClubs = 2;
        /// <summary>
        /// The same values as the fallbacks FbText uses when a creation reply carries 0.
        /// </summary>
        public const int NewPartyNum = 5, NewMasterLevel = 15;
        public const long NewPay = 300000;
        public const int JoinBlockDays = 0;    // no rejoin cooldown
        public const int DissolutionDays = 1;

        /// <summary>
        /// Values of the first AskReceived argument, telling which prompt to show.
        /// </summary>
        public const int AskJoin = 0, AskAuthority = 1, AskAlliance = 2;
        // club emblem messages
        private const uint MsgMarkChange = 9791, MsgMarkChangeFb = 9792, MsgMarkInfoReq = 9793, MsgMarkInfoFb = 9794;
        private const uint MsgMarkHdChange = 9795, MsgMarkHdChangeFb = 9796, MsgMarkHdInfoReq = 9797, MsgMarkHdInfoFb = 9798;
        // MsgMarkChangeFb: 1 ok, 2 too soon, anything else failed

        public const int MarkW = 16, MarkH = 11, MarkBytes = MarkW * MarkH * 4; // ARGB32, y-down from the top-left
        /// <summary>
        /// Minimum gap between emblem requests for the same club; both the standard and HD tables
        /// use it.
        /// </summary>
        private const float MarkAskRetrySeconds = 8f;

        // feedback kinds of the club reply message
        public const int KindNew = 0, KindDis = 1, KindMemberReq = 2, KindMemberDel = 3;
        /// <summary>
        /// Values of the first field of a club feedback message, as used by FbText and IsOkCode.
        /// </summary>
        public const int KindSecede = 4, KindAuthority = 5, KindRank = 6, KindNick = 7;
        public const int KindNotice = 8, KindGradeName = 9, KindAllianceReq = 10, KindAllianceDel = 11;
        public const int KindAllianceSec = 12, KindAllianceDis = 13, KindStorageUser = 14;
        public const int KindSubMaster = 15;

        /// <summary>
        /// Size of the Storage array; HandleStorage and HandleStorageUpdate ignore channels outside
        /// 0..4.
        /// </summary>
        public const int StorageChannelMax = 5;

        /// <summary>
        /// One roster entry; ReadMember fills it in wire order, and state, grade and master-change
        /// messages update it in place.
        /// </summary>
        public sealed class Member
        {
            public int ChaNum;
            public string Name = string.Empty;
            public int ClassIndex;
            public int Level;
            public int Grade;
            public string Nick = string.Empty;
            public int MapId;
            public int Channel;
            public bool Online;
            public long LastPlayUnix;
        }

        /// <summary>
        /// One club grade slot as sent by HandleGrades: its index, permission bits and display
        /// name.
        /// </summary>
        public sealed class Grade
        {
            public int Index;
            public uint Flag;
            public string Name = string.Empty;
        }

        // an allied club
        public sealed class AllianceClub
        {
            /// <summary>
            /// An allied club as listed in the info message; its ClubId is matched against player
            /// tags in IsAllianceMate.
            /// </summary>
            public int ClubId;
            public string Name = string.Empty;
            public string MasterName = string.Empty;
        }

        public sealed class StorageItem
        {
            /// <summary>
            /// An item record read by WorldNet.TryReadItemRecord; its Guid is the key for storage
            /// removals.
            /// </summary>
            public GameSession.OwnedItem Item;
        }

        /// <summary>
        /// Appends the BitConverter bytes of each value in call order, so the chain order is the
        /// wire order; ToArray returns the finished body.
        /// </summary>
        internal sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(64);
            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer UShort(ushort v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Bytes(byte[] b) { bytes.AddRange(b); return this; }
            public Writer UInt(uint v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Long(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Str(string s)
            {
                byte[] raw = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Strings longer than 65535 bytes are cut to that length so the length fits the
                // two-byte prefix.
                if (raw.Length > ushort.MaxValue) Array.Resize(ref raw, ushort.MaxValue);
                bytes.AddRange(BitConverter.GetBytes((ushort)raw.Length));
                bytes.AddRange(raw);
                return this;
            }
            public byte[] ToArray() { return bytes.ToArray(); }
        }

        /// <summary>
        /// Reads a member in the order number, class, level, grade, map, online byte, last-play
        /// time, name and nick; any short field returns null, with the cursor left wherever the
        /// reads stopped.
        /// </summary>
        private static Member ReadMember(byte[] p, ref int at)
        {
            var m = new Member();
            if (!ReadInt(p, ref at, out m.ChaNum)) return null;
            if (!ReadInt(p, ref at, out m.ClassIndex)) return null;
            if (!ReadInt(p, ref at, out m.Level)) return null;
            if (!ReadInt(p, ref at, out m.Grade)) return null;
            if (!ReadInt(p, ref at, out m.MapId)) return null;
            if (!ReadByte(p, ref at, out byte online)) return null;
            m.Online = online != 0;
            if (!ReadLong(p, ref at, out m.LastPlayUnix)) return null;
            if (!ReadStr(p, ref at, out m.Name)) return null;
            if (!ReadStr(p, ref at, out m.Nick)) return null;
            return m;
        }
    }
}
