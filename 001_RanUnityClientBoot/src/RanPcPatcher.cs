/*
 * Checks at startup whether the game's own managed DLLs differ from a published manifest,
 * downloads and hash-checks the changed ones into Managed.next, then hands over to a generated
 * batch script that waits for this process to exit, backs up and replaces the files, and
 * relaunches the game. Boot wires it together: it resolves the paths, runs the crash guard, and
 * then starts the update coroutine. The crash guard reads the pending marker left by an earlier
 * swap and either counts one more start or launches a rollback from Managed.bak. Steps share
 * static paths, the marker files in persistentDataPath (pending, pending.next, bad, attempts) and
 * the flags watchStable and sceneSeen. The update writes pending.next, and the script renames it
 * to pending only after every file was applied, so the crash guard only counts starts of code that
 * is really installed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RanUnityClient.Boot
{
    // Headless patcher for the game's own code DLLs: reads a manifest, downloads changed files into Managed.next,
    // swaps them in with a batch script after the game exits (backups in Managed.bak) and relaunches the game.
    // A build that keeps failing to reach the stable point is rolled back from Managed.bak.
    public sealed class RanPcPatcher : MonoBehaviour
    {
        /// <summary>
        /// Tag prefixes every marker, log and temp name in persistentDataPath, so changing it
        /// leaves existing pending, bad and attempts files unread.
        /// </summary>
        const string Tag = "pcpatch-thin";
        /// <summary>
        /// Default base URL for the manifest and files; PatchBase uses it only when the PlayerPrefs
        /// override is blank.
        /// </summary>
        const string PatchDirDefault = "https://cdn.example/pc/codepatch-thin/";
        /// <summary>
        /// PlayerPrefs key whose trimmed, non-empty value replaces PatchDirDefault in PatchBase.
        /// </summary>
        const string PatchBasePrefs = "ep9.pcPatchBaseThin";
        /// <summary>
        /// Plan ignores any manifest whose exeGen differs, so DLL patches are only applied to the
        /// EXE generation they name.
        /// </summary>
        const int ExeGen = 1;
        // timeouts: a wedged download must never block the game for hours
        const int ManifestTimeoutSec = 5;
        /// <summary>
        /// Per-file request limit; a file that has not finished in time fails, and the whole update
        /// is dropped for this boot.
        /// </summary>
        const int FileTimeoutSec = 120;
        // crash guard: seconds of game running after the first in-game scene before a pending build is accepted
        const float StableSeconds = 15f;
        // boots allowed without reaching the stable point before the build is rolled back
        const int MaxFailedStarts = 2;
        // restart-apply attempts per (build) before giving up on this PC
        const int MaxApplyAttempts = 3;
        /// <summary>
        /// Shown during a normal update; CrashGuard swaps in RollbackHeadline before a rollback
        /// launch.
        /// </summary>
        const string Headline = "กำลังอัปเดตตัวเกม... เกมจะเปิดใหม่อัตโนมัติ";
        const string RollbackHeadline = "กำลังกู้คืนตัวเกมรุ่นก่อนหน้า... เกมจะเปิดใหม่อัตโนมัติ";

        // ---- paths ----
        static string persistDir, logPath;
        /// <summary>
        /// Set once by InitPaths; exePath can stay null when neither the process module nor the
        /// &lt;game&gt;_Data naming gives a path, and every relaunch path checks for that.
        /// </summary>
        static string dataDir, managedDir, nextDir, bakDir, gameDir, exePath;
        /// <summary>
        /// Present means the last swapped-in build has not reached the stable point yet; only the
        /// swap script creates it, by renaming PendingNextPath.
        /// </summary>
        static string PendingPath { get { return Path.Combine(persistDir, Tag + ".pending"); } }
        /// <summary>
        /// Written before the script starts; the script renames it to PendingPath after a full
        /// apply, or deletes it when the update is abandoned.
        /// </summary>
        static string PendingNextPath { get { return Path.Combine(persistDir, Tag + ".pending.next"); } }
        /// <summary>
        /// Holds the build string of a rolled-back build; Plan skips a manifest with exactly that
        /// build until the build changes.
        /// </summary>
        static string BadPath { get { return Path.Combine(persistDir, Tag + ".bad"); } }
        /// <summary>
        /// Two lines, the build then its apply count; read by Attempts and rewritten by
        /// BumpAttempts.
        /// </summary>
        static string AttemptsPath { get { return Path.Combine(persistDir, Tag + ".attempts"); } }
        /// <summary>
        /// Appended by the batch script's :log routine, apart from the in-game log at logPath.
        /// </summary>
        static string SwapLogPath { get { return Path.Combine(persistDir, Tag + "-swap.log"); } }

        // ---- crash guard state (set in Boot before OnGUI can run) ----
        static bool watchStable, sceneSeen;

        // ---- manifest ----
        [Serializable] sealed class Manifest { public int exeGen; public string build = ""; public List<Row> files = new List<Row>(); }
        /// <summary>
        /// n is a file name inside Managed, s its size in bytes, h its SHA-256 as 64 hex characters
        /// compared without regard to case.
        /// </summary>
        [Serializable] sealed class Row { public string n = ""; public long s; public string h = ""; }
        // crash guard / rollback handshake: written before a restart-apply, read on the next boot
        [Serializable] sealed class Pending { public int starts; public string build = ""; public List<string> files = new List<string>(); }

        /// <summary>
        /// Unity calls this once at startup with no scene object involved; paths must exist before
        /// Log can write to disk, and the sceneLoaded hook is registered before the crash guard can
        /// arm StableWatch.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            try
            {
                InitPaths();
                Log("---- start pid " + Process.GetCurrentProcess().Id + " exeGen " + ExeGen + " exe '" + exePath + "' managed '" + managedDir + "'");
                SceneManager.sceneLoaded += OnSceneLoaded;
                // The host object survives scene changes so the coroutines and the OnGUI overlay
                // keep running across loads.
                var go = new GameObject("RanPcPatcher");
                DontDestroyOnLoad(go);
                var c = go.AddComponent<RanPcPatcher>();
                // CrashGuard may set watchStable, which is why StableWatch is started only after
                // it.
                if (c.CrashGuard()) return;                      // launching a rollback, no update this boot
                if (watchStable) c.StartCoroutine(c.StableWatch());
                // The update check runs alongside StableWatch; if a newer build is applied, the
                // script's rename overwrites the old pending marker with one whose starts is zero.
                c.StartCoroutine(c.CheckForUpdate());
            }
            catch (Exception e) { Log("boot failed (game continues with current code): " + e); }
        }

        /// <summary>
        /// Any scene load after registration counts; StableWatch only waits for the first one.
        /// </summary>
        static void OnSceneLoaded(Scene s, LoadSceneMode m) { sceneSeen = true; }

        static void InitPaths()
        {
            persistDir = Application.persistentDataPath;
            logPath = Path.Combine(persistDir, Tag + ".log");
            // Win turns separators into backslashes, because these paths end up inside the batch
            // script.
            dataDir = Win(Path.GetFullPath(Application.dataPath));    // <install>\<game>_Data
            gameDir = Win(Path.GetDirectoryName(dataDir));            // <install>
            managedDir = Path.Combine(dataDir, "Managed");
            nextDir = Path.Combine(dataDir, "Managed.next");
            bakDir = Path.Combine(dataDir, "Managed.bak");
            exePath = null;
            // MainModule can throw, for example without access rights; the name-based guess below
            // is the fallback.
            try { exePath = Process.GetCurrentProcess().MainModule.FileName; } catch { }
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                // Example: a data folder "Foo_Data" under C:\Games gives C:\Games\Foo.exe; a
                // folder not ending in _Data leaves exePath unset.
                string dataName = Path.GetFileName(dataDir);          // <game>_Data
                if (dataName.EndsWith("_Data", StringComparison.OrdinalIgnoreCase))
                    exePath = Path.Combine(gameDir, dataName.Substring(0, dataName.Length - "_Data".Length) + ".exe");
            }
            if (!string.IsNullOrEmpty(exePath)) exePath = Win(Path.GetFullPath(exePath));
        }

        // returns true when this boot is a rollback launch handled end-to-end (caller must not continue patching)
        bool CrashGuard()
        {
            // A missing, empty or unparsable marker reads as null, which means no pending build
            // and a normal boot.
            var p = ReadJson<Pending>(PendingPath);
            if (p == null) return false;
            // With MaxFailedStarts 2, the marker starts at 0 after the swap, the first boot makes
            // it 1 and the second 2, and a third boot that still finds it rolls back.
            if (p.starts < MaxFailedStarts)
            {
                p.starts++;
                // Saved before the game can crash, so the count survives a crash during this boot.
                WriteText(PendingPath, JsonUtility.ToJson(p));
                watchStable = true;
                Log("crash guard: build " + p.build + " start #" + p.starts + " - waiting for first scene + " + StableSeconds.ToString("0", CultureInfo.InvariantCulture) + "s");
                return false;
            }
            Log("crash guard: build " + p.build + " failed to reach stable " + p.starts + " times - rolling back");
            // Rollback overwrites DLLs that another open instance holds locked, so the marker is
            // left as is and a later start tries again.
            if (OtherInstancesRunning()) { Log("crash guard: another game window is open - rollback postponed to a later start"); return false; }
            var bakList = new List<string>();
            // Only names from the marker that still have a copy in Managed.bak are restored; the
            // others stay as they are.
            foreach (var fn in p.files) if (ValidName(fn) && File.Exists(Path.Combine(bakDir, fn))) bakList.Add(fn);
            // The build is marked bad and the marker removed before backups are checked, so even
            // an impossible rollback stops both the retry of this build and further guard
            // counting.
            WriteText(BadPath, p.build);
            TryDelete(PendingPath);
            if (bakList.Count == 0 || string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                Log("crash guard: no backup in Managed.bak (or exe unknown) - cannot roll back, continuing");
                return false;
            }
            // Switches the overlay to the rollback text with no status line; progress -1 hides the
            // bar.
            headline = RollbackHeadline; status = ""; progress = -1f; showUi = true;
            // Run as a coroutine because it waits frames before quitting; Boot stops right away
            // because this returns true.
            StartCoroutine(LaunchSwapAndQuit(BuildScript("rollback", bakList), "rollback"));
            return true;
        }

        // first scene loaded plus StableSeconds without a crash: accept the build
        IEnumerator StableWatch()
        {
            while (!sceneSeen) yield return null;
            // Real time, so a paused timeScale does not delay acceptance.
            yield return new WaitForSecondsRealtime(StableSeconds);
            // Deleting the marker is the acceptance; a crash before this point leaves it for
            // CrashGuard to count.
            TryDelete(PendingPath);
            Log("crash guard: new code reached stable point - marker cleared");
        }

        // ---- update check ----
        // 1) fetch the manifest; every failure lets the game continue with current code
        // 2) compare each listed file's sha256 with the installed one
        // 3) download changed files into Managed.next and verify them
        // 4) write the pending marker + swap script, then exit so the script can swap
        IEnumerator CheckForUpdate()
        {
            string baseUrl = PatchBase();
            string manifestJson = null;
            // The current Unix-seconds value makes each manifest request URL unique, so a cached
            // copy is not returned.
            using (var req = UnityWebRequest.Get(baseUrl + "patch-manifest.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            {
                req.timeout = ManifestTimeoutSec;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) manifestJson = req.downloadHandler.text;
                else Log("manifest fetch failed (" + req.error + ") - continuing with current code");
            }
            // Covers both a failed request and a success with no text captured.
            if (manifestJson == null) yield break;

            Manifest man = null;
            List<Row> need = null;
            // Plan does every check; null and an empty list both mean no update this boot.
            try { need = Plan(manifestJson, out man); }
            catch (Exception e) { Log("plan failed: " + e.Message); }
            if (need == null || need.Count == 0) yield break;

            // ---- UI ----
            headline = Headline;
            showUi = true;
            // The sum of manifest sizes is the progress denominator; Math.Max below keeps it from
            // dividing by zero.
            long total = 0; foreach (var r in need) total += r.s;
            long done = 0;
            foreach (var r in need)
            {
                // Each file lands as a .part and gets its real name only after verification, so
                // Managed.next never holds a partial DLL under the final name.
                string part = Path.Combine(nextDir, r.n + ".part");
                // The escaped build string in the query gives each build its own file URLs.
                string url = baseUrl + r.n + "?v=" + Uri.EscapeDataString(man.build);
                bool ok;
                string why;
                using (var req = new UnityWebRequest(url, "GET"))
                {
                    // removeFileOnAbort drops the .part if the request is aborted.
                    req.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
                    req.timeout = FileTimeoutSec;
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                    {
                        // Example: with 3 MB finished from earlier files and 1.5 MB of this one
                        // received, 4.5 MB is reported.
                        long curDone = done + (long)req.downloadedBytes;
                        progress = (float)curDone / Math.Max(1L, total);
                        // 1.048576e+6 is 1024×1024, so these MB are mebibytes shown with one
                        // decimal.
                        status = string.Format("{0:N1} / {1:N1} MB", curDone / 1.048576e+6f, total / 1.048576e+6f);
                        yield return null;
                    }
                    ok = req.result == UnityWebRequest.Result.Success;
                    why = req.error;
                }
                // Any failed file abandons the whole update: Managed.next is removed, no marker is
                // written and the attempt count is not raised.
                if (!ok || !VerifyAndPromote(part, r, out why))
                {
                    Log("download of " + r.n + " failed: " + why + " - continuing with current code");
                    TryDeleteDir(nextDir);
                    showUi = false;
                    yield break;
                }
                // The manifest size equals the bytes on disk, because VerifyAndPromote checked it.
                done += r.s;
                progress = (float)done / Math.Max(1L, total);
            }

            // ---- mark + script, then exit so the script can swap ----
            string body = null;
            try
            {
                var files = new List<string>();
                foreach (var r in need) files.Add(r.n);
                // Written to the next marker rather than PendingPath, so a swap that never happens
                // cannot make the crash guard roll back the current code; starts 0 begins the boot
                // count.
                WriteText(PendingNextPath, JsonUtility.ToJson(new Pending { starts = 0, build = man.build, files = files }));
                // Counted before the script starts, so a swap that never completes still uses up
                // one of MaxApplyAttempts.
                BumpAttempts(man.build);
                body = BuildScript("update", files);
            }
            catch (Exception e) { Log("prepare swap failed: " + e.Message); }
            if (body == null)
            {
                // Without a script, the downloaded files and next marker are cleaned away and the
                // game continues.
                TryDeleteDir(nextDir); TryDelete(PendingNextPath); showUi = false;
                yield break;
            }
            status = "";
            // Runs as a nested coroutine; on success the process ends, and on failure it returns
            // here with the game still running.
            yield return LaunchSwapAndQuit(body, "update " + man.build);
        }

        /// <summary>
        /// Returns the rows whose installed hash differs, or null to skip the update; one bad row
        /// rejects the whole manifest. When up to date it clears leftovers, and when an update is
        /// needed it recreates Managed.next through PrepareWritable.
        /// </summary>
        static List<Row> Plan(string json, out Manifest man)
        {
            man = null;
            // Parse errors become null and fall into the unreadable case below.
            try { man = JsonUtility.FromJson<Manifest>(json); } catch { }
            if (man == null || string.IsNullOrEmpty(man.build) || man.files == null || man.files.Count == 0)
            {
                Log("manifest unreadable/empty - ignored");
                return null;
            }
            if (man.exeGen != ExeGen)
            {
                Log("manifest build " + man.build + " is for exeGen " + man.exeGen + ", this EXE is " + ExeGen + " - ignored (new EXE needs the full download)");
                return null;
            }
            string bad = (ReadText(BadPath) ?? "").Trim();
            // Exact, case-sensitive match after trimming; any other build string is allowed again.
            if (bad.Length > 0 && bad == man.build)
            {
                Log("manifest build " + man.build + " was rolled back on this PC - ignored until the build changes");
                return null;
            }
            var need = new List<Row>();
            foreach (var r in man.files)
            {
                // h is only length-checked here; a value that is not hex can never match a
                // computed hash and later fails verification.
                if (r == null || !ValidName(r.n) || r.s <= 0 || r.h == null || r.h.Trim().Length != 64)
                {
                    Log("manifest row rejected ('" + (r != null ? r.n : null) + "') - whole manifest ignored");
                    return null;
                }
                string local = Path.Combine(managedDir, r.n);
                // Only files already in Managed can be replaced; a manifest listing a new DLL is
                // refused outright.
                if (!File.Exists(local))
                {
                    Log("manifest lists " + r.n + " which is not part of this install - whole manifest ignored");
                    return null;
                }
                // Sha256File returns an empty string on read errors, which never equals a
                // 64-character hash, so such a file counts as changed.
                if (!string.Equals(Sha256File(local), r.h.Trim(), StringComparison.OrdinalIgnoreCase)) need.Add(r);
            }
            if (need.Count == 0)
            {
                Log("up to date (build " + man.build + ")");
                TryDeleteDir(nextDir);
                TryDelete(PendingNextPath);
                return null;
            }

            Log("build " + man.build + ": " + need.Count + " file(s) differ: " + string.Join(", ", need.ConvertAll(x => x.n).ToArray()));
            // Attempts returns 0 for a build other than the one stored, so a new build string
            // starts a fresh count.
            if (Attempts(man.build) >= MaxApplyAttempts)
            {
                Log("already tried to apply " + man.build + " " + MaxApplyAttempts + " times without success - giving up for this build");
                return null;
            }
            // Without a known EXE the script could not relaunch the game, so nothing is
            // downloaded.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) { Log("cannot locate the game exe to relaunch - skipped"); return null; }
            // another window open: its DLLs are locked — skip this build and try
            // on the next launch, when nothing else is running
            if (OtherInstancesRunning()) { Log("another game window is open (its DLLs are locked) - update postponed"); return null; }
            // Kept last because it deletes and recreates Managed.next; the earlier returns leave
            // the disk untouched.
            if (!PrepareWritable()) return null;
            return need;
        }

        // part verified? promote .part -> Managed.next\<file>
        static bool VerifyAndPromote(string part, Row r, out string why)
        {
            why = null;
            try
            {
                // A missing .part makes FileInfo.Length throw, which the catch turns into a
                // failure.
                long size = new FileInfo(part).Length;
                if (size != r.s) { why = "size " + size + " != " + r.s; Log(r.n + ": " + why); TryDelete(part); return false; }
                if (!string.Equals(Sha256File(part), r.h.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    why = "sha256 mismatch"; Log(r.n + ": " + why); TryDelete(part); return false;
                }
                string finalPath = Path.Combine(nextDir, r.n);
                // Clears any earlier file of that name so File.Move does not fail on an existing
                // target.
                TryDelete(finalPath);
                File.Move(part, finalPath);
                Log(r.n + ": downloaded + verified (" + size + " bytes)");
                return true;
            }
            catch (Exception e) { why = e.Message; Log(r.n + ": verify failed " + e.Message); return false; }
        }

        static bool PrepareWritable()
        {
            try
            {
                // Wipes leftovers from an earlier interrupted download before a fresh start.
                TryDeleteDir(nextDir);
                Directory.CreateDirectory(nextDir);
                Directory.CreateDirectory(bakDir);
                // Writing and deleting a probe shows that Managed is writable, which the swap
                // script needs for its copies.
                var probe = Path.Combine(managedDir, ".ep9_write_probe");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            }
            catch (Exception e)
            {
                Log("install folder is not writable (" + e.GetType().Name + ": " + e.Message + ") - update skipped; move the game out of Program Files");
                TryDeleteDir(nextDir);
                return false;
            }
        }

        /// <summary>
        /// Shared by update and rollback; body is a finished script from BuildScript.
        /// </summary>
        IEnumerator LaunchSwapAndQuit(string body, string what)
        {
            yield return null;                                     // the UI must render at least one full frame
            yield return null;                                     // so the status text is visible before quit
            var started = false;
            try { started = StartScript(body); }
            catch (Exception e) { Log("starting swap script failed: " + e.Message); }
            // When the script did not start, the next marker and staged files are removed and the
            // overlay hidden so the game continues.
            if (!started)
            {
                TryDelete(PendingNextPath);
                TryDeleteDir(nextDir);
                showUi = false;
                yield break;
            }
            Log("swap script started (" + what + ") - exiting so it can replace the files");
            yield return new WaitForSecondsRealtime(0.5f);
            // Ending the process at once releases its DLL files; the script waits for this pid to
            // disappear before copying, and Application.Quit is the fallback when Kill throws.
            try { Process.GetCurrentProcess().Kill(); }
            catch (Exception e) { Log("self-kill failed: " + e.Message); }
            Application.Quit();
        }

        // batch script: waits for the game to exit, swaps the files, relaunches the game and deletes itself
        static string BuildScript(string kind, List<string> files)
        {
            // This pid is written into the script as the default EP9_PID it waits on.
            var pid = Process.GetCurrentProcess().Id;
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            {
                // Sets the console to UTF-8 because StartScript writes the file as UTF-8, so
                // non-ASCII paths read back correctly.
                sb.AppendLine("\"%SystemRoot%\\System32\\chcp.com\" 65001 >nul");
                sb.AppendLine("setlocal EnableExtensions DisableDelayedExpansion");
                var env = ScriptEnv(pid);
                // "if not defined" keeps values already passed in the child environment; doubling
                // % keeps a literal percent in a path through the set line.
                foreach (var kv in env) sb.AppendLine("if not defined " + kv.Key + " set \"" + kv.Key + "=" + kv.Value.Replace("%", "%%") + "\"");
            }
            sb.AppendLine("set \"SYS=%SystemRoot%\\System32\"");
            sb.AppendLine("call :log \"" + kind + ": waiting for game pid %EP9_PID% to exit\"");
            sb.AppendLine("set \"N=0\"");
            sb.AppendLine(":wait");
            // find succeeds only while tasklist still lists the pid; once it is absent, || jumps
            // to :gone.
            sb.AppendLine("\"%SYS%\\tasklist.exe\" /FI \"PID eq %EP9_PID%\" /NH 2>nul | \"%SYS%\\find.exe\" \"%EP9_PID%\" >nul || goto gone");
            sb.AppendLine("set /a N+=1");
            // About 30 one-second tries before forcing the process closed.
            sb.AppendLine("if %N% GEQ 30 goto stillrunning");
            sb.AppendLine("\"%SYS%\\PING.EXE\" -n 2 127.0.0.1 >nul");	// ~1 s per try
            sb.AppendLine("goto wait");
            sb.AppendLine(":stillrunning");
            sb.AppendLine("call :log \"game still running after ~30s - forcing pid %EP9_PID% closed\"");
            sb.AppendLine("\"%SYS%\\taskkill.exe\" /F /PID %EP9_PID% >nul 2>&1");
            sb.AppendLine("\"%SYS%\\PING.EXE\" -n 4 127.0.0.1 >nul");
            sb.AppendLine("\"%SYS%\\tasklist.exe\" /FI \"PID eq %EP9_PID%\" /NH 2>nul | \"%SYS%\\find.exe\" \"%EP9_PID%\" >nul || goto gone");
            sb.AppendLine("call :log \"game could not be closed - nothing changed\"");
            // If the game cannot be closed, only the next marker is removed and no DLL is touched.
            sb.AppendLine("del /F /Q \"%EP9_MARKNEXT%\" >nul 2>&1");
            sb.AppendLine("goto end");
            sb.AppendLine(":gone");
            sb.AppendLine("\"%SYS%\\PING.EXE\" -n 2 127.0.0.1 >nul");
            // The shared counter gives every copy block a unique label across the backup, apply
            // and restore sections.
            int lab = 0;
            if (kind == "update")
            {
                sb.AppendLine("if not exist \"%EP9_BAK%\" mkdir \"%EP9_BAK%\"");
                // A failed backup jumps to :abort before any file in Managed has been overwritten.
                foreach (var f in files) AppendCopy(sb, "b" + (lab++), "%EP9_MANAGED%\\" + f, "%EP9_BAK%\\" + f, "abort", "backup " + f);
                sb.AppendLine("call :log \"backup done\"");
                // A failed apply jumps to :restore, which copies every backup back, including
                // those for files not yet replaced.
                foreach (var f in files) AppendCopy(sb, "a" + (lab++), "%EP9_NEXT%\\" + f, "%EP9_MANAGED%\\" + f, "restore", "apply " + f);
                // The marker is renamed only after every file was applied, which arms the crash
                // guard for the next boot.
                sb.AppendLine("move /Y \"%EP9_MARKNEXT%\" \"%EP9_MARK%\" >nul 2>&1");
                sb.AppendLine("rmdir /S /Q \"%EP9_NEXT%\" >nul 2>&1");
                sb.AppendLine("call :log \"update applied\"");
                sb.AppendLine("goto relaunch");
                sb.AppendLine(":restore");
                sb.AppendLine("call :log \"apply failed - restoring backup\"");
                // Each restore copy uses its own _ok label as the failure target, so a copy that
                // keeps failing is logged and skipped, and the run falls through into :abort.
                foreach (var f in files) { string l2 = "r" + (lab++); AppendCopy(sb, l2, "%EP9_BAK%\\" + f, "%EP9_MANAGED%\\" + f, l2 + "_ok", "restore " + f); }
                sb.AppendLine(":abort");
                sb.AppendLine("call :log \"update not applied - old code kept\"");
                sb.AppendLine("del /F /Q \"%EP9_MARKNEXT%\" >nul 2>&1");
                sb.AppendLine("rmdir /S /Q \"%EP9_NEXT%\" >nul 2>&1");
                sb.AppendLine("goto relaunch");
            }
            else
            {
                // Rollback restores from Managed.bak with the same skip-on-failure rule and no
                // marker change.
                foreach (var f in files) { string l2 = "r" + (lab++); AppendCopy(sb, l2, "%EP9_BAK%\\" + f, "%EP9_MANAGED%\\" + f, l2 + "_ok", "restore " + f); }
                sb.AppendLine("call :log \"rollback done\"");
                sb.AppendLine("goto relaunch");
            }
            sb.AppendLine(":relaunch");
            sb.AppendLine("cd /d \"%EP9_GAMEDIR%\"");
            sb.AppendLine("call :log \"relaunching game\"");
            // start detaches the game, so the script can carry on to its own deletion.
            sb.AppendLine("start \"\" \"%EP9_EXE%\"");
            sb.AppendLine(":end");
            // Deletes the running script file and ends it; :log sits below this line, so it is
            // reached only through call.
            sb.AppendLine("(goto) 2>nul & del /F /Q \"%~f0\"");
            sb.AppendLine(":log");
            // Appends a timestamped line with the first argument, without its quotes, to the swap
            // log.
            sb.AppendLine(">>\"%EP9_LOG%\" echo [%date% %time%] %~1");
            sb.AppendLine("exit /b 0");
            return sb.ToString();
        }

        // copy with retries; after 15 failed tries jump to onFail
        static void AppendCopy(StringBuilder sb, string label, string src, string dst, string onFail, string what)
        {
            // T is reset for each copy; 15 tries about a second apart give locked files roughly 15
            // seconds to free up.
            sb.AppendLine("set \"T=0\"");
            sb.AppendLine(":" + label);
            // On success the copy jumps to the _ok label emitted at the end, so control goes on to
            // the next block.
            sb.AppendLine("copy /B /Y \"" + src + "\" \"" + dst + "\" >nul 2>&1 && goto " + label + "_ok");
            sb.AppendLine("set /a T+=1");
            sb.AppendLine("if %T% GEQ 15 call :log \"copy failed: " + what + "\"");
            sb.AppendLine("if %T% GEQ 15 goto " + onFail);
            sb.AppendLine("\"%SYS%\\PING.EXE\" -n 2 127.0.0.1 >nul");
            sb.AppendLine("goto " + label);
            sb.AppendLine(":" + label + "_ok");
        }

        /// <summary>
        /// One source for both the script's default set lines and the child process environment, so
        /// the two always agree.
        /// </summary>
        static Dictionary<string, string> ScriptEnv(int pid)
        {
            return new Dictionary<string, string>
            {
                { "EP9_PID", pid.ToString() },
                { "EP9_MANAGED", managedDir },
                { "EP9_NEXT", nextDir },
                { "EP9_BAK", bakDir },
                { "EP9_GAMEDIR", gameDir },
                { "EP9_EXE", exePath },
                { "EP9_MARK", Win(PendingPath) },
                { "EP9_MARKNEXT", Win(PendingNextPath) },
                { "EP9_LOG", Win(SwapLogPath) }
            };
        }

        static bool StartScript(string body)
        {
            var pid = Process.GetCurrentProcess().Id;
            string tmp = Path.GetTempPath();
            // Pid plus UTC ticks makes the temp file name unique per launch.
            string path = Path.Combine(tmp, "ep9_pcpatch_" + pid + "_" + DateTime.UtcNow.Ticks + ".cmd");
            // Line endings are normalised to CRLF, and the file is written as UTF-8 without a
            // byte-order mark so the first line reads as @echo off.
            File.WriteAllText(path, body.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(false));
            string comspec = Environment.GetEnvironmentVariable("ComSpec");
            // Falls back to cmd.exe on the search path when ComSpec is unset or points nowhere.
            if (string.IsNullOrEmpty(comspec) || !File.Exists(comspec)) comspec = "cmd.exe";
            var psi = new ProcessStartInfo
            {
                FileName = comspec,
                Arguments = "/d /c \"\"" + path + "\"\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = tmp
            };
            // The same values go into the child environment, where the script's "if not defined"
            // lines keep them.
            foreach (var e in ScriptEnv(pid)) psi.EnvironmentVariables[e.Key] = e.Value;
            Process p = null;
            try { p = Process.Start(psi); } catch (Exception e) { Log("starting swap script failed: " + e.Message); }
            Log("swap script " + path + " -> " + (p == null ? "not started" : "pid " + p.Id));
            return p != null;
        }

        // ======================================================================================
        // UI — full-screen dark overlay with headline, status and progress bar
        // ======================================================================================
        string headline = Headline, status = "";
        /// <summary>
        /// -1 hides the progress bar; 0 to 1 is the filled fraction.
        /// </summary>
        float progress = -1f;
        /// <summary>
        /// Nothing is drawn until an update or rollback sets this.
        /// </summary>
        bool showUi;
        GUIStyle style;

        void OnGUI()
        {
            if (!showUi) return;
            // A very low depth draws this overlay above other OnGUI content.
            GUI.depth = -10000;
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label);
                style.alignment = TextAnchor.MiddleCenter;
                style.wordWrap = true;
                // Example: a 1080-pixel-high screen gives 1080/28 = 38; the clamp keeps sizes
                // between 16 and 40.
                style.fontSize = Mathf.Clamp(Screen.height / 28, 16, 40);
                style.normal.textColor = Color.white;
                try
                {
                    // The first installed font from this list is used; if none can be created, the
                    // skin's default label font stays.
                    var f = Font.CreateDynamicFontFromOSFont(new[] { "Leelawadee UI", "Leelawadee", "Tahoma", "Segoe UI", "Arial" }, style.fontSize);
                    if (f != null) style.font = f;
                }
                catch { }
            }
            var full = new Rect(0, 0, Screen.width, Screen.height);
            var c = GUI.color;
            // A black fill at 88% alpha dims the whole game view behind the text.
            GUI.color = new Color(0, 0, 0, 0.88f);
            GUI.DrawTexture(full, Texture2D.whiteTexture);
            GUI.color = c;
            // Example at 1920×1080 with size 38: w 1344, h 190, x 288, y 350, so the text box ends
            // at the screen's middle.
            float w = Screen.width * 0.7f, h = style.fontSize * 5f;
            float x = (Screen.width - w) * 0.5f, y = Screen.height * 0.5f - h;
            // The status line is appended under the headline only when it is non-empty.
            GUI.Label(new Rect(x, y, w, h), string.IsNullOrEmpty(status) ? headline : headline + "\n" + status, style);
            if (progress >= 0f)
            {
                float barH = Mathf.Max(8f, style.fontSize * 0.5f);
                // The bar starts one font size below the middle; its height is half the font size
                // but at least 8 pixels.
                var bar = new Rect(x, Screen.height * 0.5f + style.fontSize, w, barH);
                GUI.color = new Color(1f, 1f, 1f, 0.2f);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = new Color(0.3f, 0.8f, 1f, 1f);
                // The filled part is clamped to the bar width even if progress goes above 1.
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(progress), bar.height), Texture2D.whiteTexture);
                GUI.color = c;
            }
        }

        // ---- helpers ----
        static string PatchBase()
        {
            string overr = "";
            try { overr = PlayerPrefs.GetString(PatchBasePrefs, string.Empty).Trim(); } catch { }
            string b = overr.Length > 0 ? overr : PatchDirDefault;
            // Ensures a trailing slash so file names can be appended straight onto the base.
            return b.EndsWith("/") ? b : b + "/";
        }

        /// <summary>
        /// Allows only names of up to 100 ASCII letters, digits, '.', '_' and '-' ending in .dll,
        /// with no leading dot or "..", and none of the listed core names or prefixes. Example:
        /// "Game.Logic.dll" passes, while "System.Xml.dll" and "a/b.dll" fail. With no separators
        /// allowed, Path.Combine keeps results inside the folder.
        /// </summary>
        static bool ValidName(string n)
        {
            if (string.IsNullOrEmpty(n) || n.Length > 100) return false;
            foreach (char c in n)
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_' || c == '-'))
                    return false;
            if (n.StartsWith(".", StringComparison.Ordinal) || n.Contains("..")) return false;
            if (!n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return false;
            string l = n.ToLowerInvariant();
            if (l == "ranboot.dll" || l == "mscorlib.dll" || l == "netstandard.dll") return false;
            foreach (var b in new[] { "unity", "system", "mono.", "microsoft.", "hybridclr" })
                if (l.StartsWith(b, StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Matches on this process's name; any error reads as no other instance, which lets
        /// patching go ahead.
        /// </summary>
        static bool OtherInstancesRunning()
        {
            try
            {
                using (var me = Process.GetCurrentProcess())
                {
                    var all = Process.GetProcessesByName(me.ProcessName);
                    bool other = false;
                    // Every returned Process is disposed, including this one's entry.
                    foreach (var p in all) { if (p.Id != me.Id) other = true; p.Dispose(); }
                    return other;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// A missing file, a different build or an unparsable count all give 0.
        /// </summary>
        static int Attempts(string build)
        {
            string[] lines = (ReadText(AttemptsPath) ?? "").Split('\n');
            int n;
            if (lines.Length < 2 || lines[0].Trim() != build || !int.TryParse(lines[1].Trim(), out n)) return 0;
            return n;
        }

        /// <summary>
        /// Example: "B7\n2" becomes "B7\n3" for build B7, while any other build is written as its
        /// name with count 1.
        /// </summary>
        static void BumpAttempts(string build) { WriteText(AttemptsPath, build + "\n" + (Attempts(build) + 1).ToString(CultureInfo.InvariantCulture)); }

        /// <summary>
        /// Sharing ReadWrite and Delete lets a file that is held open elsewhere still be hashed;
        /// the result is lowercase hex, or an empty string on any error.
        /// </summary>
        static string Sha256File(string path)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var st = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] h = sha.ComputeHash(st);
                    var hex = new StringBuilder(64);
                    foreach (byte b in h) hex.Append(b.ToString("x2"));
                    return hex.ToString();
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Changes separators only where the platform uses backslashes; null and empty input are
        /// returned as they are.
        /// </summary>
        static string Win(string p) { return string.IsNullOrEmpty(p) || Path.DirectorySeparatorChar != '\\' ? p : p.Replace('/', '\\'); }

        /// <summary>
        /// Returns null for a missing, empty or unparsable file, so callers treat all three the
        /// same.
        /// </summary>
        static T ReadJson<T>(string path) where T : class
        {
            string json = ReadText(path);
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<T>(json); } catch { return null; }
        }

        static string ReadText(string path) { try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch { return null; } }
        /// <summary>
        /// Failures are only logged; callers go on as if the write succeeded.
        /// </summary>
        static void WriteText(string path, string s) { try { File.WriteAllText(path, s); } catch (Exception e) { Log("write " + Path.GetFileName(path) + " failed: " + e.Message); } }
        static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
        static void TryDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }

        static bool logRotated;
        static void Log(string m)
        {
            UnityEngine.Debug.Log("[pcpatch] " + m);
            try
            {
                // Before InitPaths sets logPath, messages go only to the Unity console.
                if (string.IsNullOrEmpty(logPath)) return;
                if (!logRotated)
                {
                    // The size check runs once per process, so a long session can grow the file
                    // past 512 KB until the next start rotates it.
                    logRotated = true;          // 512 KB cap, one rotation (.old) per game process
                    var info = new FileInfo(logPath);
                    if (info.Exists && info.Length > 512 * 1024)
                    {
                        string old = logPath + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(logPath, old);
                    }
                }
                // Lines carry a local-time stamp and are appended as UTF-8 without a byte-order
                // mark.
                File.AppendAllText(logPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + m + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
