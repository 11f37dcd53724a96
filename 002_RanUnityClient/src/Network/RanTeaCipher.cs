/*
 * Encrypts fixed-length string and byte fields with an XXTEA-style block cipher under a 128-bit
 * key built once when the class is first used. Both public methods copy their input into a zeroed
 * buffer of the field size. EncryptInPlace then trims trailing zeros, pads, encrypts the data as
 * 32-bit words and writes the result back over the same buffer.
 */
using System;

namespace RanUnityClient.Network
{
    public static class RanTeaCipher
    {
        private const string DefaultKey = "YOUR-16-CHAR-KEY";
        /// <summary>
        /// BuildKey reads the first 16 ASCII bytes of DefaultKey, so the string must be at least 16
        /// characters long.
        /// </summary>
        private static readonly uint[] Key = BuildKey();

        public static byte[] EncryptFixedString(string value, int fixedLength)
        {
            var buffer = new byte[fixedLength];
            byte[] source = System.Text.Encoding.ASCII.GetBytes(value ?? string.Empty);
            // At most fixedLength - 1 bytes are copied, so the field's last byte stays 0 before
            // encryption. ASCII encoding turns non-ASCII characters into '?'.
            Array.Copy(source, buffer, Math.Min(source.Length, fixedLength - 1));
            EncryptInPlace(buffer);
            return buffer;
        }

        public static byte[] EncryptFixedBytes(byte[] value, int fixedLength)
        {
            var buffer = new byte[fixedLength];
            if (value != null)
                Array.Copy(value, buffer, Math.Min(value.Length, fixedLength));
            EncryptInPlace(buffer);
            return buffer;
        }

        private static void EncryptInPlace(byte[] fixedBuffer)
        {
            // Only the prefix up to the last nonzero byte is encrypted. A 16-byte field holding
            // "abc" trims to 3 bytes, is padded to 5 and then to 8, and is encrypted as two words.
            // Those 8 bytes fill the start of the field and zeros follow. The minimum of 5
            // guarantees the two words Encrypt needs.
            int length = fixedBuffer.Length;
            while (length > 0 && fixedBuffer[length - 1] == 0) length--;

            var padded = new byte[Math.Max(length, 5)];
            Array.Copy(fixedBuffer, padded, length);
            int paddedLength = padded.Length;
            while ((paddedLength & 3) != 0) paddedLength++;
            if (paddedLength != padded.Length)
                Array.Resize(ref padded, paddedLength);

            uint[] encrypted = Encrypt(BytesToUInt32Array(padded));
            byte[] encryptedBytes = UInt32ArrayToBytes(encrypted);
            // The buffer is cleared first, so bytes past the encrypted length are zero. Output
            // longer than the buffer is cut to its length.
            Array.Clear(fixedBuffer, 0, fixedBuffer.Length);
            Array.Copy(encryptedBytes, fixedBuffer, Math.Min(encryptedBytes.Length, fixedBuffer.Length));
        }

        /// <summary>
        /// Follows the XXTEA encryption loop with 6 + 52/n rounds, so 2 words get 32 rounds and 4
        /// words get 19. Each round mixes every word with its neighbours, the running sum, and a
        /// key word chosen from p and sum.
        /// </summary>
        private static uint[] Encrypt(uint[] v)
        {
            uint n = (uint)v.Length;
            if (n < 2) return v;

            uint y = v[n - 1];
            uint z;
            uint rounds = (uint)Math.Floor(6 + 52d / n);
            uint sum = 0;

            while (rounds-- > 0)
            {
                sum += 0x9e3779b9u;
                uint e = sum >> 2 & 3u;
                uint p;
                for (p = 0; p < n - 1; p++)
                {
                    z = v[p + 1];
                    uint mx = (y >> 5 ^ z << 2) + (z >> 3 ^ y << 4) ^ (sum ^ z) + (Key[(int)((p & 3u) ^ e)] ^ y);
                    y = v[p] += mx;
                }
                z = v[0];
                uint last = (y >> 5 ^ z << 2) + (z >> 3 ^ y << 4) ^ (sum ^ z) + (Key[(int)((p & 3u) ^ e)] ^ y);
                y = v[n - 1] += last;
            }
            return v;
        }

        private static uint[] BuildKey()
        {
            var key = new byte[16];
            byte[] source = System.Text.Encoding.ASCII.GetBytes(DefaultKey);
            for (int i = 0; i < key.Length; i++)
                key[i] = source[i % 16];
            return BytesToUInt32Array(key);
        }

        /// <summary>
        /// Uses BitConverter, so byte order is the platform's. Bytes beyond the last full group of
        /// 4 are dropped.
        /// </summary>
        private static uint[] BytesToUInt32Array(byte[] bytes)
        {
            var words = new uint[bytes.Length / 4];
            for (int i = 0; i < words.Length; i++)
                words[i] = BitConverter.ToUInt32(bytes, i * 4);
            return words;
        }

        private static byte[] UInt32ArrayToBytes(uint[] words)
        {
            var bytes = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++)
                Array.Copy(BitConverter.GetBytes(words[i]), 0, bytes, i * 4, 4);
            return bytes;
        }
    }
}
