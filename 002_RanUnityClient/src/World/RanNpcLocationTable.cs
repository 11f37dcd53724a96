/*
 * Loads crow placement data once from a JSON resource, then answers lookups by map and crow id.
 * EnsureLoaded runs at the start of Find, FindEverywhere and TryNearest, so whichever is called
 * first pays for the parse. It turns each row's flat float list into Vector3 points and groups the
 * entries by map id, then by crow id. TryNearest builds on Find and picks the point closest to a
 * position in the XZ plane.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World {
public static class RanNpcLocationTable {
    public const int KindNpc = 1;
    public const int KindMob = 2;

    /// <summary>
    /// Each row's pts array holds x, y, z floats back to back, one triple per point.
    /// </summary>
    [System.Serializable]
    private sealed class CrowRow {
        public int id;
        public int kind;
        public float[] pts;
    }

    [System.Serializable]
    private sealed class MapRow {
        public int mapId;
        public string name;
        public CrowRow[] crows;
    }

    [System.Serializable]
    private sealed class File {
        public MapRow[] maps;
    }

    public sealed class Entry {
        public int MapId;
        public int CrowId;
        public int Kind;
        public Vector3[] Points;
    }

    /// <summary>
    /// Map id to (crow id to entry). Every lookup shares it, and it is filled once and never
    /// cleared.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<int, Entry>> byMap =
        new Dictionary<int, Dictionary<int, Entry>>();
    private static bool loaded;

    private static void EnsureLoaded() {
        if (loaded) return;
        // The flag is set before loading, so a missing asset or JSON without maps is not retried
        // on later lookups, and the table stays empty.
        loaded = true;
        TextAsset app = Resources.Load<TextAsset>("Data/npc_locations");
        if (app == null) {
            Debug.LogWarning("[RanNpcLocationTable] Resources/Data/npc_locations.json is missing - " +
                "run Tools/export_npc_locations.py. Auto-quest can only walk to crows in view.");
            return;
        }
        File file = JsonUtility.FromJson<File>(app.text);
        if (file == null || file.maps == null) return;
        int rows = 0;
        foreach (MapRow map in file.maps) {
            if (map == null || map.crows == null) continue;
            Dictionary<int, Entry> crows;
            // Several MapRows with the same mapId merge into one inner dictionary.
            if (!byMap.TryGetValue(map.mapId, out crows)) {
                crows = new Dictionary<int, Entry>();
                byMap[map.mapId] = crows;
            }
            foreach (CrowRow row in map.crows) {
                if (row == null || row.pts == null || row.pts.Length < 3) continue;
                // Leftover floats past the last full triple are dropped: 7 floats give n = 2, and
                // the seventh is ignored.
                int n = row.pts.Length / 3;
                Vector3[] points = new Vector3[n];
                for (int i = 0; i < n; ++i) {
                    points[i] = new Vector3(row.pts[i * 3], row.pts[i * 3 + 1], row.pts[i * 3 + 2]);
                }
                // If a map repeats a crow id, the later row replaces the earlier one, but rows
                // still counts both, so the logged total can be higher than the number of entries.
                crows[row.id] = new Entry {
                    MapId = map.mapId, CrowId = row.id, Kind = row.kind, Points = points
                };
                ++rows;
            }
        }
        // Crow 65583 on map 22 gets a single fixed point instead of the table's.
        Dictionary<int, Entry> miHorn;
        Entry pandora;
        // This applies only when the loaded data already has that row, and it replaces the entire
        // point list.
        if (byMap.TryGetValue(22, out miHorn) && miHorn.TryGetValue(65583, out pandora)) {
            pandora.Points = new[] { new Vector3(54f, 0.3f, 336.8f) };
        }
        Debug.Log("[RanNpcLocationTable] " + rows + " crow rows across " + byMap.Count + " maps.");
    }

    public static Entry Find(int mapId, int crowId) {
        EnsureLoaded();
        Dictionary<int, Entry> map;
        Entry e;
        // Returns null when either the map or the crow is absent.
        if (!byMap.TryGetValue(mapId, out map) || !map.TryGetValue(crowId, out e)) return null;
        return e;
    }

    /// Every place a crow stands, across all loaded maps.
    public static List<Entry> FindEverywhere(int crowId) {
        EnsureLoaded();
        List<Entry> found = new List<Entry>();
        // Gives at most one entry per map, in dictionary enumeration order.
        foreach (Dictionary<int, Entry> map in byMap.Values) {
            Entry e;
            if (map.TryGetValue(crowId, out e)) found.Add(e);
        }
        return found;
    }

    /// Nearest fix point to `from` (XZ distance). False when the table has no answer.
    public static bool TryNearest(int mapId, int crowId, Vector3 from, out Vector3 point) {
        point = Vector3.zero;
        Entry e = Find(mapId, crowId);
        if (e == null) return false;
        float best = float.MaxValue;
        foreach (Vector3 p in e.Points) {
            // Height is ignored. From (0,5,0), point (3,0,4) scores 25 and (1,100,1) scores 2, so
            // the second wins.
            Vector3 d = p - from;
            d.y = 0f;
            float s = d.sqrMagnitude;
            if (s < best) {
                best = s;
                point = p;
            }
        }
        // False only when Points is empty, in which case point stays zero. Rows built by the
        // loader always have at least one point.
        return best < float.MaxValue;
    }
}
}
