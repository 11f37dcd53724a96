/*
 * Runs a single lazily built skill window for the local player's class. Skill pages are worked out
 * from each skill's class mask, and each page becomes a tab. Refresh recomputes the tab captions
 * and the remaining points, then rebuilds the skill rows only when a text signature of their state
 * changes. The plus and minus buttons record promised tiers in the pending dictionary without
 * sending anything. Confirm expands those promises into one request per tier, sends them together
 * through WorldNet after a confirmation dialog (or at once when no HUD exists), and clears them.
 * The window follows GameSession events only while it is enabled, and a fresh skill set from the
 * session discards every promise.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Skill window: one tab per skill page of the player's class, a scrollable skill list, and
    /// skill-point promises that are confirmed and sent as one batch.
    /// </summary>
    public sealed class RanSkillWindow : MonoBehaviour
    {
        /// <summary>
        /// The window is created only through AddComponent in Build, which stores the result in the
        /// static instance.
        /// </summary>
        public RanSkillWindow() {}

        /// <summary>
        /// The tab button and label arrays, the per-page point totals and the page list from
        /// PagesFor are all capped at this count.
        /// </summary>
        const int TabCount = 4;
        /// <summary>
        /// This value sizes both the square skill icons and the height of the title bar.
        /// </summary>
        const float IconSize = 56f;
        /// <summary>
        /// Every row gets this as its minimum and preferred height; with the row's 6 + 6 vertical
        /// padding it leaves exactly 84 - 12 = 72 for the text column below.
        /// </summary>
        const float RowHeight = 84f;
        /// Fixed height of the middle text column so its stacked lines stay inside the row.
        const float TextHeight = 72f;

        static readonly Color PanelBrown = Ep1Theme.A(Ep1Theme.Panel, 0.90f);
        static readonly Color TitleNavy = Ep1Theme.A(Ep1Theme.Raised, 0.95f);
        /// <summary>
        /// The idle and active tab colours apply only when RanHudSkin.SkinTab reports that it did
        /// not skin the tab image.
        /// </summary>
        static readonly Color TabIdle = new Color(0.62f, 0.63f, 0.66f, 0.95f);
        static readonly Color TabActive = Ep1Theme.A(Ep1Theme.CopperDeep, 0.98f);
        /// <summary>
        /// BuildRow alternates these two colours by the list's child count, so neighbouring rows
        /// differ.
        /// </summary>
        static readonly Color RowDark = Ep1Theme.A(Ep1Theme.Deep, 0.85f);
        static readonly Color RowLight = Ep1Theme.A(Ep1Theme.Raised, 0.7f);
        /// Raising-plan numbers (+N).
        static readonly Color Rising = new Color(0.30f, 0.85f, 0.31f);
        /// The reason a next tier cannot be learned.
        static readonly Color Refused = new Color(0.85f, 0.29f, 0.27f);
        /// <summary>
        /// These two colours dim the name and icon of rows whose learned rank is 0.
        /// </summary>
        static readonly Color TextUnlearned = new Color(0.58f, 0.58f, 0.62f);
        static readonly Color IconUnlearned = new Color(0.45f, 0.45f, 0.45f, 0.85f);
        /// <summary>
        /// Both footer buttons get this base colour before RanHudSkin.SkinButton may restyle them.
        /// </summary>
        static readonly Color ActionRed = new Color(0.55f, 0.11f, 0.11f, 0.95f);

        /// One tab per skill PAGE, not per class. The pages a class owns are derived from each
        /// skill's class mask (the first four by page id), not hard-coded.
        static int[] PagesFor(int classIndex)
        {
            // Only the most recent class is cached. Asking for a different class recomputes the
            // list and replaces the cache.
            if (classIndex == pagesClass && pagesCache != null) return pagesCache;
            // A SortedSet drops duplicate page ids and keeps them in ascending order, so Take
            // below keeps the lowest four.
            var pages = new System.Collections.Generic.SortedSet<int>();
            // A class index outside 0..15 leaves the set empty. Refresh then shows the
            // class-has-no-skills message.
            if (classIndex >= 0 && classIndex < 16)
            {
                // For example, class 3 gives bit 8, so a skill whose mask is 0x0C (classes 2 and
                // 3) adds its MainId.
                int bit = 1 << classIndex;
                foreach (RanSkillTable.Skill skill in RanSkillTable.All)
                    if (skill.Learn != null && (skill.Learn.ClassMask & bit) != 0)
                        pages.Add(skill.MainId);
            }
            // Page ids {0, 1, 2, 3, 5} become {0, 1, 2, 3}, so a fifth page never gets a tab.
            pagesCache = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(pages, TabCount));
            pagesClass = classIndex;
            return pagesCache;
        }

        /// The page shown on a tab; -1 when the class has no page there.
        static int PageOfTab(int classIndex, int tab)
        {
            var pages = PagesFor(classIndex);
            // Refresh lists the skills whose MainId equals this value, so a tab past the class's
            // pages normally shows the empty-page message.
            return tab >= 0 && tab < pages.Length ? pages[tab] : -1;
        }

        /// The game-word key holding a class's tab captions; the tab index picks the entry.
        static string TabTitleKey(int classIndex)
        {
            // Class indices share keys in pairs, except 4 and 5, which have separate keys. Any
            // unknown index falls back to the fighter key.
            switch (classIndex)
            {
                case 0: case 6: return "SKILL_TAB_TITLE_FIGHTER";
                case 1: case 7: return "SKILL_TAB_TITLE_ARMS";
                case 2: case 8: return "SKILL_TAB_TITLE_ARCHER";
                case 3: case 9: return "SKILL_TAB_TITLE_SPIRIT";
                case 4: return "SKILL_TAB_TITLE_EXTREME_M";
                case 5: return "SKILL_TAB_TITLE_EXTREME_W";
                case 10: case 11: return "SKILL_TAB_TITLE_SCIENTIST";
                case 12: case 13: return "SKILL_TAB_TITLE_ASSASSIN";
                case 14: case 15: return "SKILL_TAB_TITLE_TRICKER";
                default: return "SKILL_TAB_TITLE_FIGHTER";
            }
        }

        static string TabTitle(int classIndex, int page)
        {
            // Refresh passes the tab index as the page argument, so the caption is the key's entry
            // at that tab position, not the page id.
            return RanGameWord.Get(TabTitleKey(classIndex), page);
        }

        public static bool IsOpen
        {
            // Stays false until the first Toggle has built the window.
            get { return instance != null && instance.gameObject.activeSelf; }
        }

        public static void Toggle(Transform canvas)
        {
            // The first call builds the window, which starts active, and Build's closing
            // SelectTab(0) has already filled it.
            if (instance == null)
            {
                Build(canvas);
                if (instance != null) RanAtlasWindow.ClaimWindowLayer(instance.gameObject);
                return;
            }
            // Later calls flip visibility and refresh on show. A hidden window is unsubscribed
            // from session events, so this refresh catches up with anything it missed.
            instance.gameObject.SetActive(!instance.gameObject.activeSelf);
            if (instance.gameObject.activeSelf)
            {
                RanAtlasWindow.ClaimWindowLayer(instance.gameObject);
                instance.Refresh();
            }
        }

        /// <summary>
        /// Hiding keeps the instance and any pending promises. The detail window is closed even if
        /// this window was never built.
        /// </summary>
        public static void Close()
        {
            if (instance != null) instance.gameObject.SetActive(false);
            RanSkillDetailWindow.Close();
        }

        static void Build(Transform canvas)
        {
            // The scale is the global window scale, lowered so the 720 x 660 design fits in 86% of
            // the parent. For a 1920 x 1080 parent the limits are 1080 * 0.86 / 660 ≈ 1.41 and
            // 1920 * 0.86 / 720 ≈ 2.29, so the global scale wins. For a parent 600 high the limit
            // is ≈ 0.78.
            var parent = canvas as RectTransform;
            float windowScale = RanUiScale.WindowScale;
            if (parent != null && parent.rect.height > 1f)
                windowScale = Mathf.Min(
                    windowScale,
                    parent.rect.height * 0.86f / 660f,
                    parent.rect.width * 0.86f / 720f);
            // The 0.85 floor overrides that fit, so on a very small canvas the window can exceed
            // 86% of it. The 600-high example above becomes 0.85.
            windowScale = Mathf.Max(0.85f, windowScale);
            Transform guiParent = canvas;
            // A separate host canvas carrying the scale is used only when the scale differs from
            // 1. Otherwise the window sits directly on the given canvas.
            if (Mathf.Abs(windowScale - 1f) > 0.001f)
                guiParent = RanSharpCanvas.Host(canvas, "RanSkillCanvas", windowScale);

            var go = new GameObject("SkillWindow", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(guiParent, false);
            instance = go.AddComponent<RanSkillWindow>();
            var rect = (RectTransform)go.transform;
            // The parent width is divided by the scale so positions are in the window's own units.
            // The fallback is 1920 when the parent has no usable size.
            float designWidth = parent != null && parent.rect.width > 1f
                ? parent.rect.width / windowScale
                : 1920f;
            // The x offset is -designWidth / 2 + 360 + 24, i.e. half the design width, minus half
            // the 720 window and a 24 margin. A width of 1920 gives -576. Any width under 768
            // gives a positive value, which Min turns into 0.
            RanDraggableWindow.SetRect(rect, new Vector2(Mathf.Min(0f, -designWidth * 0.5f + 360f + 24f), 0f), new Vector2(720f, 660f));
            rect.localScale = Vector3.one;
            go.GetComponent<Image>().color = PanelBrown;
            // The skin result is kept so the footer can later go transparent when the frame was
            // skinned.
            bool skin = RanHudSkin.SkinFrame(go.GetComponent<Image>(), 0.71428573f);
            instance.panel = rect;

            var bar = RanDraggableWindow.Panel(rect, "TitleBar", TitleNavy);
            var bar_rt = (RectTransform)bar.transform;
            bar_rt.anchorMin = new Vector2(0f, 1f);
            bar_rt.anchorMax = new Vector2(1f, 1f);
            bar_rt.pivot = new Vector2(0.5f, 1f);
            bar_rt.anchoredPosition = Vector2.zero;
            bar_rt.sizeDelta = new Vector2(0f, IconSize);
            RanHudSkin.SkinTitle(bar, IconSize);

            // The caption is entry 0 of the SKILL_NAME_STATIC game word.
            var title = RanDraggableWindow.Label(bar_rt, "Title", RanGameWord.Get("SKILL_NAME_STATIC", 0), 30, TextAnchor.MiddleLeft, RanDraggableWindow.GoldText);
            RanDraggableWindow.Stretch(title.rectTransform, 0f);
            title.rectTransform.offsetMin = new Vector2(20f, 0f);
            title.color = Ep1Theme.Gold;

            // When the close button gets its skin, its X glyph is cleared and it grows to 52 x 52.
            var close = SmallButton(bar_rt, "Close", "X", new Vector2(-34f, 0f), new Vector2(44f, 40f));
            close.onClick.AddListener(Close);
            var close_rt = (RectTransform)close.transform;
            close_rt.anchorMin = new Vector2(1f, 0.5f);
            close_rt.anchorMax = new Vector2(1f, 0.5f);
            if (RanHudSkin.SkinClose(close.GetComponent<Image>()))
            {
                close.GetComponentInChildren<Text>().text = string.Empty;
                close_rt.sizeDelta = new Vector2(52f, 52f);
            }

            // One tab per skill PAGE the class owns (see PagesFor), each showing that page's name
            // with its allocated skill-point total.
            for (int i = 0; i < TabCount; ++i)
            {
                // A for-loop variable is shared across iterations, so each click handler captures
                // this per-iteration copy instead of the final value of i.
                int index = i;
                // Tabs sit at x = -255, -85, 85 and 255, each 164 wide with a 6-unit gap between
                // them.
                var tab = SmallButton(rect, "Tab" + i, string.Empty, new Vector2(-255f + i * 170f, 250f), new Vector2(164f, 46f));
                instance.tabButtons[i] = tab;
                instance.tabLabels[i] = tab.GetComponentInChildren<Text>();
                // The handler goes through the static instance, which Build has already assigned
                // above.
                tab.onClick.AddListener(() => instance.SelectTab(index));
            }

            var tabRule = RanDraggableWindow.Panel(rect, "Ep1TabRule", Ep1Theme.Copper);
            tabRule.raycastTarget = false;
            RanDraggableWindow.SetRect(tabRule.rectTransform, new Vector2(0f, 226f), new Vector2(674f, 2f));

            // Scrollable skill list with a vertical scrollbar.
            var viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewportGo.transform.SetParent(rect, false);
            var viewport = (RectTransform)viewportGo.transform;
            RanDraggableWindow.SetRect(viewport, new Vector2(0f, -28f), new Vector2(676f, 500f));
            viewportGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            // Content is pinned to the top. Its ContentSizeFitter grows its height to the rows'
            // preferred heights, which gives the ScrollRect a range to scroll.
            var contentGo = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentGo.transform.SetParent(viewport, false);
            var content = (RectTransform)contentGo.transform;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, 0f);
            var layoutRows = contentGo.GetComponent<VerticalLayoutGroup>();
            layoutRows.spacing = 4f;
            // The 22-unit right padding keeps rows clear of the 14-wide scrollbar lying over the
            // viewport's right edge.
            layoutRows.padding = new RectOffset(6, 22, 6, 16);
            layoutRows.childForceExpandHeight = false;
            layoutRows.childControlHeight = true;
            layoutRows.childControlWidth = true;
            contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            instance.listContent = content;

            // The scrollbar is a child of the viewport, stretched along its full right edge.
            var barGo = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barGo.transform.SetParent(viewport, false);
            var barRect = (RectTransform)barGo.transform;
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.anchoredPosition = Vector2.zero;
            barRect.sizeDelta = new Vector2(14f, 0f);
            barGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            var handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(barRect, false);
            handleGo.GetComponent<Image>().color = new Color(0.62f, 0.63f, 0.66f, 0.95f);
            var handleRect = (RectTransform)handleGo.transform;
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = new Vector2(2f, 2f);
            handleRect.offsetMax = new Vector2(-2f, -2f);
            var scrollbar = barGo.GetComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleGo.GetComponent<Image>();
            // Scrolling is vertical only and clamped at both ends. The scrollbar hides when the
            // rows fit.
            var rows = viewportGo.GetComponent<ScrollRect>();
            rows.content = content;
            rows.viewport = viewport;
            rows.horizontal = false;
            rows.movementType = ScrollRect.MovementType.Clamped;
            rows.scrollSensitivity = 30f;
            rows.verticalScrollbar = scrollbar;
            rows.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Footer: reset the promises, or confirm and send them.
            var footer = RanDraggableWindow.Panel(rect, "Footer", RanDraggableWindow.TitleBarColor);
            var footer_rt = (RectTransform)footer.transform;
            footer_rt.anchorMin = new Vector2(0f, 0f);
            footer_rt.anchorMax = new Vector2(1f, 0f);
            footer_rt.pivot = new Vector2(0.5f, 0f);
            footer_rt.anchoredPosition = Vector2.zero;
            footer_rt.sizeDelta = new Vector2(0f, 48f);
            if (skin) footer.color = Color.clear;
            var reset = SmallButton(footer_rt, "SkillReset", Tr.T("ตั้งใหม่"), new Vector2(-256f, 0f), new Vector2(180f, 38f));
            reset.GetComponent<Image>().color = ActionRed;
            RanHudSkin.SkinButton(reset.GetComponent<Image>(), false, 0.55f);
            reset.onClick.AddListener(() => instance.ResetPending());
            var confirm = SmallButton(footer_rt, "SkillConfirm", Tr.T("ยืนยัน"), new Vector2(256f, 0f), new Vector2(180f, 38f));
            confirm.GetComponent<Image>().color = ActionRed;
            RanHudSkin.SkinButton(confirm.GetComponent<Image>(), true, 0.55f);
            confirm.onClick.AddListener(() => instance.Confirm());

            // Remaining skill points.
            var pointsLabel = RanDraggableWindow.Label(footer_rt, "PointsLabel", Tr.T("แต้มสกิล"), 22, TextAnchor.MiddleRight, Color.white);
            var pointsLabel_rt = pointsLabel.rectTransform;
            pointsLabel_rt.anchorMin = new Vector2(0.5f, 0.5f);
            pointsLabel_rt.anchorMax = new Vector2(0.5f, 0.5f);
            pointsLabel_rt.pivot = new Vector2(1f, 0.5f);
            pointsLabel_rt.anchoredPosition = new Vector2(10f, 0f);
            pointsLabel_rt.sizeDelta = new Vector2(200f, 34f);
            instance.pointsValue = RanDraggableWindow.Label(footer_rt, "PointsValue", "0", 26, TextAnchor.MiddleLeft, RanDraggableWindow.GoldText);
            var pointsValue_rt = instance.pointsValue.rectTransform;
            pointsValue_rt.anchorMin = new Vector2(0.5f, 0.5f);
            pointsValue_rt.anchorMax = new Vector2(0.5f, 0.5f);
            pointsValue_rt.pivot = new Vector2(0f, 0.5f);
            pointsValue_rt.anchoredPosition = new Vector2(18f, 0f);
            pointsValue_rt.sizeDelta = new Vector2(90f, 34f);

            // Dragged by the title bar.
            RanDraggableWindow.Attach(rect, bar_rt, "skills2");

            // This first SelectTab runs Refresh, so the rows exist before the window is ever
            // shown.
            instance.SelectTab(0);
        }

        void SelectTab(int tab)
        {
            // Out-of-range tab indices are clamped, so currentTab is always 0..3.
            currentTab = Mathf.Clamp(tab, 0, TabCount - 1);
            for (int i = 0; i < TabCount; ++i)
            {
                var img = tabButtons[i] != null ? tabButtons[i].GetComponent<Image>() : null;
                // If the skin helper declines a tab, the plain idle or active colour is used
                // instead.
                if (img != null && !RanHudSkin.SkinTab(img, i == currentTab))
                    img.color = i == currentTab ? TabActive : TabIdle;
            }
            Refresh();
        }

        /// Rebuilds the tab captions and skill rows from the local player's allocations.
        void Refresh()
        {
            // Until Build has created the list, there is nothing to refresh.
            if (listContent == null) return;
            // Pages are read for the current class each time, and PagesFor's cache keeps this
            // cheap.
            int[] pages = PagesFor(GameSession.ClassIndex);
            var pointsPerPage = new int[TabCount];
            // Points spent per page, promises included.
            foreach (RanSkillTable.Skill skill in RanSkillTable.All)
            {
                // The page id maps to its tab position. Skills on pages past the first four get -1
                // and are not counted.
                int tab = System.Array.IndexOf(pages, skill.MainId);
                if (tab >= 0 && tab < TabCount) pointsPerPage[tab] += PointsInvested(skill);
            }
            for (int i = 0; i < TabCount; ++i)
            {
                if (tabLabels[i] == null) continue;
                int points = pointsPerPage[i];
                // A caption reads as the tab title followed by the points in brackets, e.g.
                // "Title(12)", with promises included.
                tabLabels[i].text = string.Format("{0}({1})", TabTitle(GameSession.ClassIndex, i), points);
                tabLabels[i].color = Ep1Theme.TabInk(i == currentTab);
            }
            if (pointsValue != null)
            {
                // Remaining equals session points minus the cost of every promised tier on all
                // pages. For example, 10 points with 3 promised shows 7, in the raising colour.
                int remaining = GameSession.SkillPoint - PromisedPoints();
                pointsValue.text = remaining.ToString();
                pointsValue.color = PromisedPoints() > 0 ? Rising : RanDraggableWindow.GoldText;
            }
            // The rows on the current page, with LearnView skills hidden until learned, are
            // ordered by Grade and then by SubId.
            int page = PageOfTab(GameSession.ClassIndex, currentTab);
            var rows = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Where(RanSkillTable.All, (RanSkillTable.Skill s) => s.MainId == page),
                            // LearnView skills are only shown once learned.
                            (RanSkillTable.Skill s) => !s.LearnView || IsLearned(s)),
                        (RanSkillTable.Skill s) => s.Grade),
                    (RanSkillTable.Skill s) => s.SubId));
            // The rows are only rebuilt when the page, a learned rank, a promise or a row's
            // next-tier check changed, and not while a skill icon is being dragged.
            var signature = new System.Text.StringBuilder();
            signature.Append(page).Append(':');
            int signaturePoints = PromisedPoints();
            long signatureMoney = PromisedMoney();
            foreach (RanSkillTable.Skill s in rows)
            {
                int planned = LearnedRank(s) + Promised(s);
                RanSkillTable.LearnStep signatureStep;
                signature.Append(s.SubId).Append('.')
                    .Append(LearnedRank(s)).Append('.').Append(Promised(s)).Append('.')
                    .Append(RanSkillLearn.CheckNext(s, planned, signaturePoints, signatureMoney, out signatureStep)).Append('.')
                    .Append(RanSkillLearn.RequirementText(s, planned, signaturePoints)).Append(',');
            }
            string signatureText = signature.ToString();
            // Tab captions and the points label above are always updated. Only the row rebuild is
            // skipped when the signature is unchanged and rows already exist.
            if (listContent.childCount > 0 && signatureText == lastRowSignature) return;
            // Returning before the signature is stored means the first Refresh after the drag ends
            // still rebuilds.
            if (SkillDragSource.Dragging) return;
            lastRowSignature = signatureText;
            for (int i = listContent.childCount - 1; i >= 0; --i)
            {
                var child = listContent.GetChild(i);
                // Destroy takes effect later, so each row is unparented first. Otherwise the old
                // rows would still count in childCount, which the new rows' alternating colours
                // depend on.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            if (rows.Count == 0)
            {
                // An empty class page list and an empty page get different messages.
                string message = pages.Length == 0
                    ? Tr.T("อาชีพนี้ยังไม่มีสกิลในข้อมูลเกม")
                    : Tr.T("หน้านี้ไม่มีสกิล");
                var empty = RanDraggableWindow.Label(listContent, "Empty", message, 24, TextAnchor.MiddleCenter, Color.white);
                empty.horizontalOverflow = HorizontalWrapMode.Wrap;
                var emptySize = empty.gameObject.AddComponent<LayoutElement>();
                emptySize.minHeight = 80f;
                emptySize.preferredHeight = 80f;
                return;
            }
            foreach (RanSkillTable.Skill skill in rows) BuildRow(skill);
        }

        /// The skill's kind tag over the bottom of its icon — buff, debuff or passive;
        /// a skill without a kind shows nothing.
        static void AttachKindTag(RectTransform icon, RanSkillTable.Skill skill, bool learned)
        {
            // Attack skills get no tag. Any kind other than Buff or Debuff gets the passive
            // caption and colour.
            if (icon == null || skill == null || skill.Kind == RanSkillTable.Skill.SkillKind.Attack) return;
            string text;
            switch (skill.Kind)
            {
                case RanSkillTable.Skill.SkillKind.Buff: text = "บัฟ"; break;
                case RanSkillTable.Skill.SkillKind.Debuff: text = "ดีบัฟ"; break;
                default: text = "พาสซีฟ"; break;
            }
            Color face;
            switch (skill.Kind)
            {
                case RanSkillTable.Skill.SkillKind.Buff: face = KindBuffFace; break;
                case RanSkillTable.Skill.SkillKind.Debuff: face = KindDebuffFace; break;
                default: face = KindPassiveFace; break;
            }

            // The tag is a 22-high strip across the bottom of the icon. Neither it nor its caption
            // takes raycasts, so it does not block the icon's drag.
            var tagGo = new GameObject("Tag " + text, typeof(RectTransform), typeof(Image));
            tagGo.transform.SetParent(icon, false);
            var tagRect = (RectTransform)tagGo.transform;
            tagRect.anchorMin = new Vector2(0f, 0f);
            tagRect.anchorMax = new Vector2(1f, 0f);
            tagRect.pivot = new Vector2(0.5f, 0f);
            tagRect.anchoredPosition = Vector2.zero;
            tagRect.sizeDelta = new Vector2(0f, 22f);
            var tagImage = tagGo.GetComponent<Image>();
            // On an unlearned skill, the tag keeps its colour but fades to alpha 0.45.
            tagImage.color = learned ? face : new Color(face.r, face.g, face.b, 0.45f);
            tagImage.raycastTarget = false;

            var labelGo = new GameObject("T", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(tagRect, false);
            var labelRect = (RectTransform)labelGo.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            var label = labelGo.GetComponent<Text>();
            label.font = RanFont.Main;
            // The Thai text chosen above is passed through Tr.T for display.
            label.text = Tr.T(text);
            label.fontSize = 14;
            // Best fit keeps the caption inside the tag's width.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 9;
            label.resizeTextMaxSize = 14;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = learned ? Color.white : new Color(1f, 1f, 1f, 0.6f);
            label.raycastTarget = false;
        }

        /// The tier this character already holds.
        static int LearnedRank(RanSkillTable.Skill skill)
        {
            // A rank of 0 means the skill is not learned, as IsLearned relies on.
            return GameSession.SkillLevel(skill.MainId, skill.SubId);
        }

        static bool IsLearned(RanSkillTable.Skill skill)
        {
            return LearnedRank(skill) > 0;
        }

        void BuildRow(RanSkillTable.Skill skill)
        {
            var go = new GameObject(string.Format("Skill_{0}_{1}", skill.MainId, skill.SubId), typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            go.transform.SetParent(listContent, false);
            // Parity is read after SetParent. The first row sees childCount 1 and gets RowLight,
            // the second sees 2 and gets RowDark.
            go.GetComponent<Image>().color = listContent.childCount % 2 == 0 ? RowDark : RowLight;
            var rowLayout = go.GetComponent<LayoutElement>();
            // Equal minimum and preferred heights keep every row at exactly 84 inside the vertical
            // layout.
            rowLayout.preferredHeight = RowHeight;
            rowLayout.minHeight = RowHeight;
            var layout = go.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 6, 6);
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            // Icon. Unlearned skills still show their icon, dimmed.
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(RawImage), typeof(LayoutElement));
            iconGo.transform.SetParent(go.transform, false);
            var iconSize = iconGo.GetComponent<LayoutElement>();
            iconSize.preferredWidth = IconSize;
            iconSize.preferredHeight = IconSize;
            iconSize.minWidth = IconSize;
            iconSize.minHeight = IconSize;
            iconSize.flexibleWidth = 0f;
            iconSize.flexibleHeight = 0f;
            // The display rank adds promises to the learned rank. For example, learned 2 with 1
            // promised shows "-> 3" and checks the tier after 3.
            int rank = LearnedRank(skill);
            int promised = Promised(skill);
            int displayRank = rank + promised;
            var icon = iconGo.GetComponent<RawImage>();
            // Only learned icons receive raycasts, which matches the drag source being attached
            // only to learned, non-passive skills.
            icon.raycastTarget = rank > 0;
            var sprite = skill.Icon;
            if (sprite != null && sprite.texture != null)
            {
                icon.texture = sprite.texture;
                icon.color = rank > 0 ? Color.white : IconUnlearned;
                // The sprite's pixel rect becomes normalized UVs. A 64 x 64 sprite at (128, 0) in
                // a 512 x 256 texture gives (0.25, 0, 0.125, 0.25).
                var uv = sprite.textureRect;
                icon.uvRect = new Rect(
                    uv.x / sprite.texture.width, uv.y / sprite.texture.height,
                    uv.width / sprite.texture.width, uv.height / sprite.texture.height);
            }
            else
            {
                // A skill without an icon texture shows a plain dark square.
                icon.color = new Color(0.18f, 0.2f, 0.24f, 0.9f);
            }
            AttachKindTag((RectTransform)iconGo.transform, skill, rank > 0);
            // The drag and the slot button below test Role for "PASSIVE", while the kind tag above
            // uses Kind.
            if (rank > 0 && skill.Role != "PASSIVE")
                SkillDragSource.Attach(iconGo, skill);

            // Name + grade/rank lines; tapping the text opens the skill's detail window.
            var textGo = new GameObject("Text", typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup), typeof(Image), typeof(Button));
            textGo.transform.SetParent(go.transform, false);
            // A transparent raycast image lets a tap anywhere in the text column reach the Button.
            var textTap = textGo.GetComponent<Image>();
            textTap.color = Color.clear;
            textTap.raycastTarget = true;
            {
                // The handler captures this row's skill and display rank. Rows are rebuilt
                // whenever a promise changes, so the captured rank stays current.
                var tapped = skill;
                int tapRank = displayRank;
                textGo.GetComponent<Button>().onClick.AddListener(() => ShowDetail(tapped, tapRank));
            }
            var textLayout = textGo.GetComponent<LayoutElement>();
            textLayout.flexibleWidth = 1f;
            textLayout.preferredHeight = TextHeight;
            var textStack = textGo.GetComponent<VerticalLayoutGroup>();
            textStack.spacing = 2f;
            textStack.childAlignment = TextAnchor.MiddleLeft;
            textStack.childControlWidth = true;
            textStack.childControlHeight = true;
            textStack.childForceExpandWidth = true;
            textStack.childForceExpandHeight = false;
            // Passive skills carry the passive caption after their name.
            var name = RanDraggableWindow.Label(textGo.transform, "Name",
                skill.Name + (skill.Role == "PASSIVE" ? " " + SlotWord(1, "พาสซีฟ") : string.Empty),
                21, TextAnchor.LowerLeft, rank > 0 ? Color.white : TextUnlearned);
            name.gameObject.AddComponent<LayoutElement>().preferredHeight = 26f;
            // Grade and learned rank use SKILL_SLOT entries 0 and 3 as labels, with translated
            // fallbacks.
            string levelText = string.Format(
                "{0} {1}  ·  {2} {3}",
                SlotWord(0, "อันดับ"), skill.Grade, SlotWord(3, "ขั้นที่"), rank);
            // The promised target appears only when promises exist, in rich-text green.
            if (promised > 0)
                levelText += string.Format("  <color=#4CD94F>-> {0}</color>", displayRank);
            var level = RanDraggableWindow.Label(textGo.transform, "Need", levelText, 19, TextAnchor.UpperLeft, new Color(0.70f, 0.74f, 0.80f));
            level.supportRichText = true;
            level.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;

            // The next tier's cost, or the reason it cannot be learned yet, checked against
            // the points and money already promised.
            RanSkillTable.LearnStep needStep;
            // The next tier is checked from the display rank, against the points and money already
            // promised across all skills.
            var check = RanSkillLearn.CheckNext(skill, displayRank, PromisedPoints(), PromisedMoney(), out needStep);
            // Max shows no extra line, Ok shows the cost, and any other result shows a reason. The
            // level line shrinks from 24 to 20 so 26 + 20 + 20 plus two 2-unit gaps = 70 fits in
            // the 72-high column, whereas 74 would not.
            if (check != RanSkillLearn.Check.Ok && check != RanSkillLearn.Check.Max)
            {
                // The requirement text names what is still missing; otherwise the generic refusal.
                string reason = RanSkillLearn.RequirementText(skill, displayRank, PromisedPoints())
                    ?? RanSkillLearn.RefusalText((int)check);
                var why = RanDraggableWindow.Label(textGo.transform, "Why", reason, 17, TextAnchor.UpperLeft, Refused);
                why.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                level.GetComponent<LayoutElement>().preferredHeight = 20f;
            }
            else if (check == RanSkillLearn.Check.Ok)
            {
                // The step index equals the tier count already held or promised, the same indexing
                // PointsInvested uses. Money is a flat amount per tier.
                var step = skill.Learn?.StepFor(displayRank);
                var costs = new System.Collections.Generic.List<string>();
                if (step != null && step.Skp > 0) costs.Add(Tr.F("{0} แต้ม", step.Skp));
                if (skill.Learn != null && skill.Learn.Money > 0) costs.Add(Tr.F("{0:N0} เงิน", skill.Learn.Money));
                if (costs.Count > 0)
                {
                    var cost = RanDraggableWindow.Label(textGo.transform, "Cost",
                        Tr.F("ขั้นต่อไป: {0}", string.Join(" + ", costs)), 17, TextAnchor.UpperLeft,
                        new Color(0.55f, 0.60f, 0.68f));
                    cost.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                    level.GetComponent<LayoutElement>().preferredHeight = 20f;
                }
            }

            // Set-slot button — learned non-passive skills only.
            if (rank > 0 && skill.Role != "PASSIVE")
            {
                var slotGo = new GameObject("SetSlot", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
                slotGo.transform.SetParent(go.transform, false);
                var slotSize = slotGo.GetComponent<LayoutElement>();
                slotSize.preferredWidth = 112f;
                slotSize.minWidth = 112f;
                slotSize.preferredHeight = 60f;
                slotSize.minHeight = 60f;
                slotSize.flexibleWidth = 0f;
                var slotImage = slotGo.GetComponent<Image>();
                slotImage.color = new Color(0.14901961f, 0.54901963f, 0.4392157f, 1.000f);
                RanGlass.Round(slotImage, 14f);
                var slotText = RanDraggableWindow.Label(slotGo.transform, "Text", Tr.T("ตั้งสกิล"), 22, TextAnchor.MiddleCenter, Color.white);
                slotText.fontStyle = FontStyle.Bold;
                RanDraggableWindow.Stretch(slotText.rectTransform, 0f);
                var toSet = skill;
                slotGo.GetComponent<Button>().onClick.AddListener(() => RanSkillSlotPicker.Open(transform, toSet));
            }

            // Level stepper: promised tiers are sent as one batch on confirm.
            var steps = new GameObject("Steps", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            steps.transform.SetParent(go.transform, false);
            var steps_size = steps.GetComponent<LayoutElement>();
            steps_size.preferredWidth = 128f;
            steps_size.minWidth = 128f;
            steps_size.flexibleWidth = 0f;
            var steps_layout = steps.GetComponent<HorizontalLayoutGroup>();
            steps_layout.spacing = 8f;
            steps_layout.childAlignment = TextAnchor.MiddleCenter;
            steps_layout.childControlWidth = true;
            steps_layout.childControlHeight = true;
            steps_layout.childForceExpandWidth = true;
            steps_layout.childForceExpandHeight = false;
            // Minus is live only while this skill has promises, and plus only when the next tier
            // checks Ok. Raise itself does no check.
            StepButton(steps.transform, "Down", "-", promised > 0, () => Lower(skill));
            StepButton(steps.transform, "Up", "+", check == RanSkillLearn.Check.Ok, () => Raise(skill));
        }

        static string SlotWord(int index, string fallback)
        {
            // A missing game word falls back to the translated Thai default.
            return RanGameWord.GetOrNull("SKILL_SLOT", index) ?? Tr.T(fallback);
        }

        static void StepButton(Transform parent, string name, string glyph, bool live, Action onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var layout = go.GetComponent<LayoutElement>();
            layout.preferredHeight = 60f;
            layout.minHeight = 60f;
            layout.minWidth = 60f;
            var image = go.GetComponent<Image>();
            image.color = live
                ? new Color(0.42f, 0.45f, 0.5f, 0.95f)
                : new Color(0.22f, 0.23f, 0.26f, 0.75f);
            // A skinned button that is not live is overridden with a flat grey so it looks
            // disabled.
            if (RanHudSkin.SkinButton(image, false, 0.8f) && !live)
            {
                image.color = new Color(0.55f, 0.55f, 0.55f, 0.7f);
            }
            var text = RanDraggableWindow.Label(go.transform, "Text", glyph, 34, TextAnchor.MiddleCenter,
                live ? Color.white : new Color(0.45f, 0.45f, 0.48f));
            RanDraggableWindow.Stretch(text.rectTransform, 0f);
            var button = go.GetComponent<Button>();
            // Disabled buttons are non-interactable and get no listener at all.
            button.interactable = live;
            if (live) button.onClick.AddListener(() => onClick());
        }

        // ---- Skill-point promises ------------------------------------
        readonly UnityEngine.UI.Button[] tabButtons = new UnityEngine.UI.Button[TabCount];
        readonly UnityEngine.UI.Text[] tabLabels = new UnityEngine.UI.Text[TabCount];
        /// MainID<<16|SubID → promised tiers, sent on confirm.
        readonly System.Collections.Generic.Dictionary<int, int> pending =
            new System.Collections.Generic.Dictionary<int, int>();

        static int KeyOf(RanSkillTable.Skill skill)
        {
            // SubId is cut to its low 16 bits, so the sub id read back from a key is always
            // 0..65535.
            return (skill.MainId << 16) | (skill.SubId & 0xFFFF);
        }

        int Promised(RanSkillTable.Skill skill)
        {
            int n;
            // A skill with no entry has promised nothing, so the result is 0.
            return pending.TryGetValue(KeyOf(skill), out n) ? n : 0;
        }

        /// <summary>
        /// Each promise costs steps L to L + n - 1, where L is the learned level. For example,
        /// learned 2 with 2 promised and step costs 1 and 2 totals 3. Keys whose skill is missing
        /// or has no Learn data add nothing.
        /// </summary>
        int PromisedPoints()
        {
            int points = 0;
            foreach (var pair in pending)
            {
                var skill = RanSkillTable.Get(pair.Key >> 16, pair.Key & 0xFFFF);
                if (skill?.Learn == null) continue;
                int level = GameSession.SkillLevel(skill.MainId, skill.SubId);
                for (int i = 0; i < pair.Value; ++i)
                {
                    var step = skill.Learn.StepFor(level + i);
                    if (step != null) points += step.Skp;
                }
            }
            return points;
        }

        /// <summary>
        /// Money is charged as the skill's flat Money per promised tier, in long so large sums do
        /// not overflow int.
        /// </summary>
        long PromisedMoney()
        {
            long money = 0;
            foreach (var pair in pending)
            {
                var skill = RanSkillTable.Get(pair.Key >> 16, pair.Key & 0xFFFF);
                if (skill?.Learn != null) money += (long)skill.Learn.Money * pair.Value;
            }
            return money;
        }

        /// Skill points already and newly spent on one skill — every tier of the chain 1..current+promised.
        int PointsInvested(RanSkillTable.Skill skill)
        {
            if (skill?.Learn == null) return 0;
            int tiers = GameSession.SkillLevel(skill.MainId, skill.SubId) + Promised(skill);
            int points = 0;
            for (int i = 0; i < tiers; ++i)
            {
                var step = skill.Learn.StepFor(i);
                if (step != null) points += step.Skp;
            }
            return points;
        }

        void Raise(RanSkillTable.Skill skill)
        {
            int key = KeyOf(skill);
            // No limit is checked here. The plus button is only live when CheckNext returned Ok
            // for this skill.
            pending[key] = Promised(skill) + 1;
            Refresh();
        }

        void Lower(RanSkillTable.Skill skill)
        {
            int key = KeyOf(skill);
            int promised = Promised(skill);
            // Dropping the entry at 1 keeps pending free of zero counts, so pending.Count reflects
            // real promises.
            if (promised <= 1) pending.Remove(key);
            else pending[key] = promised - 1;
            Refresh();
        }

        void ResetPending()
        {
            // An empty reset skips the refresh entirely.
            if (pending.Count == 0) return;
            pending.Clear();
            Refresh();
        }

        /// Asks for confirmation, then sends the promised tiers as one skill-up request.
        void Confirm()
        {
            // Each promised tier becomes its own (main, sub) entry. For example, A +2 and B +1
            // give [A, A, B], and batch.Count is 3 in the message.
            if (pending.Count == 0) return;
            var batch = new System.Collections.Generic.List<(int, int)>();
            var lines = new System.Text.StringBuilder();
            foreach (var pair in pending)
            {
                int main = pair.Key >> 16, sub = pair.Key & 0xFFFF;
                for (int i = 0; i < pair.Value; ++i) batch.Add((main, sub));
                var skill = RanSkillTable.Get(main, sub);
                if (lines.Length > 0) lines.Append('\n');
                // A skill missing from the table is listed as "main/sub".
                lines.Append(skill != null ? skill.Name : $"{main}/{sub}").Append(" +").Append(pair.Value);
            }
            string message = Tr.F(
                "อัพสกิล {0} แต้ม\n{1}\nเมื่อยืนยันแล้วถอนคืนไม่ได้ ต้องการ"
                + "ยืนยันไหม?",
                batch.Count, lines);
            var hud = RanHudWindows.Instance;
            // Without the HUD there is no dialog, so the batch is sent and the promises cleared
            // right away.
            if (hud == null)
            {
                WorldNet.Instance?.SendSkillUpRequest(batch);
                pending.Clear();
                Refresh();
                return;
            }
            // Pending is cleared once the batch is sent, so it cannot be applied or sent twice.
            hud.ClubBattleAsk.ShowConfirm(message, () =>
            {
                WorldNet.Instance?.SendSkillUpRequest(batch);
                pending.Clear();
                Refresh();
            });
        }

        void OnSkillsChanged()
        {
            // A fresh learned set supersedes the promises, so nothing double-applies
            // on top of the refreshed skills.
            pending.Clear();
            // The promises are cleared even if the repaint is skipped.
            if (gameObject.activeSelf) Refresh();
        }

        /// Character progress or stats changed: repaint against the new values.
        void OnProgressChanged()
        {
            if (gameObject.activeSelf) Refresh();
        }

        /// <summary>
        /// Subscriptions follow the GameObject's active state, so a hidden window receives no
        /// session events and Toggle's refresh catches up on show.
        /// </summary>
        void OnEnable()
        {
            GameSession.SkillsChanged += OnSkillsChanged;
            GameSession.ProgressChanged += OnProgressChanged;
            GameSession.StatsChanged += OnProgressChanged;
            GameSession.CombatStatsChanged += OnProgressChanged;
        }

        void OnDisable()
        {
            GameSession.SkillsChanged -= OnSkillsChanged;
            GameSession.ProgressChanged -= OnProgressChanged;
            GameSession.StatsChanged -= OnProgressChanged;
            GameSession.CombatStatsChanged -= OnProgressChanged;
        }

        void ShowDetail(RanSkillTable.Skill skill, int rank)
        {
            if (panel == null) return;
            // The detail window opens on this window's parent, which may be the scaled host canvas
            // from Build.
            var canvas = panel.parent;
            // The detail window opens beside this one and is handed this window's Close.
            RanSkillDetailWindow.RanSkillWindowCloser = Close;
            RanSkillDetailWindow.Show(canvas, skill, rank);
        }

        // ---- small builder helpers -------------------------------------------------

        static Button SmallButton(Transform parent, string name, string label, Vector2 position, Vector2 size)
        {
            // Gives the default row colour, a centred 22-size white label and a rect from SetRect.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = RanDraggableWindow.RowColor;
            RanDraggableWindow.SetRect((RectTransform)go.transform, position, size);
            var text = RanDraggableWindow.Label(go.transform, "Text", label, 22, TextAnchor.MiddleCenter, Color.white);
            RanDraggableWindow.Stretch(text.rectTransform, 0f);
            return go.GetComponent<Button>();
        }

        // Kind tag colors — buff, debuff, passive.
        static readonly Color KindBuffFace = new Color(0.22f, 0.62f, 0.3f, 0.98f);
        static readonly Color KindDebuffFace = new Color(0.62f, 0.28f, 0.62f, 0.98f);
        static readonly Color KindPassiveFace = new Color(0.34f, 0.36f, 0.42f, 0.98f);

        /// <summary>
        /// This is the one window instance. Toggle builds it once and reuses it afterward.
        /// </summary>
        static RanSkillWindow instance;
        RectTransform panel;
        RectTransform listContent;
        Text pointsValue;
        int currentTab;
        /// <summary>
        /// The -1 start plus the null-cache test make the first PagesFor call always compute.
        /// </summary>
        static int pagesClass = -1;
        static int[] pagesCache;
        /// <summary>
        /// It starts null, so the first Refresh always builds rows.
        /// </summary>
        string lastRowSignature;
    }
}
