/*
 * Turns mob-related server packets (skill casts, boss damage rankings, heals, state blows, summon
 * gates, push/pull) into animation, sound, effects and HUD updates, and each frame moves, turns
 * and grounds the mob views stored in `mobs`. Mob visuals are built with either a prefab from a
 * map bundle or a placeholder capsule. When a mob's model bundle is not ready, its id goes into
 * `awaitingModel`, the bundle is requested with per-bundle backoff, and `Update` calls
 * `PumpAwaitingModels`, which swaps real models in under a per-frame budget. Loaded model bundles
 * are pinned under the owner key "mob:" plus the GaeaId and unpinned per mob or all at once.
 */
using UnityEngine;

using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {

        /// <summary>
        /// Layout: GaeaId int at 0, skill pack int at 4, skill level int at 8, effect-id length
        /// short at 12, UTF-8 effect id at 14, then one level byte, then an optional tail with
        /// targets, impact point and extra cast data.
        /// </summary>
        private void HandleMobSkill(byte[] payload)
        {
            // The fixed header is 14 bytes; shorter packets are dropped with no effect.
            if (payload.Length < 4 + 4 + 4 + 2) return;

            int gaeaId  = BitConverter.ToInt32(payload, 0);
            short idLen = BitConverter.ToInt16(payload, 4 + 4 + 4);
            // A negative length or one that runs past the payload drops the packet before the
            // string read can throw.
            if (idLen < 0 || 4 + 4 + 4 + 2 + idLen > payload.Length) return;
            string effectId = idLen > 0
                ? System.Text.Encoding.UTF8.GetString(payload, 14, idLen)
                : string.Empty;

            int skillPackId = BitConverter.ToInt32(payload, 4);
            // The single byte after the effect id picks the animation clip; when absent it is 0,
            // which skips the numbered clip.
            int selfSkillLevel = (4 + 4 + 4 + 2 + idLen) < payload.Length
                ? payload[4 + 4 + 4 + 2 + idLen] : 0;

            if (!mobs.TryGetValue(gaeaId, out MobView view) || view.Root == null) return;

            bool usedSkillAction = false;
            if (skillPackId >= 0)
            {
                // Clip order is "Skill{level+1}", then "Skill", then "Attack"; for example a level
                // byte of 2 tries "Skill3" first. A negative skill pack id goes straight to
                // "Attack".
                usedSkillAction = selfSkillLevel > 0 &&
                    PlayOneShot(view, $"Skill{selfSkillLevel + 1}");
                if (!usedSkillAction) usedSkillAction = PlayOneShot(view, "Skill");
            }
            if (!usedSkillAction) usedSkillAction = PlayOneShot(view, "Attack");
            // Provisional hold; it is replaced below once the tail's freeze time and speed are
            // known.
            if (usedSkillAction)
                view.SkillPoseUntil = Time.time + 1.6f;

            // This 32-bit level at offset 8 is used only for the skill table lookup, separately
            // from the level byte that chose the clip.
            int selfSkillLevel2 = BitConverter.ToInt32(payload, 4 + 4);

            // Tail starts after the 14-byte header, the effect id and the level byte.
            int tail = 14 + idLen + 1;
            int targetCount = 0;
            Vector3 impactPos = view.Root.transform.position;
            bool hasImpact = false;
            var targets = new List<(int gaeaId, int damage)>();
            float[] targetY = null;
            int combo = 0;
            string earthTrap = string.Empty;
            string atkSequence = string.Empty;
            int comboKind = 0;
            float moveSpeed = 1f;
            float freezeSec = 0f;
            string tailPlayClip = string.Empty;
            RanClipSound.Clip tailSound = null;
            // 15 bytes is the smallest tail: 2 for the target count, 12 for the impact point and 1
            // for the damage-entry count. Every later field is optional and read only if its bytes
            // are present.
            if (payload.Length >= tail + 15)
            {
                targetCount = BitConverter.ToInt16(payload, tail);
                tail += 2;
                impactPos = new Vector3(BitConverter.ToSingle(payload, tail + 0),
                                        BitConverter.ToSingle(payload, tail + 4),
                                        BitConverter.ToSingle(payload, tail + 8));
                tail += 12;
                hasImpact = true;
                int dmgCount = payload[tail++];
                // Each damage entry is 5 bytes, a one-byte target id then a 32-bit damage; a
                // truncated list yields fewer entries rather than an exception.
                for (int i = 0; i < dmgCount && tail + 5 <= payload.Length; i++)
                {
                    int tgtId = payload[tail];
                    int dmg = BitConverter.ToInt32(payload, tail + 1);
                    tail += 5;
                    targets.Add((tgtId, dmg));
                }
                if (tail < payload.Length)
                {
                    // A count byte followed by that many floats; missing floats shorten the array
                    // instead of failing.
                    int ySamples = payload[tail++];
                    var ys = new List<float>(ySamples);
                    for (int i = 0; i < ySamples && tail + 4 <= payload.Length; i++, tail += 4)
                        ys.Add(BitConverter.ToSingle(payload, tail));
                    targetY = ys.ToArray();
                }

                if (tail < payload.Length)
                    combo = payload[tail++];

                // Length-prefixed strings: the length is skipped past even when the string is not
                // read, so a length longer than the remaining bytes moves `tail` past the end and
                // every later optional field is left at its default.
                if (tail + 2 <= payload.Length)
                {
                    short trapLen = BitConverter.ToInt16(payload, tail);
                    tail += 2;
                    if (trapLen > 0 && tail + trapLen <= payload.Length)
                        earthTrap = System.Text.Encoding.UTF8.GetString(payload, tail, trapLen);
                    tail += Mathf.Max(0, trapLen);
                }

                if (tail + 2 <= payload.Length)
                {
                    short seqLen = BitConverter.ToInt16(payload, tail);
                    tail += 2;
                    if (seqLen > 0 && tail + seqLen <= payload.Length)
                        atkSequence = System.Text.Encoding.UTF8.GetString(payload, tail, seqLen);
                    tail += Mathf.Max(0, seqLen);
                }
                if (tail < payload.Length)
                    comboKind = payload[tail++];

                if (tail + 8 <= payload.Length)
                {
                    // Floored at 0.01 because the pose duration below divides by it.
                    moveSpeed = Mathf.Max(0.01f, BitConverter.ToSingle(payload, tail));
                    freezeSec = BitConverter.ToSingle(payload, tail + 4);
                    tail += 8;
                }

                if (tail + 2 <= payload.Length)
                {
                    short clipLen = BitConverter.ToInt16(payload, tail);
                    tail += 2;
                    if (clipLen > 0 && tail + clipLen <= payload.Length)
                        tailPlayClip = System.Text.Encoding.UTF8.GetString(payload, tail, clipLen);
                    tail += Mathf.Max(0, clipLen);
                }
            }

            tailSound = null;
            // A clip named in the tail becomes a sound handed to the effects player; otherwise the
            // crow's attack sound from the table is played at the mob at once.
            if (!string.IsNullOrEmpty(tailPlayClip) && RanClipSound.Available)
                tailSound = RanClipSound.ForCrowClip(tailPlayClip);
            else if (view.Root != null)
            {
                int atkSound = RanUnityClient.Assets.RanSoundTable.GetMobAttackSound(view.CrowId, 0);
                RanUnityClient.Assets.RanAudioManager.Instance.PlaySFXAt(atkSound,
                    view.Root.transform.position, 0.8f, 200f, 2000f);
            }

            if (usedSkillAction)
            {
                // Hold time is the longer of freeze time and 1.6 s, divided by speed: freeze 0.8
                // with speed 2 gives 1.6/2 = 0.8 s; freeze 3 with speed 0.5 gives 6 s.
                view.SkillPoseUntil = Time.time + Mathf.Max(freezeSec, 1.6f) / moveSpeed;
                // The animator speed is changed only for non-default speeds and only if the mob is
                // not shown frozen; `Update` puts it back to 1 once `PoseSpeedUntil` passes.
                if (view.Anim != null && !Mathf.Approximately(moveSpeed, 1f) &&
                    !RanStateBlowVisual.IsMobFrozen(gaeaId))
                {
                    view.Anim.speed = moveSpeed;
                    view.PoseSpeed = moveSpeed;
                    view.PoseSpeedUntil = view.SkillPoseUntil;
                }
            }

            if (hasImpact) FaceMob(view, impactPos);

            var fx = RanSkillEffects.Instance;
            // Without the effects singleton the animation and sound above still run, but no cast
            // visuals are spawned.
            if (fx == null) return;

            RanSkillTable.Skill sk = skillPackId >= 0
                ? RanSkillTable.Get(skillPackId, selfSkillLevel2) : null;
            fx.PlayCrowCast(gaeaId, view.Root.transform, sk, targetCount,
                            impactPos, targets, targetY, combo,
                            earthTrap, atkSequence, comboKind, moveSpeed,
                            tailSound);

            if (effectId.Length > 0)
                fx.SpawnOneShot(effectId, view.Root.transform.position, view.Root.transform);
        }

        /// <summary>
        /// Layout: 4 unread bytes, mob name, max HP, current HP, 64-bit pool, party-pool flag,
        /// member count, row count byte, then rows of character number, name and 64-bit damage.
        /// Party ids, a scope int and DPS values follow as optional blocks.
        /// </summary>
        private void HandleBossDamageRank(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            int at = 0 + 4;

            string name = ReadMeterStr(p, ref at);
            // The 21 bytes checked are the fixed fields after the name: 4 + 4 + 8 + 1 + 4.
            if (name == null || p.Length < at + 4 + 4 + 8 + 1 + 4) return;
            int mobMaxHp = BitConverter.ToInt32(p, at); at += 4;
            int mobCurHp = BitConverter.ToInt32(p, at); at += 4;
            long pool    = BitConverter.ToInt64(p, at); at += 8;
            bool partyPool = p[at] != 0; at += 1;
            int memberCount = BitConverter.ToInt32(p, at); at += 4;
            int count = p[at]; at += 1;
            // The count comes from one byte, so it is never negative; anything above 5 is cut to 5
            // rows.
            if (count < 0 || count > 5) count = 5;

            var rows = new RanBossDamageMeter.Entry[count];
            for (int i = 0; i < count; i++)
            {
                // A truncated row aborts the whole packet, so the meter is never pushed with
                // half-filled rows.
                if (p.Length < at + 4) return;
                rows[i].ChaNum = BitConverter.ToInt32(p, at); at += 4;
                string rn = ReadMeterStr(p, ref at);
                if (rn == null || p.Length < at + 8) return;
                rows[i].Name = rn;
                rows[i].Damage = BitConverter.ToInt64(p, at); at += 8;
                // -1 marks DPS as not sent; it is overwritten only when the trailing DPS block is
                // complete.
                rows[i].Dps = -1;
            }
            // Each trailing block is read only when all of its bytes are present, so older,
            // shorter packets still push a valid meter.
            if (p.Length >= at + count * 2)
                for (int i = 0; i < count; i++) { rows[i].PartyId = BitConverter.ToUInt16(p, at); at += 2; }
            int scope = 0;
            if (p.Length >= at + 4) { scope = BitConverter.ToInt32(p, at); at += 4; }
            if (p.Length >= at + count * 4)
                for (int i = 0; i < count; i++) { rows[i].Dps = BitConverter.ToInt32(p, at); at += 4; }

            RanBossDamageMeter.Push(name, mobMaxHp, mobCurHp, pool, partyPool, memberCount,
                                    rows, GameSession.ChaNum, scope);
        }

        /// <summary>
        /// Reads a UInt16 length then UTF-8 bytes and advances `at` past both. It returns null when
        /// the prefix or the body is cut short; on a short body `at` has already moved 2 bytes, so
        /// callers stop parsing on null.
        /// </summary>
        static string ReadMeterStr(byte[] p, ref int at)
        {
            if (p.Length < at + 2) return null;
            int len = BitConverter.ToUInt16(p, at); at += 2;
            if (p.Length < at + len) return null;
            string s = len > 0 ? System.Text.Encoding.UTF8.GetString(p, at, len) : string.Empty;
            at += len;
            return s;
        }

        /// <summary>
        /// Target id is read at 4 and heal amount at 8; the first 4 bytes are not used. Zero or
        /// negative heals show nothing.
        /// </summary>
        private void HandleSkillHealBrd(byte[] p)
        {
            if (p.Length < 4 + 4 + 4) return;
            int dwTargetID = BitConverter.ToInt32(p, 4);
            int nHealVol   = BitConverter.ToInt32(p, 8);
            if (nHealVol <= 0) return;

            if (dwTargetID == GameSession.ChaNum)
            {
                if (player != null)
                {
                    RanVitalPop.Pop(RanVitalPop.Pool.Hp, nHealVol,
                        player.position + new Vector3(0f, unitScale * 1.55f, 0f));

                    // The popped amount is also added to `hpPopCredit`, and only on the
                    // local-player path.
                    hpPopCredit += nHealVol;
                }
                return;
            }

            // Heals on other players reuse the PvP damage-number popup, placed 20 units above
            // them.
            var remote = RemotePlayerManager.Instance?.GetPlayer(dwTargetID);
            if (remote != null)
                SpawnPvpDamageNumber(remote.transform.position + Vector3.up * 20f, nHealVol,
                                     false, false, false);
        }

        /// <summary>
        /// Turns only around the vertical axis. Targets within 0.1 horizontal units (squared 0.01)
        /// are ignored, which also keeps `LookRotation` from getting a zero vector.
        /// </summary>
        static void FaceMob(MobView view, Vector3 at)
        {
            if (view.Root == null) return;
            var t = view.Root.transform;
            var dir = new Vector3(at.x - t.position.x, 0f, at.z - t.position.z);
            if (dir.sqrMagnitude > 0.01f)
                t.rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        /// <summary>
        /// Layout: caster character number at 0, position floats at 12, 16 and 20, effect-name
        /// length at 28, name at 30; the other bytes are not read.
        /// </summary>
        private void HandleSummonGate(byte[] p)
        {
            if (p.Length < 30) return;
            float x    = BitConverter.ToSingle(p, 12);
            float y    = BitConverter.ToSingle(p, 16);
            float z    = BitConverter.ToSingle(p, 20);
            int   len  = BitConverter.ToInt16(p, 28);
            if (len <= 0 || 30 + len > p.Length) return;
            string effect = System.Text.Encoding.UTF8.GetString(p, 30, len);

            var fx = RanSkillEffects.Instance;
            if (fx == null || string.IsNullOrEmpty(effect)) return;
            bool mine = BitConverter.ToInt32(p, 0) == GameSession.ChaNum;
            // When the caster is the local character, the spawn is bracketed by `BeginLocalFx` and
            // `EndLocalFx`, and each Begin is paired with an End.
            if (mine) fx.BeginLocalFx();
            fx.SpawnOneShot(effect,
                            new Vector3(x, y + 0.001f, z), null);
            if (mine) fx.EndLocalFx();
        }

        /// <summary>
        /// Layout: target id, blow type, then three floats; the log treats the first float as a
        /// duration in seconds. Gameplay effects apply only when the target is the local character,
        /// while the visual applies to any target.
        /// </summary>
        private void HandleStateBlow(byte[] payload)
        {
            if (payload.Length < 4 + 4 + 4 * 3) return;
            int dwTargetID = BitConverter.ToInt32(payload, 0);
            int stateBlow  = BitConverter.ToInt32(payload, 4);
            float vol      = BitConverter.ToSingle(payload, 8);
            float var1     = BitConverter.ToSingle(payload, 12);
            float var2     = BitConverter.ToSingle(payload, 16);

            if (dwTargetID == GameSession.ChaNum)
            {
                RanStateBlow.Apply(stateBlow, vol, var1, var2);
                if (VerboseCombatLog)
                    Debug.Log($"[WorldNet] blow {stateBlow} on me for {vol:F2}s (var1 {var1}, var2 {var2})");
            }
            RanStateBlowVisual.Apply(dwTargetID, stateBlow, vol);
        }

        private void HandleCureStateBlow(byte[] p)
        {
            // Same split as a blow: only the local character's own state is cured, while the
            // visual cure runs for any target id.
            if (p == null || p.Length < 4 + 4) return;
            int targetId  = BitConverter.ToInt32(p, 0);
            int stateBlow = BitConverter.ToInt32(p, 4);
            if (targetId == GameSession.ChaNum) RanStateBlow.Cure(stateBlow);
            RanStateBlowVisual.Cure(targetId, stateBlow);
        }

        /// <summary>
        /// Mob blows only change visuals; there is no local gameplay state for a mob.
        /// </summary>
        private void HandleCrowStateBlow(byte[] p)
        {
            if (p == null || p.Length < 4 + 4 + 4) return;
            int mobGaea   = BitConverter.ToInt32(p, 0);
            int stateBlow = BitConverter.ToInt32(p, 4);
            float vol     = BitConverter.ToSingle(p, 8);
            RanStateBlowVisual.ApplyToMob(mobGaea, stateBlow, vol);
        }

        private void HandleCrowCureStateBlow(byte[] p)
        {
            if (p == null || p.Length < 4 + 4) return;
            RanStateBlowVisual.CureMob(BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4));
        }

        /// <summary>
        /// Per frame: airborne heights tick first, then skill and item polls, name recolouring when
        /// the player's level changed, pending spawns and model swaps, and finally movement and
        /// grounding for each active mob.
        /// </summary>
        void Update()
        {
            float dt = Time.deltaTime;
            float now = Time.time;

            RanAirborne.Tick(dt);

            PollForSkills(now);
            PollForItems(now);

            if (GameSession.Level != nameColorLevel) RepaintMobNames();
            DrainPendingSpawns();
            PumpAwaitingModels(now);

            // Distance checks use the player, else the camera, else the world origin.
            Vector3 nearRef = player != null ? player.position
                            : worldCamera != null ? worldCamera.transform.position
                            : Vector3.zero;
            foreach (var view in mobs.Values)
            {
                if (view.Root == null || !view.Root.activeSelf) continue;

                // The speed is reset only if the animator still runs at the pose speed, so a speed
                // set after the skill pose is kept.
                if (view.PoseSpeedUntil > 0f && Time.time >= view.PoseSpeedUntil)
                {
                    if (view.Anim != null &&
                        Mathf.Approximately(view.Anim.speed, view.PoseSpeed))
                        view.Anim.speed = 1f;
                    view.PoseSpeedUntil = 0f;
                    view.PoseSpeed = 1f;
                }

                var t = view.Root.transform;
                var p = t.position;
                // Horizontal distance within 200 units. Far mobs still move toward their
                // destination but skip turning, ground probes and height smoothing.
                bool near = ((p.x - nearRef.x) * (p.x - nearRef.x) +
                             (p.z - nearRef.z) * (p.z - nearRef.z)) <= 200f * 200f;

                bool moving = view.MoveSpeed > 0.01f;
                // When a push/pull ends, the locomotion parameter is recomputed so walking resumes
                // if the mob still has speed.
                if (view.PushUntil > 0f && Time.time >= view.PushUntil)
                {
                    view.PushUntil = 0f;
                    SetLocomotion(view);
                }
                if (moving)
                {
                    var dir = new Vector3(view.Dest.x - p.x, 0f, view.Dest.z - p.z);
                    float dist = dir.magnitude;
                    // Arrival within 0.05 units stops the mob. Otherwise the step is capped at the
                    // remaining distance, so speed 10 at dt 0.02 moves 0.2 units and never
                    // overshoots.
                    if (dist <= 0.05f)
                    {
                        view.MoveSpeed = 0f;
                        SetLocomotion(view);
                        moving = false;
                    }
                    else
                    {
                        t.position += (dir / dist) *
                            Mathf.Min(view.MoveSpeed * dt, dist);
                        if (near)
                            t.rotation = Quaternion.RotateTowards(t.rotation,
                                Quaternion.LookRotation(dir, Vector3.up), 360f * dt);
                    }
                }

                if (!near) continue;

                // Ground sampling is throttled per mob, using one interval while moving and
                // another while idle; a failed sample keeps the old GroundY.
                if (now >= view.NextGroundProbe)
                {
                    view.NextGroundProbe = now + (moving ? GroundProbeInterval : IdleGroundProbeInterval);
                    if (TrySampleGround(t.position, view.BodyHeight, out var gy))
                        view.GroundY = gy;
                }

                // Airborne height is looked up with the negated GaeaId and sets y directly above
                // the ground. Otherwise y eases toward the ground at twice the larger of move
                // speed and body height per second.
                float airborne = RanAirborne.HeightOf(-view.GaeaId);
                if (airborne > 0f)
                {
                    var ap = t.position;
                    ap.y = view.GroundY + airborne;
                    t.position = ap;
                }
                else if (Mathf.Abs(t.position.y - view.GroundY) > 0.001f)
                {
                    var gp = t.position;
                    gp.y = Mathf.MoveTowards(gp.y, view.GroundY,
                        Mathf.Max(view.MoveSpeed, view.BodyHeight) * 2f * dt);
                    t.position = gp;
                }
            }
        }

        /// <summary>
        /// The speed parameter is 1 only while moving and not being pushed, so a pushed mob slides
        /// without a walk cycle. Views without a controller are left alone.
        /// </summary>
        static void SetLocomotion(MobView view)
        {
            if (view.Anim == null || view.Anim.runtimeAnimatorController == null) return;
            bool pushed = Time.time < view.PushUntil;
            view.Anim.SetFloat(MobSpeedHash,
                view.MoveSpeed > 0.01f && !pushed ? 1f : 0f);
        }

        /// <summary>
        /// Layout: GaeaId at 0, destination x at 4 and z at 12 (the float at 8 is not read), speed
        /// at 16. Only the push window is set here; the position is not changed.
        /// </summary>
        private void HandleCrowPushPull(byte[] payload)
        {
            if (payload == null || payload.Length < 4 + 12 + 4) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            if (!mobs.TryGetValue(gaeaId, out MobView view) || view.Root == null) return;

            Vector3 dest = new Vector3(BitConverter.ToSingle(payload, 4),
                                       view.Root.transform.position.y,
                                       BitConverter.ToSingle(payload, 12));
            float speed = Mathf.Max(1f, BitConverter.ToSingle(payload, 16));
            var here = view.Root.transform.position;
            float dist = Vector3.Distance(new Vector3(here.x, 0f, here.z),
                                          new Vector3(dest.x, 0f, dest.z));
            // Window is the horizontal travel time plus 0.1 s, with speed floored at 1: distance
            // 30 at speed 15 gives 2.1 s.
            view.PushUntil = Time.time + (dist / speed) + 0.1f;
            SetLocomotion(view);
        }

        GameObject BuildMobVisual(int gaeaId, int crowId, int level,
                                  Vector3 pos, float rotY, float scale, MobView view)
        {
            // The root holds the body, the hit collider and the overhead bar; it is placed at the
            // spawn point and turned only around the vertical axis.
            var root = new GameObject($"Mob_{gaeaId}_crow{crowId}");
            root.transform.SetParent(mobRoot, false);
            root.transform.position = pos;
            root.transform.rotation = Quaternion.Euler(0f, rotY, 0f);

            float clamped = ClampSpawnScale(scale);
            float bodyHeight = unitScale * clamped;
            GameObject body = null;
            // The unclamped scale is kept so a later model swap can clamp it again the same way.
            view.SpawnScale = scale;

            string modelId = MobModelTable.Resolve(crowId);
            if (!string.IsNullOrEmpty(modelId))
            {
                // In lite mode with the bundle not yet loaded, the mob starts as a capsule and is
                // queued; `PumpAwaitingModels` replaces it once the bundle opens.
                if (!IsMobModelReady(modelId))
                {
                    view.AwaitingModel = modelId;
                    view.CapsuleSince = Time.time;
                    awaitingModel.Add(gaeaId);
                    RequestMobModel(modelId);
                }
                else
                {
                    var prefab = RanMapBundles.Load<GameObject>(
                        "CharacterModels/Mobs/" + modelId);
                    if (prefab != null)
                        body = AttachModelBody(root.transform, prefab, modelId, clamped,
                                               view, ref bodyHeight);
                    else if (missingModelWarned.Add(modelId))
                        Debug.Log($"[WorldNet] crow {crowId} maps to model '{modelId}' but no prefab " +
                                  $"is built yet; using placeholder capsule. Add a MobDef and run " +
                                  $"RAN Mobile > Build Mob Models.");
                }
            }

            // A capsule is kept in `view.Capsule` only while a model is awaited, so the swap can
            // destroy it. Model bodies get a separate hit collider because a prefab may have none.
            if (body == null)
            {
                body = BuildCapsuleBody(root.transform, gaeaId, crowId, bodyHeight);
                if (view.AwaitingModel != null) view.Capsule = body;
            }
            else
            {
                AddHitCollider(root.transform, gaeaId, bodyHeight);
            }

            view.BodyHeight = bodyHeight;

            // The bar height comes from the skeleton when a head bone is found, else from the body
            // height.
            float barHeight = OverheadYOf(root.transform, root.transform, bodyHeight);
            view.BarPivot = BuildOverheadBar(root.transform, barHeight, bodyHeight,
                crowId, level, !view.IsNpc,
                out view.BarFill, out view.NameLabel, out view.NameBackdrop,
                out view.BarRoot);
            view.BarShown = false;
            return root;
        }

        /// <summary>
        /// Keeps spawn scale within 0.05 to 10, so a zero or huge scale from the server still gives
        /// a visible, bounded body.
        /// </summary>
        static float ClampSpawnScale(float scale) => Mathf.Clamp(scale, 0.05f, 10f);

        /// <summary>
        /// Instantiates the prefab under the root, scales it by the clamped spawn scale times the
        /// model's authored scale, and sets the animator up. `bodyHeight` becomes that scale times
        /// `unitScale`, replaced by the measured renderer height when that height is plausible.
        /// </summary>
        GameObject AttachModelBody(Transform root, GameObject prefab, string modelId,
                                   float clamped, MobView view, ref float bodyHeight)
        {
            var body = Instantiate(prefab, root);
            body.name = "Body";
            RanCharLight.Apply(body);

            float authored = RanModelScale.Of(modelId);
            float scale = clamped * authored;
            // The prefab's own local offset is scaled too, so the model stays where it was placed
            // relative to its root.
            body.transform.localPosition = prefab.transform.localPosition * scale;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one * scale;
            bodyHeight = unitScale * scale;

            view.Anim = body.GetComponentInChildren<Animator>();

            PinMobBucket(view, modelId);

            // Animators without a controller are counted and marked so such models can be found;
            // `SetLocomotion` ignores them.
            if (view.Anim != null && view.Anim.runtimeAnimatorController == null)
            {
                RanRuntimeCounters.Inc(RanCounter.MobNoController, modelId);
                RanPage.Mark("mobnoctrl:" + modelId);
            }

            if (view.Anim != null)
            {
                // Root motion is off because `Update` moves the root itself. `AlwaysAnimate` keeps
                // off-screen mobs animating, and Rebind plus Update(0) pose the model in the same
                // frame it spawns.
                view.Anim.applyRootMotion = false;
                view.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                view.Anim.Rebind();
                view.Anim.Update(0f);
                // The animator audit runs once per model id for the whole session, not once per
                // mob.
                if (mobAnimAudited.Add(modelId))
                    StartCoroutine(AuditMobAnimator(view, modelId));
            }

            var renderers = body.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length > 0)
            {
                var b = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
                float measured = b.size.y;
                // Only heights between 0.15 and 6 times `unitScale` replace the estimate; a model
                // measuring 0.1 times `unitScale` keeps the scale-based height and logs a warning
                // once per model.
                if (measured > unitScale * 0.15f && measured < unitScale * 6f)
                    bodyHeight = measured;
                else if (measured > 0.01f && missingModelWarned.Add(modelId + ":bounds"))
                    Debug.LogWarning($"[WorldNet] model '{modelId}' reports implausible " +
                                     $"height {measured:F1} (player ~{unitScale:F0}); " +
                                     $"keeping the estimate. Rebuild the mob models so " +
                                     $"the builder can write correct localBounds.");
            }

            RepairSkinnedBounds(body);
            return body;
        }

        /// <summary>
        /// Unity's capsule primitive is 2 units tall and 1 wide, so these scales give a capsule
        /// `bodyHeight` tall and 0.4 × `bodyHeight` wide. Raising it by half its height puts its
        /// base at the root.
        /// </summary>
        GameObject BuildCapsuleBody(Transform root, int gaeaId, int crowId, float bodyHeight)
        {
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Body";
            body.transform.SetParent(root, false);
            body.transform.localScale = new Vector3(bodyHeight * 0.4f, bodyHeight * 0.5f, bodyHeight * 0.4f);
            body.transform.localPosition = new Vector3(0f, bodyHeight * 0.5f, 0f);
            body.layer = MobLayer;                                                    body.AddComponent<MobClickTarget>().GaeaId = gaeaId;

            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            // The colour is seeded by the crow id, so every mob of one crow type gets the same
            // colour. Red ranges from 0.4 to 0.9, green and blue from 0.3 to 0.7.
            var rng = new System.Random(crowId);
            float r = (float)rng.NextDouble();
            float g = (float)rng.NextDouble();
            float b = (float)rng.NextDouble();
            var mat = new Material(shader)
            {
                color = new Color(0.4f + r * 0.5f, 0.3f + g * 0.4f, 0.3f + b * 0.4f),
            };
            body.GetComponent<MeshRenderer>().sharedMaterial = mat;
            // Each capsule gets its own material; `SwapInMobModel` destroys it together with the
            // capsule.
            RanOwnedMaterial.Own(body, mat);
            return body;
        }

        /// <summary>
        /// Clickable capsule matching the body height, with radius a quarter of the height, resting
        /// on the root, on the mob layer and tagged with the GaeaId.
        /// </summary>
        void AddHitCollider(Transform root, int gaeaId, float bodyHeight)
        {
            var hit = new GameObject("Hit");
            hit.transform.SetParent(root, false);
            hit.layer = MobLayer;
            var col = hit.AddComponent<CapsuleCollider>();
            col.height = bodyHeight;
            col.radius = bodyHeight * 0.25f;
            col.center = new Vector3(0f, bodyHeight * 0.5f, 0f);
            hit.AddComponent<MobClickTarget>().GaeaId = gaeaId;
        }

        /// <summary>
        /// Finds the head bone's height in root space, then raises it to the highest transform no
        /// higher than 1.8 times that height, to catch raised hands or weapons. The bar sits 12%
        /// above that. For example, head 2 with highest bone 2.5 gives 2.8.
        /// </summary>
        static float OverheadYOf(Transform root, Transform scan, float bodyHeight)
        {
            var head = FindHead(scan);
            float headY = head != null ? root.InverseTransformPoint(head.position).y : 0f;

            float handTop = headY;
            if (headY > 0.5f)
            {
                float limit = headY * 1.8f;
                foreach (var tr in scan.GetComponentsInChildren<Transform>(true))
                {
                    if (tr == root) continue;
                    float y = root.InverseTransformPoint(tr.position).y;
                    if (y > handTop && y <= limit) handTop = y;
                }
            }

            // With no head, or a head at or below 0.5, the bar goes 15% above the body height; the
            // negated test also sends NaN down this path.
            if (!(handTop > 0.5f)) return bodyHeight * 1.15f;

            return handTop * 1.12f;
        }

        /// <summary>
        /// Reports ready when there is no model id, when not in lite mode, or when the bundle is
        /// loaded. Only lite mode ever defers a model.
        /// </summary>
        public static bool IsMobModelReady(string modelId)
            => string.IsNullOrEmpty(modelId) || !RanPage.IsLite || RanMapBundles.MobReady(modelId);

        public static void RequestMobModel(string modelId)
        {
            if (string.IsNullOrEmpty(modelId) || !RanPage.IsLite ||
                RanMapBundles.MobReady(modelId)) return;
            string bundle = RanMapBundles.MobBundleOf(modelId);
            if (string.IsNullOrEmpty(bundle)) return;
            float now = Time.realtimeSinceStartup;
            // Backoff is tracked per bundle, not per model. The first call finds (0, 0) and
            // requests at once. The n-th request then waits `BundleRequestBackoff[min(n, last)]`,
            // so the first wait uses element 1 and later ones stay at the last element.
            bundleRequests.TryGetValue(bundle, out (int n, float next) att);
            if (now < att.next) return;
            att.n++;
            att.next = now + BundleRequestBackoff[Mathf.Min(att.n, BundleRequestBackoff.Length - 1)];
            bundleRequests[bundle] = att;
            RanMapBundles.RequestMob(modelId);
        }

        /// <summary>
        /// Clears the bundle's backoff and marks the swap queue dirty, so waiting mobs are checked
        /// next frame instead of at the next poll.
        /// </summary>
        void OnMobBundleOpened(string bundle)
        {
            if (!string.IsNullOrEmpty(bundle)) bundleRequests.Remove(bundle);
            if (awaitingModel.Count > 0) modelSwapDirty = true;
        }

        public static void ReleaseMobPinsForWarp()
        {
            // `warpPending` stops `PinMobBucket` from adding pins, and all existing mob pins are
            // dropped.
            warpPending = true;
            foreach (int id in pinnedMobs)
                RanLazyContent.UnpinAll("mob:" + id);
            pinnedMobs.Clear();
        }

        /// <summary>
        /// Pins the model's bundle under a per-mob owner key, and only when lazy content is on, no
        /// warp is pending and the model maps to a bundle.
        /// </summary>
        void PinMobBucket(MobView view, string modelId)
        {
            if (!RanLazyContent.Enabled || view == null || string.IsNullOrEmpty(modelId))
                return;
            if (warpPending) return;
            string bundle = RanMapBundles.MobBundleOf(modelId);
            if (string.IsNullOrEmpty(bundle)) return;                 string owner = "mob:" + view.GaeaId;
            RanLazyContent.Pin(owner, bundle);
            pinnedMobs.Add(view.GaeaId);
        }

        void UnpinMobBucket(int gaeaId)
        {
            // Only mobs recorded as pinned are unpinned, so a repeated call for the same id does
            // nothing.
            if (!pinnedMobs.Remove(gaeaId)) return;
            RanLazyContent.UnpinAll("mob:" + gaeaId);
        }

        void UnpinAllMobBuckets()
        {
            foreach (int id in pinnedMobs)
                RanLazyContent.UnpinAll("mob:" + id);
            pinnedMobs.Clear();
        }

        /// <summary>
        /// Polls at `ModelPollInterval` unless a bundle opened or budget ran out last frame. At
        /// most `ModelSwapsPerFrame` models are swapped per call; the rest set the dirty flag, so
        /// the next frame continues.
        /// </summary>
        void PumpAwaitingModels(float now)
        {
            if (awaitingModel.Count == 0) return;

            if (!modelSwapDirty && now < nextModelPoll) return;
            modelSwapDirty = false;
            nextModelPoll = now + ModelPollInterval;

            // Iterates a copy because `awaitingModel` is changed inside the loop.
            awaitingScratch.Clear();
            awaitingScratch.AddRange(awaitingModel);

            int swapBudget = ModelSwapsPerFrame;

            foreach (int gaeaId in awaitingScratch)
            {
                // Despawned mobs, or mobs whose wait was already cleared, are dropped from the
                // queue.
                if (!mobs.TryGetValue(gaeaId, out var view) ||
                    view.Root == null || view.AwaitingModel == null)
                {
                    awaitingModel.Remove(gaeaId);
                    continue;
                }
                if (!IsMobModelReady(view.AwaitingModel))
                {
                    RequestMobModel(view.AwaitingModel);
                    continue;
                }

                // Dead or hidden mobs stay queued and get their model once active again.
                if (view.Dead || !view.Root.activeSelf) continue;

                if (swapBudget <= 0)
                {
                    modelSwapDirty = true;                          continue;
                }

                swapBudget--;
                awaitingModel.Remove(gaeaId);
                SwapInMobModel(view);
            }
        }

        /// <summary>
        /// Clears the awaiting fields before anything can fail, so a bundle without the prefab
        /// leaves the capsule in place for good rather than retrying each poll.
        /// </summary>
        void SwapInMobModel(MobView view)
        {
            string modelId = view.AwaitingModel;
            view.AwaitingModel = null;
            var capsule = view.Capsule;
            view.Capsule = null;

            if (view.Root == null || string.IsNullOrEmpty(modelId)) return;
            var prefab = RanMapBundles.Load<GameObject>(
                "CharacterModels/Mobs/" + modelId);
            if (prefab == null)
            {
                if (missingModelWarned.Add(modelId))
                    Debug.Log($"[WorldNet] crow {view.CrowId} maps to model '{modelId}' but its bundle has no " +
                              $"prefab; keeping the placeholder capsule.");
                return;
            }

            var root = view.Root.transform;

            if (capsule != null)
            {
                var capsuleRenderer = capsule.GetComponent<MeshRenderer>();
                var capsuleMat = capsuleRenderer != null ? capsuleRenderer.sharedMaterial : null;
                // The capsule is hidden and unparented at once, since `Destroy` only takes effect
                // at the end of the frame. Its material is destroyed separately because each
                // capsule owns its own.
                capsule.SetActive(false);
                capsule.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(capsule);
                if (capsuleMat != null) UnityEngine.Object.Destroy(capsuleMat);
            }

            float clamped = ClampSpawnScale(view.SpawnScale);
            float bodyHeight = unitScale * clamped;
            var body = AttachModelBody(root, prefab, modelId, clamped, view,
                                       ref bodyHeight);
            AddHitCollider(root, view.GaeaId, bodyHeight);
            view.BodyHeight = bodyHeight;

            // The overhead bar is moved to the new model's head height. The quest marker is laid
            // out again with its current sprite.
            if (view.BarPivot != null)
                view.BarPivot.localPosition =
                    new Vector3(0f, OverheadYOf(root, body.transform, bodyHeight), 0f);

            if (view.Marker != null || view.MarkerGlyph != null)
                LayoutQuestMarker(view, view.Marker != null ? view.Marker.sprite : null);

            SetLocomotion(view);
            // Long capsule waits are logged, using the time recorded when the mob was built as a
            // capsule.
            float waited = Time.time - view.CapsuleSince;
            if (waited > 5f)
                Debug.LogWarning($"[WorldNet] mob {view.GaeaId} '{modelId}' was a capsule for " +
                                 $"{waited:F1}s before its bundle opened");
        }

        /// <summary>
        /// Highest point of any renderer bounds, including inactive ones, in root-local y; it
        /// returns 0 when there are no renderers or all lie below the root.
        /// </summary>
        static float MeasuredTop(Transform root)
        {
            float top = 0f;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                float y = root.InverseTransformPoint(r.bounds.max).y;
                if (y > top) top = y;
            }
            return top;
        }
    }
}
