/*
 * Keeps client-side copies of server event rates, bonus-time state and exp recovery quotes, and
 * relays recovery and char-reset results to listeners. The Send methods wrap a request body with
 * PacketHandler.CreatePacket and hand it to NetworkManager.Instance. Incoming packets arrive
 * through the PacketHandler subscription made by EnsureListening, or through a direct call to
 * Handle. The rate and bonus handlers record Time.unscaledTime as they parse, so EventRemainNow
 * and RemainNow can count down in real time, and then raise Changed.
 */
using System;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    // event / boost rates + recovery + char-reset + jumping level-up.
    public static class RanEventClient
    {
        /// <summary>
        /// Values compared with the first byte of each feedback payload; HandleRecoveryFb checks
        /// RecoveryFbOk to clear the quoted exp.
        /// </summary>
        public const int RecoveryFbOk = 0;
        public const int RecoveryFbNoMoney = 1;
        public const int RecoveryFbNoReExp = 2;
        public const int RecoveryFbFail = 3;
        public const int RecoveryFbNotUse = 4;
        public const int CharResetFbFail = 0;
        public const int CharResetFbSucceed = 1;
        public const int CharResetFbItemFail = 2;
        public const int JumpFbOk = 0;
        public const int JumpFbNoItem = 1;
        public const int JumpFbItemType = 2;

        /// <summary>
        /// The PacketHandler that OnPacket is attached to, so EnsureListening can skip a repeat
        /// subscribe and detach from a replaced instance.
        /// </summary>
        private static PacketHandler hooked;

        /// <summary>
        /// Defaults of 1 mean no boost until the first rate packet arrives.
        /// </summary>
        public static float ExpScale { get; private set; } = 1f;
        public static float ItemScale { get; private set; } = 1f;
        public static float MoneyScale { get; private set; } = 1f;
        public static string EventLabel { get; private set; } = "";

        // ตัวนับเหตุการณ์ (วินาที) - ได้จาก NET_MSG_EVENT_RATE_INFO
        // stamp ด้วย unscaledTime ถอยที่เหลือตามจริง. 0 = ไม่มีกำหนดสิ้นสุด
        public static int EventSecondsLeft { get; private set; }
        public static int EventTotalSeconds { get; private set; }
        /// <summary>
        /// Time.unscaledTime when the last rate packet was parsed; it is the baseline
        /// EventRemainNow subtracts from.
        /// </summary>
        public static float EventStampedAt { get; private set; }

        // วินาทีที่เหลือของเหตุการณ์ ณ ขณะนี้ (ถอยตามเวลาจริง) - -1 ถ้าไม่มีกำหนดสิ้นสุด
        public static int EventRemainNow()
        {
            if (EventSecondsLeft <= 0) return -1;
            // For example, 600 seconds stamped at 100.0 and read at 350.7 gives elapsed 250 and a
            // result of 350; past the end it clamps to 0.
            int elapsed = Mathf.FloorToInt(Time.unscaledTime - EventStampedAt);
            return Mathf.Max(0, EventSecondsLeft - elapsed);
        }

        /// <summary>
        /// The 0.001 tolerance stops a float scale read as, say, 1.0000001 from counting as a
        /// boost.
        /// </summary>
        public static bool RatesBoosted =>
            Mathf.Abs(ExpScale - 1f) > 0.001f ||
            Mathf.Abs(ItemScale - 1f) > 0.001f ||
            Mathf.Abs(MoneyScale - 1f) > 0.001f;

        /// <summary>
        /// Raw first byte of the bonus packet: 0 means inactive, 2 means the buster is running, and
        /// any other nonzero value is active without the buster.
        /// </summary>
        public static int BonusState { get; private set; }
        public static int BonusMinLevel { get; private set; }
        public static int BonusMaxLevel { get; private set; }
        public static int BonusPlaySeconds { get; private set; }
        public static int BonusBusterSeconds { get; private set; }
        // ตัวนับที่"เหลือ" - server ส่งมา stamp ด้วย unscaledTime แล้วค่อยถอยตามเวลาจริง
        public static int BonusRemainSeconds { get; private set; }
        public static float BonusStampedAt { get; private set; }
        public static float BonusExpGain { get; private set; } = 1f;
        public static float BonusItemGain { get; private set; } = 1f;

        public static bool BusterRunning => BonusState == 2;

        public static bool BonusActive => BonusState != 0;

        public static int RemainNow()
        {
            if (!BonusActive) return 0;
            // For example, 120 remaining stamped at 10.0 and read at 55.9 gives 120 - 45 = 75.
            int remain = BonusRemainSeconds - Mathf.FloorToInt(Time.unscaledTime - BonusStampedAt);
            return remain >= 0 ? remain : 0;
        }

        /// <summary>
        /// Raised only after a rate or bonus packet is parsed, not for recovery or reset replies.
        /// </summary>
        public static event Action Changed;

        // ===== exp recovery =====
        public static long RecoveryExp { get; private set; }
        public static long RecoveryCost { get; private set; }
        public static int RecoveryNpcGaeaId { get; private set; }
        public static event Action RecoveryQuoteReceived;
        /// <summary>
        /// Arguments are the feedback byte and the exp value from the reply.
        /// </summary>
        public static event Action<int, long> RecoveryAnswered;
        // (fb, level, gainedExp)
        public static event Action<int, int, int> CharResetAnswered;

        public static void SendBonusTimeReq()
        {
            Send(NetMsgType.NET_MSG_BONUS_TIME_REQ, Array.Empty<byte>());
        }

        public static void SendRecovery(int npcGaeaId)
        {
            // The body is the 4-byte id in BitConverter's machine byte order.
            Send(NetMsgType.NET_MSG_EXP_RECOVERY_NPC_REQ, BitConverter.GetBytes(npcGaeaId));
        }

        public static void SendCharReset(int npcGaeaId)
        {
            Send(NetMsgType.NET_MSG_CHAR_RESET_REQ, BitConverter.GetBytes(npcGaeaId));
        }

        // ===== jumping level-up =====
        public static void SendJumpingLevelUp(long itemGuid)
        {
            // The body is the 8-byte item guid.
            Send(NetMsgType.NET_MSG_JUMPING_LEVELUP_REQ, BitConverter.GetBytes(itemGuid));
        }

        /// <summary>
        /// Requests are dropped without notice when no NetworkManager exists.
        /// </summary>
        private static void Send(NetMsgType type, byte[] body)
        { if (NetworkManager.Instance == null) return; NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body)); }

        public static void EnsureListening()
        {
            var h = PacketHandler.Instance;
            // Calling this again is harmless; it rehooks only when PacketHandler.Instance has
            // changed.
            if (h == null || ReferenceEquals(h, hooked)) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = h;
            h.OnPacketReceived += OnPacket;
        }

        private static void OnPacket(uint msgType, byte[] payload) => Handle(msgType, payload);

        /// <summary>
        /// Returns true for any type handled here, even when a short payload is ignored, so a
        /// caller can stop dispatching; it returns false for every other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_EVENT_RATE_INFO: HandleRates(p); return true;
                case NetMsgType.NET_MSG_BONUS_TIME_INFO: HandleBonus(p); return true;
                case NetMsgType.NET_MSG_EXP_RECOVERY_NPC_INFO: HandleRecoveryInfo(p); return true;
                case NetMsgType.NET_MSG_EXP_RECOVERY_NPC_FB: HandleRecoveryFb(p); return true;
                case NetMsgType.NET_MSG_CHAR_RESET_FB: HandleCharResetFb(p); return true;
                case NetMsgType.NET_MSG_JUMPING_LEVELUP_FB: HandleJumpFb(p); return true;
                default: return false;
            }
        }

        private static void HandleRates(byte[] p)
        {
            // Twelve bytes hold the three float scales; anything shorter leaves all state and
            // Changed untouched.
            if (p == null || p.Length < 12) return;
            ExpScale = BitConverter.ToSingle(p, 0);
            ItemScale = BitConverter.ToSingle(p, 4);
            MoneyScale = BitConverter.ToSingle(p, 8);
            // ท้าย: [12..16) วินาทีที่เหลือ [16..20) ความยาวทั้งหมด [20]=len [21..) ชื่อ - payload เก่าตัดไว้แค่ 12 ไบต์
            if (p.Length >= 21)
            {
                EventSecondsLeft = Mathf.Max(0, BitConverter.ToInt32(p, 12));
                EventTotalSeconds = Mathf.Max(0, BitConverter.ToInt32(p, 16));
                // The name length is clamped to the bytes present; with p.Length 25 and p[20] =
                // 10, only 4 bytes are decoded.
                int nlen = Mathf.Min((int)p[20], p.Length - 21);
                EventLabel = nlen > 0 ? Encoding.UTF8.GetString(p, 21, nlen) : "";
            }
            else
            {
                // A 12 to 20 byte payload clears the countdown and label, so EventRemainNow
                // reports -1 for no end.
                EventSecondsLeft = 0;
                EventTotalSeconds = 0;
                EventLabel = "";
            }
            EventStampedAt = Time.unscaledTime;
            Changed?.Invoke();
        }

        private static void HandleBonus(byte[] p)
        {
            // 29 bytes: one state byte, six 4-byte fields at 1 to 24, and the remaining seconds at
            // 25.
            if (p == null || p.Length < 29) return;
            BonusState = p[0];
            BonusMinLevel = BitConverter.ToInt32(p, 1);
            BonusMaxLevel = BitConverter.ToInt32(p, 5);
            BonusPlaySeconds = BitConverter.ToInt32(p, 9);
            BonusBusterSeconds = BitConverter.ToInt32(p, 13);
            BonusExpGain = BitConverter.ToSingle(p, 17);
            BonusItemGain = BitConverter.ToSingle(p, 21);
            BonusRemainSeconds = BitConverter.ToInt32(p, 25);
            BonusStampedAt = Time.unscaledTime;
            Changed?.Invoke();
        }

        private static void HandleRecoveryInfo(byte[] p)
        {
            // 20 bytes: exp and cost as 8-byte longs, then the 4-byte npc id.
            if (p == null || p.Length < 20) return;
            RecoveryExp = BitConverter.ToInt64(p, 0);
            RecoveryCost = BitConverter.ToInt64(p, 8);
            RecoveryNpcGaeaId = BitConverter.ToInt32(p, 16);
            RecoveryQuoteReceived?.Invoke();
        }

        private static void HandleRecoveryFb(byte[] p)
        {
            if (p == null || p.Length < 9) return;
            int fb = p[0];
            long exp = BitConverter.ToInt64(p, 1);
            // On success the quoted exp is zeroed while RecoveryCost and RecoveryNpcGaeaId keep
            // their values.
            if (fb == RecoveryFbOk) RecoveryExp = 0;
            RecoveryAnswered?.Invoke(fb, exp);
        }

        private static void HandleCharResetFb(byte[] p)
        {
            if (p == null || p.Length < 9) return;
            // Passes the feedback byte, the int at offset 1 and the int at offset 5 without
            // storing them.
            CharResetAnswered?.Invoke(p[0], BitConverter.ToInt32(p, 1), BitConverter.ToInt32(p, 5));
        }

        private static void HandleJumpFb(byte[] p)
        {
            // The jump reply is only logged; no state changes and no event is raised.
            if (p == null || p.Length < 5) return;
            int fb = p[0];
            int level = BitConverter.ToInt32(p, 1);
            Debug.Log($"[event] jumping level-up fb {fb}, level {level}");
        }
    }
}
