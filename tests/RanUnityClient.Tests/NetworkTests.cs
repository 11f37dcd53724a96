/*
 * Tests the client's network layer against a real TCP peer on the loopback address. Wire builds
 * the network manager, packet handler, heartbeat handler and character-creation client, connects
 * them to the test's listener, and lets a test write raw frames and read back what the client
 * sends. Each frame is a little-endian size that counts the 8-byte header, then a type, then the
 * payload. Wire.Until is the only wait: each poll runs one engine frame, so reads, dispatch and
 * events happen during those frames. The remaining tests call the static name validator,
 * create-reply parser and Thai text codec directly, and read entries from a zip-based archive.
 */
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
    public class NetworkTests
    {
        /// <summary>The client's network objects as the start-up joins them, connected over TCP to a listener of the test's.</summary>
        internal sealed class Wire : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which the constructor reads back from
            /// LocalEndpoint when it connects.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly GameObject net, packets, create;
            readonly TcpClient server;
            public readonly NetworkStream Server;
            public readonly NetworkManager Manager;
            public readonly CreateCharacterClient Create;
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
                create = new GameObject("CreateCharacterClient");
                Create = create.AddComponent<CreateCharacterClient>();
                // One frame runs before the events are hooked and the connection is made, so the
                // new components have gone through their start-up first.
                EngineHost.RunFrame();
                handler.OnPacketReceived += (t, p) => Got.Add((t, p));
                // Counts raw reads, apart from dispatched frames, so a test can tell that a
                // partial chunk arrived even when no frame came of it.
                Manager.OnPacketReceived += (d, n) => Reads++;
                // OnConnected, not IsConnected: the socket reads as connected before the transport has the stream that sends.
                bool connected = false;
                Manager.OnConnected += () => connected = true;
                Manager.ConnectToServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                server = listener.AcceptTcpClient();
                // Without Nagle's delay each Send leaves at once as its own write, which the
                // split-read test needs to get two separate reads.
                server.NoDelay = true;
                Server = server.GetStream();
                // Receive then fails after five seconds instead of hanging when the client sends
                // fewer bytes than expected.
                Server.ReadTimeout = 5000;
                Until(() => connected);
            }

            /// <summary>
            /// Spaces only group the header fields for the reader and are stripped before the bytes
            /// are written.
            /// </summary>
            public void Send(string hex) { var b = Convert.FromHexString(hex.Replace(" ", "")); Server.Write(b, 0, b.Length); }

            public string Receive(int count) { var b = new byte[count]; Server.ReadExactly(b); return Hex(b); }

            /// <summary>
            /// Polls up to five seconds, running an engine frame per pass, and fails the test with
            /// "timed out" if the condition never holds.
            /// </summary>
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
                // Disconnect comes first and one frame runs so the manager can close its side
                // before its objects are destroyed.
                Manager.Disconnect();
                EngineHost.RunFrame();
                UnityEngine.Object.DestroyImmediate(create);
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
            // The header claims 13 bytes (0x0d) and only 10 arrive; Reads reaching 1 with Got
            // still empty shows the partial frame is held back until the last three bytes complete
            // it as type 0x12c = 300.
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
            // A 9-byte frame of type 309 with payload 07, then an 8-byte header-only frame of type
            // 310, in one write; Reads staying at 1 shows a single read yields both.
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
            // A size of 4 is smaller than the header itself; the valid 9-byte frame behind it in
            // the same read is dropped too, and the five extra frames give any late dispatch time
            // to show.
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
            // Type 0xa0 = 160 with four payload bytes; the reply is 21 bytes: size 0x15, type 0xa1
            // = 161, then thirteen zeros.
            wire.Send("0c000000 a0000000 01020304");
            Wire.Until(() => wire.Got.Count == 1);
            Assert.Equal("15000000a1000000" + new string('0', 26), wire.Receive(21));
        }

        [Fact]
        public void CreatingACharacterSendsTheSixtyByteFrameAndASuccessReplyReportsTheNewCharacter()
        {
            using var wire = new Wire();
            CreateCharacterResult? ok = null;
            wire.Create.OnCreateSucceeded += r => ok = r;
            Assert.True(wire.Create.RequestCreateCharacter(2, 0, 1, 2, 0x7FFF, 0, " TestHero "));
            // The name is trimmed: " TestHero " goes out as 546573744865726f, the bytes of
            // "TestHero", zero-padded, in a 60-byte frame of type 0x11d = 285.
            Assert.Equal("3c0000001d010000020000000000010002" + "00ff7f0000" + "546573744865726f" + new string('0', 52) + "5cb01a78", wire.Receive(60));
            // While the first request waits for its reply, a second one is refused.
            Assert.False(wire.Create.RequestCreateCharacter(2, 0, 1, 2, 0x7FFF, 0, "OtherHero"));
            // An 18-byte reply of type 0x11e = 286 carrying result 1, character number 0x2a = 42
            // and 2 slots left; it raises the success event and clears the busy state.
            wire.Send("12000000 1e010000 01000000 2a000000 0200");
            Wire.Until(() => ok != null);
            Assert.Equal((42, (ushort)2), (ok.Value.CharacterDbNumber, ok.Value.RemainingSlots));
            Assert.False(wire.Create.IsBusy);
        }

        [Fact]
        public void ARefusedNameIsReportedAndNothingIsSent()
        {
            using var wire = new Wire();
            string refused = null;
            wire.Create.OnCreateFailed += m => refused = m;
            // The "!" fails validation before anything is written, and the failure event fires at
            // once, during the call.
            Assert.False(wire.Create.RequestCreateCharacter(2, 0, 1, 2, 0, 0, "Hero!"));
            Assert.False(string.IsNullOrEmpty(refused));
            Assert.False(wire.Create.IsBusy);
            for (int i = 0; i < 5; i++) EngineHost.RunFrame();
            Assert.False(wire.Server.DataAvailable);
        }

        [Fact]
        public void ACreateReplyNeedsOnlyTheResultAndAShortReplyLeavesTheLaterFieldsAtZero()
        {
            // Three bytes cannot hold the result field; the 10-byte reply fills result 4, number 7
            // and slots 1 and leaves the reason at 0, and result 4 counts as a failure.
            Assert.False(CreateCharacterPackets.TryParseCreateCharacterResult(new byte[3], out _));
            Assert.True(CreateCharacterPackets.TryParseCreateCharacterResult(Convert.FromHexString("04000000070000000100"), out var r));
            Assert.Equal((4, 7, (ushort)1, 0), (r.Result, r.CharacterDbNumber, r.RemainingSlots, r.Reason));
            Assert.False(r.IsSuccess);
        }

        [Fact]
        public void CharacterNamesNeedFourToSixteenLettersOrDigitsAndThaiIsAccepted()
        {
            // Surrounding spaces are trimmed before the length check, leaving three letters.
            Assert.Equal(CharacterNameValidator.NameError.TooShort, CharacterNameValidator.Validate("  abc  "));
            Assert.Equal(CharacterNameValidator.NameError.TooLong, CharacterNameValidator.Validate(new string('a', 17)));
            Assert.Equal(CharacterNameValidator.NameError.ForbiddenCharacter, CharacterNameValidator.Validate("Te st"));
            Assert.Equal(CharacterNameValidator.NameError.ForbiddenCharacter, CharacterNameValidator.Validate("Héros"));
            Assert.Equal(CharacterNameValidator.NameError.Ok, CharacterNameValidator.Validate("ทดสอบ"));
            Assert.Equal(CharacterNameValidator.NameError.Ok, CharacterNameValidator.Validate("Hero42"));
        }

        [Fact]
        public void ThaiSpellingIsCheckedOnlyWhenAsked()
        {
            // A name may not end in a leading vowel (U+0E40-U+0E44), and a tone mark needs a consonant before it.
            Assert.Equal(CharacterNameValidator.NameError.Ok, CharacterNameValidator.Validate("กขคเ"));
            // With the Thai check on, a trailing เ makes the name incomplete.
            Assert.Equal(CharacterNameValidator.NameError.IncompleteThai, CharacterNameValidator.Validate("กขคเ", true));
            Assert.Equal(CharacterNameValidator.NameError.IncompleteThai, CharacterNameValidator.Validate("่กขค", true));
            // Vowel and tone marks that follow a consonant pass.
            Assert.Equal(CharacterNameValidator.NameError.Ok, CharacterNameValidator.Validate("ก่อนนี้", true));
        }

        [Fact]
        public void ThaiTextIsOneBytePerCharacterBothWays()
        {
            // Thai letters map to single bytes (ก a1, ข a2, เ e0), ASCII stays as it is, and é,
            // which has no byte, becomes 3f.
            Assert.Equal("a1a2afd5e041", Hex(RanThaiText.GetBytes("กขฏีเA")));
            Assert.Equal("3f41", Hex(RanThaiText.GetBytes("éA")));
            // The bytes ff and 80 give no character, and the zero byte ends the string, so the
            // trailing a3 is never read.
            Assert.Equal("กขA", RanThaiText.GetString(Convert.FromHexString("ffa180a24100a3"), 0, 7));
            // A count running past the array is cut short, so only a2 at index 1 is decoded.
            Assert.Equal("ข", RanThaiText.GetString(Convert.FromHexString("a1a2"), 1, 5));
            Assert.Equal("", RanThaiText.GetString(new byte[2], 3, 1));
        }

        [Fact]
        public void RccReaderReadsAnEntryOfAZipArchiveAndRefusesAMissingOne()
        {
            // A unique temp name keeps runs apart; the finally block deletes the file.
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
                // The backslash spelling of the same path finds nothing, because entry names are
                // matched exactly as written.
                Assert.Null(reader.ReadFileFromRcc(rcc, "data\\skin\\hero.bin"));
                // A missing archive file gives false instead of an exception.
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
