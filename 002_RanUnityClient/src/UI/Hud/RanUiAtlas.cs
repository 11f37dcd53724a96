using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Static and filled lazily from Resources/UI/hud_layout on first use. Entries are only ever
    /// added to these caches, never removed, so a sprite or atlas stays for the life of the
    /// process.
    /// </summary>
    public static class RanUiAtlas
    {
        /// <summary>
        /// Keyed by atlas name plus the four UV numbers, e.g. "CharInven:10,20,32,32". A null
        /// result is cached as well, so a cut that cannot resolve is not retried.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Control> Controls = new Dictionary<string, Control>();

        private static readonly Dictionary<string, Texture2D> Atlases = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Set before the file is read, so a missing or malformed layout is never read twice.
        /// Available then stays false and callers keep their own art.
        /// </summary>
        private static bool loaded;

        /// <summary>
        /// True only when the layout gave at least one control that carries a "win" array.
        /// </summary>
        public static bool Available
        {
            get
            {
                EnsureLoaded();

                return Controls.Count > 0;
            }
        }

        public static Control Get(string id)
        {
            EnsureLoaded();

            return Controls.TryGetValue(id, out Control control) ? control : null;
        }

        public static Sprite SpriteFor(string id)
        {
            Control control = Get(id);
            Sprite sprite = control == null ? null : SpriteFor(control);

            // An empty item slot can show a few different marks - close / locked / ping / the
            // disabled icon come out of this one atlas. When the cut from it does not resolve
            // (an artwork build that renumbers it, a build without artwork for it) the fallback
            // is the slot, not a missing picture.
            if (sprite == null && id != null && id.StartsWith("ITEM_IMAGE_BACK", StringComparison.Ordinal))
            {
                sprite = Ep1Theme.Slot;
            }

            return sprite;
        }

        /// <summary>The atlas texture a control is cut from, or null. For gump components that
        /// are only PART of a control - the Character Info window draws the slots, the plate,
        /// the stat panels and the button art straight from the character sheet rather than
        /// taking the whole window as a picture. Those parts have no control of their own in
        /// the UI layout, but every control points at the atlas it lives on.</summary>
        public static Texture2D AtlasFor(string id)
        {
            Control control = Get(id);

            // Only the atlas name is used, so a control without a "uv" still yields its texture.
            return control == null || string.IsNullOrEmpty(control.Atlas) ? null : LoadAtlas(control.Atlas);
        }

        public static Sprite SpriteFor(Control c)
        {
            if (c == null || c.Uv == null || string.IsNullOrEmpty(c.Atlas))
            {
                return null;
            }

            // A window can take part of an atlas cut by CODE rather than the neighbour's
            // layout UV - the common character window is re-laid-out as narrow columns, and
            // each column is its own cut out of the master.
            Sprite overridden = Ep1Theme.AtlasOverride(c.Atlas, c.Uv);

            if (overridden != null)
            {
                return overridden;
            }

            // Uv must hold at least four numbers (x, y, width, height), or this line throws.
            string key = c.Atlas + ":" + c.Uv[0] + "," + c.Uv[1] + "," + c.Uv[2] + "," + c.Uv[3];

            if (Sprites.TryGetValue(key, out Sprite cached))
            {
                return cached;
            }

            Texture2D texture = LoadAtlas(c.Atlas);

            if (texture == null)
            {
                Sprites[key] = null;

                return null;
            }

            // uv is measured from the TOP-left of the canvas - Unity's rect counts from the
            // bottom-left, so the y has to be flipped.
            float flippedY = texture.height - c.Uv[1] - c.Uv[3];
            // Example: on a 512-high atlas, uv (10, 20, 32, 32) gives rect y = 512 - 20 - 32 =
            // 460. The pivot is the centre, at 100 pixels per unit.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(c.Uv[0], flippedY, c.Uv[2], c.Uv[3]),
                new Vector2(0.5f, 0.5f),
                100f);

            Sprites[key] = sprite;

            return sprite;
        }

        private static Texture2D LoadAtlas(string name)
        {
            if (Atlases.TryGetValue(name, out Texture2D cached))
            {
                return cached;
            }

            // The "_rgba" import is preferred over the plain name when both exist.
            Texture2D texture = Resources.Load<Texture2D>("UI/" + name + "_rgba");

            if (texture == null)
            {
                texture = Resources.Load<Texture2D>("UI/" + name);
            }

            if (texture == null)
            {
                Debug.LogWarning("[RanUiAtlas] atlas UI/" + name + " not found (looked for UI/" + name + "_rgba and UI/" + name + ").");
                // Caching the miss means the warning is logged once per atlas name.
                Atlases[name] = null;

                return null;
            }

            Texture2D final = texture;

            // Live's gump atlases were composited with the KEY COLOUR (black) in place of
            // "no pixel", instead of an alpha channel. Unity does not un-premultiply an RGBA
            // import, so anything drawn on top of a black pixel comes out black. This is how
            // "the character picture is a totally black window" and "a slot is a black
            // square" show up.
            //
            // Only the atlases that are known to be composited that way. Doing it to a genuine
            // RGB art atlas would erase its black panels. And never to a texture that was
            // not opaque - one that already carries alpha is left as it is.
            if ((name == "Interface_Main" || name == "CharInven")
                && texture.isReadable
                && IsFullyOpaque(texture))
            {
                // The import is copied rather than edited. HideAndDontSave keeps the copy out of
                // the hierarchy and out of Resources.UnloadUnusedAssets.
                Texture2D keyed = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };

                final = keyed;

                // GetPixels32 needs the import's Read/Write flag, which is why isReadable gates
                // this block.
                Color32[] pixels = texture.GetPixels32();

                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 p = pixels[i];

                    // "about black" - JPEG leaves 3-ish, and an outline can be a few shades
                    // stronger without being part of the art.
                    int darkness = Mathf.Max(p.r, Mathf.Max(p.g, p.b));
                    // A hard cut with no partial alpha. A texel of (10, 12, 5) becomes fully
                    // transparent, and one of (13, 0, 0) stays fully opaque.
                    p.a = (byte)(darkness <= 12 ? 0 : 255);

                    pixels[i] = p;
                }

                keyed.SetPixels32(pixels);
                // makeNoLongerReadable false keeps the copy's pixels readable on the CPU side.
                keyed.Apply(updateMipmaps: false, makeNoLongerReadable: false);

                Debug.Log("[RanUiAtlas] atlas UI/" + name + " is opaque - black keyed out as transparent.");
            }

            // Callers get the keyed copy, not the import, and that copy is what gets cached.
            Atlases[name] = final;

            return final;
        }

        // Sampled rather than walked - every seventh texel is plenty to tell a texture
        // that is opaque everywhere from one with even a small transparent part.
        private static bool IsFullyOpaque(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();

            // An alpha of 250 to 255 counts as opaque.
            for (int i = 0; i < pixels.Length; i += 7)
            {
                if (pixels[i].a < 250)
                {
                    return false;
                }
            }

            return true;
        }

        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            loaded = true;

            TextAsset file = Resources.Load<TextAsset>("UI/hud_layout");

            if (file == null)
            {
                Debug.LogWarning("[RanUiAtlas] Resources/UI/hud_layout.json missing - the HUD will fall back to its own art.");

                return;
            }

            Parse(file.text);
        }

        private static void Parse(string json)
        {
            // Everything before the "controls" key is ignored. Without that key no control loads,
            // and Available stays false.
            int section = json.IndexOf("\"controls\"", StringComparison.Ordinal);

            if (section < 0)
            {
                return;
            }

            // Entries are  "ID": { "win": [...], "atlas": "...", "uv": [...] }
            // walked by hand - pulling the one library in for one file is not worth it.
            int cursor = json.IndexOf('{', section) + 1;

            while (cursor < json.Length)
            {
                int keyStart = json.IndexOf('"', cursor);

                if (keyStart < 0)
                {
                    break;
                }

                int keyEnd = json.IndexOf('"', keyStart + 1);

                if (keyEnd < 0)
                {
                    break;
                }

                string id = json.Substring(keyStart + 1, keyEnd - keyStart - 1);

                int bodyStart = json.IndexOf('{', keyEnd);
                // A body ends at its first '}', so an entry must not hold a nested object. The
                // "win" and "uv" arrays and the "atlas" string are all that is read from it.
                int bodyEnd = json.IndexOf('}', bodyStart);

                if (bodyStart < 0 || bodyEnd < 0)
                {
                    break;
                }

                string body = json.Substring(bodyStart, bodyEnd - bodyStart + 1);

                Control control = new Control
                {
                    Id = id,
                    Win = ReadIntArray(body, "\"win\""),
                    Uv = ReadIntArray(body, "\"uv\""),
                    Atlas = ReadString(body, "\"atlas\""),
                };

                // An entry without "win" is dropped. One without "uv" or "atlas" is kept but gives
                // no sprite. A later entry with the same id replaces the earlier one.
                if (control.Win != null)
                {
                    Controls[id] = control;
                }

                cursor = bodyEnd + 1;

                // Stops when no quote is left, or when the next '}' comes before the next quote,
                // which is the close of the "controls" object.
                if (json.IndexOf('"', cursor) < 0 || (json.IndexOf('}', cursor) >= 0 && json.IndexOf('}', cursor) < json.IndexOf('"', cursor)))
                {
                    break;
                }
            }
        }

        private static int[] ReadIntArray(string s, string key)
        {
            int at = s.IndexOf(key, StringComparison.Ordinal);

            if (at < 0)
            {
                return null;
            }

            int open = s.IndexOf('[', at);
            int close = s.IndexOf(']', open);

            if (open < 0 || close < 0)
            {
                return null;
            }

            string[] parts = s.Substring(open + 1, close - open - 1).Split(',');
            int[] result = new int[parts.Length];

            for (int i = 0; i < parts.Length; i++)
            {
                // A part that does not parse stays 0, so "[1, x, 3]" reads as {1, 0, 3}, and "[]"
                // gives a single 0.
                int.TryParse(parts[i].Trim(), out result[i]);
            }

            return result;
        }

        private static string ReadString(string s, string key)
        {
            int at = s.IndexOf(key, StringComparison.Ordinal);

            if (at < 0)
            {
                return null;
            }

            int colon = s.IndexOf(':', at);
            int open = s.IndexOf('"', colon + 1);

            if (colon < 0 || open < 0)
            {
                return null;
            }

            int close = s.IndexOf('"', open + 1);

            return close < 0 ? null : s.Substring(open + 1, close - open - 1);
        }

        public sealed class Control
        {
            public string Id;
            public int[] Win;
            public string Atlas;
            public int[] Uv;

            /// <summary>
            /// Width and height are the third and fourth numbers of "win". With fewer than four
            /// numbers, both are 0.
            /// </summary>
            public float Width => Win != null && Win.Length > 3 ? Win[2] : 0f;
            public float Height => Win != null && Win.Length > 3 ? Win[3] : 0f;
        }
    }
}
