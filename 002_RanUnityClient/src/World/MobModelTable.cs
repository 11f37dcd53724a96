using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Mob id (CrowID) → the native base model name the client knows how to spawn.
    /// The table is a generated JSON file in Resources; a small built-in list adds rows
    /// missing from it.</summary>
    public static class MobModelTable
    {
        private const string ResourcePath = "World/crow_models";

        // Lazily loaded; stays empty when the table is missing.
        private static Dictionary<int, string> map;
        /// <summary>
        /// Consulted only after the JSON map, so a JSON row for the same id wins.
        /// </summary>
        static readonly Dictionary<int, string> R75Extra = new Dictionary<int, string>{{655407,"NPC_SRC"}};

        /// <summary>→ the mob's native base id (uppercase, e.g. "KA_KA"), or null if
        /// the mob is not mapped (unmapped ⇒ capsule).</summary>
        public static string Resolve(int crowId)
        {
            EnsureLoaded();
            string resolvedBase;
            if (map != null && map.TryGetValue(crowId, out resolvedBase))
                return resolvedBase;
            return R75Extra.TryGetValue(crowId, out resolvedBase) ? resolvedBase : null;
        }

        /// <summary>
        /// Counts JSON rows only. R75Extra rows are not included.
        /// </summary>
        public static int Count { get { EnsureLoaded(); return map?.Count ?? 0; } }

        private static void EnsureLoaded()
        {
            if (map != null) return;
            // The map is assigned before loading, so a missing asset is never retried and the map
            // stays empty.
            map = new Dictionary<int, string>();

            var asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null)
            {
                // Not a hard error: a client without the table still runs with placeholder mobs.
                Debug.LogWarning("[MobModelTable] " + ResourcePath +
                                 " not found in Resources; all mobs will use the placeholder capsule. " +
                                 "Run RAN Mobile > Build Mob Model Table.");
                return;
            }

            ParseModels(asset.text);
            Debug.Log("[MobModelTable] Loaded " + map.Count + " crow->model entries.");
        }

        /// <summary>Pulls just the "models" object out of the JSON with a small scanner (keys are integer
        /// ids, values are plain strings without escapes).</summary>
        private static void ParseModels(string json)
        {
            // Takes the first "models" text and the first '{' after it. Any earlier match of that
            // text would be taken instead.
            int key = json.IndexOf("\"models\"", System.StringComparison.Ordinal);
            if (key < 0) return;
            int open = json.IndexOf('{', key);
            if (open < 0) return;

            int i = open + 1;
            int n = json.Length;
            while (i < n)
            {
                // object body: "123456": "BASE_NAME", ...   then a terminal '}'
                while (i < n && json[i] != '"' && json[i] != '}') i++;
                if (i >= n || json[i] == '}') break;
                i++; int keyStart = i; while (i < n && json[i] != '"') i++;
                // Truncated text stops the scan, and the rows already read are kept.
                if (i >= n) break;
                string idKey = json.Substring(keyStart, i - keyStart);
                i++;

                while (i < n && json[i] != '"' && json[i] != '}') i++;   // past the separator
                if (i >= n || json[i] == '}') break;
                i++; int valStart = i; while (i < n && json[i] != '"') i++;
                if (i >= n) break;
                string baseName = json.Substring(valStart, i - valStart);
                i++;

                int crow;
                // Non-integer keys and empty names are skipped. A repeated id keeps the last
                // value.
                if (int.TryParse(idKey, out crow) && baseName.Length > 0) map[crow] = baseName;
            }
        }
    }
}
