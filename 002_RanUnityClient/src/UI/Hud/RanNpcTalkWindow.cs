/*
 * Builds and refills an NPC dialogue panel on top of RanAtlasWindow. BuildContent creates the name
 * and random-time labels, a scrolling text well, a scrolling row list and a close button once;
 * ShowPage then fills them from a RanQuestState.TalkPage each time a page arrives. Each page
 * rebuilds its rows from scratch: an optional shop row, each visible TalkRow, then an ending row.
 * Tapping a talk row sends the page's GaeaId and the row's Glob through
 * RanQuestState.SendNpcTalkSelect. The shop, ending and close rows go through Hide, and a long
 * press on a quest-start row opens a reward tooltip built from RanQuestTable.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // NPC talk window, 500x583. It shows the NPC's name, its line in a scrolling
    // well, an optional random-time label, then the option rows. Each row has an
    // icon picked by the row's icon kind (DIALOGUE_ICON_HEAL/TRADE/STARTPOINT/
    // STORAGE/MARKET/RESETPOINT/BUS/QUEST_START/QUEST_ING, else TALK) and a label
    // coloured by the row's kind. Every row is one dialogue node: the kind picks
    // the label colour and prefix, and Glob is the id sent back on a click.
    public sealed class RanNpcTalkWindow : RanAtlasWindow
    {
        /// <summary>
        /// Colours come in pairs: PanelBack/PanelEdge for the text well and the tooltip overlay,
        /// RowBack/RowEdge for each option row, and TextOn for the NPC's line.
        /// </summary>
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;

        /// <summary>
        /// Layout in window units with y growing downward. The text well ends at TextY 40 + TextH
        /// 236 = 276, so RowsY 284 leaves an 8-unit gap before the option list.
        /// </summary>
        private static class Design
        {
            public const float Width = 500f, Height = 583f;
            public const float Pad = 16f;
            public const float NameY = 6f, NameH = 30f;
            public const float TextY = 40f, TextH = 236f;
            public const float RowsY = 284f;
            public const float RowH = 40f, RowGap = 4f, RowsVisible = 6f;
            /// <summary>
            /// RowsH 264 is RowsVisible × (RowH + RowGap) = 6 × 44.
            /// </summary>
            public const float RowsH = 264f;
            public const float IconSize = 24f, IconX = 8f, TextX = 40f;
            /// <summary>
            /// ButtonY 552 = RowsY 284 + RowsH 264 + 4. The 28-high button ends at 580, inside the
            /// 583 height.
            /// </summary>
            public const float ButtonY = 552f;
            public const float ButtonH = 28f, ButtonW = 100f;
        }

        protected override string Title { get { return RanGameWord.Get("DIALOGUE_WINDOW_STATIC", 0); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.86f; } }

        private Text npcName;
        private Text talkText, randomLabel;
        private RectTransform talkContent, rowsContent;
        private ScrollRect talkScroll, rowsScroll;
        private RectTransform tooltip;
        /// <summary>
        /// The page last passed to ShowPage. Row click handlers read this field when tapped, so
        /// after a refill a tap uses the new page's GaeaId.
        /// </summary>
        private RanQuestState.TalkPage page;

        /// <summary>
        /// Runs once to create every widget. ShowPage relies on the fields set here (npcName,
        /// talkText, rowsContent and the rest) being non-null.
        /// </summary>
        protected override void BuildContent()
        {
            npcName = TextAt(Body, "NpcName",
                new Vector4(Design.Pad, Design.NameY, Design.Width - 2f * Design.Pad, Design.NameH),
                string.Empty, TextAnchor.MiddleLeft, RanQuestState.ColorGold);
            npcName.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale));
            npcName.fontStyle = FontStyle.Bold;
            // The random-time label shares the name's line, starting at x 250 and 234 wide (500 −
            // 16 − 250). It overlaps the name's right half and relies on the opposite text
            // alignment to keep the two apart.
            randomLabel = TextAt(Body, "Random",
                new Vector4(250f, Design.NameY, Design.Width - Design.Pad - 250f, Design.NameH),
                string.Empty, TextAnchor.MiddleRight, RanQuestState.ColorOrange);
            randomLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            RectTransform textBack = Panel(Body, "TalkBack", Design.Pad, Design.TextY,
                Design.Width - 2f * Design.Pad, Design.TextH);
            // The viewport is inset 6 on every side of the 468×236 well, giving 456×224.
            talkScroll = MakeScroll(textBack, "TalkScroll", 6f, 6f, Design.Width - 2f * Design.Pad - 12f,
                Design.TextH - 12f, out talkContent);
            // The text's ContentSizeFitter sizes it to its wrapped height. The content's layout
            // group forces its width to the viewport, so wrapping follows the well's width. The
            // content's own fitter then grows it to the text's height, which lets the ScrollRect
            // scroll a line longer than the well.
            GameObject textObject = new GameObject("Text",
                new Type[] { typeof(RectTransform), typeof(Text) });
            textObject.transform.SetParent(talkContent, false);
            talkText = textObject.GetComponent<Text>();
            talkText.font = Font;
            talkText.color = TextOn;
            talkText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            talkText.alignment = TextAnchor.UpperLeft;
            talkText.horizontalOverflow = HorizontalWrapMode.Wrap;
            talkText.verticalOverflow = VerticalWrapMode.Overflow;
            // Rich text is on, so Unity markup tags in the sentence render as styling rather than
            // as literal text.
            talkText.supportRichText = true;
            talkText.raycastTarget = false;
            ContentSizeFitter textFit = textObject.AddComponent<ContentSizeFitter>();
            textFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            VerticalLayoutGroup textLayout = talkContent.gameObject.AddComponent<VerticalLayoutGroup>();
            textLayout.childForceExpandHeight = false;
            textLayout.childForceExpandWidth = true;
            textLayout.childControlHeight = true;
            textLayout.childControlWidth = true;
            talkContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            // Rows stack through this layout group: each row supplies RowH×Scale through its
            // LayoutElement, with RowGap×Scale spacing between rows. The fitter makes the content
            // the total height, so more than six rows scroll.
            rowsScroll = MakeScroll(Body, "Rows", Design.Pad, Design.RowsY,
                Design.Width - 2f * Design.Pad, Design.RowsH, out rowsContent);
            VerticalLayoutGroup rowLayout = rowsContent.gameObject.AddComponent<VerticalLayoutGroup>();
            rowLayout.spacing = Design.RowGap * Scale;
            rowLayout.childForceExpandHeight = false;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childControlWidth = true;
            rowsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            // The close button sits at the bottom left and calls Hide on release.
            RectButton(Body, "CloseBtn", new Vector4(Design.Pad, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("DIALOGUE_WINDOW_CLOSE_BUTTON", 0), out _, Hide);
        }

        /// <summary>
        /// ShowPage sets this to the instance showing a page; Hide does not reset it.
        /// </summary>
        public static RanNpcTalkWindow Current { get; private set; }

        // Show the current talk page. The first call opens the window; later calls
        // refill it.
        public void ShowPage(RanQuestState.TalkPage p)
        {
            // Stored first because the row handlers built below read page at tap time.
            page = p;
            Current = this;
            // Show runs only when the window is closed, so a refill of an open window just
            // replaces its contents.
            if (!IsOpen) Show();
            CloseTooltip();
            // Falls back to an empty name when WorldNet has no instance or MobName returns null.
            npcName.text = WorldNet.Instance != null ? (WorldNet.Instance.MobName(p.GaeaId) ?? string.Empty) : string.Empty;
            // A RandomTime of 30 shows the RANDOM_TIME_BUTTON word followed by " 30". Zero or
            // negative clears the label.
            randomLabel.text = p.RandomTime > 0
                ? string.Format("{0} {1}", RanGameWord.Get("RANDOM_TIME_BUTTON", 0), p.RandomTime) : string.Empty;
            talkText.text = p.Sentence;
            // A normalized position of 1 is the top, so each new sentence starts scrolled to its
            // beginning.
            if (talkScroll != null) talkScroll.verticalNormalizedPosition = 1f;

            // Removes the previous page's rows, walking children from the last index down to 0.
            for (int i = rowsContent.childCount - 1; i >= 0; i--)
                Destroy(rowsContent.GetChild(i).gameObject);
            if (p.HasShop)
            {
                // The shop row uses the item-shop static wording.
                string shopName = RanGameWord.Get("ITEMSHOP_NAME_STATIC", 0);
                // Uses the Tr.T fallback when the game word is null or empty. The handler reads
                // GaeaId before Hide clears the quest page, then opens the shop for that NPC.
                Row(shopName != null && shopName.Length > 0 ? shopName : Tr.T("ร้านค้า"),
                    new Color(0.55f, 0.85f, 1f), "DIALOGUE_ICON_TALK",
                    () => { int gaea = page.GaeaId; Hide(); RanQuestState.OpenShop(gaea); });
            }
            // Row order on screen is the shop row, then p.Rows in their given order, then the
            // ending row.
            foreach (RanQuestState.TalkRow row in p.Rows)
            {
                // Rows the feature state marks hidden are skipped.
                if (!Ep7FeatureState.NpcRowVisible(row.ActionKind, row.ActionNo)) continue;
                BuildRow(row);
            }
            // The ending row is added on every page, so even a page with no visible rows offers a
            // way to leave.
            BuildEndRow();
            if (rowsScroll != null) rowsScroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Shared by the close button, the ending row and the shop row. The tooltip closes and the
        /// quest state's page clears before the base class hides the window.
        /// </summary>
        public override void Hide()
        {
            CloseTooltip();
            RanQuestState.ClearPage();
            base.Hide();
        }

        /// <summary>
        /// The label starts as page.ButtonText(row). Kinds 2, 3 and 4 get their own colour and the
        /// DIALOGUE_TALK_BUTTON word at the index equal to the kind as a prefix. Any other kind
        /// stays white with no prefix. For example, Kind 3 with BeginMoney 500 gives the prefix,
        /// the label, then " [&lt;QUEST_BEGIN_MONEY word&gt;:500]" in forest green.
        /// </summary>
        private void BuildRow(RanQuestState.TalkRow row)
        {
            string label = page.ButtonText(row);
            Color colour = Color.white;
            switch (row.Kind)
            {
                case 2: colour = RanQuestState.ColorYellow;
                    label = RanGameWord.Get("DIALOGUE_TALK_BUTTON", 2) + " " + label; break;
                case 3: colour = RanQuestState.ColorForestGreen;
                    label = RanGameWord.Get("DIALOGUE_TALK_BUTTON", 3) + " " + label;
                    if (row.BeginMoney != 0) label += string.Format(" [{0}:{1}]", RanGameWord.Get("QUEST_BEGIN_MONEY", 0), row.BeginMoney);
                    break;
                case 4: colour = RanQuestState.ColorDarkGray;
                    label = RanGameWord.Get("DIALOGUE_TALK_BUTTON", 4) + " " + label; break;
            }
            string art;
            // Icon codes 0 to 8 choose their own art; any other value, negative included, falls
            // back to the talk icon.
            switch (row.Icon)
            {
                case 0: art = "DIALOGUE_ICON_HEAL"; break;
                case 1: art = "DIALOGUE_ICON_TRADE"; break;
                case 2: art = "DIALOGUE_ICON_STARTPOINT"; break;
                case 3: art = "DIALOGUE_ICON_STORAGE"; break;
                case 4: art = "DIALOGUE_ICON_MARKET"; break;
                case 5: art = "DIALOGUE_ICON_RESETPOINT"; break;
                case 6: art = "DIALOGUE_ICON_BUS"; break;
                case 7: art = "DIALOGUE_ICON_QUEST_START"; break;
                case 8: art = "DIALOGUE_ICON_QUEST_ING"; break;
                default: art = "DIALOGUE_ICON_TALK"; break;
            }
            // The tap handler sends captured.Glob with the GaeaId of whatever page is current when
            // tapped, and does nothing if page is null.
            RanQuestState.TalkRow captured = row;
            RectTransform rowRoot = Row(label, colour, art,
                () => { if (page != null) RanQuestState.SendNpcTalkSelect(page.GaeaId, captured.Glob); });
            // Holding a quest-start row shows the quest's reward; the row's button then takes the
            // release that ends the hold as no tap.
            if (row.Kind == 3 && row.QuestId0 >= 0)
                rowRoot.GetComponent<RanHudButton>().LongPressed +=
                    () => ShowGiftTooltip(captured.QuestId0);
        }

        private void BuildEndRow()
        {
            Row(RanGameWord.Get("DIALOGUE_TALK_BUTTON", 1), Color.white, "DIALOGUE_ICON_TALK", Hide);
        }

        /// <summary>
        /// Builds one option row under rowsContent and wires onTap to the button's release. It
        /// returns the row's rect so BuildRow can attach a long-press handler.
        /// </summary>
        private RectTransform Row(string words, Color colour, string art, Action onTap)
        {
            GameObject rowObject = new GameObject("Row",
                new Type[] { typeof(RectTransform), typeof(Image), typeof(LayoutElement) });
            rowObject.transform.SetParent(rowsContent, false);
            RectTransform rowRect = rowObject.GetComponent<RectTransform>();
            Image rowBack = rowObject.GetComponent<Image>();
            rowBack.color = RowBack;
            rowBack.raycastTarget = true;
            LayoutElement rowLayout = rowObject.GetComponent<LayoutElement>();
            // Minimum and preferred height are both RowH×Scale, so the layout group never squeezes
            // a row below one line's height.
            rowLayout.preferredHeight = Design.RowH * Scale;
            rowLayout.minHeight = Design.RowH * Scale;
            Outline(rowRect, RowEdge);

            float width = Design.Width - 2f * Design.Pad;
            // The icon is centred vertically: (40 − 24) / 2 = 8 from the row's top.
            Image icon = ArtAt(rowRect, "Icon", art, new Vector4(Design.IconX, (40f - Design.IconSize) / 2f,
                Design.IconSize, Design.IconSize));
            icon.preserveAspect = true;
            // The label spans width 468 − TextX 40 − 8 = 420, to the right of the icon.
            Text label = TextAt(rowRect, "Label",
                new Vector4(Design.TextX, 0f, width - Design.TextX - 8f, Design.RowH),
                words, TextAnchor.MiddleLeft, colour);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;

            RanHudButton button = rowObject.AddComponent<RanHudButton>();
            // Every option row shares this one button Id.
            button.Id = "npctalk_row";
            button.Init(rowBack, null, label);
            // Rows act on release, like the close button.
            button.Released += () => { if (onTap != null) onTap(); };
            return rowRect;
        }

        // A small block of reward lines anchored just above the option rows.
        private void ShowGiftTooltip(int questId)
        {
            // Returns without opening anything when the quest is missing or has no reward. Any
            // tooltip already open stays open in that case, because CloseTooltip is only reached
            // further down.
            RanQuestTable.Quest q = RanQuestTable.Get(questId);
            if (q == null || !q.HasReward) return;
            List<ValueTuple<string, Color>> tip = new List<ValueTuple<string, Color>>();
            // The heading line always comes first; each later line is added only when its value is
            // non-zero or its list is non-empty.
            tip.Add(new ValueTuple<string, Color>(RanGameWord.Get("QUEST_GIFT", 9), RanQuestState.ColorGreenYellow));
            if (q.giftExp != 0)
                tip.Add(new ValueTuple<string, Color>(string.Format("{0} : {1}", RanGameWord.Get("QUEST_GIFT", 0), q.giftExp), Color.white));
            if (q.giftMoney != 0)
                tip.Add(new ValueTuple<string, Color>(string.Format("{0} : {1}", RanGameWord.Get("QUEST_GIFT", 1), q.giftMoney), Color.white));
            if (q.giftElement != 0)
                tip.Add(new ValueTuple<string, Color>(string.Format("{0} : {1}", RanGameWord.Get("QUEST_GIFT", 2), q.giftElement), Color.white));
            if (q.giftLifePoint != 0)
                tip.Add(new ValueTuple<string, Color>(string.Format("{0} : {1}", RanGameWord.Get("QUEST_GIFT", 3), q.giftLifePoint), Color.white));
            if (q.giftSkillPoint != 0)
                tip.Add(new ValueTuple<string, Color>(string.Format("{0} : {1}", RanGameWord.Get("QUEST_GIFT", 5), q.giftSkillPoint), Color.white));
            if (q.giftStatsPoint != 0)
                tip.Add(new ValueTuple<string, Color>(string.Format("{0} : {1}", RanGameWord.Get("QUEST_GIFT", 6), q.giftStatsPoint), Color.white));
            // Each item's own name is used when set; otherwise the item table is looked up by mid
            // and sid. Items that still have no name are left out, but the line is still added,
            // even if it is left with nothing after the colon.
            if (q.giftItems != null && q.giftItems.Length > 0)
            {
                List<string> itemNames = new List<string>();
                foreach (RanQuestTable.ItemRef item in q.giftItems)
                {
                    string itemName = !string.IsNullOrEmpty(item.name) ? item.name
                        : RanItemTable.Get(item.mid, item.sid)?.Name;
                    if (!string.IsNullOrEmpty(itemName)) itemNames.Add(itemName);
                }
                tip.Add(new ValueTuple<string, Color>(RanGameWord.Get("QUEST_GIFT", 7) + " : " + string.Join(", ", itemNames), Color.white));
            }
            if (q.giftSkills != null && q.giftSkills.Length > 0)
                tip.Add(new ValueTuple<string, Color>(RanGameWord.Get("QUEST_GIFT", 8) + " : " + string.Join(", ", q.giftSkills), Color.white));
            // Any earlier tooltip is closed before the new one is placed, so at most one exists at
            // a time.
            CloseTooltip();
            // With a heading plus exp and money lines, th = 3 × 22 + 16 = 82. The tooltip then
            // sits at y = 284 − 82 − 6 = 196, ending 6 above the rows, and x = (500 − 360) / 2 =
            // 70 centres it.
            float tw = 360f, rowH = 22f * 1f, th = tip.Count * rowH + 16f;
            tooltip = Overlay("GiftTip", (Design.Width - tw) * 0.5f, Design.RowsY - th - 6f, tw, th);
            RectTransform root = tooltip;
            for (int i = 0; i < tip.Count; i++)
            {
                // Lines start 10 in and 8 down, and each one is placed 22 below the previous.
                Text line = TextAt(root, "L" + i, new Vector4(10f, 8f + i * rowH, tw - 20f, rowH),
                    tip[i].Item1, TextAnchor.MiddleLeft, tip[i].Item2);
                line.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            }
        }

        private void CloseTooltip()
        {
            // Called from ShowPage, Hide and ShowGiftTooltip so a stale reward tooltip never
            // outlives its page or a replacement.
            CloseModalOverlay(ref tooltip);
        }

        // Vertical scroll viewport: a masked transparent back whose content scrolls
        // vertically.
        private ScrollRect MakeScroll(RectTransform parent, string name, float x, float y, float w, float h,
            out RectTransform content)
        {
            // RectMask2D clips the content to the viewport. The fully transparent Image gives the
            // viewport a raycast target, so drags on empty space still reach the ScrollRect.
            RectTransform viewport = Place(parent, name, new Vector4(x, y, w, h));
            viewport.gameObject.AddComponent<RectMask2D>();
            Image back = viewport.gameObject.AddComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0f);
            back.raycastTarget = true;
            GameObject contentObject = new GameObject("Content", new Type[] { typeof(RectTransform) });
            contentObject.transform.SetParent(viewport, false);
            content = contentObject.GetComponent<RectTransform>();
            // The content is stretched across the top edge with a top pivot, so it matches the
            // viewport's width and grows downward as its fitter adds height.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Elastic lets the list overshoot and spring back at the ends; a sensitivity of 28
            // sets how far each wheel step moves.
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 28f;
            return scroll;
        }

        /// <summary>
        /// The fill does not catch pointer events itself; children such as the talk scroll still
        /// do.
        /// </summary>
        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform panel = Place(parent, name, new Vector4(x, y, w, h));
            Image fill = panel.gameObject.AddComponent<Image>();
            fill.color = PanelBack;
            fill.raycastTarget = false;
            Outline(panel, PanelEdge);
            return panel;
        }

        private RectTransform Overlay(string name, float x, float y, float w, float h)
        {
            return ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.35f);
        }

        private RectTransform RectButton(RectTransform parent, string name, Vector4 win, string caption,
            out Text label, Action onRelease, Color? tint = null)
        {
            RectTransform root = Place(parent, name, win);
            // The stock sliced rectangle button sprite.
            Image image = root.gameObject.AddComponent<Image>();
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            // The multiplier is the inverse of Scale, clamped so Scale near zero cannot divide by
            // zero. At Scale 2 it is 0.5, which draws the sliced borders twice as large, in step
            // with the rest of the UI.
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            image.color = tint ?? Color.white;
            image.raycastTarget = true;
            label = TextAt(root, "Label", new Vector4(0f, 0f, win.z, win.w), caption, TextAnchor.MiddleCenter);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            label.fontStyle = FontStyle.Bold;
            RanHudButton button = root.gameObject.AddComponent<RanHudButton>();
            // The Id is derived from the name, so "CloseBtn" becomes "npctalk_closebtn".
            button.Id = "npctalk_" + name.ToLowerInvariant();
            button.Init(image, null, label);
            button.Released += () => { if (onRelease != null) onRelease(); };
            return root;
        }

        /// <summary>
        /// Draws a 1-unit border inside target as four Image strips. The top and right strips take
        /// their width from offsetMin of −1, and the bottom and left from offsetMax of +1. None of
        /// the strips catches pointer events.
        /// </summary>
        private void Outline(RectTransform target, Color colour)
        {
            (Vector2 min, Vector2 max, Vector2 off_min, Vector2 off_max)[] edges = {
                (new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 0f)),
                (new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f)),
                (new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f)),
                (new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 0f), new Vector2(0f, 0f)),
            };
            foreach (var edge in edges)
            {
                GameObject line = new GameObject("Edge", new Type[] { typeof(RectTransform), typeof(Image) });
                line.transform.SetParent(target, false);
                RectTransform rect = line.GetComponent<RectTransform>();
                rect.anchorMin = edge.min;
                rect.anchorMax = edge.max;
                rect.offsetMin = edge.off_min;
                rect.offsetMax = edge.off_max;
                Image image = line.GetComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
        }
    }
}
