/*
 * Keeps the client side of the postbox: it turns server replies into local mailbox state and
 * builds the request packets that ask for changes. Handle is the entry point for inbound world
 * messages. Each reply handler parses its payload with the bounds-checked Read helpers, updates
 * the shared static state (BoxOpened, AllPost, UnreadCount, Inbox and the stored contents), and
 * then raises an event so UI code can redraw. Requests are built with the chained Writer and
 * handed to Send, which wraps them in a packet for the NetworkManager. Sending a request changes
 * no local state; rows and counts move only when the matching reply arrives, except SendBoxClose,
 * which clears BoxOpened at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Handles the player-to-player mailbox messages: opening the box, listing,
    /// reading, sending, taking attachments, returning and deleting posts.
    /// Numbers are little-endian; strings are UTF-8 with a 2-byte length prefix.
    /// </summary>
    public static class RanPostClient
    {
        /// <summary>
        /// Values of the State byte of each listed row. Only StateUnread affects UnreadCount, and
        /// only when such a row is read or removed.
        /// </summary>
        public const byte StateUnread = 0;
        public const byte StateRead = 1;
        public const byte StateUserDelete = 2;
        public const byte StateAutoDelete = 3;
        public const byte StateReturn = 4;

        public const byte TypeText = 0, TypeMoney = 1, TypeItem = 2, TypeMoneyItem = 3;
        public const byte ClassUser = 0, ClassSystem = 1, ClassGm = 2;

        /// postbox errors
        public const int Ok = 0;
        /// <summary>
        /// Result codes as sent in reply payloads. ResultText has a message for most of them; the
        /// rest fall back to a generic send-failed line.
        /// </summary>
        public const int RecverNotExist = 1, SenderNotExist = 2, NotEnoughMoney = 3;
        public const int WrongAttach01 = 4, NoTradeAttach01 = 5, WrongCharge = 6;
        public const int SameAccount = 7, LowLevel = 8, ExceedMoney = 9;
        public const int CoolTimeRemain = 10, NotExist = 11, ReacceptItem = 12;
        public const int ReacceptMoney = 13, NotEnoughInven = 14, SystemPostReturn = 15;
        public const int InvalidReturn = 16, EmptyReturn = 17, DbError = 18;
        public const int NotAvailable = 19, EmptyTitleContent = 20, MinusMoney = 21;
        public const int EmptyAgentSide = 22, InvalidAccess = 23, Etc = 24;

        /// <summary>
        /// One inbox entry, filled field by field by HandleList in wire order. MoneyTaken and
        /// ItemTaken are later overwritten by take replies.
        /// </summary>
        public sealed class PostRow
        {
            public long PostId;
            public byte State, Type, PostClass;
            public int SenderChaNum;
            public string SenderName = string.Empty;
            public string Title = string.Empty;
            public long SendUnix, ReturnUnix;
            public int Design;
            public long Charge, AttachMoney;
            public bool MoneyTaken, ItemTaken;
            /// <summary>The attached item, when the post carried one.</summary>
            public bool HasItem;
            public GameSession.OwnedItem Item;
        }

        /// <summary>Every post the server listed.</summary>
        public static readonly List<PostRow> Inbox = new List<PostRow>();

        public static bool BoxOpened { get; private set; }
        /// <summary>Total number of posts, from the reply to <see cref="SendBoxOpen"/>.</summary>
        public static int AllPost { get; private set; }
        /// <summary>
        /// Set by the box-open and notify replies. It is lowered by one, never below zero, when an
        /// unread row is read or removed.
        /// </summary>
        public static int UnreadCount { get; private set; }

        /// <summary>The text of a read post.</summary>
        public static string ContentOf(long postId) =>
            contents.TryGetValue(postId, out var s) ? s : null;

        /// <summary>
        /// Read texts keyed by post id. Entries are only added or overwritten, so they stay after a
        /// list refresh or a row removal. ContentOf returns null for a post that was never read
        /// successfully.
        /// </summary>
        private static readonly Dictionary<long, string> contents = new Dictionary<long, string>();

        /// <summary>
        /// Opened fires after NotifyChanged on a successful open. Each Fb event fires on every
        /// reply that parsed, success or failure, after local state and the message line are
        /// updated.
        /// </summary>
        public static event Action Opened;
        public static event Action InboxChanged;
        /// <summary>(requestId, result, postId) for a send.</summary>
        public static event Action<int, int, long> SendFb;
        public static event Action<long, int> ReadFb;
        public static event Action<long, int> TakeFb;
        public static event Action<long, int> ReturnFb;
        public static event Action<long, int> DeleteFb;
        public static event Action<int, int, int> NameChecked;
        public static event Action NotifyChanged;

        /// <summary>Handles one inbound world message when this is a postbox one.</summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // Returns true for every postbox message type even when its payload turns out too
            // short, so the caller stops looking. False lets other handlers try the message.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_POST_BOX_OPEN_FB:
                    HandleBoxOpenFb(payload);
                    return true;
                case NetMsgType.NET_MSG_POST_LIST:
                    HandleList(payload);
                    return true;
                case NetMsgType.NET_MSG_POST_REQ_CHANUM_FB:
                    HandleReqChaNumFb(payload);
                    return true;
                case NetMsgType.NET_MSG_POST_SEND_FB:
                    HandleSendFb(payload);
                    return true;
                case NetMsgType.NET_MSG_POST_READ_FB:
                    HandleReadFb(payload);
                    return true;
                case NetMsgType.NET_MSG_POST_TAKE_FB:
                    HandleTakeFb(payload);
                    return true;
                case NetMsgType.NET_MSG_POST_RETURN_FB:
                    HandleReturnFb(payload);
                    return true;
                case NetMsgType.NET_MSG_POST_DELETE_FB:
                    HandleDeleteFb(payload);
                    return true;
                case NetMsgType.NET_MSG_POST_NOTIFY:
                    HandleNotify(payload);
                    return true;
            }
            return false;
        }

        private static void HandleBoxOpenFb(byte[] p)
        {
            int at = 0;
            // A payload shorter than three ints is dropped with no event and no message.
            if (!ReadInt(p, ref at, out int fb) ||
                !ReadInt(p, ref at, out int total) ||
                !ReadInt(p, ref at, out int unread)) return;

            // 1 means success. 2 gets its own fixed refusal text, and any other code gets the
            // generic open-processing error.
            if (fb == 1)
            {
                // NotifyChanged fires before Opened, so Opened listeners already see the new
                // counts.
                BoxOpened = true; AllPost = total; UnreadCount = unread;
                NotifyChanged?.Invoke();
                Opened?.Invoke();
            }
            else if (fb == 2)
            {
                Refuse(Tr.T("อยู่ไกลตู้จดหมาย"));
            }
            else
            {
                Refuse(RanGameText.Get("POSTBOX_ERROR_MSG_OPEN_PROCESSING"));
            }
        }

        private static void HandleList(byte[] p)
        {
            int at = 0;
            // The count is one byte, so a list carries at most 255 posts.
            if (!ReadByte(p, ref at, out byte count)) return;

            // The old inbox is cleared before parsing, so each reply replaces it wholesale. A
            // truncated row stops the loop; rows parsed before it are kept and the half-read row
            // is dropped.
            Inbox.Clear();
            for (int i = 0; i < count; i++)
            {
                var row = new PostRow();
                if (!ReadLong(p, ref at, out row.PostId) ||
                    !ReadByte(p, ref at, out row.State) ||
                    !ReadByte(p, ref at, out row.Type) ||
                    !ReadByte(p, ref at, out row.PostClass) ||
                    !ReadInt(p, ref at, out row.SenderChaNum) ||
                    !ReadStr(p, ref at, out row.SenderName) ||
                    !ReadLong(p, ref at, out row.SendUnix) ||
                    !ReadLong(p, ref at, out row.ReturnUnix) ||
                    !ReadInt(p, ref at, out row.Design) ||
                    !ReadLong(p, ref at, out row.Charge) ||
                    !ReadLong(p, ref at, out row.AttachMoney) ||
                    !ReadByte(p, ref at, out byte m) ||
                    !ReadByte(p, ref at, out byte it)) break;
                row.MoneyTaken = m != 0;
                row.ItemTaken = it != 0;
                if (!ReadStr(p, ref at, out row.Title) ||
                    !ReadByte(p, ref at, out byte hasItem)) break;
                row.HasItem = hasItem != 0;
                // The attachment record follows the title only when the hasItem byte is nonzero.
                // Reading that record is left to WorldNet.
                if (row.HasItem && !WorldNet.TryReadItemRecord(p, ref at, -1, out row.Item)) break;
                Inbox.Add(row);
            }
            // Raised even when parsing stopped early, but not when the count byte itself was
            // missing.
            InboxChanged?.Invoke();
        }

        private static void HandleReqChaNumFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int reqId) ||
                !ReadInt(p, ref at, out int chaNum) ||
                !ReadInt(p, ref at, out int fb)) return;
            // A zero character number means the name was not found. The message is shown, but
            // NameChecked still fires with the zero so the caller can react.
            if (chaNum == 0) Refuse(RanGameText.Get("POSTBOX_ERROR_MSG_SEND_RECVERNAME"));
            NameChecked?.Invoke(reqId, chaNum, fb);
        }

        private static void HandleSendFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int reqId) ||
                !ReadInt(p, ref at, out int result) ||
                !ReadLong(p, ref at, out long postId)) return;
            // The post id field is passed to ResultText as the amount. For ExceedMoney, a positive
            // value in it is therefore shown as the money limit.
            if (result == Ok) Print(RanGameText.Get("POSTBOX_MSG_SEND"));
            else Refuse(ResultText(result, postId));
            SendFb?.Invoke(reqId, result, postId);
        }

        /// <summary>Reply to a read request. Payload is (long postId, int result, string
        /// content); on success the content is stored and the post is marked read.</summary>
        private static void HandleReadFb(byte[] p)
        {
            int at = 0;
            if (!ReadLong(p, ref at, out long postId) ||
                !ReadInt(p, ref at, out int result)) return;
            // Content is read without checking the result. If it is missing, ReadStr leaves it
            // empty, and a successful read stores that empty text.
            ReadStr(p, ref at, out string content);
            if (result == Ok)
            {
                contents[postId] = content;
                var row = Find(postId);
                // Only a row still marked unread is switched and counted down, so a repeated read
                // reply does not lower UnreadCount twice.
                if (row != null && row.State == StateUnread)
                {
                    row.State = StateRead;
                    UnreadCount = Math.Max(0, UnreadCount - 1);
                    NotifyChanged?.Invoke();
                }
                // Fires on any successful read, even when the post is not in Inbox.
                InboxChanged?.Invoke();
            }
            else Refuse(ResultText(result));
            ReadFb?.Invoke(postId, result);
        }

        private static void HandleTakeFb(byte[] p)
        {
            int at = 0;
            if (!ReadLong(p, ref at, out long postId) ||
                !ReadInt(p, ref at, out int result) ||
                !ReadByte(p, ref at, out byte mTaken) ||
                !ReadByte(p, ref at, out byte iTaken)) return;
            if (result == Ok)
            {
                var row = Find(postId);
                // The taken flags come from the server and replace the local ones; they are not
                // derived from what the take request asked for.
                if (row != null) { row.MoneyTaken = mTaken != 0; row.ItemTaken = iTaken != 0; }
                string takenMsg = RanGameText.Get("POSTBOX_MSG_TAKE_ITEM");
                // A %s slot in the text is filled with the item name from RanItemTable. With no
                // row or no name, the attached money is used if above zero, otherwise a generic
                // attachment word. For example, AttachMoney 5000 with no known item name is
                // formatted with N0, giving 5,000 under a culture that groups with commas.
                if (takenMsg.Contains("%s"))
                {
                    string itm = row != null
                        ? RanItemTable.Get(row.Item.MainId, row.Item.SubId)?.Name : null;
                    if (string.IsNullOrEmpty(itm))
                        itm = row != null && row.AttachMoney > 0 ? Tr.F("{0:N0} เงิน", row.AttachMoney) : Tr.T("ของที่แนบมา");
                    takenMsg = takenMsg.Replace("%s", itm);
                }
                Print(takenMsg);
                InboxChanged?.Invoke();
            }
            else Refuse(ResultText(result));
            TakeFb?.Invoke(postId, result);
        }

        private static void HandleReturnFb(byte[] p)
        {
            int at = 0;
            if (!ReadLong(p, ref at, out long postId) ||
                !ReadInt(p, ref at, out int result)) return;
            // On success the row leaves Inbox locally, without a fresh list request. RemoveRow
            // also lowers UnreadCount if the row was unread.
            if (result == Ok) { RemoveRow(postId); InboxChanged?.Invoke(); }
            else Refuse(ResultText(result));
            ReturnFb?.Invoke(postId, result);
        }

        private static void HandleDeleteFb(byte[] p)
        {
            int at = 0;
            if (!ReadLong(p, ref at, out long postId) ||
                !ReadInt(p, ref at, out int result)) return;
            if (result == Ok) { RemoveRow(postId); InboxChanged?.Invoke(); }
            else Refuse(ResultText(result));
            DeleteFb?.Invoke(postId, result);
        }

        private static void HandleNotify(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int unread)) return;
            // The server count replaces the local one. The new-mail line is printed only when the
            // count went up; a lower or equal count is applied silently.
            if (unread > UnreadCount) Print(RanGameText.Get("POSTBOX_MSG_RECEIVE_NEW"));
            UnreadCount = unread;
            NotifyChanged?.Invoke();
        }

        // -------------------- requests --------------------

        /// <summary>Asks the server to open the mailbox; the body carries the
        /// given id and guid.</summary>
        public static void SendBoxOpen(int gaeaId, long cardGuid)
        {
            // The body is the int id followed by the long guid, 12 bytes in all.
            Send(NetMsgType.NET_MSG_POST_BOX_OPEN,
                new Writer().Int(gaeaId).Long(cardGuid).ToArray());
        }

        public static void SendBoxClose()
        {
            // Cleared at once, before any reply, and no close reply is handled in Handle.
            BoxOpened = false;
            Send(NetMsgType.NET_MSG_POST_BOX_CLOSE, Array.Empty<byte>());
        }

        /// <summary>
        /// The request body is a single zero byte rather than an empty array.
        /// </summary>
        public static void SendListReq() => Send(NetMsgType.NET_MSG_POST_LIST_REQ, new byte[1]);

        /// <summary>Looks up a character number by name.</summary>
        public static void SendReqChaNum(int reqId, string name) => Send(
            NetMsgType.NET_MSG_POST_REQ_CHANUM,
            new Writer().Int(reqId).Str(name).ToArray());

        /// <summary>Sends a post.</summary>
        public static void SendPostSend(int reqId, int recverChaNum, string recverName,
            string title, string content, long attachMoney, long attachGuid, int attachCount) =>
            Send(NetMsgType.NET_MSG_POST_SEND, new Writer()
                .Int(reqId).Int(recverChaNum).Str(recverName).Str(title).Str(content)
                .Long(attachMoney).Long(0)
                .Long(attachGuid).Int(attachCount)
                .Int(0)
                .ToArray());

        public static void SendRead(long postId) =>
            Send(NetMsgType.NET_MSG_POST_READ, new Writer().Long(postId).ToArray());

        /// <summary>
        /// After the 8-byte post id, each choice is one byte, 1 for yes and 0 for no, giving a
        /// 10-byte body.
        /// </summary>
        public static void SendTake(long postId, bool takeMoney, bool takeItem) => Send(
            NetMsgType.NET_MSG_POST_TAKE,
            new Writer().Long(postId).Byte((byte)(takeMoney ? 1 : 0))
                .Byte((byte)(takeItem ? 1 : 0)).ToArray());

        public static void SendReturn(long postId) =>
            Send(NetMsgType.NET_MSG_POST_RETURN, new Writer().Long(postId).ToArray());

        public static void SendDelete(long postId) =>
            Send(NetMsgType.NET_MSG_POST_DELETE, new Writer().Long(postId).ToArray());

        private static void Send(NetMsgType type, byte[] body)
        {
            // With no NetworkManager the request is dropped silently. No reply will come, so no Fb
            // event fires for it.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket((uint)type, body));
        }

        // -------------------- result text --------------------

        /// <summary>The message line for a postbox result code; <paramref name="amount"/>
        /// is shown for the money-limit error when positive.</summary>
        public static string ResultText(int result, long amount = 0)
        {
            // Codes without a case here get the generic send-failed text. These include
            // SenderNotExist, WrongCharge, InvalidReturn, DbError, MinusMoney, EmptyAgentSide, Etc
            // and any unknown value.
            switch (result)
            {
                // Ok gives an empty string, so callers can test for no message.
                case Ok: return string.Empty;
                case SystemPostReturn: return Tr.T("จดหมายระบบส่งคืนไม่ได้");
                case EmptyReturn: return Tr.T("รับของไปแล้ว ส่งคืนไม่ได้");
                case ReacceptItem:
                case ReacceptMoney: return Tr.T("รับไปแล้ว");
                case NotExist: return Tr.T("ไม่พบจดหมาย");
                case RecverNotExist: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_FOUND_RECEIVER");
                case NotEnoughMoney: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_MONEY_LACK");
                case WrongAttach01:
                case NoTradeAttach01: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_ITEM_TRADING");
                case SameAccount: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_SAME_ACCOUNT");
                case LowLevel: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_LEVEL");
                // With amount 1000000, ExceedMoney gives the fixed limit phrase with 1,000,000.
                // With amount 0 or less, the item-limit text is used instead.
                case ExceedMoney:
                    return amount > 0
                        ? Tr.F("แนบเงินได้สูงสุด {0:N0}", amount)
                        : RanGameText.Get("POSTBOX_ERROR_MSG_SEND_ITEM_LIMIT");
                case CoolTimeRemain: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_COOLTIME");
                case NotEnoughInven: return RanGameText.Get("POSTBOX_ERROR_MSG_TAKE_NOTENOUGH_INVEN");
                case EmptyTitleContent: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_TITLE");
                case NotAvailable: return RanGameText.Get("POSTBOX_ERROR_MSG_OPEN_PROCESSING");
                case InvalidAccess: return Tr.T("ยังมีของ/เงินค้างอยู่ในจดหมาย - รับก่อนแล้วค่อยลบ");
                default: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_FAILED");
            }
        }

        /// <summary>
        /// A linear scan that returns the first row with the id, or null.
        /// </summary>
        public static PostRow Find(long postId)
        {
            foreach (var r in Inbox) if (r.PostId == postId) return r;
            return null;
        }

        /// <summary>
        /// Does nothing when the id is not in Inbox, so a reply for an unknown post changes no
        /// count.
        /// </summary>
        private static void RemoveRow(long postId)
        {
            var row = Find(postId);
            if (row == null) return;
            if (row.State == StateUnread)
            {
                UnreadCount = Math.Max(0, UnreadCount - 1);
                NotifyChanged?.Invoke();
            }
            Inbox.Remove(row);
        }

        /// <summary>
        /// Postbox messages reuse RanTradeClient's Print and Refuse rather than having their own
        /// output.
        /// </summary>
        private static void Print(string text) => RanTradeClient.Print(text);
        private static void Refuse(string text) => RanTradeClient.Refuse(text);

        // -------------------- reader --------------------

        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            // Each reader checks bounds before touching the array. On failure the value is 0 and
            // at is unchanged, so a caller chaining reads with || stops at the first short field.
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4; return true;
        }

        private static bool ReadLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at); at += 8; return true;
        }

        private static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at]; at += 1; return true;
        }

        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            // For example, bytes 03 00 61 62 63 at offset 0 give n = 3 and move at to 2; "abc" is
            // then decoded and at ends at 5. If fewer than n bytes follow, false is returned with
            // at already past the length prefix.
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (at + n > p.Length) return false;
            // A zero length skips decoding and returns the empty string.
            if (n > 0) { v = Encoding.UTF8.GetString(p, at, n); at += n; }
            return true;
        }

        /// <summary>
        /// Builds a request body by appending fields in call order. Each method returns the same
        /// Writer so calls chain, and ToArray copies the bytes out.
        /// </summary>
        internal sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(64);
            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Long(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Str(string s)
            {
                // A null string is written as length 0 with no bytes after it.
                var utf = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Clips the encoded bytes to 65535 so the length fits the 2-byte prefix. On a
                // little-endian host, "hi" is written as 02 00 68 69.
                if (utf.Length > 0xFFFF) Array.Resize(ref utf, 0xFFFF);
                bytes.AddRange(BitConverter.GetBytes((ushort)utf.Length));
                bytes.AddRange(utf);
                return this;
            }
            public byte[] ToArray() => bytes.ToArray();
        }
    }
}
