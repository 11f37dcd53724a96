/*
 * Builds, on first use, a blocking full-screen overlay that survives scene loads and shows a
 * rotating ring over a message, then toggles it on and off. Show builds the hierarchy if needed,
 * restarts the stale timer, sets the text and activates the root, while Hide only deactivates it.
 * The nested Spinner lives on the root and runs only while it is active: each frame it turns the
 * ring and checks the timer, hiding the overlay and raising OnStuck once a shown state passes
 * StuckSeconds. All state is held in static fields shared by every caller.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Global blocking busy indicator for the pre-game flow.
    ///
    /// Shows a tinted full-screen overlay with a box holding a spinning loading ring
    /// and the process message under it. The ring graphic is procedural (an arc swept
    /// through an alpha gradient), so no texture asset is needed. A busy state older
    /// than <see cref="StuckSeconds"/> hides itself and calls <see cref="OnStuck"/>.
    /// It is a plain GameObject kept across scene loads, not a scene panel.
    /// </summary>
    public static class RanLoginBusy
    {
        public const float StuckSeconds = 20f;

        /// <summary>Fires when a busy state went stale. Lets a caller reset its own state.</summary>
        public static Action OnStuck;

        /// <summary>
        /// Null until the first Show; afterwards its active flag is the only shown or hidden state.
        /// </summary>
        static GameObject root;
        static Text label;
        static Spinner spinner;
        static Sprite arcSprite;

        public static bool IsShowing => root != null && root.activeSelf;

        public static void Show(string text)
        {
            if (root == null)
                Build();

            string message = string.IsNullOrEmpty(text) ? Tr.T("กำลังโหลด...") : text;
            // The timer restarts only when the overlay becomes visible or the message changes, so
            // repeating Show with the same text cannot put off the stuck timeout.
            if (!root.activeSelf || label.text != message)
                spinner.shownAt = Time.realtimeSinceStartup;
            label.text = message;
            root.SetActive(true);
        }

        public static void Hide()
        {
            if (root != null)
                root.SetActive(false);
        }

        static void Build()
        {
            root = new GameObject("RanLoginBusy");
            // Keeping the root across scene loads means Build runs once and the static references
            // stay valid.
            UnityEngine.Object.DontDestroyOnLoad(root);
            // Because Spinner sits on the root, its Update stops while the overlay is hidden,
            // which pauses the stuck check as well.
            spinner = root.AddComponent<Spinner>();

            var canvasObject = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(root.transform, false);
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A large sorting order draws this overlay above overlay canvases that use a lower
            // order.
            canvas.sortingOrder = 31400;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            Image tint = Panel(canvasObject.transform, "Tint");
            RectTransform tintRect = tint.rectTransform;
            tintRect.anchorMin = Vector2.zero;
            tintRect.anchorMax = Vector2.one;
            tintRect.offsetMin = Vector2.zero;
            tintRect.offsetMax = Vector2.zero;
            tint.color = new Color(0f, 0f, 0f, 0.45f);
            // The tint covers the whole screen as a raycast target, so clicks go no further than
            // the overlay while it is shown.
            tint.raycastTarget = true;

            Vector2 center = new Vector2(0.5f, 0.5f);

            Image box = Panel(canvasObject.transform, "Box");
            RectTransform boxRect = box.rectTransform;
            boxRect.anchorMin = center;
            boxRect.anchorMax = center;
            boxRect.sizeDelta = new Vector2(520f, 250f);
            box.raycastTarget = true;
            RanUiSkin.ApplyFrame(box, 18);

            var ringObject = new GameObject("Ring", typeof(RectTransform), typeof(Image));
            ringObject.transform.SetParent(box.transform, false);
            var ringRect = (RectTransform)ringObject.transform;
            ringRect.anchorMin = center;
            ringRect.anchorMax = center;
            ringRect.sizeDelta = new Vector2(84f, 84f);
            ringRect.anchoredPosition = new Vector2(0f, 40f);
            Image ring = ringObject.GetComponent<Image>();
            ring.sprite = ArcSprite();
            ring.color = new Color(1f, 0.84f, 0.35f);
            ring.raycastTarget = false;
            // Spinner rotates this RectTransform, not the Image, so the cached sprite itself is
            // never changed.
            spinner.ring = ringRect;

            var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(box.transform, false);
            var textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = center;
            textRect.anchorMax = center;
            textRect.sizeDelta = new Vector2(470f, 70f);
            textRect.anchoredPosition = new Vector2(0f, -50f);
            label = textObject.GetComponent<Text>();
            label.font = RanFont.Main;
            label.fontSize = 27;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = new Color(0.92f, 0.93f, 0.96f);
            label.raycastTarget = false;
        }

        static Image Panel(Transform parent, string name)
        {
            var panelObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            panelObject.transform.SetParent(parent, false);
            return panelObject.GetComponent<Image>();
        }

        static Sprite ArcSprite()
        {
            // The texture is generated once and the sprite is reused after that.
            if (arcSprite != null)
                return arcSprite;

            const int size = 96;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            // For 96 pixels the centre is 47.5, between the two middle pixels, so the ring is
            // symmetric.
            float middle = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - middle;
                    float dy = y - middle;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Full alpha for distances from 37 to 45, with a one-pixel linear fade at each
                    // edge: distance 45.5 gives 0.5 and distance 36.5 gives 0.5.
                    float ringAlpha = Mathf.Clamp01(46f - distance) * Mathf.Clamp01(distance - 37f + 1f);
                    // Maps Atan2's range of minus pi to pi onto a turn fraction from 0 to 1.
                    float turn = (Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) + 1f) % 1f;
                    // Alpha rises from 0.08 to 1 over the first 86% of the circle and leaves the
                    // last 14% as a gap, so turn 0.43 gives about 0.54.
                    float sweep = turn < 0.86f ? Mathf.Lerp(0.08f, 1f, turn / 0.86f) : 0f;
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(ringAlpha * sweep * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            arcSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            return arcSprite;
        }

        sealed class Spinner : MonoBehaviour
        {
            public RectTransform ring;
            public float shownAt;

            void Update()
            {
                if (ring != null)
                    ring.Rotate(0f, 0f, -300f * Time.unscaledDeltaTime);

                // Real time ignores timeScale. Hide deactivates the root and stops this Update, so
                // the warning and OnStuck fire once for each stale state.
                if (Time.realtimeSinceStartup - shownAt > StuckSeconds)
                {
                    Debug.LogWarning($"[RanLoginBusy] stuck for {StuckSeconds:0}s on \"{label?.text}\" - hiding.");
                    Hide();
                    // This runs after Hide, so a handler that calls Show again finds the root
                    // inactive and gets a fresh timer.
                    OnStuck?.Invoke();
                }
            }
        }
    }
}
