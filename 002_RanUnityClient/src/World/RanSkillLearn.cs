/*
 * Judges on the client whether the next rank of a skill can be learned or raised, and why not. It
 * reads the skill's learn rule, the current GameSession values, and the points and money already
 * committed by pending actions. CheckNext stops at the first failed rule and returns it with the
 * step for that rank. RequirementText instead gathers every missing requirement into one " /
 * "-joined string, using the same StatsMet and PrerequisiteMet tests. RefusalText turns a Check
 * code back into a translated message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>ตัดสินว่า "เรียน/อัปสกิล" นี้ผ่านเงื่อนไขหรือยัง + ค่าธรรมเนียม
    /// เซิร์ฟจะตัดสินซ้ำเองอยู่แล้ว — นี่ไว้กันกดแล้วเสียเวลา + แสดงผลให้เห็นก่อน
    ///
    /// แหล่งข้อมูล: <see cref="RanSkillTable.LearnRule"/> ของสกิล</summary>
    public static class RanSkillLearn
    {
        /// <summary>
        /// RefusalText receives the code as an int and casts it, so the numbers matter: NotMoney is
        /// pinned to 100, which makes NeedScroll 101.
        /// </summary>
        public enum Check
        {
            Ok,
            Max,              // สูงสุดแล้ว (rank >= 9)
            NotTerm,          // ยังไม่ผ่านเงื่อนไข
            NotClass,         // เรียนได้เฉพาะอาชีพ
            NotBright,        // สว่าง/มืด
            Already,          // เรียนแล้ว
            Unknown,          // ไม่มีข้อมูลสกิล
            NotLevel,         // ReqLevel
            NotStats,         // ReqPow/Str/Spi/Dex/Sta
            NotPrerequisite,  // ReqSkillMain/Sub/Lvl
            NotSkillPoint,    // ReqSkillPoint — ใช้แต้มคงเหลือ
            NotMoney = 100,   // ไม่พอจ่าย Money
            NeedScroll,       // ต้องใช้ม้วน
        }

        /// <summary>
        /// This ceiling applies to every learned skill, even when the skill's own MaxLevel is
        /// higher.
        /// </summary>
        public const int MaxLevel = 9;
        /// <summary>
        /// Stays null until the first Purchasable call, then is cached for the rest of the run.
        /// Each key packs MainId into the low 16 bits and SubId above them, so mainId 5, subId 3
        /// gives 5 | (3 &lt;&lt; 16) = 196613.
        /// </summary>
        static HashSet<int> purchase;
        static bool Purchasable(RanUnityClient.World.RanSkillTable.Skill skill)
        {
            if (purchase == null)
            {
                purchase = new HashSet<int>();
                // If the resource is missing the set stays empty and is not reloaded. Purchasable
                // is then false for every skill, so any unlearned skill reports NeedScroll.
                var asset = Resources.Load<TextAsset>("Data/skill_purchase");
                if (asset != null)
                    foreach (Match m in Regex.Matches(asset.text, @"""mainId""\s*:\s*(\d+)\s*,\s*""subId""\s*:\s*(\d+)"))
                        purchase.Add(int.Parse(m.Groups[1].Value) | (int.Parse(m.Groups[2].Value) << 16));
            }
            return purchase.Contains(skill.MainId | (skill.SubId << 16));
        }

        /// <summary>ระดับถัดไปที่กดได้ (rank 0 = ยังไม่เรียน)</summary>
        public static Check CheckNext(RanUnityClient.World.RanSkillTable.Skill skill, int rank, int spentPoints, long spentMoney, out RanUnityClient.World.RanSkillTable.LearnStep step)
        {
            // Every early exit, Unknown or Max, leaves step null. Callers get a step only once a
            // rank step was found.
            step = null;
            if (skill == null) return Check.Unknown;
            var rule = skill.Learn;
            if (rule == null || rule.Steps == null || rule.Steps.Length == 0) return Check.Unknown;
            // ── สถานะ "สูงสุด" (ยังไม่เรียน → ยังเรียนได้ แม้ MaxLevel ของสกิล = 0)
            if (rank > 0 && rank >= MaxLevel) return Check.Max;
            // Both Max tests need rank > 0, so an unlearned skill can still be learned even when
            // its MaxLevel is 0.
            if (rank > 0 && rank >= skill.MaxLevel) return Check.Max;
            // Returns the step for moving past the given rank. A null result means the rule has no
            // further step, which is treated as Max.
            step = rule.StepFor(rank);
            if (step == null) return Check.Max;

            // Each bit stands for one class index, and a mask of 0 allows every class. For
            // example, mask 0b0101 with ClassIndex 1 gives 0b0101 & 0b0010 = 0, so the result is
            // NotClass.
            if (rule.ClassMask != 0
                && (rule.ClassMask & (1 << GameSession.ClassIndex)) == 0)
                return Check.NotClass;
            // A Bright value of 2 accepts either side.
            if (rule.Bright != 2 && GameSession.Bright != rule.Bright) return Check.NotBright;

            // Points already committed this session are deducted first. With SkillPoint 10,
            // spentPoints 4 and Skp 7, only 6 remain, which is below 7, so the result is
            // NotSkillPoint.
            if (GameSession.SkillPoint - spentPoints < step.Skp) return Check.NotSkillPoint;
            if (GameSession.Level < step.Level) return Check.NotLevel;
            if (!StatsMet(rule, step)) return Check.NotStats;
            if (rule.HasPrerequisite && !PrerequisiteMet(rule, step)) return Check.NotPrerequisite;

            // The scroll and purchase-list test only runs for the first learn, at rank 0.
            if (rank == 0 && (rule.UseScroll || !Purchasable(skill))) return Check.NeedScroll;
            if (GameSession.Money - spentMoney < rule.Money) return Check.NotMoney;

            return Check.Ok;
        }

        /// <summary>เงื่อนไขที่ยังขาดก่อนเรียน/อัป — null = ผ่าน · มี = บอกว่า **ขาดอะไร**
        /// คั่นแต่ละข้อด้วย " / "</summary>
        public static string RequirementText(RanUnityClient.World.RanSkillTable.Skill skill, int rank, int spentPoints)
        {
            // Returns null both when nothing is missing and when no rule or step exists.
            if (skill?.Learn == null) return null;
            var rule = skill.Learn;
            var step = rule.StepFor(rank);
            if (step == null) return null;

            var list = new List<string>();
            if (GameSession.Level < step.Level) list.Add(Tr.F("เลเวล {0}", step.Level));
            if (GameSession.SkillPoint - spentPoints < step.Skp) list.Add(Tr.F("แต้มสกิล {0}", step.Skp));
            if (!StatsMet(rule, step)) list.Add(StatText(rule, step));
            if (rule.HasPrerequisite && !PrerequisiteMet(rule, step))
            {
                var pre = RanUnityClient.World.RanSkillTable.Get(rule.RequiresMain, rule.RequiresSub);
                string name = pre != null ? pre.Name : Tr.T("สกิลก่อนหน้า");
                // PrerequisiteMet needs a level strictly above SkillLvl, so the level shown is
                // SkillLvl + 1.
                list.Add($"{name} Lv.{step.SkillLvl + 1}");
            }
            if (rank == 0 && rule.UseScroll) list.Add(Tr.T("ม้วนคัมภีร์สกิล"));
            if (GameSession.Money < rule.Money) list.Add(Tr.F("เงิน {0:N0}", rule.Money));

            return list.Count == 0 ? null : string.Join(" / ", list);
        }

        // OnlyOneStats: ผ่านเมื่อค่าใดค่าหนึ่งที่กำหนดไว้เกินเกณฑ์ · ไม่งั้นต้องถึงทุกค่า
        static bool StatsMet(RanUnityClient.World.RanSkillTable.LearnRule rule, RanUnityClient.World.RanSkillTable.LearnStep step)
        {
            int pow = GameSession.SumPow, str = GameSession.SumStr, spi = GameSession.SumSpi, dex = GameSession.SumDex, sta = GameSession.SumSta;
            // In OnlyOneStats mode, a stat passes only when it strictly exceeds its nonzero
            // requirement. With Pow 30 required, Pow 30 fails and Pow 31 passes. Otherwise every
            // stat must reach its value, and a requirement of zero counts as met.
            if (rule.OnlyOneStats)
            {
                if (!step.HasStatRequirement) return true;
                if (dex > step.Dex && step.Dex != 0) return true;
                if (pow > step.Pow && step.Pow != 0) return true;
                if (spi > step.Spi && step.Spi != 0) return true;
                if (sta > step.Sta && step.Sta != 0) return true;
                if (str > step.Str && step.Str != 0) return true;
                return false;
            }
            return dex >= step.Dex && pow >= step.Pow && spi >= step.Spi && sta >= step.Sta && str >= step.Str;
        }

        static bool PrerequisiteMet(RanUnityClient.World.RanSkillTable.LearnRule rule, RanUnityClient.World.RanSkillTable.LearnStep step)
            => GameSession.SkillLevel(rule.RequiresMain, rule.RequiresSub) > step.SkillLvl;

        /// <summary>
        /// Lists stat requirements, with Sta labelled "Stm". When OnlyOneStats is set and more than
        /// one stat is shown, a suffix marks that any one of them is enough.
        /// </summary>
        static string StatText(RanUnityClient.World.RanSkillTable.LearnRule rule, RanUnityClient.World.RanSkillTable.LearnStep step)
        {
            var parts = new List<string>();
            Add("Pow", GameSession.SumPow, step.Pow);
            Add("Str", GameSession.SumStr, step.Str);
            Add("Spi", GameSession.SumSpi, step.Spi);
            Add("Dex", GameSession.SumDex, step.Dex);
            Add("Stm", GameSession.SumSta, step.Sta);
            string line = string.Join(" ", parts);
            if (rule.OnlyOneStats && parts.Count > 1) line = Tr.F("{0} (อย่างใดอย่างหนึ่ง)", line);
            return line;

            void Add(string label, int have, int need)
            {
                if (need == 0) return;
                // OnlyOneStats: แสดงทุกค่าที่กำหนด · ไม่งั้นแสดงเฉพาะค่าที่ยังไม่ถึง
                if (!rule.OnlyOneStats && have >= need) return;
                parts.Add($"{label} {need}");
            }
        }

        /// <summary>
        /// Any code without its own case, including Ok, falls to the generic failure message.
        /// </summary>
        public static string RefusalText(int check)
        {
            switch ((Check)check)
            {
                case Check.Max:             return Tr.T("สกิลนี้อยู่ระดับสูงสุดแล้ว");
                case Check.NotLevel:        return Tr.T("เลเวลตัวละครยังไม่ถึงเงื่อนไขที่กำหนด");
                case Check.NotStats:        return Tr.T("ค่าสเตตัส (POW/DEX/SPI/STR/STM) ยังไม่ถึงตามที่ต้องการ");
                case Check.NotPrerequisite: return Tr.T("ต้องอัปเลเวลของสกิลก่อนหน้าให้ถึงตามที่กำหนดก่อน");
                case Check.NotSkillPoint:   return Tr.T("แต้มสกิล (Skill Point) ไม่เพียงพอ");
                case Check.NotTerm:         return Tr.T("ยังไม่ผ่านเงื่อนไขการเรียนสกิล");
                case Check.NotClass:        return Tr.T("ไม่ใช่สกิลของอาชีพนี้");
                case Check.NotBright:       return Tr.T("ฝ่าย (สว่าง/มืด) ไม่ตรงกับสกิลนี้");
                case Check.Already:         return Tr.T("เรียนสกิลนี้ไปแล้ว");
                case Check.NotMoney:        return Tr.T("เงินในตัวไม่พอสำหรับค่าธรรมเนียมการอัปสกิล");
                case Check.NeedScroll:      return Tr.T("ต้องใช้ม้วนคัมภีร์สกิล");
                case Check.Unknown:         return Tr.T("ไม่พบข้อมูลสกิลนี้");
                default:                    return Tr.T("เรียน/อัปสกิลไม่สำเร็จ");
            }
        }
    }
}
