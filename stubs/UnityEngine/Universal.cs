// Engine stand-in (not Unity): the universal pipeline's asset, per-camera data and volume components (settings only).
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float m_renderScale = 1f, m_shadowDistance = 50f;
        /// <summary>
        /// The msaaSampleCount setter rounds down here, so 3 becomes 2 and 0 becomes 1, while URP's
        /// own asset stores the given count unchanged.
        /// </summary>
        int m_msaa = 1;
        public float renderScale { get => m_renderScale; set => m_renderScale = Mathf.Clamp(value, 0.1f, 2f); }
        public float shadowDistance { get => m_shadowDistance; set => m_shadowDistance = Mathf.Max(0f, value); }
        /// <summary>1, 2, 4 or 8; other counts take the nearest power of two below.</summary>
        public int msaaSampleCount { get => m_msaa; set => m_msaa = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1; }
        public bool supportsHDR { get; set; } = true;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }
}
