/*
 * Stores per-character auto-potion settings in PlayerPrefs, under keys that include the character
 * number, for example "ran.warpot.42.hp". Sync loads from storage only when the session character
 * changes. Save writes every value back, and both raise Changed.
 */
using System;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanWarPotionSettings
    {
        public static bool Enabled;
        public static int HpPercent = 60;
        public static int MpPercent = 30;
        public static int SpPercent = 0;

        public static int HpItemMid, HpItemSid;
        public static int MpItemMid, MpItemSid;
        public static int SpItemMid, SpItemSid;

        private const string Root = "ran.warpot.";
        /// <summary>
        /// Starts at -1 so that the first Sync with a valid character always loads.
        /// </summary>
        private static int loadedFor = -1;

        public static event Action Changed;

        private static string Prefix(int cha)
        {
            return Root + cha + ".";
        }

        public static void Sync()
        {
            int cha = RanUnityClient.Network.GameSession.ChaNum;
            if (cha <= 0) return;
            // Returns early when the settings are already loaded for this character, so repeated
            // calls do not reread storage.
            if (cha == loadedFor) return;
            Load(cha);
        }

        private static void Load(int cha)
        {
            loadedFor = cha;
            string p = Prefix(cha);
            Enabled   = PlayerPrefs.GetInt(p + "on", 0) != 0;
            // Percentages are clamped to 0 to 95. Defaults are 60 for HP, 30 for MP and 0 for SP,
            // and 0 turns that bar off.
            HpPercent = Mathf.Clamp(PlayerPrefs.GetInt(p + "hp", 60), 0, 95);
            MpPercent = Mathf.Clamp(PlayerPrefs.GetInt(p + "mp", 30), 0, 95);
            SpPercent = Mathf.Clamp(PlayerPrefs.GetInt(p + "sp", 0), 0, 95);

            HpItemMid = PlayerPrefs.GetInt(p + "hpitem.m", 0);
            HpItemSid = PlayerPrefs.GetInt(p + "hpitem.s", 0);
            MpItemMid = PlayerPrefs.GetInt(p + "mpitem.m", 0);
            MpItemSid = PlayerPrefs.GetInt(p + "mpitem.s", 0);
            SpItemMid = PlayerPrefs.GetInt(p + "spitem.m", 0);
            SpItemSid = PlayerPrefs.GetInt(p + "spitem.s", 0);
            Changed?.Invoke();
        }

        public static void Save()
        {
            int cha = RanUnityClient.Network.GameSession.ChaNum;
            // With no character, nothing is written, but Changed still fires.
            if (cha <= 0) { Changed?.Invoke(); return; }
            // Marks these values as loaded for this character, so a later Sync keeps them instead
            // of reloading.
            loadedFor = cha;
            string p = Prefix(cha);
            PlayerPrefs.SetInt(p + "on", Enabled ? 1 : 0);
            PlayerPrefs.SetInt(p + "hp", HpPercent);
            PlayerPrefs.SetInt(p + "mp", MpPercent);
            PlayerPrefs.SetInt(p + "sp", SpPercent);
            PlayerPrefs.SetInt(p + "hpitem.m", HpItemMid);
            PlayerPrefs.SetInt(p + "hpitem.s", HpItemSid);
            PlayerPrefs.SetInt(p + "mpitem.m", MpItemMid);
            PlayerPrefs.SetInt(p + "mpitem.s", MpItemSid);
            PlayerPrefs.SetInt(p + "spitem.m", SpItemMid);
            PlayerPrefs.SetInt(p + "spitem.s", SpItemSid);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
