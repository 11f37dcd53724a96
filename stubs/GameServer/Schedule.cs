// Stands in for the game server that the client talks to. It is NOT the real game server.
// Schedule.cs: the plain schedule of the wars and events. Each runs from its start (seconds after the
// stand-in started) for its length; by default every one runs from the start for an hour, but the
// second boss, which comes half an hour after the start, and the lucky draw, a minute after it.
//
//   --schedule NAME=START[+LENGTH][,NAME=START[+LENGTH]]…   e.g. --schedule ctf=600+1800,boss=0+60
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GameServer
{
    public static class Schedule
    {
        public sealed class Slot
        {
            public double Start;
            public double Length = 3600;
        }

        private static readonly DateTime Began = DateTime.UtcNow;
        private static readonly Dictionary<string, Slot> Slots = new Dictionary<string, Slot>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads "NAME=START[+LENGTH],…"; false on a malformed entry.</summary>
        public static bool Parse(string spec)
        {
            foreach (string part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split('=');
                if (kv.Length != 2) return false;
                string[] sl = kv[1].Split('+');
                var slot = new Slot();
                if (!double.TryParse(sl[0], NumberStyles.Float, CultureInfo.InvariantCulture, out slot.Start)) return false;
                if (sl.Length > 1 && !double.TryParse(sl[1], NumberStyles.Float, CultureInfo.InvariantCulture, out slot.Length)) return false;
                Slots[kv[0].Trim()] = slot;
            }
            return true;
        }

        public static Slot Of(string name) =>
            Slots.TryGetValue(name, out var s) ? s
            : name == "boss2" ? new Slot { Start = 1800 } : name == "lucky" ? new Slot { Start = 60 } : new Slot();

        private static double Now => (DateTime.UtcNow - Began).TotalSeconds;

        /// <summary>0 not begun yet, 1 running, 2 over.</summary>
        public static int Phase(string name)
        {
            var s = Of(name);
            double now = Now;
            return now < s.Start ? 0 : now < s.Start + s.Length ? 1 : 2;
        }

        public static bool Running(string name) => Phase(name) == 1;

        /// <summary>Seconds to the start (before it), to the end (while it runs), 0 after.</summary>
        public static float Remain(string name)
        {
            var s = Of(name);
            double now = Now;
            return (float)Math.Max(0, now < s.Start ? s.Start - now : s.Start + s.Length - now);
        }

        /// <summary>The start and end as clock times (UTC).</summary>
        public static DateTime StartAt(string name) => Began.AddSeconds(Of(name).Start);
        public static DateTime EndAt(string name) => Began.AddSeconds(Of(name).Start + Of(name).Length);
    }
}
