/*
 * Presents a 300-cell item bag as a scrolling grid. A fixed model of per-cell arrays, indexed by
 * absolute slot, is painted onto a small pool of grid cells: one row more than fit in the masked
 * viewport. The content is shifted by the fractional part of the scroll so that rows slide
 * smoothly. Callers fill the model with SetCell and the Set* helpers, then call Apply, which
 * rebuilds the category filter, clamps the scroll and repaints. Pointer input arrives through
 * Touch components on the viewport and each pool cell, and drives a press, hold, scroll and drag
 * state machine that Driver ticks every frame. Results leave as events carrying absolute indices,
 * while a category rail beside the grid narrows the view to one tab's occupied cells.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The item bag window body: a scrolling grid over the inventory.
    /// The viewport shows <see cref="Options.VisibleRows"/> rows over a pool of
    /// <c>VisibleRows + 1</c> rows, so a partly scrolled row is clipped at the edge.</summary>
    public sealed class RanBagView
    {
        /// <summary>Number of cells in the bag model.</summary>
        public const int TotalCells = 300;

        /// <summary>The ALL tab — no filter.</summary>
        public const int CatAll = 0;

        public const int CatArmor = 1;

        public const int CatWeapon = 2;

        public const int CatAccessory = 3;

        public const int CatMaterial = 4;

        public const int CatOther = 5;

        /// <summary>Number of category tabs.</summary>
        public const int Categories = 6;

        /// <summary>Geometry, everything in unscaled pixels.</summary>
        public sealed class Options
        {
            /// <summary>Columns.</summary>
            public int Columns = 6;

            /// <summary>Rows shown — the viewport height in rows.
            /// The pool is one more.</summary>
            public int VisibleRows = 6;

            /// <summary>The shared cell geometry.</summary>
            public RanBagGrid.Style Style = new RanBagGrid.Style();

            /// <summary>Category-rail button size.</summary>
            public UnityEngine.Vector2 RailButton = new UnityEngine.Vector2(50f, 50f);

            /// <summary>Rail origin, in the same panel-local pixels as the grid's.</summary>
            public UnityEngine.Vector2 RailOrigin;

            /// <summary>Rail pitch.</summary>
            public float RailPitch = 54f;

            /// <summary>Rail layout: true = a vertical column; false = a horizontal row.</summary>
            public bool RailVertical = true;

            /// <summary>Whether a held cell can be dragged with a copy following the pointer.</summary>
            public bool AllowDrag = true;

            /// <summary>Prefix of every node id this view builds.</summary>
            public string IdPrefix = "bag";
        }

        /// <summary>Press still + this long = HOLD; moving past
        /// <see cref="JitterPixels"/> first is a scroll.</summary>
        private const float HoldToMoveSeconds = 1f;

        /// <summary>The sprite key of the glyph each rail button paints.</summary>
        private static readonly string[] CatGlyphs =
        {
            "bagcat_all", "bagcat_armor", "bagcat_weapon",
            "bagcat_accessory", "bagcat_material", "bagcat_other",
        };

        /// <summary>
        /// Layout options; Create substitutes a default set when none is given.
        /// </summary>
        private Options opt;
        /// <summary>
        /// UI scale: unscaled pixel values are multiplied by it when placed, and pointer positions
        /// are divided by it when read back.
        /// </summary>
        private float scale;
        /// <summary>
        /// Holds the pool grid; Layout raises it by the fractional part of the scroll.
        /// </summary>
        private RectTransform content;
        private RectTransform thumb;
        private Driver driver;
        private RectTransform railRoot;
        /// <summary>
        /// Scroll offset in unscaled pixels from the top of the display, kept within 0..MaxScroll
        /// by ClampScroll.
        /// </summary>
        private float scrollY;
        /// <summary>
        /// Pool size, (VisibleRows + 1) * Columns; 42 with the default 6 by 6.
        /// </summary>
        private int poolCells;
        private State state;
        /// <summary>
        /// Unscaled time of the last left press; Tick compares it with HoldToMoveSeconds.
        /// </summary>
        private float pressAt;
        /// <summary>
        /// Scroll speed in unscaled pixels per second, built up while scrolling and spent by the
        /// fling in Tick once the state is Idle.
        /// </summary>
        private float velocity;
        /// <summary>
        /// Last pointer y in viewport-local, scaled units, used to get the per-event scroll delta.
        /// </summary>
        private float lastLocalY;
        private Vector2 lastScreen;
        private Vector2 pressScreen;
        /// <summary>
        /// Camera of the press event, reused for every later screen-to-local conversion in that
        /// gesture, including the ghost's.
        /// </summary>
        private Camera eventCamera;
        private GameObject ghost;
        private RectTransform ghostCanvas;
        /// <summary>
        /// Display row painted at pool row 0; -1 marks it stale, so the next Layout always
        /// repaints.
        /// </summary>
        private int firstRow = -1;
        /// <summary>
        /// Pool index of the pressed cell, or -1 for the viewport itself or for no press.
        /// </summary>
        private int pressPool = -1;
        /// <summary>
        /// Absolute index of the cell armed by a hold; Repaint gives it HoldTint while the state is
        /// HoldArmed.
        /// </summary>
        private int armedAbs = -1;
        /// <summary>
        /// Absolute index being dragged; Repaint dims its cell as the drag source.
        /// </summary>
        private int dragFrom = -1;

        /// <summary>
        /// View model, one entry per absolute slot; a cell counts as occupied when its icon is
        /// non-null. Writes to these arrays do not repaint, so call Apply afterwards.
        /// </summary>
        private readonly Sprite[] mIcon = new Sprite[TotalCells];
        private readonly int[] mCount = new int[TotalCells];
        private readonly int[] mGrade = new int[TotalCells];
        private readonly int[] mCat = new int[TotalCells];
        private readonly bool[] mDim = new bool[TotalCells];
        private readonly string[] mMark = new string[TotalCells];
        private readonly string[] mTag = new string[TotalCells];
        private readonly bool[] mBound = new bool[TotalCells];
        private readonly Color?[] mTint = new Color?[TotalCells];
        /// <summary>
        /// Item main and sub ids handed to the grid's SetCool; -1 when none are known.
        /// </summary>
        private readonly int[] mMid = new int[TotalCells];
        private readonly int[] mSid = new int[TotalCells];

        // Usable cells until the server reports its own count.
        private int usable = 60;

        /// <summary>
        /// When false, the rail is hidden and SetCategory is forced to ALL.
        /// </summary>
        private bool categoriesEnabled = true;
        /// <summary>
        /// Absolute indices shown by a category tab, in slot order; empty for ALL.
        /// </summary>
        private readonly List<int> filtered = new List<int>();
        private readonly Image[] railFaces = new Image[Categories];
        // The glyph each rail button paints.
        private readonly Image[] railIcons = new Image[Categories];
        private readonly RanHudButton[] railButtons = new RanHudButton[Categories];

        /// <summary>The fixed-size, masked viewport.</summary>
        public RectTransform Viewport { get; private set; }

        /// <summary>The category tab an item definition belongs to.</summary>
        public static int CategoryOf(RanItemTable.Item item)
        {
            // A missing definition falls into Other.
            if (item == null)
            {
                return CatOther;
            }

            // Ammunition is checked before any type rule, so it lands in Weapon whatever its type
            // id.
            if (item.IsAmmunition)
            {
                return CatWeapon;
            }

            // These four type ids go to Material before the suit-slot rules are tried.
            if (item.TypeId == 6 || item.TypeId == 55 || item.TypeId == 43 || item.TypeId == 85)
            {
                return CatMaterial;
            }

            // Only type 0 with a non-negative suit slot is sorted by slot; any other item ends in
            // Other.
            if (item.TypeId == 0 && item.SuitSlot >= 0)
            {
                switch (item.SuitSlot)
                {
                    case 0: case 1: case 2: case 3: case 4: return CatArmor;
                    case 5: return CatWeapon;
                    case 6: case 7: case 8: return CatAccessory;
                    // Slots 19 to 23 are accessories too; any other slot, for example 12, is
                    // Other.
                    default: if (item.SuitSlot >= 19 && item.SuitSlot < 24) return CatAccessory; return CatOther;
                }
            }

            return CatOther;
        }

        /// <summary>A press released without moving or holding. ABS index.</summary>
        public event Action<int> CellTapped;

        /// <summary>A press held past the hold threshold on an occupied cell and
        /// released without dragging. ABS index.</summary>
        public event Action<int> CellHeld;

        /// <summary>A mouse right-button click on a cell. ABS index.</summary>
        public event Action<int> CellRightPressed;

        // Mouse hover over a cell (ABS index) and leaving it.
        public event Action<int> HoverEntered;
        public event Action HoverExited;

        /// <summary>A drag ended on another cell: from → to (absolute indices).</summary>
        public event Action<int, int> MoveRequested;

        /// <summary>A dragged cell released outside the bag.</summary>
        public event Action<int, PointerEventData> DroppedOutside;

        /// <summary>A category tab pressed.</summary>
        public event Action<int> CategoryChanged;

        /// <summary>The selected category. 0 = ALL, which is not a filter.</summary>
        public int Category { get; private set; }

        /// <summary>The cell grid.</summary>
        public RanBagGrid Grid { get; private set; }

        /// <summary>
        /// Distance from one cell's top to the next, in unscaled pixels.
        /// </summary>
        private float Pitch => opt.Style.CellPitch;

        /// <summary>
        /// Rows times pitch, minus the gap below the last cell. For example, with pitch 60 and cell
        /// size 56, 6 rows give 360 − 4 = 356.
        /// </summary>
        private float ViewH => (opt.VisibleRows * Pitch) - (Pitch - opt.Style.CellSize);

        /// <summary>Viewport height in unscaled pixels for the given options.</summary>
        public static float ViewHeight(Options o)
            => (o.VisibleRows * o.Style.CellPitch) - (o.Style.CellPitch - o.Style.CellSize);

        /// <summary>Build the fixed viewport and its pool under <paramref name="parent"/>
        /// at panel-local (<paramref name="x"/>, <paramref name="y"/>), unscaled px.</summary>
        public static RanBagView Create(
            RectTransform parent,
            float x,
            float y,
            Options options,
            float scale,
            Font font)
        {
            // A null options argument gets a fresh default set; Build relies on opt and scale
            // being set first.
            RanBagView v = new RanBagView { opt = options ?? new Options(), scale = scale };
            v.Build(parent, x, y, font);
            return v;
        }

        private void Build(RectTransform parent, float x, float y, Font font)
        {
            // Grid width in unscaled pixels for the configured columns; it is also used later for
            // hit testing on release.
            float w = RanBagGrid.Width(opt.Columns, opt.Style);

            // The viewport: grid width plus the scroll bar lane, VisibleRows tall.
            GameObject vg = new GameObject(
                opt.IdPrefix + "View", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            vg.transform.SetParent(parent, false);
            Viewport = vg.GetComponent<RectTransform>();
            // Top-left anchor and pivot, so y is negated: panel-local pixels grow downward, while
            // Unity's grow upward.
            Viewport.anchorMin = Viewport.anchorMax = new Vector2(0f, 1f);
            Viewport.pivot = new Vector2(0f, 1f);
            Viewport.anchoredPosition = new Vector2(x * scale, -y * scale);
            // The 6 extra pixels are the lane for the 3-pixel scroll thumb.
            Viewport.sizeDelta = new Vector2((w + 6f) * scale, ViewH * scale);

            // Transparent, but catches raycasts between cells.
            Image vimg = vg.GetComponent<Image>();
            vimg.color = new Color(0f, 0f, 0f, 0f);
            vimg.raycastTarget = true;

            // Content is the moving layer; with zero size it is just an anchor at the viewport's
            // top-left that the grid cells hang from.
            GameObject cg = new GameObject("Content", typeof(RectTransform));
            cg.transform.SetParent(Viewport, false);
            content = cg.GetComponent<RectTransform>();
            content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.sizeDelta = Vector2.zero;

            // POOL = VisibleRows + 1: scrolling offsets the content by the
            // fractional row, so the extra row fills the clipped edge.
            // External input: the Touch components below own the gesture.
            poolCells = (opt.VisibleRows + 1) * opt.Columns;
            RanBagGrid.Style gs = opt.Style;
            gs.Input = RanBagGrid.InputMode.External;
            // The grid gets exactly poolCells cells; Repaint maps the model's 300 slots onto them.
            Grid = new RanBagGrid(content, 0f, 0f, poolCells, opt.Columns, scale, font, gs);

            // Driver gives this plain class an Update, OnDisable and OnDestroy.
            driver = vg.AddComponent<Driver>();
            driver.View = this;
            // Pool -1 on the viewport: a press between cells can still become a scroll if it moves
            // before the hold time, but it never names a cell.
            AddTouch(vg, -1);
            for (int i = 0; i < poolCells; i++)
            {
                if (Grid.CellRects[i] != null)
                {
                    AddTouch(Grid.CellRects[i].gameObject, i);
                }
            }

            // Scroll thumb, right edge.
            GameObject tg = new GameObject(
                "Thumb", typeof(RectTransform), typeof(Image));
            tg.transform.SetParent(Viewport, false);
            thumb = tg.GetComponent<RectTransform>();
            thumb.anchorMin = thumb.anchorMax = new Vector2(1f, 1f);
            thumb.pivot = new Vector2(1f, 1f);
            Image ti = tg.GetComponent<Image>();
            // The thumb colour follows the skin.
            ti.color = opt.Style.Glass ? GlassThumb : Ep1Theme.A(Ep1Theme.Accent, 0.75f);
            // The thumb is display only, so raycasts pass through it.
            ti.raycastTarget = false;

            // The rail is built under the parent rather than the viewport, so the mask does not
            // clip it; Apply then paints the first view.
            BuildRail(parent);
            Apply();
        }

        private void AddTouch(GameObject go, int pool)
        {
            // Each Touch forwards its pointer events to this view, tagged with its pool index.
            Touch t = go.AddComponent<Touch>();
            t.View = this;
            t.Pool = pool;
        }

        private void BuildRail(RectTransform parent)
        {
            // The rail's own root — inactive hides all six at once.
            GameObject rootGo = new GameObject(
                opt.IdPrefix + "Rail", typeof(RectTransform));
            rootGo.transform.SetParent(parent, false);
            railRoot = rootGo.GetComponent<RectTransform>();
            railRoot.anchorMin = railRoot.anchorMax = new Vector2(0f, 1f);
            railRoot.pivot = new Vector2(0f, 1f);
            // RailOrigin is panel-local like the grid's x and y, and is converted the same way.
            railRoot.anchoredPosition = new Vector2(opt.RailOrigin.x * scale, -opt.RailOrigin.y * scale);
            railRoot.sizeDelta = Vector2.zero;

            for (int c = 0; c < Categories; c++)
            {
                // A named local, captured below — the Pressed lambda must not
                // read the loop variable.
                int captured = c;
                GameObject g = new GameObject($"Cat{c}", typeof(RectTransform), typeof(Image));
                g.transform.SetParent(railRoot, false);
                RectTransform r = g.GetComponent<RectTransform>();
                r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                r.pivot = new Vector2(0f, 1f);
                // Button c sits c pitches along the rail: with the default pitch of 54, tab 2
                // starts 108 unscaled pixels in.
                float along = c * opt.RailPitch;
                r.anchoredPosition = opt.RailVertical
                    ? new Vector2(0f, -along * scale)
                    : new Vector2(along * scale, 0f);
                r.sizeDelta = opt.RailButton * scale;

                Image img = g.GetComponent<Image>();
                if (opt.Style.Glass)
                {
                    img.color = GlassRailOff;
                    RanGlass.Round(img, 8f * scale);
                }
                else
                {
                    img.sprite = Ep1Theme.Plate;
                    img.type = Image.Type.Sliced;
                    // Scales the plate's sliced border with the UI scale; the Max keeps a zero
                    // scale from dividing by zero.
                    img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
                    img.color = RailOff;
                }
                railFaces[c] = img;

                // The glyph: a centred inset child, never a stretch of the button's
                // own rect.
                GameObject ig = new GameObject("Glyph", typeof(RectTransform), typeof(Image));
                ig.transform.SetParent(g.transform, false);
                RectTransform ir = ig.GetComponent<RectTransform>();
                ir.anchorMin = Vector2.zero;
                ir.anchorMax = Vector2.one;
                // The inset is 20% of the smaller side on each edge: a 50 by 50 button at scale 1
                // keeps a 30 by 30 glyph.
                float inset = Mathf.Min(opt.RailButton.x, opt.RailButton.y) * 0.20f * scale;
                ir.offsetMin = new Vector2(inset, inset);
                ir.offsetMax = new Vector2(-inset, -inset);
                Image gi = ig.GetComponent<Image>();
                gi.sprite = RanHudSkin.Load(CatGlyphs[c]);
                gi.preserveAspect = true;
                gi.raycastTarget = false;
                // A glyph whose sprite did not load is hidden instead of being drawn as a plain
                // box.
                gi.enabled = gi.sprite != null;
                railIcons[c] = gi;

                RanHudButton rb = g.AddComponent<RanHudButton>();
                rb.Id = $"{opt.IdPrefix}cat{c}";
                rb.Init(img, null, null);
                rb.Pressed += () => SetCategory(captured);
                railButtons[c] = rb;
            }
            // Paints the starting selection, which is ALL.
            PaintRail();
        }

        private void PaintRail()
        {
            // Every tab is repainted, so one call moves the highlight from the old tab to the new
            // one.
            for (int c = 0; c < Categories; c++)
            {
                bool on = c == Category;
                if (opt.Style.Glass)
                {
                    // The face goes through SetFaceColor so the button's tween
                    // keeps the state colour.
                    Color b = on ? GlassRailOn : GlassRailOff;
                    if (railButtons[c] != null)
                    {
                        railButtons[c].SetFaceColor(b);
                    }
                    else if (railFaces[c] != null)
                    {
                        railFaces[c].color = b;
                    }
                    if (railIcons[c] != null)
                    {
                        railIcons[c].color = on ? RanGlass.Mint : RanGlass.Muted;
                    }
                }
                else
                {
                    // Neutral plates, hot plate on the selected tab.
                    if (railFaces[c] != null)
                    {
                        // In the plate skin, the selected tab is told apart by its sprite.
                        railFaces[c].sprite = on ? Ep1Theme.RowHotPlate : Ep1Theme.Plate;
                    }
                    if (railButtons[c] != null)
                    {
                        railButtons[c].SetFaceColor(on ? RailOn : RailOff);
                    }
                    else if (railFaces[c] != null)
                    {
                        railFaces[c].color = on ? RailOn : RailOff;
                    }
                    if (railIcons[c] != null)
                    {
                        railIcons[c].color = on ? Ep1Theme.Light : GlyphOff;
                    }
                }
            }
        }

        /// <summary>
        /// Both plate colours are white: in that skin, PaintRail marks the selection with the
        /// sprite swap and the glyph colour.
        /// </summary>
        private static readonly Color RailOff = Color.white;
        private static readonly Color RailOn = Color.white;
        private static readonly Color GlyphOff = Ep1Theme.Muted;

        // The glass skin's plates: dark face, lighter on the selected state.
        private static readonly Color GlassRailOff = new Color(0.102f, 0.118f, 0.141f, 1f);
        private static readonly Color GlassRailOn = new Color(0.173f, 0.196f, 0.227f, 1f);
        private static readonly Color GlassThumb = new Color(0.290f, 0.322f, 0.361f, 1f);
        /// <summary>
        /// Back colour that Repaint gives the hold-armed cell.
        /// </summary>
        private static readonly Color HoldTint = Ep1Theme.Hex(0x5A1C1C);

        /// <summary>
        /// Idle → Pressed on a left press. Pressed → Scrolling past the jitter distance, or →
        /// HoldArmed after the hold time on an occupied cell. HoldArmed → Dragging when a drag
        /// begins with a ghost, otherwise → Scrolling. Every state returns to Idle on release or
        /// cancel.
        /// </summary>
        private enum State { Idle, Pressed, HoldArmed, Scrolling, Dragging }

        public void SetCategory(int category)
        {
            // Out-of-range tabs are clamped: −3 becomes ALL and 9 becomes Other.
            category = Mathf.Clamp(category, CatAll, CatOther);
            if (!categoriesEnabled)
            {
                category = CatAll;
            }

            if (category == Category)
            {
                return;
            }

            // A pending gesture is dropped first, because after refiltering the pool cells stand
            // for other slots.
            CancelGesture();
            Category = category;
            // The new tab starts at the top; Apply rebuilds the filter and repaints before
            // listeners hear of the change.
            scrollY = 0f;
            PaintRail();
            Apply();
            CategoryChanged?.Invoke(category);
        }

        /// <summary>Turns the category rail on or off; off forces the ALL view.</summary>
        public void SetCategoriesEnabled(bool on)
        {
            if (categoriesEnabled == on)
            {
                return;
            }

            categoriesEnabled = on;
            if (railRoot != null)
            {
                railRoot.gameObject.SetActive(on);
            }

            // Leaving a filter when the rail goes away resets the tab and the scroll, and moves
            // the rail highlight back to ALL.
            if (!on && Category != CatAll)
            {
                Category = CatAll;
                scrollY = 0f;
                PaintRail();
            }
        }

        /// <summary>Hides both the grid viewport and its category rail together.</summary>
        public void SetVisible(bool visible)
        {
            if (Viewport != null)
            {
                Viewport.gameObject.SetActive(visible);
            }

            if (railRoot != null)
            {
                // The rail only comes back if categories are enabled.
                railRoot.gameObject.SetActive(visible && categoriesEnabled);
            }

            if (!visible)
            {
                // A hidden view keeps no press, hold or drag; Driver.OnDisable also cancels when
                // the viewport itself is deactivated.
                CancelGesture();
            }
        }

        /// <summary>Server-reported usable cell count, clamped to
        /// <see cref="TotalCells"/>.</summary>
        public void SetUsable(int cells)
            => usable = Mathf.Clamp(cells, 0, TotalCells);

        /// <summary>True for an index outside the usable cells.</summary>
        public bool IsLocked(int abs) => abs < 0 || abs >= usable;

        /// <summary>Drop the whole model.</summary>
        public void ClearModel()
        {
            // Every cell becomes empty; the usable count and the selected tab are kept. Nothing
            // repaints until Apply.
            Array.Clear(mIcon, 0, TotalCells);
            Array.Clear(mCount, 0, TotalCells);
            Array.Clear(mGrade, 0, TotalCells);
            Array.Clear(mCat, 0, TotalCells);
            Array.Clear(mDim, 0, TotalCells);
            Array.Clear(mMark, 0, TotalCells);
            Array.Clear(mTag, 0, TotalCells);
            Array.Clear(mBound, 0, TotalCells);
            Array.Clear(mTint, 0, TotalCells);
        }

        /// <summary>The corner tag of a fashion item; null when the def is absent or
        /// not a fashion item.</summary>
        public static string FashionTag(RanItemTable.Item def)
        {
            return def == null || !def.IsFashion ? null : Tr.Pick("แฟชั่น", "Fashion");
        }

        /// <summary>True when the cell at the ABS index holds an item.</summary>
        public bool HasItem(int abs)
            => abs >= 0 && abs < TotalCells && mIcon[abs] != null;

        /// <summary>Present one cell; the ABS index is the inventory slot.</summary>
        public void SetCell(int abs, Sprite icon, int count, int grade, int category)
        {
            // Indices outside the model are ignored silently.
            if (abs < 0 || abs >= TotalCells)
            {
                return;
            }

            mIcon[abs] = icon;
            mCount[abs] = count;
            mGrade[abs] = grade;
            mCat[abs] = category;

            // Defaults for the extended view model.
            mBound[abs] = false;
            // -1 means no item ids are known for the cell. Tag, dim, mark and tint are left as
            // they were.
            mMid[abs] = -1;
            mSid[abs] = -1;
        }

        /// <summary>Present one cell from an inventory row.</summary>
        public void SetCell(int abs, GameSession.OwnedItem row)
        {
            // A missing definition still yields an occupied cell, drawn with the unknown icon and
            // sorted into Other.
            RanItemTable.Item def = RanItemTable.Get(row.MainId, row.SubId);
            SetCell(
                abs,
                def?.Icon != null ? def.Icon : RanItemTable.UnknownIcon,
                row.Count,
                RanItemCustom.DisplayGrade(row),
                CategoryOf(def));
            // Fashion items get the tag; any other item has its tag cleared.
            SetTag(abs, FashionTag(def));
            // Written after the basic overload, which resets bound and the ids to their defaults.
            if (abs >= 0 && abs < TotalCells)
            {
                mBound[abs] = row.IsBound;
                mMid[abs] = row.MainId;
                mSid[abs] = row.SubId;
            }
        }

        /// <summary>Replace the corner tag of a cell.</summary>
        public void SetTag(int abs, string tag)
        {
            if (abs >= 0 && abs < TotalCells)
            {
                mTag[abs] = tag;
            }
        }

        /// <summary>Bound-item badge of a cell.</summary>
        public void SetBound(int abs, bool bound)
        {
            if (abs >= 0 && abs < TotalCells)
            {
                mBound[abs] = bound;
            }
        }

        /// <summary>Dim a cell.</summary>
        public void SetDim(int abs, bool dim)
        {
            if (abs >= 0 && abs < TotalCells)
            {
                mDim[abs] = dim;
            }
        }

        /// <summary>Show or clear a mark over a cell — default "X".</summary>
        public void SetMark(int abs, bool on, string glyph = "X")
        {
            if (abs >= 0 && abs < TotalCells)
            {
                // Turning the mark off stores null, which Repaint takes as no mark from the
                // caller.
                mMark[abs] = on ? glyph : null;
            }
        }

        /// <summary>Tint one cell's back.</summary>
        public void SetTint(int abs, Color? tint)
        {
            if (abs >= 0 && abs < TotalCells)
            {
                mTint[abs] = tint;
            }
        }

        /// <summary>Clear every dim.</summary>
        public void ClearDims() => Array.Clear(mDim, 0, TotalCells);

        public void Apply()
        {
            // ALL leaves the list empty, and display slots map straight to absolute ones.
            filtered.Clear();
            if (Category != CatAll)
            {
                for (int i = 0; i < TotalCells; i++)
                {
                    // Only occupied cells of the tab count, so a filtered view packs its items
                    // with no gaps.
                    if (mIcon[i] != null && mCat[i] == Category)
                    {
                        filtered.Add(i);
                    }
                }
            }

            // The display may have shrunk, so the scroll is clamped before laying out. Setting
            // firstRow to -1 makes Layout repaint even when the top row is unchanged.
            ClampScroll();
            firstRow = -1;
            Layout();
        }

        /// <summary>Scroll just enough to bring the ABS cell's row into view (ALL tab only).</summary>
        public void ScrollTo(int abs)
        {
            // Filtered views do not keep slot order in rows, so this only acts in ALL.
            if (Category != CatAll || abs < 0)
            {
                return;
            }

            // Integer division gives the row. With 6 columns, slot 40 is row 6, top 360 at pitch
            // 60. At scroll 0 with a 356-pixel view, its bottom at 420 is out of sight, so scrollY
            // becomes 420 − 356 = 64.
            float top = abs / opt.Columns * Pitch;
            if (top < scrollY)
            {
                scrollY = top;
            }
            else if (top + Pitch > scrollY + ViewH)
            {
                scrollY = top + Pitch - ViewH;
            }

            ClampScroll();
            Layout();
        }

        /// <summary>
        /// Full content height without the trailing gap, minus the view. ALL with 6 columns has 50
        /// rows: at pitch 60 and cell size 56, that is 3000 − 4 − 356 = 2640.
        /// </summary>
        private float MaxScroll
            => Mathf.Max(0f, (TotalRows * Pitch) - (Pitch - opt.Style.CellSize) - ViewH);

        private int DisplayCount
            => Category == CatAll ? TotalCells : filtered.Count;

        /// <summary>
        /// Never fewer than VisibleRows, so a short filtered list gets MaxScroll 0: 8 items in 6
        /// columns make 2 rows, which is raised to 6.
        /// </summary>
        private int TotalRows
            => Mathf.Max(opt.VisibleRows, (DisplayCount + opt.Columns - 1) / opt.Columns);

        private void ClampScroll() => scrollY = Mathf.Clamp(scrollY, 0f, MaxScroll);

        /// <summary>ABS index behind a display slot, or -1 when the slot is nobody's.</summary>
        private int DisplayToAbs(int d)
        {
            if (d < 0)
            {
                return -1;
            }

            if (Category == CatAll)
            {
                // In ALL, a display slot is its absolute slot.
                return d < DisplayCount ? d : -1;
            }

            // Slots past the end of the filtered list belong to no cell.
            return d < filtered.Count ? filtered[d] : -1;
        }

        private void Layout()
        {
            if (content == null)
            {
                return;
            }

            // Whole rows scrolled choose the pool's first row, and the remainder shifts the
            // content up. At scrollY 130 and pitch 60, the first row is 2 and the content is
            // raised 10 pixels.
            int first = Mathf.FloorToInt(scrollY / Pitch);
            float frac = scrollY - (first * Pitch);
            content.anchoredPosition = new Vector2(0f, frac * scale);
            // Cells are only repainted when the top row changes; within a row, only the content
            // moves.
            if (first != firstRow)
            {
                firstRow = first;
                Repaint();
            }

            if (thumb != null)
            {
                float max = MaxScroll;
                // The thumb is hidden when there is nothing to scroll, that is, half a pixel or
                // less.
                bool show = max > 0.5f;
                thumb.gameObject.SetActive(show);
                if (show)
                {
                    float content_h = TotalRows * Pitch;
                    // Thumb length is the viewport's share of the content, at least 18 pixels: 356
                    // × 356 / 3000 ≈ 42.
                    float tbar = Mathf.Max(18f, ViewH * ViewH / content_h);
                    thumb.sizeDelta = new Vector2(3f * scale, tbar * scale);
                    float t = scrollY / max;
                    // The scroll fraction t moves the thumb from the top of the track (0) to the
                    // bottom (1).
                    thumb.anchoredPosition = new Vector2(0f, -(ViewH - tbar) * t * scale);
                }
            }
        }

        private void Repaint()
        {
            for (int i = 0; i < poolCells; i++)
            {
                // Pool cell i shows display slot firstRow × Columns + i; at first row 2 with 6
                // columns, pool cell 0 shows slot 12.
                int d = (firstRow * opt.Columns) + i;
                int abs = DisplayToAbs(d);
                // In ALL, cells past slot 299 are hidden. In a filtered view every pool cell stays
                // visible, and the surplus ones are blanked below.
                bool show = Category == CatAll ? d < DisplayCount : true;
                if (Grid.CellRects[i] != null)
                {
                    Grid.CellRects[i].gameObject.SetActive(show);
                }

                if (!show)
                {
                    continue;
                }

                if (abs < 0)
                {
                    // A filtered view's partial row: blank the cell.
                    Grid.SetItem(i, null, 0, 0);
                    Grid.SetCool(i, -1, -1);
                    Grid.SetTag(i, null);
                    Grid.SetBound(i, false);
                    Grid.SetDim(i, false);
                    Grid.SetBack(i, null);
                }
                else
                {
                    Grid.SetItem(i, mIcon[abs], mCount[abs], mGrade[abs]);
                    Grid.SetCool(i, mIcon[abs] != null ? mMid[abs] : -1, mSid[abs]);
                    Grid.SetTag(i, mTag[abs]);
                    Grid.SetBound(i, mBound[abs]);
                    // The drag source stays dimmed while it is being carried.
                    Grid.SetDim(i, mDim[abs] || abs == dragFrom);
                    // Locked cells beyond the usable count: empty ones carry the
                    // "X" mark, occupied ones none.
                    bool locked = Category == CatAll && !(abs < usable);
                    if (locked && mIcon[abs] == null)
                    {
                        Grid.SetMark(i, true, "X");
                    }
                    else if (locked)
                    {
                        Grid.SetMark(i, false, "X");
                    }
                    else if (mMark[abs] != null)
                    {
                        Grid.SetMark(i, true, mMark[abs]);
                    }

                    // Hold-armed wins the back, then the caller's tint.
                    if (abs == armedAbs && state == State.HoldArmed)
                    {
                        Grid.SetBack(i, HoldTint);
                    }
                    else if (mTint[abs].HasValue)
                    {
                        Grid.SetBack(i, mTint[abs]);
                    }
                    else if (!mDim[abs] && abs != dragFrom)
                    {
                        // Only cells that are neither dimmed nor being dragged have their back
                        // cleared here.
                        Grid.SetBack(i, null);
                    }
                }
            }
        }

        /// <summary>Screen distance a press may move before it becomes a scroll.</summary>
        private static float JitterPixels
            => Screen.dpi > 1f ? Screen.dpi * 0.12f : 18f;

        /// <summary>
        /// Maps a pool cell to its absolute slot through the current top row; gives -1 for the
        /// viewport or a slot with no cell.
        /// </summary>
        private int AbsOfPool(int pool)
            => pool >= 0 ? DisplayToAbs((firstRow * opt.Columns) + pool) : -1;

        /// <summary>
        /// Converts a screen point to viewport-local, scaled coordinates with the press camera;
        /// false when the conversion fails.
        /// </summary>
        private bool Local(Vector2 screen, out Vector2 local)
            => RectTransformUtility.ScreenPointToLocalPointInRectangle(
                Viewport, screen, eventCamera, out local);

        private void OnDown(int pool, PointerEventData e)
        {
            // Only the left button starts a gesture; right-clicks go through OnPointerClick.
            if (e.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // Any earlier gesture is dropped before this one starts, and the zero velocity stops a
            // running fling.
            CancelGesture();
            eventCamera = e.pressEventCamera;
            pressPool = pool;
            pressAt = Time.unscaledTime;
            lastScreen = pressScreen = e.position;
            velocity = 0f;
            state = State.Pressed;
            if (Local(e.position, out Vector2 l))
            {
                lastLocalY = l.y;
            }
        }

        private bool CanDrag(int abs)
        {
            // Dragging needs the option, the ALL tab, and an occupied, undimmed cell in range.
            return opt.AllowDrag
                && Category == CatAll
                && abs >= 0
                && abs < TotalCells
                && mIcon[abs] != null
                && !mDim[abs];
        }

        private void OnBeginDrag(PointerEventData e)
        {
            // A hold that made a ghost turns into a drag, while a hold on a cell that cannot be
            // dragged turns into a scroll. firstRow -1 forces the repaint that dims the source and
            // removes the hold tint.
            if (state == State.HoldArmed && ghost != null)
            {
                state = State.Dragging;
                dragFrom = armedAbs;
                firstRow = -1;
                Layout();
            }
            else if (state == State.HoldArmed)
            {
                state = State.Scrolling;
            }
        }

        private void OnDrag(PointerEventData e)
        {
            lastScreen = e.position;
            if (state == State.Pressed)
            {
                // Within the jitter radius the press can still be a tap or a hold: at 160 dpi that
                // radius is 19.2 screen pixels, and 18 when the screen reports no dpi.
                if ((e.position - pressScreen).sqrMagnitude <= JitterPixels * JitterPixels)
                {
                    return;
                }

                // Once a press becomes a scroll it can no longer become a hold, because Tick only
                // arms from Pressed.
                state = State.Scrolling;
                if (Local(e.position, out Vector2 l))
                {
                    lastLocalY = l.y;
                }

                return;
            }

            if (state == State.Scrolling)
            {
                if (!Local(e.position, out Vector2 l))
                {
                    return;
                }

                // Pointer movement in unscaled pixels: moving the pointer up raises local y and
                // scrolls toward later rows.
                float dy = (l.y - lastLocalY) / Mathf.Max(0.0001f, scale);
                lastLocalY = l.y;
                scrollY += dy;
                ClampScroll();
                float dt = Mathf.Max(0.001f, Time.unscaledDeltaTime);
                // Each event moves the velocity halfway toward the newest per-frame speed, so one
                // jerky frame does not set the whole fling.
                velocity = Mathf.Lerp(velocity, dy / dt, 0.5f);
                Layout();
                return;
            }

            if (state == State.Dragging || state == State.HoldArmed)
            {
                // A held cell's ghost follows the pointer even before the drag has formally begun.
                MoveGhost(e.position);
            }
        }

        private void OnUp(int pool, PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // The outcome depends on the state at release, and uses the pressed pool cell rather
            // than the one under the pointer.
            State was = state;
            int abs = AbsOfPool(pressPool);

            if (was == State.Pressed)
            {
                state = State.Idle;
                if (abs >= 0)
                {
                    CellTapped?.Invoke(abs);
                }

                return;
            }

            if (was == State.HoldArmed)
            {
                // Copied before CancelGesture resets armedAbs.
                int held = armedAbs;
                CancelGesture();

                if (held >= 0)
                {
                    CellHeld?.Invoke(held);
                }

                return;
            }

            if (was == State.Dragging)
            {
                // Copied before CancelGesture resets dragFrom.
                int from = dragFrom;

                // Released outside the viewport = dropped outside; on another
                // cell = a move request.
                int target = AbsAtScreen(e.position, out bool inside);
                // The target is read first; cancelling then removes the ghost and repaints the
                // dimmed source.
                CancelGesture();
                if (from < 0)
                {
                    return;
                }

                if (!inside)
                {
                    DroppedOutside?.Invoke(from, e);
                    return;
                }

                // Dropping back on the source, or on a slot with no cell, does nothing.
                if (target >= 0 && target != from)
                {
                    MoveRequested?.Invoke(from, target);
                }

                return;
            }

            if (was == State.Scrolling)
            {
                // The velocity is kept, so Tick carries the scroll on as a fling.
                state = State.Idle;
            }
        }

        /// <summary>The ABS cell under a screen point; <paramref name="inside"/> is false
        /// when the point is not over the viewport.</summary>
        private int AbsAtScreen(Vector2 screen, out bool inside)
        {
            inside = false;
            if (!Local(screen, out Vector2 l))
            {
                return -1;
            }

            // Back to unscaled pixels, with y growing downward from the viewport top.
            float px = l.x / scale;
            float py = -l.y / scale;
            float gridW = RanBagGrid.Width(opt.Columns, opt.Style);

            // Lenient: a release a few pixels past the rect edge still lands inside.
            inside = px >= -4f && px <= gridW + 10f && py >= -4f && py <= ViewH + 4f;
            if (!inside)
            {
                return -1;
            }

            // The column is clamped so that the lenient margin maps onto an edge column. py is
            // clamped into the view before the scroll is added, so a release just above or below
            // hits the first or last visible row.
            int col = Mathf.Clamp(Mathf.FloorToInt(px / Pitch), 0, opt.Columns - 1);
            int row = Mathf.FloorToInt((Mathf.Clamp(py, 0f, ViewH - 1f) + scrollY) / Pitch);
            return DisplayToAbs((row * opt.Columns) + col);
        }

        private void Tick()
        {
            // Called every frame by Driver, on unscaled time so that a paused time scale does not
            // stop it.
            float dt = Time.unscaledDeltaTime;
            // After a still press of HoldToMoveSeconds, an occupied cell is armed; a press on an
            // empty cell or between cells just goes Idle.
            if (state == State.Pressed
                && Time.unscaledTime - pressAt >= HoldToMoveSeconds)
            {
                int abs = AbsOfPool(pressPool);
                if (abs >= 0 && mIcon[abs] != null)
                {
                    state = State.HoldArmed;
                    armedAbs = abs;
                    if (CanDrag(abs))
                    {
                        // Only draggable cells get a ghost; the others can still fire CellHeld.
                        MakeGhost(mIcon[abs]);
                    }

                    // Forces a repaint so the armed cell shows HoldTint.
                    firstRow = -1;
                    Layout();
                }
                else
                {
                    state = State.Idle;
                }
            }

            if (state == State.Dragging)
            {
                // Edge auto-scroll while dragging near the top or bottom.
                if (Local(lastScreen, out Vector2 l))
                {
                    float py = -l.y / scale;
                    // The auto-scroll band is three quarters of a row at each edge.
                    float band = Pitch * 0.75f;
                    float step = 0f;
                    if (py < band)
                    {
                        // Speed grows from 120 to 900 unscaled pixels per second toward the edge:
                        // halfway into a 45-pixel band, at py 22.5, it scrolls up at 510.
                        step = -Mathf.Lerp(120f, 900f, Mathf.Clamp01((band - py) / band));
                    }
                    else if (py > ViewH - band)
                    {
                        step = Mathf.Lerp(120f, 900f, Mathf.Clamp01((py - (ViewH - band)) / band));
                    }

                    if (step != 0f)
                    {
                        float before = scrollY;
                        scrollY += step * dt;
                        ClampScroll();
                        // Layout runs only when the scroll actually moved, not while it is pinned
                        // at either end.
                        if (!Mathf.Approximately(before, scrollY))
                        {
                            Layout();
                        }
                    }
                }
            }
            else if (state == State.Idle && Mathf.Abs(velocity) > 8f)
            {
                // Fling after release, which stops once the speed falls to 8 pixels per second or
                // less.
                scrollY += velocity * dt;
                float clamped = Mathf.Clamp(scrollY, 0f, MaxScroll);
                // Hitting either end stops the fling at once.
                if (!Mathf.Approximately(clamped, scrollY))
                {
                    scrollY = clamped;
                    velocity = 0f;
                }

                // Frame-rate independent decay: after one second the speed is 6% of what it was.
                velocity *= Mathf.Pow(0.06f, dt);
                Layout();
            }
        }

        private void Wheel(float delta)
        {
            // A wheel step cancels any fling and scrolls one row per unit: an upward delta of 1
            // moves the view up by one pitch.
            velocity = 0f;
            scrollY -= delta * Pitch;
            ClampScroll();
            Layout();
        }

        private void MakeGhost(Sprite icon)
        {
            // Keeps at most one ghost.
            DropGhost();
            Canvas canvas = Viewport.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }

            // The ghost lives on the root canvas as the last sibling, so it draws above the bag
            // and is not clipped by the viewport mask.
            ghostCanvas = (RectTransform)canvas.rootCanvas.transform;
            ghost = new GameObject("BagDragGhost", typeof(RectTransform), typeof(Image));
            ghost.transform.SetParent(ghostCanvas, false);
            ghost.transform.SetAsLastSibling();
            Image img = ghost.GetComponent<Image>();
            img.sprite = icon;
            // The ghost must not catch raycasts meant for whatever lies under the pointer.
            img.raycastTarget = false;
            img.preserveAspect = true;
            img.color = new Color(1f, 1f, 1f, 0.90f);
            RectTransform r = (RectTransform)ghost.transform;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);

            // Sized from the grid's live cell rect, slightly enlarged.
            Vector3[] corners = new Vector3[4];
            // Pool cell 0's on-screen size, converted into root-canvas units, stands for every
            // cell; the side is at least 24, then enlarged by 15%.
            Grid.CellRects[0].GetWorldCorners(corners);
            Vector3 c0 = ghostCanvas.InverseTransformPoint(corners[0]);
            Vector3 c2 = ghostCanvas.InverseTransformPoint(corners[2]);
            float side = Mathf.Max(24f, Mathf.Abs(c2.x - c0.x)) * 1.15f;
            r.sizeDelta = new Vector2(side, side);
            // Placed at the latest pointer position at once, instead of waiting for the next drag
            // event.
            MoveGhost(lastScreen);
        }

        private void MoveGhost(Vector2 screen)
        {
            if (ghost == null || ghostCanvas == null)
            {
                return;
            }

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    ghostCanvas, screen, eventCamera, out Vector2 l))
            {
                ((RectTransform)ghost.transform).anchoredPosition = l;
            }
        }

        private void DropGhost()
        {
            if (ghost != null)
            {
                // Unity defers Destroy to the end of the frame, so the field is cleared at once to
                // stop any further moves.
                UnityEngine.Object.Destroy(ghost);
            }

            ghost = null;
        }

        /// <summary>Abandon any in-flight press/hold/drag without firing, and re-lay
        /// the view if a cell was marked for it.</summary>
        public void CancelGesture()
        {
            // An armed or dragged cell was painted differently, so it needs a forced repaint once
            // the indices are cleared.
            bool was_dim = armedAbs >= 0 || dragFrom >= 0;
            DropGhost();
            state = State.Idle;
            armedAbs = -1;
            dragFrom = -1;
            pressPool = -1;
            if (was_dim)
            {
                firstRow = -1;
                Layout();
            }
        }

        /// <summary>
        /// Component on the viewport that ties the view to the Unity lifecycle.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            public RanBagView View;

            private void Update()
            {
                View?.Tick();
            }

            private void OnDisable()
            {
                // Deactivating the viewport, for example through SetVisible(false), drops any
                // gesture without firing events.
                View?.CancelGesture();
            }

            private void OnDestroy()
            {
                // The ghost sits under the root canvas, outside the viewport, so it would
                // otherwise outlive the view.
                View?.DropGhost();
            }
        }
        // Forwards pointer events of the viewport and each pool cell to the view.
        private sealed class Touch : MonoBehaviour, IPointerDownHandler,
            IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerUpHandler, IScrollHandler,
            IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
        {
            public RanBagView View;
            /// <summary>
            /// Pool cell index, or -1 on the viewport itself.
            /// </summary>
            public int Pool;

            public void OnPointerDown(PointerEventData e) => View?.OnDown(Pool, e);

            public void OnPointerUp(PointerEventData e) => View?.OnUp(Pool, e);

            public void OnBeginDrag(PointerEventData e) => View?.OnBeginDrag(e);

            public void OnDrag(PointerEventData e) => View?.OnDrag(e);

            /// <summary>
            /// Empty: the end of a drag is handled in OnPointerUp.
            /// </summary>
            public void OnEndDrag(PointerEventData e)
            {
            }

            /// <summary>
            /// Only the vertical part of the scroll delta is used.
            /// </summary>
            public void OnScroll(PointerEventData e) => View?.Wheel(e.scrollDelta.y);

            // Right-click on a cell.
            public void OnPointerClick(PointerEventData e)
            {
                if (View == null || e.button != PointerEventData.InputButton.Right)
                {
                    return;
                }

                // Resolved through the current top row, so the event names the slot shown when the
                // click happened.
                int abs = View.AbsOfPool(Pool);
                if (abs >= 0)
                {
                    View.CellRightPressed?.Invoke(abs);
                }
            }

            // Hover — mouse pointers only.
            public void OnPointerEnter(PointerEventData e)
            {
                // Touch pointers are ignored for hover, both on enter and on exit.
                if (View == null || !RanHudButton.IsMousePointer(e))
                {
                    return;
                }

                int abs = View.AbsOfPool(Pool);
                if (abs >= 0)
                {
                    View.HoverEntered?.Invoke(abs);
                }
            }

            public void OnPointerExit(PointerEventData e)
            {
                if (View == null || !RanHudButton.IsMousePointer(e))
                {
                    return;
                }
                View.HoverExited?.Invoke();
            }
        }
    }
}
