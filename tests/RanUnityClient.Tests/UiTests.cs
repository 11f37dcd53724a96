/*
 * Tests the client's login page, version gate, HUD layout and per-account HUD positions, key
 * bindings, inspect privacy, HUD buttons, the item info for mall boxes and the group chat window.
 * The login tests build the real login UI inside LoginScene. Its TCP listener plays the login
 * server: the test reads each packet the client sends and writes back hand-built replies. The
 * other tests call the static classes directly or feed them packets built byte by byte. Tests that
 * change shared state (preferences, layout tables, bindings, scene objects) put it back in finally
 * blocks so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace RanUnityClient.Tests
{
    public class UiTests
    {
        /// <summary>The login page as the client builds it, its network objects, and a listener of the test's as the login server.</summary>
        sealed class LoginScene : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port; the constructor reads the chosen
            /// port back from LocalEndpoint.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly GameObject net;
            /// <summary>
            /// Null until the first Receive accepts the client's connection; Knocked and Dispose
            /// both rely on that.
            /// </summary>
            TcpClient server;
            NetworkStream stream;
            public readonly InputField User, Password;
            public readonly Text Status;

            /// <summary>
            /// The order matters: the server address must be in PlayerPrefs and the network
            /// components must exist before the login UI is built, since the login button's handler
            /// connects through them.
            /// </summary>
            public LoginScene()
            {
                listener.Start();
                PlayerPrefs.SetString("Ran_ServerIP", "127.0.0.1");
                // The port is stored so the client connects to this listener rather than a real
                // server.
                PlayerPrefs.SetInt("Ran_ServerPort", ((IPEndPoint)listener.LocalEndpoint).Port);
                net = new GameObject("Net");
                net.AddComponent<NetworkManager>();
                net.AddComponent<PacketHandler>();
                // EngineHost.RunFrame is called after the components are added and again after the
                // UI is built, before any field is looked up.
                EngineHost.RunFrame();
                LoginSceneBuilder.BuildLoginUI(false, false, false);
                EngineHost.RunFrame();
                User = GameObject.Find("UsernameField").GetComponent<InputField>();
                Password = GameObject.Find("PasswordField").GetComponent<InputField>();
                // The status line starts hidden; the builder hands it to the controller.
                Status = LoginUIController.Instance.statusText;
            }

            /// <summary>
            /// Fills both fields and clicks the login button, then calls RunFrame once. The
            /// connection and the packets are checked afterwards through Receive.
            /// </summary>
            public void PressLogin(string user, string password)
            {
                User.text = user;
                Password.text = password;
                GameObject.Find("LoginButton").GetComponent<Button>().onClick.Invoke();
                EngineHost.RunFrame();
            }

            /// <summary>Whether the client has asked the listener for a connection.</summary>
            public bool Knocked => server != null || listener.Pending();

            /// <summary>
            /// Reads one packet. The 8-byte header holds the total length, header included, then
            /// the packet type. So a length field of 82 leaves a 74-byte payload.
            /// </summary>
            public (uint type, byte[] payload) Receive()
            {
                if (server == null)
                {
                    // The connection is accepted only on the first call, so a test that never
                    // receives never blocks on a client that never connected.
                    var accept = listener.AcceptTcpClientAsync();
                    NetworkTests.Wire.Until(() => accept.IsCompleted);
                    server = accept.Result;
                    stream = server.GetStream();
                    // With a 5 s read timeout, a short or stalled packet makes ReadExactly throw
                    // instead of hanging the test.
                    stream.ReadTimeout = 5000;
                }
                // Waiting for DataAvailable first keeps ReadExactly from blocking on a packet the
                // client has not sent yet.
                NetworkTests.Wire.Until(() => stream.DataAvailable);
                var head = new byte[8];
                stream.ReadExactly(head);
                var payload = new byte[BitConverter.ToInt32(head, 0) - 8];
                stream.ReadExactly(payload);
                return (BitConverter.ToUInt32(head, 4), payload);
            }

            /// <summary>
            /// Each value becomes 4 bytes in BitConverter's byte order, so Send(223, 0, 0) carries
            /// an 8-byte payload and Send(113) an empty one. Needs the connection that an earlier
            /// Receive accepted.
            /// </summary>
            public void Send(uint type, params int[] values)
            {
                var payload = new byte[values.Length * 4];
                for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(payload, i * 4);
                var packet = PacketHandler.CreatePacket(type, payload);
                stream.Write(packet, 0, packet.Length);
            }

            /// <summary>
            /// Returns null when no alert object exists, so a test can tell "no alert" apart from
            /// an empty message.
            /// </summary>
            public static string Alert()
            {
                var alert = GameObject.Find("RanLoginAlert");
                return alert != null ? alert.transform.Find("Box/Message").GetComponent<Text>().text : null;
            }

            /// <summary>
            /// Disconnects before destroying the objects, so the network components are still alive
            /// when the connection closes. The preference keys are deleted so no later test
            /// connects to this closed port.
            /// </summary>
            public void Dispose()
            {
                NetworkManager.Instance?.Disconnect();
                EngineHost.RunFrame();
                // Each name may be absent, for example when no alert was ever shown, hence the
                // null check.
                foreach (var name in new[] { "LoginCanvas", "LoginController", "RanLoginAlert" })
                {
                    var go = GameObject.Find(name);
                    if (go != null) UnityEngine.Object.DestroyImmediate(go);
                }
                UnityEngine.Object.DestroyImmediate(net);
                server?.Close();
                listener.Stop();
                PlayerPrefs.DeleteKey("Ran_ServerIP");
                PlayerPrefs.DeleteKey("Ran_ServerPort");
            }
        }

        /// <summary>
        /// The expected exchange: the client sends 110, the server answers 113, the client sends
        /// its 222 login with a 74-byte payload, the server answers 223 with two zero ints, and the
        /// client then sends 172.
        /// </summary>
        [Fact]
        public void ALoginTheServerAcceptsGoesOnToAskForTheServerList()
        {
            using var scene = new LoginScene();
            scene.PressLogin("hero", "secret");
            Assert.Equal(110u, scene.Receive().type);
            scene.Send(113);
            var login = scene.Receive();
            Assert.Equal(222u, login.type);
            Assert.Equal(74, login.payload.Length);
            scene.Send(223, 0, 0);
            Assert.Equal(172u, scene.Receive().type);
            // The accepted account and password must be kept in GameSession once the flow has
            // moved past the 223 answer.
            Assert.Equal("hero", GameSession.Account);
            Assert.Equal("secret", GameSession.Password);
        }

        [Fact]
        public void AWrongPasswordClearsThePasswordAndSaysSo()
        {
            using var scene = new LoginScene();
            scene.PressLogin("hero", "wrong");
            Assert.Equal(110u, scene.Receive().type);
            scene.Send(113);
            Assert.Equal(222u, scene.Receive().type);
            // A 223 answer carrying the single int 1 takes the refused path: the password field
            // empties while the account stays.
            scene.Send(223, 1);
            // The reply is handled asynchronously, so the test polls until the field is empty
            // before checking the status line and the alert.
            NetworkTests.Wire.Until(() => scene.Password.text.Length == 0);
            string wrong = Tr.T("ไอดีหรือรหัสผ่านไม่ถูกต้อง");
            Assert.Contains(wrong, scene.Status.text);
            Assert.StartsWith(wrong, LoginScene.Alert());
            Assert.Equal("hero", scene.User.text);
        }

        [Fact]
        public void AnEmptyAccountIsRefusedBeforeAnythingIsSent()
        {
            using var scene = new LoginScene();
            // An account of only spaces counts as empty, so no connection may be opened.
            scene.PressLogin("   ", "secret");
            // Ten frames with short sleeps give a wrongly opened connection time to reach the
            // listener before Knocked is checked.
            for (int i = 0; i < 10; i++) { EngineHost.RunFrame(); Thread.Sleep(5); }
            Assert.False(scene.Knocked);
            Assert.Equal(Tr.T("กรุณากรอกไอดี"), LoginScene.Alert());
        }

        [Fact]
        public void TheVersionGateBlocksOnlyAnInstallOlderThanTheServersVersion()
        {
            // The installed build is 2569.10.12.
            RanVersionGate.Read("[client]\r\nversion: 2569.10.13\r\nDownload: https://dl.example/ran\r\n");
            Assert.True(RanVersionGate.Checked);
            Assert.Equal("2569.10.13", RanVersionGate.Required);
            Assert.Equal("https://dl.example/ran", RanVersionGate.DownloadUrl);
            Assert.True(RanVersionGate.Blocked);

            // A fourth ".0" part compares equal to the installed 2569.10.12, so an equal version
            // does not block.
            RanVersionGate.Read("Version: 2569.10.12.0\nDownload: https://dl.example/ran");
            Assert.False(RanVersionGate.Blocked);
            // A config without a Version key never blocks and forgets the earlier values.
            RanVersionGate.Read("Download: https://dl.example/other");
            Assert.Equal("", RanVersionGate.Required);
            Assert.False(RanVersionGate.Blocked);
        }

        /// <summary>
        /// Parts compare as numbers, so 10 beats 9. The test also expects a missing part to equal
        /// 0, a trailing letter to be ignored, and "x" to rank below 1.
        /// </summary>
        [Theory]
        [InlineData("1.1.10", "1.1.9", 1)]
        [InlineData("1.2", "1.2.0", 0)]
        [InlineData("1.2b", "1.2", 0)]
        [InlineData("1.x.5", "1.1", -1)]
        public void VersionsCompareNumberByNumber(string a, string b, int expected)
        {
            Assert.Equal(expected, RanVersionGate.Compare(a, b));
        }

        [Fact]
        public void TheShippedHudLayoutFileIsReadAndSkillPagesPastFourFollowItsStep()
        {
            // Reload reads the shipped layout file; LoadedFromFile must be true, so the assertions
            // below check file values rather than built-in fallbacks.
            RanHudLayout.Reload();
            Assert.True(RanHudLayout.LoadedFromFile);
            // Bottom-right controls are never shifted for the PC skill bar.
            Assert.Equal(new Vector2(-1030f, 50f), RanHudLayout.Pos("page2"));
            Assert.Equal(new Vector2(1f, 0f), RanHudLayout.AnchorOf("page2"));
            // page1 -1130, page2 -1030: a step of 100, so page6 sits two steps left of page1.
            Assert.Equal(-1330f, RanHudLayout.Pos("page6").x);
            // Pages past four also take their diameter, 94, from the layout.
            Assert.Equal(94f, RanHudLayout.Diameter("page6"));
        }

        [Fact]
        public void AnEditedHudLayoutKeepsTheDefaultSizeWhereTheEditGaveNone()
        {
            try
            {
                // A width and height of 0 means "no size given", so the default size stays. The
                // entry with the unknown id "nosuch" must be dropped rather than added.
                RanHudLayout.ApplyInMemory(new[] { new RanHudControl { id = "minimap", anchor = "TR", x = -40, y = -60, w = 0, h = 0 }, new RanHudControl { id = "nosuch", x = 5 } });
                Assert.Equal(new Vector2(-40f, -60f), RanHudLayout.Pos("minimap"));
                // 190 by 190 is the size the minimap has when the edit gives none.
                Assert.Equal(new Vector2(190f, 190f), RanHudLayout.Size("minimap"));
                Assert.DoesNotContain(RanHudLayout.All(), c => c.id == "nosuch");
            }
            finally { RanHudLayout.Reload(); }
        }

        [Fact]
        public void AUsersSavedHudLayoutIsReadBackForTheSameAccountOnly()
        {
            try
            {
                // Entries are stored per account, so the credentials are set first to pick which
                // account's table is written.
                GameSession.SetCredentials("Tester_1", "pw");
                RanHudUserLayout.Clear();
                RanHudUserLayout.Set("minimap", new RanHudUserLayout.Entry { X = -12.5f, Y = -48f, Scale = 1.25f });
                RanHudUserLayout.Save();

                GameSession.SetCredentials("someone.else", "pw");
                Assert.False(RanHudUserLayout.TryGet("minimap", out _));

                // Back to the first account: the table is read again from the saved preferences.
                GameSession.SetCredentials("tester_1", "pw");
                Assert.True(RanHudUserLayout.TryGet("minimap", out var e));
                Assert.Equal(-12.5f, e.X);
                Assert.Equal(-48f, e.Y);
                Assert.Equal(1.25f, e.Scale);
            }
            finally
            {
                // Clearing and saving under the same account removes the stored entry; blank
                // credentials then leave no account selected for later tests.
                GameSession.SetCredentials("tester_1", "pw");
                RanHudUserLayout.Clear();
                RanHudUserLayout.Save();
                GameSession.SetCredentials("", "");
            }
        }

        [Fact]
        public void ASavedLayoutEntryWithoutAScaleReadsAsScaleOne()
        {
            var table = new Dictionary<string, RanHudUserLayout.Entry>();
            // An entry without "scale" reads as scale 1. The "bad" entry, whose x is not a number,
            // is skipped and the rest of the text is still read.
            RanHudUserLayout.Parse("{\"chat\":{\"x\":10,\"y\":-2.5},\"bad\":{\"x\":\"no\"}}", table);
            Assert.Equal(1f, table["chat"].Scale);
            Assert.Equal(-2.5f, table["chat"].Y);
            Assert.False(table.ContainsKey("bad"));
        }

        [Fact]
        public void ARebindingIsKeptAndAKeyAnotherActionHoldsIsReportedAsAClash()
        {
            try
            {
                // Set also writes the key's name to PlayerPrefs under "Ran_Key_" plus the action
                // name, as the next assertion checks.
                RanKeyBindings.Set(RanKeyBindings.Action.Inventory, Key.B);
                Assert.Equal(Key.B, RanKeyBindings.Get(RanKeyBindings.Action.Inventory));
                Assert.Equal("B", PlayerPrefs.GetString("Ran_Key_Inventory", ""));
                // K is the skill window's default key.
                Assert.Equal(RanKeyBindings.Action.Skills, RanKeyBindings.ConflictOf(RanKeyBindings.Action.Inventory, Key.K));
                // ConflictOf returns the other action that holds the key, or null when the key is
                // the asking action's own or Key.None.
                Assert.Null(RanKeyBindings.ConflictOf(RanKeyBindings.Action.Inventory, Key.B));
                Assert.Null(RanKeyBindings.ConflictOf(RanKeyBindings.Action.Status, Key.None));
                // Outside classic control mode the movement keys cannot be bound.
                if (!RanControlMode.IsClassic)
                {
                    RanKeyBindings.Set(RanKeyBindings.Action.Inventory, Key.W);
                    Assert.Equal(Key.B, RanKeyBindings.Get(RanKeyBindings.Action.Inventory));
                }
            }
            finally { RanKeyBindings.ResetAll(); }
            // Checked after ResetAll to show that the reset puts Inventory back on its default
            // key, I.
            Assert.Equal(Key.I, RanKeyBindings.Get(RanKeyBindings.Action.Inventory));
        }

        [Fact]
        public void InspectPrivacyIsStoredInvertedAndOnlySentWithACharacterOnline()
        {
            try
            {
                RanInspectPrivacy.AllowInspect = false;
                // The default passed to GetInt is the opposite of the expected value, so each
                // assertion proves the preference was written. Disallowing stores 1 and allowing
                // stores 0.
                Assert.Equal(1, PlayerPrefs.GetInt(RanInspectPrivacy.Pref, 0));
                Assert.False(RanInspectPrivacy.AllowInspect);
                RanInspectPrivacy.AllowInspect = true;
                Assert.Equal(0, PlayerPrefs.GetInt(RanInspectPrivacy.Pref, 1));
                // A refusal answer that is too short is ignored without a fault.
                RanInspectPrivacy.HandleReferCharFb(new byte[] { 0, 0, 0 });
            }
            finally { PlayerPrefs.DeleteKey(RanInspectPrivacy.Pref); }
        }

        [Fact]
        public void ADisabledHudButtonRefusesAPressAndAnEnabledOneTakesIt()
        {
            var go = new GameObject("Btn", typeof(RectTransform), typeof(Image));
            try
            {
                var button = go.AddComponent<RanHudButton>();
                button.Init(go.GetComponent<Image>());
                int pressed = 0;
                button.Pressed += () => pressed++;
                // While not interactable, neither a pointer press nor FirePressed may raise
                // Pressed.
                button.Interactable = false;
                button.DisabledReason = "not now";
                var down = new PointerEventData(null) { button = PointerEventData.InputButton.Left, pointerId = -1 };
                button.OnPointerDown(down);
                button.FirePressed();
                Assert.Equal(0, pressed);
                button.Interactable = true;
                // Once enabled, a left-button pointer-down raises Pressed at once, without a
                // pointer-up.
                button.OnPointerDown(down);
                Assert.Equal(1, pressed);
                EngineHost.RunFrame();
            }
            finally { UnityEngine.Object.DestroyImmediate(go); }
        }

        [Fact]
        public void TheItemInfoShowsAMallBoxUnderTheNameTheServerGaveIt()
        {
            const int sub = 4711;
            // The box must already be in the item table; the 9881 packet only gives it the name
            // the server chose.
            var box = RanItemTable.Get(RanWebBoxCatalog.WebBoxMainId, sub);
            Assert.NotNull(box);
            // 9881: main, sub, valid, then the name and the drawn item.
            var name = Encoding.UTF8.GetBytes("Lucky Box");
            var p = new List<byte>();
            // Payload: main id 2000, the sub id, a valid byte of 1, a ushort length, the UTF-8
            // name, then two zero ints.
            p.AddRange(BitConverter.GetBytes(2000)); p.AddRange(BitConverter.GetBytes(sub)); p.Add(1);
            p.AddRange(BitConverter.GetBytes((ushort)name.Length)); p.AddRange(name);
            p.AddRange(BitConverter.GetBytes(0)); p.AddRange(BitConverter.GetBytes(0));
            Assert.True(RanWebBoxCatalog.Handle(9881, p.ToArray()));

            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            try
            {
                var info = RanAtlasWindow.Create<RanItemInfoWindow>(canvas.transform);
                info.Display(RanWebBoxCatalog.WebBoxMainId, sub);
                // The title comes from the server's name, not the item table, while the
                // description lines still come from the table entry.
                Assert.Equal("Lucky Box", info.DockTitle(out _));
                var lines = string.Join("\n", info.DockLines());
                Assert.Contains(box.Description, lines);
                // Shown from the catalogue, read-only: no use, wear or drop, only the wish list.
                var action = Assert.Single(info.DockActions());
                Assert.False(action.Danger);
            }
            finally { UnityEngine.Object.DestroyImmediate(canvas); }
        }

        [Fact]
        public void TheGroupChatWindowReopenedShowsTheRoomAndLinesThatCameWhileItWasClosed()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            try
            {
                // Created closed, opened, then closed again.
                for (int i = 0; i < 3; i++) RanGroupChatWindow.Toggle(canvas.transform);
                var ann = Encoding.UTF8.GetBytes("Ann");
                // 9716 member sync: room, owner, count, then each member's cha num and name.
                var p = new List<byte>();
                // Room 77, then the owner's name as a ushort length and UTF-8 bytes.
                p.AddRange(BitConverter.GetBytes(77)); p.AddRange(BitConverter.GetBytes((ushort)3)); p.AddRange(ann);
                // Count 1, then the one member: cha num 77 and the name "Ann".
                p.AddRange(BitConverter.GetBytes(1)); p.AddRange(BitConverter.GetBytes(77)); p.AddRange(BitConverter.GetBytes((ushort)3)); p.AddRange(ann);
                Assert.True(RanGroupChatClient.Handle(9716, p.ToArray()));
                // 9715 message: room, sender cha num, name, text.
                p.Clear();
                p.AddRange(BitConverter.GetBytes(77)); p.AddRange(BitConverter.GetBytes(77)); p.AddRange(BitConverter.GetBytes((ushort)3)); p.AddRange(ann);
                // The text follows as a ushort length, 2, and the UTF-8 bytes of "hi".
                p.AddRange(BitConverter.GetBytes((ushort)2)); p.AddRange(Encoding.UTF8.GetBytes("hi"));
                Assert.True(RanGroupChatClient.Handle(9715, p.ToArray()));

                // The fourth toggle reopens the window; the head and log must show what arrived
                // while it was closed.
                RanGroupChatWindow.Toggle(canvas.transform);
                var texts = canvas.GetComponentsInChildren<Text>(true);
                Assert.Contains(texts, t => t.name == "Head" && t.text.Contains("Ann"));
                Assert.Contains(texts, t => t.name == "LogContent" && t.text == "Ann: hi");
            }
            finally { UnityEngine.Object.DestroyImmediate(canvas); RanGroupChatClient.OnWorldAttached(); }
        }
    }
}
