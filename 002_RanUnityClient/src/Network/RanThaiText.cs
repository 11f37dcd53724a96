/*
 * Converts between strings and a single-byte Thai encoding. Bytes below 0x80 are ASCII, and bytes
 * 0xA1–0xFB map to Unicode by adding 0x0D60.
 */
using System;
using System.Text;

namespace RanUnityClient.Network
{
    public static class RanThaiText
    {
        private const int ThaiByteFirst = 0xA1;
        private const int ThaiByteLast = 0xFB;
        private const int ByteToUnicode = 0x0D60;

        public static byte[] GetBytes(string value)
        {
            if (string.IsNullOrEmpty(value)) return Array.Empty<byte>();
            var bytes = new byte[value.Length];
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch < 0x80) { bytes[i] = (byte)ch; continue; }
                // For example, U+0E01 minus 0x0D60 gives 0xA1. Each char becomes exactly one byte,
                // and characters outside ASCII and the mapped range become '?'.
                int b = ch - ByteToUnicode;
                bytes[i] = (b >= ThaiByteFirst && b <= ThaiByteLast) ? (byte)b : (byte)'?';
            }
            return bytes;
        }

        public static string GetString(byte[] data, int offset, int length)
        {
            // Reading stops at the first zero byte or at offset + length, clamped to the array.
            // Bytes 0x80–0xA0 and 0xFC–0xFF are dropped without a replacement.
            if (data == null || length <= 0 || offset >= data.Length) return string.Empty;
            int end = Math.Min(data.Length, offset + length);
            var sb = new StringBuilder(end - offset);
            for (int i = offset; i < end; i++)
            {
                byte b = data[i];
                if (b == 0) break;
                if (b < 0x80) sb.Append((char)b);
                else if (b >= ThaiByteFirst && b <= ThaiByteLast) sb.Append((char)(b + ByteToUnicode));
            }
            return sb.ToString();
        }
    }
}
