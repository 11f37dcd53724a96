// Engine stand-in (not Unity): the rendering enums, the pipeline settings and post-processing volumes (settings only).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset s_default;
        /// <summary>The project renders with the universal pipeline, whose asset holds the quality settings.</summary>
        public static RenderPipelineAsset defaultRenderPipeline
        {
            // Never null here, because the first read makes a universal pipeline asset. In Unity a
            // null value means the built-in pipeline is in use.
            get => s_default ? s_default : s_default = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            set => s_default = value;
        }
        public static RenderPipelineAsset renderPipelineAsset { get => defaultRenderPipeline; set => defaultRenderPipeline = value; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    // ---- post-processing volumes ----
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }
    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter(T value = default, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
        /// <summary>The component's parameters, found as the engine finds them: its fields of a parameter type.</summary>
        public IEnumerable<VolumeParameter> parameters
        {
            get
            {
                foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    if (f.GetValue(this) is VolumeParameter p) yield return p;
            }
        }
        internal void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        readonly List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (components.Exists(c => c != null && c.GetType() == type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}
