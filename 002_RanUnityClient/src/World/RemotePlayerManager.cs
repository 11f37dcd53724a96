using UnityEngine;
using System;
using System.Collections.Generic;
using RanUnityClient.Ep1;

namespace RanUnityClient.World
{
    /// <summary>
    /// Owns the spawned remote avatars, keyed by character number. Spawns that arrive while no
    /// manager exists wait in the static queue.
    /// </summary>
    public class RemotePlayerManager : MonoBehaviour
    {
        /// <summary>Avatars spawned through the self-test seam rather than the wire, so
        /// DespawnAllForSelfTest can reap exactly the avatars it created and never touch
        /// a real player.</summary>
        private HashSet<int> selfTestSpawns;

        /// <summary>
        /// Normally up to 3 upgrades every 0.5 s (6 per second). While dressing is paused, it is 1
        /// every 3 s.
        /// </summary>
        private const float TierTickInterval = 0.5f;
        private const int TierRedressesPerTick = 3;
        private const float TierTickIntervalPaused = 3f;
        private const int TierRedressesPerTickPaused = 1;
        /// <summary>
        /// A new arrival starts fully dressed only while fewer than 8 avatars stand nearer.
        /// </summary>
        private const int InstantFullRank = 8;
        private float nextTierTickAt;
        private List<TierEntry> tierOrder;
        /// <summary>
        /// The comparer is built once and shared, so a tick allocates no new delegate.
        /// </summary>
        private static Comparison<TierEntry> nearerFirst;

        /// <summary>Test seam. Maps the worn-slot arrays onto the SpawnPlayer argument
        /// list: upper/lower/foot/weapon from slots 1/2/4/5, head 0, hand 3, left hand 6,
        /// belt 19. Missing slots read as no item.</summary>
        internal void SpawnForSelfTest(int chaNum, int classIndex, int sex, int face, int hair, int[] wornMid, int[] wornSid, Vector3 pos)
        {
            // A missing slot gives 0 for the item and -1 for the sub id, the same as SpawnPlayer's
            // defaults.
            int Mid(int slot) { return wornMid != null && slot >= 0 && slot < wornMid.Length ? wornMid[slot] : 0; }
            int Sid(int slot) { return wornSid != null && slot >= 0 && slot < wornSid.Length ? wornSid[slot] : -1; }
            (selfTestSpawns ?? (selfTestSpawns = new HashSet<int>())).Add(chaNum);
            // Self-test bodies use school 0, rotation 0, and hp, max hp and level all set to 1.
            SpawnPlayer(chaNum, "selftest" + chaNum, classIndex, 0, sex, face, hair,
                        Mid(1), Mid(2), Mid(4), Mid(5), pos, 0f, 1, 1, 1,
                        hairColor: 0, upperSid: Sid(1), lowerSid: Sid(2), footSid: Sid(4), weaponSid: Sid(5),
                        headMid: Mid(0), headSid: Sid(0),
                        handMid: Mid(3), handSid: Sid(3),
                        lhandMid: Mid(6), lhandSid: Sid(6),
                        beltMid: Mid(19), beltSid: Sid(19));
        }

        /// <summary>Despawn only the avatars SpawnForSelfTest created.</summary>
        internal void DespawnAllForSelfTest()
        {
            if (selfTestSpawns == null) return;
            foreach (int chaNum in selfTestSpawns) DespawnPlayer(chaNum);
            selfTestSpawns.Clear();
        }

        public static RemotePlayerManager Instance { get; private set; }
        private readonly Dictionary<int, RemotePlayer> players = new Dictionary<int, RemotePlayer>();

        /// <summary>Server spawns arriving while there is no live manager park here until
        /// one wakes. Keyed by character number, so a second spawn for the same character
        /// overwrites rather than stacking.</summary>
        private static readonly Dictionary<int, PendingSpawn> Pending = new Dictionary<int, PendingSpawn>();

        /// <summary>Spawn a remote avatar now, or hold it until the manager exists.</summary>
        public static void SpawnOrQueue(int chaNum, string name, int classIndex, int school,
                                        int sex, int face, int hair,
                                        int upperMid, int lowerMid, int footMid, int weaponMid,
                                        Vector3 pos, float rotY, int hp, int maxHp, int level,
                                        int hairColor = 0, int upperSid = -1, int lowerSid = -1,
                                        int footSid = -1, int weaponSid = -1,
                                        int headMid = 0, int headSid = -1,
                                        int handMid = 0, int handSid = -1,
                                        int lhandMid = 0, int lhandSid = -1,
                                        int beltMid = 0, int beltSid = -1)
        {
            // A live manager spawns at once; otherwise the spawn waits for Awake to drain it.
            if (Instance != null)
            {
                Instance.SpawnPlayer(chaNum, name, classIndex, school, sex, face, hair,
                                     upperMid, lowerMid, footMid, weaponMid, pos, rotY, hp, maxHp, level,
                                     hairColor, upperSid, lowerSid, footSid, weaponSid,
                                     headMid, headSid, handMid, handSid, lhandMid, lhandSid, beltMid, beltSid);
                return;
            }

            // A later spawn for the same character replaces the queued one.
            Pending[chaNum] = new PendingSpawn(chaNum, name, classIndex, school, sex, face, hair,
                                               upperMid, lowerMid, footMid, weaponMid, pos, rotY, hp, maxHp, level,
                                               hairColor, upperSid, lowerSid, footSid, weaponSid,
                                               headMid, headSid, handMid, handSid, lhandMid, lhandSid, beltMid, beltSid);
        }

        /// <summary>Despawn that also cancels a pending spawn for the same character, since
        /// a spawn can arrive and be departed before the manager exists - a despawn that only
        /// removed the live avatar would leave a queued body that is already gone.</summary>
        public static void DespawnOrCancel(int chaNum)
        {
            // The queue is cleared first, so a body queued before the manager existed cannot
            // appear later.
            Pending.Remove(chaNum);
            if (Instance != null) Instance.DespawnPlayer(chaNum);
        }

        private void Awake()
        {
            // Instance is set before draining, so a SpawnOrQueue call made during the drain spawns
            // live instead of re-queueing.
            Instance = this;
            RanPvpClient.HostileChanged += OnPvpStateChanged;
            RanPvpClient.PkModeChanged += OnPvpModeChanged;
            RanPvpClient.PvpDamaged += OnPvpDamaged;
            // Anything that arrived while there was no manager.
            DrainPending();
            // PK state is also re-evaluated on a 1 Hz clock so time-based changes show
            // without waiting for the next server push.
            StartCoroutine(PkRefreshLoop());
        }

        System.Collections.IEnumerator PkRefreshLoop()
        {
            // One reused realtime wait, so a zero timeScale does not stall the PK refresh.
            var wait = new WaitForSecondsRealtime(1f);
            while (true)
            {
                yield return wait;
                foreach (var p in players.Values)
                {
                    if (p != null) p.RefreshPkState();
                }
            }
        }

        void OnPvpStateChanged(int chaNum)
        {
            var p = GetPlayer(chaNum);
            if (p != null) p.RefreshPkState();
        }

        /// <summary>One-shot delayed sit-out --> standing, driven client-side.</summary>
        public void StandUpAfter(int chaNum, float seconds)
        {
            StartCoroutine(StandUpRoutine(chaNum, seconds));
        }

        System.Collections.IEnumerator StandUpRoutine(int chaNum, float seconds)
        {
            // This wait uses scaled time, unlike the PK loop. The avatar is looked up by number
            // afterwards, because it may have been despawned or rebuilt meanwhile.
            yield return new WaitForSeconds(seconds);
            var p = GetPlayer(chaNum);
            if (p == null) yield break;
            p.SetDown(false);
            // Full HP is restored only when a max is known.
            if (p.MaxHp > 0) p.SetRemoteVitals(p.MaxHp, p.MaxHp);
        }

        void OnPvpModeChanged()
        {
            foreach (var p in players.Values)
            {
                if (p != null) p.RefreshPkState();
            }
        }

        /// <summary>A PvP hit re-evaluates the victim's PK state.</summary>
        void OnPvpDamaged(int attacker, int victim, int damage, int hpNow, int maxHp,
                           bool critical, int kind, int aniSel)
        {
            var p = GetPlayer(victim);
            if (p != null) p.RefreshPkState();
        }

        /// <summary>Spawn everything that was waiting. The queue is copied and emptied
        /// before any spawn runs.</summary>
        private void DrainPending()
        {
            if (Pending.Count == 0) return;
            // The queue is copied and emptied before any spawn runs, so nothing that queues during
            // a spawn changes the collection being walked.
            var drained = new List<PendingSpawn>(Pending.Values);
            Pending.Clear();
            foreach (var s in drained)
            {
                SpawnPlayer(s.ChaNum, s.Name, s.ClassIndex, s.School, s.Sex, s.Face, s.Hair,
                            s.UpperMid, s.LowerMid, s.FootMid, s.WeaponMid, s.Pos, s.RotY,
                            s.Hp, s.MaxHp, s.Level,
                            s.HairColor, s.UpperSid, s.LowerSid, s.FootSid, s.WeaponSid,
                            s.HeadMid, s.HeadSid, s.HandMid, s.HandSid, s.LHandMid, s.LHandSid,
                            s.BeltMid, s.BeltSid);
            }
            Debug.Log($"[RemotePlayer] drained {drained.Count} spawn(s) queued during the rebuild.");
        }

        private readonly struct PendingSpawn
        {
            public readonly int ChaNum;
            public readonly string Name;
            public readonly int ClassIndex, School, Sex, Face, Hair, HairColor;
            public readonly int HandMid, HandSid, LHandMid, LHandSid, BeltMid, BeltSid;
            public readonly int UpperMid, LowerMid, FootMid, WeaponMid;
            public readonly int UpperSid, LowerSid, FootSid, WeaponSid, HeadMid, HeadSid;
            public readonly Vector3 Pos;
            public readonly float RotY;
            public readonly int Hp, MaxHp, Level;

            public PendingSpawn(int chaNum, string name, int classIndex, int school, int sex, int face, int hair,
                                int upperMid, int lowerMid, int footMid, int weaponMid, Vector3 pos, float rotY,
                                int hp, int maxHp, int level,
                                int hairColor, int upperSid, int lowerSid, int footSid, int weaponSid,
                                int headMid, int headSid, int handMid, int handSid,
                                int lhandMid, int lhandSid, int beltMid, int beltSid)
            {
                ChaNum = chaNum; Name = name; ClassIndex = classIndex; School = school;
                Sex = sex; Face = face; Hair = hair; HairColor = hairColor;
                HandMid = handMid; HandSid = handSid; LHandMid = lhandMid; LHandSid = lhandSid;
                BeltMid = beltMid; BeltSid = beltSid;
                UpperMid = upperMid; LowerMid = lowerMid; FootMid = footMid; WeaponMid = weaponMid;
                UpperSid = upperSid; LowerSid = lowerSid; FootSid = footSid; WeaponSid = weaponSid;
                HeadMid = headMid; HeadSid = headSid;
                Pos = pos; RotY = rotY; Hp = hp; MaxHp = maxHp; Level = level;
            }
        }

        private readonly struct TierEntry
        {
            public readonly float SqrDist;
            public readonly RemotePlayer Player;

            public TierEntry(float sqrDist, RemotePlayer player)
            {
                SqrDist = sqrDist; Player = player;
            }
        }

        private void OnDestroy()
        {
            RanPvpClient.HostileChanged -= OnPvpStateChanged;
            RanPvpClient.PkModeChanged -= OnPvpModeChanged;
            RanPvpClient.PvpDamaged -= OnPvpDamaged;
            // Instance is cleared only if it still points here, since another manager may have
            // taken over.
            if (Instance == this)
                Instance = null;
            // Only live avatars are destroyed here. Queued spawns stay for the next manager.
            ClearAll();
        }

        /// <summary>Spawned avatars( chaNum --> player ), read-only for queries that
        /// need to walk every body.</summary>
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, RemotePlayer>> All
        {
            // This is the live dictionary. Spawning or despawning while enumerating it will throw.
            get { return players; }
        }

        /// <summary>Destroys every spawned avatar.</summary>
        public void ClearAll()
        {
            foreach (var kv in players)
                if (kv.Value != null && kv.Value.gameObject != null)
                    Destroy(kv.Value.gameObject);
            players.Clear();
        }

        /// <summary>The spawned avatar for a character number, or null.</summary>
        public RemotePlayer GetPlayer(int chaNum)
        {
            players.TryGetValue(chaNum, out var p);
            return p;
        }

        /// <summary>Re-evaluate every spawned avatar's party badge and my own nameplate
        /// after a party change, so the badges appear and clear live without a respawn.</summary>
        public void RefreshPartyTags()
        {
            foreach (var kv in players)
                if (kv.Value != null) kv.Value.RefreshPartyTag();
            PlayerNameplate.Local?.SetPartyTag(RanPartyClient.InParty, RanPartyClient.IsMaster);
        }

        /// <summary>Re-evaluate every spawned avatar's club tag after a club change,
        /// so tags appear and clear live.</summary>
        public void RefreshClubTags()
        {
            foreach (var kv in players)
                if (kv.Value != null) kv.Value.RefreshClubTag();
        }

        void OnMarkChanged(int clubId)
        {
            RefreshClubTags();
            if (clubId == RanClubClient.ClubId)
                PlayerNameplate.Local?.SetClubTag(RanClubClient.MyNick, RanClubClient.ClubName, true, RanClubClient.ClubId);
        }

        /// <summary>
        /// Party and club events follow enable state. The PvP events are tied to Awake and
        /// OnDestroy instead.
        /// </summary>
        void OnEnable()
        {
            RanPartyClient.Changed += RefreshPartyTags;
            RanClubClient.Changed += RefreshClubTags;
            RanClubClient.MarkChanged += OnMarkChanged;
            RanClubBattleClient.Changed += RefreshClubTags;
        }
        void OnDisable()
        {
            RanPartyClient.Changed -= RefreshPartyTags;
            RanClubClient.Changed -= RefreshClubTags;
            RanClubClient.MarkChanged -= OnMarkChanged;
            RanClubBattleClient.Changed -= RefreshClubTags;
        }

        /// <summary>Resolve a displayed name to the spawned avatar's Transform. Exact,
        /// case-sensitive match; null if that player isn't spawned nearby.</summary>
        public Transform FindByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var p in players.Values)
            {
                // This is a linear scan, and if names repeat the first match wins.
                if (p != null && string.Equals(p.DisplayName, name, StringComparison.Ordinal))
                    return p.transform;
            }
            return null;
        }

        // -------- crowd outfit tier --------

        /// <summary>Number of spawned avatars currently wearing the full outfit.</summary>
        internal int FullOutfitCount
        {
            get
            {
                int n = 0;
                foreach (var p in players.Values)
                    if (p != null && p.Tier == RemotePlayer.OutfitTier.Full) n++;
                return n;
            }
        }

        /// <summary>Distances are measured from the local player, else the main camera,
        /// else this manager.</summary>
        private Vector3 TierOrigin()
        {
            var local = PlayerMovement.LocalPlayer;
            if (local != null) return local.transform.position;
            var cam = Camera.main;
            if (cam != null) return cam.transform.position;
            return transform.position;
        }

        /// <summary>A new arrival dresses fully only if fewer than InstantFullRank avatars
        /// stand nearer; otherwise (or while dressing is paused) it starts at the base tier.</summary>
        private RemotePlayer.OutfitTier SpawnTierFor(Vector3 pos)
        {
            // While dressing is paused, every arrival starts at the base tier.
            if (RanMemoryGovernor.DressPaused) return RemotePlayer.OutfitTier.Base;
            Vector3 origin = TierOrigin();
            float mine = (pos - origin).sqrMagnitude;
            int nearer = 0;
            foreach (var p in players.Values)
            {
                if (p == null) continue;
                // The scan stops at the 8th nearer avatar. Equal distance does not count as
                // nearer, so with 7 nearer the arrival is dressed fully, and with 8 it starts at
                // base.
                if ((p.transform.position - origin).sqrMagnitude < mine && ++nearer >= InstantFullRank) break;
            }
            return nearer < InstantFullRank ? RemotePlayer.OutfitTier.Full : RemotePlayer.OutfitTier.Base;
        }

        /// <summary>Upgrades the nearest base-tier avatars to the full outfit, a few per
        /// tick, and fewer and slower while dressing is paused.</summary>
        internal void TickCrowdTier()
        {
            float now = Time.unscaledTime;
            // The next tick time is set before the early exits, so even an empty crowd is checked
            // only once per interval.
            if (now < nextTierTickAt) return;
            bool paused = RanMemoryGovernor.DressPaused;
            nextTierTickAt = now + (paused ? TierTickIntervalPaused : TierTickInterval);
            if (players.Count == 0) return;

            // Sorting is skipped entirely when nothing is waiting to upgrade.
            bool anyBase = false;
            foreach (var p in players.Values)
            {
                if (p != null && p.Tier == RemotePlayer.OutfitTier.Base) { anyBase = true; break; }
            }
            if (!anyBase) return;

            Vector3 origin = TierOrigin();
            if (tierOrder == null) tierOrder = new List<TierEntry>();
            if (nearerFirst == null) nearerFirst = (a, b) => a.SqrDist.CompareTo(b.SqrDist);
            tierOrder.Clear();
            foreach (var p in players.Values)
            {
                if (p != null) tierOrder.Add(new TierEntry((p.transform.position - origin).sqrMagnitude, p));
            }
            tierOrder.Sort(nearerFirst);

            int budget = paused ? TierRedressesPerTickPaused : TierRedressesPerTick;
            // The budget counts only real upgrades, nearest first. For example, 10 base avatars
            // are all full after 4 ticks (3, 3, 3, 1), about 1.5 s.
            for (int i = 0; i < tierOrder.Count && budget > 0; i++)
            {
                var p = tierOrder[i].Player;
                if (p == null || p.Tier != RemotePlayer.OutfitTier.Base) continue;
                budget--;
                p.SetTier(RemotePlayer.OutfitTier.Full);
            }
            // The list is emptied so it holds no avatar references between ticks.
            tierOrder.Clear();
        }

        /// <summary>Re-dress every avatar after the outfit option changed.</summary>
        public static void RefreshOutfitOption()
        {
            var mgr = Instance;
            if (mgr == null) return;
            // This walks the child hierarchy with inactive objects included, not the dictionary.
            foreach (var p in mgr.GetComponentsInChildren<RemotePlayer>(true))
            {
                if (p != null) p.RedressCurrent();
            }
        }

        // -------- spawn / despawn --------

        /// <summary>Spawn or update a remote avatar. An existing avatar with the same look
        /// only has its state updated; a changed look rebuilds it.</summary>
        public void SpawnPlayer(int chaNum, string name, int classIndex, int school, int sex, int face, int hair,
                                int upperMid, int lowerMid, int footMid, int weaponMid,
                                Vector3 pos, float rotY, int hp, int maxHp, int level,
                                int hairColor = 0, int upperSid = -1, int lowerSid = -1,
                                int footSid = -1, int weaponSid = -1,
                                int headMid = 0, int headSid = -1,
                                int handMid = 0, int handSid = -1,
                                int lhandMid = 0, int lhandSid = -1,
                                int beltMid = 0, int beltSid = -1)
        {
            if (players.TryGetValue(chaNum, out var existing))
            {
                // The look compares only name, class, sex, face, hair and hair colour. Gear
                // arguments are ignored on this path.
                if (existing.SameLook(name, classIndex, sex, face, hair, hairColor))
                {
                    existing.UpdateState(pos, rotY, hp, maxHp);
                    return;
                }
                // A changed look destroys the avatar and builds a new one.
                DespawnPlayer(chaNum);
            }

            var go = new GameObject($"RemotePlayer_{chaNum}_{name}");
            // Avatars are parented under the manager so that RefreshOutfitOption finds them as
            // children.
            go.transform.SetParent(transform, false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, rotY, 0f);
            var rp = go.AddComponent<RemotePlayer>();
            // Outside lite mode no tier is preset.
            if (RanPage.IsLite)
            {
                // The tier is chosen before the avatar is added to the map, so it is never counted
                // against itself.
                var tier = SpawnTierFor(pos);
                if (tier == RemotePlayer.OutfitTier.Base)
                    RanRuntimeCounters.Inc(RanCounter.OutfitDowngrade, null);
                rp.PresetTier(tier);
            }
            rp.Init(chaNum, name, classIndex, school, sex, face, hair,
                    upperMid, lowerMid, footMid, weaponMid, pos, rotY, hp, maxHp, level,
                    hairColor, upperSid, lowerSid, footSid, weaponSid,
                    headMid, headSid, handMid, handSid, lhandMid, lhandSid, beltMid, beltSid);
            // The avatar is stored before the tag refreshes run.
            players[chaNum] = rp;
            rp.RefreshPartyTag();
            rp.RefreshClubTag();
            rp.RefreshStallTitle();
            rp.RefreshTitle();
            rp.RefreshRankTitle();
            rp.RefreshPkState();
            RanTransformClient.OnPlayerSpawned(chaNum);
        }

        public void DespawnPlayer(int chaNum)
        {
            if (!players.TryGetValue(chaNum, out var p)) return;
            // It is removed from the map at once, while the GameObject is destroyed at the end of
            // the frame.
            players.Remove(chaNum);
            if (p != null && p.gameObject != null)
                Destroy(p.gameObject);
        }
    }
}
