/*
 * Builds and runs the seller's side of a player stall: a 24-slot sale grid mirroring
 * RanMarketClient.MySlots, a paged bag to list items from, title and open/close controls, and a
 * short log of sold lines. BuildContent creates every widget once; after that, Redraw repaints
 * everything from RanMarketClient and GameSession state whenever one of their events fires while
 * the window is enabled. User actions only send requests (title, open, close, register, remove)
 * and never change local state directly; the screen updates when the server's answer raises an
 * event. A stall licence item from the bag is tracked by GUID and re-resolved before opening,
 * since the bag can change between uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Seller's stall setup window: title, 24-slot sale grid (tap a filled slot
    /// to pull it back), a bag to list items from with a price, open/close, and a live
    /// sold-item log.</summary>
    public sealed class RanStallSetupWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in design pixels before scaling. The left panel spans 0 to 520 and the right
        /// panel spans 526 to 1030, leaving a 6px gap. Both panels take the full 486px height.
        /// </summary>
        private static class Design
        {
            public const float Width = 1030f;
            public const float Height = 486f;
            public const float LeftX = 0f;
            public const float LeftW = 520f;
            public const float RightX = 526f;
            public const float RightW = 504f;
            public const float TitleY = 6f;
            public const float TitleH = 34f;
            public const float TitleBtnW = 130f;
            /// <summary>
            /// Sale slots are 56px squares on a 64px stride, so each pair of neighbouring cells has
            /// an 8px gap.
            /// </summary>
            public const float SaleCell = 56f;
            public const float SalePitch = 64f;
            public const float SaleGridY = 52f;
            public const float OpenY = 316f;
            public const float ButtonW = 130f;
            public const float ButtonH = 40f;
            public const float ButtonY = 342f;
            public const float LogY = 390f;
            public const float LogH = 30f;
            public const float BagTitleY = 6f;
            public const float BagTitleH = 22f;
            public const float BagCell = 50f;
            public const float BagPitch = 54f;
            public const float BagGridY = 32f;
            /// <summary>
            /// Stored as a float like the other constants and cast to int wherever a column count
            /// is needed.
            /// </summary>
            public const float BagCols = 6f;
            public const float BagMoneyY = 412f;

            public const float BagPageW = 46f;
            public const float BagPageH = 30f;
            public const float BagPagePitch = 50f;
        }
        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];

        private static readonly Color PageTabActive = Ep1Theme.CopperDeep;
        private static readonly Color PageTabOff = Ep1Theme.Panel;
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color SlotBack = Ep1Theme.Deep;
        private static readonly Color SlotEdge = Ep1Theme.CopperDeep;
        /// <summary>
        /// A fixed tint used for the title, open and close buttons. It is not taken from the theme.
        /// </summary>
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);

        private RectTransform rightPanel;
        private InputField titleField;
        private RanBagGrid saleGrid;
        private RanBagPanel bagPanel;
        /// <summary>
        /// The three on-screen log rows. Row 0 shows the newest entry in log.
        /// </summary>
        private readonly Text[] logLines = new Text[3];

        private Text openButtonLabel;
        private Text stateText;
        private Text bagMoneyText;

        /// <summary>
        /// Holds at most 8 sold lines, oldest first. OnSoldLine drops the head once a ninth line
        /// arrives.
        /// </summary>
        private readonly List<string> log = new List<string>(8);
        /// <summary>
        /// Per-cell copy of the bag rows currently drawn, filled by bagPanel.CopyRows, so a tapped
        /// cell index maps back to its item. A null entry means the cell is empty.
        /// </summary>
        private readonly GameSession.OwnedItem?[] bagCells = new GameSession.OwnedItem?[300];

        protected override string Title => RanGameWord.Get("MARKET_NAME_STATIC");

        private RanNumpadModal numpad;  // own Body-hosted numpad
        /// <summary>
        /// GUID of the stall licence in the bag. A value of 0 means none has been found, and
        /// OnOpenPressed then refuses to open.
        /// </summary>
        private long licenseGuid;
        private GameObject saleLogButton;
        private GameObject offlineButton;
        // Set when the seller opens the window before a title exists: once the server's
        // first snapshot lands with a title, open automatically (one round trip instead
        // of two clicks).
        private bool openAfterTitle;
        private int bagPage;
        // A fixed-size window, so the base size IS the size.
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.95f;
        protected override float MaxScreenFraction => 0.95f;
        // RanAtlasWindow vertically centres the window by default; lift it slightly so
        // its full height sits just above screen centre instead.
        protected override float VerticalLift => 0.05f;

        protected override void BuildContent()
        {
            RectTransform left = Panel(Body, "Left", Design.LeftX, 0f, Design.LeftW, Design.Height);
            rightPanel = Panel(Body, "Right", Design.RightX, 0f, Design.RightW, Design.Height);

            // Title row: input box plus the Set Title button beside it.
            RectTransform titleHolder = Place(left, "TitleField", new Vector4(12f, Design.TitleY, 354f, Design.TitleH));
            Image titleBox = titleHolder.gameObject.AddComponent<Image>();
            titleBox.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            titleBox.raycastTarget = true;
            RanBagGrid.Outline(titleHolder, SlotEdge);
            Text titleText = TextAt(titleHolder, "Text", new Vector4(8f, 0f, 338f, Design.TitleH), string.Empty, TextAnchor.MiddleLeft, TextOn);
            titleText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            // Rich text is off so any markup a seller types in a title is shown as typed.
            titleText.supportRichText = false;
            titleField = titleHolder.gameObject.AddComponent<InputField>();
            titleField.textComponent = titleText;
            // Titles are capped at 32 characters on one line. OnSetTitlePressed trims the text
            // again before sending it.
            titleField.characterLimit = 32;
            titleField.lineType = InputField.LineType.SingleLine;

            RanPartyWindowParts.RectButton(
                Place, Scale,
                (p, n, r, c) => TextAt(p, n, r, c, TextAnchor.MiddleLeft, null),
                left, "SetTitle",
                new Vector4(378f, Design.TitleY, Design.TitleBtnW, Design.TitleH),
                Tr.T("ตั้งชื่อร้าน"), ButtonTint, OnSetTitlePressed);

            // Sale grid: 6x4 at 56px content/64px pitch centred within the 520px panel.
            RanBagGrid.Style saleStyle = new RanBagGrid.Style
            {
                CellSize = Design.SaleCell, CellPitch = Design.SalePitch,
                SlotBack = SlotBack, SlotEdge = SlotEdge, CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold, IdPrefix = "stallsale",
            };
            float gridW = RanBagGrid.Width(6, saleStyle);
            // 24 cells in 6 columns gives 4 rows. The x offset (520 - gridW) / 2 centres the grid
            // in the left panel.
            saleGrid = new RanBagGrid(left, (Design.LeftW - gridW) * 0.5f, Design.SaleGridY, 24, 6, Scale, Font, saleStyle);
            saleGrid.CellPressed += OnSaleCellTapped;
            saleGrid.CellHeld += OnSaleCellHeld;
            RectTransform openBtn = RanPartyWindowParts.RectButton(
                Place, Scale,
                (p, n, r, c) => TextAt(p, n, r, c, TextAnchor.MiddleLeft, null),
                left, "Open",
                new Vector4(378f, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                Tr.T("เปิดร้าน"), ButtonTint, OnOpenPressed);
            // The label is kept so Redraw can switch this single button between its open and close
            // captions.
            openButtonLabel = openBtn.GetComponentInChildren<Text>();

            stateText = Line(left, "State", 16f, Design.OpenY, Design.LeftW - 32f, Design.ButtonH,
                string.Empty, TextAnchor.MiddleLeft, TextOff, 12);

            RectTransform offlineBtn = RanPartyWindowParts.RectButton(
                Place, Scale,
                (p, n, r, c) => TextAt(p, n, r, c, TextAnchor.MiddleLeft, null),
                left, "OfflineVend",
                new Vector4(236f, Design.ButtonY, 130, Design.ButtonH),
                Tr.T("ออกเกม ร้านขายต่อ"), new Color(0.55f, 0.38f, 0.15f, 1f), OnOfflinePressed);
            offlineButton = offlineBtn.gameObject;
            // Starts hidden. Redraw shows it only while the stall is open and
            // RanMarketClient.OfflineVend is set.
            offlineButton.SetActive(false);
            saleLogButton = RanPartyWindowParts.RectButton(
                Place, Scale,
                (p, n, r, c) => TextAt(p, n, r, c, TextAnchor.MiddleLeft, null),
                left, "SaleLog",
                new Vector4(16f, Design.ButtonY, 130, Design.ButtonH),
                Tr.T("ประวัติการขาย"), new Color(0.2f, 0.34f, 0.28f, 1f),
                () => { RanHudWindows.Instance?.StallSaleLog.Show(); }).gameObject;
            saleLogButton.SetActive(RanMarketClient.OfflineVend);

            // Three rows at y = 390, 420 and 450, each 30px high. The last row ends at 480, inside
            // the 486px panel.
            for (int i = 0; i < logLines.Length; i++)
                logLines[i] = Line(left, "Log" + i, 16f, Design.LogY + i * Design.LogH, Design.LeftW - 32f, Design.LogH, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);

            // Right panel: bag management.
            Line(rightPanel, "BagTitle", 8f, Design.BagTitleY, Design.RightW - 16f, Design.BagTitleH,
                RanGameWord.Get("MODERN_INVENTORY_WINDOW_TEXT"), TextAnchor.MiddleLeft, TextOn,
                13);
            RanBagGrid.Style bagStyle = new RanBagGrid.Style
            {
                CellSize = Design.BagCell, CellPitch = Design.BagPitch,
                SlotBack = SlotBack, SlotEdge = SlotEdge, CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold, IdPrefix = "stallbag",
            };
            float bagGridW = RanBagGrid.Width((int)Design.BagCols, bagStyle);
            // The bag is shown 6 columns by 7 rows per page, with page tabs placed by the given
            // offset, tab size and 50px tab pitch.
            bagPanel = RanBagPanel.Create(
                rightPanel, (Design.RightW - bagGridW) * 0.5f, Design.BagGridY,
                (int)Design.BagCols, 7, bagStyle,
                new Vector2(192f, 2f),
                new Vector2(46f, 30f), Design.BagPagePitch,
                Scale, Font, "stallbag");
            bagPanel.View.CellTapped += OnBagCellTapped;
            bagPanel.View.CellHeld += OnBagCellHeld;

            bagMoneyText = Line(rightPanel, "BagMoney", 16f, Design.BagMoneyY, Design.RightW - 32f, 40f,
                string.Empty, TextAnchor.MiddleLeft, Gold, 15);

            // Created last under Body, so in UGUI sibling order it draws above the panels built
            // before it.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
        }

        /// <summary>
        /// Each subscription here is undone in OnDisable. A hidden window therefore never redraws.
        /// Show also calls Redraw, so the screen catches up on reopen.
        /// </summary>
        private void OnEnable()
        {
            RanMarketClient.StallSetupChanged += Redraw;
            RanMarketClient.StallOpened += Redraw;
            RanMarketClient.StallClosed += Redraw;
            RanMarketClient.MySoldLine += OnSoldLine;
            GameSession.ItemsChanged += Redraw;
            GameSession.MoneyChanged += Redraw;
        }

        private void OnDisable()
        {
            RanMarketClient.StallSetupChanged -= Redraw;
            RanMarketClient.StallOpened -= Redraw;
            RanMarketClient.StallClosed -= Redraw;
            RanMarketClient.MySoldLine -= OnSoldLine;
            GameSession.ItemsChanged -= Redraw;
            GameSession.MoneyChanged -= Redraw;
        }

        /// <summary>
        /// Remembers the licence the window was opened from. The title box is filled from the
        /// server's title only when empty, so text already typed is kept. Show then redraws, and
        /// ResolveLicense inside Show may replace this GUID if the item is no longer in the bag.
        /// </summary>
        public void ShowFor(GameSession.OwnedItem license)
        {
            licenseGuid = license.Guid;
            if (titleField != null && string.IsNullOrEmpty(titleField.text))
                titleField.text = RanMarketClient.MyTitle;
            Show();
            Redraw();
        }

        public override void Show()  // Override, NOT `new` - Hide() dispatches virtually.
        {
            base.Show();
            ResolveLicense();
            Redraw();
        }

        /// <summary>
        /// Keeps the current licence while its GUID is still in the bag. Otherwise it scans the bag
        /// twice. Pass 0 accepts only licences with ReModel == 1 or a time limit. Pass 1 accepts
        /// any licence. For example, a bag holding a plain licence and a time-limited one picks the
        /// time-limited one, and a bag with only the plain one picks it on pass 1. If no licence is
        /// found, licenseGuid stays 0.
        /// </summary>
        private void ResolveLicense()
        {
            IReadOnlyList<GameSession.OwnedItem> bag = GameSession.Bag;
            if (licenseGuid != 0 && bag.Any(o => o.Guid == licenseGuid)) return;
            licenseGuid = 0;
            for (int pass = 0; pass < 2 && licenseGuid == 0; pass++)
                foreach (GameSession.OwnedItem row in bag)
                {
                    RanItemTable.Item item = RanItemTable.Get(row.MainId, row.SubId);
                    if (item == null || !item.IsPrivateMarketLicense) continue;
                    if (pass == 0 && (item.ReModel != 1 && !item.IsTimeLimit)) continue;
                    licenseGuid = row.Guid;
                    return;
                }
        }

        /// <summary>
        /// Repaints the whole window from shared state. The right panel is hidden while the stall
        /// is open, so bag listing is only reachable while closed.
        /// </summary>
        private void Redraw()
        {
            if (!IsOpen) return;
            bool open = RanMarketClient.MyStallOpen;
            rightPanel.gameObject.SetActive(!open);
            if (openButtonLabel != null) openButtonLabel.text = open ? Tr.T("ปิดร้าน") : Tr.T("เปิดร้าน");
            if (offlineButton != null) offlineButton.SetActive(open && RanMarketClient.OfflineVend);
            if (saleLogButton != null) saleLogButton.SetActive(RanMarketClient.OfflineVend);
            // The title is sent first, so this fires on the next snapshot the server pushes.
            if (openAfterTitle && !open && !string.IsNullOrWhiteSpace(RanMarketClient.MyTitle))
            {
                // Cleared before calling OnOpenPressed. That call sends an open request, and the
                // flag must not trigger a second one on later redraws.
                openAfterTitle = false;
                OnOpenPressed();
            }
            stateText.text = open
                ? (RanMarketClient.OfflineVend && RanMarketClient.MyStallOffline
                    ? Tr.T("กำลังขาย - เดินไม่ได้ · ออกเกมแล้วร้านยังขายต่อ")
                    : Tr.T("กำลังขาย - เดินไม่ได้จนกว่าจะปิดร้าน"))
                : Tr.T("แตะช่องกระเป๋า = วางขาย · แตะช่องขาย = เอาออก");
            // The grid is cleared first so slots the server has since emptied do not keep old
            // icons.
            saleGrid.Clear();
            for (int i = 0; i < 24; i++)
            {
                RanMarketClient.SaleSlot slot = RanMarketClient.MySlots[i];
                // Empty slots still get a badge call with false, so a badge left over from a sold
                // item is removed.
                if (slot == null) { RanStallWindow.SetSoldBadge(saleGrid, i, false, Scale, Font); continue; }
                RanItemTable.Item item = RanItemTable.Get(slot.Item.MainId, slot.Item.SubId);
                saleGrid.SetItem(i, item?.Icon ?? RanItemTable.UnknownIcon, slot.Number, RanItemCustom.DisplayGrade(slot.Item));
                // A sold slot keeps its icon but is dimmed and badged, rather than being cleared.
                if (slot.Sold) saleGrid.SetDim(i, true);
                RanStallWindow.SetSoldBadge(saleGrid, i, slot.Sold, Scale, Font);
            }
            if (!open)
            {
                // Bag items already up for sale are dimmed.
                bagPanel.Draw(row => new ValueTuple<bool, string, Color?>(IsRegistered(row.Guid), null, null));
                bagPanel.CopyRows(bagCells);
                bagMoneyText.text = $"{RanGameWord.Get("MODERN_INVENTORY_WINDOW_TEXT")}: {GameSession.Money:N0}";
            }
            // Fills rows newest-first. With 5 entries, rows show log[4], log[3] and log[2]. With 1
            // entry, rows 1 and 2 are blank.
            for (int i = 0; i < logLines.Length; i++)
                logLines[i].text = i < log.Count ? log[log.Count - 1 - i] : string.Empty;
        }

        /// <summary>
        /// A linear scan over the sale slots for an item GUID. Empty slots are skipped.
        /// </summary>
        private static bool IsRegistered(long guid)
        {
            foreach (RanMarketClient.SaleSlot s in RanMarketClient.MySlots)
                if (s != null && s.Item.Guid == guid) return true;
            return false;
        }

        private void OnSoldLine(string line)
        {
            log.Add(line);
            if (log.Count > 8) log.RemoveAt(0);
            Redraw();
        }

        private void OnSetTitlePressed()
        {
            // A missing field counts as empty, so the notice is shown and nothing is sent.
            string title = titleField != null ? titleField.text.Trim() : string.Empty;
            if (title.Length == 0)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("PRIVATE_MARKET_SELL_WINDOW_TEXTBOX"));
                return;
            }
            RanMarketClient.SendTitle(licenseGuid, title);
        }

        /// <summary>
        /// Works only while the stall is open and the server reports it as able to sell offline.
        /// The window hides first, then the world is left through the escape menu if one exists.
        /// Otherwise the network is dropped, with RanConnectionWatch.ExpectDisconnect called before
        /// Disconnect.
        /// </summary>
        private void OnOfflinePressed()
        {
            if (!RanMarketClient.MyStallOpen) return;
            if (!RanMarketClient.MyStallOffline)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.Pick("ใบอนุญาตนี้ขายต่อตอนออฟไลน์ไม่ได้ ต้องใช้ใบอนุญาตร้านพรีเมียม", "This licence cannot keep selling offline - a premium store licence is needed"));
                return;
            }
            Hide();
            RanEscMenu esc = UnityEngine.Object.FindFirstObjectByType<RanEscMenu>();
            if (esc != null) esc.LeaveWorldKeepingSession();
            else if (NetworkManager.Instance != null) { RanConnectionWatch.ExpectDisconnect(); NetworkManager.Instance.Disconnect(); }
        }

        /// <summary>
        /// One button serves both open and close. The checks run in order: close if already open,
        /// then the GM permission, then the title, then the licence.
        /// </summary>
        private void OnOpenPressed()
        {
            if (RanMarketClient.MyStallOpen) { RanMarketClient.SendClose(); return; }
            if (!RanMarketClient.AllowedByGm)
            {
                RanHudMobile.Instance?.ShowNotice(RanMarketClient.OpenFbText(6));
                return;
            }
            if (string.IsNullOrWhiteSpace(RanMarketClient.MyTitle))
            {
                // With no title on the server yet, the typed title is sent and openAfterTitle is
                // set. Redraw then completes the open once a snapshot carries the title. The
                // licence is resolved first so SendTitle gets a current GUID.
                string typed = titleField != null ? titleField.text.Trim() : string.Empty;
                if (typed.Length == 0)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องตั้งชื่อร้านก่อนถึงจะเปิดร้านได้"));
                    return;
                }
                ResolveLicense();
                RanMarketClient.SendTitle(licenseGuid, typed);
                openAfterTitle = true;
                return;
            }
            ResolveLicense();
            // Open is only sent with a licence GUID that is non-zero and present in the bag.
            if (licenseGuid == 0) { RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องมีใบอนุญาตตั้งร้านในกระเป๋าก่อน")); return; }
            RanMarketClient.SendOpen(licenseGuid);
        }

        private void OnBagCellTapped(int cell)
        {
            // Guards both the array bounds and empty cells. The stored value is copied out, so the
            // callbacks below capture a fixed item.
            if (cell < 0 || cell >= bagCells.Length || bagCells[cell] == null) return;
            GameSession.OwnedItem owned = bagCells[cell].Value;
            // While the stall is open, the info popup gets no action, so items cannot be listed.
            Action list = RanMarketClient.MyStallOpen ? null : new Action(() => ListForSale(owned));
            ShowInfo(owned, Tr.T("วางขาย"), list);
        }

        /// <summary>
        /// Runs later from the info popup, so the open state is checked again. The licence itself,
        /// items marked not exchangeable, and GM-generated items are refused with a notice. A
        /// locked inventory returns with no notice.
        /// </summary>
        private void ListForSale(GameSession.OwnedItem owned)
        {
            if (RanMarketClient.MyStallOpen) return;
            if (owned.Guid == licenseGuid)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"));
                return;
            }
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            if (item != null && !item.CanExchangeEp1)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"));
                return;
            }
            if (RanTradeClient.InvenLocked()) return;
            if (owned.IsGmGen)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"));
                return;
            }
            // The suggested price is the item's sell price, raised to at least 1. A sell price of
            // 0, or an unknown item, gives 1.
            long defaultPrice = Math.Max(1L, item != null ? item.SellPrice : 1L);

            numpad.Open(RanGameText.Get("PRIVATE_MARKET_SELL_ITEMCOST"), defaultPrice, 99999999999L, price =>
            {
                // Cancelled.
                if (price < 0) return;
                // A stack asks how many to list.
                if (owned.Count > 1)
                    numpad.Open(RanGameText.Get("SPLIT_ITEM"), owned.Count, owned.Count, n => RanMarketClient.SendRegItem(owned.Guid, price, (int)n), 1, null);
                else
                    RanMarketClient.SendRegItem(owned.Guid, price, 1);
            }, 0L, null);
        }

        /// <summary>
        /// The popup's remove action captures the cell index. RemoveFromSale re-checks the open
        /// state when the action is used.
        /// </summary>
        private void OnSaleCellTapped(int cell)
        {
            if (cell < 0 || cell >= 24 || RanMarketClient.MySlots[cell] == null) return;
            ShowInfo(RanMarketClient.MySlots[cell].Item, Tr.T("เอาออก"), () => RemoveFromSale(cell));
        }

        private void RemoveFromSale(int cell)
        {
            if (RanMarketClient.MyStallOpen)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_OPEN_FB_ALREADY"));
                return;
            }
            // The index is already checked to be within 0 to 23, so the byte cast keeps its value.
            RanMarketClient.SendDisItem((byte)cell);
        }

        /// <summary>
        /// A hold behaves like a tap, so both input modes open the same popup.
        /// </summary>
        private void OnBagCellHeld(int cell)
        {
            OnBagCellTapped(cell);
        }

        private void OnSaleCellHeld(int cell)
        {
            OnSaleCellTapped(cell);
        }

        private void ShowInfo(GameSession.OwnedItem owned, string actionLabel = null, Action action = null)
        {
            // Uses the RanHudWindows above this window, and falls back to a scene search when
            // there is none. The object cast makes the null test a plain reference check.
            RanHudWindows windows = GetComponentInParent<RanHudWindows>() ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            if ((object)windows == null) return;
            windows.ItemInfo.Display(owned, false, -1, true, default(GameSession.OwnedItem), actionLabel, action);
        }

        /// <summary>
        /// Panel backgrounds do not take raycasts, so taps reach the grids and buttons placed on
        /// them.
        /// </summary>
        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, h));
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = PanelBack;
            img.raycastTarget = false;
            RanBagGrid.Outline(rt, PanelEdge);
            return rt;
        }

        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text, TextAnchor anchor, Color colour, int size)
        {
            Text t = Place(parent, name, new Vector4(x, y, w, h)).gameObject.AddComponent<Text>();
            // The point size is scaled by the window's Scale but never drops below MinFont.
            // Overflow is enabled on both axes, so long text spills past its rectangle instead of
            // wrapping or being cut.
            t.font = Font; t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale)); t.alignment = anchor;
            t.color = colour; t.text = text; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
    }
}
