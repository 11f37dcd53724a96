/*
 * Builds a ten-step MMR rank table from built-in thresholds and English names, then overlays
 * per-rank values from the Data/mmr_rank JSON resource. MmrRank, RankPoint, MmrRankName and
 * RankCount each call EnsureRanks first, so any of them can be the first call. Combo names come
 * from the game-word table, with generated fallbacks. Combo sound basenames are read once from
 * Data/pk_combo into 20 slots.
 */
using System;
using System.IO;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    // ══════════════════════════════════════════════════════════════════
    //  PK DATA (EP7) — MMR ranks and combo names/sounds.
    //
    //  Ranks default to built-in thresholds and names, overridden by Data/mmr_rank.
    //  Combo sounds come from Data/pk_combo (20 entries).
    // ══════════════════════════════════════════════════════════════════
    public static class Ep7PkData
    {
        /// <summary>
        /// rankPoint also serves as the loaded flag: it is null until EnsureRanks runs, and it is
        /// set before the JSON read, so a failed read still leaves the defaults in place.
        /// </summary>
        private static uint[] rankPoint;
        private static string[] rankTh, rankEn;
        [Serializable] private class RankEn { public string name; }
        [Serializable] private class RankRow { public int rank; public uint mmr; public string name; public RankEn en; }
        [Serializable] private class RankFile { public RankRow[] ranks; }
        private static void EnsureRanks()
        {
            if (rankPoint != null) return;
            rankPoint = new uint[] { 0, 300, 400, 600, 800, 1000, 2000, 3000, 4000, 5000 };
            rankEn = new[] { "Beginner", "Trainee", "Amatuer", "Hustler", "Veterean",
                             "SemiPro", "Professional", "Master", "Legend", "Immortal" };
            // Thai names start as a separate copy of the English ones, so a row without a Thai
            // name still shows text, and overriding one array leaves the other unchanged.
            rankTh = (string[])rankEn.Clone();
            try
            {
                var ts = Resources.Load<TextAsset>("Data/mmr_rank");
                var rf = ts != null ? JsonUtility.FromJson<RankFile>(ts.text) : null;
                if (rf?.ranks != null)
                    foreach (var r in rf.ranks)
                        if (r.rank >= 0 && r.rank < rankPoint.Length)
                        {
                            // The threshold is always overwritten; JsonUtility leaves a missing
                            // mmr field at 0, so such a row sets that rank's threshold to 0.
                            rankPoint[r.rank] = r.mmr;
                            if (!string.IsNullOrEmpty(r.name)) rankTh[r.rank] = r.name;
                            if (!string.IsNullOrEmpty(r.en?.name)) rankEn[r.rank] = r.en.name;
                        }
            }
            catch (Exception e) { Debug.LogWarning("[ep7] mmr_rank.json อ่านไม่ได้: " + e.Message); }
        }

        public static int RankCount { get { EnsureRanks(); return rankPoint.Length; } }

        /// <summary>
        /// Scans from the top rank down and returns the highest rank whose threshold mmr reaches;
        /// with the defaults, 850 fails 5000 through 1000, passes 800 and gives rank 4.
        /// </summary>
        public static int MmrRank(uint mmr)
        {
            EnsureRanks();
            for (int i = rankPoint.Length - 1; i >= 0; i--)
                if (mmr >= rankPoint[i]) return i;
            // Reached only when mmr is below rankPoint[0], which can happen only if the file
            // raised that threshold above 0.
            return 0;
        }

        public static uint RankPoint(int rank)
        {
            EnsureRanks();
            // An out-of-range rank yields 0, not an exception.
            return rank >= 0 && rank < rankPoint.Length ? rankPoint[rank] : 0;
        }

        public static string MmrRankName(int rank)
        {
            EnsureRanks();
            // An out-of-range rank shows "-".
            if (rank < 0 || rank >= rankPoint.Length) return "-";
            return RanLanguage.IsThai ? rankTh[rank] : rankEn[rank];
        }

        [Serializable] private class ComboRow { public int index; public string soundFile; public float time; }
        [Serializable] private class ComboFile { public bool enable; public ComboRow[] combos; }

        // Combo announcement text by index 0..19.
        public static string ComboName(int combo)
        {
            // Out-of-range values fold to 0 or 19, so callers may pass any int.
            combo = Mathf.Clamp(combo, 0, 19);
            string line = RanGameWord.GetOrNull("PK_COMBO_STATE", combo);
            if (line != null) return line;
            // Fallback when the word table has no entry: combo 0 gives "First Blood!", combo 4
            // gives "5 Kill!".
            return combo == 0 ? "First Blood!" : (combo + 1) + " Kill!";
        }

        /// <summary>
        /// Null until the first ComboSound call; slots with no valid row in the file stay null.
        /// </summary>
        private static string[] comboSound;   // basename of each combo sound file
        public static string ComboSound(int combo)
        {
            if (comboSound == null)
            {
                comboSound = new string[20];
                try
                {
                    var ts = Resources.Load<TextAsset>("Data/pk_combo");
                    var cf = ts != null ? JsonUtility.FromJson<ComboFile>(ts.text) : null;
                    if (cf?.combos != null)
                        foreach (var r in cf.combos)
                            if (r.index >= 0 && r.index < 20 && !string.IsNullOrEmpty(r.soundFile))
                                comboSound[r.index] = Path.GetFileNameWithoutExtension(r.soundFile);
                }
                catch (Exception e) { Debug.LogWarning("[ep7] pk_combo.json อ่านไม่ได้: " + e.Message); }
            }
            // The combo is clamped like ComboName; the result may be null when that slot had no
            // sound file.
            return comboSound[Mathf.Clamp(combo, 0, 19)];
        }
    }
}
