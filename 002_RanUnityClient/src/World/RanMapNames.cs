using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Display name for a map id. One answer, everywhere.
    ///
    /// The names live in Resources files rather than in code, with an English
    /// file laid over the base file when Thai is not selected.
    /// </summary>
    public static class RanMapNames
    {
        private const string Resource = "World/map-names";
        private const string ResourceEn = "World/map-names-en";

        // Read lazily, not as a static initialiser.
        //
        // A Resources.Load made from the static constructor may run before
        // Unity's Resources system is ready and could never be retried, since the
        // constructor never runs twice. Lazy defers the read to the first actual
        // lookup.
        private static Dictionary<int, string> names;
        // Hooked once. Every read of a name goes through EnsureLoaded(), so
        // dropping the cache on a language switch makes the next read pick
        // the new file up.
        private static bool hooked;
        /// <summary>
        /// Built once from both files and never reset, since it does not depend on the selected
        /// language.
        /// </summary>
        private static Dictionary<string, string> thaiToEnglish;

        private static void EnsureLoaded()
        {
            if (names != null)
                return;

            // The flag keeps the handler from being added again each time a language switch forces
            // a reload.
            if (!hooked)
            {
                hooked = true;
                RanLanguage.Changed += () => names = null;
            }

            // Assigned before loading, so a missing base file leaves an empty dictionary, and
            // Resolve falls back to the catalogue name.
            names = new Dictionary<int, string>();

            var asset = Resources.Load<TextAsset>(Resource);
            if (asset == null)
            {
                // No names at all until the file exists - say where it came from.
                Debug.LogWarning("[RanMapNames] Missing World/map-names. Run Tools/export_map_marks.py.");
                // Returning here also skips the English overlay and ApplyRenames, so 246 and 247
                // show their catalogue names.
                return;
            }

            // The English file overlays the base. Ids it lacks keep their Thai name.
            Parse(asset.text);

            // The base file is Thai; the English file overlays it unless Thai is selected.
            if (!RanLanguage.IsThai)
            {
                var en = Resources.Load<TextAsset>(ResourceEn);
                if (en != null) Parse(en.text);
            }
            // Two maps get fixed names in both languages.
            ApplyRenames(names, RanLanguage.IsThai);
        }

        /// <summary>
        /// These overwrite whatever either file says for ids 246 and 247.
        /// </summary>
        private static void ApplyRenames(Dictionary<int, string> into, bool thai)
        {
            into[246] = thai ? "ทะเลทรายร้าง (ซากปรักหักพัง)" : "Abandoned Desert (Ruins)";
            into[247] = thai ? "ทะเลทรายร้าง (โอเอซิส)" : "Abandoned Desert (Oasis)";
        }

        /// <summary>
        /// The English twin of a name we only hold in Thai, whatever language is
        /// currently selected.
        /// </summary>
        public static string EnglishOf(string thaiName)
        {
            // Returns null for null or empty input and for any name without an English twin.
            if (string.IsNullOrEmpty(thaiName)) return null;
            if (thaiToEnglish == null)
            {
                thaiToEnglish = new Dictionary<string, string>();
                var th = new Dictionary<int, string>();
                var en = new Dictionary<int, string>();
                var thAsset = Resources.Load<TextAsset>(Resource);
                if (thAsset != null) ParseInto(thAsset.text, th);
                var enAsset = Resources.Load<TextAsset>(ResourceEn);
                if (enAsset != null) ParseInto(enAsset.text, en);
                ApplyRenames(th, true);
                ApplyRenames(en, false);
                // When several ids share one Thai name, the first met keeps its English name.
                foreach (var kv in th)
                    if (en.TryGetValue(kv.Key, out var e) && !thaiToEnglish.ContainsKey(kv.Value))
                        thaiToEnglish[kv.Value] = e;
            }
            // Only the argument is trimmed. A stored name that kept a space after '|' will not
            // match.
            return thaiToEnglish.TryGetValue(thaiName.Trim(), out var name) ? name : null;
        }

        private static void Parse(string text) => ParseInto(text, names);

        private static void ParseInto(string text, Dictionary<int, string> into)
        {
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;

                int sep = line.IndexOf('|');
                // This skips lines with no id, no '|' or nothing after it, so stored names are
                // never empty. Spaces right after '|' are kept.
                if (sep <= 0 || sep == line.Length - 1)
                    continue;

                // A repeated id keeps the last value. Example: "246|Desert" gives 246 → "Desert".
                if (int.TryParse(line.Substring(0, sep), out int mapId))
                    into[mapId] = line.Substring(sep + 1);
            }
        }

        public static string Resolve(int mapId)
        {
            EnsureLoaded();
            // The fallback runs from the file name to the catalogue name to "MAP id". Example:
            // unknown id 999 gives "MAP 999".
            return names.TryGetValue(mapId, out string name) && !string.IsNullOrEmpty(name)
                ? name
                : RanMapCatalog.Resolve(mapId) ?? $"MAP {mapId}";
        }

        public static bool Knows(int mapId)
        {
            EnsureLoaded();
            // Only ids in the name files count. A missing base file makes this always false, even
            // for ids RanMapCatalog knows.
            return names.ContainsKey(mapId);
        }
    }
}
