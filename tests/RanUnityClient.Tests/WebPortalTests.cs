/*
 * Runs the built player against a copy of the shipped web site, served by Python's http.server on
 * a free local port, so the version gate, patch notes, login server address, loading picture and
 * game popup are all read over HTTP. The Portal fixture copies the site to a temporary folder,
 * writes its Game port into the config, starts the web server and waits for it to accept
 * connections. Each player is pointed at it by host-name mappings, and the fixture is shared by
 * every test in the class, so a test that edits the site's files puts them back afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The jobs that read the client's web sites (server config, version gate, patch notes, game popup, loading
    /// pictures), driven through the player against stubs/WebPortal served by python's http.server.</summary>
    public sealed class WebPortalTests : IClassFixture<WebPortalTests.Portal>
    {
        /// <summary>The game server stand-in and a copy of stubs/WebPortal, its config naming this stand-in's port, served once;
        /// the players send the sites' host names there (--web) and are given no server address.</summary>
        public sealed class Portal : Game
        {
            /// <summary>
            /// Every host the client reads from is mapped to the one local web server.
            /// </summary>
            static readonly string[] Hosts = { "galdezo-online.example", "game-portal.example", "game.example", "loading.example" };
            public readonly string Site = Directory.CreateTempSubdirectory("ran-portal-").FullName;
            readonly Process m_web;
            readonly int m_webPort = RepoProcess.FreePort();

            public Portal()
            {
                string shipped = Path.Combine(RepoProcess.Root, "stubs", "WebPortal");
                foreach (var f in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
                {
                    var to = Path.Combine(Site, Path.GetRelativePath(shipped, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(f, to);
                }
                string config = Path.Combine(Site, "client", "ran_version.txt");
                // Rewrites the config's server port to this fixture's Port, so a login reaches the
                // server the fixture runs instead of the shipped port.
                File.WriteAllText(config, File.ReadAllText(config).Replace("Port: 29001", "Port: " + Port));
                m_web = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {m_webPort} --directory \"{Site}\"")
                    { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
                m_web.BeginOutputReadLine();
                m_web.BeginErrorReadLine();
                // Polls a connection every 100 ms; after 20 seconds the exception filter stops
                // matching and the SocketException ends the constructor.
                for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(100))
                    try { using var c = new TcpClient("127.0.0.1", m_webPort); break; }
                    catch (SocketException) when (sw.Elapsed.TotalSeconds < 20) { }
            }

            /// <summary>
            /// Builds one "--web host=address" argument per host, all naming the local web server's
            /// port.
            /// </summary>
            protected override string Settings => string.Join(" ", Hosts.Select(h => $"--web {h}=http://127.0.0.1:{m_webPort}"));

            public override void Dispose()
            {
                // Kill(true) also ends child processes; an already-exited process throws
                // InvalidOperationException, which is ignored.
                try { m_web.Kill(true); } catch (InvalidOperationException) { }
                m_web.Dispose();
                base.Dispose();
                // A failure to delete the temporary folder is ignored so that Dispose still
                // completes.
                try { Directory.Delete(Site, true); } catch (IOException) { }
            }
        }

        readonly Portal m_portal;
        public WebPortalTests(Portal portal) { m_portal = portal; }

        [Fact]
        public void NotesOnceThenFromTheirButton_TheConfigsServer_LoadingPictureServedThenCached_PopupHiddenToday()
        {
            var p = m_portal.Player("ines");
            Assert.Null(p.Screen("RanVersionGate"));                            // the config's version is the install's
            Assert.Contains("Title  text=\"Update notes\"", p.Until("PatchNotesPanel", "Title"));
            p.Do("click PatchNotesPanel/Box/ปิด");
            p.Register("ines1");
            p.Login("secret12");                                                 // at the server the config names
            p.Create("Ines");
            p.Do("click StartButton");
            Assert.Contains("Picture  texture=16x9", p.Until("LoadingCanvas", "Picture"));
            Assert.Contains("Picture  texture=8x6", p.Until("RanGamePopupCanvas", "Picture"));
            p.Do("click RanGamePopupCanvas/HideToday");
            p.Do("click RanGamePopupCanvas/Close");
            Quit(p);

            // The next start, the same data folder, the loading site down.
            p = m_portal.Player("ines", "--web loading.example=http://127.0.0.1:" + RepoProcess.FreePort());
            p.Until("PatchNotesButton", "button interactable");
            p.Do("frames 60");
            Assert.Null(p.Screen("PatchNotesPanel"));
            p.Do("click PatchNotesButton");
            p.Until("PatchNotesPanel", "Update notes");
            p.Do("click PatchNotesPanel/Box/ปิด");
            p.Do("type UsernameField ines1");
            p.Login("secret12");
            p.Do("click StartButton");
            Assert.Contains("Picture  texture=16x9", p.Until("LoadingCanvas", "Picture"));
            // Waits until the HUD is up and the loading screen is gone, then 60 more frames, so a
            // popup shown after loading would have had its chance to appear.
            p.Until("", s => s.Contains("Layout_vitals") && !s.Contains("LoadingCanvas"));
            p.Do("frames 60");
            Assert.Null(p.Screen("RanGamePopupCanvas"));
        }

        [Fact]
        public void ANewerVersionBlocksTheLoginPage_NotesSwitchedOffLeaveTheirButtonOff()
        {
            string config = Path.Combine(m_portal.Site, "client", "ran_version.txt"), notes = Path.Combine(m_portal.Site, "api", "patchnotes");
            string shippedConfig = File.ReadAllText(config), shippedNotes = File.ReadAllText(notes);
            try
            {
                // A version of 9999 is newer than any install, so the gate blocks the login page.
                File.WriteAllText(config, Regex.Replace(shippedConfig, "Version: .*", "Version: 9999"));
                File.WriteAllText(notes, shippedNotes.Replace("\"on\":true", "\"on\":false"));
                var p = m_portal.Launch("vera");
                p.Do("key Space");
                Assert.Contains("<b>9999</b>", p.Until("RanVersionGate", "Quit  button interactable"));
                p.Do("frames 60");
                Assert.DoesNotContain("PatchNotesButton", p.Until("LoginCanvas", "LoginButton"));
                Quit(p);
            }
            finally
            {
                File.WriteAllText(config, shippedConfig);
                File.WriteAllText(notes, shippedNotes);
            }
        }

        /// <summary>
        /// Sends the quit command and waits until the player reports the exact line "player: quit",
        /// so the next start does not overlap this one.
        /// </summary>
        static void Quit(PlayerDriver p)
        {
            p.Process.Send("quit");
            p.Process.WaitFor("^player: quit$");
        }
    }
}
