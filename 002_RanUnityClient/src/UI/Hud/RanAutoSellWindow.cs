/*
 * Builds a scrollable auto-sell settings panel whose rows are all regenerated from RanBotSettings
 * on every change. BuildContent sets up a masked vertical ScrollRect and one shared numpad modal,
 * then calls Rebuild. Rebuild destroys the old rows and lays out new ones top-down with a running
 * y offset. Fact, GroupCheck and WantedRow each take that offset and return the next one. Edits
 * write RanBotSettings and call AutoSellRuleChanged; most then call Rebuild so labels show the new
 * values. AddWanted and the two events connect the panel to outside windows.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanAutoSellWindow : RanAtlasWindow
    {
        /// <summary>
        /// Stays null until BuildContent runs, which is why Rebuild returns early before then.
        /// </summary>
        private RectTransform content;
        private RanNumpadModal numpad;
        /// <summary>
        /// Vertical scroll position saved before the rows are torn down and restored after, so a
        /// rebuild caused by an edit keeps the user's place.
        /// </summary>
        private float keptScroll;

        /// <summary>
        /// Layout values are unscaled units; the widget helpers receive Scale separately, and only
        /// the final content size is multiplied by Scale here.
        /// </summary>
        private const float Pad = 8f;
        private const float RowH = 40f;
        private const float Gap = 5f;

        protected override string Title { get { return RanBotJade.Title; } }
        protected override bool JadeChrome { get { return false; } }
        /// <summary>
        /// Height, in unscaled units, of the strip that BuildChromeTabs fills.
        /// </summary>
        protected override float ChromeTabsHeight { get { return 46f; } }

        protected override void BuildChromeTabs(RectTransform strip)
        {
            RanBotJade.Tabs(strip, Font, Scale, 3);
        }

        protected override Vector2 ClientSize { get { return RanBotJade.ClientSize; } }
        protected override float HeightFraction { get { return 0.86f; } }

        /// <summary>
        /// Both events are null-checked before raising, so a press with no subscriber does nothing.
        /// </summary>
        public event System.Action AddOptionPressed;
        public event System.Action HistoryPressed;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground",
                new Vector4(0, 0, ClientSize.x, ClientSize.y), Scale,
                RanBotWidgets.Ground, true);

            RectTransform scroll = Place(Body, "Scroll",
                new Vector4(Pad, Pad, ClientSize.x - Pad * 2, ClientSize.y - Pad * 2));
            // Clips rows that are scrolled outside the viewport.
            scroll.gameObject.AddComponent<RectMask2D>();

            GameObject baby = new GameObject("Content", typeof(RectTransform));
            baby.transform.SetParent(scroll, false);
            content = baby.GetComponent<RectTransform>();
            // Anchoring and pivoting at the top-left keeps the list growing downward from the
            // viewport top as its height grows.
            content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 1f);

            ScrollRect loop = scroll.gameObject.AddComponent<ScrollRect>();
            scroll.gameObject.AddComponent<RanScrollDragSurface>();
            loop.content = content;
            loop.viewport = scroll;
            loop.horizontal = false;
            loop.vertical = true;
            // Clamped stops dragging past either end; the sensitivity sets the scroll-wheel step.
            loop.movementType = ScrollRect.MovementType.Clamped;
            loop.scrollSensitivity = 26f;

            // One modal serves every editable row; each Open call supplies its own limit and
            // callback.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font,
                RanBotWidgets.Live);
            Rebuild();
        }

        public void Rebuild()
        {
            if (content == null) return;
            keptScroll = content.anchoredPosition.y;

            // Unity's Destroy takes effect at the end of the frame, so the old children still
            // exist while the new rows are added.
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);

            // With a ClientSize.x of 400, rows are 384 wide.
            float width = ClientSize.x - Pad * 2f;
            float y = 0f;

            // The pass row returns the y below itself and gets Rebuild so it can redraw the panel;
            // 4 extra units are added on top of Gap.
            y = RanBotWindow.AutoSellPassRow(content, Font, y, width, RowH, Scale,
                new System.Action(Rebuild)) + Gap + 4f;

            // The banner is 46 tall, and the line after its labels advances y by that height plus
            // 9.
            Image banner = RanBotWidgets.Plate(content, "Banner", new Vector4(0, y, width, 46f),
                Scale, new Color(0.34f, 0.15f, 0.13f, 1f), false);
            RanBotWidgets.Label(banner.rectTransform, Font, "L1", new Vector4(10, 4, width - 20, 16f),
                Scale, Tr.T("ของที่ไม่เข้าเงื่อนไขใดเลย จะถูกขายอัตโนมัติ"), 11,
                TextAnchor.MiddleLeft, RanBotWidgets.Ink).fontStyle = FontStyle.Bold;
            RanBotWidgets.Label(banner.rectTransform, Font, "L2", new Vector4(10, 22, width - 20, 22f),
                Scale, Tr.T("ขายเฉพาะของที่ได้จากการล่าในรอบบอทนี้ ของเดิมที่มีอยู่และของที่มีตีบวก (+) จะไม่ถูกขาย"),
                9, TextAnchor.UpperLeft, RanBotWidgets.InkSoft);
            y += 46f + 9f;

            // --- Hard keeps ----------------------------------------------------
            RanBotWidgets.Section(content, Font, new Vector4(0, y, width, 16f), Scale,
                Tr.T("เก็บไว้เสมอ"));
            y += 22f;
            // A keep level of 0 shows the off text; the numpad caps input at 250.
            RanBotWidgets.Opens(content, Font, new Vector4(0, y, width, RowH), Scale,
                Tr.T("เลเวลอุปกรณ์ตั้งแต่"),
                RanBotSettings.AutoSellKeepLevel > 0
                    ? Tr.F("{0} ขึ้นไป → ไม่ขาย", RanBotSettings.AutoSellKeepLevel)
                    : Tr.T("ปิด (ไม่ใช้)"),
                () => numpad.Open(Tr.T("เลเวลอุปกรณ์ต่ำสุดที่จะไม่ขาย (0 = ปิด)"),
                    RanBotSettings.AutoSellKeepLevel, 250, v =>
                    {
                        // The numpad value is cast to int before storing.
                        RanBotSettings.AutoSellKeepLevel = (int)v;
                        RanBotSettings.AutoSellRuleChanged();
                        // Rebuild is needed so the row's value text shows the new level.
                        Rebuild();
                    }));
            y += RowH + 5f;
            // Fact rows are read-only lock-icon rows with no handler.
            y = Fact(width, y, Tr.T("มีตีบวก (+) ใดๆ → ไม่ขาย"),
                Tr.T("รวมตีบวกที่มาจากออปชัน (GrindDamage/GrindDefence) ไม่ใช่แค่ค่าดิบ"));
            y = Fact(width, y, Tr.T("ของเควส / เครื่องราง / ของที่ล็อก / ของที่ห่อไว้ → ไม่ขาย"),
                Tr.T("รวมถึงของที่ขายไม่ได้ และของที่ราคาขายเป็น 0"));
            // A null hint makes Fact draw a 26-unit row instead of RowH.
            y = Fact(width, y, Tr.T("ยาที่ตั้งให้บอทกิน → ไม่ขาย"), null);
            y += 6f;

            // --- Wanted options --------------------------------------------------
            RanBotWidgets.Section(content, Font, new Vector4(0, y, width, 16f), Scale,
                Tr.T("ออปชันที่ต้องการ (มีอย่างใดอย่างหนึ่งก็เก็บ)"));
            y += 22f;

            System.Collections.Generic.List<RanAutoSellRules.Wanted> wanted =
                RanBotSettings.AutoSellWanted;
            // The placeholder advances y by 45, the same as RowH plus Gap.
            if (wanted.Count == 0)
            {
                RanBotWidgets.Label(content, Font, "NoWanted",
                    new Vector4(6, y, width - 6, RowH), Scale,
                    Tr.T("ยังไม่ได้เลือกออปชัน — ของที่ไม่มีตีบวกจะถูกขายทั้งหมด"), 10,
                    TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += 45f;
            }

            for (int i = 0; i < wanted.Count; i++)
                y = WantedRow(width, y, i, wanted[i]);

            // The add button disappears at 10 entries, the same cap AddWanted enforces.
            if (wanted.Count < 10)
            {
                RanBotWidgets.Button(content, Font, new Vector4(0, y, width, RowH), Scale,
                    Tr.T("+ เพิ่มออปชัน"), new Color(0.16f, 0.34f, 0.55f, 1f), () =>
                    {
                        if (AddOptionPressed != null) AddOptionPressed();
                    });
                y += 45f;
            }
            y += 6f;

            // --- What else to sell -----------------------------------------------
            RanBotWidgets.Section(content, Font, new Vector4(0, y, width, 16f), Scale,
                Tr.T("ของที่ไม่ใช่อุปกรณ์ (ปิดไว้ทั้งหมด)"));
            y += 22f;
            // Each GroupCheck toggles one item-group setting and reports a rule change.
            y = GroupCheck(width, y, Tr.T("ขายยา"),
                Tr.T("ยาฟื้นพลังทุกชนิด"), () => RanBotSettings.AutoSellPotions,
                v => RanBotSettings.AutoSellPotions = v);
            y = GroupCheck(width, y, Tr.T("ขายหินตีบวก"),
                Tr.T("หินอัพเกรดทุกชนิด"), () => RanBotSettings.AutoSellStones,
                v => RanBotSettings.AutoSellStones = v);
            y = GroupCheck(width, y, Tr.T("ขายกล่อง"),
                Tr.T("กล่องสุ่ม กล่องล็อก กระดาษห่อ"), () => RanBotSettings.AutoSellBoxes,
                v => RanBotSettings.AutoSellBoxes = v);
            y = GroupCheck(width, y, Tr.T("ขายการ์ด"),
                Tr.T("การ์ดคลัง กระเป๋า วาร์ป เปลี่ยนหน้าตา"), () => RanBotSettings.AutoSellCards,
                v => RanBotSettings.AutoSellCards = v);
            y = GroupCheck(width, y, Tr.T("ขายอื่นๆ"),
                Tr.T("ของที่ไม่เข้ากลุ่มด้านบน"), () => RanBotSettings.AutoSellOther,
                v => RanBotSettings.AutoSellOther = v);
            y += 6f;

            // --- When to sell ------------------------------------------------------
            RanBotWidgets.Section(content, Font, new Vector4(0, y, width, 16f), Scale,
                Tr.T("ขายเมื่อไร"));
            y += 22f;

            // Slider range is 0 to 30 and values are rounded. The formatter shows a separate label
            // when the rounded value is 0 or less, so 0.4 counts as 0. This setting is saved with
            // Save, not AutoSellRuleChanged.
            RanBotWidgets.Range(content, Font, new Vector4(0, y, width, RowH), Scale,
                Tr.T("ขายเมื่อเหลือช่องว่าง"), 0, 30,
                RanBotSettings.AutoSellFreeCells,
                v =>
                {
                    RanBotSettings.AutoSellFreeCells = Mathf.RoundToInt(v);
                    RanBotSettings.Save();
                },
                v => Mathf.RoundToInt(v) <= 0
                    ? Tr.T("กระเป๋าเต็ม")
                    : Tr.F("{0} ช่อง", Mathf.RoundToInt(v)));
            y += RowH + Gap;

            RanBotWidgets.Button(content, Font, new Vector4(0, y, width, RowH), Scale,
                Tr.T("ขายเดี๋ยวนี้"), new Color(0.12f, 0.50f, 0.26f, 1f), () =>
                {
                    // The window hides before the sweep, and the sweep is skipped when there is no
                    // Instance.
                    Hide();
                    RanAutoSell.Instance?.Sweep(true);
                });
            y += RowH + 5f;

            // With entries, the summary shows the count and the earnings formatted with N0 group
            // separators in the current culture, for example 1234567 as 1,234,567.
            RanBotWidgets.Opens(content, Font, new Vector4(0, y, width, RowH), Scale,
                Tr.T("ประวัติการขายรอบนี้"),
                RanAutoSellHistory.Count == 0
                    ? Tr.T("ยังไม่มี")
                    : Tr.F("{0} ชิ้น  {1:N0}", RanAutoSellHistory.Count, RanAutoSellHistory.Earned),
                () => { if (HistoryPressed != null) HistoryPressed(); });
            y += RowH + 8f;

            // A layout ending at y = 900 with Scale 1.5 gives content 1350 tall.
            content.sizeDelta = new Vector2(width * Scale, y * Scale);
            content.anchoredPosition = new Vector2(0f, keptScroll);
        }

        private float Fact(float width, float y, string title, string hint)
        {
            // A row with a hint is RowH tall, otherwise 26; at y = 100 without a hint the next y
            // is 131.
            float height = string.IsNullOrEmpty(hint) ? 26f : RowH;
            Image row = RanBotWidgets.Plate(content, "Fact " + title,
                new Vector4(0, y, width, height), Scale,
                new Color(0.09f, 0.11f, 0.14f, 0.95f), false);
            RanBotWidgets.Label(row.rectTransform, Font, "Tick",
                new Vector4(8, 0, 16f, height), Scale, "🔒", 10,
                TextAnchor.MiddleCenter, RanBotWidgets.Live);
            // Without a hint the title is centred in the whole row; with one it sits in a 15-unit
            // band at the top and the hint goes at 19.
            RanBotWidgets.Label(row.rectTransform, Font, "Title",
                new Vector4(26, string.IsNullOrEmpty(hint) ? 0f : 3f, width - 34f,
                    string.IsNullOrEmpty(hint) ? height : 15f),
                Scale, title, 10, TextAnchor.MiddleLeft, RanBotWidgets.Ink);
            if (!string.IsNullOrEmpty(hint))
            {
                RanBotWidgets.Label(row.rectTransform, Font, "Hint",
                    new Vector4(26, 19, width - 34f, 16f), Scale, hint, 8,
                    TextAnchor.UpperLeft, RanBotWidgets.InkSoft);
            }
            return y + height + 5f;
        }

        private float GroupCheck(float width, float y, string title, string hint,
            System.Func<bool> get, System.Action<bool> set)
        {
            // No Rebuild follows because the check reads its state through get.
            RanBotWidgets.Check(content, Font, new Vector4(0, y, width, RowH), Scale,
                title, get, v =>
                {
                    set(v);
                    RanBotSettings.AutoSellRuleChanged();
                }, hint);
            return y + RowH + 5f;
        }

        private float WantedRow(float width, float y, int index, RanAutoSellRules.Wanted w)
        {
            Image row = RanBotWidgets.Plate(content, "Wanted" + index,
                new Vector4(0, y, width, RowH), Scale, RanBotWidgets.Row, true);

            // Leave the right edge free for Remove; a fixed width would clip a
            // long Thai option name against it.
            const float filtersWidth = RowH + RowH + 86f;
            // With width 384, filtersWidth is 166 and the name label is 208 wide. The value label
            // then spans 218 to 304 and the remove button 340 to 380.
            float labelWidth = width - filtersWidth - 10f;
            RanBotWidgets.Label(row.rectTransform, Font, "Name",
                new Vector4(10, 0, labelWidth, RowH), Scale,
                RanAutoSellRules.OptionName(w.Type), 10,
                TextAnchor.MiddleLeft, RanBotWidgets.Ink).fontStyle = FontStyle.Bold;
            RanBotWidgets.Label(row.rectTransform, Font, "Value",
                new Vector4(labelWidth + 10f, 0, 86f, RowH), Scale,
                string.Format("≥ {0}{1}", w.MinValue,
                    RanAutoSellRules.OptionUnit(w.Type)),
                11, TextAnchor.MiddleRight, RanBotWidgets.Accent).fontStyle = FontStyle.Bold;

            // The whole row is the press target, opening the numpad to edit the minimum value up
            // to 9999.
            RanHudButton hit = row.gameObject.AddComponent<RanHudButton>();
            hit.Id = string.Format("wanted{0}", index);
            hit.Init(row, null, null);
            // Closures keep the index the row was built with; every change ends in Rebuild, so
            // rows are recreated and indices match the list again.
            int captured = index;
            hit.Pressed += () => numpad.Open(Tr.F("{0} อย่างน้อย ({1})",
                RanAutoSellRules.OptionName(w.Type),
                RanAutoSellRules.OptionUnit(w.Type)), w.MinValue, 9999, v =>
                {
                    // The entry is replaced with one that keeps the option type and carries the
                    // new minimum.
                    RanBotSettings.AutoSellWanted[captured] =
                        new RanAutoSellRules.Wanted(w.Type, (int)v);
                    RanBotSettings.AutoSellRuleChanged();
                    Rebuild();
                });

            RanBotWidgets.Button(row.rectTransform, Font, new Vector4(
                    width - RowH - 4f, 6, RowH, 28f),
                Scale, Tr.T("ลบ"), new Color(0.45f, 0.16f, 0.16f, 1f), () =>
                {
                    // RemoveAt shifts later entries down one, so the following Rebuild is needed
                    // to keep each row's index correct.
                    RanBotSettings.AutoSellWanted.RemoveAt(captured);
                    RanBotSettings.AutoSellRuleChanged();
                    Rebuild();
                });
            return y + RowH + 5f;
        }

        /// <summary>
        /// The request is ignored once 10 entries exist or the type is already listed, so this path
        /// adds each type at most once, with a minimum of 0.
        /// </summary>
        public void AddWanted(int type)
        {
            System.Collections.Generic.List<RanAutoSellRules.Wanted> list =
                RanBotSettings.AutoSellWanted;
            if (list.Count >= 10) return;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Type == type) return;
            list.Add(new RanAutoSellRules.Wanted(type, 0));
            RanBotSettings.AutoSellRuleChanged();
            Rebuild();
        }
    }
}
