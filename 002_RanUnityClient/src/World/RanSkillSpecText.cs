using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The per-type effect lines of the skill tooltip: the basic effect, the impact addons, the
    /// spec addons (game text SKILL_SPEC_ADDON_type with the "" / "_1" / "_2" suffix of the values
    /// it carries, as the state blows do) and the skills a skill links to.
    /// </summary>
    public static class RanSkillSpecText
    {
        public static class EM
        {
            public enum STATE_BLOW { BLOW_NONE, BLOW_NUMB, BLOW_STUN, BLOW_STONE, BLOW_BURN, BLOW_FROZEN, BLOW_MAD, BLOW_POISON, BLOW_CURSE }
        }

        /// <summary>One spec row's type and its two values at a level.</summary>
        public struct SpecRow
        {
            public int Type;
            public float V1, V2;
        }

        /// <summary>The spec that names a sub-skill by its ids in the two values.</summary>
        const int SpecSubSkill = 99;

        public static SpecRow RowOf(RanSkillTable.Skill skill, int row, int level)
        {
            var (type, v1, v2) = skill.Specs[row];
            return new SpecRow { Type = type, V1 = At(v1, level), V2 = At(v2, level) };
        }

        /// <summary>A per-level value, clamped into the list; 0 for an empty list.</summary>
        public static float At(float[] values, int level) =>
            values != null && values.Length > 0 ? values[Mathf.Clamp(level, 0, values.Length - 1)] : 0f;

        /// <summary>The display scales of the file's values; 1 (unscaled) where the table has none.</summary>
        public static float ScaleVar1(int specType) => RanItemScales.SpecVar1(specType);
        public static float ScaleVar2(int specType) => RanItemScales.SpecVar2(specType);
        public static float ScaleImpactAddon(int addonType) => RanItemScales.ImpactAddon(addonType);

        static readonly Regex Numbered = new Regex(@"%\d+[%$]");

        /// <summary>Game text takes its arguments by number (%1%, %1$.2f) or in order as printf does.</summary>
        public static string Format(string format, params object[] args) =>
            format != null && Numbered.IsMatch(format) ? RanTextFormat.Boost(format, args) : RanItemCustom.Printf(format, args);

        public static string Fmt(string key, params object[] args) => Format(RanGameText.Get(key), args);

        /// <summary>
        /// The basic effect: a change of HP, MP or SP (basic types 0 to 2) by its value, and how long
        /// it lasts for a skill that is not passive. Null when there is neither.
        /// </summary>
        public static string Basic(int basicType, string role, float life, float value)
        {
            string text = null;
            if (basicType >= 0 && basicType <= 2 && value != 0f)
                text = Format("%s :%2.1f", RanGameWord.Get("SKILL_CDATA_CVL_BASIC_USE_VALUE", 3 + basicType), value);
            if (role != "PASSIVE" && life > 0f)
            {
                string lasts = $"{RanGameText.Get("SKILLFACT_LIFETIME")} {life:0.0}{RanGameWord.Get("WAITSERVER_TIMELEFT_UNIT", 0)}";
                text = text == null ? lasts : text + " / " + lasts;
            }
            return text;
        }

        /// <summary>
        /// One impact addon: its game text SKILL_IMPACT_ADDON_type with the duration and the
        /// magnitude, or, without that text, its name and scaled value as the other raw rows read.
        /// </summary>
        public static string Impact(float life, float value, float realValue, string role, int addonType)
        {
            if (value == 0f) return null;
            string text = RanGameText.GetOrNull("SKILL_IMPACT_ADDON_" + addonType);
            if (text != null) return Format(text, life, Mathf.Abs(realValue));
            return Format("%s :%2.1f", RanComment.GetOrNull("IMPACT_ADDON", addonType) ?? addonType.ToString(), realValue);
        }

        /// <summary>
        /// One spec row. The sub-skill spec is written only in the link block, as the sub-skill's
        /// name; every other spec only outside it.
        /// </summary>
        public static string Special(float life, float v1, float v2, SpecRow row, int impactTarget, bool link,
            RanSkillTable.Skill.CounterAttackRow counter)
        {
            if (row.Type == SpecSubSkill)
                return link ? SkillName((int)v1, (int)v2) : null;
            if (link) return null;
            bool has1 = v1 != 0f, has2 = v2 != 0f;
            string key = "SKILL_SPEC_ADDON_" + row.Type;
            // The magnitudes are shown; the text says which way they go.
            v1 = Mathf.Abs(v1);
            v2 = Mathf.Abs(v2);
            if (has1 && !has2) return Fmt(key + "_1", life, v1);
            if (has2 && !has1) return Fmt(key + "_2", life, v2);
            return Fmt(key, life, v1, v2);
        }

        /// <summary>The skills the spec rows link to at a level, by name.</summary>
        public static List<string> Link(RanSkillTable.Skill skill, int level)
        {
            var names = new List<string>();
            for (int i = 0; i < skill.Specs.Length; i++)
            {
                int id = skill.SpecLinkIdAt(i, level);
                // Packed as the export packs a sub-skill: main id low, sub id high.
                if (id >= 0) names.Add(SkillName(id & 0xFFFF, (id >> 16) & 0xFFFF));
            }
            return names;
        }

        static string SkillName(int mainId, int subId) => RanSkillTable.Get(mainId, subId)?.Name ?? $"{mainId}/{subId}";
    }
}
