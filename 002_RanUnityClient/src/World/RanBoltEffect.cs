using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Animates one lightning effect made of line renderers. Each part fades in and
    /// out on a shared repeating clock and is re-carved into a new jagged line at a
    /// fixed interval.
    /// </summary>
    public sealed class RanBoltEffect : MonoBehaviour
    {
        /// <summary>
        /// Serializable so parts can be filled in from the Inspector.
        /// </summary>
        [Serializable]
        public struct Part
        {
            public LineRenderer Line;

            /// <summary>Seconds into the cycle when this part becomes visible.</summary>
            public float BeginTime;
            /// <summary>
            /// Seconds the part stays visible after BeginTime. Zero or less means the part is never
            /// shown.
            /// </summary>
            public float LifeTime;
            public int Points;
            public Vector3 From;
            public Vector3 To;

            /// <summary>Zero straightens the line.</summary>
            public float Spread;
            public Color ColorStart;
            public Color ColorEnd;
            /// <summary>
            /// Percent of the lifetime, from 0 to 100. AlphaRate1 is expected to be no greater than
            /// AlphaRate2.
            /// </summary>
            public float AlphaRate1;
            public float AlphaRate2;
            public float AlphaStart;
            public float AlphaMid1;
            public float AlphaMid2;
            public float AlphaEnd;

            /// <summary>
            /// Alpha at <paramref name="t"/> seconds into this part's life: three linear
            /// ramps through four keyframes, split at <see cref="AlphaRate1"/> and
            /// <see cref="AlphaRate2"/> percent of the lifetime.
            /// </summary>
            public float AlphaAt(float t)
            {
                if (LifeTime <= 0f) return AlphaStart;
                // Example: LifeTime 0.5 s and t 0.1 s give a rate of 20.
                float rate = Mathf.Clamp01(t / LifeTime) * 100f;

                // A zero-width ramp returns its end key instead of dividing by zero.
                if (rate <= AlphaRate1)
                {
                    return AlphaRate1 > 0f
                        ? Mathf.Lerp(AlphaStart, AlphaMid1, rate / AlphaRate1)
                        : AlphaMid1;
                }
                if (rate <= AlphaRate2)
                {
                    return AlphaRate2 > AlphaRate1
                        ? Mathf.Lerp(AlphaMid1, AlphaMid2, (rate - AlphaRate1) / (AlphaRate2 - AlphaRate1))
                        : AlphaMid2;
                }
                // At AlphaRate2 of 100 or more, the last ramp has no width, so alpha holds at
                // AlphaMid2.
                return AlphaRate2 < 100f
                    ? Mathf.Lerp(AlphaMid2, AlphaEnd, (rate - AlphaRate2) / (100f - AlphaRate2))
                    : AlphaMid2;
            }
        }

        public Part[] Parts = Array.Empty<Part>();
        public float CycleTime = 1f;

        private const float ShakeInterval = 0.04f;

        private float elapsed;
        private float nextShake;

        private void OnEnable()
        {
            elapsed = 0f;
            nextShake = 0f;
        }

        private void Update()
        {
            elapsed += Time.deltaTime;

            // A CycleTime of zero or less never repeats, so each part is shown once.
            float cycle = CycleTime > 0f ? Mathf.Repeat(elapsed, CycleTime) : elapsed;
            // Every part is re-carved on the same frame, no more than once per 0.04 s and never
            // more than once per frame.
            bool shake = elapsed >= nextShake;
            if (shake) nextShake = elapsed + ShakeInterval;

            // Part is a struct copied here. The changes still land because Line is a reference.
            foreach (Part part in Parts)
            {
                if (part.Line == null) continue;

                float t = cycle - part.BeginTime;
                bool live = t >= 0f && t < part.LifeTime;
                // Only writes enabled when it actually changes.
                if (part.Line.enabled != live) part.Line.enabled = live;
                if (!live) continue;

                float rate = part.LifeTime > 0f ? Mathf.Clamp01(t / part.LifeTime) : 0f;
                Color colour = Color.Lerp(part.ColorStart, part.ColorEnd, rate);
                colour.a = part.AlphaAt(t);

                part.Line.startColor = colour;
                part.Line.endColor = colour;

                if (shake) Jag(part);
            }
        }

        /// <summary>
        /// Re-carves one line with both ends fixed. Interior vertices step from the
        /// start by a random offset that shrinks along the line, each pulled toward
        /// the end by its share of the remaining distance.
        /// </summary>
        private static void Jag(Part part)
        {
            // Fewer than two points is treated as a straight two-point line.
            int n = Mathf.Max(2, part.Points);
            part.Line.positionCount = n;
            part.Line.SetPosition(0, part.From);
            part.Line.SetPosition(n - 1, part.To);

            if (n == 2) return;

            // No spread: evenly spaced straight line.
            if (part.Spread <= 0f)
            {
                Vector3 step = (part.To - part.From) / (n - 1);
                for (int i = 1; i < n - 1; i++) part.Line.SetPosition(i, part.From + step * i);
                return;
            }

            Vector3 total = new Vector3(
                UnityEngine.Random.Range(-part.Spread, part.Spread),
                UnityEngine.Random.Range(-part.Spread, part.Spread),
                UnityEngine.Random.Range(-part.Spread, part.Spread));

            Vector3 current = part.From;
            for (int i = 1; i < n - 1; i++)
            {
                // The random offset shrinks as total / i. The pull toward To is 1/(n-i) of what
                // remains. Example with n = 5: i = 1 moves a quarter of the way, i = 3 moves half.
                Vector3 p = current + total / i;
                p += (part.To - p) / (n - i);
                part.Line.SetPosition(i, p);
                current = p;
            }
        }
    }
}
