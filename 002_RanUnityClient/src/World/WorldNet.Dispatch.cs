/*
 * Routes each incoming world message to a single handler and runs a queued lane that builds mob
 * visuals a few at a time. HandlePacket first offers the message to a chain of feature handlers,
 * stopping at the first that claims it. It then checks a few raw codes and finally switches on
 * NetMsgType. Mob generation bursts update mobs already in the mobs dictionary at once and queue
 * new ones in pendingSpawns. DrainPendingSpawns consumes that queue from pendingSpawnHead, and
 * CancelPendingSpawn blanks entries the drain has not reached yet. Both paths end in
 * SpawnOrUpdate, which is the only code here that adds to mobs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// World packet dispatch and the mob spawn lane.
    /// </summary>
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>
        /// Dispatch is order-sensitive. Each Handle call returns true when it consumed the message,
        /// so an earlier handler that claims a code shadows every later handler and case for that
        /// code. A message that nothing claims and that matches no switch case is dropped without
        /// any log.
        /// </summary>
        private void HandlePacket(uint msgType, byte[] payload)
        {
            // Unlike the other raw-code checks, this one does not return. After
            // HandlePkKillHistory runs, the same message still goes through the rest of the chain
            // and the switch.
            if (msgType == 9560u)
            {
                HandlePkKillHistory(payload);
            }

            if (RanOddEvenWindow.Handle(msgType, payload)) return;
            if (RanEventWindow.Handle(msgType, payload)) return;
            if (RanEventBadge.Handle(msgType, payload)) return;
            if (RanRouletteStatusWindow.Handle(msgType, payload)) return;
            if (RanWarResultWindow.Handle(msgType, payload)
                || RanWarLuckyWindow.Handle(msgType, payload)
                || RanWarLuckyBanner.Handle(msgType, payload)) return;
            if (RanCtfWarClient.Handle(msgType, payload)) return;
            if (RanXWarClient.Handle(msgType, payload)) return;
            if (RanPvpClient.Handle(msgType, payload)) return;
            if (RanCpState.Handle(msgType, payload)) return;
            if (RanOuterState.Handle(msgType, payload)) return;
            if (RanPartyClient.Handle(msgType, payload)) return;
            if (RanWebBoxCatalog.Handle(msgType, payload)) return;
            if (RanStorageClient.Handle(msgType, payload)) return;
            if (RanTradeClient.Handle(msgType, payload)) return;
            if (RanClubClient.Handle(msgType, payload)) return;
            if (RanFriendClient.Handle(msgType, payload)) return;
            if (RanGroupChatClient.Handle(msgType, payload)) return;
            if (RanCountryClient.Handle(msgType, payload)) return;
            if (RanBossInfoWindow.Handle(msgType, payload)) return;
            if (RanDungeonHubWindow.Handle(msgType, payload)) return;
            if (RanRankingWindow.Handle(msgType, payload)) return;
            if (RanActivityClient.Handle(msgType, payload)) return;
            if (RanPveClient.Handle(msgType, payload)) return;
            if (RanCtfClient.Handle(msgType, payload)) return;
            if (RanCtiClient.Handle(msgType, payload)) return;
            if (RanClubWarClient.Handle(msgType, payload)) return;
            // This raw code is tested partway through the chain, so only the handlers above can
            // claim it before HandleSpawnProtect does.
            if (msgType == 9991u)
            {
                HandleSpawnProtect(payload);
                return;
            }
            if (RanMoneyExchangeWindow.Handle(msgType, payload)) return;
            if (RanCdmClient.Handle(msgType, payload)) return;
            if (RanRemodelWindow.Handle(msgType, payload)) return;
            if (RanClubBattleClient.Handle(msgType, payload)) return;
            if (RanVehicleClient.Handle(msgType, payload)) return;
            if (RanTransportClient.Handle(msgType, payload)) return;
            if (RanPetClient.Handle(msgType, payload)) return;
            if (RanSummonPlaceholder.Handle(msgType, payload)) return;
            if (RanMarketClient.Handle(msgType, payload)) return;
            if (RanPostClient.Handle(msgType, payload)) return;
            // This raw code and the two below are checked around RanQuestState. A handler listed
            // above them that claimed the same value would stop them from running.
            if (msgType == 9321u)
            {
                HandleGestureBrd(payload);
                return;
            }
            if (RanQuestState.Handle(msgType, payload)) return;
            if (msgType == 9243u)
            {
                HandleActionBrd(payload);
                return;
            }
            if (msgType == 9244u)
            {
                HandlePutOnTurnUpdate(payload);
                return;
            }

            // The cast cannot fail for an unlisted value. It just matches no case and falls out of
            // the switch.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_GCTRL_MOVESTATE_BRD: HandlePlayerMoveBrd(payload); return;
                case NetMsgType.NET_MSG_GCTRL_ATTACK_BRD: HandlePlayerAttackBrd(payload); return;
                case NetMsgType.NET_MSG_GCTRL_ATTACK_DAMAGE: HandleAttackDamage(payload); return;
                case NetMsgType.NET_MSG_CROW_MOVETO: HandleMoveBurst(payload); return;
                case NetMsgType.NET_MSG_CROW_ATTACK: HandleMobAttack(payload); return;
                case NetMsgType.NET_MSG_CROW_SKILL_BRD: HandleMobSkill(payload); return;
                case NetMsgType.NET_MSG_CROW_DAMAGE: HandleMobDamage(payload); return;
                case NetMsgType.NET_MSG_CROW_UPDATE_STATE: HandleCrowUpdateState(payload); return;
                case NetMsgType.NET_MSG_STATE_BLOW_BRD: HandleStateBlow(payload); return;
                case NetMsgType.NET_MSG_GM_MOB_GEN: HandleSpawnBurst(payload); return;
                case NetMsgType.NET_MSG_GM_MOB_DEL: HandleMobDeath(payload); return;

                case NetMsgType.NET_MSG_PLAYER_VITALS: HandlePlayerVitals(payload); return;
                case NetMsgType.NET_MSG_CROW_NAMES: HandleCrowNames(payload); return;
                case NetMsgType.NET_MSG_PLAYER_EXP: HandlePlayerExp(payload); return;
                case NetMsgType.NET_MSG_PLAYER_SKILLS: HandlePlayerSkills(payload); return;
                case NetMsgType.NET_MSG_SKILL_START: HandleSkillStart(payload); return;
                case NetMsgType.NET_MSG_PLAYER_SPAWN: HandlePlayerSpawn(payload); return;
                case NetMsgType.NET_MSG_PLAYER_DESPAWN: HandlePlayerDespawn(payload); return;
                case NetMsgType.NET_MSG_PLAYER_STATS_UPDATE: HandlePlayerStatsUpdate(payload); return;
                case NetMsgType.NET_MSG_PLAYER_ITEMS: HandlePlayerItems(payload); return;
                case NetMsgType.NET_MSG_PLAYER_APPEARANCE: HandlePlayerAppearance(payload); return;
                case NetMsgType.NET_MSG_ITEM_DROP: HandleItemDrop(payload); return;
                case NetMsgType.NET_MSG_ITEM_DROP_GONE: HandleItemDropGone(payload); return;
                case NetMsgType.NET_MSG_PLAYER_MONEY: HandlePlayerMoney(payload); return;
                case NetMsgType.NET_MSG_PICKUP_ITEM_ACK: HandlePickupItemAck(payload); return;
                case NetMsgType.NET_MSG_ITEM_ACTION_FB: HandleItemActionFb(payload); return;
                case NetMsgType.NET_MSG_PLAYER_COMBAT_STATS: HandlePlayerCombatStats(payload); return;
                case NetMsgType.NET_MSG_QITEM_FACT_BRD: HandleQItemFactBrd(payload); return;
                case NetMsgType.NET_MSG_QITEM_FACT_END: HandleQItemFactEnd(payload); return;
                case NetMsgType.NET_MSG_STAT_PREVIEW_FB: HandleStatPreviewFb(payload); return;
                case NetMsgType.NET_MSG_NPC_SHOP_STOCK: HandleNpcShopStock(payload); return;
                case NetMsgType.NET_MSG_NPC_SHOP_FB: HandleNpcShopFb(payload); return;
                case NetMsgType.NET_MSG_SKILL_UP_FB: HandleSkillUpFb(payload); return;
                case NetMsgType.NET_MSG_GRIND_ITEM_FB: HandleGrindItemFb(payload); return;
                case NetMsgType.NET_MSG_OPTION_STATS: HandleOptionStats(payload); return;

                case NetMsgType.NET_MSG_INVEN_LINE_INFO: HandleInvenLineInfo(payload); return;
                case NetMsgType.NET_MSG_INVEN_LINE_FB: HandleInvenLineFb(payload); return;
                case NetMsgType.NET_MSG_INVEN_MOVE_FB: HandleInvenMoveFb(payload); return;
                case NetMsgType.NET_MSG_REBUY_LIST: HandleRebuyList(payload); return;
                case NetMsgType.NET_MSG_REBUY_FB: HandleRebuyFb(payload); return;
                case NetMsgType.NET_MSG_EXCHANGE_FB: HandleExchangeFb(payload); return;

                case NetMsgType.NET_MSG_GARBAGE_FB: HandleGarbageFb(payload); return;
                case NetMsgType.NET_MSG_RESET_SKILL_STATS_FB: HandleResetSkillStatsFb(payload); return;
                case NetMsgType.NET_MSG_LOOK_CHANGE_FB: HandleLookChangeFb(payload); return;
                case NetMsgType.NET_MSG_RENAME_FB: HandleRenameFb(payload); return;
                case NetMsgType.NET_MSG_GENDER_CHANGE_FB: HandleGenderChangeFb(payload); return;
                case NetMsgType.NET_MSG_SCHOOL_CHANGE_FB: HandleSchoolChangeFb(payload); return;
                case NetMsgType.NET_MSG_FIRECRACKER_BRD: HandleFireCrackerBrd(payload); return;
                case NetMsgType.NET_MSG_CLASS_CHANGE_FB: HandleClassChangeFb(payload); return;

                case NetMsgType.NET_MSG_CROW_PUSHPULL: HandleCrowPushPull(payload); return;
                case NetMsgType.NET_MSG_SUMMON_GATE: HandleSummonGate(payload); return;
                case NetMsgType.NET_MSG_SKILL_HEAL_BRD: HandleSkillHealBrd(payload); return;
                case NetMsgType.NET_MSG_BOSS_DAMAGE_RANK: HandleBossDamageRank(payload); return;
                case NetMsgType.NET_MSG_ITEM_SOURCE_FB: HandleItemSourceFb(payload); return;
                case NetMsgType.NET_MSG_CHAR_LOOK_FB: HandleCharLookFb(payload); return;
                case NetMsgType.NET_MSG_WARN_MODAL: HandleWarnModal(payload); return;
                // The layout is two floats at bytes 4 and 8, used as the x and z of the blocked
                // point, with y forced to 0. Bytes 0–3 are not read here. At least 12 bytes and a
                // live local player are needed, or the message is ignored.
                case NetMsgType.NET_MSG_ATTACK_BLOCKED:
                    if (payload.Length < 12 || PlayerMovement.LocalPlayer == null) return;
                    PlayerMovement.LocalPlayer.NoteServerBlocked(new Vector3(
                        BitConverter.ToSingle(payload, 4), 0f, BitConverter.ToSingle(payload, 8)));
                    return;
                case NetMsgType.NET_MSG_CLIENT_GUARD:
                {
                    // The layout is byte 0 unread, a 32-bit text length at byte 1, and UTF-8 text
                    // from byte 5. The length is clamped to the bytes that actually follow. For
                    // example, a 20-byte payload declaring 100 yields 15 bytes of text, and a
                    // negative length yields an empty string.
                    if (payload.Length < 5) return;
                    int textLen = Math.Max(0, Math.Min(BitConverter.ToInt32(payload, 1), payload.Length - 5));
                    RanClientGuard.ServerOrdered(Encoding.UTF8.GetString(payload, 5, textLen));
                    return;
                }
                case NetMsgType.NET_MSG_PLAYER_PUSHPULL: HandlePlayerPushPull(payload); return;
                // This case checks for a null payload, unlike most cases. It passes a float at
                // byte 0 and two 32-bit ints at bytes 4 and 8 to ScaleRunning, in that order.
                case NetMsgType.NET_MSG_SKILL_DELAY_INC:
                    if (payload == null || payload.Length < 12) return;
                    RanSkillCooldowns.ScaleRunning(
                        BitConverter.ToSingle(payload, 0),
                        BitConverter.ToInt32(payload, 4),
                        BitConverter.ToInt32(payload, 8));
                    return;
                case NetMsgType.NET_MSG_CURE_STATE_BLOW_BRD: HandleCureStateBlow(payload); return;
                case NetMsgType.NET_MSG_CROW_STATE_BLOW_BRD: HandleCrowStateBlow(payload); return;
                case NetMsgType.NET_MSG_CROW_CURE_STATE_BLOW_BRD: HandleCrowCureStateBlow(payload); return;
                case NetMsgType.NET_MSG_SKILL_DELAY_ACTION: HandleSkillDelayAction(payload); return;
                case NetMsgType.NET_MSG_FASHION_STATE: HandleFashionState(payload); return;
                case NetMsgType.NET_MSG_PUTON_CHANGE: HandlePutOnChange(payload); return;
                case NetMsgType.NET_MSG_PRODUCT_CRAFT_FB: HandleProductCraftFb(payload); return;
                case NetMsgType.NET_MSG_REFER_CHAR_INFO: HandleReferCharInfo(payload); return;
                case NetMsgType.NET_MSG_REFER_CHAR_FB: RanInspectPrivacy.HandleReferCharFb(payload); return;
                case NetMsgType.NET_MSG_CROW_LEVELS: HandleCrowLevels(payload); return;
                case NetMsgType.NET_MSG_SHOP_NPC_LIST: RanShopNpcTable.Read(payload); return;
                case NetMsgType.NET_MSG_SKILL_CANCEL_BRD: HandleSkillCancelBrd(payload); return;
                case NetMsgType.NET_MSG_AUTO_SELL_FB: HandleAutoSellFb(payload); return;
            }
        }

        /// <summary>
        /// The payload is a 32-bit record count followed by fixed-size records of MobRecordSize
        /// bytes. The code reads eleven 4-byte fields from each record, so the record must be at
        /// least 44 bytes.
        /// </summary>
        private void HandleSpawnBurst(byte[] payload)
        {
            if (payload.Length < 4) return;

            int count = BitConverter.ToInt32(payload, 0);
            // A negative count makes expected smaller than the payload, so the truncation branch
            // is skipped and the loop below runs zero times.
            int expected = 4 + count * MobRecordSize;
            if (payload.Length < expected)
            {
                Debug.LogWarning(string.Format("[WorldNet] GM_MOB_GEN truncated: count={0} ", count)
                    + string.Format("payload={0} expected={1}", payload.Length, expected));
                // On a short payload, only whole records are kept. A payload holding two and a
                // half records after the count is read as two, and the partial tail is ignored.
                count = (payload.Length - 4) / MobRecordSize;
            }

            for (int i = 0; i < count; i++)
            {
                int o = 4 + i * MobRecordSize;
                int gaeaId = BitConverter.ToInt32(payload, o);
                int crowId = BitConverter.ToInt32(payload, o + 4);
                int level = BitConverter.ToInt32(payload, o + 8);
                float x = BitConverter.ToSingle(payload, o + 12);
                float y = BitConverter.ToSingle(payload, o + 16);
                float z = BitConverter.ToSingle(payload, o + 20);
                float rotY = BitConverter.ToSingle(payload, o + 24);
                int hp = BitConverter.ToInt32(payload, o + 28);
                int maxHp = BitConverter.ToInt32(payload, o + 32);
                float scale = BitConverter.ToSingle(payload, o + 36);
                int flags = BitConverter.ToInt32(payload, o + 40);

                // Mobs already built are refreshed immediately because that is cheap. New ones are
                // queued so that building visuals is spread across DrainPendingSpawns calls. The
                // same gaea id can be queued more than once, and later entries then take the
                // update path in SpawnOrUpdate.
                if (mobs.ContainsKey(gaeaId))
                {
                    SpawnOrUpdate(gaeaId, crowId, level, new Vector3(x, y, z), rotY, hp, maxHp, scale, flags);
                }
                else
                {
                    pendingSpawns.Add(new PendingSpawn(gaeaId, crowId, level, new Vector3(x, y, z), rotY, hp, maxHp, scale, flags));
                }
            }
        }

        /// <summary>
        /// Builds at most SpawnsPerFrame queued mobs per call, reading from pendingSpawnHead
        /// instead of removing from the list front. For example, with a budget of 3 and a queue of
        /// A, a blanked entry, B, C, D, it builds A, B and C, leaves the head at D, and D waits for
        /// the next call.
        /// </summary>
        private void DrainPendingSpawns()
        {
            int budget = SpawnsPerFrame;
            while (budget > 0 && pendingSpawnHead < pendingSpawns.Count)
            {
                PendingSpawn spawn = pendingSpawns[pendingSpawnHead++];
                // cancelled entries are skipped without using up the budget
                if (spawn.GaeaId == 0) continue;

                SpawnOrUpdate(spawn.GaeaId, spawn.CrowId, spawn.Level, spawn.Pos, spawn.RotY, spawn.Hp, spawn.MaxHp, spawn.Scale, spawn.Flags);

                // A movement that arrived while the mob was still queued is parked in pendingMoves
                // under its gaea id. It is replayed here once the mob exists.
                PendingMove move;
                if (pendingMoves.TryGetValue(spawn.GaeaId, out move))
                {
                    // The parked move is discarded even when its speed is too low to apply, so a
                    // stale move never outlives the spawn it was waiting for.
                    pendingMoves.Remove(spawn.GaeaId);
                    MobView mob;
                    // The position is snapped to the move's current x and z, keeping the y the
                    // spawn set, so the mob continues from where the server last had it. The
                    // destination keeps that same y.
                    if (move.Speed > 0.01f && mobs.TryGetValue(spawn.GaeaId, out mob) && mob.Root != null)
                    {
                        Vector3 p = mob.Root.transform.position;
                        p.x = move.CurX;
                        p.z = move.CurZ;
                        mob.Root.transform.position = p;
                        mob.Dest = new Vector3(move.DestX, p.y, move.DestZ);
                        mob.MoveSpeed = move.Speed;
                        SetLocomotion(mob);
                    }
                }
                budget--;
            }

            // The list is only cleared once every entry has been consumed. Until then the head
            // index keeps already-drained entries in place, and CancelPendingSpawn must start its
            // scan at the head.
            if (pendingSpawnHead >= pendingSpawns.Count && pendingSpawns.Count > 0)
            {
                pendingSpawns.Clear();
                pendingSpawnHead = 0;
            }
        }

        /// <summary>
        /// Queued entries are blanked, not removed, so indices stay valid for the drain. The
        /// default struct has GaeaId 0, which makes the drain skip it.
        /// </summary>
        private void CancelPendingSpawn(int gaeaId)
        {
            for (int i = pendingSpawnHead; i < pendingSpawns.Count; i++)
            {
                if (pendingSpawns[i].GaeaId == gaeaId)
                {
                    pendingSpawns[i] = default(PendingSpawn);
                }
            }
            // Any parked move for this id is dropped too, so it cannot be applied to a later spawn
            // that reuses the id.
            pendingMoves.Remove(gaeaId);
        }

        /// <summary>
        /// Either refreshes a mob already in mobs or builds a new one and registers it. Both
        /// DrainPendingSpawns and HandleSpawnBurst call this.
        /// </summary>
        private void SpawnOrUpdate(int gaeaId, int crowId, int level, Vector3 pos, float rotY, int hp, int maxHp, float scale, int flags = 0)
        {
            MobView existing;
            if (mobs.TryGetValue(gaeaId, out existing))
            {
                // The refresh resets the mob to a standing, live state at pos. It clears movement,
                // sets GroundY straight from pos.y without a ground probe, re-enables the root and
                // restarts the Locomotion state from its start. Root is used without a null check
                // here.
                existing.Hp = hp;
                existing.MaxHp = maxHp;
                existing.Root.transform.position = pos;
                existing.Dest = pos;
                existing.MoveSpeed = 0f;
                existing.GroundY = pos.y;
                existing.Dead = false;
                SetLocomotion(existing);
                existing.Root.SetActive(true);
                if (existing.Anim != null && existing.Anim.runtimeAnimatorController != null)
                {
                    existing.Anim.Play("Locomotion", 0, 0f);
                }
                UpdateBar(existing);
                // If the mob is still waiting on its real model, modelSwapDirty is raised so the
                // swap is attempted again.
                if (existing.AwaitingModel != null)
                {
                    modelSwapDirty = true;
                }
                return;
            }

            bool isNpc = CheckIsNpc(crowId, flags);
            // MaxHp falls back to the current hp when the server sends zero or less. BodyHeight
            // clamps scale to 0.5–3 before applying unitScale, so a scale of 5 gives 3 ×
            // unitScale. Bit value 2 of flags marks an ally.
            var mob = new MobView
            {
                GaeaId = gaeaId,
                CrowId = crowId,
                Hp = hp,
                MaxHp = maxHp <= 0 ? hp : maxHp,
                Level = level,
                BodyHeight = unitScale * Mathf.Clamp(scale, 0.5f, 3f),
                IsNpc = isNpc,
                IsAlly = (flags & 2) != 0,
                HideName = (flags & MobFlagHideName) != 0,
            };
            // The half-built MobView is passed in so BuildMobVisual can fill in its view fields,
            // such as the name label and bar, before the checks below use them.
            mob.Root = BuildMobVisual(gaeaId, crowId, level, pos, rotY, scale, mob);

            // no birth effect for mobs that arrive with a freshly built scene
            bool sceneJustBuilt = Time.realtimeSinceStartup - WorldSceneBuilder.LastBuiltRealtime < 5f;
            // A birth effect plays only when the spawn is flagged fresh, the visual was built, and
            // the scene was not rebuilt within the last 5 seconds of real time. The crow's own
            // effect is preferred, with the shared gem effect as a fallback.
            if ((flags & MobFlagFresh) != 0 && mob.Root != null && !sceneJustBuilt)
            {
                string birthFx = RanCrowEffects.BirthOf(crowId);
                if (string.IsNullOrEmpty(birthFx))
                {
                    birthFx = RanCharEffects.EgpFor("strMOB_GEM_EFFECT");
                }
                RanSkillEffects fx = RanSkillEffects.Instance;
                if (fx != null && !string.IsNullOrEmpty(birthFx))
                {
                    fx.SpawnOneShot(birthFx, pos, null);
                }
            }

            // Hidden-name mobs lose their label text, name backdrop and bar. Each piece is checked
            // for null because the visual may not have created it.
            if (mob.HideName)
            {
                if (mob.NameLabel != null) mob.NameLabel.text = string.Empty;
                if (mob.NameBackdrop != null) mob.NameBackdrop.gameObject.SetActive(false);
                if (mob.BarRoot != null) mob.BarRoot.SetActive(false);
            }

            mob.Dest = pos;
            mob.MoveSpeed = 0f;
            mob.GroundY = pos.y;
            // The first ground probe time is randomized within one interval so that mobs spawned
            // together do not all probe on the same frame.
            mob.NextGroundProbe = Time.time + UnityEngine.Random.value * GroundProbeInterval;

            float groundY;
            // When a floor is found, the mob is snapped onto it and its destination is set there,
            // so it does not immediately walk back toward the scheduled height.
            if (TrySampleGround(pos, mob.BodyHeight, out groundY))
            {
                mob.GroundY = groundY;
                mob.Dest = new Vector3(pos.x, groundY, pos.z);
                mob.Root.transform.position = mob.Dest;
                // groundProbeLogs is shared by the success and failure branches. Only the first
                // five spawns of this component, counting both branches, produce a diagnostic. The
                // success log lists every ground-layer hit on the vertical line from MapCeiling
                // down.
                if (groundProbeLogs < 5)
                {
                    groundProbeLogs++;
                    RaycastHit[] hits = Physics.RaycastAll(new Vector3(pos.x, MapCeiling, pos.z), Vector3.down,
                        1000f, 1 << GroundLayer, QueryTriggerInteraction.Ignore);
                    var heights = new List<string>();
                    foreach (RaycastHit hit in hits)
                    {
                        heights.Add(hit.point.y.ToString("F1"));
                    }
                    Debug.Log(string.Format("[WorldNet] crow {0} at ({1:F0},{2:F0}): schedule y={3:F1} ", crowId, pos.x, pos.z, pos.y)
                        + string.Format("-> floor {0:F1}. {1} surface(s) above/below: ", groundY, hits.Length)
                        + string.Join(", ", heights));
                }
            }
            else if (groundProbeLogs < 5)
            {
                groundProbeLogs++;
                Debug.LogWarning(string.Format("[WorldNet] crow {0} at ({1:F0},{2:F0}): no surface ", crowId, pos.x, pos.z)
                    + string.Format("anywhere on the vertical between y {0} and {1} on ", MapFloor, MapCeiling)
                    + string.Format("ground layer {0}; keeping the scheduled height.", 8));
            }

            // Footprint logging starts once per component, for the first new mob that has an
            // animator, and runs as a coroutine so it can sample later frames.
            SetLocomotion(mob);
            if (!footprintLogged && mob.Anim != null)
            {
                footprintLogged = true;
                StartCoroutine(LogFootprint(mob, crowId));
            }

            // The mob is added to mobs only after it is fully built and grounded. Quest markers
            // are applied only to NPCs, while every new mob gets the pillar badge pass.
            mobs[gaeaId] = mob;
            UpdateBar(mob);
            if (mob.IsNpc)
            {
                ApplyQuestMarker(mob, RanQuestState.MarkerOf(crowId));
            }
            ApplyPillarBadge(mob);
        }

        /// <summary>
        /// Splits crowId into a main id in the low 16 bits and a sub id in the bits above. Only
        /// main 51 with sub 29–31 counts as a pillar, mapped to 0–2. For example, (30 &lt;&lt; 16)
        /// | 51 = 1966131 gives 1. Any other id, including a negative one whose shifted sub id is
        /// negative, gives -1.
        /// </summary>
        private static int PillarIndexOf(int crowId)
        {
            int mainId = crowId & 0xFFFF;
            int subId = crowId >> 16;
            if (mainId != 51 || subId < 29 || subId > 31)
            {
                return -1;
            }
            return subId - 29;
        }
    }
}
