/*
 * Connects the game to App Store in-app purchases on iOS. A single persistent component is created
 * on demand. Product ids are built from point packages and sent to the native store, and store
 * events are polled each frame as JSON. A paid transaction's JWS is posted with the logged-in
 * account for verification, and the transaction is finished only when the reply sets finish;
 * otherwise it waits in pendingTx and Update resubmits it on a timer. Static events
 * ProductsChanged and Message report results to the UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace RanUnityClient.World
{
    /// <summary>
    /// ซื้อพอยต์ในเกมผ่าน App Store บน iOS/iPadOS
    ///
    /// ปลั๊กอิน native ส่ง transaction (JWS) มาให้ เกมส่งต่อให้เซิร์ฟเวอร์ตรวจและเติมพอยต์
    ///
    /// ordering: เติมสำเร็จก่อนค่อย finish — finish เฉพาะเมื่อเซิร์ฟเวอร์ตอบ finish=true
    /// </summary>
    public sealed class RanAppleIap : MonoBehaviour
    {
        public const string ProductPrefix = "com.renrodex.game.p"; // + points
        private const string VerifyUrl = "https://game-shop.example/api/iap/apple/verify";

        public static event Action ProductsChanged;
        public static event Action<string, bool> Message; // (ข้อความ, สำเร็จ)

        /// <summary>
        /// The result is cached in a static tri-state: -1 means not yet checked, 1 means available,
        /// and 0 means unavailable or the native probe threw. Platforms other than iOS return false
        /// without probing, so the cache is never filled there.
        /// </summary>
        public static bool Available
        {
            get
            {
                if (Application.platform != RuntimePlatform.IPhonePlayer) return false;
                if (available < 0)
                {
                    try { available = EP9Store_Available(); }
                    catch (Exception) { available = 0; }
                }
                return available == 1;
            }
        }

        public static IReadOnlyList<Product> Products { get { return products; } }
        public static bool Busy { get; private set; }

        public sealed class Product { public string Id, Title, Price; public long Points; }

        private static RanAppleIap instance;

        // ---------------------------------------------------------------
        // native bridge

        private static int EP9Store_Available() { return 0; }
        private static void EP9Store_Start() { }
        private static void EP9Store_Load(string csv) { }
        private static void EP9Store_Buy(string id, string token) { }
        private static void EP9Store_Finish(string id) { }
        private static string EP9Store_Poll() { return null; }

        /// <summary>
        /// Does nothing after the first success: it creates the one persistent component only when
        /// the store is available and none exists yet, then starts the native store once. Callers
        /// test instance afterwards, so on other platforms every public entry point does nothing.
        /// </summary>
        public static void Ensure()
        {
            if (!Available || instance != null) return;
            var go = new GameObject("RanAppleIap");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<RanAppleIap>();
            EP9Store_Start();
        }

        /// <summary>โหลดราคาจาก App Store ตามแพ็กเกจที่ส่งมา</summary>
        public static void LoadProducts(long[] packages)
        {
            Ensure();
            if (instance == null || packages == null || packages.Length == 0) return;
            var ids = new List<string>();
            // Non-positive packages are skipped. The id is the prefix plus the point count, e.g.
            // 100 gives "com.renrodex.game.p100". OnEvent parses the number back out.
            foreach (long p in packages) if (p > 0) ids.Add(ProductPrefix + p);
            // The ids are sent as one comma-separated string; an array with no positive entries
            // sends an empty string.
            EP9Store_Load(string.Join(",", ids.ToArray()));
        }

        /// <summary>
        /// Needs a logged-in account, whose token travels with the product id. Busy stays true
        /// until the store reports cancel, pending or error, or a verification reply arrives.
        /// </summary>
        public static void Buy(string productId)
        {
            Ensure();
            if (instance == null) return;
            if (string.IsNullOrEmpty(GameSession.Account))
            {
                if (Message != null) Message(Tr.T("เข้าเกมก่อนแล้วค่อยซื้อพอยต์"), false);
                return;
            }
            Busy = true;
            if (Message != null) Message(Tr.T("กำลังเปิดหน้าชำระเงินของ App Store..."), true);
            EP9Store_Buy(productId, TokenOf(GameSession.Account).ToString());
        }

        // ---------------------------------------------------------------
        // token = UUIDv5(namespace, "gardevan:" + lower(trim(account)))

        private static readonly Guid TokenNamespace = new Guid("6f8e2f6b-3c47-4f0b-9a52-0a1b7c3d9e21");

        /// <summary>
        /// Builds a name-based version-5 UUID. It takes SHA-1 over the namespace bytes followed by
        /// the UTF-8 of the fixed prefix plus the trimmed, lower-cased account, and keeps the first
        /// 16 of the 20 hash bytes. A null account counts as empty, and the same account in any
        /// letter case or with surrounding spaces gives the same token.
        /// </summary>
        public static Guid TokenOf(string account)
        {
            // .NET จัดไบต์สลับ mixed-endian เอง ต้องย้อนก่อนนำไป hash ด้วย SHA1
            byte[] nsBytes = TokenNamespace.ToByteArray();
            Swap(nsBytes);
            byte[] name = Encoding.UTF8.GetBytes("gardevan:" + (account ?? string.Empty).Trim().ToLowerInvariant());
            byte[] input = new byte[nsBytes.Length + name.Length];
            Buffer.BlockCopy(nsBytes, 0, input, 0, nsBytes.Length);
            Buffer.BlockCopy(name, 0, input, nsBytes.Length, name.Length);
            byte[] h;
            using (var sha1 = SHA1.Create()) h = sha1.ComputeHash(input);
            var b = new byte[16];
            Array.Copy(h, b, 16);
            // Forces the version nibble to 5: the high four bits of byte 6 become 0101.
            b[6] = (byte)((b[6] & 0x0F) | 0x50);
            // Forces the RFC 4122 variant: the top two bits of byte 8 become 10.
            b[8] = (byte)((b[8] & 0x3F) | 0x80);
            // Converts from big-endian field order back to the layout the Guid(byte[]) constructor
            // expects.
            Swap(b);
            return new Guid(b);
        }

        /// <summary>
        /// Reverses in place the bytes of the first three Guid fields: the 32-bit field at 0-3 and
        /// the 16-bit fields at 4-5 and 6-7. The last eight bytes need no change. Applying it twice
        /// restores the input, so it converts in both directions. The array must have at least 8
        /// bytes.
        /// </summary>
        private static void Swap(byte[] b)
        {
            byte t;
            t = b[0]; b[0] = b[3]; b[3] = t;
            t = b[1]; b[1] = b[2]; b[2] = t;
            t = b[4]; b[4] = b[5]; b[5] = t;
            t = b[6]; b[6] = b[7]; b[7] = t;
        }

        // ---------------------------------------------------------------
        // native -> Unity

        private readonly Queue<Ev> pendingTx = new Queue<Ev>();
        /// <summary>
        /// Ids with a verification request still running, so the same transaction is not posted
        /// twice at once when the store repeats it or a retry overlaps.
        /// </summary>
        private readonly HashSet<string> inFlight = new HashSet<string>();

        private void Update()
        {
            // At most 20 native events are handled per frame, and an empty poll ends the loop
            // early. A poll that throws returns from Update, skipping this frame's retry pass. A
            // message that fails to parse is skipped.
            for (int n = 0; n < 20; n++)
            {
                string raw;
                try { raw = EP9Store_Poll(); }
                catch (Exception) { return; }
                if (string.IsNullOrEmpty(raw)) break;
                Ev ev;
                try { ev = JsonUtility.FromJson<Ev>(raw); }
                catch (Exception) { continue; }
                if (ev != null) OnEvent(ev);
            }
            // ค้างคิว = transaction ที่ยังไม่เติมสำเร็จ ห้าม finish ทิ้ง ลองใหม่เรื่อย ๆ
            if (pendingTx.Count > 0 && Time.unscaledTime >= nextRetryAt && !string.IsNullOrEmpty(GameSession.Account))
            {
                // Each retry pass resubmits every queued transaction, at most once per 30 seconds,
                // and only while logged in.
                nextRetryAt = Time.unscaledTime + 30f;
                // The count is taken first so each entry queued at this moment is dequeued exactly
                // once in this pass.
                int n = pendingTx.Count;
                for (int i = 0; i < n; i++) Submit(pendingTx.Dequeue());
            }
        }

        /// <summary>
        /// Unscaled time before which no retry pass runs. It starts at zero, so the first pass may
        /// run at once, and Post pushes it out by 30 or 60 seconds after a failure.
        /// </summary>
        private float nextRetryAt;

        private void OnEvent(Ev ev)
        {
            switch (ev.e)
            {
                case "products":
                {
                    // The list is rebuilt on every products event. Points come from the id after
                    // the prefix, so an id ending in p250 gives 250. Ids without the prefix or
                    // with a non-numeric tail keep Points at 0.
                    products.Clear();
                    if (ev.items != null)
                    {
                        foreach (var it in ev.items)
                        {
                            long pt = 0;
                            if (it.id != null && it.id.StartsWith(ProductPrefix, StringComparison.Ordinal))
                                long.TryParse(it.id.Substring(ProductPrefix.Length), out pt);
                            products.Add(new Product { Id = it.id, Title = it.title, Price = it.price, Points = pt });
                        }
                    }
                    if (ProductsChanged != null) ProductsChanged();
                    break;
                }
                case "products_error":
                    // The previous product list is kept, but listeners are still told to refresh.
                    Debug.LogWarning("[iap] products: " + ev.message);
                    if (ProductsChanged != null) ProductsChanged();
                    break;

                case "tx":
                    if (Message != null) Message(Tr.T("ชำระเงินแล้ว กำลังเติมพอยต์..."), true);
                    if (string.IsNullOrEmpty(GameSession.Account))
                    {
                        // ยังไม่ล็อกอิน: เก็บไว้ อย่า finish
                        pendingTx.Enqueue(ev);
                        break;
                    }
                    Submit(ev);
                    break;

                case "buy_cancelled":
                    Busy = false;
                    if (Message != null) Message(Tr.T("ยกเลิกการซื้อ"), false);
                    break;

                case "buy_pending":
                    Busy = false;
                    if (Message != null) Message(Tr.T("รายการรออนุมัติ (เช่น ขออนุญาตผู้ปกครอง) พอยต์จะเข้าเมื่ออนุมัติแล้ว"), true);
                    break;

                case "buy_error":
                    Busy = false;
                    if (Message != null) Message(Tr.T("ซื้อไม่สำเร็จ ลองใหม่อีกครั้ง"), false);
                    Debug.LogWarning("[iap] buy: " + ev.message);
                    break;
            }
        }

        // ---------------------------------------------------------------
        // เติม

        private void Submit(Ev ev)
        {
            // Events without an id are dropped. HashSet.Add returns false for an id already in
            // flight, so repeats are ignored.
            if (ev == null || string.IsNullOrEmpty(ev.id)) return;
            if (!inFlight.Add(ev.id)) return;
            StartCoroutine(Post(ev));
        }

        /// <summary>
        /// ส่ง JWS ให้เซิร์ฟเวอร์ตรวจและเติมพอยต์
        ///
        /// - finish=true → finish
        /// - ติดต่อไม่ได้ / อ่านคำตอบไม่ได้ → เก็บคิว ลองใหม่ใน 30 วินาที ห้าม finish
        /// - code Error หรือ UnknownProduct → เก็บคิว ลองใหม่ใน 60 วินาที ห้าม finish
        /// </summary>
        private IEnumerator Post(Ev ev)
        {
            // The account is read when the request is sent, not when the purchase was made; both
            // values go through Escape because the JSON is built by hand.
            string body = "{\"account\":\"" + Escape(GameSession.Account) + "\",\"jws\":\"" + Escape(ev.jws) + "\"}";
            using (var req = new UnityWebRequest(VerifyUrl, UnityWebRequest.kHttpVerbPOST))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 30;
                yield return req.SendWebRequest();
                // Removed once the request ends, whatever the outcome, so a later retry may submit
                // the same id again.
                inFlight.Remove(ev.id);
                Busy = false;
                Reply res = null;
                // A network failure, an empty body or text that is not this JSON all leave res
                // null.
                try { if (!string.IsNullOrEmpty(req.downloadHandler.text)) res = JsonUtility.FromJson<Reply>(req.downloadHandler.text); }
                catch (Exception) { }
                if (res == null)
                {
                    // ไม่ถึงเว็บ (เน็ตหลุด/HTML) ยังไม่รู้ผล คิวไว้ลองใหม่ ห้าม finish
                    pendingTx.Enqueue(ev);
                    nextRetryAt = Time.unscaledTime + 30f;
                    if (Message != null) Message(Tr.T("ชำระเงินแล้ว แต่ยังติดต่อระบบเติมพอยต์ไม่ได้ ระบบจะลองใหม่อัตโนมัติ พอยต์ไม่หาย"), false);
                    yield break;
                }
                // A reply that has finish false and any code other than these two is neither
                // finished nor queued again.
                if (res.finish) EP9Store_Finish(ev.id); // เซิร์ฟเวอร์บอกให้ finish
                else if (res.code == "Error" || res.code == "UnknownProduct")
                {
                    pendingTx.Enqueue(ev); // ยัง finish ไม่ได้ เดี๋ยวลองใหม่
                    nextRetryAt = Time.unscaledTime + 60f;
                }
                // Server text is shown unchanged, marked as success or failure by ok.
                if (!string.IsNullOrEmpty(res.message)) Message?.Invoke(res.message, res.ok);
                if (res.ok) RanItemMallClient.SendBalanceReq(); // ขอยอดพอยต์ในเกมใหม่
            }
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // ต่อ JSON เอง ต้อง escape เครื่องหมายคำพูด backslash และอักขระควบคุม
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // JSON types

        [Serializable] private sealed class Item { public string id, title, price; public double value; };
        /// <summary>
        /// One shape for every native event. JsonUtility fills only the fields present in the
        /// message; e selects the case in OnEvent, and items is read only for products.
        /// </summary>
        [Serializable] private sealed class Ev
        {
            public string e, id, product, jws, src, message;
            public Item[] items;
        };
        /// <summary>
        /// Verification reply. Only ok, finish, code and message are read here.
        /// </summary>
        [Serializable] private sealed class Reply
        {
            public bool ok, finish;
            public string code;
            public long points;
            public long bonus;
            public string message;
        }

        /// <summary>
        /// The -1 sentinel makes Available probe the native store once, on first access.
        /// </summary>
        private static int available = -1;
        private static readonly List<Product> products = new List<Product>();
    }
}
