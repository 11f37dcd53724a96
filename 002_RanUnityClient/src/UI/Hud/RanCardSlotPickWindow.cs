/*
 * Lets the player choose which card from the bag fills one of three card quick slots, or clear
 * that slot. BuildContent builds the scroll panel once. Every Show, including the one ShowFor
 * makes after clamping the slot, rebuilds the rows from the current bag and the slot's current
 * card. BagCards merges bag stacks into one entry per card, and each Row writes the choice to
 * RanCardQuickSlots and closes the window.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Picks which card occupies a Sub-tile quick slot.</summary>
    public sealed class RanCardSlotPickWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 420f;
            public const float Height = 320f;
            public const float Pad = 10f;
            public const float RowH = 44f;
            public const float RowGap = 5f;
        }

        private RectTransform content;

        /// <summary>
        /// Quick slot index, clamped to 0..2 by ShowFor and shown to the player as 1..3.
        /// </summary>
        private int slot;

        protected override string Title
        {
            get
            {
                return Tr.T("เลือกบัตรลงช่อง");
            }
        }

        protected override Vector2 ClientSize
        {
            get
            {
                return new Vector2(420f, 320f);
            }
        }

        protected override float HeightFraction
        {
            get
            {
                return 0.72f;
            }
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, 420f, 320f), Scale, RanBotWidgets.Ground, raycast: true);
            ScrollRect scroll;
            RanScrollHeld _;
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(10f, 10f, 400f, 300f), Scale, Tr.T("บัตรในกระเป๋า"), out scroll, out _);
        }

        /// <summary>Opens the picker for a slot.</summary>
        public void ShowFor(int cardSlot)
        {
            // Out-of-range input is clamped rather than refused, so 5 becomes slot 2.
            slot = Mathf.Clamp(cardSlot, 0, 2);
            Show();
        }

        /// <summary>The content scroll is created once, so a second open must refill it or it shows the first open's bag forever.</summary>
        public override void Show()
        {
            base.Show();
            Rebuild();
        }

        private void Rebuild()
        {
            if (content == null)
            {
                return;
            }
            // Old rows and icons are destroyed first, so repeated opens do not stack rows on top
            // of each other.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(content.GetChild(i).gameObject);
            }
            float width = RanBotWidgets.PanelInner(Design.Width - 2f * Design.Pad);
            float y = 0f;

            RanBotWidgets.Label(content, Font, "Head", new Vector4(2f, y, width - 4f, 16f), Scale,
                Tr.F("ช่องที่ {0}", new object[] { slot + 1 }), 11, TextAnchor.MiddleLeft, RanBotWidgets.Accent).fontStyle = FontStyle.Bold;
            y += 20f;

            (int current, int units) = RanCardQuickSlots.Get(slot);
            y = Row(width, y, 0, 0, Tr.T("ว่าง (ไม่ใส่อะไร)"), 0, current == 0 && units == 0);

            // One row per distinct card, with its count folded in.
            List<KeyValuePair<RanItemTable.Item, int>> owned = BagCards();
            foreach (KeyValuePair<RanItemTable.Item, int> o in owned)
            {
                RanItemTable.Item c = o.Key;
                int cards = o.Value;
                y = Row(width, y, c.MainId, c.SubId, c.Name, cards, current == c.MainId && units == c.SubId);
            }
            if (owned.Count == 0)
            {
                RanBotWidgets.Label(content, Font, "Empty", new Vector4(4f, y, width - 8f, 44f), Scale,
                    Tr.T("ไม่มีบัตรในกระเป๋า"), 10, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += 49f;
            }
            // The height follows the rows actually drawn plus padding, scaled to pixels. Resetting
            // the position shows the list from its top on each open.
            content.sizeDelta = new Vector2(width * Scale, (y + Design.Pad) * Scale);
            content.anchoredPosition = Vector2.zero;
        }

        // An empty slot has no icon, so its row is not indented.
        private float Row(float width, float y, int mid, int sid, string label, int count, bool on)
        {
            // The id pair 0 and 0 marks the clear row; any other pair is a card.
            bool hasItem = mid != 0 || sid != 0;
            float indent = hasItem ? 38f : 0f;
            // A count above one is appended, so a card held 3 times shows its name followed by x3.
            string shown = count > 1 ? label + "  x" + count : label;
            RanBotWidgets.Check(content, Font, new Vector4(indent, y, width - indent, Design.RowH), Scale, shown,
                () => { return on; }, delegate (bool _)
                {
                    if (hasItem)
                    {
                        RanCardQuickSlots.Set(slot, mid, sid);
                    }
                    else
                    {
                        RanCardQuickSlots.Clear(slot);
                    }
                    Hide();
                });
            if (hasItem)
            {
                Sprite icon = RanItemTable.Get(mid, sid)?.Icon;
                if (icon != null)
                {
                    // The 32-wide icon sits inside the 38 indent, to the left of the row's check
                    // control.
                    Image image = Place(content, string.Format("Icon{0}_{1}", mid, sid), new Vector4(2f, y + 4f, 32f, 32f)).gameObject.AddComponent<Image>();
                    image.sprite = icon;
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                }
            }
            return y + Design.RowH + Design.RowGap;
        }

        private static List<KeyValuePair<RanItemTable.Item, int>> BagCards()
        {
            // One entry per (main,sub) with the folded count, sorted by type, then name.
            List<KeyValuePair<RanItemTable.Item, int>> cards = new List<KeyValuePair<RanItemTable.Item, int>>();
            foreach (GameSession.OwnedItem stack in GameSession.Bag)
            {
                RanItemTable.Item item = RanItemTable.Get(stack.MainId, stack.SubId);
                if (item == null || !item.IsCardSlotItem)
                {
                    continue;
                }
                int i = cards.FindIndex((KeyValuePair<RanItemTable.Item, int> x) => { return x.Key.MainId == item.MainId && x.Key.SubId == item.SubId; });
                // A stack count of zero or less still counts as one card. For example, stacks of 2
                // and 0 of the same card merge into 3.
                int units = Mathf.Max(1, stack.Count);
                if (i >= 0)
                {
                    cards[i] = new KeyValuePair<RanItemTable.Item, int>(cards[i].Key, cards[i].Value + units);
                }
                else
                {
                    cards.Add(new KeyValuePair<RanItemTable.Item, int>(item, units));
                }
            }
            // Sorts by TypeId, then by ordinal name comparison, so the order does not depend on
            // the culture setting.
            cards.Sort((KeyValuePair<RanItemTable.Item, int> a, KeyValuePair<RanItemTable.Item, int> b) =>
            {
                int c = a.Key.TypeId.CompareTo(b.Key.TypeId);
                return c == 0 ? string.CompareOrdinal(a.Key.Name, b.Key.Name) : c;
            });
            return cards;
        }
    }
}
