/*
 * Expands printf-like placeholders in a format string against an argument array, writing every
 * number in the invariant culture. Boost scans the format once. It sends %N% placeholders to Plain
 * and %N$…letter placeholders to Spec. Plain passes floats and doubles through CutZero, so whole
 * values lose their trailing zeros, and Spec falls back to Plain for anything that is not a float
 * or double.
 */
using System;
using System.Globalization;
using System.Text;

namespace RanUnityClient.World
{
    public static class RanTextFormat
    {
        /// <summary>
        /// Argument numbers are 1-based, and 0 or a number past the end of args yields an empty
        /// string. Example: "Hit %1% for %2$.2f" with (5, 3.14159f) gives "Hit 5 for 3.14".
        /// </summary>
        public static string Boost(string format, params object[] args)
        {
            if (string.IsNullOrEmpty(format))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(format.Length + 16);
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if (c != '%')
                {
                    sb.Append(c);
                    continue;
                }
                if (i + 1 >= format.Length)
                {
                    sb.Append('%');
                    break;
                }
                char n = format[i + 1];
                if (n == '%')
                {
                    sb.Append('%');
                    i++;
                    continue;
                }
                int num = i + 1;
                while (num < format.Length && char.IsDigit(format[num]))
                {
                    num++;
                }
                // A % followed by a non-digit is copied as it is, and the next character is
                // handled normally.
                if (num == i + 1)
                {
                    sb.Append('%');
                    continue;
                }
                int index = int.Parse(format.Substring(i + 1, num - i - 1), CultureInfo.InvariantCulture);
                object value = (index >= 1 && args != null && index <= args.Length) ? args[index - 1] : null;
                if (num < format.Length && format[num] == '%')
                {
                    sb.Append(Plain(value));
                    i = num;
                    continue;
                }
                if (num < format.Length && format[num] == '$')
                {
                    int spec = num + 1;
                    // The precision runs up to the first letter, which is consumed but not
                    // checked. With no letter, the rest of the format becomes the precision and
                    // scanning ends.
                    while (spec < format.Length && !char.IsLetter(format[spec]))
                    {
                        spec++;
                    }
                    sb.Append(Spec(value, format.Substring(num + 1, spec - num - 1)));
                    i = spec;
                    continue;
                }
                // Digits followed by neither % nor $ emit only the %, and the loop then copies the
                // digits as text, so "%3x" stays "%3x".
                sb.Append('%');
            }
            return sb.ToString();
        }

        public static string Plain(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value is float)
            {
                float f = (float)value;
                return CutZero(f, 6);
            }
            if (value is double)
            {
                double d = (double)value;
                // Doubles are narrowed to float before trimming.
                return CutZero((float)d, 6);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Spec(object value, string precision)
        {
            // Places come from the digits after the first dot and default to 0: ".2" gives F2, "5"
            // gives F0.
            int places = 0;
            int dot = precision.IndexOf('.');
            if (dot >= 0 && dot + 1 < precision.Length)
            {
                int.TryParse(precision.Substring(dot + 1), out places);
            }
            if (value is float)
            {
                return ((float)value).ToString("F" + places, CultureInfo.InvariantCulture);
            }
            if (value is double)
            {
                return ((double)value).ToString("F" + places, CultureInfo.InvariantCulture);
            }
            return Plain(value);
        }

        /// <summary>
        /// 2.5f with 6 decimals gives "2.500000", then "2.5", and 3f gives "3". With 0 decimals
        /// there is no dot, and the text is returned as formatted.
        /// </summary>
        public static string CutZero(float value, int decimals)
        {
            string s = value.ToString("F" + decimals, CultureInfo.InvariantCulture);
            if (!s.Contains("."))
            {
                return s;
            }
            s = s.TrimEnd('0').TrimEnd('.');
            return (s == string.Empty || s == "-") ? "0" : s;
        }
    }
}
