// Engine stand-in (not Unity): animation curves (Hermite between keys) and colour gradients (blended keys), evaluated for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Evaluates animation curves by cubic Hermite interpolation between sorted keys, clamped to
    /// the first and last key. Gradients blend colour and alpha keys linearly, each on its own
    /// sorted track. Adding a key to a curve recomputes every tangent, and both end keys get flat
    /// tangents.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    [Serializable]
    public class AnimationCurve
    {
        readonly List<Keyframe> m_keys = new List<Keyframe>();

        public int length => m_keys.Count;
        public Keyframe this[int index] => m_keys[index];

        /// <summary>Adds a key with smooth tangents (the slope between its neighbours); -1 when a key already sits at that time.</summary>
        public int AddKey(float time, float value)
        {
            foreach (var k in m_keys) if (k.time == time) return -1;
            m_keys.Add(new Keyframe(time, value));
            m_keys.Sort((a, b) => a.time.CompareTo(b.time));
            for (int i = 0; i < m_keys.Count; i++)
            {
                var k = m_keys[i];
                float s = i == 0 || i == m_keys.Count - 1 ? 0f : (m_keys[i + 1].value - m_keys[i - 1].value) / (m_keys[i + 1].time - m_keys[i - 1].time);
                k.inTangent = k.outTangent = s;
                m_keys[i] = k;
            }
            return m_keys.FindIndex(k => k.time == time);
        }

        public float Evaluate(float time)
        {
            int n = m_keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_keys[0].value;
            float t0 = m_keys[0].time, t1 = m_keys[n - 1].time;
            if (time <= t0) return m_keys[0].value;
            if (time >= t1) return m_keys[n - 1].value;
            int i = 0;
            while (m_keys[i + 1].time < time) i++;
            Keyframe a = m_keys[i], b = m_keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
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
        GradientColorKey[] m_color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_color = (GradientColorKey[])(colorKeys ?? Array.Empty<GradientColorKey>()).Clone();
            m_alpha = (GradientAlphaKey[])(alphaKeys ?? Array.Empty<GradientAlphaKey>()).Clone();
            Array.Sort(m_color, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_alpha, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            var c = Pick(m_color.Length, i => m_color[i].time, i => (Vector4)m_color[i].color, time, new Vector4(1, 1, 1, 1));
            var a = Pick(m_alpha.Length, i => m_alpha[i].time, i => new Vector4(m_alpha[i].alpha, 0, 0, 0), time, new Vector4(1, 0, 0, 0));
            return new Color(c.x, c.y, c.z, a.x);
        }
        Vector4 Pick(int n, Func<int, float> t, Func<int, Vector4> v, float time, Vector4 dflt)
        {
            if (n == 0) return dflt;
            if (time <= t(0)) return v(0);
            for (int i = 1; i < n; i++)
                if (time <= t(i))
                {
                    float span = t(i) - t(i - 1);
                    return Vector4.Lerp(v(i - 1), v(i), span <= 0f ? 1f : (time - t(i - 1)) / span);
                }
            return v(n - 1);
        }
    }
}
