using RanUnityClient.World.CharEffects;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// One bagsack cell, reusable. A rounded glass tile with an icon, a stack
    /// count, and the grade tag. Three parts for three owners:
    /// - RanInventory: an empty HudButton that press-tagged drag/swap already covers.
    /// - RanBag: HudButton, so it stays the one driving inside the scroll.
    /// - RanPlug: tap equips, HOLD unequips. One tap-and-hold behaviour, owned here,
    ///   instead of every client setting it up.
    /// </summary>
    public sealed class RanBagGrid
    {
        /// <summary>
        /// HudButton adds a RanHudButton to each cell. TapHold adds the tap-and-hold component.
        /// External adds neither, so the owner wires its own input. Hover reporting is added in
        /// every mode.
        /// </summary>
        public enum InputMode { HudButton, TapHold, External }

        public readonly int Cells;
        public readonly int Columns;
        public readonly RectTransform[] CellRects;
        public readonly Image[] Backs;
        public readonly Image[] Icons;
        public readonly Text[] Counts;
        public readonly Text[] Grades;
        public readonly Text[] Locked;

        /// <summary>Optional third line of text on a cell - a garage stall's part tag.</summary>
        public readonly Text[] Tags;

        /// <summary>Optional corner mark on a cell - the &quot;this one is bound&quot; lock, which
        /// reads as glass frost on the outline but as a clear padlock here.</summary>
        public readonly Image[] Bounds;
        /// <summary>
        /// Filled only in HudButton mode; the entries stay null otherwise.
        /// </summary>
        public readonly RanHudButton[] Buttons;
        private readonly Color slotBack;
        /// <summary>
        /// Fallback grade colour for when GradeTextColor gives none. The constructor replaces it
        /// with the style's GradeColor.
        /// </summary>
        private Color gradeDefault = new Color(0.55f, 0.95f, 1f);

        public sealed class Style
        {
            public InputMode Input = InputMode.HudButton;
            public bool Glass;

            public float CellSize = 46f;
            public float CellPitch = 52f;
            public Color SlotBack = new Color(0.055f, 0.06f, 0.07f, 1f);
            public Color SlotEdge = new Color(0.4f, 0.42f, 0.46f, 1f);
            public Color CountColor = new Color(1f, 0.86f, 0.36f);
            public Color GradeColor = new Color(0.55f, 0.95f, 1f);
            public Color LockColor = new Color(0.42f, 0.43f, 0.46f);
            public int CountSize = 12;
            public int GradeSize = 11;
            public int LockSize = 20;

            /// <summary>Seconds held before a cell fires its HELD event.</summary>
            public float HoldSeconds = 0.55f;
            public string IdPrefix = "cell";

            // Corner radius of a glass cell.
            public float Radius = 8f;
        }

        public event System.Action<int> CellPressed;
        public event System.Action<int> CellHeld;
        public event System.Action<int> CellHoverEntered;
        public event System.Action CellHoverExited;

        public RanBagGrid(RectTransform parent, float x, float y, int cells, int columns, float scale, Font font, Style style = null)
        {
            style = style ?? new Style();
            // A negative count becomes an empty grid. At least one column keeps the row and column
            // division below from dividing by zero.
            Cells = Mathf.Max(0, cells);
            Columns = Mathf.Max(1, columns);
            CellRects = new RectTransform[Cells];
            Backs = new Image[Cells];
            Icons = new Image[Cells];
            Counts = new Text[Cells];
            Grades = new Text[Cells];
            Locked = new Text[Cells];
            Tags = new Text[Cells];
            Bounds = new Image[Cells];
            Buttons = new RanHudButton[Cells];
            slotBack = style.SlotBack;

            for (int i = 0; i < Cells; i++)
            {
                // Row-major layout in unscaled units, with y growing downward because Place
                // negates it. With 5 columns and a 52 pitch, cell 7 is row 1, column 2, at (x +
                // 104, y + 52).
                int row = i / Columns;
                int col = i % Columns;
                float cx = x + col * style.CellPitch;
                float cy = y + row * style.CellPitch;

                RectTransform cell = Place(parent, "Cell" + i, cx, cy, style.CellSize, style.CellSize, scale);
                CellRects[i] = cell;

                Image back = cell.gameObject.AddComponent<Image>();
                back.color = style.SlotBack;
                // The back is the only raycast target on a cell. Icon, texts, lock mark and edges
                // all have it off, so presses and hovers land on the cell itself.
                back.raycastTarget = true;
                Backs[i] = back;

                if (style.Glass) RanGlass.Round(back, style.Radius * scale);
                else Outline(cell, style.SlotEdge);

                GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(cell, false);
                RectTransform ir = iconGo.GetComponent<RectTransform>();
                ir.anchorMin = Vector2.zero;
                ir.anchorMax = Vector2.one;
                // The icon fills the cell minus a 2-unit border, scaled with the rest.
                float inset = 2f * scale;
                ir.offsetMin = new Vector2(inset, inset);
                ir.offsetMax = new Vector2(-inset, -inset);
                Icons[i] = iconGo.GetComponent<Image>();
                Icons[i].enabled = false;
                Icons[i].preserveAspect = true;
                Icons[i].raycastTarget = false;

                Counts[i] = Line(cell, "Count" + i, 2f, style.CellSize - 18f, style.CellSize - 6f, 16f,
                    "", TextAnchor.LowerRight, style.CountColor, style.CountSize, scale, font);
                Grades[i] = Line(cell, "Grade" + i, 2f, 1f, style.CellSize - 6f, 14f,
                    "", TextAnchor.UpperLeft, style.GradeColor, style.GradeSize, scale, font);
                gradeDefault = style.GradeColor;
                Locked[i] = Line(cell, "Lock" + i, 0f, 0f, style.CellSize, style.CellSize, "X",
                    TextAnchor.MiddleCenter, style.LockColor, style.LockSize, scale, font);
                Locked[i].gameObject.SetActive(false);

                // Optional third line - a garage stall's part tag. Pink, small,
                // and QUIET on the tap: raycastTarget off so a tag never steals
                // the press meant for its own cell.
                Tags[i] = Line(cell, "Tag" + i, 2f, style.CellSize - 16f, style.CellSize - 6f, 14f,
                    "", TextAnchor.LowerLeft, new Color(1f, 0.55f, 0.85f), Mathf.Max(8, style.GradeSize - 2), scale, font);
                Tags[i].raycastTarget = false;

                // The bind lock, top-right corner - a padlock glyph. Hidden until SetBound.
                GameObject bgd = new GameObject("Bound" + i, typeof(RectTransform), typeof(Image));
                bgd.transform.SetParent(cell, false);
                RectTransform br = bgd.GetComponent<RectTransform>();
                br.anchorMin = br.anchorMax = new Vector2(1f, 1f);
                br.pivot = new Vector2(1f, 1f);
                // The padlock is about a third of the cell, held between 12 and 22 before scaling.
                // A 46 cell gives 15.64, so the mark is 15.64 * scale.
                float bs = Mathf.Clamp(style.CellSize * 0.34f, 12f, 22f) * scale;
                br.sizeDelta = new Vector2(bs, bs);
                br.anchoredPosition = new Vector2(-1.5f * scale, -1.5f * scale);
                Bounds[i] = bgd.GetComponent<Image>();
                Bounds[i].sprite = RanMenuIcons.Get("lock");
                Bounds[i].color = new Color(1f, 0.82f, 0.3f, 0.95f);
                Bounds[i].preserveAspect = true;
                Bounds[i].raycastTarget = false;
                // A padlock on a bright item icon goes dark on light ground - a
                // thin dark rim around the mark keeps it readable on every slot.
                Shadow rim = bgd.AddComponent<Shadow>();
                rim.effectColor = new Color(0f, 0f, 0f, 0.9f);
                Bounds[i].enabled = false;

                // The for-loop variable is shared across iterations, so the lambda needs its own
                // copy. Without it every cell would report the final value of i.
                int captured = i;
                if (style.Input == InputMode.HudButton)
                {
                    RanHudButton b = cell.gameObject.AddComponent<RanHudButton>();
                    b.Id = style.IdPrefix + i;
                    b.Slot = i;
                    b.Init(back, Icons[i], Counts[i]);
                    b.Pressed += () => CellPressed?.Invoke(captured);
                    Buttons[i] = b;
                }
                else if (style.Input == InputMode.TapHold)
                {
                    CellTouch t = cell.gameObject.AddComponent<CellTouch>();
                    t.Owner = this;
                    t.Slot = i;
                    t.HoldSeconds = style.HoldSeconds;
                }

                CellHover ch = cell.gameObject.AddComponent<CellHover>();
                ch.Owner = this;
                ch.Slot = i;
            }
        }

        public void SetItem(int cell, Sprite icon, int count, int grade = 0)
        {
            if (cell < 0 || cell >= Cells || Icons[cell] == null) return;
            Icons[cell].sprite = icon;
            Icons[cell].enabled = icon != null;
            // A single item shows no count; only stacks of two or more do.
            Counts[cell].text = count > 1 ? count.ToString() : "";
            if (Grades[cell] != null)
            {
                Grades[cell].text = grade > 0 ? ("+" + grade) : "";
                Grades[cell].color = RanPieceEffect.GradeTextColor(grade) ?? gradeDefault;
                RanRainbowText.Apply(Grades[cell], RanPieceEffect.IsRainbowGrade(grade));
            }
            // Setting an item clears any corner mark, so SetMark has to come after SetItem.
            Locked[cell].gameObject.SetActive(false);
            // Emptying a slot clears the bound mark with it - a slot that's
            // empty can't be bound.
            if (Bounds[cell] != null && icon == null) Bounds[cell].enabled = false;
        }

        /// <summary>Drains the icon itself - the countdown, drawn onto the
        /// cell the skill sits in rather than in a separate tile parked beside it.</summary>
        public void SetCool(int cell, int mid, int sid)
        {
            if (cell < 0 || cell >= Cells || Icons[cell] == null) return;
            RanUnityClient.Ep1.Ep1CoolOverlay.Bind(Icons[cell], mid, sid);
        }

        public void SetBound(int cell, bool bound)
        {
            if (cell < 0 || cell >= Cells || Bounds == null || Bounds[cell] == null) return;
            // The mark only shows over a visible icon, so call this after SetItem for the same
            // cell. On an empty cell it stays hidden whatever bound says.
            Bounds[cell].enabled = bound && Icons[cell] != null && Icons[cell].enabled;
        }

        /// <summary>Empty cells, and locked-out cells past the usable count.</summary>
        public void Clear(int usableCells = int.MaxValue)
        {
            // The default int.MaxValue leaves every cell unlocked; cells at index usableCells and
            // above show the lock mark. Going through SetDim also resets the dim state and any
            // SetBack tint.
            for (int i = 0; i < Cells; i++)
            {
                if (Icons[i] == null) continue;
                Icons[i].enabled = false;
                Counts[i].text = "";
                if (Grades[i] != null) Grades[i].text = "";
                if (Tags[i] != null) Tags[i].text = "";
                if (Bounds[i] != null) Bounds[i].enabled = false;
                Locked[i].gameObject.SetActive(i >= usableCells);
                SetDim(i, false);
            }
        }

        /// <summary>Corner mark - the lock on a locker slot, anything custom elsewhere.</summary>
        public void SetMark(int cell, bool on, string glyph = "X")
        {
            if (cell < 0 || cell >= Cells || Locked[cell] == null) return;
            Locked[cell].text = glyph;
            Locked[cell].gameObject.SetActive(on);
        }

        /// <summary>Cell's bottom text line - a garage stall's part tag.</summary>
        public void SetTag(int cell, string tag)
        {
            if (cell < 0 || cell >= Cells || Tags == null || Tags[cell] == null) return;
            Tags[cell].text = tag ?? "";
        }

        /// <summary>Dim for a locked-out cell, a drag source - anything use-specific.</summary>
        public void SetDim(int cell, bool dim)
        {
            if (cell < 0 || cell >= Cells || Icons[cell] == null) return;
            Icons[cell].color = dim ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
            // The 0.8 scales alpha too: the default back (0.055, 0.06, 0.07, 1) becomes (0.044,
            // 0.048, 0.056, 0.8). Either state overwrites a SetBack tint.
            Backs[cell].color = dim ? slotBack * 0.8f : slotBack;
        }

        /// <summary>Cell-back tint - for drop targets and anything the grid can't infer.</summary>
        public void SetBack(int cell, Color? colour)
        {
            if (cell < 0 || cell >= Cells || Backs[cell] == null) return;
            // Null restores the resting back. A later SetDim or Clear overwrites any tint.
            Backs[cell].color = colour ?? slotBack;
        }

        public void SetVisible(bool visible)
        {
            // Deactivating a cell under the mouse raises CellHoverExited through
            // CellHover.OnDisable.
            foreach (var r in CellRects) if (r != null) r.gameObject.SetActive(visible);
        }

        public static float Width(int columns, Style style)
        {
            // In unscaled units, like the constructor's x and y. 5 columns of 46 at a 52 pitch
            // give 4 * 52 + 46 = 254.
            return (columns - 1) * style.CellPitch + style.CellSize;
        }

        public static float Height(int cells, int columns, Style style)
        {
            // Rows round up, so 7 cells in 5 columns make 2 rows and a height of 52 + 46 = 98.
            int rows = (cells + columns - 1) / columns;
            return (rows - 1) * style.CellPitch + style.CellSize;
        }

        private void Tapped(int slot)
        {
            CellPressed?.Invoke(slot);
        }

        private void Held(int slot)
        {
            CellHeld?.Invoke(slot);
        }

        // Top-left anchored child - the same idiom every HUD widget uses.
        private static RectTransform Place(RectTransform parent, string name, float x, float y, float w, float h, float scale)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Top-left anchor and pivot, so y is negated to run downward. Position and size are
            // both scaled here, so callers pass unscaled values.
            rt.anchoredPosition = new Vector2(x * scale, -y * scale);
            rt.sizeDelta = new Vector2(w * scale, h * scale);
            return rt;
        }

        private static Text Line(RectTransform parent, string name, float x, float y, float w, float h,
            string text, TextAnchor anchor, Color colour, int size, float scale, Font font)
        {
            RectTransform rt = Place(parent, name, x, y, w, h, scale);
            Text t = rt.gameObject.AddComponent<Text>();
            t.font = font;
            // Font size scales and rounds: 12 at scale 1.5 becomes 18.
            t.fontSize = Mathf.RoundToInt(size * scale);
            t.alignment = anchor;
            t.color = colour;
            t.text = text;
            // Text never takes raycasts. Overflow on both axes lets a long count or tag draw past
            // its box instead of vanishing.
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        // Four 1px edges - the cell outline, none of them raycastable.
        public static void Outline(RectTransform target, Color colour)
        {
            (Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)[] defs =
            {
                (new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 0f)),
                (new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f)),
                (new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f)),
                (new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 0f), new Vector2(0f, 0f)),
            };
            // Top, bottom, left and right edges, each 1 unit wide and not scaled. ignoreLayout
            // keeps a layout group on the cell from arranging them.
            foreach (var d in defs)
            {
                GameObject go = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(target, false);
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.anchorMin = d.min;
                rt.anchorMax = d.max;
                rt.offsetMin = d.offMin;
                rt.offsetMax = d.offMax;
                Image img = go.GetComponent<Image>();
                img.color = colour;
                img.raycastTarget = false;
                go.AddComponent<LayoutElement>().ignoreLayout = true;
            }
        }

        // Mouse hover over a cell; Owner and Slot are set by the grid that adds it.
        private sealed class CellHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public RanBagGrid Owner;
            public int Slot;
            private bool inside;

            public void OnPointerEnter(PointerEventData e)
            {
                // Touch pointers are ignored, so hover only follows a mouse.
                if (Owner == null || !RanHudButton.IsMousePointer(e)) return;
                inside = true;
                Owner.CellHoverEntered?.Invoke(Slot);
            }

            public void OnPointerExit(PointerEventData e)
            {
                if (Owner == null || !RanHudButton.IsMousePointer(e)) return;
                inside = false;
                Owner.CellHoverExited?.Invoke();
            }

            private void OnDisable()
            {
                // A cell can be switched off while the pointer is still over it,
                // and then EventSystem never fires OnPointerExit at all.
                // OnDisable is the one guaranteed-to-fire signal that the hover
                // really is over.
                if (!inside) return;
                inside = false;
                Owner?.CellHoverExited?.Invoke();
            }
        }

        /// <summary>
        /// A tap fires on release, and a hold fires once after HoldSeconds while still down.
        /// Sliding off the cell or a fast drag cancels both. Because this implements IDragHandler,
        /// drags that start on the cell are delivered here rather than to a scrolling parent.
        /// </summary>
        private sealed class CellTouch : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IDragHandler
        {
            public RanBagGrid Owner;
            public int Slot;
            public float HoldSeconds = 0.55f;
            private float downAt = -1f;
            private bool fired;

            public void OnPointerDown(PointerEventData e)
            {
                // Unscaled time, so the hold still completes while timeScale is zero.
                downAt = Time.unscaledTime;
                fired = false;
            }

            public void OnDrag(PointerEventData e)
            {
                // delta is this event's movement in screen pixels. More than 6 pixels in one event
                // (36 squared) cancels the press; slower movement keeps it alive.
                if (e.delta.sqrMagnitude > 36f) downAt = -1f;
            }

            public void OnPointerExit(PointerEventData e)
            {
                downAt = -1f;
            }

            public void OnPointerUp(PointerEventData e)
            {
                // After a hold has fired, the release is swallowed so it does not also count as a
                // tap.
                if (downAt < 0f || fired) { downAt = -1f; return; }
                downAt = -1f;
                // Fires HERE, on the release - never on the down, so a tap that
                // turns into a hold or a drag never also counts as a tap.
                Owner?.Tapped(Slot);
            }

            private void Update()
            {
                // -1 means no press is live. fired stops the hold from repeating on later frames
                // until the next press resets it.
                if (downAt < 0f || fired) return;
                if (Time.unscaledTime - downAt < HoldSeconds) return;
                fired = true;
                Owner?.Held(Slot);
            }
        }
    }
}
