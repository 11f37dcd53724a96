using System;
using RanUnityClient.Network;
using Xunit;

// The engine stand-in's frame loop and PlayerPrefs are process-wide, as the engine's are: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RanUnityClient.Tests
{
    public class NetworkCryptoTests
    {
        static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

        [Fact]
        public void TeaCipherEncryptsCredentialFieldsAsTheServerExpects()
        {
            Assert.Equal("e127320b3c2cd89d" + new string('0', 26), Hex(RanTeaCipher.EncryptFixedString("testpass", 21)));
            Assert.Equal("d3cd5098b31791e1" + new string('0', 26), Hex(RanTeaCipher.EncryptFixedString("", 21)));
            // A 13-byte field keeps only 13 of the 16 encrypted bytes.
            Assert.Equal("66d402f0854998d18618dd7c00", Hex(RanTeaCipher.EncryptFixedBytes(System.Text.Encoding.ASCII.GetBytes("ABCDEFGHIJKL"), 13)));
        }

        [Fact]
        public void Crc32IsTheZlibVariantOverTheGivenRange()
        {
            var frame = Convert.FromHexString("1400000034010000640000008403000083dad03c");
            Assert.Equal(BitConverter.ToUInt32(frame, 16), RanCrc32.Compute(frame, 0, 16));
        }
    }
}
