/*
 * Keeps the client's copy of the timed skill effects (facts) the server reports, and answers
 * questions about them. Once EnsureListening has hooked the current PacketHandler, packets reach
 * Handle through OnPacket. HOLD, END, RESET_FB and SYNC write facts for the local character into a
 * fixed 23-slot array, and facts for other characters into a per-character map of slot to Fact.
 * Crow HOLD and END write into a per-gaea-id map keyed by (main, sub). Most read-only properties
 * walk the local slots, look up each fact's skill in RanSkillTable, and combine the spec rows that
 * fact holds, clamping the level into each value array. Packet handlers that store or drop facts
 * raise Changed, but expired remote and crow facts are only pruned, silently, when
 * CollectRemoteRunning runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client-side view of skill facts: the buffs the server has told us about, for our own
    /// character (fixed slots), for other characters (by character number) and for crows
    /// (by gaea id). Facts arrive as NET_MSG_SKILL_FACT_HOLD/END/SYNC and NET_MSG_CROW_FACT_HOLD/END.
    /// </summary>
    public static class RanBuffClient
    {
        /// <summary>
        /// One received effect. The same class serves local slots, remote slots and crow entries;
        /// an unused instance is kept with MainId -1 rather than set to null.
        /// </summary>
        public sealed class Fact
        {
            /// <summary>
            /// Reset puts MainId back to -1, which is what IsSet tests, so a reset slot is skipped
            /// by every loop that checks IsSet.
            /// </summary>
            public int MainId = -1, SubId = -1, Level = 0;
            /// <summary>
            /// AgeAtReceive is the remaining age the server reported, and ReceivedAt is the
            /// unscaled clock at arrival; AgeLeft counts down from the pair. Life is the full span
            /// used for the progress percentage.
            /// </summary>
            public float Life = 0f, AgeAtReceive = 0f, ReceivedAt = 0f;
            /// <summary>
            /// CasterChaNum stays 0 for facts created by SYNC, which sends no caster, so
            /// TaunterChaNum ignores those facts.
            /// </summary>
            public int CasterChaNum = 0, FactType = 0;
            /// <summary>0 = no narrowing sent; take what the skill's own table says.</summary>
            public byte RevType = 0;
            /// <summary>Which spec rows this fact rides, by spec type. Null = all of them.</summary>
            public byte[] SpecTypes, AddonTypes;

            public bool IsSet => MainId >= 0;
            /// <summary>
            /// The server marks a fact that never ends by sending an age at or above Infinity; such
            /// a fact is never counted as expired.
            /// </summary>
            public bool Infinite => AgeAtReceive >= Infinity;
            /// <summary>
            /// Uses unscaled time, so time scale does not change the countdown. For example, an age
            /// of 30 received 10 seconds ago leaves 20, and the value floors at 0 instead of going
            /// negative. An infinite fact reports Infinity itself, so callers comparing AgeLeft to
            /// 0 treat it as running.
            /// </summary>
            public float AgeLeft => Infinite ? Infinity : Mathf.Max(0f, AgeAtReceive - (Time.unscaledTime - ReceivedAt));
            // Never trust Life alone: it may be smaller than the age the fact arrived with.
            public float Span => Mathf.Max(Life, AgeAtReceive);
            /// <summary>
            /// Fraction still to run, from 1 down to 0. With AgeAtReceive 30, Life 60 and 10
            /// seconds gone: AgeLeft is 20, Span is 60, Percent is 0.333. Infinite facts and zero
            /// spans report a full bar.
            /// </summary>
            public float Percent => (Infinite || Span <= 0f) ? 1f : Mathf.Clamp01(AgeLeft / Span);
            /// <summary>
            /// Resolved on every access rather than cached, so it returns null whenever the table
            /// has no entry for this id pair.
            /// </summary>
            public RanSkillTable.Skill Skill => RanSkillTable.Get(MainId, SubId);

            /// <summary>Does this fact actually get this spec row? True unless the server narrowed it.</summary>
            public bool HoldsSpecRow(RanSkillTable.Skill sk, int row)
            {
                // Without a narrowing list the fact rides every row. With a list, a null skill or
                // a row outside the spec array rides none.
                if (RevType == 0 || SpecTypes == null) return true;
                if (sk == null || row < 0 || row >= sk.Specs.Length) return false;
                int type = sk.Specs[row].Item1;
                // Counted per spec type: if the same type carries two rows, the fact rides
                // as many of them as the server listed, in row order.
                int wanted = 0, nth = 0;
                foreach (byte t in SpecTypes) if (t == type) wanted++;
                for (int i = 0; i < row; i++) if (sk.Specs[i].Item1 == type) nth++;
                // Example: the skill's rows have types [14, 19, 14, 14] and SpecTypes is {14, 14,
                // 19}, so two type-14 rows are wanted. Row 2 has one earlier type-14 row, so nth
                // is 1, which is below 2, and it is held. Row 3 has two earlier type-14 rows, so
                // nth is 2 and it is not held.
                return nth < wanted;
            }

            /// <summary>
            /// Clears the narrowing arrays too, so a slot refilled later by a HOLD without a tail
            /// rides all rows again.
            /// </summary>
            public void Reset()
            {
                MainId = SubId = -1; Level = 0; Life = AgeAtReceive = 0f;
                CasterChaNum = 0; FactType = 0;
                RevType = 0; SpecTypes = AddonTypes = null;
            }
        }

        /// <summary>
        /// NewArray fills every slot with a Fact up front, so slots are never null. Size is a
        /// const, so it is already 23 even though this initializer comes first in the class.
        /// </summary>
        static readonly Fact[] facts = NewArray();
        /// <summary>
        /// Slot layout: 0-13 are normal, 14-17 are lunchbox (see IsFoodSlot), and 18-22 are system.
        /// Set and the END and RESET handlers reject any slot outside 0..Size-1.
        /// </summary>
        public const int Size = 23;
        public const int NormalStart = 0,   NormalEnd = 14;
        public const int AdditionalSlot = -1;                 // not a slot index
        public const int LunchBoxStart = 14, LunchBoxEnd = 18;
        public const int ExpLunchBoxSlot = -1;                // not a slot index
        public const int SystemStart = 18;

        // Fact types: SKILL=0, ADDITION=1, LUNCHBOX=2, SYSTEM=3, EXP_LUNCHBOX=4.
        public const int TypeNormal = 0, TypeAdditional = 1, TypeLunchBox = 2, TypeSystem = 3, TypeExpLunchBox = 4;

        // EMSPEC_MOVEVELO; its sibling EMSPEC_MOVEVELO_LIMIT carries the lower and upper
        // bounds and is read by MoveVeloLimits below.
        public const int SpecMoveVelo = 14;
        public const int SpecMoveVeloLimit = 101;

        // Skill delay spec, summed into SkillDelayRate.
        public const int SpecSkillDelay = 19;

        public const int SkillAsingBefore = 1, SkillAsingAfter = 2;

        /// <summary>Stops the holder consuming items.</summary>
        public const int SpecNonDrug = 34;
        /// <summary>Stun spec.</summary>
        public const int SpecStun = 26;
        /// <summary>Stops the holder casting.</summary>
        public const int SpecNonSkill = 35;

        /// <summary>Taunt: one flag, no value, so the spec row itself is the on.</summary>
        public const int SpecTaunt = 56;
        /// <summary>Domination. 1=CASTER, 2=RANDOM, 3=FIX.</summary>
        public const int SpecDomination = 57;
        public const int DominateCaster = 1, DominateRandom = 2, DominateFix = 3;
        /// <summary>Scales the viewer's own visible distance.</summary>
        public const int SpecViewRangeRate = 93;
        public const int SpecRecVisible = 17;
        public const int SpecInvisibleAni = 16;

        /// <summary>An age at or above this is treated as never ending.</summary>
        public const float Infinity = 100000f;

        /// <summary>
        /// True only for slots 14 through 17; LunchBoxEnd is exclusive.
        /// </summary>
        public static bool IsFoodSlot(int slot) => slot >= LunchBoxStart && slot < LunchBoxEnd;

        /// <summary>
        /// Character number of whoever taunts us, or 0. If several running facts carry a held taunt
        /// row, the one in the highest slot wins, because n is overwritten in slot order. A taunt
        /// cast by ourselves reports 0.
        /// </summary>
        public static int TaunterChaNum
        {
            get
            {
                int n = 0;
                foreach (var f in facts)
                {
                    // An infinite fact passes this test because its AgeLeft equals Infinity, which
                    // is above 0.
                    if (!f.IsSet || f.CasterChaNum == 0 || f.AgeLeft <= 0f) continue;
                    var sk = f.Skill;
                    if (sk == null) continue;
                    for (int i = 0; i < sk.Specs.Length; i++)
                    {
                        if (sk.Specs[i].Item1 != SpecTaunt || !f.HoldsSpecRow(sk, i)) continue;
                        n = f.CasterChaNum;
                        break;
                    }
                }
                return n == GameSession.ChaNum ? 0 : n;
            }
        }

        /// <summary>
        /// Reads the domination flag (1, 2 or 3) at the fact's level from the first held domination
        /// row of each running fact. When several facts dominate, the highest slot wins. The result
        /// is 0 when none do.
        /// </summary>
        public static int DominateType
        {
            get
            {
                int d = 0;
                foreach (var f in facts)
                {
                    if (!f.IsSet || (!f.Infinite && f.AgeLeft <= 0f)) continue;
                    var sk = f.Skill;
                    if (sk == null) continue;
                    for (int i = 0; i < sk.Specs.Length; i++)
                    {
                        if (sk.Specs[i].Item1 != SpecDomination || !f.HoldsSpecRow(sk, i)) continue;
                        d = sk.SpecFlagAt(i, f.Level);
                        break;
                    }
                }
                return d;
            }
        }

        /// <summary>
        /// True while some running fact dominates us, unless GameSession reports us down.
        /// </summary>
        public static bool ControlLost => DominateType != 0 && !GameSession.IsDown;

        /// <summary>Drops the facts that dominate with the caster type, so the move block
        /// does not outlive the effect.</summary>
        public static void DropCasterDominations()
        {
            // Changed is raised once, after the loop, however many slots were cleared.
            bool chg = false;
            foreach (var f in facts)
            {
                if (!f.IsSet) continue;
                var sk = f.Skill;
                if (sk == null) continue;
                for (int i = 0; i < sk.Specs.Length; i++)
                {
                    if (sk.Specs[i].Item1 != SpecDomination) continue;
                    // The test ignores age left and HoldsSpecRow, so any set fact whose skill has
                    // a caster-type domination row at its level is reset.
                    if (sk.SpecFlagAt(i, f.Level) != DominateCaster) continue;
                    f.Reset(); chg = true; break;
                }
            }
            if (chg) Changed?.Invoke();
        }

        /// <summary>
        /// The smallest view-range factor among held rows of running facts, starting from 1 and
        /// clamped into [0, 1]. With values 0.8 and 0.5 the result is 0.5; a value of 1.5 can never
        /// raise it above 1, and a negative value gives 0.
        /// </summary>
        public static float ViewRangeRate
        {
            get
            {
                float rate = 1f;
                foreach (var f in facts)
                {
                    if (!f.IsSet || (!f.Infinite && f.AgeLeft <= 0f)) continue;

                    var sk = f.Skill;
                    if (sk == null) continue;

                    for (int i = 0; i < sk.Specs.Length; i++)
                    {
                        var (type, vals, _) = sk.Specs[i];
                        if (type != SpecViewRangeRate || vals == null || vals.Length == 0) continue;
                        if (!f.HoldsSpecRow(sk, i)) continue;

                        float v = vals[Mathf.Clamp(f.Level, 0, vals.Length - 1)];
                        if (v < rate) rate = Mathf.Clamp01(v);
                    }
                }
                return rate;
            }
        }

        /// <summary>
        /// Animation type and value from the last held SpecRecVisible row found in slot order; each
        /// later match overwrites both. Returns (0, 0) when nothing matches. A missing value array
        /// reads as 0.
        /// </summary>
        public static (int anitype, float val) RecVisible
        {
            get
            {
                int ani = 0; float val = 0f;
                foreach (var f in facts)
                {
                    if (!f.IsSet || (!f.Infinite && f.AgeLeft <= 0f)) continue;

                    var sk = f.Skill;
                    if (sk == null) continue;

                    for (int i = 0; i < sk.Specs.Length; i++)
                    {
                        var (type, vals, vals2) = sk.Specs[i];
                        if (type != SpecRecVisible || !f.HoldsSpecRow(sk, i)) continue;

                        // The first value array holds the animation type, truncated to an int. The
                        // second array holds the accompanying value.
                        ani = (vals != null && vals.Length > 0) ? (int)vals[Mathf.Clamp(f.Level, 0, vals.Length - 1)] : 0;
                        val = (vals2 != null && vals2.Length > 0) ? vals2[Mathf.Clamp(f.Level, 0, vals2.Length - 1)] : 0f;
                    }
                }
                return (ani, val);
            }
        }

        /// <summary>
        /// The last matching row decides. A later row whose first value is below 1 turns the result
        /// back to 0, even if an earlier fact switched it on.
        /// </summary>
        public static int InvisibleAniType
        {
            get
            {
                int ani = 0;
                foreach (var f in facts)
                {
                    if (!f.IsSet || (!f.Infinite && f.AgeLeft <= 0f)) continue;

                    var sk = f.Skill;
                    if (sk == null) continue;

                    for (int i = 0; i < sk.Specs.Length; i++)
                    {
                        var (type, vals, vals2) = sk.Specs[i];
                        if (type != SpecInvisibleAni || !f.HoldsSpecRow(sk, i)) continue;

                        // The first value switches it on, the second is the animation type.
                        float a = vals != null && vals.Length > 0 ? vals[Mathf.Clamp(f.Level, 0, vals.Length - 1)] : 0f;
                        // Both arrays are indexed at the fact's level, clamped into range.
                        float b = vals2 != null && vals2.Length > 0 ? vals2[Mathf.Clamp(f.Level, 0, vals2.Length - 1)] : 0f;
                        ani = a >= 1f ? (int)b : 0;
                    }
                }
                return ani;
            }
        }

        public static float StunSecondsLeft => SpecSecondsLeft(SpecStun);

        public static float SkillBanSecondsLeft => SpecSecondsLeft(SpecNonSkill);

        /// <summary>Stun, from the skill or from a hit still stunning - whichever lasts longer.</summary>
        public static bool IsStunned => RanStateBlow.Stunned || StunSecondsLeft > 0f;
        /// <summary>
        /// The longer of the fact-based stun and the stun RanStateBlow reports.
        /// </summary>
        public static float StunLeftAll => Mathf.Max(StunSecondsLeft, RanStateBlow.StunSecondsLeft);

        /// <summary>Seconds left on the longest-running fact carrying this spec.</summary>
        static float SpecSecondsLeft(int spec)
        {
            // An infinite fact contributes its AgeLeft, which is Infinity (100000). A stun that
            // never ends therefore reads as 100000 seconds.
            float left = 0f;
            foreach (var f in facts)
            {
                if (!f.IsSet) continue;
                var sk = f.Skill;
                if (sk == null) continue;
                float age = f.AgeLeft;
                if (age <= 0f) continue;
                for (int i = 0; i < sk.Specs.Length; i++)
                {
                    if (sk.Specs[i].Item1 != spec || !f.HoldsSpecRow(sk, i)) continue;
                    // Each fact counts once, through its first held matching row; the result is
                    // the maximum across facts, not the sum.
                    left = Mathf.Max(left, age);
                    break;
                }
            }
            return left;
        }

        public static float DrugBanSecondsLeft => SpecSecondsLeft(SpecNonDrug);

        /// <summary>The casting delay rate: 1.0 is a normal delay, and every skill-delay
        /// fact, passive and hit effect adds to or takes away from it.</summary>
        public static float SkillDelayRate
        {
            get
            {
                // Example: one fact at -0.2, passives summing to -0.1 and no blow effect give 1 -
                // 0.2 - 0.1 + 0 = 0.7. A total that goes below zero is floored at 0.
                float add = 0f;
                foreach (var f in facts)
                {
                    if (!f.IsSet || (!f.Infinite && f.AgeLeft <= 0f)) continue;
                    var sk = f.Skill;
                    if (sk == null) continue;
                    for (int i = 0; i < sk.Specs.Length; i++)
                    {
                        var (type, vals, _) = sk.Specs[i];
                        if (type != SpecSkillDelay || !f.HoldsSpecRow(sk, i)) continue;
                        if (vals == null || vals.Length == 0) continue;
                        add += vals[Mathf.Clamp(f.Level, 0, vals.Length - 1)];
                    }
                }
                return Mathf.Max(0f, 1f + add + PassiveSpecSum(SpecSkillDelay) + RanStateBlow.DelayRateAdd);
            }
        }

        /// <summary>
        /// Read-only view of the 23 local slots, including unset ones; callers should check IsSet.
        /// </summary>
        public static IReadOnlyList<Fact> Facts => facts;

        /// <summary>
        /// Character number mapped to a map of slot to Fact, for characters other than our own.
        /// </summary>
        static readonly Dictionary<int, Dictionary<int, Fact>> remote = new Dictionary<int, Dictionary<int, Fact>>();
        /// <summary>
        /// Gaea id mapped to a map of (main, sub) to Fact. Because the key is the skill pair, a
        /// repeated HOLD of the same skill on a crow reuses one entry.
        /// </summary>
        static readonly Dictionary<int, Dictionary<(int, int), Fact>> crows = new Dictionary<int, Dictionary<(int, int), Fact>>();

        /// <summary>
        /// Returns the stored dictionary itself, or an empty array for a character with no entry.
        /// Expired entries stay in it until CollectRemoteRunning prunes them.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, Fact>> RemoteFactsOf(int chaNum) =>
            remote.TryGetValue(chaNum, out var d) ? (IEnumerable<KeyValuePair<int, Fact>>)d : System.Array.Empty<KeyValuePair<int, Fact>>();

        /// <summary>Crow facts are owned by the crow's gaea id, not the player.</summary>
        public static IEnumerable<Fact> CrowFactsOf(int gaeaId) =>
            crows.TryGetValue(gaeaId, out var d) ? d.Values : System.Array.Empty<Fact>();

        public static void ForgetRemote(int chaNum)
        {
            // RanAirborne is keyed by the positive character number here, while crows use the
            // negated gaea id, so the two id spaces do not collide.
            remote.Remove(chaNum);
            RanAirborne.Forget(chaNum);
        }

        /// <summary>Everyone else's running facts, crows included (under their negated gaea id).
        /// Skips (and drops) anything already run out, so nothing that ended quietly lingers.</summary>
        public static void CollectRemoteRunning(System.Collections.Generic.ISet<(int casterNum, int mainId, int subId)> into)
        {
            // Crows go first and are added under negated gaea ids. The first item of each tuple is
            // always the map key of the holder, not the fact's CasterChaNum.
            CollectCrowRunning(into);
            if (remote.Count == 0) return;
            List<int> casters = null;
            foreach (var kv in remote)
            {
                // This local shadows the static slot array within this loop.
                var facts = kv.Value;
                List<int> dead = null;
                foreach (var fk in facts)
                {
                    var f = fk.Value;
                    if (!f.IsSet || (!f.Infinite && f.AgeLeft <= 0f)) { (dead ??= new List<int>()).Add(fk.Key); continue; }
                    into.Add((kv.Key, f.MainId, f.SubId));
                }
                // Keys are gathered first and removed after the inner enumeration ends, because a
                // Dictionary cannot be modified while it is being enumerated. Characters left
                // empty are dropped from the outer map the same way. No Changed is raised for this
                // pruning.
                if (dead != null) foreach (int s in dead) facts.Remove(s);
                if (facts.Count == 0) (casters ??= new List<int>()).Add(kv.Key);
            }
            if (casters != null) foreach (int c in casters) remote.Remove(c);
        }

        /// <summary>Server: NET_MSG_CROW_FACT_HOLD. A crow's own effect arrives keyed by the
        /// crow, never by the player's slot.</summary>
        static void HandleCrowHold(byte[] p)
        {
            // Fixed 24-byte layout in BitConverter byte order: gaea id, main, sub, level, life as
            // a float, then caster. Shorter packets are ignored without an event.
            if (p.Length < 24) return;
            int gaeaId = BitConverter.ToInt32(p, 0);
            int main = BitConverter.ToInt32(p, 4), sub = BitConverter.ToInt32(p, 8), level = BitConverter.ToInt32(p, 12);
            float life = BitConverter.ToSingle(p, 16);
            int caster = BitConverter.ToInt32(p, 20);

            // Whether this crow already holds another running fact that lifts it.
            if (RanAirborne.SkillLifts(main, sub))
            {
                // The scan runs before the new fact is stored. A running entry for this same skill
                // already on the crow counts as another lift.
                bool other = false;
                if (crows.TryGetValue(gaeaId, out var held))
                {
                    foreach (var h in held.Values)
                    {
                        if (h.IsSet && (h.Infinite || h.AgeLeft > 0f) && RanAirborne.SkillLifts(h.MainId, h.SubId))
                        {
                            other = true;
                            break;
                        }
                    }
                }
                // The crow is passed as the negated gaea id, and the level is lowered by one and
                // floored at 0, whereas HandleHold passes its level unchanged.
                RanAirborne.OnFactReceived(-gaeaId, main, sub, Math.Max(0, level - 1), other);
            }

            if (!crows.TryGetValue(gaeaId, out var d)) d = crows[gaeaId] = new Dictionary<(int, int), Fact>();
            if (!d.TryGetValue((main, sub), out var f)) d[(main, sub)] = f = new Fact();
            f.MainId = main; f.SubId = sub; f.Level = level;
            // Crows get no separate span, so Life equals the received age and Percent starts at 1.
            // No narrowing tail is read, so any narrowing left from an earlier hold of this skill
            // stays on the reused entry.
            f.AgeAtReceive = life; f.Life = life; f.ReceivedAt = Time.unscaledTime;
            f.CasterChaNum = caster; f.FactType = TypeNormal;
            Changed?.Invoke();
        }

        /// <summary>
        /// Fixed 12-byte layout: gaea id, main, sub. It raises Changed only when an entry was
        /// actually removed.
        /// </summary>
        static void HandleCrowEnd(byte[] p)
        {
            if (p.Length < 12) return;
            int gaeaId = BitConverter.ToInt32(p, 0);
            int main = BitConverter.ToInt32(p, 4), sub = BitConverter.ToInt32(p, 8);
            if (!crows.TryGetValue(gaeaId, out var d)) return;
            if (!d.Remove((main, sub))) return;  // key guards a late/duplicate end
            // A crow left with no facts is dropped from the map, matching the cleanup in
            // CollectCrowRunning.
            if (d.Count == 0) crows.Remove(gaeaId);
            Changed?.Invoke();
        }

        /// <summary>The crow is gone - its facts with it.</summary>
        public static void ForgetCrow(int gaeaId)
        {
            // RanAirborne is always told to forget the crow, but Changed fires only if the crow
            // had facts stored.
            RanAirborne.Forget(-gaeaId);
            if (crows.Remove(gaeaId)) Changed?.Invoke();
        }

        /// <summary>Running crow facts, keyed by the negated gaea id. Drops what has run out.</summary>
        static void CollectCrowRunning(ISet<(int casterNum, int mainId, int subId)> into)
        {
            // Works like the remote pass in CollectRemoteRunning: dead keys and empty crows are
            // collected, then removed after enumeration, without raising Changed.
            if (crows.Count == 0) return;
            List<int> gone = null;
            foreach (var kv in crows)
            {
                List<(int, int)> dead = null;
                foreach (var fk in kv.Value)
                {
                    var f = fk.Value;
                    if (!f.IsSet || (!f.Infinite && f.AgeLeft <= 0f)) { (dead ??= new List<(int, int)>()).Add(fk.Key); continue; }
                    into.Add((-kv.Key, f.MainId, f.SubId));
                }
                if (dead != null) foreach (var k in dead) kv.Value.Remove(k);
                if (kv.Value.Count == 0) (gone ??= new List<int>()).Add(kv.Key);
            }
            if (gone != null) foreach (int g in gone) crows.Remove(g);
        }

        /// <summary>Sum of every passive skill's value for this spec across the known skills
        /// that pass the local weapon rule.</summary>
        public static float PassiveSpecSum(int specType)
        {
            // Walks every skill GameSession lists for our character. Only table entries whose Role
            // string is "PASSIVE" and for which RanSkillWeaponRule.CheckLocal returns 0
            // contribute, each at its learned level clamped into the value array.
            float total = 0f;
            foreach (var sk in GameSession.Skills)
            {
                var def = RanSkillTable.Get(sk.MainId, sk.SubId);
                if (def == null || def.Role != "PASSIVE" || def.Specs == null) continue;
                if (RanSkillWeaponRule.CheckLocal(def) != 0) continue;
                for (int i = 0; i < def.Specs.Length; i++)
                {
                    var (type, vals, _) = def.Specs[i];
                    if (type != specType || vals == null || vals.Length == 0) continue;
                    total += vals[Mathf.Clamp(sk.Level, 0, vals.Length - 1)];
                }
            }
            return total;
        }

        public static event Action Changed;
        /// <summary>
        /// Counts set local slots regardless of age left, so an expired fact still counts until END
        /// or SYNC clears it.
        /// </summary>
        public static int Count { get { int n = 0; foreach (var f in facts) if (f.IsSet) n++; return n; } }

        /// <summary>1 plus the sum of every move-speed value in play, passives included,
        /// never below 0.01.</summary>
        public static float MoveRate
        {
            // Sums held move-speed rows of every set fact, whether or not its age has run out.
            // Example: a fact at 0.2 plus passives at 0.1 gives 1.3; a total of -1.5 gives the
            // floor of 0.01.
            get
            {
                float total = 0f;
                foreach (var f in facts)
                {
                    if (!f.IsSet) continue;
                    var sk = f.Skill;
                    if (sk == null) continue;
                    for (int i = 0; i < sk.Specs.Length; i++)
                    {
                        var (type, vals, _) = sk.Specs[i];
                        if (type != SpecMoveVelo || vals == null || vals.Length == 0) continue;
                        if (!f.HoldsSpecRow(sk, i)) continue;

                        int lvl = Mathf.Clamp(f.Level, 0, vals.Length - 1);
                        total += vals[lvl];
                    }
                }
                return Mathf.Max(0.01f, 1f + total + PassiveSpecSum(SpecMoveVelo));
            }
        }

        /// <summary>The tightest lower and upper move-speed bounds the facts carry;
        /// a negative or missing value leaves that end open.</summary>
        public static (float low, float high) MoveVeloLimits
        {
            get
            {
                // The low bound starts at 0 and the high bound starts open at float.MaxValue, so
                // with no limit rows the caller gets (0, MaxValue).
                float low = 0f, high = float.MaxValue;
                foreach (var f in facts)
                {
                    if (!f.IsSet) continue;
                    var sk = f.Skill;
                    if (sk == null) continue;
                    for (int i = 0; i < sk.Specs.Length; i++)
                    {
                        var (type, vals, vals2) = sk.Specs[i];
                        if (type != SpecMoveVeloLimit) continue;
                        if (!f.HoldsSpecRow(sk, i)) continue;

                        float vLow = (vals != null && vals.Length > 0)
                            ? vals[Mathf.Clamp(f.Level, 0, vals.Length - 1)] : -1f;
                        float vHigh = (vals2 != null && vals2.Length > 0)
                            ? vals2[Mathf.Clamp(f.Level, 0, vals2.Length - 1)] : -1f;

                        if (vLow >= 0f) low = Mathf.Max(low, vLow);
                        // Lows combine by maximum and highs by minimum. Rows of (0.5, 1.5) and
                        // (0.7, -1) give (0.7, 1.5), because the -1 leaves the second row's high
                        // end open.
                        if (vHigh >= 0f) high = Mathf.Min(high, vHigh);
                    }
                }
                return (low, high);
            }
        }

        /// <summary>
        /// Safe to call repeatedly. It hooks only when PacketHandler.Instance differs from the
        /// handler already hooked, and it unhooks the old one first, so OnPacket is never
        /// subscribed twice.
        /// </summary>
        public static void EnsureListening()
        {
            var ph = PacketHandler.Instance;
            if (ph == null || ph == hooked) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = ph;
            ph.OnPacketReceived += OnPacket;
        }
        static PacketHandler hooked;
        static void OnPacket(uint msgType, byte[] payload)
        {
            // Each packet is offered first to this class, then to RanDominateClient, then to
            // RanDeathClient; the chain stops at the first handler that claims it.
            if (Handle(msgType, payload)) return;
            if (RanDominateClient.Handle(msgType, payload)) return;
            RanDeathClient.Handle(msgType, payload);
        }
        /// <summary>Returns true if the packet was a fact/lunchbox message we own.</summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // Every case claims its packet by returning true, even when the handler then ignores
            // it for being too short.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_SKILL_FACT_HOLD: HandleHold(payload);     return true;
                case NetMsgType.NET_MSG_SKILL_FACT_END:  HandleEnd(payload);      return true;
                case NetMsgType.NET_MSG_SKILL_FACT_RESET_FB: HandleResetFb(payload); return true;
                case NetMsgType.NET_MSG_SKILL_FACT_SYNC: HandleSync(payload);     return true;
                case NetMsgType.NET_MSG_LUNCHBOX_FB:     HandleLunchBoxFb(payload); return true;
                case NetMsgType.NET_MSG_CROW_FACT_HOLD:  HandleCrowHold(payload);  return true;
                case NetMsgType.NET_MSG_CROW_FACT_END:   HandleCrowEnd(payload);   return true;
                default:                                 return false;
            }
        }

        static void HandleHold(byte[] p)
        {
            // Fixed 36-byte header: owner, main, sub, level, slot, age as a float, life as a
            // float, caster, fact type. An optional narrowing tail may follow at byte 36.
            if (p.Length < 36) return;
            int cha  = BitConverter.ToInt32 (p, 0);   // owning character
            int main = BitConverter.ToInt32 (p, 4), sub = BitConverter.ToInt32(p, 8), lvl = BitConverter.ToInt32(p, 12);
            int slot = BitConverter.ToInt32 (p, 16);  // owner's slot
            float age = BitConverter.ToSingle(p, 20), life = BitConverter.ToSingle(p, 24);
            int caster = BitConverter.ToInt32(p, 28), ftype = BitConverter.ToInt32(p, 32);
            byte rev; byte[] specTypes, addonTypes;
            // When the tail is absent or short, rev stays 0 and both arrays stay null, so the fact
            // rides every spec row.
            ReadRevTail(p, 36, out rev, out specTypes, out addonTypes);

            // RanAirborne is told before the new fact is stored, so HoldsAirborne sees only the
            // lifting facts the owner held beforehand.
            if (RanAirborne.SkillLifts(main, sub))
                RanAirborne.OnFactReceived(cha, main, sub, lvl, HoldsAirborne(cha));

            // Another character's fact goes into the remote map under its slot number and returns
            // early, skipping the local-only animation below.
            if (cha != GameSession.ChaNum) { SetRemote(cha, slot, main, sub, lvl, age, life, caster, ftype, rev, specTypes, addonTypes); Changed?.Invoke(); return; }
            Set(slot, main, sub, lvl, age, life, caster, ftype, rev, specTypes, addonTypes);
            // For skill 54 with sub 3 or 4 on ourselves, a fixed animation is also played on the
            // Animator under the object tagged "Player", when one is found.
            if (main == 54 && (sub == 3 || sub == 4))
            {
                var plr = GameObject.FindGameObjectWithTag("Player");
                var anim = plr != null ? plr.GetComponentInChildren<Animator>() : null;
                if (anim != null) RanSkillAnimation.Play(anim, new RanSkillTable.Skill { AnimType = 10, AnimSubType = 41, Name = "CTF certify" });
            }
            Changed?.Invoke();
        }

        static void Set(int slot, int main, int sub, int lvl, float age, float life, int caster, int ftype, byte rev = 0, byte[] specTypes = null, byte[] addonTypes = null)
        {
            // An out-of-range slot is dropped silently, and the caller still raises Changed.
            if (slot < 0 || slot >= Size) return;
            var f = facts[slot];
            f.MainId = main; f.SubId = sub; f.Level = lvl;
            // A life of zero or less falls back to the age, so an age of 12 with a life of 0
            // stores Life 12, and Percent then starts at 1.
            f.AgeAtReceive = age; f.Life = life > 0f ? life : age;
            f.ReceivedAt = Time.unscaledTime;
            f.CasterChaNum = caster; f.FactType = ftype;
            f.RevType = rev; f.SpecTypes = specTypes; f.AddonTypes = addonTypes;
        }

        static void SetRemote(int chaNum, int slot, int main, int sub, int lvl, float age, float life, int caster, int ftype, byte rev = 0, byte[] specTypes = null, byte[] addonTypes = null)
        {
            // No range check on the slot here: any slot number becomes a key in that character's
            // map. Fact values are written the same way Set writes them.
            if (!remote.TryGetValue(chaNum, out var d)) remote[chaNum] = d = new Dictionary<int, Fact>();
            if (!d.TryGetValue(slot, out var f)) d[slot] = f = new Fact();
            f.MainId = main; f.SubId = sub; f.Level = lvl;
            f.AgeAtReceive = age; f.Life = life > 0f ? life : age;
            f.ReceivedAt = Time.unscaledTime;
            f.CasterChaNum = caster; f.FactType = ftype;
            f.RevType = rev; f.SpecTypes = specTypes; f.AddonTypes = addonTypes;
        }

        static bool HoldsAirborne(int chaNum)
        {
            // True for a fact that is set, still running, and whose skill RanAirborne says lifts.
            bool Dies(Fact f) => f.IsSet && (f.Infinite || f.AgeLeft > 0f) && RanAirborne.SkillLifts(f.MainId, f.SubId);

            // Our own slots are checked directly; other characters are checked through the remote
            // map, and a character with no entry gives false.
            if (chaNum == GameSession.ChaNum)
            {
                foreach (var f in facts) if (Dies(f)) return true;
                return false;
            }
            return remote.TryGetValue(chaNum, out var d) && d.Values.Any(Dies);
        }

        /// <summary>Reads the optional narrowing tail: rev byte, spec count and types, addon
        /// count and types. Returns the bytes consumed, or 0 when the tail is absent or short.</summary>
        static int ReadRevTail(byte[] p, int o, out byte rev, out byte[] specTypes, out byte[] addonTypes)
        {
            // Layout at o: the rev byte, the spec count ns, ns spec-type bytes, the addon count
            // na, then na addon-type bytes. The out values are filled only after every length
            // check has passed.
            rev = 0; specTypes = null; addonTypes = null;
            if (p == null || o + 3 > p.Length) return 0;
            int ns = p[o + 1];
            if (o + 3 + ns > p.Length) return 0;
            int na = p[o + 2 + ns];
            // Example: o = 36, ns = 2, na = 1 requires a length of at least 36 + 3 + 2 + 1 = 42,
            // and returns 6 bytes consumed.
            if (o + 3 + ns + na > p.Length) return 0;
            rev = p[o];
            specTypes = new byte[ns]; Buffer.BlockCopy(p, o + 2, specTypes, 0, ns);
            addonTypes = new byte[na]; Buffer.BlockCopy(p, o + 3 + ns, addonTypes, 0, na);
            return 3 + ns + na;
        }

        static void HandleEnd(byte[] p)
        {
            // Fixed 8-byte layout: owner, then slot.
            if (p.Length < 8) return;
            int cha = BitConverter.ToInt32(p, 0), slot = BitConverter.ToInt32(p, 4);
            if (cha != GameSession.ChaNum)
            {
                // A remote end removes by slot, drops the character when it has no facts left, and
                // raises Changed only if something was removed.
                if (remote.TryGetValue(cha, out var d) && d.Remove(slot))
                {
                    if (d.Count == 0) remote.Remove(cha);
                    Changed?.Invoke();
                }
                return;
            }
            // An end for an unset slot or one out of range causes no reset and no event, so a late
            // or duplicate END is harmless.
            if (slot < 0 || slot >= Size || !facts[slot].IsSet) return;
            facts[slot].Reset();
            Changed?.Invoke();
        }
        static void HandleResetFb(byte[] p)
        {
            // The 12-byte reply mirrors SendResetReq: main, sub, slot.
            if (p.Length < 12) return;
            int main = BitConverter.ToInt32(p, 0), sub = BitConverter.ToInt32(p, 4), slot = BitConverter.ToInt32(p, 8);
            if (slot < 0 || slot >= Size) return;
            // The slot is reset only if it still holds the same skill, so a reply arriving after
            // the slot was refilled leaves the new fact alone.
            if (facts[slot].IsSet && facts[slot].MainId == main && facts[slot].SubId == sub) { facts[slot].Reset(); Changed?.Invoke(); }
        }
        static void HandleSync(byte[] p)
        {
            // A SYNC replaces the holder's whole set. Our own slots are all reset first; another
            // character's entry is removed outright and rebuilt only from the rows that follow.
            if (p.Length < 8) return;
            int cha = BitConverter.ToInt32(p, 0);
            int n   = BitConverter.ToInt32(p, 4);
            bool self = cha == GameSession.ChaNum;
            if (self) { foreach (var f in facts) f.Reset(); }
            else      remote.Remove(cha);

            // 28-byte rows, then an optional count of narrowing tails keyed by slot.
            int o = 8;
            // Each 28-byte row holds slot, main, sub, level, age, life and fact type; the caster
            // is stored as 0. Reading stops at n rows or when the buffer runs out, whichever comes
            // first.
            for (int i = 0; i < n && o + 28 <= p.Length; i++, o += 28)
            {
                int slot = BitConverter.ToInt32(p, o),   main = BitConverter.ToInt32(p, o + 4), sub = BitConverter.ToInt32(p, o + 8),
                    lvl  = BitConverter.ToInt32(p, o + 12);
                float age = BitConverter.ToSingle(p, o + 16), life = BitConverter.ToSingle(p, o + 20);
                int ftype = BitConverter.ToInt32(p, o + 24);
                if (self) Set(slot, main, sub, lvl, age, life, 0, ftype);
                else      SetRemote(cha, slot, main, sub, lvl, age, life, 0, ftype);
            }
            // The tail position comes from the declared count, not from the rows actually read.
            // With n = 3 the tail count sits at bytes 92 to 95, and a negative n is treated as 0.
            int t = 8 + 28 * Math.Max(0, n);
            if (t + 4 <= p.Length)
            {
                int k = BitConverter.ToInt32(p, t); t += 4;
                // Each tail entry is a 4-byte slot followed by a narrowing tail. A tail that
                // cannot be read ends the loop, because its length, and so the next entry's start,
                // is unknown.
                for (int i = 0; i < k && t + 4 <= p.Length; i++)
                {
                    int slot = BitConverter.ToInt32(p, t);
                    int adv = ReadRevTail(p, t + 4, out byte rev, out byte[] specTypes, out byte[] addonTypes);
                    if (adv == 0) break;
                    t += 4 + adv;
                    Fact f = null;
                    if (self) { if (slot >= 0 && slot < Size) f = facts[slot]; }
                    else if (remote.TryGetValue(cha, out var d)) d.TryGetValue(slot, out f);
                    // A narrowing tail is applied only to a fact that a row just set. Tails for
                    // unknown or unset slots are read past and discarded.
                    if (f != null && f.IsSet) { f.RevType = rev; f.SpecTypes = specTypes; f.AddonTypes = addonTypes; }
                }
            }
            // Raised even when the packet held no rows or was cut short.
            Changed?.Invoke();
        }

        static void HandleLunchBoxFb(byte[] p)
        {
            if (p.Length < 20) return;
            // Passes the first five 32-bit ints of the payload to listeners in order, without
            // interpreting them.
            LunchBoxAnswered?.Invoke(BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4), BitConverter.ToInt32(p, 8), BitConverter.ToInt32(p, 12), BitConverter.ToInt32(p, 16));
        }
        public static event Action<int, int, int, int, int> LunchBoxAnswered;

        static Fact[] NewArray()
        {
            var arr = new Fact[Size];
            for (int i = 0; i < Size; i++) arr[i] = new Fact();
            return arr;
        }

        public static void Clear()
        {
            // Resets our slots, the remote map and RanAirborne, but not the crow map; ForgetCrow
            // and CollectRemoteRunning remove crow entries.
            foreach (var f in facts) f.Reset();
            remote.Clear();
            RanAirborne.Clear();
            Changed?.Invoke();
        }

        /// <summary>Server: NET_MSG_SKILL_FACT_RESET_REQ.</summary>
        public static void SendResetReq(int slot)
        {
            // Nothing is sent for an empty or out-of-range slot. The body of main, sub and slot is
            // what HandleResetFb later compares against the slot.
            if (slot < 0 || slot >= Size || !facts[slot].IsSet) return;
            var body = new byte[12];
            Buffer.BlockCopy(BitConverter.GetBytes(facts[slot].MainId), 0, body, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(facts[slot].SubId), 0, body, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(slot), 0, body, 8, 4);
            Send(NetMsgType.NET_MSG_SKILL_FACT_RESET_REQ, body);
        }

        /// <summary>Server: NET_MSG_LUNCHBOX_USE. Targets a specific lunchbox by id plus an
        /// inventory guid (0 by default).</summary>
        public static void SendLunchBoxUse(int mainId, int subId, long guid = 0L)
        {
            // 16 bytes: main and sub as 4-byte ints, then the guid as 8 bytes, all in BitConverter
            // byte order.
            var body = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, body, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, body, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, body, 8, 8);
            Send(NetMsgType.NET_MSG_LUNCHBOX_USE, body);
        }

        static void Send(NetMsgType type, byte[] body)
        {
            // Without a NetworkManager the packet is dropped silently.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>Format a fact's remaining lifetime: whole hours, then whole minutes,
        /// then whole seconds.</summary>
        public static string FormatLifetime(float seconds, bool infinite)
        {
            // One line per phrase, read through RanGameText.
            if (infinite || seconds >= Infinity)
                return RanGameText.Get("SKILLFACT_LIFETIME_DISPLAY", 3);
            // Rounded up before choosing the unit, then truncated within it: 59.2 becomes 60 and
            // shows 1 minute, 3599.5 becomes 3600 and shows 1 hour, and 125 shows 2 minutes. Text
            // entry 3 covers the infinite case, 0 hours, 1 minutes and 2 seconds.
            int s = Mathf.CeilToInt(seconds);
            if (s >= 3600) return RanItemCustom.Printf(RanGameText.Get("SKILLFACT_LIFETIME_DISPLAY", 0), s / 3600);
            if (s >= 60) return RanItemCustom.Printf(RanGameText.Get("SKILLFACT_LIFETIME_DISPLAY", 1), s / 60);
            return RanItemCustom.Printf(RanGameText.Get("SKILLFACT_LIFETIME_DISPLAY", 2), s);
        }
    }
}
