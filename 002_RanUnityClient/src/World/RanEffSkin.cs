/*
 * Records a character's equipped item ids, and optionally its sex and hair colour, in its
 * per-character effect state. It then refreshes the character's effect chain so the effects follow
 * the gear. AttachSelf gathers the local player's gear from GameSession and passes it to Attach.
 */
using UnityEngine;
using RanUnityClient.World.CharEffects;

namespace RanUnityClient.World
{
    public static class RanEffSkin
    {
        public static void Attach(GameObject characterRoot,
                                  int weaponMid, int weaponSid, int upperMid, int upperSid,
                                  int lowerMid, int lowerSid, int headMid, int headSid,
                                  int handMid = 0, int handSid = -1,
                                  int footMid = 0, int footSid = -1,
                                  int lhandMid = 0, int lhandSid = -1,
                                  int sex = -1, int hairColorPacked = -1)
        {
            // A null root is ignored before any state is looked up.
            if (characterRoot == null) return;
            var s = RanCharEffectState.Of(characterRoot);
            s.WeaponMid = weaponMid; s.WeaponSid = weaponSid;
            s.UpperMid  = upperMid;  s.UpperSid  = upperSid;
            s.LowerMid  = lowerMid;  s.LowerSid  = lowerSid;
            s.HeadMid   = headMid;   s.HeadSid   = headSid;
            // Hand, foot and left-hand ids are always written, so leaving them out resets them to
            // mid 0 and sid -1.
            s.HandMid = handMid; s.HandSid = handSid;
            s.FootMid = footMid; s.FootSid = footSid;
            s.LHandMid = lhandMid; s.LHandSid = lhandSid;
            // Sex and hair colour are overwritten only when given as zero or more, so the -1
            // defaults keep the stored values.
            if (sex >= 0) s.Sex = sex;
            if (hairColorPacked >= 0) s.HairColorPacked = hairColorPacked;
            // Refresh runs after every field is set, so it sees the whole gear at once.
            RanCharEffectChain.Refresh(characterRoot);
        }

        public static void AttachSelf(GameObject player)
        {
            // The two hand ids go through HandSlot first, while the other slots pass fixed indices
            // straight to LookAt.
            var weap    = RanUnityClient.Network.GameSession.LookAt(
                RanUnityClient.Network.GameSession.HandSlot(5));
            var upper   = RanUnityClient.Network.GameSession.LookAt(1);
            var lower   = RanUnityClient.Network.GameSession.LookAt(2);
            var head    = RanUnityClient.Network.GameSession.LookAt(0);
            var hand    = RanUnityClient.Network.GameSession.LookAt(3);
            var foot    = RanUnityClient.Network.GameSession.LookAt(4);
            var lhand   = RanUnityClient.Network.GameSession.LookAt(
                RanUnityClient.Network.GameSession.HandSlot(6));
            Attach(player, weap.Mid, weap.Sid, upper.Mid, upper.Sid, lower.Mid, lower.Sid, head.Mid, head.Sid,
                hand.Mid, hand.Sid, foot.Mid, foot.Sid, lhand.Mid, lhand.Sid,
                RanUnityClient.Network.GameSession.Sex,
                RanUnityClient.Network.GameSession.HairColor);
        }
    }
}
