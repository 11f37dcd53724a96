/*
 * Maps a model id to a scale factor read from a text resource of key=value lines, matching ids
 * case-insensitively. Of builds the table lazily on its first call and returns 1 for an empty id
 * or any id the table lacks. Blank lines, lines starting with '#', lines with no key before '=',
 * and unparsable scales are skipped.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RanUnityClient.World
{

    /// <summary>Per-modelId model scale, exported offline by
    /// <c>Tools/export_chf_scales.py</c> as <c>modelId=scale</c> lines.
    /// <para>One table across all archives: the same modelId carries the same
    /// scale everywhere it appears.</para></summary>
    public static class RanModelScale
    {
        private const string ResourcePath = "World/model-scales";
        /// <summary>
        /// Null until the first EnsureLoaded. It is assigned before the asset is loaded, so a
        /// missing resource leaves an empty table and the load is never retried.
        /// </summary>
        private static Dictionary<string, float> table;

        /// <summary>1.0 where the model is not exported, so a missing export
        /// regresses nothing.</summary>
        public static float Of(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return 1f;
            EnsureLoaded();
            float v;
            return table.TryGetValue(modelId, out v) ? v : 1f;
        }

        private static void EnsureLoaded()
        {
            if (table != null) return;
            table = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
            TextAsset asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null)
            {
                Debug.LogWarning("[ModelScale] " + ResourcePath
                    + " not found - every model will be drawn at 1.0, which is"
                    + " what this client did before the .chf scale was imported."
                    + " Run Tools/export_chf_scales.py.");
                return;
            }
            foreach (string raw in asset.text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                // eq <= 0 drops lines with no '=' and lines such as "=2" that have no key.
                if (eq <= 0) continue;
                float v;
                // Scales at or below 0.001 are dropped, so "m=0" falls back to 1. A repeated key
                // keeps its last value.
                if (float.TryParse(line.Substring(eq + 1).Trim(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0.001f)
                    table[line.Substring(0, eq).Trim()] = v;
            }
            Debug.Log("[ModelScale] Loaded " + table.Count + " model scales.");
        }
    }
}
