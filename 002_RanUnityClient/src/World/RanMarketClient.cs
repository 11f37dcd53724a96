/*
 * Mirrors player-stall and consignment market state on the client. Handle routes each incoming
 * PMARKET or CONSIGN message to a private parser, which reads the payload with bounds-checked
 * readers, updates the static state and raises events for the UI. That state covers own slots,
 * known stall titles, browse rows, search results, the sale log and consignment rows. Most
 * requests are built with the nested Writer, in the field order and encoding the readers use, and
 * leave through Send. The own stall is built in steps: SendTitle clears the slots, the title reply
 * sets the title, each register reply fills one slot and the open reply marks the stall open.
 * Broadcasts about any seller update the title dictionary, and also the own-stall mirror when the
 * seller is the local character.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Player stalls (PMARKET): title, sale slots, the browse panel with Buy, universal search
    /// (type/class filters, paging), the sale log, and consignment listings.
    /// </summary>
    public static class RanMarketClient
    {
        /// <summary>
        /// Register feedback codes read as an int by RegFb; RegFbText maps them to messages, and
        /// any value not listed there falls through to the generic failure text.
        /// </summary>
        public const int RegFbFail = 0, RegFbOk = 1, RegFbMaxNum = 2, RegFbRegItem = 3, RegFbNoSale = 4, RegFbLimitedMoney = 5;
        /// <summary>
        /// Open-stall feedback codes read as an int by OpenFb and turned into messages by
        /// OpenFbText.
        /// </summary>
        public const int OpenFbFail = 0, OpenFbOk = 1, OpenFbAlready = 2, OpenFbEmpty = 3, OpenFbNoItem = 4, OpenFbNoMap = 5, OpenFbNotAllowed = 6;
        public const bool SearchCardAndConsign = false;
        /// <summary>
        /// Direct-buy feedback codes; BuyFbText also handles BuyFbSellerBusy (90), which is
        /// declared separately below.
        /// </summary>
        public const int BuyFbFail = 0, BuyFbOk = 1, BuyFbNum = 2, BuyFbLowMoney = 3, BuyFbSold = 4, BuyFbNoInven = 5, BuyFbNoTime = 6, BuyFbHold = 7;
        /// <summary>
        /// Feedback codes for opening the search panel, consumed by SearchOpenFb.
        /// </summary>
        public const int SearchFbFail = 0, SearchFbOk = 1, SearchFbNoItem = 2, SearchFbNotPurchaseMap = 3;
        /// <summary>
        /// Result codes shared by search results, remote buys and consignment acks; any code other
        /// than CodeSuccess is shown as a refusal through CodeText.
        /// </summary>
        public const int CodeSuccess = 300, CodeNotExistSaleItem = 305, CodeMoneyLack = 310, CodeSearchDelay = 319,
            CodeCantBuyMyItem = 327, CodeNotPurchaseMap = 329, CodeSellerBusy = 9901;
        public const int BuyFbSellerBusy = 90;
        /// <summary>
        /// Sell type bytes carried in search and consignment rows and sent back unchanged with
        /// remote and consignment buys.
        /// </summary>
        public const byte SellTypePrivateMarket = 1, SellTypeConsignGold = 3, SellTypeConsignGoldBet = 5;
        /// <summary>
        /// Consignment add codes, read by ConsignAddAckHandle and shown only when the ok byte is
        /// zero.
        /// </summary>
        public const int ConsignAddOk = 0, ConsignAddNoItem = 1, ConsignAddPrice = 2, ConsignAddSlotsFull = 3,
            ConsignAddNoSale = 4, ConsignAddCount = 5, ConsignAddTypeDisabled = 6, ConsignAddFee = 7;
        /// <summary>
        /// Number of stall sale positions; every handler that indexes MySlots with a position from
        /// the server first checks it against this bound.
        /// </summary>
        public const int Slots = 24;
        /// <summary>
        /// Per-item price ceiling; the same figure appears in the RegFbLimitedMoney message.
        /// </summary>
        public const long PriceLimit = 99999999999L;
        public const int ConsignCountLimit = 9999;
        public const long ConsignMinPrice = 10L;

        /// <summary>True when the <c>offline_vend</c> feature key is on.</summary>
        public static bool OfflineVend => Ep1.Ep7FeatureState.IsOn("offline_vend");

        /// <summary>True when the <c>item_search</c> feature key is on.</summary>
        public static bool ItemSearch => Ep1.Ep7FeatureState.IsOn("item_search");
        /// <summary>GM switch for the market surface.</summary>
        public static bool AllowedByGm = true;
        /// <summary>
        /// Set from the optional byte after a successful open reply; cleared when the own stall
        /// closes or is forgotten.
        /// </summary>
        public static bool MyStallOffline { get; private set; }
        public static bool MyStallOpen { get; private set; }

        /// <summary>
        /// Raised whenever the own title or sale slots change: after title, register and remove
        /// replies, item updates, a listing of my own stall, SendTitle and ForgetMyStall.
        /// </summary>
        public static event Action StallSetupChanged;
        public static event Action StallOpened;
        /// <summary>My own stall was closed by the server.</summary>
        public static event Action StallClosed;
        /// <summary>Something I own in a stall sold — server-authoritative line for the feed.</summary>
        public static event Action<string> MySoldLine;
        /// <summary>
        /// Raised after BrowseRows is replaced by a stall listing, or after a broadcast for the
        /// browsed seller.
        /// </summary>
        public static event Action BrowseReceived;
        /// <summary>
        /// Raised with the buy feedback code, except when the reply reports a sale on my own open
        /// stall.
        /// </summary>
        public static event Action<int> BuyFb;
        public static event Action SearchOpened;
        /// <summary>
        /// Raised with the result code both on failure and after SearchResults has been refilled.
        /// </summary>
        public static event Action<int> SearchResult;
        /// <summary>Result of a remote or consignment buy: code, price, count.</summary>
        public static event Action<int, long, int> CommonFb;
        /// <summary>
        /// Raised after the consignment list is reloaded and after each add, send-back or buy
        /// acknowledgement.
        /// </summary>
        public static event Action ConsignChanged;

        /// <summary>Forget the owned stall client-side: state, slots, sale log and my own
        /// entry in the known stall titles.</summary>
        public static void ForgetMyStall()
        {
            // Only client state is reset; nothing is sent to the server.
            MyStallOpen = false;
            MyStallOffline = false;
            MyTitle = string.Empty;
            for (var i = 0; i < Slots; i++) MySlots[i] = null;
            SaleLog.Clear();
            // Removes my entry by passing an empty title; skipped while ChaNum is still zero.
            if (GameSession.ChaNum != 0) SetRemoteStall(GameSession.ChaNum, string.Empty, false);
            StallSetupChanged?.Invoke();
        }

        /// <summary>
        /// Seller whose listing last filled BrowseRows; ItemUpdate compares against it to decide
        /// whether a broadcast touches the browse panel. It starts at zero.
        /// </summary>
        public static int BrowseSellerChaNum { get; private set; }

        /// <summary>Known stall titles keyed by ChaNum, with the premium flag.</summary>
        private static readonly Dictionary<int, (string Title, bool Premium)> stallTitles =
            new Dictionary<int, (string, bool)>();

        /// <summary>
        /// Returns null, not an empty string, when no stall is known for the character.
        /// </summary>
        public static string StallTitleOf(int chaNum) =>
            stallTitles.TryGetValue(chaNum, out var v) ? v.Title : null;

        /// <summary>Apply a broadcast or snapshot entry: empty title = no stall.</summary>
        public static void SetRemoteStall(int chaNum, string title, bool premium)
        {
            // Absence from the dictionary means no stall; any non-empty title overwrites the
            // previous title and premium flag.
            if (string.IsNullOrEmpty(title)) stallTitles.Remove(chaNum);
            else stallTitles[chaNum] = (title, premium);
        }

        // ---- universal search -------------------------------------------------
        public sealed class SearchRow
        {
            /// <summary>
            /// Fields are filled in this order straight from the wire by SearchResultHandle.
            /// </summary>
            public int SellerChaNum;
            public string SellerName = string.Empty;
            public int MapId;
            public long Guid;
            public long Price;
            public int Number;
            public byte SellType;
            public long ExpireUnix;
            public GameSession.OwnedItem Item;
            public string RowGuid = string.Empty;
        }
        /// <summary>
        /// Delay and page size default to 3000 ms and 8 rows until a successful search-open reply
        /// replaces them.
        /// </summary>
        public static int SearchDelayMs { get; private set; } = 3000;
        public static int SearchPerPage { get; private set; } = 8;
        /// <summary>
        /// Paging values are copied from the last successful search result and left unchanged when
        /// a result reports a failure code.
        /// </summary>
        public static int SearchTotal { get; private set; }
        public static int SearchPages { get; private set; }
        public static int SearchPage { get; private set; }
        /// <summary>
        /// Cleared and refilled on each successful result; rows after a truncated point in the
        /// payload are dropped.
        /// </summary>
        public static readonly List<SearchRow> SearchResults = new List<SearchRow>();

        // ---- consignment ------------------------------------------------------
        public sealed class ConsignRow
        {
            /// <summary>
            /// Row key sent by SendConsignSendBack and SendConsignBuy, and matched by
            /// ConsignSendBackAckHandle when removing a row.
            /// </summary>
            public string Guid = string.Empty;
            public long Price;
            public int Left, Total;
            public byte SellType;
            public long ExpireUnix;
            public bool Expired;
            public GameSession.OwnedItem Item;
        }
        /// <summary>
        /// Taken from the consignment list header; the expiry is kept as a raw Unix value.
        /// </summary>
        public static int ConsignSlots { get; private set; }
        public static long ConsignSlotExpireUnix { get; private set; }
        public static readonly List<ConsignRow> ConsignRows = new List<ConsignRow>();
        /// <summary>
        /// Raised with the seller's ChaNum on every open or close broadcast.
        /// </summary>
        public static event Action<int> StallChanged;

        // ---- own stall (client mirror) -----------------------------------------
        public sealed class SaleSlot
        {
            /// <summary>
            /// Slot index assigned by the server; it becomes the MySlots index after the bound
            /// check.
            /// </summary>
            public byte SalePos;
            public long Price;
            public int Number;
            public bool Sold;
            public GameSession.OwnedItem Item;
        }
        public static string MyTitle { get; private set; } = string.Empty;
        /// <summary>
        /// Indexed by sale position; a null entry is an empty slot.
        /// </summary>
        public static readonly SaleSlot[] MySlots = new SaleSlot[24];

        // ---- sale log ---------------------------------------------------------
        public sealed class SaleRecord
        {
            public int MainId;
            public int SubId;
            public int Number;
            public long Price;
            /// <summary>
            /// Converted from Unix seconds to local time when parsed.
            /// </summary>
            public DateTime WhenLocal;
            public string Buyer = string.Empty;
        }
        public static readonly List<SaleRecord> SaleLog = new List<SaleRecord>();

        // ---- browse panel -----------------------------------------------------
        public static string BrowseTitle { get; private set; } = string.Empty;
        /// <summary>
        /// After a listing of my own stall, these rows are the same objects stored in MySlots.
        /// </summary>
        public static readonly List<SaleSlot> BrowseRows = new List<SaleSlot>();

        /// <summary>
        /// Returns true for every market message type, even when the payload is short or malformed,
        /// and false for any other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload) => (NetMsgType)msgType switch
        {
            NetMsgType.NET_MSG_PMARKET_TITLE_FB => Fb(payload),
            NetMsgType.NET_MSG_PMARKET_REGITEM_FB => RegFb(payload),
            NetMsgType.NET_MSG_PMARKET_DISITEM_FB => DisFb(payload),
            NetMsgType.NET_MSG_PMARKET_OPEN_FB => OpenFb(payload),
            NetMsgType.NET_MSG_PMARKET_OPEN_BRD => OpenBrd(payload),
            NetMsgType.NET_MSG_PMARKET_CLOSE_BRD => CloseBrd(payload),
            NetMsgType.NET_MSG_PMARKET_ITEMS => Items(payload),
            NetMsgType.NET_MSG_PMARKET_BUY_FB => BuyFbHandle(payload),
            NetMsgType.NET_MSG_PMARKET_ITEM_UPDATE_BRD => ItemUpdate(payload),
            NetMsgType.NET_MSG_PMARKET_SEARCH_OPEN_FB => SearchOpenFb(payload),
            NetMsgType.NET_MSG_PMARKET_SEARCH_RESULT => SearchResultHandle(payload),
            NetMsgType.NET_MSG_PMARKET_COMMON_FB => CommonFbHandle(payload),
            NetMsgType.NET_MSG_PMARKET_SALELOG => SaleLogHandle(payload),
            NetMsgType.NET_MSG_CONSIGN_LIST => ConsignListHandle(payload),
            NetMsgType.NET_MSG_CONSIGN_ADD_ACK => ConsignAddAckHandle(payload),
            NetMsgType.NET_MSG_CONSIGN_SEND_BACK_ACK => ConsignSendBackAckHandle(payload),
            NetMsgType.NET_MSG_CONSIGN_BUY_ACK => ConsignBuyAckHandle(payload),
            _ => false,
        };

        /// <summary>
        /// Title reply: a byte that is non-zero on acceptance, followed by the title string.
        /// </summary>
        private static bool Fb(byte[] p)
        {
            // Read cursor shared by the Read helpers, which advance it as they consume bytes.
            var at = 0;
            if (!ReadByte(p, ref at, out var fb)) return true;
            // The result is not checked; a missing title leaves the string empty.
            ReadStr(p, ref at, out var title);
            if (fb != 0)
            {
                for (var i = 0; i < Slots; i++) MySlots[i] = null;
                MyTitle = title;
                Print(RanGameText.Get("PRIVATE_MARKET_MAKE_OPEN_MESSAGE"));
            }
            else
            {
                // A zero byte shows a fixed refusal and leaves the slots and title as they were.
                Refuse(Tr.T("ใช้ร้านค้าส่วนตัวในพื้นที่นี้ไม่ได้"));
            }
            // Raised on both outcomes so the setup view refreshes either way.
            StallSetupChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Layout: int fb, long guid, long price, int number, byte pos. A short field drops the
        /// whole message without raising any event.
        /// </summary>
        private static bool RegFb(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var fb) || !ReadLong(p, ref at, out var guid) || !ReadLong(p, ref at, out var price) ||
                !ReadInt(p, ref at, out var number) || !ReadByte(p, ref at, out var pos)) return true;
            // A position at or beyond Slots takes the refusal branch even when fb is RegFbOk.
            if (fb == RegFbOk && pos < Slots)
            {
                // Item details come from the local bag by guid; when there is no match, the
                // default OwnedItem is stored.
                var item = FindBagItem(guid);
                MySlots[pos] = new SaleSlot { SalePos = pos, Price = price, Number = number, Sold = false, Item = item };
            }
            else
            {
                Refuse(RegFbText(fb));
            }
            StallSetupChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Body is one position byte; an out-of-range or missing position is ignored without
        /// raising the event.
        /// </summary>
        private static bool DisFb(byte[] p)
        {
            var at = 0;
            if (!ReadByte(p, ref at, out var pos) || pos >= Slots) return true;
            MySlots[pos] = null;
            StallSetupChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Layout: int fb, then on success an optional byte that is non-zero for an offline stall.
        /// </summary>
        private static bool OpenFb(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var fb)) return true;
            if (fb == OpenFbOk)
            {
                MyStallOpen = true;
                // A reply without that byte makes ReadByte return false, which leaves
                // MyStallOffline false.
                MyStallOffline = ReadByte(p, ref at, out var fake) && fake != 0;
                // Uses the MyTitle set earlier by the title reply or an own open broadcast.
                if (PlayerNameplate.Local != null) PlayerNameplate.Local.SetStallTitle(MyTitle);
                Print(RanGameText.Get("EMPMARKET_OPEN_FB_OK"));
                StallOpened?.Invoke();
            }
            else
            {
                Refuse(OpenFbText(fb));
            }
            return true;
        }

        /// <summary>
        /// Layout: int cha, string title, byte premium. Only cha is required; a missing title stays
        /// empty, which SetRemoteStall treats as no stall, and a missing premium byte reads as
        /// zero.
        /// </summary>
        private static bool OpenBrd(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var cha)) return true;
            ReadStr(p, ref at, out var title);
            ReadByte(p, ref at, out var premium);
            SetRemoteStall(cha, title, premium != 0);
            Debug.Log($"[market] OPEN_BRD cha={cha} me={GameSession.ChaNum} " +
                      $"title='{title}' localPlate={PlayerNameplate.Local != null}");
            // An own broadcast also refreshes MyTitle, so the own title follows the server's copy.
            if (cha == GameSession.ChaNum)
            {
                MyTitle = title;
                if (PlayerNameplate.Local != null) PlayerNameplate.Local.SetStallTitle(title);
            }

            // Either the manager or the player may be absent; the null-conditional calls then skip
            // the refresh.
            RemotePlayerManager.Instance?.GetPlayer(cha)?.RefreshStallTitle();
            StallChanged?.Invoke(cha);
            return true;
        }

        /// <summary>
        /// Body is the seller's int ChaNum; the title entry is removed for any seller.
        /// </summary>
        private static bool CloseBrd(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var cha)) return true;
            SetRemoteStall(cha, string.Empty, false);
            // My nameplate is cleared whether or not MyStallOpen is set.
            if (cha == GameSession.ChaNum && PlayerNameplate.Local != null) PlayerNameplate.Local.SetStallTitle(string.Empty);
            // The quit message and StallClosed fire only while my stall is marked open, so a
            // repeated close broadcast prints once.
            if (cha == GameSession.ChaNum && MyStallOpen)
            {
                MyStallOpen = false;
                MyStallOffline = false;
                Print(RanGameText.Get("PRIVATE_MARKET_QUIT"));
                StallClosed?.Invoke();
            }
            RemotePlayerManager.Instance?.GetPlayer(cha)?.RefreshStallTitle();
            StallChanged?.Invoke(cha);
            return true;
        }

        /// <summary>
        /// Layout: int cha, string title, byte count, then count rows of byte pos, long price, int
        /// number, byte sold and an item record.
        /// </summary>
        private static bool Items(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var cha)) return true;
            ReadStr(p, ref at, out var title);
            // The count is one byte, so a listing holds at most 255 rows.
            if (!ReadByte(p, ref at, out var count)) return true;
            BrowseSellerChaNum = cha;
            BrowseTitle = title;
            BrowseRows.Clear();
            for (var i = 0; i < count; i++)
            {
                // Stops at the first incomplete row and keeps the rows already parsed.
                if (!ReadByte(p, ref at, out var pos) || !ReadLong(p, ref at, out var price) ||
                    !ReadInt(p, ref at, out var number) || !ReadByte(p, ref at, out var sold) ||
                    !WorldNet.TryReadItemRecord(p, ref at, -1, out var item)) break;
                BrowseRows.Add(new SaleSlot { SalePos = pos, Price = price, Number = number,
                    Sold = sold != 0, Item = item });
            }
            // A listing of my own stall rebuilds the mirror: slots are cleared, then filled from
            // rows whose position is below Slots.
            if (cha == GameSession.ChaNum)
            {
                for (var s = 0; s < Slots; s++) MySlots[s] = null;
                MyTitle = title;
                foreach (var row in BrowseRows) if (row.SalePos < Slots) MySlots[row.SalePos] = row;
                StallSetupChanged?.Invoke();
            }
            BrowseReceived?.Invoke();
            return true;
        }

        public static event Action SaleLogChanged;
        /// <summary>
        /// Empty request body; it goes straight to NetworkManager, and nothing is sent when there
        /// is no instance.
        /// </summary>
        public static void RequestSaleLog() => NetworkManager.Instance?.SendData(PacketHandler.CreatePacket(
            9443u, Array.Empty<byte>()));
        /// <summary>
        /// Layout: int count, then records of int main id, int sub id, int number, long price,
        /// string buyer and long Unix seconds.
        /// </summary>
        private static bool SaleLogHandle(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var count)) return true;
            // Cleared before reading, so a truncated payload leaves a partial log rather than the
            // previous one.
            SaleLog.Clear();
            for (var i = 0; i < count; i++)
            {
                if (!ReadInt(p, ref at, out var mid) || !ReadInt(p, ref at, out var sid) ||
                    !ReadInt(p, ref at, out var num) || !ReadLong(p, ref at, out var price) ||
                    !ReadStr(p, ref at, out var buyer) || !ReadLong(p, ref at, out var whenUnix)) break;
                // For example, whenUnix 0 is 1970-01-01 00:00 UTC, which is then shifted to the
                // machine's local time.
                SaleLog.Add(new SaleRecord { MainId = mid, SubId = sid, Number = num, Price = price,
                    Buyer = buyer, WhenLocal = System.DateTimeOffset.FromUnixTimeSeconds(whenUnix).ToLocalTime().DateTime });
            }
            SaleLogChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Layout: int fb, int cha, byte pos, int left; a short field drops the message.
        /// </summary>
        private static bool BuyFbHandle(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var fb) || !ReadInt(p, ref at, out var cha) ||
                !ReadByte(p, ref at, out var pos) || !ReadInt(p, ref at, out var left)) return true;
            // the server's "buy confirm" back to US: a sale happened on my stall
            if (cha == GameSession.ChaNum && MyStallOpen && fb == BuyFbOk)
            {
                // The slot is read as it stands; for an empty or out-of-range slot, the item name
                // is empty.
                var slot = pos < Slots ? MySlots[pos] : null;
                // RanItemTable.Get may give null, which also yields an empty name.
                var it = slot != null ? RanItemTable.Get(slot.Item.MainId, slot.Item.SubId) : null;
                // The left value from the payload fills the second placeholder.
                var line = Tr.F("ขาย '{0}' รวม {1} ชิ้นแล้ว", it != null ? it.Name : string.Empty, left);
                Print(line);
                MySoldLine?.Invoke(line);
                // Returns before BuyFb, so notices of sales on my stall do not reach buy-result
                // listeners.
                return true;
            }
            else if (fb == BuyFbOk) Print(RanGameText.Get("EMPMARKET_BUY_FB_OK"));
            else
            {
                Refuse(BuyFbText(fb));
            }
            BuyFb?.Invoke(fb);
            return true;
        }

        private static bool ItemUpdate(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var cha) || !ReadByte(p, ref at, out var pos) ||
                !ReadInt(p, ref at, out var left) || !ReadByte(p, ref at, out var sold)) return true;
            // The slot must already exist; an update for an empty own slot is ignored.
            if (cha == GameSession.ChaNum && pos < Slots && MySlots[pos] != null)
            {
                MySlots[pos].Number = left;
                MySlots[pos].Sold = sold != 0;
                StallSetupChanged?.Invoke();
            }
            // Only the first row with a matching position changes, and BrowseReceived fires even
            // when no row matches.
            if (cha == BrowseSellerChaNum)
            {
                foreach (var row in BrowseRows)
                    if (row.SalePos == pos) { row.Number = left; row.Sold = sold != 0; break; }
                BrowseReceived?.Invoke();
            }
            return true;
        }

        // ---- universal search handlers ----------------------------------------
        private static bool SearchOpenFb(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var fb) || !ReadInt(p, ref at, out var delay) || !ReadInt(p, ref at, out var perPage)) return true;
            if (fb == SearchFbOk)
            {
                SearchDelayMs = delay;
                SearchPerPage = perPage;
                SearchOpened?.Invoke();
            }
            else Refuse(SearchFbText(fb));
            return true;
        }

        /// <summary>
        /// Header: int code, ushort total, ushort pages, ushort page, byte count. On a failure
        /// code, paging and rows keep their previous values.
        /// </summary>
        private static bool SearchResultHandle(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var code) || !ReadUShort(p, ref at, out var total) ||
                !ReadUShort(p, ref at, out var pages) || !ReadUShort(p, ref at, out var page) ||
                !ReadByte(p, ref at, out var count)) return true;
            if (code != CodeSuccess)
            {
                Refuse(CodeText(code));
                SearchResult?.Invoke(code);
                return true;
            }
            SearchTotal = total;
            SearchPages = pages;
            SearchPage = page;
            SearchResults.Clear();
            for (var i = 0; i < count; i++)
            {
                // The out arguments write directly into the row's fields; a row that fails partway
                // is discarded rather than added.
                var row = new SearchRow();
                if (!ReadInt(p, ref at, out row.SellerChaNum) || !ReadStr(p, ref at, out row.SellerName) ||
                    !ReadInt(p, ref at, out row.MapId) || !ReadLong(p, ref at, out row.Guid) ||
                    !ReadLong(p, ref at, out row.Price) || !ReadInt(p, ref at, out row.Number) ||
                    !ReadByte(p, ref at, out row.SellType) || !ReadLong(p, ref at, out row.ExpireUnix) ||
                    !WorldNet.TryReadItemRecord(p, ref at, -1, out row.Item) || !ReadStr(p, ref at, out row.RowGuid)) break;
                SearchResults.Add(row);
            }
            SearchResult?.Invoke(code);
            return true;
        }

        /// <summary>
        /// Layout: int code, then optional long price and int number, each left at 0 when missing;
        /// the event fires on success and failure.
        /// </summary>
        private static bool CommonFbHandle(byte[] p)
        {
            var at = 0;
            if (!ReadInt(p, ref at, out var code)) return true;
            ReadLong(p, ref at, out var price);
            ReadInt(p, ref at, out var number);
            if (code == CodeSuccess) Print(Tr.T("ซื้อสำเร็จ - ส่งของทางจดหมายแล้ว"));
            else Refuse(CodeText(code));
            CommonFb?.Invoke(code, price, number);
            return true;
        }

        /// <summary>
        /// Header: byte slots, long slot expiry, byte count; each row is string guid, long price,
        /// int left, int total, byte sell type, long expiry, byte expired, then an item record.
        /// </summary>
        private static bool ConsignListHandle(byte[] p)
        {
            var at = 0;
            if (!ReadByte(p, ref at, out var slots) || !ReadLong(p, ref at, out var slotExpire) ||
                !ReadByte(p, ref at, out var count)) return true;
            ConsignSlots = slots;
            ConsignSlotExpireUnix = slotExpire;
            ConsignRows.Clear();
            for (var i = 0; i < count; i++)
            {
                var row = new ConsignRow();
                if (!ReadStr(p, ref at, out row.Guid) || !ReadLong(p, ref at, out row.Price) ||
                    !ReadInt(p, ref at, out row.Left) || !ReadInt(p, ref at, out row.Total) ||
                    !ReadByte(p, ref at, out row.SellType) || !ReadLong(p, ref at, out row.ExpireUnix) ||
                    !ReadByte(p, ref at, out var expired)) break;
                row.Expired = expired != 0;
                // The item record comes after the expired flag; if it fails, this row and all
                // later rows are dropped.
                if (!WorldNet.TryReadItemRecord(p, ref at, -1, out row.Item)) break;
                ConsignRows.Add(row);
            }
            ConsignChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Layout: byte ok, int code, then a string that is read and discarded. The code is shown
        /// only when ok is zero.
        /// </summary>
        private static bool ConsignAddAckHandle(byte[] p)
        {
            var at = 0;
            if (!ReadByte(p, ref at, out var ok) || !ReadInt(p, ref at, out var code)) return true;
            ReadStr(p, ref at, out _);
            if (ok != 0)
            {
                Print(RanGameText.Get("EMPMARKET_REGITEM_FB_OK"));
                // ConsignRows changes only when the list reply arrives, so the ConsignChanged
                // raised below still sees the old rows.
                SendConsignList();
            }
            else Refuse(ConsignAddText(code));
            ConsignChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Layout: string guid, int code.
        /// </summary>
        private static bool ConsignSendBackAckHandle(byte[] p)
        {
            var at = 0;
            if (!ReadStr(p, ref at, out var guid) || !ReadInt(p, ref at, out var code)) return true;
            if (code == CodeSuccess)
            {
                // On success, every row with that guid is removed locally without asking for the
                // list again.
                ConsignRows.RemoveAll(r => r.Guid == guid);
                Print(Tr.T("เก็บรายการฝากขายแล้ว - ส่งของทางจดหมายแล้ว"));
            }
            else Refuse(CodeText(code));
            ConsignChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Layout: string (ignored), int left, int code. The price is passed as 0 because this ack
        /// carries none, and ConsignRows is not changed here.
        /// </summary>
        private static bool ConsignBuyAckHandle(byte[] p)
        {
            var at = 0;
            if (!ReadStr(p, ref at, out _) || !ReadInt(p, ref at, out var left) || !ReadInt(p, ref at, out var code)) return true;
            if (code == CodeSuccess) Print(Tr.T("ซื้อสำเร็จ - ส่งของทางจดหมายแล้ว"));
            else Refuse(CodeText(code));
            CommonFb?.Invoke(code, 0, left);
            ConsignChanged?.Invoke();
            return true;
        }

        // ---- sends ------------------------------------------------------------
        public static void SendTitle(long licenseGuid, string title)
        {
            // Slots are cleared locally before the request so the view shows an empty stall at
            // once; an accepting title reply clears them again.
            for (var i = 0; i < Slots; i++) MySlots[i] = null;
            StallSetupChanged?.Invoke();
            Send(NetMsgType.NET_MSG_PMARKET_TITLE, new Writer().Long(licenseGuid).Str(title).ToArray());
        }

        /// <summary>
        /// The body carries no position; the server picks one and returns it in the register reply.
        /// </summary>
        public static void SendRegItem(long guid, long price, int count)
            => Send(NetMsgType.NET_MSG_PMARKET_REGITEM, new Writer().Long(guid).Long(price).Int(count).ToArray());

        /// <summary>
        /// The body is just the position byte.
        /// </summary>
        public static void SendDisItem(byte salePos) => Send(NetMsgType.NET_MSG_PMARKET_DISITEM, new[] { salePos });

        public static void SendOpen(long licenseGuid) => Send(NetMsgType.NET_MSG_PMARKET_OPEN, new Writer().Long(licenseGuid).ToArray());

        public static void SendClose() => Send(NetMsgType.NET_MSG_PMARKET_CLOSE, Array.Empty<byte>());

        public static void RequestStall(int sellerChaNum)
            => Send(NetMsgType.NET_MSG_PMARKET_ITEM_INFO_REQ, new Writer().Int(sellerChaNum).ToArray());

        public static void SendBuy(int sellerChaNum, byte salePos, int count)
            => Send(NetMsgType.NET_MSG_PMARKET_BUY, new Writer().Int(sellerChaNum).Byte(salePos).Int(count).ToArray());

        public static void SendSearchOpen(long cardGuid)
            => Send(NetMsgType.NET_MSG_PMARKET_SEARCH_OPEN, new Writer().Long(cardGuid).ToArray());

        public static void SendSearchClose()
            => Send(NetMsgType.NET_MSG_PMARKET_SEARCH_CLOSE, Array.Empty<byte>());

        /// <summary>
        /// The page is clamped to at least 0 and then cast, so -3 is sent as 0, and values above
        /// 65535 wrap in the unchecked cast (65536 becomes 0).
        /// </summary>
        public static void SendSearch(int type, int weaponType, int armorType, int rank, int reqClass,
            int sortOption, int sortMethod, int page, string name)
            => Send(NetMsgType.NET_MSG_PMARKET_SEARCH, new Writer().Int(type).Int(weaponType).Int(armorType)
                .Int(rank).Int(reqClass).Int(sortOption).Int(sortMethod).UShort((ushort)Mathf.Max(0, page))
                .Str(name).ToArray());

        /// <summary>
        /// Body: long guid, int count, long unit price, byte sell type.
        /// </summary>
        public static void SendRemoteBuy(long guid, int count, long unitPrice, byte sellType)
            => Send(NetMsgType.NET_MSG_PMARKET_REMOTE_BUY,
                new Writer().Long(guid).Int(count).Long(unitPrice).Byte(sellType).ToArray());

        public static void SendConsignList() => Send(NetMsgType.NET_MSG_CONSIGN_LIST_REQ, Array.Empty<byte>());

        public static void SendConsignAdd(long bagGuid, int count, byte periodIndex, long price, byte sellType)
            => Send(NetMsgType.NET_MSG_CONSIGN_ADD, new Writer().Long(bagGuid).Int(count).Byte(periodIndex).Long(price).Byte(sellType).ToArray());

        public static void SendConsignSendBack(string rowGuid)
            => Send(NetMsgType.NET_MSG_CONSIGN_SEND_BACK, new Writer().Str(rowGuid).ToArray());

        /// <summary>
        /// Body: string row guid, int count, long total, byte sell type.
        /// </summary>
        public static void SendConsignBuy(string rowGuid, int count, long total, byte sellType)
            => Send(NetMsgType.NET_MSG_CONSIGN_BUY, new Writer().Str(rowGuid).Int(count).Long(total).Byte(sellType).ToArray());

        /// <summary>
        /// Drops the message without notice when no network manager exists.
        /// </summary>
        private static void Send(NetMsgType type, byte[] body)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        public static string RegFbText(int fb) => fb switch
        {
            RegFbOk => RanGameText.Get("EMPMARKET_REGITEM_FB_OK"),
            RegFbMaxNum => RanGameText.Get("EMPMARKET_REGITEM_FB_MAXNUM"),
            RegFbRegItem => RanGameText.Get("EMPMARKET_REGITEM_FB_REGITEM"),
            RegFbNoSale => RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"),
            RegFbLimitedMoney => Tr.T("ราคาเกินเพดาน (สูงสุด 99,999,999,999 ต่อชิ้น)"),
            _ => RanGameText.Get("EMPMARKET_REGITEM_FB_FAIL"),
        };

        /// <summary>
        /// For OpenFbNoMap, the second choice given to Tr.Pick is the game text, falling back to
        /// built-in English. For OpenFbNotAllowed, the game text is tried first, with Tr.Pick as
        /// the fallback.
        /// </summary>
        public static string OpenFbText(int fb) => fb switch
        {
            OpenFbOk => RanGameText.Get("EMPMARKET_OPEN_FB_OK"),
            OpenFbAlready => RanGameText.Get("EMPMARKET_OPEN_FB_ALREADY"),
            OpenFbEmpty => RanGameText.Get("EMPMARKET_OPEN_FB_EMPTY"),
            OpenFbNoItem => RanGameText.Get("EMPMARKET_OPEN_FB_NOIDLE"),
            // stalls are not allowed in this area/map
            OpenFbNoMap => Tr.Pick(
                "ตั้งร้านค้าส่วนตัวตรงนี้ไม่ได้ (แผนที่หรือพื้นที่ห้ามตั้งร้าน)",
                RanGameText.GetOrNull("EMPMARKET_OPEN_FB_NOMAP") ?? "Unable to use a Personal Store Permit at current map."),
            OpenFbNotAllowed => RanGameText.GetOrNull("EMPMARKET_OPEN_FB_NOTALLOWED")
                 ?? Tr.Pick("ปิดการตั้งร้านชั่วคราว", "Private stores are disabled"),
            _ => RanGameText.Get("EMPMARKET_OPEN_FB_FAIL"),
        };

        public static string BuyFbText(int fb) => fb switch
        {
            BuyFbOk => RanGameText.Get("EMPMARKET_BUY_FB_OK"),
            BuyFbNum => RanGameText.Get("EMPMARKET_BUY_FB_NUM"),
            BuyFbLowMoney => RanGameText.Get("EMPMARKET_BUY_FB_LOWMONEY"),
            BuyFbSold => RanGameText.Get("EMPMARKET_BUY_FB_SOLD"),
            BuyFbNoInven => RanGameText.Get("EMPMARKET_BUY_FB_NOINVEN"),
            BuyFbNoTime => RanGameText.Get("EMPMARKET_BUY_FB_NOTIME"),
            BuyFbSellerBusy => Tr.T("ผู้ขายไม่ว่าง ลองใหม่อีกครั้ง"),
            _ => RanGameText.Get("EMPMARKET_BUY_FB_FAIL"),
        };

        /// <summary>
        /// SearchOpenFb never shows the SearchFbOk entry, because a success takes its other branch.
        /// </summary>
        public static string SearchFbText(int fb) => fb switch
        {
            SearchFbOk => string.Empty,
            SearchFbNoItem => RanGameText.Get("EMPMARKET_OPEN_FB_NOIDLE"),
            SearchFbNotPurchaseMap => Tr.T("ใช้ร้านค้าส่วนตัวในพื้นที่นี้ไม่ได้"),
            _ => RanGameText.Get("EMPMARKET_OPEN_FB_FAIL"),
        };

        public static string CodeText(int code) => code switch
        {
            CodeSuccess => RanGameText.Get("EMPMARKET_BUY_FB_OK"),
            CodeNotExistSaleItem => RanGameText.Get("EMPMARKET_BUY_FB_SOLD"),
            CodeMoneyLack => RanGameText.Get("EMPMARKET_BUY_FB_LOWMONEY"),
            CodeSearchDelay => Tr.T("ค้นหาถี่เกินไป - รอสักครู่"),
            CodeCantBuyMyItem => Tr.T("ซื้อของที่ตัวเองขายไม่ได้"),
            // stalls are not allowed in this map
            CodeNotPurchaseMap => Tr.T("ใช้ร้านค้าส่วนตัวในพื้นที่นี้ไม่ได้"),
            CodeSellerBusy => Tr.T("ผู้ขายไม่ว่าง ลองใหม่อีกครั้ง"),
            _ => RanGameText.Get("EMPMARKET_BUY_FB_FAIL"),
        };

        /// <summary>
        /// Codes without an entry here, such as ConsignAddTypeDisabled, fall through to the generic
        /// registration failure text.
        /// </summary>
        public static string ConsignAddText(int code) => code switch
        {
            ConsignAddOk => RanGameText.Get("EMPMARKET_REGITEM_FB_OK"),
            ConsignAddNoItem => RanGameText.Get("EMPMARKET_REGITEM_FB_FAIL"),
            ConsignAddPrice => RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"),
            ConsignAddSlotsFull => RanGameText.Get("EMPMARKET_REGITEM_FB_MAXNUM"),
            ConsignAddNoSale => RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"),
            ConsignAddCount => RanGameText.Get("EMPMARKET_BUY_FB_NUM"),
            ConsignAddFee => RanGameText.Get("EMPMARKET_BUY_FB_LOWMONEY"),
            _ => RanGameText.Get("EMPMARKET_REGITEM_FB_FAIL"),
        };

        /// <summary>
        /// Linear scan of the bag by guid; returns default(OwnedItem) when nothing matches.
        /// </summary>
        public static GameSession.OwnedItem FindBagItem(long guid)
        {
            foreach (var it in GameSession.Bag) if (it.Guid == guid) return it;
            return default;
        }

        /// <summary>
        /// Both outputs are forwarded to RanTradeClient.
        /// </summary>
        private static void Print(string text) => RanTradeClient.Print(text);
        private static void Refuse(string text) => RanTradeClient.Refuse(text);

        /// <summary>
        /// Each fixed-size reader sets the output to zero and returns false, without moving the
        /// cursor, when the payload is null or too short. Multi-byte values use BitConverter's byte
        /// order on the running machine.
        /// </summary>
        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        private static bool ReadUShort(byte[] p, ref int at, out ushort v)
        {
            v = 0;
            if (p == null || at + 2 > p.Length) return false;
            v = BitConverter.ToUInt16(p, at);
            at += 2;
            return true;
        }

        private static bool ReadLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at);
            at += 8;
            return true;
        }

        private static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at];
            at++;
            return true;
        }

        /// <summary>
        /// Reads a 2-byte length prefix, then that many UTF-8 bytes. For example, 03 00 61 62 63 on
        /// a little-endian machine gives "abc" and advances the cursor by 5. If the body is
        /// truncated, the cursor has already moved past the prefix when false is returned.
        /// </summary>
        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            var len = BitConverter.ToUInt16(p, at);
            at += 2;
            if (at + len > p.Length) return false;
            if (len > 0)
            {
                v = System.Text.Encoding.UTF8.GetString(p, at, len);
                at += len;
            }
            return true;
        }

        /// <summary>
        /// Builds request bodies in the same encodings the readers expect: BitConverter byte order
        /// and UTF-8 strings with a ushort length prefix.
        /// </summary>
        internal sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(64);

            public Writer Int(int v)
            {
                bytes.AddRange(BitConverter.GetBytes(v));
                return this;
            }

            public Writer UShort(ushort v)
            {
                bytes.AddRange(BitConverter.GetBytes(v));
                return this;
            }

            public Writer Long(long v)
            {
                bytes.AddRange(BitConverter.GetBytes(v));
                return this;
            }

            public Writer Byte(byte v)
            {
                bytes.Add(v);
                return this;
            }

            public Writer Str(string s)
            {
                var raw = System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Strings over 65535 UTF-8 bytes are cut to fit, and the cut may split a
                // multi-byte character.
                if (raw.Length > ushort.MaxValue) Array.Resize(ref raw, ushort.MaxValue); // 2-byte field
                bytes.AddRange(BitConverter.GetBytes((ushort)raw.Length));
                bytes.AddRange(raw);
                return this;
            }

            public byte[] ToArray() => bytes.ToArray();
        }
    }
}
