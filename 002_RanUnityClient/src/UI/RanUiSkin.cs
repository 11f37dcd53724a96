using System.Collections.Generic;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Small reusable uGUI finish pass for the lobby.  Instead of packaging a
    /// pile of hand-made PNGs, this creates them deterministically at runtime:
    /// a filled plate and a rim-only outline, both with antialiased bevelled
    /// corners and 9-slice borders.  Idempotent: repeatedly applying it can
    /// update the cached corner radius without piling up child images.
    /// </summary>
    public static class RanUiSkin
    {
        /// <summary>
        /// Corner radii in texture pixels. Every generated sprite clamps them to 2..64, so values
        /// outside that range share the sprite of the nearest bound.
        /// </summary>
        public const int ButtonRadius = 8;
        public const int PanelRadius = 18;
        public const int FieldRadius = 5;
        public const int TileRadius = 8;

        // The rim is drawn just inside the panel bounds so its corners remain
        // concentric with the larger plate instead of creating a second,
        // disconnected border around a small gap.
        private const float RimWidth = 2.4f;

        // Precision sheen is intentionally faint and confined to the top edge.
        private const float SheenTop = 0.13f;

        /// <summary>Scale of the bronze button artwork; also the saturation threshold for accent buttons.</summary>
        private const float BronzeButtonScale = 0.45f;

        /// <summary>Scale of the bronze panel artwork, slightly above the button artwork.</summary>
        private const float BronzePanelScale = 0.50f;

        private static readonly Color RimColour = Ep1Theme.A(Ep1Theme.Copper, 0.75f);
        /// <summary>
        /// Both caches are keyed by the clamped radius, so there is one plate and one rim texture
        /// per radius. Nothing here removes an entry.
        /// </summary>
        private static readonly Dictionary<int, Sprite> Plates = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Sprite> Rims = new Dictionary<int, Sprite>();

        public static Sprite Plate(int radius) => Cached(Plates, radius, false);

        public static Sprite Rim(int radius) => Cached(Rims, radius, true);

        /// <summary>Apply a deliberate ObbetroBG winamp plate where available, else the generated fallback art.</summary>
        public static void ApplyFrame(Image image, int radius)
        {
            if (image == null)
                return;

            // Only the exact panel radius tries the bronze sheet. Any other radius, or a failed
            // skin, goes straight to the generated plate and rim.
            if (radius == PanelRadius && BronzePanel(image))
                return;

            // This is clamped here as well, so AddRim receives the same radius the plate cache was
            // keyed with.
            radius = Mathf.Clamp(radius, 2, 64);
            SetPlate(image, Plate(radius));
            AddRim(image, radius);
        }

        /// <summary>
        /// Give a transparent-label button a sprite-backed pressed response backed by a
        /// generated plate. Obbetro selection rule:
        /// pressed/active = index 3 (source rows 19..22); ordinary = index 2 (rows 15..18).
        /// </summary>
        public static void ApplyButton(Button button, int radius = ButtonRadius, bool sheen = true)
        {
            if (button == null)
                return;

            var image = button.GetComponent<Image>();
            // Saturated tints pick the "on" variant of the bronze sheet. If the sheet is
            // unavailable this falls through to the generated plate, and only that path gets the
            // sheen.
            if (sheen && image != null && BronzeButton(image, IsAccent(image.color)))
            {
                ApplyPressResponse(button);
                return;
            }

            ApplyFrame(image, radius);

            if (sheen && image != null)
                AddSheen(image, Mathf.Clamp(radius, 2, 64));
            ApplyPressResponse(button);
        }

        public static void ApplyPressResponse(Button button)
        {
            if (button == null)
                return;

            // ColorTint multiplies the target graphic's colour. White leaves the plate tint
            // untouched, and 0.68 darkens every channel by 32% while pressed.
            button.transition = Selectable.Transition.ColorTint;
            var c = button.colors;

            // The tinted plate already carries the button colour; keep tint neutral for pressed.
            c.normalColor = Color.white;
            c.highlightedColor = Color.white;
            c.selectedColor = Color.white;
            c.pressedColor = new Color(0.68f, 0.68f, 0.68f, 1f);
            c.disabledColor = new Color(0.42f, 0.42f, 0.42f, 0.65f);
            c.fadeDuration = 0.08f;
            button.colors = c;
        }

        /// <summary>
        /// Winamp ObbetroBG "bronze" plate (windows.ini [StartMenu] button_panel=18,19)
        /// when the sheet exists — otherwise falls back to the generated panel art.
        /// </summary>
        public static bool BronzePanel(Image image)
        {
            // The original alpha is kept but floored at 0.85, so a 0.5 panel ends at 0.85. RGB
            // becomes white so the bronze art shows its own colours.
            float keepAlpha = image != null ? Mathf.Max(0.85f, image.color.a) : 1f;
            if (!RanHudSkin.SkinFrame(image, BronzePanelScale))
                return false;

            // A rim left over from an earlier generated pass would otherwise draw over the bronze
            // art.
            RemoveChild(image, "Rim");
            image.color = new Color(1f, 1f, 1f, keepAlpha);
            return true;
        }

        /// <summary>
        /// ObbetroBG bronze button source rows: lifted 19,20,21,22 / normal 15,16,17,18
        /// (windows.ini [StartMenu] button_up / button_normal).
        /// </summary>
        public static bool BronzeButton(Image image, bool on)
        {
            if (!RanHudSkin.SkinButton(image, on, BronzeButtonScale))
                return false;

            RemoveChild(image, "Rim");
            RemoveChild(image, "Sheen");
            return true;
        }

        /// <summary>Keep small bronze menu toggles in sync with selection — lifted vs pressed sheet rows.</summary>
        public static bool SetBronzeOn(Image image, bool on)
        {
            // Returns false and leaves the image untouched when the window button sheet is not
            // loaded.
            if (image == null || RanHudSkin.WindowButton == null)
                return false;
            return BronzeButton(image, on);
        }

        private static bool IsAccent(Color c)
        {
            Color.RGBToHSV(c, out _, out var s, out var v);
            // Example: (0.16, 0.52, 0.22) has saturation 0.69 and value 0.52, so it counts as
            // accent. Any grey has saturation 0 and never does.
            return s > BronzeButtonScale && v > 0.4f;
        }

        private static void RemoveChild(Image image, string name)
        {
            if (image == null)
                return;

            var child = image.transform.Find(name);
            // Destroy is deferred to the end of the frame. A Find for the same name later in this
            // frame still returns the dying child.
            if (child != null)
                Object.Destroy(child.gameObject);
        }

        private static void SetPlate(Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f;
        }

        private static void AddRim(Image plate, int radius)
        {
            // Reusing the existing child keeps at most one Rim per plate when the skin is applied
            // repeatedly.
            var existing = plate.transform.Find("Rim");
            if (existing != null)
            {
                SetPlate(existing.GetComponent<Image>(), Rim(radius));
                return;
            }

            // The rim is added as the last child and stretched to the plate's full rect. It draws
            // above earlier children and takes no clicks.
            var child = new GameObject("Rim", typeof(Image));
            child.transform.SetParent(plate.transform, false);
            var rim = child.GetComponent<Image>();
            SetPlate(rim, Rim(radius));
            rim.color = RimColour;
            rim.raycastTarget = false;
            var rect = rim.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static void AddSheen(Image plate, int radius)
        {
            // An existing sheen is kept as it is, including the radius it was first built with.
            if (plate.transform.Find("Sheen") != null)
                return;

            var child = new GameObject("Sheen", typeof(Image));
            child.transform.SetParent(plate.transform, false);
            // As the first sibling, the sheen draws under captions and other children.
            child.transform.SetAsFirstSibling();
            var sheen = child.GetComponent<Image>();
            SetPlate(sheen, Plate(radius));
            sheen.color = Color.white;
            sheen.raycastTarget = false;
            var fade = child.AddComponent<RanUiVerticalFade>();
            fade.TopAlpha = SheenTop;
            fade.BottomAlpha = 0f;

            var rect = sheen.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // A 2px inset on every side keeps the highlight off the plate's outer edge.
            rect.offsetMin = new Vector2(2f, 2f);
            rect.offsetMax = new Vector2(-2f, -2f);
        }

        private static Sprite Cached(Dictionary<int, Sprite> cache, int radius, bool edgeOnly)
        {
            radius = Mathf.Clamp(radius, 2, 64);
            // A cached sprite destroyed elsewhere compares equal to null in Unity, so it is
            // rebuilt rather than returned.
            if (cache.TryGetValue(radius, out var sprite) && sprite != null)
                return sprite;

            sprite = Build(radius, edgeOnly);
            cache[radius] = sprite;
            return sprite;
        }

        private static Sprite Build(int radius, bool edgeOnly)
        {
            // A 2px transparent margin gives the outside antialiased edge one
            // full pixel of headroom; the center remains one white pixel.
            int margin = radius + 2;
            // The odd size with margin-wide 9-slice borders leaves a single stretchable centre row
            // and column. Example: radius 8 gives margin 10 and a 21x21 texture.
            int size = margin * 2 + 1;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = edgeOnly ? $"RanUiRim{radius}" : $"RanUiPlate{radius}",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[size * size];
            float center = size * 0.5f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy are pixel-centre distances from the texture centre, which folds
                    // all four corners into one quadrant.
                    float dx = Mathf.Abs(x + 0.5f - center);
                    float dy = Mathf.Abs(y + 0.5f - center);

                    // Signed distance to a square whose corners are cut at 45°:
                    // the larger of the straight-edge and the diagonal distance.
                    float distance = Mathf.Max(Mathf.Max(dx - center, dy - center),
                        (dx + dy - (2f * center - radius)) * 0.70710677f);
                    // This gives a one-pixel antialiasing ramp. A pixel centre 0.5px inside the
                    // edge is opaque, and one 0.5px outside is transparent.
                    float coverage = Mathf.Clamp01(0.5f - distance);
                    if (edgeOnly)
                        coverage *= Mathf.Clamp01((distance + RimWidth) / RimWidth);

                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply();

            // Borders equal the margin, so the corners keep their pixel size at any rect size and
            // only the centre pixel stretches.
            return Sprite.Create(
                tex,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                100f,
                0,
                SpriteMeshType.Tight,
                new Vector4(margin, margin, margin, margin));
        }
    }

    /// <summary>Multiplies an Image's existing tint over its own vertical extent.</summary>
    [RequireComponent(typeof(Graphic))]
    public sealed class RanUiVerticalFade : BaseMeshEffect
    {
        public float TopAlpha = 1f;
        public float BottomAlpha;

        public override void ModifyMesh(VertexHelper helper)
        {
            if (!IsActive() || helper == null || helper.currentVertCount == 0)
                return;

            var rect = graphic.rectTransform.rect;
            // A zero-height rect has no vertical extent to fade over, so the mesh is left
            // unchanged.
            if (rect.height <= Mathf.Epsilon)
                return;

            var vertex = new UIVertex();
            for (int i = 0; i < helper.currentVertCount; i++)
            {
                helper.PopulateUIVertex(ref vertex, i);
                // This runs from 0 at the rect's bottom to 1 at its top, and the result multiplies
                // the existing vertex alpha. Example: TopAlpha 0.13 turns alpha 255 at the top
                // into 33.
                float normalised = Mathf.InverseLerp(rect.yMin, rect.yMax, vertex.position.y);
                var color = vertex.color;
                color.a = (byte)Mathf.RoundToInt(color.a * Mathf.Clamp01(
                    Mathf.Lerp(BottomAlpha, TopAlpha, normalised)));
                vertex.color = color;
                helper.SetUIVertex(vertex, i);
            }
        }
    }
}
