// Stands in for the game server that the client talks to. It is NOT the real game server.
// Frames.cs: the wire helpers — framing, a little-endian payload writer, and the credential
// fields' XXTEA decryption (the client's RanTeaCipher only encrypts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>[u32 size][u32 type][payload], little-endian, size = 8 + payload length.</summary>
    public static class Frames
    {
        public const int MaxFrame = 1 << 20;

        public static byte[] Build(uint type, byte[] payload)
        {
            payload ??= Array.Empty<byte>();
            var frame = new byte[8 + payload.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0), (uint)frame.Length);
            BitConverter.TryWriteBytes(frame.AsSpan(4), type);
            Buffer.BlockCopy(payload, 0, frame, 8, payload.Length);
            return frame;
        }

        public static string Name(uint type)
        {
            string n = Enum.GetName(typeof(NetMsgType), type);
            return n == null ? type.ToString() : type + " " + n.Replace("NET_MSG_", "");
        }
    }

    /// <summary>
    /// Collects bytes as they arrive and hands back whole frames: a frame may be split over reads
    /// and one read may hold several frames.
    /// </summary>
    public sealed class FrameReader
    {
        private byte[] buf = new byte[8192];
        private int len;

        public void Append(byte[] data, int count)
        {
            if (len + count > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, len + count));
            Buffer.BlockCopy(data, 0, buf, len, count);
            len += count;
        }

        /// <summary>Next whole frame, or false. Throws on a size below 8 or above MaxFrame.</summary>
        public bool TryNext(out uint type, out byte[] payload)
        {
            type = 0; payload = null;
            if (len < 8) return false;
            uint size = BitConverter.ToUInt32(buf, 0);
            if (size < 8 || size > Frames.MaxFrame) throw new InvalidDataException($"bad frame size {size}");
            if (len < size) return false;
            type = BitConverter.ToUInt32(buf, 4);
            payload = new byte[size - 8];
            Buffer.BlockCopy(buf, 8, payload, 0, payload.Length);
            Buffer.BlockCopy(buf, (int)size, buf, 0, len - (int)size);
            len -= (int)size;
            return true;
        }
    }

    /// <summary>Little-endian payload writer.</summary>
    public sealed class Pw
    {
        private readonly MemoryStream ms = new MemoryStream();
        private readonly BinaryWriter w;
        public Pw() { w = new BinaryWriter(ms); }
        public Pw I32(int v) { w.Write(v); return this; }
        public Pw U16(int v) { w.Write((ushort)Math.Clamp(v, 0, 65535)); return this; }
        public Pw U8(int v) { w.Write((byte)v); return this; }
        public Pw I64(long v) { w.Write(v); return this; }
        public Pw F32(float v) { w.Write(v); return this; }
        public Pw Raw(byte[] b) { w.Write(b); return this; }
        /// <summary>Fixed-length RanThaiText field, NUL-terminated (at most len-1 bytes of text).</summary>
        public Pw Fixed(string s, int len)
        {
            var field = new byte[len];
            byte[] b = RanThaiText.GetBytes(s);
            Buffer.BlockCopy(b, 0, field, 0, Math.Min(b.Length, len - 1));
            w.Write(field);
            return this;
        }
        /// <summary>u16 byte length + UTF-8.</summary>
        public Pw Str16(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            w.Write((ushort)b.Length);
            w.Write(b);
            return this;
        }
        /// <summary>i32 byte length + UTF-8.</summary>
        public Pw Str32(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            w.Write(b.Length);
            w.Write(b);
            return this;
        }
        public byte[] ToArray() { w.Flush(); return ms.ToArray(); }
    }

    /// <summary>Bounds-checked little-endian payload reader; a short read throws.</summary>
    public sealed class Pr
    {
        private readonly byte[] p;
        public int At;
        public Pr(byte[] payload, int start = 0) { p = payload; At = start; }
        public int Left => p.Length - At;
        private int Need(int n) { if (At + n > p.Length) throw new InvalidDataException("payload too short"); int a = At; At += n; return a; }
        public int I32() => BitConverter.ToInt32(p, Need(4));
        public uint U32() => BitConverter.ToUInt32(p, Need(4));
        public long I64() => BitConverter.ToInt64(p, Need(8));
        public ushort U16() => BitConverter.ToUInt16(p, Need(2));
        public byte U8() => p[Need(1)];
        public float F32() => BitConverter.ToSingle(p, Need(4));
        public byte[] Bytes(int n) { int a = Need(n); var b = new byte[n]; Buffer.BlockCopy(p, a, b, 0, n); return b; }
        public string Str16() { int n = U16(); return Encoding.UTF8.GetString(p, Need(n), n); }
        public string Str32() { int n = I32(); if (n <= 0) return ""; return Encoding.UTF8.GetString(p, Need(n), n); }
    }

    /// <summary>
    /// The credential fields are XXTEA-encrypted by RanTeaCipher with the client's fixed key.
    /// This is the inverse, checked by encrypting the result again with the client's own code.
    /// </summary>
    public static class Tea
    {
        private static readonly uint[] Key = Words(Encoding.ASCII.GetBytes("YOUR-16-CHAR-KEY"), 16);

        /// <summary>
        /// The plaintext bytes of an EncryptFixedString/EncryptFixedBytes field of length L, or null
        /// if the field is not such an encryption. The word count is taken from the last non-zero
        /// byte (minimum 2); larger counts are tried too, since a ciphertext may end in zero bytes.
        /// </summary>
        public static byte[] Recover(byte[] payload, int offset, int length)
        {
            var field = new byte[length];
            Buffer.BlockCopy(payload, offset, field, 0, length);
            int last = length - 1;
            while (last >= 0 && field[last] == 0) last--;
            if (last < 0) return null;
            for (int n = Math.Max(2, (last + 4) / 4); n * 4 <= length; n++)
            {
                var block = new byte[n * 4];
                Buffer.BlockCopy(field, 0, block, 0, Math.Min(block.Length, length));
                byte[] plain = Bytes(Decrypt(Words(block, block.Length)));
                int end = plain.Length;
                while (end > 0 && plain[end - 1] == 0) end--;
                if (end >= length) continue;
                Array.Resize(ref plain, end);
                if (Same(RanTeaCipher.EncryptFixedBytes(plain, length), field)) return plain;
            }
            return null;
        }

        public static bool FieldEquals(byte[] payload, int offset, byte[] expected)
        {
            for (int i = 0; i < expected.Length; i++)
                if (offset + i >= payload.Length || payload[offset + i] != expected[i]) return false;
            return true;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static uint[] Decrypt(uint[] v)
        {
            int n = v.Length;
            uint rounds = (uint)(6 + 52 / n);
            uint sum = unchecked(rounds * 0x9e3779b9u);
            uint y = v[0], z;
            while (rounds-- > 0)
            {
                uint e = sum >> 2 & 3u;
                int p;
                for (p = n - 1; p > 0; p--)
                {
                    z = v[p - 1];
                    y = v[p] -= (z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ (sum ^ y) + (Key[(p & 3) ^ e] ^ z);
                }
                z = v[n - 1];
                y = v[0] -= (z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ (sum ^ y) + (Key[(p & 3) ^ e] ^ z);
                sum -= 0x9e3779b9u;
            }
            return v;
        }

        private static uint[] Words(byte[] b, int count)
        {
            var w = new uint[count / 4];
            for (int i = 0; i < w.Length; i++) w[i] = BitConverter.ToUInt32(b, i * 4);
            return w;
        }

        private static byte[] Bytes(uint[] w)
        {
            var b = new byte[w.Length * 4];
            for (int i = 0; i < w.Length; i++) BitConverter.TryWriteBytes(b.AsSpan(i * 4), w[i]);
            return b;
        }
    }
}
