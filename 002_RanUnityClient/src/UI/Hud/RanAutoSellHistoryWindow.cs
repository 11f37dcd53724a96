/*
 * Shows this session's auto-sell history as a scrolling list: a header with the count and total
 * earned, then one row per sale with a rebuy button. BuildContent creates the backing plate, a
 * masked scroll viewport and a top-anchored content rect, then calls Rebuild. Rebuild runs again
 * on every Show and whenever RanAutoSellHistory.Changed fires while the window is enabled. Each
 * time, it discards all rows and recreates them, stacking them with a running y offset that also
 * sizes the content. The shop id from NearestShop, where 0 means none, controls both the header
 * hint and whether each rebuy button works.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // The auto-sell history, on plain Ground chrome.
    // Every row is an item the bot sold this session, so the player can see what
    // it did, why, and what it fetched — and buy it back while it is still listed.
    public sealed class RanAutoSellHistoryWindow : RanAtlasWindow
    {
        /// <summary>
        /// Parent of every generated row; it stays null until BuildContent runs, which is why
        /// Rebuild returns early before then.
        /// </summary>
        RectTransform content;

        /// <summary>
        /// Layout values are unscaled client units; Scale is applied only when the content rect is
        /// sized.
        /// </summary>
        const float Pad = 8f, RowH = 58f, Gap = 5f;

        protected override string Title => Tr.T("ประวัติการขายรอบนี้");
        protected override bool JadeChrome => false;
        protected override Vector2 ClientSize => new Vector2(560, 320);
        protected override float HeightFraction => 0.86f;

        /// <summary>
        /// Search radius handed to RanCrowScan.Nearest; a shop NPC must be within it for rebuy to
        /// be offered.
        /// </summary>
        const float ShopRange = 200f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0, 0, ClientSize.x, ClientSize.y), Scale,
                                RanBotWidgets.Ground, withShadow: true);

            // Viewport is inset by Pad on every side, so the 560x320 client gives a 544x304 list
            // area.
            var scroll = Place(Body, "Scroll", new Vector4(Pad, Pad, ClientSize.x - 2 * Pad, ClientSize.y - 2 * Pad));
            scroll.gameObject.AddComponent<RectMask2D>();
            var c = new GameObject("Content", typeof(RectTransform));
            c.transform.SetParent(scroll, false);
            content = c.GetComponent<RectTransform>();
            // Top-left anchor and pivot let rows placed at increasing y run downward, and an
            // anchoredPosition of zero shows the top.
            content.anchorMin = content.anchorMax = new Vector2(0, 1);
            content.pivot = new Vector2(0, 1);

            var sr = scroll.gameObject.AddComponent<ScrollRect>();
            scroll.gameObject.AddComponent<RanScrollDragSurface>();
            sr.content = content;
            sr.viewport = scroll;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 26f;

            Rebuild();
        }

        // The window shows the live history every time it opens and, when a shop
        // is in range, asks it for a fresh rebuy list.
        public override void Show()
        {
            base.Show();
            int shop = NearestShop();
            if (shop != 0)
            {
                // The rebuy list request only goes out when a shop is in range; Rebuild below runs
                // at once with whatever history is already held.
                WorldNet.Instance?.SendRebuyListReq(shop);
            }
            Rebuild();
        }

        void OnEnable()
        {
            // Pairing this with OnDisable keeps the static event from calling Rebuild on a hidden
            // or destroyed window.
            RanAutoSellHistory.Changed += Rebuild;
        }

        void OnDisable()
        {
            RanAutoSellHistory.Changed -= Rebuild;
        }

        static int NearestShop()
        {
            var me = PlayerMovement.LocalPlayer;
            if (me == null)
            {
                return 0;
            }
            // Callers treat a result of 0 as "no shop nearby", which is also what a missing local
            // player yields.
            return RanCrowScan.Nearest(RanShopNpcTable.CrowIds, me.transform.position, ShopRange,
                                       false, Vector3.zero, 0f, out _);
        }

        public void Rebuild()
        {
            if (content == null)
            {
                return;
            }
            // Old rows are removed back to front before new ones are added; the loop index stays
            // valid because removal does not shift earlier children.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Destroy(content.GetChild(i).gameObject);
            }

            float width = ClientSize.x - 2 * Pad;
            float y = 0f;

            // Looked up again here rather than reused from Show, so rebuilds triggered by Changed
            // reflect where the player stands now.
            int shop = NearestShop();
            var head = RanBotWidgets.Plate(content, "Head", new Vector4(0, y, width, 44), Scale,
                                           new Color(0.10f, 0.13f, 0.17f), withShadow: false);
            RanBotWidgets.Label(head.rectTransform, Font, "Total", new Vector4(10, 3, width - 20, 16), Scale,
                                Tr.F("ขายไปแล้ว {0} ชิ้น  ได้ {1:N0}", RanAutoSellHistory.Count, RanAutoSellHistory.Earned),
                                11, TextAnchor.MiddleLeft, RanBotWidgets.Accent).fontStyle = FontStyle.Bold;
            RanBotWidgets.Label(head.rectTransform, Font, "Where", new Vector4(10, 21, width - 20, 20), Scale,
                                shop != 0 ? Tr.T("อยู่ใกล้ร้านค้า — กดซื้อคืนได้") : Tr.T("ต้องยืนใกล้ NPC ร้านค้าจึงจะซื้อคืนได้"),
                                9, TextAnchor.UpperLeft, shop != 0 ? RanBotWidgets.Live : RanBotWidgets.InkSoft);
            // Header is 44 tall plus a 9-unit gap, so the first row starts at y = 53.
            y += 53f;

            if (RanAutoSellHistory.Count == 0)
            {
                RanBotWidgets.Label(content, Font, "Empty", new Vector4(6, y, width - 6, RowH), Scale,
                                    Tr.T("รอบนี้ยังไม่ได้ขายอะไร"), 10, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += RowH + Gap;
            }

            // Walks Rows from last index to first, so the last stored entry is drawn at the top.
            for (int i = RanAutoSellHistory.Count - 1; i >= 0; i--)
            {
                y = Row(width, y, RanAutoSellHistory.Rows[i], shop);
            }

            // Height is the final y plus bottom padding: two rows give 53 + 2 × 63 + 8 = 187
            // units, times Scale.
            content.sizeDelta = new Vector2(width * Scale, (y + Pad) * Scale);
            // Resets the scroll to the top after every rebuild.
            content.anchoredPosition = Vector2.zero;
        }

        float Row(float width, float y, RanAutoSellHistory.Row row, int shop)
        {
            // The item Guid in the object name keeps rows for items with the same name
            // distinguishable.
            var box = RanBotWidgets.Plate(content, "Row" + row.Item.Guid, new Vector4(0, y, width, RowH),
                                          Scale, RanBotWidgets.Row, withShadow: false);

            const float BuyW = 66f;
            // Leaves room for the 66-wide button plus 20 of margin: 544 − 86 = 458 for the text.
            float textW = width - BuyW - 20f;

            RanBotWidgets.Label(box.rectTransform, Font, "Name", new Vector4(10, 3, textW, 15), Scale,
                                row.Name, 10, TextAnchor.MiddleLeft, RanBotWidgets.Ink).fontStyle = FontStyle.Bold;
            RanBotWidgets.Label(box.rectTransform, Font, "Opts", new Vector4(10, 19, textW, 14), Scale,
                                string.IsNullOrEmpty(row.Options) ? Tr.T("ไม่มีออปชัน") : row.Options,
                                8, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
            RanBotWidgets.Label(box.rectTransform, Font, "Why", new Vector4(10, 34, textW, 14), Scale,
                                Tr.F("{0}  •  ขายได้ {1:N0}", RanAutoSellRules.ReasonWord(row.Why), row.Price),
                                8, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);

            // Both conditions are captured into the click handler; they stay as they are until the
            // next Rebuild.
            bool canBuy = row.Rebuyable && shop != 0;
            var buy = RanBotWidgets.Button(box.rectTransform, Font, new Vector4(width - BuyW - 6f, 8, BuyW, 42),
                                           Scale, row.Rebuyable ? Tr.F("ซื้อคืน\n{0:N0}", row.RebuyPrice) : Tr.T("หมดแล้ว"),
                                           canBuy ? new Color(0.16f, 0.34f, 0.55f) : new Color(0.14f, 0.15f, 0.18f),
                                           () =>
                                           {
                                               // A greyed-out button still reacts to clicks,
                                               // showing a notice that names which condition is
                                               // missing.
                                               if (!canBuy)
                                               {
                                                   RanHudMobile.Instance?.ShowNotice(row.Rebuyable
                                                       ? Tr.T("ซื้อคืน: ต้องยืนใกล้ NPC ร้านค้า")
                                                       : Tr.T("ซื้อคืน: ของชิ้นนี้ไม่อยู่ในรายการแล้ว"));
                                                   return;
                                               }
                                               // The listed RebuyPrice is sent along with the shop
                                               // and item Guid.
                                               WorldNet.Instance?.SendRebuyBuy(shop, row.Item.Guid, row.RebuyPrice);
                                           });
            if (buy.Label != null)
            {
                // Scales the button font but never lets it drop below MinFont.
                buy.Label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
                buy.Label.color = canBuy ? Color.white : RanBotWidgets.InkSoft;
            }

            // Each row advances y by 58 + 5 = 63.
            return y + RowH + Gap;
        }
    }
}
