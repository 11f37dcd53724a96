/*
 * Supplies the UI's colour, font and geometry constants and builds each HUD sprite on demand. A
 * sprite comes either from a PNG listed in the Resources/UI/td_theme.json table or from
 * signed-distance shapes drawn into small runtime textures. Every sprite property goes through
 * Get, which caches one sprite per key for the session and consults the art table only for keys
 * outside GlassKeys. The drawing helpers compute a signed distance per texel (CutBox, RoundBox,
 * Convex), turn it into coverage and colour with Shade and Over, and hand the pixel array to Make.
 * The Skin and Apply methods assign those sprites to existing Images, set slicing and tint, and
 * call Ep1SliceFit and Ep1Ink. The font helpers scale baseline pixel sizes from the 1080-unit
 * layout to the live root canvas.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.UI
{
    /// <summary>
    /// EP1 design tokens plus the procedural HUD sprites (glass frame, plates,
    /// pills, slots, diamonds, skew bars). Sprites are built at runtime and
    /// cached per session; optional PNG overrides come from Resources/UI/td_theme.json.
    /// </summary>
    public static class Ep1Theme
    {
        public const bool BotWindowsJade = false;
        public const bool R75Glass = true;

        // ------------------------------------------------------------ mockup tokens
        // Surfaces.
        public static readonly Color Deep = Hex(0x0C0E12);
        public static readonly Color Panel = Hex(0x15181D);
        public static readonly Color Raised = Hex(0x2A3037);
        public static readonly Color Copper = Hex(0x2A7F69);
        public static readonly Color CopperDeep = Hex(0x2C323A);
        public static readonly Color Gold = Hex(0xE3CB9A);
        // Ink.
        public static readonly Color Light = Hex(0xEEF1F4);
        public static readonly Color Muted = Hex(0xA7AFB8);
        public static readonly Color Warm = Hex(0xD6D6D6);
        // State.
        public static readonly Color Danger = Hex(0x501313);
        public static readonly Color DangerInk = Hex(0xF0C8B8);
        public static readonly Color EmptyDash = Hex(0x3A4049);   // slot "+"
        public static readonly Color Accent = Hex(0x5DCAA5);
        public static readonly Color Blood = Hex(0x501313);
        public static readonly Color Faint = Hex(0x8A929B);
        public static readonly Color Mid = Hex(0x15181D);
        public static readonly Color HpFill = Hex(0xC8433A);
        public static readonly Color MpFill = Hex(0x3567B0);
        public static readonly Color SpFill = Hex(0x3F8F4C);
        public static readonly Color ExpFill = Hex(0xB98A4E);
        // HUD tints.
        public static readonly Color HudEdge = Hex(0x7A6243);   // slot ring
        public static readonly Color HudEdgeHot = Hex(0xB08A55);   // focused slot ring
        public static readonly Color HudFillHot = Hex(0x2E271E);   // focused slot fill
        public static readonly Color SlotEdge = Hex(0x5A4630);   // modal slot ring
        public static readonly Color HudLine = Hex(0x3D3428);
        /// <summary>
        /// The second Hex argument is alpha, so the trough is slightly see-through (0.92) while
        /// every other token here is opaque.
        /// </summary>
        public static readonly Color BarTrack = Hex(0x0B0A08, 0.92f);  // stat/EXP bar trough

        // ------------------------------------------------------------ fonts
        // Legibility floor: interface copy must be at least MinFontPx, measured
        // at the 1080-unit layout baseline. HUD readout numbers get the looser floor.
        public const int ButtonFontPx = 28;
        /// <summary>
        /// Sizes are at the 1080 baseline; FontPx scales them by FontUnit, so MinFontPx 23 becomes
        /// 16 on a 720-high canvas that has no scale-with-screen-size scaler.
        /// </summary>
        public const int BodyFontPx = 24;
        public const int MinFontPx = 23;
        public const int HudReadoutFontPx = 18;
        public const float FontRefHeight = 1080f;

        // ------------------------------------------------------------ geometry
        public const float FrameBorder = 1.5f;
        public const float FrameRadius = 2f;
        public const float FrameCut = 9f;
        public const float TitleUnits = 40f;
        public const float TitleUnderline = 1.5f;
        public const float TitleBlade = 3.5f;
        public const float TitleBladeLength = 46f;
        public const float TitleIndentFactor = 0.35f;
        public const float Skew = 0.364f;
        /// <summary>
        /// Unit measures passed to the glass builders are multiplied by this, so a 14-unit radius
        /// becomes 56 texels; those sprites are created at 400 pixels per unit, four times the 100
        /// used by the pill, disc and diamond sprites.
        /// </summary>
        const int Density = 4;   // texels per layout unit
        /// <summary>
        /// Fraction of the art that stays visible across the medallion: DiamondArt sizes the art at
        /// 1 / 0.375 ≈ 2.67 times the mask width, so the circular mask shows its central 37.5%.
        /// </summary>
        const float RoundelInner = 0.375f;
        /// <summary>
        /// Medallion diameter as a fraction of the diamond's square; 0.54 leaves an inset of 0.23
        /// on each side.
        /// </summary>
        const float MedallionClip = 0.54f;
        public const float SliderTipW = 0.72f;

        /// <summary>
        /// Role of a button or graphic; KindOf guesses it from a colour, and Ink and Button map it
        /// to label ink and pill sprite.
        /// </summary>
        public enum Kind
        {
            Primary = 0,
            Secondary = 1,
            Danger = 2,
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into 0..1 channels; for example 0xFF8000 gives (1, 0.502, 0) with alpha
        /// a. Bits above the low 24 are masked away, so alpha cannot be packed into rgb.
        /// </summary>
        public static Color Hex(int rgb, float a = 1f)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, a);
        }

        /// <summary>
        /// Returns a new colour with c's RGB and only the alpha replaced.
        /// </summary>
        public static Color A(Color c, float alpha)
        {
            return new Color(c.r, c.g, c.b, alpha);
        }

        /// <summary>Role ink: white on primary, danger ink on danger, light ink otherwise.</summary>
        public static Color Ink(Kind k)
        {
            // Primary gets pure white, Danger the pale danger ink, and Secondary (the default
            // branch) the Light ink.
            switch (k)
            {
                case Kind.Primary: return Hex(0xFFFFFF);
                case Kind.Danger: return DangerInk;
                default: return Light;
            }
        }

        /// <summary>Active tab ink is light; inactive tab ink is muted.</summary>
        public static Color TabInk(bool on)
        {
            return on ? Light : Muted;
        }

        /// <summary>Best-effort kind detection for shared style graphics (red = danger, grey = secondary, else primary).</summary>
        public static Kind KindOf(Color c)
        {
            // Classifies by HSV: a colour counts as coloured when saturation is above 0.35 and
            // value above 0.3. Red hue wraps around 0, so both h < 0.05 and h > 0.93 count as
            // danger. Example: Copper (42, 127, 105) has s ≈ 0.67, v ≈ 0.5 and h ≈ 0.46, so it is
            // Primary; any grey has s = 0 and is Secondary.
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            bool coloured = s > 0.35f && v > 0.3f;
            if (coloured && (h < 0.05f || h > 0.93f)) return Kind.Danger;  // red
            if (!coloured) return Kind.Secondary;  // grey
            return Kind.Primary;
        }

        // FontUnit(t): mapping of a layout unit (1080p native) to the root Canvas height, never above 1.
        public static float FontUnit(Transform t)
        {
            // A null transform, or no Canvas above it, leaves fonts at baseline scale 1.
            if (t == null) return 1f;
            Canvas[] chain = t.GetComponentsInParent<Canvas>(true);
            if (chain == null || chain.Length == 0) return 1f;
            // GetComponentsInParent lists the nearest canvas first, so the last entry is the
            // outermost (root) canvas.
            Canvas root = chain[chain.Length - 1];
            var rt = root.transform as RectTransform;
            float serving = rt != null ? rt.rect.height : 0f;
            var scaler = root.GetComponent<CanvasScaler>();
            // Only a scale-with-screen-size scaler supplies a configured height, its reference
            // height. Any other mode, or no scaler, yields 0, which drops to the fallback below.
            float configured = scaler != null && scaler.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize
                ? scaler.referenceResolution.y : 0f;
            // Fallback order is the root rect height if above 1, otherwise the screen height, and
            // never below 1.
            if (configured < 1f) configured = serving > 1f ? serving : Mathf.Max(1f, Screen.height);
            // Takes the larger of the served and configured heights, caps it at 1080 and divides.
            // A 1080-reference scaler gives 1, while an unscaled 720-high canvas gives 0.667. The
            // cap keeps the result at or below 1, so fonts never grow past their baseline sizes.
            return Mathf.Min(Mathf.Max(serving, configured), FontRefHeight) / FontRefHeight;
        }

        /// <summary>
        /// Scales a baseline size and rounds up, subtracting 0.01 first so float noise such as
        /// 12.0000001 stays 12 rather than becoming 13. Example: 23 at unit 0.667 is 15.33, which
        /// rounds up to 16. The result is never below 1.
        /// </summary>
        public static int FontPx(int refPx, float unit)
        { return Mathf.Max(1, Mathf.CeilToInt(refPx * unit - 0.01f)); }

        /// <summary>
        /// Minimum legible size for text under t, on the same scale as FontUnit.
        /// </summary>
        public static int MinFont(Transform t) { return FontPx(MinFontPx, FontUnit(t)); }

        /// <summary>
        /// Legibility floor: raise the Text's font size (and best-fit minimum)
        /// to at least `min`. Cramped truncating boxes overflow instead of
        /// clipping. Returns true when anything changed.
        /// </summary>
        public static bool FloorText(Text t, int min)
        {
            // A missing Text or a non-positive minimum changes nothing; a fontSize of 0 is also
            // left as it is.
            if (t == null || min <= 0) return false;
            bool changed = false;
            if (t.fontSize > 0 && t.fontSize < min)
            {
                t.fontSize = min;
                changed = true;
            }
            // Best-fit text picks its size between the min and max at layout time, so the floor is
            // applied to that range too; the max is lifted if it fell below the new min.
            if (t.resizeTextForBestFit)
            {
                if (t.resizeTextMinSize < min) { t.resizeTextMinSize = min; changed = true; }
                if (t.resizeTextMaxSize < t.resizeTextMinSize) { t.resizeTextMaxSize = t.resizeTextMinSize; changed = true; }
                // Truncation switches to overflow only when something was raised and the box is
                // shorter than 1.15 times the floor (for example 24 units tall for min 23, under
                // 26.45). Setting max equal to min then fixes the best-fit size at the floor.
                if (changed && t.verticalOverflow == VerticalWrapMode.Truncate)
                {
                    float h = t.rectTransform.rect.height;
                    if (h > 0f && h < min * 1.15f)
                    { t.verticalOverflow = VerticalWrapMode.Overflow; t.resizeTextMaxSize = t.resizeTextMinSize; }
                }
            }
            else if (changed && t.verticalOverflow == VerticalWrapMode.Truncate)
            {
                // Text without best fit that was enlarged overflows instead of truncating,
                // whatever the box height.
                t.verticalOverflow = VerticalWrapMode.Overflow;
            }
            return changed;
        }

        /// <summary>
        /// Width-aware label fit: selects the largest integer size <= max whose
        /// preferred width fits `width`, never below min.
        /// </summary>
        public static void FitLabelWidth(Text t, int max, int min, float width)
        {
            if (t == null) return;
            // An inverted range collapses to max, so the loop below never runs and the size stays
            // at max.
            if (min > max) min = max;
            // Best fit and wrapping are turned off so that preferredWidth reports the single-line
            // width at exactly fontSize.
            t.resizeTextForBestFit = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            int size = max;
            t.fontSize = size;
            // With no usable width or no text there is nothing to measure, and the label stays at
            // max.
            if (width <= 1f || string.IsNullOrEmpty(t.text)) return;
            // Steps down one point at a time and re-measures after each change; it stops at min
            // even if the text still overflows.
            while (size > min && t.preferredWidth > width)
            {
                size--;
                t.fontSize = size;
            }
        }

        /// <summary>
        /// One sprite per key for the session, shared by every caller; entries are overwritten but
        /// never removed, and reference checks such as IsDiamond rely on getting the same instance
        /// back.
        /// </summary>
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Holds sprites built with fit set (the procedural pill and skew sprites, and table rows
        /// marked "fit": true); IsFitSprite answers membership.
        /// </summary>
        static readonly HashSet<Sprite> FitSprites = new HashSet<Sprite>();

        // -------- external art: Resources/UI/td_theme.json maps keys to PNGs.
        //   "fit": true   → sprite is registered for the slice fitter.
        // Keys absent from the table keep the procedural sprites below; keys in
        // GlassKeys always use the procedural glass sprites.
        [Serializable] sealed class ArtRow
        {
            /// <summary>
            /// One table row. key is the lookup name, file a Resources path to a texture, and ppu
            /// its pixels per unit (100 when not positive). border holds four slice widths in
            /// sprite order: left, bottom, right, top.
            /// </summary>
            public string key; public string file; public int w; public int h;
            public float ppu; public int[] border; public bool fit;
        }
        /// <summary>
        /// JsonUtility needs a top-level object, so the file is read as an object with a "sprites"
        /// array.
        /// </summary>
        [Serializable] sealed class ArtTable { public ArtRow[] sprites; }
        /// <summary>
        /// Null until the first ThemeArt call. After that it holds the parsed rows, or stays empty
        /// when the file is missing or unreadable, so the file is read at most once.
        /// </summary>
        static Dictionary<string, ArtRow> artRows;
        /// <summary>
        /// Keys in this set never consult the art table and always use their procedural builder, or
        /// none.
        /// </summary>
        static readonly HashSet<string> GlassKeys = new HashSet<string>
            { "frame", "plate", "plate_flat", "stone", "well", "slot", "slot_empty",
              "close", "title", "row", "row_hot", "btn_primary", "btn_secondary", "btn_danger",
              "tab_on", "tab_off", "toggle_off", "toggle_on", "toggle_knob",
              "slider_track", "slider_fill", "slider_knob" };

        /// <summary>
        /// Each property passes a key and a builder to Get; the builder runs only when neither the
        /// cache nor the art table supplies a sprite. Frame is a 14-unit rounded box with a
        /// one-unit edge: 56-texel radius, 63-texel slices and a 128-texel square.
        /// </summary>
        public static Sprite Frame { get { return Get("frame", () => RoundBoxSprite("glass_frame", 14f, 1f, Hex(0x0C0E12, 0.95f), Hex(0x262B33))); } }
        public static Sprite Plate { get { return Get("plate", () => RoundBoxSprite("glass_plate", 9f, 0f, Panel, Panel)); } }
        /// <summary>
        /// The key of HudPlate is outside GlassKeys, so the table may replace it. The procedural
        /// version cuts the top-left and bottom-right corners by 5 units and the other two by 1.
        /// </summary>
        public static Sprite HudPlate { get { return Get("hud_plate", () => CutBoxSprite("blade_hud_plate", 5f, 1f, 1f, Panel, SlotEdge)); } }
        public static Sprite PlateFlat { get { return Get("plate_flat", () => RoundBoxSprite("glass_plate_flat", 8f, 0f, Panel, Panel)); } }
        public static Sprite Stone { get { return Get("stone", () => RoundBoxSprite("glass_stone", 8f, 0f, Hex(0x2A3037), Hex(0x2A3037))); } }
        public static Sprite Well { get { return Get("well", () => RoundBoxSprite("glass_well", 8f, 0f, Hex(0x111419), Hex(0x111419))); } }  // tag boxes / field chrome
        public static Sprite RowPlate { get { return Get("row", () => RoundBoxSprite("glass_row", 6f, 0f, Hex(0x1D2127), Hex(0x1D2127))); } }
        public static Sprite RowHotPlate { get { return Get("row_hot", () => RoundBoxSprite("glass_row_hot", 6f, 1f, Hex(0x18302C), Accent)); } }
        /// <summary>
        /// Solid is white, so the Image colour alone sets its tint.
        /// </summary>
        public static Sprite Solid { get { return Get("solid", () => CutBoxSprite("blade_solid", 2f, 2f, 0f, Color.white, Color.white)); } }
        public static Sprite Title { get { return Get("title", BuildGlassTitle); } }
        public static Sprite Close { get { return Get("close", BuildGlassClose); } }

        /// <summary>
        /// Primary and Danger map to their own pills; Secondary and any other value fall to the
        /// raised neutral pill.
        /// </summary>
        public static Sprite Button(Kind k)
        {
            switch (k)
            {
                case Kind.Primary: return Get("btn_primary", () => PillSprite("glass_btn_primary", Copper, Copper));
                case Kind.Danger: return Get("btn_danger", () => PillSprite("glass_btn_danger", Hex(0x5A2424), Hex(0x5A2424)));
                default: return Get("btn_secondary", () => PillSprite("glass_btn_secondary", Raised, Raised));   // raised neutral
            }
        }
        /// <summary>
        /// Active and inactive tabs are separate cached pills with different fills.
        /// </summary>
        public static Sprite Tab(bool on)
        {
            return on ? Get("tab_on", () => PillSprite("glass_tab_on", Hex(0x2C323A), Hex(0x2C323A)))
                      : Get("tab_off", () => PillSprite("glass_tab_off", Hex(0x15181D), Hex(0x15181D)));
        }
        /// <summary>
        /// Filled and dashed slots come from the same routine but are cached under separate keys.
        /// </summary>
        public static Sprite Slot { get { return Get("slot", () => GlassSlotSprite("glass_slot", false)); } }
        public static Sprite SlotEmpty { get { return Get("slot_empty", () => GlassSlotSprite("glass_slot_empty", true)); } }

        // HUD diamonds.
        public static Sprite HudDiamond { get { return Get("hud", () => DiamondSprite("blade_hud", Panel, HudEdge, 0.94f, false, false)); } }
        /// <summary>
        /// The focused diamond has an opaque body and an inner line; the plain one has a 94% alpha
        /// body and no inner line.
        /// </summary>
        public static Sprite HudDiamondActive { get { return Get("hud_on", () => DiamondSprite("blade_hud_on", HudFillHot, HudEdgeHot, 1f, false, true)); } }  // focused slot
        /// <summary>
        /// A white diamond inset by the edge width, so it covers only the body of the face.
        /// </summary>
        public static Sprite DiamondMask { get { return Get("hud_mask", () => DiamondSprite("blade_hud_mask", Color.white, Color.white, 1f, true, false)); } }
        // Skewed HP/MP/EXP bar and its trough.
        public static Sprite SkewBar { get { return Get("skew_bar", () => SkewSprite("blade_skew_bar", Color.white, Color.white, 0f, false)); } }
        /// <summary>
        /// The bar is white so its Image colour sets the fill colour; the trough carries a 2-texel
        /// HudLine edge.
        /// </summary>
        public static Sprite SkewTrack { get { return Get("skew_track", () => SkewSprite("blade_skew_track", BarTrack, HudLine, 2f, false)); } }

        /// <summary>
        /// Reports whether s was built or loaded with the fit flag; null gives false.
        /// </summary>
        public static bool IsFitSprite(Sprite s)
        {
            return s != null && FitSprites.Contains(s);
        }

        /// <summary>
        /// Resolves a key against the art table: it loads the named texture from Resources and
        /// wraps it in a new Sprite with the row's ppu and slice borders. It returns null when the
        /// key has no row or the texture does not load, letting Get fall back to the builder.
        /// </summary>
        static Sprite ThemeArt(string key)
        {
            if (artRows == null)
            {
                // Assigned before parsing, so a missing or broken file is not read again on later
                // calls.
                artRows = new Dictionary<string, ArtRow>();
                TextAsset json = Resources.Load<TextAsset>("UI/td_theme");
                if (json != null)
                {
                    try
                    {
                        ArtTable table = JsonUtility.FromJson<ArtTable>(json.text);
                        if (table != null && table.sprites != null)
                        {
                            foreach (ArtRow row in table.sprites)
                            {
                                // Rows without a key are dropped; for a duplicate key the last row
                                // wins.
                                if (row != null && !string.IsNullOrEmpty(row.key)) artRows[row.key] = row;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A parse failure logs a warning with the exception message and leaves the
                        // table empty, so every key falls back to procedural art.
                        Debug.LogWarning("[Ep1Theme] td_theme.json อ่านไม่ได้: " + e.Message);
                    }
                }
            }
            ArtRow r;
            if (!artRows.TryGetValue(key, out r)) return null;
            Texture2D tex = Resources.Load<Texture2D>(r.file);
            if (tex == null) return null;
            // Clamp keeps bilinear sampling at sliced edges from pulling texels from the opposite
            // side.
            tex.wrapMode = TextureWrapMode.Clamp;
            // Any border array that is not exactly four long means no slicing.
            Vector4 border = r.border != null && r.border.Length == 4
                ? new Vector4(r.border[0], r.border[1], r.border[2], r.border[3]) : Vector4.zero;
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                r.ppu > 0f ? r.ppu : 100f, 0, SpriteMeshType.FullRect, border);
            // The td_ prefix marks table art; DiamondArt and GlyphTint test for it.
            s.name = "td_" + key;
            if (r.fit) FitSprites.Add(s);
            return s;
        }

        static Sprite Get(string key, Func<Sprite> build)
        {
            Sprite cached;
            // A stored null is not treated as a hit, so keys with no art retry the table and
            // builder on each access.
            if (Cache.TryGetValue(key, out cached) && cached != null) return cached;
            Sprite s = GlassKeys.Contains(key) ? null : ThemeArt(key);
            // ReferenceEquals tests for a real null rather than going through Unity's overloaded
            // equality.
            if (ReferenceEquals(s, null)) s = build();
            // The result is stored even when it is null.
            Cache[key] = s;
            return s;
        }

        // -------- applying the theme to existing HUD widgets ------------------

        /// <summary>Window frame background: sliced glass frame with a ppu multiplier and alpha.</summary>
        public static void SkinFrame(Image image, float multiplier, float alpha = 1f)
        {
            // The multiplier is floored at 0.01 to keep the slice scale positive. The tint is
            // white with only alpha applied, so the sprite's own colours show.
            if (image == null) return;
            image.sprite = Frame;
            image.type = Image.Type.Sliced;
            image.fillCenter = true;
            image.pixelsPerUnitMultiplier = Mathf.Max(0.01f, multiplier);
            image.color = new Color(1f, 1f, 1f, alpha);
        }

        /// <summary>Title bar: sliced sprite, ppu scaled to bar height.</summary>
        public static void SkinTitle(Image image, float barHeight)
        {
            if (image == null) return;
            image.sprite = Title;
            image.type = Image.Type.Sliced;
            // The title sprite is 160 texels tall at 400 ppu, which is 40 units; a multiplier of
            // 40 / barHeight makes it match the bar, so an 80-unit bar gives 0.5. Heights under 1
            // are treated as 1.
            image.pixelsPerUnitMultiplier = TitleUnits / Mathf.Max(1f, barHeight);
            image.color = Color.white;
        }

        /// <summary>Close button: round tile with a cross.</summary>
        public static void SkinClose(Image image)
        {
            if (image == null) return;
            image.sprite = Close;
            image.type = Image.Type.Simple;
            // Simple with preserved aspect keeps the round tile circular in a non-square rect.
            image.preserveAspect = true;
            image.color = Color.white;
        }

        /// <summary>Action button: role pill + role-ink label.</summary>
        public static void SkinButton(Image image, Kind kind, bool inkLabels = true)
        {
            // Disables any RanBronzeFace on the image before skinning; the internal ApplyButton
            // skips that step.
            StopAuto(image);
            ApplyButton(image, kind, inkLabels);
        }

        internal static void ApplyButton(Image image, Kind kind, bool inkLabels = true)
        {
            if (image == null) return;
            image.sprite = Button(kind);
            image.type = Image.Type.Sliced;
            image.fillCenter = true;
            image.color = Color.white;                    // role colour rides on label ink
            // Fit adds or reuses an Ep1SliceFit on the image and runs it after the sprite is set.
            Fit(image);
            // Label ink follows the role; the third argument is true only for primary buttons.
            if (inkLabels) Ep1Ink.Paint(image.gameObject, Ink(kind), kind == Kind.Primary, false);
        }

        /// <summary>Window tab: pill sprite, light ink when active.</summary>
        public static void SkinTab(Image image, bool on)
        {
            // Same split as SkinButton: the public entry disables RanBronzeFace, while ApplyTab
            // only skins.
            StopAuto(image);
            ApplyTab(image, on);
        }

        internal static void ApplyTab(Image image, bool on)
        {
            if (image == null) return;
            image.sprite = Tab(on);
            image.type = Image.Type.Sliced;
            image.fillCenter = true;
            image.color = Color.white;                    // active/muted ink rides on Ep1Ink
            Fit(image);
            // Tab labels are repainted on every call; the last argument is true here and false for
            // buttons.
            Ep1Ink.Paint(image.gameObject, TabInk(on), on, true);
        }

        public static void MarkTab(GameObject face)
        {
            // A face that already carries Ep1TabMark is left alone, so repeat calls add nothing.
            if (face == null || face.GetComponent<Ep1TabMark>() != null) return;
            face.AddComponent<Ep1TabMark>();
        }

        /// <summary>A copper rule at a top-left position, scaled by `scale`.</summary>
        public static Image TabRuleAt(RectTransform parent, float x, float y, float width, float scale)
        {
            var go = new GameObject("Ep1TabRule", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var t = (RectTransform)go.transform;
            // Pivot and both anchors sit at the top-left, so (x, y) are offsets from the parent's
            // top-left corner. y is negated because anchored positions grow upward; for example x
            // 10, y 4 at scale 2 lands at (20, -8).
            t.pivot = new Vector2(0f, 1f);
            t.anchorMin = t.anchorMax = t.pivot;
            t.anchoredPosition = new Vector2(x * scale, -y * scale);
            // Height is 1.5 units times scale but never under one unit, so scale 0.5 gives 1
            // rather than 0.75.
            t.sizeDelta = new Vector2(width * scale, Mathf.Max(1f, 1.5f * scale));
            var img = go.GetComponent<Image>();
            img.color = Copper;
            // The rule is decorative and does not catch pointer events.
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Inset slot (bag items, equip, skill tree): dark well + edge, or dashed empty well.</summary>
        public static void SkinSlot(Image image, bool empty = false)
        {
            if (image == null) return;
            image.sprite = empty ? SlotEmpty : Slot;
            image.type = Image.Type.Simple;              // dashed well must not stretch
            image.preserveAspect = false;
            image.color = Color.white;
        }

        /// <summary>
        /// Swaps in a shared content-plate sprite and slices it;
        /// pixelsPerUnitMultiplier maps the art onto the consumer's scale.
        /// </summary>
        public static void SkinPlate(Image image, Sprite plate, float scale)
        {
            if (image == null || plate == null) return;
            image.sprite = plate;
            image.type = Image.Type.Sliced;
            // The multiplier is the inverse of scale, with scale floored at 0.01. Scale 2 gives
            // 0.5, which draws the slice borders twice as large.
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
        }

        /// <summary>HUD diamond face; the active sprite marks the focused slot.</summary>
        public static void SkinHud(Image image, bool active)
        {
            if (image == null) return;
            image.sprite = active ? HudDiamondActive : HudDiamond;
            image.type = Image.Type.Simple;
            image.preserveAspect = true;               // gem stays a gem on any slot
        }

        /// <summary>Skewed bar or its trough, tinted (white by default).</summary>
        public static void SkinSkew(Image image, bool track, Color? tint = null)
        {
            if (image == null) return;
            image.sprite = track ? SkewTrack : SkewBar;
            image.type = Image.Type.Sliced;
            image.fillCenter = true;
            // A null tint falls back to white.
            image.color = tint ?? Color.white;
            Fit(image);
        }

        /// <summary>
        /// Skins a diamond face and hangs `art` in a square child: inside the
        /// themed roundel, inside a circular medallion mask, or as a tinted glyph.
        /// Returns the art Image, or null when there is no art.
        /// </summary>
        public static Image DiamondArt(Image face, Sprite art, bool roundel, bool active = false, Color? glyph = null, bool raycastArt = false)
        {
            if (face == null) return null;
            // The face is skinned and reset to white even when there is no art to hang.
            SkinHud(face, active);
            face.color = Color.white;
            if (art == null) return null;

            // The square child fills the face, and an AspectRatioFitter in fit-in-parent mode with
            // ratio 1 shrinks it to the largest centred square. Art placed inside therefore keeps
            // a 1:1 frame on non-square faces.
            var square = new GameObject("Ep1Square", typeof(RectTransform), typeof(AspectRatioFitter));
            square.transform.SetParent(face.rectTransform, false);
            // As the first sibling, the square draws beneath the face's other children.
            square.transform.SetAsFirstSibling();
            var sq = (RectTransform)square.transform;
            sq.anchorMin = Vector2.zero;
            sq.anchorMax = Vector2.one;
            sq.offsetMin = sq.offsetMax = Vector2.zero;
            var fitter = square.GetComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fitter.aspectRatio = 1f;

            // When the diamond sprite itself comes from the art table (td_ name), the icon goes
            // straight into the central 52% of the square with no medallion or mask.
            if (roundel && HudDiamond != null && HudDiamond.name.StartsWith("td_"))
            {
                var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(sq, false);
                var it = (RectTransform)iconGo.transform;
                it.anchorMin = new Vector2(0.24f, 0.24f);
                it.anchorMax = new Vector2(0.76f, 0.76f);
                it.offsetMin = it.offsetMax = Vector2.zero;
                var icon = iconGo.GetComponent<Image>();
                icon.sprite = art;
                icon.preserveAspect = true;
                icon.color = Color.white;
                icon.raycastTarget = raycastArt;
                return icon;
            }

            if (roundel)
            {
                // A Mask using the white Circle sprite clips the children to a disc;
                // showMaskGraphic false hides the disc itself.
                var medallion = new GameObject("Ep1Medallion", typeof(RectTransform), typeof(Image), typeof(Mask));
                medallion.transform.SetParent(sq, false);
                var mt = (RectTransform)medallion.transform;
                // (1 - 0.54) / 2 = 0.23, so the medallion spans 0.23 to 0.77 of the square.
                float inset = (1f - MedallionClip) * 0.5f;
                mt.anchorMin = new Vector2(inset, inset);
                mt.anchorMax = new Vector2(1f - inset, 1f - inset);
                mt.offsetMin = mt.offsetMax = Vector2.zero;
                var maskImage = medallion.GetComponent<Image>();
                maskImage.sprite = Circle;
                maskImage.raycastTarget = false;
                medallion.GetComponent<Mask>().showMaskGraphic = false;

                var artGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
                artGo.transform.SetParent(mt, false);
                var at = (RectTransform)artGo.transform;
                // half = 0.5 / 0.375 ≈ 1.333, so the anchors run from about -0.83 to 1.83. The art
                // is 2.67 times the medallion's width and only its middle 37.5% shows through the
                // mask.
                float half = 0.5f / RoundelInner;
                at.anchorMin = new Vector2(0.5f - half, 0.5f - half);
                at.anchorMax = new Vector2(0.5f + half, 0.5f + half);
                at.offsetMin = at.offsetMax = Vector2.zero;
                var artImage = artGo.GetComponent<Image>();
                artImage.sprite = art;
                artImage.preserveAspect = true;
                artImage.raycastTarget = raycastArt;
                return artImage;
            }

            // Glyph path: a plain icon in the central 44% (0.28 to 0.72), tinted.
            var glyphGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            glyphGo.transform.SetParent(sq, false);
            var gt = (RectTransform)glyphGo.transform;
            gt.anchorMin = new Vector2(0.28f, 0.28f);
            gt.anchorMax = new Vector2(0.72f, 0.72f);
            gt.offsetMin = gt.offsetMax = Vector2.zero;
            var glyphImage = glyphGo.GetComponent<Image>();
            glyphImage.sprite = art;
            glyphImage.preserveAspect = true;
            // An explicit glyph colour wins; otherwise the glyph is light when active and warm
            // when not.
            glyphImage.color = glyph ?? (active ? Light : Warm);
            glyphImage.raycastTarget = raycastArt;
            return glyphImage;
        }

        /// <summary>HUD icon art from td_theme.json ("ico_" + key); null when none exists.</summary>
        public static Sprite HudIcon(string key)
        {
            // The builder returns null, so the result is table art under "ico_" + key, or null.
            // The prefix keeps icon keys apart from sprite keys.
            return Get("ico_" + key, () => null);
        }

        /// <summary>
        /// Tint for glyphs: themed art (td_ sprites) already carries its own
        /// colours; drawn fallbacks keep theirs.
        /// </summary>
        public static Color GlyphTint(Sprite s, Color drawn)
        {
            // ThemeArt names table sprites td_, so they get white and show their own colours;
            // anything else, including null, keeps the drawn tint.
            return (s != null && s.name.StartsWith("td_")) ? Color.white : drawn;
        }

        // -------- slider / toggle ---------------------

        public static Sprite SliderTrack { get { return Get("slider_track", () => null); } }
        public static Sprite SliderFill { get { return Get("slider_fill", () => null); } }
        public static Sprite SliderKnob { get { return Get("slider_knob", () => null); } }

        /// <summary>
        /// True only when all three parts resolve to a sprite.
        /// </summary>
        public static bool HasSliderArt { get { return SliderTrack != null && SliderFill != null && SliderKnob != null; } }

        /// <summary>
        /// Toggle keys are in GlassKeys, so these are the procedural pills and disc.
        /// </summary>
        public static Sprite ToggleOff { get { return Get("toggle_off", () => PillSprite("glass_toggle_off", Hex(0x2A3037), Hex(0x2A3037))); } }
        public static Sprite ToggleOn { get { return Get("toggle_on", () => PillSprite("glass_toggle_on", Hex(0x2A7F69), Hex(0x2A7F69))); } }
        public static Sprite ToggleKnob { get { return Get("toggle_knob", () => DiscSprite("glass_toggle_knob", Hex(0xEEF1F4))); } }

        public static bool HasToggleArt { get { return ToggleOff != null && ToggleOn != null && ToggleKnob != null; } }

        /// <summary>Skins a toggle's track and knob; greyed when not usable. False when no toggle art exists.</summary>
        public static bool SkinToggle(Image track, Image knob, bool on, bool usable = true)
        {
            if (!HasToggleArt) return false;
            // Unusable toggles are dimmed to 55% grey on both track and knob, at full alpha.
            Color tint = usable ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
            if (track != null)
            {
                track.sprite = on ? ToggleOn : ToggleOff;
                track.type = Image.Type.Sliced;
                track.fillCenter = true;
                track.color = tint;
                Fit(track);
            }
            if (knob != null)
            {
                knob.sprite = ToggleKnob;
                knob.type = Image.Type.Simple;
                knob.preserveAspect = true;
                knob.color = tint;
                // Shadow components on the knob are switched off, not removed.
                foreach (Shadow shadow in knob.GetComponents<Shadow>()) shadow.enabled = false;
            }
            return true;
        }

        /// <summary>Skins a slider's track, fill and knob. False when no slider art exists.</summary>
        public static bool SkinSlider(Image track, Image fill, Image knob)
        {
            // Returns false before touching anything unless track, fill and knob art all exist;
            // each Image argument may be null and is then skipped.
            if (!HasSliderArt) return false;
            if (track != null)
            {
                track.sprite = SliderTrack;
                track.type = Image.Type.Sliced;
                track.fillCenter = true;
                track.color = Color.white;
                foreach (Shadow shadow in track.GetComponents<Shadow>()) shadow.enabled = false;
                Fit(track);
            }
            if (fill != null)
            {
                fill.sprite = SliderFill;
                fill.type = Image.Type.Sliced;
                fill.fillCenter = true;
                fill.color = Color.white;
                Fit(fill);
            }
            if (knob != null)
            {
                knob.sprite = SliderKnob;
                knob.type = Image.Type.Simple;
                knob.preserveAspect = true;
                knob.color = Color.white;
                foreach (Shadow shadow in knob.GetComponents<Shadow>()) shadow.enabled = false;
            }
            return true;
        }

        /// <summary>
        /// Compares references with the cached diamond sprites, so only faces skinned through these
        /// properties match.
        /// </summary>
        public static bool IsDiamond(Image face)
        {
            return face != null && (face.sprite == HudDiamond || face.sprite == HudDiamondActive);
        }

        /// <summary>White anti-aliased disc, used as a circular mask.</summary>
        public static Sprite Circle
        {
            get
            {
                // A 128-texel disc of radius 63 centred at 64; coverage falls from full to empty
                // over one texel at the rim.
                return Get("circle", () =>
                {
                    Texture2D tex = NewTex("blade_circle", 128, 128);
                    var px = new Color32[128 * 128];
                    float c = 64f;
                    for (int y = 0; y < 128; y++)
                    {
                        for (int x = 0; x < 128; x++)
                        {
                            // Texel centres are offset by 0.5 so the disc is symmetric about the
                            // texture centre.
                            float dx = x + 0.5f - c;
                            float dy = y + 0.5f - c;
                            px[y * 128 + x] = Shade(Mathf.Sqrt(dx * dx + dy * dy) - (c - 1f), 0f, Color.white, Color.white);
                        }
                    }
                    return Make(tex, px, 100f, Vector4.zero, false);
                });
            }
        }

        /// <summary>A copper rule stretched along the bottom edge of a tab strip.</summary>
        public static Image TabRule(RectTransform strip, float thickness)
        {
            var go = new GameObject("Ep1TabRule", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(strip, false);
            var t = (RectTransform)go.transform;
            // Stretches across the strip's full width along its bottom edge; a thickness under 1
            // becomes 1.
            t.anchorMin = new Vector2(0f, 0f);
            t.anchorMax = new Vector2(1f, 0f);
            t.pivot = new Vector2(0.5f, 0f);
            t.anchoredPosition = Vector2.zero;
            t.sizeDelta = new Vector2(0f, Mathf.Max(1f, thickness));
            var img = go.GetComponent<Image>();
            img.color = Copper;
            img.raycastTarget = false;
            return img;
        }

        static void StopAuto(Image image)
        {
            if (image == null) return;
            // Only disables the component; it stays on the object.
            RanBronzeFace face = image.GetComponent<RanBronzeFace>();
            if (face != null) face.enabled = false;
        }

        static void Fit(Image image)
        {
            // The component is created on first use and reused on later calls.
            Ep1SliceFit fit = image.GetComponent<Ep1SliceFit>();
            if (fit == null) fit = image.gameObject.AddComponent<Ep1SliceFit>();
            fit.Fit();
        }

        /// <summary>Replaces known slot cells of the Interface_Main atlas with the themed slot.</summary>
        public static Sprite AtlasOverride(string atlas, int[] uv)
        {
            // Matches only the Interface_Main atlas and only two exact x, y, width, height
            // rectangles; every other request gets null.
            if (uv == null || uv.Length < 4 || atlas != "Interface_Main") return null;
            int x = uv[0], y = uv[1], w = uv[2], h = uv[3];
            if (x == 0 && y == 121 && w == 35 && h == 35) return Slot;
            if (x == 215 && y == 235 && w == 41 && h == 38) return Slot;
            return null;
        }

        // -------- procedural drawing ------------------

        // Coverage of a pixel at signed distance d (negative = inside).
        static float Cov(float d)
        {
            // Maps signed distance to coverage over a one-texel ramp. d of -0.5 or less is fully
            // inside (1), d = 0 is half (0.5), and d of 0.5 or more is empty (0).
            return Mathf.Clamp01(0.5f - d);
        }

        // Fill + edge band of thickness t for a shape at signed distance d.
        static Color32 Shade(float d, float t, Color fill, Color edge)
        {
            // A texel outside the shape returns transparent black without any blending.
            float cover = Cov(d);
            if (cover <= 0f) return new Color32(0, 0, 0, 0);
            // Inner coverage is measured t texels further in, and cover minus inner is the edge
            // band. With t = 4, a texel at d = -2 is pure edge and one at d = -6 is pure fill; t =
            // 0 means no edge band.
            float inner = t > 0f ? Cov(d + t) : cover;
            float edgeA = edge.a * Mathf.Max(0f, cover - inner);
            float fillA = fill.a * inner;
            float total = edgeA + fillA;
            if (total <= 0.0001f) return new Color32(0, 0, 0, 0);
            // Colour is the alpha-weighted average of edge and fill, so a translucent fill does
            // not darken the edge; alpha is their summed weight clamped to 1.
            float r = (edge.r * edgeA + fill.r * fillA) / total;
            float g = (edge.g * edgeA + fill.g * fillA) / total;
            float b = (edge.b * edgeA + fill.b * fillA) / total;
            return new Color32((byte)Mathf.RoundToInt(r * 255f), (byte)Mathf.RoundToInt(g * 255f),
                (byte)Mathf.RoundToInt(b * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(total) * 255f));
        }

        // Paints c over an opaque-or-partial pixel, keeping its alpha.
        static Color32 Over(Color32 under, Color c, float k)
        {
            // Fully transparent texels stay transparent, so overlays never spread past the shape.
            if (k <= 0f || under.a == 0) return under;
            Color u = under;
            // Blend strength is k times the overlay's own alpha, and the underlying alpha is kept.
            // For example, the 0.05 shine at k = 1 moves the colour 5% toward white.
            Color mixed = Color.Lerp(u, c, Mathf.Clamp01(k) * c.a);
            mixed.a = u.a;
            return mixed;
        }

        // Signed distance to a box with 45-degree corner cuts (per corner).
        static float CutBox(float px, float py, float cx, float cy, float hx, float hy, float kTL, float kTR, float kBR, float kBL)
        {
            float dx = px - cx;
            float dy = py - cy;
            float ax = Mathf.Abs(dx);
            float ay = Mathf.Abs(dy);
            // Picks the cut for the quadrant the point lies in; y grows upward, so dy >= 0 is the
            // top half.
            float cut = dy >= 0f ? (dx < 0f ? kTL : kTR) : (dx >= 0f ? kBR : kBL);
            float d = Mathf.Max(ax - hx, ay - hy);
            // The diagonal term is the distance to the 45-degree line that trims cut texels from
            // the corner, scaled by 1/√2; taking the max intersects it with the box.
            if (cut > 0f) d = Mathf.Max(d, (ax + ay - (hx + hy - cut)) * 0.70710677f);
            return d;
        }

        // Signed distance to a convex polygon (vertices in order).
        static float Convex(float px, float py, Vector2[] v)
        {
            // Treats the polygon as an intersection of half-planes and returns the largest signed
            // distance to any edge line, negative inside. Vertices must run counter-clockwise with
            // y up so that each right-hand normal points outward.
            float d = float.NegativeInfinity;
            for (int i = 0; i < v.Length; i++)
            {
                Vector2 a = v[i];
                Vector2 dir = (v[(i + 1) % v.Length] - a).normalized;
                Vector2 n = new Vector2(dir.y, -dir.x);
                d = Mathf.Max(d, n.x * (px - a.x) + n.y * (py - a.y));
            }
            return d;
        }

        static Texture2D NewTex(string name, int w, int h)
        {
            // RGBA32 without mipmaps; DontSave keeps the runtime texture out of saved scenes.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontSave;
            return tex;
        }

        static Sprite Make(Texture2D tex, Color32[] px, float ppu, Vector4 border, bool fit = false)
        {
            tex.SetPixels32(px);
            // Apply with makeNoLongerReadable set uploads the pixels and frees the CPU copy, so
            // these textures cannot be read back with GetPixels later.
            tex.Apply(false, true);
            // Uses a centre pivot, a full-rect mesh and the given border; the sprite takes the
            // texture's name.
            Sprite s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                ppu, 0, SpriteMeshType.FullRect, border);
            s.name = tex.name;
            if (fit) FitSprites.Add(s);
            return s;
        }

        static Sprite CutBoxSprite(string name, float cutBig, float cutSmall, float border, Color fill, Color edge)
        {
            float big = cutBig * Density;
            float small = cutSmall * Density;
            float edgeW = border * Density;
            // The slice covers the largest cut or edge, plus the edge again and a 3-texel margin;
            // the texture is two slices plus a 2-texel stretch centre. For HudPlate, 20, 4 and 4
            // give slice 27 and a 56-texel texture.
            int slice = Mathf.CeilToInt(Mathf.Max(big, small, edgeW) + edgeW + 3f);
            int size = slice * 2 + 2;
            Texture2D tex = NewTex(name, size, size);
            var px = new Color32[size * size];
            float c = size * 0.5f;
            // The half-extent stops half a texel inside the texture edge, leaving room for the
            // anti-aliased rim.
            float half = size * 0.5f - 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Cuts are passed as big, small, big, small for TL, TR, BR, BL, so opposite
                    // corners match.
                    px[y * size + x] = Shade(CutBox(x + 0.5f, y + 0.5f, c, c, half, half, big, small, big, small), edgeW, fill, edge);
                }
            }
            // All four slice borders equal the computed slice; 400 ppu pairs with the four-texel
            // Density.
            return Make(tex, px, 400f, new Vector4(slice, slice, slice, slice), false);
        }

        // Signed distance to a rounded box.
        static float RoundBox(float px, float py, float cx, float cy, float hx, float hy, float r)
        {
            float qx = Mathf.Abs(px - cx) - (hx - r);
            float qy = Mathf.Abs(py - cy) - (hy - r);
            float ox = Mathf.Max(qx, 0f);
            float oy = Mathf.Max(qy, 0f);
            // Shrinks the box by r, measures distance to it (Euclidean outside, largest axis
            // inside) and subtracts r to round the corners.
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }

        static Sprite RoundBoxSprite(string name, float radius, float border, Color fill, Color edge)
        {
            float r = radius * Density;
            float edgeW = border * Density;
            // Frame: radius 14 and border 1 give r = 56, edge 4, slice 63 and size 128. Plate:
            // radius 9 and no border give slice 39 and size 80.
            int slice = Mathf.CeilToInt(r + edgeW + 3f);
            int size = slice * 2 + 2;
            Texture2D tex = NewTex(name, size, size);
            var px = new Color32[size * size];
            float c = size * 0.5f;
            float half = size * 0.5f - 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    px[y * size + x] = Shade(RoundBox(x + 0.5f, y + 0.5f, c, c, half, half, r), edgeW, fill, edge);
                }
            }
            return Make(tex, px, 400f, new Vector4(slice, slice, slice, slice), false);
        }

        // 96px-high rounded pill with a faint highlight along the top.
        static Sprite PillSprite(string name, Color fill, Color edge)
        {
            // Corner radius is 28% of the 96-texel height, 26.88, which gives slice 31 and width
            // 64.
            float r = 96f * 0.28f;
            int slice = Mathf.CeilToInt(r + 4f);
            int w = slice * 2 + 2;
            Texture2D tex = NewTex(name, w, 96);
            var px = new Color32[w * 96];
            float cx = w * 0.5f;
            float cy = 48f;
            // The half-extents leave 1.5 texels free on every side for the anti-aliased edge.
            float hx = w * 0.5f - 1.5f;
            float hy = 46.5f;
            Color shine = new Color(1f, 1f, 1f, 0.05f);
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float d = RoundBox(x + 0.5f, y + 0.5f, cx, cy, hx, hy, r);
                    Color32 c = Shade(d, 0f, fill, edge);
                    // The shine covers texels at least 2 inside the outline in rows 92 to 95, the
                    // top of the texture since y grows upward.
                    if (d < -2f && 94.5f - (y + 0.5f) < 3f) c = Over(c, shine, 1f);
                    px[y * w + x] = c;
                }
            }
            int mid = 47;
            // Border order is left, bottom, right, top: 31, 47, 31, 47 leaves a 2-texel centre in
            // each direction to stretch, and fit registers the sprite for the slice fitter.
            return Make(tex, px, 100f, new Vector4(slice, mid, slice, 96 - mid - 2), true);
        }

        static Sprite DiscSprite(string name, Color fill)
        {
            Texture2D tex = NewTex(name, 96, 96);
            var px = new Color32[96 * 96];
            float c = 48f;
            // Radius 46 in a 96-texel texture leaves a 2-texel margin for anti-aliasing; the fill
            // doubles as the edge, so there is no rim.
            float r = 46f;
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    float dx = x + 0.5f - c;
                    float dy = y + 0.5f - c;
                    px[y * 96 + x] = Shade(Mathf.Sqrt(dx * dx + dy * dy) - r, 0f, fill, fill);
                }
            }
            return Make(tex, px, 100f, Vector4.zero, false);
        }

        // Transparent sliced title strip.
        static Sprite BuildGlassTitle()
        {
            // Height is 40 units times Density, 160 texels. The pixel array is never written, so
            // every texel is transparent and only the slice layout matters.
            int h = Mathf.RoundToInt(TitleUnits * Density);
            int w = 16;
            Texture2D tex = NewTex("glass_title", w, h);
            var px = new Color32[w * h];
            return Make(tex, px, 400f, new Vector4(7f, 7f, 7f, 7f), false);
        }

        // Dark round tile with a light cross.
        static Sprite BuildGlassClose()
        {
            Texture2D tex = NewTex("glass_close", 128, 128);
            var px = new Color32[128 * 128];
            float c = 64f;
            // Tile radius 46.08 in a 128-texel texture makes the tile about 92 texels across.
            float r = 46.08f;
            float armLength = 16.64f;
            float armWidth = 3.2f;
            Color tile = Hex(0x22272E);
            Color cross = Hex(0xB8C0C8);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = x + 0.5f - c;
                    float dy = y + 0.5f - c;
                    Color32 col = Shade(Mathf.Sqrt(dx * dx + dy * dy) - r, 0f, tile, tile);
                    // across is the distance from a diagonal and along the distance along it. bar1
                    // and bar2 are rectangles 6.4 wide and 33.28 long on the two diagonals, so
                    // their union draws an X.
                    float across1 = Mathf.Abs(dx - dy) * 0.70710677f;
                    float across2 = Mathf.Abs(dx + dy) * 0.70710677f;
                    float along1 = Mathf.Abs(dx + dy) * 0.70710677f;
                    float along2 = Mathf.Abs(dx - dy) * 0.70710677f;
                    float bar1 = Mathf.Max(across1 - armWidth, along1 - armLength);
                    float bar2 = Mathf.Max(across2 - armWidth, along2 - armLength);
                    // The min of the two bar distances is their union; Over blends the cross onto
                    // the tile and skips the transparent corners.
                    col = Over(col, cross, Cov(Mathf.Min(bar1, bar2)));
                    px[y * 128 + x] = col;
                }
            }
            return Make(tex, px, 100f, Vector4.zero, false);
        }

        static Sprite GlassSlotSprite(string name, bool dashed)
        {
            int size = 140;
            Texture2D tex = NewTex(name, size, size);
            var px = new Color32[size * size];
            float c = size * 0.5f;
            // Edge 4 and radius 24 in a 140-texel texture; it has no slice border, which is why
            // SkinSlot draws it as Simple.
            float edgeW = 4f;
            float r = 24f;
            float half = c - 0.5f;
            float dash = 16f;
            float gap = 12f;
            Color fill = Hex(0x1A1E24);
            Color edge = Hex(0x2F353D);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = x + 0.5f;
                    float fy = y + 0.5f;
                    float d = RoundBox(fx, fy, c, c, half, half, r);
                    if (!dashed)
                    {
                        px[y * size + x] = Shade(d, edgeW, fill, edge);
                    }
                    else
                    {
                        // along is the position along the nearest side: y on the left and right
                        // edges, x on the top and bottom. It is shifted by half a dash so a dash
                        // centres on each side's midpoint, then wrapped into a 28-texel period. At
                        // a side's middle along is 8, inside the 16-texel dash; 20 falls in the
                        // gap.
                        float along = Mathf.Repeat((Mathf.Abs(fx - c) > Mathf.Abs(fy - c) ? fy : fx) - c + dash * 0.5f, dash + gap);
                        // The product of two one-texel ramps gives an anti-aliased dash from along
                        // 0 to 16.
                        float on = Mathf.Clamp01(dash - along + 0.5f) * Mathf.Clamp01(along + 0.5f);
                        // Gaps fade the edge alpha to zero instead of switching colour, and the
                        // fill is drawn at 90% alpha.
                        Color dashColor = Color.Lerp(new Color(EmptyDash.r, EmptyDash.g, EmptyDash.b, 0f), EmptyDash, on);
                        px[y * size + x] = Shade(d, edgeW, new Color(fill.r, fill.g, fill.b, 0.9f), dashColor);
                    }
                }
            }
            return Make(tex, px, 400f, Vector4.zero, false);
        }

        // Parallelogram slanted by Skew, sliced horizontally.
        static Sprite SkewSprite(string name, Color fill, Color edge, float t, bool openBottom)
        {
            // Slant is the horizontal shift over the full 96-texel height: round(0.364 × 96) = 35,
            // which gives slice 39 and width 80.
            int slant = Mathf.RoundToInt(Skew * 96f);
            int slice = slant + 4;
            int w = slice * 2 + 2;
            Texture2D tex = NewTex(name, w, 96);
            var px = new Color32[w * 96];
            // openBottom moves the bottom edge below the texture, so that edge gets no outline.
            float bottom = openBottom ? -4f : 1.5f;
            float top = 94.5f;
            float k = slant / 96f;
            // Both edges move right by k per texel of height, giving a parallelogram that leans
            // right as it rises. At the top the left edge is near 36 and the right edge near 78.
            float XL(float y) { return 1.5f + k * y; }
            float XR(float y) { return w - 1.5f - slant + k * y; }
            Vector2[] poly =
            {
                new Vector2(XL(bottom), bottom), new Vector2(XR(bottom), bottom),
                new Vector2(XR(top), top), new Vector2(XL(top), top)
            };
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    px[y * w + x] = Shade(Convex(x + 0.5f, y + 0.5f, poly), t, fill, edge);
                }
            }
            int mid = 47;
            // Uses the same 47-texel top and bottom slices as the pill, with the slanted ends
            // inside the 39-texel side slices, so only the straight middle stretches.
            return Make(tex, px, 100f, new Vector4(slice, mid, slice, 96 - mid - 2), true);
        }

        static Sprite DiamondSprite(string name, Color fill, Color edge, float fillAlpha, bool maskOnly = false, bool innerLine = false)
        {
            Texture2D tex = NewTex(name, 256, 256);
            var px = new Color32[256 * 256];
            float c = 128f;
            // Vertices sit at the midpoint of each side, 3 texels in from the edge.
            float r = c - 3f;
            Vector2[] poly =
            {
                new Vector2(c, c - r), new Vector2(c + r, c), new Vector2(c, c + r), new Vector2(c - r, c)
            };
            // fillAlpha scales only the body; the outline keeps the edge colour's own alpha.
            Color body = new Color(fill.r, fill.g, fill.b, fill.a * fillAlpha);
            Color line = new Color(edge.r, edge.g, edge.b, 0.65f);
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float d = Convex(x + 0.5f, y + 0.5f, poly);
                    if (maskOnly)
                    {
                        // The mask is shrunk by 7 texels, the width of the face's edge band, so it
                        // covers only the body.
                        px[y * 256 + x] = Shade(d + 7f, 0f, Color.white, Color.white);
                    }
                    else
                    {
                        Color32 col = Shade(d, 7f, body, edge);
                        // The inner line is a 3-texel band centred 21.5 texels inside the outline,
                        // at 65% alpha.
                        if (innerLine) col = Over(col, line, Cov(Mathf.Abs(d + 21.5f) - 1.5f));
                        px[y * 256 + x] = col;
                    }
                }
            }
            return Make(tex, px, 100f, Vector4.zero, false);
        }

        /// <summary>Renders all theme sprites into one contact sheet texture (5 per row).</summary>
        public static Texture2D DebugSheet()
        {
            Sprite[] sprites =
            {
                Frame, Title, Close, Button(Kind.Primary), Button(Kind.Secondary), Button(Kind.Danger),
                Tab(true), Tab(false), Slot, SlotEmpty, HudDiamond, HudDiamondActive, Plate, Stone, Well,
                RowPlate, RowHotPlate, SkewTrack, SkewBar, DiamondMask
            };
            // Ceiling division: 20 sprites give 4 rows, so the target is 1400 by 1120.
            int rows = (sprites.Length + 5 - 1) / 5;
            RenderTexture rt = RenderTexture.GetTemporary(1400, 280 * rows, 0, RenderTextureFormat.ARGB32);
            // The active render texture is saved here and restored after reading back.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(true, true, Deep);
            GL.PushMatrix();
            // A pixel matrix with top at 0 makes y grow downward when placing cells.
            GL.LoadPixelMatrix(0f, rt.width, rt.height, 0f);
            for (int i = 0; i < sprites.Length; i++)
            {
                Sprite s = sprites[i];
                if (s == null) continue;
                // Each cell is 280 square; sprites are shrunk to fit 260 but never enlarged, then
                // centred.
                float k = Mathf.Min(1f, 260f / Mathf.Max(s.rect.width, s.rect.height));
                float w = s.rect.width * k;
                float h = s.rect.height * k;
                float x = i % 5 * 280 + (280f - w) * 0.5f;
                float y = i / 5 * 280 + (280f - h) * 0.5f;
                // Draws the sprite's whole backing texture, not just its rect.
                Graphics.DrawTexture(new Rect(x, y, w, h), s.texture);
            }
            GL.PopMatrix();
            var sheet = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            // ReadPixels copies from the active render texture, so it must run before the previous
            // one is restored.
            sheet.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
            sheet.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            return sheet;
        }
    }
}
