/*
 * Builds a two-tab market window that searches listed items and manages the player's own
 * consignments, all talking to the static RanMarketClient. BuildContent fits the shared Design
 * layout to the client size, then builds both panes, a numpad modal and the tabs, and finally
 * selects the Search tab. Search requests go out through DoSearch and come back through the
 * SearchResult event, which redraws eight result rows from RanMarketClient.SearchResults. The
 * Consign tab lists the player's own consignments beside a paged bag grid. Tapping a bag cell
 * opens the numpad for a price and, for stacks, a quantity before SendConsignAdd is called.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Item search market with a Search tab and a Consign tab. 8 result rows from y=84 and the page controls
    /// at the bottom; the content area defaults to 1030x460 and is fitted to the client size.
    /// </summary>
    public sealed class RanMarketSearchWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout numbers in client units. The static fields are rewritten by Fit and read while
        /// the panes are built, so they are shared by every instance of this window.
        /// </summary>
        private static class Design
        {
            public static float Width = 1030f;
            public static float Height = 460f;
            public static float RowH = 40f;
            public static float PageY = 412f;
            public static float LeftW = 520f;
            public static float RightX = 526f;
            public static float ConsignRowH = 40f;
            public const float TabY = 4f;
            public const float TabH = 32f;
            public const float TabW = 150f;
            public const float FilterY = 42f;
            public const float FilterH = 34f;
            public const float RowY = 84f;
            public const float RowsShown = 8f;
            public const float PageH = 36f;
            public const float PageBtnW = 110f;
            public const float RightW = 360f;
            public const float ConsignRowY = 76f;
            public const float BagCell = 46f;
            public const float BagPitch = 50f;
            public const float BagGridY = 72f;
            public const float BagCols = 6f;
            public const float BagPageW = 44f;
            public const float BagPageH = 24f;
            public const float BagPagePitch = 48f;
            public const float ButtonW = 90f;
            public const float BuyW = 80f;
            /// <summary>
            /// Puts the bag page buttons just under the bottom of the right panel. For example,
            /// Height 460 gives 460 - 42 - 4 - 24 - 6 = 384.
            /// </summary>
            public static float BagPageY { get { return Height - FilterY - 4f - BagPageH - 6f; } }

            /// <summary>
            /// Fit must run before any pane is built, because the row heights and column splits are
            /// read from these fields while building.
            /// </summary>
            public static void Fit(Vector2 client)
            {
                Width = Mathf.Max(760f, client.x);
                Height = Mathf.Max(380f, client.y);
                PageY = Height - PageH - 8f;
                // Splits the space between the filter bar and the page controls into eight rows.
                // With a 1030x460 client, PageY is 460 - 36 - 8 = 416, so RowH is floor((416 - 4 -
                // 84) / 8) = 41.
                RowH = Mathf.Floor((PageY - 4f - RowY) / RowsShown);
                LeftW = Width - RightW - 6f;
                RightX = LeftW + 6f;
                // Consign rows never grow past 40. At Height 460, floor((460 - 42 - 4 - 38) / 8) =
                // 47, so the result is capped to 40.
                ConsignRowH = Mathf.Min(40f, Mathf.Floor((Height - FilterY - 4f - 38f) / RowsShown));
            }
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color TabOn = new Color(0.29f, 0.31f, 0.35f, 1f);
        private static readonly Color TabOff = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color SlotBack = Ep1Theme.Deep;
        private static readonly Color SlotEdge = Ep1Theme.CopperDeep;
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);
        private static readonly Color PageTabActive = Ep1Theme.CopperDeep;
        private static readonly Color PageTabOff = Ep1Theme.Panel;

        /// <summary>(label, sell type, item type) entries in the order the "Type" cycle button walks through;
        /// -1 means any.</summary>
        private static readonly (string Label, int SellType, int ItemType)[] TypeFilters =
        {
            ("ทั้งหมด", -1, -1),
            ("อาวุธ", 0, 5),
            ("สวมใส่", 0, -1),
            ("ยา/ของใช้", 2, -1),
        };

        /// <summary>
        /// One UI row for each of the eight visible search results. RedrawSearch hides any row past
        /// the result count.
        /// </summary>
        private readonly ResultRow[] rows = new ResultRow[8];
        private readonly ConsignRowUi[] consignRows = new ConsignRowUi[8];
        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        /// <summary>
        /// Snapshot of the bag panel's cells, indexed by the cell number that the tap and hold
        /// events report. A null entry means an empty cell.
        /// </summary>
        private readonly GameSession.OwnedItem?[] bagCells = new GameSession.OwnedItem?[6 * 50];

        private Image searchTabBack;
        private Image consignTabBack;
        private Text searchTabLabel;
        private Text consignTabLabel;
        private RectTransform searchPane;
        private RectTransform consignPane;
        private Text typeLabel;
        private InputField nameField;
        private Text pageText;
        private Text noticeText;
        /// <summary>
        /// Index into TypeFilters. It persists between searches and wraps around in OnTypePressed.
        /// </summary>
        private int typeIndex;
        /// <summary>
        /// Realtime timestamp before which a new search is refused, which throttles requests to the
        /// server.
        /// </summary>
        private float nextSearchAt;
        private Text consignHeader;
        private RanBagPanel bagPanel;
        private int bagPage;
        private RanNumpadModal numpad;
        /// <summary>
        /// Set by SelectTab. RedrawConsign skips its work while the Search tab is showing.
        /// </summary>
        private bool consignTab;

        protected override string Title { get { return Tr.T("ค้นหาร้านค้า"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.88f; } }
        protected override float FillScale { get { return 1.72f; } }

        protected override void BuildContent()
        {
            // Sizes the static Design fields from the client before anything is placed, so every
            // later position uses the fitted numbers.
            Design.Fit(Client);
            RectTransform surface = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image back = surface.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            RanBagGrid.Outline(surface, PanelEdge);

            // The two tabs sit side by side, 156 apart: 150 of width plus 6 of gap.
            var search = Tab(8f, Tr.T("ค้นหา"), () => SelectTab(false));
            searchTabBack = search.Back;
            searchTabLabel = search.Label;
            var consign = Tab(164f, Tr.T("ฝากขาย"), () => SelectTab(true));
            consignTabBack = consign.Back;
            consignTabLabel = consign.Label;

            BuildSearchPane();
            BuildConsignPane();
            numpad = new RanNumpadModal(Body, Client, Scale, Font, null);
            // Subscribed once per build, so closing the window also tells the market client the
            // search session has ended.
            Closed += RanUnityClient.World.RanMarketClient.SendSearchClose;
            // Starts on the Search tab so that only one pane is active after building.
            SelectTab(false);
        }

        /// <summary>A tiny text-label button, shared by both tabs.</summary>
        private (Image Back, Text Label) Tab(float x, string caption, Action onPress)
        {
            RectTransform holder = Place(Body, "Tab_" + caption, new Vector4(x, Design.TabY, Design.TabW, Design.TabH));
            Image back = holder.gameObject.AddComponent<Image>();
            back.color = TabOff;
            back.raycastTarget = true;
            RanBagGrid.Outline(holder, SlotEdge);
            Text label = Line(holder, "Caption", 0f, 0f, Design.TabW, Design.TabH, caption, TextAnchor.MiddleCenter, TextOff, 13);
            RanHudButton button = holder.gameObject.AddComponent<RanHudButton>();
            // The x position makes the Id unique, because the two tabs share every other part of
            // their setup.
            button.Id = "market_tab_" + x;
            button.Init(back, null, label);
            button.Released += () => onPress();
            return (back, label);
        }

        private void BuildSearchPane()
        {
            searchPane = Place(Body, "SearchPane", new Vector4(0f, Design.FilterY, Design.Width, Design.Height - Design.FilterY));

            // Type cycle button.
            RectTransform typeButton = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) =>
                TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), searchPane, "TypeFilter",
                new Vector4(12f, 0f, 150f, 34f), Tr.T(TypeFilters[0].Label), ButtonTint, OnTypePressed);
            // Keeps the button's caption text so OnTypePressed can rewrite it as the filter
            // cycles.
            typeLabel = typeButton.GetComponentInChildren<Text>();

            // Item name input with a clear button.
            float nameW = Mathf.Clamp(Design.Width * 0.4f, 320f, 480f);
            // The name box width is 40% of the window, held to 320..480. At Width 1030 it is 412,
            // and the Search button and notice line are positioned from this width.
            RectTransform fieldBox = Place(searchPane, "NameField", new Vector4(172f, 0f, nameW, 34f));
            Image fieldBack = fieldBox.gameObject.AddComponent<Image>();
            fieldBack.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fieldBack.raycastTarget = true;
            RanBagGrid.Outline(fieldBox, SlotEdge);
            Text typed = TextAt(fieldBox, "Text", new Vector4(8f, 0f, nameW - 46f, 34f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            typed.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            typed.supportRichText = false;
            Text placeholder = TextAt(fieldBox, "Ph", new Vector4(8f, 0f, nameW - 46f, 34f), Tr.T("พิมพ์ชื่อไอเทม"), TextAnchor.MiddleLeft, new Color(0.5f, 0.52f, 0.56f));
            placeholder.fontSize = typed.fontSize;
            nameField = fieldBox.gameObject.AddComponent<InputField>();
            nameField.textComponent = typed;
            nameField.placeholder = placeholder;
            nameField.targetGraphic = fieldBack;
            // The name is limited to 24 characters and one line. DoSearch sends it trimmed.
            nameField.characterLimit = 24;
            nameField.lineType = InputField.LineType.SingleLine;
            RectTransform clear = Place(fieldBox, "Clear", new Vector4(nameW - 30f, 2f, 26f, 30f));
            Image clearBack = clear.gameObject.AddComponent<Image>();
            clearBack.color = new Color(0.22f, 0.23f, 0.26f, 1f);
            clearBack.raycastTarget = true;
            TextAt(clear, "X", new Vector4(0f, 0f, 26f, 30f), "×", TextAnchor.MiddleCenter, TextOn);
            RanHudButton clearButton = clear.gameObject.AddComponent<RanHudButton>();
            clearButton.Id = "market_search_clear";
            clearButton.Init(clearBack, null, null);
            // The clear button empties the field, puts the caret at the end and refocuses the
            // input so typing can continue straight away.
            clearButton.Released += () =>
            {
                if (nameField == null) return;
                nameField.text = string.Empty;
                nameField.MoveTextEnd(false);
                nameField.ActivateInputField();
            };

            // The Search button always asks for the first page, page 0.
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) =>
                TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), searchPane, "Search",
                new Vector4(182f + nameW, 0f, 110f, 34f), Tr.T("ค้นหา"), ButtonTint, () => DoSearch(0));
            // The notice line fills the rest of the filter bar after the Search button. At nameW
            // 412 it starts at 714 and is 304 wide.
            noticeText = Line(searchPane, "Notice", 302f + nameW, 0f, Design.Width - 314f - nameW, 34f, string.Empty,
                TextAnchor.MiddleLeft, TextOff, 11);
            WrapInside(noticeText);

            // Rows start at FilterY inside searchPane, and the pane itself already sits at
            // FilterY, so the first row is 84 from the top of the window, matching Design.RowY.
            float rowsTop = Design.FilterY;
            // Buy button at the right edge, a fixed 180 price column before it, and the middle split into a
            // weighted name column and a seller column.
            float rightEdge = Design.Width - 24f - Design.BuyW - 4f;
            float midLeft = 44f;
            // Worked at Width 1030: rightEdge = 1030 - 24 - 80 - 4 = 922, and midRight = 922 - 8 -
            // 180 = 734.
            float midRight = rightEdge - 8f - 180f;
            float midTotal = midRight - midLeft;
            // The name column takes 62% of the middle. For 690 of middle width, floor(682 * 0.62)
            // = 422, which puts the seller column at x 472 with width 256.
            float nameColW = Mathf.Floor((midTotal - 8f) * 0.62f);
            float sellerLeftX = midLeft + nameColW + 6f;
            float sellerColW = midRight - 6f - sellerLeftX;
            // The icon is square and capped at 32. With RowH 41 it is min(32, 33) = 32, centred
            // vertically in the 37-high row.
            float innerRowH = Mathf.Min(32f, Design.RowH - 8f);
            for (int r = 0; r < rows.Length; r++)
            {
                ResultRow row = new ResultRow();
                // Each row is 4 shorter than the row pitch, which leaves a gap between
                // neighbouring rows.
                row.Root = Place(searchPane, "Row" + r, new Vector4(12f, rowsTop + r * Design.RowH, Design.Width - 24f, Design.RowH - 4f));
                Image rowBack = row.Root.gameObject.AddComponent<Image>();
                rowBack.color = RowBack;
                rowBack.raycastTarget = true;
                RanBagGrid.Outline(row.Root, SlotEdge);
                RectTransform icon = Place(row.Root, "Icon", new Vector4(4f, (Design.RowH - 4f - innerRowH) * 0.5f, innerRowH, innerRowH));
                row.Icon = icon.gameObject.AddComponent<Image>();
                row.Icon.preserveAspect = true;
                row.Icon.raycastTarget = false;
                row.Icon.enabled = false;
                row.Name = Line(row.Root, "Name", midLeft, 0f, nameColW, Design.RowH - 4f, string.Empty, TextAnchor.MiddleLeft, TextOn, 12);
                row.Seller = Line(row.Root, "Seller", sellerLeftX, 0f, sellerColW, Design.RowH - 4f, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);
                WrapInside(row.Name);
                WrapInside(row.Seller);
                row.Price = Line(row.Root, "Price", midRight, 0f, 180f, Design.RowH - 4f, string.Empty, TextAnchor.MiddleRight, Gold, 12);
                int captured = r;
                // A plain tap anywhere on the row (not on the Buy button, which has its own handler) opens
                // that item's full description in a popup.
                Button rowTap = row.Root.gameObject.AddComponent<Button>();
                // Transition.None stops the row from tinting when pressed. The Button only exists
                // to catch the tap.
                rowTap.transition = Selectable.Transition.None;
                rowTap.onClick.AddListener(() => OnRowPressed(captured));
                row.BuyButton = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) =>
                    TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), row.Root, "Buy",
                    new Vector4(rightEdge, 3f, Design.BuyW, Design.RowH - 10f), Tr.T("ซื้อ"), ButtonTint, () => OnBuyPressed(captured));
                rows[r] = row;
            }

            // Bottom page controls, 8px above the window's bottom edge.
            float pageY = Design.PageY - Design.FilterY;
            // Prev and Next pass the neighbouring page to DoSearch, which rejects pages below 0 or
            // past SearchPages.
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) =>
                TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), searchPane, "Prev",
                new Vector4(12f, pageY, Design.PageBtnW, Design.PageH), Tr.T("ก่อนหน้า"), ButtonTint, () =>
                    DoSearch(RanUnityClient.World.RanMarketClient.SearchPage - 1));
            // Sits between Prev, which ends at 122, and Next, which starts at 298.
            pageText = Line(searchPane, "Page", 130f, pageY, 160f, Design.PageH, string.Empty, TextAnchor.MiddleCenter, TextOn, 12);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) =>
                TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), searchPane, "Next",
                new Vector4(130f + 160f + 8f, pageY, Design.PageBtnW, Design.PageH), Tr.T("หน้าถัดไป"), ButtonTint, () =>
                    DoSearch(RanUnityClient.World.RanMarketClient.SearchPage + 1));
        }

        private void BuildConsignPane()
        {
            // Covers the same area as searchPane. SelectTab shows exactly one of the two panes.
            consignPane = Place(Body, "ConsignPane", new Vector4(0f, Design.FilterY, Design.Width, Design.Height - Design.FilterY));
            // Left: own consignment list.
            RectTransform left = Place(consignPane, "Left", new Vector4(0f, 0f, Design.LeftW, Design.Height - Design.FilterY - 4f));
            Image leftBack = left.gameObject.AddComponent<Image>();
            leftBack.color = PanelBack;
            leftBack.raycastTarget = false;
            RanBagGrid.Outline(left, PanelEdge);
            consignHeader = Line(left, "Header", 12f, 4f, Design.LeftW - 24f, 26f, string.Empty, TextAnchor.MiddleLeft, TextOn, 12);
            float consignTop = 34f;
            float consignInnerH = Mathf.Min(32f, Design.ConsignRowH - 8f);
            for (int r = 0; r < consignRows.Length; r++)
            {
                ConsignRowUi row = new ConsignRowUi();
                // Consign rows start 34 below the header, each ConsignRowH apart.
                row.Root = Place(left, "CRow" + r, new Vector4(8f, consignTop + r * Design.ConsignRowH, Design.LeftW - 16f, Design.ConsignRowH - 4f));
                Image rowBack = row.Root.gameObject.AddComponent<Image>();
                rowBack.color = RowBack;
                rowBack.raycastTarget = false;
                RanBagGrid.Outline(row.Root, SlotEdge);
                RectTransform icon = Place(row.Root, "Icon", new Vector4(4f, (Design.ConsignRowH - 4f - consignInnerH) * 0.5f, consignInnerH, consignInnerH));
                row.Icon = icon.gameObject.AddComponent<Image>();
                row.Icon.preserveAspect = true;
                row.Icon.raycastTarget = false;
                row.Icon.enabled = false;
                // Text width is the row width minus the icon column of 44, the button of 90 and 8
                // of padding. At LeftW 664 that is 506.
                float textW = Design.LeftW - 16f - 44f - 90f - 8f;
                row.Text = Line(row.Root, "Text", 44f, 0f, textW, Design.ConsignRowH - 4f, string.Empty, TextAnchor.MiddleLeft, TextOn, 11);
                WrapInside(row.Text);
                int captured = r;
                row.Button = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) =>
                    TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), row.Root, "Back",
                    new Vector4(Design.LeftW - 16f - Design.ButtonW - 4f, 3f, Design.ButtonW, Design.ConsignRowH - 10f),
                    Tr.T("รับคืน"), ButtonTint, () => OnSendBackPressed(captured));
                // Kept so RedrawConsign can change the caption depending on whether any of the
                // consignment has sold.
                row.ButtonLabel = row.Button.GetComponentInChildren<Text>();
                consignRows[r] = row;
            }

            // Right: own bag, 46px cells with page buttons, centered in its own panel.
            RectTransform right = Place(consignPane, "Right", new Vector4(Design.RightX, 0f, Design.RightW, Design.Height - Design.FilterY - 4f));
            // The right panel starts at RightX, which Fit places 6 after the left panel.
            Image rightBack = right.gameObject.AddComponent<Image>();
            rightBack.color = PanelBack;
            rightBack.raycastTarget = false;
            RanBagGrid.Outline(right, PanelEdge);
            Line(right, "BagTitle", 8f, 4f, Design.RightW - 16f, 22f, RanGameWord.Get("MODERN_INVENTORY_WINDOW_TEXT") + Tr.T(" - แตะเพื่อฝากขาย (ราคาขั้นต่ำ 10)"), TextAnchor.MiddleLeft, TextOn, 12);
            RanBagGrid.Style consignBagStyle = new RanBagGrid.Style
            {
                CellSize = Design.BagCell,
                CellPitch = Design.BagPitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "consignbag",
            };
            float bagGridW = RanBagGrid.Width((int)Design.BagCols, consignBagStyle);
            // Fill the panel under the title down to the page-button row, at least 3 rows.
            int bagRows = Mathf.Max(3, Mathf.FloorToInt((Design.BagPageY - 4f - (Design.BagGridY - 40f) + 4f) / Design.BagPitch));
            // The grid fills the height from y 32 down to the page buttons, with at least 3 rows.
            // At BagPageY 384, floor((384 - 4 - 32 + 4) / 50) = 7 rows. The grid is centred
            // horizontally in the 360-wide panel.
            bagPanel = RanBagPanel.Create(right, (Design.RightW - bagGridW) * 0.5f, Design.BagGridY - 40f, (int)Design.BagCols, bagRows, consignBagStyle,
                new Vector2(36f, Design.BagPageY), new Vector2(Design.BagPageW, Design.BagPageH),
                Design.BagPagePitch, Scale, Font, "consignbag");
            // A tap starts the consign flow for that cell. A hold shows the item's details
            // instead.
            bagPanel.View.CellTapped += OnBagCellTapped;
            bagPanel.View.CellHeld += OnBagCellHeld;
        }

        /// <summary>
        /// Market and inventory events are hooked only while the window is enabled. OnDisable
        /// unhooks the same three handlers, so a hidden window never redraws.
        /// </summary>
        private void OnEnable()
        {
            RanUnityClient.World.RanMarketClient.SearchResult += OnSearchResult;
            RanUnityClient.World.RanMarketClient.ConsignChanged += RedrawConsign;
            GameSession.ItemsChanged += RedrawConsign;
        }

        /// <summary>
        /// Must mirror OnEnable exactly, or the static events would keep calling into a disabled
        /// window.
        /// </summary>
        private void OnDisable()
        {
            RanUnityClient.World.RanMarketClient.SearchResult -= OnSearchResult;
            RanUnityClient.World.RanMarketClient.ConsignChanged -= RedrawConsign;
            GameSession.ItemsChanged -= RedrawConsign;
        }

        /// <summary>Open at the Search tab with a fresh search.</summary>
        public void ShowOpened()
        {
            Show();
            SelectTab(false);
            // Sends a first-page search straight away, subject to the DoSearch throttle.
            DoSearch(0);
        }

        /// <summary>
        /// Switches the pane visibility and swaps the active and inactive colours on both tab
        /// backgrounds and labels.
        /// </summary>
        private void SelectTab(bool consign)
        {
            consignTab = consign;
            if (searchPane != null) searchPane.gameObject.SetActive(!consign);
            if (consignPane != null) consignPane.gameObject.SetActive(consign);
            if (searchTabBack != null) searchTabBack.color = consign ? TabOff : TabOn;
            if (consignTabBack != null) consignTabBack.color = consign ? TabOn : TabOff;
            if (searchTabLabel != null) searchTabLabel.color = consign ? TextOff : TextOn;
            if (consignTabLabel != null) consignTabLabel.color = consign ? TextOn : TextOff;
            if (consign)
            {
                // Asks the server for the current consignment list, then draws whatever is already
                // cached. RedrawConsign runs again when the ConsignChanged event fires.
                RanUnityClient.World.RanMarketClient.SendConsignList();
                RedrawConsign();
            }
        }

        // ---------------- Search tab ----------------
        private void OnTypePressed()
        {
            // Cycles through the four filters. From index 3 it returns to 0.
            typeIndex = (typeIndex + 1) % TypeFilters.Length;
            if (typeLabel != null) typeLabel.text = Tr.T(TypeFilters[typeIndex].Label);
        }

        /// <summary>
        /// Validates the page, applies the throttle, then sends the search using the current type
        /// filter and the trimmed name.
        /// </summary>
        private void DoSearch(int page)
        {
            if (page < 0) return;
            // A page past the known page count is rejected only once a search has reported pages.
            // For example, with SearchPages 3, page 3 is refused. With SearchPages 0, any page of
            // 0 or more is sent.
            if (RanUnityClient.World.RanMarketClient.SearchPages > 0 && page >= RanUnityClient.World.RanMarketClient.SearchPages && page != 0) return;
            // A request inside the throttle window is dropped, and the notice line shows the
            // market client's text for code 319.
            if (Time.realtimeSinceStartup < nextSearchAt)
            {
                if (noticeText != null) noticeText.text = RanUnityClient.World.RanMarketClient.CodeText(319);
                return;
            }
            // The next allowed time is set before sending, so repeated clicks within SearchDelayMs
            // milliseconds are refused.
            nextSearchAt = Time.realtimeSinceStartup + RanUnityClient.World.RanMarketClient.SearchDelayMs / 1000f;
            (string Label, int SellType, int ItemType) filter = TypeFilters[typeIndex];
            int opType = filter.SellType;
            int itemType = filter.ItemType;
            // An empty or whitespace-only field sends an empty name.
            string name = nameField != null ? nameField.text.Trim() : string.Empty;
            RanUnityClient.World.RanMarketClient.SendSearch(opType, -1, itemType, -1, -1, 0, 0, page, name);
            if (noticeText != null) noticeText.text = string.Empty;
        }

        private void OnSearchResult(int code)
        {
            if (!IsOpen) return;
            // Code 300 redraws the result rows. Any other code only shows its text in the notice
            // line and leaves the previous rows as they are.
            if (code == 300)
            {
                RedrawSearch();
                return;
            }
            if (noticeText != null) noticeText.text = RanUnityClient.World.RanMarketClient.CodeText(code);
        }

        private void RedrawSearch()
        {
            List<RanUnityClient.World.RanMarketClient.SearchRow> results = RanUnityClient.World.RanMarketClient.SearchResults;
            for (int r = 0; r < rows.Length; r++)
            {
                ResultRow row = rows[r];
                bool used = r < results.Count;
                // Rows past the result count are hidden. With 5 results, rows 5 to 7 are switched
                // off.
                row.Root.gameObject.SetActive(used);
                if (!used) continue;
                RanUnityClient.World.RanMarketClient.SearchRow result = results[r];
                RanUnityClient.World.RanItemTable.Item data = RanUnityClient.World.RanItemTable.Get(result.Item.MainId, result.Item.SubId);
                row.Icon.sprite = data?.Icon;
                row.Icon.enabled = data?.Icon != null;
                RanItemPeek.Set(row.Icon, result.Item);
                string sellType = result.SellType == 1
                    ? RanGameWord.Get("MARKET_NAME_STATIC")
                    : Tr.T("ฝากขาย");
                // When the item table has no entry for the item, the row shows the raw
                // MainId/SubId pair instead of a name.
                row.Name.text = data != null ? $"{RanItemCustom.GradedName(data, result.Item)} x{result.Number}" : $"{result.Item.MainId}/{result.Item.SubId} x{result.Number}";
                row.Seller.text = $"{result.SellerName} [{sellType}]";
                row.Price.text = $"{result.Price:N0}";
            }
            if (pageText != null)
            {
                // The page counter is 1-based, and the total is at least 1. A page index of 0 with
                // 0 pages shows "1 / 1".
                pageText.text = $"{RanUnityClient.World.RanMarketClient.SearchPage + 1} / {Mathf.Max(1, RanUnityClient.World.RanMarketClient.SearchPages)}";
            }
            // The empty-result message replaces the notice only when SearchTotal is 0.
            if (noticeText != null && RanUnityClient.World.RanMarketClient.SearchTotal == 0) noticeText.text = Tr.T("ไม่พบผลการค้นหา");
        }

        private void OnBuyPressed(int index)
        {
            // The index is checked against the live result list, since a redraw may have shortened
            // it since the row was drawn.
            if (index < 0 || index >= RanUnityClient.World.RanMarketClient.SearchResults.Count) return;
            RanUnityClient.World.RanMarketClient.SearchRow row = RanUnityClient.World.RanMarketClient.SearchResults[index];
            // A player cannot buy their own listing. The notice shows the text for code 327
            // instead.
            if (row.SellerChaNum == GameSession.ChaNum)
            {
                RanHudMobile.Instance?.ShowNotice(RanUnityClient.World.RanMarketClient.CodeText(327));
                return;
            }
            // Stackable rows with more than one left ask for a quantity first.
            RanUnityClient.World.RanItemTable.Item data = RanUnityClient.World.RanItemTable.Get(row.Item.MainId, row.Item.SubId);
            // The numpad opens with both the default and the maximum set to the row's remaining
            // Number. A non-stacking item, or a single remaining unit, buys 1 directly.
            if (data != null && data.PileMax > 1 && row.Number > 1)
            {
                numpad.Open(Tr.T("จำนวน"), row.Number, row.Number, n => SendSearchBuy(row, (int)n));
                return;
            }
            SendSearchBuy(row, 1);
        }

        /// <summary>Routes a search-result buy: NPC store rows buy by store guid at the unit price,
        /// consignment rows buy by row guid at the total price.</summary>
        private static void SendSearchBuy(RanUnityClient.World.RanMarketClient.SearchRow row, int count)
        {
            // SellType 1 buys through SendRemoteBuy with the row's Guid and the unit price.
            if (row.SellType == 1)
            {
                RanUnityClient.World.RanMarketClient.SendRemoteBuy(row.Guid, count, row.Price, row.SellType);
            }
            else
            {
                // Every other sell type sends the total cost. For example, a price of 500 with a
                // count of 3 sends 1500.
                RanUnityClient.World.RanMarketClient.SendConsignBuy(row.RowGuid, count, row.Price * count, row.SellType);
            }
        }

        // ---------------- Consign tab ----------------
        private void RedrawConsign()
        {
            // Skips redraws while the window is closed or on the Search tab. SelectTab calls this
            // again when the Consign tab is opened.
            if (!IsOpen || !consignTab) return;
            // The slot count shown is at least 1, so the header never reads n/0.
            consignHeader.text = Tr.F("รายการฝากขายของฉัน {0}/{1}", RanUnityClient.World.RanMarketClient.ConsignRows.Count, Mathf.Max(1, RanUnityClient.World.RanMarketClient.ConsignSlots));
            List<RanUnityClient.World.RanMarketClient.ConsignRow> rowsList = RanUnityClient.World.RanMarketClient.ConsignRows;
            for (int r = 0; r < consignRows.Length; r++)
            {
                ConsignRowUi row = consignRows[r];
                bool used = r < rowsList.Count;
                row.Root.gameObject.SetActive(used);
                if (!used) continue;
                RanUnityClient.World.RanMarketClient.ConsignRow consign = rowsList[r];
                RanUnityClient.World.RanItemTable.Item data = RanUnityClient.World.RanItemTable.Get(consign.Item.MainId, consign.Item.SubId);
                row.Icon.sprite = data?.Icon;
                row.Icon.enabled = data?.Icon != null;
                RanItemPeek.Set(row.Icon, consign.Item);
                string timeText = consign.Expired ? Tr.T("หมดเวลา") : TimeLeft(consign.ExpireUnix);
                row.Text.text = data != null
                    ? $"{RanItemCustom.GradedName(data, consign.Item)}  {consign.Left}/{consign.Total}  {consign.Price:N0}  {timeText}"
                    : $"{consign.Item.MainId}/{consign.Item.SubId}  {consign.Left}/{consign.Total}  {consign.Price:N0}  {timeText}";
                // The button caption changes once any of the consignment has sold, when Left is
                // below Total. OnSendBackPressed sends the same request either way.
                row.ButtonLabel.text = consign.Left < consign.Total ? Tr.T("เก็บเงิน") : Tr.T("รับคืน");
            }
            // Draws the bag first, then copies its cells into bagCells so the tap and hold
            // handlers read the same items that are on screen.
            bagPanel.Draw();
            bagPanel.CopyRows(bagCells);
        }

        private static string TimeLeft(long expireUnix)
        {
            // Seconds left until expiry, by the server clock.
            long left = expireUnix - RanUnityClient.Ep1.Ep1ServerClock.UnixNow;
            if (left <= 0) return Tr.T("หมดเวลา");
            // Uses whole hours from 3600 seconds up and whole minutes below that. For example,
            // 5400 shows 1 hour and 3599 shows 59 minutes. Anything under 60 seconds shows 0
            // minutes.
            if (left >= 3600) return Tr.F("{0} ชม.", left / 3600);
            return Tr.F("{0} นาที", left / 60);
        }

        private void OnSendBackPressed(int index)
        {
            // The index is checked against the live list, and the consignment's Guid is sent.
            if (index < 0 || index >= RanUnityClient.World.RanMarketClient.ConsignRows.Count) return;
            RanUnityClient.World.RanMarketClient.SendConsignSendBack(RanUnityClient.World.RanMarketClient.ConsignRows[index].Guid);
        }

        private void OnBagCellTapped(int cell)
        {
            // Out-of-range cells and empty cells are ignored.
            if (cell < 0 || cell >= bagCells.Length || bagCells[cell] == null) return;
            GameSession.OwnedItem owned = bagCells[cell].Value;
            RanUnityClient.World.RanItemTable.Item data = RanUnityClient.World.RanItemTable.Get(owned.MainId, owned.SubId);
            // Items the table marks as non-exchangeable are refused with a notice. An item missing
            // from the table passes this check.
            if (data != null && !data.CanExchange)
            {
                RanHudMobile.Instance?.ShowNotice(RanUnityClient.World.RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"));
                return;
            }
            // Bound items are refused with a notice before the price numpad opens.
            if (owned.IsBound)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้ผูกติดตัว (ของจากไอเทมช็อป/ของเริ่มต้น) ห้ามแลกเปลี่ยน ขาย หรือส่งต่อ"));
                return;
            }
            // The suggested price is the item's SellPrice, but never below 10. An item missing
            // from the table starts at 10.
            long defaultPrice = Math.Max(10L, data != null ? data.SellPrice : 1);
            numpad.Open(RanUnityClient.World.RanGameText.Get("PRIVATE_MARKET_SELL_ITEMCOST"), defaultPrice, 99999999999L, price =>
            {
                // Prices below 10 are dropped without sending anything.
                if (price < 10L) return;
                if (owned.Count > 1)
                {
                    // Ask how many of the stack to consign.
                    int m = Math.Min(owned.Count, 9999);
                    // Stacks open a second numpad whose default and maximum are the stack count,
                    // capped at 9999. A stack of 25 offers 25.
                    numpad.Open(RanUnityClient.World.RanGameText.Get("SPLIT_ITEM"), m, m, n => RanUnityClient.World.RanMarketClient.SendConsignAdd(owned.Guid, (int)n, 0, price, 3), 1);
                }
                else
                {
                    RanUnityClient.World.RanMarketClient.SendConsignAdd(owned.Guid, 1, 0, price, 3);
                }
            }, 10L);
        }

        private void OnRowPressed(int index)
        {
            if (index < 0 || index >= RanUnityClient.World.RanMarketClient.SearchResults.Count) return;
            RanUnityClient.World.RanMarketClient.SearchRow row = RanUnityClient.World.RanMarketClient.SearchResults[index];
            // Looks for the HUD window owner among the parents first, then anywhere in the scene.
            // The press does nothing if neither search finds one.
            RanHudWindows owner = GetComponentInParent<RanHudWindows>() ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            if (owner == null) return;
            owner.ItemInfo.Display(row.Item, false, -1, true);
        }

        private void OnBagCellHeld(int cell)
        {
            // Uses the same owner lookup as OnRowPressed, but shows the item held in the bag cell.
            if (cell < 0 || cell >= bagCells.Length || bagCells[cell] == null) return;
            RanHudWindows owner = GetComponentInParent<RanHudWindows>() ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            if (owner == null) return;
            owner.ItemInfo.Display(bagCells[cell].Value, false, -1, true);
        }

        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text,
                          TextAnchor anchor, Color colour, int size)
        {
            // Shared text factory. The font size is scaled by Scale and never falls below MinFont.
            Text line = Place(parent, name, new Vector4(x, y, w, h)).gameObject.AddComponent<Text>();
            line.font = Font;
            line.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            line.alignment = anchor;
            line.color = colour;
            line.text = text;
            line.raycastTarget = false;
            // Overflow is allowed in both directions, so text is not clipped by its rectangle
            // here. WrapInside is applied separately to the columns that need it.
            line.horizontalOverflow = HorizontalWrapMode.Overflow;
            line.verticalOverflow = VerticalWrapMode.Overflow;
            return line;
        }

        /// <summary>
        /// Holds the widgets of one search-result row, built once in BuildSearchPane and refilled
        /// by RedrawSearch.
        /// </summary>
        private sealed class ResultRow
        {
            public RectTransform Root;
            public Image Icon;
            public Text Name;
            public Text Seller;
            public Text Price;
            public RectTransform BuyButton;
        }

        /// <summary>
        /// Holds the widgets of one consign row, built once in BuildConsignPane and refilled by
        /// RedrawConsign.
        /// </summary>
        private sealed class ConsignRowUi
        {
            public RectTransform Root;
            public Image Icon;
            public Text Text;
            public RectTransform Button;
            public Text ButtonLabel;
        }
    }
}
