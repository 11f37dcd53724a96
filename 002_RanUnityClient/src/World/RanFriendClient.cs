/*
 * Keeps the client's friend and block list in step with the server and sends friend actions,
 * including warping to a friend. Handle routes incoming friend messages to parsers that walk the
 * payload with the Read helpers and then raise Changed for the UI. Outgoing requests are built
 * with Writer and sent through Send. Friends, the unblocking set and the move-wait state are
 * shared across handlers. The move flow runs in order: MoveTo records lastMoveName, a MoveReq
 * reply starts the wait, and a channel reply may store PendingWarpName so that TryResumeWarp can
 * retry after the channel switch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanFriendClient
    {
        public sealed class Friend
        {
            public int ChaNum;
            /// <summary>
            /// Flag holds the raw server value; the Is* properties below compare it with the Flag
            /// constants, so a value outside -1..2 matches none of them.
            /// </summary>
            public int Flag;         // -1 block / 0 off / 1 valid / 2 betray
            public int Channel;
            public string Name = string.Empty;
            public bool Online;
            public bool IsBlock => Flag == FlagBlock;
            public bool IsValid => Flag == FlagValid;
            public bool IsBetray => Flag == FlagBetray;
        }

        public const int FlagBlock = -1, FlagOff = 0, FlagValid = 1, FlagBetray = 2;
        public const int AddFbFail = 0, AddFbOk = 1, AddFbRefuse = 2, AddFbAbsence = 3;
        public const int MoveFail = 0, MoveOk = 1, MoveNoItem = 2, MoveFriendCondition = 3, MoveMyCondition = 4,
            MovePkCondition = 5, MoveMapCondition = 6, MoveFriendChannel = 7, MoveImmovable = 8,
            MoveFriendBlock = 9, MoveFriendOff = 10, MovePartyBlock = 11, MoveVerifiedMap = 12,
            MoveReq = 13, MoveCancel = 14;

        /// <summary>
        /// Holds friends and blocked names together, told apart only by Flag; handlers change
        /// entries in place, so UI code should re-read after Changed rather than cache entries.
        /// </summary>
        public static readonly List<Friend> Friends = new List<Friend>();
        /// <summary>
        /// Used as the cap for both FriendCount in Add and BlockCount in Block.
        /// </summary>
        public const int MaxFriends = 200;

        public static event Action Changed;

        const uint MsgMoveCancel = 10761;

        // <summary>กำลังรอ warp หาเพื่อน 0 = ไม่ได้รอ</summary>
        public static float MoveWaitUntil { get; private set; }
        public static string MoveWaitName { get; private set; } = string.Empty;
        public const float MoveWaitSeconds = 10f;
        public static event Action MoveWaitChanged;

        /// <summary>
        /// The character number that owns the current list; OnWorldAttached compares against it so
        /// that a different character never sees the previous one's friends.
        /// </summary>
        private static int ownerChaNum;

        // INFO อาจเป็น full list หรือ partial; นับว่า full หลัง OPTION_STATS ครั้งนั้นครั้งเดียว
        private static bool expectFullList;

        // ==================== UI ====================
        public static string PendingRequest { get; private set; }

        /// <summary>
        /// Called by AnswerAdd and by UI that dismisses the request; only the latest ADD_LURE name
        /// is kept, so a second request before answering overwrites the first.
        /// </summary>
        public static void ClearPendingRequest()
        {
            PendingRequest = null;
        }

        /// <summary>
        /// Yields every entry that is not blocked, so off and betray entries appear here as well as
        /// valid ones.
        /// </summary>
        public static IEnumerable<Friend> Valid
        {
            get { foreach (Friend f in Friends) if (!f.IsBlock) yield return f; }
        }
        public static IEnumerable<Friend> Blocked
        {
            get { foreach (Friend f in Friends) if (f.IsBlock) yield return f; }
        }
        /// <summary>
        /// Counts valid and betray entries but not off ones, and this is the number Add checks
        /// against MaxFriends; for example 199 valid plus 1 betray already hits the cap of 200.
        /// </summary>
        public static int FriendCount
        {
            get
            {
                int n = 0;
                foreach (Friend f in Friends) if (f.IsValid || f.IsBetray) n++;
                return n;
            }
        }
        public static int BlockCount
        {
            get
            {
                int n = 0;
                foreach (Friend f in Friends) if (f.IsBlock) n++;
                return n;
            }
        }
        /// <summary>
        /// Exact ordinal match that returns the first hit, so names differing only in case count as
        /// different people.
        /// </summary>
        public static Friend Find(string name)
        {
            foreach (Friend f in Friends)
                if (string.Equals(f.Name, name, StringComparison.Ordinal)) return f;
            return null;
        }

        // ==================== รับจาก server ====================
        public static void OnWorldAttached()
        {
            // The list is cleared only when the character changes; re-attaching the same character
            // keeps the old entries until the full list arrives.
            if (ownerChaNum != GameSession.ChaNum)
            {
                Friends.Clear();
                ownerChaNum = GameSession.ChaNum;
            }
            // A warp wait cannot survive a world change, so it is ended before the list is
            // requested again.
            EndMoveWait();
            SendListReq();
        }
        /// <summary>
        /// Returns true when the message type belongs to the friend system and was consumed, and
        /// false so the caller can try other handlers.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_FRIEND_INFO: HandleInfo(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_ADD_LURE: HandleAddLure(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_ADD_FB: HandleAddFb(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_DEL_FB: HandleDelFb(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_BLOCK_FB: HandleBlockFb(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_STATE: HandleState(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_MOVE_FB: HandleMoveFb(payload); return true;
                default: return false;
            }
        }

        // { int count; { int cn; int flag; char online; int channel; unsigned short len; char name[len]; } * count }
        static void HandleInfo(byte[] p)
        {
            int at = 0;
            // Returning here leaves expectFullList set, so a too-short INFO does not use up the
            // pending full-list replacement.
            if (!ReadInt(p, ref at, out int count)) return;
            // The flag is cleared before parsing, so only the first INFO after SendListReq
            // replaces the list; later ones merge.
            bool fullList = expectFullList;
            expectFullList = false;
            if (fullList) Friends.Clear();

            for (int i = 0; i < count; i++)
            {
                Friend f = new Friend();
                // Each entry takes 15 bytes plus the name length; a truncated entry stops the loop
                // but keeps the entries parsed before it, and Changed still fires.
                if (!ReadInt(p, ref at, out f.ChaNum) || !ReadInt(p, ref at, out f.Flag) || !ReadByte(p, ref at, out byte on) ||
                    !ReadInt(p, ref at, out f.Channel) || !ReadStr(p, ref at, out f.Name)) break;
                f.Online = on != 0;

                if (fullList) Friends.Add(f);
                else
                {
                    // A partial update matches by character number first and falls back to name,
                    // so a renamed character updates its existing row instead of adding a
                    // duplicate.
                    Friend old = FindByChaNum(f.ChaNum) ?? Find(f.Name);
                    if (old != null)
                    {
                        old.ChaNum = f.ChaNum;
                        old.Flag = f.Flag;
                        old.Online = f.Online;
                        old.Channel = f.Channel;
                        old.Name = f.Name;
                    }
                    else
                    {
                        Friends.Add(f);
                        // Only brand-new valid entries announce themselves; a blocked or off
                        // newcomer is added without a message.
                        if (f.IsValid) Print(Ep7Net.Printf(RanGameText.Get("FRIEND_ADD_OK"), Show(f.Name)));
                    }
                }
            }
            Changed?.Invoke();
        }

        // { unsigned short len; char name[len]; }
        static void HandleAddLure(byte[] p)
        {
            int at = 0;
            if (!ReadStr(p, ref at, out string who)) return;
            // Stored for the UI and also pushed through AddRequest; AnswerAdd needs the same name
            // back to reply.
            PendingRequest = who;
            AddRequest?.Invoke(who);
        }
        public static event Action<string> AddRequest;

        // { int flag; unsigned short len; char name[len]; } - flag = AddFbOk/... ไม่ใช่ bool
        static void HandleAddFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int flag)) return;
            // The name read is allowed to fail; who then stays empty and the message shows an
            // empty name.
            ReadStr(p, ref at, out string who);
            string name = Show(who);
            switch (flag)
            {
                case AddFbOk: Print(Ep7Net.Printf(RanGameText.Get("FRIEND_ADD_OK"), name)); break;
                case AddFbRefuse: Refuse(Ep7Net.Printf(RanGameText.Get("FRIEND_ADD_REFUSE"), name)); break;
                case AddFbAbsence: Refuse(Ep7Net.Printf(RanGameText.Get("EMFRIENDADD_ABSENCE"), name)); break;
                // Any flag other than Ok, Refuse or Absence, including AddFbFail, is shown as a
                // generic failure.
                default: Refuse(Ep7Net.Printf(RanGameText.Get("FRIEND_ADD_FAIL"), name)); break;
            }
        }

        // { int flag; unsigned short len; char name[len]; } - flag = AddFbOk(1) / fail
        static void HandleDelFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int flag)) return;
            ReadStr(p, ref at, out string who);
            Friend removed = Find(who);
            // Removed whatever the flag, so a failed delete also clears the pending unblock entry;
            // the result decides whether the message is shown.
            bool unblocked = unblocking.Remove(who ?? string.Empty);
            // A failed delete leaves the entry in place, and Changed still fires.
            if (flag == AddFbOk && removed != null) Friends.Remove(removed);
            if (!unblocked)
            {
                if (flag == AddFbOk) Print(Ep7Net.Printf(RanGameText.Get("FRIEND_DEL_OK"), Show(who)));
                else Refuse(Ep7Net.Printf(RanGameText.Get("FRIEND_DEL_FAIL"), Show(who)));
            }
            Changed?.Invoke();
        }

        // { int flag; unsigned short len; char name[len]; } - flag 1 = block, 2 = unblock, อื่น ๆ = fail
        static void HandleBlockFb(byte[] p)
        {
            int at = 0;
            // Does not touch Friends; only the notice and the unblocking set change here.
            if (!ReadInt(p, ref at, out int flag)) return;
            ReadStr(p, ref at, out string who);
            string name = Show(who);
            if (flag == 1) Print(Ep7Net.Printf(RanGameText.Get("EMFRIENDBLOCK_ON"), name));
            else if (flag == 2) Print(Ep7Net.Printf(RanGameText.Get("EMFRIENDBLOCK_OFF"), name));
            else
            {
                // On failure the name is dropped from unblocking so a later, unrelated DEL_FB for
                // it is not silenced.
                unblocking.Remove(who ?? string.Empty);
                Refuse(Ep7Net.Printf(RanGameText.Get("EMFRIENDBLOCK_FAIL"), name));
            }
            Changed?.Invoke();
        }

        // { unsigned short len; char name[len]; int flag; char online; int channel; }
        static void HandleState(byte[] p)
        {
            int at = 0;
            if (!ReadStr(p, ref at, out string who)) return;
            // The trailing reads ignore failure; each missing field comes out as 0, so a short
            // payload marks the friend flag off, offline, channel 0.
            ReadInt(p, ref at, out int flag);
            ReadByte(p, ref at, out byte on);
            ReadInt(p, ref at, out int channel);
            // Matched by name only; a state for someone not in the list is ignored, though Changed
            // still fires.
            Friend f = Find(who);
            if (f != null)
            {
                bool was = f.Online;
                f.Flag = flag;
                f.Online = on != 0;
                f.Channel = channel;
                // Announces only valid friends and only when Online actually flips, so repeated
                // identical states stay silent.
                if (f.IsValid && was != f.Online)
                    Print(Ep7Net.Printf(RanGameText.Get(f.Online ? "FRIEND_ONLINE" : "FRIEND_OFFLINE"), Show(who)));
            }
            Changed?.Invoke();
        }

        // ==================== ส่ง ====================
        public static void SendListReq()
        {
            // Set before sending so that the next INFO reply is treated as the complete list.
            expectFullList = true;
            Send(NetMsgType.NET_MSG_OPTION_STATS, Array.Empty<byte>());
        }
        public static void Add(string name)
        {
            // Trimmed before the self-check, so " Me " is still recognized as the player's own
            // name and nothing is sent.
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0 || string.Equals(name, GameSession.Name, StringComparison.Ordinal)) return;
            Friend old = Find(name);
            // An existing blocked or off entry with this name does not stop the request; only a
            // valid friend does.
            if (old != null && old.IsValid)
            {
                Refuse(Ep7Net.Printf(RanGameText.Get("FRIEND_ADD_ALREADY"), Show(name)));
                return;
            }
            if (FriendCount >= MaxFriends)
            {
                Refuse(Ep7Net.Printf(RanGameText.Get("FRIEND_ADD_MAX"), MaxFriends));
                return;
            }
            Send(NetMsgType.NET_MSG_FRIEND_ADD, new Writer().Str(name).ToArray());
            Print(Tr.F("ส่งคำขอเป็นเพื่อนถึง {0} แล้ว - รออีกฝ่ายตอบรับ", Show(name)));
        }
        public static void AnswerAdd(bool ok, string reqName)
        {
            ClearPendingRequest();
            // The answer is a one-byte accept flag (1 or 0) followed by the requester's
            // length-prefixed name.
            Send(NetMsgType.NET_MSG_FRIEND_ADD_ANS, new Writer().Byte((byte)(ok ? 1 : 0)).Str(reqName).ToArray());
        }
        public static void Del(string name, int unusedDelFlag = 0)
        {
            // Sends the name as given, without the trimming that Add and Block do.
            Send(NetMsgType.NET_MSG_FRIEND_DEL, new Writer().Str(name).ToArray());
        }
        public static void Block(string name, bool block = true)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0 || string.Equals(name, GameSession.Name, StringComparison.Ordinal)) return;
            if (block)
            {
                Friend old = Find(name);
                if (old != null && old.IsBlock)
                {
                    Refuse(Ep7Net.Printf(RanGameText.Get("FRIEND_BLOCK_ADD_ALREADY"), Show(name)));
                    return;
                }
                // The block cap is checked only for names not already in the list; a friend
                // already listed can always be turned into a block.
                if (old == null && BlockCount >= MaxFriends)
                {
                    Refuse(Ep7Net.Printf(RanGameText.Get("FRIEND_ADD_MAX"), MaxFriends));
                    return;
                }
            }
            else
            {
                // Remembered so that HandleDelFb does not print a "deleted" message for the reply
                // to this unblock.
                unblocking.Add(name);
            }
            // The body is one byte (1 block, 0 unblock) followed by the length-prefixed name.
            Send(NetMsgType.NET_MSG_FRIEND_BLOCK, new Writer().Byte((byte)(block ? 1 : 0)).Str(name).ToArray());
        }
        public static void Unblock(string name) { Block(name, false); }
        public static void MoveTo(string name)
        {
            // Checks are local: the friend must be listed and online, and the bag must hold an
            // item whose table entry says IsFriendCard; the server can still refuse.
            Friend f = Find(name);
            if (f == null) { Refuse(RanGameText.Get("EM2FRIEND_FB_FAIL")); return; }
            if (!f.Online) { Refuse(RanGameText.Get("EM2FRIEND_FB_FRIEND_CONDITION")); return; }
            bool hasCard = false;
            foreach (GameSession.OwnedItem it in GameSession.Bag)
                if ((RanItemTable.Get(it.MainId, it.SubId)?.IsFriendCard) ?? false) { hasCard = true; break; }
            if (!hasCard) { Refuse(RanGameText.Get("EM2FRIEND_FB_NO_ITEM")); return; }
            // Kept for StartMoveWait and for the channel-switch resume in HandleMoveFb; it is set
            // only when the request is actually sent.
            lastMoveName = name;
            Send(NetMsgType.NET_MSG_FRIEND_MOVE_REQ, new Writer().Str(name).ToArray());
        }

        public static void CancelMove()
        {
            // Sends nothing unless a wait is active; the wait itself ends when the server answers
            // with MoveCancel or another result.
            if (MoveWaitUntil <= 0) return;
            Send((NetMsgType)MsgMoveCancel, Array.Empty<byte>());
        }

        static string lastMoveName;
        /// <summary>
        /// Set only after RanChannelTransfer.SwitchTo succeeds; TryResumeWarp consumes it once.
        /// </summary>
        public static string PendingWarpName;     // จำไว้ว่าตั้งใจจะวาร์ปหา "ใคร" ระหว่างขั้นย้ายชาแนล
        public static int PendingWarpChannel;

        // เรียกหลังย้ายชาแนลเสร็จ - ถ้าอยู่ชาแนลที่ตั้งใจแล้วค่อยยิง MOVE_REQ ซ้ำ
        public static void TryResumeWarp()
        {
            string name = PendingWarpName;
            if (string.IsNullOrEmpty(name)) return;
            // Cleared before the channel check, so if the player landed on a different channel the
            // warp is dropped, not retried later.
            PendingWarpName = null;
            if (GameSession.ChannelNo != PendingWarpChannel) return;
            MoveTo(name);
        }

        static void StartMoveWait()
        {
            // The deadline is on the real-time clock: started at 125.0 s it reads 135.0 s, and it
            // is not cleared here when reached.
            MoveWaitUntil = Time.realtimeSinceStartup + MoveWaitSeconds;
            MoveWaitName = lastMoveName ?? string.Empty;
            MoveWaitChanged?.Invoke();
            // The wait window opens only if the HUD and its canvas exist; the event fires either
            // way.
            Transform c = UI.Hud.RanHudWindows.Instance != null ? UI.Hud.RanHudWindows.Instance.Canvas : null;
            if (c != null) UI.Hud.RanFriendMoveWaitWindow.Open(c);
        }
        static void EndMoveWait()
        {
            // MoveWaitChanged fires only when a wait was really active, so repeated calls do not
            // spam listeners.
            if (MoveWaitUntil <= 0) return;
            MoveWaitUntil = 0;
            MoveWaitChanged?.Invoke();
        }
        /// <summary>
        /// Starts the wait UI for a given name without sending any request.
        /// </summary>
        public static void SampleMoveWait(string name)
        {
            lastMoveName = name;
            StartMoveWait();
        }

        static void HandleMoveFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int flag)) return;
            // MoveReq means the server accepted and is counting down; every other flag ends the
            // wait.
            if (flag == MoveReq)
            {
                StartMoveWait();
                Print(Tr.F("กำลังวาร์ปไปหา {0} ใน {1} วินาที - กดยกเลิกได้", Show(lastMoveName), MoveFriendOff));
                return;
            }
            EndMoveWait();
            if (flag == MoveCancel) { Print(Tr.T("ยกเลิกการวาร์ปหาเพื่อนแล้ว")); return; }
            // เพื่อนอยู่คนละชาแนล: ย้ายชาแนลอัตโนมัติแล้ว warp ต่อให้
            if (flag == MoveFriendChannel && ReadInt(p, ref at, out int ch) && ch > 0 && lastMoveName != null
                && RanChannelTransfer.SwitchTo(ch))
            {
                PendingWarpName = lastMoveName;
                PendingWarpChannel = ch;
                Print(Tr.F("เพื่อนอยู่ชาแนล {0} - กำลังย้ายไปชาแนล {0} แล้ววาปหาเพื่อนให้อัตโนมัติ", ch));
                return;
            }
            string key;
            switch (flag)
            {
                case MoveOk: key = "EM2FRIEND_FB_OK"; break;
                case MoveNoItem: key = "EM2FRIEND_FB_NO_ITEM"; break;
                case MoveFriendCondition: key = "EM2FRIEND_FB_FRIEND_CONDITION"; break;
                case MoveMyCondition: key = "EM2FRIEND_FB_MY_CONDITION"; break;
                case MovePkCondition: key = "EM2FRIEND_FB_PK_CONDITION"; break;
                case MoveMapCondition: key = "EM2FRIEND_FB_MAP_CONDITION"; break;
                case MoveFriendChannel: key = "EM2FRIEND_FB_FRIEND_CHANNEL"; break;
                case MoveImmovable: key = "EM2FRIEND_FB_IMMOVABLE"; break;
                case MoveFriendBlock: key = "EM2FRIEND_FB_FRIEND_BLOCK"; break;
                case MoveFriendOff: key = "EM2FRIEND_FB_FRIEND_OFF"; break;
                case MovePartyBlock: key = "EM2FRIEND_FB_PARTY_BLOCK"; break;
                case MoveVerifiedMap: key = "EM2FRIEND_FB_USER_VERIFIED_MAP_ENTRY_BLOCK"; break;
                default: key = "EM2FRIEND_FB_FAIL"; break;
            }
            // Success goes out as a normal line and every other result as a refused line; the PK
            // case replaces the table text with the player's current BrightPoint.
            if (flag == MoveOk) Print(RanGameText.Get(key));
            else if (flag == MovePkCondition)
                Refuse(Tr.F("วาร์ปหาเพื่อนไม่ได้: ค่าความเลวของคุณสูงเกินไป (ตอนนี้ {0})\nค่าจะฟื้นเอง +1 ทุก 20 นาทีที่ออนไลน์และไม่ตาย", RanPvpClient.BrightPoint));
            else Refuse(RanGameText.Get(key));
        }
        static void Send(NetMsgType type, byte[] body)
        {
            // With no network manager the packet is silently dropped, and callers that already
            // printed a notice are not told.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        // ==================== helper ====================
        static Friend FindByChaNum(int chaNum)
        {
            foreach (Friend f in Friends)
                if (f.ChaNum == chaNum) return f;
            return null;
        }
        static string Show(string name) { return RanCharName.Display(name ?? string.Empty); }
        static void Print(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            UI.Hud.RanHudMobile.Instance?.AddChatLine(text, RanChatType.No);
            UI.Hud.RanHudMobile.Instance?.ShowNotice(text);
        }
        static void Refuse(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            UI.Hud.RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            UI.Hud.RanHudMobile.Instance?.ShowNotice(text);
        }
        /// <summary>
        /// Replaces the whole list without any server traffic and fires Changed, so UI can be shown
        /// with fixed rows.
        /// </summary>
        public static void SetSample(IEnumerable<Friend> rows, string pendingRequest = null)
        {
            Friends.Clear();
            Friends.AddRange(rows);
            PendingRequest = pendingRequest;
            Changed?.Invoke();
        }
        static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            // Reads in the machine's byte order; on failure v stays 0 and at is left unchanged.
            v = BitConverter.ToInt32(p, at); at += 4; return true;
        }
        static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at]; at += 1; return true;
        }
        /// <summary>
        /// Reads a 16-bit length then that many UTF-8 bytes; bytes 03 00 41 62 63 give "Abc" on a
        /// little-endian machine, and a zero length gives the empty string while still succeeding.
        /// </summary>
        static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            int len = BitConverter.ToUInt16(p, at); at += 2;
            // A length larger than the rest of the payload fails, but at has already moved past
            // the two length bytes.
            if (at + len > p.Length) return false;
            if (len > 0) { v = Encoding.UTF8.GetString(p, at, len); at += len; }
            return true;
        }
        internal sealed class Writer
        {
            readonly List<byte> bytes = new List<byte>(32);
            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Str(string s)
            {
                byte[] b = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Capped at 65535 bytes so the length still fits in the 16-bit prefix.
                if (b.Length > 0xFFFF) Array.Resize(ref b, 0xFFFF);
                bytes.AddRange(BitConverter.GetBytes((ushort)b.Length));
                bytes.AddRange(b);
                return this;
            }
            public byte[] ToArray() { return bytes.ToArray(); }
        }
        // ชื่อที่กำลังปลดบล็อก - DEL_FB ของชื่อเหล่านี้ไม่ต้องแสดงข้อความ
        static readonly HashSet<string> unblocking = new HashSet<string>(StringComparer.Ordinal);
    }
}
