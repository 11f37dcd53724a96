using UnityEngine;
using System.Collections.Generic;

namespace RanUnityClient.World
{
    /// <summary>
    /// Per-MAP gameplay flags, read from Resources/Data/map_flags.json.
    ///
    /// These are the peace / PK rules for every field map: which maps are PvP,
    /// which are duel arenas, and which are prisons, without hardcoding any of it.
    /// </summary>
    public static class RanMapFlags
    {
        /// <summary>
        /// JsonUtility matches JSON keys to these field names exactly. A key absent from a row
        /// leaves its field false or 0, so a row without "mapId" lands on map 0.
        /// </summary>
        [System.Serializable] private sealed class File { public Row[] maps; }

        [System.Serializable]
        private sealed class Row
        {
            public int  mapId;
            public bool peaceZone;
            public bool pkZone;
            public bool pkMap;
            public bool freePK;
            public bool sparring;
            public bool clubBattleZone;
            public bool prison;
            public bool instantMap;
        }

        /// <summary>
        /// There is one bit per Row boolean. Has is true when any bit of the given mask is set, so
        /// passing Peace | PkMap asks "either", not "both".
        /// </summary>
        public const int Peace       = 1 << 0;
        public const int PkZone      = 1 << 1;
        public const int PkMap       = 1 << 2;
        public const int FreePk      = 1 << 3;
        public const int Sparring    = 1 << 4;
        public const int ClubBattle  = 1 << 5;
        public const int Prison      = 1 << 6;
        public const int Instant     = 1 << 7;

        private static Dictionary<int, int> flags;

        /// <summary>
        /// Whether the flag data was found at all.
        ///
        /// Check this before trusting a "no" from <see cref="Has"/>: when it is
        /// false there is no flag data, and callers fall back to their built-in
        /// lists.
        /// </summary>
        public static bool Loaded
        {
            // False both when the file is missing and when it parses to no rows. Either way,
            // callers use their fallbacks.
            get { Ensure(); return flags.Count > 0; }
        }

        public static bool Has(int mapId, int flag)
        {
            Ensure();
            // An unknown map has no entry, so every query on it is false.
            return flags.TryGetValue(mapId, out int f) && (f & flag) != 0;
        }

        private static void Ensure()
        {
            if (flags != null)
                return;

            // Assigned before loading so a missing or empty file is not re-read on every query.
            flags = new Dictionary<int, int>();

            var asset = Resources.Load<TextAsset>("Data/map_flags");
            if (asset == null)
            {
                Debug.LogWarning("[RanMapFlags] Resources/Data/map_flags.json is missing - "
                    + "run tools/data/import_levels.py. PK / duel / peace-zone rules fall "
                    + "back to the built-in EP9 lists.");
                return;
            }

            var file = JsonUtility.FromJson<File>(asset.text);
            if (file?.maps == null)
                return;

            foreach (var r in file.maps)
            {
                int f = 0;
                if (r.peaceZone)    f |= Peace;
                if (r.pkZone)       f |= PkZone;
                if (r.pkMap)        f |= PkMap;
                if (r.freePK)       f |= FreePk;
                if (r.sparring)     f |= Sparring;
                if (r.clubBattleZone) f |= ClubBattle;
                if (r.prison)       f |= Prison;
                if (r.instantMap)   f |= Instant;
                // For a repeated mapId the last row replaces the earlier one; flags are not
                // merged.
                flags[r.mapId] = f;
            }
        }
    }
}
