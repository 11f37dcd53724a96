// Engine stand-in (not Unity): keyframed curves and colour gradients, kept as the client builds them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        readonly List<Keyframe> m_keys = new List<Keyframe>();

        /// <summary>Adds a key in time order and returns its index; -1 when a key already sits at that time.</summary>
        public int AddKey(float time, float value)
        {
            int i = 0;
            while (i < m_keys.Count && m_keys[i].time < time) i++;
            if (i < m_keys.Count && m_keys[i].time == time) return -1;
            m_keys.Insert(i, new Keyframe(time, value));
            return i;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_colorKeys = (GradientColorKey[])colorKeys.Clone();
            m_alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }
    }
}
