using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    // Colour of each line of an item tooltip.
    //
    // Red does not mean "this item is bad". It means "you do not meet its
    // requirement" - the whole line is painted with `dwReqWrong` when the
    // requirement check fails. Making red mean unusable would tell the player the
    // opposite of the truth.
    public static class RanItemColors
    {
        /// <summary>
        /// Valid ranks are 0 to 4, stored under the keys dwItemRank0 to dwItemRank4.
        /// </summary>
        public const int RankCount = 5;

        static readonly Dictionary<string, Color> ByKey = new Dictionary<string, Color>();
        static bool loaded;
        static string[] schoolNames = Array.Empty<string>();

        // ---- Named entries ---------------------------------------------------
        public static Color Default { get { return Get("dwDefault"); } }
        public static Color ReqWrong { get { return Get("dwReqWrong"); } }
        public static Color EquipCostum { get { return Get("dwEquipCostum"); } }
        public static Color Trade { get { return Get("dwTrade"); } }
        public static Color LimitTime { get { return Get("dwLimitTime"); } }
        public static Color Inchant1 { get { return Get("dwInchant1"); } }
        public static Color Inchant2 { get { return Get("dwInchant2"); } }
        public static Color Money { get { return Get("dwMoney"); } }
        public static Color AddAbility { get { return Get("dwAddAbility"); } }
        public static Color ElementalAbility { get { return Get("dwElementalAbility"); } }
        public static Color RandomAbility { get { return Get("dwRandomAbility"); } }
        public static Color SetItem { get { return Get("dwSetItem"); } }

        public static Color Rank(int level)
        {
            EnsureLoaded();
            // A rank out of range is shown in the rank-0 colour rather than failing.
            if (level < 0 || level >= RankCount) level = 0;
            return Get("dwItemRank" + level);
        }

        public static string SchoolName(int index)
        {
            EnsureLoaded();
            return index >= 0 && index < schoolNames.Length ? schoolNames[index] : string.Empty;
        }

        static Color Get(string key)
        {
            EnsureLoaded();
            // A key absent from the file is drawn white, the same as a missing file.
            return ByKey.TryGetValue(key, out Color c) ? c : Color.white;
        }

        static void EnsureLoaded()
        {
            if (loaded) return;
            // The flag is set before loading, so a missing or unreadable file is never retried.
            // The colours stay white for the session.
            loaded = true;
            TextAsset asset = Resources.Load<TextAsset>("Data/item_colors");
            if (asset == null)
            {
                // Every colour would fall back to white and a failed requirement would
                // no longer stand out.
                Debug.LogWarning("[RanItemColors] Resources/Data/item_colors.json is missing - run Tools/import_item_colors.py. Item text will be all white, so a requirement the character fails will not stand out.");
                return;
            }
            var file = JsonUtility.FromJson<ColorFile>(asset.text);
            // With no colours in the file the school names are not read either, and SchoolName
            // returns an empty string.
            if (file?.colors == null) return;
            foreach (Entry e in file.colors)
            {
                if (!string.IsNullOrEmpty(e.key) && e.rgb != null && e.rgb.Length >= 3)
                {
                    // Channels are 0 to 255 and are scaled to 0 to 1, with alpha always 1. For
                    // example 255,128,0 becomes (1, 0.502, 0). Entries past the third are ignored.
                    ByKey[e.key] = new Color(e.rgb[0] / 255f, e.rgb[1] / 255f, e.rgb[2] / 255f);
                }
            }
            schoolNames = file.schoolNames ?? Array.Empty<string>();
        }

        [Serializable] sealed class ColorFile { public Entry[] colors; public string[] schoolNames; }
        [Serializable] sealed class Entry { public string key; public int[] rgb; }
    }
}
