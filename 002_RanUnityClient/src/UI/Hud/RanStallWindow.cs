/*
 * Two popup windows built on RanAtlasWindow. The stall window reads the static browse state of
 * RanMarketClient (seller, title, rows) into a 24-cell, 6-column grid and redraws whenever
 * BrowseReceived fires while it is enabled. A tap opens the shared item-info window with a buy
 * callback, and buying ends in RanMarketClient.SendBuy, through a numpad for stacks. The reset
 * window snapshots the session's six stats when ShowFor runs, fills the per-stat return amounts
 * evenly or from +/- buttons, and Ok sends one of two reset requests. ShowFor writes to controls
 * made in BuildContent, so BuildContent must have run first.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Ep1;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Popup item browse of someone's personal market stall.</summary>
    public sealed class RanStallWindow : RanAtlasWindow
    {
        protected override string Title => RanGameWord.Get("MARKET_NAME_STATIC");
        /// <summary>
        /// Matches Design.Width and Design.Height, which size the background; the numpad is also
        /// built from this value, so these should change together.
        /// </summary>
        protected override Vector2 ClientSize => new Vector2(520f, 400f);
        protected override float HeightFraction => 0.82f;

        private Text headerText, infoText, hintText, emptyText;
        private RanBagGrid grid;
        private RanNumpadModal numpad;
        /// <summary>
        /// Row whose details are in infoText; Redraw clears it when a refreshed row list no longer
        /// contains it according to List.Contains.
        /// </summary>
        private RanMarketClient.SaleSlot infoRow;
        /// <summary>
        /// Maps grid cell index to sale row: shown[i] is drawn in cell i, and the list never holds
        /// more than the grid's 24 cells.
        /// </summary>
        private readonly List<RanMarketClient.SaleSlot> shown = new List<RanMarketClient.SaleSlot>(24);

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image tint = back.gameObject.AddComponent<Image>();
            tint.color = PanelBack;
            tint.raycastTarget = false;
            RanBagGrid.Outline(back, PanelEdge);

            headerText = Line(Body, "Header", 12f, Design.HeaderY, Design.Width - 24f, Design.HeaderH,
                string.Empty, TextAnchor.MiddleLeft, Gold, 14);
            RanBagGrid.Style style = new RanBagGrid.Style
            {
                CellSize = Design.Cell,
                CellPitch = Design.Pitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "stallbuy"
            };
            // The grid is centred horizontally in the 520-wide body using its computed width for 6
            // columns.
            float gridWidth = RanBagGrid.Width(6, style);
            grid = new RanBagGrid(Body, (Design.Width - gridWidth) * 0.5f, Design.GridY,
                24, 6, Scale, Font, style);
            grid.CellPressed += OnCellTapped;
            // Hold and tap lead to the same handler, so both open the item-info window.
            grid.CellHeld += OnCellHeld;

            float gridHeight = RanBagGrid.Height(24, 6, style);
            // Centred vertically within the grid band as well as horizontally.
            emptyText = Line(Body, "Empty", 12f, Design.GridY + gridHeight * 0.5f - 20f,
                Design.Width - 24f, 40f, string.Empty, TextAnchor.MiddleCenter, TextOff, 14);
            // Stays hidden until Redraw finds no row to show, and is then shown in place of the
            // grid.
            emptyText.gameObject.SetActive(false);

            infoText = Line(Body, "Info", 12f, Design.InfoY, Design.Width - 24f, Design.InfoH,
                string.Empty, TextAnchor.UpperLeft, TextOn, 12);
            hintText = Line(Body, "Hint", 12f, Design.HintY, Design.Width - 24f, Design.HintH,
                Tr.T("แตะสินค้า = ซื้อ · กดค้าง = ดูรายละเอียด"), TextAnchor.MiddleLeft, TextOff, 11);

            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
        }

        /// <summary>
        /// The handler is attached only while the component is enabled; Redraw still returns early
        /// if the window is not open.
        /// </summary>
        private void OnEnable() { RanMarketClient.BrowseReceived += Redraw; }
        private void OnDisable() { RanMarketClient.BrowseReceived -= Redraw; }
        /// <summary>
        /// Show comes first because Redraw returns at once unless IsOpen.
        /// </summary>
        public void ShowBrowse() { Show(); Redraw(); }

        /// <summary>
        /// A null row is not sold out, and a row counts as sold once Sold is set or its stock is
        /// zero or negative, e.g. Sold false with Number 0 is still sold out.
        /// </summary>
        public static bool IsSoldOut(RanMarketClient.SaleSlot row) { return row != null && (row.Sold || row.Number <= 0); }

        /// <summary>
        /// Public and static so any RanBagGrid can use it. Bad or empty cells are ignored, the
        /// badge is created only the first time it is needed, and after that it is only toggled.
        /// Moving it to last sibling keeps it drawn above content the grid adds to the cell later.
        /// </summary>
        public static void SetSoldBadge(RanBagGrid grid, int cell, bool sold, float scale, Font font)
        {
            if (grid == null || cell < 0 || cell >= grid.Cells || grid.CellRects[cell] == null) return;
            RectTransform cellRect = grid.CellRects[cell];
            Transform existing = cellRect.Find(SoldBadgeName);
            if (existing == null) { if (!sold) return; existing = BuildSoldBadge(cellRect, scale, font); }
            if (sold) { existing.SetAsLastSibling(); Text label = existing.GetComponentInChildren<Text>(true); if (label != null) label.text = Tr.T("ขายแล้ว"); }
            existing.gameObject.SetActive(sold);
        }

        /// <summary>
        /// Builds a dark veil stretched over the whole cell, with a centred red band and a bold
        /// label inside it. None of the three receives raycasts, so taps still reach the cell
        /// beneath. The veil carries SoldBadgeName, so SetSoldBadge finds it with Find next time.
        /// Example: scale 1.5 gives a band 27 units high and font size 18.
        /// </summary>
        private static Transform BuildSoldBadge(RectTransform cellRect, float scale, Font font)
        {
            GameObject veil = new GameObject(SoldBadgeName, typeof(RectTransform), typeof(Image));
            RectTransform veilRect = veil.GetComponent<RectTransform>();
            veilRect.SetParent(cellRect, false);
            veilRect.anchorMin = Vector2.zero; veilRect.anchorMax = Vector2.one;
            veilRect.offsetMin = Vector2.zero; veilRect.offsetMax = Vector2.zero;
            Image veilImage = veil.GetComponent<Image>();
            veilImage.color = SoldShade; veilImage.raycastTarget = false;

            const float bandHeight = 18f;
            GameObject band = new GameObject("Band", typeof(RectTransform), typeof(Image));
            RectTransform bandRect = band.GetComponent<RectTransform>();
            bandRect.SetParent(veilRect, false);
            bandRect.anchorMin = new Vector2(0f, 0.5f); bandRect.anchorMax = new Vector2(1f, 0.5f);
            bandRect.pivot = new Vector2(0.5f, 0.5f);
            bandRect.sizeDelta = new Vector2(0f, bandHeight * scale);
            bandRect.anchoredPosition = Vector2.zero;
            Image bandImage = band.GetComponent<Image>();
            bandImage.color = SoldBand; bandImage.raycastTarget = false;

            GameObject label = new GameObject("Text", typeof(RectTransform), typeof(Text));
            RectTransform labelRect = label.GetComponent<RectTransform>();
            labelRect.SetParent(bandRect, false);
            labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero; labelRect.offsetMax = Vector2.zero;
            Text text = label.GetComponent<Text>();
            text.font = font;
            // Max keeps the font size at least 1 when the scale is tiny.
            text.fontSize = Mathf.Max(1, Mathf.RoundToInt(12f * scale));
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = SoldText;
            text.text = Tr.T("ขายแล้ว");
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return veilRect;
        }

        /// <summary>
        /// A seller number of 0 means no browse target, so a session number of 0 never counts as
        /// the owner.
        /// </summary>
        private static bool ViewerIsOwner =>
            RanMarketClient.BrowseSellerChaNum != 0 &&
            RanMarketClient.BrowseSellerChaNum == GameSession.ChaNum;

        /// <summary>
        /// Refills everything from the current browse state: header, hint, grid cells, sold badges,
        /// empty message, and the info line.
        /// </summary>
        private void Redraw()
        {
            if (!IsOpen) return;
            // The seller name is null when the manager or the player is missing, and the header
            // then shows only the title.
            string sellerName = RemotePlayerManager.Instance?.GetPlayer(
                RanMarketClient.BrowseSellerChaNum)?.DisplayName;
            headerText.text = string.IsNullOrEmpty(sellerName)
                ? RanMarketClient.BrowseTitle
                : RanMarketClient.BrowseTitle + " - " + sellerName;
            bool owner = ViewerIsOwner;
            hintText.text = owner
                ? Tr.T("ร้านของคุณ · แตะสินค้า = ดูรายละเอียด")
                : Tr.T("แตะสินค้า = ซื้อ · กดค้าง = ดูรายละเอียด");

            // Both are cleared together so shown indices stay aligned with grid cells.
            shown.Clear();
            grid.Clear();
            foreach (RanMarketClient.SaleSlot row in RanMarketClient.BrowseRows)
            {
                if (row == null) continue;
                bool sold = IsSoldOut(row);
                // A buyer never sees a sold-out entry: it is no longer purchasable. The owner
                // still sees it.
                if (sold && !owner) continue;
                // The cell is taken from the number of rows already shown, so skipped rows leave
                // no gaps.
                int cell = shown.Count;
                // Rows after the 24th are ignored.
                if (cell >= 24) break;
                shown.Add(row);
                RanItemTable.Item item = RanItemTable.Get(row.Item.MainId, row.Item.SubId);
                // An unknown item gives a null icon, but the count and grade are still set.
                grid.SetItem(cell, item?.Icon, row.Number, RanItemCustom.DisplayGrade(row.Item));
                // Only the owner reaches this point with a sold row, so dimming is for the owner's
                // view.
                if (sold) grid.SetDim(cell, true);
            }
            // Every cell is visited, not only the shown ones, so a badge left from an earlier draw
            // is hidden on cells that are now empty or hold an unsold row.
            for (int i = 0; i < 24; i++) SetSoldBadge(grid, i, i < shown.Count && IsSoldOut(shown[i]), Scale, Font);

            bool empty = shown.Count == 0;
            grid.SetVisible(!empty);
            emptyText.gameObject.SetActive(empty);
            emptyText.text = empty
                ? Tr.T("ของในร้านนี้ขายหมดแล้ว")
                : string.Empty;

            // Keeps the info line in step with the refreshed rows: it is cleared if its row is
            // gone, otherwise rewritten with the row's current values.
            if (infoRow != null && !shown.Contains(infoRow))
            {
                infoRow = null;
                infoText.text = string.Empty;
            }
            else if (infoRow != null) InfoLine(infoRow);
        }

        private const string SoldBadgeName = "SoldBadge";

        private void OnCellTapped(int cell)
        {
            // Cells beyond the shown rows are empty and do nothing.
            if (cell < 0 || cell >= shown.Count) return;
            RanMarketClient.SaleSlot row = shown[cell];
            if (row == null) return;
            // A tap opens the item-information window; the buy action feeds its button slot.
            infoRow = row;
            InfoLine(row);
            RanHudWindows windows = GetComponentInParent<RanHudWindows>()
                ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            // No buy callback is passed for a sold row or when the viewer owns the stall. The
            // closure keeps this row object even if a later Redraw replaces the list.
            Action buyAction = IsSoldOut(row) || ViewerIsOwner ? null : () => BuyRow(row);
            windows?.ItemInfo.Display(row.Item, false, -1, true,
                default, Tr.F("ซื้อ ({0:N0})", row.Price), buyAction);
        }

        /// <summary>
        /// Writes name, price and quantity on one text; an unknown item empties the text. Sold rows
        /// get a coloured suffix through rich text.
        /// </summary>
        private void InfoLine(RanMarketClient.SaleSlot row)
        {
            RanItemTable.Item item = RanItemTable.Get(row.Item.MainId, row.Item.SubId);
            if (item == null) { infoText.text = string.Empty; return; }
            string line = RanItemCustom.GradedName(item, row.Item) + "\n" +
                          $"{RanGameWord.Get("PRIVATE_MARKET_SELL_WINDOW_STATICTEXT")}: {row.Price:N0}   " +
                          $"{Tr.T("จำนวน")}: {row.Number}";
            if (IsSoldOut(row)) line += "   <color=#ff8a80>" + Tr.T("ขายแล้ว") + "</color>";
            infoText.text = line;
        }

        /// <summary>
        /// Checks again at press time, since the row may have sold out after the info window
        /// opened. A locked inventory returns without any notice.
        /// </summary>
        private void BuyRow(RanMarketClient.SaleSlot row)
        {
            if (IsSoldOut(row))
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_BUY_FB_SOLD"));
                return;
            }
            if (RanTradeClient.InvenLocked()) return;
            RanItemTable.Item item = RanItemTable.Get(row.Item.MainId, row.Item.SubId);
            // Seller and slot are read now, so a browse refresh while the numpad is open does not
            // change which stall slot the purchase goes to.
            int seller = RanMarketClient.BrowseSellerChaNum;
            byte salePos = row.SalePos;
            // Stackable rows go through the numpad so the buyer can take a partial stock.
            if (item != null && item.PileMax > 1 && row.Number > 1)
            {
                // Opens with the row's stock passed as both numeric arguments; the amount the
                // callback receives is cast to int for SendBuy. Non-stackable items or a single
                // unit skip this and buy 1.
                numpad.Open(Tr.T("จำนวน"), row.Number, row.Number,
                    n => RanMarketClient.SendBuy(seller, salePos, (int)n));
                return;
            }
            RanMarketClient.SendBuy(seller, salePos, 1);
        }

        private void OnCellHeld(int cell) { OnCellTapped(cell); }

        /// <summary>
        /// Places a text in design units. The size is scaled but never below MinFont, and overflow
        /// is enabled so text is not clipped by its box.
        /// </summary>
        private Text Line(RectTransform parent, string name, float x, float y, float w, float h,
            string text, TextAnchor anchor, Color colour, int size = 12)
        {
            Text field = Place(parent, name, new Vector4(x, y, w, h)).gameObject.AddComponent<Text>();
            field.font = Font;
            field.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            field.alignment = anchor;
            field.color = colour;
            field.text = text;
            field.raycastTarget = false;
            field.horizontalOverflow = HorizontalWrapMode.Overflow;
            field.verticalOverflow = VerticalWrapMode.Overflow;
            return field;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color SlotBack = Ep1Theme.Deep;
        private static readonly Color SlotEdge = Ep1Theme.CopperDeep;
        /// <summary>
        /// Colours for the sold badge: a translucent black veil, a mostly opaque red band, and
        /// near-white text.
        /// </summary>
        private static readonly Color SoldShade = new UnityEngine.Color(0f, 0f, 0f, 0.45f);
        private static readonly Color SoldBand = new UnityEngine.Color(0.55f, 0.08f, 0.08f, 0.88f);
        private static readonly Color SoldText = new UnityEngine.Color(1f, 0.92f, 0.86f, 1f);

        /// <summary>
        /// Layout in design units, with the header, grid, info and hint stacked by increasing Y;
        /// the grid band runs from 38 to 300.
        /// </summary>
        private static class Design
        {
            public const float Width = 520f, Height = 400f;
            public const float HeaderY = 4f, HeaderH = 28f;
            public const float Cell = 56f, Pitch = 64f;
            public const float GridY = 38f;
            public const float InfoY = 300f, InfoH = 56f;
            public const float HintY = 360f, HintH = 30f;
        }
    }

    /// <summary>
    /// Applies a stats/skill reset card and, for selectable cards, lets the player pick which
    /// stat points to return.
    /// </summary>
    public sealed class RanStatsResetWindow : RanAtlasWindow
    {
        protected override string Title => Tr.T("รีเซ็ตสเตตัส/สกิล");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float BackdropAlpha => 0.45f;
        protected override float HeightFraction => 0.62f;
        protected override float MaxScreenFraction => 0.85f;

        /// <summary>
        /// Index of the stat that gets no row, so rows[4] and rowValue[4] stay null, and loops over
        /// the rows skip null entries.
        /// </summary>
        private const int IntStat = 4;
        private const int DrawnRows = 5;
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Warn = new Color(1.00f, 0.72f, 0.35f);

        /// <summary>
        /// Order matches spent and chosen as filled in ShowFor: index 0 to 5 is power, strength,
        /// spirit, dex, intelligence, stamina.
        /// </summary>
        private static readonly string[] StatWords =
        {
            "พลังโจมตี(POW)", "พลังกาย(STR)", "พลังจิต(SPI)", "ความคล่องแคล่ว(DEX)",
            "สติปัญญา(INT)", "ความอดทน(STA)"
        };

        private GameSession.OwnedItem card;
        private RanItemTable.Item def;
        private bool chooseMode;
        /// <summary>
        /// Snapshot of the session's stat values, taken when ShowFor runs; it is the upper bound
        /// for each entry of chosen.
        /// </summary>
        private readonly int[] spent = new int[6];
        /// <summary>
        /// Points to return for each stat; only chooseMode sends them, and the header text in
        /// ShowFor uses CureVolume rather than these values.
        /// </summary>
        private readonly int[] chosen = new int[6];
        private readonly Text[] rowValue = new Text[6];
        private readonly GameObject[] rows = new GameObject[6];
        private Text head;
        private Text warning, remain;

        /// <summary>
        /// The background receives raycasts so clicks inside the window do not pass to UI behind
        /// it. The five stat rows sit at y 50, 84, 118, 152 and 186, so the last one ends at 216,
        /// just above Remain at 222.
        /// </summary>
        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image tint = back.gameObject.AddComponent<Image>();
            tint.color = PanelBack;
            tint.raycastTarget = true;
            RanPartyWindowParts.Outline(back, PanelEdge);
            head = TextAt(Body, "Head", new Vector4(10f, 6f, Design.Width - 20f, 40f),
                string.Empty, TextAnchor.UpperLeft, TextOn);
            head.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            head.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(head);
            float y = 50f;
            for (int i = 0; i < 6; i++)
            {
                if (i == IntStat) { continue; }                 // the INT stat has no row
                // A copy is taken per iteration; capturing the for variable itself would make
                // every lambda see its final value.
                int stat = i;
                RectTransform row = Place(Body, "Row" + i, new Vector4(10f, y, Design.Width - 20f, 30f));
                rows[i] = row.gameObject;
                Image rowBack = row.gameObject.AddComponent<Image>();
                rowBack.color = new Color(0.13f, 0.135f, 0.15f, 1f);
                rowBack.raycastTarget = false;
                RanPartyWindowParts.Outline(row, RowEdge);
                Text label = TextAt(row, "Label", new Vector4(8f, 0f, 190f, 30f),
                    Tr.T(StatWords[i]), TextAnchor.MiddleLeft, TextOn);
                label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
                rowValue[i] = TextAt(row, "Value", new Vector4(8f + 190f + 2f, 0f, 130f, 30f),
                    string.Empty, TextAnchor.MiddleLeft, TextDim);
                rowValue[i].fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
                const float Button = 34f;
                float rightEdge = Design.Width - 20f;
                // Inside the 440-wide row, Minus spans x 360 to 394 and Plus spans 400 to 434.
                RanPartyWindowParts.RectButton(Place, Scale, ButtonLabel, row, "Minus",
                    new Vector4(rightEdge - Button * 2f - 12f, 2f, Button, 26f), "-",
                    new Color(1.00f, 0.75f, 0.72f), () => Adjust(stat, -1));
                RanPartyWindowParts.RectButton(Place, Scale, ButtonLabel, row, "Plus",
                    new Vector4(rightEdge - Button - 6f, 2f, Button, 26f), "+",
                    new Color(0.75f, 0.95f, 0.75f), () => Adjust(stat, +1));
                y += Design.RowH;
            }
            remain = TextAt(Body, "Remain", new Vector4(10f, 222f,
                Design.Width - 20f, 22f), string.Empty, TextAnchor.MiddleLeft, Warn);
            remain.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            warning = TextAt(Body, "Warning", new Vector4(10f, 244f,
                Design.Width - 20f, 34f), RanGameText.Get("STATSRESET_ACTION_WARNING"),
                TextAnchor.UpperLeft, Warn);
            warning.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            warning.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(warning);
            WrapInside(remain);
            float footerY = 308f;
            const float Gap = 16f;
            // Centres the two buttons: (460 - 260 - 16) / 2 = 92, so Cancel starts at 238 and ends
            // at 368.
            float leftX = (Design.Width - Design.ButtonW * 2f - Gap) * 0.5f;
            RanPartyWindowParts.RectButton(Place, Scale, ButtonLabel, Body, "Ok",
                new Vector4(leftX, footerY,
                    Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, Ok);
            // Cancel only hides the window and sends nothing.
            RanPartyWindowParts.RectButton(Place, Scale, ButtonLabel, Body, "Cancel",
                new Vector4(leftX + Design.ButtonW + Gap, footerY,
                    Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f),
                Hide);
        }

        /// <summary>
        /// Adapter with the label signature RectButton expects; it passes no colour.
        /// </summary>
        private Text ButtonLabel(RectTransform parent, string name, Vector4 rect, string text)
        {
            return TextAt(parent, name, rect, text, TextAnchor.MiddleLeft, null);
        }

        /// <summary>Open for one opened card; <paramref name="owned"/> supplies the live seq_id.</summary>
        public void ShowFor(GameSession.OwnedItem owned)
        {
            // Cards that are not reset cards, or are missing from the table, leave the window
            // unchanged and unshown.
            def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null || (!def.IsResetA && !def.IsResetB)) { return; }
            card = owned;
            // Only B-type cards let the player pick stats; A-type cards use a fixed split.
            chooseMode = def.IsResetB;
            spent[0] = GameSession.Power; spent[1] = GameSession.Str;
            spent[2] = GameSession.Spirit; spent[3] = GameSession.Dex;
            spent[4] = GameSession.Intel; spent[5] = GameSession.Sta;
            // Clears picks left from an earlier card.
            Array.Clear(chosen, 0, Math.Min(chosen.Length, 6));
            // CureVolume is the number of points to return; 65535 selects returning all stats and
            // 0 selects resetting skills only.
            int range = def.CureVolume;
            bool allStats = range == 65535;
            bool skillOnly = range == 0;
            string mode = RanGameText.Get(allStats
                ? "STATSRESET_INFO_HEAD_TEXT_ALLSTATS"
                : (skillOnly ? "STATSRESET_INFO_HEAD_TEXT_SKILLONLY" : (chooseMode
                    ? "STATSRESET_INFO_HEAD_TEXT_SELECTABLE" : "STATSRESET_INFO_HEAD_TEXT_NONSELECT")))
                .Replace("%s", def.Name).Replace("%d", range.ToString());
            head.text = def.Name + "\n" + mode;
            if (!chooseMode && !skillOnly)
            {
                // For an all-stats card the amount is int.MaxValue, so the split takes every spent
                // point.
                int[] split = EvenSplit(spent, allStats ? int.MaxValue : range);
                for (int i = 0; i < 6; i++) { chosen[i] = split[i]; }
            }
            // Stat rows are hidden for a skill-only card, and the +/- pickers appear only in
            // choose mode.
            bool drawStats = !skillOnly;
            for (int i = 0; i < 6; i++)        // stat rows; pickers only in choose mode
            {
                if (rows[i] == null) { continue; }
                rows[i].SetActive(drawStats);
                Transform minus = rows[i].transform.Find("Minus");
                Transform plus = rows[i].transform.Find("Plus");
                if (minus != null) { minus.gameObject.SetActive(chooseMode); }
                if (plus != null) { plus.gameObject.SetActive(chooseMode); }
            }
            // Redraw fills the row values before the window appears.
            Redraw();
            Show();
        }

        /// <summary>
        /// Round-robin takes one point from each stat that still has points, pass after pass,
        /// working on a clone so the caller's array is untouched. Example: have [2,0,5,1,0,0],
        /// amount 5: pass one takes from 0, 2 and 3; pass two takes from 0 and 2, giving
        /// [2,0,2,1,0,0]. A pass that moves nothing ends the loop, and an amount of 0 or less
        /// returns all zeros.
        /// </summary>
        private static int[] EvenSplit(int[] have, int amount)
        {
            int[] remainder = (int[])have.Clone();
            int[] result = new int[6];
            int taken = 0;
            // Takes one point per stat per pass until the amount is reached or nothing is left.
            while (taken < amount)
            {
                bool movedAny = false;
                for (int i = 0; i < 6 && taken < amount; i++)
                {
                    if (remainder[i] <= 0) { continue; }
                    remainder[i] -= 1;
                    result[i] += 1;
                    taken += 1;
                    movedAny = true;
                }
                if (!movedAny) { break; }
            }
            return result;
        }

        /// <summary>
        /// Raising is refused when the total already reaches CureVolume or when the stat has no
        /// more spent points, each case with a notice. Lowering is clamped at 0.
        /// </summary>
        private void Adjust(int stat, int delta)
        {
            if (!chooseMode) { return; }
            int range = def != null ? def.CureVolume : 0;
            int total = 0;
            foreach (int v in chosen) { total += v; }
            if (delta > 0 && total >= range)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.F("เลือกคืนแต้มครบ {0} แต้มแล้ว", range));
                return;
            }
            if (delta > 0 && chosen[stat] >= spent[stat])
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีแต้มที่ลงไว้ในสถานะนี้ให้คืนเพิ่ม"));
                return;
            }
            chosen[stat] = Mathf.Clamp(chosen[stat] + delta, 0, spent[stat]);
            Redraw();
        }

        private void Redraw()
        {
            // For a missing card range is 0, which shows the skill-only text.
            int range = def != null ? def.CureVolume : 0;
            int total = 0;
            foreach (int v in chosen) { total += v; }
            for (int i = 0; i < 6; i++)
            {
                if (rowValue[i] == null) { continue; }
                // Each row shows the current value and the amount to return; the INT entry has no
                // text and is skipped.
                rowValue[i].text = $"{spent[i]}  →  -{chosen[i]}";
            }
            remain.text = range == 65535 ? Tr.T("คืนแต้มทั้งหมด")
                : (range == 0 ? Tr.T("รีเซ็ตเฉพาะสกิล")
                : RanGameText.Get("STATSRESET_INFO_TAIL_TEXT_REMAINED").Replace("%d", (range - total).ToString()));
        }

        private void Ok()
        {
            if (def == null) { return; }
            // Stays all zeros outside choose mode.
            ushort[] votes = new ushort[6];
            if (chooseMode)
            {
                // Each pick is clamped into the ushort range before the cast.
                for (int i = 0; i < 6; i++) { votes[i] = (ushort)Mathf.Clamp(chosen[i], 0,
                    ushort.MaxValue); }
            }
            // Choose mode sends the card, the amount and the per-stat picks; the other path sends
            // only the card's Guid. The window hides after either send.
            if (chooseMode) { WorldNet.Instance?.SendResetSkillStats(card.Guid, (ushort)def.CureVolume, votes); }
            else { Ep1.Ep1Gaps1.SendResetSkSt(card.Guid); }
            Hide();
        }

        private static class Design
        {
            /// <summary>
            /// The window is 460 by 360 design units; Pad is not used in this file.
            /// </summary>
            public const float Width = 460f, Height = 360f;
            public const float Pad = 10f;
            public const float RowH = 34f;
            public const float ButtonW = 130f, ButtonH = 42f;
        }
    }
}
