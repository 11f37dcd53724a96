/*
 * Derives a character's combat numbers from its class, level and six base stats. A static
 * dictionary keyed by class id is filled with per-class coefficient sets when the type is first
 * used, and RegisterConfig can add or replace entries later. Calculate gets the coefficients
 * through GetConfig, then builds each pool and rating as a base value plus floored linear terms.
 * Each product is floored on its own before adding, so fractions never carry over between terms.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RanUnityClient.World.Character
{
    /// <summary>
    /// Coefficient set for one class; any field an entry leaves out keeps its initializer value, so
    /// no registered class sets MpPerLevel or SpPerLevel, and all of them use 1.5 and 1.0.
    /// </summary>
    [System.Serializable]
    public class RanClassStats
    {
        public int ClassId;
        public string ClassName;

        public int BasePow;
        public int BaseDex;
        public int BaseSpi;
        public int BaseInt;
        public int BaseStr;
        public int BaseSta;

        public int BaseHp;
        public int BaseMp;
        public int BaseSp;

        public float HpPerSta = 2.8f;
        public float HpPerLevel = 2.0f;
        public float MpPerSpi = 2.5f;
        public float MpPerLevel = 1.5f;
        public float SpPerSta = 1.5f;
        public float SpPerLevel = 1.0f;

        public float MeleeDamagePerPow = 0.8f;
        public float MeleeDamagePerDex = 0.4f;
        public float MagicDamagePerInt = 1.2f;
        public float MagicDamagePerSpi = 0.5f;

        public float DefensePerDex = 0.6f;
        public float HitPerDex = 0.5f;
        public float AvoidPerDex = 0.6f;

        public int StatPointsPerLevel = 3;
    }

    public static class RanStatCalculator
    {
        /// <summary>
        /// Filled by the static constructor before any member of the class runs.
        /// </summary>
        private static Dictionary<int, RanClassStats> ClassConfigs = new Dictionary<int, RanClassStats>();

        static RanStatCalculator()
        {
            // Paired ids such as 0 and 6, or 1 and 7, carry identical numbers and differ only in
            // name.
            RegisterConfig(new RanClassStats
            {
                ClassId = 0,
                ClassName = "Brawler(M)",
                BasePow = 15, BaseDex = 15, BaseSpi = 5, BaseInt = 5, BaseStr = 5, BaseSta = 10,
                BaseHp = 50, BaseMp = 20, BaseSp = 30,
                HpPerSta = 3.0f, HpPerLevel = 2.5f, MpPerSpi = 1.0f, SpPerSta = 2.0f,
                MeleeDamagePerPow = 1.2f, MeleeDamagePerDex = 0.5f,
                DefensePerDex = 0.5f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 1,
                ClassName = "Swordsman(M)",
                BasePow = 15, BaseDex = 10, BaseSpi = 5, BaseInt = 5, BaseStr = 10, BaseSta = 10,
                BaseHp = 55, BaseMp = 15, BaseSp = 25,
                HpPerSta = 2.8f, HpPerLevel = 2.2f, MpPerSpi = 1.2f, SpPerSta = 1.8f,
                MeleeDamagePerPow = 1.1f, MeleeDamagePerDex = 0.8f,
                DefensePerDex = 0.8f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 2,
                ClassName = "Archer(W)",
                BasePow = 10, BaseDex = 15, BaseSpi = 10, BaseInt = 5, BaseStr = 5, BaseSta = 10,
                BaseHp = 45, BaseMp = 30, BaseSp = 40,
                HpPerSta = 2.0f, HpPerLevel = 1.8f, MpPerSpi = 1.8f, SpPerSta = 2.5f,
                MeleeDamagePerPow = 0.8f, MeleeDamagePerDex = 1.2f,
                DefensePerDex = 0.6f, AvoidPerDex = 0.8f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 3,
                ClassName = "Shaman(W)",
                BasePow = 5, BaseDex = 10, BaseSpi = 15, BaseInt = 15, BaseStr = 5, BaseSta = 5,
                BaseHp = 40, BaseMp = 50, BaseSp = 20,
                HpPerSta = 1.8f, HpPerLevel = 1.5f, MpPerSpi = 2.8f, SpPerSta = 1.5f,
                MagicDamagePerInt = 1.3f, MagicDamagePerSpi = 0.8f,
                DefensePerDex = 0.4f
            });

            // Sets all six base stats to 15 and is the only entry that sets StatPointsPerLevel, to
            // 4.
            RegisterConfig(new RanClassStats
            {
                ClassId = 4,
                ClassName = "Extreme",
                BasePow = 15, BaseDex = 15, BaseSpi = 15, BaseInt = 15, BaseStr = 15, BaseSta = 15,
                BaseHp = 60, BaseMp = 60, BaseSp = 60,
                StatPointsPerLevel = 4,
                HpPerSta = 2.5f, HpPerLevel = 2.0f, MpPerSpi = 2.0f, SpPerSta = 2.0f,
                MeleeDamagePerPow = 1.0f, MagicDamagePerInt = 1.0f,
                DefensePerDex = 0.6f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 6,
                ClassName = "Brawler(W)",
                BasePow = 15, BaseDex = 15, BaseSpi = 5, BaseInt = 5, BaseStr = 5, BaseSta = 10,
                BaseHp = 50, BaseMp = 20, BaseSp = 30,
                HpPerSta = 3.0f, HpPerLevel = 2.5f, MpPerSpi = 1.0f, SpPerSta = 2.0f,
                MeleeDamagePerPow = 1.2f, MeleeDamagePerDex = 0.5f,
                DefensePerDex = 0.5f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 7,
                ClassName = "Swordsman(W)",
                BasePow = 15, BaseDex = 10, BaseSpi = 5, BaseInt = 5, BaseStr = 10, BaseSta = 10,
                BaseHp = 55, BaseMp = 15, BaseSp = 25,
                HpPerSta = 2.8f, HpPerLevel = 2.2f, MpPerSpi = 1.2f, SpPerSta = 1.8f,
                MeleeDamagePerPow = 1.1f, MeleeDamagePerDex = 0.8f,
                DefensePerDex = 0.8f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 8,
                ClassName = "Archer(M)",
                BasePow = 10, BaseDex = 15, BaseSpi = 10, BaseInt = 5, BaseStr = 5, BaseSta = 10,
                BaseHp = 45, BaseMp = 30, BaseSp = 40,
                HpPerSta = 2.0f, HpPerLevel = 1.8f, MpPerSpi = 1.8f, SpPerSta = 2.5f,
                MeleeDamagePerPow = 0.8f, MeleeDamagePerDex = 1.2f,
                DefensePerDex = 0.6f, AvoidPerDex = 0.8f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 9,
                ClassName = "Shaman(M)",
                BasePow = 5, BaseDex = 10, BaseSpi = 15, BaseInt = 15, BaseStr = 5, BaseSta = 5,
                BaseHp = 40, BaseMp = 50, BaseSp = 20,
                HpPerSta = 1.8f, HpPerLevel = 1.5f, MpPerSpi = 2.8f, SpPerSta = 1.5f,
                MagicDamagePerInt = 1.3f, MagicDamagePerSpi = 0.8f,
                DefensePerDex = 0.4f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 10,
                ClassName = "Scientist",
                BasePow = 10, BaseDex = 10, BaseSpi = 10, BaseInt = 15, BaseStr = 5, BaseSta = 5,
                BaseHp = 45, BaseMp = 45, BaseSp = 30,
                HpPerSta = 2.2f, HpPerLevel = 1.8f, MpPerSpi = 2.5f, SpPerSta = 1.5f,
                MagicDamagePerInt = 1.2f,
                DefensePerDex = 0.5f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 12,
                ClassName = "Assassin",
                BasePow = 10, BaseDex = 15, BaseSpi = 5, BaseInt = 5, BaseStr = 15, BaseSta = 5,
                BaseHp = 45, BaseMp = 25, BaseSp = 35,
                HpPerSta = 2.3f, HpPerLevel = 2.0f, MpPerSpi = 1.2f, SpPerSta = 2.8f,
                MeleeDamagePerPow = 0.9f, MeleeDamagePerDex = 1.3f,
                DefensePerDex = 0.7f, HitPerDex = 0.8f, AvoidPerDex = 0.9f
            });

            RegisterConfig(new RanClassStats
            {
                ClassId = 14,
                ClassName = "Magician",
                BasePow = 5, BaseDex = 5, BaseSpi = 15, BaseInt = 20, BaseStr = 5, BaseSta = 5,
                BaseHp = 35, BaseMp = 60, BaseSp = 15,
                HpPerSta = 1.6f, HpPerLevel = 1.4f, MpPerSpi = 3.0f, SpPerSta = 1.2f,
                MagicDamagePerInt = 1.5f, MagicDamagePerSpi = 1.0f,
                DefensePerDex = 0.3f
            });
        }

        public static void RegisterConfig(RanClassStats config)
        {
            // Indexer assignment rather than Add, so registering a duplicate ClassId replaces the
            // earlier entry instead of throwing.
            ClassConfigs[config.ClassId] = config;
        }

        public static RanClassStats GetConfig(int classId)
        {
            if (ClassConfigs.TryGetValue(classId, out RanClassStats config))
                return config;

            // Unknown ids fall back to whichever entry the dictionary enumerates first rather than
            // failing; First would throw only if the dictionary were empty.
            return ClassConfigs.Values.First();
        }

        public static DerivedStats Calculate(int classId, int level, int pow, int dex, int spi, int @int, int str, int sta)
        {
            // An unknown classId still yields stats, through GetConfig's fallback.
            RanClassStats config = GetConfig(classId);
            DerivedStats stats = new DerivedStats();

            // Per-level growth counts from level 1, so level 1 gets none. For class 0 at level 10
            // with sta 10: 50 + floor(10 × 3.0) + floor(9 × 2.5) = 50 + 30 + 22 = 102.
            stats.MaxHp = config.BaseHp + Mathf.FloorToInt(sta * config.HpPerSta) + Mathf.FloorToInt((level - 1) * config.HpPerLevel);
            // Same class with spi 5: 20 + floor(5 × 1.0) + floor(9 × 1.5) = 20 + 5 + 13 = 38,
            // using the default MpPerLevel.
            stats.MaxMp = config.BaseMp + Mathf.FloorToInt(spi * config.MpPerSpi) + Mathf.FloorToInt((level - 1) * config.MpPerLevel);
            // SP scales with stamina like HP: 30 + floor(10 × 2.0) + floor(9 × 1.0) = 59.
            stats.MaxSp = config.BaseSp + Mathf.FloorToInt(sta * config.SpPerSta) + Mathf.FloorToInt((level - 1) * config.SpPerLevel);

            int meleeDamage = Mathf.FloorToInt(pow * config.MeleeDamagePerPow) + Mathf.FloorToInt(dex * config.MeleeDamagePerDex);
            int magicDamage = Mathf.FloorToInt(@int * config.MagicDamagePerInt) + Mathf.FloorToInt(spi * config.MagicDamagePerSpi);
            // Damage follows the stronger of the two paths. With pow 15, dex 15, int 5 and spi 5
            // on class 0, melee is 18 + 7 = 25 and magic is 6 + 2 = 8, so 25 is used.
            int baseDamage = Mathf.Max(meleeDamage, magicDamage);
            
            stats.MinDamage = baseDamage;
            // Max damage is 20% above min, then floored, so 25 gives 30.
            stats.MaxDamage = Mathf.FloorToInt(baseDamage * 1.2f);

            // Defense, hit and avoid all scale from dexterity alone; dex 15 on class 0 gives
            // defense floor(7.5) = 7, hit 7 from the default 0.5, and avoid 9 from the default
            // 0.6.
            stats.Defense = Mathf.FloorToInt(dex * config.DefensePerDex);
            stats.HitRate = Mathf.FloorToInt(dex * config.HitPerDex);
            stats.AvoidRate = Mathf.FloorToInt(dex * config.AvoidPerDex);

            // The mastery coefficients are the same for every class; only the stat and the level
            // bonus floor(level × 0.2) vary, so pow 15 at level 10 gives 9 + 2 = 11.
            stats.MeleeMastery = Mathf.FloorToInt(pow * 0.62f) + Mathf.FloorToInt(level * 0.2f);
            stats.MissileMastery = Mathf.FloorToInt(dex * 0.46f) + Mathf.FloorToInt(level * 0.2f);
            stats.EnergyMastery = Mathf.FloorToInt(@int * 0.36f) + Mathf.FloorToInt(level * 0.2f);

            // Resistances are set to zero here regardless of class or stats.
            stats.ResistFire = 0;
            stats.ResistCold = 0;
            stats.ResistElectric = 0;
            stats.ResistPoison = 0;
            stats.ResistSpirit = 0;

            return stats;
        }
    }
}
