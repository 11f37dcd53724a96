/*
 * Tracks the local character's death and revival with the server. Handle decodes resurrection
 * info, resurrection feedback and action broadcasts, keeps the offered options in Pending and the
 * request state in Waiting, and raises events for the interface. SendResurrectReq sends a request
 * only while Pending allows that type. An idle broadcast for this character ends the revival state
 * through ClearPending. A short local cooldown follows each confirmed revive-item use, and
 * FailureText turns feedback codes into messages.
 */
using System;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    public static class RanDeathClient
    {
        /// <summary>
        /// Revival types are bit flags, so AbleState can allow several at once. For example,
        /// AbleState 5 allows Nomal and SpecialItem.
        /// </summary>
        public const int Nomal = 1, Special = 2, SpecialItem = 4, Skill = 8, Forced = 16;
        /// <summary>The same types by what the rebirth dialog's buttons buy: the checkpoint, the
        /// lost experience back, the necklace (cur) and a skill's revive.</summary>
        public const int FbCheckBuy = Nomal, FbReExpBuy = Special, FbCurBuy = SpecialItem, FbSkillRevive = Skill;
        /// <summary>
        /// Result codes carried in feedback, one set per revival type. FailureText reads the
        /// Special and SpecialItem sets.
        /// </summary>
        public const int NomalFbEntryFail = 0, NomalFbOk = 1;
        public const int ItemFbFail = 0, ItemFbOk = 1, ItemFbNoItem = 2, ItemFbNotUse = 3, ItemFbCoolTime = 4;
        public const int SpecialFbFail = 0, SpecialFbOk = 1, SpecialFbNoMoney = 2, SpecialFbNoExp = 3, SpecialFbNotUse = 4;
        public const int ActionIdle = 0, ActionFalling = 11;
        /// <summary>
        /// Revival options from one info packet. AutoLeft counts down from ReceivedAt in unscaled
        /// time, so a zero timeScale does not stop it, and it stops at 0. With AutoSeconds 10
        /// received at 100, it reads 6 at 104.
        /// </summary>
        public sealed class Info
        {
            public int AbleState;
            public float ForcedSeconds, RestorePct;
            public long DecExp, ReExp, ReCost;
            public int StartMap, StartGate, AutoSeconds;
            public float ReceivedAt;
            public bool Allows(int type) { return (AbleState & type) != 0; }
            public float AutoLeft { get { return Mathf.Max(0f, AutoSeconds - (Time.unscaledTime - ReceivedAt)); } }
        }
        public static Info Pending { get; private set; }
        public static bool Waiting { get; private set; }
        public static event Action<Info> InfoReceived;
        public static event Action<int, int, long, long> FbReceived;
        public static event Action Cleared;
        public static event Action<int, int> RemoteAction;

        public const float ReviveItemCoolSeconds = 5f;
        /// <summary>
        /// Starts at -1, so no cooldown is active before the first confirmed item use.
        /// </summary>
        private static float reviveItemCoolUntil = -1f;
        public static bool ReviveItemCooling { get { return Time.unscaledTime < reviveItemCoolUntil; } }
        public static string ReviveItemCoolText
        {
            // The message is formatted with the cooldown as whole seconds.
            get { return Tr.F("สร้อยคืนชีพติดดีเลย์ {0} วินาทีหลังใช้ - รอสักครู่แล้วกดใหม่", (int)ReviveItemCoolSeconds); }
        }

        /// <summary>
        /// Returns true for the three message types it owns, even when it ignores a short packet or
        /// one for another character, and false for any other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_RESURRECT_INFO:
                    // Needs 52 bytes: the character number, then nine fields, read in the host's
                    // byte order. Only the local character's packet replaces Pending.
                    if (p.Length < 52) return true;
                    if (BitConverter.ToInt32(p, 0) != GameSession.ChaNum) return true;
                    Pending = new Info
                    {
                        AbleState = BitConverter.ToInt32(p, 4),
                        ForcedSeconds = BitConverter.ToSingle(p, 8),
                        RestorePct = BitConverter.ToSingle(p, 12),
                        DecExp = BitConverter.ToInt64(p, 16),
                        ReExp = BitConverter.ToInt64(p, 24),
                        ReCost = BitConverter.ToInt64(p, 32),
                        StartMap = BitConverter.ToInt32(p, 40),
                        StartGate = BitConverter.ToInt32(p, 44),
                        AutoSeconds = BitConverter.ToInt32(p, 48),
                        ReceivedAt = Time.unscaledTime,
                    };
                    Waiting = false;
                    // The local character is marked down before listeners run. Any request in
                    // flight is no longer waited on.
                    GameSession.SetDown(true);
                    if (InfoReceived != null) InfoReceived(Pending);
                    return true;

                case NetMsgType.NET_MSG_RESURRECT_FB:
                    // Needs 24 bytes: type and result as ints, then two 64-bit values passed to
                    // listeners without being read here.
                    if (p.Length < 24) return true;
                    int type = BitConverter.ToInt32(p, 0), result = BitConverter.ToInt32(p, 4);
                    long a = BitConverter.ToInt64(p, 8), b = BitConverter.ToInt64(p, 16);
                    Waiting = false;
                    // Cool only on a confirmed item use.
                    if (type == RanDeathClient.SpecialItem && result == ItemFbOk)
                        reviveItemCoolUntil = Time.unscaledTime + ReviveItemCoolSeconds;
                    if (FbReceived != null) FbReceived(type, result, a, b);
                    return true;

                case NetMsgType.NET_MSG_ACTION_BRD:
                    if (p.Length < 16) return true;
                    int who = BitConverter.ToInt32(p, 0);
                    int action = BitConverter.ToInt32(p, 4);
                    if (who == GameSession.ChaNum)
                    {
                        // Only an idle action from the local character ends the revival state, and
                        // its other actions are ignored. Other characters' actions go to
                        // RemoteAction.
                        if (action == ActionIdle) ClearPending();
                    }
                    else if (RemoteAction != null)
                    {
                        RemoteAction(who, action);
                    }
                    return true;
            }
            return false;
        }

        public static void ClearPending()
        {
            // Cleared is raised only when there was something to clear, so repeated calls notify
            // once.
            bool had = Pending != null || Waiting;
            Pending = null;
            Waiting = false;
            if (had && Cleared != null) Cleared();
        }

        public static void SendResurrectReq(int type)
        {
            // Ignored when there is no pending info, when the server did not allow this type, or
            // when there is no network manager. The 4-byte type is the whole payload. Waiting
            // stays set until feedback, new info or ClearPending.
            if (Pending == null || !Pending.Allows(type) || NetworkManager.Instance == null) return;
            Waiting = true;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9241u, BitConverter.GetBytes(type)));
        }

        public static string FailureText(int type, int result)
        {
            // Null means success or no message. Types other than Special and SpecialItem always
            // give null, and unknown results fall to each type's generic failure text.
            if (type == Special)
            {
                if (result == SpecialFbOk) return null;
                switch (result)
                {
                    case SpecialFbNoMoney: return RanGameText.Get("EMREQ_RECOVERY_FB_NOMONEY");
                    case SpecialFbNoExp: return RanGameText.Get("EMREQ_RECOVERY_FB_NOREEXP");
                    case SpecialFbNotUse: return RanGameText.Get("EMREQ_RECOVERY_FB_NOTUSE");
                    default: return RanGameText.Get("EMREQ_RECOVERY_FB_FAIL");
                }
            }
            if (type == SpecialItem)
            {
                if (result == ItemFbOk) return null;
                switch (result)
                {
                    case ItemFbNoItem: return RanGameText.Get("EMREQ_REVIVE_FB_NOITEM");
                    case ItemFbNotUse: return RanGameText.Get("EMREQ_REVIVE_FB_NOTUSE");
                    // The cooldown result shows the local cooldown text rather than a game string.
                    case ItemFbCoolTime: return ReviveItemCoolText;
                    default: return RanGameText.Get("EMREQ_REVIVE_FB_FAIL");
                }
            }
            return null;
        }
    }
}
