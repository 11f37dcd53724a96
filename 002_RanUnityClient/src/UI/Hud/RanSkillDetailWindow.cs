/*
 * Shows one reusable popup with a skill's icon and tooltip rows, built on the given canvas the
 * first time Show is called and only hidden after that. Show fills it through Fill, which clears
 * the scrollable content and adds rows from RanSkillTooltip, with an optional list of places to
 * get the skill's book above them. That list reads a static per-item cache filled by WorldNet
 * replies; a request goes out for any book not yet answered, and the reply event refills the
 * window in place. Each source row with a known map gets a button that starts travel and closes
 * the window.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Skill detail popup: icon plus the tooltip with wrapping rows.</summary>
    public sealed class RanSkillDetailWindow : MonoBehaviour
    {
        private static readonly Color PanelBrown = Ep1Theme.A(Ep1Theme.Panel, 0.97f);
        private static readonly Color TitleNavy = Ep1Theme.A(Ep1Theme.Raised, 0.98f);
        private static readonly Color TextDefault = new Color(0.85f, 0.86f, 0.90f);
        private static readonly Color TextName = new Color(0.96f, 0.83f, 0.35f);
        private static readonly Color TextRange = new Color(0.55f, 0.78f, 0.98f);
        private static readonly Color TextAbility = new Color(0.47f, 0.85f, 0.52f);
        private static readonly Color TextReqWrong = new Color(0.89f, 0.31f, 0.29f);
        private static readonly Color TextDesc = new Color(0.70f, 0.70f, 0.74f);
        /// <summary>
        /// The single live window; Show builds it when this is null and reuses it afterwards, so
        /// all static entry points act on this object.
        /// </summary>
        private static RanSkillDetailWindow instance;
        private RectTransform panel;
        private RectTransform content;
        private RawImage icon;
        private RanSkillTable.Skill shownSkill;
        private int shownRank;
        // Source spots per item, cached; each item is asked from the server until it replies.
        private static readonly Dictionary<(int, int), List<WorldNet.ItemSourceSpot>> spotCache =
            new Dictionary<(int, int), List<WorldNet.ItemSourceSpot>>();
        /// <summary>
        /// Item keys with a request already sent; together with spotCache it lets AppendSources
        /// send at most one request per key until OnDisable drops the unanswered ones.
        /// </summary>
        private static readonly HashSet<(int, int)> spotAsked = new HashSet<(int, int)>();
        /// <summary>
        /// Whether the source list is shown above the tooltip; Fill resets it when a different
        /// skill object is shown.
        /// </summary>
        private bool sourcesOpen;
        private bool nameDrawn; // skill-name row drawn yet?

        // Closes the skill window when travel starts.
        public static Action RanSkillWindowCloser;

        /// <summary>
        /// A null skill is ignored without opening anything.
        /// </summary>
        public static void Show(Transform canvas, RanSkillTable.Skill skill, int rank)
        {
            if (skill == null)
                return;
            if (instance == null)
                Build(canvas);
            instance.gameObject.SetActive(true);
            // The last sibling is drawn on top of the other children of the canvas.
            instance.transform.SetAsLastSibling();
            RanAtlasWindow.ClaimWindowLayer(instance.gameObject);
            instance.Fill(skill, rank);
        }

        public static void Close()
        {
            // The window is deactivated rather than destroyed, so the built hierarchy and instance
            // are reused by the next Show.
            if (instance != null)
                instance.gameObject.SetActive(false);
        }

        public static bool IsOpen
        {
            // True only once the window is built and currently active itself, regardless of its
            // parents' state.
            get { return instance != null && instance.gameObject.activeSelf; }
        }

        /// <summary>
        /// Builds the whole hierarchy once and stores the parts that Fill needs (panel, content,
        /// icon) on the new component.
        /// </summary>
        private static void Build(Transform canvas)
        {
            GameObject root = new GameObject("SkillDetail",
                typeof(RectTransform), typeof(Image));
            root.transform.SetParent(canvas, false);
            instance = root.AddComponent<RanSkillDetailWindow>();
            RectTransform rt = (RectTransform)root.transform;
            // Right of centre, capped so it stays on screen on narrow canvases.
            RectTransform cr = canvas as RectTransform;
            // With a 1280-wide canvas halfW is 640, right is 640 - 238 = 402 and the window's x is
            // min(600, 402) = 402; with no usable canvas rect halfW falls back to 960, right is
            // 722 and x stays at 600.
            float halfW = cr != null && cr.rect.width > 1f ? cr.rect.width * 0.5f : 960f;
            float right = Mathf.Max(0f, halfW - 230f - 8f);
            RanDraggableWindow.SetRect(rt,
                new Vector2(Mathf.Min(600f, right), 0f),
                new Vector2(460f, 620f));
            root.GetComponent<Image>().color = PanelBrown;
            instance.panel = rt;

            // The title bar is pinned to the top edge across the full width with a fixed 52-unit
            // height, so it holds the icon, the buttons and the drag handle.
            RectTransform titleBar = (RectTransform)RanDraggableWindow.Panel(rt, "TitleBar", TitleNavy).transform;
            titleBar.anchorMin = new Vector2(0f, 1f);
            titleBar.anchorMax = new Vector2(1f, 1f);
            titleBar.pivot = new Vector2(0.5f, 1f);
            titleBar.anchoredPosition = Vector2.zero;
            titleBar.sizeDelta = new Vector2(0f, 52f);

            GameObject iconObj = new GameObject("Icon", typeof(RectTransform), typeof(RawImage));
            iconObj.transform.SetParent(titleBar, false);
            RectTransform iconRt = (RectTransform)iconObj.transform;
            iconRt.anchorMin = new Vector2(0f, 0.5f); iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.anchoredPosition = new Vector2(10f, 0f);
            iconRt.sizeDelta = new Vector2(40f, 40f);
            instance.icon = iconObj.GetComponent<RawImage>();
            // The icon does not take raycasts, so clicks and drags over it reach the title bar
            // beneath.
            instance.icon.raycastTarget = false;

            Button close = SmallButton(titleBar, "Close", "X",
                new Vector2(-30f, 0f), new Vector2(40f, 36f));
            close.onClick.AddListener(Close);
            RectTransform crt = (RectTransform)close.transform;
            // Anchoring to the right edge makes the -30 x offset measure from the right, keeping
            // the close button at the right end of the bar.
            crt.anchorMin = new Vector2(1f, 0.5f); crt.anchorMax = new Vector2(1f, 0.5f);

            // "Where" — opens an inline source list inside this window.
            Button findSrc = SmallButton(titleBar, "FindSource", "",
                new Vector2(-80f, 0f), new Vector2(48f, 40f));
            RectTransform fsrt = (RectTransform)findSrc.transform;
            fsrt.anchorMin = new Vector2(1f, 0.5f); fsrt.anchorMax = new Vector2(1f, 0.5f);
            // Drawn magnifier icon on the button.
            GameObject magnifierObj = new GameObject("Magnifier", typeof(RectTransform), typeof(Image));
            magnifierObj.transform.SetParent(fsrt, false);
            RectTransform mfRect = (RectTransform)magnifierObj.transform;
            mfRect.anchorMax = new Vector2(0.5f, 0.5f);
            mfRect.anchorMin = new Vector2(0.5f, 0.5f);
            mfRect.sizeDelta = new Vector2(30f, 30f);
            Image mfImage = magnifierObj.GetComponent<Image>();
            mfImage.sprite = MagnifierSprite();
            // The magnifier must not take raycasts, or it would catch clicks meant for the button
            // it sits on.
            mfImage.raycastTarget = false;
            // The listener reads instance at click time instead of capturing a reference.
            findSrc.onClick.AddListener(() => instance?.ToggleSources());

            // Scrollable content below the titlebar.
            GameObject viewport = new GameObject("Viewport",
                typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewport.transform.SetParent(rt, false);
            RectTransform vr = (RectTransform)viewport.transform;
            RanDraggableWindow.SetRect(vr, new Vector2(0f, -26f), new Vector2(436f, 540f));
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.22f);
            GameObject contentObj = new GameObject("Content",
                typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentObj.transform.SetParent(vr, false);
            RectTransform ct = (RectTransform)contentObj.transform;
            ct.anchorMin = new Vector2(0f, 1f); ct.anchorMax = new Vector2(1f, 1f);
            ct.pivot = new Vector2(0.5f, 1f);
            ct.anchoredPosition = Vector2.zero; ct.sizeDelta = Vector2.zero;
            VerticalLayoutGroup vg = contentObj.GetComponent<VerticalLayoutGroup>();
            vg.spacing = 3f;
            vg.padding = new RectOffset(12, 12, 10, 12);
            // The layout group sets each row's height from its preferred size instead of
            // stretching rows to fill the content.
            vg.childForceExpandHeight = false;
            vg.childControlHeight = true;
            vg.childControlWidth = true;
            // The content grows to its rows' total preferred height, which gives the ScrollRect
            // something taller than the viewport to scroll.
            contentObj.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            instance.content = ct;
            ScrollRect scroll = viewport.GetComponent<ScrollRect>();
            scroll.content = ct;
            scroll.viewport = vr;
            scroll.horizontal = false;
            // Clamped scrolling stops at the top and bottom edges with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            RanDraggableWindow.Attach(rt, titleBar, "skilldetail");
        }

        /// <summary>
        /// Rebuilds every row from scratch on each call; ToggleSources and OnSpots also call it to
        /// redraw the same skill.
        /// </summary>
        private void Fill(RanSkillTable.Skill skill, int rank)
        {
            if (content == null)
                return;
            // Reference comparison: only the very same skill object keeps the source list open, so
            // redrawing the shown skill preserves it.
            if (!ReferenceEquals(shownSkill, skill))
                sourcesOpen = false; // a different skill always opens collapsed
            shownSkill = skill;
            shownRank = rank;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Transform c = content.GetChild(i);
                // Destroy only takes effect at the end of the frame, so each child is detached
                // first so that the layout no longer counts the old rows when the new ones are
                // added.
                c.SetParent(null, false);
                Destroy(c.gameObject);
            }
            Sprite art = skill.Icon;
            if (icon != null)
            {
                if (art != null && art.texture != null)
                {
                    icon.texture = art.texture;
                    icon.color = Color.white;
                    Rect r = art.textureRect;
                    // uvRect is in 0..1 texture space, so the sprite's pixel rect is divided by
                    // the texture size; a 32x32 sprite at (64, 0) in a 256x128 texture gives
                    // (0.25, 0, 0.125, 0.25).
                    icon.uvRect = new Rect(r.x / art.texture.width, r.y / art.texture.height,
                        r.width / art.texture.width, r.height / art.texture.height);
                }
                else
                {
                    icon.texture = null;
                    // Without art the icon shows as a dark placeholder square instead of stale art
                    // from the last skill.
                    icon.color = new Color(0.18f, 0.20f, 0.24f, 0.9f);
                }
            }
            // True while rank is below MaxLevel: rank 3 of a 5-level skill passes true, rank 5
            // passes false.
            bool has = rank < skill.MaxLevel;
            List<RanSkillTooltip.Line> lines = RanSkillTooltip.Build(skill, rank, has);
            // Sources are added before the tooltip rows, so they appear at the top of the scroll
            // content.
            if (sourcesOpen)
                AppendSources(skill);
            // Reset after AppendSources, whose rows go through AddPlain and never touch this flag,
            // so the first tooltip line still gets the name style.
            nameDrawn = false;
            foreach (RanSkillTooltip.Line line in lines)
                AddLine(line);
        }

        private void OnEnable()
        {
            // Subscribing only while enabled means a hidden window never rebuilds on replies.
            WorldNet.ItemSourceSpotsReceived += OnSpots;
        }

        private void OnDisable()
        {
            WorldNet.ItemSourceSpotsReceived -= OnSpots;
            // Replies are missed while unsubscribed, so unanswered keys are asked again on reopen.
            spotAsked.RemoveWhere(k => !spotCache.ContainsKey(k));
        }

        /// <summary>
        /// Every reply is cached, even for items of a different skill, so later views of that skill
        /// find it.
        /// </summary>
        private void OnSpots(int mid, int sid, List<WorldNet.ItemSourceSpot> spots)
        {
            spotCache[(mid, sid)] = spots;
            // Refresh while the list is open so "Checking..." resolves in place.
            if (this != null && sourcesOpen && shownSkill != null && gameObject.activeInHierarchy)
                Fill(shownSkill, shownRank);
        }

        // Toggles the in-window source list (no separate floating window).
        private void ToggleSources()
        {
            // Nothing is toggled before any skill has been shown.
            if (shownSkill == null)
                return;
            sourcesOpen = !sourcesOpen;
            Fill(shownSkill, shownRank);
        }

        /// <summary>Every skill-book item that grants this exact skill.</summary>
        private static List<RanItemTable.Item> BooksOf(RanSkillTable.Skill skill)
        {
            List<RanItemTable.Item> books = new List<RanItemTable.Item>();
            foreach (RanItemTable.Item item in RanItemTable.All)
            {
                if (item != null && item.IsSkillBook
                    && item.SkillBookMid == skill.MainId
                    && item.SkillBookSid == skill.SubId)
                    books.Add(item);
            }
            return books;
        }

        /// <summary>Inline "where it's sold/dropped" list appended above the
        /// tooltip: shops first, then up to four dropping monsters per book.</summary>
        private void AppendSources(RanSkillTable.Skill skill)
        {
            AddPlain(Tr.T("หาม้วนสกิลได้จาก"), 21, TextName);
            List<RanItemTable.Item> books = BooksOf(skill);
            if (books.Count == 0)
            {
                // With no book the section ends after one explanatory row, and no divider is
                // added.
                AddPlain(Tr.T("สกิลนี้ไม่มีม้วนให้ซื้อ/ดรอป"), 18, TextDesc);
                return;
            }

            bool checking = false;
            bool any = false;
            foreach (RanItemTable.Item item in books)
            {
                var key = (item.MainId, item.SubId);
                List<WorldNet.ItemSourceSpot> found;
                if (!spotCache.TryGetValue(key, out found))
                {
                    // HashSet.Add returns false for a known key, and the set is static, so each
                    // book is requested once while the window stays open; unanswered keys are
                    // cleared when it closes.
                    if (spotAsked.Add(key))
                        WorldNet.Instance?.SendItemSourceReq(item.MainId, item.SubId);
                    // An unanswered book marks the section as still checking, and its rows are
                    // skipped until the reply refills the window.
                    checking = true;
                    continue;
                }
                // Only name the book when the skill has more than one.
                if (books.Count > 1)
                    AddPlain(item.Name, 18, TextRange);
                // Counts only non-shop spots, starting again for each book.
                int droppedShown = 0;
                foreach (WorldNet.ItemSourceSpot sp in found)
                {
                    // Shop rows are listed first, all of them, before any drop rows.
                    if (!sp.IsShop) continue;
                    any = true;
                    AddSourceRow(sp);
                }
                // Hostile drops can be plentiful; keep only the first four.
                foreach (WorldNet.ItemSourceSpot sp in found)
                {
                    if (sp.IsShop) continue;
                    // The post-increment compares before counting: values 0 to 3 pass, so four
                    // drops are shown and the fifth breaks the loop.
                    if (droppedShown++ >= 4) break;
                    any = true;
                    AddSourceRow(sp);
                }
            }
            // A checking row takes priority over the empty message, because cached books might
            // still be empty while others are pending.
            if (checking)
                AddPlain(Tr.T("กำลังค้นหา..."), 18, TextDesc);
            else if (!any)
                AddPlain(Tr.T("ยังไม่มี NPC ขายหรือมอนดรอปในแมพที่เปิดอยู่"), 18, TextReqWrong);
            AddPlain("────────────", 14, TextDesc);
        }

        private void AddSourceRow(WorldNet.ItemSourceSpot sp)
        {
            // A non-negative MapId is looked up in the map-name table and falls back to the spot's
            // own Map text when that lookup returns null.
            string loc = sp.MapId >= 0 ? (RanMapNames.Resolve(sp.MapId) ?? sp.Map) : sp.Map;
            string what = sp.IsShop ? Tr.F("ซื้อจาก {0}", sp.Name) : Tr.F("ดรอปจาก {0}", sp.Name);
            GameObject rowObj = new GameObject("SourceRow",
                typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            rowObj.transform.SetParent(content, false);
            HorizontalLayoutGroup hl = rowObj.GetComponent<HorizontalLayoutGroup>();
            hl.spacing = 8f;
            hl.childControlWidth = true;
            hl.childControlHeight = true;
            hl.childForceExpandWidth = false;
            hl.childForceExpandHeight = false;
            hl.childAlignment = TextAnchor.MiddleLeft;
            // Two lines (what + map) need real height.
            rowObj.GetComponent<LayoutElement>().minHeight = 48f;

            // The label carries both the action line and the indented location line in one
            // wrapping text.
            Text txt = RanDraggableWindow.Label(rowObj.transform, "What",
                "• " + what + "\n   " + loc, 18, TextAnchor.MiddleLeft, TextDefault);
            txt.horizontalOverflow = HorizontalWrapMode.Wrap;
            LayoutElement le = txt.gameObject.AddComponent<LayoutElement>();
            // The text takes all spare width, leaving the Go button at its preferred 96 units on
            // the right.
            le.flexibleWidth = 1f;
            le.minHeight = 46f;

            // Rows with a negative MapId keep only the text, since travel needs a map id.
            if (sp.MapId < 0) // unknown map: can't navigate
                return;
            Button go = SmallButton(rowObj.transform, "Go", Tr.T("เดินไป"),
                UnityEngine.Vector2.zero, new UnityEngine.Vector2(96f, 44f));
            go.GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(0.20f, 0.55f, 0.30f, 0.95f);
            LayoutElement gle = go.gameObject.AddComponent<LayoutElement>();
            gle.preferredWidth = 96f;
            gle.minHeight = 44f;
            // Capture by value for the closure.
            WorldNet.ItemSourceSpot target = sp;
            go.onClick.AddListener(() =>
            {
                // The window closes only when BeginTravel reports that travel started; on false it
                // stays open with the list unchanged.
                if (RanQuestNavigator.BeginTravel(
                        target.CrowId, target.MapId,
                        new UnityEngine.Vector3(target.X, 0f, target.Z),
                        target.IsShop, target.Name))
                {
                    // Step out of the way once travel has started.
                    Close();
                    // Also tells any registered skill window to close, after this popup has hidden
                    // itself.
                    RanSkillWindowCloser?.Invoke();
                }
            });
        }

        /// <summary>Plain wrapping paragraph row — kept separate from
        /// <see cref="AddLine"/>, which picks colours from the tooltip's line kinds.</summary>
        private void AddPlain(string value, int size, Color colour)
        {
            Text row = RanDraggableWindow.Label(content, "Line",
                value, size, TextAnchor.UpperLeft, colour);
            row.horizontalOverflow = HorizontalWrapMode.Wrap;
            row.verticalOverflow = VerticalWrapMode.Overflow;
            // The minimum height of size + 4 keeps a short row from collapsing below one line of
            // text at that font size.
            row.gameObject.AddComponent<LayoutElement>().minHeight = size + 4f;
            row.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        // Lazily-made, cached sprite for the "where" button.
        // Drawn in code (no asset dependency): a ring with a straight handle
        // leaning off its lower-right.
        private static Sprite magnifier;
        /// <summary>
        /// Builds a 64x64 white texture whose alpha traces the ring and handle, then keeps the
        /// sprite in the static field for later calls.
        /// </summary>
        private static Sprite MagnifierSprite()
        {
            if (magnifier != null)
                return magnifier;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "r75_magnifier" };
            // Clamp stops edge pixels from bleeding across to the opposite side when the sprite is
            // sampled.
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[64 * 64];
            // Ring: sits center-left, leaving the lower-right for the handle.
            Vector2 ringCenter = new Vector2(26, 38);
            const float ringRadius = 17f;
            const float ringThickness = 2.1f;
            // Handle: leans off the ring's lower-right.
            Vector2 handleFrom = new Vector2(38, 26);
            Vector2 handleTo = new Vector2(56, 8);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Each pixel is measured from its centre, hence the half-pixel offset.
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float distToRing = Mathf.Abs(Vector2.Distance(p, ringCenter) - ringRadius);
                    // Distance to the ring's centre line minus its half-width: negative inside the
                    // band, positive outside.
                    float ringAlpha = distToRing - ringThickness;

                    Vector2 handleDir = handleTo - handleFrom;
                    // Projects the pixel onto the handle segment, with t clamped to 0..1 so points
                    // beyond either end measure to that end.
                    float t = Mathf.Clamp01(Vector2.Dot(p - handleFrom, handleDir) / handleDir.sqrMagnitude);
                    float handleDist = Vector2.Distance(p, handleFrom + handleDir * t);
                    float handleAlpha = handleDist - 4.5f;
                    // Taking the smaller distance draws the union of ring and handle.
                    float dist = Mathf.Min(ringAlpha, handleAlpha);
                    // ~1px soft edge.
                    byte a = (byte)(Mathf.Clamp01(0.5f - dist) * 255f);
                    px[y * 64 + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // At 100 pixels per unit; the Image sizes it to the 30x30 rect set in Build.
            magnifier = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            return magnifier;
        }

        /// <summary>
        /// Chooses colour and size from the line's Kind, then overrides both for the first line
        /// drawn since Fill reset nameDrawn.
        /// </summary>
        private void AddLine(RanSkillTooltip.Line line)
        {
            Color colour;
            int size;
            switch (line.Style)
            {
                case RanSkillTooltip.Kind.Heading:
                    colour = TextRange; size = 20; break;
                case RanSkillTooltip.Kind.Effect:
                    colour = TextAbility; size = 19; break;
                case RanSkillTooltip.Kind.Unmet:
                    colour = TextReqWrong; size = 18; break;
                case RanSkillTooltip.Kind.Requirement:
                    colour = TextDefault; size = 18; break;
                case RanSkillTooltip.Kind.Description:
                    colour = TextDesc; size = 18; break;
                default:
                    // Any kind not listed above uses the default text colour at 19.
                    colour = TextDefault; size = 19; break;
            }
            // The first row is the skill's name.
            if (!nameDrawn)
            {
                nameDrawn = true;
                colour = TextName;
                size = 24;
            }
            Text row = RanDraggableWindow.Label(content, "Line",
                line.Text, size, TextAnchor.UpperLeft, colour);
            row.horizontalOverflow = HorizontalWrapMode.Wrap;
            row.verticalOverflow = VerticalWrapMode.Overflow;
            row.gameObject.AddComponent<LayoutElement>().minHeight = size + 4f;
            // Wrapped text reports its height, so the row sizes to it.
            row.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>
        /// Makes a coloured button with a white centred label stretched across it; callers change
        /// its anchors or add layout elements afterwards when needed.
        /// </summary>
        private static Button SmallButton(Transform parent, string name, string label, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = RanDraggableWindow.RowColor;
            RanDraggableWindow.SetRect((RectTransform)go.transform, position, size);
            Text txt = RanDraggableWindow.Label(go.transform, "Text", label, 20, TextAnchor.MiddleCenter, Color.white);
            RanDraggableWindow.Stretch(txt.rectTransform, 0f);
            return go.GetComponent<Button>();
        }
    }
}
