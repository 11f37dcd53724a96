using System;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>The player's movement-control preference.</summary>
    public static class RanControlMode
    {
        /// <summary>
        /// These numbers are what PlayerPrefs stores; renumbering changes saved choices.
        /// </summary>
        public enum Mode
        {
            Classic = 0,
            Modern = 1,
        }

        private const string PrefKey = "Ran_ControlMode";

        /// <summary>The stored preference, read once and then cached.</summary>
        private static Mode? cached;
        public static Mode Current
        {
            get
            {
                // Classic controls are PC-only. Outside that layout this is a
                // pure read with no PlayerPrefs mutation.
                if (!RanPcSkillBar.UsesPcLayout) return Mode.Modern;
                // On the PC layout, the first read defaults to Classic when nothing is stored. An
                // unknown stored number reads as neither mode: IsClassic is false and Label and
                // Describe treat it as Modern.
                if (cached is null) cached = (Mode)PlayerPrefs.GetInt(PrefKey, (int)Mode.Classic);
                return cached.Value;
            }
            set
            {
                // Writes off the PC layout are dropped, matching the getter that always reports
                // Modern there.
                if (!RanPcSkillBar.UsesPcLayout) return;
                // Setting the same value neither saves nor raises Changed.
                if (cached == value) return;
                cached = value;
                PlayerPrefs.SetInt(PrefKey, (int)value);
                PlayerPrefs.Save();
                Changed?.Invoke(value);
            }
        }

        public static event Action<Mode> Changed;

        /// <summary>PC-only controls are not user-selectable on any other surface.</summary>
        public static bool Selectable => RanPcSkillBar.UsesPcLayout;

        /// <summary>True when the current mode is Classic.</summary>
        public static bool IsClassic => Current == Mode.Classic;

        /// <summary>In-game, not settings-screen copy, so the locale's own word ships.</summary>
        public static string Label(Mode m) => m switch
        {
            Mode.Classic => Tr.T("แบบดั้งเดิม"),
            _ => Tr.T("แบบโมเดิร์น"),
        };

        /// <summary>Describes the mouse and keyboard behaviour of a mode.</summary>
        public static string Describe(Mode m) => m switch
        {
            Mode.Classic => Tr.T("คลิกซ้ายเดิน/เลือกเป้า · คลิกขวาออกสกิลใส่เป้า · ปุ่มกลางลากหมุนกล้อง · ไม่ใช้ WASD"),
            _ => Tr.T("WASD เดิน · คลิกซ้ายลากหมุนกล้อง · คลิกขวาออกสกิล"),
        };
    }
}
