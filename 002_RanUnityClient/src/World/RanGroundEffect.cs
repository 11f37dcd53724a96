using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// <para>Port of RenderEngine's DxEffectGround (DxEffectGround.cpp) onto a Unity object.</para>
    ///
    /// <para>Used by the Chi ground disc. Not skill-only: anything that attaches it draws it,
    /// for the local player and peers alike.</para>
    ///
    /// <para>What matters is the curve: one constant rate per linear segment between the three
    /// times the file gives (percent of LifeTime), so the end values only mean something through
    /// Start + dt * ((Mid - Start) / time). The per-file texture machinery of the old engine is
    /// not carried over: the disc shader replaces it.</para>
    /// </summary>
    public sealed class RanGroundEffect : MonoBehaviour
    {
        /// <summary>
        /// <para>One GROUND node's worth of file data - a quad renderer carrying the PROPERTY
        /// block.</para>
        /// </summary>
        [Serializable]
        public sealed class Part
        {
            public Renderer Renderer;

            /// <summary>
            /// <para>Local TRANSFORM TM, applied directly to the renderer's transform.</para>
            /// </summary>
            public Quaternion LocalRotation = Quaternion.identity;
            public Vector3 LocalScale = Vector3.one;
            public Vector3 LocalPosition;

            /// <summary>Seconds into the group's cycle when this disc starts drawing.</summary>
            [Tooltip("Seconds into the group's cycle when this disc starts drawing.")]
            public float BeginTime;

            /// <summary>
            /// Curves clamp this to at least 0.0001 so every rate stays finite, but Tick ends the
            /// disc at BeginTime + LifeTime using the raw value.
            /// </summary>
            public float LifeTime;

            /// <summary>PROPERTY size curve, reached at SizeRate1/2 percent of LifeTime.</summary>
            [Tooltip("PROPERTY size curve, reached at SizeRate1/2 percent of LifeTime.")]
            public float SizeRate1;

            [Tooltip("PROPERTY size curve, reached at SizeRate1/2 percent of LifeTime.")]
            public float SizeRate2;
            /// <summary>
            /// Halved when the curve is built, and Tick halves the rate too. Example: SizeStart 4,
            /// SizeMid1 8, SizeRate1 50, LifeTime 2, BeginTime 0 give SizeTime1 1 and SizeDelta1 4,
            /// so the scale goes from 2 to 4 over the first second.
            /// </summary>
            public float SizeStart;
            public float SizeMid1;
            public float SizeMid2;
            public float SizeEnd;

            /// <summary>How far the disc floats off the ground, under USEHEIGHT.</summary>
            [Tooltip("How far the disc floats off the ground, under USEHEIGHT.")]
            public float HeightRate1;

            [Tooltip("How far the disc floats off the ground, under USEHEIGHT.")]
            public float HeightRate2;
            public float HeightStart;
            public float HeightMid1;
            public float HeightMid2;
            public float HeightEnd;

            /// <summary>Degrees per second about Y, under USEROTATE (m_fRotateAngel).</summary>
            [Tooltip("Degrees per second about Y, under USEROTATE (m_fRotateAngel).")]
            public float RotateAngel;

            [Tooltip("Sprite sheet: Col x Row frames, one every AniTime seconds.")]
            public int Col = 1;

            [Tooltip("Sprite sheet: Col x Row frames, one every AniTime seconds.")]
            public int Row = 1;
            public float AniTime;
            /// <summary>
            /// With no alpha times from the file, the defaults split the life into a quarter, a
            /// half and a quarter.
            /// </summary>
            public float AlphaRate1 = 25f;
            public float AlphaRate2 = 75f;
            public float AlphaStart;
            public float AlphaMid1;
            public float AlphaMid2;
            public float AlphaEnd;
            public Color ColorStart = Color.white;
            public Color ColorEnd = Color.white;

            /// <summary>PROPERTY m_dwFlag - USEANI, USEROTATE, USEHEIGHT, USESEQUENCELOOP, USENORMAL, USEPICKING.</summary>
            [Tooltip("PROPERTY m_dwFlag - USEANI, USEROTATE, USEHEIGHT, USESEQUENCELOOP, USENORMAL, USEPICKING.")]
            public uint Flag;

            public const uint UseAni = 0x0001;
            public const uint UseRotate = 0x0004;
            public const uint UseHeight = 0x0008;
            public const uint UseSourceDecal = 0x0020;
            public const uint UseSequence = 0x0001_0000;
            public const uint UseSequenceLoop = 0x0002_0000;
            public const uint UseNormal = 0x0010_0000;
            public const uint UsePicking = 0x0020_0000;

            /// <summary>The +0.3 every disc draws above its ground sample.</summary>
            public const float GroundBias = 0.3f;
        }

        /// <summary>
        /// <para>Everything DxEffectGround keeps per instance - the curve thresholds and rates,
        /// and the disc's own clock.</para>
        /// </summary>
        private struct State
        {
            public float Age;
            public float TimeSum;
            public bool Play;
            public bool End;
            public float Size;
            public float Alpha;
            public float Height;
            public float RotateAngelSum;
            public int NowSprite;
            public bool SequenceRoop;
            public bool PickOk;
            public float PickY;
            public Vector3 PickPrev;

            /// <summary>
            /// Times are absolute ages (BeginTime plus a percent of the life); deltas are units per
            /// second for each segment.
            /// </summary>
            public float SizeStart, SizeTime1, SizeTime2, SizeDelta1, SizeDelta2, SizeDelta3;
            public float HeightTime1, HeightTime2, HeightDelta1, HeightDelta2, HeightDelta3;
            public float AlphaTime1, AlphaTime2, AlphaDelta1, AlphaDelta2, AlphaDelta3;
            public Color ColorDelta;
            public int AllSprite;
        }

        /// <summary>One entry per GROUND node of the effect, in file order.</summary>
        [Tooltip("One entry per GROUND node of the effect, in file order.")]
        public Part[] Parts = Array.Empty<Part>();

        /// <summary>
        /// <para>m_rThisGroup->m_fGBeginTime and m_fGLifeTime - the window the never-die restart
        /// is tested against (DxEffectGround.cpp:653-665).</para>
        /// </summary>
        [Tooltip("m_rThisGroup->m_fGBeginTime and m_fGLifeTime - the window the never-die restart is tested against (DxEffectGround.cpp:653-665).")]
        public float GroupBeginTime;
        public float GroupLifeTime;

        /// <summary>Kept for callers that ask how long the whole effect runs (RanSkillEffects despawns on it). NOT what the EFF_CFG_NEVERDIE restart measures against - that is GroupLifeTime.</summary>
        [Tooltip("Kept for callers that ask how long the whole effect runs (RanSkillEffects despawns on it). NOT what the EFF_CFG_NEVERDIE restart measures against - that is GroupLifeTime.")]
        public float CycleTime = 1f;

        /// <summary>The group's m_dwFlag. EFF_CFG_NEVERDIE decides whether a finished disc restarts.</summary>
        [Tooltip("The group's m_dwFlag. EFF_CFG_NEVERDIE decides whether a finished disc restarts.")]
        public uint GroupFlag;

        /// <summary>Multiplies every disc's alpha - 1 keeps the disc visible.</summary>
        public float GroupAlpha = 1f;

        public const uint CfgNeverDie = 0x0001_0000;

        // Layer 8, the ground layer the picking ray tests against.
        private const int GroundMask = 1 << 8;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        /// <summary>
        /// One entry per Parts entry, built only in OnEnable; Apply does nothing while the two
        /// lengths differ.
        /// </summary>
        private State[] states;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Shared by every instance and looked up again once it is destroyed or disabled.
        /// </summary>
        private static Light sun;

        private void OnEnable()
        {
            block ??= new MaterialPropertyBlock();
            Restart();
            // Apply(0) sets visibility and the start pose at once, so a disc with a later
            // BeginTime stays hidden from the first frame.
            Apply(0f);
        }

        private void Restart()
        {
            states = new State[Parts?.Length ?? 0];
            if (Parts == null) { return; }

            for (int i = 0; i < Parts.Length; i++)
            {
                var p = Parts[i];
                if (p == null) { continue; }

                ref var s = ref states[i];
                float b = p.BeginTime;
                // Guards every division by the life below.
                float life = Mathf.Max(0.0001f, p.LifeTime);

                // CreateEffect, DxEffectGround.cpp:393-406.
                s.Height = p.HeightStart;
                s.HeightTime1 = b + life * p.HeightRate1 / 100f;
                s.HeightTime2 = b + life * p.HeightRate2 / 100f;
                // A zero rate means a zero-length first segment, so its delta is 0 instead of a
                // division by zero; equal rates and Rate2 == 100 do the same for the later
                // segments.
                s.HeightDelta1 = p.HeightRate1 == 0 ? 0 : (p.HeightMid1 - p.HeightStart) / (s.HeightTime1 - b);
                s.HeightDelta2 = (p.HeightRate2 - p.HeightRate1) == 0 ? 0 : (p.HeightMid2 - p.HeightMid1) / (s.HeightTime2 - s.HeightTime1);
                s.HeightDelta3 = p.HeightRate2 == 100 ? 0 : (p.HeightEnd - p.HeightMid2) / (b + life - s.HeightTime2);

                // m_fSize = vSize[BEGIN] / 2. The old engine's quad already spans -1..1, so
                // half turns its diameter into the size file's; these primitives have unit radius.
                s.Size = s.SizeStart = p.SizeStart / 2f;
                s.SizeTime1 = b + life * p.SizeRate1 / 100f;
                s.SizeTime2 = b + life * p.SizeRate2 / 100f;
                s.SizeDelta1 = p.SizeRate1 == 0 ? 0 : (p.SizeMid1 - p.SizeStart) / (s.SizeTime1 - b);
                s.SizeDelta2 = (p.SizeRate2 - p.SizeRate1) == 0 ? 0 : (p.SizeMid2 - p.SizeMid1) / (s.SizeTime2 - s.SizeTime1);
                s.SizeDelta3 = p.SizeRate2 == 100 ? 0 : (p.SizeEnd - p.SizeMid2) / (b + life - s.SizeTime2);

                s.Alpha = p.AlphaStart;
                s.AlphaTime1 = b + life * p.AlphaRate1 / 100f;
                s.AlphaTime2 = b + life * p.AlphaRate2 / 100f;
                s.AlphaDelta1 = p.AlphaRate1 == 0 ? 0 : (p.AlphaMid1 - p.AlphaStart) / (s.AlphaTime1 - b);
                s.AlphaDelta2 = (p.AlphaRate2 - p.AlphaRate1) == 0 ? 0 : (p.AlphaMid2 - p.AlphaMid1) / (s.AlphaTime2 - s.AlphaTime1);
                // Also 0 when AlphaEnd equals AlphaMid2, so a flat tail stays flat.
                s.AlphaDelta3 = p.AlphaRate2 == 100 || p.AlphaEnd == p.AlphaMid2 ? 0 : ((p.AlphaEnd - p.AlphaMid2) - 0.1f) / (b + life - s.AlphaTime2);

                // Color runs linearly from start to end over the whole life.
                s.ColorDelta = new Color(
                    (p.ColorEnd.r - p.ColorStart.r) / life,
                    (p.ColorEnd.g - p.ColorStart.g) / life,
                    (p.ColorEnd.b - p.ColorStart.b) / life,
                    0);

                // A Col * Row of 0 or less still gives one frame, so the frame wrap never tests
                // against 0.
                s.AllSprite = Mathf.Max(1, p.Col * p.Row);
                s.NowSprite = 0;
                s.SequenceRoop = false;
                s.PickOk = false;
            }
        }

        private void Update()
        {
            Apply(Time.deltaTime);
        }

        private void Apply(float dt)
        {
            // If Parts is resized without a re-enable, the states no longer line up and nothing
            // updates or draws.
            if (Parts == null || states == null || states.Length != Parts.Length) { return; }

            for (int i = 0; i < Parts.Length; i++)
            {
                var p = Parts[i];
                if (p?.Renderer == null) { continue; }
                Tick(p, ref states[i], dt);
                Draw(p, ref states[i]);
            }
        }

        private void Tick(Part p, ref State s, float dt)
        {
            // Age drives the curves. TimeSum only times sprite frames and counts from enable, not
            // from BeginTime.
            s.Age += dt;
            s.TimeSum += dt;

            // DxEffectGround.cpp:653-665 - a never-die group that finished its life window wipes
            // its discs back to frame 0 and starts over.
            if ((GroupFlag & CfgNeverDie) != 0
                && GroupLifeTime > 0f
                && s.Age >= GroupBeginTime + GroupLifeTime)
            {
                // Play goes false, so after the restart the disc waits out BeginTime again.
                // Rotation, TimeSum and the sprite frame carry over.
                s.Age = 0f;
                s.Size = s.SizeStart;
                s.Alpha = p.AlphaStart;
                s.Height = p.HeightStart;
                s.Play = false;
                s.End = false;
            }

            if (s.End) { return; }

            // Nothing moves before the disc's begin time.
            if (!s.Play)
            {
                if (s.Age >= p.BeginTime) { s.Play = true; }
                else { return; }
            }

            // End is set before this tick's curves run, so the last step still advances them, but
            // Draw hides the disc from this frame on.
            if (s.Age >= p.BeginTime + p.LifeTime) { s.End = true; }

            if ((p.Flag & Part.UseRotate) != 0)
            {
                s.RotateAngelSum += p.RotateAngel * dt;
            }

            // Three-segment curves, DxEffectGround.cpp:487-545. Size moves at half rate.
            if (s.Age >= p.BeginTime && s.Age < s.SizeTime1) { s.Size += s.SizeDelta1 * dt / 2f; }
            else if (s.Age >= s.SizeTime1 && s.Age < s.SizeTime2) { s.Size += s.SizeDelta2 * dt / 2f; }
            else { s.Size += s.SizeDelta3 * dt / 2f; }
            // A shrinking tail can overshoot below zero. The clamp keeps the scale from turning
            // the quad inside out.
            if (s.Size < 0f) { s.Size = 0f; }

            if ((p.Flag & Part.UseHeight) != 0)
            {
                if (s.Age >= p.BeginTime && s.Age < s.HeightTime1) { s.Height += s.HeightDelta1 * dt; }
                else if (s.Age >= s.HeightTime1 && s.Age < s.HeightTime2) { s.Height += s.HeightDelta2 * dt; }
                else { s.Height += s.HeightDelta3 * dt; }
            }

            if (s.Age >= p.BeginTime && s.Age < s.AlphaTime1) { s.Alpha += s.AlphaDelta1 * dt; }
            else if (s.Age >= s.AlphaTime1 && s.Age < s.AlphaTime2) { s.Alpha += s.AlphaDelta2 * dt; }
            else { s.Alpha += s.AlphaDelta3 * dt; }
            // Clamped each tick, so an overshoot does not carry into the next segment.
            s.Alpha = Mathf.Clamp01(s.Alpha);

            // Sprite frames: with SequenceLoop the frame bounces back and forth across the sheet;
            // otherwise it advances and wraps to 0.
            if ((p.Flag & Part.UseAni) != 0)
            {
                if ((p.Flag & Part.UseSequenceLoop) != 0)
                {
                    // At most one frame step per tick, and the leftover time is dropped, so a tick
                    // longer than AniTime still moves only one frame.
                    if (s.TimeSum > p.AniTime)
                    {
                        // SequenceRoop starts false, so the first step goes to -1 and bounces to
                        // 1. With 4 frames the order is 0,1,2,3,2,1,0,1,..., with each end frame
                        // shown once per pass.
                        if (s.SequenceRoop) { s.NowSprite += 1; }
                        else { s.NowSprite -= 1; }
                        s.TimeSum = 0f;
                    }

                    if (s.NowSprite >= s.AllSprite)
                    {
                        s.SequenceRoop = !s.SequenceRoop;
                        s.NowSprite -= 2;
                    }
                    else if (s.NowSprite < 0)
                    {
                        s.SequenceRoop = !s.SequenceRoop;
                        s.NowSprite += 2;
                    }
                }
                else
                {
                    if (s.TimeSum > p.AniTime)
                    {
                        s.NowSprite += 1;
                        s.TimeSum = 0f;
                    }
                    if (s.NowSprite >= s.AllSprite) { s.NowSprite = 0; }
                }
            }
        }

        private void Draw(Part p, ref State s)
        {
            Transform t = p.Renderer.transform;

            // Local transform, then the animated Y spin and the size on X/Z.
            Quaternion spin = (p.Flag & Part.UseRotate) != 0
                ? Quaternion.Euler(0f, s.RotateAngelSum, 0f)
                : Quaternion.identity;
            // The spin is applied after the file rotation, so it turns about the disc's own Y.
            t.localRotation = p.LocalRotation * spin;
            t.localScale = Vector3.Scale(p.LocalScale, new Vector3(s.Size, 1f, s.Size));
            // Written before the lift below, so each frame's += starts from LocalPosition instead
            // of stacking on the last frame's offset.
            t.localPosition = p.LocalPosition;

            if ((p.Flag & Part.UsePicking) != 0)
            {
                // Never re-pick that close to where the last pick was taken.
                Vector3 pos = t.position + new Vector3(0f, 0.3f, 0f);
                // A move of up to 0.01 units (0.0001 squared) reuses the last pick.
                if (!s.PickOk || (s.PickPrev - pos).sqrMagnitude > 0.0001f)
                {
                    // A 105-unit ray down from 5 units over the disc. Until a hit is found the
                    // disc draws nothing.
                    if (Physics.Raycast(pos + Vector3.up * 5f, Vector3.down, out var hit, 105f, GroundMask, QueryTriggerInteraction.Ignore))
                    {
                        // The ray starts 5.3 units above the disc's position and reaches about
                        // 99.7 below it. The bias is already in PickY, so under picking Height is
                        // ignored.
                        s.PickY = hit.point.y + Part.GroundBias;
                        s.PickPrev = pos;
                        s.PickOk = true;
                    }
                }

                if (!s.PickOk)
                {
                    if (p.Renderer.enabled) { p.Renderer.enabled = false; }
                    return;
                }

                Vector3 wp = t.position;
                wp.y = s.PickY;
                t.position = wp;
            }
            else if ((p.Flag & Part.UseHeight) != 0)
            {
                t.position += new Vector3(0f, s.Height + Part.GroundBias, 0f);
            }
            else
            {
                t.position += new Vector3(0f, Part.GroundBias, 0f);
            }

            // A zero size or alpha disables the renderer rather than drawing an empty quad.
            bool visible = s.Play && !s.End && s.Size > 0f && s.Alpha > 0f;
            if (p.Renderer.enabled != visible) { p.Renderer.enabled = visible; }
            if (!visible) { return; }

            // The color ramps from the disc's own start, not from enable.
            float age = s.Age - p.BeginTime;
            var color = new Color(
                Mathf.Clamp01(p.ColorStart.r + s.ColorDelta.r * age),
                Mathf.Clamp01(p.ColorStart.g + s.ColorDelta.g * age),
                Mathf.Clamp01(p.ColorStart.b + s.ColorDelta.b * age),
                Mathf.Clamp01(s.Alpha * GroupAlpha));

            // USENORMAL - the color is lit by dotting the disc's own up against the sun's
            // direction, the one light that matters here.
            if ((p.Flag & Part.UseNormal) != 0)
            {
                if (sun == null || !sun.isActiveAndEnabled) { sun = FindSun(); }
                if (sun != null)
                {
                    // Clamped at zero so a disc facing away from the sun goes black rather than
                    // negative.
                    float facing = Mathf.Max(0f, Vector3.Dot(t.up, -sun.transform.forward));
                    Color lit = sun.color * (sun.intensity * facing);
                    color.r *= lit.r;
                    color.g *= lit.g;
                    color.b *= lit.b;
                }
            }

            // Sprite-sheet UV: _ST.xy is the tile and _ST.zw the sheet walked top-left first.
            Vector4 st;
            if ((p.Flag & Part.UseAni) != 0)
            {
                // Guards the divisions below against a zero Col or Row.
                int col = Mathf.Max(1, p.Col);
                int row = Mathf.Max(1, p.Row);
                // The UV origin is bottom-left, so row 0 sits at the top. Col 4, Row 2 and frame 5
                // give tile (0.25, 0.5) and offset (0.25, 0).
                int frame = (s.NowSprite / col) % row;
                st = new Vector4(
                    1f / col,
                    1f / row,
                    (float)(s.NowSprite % col) / col,
                    1f - (float)(frame + 1) / row);
            }
            else
            {
                st = new Vector4(1f, 1f, 0f, 0f);
            }

            // Read first so properties other code set on this renderer survive. The same block is
            // reused for every part.
            p.Renderer.GetPropertyBlock(block);
            // Both the URP names and the built-in names are set, so either kind of disc shader
            // picks them up.
            block.SetColor(BaseColorId, color);
            block.SetColor(ColorId, color);
            block.SetVector(BaseMapStId, st);
            block.SetVector(MainTexStId, st);
            p.Renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// <para>The first directional light in the scene, used as the sun.</para>
        /// </summary>
        private static Light FindSun()
        {
            // With no directional light in the scene, this search runs again on every lit draw.
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l.type == LightType.Directional) { return l; }
            }
            return null;
        }
    }


}
