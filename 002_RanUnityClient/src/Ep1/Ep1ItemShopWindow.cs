/*
 * Draws the item shop dialog: a category rail on the left, paged product cards or the cart on the
 * right, and point readouts, filters and navigation in the header and footer. ToggleFromMenu opens
 * the single shared window, asks Ep1ItemShop for the product list and points, and then calls
 * Rebuild. Rebuild tears down and redraws the rail, footer and rows whenever the filters,
 * category, page, cart or shop data change. A single purchase goes from the card buttons to the
 * quantity numpad (BuyOne), then to confirmation (BuyQty), then to Ep1ItemShop.Buy. A cart
 * purchase passes CartAffordable and then calls Ep1ItemShop.BuyCart, and both kinds of purchase
 * can first route through AskGift to pick a receiver.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // ---------------------------------------------------------------
    // Item Shop window - the dialog behind the classic "Item Shop".
    //
    // Layout: a category rail on the LEFT, the product list on the
    // RIGHT.
    //
    // Each product is a card: a 60px icon, name, price and stock, and
    // the buttons Buy (this product + quantity) and Cart (add it);
    // EP products also carry Gift. The cart collects several products
    // and buys them in one go.
    //
    // Friends: a purchase can be made AS A GIFT. The receiver is
    // picked from the friend list (online first) or typed by hand.
    // ---------------------------------------------------------------
    public sealed class Ep1ItemShopWindow : Ep1ListWindow
    {
        /// <summary>
        /// The one window, created lazily by Ensure in ToggleFromMenu; the static handlers check it
        /// for null and IsOpen before touching it.
        /// </summary>
        private static Ep1ItemShopWindow instance;

        // The shop honours its feature flag: off, the dialog never
        // opens.
        private const string FeatureKey = "item_shop";

        // After every close we refuse to reopen for a short while, so
        // the click or key that closed the shop cannot reopen it.
        private const float ReopenGuard = 2f;
        /// <summary>
        /// Starts at -10 so the very first open is never blocked: at time 0, 0 - (-10) = 10
        /// seconds, which is past the 2-second guard.
        /// </summary>
        private static float closedAt = -10f;

        /// <summary>
        /// Cards per page. The page count is a ceiling division, so 41 products give (41 + 19) / 20
        /// = 3 pages.
        /// </summary>
        private const int PageSize = 20;   // 10 rows x 2 cards
        /// <summary>
        /// Category indices run from 0 to 12, and 0 means "All". The rail loop draws one more
        /// button, at index 13, for the cart tab. Products whose Category is outside 1..12 are left
        /// out of the counts but still show under "All".
        /// </summary>
        private const int Categories = 13;

        /// <summary>
        /// A static constructor runs once per type, so the feature-flag handler is subscribed only
        /// once however often the window is rebuilt.
        /// </summary>
        static Ep1ItemShopWindow()
        {
            // Follow the switch: turning item_shop off shuts an
            // already-open shop.
            Ep7FeatureState.Changed += (k, on) =>
            {
                if (!on && k == FeatureKey && instance != null && instance.IsOpen) instance.Hide();
            };
        }

        /// <summary>
        /// Filter category, where 0 shows all; page is zero-based and reset whenever the filters or
        /// category change; cartView picks DrawCart over DrawList.
        /// </summary>
        int category;
        int page;
        bool cartView;
        /// <summary>
        /// Visible applies showEp to products with Currency 1 and showBp to every other currency
        /// value.
        /// </summary>
        bool showEp = true;          // point-type filter - the classic buttons
        bool showBp = true;
        // Ask before buying.
        bool confirm = true;
        /// <summary>
        /// The rail's clipping viewport; railContent below is the scrolled column inside it.
        /// </summary>
        RectTransform catRow;
        /// <summary>
        /// Point readout, refilled by every Rebuild.
        /// </summary>
        Text points;

        protected override string Title
        { get { return Tr.Pick("ไอเทมช็อป", "Item Shop"); } }
        protected override float Width { get { return 600f; } }
        protected override float Height { get { return 600f; } }
        protected override float HeaderH { get { return 44f; } }
        protected override float FooterH { get { return 48f; } }
        /// <summary>
        /// 238 = the rail's x of 8 plus RailW of 230, so product rows start just right of the rail.
        /// </summary>
        protected override float ListLeft { get { return 238f; } }
        const float RailW = 230f;          // category rail width
        const float CardH = 86f;           // product card: two lines + buttons
        /// <summary>
        /// Rebuild steps each rail button by 46, which leaves a 4px gap below every 42px button.
        /// </summary>
        const float RailBtnH = 42f;        // category buttons carry two lines

        RectTransform railContent;
        ScrollRect railScroll;
        RanNumpadModal numpad;

        /// <summary>
        /// Removing the handler before adding it keeps Hook idempotent, so repeated calls never
        /// fire OnChanged twice per change.
        /// </summary>
        public static void Hook()
        {
            Ep1ItemShop.Changed -= OnChanged;
            Ep1ItemShop.Changed += OnChanged;
        }

        static void OnChanged()
        {
            // A closed window is not redrawn; ToggleFromMenu calls Rebuild on the next open
            // instead.
            if (instance != null && instance.IsOpen) instance.Rebuild();
        }

        public static void ToggleFromMenu()
        {
            // The menu entry toggles: a second press closes the shop.
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            // Just closed - ignore this open request.
            if (Time.unscaledTime - closedAt < ReopenGuard)
            {
                Ep1Protocol.Say(RanGameText.GetOrNull("ITEM_SHOP_DELAY") ?? Tr.Pick("รอสักครู่ก่อนเปิดร้านอีกครั้ง", "Wait a moment before reopening the shop"));
                return;
            }
            // Ensure creates the window or returns the existing one; a null result aborts the
            // open.
            var w = Ensure<Ep1ItemShopWindow>(ref instance);
            if (w == null) return;
            // A plain open always lands on the product list, never on
            // the cart.
            w.cartView = false;
            // Show applies the item_shop feature guard before opening.
            w.Show();
            // Until the replies arrive, Rebuild shows placeholders based on Ep1ItemShop.Loaded,
            // Loading and HasPoints.
            Ep1ItemShop.RequestList();
            Ep1ItemShop.RequestPoints();
            // Paired with SetSign(false) in Hide.
            Ep1ItemShop.SetSign(true);
            w.Rebuild();
        }

        /// <summary>
        /// The point-type filter is checked first, then the category. For example, with category 3
        /// selected, a product in category 5 is hidden, while category 0 lets every category
        /// through.
        /// </summary>
        bool Visible(Ep1ItemShop.Product p)
        {
            if ((p.Currency == 1 ? showEp : showBp) == false) return false;
            return category == 0 || p.Category == category;
        }

        public override void Show()
        {
            // Every open path goes through here, so the feature switch
            // is checked here.
            if (!Ep7FeatureState.Guard(FeatureKey)) return;
            base.Show();
        }

        public override void Hide()
        {
            // IsOpen is captured before base.Hide, so the reopen guard and SetSign(false) fire
            // only on a real open-to-closed transition; hiding an already closed window does not
            // restart the guard.
            bool was = IsOpen;
            // Close the nested numpad too.
            if (numpad != null && numpad.IsOpen) numpad.Close();
            base.Hide();
            if (was)
            {
                closedAt = Time.unscaledTime;
                Ep1ItemShop.SetSign(false);
            }
        }

        // ---- construction -------------------------------------------

        protected override void BuildExtra()
        {
            // The base Frame already draws its own captioned header
            // with Close.
            Header.text = string.Empty;

            // The header row is laid out against this width: the label takes cw - 390, and three
            // buttons of 124, 124 and 128 follow with 4px gaps, ending flush at the right edge.
            float cw = FullWidth;

            // Point readout, then the EP / BP filters and the confirm
            // switch at the top right.
            points = Label(Body, 8f, 6f, cw - 390f, 32f, string.Empty,
                Ep1ListWindow.TextOn, 13, TextAnchor.MiddleLeft);
            // Needed so the <b> and <color> tags written by Rebuild render rather than show as
            // text.
            points.supportRichText = true;
            Button(Body, "shop_ep", 8f + cw - 384f, 5f, 124f, 34f, CurrencyName(1),
                Ep1ListWindow.BtnBlue, delegate
                {
                    // The page goes back to 0 because toggling a filter changes how many products
                    // are shown.
                    showEp = !showEp; page = 0;
                    Rebuild();
                });
            Button(Body, "shop_bp", 8f + cw - 256f, 5f, 124f, 34f, CurrencyName(2),
                Ep1ListWindow.BtnBlue, delegate
                {
                    showBp = !showBp; page = 0;
                    Rebuild();
                });
            Button(Body, "shop_cf", 8f + cw - 128f, 5f, 128f, 34f, Tr.Pick("ยืนยัน", "Confirm"),
                Ep1ListWindow.BtnBlue, delegate { confirm = !confirm; Rebuild(); });

            // the category rail: a clipped, wheel-scrollable column
            float railH = LayoutH - HeaderH - 2f - FooterH - 8f;
            // The rail sits below the header and above the footer; its height is whatever LayoutH
            // leaves after the header, footer and small margins.
            catRow = Place(Body, "Cats", new Vector4(8f, HeaderH + 2f, RailW, railH));
            // RectMask2D clips rail buttons that have scrolled outside the viewport.
            catRow.gameObject.AddComponent<RectMask2D>();
            Image railBack = catRow.gameObject.AddComponent<Image>();
            railBack.color = Ep1Theme.Deep;
            // The background takes raycasts so wheel and drag input in the gaps between buttons
            // still reaches the rail.
            railBack.raycastTarget = true;

            var content = new GameObject("RailContent", typeof(RectTransform));
            content.transform.SetParent(catRow, false);
            railContent = content.GetComponent<RectTransform>();
            // The content is anchored to the top and stretched across the rail's width; Rebuild
            // sets only its height, through sizeDelta.
            railContent.anchorMin = new Vector2(0f, 1f);
            railContent.anchorMax = new Vector2(1f, 1f);
            railContent.pivot = new Vector2(0.5f, 1f);
            railContent.anchoredPosition = Vector2.zero;

            // Vertical-only, clamped scrolling, so the column cannot be dragged past either end.
            railScroll = catRow.gameObject.AddComponent<ScrollRect>();
            catRow.gameObject.AddComponent<RanScrollDragSurface>();
            railScroll.content = railContent;
            railScroll.viewport = catRow;
            railScroll.horizontal = false;
            railScroll.vertical = true;
            railScroll.movementType = ScrollRect.MovementType.Clamped;
            railScroll.scrollSensitivity = 20f;
        }

        static string CurrencyName(int cur)
        {
            // Currency 1 reads word index 0 and currency 2 reads index 1. Without a server word, 1
            // falls back to "EP" and any other value to "BP".
            var fromWord = RanGameWord.GetOrNull("ITEM_SHOP_TYPE_PRICE", cur - 1);
            return (fromWord ?? (cur == 1 ? "EP" : "BP")).Trim();
        }

        static string CategoryName(int c)
        {
            // A category missing from the server words falls back to a numbered label such as
            // "Cat. 4", or to "All" for index 0.
            var word = RanGameWord.GetOrNull("ITEMSHOP_MENU_BUTTON", c)?.Trim();
            if (word == null)
            {
                if (c != 0) return Tr.Pick($"หมวด {c}", $"Cat. {c}");
                word = Tr.Pick("ทั้งหมด", "All");
            }
            return word;
        }

        void Paint(string id, bool on)
        {
            // Looks the button up by the "Btn_" + id name under Body; if no such child exists,
            // nothing is recoloured.
            var t = Body.Find("Btn_" + id);
            if (t) { var img = t.GetComponent<Image>(); if (img) img.color = on ? BtnBlue : BtnGrey; }
        }

        void Rebuild()
        {
            // The header toggles are recoloured on every rebuild so blue means on and grey means
            // off.
            Paint("shop_ep", showEp);
            Paint("shop_bp", showBp);
            Paint("shop_cf", confirm);

            // Server words may end in ':' - trimmed, the readout adds its own.
            var epW = (RanGameWord.GetOrNull("ITEM_SHOP_TYPE", 0) ?? "EP").Trim().TrimEnd(':', ' ');
            var bpW = (RanGameWord.GetOrNull("ITEM_SHOP_TYPE", 1) ?? "BP").Trim().TrimEnd(':', ' ');
            points.text = Ep1ItemShop.HasPoints
                ? $"{bpW}: <b><color=#FFD24A>{Ep1ItemShop.PPoints:N0}</color></b>   {epW}: <b><color=#8FD3FF>{Ep1ItemShop.VPoints:N0}</color></b>"
                : Tr.Pick("กำลังโหลดแต้ม...", "Loading points...");

            // clear both bars first; rows are re-added below
            for (int i = railContent.childCount - 1; i >= 0; i--)
                Destroy(railContent.GetChild(i).gameObject);
            for (int i = Footer.childCount - 1; i >= 0; i--)
                Destroy(Footer.GetChild(i).gameObject);
            // Also drops the previous product or cart rows before DrawList or DrawCart add new
            // ones.
            ClearRows();

            // products per category, for the rail's counts
            int[] counts = new int[Categories];
            // Only categories 1..12 are counted; "All" shows no count.
            foreach (Ep1ItemShop.Product pr in Ep1ItemShop.Products)
                if (pr.Category > 0 && pr.Category < Categories) counts[pr.Category]++;

            // left rail: the category buttons, then the cart tab last
            float y = 4f;
            // k runs from 0 to 13 inclusive, which gives 13 category buttons and then the cart
            // tab.
            for (int k = 0; k <= Categories; k++)
            {
                // The loop index is copied per iteration so each click handler keeps its own
                // category.
                int cc = k;
                bool isCart = k == Categories;
                string label = isCart
                    ? Tr.Pick($"ตะกร้า ({Ep1ItemShop.Cart.Count})", $"Cart ({Ep1ItemShop.Cart.Count})")
                    : CategoryName(k) + (k > 0 ? $" ({counts[k]})" : string.Empty);
                // The cart tab is highlighted in cart view; a category button is highlighted only
                // outside cart view and when it matches the current category.
                bool on = isCart ? cartView : !cartView && k == category;
                Action click;
                if (isCart)
                    click = delegate { cartView = true; Rebuild(); };
                else
                    click = delegate
                    {
                        category = cc; page = 0; cartView = false;
                        Rebuild();
                    };
                RanHudButton railBtn = Button(railContent, isCart ? "cartTab" : "cat" + k, 4f, y, 222f, RailBtnH, label,
                    on ? Ep1ListWindow.BtnBlue : Ep1ListWindow.BtnGrey, click);
                // long category words wrap to two lines and shrink to fit
                Text railText = railBtn.GetComponentInChildren<Text>();
                if (railText)
                {
                    // The scaled font size never drops below MinFont, and best-fit may shrink the
                    // text down to MinFont but never grow it.
                    railText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                    railText.horizontalOverflow = HorizontalWrapMode.Wrap;
                    railText.verticalOverflow = VerticalWrapMode.Truncate;
                    railText.resizeTextForBestFit = true;
                    railText.resizeTextMaxSize = railText.fontSize;
                    railText.resizeTextMinSize = MinFont;
                    railText.lineSpacing = 0.9f;
                    if (isCart) railText.color = Ep1ListWindow.TextOn;
                }
                // An unselected cart tab gets a brown fill instead of grey so it stands apart from
                // the categories.
                if (isCart && !on)
                    railBtn.GetComponent<Image>().color = new Color(0.45f, 0.32f, 0.1f, 1f);
                y += 46f;
            }
            // With 14 buttons, y ends at 4 + 14 × 46 = 652, so the content height is 656 × Scale.
            railContent.sizeDelta = new Vector2(0f, (y + 4f) * Scale);

            // Each view adds its own controls to the left part of the footer; the note, Item Bank
            // and Close buttons below fill the right part.
            if (cartView) DrawCart();
            else DrawList();

            float fw = FullWidth;
            Label(Footer, 260f, 2f, fw - 260f - 330f, 38f,
                Tr.Pick("ของที่ซื้อจะเข้าธนาคารไอเทม", "Purchases go to the Item Bank"),
                Ep1ListWindow.TextDim, 11, TextAnchor.MiddleCenter);
            Button(Footer, "bank", fw - 324f, 2f, 190f, 38f, Tr.Pick("ธนาคารไอเทม", "Item Bank"),
                Ep1ListWindow.BtnBlue, Ep1ItemBankWindow.Open);
            Button(Footer, "close", fw - 128f, 2f, 128f, 38f, Tr.Pick("ปิด", "Close"),
                Ep1ListWindow.BtnGrey, Hide);
        }

        // ---- product list --------------------------------------------

        void DrawList()
        {
            // Collects the products that pass Visible, then sorts them by Mid and then Sid so
            // paging order does not depend on arrival order.
            float cw = RowWidth;
            var shown = new List<Ep1ItemShop.Product>();
            foreach (Ep1ItemShop.Product p in Ep1ItemShop.Products)
                if (Visible(p)) shown.Add(p);
            shown.Sort((a, b) => a.Mid != b.Mid ? a.Mid.CompareTo(b.Mid) : a.Sid.CompareTo(b.Sid));

            int pages = Mathf.Max(1, (shown.Count + PageSize - 1) / PageSize);
            // Pulls the page back onto the last page if the list has shrunk since the page was
            // chosen.
            if (page >= pages) page = pages - 1;

            Image back;
            // When the shop is not loaded, the text depends on Loading: "Loading..." while a load
            // is pending, otherwise "not open".
            if (!Ep1ItemShop.Loaded)
                Label(AddRow(48f, out back), 10f, 0f, cw - 20f, 48f,
                    Ep1ItemShop.Loading ? Tr.Pick("กำลังโหลดรายการ...", "Loading...") : Tr.Pick("ร้านยังไม่เปิด", "The shop is not open"),
                    Ep1ListWindow.TextDim, 13, TextAnchor.MiddleLeft);
            else if (shown.Count == 0)
                Label(AddRow(48f, out back), 10f, 0f, cw - 20f, 48f,
                    Tr.Pick("ไม่มีสินค้าในหมวดนี้", "No product here"),
                    Ep1ListWindow.TextDim, 13, TextAnchor.MiddleLeft);

            float gap = 6f;
            float half = (cw - gap) * 0.5f;
            // For 45 shown products on page 1 (the second page), s = 20 and end = 40.
            int s = page * PageSize, end = Mathf.Min(shown.Count, (page + 1) * PageSize);
            // Each row holds two cards; with an odd count, the last row holds one card.
            for (int i = s; i < end; i += 2)
            {
                // two cards per row; the row itself stays invisible
                RectTransform pair = AddRow(CardH, out back);
                // A transparent background and disabled outlines let only the cards themselves
                // show.
                back.color = new Color(0f, 0f, 0f, 0f);
                foreach (Outline o in pair.GetComponents<Outline>())
                    o.enabled = false;
                for (int c = 0; c < 2 && i + c < end; c++)
                    Card(pair, shown[i + c], c * (half + gap), half);
            }

            // Prev and Next read the pages value computed during this rebuild and do nothing at
            // either end.
            Button(Footer, "prev", 0f, 2f, 70f, 38f, "<", Ep1ListWindow.BtnGrey, delegate
            {
                if (page > 0) { page--; Rebuild(); }
            });
            Label(Footer, 72f, 2f, 100f, 38f,
                $"{page + 1}/{pages}", Ep1ListWindow.TextOn, 13, TextAnchor.MiddleCenter);
            Button(Footer, "next", 174f, 2f, 70f, 38f, ">", Ep1ListWindow.BtnGrey, delegate
            {
                if (page < pages - 1) { page++; Rebuild(); }
            });
        }

        // ---- product card -------------------------------------------

        void Card(RectTransform row, Ep1ItemShop.Product p, float x, float cw)
        {
            // Objects are named by product Num, so the buttons of different cards get distinct
            // names.
            RectTransform card = Place(row, "Card" + p.Num, new Vector4(x, 0f, cw, CardH));
            Image back = card.gameObject.AddComponent<Image>();
            back.color = Ep1ListWindow.RowBack;
            back.raycastTarget = true;
            RanBagGrid.Outline(card, Ep1ListWindow.RowEdge);

            // The 60px icon at y 13 is centred vertically in the 86px card: (86 - 60) / 2 = 13.
            ItemIcon(card, 8f, 13f, 60f, p.Mid, p.Sid);
            Text title = Label(card, 78f, 4f, cw - 84f, 28f, Ep1ListWindow.NameOf(p.Mid, p.Sid),
                new Color(1f, 0.82f, 0.3f), 13, TextAnchor.MiddleLeft);
            title.fontStyle = FontStyle.Bold;
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            title.verticalOverflow = VerticalWrapMode.Truncate;
            title.resizeTextForBestFit = true;
            title.resizeTextMaxSize = title.fontSize;
            title.resizeTextMinSize = MinFont;

            // a stock of 65535 means the row is unbounded
            string stock = p.Stock == 65535 ? Tr.Pick("ไม่จำกัด", "unlimited") : p.Stock.ToString("N0");
            Label(card, 78f, 30f, cw - 84f, 22f,
                Tr.Pick($"<b>{p.FinalPrice:N0}</b> {CurrencyName(p.Currency)}  ·  คงเหลือ {stock}",
                        $"<b>{p.FinalPrice:N0}</b> {CurrencyName(p.Currency)}  ·  stock {stock}"),
                Ep1ListWindow.TextDim, 11, TextAnchor.MiddleLeft).supportRichText = true;

            // buttons from the right edge: [Gift] Cart Buy
            bool epLine = p.Currency == 1;
            // Buttons of width 82 are laid from the right edge, 6px in, stepping left by 87 (82
            // plus a 5px gap).
            float bw = 82f;
            float by = 50f;
            float bh = 31f;
            float bx = cw - 6f - bw;
            if (epLine)
            {
                Button(card, "gift" + p.Num, bx, by, bw, bh, Tr.Pick("ของขวัญ", "Gift"),
                    new Color(0.55f, 0.3f, 0.55f, 1f), delegate
                    {
                        // A gift runs the receiver picker first, then the same quantity flow as
                        // Buy with the chosen name.
                        AskGift(name => BuyOne(p, name));
                    });
                bx -= bw + 5f;
            }
            Button(card, "cart" + p.Num, bx, by, bw, bh, Tr.Pick("ตะกร้า", "Cart"),
                Ep1ListWindow.BtnBlue, delegate
                {
                    // The rail is redrawn only when AddToCart accepts the product, so the cart tab
                    // count stays current.
                    if (Ep1ItemShop.AddToCart(p)) Rebuild();
                });
            bx -= bw + 5f;
            Button(card, "buy" + p.Num, bx, by, bw, bh, Tr.Pick("ซื้อ", "Buy"),
                Ep1ListWindow.BtnGreen, delegate { BuyOne(p, null); });
        }

        // ---- buying ---------------------------------------------------

        // Quantity first: the numpad offers 1 up to what the points
        // can pay for, capped at 99.
        void BuyOne(Ep1ItemShop.Product p, string gift)
        {
            // The numpad is created once and reused; Hide closes it if it is open.
            if (numpad == null)
                numpad = new RanNumpadModal(Body, Client, Scale, Font, Ep1ListWindow.BtnGreen);
            long have = p.Currency == 1 ? Ep1ItemShop.VPoints : Ep1ItemShop.PPoints;
            // Quantity is capped by affordability: with 1000 points and a price of 150, afford = 6
            // and max = 6. With 0 points, max is still 1. A price of 0 allows 99.
            long afford = p.FinalPrice > 0 ? have / p.FinalPrice : 99L;
            long max = Math.Max(1L, Math.Min(99L, afford));
            string name = Ep1ListWindow.NameOf(p.Mid, p.Sid);
            // The numpad range starts at 1, and the chosen value is passed on to BuyQty.
            numpad.Open(Tr.Pick("จำนวน " + name, "How many " + name), 1L, max,
                n => BuyQty(p, gift, (int)n), 1L, null);
        }

        void BuyQty(Ep1ItemShop.Product p, string gift, int qty)
        {
            // The quantity is clamped again to 1..99 whatever the numpad returns.
            qty = Mathf.Clamp(qty, 1, 99);
            // The total is computed in long, so for example 150 × 6 = 900 is shown without risk of
            // int overflow.
            long total = (long)p.FinalPrice * qty;
            string name = Ep1ListWindow.NameOf(p.Mid, p.Sid);
            string what = qty > 1 ? $"{name} x{qty}" : name;
            // a gift always asks, whatever the confirm switch says
            if (confirm || !string.IsNullOrEmpty(gift))
            {
                string cur = CurrencyName(p.Currency);
                string question = string.IsNullOrEmpty(gift)
                    ? Tr.Pick($"ซื้อ {what} ราคารวม {total:N0} {cur}?", $"Buy {what} for {total:N0} {cur}?")
                    : Tr.Pick($"ส่ง {what} เป็นของขวัญให้ {gift} (รวม {total:N0} {cur})?", $"Send {what} as a gift to {gift} ({total:N0} {cur})?");
                // The purchase is handed to the dialog as its action, and Buy is not called
                // directly on this path.
                RanConfirmDialog.Ask(Title, question, () => Ep1ItemShop.Buy(p, gift, qty), false, null, null);
                return;
            }
            // With confirm off and no receiver, the purchase is sent at once.
            Ep1ItemShop.Buy(p, gift, qty);
        }

        // Pick a gift receiver: online friends first, then offline
        // ones, then a free-typed name.
        static void AskGift(Action<string> then)
        {
            // names runs parallel to choices, so a picked index below names.Count is a friend, and
            // the final extra entry opens the typed-name prompt.
            var names = new List<string>();
            var choices = new List<Ep1ChoiceWindow.Choice>();
            foreach (RanFriendClient.Friend f in RanFriendClient.Valid)
            {
                if (!f.Online) continue;
                names.Add(f.Name);
                choices.Add(Ep1ChoiceWindow.Choice.Of(f.Name, Tr.Pick("ออนไลน์", "online")));
            }
            foreach (RanFriendClient.Friend f in RanFriendClient.Valid)
            {
                if (f.Online) continue;
                names.Add(f.Name);
                choices.Add(Ep1ChoiceWindow.Choice.Of(f.Name, Tr.Pick("ออฟไลน์", "offline")));
            }
            choices.Add(Ep1ChoiceWindow.Choice.Of(Tr.Pick("พิมพ์ชื่อผู้รับ...", "Type a name..."), null));
            Ep1ChoiceWindow.Show(Tr.Pick("ส่งของขวัญ", "Send a gift"), Tr.Pick("เลือกผู้รับ", "Pick the receiver"), choices, i =>
            {
                // A friend row passes that friend's name straight to the continuation.
                if (i < names.Count) { then(names[i]); return; }
                Ep1TextPrompt.Ask(Tr.Pick("ส่งของขวัญ", "Send a gift"), Tr.Pick("ชื่อตัวละครผู้รับ", "Receiver's character name"),
                    string.Empty, 16, n =>
                    {
                        // An empty typed name drops the gift without calling the continuation.
                        if (!string.IsNullOrEmpty(n)) then(n);
                    });
            }, null);
        }

        // ---- cart -----------------------------------------------------

        void DrawCart()
        {
            float cw = RowWidth;
            // Totals are kept per pool: Currency 1 adds to ep and every other currency adds to bp.
            long ep = 0L;
            long bp = 0L;
            Image back;
            for (int e = 0; e < Ep1ItemShop.Cart.Count; e++)
            {
                // Copies the index for the Remove handler, which uses it after the loop has moved
                // on.
                int idx = e;
                // A cart entry that Find cannot resolve is skipped: it gets no row and adds
                // nothing to the totals.
                Ep1ItemShop.Product g = Ep1ItemShop.Find(Ep1ItemShop.Cart[e]);
                if (g == null) continue;
                if (g.Currency == 1) ep += g.FinalPrice;
                else bp += g.FinalPrice;

                RectTransform row = AddRow(54f, out back);
                ItemIcon(row, 8f, 5f, 44f, g.Mid, g.Sid);
                Label(row, 62f, 0f, cw - 330f, 54f, Ep1ListWindow.NameOf(g.Mid, g.Sid),
                    new Color(1f, 0.82f, 0.3f), 13, TextAnchor.MiddleLeft);
                Label(row, cw - 270f, 0f, 160f, 54f, $"{g.FinalPrice:N0} {CurrencyName(g.Currency)}",
                    Ep1ListWindow.TextOn, 12, TextAnchor.MiddleRight);
                Button(row, "rm" + e, cw - 102f, 9f, 94f, 36f, Tr.Pick("เอาออก", "Remove"),
                    Ep1ListWindow.BtnGrey, delegate
                    {
                        // The bounds check guards against the cart having shrunk before the click.
                        if (idx < Ep1ItemShop.Cart.Count) Ep1ItemShop.Cart.RemoveAt(idx);
                        Rebuild();
                    });
            }
            // The empty-cart text is shown alongside the total row, which then reads zero for both
            // pools.
            if (Ep1ItemShop.Cart.Count == 0)
                Label(AddRow(48f, out back), 10f, 0f, cw - 20f, 48f,
                    Tr.Pick("ตะกร้าว่าง - กด \"ตะกร้า\" ที่สินค้าเพื่อเพิ่ม (สูงสุด 10)", "The cart is empty (max 10)"),
                    Ep1ListWindow.TextDim, 13, TextAnchor.MiddleLeft);

            // The total row uses the ground colour to stand apart from the item rows.
            RectTransform totalRow = AddRow(40f, out back);
            back.color = Ep1ListWindow.GroundBack;
            Label(totalRow, 10f, 0f, cw - 20f, 40f,
                Tr.Pick($"รวม: {ep:N0} {CurrencyName(1)} + {bp:N0} {CurrencyName(2)}",
                        $"Total: {ep:N0} {CurrencyName(1)} + {bp:N0} {CurrencyName(2)}"),
                Ep1ListWindow.TextOn, 12, TextAnchor.MiddleLeft);

            Button(Footer, "buycart", 0f, 2f, 150f, 38f, Tr.Pick("ซื้อทั้งหมด", "Buy all"),
                Ep1ListWindow.BtnGreen, delegate
                {
                    // Affordability is checked against the totals captured when this cart view was
                    // drawn.
                    if (!CartAffordable(ep, bp)) return;
                    if (confirm)
                        RanConfirmDialog.Ask(Title,
                            RanGameText.GetOrNull("ITEM_SHOP_CART_PURCHASE_QUESTION") ?? Tr.Pick("ซื้อของในตะกร้าทั้งหมด?", "Buy everything in the cart?"),
                            () => Ep1ItemShop.BuyCart(string.Empty), false, null, null);
                    else
                        Ep1ItemShop.BuyCart(string.Empty);
                });
            Button(Footer, "giftcart", 156f, 2f, 170f, 38f, Tr.Pick("ส่งเป็นของขวัญ", "Gift all"),
                new Color(0.55f, 0.3f, 0.55f, 1f), delegate
                {
                    if (!CartAffordable(ep, bp)) return;
                    // Gifting the cart always asks for confirmation, whatever the confirm switch
                    // says.
                    AskGift(name => RanConfirmDialog.Ask(Title,
                        Tr.Pick("ส่งของในตะกร้าเป็นของขวัญให้ " + name + "?", "Send the cart to " + name + " as a gift?"),
                        () => Ep1ItemShop.BuyCart(name), false, null, null));
                });
        }

        // The cart must hold something, and both point pools must
        // cover their share of the total.
        static bool CartAffordable(long ep, long bp)
        {
            // The EP total is checked against VPoints and the BP total against PPoints. For
            // example, ep = 500 with VPoints = 400 fails with the premium message before BP is
            // checked.
            if (Ep1ItemShop.Cart.Count == 0) return false;
            if (ep > Ep1ItemShop.VPoints)
            {
                Ep1Protocol.Say(RanGameText.GetOrNull("ITEMSHOP_BUY_ITEM_FB_NOPREMIUM") ?? Tr.Pick("แต้มพรีเมียมไม่พอ", "Not enough premium points"));
                return false;
            }
            if (bp > Ep1ItemShop.PPoints)
            {
                Ep1Protocol.Say(RanGameText.GetOrNull("ITEMSHOP_BUY_ITEM_FB_NOONLINE") ?? Tr.Pick("แต้มออนไลน์ไม่พอ", "Not enough online points"));
                return false;
            }
            return true;
        }
    }
}
