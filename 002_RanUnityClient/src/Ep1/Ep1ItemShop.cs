/*
 * Keeps the client-side state of the EP1 item shop (catalogue, purchase cart, point balances and
 * which characters have their shop sign open) and exchanges Ep1Wire envelopes with the server.
 * RequestList, RequestPoints, Buy, BuyCart and SetSign send requests. HandleEnvelope takes the
 * replies, updates the shared static fields and raises Changed for the UI. The catalogue arrives
 * as a run of ListFb messages staged in a private list and moved into Products only when the run
 * ends, so RequestList must come before that run. A successful purchase asks for fresh point
 * balances and sends a title sync.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// ร้านค้าไอเทม EP1 - sign shop + web shop.
    ///
    /// Wire จากเซิร์ฟเวอร์ EP1:
    ///   OPEN_ITEMSHOP_SIGN_REQ / _BRD (4389/4390) - เปิด-ปิดป้ายร้าน
    ///   4897 / 4898                                - ลิสต์สินค้า ItemShop.ini
    ///   4899 / 4901                                - ซื้อ (กิฟต์ = ใส่ชื่อผู้รับ)
    ///   4904 / 4905                                - พอยต์คงเหลือ
    ///   7304 / 7305                                - ซื้อทั้งตะกร้า
    /// </summary>
    public static class Ep1ItemShop
    {
        public const ushort OpenReq = 4389;
        public const ushort OpenBrd = 4390;
        public const ushort ListReq = 4897;
        public const ushort ListFb = 4898;
        public const ushort BuyReq = 4899;
        public const ushort BuyFb = 4901;
        public const ushort PointsReq = 4904;
        public const ushort PointsFb = 4905;
        public const ushort CartReq = 7304;
        public const ushort CartFb = 7305;

        /// <summary>
        /// BuyCart always writes exactly this many item numbers and the CartFb handler always reads
        /// this many mid/sid pairs, so changing it changes both message layouts.
        /// </summary>
        public const int CartSize = 10;
        public const int CurrencyPremium = 1;   // - พอยต์พรีเมียม
        public const int CurrencyOnline = 2;    // - พอยต์ออนไลน์

        /// <summary>แคทตาล็อก ItemShop.ini (ฝั่งเซิร์ฟเวอร์)</summary>
        public sealed class Product
        {
            public uint Num;
            /// <summary>
            /// Discount is a percentage that FinalPrice applies only when Currency is
            /// CurrencyOnline, using integer division: Price 250 with Discount 15 gives 250 -
            /// 3750/100 = 250 - 37 = 213.
            /// </summary>
            public int Mid, Sid, Price, Stock, Category, Currency, Discount;
            /// <summary>ราคาหลังหักส่วนลด (เฉพาะพอยต์ออนไลน์)</summary>
            public int FinalPrice => Currency == CurrencyOnline && Discount > 0
                ? Price - Price * Discount / 100 : Price;
            public string PurKey = string.Empty;
        }
        /// <summary>
        /// Products is replaced only when a list run finishes, and it is sorted by Category then
        /// Num; Find scans it linearly.
        /// </summary>
        public static readonly List<Product> Products = new List<Product>();
        /// <summary>
        /// Collects product entries while a list is loading; RequestList empties it so a restarted
        /// load does not mix with a partial earlier one.
        /// </summary>
        private static readonly List<Product> incoming = new List<Product>();

        /// <summary>ตะกร้าที่กำลังจัด - item num ต่อช่อง</summary>
        public static readonly List<uint> Cart = new List<uint>();

        /// <summary>
        /// Loaded is set by the first complete list and is never reset in this class; Loading is
        /// true from RequestList until the ending ListFb arrives.
        /// </summary>
        public static bool Loaded;
        public static bool Loading;
        public static uint PPoints;     // - พอยต์พรีเมียม คงเหลือ
        public static uint VPoints;     // - พอยต์ออนไลน์ คงเหลือ
        /// <summary>
        /// Stays false until a PointsFb with result 1 arrives complete, so the UI can tell real
        /// balances from the default zeros.
        /// </summary>
        public static bool HasPoints;

        /// <summary>
        /// Character numbers of players whose shop sign is open, fed by OpenBrd broadcasts and
        /// SetSignFromSpawn; SignOf reads MySignOpen instead for the own character.
        /// </summary>
        private static readonly HashSet<int> signs = new HashSet<int>();
        public static bool MySignOpen;

        /// <summary>ป้ายร้านเปิดอยู่หรือไม่ (ตัวเองใช้สถานะฝั่งส่ง - ไม่ต้องรอเอคโค่)</summary>
        public static bool SignOf(int chaNum)
            => chaNum == GameSession.ChaNum ? MySignOpen : signs.Contains(chaNum);
        internal static void SetSignFromSpawn(int cha, bool open)
        {
            if (open) signs.Add(cha); else signs.Remove(cha);
        }

        /// <summary>UI ฟังสิ่งนี้ - เกิดเมื่อลิสต์/พอยต์/ผลซื้อเปลี่ยน</summary>
        public static event Action Changed;

        /// <summary>ล้างป้ายร้านและตะกร้า</summary>
        public static void Clear()
        {
            // Products, point balances and Loaded survive this call; only signs and the cart are
            // reset.
            signs.Clear();
            MySignOpen = false;
            Cart.Clear();
        }

        public static void RequestList()
        {
            incoming.Clear();
            Loading = true;
            Ep1Wire.SendEnvelope(ListReq, Array.Empty<byte>());
        }

        public static void RequestPoints()
        {
            Ep1Wire.SendEnvelope(PointsReq, Array.Empty<byte>());
        }

        /// <summary>จำนวนที่ขอซื้อ - จำไว้รอข้อความตอบ BuyFb</summary>
        private static int pendingQty = 1;

        /// <summary>จำนวนสูงสุดต่อครั้ง</summary>
        public const int MaxBuyQty = 99;

        /// <summary>
        /// The clamped quantity is stored because the BuyFb reply is compared against it; only one
        /// pending buy is tracked, so a second Buy before the reply overwrites it. A qty of 0
        /// becomes 1 and 150 becomes 99, and the gift flag is 1 only for a non-empty recipient
        /// name.
        /// </summary>
        public static void Buy(Product p, string giftTo = null, int qty = 1)
        {
            bool gift = !string.IsNullOrEmpty(giftTo);
            pendingQty = Mathf.Clamp(qty, 1, MaxBuyQty);
            using (var w = Ep1Wire.W().U16(0).U16(0).U32(p.Num)
                                      .Str32(p.Num.ToString())   // purchasekey
                                      .I32(gift ? 1 : 0).Str32(gift ? giftTo : string.Empty).I32(pendingQty))
                Ep1Wire.SendEnvelope(BuyReq, w);
        }

        /// <summary>
        /// ส่งทั้งตะกร้า (ช่องว่าง = 0) ให้ตัวเองหรือเป็นของขวัญ - ล้างตะกร้าหลัง FB 1
        /// </summary>
        public static void BuyCart(string giftTo)
        {
            // Slots past the cart's end are padded with 0, and a null recipient is sent as an
            // empty string. The cart is kept here and cleared only when the buyer gets CartFb
            // result 1.
            using (var w = Ep1Wire.W())
            {
                for (int i = 0; i < CartSize; i++)
                    w.U32(i < Cart.Count ? Cart[i] : 0);
                w.Str32(giftTo ?? string.Empty);
                Ep1Wire.SendEnvelope(CartReq, w);
            }
        }

        /// <summary>ใส่สินค้าลงตะกร้า</summary>
        public static bool AddToCart(Product p)
        {
            // Only the count is limited, so the same product may fill several slots.
            if (Cart.Count >= CartSize)
            {
                Ep1Protocol.Say(Tr.Pick($"ตะกร้าใส่ได้สูงสุด {CartSize} ชิ้น", $"The cart holds at most {CartSize} items"), false);
                return false;
            }
            Cart.Add(p.Num);
            Changed?.Invoke();
            return true;
        }

        public static void SetSign(bool open)
        {
            // Set before sending, so SignOf shows the own sign at once; the later OpenBrd echo
            // only updates signs, which SignOf ignores for the own character.
            MySignOpen = open;
            using (var w = Ep1Wire.W().U8(open ? (byte)1 : (byte)0))
            {
                Ep1Wire.SendEnvelope(OpenReq, w);
                Ep1Overhead.Refresh(GameSession.ChaNum);   // ไม่รอเอคโค่ - กดแล้วป้ายขึ้น/ลงทันที
            }
        }

        /// <summary>
        /// Returns null when the number is not in the current list; the list handler relies on this
        /// to drop stale cart entries.
        /// </summary>
        public static Product Find(uint num)
        {
            for (int i = 0; i < Products.Count; i++)
                if (Products[i].Num == num) return Products[i];
            return null;
        }

        /// <summary>
        /// Runs after a successful single buy and after a successful cart buy by the buyer.
        /// </summary>
        private static void AfterPurchase()
        {
            RequestPoints();
            Ep1Wire.Send(NetMsgType.NET_MSG_TITLE_SYNC, Array.Empty<byte>());
        }

        /// <summary>รับ envelope ของร้านค้าไอเทม</summary>
        internal static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            // Returns false for ids this shop does not own so the caller can route them elsewhere.
            // Cases that end with break raise Changed, but early returns on truncated messages
            // skip it.
            switch (id)
            {
                case OpenBrd:
                {
                    int cha = (int)r.U32();
                    bool open = r.Bool();
                    // A truncated message still counts as handled but changes no state.
                    if (r.Short) return true;
                    if (open) signs.Add(cha); else signs.Remove(cha);
                    Ep1Overhead.Refresh(cha);
                    return true;
                }
                case ListFb:
                {
                    // Result 1 carries one product entry and any other value ends the run; the
                    // product is parsed on the ending message too but then discarded.
                    int fb = r.I32();
                    var p = new Product
                    {
                        Num = r.U32(), Mid = r.U16(), Sid = r.U16(), Price = r.U16(), Stock = r.U16(),
                        Category = r.U16(), Currency = r.U16(), Discount = r.U16(), PurKey = r.Str32(),
                    };
                    if (fb == 1)
                    {
                        if (!r.Short) incoming.Add(p);
                        return true;
                    }
                    Products.Clear();
                    Products.AddRange(incoming);
                    incoming.Clear();
                    // Example: a category 2 product numbered 10 sorts before a category 3 product
                    // numbered 1, and ties within a category go by Num.
                    Products.Sort((a, b) => a.Category != b.Category
                        ? a.Category.CompareTo(b.Category) : a.Num.CompareTo(b.Num));
                    // ตัดของในตะกร้าที่ไม่มีในรายการใหม่
                    Cart.RemoveAll(n => Find(n) == null);
                    Loaded = true;
                    Loading = false;
                    break;
                }
                case PointsFb:
                {
                    int fb = r.I32();
                    uint pre = r.U32(), online = r.U32();
                    // A failed or truncated reply leaves the previous balances and HasPoints as
                    // they were.
                    if (fb == 1 && !r.Short)
                    {
                        PPoints = pre; VPoints = online; HasPoints = true;
                    }
                    break;
                }
                case BuyFb:
                {
                    r.U32();                             // num
                    bool sold = r.Bool();
                    int count = r.I32();
                    // When the count field is absent, it is derived from the sold flag: 1 if sold,
                    // else 0.
                    if (r.Short) count = sold ? 1 : 0;   // เวอร์ชันเก่าไม่ส่งจำนวน
                    int want = pendingQty;
                    // Reset so a reply with no matching Buy is treated as a single-item purchase.
                    pendingQty = 1;
                    string msg;
                    // Example: asking for 5 and receiving 3 gives the partial message; asking for
                    // 1 and receiving 1 uses game word index 0, with a built-in text as fallback.
                    if (!sold) msg = RanGameWord.GetOrNull("BUY_ITEMSHOP_ITEM", 1)
                        ?? Tr.Pick("ซื้อไม่สำเร็จ (แต้มไม่พอ หรือสินค้านี้ซื้อไม่ได้)", "Purchase failed (not enough points, or not for sale)");
                    else if (want > 1 && count < want)
                        msg = Tr.Pick($"ซื้อได้ {count} จาก {want} ชิ้น (แต้มไม่พอ) - รับของที่ธนาคารไอเทม",
                                      $"Bought {count} of {want} (not enough points) - collect at the Item Bank");
                    else if (count > 1)
                        msg = Tr.Pick($"ซื้อสำเร็จ {count} ชิ้น - รับของที่ธนาคารไอเทม", $"Purchased {count} - collect them at the Item Bank");
                    else msg = RanGameWord.GetOrNull("BUY_ITEMSHOP_ITEM", 0)
                        ?? Tr.Pick("ซื้อสำเร็จ - รับของที่ธนาคารไอเทม", "Purchased - collect it at the Item Bank");
                    Ep1Protocol.Say(msg, sold);
                    if (sold) AfterPurchase();
                    break;
                }
                case CartFb:
                {
                    int fb = r.I32();
                    uint buyer = r.U32(), target = r.U32();
                    var items = new List<(int mid, int sid)>();
                    for (int i = 0; i < CartSize; i++)
                    {
                        int mid = r.U16(), sid = r.U16();
                        // A mid of 0xFFFF marks an empty slot, so items.Count equals the number of
                        // filled slots.
                        if (mid != 0xFFFF) items.Add((mid, sid));
                    }
                    string name = r.Str32();
                    if (r.Short) return true;
                    OnCartFb(fb, (int)buyer, (int)target, items, name);
                    break;
                }
                default: return false;
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>ผู้ซื้อได้ข้อความยืนยัน ผู้รับได้แจ้งเตือน</summary>
        private static void OnCartFb(int fb, int buyer, int target,
                                     List<(int mid, int sid)> items, string name)
        {
            // The recipient of someone else's gift is told only when the result is 1, but a title
            // sync is sent either way and the recipient's own cart is left untouched.
            if (target == GameSession.ChaNum && buyer != GameSession.ChaNum)
            {
                if (fb == 1)
                    Ep1Protocol.Say(Tr.Pick($"{name} ส่งของขวัญให้คุณ {items.Count} ชิ้น (รับที่ธนาคารไอเทม)",
                                            $"{name} sent you {items.Count} gift(s) (collect at the Item Bank)"), true);
                Ep1Wire.Send(NetMsgType.NET_MSG_TITLE_SYNC, Array.Empty<byte>());
                return;
            }
            string msg;
            switch (fb)
            {
                case 1:
                    // A target of 0 or the own character means a purchase for oneself; any other
                    // target means a gift.
                    msg = target != 0 && target != GameSession.ChaNum
                        ? Tr.Pick("ส่งของขวัญให้ " + name + " แล้ว", "Gift sent to " + name)
                        : Tr.Pick("ซื้อสำเร็จ - รับของที่ธนาคารไอเทม", "Purchased - collect it at the Item Bank");
                    break;
                case 2: msg = Tr.Pick("ไม่มีสินค้านี้", "No such product"); break;
                case 3: msg = Tr.Pick("ช่องเก็บของไม่พอ", "Not enough space"); break;
                case 4: msg = Tr.Pick("พอยต์ไม่พอ", "Not enough points"); break;
                case 5: msg = Tr.Pick("สินค้านี้ส่งเป็นของขวัญไม่ได้", "This product cannot be gifted"); break;
                case 6: msg = Tr.Pick("ผู้รับไม่ได้ออนไลน์", "The receiver is not online"); break;
                case 7: msg = Tr.Pick("ส่งของขวัญไม่สำเร็จ", "Could not send the gift"); break;
                default: msg = Tr.Pick("ซื้อไม่สำเร็จ", "Purchase failed"); break;
            }
            Ep1Protocol.Say(msg, fb == 1);
            // Only success clears the cart, so after a failure the same cart can be sent again.
            if (fb == 1) { Cart.Clear(); AfterPurchase(); }
        }
    }
}
