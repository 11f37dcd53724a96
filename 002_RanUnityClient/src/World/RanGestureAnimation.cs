/*
 * Plays one-shot gesture clips on a character's Animator by installing an override controller that
 * carries the clip and then playing its 'Skill' state. It also records, per animator, the time
 * until which the gesture holds the pose. Clips are looked up by a name built from sex and gesture
 * id, loaded from the map bundles and cached, and a miss is cached only once the bundles report
 * they are ready. IsHeld lets callers check whether a gesture is still running, and CancelFor and
 * FlushForTeardown drop that state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanGestureAnimation
    {
        public static bool IsHeld(Animator animator)
        {
            if (animator == null) return false;
            if (holdUntil.TryGetValue(animator, out var until))
            {
                // Expired entries are removed lazily, on the first check after their time has
                // passed.
                if (Time.time < until) return true;
                holdUntil.Remove(animator);
            }
            return false;
        }

        public static void CancelFor(Animator animator)
        {
            if (animator != null) holdUntil.Remove(animator);
        }

        public static void FlushForTeardown()
        {
            // Reported is left alone, so each missing-clip message is still logged at most once.
            Loaded.Clear();
            holdUntil.Clear();
        }

        // Keys follow the resource-name grammar "<root>/<m|w>-Gesture_<id>".
        private const string ResourceRoot = "Animations/Gestures";

        public static string ResourceName(int sex, int gestureId)
        {
            // Any sex other than 0 maps to "w": sex 1 with gesture 12 gives
            // "Animations/Gestures/w-Gesture_12".
            return string.Format("{0}/{1}-Gesture_{2}", ResourceRoot, sex == 0 ? "m" : "w", gestureId);
        }

        public static bool Play(GameObject target, int sex, int gestureId)
        {
            if (target == null) return false;
            // The target's own Animator is preferred; otherwise the first one among its children
            // is used, inactive ones included.
            return Play(target.TryGetComponent<Animator>(out var own) ? own : target.GetComponentInChildren<Animator>(true), sex, gestureId);
        }

        public static bool Play(Component target, int sex, int gestureId)
        {
            return target != null && Play(target.gameObject, sex, gestureId);
        }

        public static bool Play(Animator animator, int sex, int gestureId)
        {
            // Without a controller there is no 'Skill' state to override.
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            var clip = Load(sex, gestureId);
            if (clip == null) return false;

            if (!animator.HasState(0, Animator.StringToHash("Skill")))
            {
                // The fixed "state" key makes this message appear once for all rigs, not once per
                // rig.
                if (Reported.Add("state"))
                    Debug.Log("[Gesture] this rig's controller has no 'Skill' state"
                              + " - it was built before cast poses moved out of the controller."
                              + " Run RAN Mobile > Build Locomotion Clips.");
                return false;
            }

            var overrides = RanSkillAnimation.OverrideFor(animator);
            // If no override controller can be had for this animator, the gesture is not played.
            if (overrides == null) return false;
            RanSkillAnimation.ApplyPoseOverride(overrides, clip);
            animator.runtimeAnimatorController = overrides;

            // Restart from frame 0 and evaluate at once so the pose shows this frame.
            animator.Play("Skill", 0, 0f);
            animator.Update(0f);

            // Written only after the pose has changed, so IsHeld turns true only when Play
            // succeeds. The hold lasts at least 0.3 s: a 0.2 s clip holds for 0.3 s, and a 1.5 s
            // clip holds for 1.5 s.
            holdUntil[animator] = Time.time + Mathf.Max(0.3f, clip.length);
            return true;
        }

        public static float Length(int sex, int gestureId)
        {
            var clip = Load(sex, gestureId);
            return clip != null ? clip.length : 0f;
        }

        public static bool Exists(int sex, int gestureId) { return Load(sex, gestureId) != null; }

        // A key present but holding null is a confirmed miss - the bundles ARE loaded and the clip is genuinely absent. A key NOT present means we have not asked yet.
        private static AnimationClip Load(int sex, int gestureId)
        {
            // Non-positive ids are rejected without touching the cache.
            if (gestureId <= 0) return null;
            string key = ResourceName(sex, gestureId);
            if (Loaded.TryGetValue(key, out var hit)) return hit;

            var clip = RanMapBundles.Load<AnimationClip>(key);

            // While the bundles have not arrived, a miss says nothing about the library and must not be cached.
            if (clip == null && !RanMapBundles.ContentReady) return null;

            // A null stored here is a cached miss, so later calls return null at once without
            // asking the bundles again.
            Loaded[key] = clip;
            if (clip == null && Reported.Add(key))
            {
                var sx = sex == 0 ? "m" : "w";
                // The id is padded to three digits, so gesture 7 with sex 0 names a_m_e_007.bin.
                Debug.Log($"[Gesture] no clip '{key}' - the animation set ships no a_{sx}_e_{gestureId:000}.bin, "
                          + "or the gesture clips have not been baked. Run RAN Mobile > Build Gesture Clips.");
            }
            return clip;
        }

        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static readonly Dictionary<Animator, float> holdUntil = new Dictionary<Animator, float>();

        private static readonly Dictionary<string, AnimationClip> Loaded = new Dictionary<string, AnimationClip>();
    }
}
