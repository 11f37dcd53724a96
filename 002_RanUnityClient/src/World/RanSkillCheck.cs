using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    // Skill-use precondition checks: resource/item failure enums, the local ammo
    // pre-check, and CanUse gating.
    public static class RanSkillCheck
    {
        public const bool ArrowBulletOptional = true;
        const int TarSpec = 1;
        const int TarSelfToSpec = 2;

        public enum Result
        {
            Ok,
            NotLearn,
            DelayTime,      // still cooling down
            NotItem,        // wrong weapon in its hand
            NotArrow,       // SKILL_NOTITEM_ARROW
            NotHp,
            NotMp,
            NotSp,
            NotCp,
            NoTarget,       // this skill needs one (SKILL_REQ_SELECT_TARGET)
            WrongTarget,    // that thing cannot take it (SKILL_WRONG_TARGET)
            TargetTooFar,   // out of range (NOTARGET_SKILL)
            Failed,
            NotCharm,       // charm is not equipped (SKILL_NOTITEM_CHARM)
            NotBullet,      // gun skill has no bullet (SKILL_NOTITEM_BULLET)
        }

        /// <summary>
        /// Ok, NotLearn, NotSp and Failed have no message key and return null.
        /// </summary>
        public static string MessageKey(Result result)
        {
            switch (result)
            {
                case Result.NotHp:    return "SKILL_NOTHP";
                case Result.NotMp:    return "SKILL_NOTMP";
                case Result.NotCp:    return "SKILL_NOTCP";
                case Result.NotArrow: return "SKILL_NOTITEM_ARROW";
                case Result.NotCharm: return "SKILL_NOTITEM_CHARM";
                case Result.NotBullet: return "SKILL_NOTITEM_BULLET";
                case Result.DelayTime:return "SKILL_DELAYTIME";
                case Result.NotItem:  return "SKILL_NOTITEM";
                case Result.NoTarget:       return "SKILL_REQ_SELECT_TARGET";
                case Result.WrongTarget:    return "SKILL_WRONG_TARGET";
                case Result.TargetTooFar:   return "NOTARGET_SKILL";
                default: return null;
            }
        }

        // True when the last failure was the peace-zone rule - lets the cast
        // button say WHY it is dark instead of leaving the player to guess.
        public static bool LastFailWasPeaceZone { get; private set; }

        // Best-effort local ammo gate only: if the item set hasn't been received yet,
        // or the level needs no ammo, never block — the server is authoritative.
        public static Result AmmoLocal(RanSkillTable.Skill skill, int level)
        {
            // Until the item set arrives, nothing is refused.
            if (skill == null || !GameSession.ItemsReceived)
                return Result.Ok;
            var data = skill.At(level);
            if (data == null || (data.UseArrow == 0 && data.UseCharm == 0 && data.UseBullet == 0))
                return Result.Ok;
            int held = LeftHandType();

            // A charm skill needs a charm (item class 7) in the left hand.
            if (data.UseCharm != 0 && held != 7) return Result.NotCharm;

            return Result.Ok;
        }

        // Item class held in the left hand (slot 6), or -1 when it is empty.
        static int LeftHandType()
        {
            var handItem = GameSession.HeldAt(6);
            // A slot mismatch or a count of zero or less is treated as an empty hand.
            if (handItem.Slot != GameSession.HandSlot(6) || handItem.Count <= 0) return -1;
            var def = RanItemTable.Get(handItem.MainId, handItem.SubId);
            if (def == null) return -1;
            return def.TypeId;
        }

        // Weapon, ammo and HP/MP/CP cost checks only - no target, range or
        // cooldown.
        public static Result HandsAndCost(RanSkillTable.Skill skill, int level)
        {
            if (skill == null) return Result.Failed;
            if (RanSkillWeaponRule.CheckLocal(skill) != RanSkillWeaponRule.Hand.None)
                return Result.NotItem;
            var ammo = AmmoLocal(skill, level);
            if (ammo != Result.Ok) return ammo;
            var data = skill.At(level);
            if (data == null) return Result.Ok;
            // HP uses <= so a cast can never spend the last of it. Example: Hp 50 with UseHp 50 is
            // NotHp. MP uses <, so Mp 30 with UseMp 30 passes.
            if (GameSession.Hp <= data.UseHp) return Result.NotHp;
            if (GameSession.Mp < data.UseMp) return Result.NotMp;
            // CP is checked only for characters that have it. This method reads live GameSession
            // values, whereas Check uses its arguments.
            if (GameSession.HasCp && GameSession.Cp < data.UseCp) return Result.NotCp;
            return Result.Ok;
        }


        // Why the last Check() refused, as the player should see it.
        public static string LastFailReason { get; private set; } = string.Empty;

        // Whether the local player may cast `skill' at `level' right now.
        public static Result Check(RanSkillTable.Skill skill, int level, int mapId,
                                   int targetGaeaId, bool targetAlive, float targetDistance,
                                   float bodyRadius, int hp, int mp, int sp, int cp)
        {
            // Both are reset on every call so an earlier refusal's text never lingers.
            LastFailReason = string.Empty;
            LastFailWasPeaceZone = false;
            // The gates run in this order and the first failure wins: stun, control loss, peace
            // zone, skill ban, passive, level data, target, cooldown, weapon, ammo, cost.
            if (skill == null) { LastFailReason = Tr.T("ไม่มีข้อมูลสกิล"); return Result.Failed; }
            // Stun: a stunned player cannot cast.
            if (RanBuffClient.IsStunned)
            {
                LastFailReason = Tr.F("ติดสตั้นอีก {0} วินาที", Mathf.CeilToInt(RanBuffClient.StunLeftAll));
                return Result.Failed;
            }
            // Control loss (taunt): a taunted player cannot cast either.
            // Unlike a stun this shows no countdown.
            if (RanBuffClient.ControlLost)
            {
                LastFailReason = Tr.T("ถูกควบคุมอยู่ ใช้สกิลไม่ได้");
                return Result.Failed;
            }
            // Peace zone: no casting outside a duel, except skills of spec
            // type 3.
            if (RanMapCatalog.IsPeaceZone(mapId) && !RanPvpClient.DuelActive
                && !skill.HasSpecType(3))
            { LastFailReason = Tr.T("เขตสงบ"); LastFailWasPeaceZone = true; return Result.Failed; }
            // A skill-ban effect refuses every skill for its remaining time.
            float banSecs = RanBuffClient.SkillBanSecondsLeft;
            if (banSecs > 0f)
            { LastFailReason = Tr.F("ติดผลสกิลห้ามใช้สกิลอีก {0} วินาที", Mathf.CeilToInt(banSecs)); return Result.Failed; }
            // A passive skill cannot be cast.
            if (skill.Role == "PASSIVE") { LastFailReason = Tr.T("สกิลติดตัว ใช้กดไม่ได้"); return Result.Failed; }
            var data = skill.At(level);
            if (data == null) { LastFailReason = Tr.F("ไม่มีข้อมูลระดับ {0} ของสกิลนี้", level); return Result.Failed; }

            if (skill.ImpactTarget == TarSpec ||
                skill.ImpactTarget == TarSelfToSpec)
            {
                // A target id of 0 means nothing is selected. Target and range refusals leave
                // LastFailReason empty, and MessageKey supplies their text.
                if (targetGaeaId == 0) return Result.NoTarget;

                if (!targetAlive)
                    return Result.WrongTarget;

                // A fixed 2 is allowed on top of the true range plus body radius.
                float maxDistance = bodyRadius + skill.TarRange + 2f;
                if (targetDistance > maxDistance) return Result.TargetTooFar;
            }

            // A cooling skill aimed at a far target reports TargetTooFar, because the range test
            // comes first.
            if (RanSkillCooldowns.Remaining(skill.MainId, skill.SubId) > 0f)
                return Result.DelayTime;

            // see `RanSkillWeaponRule.CheckLocal'
            if (RanSkillWeaponRule.CheckLocal(skill) != RanSkillWeaponRule.Hand.None)
                return Result.NotItem;

            var ammo = AmmoLocal(skill, level);
            if (ammo != Result.Ok) return ammo;

            if (hp <= data.UseHp) return Result.NotHp;
            if (mp < data.UseMp) return Result.NotMp;
            if (sp < data.UseSp) return Result.NotSp;
            // Unlike HandsAndCost, CP here is compared whatever HasCp says.
            if (cp < data.UseCp) return Result.NotCp;
            return Result.Ok;
        }
    }
}
