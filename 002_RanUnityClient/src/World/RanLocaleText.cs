using System.Collections.Generic;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Look up a Thai string from a per-domain locale resource keyed by the Thai source string.
    /// </summary>
    public static partial class RanLocaleText
    {
        [System.Serializable] private class File { public Entry[] entries; }
        [System.Serializable] private class Entry { public string key; public string[] lines; }

        private static bool hooked;

        private static readonly Dictionary<string, Dictionary<string, string>> cache =
            new Dictionary<string, Dictionary<string, string>>();

        public static string Of(string table, string key, string fallback)
        {
            var map = Table(table);
            // A missing table or a null key gives the caller's fallback, not "?".
            return map != null && key != null && map.TryGetValue(key, out var t) ? t : fallback;
        }

        /// <summary>
        /// Resolve a tbl.crow KEYWORD (C_N_nnnn / C_D_nnnn) to its translated text from
        /// the bundled subtitle map; anything else passes through (Thai strings, marks).
        /// Returns "?" when no entry exists; never leak the raw key.
        /// </summary>
        public static string CrowKey(string key)
        {
            // Only keys shaped C?_ with N or D second and at least four characters are looked up.
            // Null, empty and every other string come back unchanged.
            if (string.IsNullOrEmpty(key) || key.Length < 4
                || key[0] != 'C' || key[2] != '_' || (key[1] != 'N' && key[1] != 'D')) return key;
            // a locale row for this key wins over the bundled subtitle map
            string tl = Of("crowtext", key, null);
            if (tl != null) return tl;
            if (crowKeyTh == null)
            {
                // The map is assigned before loading, so a missing asset is never retried. Every
                // crow key then resolves to "?".
                crowKeyTh = new Dictionary<string, string>();
                var asset = Resources.Load<TextAsset>("Data/crowtext");
                if (asset != null)
                {
                    // Only the first line of each entry is kept. Entries whose first line is empty
                    // are skipped, so those keys also resolve to "?".
                    var file = JsonUtility.FromJson<File>(RanTextEntities.DecodeJson(asset.text));
                    if (file?.entries != null)
                        foreach (var e in file.entries)
                            if (e != null && e.key != null && e.lines != null && e.lines.Length > 0
                                && !string.IsNullOrEmpty(e.lines[0])) crowKeyTh[e.key] = e.lines[0];
                }
            }
            return crowKeyTh.TryGetValue(key, out var t) ? t : "?";
        }
        private static Dictionary<string, string> crowKeyTh;  // unfound key → "?"

        /// <summary>
        /// Map a quest-title / objective STRING (not a tbl.crow key) to its translated
        /// text from the translation map. Falls back to the data map, which passes
        /// the Thai through untranslated when no entry exists.
        /// </summary>
        private static Dictionary<string, string> crowNameMap;
        private static bool crowNameLoaded;
        public static string CrowName(string thaiName)
        {
            if (RanLanguage.IsThai || string.IsNullOrEmpty(thaiName)) return thaiName;
            if (!crowNameLoaded)
            {
                // The flag is set before loading, so a missing or unparsable overlay isn't
                // reloaded on every call. Only the Changed handler clears it.
                crowNameLoaded = true;
                // drop the cache if the language flips at runtime
                RanLanguage.Changed += () => { crowNameLoaded = false; crowNameMap = null; };
                var asset = Resources.Load<TextAsset>(RanLanguage.OverlayPath("crownames"));
                if (asset != null)
                {
                    var root = RanJson.Obj(RanJson.Parse(asset.text));
                    if (root != null)
                    {
                        crowNameMap = new Dictionary<string, string>();
                        foreach (var kv in root)
                            if (kv.Value is string s && s.Length > 0) crowNameMap[kv.Key] = s;
                    }
                }
            }
            // A miss here still goes through Data, which may translate the string or pass it
            // through.
            return crowNameMap != null && crowNameMap.TryGetValue(thaiName, out var t) ? t : Data(thaiName);
        }

        /// <summary>The @@data map (client_data.unity3d), or Thai passthrough.</summary>
        private static Dictionary<string, string> dataMap;
        private static bool dataLoaded;
        public static string Data(string thai)
        {
            if (RanLanguage.IsThai || string.IsNullOrEmpty(thai)) return thai;
            if (!dataLoaded)
            {
                // Same load-once rule as CrowName. A missing asset leaves dataMap null, and every
                // string passes through until the language changes.
                dataLoaded = true;
                RanLanguage.Changed += () => { dataLoaded = false; dataMap = null; };
                var asset = Resources.Load<TextAsset>(RanLanguage.OverlayPath("datatext"));
                if (asset != null)
                {
                    var root = RanJson.Obj(RanJson.Parse(asset.text));
                    if (root != null)
                    {
                        dataMap = new Dictionary<string, string>(root.Count);
                        foreach (var kv in root)
                            if (kv.Value is string s && s.Length > 0) dataMap[kv.Key] = s;
                    }
                }
            }
            if (dataMap == null) return thai;
            if (dataMap.TryGetValue(thai, out var t)) return t;            // exact Thai string
            // a surrounding-trimmed variant still hits.
            var trimmed = thai.Trim();
            // The second lookup runs only when trimming removed something, e.g. "  abc " tries
            // "abc"; an already-trimmed miss isn't looked up twice.
            return trimmed.Length != thai.Length && dataMap.TryGetValue(trimmed, out var t2) ? t2 : thai;
        }
    }
}
