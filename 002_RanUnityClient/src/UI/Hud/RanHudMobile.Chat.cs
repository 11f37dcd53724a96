/*
 * Drives the mobile HUD's minimap viewport and markers, and its chat log, tab and language
 * filters, compose mode and slide-in side panel. The minimap setters store the texture, centre UV,
 * zoom and party or war marker lists, and each then calls ApplyMinimapView, which recomputes the
 * visible UV window and places the player, party and war dots inside the disc, creating pooled dot
 * objects on demand. Chat lines go into a capped backlog, and RefreshChatLog rebuilds the visible
 * text, the plain text and the span and emoji model from the lines that pass the active tab and
 * language filters. ShowChat and OpenChatSide open the side panel, and TickChatSide animates it
 * each frame and closes it on a left swipe. When the PC layout is in use, TickChatCompose turns
 * Enter into compose mode.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>
        /// With a texture the image is tinted white at 30% alpha; with null it falls back to the
        /// theme panel colour at 0.9 alpha. Either way the view is reapplied so uvRect matches the
        /// current centre and zoom.
        /// </summary>
        public void SetMinimap(Texture2D texture)
        {
            if (MinimapImage == null) return;
            MinimapImage.texture = texture;
            MinimapImage.color = texture != null
                ? new Color(1f, 1f, 1f, 0.30f)
                : Ep1Theme.A(Ep1Theme.Panel, 0.9f);
            ApplyMinimapView();
        }

        /// <summary>
        /// Stores the player's position as a UV on the minimap texture and recentres the window on
        /// it.
        /// </summary>
        public void SetMinimapUv(Vector2 uv) { minimapUv = uv; ApplyMinimapView(); }

        public void SetMinimapFacing(float yawDegrees)
        {
            if (MinimapPlayerDot == null) return;
            // DeltaAngle makes the change check wrap around, so 359.5 against a stored 0 is 0.5
            // degrees and is skipped, while 359 against 0 is exactly 1 degree and rotates.
            if (Mathf.Abs(Mathf.DeltaAngle(yawDegrees, minimapFacing)) < 1f) return;
            minimapFacing = yawDegrees;
            // The yaw is negated for the UI z rotation, so a growing yaw turns the dot the other
            // way from positive z.
            MinimapPlayerDot.localRotation = Quaternion.Euler(0f, 0f, -yawDegrees);
        }

        public void SetWarDots(List<(Vector2 uv, Color color)> dots)
        {
            // The list's tuples are copied into warUvs; passing null clears every war marker on
            // the next apply.
            warUvs.Clear();
            if (dots != null) warUvs.AddRange(dots);
            ApplyMinimapView();
        }

        public void SetPartyDots(List<(Vector2 uv, bool master)> dots)
        {
            // The master flag of each entry later picks PartyMasterDotColor over PartyDotColor.
            partyUvs.Clear();
            if (dots != null) partyUvs.AddRange(dots);
            ApplyMinimapView();
        }

        public float MinimapZoom
        {
            get => minimapZoom;
            // Out-of-range zooms are clamped rather than rejected, and the view is redrawn
            // immediately.
            set { minimapZoom = Mathf.Clamp(value, MinMinimapZoom, MaxMinimapZoom); ApplyMinimapView(); }
        }

        private void ApplyMinimapView()
        {
            if (MinimapImage == null) return;
            // Window width in UV is 1/zoom, so zoom 4 shows a quarter of the texture; a zoom below
            // 1 is treated as 1 and shows the whole texture.
            float halfU = Mathf.Clamp01(1f / Mathf.Max(1f, minimapZoom));
            float areaAspect = 1f;
            float halfV = Mathf.Clamp01(halfU * areaAspect);
            float cx = Mathf.Clamp01(minimapUv.x);
            // The stored y is flipped into the texture's v axis before any window maths.
            float cy = 1f - Mathf.Clamp01(minimapUv.y);
            // The window is clamped to stay inside the texture, so near an edge the player dot
            // moves off centre instead of showing empty space. Example: zoom 4 and uv.x 0.9 give
            // width 0.25 and u0 clamp(0.775, 0, 0.75) = 0.75.
            float u0 = Mathf.Clamp(cx - halfU * 0.5f, 0f, 1f - halfU);
            float v0 = Mathf.Clamp(cy - halfV * 0.5f, 0f, 1f - halfV);
            MinimapImage.uvRect = new Rect(u0, v0, halfU, halfV);

            if (MinimapPlayerDot == null || MinimapArea == null) return;

            // Markers are parented to the disc when one exists, otherwise to the area, and
            // positions are offsets from that rect's centre scaled by its size.
            RectTransform discR = minimapDisc != null ? minimapDisc : MinimapArea;
            Vector2 sz = discR.rect.size;
            // Continuing the example, (0.9 - 0.75) / 0.25 = 0.6, so the player dot sits 0.1 of the
            // width right of centre.
            MinimapPlayerDot.anchoredPosition = new Vector2(
                ((cx - u0) / halfU - 0.5f) * sz.x,
                ((cy - v0) / halfV - 0.5f) * sz.y);

            // The party pool only grows; entries beyond the current list are hidden below rather
            // than destroyed.
            while (partyDots.Count < partyUvs.Count)
            {
                GameObject go = new GameObject("PartyDot",
                    typeof(RectTransform), typeof(Image));
                go.transform.SetParent(discR, false);
                RectTransform r = go.GetComponent<RectTransform>();
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(Px(8f), Px(8f));
                Image img = go.GetComponent<Image>();
                img.sprite = RanHudSkin.CircleMask;
                img.raycastTarget = false;
                partyDots.Add((r, img));
                // Keeps the player dot last among its siblings, so it draws above dots added to
                // the same parent.
                MinimapPlayerDot.SetAsLastSibling();
            }
            for (int i = 0; i < partyDots.Count; i++)
            {
                if (i >= partyUvs.Count) { partyDots[i].rect.gameObject.SetActive(false); continue; }
                float pu = Mathf.Clamp01(partyUvs[i].uv.x);
                float pv = 1f - Mathf.Clamp01(partyUvs[i].uv.y);
                // fxP and fyP are the marker's fraction across the visible window; 0 to 1 on both
                // axes means inside the square.
                float fxP = (pu - u0) / halfU;
                float fyP = (pv - v0) / halfV;
                bool inRect = fxP >= 0f && fxP <= 1f && fyP >= 0f && fyP <= 1f;
                // Also requires the marker to fall within the circle inscribed in the window.
                // Example: fxP = fyP = 0.9 gives 0.16 + 0.16 = 0.32 > 0.25, so a corner marker is
                // hidden.
                bool inDisc = (fxP - 0.5f) * (fxP - 0.5f) + (fyP - 0.5f) * (fyP - 0.5f) <= 0.25f;
                bool onMap = inRect && inDisc;
                partyDots[i].rect.gameObject.SetActive(onMap);
                // Off-map party members are hidden, unlike war markers, which get pinned to the
                // rim.
                if (!onMap) continue;
                partyDots[i].rect.anchoredPosition = new Vector2(
                    (fxP - 0.5f) * sz.x, (fyP - 0.5f) * sz.y);
                partyDots[i].dot.color = partyUvs[i].master ? PartyMasterDotColor : PartyDotColor;
            }

            while (warDots.Count < warUvs.Count)
            {
                GameObject go = new GameObject("WarPillarDot",
                    typeof(RectTransform), typeof(Image));
                go.transform.SetParent(discR, false);
                RectTransform r = go.GetComponent<RectTransform>();
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(Px(12f), Px(12f));
                Image img = go.GetComponent<Image>();
                img.sprite = RanHudSkin.CircleMask;
                img.raycastTarget = false;
                warDots.Add((r, img));
                MinimapPlayerDot.SetAsLastSibling();
            }
            for (int i = 0; i < warDots.Count; i++)
            {
                // Surplus pooled war dots are hidden when the list shrinks.
                if (i >= warUvs.Count) { warDots[i].rect.gameObject.SetActive(false); continue; }
                float wu = Mathf.Clamp01(warUvs[i].uv.x);
                float wv = 1f - Mathf.Clamp01(warUvs[i].uv.y);
                float fxW = (wu - u0) / halfU;
                float fyW = (wv - v0) / halfV;
                // A war marker is never hidden. Beyond radius lim it is pulled back along its
                // direction from the centre, so it rides the rim. Example: a 200-wide disc with
                // Px(6f) of 6 gives lim 0.47, so rel (0.6, 0) becomes (0.47, 0), which is 94 units
                // right.
                Vector2 rel = new Vector2(fxW - 0.5f, fyW - 0.5f);
                // The 6-unit inset keeps the 12-unit dot inside the disc; Max(1, sz.x) avoids
                // division by zero before layout gives the rect a size.
                float lim = 0.5f - Px(6f) / Mathf.Max(1f, sz.x);
                if (rel.magnitude > lim) rel = rel.normalized * lim;
                fxW = rel.x + 0.5f;
                fyW = rel.y + 0.5f;
                warDots[i].rect.gameObject.SetActive(true);
                warDots[i].rect.anchoredPosition = new Vector2(
                    (fxW - 0.5f) * sz.x, (fyW - 0.5f) * sz.y);
                warDots[i].dot.color = warUvs[i].color;
            }
        }

        public void ClearChat()
        {
            // Both the log and the peek strip are rebuilt, so neither keeps showing removed lines.
            chatLines.Clear();
            RefreshChatLog();
            RefreshChatPeek();
        }

        public void AddChatAnnouncement(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Announce lines bypass the language filter in LinePasses, and are shown on any tab
            // whose mask is 0 or includes System.
            chatLines.Add(new ChatLine
            {
                Type = World.RanChatType.System,
                Lang = World.RanChatLang.Any,
                Announce = true,
                Text = "<color=#" + AnnounceHex + "><b>" + text + "</b></color>",
            });
            // Drops the oldest lines so at most ChatBacklog remain.
            if (chatLines.Count > ChatBacklog)
                chatLines.RemoveRange(0, chatLines.Count - ChatBacklog);
            RefreshChatLog();
            // The peek is only refreshed while the side panel is hidden; ShowChat refreshes it on
            // each visibility change.
            if (chatPanel == null || !chatPanel.activeSelf) RefreshChatPeek();
        }

        /// <summary>
        /// The shorter overloads fill in type No, the default language and null meta.
        /// </summary>
        public void AddChatLine(string line) => AddChatLine(line, World.RanChatType.No);

        public void AddChatLine(string line, World.RanChatType type)
        {
            AddChatLine(line, type, default(World.RanChatLang));
        }

        public void AddChatLine(string line, World.RanChatType type, World.RanChatLang lang)
        {
            AddChatLine(line, type, lang, null);
        }

        public void AddChatLine(string line, World.RanChatType type, World.RanChatLang lang,
                                RanChatLineMeta meta)
        {
            if (string.IsNullOrEmpty(line)) return;
            // A line starting with '<' is taken as already carrying markup and is left as is; any
            // other line is wrapped in its type's colour.
            if (line[0] != '<')
                line = "<color=#" + World.RanChatColor.HexOf(type) + ">" + line + "</color>";
            chatLines.Add(new ChatLine { Type = type, Text = line, Lang = lang, Meta = meta });
            bool trimmed = false;
            if (chatLines.Count > ChatBacklog)
            {
                chatLines.RemoveRange(0, chatLines.Count - ChatBacklog);
                trimmed = true;
            }
            // Trimming may have removed visible lines, so it forces a rebuild even when the new
            // line is filtered out.
            if (trimmed || (Passes(type) && LangPasses(lang))) RefreshChatLog();
            if (PeekShows(type) && LangPasses(lang) && (chatPanel == null || !chatPanel.activeSelf))
                RefreshChatPeek();
        }

        private static bool LangPasses(World.RanChatLang lang)
            => World.RanChatLangFilter.Shows(lang, World.RanGameOptions.ChatLanguage);

        /// <summary>The audience-language option changed: re-filter the whole log now.</summary>
        public void RefreshChatFilter()
        {
            RefreshChatLog();
            RefreshChatPeek();
        }

        private bool Passes(World.RanChatType type)
        {
            // Both No and System lines count as system and show only when the tab mask has the
            // System bit, so a mask of 0 hides them. For other types a mask of 0 shows everything.
            World.RanChatType mask = ChatTabs[chatTab].Mask;
            if (type == World.RanChatType.No || type == World.RanChatType.System)
                return (mask & World.RanChatType.System) != 0;
            return mask == 0 || (mask & type) != 0;
        }

        private bool LinePasses(ChatLine line)
        {
            if (line.Announce)
            {
                World.RanChatType mask = ChatTabs[chatTab].Mask;
                return mask == 0 || (mask & World.RanChatType.System) != 0;
            }
            return Passes(line.Type) && LangPasses(line.Lang);
        }

        private void SelectChatTab(int index)
        {
            // An out-of-range index is ignored, leaving the current tab and layout untouched.
            if (index < 0 || index >= ChatTabs.Length) return;
            chatTab = index;
            for (int i = 0; i < chatTabButtons.Length; i++)
            {
                var b = chatTabButtons[i];
                if (b?.Face == null) continue;
                // When SkinTab returns false, a plain fallback tint is applied: white for the
                // selected tab.
                if (!RanHudSkin.SkinTab(b.Face, i == index))
                    b.Face.color = i == index
                        ? Color.white
                        : new Color(1f, 1f, 1f, LongPressSeconds);
            }
            // Picking a tab collapses the row, re-lays it, and pins the log to the bottom before
            // rebuilding it.
            chatTabsExpanded = false;
            LayoutChatTabs();
            chatStickToBottom = true;
            RefreshChatLog();
            // Whispers count as read only if the open panel's new tab actually shows Private
            // lines.
            if (chatPanel != null && chatPanel.activeSelf &&
                Passes(World.RanChatType.Private)) ClearWhisperBadge();
            // Tabs with a Send of 0 pick no send channel, so no event fires for them.
            if (ChatTabs[index].Send != 0) ChatTabPicked?.Invoke(ChatTabs[index].Send);
        }

        private void LayoutChatTabs()
        {
            // While the side panel rect exists, every tab is laid out in its column instead of
            // this row.
            if (chatPanelRect != null) { LayoutChatTabsSide(); return; }
            float x = -4f;
            float top = 10f;
            for (int i = 0; i < chatTabButtons.Length; i++)
            {
                var b = chatTabButtons[i];
                if (b == null) continue;
                // Collapsed, only the selected tab is shown; expanded, all are. The first
                // coordinate (top) advances by each tab's width plus ChatTabGap, while the second
                // stays at -4.
                bool shown = chatTabsExpanded || i == chatTab;
                if (b.gameObject.activeSelf != shown) b.gameObject.SetActive(shown);
                if (!shown) continue;
                ((RectTransform)b.transform).anchoredPosition = Px(new Vector2(top, x));
                top += chatTabWidths[i] + ChatTabGap;
            }
            // The expand button sits right after the last shown tab and its arrow flips with the
            // state.
            if (chatTabExpandButton != null)
            {
                ((RectTransform)chatTabExpandButton.transform).anchoredPosition = Px(new Vector2(top, x));
                if (chatTabExpandButton.Label != null)
                    chatTabExpandButton.Label.text = chatTabsExpanded ? "<" : ">";
            }
        }

        /// <summary>Fires when the player picks a tab that has a send channel.</summary>
        public event System.Action<World.RanChatType> ChatTabPicked;

        private void RefreshChatLog()
        {
            if (chatLog == null) return;
            // Two parallel strings are built: rich text for the log component and a plain version
            // whose character offsets the spans and emoji indices refer to.
            chatBuilder.Length = 0;
            chatPlainBuilder.Length = 0;
            chatSpans.Clear();
            chatEmoji.Clear();
            for (int i = 0; i < chatLines.Count; i++)
            {
                if (!LinePasses(chatLines[i])) continue;
                // The newline goes into both builders to keep offsets aligned. Example: a first
                // plain line "abc" puts the second line's lineBase at 4.
                if (chatBuilder.Length > 0) { chatBuilder.Append('\n'); chatPlainBuilder.Append('\n'); }
                int lineBase = chatPlainBuilder.Length;
                RanChatLineMeta m = chatLines[i].Meta;
                chatBuilder.Append(chatLines[i].Text);
                // Without meta, the plain text is the markup-stripped text, and the line
                // contributes no spans or emoji.
                chatPlainBuilder.Append(m != null ? m.Plain : RanChatRichLayer.Strip(chatLines[i].Text));
                if (m != null)
                {
                    if (m.NameStart >= 0 && m.NameLen > 0)
                        chatSpans.Add(new RanChatRichLayer.Span
                        { Start = lineBase + m.NameStart, Len = m.NameLen, IsItem = false,
                          Expect = m.Plain.Substring(m.NameStart, m.NameLen), Meta = m });
                    if (m.Chips != null)
                        for (int c = 0; c < m.Chips.Count; c++)
                        {
                            var ch = m.Chips[c];
                            // Chips whose range falls outside the line's plain text are skipped.
                            if (ch.Start < 0 || ch.Len <= 0 || ch.Start + ch.Len > m.Plain.Length) continue;
                            chatSpans.Add(new RanChatRichLayer.Span
                            { Start = lineBase + ch.Start, Len = ch.Len, IsItem = true,
                              Expect = m.Plain.Substring(ch.Start, ch.Len), Meta = m, Chip = ch });
                        }
                    if (m.Emoji != null)
                        for (int e = 0; e < m.Emoji.Count; e++)
                            chatEmoji.Add((lineBase + m.Emoji[e].Index, m.Emoji[e].Cp));
                }
            }
            chatLog.text = chatBuilder.ToString();
            chatRich?.SetModel(chatSpans, chatEmoji, chatPlainBuilder.ToString());
            // Only scrolls when stick-to-bottom is set, so a reader scrolled back is not yanked
            // down.
            if (chatStickToBottom) ScrollChatToBottom();
        }

        private void ScrollChatToBottom()
        {
            if (chatScroll == null) return;
            // Forces a layout pass so the content size reflects the new text before scrolling;
            // position 0 is the bottom.
            Canvas.ForceUpdateCanvases();
            chatScroll.verticalNormalizedPosition = 0f;
        }

        public void ShowChat(bool visible)
        {
            if (chatPanel != null)
            {
                // Hiding does not deactivate the panel here. It starts the close slide by
                // mirroring the progress; from fully open, t becomes 0, so the slide starts at p =
                // 1. Hiding while already closing does nothing.
                if (visible) OpenChatSide();
                else if (chatPanel.activeSelf && !chatSideClosing)
                {
                    chatSideClosing = true;
                    chatSideT = 1f - chatSideT;
                }
            }
            if (visible) { chatStickToBottom = true; ScrollChatToBottom(); }
            if (chatButtonLabel != null)
                chatButtonLabel.text = visible ? Tr.T("ซ่อนแชท") : Tr.T("แสดงแชท");
            // Opening the panel on a tab that shows whispers clears the whisper badge.
            if (visible && Passes(World.RanChatType.Private)) ClearWhisperBadge();
            RefreshChatPeek();
        }

        private void SetChatCompose(bool composing)
        {
            chatComposing = composing;
            // The frame is recorded so TickChatCompose ignores an Enter in the next frame.
            chatComposeFrame = Time.frameCount;
            chatComposeOffPending = false;
            bool wide = true;
            if (chatTabRow != null) chatTabRow.SetActive(wide);
            if (chatInputRow != null) chatInputRow.SetActive(wide);
            float log = wide ? chatLogTop : 6f;
            float bot = wide ? chatLogBottom : 6f;
            if (chatScrollView != null)
                Stretch(chatScrollView, 10f, bot, 24f, log);
            if (chatScrollbarRect != null)
            {
                chatScrollbarRect.offsetMin = new Vector2(chatScrollbarRect.offsetMin.x, Px(bot));
                chatScrollbarRect.offsetMax = new Vector2(chatScrollbarRect.offsetMax.x, -Px(log));
            }
            if (chatPanelRect != null && chatTabButtons != null) LayoutChatTabsSide();
            // Input focus is only grabbed automatically on the PC layout.
            if (composing) { if (RanPcSkillBar.UsesPcLayout) FocusChatInput(); }
            else if (chatInput != null)
            {
                var es = EventSystem.current;
                // Selection is cleared only if it sits inside the chat input, so focus elsewhere
                // in the UI is kept.
                if (es != null && es.currentSelectedGameObject != null &&
                    es.currentSelectedGameObject.transform.IsChildOf(chatInput.transform))
                    es.SetSelectedGameObject(null);
                chatInput.DeactivateInputField();
            }
            chatStickToBottom = true;
            ScrollChatToBottom();
        }

        private void TickChatCompose()
        {
            // A pending compose-off is applied at the start of the next tick.
            if (chatComposeOffPending) { chatComposeOffPending = false; SetChatCompose(false); }
            if (!RanPcSkillBar.UsesPcLayout || Keyboard.current == null) return;
            if (!Keyboard.current.enterKey.wasPressedThisFrame &&
                !Keyboard.current.numpadEnterKey.wasPressedThisFrame) return;
            // Example: compose toggled at frame 100 ignores Enter on frame 101 and accepts it on
            // 102.
            if (Time.frameCount - chatComposeFrame <= 1) return;
            // Enter is ignored while another text field has focus or the options window is open.
            if (RanHotkeys.TypingIntoUi() || RanOptionWindow.IsOpen) return;
            if (chatPanel != null && !chatPanel.activeSelf) ShowChat(true);
            SetChatCompose(true);
        }
        private void OpenChatSide()
        {
            // Anchors span the left 30% at full height with a left pivot, and chatSideLaidW is
            // reset so the tabs are re-laid. This assumes chatPanelRect is set whenever chatPanel
            // is.
            chatPanelRect.anchorMin = new Vector2(0f, 0f);
            chatPanelRect.anchorMax = new Vector2(0.30f, 1f);
            chatPanelRect.pivot = new Vector2(0f, 0.5f);
            chatSideLaidW = -1f;
            SizeChatSide();
            // The opaque backing is created once, as the first child, so it draws behind the
            // panel's content.
            if (chatSideBack == null)
            {
                GameObject sb = new GameObject("SideBack",
                    typeof(RectTransform), typeof(Image));
                sb.transform.SetParent(chatPanelRect, false);
                sb.transform.SetAsFirstSibling();
                RectTransform sr = (RectTransform)sb.transform;
                sr.anchorMin = Vector2.zero; sr.anchorMax = Vector2.one;
                sr.offsetMin = sr.offsetMax = Vector2.zero;
                chatSideBack = sb.GetComponent<Image>();
                chatSideBack.color = Ep1Theme.A(Ep1Theme.Panel, 0.985f);
                chatSideBack.raycastTarget = false;
            }
            // If the panel is closing, mirroring t reverses the slide from about where it is; if
            // it is already open, t is kept; otherwise it slides in from 0.
            bool reopening = chatPanel.activeSelf && !chatSideClosing;
            if (chatScrim != null) { chatScrim.SetActive(true); chatScrim.transform.SetAsLastSibling(); }
            // The panel is moved after the scrim so it draws above it.
            chatPanelRect.SetAsLastSibling();
            if (chatSideClosing) { chatSideClosing = false; chatSideT = 1f - chatSideT; }
            else if (!reopening) chatSideT = 0f;
            chatPanel.SetActive(true);
            ApplyChatSideFonts();
            PlaceChatSide();
            LayoutChatTabs();
        }

        /// <summary>The chat panel's children were built for the portrait strip; at the
        /// landscape overlay's scale they render too small to read. Once, on the first open —
        /// not live with the HUD font slider.</summary>
        private void ApplyChatSideFonts()
        {
            // Scales by the HUD scale, rounds, floors at 8, then passes the size through
            // RanUiTheme.Font.
            int F(float v) => RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(v * scale)));
            if (chatSideFontsSet) return;
            chatSideFontsSet = true;
            if (chatLog != null) chatLog.fontSize = F(ChatSideLogFont);
            if (chatInput != null)
            {
                if (chatInput.textComponent != null)
                    chatInput.textComponent.fontSize = F(ChatSideInputFont);
                if (chatInput.placeholder is Text ph) ph.fontSize = F(ChatSideInputFont);
            }
            if (chatTypeLabel != null) chatTypeLabel.fontSize = F(20f);
            foreach (var b in chatTabButtons)
                if (b != null && b.Label != null)
                {
                    // Best-fit is turned off so the fixed font size actually holds.
                    b.Label.resizeTextForBestFit = false;
                    b.Label.fontSize = F(ChatSideTabFont);
                }
        }

        /// <summary>True once the chat side panel is open.</summary>
        public bool ChatSideOpen => chatPanel != null && chatPanel.activeSelf;

        private void SizeChatSide()
        {
            RectTransform overlay = chatPanelRect.parent as RectTransform;
            float W = overlay != null ? overlay.rect.width : 0f;
            // sizeDelta.x adds to the anchored span. Example: with W 1000, a frac of 0.3 and
            // Px(ChatSideMinWidth) of 400, w = 100, so a 30% anchor gives a width of 400.
            float w = Mathf.Max(0f, Px(ChatSideMinWidth) - W * ChatSideWidthFrac);
            // Writes are skipped when the size is within 0.5, so calling this every tick does not
            // dirty the layout.
            if (Mathf.Abs(chatPanelRect.sizeDelta.x - w) > 0.5f ||
                chatPanelRect.sizeDelta.y != 0f)
                chatPanelRect.sizeDelta = new Vector2(w, 0f);
            float realW = chatPanelRect.rect.width;
            // Tabs are re-laid only when the real width changes.
            if (Mathf.Abs(realW - chatSideLaidW) > 0.5f)
            {
                chatSideLaidW = realW;
                LayoutChatTabs();
            }
        }

        private void PlaceChatSide()
        {
            float t = Mathf.Clamp01(chatSideT);
            // Ease-out cubic; t = 0.5 gives 1 - 0.125 = 0.875.
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            float p = chatSideClosing ? 1f - eased : eased;
            float W = chatPanelRect.rect.width;
            // p = 0 puts the panel fully off the left edge with a 4-unit margin; p = 1 docks it at
            // 0. The scrim darkens up to 0.28 alpha in step.
            chatPanelRect.anchoredPosition = new Vector2(Mathf.Lerp(-W - 4f, 0f, p), 0f);
            if (chatScrim != null)
            {
                Image si = chatScrim.GetComponent<Image>();
                if (si != null) si.color = new Color(0f, 0f, 0f, 0.28f * p);
            }
        }

        /// <summary>Plays the slide; at the end of a close the panel and scrim are hidden.
        /// Swipe-left on the panel also closes it.</summary>
        private void TickChatSide()
        {
            // Swipe tracking is dropped whenever the panel is hidden, so a stale press can't close
            // it later.
            if (chatPanel == null || !chatPanel.activeSelf) { chatSwipeTracking = false; return; }
            SizeChatSide();
            if (chatSideT < 1f)
            {
                // Unscaled time keeps the slide moving when timeScale is 0.
                chatSideT = Mathf.Min(1f, chatSideT + Time.unscaledDeltaTime / ChatSideSlideSecs);
                PlaceChatSide();
                // Only at the end of a close are the input, panel and scrim turned off and the
                // peek refreshed.
                if (chatSideT >= 1f && chatSideClosing)
                {
                    chatSideClosing = false;
                    if (chatInput != null) chatInput.DeactivateInputField();
                    chatPanel.SetActive(false);
                    if (chatScrim != null) chatScrim.SetActive(false);
                    RefreshChatPeek();
                    return;
                }
            }
            if (chatSideClosing) return;
            var pointer = Pointer.current;
            if (pointer == null) return;
            Vector2 pos = pointer.position.ReadValue();
            if (pointer.press.wasPressedThisFrame)
            {
                Canvas c = chatPanelRect.GetComponentInParent<Canvas>();
                // RectangleContainsScreenPoint needs a null camera for overlay canvases and the
                // canvas camera otherwise.
                Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
                // Only presses that start on the panel can become a close swipe.
                chatSwipeTracking = RectTransformUtility.RectangleContainsScreenPoint(chatPanelRect, pos, cam);
                chatSwipeStart = pos;
            }
            else if (chatSwipeTracking && pointer.press.wasReleasedThisFrame)
            {
                chatSwipeTracking = false;
                Vector2 d = pos - chatSwipeStart;
                // The release must be at least 6% of the screen width to the left (60 px on a
                // 1000-wide screen) and more horizontal than vertical by a factor of
                // MinimapZoomStep.
                if (d.x < -Screen.width * 0.06f && Mathf.Abs(d.x) > Mathf.Abs(d.y) * MinimapZoomStep)
                    ShowChat(false);
            }
        }

        private void BuildChatScrim(RectTransform root)
        {
            GameObject scrim = new GameObject("ChatScrim",
                typeof(RectTransform), typeof(Image));
            scrim.transform.SetParent(root, false);
            RectTransform sr = (RectTransform)scrim.transform;
            sr.anchorMin = Vector2.zero;
            sr.anchorMax = Vector2.one;
            // The 4000-unit margins make the scrim cover well beyond the root's bounds.
            sr.offsetMin = new Vector2(-4000f, -4000f);
            sr.offsetMax = new Vector2(4000f, 4000f);
            Image si = scrim.GetComponent<Image>();
            si.color = new Color(0f, 0f, 0f, 0f);
            // Fully transparent at first, yet a raycast target, so taps behind the panel reach
            // ChatScrimTap. PlaceChatSide later drives its alpha.
            si.raycastTarget = true;
            scrim.AddComponent<ChatScrimTap>().Owner = this;
            scrim.SetActive(false);
        }

        /// <summary>Side-panel tab strip — every tab shown, stacked in one column.</summary>
        private void LayoutChatTabsSide()
        {
            // Each tab is forced active, sized from the side-panel constants and stacked 64 units
            // apart before Px scaling.
            float left = 10f;
            float y = -10f;
            for (int i = 0; i < chatTabButtons.Length; i++)
            {
                var b = chatTabButtons[i];
                if (b == null) continue;
                if (!b.gameObject.activeSelf) b.gameObject.SetActive(true);
                RectTransform rt = (RectTransform)b.transform;
                rt.anchoredPosition = Px(new Vector2(left, y));
                rt.sizeDelta = Px(new Vector2(ChatSideTabColW, ChatSideTabH));
                y -= 64f;
            }
            // The column shows every tab, so the expand toggle has no use here and is hidden.
            if (chatTabExpandButton != null && chatTabExpandButton.gameObject.activeSelf)
                chatTabExpandButton.gameObject.SetActive(false);
            float headerH = 144f;
            // The first margin of 144 leaves room for the tab column. chatLogTop is set to 10, and
            // SetChatCompose later reuses it.
            chatLogTop = 10f;
            if (chatScrollView != null)
                Stretch(chatScrollView, headerH, chatLogBottom, 24f, chatLogTop);
            if (chatScrollbarRect != null)
            {
                chatScrollbarRect.offsetMin = new Vector2(chatScrollbarRect.offsetMin.x, Px(chatLogBottom));
                chatScrollbarRect.offsetMax = new Vector2(chatScrollbarRect.offsetMax.x, -Px(chatLogTop));
            }
        }

        private void BuildChatPeekHit()
        {
            // An invisible hit area anchored to the peek's bottom-left and pushed 6 units out,
            // which forwards taps to ChatPeekTap; its size is not set here.
            GameObject hit = new GameObject("ChatPeekHit",
                typeof(RectTransform), typeof(Image));
            hit.transform.SetParent(chatPeek.transform, false);
            chatPeekHit = (RectTransform)hit.transform;
            chatPeekHit.anchorMin = chatPeekHit.anchorMax = new Vector2(0f, 0f);
            chatPeekHit.pivot = new Vector2(0f, 0f);
            chatPeekHit.anchoredPosition = new Vector2(-Px(6f), -Px(6f));
            Image img = hit.GetComponent<Image>();
            img.color = new Color(0, 0, 0, 0f);
            img.raycastTarget = true;
            hit.AddComponent<ChatPeekTap>().Owner = this;
        }
    }
}
