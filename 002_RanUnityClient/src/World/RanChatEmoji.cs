/*
 * Renders chat emoji as sprites cut from one atlas texture described by a JSON cell list. Load
 * reads both assets once, converts each cell's top-based y into a bottom-left pixel Rect keyed by
 * codepoint, and remembers failure so it is not retried. Extract replaces each emoji found in the
 * atlas with one Placeholder character and reports where it put each one, so the text and the
 * sprite overlay can be laid out together. SpriteOf builds a sprite for each codepoint on demand
 * and caches it.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// อิโมจิสีจาก atlas Twemoji (<c>UI/Emoji/twemoji_atlas</c>) — แทนอิโมจิในข้อความแชทด้วย
    /// <see cref="Placeholder"/> แล้ววาด sprite ทับตำแหน่งนั้น.</summary>
    public static class RanChatEmoji
    {
        /// <summary>
        /// One placeholder char stands for one emoji whatever its UTF-16 length, which keeps
        /// Entry.Index valid in the returned text.
        /// </summary>
        public const char Placeholder = '\u2588';

        //              cp → pixel Rect (bottom-left origin)
        static Texture2D atlas;
        static Dictionary<int, Rect> cells;
        static List<int> order;
        /// <summary>
        /// loadFailed stops every later call from trying again after a missing asset, an empty cell
        /// list or a parse error.
        /// </summary>
        static bool loaded, loadFailed;
        static readonly Dictionary<int, Sprite> sprites = new Dictionary<int, Sprite>();

        [System.Serializable] class CellRow { public string c; public int x, y; }
        [System.Serializable]
        class AtlasJson
        {
            public int cell;
            public CellRow[] cells;
        }

        static void Load()
        {
            if (loaded || loadFailed) return;
            try
            {
                atlas = Resources.Load<Texture2D>("UI/Emoji/twemoji_atlas");
                // The texture and its cell list share one resource path and are told apart by the
                // requested type.
                var j = Resources.Load<TextAsset>("UI/Emoji/twemoji_atlas");
                if (atlas == null || j == null) { loadFailed = true; return; }
                var d = JsonUtility.FromJson<AtlasJson>(j.text);  // y นับจากขอบบน
                if (d?.cells == null || d.cells.Length == 0) { loadFailed = true; return; }
                cells = new Dictionary<int, Rect>(d.cells.Length);
                order = new List<int>(d.cells.Length);
                foreach (var r in d.cells)
                {
                    // Each c is a hex codepoint string; one that fails to parse throws, and the
                    // catch then marks the whole atlas as failed.
                    int cp = System.Convert.ToInt32(r.c, 16);
                    // This converts top-based y to Unity's bottom-left origin: with a
                    // 1024-pixel-high atlas, 64-pixel cells and y 0, the rect starts at y 960.
                    cells[cp] = new Rect(r.x, (atlas.height - r.y - d.cell), d.cell, d.cell);
                    order.Add(cp);
                }
                loaded = true;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[emoji] โหลด atlas ไม่ได้: " + e.Message);
                loadFailed = true;
            }
        }

        /// <summary>atlas พร้อมใช้ไหม (ไม่พร้อม → อิโมจิทำเป็นข้อความธรรมดา ไม่หาย).</summary>
        public static bool Ready { get { Load(); return loaded; } }

        /// <summary>ทุก codepoint ใน atlas (picker).</summary>
        public static IReadOnlyList<int> All { get { Load(); return order ?? (IReadOnlyList<int>)System.Array.Empty<int>(); } }

        public static bool Has(int cp) { Load(); return loaded && cells.ContainsKey(cp); }

        /// <summary>sprite ของ codepoint — สร้างครั้งแรกแล้ว cache ไว้.</summary>
        public static Sprite SpriteOf(int cp)
        {
            Load();
            if (!loaded || !cells.TryGetValue(cp, out var r)) return null;
            // A cached sprite that was destroyed compares equal to null and is created again.
            if (!sprites.TryGetValue(cp, out var s) || s == null)
            {
                // The sprite has its pivot at the centre, 100 pixels per unit, no extrusion and a
                // full-rect mesh.
                s = Sprite.Create(atlas, r, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                s.name = $"emoji_{cp:x}";
                sprites[cp] = s;
            }
            return s;
        }

        /// <summary>แทนอิโมจิที่มีใน atlas ด้วย <see cref="Placeholder"/> หนึ่งตัว
        /// และคืนตำแหน่งกับ codepoint ใน <paramref name="found"/> (null ถ้าไม่พบอิโมจิ).</summary>
        public static string Extract(string message, out List<Entry> found)
        {
            found = null;
            if (string.IsNullOrEmpty(message)) return message;
            Load();
            if (!loaded) return message;

            // The builder is created only at the first emoji, so a message without any comes back
            // as the same string with found left null.
            StringBuilder sb = null;
            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];
                int cp = c;
                int adv = 1;
                // surrogate pair → codepoint เดียว
                if (char.IsHighSurrogate(c) && i + 1 < message.Length && char.IsLowSurrogate(message[i + 1]))
                {
                    // A valid surrogate pair is looked up as one codepoint; a lone surrogate is
                    // looked up as its own char value.
                    cp = char.ConvertToUtf32(c, message[i + 1]);
                    adv = 2;
                }
                if (cells.ContainsKey(cp))
                {
                    if (sb == null)                        // พบอิโมจิแรก — คัดลอกส่วนก่อนหน้า
                    {
                        sb = new StringBuilder(message.Length);
                        sb.Append(message, 0, i);
                        found = new List<Entry>(4);
                    }
                    // Index is a position in the output, not the input: two surrogate-pair emoji
                    // at input positions 0 and 2 get entries 0 and 1.
                    found.Add(new Entry { Index = sb.Length, Cp = cp });
                    sb.Append(Placeholder);
                    i += adv - 1;                           // ข้ามตัวที่สองของ surrogate pair
                }
                else if (sb != null)
                {
                    sb.Append(c);
                    // Before the first emoji nothing is copied, so the pair's second char only
                    // needs skipping; after it, both halves are appended.
                    if (adv == 2) { sb.Append(message[i + 1]); i++; }
                }
                else if (adv == 2) i++;
            }
            return (sb?.ToString() ?? message);
        }

        /// <summary>ลบ <see cref="Placeholder"/> ทั้งหมดออกจากข้อความ.</summary>
        public static string StripPlaceholders(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf(Placeholder) < 0) return text;
            // Trim also removes whitespace left at either end of the text once the placeholders
            // are gone.
            return text.Replace(Placeholder.ToString(), string.Empty).Trim();
        }

        public struct Entry { public int Index; public int Cp; }
    }
}
