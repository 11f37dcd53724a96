using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The user scale lives in PlayerPrefs and is clamped on both read and write, so a stored value
    /// outside 0.85..1.3 is pulled back into range.
    /// </summary>
    public static class RanUiScale
    {
        private const string PrefKey = "Ran_UiScale";
        public const float UserMin = 0.85f;
        public const float UserMax = 1.3f;

        public static float UserScale
        {
            get => Mathf.Clamp(PlayerPrefs.GetFloat(PrefKey, 1f), UserMin, UserMax);

            set
            {
                PlayerPrefs.SetFloat(PrefKey, Mathf.Clamp(value, UserMin, UserMax));
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// 3 divided by the short side in inches, clamped to 1..1.25. A 2.4-inch short side gives
        /// 1.25, and 3 inches or more gives 1. A dpi of 0 or 1 gives no boost.
        /// </summary>
        public static float DeviceBoost
        {
            get
            {
                float dpi = Screen.dpi;

                if (dpi <= 1f)
                {
                    return 1f;
                }

                float inches = Mathf.Min(Screen.width, Screen.height) / dpi;

                return inches <= 0.1f ? 1f : Mathf.Clamp(3f / inches, 1f, 1.25f);
            }
        }

        public static float HudScale(float canvasWidth)
        {
            // Capped by the band that still fits the 800x600 frame - the server data is that
            // whole frame, and a larger chrome not only runs off-screen, its own corner
            // buttons stop being clickable.
            float scale = DeviceBoost * UserScale;

            if (canvasWidth > 1f)
            {
                scale = Mathf.Min(scale, RanHudLayout.MaxCleanScale(canvasWidth));
            }

            // The floor is where the ART stops being "the pixel art" - below it the chrome is
            // just a small box. A tiny screen cannot be served at a bigger scale (the chrome
            // would have to go off-screen to keep its shape), so it is served at the floor and
            // leans on the zoom: scrolling in makes the world bigger while the window stays the
            // same size. That is what a nearsighted eye needs.
            return Mathf.Max(0.8f, scale);
        }

        /// <summary>
        /// Not capped by the frame, only by 1.35. For example, 1.25 × 1.3 = 1.625 becomes 1.35.
        /// </summary>
        public static float WindowScale => Mathf.Clamp(DeviceBoost * UserScale, UserMin, 1.35f);
    }
}
