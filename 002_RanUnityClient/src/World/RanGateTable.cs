/*
 * Loads a pipe-delimited table of map gates from Resources once, on the first query, and indexes
 * the gates by map id. Each line gives the map, the gate, flags, a spawn point, two corners of a
 * trigger box and, optionally, destination pairs. Lines in the static override list are parsed
 * after the bundled ones and replace gates with the same id. Lookups run ForMap, then TryFind for
 * a single gate, then TrySpawn for its spawn point. If the bundled asset is missing, the table
 * stays empty and the overrides are not read either.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanGateTable
    {
        /// <summary>
        /// The flags are tested as bits, so flags 3 marks a gate as both an entrance and an exit.
        /// </summary>
        public const int GateIn  = 1;   // entrance to this map 
        public const int GateOut = 2;   // a door that takes you elsewhere
        private const string ResourcePath = "World/map-gates";

        private static Dictionary<int, List<Gate>> byMap;

        public static IReadOnlyList<Gate> ForMap(int mapId)
        {
            EnsureLoaded();
            // An unknown map yields an empty list rather than null.
            return byMap.TryGetValue(mapId, out var list) ? list : Array.Empty<Gate>();
        }

        public static bool TryFind(int mapId, int gateId, out Gate gate)
        {
            gate = null;
            // Returns the first gate with that id; only override lines remove earlier duplicates.
            foreach (var g in ForMap(mapId)) if (g.GateId == gateId) { gate = g; return true; }
            return false;
        }

        public static bool TrySpawn(int mapId, int gateId, out Vector3 spawn)
        {
            if (TryFind(mapId, gateId, out var g)) { spawn = g.Spawn; return true; }
            spawn = Vector3.zero; return false;
        }

        private static int Int(string s)
        {
            // Unparsable text becomes 0 instead of rejecting the line.
            return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private static Vector3 Vec(string s)
        {
            var p = s.Split(',');
            // Anything but exactly three comma-separated parts gives the origin.
            if (p.Length != 3) return Vector3.zero;
            return new Vector3(Float(p[0]), Float(p[1]), Float(p[2]));
        }

        private static float Float(string s)
        {
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
        }

        private static void EnsureLoaded()
        {
            if (byMap != null) return;
            // Assigned before the asset check, so a missing asset is reported once and later calls
            // see an empty table.
            byMap = new Dictionary<int, List<Gate>>();

            var asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null)
            {
                Debug.LogWarning("[RAN Gates] No " + ResourcePath + " - run 'RAN Mobile/Import Map Gates'. " +
                    "Characters will spawn wherever the server's fallback puts them.");
                return;
            }

            ParseInto(asset.text.Split('\n'), false);

            // Our own corrections (RanGateOverrides) apply AFTER the Ran data.
            ParseInto(RanGateOverrides.Lines, true);
        }

        // Shared by the bundled table and the overrides. An override gate REPLACES a bundled one with the same id: a corrected door should win,
        // not leave two gates one metre apart fighting over the same spawn.
        private static void ParseInto(string[] lines, bool replace)
        {
            foreach (var raw in lines)
            {
                var f = raw.Split('|');
                // Lines with fewer than six fields, including blank ones, are skipped.
                if (f.Length < 6) continue;

                var g = new Gate
                {
                    MapId   = Int(f[0]),
                    GateId  = Int(f[1]),
                    Flags   = Int(f[2]),
                    Spawn   = Vec(f[3]),
                };

                Vector3 a = Vec(f[4]), b = Vec(f[5]);
                // The two corners become a centre and a size: corners (0,0,0) and (2,4,6) give
                // centre (1,2,3) and size (2,4,6).
                g.Trigger = new Bounds((a + b) * 0.5f, b - a);

                if (f.Length > 6 && !string.IsNullOrWhiteSpace(f[6]))
                {
                    // Destinations are read as "map:gate" pairs separated by commas. "12:3,14:1"
                    // adds (12,3) then (14,1), and a pair without exactly one colon is dropped.
                    foreach (var d in f[6].Split(','))
                    {
                        var sep = d.Split(':');
                        if (sep.Length == 2) g.Destinations.Add(new KeyValuePair<int, int>(Int(sep[0]), Int(sep[1])));
                    }
                }

                if (!byMap.TryGetValue(g.MapId, out var list)) byMap[g.MapId] = list = new List<Gate>();

                // Bundled lines are parsed with replace false, so duplicate ids within the bundled
                // table are all kept.
                if (replace) list.RemoveAll(x => x.GateId == g.GateId);
                list.Add(g);
            }
        }

        public sealed class Gate
        {
            public int MapId;
            public int GateId;
            public int Flags;
            public Vector3 Spawn;
            public Bounds  Trigger;

            // (destination map, gate on it) — first preferred, second alternate.
            public List<KeyValuePair<int, int>> Destinations = new List<KeyValuePair<int, int>>();

            /// <summary>
            /// A gate counts as an exit only with the out bit set and at least one destination to
            /// send the player to.
            /// </summary>
            public bool IsExit => (Flags & GateOut) != 0 && Destinations.Count > 0;
        }
    }
}
