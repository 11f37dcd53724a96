using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// Emoticon motions keyed by gesture id, loaded from Resources/Data/emoticons.json.
    /// A row without a motion only displays its chat text; `motion` is null for those rows.
    public static class RanEmoticonTable
    {
        [Serializable]
        public sealed class Emoticon
        {
            // Kept as `id` - the class is serialised under this field name -
            // with the accessor the consumers use.
            public int      id;

            /// The row's stable key.
            public string   key;

            /// The motion name as the source data spells it. Null when the row
            /// has no motion and so only displays its chat bubble.
            public string   motion;

            /// The row's terms, kept whole.
            public string[] terms;

            public int Id => id;
            public string Motion => motion;
            public IReadOnlyList<string> Terms => terms ?? Array.Empty<string>();
        }

        [Serializable]
        sealed class File { public Emoticon[] emoticons; }

        const string ResourcePath = "Data/emoticons";

        /// <summary>
        /// The first row to claim a key wins. A later duplicate id is dropped entirely, and a
        /// duplicate term or motion stays with the earlier row.
        /// </summary>
        static readonly List<Emoticon>                    all     = new List<Emoticon>();
        static readonly Dictionary<int, Emoticon>         byId    = new Dictionary<int, Emoticon>();
        /// <summary>
        /// "Wave" and "wave" are the same term.
        /// </summary>
        static readonly Dictionary<string, Emoticon>      byTerm  = new Dictionary<string, Emoticon>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Emoticon>      byMotion= new Dictionary<string, Emoticon>(StringComparer.OrdinalIgnoreCase);
        static bool loaded;

        public static IReadOnlyList<Emoticon> All { get { EnsureLoaded(); return all; } }
        public static int Count { get { EnsureLoaded(); return all.Count; } }

        public static Emoticon Get(int gestureId) { EnsureLoaded(); return byId.TryGetValue(gestureId, out var e) ? e : null; }

        public static bool IsValidId(int gestureId) => Get(gestureId) != null;

        /// Looks a term up the way the chat panel hands it over: either a term or a
        /// motion name, matched case-insensitively.
        public static Emoticon FindByTerm(string text)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(text)) return null;
            var s = text.Trim();
            if (s.Length == 0) return null;
            // When a string is both a term and a motion name, the term's row is returned.
            if (byTerm.TryGetValue(s, out var e)) return e;
            if (byMotion.TryGetValue(s, out e)) return e;
            return null;
        }

        public static Emoticon FindByMotion(string motion)
        {
            EnsureLoaded();
            // Only the query is trimmed; stored motion names are matched as written.
            return !string.IsNullOrEmpty(motion) && byMotion.TryGetValue(motion.Trim(), out var e) ? e : null;
        }

        static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading, so a missing or broken file is reported once and the table stays
            // empty instead of being retried.
            loaded = true;

            var asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null)
            {
                Debug.LogWarning($"[RanEmoticonTable] Resources/{ResourcePath}.json is missing - run Tools/import_emoticons.py.");
                return;
            }

            Parse(asset.text);
            Debug.Log($"[RanEmoticonTable] {all.Count} emotes loaded.");
        }

        static void Parse(string json)
        {
            // JsonUtility cannot read a bare array, and a wrapper every call site would have to
            // know about is worse than the two characters this adds.
            var wrapped = json.TrimStart().StartsWith("[", StringComparison.Ordinal) ? "{\"emoticons\":" + json + "}" : json;
            File file;
            try { file = JsonUtility.FromJson<File>(wrapped); }
            catch (Exception ex)
            {
                Debug.LogWarning($"[RanEmoticonTable] emoticons.json did not parse: {ex.Message}");
                return;
            }
            // An object without an "emoticons" array lands here.
            if (file?.emoticons == null)
            {
                Debug.LogWarning($"[RanEmoticonTable] emoticons.json did not parse - is it the file Tools/import_emoticons.py writes?");
                return;
            }

            foreach (var e in file.emoticons)
            {
                // A row without an id reads as 0 and takes that id like any other.
                if (e == null || byId.ContainsKey(e.id)) continue;
                all.Add(e);
                byId[e.id] = e;
                if (!string.IsNullOrEmpty(e.motion) && !byMotion.ContainsKey(e.motion)) byMotion[e.motion] = e;
                if (e.terms != null)
                    foreach (var term in e.terms)
                        if (!string.IsNullOrEmpty(term) && !byTerm.ContainsKey(term)) byTerm[term] = e;
            }
        }
    }
}
