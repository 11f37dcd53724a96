using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Active language. Thai is the default + base (the loose Data/ tree);
    /// English reads overlay files from Data/en.
    ///
    /// Persisted in PlayerPrefs as "Ran_Language". <see cref="Changed"/> fires on a
    /// switch so text that was loaded once can be re-read.
    /// </summary>
    public static class RanLanguage
    {
        public const string Thai = "th";
        public const string English = "en";

        private const string PrefKey = "Ran_Language";
        private static string current;

        public static string Current
        {
            get
            {
                // The stored value is read once. Anything other than "th" or "en" falls back to
                // Thai.
                if (current == null)
                {
                    current = PlayerPrefs.GetString(PrefKey, Thai);
                    if (current != Thai && current != English)
                    {
                        current = Thai;
                    }
                }
                return current;
            }
        }

        public static bool IsThai => Current == Thai;

        /// <summary>Fired on an actual switch, not on a no-op Set().</summary>
        public static event System.Action Changed;

        public static void Set(string lang)
        {
            // Unknown codes, including null, switch to Thai rather than being rejected.
            if (lang != Thai && lang != English)
            {
                lang = Thai;
            }
            if (lang == Current)
            {
                return;
            }
            current = lang;
            PlayerPrefs.SetString(PrefKey, lang);
            // Saving straight away keeps the choice even if the app quits without a clean
            // shutdown.
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Data/&lt;lang&gt;/&lt;stem&gt; for a non-Thai language, or null for Thai
        /// (the base tree already holds the right file).
        /// </summary>
        public static string OverlayPath(string stem)
        {
            // For example, the stem "x.txt" in English gives "Data/en/x.txt".
            return IsThai ? null : "Data/" + Current + "/" + stem;
        }
    }
}
