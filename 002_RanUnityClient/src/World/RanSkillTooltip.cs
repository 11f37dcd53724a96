/*
 * Builds the ordered, styled rows of a skill tooltip from a skill table record, the rank being
 * shown and the current GameSession values. Build is the entry point. It calls the Add* helpers in
 * a fixed order, and each helper appends zero or more Line rows to the same list. An attached
 * sub-skill's effect rows are grouped under an inserted heading, and the description comes last.
 * Text comes from the RanGameWord, RanComment and RanGameText tables and from formatting helpers
 * imported statically from RanSkillSpecText. FillDescription writes the skill's effect values into
 * the printf-style holes of the description, using DescHoles to find the holes and PickDescValue
 * to match each hole to a value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    using static RanSkillSpecText;

    /// <summary>
    /// Client port of `CSkillTooltip.ClassifySkillLabelData` +
    /// `GetSkillTooltipInfo` (`SkillTooltip.cs`).
    /// </summary>
    public static class RanSkillTooltip
    {
        /// <summary>
        /// One tooltip row: its text and the Kind that picks how it is styled. Fields are readonly,
        /// so a row cannot change after it is built.
        /// </summary>
        public readonly struct Line
        {
            public readonly string Text;
            public readonly Kind Style;

            public Line(string text, Kind style)
            {
                Text = text;
                Style = style;
            }
        }

        /// <summary>
        /// Row style. Requirement marks a requirement that is met and Unmet one that is not. Effect
        /// is used for effect text, and Heading for titles and the two-row area block.
        /// </summary>
        public enum Kind
        {
            Normal,
            Heading,
            Effect,
            Requirement,
            /// <summary>A requirement that isn't met (red).</summary>
            Unmet,
            Description,
        }

        /// <summary>
        /// Values compared with the skill's ImpactTarget in AddLabel4.
        /// </summary>
        private const int TarSelf = 0, TarSpec = 1, TarSelfToSpec = 2, TarZone = 3, TarLand = 4;
        /// <summary>
        /// ImpactRealm values. There is no case for 2, so that realm produces no area text.
        /// </summary>
        private const int RealmSelf = 0, RealmZone = 1, RealmFanwize = 3;
        /// <summary>
        /// ImpactSide values. Side() maps anything other than 0 or 1 to the ANYBODY key.
        /// </summary>
        private const int SideParty = 0, SideEnemy = 1, SideAnybody = 2;
        private const int ForHp = 0, ForMp = 1, ForSp = 2;
        /// <summary>
        /// A weapon-slot value that, like 0, means the hand has no weapon condition, so that hand
        /// is left out of the weapon row.
        /// </summary>
        private const int SkillAttNoCare = 25;

        /// <summary>
        /// A null skill gives an empty list. Otherwise the sections are, in order: name, category,
        /// use type and costs, requirements (only when showRequirements is set), area, basic
        /// effect, addons, specs, status blow, links, sub-skill effects, then description.
        /// </summary>
        public static List<Line> Build(RanSkillTable.Skill skill, int rank, bool showRequirements)
        {
            List<Line> lines = new();
            if (skill == null)
            {
                return lines;
            }

            // The effect helpers read the zero-based slot index, while level comes from At with
            // the rank. Rank 0 and rank 1 both give index 0 and At(1), so an unlearnt skill shows
            // its first-rank values.
            int index = Math.Max(rank - 1, 0);
            RanSkillTable.LevelData level = skill.At(Math.Max(rank, 1));

            AddName(lines, skill, rank);
            AddLabel1(lines, skill);
            AddLabel2(lines, skill, level, rank);
            if (showRequirements)
            {
                AddLabel3(lines, skill, rank);
            }
            AddLabel4(lines, skill, level);
            AddLabel5(lines, skill, level);
            AddLabel5_1(lines, skill, index);
            AddLabel5_2(lines, skill, index);
            AddLabel6(lines, skill, index);
            AddLabel7(lines, skill, index);

            // An attached sub-skill's effects are listed under their own heading.
            RanSkillTable.Skill sub = skill.SubSkill;
            // The identity check stops a skill that names itself as its sub-skill from having its
            // effects printed twice.
            if (sub != null && sub != skill)
            {
                // rows records where the sub-skill's rows will begin. The heading is inserted
                // there only if at least one row was added, so a sub-skill with no effects leaves
                // no empty heading. The sub-skill is read at the main skill's index.
                int rows = lines.Count;
                AddLabel5_1(lines, sub, index);
                AddLabel5_2(lines, sub, index);
                AddLabel6(lines, sub, index);
                if (lines.Count > rows)
                {
                    lines.Insert(rows, new Line((RanLanguage.IsThai ? "+ ผลเพิ่มเติม: " : "+ Also: ") + sub.Name, Kind.Heading));
                }
            }

            AddLabel8(lines, skill, index);

            return lines;
        }

        /// <summary>
        /// For att 1 to 9, the SKILL_ADVANCED_USE_ITEM word at att - 1 is tried first (att 3 reads
        /// entry 2). If that word is missing or empty, or att is outside the range, the SKILLATTACK
        /// comment is used, and if that is also missing, the bare number.
        /// </summary>
        public static string SkillAttName(int att)
        {
            if (att >= 1 && att <= 9)
            {
                string word = RanGameWord.GetOrNull("SKILL_ADVANCED_USE_ITEM", att - 1);
                if (!string.IsNullOrEmpty(word))
                {
                    return word;
                }
            }
            return RanComment.GetOrNull("SKILLATTACK", att) ?? att.ToString();
        }

        /// <summary>
        /// The title row: rank 3 gives "Name (3Lv)"; rank 0 or below shows the name alone.
        /// </summary>
        private static void AddName(List<Line> lines, RanSkillTable.Skill skill, int rank)
        {
            lines.Add(new Line(
                rank > 0 ? $"{skill.Name} ({rank}Lv)" : skill.Name,
                Kind.Heading));
        }

        /// <summary>"เคล็ดวิชา / ประเภท"</summary>
        private static void AddLabel1(List<Line> lines, RanSkillTable.Skill skill)
        {
            string element = RanComment.Get("ELEMENT", skill.Element);
            // When this grade word exists, the row is "grade:Grade / element" and the fallback
            // below is not reached.
            string grade = RanGameWord.GetOrNull("SKILL_ADDITIONAL_INFO_ETC", 2);
            if (!string.IsNullOrEmpty(grade))
            {
                lines.Add(new Line($"{grade}:{skill.Grade} / {element}", Kind.Normal));
                return;
            }

            // Fallback: SKILL_BASIC_INFO entry 1 is scanned for any character in the Thai Unicode
            // block to decide the word order.
            string basic = RanGameWord.Get("SKILL_BASIC_INFO", 1);
            bool thai = false;
            foreach (char ch in basic ?? "")
            {
                if (ch >= '฀' && ch <= '๿')
                {
                    thai = true;
                    break;
                }
            }
            // For Thai, the word is trimmed, has "เป็น" removed and is followed by the grade.
            // Otherwise the grade sits directly before the word with no space.
            string text = thai
                ? $"{basic.Trim().Replace("เป็น", "")} {skill.Grade} / {element}"
                : $"{skill.Grade}{basic}/ {element}";
            lines.Add(new Line(text, Kind.Normal));
        }

        /// <summary>"ประเภทการใช้" / "ระยะคูลดาวน์"</summary>
        private static void AddLabel2(List<Line> lines, RanSkillTable.Skill skill, RanSkillTable.LevelData level, int rank)
        {
            // t5Use is set when the tooltip type table has no entry 0. The row is then built from
            // comment tables: passive skills show SKILL_ROLE 1, and other skills show SKILL_APPLY
            // 0 for MELEE, 1 for RANGE and 2 for any other apply value.
            bool t5Use = RanGameWord.GetOrNull("SKILL_TOOLTIP_BASIC_TYPE", 0) == null;
            if (t5Use)
            {
                string type = RanComment.Get("SKILL_ACTION_TYPE", skill.ActionType);
                string attr = skill.Role == "PASSIVE"
                    ? RanComment.Get("SKILL_ROLE", 1)
                    : RanComment.Get("SKILL_APPLY", skill.Apply == "MELEE" ? 0 : (skill.Apply == "RANGE" ? 1 : 2));
                lines.Add(new Line($"{type} / {attr}", Kind.Normal));
            }
            else
            {
                // Word-table branch. A passive skill has SKILL_BASIC_INFO 8 appended with no
                // separator. An active skill adds "/ " and an apply word; for MAGIC the word is 7
                // when ImpactSide is non-zero and 6 when it is 0. Any other apply value leaves the
                // type word alone.
                string st = RanGameWord.Get("SKILL_TOOLTIP_BASIC_TYPE", skill.ActionType);
                if (skill.Role == "PASSIVE")
                {
                    st += RanGameWord.Get("SKILL_BASIC_INFO", 8);
                }
                else
                {
                    switch (skill.Apply)
                    {
                        case "MELEE": st = st + "/ " + RanGameWord.Get("SKILL_TOOLTIP_BASIC_TYPE", 4); break;
                        case "RANGE": st = st + "/ " + RanGameWord.Get("SKILL_TOOLTIP_BASIC_TYPE", 5); break;
                        case "MAGIC": st = st + "/ " + RanGameWord.Get("SKILL_TOOLTIP_BASIC_TYPE", skill.ImpactSide != 0 ? 7 : 6); break;
                    }
                }
                lines.Add(new Line(st, Kind.Normal));
            }

            // A hand counts only when its value is neither 0 nor SkillAttNoCare. When both hands
            // count, the row reads "left/right".
            bool left = skill.UseLeftItem != 0 && skill.UseLeftItem != SkillAttNoCare;
            bool right = skill.UseRightItem != 0 && skill.UseRightItem != SkillAttNoCare;
            if (left || right)
            {
                string weapons = left ? SkillAttName(skill.UseLeftItem) : string.Empty;
                if (right)
                {
                    if (left)
                    {
                        weapons += "/";
                    }
                    weapons += SkillAttName(skill.UseRightItem);
                }
                // Red for the wrong weapon, the standard body colour otherwise.
                bool wrongWeapon = RanSkillWeaponRule.CheckLocal(skill) != RanSkillWeaponRule.Hand.None;
                lines.Add(new Line(
                    RanGameWord.Get("SKILL_BASIC_INFO", 9) + " : " + weapons,
                    wrongWeapon ? Kind.Unmet : Kind.Normal));
            }

            // Passive skills show no cost row. Each resource cost above 0 becomes "word value", in
            // the order charm, battery, HP, MP, SP, CP, and the entries are joined by two spaces.
            // If no cost is above 0, the row is dropped.
            if (skill.Role != "PASSIVE" && level != null)
            {
                List<string> costs = new();
                void cost(int wordIndex, int value)
                {
                    if (value > 0)
                    {
                        costs.Add($"{RanGameWord.Get("SKILL_CDATA_CVL_BASIC_USE_VALUE", wordIndex)} {value}");
                    }
                }
                cost(1, level.UseCharm);
                cost(7, level.UseBattery);
                cost(3, level.UseHp);
                cost(4, level.UseMp);
                cost(5, level.UseSp);
                cost(6, level.UseCp);
                if (costs.Count > 0)
                {
                    lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 10) + " : " + string.Join("  ", costs), Kind.Normal));
                }
            }

            // Shown only when Delay is above 0. When rank > 0 the figure comes from
            // RanSkillCooldowns.BaseLengthOf, otherwise from the level's Delay. It is printed with
            // one decimal, so 2.5 gives ":2.5" followed by the unit word.
            if (level != null && level.Delay > 0f)
            {
                float shown = rank > 0 ? RanSkillCooldowns.BaseLengthOf(skill, rank) : level.Delay;
                lines.Add(new Line(
                    $"{RanGameWord.Get("SKILL_CDATA_CVL_BASIC", 0)} :{shown:0.0}"
                    + RanGameWord.Get("WAITSERVER_TIMELEFT_UNIT", 0),
                    Kind.Normal));
            }
        }

        /// <summary>
        /// "ความต้องการ" - the learn rule's requirements.
        /// </summary>
        private static void AddLabel3(List<Line> lines, RanSkillTable.Skill skill, int rank)
        {
            // A missing learn rule, or no step for this rank, adds nothing at all.
            RanSkillTable.LearnRule rule = skill.Learn;
            RanSkillTable.LearnStep step = rule?.StepFor(rank);
            if (step == null)
            {
                return;
            }

            // Requirement rows are collected first, so the heading is added only when at least one
            // requirement exists.
            List<Line> parts = new();
            void stat(int wordIndex, int need, int have)
            {
                if (need > 0)
                {
                    Need("SKILL_ADVANCED_INFO_STATS", wordIndex, need, have);
                }
            }

            // A row is marked Requirement when have >= need and Unmet otherwise. For example, a
            // needed level of 50 with the player at 49 gives Unmet.
            void Need(string key, int wordIndex, int need, int have)
            {
                parts.Add(new Line($"{RanGameWord.Get(key, wordIndex)} {need}",
                    have >= need ? Kind.Requirement : Kind.Unmet));
            }

            if (rule.HasPrerequisite)
            {
                RanSkillTable.Skill required = RanSkillTable.Get(rule.RequiresMain, rule.RequiresSub);
                // The prerequisite is met when the player's level in the required skill is above
                // step.SkillLvl. The level shown is SkillLvl + 1, so SkillLvl 2 prints "3Lv" and
                // needs a level of 3 or more. SkillLvl 0 shows no level. A required skill not
                // found in the table is shown as "main/sub".
                bool met = GameSession.SkillLevel(rule.RequiresMain, rule.RequiresSub) > step.SkillLvl;
                string name = required != null ? required.Name : $"{rule.RequiresMain}/{rule.RequiresSub}";
                if (step.SkillLvl > 0)
                {
                    name += $" {step.SkillLvl + 1}Lv";
                }
                parts.Add(new Line(name, met ? Kind.Requirement : Kind.Unmet));
            }

            if (step.Skp > 0)
            {
                Need("SKILL_ADVANCED_INFO", 2, step.Skp, GameSession.SkillPoint);
            }

            if (step.Level > 0)
            {
                Need("SKILL_ADVANCED_INFO", 3, step.Level, GameSession.Level);
            }

            // Stat words 0, 1, 2, 3 and 5 label Pow, Str, Spi, Dex and Sta; entry 4 is not read
            // here. Stats needing 0 or less are skipped.
            stat(0, step.Pow, GameSession.SumPow);
            stat(1, step.Str, GameSession.SumStr);
            stat(2, step.Spi, GameSession.SumSpi);
            stat(3, step.Dex, GameSession.SumDex);
            stat(5, step.Sta, GameSession.SumSta);

            if (parts.Count == 0)
            {
                return;
            }

            lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 11) + " :", Kind.Normal));
            lines.AddRange(parts);
        }

        /// <summary>"ระยะ" / area description.</summary>
        private static void AddLabel4(List<Line> lines, RanSkillTable.Skill skill, RanSkillTable.LevelData level)
        {
            string area = null;
            // Ranges are stored at ten times the shown value, so Range 150 shows as 15.
            // skill.Range is the distance to the target and level.Range the zone radius. Without a
            // level, the zone radius and target count are 0.
            float range = skill.Range * 0.1f;
            float zoneRange = level != null ? level.Range * 0.1f : 0f;
            int targets = level != null ? level.Targets : 0;

            // Only the combinations handled below produce text. Any other target, realm or side
            // leaves area null, and the section is skipped.
            switch (skill.ImpactTarget)
            {
                case TarSelf:
                    if (skill.ImpactRealm == RealmSelf)
                    {
                        area = RanGameText.Get("SKILL_AREA_SELF_SELF");
                    }
                    else if (skill.ImpactRealm == RealmZone)
                    {
                        area = Format(RanGameText.Get(Side(skill, "SKILL_AREA_SELF_ZONE_")), zoneRange, targets);
                    }
                    break;
                case TarSpec:
                    if (skill.ImpactRealm == RealmSelf)
                    {
                        area = Format(RanGameText.Get(Side(skill, "SKILL_AREA_TARGET_SELF_")), range);
                    }
                    else if (skill.ImpactRealm == RealmZone)
                    {
                        area = Format(RanGameText.Get(Side(skill, "SKILL_AREA_TARGET_ZONE_")), range, zoneRange, targets);
                    }
                    else if (skill.ImpactRealm == RealmFanwize
                        && skill.ImpactSide == SideEnemy)
                    {
                        area = Format(RanGameText.Get("SKILL_AREA_TARGET_FANWIZE_ENEMY"),
                            range, level == null || level.Angle <= 0 ? 360 : level.Angle, targets);
                    }
                    break;
                case TarSelfToSpec:
                    if (skill.ImpactSide == SideEnemy)
                    {
                        // The shown pierce count is one more than the stored value: Pierce 2 shows
                        // 3, and no level shows 1.
                        int pierce = (level != null ? level.Pierce : 0) + 1;
                        area = Format(RanGameText.Get("SKILL_AREA_TOSPEC_ENEMY"), range, targets, pierce);
                    }
                    break;
                case TarZone:
                    area = Format(RanGameText.Get(Side(skill, "SKILL_AREA_ZONE_")), zoneRange, targets);
                    break;
                case TarLand:
                    // A land target with a positive range uses the range key when that key exists.
                    // Otherwise it uses plain SKILL_AREA_LAND.
                    area = skill.Range > 0
                        ? RanGameText.GetOrNull("SKILL_AREA_LAND_RANGE") is { } key
                            ? Format(key, range)
                            : RanGameText.Get("SKILL_AREA_LAND")
                        : RanGameText.Get("SKILL_AREA_LAND");
                    break;
            }

            if (string.IsNullOrEmpty(area))
            {
                return;
            }

            // The label and the area text are both added as Heading rows.
            lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 12), Kind.Heading));
            lines.Add(new Line(area, Kind.Heading));
        }

        private static string Side(RanSkillTable.Skill skill, string prefix)
        {
            // For example, prefix "SKILL_AREA_ZONE_" with side 1 gives "SKILL_AREA_ZONE_ENEMY".
            return prefix + (skill.ImpactSide == SideParty ? "OUR"
                : skill.ImpactSide == SideEnemy ? "ENEMY" : "ANYBODY");
        }

        /// <summary>
        /// The effect + duration line.
        /// </summary>
        private static void AddLabel5(List<Line> lines, RanSkillTable.Skill skill, RanSkillTable.LevelData level)
        {
            if (level == null)
            {
                return;
            }

            // The heading word appears only for NORMAL or PASSIVE skills with a non-zero Value.
            // The text from RanSkillSpecText.Basic follows whenever it is non-empty, whatever the
            // role.
            if (level.Value != 0f && (skill.Role == "NORMAL" || skill.Role == "PASSIVE"))
            {
                lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 13), Kind.Effect));
            }
            string basic = RanSkillSpecText.Basic(skill.BasicType, skill.Role, level.Life, level.Value);
            if (!string.IsNullOrEmpty(basic))
            {
                lines.Add(new Line(basic, Kind.Effect));
            }
        }

        private static void AddLabel5_1(List<Line> lines, RanSkillTable.Skill skill, int level)
        {
            if (skill.Addons == null || skill.Addons.Length == 0)
            {
                return;
            }
            // Here level is the zero-based index from Build. For each addon row, Impact gets both
            // the raw value and the value scaled by ScaleImpactAddon for its type. Empty results
            // are dropped.
            float basicLife = skill.LevelAt(level)?.Life ?? 0f;
            foreach (RanSkillTable.Skill.AddonRow addon in skill.Addons)
            {
                float value1 = addon.VarAt(level);
                float realValue1 = value1 * ScaleImpactAddon(addon.Type);
                string line = RanSkillSpecText.Impact(basicLife, value1, realValue1, skill.Role, addon.Type);
                if (!string.IsNullOrEmpty(line))
                {
                    lines.Add(new Line(line, Kind.Effect));
                }
            }
        }

        /// <summary>
        /// `WriteEffectInfo`, per-type through `RanSkillSpecText`.
        /// </summary>
        private static void AddLabel5_2(List<Line> lines, RanSkillTable.Skill skill, int level)
        {
            if (skill.Specs == null || skill.Specs.Length == 0)
            {
                return;
            }
            float basicLife = skill.LevelAt(level)?.Life ?? 0f;
            // The counter-attack row is read once and shared by every spec row.
            RanSkillTable.Skill.CounterAttackRow counter = skill.CounterAttackAt(level);

            for (int i = 0; i < skill.Specs.Length; i++)
            {
                SpecRow row = RowOf(skill, i, level);
                // Each spec row's two variables are scaled for its type before Special renders
                // them. The scaled v1 also feeds LevelScaledNote.
                float v1 = row.V1 * ScaleVar1(row.Type);
                float v2 = row.V2 * ScaleVar2(row.Type);
                string line = Special(basicLife, v1, v2, row, skill.ImpactTarget, false, counter);
                if (!string.IsNullOrEmpty(line))
                {
                    lines.Add(new Line(line + LevelScaledNote(row.Type, v1), Kind.Effect));
                }
            }
        }

        // The real value scales linearly with the player's level up to
        // `ServerMaxLevel`; the note only shows below it.
        private const float ServerMaxLevel = 150f;

        /// <summary>
        /// Example: v1 of 30 at player level 75 gives 30 × 75 / 150 = 15. Only types 21 to 24 get a
        /// note, with one wording for 21/22 and another for 23/24. A level of 0 or less, or v1 of 0
        /// or less, gives no note.
        /// </summary>
        private static string LevelScaledNote(int specType, float v1Scaled)
        {
            int level = GameSession.Level;
            if (level <= 0 || level >= ServerMaxLevel || v1Scaled <= 0f)
            {
                return string.Empty;
            }
            float real = v1Scaled * level / ServerMaxLevel;
            switch (specType)
            {
                case 21: case 22: return Tr.F(" (ผลจริงที่เลเวล {0}: {1:0.#}%)", level, real);
                case 23: case 24: return Tr.F(" (สะท้อนใส่มอนสเตอร์จริง {1:0.#}% ที่เลเวล {0})", level, real);
            }
            return string.Empty;
        }

        private static void AddLabel6(List<Line> lines, RanSkillTable.Skill skill, int level)
        {
            int blow = skill.StateBlow;
            // A StateBlow of 0 means there is no status effect to describe.
            if (blow == 0)
            {
                return;
            }
            RanSkillTable.Skill.BlowRow row = skill.BlowAt(level);
            float basicLife = skill.LevelAt(level)?.Life ?? 0f;
            float rate = row.Rate;
            bool hasVar1 = row.Var1 != 0f;
            bool hasVar2 = row.Var2 != 0f;
            float var1 = Math.Abs(row.Var1);
            float var2 = Math.Abs(row.Var2);
            // Both variables non-zero gives "", only the first gives "_1", only the second gives
            // "_2", and neither gives null. Null suppresses the text for every blow kind that
            // checks it. Signs are dropped by Math.Abs above.
            string realSetType = hasVar1 && hasVar2 ? string.Empty : (hasVar1 ? "_1" : (hasVar2 ? "_2" : null));

            string text = null;
            switch (blow)
            {
                case (int)EM.STATE_BLOW.BLOW_NUMB:
                    if (realSetType != null)
                    {
                        // NUMB, STONE, BURN and FROZEN multiply var1 by 100, so 0.2 shows as 20.
                        // NUMB and FROZEN also scale var2. MAD and POISON pass the values
                        // unchanged.
                        text = Blow("NUMB", realSetType, rate, basicLife, var1 * 100f, var2 * 100f);
                    }
                    break;
                case (int)EM.STATE_BLOW.BLOW_STUN:
                    // Stun text uses only the rate and duration; its variables are ignored.
                    text = Fmt("DES_STATE_BLOW_STUN", rate, basicLife);
                    break;
                case (int)EM.STATE_BLOW.BLOW_STONE:
                    if (realSetType != null)
                    {
                        text = Blow("STONE", realSetType, rate, basicLife, var1 * 100f, var2);
                    }
                    break;
                case (int)EM.STATE_BLOW.BLOW_BURN:
                    if (realSetType != null)
                    {
                        text = Blow("BURN", realSetType, rate, basicLife, var1 * 100f, var2);
                    }
                    break;
                case (int)EM.STATE_BLOW.BLOW_FROZEN:
                    if (realSetType != null)
                    {
                        text = Blow("FROZEN", realSetType, rate, basicLife, var1 * 100f, var2 * 100f);
                    }
                    break;
                case (int)EM.STATE_BLOW.BLOW_MAD:
                    if (realSetType != null)
                    {
                        text = Blow("MAD", realSetType, rate, basicLife, var1, var2);
                    }
                    break;
                case (int)EM.STATE_BLOW.BLOW_POISON:
                    if (realSetType != null)
                    {
                        text = Blow("POISON", realSetType, rate, basicLife, var1, var2);
                    }
                    break;
                case (int)EM.STATE_BLOW.BLOW_CURSE:
                    // Curse: only var1 set uses the main key, with duration before rate. Neither
                    // set uses "_1" with the duration alone. Any var2 produces no text.
                    if (hasVar1 && !hasVar2)
                    {
                        text = Fmt("DES_STATE_BLOW_CURSE", basicLife, rate, var1);
                    }
                    else if (!hasVar1 && !hasVar2)
                    {
                        text = Fmt("DES_STATE_BLOW_CURSE_1", basicLife);
                    }
                    break;
                default:
                    // Other blow kinds: the name comes from the BLOW comments, then one "label
                    // :value" row with one decimal for each of rate, var1 and var2 that is above
                    // 0. The method returns here because these rows are already added.
                    lines.Add(new Line(RanComment.Get("BLOW", blow), Kind.Effect));
                    if (row.Rate > 0f)
                    {
                        lines.Add(new Line(Format("%s :%2.1f", RanGameWord.Get("SKILL_STATE_BLOW", 0)!, row.Rate), Kind.Effect));
                    }
                    if (row.Var1 > 0f)
                    {
                        lines.Add(new Line(Format("%s :%2.1f", RanComment.Get("BLOW_VAR1", blow)!, row.Var1), Kind.Effect));
                    }
                    if (row.Var2 > 0f)
                    {
                        lines.Add(new Line(Format("%s :%2.1f", RanComment.Get("BLOW_VAR2", blow)!, row.Var2), Kind.Effect));
                    }
                    return;
            }

            if (!string.IsNullOrEmpty(text))
            {
                lines.Add(new Line(text, Kind.Effect));
            }
        }

        // The key's suffix picks which variables the text carries: "" both, "_1" the
        // first, "_2" the second.
        private static string Blow(string name, string suffix, float rate, float life, float var1, float var2)
        {
            // For example, name "BURN" with suffix "_1" reads "DES_STATE_BLOW_BURN_1" and passes
            // rate, life and var1. The default branch handles "_2".
            string key = "DES_STATE_BLOW_" + name + suffix;
            switch (suffix)
            {
                case "": return Fmt(key, rate, life, var1, var2);
                case "_1": return Fmt(key, rate, life, var1);
                default: return Fmt(key, rate, life, var2);
            }
        }

        /// <summary>`SkillLink` + type-99 sub-skill spec.</summary>
        private static void AddLabel7(List<Line> lines, RanSkillTable.Skill skill, int level)
        {
            // Link rows come first, preceded by the SKILL_BASIC_INFO 14 row only when that word
            // exists. Empty link rows are skipped.
            List<string> links = RanSkillSpecText.Link(skill, level);
            if (links.Count > 0)
            {
                string blank = RanGameWord.GetOrNull("SKILL_BASIC_INFO", 14);
                if (blank != null)
                {
                    lines.Add(new Line(blank, Kind.Effect));
                }
                foreach (string link in links)
                {
                    if (!string.IsNullOrEmpty(link))
                    {
                        lines.Add(new Line(link, Kind.Effect));
                    }
                }
            }

            if (skill.Specs == null)
            {
                return;
            }
            float basicLife = skill.LevelAt(level)?.Life ?? 0f;
            for (int i = 0; i < skill.Specs.Length; i++)
            {
                // Only spec rows of type 99 are rendered in this loop, each after an empty spacer
                // row.
                if (skill.Specs[i].Item1 != 99)
                {
                    continue;
                }
                lines.Add(new Line(string.Empty, Kind.Effect));
                SpecRow row = RowOf(skill, i, level);
                // Unlike AddLabel5_2, the values get no per-type scaling and are passed with the
                // flag set to true. Each is truncated toward zero to an int and then narrowed to
                // ushort, keeping the low 16 bits, so 12.7 becomes 12.
                string line = Special(basicLife,
                    (ushort)(int)row.V1, (ushort)(int)row.V2, row, skill.ImpactTarget, true,
                    skill.CounterAttackAt(level));
                if (!string.IsNullOrEmpty(line))
                {
                    lines.Add(new Line(line, Kind.Effect));
                }
            }
        }

        private static void AddLabel8(List<Line> lines, RanSkillTable.Skill skill, int index)
        {
            // Empty descriptions add no row. Otherwise the description is added after its holes
            // are filled at this index.
            if (!string.IsNullOrEmpty(skill.Description))
            {
                lines.Add(new Line(FillDescription(skill, index), Kind.Description));
            }
        }

        /// <summary>
        /// Every numeric `%` conversion in a description is an effect slot filled from the
        /// skill's effect codes. A hole whose preceding text names one of these labels
        /// takes that label's effect (the label ending last wins); the other holes take
        /// the remaining codes in order.
        /// </summary>
        private static readonly (string Label, int[] PercentCodes, int[] FlatCodes)[] DescKeys =
        {
            ("เคลื่อนที่", new[] { 114 }, new[] { 114 }),
            ("วิ่ง", new[] { 114 }, new[] { 114 }),
            ("ดีเลย์", new[] { 119 }, new[] { 119 }),
            ("ตีไว", new[] { 118 }, new[] { 118 }),
            ("ตีเร็ว", new[] { 118 }, new[] { 118 }),
            ("ความเร็วโจมตี", new[] { 118, 9 }, new[] { 118 }),
            ("EXP", new[] { 139 }, new[] { 139 }),
            ("ประสบการณ์", new[] { 139 }, new[] { 139 }),
            ("Drop", new[] { 138 }, new[] { 138 }),
            ("ดรอป", new[] { 138 }, new[] { 138 }),
            ("HP", new[] { 14 }, new[] { 14 }),
            ("ป้องกัน", new[] { 10, 4 }, new[] { 4, 10 }),
            ("หลบหลีก", new[] { 2 }, new[] { 2 }),
            ("แม่นยำ", new[] { 1 }, new[] { 1 }),
            ("โจมตี", new[] { 9, 3 }, new[] { 3, 9 }),
            ("ความแรง", new[] { 9, 3 }, new[] { 3, 9 }),
        };

        /// <summary>
        /// The description is returned unchanged when it is empty, has no '%', or the skill has no
        /// specs or addons. Values are chosen against the holes of BaseDescription when present,
        /// then applied by position to the holes of Description.
        /// </summary>
        internal static string FillDescription(RanSkillTable.Skill skill, int index)
        {
            string rendered = skill.Description;
            if (string.IsNullOrEmpty(rendered) || rendered.IndexOf('%') < 0)
            {
                return rendered;
            }
            // raw is only used to choose values; the returned text is built from rendered.
            string raw = !string.IsNullOrEmpty(skill.BaseDescription) ? skill.BaseDescription : rendered;

            // The effect codes the skill carries, specs first, then addons.
            List<int> codes = new();
            List<float> values = new();
            if (skill.Specs != null)
            {
                foreach ((int type, float[] v1, float[] v2) in skill.Specs)
                {
                    float a = At(v1, index), b = At(v2, index);
                    // Spec types are stored as 100 + type, the form DescKeys uses (114 is spec
                    // type 14); addon types are stored as they are. Type 53 takes its second
                    // variable, and every other type takes the first unless it is 0.
                    codes.Add(100 + type);
                    values.Add(type == 53 ? b : (a != 0f ? a : b));
                }
            }
            if (skill.Addons != null)
            {
                foreach (RanSkillTable.Skill.AddonRow addon in skill.Addons)
                {
                    codes.Add(addon.Type);
                    values.Add(addon.VarAt(index));
                }
            }
            if (values.Count == 0)
            {
                return rendered;
            }

            // used is shared by both passes, so extra holes in the rendered text never reuse a
            // value already picked for the base text.
            bool[] used = new bool[values.Count];
            List<(int Value, bool Percent)> fills = new();
            // First pass: each hole in raw picks a slot. A pick of -1 (nothing left) is still
            // recorded so that positions stay aligned.
            foreach (DescHole hole in DescHoles(raw))
            {
                int pick = PickDescValue(hole.Before, hole.Percent, codes, used);
                if (pick >= 0)
                {
                    used[pick] = true;
                }
                fills.Add((pick, hole.Percent));
            }

            StringBuilder sb = new(rendered.Length + 16);
            int cut = 0, filled = 0;
            // Second pass: the nth hole of rendered takes the nth choice. It is treated as a
            // percentage if either text marks it as one.
            foreach (DescHole hole in DescHoles(rendered))
            {
                sb.Append(rendered, cut, hole.Start - cut);
                int pick = -1;
                bool percent = hole.Percent;
                if (filled < fills.Count)
                {
                    pick = fills[filled].Value;
                    percent = fills[filled].Percent || hole.Percent;
                }
                else
                {
                    // Holes beyond the base text's take the next unused value.
                    for (int k = 0; k < values.Count; k++)
                    {
                        if (!used[k])
                        {
                            pick = k;
                            used[k] = true;
                            break;
                        }
                    }
                }
                filled++;
                // With no value to use, the original conversion text is copied unchanged.
                if (pick < 0)
                {
                    sb.Append(rendered, hole.Start, hole.End - hole.Start);
                }
                else
                {
                    float n = Math.Abs(values[pick]);
                    // Percentages of 5 or less are read as fractions, so 0.15 becomes 15, while 8
                    // stays 8.
                    if (percent && n <= 5f)
                    {
                        n *= 100f;
                    }
                    // %f uses its precision, capped at 4; other conversions show no decimals.
                    // "%.1f%%" with 0.125 gives "12.5%%", which the final Replace turns into
                    // "12.5%". Invariant culture keeps '.' as the decimal point.
                    sb.Append(n.ToString("F" + Math.Min(hole.IsFloat ? hole.Prec : 0, 4), CultureInfo.InvariantCulture));
                }
                cut = hole.End;
            }
            sb.Append(rendered, cut, rendered.Length - cut);
            return sb.ToString().Replace("%%", "%");
        }

        /// <summary>
        /// Start is the index of '%' and End is one past the conversion letter, so a trailing "%%"
        /// stays in the surrounding text. Prec is 0 when no precision is given.
        /// </summary>
        private struct DescHole
        {
            public int Start, End, Prec;
            public bool Percent, IsFloat;
            public string Before;
        }

        // Reads each numeric conversion's flags, width and precision as printf does;
        // `%%` is an escaped percent sign.
        private static System.Collections.Generic.IEnumerable<DescHole> DescHoles(string s)
        {
            // segment marks the end of the previous hole. The method is a lazy iterator, so each
            // enumeration rescans the string.
            int segment = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '%')
                {
                    continue;
                }
                // "%%" is skipped as a pair, so its second '%' is not read as the start of a
                // conversion.
                if (i + 1 < s.Length && s[i + 1] == '%')
                {
                    i++;
                    continue;
                }
                int j = i + 1;
                while (j < s.Length && "-+ 0#".IndexOf(s[j]) >= 0) j++;
                while (j < s.Length && char.IsDigit(s[j])) j++;
                int prec = 0;
                if (j < s.Length && s[j] == '.')
                {
                    j++;
                    int start = j;
                    while (j < s.Length && char.IsDigit(s[j])) j++;
                    if (j > start)
                    {
                        prec = int.Parse(s.Substring(start, j - start));
                    }
                }
                // Only d, f, i and u count. Anything else, such as "%s" or a conversion cut off at
                // the end, is skipped without moving segment, so its text stays in the next hole's
                // Before. "%5.2f" gives Prec 2 and IsFloat.
                if (j >= s.Length || "dfiu".IndexOf(s[j]) < 0)
                {
                    continue;
                }
                yield return new DescHole
                {
                    Start = i,
                    End = j + 1,
                    Prec = prec,
                    IsFloat = s[j] == 'f',
                    // A conversion followed by `%%` prints a percentage.
                    Percent = j + 2 < s.Length && s[j + 1] == '%' && s[j + 2] == '%',
                    // The text since the end of the previous hole.
                    Before = s.Substring(segment, i - segment),
                };
                segment = j + 1;
                // Scanning resumes after the conversion letter.
                i = j;
            }
        }

        /// <summary>
        /// Each DescKeys label's last occurrence in the segment is found, ignoring case. The label
        /// ending furthest right wins, and a tie goes to the longer label: in a segment ending
        /// "ความเร็วโจมตี", both that label and "โจมตี" end at the same place, so the longer one
        /// and its codes 118, 9 apply. Percentage holes use the first code list and plain holes the
        /// second, so "โจมตี" prefers 9 then 3 for a percentage and 3 then 9 otherwise.
        /// </summary>
        private static int PickDescValue(string segment, bool percent, System.Collections.Generic.List<int> codes, bool[] used)
        {
            int best = -1, bestLen = 0;
            int[] keyed = null;
            foreach ((string label, int[] pct, int[] flat) in DescKeys)
            {
                int at = segment.LastIndexOf(label, System.StringComparison.OrdinalIgnoreCase);
                if (at >= 0)
                {
                    int end = at + label.Length;
                    if (end > best || (end == best && label.Length > bestLen))
                    {
                        best = end;
                        bestLen = label.Length;
                        keyed = percent ? pct : flat;
                    }
                }
            }
            if (keyed != null)
            {
                // The first unused slot carrying the most preferred code is returned. If none of
                // the preferred codes has an unused slot, the fallback below applies.
                foreach (int code in keyed)
                {
                    for (int a = 0; a < codes.Count; a++)
                    {
                        if (!used[a] && codes[a] == code)
                        {
                            return a;
                        }
                    }
                }
            }
            // Fallback: the first unused slot, in the order specs then addons. Returns -1 when
            // every slot is used.
            for (int a = 0; a < codes.Count; a++)
            {
                if (!used[a])
                {
                    return a;
                }
            }
            return -1;
        }
    }
}
