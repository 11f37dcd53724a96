/*
 * Looks up a map's sun direction and colours at noon and at night, and whether the map cycles
 * between the two. Authored land lighting for the map's asset is used when the matching entry is
 * valid. Otherwise values come from the map-sun text resource, parsed once on first use into
 * static tables. A map found in neither source gives a default Sun with Valid false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RanUnityClient.World
{
    public static class RanSunTable
    {
        private static Dictionary<int, Sun> noon, night;
        private static HashSet<int> noCycle;
        public static Sun Noon(int mapId)
        {
            RanLandLight.MapLights authored = RanLandLight.For(RanMapCatalog.AssetName(mapId));
            if (authored != null && authored.Noon.Valid)
            {
                return authored.Noon;
            }
            Load();
            return noon.TryGetValue(mapId, out var sun) ? sun : default;
        }
        public static Sun Night(int mapId)
        {
            RanLandLight.MapLights authored = RanLandLight.For(RanMapCatalog.AssetName(mapId));
            if (authored != null && authored.Night.Valid)
            {
                return authored.Night;
            }
            Load();
            return night.TryGetValue(mapId, out var sun) ? sun : default;
        }
        /// <summary>
        /// When the authored noon light is valid, the authored flag and night light decide alone.
        /// Otherwise a map cycles only if it has both table entries and no daynight 0 row.
        /// </summary>
        public static bool Cycles(int mapId)
        {
            RanLandLight.MapLights authored = RanLandLight.For(RanMapCatalog.AssetName(mapId));
            if (authored != null && authored.Noon.Valid)
            {
                return authored.NightAndDay && authored.Night.Valid;
            }
            Load();
            return !noCycle.Contains(mapId) && night.ContainsKey(mapId) && noon.ContainsKey(mapId);
        }
        /// <summary>
        /// Rows are mapId|kind|fields, and blank and '#' lines are skipped. A daynight row with 0
        /// marks a map that doesn't cycle. Other rows need direction, diffuse and ambient as comma
        /// triples; they go to the night table for kind night and to noon for any other kind. Later
        /// rows for the same map replace earlier ones, and a missing asset leaves all three tables
        /// empty.
        /// </summary>
        private static void Load()
        {
            if (noon != null)
            {
                return;
            }
            noon = new Dictionary<int, Sun>();
            night = new Dictionary<int, Sun>();
            noCycle = new HashSet<int>();
            TextAsset asset = Resources.Load<TextAsset>("World/map-sun");
            if (asset == null)
            {
                Debug.LogWarning("[RAN Sun] Resources/World/map-sun.txt is missing; run wldobjects.py --sun-txt. Falling back to a default sun.");
                return;
            }
            foreach (string raw in asset.text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] fields = line.Split('|');
                if (fields.Length < 3 || !int.TryParse(fields[0], out int mapId))
                {
                    continue;
                }
                if (fields[1] == "daynight")
                {
                    if (fields[2].Trim() == "0")
                    {
                        noCycle.Add(mapId);
                    }
                    continue;
                }
                if (fields.Length < 5)
                {
                    continue;
                }
                var sun = new Sun
                {
                    Direction = ParseVector(fields[2]), Diffuse = ParseColor(fields[3]), Ambient = ParseColor(fields[4]), Valid = true,
                };
                (fields[1] == "night" ? night : noon)[mapId] = sun;
            }
        }
        /// <summary>
        /// Fewer than three parts gives straight down, and each unparsable number becomes 0.
        /// </summary>
        private static Vector3 ParseVector(string text)
        {
            string[] parts = text.Split(',');
            return parts.Length < 3 ? Vector3.down : new Vector3(Parse(parts[0]), Parse(parts[1]), Parse(parts[2]));
        }
        /// <summary>
        /// Fewer than three parts gives white, and alpha is always 1.
        /// </summary>
        private static Color ParseColor(string text)
        {
            string[] parts = text.Split(',');
            return parts.Length < 3 ? Color.white : new Color(Parse(parts[0]), Parse(parts[1]), Parse(parts[2]), 1f);
        }
        private static float Parse(string text)
        {
            return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value)
                ? value
                : 0f;
        }
        public struct Sun
        {
            public Vector3 Direction;
            public Color Diffuse;
            public Color Ambient;
            public bool Valid;
        }
    }
}
