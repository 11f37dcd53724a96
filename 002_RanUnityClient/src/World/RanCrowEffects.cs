/*
 * Looks up effect resource names for crow ids from a text resource parsed on first use.
 * RanCrowScan finds mob objects by parsing the crow id from their names. Nearest then picks the
 * closest live match on the ground plane.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// mcrow id to mobeffect resource names, read from Resources/Data/crow_effects
    /// as `index,main|birth|falling|blow` rows keyed (main &lt;&lt; 16) | index.
    /// </summary>
    public static class RanCrowEffects
    {
        private sealed class Row
        {
            public string Birth;
            public string Falling;
            public string Blow;
        }

        /// <summary>
        /// Stays null until the first lookup; after that it is never null, even when the asset is
        /// missing.
        /// </summary>
        private static Dictionary<int, Row> rows;

        private static void Load()
        {
            if (rows != null) return;
            rows = new Dictionary<int, Row>();
            var asset = Resources.Load<TextAsset>("Data/crow_effects");
            if (asset == null) return;
            foreach (var raw in asset.text.Split('\n'))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped, as are rows with fewer than
                // four '|' fields or an id part that is not two integers.
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('|');
                if (f.Length < 4) continue;
                var id = f[0].Split(',');
                if (id.Length != 2 || !int.TryParse(id[0], out int index) ||
                    !int.TryParse(id[1], out int main)) continue;
                // Example: index 3 and main 12 give (12 << 16) | 3 = 786435. Only the low 16 bits
                // of index are kept, and a later row with the same key overwrites an earlier one.
                rows[(main << 16) | (index & 0xFFFF)] = new Row
                {
                    Birth = f[1], Falling = f[2], Blow = f[3],
                };
            }
        }

        public static string BirthOf(int crowId)
        {
            Load();
            // Returns null for any crow id with no row.
            return rows.TryGetValue(crowId, out var row) ? row.Birth : null;
        }
        public static string FallingOf(int crowId)
        {
            Load();
            return rows.TryGetValue(crowId, out var row) ? row.Falling : null;
        }
        public static string BlowOf(int crowId)
        {
            Load();
            return rows.TryGetValue(crowId, out var row) ? row.Blow : null;
        }
    }

    /// <summary>
    /// Query helpers for WorldNet's structural crow-mob names
    /// ("Mob_{gaeaId}_crow{crowId}").
    /// </summary>
    public static class RanCrowScan
    {
        private const string Prefix = "Mob_";
        private const string Sep = "_crow";

        public static Transform MobsRoot()
        {
            var wn = WorldNet.Instance;
            if (wn == null || wn.transform.parent == null) return null;
            // The mob container is the "Mobs" child of WorldNet's parent transform.
            return wn.transform.parent.Find("Mobs");
        }

        /// <summary>
        /// Example: "Mob_57_crow786435" yields gaeaId 57 and crowId 786435. The separator is
        /// searched for only after the prefix.
        /// </summary>
        public static bool Parse(string name, out int gaeaId, out int crowId)
        {
            gaeaId = crowId = 0;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix)) return false;
            var sep = name.IndexOf(Sep, Prefix.Length, System.StringComparison.Ordinal);
            if (sep < 0) return false;
            return int.TryParse(name.Substring(Prefix.Length, sep - Prefix.Length), out gaeaId)
                && int.TryParse(name.Substring(sep + Sep.Length), out crowId);
        }

        public static int CrowIdOf(int gaeaId)
        {
            var mob = WorldNet.Instance?.MobRoot(gaeaId);
            // Returns 0 when the mob is not found or its name does not parse.
            return mob != null && Parse(mob.name, out _, out int crow) ? crow : 0;
        }

        /// <summary>Nearest active mob whose crow id is in the set, closer than
        /// `within` on the ground plane and, when leash &gt; 0, within leash of
        /// anchor. Returns its gaea id, or 0.</summary>
        public static int Nearest(ICollection<int> crowIds, Vector3 from, float within,
            bool mobsOnly, Vector3 anchor, float leash, out Vector3 position)
        {
            position = Vector3.zero;
            var mobs = MobsRoot();
            var wn = WorldNet.Instance;
            if (mobs == null || wn == null || crowIds == null || crowIds.Count == 0) return 0;
            int best = 0;
            // Starts at within², so only mobs strictly closer than within can win.
            float bestSq = within * within;
            for (int i = 0; i < mobs.childCount; i++)
            {
                var child = mobs.GetChild(i);
                if (!child.gameObject.activeSelf ||
                    !Parse(child.name, out int gaeaId, out int crow) ||
                    !crowIds.Contains(crow)) continue;
                // With mobsOnly set, mobs that WorldNet does not report as alive are skipped.
                if (mobsOnly && !wn.IsMobAlive(gaeaId)) continue;
                var p = child.position;
                if (leash > 0f)
                {
                    var fromAnchor = p - anchor;
                    // The leash is measured on the XZ plane only, so a height difference never
                    // breaks it.
                    fromAnchor.y = 0f;
                    if (fromAnchor.magnitude > leash) continue;
                }
                var delta = p - from;
                delta.y = 0f;
                float d = delta.sqrMagnitude;
                // Ties keep the earlier child; position stays zero when nothing qualifies.
                if (d >= bestSq) continue;
                bestSq = d;
                best = gaeaId;
                position = p;
            }
            return best;
        }
    }
}
