using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace RanUnityClient.World
{
    /// <summary>
    /// Render-quality settings kept in PlayerPrefs: a preset (render scale and
    /// shadow distance) and a frame-rate target, pushed onto the URP asset.
    /// </summary>
    public static class RanGraphicsOptions
    {
        public enum Preset { Smooth, Balanced, Sharp }

        public const string PresetKey = "Ran_GfxPreset";
        public const string ScaleKey = "Ran_GfxRenderScale";
        public const string FpsKey = "Ran_GfxFps";

        public static Preset CurrentPreset
        {
            // Mobile web gets the smoother default; everything else keeps "Balanced".
            get => (Preset)Mathf.Clamp(PlayerPrefs.GetInt(PresetKey, IsWebHandheld ? 0 : 1), 0, 2);
        }

        /// <summary>
        /// A stored scale overrides the preset default. ApplyPreset rewrites it, so a custom scale
        /// lasts only until the next preset is picked.
        /// </summary>
        public static float RenderScale =>
            Mathf.Clamp(PlayerPrefs.GetFloat(ScaleKey, DefaultScaleFor(CurrentPreset)), 0.5f, 1f);

        /// <summary>
        /// With nothing stored, handhelds get 30 and everything else gets 60. Stored values are
        /// held to 30..120.
        /// </summary>
        public static int TargetFps =>
            Mathf.Clamp(PlayerPrefs.GetInt(FpsKey, IsHandheld ? 30 : 60), 30, 120);

        static bool IsHandheld =>
            Application.isMobilePlatform
            || Application.platform == RuntimePlatform.Android
            || Application.platform == RuntimePlatform.IPhonePlayer
            || RanPage.IsTouchDevice;

        // A WebGL build in a mobile browser may not report isMobilePlatform,
        // so a touch device also counts as handheld here.
        static bool IsWebHandheld =>
            Application.platform == RuntimePlatform.WebGLPlayer
            && (Application.isMobilePlatform || RanPage.IsTouchDevice);

        // Handhelds: Smooth 0.7, Balanced 0.85, Sharp 1.
        // Desktop: Smooth 0.85, otherwise 1.
        static float DefaultScaleFor(Preset p)
            => IsHandheld ? p == Preset.Balanced ? 0.85f
                : p == Preset.Smooth ? 0.7f : 1f
              : p == Preset.Smooth ? 0.85f : 1f;

        // No shadows on Smooth; shorter shadow distances on handhelds
        // (120 / 250) than on desktop (400 / 800).
        static float ShadowDistanceFor(Preset p)
            => p == Preset.Smooth ? 0f
              : IsHandheld ? p == Preset.Balanced ? 120f : 250f
              : p == Preset.Balanced ? 400f : 800f;

        /// <summary>Applies and remembers a preset in one move.</summary>
        public static void ApplyPreset(Preset preset)
        {
            PlayerPrefs.SetInt(PresetKey, (int)preset);
            // This replaces any custom scale from SetRenderScale with the preset's default.
            PlayerPrefs.SetFloat(ScaleKey, DefaultScaleFor(preset));
            // Save writes the prefs out now instead of waiting for a clean quit.
            PlayerPrefs.Save();
            Apply();
        }

        public static void SetRenderScale(float scale)
        {
            PlayerPrefs.SetFloat(ScaleKey, Mathf.Clamp(scale, 0.5f, 1f));
            PlayerPrefs.Save();
            Apply();
        }

        public static void SetTargetFps(int fps)
        {
            PlayerPrefs.SetInt(FpsKey, Mathf.Clamp(fps, 30, 120));
            PlayerPrefs.Save();
            Apply();
        }

        /// <summary>
        /// Applies the frame-rate target and, when the active pipeline is
        /// URP, pushes the render scale and shadow distance onto it.
        /// </summary>
        public static void Apply()
        {
            // The frame-rate target is applied even when the pipeline is not URP.
            Application.targetFrameRate = TargetFps;

            var asset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as
                UniversalRenderPipelineAsset;
            if (asset == null) return;
            asset.renderScale = RenderScale;
            // Shadow distance is never stored; it always follows the current preset.
            asset.shadowDistance = ShadowDistanceFor(CurrentPreset);
        }

        // Apply the saved settings once the first scene has loaded.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void ApplyAtBoot() => Apply();
    }
}
