/*
 * Keeps a chat-box height step (0 to 2) in PlayerPrefs and turns it into a height. The getter
 * clamps the stored value, so a bad pref cannot index outside Steps, and Next cycles 0→1→2→0,
 * saving each time.
 */
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// ความสูงช่องแชต เลือกวน 3 ขนาด – ทัชสกรีนลากวงล้อไม่สะดวก
    /// </summary>
    public static class RanChatHeight
    {
        const string PrefKey = "Ran_ChatHeightStep";
        // เท่าเดิม / 1.55 เท่า / 2.15 เท่า
        static readonly float[] Steps = { 1f, 1.55f, 2.15f };
        /// <summary>ระยะเว้นจากขอบบนที่ช่องแชตห้ามกินเข้าไป</summary>
        public const float TopMargin = 120f;
        // ช่องหดสุดที่ 96
        public const float MinHeight = 96f;

        public static int StepCount { get { return Steps.Length; } }

        public static int Step
        {
            get { return Mathf.Clamp(PlayerPrefs.GetInt(PrefKey, 0), 0, Steps.Length - 1); }
            set { PlayerPrefs.SetInt(PrefKey, Mathf.Clamp(value, 0, Steps.Length - 1)); PlayerPrefs.Save(); }
        }

        public static int Next()
        {
            Step = (Step + 1) % Steps.Length;
            return Step;
        }

        /// <summary>
        /// For example, authored 200 at step 1 gives 310. With roomAbove 400 the cap is 280, so 280
        /// is returned. Neither value goes below 96.
        /// </summary>
        public static float HeightFor(float authored, float roomAbove)
        {
            float proportional = Mathf.Max(MinHeight, authored) * Steps[Step];
            float cap = Mathf.Max(MinHeight, roomAbove - TopMargin);
            return Mathf.Min(proportional, cap);
        }

        /// <summary>ป้ายปุ่มปรับขนาด</summary>
        public static string Caption
        {
            get { return "+"; }
        }
    }
}
