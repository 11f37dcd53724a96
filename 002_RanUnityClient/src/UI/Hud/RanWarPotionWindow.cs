/*
 * Shows the war auto-potion settings window and writes every change straight into the static
 * RanWarPotionSettings fields, calling Save after each slider move or potion pick. Toggle creates
 * one shared window, BuildContent lays out a ground plate and two scroll panels, and both
 * BuildContent and Show end in Rebuild. Rebuild throws away every row in both panels and draws
 * them again from the current settings, so no control is updated in place. The left panel has the
 * enable check and one block per bar. Clicking a block header sets `shown`, which picks the bar
 * whose potions the right panel lists.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Per bar auto potion settings for war, one block per tank (HP, MP, SP),
    /// each with "use when below" and "which potion". The potion is either
    /// automatic or one of the matching potions found in the bag.
    /// </summary>
    public sealed class RanWarPotionWindow : RanAtlasWindow
    {
        /// <summary>
        /// The one window, reused by every later Toggle call.
        /// </summary>
        private static RanWarPotionWindow instance;

        private enum Bar { Hp, Mp, Sp }

        /// <summary>
        /// The bar the right panel lists potions for. It starts on HP and changes only when a block
        /// header is clicked.
        /// </summary>
        private Bar shown = Bar.Hp;

        private RectTransform leftContent;
        private RectTransform rightContent;

        /// <summary>
        /// Client size in unscaled units. Widths and heights are multiplied by Scale when content
        /// is sized.
        /// </summary>
        private const float ClientW = 560f;
        private const float ClientH = 300f;

        private const float Pad = 10f;
        private const float Gap = 10f;
        private const float RowH = 40f;
        private const float RowGap = 5f;
        private const float PanelH = 280f;
        /// <summary>
        /// These fill the client exactly: Pad + LeftW + Gap + RightW + Pad = 10+260+10+270+10 = 560
        /// = ClientW, and Pad + PanelH + Pad = 300 = ClientH.
        /// </summary>
        private const float LeftW = 260f;
        private const float RightW = 270f;

        public static void Toggle(Transform canvas)
        {
            if (instance == null)
            {
                // With no canvas on the first call, nothing is created and the call does nothing.
                // A later call that has a canvas still creates the window.
                if (canvas == null) return;
                instance = Create<RanWarPotionWindow>(canvas);
            }
            instance.Toggle();
        }

        protected override string Title { get { return Tr.T("เติมยาออโต้ (สงคราม)"); } }
        protected override Vector2 ClientSize { get { return new Vector2(ClientW, ClientH); } }
        protected override float HeightFraction { get { return 0.86f; } }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0, 0, ClientSize.x, ClientSize.y),
                Scale, RanBotWidgets.Ground, true);

            // Only the content transform is kept. The scroll rect and hold outputs are needed by
            // the call but not used after it.
            ScrollRect unusedLeft;
            RanScrollHeld unusedLeftHeld;
            leftContent = RanBotWidgets.ScrollPanel(Body, Font,
                new Vector4(Pad, Pad, LeftW, PanelH), Scale, Tr.T("ใช้ยาเมื่อต่ำกว่า"),
                out unusedLeft, out unusedLeftHeld);

            ScrollRect unusedRight;
            RanScrollHeld unusedRightHeld;
            rightContent = RanBotWidgets.ScrollPanel(Body, Font,
                new Vector4(Pad + LeftW + Gap, Pad, RightW, PanelH), Scale,
                Tr.T("ไอเทมที่ใช้"), out unusedRight, out unusedRightHeld);

            Rebuild();
        }

        public override void Show()
        {
            base.Show();
            // Sync runs before Rebuild, so the rows drawn on each opening read the settings as
            // they are after it.
            RanWarPotionSettings.Sync();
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

            // Saves the scroll offset and restores it at the end, so clicking a block header,
            // which rebuilds everything, does not jump the list to the top.
            float keep = leftContent.anchoredPosition.y;
            for (int i = leftContent.childCount - 1; i >= 0; i--)
                Destroy(leftContent.GetChild(i).gameObject);

            float width = RanBotWidgets.PanelInner(LeftW);
            float y = 0f;

            RanBotWidgets.Check(leftContent, Font, new Vector4(0, y, width, RowH), Scale,
                Tr.T("เปิดเติมยาออโต้"), delegate { return RanWarPotionSettings.Enabled; },
                delegate(bool on) { RanWarPotion.SetEnabled(on); },
                Tr.T("แยกจากบอท ไม่ต้องเปิดออโต้ล่า"));
            // After the check the height so far is 40+5+6 = 51. Each block adds 45+53 = 98, so y
            // ends at 345 and the content height is (345+10)×Scale.
            y += RowH + RowGap + 6f;

            y = Block(Bar.Hp, "HP", width, y);
            y = Block(Bar.Mp, "MP", width, y);
            y = Block(Bar.Sp, "SP", width, y);

            leftContent.sizeDelta = new Vector2(width * Scale, (y + Pad) * Scale);
            leftContent.anchoredPosition = new Vector2(0f, keep);
        }

        /// <summary>A selectable row (the bar whose potion is being shown)
        /// above its "use below" control. Returns the next y.</summary>
        private float Block(Bar bar, string title, float width, float y)
        {
            // The click and slider closures use this copy of the bar.
            Bar captured = bar;
            RanBotWidgets.Opens(leftContent, Font, new Vector4(0, y, width, RowH), Scale,
                title + (shown == bar ? "  ●" : string.Empty), ItemCaption(bar),
                delegate { shown = captured; Rebuild(); });
            y += RowH + RowGap;

            RanBotWidgets.Range(leftContent, Font, new Vector4(0, y, width, RowH), Scale,
                Tr.T("ใช้เมื่อต่ำกว่า"), 0f, 95f, Percent(bar),
                delegate(float v) { SetPercent(captured, Mathf.RoundToInt(v)); RanWarPotionSettings.Save(); },
                delegate(float v)
                {
                    int n = Mathf.RoundToInt(v);
                    // 0 or less shows as Off. For example, 37.6 rounds to 38 and shows as "38%".
                    return n <= 0 ? Tr.Pick("ปิด", "Off") : string.Format("{0}%", n);
                });
            y += RowH + RowGap + 8f;
            return y;
        }

        private void RebuildRight()
        {
            if (rightContent == null) return;

            for (int i = rightContent.childCount - 1; i >= 0; i--)
                Destroy(rightContent.GetChild(i).gameObject);

            float width = RanBotWidgets.PanelInner(RightW);
            float y = 0f;

            RanBotWidgets.Label(rightContent, Font, "Head",
                new Vector4(2f, y, width - 4f, 16f), Scale,
                Tr.F("สำหรับหลอด {0}", BarName(shown)), 11, TextAnchor.MiddleLeft,
                RanBotWidgets.Accent)
                .fontStyle = FontStyle.Bold;
            y += 20f;

            // A pair of (0,0) means automatic, so that row is checked when no specific potion is
            // set.
            var chosen = Item(shown);
            y = ItemRow(width, y, 0, 0, Tr.T("อัตโนมัติ (ขวดแรงสุดในกระเป๋า)"),
                chosen.Mid == 0 && chosen.Sid == 0);

            var bag = BagPotionsFor(shown);
            foreach (var item in bag)
                y = ItemRow(width, y, item.MainId, item.SubId, item.Name,
                    chosen.Mid == item.MainId && chosen.Sid == item.SubId);

            // The automatic row is still there when the bag has no matching potion. Only this note
            // is added.
            if (bag.Count == 0)
            {
                RanBotWidgets.Label(rightContent, Font, "NoBag",
                    new Vector4(4f, y, width - 8f, RowH), Scale,
                    Tr.T("ไม่มียาชนิดนี้ในกระเป๋า"), 10, TextAnchor.MiddleLeft,
                    RanBotWidgets.InkSoft);
                y += RowH + RowGap;
            }

            rightContent.sizeDelta = new Vector2(width * Scale, (y + Pad) * Scale);
            // Unlike the left panel, the list scrolls back to the top on every rebuild.
            rightContent.anchoredPosition = Vector2.zero;
        }

        private float ItemRow(float width, float y, int mid, int sid, string label, bool on)
        {
            // Captured when the row is built, so a click writes to the bar the row was drawn for.
            Bar bar = shown;
            // The (0,0) automatic row has no icon. Other rows are indented 34 units to leave room
            // for a 28-unit icon placed at x=2.
            bool hasIcon = mid != 0 || sid != 0;
            float indent = hasIcon ? 34f : 0f;
            RanBotWidgets.Check(rightContent, Font, new Vector4(indent, y, width - indent, RowH),
                Scale, label, delegate { return on; },
                delegate
                {
                    SetItem(bar, mid, sid);
                    RanWarPotionSettings.Save();
                    Rebuild();
                });

            if (hasIcon)
            {
                // The icon is drawn only when the item is found in the table and has a sprite.
                // Otherwise the indented gap stays empty.
                var item = RanItemTable.Get(mid, sid);
                Sprite icon = item != null ? item.Icon : null;
                if (icon != null)
                {
                    RectTransform box = Place(rightContent,
                        string.Format("Icon{0}_{1}", mid, sid),
                        new Vector4(2f, y + 4f, 28f, 28f));
                    Image img = box.gameObject.AddComponent<Image>();
                    img.sprite = icon;
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                }
            }
            return y + RowH + RowGap;
        }

        // ---------------------------------------------------------- data ----

        private static string ItemCaption(Bar bar)
        {
            var chosen = Item(bar);
            if (chosen.Mid == 0 && chosen.Sid == 0) return Tr.T("อัตโนมัติ");
            var item = RanItemTable.Get(chosen.Mid, chosen.Sid);
            // An item that is not in the table is shown by its id pair, for example "(7,12)".
            return item == null ? string.Format("({0},{1})", chosen.Mid, chosen.Sid) : item.Name;
        }

        private static string BarName(Bar bar)
        {
            switch (bar)
            {
                case Bar.Mp: return "MP";
                case Bar.Hp: return "HP";
                // Bar.Sp and any other value fall through to SP. Percent, SetPercent, Item and
                // SetItem do the same.
                default: return "SP";
            }
        }

        private static List<RanItemTable.Item> BagPotionsFor(Bar bar)
        {
            var found = new List<RanItemTable.Item>();
            foreach (var owned in GameSession.Bag)
            {
                var item = RanItemTable.Get(owned.MainId, owned.SubId);
                // Skips entries that are not in the table, are not drugs, or are pet food.
                if (item == null || !item.IsDrug || item.IsPetFood) continue;
                // Passes the bar as its enum index (Hp=0, Mp=1, Sp=2), so the order of the Bar
                // enum matters here.
                if (!RanWarPotion.Restores(item, (int)bar)) continue;
                // Several bag stacks of one potion are listed only once, matched by their main and
                // sub id.
                if (found.Exists(delegate(RanItemTable.Item x)
                        { return x.MainId == item.MainId && x.SubId == item.SubId; })) continue;
                found.Add(item);
            }
            // Sorts the strongest potion first. If neither potion is stronger than the other, the
            // result is 0, and List.Sort is not stable, so such potions may come out in any order.
            found.Sort(delegate(RanItemTable.Item a, RanItemTable.Item b)
            {
                if (RanWarPotion.Stronger(a, b)) return -1;
                if (RanWarPotion.Stronger(b, a)) return 1;
                return 0;
            });
            return found;
        }

        private static int Percent(Bar bar)
        {
            switch (bar)
            {
                case Bar.Mp: return RanWarPotionSettings.MpPercent;
                case Bar.Hp: return RanWarPotionSettings.HpPercent;
                default: return RanWarPotionSettings.SpPercent;
            }
        }

        private static void SetPercent(Bar bar, int value)
        {
            switch (bar)
            {
                case Bar.Hp: RanWarPotionSettings.HpPercent = value; return;
                case Bar.Mp: RanWarPotionSettings.MpPercent = value; return;
                default: RanWarPotionSettings.SpPercent = value; return;
            }
        }

        /// <summary>
        /// Returns the chosen potion ids for the bar. (0,0) stands for automatic.
        /// </summary>
        private static (int Mid, int Sid) Item(Bar bar)
        {
            switch (bar)
            {
                case Bar.Hp:
                    return (RanWarPotionSettings.HpItemMid, RanWarPotionSettings.HpItemSid);
                case Bar.Mp:
                    return (RanWarPotionSettings.MpItemMid, RanWarPotionSettings.MpItemSid);
                default:
                    return (RanWarPotionSettings.SpItemMid, RanWarPotionSettings.SpItemSid);
            }
        }

        /// <summary>
        /// Sets both ids for the bar and does not save. ItemRow calls Save right after it.
        /// </summary>
        private static void SetItem(Bar bar, int mid, int sid)
        {
            switch (bar)
            {
                case Bar.Hp: RanWarPotionSettings.HpItemMid = mid; RanWarPotionSettings.HpItemSid = sid; return;
                case Bar.Mp: RanWarPotionSettings.MpItemMid = mid; RanWarPotionSettings.MpItemSid = sid; return;
                default: RanWarPotionSettings.SpItemMid = mid; RanWarPotionSettings.SpItemSid = sid; return;
            }
        }
    }
}
