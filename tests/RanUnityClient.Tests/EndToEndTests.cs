using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The client's start, driven through the player's commands against the game server stand-in.</summary>
    public sealed class EndToEndTests : IDisposable
    {
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "ran-e2e-" + Guid.NewGuid().ToString("N"));
        readonly List<RepoProcess> m_processes = new List<RepoProcess>();

        [Fact]
        public void RegisterLoginCreateAndEnter_SecondClientSeesMoveAndChat()
        {
            int port = RepoProcess.FreePort(), nothing = RepoProcess.FreePort();
            var server = Start("GameServer", $"--port {port} --data \"{Path.Combine(m_dir, "server")}\"");
            server.WaitFor("^listening on 127\\.0\\.0\\.1:" + port);
            var a = Player("a", port, nothing);
            var b = Player("b", port, nothing);

            foreach (var p in new[] { a, b })
            {
                Do(p, "key Space");                                      // past the splash
                Until(p, "Canvas/Box/Buttons", "Right");                 // the patch gate finds no update server: continue
                Do(p, "click Canvas/Box/Buttons/Right");
                Until(p, "LoginPanel", "LoginButton  button interactable");
            }

            Register(a, "alice1");
            Do(a, "type PasswordField wrongpass1");
            Do(a, "click LoginButton");
            Assert.Contains("ไอดีหรือรหัสผ่านไม่ถูกต้อง", Until(a, "RanLoginAlert", "Message"));
            Do(a, "click RanLoginAlert/Box/Ok");
            Do(a, "wait 2");                                             // the input lock after a refusal
            Enter(a, "secret12", "Ali", "Alicia");

            Register(b, "bobby2");
            Enter(b, "secret12", null, "Bobbin");

            string spawned = Until(b, "RemotePlayer_1_Alicia", "RemotePlayer_1_Alicia");
            Do(a, "hold W 1");
            Do(a, "frames 90");
            Until(b, "RemotePlayer_1_Alicia", s => Apart(Ground(s), Ground(spawned)) > 1f);

            Do(a, "click Button_chat");
            Do(a, "type ChatInput hello from alicia");
            Do(a, "click Button_chatsend");
            Do(b, "click Button_chat");
            Assert.Contains("Alicia", Until(b, "ChatScroll", "hello from alicia"));
        }

        /// <summary>Registers through the client's own form, the captcha read off the screen.</summary>
        void Register(RepoProcess p, string user)
        {
            Do(p, "click RegisterNavButton");
            string captcha = Regex.Match(Until(p, "RegisterPanel/CaptchaCode", "text="), "\"(\\d+)\"").Groups[1].Value;
            foreach (var (field, text) in new[] { ("RegUsernameField", user), ("RegPasswordField", "secret12"), ("RegConfirmField", "secret12"),
                ("RegPinField", "1357"), ("RegPinConfirmField", "1357"), ("RegCaptchaField", captcha), ("RegMailField", user + "@example.com"),
                ("RegFullNameField", "Test Player"), ("RegSaField", "answer12"), ("RegSaConfirmField", "answer12") })
                Do(p, $"type {field} {text}");
            Do(p, "click SubmitRegButton");
            Until(p, "LoginPanel", $"UsernameField  input=\"{user}\"");
            Do(p, "click RanLoginAlert/Box/Ok");
        }

        /// <summary>Logs in, picks the one channel, creates a character (after a refused name, if given) and enters the world.</summary>
        void Enter(RepoProcess p, string password, string refusedName, string name)
        {
            Do(p, "type PasswordField " + password);
            Do(p, "click LoginButton");
            Until(p, "ServerPanel", "ServerButton1");
            Do(p, "click ServerButton1");
            Until(p, "ServerPanel", "ChannelButton1  button interactable");
            Do(p, "click ChannelButton1");
            Until(p, "CharacterListPanel", "CreateButton");
            Do(p, "click CreateButton");
            Until(p, "CharacterPanel", "SelectSchoolClassStep");
            Do(p, "click PrimaryButton");
            Until(p, "CharacterPanel", "CharacterNameField");
            if (refusedName != null)
            {
                Do(p, "type CharacterNameField " + refusedName);
                Do(p, "click PrimaryButton");
                Assert.Contains("ชื่อต้องยาวอย่างน้อย 4", Until(p, "RanLoginAlert", "Message"));
                Do(p, "click RanLoginAlert/Box/Ok");
                Assert.Contains("CharacterNameField", Screen(p, "CharacterPanel"));
            }
            Do(p, "type CharacterNameField " + name);
            Do(p, "click PrimaryButton");
            Until(p, "CharacterListPanel/CharacterCards", $"Name  text=\"{name}\"");
            Do(p, "click StartButton");
            Until(p, "RanHudMobile/Layout_vitals", name);
        }

        RepoProcess Start(string project, string args)
        {
            var p = new RepoProcess(project, args);
            m_processes.Add(p);
            return p;
        }

        RepoProcess Player(string name, int port, int nothing)
        {
            var p = Start("UnityPlayer", $"--quiet --data \"{Path.Combine(m_dir, name)}\" --pref Ran_ServerIP=127.0.0.1 --pref Ran_ServerPort={port} " +
                $"--pref ep9.bundleBasePc=http://127.0.0.1:{nothing}/ --pref Ran_ControlMode=1");
            p.Send("frames 1");
            p.WaitFor("^ok frames$", 60);
            return p;
        }

        /// <summary>Runs one player command and waits for its answer; a refusal fails the test.</summary>
        static void Do(RepoProcess p, string command)
        {
            p.Send(command);
            string line = p.WaitFor("^(ok \\w+$|player: \\w+: )", 60).Value;
            Assert.True(line.StartsWith("ok "), command + " -> " + line);
        }

        /// <summary>The dump of NAME (the screen), or null when no such object is active.</summary>
        static string Screen(RepoProcess p, string name)
        {
            p.Send("dump " + name);
            var sb = new StringBuilder();
            for (string line; (line = p.WaitFor(".*", 60).Value) != "ok dump";)
            {
                if (line.StartsWith("player: dump: ")) return null;
                sb.AppendLine(line);
            }
            return sb.ToString();
        }

        static string Until(RepoProcess p, string name, string text) => Until(p, name, s => s.Contains(text));

        /// <summary>Runs frames until the dump of NAME satisfies the check; returns that dump.</summary>
        static string Until(RepoProcess p, string name, Func<string, bool> check, double seconds = 45)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string screen;
            while (!((screen = Screen(p, name)) != null && check(screen)))
            {
                Assert.True(DateTime.UtcNow < until, $"{name} not as expected after {seconds} s:\n{screen ?? Screen(p, "")}");
                Do(p, "frames 15");
            }
            return screen;
        }

        /// <summary>The x and z of the object's position in its dump line.</summary>
        static (float x, float z) Ground(string dump)
        {
            var v = Regex.Match(dump, "at \\(([^)]*)\\)").Groups[1].Value.Split(", ");
            return (float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture));
        }

        static float Apart((float x, float z) a, (float x, float z) b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

        public void Dispose()
        {
            foreach (var p in m_processes) p.Dispose();
            try { Directory.Delete(m_dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
