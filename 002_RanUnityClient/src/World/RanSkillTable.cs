/*
 * Loads the skill catalogue from a JSON text asset the first time any loading member is used. Each
 * record becomes a Skill with level rows, learn rules, effect groups, per-spec arrays and an icon
 * path, stored in one dictionary under a packed main/sub key. After parsing, localised names and
 * descriptions are laid over the records. A language change clears the table so the next access
 * parses again. Skill answers derived questions from its own fields: its kind, its ranges with
 * session bonuses added, and clamped per-level lookups. It also loads its icon sprite lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The skill catalogue, read from <c>Resources/Data/skills.json</c> - the whole <c>sskill</c>
    /// sheet.
    ///
    /// Indexed by <c>mainId/subId</c>.
    /// </summary>
    public static class RanSkillTable
    {
        /// <summary>Indices into the file's effect-time, position and element enums. The defaults
        /// stand when the file carries none.</summary>
        public static int TimeTargOvr { get { EnsureLoaded(); return timeTargOvr; } }
        /// <summary>
        /// Each getter runs EnsureLoaded first, so the value is the file's only once a file whose
        /// enums block has a positive elementSlots has been parsed. Parse never writes TimeEffect,
        /// so it stays at 5.
        /// </summary>
        public static int TimeImpact  { get { EnsureLoaded(); return timeImpact; } }
        public static int TimeFirst   { get { EnsureLoaded(); return timeFirst; } }
        public static int TimePassive { get { EnsureLoaded(); return timePassive; } }
        public static int TimeEffect  { get { EnsureLoaded(); return timeEffect; } }

        /// <summary>
        /// Parse copies these three straight from the enums block, even when the file gives 0 for
        /// one of them.
        /// </summary>
        public static int PosStrike   { get { EnsureLoaded(); return posStrike; } }
        public static int ElementArm  { get { EnsureLoaded(); return elementArm; } }
        public static int ElementSlots { get { EnsureLoaded(); return elementSlots; } }

        /// <summary>
        /// These are the values of Skill.ActionType. In Classify, ActionDebuff always gives Debuff,
        /// while ActionBuff and ActionLimit both lead to Buff once a skill is found lasting.
        /// </summary>
        public const int ActionNormal = 0, ActionBuff = 1, ActionDebuff = 2, ActionLimit = 3;
        public const int BasicCure = 7;
        /// <summary>
        /// This is the spec type IsResurrect looks for through HasSpecType.
        /// </summary>
        public const int SpecRebirth = 3;
        /// <summary>
        /// These are the values of Skill.ImpactSide. TarRange and ApplyRangeOf add their all-skills
        /// bonus only for SideEnemy.
        /// </summary>
        public const int SideParty = 0, SideEnemy = 1, SideAnybody = 2;
        /// <summary>
        /// These are the values of Skill.ImpactTarget. IsHeal, IsResurrect and Classify treat
        /// TarSelf like a party-side skill.
        /// </summary>
        public const int TarSelf = 0, TarSpec = 1, TarSelfToSpec = 2, TarZone = 3, TarLand = 4;
        /// <summary>The largest retail learn cost the scaling maps onto <see cref="LearnMoneyCap"/>.</summary>
        public const int LearnMoneyRetailMax = 38146839;
        /// <summary>The highest learn cost this client charges.</summary>
        public const int LearnMoneyCap = 1000000;

        /// <summary>Scales a retail learn cost onto this client's money range: rounded to tens, at
        /// least 10 and at most <see cref="LearnMoneyCap"/>. Returns 0 when the sheet gives no cost.</summary>
        public static int ScaledLearnMoney(int retail)
        {
            // A non-positive sheet cost returns 0 rather than the minimum of 10, so "no cost"
            // stays distinct from the cheapest cost.
            if (retail <= 0) return 0;
            // The cast to double keeps retail times the cap from overflowing int. For example,
            // 100000 gives 2621.49, which becomes 262.149 after dividing by 10, rounds to 262 and
            // ends as 2620. The retail maximum itself gives exactly 1000000. Math.Round rounds
            // midpoints to even by default.
            long won = (long)Math.Round(retail * (double)LearnMoneyCap / LearnMoneyRetailMax / 10) * 10;
            // Small costs are raised to 10, for example 100 gives 0.262, which rounds to 0 and is
            // raised to 10. Costs above LearnMoneyRetailMax come out above the cap and are clipped
            // to 1000000.
            return (int)Math.Min(Math.Max(won, 10), LearnMoneyCap);
        }

        /// <summary>
        /// Keyed by Key(mainId, subId). Parse writes through the indexer, so a later record with
        /// the same ids replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<int, Skill> ById = new Dictionary<int, Skill>();
        /// <summary>
        /// This is set before the load is attempted. A missing or unparsable asset is therefore not
        /// retried until a language change resets it.
        /// </summary>
        private static bool loaded;

        /// <summary>
        /// These defaults hold when the file has no enums block or its elementSlots is not
        /// positive. The three time indices also keep them when their name is absent from
        /// effectTime.
        /// </summary>
        private static int timeTargOvr = 2, timeImpact = 1, timeFirst = 0;

        private static int timePassive = 3, timeEffect = 5;
        private static int posStrike = 1;
        private static int elementArm = 9, elementSlots = 9;

        /// <summary>The basic types that leave a lasting effect on their target.</summary>
        public static readonly int[] HoldBasicTypes = { 3, 4, 5, 6, 8, 9, 10, 11, 12, 13, 14, 15, 30, 31 };

        /// <summary>The spec types that on their own leave no lasting effect.</summary>
        public static readonly int[] NonHoldSpecs =
        {
            1, 3, 4, 5, 6, 7, 8, 9, 11, 15, 20, 25, 28, 29, 42,
            43, 95, 96, 97, 98, 111,
        };

        /// <summary>
        /// Count does not call EnsureLoaded, so it reports 0 until some other member has loaded the
        /// table.
        /// </summary>
        public static int Count => ById.Count;
        /// <summary>
        /// This returns the dictionary's own values collection, not a copy taken at call time.
        /// </summary>
        public static IEnumerable<Skill> All { get { EnsureLoaded(); return ById.Values; } }

        /// <summary>
        /// Returns null for ids with no record, or when the asset failed to load.
        /// </summary>
        public static Skill Get(int mainId, int subId)
        {
            EnsureLoaded();
            return ById.TryGetValue(Key(mainId, subId), out Skill s) ? s : null;
        }

        /// <summary>
        /// The main id goes into the high bits and the low 16 bits of the sub id into the low bits.
        /// For example, 7/12 gives 458764. Sub ids above 0xFFFF wrap onto lower ones and share
        /// their key.
        /// </summary>
        private static int Key(int mainId, int subId) => (mainId << 16) | (subId & 0xFFFF);

        /// <summary>
        /// This lets a caller take the parse at a moment of its choosing rather than on the first
        /// lookup.
        /// </summary>
        public static void Preload() => EnsureLoaded();

        private static void EnsureLoaded()
        {
            // Because loaded turns true before any work, the Get calls further down re-enter this
            // method and return at once instead of recursing.
            if (loaded) return;
            loaded = true;

            // Resources paths omit the extension, so this finds Resources/Data/skills.json as a
            // TextAsset.
            var asset = Resources.Load<TextAsset>("Data/skills");
            if (asset == null)
            {
                Debug.LogWarning("[RanSkillTable] Resources/Data/skills.json is missing - run Tools/import_all.py.");
                return;
            }

            Parse(asset.text);

            // The lite build drops the source text once it is parsed.
            if (RanPage.IsLite) Resources.UnloadAsset(asset);

            // The overlay runs after Parse because it walks the parsed records. It needs only
            // ById, so unloading the asset first does not matter.
            ApplyLocaleOverlay();

            // This corrects two records, 7/12 and 7/13, after parsing. When their AnimType is 16
            // it forces AnimSubType to 30, and missing records are skipped.
            foreach (int slot in new[] { 12, 13 })
            {
                Skill magic = Get(7, slot);
                if (magic != null && magic.AnimType == 16) magic.AnimSubType = 30;
            }

            Debug.Log($"[RanSkillTable] {ById.Count} skills loaded.");
        }

        /// <summary>Applies the active language's skill names and descriptions. A replaced
        /// description that carried % parameters survives in <c>BaseDescription</c>.</summary>
        private static bool localeHooked;

        private static void ApplyLocaleOverlay()
        {
            // The handler is added only once per process, although the overlay runs again on every
            // reload.
            if (!localeHooked)
            {
                localeHooked = true;
                // Clearing the dictionary and the flag makes the next access parse the asset again
                // and apply the newly selected language's table. The Skill objects are rebuilt, so
                // cached kinds, icons and BaseDescription start over too.
                RanLanguage.Changed += () => { loaded = false; ById.Clear(); };
            }

            // With no locale table, names and descriptions stay as Parse set them.
            var table = RanLocaleText.Table("skilltext");
            if (table == null) return;

            int replaced = 0;
            foreach (Skill skill in ById.Values)
            {
                // D3 pads each id to three digits, so skill 7/12 looks up "SN_007_012" for its
                // name and "SD_007_012" for its description.
                string key = $"_{skill.MainId:D3}_{skill.SubId:D3}";
                // Missing or empty entries leave the parsed text in place.
                if (table.TryGetValue("SN" + key, out string name) && !string.IsNullOrEmpty(name))
                {
                    skill.Name = name;
                    // Only name replacements are counted for the log; description replacements are
                    // not.
                    replaced++;
                }

                if (table.TryGetValue("SD" + key, out string desc) && !string.IsNullOrEmpty(desc))
                {
                    // The sheet text is kept only when the translation actually differs and the
                    // original held a % parameter. Otherwise BaseDescription stays as it was.
                    if (desc != skill.Description && skill.Description != null &&
                        skill.Description.IndexOf('%') >= 0)
                        skill.BaseDescription = skill.Description;
                    skill.Description = desc;
                }
            }

            Debug.Log($"[RanSkillTable] locale overlay applied to {replaced} skill name(s).");
        }

        private static void Parse(string json)
        {
            // JsonUtility fills these private [Serializable] classes by field name.
            SkillFile file = JsonUtility.FromJson<SkillFile>(json);
            // Without a skills array the dictionary stays empty and every Get returns null.
            if (file?.skills == null)
            {
                Debug.LogWarning("[RanSkillTable] skills.json did not parse - is it the file Tools/import_skills.py writes?");
                return;
            }

            // The enums block is honoured only when elementSlots is positive; otherwise every
            // default stands.
            if (file.enums != null && file.enums.elementSlots > 0)
            {
                timeTargOvr = file.enums.timeTargOvr;
                posStrike = file.enums.posStrike;
                elementArm = file.enums.elementArm;
                elementSlots = file.enums.elementSlots;
                // Each of these looks up the position of its name in effectTime and keeps the
                // current default if the name is absent or the array is null.
                timeFirst = IndexOfTime(file.enums.effectTime, "FIRST", timeFirst);
                timeImpact = IndexOfTime(file.enums.effectTime, "IMPACT", timeImpact);
                timePassive = IndexOfTime(file.enums.effectTime, "PASSIVE", timePassive);
            }

            // Counts records that carry an icon name, rather than how many textures exist.
            int withIcons = 0;
            foreach (SkillJson j in file.skills)
            {
                // Either field counts, since either can yield an icon path below.
                if (!string.IsNullOrEmpty(j.icon) || !string.IsNullOrEmpty(j.iconFile)) withIcons++;

                // A record without levels gets an empty array, which At and LevelAt turn into
                // null.
                LevelData[] levels = new LevelData[j.levels != null ? j.levels.Length : 0];
                for (int i = 0; i < levels.Length; i++)
                {
                    LevelJson l = j.levels[i];
                    levels[i] = new LevelData
                    {
                        Delay = l.delay,
                        Life = l.life,
                        Range = l.range,
                        Targets = l.targets,
                        Value = l.value,
                        UseHp = l.useHp,
                        UseMp = l.useMp,
                        UseSp = l.useSp,
                        UseCp = l.useCp,
                        UseArrow = l.useArrow,
                        UseCharm = l.useCharm,
                        UseBullet = l.useBullet,
                        UseBattery = l.useBattery,
                        Angle = l.angle,
                        Pierce = l.pierce,
                    };
                }

                // Prefer the resolved icon name; otherwise fall back to the item sheet's rule.
                string resource = null;
                // For example, an icon of "skill/Knight.dds" becomes "UI/SkillIcons/Knight". Only
                // the file name is kept, and its folder and extension are dropped.
                if (!string.IsNullOrEmpty(j.icon))
                {
                    resource = "UI/SkillIcons/" + Path.GetFileNameWithoutExtension(j.icon);
                }
                else
                {
                    // Records with no resolved name build their path through the item table's rule
                    // from iconFile and the icon ids.
                    resource = RanItemTable.IconPath("UI/SkillIcons/", j.iconFile, j.iconMainId, j.iconSubId);
                }

                // Key keeps the sheet name, while Name falls back to it when displayName is empty.
                // The multi-target ids are filled in after construction.
                var skill = new Skill
                {
                    MainId = j.mainId,
                    SubId = j.subId,
                    Key = j.name,
                    Name = string.IsNullOrEmpty(j.displayName) ? j.name : j.displayName,
                    Description = j.description,
                    MaxLevel = j.maxLevel,
                    Grade = j.grade,
                    LearnView = j.learnView,
                    Role = j.role,
                    Apply = j.apply,
                    Range = j.range,
                    ImpactTarget = j.impactTarget,
                    ImpactRealm = j.impactRealm,
                    ImpactSide = j.impactSide,
                    ActionType = j.actionType,
                    BasicType = j.basicType,
                    // On main ids 4 to 7 the item rules 1 and 2 read as 3.
                    UseLeftItem = j.mainId >= 4 && j.mainId <= 7 && (j.useLeftItem == 1 || j.useLeftItem == 2)
                                      ? 3 : j.useLeftItem,
                    UseRightItem = j.mainId >= 4 && j.mainId <= 7 && (j.useRightItem == 1 || j.useRightItem == 2)
                                       ? 3 : j.useRightItem,
                    HiddenWeapon = j.hiddenWeapon,
                    IconResource = resource,
                    Levels = levels,
                    Element = j.element,
                    DelayForDamage = j.delayForDamage,
                    AnimType = j.animType,
                    AnimSubType = j.animSubType,
                    EffectFrame = j.effectFrame,
                    MultiTargetFrame = j.multiTargetFrame,
                    Effects = ReadEffects(j.effects),
                    Learn = ReadLearn(j),
                    Specs = ReadSpecs(j.specs),
                    SpecFlags = ReadSpecFlags(j.specs),
                    SpecNativeIds = ReadSpecIds(j.specs, link: false),
                    SpecLinkIds = ReadSpecIds(j.specs, link: true),
                    CounterAttack = ReadCounterAttack(j.counterAttack),
                    Addons = ReadAddons(j.addons),
                    StateBlow = j.stateBlow,
                    BlowLevels = ReadBlow(j.stateBlowLevels),
                };

                // 0xFFFFFFFF is the export's "no sub-skill" marker.
                uint replaceMain = (uint)j.multiTargetSkill;
                // Both all ones and 0 mean no sub-skill, leaving MultiTargetMain and
                // MultiTargetSub at -1. Here the main id is in the low half. For example,
                // 0x000C0007 gives main 7 and sub 12, the reverse of Key's layout.
                if (replaceMain != uint.MaxValue && replaceMain != 0)
                {
                    skill.MultiTargetMain = (int)(replaceMain & 0xFFFF);
                    skill.MultiTargetSub  = (int)((replaceMain >> 16) & 0xFFFF);
                }
                // A duplicate id pair replaces the earlier record here.
                ById[Key(skill.MainId, skill.SubId)] = skill;
            }

            // The warning fires only when records exist and not one of them has an icon field.
            if (withIcons == 0 && file.skills.Length != 0)
                Debug.LogWarning("[RanSkillTable] no skill carries a resolved icon name - run " +
                    "Tools/import_skill_icons.py over Resources/Data/skills.json. Until then " +
                    "every icon whose record name differs in case from the shipped art " +
                    "(Knight, Magic, and 333 others) is blank on device.");
        }

        /// <summary>
        /// Returns the position of the first exact, case-sensitive match, or the fallback on a null
        /// array or no match.
        /// </summary>
        private static int IndexOfTime(string[] names, string wanted, int fallback)
        {
            if (names == null) return fallback;
            for (int i = 0; i < names.Length; i++)
                if (names[i] == wanted) return i;
            return fallback;
        }

        /// <summary>Null when the skill names no target effect.</summary>
        private static SkillEffects ReadEffects(EffectsJson json)
        {
            // Without a target group carrying names, the skill gets no effects at all, even if its
            // zone or body groups are present.
            if (json?.target?.names == null) return null;
            return new SkillEffects
            {
                Target = ReadGroup(json.target),
                TargetZone = ReadGroups(json.targetZone),
                TargetBody = ReadGroups(json.targetBody),
                SelfZone = ReadGroups(json.selfZone),
                SelfBody = ReadGroup(json.selfBody),
                Holdout = json.holdout,
            };
        }

        /// <summary>Null when the skill has no learn steps.</summary>
        private static LearnRule ReadLearn(SkillJson skill)
        {
            // Skills without learn steps get Learn null, so callers must check it before use.
            if (skill.learnSteps == null || skill.learnSteps.Length == 0) return null;

            // Steps keep the file's order, and LearnRule.StepFor indexes them by zero-based rank.
            var reference = new LearnStep[skill.learnSteps.Length];
            for (int i = 0; i < reference.Length; i++)
            {
                LearnStepJson s = skill.learnSteps[i];
                reference[i] = new LearnStep
                {
                    Level = s.level,
                    Skp = s.skp,
                    SkillLvl = s.skillLvl,
                    Pow = s.pow,
                    Str = s.str,
                    Spi = s.spi,
                    Dex = s.dex,
                    Int = s.@int,
                    Sta = s.sta,
                };
            }

            // The money is scaled here, once, so Money already holds the client's range.
            return new LearnRule
            {
                ClassMask = skill.classMask,
                Bright = skill.bright,
                OnlyOneStats = skill.onlyOneStats,
                UseScroll = skill.learnUseScroll,
                Money = ScaledLearnMoney(skill.learnMoney),
                Steps = reference,
                RequiresMain = skill.requiresMain,
                RequiresSub = skill.requiresSub,
            };
        }

        /// <summary>Returns null for a null group.</summary>
        private static EffectGroup ReadGroup(GroupJson json)
        {
            if (json == null) return null;
            return new EffectGroup
            {
                When = json.when,
                Pos = json.pos,
                PosB = json.posB,
                Names = json.names,
                One = json.one,
            };
        }

        private static EffectGroup[] ReadGroups(GroupJson[] json)
        {
            // Missing group lists become empty arrays, so the zone and body arrays of SkillEffects
            // are never null.
            if (json == null) return Array.Empty<EffectGroup>();
            var groups = new EffectGroup[json.Length];
            for (int i = 0; i < json.Length; i++)
            {
                groups[i] = ReadGroup(json[i]);
            }
            return groups;
        }

        private static Skill.BlowRow[] ReadBlow(BlowJson[] rows)
        {
            // This and the readers below return empty arrays, matching Skill's field defaults, so
            // Skill's lookups meet no null lists from Parse.
            if (rows == null || rows.Length == 0) return Array.Empty<Skill.BlowRow>();
            var levels = new Skill.BlowRow[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                levels[i] = new Skill.BlowRow
                {
                    Rate = rows[i].rate,
                    Var1 = rows[i].var1,
                    Var2 = rows[i].var2,
                };
            }
            return levels;
        }

        private static Skill.AddonRow[] ReadAddons(AddonJson[] rows)
        {
            if (rows == null || rows.Length == 0) return Array.Empty<Skill.AddonRow>();
            var addons = new Skill.AddonRow[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                // A missing var list becomes empty, so VarAt returns 0 for it.
                addons[i] = new Skill.AddonRow { Type = rows[i].type, Var = rows[i].var ?? Array.Empty<float>() };
            }
            return addons;
        }

        private static int[][] ReadSpecIds(SpecJson[] specs, bool link)
        {
            if (specs == null || specs.Length == 0) return Array.Empty<int[]>();
            var ids = new int[specs.Length][];
            // Rows line up with Specs by index. The link flag picks linkId or nativeId, and a
            // missing list becomes empty, so IdAt returns -1 for it.
            for (int i = 0; i < specs.Length; i++) ids[i] = link ? specs[i].linkId ?? Array.Empty<int>() : specs[i].nativeId ?? Array.Empty<int>();
            return ids;
        }

        private static Skill.CounterAttackRow[] ReadCounterAttack(CounterAttackJson[] rows)
        {
            if (rows == null || rows.Length == 0) return Array.Empty<Skill.CounterAttackRow>();
            var attacks = new Skill.CounterAttackRow[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                // A missing spec list becomes empty.
                attacks[i] = new Skill.CounterAttackRow
                {
                    DamageApply = rows[i].damageApply,
                    AllApply = rows[i].allApply,
                    Specs = rows[i].specs ?? Array.Empty<int>(),
                };
            }
            return attacks;
        }

        private static int[][] ReadSpecFlags(SpecJson[] specs)
        {
            if (specs == null || specs.Length == 0) return Array.Empty<int[]>();
            var flags = new int[specs.Length][];
            // Row i holds the flags of Specs[i], read per level by SpecFlagAt.
            for (int i = 0; i < specs.Length; i++) flags[i] = specs[i].flag ?? Array.Empty<int>();
            return flags;
        }

        private static (int type, float[] v1, float[] v2)[] ReadSpecs(SpecJson[] specs)
        {
            if (specs == null || specs.Length == 0) return Array.Empty<(int, float[], float[])>();
            // Each tuple keeps the spec's type and its two value lists, with missing lists turned
            // into empty arrays.
            var result = new (int, float[], float[])[specs.Length];
            for (int i = 0; i < specs.Length; i++)
                result[i] = (specs[i].type, specs[i].v1 ?? Array.Empty<float>(), specs[i].v2 ?? Array.Empty<float>());
            return result;
        }

        // ===== data model =======================================================================

        /// <summary>One level row of a skill.</summary>
        public sealed class LevelData
        {
            public float Delay;
            public float Life;
            public int Range;
            public int Targets;
            /// <summary>
            /// The sign of Value drives classification: any negative row makes DealsDamage true,
            /// and a positive first row can make IsHeal true.
            /// </summary>
            public float Value;
            public int UseHp, UseMp, UseSp, UseCp, UseArrow, UseCharm, UseBullet, UseBattery;
            public int Angle, Pierce;
        }

        /// <summary>One <c>when/pos/posB/name;</c> clause.</summary>
        public sealed class EffectGroup
        {
            public int When;
            public int Pos;
            public int PosB;

            /// <summary>Indexed by element; an element with no entry of its own finds nothing.</summary>
            public string[] Names;

            /// <summary>The arm element, which looks up the normal element's entry.</summary>
            public const int ElementArm = 9;

            public bool One;

            /// <summary>A group's effect for the given element, or null when it names none.</summary>
            public string For(int element)
            {
                // For example, with Names ["a", "b"], element 9 returns "a", element 5 returns
                // null, and an empty entry also returns null.
                if (Names == null) return null;
                // This constant is fixed at 9 and does not follow RanSkillTable.ElementArm, which
                // the file may change.
                if (element == ElementArm) element = 0;
                if (element < 0 || element >= Names.Length) return null;
                return string.IsNullOrEmpty(Names[element]) ? null : Names[element];
            }
        }

        /// <summary>One learn requirement step.</summary>
        public sealed class LearnStep
        {
            public int Level;
            public int Skp;
            public int SkillLvl;
            public int Pow, Str, Spi, Dex, Int, Sta;
            /// <summary>
            /// This tests Pow, Str, Spi, Dex and Sta; Int is not among them.
            /// </summary>
            public bool HasStatRequirement
                => Pow != 0 || Str != 0 || Spi != 0 || Dex != 0 || Sta != 0;
        }

        /// <summary>What it takes to learn a skill.</summary>
        public sealed class LearnRule
        {
            public int ClassMask;

            public int Bright;
            public bool     OnlyOneStats;
            public bool     UseScroll;

            /// <summary>The learn cost, already scaled by <see cref="ScaledLearnMoney"/>.</summary>
            public int Money;
            public LearnStep[] Steps;
            /// <summary>
            /// These start at -1, but ReadLearn assigns the file's values over them.
            /// </summary>
            public int RequiresMain = -1, RequiresSub = -1;

            /// <summary>
            /// A prerequisite needs both ids non-negative; a single -1 means none.
            /// </summary>
            public bool HasPrerequisite => RequiresMain >= 0 && RequiresSub >= 0;

            /// <summary>The requirement step for rank <c>r</c>, or null when the sheet gave that
            /// rank none.</summary>
            public LearnStep StepFor(int rank)
                => Steps != null && rank >= 0 && rank < Steps.Length ? Steps[rank] : null;

            public const int BrightBoth = 2;
        }

        /// <summary>The effects a skill shows on its target and on its caster.</summary>
        public sealed class SkillEffects
        {
            /// <summary>
            /// Whenever Effects exists this is non-null, since ReadEffects requires target names.
            /// </summary>
            public EffectGroup Target;

            /// <summary>
            /// These are empty rather than null when the file gives none.
            /// </summary>
            public EffectGroup[] TargetZone;
            public EffectGroup[] TargetBody;
            public EffectGroup[] SelfZone;

            /// <summary>
            /// This may be null when the file has no self-body group.
            /// </summary>
            public EffectGroup SelfBody;

            /// <summary>A holdout tag, or null.</summary>
            public string Holdout;
        }

        public sealed class Skill
        {
            public int MainId, SubId;

            /// <summary>Stable skill code. The localised sheet supplies display text.</summary>
            public string Key;
            /// <summary>
            /// The locale overlay may replace this after parsing.
            /// </summary>
            public string Name;
            public string Description;
            /// <summary>
            /// This stays null unless the overlay replaced a description that held a % parameter.
            /// </summary>
            public string BaseDescription;
            public int MaxLevel, Grade;
            public bool LearnView;

            /// <summary>"PASSIVE" for a passive skill.</summary>
            public string Role;
            /// <summary>
            /// TarRange and ApplyRangeOf compare this with the exact string "RANGE".
            /// </summary>
            public string Apply;
            public int Range;
            public int ImpactTarget;
            public int ImpactRealm;
            public int ImpactSide;
            public int ActionType;

            public int BasicType;

            /// <summary>
            /// On main ids 4 to 7, these already hold the remapped value 3 in place of 1 or 2.
            /// </summary>
            public int UseLeftItem, UseRightItem;
            public bool HiddenWeapon;

            /// <summary>The Resources path of the skill's icon.</summary>
            public string IconResource;

            /// <summary>
            /// The rows are zero-based here. At takes a one-based level, while LevelAt takes a
            /// zero-based index.
            /// </summary>
            public LevelData[] Levels;
            public Skill.BlowRow[] BlowLevels = Array.Empty<Skill.BlowRow>();
            public Skill.AddonRow[] Addons = Array.Empty<Skill.AddonRow>();
            public int StateBlow;
            public (int type, float[] v1, float[] v2)[] Specs = Array.Empty<(int, float[], float[])>();
            public int[][] SpecFlags = Array.Empty<int[]>(), SpecNativeIds = Array.Empty<int[]>(), SpecLinkIds = Array.Empty<int[]>();
            public Skill.CounterAttackRow[] CounterAttack = Array.Empty<Skill.CounterAttackRow>();
            public int Element;
            public float DelayForDamage;

            /// <summary>The sub-skill's ids, -1 when the skill has none.</summary>
            public int MultiTargetMain = -1, MultiTargetSub = -1;
            public int MultiTargetFrame;

            /// <summary>The skill's effects, null when the skill names none.</summary>
            public SkillEffects Effects;
            public LearnRule Learn;

            /// <summary>The animation selector; paired with <see cref="AnimSubType"/>.</summary>
            public int AnimType;

            /// <summary>The branch selector for <see cref="AnimType"/>.</summary>
            public int AnimSubType;

            public int EffectFrame;
            /// <summary>
            /// The icon and its load attempt are cached, so a failed load stays null without a
            /// retry.
            /// </summary>
            Sprite icon;
            bool iconLoaded;
            /// <summary>
            /// Classify runs once and the result is kept. Reloading builds new Skill objects, so
            /// the cache does not outlive the data it was built from.
            /// </summary>
            SkillKind? kind;

            /// <summary>The base range plus the session's range bonuses, at least 1.</summary>
            public int TarRange
            {
                get
                {
                    // The session bonuses are read on every call and not cached. Each is cast to
                    // int on its own before adding, so any fraction is dropped.
                    int r = Range;
                    if (Apply == "RANGE") r += (int)RanUnityClient.Network.GameSession.RangePsyLong;
                    if (ImpactSide == SideEnemy)
                        r += (int)RanUnityClient.Network.GameSession.SkillTarRangeAll;
                    // For example, Range 5 with "RANGE" and a bonus of 2 gives 7. A total of 0 or
                    // less returns 1.
                    return r > 0 ? r : 1;
                }
            }

            /// <summary>A level's range plus the session's range bonuses, at least 1.</summary>
            public int ApplyRangeOf(LevelData data)
            {
                // A null level counts as range 0 before the bonuses. This uses SkillApplyRangeAll,
                // where TarRange uses SkillTarRangeAll.
                int r = data?.Range ?? 0;
                if (Apply == "RANGE") r += (int)RanUnityClient.Network.GameSession.RangePsyLong;
                if (ImpactSide == SideEnemy)
                    r += (int)RanUnityClient.Network.GameSession.SkillApplyRangeAll;
                return r > 0 ? r : 1;
            }

            public bool HasAddon => Addons != null && Addons.Length != 0;

            /// <summary>
            /// The level is zero-based and clamped into the rows. With no rows, this returns a
            /// zeroed BlowRow.
            /// </summary>
            public BlowRow BlowAt(int level) =>
                BlowLevels != null && BlowLevels.Length > 0
                    ? BlowLevels[Mathf.Clamp(level, 0, BlowLevels.Length - 1)]
                    : default;

            /// <summary>The level row at a zero-based index, clamped into the rows.</summary>
            public LevelData LevelAt(int level) =>
                Levels != null && Levels.Length > 0
                    ? Levels[Mathf.Clamp(level, 0, Levels.Length - 1)]
                    : null;

            public SkillKind Kind
            {
                get
                {
                    // The first read classifies the skill, and later reads reuse the stored kind.
                    if (!kind.HasValue) kind = Classify();
                    return kind.Value;
                }
            }

            private bool DealsDamage
            {
                get
                {
                    // True when any level row has a negative Value; null rows are skipped.
                    if (Levels == null) return false;
                    foreach (LevelData level in Levels)
                        if (level != null && level.Value < 0f) return true;
                    return false;
                }
            }

            private SkillKind Classify()
            {
                // The checks run in order and the first match wins, so a passive debuff is
                // Passive.
                if (Role == "PASSIVE") return SkillKind.Passive;
                if (ActionType == ActionDebuff) return SkillKind.Debuff;
                // This direct damage case applies only to BasicType 0 aimed at something other
                // than the party.
                if (BasicType == 0 && ImpactSide != SideParty && DealsDamage) return SkillKind.Attack;

                // A skill counts as lasting through a hold basic type, any addon, or any spec
                // whose type is outside NonHoldSpecs.
                bool lasting = Array.IndexOf(HoldBasicTypes, BasicType) >= 0 || HasAddon;
                if (!lasting)
                {
                    foreach (var spec in Specs)
                    {
                        if (Array.IndexOf(NonHoldSpecs, spec.type) < 0)
                        {
                            lasting = true;
                            break;
                        }
                    }
                }

                if (!lasting || MaxLife <= 0f) return SkillKind.Attack;
                if (ActionType == ActionBuff || ActionType == ActionLimit) return SkillKind.Buff;
                if (ImpactSide != SideParty && ImpactTarget != TarSelf) return SkillKind.Attack;
                return SkillKind.Buff;
            }

            /// <summary>
            /// This looks only at the first level row's Value, so a heal whose first row is 0 does
            /// not count.
            /// </summary>
            public bool IsHeal
                => Role != "PASSIVE" && BasicType == 0 && (ImpactSide == SideParty || ImpactTarget == TarSelf)
                   && Levels != null && Levels.Length != 0 && Levels[0].Value > 0f;

            /// <summary>
            /// A resurrect skill must carry a spec of type SpecRebirth and target the party or the
            /// caster.
            /// </summary>
            public bool IsResurrect
                => Role != "PASSIVE" && HasSpecType(SpecRebirth) && (ImpactSide == SideParty || ImpactTarget == TarSelf);

            /// <summary>
            /// This is the largest Life over all rows, 0 when there are none. Classify uses it to
            /// tell timed effects from instant ones.
            /// </summary>
            public float MaxLife
            {
                get
                {
                    float max = 0f;
                    if (Levels != null)
                        foreach (LevelData level in Levels)
                            if (level.Life > max) max = level.Life;
                    return max;
                }
            }

            public bool HasSpecType(int type)
            {
                if (Specs == null) return false;
                foreach (var spec in Specs)
                    if (spec.type == type) return true;
                return false;
            }

            /// <summary>
            /// A row outside SpecFlags, or an empty row, gives 0. The level is zero-based and
            /// clamped, so flags [0, 0, 1] at level 7 give 1.
            /// </summary>
            public int SpecFlagAt(int row, int level)
            {
                if (SpecFlags == null || row < 0 || row >= SpecFlags.Length) return 0;
                int[] flags = SpecFlags[row];
                return flags != null && flags.Length != 0 ? flags[Mathf.Clamp(level, 0, flags.Length - 1)] : 0;
            }

            public int SpecNativeIdAt(int row, int level) => IdAt(SpecNativeIds, row, level);

            public int SpecLinkIdAt(int row, int level) => IdAt(SpecLinkIds, row, level);

            /// <summary>
            /// Uses the same clamping as SpecFlagAt, but returns -1 when there is no id.
            /// </summary>
            private static int IdAt(int[][] ids, int row, int level)
            {
                if (ids == null || row < 0 || row >= ids.Length) return -1;
                int[] values = ids[row];
                return values != null && values.Length != 0 ? values[Mathf.Clamp(level, 0, values.Length - 1)] : -1;
            }

            /// <summary>
            /// The level is zero-based and clamped. With no rows, this returns a default row whose
            /// Specs is null.
            /// </summary>
            public CounterAttackRow CounterAttackAt(int level) =>
                CounterAttack != null && CounterAttack.Length > 0
                    ? CounterAttack[Mathf.Clamp(level, 0, CounterAttack.Length - 1)]
                    : default;

            /// <summary>The sum of the first values of every spec of the given type at a level.</summary>
            public float SpecV1(int emSpec, int level)
            {
                // For example, two specs of the type with v1 [1, 2] and [10] give 2 + 10 = 12 at
                // level 1. The second list is clamped to its only entry.
                float sum = 0f;
                foreach (var spec in Specs)
                {
                    if (spec.type == emSpec && spec.v1 != null && spec.v1.Length != 0)
                        sum += spec.v1[Mathf.Clamp(level, 0, spec.v1.Length - 1)];
                }
                return sum;
            }

            public bool HasSubSkill => MultiTargetMain >= 0 && MultiTargetSub >= 0;

            /// <summary>
            /// Resolves through the table each time, and returns null when the stored ids match no
            /// record.
            /// </summary>
            public Skill SubSkill => HasSubSkill ? Get(MultiTargetMain, MultiTargetSub) : null;

            public Sprite Icon
            {
                get
                {
                    if (!iconLoaded)
                    {
                        // The flag is set first, so a failing load or a throwing Sprite.Create is
                        // not attempted again.
                        iconLoaded = true;
                        if (!string.IsNullOrEmpty(IconResource))
                        {
                            // A single sprite first, then the first sprite of a sliced sheet,
                            // then a sprite made from a plain texture.
                            icon = Resources.Load<Sprite>(IconResource);
                            if (icon == null)
                            {
                                // This fallback takes the first sprite of a sliced sheet, in
                                // whatever order LoadAll returns them.
                                var all = Resources.LoadAll<Sprite>(IconResource);
                                if (all != null && all.Length > 0)
                                    icon = all[0];
                            }
                            if (icon == null)
                            {
                                var tex = Resources.Load<Texture2D>(IconResource);
                                if (tex != null)
                                {
                                    try {
                                        // This builds a sprite over the whole texture with its
                                        // pivot at the centre. Sprite.Create can throw when the
                                        // texture is not readable, and the catch leaves the icon
                                        // null.
                                        icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                                    } catch(Exception e) {
                                        Debug.LogWarning($"[RanSkillTable] Could not create Sprite for {IconResource} because Texture2D is not readable: {e.Message}. Please change its Texture Type to 'Sprite (2D and UI)'.");
                                    }
                                }
                            }
                        }
                    }
                    return icon;
                }
            }

            public LevelData At(int level)
            {
                if (Levels == null || Levels.Length == 0) return null;
                // Levels are one-based and capped at the skill's max level.
                int max = Mathf.Clamp(MaxLevel, 1, Levels.Length);
                int index = Mathf.Clamp(level - 1, 0, max - 1);
                return Levels[index];
            }

            public struct AddonRow
            {
                public int Type;
                public float[] Var;

                /// <summary>
                /// The level is zero-based and clamped into Var, and an empty list gives 0.
                /// </summary>
                public float VarAt(int level) =>
                    Var != null && Var.Length != 0 ? Var[Mathf.Clamp(level, 0, Var.Length - 1)] : 0f;
            }

            public struct BlowRow
            {
                public float Rate;
                public float Var1;
                public float Var2;
            }

            public struct CounterAttackRow
            {
                public bool DamageApply;
                public bool AllApply;
                public int[] Specs;
            }

            public enum SkillKind
            {
                Attack = 0,
                Buff = 1,
                Debuff = 2,
                Passive = 3,
            }
        }

        // ===== file model =======================================================================

        [Serializable]
        private sealed class SkillFile
        {
            /// <summary>
            /// Parse does not read count; the table's size comes from the skills array.
            /// </summary>
            public int count;
            public EnumsJson enums;
            public SkillJson[] skills;
        }

        [Serializable]
        private sealed class EnumsJson
        {
            /// <summary>
            /// Parse searches only effectTime, by name. effectPos and element are carried in the
            /// file but not read.
            /// </summary>
            public string[] effectTime;
            public string[] effectPos;
            public string[] element;
            public int timeTargOvr;
            public int posStrike;
            public int elementArm;
            public int elementSlots;
        }

        [Serializable]
        private sealed class SkillJson
        {
            public int mainId;
            public int subId;
            public string name;
            public string displayName;
            public string description;
            public int maxLevel;
            public int grade;
            public bool learnView;
            public string role;
            public string apply;
            public int range;
            public int impactTarget;
            public int impactRealm;
            public int impactSide;
            public int actionType;
            public int basicType;
            public int useLeftItem;
            public int useRightItem;
            public bool hiddenWeapon;
            public string icon;
            public string iconFile;
            public int iconMainId;
            public int iconSubId;
            public int element;
            public float delayForDamage;
            public int animType;
            public int animSubType;
            public int effectFrame;
            public int multiTargetFrame;
            public EffectsJson effects;
            public LevelJson[] levels;
            public SpecJson[] specs;
            public AddonJson[] addons;
            public int stateBlow;
            public BlowJson[] stateBlowLevels;
            public CounterAttackJson[] counterAttack;
            public int classMask;
            public int bright;
            public int requiresMain;
            public int requiresSub;
            public bool onlyOneStats;
            public bool learnUseScroll;
            public int learnMoney;
            public LearnStepJson[] learnSteps;
            /// <summary>
            /// Parse reads this as a uint, treating both 0 and all ones as no sub-skill.
            /// </summary>
            public long multiTargetSkill = 0xFFFFFFFFL;
        }

        [Serializable]
        private sealed class LearnStepJson
        {
            public int level;
            public int skp;
            public int skillLvl;
            /// <summary>
            /// ReadLearn does not copy reqMoney into LearnStep; the learn cost comes from
            /// learnMoney.
            /// </summary>
            public int reqMoney;
            public int pow;
            public int str;
            public int spi;
            public int dex;
            public int sta;
            public int @int;
        }

        [Serializable]
        private sealed class EffectsJson
        {
            public GroupJson target;
            public GroupJson[] targetZone;
            public GroupJson[] targetBody;
            public GroupJson[] selfZone;
            public GroupJson selfBody;
            public string holdout;
        }

        [Serializable]
        private sealed class GroupJson
        {
            public int @when;
            public int pos;
            public int posB;
            public string[] names;
            public bool one;
        }

        [Serializable]
        private sealed class SpecJson
        {
            public int type;
            public float[] v1;
            public int[] flag;
            public int[] nativeId;
            public int[] linkId;
            public float[] v2;
        }

        [Serializable]
        private sealed class AddonJson
        {
            public int type;
            public float[] @var;
        }

        [Serializable]
        private sealed class BlowJson
        {
            public float rate;
            public float var1;
            public float var2;
        }

        [Serializable]
        private sealed class CounterAttackJson
        {
            public bool damageApply;
            public bool allApply;
            public int[] specs;
        }

        [Serializable]
        private sealed class LevelJson
        {
            public float delay;
            public float life;
            public int range;
            public int targets;
            public float value;
            public int useHp;
            public int useMp;
            public int useSp;
            public int useCp;
            public int useArrow;
            public int useCharm;
            public int useBullet;
            public int useBattery;
            public int angle;
            public int pierce;
        }
    }
}
