/*
 * Mirrors the server's storage locker on the client, all in static state: five channels of items,
 * whether each channel is usable and when it expires, and the stored money. Incoming packets reach
 * Handle, which parses each storage message type, updates that state, raises Changed or a feedback
 * event, and shows result or refusal text in the HUD. Outgoing requests are built with the nested
 * Writer and sent through NetworkManager. Open records the NPC id that Deposit, Withdraw, Move,
 * SaveMoney and DrawMoney put at the front of their packets. Opening through a locker card sets
 * CardOpened instead, and NoteClosed sends the matching close message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.Ep1;
namespace RanUnityClient.World
{
    public static class RanStorageClient
    {
        /// <summary>
        /// One list per channel, indexed 0 to Channels - 1. The lists are created once and only
        /// cleared or refilled, so a caller holding a list sees later updates.
        /// </summary>
        public static readonly List<GameSession.OwnedItem>[] Items = NewChannels();
        /// <summary>
        /// Whether each channel can be used; Reset leaves only channel 0 usable until storage info
        /// arrives.
        /// </summary>
        public static readonly bool[] Usable = new bool[RanStorageClient.Channels];
        /// <summary>
        /// Unix expiry time per channel as received; 0 means none is known, and FormatTimeLeft then
        /// shows nothing.
        /// </summary>
        public static readonly long[] ExpireUnix = new long[RanStorageClient.Channels];
        public const int Channels = 5, Cells = 24, SpanFirst = 1, SpanCount = 3, PremiumChannel = 4;
        /// <summary>
        /// Feedback codes matched against the second int of a storage feedback packet in HandleFb.
        /// </summary>
        public const int FbOff = 0, FbOk = 1, FbNonKeepStorage = 2, FbNoNpc = 3, FbDistance = 4, FbFull = 5, FbLimitLocker = 6, FbNoItem = 7, FbMoney = 8, FbBadChannel = 9, FbBound = 10;
        public const int CardFbFail = 0, CardFbOk = 1, CardFbNoItem = 2, CardFbInvNum = 3;
        public const int ConnectFbFail = 0, ConnectFbOk = 1, ConnectFbNoItem = 2, ConnectFbCanUseCard = 3;
        /// <summary>
        /// Raised after a card-opened storage has been reset, once a connect reply with the Ok flag
        /// is handled.
        /// </summary>
        public static event Action OpenedByCard;
        public static bool CardOpened { get; private set; }
        public static long Money { get; private set; }
        public static bool InfoReceived { get; private set; }
        /// <summary>
        /// Sent at the start of deposit, withdraw, move and money requests; set to 0 after a card
        /// open.
        /// </summary>
        public static int NpcGaeaId { get; private set; }
        private static List<GameSession.OwnedItem>[] NewChannels()
        {
            var channels = new List<GameSession.OwnedItem>[Channels];
            for (int i = 0; i < Channels; i++)
            {
                channels[i] = new List<GameSession.OwnedItem>();
            }
            return channels;
        }
        public static event Action Changed;
        public static event Action<int, int> FeedbackReceived;
        public static event Action<int, int, long, long> CardFeedbackReceived;
        /// <summary>
        /// Clears items, money and the info flag and makes only channel 0 usable. NpcGaeaId and
        /// CardOpened are left as they are, and Changed fires even when nothing was stored.
        /// </summary>
        public static void Reset()
        {
            Money = 0;
            InfoReceived = false;
            for (int i = 0; i < Channels; i++)
            {
                Items[i].Clear();
                Usable[i] = i == 0;
                ExpireUnix[i] = 0;
            }
            Changed?.Invoke();
        }
        /// <summary>
        /// Sets the count of one stored item, found by guid in one channel; a count of zero or less
        /// removes it. Only the first match is touched. An out-of-range channel or an unknown guid
        /// changes nothing and raises no event.
        /// </summary>
        public static void ApplyDrugUpdate(int channel, long guid, int count)
        {
            if (channel < 0 || channel >= Channels)
            {
                return;
            }
            var items = Items[channel];
            for (int i = 0; i < items.Count; i++)
            {
                var old = items[i];
                if (old.Guid != guid)
                {
                    continue;
                }
                if (count <= 0)
                {
                    items.RemoveAt(i);
                }
                else
                {
                    // The OwnedItem is rebuilt with every field copied from the old entry except
                    // the count.
                    items[i] = new GameSession.OwnedItem(old.Slot, old.MainId, old.SubId, count, old.Guid, old.GenType, old.GradeDamage, old.GradeDefense, old.Resist, old.BornTime, old.Options, old.Cell, old.Locked, old.Wrapped, old.WrappedMid, old.WrappedSid, old.PeriodEx, old.DisguiseMid, old.DisguiseSid);
                }
                Changed?.Invoke();
                return;
            }
        }
        /// <summary>
        /// Returns true when the message is a storage message and was handled here, and false for
        /// any other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_STORAGE_INFO: HandleInfo(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_ITEMS: HandleItems(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_MONEY: HandleMoney(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_FB: HandleFb(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_CARD_FB: HandleCardFb(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_CONNECT_FB: HandleConnectFb(payload); return true;
                default: return false;
            }
        }
        /// <summary>
        /// Info layout: 8-byte money, one skipped byte, a 1-byte entry count, then for each entry a
        /// usable byte and an 8-byte expiry. A payload under 10 bytes is dropped whole. Example: a
        /// count of 2 needs 10 + 2 × 9 = 28 bytes; at 25 bytes the loop reads entry 0, stops, and
        /// InfoReceived is still set.
        /// </summary>
        private static void HandleInfo(byte[] p)
        {
            int at = 0;
            if (!ReadLong(p, ref at, out long money) || at + 2 > p.Length)
            {
                return;
            }
            at++;
            int count = p[at++];
            Money = money;
            for (int i = 0; i < count; i++)
            {
                if (at + 9 > p.Length)
                {
                    break;
                }
                bool usable = p[at++] != 0;
                long limit = BitConverter.ToInt64(p, at);
                at += 8;
                // Entries past the fifth are consumed but not stored.
                if (i < Channels)
                {
                    Usable[i] = usable;
                    ExpireUnix[i] = limit;
                }
            }
            InfoReceived = true;
            Changed?.Invoke();
        }
        /// <summary>
        /// Items layout: 1-byte channel, 4-byte count, then that many item records. A payload under
        /// 5 bytes, or a channel of 5 or above, leaves state alone. Parsing stops at the first
        /// record that fails and keeps the ones before it. A negative count leaves the channel
        /// empty.
        /// </summary>
        private static void HandleItems(byte[] p)
        {
            int at = 0;
            if (at + 5 > p.Length)
            {
                return;
            }
            int channel = p[at++];
            int count = BitConverter.ToInt32(p, at);
            at += 4;
            if (channel < 0 || channel >= Channels)
            {
                return;
            }
            var list = new List<GameSession.OwnedItem>(Math.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                if (!WorldNet.TryReadItemRecord(p, ref at, -1, out var it))
                {
                    break;
                }
                list.Add(it);
            }
            // The existing list object is cleared and refilled rather than swapped, so the Items
            // slot keeps the same instance.
            Items[channel].Clear();
            Items[channel].AddRange(list);
            Changed?.Invoke();
        }
        private static void HandleMoney(byte[] p)
        {
            int at = 0;
            if (!ReadLong(p, ref at, out long money))
            {
                return;
            }
            Money = money;
            Changed?.Invoke();
        }
        /// <summary>
        /// Feedback layout: 4-byte channel, 4-byte feedback code, then an optional reason byte.
        /// Reasons 1 and 2 name a specific item that can't be stored. Reason 0, or a missing byte,
        /// picks the text by feedback code. Any other reason reports a failed save. Every path that
        /// gets past the two ints raises FeedbackReceived exactly once.
        /// </summary>
        private static void HandleFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int channel) || !ReadInt(p, ref at, out int feedback))
            {
                return;
            }
            int reason = at < p.Length ? p[at] : FbOff;
            switch (reason)
            {
                case 2:
                    Refuse(Tr.Pick("การ์ดสัตว์เลี้ยงที่เรียกออกมาอยู่ฝากคลังไม่ได้", "A pet card whose pet is out cannot be stored"));
                    break;
                case 1:
                    Refuse(Tr.Pick("ไอเทมนี้แลกเปลี่ยนไม่ได้ จึงฝากคลังไม่ได้", "This item is not tradeable and cannot be stored"));
                    break;
                case FbOff:
                    // FbOk and unknown codes show no text, and the event still fires.
                    switch (feedback)
                    {
                        case FbNonKeepStorage: Refuse(Tr.T("ช่องล็อกเกอร์นี้ใช้ไม่ได้ (หมดเวลาเช่า/ไม่ใช่บัญชีพรีเมียม)")); break;
                        case FbNoNpc: Refuse(RanGameText.Get("EMREQ_NPCTALK_FB_NPC")); break;
                        case FbDistance: Refuse(RanGameText.Get("EMREQ_NPCTALK_FB_DISTANCE")); break;
                        // A channel value of 9204 picks the inventory-full text in place of the
                        // storage-full one.
                        case FbFull: Refuse(RanGameText.Get(channel == 9204 ? "EMINVEN_DISJUNCTION_FB_NOINVEN" : "CLUB_STORAGE_NO_SPACE")); break;
                        case FbLimitLocker: Refuse(RanGameText.Get("MODERN_INVENTORY_LOCKER_OPEN_FAIL")); break;
                        case FbNoItem: Refuse(RanGameText.Get("EMREQ_STORAGEOPEN_FB_FAIL")); break;
                        case FbMoney: Refuse(RanGameText.Get("EMPMARKET_BUY_FB_LOWMONEY")); break;
                        case FbBadChannel: Refuse(Tr.T("ช่องล็อกเกอร์นี้ใช้ไม่ได้ (หมดเวลาเช่า/ไม่ใช่บัญชีพรีเมียม)")); break;
                        case FbBound: Refuse(Tr.Pick("ไอเทมผูกติดตัว (ของช็อปที่ไม่ได้ซื้อด้วยพ้อยเติมเงินจริง / ของจากกล่องของขวัญตามเลเวล) ฝากคลังไม่ได้", "Bound item (shop item not bought with real points / level gift box item) cannot be stored")); break;
                    }
                    FeedbackReceived?.Invoke(channel, feedback);
                    return;
                default:
                    Refuse(Tr.Pick("บันทึกคลังไม่สำเร็จ - คืนของกลับที่เดิมแล้ว ลองใหม่อีกครั้ง", "Storage save failed - the item was put back, try again"));
                    FeedbackReceived?.Invoke(channel, feedback);
                    return;
            }
            FeedbackReceived?.Invoke(channel, feedback);
        }
        /// <summary>
        /// Card feedback layout: 4-byte status, 1-byte storage number, 8-byte expiry, 8-byte span
        /// in seconds, 21 bytes in all; anything shorter is dropped. Success prints the OK text and
        /// the new expiry state, and other statuses print a refusal. CardFeedbackReceived fires for
        /// every status.
        /// </summary>
        private static void HandleCardFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int status) || at + 1 > p.Length)
            {
                return;
            }
            int storageNo = p[at++];
            if (!ReadLong(p, ref at, out long limit) || !ReadLong(p, ref at, out long span))
            {
                return;
            }
            switch (status)
            {
                case CardFbOk:
                    Print(RanGameText.Get("EMREQ_STORAGECARD_FB_OK"));
                    Print(FormatExState(storageNo, limit, span));
                    break;
                case CardFbNoItem: Refuse(RanGameText.Get("EMREQ_STORAGECARD_FB_NOITEM")); break;
                case CardFbInvNum: Refuse(RanGameText.Get("EMREQ_STORAGECARD_FB_INVNUM")); break;
                default: Refuse(RanGameText.Get("EMREQ_STORAGECARD_FB_FAIL")); break;
            }
            CardFeedbackReceived?.Invoke(status, storageNo, limit, span);
        }
        /// <summary>
        /// Reply to a connect request. Flag Ok opens storage as card-opened. Flag CanUseCard
        /// followed by a guid offers to use that card from the bag. Other flags show a refusal.
        /// </summary>
        private static void HandleConnectFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int flag))
            {
                return;
            }
            // The card must still be in the bag with a positive count. Otherwise CanUseCard falls
            // through and, not being NoItem, shows the locker-open-fail text.
            if (flag == ConnectFbCanUseCard && ReadLong(p, ref at, out long guid))
            {
                var card = new GameSession.OwnedItem();
                foreach (var bag in GameSession.Bag)
                {
                    if (bag.Guid == guid)
                    {
                        card = bag;
                        break;
                    }
                }
                if (card.Guid == guid && card.Count > 0)
                {
                    // Confirming sends a use-item request for the card; nothing else changes here.
                    RanConfirmDialog.Ask(Tr.Pick("บัตรเชื่อมคลัง", "Locker card"), Tr.Pick("ไม่มี NPC คลังอยู่ใกล้ ใช้บัตรเชื่อมคลังเพื่อเปิดคลังไหม?", "No storage NPC nearby. Use a locker card to open the storage?"), () => WorldNet.Instance?.SendUseItem(card.MainId, card.SubId, card.Guid));
                    return;
                }
            }
            if (flag != ConnectFbOk)
            {
                Refuse(RanGameText.Get(flag == ConnectFbNoItem ? "EMREQ_STORAGEOPEN_FB_FAIL" : "MODERN_INVENTORY_LOCKER_OPEN_FAIL"));
                return;
            }
            // Reset runs first, so Changed fires on empty state before OpenedByCard. Later
            // requests then carry 0 as the NPC id.
            Reset();
            NpcGaeaId = 0;
            CardOpened = true;
            OpenedByCard?.Invoke();
        }
        /// <summary>
        /// Sends the close message only for a storage opened by card. The flag is cleared first, so
        /// repeated calls send it once.
        /// </summary>
        public static void NoteClosed()
        {
            if (!CardOpened)
            {
                return;
            }
            CardOpened = false;
            Send(NetMsgType.NET_MSG_STORAGE_CONNECT_CLOSE, Array.Empty<byte>());
        }
        /// <summary>
        /// Builds two game-text lines: the 1-based storage number with the expiry as a local date,
        /// then the whole days left. Example: storageNo 1 with spanSec 259200 shows storage 2 and 3
        /// days; a negative span shows 0.
        /// </summary>
        public static string FormatExState(int storageNo, long limitUnix, long spanSec)
        {
            var limit = DateTimeOffset.FromUnixTimeSeconds(limitUnix).LocalDateTime;
            string open = Printf(RanGameText.Get("STORAGE_EX_STATE", 0), storageNo + 1, limit.Year, limit.Month, limit.Day);
            string remain = Printf(RanGameText.Get("STORAGE_EX_STATE", 1), Math.Max(0L, spanSec / 86400L));
            return open + " " + remain;
        }
        /// <summary>
        /// Shows time left only for channels 1 to 3 with a known expiry; others return an empty
        /// string, and an expired channel returns the end text. Years count as 365 days and months
        /// as 30. Example: 3474420 seconds left gives 0 years, 1 month, 10 days, 5 hours and 7
        /// minutes.
        /// </summary>
        public static string FormatTimeLeft(int channel)
        {
            if (channel < 1 || channel >= 4 || ExpireUnix[channel] <= 0)
            {
                return string.Empty;
            }
            long left = ExpireUnix[channel] - Ep1ServerClock.UnixNow;
            if (left <= 0)
            {
                return RanGameText.Get("EMREQ_STORAGE_END");
            }
            long year = left / (365L * 86400L);
            left -= year * 365L * 86400L;
            long month = left / (30L * 86400L);
            left -= month * 30L * 86400L;
            long day = left / 86400L;
            left -= day * 86400L;
            long hour = left / 3600L;
            left -= hour * 3600L;
            return Printf(RanGameWord.Get("STORAGE_TIMELEFT_ONELINE"), year, month, day, hour, left / 60L);
        }
        /// <summary>
        /// Fills a C-style format string. %d, %s, %u and %f each take the next argument, and %%
        /// gives one percent sign. Anything else, including flags or widths such as %.2f, is copied
        /// literally. Missing arguments become empty text and extra ones are ignored. Example: "%d
        /// of %s 100%%" with 3 and "x" gives "3 of x 100%".
        /// </summary>
        public static string Printf(string fmt, params object[] args)
        {
            if (string.IsNullOrEmpty(fmt))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(fmt.Length + 16);
            int arg = 0;
            for (int i = 0; i < fmt.Length; i++)
            {
                char c = fmt[i];
                if (c == '%' && i + 1 < fmt.Length)
                {
                    char conv = fmt[i + 1];
                    if (conv == 'd' || conv == 's' || conv == 'u' || conv == 'f')
                    {
                        // Convert.ToString formats with the current culture, so %f output follows
                        // the device's number format.
                        sb.Append(arg < args.Length ? Convert.ToString(args[arg++]) : string.Empty);
                        i++;
                        continue;
                    }
                    if (conv == '%')
                    {
                        sb.Append('%');
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Requests storage from an NPC. The id is kept for later storage requests, and
        /// InfoReceived stays false until the info reply is parsed.
        /// </summary>
        public static void Open(int npcGaeaId)
        {
            NpcGaeaId = npcGaeaId;
            InfoReceived = false;
            Send(NetMsgType.NET_MSG_STORAGE_OPEN_REQ, new Writer().Int(npcGaeaId).ToArray());
        }
        /// <summary>
        /// Returns true and shows a refusal when the lock checked through Ep7Net is on.
        /// </summary>
        public static bool LockerLocked()
        {
            if (!Ep7Net.IsLocked(2))
            {
                return false;
            }
            Refuse(Tr.F("{0} เปิดอยู่ - ปลดล็อกก่อนทำรายการ", Ep7Net.LockName(2)));
            return true;
        }
        public static string UnusableReason(int channel)
        {
            return channel == PremiumChannel
                ? Tr.T("ช่องพรีเมียมใช้ได้ระหว่างบัญชีเป็นพรีเมียม")
                : Tr.T("ช่องนี้ต้องเติมเวลาด้วยบัตรเช่าล็อกเกอร์");
        }
        /// <summary>
        /// Local check before a deposit. Returns the refusal text, or null when nothing here
        /// forbids it, which includes an item missing from the item table. A summoned pet's card is
        /// refused, and so is an attached disguise whose own item can't go in the locker. Items
        /// with type id 77 skip the disguise check.
        /// </summary>
        public static string DepositRefusal(GameSession.OwnedItem owned)
        {
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            if (item == null)
            {
                return null;
            }
            if (!item.CanStoreLocker)
            {
                return Tr.T("ไอเทมนี้ฝากล็อกเกอร์ไม่ได้");
            }
            if (item.IsPetCard && RanPetClient.HasPet && RanPetClient.CardGuid != 0 && owned.Guid == RanPetClient.CardGuid)
            {
                return Tr.T("การ์ดของสัตว์เลี้ยงที่เรียกออกมาอยู่ ฝากล็อกเกอร์ไม่ได้");
            }
            if (owned.DisguiseMid > 0 && item.TypeId != 77)
            {
                RanItemTable.Item carried = RanItemTable.Get(owned.DisguiseMid, owned.DisguiseSid);
                if (carried != null && !carried.CanLocker)
                {
                    return Tr.T("ชุดแต่งที่ติดอยู่ฝากล็อกเกอร์ไม่ได้");
                }
            }
            return null;
        }
        /// <summary>
        /// Deposit and Withdraw share one layout: 4-byte NPC id, 1-byte channel, 8-byte guid and
        /// 4-byte count, 17 bytes in all; the channel is cast to a byte.
        /// </summary>
        public static void Deposit(int channel, long guid, int count)
        {
            Send(NetMsgType.NET_MSG_STORAGE_DEPOSIT, new Writer().Int(NpcGaeaId).Byte((byte)channel).Long(guid).Int(count).ToArray());
        }
        public static void Withdraw(int channel, long guid, int count)
        {
            Send(NetMsgType.NET_MSG_STORAGE_WITHDRAW, new Writer().Int(NpcGaeaId).Byte((byte)channel).Long(guid).Int(count).ToArray());
        }
        /// <summary>
        /// Move layout: NPC id, source channel byte, guid, target channel byte.
        /// </summary>
        public static void Move(int fromChannel, long guid, int toChannel)
        {
            Send(NetMsgType.NET_MSG_STORAGE_MOVE, new Writer().Int(NpcGaeaId).Byte((byte)fromChannel).Long(guid).Byte((byte)toChannel).ToArray());
        }
        /// <summary>
        /// NPC id followed by the 8-byte amount; DrawMoney uses the same layout.
        /// </summary>
        public static void SaveMoney(long money)
        {
            Send(NetMsgType.NET_MSG_STORAGE_SAVE_MONEY, new Writer().Int(NpcGaeaId).Long(money).ToArray());
        }
        public static void DrawMoney(long money)
        {
            Send(NetMsgType.NET_MSG_STORAGE_DRAW_MONEY, new Writer().Int(NpcGaeaId).Long(money).ToArray());
        }
        /// <summary>
        /// Card use carries only the item guid and the target storage number, with no NPC id.
        /// </summary>
        public static void UseCard(long guid, int storageNo)
        {
            Send(NetMsgType.NET_MSG_STORAGE_CARD_USE, new Writer().Long(guid).Byte((byte)storageNo).ToArray());
        }
        /// <summary>
        /// Without a NetworkManager the request is dropped silently.
        /// </summary>
        private static void Send(NetMsgType type, byte[] body)
        {
            if (NetworkManager.Instance == null)
            {
                return;
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }
        private static void Print(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            RanHudMobile.Instance?.AddChatLine(text, RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }
        /// <summary>
        /// Works like Print, but the chat line is wrapped in the refused colour; the on-screen
        /// notice gets the plain text.
        /// </summary>
        private static void Refuse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }
        /// <summary>
        /// Reads a 4-byte int at the offset and advances it. On a null or short buffer it returns
        /// false, leaves the offset unchanged and outputs 0. ReadLong does the same for 8 bytes.
        /// </summary>
        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length)
            {
                return false;
            }
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }
        private static bool ReadLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length)
            {
                return false;
            }
            v = BitConverter.ToInt64(p, at);
            at += 8;
            return true;
        }
        /// <summary>
        /// Appends fields in call order in BitConverter's byte order, so each request method's call
        /// chain defines its packet layout.
        /// </summary>
        internal sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(32);
            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Long(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            /// <summary>
            /// Writes a 2-byte length, then the UTF-8 bytes. Null becomes an empty string, and text
            /// over 65535 bytes is cut to that many bytes.
            /// </summary>
            public Writer Str(string s)
            {
                byte[] raw = Encoding.UTF8.GetBytes(s ?? string.Empty);
                if (raw.Length > ushort.MaxValue)
                {
                    Array.Resize(ref raw, ushort.MaxValue);
                }
                bytes.AddRange(BitConverter.GetBytes((ushort)raw.Length));
                bytes.AddRange(raw);
                return this;
            }
            public byte[] ToArray() { return bytes.ToArray(); }
        }
    }
}
