/*
 * Runs the in-game item mall as one window. It is created on first use under the root canvas with
 * the highest sorting order. It lists catalog products by category and shows the picked product's
 * contents and price. It sends buy, card-code and web or App Store top-up requests through
 * RanItemMallClient and RanAppleIap. Widgets are built once in BuildContent, and the Redraw
 * methods rebuild the rail, grid, detail and tier parts from the client's static state whenever
 * its events fire. The selection is an index into the filtered shown list, so RedrawGrid must
 * refill that list before RedrawDetail reads it.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Item mall, one centred window. Left rail = pill category tabs, centre =
    // 4-col card grid, right = a detail panel with the contents list, quantity,
    // wallet choice and the buy row. A second page holds the top-up options.
    // Design (780x440 client): rail 12/110, grid 130/404, detail 542/226, body
    // y 44..428. ALL layout is in CODE.
    public sealed class RanItemMallWindow : RanAtlasWindow
    {
        /// <summary>
        /// The one live window. ToggleFromMenu and OpenTopupFromHud create it on first use, and
        /// OnDestroy clears it only while it still points at this object.
        /// </summary>
        private static RanItemMallWindow instance;

        /// <summary>
        /// Position of the picked card in shown, not a product id; -1 means nothing is picked.
        /// RedrawGrid resets it to -1 when the refilled list is shorter than this index.
        /// </summary>
        private int selectedProduct = -1;
        /// <summary>
        /// Catalog products that pass the current category filter, in catalog order, refilled by
        /// every RedrawGrid. Card indexes, selectedProduct and SelectedProduct all refer to
        /// positions in this list.
        /// </summary>
        private readonly List<RanItemMallClient.Product> shown = new List<RanItemMallClient.Product>();
        /// <summary>
        /// Purchase quantity, held in 1..99 by ChangeQty and reset to 1 whenever a card or rail tab
        /// is picked.
        /// </summary>
        private int qty = 1;
        /// <summary>
        /// Unscaled time of the last catalog request. A value below zero means no request was sent
        /// yet, which keeps the six-second offline notice in Update from showing before the window
        /// was ever opened.
        /// </summary>
        private float catalogAskedAt = -1f;
        /// <summary>
        /// True while the top-up page replaces the rail, grid and detail panels. Update uses it to
        /// choose between the offline check and the web-credit polling, and OnTopupToggle uses it
        /// to pick the direction.
        /// </summary>
        private bool topupView;
        /// <summary>
        /// Rail filter. Null shows every product, NewTab shows products flagged New, and any other
        /// value must equal a product's Category exactly.
        /// </summary>
        private string category;
        /// <summary>
        /// Sentinel filter value for the New tab. RedrawGrid tests it against each product's New
        /// flag rather than against category names.
        /// </summary>
        private const string NewTab = "\u0001new";
        // Try-on state: the preview shows the player's worn gear with the
        // product's garment(s) from the item table laid over it.
        private RectTransform tryOnRoot;
        /// <summary>
        /// Added to the preview RawImage in BuildTryOn the first time TryOn runs, then reused for
        /// every later try-on.
        /// </summary>
        private CharacterPreview3D tryOnPreview;
        private Text tryOnHint;
        // Double-tap guard for the buy button.
        private bool buyArmed;
        /// <summary>
        /// Unscaled time after which Update disarms an armed buy button, set to five seconds after
        /// the first tap.
        /// </summary>
        private float buyArmDeadline;
        /// <summary>
        /// Next unscaled time at which Update sends a tier-info request while a web top-up is
        /// watched; each poll pushes it ten seconds on.
        /// </summary>
        private float nextPollAt;
        /// <summary>
        /// End of the ten-minute watch that starts when a web top-up link opens. Zero means no
        /// watch, and Update sets it back to zero once the time passes.
        /// </summary>
        private float webWatchUntil;
        private long[] packagesBuilt; // last web packages the tile buttons were built for
        /// <summary>
        /// Same Text object as realChipText. Redraw treats a null value here as the sign that
        /// BuildContent has not run yet.
        /// </summary>
        private Text balanceText;
        // Balance chips for the two wallets.
        private RectTransform realChip, lockChip;
        private Text realChipText, lockChipText;
        // Top-bar top-up button.
        private Image topupFace;
        private Text topupLabel;
        private RectTransform railRoot, shopRoot, detailRoot, topupRoot;
        private Text offlineText;
        private RectTransform gridContent;
        private Image detailIcon;
        private Text detailName;
        private Text detailPrice;
        private Text detailQty;
        private Text detailTotal;
        private Text detailResult;
        private Text detailHint;
        private Image buyFace;

        // Design-canvas geometry (780x440 client).
        private static class Design
        {
            /// <summary>
            /// The grid fits its column exactly: CardGap + 4 x CardW + 3 x CardGap = 6 + 380 + 18 =
            /// 404 = GridW. Rail (12..122), grid (130..534) and detail (542..768) are separated by
            /// gaps of 8, with a 12 margin on the right. The body runs from 44 to 428, leaving 12
            /// at the bottom of 440.
            /// </summary>
            public const float Width = 780f, Height = 440f, Pad = 12f, TopH = 34f;
            public const float RailW = 110f, GridX = 130f, GridW = 404f, DetailX = 542f, DetailW = 226f;
            public const float BodyY = 44f, BodyH = 384f, CardW = 95f, CardH = 124f, CardGap = 6f;
            public const int Cols = 4;
        }

        // One uniform colour per panel kind and button, coloured edges and
        // indicator bars; only the gold coin glyph keeps its own colour.
        private static readonly Color WindowGlass = new Color(0.047058824f, 0.05490196f, 0.07058824f, 0.94f);
        private static readonly Color PanelBack = new Color(0.08235294f, 0.09411765f, 0.11372549f, 1f);
        private static readonly Color CardBack = new Color(0.101960786f, 0.11764706f, 0.14117648f, 1f);
        private static readonly Color CardOn = new Color(0.09411765f, 0.1882353f, 0.18039216f, 1f);
        private static readonly Color PlateBack = new Color(0.06666667f, 0.078431375f, 0.09803922f, 1f);
        private static readonly Color TextOn = RanGlass.Ink;
        private static readonly Color TextDim = RanGlass.Muted;
        private static readonly Color Mint = RanGlass.MintBar;
        private static readonly Color Gold = new Color(0.9411765f, 0.76862746f, 0.36078432f, 1f);
        private static readonly Color Good = new Color(0.50f, 0.90f, 0.52f);
        private static readonly Color Bad = new Color(1.00f, 0.46f, 0.42f);
        private static readonly Color BtnBlue = new Color(0.17254902f, 0.19607843f, 0.22745098f, 1f);
        private static readonly Color BtnGreen = new Color(0.14901961f, 0.54901963f, 0.4392157f, 1f);
        private static readonly Color BtnGold = new Color(0.5882353f, 0.42352942f, 0.11764706f, 1f);
        private static readonly Color BtnGrey = new Color(0.17254902f, 0.19607843f, 0.22745098f, 1f);
        private static readonly Color TabOn = CardOn;
        private static readonly Color HotRed = new Color(0.85f, 0.28f, 0.22f, 1f);
        private static readonly Color RandomPurple = new Color(0.52f, 0.30f, 0.82f, 1f);
        private static readonly Color NewGreen = new Color(0.22f, 0.62f, 0.34f, 1f);

        // Uniform panel: a flat colour with rounded corners.
        private void GlassPanel(Image image, Color colour, float radius = 10f)
        {
            // The radius is given in design units and multiplied by Scale, like every other size
            // in this window.
            image.color = colour;
            RanGlass.Round(image, radius * Scale);
        }

        protected override string Title => Tr.T("ไอเทมมอลล์");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.88f;
        protected override bool JadeChrome => true;

        // ---- entry -------------------------------------------------------------

        public static void ToggleFromMenu()
        {
            // Called first on every entry point, before the window can send any request.
            RanItemMallClient.EnsureListening();
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            // The window is created on the first call and reused afterwards. If creation yields
            // nothing, the call stops here.
            if (instance == null) instance = Create<RanItemMallWindow>(canvas);
            if (instance == null) return;

            instance.Toggle();
            // Toggle may have closed the window, so the catalog and tier refresh runs only when it
            // ended up open.
            if (instance.IsOpen) instance.OnOpened();
        }

        // Bottom-nav shortcut: open the mall on the top-up page when this
        // platform has one (otherwise just the shop).
        public static void OpenTopupFromHud()
        {
            RanItemMallClient.EnsureListening();
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            if (instance == null) instance = Create<RanItemMallWindow>(canvas);
            if (instance == null) return;

            // Shows without toggling, so repeated calls never close the window. OnOpened resets to
            // the shop view first, and the top-up switch below then overrides it.
            if (!instance.IsOpen) { instance.Show(); instance.OnOpened(); }
            // Switches pages only when a web path (HideTopup off) or an App Store path exists.
            // ShowTopupView would itself fall back to the shop in the other case.
            if (!RanPlatformRules.HideTopup || RanAppleIap.Available) instance.ShowTopupView();
        }

        private static Transform FindCanvas()
        {
            // Once the window exists it stays under the canvas it was first created on, so no new
            // search is made.
            if (instance != null) return instance.transform.parent;

            // Picks the root canvas with the highest sortingOrder and skips nested canvases.
            // Example: root orders 0, 10 and 5 give the canvas with 10. On a tie the first one
            // found is kept, because the test is strictly greater. With no root canvas the entry
            // points return without creating anything.
            Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas chosen = null;
            foreach (Canvas candidate in canvases)
            {
                if (candidate == null || !candidate.isRootCanvas) continue;
                if (chosen == null || candidate.sortingOrder > chosen.sortingOrder) chosen = candidate;
            }

            return chosen != null ? chosen.transform : null;
        }

        /// <summary>
        /// Every open asks for a fresh catalog and tier info and stamps catalogAskedAt for the
        /// offline timeout. It then returns to the shop view and redraws from the current state.
        /// The answers arrive later through the events subscribed in OnEnable.
        /// </summary>
        private void OnOpened()
        {
            RanItemMallClient.EnsureListening();
            RanItemMallClient.SendCatalogReq();
            RanItemMallClient.SendTierInfoReq();
            catalogAskedAt = Time.unscaledTime;
            ShowShopView();
            Redraw();
        }

        /// <summary>
        /// Each subscription here has a matching removal in OnDisable, so a hidden or destroyed
        /// window receives no further client, web-box or App Store callbacks.
        /// </summary>
        private void OnEnable()
        {
            RanItemMallClient.CatalogChanged += OnCatalogChanged;
            RanItemMallClient.BalanceChanged += OnBalanceChanged;
            RanItemMallClient.BuyResult += OnBuyResult;
            RanItemMallClient.CardResult += OnCardResult;
            RanItemMallClient.TopupWeb += OnTopupWeb;
            RanItemMallClient.TierChanged += OnTierChanged;
            RanWebBoxCatalog.InfoReceived += OnWebBoxInfo;
            RanAppleIap.ProductsChanged += OnAppleProducts;
            RanAppleIap.Message += OnAppleMessage;
        }

        /// <summary>
        /// Set by the web-box info event and cleared in Update, so several info answers within one
        /// frame cause a single grid and detail rebuild.
        /// </summary>
        private bool webInfoDirty;
        private void OnWebBoxInfo(int productId) { webInfoDirty = true; }

        private void OnDisable()
        {
            RanItemMallClient.CatalogChanged -= OnCatalogChanged;
            RanItemMallClient.BalanceChanged -= OnBalanceChanged;
            RanItemMallClient.BuyResult -= OnBuyResult;
            RanItemMallClient.CardResult -= OnCardResult;
            RanItemMallClient.TopupWeb -= OnTopupWeb;
            RanItemMallClient.TierChanged -= OnTierChanged;
            RanWebBoxCatalog.InfoReceived -= OnWebBoxInfo;
            RanAppleIap.ProductsChanged -= OnAppleProducts;
            RanAppleIap.Message -= OnAppleMessage;
            // Hides the try-on overlay so it is not still covering the grid when the window shows
            // again.
            CloseTryOn();
        }

        private void OnDestroy() { if (instance == this) instance = null; }

        // ---- chrome ------------------------------------------------------------

        protected override void BuildContent()
        {
            // Builds every widget once: restyled chrome, balance chips, the top-up button, then
            // the rail, grid, detail panel and top-up page, the offline notice and the numpad. The
            // closing ShowShopView and Redraw fill them from whatever client state already exists.
            StyleGlassChrome();

            // Balance chips, left of the top row.
            realChip = Chip("RealChip", new Vector4(12f, 4f, 176f, 28f), Gold, "฿", out realChipText);
            lockChip = Chip("LockChip", new Vector4(196f, 4f, 176f, 28f), Mint, "L", out lockChipText);
            balanceText = realChipText; // also the single-balance line

            // Top-bar button: gold top-up toggle.
            var topup = Button(Body, "TopupBtn", new Vector4(628f, 4f, 140f, 28f),
                Tr.T("เติมพอยต์"), BtnGold, OnTopupToggle);
            topupFace = topup.face;
            topupLabel = topup.label;
            topupLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            topupLabel.color = new Color(1f, 0.93f, 0.74f);
            // Under HideTopup the button is relabelled for App Store purchase when that path is
            // available. It is hidden when neither path exists.
            if (RanPlatformRules.HideTopup && topupFace != null)
            {
                if (RanAppleIap.Available) topupLabel.text = Tr.T("ซื้อพอยต์");
                else topupFace.gameObject.SetActive(false); // no top-up path on this platform
            }
            BuildRail();
            BuildGrid();
            BuildDetail();
            BuildTopup();

            // The offline notice spans the grid and detail columns: 780 - 12 - 130 = 638 wide,
            // vertically near the body's middle.
            offlineText = TextAt(Body, "Offline", new Vector4(130f, 174f, Design.Width - Design.Pad - Design.GridX, 40f),
                Tr.T("ร้านค้าปิดปรับปรุงชั่วคราว"), TextAnchor.MiddleCenter, TextDim);
            offlineText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(18f * Scale));
            offlineText.gameObject.SetActive(false);

            // Created here for the custom top-up amount. OnCustomAmount reaches it through a null
            // check.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font, BtnGold);

            ShowShopView();
            Redraw();
        }

        private void BuildRail()
        {
            // Only the container is made here; RedrawRail fills it with tab tiles on every redraw.
            railRoot = Place(Body, "Rail", new Vector4(Design.Pad, Design.BodyY, Design.RailW, Design.BodyH));
        }

        private void BuildGrid()
        {
            // The grid frame is also the ScrollRect viewport, and its RectMask2D clips cards that
            // scroll outside the 384-high body.
            shopRoot = Place(Body, "Shop", new Vector4(Design.GridX, Design.BodyY, Design.GridW, Design.BodyH));
            var frame = shopRoot.gameObject.AddComponent<Image>();
            GlassPanel(frame, PanelBack, 12f);
            frame.raycastTarget = true;
            shopRoot.gameObject.AddComponent<RectMask2D>();

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(shopRoot, false);
            gridContent = content.GetComponent<RectTransform>();
            // Top-anchored, full-width content whose height RedrawGrid sets, so
            // the ScrollRect can scroll past the first rows.
            gridContent.anchorMin = new Vector2(0f, 1f);
            gridContent.anchorMax = new Vector2(1f, 1f);
            gridContent.pivot = new Vector2(0.5f, 1f);
            gridContent.offsetMin = Vector2.zero;
            gridContent.offsetMax = Vector2.zero;
            ScrollRect scroll = shopRoot.gameObject.AddComponent<ScrollRect>();
            shopRoot.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = gridContent;
            scroll.viewport = shopRoot;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 30f;
        }

        private void BuildDetail()
        {
            detailRoot = Place(Body, "Detail", new Vector4(Design.DetailX, Design.BodyY, Design.DetailW, Design.BodyH));
            var panel = detailRoot.gameObject.AddComponent<Image>();
            GlassPanel(panel, PanelBack, 12f);
            panel.raycastTarget = false;

            // Widths below use this 226 column width with a 10-unit margin on each side, so inner
            // - 20 = 206 is the usable width.
            float inner = Design.DetailW;

            // Detail icon plate: tapping the big icon opens the item info of the
            // selected product's first item.
            iconPlate = Place(detailRoot, "Plate", new Vector4(10f, 10f, inner - 20f, 70f));
            var plate = iconPlate.gameObject.AddComponent<Image>();
            GlassPanel(plate, PlateBack, 10f);
            plate.raycastTarget = true;
            var glow = Place(iconPlate, "Glow", new Vector4((inner - 20f - 100f) * 0.5f, 48f, 100f, 16f));
            var glowImage = glow.gameObject.AddComponent<Image>();
            GlassPanel(glowImage, new Color(0.11764706f, 0.36078432f, 0.3137255f, 1f), 10f);
            glowImage.raycastTarget = false;
            var iconRect = Place(iconPlate, "I", new Vector4((inner - 20f - 52f) * 0.5f, 6f, 52f, 52f));
            detailIcon = iconRect.gameObject.AddComponent<Image>();
            detailIcon.preserveAspect = true;
            detailIcon.raycastTarget = false;
            var plateButton = iconPlate.gameObject.AddComponent<RanHudButton>();
            plateButton.Id = "mall_bigicon";
            plateButton.Init(plate, null, null);
            // Row 0 is the first item of the picked product. OpenItemInfoOfRow ignores the tap
            // when nothing is picked or the product has no items.
            plateButton.Released += () => { OpenItemInfoOfRow(0); };
            // Try-on button: opens the 3D preview over the grid.
            var tryOn = Button(iconPlate, "TryOn", new Vector4(inner - 20f - 70f, 6f, 64f, 22f),
                Tr.T("ลองใส่"), BtnGrey, TryOn);
            tryOn.label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

            detailName = TextAt(detailRoot, "Name", new Vector4(10f, 84f, inner - 20f, 20f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            detailName.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale));
            detailName.fontStyle = FontStyle.Bold;
            WrapInside(detailName);

            detailPrice = TextAt(detailRoot, "Price", new Vector4(10f, 104f, inner - 20f, 16f), string.Empty,
                TextAnchor.MiddleLeft, Gold);
            detailPrice.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

            detailHint = TextAt(detailRoot, "Hint", new Vector4(10f, 120f, inner - 20f, 20f),
                Tr.T("ในชุดนี้ (แตะดูรายละเอียด):"), TextAnchor.MiddleLeft, TextDim);
            detailHint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            WrapInside(detailHint);

            // Content list: one row per set item; long sets show the first rows
            // and point at the rest on the last one.
            const int rows = 4;
            const float rowStep = 22f, rowH = 20f;
            for (int r = 0; r < rows; r++)
            {
                // Copies the loop variable so each row's handler opens its own index, not the
                // final value of r.
                int captured = r;
                var rowRect = Place(detailRoot, "Row" + r, new Vector4(10f, 142f + r * rowStep, inner - 20f, rowH));
                var rowImage = rowRect.gameObject.AddComponent<Image>();
                GlassPanel(rowImage, CardBack, 4f);
                rowImage.raycastTarget = true;
                // contentRows has exactly four slots, matching rows here. RedrawDetail uses
                // contentRows.Length as the row count, so the two must stay equal.
                contentRows[r] = TextAt(rowRect, "T", new Vector4(6f, 0f, inner - 20f - 12f, rowH), string.Empty,
                    TextAnchor.MiddleLeft, TextOn);
                contentRows[r].fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
                WrapInside(contentRows[r]);
                var rowButton = rowRect.gameObject.AddComponent<RanHudButton>();
                rowButton.Id = "mall_row" + r;
                rowButton.Init(rowImage, null, null);
                rowButton.Released += () => OpenItemInfoOfRow(captured);
            }

            // Quantity stepper with the running total beside it.
            float qtyY = 142f + rows * rowStep + 2f;
            // qtyY = 142 + 4 x 22 + 2 = 232, just below the last content row, which ends at 142 +
            // 3 x 22 + 20 = 228.
            TextAt(detailRoot, "QtyCap", new Vector4(10f, qtyY, 44f, 26f), Tr.T("จำนวน"),
                TextAnchor.MiddleLeft, TextDim).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            Button(detailRoot, "QtyMinus", new Vector4(56f, qtyY, 28f, 26f), "-", BtnGrey, () => ChangeQty(-1));
            var qtyBox = Place(detailRoot, "QtyBox", new Vector4(86f, qtyY, 40f, 26f));
            var qtyBack = qtyBox.gameObject.AddComponent<Image>();
            GlassPanel(qtyBack, PlateBack, 6f);
            qtyBack.raycastTarget = false;
            detailQty = TextAt(qtyBox, "V", new Vector4(0f, 0f, 40f, 26f), "1", TextAnchor.MiddleCenter, TextOn);
            detailQty.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            detailQty.fontStyle = FontStyle.Bold;
            Button(detailRoot, "QtyPlus", new Vector4(128f, qtyY, 28f, 26f), "+", BtnGrey, () => ChangeQty(1));
            detailTotal = TextAt(detailRoot, "Total", new Vector4(160f, qtyY, inner - 20f - 150f, 26f), string.Empty,
                TextAnchor.MiddleRight, Gold);
            detailTotal.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            detailTotal.fontStyle = FontStyle.Bold;
            WrapInside(detailTotal);

            // The two buy-wallet boxes: locked points on the left, real points on
            // the right; the selected box is tinted and ringed. Tapping a box
            // picks the wallet the next buy debits.
            float walletY = qtyY + 30f;
            // walletY = 232 + 30 = 262. Each box is (206 - 6) / 2 = 100 wide, with the locked box
            // at x 0 and the real box at x 106.
            float boxW = (inner - 20f - 6f) * 0.5f;
            walletRoot = Place(detailRoot, "Wallet", new Vector4(10f, walletY, inner - 20f, 70f));
            // The handlers pass 3 for the locked box and 1 for the real box. These are the same
            // codes WalletFor returns and SendBuy receives.
            var lockTileUi = WalletTile(walletRoot, "LockTile", 0f, boxW, locked: true,
                () => PickWallet(3));
            lockTile = lockTileUi.face; lockEdge = lockTileUi.edge; lockTileTitle = lockTileUi.title;
            lockTileSub = lockTileUi.sub; lockTick = lockTileUi.tick;
            var realTileUi = WalletTile(walletRoot, "RealTile", boxW + 6f, boxW, locked: false,
                () => PickWallet(1));
            realTile = realTileUi.face; realEdge = realTileUi.edge; realTileTitle = realTileUi.title;
            realTileSub = realTileUi.sub; realTick = realTileUi.tick;
            payLine = TextAt(walletRoot, "PayLine", new Vector4(0f, 52f, inner - 20f, 18f), string.Empty,
                TextAnchor.MiddleLeft, TextDim);
            payLine.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
            WrapInside(payLine);

            // Buy row - double-tap: the first tap arms the button, the second
            // tap commits the purchase.
            var buyUi = Button(detailRoot, "BuyBtn", new Vector4(10f, walletY + 72f, inner - 20f, 32f),
                Tr.T("ยืนยันซื้อ"), BtnGreen, OnBuyPressed);
            // The buy button sits at walletY + 72 = 334, 32 high. The result text below starts at
            // 368 and gets 384 - 368 - 2 = 14 units of height with horizontal wrapping.
            buyFace = buyUi.face;
            buyLabel = buyUi.label;
            buyLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            WrapInside(buyLabel);

            detailResult = TextAt(detailRoot, "Result", new Vector4(10f, walletY + 106f, inner - 20f,
                Design.BodyH - (walletY + 106f) - 2f), string.Empty, TextAnchor.UpperLeft, TextDim);
            detailResult.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
            detailResult.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(detailResult);
        }

        // One wallet box: face + (selection) mint ring, coin glyph for the
        // real-point box / padlock glyph for the locked box, title = money type and
        // subtitle = the full balance.
        private (Image face, Outline edge, Text title, Text sub, Text tick) WalletTile(
            RectTransform parent, string id, float x, float tw, bool locked, System.Action onClick)
        {
            // Builds one wallet box whose outline ring starts disabled; PaintTile enables it on
            // the picked box. BuildDetail copies the returned tuple into the lock* and real*
            // fields that PaintTile paints.
            var tile = Place(parent, id, new Vector4(x, 0f, tw, 50f));
            var image = tile.gameObject.AddComponent<Image>();
            GlassPanel(image, CardBack, 8f);
            image.raycastTarget = true;
            // The ring offset is scaled like the other sizes so it keeps its weight at any window
            // scale.
            var edge = tile.gameObject.AddComponent<Outline>();
            edge.effectColor = Mint;
            edge.effectDistance = new Vector2(1.5f, -1.5f) * Scale;
            edge.enabled = false;
            WalletGlyph(tile, new Vector4(6f, 15f, 20f, 20f), locked);
            var title = TextAt(tile, "T", new Vector4(30f, 3f, tw - 34f, 22f),
                locked ? Tr.T("ใช้พ้อยล็อค") : Tr.T("ใช้พ้อยจริง"), TextAnchor.MiddleLeft, TextOn);
            title.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            title.fontStyle = FontStyle.Bold;
            WrapInside(title);
            var sub = TextAt(tile, "S", new Vector4(30f, 25f, tw - 34f, 22f), string.Empty,
                TextAnchor.MiddleLeft, TextDim);
            sub.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            WrapInside(sub);
            var tick = TextAt(tile, "Tick", new Vector4(tw - 18f, 3f, 16f, 20f), "✓",
                TextAnchor.MiddleCenter, Mint);
            tick.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            tick.fontStyle = FontStyle.Bold;
            var button = tile.gameObject.AddComponent<RanHudButton>();
            button.Id = "mall_" + id;
            button.Init(image, null, null);
            button.Released += () => onClick();
            return (image, edge, title, sub, tick);
        }

        // Top-up page: card-code entry, the web top-up package tiles (custom
        // amount via the numpad) and the member-tier panel.
        private void BuildTopup()
        {
            // The top-up page covers the grid and detail columns, 638 wide, and stays hidden until
            // ShowTopupView.
            topupRoot = Place(Body, "Topup", new Vector4(Design.GridX, Design.BodyY, Design.Width - Design.Pad - Design.GridX, Design.BodyH));
            var panel = topupRoot.gameObject.AddComponent<Image>();
            GlassPanel(panel, PanelBack, 12f);
            panel.raycastTarget = false;

            float inner = Design.Width - Design.Pad - Design.GridX;

            // HideTopup platforms get only the App Store tiles and the tier panel. No code field
            // or web package tiles are built there, so codeField and cardResultText stay null.
            if (RanPlatformRules.HideTopup)
            {
                BuildAppleTopup();
                BuildTierPanel();
                return;
            }

            var cardHead = TextAt(topupRoot, "CardHead", new Vector4(10f, 6f, 300f, 20f), Tr.T("เติมด้วยโค้ดบัตร"),
                TextAnchor.MiddleLeft, TextOn);
            cardHead.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            cardHead.fontStyle = FontStyle.Bold;

            var fieldRect = Place(topupRoot, "CodeField", new Vector4(10f, 30f, 280f, 30f));
            var fieldImage = fieldRect.gameObject.AddComponent<Image>();
            GlassPanel(fieldImage, PlateBack, 6f);
            fieldImage.raycastTarget = true;
            var fieldText = TextAt(fieldRect, "Text", new Vector4(8f, 0f, 264f, 30f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            fieldText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            fieldText.supportRichText = false;
            codeField = fieldRect.gameObject.AddComponent<InputField>();
            codeField.textComponent = fieldText;
            // At most 32 characters on one line. OnUseCode trims the text before sending it.
            codeField.characterLimit = 32;
            codeField.lineType = InputField.LineType.SingleLine;

            Button(topupRoot, "UseCode", new Vector4(298f, 30f, 100f, 30f), Tr.T("ใช้โค้ด"), BtnBlue, OnUseCode);

            cardResultText = TextAt(topupRoot, "CardResult", new Vector4(406f, 30f, inner - 20f - 396f, 30f), string.Empty,
                TextAnchor.MiddleLeft, TextDim);
            cardResultText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            var pkgHead = TextAt(topupRoot, "PkgHead", new Vector4(10f, 70f, 400f, 20f),
                Tr.T("เติมเงิน - เลือกแพ็กเกจ แล้วชำระบนเว็บ"), TextAnchor.MiddleLeft, TextOn);
            pkgHead.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            pkgHead.fontStyle = FontStyle.Bold;

            // Packages take the left 398 units (638 - 240); the tier panel starts at x 418.
            packageRoot = Place(topupRoot, "Packages", new Vector4(10f, 94f, inner - 240f, 130f));
            // Built from whatever package list the client already holds. OnTopupWeb rebuilds the
            // tiles when a different list instance arrives.
            BuildPackageButtons(RanItemMallClient.TopupPackages);

            statusText = TextAt(topupRoot, "Status", new Vector4(10f, 228f, inner - 240f, 66f),
                Tr.T("แตะแพ็กเกจ เกมจะเปิดเว็บเติมเงินให้ (ล็อกอินให้อัตโนมัติ) ชำระและแนบสลิปบนเว็บ พอยต์เข้ากระเป๋าทันทีที่ตรวจผ่าน"),
                TextAnchor.UpperLeft, TextDim);
            statusText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(statusText);
            BuildTierPanel();
        }

        private void BuildAppleTopup()
        {
            var pkgHead = TextAt(topupRoot, "PkgHead", new Vector4(10f, 6f, 400f, 20f),
                Tr.T("ซื้อพอยต์ผ่าน App Store"), TextAnchor.MiddleLeft, TextOn);
            pkgHead.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            pkgHead.fontStyle = FontStyle.Bold;

            // Under HideTopup, BuildPackageButtons asks the App Store for products matching the
            // packages. It draws their tiles, or a waiting line until ProductsChanged fires.
            packageRoot = Place(topupRoot, "Packages", new Vector4(10f, 30f, 398f, 180f));
            BuildPackageButtons(RanItemMallClient.TopupPackages);

            statusText = TextAt(topupRoot, "Status", new Vector4(10f, 214f, 398f, 80f),
                Tr.T("แตะแพ็กเกจเพื่อชำระผ่าน App Store พอยต์เข้ากระเป๋าทันทีหลังชำระ"),
                TextAnchor.UpperLeft, TextDim);
            statusText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(statusText);
        }

        // One tile per App Store product.
        private void BuildAppleButtons()
        {
            if (packageRoot == null) return;
            // Clears the previous tiles first, because this runs again on every ProductsChanged.
            for (int i = packageRoot.childCount - 1; i >= 0; i--) Destroy(packageRoot.GetChild(i).gameObject);
            var products = RanAppleIap.Products;
            // With no products yet, one waiting line is shown. OnAppleProducts calls back here
            // when the list arrives.
            if (products.Count == 0)
            {
                TextAt(packageRoot, "Wait", new Vector4(0f, 0f, 398f, 30f),
                    Tr.T("กำลังโหลดแพ็กเกจจาก App Store..."), TextAnchor.MiddleLeft, TextDim)
                    .fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                return;
            }
            // Four tiles per row.
            const int cols = 4;
            for (int i = 0; i < products.Count; i++)
            {
                var product = products[i];
                // Tiles are 96 x 40 on a 100 x 44 step, four per row. Example: product 5 lands in
                // column 1, row 1, at (100, 44).
                int col = i % cols, row = i / cols;
                var win = new Vector4(col * 100f, row * 44f, 96f, 40f);
                // Copies the id into a local so each tile's handler buys its own product.
                string id = product.Id;
                var b = Button(packageRoot, "Iap" + i, win, Tr.F("{0:N0} พอยต์", product.Points) + "\n" + product.Price, BtnBlue,
                    () => OnAppleBuy(id));
                b.label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            }
        }

        private void OnAppleBuy(string productId)
        {
            // Taps during a purchase in progress are ignored, and the status line is left as it
            // is.
            if (RanAppleIap.Busy) return;
            if (statusText != null)
            {
                statusText.text = Tr.T("กำลังเปิดหน้าชำระเงินของ App Store...");
                statusText.color = TextDim;
            }
            RanAppleIap.Buy(productId);
        }

        private void OnAppleProducts()
        {
            // Only the App Store layout has these tiles, so the event is ignored on other
            // platforms.
            if (RanPlatformRules.HideTopup) BuildAppleButtons();
        }

        private void OnAppleMessage(string text, bool ok)
        {
            if (statusText == null) return;
            statusText.text = text;
            statusText.color = ok ? Good : Bad;
        }

        // Member-tier panel (top-up page): level, cumulative top-ups and the
        // full tier table.
        private void BuildTierPanel()
        {
            // Fixed 166-wide panel at x 418 on the top-up page. It is built hidden and shown by
            // RedrawTier once tiers are loaded.
            float width = 166f, pad = 6f;
            tierRoot = Place(topupRoot, "Tier", new Vector4(418f, 70f, width, 232f));
            var back = tierRoot.gameObject.AddComponent<Image>();
            GlassPanel(back, CardBack, 10f);
            back.raycastTarget = false;

            tierBadge = TextAt(tierRoot, "Badge", new Vector4(pad, 4f, width - 2f * pad, 18f), string.Empty,
                TextAnchor.MiddleLeft, Gold);
            tierBadge.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            tierBadge.fontStyle = FontStyle.Bold;
            tierBadge.horizontalOverflow = HorizontalWrapMode.Overflow;
            tierProgress = TextAt(tierRoot, "Progress", new Vector4(pad, 22f, width - 2f * pad, 30f), string.Empty,
                TextAnchor.UpperLeft, TextDim);
            tierProgress.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            tierProgress.horizontalOverflow = HorizontalWrapMode.Wrap;

            var head = TextAt(tierRoot, "Head", new Vector4(pad, 54f, width - 2f * pad, 14f),
                Tr.T("ระดับ | ยอดเติมสะสม | โบนัส"), TextAnchor.MiddleLeft, TextDim);
            head.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));

            // The table in its own window + content pair so it scrolls when a
            // server has more rungs than the panel's fixed height allows.
            var viewRect = Place(tierRoot, "TableView", new Vector4(2f, 70f, width - 4f, 158f));
            var viewImage = viewRect.gameObject.AddComponent<Image>();
            viewImage.color = PlateBack;
            viewImage.raycastTarget = true;
            viewRect.gameObject.AddComponent<RectMask2D>();
            var tierContentGo = new GameObject("Content", typeof(RectTransform));
            tierContentGo.transform.SetParent(viewRect, false);
            tierContent = tierContentGo.GetComponent<RectTransform>();
            tierContent.anchorMin = new Vector2(0f, 1f);
            tierContent.anchorMax = new Vector2(1f, 1f);
            tierContent.pivot = new Vector2(0.5f, 1f);
            tierContent.offsetMin = Vector2.zero;
            tierContent.offsetMax = Vector2.zero;
            var tierScroll = viewRect.gameObject.AddComponent<ScrollRect>();
            viewRect.gameObject.AddComponent<RanScrollDragSurface>();
            tierScroll.content = tierContent;
            tierScroll.viewport = viewRect;
            tierScroll.horizontal = false;
            tierScroll.vertical = true;
            tierScroll.movementType = ScrollRect.MovementType.Elastic;
            tierScroll.scrollSensitivity = 20f;

            tierRoot.gameObject.SetActive(false);
        }

        // ---- try-on ------------------------------------------------------------

        // Suit slots the preview can dress.
        private static bool PreviewableSlot(int slot)
        {
            // Accepts slots 0, 1, 2, 4 and 5 only. Slot 3 and anything outside 0..5 fail, which
            // also keeps the six-entry arrays in TryOn in range.
            return (slot >= 0 && slot <= 2) || slot == 4 || slot == 5;
        }

        // 1 for the classes whose model is the second sex, else 0.
        private static int SexOfClass(int classIndex)
        {
            // Fixed lookup: the listed class indexes return 1, and every other index, including
            // out-of-range ones, returns 0. TryOn calls it only when previewing on a class other
            // than the player's.
            switch (classIndex)
            {
                case 2: case 3: case 5: case 6: case 7:
                case 11: case 13: case 15: case 17: case 19:
                    return 1;
                default:
                    return 0;
            }
        }

        // Wearable garments of an item, opening boxes up to three levels deep;
        // one garment per suit slot.
        private static void CollectWearables(int mid, int sid, List<RanItemTable.Item> into, int depth)
        {
            // Unknown items add nothing. A box with entries is replaced by its contents, recursing
            // with depth + 1. At depth 3 a box is no longer opened and is judged as a garment
            // itself.
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            if (item == null) return;
            if (item.Box != null && item.Box.Length != 0 && depth < 3)
            {
                foreach (RanItemTable.Item.BoxEntry entry in item.Box)
                    CollectWearables(entry.MainId, entry.SubId, into, depth + 1);
                return;
            }
            // Only items with TypeId 0 in a previewable slot are kept as garments.
            if (item.TypeId != 0 || !PreviewableSlot(item.SuitSlot)) return;
            // The first garment found for a slot wins. A later item for the same slot, from the
            // product list or from a box, is dropped.
            foreach (RanItemTable.Item other in into)
            {
                if (other.SuitSlot == item.SuitSlot) return;
            }
            into.Add(item);
        }

        /// <summary>
        /// True for an empty list. False as soon as one garment has no wearing file for the class.
        /// </summary>
        private static bool AllHaveFile(List<RanItemTable.Item> wear, int classIndex)
        {
            foreach (RanItemTable.Item item in wear)
            {
                if (string.IsNullOrEmpty(item.WearingFile(classIndex))) return false;
            }
            return true;
        }

        /// <summary>
        /// Shows the picked product's garments on the 3D preview. It gathers garments from every
        /// product item, picks a class that can show them, then dresses the preview with the
        /// player's worn gear overridden slot by slot.
        /// </summary>
        private void TryOn()
        {
            RanItemMallClient.Product prod = SelectedProduct();
            if (prod == null || prod.Items.Count == 0) return;

            var wear = new List<RanItemTable.Item>();
            foreach (RanItemMallClient.ProductItem it in prod.Items) CollectWearables(it.Mid, it.Sid, wear, 0);
            // Nothing previewable: the result line says so and the overlay stays closed.
            if (wear.Count == 0)
            {
                if (detailResult != null) detailResult.text = Tr.T("ไอเทมนี้ไม่ใช่ของสวมใส่ที่พรีวิวได้");
                return;
            }

            // The player's own class when every garment has a model for it, else the
            // first class that fits all of them, else the first that fits any.
            int ownClass = GameSession.ClassIndex;
            // Example: if the own class lacks a file for one garment and class 0 has files for all
            // of them, previewClass becomes 0. If no class 0..19 fits even one garment, it falls
            // back to the own class.
            int previewClass = AllHaveFile(wear, ownClass) ? ownClass : -1;
            for (int c = 0; c < 20 && previewClass < 0; c++)
            {
                if (AllHaveFile(wear, c)) previewClass = c;
            }
            for (int c = 0; c < 20 && previewClass < 0; c++)
            {
                foreach (RanItemTable.Item item in wear)
                {
                    if (!string.IsNullOrEmpty(item.WearingFile(c))) { previewClass = c; break; }
                }
            }
            if (previewClass < 0) previewClass = ownClass;
            bool standIn = previewClass != ownClass;
            // Another class uses its fixed sex from SexOfClass, while the player's own class keeps
            // the player's sex.
            int sex = standIn ? SexOfClass(previewClass) : GameSession.Sex;

            // Built lazily and moved last among siblings, so the overlay draws above the grid it
            // covers.
            if (tryOnRoot == null) BuildTryOn();
            tryOnRoot.gameObject.SetActive(true);
            tryOnRoot.SetAsLastSibling();

            // Worn gear first, then the product's garments on top, per suit slot.
            var mains = new int[6];
            // mains default to 0 and subs to -1 for slots with nothing worn. Slot 3 is never
            // written and never passed on.
            var subs = new int[] { -1, -1, -1, -1, -1, -1 };
            foreach (GameSession.OwnedItem worn in GameSession.Worn)
            {
                if (!PreviewableSlot(worn.Slot)) continue;
                mains[worn.Slot] = worn.MainId;
                subs[worn.Slot] = worn.SubId;
            }
            var names = new List<string>();
            foreach (RanItemTable.Item item in wear)
            {
                names.Add(item.Name);
                mains[item.SuitSlot] = item.MainId;
                subs[item.SuitSlot] = item.SubId;
            }

            // Passes slots 1, 2, 4 and 5 as the main gear pairs and slot 0 as the last pair. Face,
            // hair and hair colour come from the player even when previewing on another class.
            tryOnPreview.ApplyWornStyle(previewClass, sex, GameSession.Face, GameSession.Hair,
                mains[1], mains[2], mains[4], mains[5], GameSession.HairColor,
                subs[1], subs[2], subs[4], subs[5], mains[0], subs[0]);

            if (tryOnHint != null)
            {
                // Garment names are joined in collection order. The extra line is appended only
                // when the preview class differs from the player's.
                string hint = Tr.F("ลองใส่: {0}\nลากเพื่อหมุนตัวละคร", string.Join(" + ", names));
                if (standIn) hint += Tr.T("\n(ชุดของอีกเพศ - แสดงบนตัวละครตัวอย่าง)");
                tryOnHint.text = hint;
            }
        }

        private void BuildTryOn()
        {
            // Same rectangle as the grid, with a raycast-blocking back so taps do not reach the
            // cards underneath.
            tryOnRoot = Place(Body, "TryOn", new Vector4(Design.GridX, Design.BodyY, Design.GridW, Design.BodyH));
            var back = tryOnRoot.gameObject.AddComponent<Image>();
            GlassPanel(back, PanelBack, 12f);
            back.raycastTarget = true;

            // The stage is a plain backdrop, and the preview RawImage sits on the same rectangle
            // above it.
            var stage = Place(tryOnRoot, "Stage", new Vector4(8f, 34f, 388f, 342f)).gameObject.AddComponent<Image>();
            GlassPanel(stage, new Color(0.07450981f, 0.09019608f, 0.10980392f, 1f), 10f);
            stage.raycastTarget = false;

            var previewRect = Place(tryOnRoot, "Preview", new Vector4(8f, 34f, 388f, 342f));
            var raw = previewRect.gameObject.AddComponent<RawImage>();
            raw.color = new Color(0f, 0f, 0f, 0.35f);
            tryOnPreview = previewRect.gameObject.AddComponent<CharacterPreview3D>();
            tryOnPreview.Attach(raw);

            tryOnHint = TextAt(tryOnRoot, "Hint", new Vector4(8f, 4f, 324f, 28f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            tryOnHint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            tryOnHint.horizontalOverflow = HorizontalWrapMode.Wrap;

            Button(tryOnRoot, "TryOnClose", new Vector4(336f, 5f, 60f, 24f), Tr.T("ปิด"), BtnGrey, CloseTryOn);
        }

        private void CloseTryOn()
        {
            if (tryOnRoot != null) tryOnRoot.gameObject.SetActive(false);
        }

        // ---- category rail --------------------------------------------------------

        private List<string> Categories()
        {
            // Distinct non-empty categories in first-seen catalog order. Products with an empty
            // category get no tab and appear only under All.
            var list = new List<string>();
            foreach (var prod in RanItemMallClient.Catalog)
            {
                if (!string.IsNullOrEmpty(prod.Category) && !list.Contains(prod.Category)) list.Add(prod.Category);
            }
            return list;
        }

        private void RedrawRail()
        {
            if (railRoot == null) return;
            // Every tab is destroyed and rebuilt on each redraw, so the highlight follows the
            // current category.
            for (int i = railRoot.childCount - 1; i >= 0; i--) Destroy(railRoot.GetChild(i).gameObject);

            // "All", then "New" when any product is new, then one tab per category.
            var tabs = Categories();
            float y = 0f;
            BuildRailTab(Tr.T("ทั้งหมด"), null, ref y);
            foreach (RanItemMallClient.Product p in RanItemMallClient.Catalog)
            {
                if (p.New) { BuildRailTab(Tr.T("ใหม่"), NewTab, ref y); break; }
            }
            foreach (string tab in tabs)
            {
                if (y + 34f > Design.BodyH) break;
                BuildRailTab(tab, tab, ref y);
            }
        }

        private void BuildRailTab(string caption, string value, ref float y)
        {
            // The All tab passes a null value, so it is highlighted while category is null.
            bool picked = category == value;
            var tile = Place(railRoot, "Tab_" + caption, new Vector4(0f, y, Design.RailW, 32f));
            var image = tile.gameObject.AddComponent<Image>();
            GlassPanel(image, picked ? CardOn : PanelBack, 9f);
            image.raycastTarget = true;
            if (picked)
            {
                // Selected pill: mint outline + a mint side bar.
                var glow = tile.gameObject.AddComponent<Outline>();
                glow.effectColor = Mint;
                glow.effectDistance = new Vector2(1.5f, -1.5f) * Scale;
                var bar = Place(tile, "Bar", new Vector4(5f, 8f, 3f, 16f));
                var barImage = bar.gameObject.AddComponent<Image>();
                GlassPanel(barImage, Mint, 1.5f);
                barImage.raycastTarget = false;
            }
            var text = TextAt(tile, "L", new Vector4(14f, 0f, Design.RailW - 20f, 32f), caption,
                TextAnchor.MiddleLeft, picked ? RanGlass.Mint : TextDim);
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            if (picked) text.fontStyle = FontStyle.Bold;
            WrapInside(text);

            var button = tile.gameObject.AddComponent<RanHudButton>();
            button.Id = "mall_tab_" + caption;
            button.Init(image, null, null);
            // Picking a tab clears the selection, resets quantity and disarms the buy button
            // before the full redraw.
            button.Released += () =>
            {
                category = value;
                selectedProduct = -1;
                qty = 1;
                DisarmBuy();
                Redraw();
            };
            // Tabs are 32 high on a 37 step, leaving 5 units between pills.
            y += 37f;
        }

        // ---- the grid ------------------------------------------------------------

        private void RedrawGrid()
        {
            if (gridContent == null) return;
            // Destroys all cards and rebuilds them from the catalog each time. Selection highlight
            // and badges are fixed when a card is built.
            for (int i = gridContent.childCount - 1; i >= 0; i--) Destroy(gridContent.GetChild(i).gameObject);

            shown.Clear();
            foreach (var prod in RanItemMallClient.Catalog)
            {
                // A category value that no product carries matches nothing and leaves the grid
                // empty.
                bool passes = category == null
                    || prod.Category == category
                    || (category == NewTab && prod.New);
                if (passes) shown.Add(prod);
            }

            // The selection survives a rebuild only as an index, and it is dropped when the new
            // list is too short.
            if (selectedProduct >= shown.Count) selectedProduct = -1;

            for (int index = 0; index < shown.Count; index++)
            {
                // Example: index 5 is column 1, row 1, placed at (6 + 101, 6 + 130) = (107, 136).
                int col = index % Design.Cols, row = index / Design.Cols;
                BuildCard(shown[index], index,
                    new Vector4(Design.CardGap + col * (Design.CardW + Design.CardGap),
                                Design.CardGap + row * (Design.CardH + Design.CardGap),
                                Design.CardW, Design.CardH));
            }

            // Content height covers every row. Example: 9 products give (9 + 3) / 4 = 3 rows and 8
            // + 3 x 130 = 398 design units, multiplied by Scale.
            int rows = (shown.Count + Design.Cols - 1) / Design.Cols;
            gridContent.sizeDelta = new Vector2(0f, (8f + rows * (Design.CardH + Design.CardGap)) * Scale);
        }

        private void BuildCard(RanItemMallClient.Product prod, int index, Vector4 win)
        {
            bool selected = index == selectedProduct;
            var card = Place(gridContent, "Card" + prod.Id, win);
            var back = card.gameObject.AddComponent<Image>();
            GlassPanel(back, selected ? CardOn : CardBack, 9f);
            back.raycastTarget = true;
            if (selected)
            {
                // Selected card: mint outline.
                var glow = card.gameObject.AddComponent<Outline>();
                glow.effectColor = Mint;
                glow.effectDistance = new Vector2(2f, -2f) * Scale;
            }

            // Inset plate with the icon of the product's first item.
            var plate = Place(card, "Plate", new Vector4(6f, 6f, Design.CardW - 12f, 62f));
            var plateImage = plate.gameObject.AddComponent<Image>();
            GlassPanel(plateImage, PlateBack, 7f);
            plateImage.raycastTarget = false;
            // Products with no items use ids 0, 0. A missing table entry or icon hides the image.
            int firstMid = prod.Items.Count > 0 ? prod.Items[0].Mid : 0;
            int firstSid = prod.Items.Count > 0 ? prod.Items[0].Sid : 0;
            var iconRect = Place(plate, "Icon", new Vector4((Design.CardW - 12f - 48f) * 0.5f, 7f, 48f, 48f));
            var iconImage = iconRect.gameObject.AddComponent<Image>();
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            var cardIcon = RanItemTable.Get(firstMid, firstSid)?.Icon;
            iconImage.sprite = cardIcon;
            iconImage.enabled = cardIcon != null;

            var name = TextAt(card, "Name", new Vector4(5f, 71f, Design.CardW - 10f, 28f), prod.Name,
                TextAnchor.UpperCenter, TextOn);
            name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(name, 2);

            // Price row, pinned to the card bottom.
            var priceRow = Place(card, "PriceRow", new Vector4(6f, Design.CardH - 22f, Design.CardW - 12f, 18f));
            var priceBack = priceRow.gameObject.AddComponent<Image>();
            GlassPanel(priceBack, PlateBack, 9f);
            priceBack.raycastTarget = false;
            WalletGlyph(priceRow, new Vector4(4f, 2f, 14f, 14f), locked: false);
            var price = TextAt(priceRow, "Price", new Vector4(20f, 0f, Design.CardW - 36f, 18f),
                string.Format("{0:N0}", prod.PricePoints), TextAnchor.MiddleCenter, Gold);
            price.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            price.fontStyle = FontStyle.Bold;

            // Hot wins over New when both are set, so only one badge goes in the top-left corner.
            if (prod.Hot || prod.New)
            {
                var badgeRect = Place(card, "Badge", new Vector4(3f, 3f, 32f, 14f));
                var badge = badgeRect.gameObject.AddComponent<Image>();
                GlassPanel(badge, prod.Hot ? HotRed : NewGreen, 4f);
                badge.raycastTarget = false;
                var bt = TextAt(badgeRect, "T", new Vector4(0f, 0f, 32f, 14f), prod.Hot ? "HOT" : "NEW",
                    TextAnchor.MiddleCenter, Color.white);
                bt.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
                bt.fontStyle = FontStyle.Bold;
            }

            // Random-box badge for web random products.
            if (RanWebBoxCatalog.IsRandomProduct(prod.Id) == true)
            {
                // Only a true answer adds the top-right badge. Products whose info has not arrived
                // show none until webInfoDirty triggers a rebuild.
                var badgeRect = Place(card, "Random", new Vector4(Design.CardW - 35f, 3f, 32f, 14f));
                var badge = badgeRect.gameObject.AddComponent<Image>();
                GlassPanel(badge, RandomPurple, 4f);
                badge.raycastTarget = false;
                var bt = TextAt(badgeRect, "T", new Vector4(0f, 0f, 32f, 14f), Tr.T("สุ่ม"),
                    TextAnchor.MiddleCenter, Color.white);
                bt.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
                bt.fontStyle = FontStyle.Bold;
            }

            var cardButton = card.gameObject.AddComponent<RanHudButton>();
            cardButton.Id = "mall_card" + prod.Id;
            cardButton.Init(back, null, null);
            int captured = index;
            // Tapping a card selects it and resets quantity and result text. It then rebuilds the
            // grid to move the highlight, disarms the buy button and redraws the detail.
            cardButton.Released += () =>
            {
                selectedProduct = captured;
                qty = 1;
                if (detailResult != null) detailResult.text = string.Empty;
                RedrawGrid();
                DisarmBuy();
                RedrawDetail();
            };
        }

        // ---- detail panel ---------------------------------------------------------

        private void RedrawDetail()
        {
            // Returns before BuildDetail has run. Everything here derives from SelectedProduct,
            // qty and the client balances, so any change to those can simply call it again.
            if (detailName == null) return;
            RanItemMallClient.Product prod = SelectedProduct();
            bool has = prod != null;

            // The icon starts hidden and is shown only when the first item resolves to a sprite.
            detailIcon.enabled = false;
            if (has && prod.Items.Count > 0)
            {
                var detailSprite = RanItemTable.Get(prod.Items[0].Mid, prod.Items[0].Sid)?.Icon;
                detailIcon.sprite = detailSprite;
                detailIcon.enabled = detailSprite != null;
            }
            if (iconPlate != null) iconPlate.gameObject.SetActive(has);

            // A random-box product: show its kind, the draw count and each
            // row's rate from the box table.
            bool randomBox = has && RanWebBoxCatalog.IsRandomProduct(prod.Id) == true;
            // For a random-box product the box entry comes from the item table. Its DrawCount is
            // raised to at least 1, and without an entry the count is 1.
            var box = randomBox ? RanItemTable.Get(2000, prod.Id) : null;
            int drawCount = box != null ? Mathf.Max(1, box.DrawCount) : 1;

            detailName.text = has ? (randomBox ? Tr.F("[สุ่ม] {0}", prod.Name) : prod.Name) : Tr.T("เลือกสินค้าจากรายการ");
            detailPrice.text = has ? Tr.F("ชิ้นละ {0:N0} พอยต์", prod.PricePoints) : string.Empty;
            detailHint.gameObject.SetActive(has);
            detailHint.text = randomBox
                ? Tr.F("ได้กล่องสุ่ม 1 ใบ เปิดแล้วสุ่มได้ {0} ชิ้นจากรายการนี้:", drawCount)
                : Tr.T("ในชุดนี้ (แตะดูรายละเอียด):");
            // Row r shows item r. Rows past the item count are hidden through their parent tile.
            for (int r = 0; r < contentRows.Length; r++)
            {
                bool rowOn = has && r < prod.Items.Count;
                contentRows[r].transform.parent.gameObject.SetActive(rowOn);
                if (!rowOn) continue;
                var it = prod.Items[r];
                string line = string.Format("{0} x{1}", ItemName(it.Mid, it.Sid), it.Count);
                // With more items than rows, the last row becomes a summary. Example: 7 items
                // leave rows 0..2 showing items and row 3 reading 7 - 3 = 4 more.
                if (r == contentRows.Length - 1 && prod.Items.Count > contentRows.Length)
                    contentRows[r].text = Tr.F("และอีก {0} ชิ้น (แตะดูรายละเอียด)", prod.Items.Count - r);
                else
                {
                    // Appends the first matching box entry's rate, formatted with the invariant
                    // culture. Example: 12.5 shows as (12.5%) and 3 as (3%).
                    if (randomBox && box != null)
                    {
                        foreach (var way in box.RandomBox)
                            if (way.MainId == it.Mid && way.SubId == it.Sid)
                            { line += "  (" + way.Rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%)"; break; }
                    }
                    contentRows[r].text = line;
                }
            }
            detailQty.text = qty.ToString();
            // Total is price times quantity, e.g. 150 x 3 = 450, and zero with nothing picked.
            long total = has ? prod.PricePoints * qty : 0;
            detailTotal.text = has ? Tr.F("รวม {0:N0}", total) : string.Empty;
            buyFace.gameObject.SetActive(has);
            // The stepper children are found by name under detailRoot, so these names must match
            // the ids given to them in BuildDetail.
            foreach (string childName in new[] { "QtyCap", "QtyMinus", "QtyBox", "QtyPlus" })
            {
                var childRect = detailRoot.Find(childName);
                if (childRect != null) childRect.gameObject.SetActive(has);
            }

            // The two buy-wallet boxes show for point products once the split
            // balance is known; otherwise the single-balance UI stays.
            bool split = has && prod.Currency == 1 && RanItemMallClient.SplitKnown;
            // Currency 1 products show the two wallet boxes only once the split balance is known.
            // All other cases keep the single-balance layout.
            if (walletRoot != null)
            {
                walletRoot.gameObject.SetActive(split);
                if (split)
                {
                    bool locked = WalletFor(prod) == 3;
                    long have = RanItemMallClient.LockedBalance, haveReal = RanItemMallClient.RealBalance;
                    PaintTile(lockTile, lockEdge, lockTick, lockTileTitle, lockTileSub, locked, have, total);
                    PaintTile(realTile, realEdge, realTick, realTileTitle, realTileSub, !locked, haveReal, total);
                    payLine.text = locked ? Tr.T("ของผูกติดตัว แลก/ขายไม่ได้") : string.Empty;
                }
            }

            // While armed, the confirm caption set by OnBuyPressed is left in place.
            if (!buyArmed && buyLabel != null) buyLabel.text = BuyCaption(prod);
        }

        // One wallet box's inner state: face, selection ring, balance tints.
        // The balance subtitle always shows the whole number, red when short.
        private void PaintTile(Image face, Outline edge, Text tick, Text title, Text sub, bool on, long balance, long total)
        {
            // The picked box gets the CardOn face and the ring, and the tick is kept hidden.
            // Shortness compares against the full total. Example: a balance of 300 against 450
            // shows the short text in red, picked or not.
            SetFace(face, on ? CardOn : CardBack);
            edge.enabled = on;
            tick.gameObject.SetActive(false);
            title.color = on ? TextOn : TextDim;
            bool short_ = balance < total;
            sub.text = short_ ? Tr.F("คงเหลือ {0:N0} (ไม่พอ)", balance) : Tr.F("คงเหลือ {0:N0}", balance);
            sub.color = short_ ? Bad : (on ? RanGlass.Mint : TextDim);
        }

        // ---- tier panel ------------------------------------------------------

        // '#RRGGBB' tier colour from the server; falls back to the given colour.
        private static Color TierColor(string hex, Color fallback)
        {
            // Null, empty or unparsable strings give the fallback colour.
            return !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Shows the panel only when tiers are loaded and the table is non-empty. SetActive is
        /// called only when that state changes.
        /// </summary>
        private void RedrawTier()
        {
            if (tierRoot == null) return;
            bool show = RanItemMallClient.TierLoaded && RanItemMallClient.Tiers.Count > 0;
            if (tierRoot.gameObject.activeSelf != show) tierRoot.gameObject.SetActive(show);
            if (!show) return;

            // An empty TierName means the player has no tier yet.
            bool has = !string.IsNullOrEmpty(RanItemMallClient.TierName);
            if (has)
            {
                tierBadge.text = Tr.F("{0} +{1}% ทุกยอดเติม", RanItemMallClient.TierName, Percent(RanItemMallClient.TierPercentX100));
                tierBadge.color = TierColor(RanItemMallClient.TierColorHex, Gold);
            }
            else
            {
                tierBadge.text = Tr.T("สมาชิกทั่วไป (ยังไม่มีโบนัส)");
                tierBadge.color = TextDim;
            }
            string progress = Tr.F("สะสม {0:N0} บาท", RanItemMallClient.CumulativeTHB);
            // A positive next threshold adds the amount still needed. Example: threshold 5,000
            // with 3,200 accumulated shows 1,800. Zero or below shows the top-level line instead.
            if (RanItemMallClient.NextThresholdTHB > 0)
            {
                long remaining = RanItemMallClient.NextThresholdTHB - RanItemMallClient.CumulativeTHB;
                progress += Tr.F("\nถึง {0} อีก {1:N0} บาท", RanItemMallClient.NextTierName, remaining);
            }
            else progress += Tr.T("\nถึงระดับสูงสุดแล้ว");
            tierProgress.text = progress;

            // Rebuild the table rows.
            for (int i = tierContent.childCount - 1; i >= 0; i--) Destroy(tierContent.GetChild(i).gameObject);
            var tiers = RanItemMallClient.Tiers;
            for (int i = 0; i < tiers.Count; i++)
            {
                var tier = tiers[i];
                // The current row is matched by name, so the highlight needs a table name equal to
                // TierName.
                bool current = has && tier.Name == RanItemMallClient.TierName;
                var row = Place(tierContent, "Row" + i, new Vector4(0f, 1f + i * 17f, 162f, 16f));
                if (current)
                {
                    var plate = row.gameObject.AddComponent<Image>();
                    plate.color = CardOn;
                    plate.raycastTarget = false;
                }
                var name = TextAt(row, "N", new Vector4(4f, 0f, 62f, 16f), tier.Name, TextAnchor.MiddleLeft, TierColor(tier.ColorHex, TextOn));
                name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
                name.fontStyle = FontStyle.Bold;
                name.horizontalOverflow = HorizontalWrapMode.Overflow;
                var threshold = TextAt(row, "T", new Vector4(66f, 0f, 62f, 16f), string.Format("{0:N0}", tier.ThresholdTHB), TextAnchor.MiddleRight, TextOn);
                threshold.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
                var bonus = TextAt(row, "P", new Vector4(128f, 0f, 34f, 16f), "+" + Percent(tier.PercentX100) + "%", TextAnchor.MiddleRight, Gold);
                bonus.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
            }
            // Rows are 16 high on a 17 step from y 1, so content height is 2 + n x 17. Example: 6
            // tiers give 104 units, multiplied by Scale.
            tierContent.sizeDelta = new Vector2(0f, (2f + tiers.Count * 17f) * Scale);
        }

        private static string Percent(int x100)
        {
            // x100 is a percentage times 100. Example: 500 gives 5, 1250 gives 12.5, and 1234
            // gives 12.34.
            return (x100 % 100 == 0) ? (x100 / 100).ToString() : (x100 / 100f).ToString("0.##");
        }

        private void Redraw()
        {
            // Returns until BuildContent has created the balance chips.
            if (balanceText == null) return;
            // Order matters: RedrawGrid refills shown before the final RedrawDetail reads the
            // selection from it.
            RedrawBalance();
            RedrawRail();
            RedrawGrid();
            RedrawDetail();
        }

        private void RedrawBalance()
        {
            if (realChipText == null) return;
            // The split view needs both the total and the split balances known. Otherwise the real
            // chip shows the single total, or a dash before any balance arrives, and the locked
            // chip hides.
            bool split = RanItemMallClient.BalanceKnown && RanItemMallClient.SplitKnown;
            realChipText.text = !RanItemMallClient.BalanceKnown
                ? Tr.T("- พอยต์")
                : (split ? Tr.F("พ้อยจริง {0:N0}", RanItemMallClient.RealBalance)
                         : Tr.F("{0:N0} พอยต์", RanItemMallClient.Balance));
            if (lockChip != null)
            {
                lockChip.gameObject.SetActive(split);
                if (split) lockChipText.text = Tr.F("พ้อยล็อค {0:N0}", RanItemMallClient.LockedBalance);
            }
            if (detailName != null) RedrawDetail(); // the affordability colours follow the balance
        }

        // ---- top-up view --------------------------------------------------------

        private void BuildPackageButtons(long[] packages)
        {
            if (packageRoot == null) return;
            // Remembers which array instance the tiles were built from. OnTopupWeb compares by
            // reference to decide whether to rebuild.
            packagesBuilt = packages;
            if (RanPlatformRules.HideTopup)
            {
                // No web purchase path on this platform - the tiles buy
                // through App Store IAP instead.
                RanAppleIap.LoadProducts(packages);
                BuildAppleButtons();
                return;
            }
            for (int i = packageRoot.childCount - 1; i >= 0; i--) Destroy(packageRoot.GetChild(i).gameObject);
            // A null package list still yields the custom tile.
            var list = packages ?? new long[0];
            // Runs one past the list so the last tile is the custom amount. Example: 5 packages
            // give 6 tiles, with the custom tile at index 5, column 1, row 1, at (100, 34).
            for (int index = 0; index <= list.Length; index++)
            {
                int col = index % 4, row = index / 4;
                Vector4 win = new Vector4(col * 100f, row * 34f, 96f, 30f);
                if (index < list.Length)
                {
                    // Copied per tile so each button requests its own amount.
                    long amount = list[index];
                    Button(packageRoot, "Pkg" + index, win, Tr.F("{0:N0} บาท", amount), BtnBlue, () => RequestWebTopup(amount));
                }
                else
                {
                    // Custom amount - free keypad input (RanNumpadModal).
                    Button(packageRoot, "PkgCustom", win, Tr.T("กำหนดเอง"), BtnGrey, OnCustomAmount);
                }
            }
        }

        private void OnUseCode()
        {
            if (RanPlatformRules.HideTopup) return; // no card-code path on this platform
            // Whitespace-only codes count as empty and are rejected without sending anything.
            string code = codeField != null ? codeField.text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(code))
            {
                cardResultText.text = Tr.T("กรอกโค้ดก่อน");
                cardResultText.color = Bad;
                return;
            }
            cardResultText.text = Tr.T("กำลังตรวจสอบ...");
            cardResultText.color = TextDim;
            // Marks the checking text as pending. If no CardResult changes it within 15 s, Update
            // replaces it with the no-answer notice.
            MarkPending(cardResultText);
            RanItemMallClient.SendCardRedeem(code);
        }

        private void OnCustomAmount()
        {
            // The limits 100 and 100000 are passed to the numpad. The chosen amount goes through
            // RequestWebTopup just like a package tile.
            numpad?.Open(Tr.T("จำนวนเงิน (บาท)"), 100, 100000, amount => RequestWebTopup(amount), 20L);
        }

        // Ask the server for a logged-in web top-up link for this amount.
        private void RequestWebTopup(long amountThb)
        {
            if (RanPlatformRules.HideTopup) return; // no web purchase path on this platform
            // Zero or negative amounts send nothing. Amount 0 is the package-list request that
            // ShowTopupView sends directly.
            if (amountThb <= 0)
            {
                return;
            }
            statusText.text = Tr.F("กำลังเตรียมลิงก์เติม {0:N0} บาท...", amountThb);
            statusText.color = TextDim;
            MarkPending(statusText);
            RanItemMallClient.SendTopupWeb(amountThb);
        }

        // ---- buy flow ----------------------------------------------------------------

        private void ChangeQty(int delta)
        {
            // Example: 99 + 1 stays 99 and 1 - 1 stays 1. Any change disarms the buy, so a confirm
            // never covers a different quantity.
            qty = Mathf.Clamp(qty + delta, 1, 99);
            DisarmBuy();
            RedrawDetail();
        }

        /// <summary>
        /// Needs two taps within five seconds. The first tap arms the button with a red face and
        /// confirm caption. The second disarms it, shows a pending line, records wallet and total
        /// for OnBuyResult, and sends the buy.
        /// </summary>
        private void OnBuyPressed()
        {
            RanItemMallClient.Product prod = SelectedProduct();
            if (prod == null) return;

            if (!buyArmed)
            {
                buyArmed = true;
                buyArmDeadline = Time.unscaledTime + 5f;
                SetFace(buyFace, HotRed);
                buyLabel.text = Tr.T("แตะอีกครั้งเพื่อยืนยัน");
                return;
            }

            DisarmBuy();
            detailResult.text = Tr.T("กำลังซื้อ...");
            detailResult.color = TextDim;
            MarkPending(detailResult);
            // Wallet and total are saved before sending because OnBuyResult reports them but
            // receives neither.
            lastBuyWallet = WalletFor(prod);
            lastBuyTotal = prod.PricePoints * qty;
            RanItemMallClient.SendBuy(prod.Id, qty, lastBuyWallet);
        }

        // The wallet a buy debits: 0 for non-point products or while the split
        // balance is unknown; the picked wallet (1 = real, 3 = locked) if any;
        // otherwise real points, unless only the locked points cover the cost.
        private byte WalletFor(RanItemMallClient.Product prod)
        {
            // Example for cost 500 with locked 800: real 300 gives 3 and real 600 gives 1. With
            // locked 200 and real 300 it also gives 1, because real is the default when neither
            // wallet covers the cost.
            if (prod == null || prod.Currency != 1 || !RanItemMallClient.SplitKnown)
            {
                return 0;
            }
            if (payWallet != 0)
            {
                return payWallet;
            }
            // Cost uses the current quantity, so the automatic choice can change as the stepper
            // moves.
            long cost = prod.PricePoints * qty;
            if (RanItemMallClient.RealBalance >= cost || RanItemMallClient.LockedBalance < cost)
            {
                return 1;
            }
            return 3;
        }

        /// <summary>
        /// The pick persists across later products until another box is tapped, since nothing else
        /// writes payWallet.
        /// </summary>
        private void PickWallet(byte wallet)
        {
            payWallet = wallet;
            DisarmBuy();
            RedrawDetail();
        }

        /// <summary>
        /// Keeps one entry per label, storing the text just set and the time. Update drops the
        /// entry once that text changes.
        /// </summary>
        private void MarkPending(Text label)
        {
            if (label == null) return;
            pendingTexts.RemoveAll(p => p.label == label);
            pendingTexts.Add((label, label.text, Time.unscaledTime));
        }

        private void DisarmBuy()
        {
            // Resets the arm flag, the green face and the caption for the current selection.
            buyArmed = false;
            SetFace(buyFace, BtnGreen);
            if (buyLabel != null) buyLabel.text = BuyCaption(SelectedProduct());
        }

        private string BuyCaption(RanItemMallClient.Product prod)
        {
            // The caption names the wallet WalletFor would use. Example: 3 x 150 from locked
            // points shows 450 with the locked-points label.
            if (prod == null) return Tr.T("ยืนยันซื้อ");
            long total = prod.PricePoints * qty;
            switch (WalletFor(prod))
            {
                case 3: return Tr.F("ซื้อ · {0:N0} พ้อยล็อค", total);
                case 1: return Tr.F("ซื้อ · {0:N0} พ้อยจริง", total);
                default: return Tr.F("ซื้อ · {0:N0} พอยต์", total);
            }
        }

        private RanItemMallClient.Product SelectedProduct()
        {
            // Null for no selection or an index outside the current shown list.
            if (selectedProduct < 0 || selectedProduct >= shown.Count) return null;
            return shown[selectedProduct];
        }

        private void OpenItemInfoOfRow(int row)
        {
            RanItemMallClient.Product prod = SelectedProduct();
            if (prod == null || row >= prod.Items.Count) return;
            var it = prod.Items[row];
            // Prefers the HUD's shared item-info window, searched first among parents, then
            // anywhere. Without one it uses an existing RanItemInfoWindow or creates one beside
            // this window.
            var windows = GetComponentInParent<RanHudWindows>() ?? FindAnyObjectByType<RanHudWindows>();
            if (windows != null)
            {
                windows.ItemInfo.Display(it.Mid, it.Sid, true);
                return;
            }
            (FindAnyObjectByType<RanItemInfoWindow>() ?? Create<RanItemInfoWindow>(transform.parent)).Display(it.Mid, it.Sid, true);
        }

        private static string ItemName(int mid, int sid)
        {
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            // Items missing from the table show as their id pair, e.g. (12,7).
            return item == null ? string.Format("({0},{1})", mid, sid) : item.Name;
        }

        // Get the mall to a clean known state: top-up view off, the product
        // panels on.
        private void ShowShopView()
        {
            // Resets to the shop layout and restores the top-up button's normal caption for the
            // platform.
            topupView = false;
            if (topupLabel != null) topupLabel.text = RanPlatformRules.HideTopup ? Tr.T("ซื้อพอยต์") : Tr.T("เติมพอยต์");
            if (railRoot != null) railRoot.gameObject.SetActive(true);
            if (shopRoot != null) shopRoot.gameObject.SetActive(true);
            if (detailRoot != null) detailRoot.gameObject.SetActive(true);
            if (topupRoot != null) topupRoot.gameObject.SetActive(false);
        }

        private void ShowTopupView()
        {
            // With no top-up path at all, the request falls back to the shop view.
            if (RanPlatformRules.HideTopup && !RanAppleIap.Available)
            {
                ShowShopView(); // no alternate topup on this platform: back to the shop
                return;
            }
            topupView = true;
            if (topupLabel != null) topupLabel.text = Tr.T("กลับร้านค้า");
            if (railRoot != null) railRoot.gameObject.SetActive(false);
            if (shopRoot != null) shopRoot.gameObject.SetActive(false);
            if (detailRoot != null) detailRoot.gameObject.SetActive(false);
            if (offlineText != null) offlineText.gameObject.SetActive(false);
            if (topupRoot != null) topupRoot.gameObject.SetActive(true);
            RedrawTier();
            // When packages are still unknown, asks with amount 0. OnTopupWeb rebuilds the tiles
            // when the answer comes.
            if (!RanItemMallClient.TopupPackagesKnown)
            {
                // Ask for the package list; OnTopupWeb rebuilds the tiles on answer.
                RanItemMallClient.SendTopupWeb(0);
            }
            // The App Store layout reloads its products from the current package list on every
            // visit.
            if (RanPlatformRules.HideTopup) RanAppleIap.LoadProducts(RanItemMallClient.TopupPackages);
            RefreshTexts();
        }

        private void OnTopupToggle()
        {
            // Returning to the shop redraws everything, since webInfoDirty rebuilds were skipped
            // while the top-up page was up.
            if (topupView) { ShowShopView(); Redraw(); }
            else ShowTopupView();
        }

        // ---- per frame -----------------------------------------------------------

        private void Update()
        {
            // Nothing runs while closed. Deadlines are unscaled times, so they are checked against
            // the clock on the next open frame.
            if (!IsOpen) return;

            if (webInfoDirty)
            {
                webInfoDirty = false;
                if (!topupView) { RedrawGrid(); RedrawDetail(); }
            }

            // Disarms once five seconds pass without the second tap.
            if (buyArmed && Time.unscaledTime > buyArmDeadline) DisarmBuy();

            // Pending labels: dropped once their text changes, replaced by a
            // "no answer" notice after 15 seconds.
            for (int i = pendingTexts.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not skip entries. A label changed or destroyed
                // since marking counts as answered.
                var pending = pendingTexts[i];
                if (pending.label == null || pending.label.text != pending.caption)
                {
                    pendingTexts.RemoveAt(i);
                }
                else if (Time.unscaledTime - pending.since >= 15f)
                {
                    pending.label.text = Tr.T("เซิร์ฟเวอร์ไม่ตอบกลับ กรุณาลองใหม่อีกครั้ง");
                    pending.label.color = Bad;
                    pendingTexts.RemoveAt(i);
                }
            }

            // Closed-shop notice: an empty catalog, or no catalog 6 s after asking.
            if (!topupView && offlineText != null)
            {
                // Example: a loaded but empty catalog shows the notice at once, and no catalog six
                // seconds after OnOpened also shows it.
                bool offline = (RanItemMallClient.CatalogLoaded && RanItemMallClient.Catalog.Count == 0)
                    || (!RanItemMallClient.CatalogLoaded && catalogAskedAt >= 0f && Time.unscaledTime - catalogAskedAt > 6f);
                if (offlineText.gameObject.activeSelf != offline) offlineText.gameObject.SetActive(offline);
            }

            // After a web top-up opens, poll the tier info every 10 s so the credit shows.
            if (topupView && webWatchUntil > 0f)
            {
                // Once the ten-minute watch ends, polling stops until another link opens.
                if (Time.unscaledTime > webWatchUntil)
                {
                    webWatchUntil = 0f;
                    return;
                }
                // Sends one tier-info request per ten seconds while the top-up page is up during a
                // watch.
                if (Time.unscaledTime >= nextPollAt)
                {
                    nextPollAt = Time.unscaledTime + 10f;
                    RanItemMallClient.SendTierInfoReq();
                }
            }
        }

        private void OnApplicationFocus(bool focus)
        {
            // Returning to the app during a watch asks for tier info at once rather than waiting
            // for the next poll.
            if (focus && IsOpen && topupView && webWatchUntil > 0f) RanItemMallClient.SendTierInfoReq();
        }

        // ---- network -------------------------------------------------------------

        private void OnCatalogChanged() { Redraw(); }
        /// <summary>
        /// Catalog changes redraw everything, balance changes redraw the chips and detail, and tier
        /// changes redraw the tier panel.
        /// </summary>
        private void OnBalanceChanged() { RedrawBalance(); }

        private void OnTierChanged() { RedrawTier(); }

        private void OnBuyResult(bool ok, int productId, int count, string reason)
        {
            if (detailResult == null) return;
            if (ok)
            {
                // The message uses the wallet and total saved in OnBuyPressed, not the count in
                // the answer.
                detailResult.text = lastBuyWallet == 3
                    ? Tr.F("ซื้อสำเร็จ! หักพ้อยล็อค {0:N0} · ส่งเข้าจดหมายแล้ว", lastBuyTotal)
                    : lastBuyWallet == 1
                        ? Tr.F("ซื้อสำเร็จ! หักพ้อยจริง {0:N0} · ส่งเข้าจดหมายแล้ว", lastBuyTotal)
                        : Tr.T("ซื้อสำเร็จ! ส่งเข้าจดหมายแล้ว");
                detailResult.color = Good;
            }
            else
            {
                // A server reason replaces the generic failure text.
                detailResult.text = string.IsNullOrEmpty(reason) ? Tr.T("ซื้อไม่สำเร็จ") : reason;
                detailResult.color = Bad;
            }
            // Disarms again so the button is never left armed after a result.
            DisarmBuy();
        }

        private void OnCardResult(bool ok, long added, string message)
        {
            if (cardResultText == null) return;
            if (ok)
            {
                // Shows the added amount when positive, else the server message or a generic
                // success. It then clears the code field and asks for tier info so the cumulative
                // total refreshes.
                cardResultText.text = added > 0 ? Tr.F("เติมสำเร็จ! พ้อยจริง +{0:N0}", added) : (string.IsNullOrEmpty(message) ? Tr.T("เติมสำเร็จ!") : message);
                cardResultText.color = Good;
                if (codeField != null) codeField.text = string.Empty;
                RanItemMallClient.SendTierInfoReq();
            }
            else
            {
                cardResultText.text = string.IsNullOrEmpty(message) ? Tr.T("โค้ดไม่ถูกต้อง") : message;
                cardResultText.color = Bad;
            }
        }

        private void OnTopupWeb(long amountThb, string url, string error)
        {
            // Every answer first rebuilds the tiles when the client's package array is a different
            // instance from the last one built.
            if (packageRoot != null && packagesBuilt != RanItemMallClient.TopupPackages)
                BuildPackageButtons(RanItemMallClient.TopupPackages);
            // An amount of 0 or below is the package-list answer, so only the tiles change.
            if (statusText == null || amountThb <= 0) return; // package-list fetch (no amount): tiles only
            if (string.IsNullOrEmpty(url))
            {
                statusText.text = string.IsNullOrEmpty(error) ? Tr.T("เปิดหน้าเติมเงินไม่สำเร็จ กรุณาลองใหม่") : error;
                statusText.color = Bad;
                return;
            }
            if (RanPlatformRules.HideTopup) return; // no web purchase path on this platform
            // Opens the link in the system browser and starts the ten-minute watch, with the first
            // poll ten seconds later.
            Application.OpenURL(url);
            webWatchUntil = Time.unscaledTime + 600f; // watch for the credit for ten minutes
            nextPollAt = Time.unscaledTime + 10f;
            statusText.text = Tr.F("เปิดเว็บเติมเงิน {0:N0} บาท แล้ว - ชำระและแนบสลิปบนเว็บ พอยต์จะเข้ากระเป๋าอัตโนมัติ (ลิงก์ใช้ได้ 2 นาที)", amountThb);
            statusText.color = Good;
        }

        // ---- helpers ------------------------------------------------------------

        private void StyleGlassChrome()
        {
            // Restyles the base window chrome: it removes its Outline, repaints the frame as a
            // rounded glass panel, clears the title bar tint and softens the title and close
            // texts. Children are found by name, and each step is skipped when its child is
            // absent.
            var rect = ChromeFrame;
            if (rect == null) return;

            var outline = rect.GetComponent<Outline>();
            if (outline != null) Destroy(outline);
            RanGlass.Panel(rect.gameObject, 16f * Scale, WindowGlass).raycastTarget = true;
            var titleBar = rect.Find("TitleBar");
            if (titleBar != null && titleBar.TryGetComponent(out Image titleImage)) titleImage.color = new Color(0f, 0f, 0f, 0f);
            var handle = rect.Find("TitleDragHandle");
            var handleText = handle != null ? handle.GetComponentInChildren<Text>(true) : null;
            if (handleText != null)
            {
                handleText.color = RanGlass.Ink;
                handleText.fontStyle = FontStyle.Normal;
            }
            if (rect.Find("Close") is RectTransform close)
            {
                var closeText = close.GetComponentInChildren<Text>(true);
                if (closeText != null)
                {
                    closeText.color = RanGlass.Muted;
                    closeText.fontStyle = FontStyle.Normal;
                    closeText.fontSize = Mathf.RoundToInt(close.sizeDelta.y * 0.46f);
                }
                // Adds a round disc behind the close glyph, 0.62 of the button height; a 32-high
                // button gives about 19.8. It is placed first so the text draws on top.
                var disc = new GameObject("Disc", typeof(RectTransform), typeof(Image));
                disc.transform.SetParent(close, false);
                disc.transform.SetAsFirstSibling();
                var plate = (RectTransform)disc.transform;
                plate.anchorMin = plate.anchorMax = new Vector2(0.5f, 0.5f);
                float d = close.sizeDelta.y * 0.62f;
                plate.sizeDelta = new Vector2(d, d);
                RanGlass.Panel(disc, d * 0.5f, new Color(0.13333334f, 0.15294118f, 0.18039216f, 1f));
            }
        }

        // One balance chip: a wallet glyph and the amount.
        private RectTransform Chip(string id, Vector4 win, Color tone, string glyph, out Text label)
        {
            // Pill chip with a radius of half its height, so 28 gives 14. The glyph is the padlock
            // when the tone is Mint, else the coin.
            var rect = Place(Body, id, win);
            var image = rect.gameObject.AddComponent<Image>();
            GlassPanel(image, PanelBack, win.w * 0.5f);
            image.raycastTarget = false;
            // The 20-unit glyph is centred vertically: (28 - 20) / 2 = 4.
            WalletGlyph(rect, new Vector4(5f, (win.w - 20f) * 0.5f, 20f, 20f), tone == Mint);
            label = TextAt(rect, "T", new Vector4(30f, 0f, win.z - 36f, win.w), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            label.fontStyle = FontStyle.Bold;
            WrapInside(label);
            return rect;
        }

        // Wallet glyph: gold coin for the real points ('P'), mint padlock for
        // the locked points.
        private void WalletGlyph(RectTransform parent, Vector4 win, bool locked)
        {
            // All glyph sizes are fractions of the width s. Example with s = 20: shackle 11.2 x
            // 12.4 at x 4.4; hole 6.8 x 9.2 cut in the panel colour; body 16 x 11.6 from y 8.4;
            // key slot 2.4 x 4.8.
            var rect = Place(parent, locked ? "LockGlyph" : "CoinGlyph", win);
            float s = win.z;
            if (!locked)
            {
                var coin = rect.gameObject.AddComponent<Image>();
                GlassPanel(coin, Gold, s * 0.5f);
                coin.raycastTarget = false;
                var letter = TextAt(rect, "P", new Vector4(0f, 0f, s, s), "P", TextAnchor.MiddleCenter,
                    new Color(0.35f, 0.24f, 0.04f));
                // The letter is 0.62 of the coin width, multiplied by Scale and kept at least
                // MinFont.
                letter.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(s * 0.62f * Scale));
                letter.fontStyle = FontStyle.Bold;
                return;
            }
            var shackle = Place(rect, "Shackle", new Vector4(s * 0.22f, 0f, s * 0.56f, s * 0.62f));
            var shackleImage = shackle.gameObject.AddComponent<Image>();
            GlassPanel(shackleImage, Mint, s * 0.28f);
            shackleImage.raycastTarget = false;
            var hole = Place(rect, "Hole", new Vector4(s * 0.33f, s * 0.12f, s * 0.34f, s * 0.46f));
            var holeImage = hole.gameObject.AddComponent<Image>();
            GlassPanel(holeImage, PanelBack, s * 0.17f);
            holeImage.raycastTarget = false;
            var body = Place(rect, "Body", new Vector4(s * 0.10f, s * 0.42f, s * 0.80f, s * 0.58f));
            var bodyImage = body.gameObject.AddComponent<Image>();
            GlassPanel(bodyImage, Mint, s * 0.14f);
            bodyImage.raycastTarget = false;
            var key = Place(rect, "Key", new Vector4(s * 0.44f, s * 0.58f, s * 0.12f, s * 0.24f));
            var keyImage = key.gameObject.AddComponent<Image>();
            GlassPanel(keyImage, PanelBack, s * 0.06f);
            keyImage.raycastTarget = false;
        }

        // One-shot acts (OnBuyPressed / OnUseCode / RequestWebTopup): while an
        // answer is pending the label shows a wait notice until a result lands,
        // and if the server never answers the notice is replaced so the player
        // knows to try again.
        private readonly Text[] contentRows = new Text[4];
        /// <summary>
        /// Each entry holds the label, the text it showed when marked, and the unscaled time of
        /// marking.
        /// </summary>
        private readonly List<(Text label, string caption, float since)> pendingTexts = new List<(Text, string, float)>();

        // Sets a button face's colour. RanHudButton repaints its face every
        // frame, so on such buttons the colour goes through the button.
        private static void SetFace(Image face, Color colour)
        {
            // A null face is ignored, which covers calls made before the buy button exists.
            if (face == null) return;
            var button = face.GetComponent<RanHudButton>();
            if (button != null) button.SetFaceColor(colour);
            else face.color = colour;
        }

        /// <summary>
        /// Every button is a rounded face, a bold white label and a RanHudButton with an id
        /// prefixed mall_. The corner radius is half the height, capped at 14: 26 high gives 13,
        /// and 32 high gives 14.
        /// </summary>
        private (Image face, Text label) Button(RectTransform parent, string id, Vector4 win, string caption, Color colour, System.Action onClick)
        {
            var rect = Place(parent, id, win);
            var face = rect.gameObject.AddComponent<Image>();
            face.color = colour;
            face.raycastTarget = true;
            RanGlass.Round(face, Mathf.Min(win.w * 0.5f, 14f) * Scale);
            var label = TextAt(rect, "L", new Vector4(0f, 0f, win.z, win.w), caption, TextAnchor.MiddleCenter, Color.white);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            label.fontStyle = FontStyle.Bold;
            var button = rect.gameObject.AddComponent<RanHudButton>();
            button.Id = "mall_" + id;
            button.Init(face, null, label);
            button.Released += () => onClick();
            return (face, label);
        }

        /// <summary>
        /// Caption of the buy button, switched between BuyCaption and the confirm text.
        /// </summary>
        private Text buyLabel;

        private byte payWallet; // buy box for the next click (0 = automatic choice)
        private byte lastBuyWallet; // the box the last BuyReq asked for
        /// <summary>
        /// Price times quantity at the last buy, reported by OnBuyResult on success.
        /// </summary>
        private long lastBuyTotal;

        /// <summary>
        /// Null on HideTopup platforms, where BuildTopup skips the code row.
        /// </summary>
        private InputField codeField;
        private Text cardResultText;
        private RectTransform packageRoot;
        private Text statusText;
        /// <summary>
        /// Shared keypad for the custom top-up amount.
        /// </summary>
        private RanNumpadModal numpad;

        // Two-wallet buy-box UI.
        private RectTransform walletRoot;
        private Image lockTile, realTile;
        private Outline lockEdge, realEdge;
        private Text lockTileTitle, lockTileSub, realTileTitle, realTileSub;
        private Text lockTick, realTick;
        private Text payLine;
        /// <summary>
        /// Hidden by RedrawDetail when nothing is picked, which also hides the try-on button inside
        /// it.
        /// </summary>
        private RectTransform iconPlate;

        // Member-tier panel: level, cumulative top-ups, and the whole table.
        private RectTransform tierRoot, tierContent;
        private Text tierBadge, tierProgress;
    }
}
