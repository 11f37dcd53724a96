/*
 * Builds a window that lists activities from the RanActivityClient cache under three filter tabs
 * (all, in progress, done), plus a fourth tab listing the titles the player has earned from
 * RanTitleClient. BuildContent creates the background, tab bar, points line, header and scrolling
 * list once. It then subscribes Redraw to RanActivityClient.Changed and
 * RanTitleClient.MyTitlesChanged, and OnDestroy removes those handlers. Redraw and RedrawTitles
 * fill a pool of reusable rows: they add rows only when more are needed and hide the rest.
 * ToggleFromMenu creates one shared window on the topmost root canvas when first used and requests
 * a fresh sync each time the window opens.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Activities window
    /// สมุดพก · รายการกิจกรรม ความคืบหน้า แต้ม และฉายาที่ได้รับ
    /// </summary>
    public sealed class RanActivityWindow : RanAtlasWindow
    {
        protected override string    Title      => Tr.T("สมุดพก");
        protected override Vector2   ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float     HeightFraction => 0.82f;

        /// <summary>
        /// One shared window. It is created on the first toggle and cleared in OnDestroy when it is
        /// this object, so a destroyed window is created again on the next toggle.
        /// </summary>
        private static RanActivityWindow instance;

        /// <summary>toggle (เมนูสมุดพก)
        /// </summary>
        public static void ToggleFromMenu()
        {
            // Without a canvas nothing is created or toggled.
            var canvas = FindCanvas(); if (canvas == null) return;
            if (instance == null) instance = Create<RanActivityWindow>(canvas);
            // Create can return null, so this checks again before using the instance.
            if (instance == null) return;
            instance.Toggle();
            // Only on opening: RequestSync asks for fresh data while Redraw shows the cached data
            // at once. Later updates arrive through the Changed event.
            if (instance.IsOpen)
            {
                RanUnityClient.World.RanActivityClient.RequestSync();
                instance.Redraw();
            }
        }

        /// <summary>
        /// Reuses the existing window's parent. Otherwise it picks the root canvas with the highest
        /// sortingOrder, and on a tie the first one found is kept because the test is strictly
        /// greater. Returns null when there is no root canvas.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            var canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (var c in canvases)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        private void OnDestroy()
        {
            // Removes the same handlers added at the end of BuildContent, so the static events
            // stop calling Redraw on a destroyed window.
            RanUnityClient.World.RanActivityClient.Changed -= Redraw;
            RanUnityClient.World.RanTitleClient.MyTitlesChanged -= Redraw;
            if (instance == this) instance = null;
        }

        // tab ที่แสดงอยู่ · คงค่าไว้ข้ามการเปิดหน้าต่าง
        private static int shownTab = 0;   // TabAll 0 · TabProgress 1 · TabDone 2 · TabTitles 3
        /// <summary>
        /// shownTab is static, so the chosen tab survives closing the window and also survives the
        /// window being destroyed and recreated.
        /// </summary>
        private const  int TabAll = 0, TabProgress = 1, TabDone = 2, TabTitles = 3;

        // ---- palette (window-scoped, not theme globals) ----------------
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color CardBack  = Ep1Theme.Panel;
        private static readonly Color RowBack   = Ep1Theme.Panel;
        /// <summary>
        /// RowDone also marks the title that is currently worn in the titles tab.
        /// </summary>
        private static readonly Color RowDone   = new Color(0.160f, 0.240f, 0.180f, 1f);
        private static readonly Color TabOn     = new Color(0.300f, 0.420f, 0.560f, 1f);
        private static readonly Color TabOff    = Ep1Theme.Panel;
        private static readonly Color TextOn    = Ep1Theme.Light;
        private static readonly Color TextDim   = Ep1Theme.Muted;
        private static readonly Color Gold      = Ep1Theme.Gold;
        private static readonly Color Green     = new Color(0.500f, 0.900f, 0.520f, 1f);

        // ขนาดและตำแหน่งในหน่วยออกแบบ
        private static class Design
        {
            public const float Width  = 640f;
            public const float Height = 350f;
            public const float Pad    = 10f;

            // แถบ tab 4 ปุ่ม
            public const float TabW    = 140f;
            public const float TabH    = 38f;
            public const float TabGap  = 6f;
            public const int   TabCount = 4;

            // แถว Points + Header
            public const float PointsY = 52f;
            public const float PointsH = 22f;
            public const float HeadY   = 76f;
            public const float HeadH   = 20f;

            // แถวรายการ
            public const float RowH     = 46f;
            public const float ColTitle = 10f;
            public const float ColTitleW = 300f;
            public const float ColProg  = 320f;
            public const float ColProgW = 150f;
            public const float ColPay   = 476f;
        }

        protected override void BuildContent()
        {
            // พื้น
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var bImage = back.gameObject.AddComponent<Image>();
            bImage.color = PanelBack; bImage.raycastTarget = false;

            // แถบ tab 4 ปุ่ม จัดกึ่งกลาง
            string[] tabNames = { Tr.T("ทั้งหมด"), Tr.T("กำลังทำ"), Tr.T("สำเร็จแล้ว"), Tr.T("ฉายา") };
            // Centres the four tabs: (640 - 4*140 - 3*6) * 0.5 = 31, so the tabs start at x 31,
            // 177, 323 and 469, and the last one ends at 609.
            float tx = (Design.Width - Design.TabCount * Design.TabW - (Design.TabCount - 1) * Design.TabGap) * 0.5f;
            for (int i = 0; i < Design.TabCount; i++)
            {
                var tab = Place(Body, "Tab" + i, new Vector4(tx, 8f, Design.TabW, Design.TabH));
                var face = tab.gameObject.AddComponent<Image>();
                // This sets the starting colour only. Redraw repaints every tab from tabFaces
                // whenever the tab changes.
                face.color = (i == shownTab) ? TabOn : TabOff; face.raycastTarget = true;
                tabFaces[i] = face;

                var label = TextAt(tab, "L", new Vector4(0f, 0f, Design.TabW, Design.TabH),
                                   tabNames[i], TextAnchor.MiddleCenter, TextOn);
                // Font size follows Scale but never drops below MinFont. The same pattern is used
                // for every text in this window.
                label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale)); label.fontStyle = FontStyle.Bold;

                var btn = tab.gameObject.AddComponent<RanHudButton>();
                btn.Id = "act_tab" + i; btn.Init(face, null, label);
                // Copies the loop index so that each handler keeps its own tab number instead of
                // the shared loop variable, which would be 4 by the time any handler runs.
                int captured = i;
                btn.Released += () => { shownTab = captured; Redraw(); };

                tx += Design.TabW + Design.TabGap;
            }

            // แถว Points + Header
            pointsText = TextAt(Body, "Points", new Vector4(Design.Pad, Design.PointsY,
                                                            Design.Width - 2 * Design.Pad, Design.PointsH),
                                string.Empty, TextAnchor.MiddleCenter, Gold);
            pointsText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));

            headText = TextAt(Body, "Head", new Vector4(Design.Pad, Design.HeadY,
                                                        Design.Width - 2 * Design.Pad, Design.HeadH),
                              string.Empty, TextAnchor.MiddleLeft, TextDim);
            headText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            // รายการแบบเลื่อนได้
            float listTop = Design.HeadY + Design.HeadH + 4f;
            var card = Place(Body, "List", new Vector4(Design.Pad, listTop,
                                                       Design.Width - 2 * Design.Pad, Design.Height - listTop - Design.Pad));
            var cardImage = card.gameObject.AddComponent<Image>();
            cardImage.color = CardBack; cardImage.raycastTarget = true;
            // RectMask2D clips rows that scroll outside the card.
            card.gameObject.AddComponent<RectMask2D>();

            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(card, false);
            listContent = contentGo.GetComponent<RectTransform>();
            // Content is stretched across the top with its pivot on the top edge, so it grows
            // downward. The ContentSizeFitter below sets its height to the rows' preferred total,
            // which gives the ScrollRect its scroll range.
            listContent.anchorMin = new Vector2(0f, 1f); listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);   listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;
            var vlg = contentGo.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 2f * Scale; vlg.padding = new RectOffset(3, 3, 3, 3);
            vlg.childControlWidth = true; vlg.childForceExpandWidth = true;
            // The layout controls height without forcing expansion, so each row takes its
            // LayoutElement preferredHeight.
            vlg.childControlHeight = true; vlg.childForceExpandHeight = false;
            var csf = contentGo.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = card.gameObject.AddComponent<ScrollRect>();
            card.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent; scroll.viewport = card;
            scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 30f;

            RanUnityClient.World.RanActivityClient.Changed += Redraw;
            RanUnityClient.World.RanTitleClient.MyTitlesChanged += Redraw;
            // Draws once straight away so the window is filled before any event arrives.
            Redraw();
        }

        /// <summary>แถวรายการที่สร้างไว้แล้วใช้ซ้ำ</summary>
        private sealed class RowUi
        {
            public RectTransform Root;
            public Image Back;
            public Text  Title, Desc, Progress, Pay;
            // -2 ไม่ใช่แถวฉายา · -1 ไม่สวมฉายา · >=0 index ในรายการฉายาที่ได้รับ
            public int   TitleIndex = -2;
        }

        /// <summary>
        /// Pool of rows, created on demand and never destroyed. The activity tabs and the titles
        /// tab share it, and each redraw resets every field it uses.
        /// </summary>
        private readonly List<RowUi> ui = new List<RowUi>();
        private readonly Image[] tabFaces = new Image[4];
        private RectTransform listContent;
        private Text pointsText, headText;
        // กิจกรรมที่แสดงใน tab ปัจจุบัน
        private readonly List<RanUnityClient.World.RanActivityClient.Definition> shown
            = new List<RanUnityClient.World.RanActivityClient.Definition>();

        /// <summary>
        /// Builds one row with a preferred height of RowH * Scale. Its click handler reads
        /// row.TitleIndex when it is released, so the same row object does nothing in the activity
        /// tabs (-2) and sends a title selection in the titles tab (-1 or a list index).
        /// </summary>
        private RowUi BuildRow()
        {
            var go = new GameObject("R", typeof(RectTransform));
            go.transform.SetParent(listContent, false);
            var rt = go.GetComponent<RectTransform>();
            var le = go.AddComponent<LayoutElement>(); le.preferredHeight = Design.RowH * Scale;

            var row = new RowUi { Root = rt };
            row.Back = go.AddComponent<Image>(); row.Back.color = RowBack; row.Back.raycastTarget = true;
            var hbtn = go.AddComponent<RanHudButton>();
            hbtn.Id = "act_row"; hbtn.Init(row.Back, null, null);
            hbtn.Released += () => { if (row.TitleIndex >= -1) RanUnityClient.World.RanTitleClient.SendSelect(row.TitleIndex); };

            row.Title = TextAt(rt, "T", new Vector4(Design.ColTitle, 3f, Design.ColTitleW, 22f), "", TextAnchor.MiddleLeft, TextOn);
            row.Title.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale)); row.Title.fontStyle = FontStyle.Bold;
            // The description sits on the second line (y 24) and is wider than the title column,
            // so it runs under the progress column.
            row.Desc = TextAt(rt, "D", new Vector4(Design.ColTitle, 24f, 440f, 18f), "", TextAnchor.MiddleLeft, TextDim);
            row.Desc.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            row.Progress = TextAt(rt, "P", new Vector4(Design.ColProg, 3f, Design.ColProgW, 22f), "", TextAnchor.MiddleRight, Green);
            row.Progress.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            row.Pay = TextAt(rt, "Y", new Vector4(Design.ColPay, 3f, 140f, 22f), "", TextAnchor.MiddleRight, Gold);
            row.Pay.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            return row;
        }

        /// <summary>
        /// วาดรายการของ tab ปัจจุบันจากข้อมูลใน cache
        /// </summary>
        private void Redraw()
        {
            // headText is null until BuildContent has run. This guards calls that come from events
            // or from ToggleFromMenu before the content exists.
            if (headText == null) return;

            for (int i = 0; i < tabFaces.Length; i++)
                if (tabFaces[i] != null)
                    tabFaces[i].color = (i == shownTab) ? TabOn : TabOff;

            // Shows points for the three levels 0, 1 and 2, using thousands separators.
            pointsText.text = Tr.F("แต้ม  ต้น {0:N0}   กลาง {1:N0}   สูง {2:N0}",
                RanUnityClient.World.RanActivityClient.PointsOf(0),
                RanUnityClient.World.RanActivityClient.PointsOf(1),
                RanUnityClient.World.RanActivityClient.PointsOf(2));

            if (shownTab == TabTitles)
            {
                RedrawTitles();
                return;
            }

            // The filter is rebuilt from the full cache each time. It counts a record as done only
            // when Status is 1 and skips records with Status 3. A missing progress record or any
            // other status counts as not done, so that activity appears under All and In progress.
            shown.Clear();
            foreach (var def in RanUnityClient.World.RanActivityClient.All)
            {
                var pg = RanUnityClient.World.RanActivityClient.ProgressOf(def.Id);
                bool done = pg != null && pg.Status == 1;
                bool forgotten = pg != null && pg.Status == 3;   // Forgotten ซ่อน
                if (forgotten) continue;
                if (shownTab == TabProgress && done) continue;
                if (shownTab == TabDone && !done) continue;
                shown.Add(def);
                // At most 300 activities are listed.
                if (shown.Count >= 300) break;
            }

            headText.text = Tr.F("ชื่อ · เงื่อนไข · ความคืบหน้า · แต้ม   (แสดง {0} รายการ)", shown.Count);

            while (ui.Count < shown.Count) ui.Add(BuildRow());
            for (int i = 0; i < ui.Count; i++)
            {
                var row = ui[i];
                // Rows beyond the current count are hidden, not destroyed, so they can be reused
                // later.
                if (i >= shown.Count) { row.Root.gameObject.SetActive(false); continue; }

                var def = shown[i];
                var pg = RanUnityClient.World.RanActivityClient.ProgressOf(def.Id);
                bool done = pg != null && pg.Status == 1;
                row.Root.gameObject.SetActive(true);
                // -2 makes a tap on an activity row do nothing.
                row.TitleIndex = -2;

                // With no title text, the label falls back to Kind followed by Mid/Sid.
                row.Title.text    = def.Title.Length > 0 ? RanUnityClient.World.RanGameText.Get(def.Title) : string.Format("{0} {1}/{2}", def.Kind, def.Mid, def.Sid);
                row.Desc.text  = def.Desc.Length > 0 ? RanUnityClient.World.RanGameText.Get(def.Desc) : string.Empty;
                // A missing progress record shows as 0, for example "0 / 5".
                int value = pg != null ? pg.Value : 0;
                row.Progress.text  = done ? Tr.T("สำเร็จ") : string.Format("{0} / {1}", value, def.Required);
                row.Progress.color = done ? Green : TextDim;
                row.Pay.text       = string.Format("+{0}", def.RewardPoint);
                row.Back.color     = done ? RowDone : RowBack;
            }
        }

        /// <summary>
        /// Row 0 is the "no title" choice with TitleIndex -1, and row i shows titles[i-1]. For
        /// example, 3 earned titles give 4 rows. When SelectedIndex is below 0, row 0 is
        /// highlighted; otherwise row SelectedIndex + 1 is.
        /// </summary>
        private void RedrawTitles()
        {
            IReadOnlyList<RanUnityClient.World.RanTitleClient.Title> titles = RanUnityClient.World.RanTitleClient.Mine;
            int selected = RanUnityClient.World.RanTitleClient.SelectedIndex;
            string[] classNames = { Tr.T("ต้น"), Tr.T("กลาง"), Tr.T("สูง") };
            headText.text = Tr.F("ฉายาที่ได้รับ {0} รายการ · แตะเพื่อสวมใส่", titles.Count);
            int rowCount = titles.Count + 1;
            while (ui.Count < rowCount) ui.Add(BuildRow());
            for (int i = 0; i < ui.Count; i++)
            {
                RowUi row = ui[i];
                if (i >= rowCount) { row.Root.gameObject.SetActive(false); continue; }
                row.Root.gameObject.SetActive(true);
                if (i == 0)
                {
                    row.TitleIndex = -1;
                    row.Title.text = Tr.T("ไม่ใช้ฉายา");
                    row.Desc.text = string.Empty;
                    row.Progress.text = selected < 0 ? Tr.T("ใช้อยู่") : string.Empty;
                    row.Progress.color = Green;
                    row.Pay.text = string.Empty;
                    row.Back.color = selected < 0 ? RowDone : RowBack;
                    continue;
                }
                int titleIndex = i - 1;
                RanUnityClient.World.RanTitleClient.Title title = titles[titleIndex];
                bool selectedTitle = titleIndex == selected;
                row.TitleIndex = titleIndex;
                row.Title.text = RanUnityClient.World.RanTitleClient.TextOf(title.Id);
                // Class 0, 1 and 2 map to the three level names. Any other value leaves the
                // description blank.
                row.Desc.text = title.Class >= 0 && title.Class < classNames.Length ? Tr.F("ระดับ{0}", classNames[title.Class]) : string.Empty;
                row.Progress.text = selectedTitle ? Tr.T("ใช้อยู่") : string.Empty;
                row.Progress.color = Green;
                row.Pay.text = string.Empty;
                row.Back.color = selectedTitle ? RowDone : RowBack;
            }
        }
    }
}
