using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A group of projected decals parked on their owner rather than on a fixed
    /// point in the world: each node sits on the ground under its local position
    /// and is driven by its size, alpha, colour and sprite-sheet curves over one
    /// repeating cycle.
    /// </summary>
    public sealed class RanDecalEffect : MonoBehaviour
    {
        /// <summary>One DECAL node.</summary>
        [System.Serializable]
        public sealed class Part
        {
            public Renderer Renderer;

            [Tooltip("DECAL_PROPERTY m_vArea - the half-extents of the projection box. X doubles as the height over which the decal fades out (DxEffectDecal.cpp:548).")]
            public Vector3 Area = new Vector3(50f, 25f, 50f);

            [Tooltip("m_fSize curve - a 0..1 FRACTION of Area, walked only under USETEXSCALE.")]
            public float SizeRate1 = 20f;

            [Tooltip("m_fSize curve - a 0..1 FRACTION of Area, walked only under USETEXSCALE.")]
            public float SizeRate2 = 80f;

            [Tooltip("m_matLocal translation - where the node sits before the ground pick.")]
            public Vector3 LocalPosition;

            [Tooltip("Seconds into the group's cycle when this decal starts drawing.")]
            public float BeginTime;
            public float LifeTime;

            public float SizeStart = 1f, SizeMid1 = 1f, SizeMid2 = 1f, SizeEnd;
            public float AlphaStart, AlphaRate1 = 20f, AlphaRate2 = 80f, AlphaMid1 = 0.4f, AlphaMid2 = 0.4f, AlphaEnd;

            [Tooltip("RADIANS per second about the ground normal, under USEROTATE.")]
            public float RotateAngel = 10f;

            [Tooltip("DECAL_PROPERTY m_dwFlag - see the Use* constants.")]
            public uint Flag;
            public const uint UseRotate = 1u << 2;
            public const uint UseTexScale = 1u << 9;
            public const uint UseSequence = 1u << 16;
            public const uint UseSequenceLoop = 1u << 17;
            public const uint UseNormal = 1u << 20;
            public const uint UseMove = 1u << 21;
            [Tooltip("Sprite sheet: Col x Row frames, one every AniTime seconds, under USESEQUENCE.")]
            public int Col = 1, Row = 1;
            public float AniTime;

            public Color ColorStart = Color.white, ColorEnd = Color.white;

            /// <summary>
            /// The size curve as a fraction of Area: without USETEXSCALE it is SizeStart;
            /// otherwise it eases towards SizeMid1 by SizeRate1, on to SizeMid2 by
            /// SizeRate2, then on towards SizeEnd, clamped to 0.001..1.
            /// </summary>
            public float SizeAt(float t)
            {
                if ((Flag & UseTexScale) == 0u) return Mathf.Clamp(SizeStart, 0.001f, 1f);
                // The rates are percentages of LifeTime. LifeTime 2 with SizeRate1 20 puts time1
                // at 0.4 s.
                float time1 = LifeTime * SizeRate1 / 100f;
                float time2 = LifeTime * SizeRate2 / 100f;
                // Each slope is half the straight-line rate. With SizeStart 1, SizeMid1 0.5 and
                // time1 0.4, d1 is -0.625 per second, so the size is 0.75 at 0.4 s. A zero-length
                // span gets a zero slope instead of a division by zero.
                float d1 = SizeRate1 == 0f ? 0f : (SizeMid1 - SizeStart) / time1 / 2f;
                float d2 = (SizeRate2 - SizeRate1) == 0f ? 0f : (SizeMid2 - SizeMid1) / (time2 - time1) / 2f;
                // With SizeRate2 at 100 there is no time left after time2, so the last slope is
                // zero.
                float d3 = SizeRate2 == 100f ? 0f : (SizeEnd - SizeMid2) / (LifeTime - time2) / 2f;
                return Mathf.Clamp(SizeStart + Integrate(t, time1, time2, d1, d2, d3), 0.001f, 1f);
            }

            /// <summary>
            /// Piecewise-linear ease towards AlphaMid1 at AlphaRate1, on to AlphaMid2 at
            /// AlphaRate2, then on towards AlphaEnd, clamped to 0..1.
            /// </summary>
            public float AlphaAt(float t)
            {
                if (LifeTime <= 0f) return Mathf.Clamp01(SizeStart);
                float time1 = LifeTime * AlphaRate1 / 100f;
                float time2 = LifeTime * AlphaRate2 / 100f;
                // Zero-length spans get a zero slope instead of dividing by zero. The last slope
                // is also zero when AlphaEnd equals AlphaMid2.
                float d1 = AlphaRate1 == 0f ? 0f : (AlphaMid1 - AlphaStart) / time1;
                float d2 = (AlphaRate2 - AlphaRate1) == 0f ? 0f : (AlphaMid2 - AlphaMid1) / (time2 - time1);
                float d3 = AlphaRate2 == 100f || AlphaEnd == AlphaMid2 ? 0f : (AlphaEnd - AlphaMid2 - 0.1f) / (LifeTime - time2);
                return Mathf.Clamp01(AlphaStart + Integrate(t, time1, time2, d1, d2, d3));
            }

            /// <summary>
            /// The sum of delta1 per second up to time1, delta2 per second up to
            /// time2, and delta3 per second after that.
            /// </summary>
            private static float Integrate(float t, float time1, float time2, float delta1, float delta2, float delta3)
            {
                // t before time1 uses only the first slope, t before time2 the first two, and
                // anything later all three.
                if (t < time1) return delta1 * t;
                if (t < time2) return delta1 * time1 + delta2 * (t - time1);
                return delta1 * time1 + delta2 * (time2 - time1) + delta3 * (t - time2);
            }

            /// <summary>
            /// Sprite frame for the sheet, one frame every AniTime seconds while
            /// UseSequence is on. UseSequenceLoop ping-pongs.
            /// </summary>
            public int FrameAt(float t)
            {
                int frames = Mathf.Max(1, Col * Row);
                if ((Flag & UseSequence) == 0u || AniTime <= 0f) return 0;
                // AniTime must be positive, as checked above, or the division would be
                // meaningless.
                int index = Mathf.FloorToInt(t / AniTime);
                if ((Flag & UseSequenceLoop) == 0u) return index % frames;
                // Ping-pong over frames-1 steps each way. With 4 frames the span is 6 and indexes
                // 0..5 give 0,1,2,3,2,1. A single frame always gives 0.
                int span = Mathf.Max(1, (frames - 1) * 2);
                int phase = index % span;
                return phase >= frames ? span - phase : phase;
            }
        }

        [Tooltip("One entry per DECAL node of the effect, in file order.")]
        public Part[] Parts = new Part[0];

        [Tooltip("Seconds for one pass of the whole group.")]
        public float CycleTime = 1f;

        /// <summary>What the ground pick stops on.</summary>
        public LayerMask GroundLayers = 1 << 8;

        /// <summary>
        /// The ray starts one unit above the node, so a node slightly sunk into the ground still
        /// finds it. The total ray length is 101.
        /// </summary>
        private const float RayUp = 1f;
        private const float RayDown = 100f;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId     = Shader.PropertyToID("_Color");
        private static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        private float startTime;
        private MaterialPropertyBlock block;
        private Vector3[] pickedFrom;    // the point each decal's ground pick was made from
        private Vector3[] pickedAt;      // and what it found, carried between frames
        /// <summary>
        /// All three arrays are indexed by Parts, and are sized to Parts.Length in OnEnable.
        /// </summary>
        private bool[] picked;           // whether pickedAt is live, reset on enable

        private void OnEnable()
        {
            // Every enable restarts the cycle from zero.
            startTime = Time.time;
            if (block == null) block = new MaterialPropertyBlock();
            int count = Parts?.Length ?? 0;
            if (pickedFrom == null || pickedFrom.Length != count)
            {
                pickedFrom = new Vector3[count];
                pickedAt   = new Vector3[count];
                picked     = new bool[count];
            }
            // Forces a fresh ground pick for every decal on the first frame after an enable.
            for (int i = 0; i < count; i++) picked[i] = false;
            // Sets the first pose immediately instead of waiting for the first Update.
            Apply(0f);
        }

        private void Update() { Apply(Time.time - startTime); }

        /// <summary>
        /// Drives every decal's size, alpha, colour, placement and sprite frame from
        /// the cycle clock. A decal outside its [BeginTime, BeginTime+LifeTime) draw
        /// window is hidden.
        /// </summary>
        private void Apply(float elapsed)
        {
            if (CycleTime <= 0f || Parts == null) return;
            // The clock wraps each CycleTime. A decal whose window runs past the cycle end is cut
            // off there, and one with BeginTime at or beyond CycleTime never draws.
            float clock = Mathf.Repeat(elapsed, CycleTime);
            for (int i = 0; i < Parts.Length; i++)
            {
                Part p = Parts[i];
                if (p?.Renderer == null) continue;
                float age = clock - p.BeginTime;
                // Written as a negation so that a LifeTime of zero or less also hides the decal.
                if (!(age >= 0f && age < p.LifeTime))
                {
                    // Enabled is written only when it changes.
                    if (p.Renderer.enabled) p.Renderer.enabled = false;
                    continue;
                }

                Transform t = p.Renderer.transform;
                Vector3 world = transform.TransformPoint(p.LocalPosition);

                // Re-pick the ground only once the owner has actually moved.
                if (!picked[i] || (pickedFrom[i] - world).sqrMagnitude > 0.0001f)
                {
                    pickedFrom[i] = world;
                    pickedAt[i]   = GroundUnder(world);
                    picked[i]     = true;
                }
                Vector3 ground = pickedAt[i];

                // Fades out as the node rises Area.x above the ground under it.
                float heightDelta = Mathf.Abs(world.y - ground.y);
                // For example, with Area.x 50 and the node 10 above the ground, the scale is 0.8.
                // At 50 or more above, the decal disappears.
                float scale = p.Area.x <= 0f || heightDelta >= p.Area.x ? 0f : 1f - heightDelta / p.Area.x;
                scale *= p.SizeAt(age);
                float scaleX = p.Area.x * scale, scaleZ = p.Area.z * scale;
                float alpha = p.AlphaAt(age);

                if (scale <= 0f || scaleX <= 1e-4f || alpha <= 1e-4f)
                {
                    if (p.Renderer.enabled) p.Renderer.enabled = false;
                    continue;
                }
                if (!p.Renderer.enabled) p.Renderer.enabled = true;

                t.localScale = new Vector3(scaleX, 1f, scaleZ);
                t.position = ground;
                t.rotation = (p.Flag & Part.UseRotate) != 0u
                    ? Quaternion.AngleAxis(p.RotateAngel * age * Mathf.Rad2Deg, Vector3.up)
                    : Quaternion.identity;

                // age is below LifeTime here, so life stays in 0..1 and the colour never
                // overshoots ColorEnd.
                float life = p.LifeTime > 0f ? age / p.LifeTime : 0f;
                Color colour = p.ColorStart + (p.ColorEnd - p.ColorStart) * life;
                colour.a = alpha;

                Vector4 st;
                if ((p.Flag & Part.UseSequence) != 0u)
                {
                    int frame = p.FrameAt(age);
                    // Frames run left to right, then row by row from the top of the sheet. For
                    // example, Col 4, Row 2, frame 5 gives tiling (0.25, 0.5) and offset (0.25,
                    // 0).
                    int cols = Mathf.Max(1, p.Col), rows = Mathf.Max(1, p.Row);
                    int row = frame / cols % rows;
                    st = new Vector4(1f / cols, 1f / rows,
                        (float)(frame % cols) / cols, 1f - (float)(row + 1) / rows);
                }
                else
                {
                    st = new Vector4(1f, 1f, 0f, 0f);
                }

                // Reads the block back first, so properties set by others on the renderer survive.
                p.Renderer.GetPropertyBlock(block);
                // Both colour and both _ST names are set, so shaders using either naming pick them
                // up.
                block.SetColor(BaseColorId, colour);
                block.SetColor(ColorId, colour);
                block.SetVector(BaseMapStId, st);
                block.SetVector(MainTexStId, st);
                p.Renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>The ground straight under a world point.</summary>
        private Vector3 GroundUnder(Vector3 world)
        {
            if (!Physics.Raycast(new Vector3(world.x, world.y + RayUp, world.z), Vector3.down, out RaycastHit hit, RayUp + RayDown, GroundLayers, QueryTriggerInteraction.Ignore))
                return world;                      // nothing under it - stay at the point itself
            return hit.point;
        }
    }
}
