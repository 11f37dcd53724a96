/*
 * Shows a select box's candidates as rows and runs a two-tap choice. The first tap on a row
 * highlights it and swaps its caption for a confirm prompt. A second tap on the same row sends the
 * box's ids, guid and the row index, then locks the rows. The lock ends on one of four answer
 * codes, on any inventory change, or after a five-second timeout, and each path clears the
 * highlight through Unwait. ShowFor is the entry point: it checks the item, subscribes the two
 * static events once, rebuilds the rows and shows the window.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // The prize list of a select box in the player's bag: every candidate is shown as a row,
    // the player taps one row, taps it again to confirm, and the choice is sent to the server.
    // The result arrives as an inventory change.
    public sealed class RanSelectBoxWindow : RanAtlasWindow
    {
        private static readonly Color GroundBack = Ep1Theme.A(Ep1Theme.Panel, 0.98f);
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;

        // Pressed row once it is picked: raised behind a confirm prompt.
        private static readonly Color RowPicked = new Color(0.30f, 0.26f, 0.10f, 1f);

        /// <summary>
        /// Layout constants in unscaled units; RowH is multiplied by Scale where a row's height is
        /// set.
        /// </summary>
        private static class Design
        {
            public const float Width = 300f, Height = 360f, Pad = 8f;
            public const float RowH = 44f, Icon = 34f;
        }

        protected override string Title { get { return Tr.T("เลือกของรางวัล"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float BackdropAlpha { get { return 0.35f; } }
        protected override float HeightFraction { get { return 0.62f; } }
        protected override float MaxScreenFraction { get { return 0.80f; } }

        private RectTransform listContent;
        private readonly List<GameObject> rowPool = new List<GameObject>();
        private GameSession.OwnedItem box;
        /// <summary>
        /// Index into def.Box of the highlighted row, or -1 for none. The same index addresses
        /// rowBacks and rowHints and is the position sent to the server.
        /// </summary>
        private int pickedPos = -1;

        private readonly List<RanHudButton> rowBacks = new List<RanHudButton>();
        // The caption under each row's name, so picking a new row can relight it.
        private readonly List<Text> rowHints = new List<Text>();
        /// <summary>
        /// Each row's original count caption, so Pick can restore it when the highlight moves away
        /// or clears.
        /// </summary>
        private readonly List<string> rowHintText = new List<string>();

        // Between sending the answer and reading its result, further taps are ignored.
        private bool waiting;
        /// <summary>
        /// Keeps repeated ShowFor calls from subscribing the static events twice, and lets
        /// OnDestroy skip unsubscribing when nothing was subscribed.
        /// </summary>
        private bool hooked;
        // Time.unscaledTime when the choice was sent.
        private float waitingSince;
        private const float WaitTimeout = 5f;

        public void ShowFor(GameSession.OwnedItem owned)
        {
            RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
            // A missing definition or a non-select-box item returns early and leaves the previous
            // box and rows untouched.
            if (def == null || !def.IsSelectBox) return;
            box = owned;
            // Reopening cancels a pending wait, so a late answer to an earlier send is dropped by
            // the waiting check in OnAnswered.
            waiting = false;
            pickedPos = -1;

            if (!hooked)
            {
                hooked = true;
                GameSession.ItemsChanged += OnItemsChanged;
                WorldNet.ItemActionAnswered += OnAnswered;
            }

            Rebuild(def);
            Show();
        }

        protected override void BuildContent()
        {
            // Full-size image that takes raycasts, so taps on empty parts of the window stop here
            // instead of reaching what lies behind.
            Image ground = Place(Body, "Ground", new Vector4(0, 0, Design.Width, Design.Height))
                .gameObject.AddComponent<Image>();
            ground.color = GroundBack;
            ground.raycastTarget = true;

            // The prize list: one row per candidate, scrolled when it outgrows the window.
            RectTransform viewport = Place(Body, "List",
                new Vector4(Design.Pad, Design.Pad, Design.Width - Design.Pad * 2, Design.Height - Design.Pad * 2));
            viewport.gameObject.AddComponent<RectMask2D>();
            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport, false);
            listContent = content.GetComponent<RectTransform>();
            // Anchored to the top edge and stretched across the width, with a top pivot, so growth
            // from the size fitter extends downward and the list starts at its first row.
            listContent.anchorMin = new Vector2(0, 1);
            listContent.anchorMax = new Vector2(1, 1);
            listContent.pivot = new Vector2(0.5f, 1);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;
            VerticalLayoutGroup vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.childControlWidth = true;
            // Rows get their width from the layout but their height from their own LayoutElement;
            // the ContentSizeFitter sums those heights into the scrollable content height.
            vlg.childControlHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.spacing = 3f * Scale;
            ContentSizeFitter fit = content.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 20f;
        }

        private void OnAnswered(int code)
        {
            // The answer event is static and fires even when nothing was sent or the window is
            // closed; both cases are ignored.
            if (!IsOpen || !waiting) return;
            // Any other code leaves the rows locked until an inventory change or the timeout in
            // Update.
            switch (code)
            {
                case 11:
                case 21:
                case 22:
                case 23:
                    Unwait();
                    break;
            }
        }

        private void Unwait()
        {
            waiting = false;
            // Pick(-1) matches no row, so every row returns to its plain colour and its original
            // caption.
            Pick(-1);
        }

        private void Pick(int pos)
        {
            pickedPos = pos;
            for (int i = 0; i < rowBacks.Count; i++)
            {
                bool on = i == pos;
                rowBacks[i].SetFaceColor(on ? RowPicked : RowBack);
                rowHints[i].text = on ? Tr.T("แตะอีกครั้งเพื่อยืนยันรับชิ้นนี้") : rowHintText[i];
                rowHints[i].color = on ? RanDraggableWindow.GoldText : TextDim;
            }
        }

        private void OnItemsChanged()
        {
            if (!IsOpen) return;
            Unwait();   // the roll landed (or the box broke) -- picking is over either way
            // The box is tracked by guid. If a stack with a positive count remains, box is
            // refreshed to it (a count of 3 becoming 2, say) and the window stays open. Otherwise
            // it hides.
            foreach (GameSession.OwnedItem o in GameSession.Bag)
                if (o.Guid == box.Guid && o.Count > 0) { box = o; return; }
            Hide();
        }

        private void Rebuild(RanItemTable.Item def)
        {
            // Rows and all parallel lists are cleared together, so index i means the same
            // candidate in def.Box, rowBacks, rowHints and rowHintText.
            foreach (GameObject row in rowPool) Destroy(row);
            rowPool.Clear();
            rowBacks.Clear();
            rowHints.Clear();
            rowHintText.Clear();
            pickedPos = -1;

            float contentW = Design.Width - Design.Pad * 2;
            for (int i = 0; i < def.Box.Length; i++)
            {
                int selPos = i;   // the closure must capture this row, not the loop's last value
                RanItemTable.Item.BoxEntry entry = def.Box[i];
                // The candidate may be absent from the item table. Its row then shows no icon, a
                // "(main,sub)" name in the default colour, and has no hold-to-inspect.
                RanItemTable.Item chosen = RanItemTable.Get(entry.MainId, entry.SubId);

                GameObject row = new GameObject("Row" + i.ToString(), typeof(RectTransform));
                row.transform.SetParent(listContent, false);
                LayoutElement le = row.AddComponent<LayoutElement>();
                le.preferredHeight = Design.RowH * Scale;
                le.minHeight = Design.RowH * Scale;
                Image back = row.AddComponent<Image>();
                back.color = RowBack;
                back.raycastTarget = true;
                RanPartyWindowParts.Outline(row.GetComponent<RectTransform>(), RowEdge);

                // Icon, the name, and the count caption.
                RectTransform r = row.GetComponent<RectTransform>();
                Image icon = Place(r, "Icon",
                        new Vector4(5f, 5f, Design.Icon, Design.Icon))
                    .gameObject.AddComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                icon.sprite = chosen != null ? chosen.Icon : null;
                icon.enabled = icon.sprite != null;
                // Hold to inspect the candidate.
                if (chosen != null) RanItemPeek.Set(icon, entry.MainId, entry.SubId);

                // With width 300 and pad 8, contentW is 284, so the name and count fields are 284
                // - 34 - 20 = 230 wide. They start at 46 to clear the 34-unit icon placed at 5.
                Text name = TextAt(r, "Name", new Vector4(46f, 3f, contentW - 34f - 20f, 20f),
                                   chosen != null ? chosen.Name : string.Format("({0},{1})", entry.MainId, entry.SubId),
                                   TextAnchor.MiddleLeft, TextOn);
                // The font grows with Scale but never drops below MinFont.
                name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                name.fontStyle = FontStyle.Bold;
                if (chosen != null) name.color = RanItemColors.Rank(chosen.Level);
                Text hint = TextAt(r, "Count", new Vector4(46f, 23f, contentW - 34f - 20f, 18f),
                                   string.Format("x{0}", entry.Count), TextAnchor.MiddleLeft, TextDim);
                hint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
                rowHints.Add(hint);
                rowHintText.Add(hint.text);

                RanHudButton rb = row.AddComponent<RanHudButton>();
                rb.Id = "selbox_row" + i.ToString();
                rb.Init(back, null, null);
                rowBacks.Add(rb);
                rb.Released += () =>
                {
                    // While waiting, a tap only shows a notice; nothing is picked or sent.
                    if (waiting) { RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังรอเซิร์ฟเวอร์...")); return; }
                    // A tap on an unhighlighted row only moves the highlight. Only a second tap on
                    // the already-highlighted row goes on to send.
                    if (pickedPos != selPos)
                    {
                        Pick(selPos);
                        return;
                    }
                    // Without a network instance the tap does nothing and the highlight stays, so
                    // the player can tap again later.
                    if (WorldNet.Instance == null) return;
                    waiting = true;
                    waitingSince = Time.unscaledTime;
                    // Replaces the confirm prompt with a waiting caption; Unwait later restores
                    // the count text through Pick(-1).
                    rowHints[selPos].text = Tr.T("กำลังรอเซิร์ฟเวอร์...");
                    WorldNet.Instance.SendOpenSelectBox(box.MainId, box.SubId,
                                                        box.Guid, selPos);
                };
                rowPool.Add(row);
            }
        }

        private void OnDestroy()
        {
            if (!hooked) return;   // never opened: there is nothing subscribed
            GameSession.ItemsChanged -= OnItemsChanged;
            WorldNet.ItemActionAnswered -= OnAnswered;
        }

        /// <summary>
        /// Unscaled time keeps the timeout running even when Time.timeScale is zero. For example, a
        /// choice sent at 100.0 unlocks on the first frame after 105.0.
        /// </summary>
        private void Update()
        {
            // An answer that never arrives must not leave the rows locked forever.
            if (waiting && Time.unscaledTime - waitingSince > WaitTimeout) Unwait();
        }
    }
}
