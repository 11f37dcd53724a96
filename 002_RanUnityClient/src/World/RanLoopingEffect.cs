/*
 * Animates the mesh nodes of a looping effect each frame. OnEnable resets one State per Part, in
 * the same order as Parts. Update then advances each node's clock and curves in Tick and pushes
 * the result onto transforms, renderers and material property blocks in Draw. Tick walks
 * piecewise-linear size and alpha curves, a colour blend, a spin angle, a UV scroll, a height
 * drift and a sprite-sheet frame. An optional RanEffectTravel on the same object supplies the
 * group's scale, direction, target and straight-line travel. Ground textures found by raycast are
 * cached per Part until the next Restart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    //
    // A particle-free looping effect node (DxLoopSingleEff),
    // rebuilt from the .effskel alone.
    //
    // This component takes one node per MESH, in section order,
    // and rebuilds DxEffectMesh: the USE* path through
    // FrameMove and Render.
    //
    // GROUP-LEVEL FLAGS
    //
    //   - EFF_CFG_NONE EFF_CFG_NEVERDIE (0x00001000, 0x00010000).
    //     NEVERDIE makes FrameMove restart the group when its
    //     lifetime ends; EFF_CFG_NONE picks which target a
    //     USEGOTOCENTER node aims at.
    public sealed class RanLoopingEffect : MonoBehaviour
    {
        // One per MESH node of the file.
        [Serializable]
        public sealed class Part
        {
            /// <summary>
            /// Draw sets its local position and BaseRotation every frame, and also its scale when
            /// there is no Dir rotator.
            /// </summary>
            public Transform Node;            // the node's GameObject.
            /// <summary>
            /// When set, this child takes the direction rotation and the animated scale, and Node
            /// keeps BaseScale; when null, the direction rotation is not applied anywhere.
            /// </summary>
            public Transform Dir;             // the USEDIRECTION rotator.
            /// <summary>
            /// When non-null, it receives the result of Spin every frame, built from the
            /// accumulated State.Angle.
            /// </summary>
            public Transform Spin;            // USEROTATE.
            /// <summary>
            /// Enabled only while the node is playing, not ended and big enough to see; Morph only
            /// acts when it is a SkinnedMeshRenderer with at least two blend shapes.
            /// </summary>
            public Renderer Renderer;         // the node's own renderer.
            [Tooltip("m_fGBeginTime - seconds into the group's clock when this node starts.")]
            public float BeginTime;
            [Tooltip("m_fGLifeTime - how long it stays alive.")]
            public float LifeTime;
            [Tooltip("m_bMoveObj - whether this is the node that carries the group's travel.")]
            public bool MoveObject;
            [Tooltip("m_matLocal, decomposed. The chain is rebuilt from these every frame because USEGOTOCENTER moves the position and the size curve moves the scale.")]
            public Vector3 BasePosition;
            public Quaternion BaseRotation = Quaternion.identity;
            public Vector3 BaseScale = Vector3.one;
            [Tooltip("m_vSizeXYZ - the per-axis stretch USESIZEXYZ reaches over the node's life.")]
            public Vector3 SizeXYZ = Vector3.one;
            [Tooltip("m_dwFlag - gates nearly everything below.")]
            public uint Flag;
            [Tooltip("m_fAlphaRate1/2 and the four-point alpha curve.")]
            public float AlphaRate1 = 25f, AlphaRate2 = 75f;
            [Tooltip("m_fSizeRate1/2 and the four-point size curve.")]
            public float SizeRate1, SizeRate2;
            /// <summary>
            /// On reset the start size is this value times 0.2, while the per-second deltas are
            /// taken from the raw start, mid and end values.
            /// </summary>
            public float SizeStart;
            public float SizeMid1;
            public float SizeMid2;
            public float SizeEnd;
            public float AlphaStart;
            public float AlphaMid1;
            public float AlphaMid2;
            public float AlphaEnd;
            [Tooltip("m_clrStart / m_clrEnd - the colour walks between them over begin+life.")]
            public Color ColorStart = Color.white;
            public Color ColorEnd = Color.white;
            [Tooltip("m_nRotationType and m_fRotationAngle (RADIANS per second) - USEROTATE.")]
            public int RotationType;
            public float RotationAngle;
            [Tooltip("m_vHeight - x the height USEHEIGHT_MESH starts at, y the height it ends at.")]
            public Vector2 Height;
            [Tooltip("m_nCol / m_nRow / m_fAniTime - the sprite sheet USESEQUENCE walks.")]
            public int Col = 1, Row = 1;
            public float AniTime;
            [Tooltip("m_vTexVel - UV units per second, integrated by USETEXMOVE.")]
            public Vector3 TexVel;
            [Tooltip("m_fTexScaleStart / m_fTexScaleEnd. Read and integrated because FrameMove does (DxEffectMesh.cpp:277-280); never applied, because Render's USETEXSCALE branch (:717-720) is empty.")]
            public float TexScaleStart, TexScaleEnd;
            [Tooltip("m_fMorphRoopNum - half-swings of the morph over the node's life.")]
            public float MorphRoopNum = 4f;
            [Tooltip("USEBLENDMESH with all three meshes loaded and equal in vertex count: the renderer is a SkinnedMeshRenderer whose blend shapes 0/1 are w0/w2 (RanEffectMeshImporter.BuildMorphMesh).")]
            public bool Morph;
            /// <summary>
            /// Trailing copies placed behind the node by Blur; they share its colour, UV and morph,
            /// and are hidden whenever the node itself is not drawn.
            /// </summary>
            public Renderer[] Blur = Array.Empty<Renderer>();
        }

        [Tooltip("The group's m_dwFlag. EFF_CFG_NEVERDIE decides whether a finished node restarts, and EFF_CFG_NONE picks which target a USEGOTOCENTER node aims at.")]
        public uint GroupFlag;
        [Tooltip("m_rThisGroup->m_fGBeginTime and m_fGLifeTime, as DxEffSingle::RestoreDeviceObjects leaves them (DxEffSingle.cpp:100-117): the m_bMoveObj node's own pair if the group has one, otherwise 0 and the LONGEST node lifetime for a never-die group. Note that is max(lifetime), not max(begin+lifetime) - the two are only the same when the longest-lived node also starts last.")]
        public float GroupBeginTime;
        /// <summary>
        /// A value of zero or below turns off the never-die restart in Tick.
        /// </summary>
        public float GroupLifeTime;
        [Tooltip("One entry per MESH node of the effect, in file order.")]
        public Part[] Parts = Array.Empty<Part>();
        // Kept for callers that ask how long the whole effect
        // runs. Not what the EFF_CFG_NEVERDIE restart measures
        // against - that is GroupLifeTime.
        [Tooltip("Kept for callers that ask how long the whole effect runs. Not what the EFF_CFG_NEVERDIE restart measures against - that is GroupLifeTime.")]
        public float CycleTime = 1f;

        /// <summary>
        /// These bits are tested against Part.Flag. CfgNone and CfgNeverDie are tested against
        /// GroupFlag instead, so CfgNone can share UseBlur's value without a clash.
        /// </summary>
        public const uint UseScale = 0x00000001;
        public const uint UseRotate = 0x00000004;
        public const uint UseDirection = 0x00000100;
        public const uint UseTexScale = 0x00000200;
        public const uint UseTexRotate = 0x00000400;
        public const uint UseTexMove = 0x00000800;
        public const uint UseBlur = 0x00001000;
        public const uint UseBlendMesh = 0x00002000;
        public const uint UseGotoCenter = 0x00004000;
        public const uint UseOtherTex = 0x00008000;
        public const uint UseSequence = 0x00010000;
        public const uint UseSequenceLoop = 0x00020000;
        public const uint UseParentRotate = 0x00040000;
        public const uint UseCullNone = 0x00200000;
        public const uint UseSizeXyz = 0x00400000;
        public const uint UseHeightMesh = 0x00800000;
        public const uint UseNormal2 = 0x04000000;
        public const uint UseGroundTex = 0x08000000;
        public const uint CfgNone = 0x00001000;
        public const uint CfgNeverDie = 0x00010000;

        /// <summary>
        /// Property IDs are looked up once. Colour and UV transform are written under both the
        /// _Base* and the _Color/_MainTex names, so either kind of shader picks them up.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");
        static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// The ground raycast only hits colliders on layer 8.
        /// </summary>
        const int GroundMask = 1 << 8;  // DxEffSingleCPS::GetGLandCPS test_mask.

        /// <summary>
        /// Per-node runtime values, index-parallel to Parts; Restart rebuilds the whole array.
        /// </summary>
        struct State
        {
            public float Age;
            public float TimeSum;       // m_fTimeSum (time since the last sprite flip, AniTime).
            public bool Play, End;
            public float Angle;         // the accumulated spin, radians.
            public float Size;
            public Vector3 SizeXyzEnd;
            public float Alpha;
            public Color ColorVar;
            public Vector3 TexVelSum;
            public float TexScale;
            public float HeightNow;
            public int NowSprite;
            public bool SequenceRoop;
            // Deltas from RestoreDeviceObjects
            // (DxEffectMesh.cpp:117-158), plus the time bounds of
            // the four-point curves. All constant once reset.
            public float SizeStart;
            /// <summary>
            /// Absolute ages on the group clock (BeginTime plus a share of LifeTime), not offsets
            /// from the node's start.
            /// </summary>
            public float SizeTime1, SizeTime2;
            public float SizeDelta1, SizeDelta2, SizeDelta3;
            public Vector3 SizeXyz;     // applied over the node's life.
            public float AlphaTime1, AlphaTime2;
            public float AlphaDelta1, AlphaDelta2, AlphaDelta3;
            public float HeightStart, HeightDelta;  // per second, not per FRAME (:153).
            public float TexScaleDelta; // per second.
            /// <summary>
            /// At least 1, so the sprite wrap in Sequence always has a frame to land on.
            /// </summary>
            public int AllSprite;
        }

        State[] states;
        MaterialPropertyBlock block;
        RanEffectTravel group;
        /// <summary>
        /// Keyed by Part reference; holds only successful lookups, so a missed raycast is tried
        /// again on the next drawn frame.
        /// </summary>
        readonly Dictionary<Part, Texture> groundTex = new Dictionary<Part, Texture>();

        /// <summary>
        /// Re-enabling always replays the effect from age zero. Apply(0) shows the reset pose
        /// before the first Update.
        /// </summary>
        void OnEnable()
        {
            // One block is shared by every renderer; Colour refills it from each renderer with
            // GetPropertyBlock before writing.
            if (block == null) block = new MaterialPropertyBlock();
            group = GetComponent<RanEffectTravel>();
            Restart();
            Apply(0f);
        }

        void Restart()
        {
            // Clears the whole property block of every renderer that got a ground texture, so the
            // old texture does not outlive the restart; Colour rewrites colour and UV on the next
            // drawn frame.
            if (groundTex.Count > 0)
            {
                foreach (Part k in groundTex.Keys)
                    if (k != null && k.Renderer != null)
                        k.Renderer.SetPropertyBlock(null);
                groundTex.Clear();
            }
            // A null Parts gives an empty array, and Apply then returns early.
            states = new State[Parts?.Length ?? 0];
            if (Parts == null) return;
            for (int i = 0; i < Parts.Length; i++)
            {
                Part p = Parts[i];
                if (p == null) continue;
                // Size defaults to 1, so a node without USESCALE keeps unit scale in the
                // SizeXyzEnd path.
                State s = new State { AllSprite = Mathf.Max(1, p.Col * p.Row), Size = 1f };
                // RestoreDeviceObjects reaches the size curve only
                // under USESIZE (DxEffectMesh.cpp:117-127).
                if ((p.Flag & UseScale) != 0)
                {
                    // For example, SizeStart 5 starts the node at size 1.
                    s.SizeStart = p.SizeStart * 0.2f; s.Size = s.SizeStart;
                    s.SizeTime1 = p.BeginTime + p.LifeTime * p.SizeRate1 / 100f;
                    s.SizeTime2 = p.BeginTime + p.LifeTime * p.SizeRate2 / 100f;
                    // A zero rate makes the first segment zero-length, so its delta is forced to 0
                    // instead of dividing by zero; the second and third segments are guarded the
                    // same way.
                    s.SizeDelta1 = p.SizeRate1 == 0f ? 0f : (p.SizeMid1 - p.SizeStart) / (s.SizeTime1 - p.BeginTime);
                    s.SizeDelta2 = p.SizeRate2 - p.SizeRate1 == 0f ? 0f : (p.SizeMid2 - p.SizeMid1) / (s.SizeTime2 - s.SizeTime1);
                    // For example, Begin 0, Life 10, rates 20/80, SizeMid2 3 and SizeEnd 1 give
                    // SizeTime2 8 and SizeDelta3 (1-3)/2 = -1 per second.
                    s.SizeDelta3 = p.SizeRate2 == 100f ? 0f : (p.SizeEnd - p.SizeMid2) / (p.BeginTime + p.LifeTime - s.SizeTime2);
                }
                if ((p.Flag & UseSizeXyz) != 0)
                    s.SizeXyz = new Vector3(p.SizeXYZ.x - 1f, p.SizeXYZ.y - 1f, p.SizeXYZ.z - 1f);
                s.Alpha = p.AlphaStart;
                s.AlphaTime1 = p.BeginTime + p.LifeTime * p.AlphaRate1 / 100f;
                s.AlphaTime2 = p.BeginTime + p.LifeTime * p.AlphaRate2 / 100f;
                s.AlphaDelta1 = p.AlphaRate1 == 0f ? 0f : (p.AlphaMid1 - p.AlphaStart) / (s.AlphaTime1 - p.BeginTime);
                s.AlphaDelta2 = p.AlphaRate2 - p.AlphaRate1 == 0f ? 0f : (p.AlphaMid2 - p.AlphaMid1) / (s.AlphaTime2 - s.AlphaTime1);
                // The last segment is flat when it has no length or no change. Otherwise, with
                // Begin 0, Life 10, Mid2 1, End 0 and AlphaRate2 75, it is (0-1-0.1)/2.5 = -0.44
                // per second.
                s.AlphaDelta3 = p.AlphaRate2 == 100f || p.AlphaEnd == p.AlphaMid2 ? 0f
                              : (p.AlphaEnd - p.AlphaMid2 - 0.1f) / (p.BeginTime + p.LifeTime - s.AlphaTime2);
                // A zero LifeTime skips this to avoid dividing by zero, leaving the height at 0.
                if ((p.Flag & UseHeightMesh) != 0 && p.LifeTime != 0f)
                {
                    s.HeightStart = p.Height.x;
                    s.HeightNow = p.Height.x;
                    s.HeightDelta = (p.Height.y - p.Height.x) / p.LifeTime;
                }
                if ((p.Flag & UseTexScale) != 0 && p.LifeTime != 0f)
                {
                    s.TexScale = p.TexScaleStart;
                    s.TexScaleDelta = (p.TexScaleEnd - p.TexScaleStart) / p.LifeTime;
                }
                states[i] = s;
            }
        }

        void Update() => Apply(Time.deltaTime);

        void Apply(float elapsed)
        {
            // The lengths differ if Parts was replaced after the last Restart; nothing runs until
            // the component is re-enabled.
            if (Parts == null || states == null || states.Length != Parts.Length) return;
            // A frame held longer than 1.1 seconds is replaced by
            // one short frame: these curves are in seconds over a
            // real lifetime, and one long held frame would snap an
            // effect along them.
            if (elapsed > 1.1f) elapsed = 0.03f;
            for (int i = 0; i < Parts.Length; i++)
            {
                Part p = Parts[i];
                // A null part or node is skipped entirely, so its State does not age.
                if (p?.Node == null) continue;
                Tick(p, ref states[i], elapsed);
                Draw(p, states[i]);
            }
        }

        void Tick(Part p, ref State s, float elapsed)
        {
            // Every node's Age starts at 0 in Restart, so all nodes share one group clock as long
            // as each is ticked every frame.
            s.Age += elapsed;
            s.TimeSum += elapsed;
            // Each node tests the group window on its own. Angle, TimeSum, TexVelSum and NowSprite
            // carry over across the restart; only the age, alpha, height, size and play flags are
            // reset.
            if ((GroupFlag & CfgNeverDie) != 0 && GroupLifeTime > 0f && s.Age >= GroupBeginTime + GroupLifeTime)
            {
                // EFF_CFG_NEVERDIE replays the group from its own
                // beginning when its lifetime ends.
                s.Age = 0f;
                s.Alpha = p.AlphaStart;
                s.HeightNow = s.HeightStart;
                s.Play = false;
                s.End = false;
                s.Size = (p.Flag & UseScale) != 0 ? s.SizeStart : 1f;
            }
            // An ended node stays frozen until the never-die restart or a re-enable.
            if (s.End) return;
            if (!s.Play)
            {
                // Before BeginTime the node stays idle, and Draw hides it because Play is false.
                if (s.Age >= p.BeginTime) s.Play = true;
                else return;
            }
            // The frame that crosses the end still advances every curve below, but Draw already
            // hides the node.
            if (s.Age >= p.BeginTime + p.LifeTime) s.End = true;
            s.Angle += elapsed * p.RotationAngle;
            // Wraps by at most one turn per frame, and only upward; a negative RotationAngle lets
            // the angle fall below zero without wrapping.
            if (s.Angle > Mathf.PI * 2f) s.Angle -= Mathf.PI * 2f;

            if ((p.Flag & UseScale) != 0)
            {
                // The segment is picked by age. With breakpoints at ages 2 and 8, age 5 adds
                // SizeDelta2 times the frame time.
                if (s.Age >= p.BeginTime && s.Age < s.SizeTime1) s.Size += s.SizeDelta1 * elapsed;
                else if (s.Age >= s.SizeTime1 && s.Age < s.SizeTime2) s.Size += s.SizeDelta2 * elapsed;
                else s.Size += s.SizeDelta3 * elapsed;
                // Clamped at zero only; there is no upper limit.
                if (s.Size < 0f) s.Size = 0f;
            }
            if ((p.Flag & UseSizeXyz) != 0 && p.LifeTime != 0f)
            {
                // Runs from 0 at BeginTime to 1 at BeginTime+LifeTime.
                float f = (s.Age - p.BeginTime) / p.LifeTime;
                s.SizeXyzEnd = new Vector3(s.Size * (1f + s.SizeXyz.x * f),
                                           s.Size * (1f + s.SizeXyz.y * f),
                                           s.Size * (1f + s.SizeXyz.z * f));
            }
            else s.SizeXyzEnd = new Vector3(s.Size, s.Size, s.Size);

            // Same three-segment scheme as size, then clamped to the 0..1 range.
            if (s.Age >= p.BeginTime && s.Age < s.AlphaTime1) s.Alpha += s.AlphaDelta1 * elapsed;
            else if (s.Age >= s.AlphaTime1 && s.Age < s.AlphaTime2) s.Alpha += s.AlphaDelta2 * elapsed;
            else s.Alpha += s.AlphaDelta3 * elapsed;
            if (s.Alpha < 0f) s.Alpha = 0f;
            if (s.Alpha > 1f) s.Alpha = 1f;

            // The colour fraction is measured against begin+life, not life. For example, Begin 2,
            // Life 2 and Age 3 give 0.75.
            float frac = p.BeginTime + p.LifeTime;
            float colourAge = frac != 0f ? s.Age / frac : 0f;
            s.ColorVar = p.ColorStart + colourAge * (p.ColorEnd - p.ColorStart);
            // The alpha curve replaces whatever alpha the start and end colours carry.
            s.ColorVar.a = s.Alpha;

            if ((p.Flag & UseTexMove) != 0)
            {
                s.TexVelSum.x += p.TexVel.x * elapsed;
                s.TexVelSum.y += p.TexVel.y * elapsed;
            }
            if ((p.Flag & UseTexScale) != 0) s.TexScale = s.TexScaleDelta * elapsed;

            if ((p.Flag & UseHeightMesh) != 0) s.HeightNow += s.HeightDelta * elapsed;
            if ((p.Flag & UseSequence) != 0) Sequence(p, ref s);
        }

        /// <summary>
        /// Flips at most one frame per call, once TimeSum passes AniTime. The loop mode ping-pongs:
        /// with four sprites, starting at 0 and heading down, it shows 0,1,2,3,2,1,0,1 and so on,
        /// because an overshoot reverses direction and steps back two.
        /// </summary>
        static void Sequence(Part p, ref State s)
        {
            if ((p.Flag & UseSequenceLoop) != 0)
            {
                if (s.TimeSum > p.AniTime)
                {
                    if (s.SequenceRoop) s.NowSprite++; else s.NowSprite--;
                    s.TimeSum = 0f;
                }
                if (s.NowSprite >= s.AllSprite) { s.SequenceRoop = !s.SequenceRoop; s.NowSprite -= 2; return; }
                if (s.NowSprite < 0) { s.SequenceRoop = !s.SequenceRoop; s.NowSprite += 2; return; }
            }
            else
            {
                // The non-loop mode wraps straight back to frame 0.
                if (s.TimeSum > p.AniTime) { s.NowSprite++; s.TimeSum = 0f; }
                if (s.NowSprite >= s.AllSprite) s.NowSprite = 0;
            }
        }

        /// <summary>
        /// Builds the pose in order: position, direction, scale, transforms, spin, travel and
        /// height; then it decides visibility and, when drawn, sets colour, morph and blur.
        /// </summary>
        void Draw(Part p, in State s)
        {
            // The travel's OutScale multiplies both the base position and the animated size.
            float extra = group != null ? group.OutScale : 1f;
            Vector3 localPos = p.BasePosition * extra;
            Vector3 center = localPos;
            Quaternion rotate = Quaternion.identity;
            bool inverse = false;
            // USEGOTOCENTER (DxEffectMesh.cpp:298-348) carries the
            // node along the rest of its life, up to the group's
            // centre.
            if ((p.Flag & UseGotoCenter) != 0)
            {
                float remain = p.BeginTime + p.LifeTime - s.Age;
                // The node slides linearly from its base position to the origin over its life. For
                // example, base (0,0,10), Life 5, Begin 0 and Age 2 give remain 3, vel (0,0,2) and
                // position (0,0,6).
                Vector3 vel = p.LifeTime != 0f ? center / p.LifeTime : Vector3.zero;
                localPos = vel * remain;
                // With CfgNone clear the node aims along vel minus its start point; with it set,
                // it aims from the start point toward the travel's TargetPos.
                if ((p.Flag & UseDirection) != 0)
                    rotate = LookAtDir(
                        (GroupFlag & CfgNone) == 0 ? vel - center : GroupState().target - center,
                        out inverse);
            }
            else if ((p.Flag & UseDirection) != 0)
                rotate = LookAtDir(GroupState().dir, out inverse);
            else if (group != null && group.OutDirect) rotate = group.OutRotate;

            Vector3 scale;
            bool visible;
            // Under USESCALE the size is uniform, so the USESIZEXYZ stretch only shows when
            // USESCALE is off. The two paths use different visibility thresholds.
            if ((p.Flag & UseScale) != 0)
            {
                float sv = s.Size * extra;
                visible = sv >= 0.00001f;
                scale = new Vector3(sv, sv, sv);
            }
            else
            {
                scale = s.SizeXyzEnd * extra;
                visible = scale.x >= 0.001f && scale.y >= 0.001f && scale.z >= 0.001f;
            }
            // LookAtDir sets inverse for a straight-down direction; negating the scale mirrors the
            // node instead of rotating it.
            if (inverse) scale = -scale;

            // Writes are skipped when the value is unchanged, so transforms are not touched
            // needlessly.
            if (p.Node.localPosition != localPos) p.Node.localPosition = localPos;
            if (p.Node.localRotation != p.BaseRotation) p.Node.localRotation = p.BaseRotation;
            if (p.Dir != null)
            {
                if (p.Node.localScale != p.BaseScale) p.Node.localScale = p.BaseScale;
                p.Dir.localRotation = rotate;
                p.Dir.localScale = scale;
            }
            else
                p.Node.localScale = Vector3.Scale(p.BaseScale, scale);

            if (p.Spin != null) p.Spin.localRotation = Spin(p, s);

            // When the travel auto-moves, this world position replaces the local position set
            // above, moving in a straight line from StartPos along Direct by the fraction of the
            // node's life.
            if (group != null && group.AutoMove && p.LifeTime != 0f)
            {
                float f = (s.Age - p.BeginTime) / p.LifeTime;
                p.Node.position = group.StartPos + group.Direct * f;
            }

            // DMA_USE_HEIGHT_BLENDMESH's upward drift is added to
            // the node's own translation (GetHeightMat,
            // DxEffectMesh.cpp:219-254, applied at :634-641), so
            // the USEDIRECTION rotator does not carry it.
            if ((p.Flag & UseHeightMesh) != 0) p.Node.position += Vector3.up * s.HeightNow;

            // A node is drawn only while it is playing, not ended, visible and has a renderer.
            bool draw = s.Play && !s.End && visible && p.Renderer != null;
            if (p.Renderer != null && p.Renderer.enabled != draw) p.Renderer.enabled = draw;
            if (!draw)
            {
                foreach (Renderer b in p.Blur) if (b != null && b.enabled) b.enabled = false;
                return;
            }

            // Colour runs first, so the renderer's block already holds colour and UV when Morph
            // and Blur run.
            Colour(p, s);
            Morph(p, s);
            Blur(p);
        }

        // USEBLENDMESH (DxEffectMesh.cpp:581-611, :739-740): the
        // meshes morph over the node's life, m_fMorphRoopNum
        // half-swings of a cosine. The three meshes are merged in
        // RanEffectMeshImporter.BuildMorphMesh onto one
        // SkinnedMeshRenderer whose blend shapes 0/1 are w0/w2.
        static void Morph(Part p, in State s)
        {
            // For example, with MorphRoopNum 4, t runs from 0 to 4π. At 0 the weights are w0 100
            // and w2 0, at an eighth of the life both are 0, and at a quarter w2 is 100: the mesh
            // swings to one end, back through the base, then to the other.
            if (!p.Morph || p.LifeTime == 0f) return;
            float t = (s.Age - p.BeginTime) / p.LifeTime * Mathf.PI * p.MorphRoopNum;
            float c = Mathf.Cos(t);
            float w0 = c >= 0f ? c * 100f : 0f;
            float w2 = c < 0f ? -c * 100f : 0f;
            SetMorph(p.Renderer, w0, w2);
            foreach (Renderer b in p.Blur) SetMorph(b, w0, w2);
        }

        static void SetMorph(Renderer r, float w0, float w2)
        {
            var skinned = r as SkinnedMeshRenderer;
            // Renderers without two blend shapes are left untouched.
            if (skinned != null && skinned.sharedMesh != null && skinned.sharedMesh.blendShapeCount >= 2)
            {
                skinned.SetBlendShapeWeight(0, w0);
                skinned.SetBlendShapeWeight(1, w2);
            }
        }

        // SearchGround (DxEffectMesh.cpp:24-44) under
        // DMA_USE_GROUND_TEX: the first ground hit straight
        // down from the node's PARENT's origin, within 1000,
        // gives the renderer's main texture under that point;
        // the returned texture is held until the effect
        // restarts.
        Texture GroundTexture(Part p)
        {
            // Starting 0.01 above the anchor lets ground lying exactly at the anchor count, and
            // 1000.01 reaches 1000 below it.
            if ((p.Flag & UseGroundTex) == 0) return null;
            if (groundTex.TryGetValue(p, out Texture held) && held != null) return held;
            Transform anchor = p.Node.parent != null ? p.Node.parent : p.Node;
            if (!Physics.Raycast(anchor.position + Vector3.up * 0.01f, Vector3.down,
                out RaycastHit hit, 1000.01f, GroundMask, QueryTriggerInteraction.Ignore))
                return null;
            Texture t = TextureAt(hit);
            if (t != null) groundTex[p] = t;
            return t;
        }

        // The renderer's main texture under the point that was
        // hit, taken from the sub-mesh the hit triangle belongs to.
        static Texture TextureAt(RaycastHit hit)
        {
            // The texture comes from a Renderer on the collider's own GameObject; there is none if
            // that object has no Renderer.
            var r = hit.collider != null ? hit.collider.GetComponent<Renderer>() : null;
            if (r == null) return null;
            Material[] mats = r.sharedMaterials;
            int slot = 0;
            if (hit.collider is MeshCollider mc && mc.sharedMesh != null && hit.triangleIndex >= 0)
            {
                Mesh mesh = mc.sharedMesh;
                // The triangle's first index is triangleIndex*3, and its sub-mesh is the one whose
                // index range holds it. For example, triangle 120 gives index 360, which falls in
                // a sub-mesh starting at 300 with 100 indices. Non-mesh colliders fall back to
                // slot 0.
                int tri = hit.triangleIndex * 3;
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    UnityEngine.Rendering.SubMeshDescriptor d = mesh.GetSubMesh(sm);
                    if (tri >= d.indexStart && tri < d.indexStart + d.indexCount) { slot = sm; break; }
                }
            }
            if (slot >= mats.Length || mats[slot] == null) return null;
            Material m = mats[slot];
            // Prefers the _BaseMap texture, otherwise falls back to the material's mainTexture.
            return m.HasProperty(BaseMapId) ? m.GetTexture(BaseMapId) : m.mainTexture;
        }

        void Colour(Part p, in State s)
        {
            Color c = s.ColorVar;
            Vector4 st;
            // For example, a 4x2 sheet at sprite 5 gives tiling (0.25, 0.5) and offset (0.25,
            // 0.5). The sprite sheet wins over the UV scroll when both flags are set.
            int cols = Mathf.Max(1, p.Col), rows = Mathf.Max(1, p.Row);
            if ((p.Flag & UseSequence) != 0)
                st = new Vector4(1f / cols, 1f / rows,
                                 (s.NowSprite % cols) / (float)cols,
                                 ((s.NowSprite / cols) % rows) / (float)rows);
            else if ((p.Flag & UseTexMove) != 0) st = new Vector4(1f, 1f, s.TexVelSum.x, s.TexVelSum.y);
            else st = new Vector4(1f, 1f, 0f, 0f);
            // Reading the block first keeps any other overrides already on the renderer, such as a
            // ground texture set on an earlier frame.
            p.Renderer.GetPropertyBlock(block);
            block.SetColor(BaseColorId, c);
            block.SetColor(ColorId, c);
            block.SetVector(BaseMapStId, st);
            block.SetVector(MainTexStId, st);
            // The ground texture goes only to the main renderer, not to the blur copies.
            Texture g = GroundTexture(p);
            if (g != null) { block.SetTexture(BaseMapId, g); block.SetTexture(MainTexId, g); }
            p.Renderer.SetPropertyBlock(block);
            foreach (Renderer b in p.Blur)
            {
                if (b == null) continue;
                b.GetPropertyBlock(block);
                block.SetColor(BaseColorId, c);
                block.SetColor(ColorId, c);
                block.SetVector(BaseMapStId, st);
                block.SetVector(MainTexStId, st);
                b.SetPropertyBlock(block);
            }
        }

        // USEBLUR extra copies trailing the node along
        // the travel (DxEffectMesh.cpp:511-537).
        void Blur(Part p)
        {
            // The copies are spaced evenly over 20 units behind the node, against the group's
            // direction; four copies sit 5 apart. A zero direction stacks them all on the node.
            if (p.Blur.Length == 0) return;
            (Vector3 dir, Vector3 _) = GroupState();
            Vector3 step = dir.normalized * 20f / p.Blur.Length;
            Vector3 world = p.Node.position;
            foreach (Renderer b in p.Blur)
            {
                if (b == null) continue;
                world -= step;
                b.transform.position = world;
                if (!b.enabled) b.enabled = true;
            }
        }

        // Picks the axes of spin types 5 and 6. Process-wide and
        // kept in PlayerPrefs, so the last pick survives a restart.
        public static bool RetailSpinAxes
        {
            get
            {
                if (retailSpin == null)
                    retailSpin = PlayerPrefs.GetInt(RetailSpinKey, 1) != 0;
                return retailSpin.Value;
            }
            set
            {
                retailSpin = value;
                PlayerPrefs.SetInt(RetailSpinKey, value ? 1 : 0);
            }
        }

        static bool? retailSpin;
        const string RetailSpinKey = "ran.effect.retailspin";

        // DxEffectMesh.cpp:369-419: the rotation is one radian
        // accumulation, whichever type.
        Quaternion Spin(Part p, in State s)
        {
            // Types 4 to 6 spin about a fixed local axis. Types 0 to 3 spin about an axis built
            // from the group's travel direction. For example, direction (1,0,0) with type 1 gives
            // extra (1,0,0) and axis (1,1,0), whose cross product (0,0,-1) is the spin axis.
            float deg = s.Angle * Mathf.Rad2Deg;
            switch (p.RotationType)
            {
                case 4: return Quaternion.Euler(deg, 0f, 0f);
                case 5:
                    return RetailSpinAxes
                        ? Quaternion.Euler(0f, deg, 0f)
                        : Quaternion.Euler(0f, 0f, deg);
                case 6:
                    return RetailSpinAxes
                        ? Quaternion.Euler(0f, 0f, deg)
                        : Quaternion.Euler(0f, deg, 0f);
                default:               // TYPE_NONE/XZ/XY/ZY.
                {
                    (Vector3 dir, Vector3 _) = GroupState();
                    Vector3 axis = dir.normalized;
                    // The direction is in world space and is converted into the Spin transform's
                    // parent space, where its localRotation applies.
                    if (p.Spin != null && p.Spin.parent != null)
                        axis = p.Spin.parent.InverseTransformDirection(axis);
                    Vector3 extra = Vector3.zero;
                    switch (p.RotationType)
                    {
                        case 0:       // TYPE_NONE.
                            return Quaternion.AngleAxis(deg, axis);
                        case 1:       // TYPE_XZ.
                            extra.x = axis.x; extra.z = axis.z;
                            if (axis.y == 0f) axis.y = 1f;
                            break;
                        case 2:       // TYPE_XY.
                            extra.x = axis.x; extra.y = axis.y;
                            if (axis.z == 0f) axis.z = 1f;
                            break;
                        case 3:       // TYPE_ZY.
                            extra.y = axis.y; extra.z = axis.z;
                            if (axis.x == 0f) axis.x = 1f;
                            break;
                        default: return Quaternion.identity;
                    }
                    return Quaternion.AngleAxis(deg, Vector3.Cross(axis, extra));
                }
            }
        }

        /// <summary>
        /// Returns a rotation that turns local +Y onto dir, with forward set to the part of world
        /// up that is perpendicular to dir. For example, dir (1,0,0) maps local Y to +X and forward
        /// to +Y. A straight-down dir gives identity with flip set, so the caller mirrors the node
        /// instead.
        /// </summary>
        internal static Quaternion LookAtDir(Vector3 dir, out bool flip)
        {
            flip = false;
            Vector3 n = dir.normalized;
            if (n.x == 0f && n.z == 0f)
            {
                // With x and z both zero, y equal to 0 means a zero vector, and straight up needs
                // no turn.
                if (n.y == 1f || n.y == 0f) return Quaternion.identity;
                if (n.y == -1f) { flip = true; return Quaternion.identity; }
            }
            Vector3 up = Vector3.up;
            Vector3 cross = up - Vector3.Dot(up, n) * n;
            cross.Normalize();
            // A cross vector that collapses to zero has no defined forward, so identity is
            // returned.
            if (cross.sqrMagnitude < 1e-12f) return Quaternion.identity;
            return Quaternion.LookRotation(cross, n);
        }

        (Vector3 dir, Vector3 target) GroupState() =>
            group != null ? (group.GDelta, group.TargetPos) : (Vector3.zero, Vector3.zero);
    }
}
