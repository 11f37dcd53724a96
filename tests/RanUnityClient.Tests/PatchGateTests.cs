/*
 * Starts two players side by side and drives both through the patch gate with console commands.
 * One player's bundle base points at a local file server that holds a patch manifest. The other
 * points at a port where nothing listens. Both must reach the login page. The served run must log
 * the manifest build and keep a copy in its data folder, and the offline run must log a connection
 * error. Cmd only reads what each player wrote after the command was sent, so replies to earlier
 * commands cannot satisfy a wait.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The patch gate before the login page, in the player, with its manifest served and without a server.</summary>
    public class PatchGateTests
    {
        /// <summary>
        /// The output length is taken before sending, so only text produced after this command is
        /// searched for `until`.
        /// </summary>
        static string Cmd(GameRun g, string command, string until)
        {
            int at = g.Output.Length;
            g.Send(command);
            return GameRun.WaitFor(() => g.Output.Substring(at), until);
        }

        /// <summary>Waits for the gate's "retry"/"continue" question, answers "continue" and returns the screen and the log after it.</summary>
        static (string screen, string log) ContinueToLogin(GameRun g)
        {
            string gate = "";
            // The gate first waits about 20 s for the version check, which needs the config site.
            for (var sw = Stopwatch.StartNew(); !gate.Contains("Right  button interactable") && sw.Elapsed.TotalSeconds < 60; Thread.Sleep(500))
                gate = Cmd(g, "dump RanPatchGate", "dump");
            // After the loop, this assertion fails with the last dump if the button never became
            // interactable.
            Assert.Contains("Right  button interactable\n          T  text=\"เล่นต่อ\"", gate.Replace("\r", ""));
            Cmd(g, "click Buttons/Right", "click");
            Cmd(g, "frames 5", "ok frames");
            return (Cmd(g, "dump", "ok dump"), Cmd(g, "log", "ok log"));
        }

        [Fact]
        public async Task GateReachesTheLoginPageWithItsManifestAndAfterContinueWithout()
        {
            using var srv = new FileServer();
            using var served = new GameRun();
            using var offline = new GameRun();
            srv.Put("bundles-pc/patch-manifest.json", Encoding.UTF8.GetBytes("{\"build\":\"d5\",\"totalBytes\":3,\"files\":[{\"n\":\"maps\",\"s\":3}]}"));
            // The port is free and nothing is started on it, so every request to this base fails
            // to connect.
            string closed = "http://127.0.0.1:" + RepoProcess.FreePort() + "/";
            served.Start(null, "ep9.bundleBasePc=" + srv.Url + "bundles-pc/", "ep9.pcPatchBaseThin=" + closed);
            offline.Start(null, "ep9.bundleBasePc=" + closed + "bundles-pc/", "ep9.pcPatchBaseThin=" + closed);
            // Both players wait at their gates at the same time, so the roughly 20 s checks
            // overlap rather than add up. Task.WhenAll keeps the order, so runs[0] is the served
            // player and runs[1] the offline one.
            var runs = await Task.WhenAll(Task.Run(() => ContinueToLogin(served)), Task.Run(() => ContinueToLogin(offline)));

            foreach (var (screen, _) in runs)
            {
                Assert.DoesNotContain("RanPatchGate", screen);
                Assert.Contains("LoginButton  button interactable", screen);
            }
            Assert.Contains("[patch] manifest (เว็บ) build=d5", runs[0].log);
            // The first 13 characters of the saved file are exactly `{"build":"d5"`, so the player
            // stored the served manifest as it came.
            Assert.Equal("{\"build\":\"d5\"", File.ReadAllText(Path.Combine(served.Data, "patch", "patch-manifest.json")).Substring(0, 13));
            Assert.Contains("[patch] โหลด patch-manifest.json ไม่ได้ (ConnectionError", runs[1].log);
            // A zero exit code from both players shows that neither path through the gate left the
            // game in a failing state.
            Assert.Equal(0, served.Quit());
            Assert.Equal(0, offline.Quit());
        }
    }
}
