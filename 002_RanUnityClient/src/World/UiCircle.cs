/*
 * Builds white circle sprites once per session and caches them, so every caller of Disc or Ring
 * shares the same sprite object. Build draws each pixel's alpha from its distance to the texture
 * centre, with a short soft edge, and leaves the colour white so an Image can tint it.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    // Anti-aliased circle sprites built at runtime. Both the virtual joystick
    // and other circular controls use these, so they share one look.
    public static class UiCircle
    {
        /// <summary>
        /// Null until first requested; the accessor below fills it on demand.
        /// </summary>
        private static Sprite disc;
        private static Sprite ring;

        public static Sprite Disc()
        {
            if (disc == null)
            {
                // A filled disc ignores ringThickness, since only the hollow branch reads the
                // inner edge.
                disc = Build(128, hollow: false, ringThickness: 0f);
            }
            return disc;
        }

        public static Sprite Ring()
        {
            if (ring == null)
            {
                ring = Build(128, hollow: true, ringThickness: 0.14f);
            }
            return ring;
        }

        private static Sprite Build(int size, bool hollow, float ringThickness)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            const float featherPixels = 1.5f;
            float outer = size * 0.5f;
            // For the ring, size 128 and thickness 0.14 give outer 64 and inner 64 × 0.86 − 1 =
            // 54.04, so the band is about ten pixels wide.
            float inner = outer * (1f - ringThickness) - 1f;
            var pixels = new Color32[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Measuring from the pixel centre (x + 0.5) keeps the circle symmetric in an
                    // even-sized texture.
                    float dx = x + 0.5f - outer;
                    float dy = y + 0.5f - outer;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    float alpha;
                    if (!hollow)
                    {
                        // Alpha fades to zero over featherPixels; for example, a pixel at distance
                        // 63 from the centre gets (64 − 63) / 1.5 ≈ 0.67, which is byte 170.
                        alpha = Mathf.Clamp01((outer - dist) / featherPixels);
                    }
                    else
                    {
                        float fromOuter = Mathf.Clamp01((outer - dist) / featherPixels);
                        float fromInner = Mathf.Clamp01((dist - inner) / featherPixels);
                        // Taking the smaller of the two fades makes the band soft on both its
                        // outer and inner edges.
                        alpha = Mathf.Min(fromOuter, fromInner);
                    }

                    byte a = (byte)Mathf.RoundToInt(alpha * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            }

            texture.SetPixels32(pixels);
            // No mipmaps are generated, and the texture stays readable.
            texture.Apply(false, false);

            // The pivot is at the centre, at 100 pixels per unit.
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, size, size),
                new Vector2(0.5f, 0.5f),
                100f);
        }
    }
}
