/*
 * Keeps four picture switches and a strength value in PlayerPrefs, and pushes them into URP at
 * boot and whenever one is set. Every setter stores its value and calls Apply, which reads all the
 * switches together. Apply sets up the main camera's post-processing and FXAA, makes the pipeline
 * asset's HDR follow bloom, and builds or disables a global Volume whose bloom and colour values
 * are lerped by strength. It also switches standing directional lights between soft and hard
 * shadows. The asset's HDR flag is captured once and put back when the application quits.
 */
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RanUnityClient.World
{
    /// <summary>
    /// Picture-side effects: anti-aliasing, tone, bloom and soft sun shadows, each a saved
    /// switch. Everything goes through URP's own overrides (camera data and a global
    /// Volume) rather than post-processing by hand.
    /// </summary>
    public static class RanSoftLook
    {
        const string AaKey = "Ran_Soft_AA";
        const string ToneKey = "Ran_Soft_Tone";
        const string BloomKey = "Ran_Soft_Bloom";
        const string ShadowKey = "Ran_Soft_Shadow";
        const string StrengthKey = "Ran_Soft_Strength";

        static Volume volume;
        static VolumeProfile profile;
        static bool hdrRemembered;
        static bool hdrOriginal;
        // Printed once per change rather than once per frame, so the log shows a switch
        // flipping and the state sticking without flooding the file.
        static string lastLogged;

        public static bool Available { get { return true; } }

        /// <summary>
        /// True on mobile platforms or handheld devices; it turns soft shadows off by default and
        /// disables high-quality bloom filtering.
        /// </summary>
        static bool Handheld
        {
            get
            {
                return Application.isMobilePlatform
                    || SystemInfo.deviceType == DeviceType.Handheld;
            }
        }

        public static bool AntiAlias
        {
            get { return Get(AaKey, true); }
            set { Set(AaKey, value); }
        }

        public static bool Tone
        {
            get { return Get("Ran_Soft_Tone_ep1", false); }
            set { Set("Ran_Soft_Tone_ep1", value); }
        }

        public static bool Bloom
        {
            get { return Get("Ran_Soft_Bloom_ep1", false); }
            set { Set("Ran_Soft_Bloom_ep1", value); }
        }

        public static bool SoftShadow
        {
            get { return Get(ShadowKey, !Handheld); }
            set { Set(ShadowKey, value); }
        }

        static bool Get(string key, bool fallback)
        {
            // Stored as an int, where any nonzero value reads as on.
            return Available && PlayerPrefs.GetInt(key, fallback ? 1 : 0) != 0;
        }

        static void Set(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
            PlayerPrefs.Save();
            Apply();
        }

        public static float Strength
        {
            // Clamped on read as well as on write, so a stored value outside 0..1 still lands in
            // range; the default is 0.2.
            get { return Mathf.Clamp01(PlayerPrefs.GetFloat(StrengthKey, 0.2f)); }
            set { PlayerPrefs.SetFloat(StrengthKey, Mathf.Clamp01(value)); Apply(); }
        }

        public static LightShadows SunShadows
        {
            get { return SoftShadow ? LightShadows.Soft : LightShadows.Hard; }
        }

        public static void Apply()
        {
            bool aa = AntiAlias;
            bool tone = Tone;
            bool bloom = Bloom;
            // FXAA runs inside post-processing, so post stays on if any one of the three switches
            // is on.
            bool post = aa || tone || bloom;

            Camera cam = Camera.main;
            if (cam != null)
            {
                UniversalAdditionalCameraData data = cam.GetUniversalAdditionalCameraData();
                data.renderPostProcessing = post;
                data.antialiasing = aa ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.None;
                cam.allowHDR = bloom;
            }

            // Bloom needs the HDR buffer, which is a setting of the active pipeline asset
            // rather than per-camera. Its original value is remembered and put back when
            // the application quits.
            UniversalRenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset != null)
            {
                // Captured only on the first Apply that finds a URP asset, so the quit handler is
                // subscribed exactly once and the saved value is the untouched original.
                if (!hdrRemembered)
                {
                    hdrRemembered = true;
                    hdrOriginal = asset.supportsHDR;
                    Application.quitting += RestoreAsset;
                }
                if (asset.supportsHDR != bloom)
                {
                    asset.supportsHDR = bloom;
                }
            }

            string status = string.Format("camera={0} post={1} aa={2} tone={3} bloom={4} softShadow={5}",
                cam != null ? cam.name : "none", post, aa, tone, bloom, SoftShadow);
            // Strength is left out of the compared status, so changing only the strength prints
            // nothing new.
            if (status != lastLogged)
            {
                lastLogged = status;
                Debug.Log("[softlook] " + status + string.Format(" strength={0:F2}", Strength));
            }

            // With post off, the Volume is disabled rather than destroyed and is reused the next
            // time post comes on.
            if (post) EnsureVolume(tone, bloom);
            else if (volume != null) volume.enabled = false;

            // A changed shadow mode only applies to lights created afterwards, so the suns
            // already standing follow the switch here.
            foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // Lights whose shadows are None are skipped, so the switch never gives shadows to
                // a light that had none.
                if (light.type == LightType.Directional && light.shadows != LightShadows.None)
                {
                    light.shadows = SunShadows;
                }
            }
        }

        static void RestoreAsset()
        {
            // If Apply never found an asset, there is no original value to put back.
            if (!hdrRemembered) return;
            UniversalRenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset != null) asset.supportsHDR = hdrOriginal;
        }

        static void EnsureVolume(bool tone, bool bloom)
        {
            if (volume == null)
            {
                GameObject go = new GameObject("RanSoftLookVolume");
                // Kept across scene loads so the static volume reference stays valid.
                Object.DontDestroyOnLoad(go);
                volume = go.AddComponent<Volume>();
                volume.isGlobal = true;
                // A global Volume with priority 100 outweighs global volumes with lower priority.
                volume.priority = 100f;
                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name = "RanSoftLookProfile";
                volume.sharedProfile = profile;
            }
            volume.enabled = true;

            float s = Strength;

            Bloom bl = Component<Bloom>();
            // At the default strength 0.2: intensity = 0.35 + 1.25 × 0.2 = 0.6, threshold = 0.95 −
            // 0.4 × 0.2 = 0.87, scatter = 0.6 + 0.26 × 0.2 = 0.652; the falling threshold lets
            // more of the picture bloom.
            bl.intensity.Override(bloom ? Mathf.Lerp(0.35f, 1.6f, s) : 0f);
            bl.threshold.Override(Mathf.Lerp(0.95f, 0.55f, s));
            bl.scatter.Override(Mathf.Lerp(0.6f, 0.86f, s));
            bl.highQualityFiltering.Override(!Handheld);

            Component<Tonemapping>().mode.Override(tone ? TonemappingMode.Neutral : TonemappingMode.None);

            ColorAdjustments ca = Component<ColorAdjustments>();
            // At strength 0.2 with tone on: exposure 0.068, contrast 6.4 and saturation 6; with
            // tone off, each is overridden to 0.
            ca.postExposure.Override(tone ? Mathf.Lerp(0.04f, 0.18f, s) : 0f);
            ca.contrast.Override(tone ? Mathf.Lerp(4f, 16f, s) : 0f);
            ca.saturation.Override(tone ? Mathf.Lerp(4f, 14f, s) : 0f);

            Vignette vi = Component<Vignette>();
            vi.intensity.Override(tone ? Mathf.Lerp(0.1f, 0.3f, s) : 0f);
            vi.smoothness.Override(0.4f);
        }

        static T Component<T>() where T : VolumeComponent
        {
            T c;
            // Each component type is added to the profile once, with all overrides on, and then
            // reused on later calls.
            if (!profile.TryGet(out c)) c = profile.Add<T>(true);
            c.active = true;
            return c;
        }

        /// <summary>
        /// Runs after the first scene loads, so Camera.main and the scene's lights exist when the
        /// saved settings are first applied.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void ApplyAtBoot()
        {
            Apply();
        }
    }
}
