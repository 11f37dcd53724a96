using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Shared "glass" surfaces for the in-game UI: a dark translucent fill on a procedurally built
    /// rounded 9-slice sprite, thin progress bars, a fold chip and a text drop shadow, plus the fixed palette
    /// they use.</summary>
    public static class RanGlass
    {
        // Fixed look-up — independent of which Atlas swatch a window is wearing
        // (translucent black glass + white text).
        public static readonly Color Back = new Color(0.047058824f, 0.05490196f, 0.07058824f, 0.74f);       // rgba(12,14,18,.74)
        public static readonly Color BackStrong = new Color(0.047058824f, 0.05490196f, 0.07058824f, 0.78f);   // .78 (pill, top buttons)
        public static readonly Color Pill = new Color(0.047058824f, 0.05490196f, 0.07058824f, 0.70f);        // rgba(12,14,18,.7)
        public static readonly Color Ink = new Color(238f / 255f, 241f / 255f, 244f / 255f, 1f);             // #eef1f4
        public static readonly Color Muted = new Color(238f / 255f, 241f / 255f, 244f / 255f, 0.62f);
        public static readonly Color Faint = new Color(238f / 255f, 241f / 255f, 244f / 255f, 0.45f);
        public static readonly Color Mint = new Color(127f / 255f, 224f / 255f, 208f / 255f, 1f);            // #7fe0d0 — context accent
        public static readonly Color MintBar = new Color(93f / 255f, 202f / 255f, 165f / 255f, 1f);           // #5dcaa5 (announce progress)
        public static readonly Color Bar = new Color(238f / 255f, 241f / 255f, 244f / 255f, 0.45f);           // stamina / EXP fill
        public static readonly Color Track = new Color(1f, 1f, 1f, 0.12f);                                    // bar track (even at 0 fill)
        public static readonly Color Hp = new Color(226f / 255f, 75f / 255f, 74f / 255f, 1f);                 // #e24b4a
        public static readonly Color Enemy = new Color(240f / 255f, 149f / 255f, 149f / 255f, 1f);            // #f09595
        public static readonly Color SegOn = new Color(1f, 1f, 1f, 0.12f);
        public static readonly Color SegBack = new Color(1f, 1f, 1f, 0.06f);

        /// <summary>
        /// Puts the shared rounded sprite on the Image as a 9-slice whose corners draw `radius`
        /// canvas units wide, whatever the canvas reference pixels-per-unit.
        /// </summary>
        public static void Round(Image img, float radius, Canvas canvas = null)
        {
            if (img == null) return;
            Sprite sprite = RoundedSprite();
            // If no sprite is available, the Image is left as it was.
            if (sprite == null) return;
            if (canvas == null) canvas = img.canvas != null ? img.canvas.rootCanvas : img.GetComponentInParent<Canvas>();
            // With no canvas found, the Unity default reference of 100 pixels per unit is assumed.
            float ppu = canvas != null ? canvas.referencePixelsPerUnit : 100f;
            float slice = sprite.border.x;
            img.sprite = sprite;
            img.type = Image.Type.Sliced;
            img.fillCenter = true;
            // A sliced border draws border * ppu / (spritePPU * multiplier) units, so this
            // multiplier makes it equal radius. With border 31, ppu 100, sprite PPU 100 and radius
            // 8, the multiplier is 3.875 and the corner is 31 / 3.875 = 8 units. Radius is floored
            // at 1 to avoid dividing by zero.
            img.pixelsPerUnitMultiplier = Mathf.Max(0.01f, (slice * ppu) / (sprite.pixelsPerUnit * Mathf.Max(1f, radius)));
        }

        /// <summary>Give a Panel GameObject the glass fill + rounded sprite (adds an Image if it's a bare RectTransform).</summary>
        public static Image Panel(GameObject go, float radius, Color? color = null, Canvas canvas = null)
        {
            var img = go.GetComponent<Image>();
            if (img == null) img = go.AddComponent<Image>();
            img.color = color ?? Back;
            // Panels are decoration only and must not catch clicks meant for controls beneath
            // them.
            img.raycastTarget = false;
            Round(img, radius, canvas);
            return img;
        }

        // A 64x64 white rounded square with an anti-aliased edge, 9-sliced with 31-px borders.
        private static Sprite rounded;
        /// <summary>
        /// Built once and cached in a static field; every caller shares the same sprite and
        /// texture.
        /// </summary>
        private static Sprite RoundedSprite()
        {
            if (rounded != null) return rounded;
            const int size = 64;
            const float r = 32f;                    // half the texture size
            const float rin = r - 1f;               // corner radius of the filled shape
            const float cap = r - 1f;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Clamp stops bilinear filtering at the border from blending in texels from the
            // opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "R75GlassRounded";
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Clamping to [31, 33] measures distance from a 2-px central square. Edges
                    // stay straight and opaque, and corners curve with a radius of about 31 px.
                    float ccx = Mathf.Clamp(x + 0.5f, cap, size - cap);
                    float ccy = Mathf.Clamp(y + 0.5f, cap, size - cap);
                    float d = Mathf.Sqrt((x + 0.5f - ccx) * (x + 0.5f - ccx) + (y + 0.5f - ccy) * (y + 0.5f - ccy));
                    // A one-pixel ramp for anti-aliasing: d <= 30.5 gives 255 and d >= 31.5 gives
                    // 0. Corner pixel (0,0) has d ≈ 43.1, so it is fully transparent.
                    byte alpha = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(rin + 0.5f - d));
                    px[y * size + x] = new Color32(255, 255, 255, alpha);
                }
            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy is released; the pixels cannot be read or rewritten
            // after this.
            tex.Apply(false, true);
            float border = r - 1f;
            // The sprite's 100 pixels per unit is the sprite.pixelsPerUnit that Round divides by.
            rounded = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(border, border, border, border));
            rounded.name = "R75GlassRounded";
            return rounded;
        }

        /// <summary>A thin bar: a track Image under <paramref name="parent"/> with a full-stretch colored fill child.
        /// Returns the fill rect and its Image; see <see cref="SetBar"/> for driving progress.</summary>
        public static RectTransform ThinBar(Transform parent, string name, Color fill, out Image fillImage)
        {
            // The track is not sized here; the caller sets its rect.
            var trackGo = new GameObject(name, typeof(RectTransform), typeof(Image));
            trackGo.transform.SetParent(parent, false);
            var track = trackGo.GetComponent<Image>(); track.color = Track; track.raycastTarget = false;

            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(trackGo.transform, false);
            var rect = (RectTransform)fillGo.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            // With zero offsets the fill's width comes only from its anchors, which lets SetBar
            // drive it through anchorMax.x.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            fillImage = fillGo.GetComponent<Image>();
            fillImage.color = fill;
            fillImage.raycastTarget = false;
            return rect;
        }

        /// <summary>A tap-to-collapse chip hooked onto the right end of `frame`. Returns the
        /// `Text` glyph so the owning controller can flip between `−` / `+` on toggle.</summary>
        public static Text FoldChip(RectTransform frame, float barH, float size, Font font, UnityAction onClick)
        {
            var go = new GameObject("Fold", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(frame, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0.5f);
            // Anchored top-right with a right-middle pivot: the chip sits 2 px in from the right
            // edge and is centred on a bar of height barH along the frame's top.
            rect.anchoredPosition = new Vector2(-2f, -barH * 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0f);   // hit target only — the chip has no fill of its own
            // A fully transparent Image still takes raycasts, and the Button needs it to receive
            // taps.
            img.raycastTarget = true;
            var btn = go.GetComponent<Button>();
            // No transition, so no tint is applied and the hit image stays invisible.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(onClick);

            var glyph = new GameObject("T", typeof(RectTransform), typeof(Text));
            glyph.transform.SetParent(rect, false);
            var t = (RectTransform)glyph.transform;
            t.anchorMin = Vector2.zero; t.anchorMax = Vector2.one;
            t.offsetMin = t.offsetMax = Vector2.zero;
            var text = glyph.GetComponent<Text>();
            text.font = font != null ? font : RanFont.Main;
            // The glyph is 62 % of the chip size; a 20-px chip gets a 12-pt glyph.
            text.fontSize = Mathf.RoundToInt(size * 0.62f);
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Muted;
            text.raycastTarget = false;
            text.text = "\u2212";   // "−"
            return text;
        }

        /// <summary>A drop shadow — black at 85 % alpha, 1-px right + 1-px down. Idempotent: a Text that already
        /// has a Shadow is left alone.</summary>
        public static void Shade(Text t)
        {
            if (t == null) return;
            if (t.GetComponent<Shadow>() != null) return;
            var sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.85f);
            sh.effectDistance = new Vector2(1f, -1f);
        }

        /// <summary>Scale a thin-bar fill to a 0..1 ratio. No-op if there is no fill rect.</summary>
        public static void SetBar(RectTransform fill, Image fillImage, float ratio)
        {
            if (fill == null) return;
            ratio = Mathf.Clamp01(ratio);
            // Only the x anchor changes and anchorMin.x stays at 0 from ThinBar, so a ratio of 0.4
            // fills the left 40 % of the track.
            fill.anchorMax = new Vector2(ratio, fill.anchorMax.y);
            // At exactly 0 the fill Image is disabled, and any positive ratio enables it again.
            if (fillImage != null) fillImage.enabled = ratio > 0f;
        }
    }
}
