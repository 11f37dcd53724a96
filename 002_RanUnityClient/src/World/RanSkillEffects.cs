/*
 * Plays skill visuals for the local character, for other players and for monsters. Each cast runs
 * as a coroutine that turns the caster, starts the pose and its sound, and builds a target list.
 * It then plays the first-beat effects and waits for each strike time before drawing self, target
 * and zone effects. All drawing goes through Spawn, which filters by the effects option and by
 * ownership, resolves body-effect map entries, takes a cached prefab and a pooled instance, and
 * records it in `live` with a release time. Update returns expired instances to per-prefab stacks.
 * Only one local cast runs at a time: BeginCast starts it, and EndCast or CancelCast clear its
 * shared fields. An eight-second watchdog in Update releases a cast that never finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Casting a Ran skill: pick the skill's effects, play the pose, and draw the effects
    /// at the pose's own strike times. Also mirrors the casts of other players and monsters.
    /// </summary>
    public sealed class RanSkillEffects : MonoBehaviour
    {
        /// <summary>
        /// The reference axis for the one-argument ThetaYFromDirection, so yaw angles are measured
        /// from +X.
        /// </summary>
        static readonly Vector3 XAxis = new Vector3(1, 0, 0);
        static readonly Vector3 RanForward = new Vector3(0, 0, -1);

        Transform player;
        WorldNet net;

        const float StrikeHeight = 15f;                // how far above a target's feet its effects land
        /// <summary>
        /// The release delay Lifetime returns when none of an instance's effect components, trails
        /// or particle systems report more than 0.01 seconds.
        /// </summary>
        public const float FallbackLifetime = 2f;

        /// <summary>
        /// Resource names already logged as missing, so each missing prefab or map entry is
        /// reported once per component.
        /// </summary>
        readonly HashSet<string> reportedMissing = new HashSet<string>();
        /// <summary>
        /// Keys such as "select:main/sub", "pose:type_sub" and "firstfx:main/sub" that limit each
        /// kind of warning to once per skill or pose.
        /// </summary>
        readonly HashSet<string> reportedOnce = new HashSet<string>();
        /// <summary>
        /// Target kind values. CrowPc ids are looked up in the character roster. CrowMob ids, and
        /// any other kind value, go to the net's monster roots (see TargetTransform).
        /// </summary>
        public const int CrowPc = 0;
        public const int CrowMob = 2;
        /// <summary>
        /// Replaced by Attach when a height above 1 is given. It sets the fallback weapon point
        /// (60% up), the height of effects attached to our character (55% up) and the projectile
        /// arc.
        /// </summary>
        float playerHeight = 20f;

        // ---- The local cast. One at a time.

        Coroutine casting;
        /// <summary>
        /// The skill of the running local cast, null between casts. PlayHitEffectOnTarget and
        /// CastingMovableBuff read it.
        /// </summary>
        RanSkillTable.Skill activeSkill;
        // Whether the strike frame has already drawn the skill's effects (the normal path): the
        // end of the cast must not draw them a second time.
        bool struckFromPose;

        /// <summary>
        /// Created fresh by BeginCast for each local cast and dropped by EndCast. Cast fills its
        /// target list after the first frame.
        /// </summary>
        CastContext localCast;
        /// <summary>
        /// The secondary targets from RanSkillTargeting.SelectSub, sent to the server with the cast
        /// request.
        /// </summary>
        RanSkillTargeting.Result subTargets;
        /// <summary>
        /// Time.time after which Update treats the running local cast as hung and cancels it.
        /// </summary>
        float castDeadline;
        const float CastWatchdogSeconds = 8f;
        Coroutine localPoseSound;
        /// <summary>
        /// The animator whose speed ApplyCastSpeed changed, with the value it wrote.
        /// RestoreCastSpeed resets the speed only if it still holds that value, so a speed set by
        /// other code meanwhile is kept.
        /// </summary>
        Animator castSpeedAnimator;
        float castSpeedWritten = 1f;
        /// <summary>
        /// The most targets a cast context holds. SetTargets stops at this count and
        /// BuildTargetList clamps its non-fan cap to it.
        /// </summary>
        const int EmTargetNet = 24;
        /// <summary>
        /// Holds Time.frameCount while the local cast is spawning effects and -1 otherwise. Because
        /// LocalFxOpen compares it with the current frame, a flag left set stops counting on the
        /// next frame.
        /// </summary>
        int localFxFrame = -1;

        /// <summary>
        /// Pose-sound runs of remote characters and of monsters, keyed by character number or
        /// monster id, so a new cast or a departure stops the right sound.
        /// </summary>
        readonly Dictionary<int, PoseSoundRun> remotePoseSounds = new Dictionary<int, PoseSoundRun>();
        readonly Dictionary<int, PoseSoundRun> crowPoseSounds = new Dictionary<int, PoseSoundRun>();
        /// <summary>
        /// Running monster and remote-player cast coroutines by id. A new cast for the same id
        /// stops the previous one first.
        /// </summary>
        readonly Dictionary<int, CrowRun> crowCasts = new Dictionary<int, CrowRun>();
        readonly Dictionary<int, RemoteRun> remoteCasts = new Dictionary<int, RemoteRun>();
        /// <summary>
        /// Every spawned instance still showing, with the prefab it came from and when Update
        /// should pool it.
        /// </summary>
        readonly List<LiveEffect> live = new List<LiveEffect>();
        /// <summary>
        /// Inactive instances waiting for reuse, one stack per prefab asset.
        /// </summary>
        readonly Dictionary<GameObject, Stack<GameObject>> pool = new Dictionary<GameObject, Stack<GameObject>>();

        static bool reportedShader;
        /// <summary>
        /// Lazily parsed from text assets on first use and shared by all instances. A missing asset
        /// leaves an empty map that is not reloaded.
        /// </summary>
        static Dictionary<string, Flight> flightMap;
        static Dictionary<string, BodyEffect> effSkinMap;
        /// <summary>
        /// The most prefab references the LRU cache keeps. TrimPrefabCache drops the least recently
        /// used names beyond this.
        /// </summary>
        const int MaxCachedPrefabs = 256;

        /// <summary>
        /// Element variants already logged as falling back to the slot-0 effect, so each is
        /// reported once per process.
        /// </summary>
        static readonly HashSet<string> reportedElementFallback = new HashSet<string>();
        static readonly HashSet<string> reportedOpen = new HashSet<string>();
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
        /// <summary>
        /// These read the same shader properties as BaseColorId and ColorId. TintSkin writes both
        /// so either shader's colour picks up the tint.
        /// </summary>
        static readonly int SkinColorId = Shader.PropertyToID("_BaseColor");
        static readonly int SkinColorLegacyId = Shader.PropertyToID("_Color");
        /// <summary>
        /// The prefab cache. prefabOrder keeps names from most to least recently used, and
        /// prefabNodes maps each name to its list node so a touch can move it without a search.
        /// </summary>
        static readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>();
        static readonly LinkedList<string> prefabOrder = new LinkedList<string>();
        static readonly Dictionary<string, LinkedListNode<string>> prefabNodes = new Dictionary<string, LinkedListNode<string>>();

        // What a cast's effects answer to: the wire's one target and its position, the targets
        // the cast reaches, and the ones already drawn.
        class CastContext
        {
            /// <summary>
            /// The id the cast was aimed at, 0 for none. CrowOf falls back to TargetCrow for this
            /// id alone.
            /// </summary>
            public int PrimaryId;
            /// <summary>
            /// The target position sent with a remote or monster cast. TargetPosition uses it only
            /// when no scene transform is found.
            /// </summary>
            public Vector3? WirePos;
            public int TargetCrow = CrowMob;

            /// <summary>
            /// Target ids in draw order, without duplicates. Flown records those already drawn, and
            /// CrowById gives each listed id its kind.
            /// </summary>
            public readonly List<int> Targets = new List<int>();
            public readonly HashSet<int> Flown = new HashSet<int>();
            public readonly Dictionary<int, int> CrowById = new Dictionary<int, int>();
        }

        /// <summary>
        /// A run object is compared by reference in PoseSound's finally, so a finished run removes
        /// its dictionary entry only if no newer run has replaced it.
        /// </summary>
        sealed class PoseSoundRun
        {
            public Coroutine Co;
        }

        sealed class CrowRun
        {
            public Coroutine Co;
            public Transform Body;
        }

        sealed class RemoteRun
        {
            public Coroutine Co;
            public RemotePlayer Remote;
            /// <summary>
            /// -1 means RemoteCast reads the element from the remote character's own weapon.
            /// </summary>
            public int WeaponElement = -1;
        }

        /// <summary>
        /// A parsed effskin-map row. Kind 15 uses Tint and FullTime, kinds 18 and 1 use Copies,
        /// Interval and the tint's alpha, and other kinds use Egp as the prefab name.
        /// </summary>
        struct BodyEffect
        {
            public int Piece;
            public int Kind;
            public string Egp;
            public Color Tint;
            public float FullTime;
            public int Copies;
            public float Interval;
        }

        /// <summary>
        /// A parsed movetarget-map row. FireFlight reads only Carried; Flags and Radius are stored.
        /// </summary>
        struct Flight
        {
            public string Carried;
            public uint Flags;
            public float Radius;
        }

        struct LiveEffect
        {
            public GameObject Instance;
            public GameObject Prefab;
            /// <summary>
            /// Setting this to 0 makes the next RecycleExpiredEffects pool the instance even if it
            /// has time left.
            /// </summary>
            public float ReleaseAt;
        }

        /// <summary>
        /// Example: a server-listed target 55 with kind 0 yields 0. An unlisted id equal to
        /// PrimaryId yields TargetCrow. Any other unlisted id, or a null context, yields CrowMob.
        /// </summary>
        static int CrowOf(CastContext ctx, int id)
        {
            // the crow the server listed each target by; the primary target otherwise keeps the click's own
            int crow;
            if (ctx == null || !ctx.CrowById.TryGetValue(id, out crow)) return ctx != null && id == ctx.PrimaryId ? ctx.TargetCrow : CrowMob;
            return crow;
        }

        // The scene's transform of any target by its kind: a character from the roster (ours
        // included), a monster from the net.
        Transform TargetTransform(int id, int crow)
        {
            // Id 0 means no target, and no lookup is made for it.
            if (id == 0) return null;
            if (crow == CrowPc)
            {
                // the roster first: it holds every character the area streams, ours included
                RemotePlayer remote = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(id) : null;
                if (remote != null) return remote.transform;
                // If the roster lacks our own character number, our player transform is used. Any
                // other missing character gives null.
                return id == RanUnityClient.Network.GameSession.ChaNum ? player : null;
            }
            // Every kind other than CrowPc resolves through the net's monster roots, so a null net
            // means no monster can be found.
            return net != null ? net.MobRoot(id) : null;
        }

        /// <summary>
        /// A position is returned only if the transform is found or a fallback is given. Callers
        /// skip drawing when both are missing.
        /// </summary>
        Vector3? TargetPosition(int id, int crow, Vector3? wireFallback = null)
        {
            // the scene's transform always wins; the wire's position is only the fallback
            Transform t = TargetTransform(id, crow);
            return t != null ? t.position : wireFallback;
        }

        public bool IsCasting => casting != null;
        /// <summary>
        /// True only while a buff or heal cast runs whose ImpactSide is not 1 and which is not a
        /// resurrect.
        /// </summary>
        public bool CastingMovableBuff => casting != null && activeSkill != null
            && activeSkill.ImpactSide != 1 && !activeSkill.IsResurrect
            && (activeSkill.Kind == RanSkillTable.Skill.SkillKind.Buff || activeSkill.IsHeal);
        // Whether this cast's request has gone out to the server.
        public bool CastRequestSent { get; private set; }
        // Whether every strike of the pose has played.
        public bool StrikesDone { get; private set; }
        // Whether the pose has reached its end point, so a next cast may cut it short.
        public bool CanChainSkill { get; private set; }

        /// <summary>
        /// Set both by OnEnable and by Attach. The most recently enabled component wins, and
        /// OnDisable clears it only if it is still this one.
        /// </summary>
        public static RanSkillEffects Instance { get; private set; }

        /// <summary>
        /// The number of instances still showing, 0 when no component exists.
        /// </summary>
        public static int LiveCount => Instance != null ? Instance.live.Count : 0;

        public Transform PlayerTransform => player;

        // The skill pose's length, 1.2s when it cannot be read.
        float GetSkillClipDuration()
        {
            if (player == null) return 1.2f;
            Animator anim = player.GetComponentInChildren<Animator>();
            if (anim == null) return 1.2f;

            // Tried in order: the current clip when the state is Skill or an attack swing, the
            // next clip during a transition, then the state length. Clips of 0.1s or less are
            // ignored.
            AnimatorStateInfo s = anim.GetCurrentAnimatorStateInfo(0);
            if (s.IsName("Skill") || IsSwingStateName(s))
            {
                AnimatorClipInfo[] clips = anim.GetCurrentAnimatorClipInfo(0);
                if (clips.Length > 0 && clips[0].clip != null && clips[0].clip.length > 0.1f)
                    return clips[0].clip.length;
            }

            if (anim.IsInTransition(0))
            {
                AnimatorClipInfo[] nxt = anim.GetNextAnimatorClipInfo(0);
                if (nxt.Length > 0 && nxt[0].clip != null && nxt[0].clip.length > 0.1f)
                    return nxt[0].clip.length;
            }

            // The state length is multiplied by the animator speed (at least 0.01). For example, a
            // 1.5s state at speed 2 yields 3. Cast then divides by the cast speed.
            if (s.length > 0.1f) return s.length * Mathf.Max(0.01f, anim.speed);
            return 1.2f;
        }

        static bool IsSwingStateName(AnimatorStateInfo s)
        {
            return s.IsName("Attack0") || s.IsName("Attack1") || s.IsName("Attack2") || s.IsName("Attack3");
        }

        /// <summary>
        /// The tail wait in Cast uses this. A transition, a speed near 0 or passing 98% of the
        /// Skill state counts as finished, so a frozen or leaving pose does not hold the cast.
        /// </summary>
        static bool SkillPoseStillPlaying(Animator anim)
        {
            if (anim == null || anim.runtimeAnimatorController == null || anim.IsInTransition(0)) return false;
            AnimatorStateInfo s = anim.GetCurrentAnimatorStateInfo(0);
            return s.IsName("Skill") && s.normalizedTime < 0.98f && anim.speed > 0.001f;
        }

        /// <summary>
        /// Expired effects are pooled every frame whether or not a cast runs. The watchdog acts
        /// only while a local cast is running and its deadline has passed.
        /// </summary>
        void Update()
        {
            RecycleExpiredEffects();
            if (casting == null || Time.time < castDeadline) return;

            // Release the cast if it hung
            Debug.LogWarning("[SkillFX] the cast of '" + (activeSkill != null ? activeSkill.Name : "?")
                + "' never ended - releasing it. Something threw inside the cast coroutine.");
            // CancelCast(false) stops the coroutine, leaves the pose and clears the cast fields
            // without a cancel message to the server.
            CancelCast();
        }

        void OnEnable()
        {
            Instance = this;
        }

        void OnDisable()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Creates the component under the world root. A height of 1 or less, such as 0, is
        /// replaced by 20.
        /// </summary>
        public static RanSkillEffects Attach(Transform worldRoot, Transform player, float playerHeight)
        {
            GameObject go = new GameObject("SkillEffects");
            go.transform.SetParent(worldRoot, false);
            RanSkillEffects fx = go.AddComponent<RanSkillEffects>();
            fx.player = player;
            fx.playerHeight = playerHeight > 1f ? playerHeight : 20f;
            fx.net = WorldNet.Instance;
            // AddComponent has already run OnEnable, which set Instance. This repeats it for the
            // returned component.
            Instance = fx;
            return fx;
        }

        // ---- Whose effects these are

        bool LocalFxOpen => localFxFrame == Time.frameCount;

        /// <summary>
        /// Ownership is tracked only when lazy content is on or the effects option needs to know
        /// whose effects these are. Otherwise the local window is never opened.
        /// </summary>
        static bool TracksLocalFx => RanLazyContent.Enabled || RanSkillFxOption.NeedsOwner;

        /// <summary>
        /// IsChildOf counts the transform itself, so an effect attached straight to the character
        /// root is counted as on it.
        /// </summary>
        static bool IsOn(Transform t, Transform root)
        {
            return t != null && root != null && t.IsChildOf(root);
        }

        /// <summary>
        /// Under lazy content, effects from the open local window and effects attached to or
        /// travelling to our character are always admitted. Others are admitted only while `live`
        /// is below the map's cap, and each refusal is counted.
        /// </summary>
        bool LiteAdmitSpawn(Transform attachTo, Transform travelTarget)
        {
            if (LocalFxOpen)
            {
                RanLazyContent.NoteLocalCast();
                return true;
            }
            Transform local = PlayerMovement.LocalPlayer != null ? PlayerMovement.LocalPlayer.transform : player;
            if (IsOn(attachTo, local) || IsOn(travelTarget, local) || IsOn(attachTo, player) || IsOn(travelTarget, player))
                return true;
            int cap = RanMemoryGovernor.OthersFxCap(RanMapCatalog.AssetName(GameSession.MapId));
            if (live.Count < cap) return true;
            RanRuntimeCounters.Inc(RanCounter.FxCapped, null);
            return false;
        }

        /// <summary>
        /// The same ownership test without the cap. Spawn and FireFlight use it when the option
        /// shows only some effects.
        /// </summary>
        bool MineFx(Transform attachTo, Transform travelTarget)
        {
            if (LocalFxOpen) return true;
            Transform local = PlayerMovement.LocalPlayer != null ? PlayerMovement.LocalPlayer.transform : player;
            return IsOn(attachTo, local) || IsOn(travelTarget, local) || IsOn(attachTo, player) || IsOn(travelTarget, player);
        }

        /// <summary>
        /// Opens the local effect window for this frame so spawns made by other code count as ours.
        /// EndLocalFx closes it.
        /// </summary>
        public void BeginLocalFx()
        {
            if (TracksLocalFx) localFxFrame = Time.frameCount;
        }

        public void EndLocalFx()
        {
            localFxFrame = -1;
        }

        /// <summary>
        /// Draws the target effects for one hit of the local cast when the pose's strike frames
        /// have not already drawn them, for example when the pose has no strike times.
        /// </summary>
        public void PlayHitEffectOnTarget(int targetGaeaId)
        {
            if (casting == null || activeSkill == null || activeSkill.Effects == null) return;
            if (struckFromPose) return;

            var fx = activeSkill.Effects;
            CastContext ctx = localCast;
            if (ctx == null) return;

            // A one-target effect draws for the first reported hit only. Later hits of the same
            // cast are ignored.
            if (fx.Target != null && fx.Target.One && ctx.Flown.Count > 0) return;
            // Flown.Add fails for an id already drawn, so a target reported twice is drawn once.
            if (!ctx.Flown.Add(targetGaeaId)) return;

            int element = ElementOf(activeSkill);
            if (TracksLocalFx) localFxFrame = Time.frameCount;
            SkillEffectTarget(ctx, activeSkill, fx, element, targetGaeaId);
            localFxFrame = -1;
        }

        /// <summary>
        /// The holder is the caster, and its kind and position go into the context so CrowOf and
        /// the wire fallback work for it. Passing weapon element 0 to ElementOf gives element 0 for
        /// every skill.
        /// </summary>
        public void PlayDelayedAction(RanSkillTable.Skill skill, int level, int holderCrow, int holderId, Vector3 holderPos, IList<int> targets)
        {
            if (skill == null || skill.Effects == null) return;

            var ctx = new CastContext { PrimaryId = holderId, TargetCrow = holderCrow, WirePos = holderPos };
            Transform holder = holderId != 0 ? TargetTransform(holderId, holderCrow) : null;
            var fx = skill.Effects;
            int element = ElementOf(skill, 0);
            var drawn = new HashSet<int>();
            // A monster holder is drawn first. The drawn set then keeps the holder and duplicate
            // ids in the list from drawing twice.
            if (holderCrow == CrowMob && holderId != 0 && drawn.Add(holderId))
                SkillEffectTarget(ctx, skill, fx, element, holderId, holder, 0);
            if (targets != null)
            {
                foreach (int id in targets)
                {
                    if (id != 0 && drawn.Add(id))
                        SkillEffectTarget(ctx, skill, fx, element, id, holder, 0);
                }
            }
        }

        /// <summary>
        /// Returns false, after saying why, when the character is stunned, controlled,
        /// skill-banned, fails the hand and cost check, has no transform, is still in an
        /// unchainable pose, or needs a target and has none.
        /// </summary>
        public bool BeginCast(RanSkillTable.Skill skill, int level, int targetGaeaId, bool? targetIsPlayer = null)
        {
            if (skill == null) return false;
            if (RanBuffClient.IsStunned)
            {
                RanInputBlockNotice.Say(Tr.T("ติดสตั้นอยู่ ใช้สกิลไม่ได้จนกว่าจะหาย"), "skill=" + skill.Name);
                return false;
            }
            if (RanBuffClient.ControlLost)
            {
                RanInputBlockNotice.Say(Tr.T("ถูกควบคุมอยู่ ใช้สกิลไม่ได้"), "skill=" + skill.Name);
                return false;
            }
            if (RanBuffClient.SkillBanSecondsLeft > 0f)
            {
                RanInputBlockNotice.Say(Tr.T("ติดผลสกิลห้ามใช้สกิล ใช้สกิลไม่ได้จนกว่าผลจะหมด"), "skill=" + skill.Name);
                return false;
            }

            RanSkillCheck.Result check = RanSkillCheck.HandsAndCost(skill, level);
            // NotSp does not stop the cast. Every other failed check does, and NotItem gets the
            // weapon rule's own refusal text.
            if (check != RanSkillCheck.Result.Ok && check != RanSkillCheck.Result.NotSp)
            {
                string key = RanSkillCheck.MessageKey(check);
                RanInputBlockNotice.Say(check == RanSkillCheck.Result.NotItem ? RanSkillWeaponRule.RefusalMessage(skill)
                    : key != null ? RanGameText.Get(key) : Tr.T("ใช้สกิลนี้ไม่ได้ตอนนี้"),
                    string.Format("skill={0} check={1}", skill.Name, check));
                return false;
            }

            // The player transform may still be unset if Attach ran before the local player
            // existed. It is picked up here on the first cast.
            if (player == null)
            {
                PlayerMovement local = PlayerMovement.LocalPlayer;
                if (local != null) player = local.transform;
            }
            if (player == null)
            {
                Debug.LogWarning("[SkillFX] '" + skill.Name + "' ไม่ได้ร่าย: ยังหาตัวละครของเราไม่เจอ (RanSkillEffects.player เป็น null)");
                RanInputBlockNotice.Say(Tr.T("ยังร่ายสกิลไม่ได้ตอนนี้ - ลองใหม่อีกครั้ง"), "skill=" + skill.Name + " player=null");
                return false;
            }

            // A running cast is replaced only once its pose has reached its end point. Before that
            // the new cast is refused.
            if (casting != null)
            {
                if (!CanChainSkill)
                {
                    Debug.Log("[SkillFX] '" + skill.Name + "' ยังไม่ร่าย: ท่าเดิมยังไม่จบ " + string.Format("(StrikesDone={0})", StrikesDone));
                    return false;
                }
                CancelCast();
            }

            // ImpactTarget 0 and 4 need no target. Other skills with no target try auto-targeting
            // within TarRange, or 60 when TarRange is 0, if auto-target is on or the bot runs.
            if (skill.ImpactTarget != 0 && skill.ImpactTarget != 4 && targetGaeaId == 0)
            {
                CombatController combat = CombatController.Instance;
                if (combat != null && (RanGameOptions.SkillAutoTarget || RanBotSettings.Running))
                {
                    int range = skill.TarRange > 0 ? skill.TarRange : 60;
                    targetGaeaId = combat.AcquireSkillTarget(range);
                    // An auto-picked target clears the caller's kind hint, so the kind is taken
                    // from the combat controller's current target below.
                    if (targetGaeaId != 0) targetIsPlayer = null;
                }
                if (targetGaeaId == 0)
                {
                    RanInputBlockNotice.Say(Tr.T("ไม่มีเป้าหมายในระยะ - เลือกเป้าก่อนใช้สกิลนี้"), string.Format("skill={0} range={1}", skill.Name, skill.Range));
                    return false;
                }
            }

            activeSkill = skill;
            struckFromPose = false;
            StrikesDone = false;
            CanChainSkill = false;
            CombatController current = CombatController.Instance;
            // Without a hint, the target counts as a character only when it is the combat
            // controller's current target and that target is a player.
            bool isPlayer = targetIsPlayer ?? (current != null && current.TargetIsPlayer && current.TargetGaeaId == targetGaeaId);
            localCast = new CastContext { PrimaryId = targetGaeaId, TargetCrow = isPlayer ? CrowPc : CrowMob };
            // The watchdog starts before the coroutine. Every cast gets at most eight seconds
            // before Update cancels it.
            castDeadline = Time.time + CastWatchdogSeconds;
            CastRequestSent = false;
            casting = StartCoroutine(Cast(skill, level, targetGaeaId, targetIsPlayer));
            return true;
        }

        /// <summary>
        /// Clears all local-cast state and restores the animator speed and pose sound. It does not
        /// touch the pose; Cast and CancelCast handle that first.
        /// </summary>
        void EndCast()
        {
            RestoreCastSpeed();
            StopLocalPoseSound();
            casting = null;
            activeSkill = null;
            struckFromPose = false;
            StrikesDone = false;
            CanChainSkill = false;
            localCast = null;
            subTargets = null;
        }

        public void CancelCast()
        {
            CancelCast(false);
        }

        /// <summary>
        /// The server is told of the cancel only when asked to and before every strike has played.
        /// </summary>
        public void CancelCast(bool tellServer)
        {
            if (casting == null) return;
            if (tellServer && !StrikesDone) RanUnityClient.Ep1.Ep1Gaps1.SendSkillCancel();
            // The coroutine is stopped before the pose is left, so it cannot move the animator
            // again afterwards.
            StopCoroutine(casting);
            LeaveSkillPose();
            EndCast();
        }

        void StartLocalPoseSound(RanClipSound.Clip clip, float speed)
        {
            StopLocalPoseSound();
            if (clip != null && player != null)
                localPoseSound = StartCoroutine(RanClipSound.Play(player, clip, speed, 1f));
        }

        void StopLocalPoseSound()
        {
            if (localPoseSound != null) StopCoroutine(localPoseSound);
            localPoseSound = null;
        }

        /// <summary>
        /// Any run already under this id is stopped first. A missing clip or transform leaves the
        /// id with no entry.
        /// </summary>
        void StartPoseSound(Dictionary<int, PoseSoundRun> into, int id, Transform who, RanClipSound.Clip clip, float speed)
        {
            StopPoseSound(into, id);
            if (clip == null || who == null) return;
            var run = new PoseSoundRun();
            into[id] = run;
            run.Co = StartCoroutine(PoseSound(into, id, run, who, clip, speed));
        }

        /// <summary>
        /// The clip's enumerator is stepped by hand inside try/finally, so the entry is removed
        /// when the sound ends or the coroutine is stopped.
        /// </summary>
        IEnumerator PoseSound(Dictionary<int, PoseSoundRun> into, int id, PoseSoundRun run, Transform who, RanClipSound.Clip clip, float speed)
        {
            try
            {
                IEnumerator inner = RanClipSound.Play(who, clip, speed, 1f);
                while (inner.MoveNext()) yield return inner.Current;
            }
            finally
            {
                PoseSoundRun current;
                // Removes the entry only if it still points to this run. A replacement started by
                // StartPoseSound keeps its own entry.
                if (into.TryGetValue(id, out current) && current == run) into.Remove(id);
            }
        }

        void StopPoseSound(Dictionary<int, PoseSoundRun> from, int id)
        {
            PoseSoundRun run;
            if (!from.TryGetValue(id, out run)) return;
            from.Remove(id);
            if (run != null && run.Co != null) StopCoroutine(run.Co);
        }

        /// <summary>
        /// True when the skill's ImpactSide is not 1 or it needs no target (ImpactTarget 0 or 4).
        /// For these, Cast replaces the nearby-monster list with the full selection.
        /// </summary>
        static bool UsesFullSelect(RanSkillTable.Skill skill)
        {
            return skill != null && (skill.ImpactSide != 1 || skill.ImpactTarget == 0 || skill.ImpactTarget == 4);
        }

        /// <summary>
        /// Runs the same selection as targeting, including a pending ground aim point. A throw is
        /// logged once per skill. A failed, null or empty result keeps the list BuildTargetList
        /// made.
        /// </summary>
        void FillFromSelect(CastContext ctx, RanSkillTable.Skill skill, int level, int primaryId, Vector3 casterPos)
        {
            RanSkillTargeting.Result picked;
            try
            {
                picked = RanSkillTargeting.Select(skill, level, primaryId, ctx.TargetCrow == CrowPc, casterPos, RanLandAim.PendingPoint);
            }
            catch (Exception e)
            {
                if (reportedOnce.Add(string.Format("select:{0}/{1}", skill.MainId, skill.SubId)))
                    Debug.LogWarning("[SkillFX] '" + skill.Name + "' target selection for its effects threw - " + e.GetType().Name + ": " + e.Message);
                return;
            }
            if (picked == null || !picked.Ok || picked.Targets.Count == 0) return;
            SetTargets(ctx, picked.Targets.Count, i => (picked.Targets[i].Crow, picked.Targets[i].Id));
        }

        /// <summary>
        /// Replaces the context's lists. Ids of 0 and repeated ids are skipped, so the first kind
        /// given for an id wins, and the loop stops at 24 targets.
        /// </summary>
        static void SetTargets(CastContext ctx, int count, Func<int, (int, int)> at)
        {
            ctx.Targets.Clear();
            ctx.Flown.Clear();
            ctx.CrowById.Clear();
            for (int i = 0; i < count && ctx.Targets.Count < EmTargetNet; i++)
            {
                (int crow, int id) = at(i);
                if (id != 0 && !ctx.CrowById.ContainsKey(id))
                {
                    ctx.Targets.Add(id);
                    ctx.CrowById[id] = crow;
                }
            }
        }

        /// <summary>
        /// A speed of 1 leaves the animator alone and records nothing, so RestoreCastSpeed has
        /// nothing to undo.
        /// </summary>
        void ApplyCastSpeed(Animator anim, float speed)
        {
            castSpeedAnimator = null;
            if (anim == null || Mathf.Approximately(speed, 1f)) return;
            anim.speed = speed;
            castSpeedAnimator = anim;
            castSpeedWritten = speed;
        }

        void RestoreCastSpeed()
        {
            if (castSpeedAnimator != null && Mathf.Approximately(castSpeedAnimator.speed, castSpeedWritten))
                castSpeedAnimator.speed = 1f;
            castSpeedAnimator = null;
        }

        /// <summary>
        /// Crosses to Locomotion only when the animator is in Skill or moving between states, so a
        /// character already in another state is left as is.
        /// </summary>
        void LeaveSkillPose()
        {
            Animator anim = player != null ? player.GetComponentInChildren<Animator>() : null;
            if (anim == null || anim.runtimeAnimatorController == null) return;
            if (anim.GetCurrentAnimatorStateInfo(0).IsName("Skill") || anim.IsInTransition(0))
                anim.CrossFadeInFixedTime("Locomotion", 0.15f);
        }

        /// <summary>
        /// The local cast, in order: face the target, start the pose at attack speed and its sound,
        /// wait one frame, build targets, play first-beat effects, send the request, then wait
        /// through the strike times, the end point and the clip.
        /// </summary>
        IEnumerator Cast(RanSkillTable.Skill skill, int level, int targetGaeaId, bool? targetIsPlayer)
        {
            if (net == null) net = WorldNet.Instance;
            FaceTarget(skill, targetGaeaId, localCast);
            bool posed = RanSkillAnimation.Play(player.GetComponentInChildren<Animator>(), skill);
            float speed = Mathf.Max(0.01f, CombatController.LocalAttackSpeed);
            ApplyCastSpeed(player.GetComponentInChildren<Animator>(), speed);
            StartLocalPoseSound(RanClipSound.ForPose(GameSession.Sex, skill.AnimType, skill.AnimSubType), speed);
            if (!posed && reportedOnce.Add(string.Format("pose:{0}_{1}", skill.AnimType, skill.AnimSubType)))
                Debug.Log("[SkillFX] '" + skill.Name + "' has no baked pose for " + string.Format("({0},{1}) - casting without one.", skill.AnimType, skill.AnimSubType));
            // One frame passes before reading targets and clip data, so the pose started above is
            // the animator's current state.
            yield return null;

            RanSkillTable.SkillEffects fx = skill.Effects;
            int element = ElementOf(skill);
            // BuildTargetList makes the primary plus the nearest living monsters. For full-select
            // skills that list is then replaced by the selection, and secondary targets are picked
            // for the request.
            BuildTargetList(localCast, skill, level, targetGaeaId, player != null ? player.position : (Vector3?)null);
            if (UsesFullSelect(skill))
                FillFromSelect(localCast, skill, level, targetGaeaId, player != null ? player.position : Vector3.zero);
            subTargets = RanSkillTargeting.SelectSub(skill, level, targetGaeaId, localCast.TargetCrow == CrowPc, player != null ? player.position : Vector3.zero);

            // The first-beat effects are spawned inside the local window so ownership and
            // lazy-content admission treat them as ours.
            if (TracksLocalFx) localFxFrame = Time.frameCount;
            try
            {
                if (fx != null)
                {
                    // CasterAnchor is called without a group, so self-body effects are placed at
                    // the character's feet.
                    PlayAt(fx.SelfBody, element, RanSkillTable.TimeFirst, CasterAnchor(), player);
                    foreach (RanSkillTable.EffectGroup group in fx.SelfZone)
                    {
                        Vector3 selfPos;
                        Quaternion selfRot;
                        SelfZonePlacement(group, out selfPos, out selfRot);
                        PlayAt(group, element, RanSkillTable.TimeFirst, selfPos, null, null, player, selfRot);
                    }
                    if (skill.ImpactTarget == 1 && targetGaeaId != 0)
                    {
                        for (int i = 0; i < localCast.Targets.Count; i++)
                        {
                            int id = localCast.Targets[i];
                            Vector3? at = TargetPosition(id, CrowOf(localCast, id));
                            if (!at.HasValue) continue;
                            foreach (RanSkillTable.EffectGroup group in fx.TargetZone)
                            {
                                Vector3 zonePos;
                                Quaternion zoneRot;
                                TargetZonePlacement(group, at.Value, out zonePos, out zoneRot);
                                PlayAt(group, element, RanSkillTable.TimeFirst, zonePos, null, skill, TargetTransform(id, CrowOf(localCast, id)), zoneRot);
                            }
                            // A one-target effect with target-zone groups stops after the first
                            // target that has a position.
                            if (fx.TargetZone.Length != 0 && fx.Target != null && fx.Target.One) break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception in the first-beat effects is logged once per skill and does not
                // stop the cast request below.
                if (reportedOnce.Add(string.Format("firstfx:{0}/{1}", skill.MainId, skill.SubId)))
                    Debug.LogWarning(string.Format("[SkillFX] '{0}' ({1}/{2}) ", skill.Name, skill.MainId, skill.SubId)
                        + "threw while playing its EMTIME_FIRST effects - the cast still goes out. " + e.GetType().Name + ": " + e.Message);
            }
            localFxFrame = -1;

            // The request goes out after the first-beat effects, and CastRequestSent is set even
            // if no net instance exists.
            if (WorldNet.Instance != null)
                WorldNet.Instance.SendSkillCast(skill.MainId, skill.SubId, level, targetGaeaId, targetIsPlayer, subTargets != null ? subTargets.Targets : null);
            CastRequestSent = true;
            GameSession.NoteSkillCastSent();

            RanStrikeTimes.Pose pose = RanStrikeTimes.ForSkillPose(GameSession.Sex, skill.AnimType, skill.AnimSubType, GameSession.ClassIndex);
            // The clip length is divided by the cast speed. For example, a 1.2s clip at attack
            // speed 1.5 is waited for 0.8s.
            float clipLength = GetSkillClipDuration() / speed;
            Animator anim = player != null ? player.GetComponentInChildren<Animator>() : null;

            // Without strike times the cast can be chained at once. The effects then come only
            // from PlayHitEffectOnTarget as hits arrive.
            if (pose == null)
            {
                StrikesDone = true;
                CanChainSkill = true;
                float waited = 0f;
                while (waited < clipLength)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
            }
            else
            {
                float elapsed = 0f;
                for (int step = 0; step < pose.Count; step++)
                {
                    // Strike times scale with speed. For example, a strike 0.6s into the pose at
                    // speed 1.2 falls at 0.5s of elapsed time.
                    float strikeAt = pose.SecondsOf(step) / speed;
                    while (elapsed < strikeAt)
                    {
                        elapsed += Time.deltaTime;
                        yield return null;
                    }
                    if (fx != null)
                    {
                        if (TracksLocalFx) localFxFrame = Time.frameCount;
                        SkillEffectSelf(fx, element, skill, step);
                        SkillEffectTargets(localCast, skill, fx, element, targetGaeaId, null, step);
                        localFxFrame = -1;
                        // Once a strike frame has drawn, PlayHitEffectOnTarget returns early for
                        // the rest of this cast.
                        struckFromPose = true;
                    }
                }
                StrikesDone = true;

                // After the last strike the cast waits to the pose's end point, scaled by speed
                // and never negative, before a next cast may cut it short.
                float endAt = Mathf.Max(pose.EndSeconds, 0f) / speed;
                while (elapsed < endAt)
                {
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                CanChainSkill = true;

                while (elapsed < clipLength)
                {
                    elapsed += Time.deltaTime;
                    yield return null;
                }
            }

            // After the scaled clip, up to one more second is waited while the Skill state is
            // still playing at a non-zero speed.
            float tail = 0f;
            while (tail < 1f && SkillPoseStillPlaying(anim))
            {
                yield return null;
                tail += Time.deltaTime;
            }
            if (anim != null) anim.CrossFadeInFixedTime("Locomotion", 0.15f);
            EndCast();
        }

        /// <summary>
        /// Draws the impact-beat effects on a caster. Passing a strike step also draws groups whose
        /// EffectFrame matches that step.
        /// </summary>
        void SkillEffectSelf(RanSkillTable.SkillEffects fx, int element, RanSkillTable.Skill skill = null, int strikeStep = -1, Transform caster = null)
        {
            Transform who = caster != null ? caster : player;
            foreach (RanSkillTable.EffectGroup group in fx.SelfZone)
            {
                Vector3 pos;
                Quaternion rot;
                SelfZonePlacement(group, out pos, out rot, who);
                PlayAt(group, element, RanSkillTable.TimeImpact, pos, null, skill, who, rot, strikeStep);
            }
            PlayAt(fx.SelfBody, element, RanSkillTable.TimeImpact, CasterAnchor(null, who), who, skill, null, null, strikeStep);
        }

        /// <summary>
        /// Starts the list with the primary and, when the level allows more than one target and has
        /// an apply range, adds the nearest living monsters. Fan skills (ImpactRealm 3) search a
        /// cone from the caster; others search a circle around the primary.
        /// </summary>
        void BuildTargetList(CastContext ctx, RanSkillTable.Skill skill, int level, int primaryGaeaId, Vector3? casterPos = null)
        {
            ctx.Targets.Clear();
            ctx.Flown.Clear();
            if (primaryGaeaId == 0 || net == null) return;
            ctx.Targets.Add(primaryGaeaId);

            RanSkillTable.LevelData data = skill != null ? skill.At(level) : null;
            if (data == null) return;

            bool fan = skill.ImpactRealm == 3 && casterPos.HasValue;
            // For non-fan skills the cap is the level's target count (0 counts as 1) clamped to
            // 24. A cap of 1 ends the list at the primary.
            int cap = fan ? RanSkillTargeting.FanCap(skill, level) : Mathf.Min(data.Targets > 0 ? data.Targets : 1, EmTargetNet);
            int applyRange = skill.ApplyRangeOf(data);
            if (cap <= 1 || applyRange <= 0) return;

            Vector3? primaryPos = TargetPosition(primaryGaeaId, ctx.TargetCrow, ctx.WirePos);
            if (!primaryPos.HasValue) return;

            Vector3 center = fan ? casterPos.Value : primaryPos.Value;
            Vector3 axis = fan ? RanSkillTargeting.FanAxis(casterPos.Value, primaryPos.Value) : Vector3.forward;
            float halfCos = fan ? RanSkillTargeting.FanHalfCos(skill, level) : -1f;
            // Example: an apply range of 10 gives a circle radius of 4 + 10 + 2 = 16, compared as
            // a squared distance of 256.
            float radius = fan ? RanSkillAimShape.FanRadius(applyRange, 4f) : 4 + applyRange + 2f;
            float radiusSq = radius * radius;

            Transform mobs = RanCrowScan.MobsRoot();
            if (mobs == null) return;

            var found = new List<(float, int)>();
            for (int i = 0; i < mobs.childCount; i++)
            {
                Transform mob = mobs.GetChild(i);
                int id, kind;
                if (!mob.gameObject.activeSelf || !RanCrowScan.Parse(mob.name, out id, out kind)) continue;
                // The primary is skipped only when it is a monster, so a character primary does
                // not exclude a monster that shares its id.
                if (ctx.TargetCrow == CrowMob && id == primaryGaeaId) continue;
                if (!net.IsMobAlive(id)) continue;

                float dist;
                if (fan)
                {
                    if (!RanSkillTargeting.InFan(center, axis, radius, halfCos, mob.position, out dist)) continue;
                }
                else
                {
                    // The circle test ignores height, so monsters on slopes above or below the
                    // centre still count.
                    Vector3 d = mob.position - center;
                    d.y = 0f;
                    dist = d.sqrMagnitude;
                    if (dist > radiusSq) continue;
                }
                found.Add((dist, id));
            }
            // Nearest first, so a cap of 3 keeps the primary plus the two closest monsters found.
            found.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            for (int i = 0; i < found.Count && ctx.Targets.Count < cap; i++)
                ctx.Targets.Add(found[i].Item2);
        }

        void SkillEffectTargets(CastContext ctx, RanSkillTable.Skill skill, RanSkillTable.SkillEffects fx, int element, int primaryGaeaId, Transform caster = null, int strikeStep = -1)
        {
            SkillEffectTargetsCore(ctx, skill, fx, element, primaryGaeaId, caster, strikeStep);
        }

        /// <summary>
        /// Chooses who gets the strike effects. ImpactTarget 3 draws a zone at the primary, an
        /// empty list draws the primary alone, ImpactTarget 2 draws only the last listed target,
        /// and otherwise every target is drawn, or just the first for one-target effects.
        /// </summary>
        void SkillEffectTargetsCore(CastContext ctx, RanSkillTable.Skill skill, RanSkillTable.SkillEffects fx, int element, int primaryGaeaId, Transform caster, int strikeStep)
        {
            if (skill.ImpactTarget == 3)
            {
                SkillEffectZone(ctx, skill, fx, element, primaryGaeaId, strikeStep);
                return;
            }
            if (ctx == null || ctx.Targets.Count == 0)
            {
                SkillEffectTarget(ctx, skill, fx, element, primaryGaeaId, caster, strikeStep);
                if (ctx != null && primaryGaeaId != 0) ctx.Flown.Add(primaryGaeaId);
                return;
            }
            if (skill.ImpactTarget == 2)
            {
                int last = ctx.Targets[ctx.Targets.Count - 1];
                SkillEffectTarget(ctx, skill, fx, element, last, caster, strikeStep);
                ctx.Flown.Add(last);
                return;
            }
            bool one = fx.Target != null && fx.Target.One;
            for (int i = 0; i < ctx.Targets.Count; i++)
            {
                int id = ctx.Targets[i];
                SkillEffectTarget(ctx, skill, fx, element, id, caster, strikeStep);
                ctx.Flown.Add(id);
                if (one) break;
            }
        }

        /// <summary>
        /// Draws a zone at the primary's position with no rotation. If an impact-beat target effect
        /// spawned there, the target-zone groups' override-beat effects play alongside their
        /// impact-beat ones.
        /// </summary>
        void SkillEffectZone(CastContext ctx, RanSkillTable.Skill skill, RanSkillTable.SkillEffects fx, int element, int primaryGaeaId, int strikeStep)
        {
            if (primaryGaeaId == 0) return;
            Vector3? at = TargetPosition(primaryGaeaId, CrowOf(ctx, primaryGaeaId), ctx != null ? ctx.WirePos : null);
            if (!at.HasValue) return;

            Vector3 spot = at.Value;
            bool landed = false;
            if (fx.Target != null && fx.Target.When == RanSkillTable.TimeImpact)
            {
                string name = ElementName(fx.Target, element);
                if (name != null)
                {
                    GameObject go = Spawn(name, spot, null, skill, null);
                    if (go != null)
                    {
                        go.transform.rotation = Quaternion.identity;
                        landed = true;
                    }
                }
            }
            foreach (RanSkillTable.EffectGroup group in fx.TargetZone)
            {
                if (landed) PlayAt(group, element, RanSkillTable.TimeTargOvr, spot, null, skill, null, Quaternion.identity);
                PlayAt(group, element, RanSkillTable.TimeImpact, spot, null, skill, null, Quaternion.identity, strikeStep);
            }
        }

        /// <summary>
        /// When the skill has a target effect for this element, it is launched from the caster and
        /// the landing effects follow on arrival. Without one, the target-zone and target-body
        /// groups play at once at the target.
        /// </summary>
        void SkillEffectTarget(CastContext ctx, RanSkillTable.Skill skill, RanSkillTable.SkillEffects fx, int element, int targetGaeaId, Transform caster = null, int strikeStep = -1)
        {
            Transform who = caster != null ? caster : player;
            if (targetGaeaId == 0) return;

            int crow = CrowOf(ctx, targetGaeaId);
            Vector3? at = TargetPosition(targetGaeaId, crow, ctx != null ? ctx.WirePos : null);
            if (!at.HasValue) return;

            Transform targetRoot = TargetTransform(targetGaeaId, crow);
            string flying = ElementName(fx.Target, element);
            if (flying != null)
            {
                // PosStrike effects leave from the hand bone nearest the target with no rotation.
                // Others leave from the caster's feet turned -90 degrees from its facing.
                Vector3 launchAt = fx.Target.Pos == RanSkillTable.PosStrike ? WeaponPoint(who, at) : who.position;
                Quaternion launchRot = fx.Target.Pos == RanSkillTable.PosStrike ? Quaternion.identity : who.rotation * Quaternion.Euler(0f, -90f, 0f);
                Vector3 landAt = at.Value + Vector3.up * StrikeHeight;
                // The carried companion effect, if the flight map lists one, is fired as a
                // projectile next to the travelling instance.
                FireFlight(ResourceName(flying), launchAt, targetGaeaId, targetRoot, landAt);
                GameObject go = SpawnTravelling(flying, launchAt, launchRot, landAt, targetRoot, skill);
                if (go == null) return;

                RanEffectTravel travel = go.GetComponent<RanEffectTravel>();
                // A flying instance delays the landing effects by its begin time plus flight time.
                // Non-flying or missing travel data lands at once.
                float flightTime = travel != null && travel.Flies ? Mathf.Max(0f, travel.BeginTime + travel.FlightTime) : 0f;
                if (flightTime > 0f)
                {
                    StartCoroutine(PlayOnArrival(skill, fx, element, targetGaeaId, crow, flightTime, launchAt));
                    return;
                }
                PlayTargOvr(skill, fx, element, targetGaeaId, at.Value, targetRoot, launchAt);
                return;
            }

            foreach (RanSkillTable.EffectGroup group in fx.TargetZone)
            {
                Vector3 pos;
                Quaternion rot;
                TargetZonePlacement(group, at.Value, out pos, out rot, who);
                PlayAt(group, element, RanSkillTable.TimeImpact, pos, null, skill, targetRoot, rot, strikeStep);
            }
            foreach (RanSkillTable.EffectGroup group in fx.TargetBody)
                PlayAt(group, element, RanSkillTable.TimeImpact, at.Value, targetRoot, skill, null, null, strikeStep);
        }

        /// <summary>
        /// Whether the window was open is read before the wait, because by arrival the frame has
        /// changed. The target is found again so the landing follows a moving target.
        /// </summary>
        IEnumerator PlayOnArrival(RanSkillTable.Skill skill, RanSkillTable.SkillEffects fx, int element, int targetGaeaId, int crow, float delay, Vector3 launchAt)
        {
            bool localFx = TracksLocalFx && LocalFxOpen;
            yield return new WaitForSeconds(delay);
            Vector3? at = TargetPosition(targetGaeaId, crow);
            if (!at.HasValue) yield break;
            if (localFx) localFxFrame = Time.frameCount;
            PlayTargOvr(skill, fx, element, targetGaeaId, at.Value, TargetTransform(targetGaeaId, crow), launchAt);
            if (localFx) localFxFrame = -1;
        }

        /// <summary>
        /// Override-beat landing effects. Zone groups are raised 15 units and turned to face back
        /// toward the launch point, and body groups attach to the target root.
        /// </summary>
        void PlayTargOvr(RanSkillTable.Skill skill, RanSkillTable.SkillEffects fx, int element, int targetGaeaId, Vector3 at, Transform targetRoot, Vector3 launchAt)
        {
            Vector3 raised = at + Vector3.up * StrikeHeight;
            Quaternion facing = Quaternion.Euler(0f, ThetaYFromDirection(launchAt - raised) * Mathf.Rad2Deg, 0f);
            foreach (RanSkillTable.EffectGroup group in fx.TargetZone)
                PlayAt(group, element, RanSkillTable.TimeTargOvr, raised, null, skill, targetRoot, facing);
            foreach (RanSkillTable.EffectGroup group in fx.TargetBody)
                PlayAt(group, element, RanSkillTable.TimeTargOvr, at, targetRoot, skill);
        }

        void FaceTarget(RanSkillTable.Skill skill, int targetGaeaId, CastContext ctx)
        {
            // ImpactTarget 0 skills and casts without a target keep the character's current
            // facing.
            if (skill.ImpactTarget == 0 || targetGaeaId == 0) return;
            if (net == null) net = WorldNet.Instance;
            Vector3? at = TargetPosition(targetGaeaId, CrowOf(ctx, targetGaeaId), ctx != null ? ctx.WirePos : null);
            if (!at.HasValue) return;
            Vector3 d = at.Value - player.position;
            d.y = 0f;
            // Only the flat direction is used, and a target almost on top of the caster leaves the
            // rotation unchanged.
            if (d.sqrMagnitude > 0.0001f) player.rotation = Quaternion.LookRotation(d.normalized);
        }

        // ---- Other players' casts

        public void PlayRemoteCast(int casterChaNum, RanSkillTable.Skill skill, int level = 1, int targetGaeaId = 0, int targetCrow = CrowMob, Vector3? targetPos = null, float attackSpeed = 1f, List<(int, int)> wireTargets = null, int weaponElement = -1)
        {
            if (skill == null) return;
            RemotePlayer remote = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(casterChaNum) : null;
            if (remote == null) return;

            StopRemoteCast(casterChaNum);
            var ctx = new CastContext { PrimaryId = targetGaeaId, TargetCrow = targetCrow, WirePos = targetPos };
            var run = new RemoteRun { Remote = remote, WeaponElement = weaponElement };
            remoteCasts[casterChaNum] = run;
            float speed = attackSpeed > 0.01f ? attackSpeed : 1f;
            remote.BeginActionSpeed(speed);
            run.Co = StartCoroutine(RemoteCast(casterChaNum, run, remote, skill, level, targetGaeaId, ctx, speed, wireTargets));
        }

        /// <summary>
        /// Called when a caster leaves, so its coroutine, pose sound and effects under it stop with
        /// it.
        /// </summary>
        public static void OnCasterGone(int chaNum)
        {
            if (Instance != null) Instance.StopRemoteCast(chaNum);
        }

        /// <summary>
        /// The pose sound is stopped even when no cast entry exists. A found cast also crosses back
        /// to Locomotion and has its attached effects released.
        /// </summary>
        void StopRemoteCast(int chaNum)
        {
            StopPoseSound(remotePoseSounds, chaNum);
            RemoteRun run;
            if (!remoteCasts.TryGetValue(chaNum, out run)) return;
            remoteCasts.Remove(chaNum);
            if (run.Co != null) StopCoroutine(run.Co);
            if (run.Remote != null)
            {
                Animator anim = run.Remote.CastAnimator;
                if (anim != null && anim.runtimeAnimatorController != null)
                    anim.CrossFadeInFixedTime("Locomotion", 0.15f);
                ReleaseEffectsUnder(run.Remote.transform);
            }
        }

        /// <summary>
        /// Effects under the root get a release time of 0, so the next Update pools them instead of
        /// leaving them on a departed body.
        /// </summary>
        void ReleaseEffectsUnder(Transform root)
        {
            if (root == null) return;
            for (int i = 0; i < live.Count; i++)
            {
                LiveEffect fx = live[i];
                if (fx.Instance == null || !fx.Instance.transform.IsChildOf(root)) continue;
                fx.ReleaseAt = 0f;
                live[i] = fx;
            }
        }

        /// <summary>
        /// The same steps as the local Cast without sending anything. Strike times advance by
        /// deltaTime times attack speed, and the coroutine ends after the last strike. At most two
        /// self-zone groups play on the first beat.
        /// </summary>
        IEnumerator RemoteCast(int casterChaNum, RemoteRun run, RemotePlayer remote, RanSkillTable.Skill skill, int level, int targetGaeaId, CastContext ctx, float attackSpeed = 1f, List<(int, int)> wireTargets = null)
        {
            try
            {
                Transform caster = remote.transform;
                if (skill.ImpactTarget != 0 && targetGaeaId != 0)
                {
                    Vector3? faceAt = TargetPosition(targetGaeaId, ctx.TargetCrow, ctx.WirePos);
                    if (faceAt.HasValue) remote.FaceWorldPoint(faceAt.Value);
                }
                Animator anim = remote.CastAnimator;
                if (anim != null) RanSkillAnimation.Play(anim, skill, remote.ClassIndex);
                StartPoseSound(remotePoseSounds, casterChaNum, caster, RanClipSound.ForPose(remote.Sex, skill.AnimType, skill.AnimSubType), attackSpeed);
                yield return null;

                RanSkillTable.SkillEffects fx = skill.Effects;
                if (fx == null) yield break;

                // A weapon element given with the cast wins. Otherwise the remote character's own
                // weapon is read. ElementOf keeps it only for element-9 skills.
                int weaponElement = run.WeaponElement >= 0 ? run.WeaponElement : remote != null ? remote.WeaponElement() : 0;
                int element = ElementOf(skill, weaponElement);
                BuildTargetList(ctx, skill, level, targetGaeaId, caster.position);
                // Targets listed on the wire replace the nearby-monster list, keeping their order
                // and kinds.
                if (wireTargets != null && wireTargets.Count > 0)
                    SetTargets(ctx, wireTargets.Count, i => wireTargets[i]);

                PlayAt(fx.SelfBody, element, RanSkillTable.TimeFirst, CasterAnchor(null, caster), caster);
                for (int i = 0; i < fx.SelfZone.Length && i < 2; i++)
                {
                    Vector3 selfPos;
                    Quaternion selfRot;
                    SelfZonePlacement(fx.SelfZone[i], out selfPos, out selfRot, caster);
                    PlayAt(fx.SelfZone[i], element, RanSkillTable.TimeFirst, selfPos, null, null, caster, selfRot);
                }
                if (skill.ImpactTarget == 1 && targetGaeaId != 0)
                {
                    for (int i = 0; i < ctx.Targets.Count; i++)
                    {
                        int id = ctx.Targets[i];
                        Vector3? at = TargetPosition(id, CrowOf(ctx, id), ctx.WirePos);
                        if (!at.HasValue) continue;
                        foreach (RanSkillTable.EffectGroup group in fx.TargetZone)
                        {
                            Vector3 zonePos;
                            Quaternion zoneRot;
                            TargetZonePlacement(group, at.Value, out zonePos, out zoneRot, caster);
                            PlayAt(group, element, RanSkillTable.TimeFirst, zonePos, null, skill, TargetTransform(id, CrowOf(ctx, id)), zoneRot);
                        }
                        if (fx.TargetZone.Length != 0 && fx.Target != null && fx.Target.One) break;
                    }
                }

                RanStrikeTimes.Pose pose = RanStrikeTimes.ForSkillPose(remote.Sex, skill.AnimType, skill.AnimSubType, remote.ClassIndex);
                if (pose == null) yield break;

                float elapsed = 0f;
                for (int step = 0; step < pose.Count; step++)
                {
                    float strikeAt = pose.SecondsOf(step);
                    while (elapsed < strikeAt)
                    {
                        elapsed += Time.deltaTime * attackSpeed;
                        yield return null;
                    }
                    // Unity's null check also catches a destroyed remote character, which ends the
                    // effects mid-pose.
                    if (remote == null) yield break;
                    SkillEffectSelf(fx, element, skill, step, caster);
                    SkillEffectTargets(ctx, skill, fx, element, targetGaeaId, caster, step);
                }
            }
            finally
            {
                // Removes the entry only if it still belongs to this run, so a cast that replaced
                // it keeps its entry.
                RemoteRun current;
                if (remoteCasts.TryGetValue(casterChaNum, out current) && current == run)
                    remoteCasts.Remove(casterChaNum);
            }
        }

        // ---- Monsters' casts

        public void PlayCrowCast(int gaeaId, Transform body, RanSkillTable.Skill skill, int level, Vector3 tarPos, List<(int, int)> targets, float[] strikes, int attRgType, string targetEffect, string targBodyEffect, int blowType = 0, float attVelo = 1f, RanClipSound.Clip poseSound = null)
        {
            if (body == null) return;
            StopCrowCast(gaeaId);
            StartPoseSound(crowPoseSounds, gaeaId, body, poseSound, attVelo);

            var ctx = new CastContext { WirePos = tarPos };
            if (targets != null)
            {
                foreach ((int, int) target in targets)
                {
                    int crow = target.Item1;
                    int id = target.Item2;
                    if (id != 0 && !ctx.CrowById.ContainsKey(id))
                    {
                        ctx.Targets.Add(id);
                        ctx.CrowById[id] = crow;
                    }
                }
            }
            if (ctx.Targets.Count > 0)
            {
                ctx.PrimaryId = ctx.Targets[0];
                ctx.TargetCrow = ctx.CrowById[ctx.PrimaryId];
            }

            var run = new CrowRun { Body = body };
            crowCasts[gaeaId] = run;
            run.Co = StartCoroutine(CrowCast(gaeaId, run, body, skill, level, ctx, strikes, attRgType, targetEffect, targBodyEffect, blowType, Mathf.Max(0.01f, attVelo)));
        }

        public static void OnCrowGone(int gaeaId)
        {
            if (Instance != null) Instance.StopCrowCast(gaeaId);
        }

        void StopCrowCast(int gaeaId)
        {
            StopPoseSound(crowPoseSounds, gaeaId);
            CrowRun run;
            if (!crowCasts.TryGetValue(gaeaId, out run)) return;
            crowCasts.Remove(gaeaId);
            if (run.Co != null) StopCoroutine(run.Co);
        }

        /// <summary>
        /// Monster casts use element 0 and the strike times sent with the cast, or one strike at
        /// 0.5s when none are given, scaled by attack velocity. Target effects are drawn before
        /// self effects. A monster without skill effects gets a plain attack effect each strike.
        /// </summary>
        IEnumerator CrowCast(int gaeaId, CrowRun run, Transform body, RanSkillTable.Skill skill, int level, CastContext ctx, float[] strikes, int attRgType, string targetEffect, string targBodyEffect, int blowType, float attVelo = 1f)
        {
            try
            {
                yield return null;
                if (body == null) yield break;

                RanSkillTable.SkillEffects fx = skill != null ? skill.Effects : null;
                int element = 0;
                int primaryId = ctx.PrimaryId;
                if (fx != null)
                {
                    PlayAt(fx.SelfBody, element, RanSkillTable.TimeFirst, CasterAnchor(null, body), body);
                    for (int i = 0; i < fx.SelfZone.Length && i < 2; i++)
                    {
                        Vector3 selfPos;
                        Quaternion selfRot;
                        SelfZonePlacement(fx.SelfZone[i], out selfPos, out selfRot, body);
                        PlayAt(fx.SelfZone[i], element, RanSkillTable.TimeFirst, selfPos, null, null, body, selfRot);
                    }
                    if (skill.ImpactTarget == 1)
                    {
                        foreach (int id in ctx.Targets)
                        {
                            Vector3? at = TargetPosition(id, CrowOf(ctx, id), ctx.WirePos);
                            if (!at.HasValue) continue;
                            foreach (RanSkillTable.EffectGroup group in fx.TargetZone)
                            {
                                Vector3 zonePos;
                                Quaternion zoneRot;
                                TargetZonePlacement(group, at.Value, out zonePos, out zoneRot, body);
                                PlayAt(group, element, RanSkillTable.TimeFirst, zonePos, null, skill, TargetTransform(id, CrowOf(ctx, id)), zoneRot);
                            }
                        }
                    }
                }

                float[] times = strikes == null || strikes.Length == 0 ? new float[] { 0.5f } : strikes;
                float elapsed = 0f;
                for (int step = 0; step < times.Length; step++)
                {
                    while (elapsed < times[step])
                    {
                        elapsed += Time.deltaTime * attVelo;
                        yield return null;
                    }
                    if (body == null) yield break;
                    if (fx != null)
                    {
                        SkillEffectTargets(ctx, skill, fx, element, primaryId, body, step);
                        SkillEffectSelf(fx, element, skill, step, body);
                    }
                    else
                    {
                        CrowAttackEffect(ctx, body, attRgType, targetEffect, targBodyEffect, blowType);
                    }
                }
            }
            finally
            {
                CrowRun current;
                if (crowCasts.TryGetValue(gaeaId, out current) && current == run)
                    crowCasts.Remove(gaeaId);
            }
        }

        /// <summary>
        /// A ranged attack (attRgType 1) with a target effect launches it from the monster's weapon
        /// point, and the spark and body effects land after its flight. Otherwise a spark at the
        /// weapon point and an ambient effect on the target play at once.
        /// </summary>
        void CrowAttackEffect(CastContext ctx, Transform body, int attRgType, string targetEffect, string targBodyEffect, int blowType)
        {
            if (ctx == null || ctx.PrimaryId == 0) return;
            int crow = CrowOf(ctx, ctx.PrimaryId);
            Vector3? at = TargetPosition(ctx.PrimaryId, crow, ctx.WirePos);
            if (!at.HasValue) return;

            Transform targetRoot = TargetTransform(ctx.PrimaryId, crow);
            Vector3 landAt = at.Value + Vector3.up * StrikeHeight;
            string spark = RanCharEffects.StrikeElement(RanCharEffects.ElementOfBlow(blowType));
            string ambient = RanCharEffects.EgpFor("strAMBIENT_EFFECT");
            if (attRgType != 1 || string.IsNullOrEmpty(targetEffect))
            {
                if (!string.IsNullOrEmpty(spark)) SpawnOneShot(spark, WeaponPoint(body, at.Value), null);
                if (!string.IsNullOrEmpty(ambient) && targetRoot != null) SpawnOneShot(ambient, at.Value, targetRoot);
                return;
            }

            Vector3 launchAt = WeaponPoint(body, at.Value);
            GameObject go = SpawnTravelling(targetEffect, launchAt, Quaternion.identity, landAt, targetRoot, null);
            float delay = 0f;
            if (go != null)
            {
                RanEffectTravel travel = go.GetComponent<RanEffectTravel>();
                if (travel != null && travel.Flies) delay = Mathf.Max(0f, travel.BeginTime + travel.FlightTime);
            }
            StartCoroutine(PlainLanding(ctx.PrimaryId, crow, spark, targBodyEffect, ambient, delay));
        }

        /// <summary>
        /// The target is found again after the delay, so a target that has gone draws nothing. Body
        /// and ambient effects need the target's transform.
        /// </summary>
        IEnumerator PlainLanding(int id, int crow, string spark, string bodyEffect, string ambient, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            Vector3? at = TargetPosition(id, crow);
            if (!at.HasValue) yield break;
            Transform targetRoot = TargetTransform(id, crow);
            if (!string.IsNullOrEmpty(spark)) SpawnOneShot(spark, at.Value + Vector3.up * StrikeHeight, null);
            if (!string.IsNullOrEmpty(bodyEffect) && targetRoot != null) SpawnOneShot(bodyEffect, at.Value, targetRoot);
            if (!string.IsNullOrEmpty(ambient) && targetRoot != null) SpawnOneShot(ambient, at.Value, targetRoot);
        }

        // ---- Plain hits

        public void PlayPlainHit(Transform caster, int targetId, int crow, Vector3? wirePos, int element, string weaponTargetEffect, string weaponTargBodyEffect, bool ranged, float delay)
        {
            if (caster == null || targetId == 0) return;
            StartCoroutine(PlainHit(caster, targetId, crow, wirePos, element, weaponTargetEffect ?? string.Empty, weaponTargBodyEffect ?? string.Empty, ranged, delay));
        }

        IEnumerator PlainHit(Transform caster, int targetId, int crow, Vector3? wirePos, int element, string weaponTargetEffect, string weaponTargBodyEffect, bool ranged, float delay)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (caster == null) yield break;
            Vector3? at = TargetPosition(targetId, crow, wirePos);
            if (!at.HasValue) yield break;

            Transform targetRoot = TargetTransform(targetId, crow);
            string spark = RanCharEffects.StrikeElement(element);
            string ambient = RanCharEffects.EgpFor("strAMBIENT_EFFECT");
            // A hit by our own character opens the local window for the spawns below, when
            // ownership is tracked.
            bool mine = TracksLocalFx && (IsOn(caster, player) || (PlayerMovement.LocalPlayer != null && IsOn(caster, PlayerMovement.LocalPlayer.transform)));
            if (mine) localFxFrame = Time.frameCount;

            // Melee draws the weapon's target effect, or the element spark, at the caster's hand.
            // Ranged draws the spark 15 units up at the target and the weapon's body effect on it.
            if (!ranged)
            {
                string hit = !string.IsNullOrEmpty(weaponTargetEffect) ? weaponTargetEffect : spark;
                if (!string.IsNullOrEmpty(hit)) SpawnOneShot(hit, WeaponPoint(caster, at.Value), null);
                if (!string.IsNullOrEmpty(ambient) && targetRoot != null) SpawnOneShot(ambient, at.Value, targetRoot);
            }
            else
            {
                if (!string.IsNullOrEmpty(spark)) SpawnOneShot(spark, at.Value + Vector3.up * StrikeHeight, null);
                if (!string.IsNullOrEmpty(weaponTargBodyEffect) && targetRoot != null) SpawnOneShot(weaponTargBodyEffect, at.Value, targetRoot);
                if (!string.IsNullOrEmpty(ambient) && targetRoot != null) SpawnOneShot(ambient, at.Value, targetRoot);
            }

            if (mine) localFxFrame = -1;
        }

        // ---- Placement

        void PlayAt(RanSkillTable.EffectGroup group, int element, int beat, Vector3 position, Transform attachTo, RanSkillTable.Skill skill = null, Transform travelTarget = null, Quaternion? rotation = null, int strikeStep = -1)
        {
            if (group == null) return;
            bool due = group.When == beat
                || (strikeStep >= 0 && group.When == RanSkillTable.TimeEffect && skill != null && skill.EffectFrame == strikeStep + 1);
            if (!due) return;
            string name = ElementName(group, element);
            if (name == null) return;
            GameObject go = Spawn(name, position, attachTo, skill, travelTarget);
            // Rotation applies only to loose effects. Attached ones keep the placement Spawn gives
            // them.
            if (go != null && rotation.HasValue && attachTo == null) go.transform.rotation = rotation.Value;
        }

        static float ThetaYFromDirection(Vector3 direction)
        {
            return ThetaYFromDirection(direction, XAxis);
        }

        /// <summary>
        /// Returns, in radians, the yaw of direction in the flat plane measured from origin,
        /// negated when z is positive. Example: direction (0,0,1) from the X axis gives acos(0) =
        /// π/2, negated to -π/2, which callers turn into -90 degrees. Zero lengths become 0.001 to
        /// avoid dividing by zero.
        /// </summary>
        static float ThetaYFromDirection(Vector3 direction, Vector3 origin)
        {
            float originLen = Mathf.Sqrt(origin.x * origin.x + origin.z * origin.z);
            if (originLen == 0f) originLen = 0.001f;
            float originAngle = Mathf.Acos(Mathf.Clamp(origin.x / originLen, -1f, 1f));
            if (origin.z > 0f) originAngle = -originAngle;

            Vector3 turned = Quaternion.Euler(0f, -originAngle * Mathf.Rad2Deg, 0f) * direction;
            float turnedLen = Mathf.Sqrt(turned.x * turned.x + turned.z * turned.z);
            if (turnedLen == 0f) turnedLen = 0.001f;
            float angle = Mathf.Acos(Mathf.Clamp(turned.x / turnedLen, -1f, 1f));
            if (turned.z > 0f) angle = -angle;
            return angle;
        }

        /// <summary>
        /// Target-zone effects turn to face the caster, or +X without one. PosStrike groups are
        /// raised to strike height.
        /// </summary>
        void TargetZonePlacement(RanSkillTable.EffectGroup group, Vector3 targetBase, out Vector3 position, out Quaternion rotation, Transform caster = null)
        {
            Transform who = caster != null ? caster : player;
            Vector3 toCaster = who != null ? who.position - targetBase : Vector3.right;
            rotation = Quaternion.Euler(0f, ThetaYFromDirection(toCaster) * Mathf.Rad2Deg, 0f);
            position = group != null && group.Pos == RanSkillTable.PosStrike ? targetBase + Vector3.up * StrikeHeight : targetBase;
        }

        /// <summary>
        /// PosStrike groups sit at the hand with no rotation. Others sit at the feet turned -90
        /// degrees from the caster's facing, and no caster gives the origin.
        /// </summary>
        void SelfZonePlacement(RanSkillTable.EffectGroup group, out Vector3 position, out Quaternion rotation, Transform caster = null)
        {
            Transform who = caster != null ? caster : player;
            if (who == null)
            {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return;
            }
            if (group != null && group.Pos == RanSkillTable.PosStrike)
            {
                position = WeaponPoint(who);
                rotation = Quaternion.identity;
                return;
            }
            position = who.position;
            rotation = who.rotation * Quaternion.Euler(0f, -90f, 0f);
        }

        /// <summary>
        /// Without a caster this returns the origin. A PosStrike group anchors at the hand;
        /// anything else anchors at the feet.
        /// </summary>
        Vector3 CasterAnchor(RanSkillTable.EffectGroup group = null, Transform caster = null)
        {
            Transform who = caster != null ? caster : player;
            if (who == null) return Vector3.zero;
            if (group != null && group.Pos == RanSkillTable.PosStrike) return WeaponPoint(who);
            return who.position;
        }

        /// <summary>
        /// Returns the right-hand bone nearest an aim point, placed toward the target's strike
        /// height or 100 units ahead. If no hand bone is found, it returns a point 60% up the
        /// character. For example, a height of 20 gives 12 units above the feet.
        /// </summary>
        Vector3 WeaponPoint(Transform caster = null, Vector3? aimAt = null)
        {
            Transform who = caster != null ? caster : player;
            if (who == null) return Vector3.zero;

            Vector3 aimPoint;
            if (aimAt.HasValue)
            {
                Vector3 d = aimAt.Value + Vector3.up * StrikeHeight - who.position;
                float len = d.magnitude;
                // The aim point is ten times the offset to the raised target, which keeps the same
                // direction. A target at the caster's own position falls back to aiming ahead.
                aimPoint = len > 0.0001f ? who.position + d / len * len * 10f : who.position + who.forward * 100f;
            }
            else
            {
                aimPoint = who.position + who.forward * 100f;
            }

            bool armed = RanWeaponSubtype.EquippedRangedWeapon() != null || GameSession.WeaponMid > 0;
            Transform bone = StrikeBone(who, armed, aimPoint);
            if (bone != null) return bone.position;
            return who.position + Vector3.up * (playerHeight * 0.6f);
        }

        /// <summary>
        /// Searches the first child's hierarchy for listed hand bone names, ignoring case, and
        /// keeps the one closest to the aim point. Unarmed characters also accept right finger
        /// bones.
        /// </summary>
        static Transform StrikeBone(Transform who, bool rightHandArmed, Vector3 aimPoint)
        {
            Transform root = who.childCount > 0 ? who.GetChild(0) : who;
            string[] names = rightHandArmed
                ? new[] { "bip01_r_hand", "bip001_r_hand", "r_hand" }
                : new[] { "bip01_r_hand", "bip001_r_hand", "r_hand", "bip01_r_finger0", "bip001_r_finger0" };
            Transform best = null;
            float bestSq = float.MaxValue;
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
            {
                string lower = bone.name.ToLowerInvariant();
                if (Array.IndexOf(names, lower) < 0) continue;
                float sq = (bone.position - aimPoint).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = bone;
                }
            }
            return best;
        }

        // ---- Elements

        static int ElementOf(RanSkillTable.Skill skill)
        {
            if (skill == null || skill.Element != 9) return 0;
            return LocalWeaponElement();
        }

        static int ElementOf(RanSkillTable.Skill skill, int weaponElement)
        {
            // Keeps the weapon element only for element-9 skills and only when it is between 1 and
            // 8. Anything else gives 0.
            if (skill == null || skill.Element != 9 || weaponElement <= 0 || weaponElement >= 9) return 0;
            return weaponElement;
        }

        /// <summary>
        /// Reads the blow of the equipped weapon, then of the item held in slot 6 if the weapon has
        /// none. Any exception while reading yields 0.
        /// </summary>
        static int LocalWeaponElement()
        {
            try
            {
                int blow = BlowOf(GameSession.WeaponMid, GameSession.WeaponSid);
                if (blow == 0)
                {
                    GameSession.OwnedItem held = GameSession.HeldAt(6);
                    if (held.Count > 0) blow = BlowOf(held.MainId, held.SubId);
                }
                return blow != 0 ? RanCharEffects.ElementOfBlow(blow) : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        static int BlowOf(int mid, int sid)
        {
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            if (item == null || item.StateBlow == null) return 0;
            return item.StateBlow.Type;
        }

        /// <summary>
        /// Returns the group's name for the element. A non-zero element whose own prefab or body
        /// map entry is absent falls back to the slot-0 name and logs once. A variant whose name
        /// matches slot 0 is returned unchecked.
        /// </summary>
        static string ElementName(RanSkillTable.EffectGroup group, int element)
        {
            if (group == null) return null;
            string name = group.For(element);
            if (name == null || element == 0 || element == 9) return name;
            string spirit = group.For(0);
            if (spirit == null || string.Equals(name.Trim(), spirit.Trim(), StringComparison.OrdinalIgnoreCase)) return name;
            try
            {
                string resource = ResourceName(name);
                // With effects turned off or content not yet ready, the variant is kept as
                // present, so a load that cannot be judged yet does not force the fallback.
                bool present = name.EndsWith(".effskin_a", StringComparison.OrdinalIgnoreCase)
                    ? EffSkinMap.ContainsKey(resource)
                    : RanSkillFxOption.Effective == RanSkillFxOption.Mode.None || LoadEffectPrefab(resource) != null || !RanMapBundles.ContentReady;
                if (present) return name;
                if (reportedElementFallback.Add(resource))
                    Debug.Log(string.Format("[SkillFX] element variant '{0}' (element {1}) is not in this build - ", resource, element)
                        + "playing the SPIRIT slot '" + ResourceName(spirit) + "'. Include every element slot in RAN Mobile > Build Skill Effects to get it.");
                return spirit;
            }
            catch (Exception)
            {
                return spirit;
            }
        }

        // ---- Spawning

        GameObject SpawnTravelling(string effectName, Vector3 launchAt, Quaternion launchRotation, Vector3 landAt, Transform targetRoot, RanSkillTable.Skill skill)
        {
            GameObject go = Spawn(effectName, launchAt, null, skill, targetRoot);
            if (go == null) return null;
            RanEffectTravel travel = go.GetComponent<RanEffectTravel>();
            go.transform.rotation = travel != null && travel.Flies ? Quaternion.identity : launchRotation;
            if (travel != null) travel.Launch(launchAt, landAt, travel.Follows ? targetRoot : null);
            else go.transform.position = launchAt;
            return go;
        }

        /// <summary>
        /// Removed from `live` so Update never pools it. The caller owns the returned instance.
        /// HoldOpen changes its looping parts, and an attached one is moved to the attach point's
        /// origin.
        /// </summary>
        public GameObject SpawnHeld(string effectName, Vector3 position, Transform attachTo, RanSkillTable.Skill skill)
        {
            GameObject go = Spawn(effectName, position, attachTo, skill, null);
            if (go == null) return null;
            if (attachTo != null) go.transform.localPosition = Vector3.zero;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(live[i].Instance, go))
                {
                    live.RemoveAt(i);
                    break;
                }
            }
            HoldOpen(go);
            return go;
        }

        public GameObject SpawnOneShot(string effectName, Vector3 position, Transform attachTo)
        {
            return Spawn(effectName, position, attachTo, null, null);
        }

        /// <summary>
        /// 504 is the sum of the six bits tested below (8 through 256), so a hit carrying none of
        /// them, or a victim of another kind, draws nothing.
        /// </summary>
        public void PlayHoldout(int victimId, int victimCrow, int attackerId, int attackerCrow, int damageFlags)
        {
            if ((damageFlags & 504) == 0 || (victimCrow != CrowPc && victimCrow != CrowMob)) return;

            Vector3? at = TargetPosition(victimId, victimCrow);
            if (!at.HasValue) return;
            Vector3? from = TargetPosition(attackerId, attackerCrow);
            Quaternion facing = Quaternion.Euler(0f, ThetaYFromDirection(from.HasValue ? from.Value - at.Value : Vector3.right) * Mathf.Rad2Deg, 0f);

            IEnumerable<RanBuffClient.Fact> facts;
            if (victimCrow == CrowMob) facts = RanBuffClient.CrowFactsOf(victimId);
            else if (victimId == GameSession.ChaNum) facts = RanBuffClient.Facts;
            else facts = RanBuffClient.RemoteFactsOf(victimId).Select(kv => kv.Value);

            foreach (RanBuffClient.Fact fact in facts)
            {
                if (fact == null || fact.MainId < 0) continue;
                RanSkillTable.Skill skill = fact.Skill;
                if (skill == null || skill.Effects == null || string.IsNullOrEmpty(skill.Effects.Holdout)) continue;

                bool held = false;
                // The row loop stops at the first held row whose type's bit is in the flags. Rows
                // of other types set nothing.
                for (int row = 0; row < skill.Specs.Length && !held; row++)
                {
                    if (!fact.HoldsSpecRow(skill, row)) continue;
                    switch (skill.Specs[row].Item1)
                    {
                        case 21: held = (damageFlags & 8) != 0; break;
                        case 22: held = (damageFlags & 16) != 0; break;
                        case 23: held = (damageFlags & 32) != 0; break;
                        case 24: held = (damageFlags & 64) != 0; break;
                        case 31: held = (damageFlags & 128) != 0; break;
                        case 45: held = (damageFlags & 256) != 0; break;
                    }
                }
                if (!held) continue;
                GameObject go = SpawnOneShot(skill.Effects.Holdout, at.Value, null);
                if (go != null) go.transform.rotation = facing;
            }
        }

        /// <summary>
        /// Drawn 10 units above the target and turned toward the attacker, or toward +X when the
        /// attacker is not found.
        /// </summary>
        public void PlayCrushingBlow(int targetId, int targetCrow, int attackerId, int attackerCrow)
        {
            string name = RanCharEffects.EgpFor("strCRUSHING_BLOW_EFFECT");
            if (string.IsNullOrEmpty(name)) return;
            Vector3? at = TargetPosition(targetId, targetCrow);
            if (!at.HasValue) return;
            GameObject go = SpawnOneShot(name, at.Value + Vector3.up * 10f, null);
            if (go == null) return;
            Vector3? from = TargetPosition(attackerId, attackerCrow);
            Vector3 d = from.HasValue ? from.Value - at.Value : Vector3.right;
            go.transform.rotation = Quaternion.Euler(0f, ThetaYFromDirection(d) * Mathf.Rad2Deg, 0f);
        }

        /// <summary>
        /// Sets bit 65536 on every looping part and gives parts without a group lifetime one cycle,
        /// at least 0.25 seconds.
        /// </summary>
        static void HoldOpen(GameObject go)
        {
            foreach (RanLoopingEffect loop in go.GetComponentsInChildren<RanLoopingEffect>(true))
            {
                loop.GroupFlag |= 65536u;
                if (loop.GroupLifeTime <= 0f) loop.GroupLifeTime = Mathf.Max(0.25f, loop.CycleTime);
            }
        }

        /// <summary>
        /// The common path for every effect: decide whether it may show, resolve body effects
        /// through the skin map, pass lazy-content admission, load the prefab, take a pooled
        /// instance, place it, and record its release time. Null means nothing was drawn.
        /// </summary>
        GameObject Spawn(string effectName, Vector3 position, Transform attachTo, RanSkillTable.Skill skill, Transform travelTarget = null)
        {
            string resource = ResourceName(effectName);
            bool onBone = false;
            bool bodyEffect = effectName.EndsWith(".effskin_a", StringComparison.OrdinalIgnoreCase);
            RanSkillFxOption.Mode mode = RanSkillFxOption.Effective;
            bool shown = mode == RanSkillFxOption.Mode.All
                || (mode != RanSkillFxOption.Mode.None && MineFx(attachTo != null ? attachTo : bodyEffect ? player : null, travelTarget));
            if (!shown)
            {
                RanRuntimeCounters.Inc(RanCounter.FxHidden, null);
                return null;
            }

            if (bodyEffect)
            {
                BodyEffect body;
                if (!EffSkinMap.TryGetValue(resource, out body))
                {
                    if (reportedMissing.Add(resource))
                        Debug.Log("[SkillFX] body effect '" + resource + "' is not in Effects/effskin-map - run RAN Mobile > Build Skill Effects.");
                    return null;
                }
                // Kind 15 tints the attach point's skin and kinds 18 and 1 play ghost copies. Both
                // run as coroutines and return null, because no instance is added to `live`.
                if (body.Kind == 15)
                {
                    Transform who = attachTo != null ? attachTo : player;
                    StartCoroutine(TintSkin(who, body.Tint, Mathf.Max(0.1f, body.FullTime)));
                    return null;
                }
                if (body.Kind == 18 || body.Kind == 1)
                {
                    Transform who = attachTo != null ? attachTo : player;
                    StartCoroutine(RanGhostEffect.Play(this, who, body.Copies, body.Interval, body.Tint.a));
                    return null;
                }
                // Other body effects attach to the bone for their piece when one is found,
                // otherwise to the attach point or our character. The map's prefab name replaces
                // the resource.
                Transform bone = BoneForPiece(attachTo != null ? attachTo : player, body.Piece);
                if (bone != null)
                {
                    attachTo = bone;
                    onBone = true;
                }
                resource = body.Egp;
            }

            // Admission comes after the option check and bone lookup, so the cap is judged against
            // the final attach point.
            if (RanLazyContent.Enabled && !LiteAdmitSpawn(attachTo, travelTarget)) return null;

            GameObject prefab = LoadEffectPrefab(resource);
            if (prefab == null)
            {
                if (reportedMissing.Add(resource))
                {
                    string by = skill != null ? " (first asked for by '" + skill.Name + "')" : "";
                    Debug.Log("[SkillFX] no prefab Effects/" + resource + by + " - the .egp has not been converted yet.");
                }
                return null;
            }

            // Loose effects are parented under this component so they are cleared with the world
            // root.
            GameObject go = Acquire(prefab, attachTo != null ? attachTo : transform);
            RanFxLevel.Scale(go, RanFxLevel.Density);
            go.name = resource;
            if (onBone)
            {
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
            }
            else if (attachTo != null)
            {
                float height = playerHeight;
                if (attachTo != player && net != null)
                {
                    WorldNet.MobClickTarget click = attachTo.GetComponentInChildren<WorldNet.MobClickTarget>();
                    if (click != null) height = net.MobBodyHeight(click.GaeaId);
                }
                // Effects attached to a body sit 55% up it. A monster's height comes from the net
                // by its click target's id; our character and other bodies use playerHeight.
                go.transform.localPosition = new Vector3(0f, height * 0.55f, 0f);
            }
            else
            {
                go.transform.position = position;
            }

            RanEffectTravel travel = go.GetComponent<RanEffectTravel>();
            // Non-flying followers on loose effects are launched in place so they track the travel
            // target.
            if (travel != null && attachTo == null && travel.Follows && !travel.Flies)
                travel.Launch(position, position, travelTarget);

            float life = Lifetime(go);
            live.Add(new LiveEffect { Instance = go, Prefab = prefab, ReleaseAt = Time.time + life });
            return go;
        }

        // ---- Diagnostics

        static void ReportShaderSupport()
        {
            if (reportedShader) return;
            reportedShader = true;
            Shader ran = Shader.Find("RAN/Effect");
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
            var pipeline = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            Debug.Log(string.Format("[SkillFX] shader check: 'RAN/Effect' found={0} ", ran != null)
                + "supported=" + (ran != null ? ran.isSupported.ToString() : "n/a") + " "
                + string.Format("passes={0} | ", ran != null ? new Material(ran).passCount : -1)
                + string.Format("'URP/Unlit' found={0} ", unlit != null)
                + "supported=" + (unlit != null ? unlit.isSupported.ToString() : "n/a")
                + " | active pipeline='" + (pipeline != null ? pipeline.GetType().Name : "built-in") + "'");
        }

        /// <summary>
        /// Logs each renderer's material once. It gives the texture's alpha range when the texture
        /// is readable, and blend values, or -1 where a property is absent.
        /// </summary>
        static void ReportParts(GameObject instance, string resource)
        {
            if (instance == null) return;
            var seenMaterials = new HashSet<Material>();
            foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
            {
                Material mat = r.sharedMaterial;
                if (mat == null)
                {
                    Debug.Log("[SkillFX]   " + resource + "/" + r.gameObject.name + " (" + r.GetType().Name + "): NO MATERIAL - draws with Unity's default, which is a plain white quad.");
                    continue;
                }
                if (!seenMaterials.Add(mat)) continue;

                Texture tex = mat.HasProperty(BaseMapId) ? mat.GetTexture(BaseMapId) : mat.mainTexture;
                string alpha = "unreadable";
                Texture2D tex2d = tex as Texture2D;
                if (tex2d != null && tex2d.isReadable)
                {
                    try
                    {
                        Color32[] pixels = tex2d.GetPixels32();
                        byte min = 255;
                        byte max = 0;
                        foreach (Color32 px in pixels)
                        {
                            if (px.a < min) min = px.a;
                            if (px.a > max) max = px.a;
                        }
                        alpha = string.Format("{0}..{1}", min, max);
                    }
                    catch (Exception e)
                    {
                        alpha = "unreadable (" + e.GetType().Name + ")";
                    }
                }
                float src = mat.HasProperty("_SrcBlend") ? mat.GetFloat("_SrcBlend") : -1f;
                float dst = mat.HasProperty("_DstBlend") ? mat.GetFloat("_DstBlend") : -1f;
                float op = mat.HasProperty("_BlendOp") ? mat.GetFloat("_BlendOp") : -1f;
                float alphaRef = mat.HasProperty("_AlphaRef") ? mat.GetFloat("_AlphaRef") : -1f;
                float scale = mat.HasProperty("_ColorScale") ? mat.GetFloat("_ColorScale") : -1f;
                Debug.Log("[SkillFX]   " + resource + "/" + r.gameObject.name + " (" + r.GetType().Name + "): mat '" + mat.name
                    + "' shader '" + (mat.shader != null ? mat.shader.name : "<none>")
                    + "' | _BaseMap '" + (tex != null ? tex.name : "<NONE - draws opaque white>") + "' "
                    + (tex != null ? string.Format("{0}x{1}", tex.width, tex.height) : "")
                    + " alpha " + alpha + " | "
                    + string.Format("blend {0}/{1} op {2} scale {3:F0} alphaRef {4:F4}", (int)src, (int)dst, (int)op, scale, alphaRef));
            }
        }

        IEnumerator ReportWhenOpen(GameObject instance, string resource)
        {
            // Each resource is reported at most once per process, with ReportParts first.
            if (!reportedOpen.Add(resource)) yield break;
            ReportParts(instance, resource);

            Bounds peak = new Bounds(instance != null ? instance.transform.position : Vector3.zero, Vector3.zero);
            float peakAlpha = 0f;
            float peakScale = 0f;
            int drawn = 0;
            int seen = 0;
            int inFrustum = 0;
            int total = 0;
            int noTexture = 0;
            string shaderName = "?";
            string layerName = "?";
            string blend = "?";
            int queue = -1;
            var probe = new MaterialPropertyBlock();
            var untextured = new HashSet<string>();
            // Sampled for the instance's lifetime clamped between 1 and 3 seconds. For example, a
            // 0.5s effect is watched for 1s and a 5s effect for 3s.
            float until = Time.time + Mathf.Min(3f, Mathf.Max(1f, Lifetime(instance)));

            while (Time.time < until && instance != null)
            {
                yield return null;
                if (instance == null) break;

                Camera cam = Camera.main;
                Plane[] planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;
                // Counts are reset each frame, so the report shows the last frame seen. Bounds,
                // scale and alpha are peaks across the whole wait.
                drawn = 0;
                seen = 0;
                inFrustum = 0;
                total = 0;
                foreach (Renderer r in instance.GetComponentsInChildren<Renderer>(true))
                {
                    total++;
                    if (!r.enabled) continue;
                    drawn++;
                    peak.Encapsulate(r.bounds);
                    peakScale = Mathf.Max(peakScale, r.transform.lossyScale.magnitude);
                    if (r.isVisible) seen++;
                    if (planes != null && GeometryUtility.TestPlanesAABB(planes, r.bounds)) inFrustum++;

                    Material mat = r.sharedMaterial;
                    if (mat != null)
                    {
                        shaderName = mat.shader != null ? mat.shader.name : "<no shader>";
                        layerName = LayerMask.LayerToName(r.gameObject.layer);
                        queue = mat.renderQueue;
                        if (mat.HasProperty("_SrcBlend") && mat.HasProperty("_DstBlend"))
                            blend = string.Format("{0}/{1}", (int)mat.GetFloat("_SrcBlend"), (int)mat.GetFloat("_DstBlend"));
                        Texture tex = mat.HasProperty(BaseMapId) ? mat.GetTexture(BaseMapId) : mat.mainTexture;
                        if (tex == null && untextured.Add(r.gameObject.name)) noTexture++;
                    }

                    r.GetPropertyBlock(probe);
                    if (!probe.isEmpty)
                    {
                        peakAlpha = Mathf.Max(peakAlpha, probe.GetColor(BaseColorId).a);
                        peakAlpha = Mathf.Max(peakAlpha, probe.GetColor(ColorId).a);
                    }
                }
            }

            Camera main = Camera.main;
            float distance = main != null && instance != null ? Vector3.Distance(main.transform.position, peak.center) : -1f;
            ReportShaderSupport();
            Debug.Log("[SkillFX] " + resource + " once open: "
                + string.Format("size {0} at {1}, scale {2:F2} | ", peak.size, peak.center, peakScale)
                + string.Format("renderers {0}/{1} enabled, {2} in frustum, {3} drawn | ", drawn, total, inFrustum, seen)
                + string.Format("applied alpha {0:F2} | shader '{1}' queue {2} ", peakAlpha, shaderName, queue)
                + "blend " + blend + " | layer '" + layerName + "' | "
                + (noTexture == 0 ? "every part textured" : string.Format("{0} part(s) draw white for want of a texture: ", noTexture) + string.Join(", ", untextured))
                + " | " + string.Format("{0:F0} units from camera (character ~{1:F0} tall)", distance, playerHeight));
        }

        // ---- Carried effects and body effects

        static Dictionary<string, Flight> FlightMap
        {
            get
            {
                // Each line is "name|carried|flags|radius", trimmed, with '#' comments and blank
                // lines skipped. Short lines are ignored, the first line for a name wins, and
                // fields that fail to parse are stored as 0.
                if (flightMap != null) return flightMap;
                flightMap = new Dictionary<string, Flight>(StringComparer.OrdinalIgnoreCase);
                TextAsset map = RanMapBundles.Load<TextAsset>("Effects/movetarget-map");
                if (map == null) return flightMap;
                foreach (string raw in map.text.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] parts = line.Split('|');
                    if (parts.Length < 4 || flightMap.ContainsKey(parts[0])) continue;
                    uint flags;
                    uint.TryParse(parts[2], out flags);
                    float radius;
                    float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out radius);
                    flightMap[parts[0]] = new Flight { Carried = parts[1], Flags = flags, Radius = radius };
                }
                return flightMap;
            }
        }

        /// <summary>
        /// Applies the same visibility rule as Spawn, looks up the carried effect for this carrier,
        /// and fires it as a projectile. The duration is the prefab's lifetime with a 0.6s
        /// fallback, at least 0.15s.
        /// </summary>
        void FireFlight(string carrier, Vector3 from, int targetGaeaId, Transform target, Vector3 targetSpot)
        {
            RanSkillFxOption.Mode mode = RanSkillFxOption.Effective;
            bool shown = mode == RanSkillFxOption.Mode.All
                || (mode != RanSkillFxOption.Mode.None && MineFx(null, target));
            if (!shown)
            {
                RanRuntimeCounters.Inc(RanCounter.FxHidden, null);
                return;
            }

            Flight flight;
            if (!FlightMap.TryGetValue(carrier, out flight)) return;
            GameObject prefab = RanMapBundles.Load<GameObject>("Effects/" + flight.Carried);
            if (prefab == null)
            {
                if (reportedMissing.Add(flight.Carried))
                    Debug.Log("[SkillFX] '" + carrier + "' carries '" + flight.Carried + "' to the target, but that effect has no prefab yet.");
                return;
            }
            float duration = Mathf.Max(0.15f, Lifetime(prefab, 0.6f));
            RanProjectile.Fire(prefab, from, target, targetSpot, duration, playerHeight * 0.5f, Color.white, Color.white);
            Debug.Log(string.Format("[SkillFX] '{0}' fired '{1}' at mob {2}.", carrier, flight.Carried, targetGaeaId));
        }

        static Dictionary<string, BodyEffect> EffSkinMap
        {
            get
            {
                // Each line is "name|piece|kind|data". Lines whose piece or kind do not parse, or
                // whose name is repeated, are skipped. The data field is read according to kind.
                if (effSkinMap != null) return effSkinMap;
                effSkinMap = new Dictionary<string, BodyEffect>(StringComparer.OrdinalIgnoreCase);
                TextAsset map = RanMapBundles.Load<TextAsset>("Effects/effskin-map");
                if (map == null)
                {
                    Debug.LogWarning("[SkillFX] no Effects/effskin-map - the character-attached effects (hand glows, body auras) will not play. Run RAN Mobile > Build Skill Effects.");
                    return effSkinMap;
                }
                foreach (string raw in map.text.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] parts = line.Split('|');
                    int piece, kind;
                    if (parts.Length < 4 || !int.TryParse(parts[1], out piece) || !int.TryParse(parts[2], out kind) || effSkinMap.ContainsKey(parts[0]))
                        continue;

                    var body = new BodyEffect { Piece = piece, Kind = kind };
                    if (kind == 15)
                    {
                        string[] v = parts[3].Split(',');
                        float r, g, b, a, fullTime;
                        if (v.Length >= 5
                            && float.TryParse(v[0], NumberStyles.Float, Culture, out r)
                            && float.TryParse(v[1], NumberStyles.Float, Culture, out g)
                            && float.TryParse(v[2], NumberStyles.Float, Culture, out b)
                            && float.TryParse(v[3], NumberStyles.Float, Culture, out a)
                            && float.TryParse(v[4], NumberStyles.Float, Culture, out fullTime))
                        {
                            body.Tint = new Color(r, g, b, a);
                            // A positive full time below 1e-30 is replaced by the integer its bits
                            // hold.
                            if (fullTime > 0f && fullTime < 1e-30f)
                                fullTime = BitConverter.ToInt32(BitConverter.GetBytes(fullTime), 0);
                            body.FullTime = fullTime;
                        }
                    }
                    else if (kind == 18 || kind == 1)
                    {
                        string[] v = parts[3].Split(',');
                        int copies;
                        float interval, alpha;
                        if (v.Length >= 3
                            && int.TryParse(v[0], out copies)
                            && float.TryParse(v[1], NumberStyles.Float, Culture, out interval)
                            && float.TryParse(v[2], NumberStyles.Float, Culture, out alpha))
                        {
                            body.Copies = copies;
                            body.Interval = interval;
                            body.Tint = new Color(1f, 1f, 1f, alpha);
                        }
                    }
                    else
                    {
                        body.Egp = parts[3];
                    }
                    effSkinMap[parts[0]] = body;
                }
                return effSkinMap;
            }
        }

        /// <summary>
        /// Blends every skinned mesh toward the tint, weighted by the tint's alpha, then restores
        /// it. Example: fullTime 0.2 gives a hold of 0.35 (the minimum), fading in over 0.2s,
        /// holding until 0.55s, fading out by 0.75s.
        /// </summary>
        IEnumerator TintSkin(Transform who, Color tint, float fullTime)
        {
            if (who == null) yield break;
            SkinnedMeshRenderer[] skin = who.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skin.Length == 0) yield break;

            var block = new MaterialPropertyBlock();
            var before = new Color?[skin.Length];
            for (int i = 0; i < skin.Length; i++)
            {
                if (skin[i] == null) continue;
                skin[i].GetPropertyBlock(block);
                // The prior colour is kept so it can be put back. Renderers that had none get
                // their property block cleared at the end.
                before[i] = block.HasColor(SkinColorId) ? block.GetColor(SkinColorId)
                    : block.HasColor(SkinColorLegacyId) ? block.GetColor(SkinColorLegacyId) : (Color?)null;
            }

            float hold = Mathf.Max(fullTime, 0.35f);
            float total = fullTime + hold + fullTime;
            for (float t = 0f; t < total; t += Time.deltaTime)
            {
                float weight = t < fullTime ? t / fullTime
                    : t < fullTime + hold ? 1f
                    : Mathf.Max(0f, 1f - (t - fullTime - hold) / fullTime);
                for (int i = 0; i < skin.Length; i++)
                {
                    SkinnedMeshRenderer r = skin[i];
                    if (r == null) continue;
                    Color c = Color.Lerp(before[i] ?? Color.white, tint, weight * tint.a);
                    r.GetPropertyBlock(block);
                    block.SetColor(SkinColorId, c);
                    block.SetColor(SkinColorLegacyId, c);
                    r.SetPropertyBlock(block);
                }
                yield return null;
            }

            for (int i = 0; i < skin.Length; i++)
            {
                SkinnedMeshRenderer r = skin[i];
                if (r == null) continue;
                if (!before[i].HasValue)
                {
                    r.SetPropertyBlock(null);
                }
                else
                {
                    r.GetPropertyBlock(block);
                    block.SetColor(SkinColorId, before[i].Value);
                    block.SetColor(SkinColorLegacyId, before[i].Value);
                    r.SetPropertyBlock(block);
                }
            }
        }

        /// <summary>
        /// Maps a piece number to a named bone and finds it case-insensitively in the owner's
        /// hierarchy. Unlisted pieces, or a missing bone, return null and Spawn attaches to the
        /// owner instead.
        /// </summary>
        static Transform BoneForPiece(Transform owner, int piece)
        {
            if (owner == null) return null;
            string boneName;
            switch (piece)
            {
                case 0:
                case 7:
                case 8:
                    boneName = "Bip01_Head";
                    break;
                case 1:
                    boneName = "Bip01_Spine2";
                    break;
                case 2:
                case 9:
                    boneName = "Bip01_Pelvis";
                    break;
                case 3:
                case 4:
                    boneName = "Bip01_R_Hand";
                    break;
                case 5:
                    boneName = "Bip01_L_Hand";
                    break;
                case 6:
                    boneName = "Bip01_R_Foot";
                    break;
                case 10:
                    boneName = "Bip01_Spine1";
                    break;
                default:
                    return null;
            }
            foreach (Transform bone in owner.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(bone.name, boneName, StringComparison.OrdinalIgnoreCase)) return bone;
            }
            return null;
        }

        // ---- Prefab cache and instance pool

        static string ResourceName(string effectFile)
        {
            effectFile = effectFile.Trim();
            int dot = effectFile.LastIndexOf('.');
            if (dot <= 0) return effectFile;
            return effectFile.Substring(0, dot);
        }

        /// <summary>
        /// Moves a name to the front of the recency list. The node is removed first only if it is
        /// still in the list.
        /// </summary>
        static void TouchPrefab(string resource)
        {
            LinkedListNode<string> node;
            if (prefabNodes.TryGetValue(resource, out node))
            {
                if (node.List == prefabOrder) prefabOrder.Remove(node);
                prefabOrder.AddFirst(node);
                return;
            }
            prefabNodes[resource] = prefabOrder.AddFirst(resource);
        }

        /// <summary>
        /// Evicts from the least recently used end until 256 names remain. Pooled instances are not
        /// affected.
        /// </summary>
        static void TrimPrefabCache()
        {
            while (prefabOrder.Count > MaxCachedPrefabs)
            {
                LinkedListNode<string> oldest = prefabOrder.Last;
                prefabOrder.RemoveLast();
                prefabNodes.Remove(oldest.Value);
                prefabCache.Remove(oldest.Value);
            }
        }

        /// <summary>
        /// Clears all three cache structures together so none of them holds a name the others lack.
        /// </summary>
        public static void FlushPrefabCache()
        {
            int count = prefabCache.Count;
            prefabCache.Clear();
            prefabOrder.Clear();
            prefabNodes.Clear();
            if (count > 0)
                Debug.Log(string.Format("[SkillFX] Released {0} cached effect prefab reference(s) on teardown.", count));
        }

        /// <summary>
        /// A missing prefab is cached as null only once content is ready, so a miss before then is
        /// retried on the next spawn.
        /// </summary>
        static GameObject LoadEffectPrefab(string resource)
        {
            GameObject cached;
            if (prefabCache.TryGetValue(resource, out cached))
            {
                TouchPrefab(resource);
                return cached;
            }
            GameObject prefab = RanMapBundles.Load<GameObject>("Effects/" + resource);
            if (prefab != null || RanMapBundles.ContentReady)
            {
                prefabCache[resource] = prefab;
                TouchPrefab(resource);
                TrimPrefabCache();
            }
            return prefab;
        }

        /// <summary>
        /// Reuses a pooled instance if one is still alive, skipping destroyed ones, and resets it
        /// to the prefab's local transform. Travel is disarmed before activation and emitters are
        /// restarted after it. Otherwise a new instance is created.
        /// </summary>
        GameObject Acquire(GameObject prefab, Transform parent)
        {
            Stack<GameObject> stack;
            if (pool.TryGetValue(prefab, out stack))
            {
                while (stack.Count > 0)
                {
                    GameObject go = stack.Pop();
                    if (go == null) continue;
                    go.transform.SetParent(parent, false);
                    go.transform.localPosition = prefab.transform.localPosition;
                    go.transform.localRotation = prefab.transform.localRotation;
                    go.transform.localScale = prefab.transform.localScale;
                    ResetForReuse(go);
                    go.SetActive(true);
                    ResetEmittersForReuse(go);
                    return go;
                }
            }
            return Instantiate(prefab, parent);
        }

        static void ResetForReuse(GameObject instance)
        {
            RanEffectTravel travel = instance.GetComponent<RanEffectTravel>();
            if (travel != null) travel.Disarm();
        }

        static void ResetEmittersForReuse(GameObject instance)
        {
            ParticleSystem[] systems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                systems[i].Clear(true);
                if (systems[i].main.playOnAwake) systems[i].Play(true);
            }
            foreach (TrailRenderer trail in instance.GetComponentsInChildren<TrailRenderer>(true))
                trail.Clear();
        }

        /// <summary>
        /// Walks backwards so removal keeps the indexes ahead valid. Destroyed instances are
        /// dropped; expired ones are deactivated, returned under this component, and pushed onto
        /// their prefab's stack.
        /// </summary>
        void RecycleExpiredEffects()
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                LiveEffect fx = live[i];
                if (fx.Instance != null && Time.time < fx.ReleaseAt) continue;
                live.RemoveAt(i);
                if (fx.Instance == null) continue;

                fx.Instance.SetActive(false);
                fx.Instance.transform.SetParent(transform, false);
                Stack<GameObject> stack;
                if (!pool.TryGetValue(fx.Prefab, out stack))
                {
                    stack = new Stack<GameObject>();
                    pool[fx.Prefab] = stack;
                }
                stack.Push(fx.Instance);
            }
        }

        public static float Lifetime(GameObject instance)
        {
            return Lifetime(instance, FallbackLifetime);
        }

        /// <summary>
        /// Takes the longest of the instance's component cycle times, blur spans, trail times and
        /// particle duration plus maximum start lifetime. For example, a particle system of 1s with
        /// a 0.8s start lifetime gives 1.8s.
        /// </summary>
        public static float Lifetime(GameObject instance, float fallback)
        {
            float life = 0f;
            RanLoopingEffect looping = instance.GetComponent<RanLoopingEffect>();
            if (looping != null) life = looping.CycleTime;
            RanSequenceEffect sequence = instance.GetComponent<RanSequenceEffect>();
            if (sequence != null) life = Mathf.Max(life, sequence.CycleTime);
            RanGroundEffect ground = instance.GetComponent<RanGroundEffect>();
            if (ground != null) life = Mathf.Max(life, ground.CycleTime);
            RanBoltEffect bolt = instance.GetComponent<RanBoltEffect>();
            if (bolt != null) life = Mathf.Max(life, bolt.CycleTime);
            RanLightEffect light = instance.GetComponent<RanLightEffect>();
            if (light != null) life = Mathf.Max(life, light.CycleTime);
            foreach (RanBlurEffect blur in instance.GetComponentsInChildren<RanBlurEffect>(true))
                life = Mathf.Max(life, blur.BeginTime + blur.GroupLifeTime + blur.Life);
            foreach (TrailRenderer trail in instance.GetComponentsInChildren<TrailRenderer>(true))
                life = Mathf.Max(life, trail.time);
            foreach (ParticleSystem ps in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                life = Mathf.Max(life, main.duration + main.startLifetime.constantMax);
            }
            return life > 0.01f ? life : fallback;
        }
    }
}
