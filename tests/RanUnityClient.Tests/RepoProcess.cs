/*
 * Starts a program of the repository as a child `dotnet` process and talks to it through
 * redirected standard streams. Standard output lines go into two stores. A blocking queue is
 * drained by WaitFor, and a full log is kept for the timeout message. Standard error lines are
 * kept only in the log, so WaitFor never matches them. Dispose kills the whole process tree.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace RanUnityClient.Tests
{
    /// <summary>A program of this repository (the player or the game server stand-in) run as its own process, its output read line by line.</summary>
    public sealed class RepoProcess : IDisposable
    {
        readonly Process m_process;
        readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();
        readonly ConcurrentQueue<string> m_all = new ConcurrentQueue<string>();

        /// <summary>
        /// BaseDirectory ends in a separator, and the trim makes Name the last folder, which is the
        /// target framework.
        /// </summary>
        static readonly DirectoryInfo s_tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));   // …/tests/RanUnityClient.Tests/bin/<Configuration>/net10.0
        /// <summary>The repository's folder.</summary>
        public static readonly string Root = s_tfm.Parent.Parent.Parent.Parent.Parent.FullName;

        public RepoProcess(string project, string args)
        {
            // The program's dll is looked up under the same configuration and framework folder
            // names as the running tests.
            var dll = Path.Combine(Root, "stubs", project, "bin", s_tfm.Parent.Name, s_tfm.Name, project + ".dll");
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
            };
            m_process = Process.Start(psi);
            // Stdout lines go both to the log and to the queue that WaitFor reads. The handlers
            // are attached before the asynchronous reads begin.
            m_process.OutputDataReceived += (_, e) => { if (e.Data != null) { m_all.Enqueue(e.Data); m_lines.Add(e.Data); } };
            m_process.ErrorDataReceived += (_, e) => { if (e.Data != null) m_all.Enqueue("err: " + e.Data); };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        /// <summary>
        /// The flush hands the command to the child at once instead of leaving it in the writer's
        /// buffer.
        /// </summary>
        public void Send(string command) { m_process.StandardInput.WriteLine(command); m_process.StandardInput.Flush(); }

        /// <summary>Reads output until a line matches; fails with everything read so far after the timeout.</summary>
        public Match WaitFor(string pattern, double seconds = 30)
        {
            var re = new Regex(pattern);
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
                if (m_lines.TryTake(out var line, TimeSpan.FromMilliseconds(100)))
                {
                    var m = re.Match(line);
                    if (m.Success) return m;
                }
            // Lines that were taken but did not match are gone from the queue for later calls.
            // They stay in the log shown here.
            throw new TimeoutException("no line matched " + pattern + "; output:\n" + string.Join("\n", m_all));
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system choose a free port, which is read from the endpoint
            // before the listener is released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill(true) ends the child's descendants too. The exception can come when the process
            // has already exited or could not be observed.
            try { if (!m_process.HasExited) m_process.Kill(true); } catch (InvalidOperationException) { }
            m_process.Dispose();
        }
    }
}
