// FILE PURPOSE: Shared construction widgets for the Jade-styled Bot HUD — skinned plates, flat fill plates,
// labels, section headers, hairline rules, and a text press-row — so the form page and the skill page read as one
// designed surface rather than two unrelated uGUI sheets.

using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Construction widgets for the Bot HUD, drawn in the same Jade language as the HUD tab strip.
    ///
    /// There is no vendored uGUI skin in this tree, so the Jade surfaces are built the way <see cref="RanHudTab2View"/>
    /// builds its tab strip: a 9-slice sprite where the artwork wants corners held out of the animation, a flat
    /// colour where it does not, and <see cref="RanHudButton"/> for the press wiring.
    /// </summary>
    public static class RanBotWidgets
    {
        /// <summary>
        /// The remaps compare colours against these values. Making two of them equal merges their
        /// copper mapping.
        /// </summary>
        public static readonly Color Ground = RanBotJade.Surface;
        public static readonly Color Row = RanBotJade.RowFace;
        public static readonly Color RowHot = RanBotJade.TabActiveBg;
        public static readonly Color Accent = RanBotJade.Primary;
        public static readonly Color Live = RanBotJade.ToggleOn;
        public static readonly Color Ink = RanBotJade.Ink;
        public static readonly Color InkSoft = RanBotJade.InkSoft;
        public static readonly Color Rule = new Color(0.114f, 0.62f, 0.459f, 0.35f);
        public static readonly Color Panel = new Color(0.08f, 0.07f, 0.06f, 1f);
        public static readonly Color InkDead = new Color(0.46f, 0.43f, 0.39f);
        public static readonly Color InkRefuse = new Color(0.86f, 0.34f, 0.34f);

        private static readonly Color JadeEdge = RanBotJade.Border;
        private static readonly Color ToggleOnBg = RanBotJade.ToggleOn;
        private static readonly Color ToggleOffBg = RanBotJade.ToggleOff;
        private static readonly Color ToggleDisabledBg = new Color(0.80f, 0.80f, 0.78f, 0.7f);
        private static readonly Color KnobFace = Color.white;
        private static readonly Color TrackFace = new Color(0.84f, 0.87f, 0.85f, 1f);

        // ----- COPPER THEME STATE ---------------------------------------------------------------
        // Every static Color above is a read-only Jade shade initialised from RanBotJade. Rather than
        // recolouring these (which would fork the tint equality checks and every call site), each build method
        // checks Copper(parent) and maps its colour at render time onto the Ep1Theme palette.

        /// <summary>Whether <paramref name="at"/> is drawn in the copper chrome: true unless an ancestor carries the
        /// <see cref="RanNoBronze"/> opt-out marker, and also when there is no transform at all.</summary>
        public static bool Copper(Transform at)
        {
            // A null transform counts as copper. The opt-out search passes true, so a RanNoBronze
            // marker on an inactive ancestor still takes effect.
            return at == null || at.GetComponentInParent<RanNoBronze>(true) == null;
        }

        /// <summary>A window/toggle fill colour remapped onto the copper palette.</summary>
        private static Color CopperFill(Color c)
        {
            // Matching is by colour value and the first test that matches wins. Live, ToggleOnBg
            // and RanBotJade.ToggleOn are one value, and Accent is RanBotJade.Primary, so none of
            // them can be given a distinct copper shade. An unmatched colour passes through
            // unchanged.
            if (c == ToggleOnBg || c == Accent || c == RanBotJade.Primary || c == RanBotJade.Border) return Ep1Theme.Copper;
            if (c == ToggleOffBg) return Ep1Theme.EmptyDash;
            if (c == ToggleDisabledBg || c == RanBotJade.Secondary) return Ep1Theme.Raised;
            if (c == KnobFace) return Ep1Theme.Light;
            if (c == TrackFace) return Ep1Theme.Deep;
            // The rule keeps its hairline see-through look, but at 0.45 alpha in copper instead of
            // 0.35.
            if (c == Rule) return new Color(Ep1Theme.Copper.r, Ep1Theme.Copper.g, Ep1Theme.Copper.b, 0.45f);
            if (c == RanBotJade.Danger) return Ep1Theme.Danger;
            return c;
        }

        /// <summary>A text colour remapped onto the copper panels: cream ink on dark, gold accent.</summary>
        private static Color CopperInk(Color c)
        {
            if (c == Ink || c == RanBotJade.TabActiveInk) return Ep1Theme.Light;
            if (c == InkSoft || c == RanBotJade.TabIdleInk) return Ep1Theme.Muted;
            // Live shares the ToggleOn value, so any text drawn in the switch colour turns gold
            // here.
            if (c == Accent || c == Live) return Ep1Theme.Gold;
            if (c == InkDead) return new Color(0.49f, 0.46f, 0.42f);
            return c;
        }

        /// <summary>Skins a plate for the copper chrome: the ground stays see-through, panels and rows take their
        /// own plate art, and any other colour becomes a solid plate in its remapped tint.</summary>
        private static void CopperPlate(Image image, Color colour, float scale, bool solidSurface = false)
        {
            // The ground drops its sprite and goes fully transparent, so the copper window behind
            // shows through, unless the caller asks for a solid surface.
            if (colour == Ground && !solidSurface)
            {
                image.sprite = null;
                image.color = new Color(0f, 0f, 0f, 0f);
                return;
            }
            UnityEngine.Sprite art = colour == Panel ? Ep1Theme.Well
                : colour == Row ? Ep1Theme.RowPlate
                : colour == RowHot ? Ep1Theme.RowHotPlate
                : Ep1Theme.Solid;
            Ep1Theme.SkinPlate(image, art, scale);
            // Plate art carries its own colours, so only the generic Solid plate is tinted; the
            // others are drawn at white.
            image.color = art == Ep1Theme.Solid ? CopperFill(colour) : Color.white;
        }

        /// <summary>
        /// Constructs a rounded 9-slice plate and returns its <see cref="Image"/>. A panel gets the Jade card face
        /// with an edge outline; the ground, row and Jade tints are drawn as given and any other colour is lifted
        /// to stay readable. Under the copper chrome the plate is skinned by <see cref="CopperPlate"/> instead.
        /// </summary>
        public static Image Plate(RectTransform parent, string name, Vector4 win, float scale, Color colour,
            bool raycast = false, bool withShadow = false, bool solidSurface = false)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
            rt.sizeDelta = new Vector2(win.z * scale, win.w * scale);

            Image img = go.GetComponent<Image>();
            img.raycastTarget = raycast;
            if (withShadow)
            {
                Shadow drop = go.AddComponent<Shadow>();
                drop.effectColor = new Color(0f, 0f, 0f, 0.35f);
                drop.effectDistance = new Vector2(0f, -2f);
            }
            if (Copper(parent))
            {
                CopperPlate(img, colour, scale, solidSurface);
                return img;
            }

            img.sprite = RanBotJade.Rounded;
            img.type = Image.Type.Sliced;
            // A larger multiplier draws the slice borders smaller. At scale 1 this gives 2, and at
            // scale 2 it gives 1, so the corners keep a constant size on screen. The 0.01 floor
            // stops a zero scale from dividing by zero; at that floor the multiplier is 200.
            img.pixelsPerUnitMultiplier = 2f / Mathf.Max(0.01f, scale);
            if (colour == Panel)
            {
                img.color = RanBotJade.Card;
                Outline edge = go.AddComponent<Outline>();
                edge.effectColor = JadeEdge;
                edge.effectDistance = new Vector2(1f, -1f);
                return img;
            }
            // Only colours that are not ground, row or Jade tints go through Lighten. A dark
            // custom shade is therefore drawn pale, not as passed. Panel differs from the unusable
            // skill row face only in alpha, so that face takes this path.
            img.color = colour == Ground || colour == Row || colour == RowHot || IsJade(colour) ? colour : Lighten(colour);
            return img;
        }

        /// <summary>Whether <paramref name="c"/> is one of the shared Jade tint constants, which the copper chrome
        /// reads as structure rather than decoration.</summary>
        private static bool IsJade(Color c)
        {
            // ToggleDisabledBg is not a RanBotJade constant but counts as one, so the disabled
            // switch is drawn in its exact shade.
            return c == RanBotJade.Primary || c == RanBotJade.ToggleOn || c == RanBotJade.ToggleOff
                || c == RanBotJade.Danger || c == RanBotJade.Secondary || c == RanBotJade.HeaderBg || c == RanBotJade.Border
                || c == ToggleDisabledBg;
        }

        /// <summary>
        /// Returns <paramref name="c"/> unchanged when it is already bright enough (value 0.6 or more); a darker
        /// colour is lifted to a light, softened tone of the same hue, keeping its alpha.
        /// </summary>
        public static Color Lighten(Color c)
        {
            Color.RGBToHSV(c, out float hue, out float sat, out float val);
            if (val >= 0.6f) return c;
            // Saturation is capped at 0.6 and then scaled by 0.35, so the result is at most 0.21
            // saturated at value 0.95. For example, (0.08, 0.07, 0.06) has saturation 0.25 and
            // becomes a near-white warm tone with saturation 0.0875.
            Color o = Color.HSVToRGB(hue, Mathf.Min(sat, 0.6f) * 0.35f, 0.95f);
            o.a = c.a;
            return o;
        }

        /// <summary>Paints <paramref name="image"/> in the shared ornate bronze art (<see cref="RanHudSkin"/>), falling back to the Jade 9-slice.</summary>
        public static bool Bronze(Image image, bool on, float heightPx)
        {
            // Keep the BronzeTab's source border about 7 px on screen at the fitted scale without blowing the
            // steep edge bevel out past the clamped share of the height.
            float sliceFrac = 7.04f / Mathf.Clamp(heightPx * 0.22f, 5f, 16f);
            return RanHudSkin.SkinButton(image, on, sliceFrac);
        }

        /// <summary>
        /// Constructs a plain, non-sliced fill plate and returns its <see cref="Image"/>. Used for content blocks
        /// the Jade window still wants to read as Jade — the colour bars, the cost chips, the mana pool — where a
        /// skinned rounded corner would fight the geometry. Transparent by default so the caller picks the colour.
        /// </summary>
        public static Image Flat(RectTransform parent, string name, Vector4 win, float scale, Color colour,
            bool raycast = false)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
            rt.sizeDelta = new Vector2(win.z * scale, win.w * scale);

            Image img = go.GetComponent<Image>();
            img.color = Copper(parent) ? CopperFill(colour) : colour;
            img.raycastTarget = raycast;
            return img;
        }

        /// <summary>
        /// Adds a Jade-toned <see cref="Text"/> label and returns it, so callers may retune weight or overflow.
        /// The colour argument names the Jade shade the component would have used elsewhere; under
        /// <see cref="RanBotJade"/> it is what makes Tab 2 read as the same family as the tab strip above it.
        /// </summary>
        public static Text Label(RectTransform parent, Font font, string name, Vector4 win, float scale, string content,
            int pixels, TextAnchor align = TextAnchor.MiddleLeft, Color? colour = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
            rt.sizeDelta = new Vector2(win.z * scale, win.w * scale);

            Text t = go.GetComponent<Text>();
            t.font = font;
            t.text = content;
            t.alignment = align;
            bool copper = Copper(parent);
            // An explicit colour bypasses RanUiTheme.TextColor; only the default ink goes through
            // it.
            if (colour.HasValue) t.color = copper ? CopperInk(colour.Value) : colour.Value;
            else t.color = RanUiTheme.TextColor(copper ? Ep1Theme.Light : Ink);
            t.raycastTarget = false;
            // The size is floored at 8 px before theming. For example, 11 px at scale 0.6 rounds
            // to 7 and is raised to 8.
            t.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(pixels * scale)));
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>Bold Jade section caption with a thin rule beneath.</summary>
        public static void Section(RectTransform parent, Font font, Vector4 win, float scale, string title)
        {
            // The 3×11 accent tag is centred vertically in the caption. For a 16 px caption it
            // sits 2.5 px down.
            Flat(parent, "Tag " + title, new Vector4(win.x, win.y + (win.w - 11f) * 0.5f, 3f, 11f), scale, Accent);
            Label(parent, font, "Section " + title, new Vector4(win.x + 8f, win.y, win.z - 8f, win.w), scale, title,
                11, TextAnchor.MiddleLeft, Accent).fontStyle = FontStyle.Bold;
            // The rule sits 1 px below the caption box, outside win, so the caller must leave room
            // for it.
            Flat(parent, "Rule " + title, new Vector4(win.x, win.y + win.w + 1f, win.z, 1f), scale, Rule);
        }

        /// <summary>
        /// A press-row with an on/off switch. Returns the bar height in virtual px so callers can flow the column.
        /// <paramref name="fitText"/> grows the bar's saved height around its hint's real rendered height so a
        /// long parenthetical sits on the static panel instead of writing past its edge.
        /// </summary>
        public static float Check(RectTransform parent, Font font, Vector4 win, float scale, string title,
            System.Func<bool> get, System.Action<bool> set, string hint = null, bool enabled = true,
            bool fitText = false, bool solidInk = false, bool smallLabel = false)
        {
            UnityEngine.UI.Image bar = Plate(parent, "Check " + title, win, scale, Row, raycast: true);

            // A parenthetical is worth the bar's height, so the bar grows around it rather than writing across the
            // panel edge. The text is put on the same grid it will be drawn on and asked what it needs, so the
            // height is exact rather than a guessed line count.
            float textWidth = win.z - 40f - 20f;
            // An empty or null hint never triggers fitting, even with fitText set.
            if (fitText && !string.IsNullOrEmpty(hint))
            {
                Text probe = Label(bar.rectTransform, font, "HintProbe", new Vector4(10f, 17f, textWidth, 11f), scale,
                    hint, 9, TextAnchor.UpperLeft, InkSoft);
                probe.horizontalOverflow = HorizontalWrapMode.Wrap;
                // The probe has the same position, width, size and wrap as the real hint, so its
                // preferred height matches what will be drawn. Dividing by scale turns it back
                // into virtual px.
                float needed = probe.preferredHeight / Mathf.Max(0.01f, scale);
                // The page rebuilds this subtree every ~300 ms while the tab stays open, so the probe must
                // not outlive the call — a leaked one is what kept "New-item" and piled its soft lines
                // under the Shop toggle.
                Object.Destroy(probe.gameObject);
                // Destroy only takes effect at the end of the frame, so the probe is detached at
                // once as well; otherwise it would still sit under the bar, drawn and counted, for
                // the rest of this frame.
                probe.transform.SetParent(null, false);
                // Hint top (17) plus the text, at least one 11 px line, plus a 4 px foot. For
                // example, needed 24 gives 45. The bar only ever grows; a taller saved win.w is
                // kept.
                float fitted = 17f + Mathf.Max(11f, needed) + 4f;
                if (fitted > win.w)
                {
                    // Writing win.w back also re-centres the switch below and changes the height
                    // returned to the caller.
                    win.w = fitted;
                    bar.rectTransform.sizeDelta = new Vector2(win.z * scale, win.w * scale);
                }
            }

            // The switch grows when the atlas supplies a real rocker, so the vertical inset shrinks to keep the
            // whole press-row height unchanged for the page's layout math.
            bool copper = Copper(parent);
            Color onBg = copper ? CopperFill(ToggleOnBg) : ToggleOnBg;
            Color offBg = copper ? CopperFill(ToggleOffBg) : ToggleOffBg;
            Color deadBg = copper ? CopperFill(ToggleDisabledBg) : ToggleDisabledBg;
            // Greyscale the plate itself ("disabled on a darker background") rather than washing it with a tint —
            // under a rounded plate that reads as a recessed, inert groove, and the white knob + its shadow keep
            // the states distinguishable side by side. The OFF plate is the neutral warm "disabled" tone, NOT
            // dark/ink: an ink-dark OFF plate read as a second row of selected (dark) toggles down the column
            // (Pay Zuly when off, Lock Buffs). The label below carries the on/off read.
            const float switchW = 40f;
            // textWidth keeps the 40 px switch clear, with 20 px to spare for the left inset and
            // the gap.
            const float switchH = 22f;
            float switchX = win.z - switchW - 8f;
            // The switch sits 8 px from the right edge and is centred vertically in the bar's
            // current height.
            float switchY = (win.w - switchH) * 0.5f;
            Image toggleBg = Plate(bar.rectTransform, "ToggleBg",
                new Vector4(switchX, switchY, switchW, switchH), scale,
                enabled ? (get() ? ToggleOnBg : ToggleOffBg) : ToggleDisabledBg);

            // Under the copper chrome the plate takes the remapped switch colours.
            if (copper) toggleBg.color = enabled ? (get() ? onBg : offBg) : deadBg;

            const float knobSize = 18f;
            float knobY = (switchH - knobSize) * 0.5f;
            float knobXOn = switchW - knobSize - 2f;
            float knobXOff = 2f;
            Image knob = Plate(toggleBg.rectTransform, "Knob",
                new Vector4(get() ? knobXOn : knobXOff, knobY, knobSize, knobSize),
                scale, KnobFace);

            Shadow knobShadow = knob.gameObject.AddComponent<Shadow>();
            knobShadow.effectColor = new Color(0f, 0f, 0f, 0.18f);
            knobShadow.effectDistance = new Vector2(0f, -1f);

            // With a hint the title rides a little higher so the Wrap hint can share the bar's height below it.
            if (!string.IsNullOrEmpty(hint))
            {
                Label(bar.rectTransform, font, "Title", new Vector4(10f, 3f, textWidth, 14f), scale, title, smallLabel ? 10 : 11,
                    TextAnchor.MiddleLeft, enabled || solidInk ? Ink : InkSoft).fontStyle = FontStyle.Bold;
                Text hintText = Label(bar.rectTransform, font, "Hint", new Vector4(10f, 17f, textWidth,
                    fitText ? win.w - 21f : 11f), scale, hint, 9, fitText ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft,
                    InkSoft);
                if (fitText) hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
            else
            {
                Label(bar.rectTransform, font, "Title", new Vector4(10f, 0f, textWidth, win.w), scale, title, smallLabel ? 10 : 11,
                    TextAnchor.MiddleLeft, enabled || solidInk ? Ink : InkSoft).fontStyle = FontStyle.Bold;
            }

            // When the theme ships toggle art, the knob is resized to that art and its travel reset to match.
            bool themed = Ep1Theme.HasToggleArt;
            if (themed)
            {
                const float artSize = 24f;
                // The 24 px art is taller than the 22 px track, so knobY is -1. The knob overhangs
                // the track by 2 px at each end of its travel: off at -2, on at 40 - 24 + 2 = 18.
                knobY = (switchH - artSize) * 0.5f;
                knobXOn = switchW - artSize + 2f;
                knobXOff = -2f;
                // Only the size changes here; Redraw sets the position from the updated travel
                // values.
                knob.rectTransform.sizeDelta = new Vector2(artSize, artSize) * scale;
            }

            void Redraw()
            {
                bool v = get();
                // When SkinToggle reports false, or there is no toggle art, the switch falls back
                // to a flat colour fill.
                if (!themed || !Ep1Theme.SkinToggle(toggleBg, knob, v, enabled))
                {
                    toggleBg.color = enabled ? (v ? onBg : offBg) : deadBg;
                }
                knob.rectTransform.anchoredPosition =
                    new Vector2(v ? knobXOn : knobXOff, -knobY) * scale;
            }
            Redraw();

            // A disabled row gets no press wiring, although its bar stays a raycast target.
            if (!enabled) return win.w;

            RanHudButton bridge = bar.gameObject.AddComponent<RanHudButton>();
            // Title must not be null here. Rows with the same title get the same Id.
            bridge.Id = "check_" + title.ToLowerInvariant();
            bridge.Init(bar, null, null);
            // After set, the switch redraws from get() rather than from the assumed flipped value,
            // so a setter that refuses the change leaves the switch showing the real state.
            bridge.Pressed += () => { set(!get()); Redraw(); };
            return win.w;
        }

        /// <summary>A press-row showing a title, its current value and a chevron; pressing it runs <paramref name="onPress"/>.</summary>
        public static void Opens(RectTransform parent, Font font, Vector4 win, float scale, string title, string value,
            System.Action onPress)
        {
            UnityEngine.UI.Image bar = Plate(parent, "Opens " + title, win, scale, Row, raycast: true);
            Label(bar.rectTransform, font, "Title", new Vector4(10f, 0f, win.z * 0.45f, win.w), scale, title, 11,
                TextAnchor.MiddleLeft, Ink).fontStyle = FontStyle.Bold;
            // The value starts at 45% of the width and ends 24 px short of the right edge to leave
            // room for the chevron. A null value shows as empty.
            Label(bar.rectTransform, font, "Value", new Vector4(win.z * 0.45f, 0f, win.z * 0.55f - 24f, win.w), scale,
                value ?? string.Empty, 10, TextAnchor.MiddleRight, Accent).fontStyle = FontStyle.Bold;
            Label(bar.rectTransform, font, "Chevron", new Vector4(win.z - 18f, 0f, 14f, win.w), scale, "›", 14,
                TextAnchor.MiddleCenter, Accent).fontStyle = FontStyle.Bold;

            RanHudButton bridge = bar.gameObject.AddComponent<RanHudButton>();
            bridge.Id = "opens_" + title.ToLowerInvariant();
            bridge.Init(bar, null, null);
            bridge.Pressed += () => onPress?.Invoke();
        }

        /// <summary>
        /// A titled slider row with a live readout formatted by <paramref name="format"/>. Uses the theme's slider
        /// art when it is present, otherwise a Jade track, fill and outlined knob.
        /// </summary>
        public static Slider Range(RectTransform parent, Font font, Vector4 win, float scale, string title,
            float min, float max, float value, System.Action<float> onChange, System.Func<float, string> format)
        {
            UnityEngine.UI.Image bar = Plate(parent, "Range " + title, win, scale, Row);
            Label(bar.rectTransform, font, "Title", new Vector4(10f, 3f, win.z * 0.5f, 14f), scale, title, 11,
                TextAnchor.MiddleLeft, Ink).fontStyle = FontStyle.Bold;
            Text readout = Label(bar.rectTransform, font, "Value", new Vector4(win.z * 0.5f, 3f, win.z * 0.5f - 10f, 14f),
                scale, format(value), 11, TextAnchor.MiddleRight, Accent);
            readout.fontStyle = FontStyle.Bold;

            const float trackY = 22f;
            const float trackH = 5f;
            Image track = Plate(bar.rectTransform, "Track", new Vector4(10f, trackY, win.z - 20f, trackH), scale,
                TrackFace, raycast: true);
            Image fill = Plate(track.rectTransform, "Fill", new Vector4(0f, 0f, win.z - 20f, trackH), scale, Accent);
            RectTransform fillRt = fill.rectTransform;
            fillRt.anchorMin = new Vector2(0f, 0f);
            fillRt.anchorMax = new Vector2(1f, 1f);
            fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;
            // The 19 px handle at -7 is centred on the 5 px track: (5 - 19) / 2 = -7.
            Image handle = Plate(track.rectTransform, "Handle", new Vector4(0f, -7f, 19f, 19f), scale, KnobFace);
            Outline handleEdge = handle.gameObject.AddComponent<Outline>();
            handleEdge.effectColor = Copper(parent) ? Ep1Theme.Copper : JadeEdge;
            handleEdge.effectDistance = new Vector2(1f, -1f);

            if (Ep1Theme.HasSliderArt)
            {
                // The art track is taller, so it is centred on the Jade track line and the fill is inset to the
                // art's groove.
                const float artH = 12f;
                // The taller art is centred on the same line: 22 - (12 - 5) / 2 = 18.5 virtual px
                // down.
                track.rectTransform.anchoredPosition = new Vector2(10f, -(trackY - (artH - trackH) * 0.5f)) * scale;
                track.rectTransform.sizeDelta = new Vector2(win.z - 20f, artH) * scale;

                GameObject area = new GameObject("Fill Area", typeof(RectTransform));
                area.transform.SetParent(track.rectTransform, false);
                RectTransform areaRt = (RectTransform)area.transform;
                areaRt.anchorMin = Vector2.zero;
                areaRt.anchorMax = Vector2.one;
                // The groove inset is 12 × 0.72 = 8.64 px on each side and 12 × 0.3 = 3.6 px top
                // and bottom, in virtual px times scale.
                float inset = artH * 0.72f * scale;
                areaRt.offsetMin = new Vector2(inset, artH * 0.3f * scale);
                areaRt.offsetMax = new Vector2(-inset, -artH * 0.3f * scale);
                fillRt.SetParent(areaRt, false);
                fillRt.offsetMin = fillRt.offsetMax = Vector2.zero;

                handle.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                // The handle keeps a centre pivot in the art layout and is 26 wide by 14 tall.
                handle.rectTransform.sizeDelta = new Vector2(26f, 26f - artH) * scale;
                handle.rectTransform.anchoredPosition = Vector2.zero;
                Ep1Theme.SkinSlider(track, fill, handle);
                handleEdge.enabled = false;
            }

            // The Slider sits on the track, so the track is the drag and click surface; that is
            // why it alone is built as a raycast target.
            Slider slider = track.gameObject.AddComponent<Slider>();
            slider.transition = Selectable.Transition.None;
            slider.fillRect = fillRt;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            // Value is assigned after min and max so the slider clamps it to the given range
            // rather than to the default 0..1.
            slider.value = value;
            // The listener is attached only after the initial value is set, so building the row
            // never calls onChange or reformats the readout a second time.
            slider.onValueChanged.AddListener(v =>
            {
                readout.text = format(v);
                onChange?.Invoke(v);
            });
            return slider;
        }

        /// <summary>
        /// A panel plate with an optional section caption and a masked, vertically scrolling viewport inside it.
        /// Returns the content transform the caller fills; its height starts at zero.
        /// </summary>
        public static RectTransform ScrollPanel(RectTransform parent, Font font, Vector4 win, float scale, string caption,
            out ScrollRect scroll, out RanScrollHeld held)
        {
            Plate(parent, "Panel " + caption, win, scale, Panel, raycast: true);
            float top = 6f;
            if (!string.IsNullOrEmpty(caption))
            {
                Section(parent, font, new Vector4(win.x + 6f, win.y + 6f, win.z - 12f, 16f), scale, caption);
                // The caption takes 16 px and a 6 px gap, so content starts 28 px down instead of
                // 6.
                top += 22f;
            }

            GameObject view = new GameObject("View " + caption, typeof(RectTransform));
            view.transform.SetParent(parent, false);
            RectTransform viewRt = view.GetComponent<RectTransform>();
            viewRt.anchorMin = viewRt.anchorMax = new Vector2(0f, 1f);
            viewRt.pivot = new Vector2(0f, 1f);
            viewRt.anchoredPosition = new Vector2((win.x + 6f) * scale, -(win.y + top) * scale);
            float viewW = win.z - 12f;
            // For example, win.w 200 with a caption gives a view 200 - 28 - 6 = 166 px tall.
            float viewH = win.w - top - 6f;
            viewRt.sizeDelta = new Vector2(viewW * scale, viewH * scale);
            view.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewRt, false);
            RectTransform contentRt = content.GetComponent<RectTransform>();
            contentRt.anchorMin = contentRt.anchorMax = new Vector2(0f, 1f);
            contentRt.pivot = new Vector2(0f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            // The content starts at zero height. The caller must grow it, or there is nothing to
            // scroll.
            contentRt.sizeDelta = new Vector2(viewW * scale, 0f);

            scroll = view.AddComponent<ScrollRect>();
            view.AddComponent<RanScrollDragSurface>();
            scroll.content = contentRt;
            scroll.viewport = viewRt;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 26f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.135f;
            scroll.elasticity = 0.08f;
            held = view.AddComponent<RanScrollHeld>();
            return contentRt;
        }

        /// <summary>The usable content width inside a <see cref="ScrollPanel"/> of the given width.</summary>
        public static float PanelInner(float panelWidth)
        {
            // This subtracts the 6 px inset on each side used for the view width in ScrollPanel.
            return panelWidth - 12f;
        }

        /// <summary>A non-interactive art box cut from the sprite's texture rect; a missing sprite leaves a neutral
        /// placeholder tile.</summary>
        public static UnityEngine.UI.RawImage Icon(RectTransform parent, Vector4 win, float scale, UnityEngine.Sprite art,
            Color tint)
        {
            GameObject go = new GameObject("Icon", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
            go.transform.SetParent(parent, false);

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
            rt.sizeDelta = new Vector2(win.z * scale, win.w * scale);

            UnityEngine.UI.RawImage img = go.GetComponent<UnityEngine.UI.RawImage>();
            img.raycastTarget = false;
            if (art != null && art.texture != null)
            {
                img.texture = art.texture;
                img.color = tint;
                Rect r = art.textureRect;
                float texW = art.texture.width;
                float texH = art.texture.height;
                // The uvRect is normalised to the whole texture, so only the sprite's own cell is
                // shown. For example, a 32×32 cell at (64, 0) in a 256×256 texture gives (0.25, 0,
                // 0.125, 0.125).
                img.uvRect = new Rect(r.x / texW, r.y / texH, r.width / texW, r.height / texH);
            }
            else
            {
                // The placeholder has no texture, only a flat colour.
                img.color = Copper(parent) ? Ep1Theme.Deep : new Color(0.82f, 0.86f, 0.84f, 1f);
            }
            return img;
        }

        // Kind band colours on skill icons: distinct green / plum / steel hues make Buff / Debuff / Passive
        // legible at a glance.
        private static readonly Color TagBuff = new Color(0.22f, 0.62f, 0.30f, 0.98f);      // vivid green
        private static readonly Color TagDebuff = new Color(0.62f, 0.28f, 0.62f, 0.98f);    // plum / magenta
        private static readonly Color TagPassive = new Color(0.34f, 0.36f, 0.42f, 0.98f);   // cool steel-blue

        /// <summary>An actionable row with a left art box;
        /// per-kind title tags and a one-line stats subtitle.</summary>
        public static void SkillRow(RectTransform parent, Font font, Vector4 win, float scale, UnityEngine.Sprite art,
            string title, string sub, Color? subTint, bool selected, bool usable, System.Action onPress,
            RanSkillTable.Skill.SkillKind kind = RanSkillTable.Skill.SkillKind.Attack)
        {
            // The unusable face has alpha 0.90, so it does not equal Panel and gets no card art or
            // outline. Under Jade it is lightened; under copper it becomes a solid plate.
            Color rowFace = !usable ? new Color(0.08f, 0.07f, 0.06f, 0.90f) : (selected ? RowHot : Row);
            UnityEngine.UI.Image row = Plate(parent, "Skill " + title, win, scale, rowFace, raycast: true);

            // The icon is square and inset 4 px on every side, so it fills the row's height.
            float iconSize = win.w - 8f;
            UnityEngine.UI.RawImage ic = Icon(row.rectTransform, new Vector4(4f, 4f, iconSize, iconSize), scale, art,
                usable ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.85f));

            // Kind cue (Thai) banded across the icon's foot.
            if (ic != null) KindTag(ic.rectTransform, font, scale, kind, usable);

            float textX = iconSize + 10f;
            // The width is cut by 26 px so the title and subtitle stay clear of the check mark
            // column.
            float textW = win.z - textX - 26f;
            Label(row.rectTransform, font, "Title", new Vector4(textX, 4f, textW, 16f), scale, title, 12,
                TextAnchor.MiddleLeft, usable ? (selected ? Accent : Ink) : InkDead).fontStyle = FontStyle.Bold;
            if (!string.IsNullOrEmpty(sub))
            {
                Label(row.rectTransform, font, "Sub", new Vector4(textX, win.w - 18f, textW, 14f), scale, sub, 10,
                    TextAnchor.MiddleLeft, subTint ?? (usable ? InkSoft : InkRefuse));
            }
            if (selected)
            {
                Label(row.rectTransform, font, "Mark", new Vector4(win.z - 24f, 0f, 20f, win.w), scale, "✓", 15,
                    TextAnchor.MiddleCenter, Accent).fontStyle = FontStyle.Bold;
            }

            // Unusable rows and rows without a handler are drawn but cannot be pressed.
            if (!usable || onPress == null) return;
            RanHudButton bridge = row.gameObject.AddComponent<RanHudButton>();
            bridge.Id = "skillrow_" + (title ?? string.Empty).ToLowerInvariant();
            bridge.Init(row, null, null);
            bridge.Pressed += () => onPress();
        }

        /// <summary>Labels a non-attack skill icon with a coloured Thai kind band along its bottom edge.</summary>
        private static void KindTag(RectTransform icon, Font font, float scale, RanSkillTable.Skill.SkillKind kind, bool usable)
        {
            // Attack skills get no band. Any kind other than Buff or Debuff is labelled and
            // coloured as Passive.
            if (kind == RanSkillTable.Skill.SkillKind.Attack) return;
            string word;
            switch (kind)
            {
                case RanSkillTable.Skill.SkillKind.Debuff: word = Tr.T("ดีบัฟ"); break;
                case RanSkillTable.Skill.SkillKind.Buff: word = Tr.T("บัฟ"); break;
                default: word = Tr.T("พาสซีฟ"); break;
            }
            Color face;
            switch (kind)
            {
                case RanSkillTable.Skill.SkillKind.Debuff: face = TagDebuff; break;
                case RanSkillTable.Skill.SkillKind.Buff: face = TagBuff; break;
                default: face = TagPassive; break;
            }

            // Coloured band across the icon's bottom, dimmed when the skill is not usable.
            GameObject tagHost = new GameObject("Tag " + word, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            tagHost.transform.SetParent(icon, false);
            RectTransform tr = (RectTransform)tagHost.transform;
            tr.anchorMin = new Vector2(0f, 0f);
            tr.anchorMax = new Vector2(1f, 0f);
            tr.pivot = new Vector2(0.5f, 0f);
            tr.anchoredPosition = Vector2.zero;
            // The band stretches the icon's full width and is a fixed 22 px tall at its foot.
            tr.sizeDelta = new Vector2(0f, 22f * scale);
            UnityEngine.UI.Image tag = tagHost.GetComponent<UnityEngine.UI.Image>();
            tag.color = usable ? face : new Color(face.r, face.g, face.b, 0.45f);
            tag.raycastTarget = false;

            // White word, dimmed when the skill is not usable.
            GameObject tHost = new GameObject("T", typeof(RectTransform), typeof(Text));
            tHost.transform.SetParent(tr, false);
            RectTransform tRt = (RectTransform)tHost.transform;
            tRt.anchorMin = Vector2.zero; tRt.anchorMax = Vector2.one;
            tRt.offsetMin = Vector2.zero; tRt.offsetMax = Vector2.zero;
            Text tTxt = tHost.GetComponent<Text>();
            tTxt.font = font;
            tTxt.text = word;
            // Best fit shrinks long words down to 9, never above the starting size of at least 11.
            tTxt.fontSize = Mathf.Max(11, Mathf.RoundToInt(13f * scale));
            tTxt.resizeTextForBestFit = true;
            tTxt.resizeTextMinSize = 9;
            tTxt.resizeTextMaxSize = Mathf.Max(11, Mathf.RoundToInt(13f * scale));
            tTxt.alignment = TextAnchor.MiddleCenter;
            tTxt.color = usable ? Color.white : new Color(1f, 1f, 1f, 0.60f);
            tTxt.raycastTarget = false;
        }

        /// <summary>The bronze art tint for a button face: warm red for a red face, grey for a dull or dark face,
        /// otherwise white.</summary>
        public static Color BronzeTint(Color face)
        {
            Color.RGBToHSV(face, out float hue, out float sat, out float val);
            // These thresholds match the danger and quiet tests in Button; change both together so
            // the tint and the tone agree.
            if (sat > 0.35f && (hue < 0.05f || hue > 0.93f)) return new Color(1f, 0.58f, 0.52f, 1f);
            if (sat < 0.25f || val < 0.3f) return new Color(0.72f, 0.72f, 0.72f, 1f);
            return Color.white;
        }

        /// <summary>
        /// A captioned press button. The face colour is read as danger (red), quiet (dull or dark) or primary and
        /// mapped onto the matching Jade tone, or onto the theme's button kind under the copper chrome.
        /// </summary>
        public static RanHudButton Button(RectTransform parent, Font font, Vector4 win, float scale, string caption,
            Color face, System.Action onPress)
        {
            if (Copper(parent))
            {
                GameObject go = new GameObject("Button " + caption, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(parent, false);
                RectTransform rt = (RectTransform)go.transform;
                rt.pivot = new Vector2(0f, 1f);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
                rt.sizeDelta = new Vector2(win.z * scale, win.w * scale);

                Image plate = go.GetComponent<Image>();
                plate.raycastTarget = true;
                Ep1Theme.Kind buttonKind = Ep1Theme.KindOf(face);
                // Under copper the caption colour from the theme still passes through CopperInk in
                // Label.
                Text caption1 = Label(rt, font, "Label", new Vector4(0f, 0f, win.z, win.w), scale, caption, 12,
                    TextAnchor.MiddleCenter, Ep1Theme.Ink(buttonKind));
                caption1.fontStyle = FontStyle.Bold;
                Ep1Theme.SkinButton(plate, buttonKind, true);

                RanHudButton copperBridge = go.AddComponent<RanHudButton>();
                // Caption must not be null here.
                copperBridge.Id = "btn_" + caption.ToLowerInvariant();
                copperBridge.Init(plate, null, caption1);
                copperBridge.Pressed += () => onPress?.Invoke();
                return copperBridge;
            }

            Color.RGBToHSV(face, out float hue, out float sat, out float val);
            bool danger = sat > 0.35f && (hue < 0.05f || hue > 0.93f);
            // Quiet never overrides danger, so a dark red still reads as danger.
            bool quiet = !danger && (sat < 0.25f || val < 0.3f);
            Color tone = danger ? RanBotJade.Danger : quiet ? RanBotJade.Secondary : RanBotJade.Primary;
            // All three tones are in IsJade, so Plate draws them exactly rather than lightening
            // them.
            Image bg = Plate(parent, "Button " + caption, win, scale, tone, raycast: true);
            Text text = Label(bg.rectTransform, font, "Label", new Vector4(0f, 0f, win.z, win.w), scale, caption, 12,
                TextAnchor.MiddleCenter, danger ? Color.white : quiet ? RanBotJade.TabActiveInk : RanBotJade.PrimaryInk);
            text.fontStyle = FontStyle.Bold;

            RanHudButton bridge = bg.gameObject.AddComponent<RanHudButton>();
            bridge.Id = "btn_" + caption.ToLowerInvariant();
            bridge.Init(bg, null, text);
            bridge.Pressed += () => onPress?.Invoke();
            return bridge;
        }
    }
}
