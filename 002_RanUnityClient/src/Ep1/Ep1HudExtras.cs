/*
 * Builds two rows of quickslot cells on the HUD, one bound to consumables and one to emote items,
 * plus a round button that shows or hides the emote row. Create lays out the trays and cells, and
 * fills the shared static cell list. It also hooks Refresh to the slot store and bag change events
 * and attaches a per-frame Ticker to the root. A press on a cell records its start time. Either
 * the Ticker turns a long hold into a binding prompt through Pick, or the release uses or binds
 * the slot. Refresh redraws every cell from the slot store and the bag contents.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Quickslot trays beside the action cluster: a six-cell consumable tray
    /// and a six-cell emote tray opened by a round button. Both trays and the
    /// button register as HUD layout elements, so HUD Edit can move and scale them.
    /// </summary>
    public static class Ep1HudExtras
    {
        /// <summary>
        /// HUD scale applied by Px to every layout size, set once per Create; at 1.5 a 48 px cell
        /// becomes 72 px.
        /// </summary>
        private static float scale = 1f;
        /// <summary>
        /// Shared by Refresh, the Ticker and the cell callbacks; holds the potion cells first
        /// (slots 0 to 5), then the emote cells.
        /// </summary>
        private static readonly List<Cell> cells = new List<Cell>();
        /// <summary>
        /// Kept so the toggle button's handler can flip this tray's active state.
        /// </summary>
        private static RectTransform emoteTray;

        private static float Px(float v) { return v * scale; }

        /// <summary>Builds both trays and the emote button under the HUD root.</summary>
        public static void Create(RectTransform root, float hudScale)
        {
            // Stored before any Px call so all sizes below use the new scale.
            scale = hudScale;
            // Emptied so a repeated Create does not leave earlier cells in the list that Refresh
            // and the Ticker walk.
            cells.Clear();
            // Left-middle anchor for every tray and the button, so y offsets are measured from the
            // vertical centre of the root.
            Vector2 corner = new Vector2(0f, 0.5f);

            // consumables
            RectTransform tray = Panel(root, "Ep1PotionTray", corner, new Vector2(Px(150f), Px(-20f)), new Vector2(Px(304f), Px(54f)));
            // Six 48 px cells at a 50 px pitch with 2 px padding: the last cell starts at 2 + 5*50
            // = 252 and ends at 300, inside the 304 px tray.
            for (int i = 0; i < 6; i++)
            {
                MakeCell(tray, i, false, new Vector2(Px(2f + i * 50f), Px(2f)), Px(48f));
            }

            // Registering makes the tray movable and scalable in HUD Edit under the given id.
            RanHudLayoutElement.Register(tray, "ep1Potion", "ถาดยา EP1", scale);

            // emote trigger, its tray opens above it
            RanHudButton toggle = RoundButton(root, "ep1EmoteBtn", corner, new Vector2(Px(484f), Px(-20f)), Px(50f), RanMenuIcons.Get("emote"), "☺");
            // Same x and size as the potion tray but 40 px up instead of 20 px down, so it sits 60
            // px higher, just above the 54 px potion tray.
            emoteTray = Panel(root, "Ep1EmoteTray", corner, new Vector2(Px(150f), Px(40f)), new Vector2(Px(304f), Px(54f)));
            for (int i = 0; i < 6; i++)
            {
                MakeCell(emoteTray, i, true, new Vector2(Px(2f + i * 50f), Px(2f)), Px(48f));
            }
            // Starts hidden; only the toggle button's release shows it.
            emoteTray.gameObject.SetActive(false);
            toggle.Released += () => emoteTray.gameObject.SetActive(!emoteTray.gameObject.activeSelf);
            // Wraps the existing button transform as a layout element rather than registering a
            // separate panel.
            RanHudLayoutElement.Wrap("ep1Emote", "ปุ่มอีโมจิ EP1", scale, toggle.transform as RectTransform);

            RanHudLayoutElement.Register(emoteTray, "ep1EmoteTray", "ถาดอีโมจิ EP1", scale);

            // Ties the button to the "emoticon" feature flag held by Ep7FeatureState.
            Ep7FeatureState.Bind(toggle.gameObject, "emoticon");

            // Unsubscribing first keeps a single Refresh handler on each event even when Create
            // runs more than once.
            Ep1QuickSlots.Changed -= Refresh;
            Ep1QuickSlots.Changed += Refresh;
            GameSession.ItemsChanged -= Refresh;
            GameSession.ItemsChanged += Refresh;

            // Reuses a Ticker already on the root, so repeated Create calls do not stack several
            // Update loops over the same list.
            Ticker ticker = root.gameObject.GetComponent<Ticker>();
            if (ticker == null) { ticker = root.gameObject.AddComponent<Ticker>(); }
            ticker.enabled = true;
            // Initial draw, so the cells show bound icons and counts before any change event
            // arrives.
            Refresh();
        }

        /// <summary>
        /// Creates a translucent backdrop panel pivoted on its left edge, so pos.x is the tray's
        /// left side.
        /// </summary>
        private static RectTransform Panel(RectTransform root, string name, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            Image bg = go.AddComponent<Image>();
            bg.color = new Color(Ep1Theme.Deep.r, Ep1Theme.Deep.g, Ep1Theme.Deep.b, 0.35f);
            // Not a raycast target, so taps reach the cell buttons and do not stop at the
            // backdrop.
            bg.raycastTarget = false;
            return rt;
        }

        /// <summary>
        /// Creates a square, centre-pivoted HUD button of diameter d, skinned by Ep1Theme, with a
        /// text label only when no icon sprite is available.
        /// </summary>
        private static RanHudButton RoundButton(RectTransform root, string id, Vector2 anchor, Vector2 pos, float d, Sprite icon, string fallback)
        {
            GameObject go = new GameObject("Button_" + id, typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            go.transform.SetParent(root, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(d, d);
            Image bg = go.GetComponent<Image>();
            Ep1Theme.DiamondArt(bg, icon, true);
            Text label = null;
            if (icon == null)
            {
                GameObject lab = new GameObject("Label", typeof(RectTransform));
                lab.transform.SetParent(go.transform, false);
                RectTransform lrt = lab.GetComponent<RectTransform>();
                lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
                lrt.offsetMin = lrt.offsetMax = Vector2.zero;
                label = lab.AddComponent<Text>();
                label.font = RanFont.Main;
                // Label font scales with the button: d = 50 gives round(21) = 21.
                label.fontSize = Mathf.RoundToInt(d * 0.42f);
                label.alignment = TextAnchor.MiddleCenter;
                label.fontStyle = FontStyle.Bold;
                label.text = fallback;
                label.color = Ep1Theme.Gold;
                label.raycastTarget = false;
            }
            RanHudButton b = go.GetComponent<RanHudButton>();
            b.Id = id;
            // Hands the background and optional label to the button.
            b.Init(bg, null, label);
            return b;
        }

        /// <summary>
        /// Creates one slot button with an inset icon and a bottom-right count. It adds the cell to
        /// the shared list and wires tap, hold and right-click handling.
        /// </summary>
        private static void MakeCell(RectTransform parent, int slot, bool emote, Vector2 pos, float size)
        {
            GameObject go = new GameObject((emote ? "Emote" : "Potion") + slot, typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            // The cell is always vertically centred in the tray; only the horizontal offset is
            // taken from pos.
            rt.anchoredPosition = new Vector2(pos.x, 0f);
            rt.sizeDelta = new Vector2(size, size);
            Image bg = go.GetComponent<Image>();
            Ep1Theme.SkinSlot(bg, false);
            bg.color = new Color(1f, 1f, 1f, 0.9f);

            GameObject icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(go.transform, false);
            RectTransform irt = icon.GetComponent<RectTransform>();
            irt.anchorMin = Vector2.zero; irt.anchorMax = Vector2.one;
            // Icon inset is 10% of the cell on each side, for example 4.8 px on a 48 px cell.
            irt.offsetMin = new Vector2(size * 0.1f, size * 0.1f);
            irt.offsetMax = new Vector2(-size * 0.1f, -size * 0.1f);
            Image img = icon.AddComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;

            GameObject count = new GameObject("Count", typeof(RectTransform));
            count.transform.SetParent(go.transform, false);
            RectTransform crt = count.GetComponent<RectTransform>();
            crt.anchorMin = Vector2.zero; crt.anchorMax = Vector2.one;
            crt.offsetMin = new Vector2(2f, 1f);
            crt.offsetMax = new Vector2(-3f, -1f);
            Text t = count.AddComponent<Text>();
            t.font = RanFont.Main;
            // Count size is 26% of the cell with a floor of 9: a 48 px cell gives round(12.48) =
            // 12, and a 24 px cell would give 6, raised to 9.
            t.fontSize = Mathf.Max(9, Mathf.RoundToInt(size * 0.26f));
            t.alignment = TextAnchor.LowerRight;
            t.color = Color.white;
            t.raycastTarget = false;
            Outline ol = count.AddComponent<Outline>();
            ol.effectColor = Color.black;

            Cell cell = new Cell { Slot = slot, Emote = emote, Icon = img, Count = t };
            cells.Add(cell);

            RanHudButton rb = go.GetComponent<RanHudButton>();
            rb.Id = (emote ? "ep1emote" : "ep1potion") + slot;
            rb.Init(bg, null, null);
            // Press starts the hold timer read by the Ticker and clears any earlier long-hold
            // flag.
            rb.Pressed += () => { cell.DownAt = Time.unscaledTime; cell.Long = false; };
            rb.Released += () =>
            {
                // Stopping the timer here keeps the Ticker from firing after the finger lifts.
                cell.DownAt = -1f;
                // A hold that already opened the binding prompt must not also use or rebind the
                // slot on release.
                if (cell.Long) { return; }
                // A tap on an empty slot asks what to bind; a tap on a bound slot uses it.
                if (emote ? Ep1QuickSlots.Emote[cell.Slot].Empty : Ep1QuickSlots.Action[cell.Slot].Empty)
                {
                    Pick(cell.Slot, cell.Emote);
                }
                else if (cell.Emote) { Ep1QuickSlots.UseEmote(cell.Slot); }
                else { Ep1QuickSlots.UseAction(cell.Slot); }
            };
            // Right-click always opens the binding prompt, bound or not.
            rb.RightPressed += () => Pick(cell.Slot, cell.Emote);
        }

        /// <summary>Tap an empty cell, hold a cell, or right-click it, to bind it.</summary>
        public static void Pick(int slot, bool emote)
        {
            // rows and options are filled in step, so options[i] describes rows[i] for every item
            // index.
            List<GameSession.OwnedItem> rows = new List<GameSession.OwnedItem>();
            List<Ep1ChoiceWindow.Choice> options = new List<Ep1ChoiceWindow.Choice>();
            HashSet<long> kindsShown = new HashSet<long>();
            foreach (GameSession.OwnedItem row in GameSession.Bag)
            {
                RanItemTable.Item item = RanItemTable.Get(row.MainId, row.SubId);
                // Rows with no guid or no stock are skipped.
                if (row.Guid == 0L || row.Count <= 0) { continue; }
                if (emote ? !Ep1QuickSlots.FitsEmote(item) : !Ep1QuickSlots.FitsAction(item)) { continue; }
                // One entry per kind: the slot references by (mid,sid), so two
                // identical rows would offer the same thing twice.
                long kind = ((long)row.MainId << 16) | (uint)row.SubId;
                if (!kindsShown.Add(kind)) { continue; }
                rows.Add(row);
                options.Add(Ep1ChoiceWindow.Choice.Item(row, null));
            }
            Ep1QuickSlots.Slot current = emote ? Ep1QuickSlots.Emote[slot] : Ep1QuickSlots.Action[slot];
            // The clear entry is offered only for a bound slot and is always appended last, after
            // every item option.
            bool canClear = !current.Empty;
            if (canClear) { options.Add(Ep1ChoiceWindow.Choice.Of(Tr.Pick("ล้างช่องนี้", "Clear this slot"), null)); }
            Ep1ChoiceWindow.Show(emote ? Tr.Pick("ช่องอีโมจิ", "Emoticon slot") : Tr.Pick("ช่องไอเทม", "Item slot"),
                emote
                    ? Tr.Pick("เลือกไอเทมอีโมจิ (ชนิด 88)", "Pick an emoticon item")
                    : Tr.Pick("เลือกยา / บัตรคืนเมือง / บัตรวาร์ป / บัตรสัตว์เลี้ยง", "Pick a potion, recall, teleport or pet card"),
                options,
                i =>
                {
                    // The last index means the clear entry only when it was added; otherwise it is
                    // an item and indexes rows directly.
                    if (canClear && i == options.Count - 1)
                    {
                        if (emote) { Ep1QuickSlots.ClearEmote(slot); } else { Ep1QuickSlots.ClearAction(slot); }
                        return;
                    }
                    if (emote) { Ep1QuickSlots.SetEmote(slot, rows[i]); } else { Ep1QuickSlots.SetAction(slot, rows[i]); }
                },
                Tr.Pick("ไม่มีไอเทมที่ใส่ช่องนี้ได้ในกระเป๋า", "Nothing in the bag fits this slot"));
        }

        /// <summary>Redraw icons, counts and usability from the store and the bag.</summary>
        public static void Refresh()
        {
            // Cells whose icon is gone are skipped.
            foreach (Cell c in cells)
            {
                if (c.Icon == null) { continue; }
                Ep1QuickSlots.Slot s = c.Emote ? Ep1QuickSlots.Emote[c.Slot] : Ep1QuickSlots.Action[c.Slot];
                RanItemTable.Item item = s.Empty ? null : RanItemTable.Get(s.Mid, s.Sid);
                c.Icon.sprite = item != null ? item.Icon : null;
                c.Icon.enabled = c.Icon.sprite != null;
                // A bound slot shows how many of that kind are in the bag, "0" included; an empty
                // slot shows no count.
                int have = s.Empty ? 0 : Ep1QuickSlots.CountInBag(s.Mid, s.Sid);
                c.Count.text = s.Empty ? string.Empty : have.ToString();
                // A bound item with none left in the bag is drawn at 35% opacity.
                c.Icon.color = have > 0 ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            }
        }

        /// <summary>
        /// Per-cell state: which slot of which row it shows, its icon and count widgets, and the
        /// hold timer used by the Ticker.
        /// </summary>
        private sealed class Cell
        {
            public int Slot;
            public bool Emote;
            public Image Icon;
            public Text Count;
            /// <summary>
            /// Set once a hold has opened the prompt, so the release that follows is ignored.
            /// </summary>
            public bool Long;
            /// <summary>
            /// Press time in unscaled seconds; -1 means not pressed.
            /// </summary>
            public float DownAt = -1f;
        }

        // Hold-to-bind: a cell held for 0.45 s opens the binding choice.
        private sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Runs every frame over all cells; unscaled time keeps holds working while game time
            /// is slowed or paused.
            /// </summary>
            private void Update()
            {
                foreach (Cell c in cells)
                {
                    if (c.DownAt < 0f || c.Long) { continue; }
                    if (Time.unscaledTime - c.DownAt >= 0.45f)
                    {
                        // Marked before Pick so the prompt opens once per hold, not again on each
                        // later frame.
                        c.Long = true;
                        Pick(c.Slot, c.Emote);
                    }
                }
            }
        }
    }
}
