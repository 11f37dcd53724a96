/*
 * Maps a map id to minimap axis data read lazily from a pipe-separated text resource, and converts
 * between world positions, 50-unit map cells and minimap texture UVs. Every public lookup goes
 * through Resolve, which calls EnsureLoaded so the table is read once into a static dictionary.
 * Reload clears that dictionary so the next lookup reads the resource again. LoadMinimap tries a
 * chain of resource paths built from the row's names, then falls back to a name from
 * RanMapCatalog.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Per map minimap axis data, read from a loose resource text table.
    /// </summary>
    public static class RanMapAxis
    {
        public sealed class Info
        {
            public int MapId;
            public string Name;
            public string MinimapTexture;
            public int SizeX, StartX, SizeY, StartY;
            public int TexW, TexH;
        }

        private const string Resource = "World/map-axis";
        private static Dictionary<int, Info> byMapId;

        private static void EnsureLoaded()
        {
            // A non-null byMapId marks the table as loaded, and it is assigned before the asset is
            // read, so a missing asset leaves an empty dictionary and later lookups return null
            // without retrying until Reload.
            if (byMapId != null) return;
            byMapId = new Dictionary<int, Info>();
            var ta = Resources.Load<TextAsset>(Resource);
            if (ta == null)
            {
                Debug.LogWarning("[RanMapAxis] Missing World/map-axis. Run mapgates.py to build it.");
                return;
            }

            foreach (string raw in ta.text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split('|');
                // A row needs at least nine fields: id, name, texture name, SizeX, StartX, SizeY,
                // StartY, TexW and TexH; extra fields are ignored, and a duplicate id overwrites
                // the earlier row.
                if (f.Length < 9) continue;
                if (!int.TryParse(f[0], out int id)) continue;
                byMapId[id] = new Info
                {
                    MapId = id,
                    Name = f[1],
                    MinimapTexture = f[2],
                    SizeX = ParseInt(f[3]),
                    StartX = ParseInt(f[4]),
                    SizeY = ParseInt(f[5]),
                    StartY = ParseInt(f[6]),
                    TexW = ParseInt(f[7]),
                    TexH = ParseInt(f[8])
                };
            }
        }

        private static int ParseInt(string s)
        {
            // A numeric field that does not parse becomes 0, and a size of 0 makes TryMinimapUv
            // and TryWorldFromUv return false for that map.
            return int.TryParse(s, out int v) ? v : 0;
        }

        public static Info Resolve(int mapId)
        {
            EnsureLoaded();
            byMapId.TryGetValue(mapId, out Info info);
            return info;
        }

        /// <summary>Engine map x, y in 50 unit cells, relative to the map's start axis.</summary>
        public static bool TryMapPos(int mapId, Vector3 world, out int x, out int y)
        {
            x = y = 0;
            Info info = Resolve(mapId);
            if (info == null) return false;
            // Example: world.x 1234.7 with StartX -100 gives (1234 + 100) / 50 = 26; world z, not
            // y, feeds the y cell.
            x = (Mathf.FloorToInt(world.x) - info.StartX) / 50;
            y = (Mathf.FloorToInt(world.z) - info.StartY) / 50;
            return true;
        }

        /// <summary>Normalized texture uv (0..1) for the engine minimap.</summary>
        public static bool TryMinimapUv(int mapId, Vector3 world, out Vector2 uv)
        {
            uv = Vector2.zero;
            Info info = Resolve(mapId);
            if (info == null || info.SizeX == 0 || info.SizeY == 0) return false;
            float u = (world.x - info.StartX) / info.SizeX;
            // v runs opposite to world z: with StartY 0 and SizeY 1000, z 250 gives (1000 - 250) /
            // 1000 = 0.75, so a larger z moves toward v 0.
            float v = (info.SizeY - world.z + info.StartY) / info.SizeY;
            uv = new Vector2(u, v);
            return true;
        }

        /// <summary>Inverse: a point on the minimap texture back to a world position on the ground.</summary>
        public static bool TryWorldFromUv(int mapId, Vector2 uv, out Vector3 world)
        {
            world = Vector3.zero;
            Info info = Resolve(mapId);
            if (info == null || info.SizeX == 0 || info.SizeY == 0) return false;
            float x = uv.x * info.SizeX + info.StartX;
            // Undoes the flip from TryMinimapUv: uv.y 0.75 with SizeY 1000 and StartY 0 gives z
            // 250, and the height is always 0.
            float z = info.SizeY * (1f - uv.y) + info.StartY;
            world = new Vector3(x, 0f, z);
            return true;
        }

        public static Texture2D LoadMinimap(int mapId)
        {
            Info info = Resolve(mapId);
            Texture2D tex = null;
            // Paths are tried in order: UI/Minimap/Name, UI/MinimapTexture, UI/Name_minimap_00,
            // then the same two name forms using the name RanMapCatalog gives for the id.
            if (info != null && !string.IsNullOrEmpty(info.Name))
                tex = Resources.Load<Texture2D>("UI/Minimap/" + info.Name);
            if (tex == null && info != null && !string.IsNullOrEmpty(info.MinimapTexture))
                tex = Resources.Load<Texture2D>("UI/" + info.MinimapTexture);
            if (tex == null && info != null && !string.IsNullOrEmpty(info.Name))
                tex = Resources.Load<Texture2D>("UI/" + info.Name + "_minimap_00");
            if (tex == null)
            {
                // This fallback also runs when the id has no axis row, so a map can still get a
                // minimap without axis data.
                string mountedName = RanMapCatalog.Resolve(mapId);
                if (!string.IsNullOrEmpty(mountedName))
                    tex = Resources.Load<Texture2D>("UI/Minimap/" + mountedName) ??
                          Resources.Load<Texture2D>("UI/" + mountedName + "_minimap_00");
            }
            return tex;
        }

        /// <summary>Force a re-read of ``World/map-axis`` on the next lookup.</summary>
        public static void Reload()
        {
            // Only drops the cache; the resource is read again by the next Resolve call.
            byMapId = null;
        }
    }
}
