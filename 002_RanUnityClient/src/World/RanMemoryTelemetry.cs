using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Memory telemetry events handed to the page. Off by policy:
    /// <see cref="On"/> is false, so every call is a cheap no-op.</summary>
    public static class RanMemoryTelemetry
    {
        private const long MB = 1024L * 1024;
        private const float SampleSec = 30f;
        /// <summary>Keep in step with <c>RanPage.Mark</c>'s label budget.</summary>
        private const int MaxEventChars = 80;
        /// <summary>Past this many events per minute <see cref="Event"/>
        /// drops the rest.</summary>
        private const int MaxEventsPerMinute = 60;

        private static float eventWindowStart;
        private static int eventsInWindow;
        private static bool fullMemberResolved;
        private static PropertyInfo fullCountProp;


        // -----------------------------------------------------------------------
        // Events
        // -----------------------------------------------------------------------

        /// <summary>Queue one event for the next upload. Cheap no-op while
        /// telemetry is off, so call sites do not carry their own guard.</summary>
        public static void Event(string ev)
        {
            if (!On || string.IsNullOrEmpty(ev)) return;
            float now = Time.realtimeSinceStartup;
            // Fixed 60-second window. Dropped events still count toward the limit until the window
            // resets.
            if (now - eventWindowStart >= 60f) { eventWindowStart = now; eventsInWindow = 0; }
            if (++eventsInWindow > MaxEventsPerMinute) return;
            // Truncated before escaping, so the escaped text can be longer than 80 characters.
            if (ev.Length > MaxEventChars) ev = ev.Substring(0, MaxEventChars);
            StringBuilder sb = new StringBuilder(ev.Length + 12);
            sb.Append("{\"e\":[");
            AppendQuoted(sb, ev);
            sb.Append("]}");
            // Payload shape: {"e":["<event>"]}.
            RanPage.Tele(sb.ToString());
        }

        /// <summary>Telemetry switch; off.</summary>
        internal static bool On { get { return false; } }

        /// <summary>Query switches, parsed once per page.</summary>
        static int diag = -1, state = -1;
        /// <summary>
        /// Read from the URL once and cached; -1 means not read yet.
        /// </summary>
        internal static bool IsDiag { get { return diag < 0 ? (diag = QueryIs("diag", "1") ? 1 : 0) == 1 : diag == 1; } }
        internal static bool IsSelfTest { get { return RanPage.SelfTestJson != "null"; } }

        /// <summary>Value of a query parameter in the page URL, or null.</summary>
        internal static string Query(string key)
        {
            string u;
            // If the URL cannot be read, the page is treated as having no query.
            try { u = Application.absoluteURL; } catch { return null; }
            if (string.IsNullOrEmpty(u)) return null;
            int q = u.IndexOf('?');
            if (q < 0) return null;
            // Any fragment after '#' is excluded from the parameters.
            int h = u.IndexOf('#', q);
            foreach (string kv in (h > q ? u.Substring(q + 1, h - q - 1) : u.Substring(q + 1)).Split('&'))
            {
                int e = kv.IndexOf('=');
                // Keys match case-sensitively. A key without '=' yields an empty string.
                if (string.Equals(e < 0 ? kv : kv.Substring(0, e), key, StringComparison.Ordinal))
                {
                    string v = e < 0 ? string.Empty : kv.Substring(e + 1);
                    // A malformed escape returns the raw value.
                    try { return Uri.UnescapeDataString(v); } catch { return v; }
                }
            }
            return null;
        }

        private static bool QueryIs(string key, string value)
        {
            return string.Equals(Query(key), value, StringComparison.Ordinal);
        }

        /// <summary>C#-only JSON string writer (no System.Web / Json.NET here).</summary>
        internal static void AppendQuoted(StringBuilder sb, string s)
        {
            sb.Append('"');
            if (s != null)
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else sb.Append(c);
                            break;
                    }
                }
            sb.Append('"');
        }

        /// <summary>Remote players spawned and, when exposed, how many are on the
        /// full (not dress-out) path.</summary>
        internal static int CountRemotes(out int full)
        {
            // -1 means the full-outfit count is unavailable.
            full = -1;
            RemotePlayerManager rpm = RemotePlayerManager.Instance;
            if (rpm == null) return 0;
            // Counts active RemotePlayer objects in the scene, not the manager's own list.
            int spawned = UnityEngine.Object.FindObjectsByType<RemotePlayer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Length;
            // Member lookup is resolved ONCE, so an absent member costs one
            // reflection call for the page's whole life rather than one per
            // sample.
            try
            {
                if (!fullMemberResolved)
                {
                    fullMemberResolved = true;
                    fullCountProp = typeof(RemotePlayerManager).GetProperty("FullOutfitCount",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // A property of any type other than int is treated as absent.
                    if (fullCountProp != null && fullCountProp.PropertyType != typeof(int)) fullCountProp = null;
                }
                if (fullCountProp != null)
                    full = (int)fullCountProp.GetValue(rpm, NoArgs);
            }
            catch { full = -1; }
            return spawned;
        }

        private static readonly object[] NoArgs = Array.Empty<object>();
    }
}
