/*
 * Holds two independent MonoBehaviours. RanBatterySaver checks touch, mouse and keyboard every
 * frame. Once the saved number of idle minutes has passed, it lowers Application.targetFrameRate
 * and shows an overlay, built on first use, whose knob must be dragged to the end of a track to
 * restore the earlier rate. Its settings live in PlayerPrefs, and the static Instance lets a
 * settings change reach the live object at once. RanBlurEffect samples its own world position at
 * intervals of just over 0.033 s into a list of at most four keys. It turns each new span into
 * ageing, coloured points by Catmull-Rom subdivision and builds a camera-facing strip mesh from
 * those points in LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace RanUnityClient.World
{
    /// <summary>
    /// "Battery saver" mode. After a chosen number of minutes with no input, the frame rate
    /// is lowered to an idle level and the screen is dimmed behind a slide-to-resume control.
    /// Sliding the knob to the end restores the previous frame rate.
    ///
    /// It is off by default.
    /// </summary>
    public sealed class RanBatterySaver : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the on/off switch; it is stored as an int, where 0 means off and
        /// anything else means on.
        /// </summary>
        public const string EnabledKey = "Ran_BatterySaver_On";
        /// <summary>
        /// PlayerPrefs key for the idle delay in whole minutes; reads and writes are both clamped
        /// to MinMinutes..MaxMinutes.
        /// </summary>
        public const string MinutesKey = "Ran_BatterySaver_Minutes";
        public const int DefaultMinutes = 3;
        public const int MinMinutes = 1;
        public const int MaxMinutes = 30;

        // 10 fps - slow enough that nothing visibly moves, fast enough for the resume
        // tap to register the instant it happens.
        private const int IdleFps = 10;
        /// <summary>
        /// Alpha of the black full-screen panel, so the game stays faintly visible behind the
        /// overlay.
        /// </summary>
        private const float DimAlpha = 0.88f;

        /// <summary>
        /// Frame rate to restore on wake. It is captured in Awake and again in Dim; 60 is used
        /// whenever targetFrameRate is zero or negative.
        /// </summary>
        private int wakeFps = 60;
        /// <summary>
        /// Unscaled seconds since the last input. It counts only while enabled, unthrottled and not
        /// dimmed.
        /// </summary>
        private float idleSeconds;
        private Canvas overlayCanvas;
        private Image dimPanel;
        private RectTransform slideTrack;
        private RectTransform slideKnob;
        private Text slideHint;
        private Text slideTitle;
        /// <summary>
        /// True from the moment a press lands near the knob until the pointer is released.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// Knob centre in the track's local x. It always lies between the left and right limits
        /// that UpdateSlide computes from the two rect widths.
        /// </summary>
        private float knobX;

        /// <summary>
        /// Set by Awake, so the static setters below can push changes to the live object. Ensure
        /// uses it to avoid creating a second one.
        /// </summary>
        public static RanBatterySaver Instance { get; private set; }

        /// <summary>True while the idle overlay is up.</summary>
        public static bool IsDimmed { get; private set; }

        /// <summary>
        /// Missing key reads as 0, so the mode stays off until someone turns it on.
        /// </summary>
        public static bool SettingEnabled
        {
            get { return PlayerPrefs.GetInt(EnabledKey, 0) != 0; }
            set
            {
                PlayerPrefs.SetInt(EnabledKey, value ? 1 : 0);
                // Writes to disk at once rather than waiting for the application to quit.
                PlayerPrefs.Save();
                // Lets a live saver react right away: turning the mode off lifts the overlay, and
                // any change restarts the idle countdown.
                if (Instance != null) Instance.ApplySetting();
            }
        }

        public static int SettingMinutes
        {
            // Clamped on read as well, so an out-of-range stored value still behaves: 0 reads as 1
            // minute and 45 reads as 30.
            get { return Mathf.Clamp(PlayerPrefs.GetInt(MinutesKey, DefaultMinutes), MinMinutes, MaxMinutes); }
            set
            {
                PlayerPrefs.SetInt(MinutesKey, Mathf.Clamp(value, MinMinutes, MaxMinutes));
                PlayerPrefs.Save();
                if (Instance != null) Instance.ApplySetting();
            }
        }

        /// <summary>
        /// Creates the saver on demand. Calling it more than once is harmless because the first
        /// call sets Instance.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null) return;
            var go = new GameObject("RanBatterySaver");
            // Keeps the saver and its overlay child alive across scene loads, so idle tracking
            // does not restart with each scene.
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<RanBatterySaver>();
        }

        void Awake()
        {
            Instance = this;
            // Unity reports -1 when no target rate is set; that case is stored as 60.
            wakeFps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
        }

        private void ApplySetting()
        {
            // Turning the mode off while the overlay is up restores the frame rate instead of
            // leaving the player stuck dimmed.
            if (!SettingEnabled && IsDimmed) Wake();
            // Any settings change starts a fresh countdown. For example, lowering the delay from
            // 10 to 1 minute after 5 idle minutes does not dim at once.
            idleSeconds = 0f;
        }

        /// <summary>
        /// Runs the checks in a fixed order: disabled, then throttled, then dimmed, then idle
        /// counting. While dimmed, only the slider runs and idle time is not counted.
        /// </summary>
        void Update()
        {
            if (!SettingEnabled)
            {
                // Catches the setting being turned off directly in PlayerPrefs, bypassing the
                // property setter.
                if (IsDimmed) Wake();
                return;
            }
            // While the unfocused throttle is active, don't count idle time and never
            // surface the resume overlay over a window the player has tabbed away from.
            if (RanUnfocusedThrottle.IsThrottled)
            {
                // Idle time restarts from zero, so returning to the window never triggers an
                // immediate dim.
                idleSeconds = 0f;
                return;
            }
            if (IsDimmed)
            {
                // Only the slider can wake the saver; ordinary taps or key presses leave it
                // dimmed.
                UpdateSlide();
                return;
            }
            // Time.unscaledDeltaTime keeps the countdown running even when Time.timeScale is 0.
            if (HadInput()) idleSeconds = 0f;
            else idleSeconds += Time.unscaledDeltaTime;
            // The threshold is minutes times 60. The default of 3 minutes dims after 180 idle
            // seconds.
            if (idleSeconds >= SettingMinutes * 60f) Dim();
        }

        /// <summary>
        /// Counts a held touch, any held mouse button, mouse movement or scroll, or any held key as
        /// activity. Polling state each frame means an idle but held button keeps resetting the
        /// timer.
        /// </summary>
        private static bool HadInput()
        {
            var ts = Touchscreen.current;
            if (ts != null && ts.primaryTouch.press.isPressed) return true;
            var mouse = Mouse.current;
            if (mouse != null)
            {
                if (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed)
                    return true;
                // A squared length above 0.01 means the pointer moved more than 0.1 on that axis
                // pair this frame. This filters out a zero reading.
                if (mouse.delta.ReadValue().sqrMagnitude > 0.01f) return true;
                if (mouse.scroll.ReadValue().sqrMagnitude > 0.01f) return true;
            }
            var kb = Keyboard.current;
            if (kb != null && kb.anyKey.isPressed) return true;
            return false;
        }

        /// <summary>
        /// Touch wins over the mouse, and only the left mouse button counts as a drag. Returns
        /// false with a zero position when nothing is pressed.
        /// </summary>
        private static bool ReadPointer(out Vector2 position)
        {
            var ts = Touchscreen.current;
            if (ts != null && ts.primaryTouch.press.isPressed)
            {
                position = ts.primaryTouch.position.ReadValue();
                return true;
            }
            var mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.isPressed)
            {
                position = mouse.position.ReadValue();
                return true;
            }
            position = default(Vector2);
            return false;
        }

        // ── Dim ──────────────────────────────────────────────────────────────────────────

        private void Dim()
        {
            // Sets the flag first so Update switches to slider handling from the next frame on.
            IsDimmed = true;
            // Captures the current rate just before lowering it, so a rate changed since Awake is
            // the one restored.
            wakeFps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            Application.targetFrameRate = IdleFps;
            // Builds the canvas only on the first dim; later dims reuse it.
            BuildOverlay();
            // The texts are set again on every dim, not only when the overlay is built.
            if (slideHint != null) slideHint.text = Tr.T("เลื่อนเพื่อเล่นต่อ →");
            if (slideTitle != null) slideTitle.text = Tr.T("โหมดประหยัดแบต");
            if (overlayCanvas != null) overlayCanvas.gameObject.SetActive(true);
            // Runs after the overlay exists, because the knob limits come from the track and knob
            // rect widths.
            ResetKnob();
        }

        /// <summary>
        /// Hides the overlay rather than destroying it, so the next Dim only re-activates it.
        /// </summary>
        private void Wake()
        {
            IsDimmed = false;
            idleSeconds = 0f;
            Application.targetFrameRate = wakeFps;
            if (overlayCanvas != null) overlayCanvas.gameObject.SetActive(false);
        }

        private void UpdateSlide()
        {
            // Before the overlay is built there is nothing to drag.
            if (slideTrack == null || slideKnob == null) return;
            float halfTrack = slideTrack.rect.width * 0.5f;
            float halfKnob = slideKnob.rect.width * 0.5f;
            // Limits keep the knob fully inside the track. A 520-wide track and 66-wide knob give
            // halves of 260 and 33, so the knob moves from -227 to 227.
            float kMin = -halfTrack + halfKnob;
            float kMax = halfTrack - halfKnob;

            Vector2 pointer;
            if (ReadPointer(out pointer))
            {
                Vector2 local;
                // The null camera suits the ScreenSpaceOverlay canvas built in BuildOverlay. A
                // pointer that cannot be mapped leaves the knob where it is.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(slideTrack, pointer, null, out local))
                {
                    // A drag starts only if the press lands within one knob width of the knob
                    // centre, which is 66 units for a 66-wide knob. Presses elsewhere on the
                    // screen do nothing.
                    if (!dragging && Mathf.Abs(local.x - knobX) <= halfKnob * 2f) dragging = true;
                    // Once grabbed, the knob follows the pointer even if the pointer slides off
                    // it, within the track limits.
                    if (dragging) knobX = Mathf.Clamp(local.x, kMin, kMax);
                }
            }
            else if (dragging)
            {
                dragging = false;
                // Releasing within 6 units of the right end wakes, for example at 221 or more when
                // the limit is 227. The early return skips repositioning a knob that Wake has just
                // hidden.
                if (knobX >= kMax - 6f) { Wake(); return; }
                // Any other release snaps the knob back to the left end.
                knobX = kMin;
            }
            slideKnob.anchoredPosition = new Vector2(knobX, 0f);
            if (slideHint != null)
            {
                // Fades the hint as the knob advances: alpha is 0.75 at the left end, 0.45 halfway
                // and 0.15 at the right end.
                float t = Mathf.InverseLerp(kMin, kMax, knobX);
                slideHint.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.75f, 0.15f, t));
            }
        }

        private void ResetKnob()
        {
            if (slideTrack == null || slideKnob == null) return;
            // Same left limit as kMin in UpdateSlide.
            knobX = -slideTrack.rect.width * 0.5f + slideKnob.rect.width * 0.5f;
            slideKnob.anchoredPosition = new Vector2(knobX, 0f);
            dragging = false;
        }

        // ── Overlay ──────────────────────────────────────────────────────────────────────

        private void BuildOverlay()
        {
            // Returns early after the first build; the fields below are assigned only here.
            if (overlayCanvas != null) return;
            var cgo = new GameObject("BatterySaverOverlay",
                typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            cgo.transform.SetParent(transform, false);
            overlayCanvas = cgo.GetComponent<Canvas>();
            overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order, so this canvas draws above overlay canvases with lower orders.
            overlayCanvas.sortingOrder = 32000;

            // Full-screen dim panel - also swallows touches so nothing behind it reacts.
            var panelGo = new GameObject("Dim", typeof(RectTransform), typeof(Image));
            panelGo.transform.SetParent(cgo.transform, false);
            var panelRT = panelGo.GetComponent<RectTransform>();
            panelRT.anchorMin = Vector2.zero;
            panelRT.anchorMax = Vector2.one;
            panelRT.offsetMin = panelRT.offsetMax = Vector2.zero;
            dimPanel = panelGo.GetComponent<Image>();
            dimPanel.color = new Color(0f, 0f, 0f, DimAlpha);
            dimPanel.raycastTarget = true;

            // The track takes 62% of the screen width up to 520. A 1920-wide screen gets 520, and
            // a 600-wide screen gets 372.
            float trackW = Mathf.Min(Screen.width * 0.62f, 520f);

            var trackGo = new GameObject("SlideTrack", typeof(RectTransform), typeof(Image));
            trackGo.transform.SetParent(cgo.transform, false);
            slideTrack = trackGo.GetComponent<RectTransform>();
            // Centred anchors make rect.width equal the sizeDelta width, which the knob limits
            // rely on.
            slideTrack.anchorMin = slideTrack.anchorMax = new Vector2(0.5f, 0.5f);
            slideTrack.sizeDelta = new Vector2(trackW, 74f);
            slideTrack.anchoredPosition = Vector2.zero;
            trackGo.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.10f);

            // The hint fills the whole track and sits under the knob, which is added after it and
            // so draws on top.
            slideHint = MakeText(slideTrack, Tr.T("เลื่อนเพื่อเล่นต่อ →"), 22);
            slideHint.color = new Color(1f, 1f, 1f, 0.75f);

            var knobGo = new GameObject("SlideKnob", typeof(RectTransform), typeof(Image));
            // The knob is a child of the track, so its anchoredPosition x is the same local x that
            // UpdateSlide computes.
            knobGo.transform.SetParent(slideTrack, false);
            slideKnob = knobGo.GetComponent<RectTransform>();
            slideKnob.anchorMin = slideKnob.anchorMax = new Vector2(0.5f, 0.5f);
            slideKnob.sizeDelta = new Vector2(66f, 66f);
            knobGo.GetComponent<Image>().color = new Color(1f, 0.84f, 0.36f, 0.95f);
            var knobLabel = MakeText(slideKnob, "▶", 26);
            knobLabel.color = new Color(0.10f, 0.10f, 0.10f, 0.9f);

            slideTitle = MakeText(cgo.transform as RectTransform, Tr.T("โหมดประหยัดแบต"), 20);
            slideTitle.rectTransform.anchorMin = slideTitle.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // Places the title 70 units above the track centre, clear of the 74-high track.
            slideTitle.rectTransform.anchoredPosition = new Vector2(0f, 70f);
            slideTitle.rectTransform.sizeDelta = new Vector2(600f, 40f);
            slideTitle.color = new Color(1f, 1f, 1f, 0.55f);
        }

        /// <summary>
        /// Creates a centred label stretched over its parent, using Unity's built-in legacy font.
        /// </summary>
        private static Text MakeText(RectTransform parent, string body, int size)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var t = go.GetComponent<Text>();
            t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.text = body;
            // Labels ignore raycasts, so presses reach the dim panel and the slider logic.
            t.raycastTarget = false;
            return t;
        }
    }

    /// <summary>
    /// Ribbon trail drawn behind an effect node.
    ///
    /// The streak is a list of positions the node has stood on, spread into a
    /// Catmull-Rom ribbon and stretched along its own heading. A distance
    /// check keeps it from sampling while the node holds still, so the list
    /// does not fill with one spot and close itself off into a point.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class RanBlurEffect : MonoBehaviour
    {
        /// <summary>
        /// Value of the absolute flag bit in Flag.
        /// </summary>
        public const uint UseAbsolute = 1u;
        /// <summary>
        /// Value of the loop-reset flag bit in Flag.
        /// </summary>
        public const uint UseLoopReset = 8u;

        [Tooltip("m_dwFlag - USEABSOLUTE 0x1, NOUSE_BEZIER 0x2, USE_LOOP_RESET 0x8, USEREFRACT 0x10.")]
        public uint Flag = UseAbsolute;

        [Tooltip("m_fLife - how long ONE point of the streak lives, and the span every delta is over.")]
        public float Life = 0.5f;

        [Tooltip("m_fLengthStart / m_fLengthEnd - the ribbon's half-width, walked over m_fLife.")]
        public float LengthStart;
        [Tooltip("m_fLengthStart / m_fLengthEnd - the ribbon's half-width, walked over m_fLife.")]
        public float LengthEnd = 1f;

        [Tooltip("m_fAlphaStart / m_fAlphaEnd - carried in the colour's alpha channel.")]
        public float AlphaStart = 1f;
        [Tooltip("m_fAlphaStart / m_fAlphaEnd - carried in the colour's alpha channel.")]
        public float AlphaEnd;

        public Color ColorStart = Color.white;
        public Color ColorEnd = Color.white;

        [Tooltip("EFF_PROPERTY m_fGBeginTime / m_fGLifeTime - the node's own window in the group.")]
        public float BeginTime;
        [Tooltip("EFF_PROPERTY m_fGBeginTime / m_fGLifeTime - the node's own window in the group.")]
        public float GroupLifeTime = 1f;

        /// <summary>
        /// A new sample is taken only when accumulated time exceeds this. At 60 fps two frames,
        /// about 0.0334 s, trigger a step.
        /// </summary>
        private const float Tick = 0.033f;
        /// <summary>
        /// Per-axis tolerance in world units. A move of 0.1 or less on every axis counts as
        /// standing still.
        /// </summary>
        private const float SameKey = 0.1f;

        /// <summary>
        /// Total time since enable, compared against BeginTime and GroupLifeTime.
        /// </summary>
        private float age;
        private float tick30;
        /// <summary>
        /// Group fade factor from LateUpdate that multiplies every vertex alpha.
        /// </summary>
        private float alpha = 1f;

        private float length;
        /// <summary>
        /// Per-second rate of change over Life. With LengthStart 0, LengthEnd 1 and Life 0.5, it is
        /// 2 per second.
        /// </summary>
        private float lengthDelta;
        private Color colour;
        private Color colourDelta;

        /// <summary>
        /// Sampled positions with the newest at index 0, at most four long.
        /// </summary>
        private readonly List<Vector3> keys = new List<Vector3>();
        /// <summary>
        /// Ribbon points ordered from oldest to newest. Expired ones are removed from the front.
        /// </summary>
        private readonly List<HermitePoint> points = new List<HermitePoint>();
        /// <summary>
        /// Corners of the quad between the two newest keys, in world space, in the order new+,
        /// new-, previous+, previous-.
        /// </summary>
        private Vector3[] baseBlur = new Vector3[4];
        private bool baseBlurOn;

        private Mesh mesh;
        private MeshRenderer view;
        private Camera eye;

        // Reused every frame to avoid allocating.
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<Color> colours = new List<Color>();
        private readonly List<int> indices = new List<int>();
        /// <summary>
        /// Starts at -1 so the first Draw always builds triangles.
        /// </summary>
        private int lastVertexCount = -1;
        private bool lastBaseBlurOn;

        /// <summary>
        /// Precomputes per-second deltas and resets all state, so re-enabling starts an empty
        /// trail. The renderer stays off until Draw has geometry to show.
        /// </summary>
        void OnEnable()
        {
            // Guards the divisions below against a zero or negative Life.
            float life = Mathf.Max(0.0001f, Life);
            length = LengthStart;
            lengthDelta = (LengthEnd - LengthStart) / life;
            colour = ColorStart;
            colour.a = AlphaStart;
            colourDelta = new Color(
                (ColorEnd.r - ColorStart.r) / life,
                (ColorEnd.g - ColorStart.g) / life,
                (ColorEnd.b - ColorStart.b) / life,
                (AlphaEnd - AlphaStart) / life);
            age = 0f;
            tick30 = 0f;
            alpha = 1f;
            baseBlurOn = false;
            keys.Clear();
            points.Clear();
            view = GetComponent<MeshRenderer>();
            // The mesh is created once and reused across enable cycles.
            if (mesh == null)
            {
                mesh = new Mesh {name = "RanBlur"};
                mesh.MarkDynamic();
                GetComponent<MeshFilter>().sharedMesh = mesh;
            }
            mesh.Clear();
            view.enabled = false;
        }

        void OnDisable()
        {
            if (mesh != null) mesh.Clear();
        }

        /// <summary>
        /// Before BeginTime nothing is sampled or drawn. Sampling happens at most once per frame,
        /// on the frame the tick threshold is crossed.
        /// </summary>
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            tick30 += dt;
            if (age < BeginTime) return;

            // Progress through the node's window, clamped to 0..1. A GroupLifeTime of zero or less
            // keeps it at 0.
            float slice = GroupLifeTime > 0f ? Mathf.Clamp01((age - BeginTime) / GroupLifeTime) : 0f;
            // Full alpha for the first 80% of the window, then a linear fade. For example, 0.9
            // gives 0.5 and 1.0 gives 0.
            alpha = 1f - (slice < 0.8f ? 0f : (slice - 0.8f) * 5f);

            if (tick30 <= Tick)
            {
                Draw();
                return;
            }
            // Passes the whole accumulated interval, not just the last frame, so points age by
            // real elapsed time.
            Step(tick30, dt);
            tick30 = 0f;
            Draw();
        }

        private void Step(float elapsed30, float frameTime)
        {
            // Not resetting tick30 on this early return is handled by the caller, which zeroes it
            // after Step either way.
            Vector3 now = transform.position;

            // The node did not move: do not take a sample and do not decay one away.
            if (keys.Count > 0 && Approximately(keys[0], now)) return;
            // Cleared here and set again by CreateHermite once at least two keys exist.
            baseBlurOn = false;

            // The ribbon reads keys[0..3] to shape its two ends and keys[1..2] for the
            // heart of it, so four positions is the whole of it.
            while (keys.Count >= 4) keys.RemoveAt(keys.Count - 1);

            // Keys are trimmed to three before the new one is added. Points age before new ones
            // are added, so fresh points start at full Life.
            AgePoints(elapsed30);
            keys.Insert(0, now);

            // The longer the last frame took, the fewer points each curve gets; at -8
            // nothing is added between the keys.
            int sub = frameTime > 0.0716f ? -8
                : frameTime > 0.0597f ? -7
                : frameTime > 0.0496f ? -6
                : frameTime > 0.0414f ? -5
                : frameTime > 0.0345f ? -4
                : frameTime > 0.0288f ? -3
                : frameTime > 0.024f ? -2
                : frameTime > 0.02f ? -1
                : 0;
            // Example: a 0.05 s frame is above 0.0496, so sub is -6; a 0.016 s frame leaves sub at
            // 0.
            CreateHermite(sub);
        }

        /// <summary>
        /// Points are stored as structs, so each is copied, changed and written back. Expiry runs
        /// from the front only, which works because older points sit at lower indices and carry
        /// less remaining Life.
        /// </summary>
        private void AgePoints(float elapsed)
        {
            for (int i = 0; i < points.Count; i++)
            {
                HermitePoint p = points[i];
                p.Life -= elapsed;
                points[i] = p;
            }
            while (points.Count > 0 && points[0].Life <= 0f) points.RemoveAt(0);

            // Length and colour drift by their per-second deltas times the elapsed time. For
            // example, a rate of 2 over 0.034 s adds 0.068.
            float lengthStep = lengthDelta * elapsed;
            Color colourStep = colourDelta * elapsed;
            for (int i = 0; i < points.Count; i++)
            {
                HermitePoint p = points[i];
                p.Length += lengthStep;
                p.Color += colourStep;
                points[i] = p;
            }
        }

        /// <summary>
        /// With one key nothing is added. With two or three keys only keys[1] is appended. With
        /// four keys the span from keys[2] to keys[1] is filled with curve points and then keys[1]
        /// is appended.
        /// </summary>
        private void CreateHermite(int sub)
        {
            int n = keys.Count;
            if (n == 4)
            {
                baseBlurOn = true;
                BuildBaseBlur();
                // The rates run downward, and the curve gives keys[2] at 1 and keys[1] at 0.
                // Points are therefore added from older to newer, keeping the list ordered.
                foreach (float rate in Subdivision(SeparateNumOfLine(sub)))
                    Insert(CatmullRom(keys[0], keys[1], keys[2], keys[3], rate));
                Insert(keys[1]);
                return;
            }
            if (n == 2 || n == 3)
            {
                baseBlurOn = true;
                BuildBaseBlur();
                Insert(keys[1]);
            }
        }

        private void BuildBaseBlur()
        {
            // Offsets both newest keys sideways by the current length, across the direction of
            // travel and the camera's view.
            Vector3 s = LookatCross(keys[1], keys[0]) * length;
            baseBlur[0] = keys[0] + s;
            baseBlur[1] = keys[0] - s;
            baseBlur[2] = keys[1] + s;
            baseBlur[3] = keys[1] - s;
        }

        /// <summary>
        /// Each point records the sideways direction from the previous point to itself. The first
        /// point in an empty list gets zero, so it has no width.
        /// </summary>
        private void Insert(Vector3 at)
        {
            HermitePoint p = new HermitePoint
            {
                BasePos = at,
                Length = length,
                Color = colour,
                Life = Life,
                LookatCross = points.Count == 0 ? Vector3.zero : LookatCross(points[points.Count - 1].BasePos, at),
            };
            points.Add(p);
        }

        private Vector3 LookatCross(Vector3 from, Vector3 to)
        {
            // Camera.main is looked up only while no camera is cached. Vector3.forward is used
            // when there is none.
            if (eye == null) eye = Camera.main;
            Vector3 toEye = eye != null ? eye.transform.forward : Vector3.forward;
            Vector3 cross = Vector3.Cross(to - from, toEye);
            // Near-parallel or zero-length vectors return zero instead of normalising a vector
            // that is nearly zero.
            if (cross.sqrMagnitude <= 0.00000001f) return Vector3.zero;
            return cross.normalized;
        }

        private static bool Approximately(Vector3 a, Vector3 b)
        {
            return Mathf.Abs(a.x - b.x) <= SameKey && Mathf.Abs(a.y - b.y) <= SameKey && Mathf.Abs(a.z - b.z) <= SameKey;
        }

        /// <summary>
        /// Uniform Catmull-Rom between p1 and p2: s = 0 returns p1 and s = 1 returns p2. p0 and p3
        /// only shape the tangents.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float s)
        {
            float ss = s * s;
            float sss = ss * s;
            Vector3 p;
            p.x = 0.5f * (2f * p1.x + (-p0.x + p2.x) * s + (2f * p0.x - 5f * p1.x + 4f * p2.x - p3.x) * ss + (-p0.x + 3f * p1.x - 3f * p2.x + p3.x) * sss);
            p.y = 0.5f * (2f * p1.y + (-p0.y + p2.y) * s + (2f * p0.y - 5f * p1.y + 4f * p2.y - p3.y) * ss + (-p0.y + 3f * p1.y - 3f * p2.y + p3.y) * sss);
            p.z = 0.5f * (2f * p1.z + (-p0.z + p2.z) * s + (2f * p0.z - 5f * p1.z + 4f * p2.z - p3.z) * ss + (-p0.z + 3f * p1.z - 3f * p2.z + p3.z) * sss);
            return p;
        }

        /// <summary>
        /// Compares the heading of the two newer-spaced pairs of keys. Straighter motion, with a
        /// dot product near 1, needs fewer interior points.
        /// </summary>
        private int SeparateNumOfLine(int sub)
        {
            if (keys.Count < 4) return 0;
            Vector3 a = (keys[0] - keys[2]).normalized;
            Vector3 b = (keys[1] - keys[3]).normalized;
            float dot = Vector3.Dot(a, b);
            // Example: a dot product of 0.9 gives 2 points at rates 0.66 and 0.33. A turn of 90
            // degrees or more, with a dot product of 0 or less, gives 15.
            int count = dot > 0.97f ? 0
                : dot > 0.93f ? 1
                : dot > 0.89f ? 2
                : dot > 0.83f ? 3
                : dot > 0.75f ? 4
                : dot > 0.55f ? 5
                : dot > 0.3f ? 6
                : dot > 0f ? 7
                : 15;

            if (sub == -8) return 0;
            if (sub < 0)
            {
                // Slow frames cap the sharp-turn case at 8 before subtracting. With sub -3, a 15
                // becomes 8 and then 5.
                if (count == 15) count = 8;
                count = Mathf.Max(0, count + sub);
            }
            return count;
        }

        /// <summary>
        /// Interior curve parameters for 0 to 7 points, each spread evenly and ordered from 1
        /// toward 0.
        /// </summary>
        private static readonly float[][] Rates =
        {
            new float[0],
            new[] {0.5f},
            new[] {0.66f, 0.33f},
            new[] {0.75f, 0.5f, 0.25f},
            new[] {0.8f, 0.6f, 0.4f, 0.2f},
            new[] {0.83f, 0.66f, 0.5f, 0.33f, 0.17f},
            new[] {0.858f, 0.715f, 0.572f, 0.429f, 0.286f, 0.143f},
            new[] {0.875f, 0.75f, 0.625f, 0.5f, 0.375f, 0.25f, 0.125f},
        };

        /// <summary>
        /// Counts of 8 or more get 15 even steps of 1/16, from 0.9375 down to 0.0625.
        /// </summary>
        private static float[] Subdivision(int n)
        {
            if (n < Rates.Length) return Rates[n];
            float[] all = new float[15];
            float coef = 1f;
            for (int i = 0; i < 15; i++)
            {
                coef -= 1f / 16f;
                all[i] = coef;
            }
            return all;
        }

        /// <summary>
        /// Rebuilds vertices, UVs and colours every frame from the current points. The triangle
        /// list is rebuilt only when the shape changes.
        /// </summary>
        private void Draw()
        {
            if (mesh == null) return;
            vertices.Clear();
            uvs.Clear();
            colours.Clear();
            indices.Clear();

            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            int count = points.Count;
            // With the base quad the strip spans count+1 rows, so the UV step is 1/(count+1).
            float coef = baseBlurOn ? 1f / (count + 1) : (count > 0 ? 1f / count : 0f);
            int row = 0;

            if (baseBlurOn)
            {
                // The newest edge of the base quad is fully transparent and its older edge uses
                // the faded colour, so the head fades in.
                Color dim = colour;
                dim.a = 0f;
                Color whole = colour;
                whole.a = colour.a * alpha;
                vertices.Add(toLocal.MultiplyPoint3x4(baseBlur[0])); uvs.Add(new Vector2(0f, 0f)); colours.Add(dim);
                vertices.Add(toLocal.MultiplyPoint3x4(baseBlur[1])); uvs.Add(new Vector2(1f, 0f)); colours.Add(dim);
                vertices.Add(toLocal.MultiplyPoint3x4(baseBlur[2])); uvs.Add(new Vector2(0f, coef)); colours.Add(whole);
                vertices.Add(toLocal.MultiplyPoint3x4(baseBlur[3])); uvs.Add(new Vector2(1f, coef)); colours.Add(whole);
                row = 1;
            }

            for (int i = 0; i < count; i++)
            {
                HermitePoint p = points[i];
                Vector3 s = p.LookatCross * p.Length;
                Color c = p.Color;
                c.a = p.Color.a * alpha;
                // Example with the base quad and 3 points: the step is 0.25, the base rows are at
                // 0 and 0.25, and the points get v = 0.75, 0.5 and 0.25.
                float v = (count - row + 1) * coef;
                row++;
                // Vertices are stored in local space, so the mesh follows the node's transform
                // without double-applying it.
                vertices.Add(toLocal.MultiplyPoint3x4(p.BasePos + s)); uvs.Add(new Vector2(0f, v)); colours.Add(c);
                vertices.Add(toLocal.MultiplyPoint3x4(p.BasePos - s)); uvs.Add(new Vector2(1f, v)); colours.Add(c);
            }

            bool shapeChanged = vertices.Count != lastVertexCount || baseBlurOn != lastBaseBlurOn;
            if (shapeChanged)
            {
                indices.Clear();
                // The base quad and the point rows form two separate strips, so no triangle joins
                // the head to the oldest point.
                AddStrip(0, baseBlurOn ? 4 : 0);
                AddStrip(baseBlurOn ? 4 : 0, vertices.Count);
                lastVertexCount = vertices.Count;
                lastBaseBlurOn = baseBlurOn;
            }

            // A single row of two vertices gives no triangles, so the mesh is cleared and hidden.
            // Resetting lastVertexCount to -1 forces a rebuild next time.
            if (vertices.Count == 0 || (shapeChanged && indices.Count == 0))
            {
                mesh.Clear();
                lastVertexCount = -1;
                if (view != null) view.enabled = false;
                return;
            }

            // The old triangle list may point past the new vertex count, so it is dropped before
            // the new vertices are set.
            if (shapeChanged) mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colours);
            if (shapeChanged) mesh.SetTriangles(indices, 0);

            Vector3 lo = vertices[0];
            Vector3 hi = vertices[0];
            for (int i = 1; i < vertices.Count; i++)
            {
                lo = Vector3.Min(lo, vertices[i]);
                hi = Vector3.Max(hi, vertices[i]);
            }
            // Bounds are recomputed from the local vertices every frame, because the points move
            // without the triangles changing.
            mesh.bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
            if (view != null && !view.enabled) view.enabled = true;
        }

        /// <summary>
        /// Each pair of rows becomes a quad of two triangles. For vertices 0 to 5 it emits (0,1,2),
        /// (2,1,3), (2,3,4) and (4,3,5), and stops once fewer than two full rows remain.
        /// </summary>
        private void AddStrip(int from, int to)
        {
            for (int i = from; i + 3 < to; i += 2)
            {
                indices.Add(i);
                indices.Add(i + 1);
                indices.Add(i + 2);
                indices.Add(i + 2);
                indices.Add(i + 1);
                indices.Add(i + 3);
            }
        }

        private struct HermitePoint
        {
            public Vector3 BasePos;
            /// <summary>
            /// Unit sideways direction for this point, scaled by Length in Draw. It is zero for the
            /// first point in the list.
            /// </summary>
            public Vector3 LookatCross;
            public float Length;
            public Color Color;
            /// <summary>
            /// Seconds left before this point is removed from the front of the list.
            /// </summary>
            public float Life;
        }
    }
}
