using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    // Names the nested glow pieces worn for the highest item grades:
    // only effect levels 6 and 7 get a piece; lower grades get none.
    public static class RanGradeCps
    {
        // Item grade -> effect level: +1..+9 pair up into levels 1..5,
        // +10 and above step one level per grade.
        public static int EffectLevel(int grade)
        {
            if (grade <= 0) return 0;
            // +1/+2 give 1 and +9 gives 5. +10 gives 6 and +11 gives 7, so only +10 and +11 get a
            // piece.
            if (grade <= 9) return 1 + (grade - 1) / 2;
            return grade - 4;
        }

        public static string PieceFor(int sex, string part, int grade)
        {
            int fxLevel = EffectLevel(grade);
            if (fxLevel != 6 && fxLevel != 7) return null;
            // Any value of 0 or below counts as "m", and 1 or above counts as "w".
            string sexName = Mathf.Clamp(sex, 0, 1) == 0 ? "m" : "w";
            return $"{sexName}_bs_{part}_enchent+{fxLevel}";
        }

        public static string[] PiecesFor(int sex, RanGradeGlow.GradePack grades)
        {
            string upper = PieceFor(sex, "body", grades.Upper);
            string lower = PieceFor(sex, "leg", grades.Lower);
            string hand = PieceFor(sex, "hand", grades.Hand);
            string foot = PieceFor(sex, "foot", grades.Foot);
            // Returns null when no part has a piece. Otherwise it keeps the fixed order body, leg,
            // hand, foot, with null for parts that have none.
            return upper == null && lower == null && hand == null && foot == null
                ? null : new[] { upper, lower, hand, foot };
        }
    }
}
