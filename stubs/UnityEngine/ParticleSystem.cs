// Engine stand-in (not Unity): a particle system keeps its modules' settings and counts its particles over time; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier;
                }
            }
            /// <summary>The value a typical particle gets (the middle of a random range).</summary>
            internal float Mean => mode == ParticleSystemCurveMode.Constant ? constantMax : mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) * 0.5f : Evaluate(0f, 0.5f);
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public Color color { get => colorMax; set => colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        internal abstract class ModuleState { internal ModuleState Copy() => (ModuleState)MemberwiseClone(); }
        internal sealed class MainState : ModuleState
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }
        internal sealed class EmissionState : ModuleState { public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; }
        internal sealed class ShapeState : ModuleState { public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f, radiusThickness = 1f; public Vector3 rotation; }
        internal sealed class VelocityState : ModuleState { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve y = 0f, orbitalY = 0f, radial = 0f; }
        internal sealed class ColorState : ModuleState { public bool enabled; public MinMaxGradient color = Color.white; }
        internal sealed class SizeState : ModuleState { public bool enabled; public MinMaxCurve size = 1f; }

        public struct MainModule
        {
            readonly ParticleSystem m_ps; MainState S => m_ps.m_main;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public float duration
            {
                get => S.duration;
                set
                {
                    if (m_ps.isPlaying) { Debug.LogError("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop the system and clear all particles."); return; }
                    S.duration = Math.Max(0.05f, value);
                }
            }
            public bool loop { get => S.loop; set => S.loop = value; }
            public bool playOnAwake { get => S.playOnAwake; set => S.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => S.startLifetime; set => S.startLifetime = value; }
            public MinMaxCurve startSpeed { get => S.startSpeed; set => S.startSpeed = value; }
            public MinMaxCurve startSize { get => S.startSize; set => S.startSize = value; }
            public MinMaxCurve gravityModifier { get => S.gravityModifier; set => S.gravityModifier = value; }
            public MinMaxGradient startColor { get => S.startColor; set => S.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.simulationSpace; set => S.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.scalingMode; set => S.scalingMode = value; }
            public int maxParticles { get => S.maxParticles; set => S.maxParticles = Math.Max(0, value); }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem m_ps; EmissionState S => m_ps.m_emission;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxCurve rateOverTime { get => S.rateOverTime; set => S.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => Multiplier(S.rateOverTime); set => S.rateOverTime = Scaled(S.rateOverTime, value); }
            public float rateOverDistanceMultiplier { get => Multiplier(S.rateOverDistance); set => S.rateOverDistance = Scaled(S.rateOverDistance, value); }
            /// <summary>The engine's "multiplier" is the (upper) constant itself for constants, else the curves' scale.</summary>
            static float Multiplier(MinMaxCurve c) => c.mode == ParticleSystemCurveMode.Constant || c.mode == ParticleSystemCurveMode.TwoConstants ? c.constantMax : c.curveMultiplier;
            static MinMaxCurve Scaled(MinMaxCurve c, float m)
            {
                if (c.mode == ParticleSystemCurveMode.Constant) { c.constantMin = c.constantMax = m; return c; }
                if (c.mode == ParticleSystemCurveMode.TwoConstants) { float k = c.constantMax == 0f ? 0f : m / c.constantMax; c.constantMin *= k; c.constantMax = m; return c; }
                c.curveMultiplier = m;
                return c;
            }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem m_ps; ShapeState S => m_ps.m_shape;
            internal ShapeModule(ParticleSystem ps) { m_ps = ps; }
            public ParticleSystemShapeType shapeType { get => S.shapeType; set => S.shapeType = value; }
            public float radius { get => S.radius; set => S.radius = value; }
            public float radiusThickness { get => S.radiusThickness; set => S.radiusThickness = value; }
            public Vector3 rotation { get => S.rotation; set => S.rotation = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem m_ps; VelocityState S => m_ps.m_velocity;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public ParticleSystemSimulationSpace space { get => S.space; set => S.space = value; }
            public MinMaxCurve y { get => S.y; set => S.y = value; }
            public MinMaxCurve orbitalY { get => S.orbitalY; set => S.orbitalY = value; }
            public MinMaxCurve radial { get => S.radial; set => S.radial = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_ps; ColorState S => m_ps.m_color;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxGradient color { get => S.color; set => S.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_ps; SizeState S => m_ps.m_size;
            internal SizeOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => S.enabled; set => S.enabled = value; }
            public MinMaxCurve size { get => S.size; set => S.size = value; }
        }

        MainState m_main = new MainState();
        EmissionState m_emission = new EmissionState();
        ShapeState m_shape = new ShapeState();
        VelocityState m_velocity = new VelocityState();
        ColorState m_color = new ColorState();
        SizeState m_size = new SizeState();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        // ---- the particle count over time ----
        bool m_playing = true, m_emitting = true;
        double m_last = double.NaN;
        float m_time, m_emitCarry;
        List<float> m_deaths = new List<float>();   // system time at which each live particle dies

        void Advance()
        {
            double now = Time.timeAsDouble;
            if (double.IsNaN(m_last) || gameObject == null || !gameObject.activeInHierarchy) { m_last = now; return; }
            float dt = (float)(now - m_last);
            m_last = now;
            if (dt > 0f) Step(dt);
        }

        void Step(float dt)
        {
            float from = m_time, to = m_time + dt;
            if (m_playing && m_emitting && m_emission.enabled)
            {
                float start = from;
                float end = m_main.loop ? to : Math.Min(to, m_main.duration);
                if (end > start)
                {
                    // Only rateOverTime drives emission here, and only through Mean. A
                    // TwoConstants rate of 4..8 counts as 6 per second on every step, and a curve
                    // rate stays at its value for time 0. Unity evaluates the rate along the
                    // system's time and also emits for rateOverDistance, which is never read here.
                    // Example: rate 10, 0.25 s elapsed and a carry of 0.6 give n = 3.1, so 3
                    // particles are spread evenly over the step and 0.1 is carried on.
                    float n = m_emission.rateOverTime.Mean * (end - start) + m_emitCarry;
                    int whole = (int)Math.Floor(n);
                    m_emitCarry = n - whole;
                    for (int i = 0; i < whole; i++) Spawn(start + (end - start) * (i + 1) / whole);
                }
            }
            m_time = to;
            m_deaths.RemoveAll(t => t <= m_time);
            if (m_playing && !m_main.loop && m_time >= m_main.duration && m_deaths.Count == 0) m_playing = false;
        }

        void Spawn(float at)
        {
            if (m_deaths.Count >= m_main.maxParticles) return;
            // Every particle lives for the mean of startLifetime, so a 2..4 range gives each one 3
            // seconds. Unity picks a separate lifetime for each particle from within the range or
            // curve.
            m_deaths.Add(at + Math.Max(0f, m_main.startLifetime.Mean));
        }

        public bool isPlaying { get { Advance(); return m_playing; } }
        public int particleCount { get { Advance(); return m_deaths.Count; } }
        public float time
        {
            get { Advance(); return m_main.loop ? m_time % Math.Max(0.05f, m_main.duration) : Math.Min(m_time, m_main.duration); }
            set { Advance(); m_time = value; }
        }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) { ps.Advance(); if (ps.m_playing || ps.m_deaths.Count > 0) return true; }
            return false;
        }

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren && gameObject != null ? (IEnumerable<ParticleSystem>)GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.Advance();
                if (!ps.m_playing) { ps.m_time = 0f; ps.m_emitCarry = 0f; }
                ps.m_playing = ps.m_emitting = true;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.Advance();
                ps.m_playing = ps.m_emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_deaths.Clear();
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Systems(withChildren)) { ps.Advance(); ps.m_deaths.Clear(); } }
        public void Emit(int count)
        {
            Advance();
            for (int i = 0; i < count; i++) Spawn(m_time);
        }

        internal protected override Object CloneObject()
        {
            var ps = (ParticleSystem)base.CloneObject();
            ps.m_main = (MainState)m_main.Copy();
            ps.m_emission = (EmissionState)m_emission.Copy();
            ps.m_shape = (ShapeState)m_shape.Copy();
            ps.m_velocity = (VelocityState)m_velocity.Copy();
            ps.m_color = (ColorState)m_color.Copy();
            ps.m_size = (SizeState)m_size.Copy();
            ps.m_deaths = new List<float>();
            ps.m_playing = ps.m_emitting = m_main.playOnAwake;
            ps.m_time = 0f;
            ps.m_last = double.NaN;
            return ps;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        /// <summary>
        /// The bounds are a fixed unit box at the local origin, whatever the particles are doing.
        /// Unity's particle renderer bounds follow the live particles.
        /// </summary>
        internal override Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);
    }
}
