/*
 * Computes a reflected CRC-32 over a byte range using a 256-entry table built once, when the class
 * is first used.
 */
namespace RanUnityClient.Network
{
    /// <summary>CRC32 (ISO 3309 / zlib style, reflected 0xEDB88320).</summary>
    public static class RanCrc32
    {
        static readonly uint[] Table = BuildTable();

        public static uint Compute(byte[] data, int offset, int length)
        {
            // Starting from all ones and inverting at the end means a zero-length range returns 0.
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < length; i++)
            {
                // The low 8 bits of the running value XOR the next byte select the table entry.
                // Offset and length are not checked, so an out-of-range read throws.
                crc = (crc >> 8) ^ Table[(int)((crc ^ data[offset + i]) & 0xFF)];
            }
            return ~crc;
        }

        static uint[] BuildTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < t.Length; i++)
            {
                uint crc = i;
                for (int j = 0; j < 8; j++)
                {
                    // Each table entry is its index run through eight shift-and-XOR steps.
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
                t[(int)i] = crc;
            }
            return t;
        }
    }
}
