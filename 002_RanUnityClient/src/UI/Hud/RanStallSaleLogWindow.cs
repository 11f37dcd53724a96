/*
 * Shows the shop's sale log as a scrollable list of rows under a total line. Show checks the
 * offline vending feature, opens the window, asks the market client for a fresh log and redraws
 * from the cached log. The SaleLogChanged event redraws again when the log changes. Each redraw
 * discards all rows and lays them out again from the top, with Row returning the y where the next
 * row starts. The handlers are subscribed only while the component is enabled, and the window
 * hides itself if the feature is switched off while open.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Ep1;

namespace RanUnityClient.UI.Hud
{
    /// <summary>ประวัติการขายของร้าน: รายการขายรอบที่ server บันทึกไว้ เพิ่มใหม่อยู่ บน</summary>
    public sealed class RanStallSaleLogWindow : RanAtlasWindow
    {
        /// <summary>
        /// Scroll content that rows are parented to; it stays null until BuildContent runs, which
        /// Rebuild checks for.
        /// </summary>
        private RectTransform content;
        private const float Pad = 8f, RowH = 46f, Gap = 5f;

        protected override string Title => Tr.T("ประวัติการขายของร้าน");
        private const string FeatureKey = "offline_vend";
        protected override Vector2 ClientSize => new Vector2(560, 320);
        protected override float HeightFraction => 0.86f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0, 0, ClientSize.x, ClientSize.y), Scale,
                RanBotWidgets.Ground, true);
            RectTransform view = Place(Body, "Scroll",
                new Vector4(Pad, Pad, ClientSize.x - Pad * 2, ClientSize.y - Pad * 2));
            view.gameObject.AddComponent<RectMask2D>();
            GameObject cg = new GameObject("Content", typeof(RectTransform));
            cg.transform.SetParent(view, false);
            content = cg.GetComponent<RectTransform>();
            // Anchoring and pivoting at the top-left lets rows be placed by a y that grows
            // downward from zero, so the list scrolls from its top.
            content.anchorMin = content.anchorMax = new Vector2(0, 1);
            content.pivot = new Vector2(0, 1);
            ScrollRect sr = view.gameObject.AddComponent<ScrollRect>();
            view.gameObject.AddComponent<RanScrollDragSurface>();
            sr.content = content;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Elastic;
            sr.scrollSensitivity = 26f;
            Rebuild();
        }

        private void OnFeature(string k, bool on)
        {
            // Only a switch-off of this window's own feature closes it; other keys and switch-ons
            // are ignored.
            if (!on && k == FeatureKey && IsOpen) Hide();
        }

        public override void Show()
        {
            // If the guard refuses, the window stays closed and no request is sent.
            if (!Ep7FeatureState.Guard(FeatureKey)) return;
            base.Show();
            RanMarketClient.RequestSaleLog();
            Rebuild();
        }

        private void OnEnable()
        {
            RanMarketClient.SaleLogChanged += Rebuild;
            Ep7FeatureState.Changed += OnFeature;
        }

        private void OnDisable()
        {
            RanMarketClient.SaleLogChanged -= Rebuild;
            Ep7FeatureState.Changed -= OnFeature;
        }

        private void Rebuild()
        {
            // Events or Show can arrive before BuildContent has created the content, so nothing is
            // drawn then.
            if (content == null) return;
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float rowW = ClientSize.x - Pad * 2;
            float y = 0f;
            IReadOnlyList<RanMarketClient.SaleRecord> log = RanMarketClient.SaleLog;
            long sum = 0;
            for (int i = 0; i < log.Count; i++) sum += log[i].Price;
            RanBotWidgets.Label(content, Font, "Sum", new Vector4(6, y, rowW - 6, 22), Scale,
                log.Count == 0 ? Tr.T("ยังไม่มีรายการขาย") : Tr.F("ขายไปแล้ว {0} รายการ  •  รวม {1:N0}", log.Count, sum),
                11, TextAnchor.MiddleLeft, RanBotWidgets.Live).fontStyle = FontStyle.Bold;
            y += 31f;
            // Walks the log backwards, so its last entry is drawn first, at the top.
            for (int i = log.Count - 1; i >= 0; i--)
                y = Row(rowW, y, log[i], i);
            // Layout works in unscaled units and the content size in scaled ones. For example, two
            // rows give y = 31 + 2 × 51 = 133, so the height is (133 + 8) × Scale. The position
            // reset scrolls back to the top.
            content.sizeDelta = new Vector2(rowW * Scale, (y + 8f) * Scale);
            content.anchoredPosition = Vector2.zero;
        }

        private float Row(float width, float y, RanMarketClient.SaleRecord row, int index)
        {
            Image plate = RanBotWidgets.Plate(content, "Row" + index, new Vector4(0, y, width, RowH),
                Scale, RanBotWidgets.Row, false);
            RanItemTable.Item item = RanItemTable.Get(row.MainId, row.SubId);
            // Items missing from the table are shown by their main/sub ids.
            string name = item != null ? item.Name : (row.MainId + "/" + row.SubId);
            RanBotWidgets.Label(plate.rectTransform, Font, "Name", new Vector4(10, 4, width - 130, 16),
                Scale, row.Number > 1 ? (name + " x" + row.Number) : name, 10,
                TextAnchor.MiddleLeft, RanBotWidgets.Ink).fontStyle = FontStyle.Bold;
            RanBotWidgets.Label(plate.rectTransform, Font, "Who", new Vector4(10, 23, width - 130, 15),
                Scale, Tr.F("ผู้ซื้อ: {0}  •  ", string.IsNullOrEmpty(row.Buyer) ? "-" : row.Buyer) +
                       row.WhenLocal.ToString("dd/MM HH:mm"), 8, TextAnchor.MiddleLeft,
                RanBotWidgets.InkSoft);
            RanBotWidgets.Label(plate.rectTransform, Font, "Price",
                new Vector4(width - 122, 4, 112, 38), Scale, "" + row.Price.ToString("N0"), 12,
                TextAnchor.MiddleRight, RanBotWidgets.Live).fontStyle = FontStyle.Bold;
            // Each row advances y by its height plus the gap, 51 units.
            return y + RowH + Gap;
        }
    }
}
