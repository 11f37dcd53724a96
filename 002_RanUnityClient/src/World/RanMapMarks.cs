using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The named things on a map: who is standing where, and the place names
    /// printed on the world map.
    ///
    /// One model carries them. An NPC is a named point of interest that may hand
    /// out a quest, open a shop, offer a bus or keep your items - and which one it
    /// is is recorded per crow in the export. Place names are marks of their own
    /// kind.
    /// </summary>
    public static class RanMapMarks
    {
        /// <summary>
        /// Values are cast from the file unchecked, so a number not listed here passes through as
        /// an unnamed Kind.
        /// </summary>
        public enum Kind
        {
            Npc = 1,
            Mob = 2,
            ZoneName = 8,
            GateName = 9,
        }

        /// <summary>
        /// Bits combine, so one crow can offer several services, e.g. Quest | Shop = 3.
        /// </summary>
        [Flags]
        public enum Service
        {
            None       = 0,
            Quest      = 1 << 0,
            Shop       = 1 << 1,
            Bus        = 1 << 2,
            Storage    = 1 << 3,
            Club       = 1 << 4,
            StartPoint = 1 << 5,
        }

        public sealed class Crow
        {
            public int     Id;
            public Kind    Kind;
            public Service Services;
            public int     Level;
            public string  RawName;
            /// <summary>
            /// This is the number of P lines placed for this crow on the sheet's map. It is 0 for a
            /// crow defined but never placed.
            /// </summary>
            public int     Count;

            /// <summary>
            /// The localisation key, not display text.
            /// </summary>
            public string Name => RanLocaleText.CrowKey(RawName);
        }

        public sealed class Mark
        {
            public Crow    Crow;
            public Vector2 World;
        }

        public sealed class Sheet
        {
            public readonly List<Mark>          Marks = new List<Mark>();
            public readonly List<Crow>          Crows = new List<Crow>();
            public readonly Dictionary<int, Crow> ById = new Dictionary<int, Crow>();
        }

        /// <summary>
        /// One sheet per map id is kept for the life of the process and never evicted.
        /// </summary>
        private static readonly Dictionary<int, Sheet> Cache = new Dictionary<int, Sheet>();

        public static Sheet ForMap(int mapId)
        {
            if (Cache.TryGetValue(mapId, out var cached))
                return cached;

            var sheet = new Sheet();
            // Cached before loading, so a map without a file yields the same empty sheet every
            // time and logs only once.
            Cache[mapId] = sheet;

            var asset = Resources.Load<TextAsset>($"World/MapMarks/{mapId}");
            if (asset == null)
            {
                Debug.Log($"[RanMapMarks] no marks for map {mapId} - run Tools/export_map_marks.py "
                    + "if this map should have place names.");
                return sheet;
            }

            // The format is "C|id|kind|services|level|name" to define a crow and "P|crowId|x|y" to
            // place one. A P line must come after its C line, or it is dropped.
            foreach (var raw in asset.text.Split('\n'))
            {
                var line = raw.Trim();
                // Lines shorter than three characters cannot hold a type letter, a separator and a
                // value.
                if (line.Length < 3 || line[0] == '#')
                    continue;

                var f = line.Split('|');
                if (line[0] == 'C')
                {
                    if (f.Length < 6)
                        continue;
                    // Unparseable numbers become 0 through Int. A name containing '|' is cut at
                    // the first one, since only f[5] is kept.
                    var c = new Crow
                    {
                        Id       = Int(f[1]),
                        Kind     = (Kind)Int(f[2]),
                        Services = (Service)Int(f[3]),
                        Level    = Int(f[4]),
                        RawName  = f[5],
                    };
                    // A repeated id replaces the entry. P lines read before the replacement stay
                    // on the earlier object, which is left out of Crows.
                    sheet.ById[c.Id] = c;
                }
                else if (line[0] == 'P' && f.Length >= 4 && sheet.ById.TryGetValue(Int(f[1]), out var crow))
                {
                    crow.Count++;
                    // Coordinates are whole numbers. A value such as "1.5" fails the integer parse
                    // and becomes 0.
                    sheet.Marks.Add(new Mark
                    {
                        Crow  = crow,
                        World = new Vector2(Int(f[2]), Int(f[3])),
                    });
                }
            }

            sheet.Crows.AddRange(sheet.ById.Values);

            // The common places first, so the short default list is the useful one.
            sheet.Crows.Sort((a, b) =>
            {
                // Higher Count comes first, and ties go by localisation key in ordinal order.
                // Example: counts 3, 1, 3 put both 3s first, ordered by key.
                int byCount = b.Count.CompareTo(a.Count);
                return byCount != 0 ? byCount : string.CompareOrdinal(a.Name, b.Name);
            });

            return sheet;
        }

        /// <summary>
        /// Any unparseable text, including an empty field, yields 0 rather than throwing.
        /// </summary>
        private static int Int(string s)
            => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    }
}
