/*
 * Drives Unity lights through a repeating cycle. Each Part is lit only during its own window of
 * the cycle, which starts at BeginTime and lasts LifeTime. While lit, its intensity and range each
 * follow a three-segment linear curve.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace RanUnityClient.World
{
    public sealed class RanLightEffect : MonoBehaviour
    {
        [Serializable]
        public struct Part
        {
            public Light Light;
            public float BeginTime;
            public float LifeTime;
            public float PowerRate1, PowerRate2;
            public float PowerStart, PowerMid1, PowerMid2, PowerEnd;
            public float ScaleRate1, ScaleRate2;
            public float ScaleStart, ScaleMid1, ScaleMid2, ScaleEnd;

            /// <summary>
            /// Rates are percentages of life. For example, with rate1=20, rate2=60, start=0,
            /// mid1=4, mid2=2, end=0, life=2 and t=0.5, p is 25, which falls in the middle segment,
            /// giving Lerp(4, 2, 5/40) = 3.75.
            /// </summary>
            public static float Walk(float t, float life,
                float rate1, float rate2, float start, float mid1, float mid2, float end)
            {
                // A zero or negative life would divide by zero, so the curve holds at start.
                if (life <= 0f) return start;
                float p = Mathf.Clamp01(t / life) * 100f;
                if (p <= rate1)
                    return rate1 <= 0f ? mid1 : Mathf.Lerp(start, mid1, p / rate1);
                if (p <= rate2)
                    return rate2 <= rate1 ? mid2
                        : Mathf.Lerp(mid1, mid2, (p - rate1) / (rate2 - rate1));
                return rate2 >= 100f ? mid2 : Mathf.Lerp(mid2, end, (p - rate2) / (100f - rate2));
            }

            public float PowerAt(float t) => Walk(t, LifeTime,
                PowerRate1, PowerRate2, PowerStart, PowerMid1, PowerMid2, PowerEnd);
            public float ScaleAt(float t) => Walk(t, LifeTime,
                ScaleRate1, ScaleRate2, ScaleStart, ScaleMid1, ScaleMid2, ScaleEnd);
        }

        [Tooltip("One entry per POINTLIGHT node of the effect, in file order.")]
        public Part[] Parts = Array.Empty<Part>();

        [Tooltip("Seconds for one pass of the whole group.")]
        public float CycleTime = 1f;

        float elapsed;

        void OnEnable() => elapsed = 0f;

        void Update()
        {
            elapsed += Time.deltaTime;
            // With a non-positive CycleTime, time never wraps, so each part lights once and then
            // stays off.
            float t = CycleTime > 0f ? Mathf.Repeat(elapsed, CycleTime) : elapsed;
            for (int i = 0; i < Parts.Length; i++)
            {
                // Taking the part by ref avoids copying the struct on every frame.
                ref var p = ref Parts[i];
                if (p.Light == null) continue;
                float lt = t - p.BeginTime;
                bool alive = lt >= 0f && lt < p.LifeTime;
                // Writes enabled only when it changes.
                if (p.Light.enabled != alive) p.Light.enabled = alive;
                if (!alive) continue;
                p.Light.intensity = Mathf.Max(0f, p.PowerAt(lt));
                // Intensity is floored at zero and range at 0.01, so curve values that overshoot
                // stay valid for the Light.
                p.Light.range = Mathf.Max(0.01f, p.ScaleAt(lt));
            }
        }
    }
}
