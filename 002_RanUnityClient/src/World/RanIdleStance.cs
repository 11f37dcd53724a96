using System;
using System.Collections.Generic;
using RanUnityClient.Ep1;
using UnityEngine;

namespace RanUnityClient.World
{
    // The standing pose of an idle character: at ease, guarding, or guarding on low SP.
    // After standing still long enough outside a peace zone the player drops into
    // peace mode, and the server is told each time that flag changes.
    public static class RanIdleStance
    {
        public enum Stance
        {
            Placid,
            Guard,
            GuardLow,
        }

        public const float PeaceModeIdleSeconds = 20f;
        // SP at or below this fraction of the maximum gives the low guard pose.
        public const float LowSpFraction = 0.20f;

        static float idleSeconds;
        static readonly Dictionary<Animator, Stance> Applied = new Dictionary<Animator, Stance>();
        // Pose clips cached against their own name, so a name that is known not to be
        // a clip isn't loaded again on every call.
        static readonly Dictionary<string, AnimationClip> GuardClips = new Dictionary<string, AnimationClip>();

        public static bool PeaceMode { get; private set; }

        /// <summary>
        /// Idle time builds up only across consecutive idle ticks; any non-idle tick starts the
        /// count from zero. This method only ever turns peace mode on; BreakPeace and TogglePeace
        /// turn it off.
        /// </summary>
        public static void TickIdle(bool idle, float deltaTime, int mapId)
        {
            if (!idle) { idleSeconds = 0f; return; }
            idleSeconds += deltaTime;
            // The test is strictly greater than, so exactly 20 seconds of idling is not enough.
            // The server hears of the switch once, because PeaceMode is already true on later
            // ticks. Inside a peace zone the flag is never set here.
            if (idleSeconds > PeaceModeIdleSeconds && !PeaceMode && !RanMapCatalog.IsPeaceZone(mapId))
            {
                PeaceMode = true;
                Ep1Gaps1.SendActState(true);
            }
        }

        public static void BreakPeace()
        {
            // The server is told only when the flag really goes from on to off. Calling this while
            // already at ease sends nothing.
            bool was = PeaceMode;
            PeaceMode = false;
            idleSeconds = 0f;
            if (was) Ep1Gaps1.SendActState(false);
        }

        // A deliberate player toggle. While riding, or while driving a vehicle, the
        // flag always stays in peace mode.
        public static void TogglePeace()
        {
            // While riding, a toggle from peace mode keeps it on. From off it always turns on.
            if (PeaceMode && !RanVehicleClient.IsRiding) PeaceMode = false; else PeaceMode = true;
            // Driving overrides the toggle, whatever the line above decided.
            if (Ep1Vehicle.MyDriver != 0) PeaceMode = true;
            idleSeconds = 0f;
            // This is sent on every toggle, even when the flag did not change, such as while
            // riding.
            Ep1Gaps1.SendActState(PeaceMode);
        }

        /// <summary>
        /// The pose clip cache survives this, and nothing is sent to the server.
        /// </summary>
        public static void Reset()
        {
            idleSeconds = 0f;
            PeaceMode = false;
            Applied.Clear();
        }

        // Peace zone (unless duelling) or peace mode gives Placid; low SP or a stunned/mad
        // character gives GuardLow; everything else Guard.
        public static Stance Resolve(int mapId, bool peaceMode, int spNow, int spMax, bool stunnedOrMad, bool duelling = false)
        {
            // Peace mode wins even during a duel; duelling only cancels the peace-zone rule.
            if ((RanMapCatalog.IsPeaceZone(mapId) && !duelling) || peaceMode) return Stance.Placid;
            // With spMax at 0 or less the SP test is skipped. Example: spMax 500 and spNow 100
            // gives 0.20, which is GuardLow, while spNow 101 gives Guard.
            if ((spMax > 0 && (float)spNow / spMax <= LowSpFraction) || stunnedOrMad) return Stance.GuardLow;
            return Stance.Guard;
        }

        static AnimationClip LoadPose(string rigId, string suffix)
        {
            string name = rigId + "-" + suffix;
            // A cached null also counts as a hit, so a missing pose is not searched for again.
            if (GuardClips.TryGetValue(name, out AnimationClip cached)) return cached;
            AnimationClip clip = RanMapBundles.Load<AnimationClip>("Animations/Lobby/" + name);
            // The guard pose may also be stored under the name `{Rig}-IdleGuard`.
            if (clip == null && suffix == "Guard") clip = RanMapBundles.Load<AnimationClip>("Animations/Lobby/" + rigId + "-IdleGuard");
            // A miss is cached only once content is ready, so a lookup made before the bundles
            // load is retried later.
            if (clip != null || RanMapBundles.ContentReady) GuardClips[name] = clip;
            return clip;
        }

        public static void Apply(Animator animator, string rigId, Stance stance)
        {
            if (animator == null || animator.runtimeAnimatorController == null || string.IsNullOrEmpty(rigId)) return;
            bool seen = Applied.TryGetValue(animator, out Stance current);
            if (seen && current == stance) return;
            // Placid is the untouched default: on the first look at a character just record
            // it without touching the animator.
            if (!seen && stance == Stance.Placid) { Applied[animator] = stance; return; }

            // GuardLow falls back to the plain Guard pose when its own pose isn't there.
            AnimationClip still = null;
            if (stance == Stance.GuardLow) still = LoadPose(rigId, "GuardLow");
            if (still == null && stance != Stance.Placid) still = LoadPose(rigId, "Guard");
            // For Placid the move slots get null, which lets the controller play its original
            // clips again.
            AnimationClip moveWalk = stance == Stance.Placid ? null : LoadPose(rigId, "WalkArmed");
            AnimationClip moveRun = stance == Stance.Placid ? null : LoadPose(rigId, "RunArmed");

            if (stance != Stance.Placid && still == null)
            {
                // No pose exists for this rig: record the stance and leave the rig alone.
                Applied[animator] = stance;
                return;
            }

            AnimatorOverrideController overrides = RanSkillAnimation.OverrideFor(animator);
            // Nothing is recorded here, so the next call for this stance tries again.
            if (overrides == null) return;
            var pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>(overrides.overridesCount);
            overrides.GetOverrides(pairs);
            bool changed = false;
            for (int i = 0; i < pairs.Count; i++)
            {
                AnimationClip key = pairs[i].Key;
                if (key == null) continue;
                // The standing test runs before the walk and run tests, so a slot that matches
                // more than one test takes the standing pose.
                if (IsStandingSlot(key, rigId))
                {
                    // A null override restores the slot's original clip, which is how Placid
                    // undoes a guard pose.
                    pairs[i] = new KeyValuePair<AnimationClip, AnimationClip>(key, stance == Stance.Placid ? null : still);
                    changed = true;
                }
                else if (IsMoveSlot(key, rigId, "Walk"))
                {
                    pairs[i] = new KeyValuePair<AnimationClip, AnimationClip>(key, moveWalk);
                    changed = true;
                }
                else if (IsMoveSlot(key, rigId, "Run"))
                {
                    pairs[i] = new KeyValuePair<AnimationClip, AnimationClip>(key, moveRun);
                    changed = true;
                }
            }
            // ApplyOverrides runs only when a slot was rewritten, so a controller with none of
            // these slots is left untouched.
            if (changed) overrides.ApplyOverrides(pairs);
            // Recorded whether or not any slot moved, so the same stance isn't applied again.
            Applied[animator] = stance;
        }

        static bool IsStandingSlot(AnimationClip key, string rigId)
        {
            if (key.name == rigId + "-Idle") return true;
            // Any clip ending in "-Idle" counts, whatever rig name comes before it.
            return key.name.EndsWith("-Idle", StringComparison.Ordinal);
        }

        static bool IsMoveSlot(AnimationClip key, string rigId, string motion)
        {
            if (key.name == rigId + "-" + motion) return true;
            // As with the standing slot, the rig prefix does not have to match.
            return key.name.EndsWith("-" + motion, StringComparison.Ordinal);
        }

        // The rig id is the controller's name without a "-Cast" or "-Locomotion" suffix.
        public static string RigOf(Animator animator)
        {
            RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller == null) return null;
            string name = controller.name;
            // "-Cast" is stripped before "-Locomotion". So "X-Locomotion-Cast" gives "X", but
            // "X-Cast-Locomotion" gives "X-Cast".
            if (name.EndsWith("-Cast", StringComparison.Ordinal)) name = name.Substring(0, name.Length - "-Cast".Length);
            if (name.EndsWith("-Locomotion", StringComparison.Ordinal)) name = name.Substring(0, name.Length - "-Locomotion".Length);
            // A controller named only "-Cast" strips to nothing and yields null, and Apply ignores
            // a null rig.
            return name.Length == 0 ? null : name;
        }

        /// <summary>
        /// Otherwise the animator's entry stays in Applied until Reset.
        /// </summary>
        public static void Forget(Animator animator)
        {
            if (animator != null) Applied.Remove(animator);
        }
    }
}
