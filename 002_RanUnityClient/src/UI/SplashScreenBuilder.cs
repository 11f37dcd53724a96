/*
 * Shows a full-screen key-art splash right after the first scene loads, then hands over to the
 * login UI. ShowSplashOnLoad builds an overlay canvas that holds a black backdrop and the art,
 * starts it fully transparent, and attaches a SplashRunner that owns all the timing. The runner
 * fades the canvas in and waits out the hold or a skip, which its own Update detects by polling
 * touch, mouse and keyboard. It then builds the login UI underneath, fades the splash out and
 * destroys it. When no art loads, the login UI is built at once and no splash appears.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Full-screen splash that shows the Obbetro key art immediately on launch,
    /// holds it for several seconds (or until any input), then fades into the
    /// connect / login UI. Texture is taken from Resources so no Unity .meta
    /// guids are required — drop a new PNG in Resources/UI to swap artwork.
    /// </summary>
    public static class SplashScreenBuilder
    {
        /// <summary>
        /// All three durations are measured in unscaled time, so a Time.timeScale of zero cannot
        /// stall the splash.
        /// </summary>
        private const float HoldSeconds = 5f;
        private const float FadeInSeconds = 0.35f;
        private const float FadeOutSeconds = 0.45f;

        /// <summary>
        /// Paths are tried in order, and the first one that loads as a sprite or a texture wins.
        /// </summary>
        private static readonly string[] SplashResourcePaths = { "UI/splash_bg", "UI/ep1_lobby_login" };

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ShowSplashOnLoad()
        {
            var sprite = LoadSplashSprite();
            // Without art the login UI must still appear, so it is built here instead of by the
            // runner.
            if (sprite == null)
            {
                Debug.LogWarning("[SplashScreenBuilder] No splash art in Resources/UI; skipping splash.");
                LoginSceneBuilder.BuildLoginUI(playBackground: false);
                return;
            }

            LoginSceneBuilder.EnsureCamera();
            var canvasGo = new GameObject("SplashCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sort order lets the splash cover lower-ordered overlay canvases that are
            // built while it is still on screen.
            canvas.sortingOrder = 1000;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // Solid letterbox colour behind the artwork (harmless on cover-fit).
            var bgGo = new GameObject("Backdrop", typeof(Image));
            bgGo.transform.SetParent(canvasGo.transform, false);
            var bgImage = bgGo.GetComponent<Image>();
            bgImage.color = Color.black;
            bgImage.raycastTarget = false;
            var bgRect = bgGo.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero;
            bgRect.offsetMax = Vector2.zero;

            var artGo = new GameObject("SplashArt", typeof(Image));
            artGo.transform.SetParent(canvasGo.transform, false);
            var art = artGo.GetComponent<Image>();
            art.sprite = sprite;
            art.color = Color.white;
            art.type = Image.Type.Simple;
            art.preserveAspect = false;
            art.raycastTarget = false;
            artGo.AddComponent<CoverParentImage>().Apply();

            var group = canvasGo.GetComponent<CanvasGroup>();
            // Alpha starts at zero for the fade-in. Interactable and blocksRaycasts stay off
            // because skips are read by polling input devices, not through UI events.
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            var runner = canvasGo.AddComponent<SplashRunner>();
            runner.Begin(group);
        }

        private static Sprite LoadSplashSprite()
        {
            foreach (var path in SplashResourcePaths)
            {
                var s = Resources.Load<Sprite>(path);
                if (s != null)
                    return s;
                // As a fallback, a plain texture import is wrapped whole in a sprite with a
                // centred pivot.
                var t = Resources.Load<Texture2D>(path);
                if (t != null)
                    return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            }
            return null;
        }

        private sealed class SplashRunner : MonoBehaviour
        {
            private CanvasGroup _group;
            private bool _skipRequested;

            public void Begin(CanvasGroup group)
            {
                _group = group;
                StartCoroutine(Run());
            }

            private IEnumerator Run()
            {
                // A skip pressed during the fade-in stays in the flag and ends the hold loop on
                // its first check.
                yield return Fade(0f, 1f, FadeInSeconds);

                float elapsed = 0f;
                // For example, at 60 fps each frame adds about 0.0167 s, so the hold lasts roughly
                // 300 frames unless a skip arrives.
                while (elapsed < HoldSeconds && !_skipRequested)
                {
                    elapsed += Time.unscaledDeltaTime;
                    yield return null;
                }

                // The login UI is built before the fade-out, so it is already in place as the
                // splash turns transparent.
                LoginSceneBuilder.BuildLoginUI(playBackground: false);
                yield return Fade(_group.alpha, 0f, FadeOutSeconds);
                Destroy(gameObject);
            }

            private IEnumerator Fade(float from, float to, float duration)
            {
                float elapsed = 0f;
                while (elapsed < duration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    _group.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
                    yield return null;
                }

                // This covers a zero or negative duration, where the loop body never runs and
                // alpha would otherwise keep its starting value.
                _group.alpha = to;
            }

            private void Update()
            {
                // The flag is never cleared, so each check returns as soon as one device has
                // reported a press.
                var touch = Touchscreen.current;
                if (touch != null && touch.primaryTouch.press.wasPressedThisFrame)
                {
                    _skipRequested = true;
                    return;
                }

                var mouse = Mouse.current;
                if (mouse != null && mouse.leftButton.wasPressedThisFrame)
                {
                    _skipRequested = true;
                    return;
                }

                var keyboard = Keyboard.current;
                if (keyboard != null && keyboard.anyKey.wasPressedThisFrame)
                    _skipRequested = true;
            }
        }
    }
}
