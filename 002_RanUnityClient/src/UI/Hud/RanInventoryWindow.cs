/*
 * Builds and drives a three-panel inventory window in Unity UI: a character sheet with 18
 * equipment slots and a 3D preview, a scrolling bag grid handled by RanBagView, and an item detail
 * pane with action buttons. BuildContent derives every panel size from the client size, then
 * builds each section in turn and keeps the Text, Image and button references that the public Set
 * methods write later. Bag contents live in parallel 300-entry model arrays. Setters only raise
 * modelDirty, and LateUpdate pushes the whole model into the view at most once per frame. Every
 * button and bag gesture raises a C# event for the HUD to act on, and Hide closes the hold bar and
 * the overlays.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.Ep1;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>"Inventory" window. LEFT: the character sheet with
    /// Character/Vehicle tabs, the live 3D character preview, equipment
    /// columns either side of it, an A/B set swap and an equipment lock
    /// button, plus identity and reputation values beneath. MIDDLE: the bag
    /// with its tabs, a help button, the snap grid, money and point rows and
    /// the Locker/Expand/Trash/Sort/Split/Move buttons. RIGHT: the item
    /// detail pane with its action buttons. Populated only from what the
    /// HUD hands it.</summary>
    public sealed class RanInventoryWindow : RanAtlasWindow
    {
        /// <summary>
        /// Sizes the five equipment arrays. SlotGlyphs and SlotCaption are indexed by the same
        /// 0..17 slot numbers, so all three have to stay in step.
        /// </summary>
        public const int EquipSlots  = 18;
        public const int Columns     = 6;
        public const int Rows        = 10;
        /// <summary>
        /// One page is 60 cells. A global cell index is page*60+slot, so page 2, slot 5 is cell
        /// 125.
        /// </summary>
        public const int ItemSlots   = Columns * Rows;           // 60 = one page
        public const int Pages       = 5;
        /// <summary>
        /// Bounds every model array and every range check in SetItem, SetCellDim and SetHeld. Valid
        /// cells are 0..299.
        /// </summary>
        public const int TotalCells  = Rows * Columns * Pages; // 300 = the whole bag
        /// <summary>
        /// Layout values that BuildContent sets before any Build method runs: left, bag and detail
        /// x/width, rail, grid, money and button rows. The later builders read them, so they cannot
        /// run before this setup.
        /// </summary>
        private float lw, bx, bw, ix, iw, railY, railH, gridY, moneyY, moneyH, buttonsY, buttonsH;
        /// <summary>
        /// Created by BuildGrid, so it is null until BuildContent has run; PushModel and ShowPage
        /// check for that.
        /// </summary>
        private RanBagView bagView;                               // the whole-bag viewport
        /// <summary>
        /// Set by every model setter and cleared at the start of PushModel. This lets many writes
        /// in one frame cost a single view refresh.
        /// </summary>
        private bool modelDirty;
        /// <summary>
        /// Changed only through ShowPage, which keeps it within 0..Pages-1.
        /// </summary>
        private int currentPage;
        private RectTransform holdBar;       // grid open: the confirm strip
        private Text holdText;
        private RectTransform helpOverlay;   // ? — grid help over the grid
        private RanInventoryPreview3D preview;
        private Text nameText, clubText, badgeText, schoolText, brightText, fameText, contribText;
        private Image brightFill;
        private Text moneyText, pointText;
        private Image charTabFace, fashionTabFace;
        private Text charTabLabel, fashionTabLabel;
        private RectTransform charTabAccent, fashionTabAccent;
        private RanHudButton charTabButton, fashionTabButton;
        /// <summary>
        /// Stays 0 while FashionTabs is false, because SetEquipMode only allows mode 1 when fashion
        /// tabs exist.
        /// </summary>
        private int equipMode;
        /// <summary>
        /// Set by BuildBagHeader to the x just past the bag tab rail. BuildGrid hands it to the bag
        /// view as the page rail origin, so the header must be built before the grid.
        /// </summary>
        private float railX;
        private Text detailName;
        private Text detailBody;
        private RectTransform detailViewport;
        private ScrollRect detailScroll;
        /// <summary>
        /// Upper limit on detail action buttons; LayoutDetailButtons shows no more than this many.
        /// </summary>
        private const int DetailButtonMax = 8;
        /// <summary>
        /// Y at which the scrolling detail body starts, below the caption and the 40-unit name box
        /// that begins at 28.
        /// </summary>
        private const float DetailTop = 72f;
        /// <summary>
        /// Inset of the detail pane's contents from its edges. The action buttons also sit this far
        /// above the pane's bottom.
        /// </summary>
        private const float DetailPad = 10f;
        /// <summary>
        /// Read-only view of the page last requested through ShowPage.
        /// </summary>
        public int CurrentPage { get { return currentPage; } }
        // The whole-bag view's cells (content space).
        public IReadOnlyList<RectTransform> BagCellRects { get { return Array.Empty<RectTransform>(); } }
        /// <summary>
        /// The bag presenter created in BuildGrid; null before the window content is built.
        /// </summary>
        public RanBagView BagView { get { return bagView; } }
        /// <summary>
        /// These events only carry indices out to the HUD. Each raise is null-checked, so an event
        /// with no subscriber does nothing.
        /// </summary>
        public event Action<int> EquipSlotPressed;
        public event Action<int> ItemSlotPressed;                 // global bag cell
        public event Action<int> ItemSlotRightPressed;
        public event Action<int> ItemSlotHoverEntered;
        public event Action ItemSlotHoverExited;
        public event Action<int> EquipSlotHoverEntered;
        public event Action EquipSlotHoverExited;
        public event Action<int> EquipSlotRightPressed;
        public event Action<int> ItemSlotLongPressed;
        public event Action HoldCancelled;
        /// <summary>
        /// Created as the last step of BuildContent, sized to the whole client area; null until
        /// then.
        /// </summary>
        RanNumpadModal numpad;
        public RanNumpadModal Numpad { get { return numpad; } }
        // Destructive writes ask first; the HUD passes its own action.
        RectTransform confirmOverlay;
        /// <summary>
        /// Closes any open confirm first, so only one exists at a time, then centres a 360x150
        /// modal. Yes closes the modal before running the action, so that action can safely open
        /// another confirm. A null action just closes the modal.
        /// </summary>
        public void Confirm(string text, Action yes)
        {
            CloseConfirm();
            float w = 360, h = 150;
            // Centred placement: with the native 1100x478 client the box lands at x 370, y 164.
            var f = ModalOverlay("Confirm", (W - w) * 0.5f, (H - h) * 0.5f, w, h, PanelBack, Gold, 0.5f);
            confirmOverlay = f;
            var label = Line(f, "Text", 10f, 8, w - 20, 80f, text, TextAnchor.MiddleCenter, TextOn, 12);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The two 110-wide buttons sit 6 units either side of the centre line. Yes is at x 64
            // and No at x 186, both at y 150-34-10 = 106.
            float cw = 110f, ch = 34f, y = h - ch - 10f;
            ConfirmButton(f, "Yes", w * 0.5f - cw - 6, y, cw, ch, RanGameWord.Get("MODAL_BUTTON", 2), TabOn, () => {
                CloseConfirm(); if (yes != null) yes(); });
            ConfirmButton(f, "No", w * 0.5f + 6, y, cw, ch, RanGameWord.Get("MODAL_BUTTON", 3), TabOff, CloseConfirm);
        }
        /// <summary>
        /// Builds a sliced-sprite button. The pixels-per-unit multiplier is the inverse of Scale so
        /// the sprite border keeps a constant look. The 0.01 floor caps the multiplier at 100 if
        /// Scale is zero.
        /// </summary>
        void ConfirmButton(RectTransform parent, string name, float x, float y, float w, float h, string caption, Color tint, Action onPress)
        {
            var r = Place(parent, name, new Vector4(x, y, w, h));
            var face = r.gameObject.AddComponent<Image>();
            face.sprite = RanHudSkin.RectButton;
            face.type = Image.Type.Sliced;
            face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            face.color = tint; face.raycastTarget = true;
            var lbl = Line(r, "Label", 0, 0, w, h, caption, TextAnchor.MiddleCenter, TextOn, 12);
            lbl.fontStyle = FontStyle.Bold;
            var b = r.gameObject.AddComponent<RanHudButton>();
            // Gives the ids bagconfirm_yes and bagconfirm_no.
            b.Id = "bagconfirm_" + name.ToLowerInvariant();
            b.Init(face, null, lbl);
            b.Pressed += () => { if (onPress != null) onPress(); };
        }
        /// <summary>
        /// Closes the current confirm overlay, if any. Confirm, its buttons and Hide all route
        /// through here.
        /// </summary>
        void CloseConfirm() { CloseModalOverlay(ref confirmOverlay); }
        RectTransform armSwap;
        Text armSwapLabel;
        RanHudButton armSwapButton;
        /// <summary>
        /// Does nothing before BuildArmSwap has run. The swap's visibility is set before
        /// RefreshEquipLock because the lock button is only allowed while the swap is inactive.
        /// Reversing the two calls would leave the lock a frame out of step.
        /// </summary>
        public void SetArmSet(bool visible, bool useSub, bool pending)
        {
            if (armSwap == null) return;
            armSwap.gameObject.SetActive(visible);
            RefreshEquipLock();
            if (!visible) return;                    // hidden while a vehicle rides
            // Two lines: the A or B set caption on top, then "..." while a swap is pending, or the
            // swap caption.
            armSwapLabel.text = (useSub ? Tr.T("ชุด B") : Tr.T("ชุด A")) + "\n" + (pending ? "..." : Tr.T("สลับ"));
        }
        RectTransform equipLock;
        Text equipLockLabel;
        void RefreshEquipLock()
        {
            // The Unity null check catches a destroyed window. The handler then removes itself
            // from the static Ep1CardState.Changed event, so later card changes stop calling into
            // a dead object.
            if (this == null || equipLock == null) { Ep1CardState.Changed -= RefreshEquipLock; return; }
            // The lock shows only when the feature flag and the card state both allow it, and the
            // arm swap is not active. The two buttons occupy the same 56-unit spot at 8,294, so
            // only one can be visible.
            bool on = Ep7FeatureState.IsOn("equipment_lock") && Ep1CardState.LockEnabled
                      && (armSwap == null || !armSwap.gameObject.activeSelf);
            equipLock.gameObject.SetActive(on);
            if (!on) return;
            bool locked = Ep1CardState.LockStatus;
            // The caption shows the opposite action: while locked it offers unlock, otherwise it
            // offers lock.
            equipLockLabel.text = locked ? Tr.Pick("ปลด\nล็อค", "Unlock") : Tr.Pick("ล็อค\nอุปกรณ์", "Lock");
        }
        /// <summary>
        /// Works as a toggle: when the overlay already exists, this call destroys it and returns,
        /// so a second press of the help button closes help.
        /// </summary>
        void ShowHelp()
        {
            if (helpOverlay != null) { UnityEngine.Object.Destroy(helpOverlay.gameObject); helpOverlay = null; return; }
            // An overlay on top of the grid itself.
            helpOverlay = Place(Body, "HelpOverlay", new Vector4(bx + 6, 6, bw - 12, H - 12));
            var face = helpOverlay.gameObject.AddComponent<Image>();
            face.color = WindowGlass; face.raycastTarget = true;
            RanGlass.Round(face, 12f * Scale);
            var sb = new System.Text.StringBuilder();
            // Joins every line of the help text entry. Each line's CRLF is turned into LF first,
            // so AppendLine does not produce doubled breaks.
            int nLines = RanGameText.LineCount("MODERN_INVENTORY_HELP_INVEN");
            for (int i = 0; i < nLines; i++)
                sb.AppendLine(RanGameText.Get("MODERN_INVENTORY_HELP_INVEN", i).Replace("\r\n", "\n"));
            var t = Line(helpOverlay, "Text", DetailPad, 8, bw - 32, H - 28,
                sb.ToString(), TextAnchor.UpperLeft, TextOn, 10);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // tapping the overlay closes it
            var x = helpOverlay.gameObject.AddComponent<RanHudButton>();
            x.Id = "baghelpclose"; x.Init(face, null, t);
            x.Pressed += () => {
                // The reference is cleared on every press, so the next ShowHelp call builds a
                // fresh overlay.
                if (helpOverlay != null) UnityEngine.Object.Destroy(helpOverlay.gameObject); helpOverlay = null; };
            // Moves the overlay last among its siblings so it draws over the bag view, which was
            // built before it.
            helpOverlay.SetAsLastSibling();
        }
        /// <summary>Scrolls the bag view to one 60-cell page.</summary>
        public void ShowPage(int page)
        {
            // Out-of-range pages are clamped: 7 becomes 4 and -1 becomes 0. The view always
            // scrolls to the page's first cell (page 3 scrolls to cell 180), but PageChanged fires
            // only when the page actually differs.
            page = Mathf.Clamp(page, 0, Pages - 1);
            bool changed = page != currentPage;
            currentPage = page;
            bagView?.ScrollTo(page * ItemSlots);
            if (changed && PageChanged != null) PageChanged(page);
        }
        /// <summary>Pushes the cell model into the bag view in one pass.</summary>
        void PushModel()
        {
            // The flag is cleared first, so a missing view still settles the dirty state instead
            // of retrying every frame.
            modelDirty = false;
            if (bagView == null) return;
            // Rebuilds the view from scratch: clear, set the usable count, then write each filled
            // cell. Empty cells get no SetCell, tag or bound call, so they stay cleared.
            bagView.ClearModel();
            bagView.SetUsable(usableCells);
            for (int i = 0; i < TotalCells; i++)
            {
                if (modelIcon[i] != null)
                {
                    bagView.SetCell(i, modelIcon[i], modelCount[i], modelGrade[i], modelCat[i]);
                    if (modelTag[i] != null) bagView.SetTag(i, modelTag[i]);
                    bagView.SetBound(i, modelBound[i]);
                }
                // Dimming applies to flagged cells and to the held cell, whether or not they hold
                // an item. The held cell is therefore dimmed without any SetCellDim call.
                if (modelDim[i] || i == heldCell) bagView.SetDim(i, true);
            }
            // A single Apply after all 300 cells are written, so the view redraws once per push.
            bagView.Apply();
        }
        public enum WearPage { Fighter, Arms, Spirit, Archer }
        /// <summary>Model changes coalesce into one view refresh per frame.</summary>
        void LateUpdate() { if (modelDirty) PushModel(); }
        /// <summary>Equipment-slot glyph per slot index.</summary>
        static readonly string[] SlotGlyphs =
        { "slot_head", "slot_neck", "slot_upper", "slot_lhand",
          "slot_wrist", "slot_hand", "slot_lower", "slot_finger",
          "slot_rhand", "slot_foot", "slot_finger",
          "slot_vehicle", "slot_wing", "slot_earring",
          "slot_waist", "slot_decoration", "slot_accessory", "slot_accessory" };
        /// <summary>
        /// Alpha 0.22 keeps the empty-slot glyph faint so a real item icon stands out over it.
        /// </summary>
        static readonly Color GlyphTint = new Color(1f, 1f, 1f, 0.22f);
        /// <summary>
        /// Gates the third character tab, the fourth bag tab and equip mode 1. While false, those
        /// fields stay null and equipMode stays 0.
        /// </summary>
        public static readonly bool FashionTabs = false;
        /// <summary>
        /// Window palette. Several colours here are also the reset values that SetStripArmed and
        /// MarkTab restore, so a change must be kept consistent with the button builders.
        /// </summary>
        static readonly Color WindowGlass = new Color(0.047058824f, 0.05490196f, 0.07058824f, 0.94f);
        static readonly Color PanelBack = new Color(0.08235294f, 0.09411765f, 0.11372549f, 1f);
        static readonly Color PanelEdge = Ep1Theme.Raised;
        static readonly Color TabOn = new Color(0.16470589f, 0.1882353f, 0.21960784f, 1f);
        static readonly Color TabOff = new Color(0.101960786f, 0.11764706f, 0.14117648f, 1f);
        static readonly Color SegTrack = new Color(0.05882353f, 0.06666667f, 0.08235294f, 1f);
        /// <summary>
        /// Fully transparent, so an inactive tab shows the segment track drawn behind it.
        /// </summary>
        static readonly Color SegOff = new Color(0f, 0f, 0f, 0f);
        static readonly Color WearBack = new Color(0.12156863f, 0.14117648f, 0.16862746f, 1f);
        static readonly Color FigureBack = new Color(0.07450981f, 0.09019608f, 0.10980392f, 1f);
        static readonly Color Danger = new Color(0.23921569f, 0.12941177f, 0.14509805f, 1f);
        static readonly Color DangerInk = new Color(0.9411765f, 0.58431375f, 0.58431375f, 1f);
        static readonly Color ArmedPlate = new Color(0.24705882f, 0.56078434f, 0.47058824f, 1f);
        static readonly Color TabActive = new Color(0.17254902f, 0.19607843f, 0.22745098f, 1f);
        static readonly Color TextOn = RanGlass.Ink;
        static readonly Color TextOff = RanGlass.Muted;
        static readonly Color Gold = Ep1Theme.Gold;
        static readonly Color SlotBack = new Color(0.101960786f, 0.11764706f, 0.14117648f, 1f);
        static readonly Color SlotEdge = Ep1Theme.CopperDeep;
        /// <summary>
        /// Fills the parent exactly: anchors span 0..1 and both offsets are zero.
        /// </summary>
        internal static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// Layout numbers in the 1100x478 design space. BuildFigure reads the figure rectangle from
        /// here, and the left sheet is built in the 474x478 part of this space.
        /// </summary>
        static class Design
        {
            public const float Width = 1100f;
            public const float Height = 478f;
            public const float LeftX = 0f;
            public const float LeftW = 474f;
            public const float TabY = 2f;
            public const float TabH = 26f;
            public const float NameY = 32f;
            public const float NameH = 20f;
            public const float ClubY = 54f;
            public const float ClubH = 16f;
            public const float BadgeY = 72f;
            public const float BadgeH = 16f;
            public const float FigureX = 132f;
            public const float FigureY = 90f;
            public const float FigureW = 210f;
            public const float FigureH = 282f;
            public const float InfoY = 376f;
            public const float InfoRowH = 22f;
            public const float ChipY = 400f;
            public const float ChipH = 70f;
            public const float SlotSize = 56f;
            public const float SlotPitch = 66f;
            public const float ColL1X = 8f;
            public const float ColL2X = 68f;
            public const float ColR1X = 352f;
            public const float ColR2X = 412f;
            public const float ColTopY = 30f;
            public const float RightX = 480f;
            public const float RightW = 620f;
            public const float BagTitleY = 2f;
            public const float BagTitleH = 20f;
            public const float BagTabY = 24f;
            public const float BagTabH = 34f;
            public const float PageY = 56f;
            public const float PageH = 20f;
            public const float PageColX = 544f;
            public const float PageBtnW = 74f;
            public const float PageBtnH = 56f;
            public const float PagePitch = 62f;
            public const float GridY = 80f;
            public const float GridCols = 10f;
            public const float CellSize = 50f;
            public const float CellPitch = 54f;
            public const float MoneyY = 404f;
            public const float MoneyH = 24f;
            public const float ButtonsY = 430f;
            public const float ButtonsH = 42f;
        }
        public event Action<int> BagTabPressed;
        public event Action SortPressed;
        public event Action TrashPressed;             // delete the held stack
        public event Action SplitPressed;             // split the held stack
        public event Action MovePressed;              // move the held stack
        public event Action LockerPressed;
        public event Action ExtendPressed;
        /// <summary>
        /// Raised by ShowPage only when the page number actually changes.
        /// </summary>
        public event Action<int> PageChanged;         // which 60-slot inventory page is shown
        /// <summary>Darken one bag cell (0..299, page*60+slot).</summary>
        public void SetCellDim(int cell, bool dim)
        {
            // Indices outside 0..299 are ignored. Nothing changes on screen until the next
            // LateUpdate push.
            if (cell < 0 || cell >= TotalCells) return;
            modelDim[cell] = dim; modelDirty = true;   // dim writes coalesce into one view refresh
        }
        /// <summary>
        /// Resets all 300 dims through SetCellDim, which also marks the model dirty.
        /// </summary>
        public void ClearCellDims()
        {
            for (int i = 0; i < TotalCells; i++)
                SetCellDim(i, false);
        }
        /// <summary>Stage-button latch plates: an armed move, split or trash
        /// button holds the armed plate; disarm restores its normal colour.</summary>
        public void SetStripArmed(bool trash, bool split, bool move = false)
        {
            // Each button is armed on its own bit.
            Color armed = ArmedPlate;
            if (stripFaces[5] != null) stripFaces[5].color = move ? armed : TabOn;  // Move latch
            if (stripFaces[2] != null)
                stripFaces[2].color = trash ? armed : Danger;                  // Trash latch
            if (stripFaces[4] != null) stripFaces[4].color = split ? armed : TabOn; // Split latch
        }
        public int EquipMode { get { return equipMode; } }
        public event Action<int> EquipModeChanged;
        /// <summary>
        /// Lights only the tab whose index equals active. Any other value, such as -1, turns every
        /// tab off. Null slots, such as the fourth tab when FashionTabs is false, are skipped.
        /// </summary>
        public void SetBagTab(int active)
        {
            for (int i = 0; i < bagTabs.Length; i++)
            {
                if (bagTabs[i] == null) continue;
                MarkTab(bagTabs[i], bagTabLabels[i], bagTabAccents[i], bagTabButtons[i], i == active);
            }
        }
        protected override string Title { get { return RanGameWord.Get("INVENTORY_NAME_STATIC", 0); } }

        /// <summary>
        /// The native client size matches Design.Width and Design.Height. W and H fall back to
        /// these numbers before the client is sized.
        /// </summary>
        protected override Vector2 ClientSize => new Vector2(1100, 478);
        protected override float HeightFraction => 0.88f;
        static bool PcLayout => RanPcSkillBar.UsesPcLayout;
        /// <summary>
        /// Fill settings for the base window: the PC layout uses a slightly smaller scale and
        /// smaller screen fractions.
        /// </summary>
        protected override float FillScale => PcLayout ? 1.6f : 1.75f;         // bigger on PC
        protected override float FillWidthFraction => PcLayout ? 0.92f : 0.97f;
        protected override float FillHeightFraction => PcLayout ? 0.90f : 0.95f;
        protected override float FillMaxAspect => 4f;
        /// <summary>
        /// Any client size of 1 or less counts as not yet sized, and the native 1100x478 is used
        /// instead.
        /// </summary>
        float W => Client.x > 1f ? Client.x : 1100f;         // unsized = native size
        float H => Client.y > 1f ? Client.y : 478f;
        protected override bool JadeChrome => true;
        public bool HasDetailPane => true;
        /// <summary>
        /// Text shown in a slot whose glyph sprite did not load. The indices match SlotGlyphs:
        /// slots 7 and 10 are the two rings, and 16 and 17 the two accessories. Anything outside
        /// 0..17 gives an empty string.
        /// </summary>
        static string SlotCaption(int index)
        {
            switch (index)
            {
                case 0: return Tr.T("หมวก");
                case 1: return Tr.T("สร้อย");
                case 2: return Tr.T("เสื้อ");
                case 3: return Tr.T("มือซ้าย");
                case 4: return Tr.T("กำไล");
                case 5: return Tr.T("ถุงมือ");
                case 6: return Tr.T("กางเกง");
                case 7: return Tr.T("แหวนซ้าย");
                case 8: return Tr.T("อาวุธ");
                case 9: return Tr.T("รองเท้า");
                case 10: return Tr.T("แหวนขวา");
                case 11: return Tr.T("พาหนะ");
                case 12: return Tr.T("ปีก");
                case 13: return Tr.T("ต่างหู");
                case 14: return Tr.T("เข็มขัด");
                case 15: return Tr.T("ตกแต่ง");
                case 16: return Tr.T("ประดับขวา");
                case 17: return Tr.T("ประดับซ้าย");
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Example at W 1100 and H 478 without the PC layout: lw=round(319)=319, iw=round(242)=242,
        /// bx=325 and ix=858. The bag panel then gets bw=858-6-325=527. The build order matters:
        /// the header sets railX before BuildGrid, and the numpad comes last so it sits above
        /// everything.
        /// </summary>
        protected override void BuildContent()
        {
            StyleGlassChrome();
            bool pc = PcLayout;
            lw = Mathf.Round(W * (pc ? 0.30f : 0.29f));
            iw = Mathf.Round(W * 0.22f);            // detail pane
            bx = lw + 6f;
            ix = W - iw;
            bw = ix - 6f - bx;                      // bag panel between the two
            // Rows are stacked from the bottom up. Without the PC layout the buttons sit at
            // 478-6-44=428, money at 428-6-28=394, and the grid starts at 6+38+8=52.
            railY = 6f; railH = pc ? 30f : 38f; buttonsH = pc ? 34f : 44f;
            buttonsY = H - 6f - buttonsH;
            moneyH = pc ? 24f : 28f; moneyY = buttonsY - 6f - moneyH;
            gridY = railY + railH + 8f;
            var left = Panel(Body, "Left", 0, 0, lw, H);        // character sheet panel
            // The 474x478 left design is scaled uniformly to fit and centred.
            float fa = Mathf.Min(lw / 474f, H / 478f);
            var leftDesign = Place(left, "LeftDesign",
                new Vector4(((lw - 474f * fa) * 0.5f) / fa, ((H - 478f * fa) * 0.5f) / fa, 474f, 478f));
            leftDesign.localScale = new Vector3(fa, fa, 1f);
            // The position is reassigned in scaled units without dividing by fa. A RectTransform's
            // own localScale does not scale its position inside the parent, so the centring offset
            // is used as is.
            leftDesign.anchoredPosition = new Vector2(
                (lw - 474f * fa) * 0.5f * Scale,
                -(H - 478f * fa) * 0.5f * Scale);

            var right = Panel(Body, "Right", bx, 0, bw, H);
            BuildDetailPane(Panel(Body, "Detail", ix, 0, iw, H));
            BuildCharacterTabs(leftDesign);
            BuildIdentity(leftDesign);
            BuildFigure(leftDesign);
            BuildFootBlock(leftDesign);
            BuildWearColumns(leftDesign);
            BuildArmSwap(leftDesign);
            BuildBagHeader(right);                  // tab strip, help button and hold bar
            BuildGrid(right);
            BuildMoneyRows(right);
            BuildButtonStrip(right);
            numpad = new RanNumpadModal(Body, new Vector2(W, H), Scale, Font, TabOn);
        }

        /// <summary>
        /// Without fashion there are two tabs, each (458-6)/2=226 wide on the 458-wide track. The
        /// character tab switches equip mode on release. The vehicle tab does not change mode: it
        /// toggles the vehicle window under this window's parent.
        /// </summary>
        void BuildCharacterTabs(RectTransform parent)
        {
            int pages = FashionTabs ? 3 : 2;
            float x = 8, y = 0, w = 474 - 16, h = 28;
            float tw = (w - 6) / pages;
            SegTrackAt(parent, x, y, w, h);
            var tab = Tab(parent, "TabChar", x + 3, y + 3, tw, h - 6, Tr.T("ข้อมูลตัวละคร"), true);
            charTabFace = tab.GetComponent<Image>();
            charTabFace.raycastTarget = true;
            charTabLabel = tab.GetComponentInChildren<Text>();
            charTabAccent = tab.Find("Accent") as RectTransform;
            charTabButton = tab.gameObject.AddComponent<RanHudButton>();
            charTabButton.Id = "bagtab_char";
            charTabButton.Init(charTabFace, null, charTabLabel);
            charTabButton.Released += () =>
            {
                SetEquipMode(0);
            };

            var vehicleHost = Tab(parent, "TabVehicle", x + 3 + tw, y + 3, tw, h - 6, Tr.T("ข้อมูลยานพาหนะ"), false);
            var vehicleFace = vehicleHost.GetComponent<Image>();
            vehicleFace.raycastTarget = true;
            var vehicleTab = vehicleHost.gameObject.AddComponent<RanHudButton>();
            vehicleTab.Id = "bagtab_vehicle";
            // Initialised with no label and not stored in any field, so SetEquipMode never
            // restyles the vehicle tab.
            vehicleTab.Init(vehicleFace, null, null);
            vehicleTab.Released += () => RanVehicleWindow.Toggle(transform.parent);
            // Stops before the fashion tab. Its fields remain null, and MarkTab tolerates the
            // nulls.
            if (!FashionTabs) return;
            var fashionHost = Tab(parent, "TabFashion", x + 3 + tw * 2, y + 3, tw, h - 6, Tr.T("ชุดแฟชั่น"), false);
            fashionTabFace = fashionHost.GetComponent<Image>();
            fashionTabFace.raycastTarget = true;
            fashionTabLabel = fashionHost.GetComponentInChildren<Text>();
            fashionTabAccent = fashionHost.Find("Accent") as RectTransform;
            fashionTabButton = fashionHost.gameObject.AddComponent<RanHudButton>();
            fashionTabButton.Id = "bagtab_fashion";
            fashionTabButton.Init(fashionTabFace, null, fashionTabLabel);
            fashionTabButton.Released += () =>
            {
                SetEquipMode(1);
            };
        }
        /// <summary>
        /// Without fashion tabs every request becomes mode 0. EquipModeChanged fires on every call,
        /// even when the mode is unchanged.
        /// </summary>
        public void SetEquipMode(int mode)
        {
            equipMode = FashionTabs ? Mathf.Clamp(mode, 0, 1) : 0;
            MarkTab(charTabFace, charTabLabel, charTabAccent, charTabButton, equipMode == 0);
            MarkTab(fashionTabFace, fashionTabLabel, fashionTabAccent, fashionTabButton, equipMode == 1);
            if (EquipModeChanged != null) EquipModeChanged(equipMode);
        }
        /// <summary>
        /// When a button exists its SetFaceColor is used, otherwise the Image colour is set
        /// directly. The accent child, when present, shows only on the active tab.
        /// </summary>
        static void MarkTab(Image face, Text label, RectTransform accent, RanHudButton button, bool on)
        {
            Color color = on ? TabActive : SegOff;
            if (button != null) button.SetFaceColor(color);
            else if (face != null) face.color = color;
            if (label != null)
            {
                label.color = on ? TextOn : TextOff;
                label.fontStyle = FontStyle.Normal;
            }
            if (accent != null) accent.gameObject.SetActive(on);
        }

        void BuildIdentity(RectTransform parent)
        {
            // The character name, then one club/badge row beneath it.
            nameText = Line(parent, "Name", 112f, 30f, 250f, 24f, string.Empty,
                TextAnchor.MiddleCenter, TextOn, 13);
            // Default caption built from two text entries joined by a middle dot. SetIdentity does
            // not rewrite this row.
            clubText = Line(parent, "Club", 112f, 58f, 250, 20, Tr.T("[ไม่มีสังกัดให้เข้าร่วม]") + " · " + Tr.T("ไม่มีตรา"),
                TextAnchor.MiddleCenter, TextOff, 11);
            // Long names shrink to fit the column.
            foreach (Text name in new[] { nameText, clubText })
            {
                name.horizontalOverflow = HorizontalWrapMode.Wrap;
                name.resizeTextForBestFit = true;
                name.resizeTextMaxSize = name.fontSize;
                name.resizeTextMinSize = Mathf.Max(8, Mathf.RoundToInt(name.fontSize * 0.55f));
            }
            // Built hidden. It overlaps the club row at the same y, which stays visible.
            badgeText = Line(parent, "Badge", 132f, 58f, 210f, 20f, Tr.T("ไม่มีตรา"), TextAnchor.MiddleCenter, RanGlass.Faint, 11);
            badgeText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each entry is (slot index, x, y) in the left design. Columns sit at x 8, 68, 352 and
        /// 412, and rows step 66 down from 30. Every index 0..17 appears once. The outer-left
        /// column stops at 228, leaving 8,294 free for the arm swap and lock buttons.
        /// </summary>
        void BuildWearColumns(RectTransform parent)
        {
            var cells = new (int index, float x, float y)[]
            {
                (0, 68, 30), (2, 68, 96), (6, 68, 162), (5, 68, 228), (9, 68, 294),
                (12, 8, 30), (8, 8, 96), (3, 8, 162), (11, 8, 228),
                (13, 352, 30), (1, 352, 96), (4, 352, 162), (16, 352, 228), (10, 352, 294),
                (15, 412, 30), (14, 412, 96), (17, 412, 228), (7, 412, 294)
            };
            foreach (var cell in cells)
                BuildWearSlot(parent, cell.index, cell.x, cell.y);
        }
        public event Action ArmSwapPressed;

        /// <summary>
        /// The arm swap and the equipment lock share the rectangle 8,294,56,56. The swap starts
        /// hidden until SetArmSet shows it, and RefreshEquipLock decides whether the lock shows.
        /// </summary>
        void BuildArmSwap(RectTransform parent)     // A/B set toggle in the lower-left slot spot
        {
            armSwap = Place(parent, "ArmSwap", new Vector4(8f, 294f, 56f, 56f));
            var face = armSwap.gameObject.AddComponent<Image>();
            face.color = TabActive; face.raycastTarget = true;
            RanGlass.Round(face, 10f * Scale);
            armSwapLabel = Line(armSwap, "Caption", 0f, 0f, 56f, 56f, "A",
                TextAnchor.MiddleCenter, RanGlass.Mint, 12);
            armSwapButton = armSwap.gameObject.AddComponent<RanHudButton>();
            armSwapButton.Id = "wear_armswap"; armSwapButton.Init(face, null, armSwapLabel);
            armSwapButton.Released += () => { if (ArmSwapPressed != null) ArmSwapPressed(); };
            armSwap.gameObject.SetActive(false);          // shown by SetArmSet
            // Equipment lock button in the same spot, shown while the swap is hidden.
            equipLock = Place(parent, "EquipLock", new Vector4(8f, 294f, 56f, 56f));
            var lockFace = equipLock.gameObject.AddComponent<Image>();
            lockFace.color = TabActive; lockFace.raycastTarget = true;
            RanGlass.Round(lockFace, 10f * Scale);
            equipLockLabel = Line(equipLock, "Caption", 0f, 0f, 56f, 56f, string.Empty,
                TextAnchor.MiddleCenter, RanGlass.Mint, 11);
            var lockBtn = equipLock.gameObject.AddComponent<RanHudButton>();
            lockBtn.Id = "wear_equiplock";
            lockBtn.Init(lockFace, null, equipLockLabel);
            // A release calls the card module's lock prompt directly. The HUD is not involved.
            lockBtn.Released += RanUnityClient.Ep1.Ep1ItemUse.AskLockInput;
            // Keeps the lock button in step with later card state and feature flag changes. The
            // first call sets its initial visibility.
            Ep1CardState.Changed += RefreshEquipLock;
            RanUnityClient.Ep1.Ep7FeatureState.Changed += (key, on) => { if (key == "equipment_lock") RefreshEquipLock(); };
            RefreshEquipLock();
        }
        /// <summary>
        /// Layers inside each slot, back to front: rounded face with an outline ring that is off
        /// until gear is in the slot, a faint glyph inset 9, a caption fallback, the item icon
        /// inset 2, and a grade label in the top-right corner. The button goes on last and drives
        /// the face and icon.
        /// </summary>
        void BuildWearSlot(RectTransform parent, int index, float x, float y)
        {
            var cell = Place(parent, $"Wear{index}", new Vector4(x, y, 56f, 56f));
            var face = cell.gameObject.AddComponent<Image>();
            face.color = WearBack; face.raycastTarget = true;
            RanGlass.Round(face, 10f * Scale);
            var tag = cell.gameObject.AddComponent<Outline>();
            // The outline offset scales with Scale so the ring keeps the same apparent thickness.
            tag.effectColor = RanGlass.MintBar; tag.effectDistance = new Vector2(1.5f * Scale, -1.5f * Scale);
            tag.useGraphicAlpha = false; tag.enabled = false;       // lit with a gear in it
            equipRings[index] = tag;
            // The category glyph sits faintly inside its slot.
            var glyphObject = new GameObject("Glyph",
                typeof(RectTransform), typeof(Image));
            glyphObject.transform.SetParent(cell, false);
            var glyphRect = glyphObject.GetComponent<RectTransform>();
            glyphRect.anchorMin = Vector2.zero; glyphRect.anchorMax = Vector2.one;
            float gInset = 9f * Scale;
            glyphRect.offsetMin = new Vector2(gInset, gInset);
            glyphRect.offsetMax = new Vector2(-gInset, -gInset);
            equipGlyphs[index] = glyphObject.GetComponent<Image>();
            equipGlyphs[index].sprite = RanHudSkin.Load(SlotGlyphs[index]);
            equipGlyphs[index].color = GlyphTint;
            equipGlyphs[index].preserveAspect = true;
            equipGlyphs[index].raycastTarget = false;
            // The glyph shows only if its sprite loaded. The caption below is enabled in exactly
            // the opposite case, so an empty slot shows one or the other.
            equipGlyphs[index].enabled = equipGlyphs[index].sprite != null;
            // A faint slot name stands in whenever the glyph did not load.
            equipCaptions[index] = Line(cell, "Caption", 2f, 2f, 52f, 52f,
                SlotCaption(index), TextAnchor.MiddleCenter,
                new Color(1f, 1f, 1f, 0.45f), 11);
            equipCaptions[index].horizontalOverflow = HorizontalWrapMode.Wrap;
            equipCaptions[index].enabled = equipGlyphs[index].sprite == null;
            // Item icon, slightly inset from the cell edge.
            var iconObject = new GameObject("Icon",
                typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(cell, false);
            var iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero; iconRect.anchorMax = Vector2.one;
            float iInset = 2f * Scale;
            iconRect.offsetMin = new Vector2(iInset, iInset);
            iconRect.offsetMax = new Vector2(-iInset, -iInset);
            equipIcons[index] = iconObject.GetComponent<Image>();
            equipIcons[index].enabled = false;
            equipIcons[index].preserveAspect = true;
            equipIcons[index].raycastTarget = false;
            // Enhancement grade at the cell's top-right.
            var gradeObject = new GameObject("Grade",
                typeof(RectTransform), typeof(Text));
            gradeObject.transform.SetParent(cell, false);
            var gradeRect = gradeObject.GetComponent<RectTransform>();
            // Anchored and pivoted at the cell's top-right corner with a 40x16 box, so text
            // aligned upper-right hugs the corner.
            gradeRect.anchorMax = gradeRect.anchorMin = new Vector2(1, 1);
            gradeRect.pivot = new Vector2(1, 1);
            gradeRect.anchoredPosition = new Vector2(-2f * Scale, -1f * Scale);
            gradeRect.sizeDelta = new Vector2(40f * Scale, 16f * Scale);
            equipGrades[index] = gradeObject.GetComponent<Text>();
            equipGrades[index].font = Font;
            equipGrades[index].fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            equipGrades[index].fontStyle = FontStyle.Bold;
            equipGrades[index].alignment = TextAnchor.UpperRight;
            // Cyan, dark-backed so the number reads over art.
            equipGrades[index].color = new Color(0.55f, 0.95f, 1f);
            equipGrades[index].horizontalOverflow = HorizontalWrapMode.Overflow;
            equipGrades[index].raycastTarget = false;
            // A dark Shadow component sits 1 unit down and right of the grade text, keeping it
            // readable over the icon.
            var stroke = gradeObject.AddComponent<UnityEngine.UI.Shadow>();
            stroke.effectColor = new Color(0f, 0f, 0f, 0.9f);
            stroke.effectDistance = new Vector2(1f, -1f);
            var glyph = cell.gameObject.AddComponent<RanHudButton>();
            glyph.Id = $"equip{index}";
            glyph.Slot = index;
            glyph.Init(face, equipIcons[index], null);
            // A press plays a UI sound first, then raises EquipSlotPressed with the slot index
            // captured for this cell.
            glyph.Pressed += () => {
                Assets.RanAudioManager.Instance.PlayUISound(255);
                if (EquipSlotPressed != null) EquipSlotPressed(index); };
            glyph.RightPressed += () => { if (EquipSlotRightPressed != null) EquipSlotRightPressed(index); };
            glyph.HoverEntered += () => { if (EquipSlotHoverEntered != null) EquipSlotHoverEntered(index); };
            glyph.HoverExited += () => { if (EquipSlotHoverExited != null) EquipSlotHoverExited(); };
        }
        /// <summary>
        /// Each SetAsFirstSibling pushes one element to the back. The final order, back to front,
        /// is stage tile, glow, floor shadow and the 3D frame, all behind the tabs and identity
        /// rows built earlier and the slots built later.
        /// </summary>
        void BuildFigure(RectTransform parent)
        {
            // The 3D character preview stands on a stage between the
            // equipment columns.
            var frame = Place(parent, "Figure", new Vector4(Design.FigureX, Design.FigureY, Design.FigureW, Design.FigureH));
            frame.SetAsFirstSibling();
            var disc = SoftDisc();
            var floor = Place(parent, "StageFloor", new Vector4(Design.FigureX - 20f, 338f, 250f, 40f));
            var floorFace = floor.gameObject.AddComponent<Image>();
            floorFace.sprite = disc;
            floorFace.raycastTarget = false;
            floorFace.color = new Color(0f, 0f, 0f, 0.45f);
            floor.SetAsFirstSibling();
            var glow = Place(parent, "StageGlow", new Vector4(92f, 100, 290, 262));
            var glowFace = glow.gameObject.AddComponent<Image>();
            glowFace.sprite = disc; glowFace.raycastTarget = false;
            glowFace.color = new Color(0.36f, 0.79f, 0.65f, 0.1f);
            glow.SetAsFirstSibling();
            var stage = Place(parent, "StageTile", new Vector4(Design.FigureX - 4f, Design.FigureY - 4f,
                Design.FigureW + 8f, Design.FigureH + 8f));
            RanGlass.Panel(stage.gameObject, 12f * Scale, FigureBack);     // plain reading surface
            stage.SetAsFirstSibling();
            var raw = frame.gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;
            // The preview renders into this RawImage, which has raycasts off so taps pass through
            // to the slots.
            preview = RanInventoryPreview3D.Create(raw);
        }

        /// <summary>
        /// Cached across all instances, so the texture is built once per run.
        /// </summary>
        static Sprite softDisc;
        /// <summary>White circle falloff, shared by the stage glow and the
        /// floor shadow.</summary>
        static Sprite SoftDisc()
        {
            if (softDisc != null) return softDisc;
            // For the 128-pixel texture with centre 63.5, d is the distance normalised so the edge
            // circle is 1. Alpha is 1-d smoothed with a*a*(3-2a): the centre gets 255, d=0.5 gets
            // 0.5 and about 127, and d≥1, including the corners, gets 0.
            const int n = 128; const float centre = (n - 1) * 0.5f;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre)) / centre;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a);
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            // Apply(false, true) uploads the pixels without mipmaps and drops the CPU-side copy,
            // so these pixels cannot be read or edited afterwards.
            tex.SetPixels32(pixels); tex.Apply(false, true);
            // The pivot is in the centre, so the disc scales evenly inside the rectangles of the
            // glow and the floor shadow.
            softDisc = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            return softDisc;
        }
        void BuildFootBlock(RectTransform parent)
        {
            // School/class line, then three chips: brightness gauge, fame and contribution.
            schoolText = Line(parent, "School", 8, 376, 474 - 16, 22, string.Empty,
                TextAnchor.MiddleCenter, TextOff, 12);
            float x = 8f, gap = 8f;
            // Three equal chips across the 474 design width with 8-unit margins and gaps:
            // (474-16-16)/3 is about 147.3 each, placed at x 8, about 163.3 and about 318.7.
            float columnWidth = (474f - x * 2f - gap * 2f) / 3f;
            // Local helper that builds one chip with its caption at the top and returns it so the
            // caller can add the value inside.
            RectTransform Chip(RectTransform host, string name, float chipX, string caption)
            {
                var chip = Place(host, name, new Vector4(chipX, 400, columnWidth, 70));
                RanGlass.Panel(chip.gameObject, 10f * Scale, SlotBack);
                Line(chip, "Caption", 0, 4, columnWidth, 20, caption,
                    TextAnchor.MiddleCenter, TextOff, 11);
                return chip;
            }
            var bright = Chip(parent, "BrightChip", x, Tr.T("ความดี"));
            // The gauge track is inset 14 on each side, 6 high at y 46. The fill stretches over it
            // and is a horizontal Filled image, so only fillAmount, set by SetIdentity, changes
            // its length.
            var back = Place(bright, "BrightBack", new Vector4(14, 46, columnWidth - 28, 6));
            var backFace = back.gameObject.AddComponent<Image>();
            backFace.color = TabOn;
            RanGlass.Round(backFace, 3f * Scale);
            backFace.raycastTarget = false;
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(back, false);
            var fr = fill.GetComponent<RectTransform>();
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = Vector2.zero; fr.offsetMax = Vector2.zero;
            brightFill = fill.GetComponent<Image>();
            brightFill.color = RanGlass.MintBar;
            brightFill.sprite = RanHudSkin.Load("solid");
            brightFill.type = Image.Type.Filled;
            brightFill.fillMethod = Image.FillMethod.Horizontal;
            brightFill.fillAmount = 0.5f;
            brightFill.raycastTarget = false;
            var fame = Chip(parent, "FameChip", x + columnWidth + gap, Tr.T("ชื่อเสียง"));
            var contribution = Chip(parent, "ContribChip", x + (columnWidth + gap) * 2, Tr.T("ผลงาน"));
            fameText = Line(fame, "Fame", 0f, 24f, columnWidth, 40f, "0",
                TextAnchor.MiddleCenter, TextOn, 16);
            contribText = Line(contribution, "Contrib", 0f, 24f, columnWidth, 40f, "0",
                TextAnchor.MiddleCenter, TextOn, 16);
        }

        /// <summary>Bag tab strip, the help button at the rail's right end and
        /// the hold bar that replaces the rail while a stack is held.</summary>
        void BuildBagHeader(RectTransform parent)
        {
            // Without fashion there are three tabs. Example: bw 527 gives railW=round(210.8)=211
            // and tabs (211-6)/3, about 68.3 wide. The captions array has four entries, and only
            // the first tabCount are used.
            int tabCount = FashionTabs ? 4 : 3;
            float railW = Mathf.Round(bw * (PcLayout ? 0.38f : 0.40f));
            float tw = (railW - 6f) / tabCount;
            SegTrackAt(parent, 6f, railY, railW, railH);
            string[] captions = { Tr.T("เป้"), Tr.T("แบ็งค์"), Tr.T("อยากได้"), Tr.T("แฟชั่น") };
            for (int i = 0; i < tabCount; i++)
            {
                // A copy of i for the lambda, so each tab reports its own index instead of the
                // loop's final value.
                int captured = i;
                var tab = Tab(parent, $"BagTab{i}", 9 + tw * i, railY + 3, tw, railH - 6, captions[i], i == 0);
                bagTabs[i] = tab.GetComponent<Image>();
                bagTabLabels[i] = tab.GetComponentInChildren<Text>();
                bagTabAccents[i] = tab.Find("Accent") as RectTransform;
                bagTabs[i].raycastTarget = true;
                var b = tab.gameObject.AddComponent<RanHudButton>();
                bagTabButtons[i] = b;
                b.Id = $"bagtab{i}";
                b.Init(bagTabs[i], null, bagTabLabels[i]);
                // A tab switch clears the detail view.
                b.Pressed += () => { ClearDetail(); if (BagTabPressed != null) BagTabPressed(captured); };
            }
            // With railW 211 the page rail begins at x 225, after the tabs and an 8-unit gap.
            railX = 6 + railW + 8;
            // A round help button railH square, flush with the panel's right edge 6 units in.
            var rr = Place(parent, "PageHelp", new Vector4(bw - 6f - railH, railY, railH, railH));
            var rf = rr.gameObject.AddComponent<Image>();
            rf.color = TabOn; RanGlass.Round(rf, railH * 0.5f * Scale); rf.raycastTarget = true;
            var rl = Line(rr, "Glyph", 0f, 0f, railH, railH, "?",
                TextAnchor.MiddleCenter, TextOff, 13);
            var rh = rr.gameObject.AddComponent<RanHudButton>();
            rh.Id = "baghelp"; rh.Init(rf, null, rl);
            rh.Pressed += ShowHelp;
            // Spans the full header width over the tabs and help button while a stack is held.
            // SetHeld shows it. A press only raises HoldCancelled; it does not clear the held
            // cell, which is left to the HUD calling ClearHeld.
            holdBar = Place(parent, "HoldBar", new Vector4(6, railY, bw - 12, railH));
            var face = holdBar.gameObject.AddComponent<Image>();
            face.color = ArmedPlate; face.raycastTarget = true;
            RanGlass.Round(face, 10f * Scale);
            holdText = Line(holdBar, "Text", 6f, 0f, bw - 24f, railH, Tr.T("เลื่อนหาช่องปลายทางแล้วแตะ  (แตะแถบนี้ = ยกเลิก)"),
                TextAnchor.MiddleCenter, TextOn, 11);
            var btn = holdBar.gameObject.AddComponent<RanHudButton>();
            btn.Id = "baghold"; btn.Init(face, null, holdText);
            btn.Pressed += () => { if (HoldCancelled != null) HoldCancelled(); };
            holdBar.gameObject.SetActive(false);
        }

        void BuildGrid(RectTransform parent)
        {
            // One bag presenter owns grid layout, icons and input; this window
            // only sizes it to fit the panel and forwards its events.
            bool pc = PcLayout;
            // The column count is fixed at 8. The cell size is derived from the panel width: with
            // bw 527 and gap 6, cell0=floor((509+6)/8)=64 and the cell is 58. CountSize is
            // round(11.6)=12 and GradeSize round(10.44)=10, both inside their clamps.
            int cols = 8; float gap = pc ? 4f : 6f;
            float viewportW = bw - 12f - 6f;
            float cell0 = Mathf.Floor((viewportW + gap) / cols);
            float cell = cell0 - gap;
            var style = new RanBagGrid.Style
            {
                CellSize = cell, CellPitch = cell0, SlotBack = SlotBack, SlotEdge = SlotEdge,
                CountColor = TextOn, Glass = true, Radius = pc ? 8f : 10f,
                CountSize = Mathf.Clamp(Mathf.RoundToInt(cell * 0.20f), 11, 16),
                GradeSize = Mathf.Clamp(Mathf.RoundToInt(cell * 0.18f), 10, 15),
                Input = RanBagGrid.InputMode.HudButton, IdPrefix = "cell",
            };
            float gridW = RanBagGrid.Width(cols, style);
            // Centres the grid in the bag panel, and never shifts it left of x 6 when the grid is
            // wider than the room.
            float gx = 6f + Mathf.Max(0f, (bw - 12f - (gridW + 6f)) * 0.5f);  // centred in the body
            // Height available between the grid top and the money row. With the numbers above it
            // is 394-8-52=334, so rows=floor(340/64)=5, and never fewer than 2.
            float gridH0 = moneyY - 8f - gridY;
            int rows = Mathf.Max(2, Mathf.FloorToInt((gridH0 + gap) / cell0));                 // as many full rows as fit the panel
            // Centres the view vertically in that height using the view's own reported height for
            // the chosen number of rows.
            float gy = gridY + Mathf.Max(0f, (gridH0 - RanBagView.ViewHeight(
                new RanBagView.Options { VisibleRows = rows, Style = style })) * 0.5f);
            var view = new RanBagView.Options
            {
                Columns = cols, VisibleRows = rows, Style = style, IdPrefix = "inv",
                RailVertical = false, RailOrigin = new Vector2(railX, railY), RailButton = new Vector2(railH, railH), RailPitch = railH + 4f,
            };
            bagView = RanBagView.Create(parent, gx, gy, view, Scale, Font);
            // Each bag view gesture is passed on as the matching window event with the same cell
            // index. Drag moves and drops outside the grid carry their extra arguments through
            // unchanged.
            bagView.CellTapped += c => { if (ItemSlotPressed != null) ItemSlotPressed(c); };
            bagView.CellHeld += c => { if (ItemSlotLongPressed != null) ItemSlotLongPressed(c); };
            bagView.CellRightPressed += c => { if (ItemSlotRightPressed != null) ItemSlotRightPressed(c); };
            bagView.HoverEntered += c => { if (ItemSlotHoverEntered != null) ItemSlotHoverEntered(c); };
            bagView.HoverExited += () => { if (ItemSlotHoverExited != null) ItemSlotHoverExited(); };
            bagView.MoveRequested += (from, to) => { if (ItemDragMoved != null) ItemDragMoved(from, to); };
            bagView.DroppedOutside += (from, e) => { if (ItemDroppedOutside != null) ItemDroppedOutside(from, e); };
        }
        public event Action<int, int> ItemDragMoved;
        public event Action<int, PointerEventData> ItemDroppedOutside;

        void BuildMoneyRows(RectTransform parent)
        {
            // Two labelled balances side by side: money and points.
            float walletW = (bw - 24f) * 0.5f;
            moneyText = MoneyRow(parent, "Money", 8, moneyY, walletW, TextOn, out var moneyTag);
            moneyTag.text = Tr.T("เงิน");
            moneyTag.color = TextOff;
            pointText = MoneyRow(parent, "Point", 16f + walletW, moneyY, walletW, TextOn, out var pointTag);
            pointTag.text = Tr.T("พอยต์");
            pointTag.color = TextOff;
        }
        /// <summary>
        /// Builds a rounded box with a 110-wide caption on the left, handed back through label, and
        /// returns the right-aligned value text that starts at "0".
        /// </summary>
        Text MoneyRow(RectTransform parent, string name, float x, float y, float w, Color colour, out Text label)
        {
            var r = Place(parent, name, new Vector4(x, y, w, moneyH));
            var face = r.gameObject.AddComponent<Image>();
            face.color = SlotBack;
            face.raycastTarget = false;
            RanGlass.Round(face, 8f * Scale);
            label = Line(r, "Label", 10f, 0f, 110, moneyH, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);
            return Line(r, "Value", 6, 0, w - 16, moneyH, "0",
                TextAnchor.MiddleRight, colour, 13);
        }

        void BuildButtonStrip(RectTransform parent)
        {
            // Six equal slots across the panel, each 3 units narrower than its slot to leave a
            // gap. With bw 527 the slots are 85.8 wide. Captions 0..3 come from the word table,
            // and Split and Move use fixed text.
            float bw2 = (bw - 12f) / 6f;            // six equal buttons
            for (int i = 0; i < 6; i++)
            {
                int index = i;
                string caption = i == 5 ? Tr.T("ย้าย") : i == 4 ? Tr.T("แยก")
                    : RanGameWord.Get("MODERN_INVENTORY_BUTTON_TEXT", i);
                var b = Place(parent, $"BagButton{i}", new Vector4(6f + i * bw2, buttonsY, bw2 - 3f, buttonsH));
                var face = b.gameObject.AddComponent<Image>();
                face.color = i == 2 ? Danger : TabOn;   // Trash = red
                face.raycastTarget = true;
                RanGlass.Round(face, buttonsH * 0.5f * Scale);
                // Stored by strip index so SetStripArmed can recolour the Trash, Split and Move
                // faces later.
                stripFaces[i] = face;
                var label = Line(b, "Glyph", 0, 0, bw2 - 3f, buttonsH, caption, TextAnchor.MiddleCenter,
                    i == 2 ? DangerInk : TextOn, PcLayout ? 12 : 14);
                var glyph = b.gameObject.AddComponent<RanHudButton>();
                glyph.Id = $"bagbutton{i}";
                glyph.Init(face, null, label);
                glyph.Pressed += () => {
                    // The captured strip index picks the event: 0 Locker, 1 Extend, 2 Trash, 3
                    // Sort, 4 Split, 5 Move.
                    switch (index) {
                    case 0: if (LockerPressed != null) LockerPressed(); break;
                    case 1: if (ExtendPressed != null) ExtendPressed(); break;
                    case 2: if (TrashPressed != null) TrashPressed(); break;
                    case 3: if (SortPressed != null) SortPressed(); break;
                    case 4: if (SplitPressed != null) SplitPressed(); break;
                    case 5: if (MovePressed != null) MovePressed(); break; }
                };
            }
        }
        void BuildDetailPane(RectTransform pane)
        {
            // "Detailed view": the item name, its lines beneath in a scroll
            // view, and up to eight action buttons at the bottom.
            float tw = iw - 20f;
            Line(pane, "Caption", DetailPad, 8f, tw, 18f, Tr.T("รายละเอียด"),
                TextAnchor.MiddleLeft, TextOff, 11);
            detailName = Line(pane, "Name", DetailPad, 28f, tw,
                40f, string.Empty, TextAnchor.UpperLeft, TextOn, 14);
            detailName.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The name box wraps and cuts off overflow, and best fit shrinks it down to 60% of its
            // size, with MinFont as the floor.
            detailName.verticalOverflow = VerticalWrapMode.Truncate;
            detailName.resizeTextForBestFit = true;
            detailName.resizeTextMaxSize = detailName.fontSize;
            detailName.resizeTextMinSize = Mathf.Max(MinFont, Mathf.RoundToInt(detailName.fontSize * 0.6f));
            detailName.supportRichText = true;
            // Honour embedded colour tags in the item name.

            detailViewport = Place(pane, "Lines", new Vector4(DetailPad, DetailTop, tw, H - DetailTop - DetailPad));
            // The mask crops the body to the viewport. The transparent image with raycasts on lets
            // drags and the scroll wheel reach the ScrollRect even over empty space.
            detailViewport.gameObject.AddComponent<RectMask2D>();
            var vp = detailViewport.gameObject.AddComponent<Image>();
            vp.color = new Color(0, 0, 0, 0); vp.raycastTarget = true;

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(detailViewport, false);
            var cr = (RectTransform)content.transform;
            // Anchored to the top edge with a top-left pivot, so the body grows downward and a
            // normalised position of 1 shows its first line.
            cr.anchorMin = new Vector2(0, 1); cr.anchorMax = new Vector2(1, 1);
            cr.pivot = new Vector2(0, 1); cr.anchoredPosition = Vector2.zero;
            cr.sizeDelta = new Vector2(0, 0);

            detailBody = content.AddComponent<Text>();
            detailBody.font = Font;
            detailBody.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt((PcLayout ? 11 : 12) * Scale));
            detailBody.alignment = TextAnchor.UpperLeft;
            detailBody.color = TextOff;
            detailBody.supportRichText = true;
            detailBody.raycastTarget = false;
            detailBody.horizontalOverflow = HorizontalWrapMode.Wrap;
            detailBody.verticalOverflow = VerticalWrapMode.Overflow;
            detailBody.lineSpacing = 1.1f;
            // The body is as tall as its lines make it; the viewport crops and scrolls.
            var fit = content.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            detailScroll = detailViewport.gameObject.AddComponent<ScrollRect>();
            detailScroll.content = cr;
            detailScroll.viewport = detailViewport;
            detailScroll.horizontal = false;
            detailScroll.vertical = true;
            detailScroll.movementType = ScrollRect.MovementType.Clamped;
            detailScroll.scrollSensitivity = 30f;
            // All eight action buttons are built once at a placeholder size and hidden.
            // LayoutDetailButtons later sizes, places and shows as many as the current item needs.
            for (int i = 0; i < DetailButtonMax; i++)
            {
                int captured = i;
                var b = Place(pane, $"DetailBtn{i}", new Vector4(0, 0, DetailPad, DetailPad));
                var face = b.gameObject.AddComponent<Image>();
                face.color = TabOn;
                face.raycastTarget = true;
                var labelObject = new GameObject("Label", typeof(RectTransform));
                labelObject.transform.SetParent(b, false);
                var labelRect = (RectTransform)labelObject.transform;
                labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
                var label = labelObject.AddComponent<Text>();
                label.font = Font;
                label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt((PcLayout ? 12 : 14) * Scale));
                label.alignment = TextAnchor.MiddleCenter;
                label.color = TextOn;
                label.raycastTarget = false;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.resizeTextForBestFit = true;
                label.resizeTextMaxSize = label.fontSize;
                label.resizeTextMinSize = Mathf.Max(MinFont, Mathf.RoundToInt(label.fontSize * 0.6f));
                var button = b.gameObject.AddComponent<RanHudButton>();
                button.Id = $"bagdetail{i}";
                button.Init(face, null, label);
                button.Pressed += () => {
                    // The bounds check means a press on a button left over from a longer action
                    // list does nothing. A null Press callback is also skipped.
                    if (captured < detailActions.Count) detailActions[captured].Press?.Invoke();
                };
                detailBtnRects[i] = b; detailBtnFaces[i] = face; detailBtnLabels[i] = label;
                detailBtns[i] = button;
                b.gameObject.SetActive(false);
            }
        }
        // ------------------------------------------------------------------
        // Body
        // ------------------------------------------------------------------
        // The detail text and its action buttons, one per action, capped at
        // eight. The set is built by the item info window and handed over.
        public void ShowDetail(RanItemInfoWindow info)
        {
            // Does nothing for a null info or before the pane is built. A title colour with alpha
            // of 0.01 or less falls back to TextOn. The scroll is reset to the top for each new
            // item.
            if (info == null || detailName == null) return;
            string title;
            Color titleColor;
            title = info.DockTitle(out titleColor);
            detailName.text = title ?? string.Empty;
            detailName.color = titleColor.a > 0.01f ? titleColor : TextOn;
            var lines = info.DockLines();
            detailBody.text = lines.Count > 0 ? string.Join("\n", lines) : string.Empty;
            detailActions = info.DockActions();
            LayoutDetailButtons();
            if (detailScroll != null) detailScroll.verticalNormalizedPosition = 1f;   // top
        }

        public void ClearDetail()
        {
            if (detailName == null) return;
            detailName.text = string.Empty;
            detailBody.text = string.Empty;
            // An empty action list hides every action button and returns the viewport to full
            // height.
            detailActions = new List<RanItemInfoWindow.DockAction>();
            LayoutDetailButtons();
        }

        /// <summary>
        /// Two columns, with rows rounded up: rows=(count+1)/2. Example without PC layout, 3
        /// actions and H 478: buttonsH=2*40+6=86 and buttonsTop=478-10-86=382. Action 2 is alone in
        /// column 0, so it spans the full width. The first action gets the armed plate and danger
        /// actions the red face.
        /// </summary>
        void LayoutDetailButtons()
        {
            int count = Mathf.Min(detailActions.Count, 8);
            float h = PcLayout ? 30f : 40f, gap = 6f;
            // This local width shadows the bag-width field and measures the detail pane minus its
            // padding.
            float bw = iw - DetailPad * 2;
            int rows = (count + 1) / 2;
            float buttonsH = rows > 0 ? rows * h + (rows - 1) * gap : 0f;
            float buttonsTop = H - DetailPad - buttonsH;
            for (int i = 0; i < 8; i++)
            {
                var r = detailBtnRects[i];
                if (r == null) continue;
                bool used = i < count;
                r.gameObject.SetActive(used);
                if (!used) continue;
                int row = i / 2, col = i % 2;
                // A lone last button takes the whole width.
                float slotW = col == 0 && i == count - 1 ? bw : (bw - gap) * 0.5f;
                r.anchoredPosition = new Vector2((DetailPad + col * (slotW + gap)) * Scale, (-(buttonsTop + row * (h + gap))) * Scale);
                r.sizeDelta = new Vector2(slotW * Scale, h * Scale);
                var a = detailActions[i];
                Color face = a.Danger ? Danger : i == 0 ? ArmedPlate : TabOn;
                detailBtns[i].SetFaceColor(face);
                RanGlass.Round(detailBtnFaces[i], h * 0.5f * Scale);
                detailBtnLabels[i].text = a.Label;
                detailBtnLabels[i].color = a.Danger ? DangerInk : TextOn;
            }
            // The scroll viewport shrinks to end above the buttons.
            if (detailViewport != null)
            {
                // The list ends one gap above the buttons. With the example above that is
                // 382-6-72=304, or 478-10-72=396 with no buttons, and never less than 40.
                float listH = Mathf.Max(40f, (rows > 0 ? buttonsTop - gap : H - DetailPad) - DetailTop);
                detailViewport.sizeDelta = new Vector2(detailViewport.sizeDelta.x, listH * Scale);
            }
        }


        /// <summary>
        /// A placed rectangle with the rounded glass panel background used for each of the three
        /// columns.
        /// </summary>
        RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            var r = Place(parent, name, new Vector4(x, y, w, h));
            RanGlass.Panel(r.gameObject, 12f * Scale, PanelBack);
            return r;
        }

        /// <summary>
        /// Adds four 1-unit strips, top, bottom, left and right, anchored to the edges inside the
        /// target so they follow its size.
        /// </summary>
        void Outline(RectTransform target, Color colour)
        {
            // Four 1-unit edge strips around the target.
            foreach (var (min, max, offsetMin, offsetMax) in new[]
            {
                (new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -1f), new Vector2(0, 0)),
                (new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1f)),
                (new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), new Vector2(1f, 0)),
                (new Vector2(1, 0), new Vector2(1, 1), new Vector2(-1f, 0), new Vector2(0, 0)),
            })
            {
                var go = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(target, false);
                var r = go.GetComponent<RectTransform>();
                r.anchorMin = min; r.anchorMax = max;
                r.offsetMin = offsetMin; r.offsetMax = offsetMax;
                var image = go.GetComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
        }

        /// <summary>
        /// The face is built with raycasts off. Callers that make the tab clickable switch them on
        /// before adding a button.
        /// </summary>
        RectTransform Tab(RectTransform parent, string name, float x, float y, float w, float h, string caption, bool active)
        {
            var tab = Place(parent, name, new Vector4(x, y, w, h));
            var face = tab.gameObject.AddComponent<Image>();
            face.raycastTarget = false;
            Line(tab, "Caption", 0f, 0f, w, h, caption, TextAnchor.MiddleCenter,
                active ? TextOn : TextOff, 13);
            face.color = active ? TabActive : SegOff;   // selected disc
            RanGlass.Round(face, 8f * Scale);
            return tab;
        }
        /// <summary>An inset track behind a row of tabs.</summary>
        void SegTrackAt(RectTransform parent, float x, float y, float w, float h)
        {
            var seg = Place(parent, "SegTrack", new Vector4(x, y, w, h));
            RanGlass.Panel(seg.gameObject, 10f * Scale, SegTrack);
        }

        void StyleGlassChrome()
        {
            // Restyles the shared chrome frame: a rounded glass body instead of
            // the outline, an invisible title bar, muted title and close glyphs
            // and a dark disc behind the close cross.
            var frame = ChromeFrame;
            // Without the base chrome frame there is nothing to restyle.
            if (frame == null) return;
            var tint = frame.GetComponent<UnityEngine.UI.Outline>();
            if (tint != null) Destroy(tint);
            // The glass body takes hits so clicks on the window do not fall through to the game
            // view behind it.
            var body = RanGlass.Panel(frame.gameObject, 16f * Scale,
                WindowGlass);
            body.raycastTarget = true;        // shield the game view behind the window
            var topBand = frame.Find("TitleBar");
            if (topBand != null)
            {
                var band = topBand.GetComponent<Image>();
                // Keep the TitleBar box invisible while preserving hit-testing.
                if (band != null)
                    band.color = new UnityEngine.Color(0, 0, 0, 0);
            }
            var handle = frame.Find("TitleDragHandle");
            var handleLabel = handle != null ? handle.GetComponentInChildren<UnityEngine.UI.Text>(true) : null;
            if (handleLabel != null)
            {
                handleLabel.color = RanGlass.Ink; handleLabel.fontStyle = FontStyle.Normal;
            }
            var close = frame.Find("Close") as RectTransform;
            if (close != null)
            {
                var cross = close.GetComponentInChildren<UnityEngine.UI.Text>(true);
                if (cross != null)
                {
                    cross.color = RanGlass.Muted; cross.fontStyle = FontStyle.Normal;
                    // The cross font is 46% of the close button's height. The disc behind it is
                    // 62% of that height with half that as radius, so it is a circle, and it is
                    // moved first so it draws behind the cross.
                    cross.fontSize = Mathf.RoundToInt(close.sizeDelta.y * 0.46f);
                }
                var disc = new GameObject("Disc", typeof(RectTransform), typeof(Image));
                disc.transform.SetParent(close, false);
                disc.transform.SetAsFirstSibling();
                var dr = (RectTransform)disc.transform;
                dr.anchorMin = dr.anchorMax = new Vector2(0.5f, 0.5f);
                float side = close.sizeDelta.y * 0.62f;
                dr.sizeDelta = new Vector2(side, side);
                RanGlass.Panel(disc, side * 0.5f, new UnityEngine.Color(0.13333334f, 0.15294118f, 0.18039216f, 1f));
            }
        }

        /// <summary>
        /// Every text in the window goes through here. The size is multiplied by Scale, rounded and
        /// floored at MinFont. Overflow is on in both directions, so callers switch to wrapping
        /// where a box must contain its text.
        /// </summary>
        Text Line(RectTransform parent, string name, float x, float y, float w, float h,
                  string text, TextAnchor anchor, Color colour, int size)
        {
            var t = Place(parent, name, new Vector4(x, y, w, h)).gameObject.AddComponent<Text>();
            t.font = Font;
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            t.alignment = anchor;
            t.color = colour;
            t.text = text;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
        // ------------------------------------------------------------------
        // Bindable content
        // ------------------------------------------------------------------
        /// <summary>Gear in an equipped slot; null clears it. A ghost shows
        /// the icon faded with an "F" in place of the grade.</summary>
        public void SetEquip(int slot, Sprite icon, int grade = 0, bool ghost = false)
        {
            // Ignored for out-of-range slots or before the slots exist. A ghost icon is drawn at
            // 45% alpha, has no ring, and shows "F" as its grade. A real item shows "+7" for grade
            // 7 and nothing for grade 0. With a null icon the slot falls back to its glyph, or to
            // its caption if the glyph did not load.
            if (slot < 0 || slot >= EquipSlots || equipIcons[slot] == null) return;
            equipIcons[slot].sprite = icon;
            equipIcons[slot].enabled = icon != null;
            equipIcons[slot].color = ghost ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
            if (equipRings[slot] != null) equipRings[slot].enabled = icon != null && !ghost;   // lit with gear
            if (equipGlyphs[slot] != null) equipGlyphs[slot].enabled = icon == null && equipGlyphs[slot].sprite != null;
            if (equipCaptions[slot] != null) equipCaptions[slot].enabled = icon == null && (equipGlyphs[slot] == null || equipGlyphs[slot].sprite == null);
            if (equipGrades[slot] != null)
                equipGrades[slot].text = icon == null ? string.Empty
                    : ghost ? "F" : grade > 0 ? $"+{grade}" : string.Empty;
        }

        /// <summary>Bag cell model; the view picks it up on the next refresh.</summary>
        public void SetItem(int cell, Sprite icon, int count, int grade = 0, int category = 5, string tag = null, bool bound = false)
        {
            // Only the model changes here. The view shows it at the next LateUpdate push. Category
            // defaults to 5 and tag to none.
            if (cell < 0 || cell >= TotalCells) return;
            modelTag[cell] = tag;
            modelBound[cell] = bound;
            modelIcon[cell] = icon; modelCount[cell] = count; modelGrade[cell] = grade; modelCat[cell] = category;
            modelDirty = true;
        }
        /// <summary>Empties every cell at once.</summary>
        public void ClearItems()
        {
            // Clears items only. Dims, the held cell and the usable count are left as they were.
            Array.Clear(modelIcon, 0, modelIcon.Length);
            Array.Clear(modelCount, 0, modelCount.Length);
            Array.Clear(modelGrade, 0, modelGrade.Length);
            Array.Clear(modelCat, 0, modelCat.Length);
            Array.Clear(modelTag, 0, modelTag.Length);
            Array.Clear(modelBound, 0, modelBound.Length);
            modelDirty = true;
        }

        /// <summary>How many cells are usable; the rest show as locked.</summary>
        public void SetUsableCells(int cells)
        { usableCells = Mathf.Clamp(cells, 0, TotalCells); modelDirty = true; }

        /// <summary>
        /// Negative cells and cells at or past the usable count are locked. With the default of 60,
        /// cell 59 is open and cell 60 is locked.
        /// </summary>
        public bool IsLocked(int cell) { return cell < 0 || cell >= usableCells; }
        /// <summary>
        /// Defaults to one page until the HUD calls SetUsableCells.
        /// </summary>
        int usableCells = Columns * Rows;   // default: one page

        /// <summary>The held cell dims in the view and the hold bar appears.</summary>

        int heldCell = -1;
        public int HeldCell { get { return heldCell; } }      // -1 none
        /// <summary>
        /// An index outside 0..299 becomes -1, meaning none held. The hold bar is shown exactly
        /// while a cell is held, and the dirty flag makes the next push move the dim to the new
        /// cell.
        /// </summary>
        public void SetHeld(int cell)
        {
            heldCell = cell >= 0 && cell < TotalCells ? cell : -1;
            if (holdBar != null) holdBar.gameObject.SetActive(heldCell >= 0);
            modelDirty = true;
        }

        /// <summary>Cancels a held-cell move.</summary>
        public void ClearHeld() { SetHeld(-1); }

        /// <summary>Closing cancels a pending held-cell move and any drag
        /// gesture, and closes the tooltip, help, confirm and numpad
        /// overlays.</summary>
        public override void Hide()
        {
            // Drops a held cell directly instead of calling ClearHeld. No HoldCancelled is raised
            // while the window closes.
            if (heldCell >= 0) { heldCell = -1; modelDirty = true; if (holdBar != null) holdBar.gameObject.SetActive(false); }
            bagView?.CancelGesture(); RanItemTooltip.Hide();
            if (helpOverlay != null) { UnityEngine.Object.Destroy(helpOverlay.gameObject); helpOverlay = null; }
            CloseConfirm(); numpad?.Close();
            base.Hide();
        }

        /// <summary>
        /// Formatted with the "N0" format, so group separators follow the current culture; 1234567
        /// shows as "1,234,567" in an English culture.
        /// </summary>
        public void SetMoney(long money) { if (moneyText != null) moneyText.text = money.ToString("N0"); }
        public void SetPoint(long point) { if (pointText != null) pointText.text = point.ToString("N0"); }

        /// <summary>Name and level, school and class, fame, contribution and
        /// the brightness gauge.</summary>
        public void SetIdentity(string name, int level, string school, string className,
                                int bright, int fame, int contribution)
        {
            // The name line reads, for example, "Lv. 45  " followed by the name. Brightness is
            // shown in three states only: 1 fills the gauge, 0 leaves 12%, and any other value
            // shows half.
            if (nameText != null) nameText.text = $"Lv. {level}  {name}";
            if (schoolText != null) schoolText.text = school + ", " + className;
            if (fameText != null) fameText.text = fame.ToString("N0");
            if (contribText != null) contribText.text = contribution.ToString("N0");
            if (brightFill != null)
                brightFill.fillAmount = bright == 1 ? 1f : bright == 0 ? 0.12f : 0.5f;
        }

        /// <summary>Passes the character's look and worn pieces to the 3D
        /// preview.</summary>
        public void SetPreviewAppearance(int sex, int classIndex, int face, int hair,
            int weaponMid, int upperMid, int lowerMid, int footMid, int hairColor,
            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
            int headMid = 0, int headSid = -1, int handMid = 0, int handSid = -1)
        {
            // Passes through to the 3D preview, and does nothing if BuildFigure has not created
            // it.
            preview?.SetAppearance(sex, classIndex, face, hair,
                weaponMid, upperMid, lowerMid, footMid, hairColor,
                upperSid, lowerSid, footSid, weaponSid, headMid, headSid,
                handMid, handSid);
        }
        /// <summary>
        /// Per-slot parts filled by BuildWearSlot and read by SetEquip. All are indexed by
        /// equipment slot 0..17.
        /// </summary>
        readonly Image[] equipIcons = new Image[EquipSlots];
        readonly Text[] equipGrades = new Text[EquipSlots];
        readonly Image[] equipGlyphs = new Image[EquipSlots];
        readonly Text[] equipCaptions = new Text[EquipSlots];
        readonly Outline[] equipRings = new Outline[EquipSlots];
        Image[] itemIcons = new Image[ItemSlots];
        Text[] itemCounts = new Text[ItemSlots];
        Text[] itemGrades = new Text[ItemSlots];
        Text[] itemLocked = new Text[ItemSlots];
        // Cell model pushed to the bag view on refresh.
        readonly Sprite[] modelIcon = new Sprite[TotalCells];
        readonly int[] modelCount = new int[TotalCells];
        readonly int[] modelGrade = new int[TotalCells];
        readonly int[] modelCat = new int[TotalCells];
        readonly string[] modelTag = new string[TotalCells];
        readonly bool[] modelBound = new bool[TotalCells];
        readonly RanHudButton[] pageButtons = new RanHudButton[Pages];
        readonly Image[] pageFaces = new Image[Pages];
        readonly Text[] pageLabels = new Text[Pages];
        /// <summary>
        /// Sized for four tabs so the fashion tab fits. Without it, the fourth entry stays null.
        /// </summary>
        readonly Image[] bagTabs = new Image[4];
        readonly Text[] bagTabLabels = new Text[4];
        readonly RectTransform[] bagTabAccents = new RectTransform[4];
        readonly RanHudButton[] bagTabButtons = new RanHudButton[4];
        /// <summary>
        /// Dim flags per global cell, kept separate from the item model so ClearItems leaves them
        /// in place.
        /// </summary>
        readonly bool[] modelDim = new bool[TotalCells];
        readonly Image[] stripFaces = new Image[6];   // Locker/Extend/Trash/Sort/Split/Move
        readonly RectTransform[] detailBtnRects = new RectTransform[8];
        readonly Image[] detailBtnFaces = new Image[8];
        readonly Text[] detailBtnLabels = new Text[8];
        readonly RanHudButton[] detailBtns = new RanHudButton[8];
        /// <summary>
        /// Replaced wholesale by ShowDetail and ClearDetail. The detail buttons index into it,
        /// guarded by its Count.
        /// </summary>
        List<RanItemInfoWindow.DockAction> detailActions = new List<RanItemInfoWindow.DockAction>();
    }
}
