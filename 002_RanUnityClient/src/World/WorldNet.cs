using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        public static bool VerboseCombatLog = false;
        public static WorldNet Instance { get; private set; }
        const bool Verbose = false;

        const int MobFlagNpc      = 1;
        const int MobFlagSummon   = 2;
        const int MobFlagHideName = 4;
        const int MobFlagFresh    = 8;

        public const int MobLayer    = 9;
        public const int GroundLayer = 8;

        Transform mobRoot;
        Camera worldCamera;
        Transform player;
        Animator playerAnim;

        // Breed/kind codes match CrowKind in ClientMapStub.cpp: 0 hostile, 1
        // peaceful-but-kill-able, 2 name-only scenery, 3 friendly NPC.
        const byte CrowKindHostile = 0;
        const byte CrowKindNoExp = 1;
        const byte CrowKindScenery = 2;
        const byte CrowKindNpc = 3;

        int groundProbeLogs;
        bool footprintLogged;
        bool lastRiding;
        int lastRideMid;
        int lastRideSid;
        // Head of an incremental queue: consumed entries are skipped by
        // advancing the head, so draining never does a per-frame List.RemoveAt,
        // which would turn a long burst into quadratic shifting.
        int pendingSpawnHead;
        const int SpawnsPerFrame = 4;

        const float MobSnapDistance = 60f;
        const float MobCorrectionRate = 0.35f;
        const float GroundProbeInterval = 0.15f;
        const float IdleGroundProbeInterval = 1.0f;

        const float MapCeiling = 600f;
        const float MapFloor = -400f;

        int skillRequests;
        int itemRequests;
        static float armSwapSentAt = -100f;
        static int skillRefusedLast;
        const int SkillRequestTries = 3;
        const float SkillRequestGap = 1.5f;

        const int ItemRecordMin = 38;

        int hpPopCredit;
        // Accrue-and-emit-on-whole-unit regen display, because the floor server
        // only moves HP every 640 ticks.
        float petRegenAt = -1f;
        float petRegenCarry;
        float petRegenNextPop;
        const float VitalGainFraction = 0.03f;
        const float VitalLossPopInterval = 0.6f;
        const float PetRegenPopInterval = 1f;

        // Throttled poll for attached parts (weapon / off-hand) whose model
        // load completed after the drain window closed.
        bool modelSwapDirty;
        float nextModelPoll;
        const float ModelPollInterval = 1f;
        const int ModelSwapsPerFrame = 4;

        static bool warpPending;

        static int lastPickCount;
        static Ray lastPickRay;

        static Color MobNameColor(int crowId, CrowLabel label, bool isNpc)
        {
            // Order matters: the NPC and scenery colours win before any experience grading, so a
            // friendly NPC is never tinted by its level.
            if (isNpc || label.Kind == CrowKindNpc) return NameColorNpc;
            if (label.Kind == CrowKindScenery) return NameColorScenery;

            // The rank colour means "is this mob worth farming for exp" and
            // nothing else, so it is split out from the PvP rank (see
            // pvp_note.md). Levels unknown => keep the kind colour.
            if (!RanExpRate.Ready) return ColorForKind(label.Kind);
            int player = GameSession.Level;
            if (player <= 0) return ColorForKind(label.Kind);
            // A missing or non-positive mob level falls back to the kind colour rather than
            // guessing a grade.
            if (!crowLevels.TryGetValue(crowId, out int mob) || mob <= 0) return ColorForKind(label.Kind);

            // Once both levels are known, the colour depends only on the rate: zero means no-exp,
            // anything above zero means hostile, whatever the catalogue kind says.
            return RanExpRate.Rate(player, mob) == 0f ? NameColorNoExp : NameColorHostile;
        }

        void RepaintMobNames()
        {
            foreach (MobView v in mobs.Values)
            {
                if (v.NameLabel == null) continue;
                if (!crowNames.TryGetValue(v.CrowId, out CrowLabel label)) continue;
                // Allies override both kind and exp colouring.
                v.NameLabel.color = v.IsAlly ? NameColorAlly : MobNameColor(v.CrowId, label, v.IsNpc);
                // Hidden-name plates keep whatever text they already have; only their colour is
                // repainted.
                if (!v.HideName)
                {
                    string text = MobPlateText(label, v.Level, v.IsNpc, v.CrowId);
                    // Resize the backdrop only when the text actually changed, so an unchanged
                    // plate costs no layout work on a repaint.
                    if (v.NameLabel.text != text)
                    {
                        v.NameLabel.text = text;
                        SizeNameBackdrop(v.NameLabel, v.NameBackdrop);
                    }
                }
            }
            // Records the player level these colours were graded against.
            nameColorLevel = GameSession.Level;
        }

        // Peaceful mobs show their level too, graded the same way as hostile ones.
        static string MobPlateText(CrowLabel label, int level, bool isNpc, int crowId)
        {
            if (isNpc || label.Kind == CrowKindNpc || label.Kind == CrowKindScenery) return label.Name;
            // A live level of zero or less falls back to the catalogue level; a miss leaves it at
            // 0. Example: live 0 with a catalogue 35 gives "Lv.35 Goblin".
            if (level <= 0 && !crowLevels.TryGetValue(crowId, out level)) level = 0;
            return level > 0 ? $"Lv.{level} {label.Name}" : label.Name;
        }

        // The bare creature name with the "Lv.N " prefix stripped back off, for
        // the selection window. Anonymous mobs show their own spawn id instead,
        // mirroring the in-world nameplate, so the two can never disagree.
        static string MobPlainName(MobView v)
        {
            // A null view gives null. A hidden-name view returns its plate text unchanged, since
            // it has no catalogue name to show.
            if (v == null || v.HideName) return v != null && v.NameLabel != null ? v.NameLabel.text : null;
            // The catalogue name wins. Only without one does the plate text come back, and that
            // text may still carry the level prefix.
            return crowNames.TryGetValue(v.CrowId, out CrowLabel label) ? label.Name : v.NameLabel != null ? v.NameLabel.text : null;
        }

        static Color ColorForKind(byte kind)
        {
            switch (kind)
            {
                case CrowKindNoExp: return NameColorNoExp;
                case CrowKindScenery: return NameColorScenery;
                case CrowKindNpc: return NameColorNpc;
                default: return NameColorHostile;
            }
        }

        public static string CrowNameOf(int crowId)
        {
            // An empty catalogue name counts as unknown, so callers get null and never an empty
            // string.
            if (!crowNames.TryGetValue(crowId, out CrowLabel label) || string.IsNullOrEmpty(label.Name)) return null;
            return label.Name;
        }

        static bool CheckIsNpc(int crowId, int flags = 0)
        {
            // The server's NPC bit is enough on its own. Without it, a catalogue kind of NPC or
            // scenery still counts as NPC.
            if ((flags & MobFlagNpc) != 0) return true;
            return crowNames.TryGetValue(crowId, out CrowLabel label) && (label.Kind == CrowKindNpc || label.Kind == CrowKindScenery);
        }

        const float CorpseLingerSeconds = 3.0f;

        const float PlateRefDistance = 55f;
        const float PlateMaxGrowth = 2.2f;

        // Name plates are seen through walls - that is all the server replicates
        // to us, so it is all we can draw. Matches the client's sight range.
        const float NameSightRange = 160f;
        const float NameSightCheckEvery = 0.25f;

        // How long the floating health bar stays up after any hit is seen.
        const float EngagedBarSeconds = 6f;

        public int MobCount { get { return mobs.Count; } }
        /// <summary>
        /// Entries before the head are already consumed, so the live count is the list length minus
        /// the head.
        /// </summary>
        public int PendingSpawnCount { get { return pendingSpawns.Count - pendingSpawnHead; } }
        public bool SpawnQueueDrained { get { return PendingSpawnCount <= 0; } }

        public event Action<int> MobDied;

        static string lastSelfLook;

        public static WorldNet Attach(Transform worldRoot, Camera camera, float characterHeight, Transform player = null)
        {
            GameObject go = new GameObject("WorldNet");
            go.transform.SetParent(worldRoot, false);
            WorldNet net = go.AddComponent<WorldNet>();
            net.worldCamera = camera;
            // A height of 1 or less is treated as unusable, and the scale falls back to 20.
            net.unitScale = characterHeight > 1f ? characterHeight : 20f;
            net.player = player;
            net.playerAnim = player != null ? player.GetComponentInChildren<Animator>() : null;

            GameObject mobsGo = new GameObject("Mobs");
            mobsGo.transform.SetParent(worldRoot, false);
            net.mobRoot = mobsGo.transform;
            // Instance is set before the subsystem hooks below run, so any hook that reads
            // WorldNet.Instance sees this world, not the previous one.
            Instance = net;
            // A warp rebuilds the world, but the player can still be dead (the
            // nearest-restart flow). Enter the death pose rather than standing up
            // if the server says they are down.
            if (GameSession.IsDown) net.SetPlayerTrigger("Die");
            // These pick caches are static and outlive the previous WorldNet, so they are reset
            // here to stop a pick from the old world being reused.
            lastPickFrame = -1;
            lastPickCount = 0;
            RanPartyClient.OnWorldAttached();
            RanClubClient.OnWorldAttached();
            RanFriendClient.OnWorldAttached();
            RanGroupChatClient.OnWorldAttached();
            RanPveClient.OnWorldAttached();
            RanCtfClient.OnWorldAttached();
            RanCtiClient.OnWorldAttached();
            RanClubWarClient.OnWorldAttached();
            RanCdmClient.OnWorldAttached();
            RanClubBattleClient.OnWorldAttached();
            // Idempotent global wire; the quest lines also come through HandlePacket.
            RanBuffClient.EnsureListening();
            Ep7Net.EnsureListening();
            // Auras from the previous world are cleared before rebinding, so none carry over onto
            // the new map.
            RanBuffAura.ClearAll();
            RanBuffAura.Attach();
            RanUnityClient.UI.Hud.RanVitalPop.ClearAll();
            RanEventClient.EnsureListening();
            // The listener is wired on the line above before the request goes out, so the reply
            // has a handler.
            RanEventClient.SendBonusTimeReq();
            RanAttendanceClient.EnsureListening();
            RanTitleClient.EnsureListening();
            RanTransformClient.EnsureListening();
            UI.Hud.RanEventPromptWindow.EnsureWired();
            RanVehicleClient.OnWorldAttached();
            RanPetClient.OnWorldAttached();
            return net;
        }

        void OnEnable()
        {
            // The remembered self look is static. Clearing it forces the first look check in this
            // world to redress the player.
            lastSelfLook = null;
            // Cross-map wire-cache hits skip the on-disk bytes (which carry the
            // digest), so those bundles have no remembered digest. A fresh Net
            // must re-arm the cross-map digest guards, or a changed bundle after
            // a map change would still trust the stale path-keyed entry.
            bundleRequests.Clear();
            UnpinAllMobBuckets();
            warpPending = false;
            OnEnableInner();
        }

        void OnEnableInner()
        {
            // Every subscription here has a matching removal in OnDisable; keep the two lists in
            // step, or a disabled Net keeps handling events and a re-enable subscribes twice. If
            // PacketHandler is absent now, packets are not hooked until the next enable.
            if (PacketHandler.Instance != null) PacketHandler.Instance.OnPacketReceived += HandlePacket;
            RanQuestState.MarkersChanged += RefreshQuestMarkers;
            RanCtfWarClient.Changed += RefreshPillarBadges;
            RanVehicleClient.Changed += OnLocalVehicleChanged;
            RanVehicleClient.RemoteChanged += OnRemoteVehicleChanged;
            RanVehicleClient.Mounted += OnLocalMounted;
            RanVehicleClient.RemoteMounted += OnRemoteMounted;
            RanMapBundles.BundleOpened += OnMobBundleOpened;
        }

        void OnDisable()
        {
            RanMapBundles.BundleOpened -= OnMobBundleOpened;
            // Repin THIS Net's own per-map mob buckets. No-op when the map never
            // changed; across a relog it releases the prior Net's pins, whose
            // buckets are otherwise only reclaimed when that Net's own EOS/death
            // path fires (unreliable across the EOS-failure and logout flows).
            UnpinAllMobBuckets();
            RanStateBlow.Reset();
            if (PacketHandler.Instance != null) PacketHandler.Instance.OnPacketReceived -= HandlePacket;
            RanQuestState.MarkersChanged -= RefreshQuestMarkers;
            RanCtfWarClient.Changed -= RefreshPillarBadges;
            RanVehicleClient.Changed -= OnLocalVehicleChanged;
            RanVehicleClient.RemoteChanged -= OnRemoteVehicleChanged;
            RanVehicleClient.Mounted -= OnLocalMounted;
            RanVehicleClient.RemoteMounted -= OnRemoteMounted;
        }

        // Push the ride state onto the local player's visible model: a mount
        // swaps on the spot, a vehicle rebuilds its whole look. Idempotent once
        // the model already matches, so it is safe on every state notification.
        void OnLocalVehicleChanged()
        {
            bool riding = RanVehicleClient.IsRiding;
            // Ids are forced to 0 when not riding, so a dismount compares equal no matter what ids
            // the last ride left behind.
            int mid = riding ? RanVehicleClient.VehMid : 0;
            int sid = riding ? RanVehicleClient.VehSid : 0;
            if (riding == lastRiding && mid == lastRideMid && sid == lastRideSid) return;
            lastRiding = riding;
            lastRideMid = mid;
            lastRideSid = sid;
            // AddRange emits two Changed events for one transition (vehicle
            // items first, EFF_GATHER after) - guard on state CHANGE or the
            // riding figure gets constructed twice.
            GameObject self = GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
            if (self == null) return;
            RedressSelfIfLookChanged();
            // The board pose only applies while riding; a dismount always clears it.
            self.GetComponent<PlayerNameplate>()?.SetRidingBoard(riding && RanVehicleClient.IsBoard);
        }

        void OnLocalMounted()
        {
            GameObject self = GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
            if (self == null) return;
            RanCharEffects.PlayAt("strVEHICLE_GEN_EFFECT", self.transform.position, self.transform.rotation);
        }

        void OnRemoteMounted(int chaNum)
        {
            Transform t = RemotePlayerManager.Instance?.GetPlayer(chaNum)?.transform;
            if (t == null) return;
            // Remote mount effects are subject to the effect budget, while the local one always
            // plays.
            if (!RanFxLevel.AdmitChar(RanFxLevel.Owner.Remote)) return;
            RanCharEffects.PlayAt("strVEHICLE_GEN_EFFECT", t.position, t.rotation);
        }

        void OnRemoteVehicleChanged(int chaNum)
        {
            // An unknown character number is ignored silently.
            RemotePlayerManager.Instance?.GetPlayer(chaNum)?.RefreshRide();
        }
    }
}
