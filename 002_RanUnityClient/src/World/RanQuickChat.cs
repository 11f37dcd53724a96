/*
 * Stores ten quick-chat texts in PlayerPrefs, one key per slot. The first five slots fall back to
 * translated built-in texts. Send submits a slot's text through RanChatManager, allowing at most
 * one send per second. Set writes only to PlayerPrefs; Save must be called to flush those writes.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// ตั้งข้อความแชทด่วน 10 ช่อง - โหลด/บันทึก PlayerPrefs.
    /// </summary>
    public static class RanQuickChat
    {
        public const int Slots = 10;
        public const int MaxLength = 60;

        private const string Pref = "Ran_QuickChat_";
        private const float MinInterval = 1f;
        private static readonly string[] Defaults =
        {
            "ถอยก่อน ตั้งหลักจุดเดิม",
            "บุก! ตามมาเลย",
            "ช่วยด้วย โดนรุม",
            "ขอฮีล / ขอบัพหน่อย",
            "รวมพลที่จุดเกิด",
        };

        // กันยิงรัว: 1 วินาทีต่อการส่ง.
        private static float lastSentAt = -100f;

        public static string Get(int slot)
        {
            if (slot < 0 || slot >= Slots) return string.Empty;
            // Slots 0 to 4 default to their Defaults entry translated by Tr.T, and slots 5 to 9
            // default to empty. A stored value, even an empty one, overrides the default.
            return PlayerPrefs.GetString(Pref + slot, slot < Defaults.Length ? Tr.T(Defaults[slot]) : string.Empty);
        }

        public static void Set(int slot, string text)
        {
            if (slot < 0 || slot >= Slots) return;
            // Line breaks become spaces and the text is trimmed before it is cut to MaxLength. A
            // 70-character entry therefore keeps its first 60 characters.
            text = (text ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength);
            PlayerPrefs.SetString(Pref + slot, text);
        }

        public static void Save() => PlayerPrefs.Save();

        /// <summary>ค่าเริ่มต้นของช่องนี้ - สำหรับ "คืนค่าเดิม" ใน editor.</summary>
        public static string DefaultOf(int slot)
            => slot >= 0 && slot < Defaults.Length ? Defaults[slot] : string.Empty;

        /// <summary>ป้ายปุ่มลัดของช่อง.</summary>
        public static string KeyLabel(int slot) => slot == 9 ? "Alt + 0" : $"Alt + {slot + 1}";

        /// <summary>false ถ้าช่องว่าง (แจ้ง notice) หรือส่งถี่เกินไป.</summary>
        public static bool Send(int slot)
        {
            string text = Get(slot);
            if (string.IsNullOrWhiteSpace(text))
            {
                // The number in the notice matches the hotkey label: slot 9 shows 0, and every
                // other slot shows slot + 1.
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(
                    Tr.F("ข้อความด่วนช่อง {0} ยังว่าง - ตั้งได้ที่ปุ่มแชทด่วน", new object[] { slot == 9 ? 0 : slot + 1 }));
                return false;
            }
            // rate-limit
            if (Time.unscaledTime - lastSentAt < MinInterval) return false;
            if (RanChatManager.Instance == null) return false;
            // Unscaled time keeps the cooldown independent of Time.timeScale. The timestamp is set
            // only when a message actually goes out, so an empty slot or a missing chat manager
            // does not start the cooldown. The initial -100 lets the first send through.
            lastSentAt = Time.unscaledTime;
            RanChatManager.Instance.Submit(text);
            return true;
        }
    }
}
