/*
 * Builds the mobile HUD's bottom controls, the virtual stick with its direction hints, and the
 * chat panel, and keeps the bot indicator and the closed-chat peek lines in sync with state. Each
 * Build method creates Unity UI objects under the given root and stores the pieces in fields of
 * this partial class. Button presses are forwarded as events (pickup, run, mail, auto, target) or
 * call the chat helpers. BuildChatInner must create the panel, tab row, log and input before the
 * final SelectChatTab, SetChatCompose, hide and RefreshChatPeek steps, because those steps read
 * the fields the earlier steps set.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        void BuildBottomStrip(RectTransform root)
        {
            // The ammo label starts empty and is pinned to the bottom-left anchor; its text is
            // filled in elsewhere.
            ammoText = Label(root, "", 20, TextAnchor.MiddleCenter, Color.white,
                Layout.AmmoPos, Layout.AmmoSize, BottomLeft);
            Shadowed(ammoText);
            RanItemGainFeed.Attach(root, font, scale);
            var walkArt = RanMenuIcons.Get("hud_walk");
            var runArt = RanMenuIcons.Get("hud_run");
            var pickArt = RanMenuIcons.Get("hud_pickup");
            // For each movement button the atlas art is passed as the last argument, and the skin
            // fallback is passed only when that lookup returned null, so exactly one of the two is
            // supplied.
            walkButton = RoundButton(root, "walk", BottomLeft, new Vector2(Layout.Walk.x, Layout.Walk.y), Layout.Walk.z,
                walkArt != null ? null : RanHudSkin.Walk, null, walkArt);
            runButton = RoundButton(root, "run", BottomLeft, new Vector2(Layout.Run.x, Layout.Run.y), Layout.Run.z,
                runArt != null ? null : RanHudSkin.Run, null, runArt);
            pickupButton = RoundButton(root, "pickup", RanHudLayout.AnchorOf("pickup"),
                new Vector2(Layout.Pickup.x, Layout.Pickup.y), Layout.Pickup.z,
                pickArt != null ? null : RanHudSkin.Pickup, null, pickArt);
            pickupButton.Pressed += () => PickupPressed?.Invoke();
            // Walk and run update the local visual state first and then raise RunToggled with the
            // matching flag, so listeners see the button state already changed.
            walkButton.Pressed += () => { SetRunning(false); RunToggled?.Invoke(false); };
            runButton.Pressed += () => { SetRunning(true); RunToggled?.Invoke(true); };
            // The first paint comes from RanMoveMode.Running and raises no RunToggled event.
            SetRunning(RanMoveMode.Running);
            var mailArt = RanMenuIcons.Get("mail");
            // This button is built with the mail art or an "M" glyph and raises MailPressed, not a
            // macro event.
            var macroButton = RoundButton(root, "macro", BottomRight,
                new Vector2(Layout.Macro.x, Layout.Macro.y), Layout.Macro.z, null,
                mailArt != null ? null : "M", mailArt);
            if (macroButton.Label) macroButton.Label.fontStyle = FontStyle.BoldAndItalic;
            macroButton.Pressed += () => MailPressed?.Invoke();

            // The skinned face wins whenever the attack plate and the hud_bot art both ship;
            // otherwise the bot artwork is used, and the 'A' glyph is only a safety net.
            var botArt = Ep1Theme.HudIcon("attack") != null && RanMenuIcons.Get("hud_bot") != null
                ? RanMenuIcons.Get("hud_bot") : RanBotJade.HudIcon();
            autoButton = RoundButton(root, "auto", BottomRight,
                new Vector2(Layout.Auto.x, Layout.Auto.y), Layout.Auto.z, null,
                botArt != null ? null : "A", botArt);
            if (autoButton.Label != null) { autoButton.Label.fontStyle = FontStyle.Bold; autoLabel = autoButton.Label; }
            // autoFace is set only when artwork was used; PaintAuto tints this image when it is
            // set and falls back to the text label only when it is null.
            autoFace = botArt != null ? autoButton.GetComponent<Image>() : null;
            autoButton.Pressed += () => AutoPressed?.Invoke();
            PaintAuto();
            // Chat-toggle button.
            var chatButton = RanMenuIcons.Get("chat") != null
                ? AtlasIconButton(root, "chat", null, BottomRight, Layout.ChatBtnPos, Layout.ChatBtnSize, "chat")
                : PlateButton(root, "chat", Tr.T("แสดงแชท"), BottomRight, Layout.ChatBtnPos, Layout.ChatBtnSize, false);
            chatButtonLabel = chatButton.Label;
            HudButtonFont(chatButton.Label);
            // A press while the panel is open just closes it. Otherwise, including when chatPanel
            // is null, the panel opens straight into compose mode with the input focused.
            chatButton.Pressed += () =>
            {
                if (chatPanel && chatPanel.activeSelf) { ShowChat(false); return; }
                ShowChat(true);
                SetChatCompose(true);
                FocusChatInput();
            };
            BuildWhisperBadge(chatButton);
            // Quick chat opener: toggles its own window.
            var quickChatButton = RanMenuIcons.Get("gchat") != null
                ? AtlasIconButton(root, "quickChat", null, BottomRight, Layout.QuickChatPos, Layout.QuickChatSize, "gchat")
                : PlateButton(root, "quickChat", Tr.T("แชทด่วน"), BottomRight, Layout.QuickChatPos, Layout.QuickChatSize, false);
            // The skin and font are applied only to the plate fallback; the atlas-icon version
            // keeps its own look.
            if (RanMenuIcons.Get("gchat") == null) { SkinChatButton(quickChatButton); HudButtonFont(quickChatButton.Label); }
            quickChatButton.Pressed += RanQuickChatWindow.Toggle;

            // TARGET
            var targetButton = RoundButton(root, "target", BottomRight, new Vector2(Layout.TargetBtn.x, Layout.TargetBtn.y), Layout.TargetBtn.z, RanHudSkin.Target);
            targetButton.Pressed += () => TargetPressed?.Invoke();
            // The button and its handler are still created on the PC layout; it is only
            // deactivated.
            if (RanPcSkillBar.UsesPcLayout) targetButton.gameObject.SetActive(false); // hidden on the PC layout
        }

        /// <summary>
        /// Creates the green status dot lazily on the first call and afterwards only reorders and
        /// shows or hides it. It does nothing until BuildBottomStrip has set autoButton.
        /// </summary>
        void PaintAutoDot(bool on)
        {
            if (autoButton == null) return;

            if (autoDot == null)
            {
                var dot = new GameObject("BotOnDot", typeof(RectTransform), typeof(Image));
                var drt = (RectTransform)dot.transform;
                drt.SetParent(autoButton.transform, false);
                // Both anchors at 0.86 put the dot's centre near the top-right corner, so it
                // overlaps the button's edge.
                drt.anchorMin = drt.anchorMax = new Vector2(0.86f, 0.86f);
                drt.pivot = new Vector2(0.5f, 0.5f);
                // The dot's size is 26% of the button width with a floor of 14 units: a 100-wide
                // button gives 26, a 40-wide button gives 10.4 and is raised to 14.
                var size = Mathf.Max(14f, ((RectTransform)autoButton.transform).rect.width * 0.26f);
                drt.sizeDelta = new Vector2(size, size);
                autoDot = dot.GetComponent<Image>();
                autoDot.sprite = Ep1Theme.Circle;
                autoDot.color = new Color(0.05f, 0.18f, 0.08f, 1f); // thin rim
                autoDot.raycastTarget = false;
                var core = new GameObject("Core", typeof(RectTransform), typeof(Image));
                var crt = (RectTransform)core.transform;
                crt.SetParent(drt, false);
                crt.anchorMin = Vector2.zero; crt.anchorMax = Vector2.one;
                // The core is inset by 16% of the dot size on every side, so the dark outer image
                // shows as a ring; with size 26 the inset is about 4.2 units.
                crt.offsetMin = new Vector2(size * 0.16f, size * 0.16f);
                crt.offsetMax = new Vector2(-size * 0.16f, -size * 0.16f);
                var ci = core.GetComponent<Image>();
                ci.sprite = Ep1Theme.Circle;
                ci.color = new Color(0.25f, 0.95f, 0.35f, 1f);
                ci.raycastTarget = false;
            }
            // topmost sibling: the dot hangs halfway off the button's corner and must never slide
            // BEHIND the artwork depending on attach order.
            autoDot.transform.SetAsLastSibling();
            // The active state is changed only when it differs, which avoids redundant SetActive
            // calls on repeated repaints.
            if (autoDot.gameObject.activeSelf != on) autoDot.gameObject.SetActive(on);
        }

        /// <summary>
        /// Each call re-reads RanBotSettings.Running, so calling it again after the bot starts or
        /// stops brings the dot, face and label up to date.
        /// </summary>
        public void PaintAuto()
        {
            bool on = RanBotSettings.Running;
            PaintAutoDot(on);
            // The diamond skin swaps its own on/off art; any other skin dims the face when off.
            if (autoFace != null)
            {
                // On the diamond skin the face colour is reset to white, so a dimmed tint from a
                // non-diamond path cannot carry over onto the swapped art.
                if (Ep1Theme.IsDiamond(autoFace)) { Ep1Theme.SkinHud(autoFace, on); autoFace.color = Color.white; }
                else autoFace.color = on ? Color.white : new Color(0.78f, 0.8f, 0.79f, 1f);
                return;
            }
            // When neither artwork nor a label exists, only the dot shows the state.
            if (autoLabel == null) return;
            autoLabel.text = on ? "ON" : "A";
            autoLabel.color = on ? new Color(0.35f, 0.9f, 0.55f) : Color.white;
        }

        void BuildStick(RectTransform root)
        {
            // The joystick is created on every layout so that Joystick is never null; on the PC
            // layout it is simply deactivated before any styling or hints are added.
            Joystick = VirtualJoystick.Create(root, Px(Layout.Stick), Px(Layout.StickRadius));
            if (RanPcSkillBar.UsesPcLayout) { Joystick.gameObject.SetActive(false); return; } // no touch stick on the PC layout
            Joystick.transform.SetAsFirstSibling(); // drawn beneath the other HUD widgets
            Joystick.ApplyStyle(RanHudSkin.JoystickBase, new Color(1f, 1f, 1f, 0.1f), RanHudSkin.JoystickKnob, new Color(1f, 1f, 1f, 0.14f), 0.6f);

            // The hint arrows sit 18 units beyond the stick radius; with a radius of 100 they are
            // placed 118 units up, down, left and right of the stick centre.
            float rim = Layout.StickRadius + 18;
            var dirs = new[] { new Vector2(0f, rim), new Vector2(0f, -rim), new Vector2(-rim, 0f), new Vector2(rim, 0f) };
            // The rotations pair with dirs by index (up 0, down 180, left 90, right -90), since a
            // positive z rotation turns the arrow counterclockwise.
            var angles = new[] { 0f, 180f, 90f, -90f };
            for (int i = 0; i < 4; i++)
            {
                var hint = new GameObject("Hint", typeof(RectTransform), typeof(Image));
                hint.transform.SetParent(root, false);
                var rt = hint.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = BottomLeft;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Px(Layout.Stick + dirs[i]);
                rt.sizeDelta = new Vector2(Px(24), Px(24));
                rt.localRotation = Quaternion.Euler(0, 0, angles[i]);
                var img = hint.GetComponent<Image>();
                img.sprite = RanHudSkin.Arrow;
                img.color = new Color(1, 1, 1, 0.1f);
                // Hints are decorative and do not take raycasts, so touches pass through to the
                // stick beneath them.
                img.raycastTarget = false;
            }
        }

        void BuildChat(RectTransform root)
        {
            // The theme scope is switched for the whole build and restored in finally, so an
            // exception inside BuildChatInner cannot leave later widgets registered under the chat
            // scope.
            var previousScope = RanUiTheme.Scope;
            RanUiTheme.Scope = "HUD.Chat"; // chat widgets registered under this root
            try { BuildChatInner(root); }
            finally { RanUiTheme.Scope = previousScope; }
        }

        void BuildChatInner(RectTransform root)
        {

            // The panel hosts THREE independent rows so nothing overlaps:
            //  1. Channel tab strip (short labels) pinned to the top edge.
            //  2. Scrollable log.
            //  3. Quick input row with a SEND button pinned to the bottom edge.
            var panelObj = new GameObject("ChatPanel", typeof(RectTransform));
            panelObj.transform.SetParent(root, false);
            var panel = panelObj.GetComponent<RectTransform>();
            // The panel stretches horizontally along the bottom edge: insets of ChatLeft and
            // ChatRight on the sides, a bottom edge at ChatBottom and a height of ChatHeight.
            panel.anchorMin = new Vector2(0, 0);
            panel.anchorMax = new Vector2(1, 0);
            panel.pivot = new Vector2(0.5f, 0);
            panel.offsetMin = new Vector2(Px(Layout.ChatLeft), Px(Layout.ChatBottom));
            panel.offsetMax = new Vector2(-Px(Layout.ChatRight), Px(Layout.ChatBottom + Layout.ChatHeight));
            var chatImg = panelObj.AddComponent<Image>();
            chatImg.color = Ep1Theme.A(Ep1Theme.Panel, 0.88f);
            // The frame scale is divided by the HUD scale, clamped to at least 0.01 so a zero
            // scale cannot divide by zero. When a skinned frame is applied the tint goes to
            // near-white; otherwise the plain panel colour stays and an outline is drawn.
            if (RanHudSkin.SkinFrame(chatImg, 1.2f / Mathf.Max(0.01f, scale)))
                chatImg.color = new Color(1f, 1f, 1f, 0.9f);
            else RanPartyWindowParts.Outline(panel, Ep1Theme.SlotEdge);
            chatImg.raycastTarget = true;
            this.chatPanel = panelObj;
            chatPanelRect = panel;

            // ChatPanelTap gets a back-reference to this HUD so taps on the panel background can
            // reach it.
            panelObj.AddComponent<ChatPanelTap>().Owner = this;

            // The tab row and input row both fill the whole panel; their children are pinned to
            // the top and bottom edges, while the log is parented to the panel itself.
            var tabRow = FullStretchChild(panel, "TabRow");
            var inputRow = FullStretchChild(panel, "InputRow");
            chatTabRow = tabRow.gameObject;
            chatInputRow = inputRow.gameObject;

            BuildChatTabs(tabRow);
            BuildChatLog(panel);
            BuildChatInput(inputRow);

            // Height toggle stays hidden in every mode.

            var heightButton = PlateButton(tabRow, "chatheight", RanChatHeight.Caption, TopRight, new Vector2(-10f, -4f), new Vector2(56f, 46f), false);
            chatHeightLabel = heightButton.Label;
            chatHeightButton = heightButton;
            SkinChatButton(heightButton);
            heightButton.gameObject.SetActive(false);
            heightButton.Pressed += () => { RanChatHeight.Next(); ApplyChatHeight(); };
            ApplyChatHeight();
            BuildChatPeek(root);
            BuildChatScrim(root);

            // This order matters: the panel is hidden before RefreshChatPeek, because the peek
            // only shows while the panel is inactive.
            SelectChatTab(0);
            SetChatCompose(false);
            chatPanel.SetActive(false); // starts hidden
            RefreshChatPeek();
        }

        void BuildChatPeek(RectTransform root)
        {
            var go = new GameObject("ChatPeek", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(root, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, 0);
            rt.offsetMin = new Vector2(Px(Layout.ChatLeft + 10), Px(Layout.ChatBottom + 10));
            // The peek area is inset 10 units inside the chat rectangle and is 96 units tall, so
            // it sits where the closed panel's log would be.
            rt.offsetMax = new Vector2(-Px(Layout.ChatRight + 10), Px(Layout.ChatBottom + 10 + 96));
            chatPeek = go.GetComponent<Text>();
            chatPeek.font = font;
            // This uses the same size rule as the log: 22 scaled by the HUD scale, never below 8.
            chatPeek.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(22 * scale)));
            chatPeek.lineSpacing = 1.25f;
            chatPeek.color = Color.white;
            chatPeek.alignment = TextAnchor.LowerLeft;
            chatPeek.horizontalOverflow = HorizontalWrapMode.Wrap;
            chatPeek.verticalOverflow = VerticalWrapMode.Overflow;
            chatPeek.supportRichText = true;
            chatPeek.raycastTarget = false;
            chatPeek.text = "";
            var peekShadow = go.AddComponent<Outline>();
            peekShadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
            peekShadow.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>
        /// Any chat type other than Normal and System qualifies for the peek.
        /// </summary>
        static bool PeekShows(RanChatType type)
        {
            // Normal chatter and system lines stay in the log only.
            return type != RanChatType.Normal && type != RanChatType.System;
        }

        void RefreshChatPeek()
        {
            if (chatPeek == null) return;
            // Peek lines only stand in for the log while the panel is CLOSED. An open panel keeps its own log.
            bool show = chatPanel == null || !chatPanel.activeSelf;
            if (chatPeek.gameObject.activeSelf != show) chatPeek.gameObject.SetActive(show);
            if (!show) return;
            // Tap surface over the peek lines, built on first use.
            if (chatPeekHit == null) BuildChatPeekHit();

            // Last 3 lines that pass the filter
            int found = 0;
            // Scans from the newest line backwards and stops at three matches. Announce lines pass
            // regardless of type or language filter. chatPeekIdx must have room for at least three
            // indices.
            for (int i = chatLines.Count - 1; i >= 0 && found < 3; i--)
                if (chatLines[i].Announce || (PeekShows(chatLines[i].Type) && LangPasses(chatLines[i].Lang)))
                    chatPeekIdx[found++] = i;

            chatBuilder.Length = 0;
            for (int i = found - 1; i >= 0; i--)
            {
                if (chatBuilder.Length > 0) chatBuilder.Append('\n');
                chatBuilder.Append(chatLines[chatPeekIdx[i]].Text);
            }
            var peek = chatBuilder.ToString();
            // The text is assigned only when it changed, so an unchanged peek does not trigger a
            // text rebuild; the hit area is resized on every call regardless.
            if (peek != chatPeek.text) chatPeek.text = peek;
            SizeChatPeekHit();
        }

        void ApplyChatHeight()
        {
            // The chat height is fixed; nothing to apply.
        }

        void BuildChatTabs(RectTransform panel)
        {
            // The strip is measured against a 1920-wide reference: the total starts with 48 for
            // the toggle and adds each tab width plus a 4-unit gap. The space available is 1920
            // minus the chat side insets, the 20-unit margin, the 56-wide height button and 8
            // units of spacing.
            float gap = 4f;
            float total = 48f; // toggle button width
            foreach (var tab in ChatTabs) total += tab.Width + gap;
            float avail = 1920f - Layout.ChatLeft - Layout.ChatRight - 20f - 56f - 8f;
            // When the tabs overflow, every width is scaled by the same factor. For example, a
            // total of 1200 against 1000 available gives a factor of about 0.833; a non-positive
            // available width leaves the factor at 1.
            float fit = total > avail && avail > 0 ? avail / total : 1f;
            float left = 10f;

            for (int i = 0; i < ChatTabs.Length; i++)
            {
                var tab = ChatTabs[i];
                // The loop index is copied because a C# for-loop variable is shared across
                // iterations; a lambda capturing i directly would select ChatTabs.Length for every
                // tab.
                int captured = i;
                float width = tab.Width * fit;
                // Never middle-ellipsis a compressed label - shrink it in place.
                var button = PlateButton(panel, "chattab_" + tab.Id,
                    tab.Id == "area" ? Tr.Pick(tab.Label, "Shout") : Tr.T(tab.Label),
                    TopLeft, new Vector2(left, -4f), new Vector2(width, 46), false);
                // Best-fit resizing is turned on only for compressed tabs, so labels at full width
                // keep their styled size.
                if (button.Label != null && fit < 1f) button.Label.resizeTextForBestFit = true;
                StyleChatTab(button);
                button.Pressed += () => SelectChatTab(captured);
                // chatTabButtons and chatTabWidths are indexed by tab position and must be at
                // least ChatTabs.Length long.
                chatTabButtons[i] = button;
                chatTabWidths[i] = width;
                left += width + gap;
            }

            // The expand button starts right after the last tab and is scaled by the same factor;
            // LayoutChatTabs rearranges the strip from chatTabsExpanded.
            chatTabExpandButton = PlateButton(panel, "chattab_expand", ">", TopLeft, new Vector2(left, -4f), new Vector2(ChatTabExpandW * fit, 46), false);
            StyleChatTab(chatTabExpandButton);
            chatTabExpandButton.Pressed += () => { chatTabsExpanded = !chatTabsExpanded; LayoutChatTabs(); };
            LayoutChatTabs(); // applies the expand state
        }

        void StyleChatTab(RanHudButton button)
        {
            // The channel strip borrows the tab visual.
            var image = button.GetComponent<Image>();
            // When the tab skin cannot be applied, the plain flat plate sprite is used instead.
            if (image != null && !RanHudSkin.SkinTab(image, false)) image.sprite = RanHudSkin.PlateFlat;
            if (button.Label != null)
            {
                button.Label.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(17.48f * scale)));
                // Each call adds a new Outline component, so styling the same button twice would
                // stack shadows.
                var shadow = button.Label.gameObject.AddComponent<Outline>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
                shadow.effectDistance = new Vector2(1.1f, -1.1f) * Mathf.Max(1f, scale);
            }
        }

        void BuildChatLog(RectTransform panel)
        {
            const float top = 54f;
            const float bottom = 62f;

            var scrollObj = new GameObject("ChatScroll", typeof(RectTransform));
            scrollObj.transform.SetParent(panel, false);
            var scrollRect = scrollObj.GetComponent<RectTransform>();
            // The right inset of 24 is wider than the left inset of 10, which leaves the 10-to-20
            // unit strip on the right edge for the scrollbar built below.
            Stretch(scrollRect, 10, bottom, 24, top);
            chatScrollView = scrollRect;
            // The top and bottom insets are stored so other chat code can reuse the log's vertical
            // bounds.
            chatLogTop = top;
            chatLogBottom = bottom;
            chatScroll = scrollObj.AddComponent<ScrollRect>();
            scrollObj.AddComponent<RanScrollDragSurface>(); // drags are panning, taps still focus the input
            chatScroll.horizontal = false;
            chatScroll.vertical = true;
            chatScroll.movementType = ScrollRect.MovementType.Clamped;
            // No inertia, so one notch moves exactly one step.
            chatScroll.scrollSensitivity = Px(24f);
            // With inertia off and clamped movement, the content stops exactly where it is dragged
            // and cannot overshoot past either end.
            chatScroll.inertia = false;

            var viewport = new GameObject("Viewport", typeof(RectTransform));
            viewport.transform.SetParent(scrollRect, false);
            var viewRect = viewport.GetComponent<RectTransform>();
            Stretch(viewRect, 0, 0, 0, 0);
            viewport.AddComponent<RectMask2D>();
            chatScroll.viewport = viewRect;

            var content = new GameObject("Log", typeof(RectTransform), typeof(Text), typeof(ContentSizeFitter));
            content.transform.SetParent(viewRect, false);
            chatContent = content.GetComponent<RectTransform>();
            // The content is anchored and pivoted to the top, and the size fitter grows it
            // downward to the preferred height of the text, which gives the scroll rect its
            // scrollable range.
            chatContent.anchorMin = new Vector2(0, 1);
            chatContent.anchorMax = new Vector2(1, 1);
            chatContent.pivot = new Vector2(0.5f, 1);
            chatContent.offsetMin = new Vector2(0, 0);
            chatContent.offsetMax = new Vector2(0, 0);
            chatLog = content.GetComponent<Text>();
            chatLog.font = font;
            chatLog.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(22 * scale)));
            chatLog.lineSpacing = 1.25f;
            chatLog.color = Color.white;
            chatLog.alignment = TextAnchor.UpperLeft;
            chatLog.horizontalOverflow = HorizontalWrapMode.Wrap;
            chatLog.verticalOverflow = VerticalWrapMode.Overflow;
            chatLog.raycastTarget = true; // receives taps for the rich-text layer
            chatLog.supportRichText = true; // rich-text chat bodies
            chatRich = content.AddComponent<RanChatRichLayer>();
            // Taps that the rich-text layer does not consume are passed to ToggleChatComposeByTap.
            chatRich.MissedTap = ToggleChatComposeByTap;
            var shadow = content.AddComponent<Outline>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
            shadow.effectDistance = new Vector2(1f, -1f);
            var fitter = content.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            chatScroll.content = chatContent;
            chatScrollbar = BuildChatScrollbar(panel, bottom, top);
            chatScrollbarRect = chatScrollbar.transform as RectTransform;
            chatScroll.verticalScrollbar = chatScrollbar;
            chatScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            // ScrollRect's vertical position is 0 at the bottom, so the log counts as pinned to
            // the newest line when it is within 2% of the bottom.
            chatScroll.onValueChanged.AddListener(value => chatStickToBottom = value.y <= 0.02f);
        }

        Scrollbar BuildChatScrollbar(RectTransform panel, float bottom, float top)
        {
            var go = new GameObject("ChatScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            go.transform.SetParent(panel, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1, 0);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 0.5f);
            // The bar is anchored to the panel's right edge and runs from the log's bottom inset
            // to its top inset, 10 units wide and set 10 units in from the edge.
            rt.offsetMin = new Vector2(-Px(20), Px(bottom));
            rt.offsetMax = new Vector2(-Px(10), -Px(top));
            rt.sizeDelta = new Vector2(Px(10), rt.sizeDelta.y);
            var track = go.GetComponent<Image>();
            track.color = new Color(1f, 1f, 1f, 0.10f);

            var area = new GameObject("Sliding Area", typeof(RectTransform));
            area.transform.SetParent(rt, false);
            var areaRt = area.GetComponent<RectTransform>();
            Stretch(areaRt, 0, 0, 0, 0);
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(areaRt, false);
            var handleRt = handle.GetComponent<RectTransform>();
            // The handle's offsets are zeroed so the Scrollbar's anchor updates alone decide its
            // size and position within the sliding area.
            handleRt.offsetMin = Vector2.zero;
            handleRt.offsetMax = Vector2.zero;
            var handleImg = handle.GetComponent<Image>();
            handleImg.color = new Color(1f, 1f, 1f, 0.55f);

            var scrollbar = go.GetComponent<Scrollbar>();
            // Bottom-to-top matches the ScrollRect's vertical value, where 0 is the bottom.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRt;
            scrollbar.targetGraphic = handleImg;
            return scrollbar;
        }
        public void InsertChatText(string text)
        {
            // Null or empty text is ignored and leaves the chat untouched. Otherwise the panel is
            // opened in compose mode before the input is touched, and the text is appended after
            // whatever is already typed.
            if (string.IsNullOrEmpty(text)) return;
            ShowChat(true);
            SetChatCompose(true);
            if (chatInput == null) return;
            chatInput.text += text;
            StartCoroutine(FocusChatInputEnd());
        }

        System.Collections.IEnumerator FocusChatInputEnd()
        {
            // Activation is deferred one frame and the caret move another. The input field
            // finishes activating on a later update, so moving the caret earlier could be
            // overridden; MoveTextEnd(false) leaves the caret at the end with nothing selected.
            yield return null;
            // The input is checked again after each yield because it may have been destroyed while
            // the coroutine was waiting.
            if (chatInput == null) yield break;
            chatInput.ActivateInputField();
            yield return null;
            if (chatInput == null) yield break;
            chatInput.MoveTextEnd(false);
        }
    }
}
