/*
 * Float and Colour share one lazily built dictionary. The first call to either one loads the text
 * resource, and every later call only looks up effect + "." + key. For example, Float("aura",
 * "scale", 1) reads the line starting "aura.scale=".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using RanUnityClient.World.CharEffects;

namespace RanUnityClient.World
{
    /// <summary>
    /// Tunable effect values, read once from Resources/Effects/effect-params as
    /// "effect.key=value" lines. A missing or unreadable entry falls back to the
    /// caller's default.
    /// </summary>
    public static class RanEffectParams
    {
        private const string ResourcePath = "Effects/effect-params";

        private static Dictionary<string, string> table;

        private static void EnsureLoaded()
        {
            // A missing resource still leaves an empty table. The warning is therefore logged
            // once, and every lookup then returns its fallback.
            if (table != null) return;
            table = new Dictionary<string, string>();
            var asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null)
            {
                Debug.LogWarning($"[RAN Effect] No {ResourcePath} - run 'RAN Mobile > Build Effect Meshes'.");
                return;
            }
            foreach (string raw in asset.text.Split('\n'))
            {
                // Trimming after splitting on \n also drops a trailing \r. Lines without '=', or
                // that start with it, are skipped, and a later duplicate key overwrites an earlier
                // one.
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                table[raw.Substring(0, eq).Trim()] = raw.Substring(eq + 1).Trim();
            }
        }

        public static float Float(string effect, string key, float fallback)
        {
            EnsureLoaded();
            // Invariant culture makes a dot the decimal separator whatever the device locale.
            return table.TryGetValue(effect + "." + key, out string v)
                && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? value : fallback;
        }

        public static Color Colour(string effect, string key, Color fallback)
        {
            EnsureLoaded();
            if (!table.TryGetValue(effect + "." + key, out string v)) return fallback;
            // Expects exactly four comma-separated components, r,g,b,a, such as "1,0.5,0,1". Any
            // other count or an unparsable component gives the fallback.
            var f = v.Split(',');
            if (f.Length != 4) return fallback;
            var c = new float[4];
            for (int i = 0; i < 4; i++)
                if (!float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out c[i])) return fallback;
            return new Color(c[0], c[1], c[2], c[3]);
        }
    }
}
