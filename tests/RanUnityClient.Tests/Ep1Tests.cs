using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>
    /// xunit makes a new instance for every test, so the constructor resets the shared progress for
    /// each test and Dispose undoes it.
    /// </summary>
    public class Ep1Tests : IDisposable
    {
        // ---- the tables the tests write: Resources/ beside a client assembly that lives in a scratch folder ----
        sealed class ClientAt : Assembly
        {
            readonly string at;
            public ClientAt(string dir) => at = Path.Combine(dir, "Assembly-CSharp.dll");
            /// <summary>
            /// Only Location is overridden; Root's Resources folder sits beside the path it
            /// reports.
            /// </summary>
            public override string Location => at;
        }

        /// <summary>
        /// A fresh GUID per run keeps concurrent runs from writing into the same scratch folder.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "ep1tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keys are paths under Resources. Several entries hold rows the tests expect to be skipped
        /// or clamped: rank 12, combo index 20, the kit row with "x", "bad,row", a \r\n line end,
        /// and levelRewards listed out of order.
        /// </summary>
        static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        {
            ["Data/daily_login.json"] = "{\"maxDay\":28,\"rewards\":[{\"day\":2,\"mid\":7,\"sid\":8}]}",
            ["Data/battlepass.json"] = "{\"levelMax\":30,\"levelExp\":{\"values\":[0,100,250]},\"missions\":[{\"id\":11,\"type\":1,\"title\":\"Slay ten wolves\"}]," +
                                       "\"levelRewards\":[{\"level\":2,\"normal\":[5,6],\"premium\":[7]},{\"level\":1,\"normal\":[1,2],\"premium\":[3,4]}]}",
            ["Data/mmr_rank.json"] = "{\"ranks\":[{\"rank\":1,\"mmr\":350,\"name\":\"ฝึกหัด\",\"en\":{\"name\":\"Novice\"}},{\"rank\":12,\"mmr\":1,\"name\":\"x\"}]}",
            ["Data/pk_combo.json"] = "{\"enable\":true,\"combos\":[{\"index\":2,\"soundFile\":\"Sound/pk/kill_3.wav\"},{\"index\":19,\"soundFile\":\"max.ogg\"},{\"index\":20,\"soundFile\":\"no.wav\"}]}",
            ["CharacterModels/Golden/skeleton-male.prefab"] = "",
            ["CharacterModels/Golden/creation-kits.txt"] = "# school,class,upper,lower,foot,weapon\n1,0,9101,9102,9103,0\r\n1,3,9101,9105,9106,75\n2,0,9201,9202,x,0\n3,0,9301,9302,9303,0\n2,3,9301,9305,9306,75\n",
            ["CharacterModels/Golden/uniform-index.txt"] = "u,9101,1,Body_k1\nu,9102,1,Leg_k1\nu,9103,5,Foot_k1\nu,-4,0,Hand_base_m\nbad,row\n",
        };

        /// <summary>
        /// Runs once, before the first instance, so every test finds the files already written.
        /// </summary>
        static Ep1Tests()
        {
            // Creates each file's folder first, since nested paths such as CharacterModels/Golden
            // do not exist yet in the fresh Root.
            foreach (var t in Tables)
            {
                var file = Path.Combine(Root, "Resources", t.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, t.Value);
            }
            // The shared game tables load once from wherever Resources points first: let them see the client's own.
            RanItemTable.Get(1, 1); RanGameText.GetOrNull("EMREQ_ATTEND_FB_OK"); Ep7PkData.ComboName(0);
        }

        /// <summary>
        /// A field initializer runs before the constructor body replaces ClientAssembly, so this
        /// holds the assembly that Dispose puts back.
        /// </summary>
        readonly Assembly before = EngineHost.ClientAssembly;
        /// <summary>
        /// Reloading the uniform index and clearing progress makes each test read the scratch
        /// tables and start from empty progress.
        /// </summary>
        public Ep1Tests() { EngineHost.ClientAssembly = new ClientAt(Root); RanUniformIndex.Reload(); Ep1Progress.Clear(); }

        public void Dispose()
        {
            EngineHost.ClientAssembly = before;
            // A null peer means Connect never ran, so there is no connection, no objects and no
            // listener to tear down.
            if (peer == null) return;
            // The client disconnects before its objects are destroyed; the test's socket and
            // listener close last.
            NetworkManager.Instance?.Disconnect();
            UnityEngine.Object.DestroyImmediate(packets);
            UnityEngine.Object.DestroyImmediate(net);
            peer.Close();
            listener.Stop();
        }

        // ---- the wire: the client connected to a socket the test holds ----
        TcpListener listener;
        Socket peer;
        GameObject net, packets;
        /// <summary>
        /// Static and only ever incremented, so a probe number from an earlier test, still held in
        /// delivered, can never satisfy a later wait.
        /// </summary>
        static int serial;
        static readonly List<int> delivered = new List<int>();
        /// <summary>
        /// Sub-ids that only this class sends: Probe is taken by ProbeHandler, and Unknown is taken
        /// by no handler.
        /// </summary>
        const ushort Probe = 65001, Unknown = 65002;

        /// <summary>
        /// Records the probe's int32 and reports the envelope taken; any other sub-id returns false
        /// and is left untaken.
        /// </summary>
        static bool ProbeHandler(ushort id, ref Ep1Wire.Reader r)
        {
            if (id != Probe) return false;
            delivered.Add(r.I32());
            return true;
        }

        /// <summary>
        /// Runs engine frames with a 1 ms sleep between them until done holds, and fails the test
        /// after 5 seconds.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < 5000, "the client did not get there in time");
                EngineHost.RunFrame();
                Thread.Sleep(1);
            }
        }

        void Connect()
        {
            // Registered before the early return so every caller adds it; the envelope test shows
            // a second add is kept once.
            Ep1Envelope.AddHandler(ProbeHandler);
            if (peer != null) return;
            net = new GameObject("NetworkManager");
            var manager = net.AddComponent<NetworkManager>();
            packets = new GameObject("PacketHandler", typeof(PacketHandler));
            EngineHost.RunFrame();
            Ep1Protocol.EnsureListening();
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // connecting.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // OnConnected, not IsConnected: the socket reads as connected before the transport has the stream that sends.
            bool connected = false;
            manager.OnConnected += () => connected = true;
            manager.ConnectToServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // Blocks until the client's connection arrives; ConnectToServer above has already
            // started it.
            peer = listener.AcceptSocket();
            Pump(() => connected);
        }

        /// <summary>
        /// A two-byte sub-id in BitConverter's byte order, followed by the body, as the envelope
        /// payload.
        /// </summary>
        static byte[] Envelope(ushort id, byte[] body) => BitConverter.GetBytes(id).Concat(body).ToArray();

        /// <summary>Sends a message to the client, then a probe envelope, and runs frames until the probe is read.</summary>
        void Deliver(NetMsgType type, Ep1Wire.Writer body)
        {
            Connect();
            // The pre-increment gives this call a number no earlier probe carried.
            int n = ++serial;
            // Both packets go out in one Send, so on the stream the probe follows the message
            // under test.
            peer.Send(PacketHandler.CreatePacket((uint)type, body.Bytes())
                .Concat(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_EP1_ENVELOPE_SC, Envelope(Probe, BitConverter.GetBytes(n)))).ToArray());
            // Once the probe's number is recorded, the client has read as far as the probe, which
            // comes after the message.
            Pump(() => delivered.Contains(n));
        }

        /// <summary>The next message the client sent: its type and body.</summary>
        (uint type, byte[] body) Sent()
        {
            // Each packet starts with an 8-byte header: an int32 total size that counts the
            // header, then the uint32 message type.
            Pump(() => peer.Available >= 8);
            var head = new byte[8];
            peer.Receive(head);
            int size = BitConverter.ToInt32(head, 0);
            // Waits for the rest of the packet. For example, size 14 leaves a 6-byte body, and a
            // body-less request has size 8 and a body of 0 bytes.
            Pump(() => peer.Available >= size - 8);
            var body = new byte[size - 8];
            // Receive is skipped for an empty body, since there is nothing to wait for.
            if (body.Length > 0) peer.Receive(body);
            return (BitConverter.ToUInt32(head, 4), body);
        }

        /// <summary>
        /// Converts a local time to epoch seconds through DateTimeOffset, which takes the machine's
        /// local offset.
        /// </summary>
        static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();

        // ---- Ep1Wire / Ep1Envelope ----

        [Fact]
        public void AnEnvelopeGoesOutWithItsSubIdAndItsBodyReadsBack()
        {
            Connect();
            // Values chosen to probe the edges: 300 overflows a byte, 1L << 40 needs 64 bits, Str8
            // gets a non-ASCII letter, Str16 Thai text, Str32 an empty string, and the U32 exceeds
            // int.MaxValue.
            Ep1Wire.SendEnvelope(4116, Ep1Wire.W().U8(300).I16(-2).I32(-70000).I64(1L << 40).F32(1.5f)
                .Str8("héllo").Str16("ไทย").Str32("").U32(4000000000u));
            var (type, body) = Sent();
            Assert.Equal((uint)NetMsgType.NET_MSG_EP1_ENVELOPE_CS, type);
            Assert.Equal(4116, BitConverter.ToUInt16(body, 0));
            var r = new Ep1Wire.Reader(body, 2);
            Assert.Equal(44, r.U8());                 // only the low byte of 300
            Assert.Equal(-2, r.I16());
            Assert.Equal(-70000, r.I32());
            Assert.Equal(1L << 40, r.I64());
            Assert.Equal(1.5f, r.F32());
            Assert.Equal("h?llo", r.Str8());          // Str8 is ASCII
            Assert.Equal("ไทย", r.Str16());
            Assert.Equal("", r.Str32());
            Assert.Equal(4000000000u, r.U32());
            Assert.False(r.Short);
            Assert.Equal(0, r.I32());                 // past the end: 0, and Short stays set
            Assert.True(r.Short);
            // Once Short is set, string reads give "" as well as numbers giving 0.
            Assert.Equal("", r.Str16());

            Ep1Wire.Send(NetMsgType.NET_MSG_ATTENDANCE_OPEN_REQ);   // a request with no body
            var (openType, openBody) = Sent();
            Assert.Equal((uint)NetMsgType.NET_MSG_ATTENDANCE_OPEN_REQ, openType);
            Assert.Empty(openBody);
        }

        [Fact]
        public void TheEnvelopeHandsASubIdToTheHandlerThatTakesItAndLogsAnUnknownOneOnce()
        {
            Ep1Envelope.AddHandler(ProbeHandler);
            Ep1Envelope.AddHandler(ProbeHandler);          // once only
            int changed = 0;
            Action count = () => changed++;
            Ep1Envelope.Changed += count;
            try
            {
                delivered.Clear();
                // Drains the log lines buffered earlier so the assertion below sees only lines
                // from these calls.
                Debug.TakeLines();
                Ep1Envelope.Handle(Envelope(Probe, BitConverter.GetBytes(-9)));
                Assert.Equal(new[] { -9 }, delivered);
                // Changed fires once for the one envelope that a handler took.
                Assert.Equal(1, changed);

                Ep1Envelope.Handle(Envelope(Unknown, new byte[3]));
                Ep1Envelope.Handle(Envelope(Unknown, new byte[3]));
                Ep1Envelope.Handle(new byte[] { 1 });       // shorter than a sub-id: dropped
                // Neither the unknown sub-id nor the one-byte payload raised Changed.
                Assert.Equal(1, changed);
                // Two envelopes with the same unknown sub-id produce a single log line.
                Assert.Single(Debug.TakeLines(), l => l.Contains("ep1Msg=" + Unknown));
            }
            finally { Ep1Envelope.Changed -= count; }
        }

        // ---- Ep1Protocol: each message to its reader ----

        [Fact]
        public void TheProtocolRoutesTheEnvelopeAndTheRawProgressMessagesToTheirReaders()
        {
            long now = Unix(DateTime.Now);
            Deliver(NetMsgType.NET_MSG_ATTENDANCE_SYNC, Ep1Wire.W().I64(now).I32(30).I32(4).U8(1).I64(now).I32(4).U8(0));
            Assert.Contains(serial, delivered);                        // the envelope reached the handler of its sub-id
            Assert.True(Ep1Progress.Attendance.HasList);               // the raw message reached the attendance reader
            Assert.Equal(4, Ep1Progress.Attendance.Combo);
        }

        // ---- Ep1Progress ----

        [Fact]
        public void AttendanceCountsTodayAndTheMinutesStillToBeOnline()
        {
            var yesterday = DateTime.Now.AddDays(-1);
            // A login of today: ten minutes ago, or at midnight when that is later (a login of an earlier day is the case below).
            int online = (int)Math.Min(600, (DateTime.Now - DateTime.Now.Date).TotalSeconds);
            Deliver(NetMsgType.NET_MSG_ATTENDANCE_SYNC, Ep1Wire.W().I64(Unix(DateTime.Now) - online).I32(30).I32(1)
                .U8(1).I64(Unix(yesterday)).I32(1).U8(0));
            Assert.False(Ep1Progress.Attendance.TodayDone);
            // The I32(30) gives 1800 seconds; with online 600 the remainder must lie in
            // 1198..1200, and the two-second slack covers the clock moving on meanwhile.
            Assert.InRange(Ep1Progress.Attendance.SecondsLeft, 1798 - online, 1800 - online);

            // A check-in that went through adds today's row and its combo; one cut short adds nothing.
            Deliver(NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_FB, Ep1Wire.W().U8(0).I64(Unix(DateTime.Now)).I32(2).U8(1));
            // This reply stops before the final U8 that the one above carries.
            Deliver(NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_FB, Ep1Wire.W().U8(0).I64(Unix(DateTime.Now)).I32(3));
            Assert.True(Ep1Progress.Attendance.TodayDone);
            // Yesterday's row from the sync plus today's from the first reply.
            Assert.Equal(2, Ep1Progress.Attendance.Rows.Count);
            Assert.Equal(2, Ep1Progress.Attendance.Combo);

            // A login from an earlier day counts from midnight.
            Deliver(NetMsgType.NET_MSG_ATTENDANCE_SYNC, Ep1Wire.W().I64(Unix(yesterday)).I32(1500).I32(0).U8(0));
            // 1500 minutes less the seconds since midnight; at 01:00 that is 90000 - 3600 = 86400.
            double expected = 1500 * 60 - (DateTime.Now - DateTime.Now.Date).TotalSeconds;
            Assert.InRange(Ep1Progress.Attendance.SecondsLeft, expected - 2, expected + 2);

            Ep1Progress.Attendance.SendCheck();
            var (type, body) = Sent();
            Assert.Equal((uint)NetMsgType.NET_MSG_ATTENDANCE_TAKE_REWARD_REQ, type);
            // The request body is just the four bytes of int32 1.
            Assert.Equal(BitConverter.GetBytes(1), body);
        }

        [Fact]
        public void DailyLoginOffersTheFirstUnclaimedDayOfTheStreakWithItsRewardFromTheTable()
        {
            Deliver(NetMsgType.NET_MSG_DAILY_LOGIN_SYNC, Ep1Wire.W().I32(3).U8(1).I64(0).U8(1).I32(1).U8(1));
            Assert.Equal(2, Ep1Progress.DailyLogin.ClaimableDay);
            Assert.True(Ep1Progress.DailyLogin.RewardOf(2, out int mid, out int sid));
            Assert.Equal((7, 8), (mid, sid));
            // Day 3 has no row in daily_login.json: false, with both out values set to -1.
            Assert.False(Ep1Progress.DailyLogin.RewardOf(3, out mid, out sid));
            Assert.Equal((-1, -1), (mid, sid));

            Deliver(NetMsgType.NET_MSG_DAILY_LOGIN_COMPLETE, Ep1Wire.W().I32(2).U8(1));
            // Claiming day 2 moves the offer on to day 3.
            Assert.Equal(3, Ep1Progress.DailyLogin.ClaimableDay);
            Assert.False(Ep1Progress.DailyLogin.Pending);
            Deliver(NetMsgType.NET_MSG_DAILY_LOGIN_COMPLETE, Ep1Wire.W().I32(3).U8(1));
            Assert.Equal(0, Ep1Progress.DailyLogin.ClaimableDay);      // streak of 3, all claimed
        }

        [Fact]
        public void BattlePassReadsItsPlanAndMovesACompletedMissionToDoneUnderItsTitle()
        {
            var rewards = Ep1Progress.BattlePass.Rewards;
            Assert.Equal(new[] { 1, 2 }, rewards.Select(x => x.Level));            // sorted whatever the file order
            Assert.Equal((3, 4), (rewards[0].PMid, rewards[0].PSid));
            Assert.Equal((5, 6, -1, -1), (rewards[1].NMid, rewards[1].NSid, rewards[1].PMid, rewards[1].PSid)); // [7] is no pair
            Assert.Equal(30, Ep1Progress.BattlePass.LevelMax);
            // The level indexes levelExp.values: level 1 needs 100.
            Assert.Equal(100, Ep1Progress.BattlePass.ExpNeed(1));
            // Level 3 is past the three values, so nothing is needed and the result is 0.
            Assert.Equal(0, Ep1Progress.BattlePass.ExpNeed(3));

            // One mission record; both the sync and the complete message below carry it in this
            // layout.
            Func<int, Ep1Wire.Writer, Ep1Wire.Writer> mission = (id, w) => w.I32(id).I32(1).U16(0).U16(0).U32(10).U32(10);
            Deliver(NetMsgType.NET_MSG_BATTLE_PASS_SYNC, mission(11, Ep1Wire.W().U32(1).U32(50).U8(0).U8(1)).U8(0).U8(0));
            Assert.True(Ep1Progress.BattlePass.Prog.ContainsKey(11));
            Debug.TakeLines();
            Deliver(NetMsgType.NET_MSG_BATTLE_PASS_COMPLETE, mission(11, Ep1Wire.W()));
            Assert.False(Ep1Progress.BattlePass.Prog.ContainsKey(11));
            Assert.True(Ep1Progress.BattlePass.Done.ContainsKey(11));
            // The completion log quotes the mission title found in battlepass.json under id 11.
            Assert.Contains(Debug.TakeLines(), l => l.Contains("\"Slay ten wolves\""));

            Deliver(NetMsgType.NET_MSG_BATTLE_PASS_EXP_LEVEL, Ep1Wire.W().U32(20).U32(2));
            // The message carries exp first and then level.
            Assert.Equal((2u, 20u), (Ep1Progress.BattlePass.Level, Ep1Progress.BattlePass.Exp));
            Deliver(NetMsgType.NET_MSG_BATTLE_PASS_EXP_LEVEL, Ep1Wire.W().U32(99));             // cut short: kept
            Assert.Equal((2u, 20u), (Ep1Progress.BattlePass.Level, Ep1Progress.BattlePass.Exp));
        }

        // ---- MapLevelRule, Ep7PkData ----

        [Fact]
        public void MapLevelRulesCapOrBoundTheLevelOnTheirMapsOnly()
        {
            Assert.False(MapLevelRule.FailsAfterLevelUp(161, 117));
            Assert.True(MapLevelRule.FailsAfterLevelUp(161, 118));
            Assert.True(MapLevelRule.FailsAfterLevelUp(61, 169));
            Assert.False(MapLevelRule.FailsAfterLevelUp(62, 170));
            Assert.False(MapLevelRule.FailsAfterLevelUp(63, 195));
            Assert.True(MapLevelRule.FailsAfterLevelUp(61, 196));
            // Map 1 has no rule, so even level 999 passes.
            Assert.False(MapLevelRule.FailsAfterLevelUp(1, 999));
        }

        [Fact]
        public void PkRanksTakeTheirThresholdsAndNamesFromTheTableOverTheBuiltInOnes()
        {
            Assert.Equal(10, Ep7PkData.RankCount);                     // rank 12 of the file is out of range
            // 350 comes from the file's rank 1, so 349 is still rank 0.
            Assert.Equal(0, Ep7PkData.MmrRank(349));
            Assert.Equal(1, Ep7PkData.MmrRank(350));
            // Ranks the file does not set keep their built-in thresholds.
            Assert.Equal(4, Ep7PkData.MmrRank(850));
            // The largest value lands on rank 9, the last of the ten.
            Assert.Equal(9, Ep7PkData.MmrRank(uint.MaxValue));
            Assert.Equal(350u, Ep7PkData.RankPoint(1));
            // Rank 10 is past the last index, so its point is 0.
            Assert.Equal(0u, Ep7PkData.RankPoint(10));
            // The file's rank 1 name: the Thai name under Thai, otherwise its "en" name.
            Assert.Equal(RanLanguage.IsThai ? "ฝึกหัด" : "Novice", Ep7PkData.MmrRankName(1));
            // Rank 2 has no file entry and keeps its built-in name, spelled as it stands.
            Assert.Equal("Amatuer", Ep7PkData.MmrRankName(2));
            Assert.Equal("-", Ep7PkData.MmrRankName(-1));

            // The folder and extension are stripped from the file's soundFile.
            Assert.Equal("kill_3", Ep7PkData.ComboSound(2));
            Assert.Equal("max", Ep7PkData.ComboSound(25));            // clamped to 19
            // Index 0 has no row, so there is no sound.
            Assert.Null(Ep7PkData.ComboSound(0));
        }

        // ---- CharacterAssembler with RanUniformIndex ----

        [Fact]
        public void ANewCharacterWearsThePiecesItsSchoolsKitNamesInTheUniformIndex()
        {
            // Resolved from the kit row "1,0,9101,9102,9103,0".
            var kit = RanUniformIndex.ResolveKit(1, 0);
            Assert.Equal((9101, 9102, 9103, 0), (kit.UpperMid, kit.LowerMid, kit.FootMid, kit.WeaponMid));
            Assert.Equal(0, RanUniformIndex.ResolveKit(2, 0).UpperMid);      // a row with a bad number is skipped
            // 9101 appears in both kit rows of school 1, so the school is still 1.
            Assert.Equal(1, RanUniformIndex.ResolveSchool(9101));             // shared by two classes of one school
            // 9301 appears in the kit rows of schools 3 and 2, so no single school is given.
            Assert.Equal(-1, RanUniformIndex.ResolveSchool(9301));            // shared across schools
            // Class 3's rows both give weapon 75.
            Assert.Equal(75, RanUniformIndex.StarterWeaponMid(3));

            // Drains earlier log lines so only the assembler's missing-piece lines are collected.
            Debug.TakeLines();
            var model = CharacterAssembler.Assemble(0, 0, 0, 0, CharacterAssembler.NoWeapon, kit.UpperMid, kit.LowerMid, kit.FootMid, 0, 1, 1, 1, 1);
            try
            {
                Assert.NotNull(model);
                // Takes the text after "Pieces/" (7 characters) in each missing-piece line, in the
                // order the assembler asked for them.
                var asked = Debug.TakeLines().Where(l => l.Contains("Missing piece asset: "))
                    .Select(l => l.Substring(l.IndexOf("Pieces/", StringComparison.Ordinal) + 7)).ToList();
                // Foot 9103/1 has no row of its own: the row of its mid stands in. The hand is empty: the base piece.
                // The chosen face is not in the library: the default face.
                Assert.Equal(new[] { "Body_k1", "Leg_k1", "Hand_base_m", "Foot_k1", "Face_m_00", "Hair_m_00" }, asked);
            }
            finally { UnityEngine.Object.DestroyImmediate(model); }
        }
    }
}
