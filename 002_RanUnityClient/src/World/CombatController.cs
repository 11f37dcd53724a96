using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using RanUnityClient.Assets;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// Melee and ranged auto-attack against world mobs and other players. On select, the target is
    /// locked with the server; while auto-attacking, the character walks into range (reusing
    /// PlayerMovement) and sends NET_MSG_GCTRL_ATTACK. Damage text and the target's HP bar come back
    /// from the server's own reports.
    ///
    /// Reach is measured from the target's surface: the target's body size and the weapon's own
    /// length add up to the stand-off distance. If the target moves out of reach before a swing, the
    /// character closes once more rather than swinging at thin air.
    ///
    /// A tap near nothing is never handed to the walk: only something clickable is selected.
    /// </summary>
    public sealed class CombatController : MonoBehaviour
    {
        public static CombatController Instance { get; private set; }

        Transform player;
        UnityEngine.Camera worldCamera;
        WorldNet net;
        PlayerMovement movement;
        int targetGaeaId;
        bool targetIsPlayer;
        bool autoAttacking;
        bool playerInterrupted;
        GameObject selectionRing;
        GameObject headMarker;
        GameObject duelRing;
        Transform ringRoot;
        int swingSerial; // bumped by every swing, so a release left over from a cancelled one stays quiet
        const float SwingBlendSeconds = 1f / 7f; // crossfade into an Attack0..5 pose
        float currentSwingDuration;
        GameObject projectilePrefab;
        string projectileEffect;
        int attackVariantNext;
        bool lastSwingClipSounded;
        RanAniSubType weaponSubtype;
        Action reservedCast;
        float reservedReach;
        int reservedTarget;
        bool reservedIsPlayer;
        float reservedUntil;
        const float ReservationTimeout = 8f;
        RanSkillEffects skillEffects;
        bool drawnState;
        bool drawnStateValid;
        GameObject drawnFor;
        int drawnGeneration = -1;
        public static int DiagStrikesReleased;
        public static int DiagStrikesDropped;
        GameObject targetEffect;
        float targetEffectRetryAt;
        float[] strikeFractions = Array.Empty<float>();
        float[] attackClipLengths = Array.Empty<float>();
        int attackVariantCount = 1;
        float playerHeight = 20f;

        public int TargetGaeaId => targetGaeaId;
        public bool TargetIsPlayer => targetIsPlayer;

        // Same segment-distance the threat checker measures against, just pointed at the target.
        Vector3? TargetPosition()
        {
            if (!targetIsPlayer) return net != null ? net.MobPosition(targetGaeaId) : null;
            RemotePlayer rp = RemotePlayerManager.Instance?.GetPlayer(targetGaeaId);
            return rp != null ? rp.transform.position : (Vector3?)null;
        }

        /// <summary>The held target is dead or gone - stop the chase and the swing so we do not
        /// keep pursuing a corpse through a fight.</summary>
        public bool DropDeadTarget()
        {
            // Returns true only when a target was held and has just been dropped.
            if (targetGaeaId == 0 || TargetAlive()) return false;
            targetGaeaId = 0;
            targetIsPlayer = false;
            autoAttacking = false;
            HideTargetMarkers();
            return true;
        }

        // Cleared outright on death, so a missing entry means we have no record of it - never that it is alive.
        bool TargetAlive()
        {
            if (targetGaeaId == 0) return false;
            if (!targetIsPlayer) return net != null && net.IsMobAlive(targetGaeaId);
            RemotePlayer rp = RemotePlayerManager.Instance?.GetPlayer(targetGaeaId);
            if (rp == null || rp.IsDown) return false;
            (int hp, int _)? hp2 = RanPvpClient.RemoteHpOf(targetGaeaId);
            // With no HP snapshot the player is taken to be alive. Only a known HP of zero or less
            // counts as dead.
            return !hp2.HasValue || hp2.Value.Item1 > 0;
        }

        float AttackSpeed => LocalAttackSpeed;

        /// <summary>The swing rate the local character plays at. The server keeps its own figure, so
        /// this one only sizes the animation - with no snapshot yet, one swing per second unless a
        /// faster-attack item is active.</summary>
        public static float LocalAttackSpeed
        {
            get
            {
                if (GameSession.HasAttackSpeed) return GameSession.AttackSpeed;
                RanQuestionItemDisplay q = RanQuestionItemDisplay.Instance;
                if (q == null) return 1f;
                int type = q.ActiveType;
                // 2 = faster swing, 10 = faster shooting
                return type == 2 || type == 10
                    ? 1f + q.ActiveParam2 / 100f
                    : 1f;
            }
        }

        /// <summary>True while the swing clock runs or a swing pose is still playing - the strike
        /// has not finished yet, so a later skill must not have its pose chained over that.</summary>
        public bool IsSwinging => Time.time - lastAttackAt < currentSwingDuration || SwingPoseHolds();

        public float SwingRemaining => Mathf.Max(0f, currentSwingDuration - (Time.time - lastAttackAt));

        // A projectile that could not be loaded is named here, once, and reported rather than drawn.
        static readonly HashSet<string> reportedMissingProjectiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Loads a projectile's own prefab by the art's file name. A bow whose effect is
        /// missing falls back to the stock arrow; anything else missing is reported once and
        /// fires nothing visible.</summary>
        internal static GameObject LoadProjectile(string effectFile, RanAniSubType subtype)
        {
            // Null or empty means the weapon has no projectile, and it fires nothing visible.
            if (string.IsNullOrEmpty(effectFile)) return null;

            int dot = effectFile.LastIndexOf('.');
            // Only the last extension is cut. For example, "bolt.eff" loads "Effects/bolt". A name
            // whose only dot is the first character is kept whole.
            string stem = dot > 0 ? effectFile.Substring(0, dot) : effectFile;

            GameObject prefab = RanMapBundles.Load<GameObject>("Effects/" + stem);
            if (prefab != null) return prefab;

            if (subtype == RanAniSubType.Bow)
            {
                prefab = RanMapBundles.Load<GameObject>("Effects/Arrow_ASN0004");
                if (prefab != null)
                {
                    // Add is false for a name already reported, compared without case, so each
                    // missing projectile is logged once.
                    if (reportedMissingProjectiles.Add(stem))
                        Debug.LogWarning($"[Combat] weapon asks for projectile effect '{effectFile}' but " +
                                         $"Resources/Effects/{stem} does not exist - falling back to " +
                                         "Arrow_ASN0004. Run RAN Mobile > Build Skill Effects.");
                    return prefab;
                }
            }

            if (reportedMissingProjectiles.Add(stem))
                Debug.LogError($"[Combat] {subtype} asks for projectile effect '{effectFile}' and " +
                               $"Resources/Effects/{stem} does not exist, so this weapon fires nothing " +
                               "visible. Run RAN Mobile > Build Skill Effects.");
            return null;
        }

        /// <summary>How far we will stand off and still be "in reach": the target's body term, the
        /// weapon's own attack range, a fixed client margin, and the long-range bonus when a
        /// long-range weapon is worn.</summary>
        public float ReachTo(int gaeaId)
        {
            // a long-range weapon adds the character's long-range stat - negative values too,
            // which shrink the reach
            int psyLong = RanSkillWeaponRule.IsLongRangeArms(RanSkillWeaponRule.WornAtt(5))
                ? (int)GameSession.RangePsyLong : 0;

            if (targetIsPlayer && gaeaId == targetGaeaId)
            {
                // a player's body term is the fixed character radius
                float reach = 8f + RanWeaponSubtype.LocalAttackRange() + 4 + psyLong;
                // The player body term is 8 units, plus a 4-unit margin. For example, weapon range
                // 10 and no long-range stat give 8 + 10 + 4 = 22. A total below zero falls back to
                // 12.
                return reach < 0 ? 12f : reach;
            }

            // everything else - mobs - by a quarter of the body height
            float h = net != null ? net.MobBodyHeight(gaeaId) * 0.25f : playerHeight * 0.25f;
            // For example, a mob 40 high gives a body term of 10. With weapon range 10 that is 10
            // + 4 + 10 + 4 = 28. A negative total drops the weapon and stat terms, leaving h + 8.
            float full = h + 4 + RanWeaponSubtype.LocalAttackRange() + 4 + psyLong;
            return full < 0 ? h + 4 + 4 : full;
        }

        /// <summary>
        /// The search radius reaches six character heights past the reach. For example, a height of
        /// 20 adds 120 units.
        /// </summary>
        float AcquireRange => ReachTo(targetGaeaId) + playerHeight * 6f;

        public float CycleRange => AcquireRange;

        /// <summary>The target a skill aims at: the held target while it lives (and is the duel
        /// partner during a duel), otherwise a fresh pick. 0 when nothing in range survives.</summary>
        public int AcquireSkillTarget(float reach)
        {
            if (net == null || player == null) return 0;
            // A living held target is kept as it is, unless a duel requires the partner instead.
            if (targetGaeaId != 0 && TargetAlive() && !DuelTargetWrong) return targetGaeaId;
            return AcquireAndSelect(reach) ? targetGaeaId : 0;
        }

        /// <summary>Ally auto-select. Holds a character already set by hand (self, a party mate, or
        /// anyone when <paramref name="anybody"/>), otherwise the nearest living party mate, and
        /// otherwise self.</summary>
        public int AcquireAllyTarget(float reach, bool anybody)
        {
            int self = GameSession.ChaNum;
            // A held player is kept if he lives and is self, a party mate, or anyone when anybody
            // is set.
            if (targetIsPlayer && targetGaeaId != 0 && TargetAlive() && (anybody || targetGaeaId == self
                || RanPartyClient.IsPartyMate(targetGaeaId))) return targetGaeaId;
            if (!anybody)
            {
                // The search radius is never smaller than the acquire range, however short the
                // skill reach.
                int mate = AcquireNearestPartyMate(Mathf.Max(AcquireRange, reach));
                if (mate != 0) return mate;
            }
            return self;
        }

        /// <summary>A fallen party mate to revive: a held corpse, else the nearest one.</summary>
        public int AcquireReviveTarget(float reach)
        {
            float range = Mathf.Max(AcquireRange, reach);
            if (targetIsPlayer && targetGaeaId != 0 && IsCorpse(targetGaeaId)
                && RanPartyClient.IsPartyMate(targetGaeaId)) return targetGaeaId;
            return NearestCorpse(range, true);
        }

        /// <summary>A remote player the client is sure is down - its row still exists but its HP
        /// snapshot is at zero.</summary>
        static bool IsCorpse(int chaNum)
        {
            // A player with no HP snapshot is not a corpse. Only a row whose known HP is zero or
            // less is.
            if (RemotePlayerManager.Instance?.GetPlayer(chaNum) == null) return false;
            (int hp, int _)? hp2 = RanPvpClient.RemoteHpOf(chaNum);
            return hp2.HasValue && hp2.Value.Item1 <= 0;
        }

        public int NearestPartyCorpse(float range) => NearestCorpse(range, true);

        int NearestCorpse(float range, bool partyOnly)
        {
            RemotePlayerManager players = RemotePlayerManager.Instance;
            if (players == null || player == null) return 0;

            int result = 0;
            // Distances are compared squared. Only targets strictly inside range count, and on a
            // tie the first one seen is kept.
            float best = range * range;
            foreach (KeyValuePair<int, RemotePlayer> kv in players.All)
            {
                RemotePlayer rp = kv.Value;
                if (rp == null || !rp.gameObject.activeInHierarchy) continue;
                if (partyOnly && !RanPartyClient.IsPartyMate(kv.Key)) continue;
                if (!IsCorpse(kv.Key)) continue;

                Vector3 off = rp.transform.position - player.position;
                // Height is ignored, so distance is measured on the ground plane.
                off.y = 0f;
                float d = off.sqrMagnitude;
                if (d < best) { best = d; result = kv.Key; }
            }
            return result;
        }

        // The nearest living party mate - never self, which the caller already falls back on.
        int AcquireNearestPartyMate(float range)
        {
            RemotePlayerManager players = RemotePlayerManager.Instance;
            if (players == null || player == null) return 0;

            int result = 0;
            float best = range * range;
            foreach (KeyValuePair<int, RemotePlayer> kv in players.All)
            {
                RemotePlayer rp = kv.Value;
                if (rp == null || !rp.gameObject.activeInHierarchy) continue;
                if (!RanPartyClient.IsPartyMate(kv.Key)) continue;

                (int hp, int _)? hp2 = RanPvpClient.RemoteHpOf(kv.Key);
                if (hp2.HasValue && hp2.Value.Item1 <= 0) continue; // a corpse - a mend cannot take it

                Vector3 off = rp.transform.position - player.position;
                off.y = 0f;
                float d = off.sqrMagnitude;
                if (d < best) { best = d; result = kv.Key; }
            }
            return result;
        }

        bool DuelTargetWrong => RanPvpClient.DuelPartner != 0 &&
                                (!targetIsPlayer || targetGaeaId != RanPvpClient.DuelPartner);

        /// <summary>A real reason for "nothing to attack", in the words of the state we are in - the
        /// bot pilots off this line and a player needs more than "no".</summary>
        public string NoTargetReason()
        {
            // Most specific first: the duel countdown, then a duel partner out of reach, then a
            // peace zone, then the generic notice.
            if (RanPvpClient.DuelPartner != 0 && !RanPvpClient.DuelFighting)
                return Tr.T("รอสัญญาณเริ่มประลองก่อน ยังตีกันไม่ได้");
            if (RanPvpClient.DuelPartner != 0)
                return Tr.T("คู่ประลองอยู่ไกลเกินไป เข้าไปใกล้อีกหน่อย");
            if (RanMapCatalog.IsPeaceZone(GameSession.MapId))
                return Tr.T("ที่นี่เป็นเขตปลอดภัย ตีกันไม่ได้");
            return Tr.T("ไม่มีเป้าหมายในระยะ");
        }

        /// <summary>Cycles the held target through what is actually around, by distance order
        /// (WorldNet.NextAliveMob) rather than spawn-list order. While a mob is held, an attackable
        /// player nearby is picked first.</summary>
        public void CycleTarget()
        {
            if (net == null || player == null) return;
            if (!targetIsPlayer)
            {
                // From a held mob, the nearest attackable player on screen comes first. From a
                // held player, the cycle moves on to mobs.
                int nearestPlayer = AcquireNearestPlayer(AcquireRange);
                if (nearestPlayer != 0) { SelectPlayerTarget(nearestPlayer); return; }
            }
            int next = net.NextAliveMob(player.position, AcquireRange, targetGaeaId);
            if (next != 0) SelectTarget(next);
        }

        public static CombatController Attach(Transform worldRoot, Transform player, UnityEngine.Camera camera,
            float playerHeight)
        {
            var go = new GameObject("CombatController");
            go.transform.SetParent(worldRoot, false);
            var c = go.AddComponent<CombatController>();
            c.player = player;
            c.worldCamera = camera;
            // A height of 1 or less is replaced by 20.
            c.playerHeight = playerHeight > 1f ? playerHeight : 20f;
            c.net = WorldNet.Instance;
            c.movement = player.GetComponent<PlayerMovement>();
            c.attackClipLengths = MeasureAttackClips(c.movement?.Animator);
            // There is always at least one variant, even with no Attack clips.
            c.attackVariantCount = Mathf.Max(1, c.attackClipLengths.Length);
            // held weapon's subtype; null + 0 variants keeps the random-pick + baked-default path
            c.weaponSubtype = RanWeaponSubtype.ForRig(GameSession.Sex, RanWeaponSubtype.ResolveLocal());
            c.strikeFractions = RanStrikeTimes.For(GameSession.Sex, c.weaponSubtype, c.attackVariantCount);
            c.shockSeconds = MeasureShockSeconds(c.movement?.Animator);
            // the real projectile's own file name off the real weapon and its ammo
            c.projectileEffect = RanWeaponSubtype.IsLongRange(c.weaponSubtype)
                ? RanWeaponSubtype.ProjectileEffectFile(RanWeaponSubtype.EquippedRangedWeapon(),
                      c.weaponSubtype, RanWeaponSubtype.EquippedAmmo())
                : null;
            c.projectilePrefab = LoadProjectile(c.projectileEffect, c.weaponSubtype);
            Debug.Log($"[Combat] weapon {GameSession.WeaponMid}/{GameSession.WeaponSid} " +
                      $"-> {c.weaponSubtype}, attack range {RanWeaponSubtype.LocalAttackRange()} " +
                      $"units, {c.attackVariantCount} swing variant(s).");
            // Every handler added here is removed in OnDestroy. The RanPvpClient events are static
            // and would otherwise keep this instance alive.
            if (c.net != null) c.net.MobDied += c.OnMobDied;
            Instance = c;
            RanPvpClient.PvpDamaged += c.OnPvpDamaged;
            RanPvpClient.DuelFightBegun += c.OnDuelFight;
            RanPvpClient.DuelStarted += c.OnDuelStarted;
            RanPvpClient.DuelEnded += c.OnDuelEnded;
            c.ringRoot = worldRoot;
            c.BuildSelectionRing(worldRoot);
            c.BuildHeadMarker(worldRoot);
            return c;
        }

        void OnDestroy()
        {
            if (net != null) net.MobDied -= OnMobDied;
            RanPvpClient.PvpDamaged -= OnPvpDamaged;
            RanPvpClient.DuelFightBegun -= OnDuelFight;
            RanPvpClient.DuelStarted -= OnDuelStarted;
            RanPvpClient.DuelEnded -= OnDuelEnded;
            // Instance is cleared only if it still points at this component, so a newer controller
            // is not unset.
            if (Instance == this) Instance = null;
        }

        void OnPvpDamaged(int attacker, int victim, int damage, int hpNow, int maxHp, bool critical, int kind,
            int aniSel)
        {
            // Only the held player's death clears the target. Other kills reported here are
            // ignored.
            if (targetIsPlayer && victim == targetGaeaId && hpNow <= 0)
            {
                targetGaeaId = 0;
                targetIsPlayer = false;
                autoAttacking = false;
                HideTargetMarkers();
            }
        }

        void OnDuelFight()
        {
            // the fight has begun - the duel partner becomes the held target
            if (RanPvpClient.DuelPartner != 0)
                SelectPlayerTarget(RanPvpClient.DuelPartner);
        }

        /// <summary>The bound ring (<c>DuelBoundRing</c>). Red, to tell a duel's edge apart from the
        /// violet target ring.</summary>
        void OnDuelStarted()
        {
            if (!RanPvpClient.DuelBound) return;
            if (duelRing == null) BuildDuelRing();
            // The ring mesh has an outer radius of 0.5, so a scale of 280 gives a ring 280 units
            // across, lifted 1.5 units to clear the ground.
            float diameter = 280f;
            duelRing.transform.position = RanPvpClient.DuelCenter + Vector3.up * 1.5f;
            duelRing.transform.localScale = new Vector3(diameter, 1f, diameter);
            duelRing.SetActive(true);
        }

        void OnDuelEnded(int endReason)
        {
            if (duelRing != null) duelRing.SetActive(false);
        }

        void BuildDuelRing()
        {
            duelRing = new GameObject("DuelBoundRing");
            duelRing.transform.SetParent(ringRoot != null ? ringRoot : transform.parent, false);
            // A thin band, with an inner radius 0.976 of the outer, so it reads as a boundary
            // line.
            duelRing.AddComponent<MeshFilter>().sharedMesh = BuildRingMesh(96, 0.5f, 0.488f);
            var mr = duelRing.AddComponent<MeshRenderer>();
            // URP Unlit first, then two built-in fallbacks. _BaseColor is URP's colour slot, and
            // _Cull off draws both faces.
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color")
                                                                                 ?? Shader.Find("Sprites/Default"))
            { color = DuelRingColor };
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", DuelRingColor);
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            duelRing.SetActive(false);
        }

        /// <summary>Queues a skill cast on a target that is out of reach: the character closes in,
        /// and the cast fires once inside <paramref name="reach"/>. The reservation lapses after
        /// a few seconds.</summary>
        public void ReserveSkill(int targetGaeaId, float reach, Action cast, bool isPlayer = false)
        {
            reservedTarget = targetGaeaId;
            reservedIsPlayer = isPlayer;
            reservedReach = reach;
            reservedCast = cast;
            reservedUntil = Time.time + ReservationTimeout;
            // Selecting can be redirected by the taunt lock. The reservation still names the
            // original target.
            if (isPlayer) SelectPlayerTarget(targetGaeaId);
            else SelectTarget(targetGaeaId);
            Debug.Log($"[Combat] skill reserved on {(isPlayer ? "player" : "mob")} {targetGaeaId}; closing to {reach:F0} units.");
        }

        /// <summary>Abandons the queued cast. A new decision on the player's part - another skill,
        /// a movement order - clears the reservation, so a walk that arrives later does not
        /// suddenly fire the first cast.</summary>
        public void CancelReservation()
        {
            if (reservedCast == null) return;
            reservedCast = null;
            Debug.Log("[Combat] reserved cast dropped - the player gave a new order.");
        }

        public void OnPlayerMoveOrder()
        {
            CancelReservation();
            // a move order ends the auto-attack unless the bot is driving
            if (!RanBotSettings.Running && autoAttacking) BreakOff();
        }

        /// <summary>Goes after a reserved cast's subject and calls it in once inside reach: first
        /// a chase, then turn toward the target and release.</summary>
        void TickReservedSkill()
        {
            if (reservedCast == null) return;
            // A reservation ends after 8 seconds, or once the network or player is gone.
            if (Time.time > reservedUntil || net == null || player == null) { reservedCast = null; return; }

            Vector3? pos;
            if (reservedIsPlayer)
            {
                RemotePlayer rp = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(reservedTarget) : null;
                (int hp, int _)? hp2 = RanPvpClient.RemoteHpOf(reservedTarget);
                pos = rp != null && (!hp2.HasValue || hp2.Value.Item1 > 0) ? rp.transform.position : (Vector3?)null;
            }
            else
            {
                pos = net.IsMobAlive(reservedTarget) ? net.MobPosition(reservedTarget) : (Vector3?)null;
            }
            if (pos == null) { reservedCast = null; return; }

            Vector3 toT = pos.Value - player.position;
            toT.y = 0f;
            // In reach but with no clear shot: walk toward the target itself, stopping within
            // min(4, half the reach), so the route goes round the obstacle.
            if (toT.magnitude <= reservedReach && movement != null && !movement.HasClearShot(pos.Value))
            {
                movement.MoveTo(pos.Value, Mathf.Min(4f, reservedReach * 0.5f)); // short routed leg round it
                return;
            }
            if (toT.magnitude > reservedReach)
            {
                // a margin INSIDE the rim, not on it: a margin smaller than the mover's own arrival
                // radius would re-issue the goal every frame once arrived, strobing the character.
                if (movement != null)
                {
                    // The goal sits inside the reach rim by more than the mover's arrival radius.
                    // For example, reach 30 with arrival 2 stops 27 out; reach 4 with arrival 2
                    // stops max(1.4, 1) = 1.4 out.
                    float close = Mathf.Max(reservedReach * 0.35f, reservedReach - (movement.ArrivalRadius + 1f));
                    movement.MoveTo(pos.Value - toT.normalized * close);
                }
                return;
            }
            // in reach and the target has not walked off - turn to face, and release the skill itself
            if (movement != null) movement.HoldPosition();
            if (toT.sqrMagnitude > 0.001f)
                player.rotation = Quaternion.LookRotation(toT.normalized, Vector3.up);
            // Cleared before the call, so a cast that books a new reservation keeps it, and a cast
            // that throws is not retried next frame.
            var cast = reservedCast; reservedCast = null;
            cast();
        }

        void Update()
        {
            if (net == null) net = WorldNet.Instance; // the mob server connects a few frames after we attach
            // a downed character stands where he fell: no holds, no swing, no pursuit
            if (GameSession.IsDown) { if (autoAttacking) BreakOff(); UpdateSelectionRing(); return; }
            HandleTapToSelect();
            HandleAttackKey();
            TickReservedSkill();
            TickAutoAttack();
            UpdateSelectionRing();
        }

        // Tapping an entity targets it. A tap on a mob also arms the auto-attack; tapping an NPC
        // just raises the hook.
        void HandleTapToSelect()
        {
            if (worldCamera == null || net == null) return;

            // A drag is the camera-look, so only a released tap selects.
            if (!RanPointerGesture.TapReleasedThisFrame(out Vector2 tapPos, out bool onUI))
            {
                // the second finger of the grip can select through a tap of its own
                if (RanPointerGesture.OtherFingerTapThisFrame(out Vector2 doublePos) && !RanLandAim.Active)
                    SelectFromOtherFinger(doublePos);
                return;
            }
            // A release over UI never reaches the world pick.
            if (onUI) return;
            if (RanLandAim.Active) return; // the tap PICKS the ground point; SkillCaster resolves it

            Ray ray = worldCamera.ScreenPointToRay(tapPos);
            WorldNet.PickKind pick = net.TryPickNearest(ray, out int gaeaId, out int playerChaNum);
            if (pick == WorldNet.PickKind.Mob)
            {
                // attack intent only - no chase kick. An out-of-range mob gets its chase from
                // TickAutoAttack, not the instant of the tap.
                SelectTarget(gaeaId);
                autoAttacking = true;
            }
            else if (pick == WorldNet.PickKind.Npc)
                net.RaiseNpcTapped(gaeaId);
            else if (playerChaNum != 0)
            {
                // another character: attack when the PvP rules allow it, otherwise open a vendor
                // stall if he has one, otherwise raise the hook.
                RemotePlayer rp = RemotePlayerManager.Instance?.GetPlayer(playerChaNum);
                if (rp != null && RanPvpClient.CanAttack(rp))
                {
                    SelectPlayerTarget(playerChaNum);
                    autoAttacking = true;
                }
                else if (!string.IsNullOrEmpty(RanMarketClient.StallTitleOf(playerChaNum)))
                {
                    RanMarketClient.RequestStall(playerChaNum);
                    RanHudWindows.Instance?.Stall.Show();
                }
                else net.RaisePlayerTapped(playerChaNum);
            }
            // Missing a mob or a character is nothing - the ground is no move order.
        }

        /// <summary>Targets whatever is under a second finger's tap. Steering is untouched.</summary>
        void SelectFromOtherFinger(Vector2 screen)
        {
            Ray ray = worldCamera.ScreenPointToRay(screen);
            WorldNet.PickKind pick = net.TryPickNearest(ray, out int gaeaId, out int chaNum);
            if (pick == WorldNet.PickKind.Mob) { SelectTarget(gaeaId); autoAttacking = true; return; }
            if (chaNum != 0)
            {
                RemotePlayer rp = RemotePlayerManager.Instance?.GetPlayer(chaNum);
                if (rp != null && RanPvpClient.CanAttack(rp)) { SelectPlayerTarget(chaNum); autoAttacking = true; }
            }
        }

        /// <summary>Edge-triggered, right after the tap handling so the same press never both
        /// selects and swings.</summary>
        void HandleAttackKey()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.fKey.wasPressedThisFrame) OnAttackButton();
        }

        /// <summary>HUD attack button / F: engage the best target in reach, otherwise step closer
        /// and let TickAutoAttack finish the swing. The button only ever arms.</summary>
        public void OnAttackButton()
        {
            if (net == null) return;
            // A missing, dead or wrong duel target is replaced before arming. If no replacement is
            // found, a notice is shown and nothing is armed.
            if (targetGaeaId == 0 || !TargetAlive() || DuelTargetWrong)
            {
                if (!AcquireAndSelect())
                {
                    // say the reason out loud rather than doing nothing
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(NoTargetReason());
                    Debug.Log("[Combat] nothing in range to attack");
                    return;
                }
            }
            // Auto-attack is armed even if the swing below is refused, so TickAutoAttack closes
            // the distance and swings later.
            autoAttacking = true;
            playerInterrupted = false;
            SwingOnce();
        }

        /// <summary>How far from the target counts as "in reach" - the same radius TickAutoAttack
        /// closes to, public so a skill can close exactly as far as a plain swing does.</summary>
        public float ReachToTarget()
        {
            return ReachTo(targetGaeaId);
        }

        /// <summary>Runs a melee swing now if one is available - same reach test and
        /// clock guard as the auto-attack block in TickAutoAttack, so a skill and a swing can
        /// never overlap into a chain of attack messages. False when nothing got played.</summary>
        public bool SwingOnce()
        {
            return SwingOnce(out _);
        }

        /// <summary>SwingOnce with the refusal reason, for the probe's melee scenario to SAY why a
        /// swing was dropped instead of looking like the animation was ignored.</summary>
        public bool SwingOnce(out string why)
        {
            why = null;
            // The refusals are checked in order. The first failing check sets why, and nothing is
            // sent.
            if (net == null || player == null) { why = "no net/player"; return false; }
            if (RanBuffClient.IsStunned) { why = "stunned"; return false; }
            if (RanBuffClient.ControlLost) { why = "dominated"; return false; }
            if (movement != null && movement.IsPushed) { why = "being pushed"; return false; }
            if (RanSkillEffects.Instance != null && RanSkillEffects.Instance.IsCasting) { why = "casting"; return false; } // one body, one thing at a time
            if (Time.time < shockUntil) { why = "shock"; return false; } // the hit they took freezes the attack stance
            if (targetGaeaId == 0) { why = "combat has no target"; return false; }
            if (!TargetAlive()) { why = $"combat target {targetGaeaId} not alive"; return false; }

            // A land effect that forbids attacking refuses the swing before anything is sent.
            bool throughPlayer = targetIsPlayer;
            int abrGaea = targetGaeaId;
            // A mob, or a player with no row, is passed with school -1.
            int abrSchool = targetIsPlayer
                ? RemotePlayerManager.Instance?.GetPlayer(targetGaeaId)?.School ?? -1
                : -1;
            if (RanUnityClient.Ep1.Ep1Gaps1.SafeZoneBlocksAttack(throughPlayer, abrGaea, abrSchool))
            {
                why = "safe zone (land effect)"; RanUnityClient.Ep1.Ep1Gaps1.NoteSafeZoneRefusal();
                return false;
            }

            // 50ms before the animation's own end - the server has its own clock and this just
            // avoids visibly stepping on the pose.
            float fraction = Time.time - lastAttackAt;
            // The same 50ms early allowance as the swing-clock test in TickAutoAttack, so a button
            // swing and an auto swing open at the same moment.
            if (fraction < currentSwingDuration - 0.05f)
            {
                why = $"swing clock: {fraction:F2}s of {currentSwingDuration:F2}s";
                return false;
            }

            Vector3? pos = TargetPosition();
            if (pos == null)
            {
                why = $"combat target {targetGaeaId} has no position";
                return false;
            }
            Vector3 off = pos.Value - player.position;
            off.y = 0f;
            float reach = ReachTo(targetGaeaId);
            if (off.magnitude > reach)
            {
                why = $"out of reach: {off.magnitude:F0} > {reach:F0} (combat target {targetGaeaId})";
                return false;
            }
            if (movement != null && !movement.HasClearShot(pos.Value))
            {
                why = $"obstacle between us and combat target {targetGaeaId}";
                return false;
            }
            // The position is held only when the player is not walking, so a swing during his own
            // movement does not cancel it.
            if (movement != null && !movement.IsPlayerMoving) movement.HoldPosition();
            Swing();
            return true;
        }

        /// <summary>Feeds the idle stance: idle time accrues only while standing, not swinging and
        /// not casting, and the resolved stance is applied to the rig.</summary>
        void TickStance()
        {
            Animator a = movement != null ? movement.Animator : null;
            // Moving means a "Speed" parameter above 0.01. A rig without that parameter always
            // counts as standing.
            bool moving = a != null && HasParameter(a, "Speed") && a.GetFloat("Speed") > 0.01f;
            bool swinging = Time.time - lastAttackAt < currentSwingDuration;
            bool casting = skillEffects != null && skillEffects.IsCasting;
            RanIdleStance.TickIdle(!moving && !swinging && !casting, Time.deltaTime, GameSession.MapId);
            if (a == null) return;
            RanIdleStance.Stance stance = RanIdleStance.Resolve(GameSession.MapId, RanIdleStance.PeaceMode,
                GameSession.Sp, GameSession.MaxSp, false, RanPvpClient.DuelActive);
            RanIdleStance.Apply(a, RanIdleStance.RigOf(a), stance);
        }

        /// <summary>The auto-attack driver: keeps the weapon drawn outside peace zones, chases the
        /// target into reach and swings whenever the swing clock allows.</summary>
        void TickAutoAttack()
        {
            if (net == null || player == null) return;
            if (skillEffects == null)
                skillEffects = RanSkillEffects.Instance != null ? RanSkillEffects.Instance : FindAnyObjectByType<RanSkillEffects>();
            TickStance();

            bool drawn = (!RanMapCatalog.IsPeaceZone(GameSession.MapId) || RanPvpClient.DuelActive) && !RanIdleStance.PeaceMode;
            int generation = RanWeaponCarry.DressGeneration;
            // The drawn state is pushed again when it changes, when the player object changes, or
            // when RanWeaponCarry's dress generation moves on, since re-dressing can replace the
            // weapon objects.
            if (!drawnStateValid || drawnState != drawn || drawnFor != player.gameObject || drawnGeneration != generation)
            {
                RanWeaponCarry.SetDrawn(player.gameObject, drawn);
                drawnState = drawn;
                drawnFor = player.gameObject;
                drawnGeneration = generation;
                drawnStateValid = true;
            }
            if (movement != null) movement.SetCombatMode(drawn);

            if (skillEffects != null && skillEffects.IsCasting)
            {
                // A cast that cannot be chained blocks the tick outright. A chainable one is
                // cancelled when auto-attack is armed.
                if (!skillEffects.CanChainSkill) return;
                if (autoAttacking) skillEffects.CancelCast(true);
            }
            if (!autoAttacking) return;

            // A dead player target always ends the engagement, even under the bot. Only a lost mob
            // target lets the bot pick another.
            if (targetIsPlayer && !TargetAlive()) { BreakOff(); return; }
            if (targetGaeaId == 0 || !TargetAlive())
            {
                // only the bot picks the next target on its own
                if (!RanBotSettings.Running) { BreakOff(); return; }
                if (!AcquireAndSelect()) { BreakOff(); return; }
            }

            Vector3? pos = TargetPosition();
            if (pos == null) { BreakOff(); return; }

            if (movement != null && movement.IsPlayerMoving)
            {
                if (!RanBotSettings.Running && movement.IsPlayerSteering) { BreakOff(); return; }
                // While the player walks, the swing pose is cancelled once, not every frame.
                // Steering by hand without the bot ends the auto-attack outright.
                if (!playerInterrupted)
                {
                    playerInterrupted = true;
                    CancelSwingPose();
                }
                return;
            }
            if (playerInterrupted)
            {
                playerInterrupted = false;
                // Back from the player's own movement, the swing clock is cleared so the next
                // swing can open at once.
                lastAttackAt = -999f;
            }

            Vector3 off = pos.Value - player.position;
            off.y = 0f;
            float distance = off.magnitude;
            float reach = ReachTo(targetGaeaId);
            bool clearShot = movement == null || movement.HasClearShot(pos.Value);
            if (distance > reach || !clearShot)
            {
                if (movement != null)
                {
                    // Open line: stop 2 units inside reach, but never closer than half the reach.
                    // For example, reach 28 stops at 26. Blocked line: close to min(4, half the
                    // reach) to get round the obstacle.
                    float stopAt = clearShot ? Mathf.Max(reach - 2f, reach * 0.5f) : Mathf.Min(4f, reach * 0.5f);
                    // The pose is cancelled only when a chase starts, not on every frame of one
                    // already running.
                    if (!movement.IsChasing) CancelSwingPose();
                    movement.MoveTo(pos.Value, stopAt);
                }
                return;
            }

            if (movement != null) movement.HoldPosition();
            if (off.sqrMagnitude > 0.001f)
                player.rotation = Quaternion.LookRotation(off.normalized, Vector3.up);
            // Matches the 0.05s allowance in SwingOnce.
            if (Time.time - lastAttackAt >= currentSwingDuration - 0.05f) Swing();
        }

        /// <summary>Plays one swing: faces the target, starts the next Attack variant's pose and
        /// sound, sends the attack message and schedules the strike on the pose's own key.</summary>
        void Swing()
        {
            if (RanBuffClient.IsStunned || RanBuffClient.ControlLost || (movement != null && movement.IsPushed)) return;
            if ((RanSkillEffects.Instance != null && RanSkillEffects.Instance.IsCasting) || Time.time < shockUntil) return;

            lastAttackAt = Time.time;
            // The serial is captured here and passed to StrikeFromPose. Any later bump of
            // swingSerial silences this swing's pending strike.
            int serial = ++swingSerial;
            RanIdleStance.BreakPeace();

            Vector3? pos = TargetPosition();
            if (pos.HasValue && player != null)
            {
                Vector3 toT = pos.Value - player.position;
                toT.y = 0f;
                if (toT.sqrMagnitude > 0.001f)
                    player.rotation = Quaternion.LookRotation(toT.normalized, Vector3.up);
            }

            int sel = attackVariantNext;
            // The variants are played in rotation. For example, with three variants the order is
            // 0, 1, 2, 0.
            attackVariantNext = (attackVariantNext + 1) % Mathf.Max(1, attackVariantCount);
            float speed = AttackSpeed;
            currentSwingDuration = SwingDuration(sel);
            // With no authored strike time for this variant, the strike lands halfway through the
            // swing.
            float fraction = sel < strikeFractions.Length ? strikeFractions[sel] : 0.5f;
            float strikeDelay = currentSwingDuration * fraction;

            Animator animator = movement != null ? movement.Animator : null;
            if (animator != null && HasParameter(animator, "Attack"))
            {
                if (HasParameter(animator, "AttackSel")) animator.SetInteger("AttackSel", sel);
                // The animator speed carries the attack speed for the whole clip. It goes back to
                // 1 when the swing ends, or at once when the speed is 1.
                if (!Mathf.Approximately(speed, 1f))
                {
                    animator.speed = speed;
                    StartCoroutine(RestoreAnimatorSpeed(animator, lastAttackAt, currentSwingDuration));
                }
                else animator.speed = 1f;
                StartSwingPose(animator, sel);
            }

            RanClipSound.Clip clip = RanClipSound.Available
                ? RanClipSound.ForSwing(GameSession.Sex, (int)weaponSubtype, sel)
                : null;
            lastSwingClipSounded = clip != null;
            if (RanClipSound.Available)
            {
                if (clip != null && player != null)
                    StartCoroutine(RanClipSound.Play(player, clip, speed, 1f));
            }
            else
            {
                // With no clip sound, the table sound plays at 60% of the way to the strike. For
                // example, a 0.5s strike delay plays it at 0.3s. A zero delay plays it at once.
                float soundDelay = strikeDelay * 0.6f;
                int soundId = RanSoundTable.GetAttackSwingSound(GameSession.ClassIndex, (int)weaponSubtype);
                if (soundDelay > 0f) StartCoroutine(PlaySwingSoundDelayed(soundDelay, soundId));
                else RanAudioManager.Instance.PlaySFXAt(soundId, player.position, 1f, 200f, 2000f);
            }

            // Attack body, 12 bytes: target id at offset 0, variant at offset 4, crow kind at
            // offset 8. Each is an int in BitConverter's host byte order.
            byte[] body = new byte[12];
            BitConverter.GetBytes(targetGaeaId).CopyTo(body, 0);
            BitConverter.GetBytes(sel).CopyTo(body, 4);
            BitConverter.GetBytes(targetIsPlayer ? /*CROW_PC*/ 0 : /*CROW_MOB*/ 2).CopyTo(body, 8);
            // Dismounting and flushing the reported position come before the attack is sent, so
            // they reach the server ahead of it.
            RanVehicleClient.DismountForSkill();
            PlayerStateReporter.FlushBeforeAttack();
            Send(NetMsgType.NET_MSG_GCTRL_ATTACK, body);

            StartCoroutine(StrikeFromPose(serial, sel, fraction, strikeDelay, targetGaeaId, targetIsPlayer,
                projectilePrefab != null));
        }

        IEnumerator PlaySwingSoundDelayed(float delay, int soundId)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (player != null)
                RanAudioManager.Instance.PlaySFXAt(soundId, player.position, 1f, 200f, 2000f);
        }

        /// <summary>From locomotion or another swing the "Attack" trigger carries the rig into the
        /// pose; from anywhere else the pose is crossfaded straight in.</summary>
        static void StartSwingPose(Animator animator, int sel)
        {
            int hash = Animator.StringToHash("Attack" + sel);
            AnimatorStateInfo s = animator.GetCurrentAnimatorStateInfo(0);
            // A settled Locomotion or swing state takes the "Attack" trigger. A state with no
            // Attack<sel> takes the trigger too, since there is nothing to crossfade to. Anything
            // else, including a transition in progress, is crossfaded straight into the pose.
            if ((!animator.IsInTransition(0) && (s.IsName("Locomotion") || IsSwingState(s.shortNameHash)))
                || !animator.HasState(0, hash))
            {
                animator.SetTrigger("Attack");
                return;
            }
            // The trigger is reset first, so a leftover one cannot fire a second swing after the
            // crossfade.
            animator.ResetTrigger("Attack");
            animator.CrossFadeInFixedTime(hash, SwingBlendSeconds, 0, 0f);
        }

        /// <summary>True while a swing pose (Attack0..5) is still playing - the authoritative answer
        /// where the manual clock ran out under a hitch. Reads the incoming state mid-crossfade.</summary>
        bool SwingPoseHolds()
        {
            Animator a = movement?.Animator;
            if (a == null || a.runtimeAnimatorController == null || !a.isActiveAndEnabled) return false;
            // Mid-transition only the incoming state is read, so a swing blending out to
            // locomotion already counts as over.
            if (a.IsInTransition(0))
                return IsSwingState(a.GetNextAnimatorStateInfo(0).shortNameHash);
            AnimatorStateInfo s = a.GetCurrentAnimatorStateInfo(0);
            // A pose that has reached its end and is holding its last frame no longer counts as
            // swinging.
            return IsSwingState(s.shortNameHash) && s.normalizedTime < 1f;
        }

        // Polled every frame, so it must not allocate - the six Attack states ("Attack" + sel).
        static readonly int[] SwingStateHashes =
        {
            Animator.StringToHash("Attack0"), Animator.StringToHash("Attack1"),
            Animator.StringToHash("Attack2"), Animator.StringToHash("Attack3"),
            Animator.StringToHash("Attack4"), Animator.StringToHash("Attack5"),
        };

        static bool IsSwingState(int shortNameHash)
        {
            for (int i = 0; i < SwingStateHashes.Length; i++)
                if (SwingStateHashes[i] == shortNameHash) return true;
            return false;
        }

        /// <summary>
        /// Progress of the given pose as normalizedTime, preferring the incoming state during a
        /// crossfade. False when neither the current nor the incoming state is that pose.
        /// </summary>
        static bool PoseTime(Animator a, int hash, out float t)
        {
            // while crossfading INTO the pose the progress is the INCOMING pose's
            if (a.IsInTransition(0))
            {
                AnimatorStateInfo incoming = a.GetNextAnimatorStateInfo(0);
                if (incoming.shortNameHash == hash) { t = incoming.normalizedTime; return true; }
            }
            AnimatorStateInfo s = a.GetCurrentAnimatorStateInfo(0);
            if (s.shortNameHash == hash) { t = s.normalizedTime; return true; }
            t = 0; return false;
        }

        /// <summary>Releases the strike when the PLAYING pose reaches its strike key, so the hit
        /// never lands ahead of the weapon on screen.</summary>
        IEnumerator StrikeFromPose(int serial, int sel, float fraction, float clockDelay, int gaeaId,
            bool onPlayer, bool ranged)
        {
            Animator animator = movement?.Animator;
            int hash = Animator.StringToHash("Attack" + sel);
            if (animator == null || !animator.HasState(0, hash))
            {
                // no authored pose for this variant - the manual clock is the only timing there is
                if (clockDelay > 0f) yield return new WaitForSeconds(clockDelay);
                // swingSerial moves on with every Swing, InterruptSwing and CancelSwingPose, so a
                // strike whose swing was replaced or cancelled during the wait is never released.
                if (serial != swingSerial) yield break;
                Release(gaeaId, onPlayer, ranged);
                yield break;
            }

            // The crossfade has to land on the pose within the blend time plus 0.35s, about 0.49s,
            // or the strike is dropped.
            float startBy = Time.time + SwingBlendSeconds + 0.35f; // a stalled animator must not hang the strike forever
            // The strike-key deadline covers the longer of the clock delay and the whole swing,
            // plus the blend and the same slack. For example, a 0.4s delay in a 1.0s swing gives
            // 1.0 + 0.143 + 0.35, about 1.49s.
            float keyBy = Time.time + Mathf.Max(clockDelay, currentSwingDuration) + SwingBlendSeconds + 0.35f;
            bool started = false;
            while (true)
            {
                yield return null;
                if (serial != swingSerial || animator == null) { NoteDroppedStrike("the swing was cancelled"); yield break; }
                if (!PoseTime(animator, hash, out float t))
                {
                    // not the pose - give it the window the crossfade needs to land on it
                    if (!started && Time.time <= startBy) continue;
                    NoteDroppedStrike(started
                        ? "the pose was left before its strike key"
                        : "the pose never started");
                    yield break;
                }
                // The pose only counts as started once it is seen below its strike fraction. A
                // first sample already at or past the key is treated as the tail of an earlier
                // swing of the same variant, so it waits for the fresh pose until startBy instead
                // of releasing at once.
                if (!started) { if (t < fraction) started = true; else if (Time.time > startBy) { NoteDroppedStrike("the pose never started"); yield break; } continue; }
                if (t >= fraction) break;
                if (Time.time > keyBy) { NoteDroppedStrike("the pose stalled before its strike key"); yield break; }
            }
            Release(gaeaId, onPlayer, ranged);
        }

        void Release(int gaeaId, bool onPlayer, bool ranged)
        {
            DiagStrikesReleased++;
            if (ranged) { ReleaseShot(gaeaId); return; }
            ScheduleLocalHit(0f, gaeaId, onPlayer, false, 0f);
        }

        // Why strikes were dropped, counted per reason; the log line is throttled.
        public static readonly Dictionary<string, int> DiagDropReasons = new Dictionary<string, int>();
        float lastDroppedStrikeLog = -999f;
        void NoteDroppedStrike(string why)
        {
            DiagStrikesDropped++;
            DiagDropReasons.TryGetValue(why, out int n);
            DiagDropReasons[why] = n + 1;
            // Every drop is counted, but the log line appears at most once every 5 seconds.
            if (Time.time - lastDroppedStrikeLog < 5f) return;
            lastDroppedStrikeLog = Time.time;
            Debug.Log("[Combat] strike dropped - " + why + " (no pose, no arrow).");
        }

        /// <summary>A character struck mid-swing must NOT release the strike it was drawing.
        /// Returns whether a swing was actually in flight.</summary>
        public bool InterruptSwing(bool shock)
        {
            bool wasSwinging = IsSwinging;
            // Clearing the clock and bumping the serial drops the strike this swing was drawing.
            lastAttackAt = -999f;
            swingSerial++;
            // The shock window starts now and lasts the measured hit time. SwingOnce and Swing
            // refuse until it passes.
            if (shock) shockUntil = Time.time + shockSeconds;
            // A plain interrupt of a live swing returns the rig to locomotion. A plain interrupt
            // with no swing in flight changes only the clock and the serial.
            if (wasSwinging && !shock)
            {
                CancelSwingPose();
                return wasSwinging;
            }
            // on a shock the animator is reset whether or not a swing was in flight
            if (shock)
            {
                Animator a = movement?.Animator;
                if (a != null && a.runtimeAnimatorController != null)
                {
                    a.speed = 1f;
                    if (HasParameter(a, "Attack")) a.ResetTrigger("Attack");
                }
            }
            return wasSwinging;
        }

        /// <summary>How long a struck character holds still - most of the model's Hit clip length.
        /// Falls back to 0.5s.</summary>
        static float MeasureShockSeconds(Animator animator)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return 0.5f;
            foreach (AnimationClip c in animator.runtimeAnimatorController.animationClips)
            {
                if (c == null || !c.name.EndsWith("Hit", StringComparison.Ordinal) || c.length <= 0.05f) continue;
                // The first clip ending in "Hit" and longer than 0.05s is used. For example, a
                // 0.6s clip gives 0.51s of shock.
                return c.length * 0.85f;
            }
            return 0.5f;
        }

        void ReleaseShot(int gaeaId)
        {
            if (net == null || player == null) return;
            if (projectilePrefab == null)
            {
                // The shot was already spent and the animation already played, so say why nothing flew.
                if (!string.IsNullOrEmpty(projectileEffect) &&
                    reportedMissingProjectiles.Add("fire:" + projectileEffect))
                    Debug.LogError($"[Combat] shot with {weaponSubtype} cancelled: no prefab for projectile " +
                                   $"effect '{projectileEffect}'. Run RAN Mobile > Build Skill Effects.");
                return;
            }

            Vector3? muzzle;
            // The aim point is the target's own position. The shot starts at ShotOrigin.
            if (targetIsPlayer && gaeaId == targetGaeaId)
            {
                if (!TargetAlive()) return;
                muzzle = TargetPosition();
            }
            else
            {
                if (!net.IsMobAlive(gaeaId)) return;
                muzzle = net.MobPosition(gaeaId);
            }
            if (muzzle == null) return;

            // fallback fire-sound, only when the swing played no clip sound of its own
            if (!lastSwingClipSounded)
            {
                if (weaponSubtype == RanAniSubType.Bow || weaponSubtype == RanAniSubType.Bow)
                    RanAudioManager.Instance.PlaySFX(275, 1f);              // SKILL_SOUND_FIRE_LONGBOW
                else if (weaponSubtype == RanAniSubType.Pistol || weaponSubtype == RanAniSubType.Rifle)
                    RanAudioManager.Instance.PlaySFX(754, 1f);
            }

            // the projectile's own effect parameters, keyed by the prefab's name
            string giverName = projectilePrefab.name;
            RanProjectile.Fire(projectilePrefab, ShotOrigin(), null, muzzle.Value,
                lifeTime: RanEffectParams.Float(giverName, "flightTime", 0.2f),
                targetHeightOffset: 15f,
                colorStart: RanEffectParams.Colour(giverName, "colorStart", Color.white),
                colorEnd: RanEffectParams.Colour(giverName, "colorEnd", new Color(1f, 1f, 1f, 0f)));
            // the strike effect plays on arrival, after the projectile's flight time
            ScheduleLocalHit(0f, gaeaId, targetIsPlayer && gaeaId == targetGaeaId, true,
                RanEffectParams.Float(giverName, "flightTime", 0.2f));
        }

        /// <summary>What the local strike actually shows: the held weapon's blow element and its
        /// target/body hit effects. A ranged shot's strike effect is delayed by the projectile's
        /// flight instead of playing the instant the shot is released.</summary>
        void ScheduleLocalHit(float strikeDelay, int gaeaId, bool onPlayer, bool ranged, float flight)
        {
            RanSkillEffects fx = RanSkillEffects.Instance;
            if (fx == null || gaeaId == 0 || player == null) return;
            RanItemTable.Item weapon = RanItemTable.Get(GameSession.WeaponMid, GameSession.WeaponSid);
            // no weapon or no blow on the data strikes neutral
            int element = RanCharEffects.ElementOfBlow(weapon != null && weapon.StateBlow != null ? weapon.StateBlow.Type : 0);
            // Crow kind 0 is a player and 2 is a mob, as in the attack message.
            fx.PlayPlainHit(player, gaeaId, onPlayer ? 0 : 2, null, element,
                weapon != null ? weapon.TargetEffect : null, weapon != null ? weapon.TargBodyEffect : null,
                ranged, strikeDelay + Mathf.Max(0f, flight));
        }

        /// <summary>The point we fire from - the centre of a renderer under a "Weapon" child of the
        /// model, falling back to chest height.</summary>
        Vector3 ShotOrigin()
        {
            // The first child is taken as the model. The search below includes inactive renderers.
            Transform model = player.childCount > 0 ? player.GetChild(0) : null;
            if (model != null)
            {
                foreach (Renderer kid in model.GetComponentsInChildren<Renderer>(true))
                    if (kid.transform.parent != null && kid.transform.parent.name.StartsWith("Weapon", StringComparison.OrdinalIgnoreCase))
                        return kid.bounds.center;
            }
            // fall back to chest height
            return player.position + Vector3.up * (playerHeight * 0.6f);
        }

        /// <summary>Every swing clip is named Attack&lt;n&gt;; the lengths are returned ordered by
        /// clip number, not by the controller's own ordering.</summary>
        internal static float[] MeasureAttackClips(Animator animator)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return Array.Empty<float>();
            var byIndex = new SortedDictionary<int, float>();
            // Anchored at the end, so only names ending in digits count. The sorted keys are then
            // packed without gaps: with clips Attack0 and Attack2, index 1 of the result holds
            // Attack2's length, and the variant number sent to the server is that packed index.
            var re = new Regex("Attack(\\d+)$");
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip == null) continue;
                Match m = re.Match(clip.name);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int i)) byIndex[i] = clip.length;
            }
            if (byIndex.Count == 0) return Array.Empty<float>();
            var result = new float[byIndex.Count];
            int n = 0;
            foreach (float v in byIndex.Values) result[n++] = v;
            return result;
        }

        /// <summary>See <see cref="AttackSpeed"/>: the drawn clip length over the attack rate, so
        /// the local swing is as long as the server's is ready to be.</summary>
        float SwingDuration(int variant)
        {
            // A variant with no measured clip, or a clip of 0.01s or less, plays as a fixed
            // one-second swing.
            float baseLen = variant >= 0 && variant < attackClipLengths.Length ? attackClipLengths[variant] : 0f;
            if (baseLen <= 0.01f) return 1f; // no drawn clip for this variant - one second
            // Clip length over attack speed. For example, a 1.2s clip at speed 1.5 gives 0.8s. A
            // zero or negative speed is clamped to 0.01, which stretches the swing a hundredfold.
            return baseLen / Mathf.Max(0.01f, AttackSpeed);
        }

        /// <summary>Nearest remote player ON SCREEN (a 0..1 viewport box) that this client is
        /// allowed to swing at (RanPvpClient.CanAttack), never a downed one.</summary>
        int AcquireNearestPlayer(float range)
        {
            RemotePlayerManager rpm = RemotePlayerManager.Instance;
            if (rpm == null || player == null || worldCamera == null) return 0;
            int best = 0; float bestDist = range * range;
            foreach (KeyValuePair<int, RemotePlayer> kv in rpm.All)
            {
                RemotePlayer rp = kv.Value;
                if (rp == null || !rp.gameObject.activeInHierarchy) continue;
                if (!RanPvpClient.CanAttack(rp)) continue;
                if (rp.IsDown) continue; // never pick a corpse as the target
                (int dHp, int _)? dHp2 = RanPvpClient.RemoteHpOf(rp.ChaNum);
                if (dHp2.HasValue && dHp2.Value.Item1 <= 0) continue;
                Vector3 p = rp.transform.position;
                Vector3 view = worldCamera.WorldToViewportPoint(p);
                // Only players inside the camera viewport count. z <= 0 means the point is behind
                // the camera.
                if (view.z <= 0f || view.x < 0f || view.x > 1f || view.y < 0f || view.y > 1f) continue;
                Vector3 off = p - player.position;
                off.y = 0f;
                float d = off.sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = rp.ChaNum; }
            }
            return best;
        }

        /// <summary>Picks the nearest target and selects it: the duel partner during a duel's
        /// fight, else an attackable player, else a mob.</summary>
        bool AcquireAndSelect(float reach = 0f)
        {
            if (net == null || player == null) return false;
            float range = Mathf.Max(AcquireRange, reach);
            // During a duel only the partner can be picked, and only once the fight has begun.
            // Before that, nothing is picked at all.
            if (RanPvpClient.DuelPartner != 0)
            {
                if (RanPvpClient.DuelFighting) { SelectPlayerTarget(RanPvpClient.DuelPartner); return true; }
                return false; // the countdown: no attacking yet
            }
            int playerChaNum = AcquireNearestPlayer(range);
            if (playerChaNum != 0) { SelectPlayerTarget(playerChaNum); return true; }
            int gaeaId = net.NearestAliveMob(player.position, range);
            if (gaeaId == 0) return false;
            SelectTarget(gaeaId);
            return true;
        }

        // Puts the animator back to normal speed once a sped-up swing is over, unless a newer
        // swing or a cast has taken it since.
        IEnumerator RestoreAnimatorSpeed(Animator animator, float swingStartedAt, float duration)
        {
            // The swing start time identifies the swing. A newer swing changes lastAttackAt, and
            // InterruptSwing or EndSwingForPlayerOrder sets it to -999, so any of these leaves the
            // speed alone.
            yield return new WaitForSeconds(Mathf.Max(0.01f, duration));
            if (animator != null && Mathf.Approximately(lastAttackAt, swingStartedAt))
            {
                if (skillEffects == null || !skillEffects.IsCasting)
                    animator.speed = 1f;
            }
        }

        // ----- per-clip one-shot swing pose -----

        float lastAttackAt = -999f;
        float shockUntil = -999f;
        float shockSeconds = 0.5f;

        // Red, to tell the duel's edge apart from the violet target ring.
        static readonly Color DuelRingColor = new Color(0.95f, 0.32f, 0.22f);
        static readonly Color RingColor = new Color(0.72f, 0.28f, 0.98f);
        static readonly Color HeadMarkerColor = new Color(1f, 0.22f, 0.18f);
        static readonly List<Renderer> plateRenderers = new List<Renderer>();

        void UpdateTargetBar()
        {
            RanHudMobile hud = RanHudMobile.Instance;
            if (hud == null) return;
            // The probe's preview is holding the panel - leave it alone until it lets go.
            if (Time.unscaledTime < RanHudMobile.ProbeTargetHoldUntil) return;

            if (targetGaeaId == 0) { hud.ClearTarget(); return; }

            if (targetIsPlayer)
            {
                RemotePlayer rp = RemotePlayerManager.Instance?.GetPlayer(targetGaeaId);
                if (rp == null) { hud.ClearTarget(); return; }
                // The same HP the nameplate reads, so the bar and the nameplate say one number.
                (int hp, int maxHp)? hp2 = RanPvpClient.RemoteHpOf(targetGaeaId);
                // With no snapshot and no max HP on the row, the bar shows 1 of 1.
                int hp = hp2.HasValue ? hp2.Value.hp : (rp.MaxHp > 0 ? rp.Hp : 1);
                int maxHp = hp2.HasValue ? hp2.Value.maxHp : (rp.MaxHp > 0 ? rp.MaxHp : 1);
                hud.SetTarget(rp.DisplayName ?? "?", hp, maxHp, false);
                return;
            }

            // A mob with no status, or with HP at zero or less, clears the bar.
            if (!net.TryGetMobStatus(targetGaeaId, out string name, out int hp2nd, out int maxHp2)
                || hp2nd <= 0)
            {
                hud.ClearTarget();
                return;
            }
            hud.SetTarget(name, hp2nd, maxHp2, true);
        }

        /// <summary>Locks the held target to this mob and tells the server, so damage and kill
        /// packets that carry only an id resolve to the right party.</summary>
        public void SelectTarget(int gaeaId)
        {
            // Reselecting the held mob sends nothing. Mob ids and character numbers share
            // targetGaeaId, and targetIsPlayer tells them apart.
            if (gaeaId == targetGaeaId && !targetIsPlayer) return;
            if (TauntBlocks(gaeaId, false)) return;

            targetGaeaId = gaeaId;
            targetIsPlayer = false;
            SendSelectTarget(gaeaId, /*CROW_MOB*/ 2);
        }

        /// <summary>As <see cref="SelectTarget"/>, but for another player's character.</summary>
        public void SelectPlayerTarget(int chaNum)
        {
            if (chaNum == targetGaeaId && targetIsPlayer) return;
            if (TauntBlocks(chaNum, true)) return;

            targetGaeaId = chaNum;
            targetIsPlayer = true;
            SendSelectTarget(chaNum, /*CROW_PC*/ 0);
        }

        /// <summary>The taunt lock: while taunted, the taunter is the only legal target, so the lock
        /// overrules any tap or ordering. Returns true when the pick must be redirected.</summary>
        bool TauntBlocks(int id, bool isPlayer)
        {
            // No taunter means no lock. Picking the taunter himself goes through.
            int taunter = RanBuffClient.TaunterChaNum;
            if (taunter == 0) return false;
            if (isPlayer && id == taunter) return false;
            // A taunter with no row on this client cannot be held, so the pick goes through.
            if (RemotePlayerManager.Instance == null || RemotePlayerManager.Instance.GetPlayer(taunter) == null)
                return false;
            RanInputBlockNotice.Say(Tr.T("ถูกยั่วยุอยู่ - เลือกเป้าหมายอื่นไม่ได้จนกว่าผลจะหมด"),
                $"taunter={taunter} wanted={id}");
            // The taunter is sent only if he is not already held, so repeated blocked picks do not
            // resend the select.
            if (!targetIsPlayer || targetGaeaId != taunter)
            {
                targetGaeaId = taunter;
                targetIsPlayer = true;
                SendSelectTarget(taunter, /*CROW_PC*/ 0);
            }
            // True even when the taunter was already held, so the caller leaves the target
            // unchanged.
            return true;
        }

        static void SendSelectTarget(int id, int crow)
        {
            // Select body, 8 bytes: id at offset 0, crow kind at offset 4. The crow values are the
            // same as in the attack message.
            byte[] body = new byte[8];
            BitConverter.GetBytes(id).CopyTo(body, 0);
            BitConverter.GetBytes(crow).CopyTo(body, 4);
            Send(NetMsgType.NET_MSG_GCTRL_SELECT_TARGET, body);
        }

        // The held target died: drop the marker instead of chasing a corpse.
        void OnMobDied(int gaeaId)
        {
            // Player targets are cleared by OnPvpDamaged instead. autoAttacking stays set here, so
            // TickAutoAttack either ends the engagement or, under the bot, picks the next mob.
            if (targetIsPlayer || gaeaId != targetGaeaId) return;
            targetGaeaId = 0;
            HideTargetMarkers();
        }

        static void Send(NetMsgType type, byte[] body)
        {
            // With no network manager the message is dropped silently.
            if (NetworkManager.Instance == null) return;
            byte[] packet = PacketHandler.CreatePacket((uint)type, body);
            NetworkManager.Instance.SendData(packet);
        }

        static bool HasParameter(Animator animator, string name)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            // A linear scan of the animator's parameters on each call.
            foreach (AnimatorControllerParameter p in animator.parameters)
                if (p.name == name) return true;
            return false;
        }

        /// <summary>The player gave his own order: the swing ends here and the server is told,
        /// leaving the animator back in locomotion.</summary>
        public void EndSwingForPlayerOrder()
        {
            if (!IsSwinging) return;
            RanUnityClient.Ep1.Ep1Gaps1.SendAttackCancel();
            lastAttackAt = -999f;
            CancelSwingPose();
        }

        void CancelSwingPose()
        {
            // The serial is bumped even when there is no animator, so a pending strike is always
            // dropped.
            swingSerial++;
            Animator a = movement?.Animator;
            if (a == null || a.runtimeAnimatorController == null) return;
            a.speed = 1f;
            if (HasParameter(a, "Attack")) a.ResetTrigger("Attack");
            a.CrossFade("Locomotion", 0.1f, 0);
        }

        /// <summary>Player steered the character elsewhere - stop attacking and stop chasing.</summary>
        public void BreakOff()
        {
            // Only the arming, the interruption flag and the chase are cleared. The held target
            // stays.
            autoAttacking = false;
            // Clear the interruption flag too, so the next engagement starts clean.
            playerInterrupted = false;
            if (movement != null) movement.StopChase();
        }

        // ----- target markers -----

        void BuildSelectionRing(Transform worldRoot)
        {
            selectionRing = new GameObject("TargetRing");
            selectionRing.transform.SetParent(worldRoot, false);
            selectionRing.AddComponent<MeshFilter>().sharedMesh = BuildRingMesh(64, 0.5f, 0.44f);
            var mr = selectionRing.AddComponent<MeshRenderer>();
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color")
                                                                                 ?? Shader.Find("Sprites/Default"))
            { color = RingColor };
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", RingColor);
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            selectionRing.SetActive(false);
        }

        // A flat ring in the XZ plane, two vertices per segment.
        static Mesh BuildRingMesh(int segments, float outerRadius, float innerRadius)
        {
            var verts = new Vector3[segments * 2];
            var tris = new int[segments * 6];
            for (int i = 0; i < segments; i++)
            {
                // Each segment adds two triangles between its outer and inner pair. The last one
                // joins back to the first through next. For example, 64 segments make 128 vertices
                // and 384 indices.
                float angle = (float)i / segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                verts[i * 2] = new Vector3(cos * outerRadius, 0f, sin * outerRadius);
                verts[i * 2 + 1] = new Vector3(cos * innerRadius, 0f, sin * innerRadius);
                int next = (i + 1) % segments;
                int t = i * 6;
                tris[t] = i * 2;
                tris[t + 1] = next * 2;
                tris[t + 2] = i * 2 + 1;
                tris[t + 3] = next * 2;
                tris[t + 4] = next * 2 + 1;
                tris[t + 5] = i * 2 + 1;
            }
            var mesh = new Mesh { name = "TargetRingMesh", vertices = verts, triangles = tris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // A downward-pointing triangle that bobs above the target's head.
        void BuildHeadMarker(Transform worldRoot)
        {
            headMarker = new GameObject("TargetHeadMarker");
            headMarker.transform.SetParent(worldRoot, false);
            var mesh = new Mesh { name = "TargetHeadMarkerMesh" };
            // The apex sits at the origin and the top edge at y = 1, so the scale equals the
            // marker's height.
            mesh.vertices = new[] { new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f), new Vector3(0f, 0f, 0f) };
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            headMarker.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = headMarker.AddComponent<MeshRenderer>();
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color")
                                                                                 ?? Shader.Find("Sprites/Default"))
            { color = HeadMarkerColor };
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", HeadMarkerColor);
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            headMarker.SetActive(false);
        }

        void UpdateHeadMarker(Vector3? targetPos)
        {
            if (headMarker == null) return;
            if (!targetPos.HasValue || targetGaeaId == 0)
            {
                // activeSelf is checked first, so SetActive is only called when the state actually
                // changes.
                if (headMarker.activeSelf) headMarker.SetActive(false);
                return;
            }

            float height;
            if (targetIsPlayer)
            {
                RemotePlayer rp = RemotePlayerManager.Instance?.GetPlayer(targetGaeaId);
                height = rp != null && rp.BodyHeight > 0.01f ? rp.BodyHeight : playerHeight;
            }
            else height = net.MobBodyHeight(targetGaeaId);

            // For example, a height of 40 gives a size of 8.8, and a height of 5 is raised to the
            // minimum of 3. The bob swings between 0 and 0.3 times the size.
            float size = Mathf.Clamp(height * 0.22f, 3f, 40f);
            float bob = (Mathf.Sin(Time.time * 4f) + 1f) * 0.5f * size * 0.3f;
            float y = targetPos.Value.y + height * 1.35f;
            // sit just above the nameplate when one is showing
            float? plateTop = PlateTopY(targetIsPlayer
                ? RemotePlayerManager.Instance?.GetPlayer(targetGaeaId)?.Nameplate?.transform
                : net.MobPlate(targetGaeaId));
            // When a nameplate is showing, the marker is placed just above its top instead of at
            // 1.35 body heights.
            if (plateTop.HasValue) y = plateTop.Value + size * 0.15f;

            headMarker.transform.position = new Vector3(targetPos.Value.x, y + bob, targetPos.Value.z);
            headMarker.transform.localScale = new Vector3(size, size, size);
            UnityEngine.Camera cam = worldCamera != null ? worldCamera : UnityEngine.Camera.main;
            if (cam != null)
            {
                // Only the camera's yaw is followed, so the marker faces the view but stays
                // upright.
                Vector3 forward = cam.transform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude > 0.0001f)
                    headMarker.transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            }
            if (!headMarker.activeSelf) headMarker.SetActive(true);
        }

        // The top of a nameplate's visible renderers, or null when none is showing.
        static float? PlateTopY(Transform plate)
        {
            if (plate == null || !plate.gameObject.activeInHierarchy) return null;
            // A shared static buffer, emptied after each use so the next call starts from nothing.
            plate.GetComponentsInChildren<Renderer>(false, plateRenderers);
            float top = float.NegativeInfinity;
            foreach (Renderer r in plateRenderers)
                if (r != null && r.enabled) top = Mathf.Max(top, r.bounds.max.y);
            plateRenderers.Clear();
            return float.IsNegativeInfinity(top) ? (float?)null : top;
        }

        // The authored target effect, loaded once; a failed load is retried every few seconds.
        GameObject TargetEffect()
        {
            if (targetEffect != null) return targetEffect;
            if (Time.unscaledTime < targetEffectRetryAt) return null;
            // The retry time is set before loading, so a failed load waits 3 seconds before the
            // next try.
            targetEffectRetryAt = Time.unscaledTime + 3f;
            GameObject prefab = RanMapBundles.Load<GameObject>("Effects/add_target");
            if (prefab == null) return null;
            targetEffect = Instantiate(prefab, ringRoot != null ? ringRoot : transform.parent, false);
            targetEffect.name = "TargetEffect(add_target)";
            targetEffect.SetActive(false);
            return targetEffect;
        }

        void HideTargetMarkers()
        {
            if (selectionRing != null && selectionRing.activeSelf) selectionRing.SetActive(false);
            if (targetEffect != null && targetEffect.activeSelf) targetEffect.SetActive(false);
        }

        void UpdateSelectionRing()
        {
            if (net == null) return;
            UpdateTargetBar();
            if (selectionRing == null) return;

            if (targetGaeaId == 0 || !TargetAlive())
            {
                HideTargetMarkers();
                UpdateHeadMarker(null);
                return;
            }
            Vector3? pos = TargetPosition();
            UpdateHeadMarker(pos);
            if (pos == null)
            {
                HideTargetMarkers();
                return;
            }

            float height = targetIsPlayer ? playerHeight : net.MobBodyHeight(targetGaeaId);
            GameObject fx = TargetEffect();
            if (fx != null)
            {
                // the authored effect replaces the plain ring
                if (selectionRing.activeSelf) selectionRing.SetActive(false);
                fx.transform.position = pos.Value;
                // For example, a body height of 40 gives the effect a scale of 4.
                float scale = height * 0.1f;
                fx.transform.localScale = new Vector3(scale, scale, scale);
                if (!fx.activeSelf) fx.SetActive(true);
                return;
            }

            selectionRing.transform.position = pos.Value + new Vector3(0f, height * 0.05f, 0f);
            // The mesh's outer radius is 0.5, so the ring spans 0.9 body heights. For example, a
            // height of 40 gives a scale of 36, which is 36 across.
            selectionRing.transform.localScale = new Vector3(height * 0.9f, 1f, height * 0.9f);
            if (!selectionRing.activeSelf) selectionRing.SetActive(true);
        }
    }
}
