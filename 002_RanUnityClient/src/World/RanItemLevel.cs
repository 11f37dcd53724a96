/*
 * Supplies per-level item upgrade parameters: fixed adds per grade, grade caps, element resist
 * adds, and per-grade success, reset and terminate rates. The first Get call runs EnsureLoaded,
 * which reads the JSON once into an array indexed by level. Every later call reads that array. A
 * level the table lacks, or every level when there is no table, resolves to one shared Fallback
 * instance built by MakeFallback.
 */
using System;
using UnityEngine;

namespace RanUnityClient.World
{
    // The per-level damage/defence/resist add, i.e. what "+N dmg / +N res" is made of
    // on the gear itself, separate from the random item option (RanItemUpgrade).
    //
    // Loaded from Resources/Data/item_level.json when present; otherwise the built-in
    // fallback table below is used for every level.
    public static class RanItemLevel
    {
        /// <summary>
        /// Indexed by level once loaded. It stays null when the file is missing or has no levels
        /// array, and any slot no entry landed in stays null.
        /// </summary>
        static Info[] levels;
        /// <summary>
        /// Set before the file is read, so a missing or unreadable file is tried only once per run.
        /// </summary>
        static bool loaded;

        // GRADE_NORMAL / GRADE_HIGH / MAX_GRADE_LIMIT
        public const int GradeNormal = 4;
        /// <summary>
        /// These constants size the Info arrays: the high-grade arrays get GradeLimitMax -
        /// GradeHigh = 191 slots, and the per-grade arrays get GradeLimitMax = 200.
        /// </summary>
        public const int GradeHigh = 9;
        public const int GradeLimitMax = 200;

        public static Info Get(int level)
        {
            EnsureLoaded();
            if (levels == null || levels.Length == 0) return Fallback;
            // A level outside the table is read as level 0, not rejected; if slot 0 is also null,
            // the result is Fallback.
            if (level < 0 || level >= levels.Length) level = 0;
            return levels[level] ?? Fallback;
        }

        // The built-in table used when no data file overrides a level.
        static Info MakeFallback()
        {
            var info = new Info();
            // The source arrays are shorter than the Info arrays, so only their leading slots are
            // set: grades 0–16 for the per-grade rates and high grades 0–7 for the rest. Every
            // later slot stays 0.
            int[] useCounts = { 1, 2, 3, 4, 5, 6, 7, 8 };
            float[] damageRates = { 1.2f, 1.4f, 1.6f, 1.8f, 2f, 2.4f, 0f, 0f };
            float[] defenceRates = { 1.2f, 1.4f, 1.6f, 1.8f, 2f, 2.4f, 0f, 0f };
            float[] successRates = { 100f, 100f, 100f, 100f, 60f, 60f, 60f, 50f, 50f, 40f, 30f, 20f, 8f, 4f, 2f, 0f, 0f };
            float[] resetRates = { 0f, 0f, 0f, 0f, 10f, 10f, 10f, 10f, 15f, 15f, 10f, 10f, 10f, 5f, 3f, 0f, 0f };
            float[] terminateRates = { 0f, 0f, 0f, 0f, 5f, 5f, 10f, 10f, 15f, 20f, 20f, 15f, 10f, 5f, 3f, 0f, 0f };
            Array.Copy(useCounts, info.UseItemCountByHighGrade, useCounts.Length);
            Array.Copy(damageRates, info.DamageRateByHighGrade, damageRates.Length);
            Array.Copy(defenceRates, info.DefenceRateByHighGrade, defenceRates.Length);
            Array.Copy(successRates, info.SuccessRateByGrade, successRates.Length);
            Array.Copy(resetRates, info.ResetRateByGrade, resetRates.Length);
            Array.Copy(terminateRates, info.TerminateRateByGrade, terminateRates.Length);
            return info;
        }

        /// <summary>
        /// Built once when the class is initialised, from constants only.
        /// </summary>
        static readonly Info Fallback = MakeFallback();

        static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            TextAsset asset = Resources.Load<TextAsset>("Data/item_level");
            if (asset == null)
            {
                Debug.Log("[RanItemLevel] no Data/item_level.json (EP9 ItemLevel.lua system, not in EP1) - built-in defaults.");
                return;
            }
            LevelFile file = JsonUtility.FromJson<LevelFile>(asset.text);
            if (file?.levels == null) return;
            levels = new Info[file.levels.Length];
            for (int i = 0; i < file.levels.Length; i++)
            {
                LevelJson l = file.levels[i];
                // Scalars are copied as read, so a key absent from an entry comes through
                // JsonUtility as 0 or false instead of the Info default (MaxGrade 0, not 15).
                var d = new Info
                {
                    Level = l.level,
                    MaxGrade = l.wMaxGrade,
                    DamageByGrade = l.wDamageByGrade,
                    DefenceByGrade = l.wDefenceByGrade,
                    DamageRateByGrade = l.fDamageRateByGrade,
                    DefenceRateByGrade = l.fDefenceRateByGrade,
                    MaxResist = l.wMaxResist,
                    FireResistByGrade = l.wFireResistByGrade,
                    IceResistByGrade = l.wIceResistByGrade,
                    ElectricResistByGrade = l.wElectricResistByGrade,
                    PoisonResistByGrade = l.wPoisonResistByGrade,
                    SpiritResistByGrade = l.wSpiritResistByGrade,
                    TerminateItem = l.bTerminateItem,
                };
                // The targets are the zero-filled arrays of a new Info, not the fallback values,
                // so a missing array stays all zeros.
                Copy(l.wArrUseItemCountByHighGrade, d.UseItemCountByHighGrade);
                Copy(l.fArrDamageRateByHighGrade, d.DamageRateByHighGrade);
                Copy(l.fArrDefenceRateByHighGrade, d.DefenceRateByHighGrade);
                Copy(l.fArrSuccessRateByGrade, d.SuccessRateByGrade);
                Copy(l.fArrResetRateByGrade, d.ResetRateByGrade);
                Copy(l.fArrTerminateRateByGrade, d.TerminateRateByGrade);
                // An entry's own level chooses its slot when it fits; otherwise its position does.
                // With three entries at levels 0, 5 and 2, the level-5 entry is out of range and
                // lands in slot 1. A later entry for the same slot overwrites an earlier one.
                int k = l.level >= 0 && l.level < levels.Length ? l.level : i;
                levels[k] = d;
            }
        }

        static void Copy<T>(T[] from, T[] to)
        {
            // Copies up to the shorter length: a short source leaves the tail of the target
            // unchanged, and a long one is cut off.
            if (from == null) return;
            Array.Copy(from, to, Mathf.Min(from.Length, to.Length));
        }

        public sealed class Info
        {
            public int Level;
            public int MaxGrade = 15;
            public int DamageByGrade = 1;
            public int DefenceByGrade = 1;
            public float DamageRateByGrade = 5f;
            public float DefenceRateByGrade = 7f;
            public int MaxResist = 9;
            public int FireResistByGrade = 1;
            public int IceResistByGrade = 1;
            public int ElectricResistByGrade = 1;
            public int PoisonResistByGrade = 1;
            public int SpiritResistByGrade = 1;
            public int[] UseItemCountByHighGrade = new int[GradeLimitMax - GradeHigh];
            public float[] DamageRateByHighGrade = new float[GradeLimitMax - GradeHigh];
            public float[] DefenceRateByHighGrade = new float[GradeLimitMax - GradeHigh];
            public float[] SuccessRateByGrade = new float[GradeLimitMax];
            public float[] ResetRateByGrade = new float[GradeLimitMax];
            public float[] TerminateRateByGrade = new float[GradeLimitMax];
            public bool TerminateItem = true;

            /// <summary>
            /// Grind types 3 to 7 name the five element resists; any other type gives 0.
            /// </summary>
            public int ResistByGrade(int grindType)
            {
                switch (grindType)
                {
                    case 3: return FireResistByGrade;
                    case 4: return IceResistByGrade;
                    case 5: return ElectricResistByGrade;
                    case 6: return PoisonResistByGrade;
                    case 7: return SpiritResistByGrade;
                    default: return 0;
                }
            }
        }

        [Serializable] sealed class LevelFile { public LevelJson[] levels; }
        /// <summary>
        /// Field names must match the JSON keys because JsonUtility binds by name; a renamed field
        /// reads as its default.
        /// </summary>
        [Serializable] sealed class LevelJson
        {
            public int level;
            public int wMaxGrade, wDamageByGrade, wDefenceByGrade;
            public float fDamageRateByGrade, fDefenceRateByGrade;
            public int wMaxResist, wFireResistByGrade, wIceResistByGrade, wElectricResistByGrade, wPoisonResistByGrade, wSpiritResistByGrade;
            public int[] wArrUseItemCountByHighGrade;
            public float[] fArrDamageRateByHighGrade, fArrDefenceRateByHighGrade;
            public float[] fArrSuccessRateByGrade, fArrResetRateByGrade, fArrTerminateRateByGrade;
            public bool bTerminateItem;
        }
    }
}
