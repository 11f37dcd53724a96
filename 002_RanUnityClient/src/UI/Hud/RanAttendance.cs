using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // A window showing the seven-day attendance book.
    //
    //   * Seven pips across the top - past days green, today gold, the rest waiting.
    //   * A status line under the pips says whether today's check-in is done.
    //   * Up to four task cards; the first is the main task, the others open once it is done.
    //   * Each card names its task, shows its progress bar and its rewards.
    //   * A completed card shows its take button, lit while the reward is still unclaimed.
    //   * All text goes through the client string table.
    public sealed class RanAttendanceWindow : RanAtlasWindow
    {
        /// <summary>
        /// The open window.
        /// </summary>
        private static RanAttendanceWindow instance;
        /// <summary>
        /// The active title bar text.
        /// </summary>
        protected override string Title { get { return Tr.T("สมุดเช็คชื่อ"); } }

        private static class Design
        {
            /// <summary>
            /// Width and Height match ClientSize. The backing plate and the pip centring use these
            /// constants, so both must change together.
            /// </summary>
            public const float Width = 720f;
            public const float Height = 360f;
            public const float Pad = 12f;
            public const float PipY = 8f;
            public const float PipSize = 40f;
            public const float PipGap = 8f;

            public const float HeadY = 54f;
            public const float HeadH = 18f;
            public const float GridY = 78f;
            public const float CardGap = 10f;
            public const float CardW = 343f;
            public const float CardH = 130f;
            public const float AccentW = 5f;
            public const float InPad = 16f;
            public const float BarH = 14f;
            public const float IconSize = 26f;
            public const float TakeW = 80f;
            public const float TakeH = 34f;
        }

        private readonly List<Image> pipFaces = new List<Image>();
        private readonly List<Text> pipLabels = new List<Text>();
        /// <summary>
        /// Fixed at four cards, the most tasks this window can show.
        /// </summary>
        private readonly Card[] cards = new Card[4];
        private Text headText;

        private sealed class Card
        {
            public RectTransform Root;
            public Image Back;
            public Image Accent; // left-edge marker coloured by the task's state
            public Text Caption;
            public Text Value;
            public Text Reward;
            public RectTransform RewardRt;
            public RectTransform BarFillRt;
            public float BarWidth;
            public RectTransform Take;
            public Image TakeFace;
            public Text TakeLabel;
            public readonly Image[] Icons = new Image[3];
        }

        // Shared colours come from the Ep1 theme; the rest are this window's own.
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color CardBack = Ep1Theme.Panel;
        private static readonly Color CardLit = new Color(0.115f, 0.105f, 0.07f, 1f);
        private static readonly Color Edge = Ep1Theme.A(Ep1Theme.Raised, 0.8f);
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color Green = new Color(0.42f, 0.8f, 0.42f);
        private static readonly Color BarFill = new Color(0.3f, 0.62f, 0.92f);
        private static readonly Color BarBackCol = new Color(0.03f, 0.03f, 0.04f, 1f);
        private static readonly Color AccentOff = new Color(0.24f, 0.25f, 0.28f, 1f);
        private static readonly Color PipOff = new Color(0.22f, 0.23f, 0.26f, 1f);
        private static readonly Color InkDark = new Color(0.1f, 0.1f, 0.11f);

        /// <summary>
        /// The client area size in design pixels.
        /// </summary>
        protected override Vector2 ClientSize { get { return new Vector2(720f, 360f); } }
        /// <summary>
        /// The height as a fraction of the virtual screen height.
        /// </summary>
        protected override float HeightFraction { get { return 0.78f; } }

        /// <summary>
        /// Toggles from the given canvas.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            RanAttendanceWindow attendance = Ensure(canvas);
            if (attendance == null)
            {
                return;
            }

            attendance.Toggle();
            if (attendance.IsOpen)
            {
                // Only when opening, not when closing - every open asks for the book.
                RanAttendanceClient.SendOpen();
                attendance.Redraw();
            }
        }

        /// <summary>
        /// Opens (or raises the existing) window.
        /// </summary>
        public static void Open(Transform canvas)
        {
            // Unlike Toggle, this sends no book request. It redraws from whatever
            // RanAttendanceClient already holds.
            RanAttendanceWindow attendance = Ensure(canvas);
            if (attendance == null)
            {
                return;
            }
            attendance.Show();
            attendance.Redraw();
        }

        /// <summary>
        /// Toggles from the top bar menu, on whichever root canvas is on top.
        /// </summary>
        public static void ToggleFromMenu()
        {
            Transform canvas = FindCanvas();
            if (canvas != null)
            {
                Toggle(canvas);
            }
        }

        /// <summary>
        /// Opens (or raises) the window from the menu - never closes it.
        /// </summary>
        public static void ToggleFromMenuOpen()
        {
            Transform canvas = FindCanvas();
            if (canvas != null)
            {
                Open(canvas);
            }
        }

        /// <summary>
        /// Finds the active canvas.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null)
            {
                // Open at all means a canvas was found before - reuse its transform directly
                // rather than re-searching the scene.
                return instance.transform.parent;
            }
            // Of the root canvases, the one with the highest sortingOrder is the one
            // the player actually sees on top.
            Canvas[] all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            for (int i = 0; i < all.Length; i++)
            {
                // Nested canvases and entries that are already destroyed are skipped.
                if (all[i] == null || !all[i].isRootCanvas)
                {
                    continue;
                }
                // The strict comparison keeps the first canvas found on a tie, and
                // FindObjectsSortMode.None leaves that order unspecified.
                if (best == null || all[i].sortingOrder > best.sortingOrder)
                {
                    best = all[i];
                }
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// Ensures the instance.
        /// </summary>
        private static RanAttendanceWindow Ensure(Transform canvas)
        {
            // Nothing is created without a canvas, so with no window and a null canvas the callers
            // get null and do nothing.
            if (instance == null && canvas != null)
            {
                instance = Create<RanAttendanceWindow>(canvas);
            }
            return instance;
        }

        /// <summary>
        /// Builds the content.
        /// </summary>
        protected override void BuildContent()
        {
            // A solid dark backing behind the whole body, so the pips and cards read against
            // the plate rather than against the scene.
            Image back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;

            BuildPips();

            // Status line - sat just under the pip row.
            headText = TextAt(Body, "Head", new Vector4(Design.Pad, 54f, Design.Width - Design.Pad * 2f, 18f), string.Empty, TextAnchor.MiddleCenter, TextDim);
            headText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            for (int i = 0; i < cards.Length; i++)
            {
                cards[i] = BuildCard(i);
            }

            RanAttendanceClient.Changed += Redraw;
            RanAttendanceClient.RewardAnswered += OnRewardAnswered;
            Redraw();
        }

        /// <summary>
        /// Cleans up when destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // The events are static, so without this a destroyed window would keep its handlers
            // attached.
            RanAttendanceClient.Changed -= Redraw;
            RanAttendanceClient.RewardAnswered -= OnRewardAnswered;
            // Cleared only when this is the current instance, so destroying a stale window never
            // drops a newer one.
            if (instance == this)
            {
                instance = null;
            }
        }

        // Seven pips across the top, evenly spaced.
        private void BuildPips()
        {
            // 7 * 40 + 6 * 8 = 328 wide, so the strip starts at (720 - 328) / 2 = 196.
            float stripW = 7 * Design.PipSize + (7 - 1) * Design.PipGap;
            float stripX = (Design.Width - stripW) * 0.5f;

            for (int i = 0; i < 7; i++)
            {
                // Each pip is 48 along, so pip 3 sits at 196 + 144 = 340.
                float x = stripX + i * (Design.PipSize + Design.PipGap);
                RectTransform root = Place(Body, "Pip" + i, new Vector4(x, Design.PipY, Design.PipSize, Design.PipSize));
                Image face = root.gameObject.AddComponent<Image>();
                face.sprite = RanHudSkin.RectButton;
                face.type = Image.Type.Sliced;
                // This scales the sliced borders with the window. At Scale 2 the multiplier is 0.5
                // and the borders draw twice as wide. The Max guards against division by zero.
                face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
                face.raycastTarget = false;
                pipFaces.Add(face);

                Text number = TextAt(root, "N", new Vector4(0f, 0f, Design.PipSize, Design.PipSize), (i + 1).ToString(), TextAnchor.MiddleCenter, TextOn);
                number.fontStyle = FontStyle.Bold;
                number.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16f * Scale));
                pipLabels.Add(number);
            }
        }

        //   [accent][caption ...................]
        //           value  ......................
        //           [bar].......................
        //           [icon][icon][icon] reward  [take]
        private Card BuildCard(int idx)
        {
            int col = idx % 2;
            int row = idx / 2;
            // The cards form a two-by-two grid. Index 3 is column 1, row 1, at x = 12 + 353 = 365
            // and y = 78 + 140 = 218, ending at 708 by 348 inside the 720 by 360 body.
            float x = Design.Pad + col * (Design.CardW + Design.CardGap);
            float y = Design.GridY + row * (Design.CardH + Design.CardGap);

            Card c = new Card();
            c.Root = Place(Body, "Card" + idx, new Vector4(x, y, Design.CardW, Design.CardH));
            c.Back = c.Root.gameObject.AddComponent<Image>();
            c.Back.color = CardBack;
            c.Back.raycastTarget = false;
            RanPartyWindowParts.Outline(c.Root, Edge);

            RectTransform accent = Place(c.Root, "Accent", new Vector4(0f, 0f, Design.AccentW, Design.CardH));
            c.Accent = accent.gameObject.AddComponent<Image>();
            c.Accent.color = AccentOff;
            c.Accent.raycastTarget = false;

            float textW = Design.CardW - Design.InPad * 2f; // 311

            // The caption - bold, the task's own name on the line above its bar.
            c.Caption = TextAt(c.Root, "Caption", new Vector4(Design.InPad, 8f, textW, 20f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            c.Caption.fontStyle = FontStyle.Bold;
            c.Caption.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale));

            // The value - how far along it is.
            c.Value = TextAt(c.Root, "Value", new Vector4(Design.InPad, 30f, textW, 16f), string.Empty, TextAnchor.MiddleLeft, TextDim);
            c.Value.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            // The progress bar - a flat trough with a blue fill standing on it.
            RectTransform back = Place(c.Root, "BarBack", new Vector4(Design.InPad, 50f, textW, Design.BarH));
            Image backFace = back.gameObject.AddComponent<Image>();
            backFace.color = BarBackCol;
            backFace.raycastTarget = false;
            RectTransform fill = Place(back, "BarFill", new Vector4(0f, 0f, textW, Design.BarH));
            Image fillFace = fill.gameObject.AddComponent<Image>();
            fillFace.color = BarFill;
            fillFace.raycastTarget = false;
            c.BarFillRt = fill;
            c.BarWidth = textW;

            // Item icons sit left of the reward line; many attendance rewards are item boxes alone.
            float capY = 74f;
            for (int i = 0; i < c.Icons.Length; i++)
            {
                RectTransform iconRt = Place(c.Root, "Icon" + i, new Vector4(Design.InPad + i * (Design.IconSize + 4f), capY, Design.IconSize, Design.IconSize));
                Image face = iconRt.gameObject.AddComponent<Image>();
                face.raycastTarget = false;
                face.preserveAspect = true;
                iconRt.gameObject.SetActive(false);
                c.Icons[i] = face;
            }

            // Reward caption - the quantities line, always present.
            // Held short of the take button's width, so a long reward line wraps within its
            // own card rather than running under the button.
            float rewardW = textW - Design.TakeW - 10f;
            c.Reward = TextAt(c.Root, "Reward", new Vector4(Design.InPad, capY, rewardW, Design.IconSize), string.Empty, TextAnchor.MiddleLeft, Gold);
            c.Reward.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            RanAtlasWindow.WrapInside(c.Reward, 1);
            c.RewardRt = c.Reward.rectTransform;

            // The button sends its card's index, which is also the task's index in
            // RanAttendanceClient.Tasks.
            int captured = idx;
            c.Take = RanPartyWindowParts.RectButton(Place, Scale, (p, n, r, s) => TextAt(p, n, r, s, TextAnchor.MiddleLeft, null), c.Root, "Take" + idx, new Vector4(Design.CardW - Design.TakeW - 10f, 88f, Design.TakeW, Design.TakeH), Tr.T("รับ"), Color.white, delegate
            {
                RanAttendanceClient.SendTakeReward(captured);
            });
            c.TakeFace = c.Take.GetComponent<Image>();
            c.TakeLabel = c.Take.GetComponentInChildren<Text>();
            return c;
        }

        /// <summary>
        /// Applies a state change.
        /// </summary>
        private void Redraw()
        {
            // headText is null until BuildContent has run, and Toggle and Open can call Redraw
            // before that. It stands in for all the widgets built there.
            if (headText == null)
            {
                return;
            }

            int today = RanAttendanceClient.Day;
            bool taken = RanAttendanceClient.DayCompleted;
            for (int i = 0; i < pipFaces.Count; i++)
            {
                // Day is zero-based: the header shows today + 1, and a Day of 7 or more turns
                // every pip green.
                bool past = i < today;
                bool current = i == today;
                pipFaces[i].color = current ? Gold : (past ? Green : PipOff);
                // A finished day reads with a tick rather than its number.
                pipLabels[i].text = (past || (current && taken)) ? "✓" : (i + 1).ToString();
                pipLabels[i].color = (current || past) ? InkDark : TextDim;
            }

            // The pips are drawn from Day even before the book arrives. Only the header and the
            // cards wait for it.
            if (!RanAttendanceClient.HasBook)
            {
                headText.text = Tr.T("กำลังโหลดข้อมูลเช็คชื่อ...");
                for (int i = 0; i < cards.Length; i++)
                {
                    SetCardVisible(cards[i], false);
                }
                return;
            }

            headText.text = taken
                ? Tr.F("เช็คชื่อวันที่ {0} สำเร็จแล้ว - ทำภารกิจเสริมเพื่อรับรางวัลเพิ่ม", today + 1)
                : Tr.F("เช็คชื่อวันที่ {0} - ทำภารกิจแรกให้ครบก่อน จึงจะเริ่มภารกิจเสริมได้", today + 1);

            for (int i = 0; i < cards.Length; i++)
            {
                Card c = cards[i];
                // Tasks past the fourth have no card, and fewer than four tasks hide the spare
                // cards.
                bool using_ = i < RanAttendanceClient.TaskCount;
                SetCardVisible(c, using_);
                if (!using_)
                {
                    continue;
                }

                RanAttendanceClient.Task t = RanAttendanceClient.Tasks[i];
                // Only the main task (index 0) is never gated. The others stay locked until the
                // day's check-in is done.
                bool gated = i > 0 && !taken;
                // Ready means done but not yet claimed. It lights the card and the take button
                // face.
                bool ready = t.IsCompleted && !t.Took;

                c.Caption.text = (i == 0 ? "★ " : string.Empty) + RanAttendanceClient.TypeCaption(t.Type);
                c.Caption.color = gated ? TextDim : TextOn;
                // The caption's left edge carries the task's state: grey = gated; green = done;
                // gold = the main task; blue = the rest.
                c.Accent.color = gated ? AccentOff : (t.IsCompleted ? Green : (i == 0 ? Gold : BarFill));
                c.Back.color = ready ? CardLit : CardBack;

                // The value caption reads n/m plus its own unit, and what it becomes once done.
                c.Value.text = gated
                    ? Tr.T("ต้องทำภารกิจหลักให้สำเร็จก่อน")
                    : string.Format("{0} / {1} {2}", t.Value, t.ValueBase, RanAttendanceClient.ValueUnit(t.Type))
                        + (t.IsCompleted ? Tr.T("  <color=#6BCC6B>สำเร็จ</color>") : string.Empty);

                float f = gated ? 0f : t.Progress;
                // BarWidth is in design pixels, while sizeDelta is in scaled units, hence the
                // extra Scale. At Scale 1 with progress 0.5 the fill is 311 * 0.5 = 155.5 wide.
                c.BarFillRt.sizeDelta = new Vector2(c.BarWidth * f * Scale, c.BarFillRt.sizeDelta.y);
                // A fraction at or below 0.001 hides the fill entirely rather than leaving a
                // sliver, and a gated card always lands here.
                c.BarFillRt.gameObject.SetActive(f > 0.001f);

                // Up to three item icons, laid left to right, active only into slots that hold a
                // reward of their own - every other slot is switched off, icon and all.
                int shownIcons = 0;
                for (int n = 0; n < c.Icons.Length; n++)
                {
                    Sprite icon = null;
                    // n < t.NItems keeps the ItemMid/ItemSid reads within the task's own item
                    // count, and a main id of zero counts as an empty slot. Items past the third
                    // are never looked at.
                    if (!gated && n < t.NItems && t.ItemMid[n] > 0)
                    {
                        icon = RanItemTable.Get(t.ItemMid[n], t.ItemSid[n])?.Icon;
                    }
                    if (icon != null)
                    {
                        // Icons are packed by shownIcons, not by n, so a reward whose item is
                        // missing from RanItemTable leaves no gap between the icons that do show.
                        c.Icons[shownIcons].sprite = icon;
                        RanItemPeek.Set(c.Icons[shownIcons], t.ItemMid[n], t.ItemSid[n]);
                        c.Icons[shownIcons].gameObject.SetActive(true);
                        shownIcons++;
                    }
                }
                for (int n = shownIcons; n < c.Icons.Length; n++)
                {
                    c.Icons[n].gameObject.SetActive(false);
                }

                // The reward line starts right after the last shown icon.
                float rewardX = Design.InPad + shownIcons * (Design.IconSize + 4f);
                // With two icons shown the line starts at 16 + 2 * 30 = 76 design pixels, scaled
                // like every other position.
                c.RewardRt.anchoredPosition = new Vector2(rewardX * Scale, c.RewardRt.anchoredPosition.y);
                // Items count as shown only if at least one icon resolved. With NItems = 2 and
                // neither item found in the table, the reward line spells out the box count
                // instead.
                c.Reward.text = RewardLine(t, shownIcons > 0);
                c.Reward.color = gated ? TextDim : Gold;

                // The button stays up after the reward is taken, greyed and relabelled, so a
                // claimed card still shows its state.
                c.Take.gameObject.SetActive(t.IsCompleted);
                if (c.TakeFace != null)
                {
                    c.TakeFace.color = ready ? Color.white : new Color(0.45f, 0.45f, 0.47f);
                }
                if (c.TakeLabel != null)
                {
                    c.TakeLabel.text = t.Took ? Tr.T("รับแล้ว") : Tr.T("รับ");
                }
            }
        }

        /// <summary>
        /// Sets a card visibility state.
        /// </summary>
        private static void SetCardVisible(Card card, bool on)
        {
            if (card?.Root != null)
            {
                card.Root.gameObject.SetActive(on);
            }
        }

        /// <summary>
        /// The EXP/point/gold summary spelled out on the reward line. Item boxes are named
        /// only when no icon shows them - an icon already says that more directly than prose can.
        /// </summary>
        private static string RewardLine(RanAttendanceClient.Task t, bool itemsShownAsIcons)
        {
            // Four is the most parts this method can add.
            List<string> parts = new List<string>(4);
            if (t.RewardExp > 0) parts.Add(string.Format("EXP {0:N0}", t.RewardExp));
            if (t.RewardPoint > 0) parts.Add(Tr.F("แต้มชีวิต {0:N0}", t.RewardPoint));
            if (t.RewardMoney > 0) parts.Add(Tr.F("เงิน {0:N0}", t.RewardMoney));
            if (t.NItems > 0 && !itemsShownAsIcons) parts.Add(Tr.F("กล่องของขวัญ x{0}", t.NItems));

            // Icons with nothing else to say give an empty line. No icons and no parts give the
            // no-reward text.
            if (parts.Count == 0)
            {
                return itemsShownAsIcons ? string.Empty : Tr.T("ไม่มีรางวัล");
            }
            // The leading label appears only when no icons stand before the line.
            return (itemsShownAsIcons ? string.Empty : Tr.T("รางวัล: ")) + string.Join("  ·  ", parts.ToArray());
        }

        /// <summary>
        /// Answers the reward-answered action.
        /// </summary>
        private static void OnRewardAnswered(int idx, bool took, int reason)
        {
            if (took)
            {
                Notice(Tr.T("ได้รับรางวัลแล้ว - ตรวจสอบที่กล่องจดหมาย"), false);
                return;
            }
            // 1 = task not complete, 2 = reward already taken.
            if (reason == 1) Notice(Tr.T("ภารกิจยังไม่สำเร็จ"), true);
            else if (reason == 2) Notice(Tr.T("รับรางวัลนี้ไปแล้ว"), true);
            else Notice(Tr.T("ยังรับรางวัลไม่ได้ในตอนนี้"), true);
        }

        /// <summary>
        /// Shows a player notice.
        /// </summary>
        internal static void Notice(string text, bool bad)
        {
            // Empty text is dropped before any colour work.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            string hex = ColorUtility.ToHtmlStringRGB(bad ? new Color(1f, 0.25f, 0.25f) : new Color(0.42f, 0.8f, 0.42f));
            // The notice goes both to chat and on screen. With no RanHudMobile instance nothing
            // shows.
            RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }
    }

    // Lists every item auto-sell is about to sell, with its graded name, price, options and the
    // rule that picked it. Confirming records the confirmation, saves the settings and sends
    // the listed batch.
    /// <summary>
    /// User-interface action for auto sell confirm.
    /// </summary>
    public sealed class RanAutoSellConfirmWindow : RanAtlasWindow
    {
        private readonly List<RanUnityClient.Network.GameSession.OwnedItem> rows = new List<RanUnityClient.Network.GameSession.OwnedItem>();
        private RectTransform content;
        protected override string Title { get { return Tr.T("ยืนยันการขายอัตโนมัติ"); } }

        // Uses the plain window chrome.
        protected override bool JadeChrome { get { return false; } }
        protected override Vector2 ClientSize { get { return new Vector2(560f, 320f); } }
        protected override float HeightFraction { get { return 0.86f; } }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, ClientSize.x, ClientSize.y), Scale, RanBotWidgets.Ground, true);
            // 320 - 16 - 44 - 5 = 255 design pixels for the list, leaving room for the button row.
            float scrollH = ClientSize.y - 16f - ButtonH - Gap;
            RectTransform viewport = Place(Body, "Scroll", new Vector4(8f, 8f, ClientSize.x - 16f, scrollH));
            viewport.gameObject.AddComponent<RectMask2D>();
            GameObject holder = new GameObject("Content", typeof(RectTransform));
            holder.transform.SetParent(viewport, false);
            content = holder.GetComponent<RectTransform>();
            // The top-left anchor and pivot let the content grow downward from the viewport's top
            // as rows are added.
            content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 1f);

            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 26f;

            // The buttons sit at 8 + 255 + 5 = 268 and end at 312, leaving an 8-pixel bottom edge.
            float buttonY = Pad + scrollH + Gap;
            // (560 - 16 - 5) / 2 = 269.5 per button, with one Gap between them.
            float half = (ClientSize.x - Pad * 2f - Gap) * 0.5f;
            RanBotWidgets.Button(Body, Font, new Vector4(Pad, buttonY, half, ButtonH), Scale, Tr.T("ยกเลิก"), new Color(0.22f, 0.24f, 0.29f, 1f), Hide);
            RanBotWidgets.Button(Body, Font, new Vector4(Pad + half + Gap, buttonY, half, ButtonH), Scale, Tr.T("ขายเลย"), new Color(0.12f, 0.5f, 0.26f, 1f), Confirm);
        }

        /// <summary>
        /// Opens the value presented by the menu.
        /// </summary>
        public void Open(List<RanUnityClient.Network.GameSession.OwnedItem> candidates)
        {
            // The candidates are copied into rows, so later changes to the caller's list leave
            // this window alone. A null list gives an empty window.
            rows.Clear();
            if (candidates != null)
            {
                rows.AddRange(candidates);
            }
            Rebuild();
            Show();
        }

        private void Confirm()
        {
            // The confirmation is stored and saved before the batch goes out. If RanAutoSell has
            // no instance, the flag is still saved even though nothing is sent.
            RanUnityClient.World.RanBotSettings.AutoSellConfirmed = true;
            RanUnityClient.World.RanBotSettings.Save();
            Hide();
            // SendBatch gets its own copy, so a later Open that refills rows cannot change the
            // batch already sent.
            RanUnityClient.World.RanAutoSell.Instance?.SendBatch(new List<RanUnityClient.Network.GameSession.OwnedItem>(rows));
        }

        private void Rebuild()
        {
            if (content == null)
            {
                return;
            }
            // Destroy is deferred to the end of the frame, so the old rows still count as children
            // during this pass, and new rows are added alongside them.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
            }

            float innerW = ClientSize.x - 16f;
            float y = 0f;
            long totalPrice = 0;
            RanUnityClient.World.RanAutoSellRules.Settings settings = RanUnityClient.World.RanBotSettings.AutoSellSettings();

            Image heading = RanBotWidgets.Plate(content, "Head", new Vector4(0f, y, innerW, RowH), Scale, new Color(0.34f, 0.15f, 0.13f, 1f), false);
            Text headText = RanBotWidgets.Label(heading.rectTransform, Font, "L1", new Vector4(10f, 4f, innerW - 20f, 16f), Scale,
                Tr.F("กำลังจะขาย {0} ชิ้น", rows.Count), 11, TextAnchor.MiddleLeft, RanBotWidgets.Ink);
            headText.fontStyle = FontStyle.Bold;
            RanBotWidgets.Label(heading.rectTransform, Font, "L2", new Vector4(10f, 22f, innerW - 20f, 22f), Scale,
                Tr.T("ยืนยันครั้งเดียว หลังจากนี้จะขายเองเงียบๆ จนกว่าจะแก้กฎ"), 9, TextAnchor.UpperLeft, RanBotWidgets.InkSoft);
            // The heading plate is RowH (46) tall, and the first row starts 9 below it.
            y += 55f;

            for (int i = 0; i < rows.Count; i++)
            {
                RanUnityClient.Network.GameSession.OwnedItem entry = rows[i];
                RanUnityClient.World.RanItemTable.Item def = RanUnityClient.World.RanItemTable.Get(entry.MainId, entry.SubId);
                // An item missing from the table gets no row and adds no price. It stays in rows,
                // though, so it is still counted in the heading and sent on Confirm.
                if (def == null) continue;
                // The cast comes before the multiply so a large price times a large count cannot
                // overflow int. 2,000,000 * 2,000 is already past int.MaxValue.
                long price = (long)def.SellPrice * entry.Count;
                totalPrice += price;
                // Only the reason is used here. The yes/no result is not checked again.
                RanUnityClient.World.RanAutoSellRules.ShouldSell(entry, def, settings, out RanUnityClient.World.RanAutoSellRules.Reason reason);
                string options = RanUnityClient.World.RanAutoSellRules.DescribeOptions(entry);

                Image plate = RanBotWidgets.Plate(content, string.Format("C{0}", i), new Vector4(0f, y, innerW, RowH), Scale, RanBotWidgets.Row, false);
                Text name = RanBotWidgets.Label(plate.rectTransform, Font, "Name", new Vector4(10f, 3f, innerW - 90f, 15f), Scale,
                    RanUnityClient.World.RanItemCustom.GradedName(def, entry), 10, TextAnchor.MiddleLeft, RanBotWidgets.Ink);
                name.fontStyle = FontStyle.Bold;
                Text priceText = RanBotWidgets.Label(plate.rectTransform, Font, "Price", new Vector4(innerW - 88f, 3f, 78f, 15f), Scale,
                    price.ToString("N0"), 10, TextAnchor.MiddleRight, RanBotWidgets.Accent);
                priceText.fontStyle = FontStyle.Bold;
                RanBotWidgets.Label(plate.rectTransform, Font, "Opts", new Vector4(10f, 19f, innerW - 20f, 13f), Scale,
                    string.IsNullOrEmpty(options) ? Tr.T("ไม่มีออปชัน") : options, 8, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                RanBotWidgets.Label(plate.rectTransform, Font, "Why", new Vector4(10f, 31f, innerW - 20f, 13f), Scale,
                    RanUnityClient.World.RanAutoSellRules.ReasonWord(reason), 8, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += RowH + Gap;
            }
            // The heading is rewritten once the loop has summed the total, which the first text
            // could not know.
            headText.text = Tr.F("กำลังจะขาย {0} ชิ้น  ได้ประมาณ {1:N0}", rows.Count, totalPrice);
            // Height runs to the last row plus an 8-pixel bottom margin. With three rows, y = 55 +
            // 3 * 51 = 208, so the height is 216 design pixels before Scale.
            content.sizeDelta = new Vector2(innerW * Scale, (y + 8f) * Scale);
            // Every rebuild starts the list scrolled back to the top.
            content.anchoredPosition = Vector2.zero;
        }

        private const float Pad = 8f;
        private const float RowH = 46f;
        private const float ButtonH = 44f;
        private const float Gap = 5f;
    }
}
