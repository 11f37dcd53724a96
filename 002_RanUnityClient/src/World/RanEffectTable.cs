/*
 * Parses a text resource of placed effects into per-map lists on the first call to For, and keeps
 * them for the life of the process. Each line reads mapId|effect file|name|x,y,z
 * position|rotation|scale. Blank lines and lines starting with # are skipped, and fields past the
 * sixth are ignored. A line that fails to parse is counted and reported in one warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RanUnityClient.World
{
    /// The effects a map places itself, read per map from World/map-effects.
    public static class RanEffectTable
    {
        const string ResourcePath = "World/map-effects";

        static Dictionary<int, List<Placement>> byMap;

        public static IReadOnlyList<Placement> For(int mapId)
        {
            EnsureLoaded();
            return byMap.TryGetValue(mapId, out var list) ? list : Array.Empty<Placement>();
        }

        static void EnsureLoaded()
        {
            if (byMap != null) return;
            // Set before the asset is read, so a missing resource is looked up only once and every
            // map then answers with an empty list.
            byMap = new Dictionary<int, List<Placement>>();

            var text = Resources.Load<TextAsset>(ResourcePath);
            if (text == null)
            {
                Debug.Log("[RAN Effects] No World/map-effects; placed effects are skipped. Generate it with wldobjects.py --effects-txt.");
                return;
            }

            int bad = 0;
            foreach (var raw in text.text.Split('\n'))
            {
                // Trim also removes the '\r' left by Windows line endings.
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;

                var f = line.Split('|');
                if (f.Length < 6
                    || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mapId)
                    || !TryVector(f[3], out var pos)
                    || !TryVector(f[4], out var rot)
                    || !TryVector(f[5], out var scale))
                { bad++; continue; }

                // The stored y becomes the rotation about Unity's X axis and the stored x the
                // rotation about Y, so rot (1.5708, 0, 0) gives Euler(0, 90, 0).
                var placement = new Placement
                {
                    MapId = mapId,
                    EffectFile = f[1],
                    Name = f[2],
                    Position = pos,
                    // m_vRotate is stored in radians.
                    Rotation = Quaternion.Euler(rot.y * Mathf.Rad2Deg,
                                                rot.x * Mathf.Rad2Deg,
                                                rot.z * Mathf.Rad2Deg),
                    Scale = scale
                };

                // Lines for the same map are appended in file order.
                if (!byMap.TryGetValue(mapId, out var list)) byMap[mapId] = list = new List<Placement>();
                list.Add(placement);
            }

            if (bad > 0) Debug.LogWarning($"[RAN Effects] Skipped {bad} malformed line(s) in {ResourcePath}.");
        }

        static bool TryVector(string text, out Vector3 v)
        {
            v = Vector3.zero;
            var p = text.Split(',');
            // Needs exactly three parts, read with the invariant culture. "1.5,0,-2" parses in any
            // locale, while a locale comma such as "1,5" adds a part and fails.
            if (p.Length != 3
                || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                return false;
            v = new Vector3(x, y, z);
            return true;
        }

        public sealed class Placement
        {
            public int MapId;
            public string EffectFile;
            public string Name;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;

            /// <summary>
            /// "fire.EGP" gives "fire"; a name without the extension is returned unchanged.
            /// </summary>
            public string EffectName => EffectFile.EndsWith(".egp", StringComparison.OrdinalIgnoreCase)
                ? EffectFile.Substring(0, EffectFile.Length - 4) : EffectFile;
        }
    }
}
