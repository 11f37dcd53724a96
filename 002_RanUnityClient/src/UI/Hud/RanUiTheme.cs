using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>What a window is drawn with ON TOP of its own defaults, without touching the
    /// window.
    ///
    /// <para>It is deliberately thin. It changes colour and size and never a position or a
    /// zone. A change shows up in a diff of one file and can be reversed without a copy of
    /// the game.</para>
    ///
    /// <para>The file is read by <see cref="Resources.Load(string)"/>. A missing or unreadable
    /// file is not a half-working theme, it is no theme.</para>
    /// </summary>
    public static class RanUiTheme
    {
        /// <summary>Where the file is loaded from: <c>Assets/Resources/UI/ui_theme.json</c>.</summary>
        public const string ResourcePath = "UI/ui_theme";

        /// <summary>The same place, as a Unity asset path - for the editor half.</summary>
        public const string AssetPath = "Assets/Resources/UI/ui_theme.json";

        /// <summary>The HUD's own bucket. A dotted scope such as "HUD.x" falls back to it.</summary>
        public const string HudScope = "HUD";

        /// <summary>WHICH BUCKET this lookup asks. The class never changes this - it is the
        /// window the caller is currently drawing. Every helper read after it (font, color,
        /// back alpha) asks that bucket.</summary>
        public static string Scope { get; set; } = string.Empty;


        /// <summary>One knob-set. A colour is a hex string ("#RRGGBB" /
        /// "#RRGGBBAA") rather than a struct, because a hex string is what a user can type
        /// without knowing what "0.98" means in 0..1.
        /// Empty means "the theme does not say" - the caller keeps its own colour.</summary>
        [Serializable]
        public sealed class Entry
        {
            /// <summary>
            /// An override row with an empty window is skipped on load, so only the global row has
            /// an empty window.
            /// </summary>
            public string window = string.Empty;

            /// <summary>Multiplied into every font size handed out for the window.
            /// 1 (or 0, which means 1) is "as designed".</summary>
            public float fontScale;

            /// <summary>Multiplied into the alpha of the window's plate colour.
            /// 0 or 1 both mean "as the pixels say".</summary>
            public float backAlpha;

            public string textColor = string.Empty;
            public string buttonColor = string.Empty;
            public string plateColor = string.Empty;
        }

        [Serializable]
        private sealed class ThemeFile
        {
            public int version = 1;
            public Entry global = new Entry();
            public Entry[] overrides = Array.Empty<Entry>();
        }

        /// <summary>
        /// Null until the first lookup, and its being non-null is the loaded flag. Of and
        /// StackedFontScale use it without a check, so EnsureLoaded must run first.
        /// </summary>
        private static Dictionary<string, Entry> overrides;

        // Never null once loaded: an empty one is "the file said nothing", which a caller
        // cannot tell apart from "the file was not there" - and does not need to.
        private static Entry global = new Entry();

        /// <summary>The font scale for the current scope: every dotted level that has a row
        /// multiplies in ("shop.macro" and "shop"); with none, the global row; else 1.</summary>
        public static float FontScale()
        {
            EnsureLoaded();

            return StackedFontScale(Scope);
        }

        /// <summary>The scope's text colour, else the global one, else the fallback the artwork
        /// earned. Public so the text helpers READ the theme at the point a colour is actually
        /// made - that is the only place "what colour would this be" is asked.</summary>
        public static Color TextColor(Color fallback)
        {
            return Pick(e => e.textColor, fallback);
        }

        public static Color ButtonColor(Color fallback)
        {
            return Pick(e => e.buttonColor, fallback);
        }

        public static Color PlateColor(Color fallback)
        {
            Color plate = Pick(e => e.plateColor, fallback);
            float plateBack = BackAlpha();

            // A back alpha of 1 leaves the plate untouched. Plate alpha 0.8 with back alpha 0.5
            // gives 0.4, and back alpha 2 on 0.8 clamps to 1.
            if (Math.Abs(plateBack - 1f) > 0.001f)
            {
                plate.a = Mathf.Clamp01(plate.a * plateBack);
            }

            return plate;
        }

        /// <summary>The scope's back alpha, else the global one, else 1 - opaque.</summary>
        public static float BackAlpha()
        {
            EnsureLoaded();

            Entry row = Of(Scope);

            // Only the nearest row that exists is asked. If its backAlpha is 0 or below, the
            // parent scope is skipped and the global value is used instead.
            if (row != null && row.backAlpha > 0f)
            {
                return row.backAlpha;
            }

            if (global.backAlpha > 0f)
            {
                return global.backAlpha;
            }

            return 1f;
        }

        /// <summary>Applies the scope's font scale to a size the caller computed itself,
        /// never below 8.</summary>
        public static int Font(int computed)
        {
            // Example: 14 at scale 1.2 gives 16.8, which rounds to 17. 10 at 0.5 gives 5, which is
            // raised to 8.
            return Mathf.Max(8, Mathf.RoundToInt(computed * FontScale()));
        }

        private static Color Pick(Func<Entry, string> field, Color fallback)
        {
            EnsureLoaded();

            Entry row = Of(Scope);
            // As with back alpha, only the nearest matching row is asked. If its field is empty, a
            // parent row's colour is skipped in favour of the global one.
            string text = row != null ? field(row) : string.Empty;

            if (string.IsNullOrEmpty(text))
            {
                text = field(global);
            }

            if (string.IsNullOrEmpty(text))
            {
                return fallback;
            }

            // An unparseable string is the file being wrong, and the caller's own colour is
            // still the right floor - never a zero alpha, which is what ColorUtility gives a
            // string it could not read.
            return !ColorUtility.TryParseHtmlString(text, out Color color) ? fallback : color;
        }

        // Peels dotted parts off the RIGHT until something matches. The global entry (empty
        // window) sits under all of it.
        private static Entry Of(string scope)
        {
            while (!string.IsNullOrEmpty(scope))
            {
                // "shop.macro.x" tries itself, then "shop.macro", then "shop". Matching is
                // ordinal, so case must agree with the file.
                if (overrides.TryGetValue(scope, out Entry row))
                {
                    return row;
                }

                int strip = scope.LastIndexOf('.');

                if (strip < 0)
                {
                    break;
                }

                scope = scope.Substring(0, strip);
            }

            return null;
        }

        // STACKED rather than winner-takes-all: every level of the scope that has a row
        // multiplies in, so a deeper window can be made bigger on top of its parent's scale.
        private static float StackedFontScale(string scope)
        {
            float scale = 1f;
            bool found = false;

            while (!string.IsNullOrEmpty(scope))
            {
                // A row with fontScale 0 or below adds nothing, but the walk carries on. Shop 1.2
                // with shop.macro 1.1 gives 1.32 for "shop.macro". The global scale is not
                // multiplied in once any level has matched.
                if (overrides.TryGetValue(scope, out Entry row) && row.fontScale > 0f)
                {
                    scale *= row.fontScale;
                    found = true;
                }

                int strip = scope.LastIndexOf('.');

                if (strip < 0)
                {
                    break;
                }

                scope = scope.Substring(0, strip);
            }

            // The global row alone still scales the whole UI when no window row says anything.
            if (!found && global.fontScale > 0f)
            {
                return global.fontScale;
            }

            return found ? scale : 1f;
        }

        private static void EnsureLoaded()
        {
            if (overrides != null)
            {
                return;
            }

            // Created before the file is read, so a missing or broken file leaves an empty table
            // that is not read again until Reload.
            overrides = new Dictionary<string, Entry>(StringComparer.Ordinal);

            TextAsset asset = Resources.Load<TextAsset>(ResourcePath);

            if (asset == null)
            {
                return;
            }

            try
            {
                ThemeFile file = JsonUtility.FromJson<ThemeFile>(asset.text);

                if (file == null)
                {
                    return;
                }

                // A global row the file leaves out becomes an empty entry, never null, and Pick
                // and BackAlpha read it unchecked.
                global = file.global ?? new Entry();

                foreach (Entry entry in file.overrides ?? Array.Empty<Entry>())
                {
                    if (!string.IsNullOrEmpty(entry.window))
                    {
                        // When a window id appears twice, the last row in the file wins.
                        overrides[entry.window] = entry;
                    }
                }
            }
            catch (Exception ex)
            {
                // A theme that cannot be read must cost the tuning, never the look - one wrong
                // number in this file must not take the HUD's frames with it.
                Debug.LogWarning("[RanUiTheme] UI/ui_theme.json will not parse (" + ex.Message + "); using the built-in look.");
            }
        }

        /// <summary>Drops what was loaded and reads the file again, so a window drawn after
        /// this picks up the edited theme.</summary>
        public static void Reload()
        {
            overrides = null;
            global = new Entry();

            // Lets the TextAsset from the previous load be released before the file is read again.
            Resources.UnloadUnusedAssets();

            EnsureLoaded();
        }

        /// <summary>The table the panel works against: the global entry (empty window id)
        /// SEPARATELY from the overrides, because a row that means "everywhere" and the row
        /// that equals it would otherwise never be told apart.</summary>
        public static (Entry global, IReadOnlyDictionary<string, Entry> overrides) Snapshot()
        {
            EnsureLoaded();

            // These are the live objects, not copies, so editing an Entry from here changes what
            // the next draw uses. After Reload, an earlier snapshot no longer reflects the loaded
            // theme.
            return (global, overrides);
        }

        /// <summary>Writes the theme as JSON: the global entry and the override rows.</summary>
        public static string Serialize(Entry globalRow, IEnumerable<Entry> overrideRows)
        {
            // Rows are written as given, and pretty-printed. A row with an empty window is
            // written, but skipped when the file is read back.
            return JsonUtility.ToJson(new ThemeFile
            {
                global = globalRow,
                overrides = new List<Entry>(overrideRows).ToArray(),
            }, true);
        }
    }
}
