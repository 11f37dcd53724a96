/*
 * Shows a short-lived list of green "received item xN" lines at the HUD's item-feed anchor
 * whenever the combined worn-plus-bag count of an item rises. Attach creates the object and Build
 * sets up ten reusable text slots, then subscribes to GameSession.ItemsChanged. On each change,
 * OnItemsChanged totals the current items, compares them with a stored baseline, pushes one line
 * per increased item and replaces the baseline. The first snapshot after items arrive only sets
 * the baseline, so existing inventory is not announced. Update expires lines after five seconds of
 * unscaled time and invalidates the baseline while items are not received.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>ข้อความ "ได้รับ ชื่อไอเทม xN" ที่ปรากฏชั่วคราวเมื่อจำนวนไอเทมเพิ่มขึ้น.</summary>
    public sealed class RanItemGainFeed : MonoBehaviour
    {
        private const int MaxLines = 10;
        private const float LifeSeconds = 5f;
        private const int FontSize = 19;

        private static readonly Color GainGreen = new Color(0.42f, 1f, 0.45f, 1f);

        private readonly List<(string text, float born)> lines = new List<(string, float)>();
        private readonly Dictionary<long, int> baseline = new Dictionary<long, int>();
        private bool baselineValid;
        private Text[] slots;
        private Font font;
        private float scale = 1f;

        public static RanItemGainFeed Attach(RectTransform root, Font font, float scale)
        {
            var go = new GameObject("ItemGainFeed", typeof(RectTransform));
            go.transform.SetParent(root, false);
            var rt = go.GetComponent<RectTransform>();
            var a = RanHudLayout.AnchorOf("itemfeed");
            rt.anchorMin = a; rt.anchorMax = a;
            rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = RanHudLayout.Pos("itemfeed") * scale;
            rt.sizeDelta = RanHudLayout.Size("itemfeed") * scale;
            var feed = go.AddComponent<RanItemGainFeed>();
            feed.font = font;
            // Only font and outline sizing use this clamped value; the position and size above use
            // the raw scale.
            feed.scale = Mathf.Max(0.1f, scale);
            feed.Build(rt);
            return feed;
        }

        private void Build(RectTransform rt)
        {
            // Each slot gets an equal share of the height, e.g. a 200-unit-high feed gives 20 per
            // line.
            float lineH = rt.sizeDelta.y / MaxLines;
            slots = new Text[MaxLines];
            for (int i = 0; i < MaxLines; i++)
            {
                var go = new GameObject("L" + i, typeof(RectTransform), typeof(Text));
                go.transform.SetParent(rt, false);
                var line = go.GetComponent<RectTransform>();
                line.anchorMin = new Vector2(0f, 0f); line.anchorMax = new Vector2(1f, 0f);
                line.pivot = new Vector2(0f, 0f);   // anchor ล่าง — บรรทัดใหม่ (index 0) อยู่ล่างสุด
                // Slot i sits i line-heights above the bottom, so slot 0, which holds the newest
                // line, is lowest.
                line.anchoredPosition = new Vector2(0f, i * lineH);
                line.sizeDelta = new Vector2(0f, lineH);
                var t = go.GetComponent<Text>();
                t.font = font;
                // Example: scale 0.4 gives 19 × 0.4 = 7.6, rounded to 8, then raised to the
                // minimum of 9.
                t.fontSize = Mathf.Max(9, Mathf.RoundToInt(FontSize * scale));
                t.fontStyle = FontStyle.Bold;
                t.alignment = TextAnchor.MiddleLeft;
                t.color = GainGreen;
                t.raycastTarget = false;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                var o = go.AddComponent<Outline>();
                o.effectColor = new Color(0f, 0f, 0f, 0.95f);
                o.effectDistance = new Vector2(1.2f, -1.2f) * Mathf.Max(1f, scale);
                go.SetActive(false);
                slots[i] = t;
            }
            Network.GameSession.ItemsChanged += OnItemsChanged;
            // If items arrived before the feed was built, this sets the baseline now so the next
            // change has something to compare against.
            if (Network.GameSession.ItemsReceived) OnItemsChanged();
        }

        private void OnDestroy() => Network.GameSession.ItemsChanged -= OnItemsChanged;

        /// <summary>
        /// The main id fills the upper 32 bits and the sub id's raw bits the lower 32; the uint
        /// cast stops a negative sub id from sign-extending over the main id.
        /// </summary>
        private static long Key(int mid, int sid) => ((long)mid << 32) | (uint)sid;

        private static Dictionary<long, int> Totals()
        {
            var t = new Dictionary<long, int>();
            foreach (var it in Network.GameSession.Worn)
            {
                var k = Key(it.MainId, it.SubId);
                t.TryGetValue(k, out var v);
                // A stack with a count of zero or less still counts as one, and the same item worn
                // and in the bag is summed.
                t[k] = v + Mathf.Max(1, it.Count);
            }
            foreach (var it in Network.GameSession.Bag)
            {
                var k = Key(it.MainId, it.SubId);
                t.TryGetValue(k, out var v);
                t[k] = v + Mathf.Max(1, it.Count);
            }
            return t;
        }

        /// <summary>เทียบยอดรวมกับ baseline แล้วแสดงไอเทมที่เพิ่มขึ้น; ครั้งแรกตั้ง baseline อย่างเดียว.</summary>
        private void OnItemsChanged()
        {
            var now = Totals();
            if (baselineValid)
            {
                foreach (var kv in now)
                {
                    // A key absent from the baseline reads as 0, so a newly seen item reports its
                    // whole count; lower counts and removed items produce no line.
                    baseline.TryGetValue(kv.Key, out var before);
                    int delta = kv.Value - before;
                    if (delta <= 0) continue;
                    int mid = (int)(kv.Key >> 32), sid = (int)(kv.Key & 0xFFFFFFFF);
                    // When the item table has no entry, a translated main/sub id label is shown
                    // instead.
                    var name = World.RanItemTable.Get(mid, sid)?.Name ?? Tr.F("ไอเทม {0}/{1}", mid, sid);
                    Push(delta > 1 ? Tr.F("ได้รับ {0} x{1}", name, delta) : Tr.F("ได้รับ {0}", name));
                }
            }
            // The baseline becomes the full new snapshot, so an item that disappears and later
            // returns is reported again as a gain.
            baseline.Clear();
            foreach (var kv in now) baseline[kv.Key] = kv.Value;
            baselineValid = true;
        }

        private void Push(string text)
        {
            // When all ten lines are in use, the oldest line (the last index) is dropped before
            // the newest is inserted at index 0.
            if (lines.Count >= MaxLines) lines.RemoveAt(lines.Count - 1);
            lines.Insert(0, (text, Time.unscaledTime));
            Render();
        }

        private void Update()
        {
            // ออกจากเกม → รีเซ็ต baseline.
            if (!Network.GameSession.ItemsReceived) baselineValid = false;
            if (lines.Count == 0) return;
            bool changed = false;
            // Iterating backwards keeps RemoveAt from shifting entries that have not been checked
            // yet.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime - lines[i].born >= LifeSeconds)
                {
                    lines.RemoveAt(i);
                    changed = true;
                }
            }
            if (changed) Render();
        }

        private void Render()
        {
            for (int i = 0; i < slots.Length; i++)
            {
                bool on = i < lines.Count;
                slots[i].gameObject.SetActive(on);
                // Hidden slots keep their old text, which is harmless because they are inactive.
                if (on) slots[i].text = lines[i].text;
            }
        }
    }
}
