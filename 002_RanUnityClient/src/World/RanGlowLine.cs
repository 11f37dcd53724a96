/*
 * Styles LineRenderers as glowing beams. Each call gives the line a new material whose texture
 * holds a cross-section with a bright core and a soft halo in the requested tint. Textures are
 * built in code and cached per colour, the shader is found once and reused, and materials made
 * here are tracked so that the next Apply on the same line destroys the previous one. It also
 * builds one shared, tileable curtain texture that is bright at the bottom and fades upward in
 * uneven columns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanGlowLine
    {
        public const float WidthScale = 3f;

        private static Texture2D curtainTex;
        private static readonly HashSet<Material> appliedMaterials = new HashSet<Material>();
        private static Shader shader;
        private static bool additive;

        private static Shader GlowShader()
        {
            // The result is cached; if no shader was found at all, the search runs again on the
            // next call.
            if (shader != null) return shader;
            shader = Shader.Find("RAN/EffectVertexColor");
            // Additive settings are used only with the effect shader; the fallback shaders just
            // get a white colour.
            additive = shader != null;
            if (shader == null)
                shader = Shader.Find("Sprites/Default")
                         ?? Shader.Find("Universal Render Pipeline/Unlit")
                         ?? Shader.Find("Unlit/Color");
            return shader;
        }

        public static Material NewMaterial(Texture2D tex)
        {
            var m = new Material(GlowShader());
            m.mainTexture = tex;
            if (additive)
            {
                m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                // Blending source alpha with One adds the line's light on top of the scene, so
                // overlapping lines get brighter.
                m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                m.SetFloat("_ZWrite", 0f);
                m.SetFloat("_AlphaRef", -1f);
                m.SetFloat("_SwizzleUV", 0f);        // do NOT swap u and v
                m.SetColor("_BaseColor", Color.white);
            }
            else
            {
                m.color = Color.white;
            }
            // A queue of 3100 comes after the default transparent queue of 3000, so these lines
            // draw after ordinary transparent objects.
            m.renderQueue = 3100;
            return m;
        }

        private static readonly System.Collections.Generic.Dictionary<int, Texture2D> lineTex =
            new System.Collections.Generic.Dictionary<int, Texture2D>();

        private static Texture2D LineTexture(Color tint)
        {
            // Red, green and blue are packed into 8 bits each, and alpha is not part of the key,
            // so tints that differ only in alpha share one texture. For example, (1, 0.5, 0) gives
            // 255<<16 | 127<<8 | 0.
            int key = ((int)(tint.r * 255f) << 16) | ((int)(tint.g * 255f) << 8) | (int)(tint.b * 255f);
            // The null check also catches a cached texture that has since been destroyed, which is
            // then rebuilt.
            if (lineTex.TryGetValue(key, out var t) && t != null) return t;

            const int H = 64;
            const int W = 4;
            t = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "ranGlowLine",
            };
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            {
                // v runs from about -0.5 at the first row to 0.5 at the last, so the profile peaks
                // across the middle of the line's width.
                float v = (y + 0.5f) / H - 0.5f;
                float core = Mathf.Exp(-(v * v) / 0.00405f);
                float halo = Mathf.Exp(-(v * v) / 0.0578f) * 0.55f;
                float a = Mathf.Clamp01(core + halo);
                // The colour moves toward white where the core is strong: at the centre the core
                // is 1, so the colour is 85% white, while the edges keep the tint.
                var c = Color.Lerp(tint, Color.white, core * 0.85f);
                c.a = a;
                for (int x = 0; x < W; x++) px[y * W + x] = c;
            }
            t.SetPixels(px);
            // Dropping the readable copy frees the CPU-side pixels once they have been uploaded.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            lineTex[key] = t;
            return t;
        }

        // Memoised - built once.
        public static Texture2D CurtainTexture()
        {
            if (curtainTex != null) return curtainTex;

            const int W = 64, H = 32;
            curtainTex = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "ranGlowCurtain",
            };
            var px = new Color[W * H];
            // A fixed seed gives the same curtain on every run.
            var rng = new System.Random(0x451);
            var noise = new float[W];
            for (int x = 0; x < W; x++) noise[x] = (float)rng.NextDouble();

            for (int y = 0; y < H; y++)
            {
                float vert = (y + 0.5f) / H;
                float fade = Mathf.Pow(1f - vert, 1.3f);   // bright at the base, fading upward
                for (int x = 0; x < W; x++)
                {
                    // Press the noise so the curtain stands in columns rather than
                    // flickering randomly per pixel.
                    float col = (noise[(x + W - 1) % W] + noise[x] * 2f + noise[(x + 1) % W]) * 0.25f;
                    // The neighbour indices wrap around, so the left and right edges match when
                    // the texture repeats. Alpha stays between 45% and 100% of the vertical fade.
                    float a = fade * (0.45f + 0.55f * col);
                    px[y * W + x] = new Color(1f, 1f, 1f, a);
                }
            }
            curtainTex.SetPixels(px);
            curtainTex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return curtainTex;
        }

        public static void Apply(LineRenderer line, Color tint)
        {
            if (line == null) return;
            // Read before the new material is assigned, so the previous material can be checked
            // against the tracked set below.
            var old = line.sharedMaterial;
            line.material = NewMaterial(LineTexture(tint));
            appliedMaterials.Add(line.sharedMaterial);
            // A previous material made here is destroyed so that repeated calls don't pile up materials.
            if (old != null && appliedMaterials.Remove(old)) Object.Destroy(old);

            // Stretch the texture over the whole line rather than tiling it per segment.
            line.textureMode = LineTextureMode.Stretch;

            // Round ends so the joins between segments don't show a seam.
            line.numCapVertices = Mathf.Max(line.numCapVertices, 2);
            line.numCornerVertices = Mathf.Max(line.numCornerVertices, 2);

            // The colour is white because the tint is already in the texture. Alpha is raised by
            // 10%, so 0.5 becomes 0.55, capped at 1.
            var c = new Color(1f, 1f, 1f, Mathf.Clamp01(tint.a * 1.1f));
            line.startColor = line.endColor = c;
        }
    }
}
