/*
 * FileServer serves a temporary folder over HTTP on a free loopback port, using python3's
 * http.server. GameRun builds a temporary install: a `Game` link to the player and a `data`
 * folder. It starts the player with `--pref` settings, gathers its stdout and stderr, and lets a
 * test send console lines and quit. PatcherTests point `ep9.pcPatchBaseThin` at served or
 * unreachable URLs. They then read `pcpatch-thin.log` in the data folder to check the order of the
 * patcher's steps. They also check the files it leaves behind: a staged `Managed.next`, a pending
 * record, a bad-build marker, or a rollback script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>A static file server on 127.0.0.1 (python3 -m http.server) on a free port, killed on Dispose.</summary>
    sealed class FileServer : IDisposable
    {
        readonly Process m_proc;
        /// <summary>
        /// The folder is created as soon as the server object is built. It is passed as
        /// `--directory`, so server paths map to paths under it, and it is deleted on Dispose.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("patch-srv-").FullName;
        public readonly string Url;

        public FileServer()
        {
            int port = RepoProcess.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-m", "http.server", "--bind", "127.0.0.1", port.ToString(), "--directory", Dir }) psi.ArgumentList.Add(a);
            m_proc = Process.Start(psi);
            // Both streams are redirected and read through to the end so the server's request
            // logging cannot fill a pipe and stall it. The empty handlers throw the lines away.
            m_proc.OutputDataReceived += (s, e) => { };
            m_proc.ErrorDataReceived += (s, e) => { };
            m_proc.BeginOutputReadLine();
            m_proc.BeginErrorReadLine();
            // Tries a TCP connect every 50 ms until the server accepts. The exception filter only
            // swallows failures for 15 s and while python3 is alive; after that the
            // SocketException escapes and the constructor throws.
            for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(50))
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } }
                catch (SocketException) when (sw.Elapsed.TotalSeconds < 15 && !m_proc.HasExited) { }
            }
        }

        public void Put(string path, byte[] bytes)
        {
            var full = Path.Combine(Dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, bytes);
        }

        public void Dispose()
        {
            // The process can exit between the HasExited check and Kill, which throws
            // InvalidOperationException. That case is ignored.
            try { if (!m_proc.HasExited) { m_proc.Kill(); m_proc.WaitForExit(5000); } } catch (InvalidOperationException) { }
            m_proc.Dispose();
            // A folder that cannot be deleted is left behind rather than failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>An install (the player as `Game`, its `Game_Data`) and the player process started in it.</summary>
    sealed class GameRun : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("patch-game-").FullName;
        public string GameData => Path.Combine(Root, "Game_Data");
        public string Data => Path.Combine(Root, "data");
        /// <summary>
        /// Output and error lines arrive on pool threads, so every access to this builder takes a
        /// lock on it.
        /// </summary>
        readonly StringBuilder m_out = new StringBuilder();
        Process m_proc;

        public GameRun()
        {
            Directory.CreateDirectory(Data);
            // The game's own name, so that another player running on the machine is not taken for a second window.
            File.CreateSymbolicLink(Path.Combine(Root, "Game"), Path.Combine(AppContext.BaseDirectory, "UnityPlayer"));
        }

        public string Output { get { lock (m_out) return m_out.ToString(); } }
        public Process Process => m_proc;

        /// <summary>
        /// A null `comSpec` leaves the player with no ComSpec at all. Each pref string is passed as
        /// its own `--pref key=value` pair.
        /// </summary>
        public void Start(string comSpec, params string[] prefs)
        {
            var psi = new ProcessStartInfo(Path.Combine(Root, "Game"))
            {
                WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var a in new[] { "--quiet", "--data", Data, "--game-data", GameData }) psi.ArgumentList.Add(a);
            foreach (var p in prefs) { psi.ArgumentList.Add("--pref"); psi.ArgumentList.Add(p); }
            // Temporary files go into the install root, which is why the first patcher test looks
            // for the swap script under `Root`.
            psi.Environment["TMPDIR"] = Root;
            psi.Environment.Remove("ComSpec");
            if (comSpec != null) psi.Environment["ComSpec"] = comSpec;
            m_proc = Process.Start(psi);
            // A null `Data` marks the end of a stream and is not recorded.
            DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (m_out) m_out.AppendLine(e.Data); };
            m_proc.OutputDataReceived += keep;
            m_proc.ErrorDataReceived += keep;
            m_proc.BeginOutputReadLine();
            m_proc.BeginErrorReadLine();
        }

        public void Send(string line) { m_proc.StandardInput.WriteLine(line); m_proc.StandardInput.Flush(); }

        /// <summary>Waits until `read` (polled) holds `text`; returns what it read.</summary>
        public static string WaitFor(Func<string> read, string text, double seconds = 30)
        {
            for (var sw = Stopwatch.StartNew(); ; Thread.Sleep(50))
            {
                var s = read() ?? "";
                if (s.Contains(text) || sw.Elapsed.TotalSeconds > seconds) return s;
            }
        }

        /// <summary>Quits the game as the player does and returns its exit code.</summary>
        public int Quit()
        {
            // The player may already have closed its input or exited. Writing then throws
            // IOException, which is ignored so the exit code can still be read.
            try { Send("quit"); } catch (IOException) { }
            Assert.True(m_proc.WaitForExit(30000), "the player did not quit");
            // A timed WaitForExit can return before the redirected output has been fully read.
            // This untimed call waits for those reads to finish.
            m_proc.WaitForExit();
            return m_proc.ExitCode;
        }

        public void Dispose()
        {
            // m_proc is null when Start was never called, which is why both steps here check for
            // null.
            try { if (m_proc != null && !m_proc.HasExited) { m_proc.Kill(); m_proc.WaitForExit(5000); } } catch (InvalidOperationException) { }
            m_proc?.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>The PC code patcher, run by the player at load in an install laid out as the engine installs a game.</summary>
    public class PatcherTests
    {
        /// <summary>
        /// This pref key is followed by the base URL that the patcher fetches `patch-manifest.json`
        /// and the files from.
        /// </summary>
        const string Base = "ep9.pcPatchBaseThin=";
        static readonly byte[] NewBuild = Encoding.ASCII.GetBytes("the next build of the client's assembly");

        static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
        /// <summary>
        /// The manifest has one entry for Assembly-CSharp.dll: `n` is the name, `s` the size in
        /// bytes and `h` the lowercase SHA-256 hex.
        /// </summary>
        static string Manifest(string build, long size, string hash) =>
            "{\"exeGen\":1,\"build\":\"" + build + "\",\"files\":[{\"n\":\"Assembly-CSharp.dll\",\"s\":" + size + ",\"h\":\"" + hash + "\"}]}";
        /// <summary>
        /// Returns an empty string while the log is missing or cannot be read, so WaitFor just
        /// keeps polling until the patcher writes it.
        /// </summary>
        static string Log(GameRun g) { try { return File.ReadAllText(Path.Combine(g.Data, "pcpatch-thin.log")); } catch (IOException) { return ""; } }

        [Fact]
        public void ChangedAssemblyIsDownloadedCheckedAndLeftPendingForTheSwap()
        {
            using var srv = new FileServer();
            using var game = new GameRun();
            srv.Put("cp/patch-manifest.json", Encoding.UTF8.GetBytes(Manifest("b2", NewBuild.Length, Sha(NewBuild))));
            srv.Put("cp/Assembly-CSharp.dll", NewBuild);
            // The swap script is Windows-only: ComSpec names `true`, so starting it runs nothing here, and the game
            // exits as it does once the script is started.
            game.Start(File.Exists("/bin/true") ? "/bin/true" : "/usr/bin/true", Base + srv.Url + "cp");
            // The patcher ends the process on its own once the swap script is started, so the test
            // waits for exit rather than calling Quit.
            Assert.True(game.Process.WaitForExit(30000), "the patcher did not exit for the swap");

            var log = Log(game);
            // The assertion below needs `differ >= 0` and each index to be larger than the one
            // before it, which proves all four lines are present and in this order. The whole log
            // is the failure message.
            int differ = log.IndexOf("build b2: 1 file(s) differ: Assembly-CSharp.dll");
            int verified = log.IndexOf("Assembly-CSharp.dll: downloaded + verified (" + NewBuild.Length + " bytes)");
            int script = log.IndexOf("swap script " + game.Root + "/ep9_pcpatch_");
            int exiting = log.IndexOf("swap script started (update b2) - exiting");
            Assert.True(differ >= 0 && differ < verified && verified < script && script < exiting, log);
            // The download is staged in `Managed.next`, and the pending record says zero starts
            // for build b2. The live `Managed` copy is still the old assembly.
            Assert.Equal(NewBuild, File.ReadAllBytes(Path.Combine(game.GameData, "Managed.next", "Assembly-CSharp.dll")));
            Assert.Equal("{\"starts\":0,\"build\":\"b2\",\"files\":[\"Assembly-CSharp.dll\"]}",
                File.ReadAllText(Path.Combine(game.Data, "pcpatch-thin.pending.next")));
            Assert.NotEqual(NewBuild, File.ReadAllBytes(Path.Combine(game.GameData, "Managed", "Assembly-CSharp.dll")));
        }

        [Fact]
        public void FileWhoseHashIsNotTheManifestsIsRefused()
        {
            using var srv = new FileServer();
            using var game = new GameRun();
            // The size matches NewBuild, but the hash is that of a single byte, so the only check
            // that can fail is the SHA-256 comparison.
            srv.Put("cp/patch-manifest.json", Encoding.UTF8.GetBytes(Manifest("b3", NewBuild.Length, Sha(new byte[] { 1 }))));
            srv.Put("cp/Assembly-CSharp.dll", NewBuild);
            // This base ends with a slash, unlike the first test's; both reach the same served
            // files.
            game.Start(null, Base + srv.Url + "cp/");
            var log = GameRun.WaitFor(() => Log(game), "continuing with current code");
            Assert.Contains("Assembly-CSharp.dll: sha256 mismatch", log);
            Assert.Contains("download of Assembly-CSharp.dll failed: sha256 mismatch - continuing with current code", log);
            // After the refused download, neither a staging folder nor a pending record exists.
            Assert.False(Directory.Exists(Path.Combine(game.GameData, "Managed.next")));
            Assert.False(File.Exists(Path.Combine(game.Data, "pcpatch-thin.pending.next")));
            Assert.Equal(0, game.Quit());
        }

        [Fact]
        public void WithoutTheFileServerTheGameGoesOn()
        {
            using var game = new GameRun();
            // Nothing listens on this port, so the manifest request fails to connect.
            game.Start(null, Base + "http://127.0.0.1:" + RepoProcess.FreePort() + "/cp/");
            var log = GameRun.WaitFor(() => Log(game), "continuing with current code");
            Assert.Contains("manifest fetch failed (Cannot connect to destination host) - continuing with current code", log);
            // The game still answers console commands and runs frames after the failed fetch.
            game.Send("frames 10");
            Assert.Contains("ok frames", GameRun.WaitFor(() => game.Output, "ok frames"));
            Assert.Equal(0, game.Quit());
        }

        [Fact]
        public void BuildThatKeepsFailingToStartIsRolledBack()
        {
            using var game = new GameRun();
            // The install is set up as if build b1 had been swapped in and had started twice
            // without reaching stable: the old assembly is in `Managed.bak` and the pending record
            // says `starts` 2.
            var bak = Path.Combine(game.GameData, "Managed.bak");
            Directory.CreateDirectory(bak);
            File.WriteAllBytes(Path.Combine(bak, "Assembly-CSharp.dll"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(game.Data, "pcpatch-thin.pending"), "{\"starts\":2,\"build\":\"b1\",\"files\":[\"Assembly-CSharp.dll\"]}");
            game.Start(null, Base + "http://127.0.0.1:" + RepoProcess.FreePort() + "/cp/");

            var log = GameRun.WaitFor(() => Log(game), "-> not started");
            Assert.Contains("crash guard: build b1 failed to reach stable 2 times - rolling back", log);
            // The marker file holds just the name of the build that was rolled back.
            Assert.Equal("b1", File.ReadAllText(Path.Combine(game.Data, "pcpatch-thin.bad")));
            Assert.False(File.Exists(Path.Combine(game.Data, "pcpatch-thin.pending")));
            // The rollback script is a Windows command script; here it cannot start, and the log names the script it wrote.
            Assert.Contains("starting swap script failed: ", log);
            // The regex takes the `.cmd` path that the log names between "swap script" and "-> not
            // started", and the script is read from that path.
            var script = File.ReadAllText(Regex.Match(log, @"swap script (\S+\.cmd) -> not started").Groups[1].Value);
            // The script copies the backed-up assembly over the live one, using the EP9_BAK and
            // EP9_MANAGED variables.
            Assert.Contains("copy /B /Y \"%EP9_BAK%\\Assembly-CSharp.dll\" \"%EP9_MANAGED%\\Assembly-CSharp.dll\"", script);
            Assert.Contains("rollback done", script);
            // The log never mentions a manifest, so the run rolls back instead of fetching a
            // patch.
            Assert.DoesNotContain("manifest", log);
            Assert.Equal(0, game.Quit());
        }
    }
}
