using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Base for the authored windows (dialog, system menu, tutorial popup, char window). Each opens
    /// with ONE image as the chrome and lays every control out as a hit-rect at the pixel coordinate
    /// recorded in hud_layout.json, painting the control's own texture from the atlas at that same
    /// rect. So the click map and the picture cannot disagree.
    /// </summary>
    public abstract class RanAtlasWindow : MonoBehaviour
    {
        // ── lifecycle ──────────────────────────────────────────
        private GameObject root;
        private RectTransform frame;
        private Text titleText;
        private const int WindowOrderBase = 200; //Canvas base for new windows

        /// <summary>This window's own canvas — so a window on top can take clicks a lower one's
        /// hidden backdrop would otherwise steal.</summary>
        private Canvas rootCanvas;
        private const int WindowOrderMax = 900; //keep sort orders below the EP1 overlay ceiling
        private UnityEngine.UI.Image dim;
        //Whether this window is registered in All.
        private bool counted;

        /// <summary>All open <see cref="RanAtlasWindow"/>s, in open order.</summary>
        private static readonly List<RanAtlasWindow> All = new List<RanAtlasWindow>();

        /// <summary>
        /// Read once during Build. Later changes go through SetTitle.
        /// </summary>
        protected abstract string Title { get; }

        /// <summary>Window label (e.g. localized notice title).</summary>
        protected void SetTitle(string text)
        {
            // Before Build there is no title text and the call does nothing. A null title becomes
            // an empty string.
            if (titleText != null) titleText.text = text ?? string.Empty;
        }

        /// <summary>True when at least one atlas window (dialog/system menu/popup/char) is open.</summary>
        public static bool AnyOpen
        {
            get
            {
                // Walks backwards so RemoveAt doesn't skip entries. This also prunes destroyed
                // windows, which Unity's overloaded == reports as null.
                for (var i = All.Count - 1; i >= 0; i--)
                {
                    var w = All[i];
                    if (w == null || w.root == null) { All.RemoveAt(i); continue; }
                    if (w.root.activeInHierarchy) return true;
                }
                return false;
            }
        }

        /// <summary>Names of open windows — diagnostics when the HUD seems to have stalled.</summary>
        public static string OpenNames()
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (var w in All)
                if (w != null && w.root != null && w.root.activeInHierarchy) names.Add(w.GetType().Name);
            // Returns a fixed placeholder when nothing is open.
            return names.Count == 0 ? "(ไม่มี)" : string.Join(", ", names);
        }

        /// <summary>
        /// The window's size as a height fraction (× RanUiScale.WindowScale). The authored windows
        /// leave this at the default; windows that need to fill their panel override it.
        /// </summary>
        protected virtual float HeightFraction { get { return 0.80f; } }

        /// <summary>Vertical lift as a fraction of the parent height — 0 is centre, positive moves
        /// the window up, negative down.</summary>
        protected virtual float VerticalLift { get { return 0f; } }

        /// <summary>Largest the window may get, as a fraction of the screen width and height.</summary>
        protected virtual float MaxScreenFraction { get { return 0.86f; } }

        /// <summary>How dark the backdrop is (0 clear … 1 black).</summary>
        protected virtual float BackdropAlpha { get { return 0.55f; } }

        /// <summary>Whether the window can be dragged by its title bar. Windows that must stay put
        /// override it.</summary>
        protected virtual bool IsDraggable { get { return true; } }

        protected virtual bool JadeChrome { get { return false; } }

        /// <summary>Class-tab strip height drawn below the title band; 0 elsewhere.</summary>
        protected virtual float ChromeTabsHeight { get { return 0f; } }

        /// <summary>Builds the tab strip when <see cref="ChromeTabsHeight"/> is above 0.</summary>
        protected virtual void BuildChromeTabs(RectTransform strip) { }

        /// <summary>&gt;0 = size the chrome FRAME from the parent at a fixed readable
        /// scale, instead of atlas pixel math.</summary>
        protected virtual float FillScale { get { return 0f; } }

        protected virtual float FillWidthFraction { get { return 0.96f; } }
        protected virtual float FillHeightFraction { get { return 0.93f; } }

        /// <summary>Cap (fitted width / fitted height) so a window doesn't stretch
        /// unreadably wide just because space sits on the right.</summary>
        protected virtual float FillMaxAspect { get { return 3.2f; } }

        // ── pixel-faithful atlas layout ───────────────────────────
        /// <summary>Natural pixel size of the chrome's client area.</summary>
        protected Vector2 Client { get; private set; }

        /// <summary>Client pixels → frame units.</summary>
        protected float Scale { get; private set; }

        /// <summary>Font used for every text of the window.</summary>
        protected Font Font { get; private set; }

        /// <summary>Font unit of the canvas this window lives on.</summary>
        protected float FontUnit { get; private set; } = 1f;

        /// <summary>The authored content lays out inside Body — the window's natural client size.</summary>
        protected RectTransform Body { get; private set; }

        protected int MinFont { get { return Ep1Theme.FontPx(23, FontUnit); } } //readable floor (comfort)

        protected int BodyFont { get { return Ep1Theme.FontPx(24, FontUnit); } }

        protected int ButtonFont { get { return Ep1Theme.FontPx(28, FontUnit); } }

        /// <summary>
        /// Scale is floored at 0.01 so this never divides by zero. At Scale 2, 100 canvas units are
        /// 50 client pixels.
        /// </summary>
        protected float ToClient(float canvasUnits) { return canvasUnits / Mathf.Max(0.01f, Scale); }

        protected RectTransform ChromeFrame { get { return frame; } }

        /// <summary>
        /// Uses activeSelf, while AnyOpen uses activeInHierarchy, so a window under an inactive
        /// parent is open here but not counted by AnyOpen.
        /// </summary>
        public bool IsOpen { get { return root != null && root.activeSelf; } }

        // ── dyn font body text: RefreshTexts on font texture rebuild ─────────────

        private static bool fontHooked;

        /// <summary>
        /// Shared by all windows and by ClaimWindowLayer.
        /// </summary>
        private static int nextWindowOrder = WindowOrderBase;

        /// <summary>
        /// The counter only grows. Past WindowOrderMax, the active window canvases are renumbered
        /// from WindowOrderBase before the next order is handed out.
        /// </summary>
        private static int TakeWindowOrder()
        {
            if (nextWindowOrder > WindowOrderMax) CompactWindowOrders();
            return nextWindowOrder++;
        }

        /// <summary>Sequential remap of atlas window canvases only — avoids an unbounded counter,
        /// never touches canvases outside the window order range.</summary>
        private static void CompactWindowOrders()
        {
            var owned = new List<Canvas>();
            // Inactive canvases are skipped, so only active ones are renumbered. A hidden
            // RanAtlasWindow takes a fresh order when it is next shown.
            foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c != null && c.overrideSorting && c.sortingOrder >= WindowOrderBase && c.sortingOrder <= WindowOrderMax)
                    owned.Add(c);
            // Sorting by the old order keeps the stacking order. For example, canvases at 640, 811
            // and 902 become 200, 201 and 202, and the next window gets 203.
            owned.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
            nextWindowOrder = WindowOrderBase;
            foreach (var c in owned) c.sortingOrder = nextWindowOrder++;
        }
        private UnityEngine.UI.Text FillText(RectTransform rt, string content, TextAnchor align, Color colour)
        {
            var label = rt.gameObject.AddComponent<UnityEngine.UI.Text>();
            label.font = Font;
            label.text = content;
            label.alignment = align;
            // White stands for "no colour given", so an explicit white also becomes the theme text
            // colour.
            label.color = colour == Color.white ? RanUiTheme.TextColor(Ep1Theme.Light) : colour;
            label.raycastTarget = false;
            label.supportRichText = true;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            // Font size comes from the rect height. For example, height 40 gives round(31.2) = 31.
            // That is at least 8 before theming and never below MinFont afterwards.
            label.fontSize = Mathf.Max(MinFont, RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(rt.sizeDelta.y * 0.78f))));
            var sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.2f, -1.2f);
            return label;
        }

        /// <summary>
        /// Lets windows that are not RanAtlasWindows share the same sort-order sequence. The dim is
        /// claimed first so it gets the lower order and sits under its window.
        /// </summary>
        public static void ClaimWindowLayer(GameObject windowRoot)
        {
            void Claim(GameObject go)
            {
                var canvas = go.GetComponent<Canvas>();
                if (canvas == null) canvas = go.AddComponent<Canvas>();
                if (go.GetComponent<GraphicRaycaster>() == null) go.AddComponent<GraphicRaycaster>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = TakeWindowOrder();
            }

            if (windowRoot == null) return;
            var dim = RanModalBackdrop.DimOf(windowRoot);
            if (dim != null) Claim(dim);
            Claim(windowRoot);
        }

        /// <summary>Raise this window above other RanAtlasWindows (per-window canvas sorting order).</summary>
        private void BringToFront()
        {
            if (rootCanvas == null) return;
            rootCanvas.overrideSorting = true;
            rootCanvas.sortingOrder = TakeWindowOrder();
        }

        /// <summary>
        /// Font.textureRebuilt is static, so a single subscription serves every window. It is never
        /// removed.
        /// </summary>
        private static void HookFontRebuild()
        {
            if (fontHooked) return;
            fontHooked = true;
            Font.textureRebuilt += OnFontTextureRebuilt;
        }

        private static void OnFontTextureRebuilt(Font font)
        {
            // Only open windows refresh. Hidden ones are untouched.
            foreach (var window in All)
                if (window != null && window.IsOpen) window.RefreshTexts(font);
        }

        /// <summary>Mark every body Text for regen after the font texture was rebuilt.</summary>
        protected void RefreshTexts(Font font = null)
        {
            if (root == null) return;
            // A failure is logged rather than thrown back to the font-rebuild event's caller.
            try
            {
                foreach (var text in root.GetComponentsInChildren<UnityEngine.UI.Text>(false))
                {
                    if (text == null) continue;
                    // A null font refreshes every Text in the window.
                    if (font == null || text.font == font)
                        text.FontTextureChanged();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[UI] refresh texts: " + e.Message);
            }
        }

        // ── life cycle ──────────────────────────────────────────

        public static T Create<T>(Transform canvas) where T : RanAtlasWindow
        {
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var window = go.AddComponent<T>();
            window.Build(go.GetComponent<RectTransform>());
            // Windows start closed and need Show to appear.
            window.Hide();
            return window;
        }

        public virtual void Show()
        {
            if (root == null) return;
            // Already open: it is only raised, with no sound and no second entry in All.
            if (root.activeSelf)
            {
                root.transform.SetAsLastSibling();
                BringToFront();
                return;
            }
            // Window-open sound.
            RanUnityClient.Assets.RanAudioManager.Instance?.PlayUISound(200, 1f);
            HookFontRebuild();
            root.SetActive(true);
            Ep1ReadableText.Poke();
            root.transform.SetAsLastSibling();
            BringToFront();
            // counted and Contains together keep the window in All at most once.
            if (!counted)
            {
                counted = true;
                if (!All.Contains(this)) All.Add(this);
            }
        }

        /// <summary>Hides the window (with the window-close sound when it was open) and drops it
        /// from the open list.</summary>
        public virtual void Hide()
        {
            if (root != null && root.activeSelf)
                RanUnityClient.Assets.RanAudioManager.Instance?.PlayUISound(201, 1f);
            if (root != null) root.SetActive(false);
            // Always drops the window from All, so calling Hide on a closed window is harmless.
            counted = false;
            All.Remove(this);
        }

        /// <summary>Window destroyed while open — drop it from the open list.</summary>
        private void OnDestroy()
        {
            counted = false;
            All.Remove(this);
        }

        public void Toggle()
        {
            // Closed fires only through Toggle, a backdrop click or the close button. A direct
            // Hide() closes silently.
            if (IsOpen) Close();
            else Show();
        }

        private void Close()
        {
            Hide();
            Closed?.Invoke();
        }

        public event Action Closed;

        // ── layout ──────────────────────────────────────────────

        private void Build(RectTransform rect)
        {
            // Falls back to an OS font when no main font is loaded.
            Font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            // The window covers the FULL parent.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            root = rect.gameObject;
            // OUR canvas, so a click anywhere lands on us while this window is open — not on the
            // world behind its transparent areas.
            rootCanvas = rect.gameObject.AddComponent<Canvas>();
            // The sort order is taken when the window is shown.
            rect.gameObject.AddComponent<GraphicRaycaster>();

            var parent = rect.parent as RectTransform;
            float parentH = parent != null ? parent.rect.height : 0f;
            float parentW = parent != null ? parent.rect.width : 0f;
            // The parent rect can still be zero-sized when Build runs. In that case it falls back
            // to 1080 high, and the width follows the 1920:845 ratio (about 2454 at 1080).
            if (parentH < 1f) parentH = 1080f;
            if (parentW < 1f) parentW = parentH * 1920f / 845f;
            FontUnit = Ep1Theme.FontUnit(rect);
            Ep1ReadableText.Ensure();
            float chromeTabsH = ChromeTabsHeight; //class tabs below the title band
            if (JadeChrome) rect.gameObject.AddComponent<RanNoBronze>();
            if (FillScale > 0f)
            {
                Scale = Mathf.Clamp(FillScale * RanUiScale.UserScale, 0.5f, 4f);
                // Subtracts the 40 title band, the tab strip and the 16 of bezel in client units.
                // For example, 1080 × 0.93 / 1.5 − 56 = 613.6 with no tabs.
                float availH = parentH * FillHeightFraction / Scale - 40f - chromeTabsH - 16f;
                float availW = parentW * FillWidthFraction / Scale - 16f;
                // Width is capped at FillMaxAspect times the height. With availH 613.6, the width
                // is at most about 1963.5.
                Client = new Vector2(Mathf.Min(availW, Mathf.Max(availH, 1f) * FillMaxAspect), availH);
            }

            // Otherwise each window draws at its own height share, capped so the whole frame
            // (title band, tabs and bezel included) stays within the screen fraction.
            else
            {
                Client = ClientSize;
                // Height share first, then capped by the whole frame against MaxScreenFraction.
                // For example, parentH 1080, HeightFraction 0.8, Client 800×600 and WindowScale 1
                // give 1.44. The height cap 928.8/656 ≈ 1.416 wins over the width cap, so Scale ≈
                // 1.416.
                Scale = parentH * HeightFraction / Client.y * RanUiScale.WindowScale;
                Scale = Mathf.Min(Scale,
                    parentH * MaxScreenFraction / (Client.y + 40f + chromeTabsH + 16f),
                    parentW * MaxScreenFraction / (Client.x + 16f));
            }

            // The dimmer that puts the world behind a window out of reach.
            dim = rect.gameObject.AddComponent<Image>();
            // The dim sits on the root, which covers the whole parent, so every click that misses
            // the frame lands here and the window can't be clicked through.
            dim.color = new Color(0f, 0f, 0f, BackdropAlpha);
            dim.raycastTarget = true;
            // and the same dimmer CLOSES it (backdrop click).
            var dimClose = rect.gameObject.AddComponent<Button>();
            dimClose.transition = Selectable.Transition.None;
            dimClose.onClick.AddListener(Close);

            // The chrome: the whole window is ONE image, sitting under the frame.
            var framePx = Client * Scale;
            // The chrome has a bezel around the content: content is exactly Client.
            var bezel = 40f * Scale; //title band height on every window
            var chromeH = chromeTabsH * Scale; //class-tab strip height (0 on windows without tabs)
            var frameGo = new GameObject("Frame", typeof(RectTransform), typeof(Image));
            frameGo.transform.SetParent(rect, false);
            frame = frameGo.GetComponent<RectTransform>();
            // Anchor to the dim's CENTRE, not its top-left.
            frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
            frame.pivot = new Vector2(0.5f, 0.5f);
            // sizeDelta = the client + the chrome's 8px bezel all round + title band + tab strip.
            frame.sizeDelta = new Vector2(framePx.x + 16f * Scale,
                                          framePx.y + bezel + chromeH + 16f * Scale);
            if (VerticalLift != 0f)
                frame.anchoredPosition = new Vector2(0f, parentH * VerticalLift);
            var shellImg = frameGo.GetComponent<Image>();
            if (JadeChrome)
            {
                shellImg.color = RanBotJade.Surface;
                var jadeRim = frameGo.AddComponent<Outline>();
                jadeRim.effectColor = RanBotJade.Border;
                jadeRim.effectDistance = new Vector2(Mathf.Max(1f, 1.5f * Scale), -Mathf.Max(1f, 1.5f * Scale));
            }
            else
            {
                Ep1Theme.SkinFrame(shellImg, 1f / Mathf.Max(0.01f, Scale), 1f);
            }
            // The frame must be a raycast target so clicks on its empty areas hit the frame rather
            // than the dim behind it.
            shellImg.raycastTarget = true;

            // Title strip art, behind the drag layer.
            var titleStrip = new GameObject("TitleBar", typeof(RectTransform), typeof(Image));
            titleStrip.transform.SetParent(frame, false);
            var titleRt = titleStrip.GetComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.offsetMin = new Vector2(0f, -bezel);
            titleRt.offsetMax = Vector2.zero;
            var titleImg = titleStrip.GetComponent<Image>();
            titleImg.raycastTarget = false;
            if (JadeChrome)
            {
                titleImg.color = RanBotJade.HeaderBg;
            }
            else
            {
                Ep1Theme.SkinTitle(titleImg, bezel);
            }
            // The frame needs a click handler of its own: a click inside the window stops at this
            // listener-less Button instead of bubbling up to the root, whose backdrop Button would
            // close the window.
            var titleBtn = frameGo.AddComponent<Button>();
            titleBtn.transition = Selectable.Transition.None;

            var titleBar = new GameObject("TitleDragHandle", typeof(RectTransform), typeof(Image));
            titleBar.transform.SetParent(frame, false);
            var barRt = titleBar.GetComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0f, 1f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(0.5f, 1f);
            barRt.offsetMin = new Vector2(0f, -bezel);
            // Stops 68 short of the right edge, which is the widest close button (64) plus its 4
            // inset, so dragging never covers the close button.
            barRt.offsetMax = new Vector2(-68f, 0f);
            var barImg = titleBar.GetComponent<Image>();
            barImg.color = new Color(0f, 0f, 0f, 0f);
            barImg.raycastTarget = true;

            // Title text on the strip (left).
            var titleLabel = MakeText(barRt, Title, Mathf.Max(ButtonFont, Mathf.RoundToInt(14f * Scale)), TextAnchor.MiddleLeft,
                JadeChrome ? RanBotJade.HeaderInk : Ep1Theme.Light);
            titleText = titleLabel;
            var titleLabelRt = titleLabel.rectTransform;
            titleLabelRt.anchorMin = Vector2.zero;
            titleLabelRt.anchorMax = Vector2.one;
            titleLabelRt.pivot = new Vector2(0f, 0.5f);
            titleLabelRt.offsetMin = new Vector2(14f * Scale, 0f);
            titleLabelRt.offsetMax = Vector2.zero;
            titleLabel.fontStyle = FontStyle.Bold;

            // Frames drag by the title header only.
            if (IsDraggable)
                RanDraggableWindow.Attach(frame, barRt, GetType().Name.ToLowerInvariant());

            // The close × in the top-right corner of the title band.
            var close = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            close.transform.SetParent(frame, false);
            var closeRt = close.GetComponent<RectTransform>();
            closeRt.anchorMin = closeRt.anchorMax = new Vector2(1f, 1f);
            closeRt.pivot = new Vector2(1f, 1f);
            // Hit size scales with the screen, clamped to a touchable range.
            var closeHit = Mathf.Clamp(parentH * 0.06f, 44f, 64f);
            closeRt.anchoredPosition = new Vector2(-4f, -4f);
            closeRt.sizeDelta = new Vector2(closeHit, closeHit);
            // The close button uses the theme's × art unless the jade chrome is on.
            var closeImg = close.GetComponent<Image>();
            if (JadeChrome)
                closeImg.color = new Color(1f, 1f, 1f, 0.001f);
            else
                Ep1Theme.SkinClose(closeImg);
            closeImg.preserveAspect = true;
            closeImg.raycastTarget = true;
            // A text × on the jade chrome; the themed art carries its own.
            var closeLabel = MakeText(closeRt, JadeChrome ? "×" : string.Empty, Mathf.RoundToInt(closeHit * 0.62f), TextAnchor.MiddleCenter,
                JadeChrome ? RanBotJade.HeaderInk : Color.white);
            closeLabel.rectTransform.anchorMin = Vector2.zero;
            closeLabel.rectTransform.anchorMax = Vector2.one;
            closeLabel.rectTransform.offsetMin = closeLabel.rectTransform.offsetMax = Vector2.zero;
            closeLabel.fontStyle = FontStyle.Bold;
            var closeHud = close.GetComponent<RanHudButton>();
            closeHud.Id = "close";
            closeHud.Init(closeImg, null, closeLabel);
            closeHud.Released += Close;

            // The authored content lays out inside Body — always the window's natural client size —
            // so the pixel data does not change with the window's on-screen scale.
            var bodyGo = new GameObject("Body", typeof(RectTransform));
            bodyGo.transform.SetParent(frame, false);
            Body = bodyGo.GetComponent<RectTransform>();
            // Top of the client area: below the title band and the tab strip.
            Body.anchorMin = Body.anchorMax = new Vector2(0.5f, 1f);
            Body.pivot = new Vector2(0.5f, 1f);
            // Body starts under the title band and tab strip. Place scales client pixels by Scale,
            // so the same coordinates land in the same spot at any window size.
            Body.anchoredPosition = new Vector2(0f, -(bezel + chromeH));
            Body.sizeDelta = framePx;

            // The previous scope is restored even if BuildContent throws, so nested builds keep
            // their own scope.
            var prevScope = RanUiTheme.Scope;
            RanUiTheme.Scope = GetType().Name;
            try { BuildContent(); }
            finally { RanUiTheme.Scope = prevScope; }

            // Runs after BuildContent so the readable floor reaches the authored texts.
            Ep1ReadableText.FloorAll(rect, MinFont, true);

            if (chromeTabsH > 0f)
            {
                var tabsGo = new GameObject("TabStrip", typeof(RectTransform));
                tabsGo.transform.SetParent(frame, false);
                // Top of the frame but just BELOW the title band.
                var tabsRt = tabsGo.GetComponent<RectTransform>();
                tabsRt.anchorMin = tabsRt.anchorMax = new Vector2(0.5f, 1f);
                tabsRt.pivot = new Vector2(0.5f, 1f);
                // The tab strip sits between the title band and Body, which is already pushed down
                // by chromeH.
                tabsRt.anchoredPosition = new Vector2(0f, -(bezel));
                tabsRt.sizeDelta = new Vector2(framePx.x, chromeH);
                BuildChromeTabs(tabsRt);
            }

            // BuildContent may call SetAsLastSibling; keep the close button on top of the body.
            close.transform.SetAsLastSibling();

            if (!JadeChrome)
                Body.gameObject.AddComponent<RanBronzeSweep>();
        }

        /// <summary>Resize Body + chrome to a new client size.</summary>
        protected void ResizeClient(Vector2 clientSize)
        {
            // Scale is kept. Only the client size changes, and the centre-pivoted frame grows
            // equally on both sides.
            if (frame == null || Body == null) return;
            Client = clientSize;
            var framePx = clientSize * Scale;
            var bezel = 40f * Scale;
            var chromeH = ChromeTabsHeight * Scale;
            frame.sizeDelta = new Vector2(framePx.x + 16f * Scale, framePx.y + bezel + chromeH + 16f * Scale);
            Body.sizeDelta = framePx;
        }

        /// <summary>A panel raised over the window body: a catcher that IS the dim (clicks off the
        /// panel dismiss it), and a panel at the given client rect.</summary>
        protected RectTransform ModalOverlay(string name, float x, float y, float w, float h,
            Color panelBack, Color panelEdge, float dimAlpha = 0.45f)
        {
            // The modal hangs off Body and covers it whole.
            if (Body == null) return null;

            // Dividing by Scale turns Body back into client pixels, because Place multiplies by
            // Scale again.
            var bodySize = Body.sizeDelta / Mathf.Max(0.0001f, Scale);
            var catcher = Place(Body, name + "Catcher", new Vector4(0f, 0f, bodySize.x, bodySize.y));
            var dimImg = catcher.gameObject.AddComponent<Image>();
            dimImg.color = new Color(0f, 0f, 0f, dimAlpha);
            dimImg.raycastTarget = true;
            // Off the panel IS off the modal: it goes away, the window under it does not.
            var dismiss = catcher.gameObject.AddComponent<Button>();
            dismiss.transition = Selectable.Transition.None;
            // The panel is a child of the catcher, so both go together. The check covers a catcher
            // already destroyed through CloseModalOverlay.
            dismiss.onClick.AddListener(() => { if (catcher != null) Destroy(catcher.gameObject); });

            // A box at least as wide as the body CENTRES; one NARROWER keeps its authored
            // position, clamped inside the body.
            float mx = w >= bodySize.x ? (bodySize.x - w) * 0.5f : Mathf.Clamp(x, 0f, bodySize.x - w);
            float my = h >= bodySize.y ? (bodySize.y - h) * 0.5f : Mathf.Clamp(y, 0f, bodySize.y - h);
            var panelRt = Place(catcher, name, new Vector4(mx, my, w, h));
            var panelImg = panelRt.gameObject.AddComponent<Image>();
            panelImg.color = panelBack;
            panelImg.raycastTarget = true;
            // A listener-less Button keeps clicks on the panel from reaching the catcher's dismiss.
            var panelStop = panelRt.gameObject.AddComponent<Button>();
            panelStop.transition = Selectable.Transition.None;
            RanPartyWindowParts.Outline(panelRt, panelEdge);
            catcher.SetAsLastSibling();
            return panelRt;
        }

        /// <summary>
        /// Destroys the catcher (the panel's parent), so the dim goes with the panel. After an
        /// outside-click dismiss, Unity's null check on panel is true and only the reference is
        /// cleared.
        /// </summary>
        protected void CloseModalOverlay(ref RectTransform panel)
        {
            if (panel != null)
            {
                var backdrop = panel.parent;
                Destroy(backdrop != null ? backdrop.gameObject : panel.gameObject);
            }
            panel = null;
        }

        /// <summary>
        /// Place a control at its recorded coordinate, relative to one of our parents. Pivot at the
        /// rect's top-left, anchors at the parent's top-left — because the data was measured from the
        /// image's top-left.
        /// </summary>
        protected RectTransform Place(RectTransform parent, string name, Vector4 win)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // The data's y grows downward from the top-left, so it is negated and everything is
            // multiplied by Scale. For example, win (10, 20, 100, 30) at Scale 2 gives position
            // (20, −40) and size (200, 60).
            rt.anchoredPosition = new Vector2(win.x * Scale, -win.y * Scale);
            rt.sizeDelta = new Vector2(win.z * Scale, win.w * Scale);
            return rt;
        }

        protected RectTransform Place(RectTransform parent, string controlId)
        {
            var c = RanUiAtlas.Get(controlId);
            // A control missing from the layout still gets a 10×10 rect at the origin, named by
            // its id, so callers never get null.
            if (c?.Win == null || c.Win.Length < 4)
            {
                Debug.LogWarning("[" + GetType().Name + "] control '" + controlId + "' is not in hud_layout.json.");
                return Place(parent, controlId, new Vector4(0f, 0f, 10f, 10f));
            }
            return Place(parent, controlId, new Vector4(c.Win[0], c.Win[1], c.Win[2], c.Win[3]));
        }

        /// <summary>Paint a control's own baked image at its own coordinate. The image stays
        /// transparent, leaving the control blank and findable, when its asset has not been baked yet.</summary>
        protected Image Art(RectTransform parent, string controlId)
        {
            var rt = Place(parent, controlId);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = RanUiAtlas.SpriteFor(controlId);
            img.raycastTarget = false;
            // A missing sprite leaves a fully transparent image, so the rect stays in place.
            if (img.sprite == null)
            {
                img.color = new Color(1f, 1f, 1f, 0f);
            }
            return img;
        }

        /// <summary>Like <see cref="Art"/> for a <i>composite</i> (a hit-rect that has no single
        /// control of its own): one authored name plus the rect, painted from a named control's art.
        /// Returns the image so the caller can retint it (a highlight bar, say) or clear it.</summary>
        protected Image ArtAt(RectTransform parent, string name, string artControlId, Vector4 win)
        {
            var rt = Place(parent, name, win);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = RanUiAtlas.SpriteFor(artControlId);
            img.raycastTarget = false;
            if (img.sprite == null)
            {
                img.color = new Color(1f, 1f, 1f, 0f);
            }
            return img;
        }

        /// <summary>Text anchored INSIDE a control's own rect at the given alignment.</summary>
        protected Text TextAt(RectTransform parent, string controlId, string content,
            TextAnchor align = TextAnchor.MiddleLeft, Color? colour = null)
        {
            var rt = Place(parent, controlId);
            return FillText(rt, content, align, colour ?? Color.white);
        }

        /// <summary>Text anchored inside an AUTHORED rect (for composites without a single control of their own).</summary>
        protected Text TextAt(RectTransform parent, string name, Vector4 win, string content,
            TextAnchor align = TextAnchor.MiddleLeft, Color? colour = null)
        {
            var rt = Place(parent, name, win);
            return FillText(rt, content, align, colour ?? Color.white);
        }

        /// <summary>
        /// Fit body text to its rect: wrap, best-fit between the readable floor and the current
        /// size, and for more than one line grow the rect and move the text to the top band.
        /// </summary>
        protected static UnityEngine.UI.Text WrapInside(UnityEngine.UI.Text text, int lines = 2)
        {
            if (text == null) return text;
            var rt = (RectTransform)text.transform;
            int size = text.fontSize; //fitted centre — never blow rect height up
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Anchor moves to the top band when multi-line copy wraps into a taller rect.
            if (lines > 1)
            {
                // Multi-line copy needs wrap room taller than ONE row.
                var cur = rt.sizeDelta;
                // For example, a 40-high row with two lines becomes 80.
                rt.sizeDelta = new Vector2(cur.x, cur.y * lines);
                text.alignment = text.alignment switch
                {
                    TextAnchor.MiddleLeft  or TextAnchor.LowerLeft  => TextAnchor.UpperLeft,
                    TextAnchor.MiddleRight or TextAnchor.LowerRight => TextAnchor.UpperRight,
                    TextAnchor.MiddleCenter or TextAnchor.LowerCenter => TextAnchor.UpperCenter,
                    _ => text.alignment,
                };
            }
            int floorPx = Ep1Theme.MinFont(text.transform);
            text.resizeTextForBestFit = true;
            // Best fit runs between the floor and the current size. For example, size 30 and floor
            // 23 give max 30 and min max(23, 21) = 23. The min never exceeds the max.
            text.resizeTextMaxSize = Mathf.Max(size, floorPx);
            text.resizeTextMinSize = Mathf.Min(text.resizeTextMaxSize, Mathf.Max(floorPx, Mathf.RoundToInt(size * 0.7f)));
            text.fontSize = text.resizeTextMaxSize;
            // Rects too short for the minimum size: let the text overflow vertically
            // instead of dropping the font under the floor.
            if (rt.sizeDelta.y < text.resizeTextMinSize * 1.15f)
            {
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.resizeTextMaxSize = text.resizeTextMinSize;
            }
            return text;
        }

        private Text MakeText(RectTransform parent, string content, int size, TextAnchor align, Color colour)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<Text>();
            text.font = Font;
            text.text = content;
            // The requested size is raised to at least 8 before theming and then floored at
            // MinFont.
            text.fontSize = Mathf.Max(MinFont, RanUiTheme.Font(Mathf.Max(8, size)));
            text.alignment = align;
            text.color = colour == Color.white ? RanUiTheme.TextColor(Ep1Theme.Light) : colour;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>Natural client size of the window's authored layout.</summary>
        protected abstract Vector2 ClientSize { get; }

        /// <summary>
        /// Override to lay the authored controls out. Each one goes in with
        /// <c>Place(Body, controlId)</c>, where controlId comes from hud_layout.json.
        /// </summary>
        protected abstract void BuildContent();

    }
}
