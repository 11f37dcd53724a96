/*
 * Works out which players and monsters a skill lands on, from the skill's target, realm and side
 * codes, the current selection, the caster position and an optional ground point. Select
 * dispatches to a zone, single-target, fan or ground helper, and each one appends Target entries
 * to a shared Result. It then trims that list from the end to the skill's target limit. Candidate
 * lists are sorted nearest first, so trimming keeps the nearest and any entry added up front, such
 * as the aimed target or the caster. SelectSub runs the same selection for a chained skill and
 * returns null rather than a refusal.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// สกิลลง "ที่ไหน ใคร และใครเข้าเกณฑ์" — ลอกตามไฟล์เซิร์ฟ GLTargetAndAutoSelect
    /// </summary>
    public static class RanSkillTargeting
    {
        // GLogicData.SKILL_IMPACT_TAR / REALM / SIDE / CROW
        public const int TAR_SELF = 0;
        public const int TAR_SPEC = 1;
        public const int TAR_SELF_TOSPEC = 2;
        public const int TAR_ZONE = 3;
        public const int TAR_LAND = 4;

        /// <summary>
        /// Realm codes, read from ImpactRealm, choose the shape: only the caster, a circle, a kept
        /// zone that Select always refuses, or a fan.
        /// </summary>
        public const int REALM_SELF = 0;
        public const int REALM_ZONE = 1;
        public const int REALM_KEEP_ZONE = 2;
        public const int REALM_FANWIZE = 3;

        /// <summary>
        /// Side codes, read from ImpactSide, choose who counts. They decide which of
        /// CollectPartyMates, CollectAnyPlayers, CollectEnemies or the fan filters is used.
        /// </summary>
        public const int SIDE_PARTY = 0;
        public const int SIDE_ENEMY = 1;
        public const int SIDE_ANYBODY = 2;

        /// <summary>
        /// Written into Target.Crow; only these two kinds are ever produced here.
        /// </summary>
        public const int CROW_PC = 0;
        public const int CROW_MOB = 2;

        /// <summary>
        /// Hard ceiling on list length: Cap, OurOrAnybodyZone and FanCap all clamp to it.
        /// </summary>
        public const int EMTARGET_NET = 24; // GLCONST_CHAR::wMaxSkillTargetNum
        /// <summary>ไม่มีคำว่าพัด - angle ไม่ได้ใส่</summary>
        public const float NoAngleLimit = -1f;

        /// <summary>สกิลที่มาจากสกิลอื่น - ไม่ได้ลงด้วยมือ ลงตามเป้าของสกิลแม่</summary>
        public static Result SelectSub(RanSkillTable.Skill parent, int level,
            int selectedId, bool selectedIsPlayer, Vector3 casterPos)
        {
            // Null, not a refused Result, so callers can read any non-null return as usable.
            if (parent == null || !parent.HasSubSkill) return null;

            var sub = parent.SubSkill;
            // SubSkill is null when the chained id is missing from the skill table; the warning
            // names both ids so the data gap can be found.
            if (sub == null)
            {
                Debug.LogWarning($"[skills] '{parent.Name}' ({parent.MainId}/{parent.SubId}) chains to " +
                                 $"{parent.MultiTargetMain}/{parent.MultiTargetSub}, which is not in " +
                                 "Resources/Data/skills.json - the chain cannot be aimed.");
                return null;
            }

            // The sub-skill reuses the parent's level and selection, but no ground point is
            // passed, so a ground-aimed sub-skill takes its no-ground path.
            var r = Select(sub, level, selectedId, selectedIsPlayer, casterPos);
            // Any refusal or empty target list collapses to null here.
            if (r == null || !r.Ok || r.Targets.Count == 0)
                return null;
            return r;
        }

        /// <summary>เลือกเป้าตามฟอร์มเซิร์ฟ - สกิลนี้ใส่เป้าอย่างไร ใช้แบบนั้น ไม่ใช่ strBase</summary>
        public static Result Select(RanSkillTable.Skill skill, int level,
            int selectedId, bool selectedIsPlayer, Vector3 casterPos, Vector3? landPoint = null)
        {
            // A Result object is returned on every path; failures leave Ok false and put the
            // reason in Refusal.
            var r = new Result();
            if (skill == null) { r.Refusal = "no skill"; return r; }

            int realm = skill.ImpactRealm;
            int side = skill.ImpactSide;

            switch (skill.ImpactTarget)
            {
                case TAR_SELF:                              // 0 ตัวเอง
                    switch (realm)
                    {
                        case REALM_KEEP_ZONE:
                            r.Refusal = "REALM_KEEP_ZONE";
                            return r;
                        case REALM_SELF:
                            AddSelf(r);
                            r.Ok = true;
                            return r;
                        case REALM_ZONE:
                            return SelfZone(skill, level, side, casterPos, r);
                        default:
                            r.Refusal = "TAR_SELF: realm " + realm;
                            return r;
                    }

                case TAR_SPEC:                              // 1 ชี้เป้า
                    // A selectedId of 0 means nothing is selected.
                    if (selectedId == 0)
                    { r.Refusal = "no target"; return r; }
                    switch (realm)
                    {
                        case REALM_KEEP_ZONE:               // 2 กาง
                            r.Refusal = "REALM_KEEP_ZONE";
                            return r;
                        case REALM_SELF:
                            return TarSpecSingle(side, selectedId, selectedIsPlayer, r);
                        case REALM_ZONE:                    // 1 ชี้เป้า+วง
                            return TarSpecZone(skill, level, side, selectedId, selectedIsPlayer, casterPos, r);
                        case REALM_FANWIZE:                 // 3 พัด
                            if (side != SIDE_ENEMY)
                            { r.Refusal = "FANWIZE ต้องเป็นฝ่ายศัตรู"; return r; }
                            // preAddSelected is true, so the aimed target sits at index 0 and
                            // survives the fan cap.
                            return Fanwize(skill, level, side, selectedId, selectedIsPlayer, casterPos, null, true, r);
                        default:
                            r.Refusal = "TAR_SPEC: realm " + realm;
                            return r;
                    }

                case TAR_SELF_TOSPEC:                       // 2 ตัวเอง → วง เสมอ
                    // The side check runs before the selection check, so a non-enemy skill gives
                    // this refusal even with nothing selected.
                    if (side != SIDE_ENEMY)
                    { r.Refusal = "TAR_SELF_TOSPEC ต้องเป็นฝ่ายศัตรู"; return r; }
                    if (selectedId == 0)
                    { r.Refusal = "no target"; return r; }
                    // The side here is always enemy, so TarSpecZone takes its
                    // circle-around-the-target branch.
                    return TarSpecZone(skill, level, side, selectedId, selectedIsPlayer, casterPos, r);

                case TAR_ZONE:                              // 3 วง / พัด
                    // กำหนดพื้น -> วง/พัด ตรง ๆ
                    if (landPoint.HasValue)
                        return ZoneAtGround(skill, level, side, landPoint.Value, casterPos, r);
                    if (selectedId == 0)
                    { r.Refusal = "no target"; return r; }
                    if (realm == REALM_FANWIZE)
                        return Fanwize(skill, level, side, selectedId, selectedIsPlayer, casterPos, null, false, r);
                    if (side == SIDE_PARTY)
                        return TarZoneOurZone(skill, level, selectedId, selectedIsPlayer, casterPos, r);
                    return TarSpecZone(skill, level, side, selectedId, selectedIsPlayer, casterPos, r);

                case TAR_LAND:                              // 4 พื้นที่ - ตัวเอง + วง
                    // With a ground point the circle is placed there for the skill's own side.
                    // Without one it is centred on the caster and gathers the party side.
                    if (landPoint.HasValue)
                        return ZoneAtGround(skill, level, side, landPoint.Value, casterPos, r);
                    return SelfZone(skill, level, SIDE_PARTY, casterPos, r);

                default:
                    r.Refusal = "impactTarget " + skill.ImpactTarget;
                    return r;
            }
        }

        // ---------------------------------------------------------- พื้น / วง / พัด

        /// <summary>TAR_ZONE / TAR_LAND: วาง ณ จุดบนพื้น</summary>
        static Result ZoneAtGround(RanSkillTable.Skill skill, int level,
            int side, Vector3 point, Vector3 casterPos, Result r)
        {
            // Fanwize gets id 0 and a ground aim, so its axis points from the caster to the ground
            // point. Its Ok and Refusal are overwritten just below.
            if (skill.ImpactRealm == REALM_FANWIZE)
            {
                Fanwize(skill, level, side, 0, false, casterPos, point, false, r);
            }
            else
            {
                r.LandPoint = point;
                float radius = ApplyRadius(skill, level);

                // The caster is added even if the ground point is far away; teammates are gathered
                // around the point itself.
                if (side == SIDE_PARTY)
                {
                    AddSelf(r);
                    CollectPartyMates(point, radius, r);
                    Cap(skill, level, r);
                }
                else if (side == SIDE_ENEMY)
                {
                    // With skipId 0 and skipIsPlayer false, CollectEnemies drops only a monster
                    // whose id is 0.
                    CollectEnemies(point, radius, 0, false, r);
                    int max = MaxTargets(skill, level);
                    // Here a MaxTargets of 0 or less leaves the list untrimmed, unlike Cap, which
                    // falls back to EMTARGET_NET.
                    if (max > 0 && r.Targets.Count > max) r.Targets.RemoveRange(max, r.Targets.Count - max);
                }
                // SIDE_ANYBODY วางบนพื้น: ร่ายใส่คนไม่ได้ - เหลือแค่แมพบัฟ
            }
            // A ground placement always succeeds, even with an empty list, so the skill can still
            // be dropped on open ground.
            r.Ok = true;
            r.Refusal = null;
            return r;
        }

        // ------------------------------------------------------------------ วง

        static void AddSelf(Result r) => r.Targets.Add(new Target(CROW_PC, GameSession.ChaNum));

        /// <summary>REALM_ZONE แบบตัวเอง: รอบตัว</summary>
        static Result SelfZone(RanSkillTable.Skill skill, int level, int side, Vector3 casterPos, Result r)
        {
            float radius = ApplyRadius(skill, level);

            if (side == SIDE_PARTY)
            {
                AddSelf(r);
                // Skills with the ALLLIFE spec type also gather dead or downed teammates.
                CollectPartyMates(casterPos, radius, r, includeDead: skill.HasSpecType((int)RanSkillContract.SpecType.ALLLIFE));
            }
            else if (side == SIDE_ANYBODY)
            {
                // CollectAnyPlayers gets a skip id of 0, so it filters nobody out by id.
                AddSelf(r); // TARIMPACT_AREA_TRUE_SELF
                CollectAnyPlayers(casterPos, radius, 0, r);
            }
            if (side == SIDE_ENEMY)
                CollectEnemies(casterPos, radius, 0, false, r);

            // Cap never trims below one entry, so for party and anybody sides the caster at index
            // 0 always survives.
            Cap(skill, level, r);
            r.Ok = r.Targets.Count > 0;
            if (!r.Ok) r.Refusal = "ไม่มีใครอยู่ในวง";
            return r;
        }

        /// <summary>REALM_ZONE + SIDE_PARTY แบบชี้เป้า: "รอบเป้า" รวมฝ่ายเดียวกัน</summary>
        static Result TarZoneOurZone(RanSkillTable.Skill skill, int level,
            int selectedId, bool selectedIsPlayer, Vector3 casterPos, Result r)
        {
            AddSelf(r);
            // When the selected unit has no known position, the circle falls back to the caster's
            // position.
            var centre = PositionOf(selectedId, selectedIsPlayer) ?? casterPos;
            CollectPartyMates(centre, ApplyRadius(skill, level), r);
            Cap(skill, level, r);

            r.Ok = r.Targets.Count > 0;
            if (!r.Ok) r.Refusal = "ไม่มีใครอยู่ในวง";
            return r;
        }

        /// <summary>REALM_SELF + TAR_SPEC: เป้าเดียว (ท้าวออนแบ็กส์ - ASAddStateEffect(pTarget,...))</summary>
        static Result TarSpecSingle(int side, int selectedId, bool selectedIsPlayer, Result r)
        {
            // Side values outside the three checked cases pass through with no check.
            switch (side)
            {
                case SIDE_PARTY:
                    if (!selectedIsPlayer)
                    { r.Refusal = "สกิลฝ่ายเดียวกันลงมอนไม่ได้"; return r; }
                    break;
                case SIDE_ANYBODY:
                    if (!selectedIsPlayer)
                    { r.Refusal = "สกิลนี้ลงมอนไม่ได้"; return r; }
                    break;
                case SIDE_ENEMY:
                    if (!Damageable(selectedId, selectedIsPlayer))
                    { r.Refusal = "เป้านี้ตีไม่ได้"; return r; }
                    break;
            }
            // Crow comes from the selection kind: CROW_PC for a player, CROW_MOB otherwise.
            r.Targets.Add(new Target(selectedIsPlayer ? CROW_PC : CROW_MOB, selectedId));
            r.Ok = true;
            return r;
        }

        /// <summary>
        /// Target-centred circle for enemy skills; party and anybody sides are handed off to a
        /// circle around the selected player or the caster.
        /// </summary>
        static Result TarSpecZone(RanSkillTable.Skill skill, int level, int side,
            int selectedId, bool selectedIsPlayer, Vector3 casterPos, Result r)
        {
            // 2 = "รอบตัว" ไม่ใช่ "รอบเป้า" (SKILLFACT_SIZE_2) - กางอาคม / แสนคมกระบี่
            if (side == SIDE_PARTY || side == SIDE_ANYBODY)
                return OurOrAnybodyZone(skill, level, side, selectedId, selectedIsPlayer, casterPos, r);

            // ศัตรู = "รอบเป้า" เสมอ - ใส่เป้าก่อน
            r.Targets.Add(new Target(selectedIsPlayer ? CROW_PC : CROW_MOB, selectedId));

            // If the target's position is unknown, the list keeps only the aimed target.
            var centre = PositionOf(selectedId, selectedIsPlayer);
            if (centre.HasValue)
            {
                float radius = ApplyRadius(skill, level);
                // The aimed unit is passed as the skip id, so CollectEnemies does not add it a
                // second time.
                if (radius > 0f) CollectEnemies(centre.Value, radius, selectedId, selectedIsPlayer, r);
            }
            int max = MaxTargets(skill, level);
            // Example: Targets 3, with the aimed monster and five others in the circle, keeps the
            // aimed one plus the two nearest.
            if (max > 0 && r.Targets.Count > max) r.Targets.RemoveRange(max, r.Targets.Count - max);

            r.Ok = true; // เป้าเดิมอยู่ในลิสท์เสมอ - ไม่มีทางว่าง
            return r;
        }

        /// <summary>REALM_ZONE + TAR_SPEC + SPECTYPE_SIZE2 + SIDE_ANYBODY/PARTY: แก้วศิล = วงรอบตัว</summary>
        static Result OurOrAnybodyZone(RanSkillTable.Skill skill, int level, int side,
            int selectedId, bool selectedIsPlayer, Vector3 casterPos, Result r)
        {
            // "ทั่วไป" กับ "ฝ่ายเดียวกัน" แตกได้ที่ CROW - มอนสีเขียว = ออก no_target (UI.cs:4324-4330)
            if (!selectedIsPlayer)
            { r.Refusal = side == SIDE_PARTY ? "สกิลฝ่ายเดียวกันลงมอนไม่ได้" : "สกิลนี้ลงมอนไม่ได้"; return r; }

            // Computed up front because the caster-insertion check below also uses it.
            float radius = ApplyRadius(skill, level);
            // ช่อง 0 ของลิสท์รวม = ตัวเอง (EMSPEC_ANYBODY_SIZE2, useful lines 121-125) - แล้วไล่คน
            bool self = selectedId == GameSession.ChaNum;
            Vector3 centre;
            // When the caster selects themself, the caster takes slot 0 and the circle is centred
            // on the caster.
            if (self)
            {
                AddSelf(r);
                centre = casterPos;
            }
            else
            {
                var p = PositionOf(selectedId, true);
                // A selected player with no known position refuses the cast outright.
                if (!p.HasValue) { r.Refusal = "no target"; return r; }
                centre = p.Value;
            }

            int max = MaxTargets(skill, level);
            // Example: Targets 0 becomes 24, Targets 30 becomes 24, and Targets 5 stays 5.
            if (max <= 0 || max > EMTARGET_NET) max = EMTARGET_NET;
            // Only false when the caster is already in and max is 1; then the list holds just the
            // caster.
            if (r.Targets.Count < max)
            {
                // ลิสท์ฝ่ายเดียว (EMSPEC_ALLLIFE_SIZE2_PARTY = 17) แยกตัว - ENEMY กับ DAMAGE "ศัตรู" ข้ามฝ่ายปาร์ตี้เดียวกัน
                int before = r.Targets.Count;
                if (side == SIDE_PARTY)
                    CollectPartyMates(centre, radius, r);
                else
                    CollectAnyPlayers(centre, radius, 0, r);
                // ตัวเอง (0310 ใส่คน 1 ยิง 3 ตูม - สกิลกระจาย)
                if (!self)
                {
                    // Distances are measured flat on the XZ plane. The caster is added only when
                    // inside the selected player's circle.
                    var delta = casterPos - centre; delta.y = 0f;
                    float d2 = delta.sqrMagnitude;
                    if (d2 <= radius * radius)
                    {
                        // ตามระยะ - แทรกตามลำดับ
                        int at = r.Targets.Count;
                        // Scans only the players just collected, which are in distance order. The
                        // first one farther than the caster gives the insert index; players with
                        // no position are skipped, and the caster is appended if nobody is
                        // farther. Example: players at distances 2 and 5 with the caster at 3 put
                        // the caster at index 1.
                        for (int i = before; i < r.Targets.Count; i++)
                        {
                            var p = PositionOf(r.Targets[i].Id, true);
                            if (!p.HasValue) continue;
                            var del2 = p.Value - centre; del2.y = 0f;
                            if (del2.sqrMagnitude > d2) { at = i; break; }
                        }
                        r.Targets.Insert(at, new Target(CROW_PC, GameSession.ChaNum));
                    }
                }
                // Trimming from the end drops the farthest players, and may drop the caster if the
                // caster was inserted late.
                if (r.Targets.Count > max) r.Targets.RemoveRange(max, r.Targets.Count - max);
            }
            r.Ok = r.Targets.Count > 0;
            if (!r.Ok) r.Refusal = "ไม่มีใครอยู่ในวง";
            return r;
        }

        // ------------------------------------------------------------------ พัด

        /// <summary>
        /// REALM_FANWIZE + TAR_ZONE/TAR_SPEC: ฝ่ายศัตรู เท่านั้น (useful line 92). PIERCE คูณ MAX_HIT.
        /// </summary>
        static Result Fanwize(RanSkillTable.Skill skill, int level, int side,
            int selectedId, bool selectedIsPlayer, Vector3 casterPos, Vector3? aimGround, bool preAddSelected, Result r)
        {
            Vector3 aim; float reach;
            if (aimGround.HasValue)
            {
                aim = aimGround.Value;
                // Both branches use a reach of 4, which is added to the apply radius.
                reach = 4f;
                r.LandPoint = aimGround;
            }
            else
            {
                // With no known aim position, the aim equals the caster position, and FanAxis then
                // falls back to world forward.
                aim = PositionOf(selectedId, selectedIsPlayer) ?? casterPos;
                reach = selectedIsPlayer ? 4f : 4f;
            }

            Vector3 axis = FanAxis(casterPos, aim);
            // Example: ApplyRangeOf returns 10, so ApplyRadius is 16 and the fan radius is 4 + 16
            // = 20.
            float radius = reach + ApplyRadius(skill, level);
            float halfCos = FanHalfCos(skill, level);

            // Adding the aimed unit first keeps it at index 0, ahead of the distance-sorted rows.
            if (preAddSelected)
                r.Targets.Add(new Target(selectedIsPlayer ? CROW_PC : CROW_MOB, selectedId));

            // ตัวเอง - SPECTYPE_ALLLIFEPARTY ยิงเราด้วย (useful lines 109-119)
            if (side == SIDE_PARTY) AddSelf(r);

            // preAddSelected is passed as aimedAlreadyIn so CollectFan skips the aimed unit
            // instead of listing it twice.
            CollectFan(side, casterPos, axis, radius, halfCos, selectedId, selectedIsPlayer, preAddSelected, r);

            int cap = FanCap(skill, level);
            // Cuts from the end, so the pre-added target and the nearest hits are kept.
            if (r.Targets.Count > cap) r.Targets.RemoveRange(cap, r.Targets.Count - cap);

            r.Ok = r.Targets.Count > 0;
            if (!r.Ok) r.Refusal = "ไม่มีใครอยู่ในพัด";
            return r;
        }

        /// <summary>เส้นกลางพัด - ไม่เกิด (ไม่ได้เลือก / ไม่ได้กำหนดพื้น) อิงตัวร่าย</summary>
        public static Vector3 FanAxis(Vector3 casterPos, Vector3 aim)
        {
            var d = aim - casterPos; d.y = 0f;
            // A near-zero flat offset means caster and aim coincide; Vector3.forward gives a
            // defined direction instead of normalising a zero vector.
            return d.sqrMagnitude < 1e-6f ? Vector3.forward : d.normalized;
        }

        /// <summary>
        /// cos ของครึ่งนอกของพัด - -1 (NoAngleLimit) ถ้า angle เว้นไว้ (ไม่จำกัด).
        /// angle &lt; 90 → ขอบสอบที่ caster ได้ (half &lt; 90) · angle=90 → แตะ tangent · &gt;90 → เลยไป
        /// </summary>
        public static float FanHalfCos(RanSkillTable.Skill skill, int level)
        {
            int angle = AngleOf(skill, level);
            // An angle of 0 or below turns the angle test off; only the radius applies.
            if (angle <= 0) return NoAngleLimit;
            // angle is the full width in degrees, so PI * angle / 360 is half of it in radians.
            // Example: angle 90 gives cos(45°) ≈ 0.707, and angle 180 gives about 0, a half-plane
            // in front.
            return Mathf.Cos(Mathf.PI * angle / 360f);
        }

        static void CollectFan(int side, Vector3 casterPos, Vector3 axis, float radius, float halfCos,
            int aimedId, bool aimedIsPlayer, bool aimedAlreadyIn, Result r)
        {
            // Rows carry the squared flat distance so players and monsters can be merged into one
            // nearest-first order.
            var rows = new List<(float d2, Target t)>();

            // ---- ผู้เล่น
            var mgr = RemotePlayerManager.Instance;
            if (mgr != null)
                foreach (var it in mgr.All)
                {
                    var p = it.Value;
                    // Inactive player objects are ignored.
                    if (p == null || !p.gameObject.activeInHierarchy) continue;

                    // เป้าที่กด - ลำดับแรกเสมอ (useful lines 210-225) - แต่ "หล่นแล้ว" ตีเป้าหล่นไม่ได้ (EMIMPACT_REALM_FANWIZE, line 209)
                    if (aimedIsPlayer && it.Key == aimedId && aimedAlreadyIn) continue;

                    // ตายแล้ว - ตีเป้าตายไม่ได้ (GLPeriod.cpp:9232 IsEmptyTargetID)
                    var wh = RanPvpClient.RemoteHpOf(it.Key);
                    // A player whose hp is unknown (null) is treated as alive.
                    if (wh != null && wh.Value.hp <= 0) continue;

                    if (p.IsDown) continue;

                    if (side == SIDE_PARTY)
                    {
                        // ฝ่ายเดียวกัน - ปาร์ตี้เตอร์ ไม่ใช่กิล
                        if (!RanPartyClient.IsPartyMate(it.Key) || RanPvpClient.IsHostile(it.Key)) continue;
                    }
                    else if (side == SIDE_ENEMY)
                    {
                        // ฝ่ายศัตรู - กิล/ปาร์ตี้ว่าใจ! เหมือนวง (IsCharBattle → useful 205-209)
                        if (!aimedIsPlayer || it.Key != aimedId)
                            if (!RanPvpClient.CanAttack(p)) continue;
                    }

                    // InFan also hands back the squared distance used for sorting.
                    if (InFan(casterPos, axis, radius, halfCos, p.transform.position, out float d2))
                        rows.Add((d2, new Target(CROW_PC, it.Key)));
                }

            // ---- มอน
            if (side == SIDE_ENEMY)
            {
                // Monsters are considered only for enemy-side fans.
                var wn = WorldNet.Instance;
                if (wn != null)
                {
                    var mobs = new List<(int id, Vector3 pos)>();
                    // Monsters are first pulled from the circle around the caster, then filtered
                    // by angle.
                    wn.CollectMobsInRadius(casterPos, radius, mobs);
                    foreach (var (id, pos) in mobs)
                    {
                        // Skips the aimed monster only when it was already pre-added.
                        if (aimedAlreadyIn && !aimedIsPlayer && id == aimedId) continue;
                        if (InFan(casterPos, axis, radius, halfCos, pos, out float d2))
                            rows.Add((d2, new Target(CROW_MOB, id)));
                    }
                }
            }

            // ใกล้ก่อน เท่านั้น - ไม่ใช่ตามศักดิ์
            rows.Sort((a, b) => a.d2.CompareTo(b.d2));
            // Sorted rows are appended after any entries already in the list, never in front of
            // them.
            foreach (var (_, t) in rows)
                r.Targets.Add(t);
        }

        /// <summary>อยู่ในพัดหรือไม่ - หน่วยวัดเป็นระยะ² เหมือนวง</summary>
        public static bool InFan(Vector3 from, Vector3 axis, float radius, float halfCos, Vector3 at, out float d2)
        {
            // Height is ignored; the test runs on the XZ plane only.
            var d = at - from; d.y = 0f;
            d2 = d.sqrMagnitude;
            // Example: caster at origin, axis (0,0,1), radius 20, halfCos 0.707, unit at (1,0,3):
            // d2 = 10 ≤ 400, dist ≈ 3.16, dot ≈ 0.949 ≥ 0.707, so the unit is inside.
            if (d2 > radius * radius) return false;
            // NoAngleLimit (-1) passes every unit that is within the radius.
            if (halfCos <= -1f) return true;
            float dist = Mathf.Sqrt(d2);
            if (dist <= 1e-3f) return true; // ตรงกลางพอดี - นับเป็นอยู่ในมุม
            return Vector3.Dot(d / dist, axis) >= halfCos;
        }

        /// <summary>ลงเป้าสูงสุดของพัด: targets × (pierce+1)</summary>
        public static int FanCap(RanSkillTable.Skill skill, int level)
        {
            var s = skill.At(level);
            // A level with no data counts as one target and no pierce.
            int targets = Mathf.Max(1, s?.Targets ?? 0);
            int slices = (s?.Pierce ?? 0) + 1;
            // Example: Targets 3 with Pierce 2 gives 9; Targets 10 with Pierce 4 gives 50, clamped
            // to 24.
            return Mathf.Clamp(targets * slices, 1, EMTARGET_NET);
        }

        // ------------------------------------------------------------------ helpers

        // GLCONST_SKILL::angle - ไม่อยู่ใน manifest · 0 (เว้น) = ไม่จำกัด
        static int AngleOf(RanSkillTable.Skill skill, int level) => skill.At(level)?.Angle ?? 0;


        /// <summary>มอนสู้ได้/ศัตรูปะทะ/คนที่ไม่ใช่ตัวเอง - "รอบเป้ากี่คน"</summary>
        static void CollectEnemies(Vector3 centre, float radius, int skipId, bool skipIsPlayer, Result r)
        {
            var rows = new List<(float d2, Target t)>();

            var mgr = RemotePlayerManager.Instance;
            if (mgr != null)
            {
                // Compared squared, so no square root is needed per player.
                float r2 = radius * radius;
                foreach (var kv in mgr.All)
                {
                    if (kv.Value == null) continue;
                    if (skipIsPlayer && kv.Key == skipId) continue;
                    var wh = RanPvpClient.RemoteHpOf(kv.Key);
                    if (wh != null && wh.Value.hp <= 0) continue;
                    if (kv.Value.IsDown) continue;
                    // Players must be alive, not down, and attackable; a player with unknown hp
                    // passes the hp check.
                    if (!RanPvpClient.CanAttack(kv.Value)) continue; // mouse in GetTargetID

                    var d = kv.Value.transform.position - centre; d.y = 0f; float d2 = d.sqrMagnitude;
                    if (d2 > r2) continue;
                    rows.Add((d2, new Target(CROW_PC, kv.Key)));
                }
            }

            // Monster positions from CollectMobsInRadius are taken as already in range; only their
            // flat distance is recomputed for sorting.
            var wn = WorldNet.Instance;
            if (wn != null)
            {
                var mobs = new List<(int id, Vector3 pos)>();
                wn.CollectMobsInRadius(centre, radius, mobs);
                foreach (var (id, pos) in mobs)
                {
                    // A monster is skipped only when the skip id names a monster and matches this
                    // id.
                    if (skipIsPlayer || id != skipId)
                    { var d = pos - centre; d.y = 0f; rows.Add((d.sqrMagnitude, new Target(CROW_MOB, id))); }
                }
            }

            rows.Sort((a, b) => a.d2.CompareTo(b.d2));
            // Players and monsters come out in one nearest-first order, which is the order the
            // callers' trimming relies on.
            foreach (var (_, t) in rows) r.Targets.Add(t);
        }

        /// <summary>คนในปาร์ตี้/กิลเรา ในรัศมี - รอบตัวเราเอง และ "รอบเป้า" เมื่อเป้าเป็นเรา (EMSPEC_PARTY_SIZE2)</summary>
        static void CollectPartyMates(Vector3 centre, float radius, Result r, bool includeDead = false)
        {
            var mgr = RemotePlayerManager.Instance;
            // A radius of 0 or less collects nobody.
            if (mgr == null || radius <= 0f) return;
            float r2 = radius * radius;
            var rows = new List<(float d2, int id)>();
            foreach (var kv in mgr.All)
            {
                var p = kv.Value;
                if (p == null || !p.gameObject.activeInHierarchy) continue;
                if (!RanPartyClient.IsPartyMate(kv.Key)) continue;
                // Hostile status excludes even party members.
                if (RanPvpClient.IsHostile(kv.Key)) continue; // ศัตรูกิล/ศึก
                // includeDead lifts both the hp check and the downed check.
                if (!includeDead)
                {
                    var wh = RanPvpClient.RemoteHpOf(kv.Key);
                    if (wh != null && wh.Value.hp <= 0) continue;
                    if (p.IsDown) continue;
                }

                var d = p.transform.position - centre; d.y = 0f; float d2 = d.sqrMagnitude;
                if (d2 > r2) continue;
                rows.Add((d2, kv.Key));
            }
            // Appended after whatever is already in the list, such as the caster added by the
            // caller.
            rows.Sort((a, b) => a.d2.CompareTo(b.d2));
            foreach (var (_, id) in rows) r.Targets.Add(new Target(CROW_PC, id));
        }

        /// <summary>ทุกคนในรัศมี (รวมศัตรูกิล) ยกเว้นตัวเอง - ลิสท์ฝ่ายเดียวกัน (EMSPEC_ALLLIFE_SIZE2_PARTY = 17)
        /// ดิบ ๆ ไม่แตกฝ่าย - ENEMY/DAMAGE "ศัตรู" ข้ามฝ่ายปาร์ตี้เดียวกัน (pvp_clientside.md Phase E)</summary>
        static void CollectAnyPlayers(Vector3 centre, float radius, int skipChaNum, Result r)
        {
            var mgr = RemotePlayerManager.Instance;
            // A radius of 0 or less collects nobody.
            if (mgr == null || radius <= 0f) return;
            float r2 = radius * radius;
            var rows = new List<(float d2, int id)>();
            foreach (var kv in mgr.All)
            {
                var p = kv.Value;
                if (p == null || !p.gameObject.activeInHierarchy) continue;
                // skipChaNum is the only id filter; callers here pass 0, so nobody is filtered out
                // by id.
                if (kv.Key == skipChaNum) continue;
                var wh = RanPvpClient.RemoteHpOf(kv.Key);
                if (wh != null && wh.Value.hp <= 0) continue;
                if (p.IsDown) continue;
                var d = p.transform.position - centre; d.y = 0f; float d2 = d.sqrMagnitude;
                if (d2 > r2) continue;
                rows.Add((d2, kv.Key));
            }
            rows.Sort((a, b) => a.d2.CompareTo(b.d2));
            foreach (var (_, id) in rows) r.Targets.Add(new Target(CROW_PC, id));
        }

        /// <summary>EMTARGET_NET (wMaggtargetnum): max ไม่เกิน</summary>
        static void Cap(RanSkillTable.Skill skill, int level, Result r)
        {
            int max = MaxTargets(skill, level);
            // A missing or 0 limit falls back to EMTARGET_NET rather than removing the cap.
            if (max <= 0 || max > EMTARGET_NET) max = EMTARGET_NET;
            if (r.Targets.Count > max) r.Targets.RemoveRange(max, r.Targets.Count - max);
        }

        /// <summary>พื้นที่ + ระยะเผื่อ</summary>
        static float ApplyRadius(RanSkillTable.Skill skill, int level)
            => 4f + skill.ApplyRangeOf(skill.At(level)) + 2f;

        /// <summary>
        /// Returns 0 when the level has no data; callers read 0 as either no trim or EMTARGET_NET.
        /// </summary>
        static int MaxTargets(RanSkillTable.Skill skill, int level) => skill.At(level)?.Targets ?? 0;

        static bool Damageable(int id, bool isPlayer)
        {
            if (isPlayer)
            {
                // A player that RemotePlayerManager does not know cannot be hit. A known player
                // with unknown hp counts as hittable.
                if (RemotePlayerManager.Instance?.GetPlayer(id) == null) return false;
                var wh = RanPvpClient.RemoteHpOf(id);
                return wh == null || wh.Value.hp > 0;
            }
            // A monster is judged only by WorldNet's alive check; no world state means not
            // damageable.
            return WorldNet.Instance != null && WorldNet.Instance.IsMobAlive(id);
        }

        static Vector3? PositionOf(int id, bool isPlayer)
        {
            if (isPlayer)
            {
                var p = RemotePlayerManager.Instance?.GetPlayer(id);
                // Null when the player is unknown or no manager exists; callers fall back or
                // refuse on null.
                return p != null ? (Vector3?)p.transform.position : null;
            }
            return WorldNet.Instance?.MobPosition(id);
        }

        /// <summary>
        /// Crow is CROW_PC or CROW_MOB. Id is the player's character number or the monster id,
        /// matching that kind.
        /// </summary>
        public readonly struct Target
        {
            public readonly int Crow, Id;
            public Target(int crow, int id) { Crow = crow; Id = id; }
        }

        /// <summary>
        /// Ok says whether the cast should go ahead, and Refusal holds the reason when it should
        /// not. LandPoint is set only for ground or ground-aimed fan placement. The order of
        /// Targets matters, because caps cut from the end.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            public string Refusal;
            public Vector3? LandPoint;
            public readonly List<Target> Targets = new List<Target>();
        }
    }
}
