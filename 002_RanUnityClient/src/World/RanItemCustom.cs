/*
 * Works out item stats on the client from the random options and grind grades the server sends,
 * and decides whether an item can be ground (enhanced) and at what cost, odds and message. Option
 * values are read from the owned item's slots by GetOptValue and feed the base-stat methods. Grade
 * totals come from GradeDamageTotal/GradeDefenseTotal and feed the per-grade bonus methods through
 * the level tables of RanItemLevel.Info. GetDamage, GetDefense and GetMaDamage add base and bonus
 * together. ConditionCheck combines GetGrade, RemodelOf and ConsumeNum into a result that
 * ConditionText turns into a message through Printf. The class is static and keeps no mutable
 * state.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using RanUnityClient;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// 아이템 옵션/강화(연마) 처리.
    /// 서버는 랜덤옵션/연마단계 값만 주고, 실제 수치 계산은 클라이언트가 한다
    /// (GetOptValue / GetGradeDamage / GetGradeDefense / GetGradeResist).
    /// </summary>
    public static class RanItemCustom
    {
        public const bool R75AnyItemToMax = true;

        // ---- 연마 가능 종류 (ServerDefine.h EM_GRIND_TYPE) ----
        public const int GrindNone = 0, GrindDamage = 1, GrindDefense = 2, GrindResistFire = 3, GrindResistSpirit = 7;
        /// <summary>
        /// Grinder tiers of a stone. ConditionCheck needs GrinderHigh or better from grade 4 and
        /// GrinderTop from grade 9.
        /// </summary>
        public const int GrinderNormal = 0, GrinderHigh = 1, GrinderTop = 2;
        /// <summary>
        /// Stone class: ClassArm stones work only on damage-remodel items, ClassCloth stones only
        /// on defence/resist items.
        /// </summary>
        public const int ClassArm = 0, ClassCloth = 1;
        /// <summary>
        /// GetOptValue reads only the first OptionSlots entries, while HasRandomOptions checks
        /// every entry of the array.
        /// </summary>
        public const int OptionSlots = 4;
        /// <summary>
        /// Addon type whose values GetMaDamageBase sums to get the magic-attack base.
        /// </summary>
        private const int AddonMa = 16; // ADDON_MA — 마법공격력 인챈트 대상
        /// <summary>
        /// Values of Item.ReModel. RemodelOf falls back to the item's damage fields when ReModel
        /// holds any other value.
        /// </summary>
        public const int RemodelNone = 0, RemodelDamage = 1, RemodelDefenceAndResist = 2;

        /// <summary>「+N 이름」 — 연마단계가 1 이상일 때만 붙는다 (인벤토리·강화 창 표시)</summary>
        public static string GradedName(string name, int grade)
        {
            return grade <= 0 ? name : string.Format("+{0} {1}", grade, name);
        }

        public static string GradedName(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            // Uses the larger of the damage and defense grade totals, so armour and weapons both
            // show their main grade.
            return GradedName(item.Name, GetGrade(owned, GrindNone, item));
        }

        /// <summary>
        /// 옵션값 — 옵션 슬롯에서 같은 타입을 찾아 값을 읽는다. 없으면 0.
        /// </summary>
        public static float GetOptValue(GameSession.OwnedItem owned, int type)
        {
            GameSession.ItemOption[] opts = owned.Options;
            if (opts == null) return 0f;
            // The first slot whose type matches wins. RanRandomOptType.Read converts the stored
            // raw value for that type into the usable number.
            for (int i = 0; i < opts.Length && i < OptionSlots; i++)
            {
                if (opts[i].Type == type)
                    return RanRandomOptType.Read(type, opts[i].Value);
            }
            return 0f;
        }

        /// <summary>랜덤옵션이 하나라도 붙어 있으면 true</summary>
        public static bool HasRandomOptions(GameSession.OwnedItem owned)
        {
            // A slot counts as filled when its type is non-zero; an array that is null or all
            // zeros gives false.
            GameSession.ItemOption[] opts = owned.Options;
            if (opts == null) return false;
            for (int i = 0; i < opts.Length; i++)
                if (opts[i].Type != 0) return true;
            return false;
        }

        /// <summary>GetGradeDamage가 쓰는 단계값 — OPT_GRADE_DAMAGE/OPT_GRADE_DEFENSE 가산 + 레벨 상한 클램프</summary>
        public static int GradeDamageTotal(GameSession.OwnedItem owned, RanItemLevel.Info lvl)
        {
            // Option type 12 adds to the server grade. Both parts and the sum are cast to byte, so
            // the total stays within 0..255 before the MaxGrade clamp. Example: grade 8 plus
            // option 3 gives 11, clamped to 10 if MaxGrade is 10.
            int v = (byte)(owned.GradeDamage + (byte)GetOptValue(owned, 12));
            return v > lvl.MaxGrade ? lvl.MaxGrade : v;
        }
        public static int GradeDefenseTotal(GameSession.OwnedItem owned, RanItemLevel.Info lvl)
        {
            int v = (byte)(owned.GradeDefense + (byte)GetOptValue(owned, 13));
            return v > lvl.MaxGrade ? lvl.MaxGrade : v;
        }

        /// <summary>
        /// 연마 단계 — 기본(무기=공격, 방어구=방어, 몇 단계 중 큰 쪽).
        /// Grind_Damage/Grind_Defense 는 옵션 가산을 합한 값을, 저항은 서버 값(GradeResist)을 반환한다.
        /// </summary>
        public static int GetGrade(GameSession.OwnedItem owned, int grindType, RanItemTable.Item item = null)
        {
            // Without a definition the item is looked up by MainId/SubId. When that lookup fails
            // too, the level-0 table supplies MaxGrade.
            if (item == null) item = RanItemTable.Get(owned.MainId, owned.SubId);
            RanItemLevel.Info info = RanItemLevel.Get(item != null ? item.Level : 0);
            switch (grindType)
            {
                // GrindNone asks for the larger of the two totals. Every grind type other than
                // damage and defense returns the stored resist grade from ResistOf, with no clamp.
                case GrindNone: return Mathf.Max(GradeDamageTotal(owned, info), GradeDefenseTotal(owned, info));
                case GrindDamage: return GradeDamageTotal(owned, info);
                case GrindDefense: return GradeDefenseTotal(owned, info);
                default: return owned.ResistOf(grindType);
            }
        }

        /// <summary>인벤 표시 단계 — 착용 아이템만, 공격/방어 단계 중 큰 쪽</summary>
        public static int DisplayGrade(GameSession.OwnedItem owned)
        {
            // Items that are not wearable, or missing from the table, always show grade 0.
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            return item != null && item.IsWearable ? GetGrade(owned, GrindNone, item) : 0;
        }

        /// <summary>연마 단계에 따른 공격력 추가값 — 4단계까지 단계당 고정값, 그 위는 기본값 비율, 10단계부터 고단계 배율</summary>
        public static int GetGradeDamage(GameSession.OwnedItem owned, RanItemTable.Item item, RanItemLevel.Info lvl)
        {
            // GradeDamageTotal has already clamped to MaxGrade, so the 200 cap below only matters
            // if MaxGrade exceeds it.
            int grade = GradeDamageTotal(owned, lvl);
            if (grade > 200) grade = 200;   // 200은 특별
            if (grade <= 0) return 0;

            // 10단계 이상 — 기본값의 5배 비율 + 4단계 고정값에 고단계 배율을 곱한다
            // 마법공격력(ADDON_MA)까지 포함해 큰 쪽을 기본값으로 쓴다
            if (grade > 9)
            {
                // over is 0 at grade 10, 1 at grade 11, and so on, and indexes the high-grade rate
                // table through HighRate.
                int over = grade - 9 - 1;   // 10단계가 0
                // Base is the larger of max physical damage and magic-attack base. Example: base
                // 100, DamageRateByGrade 10, DamageByGrade 3, grade 11 with table[1]=1.5:
                // 100*10*5/100=50, plus 12 is 62, times 1.5 is 93.
                ushort cell = (ushort)((ushort)((ushort)(Mathf.Max(GetDamageBase(owned, item).Item2, GetMaDamageBase(owned, item)) * lvl.DamageRateByGrade * 5f / 100f)
                    + lvl.DamageByGrade * 4) * HighRate(lvl.DamageRateByHighGrade, over));
                // A second candidate is nine flat steps scaled by the same rate. With the numbers
                // above, 27*1.5 truncates to 40, so the method returns 93.
                uint value = (uint)(lvl.DamageByGrade * 9);
                value = (ushort)((float)value * HighRate(lvl.DamageRateByHighGrade, over));
                if (value > 0xffff) value = 0xffff;
                return Mathf.Max(cell, (int)value);
            }

            // 5~9단계 — 4단계를 넘는 단계마다 기본값의 DamageRateByGrade% 씩 늘어난다
            if (grade > 4)
            {
                // Example: grade 6 gives over 2. Base 100 at rate 10 adds 20 on top of 4*3=12,
                // giving 32, which beats the flat 6*3=18.
                int over = grade - 4;
                ushort cell = (ushort)((ushort)(Mathf.Max(GetDamageBase(owned, item).Item2, GetMaDamageBase(owned, item)) * lvl.DamageRateByGrade * over * 0.01f)
                    + lvl.DamageByGrade * 4);
                int value = Mathf.Min(0xffff, lvl.DamageByGrade * grade);
                return Mathf.Max(cell, value);
            }

            // Grades 1..4 are purely flat, DamageByGrade per grade, capped at 0xffff.
            return Mathf.Min(0xffff, lvl.DamageByGrade * grade);
        }

        /// <summary>
        /// 연마 단계에 따른 방어력 추가값 — 4단계까지 단계당 고정값, 그 위는 기본값 비율, 10단계부터 고단계 배율.
        /// </summary>
        public static int GetGradeDefense(GameSession.OwnedItem owned, RanItemTable.Item item, RanItemLevel.Info lvl)
        {
            // GradeDefenseTotal already applies MaxGrade, so the clamp on the next line repeats
            // it.
            int grade = GradeDefenseTotal(owned, lvl);
            if (grade > lvl.MaxGrade) grade = lvl.MaxGrade;
            if (grade <= 0) return 0;

            // 10단계 이상 — 기본값의 5배 비율 + 4단계 고정값에 고단계 배율을 곱한다
            if (grade > 9)
            {
                int over = grade - 9 - 1;   // 10단계가 0
                // Same shape as the damage formula but uses only GetDefenseBase. Negative base
                // defense is floored at 0 before scaling, so it cannot reduce the bonus.
                ushort cell = (ushort)((ushort)((ushort)((ushort)Mathf.Max(0, GetDefenseBase(owned, item)) * lvl.DefenceRateByGrade * 5f * 0.01f)
                    + lvl.DefenceByGrade * 4) * HighRate(lvl.DefenceRateByHighGrade, over));
                ushort value = (ushort)(lvl.DefenceByGrade * 9);
                value = (ushort)(value * HighRate(lvl.DefenceRateByHighGrade, over));
                return Mathf.Max(cell, value);
            }

            // 5~9단계 — 4단계를 넘는 단계마다 기본값의 DefenceRateByGrade% 씩 늘어난다
            if (grade > 4)
            {
                int over = grade - 4;
                // Grades 5..9 return the larger of the percentage-of-base bonus plus four flat
                // steps and the plain flat bonus DefenceByGrade*grade.
                return Mathf.Max((ushort)((ushort)((ushort)Mathf.Max(0, GetDefenseBase(owned, item)) * lvl.DefenceRateByGrade * over * 0.01f)
                    + lvl.DefenceByGrade * 4), lvl.DefenceByGrade * grade);
            }

            return lvl.DefenceByGrade * grade;
        }

        /// <summary>고단계 배율 — table[over], 범위 밖이거나 0 이하이면 1.0</summary>
        private static float HighRate(float[] table, int over)
        {
            // Falls back to 1.0 when the table is null, the index is out of range, or the entry is
            // zero, negative or NaN; the !(x > 0) form also catches NaN.
            return table == null || over < 0 || over >= table.Length || !(table[over] > 0f) ? 1f : table[over];
        }

        /// <summary>연마 단계에 따른 속성저항 추가값 — 등급 테이블을 보지 않고 순위별 고정값</summary>
        public static int GetGradeResist(GameSession.OwnedItem owned, int grindType, RanItemLevel.Info lvl)
        {
            // Only grind types from GrindResistFire through GrindResistSpirit have a resist bonus;
            // damage, defense and none give 0.
            if (grindType < GrindResistFire || grindType > GrindResistSpirit) return 0; // 화 빙 전 독 정
            // Resist grade is capped at 200, then multiplied by the per-type fixed amount from the
            // level info.
            int grade = Mathf.Min((int)owned.ResistOf(grindType), 200);
            return lvl.ResistByGrade(grindType) * grade;
        }

        /// <summary>
        /// 기본 공격력(최소, 최대) — 랜덤옵션 반영.
        /// lvlUpAp/DpPerLevel은 아이템 레벨 상승치(보통 0). 연마는 포함 않음(서버 표시값 = 기본 + 연마).
        /// level -1이면 상승치 없음.
        /// </summary>
        public static (int, int) GetDamageBase(GameSession.OwnedItem owned, RanItemTable.Item item, float lvlUpAp = 0f, int level = -1)
        {
            // The table values are clamped only on this path; the level-up branch below reads the
            // raw DamageMin/DamageMax again.
            int min = Mathf.Clamp(item.DamageMin, 0, 0xffff);
            int max = Mathf.Clamp(item.DamageMax, 0, 0xffff);
            float addD = GetOptValue(owned, 1);
            float pstD = GetOptValue(owned, 18);
            // Level scaling applies only when option type 1 is non-zero and a level is given.
            // Example: min 10, max 20, lvlUpAp 2, level 5, option 50 gives 10+2*5*0.5=15 and 25.
            if (addD != 0f && level != -1)
            {
                min = (ushort)(item.DamageMin + lvlUpAp * level * (addD * 0.01f));
                max = (ushort)(item.DamageMax + lvlUpAp * level * (addD * 0.01f));
            }
            // Option type 18 is a flat addition. After it both ends are kept at least 1, so a
            // negative option cannot drop damage to zero; 15/25 plus 3 becomes 18/28.
            if (pstD != 0f)
            {
                int add = (int)pstD;
                min = Mathf.Clamp(min + add, 1, 0xffff);
                max = Mathf.Clamp(max + add, 1, 0xffff);
            }
            return (min, max);
        }

        public static int GetMaDamageBase(GameSession.OwnedItem owned, RanItemTable.Item item)
        {
            int ma = 0;
            // Every addon of type AddonMa adds to the sum; the total is then held within
            // 0..0xffff.
            for (int i = 0; i < item.Addons.Length; i++)
            {
                RanItemTable.Item.Addon a = item.Addons[i];
                if (a.Type == AddonMa) ma += (int)a.Value;
            }
            ushort addMa = (ushort)Mathf.Clamp(ma, 0, 0xffff);
            float ratio = GetOptValue(owned, 1);
            float add = GetOptValue(owned, 18) + GetOptValue(owned, 29);
            // Option 1 is applied as a percentage and options 18 and 29 as flat additions.
            // Example: 100 MA with ratio 20 becomes 120, plus 5 becomes 125.
            if (ratio != 0f || add != 0f)
            {
                addMa = (ushort)(addMa * (100f + ratio) / 100f);
                addMa = (ushort)Mathf.Clamp(addMa + (int)add, 0, 0xffff);
            }
            return addMa;
        }

        public static int GetDefenseBase(GameSession.OwnedItem owned, RanItemTable.Item item, float lvlUpDp = 0f, int level = -1)
        {
            // Defense is handled as a 16-bit signed value, so the table value is clamped to short
            // range first.
            short defense = (short)Mathf.Clamp(item.Defense, short.MinValue, short.MaxValue);
            float ratio = GetOptValue(owned, 2);
            float add = GetOptValue(owned, 19);
            short before = defense;
            if (ratio != 0f || add != 0f)
            {
                // Level scaling needs level >= 0 and uses option type 2 as a percentage of
                // lvlUpDp*level.
                float addDef = level >= 0 ? lvlUpDp * level * (ratio * 0.01f) : 0f;
                defense = (short)(defense + add + addDef);
                // A non-zero ratio always changes defense by at least one. Example: defense 50,
                // ratio 10, no level and no flat add leaves 50, which is then bumped to 51.
                if (before == defense && ratio != 0f) defense++;
            }
            return defense;
        }

        public static (int, int) GetDamage(GameSession.OwnedItem owned, RanItemTable.Item item, float lvlUpAp = 0f, int level = -1)
        {
            RanItemLevel.Info lvl = RanItemLevel.Get(item.Level);
            (int min, int max) = GetDamageBase(owned, item, lvlUpAp, level);
            // The same grade bonus is added to both ends of the damage range.
            int plus = GetGradeDamage(owned, item, lvl);
            return (min + plus, max + plus);
        }

        public static int GetDefense(GameSession.OwnedItem owned, RanItemTable.Item item, float lvlUpDp = 0f, int level = -1)
        {
            // Defense shown is the option-adjusted base plus the grade bonus from the item's level
            // table.
            return GetDefenseBase(owned, item, lvlUpDp, level) + GetGradeDefense(owned, item, RanItemLevel.Get(item.Level));
        }

        public static int GetMaDamage(GameSession.OwnedItem owned, RanItemTable.Item item)
        {
            // Magic attack gets the same grade bonus as physical damage, since GetGradeDamage
            // already uses the larger of the two bases.
            return GetMaDamageBase(owned, item) + GetGradeDamage(owned, item, RanItemLevel.Get(item.Level));
        }

        public static int GetHitRate(GameSession.OwnedItem owned, RanItemTable.Item item)
        {
            short hit = (short)Mathf.Clamp(item.HitRate, short.MinValue, short.MaxValue);
            float ratio = GetOptValue(owned, 3);
            float add = GetOptValue(owned, 20);
            // Option 3 is added as a plain number, not a percentage, truncating after each step.
            // Example: hit 30, ratio 2.5 and add 4 give 32 and then 36.
            if (ratio != 0f || add != 0f) hit = (short)((short)(hit + ratio) + (short)add);
            return hit;
        }

        public static int GetAvoidRate(GameSession.OwnedItem owned, RanItemTable.Item item)
        {
            short avoid = (short)Mathf.Clamp(item.AvoidRate, short.MinValue, short.MaxValue);
            float ratio = GetOptValue(owned, 4);
            float add = GetOptValue(owned, 21);
            // Avoid rate follows the same pattern with option types 4 and 21.
            if (ratio != 0f || add != 0f) avoid = (short)((short)(avoid + ratio) + (short)add);
            return avoid;
        }

        /// <summary>아이템의 연마 분류 — ReModel 또는 공격/방어력 보유로 1=공격(무기형), 2=방어(방어구형), 0=불가</summary>
        public static int RemodelOf(RanItemTable.Item item)
        {
            // An explicit damage or defence/resist marker is trusted as is, and RemodelNone blocks
            // grinding.
            if (item.ReModel == RemodelDamage || item.ReModel == RemodelDefenceAndResist) return item.ReModel;
            if (item.ReModel == RemodelNone) return RemodelNone;
            // For any other ReModel value, an item with no damage range is treated as armour, and
            // all others as weapons.
            if (item.DamageMin == 0 && item.DamageMax == 0) return RemodelDefenceAndResist;
            return RemodelDamage;
        }

        /// <summary>연마 가능 조건 검사</summary>
        public static RanGrindingCondition ConditionCheck(GameSession.OwnedItem target, RanItemTable.Item targetDef,
            RanItemTable.Item stone, int stoneCount)
        {
            if (targetDef == null) return RanGrindingCondition.NoItem;
            // Stones carrying a grind option file are not judged locally; the caller must ask the
            // server.
            if (!string.IsNullOrEmpty(stone.GrindOptionFile)) return RanGrindingCondition.AskServer;

            // 연마석 종류와 대상의 현재 단계
            RanItemLevel.Info lvl = RanItemLevel.Get(targetDef.Level);
            int grindType = stone.GrindType;
            int grinderType = stone.GrinderType;
            int grindClass = stone.GrindClass;
            int grade = GetGrade(target, grindType, targetDef);

            // Only items with TypeId 0 can be remodeled; every other type ends as NoItem on the
            // next line.
            int remodel = targetDef.TypeId == 0 ? RemodelOf(targetDef) : RemodelNone;
            if (RemodelDamage != remodel && RemodelDefenceAndResist != remodel) return RanGrindingCondition.NoItem;

            // A grade of 200 or more is reported as maxed before the class checks run.
            if (200 <= grade) return RanGrindingCondition.Max;

            // Weapons accept only damage stones of ClassArm. Armour accepts defense or resist
            // types (2..7) of ClassCloth.
            if (RemodelDamage == remodel)
            {
                if (GrindDamage != grindType || ClassArm != grindClass) return RanGrindingCondition.DefClass;
            }
            else if (grindType < GrindDefense || grindType > GrindResistSpirit || ClassCloth != grindClass)
            {
                return RanGrindingCondition.DefClass;
            }
            if (grade < 0) return RanGrindingCondition.Min;
            // Damage and defense are bounded by MaxGrade and resists by MaxResist.
            int maxGrade = (GrindDamage == grindType || GrindDefense == grindType) ? lvl.MaxGrade : lvl.MaxResist;
            if (grade >= maxGrade) return RanGrindingCondition.Max;
            if (200 <= grade) return RanGrindingCondition.DefClass;    // 200은 특별단계

            // From grade 9 only a top grinder works, and grades 4..8 need at least a high grinder.
            // Example: a normal grinder at grade 5 gives NotHigh.
            if (9 <= grade && GrinderTop != grinderType) return RanGrindingCondition.NotBest;
            if (4 <= grade && grade < 9 && GrinderHigh > grinderType) return RanGrindingCondition.NotHigh;

            // A cost of 0 means the high-grade cost table has no entry for this grade, which is
            // reported as Failed.
            int need = ConsumeNum(target, targetDef, stone);
            if (need == 0) return RanGrindingCondition.Failed;
            if (need > stoneCount) return RanGrindingCondition.NotNum;
            return RanGrindingCondition.Success;
        }

        /// <summary>현재 단계를 올리는 데 필요한 연료석 개수 (OPT_ADD.GetConsumeNum)</summary>
        public static int ConsumeNum(GameSession.OwnedItem target, RanItemTable.Item targetDef, RanItemTable.Item stone)
        {
            if (targetDef == null) return 0;
            RanItemLevel.Info lvl = RanItemLevel.Get(targetDef.Level);
            int grade = GetGrade(target, stone.GrindType, targetDef);
            // Below grade 9 one stone is always enough. From 9 the cost comes from
            // UseItemCountByHighGrade[grade-9], so grade 9 uses the first entry.
            if (grade >= 9)
            {
                int idx = grade - 9;
                // Past the end of the table the method returns 0, which ConditionCheck treats as
                // Failed.
                if (idx >= lvl.UseItemCountByHighGrade.Length) return 0;
                return lvl.UseItemCountByHighGrade[idx];
            }
            return 1;
        }

        /// <summary>해당 단계의 강화 성공 확률 % (현재 단계 4 미만은 100%, 그 이상은 단계별 성공률 테이블)</summary>
        public static float SuccessRate(RanItemTable.Item targetDef, int grade)
        {
            RanItemLevel.Info lvl = RanItemLevel.Get(targetDef != null ? targetDef.Level : 0);
            // Grades outside the table give 0%. Grades 0..3 always succeed, and higher ones read
            // the table capped at 100.
            if (grade < 0 || grade >= lvl.SuccessRateByGrade.Length) return 0f;
            return grade >= 4 ? Mathf.Min(100f, lvl.SuccessRateByGrade[grade]) : 100f;
        }

        /// <summary>강화 시 아이템이 소멸할 확률 % (실패확률 × 리셋확률 × 소멸확률)</summary>
        public static float BreakChance(RanItemTable.Item targetDef, int grade, int axis)
        {
            // Only damage and defense grinding can destroy an item, and only when the level allows
            // termination and the grade is 4 or more.
            if (targetDef == null || axis != GrindDamage && axis != GrindDefense) return 0f;
            RanItemLevel.Info lvl = RanItemLevel.Get(targetDef.Level);
            if (!lvl.TerminateItem || grade < 4) return 0f;
            if (grade < 0 || grade >= lvl.ResetRateByGrade.Length) return 0f;
            float fail = 100f - Mathf.Min(100f, lvl.SuccessRateByGrade[grade]);
            if (fail <= 0f) return 0f;
            float reset = Mathf.Clamp(lvl.ResetRateByGrade[grade], 0f, 100f);
            float term = Mathf.Clamp(lvl.TerminateRateByGrade[grade], 0f, 100f);
            // Example: success 60 gives fail 40; reset 50% and terminate 20% give 40*0.5*0.2 = 4%
            // chance to destroy.
            return fail * (reset / 100f) * (term / 100f);
        }

        /// <summary>연마 불가 사유 문구</summary>
        public static string ConditionText(RanGrindingCondition cond, int need = 0)
        {
            switch (cond)
            {
                case RanGrindingCondition.TlGrindEnchant: return RanGameText.Get("TEMP_ENCHANT_NOT_ITEM");
                case RanGrindingCondition.NoItem: return RanGameText.Get("GRINDING_NOITEM");
                case RanGrindingCondition.Max: return RanGameText.Get("GRINDING_MAX");
                case RanGrindingCondition.NotBest: return RanGameText.Get("GRINDING_NOT_BEST");
                case RanGrindingCondition.NotHigh: return RanGameText.Get("GRINDING_NOT_HIGH");
                case RanGrindingCondition.NotBestItem: return RanGameText.Get("GRINDING_NOT_BESTITEM");
                // NotNum is the only message with a number; need is filled in through Printf.
                case RanGrindingCondition.NotNum: return Printf(RanGameText.Get("GRINDING_NOT_NUM"), need);
                case RanGrindingCondition.DefClass: return RanGameText.Get("GRINDING_DEFCLASS");
                case RanGrindingCondition.Min: return RanGameText.Get("GRINDING_MIN");
                case RanGrindingCondition.RandomMax: return RanGameText.Get("GRINDING_RANDOM_MAX");
                // Failed reuses the no-item message text.
                case RanGrindingCondition.Failed: return RanGameText.Get("GRINDING_NOITEM");
                // Success, AskServer and any other value give an empty string.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// C printf 흉내 — "%d"/"%s"/"%u" 등을 순서대로 인자로 치환한다.
        /// NotNum 문구처럼 게임 문자열 안에 숫자를 넣을 때 쓴다. "%%"는 "%".
        /// 폭·정렬("%3d", "%-4s")과 길이 한정자("%ld", "%hu", "%I64d")는 무시하고, "%f"의 정밀도만 쓴다.
        /// </summary>
        public static string Printf(string format, params object[] args)
        {
            // Arguments are used left to right, one per conversion. Example: "Need %d stones" with
            // 3 becomes "Need 3 stones".
            if (string.IsNullOrEmpty(format)) return string.Empty;
            int n = 0;
            var sb = new StringBuilder(format.Length + 8);
            for (int i = 0; i < format.Length; i++)
            {
                char ch = format[i];
                // A '%' as the last character is copied literally.
                if (ch != '%' || i + 1 >= format.Length) { sb.Append(ch); continue; }
                if (format[i + 1] == '%') { sb.Append('%'); i++; continue; }

                // 지시자: %[flags][width][.prec][l|h|I64]conv
                int j = i + 1;
                while (j < format.Length && "-+ 0#".IndexOf(format[j]) >= 0) j++;
                while (j < format.Length && char.IsDigit(format[j])) j++;
                int prec = -1;
                // Precision is parsed only so that %f can use it. A bare '.' gives precision 0,
                // and none at all gives -1, which later means six decimals.
                if (j < format.Length && format[j] == '.')
                {
                    j++;
                    int start = j;
                    while (j < format.Length && char.IsDigit(format[j])) j++;
                    prec = j > start ? int.Parse(format.Substring(start, j - start)) : 0;
                }
                // The "I64" and l/h length prefixes are skipped so the conversion letter is read
                // next.
                if (j < format.Length && format[j] == 'I' && j + 2 < format.Length && format[j + 1] == '6' && format[j + 2] == '4')
                    j += 3;
                while (j < format.Length && (format[j] == 'l' || format[j] == 'h')) j++;
                // A directive cut off by the end of the string writes only '%'; the loop then
                // copies the remaining characters as plain text.
                if (j >= format.Length) { sb.Append(ch); continue; }

                char conv = format[j];
                // Missing arguments become null and print as empty text, but still advance the
                // argument counter.
                object arg = n < args.Length ? args[n] : null;
                switch (conv)
                {
                    // Integer, string and char conversions all print the argument's own text form,
                    // with no width or padding.
                    case 's': case 'c': case 'd': case 'i': case 'u':
                        sb.Append(arg ?? string.Empty);
                        n++;
                        i = j;
                        break;
                    case 'f': case 'F':
                        double number;
                        // Float, double, int, long, or a string that parses as a number under
                        // invariant culture are formatted. Example: "%5.2f" with 3.14159 gives
                        // "3.14".
                        if (arg is float fv) number = fv;
                        else if (arg is double dv) number = dv;
                        else if (arg is int iv) number = iv;
                        else if (arg is long lv) number = lv;
                        else if (!(arg is string s) || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        {
                            // Any other argument is printed as plain text, like %s.
                            sb.Append(arg ?? string.Empty);
                            n++;
                            i = j;
                            break;
                        }
                        sb.Append(number.ToString("F" + (prec < 0 ? 6 : prec).ToString(), CultureInfo.InvariantCulture));
                        n++;
                        i = j;
                        break;
                    default:
                        // Unknown conversions write only the '%'; the following flags and letter
                        // are then copied as ordinary characters and consume no argument.
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
