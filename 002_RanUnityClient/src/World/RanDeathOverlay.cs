/*
 * Shows a full-screen revive countdown: a faint dark tint plus a centred panel holding a message,
 * a shrinking gauge and a seconds counter. Show builds one persistent overlay on first use, resets
 * the countdown and activates the canvas. Update then ticks the time left down each frame while
 * the canvas is active, and Refresh redraws the texts and the gauge. The countdown stops at zero
 * but stays on screen until Hide is called.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// The countdown the client itself draws when the local character dies.
    /// </summary>
    public sealed class RanDeathOverlay : MonoBehaviour
    {
        /// <summary>
        /// Format string with one placeholder, filled in Refresh through Tr.F with a whole-second
        /// count.
        /// </summary>
        private const string ReviveMessage = "จะคืนชีพในอีก {0} วินาที";

        /// <summary>
        /// The single overlay used by the static Show and Hide; it stays null until the first Show.
        /// </summary>
        private static RanDeathOverlay instance;
        private Canvas canvas;
        private Text seconds;
        private Text message;      // "จะคืนชีพในอีก {0} วินาที"
        private RectTransform gauge;
        private float gaugeFullWidth;
        /// <summary>
        /// int.MinValue never equals a real count, so the next Refresh always rewrites both texts.
        /// </summary>
        private int lastShownSecond = int.MinValue;
        /// <summary>
        /// Seconds left; together with total it sets the gauge width.
        /// </summary>
        private float remaining;
        private float total;

        public static void Show(int reviveSeconds)
        {
            EnsureInstance();
            // Plays this sound effect through the audio manager only when RanClipSound.Available
            // is false.
            if (!RanClipSound.Available) RanUnityClient.Assets.RanAudioManager.Instance.PlaySFX(139);
            // A zero or negative length becomes one second, so Show(0) runs a one-second countdown
            // and the gauge ratio never divides by zero.
            instance.total = reviveSeconds > 0 ? reviveSeconds : 1;
            instance.remaining = instance.total;
            instance.lastShownSecond = int.MinValue;          // force the first refresh
            instance.canvas.gameObject.SetActive(true);
            instance.Refresh();
        }

        public static void Hide()
        {
            // Does nothing before the first Show has built the overlay. Once hidden, the time left
            // no longer ticks because Update skips an inactive canvas.
            if (instance != null) instance.canvas.gameObject.SetActive(false);
        }

        private static void EnsureInstance()
        {
            // The overlay is built lazily, and only once.
            if (instance != null) return;
            var go = new GameObject("RanDeathOverlay");
            // Keeps the overlay alive across scene loads, so the same instance is reused.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RanDeathOverlay>();
            // Build must run before Show touches canvas, seconds, message or gauge.
            instance.Build();
        }

        private void Build()
        {
            var go = new GameObject("DeathCanvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space canvases with lower
            // orders.
            canvas.sortingOrder = 4000;
            var scaler = go.GetComponent<CanvasScaler>();
            // Scales against 1920x1080, weighting width and height equally, so the sizes below are
            // in that reference space.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Darkens the screen.
            var tint = new GameObject("Tint", typeof(RectTransform), typeof(Image));
            tint.transform.SetParent(go.transform, false);
            var tintRect = (RectTransform)tint.transform;
            tintRect.anchorMin = Vector2.zero; tintRect.anchorMax = Vector2.one;
            tintRect.offsetMin = Vector2.zero; tintRect.offsetMax = Vector2.zero;
            var tintImg = tint.GetComponent<Image>();
            // A 16 percent black tint that does not take raycasts.
            tintImg.color = new Color(0f, 0f, 0f, 0.16f); tintImg.raycastTarget = false;

            // The panel.
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(go.transform, false);
            var panelRect = (RectTransform)panel.transform;
            panelRect.anchorMin = new Vector2(0.5f, 0.5f); panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // The panel sits 150 reference units above the screen centre.
            panelRect.anchoredPosition = new Vector2(0, 150);
            panelRect.sizeDelta = new Vector2(520, 76);
            RanGlass.Panel(panel, 14f, RanGlass.Pill, canvas);

            message = CreateText(panelRect, "Message", 24, TextAnchor.MiddleCenter);
            message.color = RanGlass.Ink;
            SetRect(message.rectTransform, new Vector2(0, 12), new Vector2(488, 34));

            // The gauge on its track.
            var track = new GameObject("GaugeTrack", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(panelRect, false);
            var trackRect = (RectTransform)track.transform;
            // The track is centred 25 units left of the panel centre, so its right end is at x 190
            // and leaves room for the seconds text.
            SetRect(trackRect, new Vector2(-25, -20), new Vector2(430, 4));
            var trackImg = track.GetComponent<Image>();
            trackImg.color = RanGlass.Track; trackImg.raycastTarget = false;

            var gaugeObj = new GameObject("Gauge", typeof(RectTransform), typeof(Image));
            gaugeObj.transform.SetParent(trackRect, false);
            gauge = (RectTransform)gaugeObj.transform;
            // Anchored to the track's left edge with a left pivot and stretched vertically.
            // Changing only the width therefore shrinks the bar towards the left, while its height
            // follows the track.
            gauge.anchorMin = new Vector2(0, 0); gauge.anchorMax = new Vector2(0, 1);
            gauge.pivot = new Vector2(0, 0.5f);
            gauge.anchoredPosition = Vector2.zero;
            // Matches the track width set above.
            gaugeFullWidth = 430;
            gauge.sizeDelta = new Vector2(gaugeFullWidth, 0);
            var gaugeImg = gaugeObj.GetComponent<Image>();
            gaugeImg.color = RanGlass.Hp; gaugeImg.raycastTarget = false;

            // The seconds left, to the right of the gauge.
            seconds = CreateText(panelRect, "Seconds", 20, TextAnchor.MiddleRight);
            seconds.color = RanGlass.Muted;
            // Placed at x 220 with width 40, so it spans 200 to 240, just right of the track's end
            // at 190.
            SetRect(seconds.rectTransform, new Vector2(220, -20), new Vector2(40, 26));

            // Starts hidden; Show activates it.
            go.SetActive(false);
        }

        private void Update()
        {
            // Nothing ticks while hidden, so the time left freezes between Hide and the next Show.
            if (canvas == null || !canvas.gameObject.activeSelf) return;
            // Clamped at zero; reaching zero does not hide the overlay.
            remaining = Mathf.Max(0f, remaining - Time.deltaTime);
            Refresh();
        }

        private void Refresh()
        {
            // Rounds to the nearest second with the switch at .51. For example, remaining 2.6
            // gives 3 and 2.5 gives 2.
            int shown = Mathf.FloorToInt(remaining + 0.49f);
            // The texts change only when that rounded second changes; the gauge is resized on
            // every call.
            if (shown != lastShownSecond)
            {
                lastShownSecond = shown;
                seconds.text = shown.ToString();
                // The message count is computed separately: at remaining 2.5 it is 3, while the
                // seconds field shows 2.
                message.text = Tr.F(ReviveMessage, (int)(remaining + 1f));
            }
            // Fraction of time left. For example, 3 of 5 seconds left draws 258 of the 430 units.
            float fraction = total > 0 ? Mathf.Clamp01(remaining / total) : 0f;
            gauge.sizeDelta = new Vector2(gaugeFullWidth * fraction, 0);
        }

        private static Text CreateText(Transform parent, string name, int size, TextAnchor anchor)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            // Falls back to the OS Arial font when RanFont.Main is null; fontSize below then sets
            // the actual size.
            t.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            t.fontSize = size; t.alignment = anchor; t.raycastTarget = false;
            // Overflow on both axes keeps the text from wrapping or being cut by its rect.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
        {
            // Centre anchors and pivot make position an offset from the parent's centre.
            rect.anchorMin = new Vector2(0.5f, 0.5f); rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
