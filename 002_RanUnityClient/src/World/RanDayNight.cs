/*
 * Turns an hour of day into a 0–1 day factor and a dusk red factor. ThaiHour takes a dev override,
 * the GM game hour during a GM period, or UTC+7 wall-clock time, and the Now properties feed it
 * through the factor functions.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>ค่ากลางวัน/กลางคืนตามเวลาไทย หรือเวลาในเกมเมื่อมีช่วงเวลาจาก GM effects.</summary>
    public static class RanDayNight
    {
        // กลางคืนเริ่ม 18:00 ตามปกติ และ 20:00 เมื่อมีช่วงเวลาจาก GM effects.
        const int NightEnd = 6, FadeIn = 5;
        /// <summary>
        /// FadeOut equals NightStart, so daylight fades out during the hour that begins at
        /// NightStart.
        /// </summary>
        static int NightStart => Ep1.Ep1GmEffects.HasPeriod ? 20 : 18;
        static int FadeOut => NightStart;

        static readonly System.TimeSpan ThaiOffset = System.TimeSpan.FromHours(7);

        /// <summary>dev-only override; NaN = use real time.</summary>
        public static float TestHour = float.NaN;

        /// <summary>ไม่ใช่ DateTime.Now เพราะเครื่อง client อาจตั้งเวลาไว้คนละ timezone กับไทย.</summary>
        public static float ThaiHour
        {
            get
            {
                // Repeat wraps the override, e.g. 26 becomes 2 and -1 becomes 23.
                if (!float.IsNaN(TestHour)) return Mathf.Repeat(TestHour, 24f);
                if (Ep1.Ep1GmEffects.HasPeriod) return Ep1.Ep1GmEffects.GameHour;
                // Uses a fixed UTC+7 offset; 05:30 gives 5.5.
                return (float)(System.DateTime.UtcNow + ThaiOffset).TimeOfDay.TotalHours;
            }
        }

        /// <summary>1 = กลางวัน, 0 = กลางคืน, ไล่ระดับในชั่วโมง FadeIn และ FadeOut.</summary>
        public static float BaseFact(float hour)
        {
            int h = Mathf.FloorToInt(hour);
            float frac = hour - h;
            float result = (5 <= h && h < NightStart) ? 1f : 0f;
            // Examples: 5.25 gives 0.25, 18.75 outside a GM period gives 0.25, 12 gives 1 and 3
            // gives 0.
            if (h == FadeIn) result = frac;
            else if (h == FadeOut) result = 1f - frac;
            return Mathf.Clamp01(result);
        }

        /// <summary>ค่าโทนแดงช่วงพลบค่ำ แยกจาก BaseFact.</summary>
        public static float RedFact(float hour)
        {
            int h = Mathf.FloorToInt(hour);
            float frac = hour - h;
            // Rises across the hour before NightStart, e.g. 17.5 gives 0.5.
            if (h == NightStart - 1) return Mathf.Clamp01(frac);
            if (h == FadeOut)
            {
                float value = 1f - frac;
                // Falls to zero by the half hour: 18.2 gives 0.6, and 18.5 onward gives 0.
                return value > 0.5f ? (value - 0.5f) * 2f : 0f;
            }
            return 0f;
        }

        public static float RedFactNow => RedFact(ThaiHour);

        public static float BaseFactNow => BaseFact(ThaiHour);

        public static bool IsNightNow => BaseFactNow < 0.5f;
    }
}
