/*
 * Builds a menu bar that slides down from the top edge of the canvas and shows a grid of icon
 * cells. Each cell hides the menu and then runs the open action of its entry. The static Toggle
 * keeps one instance and reopens it through Show whenever it is closed or still sliding shut. Show
 * stretches the chrome frame across the full width once and starts the Slide coroutine, while Hide
 * slides the bar upward and calls the base Hide only from FinishHide when that slide ends.
 * BuildContent places every entry in a fixed slot, and ApplyFeatureSwitches then packs the entries
 * that are still visible into the earliest slots, which it redoes whenever Ep7FeatureState.Changed
 * fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // เมนูหลัก — แถบเลื่อนลงจากขอบบน แสดงไอคอนทางลัดไปยังหน้าต่างต่าง ๆ เป็นตาราง
    public sealed class RanMenuWindow : RanAtlasWindow
    {
        /// <summary>
        /// Created on the first Toggle call and reused after that. A destroyed Unity object
        /// compares equal to null, so a new menu is created in that case.
        /// </summary>
        private static RanMenuWindow instance;   // โหมด singleton (Toggle จาก MenuBar)

        // ใช้เปิดหน้าต่างย่อยจากแต่ละช่อง
        private RanHudWindows windows;

        // badge "จำนวนเมลยังไม่อ่าน"
        private Text mailBadge;

        /// <summary>
        /// Set by the first Show that finds a frame. Until then the frame is not anchored to the
        /// top edge, so Hide closes at once instead of animating.
        /// </summary>
        private bool barReady;    // จัดแถบเต็มความกว้างแล้วหรือยัง (แยกจาก IsOpen — ดู Show)
        /// <summary>
        /// True while the upward slide from Hide is running. IsOpen still reads true during that
        /// time, so Toggle and Show check this flag to tell a closing menu apart from an open one.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Stopped before any new slide starts, so two coroutines never write the frame position at
        /// the same time. The coroutine clears it itself when it ends.
        /// </summary>
        private Coroutine slide;  // แอนิเมชันเลื่อนที่กำลังทำงาน

        /// <summary>
        /// Matches Entries by index: cells[i] belongs to Entries[i]. ApplyFeatureSwitches depends
        /// on this when it looks up whether a cell is visible.
        /// </summary>
        private readonly List<RectTransform> cells = new List<RectTransform>();
        // ช่องเดิมตอนสร้าง — entry ที่มองเห็นถูกเลื่อนเข้าช่องเหล่านี้ตามลำดับ
        private readonly List<(Vector2 min, Vector2 max, Vector2 pos, Vector2 size)> slots
            = new List<(Vector2, Vector2, Vector2, Vector2)>();

        /// <summary>เปิด/ปิดเมนู (singleton) — windows ใช้เปิดหน้าต่างย่อยจากแต่ละช่อง</summary>
        public static void Toggle(Transform canvas, RanHudWindows windows)
        {
            if (instance == null)
            {
                instance = RanAtlasWindow.Create<RanMenuWindow>(canvas);
            }
            // Replaced on every call so entry actions use the latest windows object. Cells skip
            // their action when this is null.
            instance.windows = windows;
            // A menu that is sliding shut still reports IsOpen. It goes through Show, which
            // reverses the slide from its current position, instead of being toggled shut again.
            if (instance.closing || !instance.IsOpen)
            {
                instance.Show();
            }
            else
            {
                instance.Toggle();
            }
            // Badges are refreshed only when this call leaves the menu open and not sliding shut.
            if (instance.IsOpen && !instance.closing)
            {
                instance.RefreshBadges();
            }
        }

        // หนึ่งช่องในเมนู
        private struct Entry
        {
            /// <summary>
            /// Used for the cell object name, the button id, icon lookup, caption overrides and the
            /// FeatureKeys table.
            /// </summary>
            public string Id;
            public string Caption;
            /// <summary>
            /// Runs after Hide has already started. It receives the menu so it can reach windows or
            /// transform.parent.
            /// </summary>
            public Action<RanMenuWindow> Open;
        }

        /// <summary>
        /// Layout estimate used by ClientSize. The 16 in Width and Height is two 8-unit pads, and
        /// each column costs CellW plus one Gap.
        /// </summary>
        private static class Design
        {
            public const float BarWidthFraction = 0.97f;

            /// <summary>
            /// Slide divides unscaled frame time by this value, so the animation still plays while
            /// Time.timeScale is zero.
            /// </summary>
            public const float SlideSeconds = 0.18f;

            public const float Pad = 8f;
            public const float CellW = 150f;
            public const float CellH = 132f;
            public const float Gap = 4f;
            public const float IconSize = 96f;

            /// <summary>
            /// When the canvas has no width yet, it returns 6 columns for a portrait screen and 11
            /// for a landscape one.
            /// </summary>
            public static int ColsFor(float canvasWidth, int entries)
            {
                // ยังไม่มีขนาด canvas — เดาจากการวางจอ
                if (canvasWidth < 1f) return Screen.width < Screen.height ? 6 : 11;
                // One Gap is added back because n cells need only n-1 gaps. For example, a canvas
                // 1920 wide gives 1862.4 - 32 + 4 = 1834.4, and 1834.4 / 154 floors to 11 columns.
                float inner = canvasWidth * BarWidthFraction - 16f - 16f + 4f; // +Gap บวกกลับ
                // The upper bound is the entry count but never less than 4, and the lower bound is
                // 4, so a narrow canvas still gets 4 columns.
                return Mathf.Clamp(Mathf.FloorToInt(inner / (CellW + 4f)), 4, Mathf.Max(4, entries));
            }

            /// <summary>
            /// For example, 11 columns give 16 + 1650 + 40 = 1706.
            /// </summary>
            public static float Width(int cols)
                => 16f + cols * CellW + (cols - 1) * Gap;

            /// <summary>
            /// For example, 26 entries in 11 columns make 3 rows, which give 16 + 396 + 8 = 420.
            /// </summary>
            public static float Height(int rows)
                => 16f + rows * CellH + (rows - 1) * Gap;
        }

        // ลำดับช่องในเมนู
        private static readonly Entry[] Entries =
        {
            new Entry { Id = "skills",   Caption = "สกิล",       Open = w => w.windows.ToggleSkills() },
            new Entry { Id = "party",    Caption = "ปาร์ตี้",     Open = w => w.windows.ToggleParty() },
            new Entry { Id = "vehicle",  Caption = "สัตว์ขี่",   Open = w => w.windows.ToggleVehicle() },
            new Entry { Id = "pet",      Caption = "สัตว์เลี้ยง", Open = w => w.windows.TogglePet() },
            new Entry { Id = "friend",   Caption = "เพื่อน",      Open = w => w.windows.ToggleFriend() },
            new Entry { Id = "club",     Caption = "สโมสร",      Open = w => w.windows.ToggleClub() },
            new Entry { Id = "emote",    Caption = "อีโมท",       Open = w => w.windows.ToggleEmote() },
            new Entry { Id = "status",   Caption = "สถานะ",        Open = w => w.windows.ToggleStatus() },
            new Entry { Id = "quest",    Caption = "เควส",        Open = w => w.windows.ToggleQuest() },
            new Entry { Id = "stall",    Caption = "เปิดร้าน",    Open = w => w.windows.StallSetup.Toggle() },
            new Entry { Id = "options",  Caption = "ตั้งค่า",       Open = w => RanOptionWindow.Toggle(w.transform.parent) },
            new Entry { Id = "attendance",  Caption = "เช็คชื่อ",      Open = w => Ep1AttendanceWindow.ToggleFromMenu() },
            new Entry { Id = "battlepass",  Caption = "แบทเทิลพาส",   Open = w => Ep1BattlePassWindow.ToggleFromMenu() },
            new Entry { Id = "product",     Caption = "ผลิตไอเทม",    Open = w => RanProductWindow.ToggleFromMenu() },
            new Entry { Id = "ranking",     Caption = "อันดับ",          Open = w => Ep1RankingWindow.ToggleFromMenu() },
            new Entry { Id = "activity",    Caption = "กิจกรรม/ฉายา", Open = w => Ep1ActivityWindow.ToggleFromMenu() },
            new Entry { Id = "itembank",    Caption = "ธนาคารไอเทม",  Open = w => Ep1ItemBankWindow.ToggleFromMenu() },
            new Entry { Id = "pvp",         Caption = "ศึก PvP",        Open = w => Ep1WarWindow.ToggleFromMenu() },
            new Entry { Id = "mall",        Caption = "ไอเทมช็อป",    Open = w => RanItemMallWindow.ToggleFromMenu() },
            new Entry { Id = "news",        Caption = "ข่าวสาร",       Open = w => Ep1NewsWindow.ToggleFromMenu() },
            new Entry { Id = "help",        Caption = "ช่วยเหลือ",    Open = w => Ep1HelpWindow.Open() },
            new Entry { Id = "lock",        Caption = "ล็อกส่วนตัว",  Open = w => Ep7PersonalLockWindow.OpenInfo(null) },
            new Entry { Id = "codex",       Caption = "โคเด็กซ์",       Open = w => Ep7CodexWindow.Toggle() },
            new Entry { Id = "record",     Caption = "สมุดนักเรียน",  Open = w => Ep7StudentRecordWindow.Toggle() },
            new Entry { Id = "event",       Caption = "กิจกรรม",       Open = w => RanEventWindow.ToggleFromMenu() },
            new Entry { Id = "boss",        Caption = "บอส",           Open = w => RanBossInfoWindow.ToggleFromMenu() },
        };

        /// <summary>
        /// Shared by ClientSize, BuildContent and Rows. ClientSize sets it from the canvas width
        /// and BuildContent overwrites it from the aspect ratio, so Rows always follows whichever
        /// ran last.
        /// </summary>
        private int cols = 6;
        /// <summary>
        /// Design defaults. BuildContent replaces them with sizes measured from the real client
        /// area before any cell is built.
        /// </summary>
        private float cellW = Design.CellW, cellH = Design.CellH, iconSize = Design.IconSize;

        private float captionH = 26f;

        protected override string Title => Tr.T("เมนู");

        // ขนาดเนื้อหาตามจำนวนคอลัมน์ที่พอดีกับความกว้าง canvas
        protected override UnityEngine.Vector2 ClientSize
        {
            // Reading this property also stores cols as a side effect. The width used is 0 when
            // the parent is not a RectTransform, which falls back to the orientation guess in
            // ColsFor.
            get
            {
                var p = transform.parent as RectTransform;
                cols = Design.ColsFor(p != null ? p.rect.width : 0f, Entries.Length);
                return new UnityEngine.Vector2(Design.Width(cols), Design.Height(Rows));
            }
        }

        protected override float HeightFraction => 0.60f;

        protected override float MaxScreenFraction => 0.97f;

        /// <summary>
        /// The bar is pinned to the top edge by Show, so dragging is turned off.
        /// </summary>
        protected override bool IsDraggable => false;

        protected override float FillScale => 1f;

        protected override float FillWidthFraction => 1f;

        protected override float FillHeightFraction => 0.92f;

        protected override float FillMaxAspect => 10f;

        /// <summary>
        /// Ceiling division. For example, 26 entries in 6 columns give (26 + 5) / 6 = 5 rows. cols
        /// never drops below 4, so this never divides by zero.
        /// </summary>
        private int Rows => (Entries.Length + cols - 1) / cols;

        // ---------- toggle ----------

        private static int ColsForAspect(float aspect)
            => aspect >= 2.0f ? 8 : (aspect >= 1.6f ? 7 : 6);

        /// <summary>
        /// The closing and closed states are read before base.Show can change IsOpen, because they
        /// decide whether a slide plays.
        /// </summary>
        public override void Show()
        {
            bool wasClosing = closing;
            bool wasClosed = !IsOpen;
            closing = false;
            base.Show();

            var f = ChromeFrame;
            // With no frame there is nothing to anchor or animate.
            if (f == null) return;

            // Done only once. The anchors stretch across the top edge with the pivot on top, so an
            // x size of 0 means the full parent width and y moves the bar relative to the top.
            if (!barReady)
            {
                barReady = true;
                float h = f.sizeDelta.y;
                f.anchorMin = new Vector2(0f, 1f);
                f.anchorMax = new Vector2(1f, 1f);
                f.pivot = new Vector2(0.5f, 1f);
                f.sizeDelta = new Vector2(0f, h); // เต็มความกว้าง สูงเท่าเดิม
                f.anchoredPosition = Vector2.zero;
            }

            if (!wasClosed && !wasClosing) return; // เปิดค้างอยู่แล้ว — ไม่เล่น

            if (slide != null) StopCoroutine(slide);
            // A fully closed bar starts one frame height plus 4 above its resting place. A bar
            // caught mid-close keeps its current y, so reopening reverses from that point.
            if (wasClosed) f.anchoredPosition = new Vector2(0f, f.rect.height + 4f); // เริ่มจากเหนือขอบบน
            slide = StartCoroutine(Slide(f, 0f, false));
        }

        /// <summary>
        /// Closes at once when no animation can run: the bar was never laid out, there is no frame,
        /// it is already closed, or it is inactive so no coroutine can start. Otherwise it slides
        /// up and leaves base.Hide to FinishHide.
        /// </summary>
        public override void Hide()
        {
            var f = ChromeFrame;
            if (!barReady || f == null || !IsOpen || !isActiveAndEnabled)
            {
                if (slide != null) StopCoroutine(slide);
                slide = null;
                closing = false;
                base.Hide();
                return;
            }
            // Later Hide calls during a close are ignored, so the slide is not restarted.
            if (closing) return;
            closing = true;
            if (slide != null) StopCoroutine(slide);
            // Targets the same offset that Show starts from, so closing and opening travel the
            // same distance.
            slide = StartCoroutine(Slide(f, f.rect.height + 4f, true));
        }

        /// <summary>
        /// Moves anchoredPosition.y from its current value to toY with a cubic ease-out, then snaps
        /// exactly to toY. The loop stops early if the frame is destroyed.
        /// </summary>
        private IEnumerator Slide(RectTransform f, float toY, bool hideAtEnd)
        {
            float fromY = f.anchoredPosition.y;
            float t = 0f;
            while (t < 1f && f != null)
            {
                t += Time.unscaledDeltaTime / Design.SlideSeconds;
                float u = Mathf.Clamp01(t);
                // For example, at u = 0.5 eased is 1 - 0.125 = 0.875, so most of the distance is
                // covered in the first half.
                float eased = 1f - Mathf.Pow(1f - u, 3f); // หน่วงช่วงท้าย
                f.anchoredPosition = new Vector2(0f, Mathf.Lerp(fromY, toY, eased));
                yield return null;
            }
            if (f != null) f.anchoredPosition = new Vector2(0f, toY);
            // Cleared before FinishHide so that a Show called from there does not stop a coroutine
            // that has already finished.
            slide = null;
            if (hideAtEnd) FinishHide();
        }

        /// <summary>
        /// Puts the frame back at y = 0 after hiding. The next Show from a closed state then
        /// applies the above-edge offset again.
        /// </summary>
        private void FinishHide()
        {
            closing = false;
            base.Hide();
            var f = ChromeFrame;
            if (f != null) f.anchoredPosition = Vector2.zero; // เปิดใหม่เริ่มจากตำแหน่งปกติ
        }

        // ---------- เนื้อหา ----------

        protected override void BuildContent()
        {
            // Cleared first so cells and slots stay matched to Entries by index if the content is
            // rebuilt.
            cells.Clear();
            slots.Clear();

            var p = transform.parent as RectTransform;
            // Defaults to 2.2 when there is no usable parent height, which gives 8 columns.
            float aspect = p != null && p.rect.height > 1f ? p.rect.width / p.rect.height : 2.2f;
            // For example, a 16:9 canvas has an aspect of 1.78, which gives 7 columns and (26 + 6)
            // / 7 = 4 rows.
            cols = Mathf.Clamp(ColsForAspect(aspect), 4, Entries.Length); // เลือกจำนวนคอลัมน์ตามสัดส่วนจอ
            int rows = Rows;
            // The width left after a 14-unit margin on each side and 8 units between columns. For
            // example, with a client width of 1400 and 7 columns: (1400 - 28 - 48) / 7 ≈ 189.
            cellW = (Client.x - 28f - (cols - 1) * 8f) / cols;
            // Capped at the cell width, so cells are square unless the height is the tighter
            // limit.
            cellH = Mathf.Min(cellW, (Client.y - 28f - (rows - 1) * 8f) / rows);
            captionH = Mathf.Clamp(cellH * 0.24f, 30f, 48f);
            // For example, a 150 by 150 cell gets captionH = 36 and an icon of min(93, 100) = 93.
            // The icon is never smaller than 48.
            iconSize = Mathf.Max(48f, Mathf.Min(cellW * 0.62f, cellH - captionH - 14f));

            // จัดตารางให้อยู่กลางแนวตั้ง
            float gridH = rows * cellH + (rows - 1) * 8f;
            // The 14-unit minimum keeps the grid off the top edge when the rows are taller than
            // the client area.
            float gridTop = Mathf.Max(14f, (Client.y - gridH) * 0.5f);
            for (int i = 0; i < Entries.Length; i++)
            {
                // Row-major order. For example, index 9 with 7 columns lands at row 1, column 2.
                int col = i % cols;
                int row = i / cols;
                float x = 14f + col * (cellW + 8f);
                float yDown = gridTop + row * (cellH + 8f);
                BuildCell(Entries[i], new Vector4(x, yDown, cellW, cellH));
            }
            // Runs right after building, so hidden features never appear even for one frame.
            ApplyFeatureSwitches();
            // Subscribes once per instance even if BuildContent runs again.
            if (!featureHooked)
            {
                featureHooked = true;
                Ep7FeatureState.Changed += OnFeatureChanged;
            }
        }

        // entry ที่ขึ้นกับ feature switch — แสดงเมื่อ switch อย่างน้อยหนึ่งตัวเปิดอยู่
        private static readonly Dictionary<string, string[]> FeatureKeys =
            new Dictionary<string, string[]>
            {
                { "emote",      new[] { "emoticon" } },
                { "attendance", new[] { "attendance", "daily_login" } },
                { "battlepass", new[] { "battlepass" } },
                { "product",    new[] { "item_mix" } },
                { "ranking",    new[] { "global_ranking", "ingame_ranking" } },
                { "activity",   new[] { "activity", "award_title", "mmr_rank" } },
                { "mall",       new[] { "item_shop" } },
                { "lock",       new[] { "personal_lock" } },
                { "boss",       new[] { "boss_viewer" } },
                { "codex",      new[] { "codex" } },
                { "record",    new[] { "student_record" } },
            };

        private bool featureHooked;

        /// <summary>
        /// Ignores which key changed and recomputes every cell.
        /// </summary>
        private void OnFeatureChanged(string key, bool on)
        {
            // ถูกทำลายไปแล้ว (เปลี่ยนฉาก) — ถอด handler
            if (this == null) { Ep7FeatureState.Changed -= OnFeatureChanged; return; }
            ApplyFeatureSwitches();
        }

        /// <summary>
        /// Ids not listed in FeatureKeys are always visible. A listed id is visible if any of its
        /// keys is on; for example, ranking shows if either global_ranking or ingame_ranking is on.
        /// </summary>
        internal static bool EntryVisible(string id)
        {
            if (!FeatureKeys.TryGetValue(id, out var keys)) return true;
            foreach (var k in keys)
            {
                if (Ep7FeatureState.IsOn(k)) return true;
            }
            return false;
        }

        // ซ่อน entry ที่ฟีเจอร์ปิด แล้วเลื่อน entry ที่เหลือเข้าช่องตามลำดับ
        private void ApplyFeatureSwitches()
        {
            // Index of the next free slot.
            int visible = 0;
            for (int i = 0; i < cells.Count && i < Entries.Length; i++)
            {
                var t = cells[i];
                if (t == null) continue;
                bool on = EntryVisible(Entries[i].Id);
                t.gameObject.SetActive(on);
                // For example, if emote at index 6 is hidden, status at index 7 takes slot 6 and
                // every later visible cell moves up one slot. Hidden cells keep their old
                // geometry.
                if (on && visible < slots.Count)
                {
                    var s = slots[visible++];
                    t.anchorMin = s.min; t.anchorMax = s.max;
                    t.anchoredPosition = s.pos; t.sizeDelta = s.size;
                }
            }
        }

        /// <summary>
        /// win holds x, y measured downward from the top, width and height, as computed in
        /// BuildContent.
        /// </summary>
        private void BuildCell(Entry entry, Vector4 win)
        {
            var t = Place(Body, "Cell_" + entry.Id, win);
            cells.Add(t);
            // Records the geometry the cell had when it was placed, before any feature switch
            // moves it.
            slots.Add((t.anchorMin, t.anchorMax, t.anchoredPosition, t.sizeDelta));
            bool suppliedArt = RanMenuIcons.IsSuppliedArt(entry.Id);

            var cellHit = t.gameObject.AddComponent<Image>();
            cellHit.color = new Color(1, 1, 1, 0f);      // โปร่งใส ใช้รับการกดทั้งช่อง
            cellHit.raycastTarget = true;

            // ไอคอน — ใช้ภาพเมนูก่อน ถ้าไม่มีใช้ glyph แทน
            float gap = Mathf.Max(4f, (win.w - captionH - iconSize - 4f) * 0.5f);
            // Centers the icon and caption block vertically. For the 150-unit cell above, gap =
            // max(4, (150 - 36 - 93 - 4) / 2) = 8.5.
            float iconY = gap;
            // Centered horizontally inside the cell width.
            var ig = Place(t, "Icon", new Vector4((win.z - iconSize) * 0.5f, iconY, iconSize, iconSize));
            var icon = ig.gameObject.AddComponent<Image>();
            icon.raycastTarget = false;
            Ep1Theme.DiamondArt(icon,
                RanMenuIcons.Get(entry.Id) ?? BladeGlyphs.Get(entry.Id),
                suppliedArt,
                false,
                null,
                false);

            // ป้ายชื่อ ตัวหนา ขอบดำ
            float capY = gap + iconSize + 4f;
            // Some ids pair the Thai caption with an English string through Tr.Pick. All others go
            // through Tr.T.
            var lt = TextAt(t, "Caption",
                new Vector4(0f, capY, win.z, captionH),
                entry.Id == "options" ? Tr.Pick(entry.Caption, "Settings") : entry.Id == "itembank" ? Tr.Pick(entry.Caption, "Item bank") : entry.Id == "pvp" ? Tr.Pick(entry.Caption, "PvP battles") : entry.Id == "battlepass" ? Tr.Pick(entry.Caption, "Battle Pass") : entry.Id == "activity" ? Tr.Pick(entry.Caption, "Activities") : entry.Id == "mall" ? Tr.Pick(entry.Caption, "Item Shop") : entry.Id == "ranking" ? Tr.Pick(entry.Caption, "Rankings") : entry.Id == "attendance" ? Tr.Pick(entry.Caption, "Attendance") : entry.Id == "news" ? Tr.Pick(entry.Caption, "News") : entry.Id == "codex" ? Tr.Pick(entry.Caption, "Codex") : entry.Id == "record" ? Tr.Pick(entry.Caption, "Student Record") : Tr.T(entry.Caption),
                TextAnchor.MiddleCenter);
            lt.fontStyle = FontStyle.Bold;
            // The first size is 72% of the caption height times Scale, and never below ButtonFont.
            // The width passed is the cell width minus 8, times Scale.
            Ep1Theme.FitLabelWidth(lt, Mathf.Max(ButtonFont, Mathf.RoundToInt(captionH * 0.72f * Scale)), ButtonFont, (win.z - 8f) * Scale);
            var outlineA = lt.gameObject.AddComponent<Outline>();
            outlineA.effectColor = Color.black;
            outlineA.effectDistance = new Vector2(1.6f, -1.6f);
            // A second Outline with the mirrored offset adds black on the opposite diagonal.
            var outlineB = lt.gameObject.AddComponent<Outline>();
            outlineB.effectColor = Color.black;
            outlineB.effectDistance = new Vector2(-1.6f, 1.6f);

            // badge มุมขวาบน — ยอดจาก RanPostClient (รีเฟรชเมื่อเปิดเมนู)
            if (entry.Id == "mail")
            {
                // Placed 48 units in from the right edge and 6 down, right-aligned. It stays empty
                // until RefreshBadges fills it.
                mailBadge = TextAt(t, "Badge",
                    new Vector4(win.z - 48f, 6f, 42f, 30f),
                    string.Empty, TextAnchor.MiddleRight, Ep1Theme.Gold);
                mailBadge.fontStyle = FontStyle.Bold;
                mailBadge.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            }

            var hot = t.gameObject.AddComponent<RanHudButton>();
            hot.Id = "menu_" + entry.Id;
            hot.Init(cellHit, null, null);
            // The lambda captures this local copy of the entry.
            var cap = entry;
            // Hide runs first so the menu starts sliding away before the chosen window opens. The
            // action is skipped while windows is null.
            hot.Released += () => { Hide(); if (windows != null) { cap.Open(this); } };
        }

        private void RefreshBadges()
        {
            if (mailBadge != null)
            {
                int unread = RanPostClient.UnreadCount;
                // Zero or a negative count shows no text.
                mailBadge.text = unread > 0 ? unread.ToString() : string.Empty;
            }
        }

    }
}
