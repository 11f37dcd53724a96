using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.World
{
    // Per-skill cooldowns: a skill cannot be cast until its timer expires.
    //
    // Two sources keep this current:
    //   1. the server's reported delays - Resync();
    //   2. our own cast - Begin() charges the card's base Delay so the button
    //      greys out the instant we cast instead of waiting on the round trip.
    //
    // Keyed on (MainID,SubID), i.e. one skill = one cooldown across all of its
    // levels.
    public static class RanSkillCooldowns
    {
        public const float MinBuffedCooldown = 8f;

        /// <summary>
        /// Real time ignores Time.timeScale, so timers keep running while the game is paused or
        /// slowed.
        /// </summary>
        static float Now => Time.realtimeSinceStartup;

        /// <summary>
        /// The arguments are mainId, subId and seconds. Seconds of 0 means the timer was cleared.
        /// </summary>
        public static event Action<int, int, float> Started;

        // Effective cooldown seconds for this cast, already reduced by the
        // skill delay rate the buffs report.
        public static float LengthOf(RanSkillTable.Skill skill, int level)
        {
            if (skill?.At(level) == null)
                return 0f;
            // The rate-scaled length is floored at min(base, 8s) unless the
            // class is exempt.
            float baseSeconds = BaseLengthOf(skill, level);
            // Example: base 20 at rate 0.3 gives 6, which the floor of min(20, 8) raises to 8. A
            // base of 5 at rate 0.5 stays at 5, so a base under 8s is never shortened.
            float scaled = Mathf.Max(0f, baseSeconds * RanBuffClient.SkillDelayRate);
            if (FloorExempt)
                return scaled;
            return Mathf.Max(scaled, Mathf.Min(baseSeconds, MinBuffedCooldown));
        }

        // Classes 3 and 9 skip the minimum-cooldown floor.
        public static bool FloorExempt => GameSession.ClassIndex is 3 or 9;

        // Grade * (level - 1) / character level + the level's Delay - the
        // unscaled length the client stamps the instant a skill is cast.
        public static float BaseLengthOf(RanSkillTable.Skill skill, int level)
        {
            var data = skill?.At(level);
            if (data == null)
                return 0f;
            // Clamping the character level to 1 avoids a division by zero.
            float charLv = Mathf.Max(1, GameSession.Level);
            // Example: Grade 10, skill level 5 and character level 20 give 10 * 4 / 20 = 2 seconds
            // on top of Delay. Level 1 adds nothing.
            return skill.Grade * Mathf.Max(0, level - 1) / charLv
                 + data.Delay;
        }

        // Whole length of a cooldown that is still running: the ceiling it
        // was stamped with, or the computed length when none runs.
        public static float SweepLengthOf(RanSkillTable.Skill skill, int level)
        {
            if (skill != null && ceilings.TryGetValue((skill.MainId, skill.SubId), out var c)
                && Remaining(skill.MainId, skill.SubId) > 0f)
                return c.beg;
            return LengthOf(skill, level);
        }

        // Charge the skill's cooldown the instant we cast it. Returns silently if
        // the skill is unknown or has no cooldown.
        public static void Begin(RanSkillTable.Skill skill, int level)
        {
            if (skill == null) return;
            float len = LengthOf(skill, level);
            // A skill with no cooldown creates no entry and raises no event.
            if (len <= 0f) return;
            readyAt[(skill.MainId, skill.SubId)] = Now + len;
            // beg is the effective length charged, and best is the unscaled base length.
            ceilings[(skill.MainId, skill.SubId)] = (len, BaseLengthOf(skill, level));
            Started?.Invoke(skill.MainId, skill.SubId, len);
        }

        // Install a cooldown the server reported. `remaining <= 0` clears any
        // local estimate (a buff shortened the wait, or the delay elapsed in
        // flight) so a stale timer never outlives the server's answer.
        public static void Resync(int mainId, int subId, float remaining)
        {
            var key = (mainId, subId);
            if (remaining <= 0f)
            {
                // The event fires only when a timer was actually removed.
                if (readyAt.Remove(key))
                {
                    ceilings.Remove(key);
                    Started?.Invoke(mainId, subId, 0f);
                }
                return;
            }
            readyAt[key] = Now + remaining;
            // The ceiling is rewritten only when it is missing or shorter than the server's
            // remaining time. A missing entry leaves c as (0, 0), so best comes from ceilBest.
            if (!ceilings.TryGetValue(key, out var c) || c.beg < remaining)
            {
                var skill = RanSkillTable.Get(mainId, subId);
                int lv = Mathf.Max(1, GameSession.SkillLevel(mainId, subId));
                // beg is at least the remaining time so a sweep never starts past full.
                float ceilBeg = skill != null ? Mathf.Max(LengthOf(skill, lv), remaining) : remaining;
                float ceilBest = skill != null
                    ? BaseLengthOf(skill, lv)
                    : remaining;
                ceilings[key] = (ceilBeg, c.best > 0f ? c.best : ceilBest);
            }
            Started?.Invoke(mainId, subId, remaining);
        }

        // Rescale every running timer but one by `inc`. Each is capped at its
        // skill's scaled base length (never below the stamped ceiling) and,
        // unless the class is exempt, floored at the minimum cooldown.
        public static void ScaleRunning(float inc, int exceptMid, int exceptSid)
        {
            // The keys are copied because the loop removes and rewrites entries.
            var keys = new List<(int, int)>(readyAt.Keys);
            float now = Now;
            foreach (var k in keys)
            {
                if (k.Item1 == exceptMid && k.Item2 == exceptSid) continue;
                float rem = readyAt[k] - now;
                if (rem <= 0f) { readyAt.Remove(k); ceilings.Remove(k); continue; }
                // With no ceiling, the remaining time serves as both the total and the base.
                var c = ceilings.TryGetValue(k, out var v) ? v : (beg: rem, best: rem);
                // Example: an inc of 0.2 lengthens the timer by 20%, and -0.5 halves it.
                float f = rem * (1f + inc);
                float ceilBeg = c.best * (1f + inc);
                // The cap is best * (1 + inc), but never below the length already stamped.
                if (ceilBeg <= c.beg) ceilBeg = c.beg;
                if (f > ceilBeg) f = ceilBeg;
                // This is the floor less the time already elapsed. Example: beg 20 with rem 18 has
                // 2s elapsed, so the floor is 8 - 2 = 6. It can be negative, in which case it does
                // not bind.
                float minRem = Mathf.Min(c.best, MinBuffedCooldown) - Mathf.Max(0f, c.beg - rem);
                if (!FloorExempt && f < minRem) f = minRem;
                if (f <= 0f) { readyAt.Remove(k); ceilings.Remove(k); Started?.Invoke(k.Item1, k.Item2, 0f); continue; }
                readyAt[k] = now + f;
                ceilings[k] = (ceilBeg, c.best);
                Started?.Invoke(k.Item1, k.Item2, f);
            }
        }

        // Seconds left on the client-side estimate.
        public static float Remaining(int mainId, int subId)
        {
            // An unknown key reads as 0. Expired entries stay in the map until Resync,
            // ScaleRunning or Clear, but they read as 0.
            if (!readyAt.TryGetValue((mainId, subId), out float t)) return 0f;
            return Mathf.Max(0f, t - Now);
        }

        public static bool IsReady(int mainId, int subId)
            => Remaining(mainId, subId) <= 0f;

        /// <summary>
        /// No Started events are raised for the timers removed here.
        /// </summary>
        public static void Clear()
        {
            readyAt.Clear();
            ceilings.Clear();
        }

        static readonly Dictionary<(int, int), float> readyAt = new();
        static readonly Dictionary<(int, int), (float beg, float best)> ceilings = new();
    }
}
