/*
 * Shows a tabbed NPC shop from the list packet and sends a purchase request once the player
 * confirms. Handle either reports a purchase result or parses the shop id, title, shop type, tabs
 * and items. It stores them on the shared window from Ensure, selects the first tab, builds the
 * tab buttons and calls Rebuild to draw the rows. A tab click only changes the selected id and
 * rebuilds, while a money change refreshes just the header. The "npc_shop" feature flag gates
 * opening and hides an open shop when it is turned off.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>NPC ร้านค้าแบบแท็บ (9740): เลือกแท็บ แล้วซื้อ (9741 → 9742)</summary>
    public sealed class Ep1NpcShopExWindow : Ep1ListWindow
    {
        /// <summary>
        /// Feedback keys indexed by the purchase result code, with 0 meaning purchased.
        /// </summary>
        private static readonly string[] PurchaseKeys =
        {
            "EMNPCSHOP_PURCHASE_FB_PURCHASED",
            "EMNPCSHOP_PURCHASE_FB_INVALID_ITEM",
            "EMNPCSHOP_PURCHASE_FB_INVALID_CROW",
            "EMNPCSHOP_PURCHASE_FB_INVALID_SHOPITEM",
            "EMNPCSHOP_PURCHASE_FB_INVALID_SHOPTYPE",
            "EMNPCSHOP_PURCHASE_FB_NOT_MONEY",
            "EMNPCSHOP_PURCHASE_FB_NOT_INVEN_SPACE",
        };

        static Ep1NpcShopExWindow()
        {
            // ปิดสูตร "ร้านค้า NPC" → ปิดร้าน
            Ep7FeatureState.Changed += (k, on) =>
            {
                // Only switching off this shop's own feature key hides it.
                if (!on && k == FeatureKey && instance != null && instance.IsOpen) instance.Hide();
            };
        }

        private static Ep1NpcShopExWindow instance;
        private const string FeatureKey = "npc_shop";
        public override void Show()
        {
            if (!Ep7FeatureState.Guard(FeatureKey)) return;
            base.Show();
        }


        private int gaeaId;
        private int shopType;
        /// <summary>
        /// Selected tab id, matched against Row.Type; it is -1 when the server sends no tabs.
        /// </summary>
        private int tab = -1;
        private string title = string.Empty;
        private readonly List<(int Id, string Name)> tabs = new List<(int Id, string Name)>();
        /// <summary>
        /// Row is a struct, so each button lambda and AskBuy work on their own copy of the row.
        /// </summary>
        private struct Row
        {
            public int Type;
            public int Mid;
            public int Sid;
            public long Price;
            public long ActPoint;
            public bool Random;
            public bool InIsf;
        }
        private readonly List<Row> items = new List<Row>();

        protected override string Title => Tr.Pick("ร้านค้า NPC", "NPC shop");
        protected override float Width => 380f;
        protected override float Height => 440f;
        protected override float HeaderH => 62f;
        private RectTransform tabBar;
        private readonly List<RanHudButton> tabButtons = new List<RanHudButton>();

        protected override void BuildExtra()
        {
            // Tab buttons are parented to this strip, which is placed 30 units down inside Body.
            tabBar = Place(Body, "Tabs", new Vector4(8f, 30f, RowWidth, 28f));
            GameSession.MoneyChanged += () =>
            {
                // A money change redraws only the header text; price colours keep the balance from
                // the last Rebuild.
                if (instance != null && instance.IsOpen) instance.RefreshHeader();
            };
        }

        public static void Handle(uint msgType, byte[] p)
        {
            if (msgType == 9742u)
            {
                // The result is read directly from the first four bytes; a null or shorter payload
                // reads as code 0, which is reported as success.
                int code = p != null && p.Length >= 4 ? BitConverter.ToInt32(p, 0) : 0;
                Ep1Protocol.Say(Ep1Protocol.FbText(PurchaseKeys, code), code == 0);
                return;
            }
            var r = new Ep1Wire.Reader(p);
            int gae = r.I32();
            string title = r.Str16();
            int shopType = r.U16();
            int nTab = r.I32();
            var tabs = new List<(int, string)>();
            // Each tab entry is an id followed by its name.
            for (int i = 0; i < nTab && !r.Short; i++) tabs.Add((r.I32(), r.Str16()));
            int n = r.I32();
            var rows = new List<Row>();
            for (int i = 0; i < n && !r.Short; i++)
                rows.Add(new Row
                {
                    Type = r.I32(), Mid = r.I32(), Sid = r.I32(), Price = r.I64(),
                    Random = r.Bool(), ActPoint = r.I64(), InIsf = r.Bool(),
                });
            // A truncated packet is logged and discarded, which leaves the current shop contents
            // untouched.
            if (r.Short) { Debug.LogWarning($"[ep1] 9740 สั้นเกิน len={p?.Length ?? 0}"); return; }
            var w = Ep1ListWindow.Ensure(ref instance);
            if (w == null) return;
            w.gaeaId = gae; w.shopType = shopType; w.title = title;
            w.tabs.Clear(); w.tabs.AddRange(tabs);
            w.items.Clear(); w.items.AddRange(rows);
            // Every new list selects its first tab rather than the tab chosen before.
            w.tab = w.tabs.Count > 0 ? w.tabs[0].Id : -1;
            w.BuildTabs();
            w.Rebuild();
            w.Show();
        }

        private void RefreshHeader()
            => Header.text = string.IsNullOrEmpty(title)
                ? Tr.Pick($"เงิน {GameSession.Money:N0}", $"Gold {GameSession.Money:N0}")
                : title + "    " + Tr.Pick($"เงิน {GameSession.Money:N0}", $"Gold {GameSession.Money:N0}");

        private void BuildTabs()
        {
            foreach (var b in tabButtons) Destroy(b.gameObject);
            tabButtons.Clear();
            // With zero or one tab no buttons are drawn, and Rebuild then shows every item.
            if (tabs.Count <= 1) return;
            // Width is an even share of RowWidth minus a 4-unit gap, capped at 110: if RowWidth
            // were 364, three tabs would get 364/3 - 4 ≈ 117.3, which is capped to 110.
            float w = Mathf.Min(110f, RowWidth / tabs.Count - 4f);
            for (int i = 0; i < tabs.Count; i++)
            {
                // id is copied into a local so each button's lambda selects its own tab instead of
                // the loop's last one.
                int id = tabs[i].Id;
                string name = string.IsNullOrEmpty(tabs[i].Name) ? (i + 1).ToString() : tabs[i].Name;
                var b = Button(tabBar, "shoptab" + i, i * (w + 4f), 0f, w, 26f, name, BtnGrey,
                    () => { tab = id; Rebuild(); });
                tabButtons.Add(b);
            }
        }

        private void Rebuild()
        {
            RefreshHeader();
            // tabButtons was built from tabs in the same order, so index i pairs each button with
            // its tab.
            for (int i = 0; i < tabButtons.Count; i++)
                tabButtons[i].SetFaceColor(tabs[i].Id == tab ? BtnBlue : BtnGrey);
            ClearRows();
            // ถ้าแท็บนี้ไม่มีของ = แสดงทุกแท็บ (กรณีเซิร์ฟไม่ส่งจัดหมวด)
            bool any = false;
            foreach (var it in items)
                if (it.Type == tab) { any = true; break; }
            float w = RowWidth;
            foreach (var it0 in items)
            {
                // Items are filtered only when there are several tabs and the selected tab has at
                // least one item; otherwise the whole list is shown.
                if (tabs.Count > 1 && any && it0.Type != tab) continue;
                var it = it0;
                var row = AddRow(48f, out _);
                ItemIcon(row, 6f, 7f, 34f, it.Mid, it.Sid);
                var item = RanItemTable.Get(it.Mid, it.Sid);
                Label(row, 46f, 3f, w - 140f, 22f, NameOf(it.Mid, it.Sid),
                    item != null ? RanItemColors.Rank(item.Level) : TextOn, 12,
                    TextAnchor.MiddleLeft).fontStyle = FontStyle.Bold;
                // Only InIsf rows get a gold price and a usable Buy button; the price text turns
                // red when the item is not for sale or when Money is below Price.
                string price = it.InIsf ? Tr.Pick($"{it.Price:N0} ทอง", $"{it.Price:N0} gold") : Tr.Pick("ซื้อไม่ได้", "Not for sale");
                if (it.ActPoint > 0) price += Tr.Pick($" · แต้มกิจกรรม {it.ActPoint:N0}", $" · {it.ActPoint:N0} activity pts");
                Label(row, 46f, 25f, w - 140f, 18f, price,
                    it.InIsf && GameSession.Money >= it.Price ? TextDim : Bad, 10, TextAnchor.MiddleLeft);
                var buy = Button(row, "buy", w - 86f, 8f, 78f, 32f, Tr.Pick("ซื้อ", "Buy"), it.InIsf ? BtnGreen : BtnGrey, () => AskBuy(it));
                buy.Interactable = it.InIsf;
            }
        }

        private void AskBuy(Row row)
        {
            string q = RanGameText.GetOrNull("NPCSHOP_PURCHASE_QUESTION");
            // The server text's %s placeholder is replaced with the item name; when that text is
            // missing, a built-in phrase is used.
            string message = q != null
                ? q.Replace("%s", NameOf(row.Mid, row.Sid))
                : Tr.Pick("ซื้อ " + NameOf(row.Mid, row.Sid), "Buy " + NameOf(row.Mid, row.Sid));
            // The shop id and type are copied at ask time, so a new list arriving before
            // confirmation does not change the request.
            int npc = gaeaId, type = shopType;
            RanConfirmDialog.Ask(Tr.Pick("ซื้อไอเทม", "Purchase"),
                message + $"\n{row.Price:N0}",
                () => Ep1Wire.Send(NetMsgType.NET_MSG_NPCSHOP_EX_PURCHASE,
                    Ep1Wire.W().I32(npc).I32(row.Mid).I32(row.Sid).U16(type)));
        }
    }
}
