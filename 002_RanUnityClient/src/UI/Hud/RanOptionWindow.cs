/*
 * Builds and runs one options window on a Unity UI canvas. A rail of tab buttons sits on the left,
 * and the content area beside it holds one panel per tab: display, screen mode, audio, interface,
 * game, key bindings and control. The first Show builds the whole window: it measures the canvas,
 * creates every tab panel, selects Display and loads values. Later calls only reactivate the
 * window and reload display, audio and interface values from the settings classes. Most controls
 * write straight to those settings classes from their click or change listeners and then repaint
 * their button group through Paint. Build and Show store each step they reach under a PlayerPrefs
 * key and delete that key once Show completes.
 */
using RanUnityClient.Assets;
using RanUnityClient.World;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The component sits on the window root object. Static members own the single instance and the
    /// shared window geometry, instance methods build and refresh the tab contents, and Update runs
    /// key capture for the Keys tab.
    /// </summary>
    public sealed class RanOptionWindow : MonoBehaviour
    {
        /// <summary>
        /// Assigned by Build and reused by every later Show. Unity's overloaded null check makes a
        /// destroyed window compare equal to null, so Show would build a new one in that case.
        /// </summary>
        private static RanOptionWindow instance;
        /// <summary>
        /// True only when the window has been built and its GameObject is active; a built but
        /// hidden window reports false.
        /// </summary>
        public static bool IsOpen => instance != null && instance.gameObject.activeSelf;

        /// <summary>
        /// Touch layouts widen the window beyond this base when the canvas allows it, and never
        /// make it narrower; PC layouts use it as is.
        /// </summary>
        private const float BaseWinW = 780f;
        private const float RailW = 170f;
        private const float TouchMargin = 6f;
        private const float TouchWinH = 420f;
        /// <summary>
        /// These three values are static and MeasureWindow rewrites them at the start of every
        /// Build. ContentW and all the layout code read them, so they must be set before any tab is
        /// built.
        /// </summary>
        private static float WinW = BaseWinW;
        private static float WinH = 460f;
        private static float WinScale = 1f;
        /// <summary>
        /// Screen and Keys get panels and rail buttons only on the PC layout; the other five tabs
        /// are built on every layout.
        /// </summary>
        private enum TabType { Display, Screen, Audio, Ui, Game, Keys, Control }
        private TabType currentTab = TabType.Display;
        private GameObject displayPanel;
        private GameObject screenPanel;
        private GameObject audioPanel;
        private GameObject uiPanel;
        private GameObject gamePanel;
        private GameObject keysPanel;
        private Button displayTabBtn;
        private Button screenTabBtn;
        private Button audioTabBtn;
        private Button uiTabBtn;
        private Button gameTabBtn;
        private Button keysTabBtn;
        private Button controlTabBtn;
        private Slider renderScaleSlider;
        private Text renderScaleValue;
        /// <summary>
        /// Set while LoadDisplayValues pushes stored values into controls, so the render-scale
        /// listener does not write those same values back as if the user had moved the slider.
        /// </summary>
        private bool loadingDisplay;
        private Button fullscreenBtn;
        private Button windowedBtn;
        private Slider sfxSlider, envSlider, bgmSlider;
        private Toggle sfxMuteToggle, envMuteToggle, bgmMuteToggle;

        private static Font defaultFont;

        private static readonly Color WinBack = Ep1Theme.A(Ep1Theme.Panel, 0.97f);
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color BoxBack = Ep1Theme.Deep;
        private static readonly Color Edge = Ep1Theme.A(Ep1Theme.Raised, 0.8f);
        private static readonly Color TabOn = Ep1Theme.Copper;
        private static readonly Color TabOff = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color Orange = Ep1Theme.Accent;
        /// <summary>
        /// Each index matches the same index in fpsButtons, and LoadDisplayValues relies on that to
        /// highlight the active cap.
        /// </summary>
        private static readonly int[] FpsChoices = { 30, 60, 90, 120 };
        /// <summary>
        /// The fixed array sizes match the loop counts in the tab builders: three presets, four FPS
        /// caps, five effect levels, two effect-visibility modes, two costume modes and three chat
        /// filters.
        /// </summary>
        private readonly Button[] presetButtons = new Button[3];
        private readonly Button[] fpsButtons = new Button[4];
        private readonly List<Button> resolutionButtons = new List<Button>();
        private readonly List<Vector2Int> resolutionChoices = new List<Vector2Int>();
        private readonly Button[] fxLevelButtons = new Button[5];
        private readonly Button[] fxWhoButtons = new Button[2];
        private readonly Button[] costumeButtons = new Button[2];
        private readonly Button[] chatLangButtons = new Button[3];

        /// <summary>
        /// The PlayerPrefs key that holds the last build or show step reached. It stays set if Show
        /// stops before its final step.
        /// </summary>
        private const string CrumbKey = "opt.crumb";
        /// <summary>
        /// Touch is simply the opposite of the PC layout flag, so every Touch branch in this class
        /// is also the non-PC branch.
        /// </summary>
        private static bool Touch => !IsPcScreen;
        private static bool IsPcScreen => RanPcSkillBar.UsesPcLayout;
        /// <summary>
        /// The content width is what remains after the rail and 30 units of margin. For example,
        /// with a window width of 780 and a rail of 170, the content area is 580 wide.
        /// </summary>
        private static float ContentW => WinW - RailW - 30f;
        private Text keyHint;
        /// <summary>
        /// Holds the action waiting for a new key. It is null when no capture is running, and
        /// Update returns at once in that case.
        /// </summary>
        private RanKeyBindings.Action? capturing;
        private GameObject controlPanel;
        private Text perspectiveNote;
        private Text countryNow;
        private readonly Button[] perspectiveButtons = new Button[2];
        private readonly Button[] controlModeButtons = new Button[2];
        private Text controlModeNote;
        private const bool Ep7HasCountry = false;
        /// <summary>
        /// Each entry pairs a bound action with the Text on its button, so RefreshKeyLabels can
        /// rewrite every label after any binding change.
        /// </summary>
        private readonly List<(RanKeyBindings.Action action, Text button)> keyRows
            = new List<(RanKeyBindings.Action, Text)>();

        /// <summary>
        /// Opens the window when it is missing or hidden; otherwise it hides the window and plays
        /// the same UI sound that Close plays.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (instance == null || !instance.gameObject.activeSelf) Show(canvas);
            else
            {
                instance.gameObject.SetActive(false);
                RanAudioManager.Instance.PlayUISound(201, 1f);
            }
        }

        /// <summary>
        /// Stores the step name and saves PlayerPrefs right away. Any exception is swallowed, so
        /// recording a step can never break building the window.
        /// </summary>
        private static void Bc(string step)
        {
            try { PlayerPrefs.SetString(CrumbKey, step); PlayerPrefs.Save(); }
            catch { }
        }
        /// <summary>
        /// Deleting the key marks a Show that completed every step.
        /// </summary>
        private static void BcDone()
        {
            try { PlayerPrefs.DeleteKey(CrumbKey); PlayerPrefs.Save(); }
            catch { }
        }

        /// <summary>
        /// Each step is recorded before it runs. If anything throws, the catch block replaces the
        /// marker with the exception type and message and logs the error, instead of clearing the
        /// marker.
        /// </summary>
        public static void Show(Transform canvas)
        {
            Bc("Show:เข้า");
            try
        {
            // Build runs only on the first call. Instance is assigned partway through Build, so if
            // a later build step throws, the next Show skips Build and reuses the partly built
            // window.
            if (instance == null) Build(canvas);
            Bc("Show:ยกหน้าต่างขึ้นบน");
            // Moving the window to the last sibling draws it above its siblings under the same
            // parent.
            instance.transform.SetAsLastSibling();
            instance.gameObject.SetActive(true);
            Bc("Show:จัดชั้นหน้าต่าง");
            RanAtlasWindow.ClaimWindowLayer(instance.gameObject);
            Bc("Show:โหลดค่า");
            // Values are reloaded on every open, so the controls show any changes made elsewhere
            // since the window was last visible.
            instance.LoadValues();
            Bc("Show:เสียงเปิดหน้าต่าง");
            RanAudioManager.Instance.PlayUISound(200, 1f);
            BcDone();
            }
            catch (Exception e)
            {
                Bc("จับได้ " + e.GetType().Name + ": " + e.Message);
                Debug.LogError("[option] เปิดหน้าตัวเลือกล้ม: " + e);
            }
        }

        /// <summary>
        /// The Keys tab exists only on the PC layout, so other layouts just open the window on
        /// whatever tab it had.
        /// </summary>
        public static void ShowKeys(Transform canvas)
        {
            Show(canvas);
            if (!IsPcScreen) return;
            if (instance != null) instance.SwitchTab(TabType.Keys);
        }

        /// <summary>
        /// Does nothing when the window is not built or already hidden, so the close sound plays
        /// only on a real close.
        /// </summary>
        public static void Close()
        {
            if (instance != null && instance.gameObject.activeSelf)
            {
                instance.gameObject.SetActive(false);
                RanAudioManager.Instance.PlayUISound(201, 1f);
            }
        }

        /// <summary>
        /// The PC layout uses a fixed window of 780 by 610 at scale 1. Touch layouts start at a
        /// height of 420, keep a 6-unit margin on each side, and pick a scale of at least 1 that
        /// fits both axes. The width is then widened to fill the scaled space, up to 1600.
        /// </summary>
        private static void MeasureWindow(Transform canvas)
        {
            WinH = IsPcScreen ? 610f : TouchWinH;
            WinW = BaseWinW;
            WinScale = 1f;
            if (IsPcScreen) return;
            Vector2 canvasSize = CanvasSize(canvas);
            float fitW = canvasSize.x - 2 * TouchMargin;
            float fitH = canvasSize.y - 2 * TouchMargin;
            if (fitW < 1f || fitH < 1f) return;
            // For example, a 2000 by 845 canvas gives fit sizes of 1988 by 833. The height ratio
            // 833 / 420 ≈ 1.983 is smaller than the width ratio 1988 / 780 ≈ 2.549, so the scale
            // becomes about 1.983.
            WinScale = Mathf.Max(1f, Mathf.Min(fitH / WinH, fitW / BaseWinW));
            // Continuing the example, 1988 / 1.983 ≈ 1002.4, which lies inside 780 to 1600, so the
            // window is about 1002 wide and ContentW is about 802.
            WinW = Mathf.Clamp(fitW / WinScale, BaseWinW, 1600f);
        }

        /// <summary>
        /// Prefers the rect size of the root canvas above the given transform. Sizes of 1 or less
        /// on either axis are treated as not yet laid out.
        /// </summary>
        private static Vector2 CanvasSize(Transform canvas)
        {
            var c = canvas != null ? canvas.GetComponentInParent<Canvas>() : null;
            if (c != null && c.rootCanvas != null)
            {
                var rr = c.rootCanvas.transform as RectTransform;
                if (rr != null && rr.rect.width > 1f && rr.rect.height > 1f) return rr.rect.size;
            }
            // When no usable canvas is found, the size is estimated at a height of 845 with the
            // screen's aspect ratio. For example, a 1920 by 1080 screen gives a width of about
            // 1502, which is also the fixed width used when the screen height is 0.
            const float baseHeight = 845f;
            return new Vector2(
                Screen.height > 0 ? baseHeight * Screen.width / Screen.height : 1502f,
                baseHeight);
        }

        /// <summary>
        /// The order matters here. The font and window measurements are set first because every
        /// text, panel and tab builder reads them. The first tab is switched on only after all
        /// panels exist, and values are loaded last.
        /// </summary>
        private static void Build(Transform canvas)
        {
            Bc("Build:ฟอนต์");
            // The Arial font from the OS is the fallback only when RanFont.Main is null.
            defaultFont = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            Bc("Build:วัดขนาด");
            MeasureWindow(canvas);
            var go = new GameObject("RanOptionWindow", typeof(RectTransform));
            Transform host = canvas;
            // Only a touch window scaled above 1 gets a separate host from RanSharpCanvas.Host at
            // that scale. At scale 1 the window goes directly under the canvas it was given.
            if (WinScale > 1.001f)
            {
                Bc("Build:ผืนคม");
                host = RanSharpCanvas.Host(canvas, "RanOptionCanvas", WinScale);
            }
            // Passing false keeps the local layout values set below, instead of adjusting them to
            // preserve the world position.
            go.transform.SetParent(host, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(WinW, WinH);
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one;
            Bc("Build:ฉากหลัง");
            // Clicking the backdrop calls Close, the same path the X button uses.
            RanModalBackdrop.Attach(rect, 0.55f, Close);

            instance = go.AddComponent<RanOptionWindow>();
            instance.BuildWindowUI(go.transform);
            Bc("Build:สลับแท็บแรก");
            // Build selects Display explicitly, which also hides every other panel and paints the
            // rail. The field's initial value alone does neither.
            instance.SwitchTab(TabType.Display);
            Bc("Build:โหลดค่า");
            instance.LoadValues();
        }

        /// <summary>
        /// Scale values up to 1.01 leave the texts untouched. For larger values, each unscaled Text
        /// is re-anchored at its center, its rect and font size are multiplied by scale, and its
        /// local scale is divided by scale. The text then takes the same space on screen but is
        /// drawn from a larger glyph size.
        /// </summary>
        private static void SharpenTexts(Transform root, float scale)
        {
            if (scale <= 1.01f) return;
            foreach (var txt in root.GetComponentsInChildren<Text>(true))
            {
                var r = txt.rectTransform;
                // Any text whose local scale is not already 1 is skipped, which keeps a second
                // pass from scaling the same text again.
                if (!Mathf.Approximately(r.localScale.x, 1f)) continue;
                {
                    var sz = r.rect.size;
                    var p = r.pivot;
                    // Converts the position from the old pivot to the rect's center, so changing
                    // the pivot to (0.5, 0.5) on the next line leaves the text where it was. For
                    // example, a 100-wide rect with pivot x 0 moves its reference point 50 units
                    // to the right.
                    var pos = r.localPosition +
                              new Vector3((0.5f - p.x) * sz.x, (0.5f - p.y) * sz.y, 0f);
                    r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                    r.sizeDelta = sz * scale;
                    r.localScale = new Vector3(1f / scale, 1f / scale, 1f);
                    r.localPosition = pos;
                    // For example, at scale 2 a 100 by 20 text with font 14 becomes 200 by 40 with
                    // font 28 at local scale 0.5. Font sizes are kept within 1 to 300.
                    txt.fontSize = Mathf.Clamp(Mathf.RoundToInt(txt.fontSize * scale), 1, 300);
                    foreach (var sh in txt.GetComponents<Shadow>()) sh.effectDistance *= scale;
                }
            }
        }

        /// <summary>
        /// Lays out the frame, the title bar, the rail, and the content area with one full-size
        /// panel per tab, then fills each panel. Optional panels stay null on touch layouts, and
        /// every later use of them checks for null.
        /// </summary>
        private void BuildWindowUI(Transform root)
        {
            Bc("UI:กรอบหน้าต่าง");
            var frame = root.gameObject.AddComponent<Image>();
            frame.color = WinBack;
            // แผ่นโลหะ Ep7 atlas ชุดเดียวกับวินโดว์เกม — ล้ม → กรอบขอบเหล็กเดิม
            bool artFrame = RanHudSkin.SkinFrame(frame, 1.1764706f);
            if (!artFrame)
            {
                var frameOutline = root.gameObject.AddComponent<Outline>();
                frameOutline.effectColor = Edge;
                frameOutline.effectDistance = new Vector2(2f, -2f);
            }

            // ---- แถบชื่อ + ปุ่มปิด ----
            var titleBar = CreateChild(root, "TitleBar", new Vector2(0, WinH / 2 - 17f), new Vector2(WinW, 34f));
            // The bar is placed at WinH / 2 - 17 with a height of 34, so its top edge meets the
            // top of the window.
            var title = CreateText(titleBar, RanUnityClient.World.RanGameWord.Get("HWOPTION_WINDOW_NAME_STATIC", 0), 20, TextAnchor.MiddleLeft, Gold);
            title.fontStyle = FontStyle.Bold;
            SetFullStretch(title.rectTransform, 14, 0, 0, 0);
            // ป้ายชื่อ Ep7 chrome_title — ล้ม → แถบ Panel เดิม
            if (artFrame) RanHudSkin.SkinTitle(titleBar.gameObject.AddComponent<Image>(), 34f);
            var closeBtn = CreateButton(titleBar, "X", new Vector2(WinW / 2 - 34, 0), new Vector2(40, 32), TabOff);
            closeBtn.onClick.AddListener(Close);
            // When the close button art applies, the "X" text is cleared and the button grows to
            // 44 by 44, leaving only the skinned image.
            if (RanHudSkin.SkinClose(closeBtn.GetComponent<Image>()))
            {
                closeBtn.GetComponentInChildren<Text>().text = string.Empty;
                ((RectTransform)closeBtn.transform).sizeDelta = new Vector2(44, 44);
            }

            // ---- แถบเมนูซ้าย ----
            float railX = -WinW / 2 + RailW / 2 + 10;
            // The rail is centered at railX, 10 units in from the left edge. For example, with a
            // window width of 780, railX = -390 + 85 + 10 = -295, so the rail spans -380 to -210.
            var rail = CreateChild(root, "TabRail", new Vector2(railX, -20), new Vector2(RailW, WinH - 60));
            rail.gameObject.AddComponent<Image>().color = PanelBack;
            // The index advances only for tabs that are actually created, so on touch layouts the
            // missing Screen and Keys tabs leave no gaps in the rail.
            int ri = 0;
            displayTabBtn = RailTab(rail, Tr.T("จอภาพ"), ri++);
            if (IsPcScreen) screenTabBtn = RailTab(rail, Tr.T("โหมดหน้าจอ"), ri++);
            audioTabBtn = RailTab(rail, Tr.T("เสียง"), ri++);
            uiTabBtn = RailTab(rail, Tr.T("อินเตอร์เฟส"), ri++);
            gameTabBtn = RailTab(rail, Tr.T("เกม"), ri++);
            if (IsPcScreen) keysTabBtn = RailTab(rail, Tr.T("ปุ่มลัด"), ri++);
            controlTabBtn = RailTab(rail, Tr.T("การควบคุม"), ri++);
            // Screen and Keys buttons may be null, so their listeners are attached with the
            // null-conditional operator.
            controlTabBtn.onClick.AddListener(() => SwitchTab(TabType.Control));
            displayTabBtn.onClick.AddListener(() => SwitchTab(TabType.Display));
            screenTabBtn?.onClick.AddListener(() => SwitchTab(TabType.Screen));
            audioTabBtn.onClick.AddListener(() => SwitchTab(TabType.Audio));
            uiTabBtn.onClick.AddListener(() => SwitchTab(TabType.Ui));
            gameTabBtn.onClick.AddListener(() => SwitchTab(TabType.Game));
            keysTabBtn?.onClick.AddListener(() => SwitchTab(TabType.Keys));

            // ---- พื้นที่เนื้อหา ----
            float contentX = railX + RailW / 2 + 10 + ContentW / 2;
            // The content area starts 10 units to the right of the rail. For a window width of
            // 780, contentX = -295 + 85 + 10 + 290 = 90, so it spans -200 to 380 and leaves 10
            // units before the right edge at 390.
            var content = CreateChild(root, "ContentArea", new Vector2(contentX, -20), new Vector2(ContentW, WinH - 60));
            content.gameObject.AddComponent<Image>().color = PanelBack;

            displayPanel = FullPanel(content, "DisplayPanel");
            if (IsPcScreen) screenPanel = FullPanel(content, "ScreenPanel");
            audioPanel = FullPanel(content, "AudioPanel");
            uiPanel = FullPanel(content, "UiPanel");
            gamePanel = FullPanel(content, "GamePanel");
            controlPanel = FullPanel(content, "ControlPanel");
            if (IsPcScreen) keysPanel = FullPanel(content, "KeysPanel");
            Bc("UI:แท็บจอภาพ");
            BuildDisplayTab(displayPanel.transform);
            if (screenPanel != null) { Bc("UI:แท็บโหมดหน้าจอ"); BuildScreenTab(screenPanel.transform); }
            Bc("UI:แท็บเสียง");
            BuildAudioTab(audioPanel.transform);
            Bc("UI:แท็บอินเตอร์เฟส");
            BuildUiTab(uiPanel.transform);
            Bc("UI:แท็บเกม");
            BuildGameTab(gamePanel.transform);
            if (controlPanel != null) { Bc("UI:แท็บการควบคุม"); BuildControlTab(controlPanel.transform); }
            if (keysPanel != null) { Bc("UI:แท็บปุ่มลัด"); BuildKeysTab(keysPanel.transform); }
        }

        /// <summary>
        /// Stacks buttons down from the top of the rail. On PC, a window height of 610 gives a
        /// 550-high rail, so y = 275 - 40 - index × 64: 235 for index 0 and -149 for index 6. Touch
        /// uses smaller buttons, gaps and top padding.
        /// </summary>
        private Button RailTab(RectTransform rail, string caption, int index)
        {
            float item = Touch ? 48f : 56f;
            float gap = Touch ? 6f : 8f;
            float topPad = Touch ? 34f : 40f;
            float y = rail.sizeDelta.y / 2 - topPad - index * (item + gap);
            var b = CreateButton(rail, caption, new Vector2(0, y), new Vector2(RailW - 16, item), TabOff);
            b.GetComponentInChildren<Text>().fontSize = 18;
            return b;
        }

        /// <summary>
        /// Each tab panel stretches over the whole content area. Panels overlap, and SwitchTab
        /// keeps only one of them active.
        /// </summary>
        private GameObject FullPanel(RectTransform parent, string name)
        {
            var panel = CreateChild(parent, name, Vector2.zero, Vector2.zero);
            SetFullStretch(panel, 0, 0, 0, 0);
            return panel.gameObject;
        }

        /// <summary>
        /// Activates only the panel for the chosen tab and paints its rail button as selected.
        /// Optional panels and buttons are skipped when null, so asking for Screen or Keys on a
        /// touch layout hides every panel.
        /// </summary>
        private void SwitchTab(TabType tab)
        {
            currentTab = tab;
            // The click sound also plays on the call Build makes for the first tab.
            RanAudioManager.Instance.PlayButtonClick();
            displayPanel.SetActive(tab == TabType.Display);
            if (screenPanel != null) screenPanel.SetActive(tab == TabType.Screen);
            audioPanel.SetActive(tab == TabType.Audio);
            uiPanel.SetActive(tab == TabType.Ui);
            gamePanel.SetActive(tab == TabType.Game);
            if (controlPanel != null) controlPanel.SetActive(tab == TabType.Control);
            if (keysPanel != null) keysPanel.SetActive(tab == TabType.Keys);
            Paint(displayTabBtn.GetComponent<Image>(), tab == TabType.Display);
            if (screenTabBtn != null) Paint(screenTabBtn.GetComponent<Image>(), tab == TabType.Screen);
            Paint(audioTabBtn.GetComponent<Image>(), tab == TabType.Audio);
            Paint(uiTabBtn.GetComponent<Image>(), tab == TabType.Ui);
            Paint(gameTabBtn.GetComponent<Image>(), tab == TabType.Game);
            if (controlTabBtn != null) Paint(controlTabBtn.GetComponent<Image>(), tab == TabType.Control);
            if (keysTabBtn != null) Paint(keysTabBtn.GetComponent<Image>(), tab == TabType.Keys);
        }
        /// <summary>
        /// Everything is placed inside a scroll body of height WinH - 60, with top as the body's
        /// upper edge. Each section is placed at a fixed offset below top, except the notes and the
        /// parts after them, whose positions depend on the measured note heights. FitScrollBody
        /// then grows the body to the lowest element.
        /// </summary>
        private void BuildDisplayTab(Transform outerParent)
        {
            float contentH = WinH - 60;
            var body = ScrollBody(outerParent, contentH);
            Transform parent = body;
            float top = contentH / 2f;
            Header(parent, Tr.T("คุณภาพการแสดงผล"), top - 30f);
            string[] presetNames =
            {
                Tr.T("ลื่น"), Tr.T("กลาง"), Tr.T("ชัด")
            };
            string[] presetDesc =
            {
                Tr.T("ประหยัดเครื่อง"), Tr.T("สมดุล"), Tr.T("ภาพเต็ม")
            };
            // Three buttons and two 10-unit gaps fill ContentW minus 40, leaving 20 units of
            // margin on each side. With ContentW 580, each button is about 173.3 wide, centered at
            // about -183.3, 0 and 183.3.
            float bw = (ContentW - 60) / 3f;
            for (int i = 0; i < 3; i++)
            {
                // The loop variable is copied because a C# for-loop shares one variable across all
                // iterations. Without the copy, every lambda would see the final value 3.
                int preset = i;
                float x = -ContentW / 2 + 20 + bw / 2 + i * (bw + 10);
                var btn = CreateButton(parent, presetNames[i], new Vector2(x, top - 82f), new Vector2(bw, 64), TabOff);
                var lbl = btn.GetComponentInChildren<Text>();
                lbl.fontSize = 20;
                lbl.fontStyle = FontStyle.Bold;
                var lblRect = lbl.rectTransform;
                // The preset name fills the upper 52% of the button and the description, added
                // below, fills the lower 48%.
                lblRect.anchorMin = new Vector2(0, 0.48f);
                lblRect.anchorMax = new Vector2(1, 1f);
                lblRect.offsetMin = new Vector2(4, 0);
                lblRect.offsetMax = new Vector2(-4, -2);
                lbl.alignment = TextAnchor.MiddleCenter;
                lbl.horizontalOverflow = HorizontalWrapMode.Overflow;
                lbl.verticalOverflow = VerticalWrapMode.Overflow;
                var desc = CreateText(btn.transform, presetDesc[i], 12, TextAnchor.MiddleCenter, TextDim);
                var descRect = desc.rectTransform;
                descRect.anchorMin = new Vector2(0, 0f);
                descRect.anchorMax = new Vector2(1, 0.48f);
                descRect.offsetMin = new Vector2(4, 4);
                descRect.offsetMax = new Vector2(-4, 0);
                desc.horizontalOverflow = HorizontalWrapMode.Overflow;
                presetButtons[i] = btn;
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    // The button index is cast straight to the preset enum. LoadDisplayValues then
                    // repaints the presets, FPS buttons and slider to match whatever the preset
                    // set.
                    RanGraphicsOptions.ApplyPreset((RanGraphicsOptions.Preset)preset);
                    LoadDisplayValues();
                });
            }

            var scaleText = CreateText(parent, Tr.T("ความละเอียดภาพ (Render Scale)"), 15, TextAnchor.MiddleLeft, TextOn);
            scaleText.rectTransform.anchoredPosition = new Vector2(-ContentW / 2 + 130, top - 150f);
            scaleText.rectTransform.sizeDelta = new Vector2(240, 24);
            // The "0.85" text is only a placeholder; LoadDisplayValues replaces it with the stored
            // render scale before the window is seen.
            renderScaleValue = CreateText(parent, "0.85", 15, TextAnchor.MiddleRight, Gold);
            renderScaleValue.rectTransform.anchoredPosition = new Vector2(ContentW / 2 - 60, top - 150f);
            renderScaleValue.rectTransform.sizeDelta = new Vector2(80, 24);
            renderScaleSlider = CreateSlider(parent, new Vector2(0, top - 182f), new Vector2(ContentW - 60, 26));
            renderScaleSlider.minValue = 0.5f;
            renderScaleSlider.maxValue = 1f;
            // The value is applied live while the slider moves, unless loadingDisplay shows that
            // the change comes from LoadDisplayValues.
            renderScaleSlider.onValueChanged.AddListener((v) =>
            {
                if (loadingDisplay) return;
                RanGraphicsOptions.SetRenderScale(v);
                renderScaleValue.text = v.ToString("0.00");
            });

            // ---- FPS cap (เพดาน) ----
            var fpsText = CreateText(parent, Tr.T("จำกัดเฟรมเรต (FPS)"), 15, TextAnchor.MiddleLeft, TextOn);
            fpsText.rectTransform.anchoredPosition = new Vector2(-ContentW / 2 + 130, top - 226f);
            fpsText.rectTransform.sizeDelta = new Vector2(240, 24);
            // Four buttons with three 10-unit gaps fill ContentW minus 40. For example, ContentW
            // 580 gives buttons 127.5 wide.
            float fw = (ContentW - 70) / 4f;
            for (int i = 0; i < FpsChoices.Length; i++)
            {
                int fps = FpsChoices[i];
                float x = -ContentW / 2 + 20 + fw / 2 + i * (fw + 10);
                var btn = CreateButton(parent, fps.ToString(), new Vector2(x, top - 262f), new Vector2(fw, 44), TabOff);
                fpsButtons[i] = btn;
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    RanGraphicsOptions.SetTargetFps(fps);
                    LoadDisplayValues();
                });
            }

            // ---- ระดับเอฟเฟกต์ (จำนวนอนุภาค) ----
            float fxY = top - 326f;
            Header(parent, Tr.Pick("ระดับเอฟเฟกต์", "Effect Level"), fxY);
            string[] levelNames = { Tr.Pick("สูงสุด", "Max"), Tr.Pick("สูง", "High"), Tr.Pick("กลาง", "Medium"), Tr.Pick("ต่ำ", "Low"), Tr.Pick("ปิด", "Off") };
            float lw = (ContentW - 80) / 5f;
            for (int i = 0; i < fxLevelButtons.Length; i++)
            {
                // The buttons run from highest to lowest, so button i maps to level 4 - i: "Max"
                // is level 4 and "Off" is level 0. RefreshSkillFxButtons uses the same mapping.
                var lvl = (RanFxLevel.Level)(4 - i);
                float x = -ContentW / 2 + 20 + lw / 2 + i * (lw + 10);
                var btn = CreateButton(parent, levelNames[i], new Vector2(x, fxY - 44f), new Vector2(lw, 44), TabOff);
                btn.GetComponentInChildren<Text>().fontSize = 15;
                fxLevelButtons[i] = btn;
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanFxLevel.Set(lvl);
                    RefreshSkillFxButtons();
                });
            }
            // ---- แสดงเอฟเฟกต์ของ: ตัวเอง / ทุกคน ----
            float whoY = fxY - 100f;
            Header(parent, Tr.Pick("แสดงเอฟเฟกต์ของ", "Show Effects Of"), whoY);
            string[] whoNames = { Tr.Pick("ตัวเองเท่านั้น", "Only Me"), Tr.Pick("ทุกคน", "Everyone") };
            var whoModes = new[] { RanSkillFxOption.Mode.Mine, RanSkillFxOption.Mode.All };
            // This is the two-button version of the same layout rule: two buttons and one 10-unit
            // gap in ContentW minus 40. The costume row reuses this width.
            float ww = (ContentW - 50) / 2f;
            for (int i = 0; i < fxWhoButtons.Length; i++)
            {
                var mode = whoModes[i];
                float x = -ContentW / 2 + 20 + ww / 2 + i * (ww + 10);
                var btn = CreateButton(parent, whoNames[i], new Vector2(x, whoY - 44f), new Vector2(ww, 44), TabOff);
                btn.GetComponentInChildren<Text>().fontSize = 15;
                fxWhoButtons[i] = btn;
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanSkillFxOption.Set(mode);
                    RefreshSkillFxButtons();
                });
            }
            // NoteBlock returns the y just below the note's measured height. The extra 24 units
            // leave space before the next header, so this section moves down when the note wraps
            // onto more lines.
            float fxNoteY = NoteBlock(parent, Tr.Pick(
                "ระดับ = จำนวนอนุภาคของเอฟเฟกต์สกิล ชุด อาวุธ ปีก (สูงสุด = เต็มตามต้นฉบับ เครื่องแรงตั้งสูงสุดได้)\nตัวเองเท่านั้น = ซ่อนเอฟเฟกต์ของคนอื่น | ท่าร่ายและความเสียหายเหมือนเดิมทุกโหมด",
                "Level = particle amount of skill, costume, weapon and wing effects (Max = full, for strong devices)\nOnly Me = hide other players' effects | Casting and damage are the same in every mode"),
                whoY - 72f) - 24f;
            // ---- การแสดงผลตัวละครอื่น: แบบปกติ / แบบไม่ใส่ชุด ----
            float costumeY = fxNoteY;
            Header(parent, Tr.Pick("การแสดงผลตัวละครอื่น", "Other Characters"), costumeY);
            string[] costumeNames = { Tr.Pick("แบบปกติ", "Normal"), Tr.Pick("แบบไม่ใส่ชุด", "No Costume") };
            for (int i = 0; i < costumeButtons.Length; i++)
            {
                // The second button hides other players' costumes and the first shows them
                // normally.
                bool hide = i == 1;
                float x = -ContentW / 2 + 20 + ww / 2 + i * (ww + 10);
                var btn = CreateButton(parent, costumeNames[i], new Vector2(x, costumeY - 44f), new Vector2(ww, 44), TabOff);
                btn.GetComponentInChildren<Text>().fontSize = 15;
                costumeButtons[i] = btn;
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    // RemotePlayerManager.RefreshOutfitOption runs only when the setting actually
                    // changes, so clicking the button that is already selected only repaints.
                    if (RanGameOptions.HideOthersCostume != hide)
                    {
                        RanGameOptions.HideOthersCostume = hide;
                        RemotePlayerManager.RefreshOutfitOption();
                    }
                    RefreshSkillFxButtons();
                });
            }
            float costumeNoteY = NoteBlock(parent, Tr.Pick(
                "แบบไม่ใส่ชุด = เห็นคนอื่นเป็นชุดนักเรียน ไม่มีหมวก ถุงมือ ออร่า แสงตีบวก - ลดแลคตอนคนเยอะ (ชุดตัวเองเห็นปกติ)",
                "No Costume = other players show as school uniform, no hats, gloves, auras or upgrade glow - less lag in crowds"),
                costumeY - 72f) - 26f;
            float softRowY = costumeNoteY;
            // The soft-look section is built only when RanSoftLook.Available is true. Otherwise
            // softRowY stays at the bottom of the costume note and the closing note moves up.
            if (RanSoftLook.Available)
            {
                // ---- ภาพนวล ----
                Header(parent, Tr.T("ภาพนวล"), costumeNoteY);
                float chkY = costumeNoteY - 42f;
                float halfW = (ContentW - 50f) / 2f;
                // The two checkbox columns are centered at ±colL, each halfW wide. With ContentW
                // 580, halfW is 265 and colL is 137.5, so the columns span -270 to -5 and 5 to 270
                // with a 10-unit gap between them.
                float colL = (ContentW - 50f) / 4f + 5f;
                CreateLiveCheckbox(parent, Tr.T("ลบรอยหยัก (ขอบเนียน)"), RanSoftLook.AntiAlias,
                    new Vector2(-colL, chkY), on => RanSoftLook.AntiAlias = on, halfW);
                CreateLiveCheckbox(parent, Tr.T("แสงฟุ้ง (สกิลเรืองแสง)"), RanSoftLook.Bloom,
                    new Vector2(colL, chkY), on => RanSoftLook.Bloom = on, halfW);
                chkY -= 38f;
                CreateLiveCheckbox(parent, Tr.T("โทนสีนุ่ม"), RanSoftLook.Tone,
                    new Vector2(-colL, chkY), on => RanSoftLook.Tone = on, halfW);
                CreateLiveCheckbox(parent, Tr.T("เงานุ่ม (ขอบเงาไม่แข็ง)"), RanSoftLook.SoftShadow,
                    new Vector2(colL, chkY), on => RanSoftLook.SoftShadow = on, halfW);
                chkY -= 40f;
                // slider ความนวล
                var sRow = CreateChild(parent, "SoftStrengthRow", new Vector2(0, chkY), new Vector2(ContentW - 40, 30));
                var sLabel = CreateText(sRow, Tr.T("ความนวล"), 15, TextAnchor.MiddleLeft, TextOn);
                sLabel.rectTransform.anchoredPosition = new Vector2(-(ContentW - 40) / 2f + 70, 0);
                sLabel.rectTransform.sizeDelta = new Vector2(140, 24);
                var sValue = CreateText(sRow, Mathf.RoundToInt(RanSoftLook.Strength * 100f) + "%",
                    15, TextAnchor.MiddleRight, Gold);
                sValue.rectTransform.anchoredPosition = new Vector2((ContentW - 40) / 2f - 40, 0);
                sValue.rectTransform.sizeDelta = new Vector2(80, 24);
                var sSlider = CreateSlider(sRow, new Vector2(20, -2), new Vector2(ContentW - 300, 20));
                sSlider.minValue = 0f; sSlider.maxValue = 1f;
                // The strength slider and its percentage text read RanSoftLook.Strength only here.
                // LoadDisplayValues does not touch them, and the slider has no loadingDisplay
                // guard.
                sSlider.value = RanSoftLook.Strength;
                sSlider.onValueChanged.AddListener(v =>
                {
                    RanSoftLook.Strength = v;
                    sValue.text = Mathf.RoundToInt(v * 100f) + "%";
                });
                chkY -= 34f;
                // The note's top sits 11 units above chkY, and 29 units are left below it for the
                // closing note.
                softRowY = NoteBlock(parent, Tr.T(
                    "คอลัมน์ซ้ายแทบไม่กินเครื่อง | คอลัมน์ขวากินเครื่องปานกลาง - เครื่องร้อนหรือเฟรมตกให้ปิดฝั่งขวาก่อน"),
                    chkY + 11f) - 29f;
            }
            float noteY = softRowY - 6f;
            float noteEndY = NoteBlock(parent, Tr.T(
                "ลื่น = ปิดเงา + ลดความละเอียด | ชัด = ความละเอียดเต็ม เงาไกล\nการตั้งค่ามีผลทันทีและจำไว้ให้ตอนเปิดเกมครั้งหน้า"),
                noteY + 30f);
            // The lower of the two estimates is used, so the body always reaches past the closing
            // note even when that note wraps onto more lines than expected.
            FitScrollBody(body, top, Mathf.Min(noteY - 70f, noteEndY - 10f));
        }

        /// <summary>
        /// This tab is not scrolled. It holds the screen-mode buttons and a grid of resolution
        /// buttons that grows by rows, with a note placed after the last row.
        /// </summary>
        private void BuildScreenTab(Transform parent)
        {
            float top = (WinH - 60f) / 2f;
            Header(parent, Tr.T("โหมดหน้าจอ"), top - 30f);
            float bw = (ContentW - 50f) / 2f;
            fullscreenBtn = CreateButton(parent, Tr.T("เต็มจอ"), new Vector2(-ContentW / 2 + 20 + bw / 2, top - 82f), new Vector2(bw, 48), TabOff);
            fullscreenBtn.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                var resolutions = Screen.resolutions;
                // Full screen uses the last entry of Screen.resolutions, or the current resolution
                // when the list is empty, in borderless FullScreenWindow mode.
                var last = resolutions.Length > 0 ? resolutions[resolutions.Length - 1] : Screen.currentResolution;
                Screen.SetResolution(last.width, last.height, FullScreenMode.FullScreenWindow);
                LoadDisplayValues();
            });
            windowedBtn = CreateButton(parent, Tr.T("หน้าต่าง"), new Vector2(-ContentW / 2 + 20 + bw * 1.5f + 10, top - 82f), new Vector2(bw, 48), TabOff);
            windowedBtn.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                // The windowed size is the current size, capped at 120 pixels under the display
                // size and raised to at least 1024 by 576. For example, a 1920 by 1080 display at
                // full size gives an 1800 by 960 window.
                int margin = 120;
                int w = Mathf.Min(Screen.width, Display.main.systemWidth - margin);
                int h = Mathf.Min(Screen.height, Display.main.systemHeight - margin);
                Screen.SetResolution(Mathf.Max(w, 1024), Mathf.Max(h, 576), FullScreenMode.Windowed);
                LoadDisplayValues();
            });

            Header(parent, Tr.T("ขนาดหน้าจอ"), top - 150f);
            BuildResolutionChoices();
            // The grid uses at most three columns, and fewer when there are fewer choices. With
            // five choices there are three columns and two rows.
            int columns = Mathf.Min(3, Mathf.Max(1, resolutionChoices.Count));
            float rw = (ContentW - 40 - (columns - 1) * 10) / columns;
            for (int i = 0; i < resolutionChoices.Count; i++)
            {
                var res = resolutionChoices[i];
                int col = i % columns;
                int row = i / columns;
                float x = -ContentW / 2 + 20 + col * (rw + 10) + rw / 2;
                // Rows are 54 units apart starting at top - 202, and the note below is placed from
                // the resulting row count.
                var btn = CreateButton(parent, $"{res.x}x{res.y}", new Vector2(x, top - 202f - row * 54f), new Vector2(rw, 44), TabOff);
                btn.GetComponentInChildren<Text>().fontSize = 15;
                resolutionButtons.Add(btn);
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    // Changing the size keeps the current full-screen mode.
                    Screen.SetResolution(res.x, res.y, Screen.fullScreenMode);
                    LoadDisplayValues();
                });
            }
            int rows = Mathf.Max(1, Mathf.CeilToInt(resolutionChoices.Count / (float)columns));
            var note = CreateText(parent, Tr.T("เต็มจอเป็นแบบไร้ขอบ สลับหน้าต่างอื่นได้เร็ว\nขนาดหน้าจอมีผลทันที และจำไว้ให้ตอนเปิดเกมครั้งหน้า"), 12, TextAnchor.UpperLeft, TextDim);
            note.rectTransform.anchoredPosition = new Vector2(0, top - 202f - rows * 54f - 22f);
            note.rectTransform.sizeDelta = new Vector2(ContentW - 40, 60);
        }

        /// <summary>
        /// Repaints the effect-level, effect-visibility and costume groups from the current
        /// settings. Null buttons are skipped, so this can run before or without the display tab
        /// being built.
        /// </summary>
        private void RefreshSkillFxButtons()
        {
            int lvl = (int)RanFxLevel.Current;
            for (int i = 0; i < fxLevelButtons.Length; i++)
                if (fxLevelButtons[i] != null) Paint(fxLevelButtons[i].GetComponent<Image>(), (4 - i) == lvl);
            bool fxMine = RanSkillFxOption.Current == RanSkillFxOption.Mode.Mine;
            for (int i = 0; i < fxWhoButtons.Length; i++)
                if (fxWhoButtons[i] != null) Paint(fxWhoButtons[i].GetComponent<Image>(), (i == 0) == fxMine);
            bool hideCostume = RanGameOptions.HideOthersCostume;
            for (int i = 0; i < costumeButtons.Length; i++)
                if (costumeButtons[i] != null) Paint(costumeButtons[i].GetComponent<Image>(), (i == 1) == hideCostume);
        }

        /// <summary>
        /// Keeps only resolutions at least 1280 wide with an aspect ratio between 1.5 and 2.5.
        /// Duplicates are dropped, and the list is sorted by pixel area.
        /// </summary>
        private void BuildResolutionChoices()
        {
            resolutionChoices.Clear();
            var seen = new HashSet<int>();
            foreach (var r in Screen.resolutions)
            {
                if (r.width < 1280) continue;
                float aspect = r.width / (float)r.height;
                if (aspect < 1.5f || aspect > 2.5f) continue;
                // Packs width and height into one int key. Entries that share both dimensions but
                // differ in other fields, such as refresh rate, collapse into one.
                int key = r.width << 16 | r.height;
                if (!seen.Add(key)) continue;
                resolutionChoices.Add(new Vector2Int(r.width, r.height));
            }
            // After sorting, the trimming loop below removes entries near the upper end until five
            // remain. It never removes the largest or smallest entry. For example, from eight
            // entries a0 to a7 it removes a6, then a4, then a5, leaving a0, a1, a2, a3 and a7.
            resolutionChoices.Sort((a, b) => (a.x * a.y).CompareTo(b.x * b.y));
            while (resolutionChoices.Count > 5) resolutionChoices.RemoveAt(resolutionChoices.Count - 2 - resolutionChoices.Count % 2);
            // An empty result falls back to the display's own size, so the grid always has at
            // least one button.
            if (resolutionChoices.Count == 0)
                resolutionChoices.Add(new Vector2Int(Display.main.systemWidth, Display.main.systemHeight));
        }

        /// <summary>
        /// Repaints every display-tab group from the current settings. The flag stays set for the
        /// whole method, so assigning the slider value does not trigger SetRenderScale again.
        /// </summary>
        private void LoadDisplayValues()
        {
            loadingDisplay = true;
            RefreshSkillFxButtons();
            int preset = (int)RanGraphicsOptions.CurrentPreset;
            for (int i = 0; i < presetButtons.Length; i++)
            {
                if (presetButtons[i] != null) Paint(presetButtons[i].GetComponent<Image>(), i == preset);
            }
            int currentFps = RanGraphicsOptions.TargetFps;
            for (int i = 0; i < fpsButtons.Length; i++)
            {
                if (fpsButtons[i] != null) Paint(fpsButtons[i].GetComponent<Image>(), FpsChoices[i] == currentFps);
            }
            if (renderScaleSlider != null)
            {
                renderScaleSlider.value = RanGraphicsOptions.RenderScale;
                renderScaleValue.text = RanGraphicsOptions.RenderScale.ToString("0.00");
            }
            // The screen-mode and resolution controls are skipped on touch layouts, where
            // fullscreenBtn is null. Any mode other than Windowed counts as full screen.
            if (fullscreenBtn != null)
            {
                bool fullscreen = Screen.fullScreenMode != FullScreenMode.Windowed;
                Paint(fullscreenBtn.GetComponent<Image>(), fullscreen);
                Paint(windowedBtn.GetComponent<Image>(), !fullscreen);
                for (int i = 0; i < resolutionButtons.Count; i++)
                {
                    // The buttons were created in the same order as resolutionChoices, so index i
                    // of one list matches index i of the other.
                    var r = resolutionChoices[i];
                    bool current = Screen.width == r.x && Screen.height == r.y;
                    Paint(resolutionButtons[i].GetComponent<Image>(), current);
                }
            }
            loadingDisplay = false;
        }
        /// <summary>
        /// Builds three volume rows and a Save button in a scroll body.
        /// </summary>
        private void BuildAudioTab(Transform outerParent)
        {
            float contentH = WinH - 60;
            var body = ScrollBody(outerParent, contentH);
            Transform parent = body;
            float top = contentH / 2f;
            Header(parent, Tr.T("เสียง"), top - 30f);

            // ---- SFX ----
            CreateAudioRow(parent, Tr.T("เสียงเอฟเฟกต์ (SFX)"), top - 90f, out sfxSlider, out sfxMuteToggle);
            // Each slider and mute toggle sends its value straight to the audio manager as it
            // changes. Only the Save button calls SaveSettings.
            sfxSlider.onValueChanged.AddListener(v => RanAudioManager.Instance.SetSfxVolume(v));
            sfxMuteToggle.onValueChanged.AddListener(m => RanAudioManager.Instance.SetSfxMute(m));

            // ---- Ambience ----
            CreateAudioRow(parent, Tr.T("เสียงบรรยากาศ"), top - 180f, out envSlider, out envMuteToggle);
            envSlider.onValueChanged.AddListener(v => RanAudioManager.Instance.SetAmbienceVolume(v));
            envMuteToggle.onValueChanged.AddListener(m => RanAudioManager.Instance.SetAmbienceMute(m));

            // ---- BGM ----
            CreateAudioRow(parent, Tr.T("เพลงประกอบ (BGM)"), top - 270f, out bgmSlider, out bgmMuteToggle);
            bgmSlider.onValueChanged.AddListener(v => RanAudioManager.Instance.SetBgmVolume(v));
            bgmMuteToggle.onValueChanged.AddListener(m => RanAudioManager.Instance.SetBgmMute(m));

            // ---- SAVE Button ----
            var saveBtn = CreateButton(parent, Tr.T("บันทึก"), new Vector2(0, Touch ? top - 345f : -top + 40), new Vector2(180, 44), TabOn);
            // On touch layouts, Save sits right under the last row at a fixed offset. On PC, it is
            // pinned 40 units above the bottom of the body.
            saveBtn.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                RanAudioManager.Instance.SaveSettings();
            });
            // The lowest point given to FitScrollBody matches where the Save button ends on each
            // layout.
            FitScrollBody(body, top, Touch ? top - 367f : -top + 24f);
        }

        /// <summary>
        /// Returns the slider and mute toggle through out parameters, so the caller can attach
        /// listeners and LoadAudioValues can set them later.
        /// </summary>
        private void CreateAudioRow(Transform parent, string title, float yPos, out Slider slider, out Toggle muteToggle)
        {
            var rowPanel = CreateChild(parent, title + "_Row", new Vector2(0, yPos), new Vector2(ContentW - 40, 70));
            float rowW = ContentW - 40;

            // Label
            var labelText = CreateText(rowPanel, title, 15, TextAnchor.MiddleLeft, TextOn);
            // The label and mute checkbox share the upper line of the 70-high row (y 20), and the
            // slider runs below them at y -14.
            labelText.rectTransform.anchoredPosition = new Vector2(-rowW / 2 + 120, 20);
            labelText.rectTransform.sizeDelta = new Vector2(220, 24);

            // Mute Checkbox
            var togglePanel = CreateChild(rowPanel, "MuteToggle", new Vector2(rowW / 2 - 60, 20), new Vector2(28, 28));
            var toggleBg = togglePanel.gameObject.AddComponent<Image>();
            toggleBg.color = BoxBack;
            var toggleCheckGo = CreateChild(togglePanel, "Checkmark", Vector2.zero, new Vector2(18, 18)).gameObject;
            var toggleCheck = toggleCheckGo.AddComponent<Image>();
            toggleCheck.color = Gold;

            muteToggle = togglePanel.gameObject.AddComponent<Toggle>();
            muteToggle.targetGraphic = toggleBg;
            muteToggle.graphic = toggleCheck;

            var muteLabel = CreateText(rowPanel, Tr.Pick("ปิด", "Mute"), 12, TextAnchor.MiddleLeft, TextDim);
            muteLabel.rectTransform.anchoredPosition = new Vector2(rowW / 2 - 30, 20);
            muteLabel.rectTransform.sizeDelta = new Vector2(40, 24);

            slider = CreateSlider(rowPanel, new Vector2(0, -14), new Vector2(rowW - 20, 24));
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // 0.8 is only the starting value; LoadAudioValues overwrites it each time the window
            // is shown.
            slider.value = 0.8f;
        }

        /// <summary>
        /// Only the display, audio and interface controls are reloaded here. Checkboxes on the game
        /// and control tabs keep the values read when they were built.
        /// </summary>
        private void LoadValues()
        {
            LoadDisplayValues();
            LoadAudioValues();
            LoadUiValues();
        }

        /// <summary>
        /// Calls LoadSettings on the audio manager first, then copies its values into the controls.
        /// Setting them fires the same change listeners as user input, so the manager receives the
        /// loaded values again.
        /// </summary>
        private void LoadAudioValues()
        {
            var a = RanAudioManager.Instance;
            a.LoadSettings();
            if (sfxSlider != null) sfxSlider.value = a.sfxVolume;
            if (sfxMuteToggle != null) sfxMuteToggle.isOn = a.sfxMuted;
            if (envSlider != null) envSlider.value = a.ambienceVolume;
            if (envMuteToggle != null) envMuteToggle.isOn = a.ambienceMuted;
            if (bgmSlider != null) bgmSlider.value = a.bgmVolume;
            if (bgmMuteToggle != null) bgmMuteToggle.isOn = a.bgmMuted;
        }

        // ------------------------------------------------------------------
        // INTERFACE tab
        // ------------------------------------------------------------------
        private void BuildUiTab(Transform outerParent)
        {
            // The layout editor button sits on the header line, at its right end.
            float contentH = WinH - 60;
            var body = ScrollBody(outerParent, contentH);
            Transform parent = body;
            float top = contentH / 2f;
            Header(parent, Tr.T("ขนาดอินเตอร์เฟส"), top - 30f);
            var uiBtn = CreateButton(parent, Tr.T("ปรับแต่ง UI"), new Vector2(ContentW / 2 - 96, top - 30f),
                new Vector2(172, 38), TabOn);
            uiBtn.onClick.AddListener(() =>
            {
                RanAudioManager.Instance?.PlayButtonClick();
                // Clicking does nothing when RanHudMobile.Instance is null; the layout editor
                // opens only when that HUD exists.
                if (RanHudMobile.Instance == null) return;
                RanHudLayoutEditor.Open();
            });
            var uiHint = CreateText(parent, Tr.Pick(
                "กดปุ่ม “ปรับแต่ง UI” เพื่อลากย้ายและย่อขยายปุ่มบนหน้าจอเกมได้เอง\nผังที่ตั้งไว้จะถูกจำแยกตามบัญชี (ไอดี) และแยกระหว่างจอมือถือกับจอใหญ่",
                "Tap “Customize UI” to drag and resize the on-screen buttons yourself.\nThe layout is saved per account, separately for phone and large screens."),
                13, TextAnchor.UpperLeft, TextDim);
            uiHint.rectTransform.anchoredPosition = new Vector2(0, top - 96f);
            uiHint.rectTransform.sizeDelta = new Vector2(ContentW - 40, 60);
            // ภาษาข้อความในแชท (กรองข้อความแชท)
            Header(parent, Tr.T("ภาษาข้อความในแชท"), top - 174f);
            string[] langNames = { Tr.T("แสดงทั้งหมด"), Tr.T("เฉพาะไทย"), Tr.T("เฉพาะ EN") };
            float lw = (ContentW - 60) / 3f;
            for (int i = 0; i < chatLangButtons.Length; i++)
            {
                // The button index itself is stored as the chat language mode (0 to 2), and
                // RefreshChatLangButtons highlights by the same index.
                int mode = i;
                float lx = -ContentW / 2 + 20 + lw / 2 + i * (lw + 10);
                var btn = CreateButton(parent, langNames[i], new Vector2(lx, top - 218f),
                    new Vector2(lw, 44), TabOff);
                chatLangButtons[i] = btn;
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance?.PlayButtonClick();
                    RanGameOptions.ChatLanguage = mode;
                    // The HUD refresh is skipped when no RanHudMobile instance exists, but the
                    // setting is still stored.
                    RanHudMobile.Instance?.RefreshChatFilter();
                    RefreshChatLangButtons();
                });
            }
            var langHint = CreateText(parent, Tr.T(
                "กรองเฉพาะข้อความที่ผู้เล่นคนอื่นพิมพ์ (ไทย = มีอักษรไทย, EN = อักษรละตินล้วน) กระซิบถึงเราและประกาศแสดงเสมอ"),
                12, TextAnchor.UpperCenter, TextDim);
            langHint.rectTransform.anchoredPosition = new Vector2(0, top - 254f);
            langHint.rectTransform.sizeDelta = new Vector2(ContentW - 40, 24);
            FitScrollBody(body, top, top - 278f);
        }

        private void RefreshChatLangButtons()
        {
            int cur = RanGameOptions.ChatLanguage;
            for (int i = 0; i < chatLangButtons.Length; i++)
                if (chatLangButtons[i] != null) Paint(chatLangButtons[i].GetComponent<Image>(), i == cur);
        }

        private void LoadUiValues()
        {
            RefreshChatLangButtons();
        }

        // ------------------------------------------------------------------
        // KEYS tab - ปุ่มลัด: คลิกปุ่มแล้วกดคีย์แทน + คืนค่าเริ่มต้น
        // ------------------------------------------------------------------
        private void BuildKeysTab(Transform parent)
        {
            // Builds one row per entry in RanKeyBindings.Rows. Clicking a row's key button starts
            // a capture that Update completes. Below the rows are a reset button and a switch for
            // the number keys.
            float top = (WinH - 60f) / 2f;
            Header(parent, Tr.T("ปุ่มลัด"), top - 26f);
            keyHint = CreateText(parent, Tr.T("กดปุ่มด้านขวาของบรรทัด แล้วกดปุ่มบนคีย์บอร์ดที่ต้องการ · ESC = ยกเลิกการตั้ง"), 12, TextAnchor.MiddleLeft, TextDim);
            keyHint.rectTransform.anchoredPosition = new Vector2(0, top - 50f);
            keyHint.rectTransform.sizeDelta = new Vector2(ContentW - 40, 22);

            // จัด 3 คอลัมน์ อ่านเรียงลงทีละคอลัมน์ (ชื่อ–ปุ่ม)
            float colW = (ContentW - 40) / 3f;
            // Rows fill three columns from the top down, one column at a time. perCol is the row
            // count divided by 3, rounded up. For example, 20 rows give perCol 7, so row 9 is in
            // column 1 at slot 2.
            float rowH = 26f;
            int perCol = Mathf.CeilToInt(RanKeyBindings.Rows.Length / 3f);
            for (int r = 0; r < RanKeyBindings.Rows.Length; r++)
            {
                var row = RanKeyBindings.Rows[r];
                int col = r / perCol;
                int slot = r % perCol;
                float x = -ContentW / 2 + 20 + col * colW;
                float y = top - 76f - slot * rowH;
                var label = CreateText(parent, row.label, 13, TextAnchor.MiddleLeft, TextOn);
                label.rectTransform.anchoredPosition = new Vector2(x + colW * 0.30f, y);
                label.rectTransform.sizeDelta = new Vector2(colW * 0.6f, rowH - 4f);
                var btn = CreateButton(parent, RanKeyBindings.LabelOf(row.action),
                    new Vector2(x + colW * 0.80f, y), new Vector2(colW * 0.36f, rowH - 5f), TabOff);
                var btnLabel = btn.GetComponentInChildren<Text>();
                btnLabel.fontSize = 12;
                keyRows.Add((row.action, btnLabel));
                // The action is copied for the closure. Clicking only arms the capture and shows
                // "..." on the button; nothing changes until a key arrives in Update.
                var captured = row.action;
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    capturing = captured;
                    btnLabel.text = "...";
                    keyHint.text = Tr.F("กดปุ่มที่ต้องการสำหรับ \"{0}\" (ESC = ยกเลิก)", RowLabel(captured));
                });
            }

            // ---- Reset ----
            var resetBtn = CreateButton(parent, Tr.T("คืนค่าเริ่มต้นทั้งหมด"), new Vector2(-ContentW / 2 + 20 + 180 / 2, top - 76f - perCol * rowH - 16f), new Vector2(200, 34), TabOff);
            // Reset and the number-key switch share the line under the tallest column. Reset puts
            // back every default binding and then rewrites all button labels.
            resetBtn.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                RanKeyBindings.ResetAll();
                RefreshKeyLabels();
                keyHint.text = Tr.T("คืนค่าปุ่มลัดทั้งหมดกลับเป็นค่าเริ่มต้นแล้ว");
            });
            // สวิตช์ปุ่มเลข 0-9 บนคีย์บอร์ด
            CreateLiveCheckbox(parent, Tr.T("ใช้ปุ่มเลข 0-9 บนคีย์บอร์ด (ปิด = กดเลขแล้วไม่ใช้สกิล)"),
                RanKeyBindings.NumberKeysEnabled,
                new Vector2(115f, top - 76f - perCol * rowH - 16f),
                on => RanKeyBindings.NumberKeysEnabled = on, ContentW - 270);
        }

        /// <summary>
        /// Falls back to the action's enum name when no row lists that action.
        /// </summary>
        private static string RowLabel(RanKeyBindings.Action action)
        {
            foreach (var row in RanKeyBindings.Rows)
                if (row.action == action) return row.label;
            return action.ToString();
        }

        private void RefreshKeyLabels()
        {
            foreach (var (action, button) in keyRows)
                if (button != null) button.text = RanKeyBindings.LabelOf(action);
        }

        /// <summary>
        /// Runs only while the window is active and a capture is pending, so closing the window
        /// leaves the capture waiting. The first key found pressed this frame ends the capture in
        /// every branch.
        /// </summary>
        private void Update()
        {
            if (capturing == null) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            foreach (var key in kb.allKeys)
            {
                if (!key.wasPressedThisFrame) continue;
                var action = capturing.Value;
                // The capture is cleared before the key is checked, so Escape, a rejected movement
                // key and a successful binding all end it.
                capturing = null;
                if (key.keyCode == UnityEngine.InputSystem.Key.Escape) // ยกเลิก
                {
                    keyHint.text = Tr.T("ยกเลิกแล้ว - ปุ่มเดิมยังใช้ได้ตามปกติ");
                    RefreshKeyLabels();
                    return;
                }
                // ปุ่มเดินตั้งเป็นปุ่มลัดไม่ได้
                if (RanKeyBindings.IsMovementKey(key.keyCode))
                {
                    keyHint.text = Tr.F("{0} เป็นปุ่มบังคับเดิน ตั้งเป็นปุ่มลัดไม่ได้", RanKeyBindings.Label(key.keyCode));
                    RefreshKeyLabels();
                    return;
                }
                // The conflict is looked up before the new key is set. The other action that held
                // the key is then set to None, so no key stays bound to two actions.
                var clash = RanKeyBindings.ConflictOf(action, key.keyCode);
                RanKeyBindings.Set(action, key.keyCode);
                if (clash != null)
                {
                    RanKeyBindings.Set(clash.Value, UnityEngine.InputSystem.Key.None);
                    keyHint.text = Tr.F("ตั้ง {0} ให้ \"{1}\" แล้ว · \"{2}\" ถูกปลดปุ่มเพราะซ้ำกัน",
                        RanKeyBindings.Label(key.keyCode),
                        RowLabel(action), RowLabel(clash.Value));
                }
                else
                {
                    keyHint.text = Tr.F("ตั้ง {0} ให้ \"{1}\" แล้ว", RanKeyBindings.Label(key.keyCode), RowLabel(action));
                }
                RefreshKeyLabels();
                return;
            }
        }

        // ------------------------------------------------------------------
        // GAME tab
        // ------------------------------------------------------------------
        private void BuildGameTab(Transform outerParent)
        {
            // The scroll body starts at a fixed height of 760 instead of the window height, so its
            // content always scrolls from the same top.
            Bc("แท็บเกม:กล่องเลื่อน");
            var body = ScrollBody(outerParent, 760f);
            Transform parent = body;
            float top = 760f / 2f;
            Header(parent, Tr.T("เกม"), top - 40f);
            Bc("แท็บเกม:เดินเควส");
            float y = top - 76f;
            // Every checkbox in this tab saves through its setter as soon as it is clicked; the
            // tab has no Save button.
            CreateLiveCheckbox(parent, Tr.T("เดินเควสอัตโนมัติเมื่อแตะเควส"),
                RanQuestNavigator.AutoNavOnTap, new Vector2(0, y),
                on => RanQuestNavigator.AutoNavOnTap = on);
            y -= 26f;
            var hintText = CreateText(parent, Tr.T("ปิด = แตะชื่อเควสใน tracker เปิดหน้าต่างเควส | เปิด = เดินไปทำเควสเลย (ปุ่ม ▶ ไป ใช้ได้ทั้งสองแบบ)"),
                11, TextAnchor.MiddleCenter, TextDim);
            hintText.rectTransform.anchoredPosition = new Vector2(0, y);
            hintText.rectTransform.sizeDelta = new Vector2(ContentW - 20, 20);
            y -= 30f;
            Bc("แท็บเกม:ประหยัดแบต");
            // ---- ประหยัดแบต ----
            CreateLiveCheckbox(parent, Tr.T("โหมดประหยัดแบต (หรี่จอเมื่อไม่ได้ใช้งาน)"),
                RanBatterySaver.SettingEnabled, new Vector2(0, y),
                on => RanBatterySaver.SettingEnabled = on);
            y -= 30f;
            var batRow = CreateChild(parent, "BatteryMinutesRow", new Vector2(0, y),
                new Vector2(ContentW - 40, 30));
            var batLabel = CreateText(batRow, Tr.T("หรี่จอหลังไม่ได้แตะ"), 12, TextAnchor.MiddleLeft, TextDim);
            batLabel.rectTransform.anchoredPosition = new Vector2(-(ContentW - 40) / 2f + 130, 0);
            batLabel.rectTransform.sizeDelta = new Vector2(240, 22);
            var batValue = CreateText(batRow, Tr.F("{0} นาที", RanBatterySaver.SettingMinutes),
                12, TextAnchor.MiddleRight, TextOn);
            batValue.rectTransform.anchoredPosition = new Vector2((ContentW - 40) / 2f - 60, 0);
            batValue.rectTransform.sizeDelta = new Vector2(100, 22);
            var batSlider = CreateSlider(batRow, new Vector2(0, -2), new Vector2(ContentW - 260, 20));
            // The slider works in whole minutes from 1 to 30. Each change is rounded, stored and
            // shown at once.
            batSlider.minValue = 1f;
            batSlider.maxValue = 30f;
            batSlider.wholeNumbers = true;
            batSlider.value = RanBatterySaver.SettingMinutes;
            batSlider.onValueChanged.AddListener(v =>
            {
                int m = Mathf.RoundToInt(v);
                RanBatterySaver.SettingMinutes = m;
                batValue.text = Tr.F("{0} นาที", m);
            });
            y -= 34f;
            Bc("แท็บเกม:สวิตช์ RANPARAM");
            // Rows are spaced further apart on touch layouts, which makes them easier to tap.
            float gap = Touch ? 34f : 30f;
            CreateLiveCheckbox(parent, Tr.T("ปฏิเสธคำเชิญปาร์ตี้อัตโนมัติ (Refuse Party)"),
                RanGameOptions.RefuseParty, new Vector2(0, y),
                on => RanGameOptions.RefuseParty = on);
            y -= gap;
            CreateLiveCheckbox(parent, Tr.T("ปฏิเสธคำขอแลกเปลี่ยนอัตโนมัติ (Refuse Trade)"),
                RanGameOptions.RefuseTrade, new Vector2(0, y),
                on => RanGameOptions.RefuseTrade = on);
            y -= gap;
            CreateLiveCheckbox(parent, Tr.T("ปฏิเสธคำขอดวลอัตโนมัติ (Refuse Duel)"),
                RanGameOptions.RefuseDuel, new Vector2(0, y),
                on => RanGameOptions.RefuseDuel = on);
            y -= gap;
            CreateLiveCheckbox(parent, Tr.T("แสดงชื่อตัวละครเสมอ (Name Display)"),
                RanGameOptions.NameDisplay, new Vector2(0, y),
                on => RanGameOptions.NameDisplay = on);
            y -= gap;
            CreateLiveCheckbox(parent, Tr.T("แสดงหลอด HP มอนสเตอร์อัตโนมัติ (Auto crow HP bar)"),
                RanGameOptions.AutoCrowHp, new Vector2(0, y),
                on => RanGameOptions.AutoCrowHp = on);
            y -= gap;
            CreateLiveCheckbox(parent, Tr.Pick("ปฏิเสธการชุบจากผู้อื่น (Refuse Revive)", "Refuse revive from others (Refuse Revive)"),
                RanGameOptions.RefuseRevive, new Vector2(0, y),
                on => RanGameOptions.RefuseRevive = on);
            y -= gap;
            Bc("แท็บเกม:โน้ต RANPARAM");
            var noteText = CreateText(parent, Tr.T("ตัวเลือกเหล่านี้บันทึกในเครื่องนี้เท่านั้น"),
                11, TextAnchor.MiddleCenter, TextDim);
            noteText.rectTransform.anchoredPosition = new Vector2(0, y - 6f);
            noteText.rectTransform.sizeDelta = new Vector2(ContentW - 20, 20);
            y -= 30f;
            Bc("แท็บเกม:ปรับความสูง");
            // Passes 370 as the used top, 10 less than the body's top of 380, so FitScrollBody
            // gets a 10-unit cushion. Elements placed directly from top are shifted with
            // everything else when the body grows.
            FitScrollBody(body, 370f, y);
        }

        // ------------------------------------------------------------------
        // CONTROL tab — misc movement options: Tap-to-move toggle, Flat / Free
        // camera-perspective chooser, และ Classic / Modern control scheme
        // ------------------------------------------------------------------
        private void BuildControlTab(Transform outerParent)
        {
            // The control-mode buttons and their note are added only when
            // RanControlMode.Selectable is true. The tap-to-move and auto-target switches and the
            // camera section come next, drag-aim options are added on non-PC layouts, and the long
            // scheme description is added only when the mode is selectable.
            var body = ScrollBody(outerParent, 700f);
            Transform parent = body;
            float top = 700f / 2f;
            float halfW = (ContentW - 60) / 2f;
            float y = top - 40f;

            if (RanControlMode.Selectable)
            {
                Header(parent, Tr.T("การควบคุม"), y);
                y -= 56f;
                var modes = new[] { RanControlMode.Mode.Classic, RanControlMode.Mode.Modern };
                for (int i = 0; i < modes.Length; i++)
                {
                    var chosen = modes[i];
                    float x = -ContentW / 2 + 20 + halfW / 2 + i * (halfW + 10);
                    var btn = CreateButton(parent, RanControlMode.Label(chosen),
                        new Vector2(x, y), new Vector2(halfW, 64), TabOff);
                    var bLab = btn.GetComponentInChildren<Text>();
                    bLab.fontSize = 20;
                    bLab.fontStyle = FontStyle.Bold;
                    controlModeButtons[i] = btn;
                    btn.onClick.AddListener(() =>
                    {
                        RanAudioManager.Instance.PlayButtonClick();
                        // โมเดิร์น — ถอดปุ่มเดินออกจากปุ่มลัดที่ตั้งไว้ซ้ำกัน
                        if (chosen == RanControlMode.Mode.Modern)
                        {
                            // Switching to Modern first clears any shortcut that uses a movement
                            // key. If any were cleared, the count is shown in the note before the
                            // mode changes.
                            var cleared = RanKeyBindings.ClearMovementConflicts();
                            if (cleared.Count > 0)
                                controlModeNote.text = Tr.F(
                                    "สลับเป็นโหมดโมเดิร์นแล้ว - ถอดปุ่มเดินออกจาก {0} คำสั่ง เพราะ W A S D และลูกศรกลับมาเป็นปุ่มเดิน (ตั้งใหม่ได้ที่แท็บปุ่มลัด)",
                                    cleared.Count);
                        }
                        // The mode is set after the conflicts are cleared, then the buttons are
                        // repainted.
                        RanControlMode.Current = chosen;
                        LoadControlModeValues();
                    });
                }
                y -= 60f;
                controlModeNote = CreateText(parent, "", 12, TextAnchor.UpperCenter, TextOn);
                controlModeNote.rectTransform.anchoredPosition = new Vector2(0, y);
                controlModeNote.rectTransform.sizeDelta = new Vector2(ContentW - 20, 44);
                y -= 54f;
                LoadControlModeValues();
            }

            CreateLiveCheckbox(parent, Tr.T("แตะ/คลิกพื้นเพื่อเดิน (ปิด = ใช้แค่ปุ่มบังคับทิศทาง)"),
                RanGameOptions.TapToMove, new Vector2(0, y),
                on => RanGameOptions.TapToMove = on, ContentW - 40);
            y -= 52f;
            CreateLiveCheckbox(parent, Tr.T("กดสกิลตอนไม่มีเป้า ให้หาเป้าแล้ววิ่งเข้าไปเอง (ปิด = ต้องเลือกเป้าก่อน)"),
                RanGameOptions.SkillAutoTarget, new Vector2(0, y),
                on => RanGameOptions.SkillAutoTarget = on, ContentW - 40);
            y -= 52f;

            // ---- มุมกล้อง ----
            Header(parent, Tr.T("มุมกล้อง"), y);
            y -= 52f;
            var modes3 = new[] { RanCameraPerspective.Mode.Flat, RanCameraPerspective.Mode.Free };
            for (int i = 0; i < modes3.Length; i++)
            {
                var chosen = modes3[i];
                float x = -ContentW / 2 + 20 + halfW / 2 + i * (halfW + 10);
                var btn = CreateButton(parent, RanCameraPerspective.Label(chosen),
                    new Vector2(x, y), new Vector2(halfW, 56), TabOff);
                var bLab = btn.GetComponentInChildren<Text>();
                bLab.fontSize = 16;
                bLab.fontStyle = FontStyle.Bold;
                perspectiveButtons[i] = btn;
                btn.onClick.AddListener(() =>
                {
                    RanAudioManager.Instance.PlayButtonClick();
                    RanCameraPerspective.Current = chosen;
                    LoadPerspectiveValues();
                });
            }

            y -= 52f;
            perspectiveNote = CreateText(parent, "", 12, TextAnchor.UpperCenter, TextDim);
            perspectiveNote.rectTransform.anchoredPosition = new Vector2(0, y);
            perspectiveNote.rectTransform.sizeDelta = new Vector2(ContentW - 20, 34);

            // camera pitch nudge (higher/lower)
            y -= 44f;
            // The pitch readout sits between the lower and higher buttons and is rewritten by
            // refreshPitch after every change.
            var pitchText = CreateText(parent, "", 15, TextAnchor.MiddleCenter, Color.white);
            pitchText.rectTransform.anchoredPosition = new Vector2(0, y);
            pitchText.rectTransform.sizeDelta = new Vector2(ContentW - 260, 52);
            System.Action refreshPitch = () =>
                pitchText.text = Tr.F("มุมกล้อง สูง/ต่ำ (2.5D): {0:0}°  (PC: PageUp / PageDown)", RanCameraPerspective.FlatPitch);
            refreshPitch();
            var pitchDown = CreateButton(parent, Tr.T("ต่ำลง"), new Vector2(-ContentW / 2 + 70, y),
                new Vector2(110, 52), TabOff);
            var pitchUp = CreateButton(parent, Tr.T("สูงขึ้น"), new Vector2(ContentW / 2 - 70, y),
                new Vector2(110, 52), TabOff);
            pitchDown.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                // Each click moves the flat camera pitch by 4 degrees and saves it right away.
                RanCameraPerspective.FlatPitch -= 4f;
                RanCameraPerspective.SavePitch();
                refreshPitch();
            });
            pitchUp.onClick.AddListener(() =>
            {
                RanAudioManager.Instance.PlayButtonClick();
                RanCameraPerspective.FlatPitch += 4f;
                RanCameraPerspective.SavePitch();
                refreshPitch();
            });

            y -= 62f;
            LoadPerspectiveValues();

            // ---- Drag-aim (hold a skill button, then drag to aim) ----
            if (!RanPcSkillBar.UsesPcLayout)
            {
                // This section appears only when the PC skill bar layout is not in use.
                Header(parent, Tr.T("การเล็งสกิล"), y);
                y -= 46f;
                CreateLiveCheckbox(parent, Tr.T("กดค้างที่ปุ่มสกิลแล้วลากเพื่อเล็ง"),
                    RanGameOptions.DragAim, new Vector2(0, y),
                    on => RanGameOptions.DragAim = on);
                y -= 30f;
                CreateLiveCheckbox(parent, Tr.T("ให้เวลาช้าลงระหว่างเล็ง"),
                    RanGameOptions.AimSlowMotion, new Vector2(0, y),
                    on => RanGameOptions.AimSlowMotion = on);
                y -= 34f;
                var dragNote = CreateText(parent, Tr.T(
                    "แตะเบา ๆ = ร่ายทันทีเหมือนเดิม • ลากออกนอกวง = เล็ง (ลูกศร/พัดเรดาร์/วง ตามรูปทรงจริงของสกิล)\n" +
                    "ปล่อยนิ้ว = ร่ายไปทางที่เล็ง • ลากกลับเข้ากลางปุ่ม = ยกเลิก ไม่เสียคูลดาวน์\n" +
                    "บัฟตัวเองกับสกิลวงรอบตัวไม่มีอะไรให้เล็ง จึงเป็นการแตะอย่างเดียว"),
                    11, TextAnchor.UpperCenter, TextDim);
                dragNote.rectTransform.anchoredPosition = new Vector2(0, y - 22f);
                dragNote.rectTransform.sizeDelta = new Vector2(ContentW - 20, 54);
                y -= 66f;
            }

            // Without a selectable control mode, the body is fitted here and the scheme
            // description is never added.
            if (!RanControlMode.Selectable)
            {
                FitScrollBody(body, 340f, y);
                return;
            }

            // ---- description of the control schemes ----
            var descText = CreateText(parent, Tr.T(
                "แบบดั้งเดิม — เหมือนเกมพีซีต้นฉบับ\n" +
                "   คลิกซ้ายที่พื้น = เดินไป · คลิกซ้ายที่ศัตรู = เลือกเป้าแล้ววิ่งเข้าไปตี\n" +
                "   คลิกขวา = ออกสกิลใส่เป้าที่เลือกไว้ (คลิกตรงไหนก็ได้ จะวิ่งเข้าระยะให้เอง)\n" +
                "   ยังไม่ได้เลือกเป้า คลิกขวาจะไม่เกิดอะไร ต้องคลิกซ้ายเลือกเป้าเองก่อน\n" +
                "   กดปุ่มกลาง (ล้อเมาส์) ค้างแล้วลาก = หมุนกล้อง · หมุนล้อ = ซูม\n" +
                "   ไม่ใช้ W A S D เดิน ปุ่มพวกนี้เอาไปผูกกับสกิลได้ที่แท็บปุ่มลัด\n\n" +
                "แบบโมเดิร์น — แบบที่เล่นกันอยู่\n" +
                "   W A S D เดิน · คลิกซ้ายค้างแล้วลาก = หมุนกล้อง · คลิกขวา = ออกสกิล\n\n" +
                "ทั้งสองแบบ คลิกขวาไม่หมุนกล้อง และเดินออกเองเมื่อไหร่ก็หยุดตีทันที"),
                12, TextAnchor.UpperLeft, TextDim);
            // The 230-high description block is centered 125 units below y, and y then drops by
            // 250 so the fit reaches past its bottom.
            descText.rectTransform.sizeDelta = new Vector2(ContentW - 40, 230);
            descText.rectTransform.anchoredPosition = new Vector2(0, y - 10f - 115f);
            y -= 250f;
            FitScrollBody(body, 340f, y);
        }

        /// <summary>
        /// The mode array uses the same order as the one in BuildControlTab, so button i matches
        /// mode i.
        /// </summary>
        private void LoadPerspectiveValues()
        {
            var cur = RanCameraPerspective.Current;
            var modes = new[] { RanCameraPerspective.Mode.Flat, RanCameraPerspective.Mode.Free };
            for (int i = 0; i < perspectiveButtons.Length; i++)
            {
                if (perspectiveButtons[i] != null) Paint(perspectiveButtons[i].GetComponent<Image>(), modes[i] == cur);
            }
            if (perspectiveNote != null) perspectiveNote.text = RanCameraPerspective.Describe(cur);
        }

        /// <summary>
        /// Repaints the two mode buttons. The description is written only while the note is empty,
        /// so a message already in the note, such as the count of cleared shortcuts, is not
        /// replaced.
        /// </summary>
        private void LoadControlModeValues()
        {
            var cur = RanControlMode.Current;
            var modes = new[] { RanControlMode.Mode.Classic, RanControlMode.Mode.Modern };
            for (int i = 0; i < controlModeButtons.Length; i++)
            {
                if (controlModeButtons[i] != null) Paint(controlModeButtons[i].GetComponent<Image>(), modes[i] == cur);
            }
            if (controlModeNote != null && controlModeNote.text.Length == 0)
                controlModeNote.text = RanControlMode.Describe(cur);
        }
        // ------------------------------------------------------------------
        // ประเทศ — ปุ่มเลือกประเทศ ส่งค่าที่เลือกไปยัง RanCountryClient
        // ------------------------------------------------------------------
        private void BuildCountryRow(Transform parent, float y)
        {
            // Builds a current-country line and, when RanCountryClient.All has entries, a centered
            // row of country buttons. With no entries it returns right after the line is created,
            // before subscribing to Changed.
            Header(parent, Tr.T("ประเทศ"), y);
            y -= 30f;
            countryNow = CreateText(parent, string.Empty, 12, TextAnchor.MiddleCenter, TextDim);
            countryNow.rectTransform.anchoredPosition = new Vector2(0, y);
            countryNow.rectTransform.sizeDelta = new Vector2(ContentW - 20, 20);
            y -= 30f;

            var all = RanCountryClient.All;
            if (all.Count == 0) return;
            const float gap = 6f;
            // Buttons are at most 96 wide. For example, three countries with ContentW 580 would
            // fit 182.7 each, so they are capped at 96. The row is 300 wide, and the first button
            // is centered at -102.
            float w = Mathf.Min(96f, (ContentW - 20f - gap * (all.Count - 1)) / Mathf.Max(1, all.Count));
            float x = -(w * all.Count + gap * (all.Count - 1)) / 2f + w / 2f;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                var btn = CreateButton(parent, c.Name, new Vector2(x, y), new Vector2(w, 40), TabOff);
                int cont = c.Continent, id = c.Id;
                btn.onClick.AddListener(() => RanCountryClient.Set(cont, id));
                x += w + gap;
            }
            // Subscribing to RanCountryClient.Changed keeps the current-country line up to date
            // after a button sets a new country.
            RanCountryClient.Changed += RefreshCountryLine;
            RefreshCountryLine();
        }

        private void RefreshCountryLine()
        {
            // A Country_ value of 0 is shown as no country selected.
            if (countryNow == null) return;
            countryNow.text = RanCountryClient.Country_ == 0
                ? Tr.T("ยังไม่ได้เลือกประเทศ")
                : Tr.F("ประเทศปัจจุบัน: {0}", RanCountryClient.NameOf(RanCountryClient.Country_));
        }
        private static void Header(Transform parent, string caption, float y)
        {
            // Section headers are centered, bold and at size 18. They span ContentW - 20 at the
            // given y.
            var t = CreateText(parent, caption, 18, TextAnchor.MiddleCenter, TextOn);
            t.fontStyle = FontStyle.Bold;
            t.rectTransform.anchoredPosition = new Vector2(0, y);
            t.rectTransform.sizeDelta = new Vector2(ContentW - 20, 30);
        }

        private static Slider CreateSlider(Transform parent, Vector2 pos, Vector2 size)
        {
            // Builds the slider's child objects and adds the Slider component last, once the fill
            // and handle rects exist to assign to it.
            var sliderGo = CreateChild(parent, "Slider", pos, size);
            var sliderBg = sliderGo.gameObject.AddComponent<Image>();
            sliderBg.color = Ep1Theme.Deep;
            var sliderOut = sliderGo.gameObject.AddComponent<Outline>();
            sliderOut.effectColor = Ep1Theme.CopperDeep;
            sliderOut.effectDistance = new Vector2(1f, -1f);

            var fillArea = CreateChild(sliderGo, "Fill Area", Vector2.zero, Vector2.zero);
            // The fill is inset 3 units on each side. The handle area is inset 10 units on the
            // left and right, which keeps the handle inside the bar at both ends.
            SetFullStretch(fillArea, 3, 3, 3, 3);

            var fill = CreateChild(fillArea, "Fill", Vector2.zero, Vector2.zero);
            var fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.sizeDelta = Vector2.zero;
            var fillImg = fill.gameObject.AddComponent<Image>();
            fillImg.color = Orange;

            var handleArea = CreateChild(sliderGo, "Handle Slide Area", Vector2.zero, Vector2.zero);
            SetFullStretch(handleArea, 10, 0, 10, 0);

            var handle = CreateChild(handleArea, "Handle", Vector2.zero, new Vector2(22, 0));
            var handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = new Vector2(0.5f, 0);
            handleRect.anchorMax = new Vector2(0.5f, 1);
            handleRect.sizeDelta = new Vector2(22, 6);
            var handleImg = handle.gameObject.AddComponent<Image>();
            handleImg.color = Ep1Theme.Light;
            if (Ep1Theme.HasSliderArt)
            {
                // With slider art, the insets and handle size scale with the slider height. For a
                // 26-high slider, the fill is inset about 18.7 horizontally and 7.8 vertically,
                // and the handle is 39 by 13.
                float sliceW = size.y * 0.72f;
                SetFullStretch(fillArea, sliceW, size.y * 0.30f, sliceW, size.y * 0.30f);
                SetFullStretch(handleArea, sliceW, 0, sliceW, 0);
                handleRect.sizeDelta = new Vector2(size.y * 1.5f, size.y * 0.5f);
                Ep1Theme.SkinSlider(sliderBg, fillImg, handleImg);
            }

            var slider = sliderGo.gameObject.AddComponent<Slider>();
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            slider.targetGraphic = handleImg;
            return slider;
        }

        private static RectTransform CreateChild(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            // New RectTransforms have centered anchors, so pos is measured from the parent's
            // center. Passing false to SetParent keeps the local values exactly as given.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            return rect;
        }

        private static Button CreateButton(Transform parent, string label, Vector2 pos, Vector2 size, Color color)
        {
            // The object name is the label plus "Btn", so buttons with the same caption share a
            // name.
            var rect = CreateChild(parent, label + "Btn", pos, size);
            var img = rect.gameObject.AddComponent<Image>();
            img.color = color;
            // ปุ่มสี TabOn/TabOff ใช้สกิน Ep7 — ล้มหรือสีอื่น → ขอบ Outline เดิม
            bool specTab = color == TabOn || color == TabOff;
            // Only buttons colored TabOn or TabOff are offered the skin. Any other color, or a
            // skin that fails, gets a thin outline instead.
            if (!(specTab && RanHudSkin.SkinButton(img, color == TabOn, 0.55f)))
            {
                var outline = rect.gameObject.AddComponent<Outline>();
                outline.effectColor = Ep1Theme.A(Ep1Theme.CopperDeep, 0.6f);
                outline.effectDistance = new Vector2(1f, -1f);
            }
            var button = rect.gameObject.AddComponent<Button>();
            // label fills the whole button so centered text has center pivot and size.
            var labelText = CreateText(rect, label, 15, TextAnchor.MiddleCenter, TextOn);
            // The label stretches over the whole button, so centered text stays centered at any
            // button size.
            SetFullStretch(labelText.rectTransform, 0, 0, 0, 0);
            return button;
        }

        private static void Paint(Image image, bool on)
        {
            // A missing image is ignored. Otherwise the skinned on or off look is used when it
            // applies, and a plain TabOn or TabOff color when it does not.
            if (image == null) return;
            if (!RanHudSkin.SkinButton(image, on, multiplier: 0.55f))
                image.color = on ? TabOn : TabOff;
        }

        // คำอธิบายหลายบรรทัด — สูงตาม preferredHeight คืนค่า y ใต้กล่อง
        private static float NoteBlock(Transform parent, string text, float topY)
        {
            // The font is raised to the theme's minimum for this parent, if that is larger.
            var note = CreateText(parent, text, 12, TextAnchor.UpperLeft, TextDim);
            note.fontSize = Mathf.Max(note.fontSize, Ep1Theme.MinFont(parent));
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            float w = ContentW - 40f;
            // The width is set first with a small height so preferredHeight is measured at the
            // width the note will actually wrap to. The box is then resized to that height plus 4
            // and centered half its height below topY.
            note.rectTransform.sizeDelta = new Vector2(w, 10f);
            float h = Mathf.Ceil(note.preferredHeight) + 4f;
            note.rectTransform.sizeDelta = new Vector2(w, h);
            note.rectTransform.anchoredPosition = new Vector2(0, topY - h * 0.5f);
            // Returns the y of the note's bottom edge, which callers use to place the next
            // section.
            return topY - h;
        }

        private static Text CreateText(Transform parent, string text, int fontSize, TextAnchor align, Color color)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.text = text;
            t.font = defaultFont;
            // On touch layouts any requested size below 13 is raised to 13.
            t.fontSize = Touch ? Mathf.Max(fontSize, 13) : fontSize;
            t.alignment = align;
            t.color = color;
            // Text does not catch pointer events, so labels placed over buttons and rows never
            // block their clicks.
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        // สวิตช์ติ๊ก (Toggle) กดแล้วบันทึกทันที
        private static void CreateLiveCheckbox(Transform parent, string label, bool value,
                                               Vector2 pos, Action<bool> onChanged,
                                               float width = -1f)
        {
            // An explicit width wins. Otherwise touch rows are ContentW - 20 wide, kept between
            // 520 and 760, and PC rows are a fixed 520.
            float rowW = width > 0f ? width : Touch ? Mathf.Clamp(ContentW - 20f, 520f, 760f) : 520f;
            var box = CreateChild(parent, label + "_Box", pos, new Vector2(rowW, 30));
            var lb = CreateText(box, label, 15, TextAnchor.MiddleLeft, TextOn);
            lb.rectTransform.anchoredPosition = new Vector2(-20, 0);
            lb.rectTransform.sizeDelta = new Vector2(rowW - 80, 26);

            var togglePanel = CreateChild(box, "Toggle", new Vector2(rowW / 2 - 20, 0), new Vector2(26, 26));
            var toggleBg = togglePanel.gameObject.AddComponent<Image>();
            toggleBg.color = BoxBack;
            var toggleOutline = togglePanel.gameObject.AddComponent<Outline>();
            toggleOutline.effectColor = Ep1Theme.CopperDeep;
            toggleOutline.effectDistance = new Vector2(1f, -1f);
            var toggleCheckGo = CreateChild(togglePanel, "Check", Vector2.zero, new Vector2(16, 16)).gameObject;
            var toggleCheck = toggleCheckGo.AddComponent<Image>();
            toggleCheck.color = Gold;

            // The check box background ignores pointer events, and the transparent image added to
            // the row below catches them, so a click anywhere on the row flips the toggle.
            toggleBg.raycastTarget = false;

            // คลิกได้ทั้งแถว — พื้นโปร่งใสรับการคลิกบนกล่อง
            var toggleRaycast = box.gameObject.AddComponent<Image>();
            toggleRaycast.color = new Color(0, 0, 0, 0);

            var toggle = box.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = toggleBg;
            toggle.graphic = toggleCheck;
            // The initial value is set before the listener is added, so building the row does not
            // call onChanged.
            toggle.isOn = value;
            toggle.onValueChanged.AddListener(v => onChanged?.Invoke(v));
        }

        // กล่องเนื้อหาเลื่อนแนวตั้ง (viewport + scrollbar + body) คืน body
        private static RectTransform ScrollBody(Transform parent, float bodyHeight)
        {
            // The body is returned for callers to fill. It is anchored to the top of the viewport
            // and stretched across its width, with its pivot at the top, so a child placed at y =
            // bodyHeight / 2 sits at the body's upper edge.
            var viewport = CreateChild(parent, "Viewport", Vector2.zero, Vector2.zero);
            SetFullStretch(viewport, 0, 0, 0, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            var vImg = viewport.gameObject.AddComponent<Image>();
            vImg.color = new Color(0, 0, 0, 0);
            vImg.raycastTarget = true;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Touch layouts let the content overshoot and spring back, while PC layouts stop
            // scrolling hard at the ends.
            scroll.movementType = Touch ? ScrollRect.MovementType.Elastic : ScrollRect.MovementType.Clamped;
            scroll.elasticity = 0.08f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.12f;
            scroll.scrollSensitivity = 28f;
            scroll.viewport = viewport;

            // The scrollbar is a sibling of the viewport, not a child, so the viewport's mask does
            // not clip it. It hides when the content fits.
            var bar = CreateChild(parent, "Scrollbar", Vector2.zero, Vector2.zero);
            bar.anchorMin = new Vector2(1, 0);
            bar.anchorMax = new Vector2(1, 1);
            bar.pivot = new Vector2(1, 0.5f);
            bar.sizeDelta = new Vector2(Touch ? 12f : 10f, -12f);
            bar.anchoredPosition = new Vector2(-3f, 0);
            var barBg = bar.gameObject.AddComponent<Image>();
            barBg.color = new Color(0f, 0f, 0f, 0.35f);
            var handle = CreateChild(bar, "Handle", Vector2.zero, Vector2.zero);
            SetFullStretch(handle, 0, 0, 0, 0);
            var hImg = handle.gameObject.AddComponent<Image>();
            hImg.color = Ep1Theme.A(Ep1Theme.Accent, 0.9f);
            var scrollBar = bar.gameObject.AddComponent<Scrollbar>();
            scrollBar.direction = Scrollbar.Direction.BottomToTop;
            scrollBar.handleRect = handle;
            scrollBar.targetGraphic = hImg;
            scroll.verticalScrollbar = scrollBar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            var body = CreateChild(viewport, "Body", Vector2.zero, Vector2.zero);
            body.anchorMin = new Vector2(0, 1);
            body.anchorMax = new Vector2(1, 1);
            body.pivot = new Vector2(0.5f, 1);
            body.offsetMin = new Vector2(0, 0);
            body.offsetMax = new Vector2(0, 0);
            body.sizeDelta = new Vector2(0, bodyHeight);
            body.anchoredPosition = Vector2.zero;
            scroll.content = body;

            return body;
        }

        // ขยาย body ให้พอดีเนื้อหา แล้วเลื่อนลูกที่ยึดจุดเดียวขึ้นครึ่งหนึ่งของส่วนที่เพิ่ม
        private static void FitScrollBody(RectTransform body, float topUsed, float lowestY, float pad = 24f)
        {
            // Grows the body only when the content from topUsed down to lowestY, plus pad, needs
            // more than the current height. For example, a body of 760 with topUsed 370, lowestY
            // -450 and pad 24 needs 844, so it grows by 84.
            float needed = topUsed - lowestY + pad;
            float baseH = body.sizeDelta.y;
            float extra = needed - baseH;
            if (extra <= 0)
            {
                body.anchoredPosition = Vector2.zero;
                return;
            }
            body.sizeDelta = new Vector2(0, needed);
            // The body's pivot is at the top, so growing it moves its center down by half the
            // extra height. Children anchored at the center are moved up by that half (42 in the
            // example) to keep their distance from the top.
            float shiftDown = extra * 0.5f;
            for (int i = 0; i < body.childCount; i++)
            {
                var c = body.GetChild(i) as RectTransform;
                if (c == null) continue;
                // Only children with a single anchor height are shifted; children stretched
                // vertically already follow the body's edges.
                if (Mathf.Approximately(c.anchorMin.y, c.anchorMax.y))
                    c.anchoredPosition += new Vector2(0, shiftDown);
            }
            // The body is reset to the top of the viewport whether or not it grew.
            body.anchoredPosition = Vector2.zero;
        }

        private static void SetFullStretch(RectTransform rect, float left, float top, float right, float bottom)
        {
            // The rect stretches over its parent. The four arguments are insets measured inward
            // from the left, top, right and bottom edges.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }
    }
}
