/*
 * Builds the potion page of the hunt assistant. A scrollable left panel holds a block for each of
 * HP, MP and SP: a row that selects that bar and a slider for its use-below percentage. A
 * scrollable right panel lists the item choices for the selected bar, with an automatic entry plus
 * each matching potion found in the bag. Every change is written to RanBotSettings, saved, and
 * followed by a full Rebuild. Both panels are therefore destroyed and recreated from the settings,
 * the bag and the selected bar.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>หน้ายาของผู้ช่วยล่า: แผงซ้ายตั้งเกณฑ์ใช้ยาของ HP/MP/SP แผงขวาเลือกยาจากกระเป๋าสำหรับหลอดที่เลือก</summary>
    public sealed class RanBotPotionWindow : RanAtlasWindow
    {
        private enum Bar { Hp, Mp, Sp }
        /// <summary>
        /// Chooses which bar the right panel edits; it starts on HP and changes only when a
        /// left-panel block row is clicked.
        /// </summary>
        private Bar shown = Bar.Hp;

        private RectTransform leftContent, rightContent;

        protected override string Title => RanBotJade.Title;
        protected override bool JadeChrome => false;
        protected override float ChromeTabsHeight => RanBotJade.TabH;
        protected override void BuildChromeTabs(RectTransform strip)
        {
            // Index 2 is RanBotJade.TabPotions, so the potion tab is drawn as active.
            RanBotJade.Tabs(strip, Font, Scale, 2);
        }

        protected override Vector2 ClientSize => RanBotJade.ClientSize;
        protected override float HeightFraction => RanBotJade.HeightFraction;

        private const float ClientW = 560, ClientH = 330;
        private const float Pad = 10f, Gap = 10f;
        private const float RowH = 40f, RowGap = 5f, PanelH = 310f;
        private const float LeftW = 260f, RightW = 270f;

        protected override void BuildContent()
        {
            // The ground plate covers the whole 560×330 client area behind both panels.
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0, 0, ClientSize.x, ClientSize.y), Scale, RanBotWidgets.Ground, solidSurface: true);

            leftContent = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, LeftW, PanelH), Scale,
                Tr.T("ใช้ยาเมื่อต่ำกว่า"), out _, out _);
            // The right panel starts at 260 + 10 + 10 = 280 and, being 270 wide, ends at 550,
            // leaving the same 10-unit pad on the right. Both panels are 310 tall, ending at 320
            // of 330.
            rightContent = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(LeftW + Pad + Gap, Pad, RightW, PanelH), Scale,
                Tr.T("ไอเทมที่ใช้"), out _, out _);
            Rebuild();
        }

        public override void Show()
        {
            base.Show();
            // Syncs the settings before rebuilding, so each time the window opens the sliders and
            // checks show current values and the current bag.
            RanBotSettings.Sync();
            Rebuild();
        }

        public void Rebuild()
        {
            RebuildLeft();
            RebuildRight();
        }

        private void RebuildLeft()
        {
            if (leftContent == null) return;
            // Saves the scroll offset so that dragging a slider, which rebuilds everything, does
            // not jump the list back to the top.
            float keep = leftContent.anchoredPosition.y;
            for (int i = leftContent.childCount - 1; i >= 0; i--) Destroy(leftContent.GetChild(i).gameObject);
            float inner = RanBotWidgets.PanelInner(LeftW);
            float top = 0f;
            // Each block takes two rows of 40 + 5 plus an 8-unit gap, so 98 units. After three
            // blocks top is 294, and the content height becomes (294 + 10) × Scale.
            top = Block(Bar.Hp, "HP", inner, top);
            top = Block(Bar.Mp, "MP", inner, top);
            top = Block(Bar.Sp, "SP", inner, top);
            leftContent.sizeDelta = new Vector2(inner * Scale, (top + 10f) * Scale);
            leftContent.anchoredPosition = new Vector2(0f, keep);
        }

        private float Block(Bar bar, string title, float width, float y)
        {
            var captured = bar;
            // The marker appends to the title of the bar currently shown on the right; clicking
            // the row selects that bar and rebuilds both panels.
            RanBotWidgets.Opens(leftContent, Font, new Vector4(0f, y, width, RowH), Scale, title + (shown == bar ? "  ●" : string.Empty),
                ItemCaption(bar), () => { shown = captured; Rebuild(); });
            y += RowH + RowGap;
            // The slider runs from 0 to 95 and is rounded to a whole percent, then saved on every
            // change. A value of 0 or below shows as Off.
            RanBotWidgets.Range(leftContent, Font, new Vector4(0f, y, width, RowH), Scale,
                Tr.T("ใช้เมื่อต่ำกว่า"), 0f, 95f, Percent(bar),
                v => { SetPercent(captured, Mathf.RoundToInt(v)); RanBotSettings.Save(); },
                v => { int p = Mathf.RoundToInt(v); return p <= 0 ? Tr.Pick("ปิด", "Off") : string.Format("{0}%", p); });
            y += RowH + RowGap;
            return y + 8f;
        }

        private void RebuildRight()
        {
            // Nothing is drawn before BuildContent has created the panel.
            if (rightContent == null) return;
            for (int i = rightContent.childCount - 1; i >= 0; i--) Destroy(rightContent.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(RightW);
            float y = 0f;

            RanBotWidgets.Label(rightContent, Font, "Head", new Vector4(2, y, width - 4, 16), Scale,
                Tr.F("สำหรับหลอด {0}", BarName(shown)), 11, TextAnchor.MiddleLeft, RanBotWidgets.Accent)
                .fontStyle = FontStyle.Bold;
            y += 20f;

            var current = Item(shown);
            // Item ids (0, 0) mean automatic choice; this row is checked whenever the bar has no
            // specific item set.
            y = ItemRow(width, y, 0, 0, Tr.T("อัตโนมัติ (เลือกขวดเล็กสุดที่พอ)"), current.mid == 0 && current.sid == 0);
            var potions = BagPotionsFor(shown);
            foreach (var it in potions)
                y = ItemRow(width, y, it.MainId, it.SubId, it.Name, current.mid == it.MainId && current.sid == it.SubId);
            // With no matching potions in the bag, a notice row follows the automatic row, which
            // is still always offered.
            if (potions.Count == 0)
            {
                RanBotWidgets.Label(rightContent, Font, "NoBag", new Vector4(4, y, width - 8, RowH), Scale,
                    Tr.T("ไม่มียาชนิดนี้ในกระเป๋า"), 10, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += RowH + RowGap;
            }
            rightContent.sizeDelta = new Vector2(width * Scale, (y + 10f) * Scale);
            // Unlike the left panel, the list scrolls back to the top on every rebuild.
            rightContent.anchoredPosition = Vector2.zero;
        }

        private float ItemRow(float width, float y, int mid, int sid, string label, bool on)
        {
            var bar = shown;
            bool hasIcon = mid != 0 || sid != 0;
            // Rows with an item are shifted right by 34 units to leave room for the 28-unit icon
            // drawn at x = 2.
            float text = hasIcon ? 34f : 0f;
            RanBotWidgets.Check(rightContent, Font, new Vector4(text, y, width - text, RowH), Scale, label,
                () => on, _ => { SetItem(bar, mid, sid); RanBotSettings.Save(); Rebuild(); }, solidInk: true);
            if (hasIcon)
            {
                var def = RanItemTable.Get(mid, sid);
                var sprite = def?.Icon;
                // The icon is skipped when the item table has no entry or no icon, and the row
                // keeps its text offset.
                if (sprite != null)
                {
                    var icon = Place(rightContent, $"Icon{mid}_{sid}", new Vector4(2, y + 4, 28, 28))
                        .gameObject.AddComponent<Image>();
                    icon.sprite = sprite;
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                }
            }
            return y + RowH + RowGap;
        }

        // ยาในกระเป๋าที่ฟื้นหลอดนี้ ไม่ซ้ำชนิด เรียงจากปริมาณฟื้นน้อยไปมาก
        private static List<RanItemTable.Item> BagPotionsFor(Bar bar)
        {
            // Collects each distinct drug in the bag that restores the given bar; anything other
            // than Hp or Mp is checked against SP. Bag entries missing from the item table are
            // skipped.
            var found = new List<RanItemTable.Item>();
            foreach (var owned in GameSession.Bag)
            {
                var it = RanItemTable.Get(owned.MainId, owned.SubId);
                if (it == null || !it.IsDrug) continue;
                bool right = bar == Bar.Hp ? it.RestoresHp : bar == Bar.Mp ? it.RestoresMp : it.RestoresSp;
                // The same item in several bag stacks appears only once, matched by both MainId
                // and SubId.
                if (right && !found.Exists(x => x.MainId == it.MainId && x.SubId == it.SubId)) found.Add(it);
            }
            // Sorted by ascending CureVolume; List.Sort is not stable, so items with equal volume
            // have no fixed order.
            found.Sort((a, b) => a.CureVolume.CompareTo(b.CureVolume));
            return found;
        }

        private static string ItemCaption(Bar bar)
        {
            var (mid, sid) = Item(bar);
            if (mid == 0 && sid == 0) return Tr.T("อัตโนมัติ");
            var it = RanItemTable.Get(mid, sid);
            // Unknown items are shown by their raw ids, for example "(5,12)".
            return it != null ? it.Name : $"({mid},{sid})";
        }

        private static string BarName(Bar bar) => bar == Bar.Hp ? "HP" : bar == Bar.Mp ? "MP" : "SP";
        /// <summary>
        /// Like the other bar mappings here, any value that is neither Hp nor Mp is treated as SP.
        /// </summary>
        private static int Percent(Bar bar) => bar == Bar.Hp ? RanBotSettings.HpPercent : bar == Bar.Mp ? RanBotSettings.MpPercent : RanBotSettings.SpPercent;
        private static void SetPercent(Bar bar, int value)
        {
            if (bar == Bar.Hp) RanBotSettings.HpPercent = value;
            else if (bar == Bar.Mp) RanBotSettings.MpPercent = value;
            else RanBotSettings.SpPercent = value;
        }
        private static (int mid, int sid) Item(Bar bar) => bar == Bar.Hp ? (RanBotSettings.HpItemMid, RanBotSettings.HpItemSid)
            : bar == Bar.Mp ? (RanBotSettings.MpItemMid, RanBotSettings.MpItemSid) : (RanBotSettings.SpItemMid, RanBotSettings.SpItemSid);
        private static void SetItem(Bar bar, int mid, int sid)
        {
            if (bar == Bar.Hp) { RanBotSettings.HpItemMid = mid; RanBotSettings.HpItemSid = sid; }
            else if (bar == Bar.Mp) { RanBotSettings.MpItemMid = mid; RanBotSettings.MpItemSid = sid; }
            else { RanBotSettings.SpItemMid = mid; RanBotSettings.SpItemSid = sid; }
        }
    }
}
