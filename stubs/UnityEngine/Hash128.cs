// Engine stand-in (not Unity): a 128-bit hash, written and parsed as 32 hex digits.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Hash128 : IEquatable<Hash128>
    {
        ulong m_u64_0, m_u64_1;
        public Hash128(ulong u64_0, ulong u64_1) { m_u64_0 = u64_0; m_u64_1 = u64_1; }

        /// <summary>Reads up to 32 hex digits; the digits are the bytes of the two halves in order.</summary>
        public static Hash128 Parse(string hashString)
        {
            var hex = (hashString ?? "").PadRight(32, '0');
            ulong Half(int at)
            {
                ulong v = 0;
                for (int i = 7; i >= 0; i--)
                    v = v << 8 | (byte.TryParse(hex.Substring(at + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b) ? b : (byte)0);
                return v;
            }
            return new Hash128(Half(0), Half(16));
        }

        public override string ToString()
        {
            var s = new System.Text.StringBuilder(32);
            foreach (var half in new[] { m_u64_0, m_u64_1 })
                for (int i = 0; i < 8; i++) s.Append(((byte)(half >> (i * 8))).ToString("x2"));
            return s.ToString();
        }
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
        public bool Equals(Hash128 o) => m_u64_0 == o.m_u64_0 && m_u64_1 == o.m_u64_1;
        public override bool Equals(object o) => o is Hash128 h && Equals(h);
        public override int GetHashCode() => HashCode.Combine(m_u64_0, m_u64_1);
    }
}
