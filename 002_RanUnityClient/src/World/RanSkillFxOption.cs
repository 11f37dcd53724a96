using System;
using UnityEngine;

namespace RanUnityClient.World {
    // ควบคุมว่าจะเห็นเอฟเฟกต์สกิลแค่ไหน (ต่ออีกชั้นจาก RanFxLevel)
    //  - ทั้งหมด   : เห็นของทุกคน
    //  - เฉพาะฉัน  : เห็นเฉพาะสกิลฉัน
    //  - ไม่เลย    : ปิดสกิลทุกคน
    public static class RanSkillFxOption {
        public enum Mode { All, Mine, None }

        const string Root = "ran.skillfx.";
        /// <summary>
        /// Used until the first Sync. Safe maps a missing or unusable account to the same "default"
        /// suffix, so those accounts share one saved mode.
        /// </summary>
        static string key = Root + "default";
        static Mode current = Mode.All;
        /// <summary>
        /// Raw account id last loaded. Null forces the first Sync to read PlayerPrefs.
        /// </summary>
        static string loadedRaw;

        /// <summary>แจ้งเมื่อโหมดเปลี่ยน (UI สลับโหมด · สลับบัญชี)</summary>
        public static event Action Changed;

        /// <summary>โหมดที่ตั้งไว้ (per-account) &mdash; **คนละอย่าง** กับ <see cref="Effective"/>
        /// ตัวนี้คือ "ค่าที่ผู้เล่นเลือก"</summary>
        public static Mode Current { get { Sync(); return current; } }

        /// <summary>โหมด **ที่มีผลจริง** ในขณะนี้</summary>
        /// <returns>
        /// - <see cref="TestBypass"/> เปิด → <c>All</c> **เสมอ** (ไม่สน [Current]/[RanFxLevel])
        /// - <c>RanFxLevel.Off</c> → <c>None</c> (บังคับตัดทั้งหมด ทะลุการเลือกโหมดคน)
        /// - อย่างอื่น → [Current]
        /// </returns>
        public static Mode Effective {
            get {
                // Checked before RanFxLevel so the bypass also overrides the global off switch.
                if (TestBypass) return Mode.All;
                return RanFxLevel.IsOff ? Mode.None : Current;
            }
        }

        /// <summary>true เมื่อโหมดที่มีผลคือ Mine (ต้องรู้ว่าสกิลเป็นของใคร)</summary>
        public static bool NeedsOwner => Effective == Mode.Mine;

        /// <summary>ควรเห็นเอฟเฟกต์นี้มั้ย &mdash; All → true · None → false ·
        /// Mine → <paramref name="mine"/></summary>
        public static bool Admit(bool mine)
            => Effective switch { Mode.Mine => mine, Mode.None => false, _ => true };

        internal static void RaiseChanged() {
            Changed?.Invoke();
            RanSkillEffects.FlushPrefabCache();
        }

        public static void Set(Mode mode) {
            Sync();
            // Out-of-range casts are pinned to All..None before comparing and saving.
            mode = (Mode)Mathf.Clamp((int)mode, 0, 2);
            if (mode == current) return;
            current = mode;
            PlayerPrefs.SetInt(key, (int)mode);
            PlayerPrefs.Save();
            Debug.Log($"[SkillFX] เอฟเฟกต์สกิล -> {mode} (บัญชี '{key}')");
            Changed?.Invoke();
            if (mode != Mode.All) RanSkillEffects.FlushPrefabCache();
            RanFxLevel.RefreshWorld();
        }

        // ---- คีย์แยกตามบัญชี กันค่าของคนหนึ่งไปคุมของอีกคน (บนเครื่องเดียวกัน)
        static void Sync() {
            var id = RanUnityClient.Network.GameSession.Account ?? string.Empty;
            if (loadedRaw != null && string.Equals(id, loadedRaw, StringComparison.Ordinal)) return;
            loadedRaw = id;
            key = Root + Safe(id);
            current = (Mode)Mathf.Clamp(PlayerPrefs.GetInt(key, (int)Mode.All), 0, (int)Mode.None);
            // A saved None is rewritten as All and handed to RanFxLevel as off, so Effective still
            // reports None through RanFxLevel.IsOff.
            if (current == Mode.None) { // ค่า None ที่บันทึกไว้ ย้ายไปเป็นการปิดที่ RanFxLevel
                current = Mode.All;
                PlayerPrefs.SetInt(key, (int)Mode.All);
                RanFxLevel.MigrateOff();
            }
        }

        /// <summary>
        /// Lowercases and keeps only a-z, 0-9, '_', '-' and '.'. For example "Ab C!" becomes "abc",
        /// so ids that differ only in case or in dropped characters share a key.
        /// </summary>
        static string Safe(string account) {
            if (string.IsNullOrEmpty(account)) return "default";
            var sb = new System.Text.StringBuilder(account.Length);
            var lower = account.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++) {
                char c = lower[i];
                if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.') sb.Append(c);
            }
            return sb.Length > 0 ? sb.ToString() : "default";
        }

        /// <summary>สำหรับทดสอบ: เมื่อ <c>true</c> → <see cref="Effective"/> คืน <see cref="Mode.All"/> **เสมอ**
        /// ไม่ว่าผู้เล่นตั้ง <see cref="Current"/> = อะไร รวมถึงทะลุ <c>RanFxLevel.Off</c></summary>
        public static bool TestBypass = false;
    }
}
