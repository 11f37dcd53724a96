// Engine stand-in (not Unity): animation clips (built in code; none can be loaded) and the legacy Animation component.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }

    public sealed class AnimationEvent
    {
        public float time;
        public string functionName = "";
        public string stringParameter = "";
        public float floatParameter;
        public int intParameter;
    }

    public sealed class AnimationClip : Object
    {
        Dictionary<(string path, Type type, string prop), AnimationCurve> m_curves = new Dictionary<(string, Type, string), AnimationCurve>();
        List<AnimationEvent> m_events = new List<AnimationEvent>();
        float m_length;

        public AnimationClip() { name = ""; }
        /// <summary>The end of the latest key of any curve.</summary>
        public float length => m_length;
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
        public AnimationEvent[] events { get => m_events.ToArray(); set => m_events = new List<AnimationEvent>(value ?? Array.Empty<AnimationEvent>()); }
        public void AddEvent(AnimationEvent evt) { m_events.Add(evt); m_events.Sort((a, b) => a.time.CompareTo(b.time)); }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            var key = (relativePath ?? "", type, propertyName);
            if (curve == null) m_curves.Remove(key); else m_curves[key] = curve;
            m_length = 0f;
            foreach (var c in m_curves.Values) if (c.length > 0) m_length = Math.Max(m_length, c[c.length - 1].time);
        }

        internal protected override Object CloneObject()
        {
            var c = (AnimationClip)base.CloneObject();
            c.m_events = new List<AnimationEvent>(m_events);
            c.m_curves = new Dictionary<(string, Type, string), AnimationCurve>(m_curves);
            return c;
        }
    }

    public sealed class AnimationState
    {
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
    }

    /// <summary>The legacy animation player. Its clips come with the prefab that carries it, which cannot be
    /// loaded here, so it holds no states: a clip is never found and nothing plays.</summary>
    public sealed class Animation : Behaviour
    {
        public AnimationClip clip { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public AnimationState this[string name] => null;
        public bool isPlaying => false;
        public bool Play(string animation)
        {
            Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!");
            return false;
        }
    }
}
