using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public static partial class RanLocaleText
    {
        /// <summary>
        /// The current language's overlay of one text table (itemtext, skilltext, questtext,
        /// npctalktext, crowtext), key to text, read once from Data/&lt;lang&gt;/&lt;table&gt; as
        /// {entries:[{key,lines[]}]}. Null in Thai, whose base data is already the text, and when
        /// the language ships no such table. A language change drops every table.
        /// </summary>
        public static Dictionary<string, string> Table(string table)
        {
            if (string.IsNullOrEmpty(table)) return null;
            if (!hooked)
            {
                hooked = true;
                RanLanguage.Changed += cache.Clear;
            }
            // A missing table is remembered as null, so it is not looked for again.
            if (cache.TryGetValue(table, out var map)) return map;
            string path = RanLanguage.OverlayPath(table);
            var asset = path == null ? null : Resources.Load<TextAsset>(path);
            if (asset != null)
            {
                var file = JsonUtility.FromJson<File>(RanTextEntities.DecodeJson(asset.text));
                if (file?.entries != null)
                {
                    map = new Dictionary<string, string>(file.entries.Length);
                    // Lines join with "\n"; an entry without text is skipped, so its key keeps the
                    // base text. A repeated key keeps the last entry.
                    foreach (var e in file.entries)
                        if (e != null && !string.IsNullOrEmpty(e.key) && e.lines != null && e.lines.Length > 0)
                        {
                            string text = e.lines.Length == 1 ? e.lines[0] : string.Join("\n", e.lines);
                            if (!string.IsNullOrEmpty(text)) map[e.key] = text;
                        }
                }
            }
            cache[table] = map;
            return map;
        }
    }
}
