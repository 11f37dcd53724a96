/*
 * Tracks the client's side of hiring a summon. SendHire packs an NPC id and a talk id into an
 * 8-byte request. Handle routes the two reply types: a hire result is decoded and raised through
 * HireFb, and a state packet overwrites the static owner fields and raises StateChanged.
 * ResetState returns those fields to their defaults, and FbText turns a result code into display
 * text.
 */
using System;
using RanUnityClient.Network;

// =========================================================================
// RanSummonPlaceholder — API ฝั่ง client ไว้เช่าสัตว์เรียก
//
//   UI_SUMMON_HIRE (9400) — C→S เช่า
//   ┌─────────────┬─────────────────┐
//   │ NpcGaeaId 4 │ TalkGlobId 4    │
//   └─────────────┴─────────────────┘
//   payload 8 bytes
//
//   UI_SUMMON_HIRE_FB (9401) — S→C ผลเช่า
//   payload = (Result1, CrowMid4, CrowSid4)
//
//   UI_SUMMON_STATE (9405) — S→C ความเป็น owner รอบปัจจุบัน
//   ┌──────────────┬───────────────┬──────────────┬────────────┬───────────┐
//   │ HiredGaeaId 4│ HiredMid 4    │ HiredSid 4   │ NameLen 2  │ Name utf8 │
//   └──────────────┴───────────────┴──────────────┴────────────┴───────────┘
// =========================================================================

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// API + wire ดิบเช่าสัตว์เรียก
    /// </summary>
    public static class RanSummonPlaceholder
    {
        /// <summary>
        /// These codes are compared against the first payload byte of 9401. FbFail has no case of
        /// its own in FbText, so it falls through to the default failure text.
        /// </summary>
        public const int FbOk                  = 0;  // EMSUMMON_HIRE_OK
        public const int FbFail                = 1;  // EMSUMMON_HIRE_FAIL
        public const int FbDontLearn           = 2;  // EMSUMMON_HIRE_FAIL_DONT_LEARN
        public const int FbInvalidCrowData     = 3;  // EMSUMMON_HIRE_FAIL_INVALID_CROWDATA
        public const int FbCrowLevelOverflow   = 4;  // EMSUMMON_HIRE_FAIL_CROWLEVEL_OVERFLOW

        /// <summary>
        /// (result, crowMid, crowSid) — ใช้ <see cref="FbText"/> แปลเป็น
        /// ข้อความไทย
        /// </summary>
        public static event Action<int, int, int> HireFb;

        // ---- owner state (default: -1/empty) ------
        public static int    HiredMid { get; private set; } = -1;
        public static int    HiredSid { get; private set; } = -1;
        public static int    HiredGaeaId { get; private set; } = 0;
        public static string HiredName { get; private set; } = string.Empty;
        public static event Action StateChanged;

        /// <summary>
        /// Reset owner state ฝั่ง client แล้วแจ้ง StateChanged
        /// </summary>
        public static void ResetState()
        {
            // Both ids go back to -1 and the gaea id to 0, the same values as the property
            // initializers, so after a reset the state reads as never hired.
            HiredSid = HiredMid = -1;
            HiredGaeaId = 0;
            HiredName = string.Empty;
            // Handlers fire even when the state was already at its defaults.
            StateChanged?.Invoke();
        }

        /// <summary>fire-and-forget 8 bytes</summary>
        public static void SendHire(int npcGaeaId, int talkGlobId)
        {
            // Without a NetworkManager the request is dropped silently, and no HireFb will follow.
            if (NetworkManager.Instance == null) return;
            byte[] b = new byte[8];
            // The gaea id goes at offset 0 and the talk id at offset 4, in BitConverter's host
            // byte order.
            BitConverter.GetBytes(npcGaeaId).CopyTo(b, 0);
            BitConverter.GetBytes(talkGlobId).CopyTo(b, 4);
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(9400u, b)); // UI_SUMMON_HIRE
        }

        /// <summary>
        /// true = consume packet (9401/9405) — payload ไม่ครบ ตก no-op คง
        /// state เก่า. ไม่สวน fb กลับไปที่ server
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // The caller gets true for both summon packet types even when they are malformed, and
            // false for anything else so it can route the packet elsewhere.
            if (msgType == 9405u) // UI_SUMMON_STATE
                return HandleState(payload);
            if (msgType != 9401u) // UI_SUMMON_HIRE_FB
                return false;
            // The minimum of 9 bytes is 1 result byte plus two 4-byte ints. A shorter payload is
            // consumed without raising HireFb.
            if (payload == null || payload.Length < 9) return true;
            // The result is read as a single unsigned byte, so it ranges from 0 to 255.
            int result   = payload[0];
            int crowMid  = BitConverter.ToInt32(payload, 1);
            int crowSid  = BitConverter.ToInt32(payload, 5);
            HireFb?.Invoke(result, crowMid, crowSid);
            return true;
        }

        private static bool HandleState(byte[] b)
        {
            // payload 14 = 4(gaeaId)+4(mid)+4(sid)+2(nameLen)+nameBytes
            if (b == null || b.Length < 14) return true;
            HiredGaeaId = BitConverter.ToInt32(b, 0);
            HiredMid    = BitConverter.ToInt32(b, 4);
            HiredSid    = BitConverter.ToInt32(b, 8);
            // The name length is an unsigned 16-bit value at offset 12.
            int nameLen = BitConverter.ToUInt16(b, 12);
            // A declared length larger than the data falls back to an empty name while the ids are
            // still updated. For example, with nameLen 10 and a 20-byte payload, 14+10=24 is
            // greater than 20.
            HiredName   = nameLen > 0 && 14 + nameLen <= b.Length
                ? System.Text.Encoding.UTF8.GetString(b, 14, nameLen)
                : string.Empty;
            StateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// crowMid and crowSid are accepted but not used in the returned text.
        /// </summary>
        public static string FbText(int fb, int crowMid, int crowSid)
        {
            switch (fb)
            {
                // Only the success message goes through Tr.T. The failure messages are looked up
                // by key in RanGameText.
                case FbOk:    return Tr.T("เช่าสัตว์เรียบร้อย - ถือแส้แล้วใช้สกิล Order: Summon เพื่อเรียกออกมา");
                case FbDontLearn:         return World.RanGameText.Get("EMFAILED_HIRE_SUMMON_DONT_LEARN_TEXT");
                case FbInvalidCrowData:   return World.RanGameText.Get("EMFAILED_HIRE_SUMMON_INVALID_CROWDATA_TEXT");
                case FbCrowLevelOverflow: return World.RanGameText.Get("EMFAILED_HIRE_SUMMON_CROWLEVEL_OVERFLOW_TEXT");
                default:                  return World.RanGameText.Get("EMFAILED_HIRE_SUMMON_FAIL_TEXT");
            }
        }
    }
}
