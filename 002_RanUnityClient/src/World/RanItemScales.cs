/*
 * Stores and reads per-character player preferences and scale tables for item values.
 * RanItemQuickSlots keeps up to three item choices per character in PlayerPrefs under keys built
 * from GameSession.ChaNum, and raises Changed after every write. RanItemScales loads a JSON table
 * file from Resources on first use and answers per-type lookups with fixed defaults when a key or
 * index is absent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanItemQuickSlots
    {
        public static event Action Changed;
        public const int SlotCount = 3;

        /// <summary>
        /// Keys include the character number, so each character has its own slots; values are
        /// stored as "mid:sid".
        /// </summary>
        static string Key(int slot) { return string.Format("Ran_ItemSlot_{0}_{1}", Network.GameSession.ChaNum, slot); }

        /// <summary>
        /// Returns (0, 0) for an out-of-range slot, when no character is selected (ChaNum 0 or
        /// less), for an empty entry, or for a value that is not exactly two integers separated by
        /// ':'.
        /// </summary>
        public static (int mid, int sid) Get(int slot)
        {
            if (slot < 0 || slot >= SlotCount || Network.GameSession.ChaNum <= 0) return (0, 0);
            string s = PlayerPrefs.GetString(Key(slot), string.Empty);
            if (string.IsNullOrEmpty(s)) return (0, 0);
            var p = s.Split(':');
            int mid, sid;
            return p.Length == 2 && int.TryParse(p[0], out mid) && int.TryParse(p[1], out sid) ? (mid, sid) : (0, 0);
        }

        public static void Set(int slot, int mid, int sid)
        {
            if (slot < 0 || slot >= SlotCount || Network.GameSession.ChaNum <= 0) return;
            // Removes the same item from the other slots first, so one item occupies at most one
            // slot; assigning an item already in slot 0 to slot 2 empties slot 0.
            for (int i = 0; i < SlotCount; i++)
            {
                if (i == slot) continue;
                var x = Get(i);
                if (x.mid == mid && x.sid == sid) PlayerPrefs.DeleteKey(Key(i));
            }
            PlayerPrefs.SetString(Key(slot), string.Format("{0}:{1}", mid, sid));
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Ignored under the same slot and character checks as Set; otherwise the slot is deleted,
        /// saved and Changed is raised.
        /// </summary>
        public static void Clear(int slot)
        {
            if (slot < 0 || slot >= SlotCount || Network.GameSession.ChaNum <= 0) return;
            PlayerPrefs.DeleteKey(Key(slot));
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }

    public static class RanItemScales
    {
        /// <summary>
        /// Filled once by EnsureLoaded and maps a table key to its per-type values.
        /// </summary>
        static readonly Dictionary<string, float[]> ByKey = new Dictionary<string, float[]>();
        static bool loaded;

        public static float ItemVar(int type) { return Get("ITEMVAR_SCALE", type); }
        /// <summary>
        /// True only when the ITEMVAR_SCALE entry for this type is exactly 100.
        /// </summary>
        public static bool ItemVarIsPercent(int type) { return ItemVar(type) == 100f; }
        public static float BlowVar1(int type) { return Get("BLOW_VAR1_SCALE", type); }
        public static float BlowVar2(int type) { return Get("BLOW_VAR2_SCALE", type); }
        public static float RandomOpt(int type) { return Get("ITEM_RANDOM_OPT_SCALE", type); }
        public static float SpecVar1(int type) { return Get("SPEC_ADDON_VAR1_SCALE", type); }
        public static float SpecVar2(int type) { return Get("SPEC_ADDON_VAR2_SCALE", type); }
        public static float ImpactAddon(int type) { return Get("IMPACT_ADDON_SCALE", type); }

        /// <summary>
        /// Unlike Get, this returns -1 when the table or index is missing, so callers can tell that
        /// no entry exists.
        /// </summary>
        public static float RandomOptInteger(int type)
        {
            EnsureLoaded();
            float[] v;
            if (!ByKey.TryGetValue("ITEM_RANDOM_OPT_INTEGER", out v) || type < 0 || type >= v.Length) return -1f;
            return v[type];
        }

        /// <summary>
        /// A missing table or an out-of-range index returns 1, so values pass through unscaled.
        /// </summary>
        static float Get(string key, int index)
        {
            EnsureLoaded();
            float[] v;
            if (!ByKey.TryGetValue(key, out v) || index < 0 || index >= v.Length) return 1f;
            return v[index];
        }

        static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading so a missing or bad asset is not retried on every lookup.
            loaded = true;
            var asset = Resources.Load<TextAsset>("Data/item_scales");
            if (asset == null)
            {
                Debug.LogWarning("[RanItemScales] Resources/Data/item_scales.json is missing - run Tools/import_item_defs.py. Rates will be shown unscaled, so a 30% bonus reads as 0.3.");
                return;
            }
            var f = JsonUtility.FromJson<ScaleFile>(asset.text);
            if (f == null || f.tables == null) return;
            foreach (var t in f.tables)
            {
                // Tables with empty keys or no values are skipped, and a later table with the same
                // key replaces an earlier one.
                if (!string.IsNullOrEmpty(t.key) && t.values != null) ByKey[t.key] = t.values;
            }
        }

        [Serializable]
        sealed class ScaleFile
        {
            public Table[] tables;
        }

        [Serializable]
        sealed class Table
        {
            public string key;
            public float[] values;
        }
    }
}
