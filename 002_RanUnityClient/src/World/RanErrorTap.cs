using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    // An error log the tester can show from a device build, where the session log
    // cannot be pulled.
    //
    // A ring of the latest errors, exceptions, asserts and tagged warnings, read in place.
    public static class RanErrorTap
    {
        const int Keep = 40;
        /// <summary>
        /// logMessageReceivedThreaded can call OnLog from any thread, so Lines is only touched
        /// under Gate.
        /// </summary>
        static readonly object Gate = new object();
        static readonly Queue<string> Lines = new Queue<string>(Keep + 1);
        static bool installed;

        public static void Install()
        {
            // Repeated calls do not subscribe twice, which would store each line twice.
            if (installed) return;
            installed = true;
            Application.logMessageReceivedThreaded += OnLog;
        }

        static void OnLog(string condition, string stack, LogType type)
        {
            // Plain log lines are never kept; warnings only when they carry one of these tags.
            if (type == LogType.Log) return;
            // Tags match case-sensitively and only at the start. "[gold", "[patch" and
            // "[Character" are prefixes, so they cover longer tags too.
            if (type == LogType.Warning
                && !condition.StartsWith("[bundles]")
                && !condition.StartsWith("[lazy]")
                && !condition.StartsWith("[gold")
                && !condition.StartsWith("[CharFX]")
                && !condition.StartsWith("[patch")
                && !condition.StartsWith("[Character"))
                return;

            // Only the top stack frame is kept.
            string first = string.IsNullOrEmpty(stack) ? "" : stack.Split('\n')[0];
            // The message is cut to 300 characters and the frame to 100, with "…" marking a cut.
            var line = $"{Time.realtimeSinceStartup:0.0}s {type}: {Trim(condition, 300)}{(first.Length > 0 ? " @ " + Trim(first, 100) : "")}";

            lock (Gate)
            {
                // Once more than Keep (40) lines are held, the oldest are dropped.
                Lines.Enqueue(line);
                while (Lines.Count > Keep) Lines.Dequeue();
            }
        }

        static string Trim(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "…";

        public static string Dump(int max = 40)
        {
            var sb = new System.Text.StringBuilder();
            lock (Gate)
            {
                // Gives the newest max lines, oldest first. Example: with 40 held and max 10, the
                // first 30 are skipped.
                int skip = Mathf.Max(0, Lines.Count - max), i = 0;
                foreach (var l in Lines) if (i++ >= skip) sb.AppendLine(l);
            }
            // An empty log gives a fixed placeholder line, never an empty string.
            return sb.Length > 0 ? sb.ToString() : "(ไม่มี error ในบันทึก)";
        }
    }
}
