/*
 * Shows the latest School War or Club War result in a scrollable, tabbed window. Request sends the
 * kind byte to the server and opens the single shared window, showing a loading message unless the
 * same kind's tabs are already on screen; Handle passes the result message to Fill. Fill parses
 * the binary payload into tabs of styled rows, rewrites the header, rebuilds the tab buttons and
 * selects a tab. SelectTab redraws the list through DrawRows, which stacks rows from the top by
 * advancing nextY. Rows whose text holds tab characters are drawn as proportional table cells, and
 * other rows as wrapped lines.
 */
using System;
using System.Collections.Generic;

namespace RanUnityClient.UI.Hud
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using RanUnityClient.Network;

    /// <summary>ผลศึกล่าสุด (SchoolWar + ClubWar)</summary>
    public sealed class RanWarResultWindow : RanAtlasWindow
    {
        public const uint MsgReq = 9882;    // Send: kind (1 = SchoolWar, 2 = ClubWar)
        public const uint MsgResult = 9883;  // Recv: ผล + ชื่อแท็บ/คอลัมน์/ข้อความ

        public const byte KindSchoolWar = 1;
        public const byte KindClubWar = 2;

        /// <summary>
        /// Row style bytes as sent by the server: plain line, bold gold heading, dimmed line, and a
        /// column-title row for a table.
        /// </summary>
        private const byte RowNormal = 0;
        private const byte RowHead = 1;
        private const byte RowDim = 2;
        private const byte RowCols = 3;

        /// <summary>
        /// Lazily created by Ensure. The check there uses Unity's overloaded null test, so a
        /// destroyed window reads as null and gets rebuilt.
        /// </summary>
        private static RanWarResultWindow instance;

        private readonly List<RectTransform> tabButtons = new List<RectTransform>();
        private readonly List<GameObject> rows = new List<GameObject>();
        private readonly List<TabData> tabs = new List<TabData>();
        private Text head;
        private RectTransform tabStrip;
        private RectTransform listContent;
        private ScrollRect scroll;
        /// <summary>
        /// Index into tabs of the tab being drawn; kept across refreshes of the same kind when the
        /// tab count is unchanged.
        /// </summary>
        private int tabIndex;
        /// <summary>
        /// Kind whose data the window currently holds; Request compares against it to decide
        /// whether old data may stay visible while waiting.
        /// </summary>
        private byte shownKind;
        /// <summary>
        /// Running top offset, in scaled units, where the next list row is placed; reset by
        /// ClearRows and advanced by AddLine and AddCells.
        /// </summary>
        private float nextY;

        /// <summary>
        /// Set by Request and cleared by Fill; with IsOpen it decides whether an arriving result
        /// pops the window up.
        /// </summary>
        private bool awaiting;

        /// <summary>
        /// Read on every access, so each size below is chosen at the moment it is used.
        /// </summary>
        private static bool Pc { get { return RanPcSkillBar.UsesPcLayout; } }

        protected override string Title { get { return Tr.T("ผลศึกล่าสุด"); } }
        protected override Vector2 ClientSize
        {
            get { return new Vector2(Design.Width, Design.Height); }
        }
        protected override float HeightFraction { get { return Pc ? 0.82f : 0.94f; } }
        protected override bool IsDraggable { get { return Pc; } }

        /// <summary>
        /// Layout sizes, each with a PC value and a larger touch value; rectangles passed to Place
        /// here are laid out as left, top, width, height.
        /// </summary>
        private static class Design
        {
            public const float Pad = 12f;
            public static float Width { get { return Pc ? 640f : 780f; } }
            public static float Height { get { return Pc ? 500f : 580f; } }
            public static float HeadH { get { return Pc ? 50f : 64f; } }
            public static float TabH { get { return Pc ? 34f : 50f; } }
            public static float ButtonH { get { return Pc ? 36f : 54f; } }
            public static int Font { get { return Pc ? 14 : 19; } }
            public static float RowH { get { return Pc ? 26f : 36f; } }
        }

        /// <summary>
        /// The packet goes out before the window is checked, so the server is asked even if no
        /// canvas exists to show the answer.
        /// </summary>
        public static void Request(byte kind)
        {
            NetworkManager net = NetworkManager.Instance;
            if (net != null)
            {
                net.SendData(PacketHandler.CreatePacket(MsgReq, new byte[] { kind }));
            }

            RanWarResultWindow win = Ensure();
            if (win == null)
            {
                return;
            }

            // เปิดซ้ำชนิดเดิม: ให้ข้อมูลเดิมค้างไว้บนจอระหว่างรอ ไม่กะพริบสีเทากลับ
            bool sameKind = win.shownKind == kind && win.tabs.Count > 0;
            // Must be set before Fill runs so Fill's same-kind check sees the kind just asked for.
            win.shownKind = kind;
            win.awaiting = true;
            if (!sameKind)
            {
                // Changing kind wipes the old tabs, so Fill later finds a tab-count mismatch and
                // starts at the first tab.
                win.FillLoading(kind);
            }
            win.Show();
        }

        /// <summary>
        /// Returns true for every result message, even when parsing throws, so the caller treats it
        /// as handled; other message types return false untouched.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != MsgResult)
            {
                return false;
            }

            try
            {
                RanWarResultWindow win = Ensure();
                if (win != null)
                {
                    win.Fill(p);
                }
            }
            catch (Exception e)
            {
                // A malformed payload only logs a warning; any state Fill changed before the
                // exception stays as it is.
                Debug.LogWarning("[warresult] " + e.Message);
            }
            return true;
        }

        private static RanWarResultWindow Ensure()
        {
            if (instance != null)
            {
                return instance;
            }

            // Without a root canvas nothing is created and callers simply skip the window.
            Transform parent = FindCanvas();
            if (parent == null)
            {
                return null;
            }

            instance = Create<RanWarResultWindow>(parent);
            return instance;
        }

        /// <summary>
        /// Picks the root canvas with the highest sortingOrder so the window draws above other UI;
        /// on a tie the first one found wins, and null is returned when there is none.
        /// </summary>
        private static Transform FindCanvas()
        {
            Canvas best = null;
            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas c = canvases[i];
                if (c == null || !c.isRootCanvas)
                {
                    continue;
                }

                if (best == null || c.sortingOrder > best.sortingOrder)
                {
                    best = c;
                }
            }
            return best == null ? null : best.transform;
        }

        private static string KindName(byte kind)
        {
            // Any kind other than ClubWar, including unknown values, is named as School War.
            return kind == KindClubWar
                ? Tr.T("Club War (กิลวอร์)")
                : Tr.T("School War (ไฟฟ้า)");
        }

        // ----------------------------- content -----------------------------

        protected override void BuildContent()
        {
            // Full-size backing panel; it ignores raycasts so it does not swallow clicks meant for
            // the controls above it.
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            float innerW = Design.Width - Design.Pad * 2f;

            // Header at the top; Fill and FillLoading put a gold title and a second line of
            // details or status into it as rich text.
            head = TextAt(
                Body,
                "Head",
                new Vector4(Design.Pad, Design.Pad * 0.5f, innerW, Design.HeadH),
                string.Empty,
                TextAnchor.MiddleLeft,
                TextOn);
            head.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * Scale));
            // ผลออกมาหลายบรรทัด: ตัดขึ้นบรรทัดใหม่
            head.supportRichText = true;
            head.horizontalOverflow = HorizontalWrapMode.Wrap;
            head.verticalOverflow = VerticalWrapMode.Overflow;

            tabStrip = Place(
                Body,
                "Tabs",
                new Vector4(
                    Design.Pad,
                    Design.Pad * 0.5f + Design.HeadH + 4f,
                    innerW,
                    Design.TabH));

            // Stacks the list below header and tabs and leaves room for the close button. With the
            // PC sizes: 6 + 50 + 4 + 34 + 6 = 100 top, and 500 - 100 - 24 - 36 = 340 high.
            float viewTop = Design.Pad * 0.5f + Design.HeadH + 4f + Design.TabH + 6f;
            float viewHeight =
                Design.Height - viewTop - 24f - Design.ButtonH;
            RectTransform view = Place(
                Body,
                "List",
                new Vector4(Design.Pad, viewTop, innerW, viewHeight));
            // RectMask2D clips rows that scroll outside the viewport.
            view.gameObject.AddComponent<RectMask2D>();
            Image viewBack = view.gameObject.AddComponent<Image>();
            viewBack.color = new Color(0f, 0f, 0f, 0.18f);
            // The faint backdrop takes raycasts so a drag on empty list space still reaches the
            // ScrollRect; the row texts do not.
            viewBack.raycastTarget = true;

            // Content is stretched across the top with a top pivot, so only its height changes;
            // DrawRows and ClearRows set that height from nextY.
            GameObject contentObject = new GameObject(
                "Content",
                typeof(RectTransform));
            contentObject.transform.SetParent(view, false);
            listContent = contentObject.GetComponent<RectTransform>();
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;

            scroll = view.gameObject.AddComponent<ScrollRect>();
            view.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 28f;

            // The close button is centred at the bottom. With the PC sizes: x = (640 - 140) / 2 =
            // 250 and top = 500 - 12 - 36 = 452.
            float footW = Pc ? 140f : 200f;
            RectTransform closeButton = RanPartyWindowParts.RectButton(
                Place,
                Scale,
                (parent, name, rect, label) => TextAt(
                    parent,
                    name,
                    rect,
                    label,
                    TextAnchor.MiddleLeft),
                Body,
                "Close",
                new Vector4(
                    (Design.Width - footW) * 0.5f,
                    Design.Height - Design.Pad - Design.ButtonH,
                    footW,
                    Design.ButtonH),
                Tr.T("ปิด"),
                new Color(0.85f, 0.85f, 0.85f),
                Hide);
            Text closeLabel = closeButton
                .Find("Label")
                ?.GetComponent<Text>();
            if (closeLabel != null)
            {
                closeLabel.fontSize = Mathf.Max(
                    MinFont,
                    Mathf.RoundToInt(Design.Font * 0.9f * Scale));
            }
        }

        /// <summary>
        /// Destroys the previous buttons first, so it can be called on every refresh without
        /// stacking duplicates; with no tabs the strip stays empty.
        /// </summary>
        private void BuildTabs()
        {
            for (int i = 0; i < tabButtons.Count; i++)
            {
                if (tabButtons[i] != null)
                {
                    Destroy(tabButtons[i].gameObject);
                }
            }

            tabButtons.Clear();
            if (tabs.Count == 0)
            {
                return;
            }

            float innerW = Design.Width - Design.Pad * 2f;
            float gap = 4f;
            // Splits the strip evenly after the gaps. On PC innerW is 616, so three tabs give (616
            // - 8) / 3 ≈ 202.7 each.
            float width = (innerW - gap * (tabs.Count - 1)) / tabs.Count;
            for (int i = 0; i < tabs.Count; i++)
            {
                // A per-iteration copy, because the for-loop variable is shared by all closures
                // and every button would otherwise select the final value of i.
                int captured = i;
                RectTransform button = RanPartyWindowParts.RectButton(
                    Place,
                    Scale,
                    (parent, name, rect, label) => TextAt(
                        parent,
                        name,
                        rect,
                        label,
                        TextAnchor.MiddleLeft),
                    tabStrip,
                    "WarTab" + i,
                    new Vector4(i * (width + gap), 0f, width, Design.TabH),
                    Tr.T(tabs[i].Name),
                    TabTint,
                    () => SelectTab(captured));
                Text label = button.Find("Label")?.GetComponent<Text>();
                if (label != null)
                {
                    label.fontSize = Mathf.Max(
                        MinFont,
                        Mathf.RoundToInt((Pc ? 12f : 16f) * Scale));
                    label.horizontalOverflow = HorizontalWrapMode.Wrap;
                }

                tabButtons.Add(button);
            }
        }

        private void SelectTab(int i)
        {
            // Out-of-range indexes are clamped; with no tabs it becomes 0 and DrawRows then draws
            // nothing.
            tabIndex = Mathf.Clamp(i, 0, Math.Max(0, tabs.Count - 1));
            for (int k = 0; k < tabButtons.Count; k++)
            {
                RanPartyWindowParts.SetTabOn(tabButtons[k], k == tabIndex);
            }

            DrawRows();
        }

        /// <summary>
        /// Day names are chosen from DayOfWeek in the offset already applied to the value, not from
        /// the device's local time.
        /// </summary>
        private static string ThaiDay(DateTimeOffset t)
        {
            switch (t.DayOfWeek)
            {
                case DayOfWeek.Sunday: return Tr.T("อาทิตย์");
                case DayOfWeek.Monday: return Tr.T("จันทร์");
                case DayOfWeek.Tuesday: return Tr.T("อังคาร");
                case DayOfWeek.Wednesday: return Tr.T("พุธ");
                case DayOfWeek.Thursday: return Tr.T("พฤหัสบดี");
                case DayOfWeek.Friday: return Tr.T("ศุกร์");
                default: return Tr.T("เสาร์");
            }
        }

        /// <summary>รอผล: ล้างแท็บและแสดงข้อความ "กำลังโหลด"</summary>
        private void FillLoading(byte kind)
        {
            // Empties the tabs and rebuilds the strip so stale buttons from another kind
            // disappear.
            tabs.Clear();
            BuildTabs();
            head.text = "<color=#" + ColorUtility.ToHtmlStringRGB(Gold) + "><b>" +
                KindName(kind) +
                "</b></color>\n" + Tr.T("กำลังโหลดผลล่าสุด...");
            ClearRows();
        }

        /// <summary>
        /// Payload layout: kind byte, has-result byte, name string, start and end as 8-byte Unix
        /// seconds, a tab-count byte, then per tab a name string, a comma-separated widths string,
        /// a 2-byte row count and rows of style byte plus string.
        /// </summary>
        private void Fill(byte[] p)
        {
            // Two bytes are needed so the kind and has bytes can be read without checks.
            if (p == null || p.Length < 2)
            {
                return;
            }

            int o = 0;
            // Reads a 2-byte length and that many UTF-8 bytes, using BitConverter and so the
            // machine's byte order. Under 2 bytes left, it returns empty without moving. An
            // overlong length jumps o to the end, so later reads also come back empty.
            string Str()
            {
                if (o + 2 > p.Length)
                {
                    return string.Empty;
                }

                ushort len = BitConverter.ToUInt16(p, o);
                o += 2;
                if (o + len > p.Length)
                {
                    o = p.Length;
                    return string.Empty;
                }

                string s = System.Text.Encoding.UTF8.GetString(p, o, len);
                o += len;
                return s;
            }

            byte kind = p[o++];
            bool has = p[o++] != 0;
            string name = Str();
            // Short data yields 0, but o still advances by 8, so o can pass p.Length; every later
            // read compares o with the length first.
            long start = o + 8 <= p.Length ? BitConverter.ToInt64(p, o) : 0;
            o += 8;
            long end = o + 8 <= p.Length ? BitConverter.ToInt64(p, o) : 0;
            o += 8;
            int count = o < p.Length ? p[o++] : 0;

            List<TabData> fresh = new List<TabData>();
            for (int i = 0; i < count && o < p.Length; i++)
            {
                TabData tab = new TabData { Name = Str() };
                string widths = Str();
                if (widths.Length > 0)
                {
                    // Widths are fractions of the row width, such as 0.1,0.6,0.3. Entries that
                    // fail to parse stay 0, which gives that column no width.
                    string[] sw = widths.Split(',');
                    tab.Cols = new float[sw.Length];
                    for (int k = 0; k < sw.Length; k++)
                    {
                        float.TryParse(
                            sw[k],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out tab.Cols[k]);
                    }
                }

                int rowCount = o + 2 <= p.Length ? BitConverter.ToUInt16(p, o) : 0;
                o += 2;
                for (int r = 0; r < rowCount && o < p.Length; r++)
                {
                    byte style = p[o++];
                    tab.Rows.Add((style, Str()));
                }

                fresh.Add(tab);
            }

            // แท็บเดิม: ไม่ดึงกลับแท็บแรก
            bool sameTab = shownKind == kind && tabs.Count == fresh.Count;
            // An unrequested result for a closed window only updates its data; it pops up only
            // when awaited or already open.
            bool wasAwaiting = awaiting || IsOpen;
            awaiting = false;

            shownKind = kind;
            tabs.Clear();
            tabs.AddRange(fresh);
            string goldHex = "#" + ColorUtility.ToHtmlStringRGB(Gold);
            string dimHex = "#" + ColorUtility.ToHtmlStringRGB(TextDim);
            // No result yet: the header shows the kind and a waiting note, and the tabs and list
            // are emptied.
            if (!has)
            {
                head.text = "<color=" + goldHex + "><b>" + KindName(kind) + "</b></color>\n<color=" + dimHex + ">" +
                    Tr.T("ยังไม่มีผลศึก - จะแสดงหลังศึกรอบถัดไปจบ") + "</color>";
                BuildTabs();
                ClearRows();
                if (wasAwaiting)
                {
                    Show();
                }

                return;
            }

            // Times are shown at a fixed UTC+7 offset and the year in the Buddhist era. Start 0
            // gives Thursday 01/01/2513 at 07:00, since 1970 + 543 = 2513.
            TimeSpan tz = TimeSpan.FromHours(7);
            DateTimeOffset s = DateTimeOffset.FromUnixTimeSeconds(start).ToOffset(tz);
            DateTimeOffset e = DateTimeOffset.FromUnixTimeSeconds(end).ToOffset(tz);
            head.text = "<color=" + goldHex + "><b>" + Esc(name) + "</b></color>\n" +
                Tr.F("วัน{0}ที่ {1:dd/MM}/{2} · เวลา {3:HH:mm} - {4:HH:mm} น.",
                    ThaiDay(s), s, s.Year + 543, s, e) + "  <color=" + dimHex + ">" +
                Tr.T("(แสดงเฉพาะรอบล่าสุด)") + "</color>";
            BuildTabs();
            SelectTab(sameTab ? tabIndex : 0);
            if (wasAwaiting)
            {
                Show();
            }
        }

        /// <summary>
        /// Swapping angle brackets for look-alike marks stops a server-sent name from opening or
        /// closing rich-text tags in the header.
        /// </summary>
        private static string Esc(string s)
        {
            // กันแท็ก rich text ในชื่อ
            return (s ?? string.Empty).Replace("<", "‹").Replace(">", "›");
        }

        private void ClearRows()
        {
            foreach (GameObject r in rows)
            {
                if (r != null)
                {
                    Destroy(r);
                }
            }

            rows.Clear();
            // 6 * Scale is the top margin; the content is also scrolled back to the top.
            nextY = 6f * Scale;
            listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, nextY);
            listContent.anchoredPosition = Vector2.zero;
        }

        private void DrawRows()
        {
            ClearRows();
            if (tabIndex < 0 || tabIndex >= tabs.Count)
            {
                return;
            }

            TabData tab = tabs[tabIndex];
            // Counts consecutive table rows for striping; any plain line resets it, so each table
            // restarts its stripes.
            int band = 0;
            foreach ((byte style, string text) in tab.Rows)
            {
                // แถวที่คั่นด้วย TAB และมีคอลัมน์ประกาศไว้ = ตาราง
                if (tab.Cols.Length > 0 && (style == RowNormal || style == RowCols) &&
                    text.IndexOf('\t') >= 0)
                {
                    // A column-title row also advances band, so under a title row the first data
                    // row gets band 1 and is striped.
                    AddCells(tab.Cols, text, style, band++);
                    continue;
                }

                // Rows without tabs, or in a tab with no declared columns, fall back to a wrapped
                // line; tab characters become spaces there.
                AddLine(text, style);
                band = 0;
            }

            if (tab.Rows.Count == 0)
            {
                AddLine(Tr.T("ไม่มีข้อมูล"), RowDim);
            }

            // The final height adds a 6 * Scale bottom margin so the last row is not flush with
            // the edge when scrolled down.
            listContent.sizeDelta = new Vector2(
                listContent.sizeDelta.x,
                nextY + 6f * Scale);
            listContent.anchoredPosition = Vector2.zero;
        }

        private Text NewText(RectTransform parent, string name, int size, Color ink, TextAnchor anchor)
        {
            GameObject o = new GameObject(name, typeof(RectTransform), typeof(Text));
            o.transform.SetParent(parent, false);
            Text t = o.GetComponent<Text>();
            // Falls back to an OS Arial font when the game font is not loaded.
            t.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            t.color = ink;
            t.supportRichText = true;
            t.alignment = anchor;
            // ไม่รับ raycast ให้การลากไปถึง ScrollRect
            t.raycastTarget = false;
            return t;
        }

        private void AddLine(string text, byte style)
        {
            Color ink = style == RowHead ? Gold : style == RowDim ? TextDim : TextOn;
            Text t = NewText(
                listContent,
                "Line",
                style == RowHead ? Design.Font + 1 : Design.Font,
                ink,
                TextAnchor.UpperLeft);
            if (style == RowHead)
            {
                t.fontStyle = FontStyle.Bold;
            }
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;

            RectTransform tr = (RectTransform)t.transform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            float pad = 8f * Scale;
            string vis = text.Replace('\t', ' ');
            t.text = vis;
            // Wrap width is the list width minus 8 * Scale on each side, with 10 as a floor, so
            // the measured height matches the wrapped text.
            float innerW = Mathf.Max(10f, listContent.rect.width - pad * 2f);
            TextGenerationSettings gen = t.GetGenerationSettings(
                new Vector2(innerW, 0f));
            // The generator measures in pixels, so dividing by pixelsPerUnit gives layout units; 2
            // more are added as slack against clipping.
            float h = Mathf.Ceil(t.cachedTextGeneratorForLayout.GetPreferredHeight(
                    vis,
                    gen) / Mathf.Max(0.01f, t.pixelsPerUnit)) + 2f;
            // Headings after the first row get 8 * Scale extra space above them to separate
            // sections.
            float gap = style == RowHead && rows.Count > 0 ? 8f * Scale : 0f;
            tr.anchoredPosition = new Vector2(0f, -(nextY + gap));
            // With stretched anchors a negative width insets the text by pad on both sides; the
            // height is the measured text height.
            tr.sizeDelta = new Vector2(-pad * 2f, h);
            nextY += gap + h + 5f * Scale;
            rows.Add(t.gameObject);
        }

        /// <summary>แถวแบบตาราง: แบ่งช่องตามสัดส่วนคอลัมน์</summary>
        private void AddCells(float[] cols, string text, byte style, int band)
        {
            // Table rows have a fixed height, unlike wrapped lines, so a cell never wraps; Fit
            // shortens it instead.
            float rowH = Design.RowH * Scale;
            GameObject row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(listContent, false);
            RectTransform rr = (RectTransform)row.transform;
            rr.anchorMin = new Vector2(0f, 1f);
            rr.anchorMax = new Vector2(1f, 1f);
            rr.pivot = new Vector2(0.5f, 1f);
            rr.anchoredPosition = new Vector2(0f, -nextY);
            rr.sizeDelta = new Vector2(0f, rowH);
            // Only plain data rows on odd band numbers get the faint stripe; title rows never do.
            if (style == RowNormal && (band & 1) == 1)
            {
                Image stripe = row.AddComponent<Image>();
                stripe.color = RowAlt;
                stripe.raycastTarget = false;
            }

            // Extra tab-separated parts beyond the declared columns are dropped, and missing parts
            // leave those columns empty.
            string[] parts = text.Split('\t');
            // Column fractions apply to the list width minus 8 * Scale on each side. At width 616
            // and Scale 1, fractions 0.1, 0.6, 0.3 give cells 60, 360 and 180 wide, starting at x
            // 8, 68 and 428.
            float innerW = Mathf.Max(10f, listContent.rect.width - 16f * Scale);
            float pad = 8f * Scale;
            for (int c = 0; c < cols.Length && c < parts.Length; c++)
            {
                float width = innerW * cols[c];
                // The last declared column is right-aligned, as are its values.
                bool right = c == cols.Length - 1;
                // Title rows are dim, bold and 2 points smaller; in data rows the first and last
                // columns are gold and middle ones light.
                Color ink = style == RowCols
                    ? TextDim
                    : (c == 0 || right ? Gold : TextOn);
                Text t = NewText(
                    rr,
                    "C" + c,
                    style == RowCols ? Design.Font - 2 : Design.Font,
                    ink,
                    right ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
                if (style == RowCols)
                {
                    t.fontStyle = FontStyle.Bold;
                }

                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                RectTransform cr = (RectTransform)t.transform;
                cr.anchorMin = cr.anchorMax = new Vector2(0f, 0.5f);
                cr.pivot = new Vector2(0f, 0.5f);
                cr.anchoredPosition = new Vector2(pad, 0f);
                // 6 * Scale is trimmed off each cell as spacing before the next column.
                cr.sizeDelta = new Vector2(width - 6f * Scale, rowH);
                // ชื่อยาวตัดท้ายด้วย …
                t.text = Fit(t, parts[c], width - 6f * Scale);
                pad += width;
            }

            nextY += rowH + 2f * Scale;
            rows.Add(row);
        }

        /// <summary>
        /// Returns s unchanged if its unwrapped width fits. Otherwise it drops one character at a
        /// time and appends an ellipsis until that fits. The last resort is the first character
        /// plus an ellipsis, even if that still overflows.
        /// </summary>
        private static string Fit(Text t, string s, float width)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            // A zero-size area measures the text on one line, matching the Overflow wrap set on
            // cells.
            TextGenerationSettings gen = t.GetGenerationSettings(new Vector2(0f, 0f));
            float ppu = Mathf.Max(0.01f, t.pixelsPerUnit);
            if (t.cachedTextGeneratorForLayout.GetPreferredWidth(s, gen) / ppu <= width)
            {
                return s;
            }

            for (int len = s.Length - 1; len > 1; len--)
            {
                string cand = s.Substring(0, len) + "…";
                if (t.cachedTextGeneratorForLayout.GetPreferredWidth(cand, gen) / ppu <= width)
                {
                    return cand;
                }
            }
            return s.Substring(0, 1) + "…";
        }

        /// <summary>
        /// One result tab. Cols stays empty unless the server sends widths, and empty Cols makes
        /// every row a wrapped line.
        /// </summary>
        private sealed class TabData
        {
            public string Name = string.Empty;
            public float[] Cols = Array.Empty<float>();
            public readonly List<(byte style, string text)> Rows =
                new List<(byte, string)>();
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        /// <summary>
        /// Near-transparent white so striped rows only slightly lighten the backdrop.
        /// </summary>
        private static readonly Color RowAlt = new Color(1f, 1f, 1f, 0.045f);
        private static readonly Color TabTint = new Color(0.86f, 0.88f, 0.92f);
    }
}
