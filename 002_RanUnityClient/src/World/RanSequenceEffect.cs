using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A SEQUENCE effect: a set of textured cards. Each card has its own begin time,
    /// life, drift, gravity, orbit and four-point size / alpha curves. A card is drawn
    /// one of four ways: as a billboard, along the group's direction, upright facing
    /// the camera, or flat.
    /// </summary>
    public sealed class RanSequenceEffect : MonoBehaviour
    {
        /// <summary>
        /// One entry per card, in file order.
        /// </summary>
        [Tooltip("One entry per SEQUENCE node of the effect, in file order.")]
        public Part[] Parts = System.Array.Empty<Part>();

        /// <summary>
        /// Seconds the whole effect runs, for callers that despawn on it.
        /// </summary>
        [Tooltip("Kept for callers that ask how long the whole effect runs (RanSkillEffects despawns on it). NOT what the EFF_CFG_NEVERDIE restart measures against - that is GroupLifeTime.")]
        public float CycleTime = 1f;

        [Tooltip("The group's m_dwFlag. EFF_CFG_NEVERDIE decides whether a finished card restarts.")]
        public uint GroupFlag;

        /// <summary>
        /// The group's begin time and lifetime - the window the never-die restart is
        /// tested against.
        /// </summary>
        [Tooltip("m_rThisGroup->m_fGBeginTime and m_fGLifeTime, as DxEffSingle::RestoreDeviceObjects leaves them (DxEffSingle.cpp:100-117) - the window the never-die restart is tested against, which is max(lifetime) and not max(begin+lifetime).")]
        public float GroupBeginTime;
        public float GroupLifeTime;
        public float GroupAlpha = 1f;

        // Shared by every sequence effect: a USELIGHTING card is hidden while both are set.
        public static bool NightAndDay;
        public static bool LightsOff;

        /// <summary>
        /// One state per entry of Parts, at the same index, built only by Restart from OnEnable. If
        /// Parts is resized afterwards, Apply draws nothing until the component is re-enabled.
        /// </summary>
        State[] states;
        MaterialPropertyBlock block;
        /// <summary>
        /// May be null. Draw then uses an out scale of 1, a zero target and no stored direction.
        /// </summary>
        RanEffectTravel group;
        Camera view;

        /// <summary>
        /// Both colour and both tiling names are written, so shaders reading either the
        /// _BaseColor/_BaseMap or the _Color/_MainTex convention pick up the same values.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");
        static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        public const uint UseAni = 1;            // EFFSINGLE_USEANI
        public const uint UseRotate = 4;         // EFFSINGLE_USEROTATE
        public const uint UseCollision = 32;     // EFFSINGLE_USECOLLISION
        public const uint UseDirection = 256;    // EFFSINGLE_USEDIRECTION
        public const uint UseTexRotate = 1024;   // EFFSINGLE_USETEXROTATE
        public const uint UseGotoCenter = 16384; // EFFSINGLE_USEGOTOCENTER
        public const uint UseSequenceLoop = 131072; // EFFSINGLE_USESEQUENCELOOP
        public const uint UseBillboard = 262144; // EFFSINGLE_USEBILLBOARD
        public const uint UseBillboardUp = 524288; // EFFSINGLE_USEBILLBOARD_UP
        public const uint UseLighting = 1048576; // EFFSINGLE_USELIGHTING
        public const uint UseDynamicScale = 2097152; // EFFSINGLE_USE_DYNAMICSCALE
        public const uint UseDefaultPos = 4194304; // EFFSINGLE_USE_DFAULT_POS
        public const uint NotWorldRs = 8388608; // EFFSINGLE_USEWORLDRS
        public const uint UseRandomLife = 16777216; // EFFSINGLE_USE_RANDOM_LIFE
        /// <summary>
        /// Tested against GroupFlag only, never against a card's own Flag.
        /// </summary>
        public const uint CfgNeverDie = 65536;
        /// <summary>
        /// The square root of 2, used only with USETEXROTATE. A size of 2 becomes a quad 2.83 wide.
        /// </summary>
        public const float TexRotateSizeScale = 1.4142135f;

        /// <summary>
        /// The card's velocity, gravity, alpha, orbit, size and colour settings, the four
        /// keys of each curve in 0% / rate1 / rate2 / 100% order.
        /// </summary>
        [System.Serializable]
        public sealed class Part
        {
            public Transform Node;       // the effect-group frame node the card pivots on
            public Transform Dir;        // USEDIRECTION's parent - the group's resultant direction
            public Transform Card;       // the quad the card is drawn on
            public Transform Spin;       // USETEXROTATE's quaternion goes on the mesh one level up
            public Renderer Renderer;

            [Tooltip("m_fGBeginTime - seconds into the group's clock when this card starts.")]
            public float BeginTime;
            [Tooltip("m_fGLifeTime - how long it stays alive. USERANDOMLIFE scatters the copy this instance runs on; the curve deltas are still built from THIS value.")]
            public float LifeTime;
            [Tooltip("m_matLocal, decomposed. Rebuilt every frame because USEGOTOCENTER walks the position and m_fOut_Scale scales it.")]
            public Vector3 BasePosition;
            public Quaternion BaseRotation = Quaternion.identity;
            public Vector3 BaseScale = Vector3.one;
            [Tooltip("m_dwFlag - gates nearly everything below.")]
            public uint Flag;

            [Tooltip("m_vGVelocity - the card's own drift, in units per second.")]
            public Vector3 Velocity;
            [Tooltip("m_vGGravityStart / m_vGGravityEnd - the acceleration walks between them across the life and is added to the velocity every frame.")]
            public Vector3 GravityStart;
            [Tooltip("m_vGGravityStart / m_vGGravityEnd - the acceleration walks between them across the life and is added to the velocity every frame.")]
            public Vector3 GravityEnd;
            [Tooltip("m_fFlarePos - how far the card floats toward the camera.")]
            public float FlarePos;

            [Tooltip("m_fRotateAngel - USEROTATE's orbit rate. TURNS per second: the engine multiplies it by the frame time AND by 360 (:664).")]
            public float RotateAngel;
            [Tooltip("m_fRotateRate1/2 and the four-point m_fLength curve - the RADIUS of USEROTATE's orbit, on the same shape as the size and alpha curves.")]
            public float RotateRate1;
            [Tooltip("m_fRotateRate1/2 and the four-point m_fLength curve - the RADIUS of USEROTATE's orbit, on the same shape as the size and alpha curves.")]
            public float RotateRate2;
            public float LengthStart, LengthMid1, LengthMid2, LengthEnd;

            [Tooltip("m_fSizeRate1/2 and the four-point size curve.")]
            public float SizeRate1;
            [Tooltip("m_fSizeRate1/2 and the four-point size curve.")]
            public float SizeRate2;
            /// <summary>
            /// File sizes are full widths, but the state keeps half of them. A SizeStart of 4 draws
            /// a quad 2 wide before WidthRate and the out scale.
            /// </summary>
            public float SizeStart, SizeMid1, SizeMid2, SizeEnd;

            public float AlphaStart, AlphaMid1, AlphaMid2, AlphaEnd;
            [Tooltip("m_fAlphaRate1/2 and the four-point alpha curve.")]
            public float AlphaRate1 = 25;
            [Tooltip("m_fAlphaRate1/2 and the four-point alpha curve.")]
            public float AlphaRate2 = 75;
            [Tooltip("m_cColorStart / m_cColorEnd - the colour walks between them over the life.")]
            public Color ColorStart = Color.white;
            public Color ColorEnd = Color.white;

            [Tooltip("m_iCol x m_iRow frames, one every m_fAniTime seconds.")]
            public int Col = 1;
            [Tooltip("m_iCol x m_iRow frames, one every m_fAniTime seconds.")]
            public int Row = 1;
            /// <summary>
            /// A frame advances only once TimeSum exceeds this value. At 0, the sprite steps on
            /// every tick with a nonzero elapsed time.
            /// </summary>
            public float AniTime;

            [Tooltip("m_fTexRotateAngel - RADIANS per second the card spins in its own plane.")]
            public float TexRotateAngel;
            [Tooltip("m_fWidthRate / m_fHeightRate - the quad's per-axis multipliers.")]
            public float WidthRate = 1;
            [Tooltip("m_fWidthRate / m_fHeightRate - the quad's per-axis multipliers.")]
            public float HeightRate = 1;
        }

        struct State
        {
            /// <summary>
            /// Seconds on the group clock since Restart or the last never-die reset. BeginTime and
            /// every curve time are compared against it.
            /// </summary>
            public float Age;           // m_fAge
            public float TimeSum;       // m_fTimeSum
            public bool Play;           // m_bPlay
            public bool End;            // m_bEnd
            public Vector3 GLocation;
            public Vector3 GPrevLocation;
            public Vector3 GVelocity;
            public Vector3 GGravity;
            public Vector3 PlayPos;
            public float Size;
            public float Alpha;
            public float Length;
            public float RotateAngelSum;
            public float TexRotateAngelSum;
            public int NowSprite;
            public bool SequenceRoop;

            // The static bases: FrameMove advances copies of the velocity/gravity/length,
            // never the bases, and the curve deltas are all computed off these same bases.
            public float Life;             // this copy's life (randomised by USERANDOMLIFE)
            public Vector3 GVelocityStart;
            public Vector3 GGravityStart;
            public Vector3 GGravityDelta;
            public float SizeStart;        // half of the file's start size
            public float SizeTime1, SizeTime2;
            public float SizeDelta1, SizeDelta2, SizeDelta3;
            public float AlphaTime1, AlphaTime2;
            public float AlphaDelta1, AlphaDelta2, AlphaDelta3;
            public float RotateTime1, RotateTime2;
            public float RotateDelta1, RotateDelta2, RotateDelta3;   // m_fLength's delta
            public Color ColorDelta;
            public int AllSprite;          // m_iAllSpriteNum
        }

        /// <summary>
        /// Re-enabling rebuilds every state, so all cards start again from age 0.
        /// </summary>
        void OnEnable()
        {
            if (block == null) block = new MaterialPropertyBlock();
            group = GetComponent<RanEffectTravel>();
            Restart();
            // Place every card once before the first rendered frame.
            Apply(0);
        }

        void Restart()
        {
            states = new State[Parts?.Length ?? 0];
            if (Parts == null) return;
            for (int i = 0; i < Parts.Length; i++)
            {
                var p = Parts[i];
                if (p == null) continue;

                // At least one frame, so the wrap tests in Sequence stay in range for an empty
                // sheet.
                int sprites = Mathf.Max(1, p.Col * p.Row);
                var s = new State
                {
                    AllSprite = sprites,
                    // USERANDOMLIFE scatters THIS copy's life over [0.7, 1.3] of the
                    // base; the curve deltas below are still built off the base, so a
                    // long copy runs flat for the tail.
                    Life = (p.Flag & UseRandomLife) != 0 ? p.LifeTime * (Random.value * 0.6f + 0.7f) : p.LifeTime,
                    GVelocity = p.Velocity,
                    GVelocityStart = p.Velocity,
                    GGravity = p.GravityStart,
                    GGravityStart = p.GravityStart,
                };
                // Built from the base LifeTime, not the scattered Life. Gravity (0,-1,0) to
                // (0,-3,0) over 2 s changes by (0,-1,0) per second.
                s.GGravityDelta = p.LifeTime != 0
                    ? (p.GravityEnd - p.GravityStart) / p.LifeTime : Vector3.zero;
                s.Length = p.LengthStart;
                // Key times are absolute on the group clock. BeginTime 0.5, LifeTime 2 and rate 25
                // give 1.0.
                s.RotateTime1 = p.BeginTime + p.LifeTime * p.RotateRate1 / 100f;
                s.RotateTime2 = p.BeginTime + p.LifeTime * p.RotateRate2 / 100f;
                // Each leg is zero when its span is empty: rate1 0, rate1 equal to rate2, or rate2
                // 100. That keeps the division off a zero span.
                s.RotateDelta1 = p.RotateRate1 == 0 ? 0 : (p.LengthMid1 - p.LengthStart) / (s.RotateTime1 - p.BeginTime);
                s.RotateDelta2 = p.RotateRate2 - p.RotateRate1 == 0 ? 0 : (p.LengthMid2 - p.LengthMid1) / (s.RotateTime2 - s.RotateTime1);
                s.RotateDelta3 = p.RotateRate2 == 100 ? 0 : (p.LengthEnd - p.LengthMid2) / (p.BeginTime + p.LifeTime - s.RotateTime2);

                s.SizeStart = p.SizeStart / 2f;
                s.Size = s.SizeStart;
                s.SizeTime1 = p.BeginTime + p.LifeTime * p.SizeRate1 / 100f;
                s.SizeTime2 = p.BeginTime + p.LifeTime * p.SizeRate2 / 100f;
                s.SizeDelta1 = p.SizeRate1 == 0 ? 0 : (p.SizeMid1 - p.SizeStart) / (s.SizeTime1 - p.BeginTime);
                s.SizeDelta2 = p.SizeRate2 - p.SizeRate1 == 0 ? 0 : (p.SizeMid2 - p.SizeMid1) / (s.SizeTime2 - s.SizeTime1);
                s.SizeDelta3 = p.SizeRate2 == 100 ? 0 : (p.SizeEnd - p.SizeMid2) / (p.BeginTime + p.LifeTime - s.SizeTime2);

                s.Alpha = p.AlphaStart;
                s.AlphaTime1 = p.BeginTime + p.LifeTime * p.AlphaRate1 / 100f;
                s.AlphaTime2 = p.BeginTime + p.LifeTime * p.AlphaRate2 / 100f;
                s.AlphaDelta1 = p.AlphaRate1 == 0 ? 0 : (p.AlphaMid1 - p.AlphaStart) / (s.AlphaTime1 - p.BeginTime);
                s.AlphaDelta2 = p.AlphaRate2 - p.AlphaRate1 == 0 ? 0 : (p.AlphaMid2 - p.AlphaMid1) / (s.AlphaTime2 - s.AlphaTime1);
                // The last leg fades an extra 0.1 below the end key.
                s.AlphaDelta3 = p.AlphaRate2 == 100 || p.AlphaEnd == p.AlphaMid2 ? 0
                    : (p.AlphaEnd - p.AlphaMid2 - 0.1f) / (p.BeginTime + p.LifeTime - s.AlphaTime2);
                // The only delta built from the scattered Life. Its alpha is 0, so adding it never
                // moves the alpha. Red going 1 to 0 over a Life of 2 changes by -0.5 per second.
                s.ColorDelta = s.Life != 0
                    ? new Color((p.ColorEnd.r - p.ColorStart.r) / s.Life, (p.ColorEnd.g - p.ColorStart.g) / s.Life, (p.ColorEnd.b - p.ColorStart.b) / s.Life, 0)
                    : new Color(0, 0, 0, 0);

                states[i] = s;
            }
        }

        void Update()
        {
            Apply(Time.deltaTime);
        }

        void Apply(float elapsed)
        {
            if (Parts == null || states == null || states.Length != Parts.Length) return;
            if (view == null) view = Camera.main;
            // A hitch longer than 1.1 s is replaced by one ordinary frame step rather
            // than skipping every card forward by the stall's length.
            if (elapsed > 1.1f) elapsed = 0.03f;

            for (int i = 0; i < Parts.Length; i++)
            {
                var p = Parts[i];
                if (p == null || p.Card == null) continue;
                // Tick runs before Draw because Draw's alpha curve and render test read the age
                // and state Tick has just set.
                Tick(p, ref states[i], elapsed);
                Draw(p, ref states[i], elapsed);
            }
        }

        void Tick(Part p, ref State s, float elapsed)
        {
            // Both clocks advance even for an ended card, so the never-die test below can still
            // fire.
            s.Age += elapsed;
            s.TimeSum += elapsed;

            // EFF_CFG_NEVERDIE restarts the card once its age passes the group's own
            // window (GroupBeginTime + GroupLifeTime), not the card's.
            if ((GroupFlag & CfgNeverDie) != 0 && GroupLifeTime > 0 && s.Age >= GroupBeginTime + GroupLifeTime)
            {
                // Only the age, the curves and the play flags reset. TimeSum, the sprite index and
                // both spin sums carry on. Without USE_DFAULT_POS, position, velocity and gravity
                // also carry on from where the card ended.
                s.Age = 0;
                s.Size = s.SizeStart;
                s.Alpha = p.AlphaStart;
                s.Length = p.LengthStart;
                s.Play = false;
                s.End = false;
                if ((p.Flag & UseDefaultPos) != 0)
                {
                    s.GLocation = Vector3.zero;
                    s.GGravity = s.GGravityStart;
                    s.GVelocity = s.GVelocityStart;
                }
            }

            if (s.End) return;

            if (!s.Play)
            {
                if (s.Age >= p.BeginTime) s.Play = true;
                else return;
            }

            // Card END: a finished card stays ended until the never-die restart above.
            if (s.Age >= p.BeginTime + s.Life) s.End = true;

            // Saved before the move so Orbit sees this frame's displacement as the travel
            // direction.
            s.GPrevLocation = s.GLocation;
            s.GLocation += s.GVelocity * elapsed;
            // Bounces off the y = 0 plane of the card's frame, keeping 70% of the vertical speed.
            // -5 becomes 3.5 and is applied at once to climb back this frame.
            if ((p.Flag & UseCollision) != 0 && s.GLocation.y < 0)
            {
                s.GVelocity.y = -s.GVelocity.y * 0.7f;
                s.GLocation.y += s.GVelocity.y * elapsed;
            }
            // The position moves with the old velocity, the velocity with the old gravity, and
            // only then does gravity step.
            s.GVelocity += s.GGravity * elapsed;
            // gravity eases toward its end key across the life
            s.GGravity += s.GGravityDelta * elapsed;

            if ((p.Flag & UseRotate) == 0)
            {
                s.PlayPos = s.GLocation;
            }
            else
            {
                Orbit(p, ref s, elapsed);
            }
            s.GPrevLocation = s.GLocation;

            if (s.Age >= p.BeginTime && s.Age < s.SizeTime1)
                s.Size += s.SizeDelta1 * elapsed / 2f;
            else if (s.Age >= s.SizeTime1 && s.Age < s.SizeTime2)
                s.Size += s.SizeDelta2 * elapsed / 2f;
            else
                s.Size += s.SizeDelta3 * elapsed / 2f;
            // A size of zero fails the render test in Draw, so a shrinking card disappears rather
            // than flipping.
            if (s.Size < 0) s.Size = 0;

            if ((p.Flag & UseAni) != 0) Sequence(p, ref s);
        }

        static void Orbit(Part p, ref State s, float elapsed)
        {
            // USEROTATE orbits the card around its CURRENT travel direction
            // (position - last frame).
            Vector3 toward = elapsed > 0 ? (s.GLocation - s.GPrevLocation) / elapsed : Vector3.zero;
            Vector3 axis;
            // The band keeps the divisor below, -20000 times toward.y, away from zero. Slower
            // vertical travel falls back to +y.
            if (toward.y > 0.01f || toward.y < -0.01f)
            {
                // Projects the vertical segment (-0.01f,1e4,0)->(-0.01f,-1e4,0) onto the
                // travel direction, and the orbit circles that point on the segment.
                var a = new Vector3(-0.01f, 10000f, 0);
                var b = new Vector3(-0.01f, -10000f, 0);
                float da = Vector3.Dot(a, toward), db = Vector3.Dot(b, toward);
                float t = db - da != 0 ? -da / (db - da) : 0;
                // The point found is (-0.01, 0.01*tx/ty, 0), so the axis is (-ty, tx, 0)
                // normalised: perpendicular to the travel in the XY plane. Travel (0, 2, 0) gives
                // (-1, 0, 0).
                axis = (a + t * (b - a)).normalized;
            }
            else axis = Vector3.up; // degenerate "no rotate": m_vAxis(0, 1, 0)

            // The radius follows the same four-point timing as size and alpha.
            if (s.Age >= p.BeginTime && s.Age < s.RotateTime1)
                s.Length += s.RotateDelta1 * elapsed;
            else if (s.Age >= s.RotateTime1 && s.Age < s.RotateTime2)
                s.Length += s.RotateDelta2 * elapsed;
            else
                s.Length += s.RotateDelta3 * elapsed;

            Vector3 orbit = axis * s.Length;
            // Turns to degrees. A rate of 0.5 over 0.1 s adds 18 degrees.
            s.RotateAngelSum += p.RotateAngel * elapsed * 360f;
            Vector3 q = Quaternion.AngleAxis(
                toward.y > 0f ? s.RotateAngelSum : s.RotateAngelSum + 180f, toward) * orbit;
            // Draw places the card at PlayPos, not GLocation, so the orbit offset is what is
            // drawn.
            s.PlayPos = s.GLocation + q;
        }

        static void Sequence(Part p, ref State s)
        {
            // m_fTimeSum is the card's own clock; one frame advances every AniTime seconds.
            if ((p.Flag & UseSequenceLoop) != 0)
            {
                // "ping-pong" - SEQUENCEROOP bounces between the two ends, and flips back
                // when it would index past either one.
                if (s.TimeSum > p.AniTime)
                {
                    // SequenceRoop starts false, so the first step goes to -1 and bounces to 1.
                    // Four frames play 0,1,2,3,2,1,0,1 and show each end once.
                    if (s.SequenceRoop) s.NowSprite++; else s.NowSprite--;
                    s.TimeSum = 0;
                }
                if (s.NowSprite >= s.AllSprite)
                {
                    s.SequenceRoop = !s.SequenceRoop;
                    s.NowSprite -= 2;
                    return;
                }
                if (s.NowSprite < 0)
                {
                    s.SequenceRoop = !s.SequenceRoop;
                    s.NowSprite += 2;
                    return;
                }
            }
            else
            {
                if (s.TimeSum > p.AniTime)
                {
                    s.NowSprite++;
                    s.TimeSum = 0;
                }
                if (s.NowSprite >= s.AllSprite) s.NowSprite = 0;
            }
        }

        /// <summary>
        /// Also steps the alpha curve, so it must run on every Apply, even for a hidden card.
        /// </summary>
        void Draw(Part p, ref State s, float elapsed)
        {
            // Every card's position and size are multiplied by the group's out scale,
            // 1 without a group.
            float outScale = group != null ? group.OutScale : 1f;
            // Rebuilt from the file's own matrix each frame - USEGOTOCENTER collapses the
            // base position as the card ages, and OutScale scales it.
            Vector3 basePosition = p.BasePosition * outScale;

            // Stepped here rather than in Tick, so alpha advances on every Apply call that reaches
            // Draw.
            if (s.Age >= p.BeginTime && s.Age < s.AlphaTime1)
                s.Alpha += s.AlphaDelta1 * elapsed;
            else if (s.Age >= s.AlphaTime1 && s.Age < s.AlphaTime2)
                s.Alpha += s.AlphaDelta2 * elapsed;
            else if (s.Play)
                s.Alpha += s.AlphaDelta3 * elapsed;
            if (s.Alpha < 0) s.Alpha = 0;
            if (s.Alpha > 1) s.Alpha = 1;

            Color color = p.ColorStart;
            color.a = s.Alpha * GroupAlpha;
            // Unity's Color addition does not clamp. A red delta of -0.5, 1 s after BeginTime,
            // gives start red minus 0.5.
            color += s.ColorDelta * (s.Age - p.BeginTime);

            if ((p.Flag & UseGotoCenter) != 0)
            {
                // The base offset shrinks linearly to zero by the end of the card's life.
                float estimate = p.BeginTime + s.Life - s.Age;
                // The result is the base scaled by the life left. BasePosition (4,0,0), a Life of
                // 2 and 0.5 s left give (1,0,0).
                basePosition = (s.Life != 0 ? p.BasePosition / s.Life : Vector3.zero) * estimate;
            }

            // NotWorldRs keeps only the parent's position; otherwise the card follows the
            // parent's full matrix.
            Transform node = p.Node != null ? p.Node : p.Card;
            // A card at the top of the hierarchy uses this object as its parent.
            Transform parent = node != null && node.parent != null ? node.parent : transform;
            Matrix4x4 effect = ((p.Flag & NotWorldRs) != 0
                    ? Matrix4x4.Translate(parent.position)
                    : parent.localToWorldMatrix)
                * Matrix4x4.TRS(basePosition, p.BaseRotation, p.BaseScale);
            Vector3 position = effect.MultiplyPoint3x4(s.PlayPos);

            bool render = s.Play && !s.End && s.Size > 0 && s.Alpha > 0;
            // These are statics, so one setting hides the USELIGHTING cards of every sequence
            // effect at once.
            if ((p.Flag & UseLighting) != 0 && NightAndDay && LightsOff) render = false;
            if (!render)
            {
                if (p.Renderer != null && p.Renderer.enabled) p.Renderer.enabled = false;
                return;
            }

            // Vector from the card to the camera.
            Vector3 dec = view != null ? view.transform.position - position : Vector3.zero;
            float distance = dec.magnitude;

            float size = s.Size * outScale;
            // Replaces the out scale with camera distance. A state size of 2 at distance 50 gives
            // 2.
            if ((p.Flag & UseDynamicScale) != 0) size = s.Size * distance * 0.02f;
            // USETEXROTATE inflates the card by sqrt(2) so the turning texture stays
            // inside the quad.
            float scale = (p.Flag & UseTexRotate) != 0 ? size * TexRotateSizeScale : size;

            Vector3 cardSize = new Vector3(scale * p.WidthRate, scale * p.HeightRate, 1f);

            // The texture only turns on a billboarded, directed or upright card.
            bool hasTexRotate = (p.Flag & UseTexRotate) != 0;
            if (hasTexRotate &&
                (p.Flag & (UseBillboard | UseDirection | UseBillboardUp)) != 0
            ) {
                s.TexRotateAngelSum += p.TexRotateAngel * elapsed;
            }
            // The spin sum is in radians, so it is converted to degrees and offset by -45. π/2
            // gives z = -135.
            Quaternion texRotate = hasTexRotate &&
                (p.Flag & (UseBillboard | UseDirection | UseBillboardUp)) != 0
                ? Quaternion.Euler(0, 0, -s.TexRotateAngelSum * Mathf.Rad2Deg - 45f)
                : Quaternion.identity;

            // Exclusive orientation modes, checked in order.
            bool billboard = (p.Flag & UseBillboard) != 0;
            bool upFacing = (p.Flag & UseBillboardUp) != 0;
            bool visible = true;
            // Uses the camera's own rotation rather than a look-at, so every billboard stays
            // parallel to the view plane.
            if (billboard)
            {
                // Faces the camera with the view's own rotation, floated toward it by FlarePos.
                Vector3 to = distance > 0 ? dec / distance : Vector3.zero;
                Quaternion look = view != null ? view.transform.rotation : Quaternion.identity;
                p.Card.SetPositionAndRotation(position + to * p.FlarePos, look);
                SetWorldSize(p.Card, cardSize);
            }
            else if ((p.Flag & UseDirection) != 0)
            {
                if (p.Node == null || p.Dir == null)
                {
                    if (p.Renderer != null && p.Renderer.enabled) p.Renderer.enabled = false;
                    return;
                }
                Quaternion direction;
                if (group != null && group.OutDirect)
                {
                    // The group's stored direction, with the quad mirrored across its width.
                    direction = Billboard(group.Direct, out visible);
                    // The negative width mirrors the quad across its vertical axis.
                    cardSize.x = -cardSize.x;
                }
                else
                {
                    // Points from the card's base toward the group's target every frame, so
                    // the effect turns with the caster.
                    Vector3 target = (group != null ? group.TargetPos : Vector3.zero) - p.BasePosition;
                    direction = target != Vector3.zero
                        ? LookAtDirXZ(target, out visible)
                        : Quaternion.identity;
                }
                // The node carries the file's matrix, the dir node the direction, the card the quad.
                Vector3 to = dec.magnitude > 0 ? dec / dec.magnitude : Vector3.zero;
                // This mode writes local transforms, so the card's world size comes from the
                // hierarchy, not from SetWorldSize.
                p.Node.localPosition = basePosition;
                p.Node.localRotation = p.BaseRotation;
                p.Node.localScale = p.BaseScale;
                p.Dir.localRotation = direction;
                p.Card.localPosition = to * p.FlarePos;
                p.Card.localRotation = Quaternion.identity;
                p.Card.localScale = cardSize;
            }
            else if (upFacing)
            {
                // Upright, turned toward the camera around the vertical axis.
                Quaternion orientation = LookAtHeight(out visible);
                Vector3 to = dec.magnitude > 0 ? dec / dec.magnitude : Vector3.zero;
                p.Card.SetPositionAndRotation(position + orientation * (to * p.FlarePos), orientation);
                SetWorldSize(p.Card, cardSize);
            }
            else
            {
                // Neither billboarded nor directed: the card lies flat at the origin at its
                // start size.
                p.Card.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(-90f, 0f, 0f));
                SetWorldSize(p.Card, new Vector3(s.SizeStart, s.SizeStart, 1f));
            }

            if (p.Spin != null) p.Spin.localRotation = texRotate;

            if (p.Renderer == null) return;
            // The enabled flag is only written on change. A degenerate frame from the helpers
            // hides the card.
            if (p.Renderer.enabled != visible) p.Renderer.enabled = visible;
            if (!visible) return;

            // The block is read back first so other values already on the renderer survive.
            p.Renderer.GetPropertyBlock(block);
            block.SetColor(BaseColorId, color);
            block.SetColor(ColorId, color);

            // UV sequence frame - `NowSprite % iCol` and `NowSprite / iCol % iRow`,
            // expressed through the _BaseMap_ST / _MainTex_ST the shaders read.
            Vector4 sheet = Sheet(p, in s);
            block.SetVector(BaseMapStId, sheet);
            block.SetVector(MainTexStId, sheet);

            p.Renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// m_iCol x m_iRow grid cell as a UV scale + offset pair - without USEANI the
        /// whole quad is sampled.
        /// </summary>
        static Vector4 Sheet(Part p, in State s)
        {
            // Row 0 is the top of the sheet because UV v runs upward. Col 4, Row 2 and sprite 5
            // give (0.25, 0.5, 0.25, 0).
            if ((p.Flag & UseAni) == 0) return new Vector4(1, 1, 0, 0);
            int cols = Mathf.Max(1, p.Col), rows = Mathf.Max(1, p.Row);
            int col = s.NowSprite % cols;
            int row = (s.NowSprite / cols) % rows;
            return new Vector4(1f / cols, 1f / rows, (float)col / cols, (float)(rows - 1 - row) / rows);
        }

        /// <summary>
        /// Divides by the parent's lossy scale so the card ends at the requested world size. A
        /// parent scale of 2 and a size of 3 give a local scale of 1.5. A zero axis passes the size
        /// through.
        /// </summary>
        static void SetWorldSize(Transform card, Vector3 size)
        {
            Vector3 parent = card.parent != null ? card.parent.lossyScale : Vector3.one;
            card.localScale = new Vector3(
                parent.x != 0 ? size.x / parent.x : size.x,
                parent.y != 0 ? size.y / parent.y : size.y,
                parent.z != 0 ? size.z / parent.z : size.z);
        }

        /// <summary>
        /// An upright frame turned toward the camera around +y: h = (forward.z, 0,
        /// -forward.x), facing h cross up. Not visible when the camera's right and forward
        /// are parallel in the horizontal plane.
        /// </summary>
        Quaternion LookAtHeight(out bool visible)
        {
            visible = true;
            if (view == null) return Quaternion.identity;
            Vector3 right = view.transform.right;
            Vector3 forward = view.transform.forward;
            // This term is the y part of right × forward. It is zero when the camera looks
            // straight up or down, where forward has no horizontal part.
            if (Mathf.Abs(right.x * forward.z - forward.x * right.z) < 1e-6f)
            {
                visible = false;
                return Quaternion.identity;
            }
            var h = new Vector3(forward.z, 0, -forward.x);
            h.Normalize();
            // h × up is (forward.x, 0, forward.z), so the card faces along the camera's horizontal
            // forward. Forward (0,-0.6,0.8) gives (0,0,1).
            return Quaternion.LookRotation(Vector3.Cross(h, Vector3.up), Vector3.up);
        }

        /// <summary>
        /// A frame whose forward lies across the direction, with up as close to +y as
        /// the direction allows.
        /// </summary>
        static Quaternion LookAtDirXZ(Vector3 direction, out bool visible)
        {
            visible = true;
            Vector3 z = direction.normalized;
            // Up with its component along the direction removed. It vanishes when the direction is
            // vertical.
            Vector3 h = Vector3.up - Vector3.Dot(Vector3.up, z) * z;
            if (h.sqrMagnitude < 1e-12f)
            {
                visible = false;
                return Quaternion.identity;     // singular with +Y up
            }
            h.Normalize();
            // The forward is perpendicular to the direction, so the quad's plane contains it.
            // Direction (1,0,0) gives forward (0,0,1), up (0,1,0).
            return Quaternion.LookRotation(Vector3.Cross(z, h), h);
        }

        /// <summary>
        /// A frame looking along the direction, with up as close to +y as the direction
        /// allows.
        /// </summary>
        static Quaternion Billboard(Vector3 direction, out bool visible)
        {
            visible = true;
            Vector3 z = direction.normalized;
            Vector3 h = Vector3.up - Vector3.Dot(Vector3.up, z) * z;
            if (h.sqrMagnitude < 1e-12f)
            {
                visible = false;
                return Quaternion.identity;
            }
            h.Normalize();
            // Unlike LookAtDirXZ, this faces along the direction itself. It is also hidden when
            // the direction is vertical.
            return Quaternion.LookRotation(z, h);
        }
    }
}
