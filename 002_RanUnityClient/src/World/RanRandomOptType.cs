/*
 * Maps random item option codes to how their stored short value is read and shown on a tooltip.
 * Read scales a stored value by its code, IsInteger and IsPercent choose the display form, and
 * FormatValue chains them into a signed string, or null when there is nothing to show. Read and
 * IsInteger must list the same rate codes, since one picks the scale and the other decides whether
 * decimals print.
 */
using System.Globalization;

namespace RanUnityClient.World
{
    // RANDOM_OPTION type codes, and how a stored wValue is scaled and printed.
    //
    //   rate fields (damage/defence/hit/avoid/range/move speed and the Ex* rates) -> wValue / 100
    //   recovery rates (HP/MP/SP and the combined one)                              -> wValue / 10000
    //   every other option                                                          -> wValue as-is
    public static class RanRandomOptType
    {
        public const int Null = 0;
        public const int RateDamage = 1;
        public const int RateDefence = 2;
        public const int RateHit = 3;
        public const int RateAvoid = 4;
        public const int ValueHp = 5;
        public const int ValueMp = 6;
        public const int ValueSp = 7;
        public const int RateRecoveryHp = 8;
        public const int RateRecoveryMp = 9;
        public const int RateRecoverySp = 10;
        public const int RateRecoveryHpMpSp = 11;
        public const int GrindDamage = 12;
        public const int GrindDefence = 13;
        public const int RateRangeAttack = 14;
        public const int ConsumeSp = 15;
        public const int ValueResist = 16;
        public const int RateSpeedMove = 17;
        public const int ValueDamage = 18;
        public const int ValueDefence = 19;
        public const int ValueHit = 20;
        public const int ValueAvoid = 21;
        public const int ValuePow = 22;
        public const int ValueStr = 23;
        public const int ValueSpi = 24;
        public const int ValueDex = 25;
        public const int ValueSta = 26;
        public const int ValueMelee = 27;
        public const int ValueRange = 28;
        public const int ValueMagic = 29;
        public const int ValuePotionHp = 30;
        public const int ValuePotionMp = 31;
        public const int ValuePotionSp = 32;
        public const int ValueKillCp = 33;
        public const int ExMoveSpeed = 34;
        public const int ExAttackSpeed = 35;
        public const int ExCriticalHitChance = 36;
        public const int ExCriticalHitDamage = 37;
        public const int ExCrushingBlowChance = 38;
        public const int ExCrushingBlowDamage = 39;
        public const int ExMaxCp = 40;
        /// <summary>
        /// Count of codes, one past the last; FormatValue treats any code at or above it as
        /// unknown.
        /// </summary>
        public const int Size = 41;

        /// <summary>
        /// Worked: RateDamage stored 250 gives 2.5, RateRecoveryHp stored 150 gives 0.015, and
        /// ValueStr stored -5 gives -5. Null and any unlisted code give 0. Because the input is a
        /// short, a hundredths rate spans about ±327.67.
        /// </summary>
        public static float Read(int type, short v)
        {
            switch (type)
            {
                // rate fields, stored in hundredths
                case RateDamage: case RateDefence: case RateHit: case RateAvoid:
                case RateRangeAttack: case RateSpeedMove:
                case ExMoveSpeed: case ExAttackSpeed: case ExCriticalHitChance:
                case ExCriticalHitDamage: case ExCrushingBlowChance: case ExCrushingBlowDamage:
                    return v * 0.01f;
                // recovery rates, stored in ten-thousandths
                case RateRecoveryHp: case RateRecoveryMp: case RateRecoverySp: case RateRecoveryHpMpSp:
                    return v * 0.0001f;
                // integer-scale fields, no scaling
                case Null:                                           return 0f;
                case ValueHp: case ValueMp: case ValueSp:
                case GrindDamage: case GrindDefence: case ConsumeSp: case ValueResist:
                case ValueDamage: case ValueDefence: case ValueHit: case ValueAvoid:
                case ValuePow: case ValueStr: case ValueSpi: case ValueDex: case ValueSta:
                case ValueMelee: case ValueRange: case ValueMagic:
                case ValuePotionHp: case ValuePotionMp: case ValuePotionSp:
                case ValueKillCp: case ExMaxCp:
                    return v;
                default: return 0f;
            }
        }

        // Whether the option is printed as a whole number rather than a rate.
        public static bool IsInteger(int type)
        {
            // Any code not listed, including Null and unknown codes, counts as whole.
            switch (type)
            {
                case RateDamage: case RateDefence: case RateHit: case RateAvoid:
                case RateRecoveryHp: case RateRecoveryMp: case RateRecoverySp: case RateRecoveryHpMpSp:
                case RateSpeedMove: case RateRangeAttack:
                case ExMoveSpeed: case ExAttackSpeed: case ExCriticalHitChance:
                case ExCriticalHitDamage: case ExCrushingBlowChance: case ExCrushingBlowDamage:
                    return false;
                default:
                    return true;
            }
        }

        // Rates print with a "%" sign, except the range attack rate.
        public static bool IsPercent(int type)
        {
            return !IsInteger(type) && type != RateRangeAttack;
        }

        public static string FormatValue(int type, short stored)
        {
            // Null, out-of-range codes and a value that reads as 0 all return null, so the caller
            // has no line to draw.
            if (type <= Null || type >= Size) return null;
            float v = Read(type, stored);
            if (v == 0) return null;
            // The sign is written here and only the magnitude is formatted, so positive values get
            // a leading plus and negatives are not signed twice.
            string sign = v > 0 ? "+" : "-";
            float mag = UnityEngine.Mathf.Abs(v);
            // Integer options come from a whole short and print bare, so ValueStr -5 gives "-5". A
            // rate such as RateRecoveryHp 150 takes the path below instead: 0.015 with four
            // decimals and a percent sign. Codes 8 to 11 are exactly the recovery rates.
            if (IsInteger(type)) return sign + UnityEngine.Mathf.RoundToInt(mag).ToString(CultureInfo.InvariantCulture);
            // Recovery rates keep four decimals, the other rates two.
            return sign + RanTextFormat.CutZero(mag, type >= 8 && type <= RateRecoveryHpMpSp ? 4 : 2) + (IsPercent(type) ? "%" : string.Empty);
        }
    }
}
