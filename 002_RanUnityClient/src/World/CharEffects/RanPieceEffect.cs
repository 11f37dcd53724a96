/*
 * Builds and animates per-piece effect materials for a character. Attach checks a piece's manifest
 * effect rows, and when any row is a surface effect it adds this component. Its Build swaps the
 * materials on the piece's renderers for new RAN/CharacterPiece materials that carry over the base
 * map, colour, cutoff, culling and blend state. Each row then configures those materials once
 * through ApplyStatic, and rows with timed behaviour keep a reference that Update drives every
 * frame. Shipped materials are remembered per renderer so OnDestroy can put them back, and
 * re-attaching passes them on to the next instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// One instance per piece object. The slot list, remembered originals, baked textures and
    /// hidden renderers belong to the instance and are released in OnDestroy, while the shader,
    /// bake material and flow window texture are static and shared by every instance.
    /// </summary>
    public sealed class RanPieceEffect : MonoBehaviour
    {
        /// <summary>
        /// Highest tier index; Tiers has LevelLimit + 1 entries so a level indexes it directly,
        /// with entry 0 left at its all-false default.
        /// </summary>
        private const int LevelLimit = 11;
        /// <summary>
        /// Seconds it takes RainbowNow's hue to go once round the colour wheel.
        /// </summary>
        private const float RainbowPeriod = 6f;
        /// <summary>
        /// Longest side, in pixels, of an overlay bake target when RanPage.IsLite is set;
        /// NewLiteBakeTarget scales larger base maps down to it.
        /// </summary>
        private const int LiteBakeMaxSide = 256;

        /// <summary>
        /// Built once for the type; UpdateLevel reads entries by value, so its rainbow edits never
        /// change the table.
        /// </summary>
        private static readonly Tier[] Tiers = BuildTiers();
        /// <summary>
        /// Property IDs are resolved once so per-frame SetColor and SetFloat calls skip string
        /// lookups; a few overlay properties further down are still set by name.
        /// </summary>
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
        private static readonly int AlphaClipId = Shader.PropertyToID("_AlphaClip");
        private static readonly int CullId = Shader.PropertyToID("_Cull");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");
        private static readonly int EffectModeId = Shader.PropertyToID("_EffectMode");
        private static readonly int Mask2Id = Shader.PropertyToID("_Mask2");
        private static readonly int EffMatColorId = Shader.PropertyToID("_EffMatColor");
        private static readonly int MaskEnableId = Shader.PropertyToID("_MaskEnable");
        private static readonly int LevelColorId = Shader.PropertyToID("_LevelColor");
        private static readonly int LevelBlendWId = Shader.PropertyToID("_LevelBlendW");
        private static readonly int LevelMaskLumId = Shader.PropertyToID("_LevelMaskLum");
        private static readonly int LevelCoatSoftId = Shader.PropertyToID("_LevelCoatSoft");
        private static readonly int LevelSpecId = Shader.PropertyToID("_LevelSpec");
        private static readonly int LevelReflectId = Shader.PropertyToID("_LevelReflect");
        private static readonly int LevelReflectPowerId = Shader.PropertyToID("_LevelReflectPower");
        private static readonly int LevelReflectTexId = Shader.PropertyToID("_LevelReflectTex");
        private static readonly int LevelFlowTexId = Shader.PropertyToID("_LevelFlowTex");
        private static readonly int LevelFlowColorId = Shader.PropertyToID("_LevelFlowColor");
        private static readonly int LevelFlowOffsetId = Shader.PropertyToID("_LevelFlowOffset");
        private static readonly int LevelGlowId = Shader.PropertyToID("_LevelGlow");
        private static readonly int Spec2Id = Shader.PropertyToID("_Spec2");
        private static readonly int Spec2ParamsId = Shader.PropertyToID("_Spec2Params");
        private static readonly int Spec2MaskId = Shader.PropertyToID("_Spec2Mask");
        private static readonly int Refl2Id = Shader.PropertyToID("_Refl2");
        private static readonly int Refl2ParamsId = Shader.PropertyToID("_Refl2Params");
        private static readonly int Refl2TexId = Shader.PropertyToID("_Refl2Tex");
        private static readonly int Refl2MaskId = Shader.PropertyToID("_Refl2Mask");
        private static readonly int CubeMapId = Shader.PropertyToID("_CubeMap");
        private static readonly int MultiTex1Id = Shader.PropertyToID("_MultiTex1");
        private static readonly int MultiTex2Id = Shader.PropertyToID("_MultiTex2");
        private static readonly int MultiMapId = Shader.PropertyToID("_MultiMap");
        private static readonly int MultiParamsId = Shader.PropertyToID("_MultiParams");
        private static readonly int MultiDiffuse1Id = Shader.PropertyToID("_MultiDiffuse1");
        private static readonly int MultiDiffuse2Id = Shader.PropertyToID("_MultiDiffuse2");
        private static readonly int MultiST1Id = Shader.PropertyToID("_MultiST1");
        private static readonly int MultiST2Id = Shader.PropertyToID("_MultiST2");
        private static readonly int TexUpDownId = Shader.PropertyToID("_TexUpDown");
        private static readonly int TexDiffColorId = Shader.PropertyToID("_TexDiffColor");
        private static readonly int AmbientMulId = Shader.PropertyToID("_AmbientMul");
        private static readonly int NeonTexId = Shader.PropertyToID("_NeonTex");
        private static readonly int NeonColorId = Shader.PropertyToID("_NeonColor");
        private static readonly int NeonUseBaseId = Shader.PropertyToID("_NeonUseBase");
        private static readonly int UserColorId = Shader.PropertyToID("_UserColor");
        private static readonly int UserMaskId = Shader.PropertyToID("_UserMask");
        private static readonly int OverlayMaskId = Shader.PropertyToID("_OverlayMask");
        private static readonly int OverlayColor1Id = Shader.PropertyToID("_OverlayColor1");
        private static readonly int OverlayColor2Id = Shader.PropertyToID("_OverlayColor2");
        private static readonly int NmEnableId = Shader.PropertyToID("_NmEnable");
        private static readonly int NmNormalId = Shader.PropertyToID("_NmNormal");
        private static readonly int NmSpecTexId = Shader.PropertyToID("_NmSpecTex");
        private static readonly int NmGlossTexId = Shader.PropertyToID("_NmGlossTex");
        private static readonly int NmGlowTexId = Shader.PropertyToID("_NmGlowTex");
        private static readonly int NmFlagsId = Shader.PropertyToID("_NmFlags");
        private static readonly int NmAmbientId = Shader.PropertyToID("_NmAmbient");
        private static readonly int NmDiffuseId = Shader.PropertyToID("_NmDiffuse");
        private static readonly int NmSpecularId = Shader.PropertyToID("_NmSpecular");
        private static readonly int NmParamsId = Shader.PropertyToID("_NmParams");
        private static readonly int ShockColorId = Shader.PropertyToID("_ShockColor");
        private static readonly int ShockDirId = Shader.PropertyToID("_ShockDir");
        private static readonly int AmbientEffId = Shader.PropertyToID("_AmbientEff");

        /// <summary>
        /// Hue comes from unscaled time, so changing Time.timeScale does not slow the cycle, and
        /// every caller gets the same colour for the same offset in a frame. At 3 s the hue is 3 /
        /// 6 = 0.5; an offset of 0.25 would give 0.75.
        /// </summary>
        public static Color RainbowNow(float offset = 0f)
        {
            return Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime / RainbowPeriod + offset, 1f), 0.85f, 1f);
        }

        /// <summary>
        /// Converts 0–255 channel values to a Color with opaque alpha by default, e.g. C(255, 128,
        /// 0) gives (1, 0.502, 0, 1).
        /// </summary>
        private static Color C(int r, int g, int b, int a = 255)
        {
            return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        /// <summary>
        /// Tiers 1 and 2 are the only ones with SpecularUse, and tier 11 (LevelLimit) is the only
        /// one with RainbowUse. UpdateLevel and GradeTextColor replace that tier's fixed white
        /// colours with RainbowNow.
        /// </summary>
        private static Tier[] BuildTiers()
        {
            Tier[] tiers = new Tier[LevelLimit + 1];
            // Base is the coat strength at the bottom of UpdateLevel's triangle wave and Dynamic
            // the amount added at its peak; Glow's alpha is passed to the shader as it stands.
            tiers[1] = new Tier { AmbientUse = true, Ambient = C(120, 190, 255), Base = 0.6f, Dynamic = 0.6f, SpecularUse = true, ReflectUse = true, Reflect = C(120, 190, 255), FlowUse = true, Flow = C(120, 190, 255), GlowUse = true, Glow = C(140, 200, 255, 120) };
            tiers[2] = new Tier { AmbientUse = true, Ambient = C(80, 170, 255), Base = 0.7f, Dynamic = 0.7f, SpecularUse = true, ReflectUse = true, Reflect = C(60, 160, 255), FlowUse = true, Flow = C(60, 160, 255), GlowUse = true, Glow = C(110, 185, 255, 150) };
            tiers[3] = new Tier { AmbientUse = true, Ambient = C(255, 235, 80), Base = 0.7f, Dynamic = 0.8f, ReflectUse = true, Reflect = C(255, 225, 0), FlowUse = true, Flow = C(255, 225, 0), GlowUse = true, Glow = C(255, 240, 120, 160) };
            tiers[4] = new Tier { AmbientUse = true, Ambient = C(255, 150, 40), Base = 0.7f, Dynamic = 0.8f, ReflectUse = true, Reflect = C(255, 120, 0), FlowUse = true, Flow = C(255, 120, 0), GlowUse = true, Glow = C(255, 165, 80, 170) };
            tiers[5] = new Tier { AmbientUse = true, Ambient = C(255, 200, 50), Base = 0.8f, Dynamic = 0.9f, ReflectUse = true, Reflect = C(255, 185, 0), FlowUse = true, Flow = C(255, 185, 0), GlowUse = true, Glow = C(255, 215, 100, 190) };
            tiers[6] = new Tier { AmbientUse = true, Ambient = C(50, 110, 255), Base = 0.8f, Dynamic = 1f, ReflectUse = true, Reflect = C(0, 90, 255), FlowUse = true, Flow = C(0, 90, 255), GlowUse = true, Glow = C(110, 160, 255, 200) };
            tiers[7] = new Tier { AmbientUse = true, Ambient = C(185, 70, 250), Base = 0.8f, Dynamic = 1f, ReflectUse = true, Reflect = C(165, 0, 235), FlowUse = true, Flow = C(165, 0, 235), GlowUse = true, Glow = C(210, 130, 255, 200) };
            tiers[8] = new Tier { AmbientUse = true, Ambient = C(160, 245, 40), Base = 0.8f, Dynamic = 1f, ReflectUse = true, Reflect = C(130, 235, 0), FlowUse = true, Flow = C(130, 235, 0), GlowUse = true, Glow = C(190, 250, 110, 200) };
            tiers[9] = new Tier { AmbientUse = true, Ambient = C(245, 45, 45), Base = 0.8f, Dynamic = 1f, ReflectUse = true, Reflect = C(230, 0, 0), FlowUse = true, Flow = C(230, 0, 0), GlowUse = true, Glow = C(255, 110, 110, 200) };
            tiers[10] = new Tier { AmbientUse = true, Ambient = C(255, 105, 190), Base = 0.8f, Dynamic = 1f, ReflectUse = true, Reflect = C(255, 60, 170), FlowUse = true, Flow = C(255, 60, 170), GlowUse = true, Glow = C(255, 160, 215, 210) };
            tiers[LevelLimit] = new Tier { RainbowUse = true, AmbientUse = true, Ambient = C(255, 255, 255), Base = 0.9f, Dynamic = 1.2f, ReflectUse = true, Reflect = C(255, 255, 255), FlowUse = true, Flow = C(255, 255, 255), GlowUse = true, Glow = C(255, 255, 255, 240) };
            return tiers;
        }

        /// <summary>
        /// Grades at or below zero have no tier. Other grades go through GradeEffectLevel and are
        /// clamped into 1..LevelLimit, so any grade of 15 or above reaches the rainbow tier.
        /// </summary>
        public static bool IsRainbowGrade(int grade)
        {
            if (grade <= 0) return false;
            int level = Mathf.Clamp(GradeEffectLevel(grade), 1, Tiers.Length - 1);
            return Tiers[level].RainbowUse;
        }

        /// <summary>
        /// Returns null for grades with no tier, the live rainbow colour for the rainbow tier, and
        /// otherwise the tier's Ambient colour made opaque.
        /// </summary>
        public static Color? GradeTextColor(int grade)
        {
            if (grade <= 0) return null;
            int level = Mathf.Clamp(GradeEffectLevel(grade), 1, Tiers.Length - 1);
            if (Tiers[level].RainbowUse) return RainbowNow();
            Color c = Tiers[level].Ambient;
            // Brightens dim colours until the brightest channel reaches 0.92 while keeping the
            // hue. A brightest channel of 0.46 gives a multiplier of 2, so (0.2, 0.46, 0.1)
            // becomes (0.4, 0.92, 0.2). Colours already at 0.92 or above, or near black, are left
            // alone.
            float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (m > 0.001f && m < 0.92f)
            {
                float mul = 0.92f / m;
                c = new Color(Mathf.Min(1f, c.r * mul), Mathf.Min(1f, c.g * mul), Mathf.Min(1f, c.b * mul), 1f);
            }
            c.a = 1f;
            return c;
        }

        /// <summary>
        /// Grades 1–9 pair up onto levels 1–5, and each later grade adds one: 1→1, 2→1, 3→2, 9→5,
        /// 10→6, 15→11. Grades above 15 give levels past LevelLimit, which callers clamp.
        /// </summary>
        public static int GradeEffectLevel(int grade)
        {
            if (grade <= 0) return 0;
            if (grade <= 9)
            {
                return 1 + (grade - 1) / 2;
            }

            return grade - 4;
        }

        /// <summary>
        /// Static 128×128 target shared by every piece; it holds a small moving window of the flow
        /// sheet and is created on first use.
        /// </summary>
        private static RenderTexture flowWindowRt;
        /// <summary>
        /// Frame number of the last blit into flowWindowRt, so many pieces calling FlowWindowFor in
        /// one frame cause only one blit.
        /// </summary>
        private static int flowWindowFrame = -1;
        /// <summary>
        /// Accumulated scroll position of the window, wrapped into 0..40 on each axis.
        /// </summary>
        private static Vector2 flowWindowSum;
        /// <summary>
        /// Fraction of the source sheet that the window covers on each axis; UpdateLevel also uses
        /// it as the manual scroll rate.
        /// </summary>
        private const float FlowWindow = 0.05f;

        /// <summary>
        /// Returns the shared window texture, refreshed at most once per frame. It returns null
        /// when src is null or the render texture cannot be created, and callers then fall back to
        /// the raw sheet with ??.
        /// </summary>
        private static Texture FlowWindowFor(Texture src)
        {
            if (src == null)
            {
                return null;
            }

            if (flowWindowRt == null)
            {
                flowWindowRt = new RenderTexture(128, 128, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
                {
                    name = "LevelFlowWindow",
                };
                flowWindowRt.wrapMode = TextureWrapMode.Mirror;
                flowWindowRt.filterMode = FilterMode.Bilinear;
                flowWindowRt.useMipMap = false;
                // On failure the field is cleared so the next call tries to create the target
                // again.
                if (!flowWindowRt.Create())
                {
                    flowWindowRt = null;
                    return null;
                }
            }

            // Time.frameCount guards the update, so the scroll speed does not depend on how many
            // pieces share the window.
            if (flowWindowFrame != Time.frameCount)
            {
                flowWindowFrame = Time.frameCount;
                // After 10 s the sum is (6, 9), giving a blit offset of (0.3, 0.45); wrapping at
                // 40 keeps the offset within 0..2.
                flowWindowSum += new Vector2(0.6f, 0.9f) * Time.deltaTime;
                flowWindowSum.x = Mathf.Repeat(flowWindowSum.x, 40f);
                flowWindowSum.y = Mathf.Repeat(flowWindowSum.y, 40f);

                // Mirror wrap on the source lets offsets beyond 1 keep sampling without seams;
                // this changes the wrap mode of the shared source texture itself.
                src.wrapMode = TextureWrapMode.Mirror;
                Vector2 scale = new Vector2(FlowWindow, FlowWindow);
                Vector2 offset = flowWindowSum * FlowWindow;
                // Scale 0.05 samples a 5% patch of the source and stretches it over the whole
                // target, so moving the offset pans that patch across the sheet.
                Graphics.Blit(src, flowWindowRt, scale, offset);
            }

            return flowWindowRt;
        }

        /// <summary>
        /// These are the same fifteen type codes that ApplyStatic dispatches on. Attach uses this
        /// check to decide whether a piece needs the component at all, and SetupNone uses it to
        /// choose between hiding the piece and drawing it additively.
        /// </summary>
        public static bool IsSurfaceEffect(int type)
        {
            switch (type)
            {
                case 4:
                case 8:
                case 10:
                case 11:
                case 13:
                case 14:
                case 15:
                case 17:
                case 19:
                case 21:
                case 25:
                case 26:
                case 29:
                case 31:
                case 34:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Replaces any existing instance on the object, builds a new one for the given rows and
        /// returns it. It returns null, after detaching, when there is nothing to apply. plainLight
        /// only keeps a piece with no surface rows from being detached here.
        /// </summary>
        public static RanPieceEffect Attach(GameObject pieceObject, RanCharEffectManifest.Piece entry, List<RanCharEffectManifest.Effect> effects, int cpsLevel, Color hairColor, Color subColor, bool userColourSet = true, bool plainLight = false)
        {
            // A null object or a null effect list returns at once and leaves any existing instance
            // in place.
            if (pieceObject == null || effects == null) return null;

            bool surfacing = false;
            foreach (RanCharEffectManifest.Effect e in effects)
            {
                if (IsSurfaceEffect(e.Type)) { surfacing = true; break; }
            }

            // Without a surface effect (and no plain light requested) the piece keeps its
            // shipped materials.
            if (!surfacing && !plainLight)
            {
                Detach(pieceObject);
                return null;
            }

            // Re-attaching keeps the first instance's remembered materials so a later
            // restore puts back the shipped ones.
            var kept = pieceObject.GetComponent<RanPieceEffect>();
            Dictionary<Renderer, Material[]> keptOriginals = kept != null ? kept.originals : null;
            if (kept != null)
            {
                // Unity defers Destroy to later in the frame, so the old instance's hidden
                // renderers are shown and its list is cleared now. When its OnDestroy runs, it no
                // longer re-enables renderers the new instance may hide, and it skips the restore
                // once the new materials are in place.
                kept.ShowHidden();
                Destroy(kept);
            }

            // The new instance must receive all of its fields before Build, which reads them.
            var fx = pieceObject.AddComponent<RanPieceEffect>();
            fx.inheritedOriginals = keptOriginals;
            // A missing manifest entry is replaced by a default with no masks, so SetupLevel can
            // read piece.Masks without a null check on piece.
            fx.piece = entry ?? new RanCharEffectManifest.Piece { Version = 272, Masks = Array.Empty<string>() };
            fx.effects = effects;
            fx.materialSystem = false;
            // Any type-31 row puts the whole piece on the material-system path: _EffectMode
            // becomes 1, shock rows are ignored, and level and texture-pulse setup use piece masks
            // and full power.
            foreach (var entryEffect in effects)
            {
                if (entryEffect.Type == 31)
                {
                    fx.materialSystem = true;
                    break;
                }
            }
            // Only the upper end is capped; a level of zero or below is kept, and UpdateLevel then
            // clears the level colours.
            fx.level = Mathf.Min(cpsLevel, LevelLimit);
            fx.hairColor = hairColor;
            fx.subColor = subColor;
            fx.userColourSet = userColourSet;
            fx.Build();
            return fx;
        }

        /// <summary>
        /// Number of level passes in use (ambient plus flow, 0–2) for the current tier; only
        /// UpdateLevel updates it, and only while the level is in range.
        /// </summary>
        public int VmPassIndex { get; private set; }

        /// <summary>
        /// Opaque level colour last computed by UpdateLevel, white until it first runs with a valid
        /// level.
        /// </summary>
        public Color VmLevelColor { get; private set; } = Color.white;

        /// <summary>
        /// Opaque flow colour of the current tier, or white when the tier has no flow.
        /// </summary>
        public Color VmLevelFlowColor { get; private set; } = Color.white;

        /// <summary>
        /// Changes only the stored level, which the next UpdateLevel picks up. Masks and textures
        /// stay as Build set them, so this has no effect on a piece built without a level row.
        /// </summary>
        public void SetLevel(int cpsLevel)
        {
            level = Mathf.Min(cpsLevel, LevelLimit);
        }

        /// <summary>
        /// One entry per material on every renderer, in the order Build visits them.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Shipped materials per renderer; OnDestroy restores them and Attach hands them to the
        /// next instance on re-attach.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Found once with Shader.Find and shared by every instance.
        /// </summary>
        private static Shader pieceShader;
        /// <summary>
        /// Originals from the instance this one replaced; Build prefers them over the renderer's
        /// current materials, which are that instance's copies.
        /// </summary>
        private Dictionary<Renderer, Material[]> inheritedOriginals;
        private RanCharEffectManifest.Piece piece;
        private bool materialSystem;
        /// <summary>
        /// Tier index for UpdateLevel, at most LevelLimit.
        /// </summary>
        private int level;
        private bool restored;

        // LEVEL_EFFECT: a cycling tint over the glow mask, following the grade level.
        private RanCharEffectManifest.Effect levelEffect;
        /// <summary>
        /// Triangle-wave phase in 0..1, derived from levelClock.
        /// </summary>
        private float levelTime;
        /// <summary>
        /// Clock that runs from 0 to 2 s and then wraps; see UpdateLevel.
        /// </summary>
        private float levelClock;
        /// <summary>
        /// Unwrapped scroll sum, used only when no flow window texture is available.
        /// </summary>
        private Vector2 levelSum;
        /// <summary>
        /// The Level_Flow.dds sheet, which is the source for the shared flow window.
        /// </summary>
        private Texture flowTex;
        /// <summary>
        /// Reflection texture for the level coat: the row's tex, or Rain.dds.
        /// </summary>
        private Texture rainTex;

        // MULTITEX: up to two scrolling texture layers over the piece.
        private RanCharEffectManifest.Effect multiEffect;
        /// <summary>
        /// Per-layer scroll sums, advanced by the tex01 and tex02 speeds.
        /// </summary>
        private Vector2 multiSum1;
        private Vector2 multiSum2;
        /// <summary>
        /// Scroll speed in UV units per second for layer 1; multiTex02 holds the same for layer 2.
        /// </summary>
        private Vector2 multiTex01;
        private Vector2 multiTex02;
        private Vector2 multiUv01;
        private Vector2 multiUv02;

        // TEXDIFF: a texture pulsing in and out per material. Materials the effect does
        // not use, or whose texture is missing, are skipped.
        private RanCharEffectManifest.Effect texDiffEffect;
        private float texDiffTime;
        private float texDiffSpeed;
        private float texDiffIntensity;
        /// <summary>
        /// Direction flag of the pulse cycle; UpdateTexDiff flips it when the phase crosses 0 and
        /// π.
        /// </summary>
        private bool texDiffUp = true;
        /// <summary>
        /// Random speed multiplier between 1 and 6, re-rolled at each flip.
        /// </summary>
        private float texDiffRandSpeed = 1f;
        private bool texDiffAnimated;
        /// <summary>
        /// Per-slot power, indexed like slots; -1 marks a slot the pulse leaves alone.
        /// </summary>
        private float[] texDiffPower;

        // ALPHA_BASE: waits, then fades the piece towards its target alpha.
        private RanCharEffectManifest.Effect alphaEffect;
        /// <summary>
        /// Seconds since setup, capped at wait + play.
        /// </summary>
        private float alphaTimeSum;
        private List<RanCharEffectManifest.Effect> effects;

        // SHOCK_EFFECT: a whole-body colour that holds for fullTime and then clears.
        private RanCharEffectManifest.Effect shockEffect;
        private float shockElapsed;

        // Render textures baked by BakeOverlay, released when the component goes.
        private readonly List<RenderTexture> bakedOverlays = new List<RenderTexture>();

        // Renderers hidden by a lone None row, shown again when the component goes.
        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();

        /// <summary>
        /// Re-enables only the renderers this instance disabled, skipping destroyed ones, and
        /// empties the list so a second call does nothing.
        /// </summary>
        private void ShowHidden()
        {
            foreach (Renderer r in hiddenRenderers)
            {
                if (r != null) r.enabled = true;
            }
            hiddenRenderers.Clear();
        }

        /// <summary>
        /// Normal-map row kept for the per-frame glow; it stays null when the row's normal texture
        /// could not be loaded.
        /// </summary>
        private RanCharEffectManifest.Effect normalEffect;
        // Integrates glowAniSpeed.
        private float normalAniValue;

        /// <summary>
        /// Replaces the materials, chooses one shader keyword set for the piece, then applies every
        /// row in list order. Later rows can overwrite blend state that earlier rows set.
        /// </summary>
        private void Build()
        {
            if (pieceShader == null)
            {
                pieceShader = Shader.Find("RAN/CharacterPiece");
            }

            // Without the shader no materials are replaced and no slots exist, so every per-frame
            // update loops over nothing and OnDestroy has nothing to restore.
            if (pieceShader == null)
            {
                Debug.LogWarning("[CharFX] RAN/CharacterPiece shader is missing (Resources/Shaders).");
                return;
            }

            // These flags only choose the keyword set; the rows themselves are applied after the
            // materials are built.
            bool hasLevel = false;
            bool hasMulti = false;
            bool hasSpec = false;
            bool hasNormal = false;
            foreach (RanCharEffectManifest.Effect e in effects)
            {
                switch (e.Type)
                {
                    case 8: hasLevel = true; break;
                    case 17: hasMulti = true; break;
                    case 14:
                    case 19: hasSpec = true; break;
                    case 26: hasNormal = true; break;
                }
            }

            // One compiled keyword set per piece: normal map over specular over level/multi.
            string fxSet = hasNormal ? "_FXSET_NM" : hasSpec ? "_FXSET_SPEC" : hasLevel || hasMulti ? "_FXSET_LEVEL" : null;
            // Example: rows 26 and 17 set hasNormal and hasMulti, so fxSet is _FXSET_NM and this
            // warning is logged; SetupMulti still runs for the type-17 row.
            if ((hasNormal || hasSpec) && hasMulti)
            {
                Debug.LogWarning("[CharFX] " + name + ": chain mixes MULTITEX with " + (hasNormal ? "NORMALMAP" : "SPECULAR2/REFLECTION2") + " - no compiled set carries both; MULTITEX is dropped for this piece.");
            }

            slots.Clear();
            // ChainIndex counts materials across all renderers, so two renderers with 2 and 1
            // materials give chain indices 0, 1 and 2; manifest material rows are matched by this
            // index.
            int chainIndex = 0;
            // Inactive children are included so that hidden parts get effect materials too.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // On re-attach these are the previous component's effect materials; the
                // properties copied below come from the remembered originals instead.
                Material[] shared = r.sharedMaterials;
                // A renderer added since the old instance was built has no remembered entry, so it
                // keeps a copy of its current array.
                originals[r] = inheritedOriginals != null && inheritedOriginals.TryGetValue(r, out Material[] remembered)
                    ? remembered
                    : (Material[])shared.Clone();
                shared = originals[r];
                // Built fresh and assigned once per renderer; the source materials are only read,
                // never modified.
                Material[] replaced = new Material[shared.Length];
                for (int i = 0; i < shared.Length; i++)
                {
                    Material src = shared[i];
                    // Each slot gets its own Material instance, so per-slot properties do not leak
                    // between slots or pieces; OnDestroy destroys these copies.
                    Material m = new Material(pieceShader) { name = (src != null ? src.name : "piece") + " (fx)" };
                    if (src != null)
                    {
                        if (src.HasProperty(BaseMapId)) m.SetTexture(BaseMapId, src.GetTexture(BaseMapId));
                        if (src.HasProperty(BaseColorId)) m.SetColor(BaseColorId, src.GetColor(BaseColorId));
                        if (src.HasProperty(CutoffId)) m.SetFloat(CutoffId, src.GetFloat(CutoffId));
                        // Alpha clipping carries over from a source with _ALPHATEST_ON, or from a
                        // source already on RAN/CharacterPiece whose _AlphaClip is above 0.5.
                        bool clip = src.IsKeywordEnabled("_ALPHATEST_ON")
                            || (src.HasProperty(AlphaClipId) && src.GetFloat(AlphaClipId) > 0.5f
                                && src.shader != null && src.shader.name == "RAN/CharacterPiece");
                        m.SetFloat(AlphaClipId, clip ? 1f : 0f);
                        if (src.HasProperty(CullId)) m.SetFloat(CullId, src.GetFloat(CullId));
                        // A transparent source (_Surface above 0.5) keeps its blend factors and
                        // depth writing; ZWrite defaults to on when the source lacks it.
                        if (src.HasProperty("_Surface") && src.GetFloat("_Surface") > 0.5f)
                        {
                            m.SetFloat(SrcBlendId, src.GetFloat(SrcBlendId));
                            m.SetFloat(DstBlendId, src.GetFloat(DstBlendId));
                            m.SetFloat(ZWriteId, src.HasProperty(ZWriteId) ? src.GetFloat(ZWriteId) : 1f);
                        }
                        // Keeps the source's draw order unless a later row changes the queue.
                        m.renderQueue = src.renderQueue;
                    }

                    // Each material starts with all three keyword sets off and then enables at
                    // most the chosen one.
                    m.SetFloat(EffectModeId, materialSystem ? 1f : 0f);
                    m.DisableKeyword("_FXSET_LEVEL");
                    m.DisableKeyword("_FXSET_SPEC");
                    m.DisableKeyword("_FXSET_NM");
                    if (fxSet != null) m.EnableKeyword(fxSet);
                    replaced[i] = m;
                    slots.Add(new Slot { Renderer = r, Index = i, ChainIndex = chainIndex++, Material = m });
                }

                // Assigned once all of the renderer's slots are built, replacing the whole array
                // at once.
                r.sharedMaterials = replaced;
            }

            // Rows run in manifest order. For example, an ALPHA_BASE row after a type-13 row
            // leaves the material in the Transparent queue, while the reverse order leaves it in
            // AlphaTest.
            foreach (RanCharEffectManifest.Effect e in effects)
            {
                ApplyStatic(e);
            }
        }

        /// <summary>
        /// Removes the instance if one is present; its OnDestroy restores the originals later in
        /// the frame.
        /// </summary>
        public static void Detach(GameObject pieceObject)
        {
            RanPieceEffect fx = pieceObject != null ? pieceObject.GetComponent<RanPieceEffect>() : null;
            if (fx != null) Destroy(fx);
        }

        /// <summary>
        /// Undoes what Build and the setups did: it shows hidden renderers, frees baked textures,
        /// restores originals and destroys the material copies.
        /// </summary>
        private void OnDestroy()
        {
            ShowHidden();
            // Render textures are released on the GPU first, and then their objects are destroyed.
            foreach (RenderTexture paint in bakedOverlays)
            {
                if (paint != null) paint.Release();
            }
            foreach (RenderTexture paint in bakedOverlays)
            {
                if (paint != null) Destroy(paint);
            }
            bakedOverlays.Clear();

            // A renderer is restored only if at least one of its current materials is still one of
            // this instance's slot materials. A renderer that another component or a newer
            // instance has since re-skinned is left as it is.
            foreach (KeyValuePair<Renderer, Material[]> kv in originals)
            {
                Renderer r = kv.Key;
                if (r == null) continue;
                Material[] current = r.sharedMaterials;
                bool stillOurs = false;
                foreach (Slot s in slots)
                {
                    if (s.Renderer == r && s.Index < current.Length
                        && current[s.Index] == s.Material)
                    {
                        stillOurs = true;
                        break;
                    }
                }

                if (stillOurs)
                {
                    r.sharedMaterials = kv.Value;
                }
            }

            // Material copies are destroyed whether or not their renderer was restored.
            foreach (Slot s in slots)
            {
                if (s.Material != null) Destroy(s.Material);
            }
        }

        // Material gate: flag 0x1000 forces every material regardless of type; otherwise
        // only type-1 materials take the effect. Without any material rows all do.
        private bool EffectUsesMaterial(RanCharEffectManifest.Effect e, int chainIndex, out Dictionary<string, object> mat)
        {
            // Returns true with mat null when the row has no material list.
            List<Dictionary<string, object>> mats = e.Mats();
            mat = null;
            if (mats.Count == 0) return true;

            // Chain indices past the end of the list reuse its last row, so with two rows, row 1
            // applies to chain indices 1, 2, 3 and beyond.
            mat = chainIndex < mats.Count ? mats[chainIndex] : mats[mats.Count - 1];

            if ((e.U("flag", 0u) & 0x00001000u) != 0u) return true;
            return RanJson.I(mat, "type", 0) == 1;
        }

        /// <summary>
        /// Each recognised type configures the slot materials once. Types 8, 10, 17, 21, 4 and 26
        /// also store their row, here or inside their setup when it succeeds, so that Update
        /// animates them. Any other type does nothing.
        /// </summary>
        private void ApplyStatic(RanCharEffectManifest.Effect e)
        {
            switch (e.Type)
            {
                case 8: SetupLevel(e); break;
                case 10: alphaEffect = e; SetupAlpha(); break;
                case 11: SetupNeon(e); break;
                case 13: SetupNoAlpha(); break;
                case 19: SetupSpecular2(e); break;
                case 14: SetupReflection2(e); break;
                case 15: SetupAmbient(e); break;
                case 17: SetupMulti(e); break;
                case 21: SetupTexDiff(e); break;
                case 25: SetupUserColor(e); break;
                case 29: SetupOverlay(e); break;
                case 4: SetupShock(e); break;
                case 26: SetupNormalMap(e); break;
                case 31: SetupVisualMaterial(e); break;
                case 34: SetupNone(); break;
            }
        }

        /// <summary>
        /// Paints every slot with the row's colour at full alpha and sends a fixed direction vector
        /// with it.
        /// </summary>
        private void SetupShock(RanCharEffectManifest.Effect e)
        {
            // Under the material system the row is ignored, and UpdateShock never runs.
            if (materialSystem) return;
            shockEffect = e;
            shockElapsed = 0f;

            Color c = e.C4("color", Color.white);
            foreach (Slot s in slots)
            {
                s.Material.SetColor(ShockColorId, new Color(c.r, c.g, c.b, 1f));
                s.Material.SetVector(ShockDirId, new Vector4(1f, 0f, 0f, 0f));
            }
        }

        /// <summary>
        /// The colour holds while elapsed time is at or below fullTime; with fullTime 0 it clears
        /// on the first Update that advances time.
        /// </summary>
        private void UpdateShock(float dt)
        {
            shockElapsed += dt;
            if (shockElapsed <= shockEffect.F("fullTime", 0f))
            {
                return;
            }

            // After fullTime the effect is gone outright, not faded.
            foreach (Slot s in slots)
            {
                s.Material.SetColor(ShockColorId, Color.clear);
            }
            // Clearing the row stops Update from calling this again.
            shockEffect = null;
        }

        /// <summary>
        /// Sets up normal mapping on every slot, ignoring the material gate. The optional spec,
        /// gloss and glow maps are used only when their flag is set, the name is not empty and the
        /// texture loads.
        /// </summary>
        private void SetupNormalMap(RanCharEffectManifest.Effect e)
        {
            Texture normal = RanCharEffectManifest.Texture(e.S("normal"));
            if (normal == null)
            {
                return;
            }

            normalEffect = e;
            // A useX flag with an empty texture name counts as off, so no load is attempted for
            // it.
            bool useSpec = e.I("useSpec", 0) != 0 && e.S("specTex").Length > 0;
            bool useGloss = e.I("useGloss", 0) != 0 && e.S("glossTex").Length > 0;
            bool useGlow = e.I("useGlow", 0) != 0 && e.S("glowTex").Length > 0;
            Texture specTex = useSpec ? RanCharEffectManifest.Texture(e.S("specTex")) : null;
            Texture glossTex = useGloss ? RanCharEffectManifest.Texture(e.S("glossTex")) : null;
            Texture glowTex = useGlow ? RanCharEffectManifest.Texture(e.S("glowTex")) : null;

            foreach (Slot s in slots)
            {
                Material material = s.Material;
                material.SetFloat(NmEnableId, 1f);
                material.SetTexture(NmNormalId, normal);
                if (specTex != null) material.SetTexture(NmSpecTexId, specTex);
                if (glossTex != null) material.SetTexture(NmGlossTexId, glossTex);
                if (glowTex != null) material.SetTexture(NmGlowTexId, glowTex);
                // The x, y and z flags are 1 exactly when the spec, gloss and glow textures were
                // bound above.
                material.SetVector(NmFlagsId, new Vector4(
                    specTex != null ? 1f : 0f,
                    glossTex != null ? 1f : 0f,
                    glowTex != null ? 1f : 0f,
                    0f));
                material.SetColor(NmAmbientId, e.C4("ambient", Color.white));
                material.SetColor(NmDiffuseId, e.C4("diffuse", Color.white));
                material.SetColor(NmSpecularId, e.C4("specular", Color.white));
                // z holds glowAlpha here; UpdateNormalMap rewrites only that component each frame.
                material.SetVector(NmParamsId, new Vector4(
                    e.F("specPower", 1f),
                    e.F("glowBright", 1f),
                    e.F("glowAlpha", 1f),
                    0f));
            }

            // Normal mapping needs tangents; build them on readable meshes that lack them.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Skinned renderers keep their mesh on the renderer and others on a MeshFilter; a
                // renderer with neither is skipped.
                Mesh mesh = renderer is SkinnedMeshRenderer smr
                    ? smr.sharedMesh
                    : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                // This changes the shared mesh asset, so every renderer using that mesh gets the
                // tangents too; unreadable meshes cannot be changed and are skipped.
                if (mesh.tangents == null || mesh.tangents.Length == 0) mesh.RecalculateTangents();
            }
        }

        /// <summary>
        /// Drives the glow emission in NmParams.z. It stays at glowAlpha when glowAniSpeed is 0;
        /// otherwise it is |cos(v) / glowAlpha|, with v advancing by glowAniSpeed per second.
        /// </summary>
        private void UpdateNormalMap(float dt)
        {
            float aniSpeed = normalEffect.F("glowAniSpeed", 0f);
            float baseAlpha = normalEffect.F("glowAlpha", 1f);
            float emission;

            if (aniSpeed == 0f)
            {
                emission = baseAlpha;
            }
            else
            {
                normalAniValue += aniSpeed * dt;
                // v resets to 0 once it reaches 360.
                if (normalAniValue >= 360f) normalAniValue = 0f;
                // A glowAlpha of 0 divides by 1 instead; for example, glowAlpha 0.5 and v = 0 give
                // an emission of 2.
                emission = Mathf.Abs(Mathf.Cos(normalAniValue) / (baseAlpha == 0f ? 1f : baseAlpha));
            }

            foreach (Slot s in slots)
            {
                // Read-modify-write keeps specPower and glowBright as SetupNormalMap wrote them.
                Vector4 p = s.Material.GetVector(NmParamsId);
                p.z = emission;
                s.Material.SetVector(NmParamsId, p);
            }
        }

        /// <summary>
        /// Passes each slot's renderer, material index and chain index to
        /// RanVisualMaterialPiece.Attach, along with the two colours.
        /// </summary>
        private void SetupVisualMaterial(RanCharEffectManifest.Effect e)
        {
            RanVisualMaterialPiece.Attach(gameObject, e, slots.ConvertAll(s => (s.Renderer, s.Index, s.ChainIndex)), hairColor, subColor);
        }

        private void SetupNone()
        {
            // A None row on its own hides the piece; beside a surface effect it turns the
            // piece into an additive overlay.
            bool hasSurfaceEffect = false;
            if (effects != null)
            {
                foreach (RanCharEffectManifest.Effect other in effects)
                {
                    if (other.Type != 34 && IsSurfaceEffect(other.Type))
                    {
                        hasSurfaceEffect = true;
                        break;
                    }
                }
            }

            // Only renderers that are currently enabled are hidden and recorded, so ShowHidden
            // never turns on one that was already off.
            if (!hasSurfaceEffect)
            {
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r.enabled)
                    {
                        r.enabled = false;
                        hiddenRenderers.Add(r);
                    }
                }

                return;
            }

            // A black base, One/One blending and no depth writes make the piece add light over
            // what is behind it instead of covering it.
            foreach (Slot s in slots)
            {
                s.Material.SetFloat(AlphaClipId, 0f);
                s.Material.DisableKeyword("_ALPHATEST_ON");
                s.Material.SetFloat(CutoffId, 0f);
                s.Material.SetColor(BaseColorId, Color.black);
                s.Material.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.One);
                s.Material.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.One);
                s.Material.SetFloat(ZWriteId, 0f);
                s.Material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                s.Material.SetOverrideTag("RenderType", "Transparent");
                s.Material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
        }

        /// <summary>
        /// Binds the coat mask, flow sheet, reflection texture and cube map on each slot the row
        /// coats; the per-frame colours come from UpdateLevel and the tier table.
        /// </summary>
        private void SetupLevel(RanCharEffectManifest.Effect e)
        {
            levelEffect = e;
            Debug.Log("[grade] SetupLevel piece=" + name + " level=" + level
                + " masks=" + (piece.Masks == null ? "null" : string.Join(",", piece.Masks)));
            // Loaded once per setup; FlowWindowFor turns it into the moving window.
            flowTex = RanCharEffectManifest.Texture("Level_Flow.dds");
            // The row's own texture is the reflection map; Rain.dds is the fallback.
            rainTex = RanCharEffectManifest.Texture(
                e.S("tex").Length > 0 ? e.S("tex") : "Rain.dds")
                ?? RanCharEffectManifest.Texture("Rain.dds");

            // The same environment cube map that SetupSpecular2 binds.
            Cubemap envMap = RanCharEffectManifest.CubeMap();

            // When no material row is type 1, the effect coats every material
            // (owner override).
            bool ownerOverride = true;
            // ownerOverride also stays true when there are no material rows at all, so such a row
            // coats every slot.
            foreach (Dictionary<string, object> m in e.Mats())
            {
                if (RanJson.I(m, "type", 0) == 1)
                {
                    ownerOverride = false;
                    break;
                }
            }
            // Logged only when rows exist but none of them is type 1.
            if (ownerOverride && e.Mats().Count > 0)
            {
                Debug.Log("[grade] " + name + ": LEVEL def flags no material - coating every material (owner override)");
            }

            // Under the override every slot enters, taking the material row at its chain index
            // (the last row past the end) or null. Otherwise only slots whose row is type 1 are
            // coated.
            foreach (Slot s in slots)
            {
                Dictionary<string, object> mat = null;
                if (ownerOverride || EffectUsesMaterial(e, s.ChainIndex, out mat))
                {
                    if (ownerOverride)
                    {
                        List<Dictionary<string, object>> mats = e.Mats();
                        mat = mats.Count == 0 ? null : mats[s.ChainIndex < mats.Count ? s.ChainIndex : mats.Count - 1];
                    }
                    else if (RanJson.I(mat, "type", 0) != 1)
                    {
                        continue; // this material draws plain
                    }

                    // Mask priority: piece mask, then the material's effect map, then the base map.
                    Texture tex = null;
                    // Under the material system the piece's own masks come first: the chain index
                    // picks the mask, and a single mask covers every slot.
                    if (materialSystem)
                    {
                        if (piece.Masks != null && s.ChainIndex < piece.Masks.Length)
                        {
                            tex = RanCharEffectManifest.Mask(piece.Masks[s.ChainIndex]);
                        }

                        // A single mask covers every material.
                        if (tex == null && piece.Masks != null && piece.Masks.Length == 1)
                        {
                            tex = RanCharEffectManifest.Mask(piece.Masks[0]);
                        }

                        if (tex == null && mat != null)
                        {
                            tex = RanCharEffectManifest.SpecMap(RanJson.S(mat, "eff", ""));
                        }
                    }
                    else
                    {
                        // Outside the material system the material row's eff spec map is tried
                        // first and then the slot's base map, so a slot with a base map always
                        // gets a mask.
                        if (mat != null)
                        {
                            tex = RanCharEffectManifest.SpecMap(RanJson.S(mat, "eff", ""));
                        }
                        if (tex == null)
                        {
                            tex = s.Material.GetTexture(BaseMapId);
                        }
                    }

                    // Under the owner override a TEXDIFF row's glow map replaces the coating
                    // mask and lights the piece by the map's luminance.
                    bool spotOverride = false;
                    if (ownerOverride && !materialSystem)
                    {
                        // Looks up the first type-21 row; the eff texture of its gated material
                        // (plain texture first, then spec map) replaces the mask.
                        RanCharEffectManifest.Effect eff10 = effects.Find(x => x.Type == 21);
                        if (eff10 != null && EffectUsesMaterial(eff10, s.ChainIndex, out var mat10) && mat10 != null)
                        {
                            string glowEff = RanJson.S(mat10, "eff", "");
                            Texture glowTex = RanCharEffectManifest.Texture(glowEff) ?? RanCharEffectManifest.SpecMap(glowEff);
                            if (glowTex == null)
                            {
                                Debug.LogWarning("[grade] " + name + " slot " + s.ChainIndex + ": glow map '" + glowEff + "' not found - coating whole");
                            }
                            if (glowTex != null)
                            {
                                tex = glowTex;
                                spotOverride = true;
                                Debug.Log("[grade] " + name + " slot " + s.ChainIndex + ": spot coat from glow map '" + glowEff + "' (owner override)");
                            }
                        }
                    }

                    // A slot without a mask never gets _MaskEnable set here, and UpdateLevel skips
                    // slots whose _MaskEnable is below 0.5.
                    if (tex == null)
                    {
                        Debug.Log("[grade] " + name + " slot " + s.ChainIndex + ": no level mask - skipped");
                        continue;
                    }
                    s.Material.SetTexture(Mask2Id, tex);
                    s.Material.SetFloat(MaskEnableId, 1f);
                    // A value of 1 makes the coat follow the mask's luminance; it is set only for
                    // the glow-map override.
                    s.Material.SetFloat(LevelMaskLumId, spotOverride ? 1f : 0f);
                    // Hand and Foot pieces get a softer coat.
                    bool softGate = base.name == "Hand" || base.name == "Foot";
                    s.Material.SetFloat(LevelCoatSoftId, softGate ? 1f : 0f);

                    // Material row diffuse as RGBA, with each channel defaulting to 1.
                    float[] diff = RanJson.Floats(mat, "diffuse", 4, 1f);
                    s.Material.SetColor(EffMatColorId, new Color(diff[0], diff[1], diff[2], diff[3]));

                    // Called for every slot, but the window blits once per frame. Without the
                    // window the raw sheet is bound, and UpdateLevel scrolls it by offset instead.
                    Texture flowSheet = FlowWindowFor(flowTex) ?? flowTex;
                    if (flowSheet != null)
                    {
                        s.Material.SetTexture(LevelFlowTexId, flowSheet);
                    }

                    if (rainTex != null)
                    {
                        s.Material.SetTexture(LevelReflectTexId, rainTex);
                    }

                    if (envMap != null)
                    {
                        s.Material.SetTexture(CubeMapId, envMap);
                    }
                }
            }
        }

        /// <summary>
        /// Alpha blending with depth writes in the Transparent queue, so UpdateAlpha's _Alpha can
        /// fade the piece.
        /// </summary>
        private void SetupAlpha()
        {
            foreach (Slot s in slots)
            {
                s.Material.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                s.Material.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                s.Material.SetFloat(ZWriteId, 1f);
                s.Material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
        }

        /// <summary>
        /// Same blend as SetupAlpha, but with clipping off and the AlphaTest queue, so the piece
        /// draws before transparent geometry.
        /// </summary>
        private void SetupNoAlpha()
        {
            foreach (Slot s in slots)
            {
                s.Material.SetFloat(SrcBlendId, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                s.Material.SetFloat(DstBlendId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                s.Material.SetFloat(ZWriteId, 1f);
                s.Material.SetFloat(AlphaClipId, 0f);
                s.Material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            }
        }

        /// <summary>
        /// Sets a neon colour on each gated slot and chooses the neon source: the row's own texture
        /// or the base map.
        /// </summary>
        private void SetupNeon(RanCharEffectManifest.Effect e)
        {
            uint flag = e.U("flag", 0u);
            // Flag 0x20000 lets the row's own texture replace the base map.
            Texture2D neonTex = RanCharEffectManifest.Texture(e.S("tex"));
            // Flag 0x20000 alone is not enough; if the texture fails to load, the base map is
            // used.
            bool hasTex = (flag & 0x00020000u) != 0 && neonTex != null;

            Color fallback = e.C8("color", Color.white);

            foreach (Slot s in slots)
            {
                if (!EffectUsesMaterial(e, s.ChainIndex, out var mat)) continue;

                // A material's own diffuse overrides the row colour.
                float[] diff = mat != null ? RanJson.Floats(mat, "diffuse", 4, -1f) : null;
                // Diffuse is read with -1 defaults, so a first channel of 0 or more means the
                // material row has its own colour; alpha is forced to 1.
                Color neon = diff != null && diff[0] >= 0f ? new Color(diff[0], diff[1], diff[2], 1f) : fallback;

                if (hasTex)
                {
                    s.Material.SetTexture(NeonTexId, neonTex);
                    s.Material.SetFloat(NeonUseBaseId, 0f);
                }
                else
                {
                    s.Material.SetFloat(NeonUseBaseId, 1f);
                }
                s.Material.SetColor(NeonColorId, new Color(neon.r, neon.g, neon.b, 1f));
            }
        }

        /// <summary>
        /// Writes the same ambient multiplier to every slot, ignoring the material gate.
        /// </summary>
        private void SetupAmbient(RanCharEffectManifest.Effect e)
        {
            // Version 258+ rows may double the ambient push with flag bit 2.
            Color c = e.C4("color", Color.white);
            // Example: a version 260 row with flag 0x2 gets _AmbientEff 2, while a version 257 row
            // with the same flag gets 1.
            bool doubled = e.Version >= 258 && (e.U("flag", 0u) & 0x00000002u) != 0;
            foreach (Slot s in slots)
            {
                s.Material.SetColor(AmbientMulId, new Color(c.r, c.g, c.b, 1f));
                s.Material.SetFloat(AmbientEffId, doubled ? 2f : 1f);
            }
        }

        /// <summary>
        /// Binds the layers and their parameters once; UpdateMulti moves them each frame.
        /// </summary>
        private void SetupMulti(RanCharEffectManifest.Effect e)
        {
            multiEffect = e;
            uint flag = e.U("flag", 0u);

            Texture2D t1 = RanCharEffectManifest.Texture(e.S("tex1"));
            Texture2D t2 = RanCharEffectManifest.Texture(e.S("tex2"));
            Texture2D map = RanCharEffectManifest.Texture(e.S("texture"));
            // No primary layer means nothing to draw at all.
            if (t1 == null) return;

            int blend = e.I("blend", 0);
            int texNum = e.I("texNum", 1);
            // The map texture is used only when flag 0x100 is set and the texture loads.
            bool useMap = (flag & 0x00000100u) != 0 && map != null;

            multiTex01 = e.V2("tex01");
            multiTex02 = e.V2("tex02");
            multiUv01 = e.V2("uv01");
            multiUv02 = e.V2("uv02");
            // A zero tiling from a missing key becomes 1, keeping the layer at full size.
            if (multiUv01 == Vector2.zero) multiUv01 = Vector2.one;
            if (multiUv02 == Vector2.zero) multiUv02 = Vector2.one;

            Color d1 = e.C4("diffuse1", Color.white);
            Color d2 = e.C4("diffuse2", Color.white);

            bool plain = (flag & 0x00001000u) != 0;
            foreach (Slot s in slots)
            {
                if (!plain && !EffectUsesMaterial(e, s.ChainIndex, out var mat)) continue;

                s.Material.SetTexture(MultiTex1Id, t1);
                if (t2 != null) s.Material.SetTexture(MultiTex2Id, t2);
                if (useMap) s.Material.SetTexture(MultiMapId, map);
                // x marks the layer as on and y is the blend mode. z is the layer count (texNum
                // only when a second texture loaded, else 1), and w says whether the map is used.
                s.Material.SetVector(MultiParamsId, new Vector4(
                    1f, blend, t2 != null ? texNum : 1, useMap ? 1f : 0f));
                s.Material.SetColor(MultiDiffuse1Id, d1);
                s.Material.SetColor(MultiDiffuse2Id, d2);
            }
        }

        /// <summary>
        /// Binds each gated slot's eff texture and stores its power. Slots that are not gated or
        /// have no texture get -1, and UpdateTexDiff leaves them alone.
        /// </summary>
        private void SetupTexDiff(RanCharEffectManifest.Effect e)
        {
            texDiffEffect = e;
            uint flag = e.U("flag", 0u);
            texDiffAnimated = (flag & 0x00000100u) != 0;
            texDiffSpeed = e.F("speed", 1f);
            int intensity = e.I("intensity", 0);
            // intensity 1 doubles the pulse and 2 quadruples it; any other value keeps it at 1.
            texDiffIntensity = intensity == 2 ? 4f : (intensity == 1 ? 2f : 1f);

            List<Dictionary<string, object>> mats = e.Mats();
            // Sized to slots so UpdateTexDiff can index it by slot position rather than by chain
            // index.
            texDiffPower = new float[slots.Count];
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                if (!EffectUsesMaterial(e, s.ChainIndex, out var mat))
                {
                    Debug.Log($"[texdiff] {name} slot {s.ChainIndex}: วัสดุนี้ไม่ใช่ EMCET_BASE - ข้าม");
                    texDiffPower[i] = -1f; // -1 = skipped
                    continue;
                }
                Texture2D tex = mat != null ? RanCharEffectManifest.Texture(RanJson.S(mat, "eff", "")) : null;
                if (tex == null)
                {
                    Debug.Log($"[texdiff] {name} slot {s.ChainIndex}: ไม่พบเทกซ์เจอร์ '{(mat != null ? RanJson.S(mat, "eff", "") : "?")}' ใน CharEffects/tex - ข้าม");
                    texDiffPower[i] = -1f;
                    continue;
                }
                s.Material.SetTexture(TexUpDownId, tex);
                // The material system always runs at full power.
                texDiffPower[i] = materialSystem ? 1f : (mat != null ? RanJson.F(mat, "power", 1f) : 1f);

                Debug.Log($"[texdiff] {name} slot {s.ChainIndex}: eff='{(mat != null ? RanJson.S(mat, "eff", "") : "")}' power={texDiffPower[i]} " +
                          $"animated={texDiffAnimated} intensity={texDiffIntensity}");
            }
        }

        /// <summary>
        /// Binds the row's specular colour and each gated material's eff spec map, with the
        /// material's power defaulting to 14. Slots without a material row or map are skipped.
        /// </summary>
        private void SetupSpecular2(RanCharEffectManifest.Effect e)
        {
            Color spec = e.C4("spec", new Color(0.8f, 0.8f, 0.8f, 1f));
            // Flag bit 0x1 is passed on as Spec2Params.y.
            bool subFirst = (e.U("flag", 0u) & 0x00000001u) != 0;
            Cubemap env = RanCharEffectManifest.CubeMap();

            foreach (Slot s in slots)
            {
                if (!EffectUsesMaterial(e, s.ChainIndex, out Dictionary<string, object> mat)) continue;
                if (mat == null) continue;
                Texture2D tex = RanCharEffectManifest.SpecMap(RanJson.S(mat, "eff", ""));
                if (tex == null) continue;

                s.Material.SetTexture(Spec2MaskId, tex);
                s.Material.SetColor(Spec2Id, new Color(spec.r, spec.g, spec.b, 1f));
                s.Material.SetVector(Spec2ParamsId, new Vector4(RanJson.F(mat, "power", 14f), subFirst ? 1f : 0f, 0f, 0f));
                if (env != null)
                {
                    s.Material.SetTexture(CubeMapId, env);
                }
            }
        }

        /// <summary>
        /// Needs both the row's texture and a per-material spec map; without the row texture no
        /// slot is touched.
        /// </summary>
        private void SetupReflection2(RanCharEffectManifest.Effect e)
        {
            Color ref_ = e.C4("spec", new Color(0.8f, 0.8f, 0.8f, 1f));
            Texture2D tex = RanCharEffectManifest.Texture(e.S("tex"));
            if (tex == null) return;

            foreach (Slot s in slots)
            {
                if (!EffectUsesMaterial(e, s.ChainIndex, out Dictionary<string, object> mat)) continue;
                if (mat == null) continue;
                Texture2D map = RanCharEffectManifest.SpecMap(RanJson.S(mat, "eff", ""));
                if (map == null) continue;

                s.Material.SetTexture(Refl2MaskId, map);
                s.Material.SetTexture(Refl2TexId, tex);
                s.Material.SetColor(Refl2Id, new Color(ref_.r, ref_.g, ref_.b, 1f));
                s.Material.SetVector(Refl2ParamsId, new Vector4(RanJson.F(mat, "power", 14f), 0f, 0f, 0f));
            }
        }

        /// <summary>
        /// Black means no colour was given; SetupUserColor then falls back to the row's colour.
        /// </summary>
        private Color hairColor = Color.black;
        private Color subColor = Color.black;

        // Whether the character's own colour set applies; when false, overlays are baked
        // into the base map instead.
        private bool userColourSet = true;

        /// <summary>
        /// Tints gated slots with the hair colour through a mask: the material row's eff texture,
        /// or else the slot's base map. Slots with neither are skipped.
        /// </summary>
        private void SetupUserColor(RanCharEffectManifest.Effect e)
        {
            // The hair colour tints the piece; without one the row's colour is used.
            Color raw = hairColor == Color.black ? e.C4("color", Color.white) : hairColor;
            // Saturate, do not scale.
            Color uc = new Color(Mathf.Min(raw.r, 1f), Mathf.Min(raw.g, 1f), Mathf.Min(raw.b, 1f), 1f);

            foreach (Slot s in slots)
            {
                if (!EffectUsesMaterial(e, s.ChainIndex, out Dictionary<string, object> mat)) continue;
                Texture2D tex = mat != null ? RanCharEffectManifest.Texture(RanJson.S(mat, "eff", "")) : null;
                if (tex == null && s.Material.HasProperty(BaseMapId)) tex = s.Material.GetTexture(BaseMapId) as Texture2D;
                if (tex == null) continue;

                s.Material.SetTexture(UserMaskId, tex);
                s.Material.SetColor(UserColorId, uc);
            }
        }

        /// <summary>
        /// Scales the longer side down to LiteBakeMaxSide while keeping the aspect ratio. For
        /// example, 1024×512 gives a scale of 0.25 and a 256×128 target; base maps of 256 or less
        /// keep their size.
        /// </summary>
        private static RenderTexture NewLiteBakeTarget(Texture baseTex)
        {
            int width = Mathf.Max(1, baseTex.width);
            int height = Mathf.Max(1, baseTex.height);
            int longSide = Mathf.Max(width, height);
            if (longSide > LiteBakeMaxSide)
            {
                float scale = LiteBakeMaxSide / (float)longSide;
                width = Mathf.Clamp(Mathf.RoundToInt(width * scale), 1, LiteBakeMaxSide);
                height = Mathf.Clamp(Mathf.RoundToInt(height * scale), 1, LiteBakeMaxSide);
            }

            return new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = baseTex.name + "_paint",
                useMipMap = false,
            };
        }

        // Shared material for baking overlays into the base map.
        private static Material bakeMaterial;

        /// <summary>
        /// For each overlay slot, draws the base map through RAN/OverlayBake with the mask and two
        /// colours into a new render texture. That texture then replaces the slot's base map.
        /// </summary>
        private void BakeOverlay(RanCharEffectManifest.Effect e)
        {
            // Created once and shared; when the shader is missing the field stays null, so a later
            // call tries again.
            if (bakeMaterial == null)
            {
                Shader s = Shader.Find("RAN/OverlayBake");
                if (s == null)
                {
                    Debug.LogWarning("[chareff] RAN/OverlayBake shader missing");
                    return;
                }

                bakeMaterial = new Material(s);
            }

            List<object> useOverlay = RanJson.L(e.D, "useOverlay");
            List<object> perMaterial = RanJson.L(e.D, "perMaterial");
            string globalTex = e.S("tex");

            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                // A useOverlay entry of 0 for this chain index turns the overlay off; indices past
                // the end of the list keep it on.
                if (useOverlay != null && s.ChainIndex < useOverlay.Count && RanJson.Num(useOverlay[s.ChainIndex], 0) == 0) continue;

                string texPath = globalTex;
                Color c1 = e.C4("color1", Color.gray);
                Color c2 = e.C4("color2", Color.gray);
                // A per-material entry with overlay 0 skips the slot. Otherwise its tex, and any
                // colour with at least three components, replace the row's values.
                if (perMaterial != null && s.ChainIndex < perMaterial.Count)
                {
                    // A per-material row may skip the slot or supply its own mask and colours.
                    if (RanJson.Obj(perMaterial[s.ChainIndex]) is Dictionary<string, object> mt)
                    {
                        if (RanJson.I(mt, "overlay", 0) == 0) continue;
                        string rowTex = RanJson.S(mt, "tex", "");
                        if (!string.IsNullOrEmpty(rowTex)) texPath = rowTex;

                        List<object> rc1 = RanJson.L(mt, "color1");
                        List<object> rc2 = RanJson.L(mt, "color2");
                        if (rc1 != null && rc1.Count >= 3) c1 = new Color((float)RanJson.Num(rc1[0], 0), (float)RanJson.Num(rc1[1], 0), (float)RanJson.Num(rc1[2], 0), 1f);
                        if (rc2 != null && rc2.Count >= 3) c2 = new Color((float)RanJson.Num(rc2[0], 0), (float)RanJson.Num(rc2[1], 0), (float)RanJson.Num(rc2[2], 0), 1f);
                    }
                }
                Texture2D mask = RanCharEffectManifest.Texture(texPath);
                Texture baseTex = s.Material.HasProperty(BaseMapId) ? s.Material.GetTexture(BaseMapId) : null;
                // Both the mask and a base map are required.
                if (mask == null || baseTex == null) continue;

                // Lite mode caps the target size; otherwise the target matches the base map
                // exactly.
                RenderTexture paint = RanPage.IsLite
                    ? NewLiteBakeTarget(baseTex)
                    : new RenderTexture(baseTex.width, baseTex.height, 0, RenderTextureFormat.ARGB32)
                {
                    name = baseTex.name + "_paint",
                    useMipMap = false,
                };
                paint.Create();

                // The shared bake material is reconfigured before each blit, so values from the
                // previous slot do not carry over.
                bakeMaterial.SetTexture("_MaskTex", mask);
                bakeMaterial.SetColor("_Color1", new Color(c1.r, c1.g, c1.b, 1f));
                bakeMaterial.SetColor("_Color2", new Color(c2.r, c2.g, c2.b, 1f));
                // Blit changes the active render target, so the previous one is restored
                // afterwards.
                RenderTexture saved = RenderTexture.active;
                Graphics.Blit(baseTex, paint, bakeMaterial);
                RenderTexture.active = saved;

                // The render texture is recorded so OnDestroy releases it; the original base map
                // texture itself is not modified.
                s.Material.SetTexture(BaseMapId, paint);
                bakedOverlays.Add(paint);
            }

        }

        /// <summary>
        /// Sets the overlay mask, colours and lighting on each slot that takes the overlay; the
        /// shader mixes it in at draw time.
        /// </summary>
        private void SetupOverlay(RanCharEffectManifest.Effect e)
        {
            // Without the character's own colour set the overlay is baked once into the base map.
            if (!userColourSet)
            {
                BakeOverlay(e);
                return;
            }

            // Slots are filtered as in BakeOverlay: a useOverlay or per-material overlay value of
            // 0 skips the slot, and a per-material tex replaces the row's.
            List<object> useOverlay = RanJson.L(e.D, "useOverlay");
            List<object> perMaterial = RanJson.L(e.D, "perMaterial");
            string globalTex = e.S("tex");

            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                if (useOverlay != null && s.ChainIndex < useOverlay.Count && RanJson.Num(useOverlay[s.ChainIndex], 0) == 0) continue;

                string texPath = globalTex;
                if (perMaterial != null && s.ChainIndex < perMaterial.Count)
                {
                    if (RanJson.Obj(perMaterial[s.ChainIndex]) is Dictionary<string, object> mt)
                    {
                        if (RanJson.I(mt, "overlay", 0) == 0) continue;
                        string t = RanJson.S(mt, "tex", "");
                        if (!string.IsNullOrEmpty(t)) texPath = t;
                    }
                }
                // A slot whose mask fails to load gets no overlay properties.
                Texture2D mask = RanCharEffectManifest.Texture(texPath);
                if (mask == null) continue;

                // Per-material colours override the row's global pair.
                Color c1 = e.C4("color1", Color.gray);
                Color c2 = e.C4("color2", Color.gray);
                if (perMaterial != null && s.ChainIndex < perMaterial.Count
                    && RanJson.Obj(perMaterial[s.ChainIndex]) is Dictionary<string, object> mt1)
                {
                    List<object> rc1 = RanJson.L(mt1, "color1");
                    List<object> rc2 = RanJson.L(mt1, "color2");
                    if (rc1 != null && rc1.Count >= 3)
                    {
                        c1 = new Color((float)RanJson.Num(rc1[0], 0), (float)RanJson.Num(rc1[1], 0), (float)RanJson.Num(rc1[2], 0), 1f);
                    }
                    if (rc2 != null && rc2.Count >= 3)
                    {
                        c2 = new Color((float)RanJson.Num(rc2[0], 0), (float)RanJson.Num(rc2[1], 0), (float)RanJson.Num(rc2[2], 0), 1f);
                    }
                }

                // The selected overlay slot takes the player's own colours.
                if (s.ChainIndex == e.I("selectOverlay", 0) && userColourSet)
                {
                    // With the default selectOverlay of 0, chain index 0 takes the hair and sub
                    // colours in place of any per-material pair.
                    c1 = hairColor;
                    c2 = subColor;
                }

                s.Material.SetTexture(OverlayMaskId, mask);
                s.Material.SetColor(OverlayColor1Id, new Color(c1.r, c1.g, c1.b, 1f));
                s.Material.SetColor(OverlayColor2Id, new Color(c2.r, c2.g, c2.b, 1f));
                s.Material.SetColor("_OverlayAmbient", e.C4("ambient", new Color(0.784f, 0.784f, 0.784f, 1f)));
                s.Material.SetColor("_OverlayDiffuse", e.C4("diffuse", new Color(0.235f, 0.235f, 0.235f, 1f)));
                s.Material.SetColor("_OverlaySpecular", e.C4("specular", new Color(0.274f, 0.274f, 0.274f, 1f)));
                // specPower and specLevel are scaled by 0.1, so the defaults 98 and 2 become 9.8
                // and 0.2; z turns specular on when useSpec is not zero.
                s.Material.SetVector("_OverlaySpecParams", new Vector4(
                    e.F("specPower", 98f) * 0.1f,
                    e.F("specLevel", 2f) * 0.1f,
                    e.I("useSpec", 0) != 0 ? 1f : 0f, 0f));
            }
        }

        /// <summary>
        /// Each animator runs only while its row is stored; UpdateShock clears its own row when it
        /// finishes.
        /// </summary>
        private void Update()
        {
            // Scaled delta time, so these animations pause when Time.timeScale is 0, unlike the
            // rainbow hue.
            float dt = Time.deltaTime;
            if (levelEffect != null) UpdateLevel(dt);
            if (multiEffect != null) UpdateMulti(dt);
            if (texDiffEffect != null) UpdateTexDiff(dt);
            if (alphaEffect != null) UpdateAlpha(dt);
            if (shockEffect != null) UpdateShock(dt);
            if (normalEffect != null) UpdateNormalMap(dt);
        }

        /// <summary>
        /// Advances the triangle wave and flow scroll, then writes the tier's colours to every
        /// masked slot, or clears them when the level is out of range.
        /// </summary>
        private void UpdateLevel(float dt)
        {
            // Triangle wave 0..1..0 over two seconds.
            levelClock += dt;
            if (levelClock > 2f)
            {
                levelClock -= 2f;
                // A step longer than 4 s restarts the clock instead of leaving it above 2.
                if (levelClock > 2f) levelClock = 0f;
            }
            // For example, levelClock 0.5 gives 0.5 and 1.5 also gives 0.5; 1 is the peak.
            levelTime = levelClock <= 1f ? levelClock : 2f - levelClock;
            levelSum += new Vector2(0.6f, 0.9f) * dt;

            // The windowed flow sheet scrolls by itself; only the raw sheet needs an offset.
            Vector2 flowOffset = FlowWindowFor(flowTex) != null
                ? Vector2.zero
                : new Vector2(Mathf.Repeat(levelSum.x * FlowWindow, 2f), Mathf.Repeat(levelSum.y * FlowWindow, 2f));

            // An out-of-range level clears the colours on every slot, masked or not, and leaves
            // the Vm properties at their last values.
            if (level <= 0 || level > LevelLimit)
            {
                foreach (Slot s in slots)
                {
                    s.Material.SetColor(LevelColorId, Color.clear);
                    s.Material.SetFloat(LevelBlendWId, 0f);
                    s.Material.SetVector(LevelSpecId, Vector4.zero);
                    s.Material.SetColor(LevelReflectId, Color.clear);
                    s.Material.SetColor(LevelFlowColorId, Color.clear);
                    s.Material.SetColor(LevelGlowId, Color.clear);
                }
                return;
            }

            // Tier is a struct, so this is a copy, and the rainbow overrides below do not change
            // Tiers.
            Tier tier = Tiers[level];
            // The rainbow colour keeps the tier's own glow alpha.
            if (tier.RainbowUse)
            {
                Color rainbow = RainbowNow();
                tier.Ambient = rainbow;
                tier.Reflect = rainbow;
                tier.Flow = rainbow;
                tier.Glow = new Color(rainbow.r, rainbow.g, rainbow.b, tier.Glow.a);
            }

            // For tier 3 at levelTime 0.5: 0.5 × 0.8 + 0.7 = 1.1, so Ambient (1, 0.92, 0.31)
            // becomes (1, 1, 0.35) after each channel is capped at 1.
            float strength = levelTime * tier.Dynamic + tier.Base;
            Color levelColor = tier.AmbientUse
                ? new Color(Mathf.Min(tier.Ambient.r * strength, 1f), Mathf.Min(tier.Ambient.g * strength, 1f), Mathf.Min(tier.Ambient.b * strength, 1f), 1f)
                : Color.clear;
            // Both flags are on in every defined tier, so this is 2 for levels 1–11.
            VmPassIndex = (tier.AmbientUse ? 1 : 0) + (tier.FlowUse ? 1 : 0);
            VmLevelColor = new Color(levelColor.r, levelColor.g, levelColor.b, 1f);
            VmLevelFlowColor = tier.FlowUse ? new Color(tier.Flow.r, tier.Flow.g, tier.Flow.b, 1f) : Color.white;

            foreach (Slot s in slots)
            {
                // Only slots that SetupLevel gave a mask are coated.
                if (s.Material.GetFloat(MaskEnableId) < 0.5f) continue;
                s.Material.SetColor(LevelColorId, levelColor);
                s.Material.SetFloat(LevelBlendWId, tier.AmbientUse ? 1f : 0f);
                s.Material.SetVector(LevelSpecId, new Vector4(tier.SpecularUse ? 1f : 0f, 0f, 0f, 0f));
                s.Material.SetColor(LevelReflectId, tier.ReflectUse ? new Color(tier.Reflect.r, tier.Reflect.g, tier.Reflect.b, 1f) : Color.clear);
                // Reflection power is fixed at 14 for every tier.
                s.Material.SetFloat(LevelReflectPowerId, 14f);
                s.Material.SetColor(LevelFlowColorId, tier.FlowUse ? new Color(tier.Flow.r, tier.Flow.g, tier.Flow.b, 1f) : Color.clear);
                s.Material.SetVector(LevelFlowOffsetId, new Vector4(flowOffset.x, flowOffset.y, 0f, 0f));
                s.Material.SetColor(LevelGlowId, tier.GlowUse ? tier.Glow : Color.clear);
            }
        }

        /// <summary>
        /// Accumulates each layer's scroll and packs tiling and offset as (scaleX, scaleY, offsetX,
        /// offsetY), with the offset multiplied by the tiling. For example, speed (0.1, 0) and
        /// tiling (2, 2) give offset (1, 0) after 5 s.
        /// </summary>
        private void UpdateMulti(float dt)
        {
            multiSum1 += multiTex01 * dt;
            multiSum2 += multiTex02 * dt;
            Vector4 st1 = new Vector4(multiUv01.x, multiUv01.y, multiSum1.x * multiUv01.x, multiSum1.y * multiUv01.y);
            Vector4 st2 = new Vector4(multiUv02.x, multiUv02.y, multiSum2.x * multiUv02.x, multiSum2.y * multiUv02.y);
            // Every slot receives the vectors, including slots that SetupMulti skipped.
            foreach (Slot s in slots)
            {
                s.Material.SetVector(MultiST1Id, st1);
                s.Material.SetVector(MultiST2Id, st2);
            }
        }

        /// <summary>
        /// Computes a pulse in 0..1 from the cosine of a phase running from -π to π. It then writes
        /// pulse × power × intensity for each slot, or -1 for skipped slots.
        /// </summary>
        private void UpdateTexDiff(float dt)
        {
            float pulse = 1f;
            if (texDiffAnimated)
            {
                texDiffTime += texDiffSpeed * texDiffRandSpeed * dt;
                // Passing 0 (the pulse peak) and passing π (pulse zero) each flip the direction
                // and roll a new speed between 1 and 6; passing π also wraps the phase back by 2π.
                if (texDiffTime > 0f && texDiffUp)
                {
                    texDiffUp = false;
                    texDiffRandSpeed = UnityEngine.Random.value * 5f + 1f;
                }
                else if (texDiffTime > Mathf.PI && !texDiffUp)
                {
                    texDiffTime -= Mathf.PI * 2f;
                    texDiffUp = true;
                    texDiffRandSpeed = UnityEngine.Random.value * 5f + 1f;
                }
                // Cosine maps phase 0 to 1 and ±π to 0, so one full sweep fades in and out once.
                pulse = (Mathf.Cos(texDiffTime) + 1f) * 0.5f;
            }

            for (int i = 0; i < slots.Count; i++)
            {
                // Unanimated rows keep pulse at 1, so each slot shows a constant power ×
                // intensity.
                float power = texDiffPower != null && i < texDiffPower.Length ? texDiffPower[i] : -1f;
                slots[i].Material.SetFloat(TexDiffColorId, power < 0f ? -1f : pulse * power * texDiffIntensity);
            }
        }

        /// <summary>
        /// Holds alpha at 1 for wait seconds, then fades linearly to the row's alpha over play
        /// seconds; flag bit 0x1 jumps straight to the target.
        /// </summary>
        private void UpdateAlpha(float dt)
        {
            float wait = alphaEffect.F("wait", 0f);
            float play = alphaEffect.F("play", 0f);
            float alpha = alphaEffect.F("alpha", 0f);
            uint flags = alphaEffect.U("flags", 0u);
            // Capping at wait + play stops the sum from growing once the fade ends.
            alphaTimeSum = Mathf.Min(alphaTimeSum + dt, wait + play);

            float value;
            if ((flags & 1u) != 0u)
            {
                value = alpha;
            }
            else if (alphaTimeSum >= wait && play > 0f)
            {
                // Example: with wait 1, play 2 and alpha 0.2, at 2 s t = (3 − 2) / 2 = 0.5 and the
                // value is 0.8 × 0.5 + 0.2 = 0.6; at 3 s it reaches 0.2.
                float t = Mathf.Clamp01((wait + play - alphaTimeSum) / play);
                value = (1f - alpha) * t + alpha;
            }
            else
            {
                // Before the wait ends, or when play is 0, the piece stays opaque.
                value = 1f;
            }

            foreach (Slot s in slots)
            {
                s.Material.SetFloat(AlphaId, value);
            }
        }

        /// <summary>
        /// Links one effect material to its renderer. Index is its position in that renderer's
        /// material array, and ChainIndex its position across the whole piece.
        /// </summary>
        private sealed class Slot
        {
            public Renderer Renderer;
            public int Index;
            public int ChainIndex;
            public Material Material;
        }

        /// <summary>
        /// Colours and switches for one level tier; Base and Dynamic set the coat strength as
        /// levelTime × Dynamic + Base.
        /// </summary>
        private struct Tier
        {
            public Color Ambient;
            public float Base;
            public float Dynamic;
            public bool AmbientUse;
            public bool SpecularUse;
            public Color Reflect;
            public bool ReflectUse;
            public Color Flow;
            public bool FlowUse;
            public Color Glow;
            public bool GlowUse;
            public bool RainbowUse;
        }
    }
}
