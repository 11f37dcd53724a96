/*
 * Serves display strings by key from JSON tables in Resources, which are loaded on first use into
 * two static dictionaries. One dictionary holds a single string per key, and the other holds line
 * arrays for keys with more than one line. Tables are layered: the Thai base first, then an
 * optional override table, then the current language's overlay, with each later layer replacing
 * earlier values key by key. A language change empties both dictionaries and clears the loaded
 * flag, so the next lookup rebuilds them for the new language.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanGameText
    {
        private static readonly Dictionary<string, string> ByKey  = new Dictionary<string, string>();
        private static readonly Dictionary<string, string[]> ByLines = new Dictionary<string, string[]>();
        private static bool loaded;

        public static string Get(string key)
        {
            EnsureLoaded();
            // A missing key comes back as the key itself, so an untranslated message still shows
            // something. A null key is not guarded here, and the dictionary lookup throws on it.
            if (!ByKey.TryGetValue(key, out var text)) return key;

            // Only this one key has its wording rewritten after lookup, in both its Thai and
            // English forms, whichever layer supplied the text.
            if (key == "SKILL_SPEC_ADDON_25_2" && text != null)
                text = text.Replace("ปลดบัฟ", "ดีบัฟ").Replace("Remove Buff", "Debuff");
            return text;
        }

        public static string GetOrNull(string key)
        {
            EnsureLoaded();
            // Returns null for a null key, an absent key or an empty text. Otherwise it goes
            // through Get, so the per-key rewrite still applies.
            return key != null && ByKey.TryGetValue(key, out var t) && !string.IsNullOrEmpty(t) ? Get(key) : null;
        }

        public static int LineCount(string key)
        {
            EnsureLoaded();
            // ByLines holds only entries with two or more lines, so a single-line message counts
            // as 0 here.
            return ByLines.TryGetValue(key, out var a) ? a.Length : 0;
        }

        public static string Get(string key, int index)
        {
            EnsureLoaded();
            // Falls back to the whole text when the key has no line array, the index is outside
            // it, or the chosen line is empty. For a 3-line key, index 3 or -1 returns Get(key).
            if (!ByLines.TryGetValue(key, out var lines) || index < 0 || index >= lines.Length) return Get(key);
            return string.IsNullOrEmpty(lines[index]) ? Get(key) : lines[index];
        }

        [Serializable] private sealed class TextFile { public Entry[] entries; }
        [Serializable] private sealed class Entry { public string key; public string text; public string[] lines; }

        static RanGameText()
        {
            // Clearing here does not reload anything; loading waits for the next lookup.
            RanLanguage.Changed += () =>
            {
                loaded = false;
                ByKey.Clear();
                ByLines.Clear();
            };
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading, so the tables are read once per language even when some of them
            // are missing.
            loaded = true;

            // Thai base first, then the displayed language over it. JsonUtility has no
            // dictionaries, hence the flat keyed array.
            LoadInto("Data/gametext", true);
            LoadInto("Data/gametext_override", false, true);

            string shown = RanLanguage.OverlayPath("gametext");
            if (shown != null) LoadInto(shown, false);

            Debug.Log($"[RanGameText] {ByKey.Count} message(s) loaded (lang={RanLanguage.Current}).");
        }

        // optional = a curated table that need not cover everything: its absence is expected, not an error.
        private static void LoadInto(string path, bool warnBase, bool optional = false)
        {
            var file = Resources.Load<TextAsset>(path);
            if (file == null)
            {
                if (optional) return;
                Debug.LogWarning(warnBase
                    ? "[RanGameText] Resources/Data/gametext.json is missing - run Tools/import_gametext.py. Messages will show as their keys."
                    : "[RanGameText] language table Resources/" + path + ".json is missing - falling back to Thai.");
                return;
            }
            var parsed = JsonUtility.FromJson<TextFile>(file.text);
            if (parsed?.entries == null) return;
            foreach (var e in parsed.entries)
            {
                if (string.IsNullOrEmpty(e.key)) continue;
                ByKey[e.key] = e.text;
                // An entry with one line or none leaves any line array from an earlier layer in
                // place.
                if (e.lines != null && e.lines.Length > 1) ByLines[e.key] = e.lines;
            }
        }
    }
}
