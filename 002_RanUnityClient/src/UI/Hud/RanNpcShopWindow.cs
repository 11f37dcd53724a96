/*
 * Builds and runs an NPC shop window with five tabs that share one scrolling item grid and a
 * right-hand detail pane. The first three tabs show a server stock channel each, the fourth shows
 * the player's bag for selling, and the fifth shows items already sold to this NPC for buying
 * back. OpenFor resets the per-NPC state, shows the window and requests every channel and the
 * rebuy list, and OnStock and OnRebuyList store the replies and redraw. All tabs reuse the same
 * cells list, selected index and quantity, so SelectTab resets them before rebuilding.
 * HighlightCells, RefreshDetail and the action and aux buttons all branch on currentTab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using static RanUnityClient.UI.Ep1Theme;

namespace RanUnityClient.UI.Hud
{
    /// <summary>NPC Shop window — "Buy, Sell, Rebuy". Buy tabs show one NPC channel's
    /// stock; the Sell tab shows the player's bag; the Rebuy tab shows items sold to
    /// the shop. The channel headers are the server's sale-type labels from the same
    /// stock response. <see cref="OpenFor"/> is the shared entry point, so every
    /// caller uses one instance and state.</summary>
    public sealed class RanNpcShopWindow : RanAtlasWindow
    {
        /// <summary>
        /// Tabs 0 to 2 are the buy channels, and the tab index is also the channel number sent in
        /// SendNpcShopRequest, SendBuyFromNpc and SendExchangeBuy. Sell and rebuy follow at 3 and
        /// 4, and TotalTabs sizes the three tab arrays. Moving the sell or rebuy index below
        /// BuyChannelCount would make a buy channel number collide with a mode check.
        /// </summary>
        public const int BuyChannelCount = 3;
        public const int SellTabIndex = 3;
        public const int RebuyTabIndex = 4;
        public const int TotalTabs = 5;

        protected override string Title => RanGameWord.Get("MARKET_NAME_STATIC");
        /// <summary>
        /// Unscaled layout units. The grid is 8×50 + 7×4 = 428 wide, and the detail pane gets the
        /// rest: paneX = 6 + 428 + 8 = 442, so paneW = 704 − 442 − 6 = 256 and paneH = 320 − 12 =
        /// 308.
        /// </summary>
        protected override Vector2 ClientSize => new Vector2(704f, 320f);

        /// <summary>
        /// Any tab index other than 3 or 4 counts as a buy tab, so the buy branches in this class
        /// are always the final else branch.
        /// </summary>
        public bool IsSellMode => currentTab == SellTabIndex;
        public bool IsRebuyMode => currentTab == RebuyTabIndex;
        public int CurrentNpcGaeaId => gaeaId;

        /// <summary>
        /// Uses the game-word table when it has the rebuy key and otherwise falls back to a
        /// built-in caption, so the tab and the action button never show an empty label.
        /// </summary>
        private static string RebuyWord => RanGameWord.GetOrNull("DIALOGUE_TAB_REBUY") ?? Tr.T("ซื้อคืน");

        private const float Pad = 6f;
        private const float TabHeight = 24f;
        private const int GridCols = 8;
        private const float CellSize = 50f;
        private const float CellSpacing = 4f;
        private const float PaneGap = 8f;
        private const float FilterHeight = 20f;

        /// <summary>
        /// Set only by OpenFor. It is sent with every stock, buy, exchange, sale and rebuy request,
        /// so all of them target the NPC the window was last opened for.
        /// </summary>
        private int gaeaId;
        /// <summary>
        /// Index 0..4 of the visible tab. For 0..2 it also serves as the server channel number.
        /// </summary>
        private int currentTab;

        private readonly RanHudButton[] tabButtons = new RanHudButton[TotalTabs];
        private readonly Image[] tabFaces = new Image[TotalTabs];
        private readonly Text[] tabLabels = new Text[TotalTabs];

        // Channel tab labels — "สินค้า 1/2/3" until the server sends a sale-type label.
        private readonly string[] tabNames = new string[BuyChannelCount];

        // Buy state (channel-scoped stock).
        private List<WorldNet.NpcShopItem> lastStock = new List<WorldNet.NpcShopItem>();
        /// <summary>
        /// The filtered subset of lastStock that is actually on screen. Cell indices and the
        /// selected index point into this list, not into lastStock, so the two must not be mixed up
        /// after a filter change.
        /// </summary>
        private readonly List<WorldNet.NpcShopItem> shownBuy = new List<WorldNet.NpcShopItem>();

        // Sell state (the player's bag).
        private readonly List<GameSession.OwnedItem> shownSell = new List<GameSession.OwnedItem>();
        /// <summary>
        /// Indices into shownSell, not item ids. They go stale as soon as shownSell is rebuilt, so
        /// RepopulateSellGrid and SelectTab clear them.
        /// </summary>
        private readonly HashSet<int> selectedSellIndices = new HashSet<int>();

        // Rebuy state.
        private readonly List<WorldNet.RebuyItem> shownRebuy = new List<WorldNet.RebuyItem>();
        /// <summary>
        /// filterUsable and filterBuyable are purely client-side and only thin out the buy grid.
        /// rebuySupplies mirrors a server setting: it is toggled locally, sent with
        /// SendRebuySuppliesSet, and then overwritten by each rebuy-list reply.
        /// </summary>
        private bool filterUsable;
        private bool filterBuyable;
        private bool rebuySupplies;

        /// <summary>
        /// -1 means nothing is focused. Otherwise it is an index into whichever shown list belongs
        /// to the current tab (shownBuy, shownSell or shownRebuy), so it must be reset whenever
        /// that list or the tab changes.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// Kept at 1 or more by SetQuantity. The rebuy tab pins it to 1, and a multi-item sell
        /// ignores it.
        /// </summary>
        private int quantity = 1;
        /// <summary>
        /// Parallel to the active shown list: cells[i] is the cell for shown[i]. HighlightCells and
        /// the per-cell click closures depend on that ordering.
        /// </summary>
        private readonly List<GameObject> cells = new List<GameObject>();

        private RectTransform gridContent;
        private Image detailIconBack;    // 64×64 item-image backing (ITEM_IMAGE_BACK0), like the inventory detail pane
        private Image detailIcon;
        private Text detailName;
        private Text detailPrice;
        private Text detailTotal;
        private Text detailQtyText;
        private RanHudButton detailQtyBtn;
        private Text moneyLabel;
        private Text emptyLabel;

        private GameObject filterRowGo;
        private RanHudButton filterUsableBtn;
        private RanHudButton filterBuyableBtn;
        private Text filterUsableLabel;
        private Text filterBuyableLabel;

        // The right pane's bottom buttons, bottom-up: closeButton @ y-30,
        // auxButton @ y-62, actionButton @ y-106.
        // Both switch label/colour with the active tab.
        private RanHudButton closeButton;
        private RanHudButton auxButton;     // Buy: ดูข้อมูล · Sell: เลือกทั้งหมด / ล้างที่เลือก
        private Text auxLabel;
        private RanHudButton actionButton;  // Buy: ซื้อ · Sell: ขาย · Rebuy: ซื้อคืน
        private Text actionLabel;
        private Image actionFace;           // shared plate — swapped per mode

        // The − / + step row: each press steps by one, a long press
        // accelerates; the centre shows the amount and opens the numpad.
        private RanHudButton stepMinusBtn;
        private RanHudButton stepPlusBtn;
        /// <summary>
        /// The one running press-and-hold loop. StartStepHold stops any previous loop first, so two
        /// held buttons cannot step at once.
        /// </summary>
        private Coroutine stepHoldCoroutine;
        /// <summary>
        /// Created once in BuildContent and reused for every amount entry.
        /// </summary>
        private RanNumpadModal numpad;

        /// <summary>
        /// Builds the whole window once: the tab strip, the scroll grid with its empty label, the
        /// filter row, then the detail pane with icon, texts, step row, money line and buttons.
        /// After that it hooks the server and session events and paints the initial empty state.
        /// Rectangles are given in unscaled units as x, y-down-from-top, width, height.
        /// </summary>
        protected override void BuildContent()
        {
            float inner = Pad;
            // 8 × 50 + 7 × 4 = 428: eight cells and the seven gaps between them. This is the same
            // 8 as GridCols, written out as a literal.
            float gridW = 8f * CellSize + 7f * CellSpacing;
            float tabGap = 3f;
            // (428 − 4 × 3) / 5 = 83.2 per tab, so five tabs with four 3-unit gaps exactly span
            // the grid width.
            float tabCell = (gridW - 4f * tabGap) / (float)TotalTabs;

            // Five tabs: three NPC buy channels, sell, and rebuy.
            for (var i = 0; i < TotalTabs; i++)
            {
                // Copies the loop variable for the closure. Capturing i directly would make every
                // tab call SelectTab(5) after the loop ends.
                var index = i;
                // Only tab 0 gets a numbered placeholder here, and tabs 1 and 2 start as "-". The
                // PaintTabs call at the end of BuildContent replaces all three buy captions,
                // because tabNames are still null.
                var caption = i switch
                {
                    SellTabIndex => Tr.T("ขาย (Sell)"),
                    RebuyTabIndex => RebuyWord,
                    0 => Tr.T("สินค้า 1"),
                    _ => "-"
                };
                tabButtons[i] = MakeTabButton($"Tab{i}", caption,
                    new Vector4(inner + i * (tabCell + tabGap), 6f, tabCell, TabHeight),
                    out tabFaces[i], out tabLabels[i]);
                tabButtons[i].Pressed += () => SelectTab(index);
            }

            // gridTop = 6 + 24 + 6 = 36 and filterTop = 320 − 6 − 20 = 294, so gridH = 294 − 6 −
            // 36 = 252. That is about 4.6 rows of 54 (cell plus spacing) before the grid has to
            // scroll.
            float gridTop = 6f + TabHeight + 6f;            // below tabs
            float filterTop = ClientSize.y - 6f - FilterHeight;
            float gridH = filterTop - 6f - gridTop;          // above filter row

            // Scroll grid — RectMask2D + ScrollRect, GridLayoutGroup fills it.
            var gridRect = Place(Body, "Grid", new Vector4(inner, gridTop, gridW, gridH));
            // Clips cells that scroll outside the grid rectangle, which also acts as the
            // ScrollRect viewport.
            gridRect.gameObject.AddComponent<RectMask2D>();
            var content = new GameObject("GridContent", typeof(RectTransform));
            content.transform.SetParent(gridRect, false);
            gridContent = content.GetComponent<RectTransform>();
            // Anchored across the top with a top pivot, so the ContentSizeFitter grows the content
            // downward as rows are added. The ScrollRect then scrolls that height inside the
            // 252-unit viewport.
            gridContent.anchorMin = new Vector2(0f, 1f);
            gridContent.anchorMax = new Vector2(1f, 1f);
            gridContent.pivot = new Vector2(0.5f, 1f);
            gridContent.offsetMin = Vector2.zero;
            gridContent.offsetMax = Vector2.zero;
            var grid = content.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(CellSize, CellSize) * Scale;
            grid.spacing = new Vector2(CellSpacing, CellSpacing) * Scale;
            // A fixed column count puts cell i at row i / 8 and column i % 8 regardless of the
            // viewport width.
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = GridCols;
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = gridRect.gameObject.AddComponent<ScrollRect>();
            // Drag-to-scroll must not eat the grid tap that opens the pane.
            gridRect.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = gridContent;
            scroll.viewport = gridRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 28f;

            // Sits 45% of the way down the grid, over the cells. Each repopulate sets it to empty
            // whenever at least one cell is shown.
            emptyLabel = TextAt(Body, "Empty",
                new Vector4(inner, gridTop + gridH * 0.45f, gridW, 16f),
                string.Empty, align: TextAnchor.MiddleCenter,
                colour: new Color(1f, 1f, 1f, 0.6f));

            // Filter toggle row below the grid.
            filterRowGo = new GameObject("FilterRow", typeof(RectTransform));
            // Built as its own GameObject so SelectTab can hide both pills at once with SetActive
            // in the sell tab.
            filterRowGo.transform.SetParent(Body, false);
            var row = filterRowGo.GetComponent<RectTransform>();
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = new Vector2(0f, 1f);
            row.pivot = new Vector2(0f, 1f);
            // Anchored at the body's top-left. The y value is negated because anchoredPosition
            // grows upward, while this layout measures y downward.
            row.anchoredPosition = new Vector2(inner * Scale, -filterTop * Scale);
            row.sizeDelta = new Vector2(gridW * Scale, FilterHeight * Scale);

            // (428 − 4) / 2 = 212 per pill, with a 4-unit gap between the two.
            float halfW = (gridW - 4f) * 0.5f;
            filterUsableBtn = MakePillButton(filterRowGo.transform, "UsableToggle",
                Tr.T("สวมใส่ได้"),
                new Vector4(0f, 0f, halfW, FilterHeight),
                out filterUsableLabel);
            // The left pill has two jobs. In the rebuy tab it flips the server-side supplies
            // setting and sends it, and the grid is redrawn only when the server's rebuy list
            // comes back through OnRebuyList. In the other tabs it flips the local usable filter
            // and rebuilds the buy grid at once.
            filterUsableBtn.Pressed += () =>
            {
                if (IsRebuyMode)
                {
                    rebuySupplies = !rebuySupplies;
                    PaintFilterButtons();
                    WorldNet.Instance?.SendRebuySuppliesSet(rebuySupplies);
                }
                else
                {
                    filterUsable = !filterUsable;
                    PaintFilterButtons();
                    Repopulate();
                }
            };
            filterBuyableBtn = MakePillButton(filterRowGo.transform, "BuyableToggle",
                Tr.T("เงินพอซื้อ"),
                new Vector4(halfW + 4f, 0f, halfW, FilterHeight),
                out filterBuyableLabel);
            // Only the buy tabs reach this handler: PaintFilterButtons hides this pill in the
            // rebuy tab, and SelectTab hides the whole row in the sell tab.
            filterBuyableBtn.Pressed += () =>
            {
                filterBuyable = !filterBuyable;
                PaintFilterButtons();
                Repopulate();
            };
            PaintFilterButtons();

            // Detail pane (right).
            float paneX = inner + gridW + PaneGap;
            float paneW = ClientSize.x - paneX - inner;
            float paneH = ClientSize.y - Pad * 2;
            var pane = Place(Body, "DetailPane", new Vector4(paneX, Pad, paneW, paneH));
            var paneImg = pane.gameObject.AddComponent<Image>();
            Ep1Theme.SkinPlate(paneImg, Ep1Theme.Well, Scale);
            paneImg.color = Color.white;
            // The pane background takes no raycasts, so only its child buttons respond to taps.
            paneImg.raycastTarget = false;

            // Item display: the item-image backing (ITEM_IMAGE_BACK0) at the pane's
            // top-center, so a failed icon load leaves the tile visible.
            float iconW = 64f;
            // Centred horizontally: (256 − 64) / 2 = 96.
            var iconBox = Place(pane, "IconSlot",
                new Vector4((paneW - iconW) * 0.5f, 10f, iconW, iconW));
            detailIconBack = iconBox.gameObject.AddComponent<Image>();
            detailIconBack.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            detailIconBack.color = Color.white;
            detailIconBack.raycastTarget = true;
            var infoHit = iconBox.gameObject.AddComponent<RanHudButton>();    // the pane icon opens the item info
            infoHit.Id = "npcshop_detail_icon_btn";
            infoHit.Init(detailIconBack, null, null);
            infoHit.Pressed += OpenSelectedItemInfo;

            var artGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
            artGo.transform.SetParent(iconBox, false);
            var artRect = artGo.GetComponent<RectTransform>();
            artRect.anchorMin = Vector2.zero;
            artRect.anchorMax = Vector2.one;
            artRect.offsetMin = new Vector2(2f, 2f) * Scale;
            artRect.offsetMax = new Vector2(-2f, -2f) * Scale;
            detailIcon = artGo.GetComponent<Image>();
            detailIcon.preserveAspect = true;
            detailIcon.raycastTarget = false;
            // Stays hidden until RefreshDetail finds an icon for the focused item, so a failed
            // load leaves only the backing tile.
            detailIcon.enabled = false;

            // Name + price.
            detailName = TextAt(pane, "Name", new Vector4(6f, 78f, paneW - 12f, 15f),
                Tr.T("- เลือกไอเทม -"), align: TextAnchor.MiddleCenter);
            detailName.fontStyle = FontStyle.Bold;
            WrapInside(detailName, 2);
            detailPrice = TextAt(pane, "Price", new Vector4(6f, 110f, paneW - 12f, 14f),
                string.Empty, align: TextAnchor.MiddleCenter, colour: ColorGold);
            detailTotal = TextAt(pane, "Total", new Vector4(6f, 126f, paneW - 12f, 14f),
                string.Empty, align: TextAnchor.MiddleCenter, colour: new Color(0.9f, 0.9f, 0.9f));
            WrapInside(detailTotal, 1);

            // − / amount / + step controls.
            float stepGroupW = 136f;
            // (256 − 136) / 2 = 60. The minus button sits at 60, the amount at 98 (60 wide) and
            // the plus at 164, which gives 32 + 6 + 60 + 6 + 32 = 136.
            float stepGroupX = (paneW - stepGroupW) * 0.5f;
            stepMinusBtn = MakeMiniButton(pane, "Minus", "-",
                new Vector4(stepGroupX, 142f, 32f, 26f));
            // Pressed starts the repeat loop and Released ends it. StopStepHold is otherwise only
            // reached from StartStepHold and OnDestroy.
            stepMinusBtn.Pressed += () => StartStepHold(-1);
            stepMinusBtn.Released += StopStepHold;
            detailQtyBtn = MakeQtyButton(pane, "QtyBtn", "1",
                new Vector4(stepGroupX + 38f, 142f, 60f, 26f), out detailQtyText);
            // Tapping the amount opens the numpad instead of stepping the value.
            detailQtyBtn.Pressed += OpenQuantityNumpad;
            stepPlusBtn = MakeMiniButton(pane, "Plus", "+",
                new Vector4(stepGroupX + 104f, 142f, 32f, 26f));
            stepPlusBtn.Pressed += () => StartStepHold(+1);
            stepPlusBtn.Released += StopStepHold;

            // Wallet money line under the amount row.
            moneyLabel = TextAt(pane, "Money", new Vector4(6f, 178f, paneW - 12f, 16f),
                string.Empty, align: TextAnchor.MiddleCenter, colour: ColorGold);
            moneyLabel.fontStyle = FontStyle.Bold;

            // Bottom buttons, bottom-up — close @ pane bottom, info above it, action topmost.
            float btnW = paneW - 20f;
            // Placed from the pane bottom (paneH = 308): action at y 202 (36 tall), aux at 246 (26
            // tall), close at 278 (22 tall), each separated by an 8-unit gap.
            actionButton = MakeActionButton(pane, "ActionBtn", Tr.T("ซื้อ (Buy)"),
                new Vector4(10f, paneH - 106f, btnW, 36f), ColorBuyBtn, out actionLabel, out actionFace);
            actionButton.Pressed += HandleActionButton;
            auxButton = MakeActionButton(pane, "AuxBtn", Tr.T("ดูข้อมูล"),
                new Vector4(10f, paneH - 62f, btnW, 26f), new Color(0.18f, 0.25f, 0.35f, 1f), out auxLabel);
            auxButton.Pressed += HandleAuxButton;
            closeButton = MakeActionButton(pane, "CloseBtn", Tr.T("ปิด (Close)"),
                new Vector4(10f, paneH - 30f, btnW, 22f), new Color(0.2f, 0.22f, 0.26f, 1f), out _);
            // Close only hides the window. The stock, rebuy list and selection stay as they are
            // until the next OpenFor or SelectTab.
            closeButton.Pressed += Hide;

            // Decimal-pad amount entry.
            BuildNumpadModal();

            // Server events are hooked once here. The window receives stock and rebuy lists only
            // through these two handlers.
            if (WorldNet.Instance != null)
            {
                WorldNet.Instance.NpcShopStockReceived += OnStock;
                WorldNet.Instance.RebuyListReceived += OnRebuyList;
            }
            // These are static session events. OnDestroy must remove them, or the session would
            // keep calling into a destroyed window.
            GameSession.MoneyChanged += RefreshMoney;
            GameSession.ItemsChanged += OnBagItemsChanged;
            // Paints the empty detail pane and placeholder tab captions before any stock has
            // arrived.
            RefreshDetail();
            PaintTabs();
        }

        /// <summary>
        /// Builds a tab as a sliced plate with a bold label. pixelsPerUnitMultiplier = 1 / Scale
        /// makes the slice borders scale with the UI: at Scale 2 the multiplier is 0.5, so the
        /// borders draw twice as thick. The Max with 0.01 avoids dividing by zero.
        /// </summary>
        private RanHudButton MakeTabButton(string name, string caption, Vector4 win,
                                           out Image face, out Text label)
        {
            var tabGo = Place(Body, name, win);
            face = tabGo.gameObject.AddComponent<Image>();
            face.sprite = RanHudSkin.RectButton;
            face.type = Image.Type.Sliced;
            face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            face.color = ColorTabInactive;
            face.raycastTarget = true;
            label = TextAt(tabGo, "Label", new Vector4(0f, 0f, win.z, win.w),
                caption, align: TextAnchor.MiddleCenter, colour: Color.white);
            // 11 × Scale rounded, but never below MinFont.
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            label.fontStyle = FontStyle.Bold;
            var btn = tabGo.gameObject.AddComponent<RanHudButton>();
            // The Id comes from the object name, for example "npcshop_tab3" for the sell tab.
            btn.Id = $"npcshop_{name.ToLowerInvariant()}";
            btn.Init(face, null, null);
            Ep1Theme.MarkTab(tabGo.gameObject);
            RanBronzeFace.Attach(face);
            return btn;
        }

        /// <summary>
        /// Variant without the face output, used by the aux and close buttons, whose plate colour
        /// never changes after build.
        /// </summary>
        private RanHudButton MakeActionButton(RectTransform parent, string name, string caption,
                                              Vector4 win, Color bgColor, out Text label)
        {
            var btnGo = Place(parent, name, win);
            var face = btnGo.gameObject.AddComponent<Image>();
            face.sprite = RanHudSkin.RectButton;
            face.type = Image.Type.Sliced;
            face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            face.color = bgColor;
            face.raycastTarget = true;
            label = TextAt(btnGo, "Label", new Vector4(0f, 0f, win.z, win.w),
                caption, align: TextAnchor.MiddleCenter, colour: Color.white);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            label.fontStyle = FontStyle.Bold;
            var btn = btnGo.gameObject.AddComponent<RanHudButton>();
            btn.Id = $"npcshop_{name.ToLowerInvariant()}";
            btn.Init(face, null, null);
            RanBronzeFace.Attach(face);
            return btn;
        }

        /// <summary>Overload that exposes the face Image so SelectTab can swap colour per mode.</summary>
        private RanHudButton MakeActionButton(RectTransform parent, string name, string caption,
                                              Vector4 win, Color bgColor, out Text label, out Image face)
        {
            // Same construction as the overload above, but it also hands back the face so the
            // action plate can be recoloured per tab.
            var btnGo = Place(parent, name, win);
            face = btnGo.gameObject.AddComponent<Image>();
            face.sprite = RanHudSkin.RectButton;
            face.type = Image.Type.Sliced;
            face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            face.color = bgColor;
            face.raycastTarget = true;
            label = TextAt(btnGo, "Label", new Vector4(0f, 0f, win.z, win.w),
                caption, align: TextAnchor.MiddleCenter, colour: Color.white);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            label.fontStyle = FontStyle.Bold;
            var btn = btnGo.gameObject.AddComponent<RanHudButton>();
            btn.Id = $"npcshop_{name.ToLowerInvariant()}";
            btn.Init(face, null, null);
            RanBronzeFace.Attach(face);
            return btn;
        }

        /// <summary>
        /// The small step buttons use the row-plate skin instead of a colour tint, and they get no
        /// bronze face. The Id prefix is npcshop_mini_.
        /// </summary>
        private RanHudButton MakeMiniButton(RectTransform parent, string name,
                                            string caption, Vector4 win)
        {
            var btnGo = Place(parent, name, win);
            var img = btnGo.gameObject.AddComponent<Image>();
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            Ep1Theme.SkinPlate(img, Ep1Theme.RowPlate, Scale);
            img.color = Color.white;
            img.raycastTarget = true;
            var text = TextAt(btnGo, "Label", new Vector4(0f, 0f, win.z, win.w),
                caption, align: TextAnchor.MiddleCenter, colour: Color.white);
            text.fontStyle = FontStyle.Bold;
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            var btn = btnGo.gameObject.AddComponent<RanHudButton>();
            btn.Id = $"npcshop_mini_{name.ToLowerInvariant()}";
            btn.Init(img, null, null);
            return btn;
        }

        /// <summary>
        /// The amount button is skinned as a well. Its label is returned so RefreshDetail can write
        /// the current amount into it.
        /// </summary>
        private RanHudButton MakeQtyButton(RectTransform parent, string name,
                                           string caption, Vector4 win, out Text label)
        {
            var btnGo = Place(parent, name, win);
            var img = btnGo.gameObject.AddComponent<Image>();
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            Ep1Theme.SkinPlate(img, Ep1Theme.Well, Scale);
            img.color = Color.white;
            img.raycastTarget = true;
            label = TextAt(btnGo, "Label", new Vector4(0f, 0f, win.z, win.w),
                caption, align: TextAnchor.MiddleCenter, colour: Color.white);
            label.fontStyle = FontStyle.Bold;
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            var btn = btnGo.gameObject.AddComponent<RanHudButton>();
            btn.Id = $"npcshop_qty_{name.ToLowerInvariant()}";
            btn.Init(img, null, null);
            return btn;
        }

        /// <summary>
        /// Builds a pill by hand because its parent is the filter row's plain Transform. The win
        /// rectangle is relative to the row's top-left and is multiplied by Scale here.
        /// </summary>
        private RanHudButton MakePillButton(Transform parent, string name, string caption,
                                            Vector4 win, out Text label)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(win.x * Scale, -win.y * Scale);
            rect.sizeDelta = new Vector2(win.z * Scale, win.w * Scale);
            var img = go.AddComponent<Image>();
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            img.color = Ep1Theme.A(Ep1Theme.Raised, 0.90f);
            img.raycastTarget = true;
            label = TextAt(rect, "Label", new Vector4(0f, 0f, win.z, win.w),
                caption, align: TextAnchor.MiddleCenter, colour: Color.white);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            var btn = go.AddComponent<RanHudButton>();
            btn.Id = $"npcshop_pill_{name.ToLowerInvariant()}";
            btn.Init(img, null, null);
            RanBronzeFace.Attach(img);
            return btn;
        }

        /// <summary>
        /// In the rebuy tab, the left pill shows the server's supplies setting and the right pill
        /// is hidden. Otherwise both local filters are shown with an [x] or [  ] prefix, and the
        /// right pill is shown again after leaving the rebuy tab. The null checks let it run
        /// harmlessly before the pills exist.
        /// </summary>
        private void PaintFilterButtons()
        {
            if (IsRebuyMode)
            {
                if (filterUsableLabel != null)
                    filterUsableLabel.text = (rebuySupplies ? "[x] " : "[  ] ") +
                        RanGameText.Get("DIALOGUE_WINDOW_REBUY_SUPPLES");
                if (filterBuyableBtn != null) filterBuyableBtn.gameObject.SetActive(false);
            }
            else
            {
                if (filterBuyableBtn != null) filterBuyableBtn.gameObject.SetActive(true);
                if (filterUsableLabel != null)
                    filterUsableLabel.text = (filterUsable ? "[x] " : "[  ] ") + Tr.T("สวมใส่ได้ (Usable)");
                if (filterBuyableLabel != null)
                    filterBuyableLabel.text = (filterBuyable ? "[x] " : "[  ] ") + Tr.T("เงินพอซื้อ (Afford)");
            }
        }

        /// <summary>Entry point for every caller that opens the shop for an NPC.</summary>
        public void OpenFor(int npcGaeaId)
        {
            // Resets the per-NPC state before Show and SelectTab, so the first paint shows
            // placeholder headers and no stock instead of the previous NPC's data. SelectTab(0)
            // already requests channel 0, so the loop below asks for channel 0 a second time.
            gaeaId = npcGaeaId;
            // Null names make PaintTabs show a numbered placeholder until each channel's reply
            // supplies its sale-type label.
            for (var c = 0; c < BuyChannelCount; c++) tabNames[c] = null;
            lastStock.Clear();
            selectedSellIndices.Clear();
            Show();
            SelectTab(0);
            // Pull every channel's header + stock on window open; the sale label
            // arrives per channel with its stock response.
            for (var c = 0; c < BuyChannelCount; c++)
                WorldNet.Instance?.SendNpcShopRequest(gaeaId, c);
            // The rebuy list is requested once per open and kept in shownRebuy. Switching to the
            // rebuy tab later redraws from that copy without a new request.
            WorldNet.Instance?.SendRebuyListReq(gaeaId);
        }

        /// <summary>
        /// Resets focus, quantity and sell checks, swaps the aux and action captions and the action
        /// plate colour for the new mode, and rebuilds the grid. A buy tab re-requests its channel
        /// but repopulates right away from lastStock, which holds whatever channel last arrived for
        /// the visible tab until OnStock replaces it.
        /// </summary>
        private void SelectTab(int index)
        {
            currentTab = index;
            selected = -1;
            quantity = 1;
            selectedSellIndices.Clear();
            
            if (IsSellMode)
            {
                // The sell tab has no filters, so the whole row is hidden.
                if (filterRowGo != null) filterRowGo.SetActive(false);
                if (auxLabel != null) auxLabel.text = Tr.T("เลือกทั้งหมด");
                if (actionLabel != null) actionLabel.text = Tr.T("ขาย (Sell)");
                if (actionFace != null) actionFace.color = ColorSellBtn;
                RepopulateSellGrid();
            }
            else if (IsRebuyMode)
            {
                if (filterRowGo != null) filterRowGo.SetActive(true);
                PaintFilterButtons();
                if (auxLabel != null) auxLabel.text = Tr.T("ดูข้อมูล");
                if (actionLabel != null) actionLabel.text = RebuyWord;
                if (actionFace != null) actionFace.color = ColorTabActiveRebuy;
                RepopulateRebuyGrid();
            }
            else
            {
                if (filterRowGo != null) filterRowGo.SetActive(true);
                PaintFilterButtons();
                if (auxLabel != null) auxLabel.text = Tr.T("ดูข้อมูล");
                if (actionLabel != null) actionLabel.text = Tr.T("ซื้อ (Buy)");
                if (actionFace != null) actionFace.color = ColorBuyBtn;
                WorldNet.Instance?.SendNpcShopRequest(gaeaId, currentTab);  // a channel is reloaded on tab switch
                Repopulate();
            }
            PaintTabs();
        }

        /// <summary>
        /// Recomputes every tab caption and colour from currentTab and tabNames. For a buy tab, a
        /// null name gives the numbered placeholder (tab 1 shows number 2), an empty name gives
        /// "-", and any other value is the server label. The active tab gets copper and light text,
        /// and the others get the inactive plate and muted text.
        /// </summary>
        private void PaintTabs()
        {
            for (var i = 0; i < TotalTabs; i++)
            {
                // Skips tabs whose parts are not built yet, so the method is safe to call early.
                if (tabLabels[i] == null || tabFaces[i] == null) continue;
                if (i == SellTabIndex)
                {
                    tabLabels[i].text = Tr.T("ขาย (Sell)");
                    bool isSell = currentTab == SellTabIndex;
                    tabFaces[i].color = isSell ? ColorTabActiveSell : ColorTabInactive;
                    tabLabels[i].color = isSell ? Ep1Theme.Light : Ep1Theme.Muted;
                }
                else if (i == RebuyTabIndex)
                {
                    tabLabels[i].text = RebuyWord;
                    bool isRebuy = currentTab == RebuyTabIndex;
                    tabFaces[i].color = isRebuy ? ColorTabActiveRebuy : ColorTabInactive;
                    tabLabels[i].color = isRebuy ? Ep1Theme.Light : Ep1Theme.Muted;
                }
                else
                {
                    string sellType = tabNames[i];
                    tabLabels[i].text = string.IsNullOrEmpty(sellType)
                        ? (sellType == null ? Tr.F("สินค้า {0}", i + 1) : "-")
                        : sellType;
                    bool isActive = currentTab == i;
                    tabFaces[i].color = isActive ? ColorTabActiveBuy : ColorTabInactive;
                    tabLabels[i].color = isActive ? Ep1Theme.Light : Ep1Theme.Muted;
                }
            }
        }

        /// <summary>
        /// Records the channel header for every reply, even for channels not on screen, so all
        /// three headers fill in as the replies arrive. An empty sale type falls back to the
        /// numbered placeholder. Items are kept only when the reply is for the visible buy tab. For
        /// example, a channel 2 reply that arrives while the sell tab is open updates the header
        /// and drops its items.
        /// </summary>
        private void OnStock(int forChannel, string saleType, List<WorldNet.NpcShopItem> items)
        {
            // Ignores replies while the window is closed, so a late answer cannot rebuild a hidden
            // grid.
            if (!IsOpen) return;
            if (forChannel >= 0 && forChannel < BuyChannelCount)
                tabNames[forChannel] = string.IsNullOrEmpty(saleType) ? Tr.F("สินค้า {0}", forChannel + 1) : saleType;
            PaintTabs();
            if (forChannel != currentTab || IsSellMode || IsRebuyMode) return;
            lastStock = items;
            // The new stock can differ in length and order, so an old focused index would point at
            // the wrong item. Focus and quantity start over.
            selected = -1;
            quantity = 1;
            Repopulate();
        }

        /// <summary>
        /// Stores the list and the supplies flag even while the window is closed, so the rebuy tab
        /// can draw later without asking again. The grid is rebuilt only when the rebuy tab is the
        /// visible one.
        /// </summary>
        private void OnRebuyList(bool includeSupplies, List<WorldNet.RebuyItem> items)
        {
            rebuySupplies = includeSupplies;
            shownRebuy.Clear();
            shownRebuy.AddRange(items);
            if (!IsOpen) return;
            PaintFilterButtons();
            if (IsRebuyMode)
            {
                selected = -1;
                quantity = 1;
                RepopulateRebuyGrid();
            }
        }

        /// <summary>
        /// The sell and rebuy tabs delegate to their own builders. For a buy tab, it destroys the
        /// old cells, runs each stock item through both filters while counting the ones it hides,
        /// and builds one cell per survivor. For example, with 10 items in stock and the usable
        /// filter hiding all 10, the empty label reports 10 hidden instead of saying the channel
        /// sells nothing.
        /// </summary>
        private void Repopulate()
        {
            if (IsSellMode) { RepopulateSellGrid(); return; }
            if (IsRebuyMode) { RepopulateRebuyGrid(); return; }

            // Unity destroys the objects at the end of the frame, but the list is cleared now, so
            // new cells number from 0.
            foreach (var cell in cells) Destroy(cell);
            cells.Clear();
            shownBuy.Clear();

            int hidden = 0;
            foreach (var it in lastStock)
            {
                // def can be null for an item missing from the table. IsUsable keeps such items
                // visible.
                var def = RanItemTable.Get(it.MainId, it.SubId);
                if (filterUsable && !IsUsable(def)) { hidden++; continue; }
                if (filterBuyable && !IsBuyable(it)) { hidden++; continue; }
                shownBuy.Add(it);
            }

            for (var i = 0; i < shownBuy.Count; i++)
                cells.Add(BuildBuyCell(i, shownBuy[i]));
            emptyLabel.text = shownBuy.Count > 0
                ? string.Empty
                : hidden > 0
                    ? Tr.F("ซ่อน {0} ชิ้นจากตัวกรอง", hidden)
                    : Tr.T("ไม่มีสินค้าจำหน่ายในหมวดนี้");

            // Repaints the pane for the current selected index, which now points into the rebuilt
            // shownBuy.
            RefreshDetail();
        }

        /// <summary>
        /// Layers one buy cell: the backing tile, the item art inset by 2 units, an optional
        /// skill-book corner icon, an exchange mark, an optional grade badge, and finally a button
        /// on the backing tile. The cell's index is captured by the click closure, so a tap focuses
        /// exactly shownBuy[index].
        /// </summary>
        private GameObject BuildBuyCell(int index, WorldNet.NpcShopItem it)
        {
            var def = RanItemTable.Get(it.MainId, it.SubId);
            var cellGo = new GameObject($"BuyCell_{index}", typeof(RectTransform));
            cellGo.transform.SetParent(gridContent, false);
            var back = cellGo.AddComponent<Image>();
            back.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0"); // item-image backing: shows the tile even when the icon fails to load
            // Must use the same highlight colour as the buy branch of HighlightCells, which
            // recolours cells later without rebuilding them.
            back.color = index == selected ? new Color(1f, 0.85f, 0.3f, 0.45f) : ColorSlotBack;
            back.raycastTarget = true;

            var artGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
            artGo.transform.SetParent(cellGo.transform, false);
            var artRect = artGo.GetComponent<RectTransform>();
            artRect.anchorMin = Vector2.zero;
            artRect.anchorMax = Vector2.one;
            artRect.offsetMin = new Vector2(2f, 2f) * Scale;
            artRect.offsetMax = new Vector2(-2f, -2f) * Scale;
            var img = artGo.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            // Without an icon, the art image is switched off so only the backing tile shows.
            if (def?.Icon != null) { img.sprite = def.Icon; }
            else { img.enabled = false; }

            // Skill books show the taught skill's icon in the lower-right corner.
            if (def != null && def.IsSkillBook)
            {
                var skillIcon = RanSkillTable.Get(def.SkillBookMid, def.SkillBookSid)?.Icon;
                if (skillIcon != null)
                {
                    var edgeGo = new GameObject("SkillEdge", typeof(RectTransform), typeof(Image));
                    edgeGo.transform.SetParent(cellGo.transform, false);
                    var edgeRect = edgeGo.GetComponent<RectTransform>();
                    // Anchors x 0.4 to 1 and y 0 to 0.6 place a dark 85%-alpha box over the
                    // lower-right 60% of the cell, and the taught skill's icon is inset 1.5 units
                    // inside it.
                    edgeRect.anchorMin = new Vector2(0.4f, 0f);
                    edgeRect.anchorMax = new Vector2(1f, 0.6f);
                    edgeRect.offsetMin = new Vector2(0f, 2f) * Scale;
                    edgeRect.offsetMax = new Vector2(-2f, 0f) * Scale;
                    var edgeImg = edgeGo.GetComponent<Image>();
                    edgeImg.color = new Color(0f, 0f, 0f, 0.85f);
                    edgeImg.raycastTarget = false;

                    var skillArtGo = new GameObject("SkillArt", typeof(RectTransform), typeof(Image));
                    skillArtGo.transform.SetParent(edgeGo.transform, false);
                    var skillArtRect = skillArtGo.GetComponent<RectTransform>();
                    skillArtRect.anchorMin = Vector2.zero;
                    skillArtRect.anchorMax = Vector2.one;
                    skillArtRect.offsetMin = new Vector2(1.5f, 1.5f) * Scale;
                    skillArtRect.offsetMax = new Vector2(-1.5f, -1.5f) * Scale;
                    var skillImg = skillArtGo.GetComponent<Image>();
                    skillImg.sprite = skillIcon;
                    skillImg.preserveAspect = true;
                    skillImg.raycastTarget = false;
                }
            }

            // Trade mark "แลก" for exchange goods.
            // Red text = the player's materials do not cover even ×1.
            if (it.IsExchange)
            {
                // Green when the bag already holds every material for one exchange, red otherwise.
                // The colour is fixed when the cell is built, so it changes only after the grid is
                // rebuilt.
                var mark = TextAt(cellGo.GetComponent<RectTransform>(), "Ex",
                    new Vector4(1f, 1f, 48f, 12f), Tr.Pick("แลก", "Trade"), align: TextAnchor.UpperLeft,
                    colour: HasNeeds(it, 1) ? ColorGreen : ColorRed);
                mark.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
                mark.fontStyle = FontStyle.Bold;
            }

            // Shop grade badge — top-right, like the bag's +N.
            int grade = RanItemTable.ShopBirthGrade(def);
            // The badge shows only for a positive grade. The detail pane adds the same grade to
            // the item name in RefreshDetail.
            if (grade > 0)
            {
                var badge = TextAt(cellGo.GetComponent<RectTransform>(), "Grade",
                    new Vector4(2f, 1f, 46f, 14f), $"+{grade}", align: TextAnchor.UpperRight,
                    colour: new Color(0.55f, 0.95f, 1f));
                badge.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
                badge.fontStyle = FontStyle.Bold;
                var shadow = badge.gameObject.AddComponent<Outline>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
                shadow.effectDistance = new Vector2(1f, -1f);
            }

            var pick = cellGo.AddComponent<RanHudButton>();
            pick.Id = $"npcshop_buy_pick_{it.MainId}_{it.SubId}";
            pick.Init(back, null, null);
            // Focuses the tapped cell and recolours the grid in place without rebuilding it. The
            // quantity carries over from the previous selection.
            pick.Pressed += () =>
            {
                selected = index;
                HighlightCells();
                RefreshDetail();
            };
            return cellGo;
        }

        /// <summary>
        /// Rebuilds the rebuy grid from the cached shownRebuy without filtering. It does not reset
        /// selected; callers that change the list do that first, and HighlightCells then reapplies
        /// the current focus.
        /// </summary>
        public void RepopulateRebuyGrid()
        {
            foreach (var cell in cells) Destroy(cell);
            cells.Clear();

            for (var i = 0; i < shownRebuy.Count; i++)
                cells.Add(BuildRebuyCell(i, shownRebuy[i]));

            emptyLabel.text = shownRebuy.Count > 0
                ? string.Empty
                : Tr.T("ยังไม่มีไอเทมที่ขายให้ร้านนี้");

            HighlightCells();
            RefreshDetail();
        }

        /// <summary>
        /// One rebuy cell: the backing tile, the item art, a stack count when above 1, a compact
        /// price badge, and a button where a tap focuses the cell and a long press also opens the
        /// item info.
        /// </summary>
        private GameObject BuildRebuyCell(int index, WorldNet.RebuyItem entry)
        {
            var it = entry.Item;
            var def = RanItemTable.Get(it.MainId, it.SubId);

            var cellGo = new GameObject($"RebuyCell_{index}", typeof(RectTransform));
            cellGo.transform.SetParent(gridContent, false);
            var back = cellGo.AddComponent<Image>();
            back.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0"); // item-image backing
            back.color = index == selected ? new Color(0.75f, 0.55f, 1f, 0.45f) : ColorSlotBack;
            back.raycastTarget = true;

            var artGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
            artGo.transform.SetParent(cellGo.transform, false);
            var artRect = artGo.GetComponent<RectTransform>();
            artRect.anchorMin = Vector2.zero;
            artRect.anchorMax = Vector2.one;
            artRect.offsetMin = new Vector2(2f, 2f) * Scale;
            artRect.offsetMax = new Vector2(-2f, -2f) * Scale;
            var img = artGo.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            if (def?.Icon != null) { img.sprite = def.Icon; }
            else { img.enabled = false; }

            // The count is drawn at the bottom-right (y 36 in a 48-unit box) only for stacks
            // larger than one.
            if (it.Count > 1)
            {
                var count = TextAt(cellGo.GetComponent<RectTransform>(), "Count",
                    new Vector4(0f, 36f, 48f, 12f), it.Count.ToString(),
                    align: TextAnchor.LowerRight, colour: ColorGold);
                count.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
                count.fontStyle = FontStyle.Bold;
            }
            // Prices of 1000 and above are shortened by integer division: 2500 shows as "2k" and
            // 999 stays "999". The badge turns red when current money is below the price at build
            // time.
            string priceStr = entry.Price >= 1000L ? (entry.Price / 1000L) + "k" : entry.Price.ToString();
            var priceBadge = TextAt(cellGo.GetComponent<RectTransform>(), "Price",
                new Vector4(1f, 1f, 48f, 12f), priceStr,
                align: TextAnchor.UpperLeft,
                colour: GameSession.Money >= entry.Price ? ColorGold : ColorRed);
            priceBadge.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
            priceBadge.fontStyle = FontStyle.Bold;

            var pick = cellGo.AddComponent<RanHudButton>();
            pick.Id = $"npcshop_rebuy_pick_{index}";
            pick.Init(back, null, null);
            // Half a second of holding counts as a long press. A plain tap focuses the entry and
            // resets the quantity to 1, because a rebuy always takes the whole entry.
            pick.LongPressSeconds = 0.5f;
            pick.Pressed += () => { selected = index; quantity = 1; HighlightCells(); RefreshDetail(); };
            pick.LongPressed += () =>
            {
                selected = index;
                HighlightCells();
                RefreshDetail();
                OpenSelectedItemInfo();
            };
            return cellGo;
        }

        // ── exchange-sales (exchangeable items) ─────────────────────────────
        // Exchange goods: "buy" spends materials, not gold.
        private static long HaveCount(int mid, int sid)
        {
            // Adds up every bag stack with the same ids, so split stacks count together: stacks of
            // 5 and 3 give 8.
            long total = 0;
            foreach (var o in GameSession.Bag)
                if (o.MainId == mid && o.SubId == sid) total += o.Count;
            return total;
        }

        /// <summary>Client-side trade gate: enough of EVERY material.</summary>
        private static bool HasNeeds(WorldNet.NpcShopItem it, int buyNum)
        {
            // Items that are not exchange goods always pass. Exchange goods of a type other than
            // 1, or with no needs list, fail here and are left to the server. Material entries are
            // merged by id before checking, so one material listed twice at 2 each, with buyNum 3,
            // needs 12 in the bag. The multiply is done in long to avoid int overflow.
            if (!it.IsExchange) return true;
            if (it.ExType != 1 || it.Needs == null) return false;   // other-resource costs: server-side check
            var need = new Dictionary<(int, int), long>();
            foreach (var n in it.Needs)
            {
                var k = (n.MainId, n.SubId);
                need[k] = (need.TryGetValue(k, out var e) ? e : 0L) + (long)n.Count * buyNum;
            }
            foreach (var kv in need)
                if (HaveCount(kv.Key.Item1, kv.Key.Item2) < kv.Value) return false;
            return true;
        }

        private static string NeedsLine(WorldNet.NpcShopItem it, int buyNum)
        {
            // Builds a rich-text cost line. Point costs (ExType 2 and 3) are always shown in red
            // with no bag check. Item costs are gold when HaveCount covers count × buyNum and red
            // otherwise. N0 adds thousands separators, so 1200 shows as "1,200".
            if (it.Needs == null || it.Needs.Length == 0) return Tr.T("ต้องใช้: -");
            var sb = new StringBuilder(Tr.T("ต้องใช้: "));
            for (var i = 0; i < it.Needs.Length; i++)
            {
                var n = it.Needs[i];
                if (i > 0) sb.Append(", ");
                if (it.ExType == 2) { sb.Append($"<color=#FF6B6B>{Tr.T("พอยต์")} {n.Count * buyNum:N0}</color>"); continue; }
                if (it.ExType == 3) { sb.Append($"<color=#FF6B6B>Living Point {n.Count * buyNum:N0}</color>"); continue; }
                var nd = RanItemTable.Get(n.MainId, n.SubId);
                // Materials missing from the item table are shown by their raw id pair.
                string nm = nd != null ? nd.Name : $"({n.MainId},{n.SubId})";
                long needC = (long)n.Count * buyNum;
                bool enough = HaveCount(n.MainId, n.SubId) >= needC;
                sb.Append($"<color=#{(enough ? "FFD700" : "FF6B6B")}>{nm} x{needC:N0}</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the sell list from the live bag, skipping empty stacks, and clears every
        /// selection because shownSell indices change with the bag. It is also called after a sale
        /// and on every bag change, so any checks in progress are lost when the bag changes.
        /// </summary>
        public void RepopulateSellGrid()
        {
            foreach (var cell in cells) Destroy(cell);
            cells.Clear();
            shownSell.Clear();
            selectedSellIndices.Clear();
            selected = -1;
            quantity = 1;

            var bag = GameSession.Bag;
            if (bag != null)
                foreach (var owned in bag)
                    if (owned.Count > 0) shownSell.Add(owned);

            for (var i = 0; i < shownSell.Count; i++)
                cells.Add(BuildSellCell(i, shownSell[i]));
            emptyLabel.text = shownSell.Count > 0 ? string.Empty : Tr.T("ไม่มีไอเทมในกระเป๋าที่ขายได้");
            HighlightCells();
            RefreshDetail();
        }

        /// <summary>
        /// Shows every bag stack, including unsellable ones. Those are drawn darkened and
        /// grey-tinted, and a tap shows a notice instead of toggling the check.
        /// </summary>
        private GameObject BuildSellCell(int index, GameSession.OwnedItem owned)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            var cellGo = new GameObject($"SellCell_{index}", typeof(RectTransform));
            cellGo.transform.SetParent(gridContent, false);
            // This is only called from RepopulateSellGrid, which empties the set first, so cells
            // start unchecked. HighlightCells updates them as they are toggled.
            bool isChecked = selectedSellIndices.Contains(index);
            bool sellable = def != null && def.CanSell;
            var back = cellGo.AddComponent<Image>();
            back.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            back.color = !sellable
                ? new Color(0.10f, 0.10f, 0.11f, 0.9f)
                : (isChecked ? new Color(0.25f, 0.85f, 0.45f, 0.45f) : ColorSlotBack); // dark shade when unsellable
            back.raycastTarget = true;

            var artGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
            artGo.transform.SetParent(cellGo.transform, false);
            var artRect = artGo.GetComponent<RectTransform>();
            artRect.anchorMin = Vector2.zero;
            artRect.anchorMax = Vector2.one;
            artRect.offsetMin = new Vector2(2f, 2f) * Scale;
            artRect.offsetMax = new Vector2(-2f, -2f) * Scale;
            var img = artGo.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            if (def?.Icon != null) { img.sprite = def.Icon; }
            else { img.enabled = false; }
            if (!sellable) img.color = new Color(0.32f, 0.32f, 0.34f, 0.85f);

            if (owned.Count > 1)
            {
                var count = TextAt(cellGo.GetComponent<RectTransform>(), "Count",
                    new Vector4(0f, 36f, 48f, 12f), owned.Count.ToString(),
                    align: TextAnchor.LowerRight, colour: ColorGold);
                count.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
                count.fontStyle = FontStyle.Bold;
            }

            // Upgrade "+N" badge.
            int grade = RanItemCustom.DisplayGrade(owned);
            if (grade > 0)
            {
                var badge = TextAt(cellGo.GetComponent<RectTransform>(), "Grade",  // top-right
                    new Vector4(2f, 1f, 46f, 14f), $"+{grade}", align: TextAnchor.UpperRight, colour: new Color(0.55f, 0.95f, 1f));
                badge.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
                badge.fontStyle = FontStyle.Bold;
                var shadow = badge.gameObject.AddComponent<Outline>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
                shadow.effectDistance = new Vector2(1f, -1f);
            }

            // HighlightCells finds this child by the name "CheckMark" to toggle the tick, so the
            // name must stay in sync.
            var check = TextAt(cellGo.GetComponent<RectTransform>(),
                "CheckMark",
                new Vector4(2f, 2f, 14f, 14f), isChecked ? "✓" : "",
                align: TextAnchor.UpperLeft, colour: ColorGreen);
            check.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            check.fontStyle = FontStyle.Bold;

            var pick = cellGo.AddComponent<RanHudButton>();
            pick.Id = $"npcshop_sell_pick_{owned.MainId}_{owned.SubId}";
            pick.Init(back, null, null);
            pick.Pressed += () =>
            {
                if (!sellable)
                {
                    RanHudMobile.Instance?.ShowNotice(
                        Tr.F("{0} ขายให้ร้านไม่ได้", def != null ? def.Name : Tr.T("ไอเทมนี้")));
                    return;
                }
                ToggleSellSelection(index);
            };
            return cellGo;
        }

        /// <summary>
        /// Checking a stack makes it the focused one and sets the quantity to its full count, for
        /// example 20 for a stack of 20. Unchecking the focused stack moves focus to the remaining
        /// one only when exactly one is left, and otherwise clears it. For example, with A and B
        /// checked, unchecking B focuses A with A's full count.
        /// </summary>
        private void ToggleSellSelection(int index)
        {
            if (selectedSellIndices.Contains(index))
            {
                selectedSellIndices.Remove(index);
                if (selected == index)
                {
                    selected = selectedSellIndices.Count == 1 ? GetFirstSelectedSellIndex() : -1;
                    quantity = (selected >= 0 && selected < shownSell.Count) ? shownSell[selected].Count : 1;
                }
            }
            else
            {
                selectedSellIndices.Add(index);
                selected = index;
                quantity = (selected >= 0 && selected < shownSell.Count) ? shownSell[selected].Count : 1;
            }
            HighlightCells();
            RefreshDetail();
        }

        /// <summary>
        /// Returns the first element in HashSet enumeration order, which is unspecified. It is only
        /// a definite choice when the set holds one index, and -1 when it is empty.
        /// </summary>
        private int GetFirstSelectedSellIndex()
        {
            foreach (int idx in selectedSellIndices) return idx;
            return -1;
        }

        /// <summary>
        /// Recolours the existing cells in place instead of rebuilding them. Each branch must use
        /// the same colours as the matching Build*Cell method, or a cell would change shade on its
        /// first highlight. In the sell tab it also updates each tick mark.
        /// </summary>
        private void HighlightCells()
        {
            if (IsRebuyMode)
            {
                for (var i = 0; i < cells.Count; i++)
                {
                    if (cells[i] == null) continue;
                    var back = cells[i].GetComponent<Image>();
                    if (back != null) back.color = i == selected ? new Color(0.75f, 0.55f, 1f, 0.45f) : ColorSlotBack;
                }
            }
            else if (IsSellMode)
            {
                for (var i = 0; i < cells.Count; i++)
                {
                    if (cells[i] == null) continue;
                    var back = cells[i].GetComponent<Image>();
                    bool isChecked = selectedSellIndices.Contains(i);

                    // Guards against a cell without a matching shownSell entry. Such a cell is
                    // treated as unsellable.
                    var owned = i < shownSell.Count ? shownSell[i] : default;
                    var def = i < shownSell.Count ? RanItemTable.Get(owned.MainId, owned.SubId) : null;
                    bool sellable = def != null && def.CanSell;

                    if (back != null)
                        back.color = !sellable ? new Color(0.10f, 0.10f, 0.11f, 0.9f) : (isChecked ? new Color(0.25f, 0.85f, 0.45f, 0.45f) : ColorSlotBack);

                    var checkTransform = cells[i].transform.Find("CheckMark");
                    if (checkTransform != null)
                    {
                        var checkTxt = checkTransform.GetComponent<Text>();
                        if (checkTxt != null) checkTxt.text = isChecked ? "✓" : "";
                    }
                }
            }
            else
            {
                for (var i = 0; i < cells.Count; i++)
                {
                    if (cells[i] == null) continue;
                    var back = cells[i].GetComponent<Image>();
                    if (back != null) back.color = i == selected ? new Color(1f, 0.85f, 0.3f, 0.45f) : ColorSlotBack;
                }
            }
        }

        /// <summary>Press-and-hold step loop for one detail-row button. The first
        /// step fires on press; after the hold threshold the value steps
        /// repeatedly, accelerating over time.</summary>
        private void StartStepHold(int delta)
        {
            // Stops any running loop before starting a new one, so pressing plus while minus is
            // still held replaces the loop instead of running both.
            StopStepHold();
            stepHoldCoroutine = StartCoroutine(StepHoldRoutine(delta));
        }

        private void StopStepHold()
        {
            if (stepHoldCoroutine != null)
            {
                StopCoroutine(stepHoldCoroutine);
                stepHoldCoroutine = null;
            }
        }

        /// <summary>
        /// Steps once immediately, waits 0.32 s, then steps every 0.07 s: by delta for ticks 1 to
        /// 10, 5 × delta for ticks 11 to 25, and 10 × delta after that. Holding plus from 1 reaches
        /// 12 after about 1.02 s and 87 after about 2.07 s. SetQuantity clamps every step.
        /// </summary>
        private IEnumerator StepHoldRoutine(int delta)
        {
            SetQuantity(quantity + delta);
            yield return new WaitForSeconds(0.32f);
            var wait = new WaitForSeconds(0.07f);
            int ticks = 0;
            while (true)
            {
                ticks++;
                int stepSize = delta;
                if (ticks > 25) stepSize = delta * 10;
                else if (ticks > 10) stepSize = delta * 5;
                SetQuantity(quantity + stepSize);
                yield return wait;
            }
        }

        /// <summary>
        /// Applies the per-mode rules. The rebuy amount is pinned to 1. A sell is clamped to 1..the
        /// focused stack's count, so 12 on a stack of 7 becomes 7. A buy only has the floor of 1;
        /// its ceiling comes from the numpad's 999.
        /// </summary>
        private void SetQuantity(int value)
        {
            if (IsRebuyMode)
            {
                quantity = 1;
                RefreshDetail();
                return;
            }
            if (IsSellMode)
            {
                int maxSell = selected >= 0 && selected < shownSell.Count
                    ? shownSell[selected].Count
                    : 1;
                // Max(1, maxSell) keeps the range valid when the count is 0, so Clamp never gets a
                // maximum below its minimum.
                quantity = Mathf.Clamp(value, 1, Mathf.Max(1, maxSell));
            }
            else
            {
                quantity = Mathf.Max(1, value);
            }
            RefreshDetail();
        }

        /// <summary>
        /// Hooked to MoneyChanged. It only updates this line; affordability colours in the grid and
        /// pane change on the next rebuild or RefreshDetail.
        /// </summary>
        private void RefreshMoney()
        {
            if (moneyLabel != null)
                moneyLabel.text = Tr.F("เงินในตัว: {0:N0} Gold", GameSession.Money);
        }

        /// <summary>
        /// Rewrites the whole right pane for the current tab and selection: icon, name, price line,
        /// total line, amount text and the action caption or tint. With nothing focused, the action
        /// caption is dimmed to 40% alpha instead of disabling the button.
        /// </summary>
        private void RefreshDetail()
        {
            RefreshMoney();

            if (IsRebuyMode)
            {
                if (auxLabel != null) auxLabel.text = Tr.T("ดูข้อมูล");
                bool hasSel = selected >= 0 && selected < shownRebuy.Count;
                // Right-pane note in orange.
                var rebuyNote = $"<color=#FF9A6B>{RanGameText.Get("DIALOGUE_WINDOW_NOTIFY_ALL_DEL_ITEMS")}</color>";

                if (!hasSel)
                {
                    detailIcon.enabled = false;
                    detailName.text = Tr.T("- แตะเลือกไอเทมที่ขายไปเพื่อซื้อคืน -");
                    detailName.color = Color.white;
                    detailPrice.text = string.Empty;
                    detailTotal.text = rebuyNote;
                    detailQtyText.text = "1";
                    if (actionLabel != null) actionLabel.color = new Color(1f, 1f, 1f, 0.4f);
                    return;
                }

                var entry = shownRebuy[selected];
                var it = entry.Item;
                var def = RanItemTable.Get(it.MainId, it.SubId);
                detailIcon.enabled = def?.Icon != null;
                if (detailIcon.enabled) detailIcon.sprite = def.Icon;
                detailName.text = def != null
                    ? RanItemCustom.GradedName(def, it)
                    : $"({it.MainId},{it.SubId})";
                detailName.color = def != null ? RanItemColors.Rank(def.Level) : Color.white;
                
                // Shows the entry's stack size, not quantity, because the rebuy takes the whole
                // entry.
                detailQtyText.text = it.Count.ToString();

                // The price goes red and the action caption turns pinkish when money is short.
                // Rebuy() still checks again before sending.
                bool canAfford = GameSession.Money >= entry.Price;
                detailPrice.text = Tr.F("ราคาซื้อคืน: {0:N0} Gold", entry.Price);
                detailPrice.color = canAfford ? ColorGold : ColorRed;
                detailTotal.text = rebuyNote;

                if (actionLabel != null)
                {
                    actionLabel.text = RebuyWord;
                    actionLabel.color = canAfford ? Color.white : new Color(1f, 0.5f, 0.5f, 0.8f);
                }
            }
            else if (IsSellMode)
            {
                // The sell pane has three layouts: nothing checked, exactly one stack with an
                // adjustable amount, or several stacks that always sell in full.
                int selCount = selectedSellIndices.Count;
                if (selCount == 0)
                {
                    detailIcon.enabled = false;
                    detailName.text = Tr.T("- แตะเลือกไอเทมในกระเป๋าเพื่อขาย -");
                    detailName.color = Color.white;
                    detailPrice.text = string.Empty;
                    detailTotal.text = string.Empty;
                    detailQtyText.text = "1";
                    if (auxLabel != null) auxLabel.text = Tr.T("เลือกทั้งหมด");
                    if (actionLabel != null)
                    {
                        actionLabel.text = Tr.T("ขาย (Sell)");
                        actionLabel.color = new Color(1f, 1f, 1f, 0.4f);
                    }
                }
                else if (selCount == 1)
                {
                    int singleIdx = GetFirstSelectedSellIndex();
                    if (singleIdx >= 0 && singleIdx < shownSell.Count)
                    {
                        var owned = shownSell[singleIdx];
                        var def = RanItemTable.Get(owned.MainId, owned.SubId);
                        detailIcon.enabled = def?.Icon != null;
                        if (detailIcon.enabled) detailIcon.sprite = def.Icon;
                        detailName.text = def != null
                            ? RanItemCustom.GradedName(def, owned)
                            : $"({owned.MainId},{owned.SubId})";
                        detailName.color = def != null ? RanItemColors.Rank(def.Level) : Color.white;
                        
                        detailQtyText.text = quantity.ToString();

                        // The unit price passes through ApplySellTax, and the total is unit ×
                        // quantity, so 150 per piece × 4 shows +600. An item missing from the
                        // table counts as 0.
                        long sellUnit = def != null ? RanClubWarClient.ApplySellTax(def.SellPrice) : 0L;
                        long total = sellUnit * quantity;

                        detailPrice.text = Tr.F("ราคาขายต่อชิ้น: {0:N0} Gold", sellUnit);
                        detailPrice.color = ColorGreen;
                        detailTotal.text = quantity > 1
                            ? Tr.F("รวม ({0} ชิ้น): <color=#{1}>+{2:N0} Gold</color>", quantity, RanChatColor.HexOf(RanChatType.Master), total)
                            : Tr.F("จะได้รับ: <color=#{0}>+{1:N0} Gold</color>", RanChatColor.HexOf(RanChatType.Master), total);

                        if (auxLabel != null) auxLabel.text = Tr.T("ดูข้อมูล");
                        if (actionLabel != null)
                        {
                            actionLabel.text = Tr.T("ขาย (1) รายการ");
                            actionLabel.color = Color.white;
                        }
                    }
                }
                else
                {
                    // Sums each checked stack's def.SellPrice × its full count, and adds each
                    // count to the piece total. Stacks missing from the table add nothing to
                    // either.
                    long totalSum = 0;
                    int totalItemsCount = 0;
                    GameSession.OwnedItem firstOwned = default;
                    bool first = false;
                    foreach (var idx in selectedSellIndices)
                    {
                        if (idx >= 0 && idx < shownSell.Count)
                        {
                            var owned = shownSell[idx];
                            if (!first) { firstOwned = owned; first = true; }
                            var def = RanItemTable.Get(owned.MainId, owned.SubId);
                            if (def != null)
                            {
                                totalSum += def.SellPrice * owned.Count;
                                totalItemsCount += owned.Count;
                            }
                        }
                    }

                    // The icon comes from the first checked stack in set order.
                    var firstDef = RanItemTable.Get(firstOwned.MainId, firstOwned.SubId);
                    detailIcon.enabled = firstDef?.Icon != null;
                    if (detailIcon.enabled) detailIcon.sprite = firstDef.Icon;
                    
                    detailName.text = Tr.F("เลือกแล้ว {0} ชนิด (รวม {1} ชิ้น)", selCount, totalItemsCount);
                    detailName.color = ColorGreen;
                    detailPrice.text = Tr.T("ขายยกกองทั้งหมดที่เลือก");
                    detailPrice.color = Color.white;
                    detailTotal.text = Tr.F("ราคารวม: <color=#{0}>+{1:N0} Gold</color>", RanChatColor.HexOf(RanChatType.Master), totalSum);
                    detailQtyText.text = totalItemsCount.ToString();

                    if (auxLabel != null) auxLabel.text = Tr.T("ล้างที่เลือก");
                    if (actionLabel != null)
                    {
                        actionLabel.text = Tr.F("ขาย ({0}) รายการ", selCount);
                        actionLabel.color = Color.white;
                    }
                }
            }
            else
            {
                if (auxLabel != null) auxLabel.text = Tr.T("ดูข้อมูล");
                // The buy pane needs a valid index into shownBuy; otherwise it shows the prompt
                // and dims the action.
                bool hasSel = selected >= 0 && selected < shownBuy.Count;
                if (!hasSel)
                {
                    detailIcon.enabled = false;
                    detailName.text = Tr.T("- แตะเลือกสินค้าเพื่อสั่งซื้อ -");
                    detailName.color = Color.white;
                    detailPrice.text = string.Empty;
                    detailTotal.text = string.Empty;
                    detailQtyText.text = "1";
                    if (actionLabel != null) actionLabel.color = new Color(1f, 1f, 1f, 0.4f);
                    return;
                }

                var it = shownBuy[selected];
                var def = RanItemTable.Get(it.MainId, it.SubId);
                detailIcon.enabled = def?.Icon != null;
                if (detailIcon.enabled) detailIcon.sprite = def.Icon;
                    
                // The detail pane names a grade-base item with its guaranteed "+N".
                    detailName.text = def != null
                        ? RanItemCustom.GradedName(def.Name, RanItemTable.ShopBirthGrade(def))
                        : $"({it.MainId},{it.SubId})";
                // Colours the name by the item's level rank, or white for unknown items.
                detailName.color = def != null ? RanItemColors.Rank(def.Level) : Color.white;
                
                detailQtyText.text = quantity.ToString();

                if (it.IsExchange)
                {
                    // HasNeeds for the chosen quantity drives the action tint. The price line
                    // shows the cost of one exchange, and the total line repeats NeedsLine for the
                    // full quantity with its prefix removed. giveNum treats a GiveCount of 0 as 1,
                    // so GiveCount 5 at quantity 3 gives 15.
                    bool hasNeeds = HasNeeds(it, quantity);
                    detailPrice.text = NeedsLine(it, 1);        // "ต้องใช้ …" lists unit cost, red when short
                    detailPrice.color = Color.white;
                    int giveNum = Mathf.Max(1, it.GiveCount) * quantity;
                    detailTotal.text = quantity > 1
                        ? Tr.F("แลก {0} ครั้ง (ได้ {1:N0} ชิ้น): ", quantity, giveNum) + NeedsLine(it, quantity).Replace(Tr.T("ต้องใช้: "), string.Empty)
                        : Tr.F("ได้รับ {0:N0} ชิ้น", giveNum);
                    if (actionLabel != null)
                    {
                        actionLabel.text = Tr.T("แลก");
                        actionLabel.color = hasNeeds ? Color.white : new Color(1f, 0.5f, 0.5f, 0.8f);
                    }
                }
                else
                {
                    // A long total avoids overflow. For example, 1,200 × 3 = 3,600, shown in red
                    // and with a pinkish action caption when money is below it.
                    long totalCost = it.Price * quantity;
                    bool canAfford = GameSession.Money >= totalCost;
                    detailPrice.text = Tr.F("ราคาต่อชิ้น: {0:N0} Gold", it.Price);
                    detailPrice.color = ColorGold;
                    detailTotal.text = quantity > 1
                        ? Tr.F("รวม ({0} ชิ้น): <color=#{1}>{2:N0} Gold</color>", quantity, canAfford ? "FFD700" : "FF6B6B", totalCost)
                        : Tr.F("ราคารวม: <color=#{0}>{1:N0} Gold</color>", canAfford ? "FFD700" : "FF6B6B", totalCost);
                        
                    if (actionLabel != null)
                    {
                        actionLabel.text = Tr.T("ซื้อ (Buy)");
                        actionLabel.color = canAfford ? Color.white : new Color(1f, 0.5f, 0.5f, 0.8f);
                    }
                }
            }
        }

        // ── right-pane button logic ──
        // Aux opens the item info window (or selects/clears in the Sell tab);
        // Action is ALWAYS buy/sell/rebuy — never info.

        private void HandleAuxButton()
        {
            // The aux button's meaning depends on the tab. In the sell tab it clears the checks
            // when several are checked, checks every cell when none are, and opens the item info
            // for a single check. In the other tabs it always opens the item info.
            if (IsRebuyMode)
            {
                OpenSelectedItemInfo();
                return;
            }

            if (IsSellMode)
            {
                if (selectedSellIndices.Count > 1)
                {
                    // Sell multiple items selected: clear selections
                    selectedSellIndices.Clear();
                    selected = -1;
                    quantity = 1;
                    HighlightCells();
                    RefreshDetail();
                }
                else if (selectedSellIndices.Count == 0)
                {
                    // No items selected: select all
                    for (int i = 0; i < shownSell.Count; i++) selectedSellIndices.Add(i);
                    // Select-all leaves nothing focused. A multi-stack sale ignores quantity and
                    // sells full stacks, so the amount shown is the piece total from
                    // RefreshDetail.
                    selected = -1;
                    HighlightCells();
                    RefreshDetail();
                }
                else
                {
                    // Info dialog
                    OpenSelectedItemInfo();
                }
            }
            else
            {
                OpenSelectedItemInfo();
            }
        }

        /// <summary>
        /// The action button always means buy, sell or rebuy for the current tab, never info.
        /// </summary>
        private void HandleActionButton()
        {
            if (IsRebuyMode)
            {
                Rebuy();
                return;
            }

            if (IsSellMode)
            {
                Sell();
                return;
            }

            Buy();
        }

        /// <summary>
        /// Needs a focused buy cell. Affordability and materials only affect colours here; the
        /// request goes out with the chosen quantity and the server decides. Exchange goods are
        /// addressed by their shelf position in the channel, and ordinary goods by their item ids.
        /// Both requests pass currentTab as the channel.
        /// </summary>
        private void Buy()
        {
            if (selected < 0 || selected >= shownBuy.Count)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("เลือกสินค้าที่จะซื้อก่อน"));
                return;
            }
            var it = shownBuy[selected];
            if (it.IsExchange)
            {
                // Exchange goods: materials are SPENT, not gold; the server
                // recounts and answers with the inventory change.
                WorldNet.Instance?.SendExchangeBuy(gaeaId, currentTab, it.PosX, it.PosY, quantity);
                RanAudioManager.Instance?.PlayUISound(RanDefaultUiSound.BuyItem, 1f);
            }
            else
            {
                WorldNet.Instance?.SendBuyFromNpc(gaeaId, currentTab, it.MainId, it.SubId, quantity);
                RanAudioManager.Instance?.PlayUISound(RanDefaultUiSound.BuyItem, 1f);
            }
        }

        /// <summary>
        /// Checks money against the cached price before sending, then identifies the item by its
        /// Guid together with that price.
        /// </summary>
        private void Rebuy()
        {
            if (selected < 0 || selected >= shownRebuy.Count)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("เลือกไอเทมที่จะซื้อคืนก่อน"));
                return;
            }
            var entry = shownRebuy[selected];
            if (GameSession.Money < entry.Price)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("BUY_REBUYITEM_NOT_ENOUGH_MONEY"));
                return;
            }
            WorldNet.Instance?.SendRebuyBuy(gaeaId, entry.Item.Guid, entry.Price);
            RanAudioManager.Instance?.PlayUISound(RanDefaultUiSound.BuyItem, 1f);
        }

        /// <summary>
        /// Turns the checks into a batch: a single stack sells the chosen quantity, and several
        /// stacks each sell their full count. Selling one item goes through AskSellValuable, and a
        /// batch asks for confirmation only when at least one entry is flagged as valuable.
        /// </summary>
        private void Sell()
        {
            if (selectedSellIndices.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("เลือกไอเทมที่จะขายก่อน"));
                return;
            }

            var batch = new List<(GameSession.OwnedItem owned, int qty)>();
            if (selectedSellIndices.Count == 1)
            {
                int idx = GetFirstSelectedSellIndex();
                if (idx >= 0 && idx < shownSell.Count)
                {
                    batch.Add((shownSell[idx], quantity));
                }
            }
            else
            {
                foreach (var idx in selectedSellIndices)
                {
                    if (idx >= 0 && idx < shownSell.Count)
                    {
                        var owned = shownSell[idx];
                        batch.Add((owned, owned.Count));
                    }
                }
            }

            if (batch.Count == 0) return;

            // Copies the NPC id now, so a confirmation answered after the window has been reopened
            // for another NPC still sells to the one shown when Sell was pressed.
            int npc = gaeaId;
            // Sends one sale request per batch entry with the item's Guid, plays the sound once,
            // clears the selection and rebuilds the grid from the current bag. The bag update that
            // follows raises ItemsChanged and rebuilds the grid again.
            System.Action execute = () =>
            {
                foreach (var itm in batch)
                {
                    var owned = itm.owned;
                    int sellNum = itm.qty;
                    // Forward the server-minted item GUID so the server can match the item.
                    WorldNet.Instance?.SendSaleToNpc(npc, owned.MainId, owned.SubId, sellNum, owned.Guid);
                }
                RanAudioManager.Instance?.PlayUISound(RanDefaultUiSound.SellItem, 1f);
                selectedSellIndices.Clear();
                selected = -1;
                quantity = 1;
                RepopulateSellGrid();
            };

            if (batch.Count == 1)
            {
                var itm = batch[0];
                // Passes the stack, its table entry (which may be null) and the amount to
                // AskSellValuable, with execute as the action it calls to go ahead.
                RanInventoryBinder.AskSellValuable(itm.owned, RanItemTable.Get(itm.owned.MainId, itm.owned.SubId), itm.qty, execute);
            }
            else
            {
                // Bulk sell: if any item is considered valuable, warn before
                // executing the whole batch at once. A safe batch sells immediately.
                var valuables = new List<string>();
                // Collects the graded name of every entry that ValuableReason flags with a
                // non-null reason. Stacks missing from the item table are not checked.
                foreach (var entry in batch)
                {
                    var owned = entry.owned;
                    var def   = RanItemTable.Get(owned.MainId, owned.SubId);
                    if (def != null &&
                        RanInventoryBinder.ValuableReason(owned, def) != null)
                        valuables.Add(RanItemCustom.GradedName(def, owned));
                }
                if (valuables.Count == 0)
                {
                    // When nothing is flagged, the whole batch sells at once with no dialog.
                    execute();
                }
                else
                {
                    // Confirming runs the same execute closure, so the dialog path and the direct
                    // path send identical requests.
                    var request = new RanConfirmDialog.Request
                    {
                        Title        = Tr.T("ขายหลายชิ้น"),
                        Headline     = Tr.F("ขาย {0} รายการ", batch.Count),
                        Change       = Tr.F("มีของมีค่า {0} ชิ้น", valuables.Count),
                        ConfirmLabel = Tr.T("ขายทั้งหมด"),
                        OnConfirm    = execute,
                        DontAskKey   = "sell_valuable",
                        DontAskLabel = Tr.T("การขายของมีค่าให้ NPC"),
                    };
                    request.Line("<color=#FFB35C>" + string.Join(", ", valuables) + "</color>");
                    request.Risk = Tr.T("NPC รับซื้อตามราคาฐาน - ค่าตีบวกและออปชันไม่ถูกนับ");
                    request.Note = Tr.T("ขายพลาดยังซื้อคืนได้ที่แท็บซื้อคืนของร้าน ถ้ายังอยู่ในรายการ");
                    RanConfirmDialog.Show(request);
                }
            }
        }

        /// <summary>The detail pane's info button — opens the item info window
        /// for the selected item.</summary>
        public void OpenSelectedItemInfo()
        {
            // The rebuy tab passes the whole sold-item record to the info window, so that item's
            // own details are shown. The other tabs pass only ids: the sell tab uses the focused
            // stack or else the first check, and a buy tab uses the focused cell. With no valid
            // choice, it returns without opening anything.
            int mainId = -1, subId = -1;
            if (IsRebuyMode)
            {
                if (selected >= 0 && selected < shownRebuy.Count)
                {
                    var itt = shownRebuy[selected];
                    var hud = GetComponentInParent<RanHudWindows>() ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
                    if (hud != null) hud.ItemInfo.Display(itt.Item, false, -1, true);
                }
                return;
            }
            if (IsSellMode)
            {
                int selToDisplay = selected >= 0 ? selected : GetFirstSelectedSellIndex();
                if (selToDisplay >= 0 && selToDisplay < shownSell.Count)
                {
                    mainId = shownSell[selToDisplay].MainId;
                    subId = shownSell[selToDisplay].SubId;
                }
            }
            else if (selected >= 0 && selected < shownBuy.Count)
            {
                mainId = shownBuy[selected].MainId;
                subId = shownBuy[selected].SubId;
            }
            if (mainId < 0 || subId < 0) return;
            // Prefer the HUD's shared info window; fall back to a standalone one.
            var winHud = GetComponentInParent<RanHudWindows>() ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            // Prefers the item info window owned by the HUD. Otherwise it reuses any info window
            // in the scene, or creates one under this window's parent.
            if (winHud != null)
            {
                winHud.ItemInfo.Display(mainId, subId, true);
                return;
            }
            var tip = UnityEngine.Object.FindAnyObjectByType<RanItemInfoWindow>()
                      ?? RanAtlasWindow.Create<RanItemInfoWindow>(transform.parent);
            tip.Display(mainId, subId, true);
        }

        /// <summary>
        /// Uses the buy button's blue for the numpad accent.
        /// </summary>
        private void BuildNumpadModal()
        {
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font, ColorBuyBtn);
        }

        /// <summary>Opens the numpad for direct amount entry.</summary>
        private void OpenQuantityNumpad()
        {
            // The numpad ceiling is the focused or first checked stack's count in the sell tab (99
            // if none), and 999 elsewhere. The entered value is cast to int and passed through
            // SetQuantity, so the same per-mode clamps apply again, and the rebuy tab still ends
            // at 1.
            int sellIdx = selected >= 0 ? selected : GetFirstSelectedSellIndex();
            int maxAmount = IsSellMode
                ? (sellIdx >= 0 && sellIdx < shownSell.Count ? shownSell[sellIdx].Count : 99)
                : 999;

            numpad.Open(Tr.F("ระบุจำนวน (สูงสุด: {0})", maxAmount), quantity, maxAmount, (long v) => SetQuantity((int)v));
        }

        /// <summary>Minimum usage values (level/stats/class/school). Optimistic for
        /// bonuses we cannot see (+3 slack).</summary>
        private static bool IsUsable(RanItemTable.Item def)
        {
            // Level limits of 0 mean no limit. Each stat check fails only when sum + 3 ≤
            // requirement, so with a requirement of 50 a sum of 47 fails and a sum of 48 passes.
            // Class is a bitmask that must overlap the player's class bit, and school is tested as
            // bit 1 << School.
            if (def == null) return true;                                       // unknown → keep visible
            int pcLev = GameSession.Level;
            if (def.ReqLevelMin != 0 && def.ReqLevelMin > pcLev) return false;
            if (def.ReqLevelMax != 0 && pcLev > def.ReqLevelMax) return false;
            const int slack = 3;
            if (GameSession.SumPow + slack <= def.ReqPow) return false;
            if (GameSession.SumStr + slack <= def.ReqStr) return false;
            if (GameSession.SumSpi + slack <= def.ReqSpi) return false;
            if (GameSession.SumDex + slack <= def.ReqDex) return false;
            if (GameSession.SumInt + slack <= def.ReqInt) return false;
            if (GameSession.SumSta + slack <= def.ReqSta) return false;
            if (def.ReqCharClass != 0 && (def.ReqCharClass & GameSession.CharClassBit) == 0) return false;
            // A mask of 7 means every school; otherwise the player's school bit must be set.
            if (def.ReqSchool != 0 && def.ReqSchool != 7 && (def.ReqSchool & (1 << GameSession.School)) == 0) return false;
            return true;
        }

        /// <summary>
        /// Checks a single unit only: for exchange goods, the materials for one exchange;
        /// otherwise, money against the unit price.
        /// </summary>
        private static bool IsBuyable(WorldNet.NpcShopItem it)
        {
            if (it.IsExchange) return HasNeeds(it, 1);   // exchange goods: enough materials
            return GameSession.Money >= it.Price;
        }

        // Bag contents drive the sell grid + filters, money the buy pane.
        private void OnBagItemsChanged()
        {
            // Does nothing while the window is closed. The sell tab is rebuilt, which drops any
            // checks, and a buy tab only refreshes the pane so material colours follow the bag.
            // The rebuy tab does not react.
            if (!IsOpen) return;
            if (IsSellMode) RepopulateSellGrid();
            else if (!IsRebuyMode) RefreshDetail();
        }

        /// <summary>
        /// Stops the hold loop and unhooks every event added in BuildContent, including the static
        /// session events.
        /// </summary>
        private void OnDestroy()
        {
            StopStepHold();
            if (WorldNet.Instance != null)
            {
                WorldNet.Instance.NpcShopStockReceived -= OnStock;
                WorldNet.Instance.RebuyListReceived -= OnRebuyList;
            }
            GameSession.MoneyChanged -= RefreshMoney;
            GameSession.ItemsChanged -= OnBagItemsChanged;
        }

        // Palette. Buy = blue plate; Sell = green plate; active tabs copper.
        private static readonly Color ColorRed      = new Color(1f, 0.42f, 0.42f);
        /// <summary>
        /// The three active-tab colours are all copper but kept as separate names, so each mode's
        /// tab can be recoloured on its own.
        /// </summary>
        private static readonly Color ColorTabActiveRebuy = Ep1Theme.Copper;
        private static readonly Color ColorTabActiveBuy   = Ep1Theme.Copper;
        private static readonly Color ColorTabActiveSell  = Ep1Theme.Copper;
        private static readonly Color ColorTabInactive    = Ep1Theme.A(Ep1Theme.Raised, 0.95f);
        private static readonly Color ColorSlotBack = Ep1Theme.Deep;               // NPC item pane well panel
        private static readonly Color ColorGold     = Ep1Theme.Gold;
        private static readonly Color ColorGreen    = new Color(0.42f, 0.9f, 0.65f);
        /// <summary>
        /// The buy plate's blue also tints the numpad. The sell plate's green is applied to the
        /// action face by SelectTab.
        /// </summary>
        private static readonly Color ColorBuyBtn   = new Color(0.18f, 0.38f, 0.65f, 1f);
        private static readonly Color ColorSellBtn  = new Color(0.18f, 0.55f, 0.32f, 1f);
    }
}
