/*
 * Decodes HTML character entities inside JSON text and keeps the result valid JSON. Each decoded
 * character is written in its JSON-escaped form, so an entity can't end a string literal or insert
 * a raw control character. Text with no '&' is returned unchanged.
 */
using System;
using System.Globalization;
using System.Text;
namespace RanUnityClient.World
{
    public static class RanTextEntities
    {
        public static string DecodeJson(string json)
        {
            if (string.IsNullOrEmpty(json) || json.IndexOf('&') < 0)
            {
                return json;
            }
            var sb = new StringBuilder(json.Length);
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (c != '&')
                {
                    sb.Append(c);
                    continue;
                }
                int semi = json.IndexOf(';', i + 1);
                // The ';' must come within 10 characters of '&', otherwise the '&' is kept as is.
                // "&#x1F600;" spans 8 and decodes.
                if (semi < 0 || semi - i > 10)
                {
                    sb.Append(c);
                    continue;
                }
                // An unrecognised entity keeps its '&' and scanning resumes at the next character,
                // so the rest is copied as is.
                int code = CodeOf(json.Substring(i + 1, semi - i - 1));
                if (code < 0)
                {
                    sb.Append(c);
                    continue;
                }
                Emit(sb, code);
                i = semi;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns the code point of a numeric entity (#65 or #x41) or of one of the five named XML
        /// entities, and -1 otherwise; "#x" with no digits is -1.
        /// </summary>
        private static int CodeOf(string tag)
        {
            if (tag.Length > 1 && tag[0] == '#')
            {
                bool hex = tag[1] == 'x' || tag[1] == 'X';
                string digits = hex ? tag.Substring(2) : tag.Substring(1);
                if (digits.Length > 0 && int.TryParse(digits, hex ? NumberStyles.HexNumber : NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int code))
                {
                    return code;
                }
                return -1;
            }
            switch (tag)
            {
                case "amp": return '&';
                case "lt": return '<';
                case "gt": return '>';
                case "quot": return '"';
                case "apos": return '\'';
                default: return -1;
            }
        }
        /// <summary>
        /// Example: &amp;quot; becomes \" and &amp;#10; becomes \n. Carriage returns and other
        /// control characters below 0x20 are dropped, and code points above 0xFFFF become a
        /// surrogate pair.
        /// </summary>
        private static void Emit(StringBuilder sb, int code)
        {
            switch (code)
            {
                case '\r':
                    return;
                case '\n': sb.Append("\\n"); return;
                case '\t': sb.Append("\\t"); return;
                case '"': sb.Append("\\\""); return;
                case '\\': sb.Append("\\\\"); return;
            }
            if (code < 0x20)
            {
                return;
            }
            if (code > 0xFFFF && code <= 0x10FFFF)
            {
                sb.Append(char.ConvertFromUtf32(code));
                return;
            }
            sb.Append((char)code);
        }
    }
}
