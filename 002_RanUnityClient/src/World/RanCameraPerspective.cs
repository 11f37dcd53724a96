/*
 * Keeps the camera perspective choice and the 2.5D pitch angle as process-wide statics, each read
 * lazily from PlayerPrefs on first access and then served from memory. Setting Current writes and
 * saves at once. Setting FlatPitch only stages the value in PlayerPrefs, so SavePitch has to be
 * called to flush it to disk. Label and Describe return translated UI text for a mode.
 */
using UnityEngine;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// มุมมองกล้อง — เลือกได้ 2 แบบ จำค่าไว้ใน PlayerPrefs
    /// 2.5D: มุมก้มคงที่ หมุนซ้ายขวาและซูมเข้าออกได้
    /// 3D: หมุนอิสระ รวมถึงก้มเงย
    /// </summary>
    public static class RanCameraPerspective
    {
        public enum Mode { Flat, Free }

        private const string PrefKey = "Ran_CameraPerspective";
        private static Mode? cached;

        public static Mode Current
        {
            get
            {
                if (!cached.HasValue)
                {
                    // The stored int is cast straight back to Mode, and Flat is used when the key
                    // is absent.
                    cached = (Mode)PlayerPrefs.GetInt(PrefKey, (int)Mode.Flat);
                }
                return cached.Value;
            }
            set
            {
                // Comparing the nullable against the value is false while nothing has been cached
                // yet, so the first assignment always writes.
                if (cached == value)
                {
                    return;
                }
                cached = value;
                PlayerPrefs.SetInt(PrefKey, (int)value);
                PlayerPrefs.Save();
            }
        }

        public static bool IsFlat => Current == Mode.Flat;

        // มุมก้มของ 2.5D จำค่าไว้ใน PlayerPrefs
        public const float DefaultFlatPitch = 18f;
        public const float MinFlatPitch = 6f;
        public const float MaxFlatPitch = 60f;
        private const string PitchKey = "Ran_CameraPitch";
        /// <summary>
        /// -1 marks "not loaded yet"; once loaded the value is clamped to at least 6, so it cannot
        /// fall back below zero.
        /// </summary>
        private static float flatPitch = -1f;

        public static float FlatPitch
        {
            get
            {
                if (flatPitch < 0f)
                {
                    // If reading the preference throws, the default of 18 is used instead.
                    try { flatPitch = PlayerPrefs.GetFloat(PitchKey, DefaultFlatPitch); }
                    catch { flatPitch = DefaultFlatPitch; }
                    // A stored value outside the range is pulled back in, e.g. a stored 90 becomes
                    // 60 and a stored 2 becomes 6.
                    flatPitch = Mathf.Clamp(flatPitch, MinFlatPitch, MaxFlatPitch);
                }
                return flatPitch;
            }
            set
            {
                flatPitch = Mathf.Clamp(value, MinFlatPitch, MaxFlatPitch);
                // Save is not called here, so the clamped value reaches disk only when SavePitch
                // runs.
                try { PlayerPrefs.SetFloat(PitchKey, flatPitch); }
                catch { }
            }
        }

        /// <summary>บันทึก PlayerPrefs (เรียกตอนปิดหน้าตั้งค่า/สลับมุม ไม่บันทึกรัวๆ ระหว่างลาก)</summary>
        public static void SavePitch()
        {
            try { PlayerPrefs.Save(); }
            catch { }
        }

        public static string Label(Mode m)
        {
            // Any value other than Flat, including an out-of-range int cast to Mode, gets the 3D
            // text.
            return m switch
            {
                Mode.Flat => Tr.T("2.5D (ล็อกมุมกล้อง)"),
                _ => Tr.T("3D (หมุนอิสระ)"),
            };
        }

        public static string Describe(Mode m)
        {
            return m switch
            {
                Mode.Flat => Tr.T("กล้องมองลงมาเป็นมุมคงที่ตลอด · หมุนซ้ายขวาได้ · ซูมเข้าออกได้ · ก้มเงยไม่ได้"),
                _ => Tr.T("หมุนกล้องได้ทุกทิศ รวมถึงก้มเงยขึ้นลง"),
            };
        }
    }
}
