/*
 * Shows a contribution-point shop for one NPC, filled from a server list packet and kept in one
 * shared window. HandleList reads the packet, copies the tabs and items into the window, selects
 * the first tab, builds the tab buttons, draws the rows and opens the window. Rebuild redraws the
 * header and rows whenever a tab is clicked, the window redraws, or money or points change. A
 * purchase first shows a confirm dialog and only then sends the buy request. ShowSample builds a
 * packet by hand, feeds it through HandleList, and then switches the window to sample mode.
 */
using System.Collections.Generic;
using RanUnityClient.Ep1;
using Wire = RanUnityClient.Ep1.Ep1Wire;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// ร้านแต้มผลงาน: รายการสินค้าจาก server (10709) แบ่งตามแท็บ
    /// </summary>
    public sealed class Ep7ContributionShopWindow : Ep7Window
    {
        /// <summary>
        /// The handler is registered once for the type and acts on the shared instance, so it only
        /// hides a window that exists and is open.
        /// </summary>
        static Ep7ContributionShopWindow()
        {
            // จบอีเวนต์ → ฟีเจอร์ปิด → ร้านก็ต้องปิดตาม
            Ep7FeatureState.Changed += (k, on) =>
            {
                if (!on && k == FeatureKey && instance != null && instance.IsOpen) instance.Hide();
            };
        }

        // ไม่โชว์ร้านตอนอีเวนต์ปิด
        private const string FeatureKey = "contribution_shop";
        /// <summary>
        /// HandleList and ShowIfLoaded both open through this override, so while the feature is off
        /// the shop cannot be opened by either path.
        /// </summary>
        public override void Show() { if (!Ep7FeatureState.Guard(FeatureKey)) return; base.Show(); }
        protected override string Title => Word("NPC_CONTRIBUTION_SHOP_TEXT", 0, Tr.T("ร้านแต้มผลงาน"));
        protected override float Width => 400f;
        protected override float Height => 470f;
        protected override float HeaderH => 72f;
        protected override float FooterH => 0f;

        /// <summary>
        /// The one shop window; Get(ref instance, ...) creates or reuses it, and every static entry
        /// point and event handler goes through it.
        /// </summary>
        private static Ep7ContributionShopWindow instance;

        /// <summary>
        /// This is the NPC id from the last list; ShowIfLoaded compares against it and AskBuy sends
        /// it with the purchase.
        /// </summary>
        private int gaeaId;
        /// <summary>
        /// Holds a tab id, not an index, and is compared with Row.Type; it is -1 when the list has
        /// no tabs.
        /// </summary>
        private int tab = -1;
        private string shopTitle = string.Empty;
        private readonly List<(int id, string name)> tabs = new();
        private readonly List<Row> items = new();
        private readonly List<RanHudButton> tabButtons = new();
        private RectTransform tabBar;

        /// <summary>
        /// ShowSample sets this flag and HandleList clears it; while set, Money is a fixed figure
        /// and confirming a purchase sends nothing.
        /// </summary>
        private bool sample;

        /// <summary>
        /// One item entry from the packet: Type is the tab id it belongs to, Mid/Sid identify the
        /// item, and Contri/Gold are its two prices.
        /// </summary>
        private struct Row
        {
            public int Type;
            public int Mid;
            public int Sid;
            public long Contri;
            public long Gold;
            public bool Random;
        }

        protected override void BuildExtra()
        {
            var head = (RectTransform)Header.transform;
            head.sizeDelta = new Vector2(head.sizeDelta.x, 28f * Scale);

            tabBar = Place(Body, "Tabs", new Vector4(8f, 34f, RowWidth, 34f));

            // เงินหรือแต้มเปลี่ยน → วาดรายการใหม่
            GameSession.MoneyChanged += () => { if (instance != null && instance.IsOpen) instance.Rebuild(); };
            Ep7Net.PointsChanged += () => { if (instance != null && instance.IsOpen) instance.Rebuild(); };
        }

        // package: GaeaId · Title · Tabs[] · Items[]
        public static void HandleList(byte[] p, Transform canvas = null)
        {
            // The read order must match the sender and ShowSample: gaea, title, tab count, tabs
            // (id, name), item count, then rows (Type, Mid, Sid, Contri, Gold, Random).
            var r = new Wire.Reader(p, 0);
            int gaea = r.I32();
            string title = r.Str16();
            int tabCount = r.I32();
            var tabs = new List<(int, string)>();
            // Both loops stop once the reader runs short, and the Short check below then drops the
            // whole packet before the window is touched.
            for (int i = 0; i < tabCount && !r.Short; i++) tabs.Add((r.I32(), r.Str16()));

            int count = r.I32();
            var items = new List<Row>();
            for (int i = 0; i < count && !r.Short; i++)
            {
                items.Add(new Row
                {
                    Type = r.I32(), Mid = r.I32(), Sid = r.I32(),
                    Contri = r.I64(), Gold = r.I64(), Random = r.Bool(),
                });
            }
            if (r.Short)
            {
                Debug.LogWarning($"[ep7] 10709 สั้นเกิน len={p?.Length ?? 0}");
                return;
            }

            // If no window can be obtained, the parsed list is discarded.
            var shop = Get(ref instance, canvas);
            if (shop == null) return;

            shop.gaeaId     = gaea;
            shop.sample     = false;
            shop.shopTitle  = title;

            shop.tabs.Clear();  shop.tabs.AddRange(tabs);
            shop.items.Clear(); shop.items.AddRange(items);

            // Each new list resets the selection to the first tab's id.
            shop.tab = shop.tabs.Count > 0 ? shop.tabs[0].id : -1;
            shop.BuildTabs();
            shop.Rebuild();
            shop.Show();
        }

        // คุยกับ NPC เดิมที่โหลดรายการไว้แล้ว ก็เปิดร้านให้เลย
        public static void ShowIfLoaded(int npc)
        {
            // This sends no request; it only reopens a closed window that already holds this NPC's
            // list.
            if (instance != null && instance.gaeaId == npc && !instance.IsOpen) instance.Show();
        }

        private void BuildTabs()
        {
            // ร้านแค่แท็บเดียวไม่ต้องแสดงแถบแท็บ
            foreach (var b in tabButtons) Destroy(b.gameObject);
            tabButtons.Clear();
            if (tabs.Count <= 1) return;

            // Worked example: with a RowWidth of 384, 2 tabs give 188 wide, which is capped at
            // 120, while 4 tabs give 92; each button sits at x = i*(w+4).
            float w = Mathf.Min(120f, RowWidth / tabs.Count - 4f);
            for (int i = 0; i < tabs.Count; i++)
            {
                var (id, name) = tabs[i];
                // An empty tab name falls back to the tab's 1-based position. The lambda captures
                // the tab id, so a click selects by id.
                tabButtons.Add(Button(tabBar, "ctab" + i, i * (w + 4f), 0, w, 32, string.IsNullOrEmpty(name) ? (i + 1).ToString() : name,
                    Ep1ListWindow.BtnGrey, () => { tab = id; Rebuild(); }));
            }
        }

        private long Contribution => Ep7Net.ContributionPoint;
        private long Money => sample ? 25000000L : GameSession.Money;

        protected override void Redraw() { Rebuild(); }

        private void Rebuild()
        {
            string status = Word("NPC_CONTRIBUTION_SHOP_TEXT", 3, Tr.T("แต้มผลงาน")) + $" {Contribution:N0}    "
                          + Word("NPC_CONTRIBUTION_SHOP_TEXT", 4, Tr.T("เงิน")) + $" {Money:N0}";
            Header.text = string.IsNullOrEmpty(shopTitle) ? status : shopTitle + "    " + status;

            // BuildTabs makes one button per tab in order, so index i matches tabs[i]; when there
            // is one tab or none, the list is empty and nothing is coloured.
            for (int i = 0; i < tabButtons.Count; i++)
                tabButtons[i].SetFaceColor(tabs[i].id == tab ? Ep1ListWindow.BtnBlue : Ep1ListWindow.BtnGrey);

            ClearRows();

            // ไม่มีของตรงแท็บที่เลือกเลย → แสดงทุกอัน
            bool matched = false;
            foreach (var c in items) if (c.Type == tab) { matched = true; break; }

            float textW = RowWidth;
            int shown = 0;
            foreach (var c in items)
            {
                // Filtering applies only with several tabs and at least one item of the selected
                // type. In the sample, tab 0 shows 3 rows and tab 1 shows 2.
                if (tabs.Count > 1 && matched && c.Type != tab) continue;
                // The row is copied into a local so that each buy button's lambda captures its own
                // row.
                var row = c;

                var panel = AddRow(54f, out _);
                ItemIcon(panel, 6, 8, 38, row.Mid, row.Sid);
                var (name, col) = ItemTitle(row.Mid, row.Sid, Ep1ListWindow.TextOn);
                var title = Label(panel, 50, 3, textW - 150, 24, name, col, 12, TextAnchor.MiddleLeft);
                title.fontStyle = FontStyle.Bold;

                // Both prices must be covered. This only sets the colours: the buy button still
                // opens AskBuy when the item is unaffordable.
                bool affordable = Contribution >= row.Contri && Money >= row.Gold;
                Label(panel, 50, 27, textW - 150, 22,
                    $"C: {row.Contri:N0} / G: {row.Gold:N0}",
                    affordable ? Ep1ListWindow.Good : Ep1ListWindow.Bad, 11, TextAnchor.MiddleLeft);

                Button(panel, "buy", textW - 92, 8, 84, 38, Word("NPC_CONTRIBUTION_SHOP_TEXT", 1, Tr.T("ซื้อ")),
                    affordable ? Ep1ListWindow.BtnGreen : Ep1ListWindow.BtnGrey, () => AskBuy(row));
                shown++;
            }

            if (shown == 0) InfoRow(Tr.T("ร้านนี้ไม่มีสินค้า"), Ep1ListWindow.TextDim, 34f);
        }

        private void AskBuy(Row row)
        {
            string item = ItemTitle(row.Mid, row.Sid, Ep1ListWindow.TextOn).name;
            string q = Ep7Net.Text("NPC_CONTRIBUTION_SHOP_PURCHASE_QUESTION", Tr.T("ซื้อไอเทม %s หรือไม่?"));
            // The NPC id is taken now, so the confirm callback buys from the NPC that was shown
            // when asked, even if a new list arrives meanwhile.
            int npc = gaeaId;
            RanConfirmDialog.Ask(Word("NPC_CONTRIBUTION_SHOP_TEXT", 2, Tr.T("ยืนยันการซื้อ")),
                Ep7Net.Printf(q, item) + $"\nC: {row.Contri:N0} / G: {row.Gold:N0}", () =>
            {
                if (!sample) Ep7Net.SendContributionShopBuy(npc, row.Mid, row.Sid);
            });
        }

        public static void ShowSample(Transform canvas)
        {
            Ep7Net.SetSampleState(12500L, 0, null);

            using var p = Wire.W();
            // Gaea 0 and an empty title, so the header shows only the status text.
            p.I32(0).Str16(string.Empty);
            var tabs = new[] { (0, Tr.T("อาวุธ")), (1, Tr.T("ของใช้")) };
            p.I32(tabs.Length);
            foreach (var (t, n) in tabs) p.I32(t).Str16(n);

            var rows = new[]
            {
                (0, 304, 2,    5000L,  1000000L),
                (0, 304, 7,    5000L,  1000000L),
                (0, 304, 12,   20000L, 5000000L),
                (1, 303, 20,   300L,   10000L),
                (1, 303, 1,    50L,    1000L),
            };
            p.I32(rows.Length);
            foreach (var (t, m, s, c, g) in rows) p.I32(t).I32(m).I32(s).I64(c).I64(g).U8(1);

            HandleList(p.Bytes(), canvas);
            // Sample mode has to be set after HandleList, because HandleList clears it. Rebuild
            // then runs again so Money reads 25,000,000, which covers every sample gold price up
            // to 5,000,000.
            if (instance != null) { instance.sample = true; instance.Rebuild(); }
        }
    }
}
