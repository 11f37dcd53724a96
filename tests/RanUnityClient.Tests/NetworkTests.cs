using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using UnityEngine;
using Xunit;

namespace RanUnityClient.Tests
{
    public partial class NetworkTests
    {
        /// <summary>The client's network objects as the start-up joins them, connected over TCP to a listener of the test's.</summary>
        sealed class Wire : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly GameObject net, packets;
            readonly TcpClient server;
            public readonly NetworkStream Server;
            public readonly NetworkManager Manager;
            public readonly List<(uint type, byte[] payload)> Got = new List<(uint, byte[])>();
            public int Reads;

            public Wire()
            {
                listener.Start();
                net = new GameObject("NetworkManager");
                Manager = net.AddComponent<NetworkManager>();
                packets = new GameObject("PacketHandler");
                var handler = packets.AddComponent<PacketHandler>();
                packets.AddComponent<HeartbeatHandler>();
                EngineHost.RunFrame();
                handler.OnPacketReceived += (t, p) => Got.Add((t, p));
                Manager.OnPacketReceived += (d, n) => Reads++;
                Manager.ConnectToServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                server = listener.AcceptTcpClient();
                server.NoDelay = true;
                Server = server.GetStream();
                Server.ReadTimeout = 5000;
                Until(() => Manager.IsConnected);
            }

            public void Send(string hex) { var b = Convert.FromHexString(hex.Replace(" ", "")); Server.Write(b, 0, b.Length); }

            public string Receive(int count) { var b = new byte[count]; Server.ReadExactly(b); return Hex(b); }

            public static void Until(Func<bool> done)
            {
                var clock = Stopwatch.StartNew();
                while (!done())
                {
                    Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
                    EngineHost.RunFrame();
                    Thread.Sleep(1);
                }
            }

            public void Dispose()
            {
                Manager.Disconnect();
                EngineHost.RunFrame();
                UnityEngine.Object.DestroyImmediate(packets);
                UnityEngine.Object.DestroyImmediate(net);
                server.Close();
                listener.Stop();
            }
        }

        static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

        [Fact]
        public void AFrameSplitOverTwoReadsIsDispatchedOnceComplete()
        {
            using var wire = new Wire();
            wire.Send("0d000000 2c010000 0102");
            Wire.Until(() => wire.Reads == 1);
            Assert.Empty(wire.Got);
            wire.Send("030405");
            Wire.Until(() => wire.Got.Count == 1);
            Assert.Equal(300u, wire.Got[0].type);
            Assert.Equal("0102030405", Hex(wire.Got[0].payload));
        }

        [Fact]
        public void TwoFramesInOneReadAreDispatchedInOrderAndAHeaderOnlyFrameHasAnEmptyPayload()
        {
            using var wire = new Wire();
            wire.Send("09000000 35010000 07" + "08000000 36010000");
            Wire.Until(() => wire.Got.Count == 2);
            Assert.Equal(1, wire.Reads);
            Assert.Equal((309u, "07"), (wire.Got[0].type, Hex(wire.Got[0].payload)));
            Assert.Equal((310u, ""), (wire.Got[1].type, Hex(wire.Got[1].payload)));
        }

        [Fact]
        public void ASizeBelowEightDiscardsTheWholeBufferAndTheNextReadStartsClean()
        {
            using var wire = new Wire();
            wire.Send("04000000 2c010000" + "09000000 35010000 07");
            Wire.Until(() => wire.Reads == 1);
            for (int i = 0; i < 5; i++) EngineHost.RunFrame();
            Assert.Empty(wire.Got);
            wire.Send("09000000 36010000 08");
            Wire.Until(() => wire.Got.Count == 1);
            Assert.Equal((310u, "08"), (wire.Got[0].type, Hex(wire.Got[0].payload)));
        }

        [Fact]
        public void AHeartbeatRequestIsAnsweredWith161AndThirteenZeroBytes()
        {
            using var wire = new Wire();
            wire.Send("0c000000 a0000000 01020304");
            Wire.Until(() => wire.Got.Count == 1);
            Assert.Equal("15000000a1000000" + new string('0', 26), wire.Receive(21));
        }

        [Fact]
        public void ThaiTextIsOneBytePerCharacterBothWays()
        {
            Assert.Equal("a1a2afd5e041", Hex(RanThaiText.GetBytes("กขฏีเA")));
            Assert.Equal("3f41", Hex(RanThaiText.GetBytes("éA")));
            Assert.Equal("กขA", RanThaiText.GetString(Convert.FromHexString("ffa180a24100a3"), 0, 7));
            Assert.Equal("ข", RanThaiText.GetString(Convert.FromHexString("a1a2"), 1, 5));
            Assert.Equal("", RanThaiText.GetString(new byte[2], 3, 1));
        }

        [Fact]
        public void RccReaderReadsAnEntryOfAZipArchiveAndRefusesAMissingOne()
        {
            string rcc = Path.Combine(Path.GetTempPath(), "net-test-" + Guid.NewGuid().ToString("N") + ".rcc");
            var go = new GameObject("RccReader");
            try
            {
                using (var zip = ZipFile.Open(rcc, ZipArchiveMode.Create))
                using (var s = zip.CreateEntry("data/skin/hero.bin").Open())
                    s.Write(new byte[] { 1, 2, 3, 250 });
                var reader = go.AddComponent<RccReader>();
                Assert.Equal("010203fa", Hex(reader.ReadFileFromRcc(rcc, "data/skin/hero.bin")));
                Assert.True(reader.FileExistsInRcc(rcc, "data/skin/hero.bin"));
                Assert.Null(reader.ReadFileFromRcc(rcc, "data\\skin\\hero.bin"));
                Assert.False(reader.FileExistsInRcc(rcc + ".none", "data/skin/hero.bin"));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                File.Delete(rcc);
            }
        }
    }
}
