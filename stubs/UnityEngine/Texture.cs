// Engine stand-in (not Unity): textures hold their pixels in memory; PNG/JPEG decoding and PNG encoding are real.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, ETC2_RGBA8 = 47, ASTC_6x6 = 50, R8 = 63,
    }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual bool isReadable => false;

        /// <summary>The colour at (x, y) with this texture's wrap mode; null when the texture holds no pixels.</summary>
        internal virtual Color? Sample(int x, int y) => null;

        internal static int Wrap(int i, int n, TextureWrapMode mode)
        {
            if (n <= 0) return 0;
            switch (mode)
            {
                case TextureWrapMode.Repeat: i %= n; return i < 0 ? i + n : i;
                case TextureWrapMode.Mirror:
                    int p = ((i % (2 * n)) + 2 * n) % (2 * n);
                    return p < n ? p : 2 * n - 1 - p;
                default: return i < 0 ? 0 : i >= n ? n - 1 : i;
            }
        }
    }

    public class Texture2D : Texture
    {
        Color32[] m_px32;
        Color[] m_pxF;
        bool m_readable = true;
        bool m_mip;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            // linear is ignored: no colour-space flag is kept and pixel values are stored as
            // given, unlike Unity, which marks the texture as linear.
            Init(width, height, textureFormat, mipChain);
        }

        void Init(int w, int h, TextureFormat f, bool mip)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture dimensions must not be negative");
            m_width = w; m_height = h; format = f;
            m_px32 = null; m_pxF = null;
            m_mip = mip;
        }

        public TextureFormat format { get; private set; }
        public override bool isReadable => m_readable;

        static bool IsFloat(TextureFormat f) => f == TextureFormat.RFloat || f == TextureFormat.RGFloat || f == TextureFormat.RGBAFloat || f == TextureFormat.RHalf || f == TextureFormat.RGHalf || f == TextureFormat.RGBAHalf;
        /// <summary>
        /// Only drops channels, and values keep full precision in Color32 or Color, so RGB565 and
        /// the compressed formats are not rounded as Unity's formats are. Compressed formats also
        /// accept SetPixel here, which Unity does not allow.
        /// </summary>
        static Color Quantize(TextureFormat f, Color c)
        {
            switch (f)
            {
                case TextureFormat.RGB24: case TextureFormat.RGB565: return new Color(c.r, c.g, c.b, 1f);
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, c.a);
                case TextureFormat.R8: case TextureFormat.R16: case TextureFormat.RFloat: case TextureFormat.RHalf: return new Color(c.r, 0f, 0f, 1f);
                case TextureFormat.RGFloat: case TextureFormat.RGHalf: return new Color(c.r, c.g, 0f, 1f);
                default: return c;
            }
        }

        void CheckReadable()
        {
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }
        void Alloc()
        {
            if (m_px32 != null || m_pxF != null) return;
            if (IsFloat(format)) m_pxF = new Color[m_width * m_height];
            else m_px32 = new Color32[m_width * m_height];
        }
        Color Get(int i) { Alloc(); return m_pxF != null ? m_pxF[i] : (Color)m_px32[i]; }
        void Put(int i, Color c)
        {
            Alloc();
            c = Quantize(format, c);
            if (m_pxF != null) m_pxF[i] = c; else m_px32[i] = c;
        }
        internal override Color? Sample(int x, int y) => Get(Wrap(y, m_height, wrapMode) * m_width + Wrap(x, m_width, wrapMode));

        public Color GetPixel(int x, int y) { CheckReadable(); return m_width == 0 || m_height == 0 ? Color.clear : Sample(x, y).Value; }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return;
            Put(y * m_width + x, color);
        }
        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            if (m_width == 0 || m_height == 0) return Color.clear;
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            var a = Color.LerpUnclamped(Sample(x0, y0).Value, Sample(x0 + 1, y0).Value, tx);
            var b = Color.LerpUnclamped(Sample(x0, y0 + 1).Value, Sample(x0 + 1, y0 + 1).Value, tx);
            return Color.LerpUnclamped(a, b, ty);
        }

        public Color[] GetPixels() => GetPixels(0, 0, m_width, m_height);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > m_width || y + blockHeight > m_height)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = Get((y + j) * m_width + x + i);
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_width, m_height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            if (x < 0 || y < 0 || x + blockWidth > m_width || y + blockHeight > m_height) throw new ArgumentException("Texture rectangle is out of bounds");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) Put((y + j) * m_width + x + i, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32()
        {
            CheckReadable();
            var r = new Color32[m_width * m_height];
            for (int i = 0; i < r.Length; i++) r[i] = Get(i);
            return r;
        }
        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_width * m_height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_width * m_height; i++) Put(i, colors[i]);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Uploads nothing and builds no mipmaps, as the pixels already live in memory. Only
        /// makeNoLongerReadable takes effect, and unlike Unity the pixel copy is kept in memory
        /// afterwards.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_readable = false;
        }
        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, m_mip);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            CheckReadable();
            Init(width, height, format, hasMipMap);
            return true;
        }

        /// <summary>Copies from RenderTexture.active (what Graphics.Blit and GL.Clear left there) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= m_width || dy >= m_height) continue;
                    // With no active render texture this gives opaque black, since nothing is
                    // drawn, where Unity reads the rendered screen.
                    Color c = rt != null ? rt.ReadTexel(sx + i, sy + j) : Color.black;
                    Put(dy * m_width + dx, c);
                }
        }

        /// <summary>Decodes a PNG or JPEG; rows go bottom-up as the engine keeps them. False (texture unchanged) when the data is not an image.</summary>
        internal bool Decode(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Data == null) return false;
            bool jpeg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            Init(img.Width, img.Height, jpeg ? TextureFormat.RGB24 : TextureFormat.RGBA32, m_mip);
            Alloc();
            for (int y = 0; y < m_height; y++)
            {
                int src = (m_height - 1 - y) * m_width * 4;
                for (int x = 0; x < m_width; x++, src += 4)
                    m_px32[y * m_width + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            m_readable = !markNonReadable;
            return true;
        }
        public bool LoadImage(byte[] data) => Decode(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable) => Decode(data, markNonReadable);

        internal byte[] EncodePng()
        {
            CheckReadable();
            var rgba = new byte[m_width * m_height * 4];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    Color32 c = Get(y * m_width + x);
                    int d = ((m_height - 1 - y) * m_width + x) * 4;
                    rgba[d] = c.r; rgba[d + 1] = c.g; rgba[d + 2] = c.b; rgba[d + 3] = c.a;
                }
            using var ms = new MemoryStream();
            var w = new ImageWriter();
            w.WritePng(rgba, m_width, m_height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        public byte[] EncodeToPNG() => EncodePng();

        static Texture2D s_white, s_black;
        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < 16; i++) t.Put(i, c);
            return t;
        }
        public static Texture2D whiteTexture => s_white ??= Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => s_black ??= Solid("UnityBlack", new Color(0, 0, 0, 1));

        internal protected override Object CloneObject()
        {
            var t = (Texture2D)base.CloneObject();
            t.m_px32 = (Color32[])m_px32?.Clone();
            t.m_pxF = (Color[])m_pxF?.Clone();
            return t;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Decode(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Decode(data, false);
    }

    public class RenderTexture : Texture
    {
        static RenderTexture s_active;
        Color[] m_px;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // readWrite is not kept, unlike Unity, which stores it as the texture's sRGB setting.
            m_width = width; m_height = height; this.depth = depth; this.format = format;
        }

        /// <summary>The render target that ReadPixels reads from; null is the screen.</summary>
        public static RenderTexture active { get => s_active; set => s_active = value; }
        public override int width { get => m_width; set { if (m_width != value) { m_width = value; m_px = null; } } }
        public override int height { get => m_height; set { if (m_height != value) { m_height = value; m_px = null; } } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool Create() => true;
        public void Release() => m_px = null;

        internal Color ReadTexel(int x, int y) =>
            m_px == null || x < 0 || y < 0 || x >= m_width || y >= m_height ? new Color(0, 0, 0, 0) : m_px[y * m_width + x];
        internal override Color? Sample(int x, int y) => m_px == null ? (Color?)null : m_px[Wrap(y, m_height, wrapMode) * m_width + Wrap(x, m_width, wrapMode)];
        internal void Fill(Color c)
        {
            m_px = new Color[m_width * m_height];
            for (int i = 0; i < m_px.Length; i++) m_px[i] = c;
        }
        /// <summary>Blends a colour over each pixel that the function gives one for (source-over).</summary>
        internal void Draw(Func<int, int, Color?> source)
        {
            m_px ??= new Color[m_width * m_height];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    var c = source(x, y);
                    if (c == null) continue;
                    var s = c.Value; var d = m_px[y * m_width + x];
                    float a = s.a, oa = a + d.a * (1f - a);
                    m_px[y * m_width + x] = new Color(s.r * a + d.r * (1f - a), s.g * a + d.g * (1f - a), s.b * a + d.b * (1f - a), oa);
                }
        }
        /// <summary>Copies a texture's pixels in, scaled to this size (what a plain blit leaves behind).</summary>
        internal void CopyFrom(Texture src, Vector2 scale, Vector2 offset)
        {
            var px = new Color[m_width * m_height];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    float u = ((x + 0.5f) / m_width) * scale.x + offset.x, v = ((y + 0.5f) / m_height) * scale.y + offset.y;
                    var c = src == null || src.width == 0 || src.height == 0 ? null : src.Sample((int)Math.Floor(u * src.width), (int)Math.Floor(v * src.height));
                    px[y * m_width + x] = c ?? new Color(0, 0, 0, 0);
                }
            m_px = px;
        }

        static readonly System.Collections.Generic.List<RenderTexture> s_pool = new System.Collections.Generic.List<RenderTexture>();
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            for (int i = 0; i < s_pool.Count; i++)
            {
                var p = s_pool[i];
                // readWrite is not compared, so a pooled texture made with another readWrite
                // setting can come back, unlike Unity, which matches it.
                if (p && p.m_width == width && p.m_height == height && p.depth == depthBuffer && p.format == format && p.antiAliasing == antiAliasing)
                {
                    s_pool.RemoveAt(i);
                    return p;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || s_pool.Contains(temp)) return;
            if (s_active == temp) s_active = null;
            temp.m_px = null;
            s_pool.Add(temp);
        }
    }

    /// <summary>An environment map; its faces come from engine data that cannot be read here.</summary>
    public sealed class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat format, bool mipChain) { m_width = m_height = width; this.format = format; }
        public TextureFormat format { get; }
    }
}
