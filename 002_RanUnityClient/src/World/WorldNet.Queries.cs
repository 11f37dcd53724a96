/*
 * Answers gameplay queries over the mob table (`mobs`, keyed by GaeaId) and decodes remote-player
 * network packets. The queries skip views whose Root is missing or inactive, whose Hp is zero or
 * less, or which count as NPCs, and they measure distance on the XZ plane only. The packet
 * handlers check payload length, read fixed little-offset fields with BitConverter and pass the
 * values to the remote-player manager and to per-player registries. The record types, caches,
 * pending-spawn and pending-move queues and pick buffers declared at the end hold state that the
 * rest of the partial class shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;


namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        private const int MobRecordSize = 44;


        private const int MoveRecordSize = 28;

        /// <summary>
        /// Returns each distinct display name among eligible mobs, nearest first, measured from the
        /// player or from the world origin when there is no player. A repeated name keeps its
        /// smallest distance. For example, Wolf at sqr 400, then Bear at 225, then Wolf at 100
        /// gives (Wolf,400), (Bear,225), then Wolf is replaced by 100, so the sorted result is
        /// [Wolf, Bear].
        /// </summary>
        public List<string> VisibleCrowNames()
        {
            var hits = new List<(string Name, float Sqr)>();
            Vector3 at = player != null ? player.position : Vector3.zero;
            foreach (var kv in mobs)
            {
                var crow = kv.Value;
                // Unlike CollectMobsInRadius, this filter also drops allies and training dummies.
                if (crow.Root == null || !crow.Root.activeSelf || crow.Hp <= 0
                    || crow.IsNpc || crow.IsAlly
                    || CheckIsNpc(crow.CrowId) || RanTrainingDummy.IsDummy(crow.CrowId)) continue;
                string name = MobPlainName(crow);
                if (string.IsNullOrEmpty(name)) continue;
                Vector3 d = crow.Root.transform.position - at;
                // Height is flattened, so a mob on a ledge ranks by its ground distance alone.
                d.y = 0f;
                float sqr = d.sqrMagnitude;
                // This is a linear search per mob, so the cost grows with the square of the number
                // of mobs sharing the table.
                int have = hits.FindIndex(h => h.Name == name);
                if (have < 0) hits.Add((name, sqr));
                else if (sqr < hits[have].Sqr) hits[have] = (name, sqr);
            }
            hits.Sort((a, b) => a.Sqr.CompareTo(b.Sqr));
            var names = new List<string>(hits.Count);
            foreach (var h in hits) names.Add(h.Name);
            return names;
        }

        /// <summary>
        /// Returns the GaeaId of the nearest eligible mob strictly inside maxRange, or 0 when none
        /// qualifies. A null `allowed` accepts every eligible mob. Because the comparison is
        /// strict, a mob exactly at maxRange is excluded, and on a tie the mob enumerated first
        /// wins.
        /// </summary>
        public int NearestAllowedMob(Vector3 from, float maxRange, Func<int, string, Vector3, bool> allowed)
        {
            int best = 0;
            // Squared distances avoid square roots. For example, maxRange 10 compares against 100.
            float bestSqr = maxRange * maxRange;
            foreach (var kv in mobs)
            {
                var crow = kv.Value;
                if (crow.Root == null || !crow.Root.activeSelf || crow.Hp <= 0 || crow.IsNpc || crow.IsAlly
                    || CheckIsNpc(crow.CrowId) || RanTrainingDummy.IsDummy(crow.CrowId)) continue;
                string name = MobPlainName(crow);
                // The callback runs before the range test, so it is invoked for eligible mobs that
                // are out of range too.
                if (allowed != null && !allowed(crow.GaeaId, name, crow.Root.transform.position)) continue;
                Vector3 d = crow.Root.transform.position - from;
                d.y = 0f;
                float sqr = d.sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = crow.GaeaId; }
            }
            return best;
        }

        /// <summary>
        /// Returns null for an unknown GaeaId.
        /// </summary>
        public string MobName(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out MobView crow) ? MobPlainName(crow) : null;
        }

        /// <summary>
        /// Appends to `into` without clearing it. A null list is a no-op. Training dummies and
        /// allies are filtered as in the other queries, except that dummies are kept here. A mob
        /// exactly on the radius is included, because only distances strictly greater are skipped.
        /// </summary>
        public void CollectMobsInRadius(Vector3 centre, float radius, List<(int GaeaId, Vector3 Pos)> into)
        {
            if (into == null) return;
            float sqr = radius * radius;
            foreach (var kv in mobs)
            {
                var crow = kv.Value;
                if (crow.Root == null || !crow.Root.activeSelf || crow.Hp <= 0
                    || crow.IsNpc || crow.IsAlly || CheckIsNpc(crow.CrowId)) continue;
                Vector3 p = crow.Root.transform.position;
                Vector3 d = p - centre;
                d.y = 0f;
                if (d.sqrMagnitude > sqr) continue;
                into.Add((crow.GaeaId, p));
            }
        }

        /// <summary>
        /// One row of a mob list snapshot. Sqr is the squared horizontal distance from the query
        /// point.
        /// </summary>
        public struct MobListEntry
        {
            public int GaeaId;
            public int CrowId;
            public int Level;
            public int Hp;
            public int MaxHp;
            public string Name;
            public float Sqr;
        }

        /// <summary>
        /// Clears `into`, then fills it with eligible mobs whose distance is at most maxRange,
        /// optionally limited to those MobOnScreen accepts and optionally without training dummies.
        /// The result is sorted nearest first.
        /// </summary>
        public void CollectAliveMobsSorted(Vector3 from, float maxRange, bool onScreenOnly,
            List<MobListEntry> into, bool includeTrainingDummies = true)
        {
            if (into == null) return;
            into.Clear();
            float maxSqr = maxRange * maxRange;
            foreach (var kv in mobs)
            {
                var crow = kv.Value;
                if (crow.Root == null || !crow.Root.activeSelf || crow.Hp <= 0
                    || crow.IsNpc || crow.IsAlly || CheckIsNpc(crow.CrowId)) continue;
                if (!includeTrainingDummies && RanTrainingDummy.IsDummy(crow.CrowId)) continue;
                if (onScreenOnly && !MobOnScreen(crow)) continue;
                Vector3 d = crow.Root.transform.position - from;
                d.y = 0f;
                float sqr = d.sqrMagnitude;
                if (sqr > maxSqr) continue;
                int lvl = crow.Level;
                // A view with no positive level falls back to the crowLevels cache by CrowId, and
                // to 0 when that misses. For example, Level 0 with crowLevels[CrowId] = 12 gives
                // 12.
                if (lvl <= 0 && !crowLevels.TryGetValue(crow.CrowId, out lvl)) lvl = 0;
                into.Add(new MobListEntry
                {
                    GaeaId = crow.GaeaId, CrowId = crow.CrowId, Level = lvl, Hp = crow.Hp,
                    MaxHp = crow.MaxHp, Name = MobPlainName(crow), Sqr = sqr,
                });
            }
            // List.Sort is not stable, so entries at equal distance may come out in either order.
            into.Sort((a, b) => a.Sqr.CompareTo(b.Sqr));
        }

        /// <summary>
        /// Returns false for an unknown GaeaId.
        /// </summary>
        public bool IsTrainingDummy(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out MobView crow) && RanTrainingDummy.IsDummy(crow.CrowId);
        }


        /// <summary>
        /// Unlike the list queries, this does not check IsAlly, and training dummies count as
        /// alive.
        /// </summary>
        public bool IsMobAlive(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out MobView crow)
                && crow.Root != null && crow.Root.activeSelf && crow.Hp > 0
                && !crow.IsNpc && !CheckIsNpc(crow.CrowId);
        }


        /// <summary>
        /// Returns null when the id is unknown or the Root is gone. An inactive Root still yields
        /// its position.
        /// </summary>
        public Vector3? MobPosition(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out MobView crow) && crow.Root != null
                ? crow.Root.transform.position : (Vector3?)null;
        }


        public Transform MobRoot(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out MobView crow) && crow.Root != null
                ? crow.Root.transform : null;
        }


        /// <summary>
        /// Returns null for a missing view or Root. It can also return null when the view has no
        /// Animator.
        /// </summary>
        public Animator MobAnimator(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out MobView crow) && crow.Root != null ? crow.Anim : null;
        }

        /// <summary>
        /// Finds the nearest NPC within talking reach. Reach grows with the asker's radius and a
        /// quarter of the NPC's body height. For example, askerRadius 10 and BodyHeight 40 give
        /// 50+10+10 = 70, so sq must be at most 4900. Hp and active state are not checked here. The
        /// method returns the dictionary key, or 0 if no NPC is in reach.
        /// </summary>
        public int NearestTalkableNpc(Vector3 from, float askerRadius)
        {
            int best = 0;
            float bestSq = float.MaxValue;
            foreach (var kv in mobs)
            {
                MobView crow = kv.Value;
                if (!crow.IsNpc || crow.Root == null) continue;
                float reach = 50f + askerRadius + crow.BodyHeight * 0.25f;
                Vector3 d = crow.Root.transform.position - from;
                d.y = 0f;
                float sq = d.sqrMagnitude;
                // An NPC must be strictly closer than the current best to replace it, so on a tie
                // the first one enumerated stays.
                if (sq > reach * reach || sq >= bestSq) continue;
                bestSq = sq;
                best = kv.Key;
            }
            return best;
        }


        /// <summary>
        /// Returns the bar pivot only while the name plate is both visible and not hidden;
        /// otherwise it returns null.
        /// </summary>
        public Transform MobPlate(int gaeaId)
        {
            return mobs.TryGetValue(gaeaId, out MobView crow) && crow.NameVisible && !crow.HideName
                ? crow.BarPivot : null;
        }


        public float MobBodyHeight(int gaeaId)
        {
            // An unknown id falls back to unitScale, which defaults to 20.
            return mobs.TryGetValue(gaeaId, out MobView crow) ? crow.BodyHeight : unitScale;
        }

        public bool TryGetMobStatus(int gaeaId, out string name, out int hp, out int maxHp)
        {
            // The out values are reset first, so a false result always leaves null and zeros.
            name = null; hp = 0; maxHp = 0;
            if (!mobs.TryGetValue(gaeaId, out MobView crow) || crow.Root == null) return false;
            name = MobPlainName(crow);
            hp = crow.Hp;
            maxHp = crow.MaxHp;
            return true;
        }


        /// <summary>
        /// Static set of GaeaIds whose spawn packet carried a nonzero flag byte; all WorldNet
        /// instances share it.
        /// </summary>
        public static readonly HashSet<int> GmChaNums = new HashSet<int>();
        /// <summary>
        /// Decodes a remote-player spawn. A 72-byte fixed header is followed by the name and a
        /// chain of optional sections, each read only if enough bytes remain, so a shorter packet
        /// leaves the later values at their defaults. The value at offset 68 is passed on as maxMp
        /// and is also used as the name's byte length, so every later offset is shifted by it. For
        /// example, with maxMp 6 the name takes bytes 72 to 77, partySlot is at 78, the four ints
        /// run from 82 to 97, and baseRow is 98.
        /// </summary>
        private void HandlePlayerSpawn(byte[] payload)
        {
            // A packet shorter than the fixed header is dropped silently.
            if (payload.Length < 72) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            int playChaNum = BitConverter.ToInt32(payload, 4);
            int playChaNumW = BitConverter.ToInt32(payload, 8);
            int chaNum = BitConverter.ToInt32(payload, 12);
            int sex = BitConverter.ToInt32(payload, 16);
            int school = BitConverter.ToInt32(payload, 20);
            int hair = BitConverter.ToInt32(payload, 24);
            int face = BitConverter.ToInt32(payload, 28);
            int level = BitConverter.ToInt32(payload, 32);
            int runSpeed = BitConverter.ToInt32(payload, 36);
            float x = BitConverter.ToSingle(payload, 40);
            float y = BitConverter.ToSingle(payload, 44);
            float z = BitConverter.ToSingle(payload, 48);
            float rotY = BitConverter.ToSingle(payload, 52);
            int hp = BitConverter.ToInt32(payload, 56);
            int maxHp = BitConverter.ToInt32(payload, 60);
            int mp = BitConverter.ToInt32(payload, 64);
            int maxMp = BitConverter.ToInt32(payload, 68);
            string name = "Player";
            // The name is decoded only when its length is positive and all of its bytes are
            // present; otherwise it stays "Player".
            if (payload.Length >= 72 + maxMp && maxMp > 0)
            {
                name = System.Text.Encoding.UTF8.GetString(payload, 72, maxMp);
            }
            int partySlot = 0;
            if (payload.Length >= 76 + maxMp)
            {
                partySlot = BitConverter.ToInt32(payload, 72 + maxMp);
            }
            int partySlotW = -1, hairS = -1, faceS = -1;
            int partySlotWS = -1;
            // The four ints take the 16 bytes after partySlot, so this needs 92 + maxMp bytes in
            // total.
            if (payload.Length >= 92 + maxMp)
            {
                partySlotW = BitConverter.ToInt32(payload, 76 + maxMp);
                partySlotWS = BitConverter.ToInt32(payload, 80 + maxMp);
                hairS = BitConverter.ToInt32(payload, 84 + maxMp);
                faceS = BitConverter.ToInt32(payload, 88 + maxMp);
            }
            int bSchPoint = 0, bSchAttend = -1;
            int karmaPoint = 0, karmaTotal = -1;
            int carrierClass = 0, carrierSetID = -1;
            int pk = 0, cc = -1;
            RanGradeGlow.GradePack grade = default;
            int baseRow = 92 + maxMp;
            if (payload.Length >= baseRow + 4)
            {
                // The club section is an id followed by two length-prefixed strings. ReadSpawnStr
                // advances `at` past each one.
                int cid = BitConverter.ToInt32(payload, baseRow);
                int at = baseRow + 4;
                string cname = ReadSpawnStr(payload, ref at);
                string master = ReadSpawnStr(payload, ref at);
                RanClubClient.SetTag(gaeaId, cid, cname, master);
                // The 10-byte vehicle block holds two ints, a flag byte and a further byte.
                if (payload.Length >= at + 10)
                {
                    int vehMid = BitConverter.ToInt32(payload, at);
                    int vehSid = BitConverter.ToInt32(payload, at + 4);
                    RanVehicleClient.SetRemote(gaeaId, vehMid, vehSid,
                        payload[at + 8] != 0, payload[at + 9]);
                    at += 10;
                // This check sits inside the vehicle block, so the stall and every later section
                // are read only when the vehicle block was present. The minimum of 3 bytes covers
                // a 2-byte string length and the open flag.
                if (payload.Length >= at + 3)
                {
                    string stall = ReadSpawnStr(payload, ref at);
                    // If the stall string ran to the end of the payload, the open flag defaults to
                    // 0.
                    byte open = at < payload.Length ? payload[at] : (byte)0;
                    RanMarketClient.SetRemoteStall(gaeaId, stall, open != 0);
                    at++;
                    if (payload.Length >= at + 8)
                    {
                        bSchPoint = BitConverter.ToInt32(payload, at);
                        bSchAttend = BitConverter.ToInt32(payload, at + 4);
                        at += 8;
                        // Two bytes are the least a title can take: its length prefix.
                        if (payload.Length >= at + 2)
                        {
                            string title = ReadSpawnStr(payload, ref at);
                            RanTitleClient.SetRemote(gaeaId, title);
                            if (payload.Length >= at + 16)
                            {
                                karmaPoint = BitConverter.ToInt32(payload, at);
                                karmaTotal = BitConverter.ToInt32(payload, at + 4);
                                carrierClass = BitConverter.ToInt32(payload, at + 8);
                                carrierSetID = BitConverter.ToInt32(payload, at + 12);
                                at += 16;
                                // The grade pack is read from the 5 bytes after the four ints, and
                                // `at` then advances by that fixed size.
                                grade = RanGradeGlow.GradePack.Read(payload, at);
                                at += 5;
                                if (payload.Length >= at + 8)
                                {
                                    pk = BitConverter.ToInt32(payload, at);
                                    cc = BitConverter.ToInt32(payload, at + 4);
                                    at += 8;
                                    if (payload.Length >= at + 1)
                                    {
                                        // A zero flag removes the id, so a respawn with the flag
                                        // cleared drops an earlier entry.
                                        if (payload[at] != 0) GmChaNums.Add(gaeaId);
                                        else GmChaNums.Remove(gaeaId);
                                        at++;
                                        // Both tails are read at fixed positions. The overhead
                                        // tail starts 86 bytes after the vehicle tail, and `at` is
                                        // not advanced past either one.
                                        Ep1.Ep1Vehicle.ReadSpawnTail(gaeaId, payload, at);
                                        Ep1.Ep1Overhead.ReadSpawnTail(gaeaId, payload, at + 86);
                                    }
                                }
                            }
                        }
                    }
                }
                }
            }
            // This runs even when the grade section was absent, in which case it records the
            // default pack for this id.
            RanGradeGlow.Remember(gaeaId, grade);
            // This is called after the club, vehicle, stall, title and GM registries above have
            // been updated for this GaeaId.
            RemotePlayerManager.SpawnOrQueue(gaeaId, name, playChaNum, school,
                sex, face, hair, upperMid: 0, lowerMid: 0, footMid: 0, weaponMid: runSpeed,
                new Vector3(x, y, z), rotY, hp, maxHp, level, partySlot, partySlotW, partySlotWS, hairS, faceS,
                bSchPoint, bSchAttend, karmaPoint, karmaTotal, carrierClass, carrierSetID, pk, cc);
        }

        /// <summary>
        /// Reads a 2-byte length in machine byte order followed by that many UTF-8 bytes, and
        /// advances `at` past both. For example, 03 00 'A' 'B' 'C' returns "ABC" with `at` advanced
        /// by 5. If the prefix is missing, it returns an empty string and leaves `at` unchanged.
        /// For a zero length or an overrun, it returns an empty string with `at` moved past the
        /// prefix only.
        /// </summary>
        private static string ReadSpawnStr(byte[] p, ref int at)
        {
            if (at + 2 > p.Length) return string.Empty;
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (n == 0 || at + n > p.Length) return string.Empty;
            string s = System.Text.Encoding.UTF8.GetString(p, at, n); at += n;
            return s;
        }

        /// <summary>
        /// The payload is the GaeaId then the action id. It is ignored when the manager or the
        /// player is absent.
        /// </summary>
        private void HandleGestureBrd(byte[] payload)
        {
            if (payload.Length < 8) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            int action = BitConverter.ToInt32(payload, 4);
            var remote = RemotePlayerManager.Instance?.GetPlayer(gaeaId);
            if (remote == null) return;
            RanGestureAnimation.Play(remote.gameObject, remote.Sex, action);
        }

        public struct NpcShopItem
        {
            public int MainId;
            public int SubId;
            public int TurnNum;
            public long Price;
            public byte ExType;
            public int GiveCount;
            public ExchangeNeed[] Needs;
            public int PosX, PosY;
            /// <summary>
            /// Any nonzero ExType marks an exchange item.
            /// </summary>
            public bool IsExchange => ExType != 0;
        }

        public struct ExchangeNeed
        {
            public int MainId;
            public int SubId;
            public int Count;
        }

        public struct RebuyItem
        {
            public long Price;
            public GameSession.OwnedItem Item;
        }

        private struct CrowLabel
        {
            public string Name;
            public byte Kind;
        }



        /// <summary>
        /// Tears down a remote player. It cancels a spawn that is still queued or removes the live
        /// one, then clears the per-GaeaId state that the vehicle, title, transform, buff,
        /// status-visual, skill-effect and dominate clients keep.
        /// </summary>
        private void HandlePlayerDespawn(byte[] payload)
        {
            if (payload.Length < 4) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            RemotePlayerManager.DespawnOrCancel(gaeaId);
            RanVehicleClient.ForgetRemote(gaeaId);
            RanTitleClient.ForgetRemote(gaeaId);
            RanTransformClient.ForgetRemote(gaeaId);
            RanBuffClient.ForgetRemote(gaeaId);
            RanStateBlowVisual.Forget(gaeaId);
            RanSkillEffects.OnCasterGone(gaeaId);
            RanDominateClient.OnTargetGone(0, gaeaId);
        }

        /// <summary>
        /// The first 16 bytes (id and x, y, z) are required. Speed and the run byte are optional,
        /// and -1 is passed to MoveTo when the packet omits them.
        /// </summary>
        private void HandlePlayerMoveBrd(byte[] payload)
        {
            if (payload.Length < 16) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            float x = BitConverter.ToSingle(payload, 4);
            float y = BitConverter.ToSingle(payload, 8);
            float z = BitConverter.ToSingle(payload, 12);
            float spd = payload.Length >= 20 ? BitConverter.ToSingle(payload, 16) : -1f;
            int run = payload.Length >= 21 ? payload[20] : -1;
            if (RemotePlayerManager.Instance != null)
            {
                var remote = RemotePlayerManager.Instance.GetPlayer(gaeaId);
                if (remote != null) remote.MoveTo(new Vector3(x, y, z), spd, run);
            }
        }

        /// <summary>
        /// Twelve bytes are required. The kind byte defaults to 2 and the speed to 1 when absent.
        /// The speed float starts at offset 13, directly after the kind byte.
        /// </summary>
        private void HandlePlayerAttackBrd(byte[] payload)
        {
            if (payload.Length < 12) return;
            int gaeaId = BitConverter.ToInt32(payload, 0);
            int actionId = BitConverter.ToInt32(payload, 4);
            int targetId = BitConverter.ToInt32(payload, 8);
            int kind = payload.Length >= 13 ? payload[12] : 2;
            float spd = payload.Length >= 17 ? BitConverter.ToSingle(payload, 13) : 1f;
            if (RemotePlayerManager.Instance != null)
            {
                var remote = RemotePlayerManager.Instance.GetPlayer(gaeaId);
                if (remote != null) remote.PlayAttack(actionId, targetId, kind, spd);
            }
        }

        /// <summary>
        /// These static caches are shared by all instances. crowLevels is keyed by CrowId, as the
        /// level fallback in CollectAliveMobsSorted shows.
        /// </summary>
        private static readonly Dictionary<int, CrowLabel> crowNames = new Dictionary<int, CrowLabel>();
        private static readonly Dictionary<int, int> crowLevels = new Dictionary<int, int>();
        private static int nameColorLevel = -1;
        private static readonly Color NameColorHostile = new Color(1f, 0f, 0f);
        private static readonly Color NameColorNoExp = new Color(0.72156864f, 0.72156864f, 0.72156864f);
        private static readonly Color NameColorScenery = Color.white;
        private static readonly Color NameColorNpc = Color.white;
        private static readonly Color NameColorAlly = new Color(0.55f, 0.9f, 1f);
        private static readonly Dictionary<int, Sprite> pillarFillCache = new Dictionary<int, Sprite>();


        /// <summary>
        /// Reads a count byte, so at most 255 rows, and then that many pairs of strings via
        /// ReadMeterStr. It returns false when the count byte is missing or either string comes
        /// back null. Rows added before the failure stay in `into`, and `at` is left wherever
        /// reading stopped.
        /// </summary>
        internal static bool ReadSourceRows(byte[] p, ref int at, List<(string, string)> into)
        {
            if (p.Length < at + 1) return false;
            int n = p[at++];
            for (int i = 0; i < n; i++)
            {
                string t = ReadMeterStr(p, ref at);
                string v = ReadMeterStr(p, ref at);
                if (t == null || v == null) return false;
                into.Add((t, v));
            }
            return true;
        }

        internal static (int Mid, int Sid) WornLookColor(int slot)
        {
            return GameSession.LookAt(slot);
        }

        private static float skillRefusedNoticeAt = -10f;
        private float nextSkillRequest = 1f;
        private float nextItemRequest = 1f;
        private readonly int[] vitalLossCarry = new int[3];
        private readonly float[] vitalLossNextPop = new float[3];
        private readonly HashSet<int> awaitingModel = new HashSet<int>();
        private readonly List<int> awaitingScratch = new List<int>();

        /// <summary>
        /// The state of one spawned mob, held in `mobs`. The queries above treat a null or inactive
        /// Root as absent and Hp of zero or less as dead.
        /// </summary>
        private sealed class MobView
        {
            public int GaeaId;
            public int CrowId;
            public int Hp;
            public int MaxHp;
            public int Level;
            public GameObject Root;
            public bool IsNpc;
            public bool IsAlly;
            public bool HideName;
            public float SkillPoseUntil;
            public float PushUntil;
            public float PoseSpeedUntil;
            public float PoseSpeed = 1f;
            public bool NameVisible = true;
            public Transform BarFill;
            public Transform BarPivot;
            public GameObject BarRoot;
            public float EngagedUntil;
            public bool BarShown;
            public Vector3 PlateScale0;
            public float NextSightCheck;
            public bool Sighted = true;
            public TextMesh NameLabel;
            public Transform NameBackdrop;
            public SpriteRenderer Marker;
            public TextMesh MarkerGlyph;
            public Transform PillarBadge;
            public SpriteRenderer[] PillarFill;
            public TextMesh[] PillarPct;
            public int[] PillarShownPct;
            public byte MarkerKind;
            public float BodyHeight;
            public Animator Anim;
            public Vector3 Dest;
            public float MoveSpeed;
            public bool Dead;
            public float GroundY;
            public float NextGroundProbe;
            public float SpawnScale;
            public string AwaitingModel;
            public GameObject Capsule;
            public float CapsuleSince;
        }

        /// <summary>
        /// Hashing the parameter name once avoids a string lookup each time the mob animator's
        /// Speed is set.
        /// </summary>
        private static readonly int MobSpeedHash = Animator.StringToHash("Speed");

        /// <summary>
        /// Keyed by GaeaId: MobName and the other per-id lookups use the GaeaId as the key.
        /// </summary>
        private readonly Dictionary<int, MobView> mobs = new Dictionary<int, MobView>();
        /// <summary>
        /// Also serves as the fallback body height in MobBodyHeight.
        /// </summary>
        private float unitScale = 20f;

        private static readonly string[] PlayerReactions = { "Hit", "Die", "Revive" };

        public sealed class MobClickTarget : MonoBehaviour
        {
            public int GaeaId;
        }

        private readonly HashSet<string> missingModelWarned = new HashSet<string>();
        private readonly HashSet<string> mobAnimAudited = new HashSet<string>();

        /// <summary>
        /// An immutable copy of one mob spawn's fields, kept in pendingSpawns.
        /// </summary>
        private readonly struct PendingSpawn
        {
            public readonly int GaeaId;
            public readonly int CrowId;
            public readonly int Level;
            public readonly Vector3 Pos;
            public readonly float RotY;
            public readonly int Hp;
            public readonly int MaxHp;
            public readonly float Scale;
            public readonly int Flags;

            public PendingSpawn(int gaeaId, int crowId, int level, Vector3 pos, float rotY,
                int hp, int maxHp, float scale, int flags)
            {
                GaeaId = gaeaId;
                CrowId = crowId;
                Level = level;
                Pos = pos;
                RotY = rotY;
                Hp = hp;
                MaxHp = maxHp;
                Scale = scale;
                Flags = flags;
            }
        }

        private readonly List<PendingSpawn> pendingSpawns = new List<PendingSpawn>();
        private readonly Dictionary<int, PendingMove> pendingMoves = new Dictionary<int, PendingMove>();

        /// <summary>
        /// An immutable destination, speed and current XZ position held per id in pendingMoves.
        /// </summary>
        private readonly struct PendingMove
        {
            public readonly float DestX, DestZ;
            public readonly float Speed;
            public readonly float CurX, CurZ;

            public PendingMove(float destX, float destZ, float speed, float curX, float curZ)
            {
                DestX = destX;
                DestZ = destZ;
                Speed = speed;
                CurX = curX;
                CurZ = curZ;
            }
        }

        private static readonly float[] BundleRequestBackoff = { 0f, 30f, 90f, 300f };
        private static readonly Dictionary<string, (int Tries, float RetryAt)> bundleRequests =
            new Dictionary<string, (int, float)>();

        private static readonly HashSet<int> pinnedMobs = new HashSet<int>();

        /// <summary>
        /// One static 32-slot hit buffer and one comparer, shared by all instances.
        /// </summary>
        private static readonly RaycastHit[] pickHits = new RaycastHit[32];
        private static readonly PickDistanceOrder pickOrder = new PickDistanceOrder();
        private static int lastPickFrame = -1;
        public enum PickKind
        {
            Nothing,
            Mob,
            Npc,

            Player
        }

        /// <summary>
        /// Orders raycast hits nearest first.
        /// </summary>
        private sealed class PickDistanceOrder : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            }
        }
        public sealed class ItemSourceSpot
        {
            public bool IsShop;
            public string Name;
            public string Map;
            public int CrowId;
            public int MapId;
            public float X, Z;
        }
    }
}
