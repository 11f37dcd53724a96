/*
 * Returns a display-only exp multiplier for a monster, found by index in a table loaded once from
 * the Resources JSON asset Data/exp_rate. The index is the level difference offset by rangeBase.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    // สีชื่อฝั่งมอน = ค่าคูณ EXP ที่"ฉันจะได้"กับมอนนั้น
    // (อ่านจากตาราง exp_rate ที่ build ไว้แล้ว ไม่คำนวณสูตรใหม่) - ใช้แสดงผลอย่างเดียว (ไม่ได้คุมอะไร)
    public static class RanExpRate
    {
        /// <summary>
        /// Set before the load attempt, so a missing or unreadable asset is never retried and Rate
        /// keeps returning 1.
        /// </summary>
        private static bool loaded;
        // index = (เลเวลมอน - เลเวลฉัน) + rangeBase
        private static float[] table;
        private static int rangeBase = 30;

        /// <summary>
        /// JsonUtility needs this Serializable class with public fields named like the JSON keys.
        /// </summary>
        [System.Serializable]
        private sealed class Payload
        {
            public int rangeBase;
            public float[] table;
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            // Resources/ ต้องอยู่ใต้ Assets/ -> Resources/Data/ (ไม่งั้น Load คืน null เงียบ ๆ).
            var ta = Resources.Load<TextAsset>("Data/exp_rate");
            if (ta == null) { Debug.LogWarning("[ExpRate] ไม่พบ Resources/Data/exp_rate - สีชื่อมอนจะเป็นแดงทั้งหมด"); return; }
            try
            {
                var pl = JsonUtility.FromJson<Payload>(ta.text);
                // rangeBase is replaced only when a non-empty table is present, so the two always
                // come from the same source.
                if (pl != null && pl.table != null && pl.table.Length > 0) { table = pl.table; rangeBase = pl.rangeBase; }
            }
            catch (System.Exception e) { Debug.LogWarning("[ExpRate] อ่าน exp_rate ไม่ได้: " + e.Message); }
        }

        public static bool Ready { get { EnsureLoaded(); return table != null; } }

        // ค่าคูณ EXP ที่ฉัน(myLevel)จะได้กับมอน(mobLevel) - 1.0 = ปกติ, เกิน 1 = ได้มากขึ้น, ต่ำกว่า 1 = ได้น้อยลง
        public static float Rate(int myLevel, int mobLevel)
        {
            EnsureLoaded();
            if (table == null || table.Length == 0) return 1f;
            int idx = (mobLevel - myLevel) + rangeBase;
            // With rangeBase 30 and 61 entries, mob 50 against my 10 gives 70, which is clamped to
            // index 60.
            if (idx >= table.Length) idx = table.Length - 1; else if (idx < 0) idx = 0;
            return table[idx];
        }
    }
}
