// Engine stand-in (not Unity): the log, printed to standard output with its level and kept for the player's `log`.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Writes each log line to standard output with its level, keeps the line for TakeLines and
    /// passes it to Application's log event. In this stub, the context object is ignored, the Draw
    /// methods and Break do nothing, and isDebugBuild is always true, even though Unity reports
    /// false in release players.
    /// </summary>
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly List<string> s_pending = new List<string>();
        static readonly object s_lock = new object();

        public static bool isDebugBuild => true;
        /// <summary>When false, lines are kept for the player's `log` but not echoed (the player's --quiet).</summary>
        public static bool EchoToConsole { get; set; } = true;

        /// <summary>The lines logged since the last call (the player's `log` command).</summary>
        public static List<string> TakeLines()
        {
            lock (s_lock) { var l = new List<string>(s_pending); s_pending.Clear(); return l; }
        }

        static void Write(LogType type, string message, string stack = "")
        {
            string line = "[" + type + "] " + message;
            lock (s_lock) s_pending.Add(line);
            if (EchoToConsole) Console.WriteLine(line);
            Application.RaiseLog(message, stack, type);
        }

        public static void Log(object message) => Write(LogType.Log, Str(message));
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, Str(message));
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, Str(message));
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogAssertion(object message) => Write(LogType.Assert, Str(message));
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Str(message)); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }

        static string Str(object o) => o == null ? "Null" : o.ToString();
    }
}
