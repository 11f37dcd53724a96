/*
 * Drives the player's character automatically toward whatever the active quest step, travel
 * request or errand still needs. Update runs a decision pass about every 0.2 seconds. Within a
 * quest, Objective picks the first unmet requirement in the order kill, item, reach, talk, level,
 * then turn-in. Each requirement is keyed by a string, and a new key resets the per-objective
 * state through NewObjective. Walking goes through WalkTo, which repaths, detects being stuck and
 * falls back to nearer reachable points. Cross-map trips follow a breadth-first route over exit
 * gates, and static fields carry the pending quest and the bot's prior state across the map
 * reload, so the next instance resumes in Start. The bot setting is switched off while navigating,
 * switched on only for hunting, and restored from botWasRunning on Stop.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// One instance lives per loaded world; it is created by Attach and replaced when a new world
    /// is built.
    /// </summary>
    public sealed class RanQuestNavigator : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach and cleared in OnDestroy only when the destroyed component is still the
        /// registered one, so a newer instance is never wiped by an older one.
        /// </summary>
        public static RanQuestNavigator Instance { get; private set; }
        /// <summary>
        /// Raised when a quest or travel starts or stops; errands never raise it.
        /// </summary>
        public static event System.Action Changed;

        /// <summary>
        /// Stored as 1 or 0; a missing key reads as 0, so the option defaults to off.
        /// </summary>
        public const string PrefAutoNavOnTap = "Ran_Quest_AutoNavOnTap";
        /// <summary>
        /// Stop distance, in world units, used when approaching an NPC to open a conversation.
        /// </summary>
        private const float TalkRange = 70f;
        /// <summary>
        /// Seconds between re-issued MoveTo calls while a walk is in progress.
        /// </summary>
        private const float RepathEvery = 2f;
        /// <summary>
        /// Seconds without moving more than StuckDistance before a walk counts as stuck.
        /// </summary>
        private const float StuckAfter = 3f;
        private const float StuckDistance = 6f;
        /// <summary>
        /// Seconds the bot may go without a quest target before the current hunting spot is treated
        /// as empty.
        /// </summary>
        private const float SpotDryAfter = 15f;
        /// <summary>
        /// Minimum hunt leash; the bot's own range is used instead when it is larger.
        /// </summary>
        private const float HuntLeash = 400f;
        /// <summary>
        /// Seconds allowed at a gate, or after entering it, before the crossing is declared failed.
        /// </summary>
        private const float GateTimeout = 8f;
        /// <summary>
        /// Seconds one objective key may stay active outside the Hunt phase before navigation gives
        /// up.
        /// </summary>
        private const float ObjectiveTimeout = 240f;
        /// <summary>
        /// Seconds to wait for an NPC talk page before re-sending the open request.
        /// </summary>
        private const float TalkReplyTimeout = 3f;
        /// <summary>
        /// Upper bound, in seconds, on waiting for mobs to appear after a map load before resuming.
        /// </summary>
        private const float ResumeWaitForMobs = 4f;
        /// <summary>
        /// World units per map cell; quest zone coordinates and radii are given in cells.
        /// </summary>
        private const float MapCellSize = 50f;
        /// <summary>
        /// How far a requested target may drift from the current walk target before WalkTo restarts
        /// the walk.
        /// </summary>
        private const float ArriveSlop = 25f;
        /// <summary>
        /// Static so it outlives this component across a map change; set when a gate is reached and
        /// consumed by ResumeAfterBuild on the new instance. A value of -1 means nothing to resume.
        /// </summary>
        private static int pendingQuestId = -1;
        /// <summary>
        /// Bot running state captured before navigation began, carried across the map change
        /// together with pendingQuestId.
        /// </summary>
        private static bool pendingBotWasRunning;

        // -1 none, questId>=0 ทำเควสอยู่, TravelId รอเดินไปหา NPC แล้วคุย
        public const int TravelId = int.MaxValue;
        /// <summary>
        /// Travel parameters are static so a travel interrupted by a gate crossing can be restarted
        /// by the next instance from the same values.
        /// </summary>
        private static int travelCrow;
        private static int travelMap = -1;
        private static Vector3 travelPos;
        private static bool travelTalk;
        /// <summary>
        /// Errand state is separate from questId; an errand can only start while no quest or travel
        /// is running.
        /// </summary>
        private bool errandActive;
        private Vector3 errandTarget;
        private float errandStop;
        private System.Action errandArrived;
        private System.Action<string> errandFailed;

        /// <summary>
        /// Falls back to the pending id while no instance exists or none is running, so during a
        /// map change this still reports the quest in transit; it may return TravelId.
        /// </summary>
        public static int ActiveQuestId =>
            Instance != null && Instance.questId >= 0 ? Instance.questId : pendingQuestId;

        /// <summary>
        /// Tracks what the current objective is doing; the Phase value also decides whether the bot
        /// is active and whether gate auto-entry is armed.
        /// </summary>
        private enum Phase
        {
            Idle,
            Walk,      // เดินไปเป้าหมาย
            Talk,      // ถึง NPC แล้ว คุย
            Hunt,      // ตั้งบอทฆ่า
            Gate,      // ข้ามแมพ
        }

        /// <summary>
        /// The setter writes and saves PlayerPrefs immediately.
        /// </summary>
        public static bool AutoNavOnTap
        {
            get => PlayerPrefs.GetInt(PrefAutoNavOnTap, 0) != 0;
            set { PlayerPrefs.SetInt(PrefAutoNavOnTap, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Also true during a travel, since TravelId is non-negative.
        /// </summary>
        public bool IsRunning => questId >= 0;

        public int QuestId => questId;

        // ---- ฟิลด์ ----
        private Transform player;
        /// <summary>
        /// Null when Attach received no player; Begin, BeginTravel and BeginErrand all refuse to
        /// run in that case.
        /// </summary>
        private PlayerMovement movement;
        private RanAutoBot bot;
        private WorldNet net;

        /// <summary>
        /// -1 when idle, a quest id while questing, or TravelId during a travel.
        /// </summary>
        private int questId = -1;
        /// <summary>
        /// Restored into RanBotSettings.Running by Stop, so navigation leaves the bot as it found
        /// it.
        /// </summary>
        private bool botWasRunning;
        private Phase phase;
        /// <summary>
        /// Composite keys such as "kill:&lt;step&gt;:&lt;mob&gt;" identify the current requirement;
        /// whenever the key a handler computes differs, NewObjective resets the per-objective
        /// state.
        /// </summary>
        private string objectiveKey = string.Empty;   // รหัสขั้นที่กำลังทำ
        /// <summary>
        /// Zero means no objective has started yet, which the timeout checks treat as "not timing".
        /// </summary>
        private float objectiveSince;

        /// <summary>
        /// When walkIsFallback is set, this holds the substitute point from TryClosestReachable
        /// rather than the real goal.
        /// </summary>
        private Vector3 walkTarget;
        private float walkStop;
        private bool walkIsFallback;
        /// <summary>
        /// Time of the next allowed MoveTo; zero forces an immediate repath.
        /// </summary>
        private float nextRepath;
        /// <summary>
        /// Position and time of the last movement larger than StuckDistance; the stuck test
        /// measures from here.
        /// </summary>
        private Vector3 lastProgressPos;
        private float lastProgressTime;
        /// <summary>
        /// Index into the distance-sorted spawn points of the hunted mobs; it advances each time a
        /// spot runs dry.
        /// </summary>
        private int spotIndex;
        /// <summary>
        /// Latched when WalkTo first arrives, so HoldPosition and the arrival timestamp are applied
        /// once per walk.
        /// </summary>
        private bool atDestination;
        /// <summary>
        /// Consecutive stuck repaths without real progress; three cause a give-up.
        /// </summary>
        private int stuckCount;

        /// <summary>
        /// Time the completion request was sent; turn-in failure is judged 5 seconds after it.
        /// </summary>
        private float completeSentAt;

        /// <summary>
        /// Shared throttle for every mode, so decisions run at most once per 0.2 seconds.
        /// </summary>
        private float nextThink;

        /// <summary>
        /// Re-picked whenever it is null, the destination map changes, or it belongs to a different
        /// map than the current one.
        /// </summary>
        private RanGateTable.Gate hopGate;      // ประตูออกที่จะเดินไป
        private int targetMapId = -1;           // แมพปลายทาง
        /// <summary>
        /// Start of the gate timeout; OnGateEntered refreshes it so the map load gets its own
        /// window.
        /// </summary>
        private float gateArrivedAt;

        /// <summary>
        /// Runtime id of the NPC being talked to; OnTalkPage ignores pages from any other id.
        /// </summary>
        private int talkGaeaId;
        private float talkSentAt;
        /// <summary>
        /// Number of open requests sent to the current NPC; TickTalk allows two.
        /// </summary>
        private int talkTries;
        /// <summary>
        /// Set once a dialogue row has been selected; after that, pages are ignored and TickTalk
        /// only waits for the step to register.
        /// </summary>
        private bool talkPageSeen;
        /// <summary>
        /// Set after a dialogue selection so the window is closed once the character walks away or
        /// turns the quest in.
        /// </summary>
        private bool closeTalkOnMove;

        private Vector3 huntSpot;
        /// <summary>
        /// Mob ids the current hunt targets; reused across ticks and refilled only when the
        /// objective key changes.
        /// </summary>
        private readonly HashSet<int> huntCrows = new HashSet<int>();

        /// <summary>
        /// Reused path buffer for the reachability test, avoiding a new allocation on each fallback
        /// search.
        /// </summary>
        private readonly RanNavPath scratchPath = new RanNavPath();

        /// <summary>
        /// AddComponent runs OnEnable before the fields below are assigned; that is harmless
        /// because every handler first checks questId. Start runs later, after Attach has returned,
        /// so the resume logic sees a fully wired component.
        /// </summary>
        public static RanQuestNavigator Attach(Transform worldRoot, Transform player,
            RanAutoBot bot, WorldNet net)
        {
            var go = new GameObject("QuestNavigator");
            go.transform.SetParent(worldRoot, false);
            var nav = go.AddComponent<RanQuestNavigator>();
            nav.player = player;
            nav.movement = player != null ? player.GetComponent<PlayerMovement>() : null;
            nav.bot = bot;
            nav.net = net;
            Instance = nav;
            return nav;
        }

        /// <summary>
        /// Static events would keep a destroyed component referenced, which is why every
        /// subscription here is undone in OnDisable.
        /// </summary>
        private void OnEnable()
        {
            RanQuestState.PageReceived += OnTalkPage;
            RanQuestState.Changed += OnQuestChanged;
            WorldGate.AutoEntered += OnGateEntered;
        }

        private void OnDisable()
        {
            RanQuestState.PageReceived -= OnTalkPage;
            RanQuestState.Changed -= OnQuestChanged;
            WorldGate.AutoEntered -= OnGateEntered;
        }

        private void Start()
        {
            // เพิ่งเปลี่ยนแมพระหว่างเดิน ให้เดินต่อเอง
            if (pendingQuestId >= 0)
                StartCoroutine(ResumeAfterBuild());
        }

        /// <summary>
        /// When the quest is in the Gate phase, pendingQuestId and pendingBotWasRunning are left
        /// untouched for the next instance to resume; in every other running case the pending id is
        /// dropped and the bot is switched back on if it had been running.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // ห้าม Stop เพราะมันคืนค่า RanBotSettings ที่สถานะพกมาต่อแมพหายไป
            // ที่เดียวที่วางคิวต่อเวลาถูกคือตอนเดินอยู่ เข้า Gate ถ้าไม่ได้เดินจะเคลียร์เอง
            if (questId >= 0 && phase != Phase.Gate)
            {
                pendingQuestId = -1;
                if (botWasRunning && !RanBotSettings.Running)
                    RanBotSettings.Running = true;
            }
            // Cleared unconditionally so a half-finished crossing cannot make the next map
            // auto-enter a gate.
            WorldGate.AutoEnterToMap = -1;
        }

        // ฉากใหม่ต้องสร้างตัวละคร สัตว์ และ NPC ขึ้นมาก่อน ไม่งั้นมองไม่เห็น
        // หรือยังไม่มีข้อมูลให้ตัดสินใจ
        private System.Collections.IEnumerator ResumeAfterBuild()
        {
            int id = pendingQuestId;
            yield return null;
            yield return null;
            float until = Time.time + ResumeWaitForMobs;
            while (Time.time < until && (WorldNet.Instance == null || WorldNet.Instance.MobCount == 0))
                yield return null;
            pendingQuestId = -1;
            if (id == TravelId)
            {
                BeginTravelInternal(null);   // ไม่งั้น "เดินไปหา NPC อัตโนมัติ" กลายเป็นแค่แผนที่
                // Assigned after BeginTravelInternal because that method overwrites botWasRunning
                // with the current setting; this puts back the value carried across the map
                // change.
                botWasRunning = pendingBotWasRunning;
            }
            else if (id >= 0 && RanQuestState.FindProc(id) != null)
            {
                Begin(id, false);
                // Same reason as for travel: Begin recaptures the bot state, so the carried value
                // has to be written back afterwards.
                botWasRunning = pendingBotWasRunning;
            }
            else if (pendingBotWasRunning)
                RanBotSettings.Running = true;   // ไม่งั้นเควสถูกยกเลิกระหว่างทาง บอทค้างปิด
            pendingBotWasRunning = false;
        }

        // ---- API จากปุ่มเควส ----
        public static void Toggle(int id)
        {
            // Pressing the button for the quest already running stops it; any other id starts it,
            // and Begin stops the previous one first.
            var nav = Instance;
            if (nav == null) return;
            if (nav.questId == id) nav.Stop(Tr.T("หยุดเดินเควส"));
            else nav.Begin(id);
        }

        /// <summary>
        /// Every failed precondition, including a missing player or movement component, shows the
        /// same not-accepted notice.
        /// </summary>
        public void Begin(int id, bool announce = true)
        {
            if (RanQuestState.FindProc(id) == null || player == null || movement == null)
            {
                Notice(Tr.T("เควสนี้ยังไม่ได้รับ"));
                return;
            }
            if (errandActive) CancelErrand();
            // Stopping the old quest first puts the bot back to its original state, so the capture
            // just below records that state rather than the navigator's forced-off value.
            if (questId >= 0 && questId != id) Stop(null);

            questId = id;
            botWasRunning = RanBotSettings.Running;
            // The bot stays off while walking; only StartHunt turns it back on.
            RanBotSettings.Running = false;
            objectiveKey = string.Empty;
            objectiveSince = 0f;
            phase = Phase.Idle;
            movement.HoldPosition();
            bot?.ReleaseTarget();
            if (announce) Notice(Tr.F("เดินเควส: {0}", RanQuestTable.TitleOf(id)));
            Changed?.Invoke();
        }

        /// <summary>
        /// Does nothing when no quest or travel is running. It ends any quest hunt, restores the
        /// bot, disarms gate auto-entry and clears the per-objective state; an errand in progress
        /// is left alone.
        /// </summary>
        public void Stop(string reason)
        {
            if (questId < 0) return;
            if (bot != null && bot.QuestHunting) bot.EndQuestHunt();
            RanBotSettings.Running = botWasRunning;
            WorldGate.AutoEnterToMap = -1;
            // The chase is cancelled only when the player is not steering, so manual input is
            // never interrupted.
            if (movement != null && !movement.IsPlayerMoving) movement.StopChase();
            questId = -1;
            phase = Phase.Idle;
            objectiveKey = string.Empty;
            objectiveSince = 0f;
            hopGate = null;
            talkGaeaId = 0;
            pendingQuestId = -1;   // ผู้เล่นยกเลิก ไม่ใช่ข้ามแมพ
            if (!string.IsNullOrEmpty(reason)) Notice(reason);
            Changed?.Invoke();
        }

        // งานระหว่างทาง: วิดเจ็ต สิ่งของ เดินเข้าแมพ ใช้ทางเดียวกับเควส แต่ไม่ใช่เควส
        // เดินไปหา NPC ของงานด้วยกัน แล้วหยุด
        public static bool BeginTravel(int crowId, int mapId, Vector3 pos, bool talk, string label)
        {
            var nav = Instance;
            if (nav == null || nav.player == null || nav.movement == null) return false;
            travelCrow = crowId;
            travelMap = mapId;
            travelPos = pos;
            travelTalk = talk;
            nav.BeginTravelInternal(label);
            return true;
        }

        /// <summary>
        /// A null label suppresses the notice; ResumeAfterBuild uses this to restart quietly after
        /// a map change.
        /// </summary>
        private void BeginTravelInternal(string label)
        {
            if (errandActive) CancelErrand();
            if (questId >= 0 && questId != TravelId) Stop(null);
            questId = TravelId;
            botWasRunning = RanBotSettings.Running;
            RanBotSettings.Running = false;
            objectiveKey = string.Empty;
            objectiveSince = 0f;
            phase = Phase.Idle;
            hopGate = null;
            movement.HoldPosition();
            bot?.ReleaseTarget();
            if (!string.IsNullOrEmpty(label)) Notice(Tr.F("เดินไปหา {0}", label));
            Changed?.Invoke();
        }

        private void TickTravel()
        {
            // The key embeds map and NPC, so a new travel request always starts a fresh objective,
            // even while another travel is running.
            string key = "travel:" + travelMap + ":" + travelCrow;
            // The map comes first: until the character is on travelMap, every tick hands over to
            // the gate router.
            if (GameSession.MapId != travelMap)
            {
                WalkCrossMap(travelMap, key);
                return;
            }
            if (travelTalk)
            {
                // Looks for the live NPC with a very large search radius; a result of 0 is treated
                // as not visible, and the stored position is used instead.
                var one = new HashSet<int> { travelCrow };
                int gaea = RanCrowScan.Nearest(one, player.position, 100000f, false, Vector3.zero, 0f, out Vector3 at);
                if (gaea != 0)
                {
                    if (WalkTo(at, TalkRange, key))
                    {
                        movement.HoldPosition();
                        // Opens the conversation and stops at once; unlike a quest talk, no reply
                        // or page is awaited.
                        RanQuestState.SendNpcTalkOpen(gaea);
                        Stop(Tr.T("ถึง NPC แล้ว"));
                    }
                    return;
                }
            }
            // Without talking, the stored position is approached to within 30 units; with talking
            // but no visible NPC, TalkRange is used.
            if (WalkTo(travelPos, travelTalk ? TalkRange : 30f, key))
                Stop(Tr.T("ถึงที่หมายแล้ว"));
        }

        /// <summary>เดินไปหา NPC เพื่องานระหว่างทาง (วิดเจ็ต/สิ่งของ) แล้วแจ้งกลับ</summary>
        public bool ErrandRunning => errandActive;

        /// <summary>
        /// Refused while a quest or travel is running. The bot setting and the Changed event are
        /// left untouched; the caller learns the outcome only through the two callbacks.
        /// </summary>
        public bool BeginErrand(Vector3 target, float stop,
            System.Action onArrived, System.Action<string> onFailed)
        {
            if (questId >= 0 || player == null || movement == null) return false;
            errandActive = true;
            errandTarget = target;
            errandStop = stop;
            errandArrived = onArrived;
            errandFailed = onFailed;
            phase = Phase.Idle;
            objectiveKey = string.Empty;
            movement.HoldPosition();
            bot?.ReleaseTarget();
            return true;
        }

        /// <summary>
        /// Clears the callbacks without invoking them, so cancelling from outside notifies nobody.
        /// </summary>
        public void CancelErrand()
        {
            if (!errandActive) return;
            errandActive = false;
            errandArrived = null;
            errandFailed = null;
            phase = Phase.Idle;
            objectiveKey = string.Empty;
            if (movement != null && !movement.IsPlayerMoving) movement.StopChase();
        }

        /// <summary>
        /// The callback is copied first because CancelErrand nulls the field before it could be
        /// invoked.
        /// </summary>
        private void FailErrand(string why)
        {
            var cb = errandFailed;
            CancelErrand();
            cb?.Invoke(why);
        }

        /// <summary>
        /// The "errand" key is set once, so the per-objective reset runs only at the start; arrival
        /// cancels the errand before calling back, which lets the callback start a new one.
        /// </summary>
        private void TickErrand()
        {
            if (objectiveKey != "errand") NewObjective("errand");
            if (!WalkTo(errandTarget, errandStop, "errand")) return;
            var cb = errandArrived;
            CancelErrand();
            cb?.Invoke();
        }

        /// <summary>
        /// Sends navigation failures to the errand callback when an errand owns the walk, otherwise
        /// stops the quest or travel with the reason.
        /// </summary>
        private void WalkGiveUp(string reason)
        {
            if (errandActive) FailErrand(reason);
            else Stop(reason);
        }

        // ---- การตัดสินใจ ----
        private void Update()
        {
            // The abort checks run every frame, before the throttle: a missing character, a downed
            // character or manual movement ends navigation at once.
            if (questId < 0 && !errandActive) return;

            if (player == null || movement == null)
            {
                if (errandActive) FailErrand(Tr.T("ตัวละครหายไป"));
                else Stop(null);
                return;
            }
            if (GameSession.IsDown)
            {
                if (errandActive) FailErrand(Tr.T("ตัวละครล้ม"));
                else Stop(Tr.T("ตัวละครล้ม หยุดเดินเควส"));
                return;
            }
            if (movement.IsPlayerMoving)
            {
                if (errandActive) FailErrand(Tr.T("ผู้เล่นควบคุมเอง"));
                else Stop(Tr.T("หยุดเดินเควส (ผู้เล่นควบคุมเอง)"));
                return;
            }

            if (errandActive)
            {
                if (Time.time < nextThink) return;
                nextThink = Time.time + 0.2f;
                TickErrand();
                return;
            }

            // ผู้เล่นกดปิดบอทเอง ให้เคารพทันที
            if (phase == Phase.Hunt && !RanBotSettings.Running)
            {
                // Clearing the saved state keeps Stop from turning the bot back on against the
                // player's choice.
                botWasRunning = false;   // ผู้เล่นตัดสินใจแล้ว Stop ต้องไม่เปิดบอทกลับ
                Stop(Tr.T("หยุดเดินเควส (ผู้เล่นปิดบอท)"));
                return;
            }

            if (questId == TravelId)
            {
                if (Time.time < nextThink) return;
                nextThink = Time.time + 0.2f;
                // Travel has its own timeout check, which only applies once objectiveSince has
                // been set by a new objective.
                if (objectiveSince > 0f && Time.time - objectiveSince > ObjectiveTimeout)
                {
                    Stop(Tr.T("เดินค้างนานเกินไป - หยุดให้เอง"));
                    return;
                }
                TickTravel();
                return;
            }

            // This lookup runs before the throttle, so a finished quest is noticed on the very
            // next frame; the notice depends on whether the ended record is marked complete.
            var prog = RanQuestState.FindProc(questId);
            if (prog == null)
            {
                var ended = RanQuestState.FindEnd(questId);
                Stop(ended != null && ended.Complete ? Tr.T("เควสสำเร็จแล้ว") : Tr.T("เควสจบแล้ว"));
                return;
            }
            RanQuestTable.Step step = prog.CurrentStep;
            if (step == null) { Stop(Tr.T("ไม่มีข้อมูลขั้นเควส")); return; }

            if (Time.time < nextThink) return;
            nextThink = Time.time + 0.2f;

            // บอททำงานอยู่ ไม่นับเป็นการติด
            if (phase != Phase.Hunt
                && objectiveSince > 0f
                && Time.time - objectiveSince > ObjectiveTimeout)
            {
                Stop(Tr.T("เดินเควสค้างนานเกินไป - หยุดให้เอง"));
                return;
            }

            // --- ทำตามขั้นตั้งแต่ต้น: ฆ่า -> ของ -> ถึง -> คุย -> ส่ง ---
            Objective(prog, step);
        }

        /// <summary>
        /// Handles only the first unmet requirement per call and returns. For example, a step
        /// needing both kills and a talk hunts until MobAll is true, and only then walks to the
        /// NPC.
        /// </summary>
        private void Objective(RanQuestState.Prog prog, RanQuestTable.Step step)
        {
            RanQuestState.StepProg sp = prog.StepProg;

            if (step.NeedsMobKill && !sp.MobAll)
            {
                // The key includes the step index and mob id, so moving to the next step or a
                // different mob resets the hunt.
                RunHunt($"kill:{prog.Step}:{step.mobKillId}",
                    new HashSet<int> { (int)step.mobKillId });
                return;
            }

            if (step.NeedsQItem && !sp.QItem)
            {
                // ตัดมอนที่ "สิ่งของนั้นโผล่" ครบแล้วออกจากชุด
                // ถ้าไม่เหลือชิ้นที่ขาด ค่อยรวมทุกตัวที่หล่น
                var pool = new HashSet<int>();
                foreach (RanQuestTable.GenItem g in step.mobGen)
                {
                    if (g == null || g.mobIds == null) continue;
                    // Example: if item A needs 3 and 3 are held, its mobs are skipped; if item B
                    // needs 2 and 0 are held, B's mobs join the pool.
                    bool done = prog.CountItem(g.itemId) >= g.num;
                    if (done) continue;
                    foreach (long id in g.mobIds) pool.Add((int)id);
                }
                // When every item count looks met but the step still lacks its items, every
                // dropping mob is hunted so the step is not abandoned.
                if (pool.Count == 0)
                    foreach (RanQuestTable.GenItem g in step.mobGen)
                        if (g?.mobIds != null)
                            foreach (long id in g.mobIds) pool.Add((int)id);
                RunHunt($"qitem:{prog.Step}", pool);
                return;
            }

            if (step.NeedsReach && !sp.Reach)
            {
                RunReach($"reach:{prog.Step}", step);
                return;
            }

            if (step.NeedsTalk && !sp.Talk)
            {
                RunTalk($"talk:{prog.Step}:{step.npcTalkId}", (int)step.npcTalkId);
                return;
            }

            // Levelling cannot be automated here, so navigation stops with the level the step
            // requires.
            if (step.NeedsLevel && !sp.Level)
            {
                Stop(Tr.F("ต้องถึงเลเวล {0} ก่อน", step.level));
                return;
            }

            // ไม่เหลืออะไรแล้ว รอเกมบอกว่าขั้นจบ แล้วส่งรับ
            if (prog.IsCompletable)
            {
                // The completion request is sent only once per objective; success shows up as the
                // quest leaving the in-progress list, which Update detects.
                if (objectiveKey != "complete")
                {
                    NewObjective("complete");
                    CloseTalkWindow();
                    completeSentAt = Time.time;
                    RanQuestState.SendComplete(questId);
                }
                else if (Time.time - completeSentAt > 5f)
                {
                    Stop(Tr.T("ส่งเควสไม่สำเร็จ (กระเป๋าเต็ม?)"));
                }
                return;
            }

            // Reached when the step still needs something none of the branches above handle and it
            // is not yet completable.
            Stop(Tr.T("ขั้นนี้ต้องทำเอง"));
        }

        // ---- คุย ----
        private void RunTalk(string key, int npcCrowId)
        {
            if (objectiveKey != key) NewObjective(key);

            var want = new HashSet<int> { npcCrowId };
            int gaea = RanCrowScan.Nearest(want, player.position, 100000f, false, Vector3.zero, 0f, out Vector3 at);

            if (gaea != 0)
            {
                if (phase == Phase.Talk) { TickTalk(gaea); return; }
                // On arrival within TalkRange, the talk counters are reset and the first open
                // request goes out.
                if (WalkTo(at, TalkRange, key))
                {
                    phase = Phase.Talk;
                    talkGaeaId = gaea;
                    talkTries = 0;
                    talkPageSeen = false;
                    SendTalkOpen();
                }
                return;
            }

            // NPC ไม่อยู่ในสายตา เดินไปจุดที่บันทึกไว้
            if (!WalkToScheduled(npcCrowId, kind: 1, stop: TalkRange, key: key))
            {
                Stop(Tr.T("ไม่รู้ตำแหน่ง NPC ของเควสนี้"));
                return;
            }
            // Arrival latches lastProgressTime, so this gives up once the character has stood at
            // the recorded spot for more than 5 seconds without the NPC appearing.
            if (atDestination && Time.time - lastProgressTime > 5f)
                Stop(Tr.T("ไม่พบ NPC ตรงจุดที่ควรอยู่"));
        }

        /// <summary>
        /// Stops the character before asking, so it does not drift away while the request is
        /// pending.
        /// </summary>
        private void SendTalkOpen()
        {
            movement.HoldPosition();
            talkSentAt = Time.time;
            talkTries++;
            RanQuestState.SendNpcTalkOpen(talkGaeaId);
        }

        /// <summary>
        /// talkTries is 1 after the first open, so one more is sent after TalkReplyTimeout, and a
        /// second silence stops navigation; at most two open requests are sent.
        /// </summary>
        private void TickTalk(int gaea)
        {
            if (talkPageSeen)
            {
                // กดเลือกบทสนทนาแล้ว รอเกมอัปเดตว่า talk สำเร็จ
                if (Time.time - talkSentAt > 6f)
                    Stop(Tr.T("NPC ไม่รับเควสขั้นนี้"));
                return;
            }
            if (Time.time - talkSentAt < TalkReplyTimeout)
                return;
            // NPC อาจเดินพ้นระยะช่วงรอ ลอง 2 รอบ ถ้าไม่ตอบก็หยุดบอก
            if (talkTries < 2) SendTalkOpen();
            else Stop(Tr.T("NPC ไม่ตอบ"));
        }

        /// <summary>
        /// Counts the rows whose Kind is 2, or whose Kind is 3 with QuestId0 equal to this quest.
        /// Exactly one match is selected automatically; none or several stop navigation so the
        /// player can choose.
        /// </summary>
        private void OnTalkPage(RanQuestState.TalkPage page)
        {
            if (questId < 0 || phase != Phase.Talk) return;
            if (page == null || page.GaeaId != talkGaeaId) return;

            // หน้านี้ส่งสำหรับ NPC ของขั้นนี้ แต่อาจมีหลายเควสอยู่ที่ NPC เดียวกัน
            // กดเลือกแถวผิดอันไม่ได้ เพราะบทสนทนาแต่ละอันผูกกับคนละเควส
            RanQuestState.TalkRow mine = null;
            int candidates = 0;
            foreach (RanQuestState.TalkRow row in page.Rows)
            {
                bool relax = row.Kind == 2;
                bool quest = row.Kind == 3 && row.QuestId0 == questId;
                if (!relax && !quest) continue;
                candidates++;
                mine = row;
            }

            // กดแล้ว รอหน้าใหม่
            if (talkPageSeen)
                return;

            if (candidates == 1)
            {
                talkPageSeen = true;
                talkSentAt = Time.time;
                // Set so CloseTalkWindow closes the dialogue once WalkTo moves on or the quest is
                // turned in.
                closeTalkOnMove = true;   // หน้าจะยังอยู่ จนเดินหนี NPC
                RanQuestState.SendNpcTalkSelect(page.GaeaId, mine.Glob);
                return;
            }
            Stop(candidates == 0 ? Tr.T("ถึง NPC แล้ว เลือกบทสนทนาเอง") : Tr.T("ถึง NPC แล้ว มีหลายเควส เลือกเอง"));
        }

        /// <summary>
        /// When the game confirms the talk requirement, the phase and key are cleared, so the next
        /// Objective pass treats whatever comes next as a new objective.
        /// </summary>
        private void OnQuestChanged()
        {
            if (questId < 0) return;
            var prog = RanQuestState.FindProc(questId);
            if (prog == null) return;   // ภายหลัง ApplyEnd จะแจ้งเอง

            if (phase == Phase.Talk && talkPageSeen && prog.StepProg.Talk)
            {
                phase = Phase.Idle;
                objectiveKey = string.Empty;
            }
        }

        /// <summary>
        /// Acts only after a dialogue selection, so windows the player opened alone are never
        /// closed.
        /// </summary>
        private void CloseTalkWindow()
        {
            if (!closeTalkOnMove) return;
            closeTalkOnMove = false;
            var win = RanNpcTalkWindow.Current;
            if (win != null && win.IsOpen) win.Hide();
        }

        // ---- ถึงจุด ----
        private void RunReach(string key, RanQuestTable.Step step)
        {
            if (objectiveKey != key) NewObjective(key);

            int mapId = (int)step.reachMapId;
            if (!TryMapPosToWorld(mapId, step.reachX, step.reachY, out Vector3 world))
            {
                Stop(Tr.T("ไม่รู้พิกัดโซนของเควสนี้"));
                return;
            }

            // reachRadius เป็นจำนวนเซลล์ 50 หน่วง
            float arrive = Mathf.Max(10f, step.reachRadius * MapCellSize * 0.5f);

            if (GameSession.MapId != mapId)
            {
                WalkCrossMap(mapId, key);
                return;
            }

            // ถึงแล้วแต่เควสไม่นับ ไม่ควรวนเดิน
            if (WalkTo(world, arrive, key) && Time.time - lastProgressTime > 6f)
                Stop(Tr.T("ถึงโซนแล้วแต่เควสไม่ขยับ"));
        }

        // พิกัดโซนของเกมเป็นเซลล์ หนึ่งเซลล์ = 50 หน่วง
        // แปลงเป็นหน่วงโลกผ่านจุดกำเนิดของแมพตัวเอง
        private static bool TryMapPosToWorld(int mapId, int x, int y, out Vector3 world)
        {
            world = Vector3.zero;
            RanMapAxis.Info axis = RanMapAxis.Resolve(mapId);
            if (axis == null) return false;
            world = new Vector3(
                x * MapCellSize + axis.StartX + MapCellSize * 0.5f,
                0f,
                y * MapCellSize + axis.StartY + MapCellSize * 0.5f);
            return true;
        }

        // ---- ล่าตามที่มอนถูกบันทึก ----
        private void RunHunt(string key, HashSet<int> crowIds)
        {
            if (objectiveKey != key)
            {
                NewObjective(key);
                huntCrows.Clear();
                foreach (int id in crowIds) huntCrows.Add(id);
                spotIndex = 0;
            }

            if (phase == Phase.Hunt)
            {
                // บอทไม่เจอเป้าหมายเกิน 15 วินาที มอนหมด ไปหาจุดใหม่
                if (Time.time - bot.LastQuestTargetTime > SpotDryAfter)
                {
                    // ยังเห็นมอนอยู่ เดินไปหาตัวนั้นก่อน ไม่ต้องข้ามไปจุดถัดไป
                    int any = RanCrowScan.Nearest(huntCrows, player.position,
                        100000f, true, Vector3.zero, 0f, out Vector3 at);
                    bot.EndQuestHunt();
                    RanBotSettings.Running = false;
                    phase = Phase.Idle;
                    if (any != 0)
                    {
                        huntSpot = at;
                        BeginWalk(at, 0f);
                        return;
                    }
                    spotIndex++;
                }
                return;
            }

            // Example: with a bot range of 600 the leash is 600, so a mob within 450 starts
            // hunting at once; a farther one is first walked to within 300.
            float leash = Mathf.Max(HuntLeash, RanBotSettings.Range);

            // มอนชนิดนี้ถูกเห็นบนแมพนี้ เดินไปแล้วให้บอทล่า
            if (RanCrowScan.Nearest(huntCrows, player.position, 100000f, true, Vector3.zero, 0f, out Vector3 seen) != 0)
            {
                Vector3 d = seen - player.position;
                d.y = 0f;
                if (d.magnitude <= leash * 0.75f)
                {
                    StartHunt(seen, leash);
                }
                else if (WalkTo(seen, leash * 0.5f, key))
                    StartHunt(seen, leash);
                return;
            }

            // ไม่เห็น เดินไปจุดเกิดที่บันทึกไว้
            if (!WalkToScheduledMob(leash, key))
                Stop(Tr.T("ไม่รู้จุดเกิดมอนของเควสนี้"));
        }

        /// <summary>
        /// Stops the chase before handing control to the bot, so movement does not pull the
        /// character back toward the old walk target. Resetting lastProgressTime gives the stuck
        /// timer a clean start for the next walk.
        /// </summary>
        private void StartHunt(Vector3 spot, float leash)
        {
            huntSpot = spot;
            phase = Phase.Hunt;
            movement.StopChase();   // ไม่ให้เดิน "ไปตาม" ต่อ
            bot.BeginQuestHunt(huntCrows, spot, leash);
            RanBotSettings.Running = true;
            lastProgressTime = Time.time;
        }

        // เดินไปยังจุดเกิดมอนที่เคยถูกเห็น ใกล้สุดก่อน แล้วจุดถัดไปถ้าไม่เห็น
        private bool WalkToScheduledMob(float leash, string key)
        {
            var spots = new List<Vector3>();
            foreach (int id in huntCrows)
            {
                RanNpcLocationTable.Entry e = RanNpcLocationTable.Find(GameSession.MapId, id);
                if (e != null) spots.AddRange(e.Points);
            }

            if (spots.Count > 0)
            {
                // Returns true after stopping, so the caller does not stop a second time with a
                // different message.
                if (spotIndex >= spots.Count * 2) { Stop(Tr.T("ไม่พบมอนของเควสนี้")); return true; }
                Vector3 here = player.position;
                spots.Sort((a, b) => Flat(a - here).CompareTo(Flat(b - here)));
                Vector3 goal = spots[spotIndex % spots.Count];
                if (WalkTo(goal, leash * 0.25f, key))
                {
                    StartHunt(goal, leash);
                }
                return true;
            }
            // Without points on this map, picks the map holding a recorded entry for any hunted
            // mob that needs the fewest gate hops.
            int best = -1;
            int bestCost = int.MaxValue;
            foreach (int id in huntCrows)
                foreach (RanNpcLocationTable.Entry e in RanNpcLocationTable.FindEverywhere(id))
                {
                    int h = HopsTo(e.MapId);
                    if (h >= 0 && h < bestCost) { bestCost = h; best = e.MapId; }
                }
            if (best < 0) return false;
            WalkCrossMap(best, key);
            return true;
        }

        // จุดที่ NPC นี้น่าจะอยู่ตามที่บันทึกไว้ ไม่งั้นไปแมพที่ใกล้สุดที่มี NPC นี้
        private bool WalkToScheduled(int crowId, int kind, float stop, string key)
        {
            if (RanNpcLocationTable.TryNearest(GameSession.MapId, crowId, player.position, out Vector3 at))
            {
                WalkTo(at, stop, key);
                return true;
            }
            int best = -1;
            int bestCost = int.MaxValue;
            foreach (RanNpcLocationTable.Entry e in RanNpcLocationTable.FindEverywhere(crowId))
            {
                int h = HopsTo(e.MapId);
                if (h >= 0 && h < bestCost) { bestCost = h; best = e.MapId; }
            }
            if (best < 0) return false;
            WalkCrossMap(best, key);
            return true;
        }

        // จำนวนประตูที่ต้องข้าม วัดจากแมพตอนนี้เสมอ
        private static int HopsTo(int mapId)
        {
            List<int> route = GateRoute(GameSession.MapId, mapId);
            return route != null ? route.Count - 1 : -1;
        }

        /// <summary>
        /// A breadth-first search over exit gates, so the route uses the fewest gates. prev maps
        /// each reached map to the one it was reached from, and the route includes both ends; for
        /// example, 1 to 5 through 3 yields [1, 3, 5].
        /// </summary>
        private static List<int> GateRoute(int from, int to)
        {
            if (from == to) return new List<int> { from };
            var prev = new Dictionary<int, int> { [from] = from };
            var queue = new Queue<int>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                foreach (RanGateTable.Gate g in RanGateTable.ForMap(cur))
                {
                    if (!g.IsExit) continue;
                    foreach (KeyValuePair<int, int> link in g.Destinations)
                    {
                        int next = link.Key;
                        if (prev.ContainsKey(next)) continue;
                        prev[next] = cur;
                        if (next == to)
                        {
                            var path = new List<int> { to };
                            while (path[path.Count - 1] != from) path.Add(prev[path[path.Count - 1]]);
                            path.Reverse();
                            return path;
                        }
                        queue.Enqueue(next);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first hop is handled; after the map loads, the new instance resumes and plans
        /// the next hop from the new map.
        /// </summary>
        private void WalkCrossMap(int mapId, string key)
        {
            if (objectiveKey != key) NewObjective(key);

            // กำลังข้าม ถ้าผ่านไม่ได้เกิน 8 วินาที ให้ล้มเหลว
            if (phase == Phase.Gate && hopGate != null && targetMapId == mapId)
            {
                if (Time.time - gateArrivedAt > GateTimeout)
                    Stop(Tr.T("เข้าประตูไม่ได้"));
                return;
            }

            List<int> route = GateRoute(GameSession.MapId, mapId);
            // A route of length 1 means the character is already on that map, which also ends up
            // here.
            if (route == null || route.Count < 2)
            {
                Stop(Tr.F("ไม่มีทางไปแมพ {0}", RanMapNames.Resolve(mapId)));
                return;
            }
            int nextMap = route[1];

            // หาประตูออก ที่ไปยังแมพถัดไป ในแมพนี้
            if (hopGate == null || targetMapId != mapId || hopGate.MapId != GameSession.MapId)
            {
                RanGateTable.Gate pick = null;
                float dist = float.MaxValue;
                foreach (RanGateTable.Gate g in RanGateTable.ForMap(GameSession.MapId))
                {
                    if (!g.IsExit) continue;
                    bool goesNext = false;
                    foreach (KeyValuePair<int, int> link in g.Destinations)
                        if (link.Key == nextMap) goesNext = true;
                    if (!goesNext) continue;
                    // Among the exits leading to the next map, the one whose trigger centre is
                    // horizontally nearest the character is chosen.
                    float d = Flat(g.Trigger.center - player.position);
                    if (d < dist) { dist = d; pick = g; }
                }

                if (pick == null) { Stop(Tr.T("หาประตูไม่เจอ")); return; }

                hopGate = pick;
                targetMapId = mapId;
                BeginWalk(pick.Trigger.center, 0f);
            }

            // กล่อง trigger ใหญ่กว่าจุดกลาง ถ้าเข้าเขตประตูแล้วต้องหยุดทันที
            // ไม่งั้น WalkTo จะเดินต่อไปหาจุดกลางไม่จบสักที
            bool inGate = InsideXZ(hopGate.Trigger, player.position);
            if (inGate && phase == Phase.Walk)
            {
                atDestination = true;
                movement.HoldPosition();
            }
            // On arrival, the quest and bot state are stashed in statics for the next instance,
            // and the next map id is handed to WorldGate.AutoEnterToMap.
            if (inGate || WalkTo(hopGate.Trigger.center, 0f, key))
            {
                phase = Phase.Gate;
                gateArrivedAt = Time.time;
                pendingQuestId = questId;
                pendingBotWasRunning = botWasRunning;
                WorldGate.AutoEnterToMap = nextMap;
                movement.HoldPosition();
            }
        }

        /// <summary>
        /// Ignored unless this instance is waiting at a gate.
        /// </summary>
        private void OnGateEntered(int gateId, int toMap)
        {
            if (questId < 0 || phase != Phase.Gate) return;
            // เข้าแล้ว รอแผนที่ใหม่โหลด
            gateArrivedAt = Time.time;
        }

        // ---- helpers ----
        private void NewObjective(string key)
        {
            objectiveKey = key;
            objectiveSince = Time.time;
            if (phase == Phase.Hunt && bot != null)
            {
                bot.EndQuestHunt();
                RanBotSettings.Running = false;
            }
            if (phase == Phase.Gate)
                WorldGate.AutoEnterToMap = -1;
            phase = Phase.Idle;
            hopGate = null;
            talkGaeaId = 0;
            talkPageSeen = false;
            atDestination = false;
            nextRepath = 0f;
            lastProgressTime = Time.time;
            // Switches the bot off if it is running outside a quest hunt, keeping the rule that it
            // is only on while hunting.
            if (bot != null && !bot.QuestHunting && RanBotSettings.Running) RanBotSettings.Running = false;
        }

        /// <summary>
        /// Resets progress tracking to the current position and time, so the stuck check measures
        /// from the start of this walk.
        /// </summary>
        private void BeginWalk(Vector3 target, float stop)
        {
            walkTarget = target;
            walkStop = stop;
            walkIsFallback = false;
            atDestination = false;
            stuckCount = 0;
            nextRepath = 0f;
            lastProgressPos = player.position;
            lastProgressTime = Time.time;
            phase = Phase.Walk;
        }

        // เดินจนถึงจุด / ไม่มีเส้นทาง -> หยุด
        private bool WalkTo(Vector3 target, float stop, string key)
        {
            if (phase != Phase.Walk || (!walkIsFallback && Flat(walkTarget - target) > ArriveSlop))
                BeginWalk(target, stop);
            if (!walkIsFallback)
                walkTarget = target;
            walkStop = stop;

            float dist = Flat(target - player.position);
            // ถึงแล้วต้องหยุด ไม่งั้นจะเดินต่อจนไปซ้อนจุดนั้น
            float arrive = Mathf.Max(stop, movement.ArrivalRadius * 0.75f) + 2f;
            if (dist <= arrive)
            {
                if (!atDestination)
                {
                    atDestination = true;
                    movement.HoldPosition();
                    lastProgressTime = Time.time;
                    CloseTalkWindow();
                }
                return true;
            }

            // เดินต่อ ให้กล่องคุยปิด ไม่ใช่ค้างหน้าจอ
            CloseTalkWindow();

            // มีความคืบหน้า แม้จะยังไม่ถึงก็ตาม
            // ไม่งั้นทางที่ยาว ถูกเหมาว่าติด
            if (Flat(player.position - lastProgressPos) > StuckDistance)
            {
                lastProgressPos = player.position;
                lastProgressTime = Time.time;
                stuckCount = 0;
            }
            bool stuck = Time.time - lastProgressTime > StuckAfter;

            // Repaths every RepathEvery seconds, immediately when stuck, or when movement has lost
            // its destination.
            if (Time.time >= nextRepath || stuck || !movement.HasDestination)
            {
                nextRepath = Time.time + RepathEvery;
                if (stuck)
                {
                    // The third stuck repath without real progress gives up. Moving more than
                    // StuckDistance resets the count.
                    if (++stuckCount >= 3)
                    {
                        WalkGiveUp(Tr.T("ไปต่อไม่ได้ (navmesh)"));
                        return false;
                    }
                    movement.HoldPosition();
                    lastProgressTime = Time.time;
                }

                // In fallback mode the substitute point is walked to, not the real target.
                Vector3 dest = walkIsFallback ? walkTarget : target;
                movement.MoveTo(dest, stop);

                // เส้นทางไม่ถึง ลองหาจุดที่เดินไปได้ระหว่างทาง
                if (movement.LastRouteFailed)
                {
                    // Route failure switches to a nearer reachable point; when that route also
                    // fails, or none exists, the walk gives up.
                    if (TryClosestReachable(target, out Vector3 fb))
                    {
                        walkIsFallback = true;
                        walkTarget = fb;
                        movement.MoveTo(fb, 0f);   // ไม่ pull กลับ ตรงนี้เดินอย่างเดียว
                        // Returns false while the fallback is being walked, keeping walkIsFallback
                        // set so the next call does not restart toward the unreachable target.
                        if (!movement.LastRouteFailed) return false;
                    }
                    WalkGiveUp(Tr.T("ไปต่อไม่ได้ (navmesh)"));
                    return false;
                }
                // fallback ถึงแล้วแต่ของจริงยังไม่ถึง -> ยอมแพ้
                if (walkIsFallback && Flat(walkTarget - player.position) <= arrive)
                {
                    WalkGiveUp(Tr.T("ไปต่อไม่ได้ (navmesh)"));
                    return false;
                }
            }
            return false;
        }

        // หาตำแหน่งบน navmesh ที่ใช้เดินไปถึงได้ ระหว่างเรากับที่หมาย
        private bool TryClosestReachable(Vector3 goal, out Vector3 point)
        {
            point = Vector3.zero;
            RanNavMesh mesh = movement.NavMesh;
            if (mesh == null) return false;

            Vector3 here = player.position;
            int fromCell = movement.NavCell;
            // Falls back to the closest cell when movement's current cell is invalid; still
            // invalid means no search.
            if (!mesh.IsValidCell(fromCell)) fromCell = mesh.FindClosestCell(here);
            if (!mesh.IsValidCell(fromCell)) return false;

            float[] fractions = { 0.75f, 0.5f, 0.25f };
            for (int i = 0; i < fractions.Length; i++)
            {
                Vector3 around = Vector3.Lerp(here, goal, fractions[i]);
                Vector3 snapped = mesh.SnapToMesh(around, out int cell);
                if (!mesh.IsValidCell(cell)) continue;
                if (Flat(snapped - here) < movement.ArrivalRadius * 2f) continue;
                if (mesh.LineOfSightTest(fromCell, here, cell, snapped)
                    || mesh.BuildNavigationPath(scratchPath, fromCell, here, cell, snapped))
                { point = snapped; return true; }
            }
            return false;
        }

        /// <summary>
        /// Horizontal distance only; for example, (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Tests the box footprint only, ignoring height, with edges counted as inside.
        /// </summary>
        private static bool InsideXZ(Bounds b, Vector3 p)
            => p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z;

        /// <summary>
        /// Without a HUD, the message goes to the Unity log instead.
        /// </summary>
        private static void Notice(string line)
        {
            var hud = RanHudMobile.Instance;
            if (hud != null) hud.ShowNotice(line);
            else Debug.Log($"[quest-nav] {line}");
        }
    }
}
