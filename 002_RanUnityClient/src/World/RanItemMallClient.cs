using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    public static class RanItemMallClient
    {
        /// <summary>
        /// Wallet selector sent as the last byte of a buy request; the default of SendBuy is
        /// WalletAuto.
        /// </summary>
        public const byte WalletAuto = 0, WalletReal = 1, WalletLocked = 3;
        public static IReadOnlyList<Product> Catalog { get { return catalog; } }
        public static bool CatalogLoaded { get; private set; }
        public static long Balance { get; private set; }
        public static bool BalanceKnown { get; private set; }
        public static long RealBalance { get; private set; }
        public static long LockedBalance { get; private set; }
        public static bool SplitKnown { get; private set; }
        public static bool TierLoaded { get; private set; }
        public static int TierPercentX100 { get; private set; }
        public static long CumulativeTHB { get; private set; }
        public static long NextThresholdTHB { get; private set; }

        /// <summary>
        /// Backing list exposed read-only through Catalog; OnCatalog rebuilds it in place, so
        /// holders of Catalog see the new contents.
        /// </summary>
        static readonly List<Product> catalog = new List<Product>();

        public static event Action CatalogChanged, BalanceChanged;
        public static event Action<bool, int, int, string> BuyResult;
        public static event Action<bool, long, string> CardResult;
        public static event Action<string, string, int> PromptPayCreated;
        public static event Action<string, int, long> IntentStatus;
        public static event Action TierChanged;

        static PacketHandler hooked;

        /// <summary>
        /// Resets catalog, balance, split and tier state to unknown. TopupPackages and event
        /// subscribers are left as they are.
        /// </summary>
        public static void Clear()
        {
            catalog.Clear();
            CatalogLoaded = false;
            Balance = 0L;
            BalanceKnown = false;
            RealBalance = LockedBalance = 0L;
            SplitKnown = false;
            tierTable.Clear();
            TierLoaded = false;
            TierName = NextTierName = TierColorHex = string.Empty;
            TierPercentX100 = 0;
            NextThresholdTHB = CumulativeTHB = 0L;
        }

        /// <summary>
        /// Safe to call repeatedly: it does nothing when no handler exists or the same one is
        /// already hooked. When PacketHandler.Instance has been replaced, it unsubscribes from the
        /// old one first so replies are not handled twice.
        /// </summary>
        public static void EnsureListening()
        {
            var ph = PacketHandler.Instance;
            if (ph == null || ph == hooked) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = ph;
            ph.OnPacketReceived += OnPacket;
        }

        /// <summary>
        /// Message types not listed here are ignored.
        /// </summary>
        static void OnPacket(uint msgType, byte[] p)
        {
            switch (msgType)
            {
                case Msg.CatalogState: OnCatalog(p); break;
                case Msg.BalanceState: OnBalance(p); break;
                case Msg.BuyFb: OnBuyFb(p); break;
                case Msg.CardFb: OnCardFb(p); break;
                case Msg.PromptPayFb: OnPromptPayFb(p); break;
                case Msg.IntentStatusFb: OnIntentStatusFb(p); break;
                case Msg.TierInfo: OnTierInfo(p); break;
                case Msg.TopupWebFb: OnTopupWebFb(p); break;
            }
        }

        /// <summary>
        /// Requests are dropped silently when there is no NetworkManager instance.
        /// </summary>
        static void Send(uint type, byte[] body)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body));
        }

        public static void SendCatalogReq() { Send(Msg.CatalogReq, Array.Empty<byte>()); }
        public static void SendBalanceReq() { Send(Msg.BalanceReq, Array.Empty<byte>()); }
        public static void SendTierInfoReq() { Send(Msg.BalanceReq, new byte[] { 1 }); }

        /// <summary>
        /// Body is 9 bytes: productId at offset 0, count at offset 4, wallet byte at offset 8.
        /// </summary>
        public static void SendBuy(int productId, int count, byte wallet = 0)
        {
            var b = new byte[9];
            BitConverter.GetBytes(productId).CopyTo(b, 0);
            BitConverter.GetBytes(count).CopyTo(b, 4);
            b[8] = wallet;
            Send(Msg.BuyReq, b);
        }

        /// <summary>
        /// Strings go out as a 2-byte length prefix followed by UTF-8, matching ReadStr.
        /// </summary>
        public static void SendCardRedeem(string code) { Send(Msg.CardRedeemReq, WriteStr(code)); }
        public static void SendPromptPay(long amountThb) { Send(Msg.PromptPayReq, BitConverter.GetBytes(amountThb)); }
        public static void SendIntentStatus(string reference) { Send(Msg.IntentStatusReq, WriteStr(reference)); }

        public static void SendTopupWeb(long amountThb) { Send(Msg.TopupWebReq, BitConverter.GetBytes(amountThb)); }
        public static bool TopupPackagesKnown { get; private set; }
        public static event Action<long, string, string> TopupWeb;

        /// <summary>
        /// Default package list, replaced by OnTopupWebFb when a reply carries a usable
        /// comma-separated list.
        /// </summary>
        public static long[] TopupPackages { get; private set; } = new long[] { 99, 199, 299, 599, 1000, 1999, 2999, 4999, 10000 };

        /// <summary>
        /// Maps a server result code to a translated message. Code 0 gives an empty string, and
        /// codes 1, 90 and 91 give the same text for every kind. Codes 2 to 6 depend on kind: 'b'
        /// for buy, 'c' for card, 'p' for PromptPay or topup. Any pair without its own text gets
        /// the generic error text; for example, (4, 'p') and (6, 'c') both give it.
        /// </summary>
        static string ReasonText(int code, char kind)
        {
            switch (code)
            {
                case 0: return string.Empty;
                case 1: return Tr.T("ร้านค้าปิดชั่วคราว");
                case 90: return Tr.T("ปิดปรับปรุงชั่วคราว");
                case 91: return Tr.T("คำขอไม่ถูกต้อง");
                case 2: return kind == 'b' ? Tr.T("ไม่พบสินค้า") : (kind == 'c' ? Tr.T("โค้ดไม่ถูกต้อง") : (kind == 'p' ? Tr.T("ยอดเงินไม่ถูกต้อง (20 - 100,000 บาท)") : Tr.T("เกิดข้อผิดพลาด")));
                case 3: return kind == 'b' ? Tr.T("สินค้ายังไม่เปิดขาย") : (kind == 'c' ? Tr.T("โค้ดนี้ถูกใช้แล้ว") : (kind == 'p' ? Tr.T("มีรายการรอชำระค้างอยู่หลายรายการ") : Tr.T("เกิดข้อผิดพลาด")));
                case 4: return kind == 'b' ? Tr.T("สินค้าหมด") : (kind == 'c' ? Tr.T("โค้ดหมดอายุหรือถูกยกเลิก") : Tr.T("เกิดข้อผิดพลาด"));
                case 5: return kind == 'b' ? Tr.T("ซื้อครบจำนวนที่กำหนดต่อบัญชีแล้ว") : Tr.T("เกิดข้อผิดพลาด");
                case 6: return kind == 'b' ? Tr.T("พอยต์ไม่พอ") : Tr.T("เกิดข้อผิดพลาด");
                default: return Tr.T("เกิดข้อผิดพลาด");
            }
        }

        /// <summary>
        /// CatalogLoaded becomes true even when the reply is short or has a zero ok byte; the
        /// catalog is then empty and CatalogChanged still fires.
        /// </summary>
        static void OnCatalog(byte[] p)
        {
            catalog.Clear();
            CatalogLoaded = true;
            int at = 0; byte ok;
            if (!TryByte(p, ref at, out ok) || ok == 0) { CatalogChanged?.Invoke(); return; }
            var cats = new Dictionary<int, string>();
            int ncat, npr;
            // Category records are an int id, a name and a second string that is skipped. A short
            // id ends the category list, and later duplicate ids overwrite earlier names.
            if (TryInt(p, ref at, out ncat))
                for (int i = 0; i < ncat; i++)
                {
                    int id; if (!TryInt(p, ref at, out id)) break;
                    var catName = Tr.Server(ReadStr(p, ref at));
                    ReadStr(p, ref at);
                    cats[id] = catName;
                }
            if (TryInt(p, ref at, out npr))
                for (int i = 0; i < npr; i++)
                {
                    var pr = new Product();
                    int cid;
                    // Product layout: id, category id, name, two skipped strings, currency byte,
                    // price long, gift-points long, two ints, a flags byte and then the item list.
                    // A break before catalog.Add drops the partly read product and every product
                    // after it.
                    if (!TryInt(p, ref at, out pr.Id) || !TryInt(p, ref at, out cid)) break;
                    // Unknown category ids fall back to a fixed translated label.
                    pr.Category = cats.TryGetValue(cid, out var cn) ? cn : Tr.T("อื่นๆ");
                    pr.Name = ReadStr(p, ref at);
                    ReadStr(p, ref at); ReadStr(p, ref at);
                    if (!TryByte(p, ref at, out pr.Currency)) break;
                    long price;
                    if (!TryLong(p, ref at, out price)) break;
                    pr.PricePoints = price;
                    byte flags;
                    if (!TryLong(p, ref at, out long giftPoints) || !TryInt(p, ref at, out int giftThb) || !TryInt(p, ref at, out int discountPct) || !TryByte(p, ref at, out flags)) break;
                    // Flag bit 0 marks Hot and bit 1 marks New; for example, flags 3 sets both.
                    pr.Hot = (flags & 1) != 0; pr.New = (flags & 2) != 0;
                    int nit;
                    if (!TryInt(p, ref at, out nit)) break;
                    bool shortList = false;
                    for (int k = 0; k < nit; k++)
                    {
                        int mid, sid, count; byte slot, hasBul;
                        // Each item entry is 18 bytes: three ints, two bytes and a final int. Only
                        // mid, sid and count are kept.
                        if (!TryInt(p, ref at, out mid) || !TryInt(p, ref at, out sid) || !TryInt(p, ref at, out count) || !TryByte(p, ref at, out slot) || !TryByte(p, ref at, out hasBul) || !TryInt(p, ref at, out int dur)) { shortList = true; break; }
                        pr.Items.Add(new ProductItem { Mid = mid, Sid = sid, Count = count });
                    }
                    // Outside Thai, a product with exactly one item takes its name from the local
                    // item table when one is found; otherwise the server name is passed through
                    // Tr.Server.
                    if (!Tr.IsThai && pr.Items.Count == 1)
                    {
                        var item = RanItemTable.Get(pr.Items[0].Mid, pr.Items[0].Sid);
                        if (item != null && !string.IsNullOrEmpty(item.Name)) { pr.Name = item.Name; }
                        else { pr.Name = Tr.Server(pr.Name); }
                    }
                    else { pr.Name = Tr.Server(pr.Name); }
                    catalog.Add(pr);
                    // A product whose item list was cut short is still added with the items read
                    // so far, and then parsing stops.
                    if (shortList) break;
                }
            CatalogChanged?.Invoke();
        }

        static void OnBalance(byte[] p)
        {
            int at = 0;
            byte ok;
            // A zero ok byte or a missing balance leaves every value unchanged and raises no
            // event.
            if (!TryByte(p, ref at, out ok) || ok == 0) return;
            long bal;
            if (!TryLong(p, ref at, out bal)) return;
            Balance = bal; BalanceKnown = true;
            // The optional tail is one skipped long, then real and locked amounts. When it is
            // absent, SplitKnown and the previous split values stay as they were.
            if (TryLong(p, ref at, out long _) && TryLong(p, ref at, out long real) && TryLong(p, ref at, out long locked))
            {
                RealBalance = real; LockedBalance = locked; SplitKnown = true;
            }
            BalanceChanged?.Invoke();
        }

        static void OnBuyFb(byte[] p)
        {
            int at = 0; int res; if (!TryInt(p, ref at, out res)) return;
            ReadStr(p, ref at);
            // The wallet byte is read only to move the cursor past it.
            byte rw; TryByte(p, ref at, out rw);
            // The new balance is applied only on success. Because the reply carries just the
            // total, a fresh balance request is sent when a real/locked split is being shown so
            // that split is refreshed.
            if (TryLong(p, ref at, out long bal) && res == 0) { Balance = bal; BalanceKnown = true; BalanceChanged?.Invoke(); if (SplitKnown) SendBalanceReq(); }
            BuyResult?.Invoke(res == 0, 0, 0, ReasonText(res, 'b'));
        }

        static void OnCardFb(byte[] p)
        {
            int at = 0; int res; if (!TryInt(p, ref at, out res)) return;
            long pts; TryLong(p, ref at, out pts);
            // Same rule as OnBuyFb: balance only on success, and a refresh request when the split
            // is known.
            if (TryLong(p, ref at, out long bal) && res == 0) { if (SplitKnown) SendBalanceReq(); Balance = bal; BalanceKnown = true; BalanceChanged?.Invoke(); }
            CardResult?.Invoke(res == 0, pts, ReasonText(res, 'c'));
        }

        static void OnPromptPayFb(byte[] p)
        {
            int at = 0; int res; if (!TryInt(p, ref at, out res)) return;
            string reference = ReadStr(p, ref at), qrPayload = ReadStr(p, ref at); long exp;
            // Two longs are skipped; the third is the expiry as Unix seconds.
            TryLong(p, ref at, out long _); TryLong(p, ref at, out long _); TryLong(p, ref at, out exp);
            // Seconds left, never negative: expiry 1000 with UnixNow 940 gives 60. A missing
            // expiry reads as 0 and so gives 0.
            int ttl = (int)Math.Max(0, exp - RanUnityClient.Ep1.Ep1ServerClock.UnixNow);
            // On failure the first argument carries the reason text in place of the reference,
            // with an empty payload and zero ttl.
            if (res != 0) PromptPayCreated?.Invoke(ReasonText(res, 'p'), string.Empty, 0);
            else PromptPayCreated?.Invoke(reference, qrPayload, ttl);
        }

        static void OnIntentStatusFb(byte[] p)
        {
            int at = 0; int res; if (!TryInt(p, ref at, out res)) return;
            string reference = ReadStr(p, ref at); byte status; if (!TryByte(p, ref at, out status)) return;
            long pts; TryLong(p, ref at, out pts);
            // Balance is updated only when the status byte is 1.
            if (TryLong(p, ref at, out long bal) && status == 1) { Balance = bal; BalanceKnown = true; BalanceChanged?.Invoke(); }
            // UI status: 1 when status is 1, 0 when status is 0, 2 for any other value. A nonzero
            // result forces 0 unless status is 1; for example, result 5 with status 2 gives 0.
            int uiStatus = status == 1 ? 1 : status == 0 ? 0 : 2;
            if (res != 0 && status != 1) uiStatus = 0;
            IntentStatus?.Invoke(reference, uiStatus, pts);
        }

        static void OnTopupWebFb(byte[] p)
        {
            int at = 0; int res; if (!TryInt(p, ref at, out res)) return;
            // The second string is read as a package list, and the long is passed on as points.
            string reference = ReadStr(p, ref at), paySite = ReadStr(p, ref at); long pts; TryLong(p, ref at, out pts);
            if (!string.IsNullOrEmpty(paySite))
            {
                var parsed = new List<long>();
                // Keeps only positive whole numbers: " 99, x ,0,199" becomes {99, 199}. If nothing
                // parses, the current list and TopupPackagesKnown stay unchanged.
                foreach (string tok in paySite.Split(','))
                {
                    long v;
                    if (long.TryParse(tok.Trim(), out v) && v > 0) parsed.Add(v);
                }
                if (parsed.Count > 0) { TopupPackages = parsed.ToArray(); TopupPackagesKnown = true; }
            }

            // The reference is passed only on success. The reason uses the 'p' texts, so success
            // gives an empty string.
            TopupWeb?.Invoke(pts, res == 0 ? reference : string.Empty, ReasonText(res, 'p'));
        }

        public static string TierName { get; private set; } = string.Empty;
        public static string TierColorHex { get; private set; } = string.Empty;
        public static string NextTierName { get; private set; } = string.Empty;

        static readonly List<TierRow> tierTable = new List<TierRow>();
        public static IReadOnlyList<TierRow> Tiers { get { return tierTable; } }

        static void OnTierInfo(byte[] p)
        {
            int at = 0; int res;
            if (!TryInt(p, ref at, out res)) return;
            // A failure result clears the tier table and marks it not loaded, then notifies
            // listeners.
            if (res != 0) { TierLoaded = false; tierTable.Clear(); TierChanged?.Invoke(); return; }
            TierName = ReadStr(p, ref at);
            TierColorHex = ReadStr(p, ref at);
            int pct;
            // A reply that ends early returns without raising TierChanged, but fields already read
            // stay updated while the table keeps its old rows.
            if (!TryInt(p, ref at, out pct)) return;
            TierPercentX100 = pct;
            long cum; if (!TryLong(p, ref at, out cum)) return;
            CumulativeTHB = cum;
            long next; if (!TryLong(p, ref at, out next)) return;
            NextThresholdTHB = next;
            NextTierName = ReadStr(p, ref at);
            tierTable.Clear();
            int n;
            if (TryInt(p, ref at, out n))
                for (int i = 0; i < n; i++)
                {
                    // Each row is a name, a threshold long, a percent int and a colour string. A
                    // missing threshold or percent ends the list and drops that row.
                    var row = new TierRow { Name = ReadStr(p, ref at) };
                    long thr; int pct2;
                    if (!TryLong(p, ref at, out thr) || !TryInt(p, ref at, out pct2)) break;
                    row.ThresholdTHB = thr; row.PercentX100 = pct2;
                    row.ColorHex = ReadStr(p, ref at);
                    tierTable.Add(row);
                }
            // Tiers count as loaded only if at least one row was read.
            TierLoaded = tierTable.Count > 0;
            TierChanged?.Invoke();
        }

        /// <summary>
        /// All Try* readers check bounds first and move the cursor only on success. On failure they
        /// output 0 and return false, so callers can chain them with || and stop at the first short
        /// field.
        /// </summary>
        static bool TryByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at];
            at += 1;
            return true;
        }

        static bool TryUShort(byte[] p, ref int at, out ushort v)
        {
            v = 0;
            if (p == null || at + 2 > p.Length) return false;
            v = BitConverter.ToUInt16(p, at);
            at += 2;
            return true;
        }

        static bool TryInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        static bool TryLong(byte[] p, ref int at, out long v)
        {
            v = 0L;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at);
            at += 8;
            return true;
        }

        /// <summary>
        /// Reads a 2-byte length prefix and then that many UTF-8 bytes. A zero or overrunning
        /// length returns an empty string, and in the overrun case the cursor has already moved
        /// past the prefix.
        /// </summary>
        static string ReadStr(byte[] p, ref int at)
        {
            if (p == null || at + 2 > p.Length) return string.Empty;
            int n = BitConverter.ToUInt16(p, at);
            at += 2;
            if (n == 0 || at + n > p.Length) return string.Empty;
            var s = Encoding.UTF8.GetString(p, at, n);
            at += n;
            return s;
        }

        static byte[] WriteStr(string s)
        {
            var b = Encoding.UTF8.GetBytes(s ?? string.Empty);
            var o = new byte[2 + b.Length];
            BitConverter.GetBytes((ushort)b.Length).CopyTo(o, 0);
            b.CopyTo(o, 2);
            return o;
        }

        public static class Msg
        {
            public const uint CatalogReq = 9920U, CatalogState = 9921U, BalanceReq = 9922U, BalanceState = 9923U,
                BuyReq = 9924U, BuyFb = 9925U, CardRedeemReq = 9926U, CardFb = 9927U, PromptPayReq = 9928U, PromptPayFb = 9929U,
                IntentStatusReq = 9930U, IntentStatusFb = 9931U, TierInfoReq = 9932U, TierInfo = 9933U,
                TopupWebReq = 9934U, TopupWebFb = 9935U;
            /// <summary>
            /// True for every id from CatalogReq to TopupWebFb inclusive, covering both requests
            /// and replies.
            /// </summary>
            public static bool Owns(uint id) { return id >= CatalogReq && id <= TopupWebFb; }
        }

        public sealed class ProductItem
        {
            public int Mid, Sid, Count;
        }

        public sealed class Product
        {
            /// <summary>
            /// Currency defaults to 1 and is overwritten by the catalog byte when present.
            /// </summary>
            public int Id; public long PricePoints; public byte Currency = 1; public bool Hot, New;
            public string Name = string.Empty, Category = string.Empty;
            public readonly List<ProductItem> Items = new List<ProductItem>();
        }

        public sealed class TierRow
        {
            public long ThresholdTHB;
            public int PercentX100;
            public string Name = string.Empty;
            public string ColorHex = string.Empty;
        }
    }

    public static class RanPlatformRules
    {
        /// <summary>
        /// True only when running as an iPhone player.
        /// </summary>
        public static bool HideTopup { get { return UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer; } }

        /// <summary>
        /// Case-insensitive substring test: a path containing "/Account" matches because of
        /// "/account", and null or empty input returns false.
        /// </summary>
        public static bool IsTopupUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            string s = url.ToLowerInvariant();
            return s.Contains("topup") || s.Contains("top-up") || s.Contains("/account") || s.Contains("payment") || s.Contains("promptpay") || s.Contains("stripe") || s.Contains("agent");
        }
    }
}
