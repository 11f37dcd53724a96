// Engine stand-in (not Unity): fonts, TextMesh, and the text generator. No glyphs are rasterised: each character has a
// plain advance from its kind (wide CJK/Hangul = the font size, Thai marks = 0, space, other), so layout gets sane numbers.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public struct CharacterInfo
    {
        public int advance { get; set; }
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// Never raised in this stub, since no glyph texture exists; Unity raises it when the
        /// texture of a dynamic font is rebuilt.
        /// </summary>
        public static event Action<Font> textureRebuilt;

        public Font() { }
        public Font(string name) { this.name = name; }

        public int fontSize { get; private set; }
        /// <summary>
        /// Always true here; Unity gives false for a font imported with a fixed set of characters.
        /// </summary>
        public bool dynamic => true;
        public Material material { get; set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { fontSize = size };

        /// <summary>
        /// Does nothing here; Unity renders the requested characters into the font texture so that
        /// GetCharacterInfo can find them.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
        /// <summary>
        /// Always returns true with a computed advance here; Unity returns false for a character
        /// that has not been requested into the texture yet.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            int s = size > 0 ? size : fontSize > 0 ? fontSize : 14;
            info = new CharacterInfo { advance = Mathf.RoundToInt(Advance(ch, s)) };
            return true;
        }

        /// <summary>The advance of a character at a pixel size.</summary>
        internal static float Advance(char c, float size)
        {
            if (c >= '\u0e31' && (c == '\u0e31' || (c >= '\u0e34' && c <= '\u0e3a') || (c >= '\u0e47' && c <= '\u0e4e'))) return 0f;
            if ((c >= '\u1100' && c <= '\u115f') || (c >= '\u2e80' && c <= '\ua4cf') || (c >= '\uac00' && c <= '\ud7a3') ||
                (c >= '\uf900' && c <= '\ufaff') || (c >= '\uff00' && c <= '\uff60') || (c >= '\uffe0' && c <= '\uffe6')) return size;
            if (c == ' ') return size * 0.28f;
            if (c == '\t') return size * 1.12f;
            return size * 0.55f;
        }
        /// <summary>
        /// A fixed 1.15 times the size here, while Unity takes the line height from the font's own
        /// metrics.
        /// </summary>
        internal static float LineHeight(float size) => Mathf.Ceil(size * 1.15f);
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public struct UIVertex
    {
        public Vector3 position, normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255), normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) };
    }

    public struct UICharInfo { public Vector2 cursorPos; public float charWidth; }
    public struct UILineInfo { public int startCharIdx; public int height; public float topY; public float leading; }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public TextAnchor textAnchor;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    /// <summary>Lays text out in pixels, relative to the pivot of a rectangle of generationExtents: one UICharInfo per
    /// character of the string (rich-text tags have no width), lines broken at '\n' and, when wrapping, between words.</summary>
    public sealed class TextGenerator
    {
        static readonly Regex Tag = new Regex(@"</?(?:b|i|color|size|material|quad)(?:=[^>]*)?(?:\s[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        readonly List<UICharInfo> m_chars = new List<UICharInfo>();
        readonly List<UILineInfo> m_lines = new List<UILineInfo>();
        string m_last;
        TextGenerationSettings m_lastSettings;

        public IList<UICharInfo> characters => m_chars;
        public IList<UILineInfo> lines => m_lines;
        public int lineCount => m_lines.Count;
        public int characterCount => m_chars.Count;
        public Rect rectExtents { get; private set; }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            float w = 0f;
            foreach (var l in Layout(str, settings, null, null)) w = Math.Max(w, l.width);
            return w;
        }
        public float GetPreferredHeight(string str, TextGenerationSettings settings) =>
            Layout(str, settings, null, null).Count * LineStep(settings);

        public bool Populate(string str, TextGenerationSettings settings)
        {
            if (str == m_last && settings.Equals(m_lastSettings) && m_lines.Count > 0) return true;
            m_last = str; m_lastSettings = settings;
            m_chars.Clear(); m_lines.Clear();
            Layout(str ?? "", settings, m_chars, m_lines);
            return true;
        }
        internal void Invalidate() => m_last = null;

        static float Size(TextGenerationSettings s) => Math.Max(1, s.fontSize) * (s.scaleFactor > 0f ? s.scaleFactor : 1f);
        static float LineStep(TextGenerationSettings s) => Font.LineHeight(Size(s)) * (s.lineSpacing > 0f ? s.lineSpacing : 1f);

        struct Line { public int start, end; public float width; }

        static List<Line> Layout(string str, TextGenerationSettings s, List<UICharInfo> chars, List<UILineInfo> lines)
        {
            str ??= "";
            float size = Size(s);
            var adv = new float[str.Length];
            var zero = new bool[str.Length];
            if (s.richText) foreach (Match m in Tag.Matches(str)) for (int i = m.Index; i < m.Index + m.Length; i++) zero[i] = true;
            for (int i = 0; i < str.Length; i++) adv[i] = zero[i] || str[i] == '\n' ? 0f : Font.Advance(str[i], size);

            bool wrap = s.horizontalOverflow == HorizontalWrapMode.Wrap && s.generationExtents.x > 0f;
            float max = s.generationExtents.x;
            var result = new List<Line>();
            int start = 0;
            float width = 0f;
            int lastBreak = -1;
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '\n') { result.Add(new Line { start = start, end = i + 1, width = width }); start = i + 1; width = 0f; lastBreak = -1; continue; }
                if (wrap && width + adv[i] > max && i > start && adv[i] > 0f && str[i] != ' ')
                {
                    int cut = lastBreak > start ? lastBreak : i;
                    float w = 0f;
                    for (int j = start; j < cut; j++) w += adv[j];
                    result.Add(new Line { start = start, end = cut, width = w });
                    start = cut; width = 0f; lastBreak = -1;
                    for (int j = start; j < i; j++) width += adv[j];
                }
                width += adv[i];
                if (str[i] == ' ') lastBreak = i + 1;
            }
            result.Add(new Line { start = start, end = str.Length, width = width });
            if (chars == null) return result;

            float step = LineStep(s), lh = Font.LineHeight(size), total = result.Count * step;
            Vector2 ext = s.generationExtents;
            int h = (int)s.textAnchor % 3, v = (int)s.textAnchor / 3;
            float left = -s.pivot.x * ext.x, top = (1f - s.pivot.y) * ext.y;
            float y = top - (ext.y - total) * v * 0.5f;
            foreach (var l in result)
            {
                float x = left + (ext.x - l.width) * h * 0.5f;
                lines.Add(new UILineInfo { startCharIdx = l.start, height = (int)lh, topY = y, leading = step - lh });
                for (int i = l.start; i < l.end; i++)
                {
                    chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = adv[i] });
                    x += adv[i];
                }
                y -= step;
            }
            return result;
        }
    }
}
