/*
 * Tracks a domination the server grants the local player: the controlled target, how long control
 * lasts, the skill used, and whether steering is switched on. Handle routes three domination
 * messages to their parsers. Begin sets the target and control window, feedback either drops
 * caster dominations or disarms, and move orders make the local player walk. TrySteer sends
 * throttled move requests for the target while steering is on, and Changed fires whenever target
 * or steering state is set.
 */
using System;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.World.CharEffects;

namespace RanUnityClient.World
{
    public static class RanDominateClient
    {
        /// <summary>
        /// Uses unscaled time, so the window runs out regardless of Time.timeScale; Disarm ends it
        /// early by clearing targetId.
        /// </summary>
        public static bool HasControl
            => targetId != 0 && Time.unscaledTime < controlUntil;
        public static int TargetCrow { get; private set; }
        public static int TargetId   => targetId;

        /// <summary>
        /// On only while steering is switched on and control is still held.
        /// </summary>
        public static bool SteerMode
        {
            get => steerMode && HasControl;
            // Changed fires on every set, even when the value is unchanged.
            set { steerMode = value; Changed?.Invoke(); }
        }

        public static event Action Changed;

        /// <summary>
        /// Returns false for message types it does not handle, so the caller can route them
        /// elsewhere.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_DOMINATE_BEGIN:      HandleBegin(p); return true;
                case NetMsgType.NET_MSG_DOMINATE_FB:         HandleFb(p);    return true;
                case NetMsgType.NET_MSG_DOMINATE_MOVE_ORDER: HandleMoveOrder(p); return true;
                default: return false;
            }
        }

        private static void HandleBegin(byte[] p)
        {
            // Needs at least 24 bytes: crow at 0, id at 4, and skill ids at 8 and 12. Bytes 16 to
            // 23 are not read.
            if (p == null || p.Length < 24) return;
            TargetCrow  = BitConverter.ToInt32(p, 0);
            targetId    = BitConverter.ToInt32(p, 4);
            int skillMid = BitConverter.ToInt32(p, 8);
            int skillSid = BitConverter.ToInt32(p, 12);
            // The duration is optional - ten seconds when the packet stops short of it.
            float duration = p.Length >= 28 ? BitConverter.ToSingle(p, 24) : 10f;
            // Control lasts at least half a second, so a duration of 0.2 still gives 0.5.
            controlUntil = Time.unscaledTime + Mathf.Max(0.5f, duration);
            SkillName    = RanSkillTable.Get(skillMid, skillSid)?.Name ?? string.Empty;
            // A new domination always starts with steering off.
            steerMode    = false;
            Changed?.Invoke();
        }

        private static void HandleFb(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            // A cancel code drops caster dominations without disarming; every other code disarms.
            if (BitConverter.ToInt32(p, 0) == FbCancel) { RanBuffClient.DropCasterDominations(); return; }
            Disarm();
        }

        private static void HandleMoveOrder(byte[] p)
        {
            if (p == null || p.Length < 12) return;
            var ppo = new Vector3(BitConverter.ToSingle(p, 0), BitConverter.ToSingle(p, 4),
                                  BitConverter.ToSingle(p, 8));
            // Three floats give the point; nothing happens when there is no local player.
            PlayerMovement.LocalPlayer?.BeginDominatedWalk(ppo);
        }

        public static void Disarm()
        {
            // Skips the Changed event when nothing is armed.
            if (targetId == 0 && !steerMode) return;
            targetId  = 0;
            steerMode = false;
            Changed?.Invoke();
        }

        public static void OnTargetGone(int crow, int id)
        {
            // Disarms only when both crow and id match the held target.
            if (targetId != 0 && crow == TargetCrow && id == targetId) Disarm();
        }

        /// <summary>Returns true if a steer command was sent.</summary>
        public static bool TrySteer(Vector3 point)
        {
            if (!SteerMode) return false;
            // Within 0.2 s of the last send the point is dropped, but true is still returned so
            // the input counts as handled.
            if (Time.unscaledTime < nextSendAt) return true;   // swallow, too fast
            nextSendAt = Time.unscaledTime + 0.2f;
            // The payload is 20 bytes: crow, id, then x, y and z, each four bytes in the machine's
            // byte order.
            var payload = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(TargetCrow), 0, payload, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(targetId),   0, payload, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(point.x),    0, payload, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(point.y),    0, payload, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(point.z),    0, payload, 16, 4);
            // Without a network manager nothing is sent, but the method still returns true.
            if (NetworkManager.Instance != null)
                NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_DOMINATE_MOVE_REQ, payload));
            return true;
        }

        public const int CrowPc  = 0, CrowMob = 2;
        public const int FbFail = 0, FbNaTarget = 1, FbOutOfDistance = 2, FbNotDominated = 3, FbSuccess = 4, FbCancel = 5;
        private static int   targetId;
        private static float controlUntil;
        private static float nextSendAt;

        public static string SkillName { get; private set; } = string.Empty;

        private static bool steerMode;
    }
}
