/*
 * Shows the player's tracked quests in a collapsible HUD panel: each quest gets a title row with a
 * navigation pill and an optional status badge, plus at most one objective row. Attach builds the
 * tracker on a canvas with its own sorting, builds the header, the scrolling list and the collapse
 * handle, then draws once. Redraw runs again whenever RanQuestState or RanQuestNavigator raises
 * Changed. While the panel is parked off-screen it only refreshes the count and sets dirty, and
 * SetCollapsed(false) catches the rows up before the panel slides back. The collapsed flag
 * persists in PlayerPrefs, Update eases the slide, and all row widgets come from pools whose
 * unused tail is hidden after each pass.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // The always-on quest tracker: a collapsible panel listing the player's
    // tracked quests (RanQuestState.Tracked).
    //   - title row: quest title, a status badge and the ▶ ไป / ■ หยุด
    //     navigation pill
    //   - one objective row per quest: "<word>:<item> X/Y" for a generated
    //     item step, else "<word>:<mob> X/Y" for a kill step, else the step
    //     title
    // Rows are pooled and rebuilt whenever quest state or navigation changes.
    public sealed class RanQuestTracker : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach. OnDestroy clears it only while it still points at this component, so
        /// destroying an older tracker leaves a newer registration in place.
        /// </summary>
        public static RanQuestTracker Instance { get; private set; }
        // Whether the panel (rather than the collapsed handle) is showing.
        public bool PanelShown { get { return slideTarget < 0.5f; } }
        // Programmatic twin of the collapse / reopen taps.
        public void ShowPanel(bool on) { SetCollapsed(!on); }
        void OnDestroy() { if (Instance == this) { Instance = null; } }

        /// <summary>
        /// Layout constants in canvas units, shared by the chrome builders and the row pools.
        /// </summary>
        private static class Design
        {
            public const float Width      = 300f;
            public const int   TitleFont  = 19;
            public const int   BodyFont   = 16;
            public const float LineH      = 24f;
            public const float Pad        = 6f;
            public const float GoW        = 46f;
            public const float GoH        = 18f;
            public static readonly Vector2 Pos = new Vector2(14f, -232f);
            /// <summary>
            /// With Pos.x 14 and Width 300 this gives -326, which moves the panel left past its own
            /// width plus a margin.
            /// </summary>
            public static readonly float HiddenX = -(Pos.x + Width + 12f); // parked off-screen
            public const float HeaderH    = 28f;
            public const float QuestGap   = 10f;
            public const int RowsPerQuest = 2;     // title / objective
            public const float BlockH     = 58f;   // 2 x 24 + 10 inter-quest gap
            public const int VisibleQuests = 3;    // the design shows three at rest
            public const float ListH      = 164f;  // exactly 3 blocks
            public const float ScrollW    = 5f;
            public const float ContentW   = Width - 17f; // 283 wide when scrolling
            /// <summary>
            /// 283 - 52 = 231. Title and objective text is clipped to this width, which leaves room
            /// on the right for the badge (x 179) and the Go pill (x 237).
            /// </summary>
            public const float RowW       = ContentW - 52f;
            public const float HandleSize = 44f;
            public const float HandleArtFill = 0.744f;
            public const float HandleBox  = 59.139782f;
            public const float HandleBleed = 7.569891f;
            /// <summary>
            /// Update advances slide by unscaledDeltaTime / 0.18, so a full open or close takes
            /// 0.18 s regardless of Time.timeScale.
            /// </summary>
            public const float SlideSeconds = 0.18f;
            /// <summary>
            /// Isolate uses this as the sorting order of the tracker's own canvas.
            /// </summary>
            public const int   CanvasOrder = 100;
            public static readonly Color  Backdrop  = new Color(0.05f, 0.055f, 0.07f, 0.88f);
            public static readonly Color  HeaderFill = new Color(0.10f, 0.11f, 0.13f, 0.92f);
            public static readonly Color  FrameEdge  = new Color(0.55f, 0.57f, 0.62f, 1f);
            public static readonly Color  TitleInk  = RanGlass.Ink;
            public static readonly Color  BodyInk   = RanGlass.Muted;
            public static readonly Color  DividerInk = new Color(1f, 1f, 1f, 0.17f);
        }

        private RectTransform root;       // the shared panel column
        private RectTransform panel;
        private RectTransform body;       // backdrop holder (panel along the top, header above)
        private RectTransform viewport;   // rect-mask scroll viewport (body - scrollbar gutter)
        private RectTransform content;    // sizes to the rendered quest blocks
        private ScrollRect scroll;
        private Image backdrop;           // translucent body panel
        private Text headerLabel;         // header label
        /// <summary>
        /// AddLine reads this flag and resets it, so it affects only the next row drawn.
        /// </summary>
        private bool accentNext;          // next AddLine builds the active quest's header accented
        private RectTransform handle;
        private CanvasGroup handleFade;
        private Text handleCount;         // count badge on the handle (tracked quests)
        private Font font;
        /// <summary>
        /// Receives the quest id when a title row is tapped and auto-navigation is not taking the
        /// tap.
        /// </summary>
        private Action<int> onTap;

        // Upper bound on rows drawn per redraw.
        private const int MaxRows = 40;
        /// <summary>
        /// Cursors into the pools for the current Redraw. Pool entries at or past these indexes are
        /// hidden when the pass ends.
        /// </summary>
        private int linesUsed;
        private int gosUsed;
        private int divsUsed;

        /// <summary>
        /// Public mirrors of the private design font sizes. AddLine reads them to size title and
        /// body rows.
        /// </summary>
        public const int DesignTitleFont = Design.TitleFont;
        public const int DesignBodyFont = Design.BodyFont;

        /// <summary>
        /// PlayerPrefs key, so the collapsed state survives restarts.
        /// </summary>
        const string CollapsedKey = "Ran_Quest_Collapsed";
        /// <summary>
        /// slideTarget is only ever 0 or 1; slide moves toward it in Update.
        /// </summary>
        float slide;           // 0 = shown .. 1 = parked
        float slideTarget;
        bool dirty;            // tracked quests changed while parked; redraw at reveal
        int trackedCount;      // tracked quests shown (header + handle badge)

        /// <summary>
        /// Order matters here. root and font must be set before BuildChrome, because the header and
        /// rows use both, and Redraw needs content to exist. AddComponent triggers OnEnable, whose
        /// Redraw returns early because root is still null at that moment.
        /// </summary>
        public static RanQuestTracker Attach(Transform canvas, Action<int> onTap)
        {
            GameObject go = new GameObject("QuestTracker", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            RanQuestTracker tracker = go.AddComponent<RanQuestTracker>();
            Instance = tracker;
            tracker.root = go.GetComponent<RectTransform>();
            // Anchor and pivot both come from the same layout entry, so the stored position is
            // measured from that same corner.
            tracker.root.anchorMin = tracker.root.anchorMax =
                RanHudLayout.AnchorOf("questTracker");
            tracker.root.pivot = tracker.root.anchorMin;
            tracker.root.anchoredPosition = RanHudLayout.Pos("questTracker");
            // 12 + 28 + 164 = 204 units tall at rest.
            tracker.root.sizeDelta = new Vector2(Design.Width, 12f + Design.HeaderH + Design.ListH);
            tracker.onTap = onTap;
            // Falls back to the OS Arial font at size 14 when RanFont.Main is null.
            tracker.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            tracker.Isolate();
            tracker.BuildChrome();
            tracker.Redraw();
            // Runs after Instance is set and the chrome exists, so the dock sees a fully built
            // tracker.
            RanHudPanelDock.Instance?.ApplyState();
            RanHudMobile.RegisterLate(tracker.root, "questFrame", "กรอบเควส");
            return tracker;
        }

        // Own canvas with its own sorting and raycaster, so the tracker
        // draws and takes input above the rest of the HUD.
        void Isolate()
        {
            // Reuses a Canvas that is already present instead of adding a second one.
            Canvas own = gameObject.GetComponent<Canvas>();
            if (own == null) { own = gameObject.AddComponent<Canvas>(); }
            // overrideSorting lets this nested canvas use its own sortingOrder instead of the
            // parent's.
            own.overrideSorting = true;
            own.sortingOrder = Design.CanvasOrder;
            // A nested canvas needs its own GraphicRaycaster for its graphics to receive pointer
            // events.
            if (gameObject.GetComponent<GraphicRaycaster>() == null)
            {
                gameObject.AddComponent<GraphicRaycaster>();
            }
        }

        void OnEnable()
        {
            // Subscribes on enable and unsubscribes on disable, so the static events hold the
            // tracker only while it is active. The immediate Redraw picks up changes missed while
            // disabled.
            RanQuestState.Changed += Redraw;
            RanQuestNavigator.Changed += Redraw;   // the ▶/■ mode swaps per quest
            Redraw();
        }

        void OnDisable()
        {
            RanQuestState.Changed -= Redraw;
            RanQuestNavigator.Changed -= Redraw;
        }

        /// <summary>
        /// Each read hits PlayerPrefs; the setter saves right away.
        /// </summary>
        static bool Collapsed
        {
            get { return PlayerPrefs.GetInt(CollapsedKey, 0) != 0; }
            set { PlayerPrefs.SetInt(CollapsedKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        // ─── Chrome ──────────────────────────────────────────────────────
        void BuildChrome()
        {
            // The handle is a sibling of the panel under root, so ApplySlide can move the panel
            // without moving the handle.
            panel = Node(root, "Panel", Vector2.zero,
                new Vector2(Design.Width, 12f + Design.HeaderH + Design.ListH));
            BuildHeader();
            BuildList();
            BuildHandle();
            // The saved state is applied without animation by making slide equal to its target.
            slideTarget = Collapsed ? 1f : 0f;
            slide = slideTarget;
            ApplySlide();
        }

        /// <summary>
        /// A full-width strip at the panel's top-left; tapping anywhere on it collapses the panel.
        /// Reopening goes through the handle's button.
        /// </summary>
        void BuildHeader()
        {
            GameObject go = new GameObject("Header",
                typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(Design.Width, Design.HeaderH);
            RanGlass.Panel(go, 10f).raycastTarget = true;   // the whole strip takes the collapse tap
            // Both labels stretch over the whole strip, one aligned left and one aligned right.
            // They ignore raycasts so the strip's Button gets the tap.
            headerLabel = HeaderText(r, "Title", TextAnchor.MiddleLeft, RanGlass.Ink);
            Text hint = HeaderText(r, "Hint", TextAnchor.MiddleRight, RanGlass.Muted);
            hint.text = "◂";
            Button button = go.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => SetCollapsed(true));
        }

        /// <summary>
        /// Stretches the label to fill its parent with a 6-unit inset on each side; the fixed size
        /// 17 applies only to header text.
        /// </summary>
        Text HeaderText(RectTransform parent, string name, TextAnchor align, Color ink)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(6f, 0f);
            r.offsetMax = new Vector2(-6f, 0f);
            Text t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = 17;
            t.fontStyle = FontStyle.Normal;
            t.alignment = align;
            t.color = ink;
            t.raycastTarget = false;
            return t;
        }

        void BuildList()
        {
            GameObject go = new GameObject("Body", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            body = go.GetComponent<RectTransform>();
            body.anchorMax = body.anchorMin = new Vector2(0f, 1f);
            body.pivot = new Vector2(0f, 1f);
            // Starts 4 units below the 28-unit header, at y -32.
            body.anchoredPosition = new Vector2(0f, -Design.HeaderH - 4f);
            body.sizeDelta = new Vector2(Design.Width, Design.ListH + 12f);
            backdrop = RanGlass.Panel(go, 10f);
            backdrop.raycastTarget = false;   // drag-through so the ground walks
            // Collects the children named "Edge" present right after RanGlass.Panel. Redraw
            // enables or disables them together with the backdrop. The list is cleared first so a
            // rebuild keeps no stale entries.
            bodyEdges.Clear();
            foreach (Transform child in body)
            {
                if (child.name == "Edge") { bodyEdges.Add(child.GetComponent<Image>()); }
            }

            // Rect-mask viewport + native Scrollbar; the scrollbar shows once
            // the quests overflow the list.
            GameObject view = new GameObject("Viewport", typeof(RectTransform),
                typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            view.transform.SetParent(body, false);
            viewport = view.GetComponent<RectTransform>();
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            // Insets 6 on the left, top and bottom and 11 on the right, leaving a gutter for the
            // 3-unit scrollbar.
            viewport.offsetMin = new Vector2(6f, 6f);
            viewport.offsetMax = new Vector2(-11f, -6f);
            Image smask = view.GetComponent<Image>();
            smask.color = new Color(0f, 0f, 0f, 0f);     // mask requires an image; draws nothing
            smask.raycastTarget = true;                  // drag-scroll over empty body area
            GameObject cgo = new GameObject("Content", typeof(RectTransform));
            cgo.transform.SetParent(viewport, false);
            content = cgo.GetComponent<RectTransform>();
            // Content stretches across the viewport width and grows downward from a top-left
            // pivot. Redraw sets its height, and that height sets the scroll range.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, Design.ListH);

            RectTransform bar = BuildScrollbar(out Scrollbar verticalBar);
            scroll = view.GetComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Elastic movement lets an overscroll spring back rather than stopping hard.
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.elasticity = 0.08f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.12f;
            scroll.scrollSensitivity = 20f;
            scroll.verticalScrollbar = verticalBar;
            // AutoHide hides the bar whenever the content fits inside the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            if (bar != null) { bar.SetAsLastSibling(); }  // draw atop the rows
        }

        /// <summary>
        /// Builds a thin track on the body's right edge: 5 - 2 = 3 units wide and 12 shorter than
        /// the body. The handle fills the track's rect, and the Scrollbar resizes it.
        /// </summary>
        RectTransform BuildScrollbar(out Scrollbar bar)
        {
            GameObject sgo = new GameObject("Scrollbar",
                typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            sgo.transform.SetParent(body, false);
            RectTransform sbar = sgo.GetComponent<RectTransform>();
            sbar.anchorMin = new Vector2(1f, 0f);
            sbar.anchorMax = new Vector2(1f, 1f);
            sbar.pivot = new Vector2(1f, 0.5f);
            sbar.anchoredPosition = new Vector2(-2f, 0f);
            sbar.sizeDelta = new Vector2(Design.ScrollW - 2f, -12f);
            sgo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.06f);

            GameObject hgo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            hgo.transform.SetParent(sbar, false);
            RectTransform hbar = hgo.GetComponent<RectTransform>();
            hbar.anchorMin = Vector2.zero;
            hbar.anchorMax = Vector2.one;
            hbar.offsetMin = Vector2.zero;
            hbar.offsetMax = Vector2.zero;
            Image handleImage = hgo.GetComponent<Image>();
            handleImage.color = new Color(1f, 1f, 1f, 0.35f);

            bar = sgo.GetComponent<Scrollbar>();
            // BottomToTop matches ScrollRect's vertical position, where 1 is the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = hbar;
            bar.targetGraphic = handleImage;
            bar.transition = Selectable.Transition.None;
            return sbar;
        }

        /// <summary>
        /// The handle is sized from the HUD scale. It uses a diamond-art look when supplied art
        /// exists and a plated icon otherwise.
        /// </summary>
        void BuildHandle()
        {
            GameObject go = new GameObject("Handle",
                typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(root, false);
            handle = go.GetComponent<RectTransform>();
            handle.anchorMax = handle.anchorMin = new Vector2(0f, 1f);
            handle.pivot = new Vector2(0f, 1f);

            RectTransform mobileParent = root.parent as RectTransform;
            // Takes the canvas width from root's parent. It falls back to 1920 when the parent is
            // not a RectTransform or is not laid out yet (width 1 or less).
            float canvasW = mobileParent != null && mobileParent.rect.width > 1f
                ? mobileParent.rect.width : 1920f;
            // Clamped at 0.5. For example, a HudScale of 0.3 becomes 0.5, which makes the plain
            // handle 44 * 0.5 = 22 units.
            float hudScale = Mathf.Max(0.5f, RanUiScale.HudScale(canvasW));
            bool suppliedArt = RanMenuIcons.IsSuppliedArt("quest");
            // Worked at scale 1 with supplied art: the box is 59.14 units, shifted by (-7.57,
            // 7.57), and the icon is inset by 7.57 on each side. That leaves a 44-unit icon area
            // whose top-left lands exactly on root's corner, matching the plain handle.
            float buttonSize = (suppliedArt ? 59.139782f : Design.HandleSize) * hudScale;
            float edgeGap = suppliedArt ? 7.569891f * hudScale : 0f;
            handle.sizeDelta = new Vector2(buttonSize, buttonSize);
            handle.anchoredPosition = new Vector2(-edgeGap, edgeGap);
            handleFade = go.GetComponent<CanvasGroup>();

            // Only the plain look gets a semi-opaque plate behind the icon.
            if (!suppliedArt)
            {
                GameObject plate = new GameObject("Plate",
                    typeof(RectTransform), typeof(Image));
                plate.transform.SetParent(handle, false);
                RectTransform pr = plate.GetComponent<RectTransform>();
                pr.anchorMin = Vector2.zero;
                pr.anchorMax = Vector2.one;
                pr.offsetMin = pr.offsetMax = Vector2.zero;
                Image pi = plate.GetComponent<Image>();
                pi.sprite = RanHudSkin.Button;
                pi.color = new Color(1f, 1f, 1f, 0.85f);
                pi.raycastTarget = false;
            }

            GameObject igo = new GameObject("Icon",
                typeof(RectTransform), typeof(Image));
            igo.transform.SetParent(handle, false);
            RectTransform i = igo.GetComponent<RectTransform>();
            i.anchorMin = Vector2.zero;
            i.anchorMax = Vector2.one;
            float pad = suppliedArt ? edgeGap : 8f;
            i.offsetMin = new Vector2(pad, pad);
            i.offsetMax = new Vector2(-pad, -pad);
            Image glyph = igo.GetComponent<Image>();
            if (suppliedArt)
            {
                Ep1Theme.DiamondArt(glyph,
                    RanMenuIcons.Get("quest"), true, false);
            }
            else
            {
                glyph.sprite = RanMenuIcons.Get("quest");
            }
            glyph.preserveAspect = true;
            // The Button sits on the icon, so taps on the handle reach it through this raycast
            // target.
            glyph.raycastTarget = true;           // the whole handle opens the panel

            // Count of tracked quests on the handle, a small number at the
            // glyph's bottom-right.
            GameObject bgo = new GameObject("Count", typeof(RectTransform), typeof(Text));
            bgo.transform.SetParent(handle, false);
            RectTransform b = bgo.GetComponent<RectTransform>();
            b.anchorMax = b.anchorMin = new Vector2(1f, 0f);
            b.pivot = new Vector2(1f, 0f);
            // Pulls the count in by edgeGap so it sits at the icon's corner rather than the larger
            // box's corner, then nudges it 2 units outward.
            b.anchoredPosition = new Vector2(2f - edgeGap, -2f + edgeGap);
            b.sizeDelta = new Vector2(16f, 14f);
            handleCount = bgo.GetComponent<Text>();
            handleCount.font = font;
            handleCount.fontSize = 13;
            handleCount.fontStyle = FontStyle.Bold;
            handleCount.alignment = TextAnchor.MiddleRight;
            handleCount.color = Ep1Theme.Light;
            handleCount.horizontalOverflow = HorizontalWrapMode.Overflow;
            handleCount.raycastTarget = false;
            Shadowed(bgo);

            Button button = igo.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => SetCollapsed(false));
        }

        /// <summary>
        /// Adds a dark drop shadow offset 1.2 units down and to the right.
        /// </summary>
        static void Shadowed(GameObject go)
        {
            Shadow sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.2f, -1.2f);
        }

        /// <summary>
        /// Creates a bare RectTransform anchored and pivoted at top-left, so pos is an offset from
        /// the parent's top-left and a negative y moves it down.
        /// </summary>
        static RectTransform Node(RectTransform parent, string name,
                                  Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return r;
        }

        /// <summary>
        /// Persists the flag and sets the target; Update does the animation. On reopen, slideTarget
        /// is already 0, so Parked is false and the Redraw below rebuilds the rows instead of
        /// deferring again.
        /// </summary>
        void SetCollapsed(bool value)
        {
            Collapsed = value;
            slideTarget = value ? 1f : 0f;
            if (!value && dirty) { Redraw(); }  // caught up before coming on screen
        }

        void Update()
        {
            // The exact comparison works because Mathf.MoveTowards lands exactly on the target at
            // the final step.
            if (slide == slideTarget) { return; }
            // At 60 fps each frame adds about 0.0167 / 0.18 ≈ 0.093, so a full slide takes about
            // 11 frames.
            slide = Mathf.MoveTowards(slide, slideTarget, Time.unscaledDeltaTime / Design.SlideSeconds);
            ApplySlide();
        }

        void ApplySlide()
        {
            // Smoothstep eases both ends, so the panel starts and settles
            // without a speed step, unlike a bare lerp.
            float eased = Mathf.SmoothStep(0f, 1f, slide);
            if (panel != null)
            {
                // An eased value of 0 gives x 0 and 1 gives x -326. At slide 0.5, SmoothStep also
                // gives 0.5, so the panel sits at -163.
                panel.anchoredPosition = new Vector2(Mathf.Lerp(0f, Design.HiddenX, eased), 0f);
                // Once fully parked the panel tree is switched off, so its
                // scroll view and buttons stop taking input.
                bool panelShown = eased < 0.999f;
                // Calls SetActive only when the state changes, not on every frame of the slide.
                if (panel.gameObject.activeSelf != panelShown) { panel.gameObject.SetActive(panelShown); }
            }
            if (handle != null)
            {
                // The handle is the collapsed state's button; when a panel
                // dock is attached it stands down.
                bool handleShown = eased > 0.001f && RanHudPanelDock.Instance == null;
                if (handle.gameObject.activeSelf != handleShown) { handle.gameObject.SetActive(handleShown); }
                // The handle fades in as the panel leaves, following the same eased value.
                if (handleFade != null) { handleFade.alpha = eased; }
            }
        }

        /// <summary>
        /// Both values must be at 1. While reopening, slide is still 1 but the target is 0, so
        /// Redraw draws instead of deferring.
        /// </summary>
        bool Parked { get { return slide >= 1f && slideTarget >= 1f; } }  // off-screen, not easing in
        /// <summary>
        /// Shows the trackedCount stored by the last Redraw; it does not count again.
        /// </summary>
        void RefreshChrome()
        {
            // Header carries the count ("ภารกิจ (2)"); the handle shows the
            // same count on its badge. An empty list shows no number.
            if (headerLabel != null)
            {
                headerLabel.text = Tr.T("ภารกิจ")
                    + (trackedCount > 0 ? " (" + trackedCount + ")" : string.Empty);
            }
            if (handleCount != null)
            {
                handleCount.text = trackedCount > 0 ? trackedCount.ToString() : string.Empty;
            }
        }

        // ─── Per-quest objective satisfaction (badge state) ───────────────
        static bool StepSatisfied(RanQuestState.Prog prog, RanQuestTable.Step step)
        {
            if (prog == null || prog.StepProg == null || step == null) { return false; }
            RanQuestState.StepProg s = prog.StepProg;
            bool any = false;
            if (step.NeedsQItem) { if (!s.QItem) { return false; } any = true; }
            if (step.NeedsMobKill) { if (!s.MobAll) { return false; } any = true; }
            if (step.NeedsTalk) { if (!s.Talk) { return false; } any = true; }
            if (step.NeedsReach) { if (!s.Reach) { return false; } any = true; }
            if (step.NeedsLevel) { if (!s.Level) { return false; } any = true; }
            return any;
        }

        // A small "กำลังทำ" (active) / "เสร็จ" (done) pill on each quest's
        // title row, just left of the Go pill. Pooled like every other row.
        void AddBadge(float y, bool done, bool active)
        {
            if (!done && !active) { return; }
            (Image, Text) badge = badgesUsed < badgePool.Count
                ? badgePool[badgesUsed] : MakeBadge();
            badgesUsed++;
            badge.Item1.gameObject.SetActive(true);
            // x = 231 - 52 = 179. The 16-unit pill starts 4 units below the top of the 24-unit
            // row, which centres it vertically.
            badge.Item1.rectTransform.anchoredPosition = new Vector2(
                Design.RowW - BadgeW, y - 4f);
            badge.Item1.color = done ? BadgeDone : BadgeDoing;
            badge.Item2.text = done ? Tr.T("เสร็จ") : Tr.T("กำลังทำ");
        }

        (Image, Text) MakeBadge()
        {
            GameObject go = new GameObject("Badge",
                typeof(RectTransform), typeof(Image));
            go.transform.SetParent(content, false);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.sizeDelta = new Vector2(BadgeW, BadgeH);
            Image pill = go.GetComponent<Image>();
            pill.raycastTarget = false;
            GameObject tgo = new GameObject("T", typeof(RectTransform), typeof(Text));
            tgo.transform.SetParent(r, false);
            RectTransform tr = tgo.GetComponent<RectTransform>();
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = tr.offsetMax = Vector2.zero;
            Text label = tgo.GetComponent<Text>();
            label.font = font;
            label.fontSize = 11;
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            (Image, Text) made = (pill, label);
            badgePool.Add(made);
            return made;
        }

        /// <summary>
        /// Counts tracked ids that have progress with quest data, the same filter Redraw applies.
        /// The parked path uses it because it skips the row pass.
        /// </summary>
        int CountTracked()
        {
            int count = 0;
            foreach (int qid in RanQuestState.Tracked)
            {
                if (RanQuestState.FindProc(qid)?.Quest != null) { count++; }
            }
            return count;
        }

        // ─── Rows ────────────────────────────────────────────────────────
        void Redraw()
        {
            // OnEnable runs inside AddComponent in Attach, before root and content are set.
            if (root == null || content == null) { return; }  // not built yet
            // While parked the rows are left as they are; only the header and handle counts are
            // brought up to date.
            if (Parked) { dirty = true; trackedCount = CountTracked(); RefreshChrome(); return; }
            dirty = false;
            // Resets the pool cursors so rows are written from index 0 again.
            linesUsed = 0; gosUsed = 0; divsUsed = 0;
            // y runs downward from 0: each line subtracts 24 and each gap between quests subtracts
            // 10.
            float y = 0f;
            int rows = 0;
            int shown = 0;
            badgesUsed = 0;
            foreach (int qid in RanQuestState.Tracked)
            {
                if (rows >= MaxRows) { break; }
                RanQuestState.Prog proc = RanQuestState.FindProc(qid);
                if (proc == null) { continue; }
                RanQuestTable.Quest quest = proc.Quest;
                if (quest == null) { continue; }
                RanQuestTable.Step step = proc.CurrentStep;
                // Two quests, each with one objective: the first block spans 0 to -48, the divider
                // sits at -53, y moves to -58, and the second block ends at -106.
                if (shown > 0) { AddDivider(y - 5f); y -= 10f; }
                int capturedQid = qid;
                float blockTop = y;
                // kept counts the rows in this quest's block, the title included. Because of the
                // cap of 2 below, at most one objective row follows the title.
                int kept = 0;
                accentNext = RanQuestNavigator.ActiveQuestId == capturedQid;
                AddLine(quest.title + " ", ref y, true, () =>
                {
                    // With auto-navigation on and a navigator present, a title tap toggles
                    // navigation and onTap is not called.
                    if (RanQuestNavigator.AutoNavOnTap
                        && RanQuestNavigator.Instance != null)
                    {
                        RanQuestNavigator.Toggle(capturedQid);
                        return;
                    }
                    onTap?.Invoke(capturedQid);
                });
                // The pill and the badge line up with the block's first row.
                AddGoButton(capturedQid, blockTop);
                // Status badge on the same header row, tinted for a finished
                // objective or the active quest.
                AddBadge(blockTop, StepSatisfied(proc, step),
                    RanQuestNavigator.ActiveQuestId == capturedQid);
                rows++; shown++; kept++;
                if (step != null)
                {
                    if (step.NeedsQItem)
                    {
                        // One line per generated item: name and count held / needed.
                        foreach (RanQuestTable.GenItem gen in step.mobGen)
                        {
                            // kept is already 1 after the title, so only the first generated item
                            // gets a line.
                            if (rows >= MaxRows || kept >= 2) { break; }
                            // When the item has no name, the lookup splits itemId into its low and
                            // high 16 bits; for example, 0x00030005 calls Get(5, 3). If the lookup
                            // finds nothing, the id's number is shown instead.
                            string itemName = string.IsNullOrEmpty(gen.itemName)
                                ? (RanItemTable.Get((int)(gen.itemId & 0xFFFF),
                                                    (int)(gen.itemId >> 16))?.Name
                                   ?? gen.itemId.ToString())
                                : gen.itemName;
                            AddLine(RanGameWord.Get("QUEST_HELPER_TEXT", 1)
                                    + ":" + itemName + " "
                                    + proc.CountItem(gen.itemId) + "/"
                                    + gen.num,
                                ref y, false, null);
                            rows++; kept++;
                        }
                    }
                    if (step.NeedsMobKill)
                    {
                        // Kill count: monster name, killed / needed.
                        if (rows < MaxRows && kept < 2)
                        {
                            string mobName = string.IsNullOrEmpty(step.mobName)
                                ? "?" : step.mobName;
                            AddLine(RanGameWord.Get("QUEST_HELPER_TEXT", 1) + ":" + mobName + " "
                                    + proc.StepProg.NumMob + "/"
                                    + step.mobKillNum,
                                ref y, false, null);
                            rows++; kept++;
                        }
                    }
                    // The step title is used only when the step needs neither items nor kills.
                    if (!step.NeedsQItem && !step.NeedsMobKill && rows < MaxRows
                        && kept < 2 && !string.IsNullOrEmpty(step.title))
                    {
                        AddLine(RanGameWord.Get("QUEST_HELPER_TEXT", 1) + ":" + step.title,
                            ref y, false, null);
                        rows++; kept++;
                    }
                }
            }
            // Hides pooled entries that were not used in this pass. The pools never shrink.
            for (int i = linesUsed; i < linePool.Count; i++) { linePool[i].Go.SetActive(false); }
            for (int i = gosUsed; i < goPool.Count; i++) { goPool[i].Go.SetActive(false); }
            for (int i = divsUsed; i < divPool.Count; i++) { divPool[i].gameObject.SetActive(false); }
            for (int i = badgesUsed; i < badgePool.Count; i++) { badgePool[i].Item1.gameObject.SetActive(false); }
            // Quests without table data are not listed; with none listed the
            // body draws no backdrop.
            trackedCount = shown;                 // header count + handle badge
            // For one quest with an objective, y ends at -48, so contentH is 48.
            float contentH = -y;
            content.sizeDelta = new Vector2(0f, contentH);
            // With contentH 48 the body is 60 tall and the panel 28 + 4 + 48 + 12 = 92. With no
            // quests, contentH is 0 and the list keeps its 24-unit minimum. Past 164 the list
            // stops growing and scrolls instead.
            float listH = Mathf.Clamp(contentH, Design.LineH, Design.ListH);
            if (body != null) { body.sizeDelta = new Vector2(Design.Width, listH + 12f); }
            if (panel != null) { panel.sizeDelta = new Vector2(Design.Width, Design.HeaderH + 4f + listH + 12f); }
            if (backdrop != null) { backdrop.enabled = shown > 0; }
            foreach (Image edge in bodyEdges) { if (edge != null) { edge.enabled = shown > 0; } }
            RefreshChrome();
        }

        // Thin rule between quest blocks.
        void AddDivider(float y)
        {
            Image image = divsUsed < divPool.Count ? divPool[divsUsed] : MakeDivider();
            divsUsed++;
            image.gameObject.SetActive(true);
            image.rectTransform.anchoredPosition = new Vector2(0f, y);
        }

        Image MakeDivider()
        {
            GameObject go = new GameObject("Divider", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(content, false);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
            // The vertical pivot of 0.5 centres the 1-unit rule on the given y.
            r.pivot = new Vector2(0f, 0.5f);
            r.sizeDelta = new Vector2(Design.ContentW, 1f);
            Image i = go.GetComponent<Image>();
            i.color = Design.DividerInk;
            i.raycastTarget = false;
            divPool.Add(i);
            return i;
        }

        // ─── ▶ ไป / ■ หยุด ──────────────────────────────────────────────
        // The pill reads RanQuestNavigator.ActiveQuestId fresh at draw time:
        // "▶ ไป" starts navigating to this quest, "■ หยุด" shows it is the
        // one being navigated and stops it on tap.
        void AddGoButton(int questId, float y)
        {
            // The Go pill is redrawn on every RanQuestNavigator.Changed, so its state follows
            // navigation.
            bool active = RanQuestNavigator.ActiveQuestId == questId;
            GoRow row = gosUsed < goPool.Count ? goPool[gosUsed] : MakeGoRow();
            gosUsed++;
            row.Go.SetActive(true);
            // x = 283 - 46 = 237, 1 unit below the row top. The 18-unit pill sits inside the
            // 24-unit row.
            row.Rect.anchoredPosition = new Vector2(Design.ContentW - Design.GoW,
                y - 1f);
            row.Face.color = active
                // Active: a translucent mint tag.
                ? new Color(RanGlass.MintBar.r, RanGlass.MintBar.g, RanGlass.MintBar.b, 0.30f)
                : RanGlass.SegOn;
            row.Label.color = active ? RanGlass.Mint : RanGlass.Ink;
            row.Label.text = active ? Tr.T("■ หยุด") : Tr.T("▶ ไป");
            // A pooled pill may have served another quest last pass, so old listeners are removed
            // before the new quest id is bound.
            row.Button.onClick.RemoveAllListeners();
            row.Button.onClick.AddListener(() => RanQuestNavigator.Toggle(questId));
        }

        GoRow MakeGoRow()
        {
            GoRow row = new GoRow();
            row.Go = new GameObject("Go", typeof(RectTransform), typeof(Image));
            row.Go.transform.SetParent(content, false);
            row.Rect = row.Go.GetComponent<RectTransform>();
            row.Rect.anchorMax = row.Rect.anchorMin = new Vector2(0f, 1f);
            row.Rect.pivot = new Vector2(0f, 1f);
            row.Rect.sizeDelta = new Vector2(Design.GoW, Design.GoH);
            row.Face = row.Go.GetComponent<Image>();
            // Passes the root canvas to RanGlass.Round when root exists, and null otherwise.
            RanGlass.Round(row.Face, 9f,
                root != null ? root.GetComponentInParent<Canvas>()?.rootCanvas : null);
            row.Face.raycastTarget = true;
            GameObject lgo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            lgo.transform.SetParent(row.Rect, false);
            RectTransform lr = lgo.GetComponent<RectTransform>();
            lr.anchorMin = Vector2.zero;
            lr.anchorMax = Vector2.one;
            lr.offsetMin = lr.offsetMax = Vector2.zero;
            row.Label = lgo.GetComponent<Text>();
            row.Label.font = font;
            row.Label.fontSize = 12;
            row.Label.fontStyle = FontStyle.Normal;
            row.Label.alignment = TextAnchor.MiddleCenter;
            row.Label.raycastTarget = false;
            row.Button = row.Go.AddComponent<Button>();
            row.Button.transition = Selectable.Transition.None;
            goPool.Add(row);
            return row;
        }

        // Clips words to maxWidth with a trailing "…", binary-searching the
        // longest prefix whose rendered width still fits.
        static string Fit(Text label, string words, float maxWidth)
        {
            // A null label, empty text or a width of 1 or less returns the words unchanged.
            if (label == null || string.IsNullOrEmpty(words) || maxWidth <= 1f) { return words; }
            label.text = words;
            if (label.preferredWidth <= maxWidth) { return words; }

            int lo = 0;
            int hi = words.Length;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                label.text = words.Substring(0, mid) + "…";
                if (label.preferredWidth <= maxWidth) { lo = mid; }
                else { hi = mid - 1; }
            }

            // When even one character plus the ellipsis is too wide, the result is the ellipsis
            // alone.
            return lo > 0 ? words.Substring(0, lo) + "…" : "…";
        }

        void AddLine(string words, ref float y, bool title, Action tap)
        {
            Line row = linesUsed < linePool.Count ? linePool[linesUsed] : MakeLine();
            linesUsed++;
            row.Go.SetActive(true);
            row.Go.name = title ? "Title" : "Line";
            row.Rect.anchoredPosition = new Vector2(0f, y);
            // The font size is set before Fit, so measurement uses the final size.
            row.Text.fontSize = title ? DesignTitleFont : DesignBodyFont;
            row.Text.fontStyle = FontStyle.Normal;
            // The active quest's title is accented; other titles and the
            // objective rows use the standard inks.
            row.Text.color = title
                ? (accentNext ? RanGlass.Mint : Design.TitleInk)
                : Design.BodyInk;
            // Reset here so the accent applies only to the line just drawn.
            accentNext = false;
            // Clip the label to the row width so it never runs under the pill.
            row.Text.text = Fit(row.Text, words, row.Rect.sizeDelta.x);
            // Rows without a tap take no raycasts, so presses on them fall through to the viewport
            // image underneath.
            row.Text.raycastTarget = tap != null;
            row.Button.onClick.RemoveAllListeners();
            // The Button is disabled on rows that have no tap action, and any earlier listener has
            // already been removed.
            row.Button.enabled = tap != null;
            if (tap != null) { row.Button.onClick.AddListener(() => tap()); }
            y -= Design.LineH;
        }

        /// <summary>
        /// Creates a pooled text row with its own Button; AddLine sets its text, colour, size and
        /// tap each pass.
        /// </summary>
        Line MakeLine()
        {
            Line row = new Line();
            row.Go = new GameObject("Line", typeof(RectTransform), typeof(Text));
            row.Go.transform.SetParent(content, false);
            row.Rect = row.Go.GetComponent<RectTransform>();
            row.Rect.anchorMax = row.Rect.anchorMin = new Vector2(0f, 1f);
            row.Rect.pivot = new Vector2(0f, 1f);
            row.Rect.sizeDelta = new Vector2(Design.RowW, Design.LineH);
            row.Text = row.Go.GetComponent<Text>();
            row.Text.font = font;
            row.Text.alignment = TextAnchor.MiddleLeft;
            row.Text.color = Design.BodyInk;
            // Text is kept from wrapping in either direction; Fit does the horizontal clipping.
            row.Text.horizontalOverflow = HorizontalWrapMode.Overflow;
            row.Text.verticalOverflow = VerticalWrapMode.Overflow;
            Shadowed(row.Go);
            row.Button = row.Go.AddComponent<Button>();
            row.Button.transition = Selectable.Transition.None;
            linePool.Add(row);
            return row;
        }

        // ─── State ───────────────────────────────────────────────────────
        readonly List<Line> linePool = new List<Line>();
        readonly List<GoRow> goPool = new List<GoRow>();
        readonly List<Image> divPool = new List<Image>();
        readonly List<Image> bodyEdges = new List<Image>();
        readonly List<(Image, Text)> badgePool = new List<(Image, Text)>();

        // Status badge geometry + tints (see AddBadge). Done = dim green,
        // active = the HUD accent.
        const float BadgeW = 52f, BadgeH = 16f;
        static readonly Color BadgeDone = new Color(0.20f, 0.58f, 0.30f, 0.95f);
        static readonly Color BadgeDoing = Ep1Theme.A(Ep1Theme.HudEdge, 0.95f);
        /// <summary>
        /// Cursor into badgePool for the current Redraw, reset alongside the other pool cursors.
        /// </summary>
        int badgesUsed;

        /// <summary>
        /// One pooled text row: its object, rect, label and tap Button.
        /// </summary>
        sealed class Line
        {
            public GameObject Go;
            public RectTransform Rect;
            public Text Text;
            public Button Button;
        }

        /// <summary>
        /// One pooled navigation pill: its object, rect, background face, label and Button.
        /// </summary>
        sealed class GoRow
        {
            public GameObject Go;
            public RectTransform Rect;
            public Image Face;
            public Text Label;
            public Button Button;
        }
    }
}
