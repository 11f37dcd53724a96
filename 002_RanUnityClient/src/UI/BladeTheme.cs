/*
 * Builds themed UI pieces under a parent transform: each factory makes a GameObject with a
 * BladeShape, Image, Text or Button, sets its geometry and colour, and returns the component for
 * further layout. Artwork goes in an untinted child named "ThemeArt", and cards get a hidden child
 * named "Accent". SetKind and SetCardSelected find those children by name after creation, so the
 * names must match what Art and MakeCard create. BladeFieldFocus separately polls an input field's
 * focus each frame and recolours an underline shape only when that focus changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>Blade chrome primitives: octagonal boxes, skewed buttons, cards, labels
    /// and the accent bars.</summary>
    public static class BladeUi
    {
        public static readonly Color BandColor = Ep1Theme.Hex(0x241e17);
        public static readonly Color CardColor = Ep1Theme.Hex(0x1a1612);
        public static readonly Color LineColor = Ep1Theme.Hex(0x5e4c36);
        public static readonly Color LabelColor = Ep1Theme.Hex(0xb8a888);
        public static readonly Color BoxColor = Ep1Theme.Hex(0x0c0a0a, 0.95f);

        public enum Kind { Primary, Secondary }

        // A rectangle with octagonal corners, and the accent rule along the box's top edge.
        public const float BoxCut = 18f;
        public const float CardCut = 14f;
        public const float ButtonSlant = 16f;   // skew = 0.364 x the 44px row height
        public const float TopRule = 3f;

        /// A plain shape, for parts sized in pixels/fractions.
        public static BladeShape Shape(Transform parent, string name, Color color, bool raycast = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(BladeShape));
            // Passing false keeps the new object's local layout instead of preserving its world
            // position under the new parent.
            go.transform.SetParent(parent, false);
            var s = go.GetComponent<BladeShape>();
            s.color = color;
            // Raycasting is off by default so decorative shapes don't swallow clicks; the button,
            // card and box builders pass true.
            s.raycastTarget = raycast;
            return s;
        }

        /// Octagonally cut on every corner.
        public static BladeShape Cut(Transform parent, string name, Color color, float cut, bool raycast = false)
        {
            var s = Shape(parent, name, color, raycast);
            s.Shape = BladeShape.Form.Cut;
            // The chained assignment gives the top-left and bottom-right cuts the same value.
            s.CutTL = s.CutBR = cut;
            return s;
        }

        /// A parallelogram: anti-diagonal corners recede, the lean reading forward.
        public static BladeShape Skew(Transform parent, string name, Color color, float slant, bool raycast = false)
        {
            var s = Shape(parent, name, color, raycast);
            SetSkew(s, slant);
            return s;
        }

        public static void SetSkew(BladeShape s, float slant)
        {
            // Only the top-left and bottom-right insets are set to the slant, with the other two
            // at zero, which gives the parallelogram lean.
            s.Shape = BladeShape.Form.Quad;
            s.Fractions = false;
            s.InsetTL = slant;
            s.InsetBR = slant;
            s.InsetTR = s.InsetBL = 0f;
            // Refresh is called here because SetSkew can also reshape a shape that already exists.
            s.Refresh();
        }

        /// The accent rule flush with a box's top edge, inset by the box's corner cut so it
        /// runs the straight segment between the two corners (its ends shed with them).
        public static BladeShape TopRuleOf(Transform box, float cut, float thickness, Color color)
        {
            var rule = Shape(box, "TopRule", color);
            rule.Shape = BladeShape.Form.Quad;          // a band between two horizontal edges
            rule.InsetTL = cut;                         // flat top end, starting past the corner
            // With cut 18 and thickness 3, the bottom inset is 15, so the band's end slants like
            // the corner. With cut 2 and thickness 3, Max clamps it to 0.
            rule.InsetBL = Mathf.Max(0f, cut - thickness); // slanted bottom end — a parallelogram
            var rt = rule.rectTransform;
            // The rule is anchored across the full top edge with a top pivot. A sizeDelta x of 0
            // makes its width follow the box, and its height is the thickness.
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(0f, thickness);
            return rule;
        }

        public static BladeShape Box(Transform parent, string name, float alpha = 0.985f)
        {
            // The shape itself is clear, so only the frame artwork is seen, but it still takes
            // raycasts across the box.
            var s = Cut(parent, name, Color.clear, BoxCut, raycast: true);
            var art = Art(s.transform, Ep1Theme.Frame);
            art.color = new Color(1f, 1f, 1f, alpha);
            return s;
        }

        // ---- theme artwork ------------------------------------------------

        /// The theme's artwork as an UNTINTED full-rect child of `owner` (so the
        /// image shows through). Raycast-disabled.
        public static Image Art(Transform owner, Sprite sprite, float ppuMultiplier = 1f)
        {
            var go = new GameObject("ThemeArt", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(owner, false);
            // As the first sibling, the artwork is drawn before the owner's other children, so it
            // sits behind them.
            go.transform.SetAsFirstSibling(); // behind the owner's own children
            var img = go.GetComponent<Image>();
            // Sliced drawing keeps the sprite's borders fixed while the centre stretches;
            // ppuMultiplier scales how thick those borders appear.
            img.sprite = sprite; img.type = Image.Type.Sliced; img.fillCenter = true;
            img.pixelsPerUnitMultiplier = ppuMultiplier; img.raycastTarget = false;
            Fill(img.rectTransform);
            return img;
        }

        // ---- chrome primitives ----

        public static Text Label(Transform parent, string name, string text, int size, Color color,
                                 TextAnchor anchor, bool bold = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = RanFont.Main; t.text = text;
            // Sizes are floored at 23, so asking for 18 gives 23.
            t.fontSize = Mathf.Max(size, 23);
            t.color = color; t.alignment = anchor; t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.supportRichText = true; t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        public static void Fill(RectTransform rt, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Right and top are negated so that positive values inset inward; Fill(rt, 16, 0, 16,
            // 0) leaves 16px clear on each side.
            rt.offsetMin = new Vector2(left, bottom); rt.offsetMax = new Vector2(-right, -top);
        }

        public static void Corner(RectTransform rt, Vector2 corner, Vector2 offset, Vector2 size)
        {
            // Using the corner as both anchor and pivot measures offset from that corner: corner
            // (1,1) with offset (-10,-10) puts the rect's top-right 10px in from the parent's.
            rt.anchorMin = rt.anchorMax = corner; rt.pivot = corner;
            rt.anchoredPosition = offset; rt.sizeDelta = size;
        }

        public static Button MakeButton(Transform parent, string name, string label, Kind kind, int fontSize = 0)
        {
            var btn = Skew(parent, name, Color.clear, ButtonSlant, raycast: true);
            // The artwork starts with the Secondary sprite, and SetKind below reskins it for the
            // requested kind.
            Art(btn.transform, Ep1Theme.Button(Ep1Theme.Kind.Secondary)); // reskinned by SetKind
            var b = btn.gameObject.AddComponent<Button>();
            b.targetGraphic = btn;
            RanUiSkin.ApplyPressResponse(b);
            // A fontSize of 0 or less falls back to 28.
            var t = Label(btn.transform, "Text", label, fontSize > 0 ? fontSize : 28,
                          Color.white, TextAnchor.MiddleCenter, bold: true);
            // The label is inset by the slant on both sides to stay inside the parallelogram, and
            // it doesn't wrap.
            Fill(t.rectTransform, ButtonSlant, 0f, ButtonSlant, 0f);
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            SetKind(b, kind);
            return b;
        }

        /// Skins the button's frame artwork and label for the given kind; without artwork
        /// the shape itself takes the accent or raised colour.
        public static void SetKind(Button b, Kind kind)
        {
            if (b == null) return;
            // This is null when the target graphic isn't a BladeShape; each branch checks for
            // that.
            var btn = b.targetGraphic as BladeShape;
            // This looks up the child that Art creates. Buttons without it fall through to plain
            // shape colouring.
            var art = b.transform.Find("ThemeArt")?.GetComponent<Image>();
            if (art != null)
            {
                if (btn != null) btn.color = Color.clear;
                Ep1Theme.SkinButton(art, kind == Kind.Primary ? Ep1Theme.Kind.Primary : Ep1Theme.Kind.Secondary);
            }
            else if (btn != null) btn.color = kind == Kind.Primary ? Ep1Theme.Accent : Ep1Theme.Raised;
            var label = b.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                // Primary labels use the primary ink colour and Secondary labels use gold.
                label.color = kind == Kind.Primary ? Ep1Theme.Ink(Ep1Theme.Kind.Primary) : Ep1Theme.Gold;
                label.fontStyle = kind == Kind.Primary ? FontStyle.Bold : FontStyle.Normal;
                // After this line, both kinds end up bold.
                if (kind == Kind.Secondary) label.fontStyle = FontStyle.Bold;
            }
        }

        public static Button MakeCard(Transform parent, string name, float cut = CardCut)
        {
            var card = Cut(parent, name, Color.clear, cut, raycast: true);
            Art(card.transform, Ep1Theme.Plate);
            var b = card.gameObject.AddComponent<Button>();
            b.targetGraphic = card;
            RanUiSkin.ApplyPressResponse(b);
            var bar = Shape(card.transform, "Accent", Ep1Theme.Accent);
            var rt = bar.rectTransform;
            rt.anchorMin = new Vector2(0f, 0f); rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            // The bar is 4px wide along the left edge, from the bottom to cut pixels below the
            // top. With cut 14, it stops 14px short of the top corner.
            rt.offsetMin = new Vector2(0f, 0f); rt.offsetMax = new Vector2(4f, -cut);
            // The bar stays hidden until SetCardSelected(card, true) activates it.
            bar.gameObject.SetActive(false);
            return b;
        }

        public static void SetCardSelected(Button card, bool selected)
        {
            if (card == null) return;
            var art = card.transform.Find("ThemeArt")?.GetComponent<Image>();
            // With artwork, selection swaps the sprite. Without it, the shape's colour changes
            // instead.
            if (art != null) art.sprite = selected ? Ep1Theme.RowHotPlate : Ep1Theme.Plate;
            else if (card.targetGraphic is BladeShape b) b.color = selected ? Ep1Theme.CopperDeep : CardColor;
            var accent = card.transform.Find("Accent");
            if (accent != null) accent.gameObject.SetActive(selected);
        }

        public static Button DashedCard(Transform parent, string name, string label)
        {
            // The card fill is the theme's deep colour at 0.7 alpha, with a dashed outline shape
            // stretched over it.
            var card = Cut(parent, name, Ep1Theme.A(Ep1Theme.Deep, 0.7f), CardCut, raycast: true);
            var dash = Cut(card.transform, "Dash", Ep1Theme.Muted, CardCut);
            dash.Outline = 2.5f; dash.Dash = 9f; dash.Gap = 6f;
            Fill(dash.rectTransform);
            var b = card.gameObject.AddComponent<Button>();
            b.targetGraphic = card;
            RanUiSkin.ApplyPressResponse(b);
            var t = Label(card.transform, "Text", label, 28, Ep1Theme.Gold, TextAnchor.MiddleCenter,
                          bold: true);
            // The label is kept 12px in from the left and right edges.
            Fill(t.rectTransform, 12f, 0f, 12f, 0f);
            return b;
        }

        /// A slanted swatch for list rows (slant reads at the row's own scale).
        public static BladeShape AccentBar(Transform parent, string name, Vector2 size)
        {
            // The slant follows the bar's own height: a 44px-tall bar gets 44 × 0.364 + 0.5 ≈
            // 16.5.
            var bar = Skew(parent, name, Ep1Theme.Accent, size.y * 0.364f + 0.5f);
            bar.rectTransform.sizeDelta = size;
            return bar;
        }
    }

    /// <summary>Colours a field's underline with the accent while its field has focus.</summary>
    public sealed class BladeFieldFocus : MonoBehaviour
    {
        public InputField Field;
        public BladeShape Underline;
        /// <summary>
        /// last holds the focus state seen last frame, and init records whether a colour has been
        /// applied yet.
        /// </summary>
        private bool last, init;

        private void LateUpdate()
        {
            if (Field == null || Underline == null) return;
            bool f = Field.isFocused;
            // The first frame always applies a colour. After that, the colour changes only when
            // focus toggles, so a colour set elsewhere stays until the next toggle.
            if (init && f == last) return;
            init = true;
            last = f;
            Underline.color = f ? Ep1Theme.Accent : BladeUi.LineColor;
        }
    }
}
