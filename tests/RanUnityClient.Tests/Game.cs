using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>
    /// One game server stand-in and the players started against it, driven through the player's commands as a user
    /// drives the client. An area's tests share one (as an xunit class fixture: <c>IClassFixture&lt;Game&gt;</c>), so the
    /// start and the way into the world are paid once an area.
    /// </summary>
    public class Game : IDisposable
    {
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "ran-game-" + Guid.NewGuid().ToString("N"));
        readonly List<RepoProcess> m_processes = new List<RepoProcess>();
        readonly Dictionary<string, PlayerDriver> m_world = new Dictionary<string, PlayerDriver>();
        public int Port { get; }
        readonly int m_nothing = RepoProcess.FreePort();

        public Game() : this("") { }
        protected Game(string serverArgs) : this(serverArgs, RepoProcess.FreePort()) { }

        /// <summary>Starts the game server stand-in with these extra arguments (an xunit fixture has one public constructor:
        /// a fixture that needs arguments derives from Game).</summary>
        protected Game(string serverArgs, int port)
        {
            Port = port;
            StartServer(serverArgs);
        }

        public RepoProcess Server { get; private set; }
        string m_serverArgs;

        /// <summary>Starts the game server stand-in (again, on the same port and data, once it was stopped).</summary>
        public void StartServer(string serverArgs = null)
        {
            m_serverArgs = serverArgs ?? m_serverArgs;
            Server = Start("GameServer", $"--port {Port} --data \"{Path.Combine(m_dir, "server")}\" {m_serverArgs}");
            Server.WaitFor("^listening on 127\\.0\\.0\\.1:" + Port);
        }

        /// <summary>How the players find the server: the address given as settings.</summary>
        protected virtual string Settings => $"--pref Ran_ServerIP=127.0.0.1 --pref Ran_ServerPort={Port}";

        /// <summary>A client started in the player, its first frame run (at the splash).</summary>
        public PlayerDriver Launch(string name, string extraArgs = "")
        {
            var p = new PlayerDriver(Start("UnityPlayer", $"--quiet --data \"{Path.Combine(m_dir, name)}\" {Settings} " +
                $"--pref ep9.bundleBasePc=http://127.0.0.1:{m_nothing}/ --pref ep9.pcPatchBaseThin=http://127.0.0.1:{m_nothing}/ --pref Ran_ControlMode=1 {extraArgs}"));
            p.Process.Send("frames 1");
            p.Process.WaitFor("^ok frames$", 60);
            return p;
        }

        /// <summary>A client started in the player, at the login page (past the splash and the patch gate).</summary>
        public PlayerDriver Player(string name, string extraArgs = "")
        {
            var p = Launch(name, extraArgs);
            p.Do("key Space");                                      // past the splash
            p.Until("Canvas/Box/Buttons", "Right");                 // the patch gate finds no update server: continue
            p.Do("click Canvas/Box/Buttons/Right");
            p.Until("LoginPanel", "LoginButton  button interactable");
            return p;
        }

        /// <summary>The character of that name in the world, its account registered and the character made on the first call.</summary>
        public PlayerDriver InWorld(string name)
        {
            if (m_world.TryGetValue(name, out var p)) return p;
            p = Player(name.ToLowerInvariant());
            p.Register(name.ToLowerInvariant() + "1");
            p.Login("secret12");
            p.Create(name);
            p.Enter(name);
            return m_world[name] = p;
        }

        RepoProcess Start(string project, string args)
        {
            var p = new RepoProcess(project, args);
            m_processes.Add(p);
            return p;
        }

        public virtual void Dispose()
        {
            foreach (var p in m_processes) p.Dispose();
            try { Directory.Delete(m_dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>One client in the player: its commands, its screen (dump), and the steps from the login page into the world.</summary>
    public sealed class PlayerDriver
    {
        public PlayerDriver(RepoProcess process) { Process = process; }
        public RepoProcess Process { get; }

        /// <summary>Runs one player command and waits for its answer; a refusal fails the test.</summary>
        public void Do(string command)
        {
            Process.Send(command);
            string line = Process.WaitFor("^(ok \\w+$|player: \\w+: .*)", 60).Value;
            Assert.True(line.StartsWith("ok "), command + " -> " + line);
        }

        /// <summary>The dump of NAME (the screen), or null when no such object is active.</summary>
        public string Screen(string name)
        {
            Process.Send("dump " + name);
            var sb = new StringBuilder();
            for (string line; (line = Process.WaitFor(".*", 60).Value) != "ok dump";)
            {
                if (line.StartsWith("player: dump: ")) return null;
                sb.AppendLine(line);
            }
            return sb.ToString();
        }

        /// <summary>What the client logged since the last call.</summary>
        public string Log()
        {
            Process.Send("log");
            var sb = new StringBuilder();
            for (string line; (line = Process.WaitFor(".*", 60).Value) != "ok log";) sb.AppendLine(line);
            return sb.ToString();
        }

        /// <summary>Taps the world object until the window shows that text (the first frames of the world may still hold
        /// something over it that takes the tap); returns the window's dump.</summary>
        public string TapUntil(string target, string window, string text)
        {
            for (int i = 0; ; i++)
            {
                // the player refuses a tap while something on the screen covers the object
                Process.Send("tap " + target);
                string answer = Process.WaitFor("^(ok \\w+$|player: \\w+: )", 60).Value;
                Do("frames 20");
                string screen = Screen(window);
                if (screen != null && screen.Contains(text)) return screen;
                Assert.True(i < 10, $"tapping {target} opened no {window} with '{text}' ({answer}):\n{screen}");
                Do("frames 30");
            }
        }

        public string Until(string name, string text) => Until(name, s => s.Contains(text));

        /// <summary>Runs frames until the dump of NAME satisfies the check; returns that dump.</summary>
        public string Until(string name, Func<string, bool> check, double seconds = 45)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string screen;
            while (!((screen = Screen(name)) != null && check(screen)))
            {
                Assert.True(DateTime.UtcNow < until, $"{name} not as expected after {seconds} s:\n{screen ?? Screen("")}");
                Do("frames 15");
            }
            return screen;
        }

        /// <summary>Registers through the client's own form, the captcha read off the screen.</summary>
        public void Register(string user)
        {
            Do("click RegisterNavButton");
            string captcha = Regex.Match(Until("RegisterPanel/CaptchaCode", "text="), "\"(\\d+)\"").Groups[1].Value;
            foreach (var (field, text) in new[] { ("RegUsernameField", user), ("RegPasswordField", "secret12"), ("RegConfirmField", "secret12"),
                ("RegPinField", "1357"), ("RegPinConfirmField", "1357"), ("RegCaptchaField", captcha), ("RegMailField", user + "@example.com"),
                ("RegFullNameField", "Test Player"), ("RegSaField", "answer12"), ("RegSaConfirmField", "answer12") })
                Do($"type {field} {text}");
            Do("click SubmitRegButton");
            Until("LoginPanel", $"UsernameField  input=\"{user}\"");
            Do("click RanLoginAlert/Box/Ok");
        }

        /// <summary>Logs in and picks the first server and channel: the character list.</summary>
        public void Login(string password)
        {
            Do("type PasswordField " + password);
            Do("click LoginButton");
            Until("ServerPanel", "ServerButton1");
            Do("click ServerButton1");
            Until("ServerPanel", "ChannelButton1  button interactable");
            Do("click ChannelButton1");
            Until("CharacterListPanel", "CreateButton");
        }

        /// <summary>Creates a character of the first school and class from the character list, back on the list.</summary>
        public void Create(string name)
        {
            Do("click CreateButton");
            Until("CharacterPanel", "SelectSchoolClassStep");
            Do("click PrimaryButton");
            Until("CharacterPanel", "CharacterNameField");
            Do("type CharacterNameField " + name);
            Do("click PrimaryButton");
            Until("CharacterListPanel/CharacterCards", $"Name  text=\"{name}\"");
        }

        /// <summary>Starts the selected character: the world with the HUD.</summary>
        public void Enter(string name)
        {
            Do("click StartButton");
            Until("RanHudMobile/Layout_vitals", name);
            Until("", s => !s.Contains("LoadingCanvas"));     // the HUD is up under the loading screen a while; a user waits
        }

        /// <summary>The x and z of the object's position in its dump line.</summary>
        public static (float x, float z) Ground(string dump)
        {
            var v = Regex.Match(dump, "at \\(([^)]*)\\)").Groups[1].Value.Split(", ");
            return (float.Parse(v[0], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture));
        }
    }
}
