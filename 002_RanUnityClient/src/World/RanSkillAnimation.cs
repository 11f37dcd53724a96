using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    public static class RanSkillAnimation
    {
        public const string SkillState = "Skill";
        public const string Placeholder = "SkillPlaceholder";
        const int MaxLoadedPoses = 64;

        /// <summary>
        /// Moves the path to the front of the recency list. LinkedList.Remove throws for a node
        /// that is not in this list, hence the List check.
        /// </summary>
        static void TouchPose(string resource)
        {
            if (LoadedNodes.TryGetValue(resource, out var node))
            {
                if (node.List == LoadedOrder)
                    LoadedOrder.Remove(node);
                LoadedOrder.AddFirst(node);
                return;
            }

            LoadedNodes[resource] = LoadedOrder.AddFirst(resource);
        }

        static void TrimPoses()
        {
            // Evicts from the tail, which holds the least recently used pose, until at most 64
            // remain. Both maps drop the entry so the next request loads it again.
            while (LoadedOrder.Count > MaxLoadedPoses)
            {
                var node = LoadedOrder.Last;
                LoadedOrder.RemoveLast();
                LoadedNodes.Remove(node.Value);
                Loaded.Remove(node.Value);
            }
        }

        // Drop every cached pose and per-rig override, so they do not pin one
        // pose clip per skill/rig pair for as long as the process lives.
        // Call on a scene/session boundary.
        public static void FlushCache()
        {
            // The count is taken before the clear so the log can report it.
            int n = Loaded.Count;
            Loaded.Clear();
            LoadedOrder.Clear();
            LoadedNodes.Clear();
            Overrides.Clear();
            RanIdleStance.Reset();
            if (n > 0)
                Debug.Log($"[RanSkillAnimation] Released {n} cached skill pose(s) on teardown.");
        }

        // Every value removed here is an AnimatorOverrideController wrapping a
        // pose clip. Without this the map only grows: every Animator the game
        // builds for the session is one permanent key, so a long session
        // accumulates a controller per character ever rendered.
        static void PruneDeadAnimators()
        {
            // Below 32 entries the scan is skipped, so the cost is only paid once the map has
            // grown.
            if (Overrides.Count < 32) return;
            var dead = new List<Animator>();
            foreach (var kv in Overrides)
                if (kv.Key == null) dead.Add(kv.Key);
            foreach (var a in dead)
                Overrides.Remove(a);
        }

        // Swap the controller's cast slots for `pose` in place. When no slot
        // matches, the placeholder key is set directly.
        internal static void ApplyPoseOverride(AnimatorOverrideController controller, AnimationClip pose)
        {
            if (controller == null || pose == null) return;

            // This is a shared static buffer, so it must be emptied before GetOverrides fills it
            // again.
            OverridesList.Clear();
            controller.GetOverrides(OverridesList);
            bool replaced = false;
            for (int i = 0; i < OverridesList.Count; i++)
            {
                var orig = OverridesList[i].Key;
                if (orig == null) continue;
                // Only the cast slots take the pose: the placeholder, any
                // clip named after the Skill state or a placeholder, and any
                // clip shorter than 0.2s.
                string n = orig.name;
                // "Place" already covers the placeholder name. Any clip under 0.2s is also treated
                // as a cast slot.
                if (n == Placeholder || n.Contains(SkillState) || n.Contains("Place") || orig.length < 0.2f)
                {
                    OverridesList[i] = new KeyValuePair<AnimationClip, AnimationClip>(orig, pose);
                    replaced = true;
                }
            }

            if (replaced)
                controller.ApplyOverrides(OverridesList);
            else
            {
                // The name indexer throws when the base controller has no clip of that name, and
                // that is swallowed here.
                try { controller[Placeholder] = pose; } catch { /* base has no such key */ }
            }
        }

        // Play `skill`'s cast pose on `animator` and return whether the
        // animator took it. The caller is responsible for having resolved
        // `skill` from (main, sub) first.
        public static bool Play(Animator animator, RanSkillTable.Skill skill) =>
            Play(animator, skill, classIndex: -1);

        // `classIndex' is the caster's class index, or -1 for the local
        // character.
        public static bool Play(Animator animator, RanSkillTable.Skill skill,
                                int classIndex)
        {
            // Bad input returns false instead of throwing.
            if (animator == null || animator.runtimeAnimatorController == null || skill == null) return false;

            // Default to the player's own class.
            if (classIndex < 0 && GameSession.HasCharacter)
                classIndex = GameSession.ClassIndex;

            // A class with no animation for this skill plays a plain swing
            // instead of freezing on the spot. Type 4 is exempt: it is the
            // plain attack itself.
            if (skill.AnimType != 4
                && !RanClassAnimTable.Has(classIndex, skill.AnimType, skill.AnimSubType))
            {
                // HashSet.Add returns false once the key is present, so each class and animation
                // pair is logged only once per session.
                if (Reported.Add($"class:{classIndex}:{skill.AnimType}_{skill.AnimSubType}"))
                    Debug.Log($"[SkillFX] class {classIndex} has no animation "
                        + $"({skill.AnimType},{skill.AnimSubType}) "
                        + $"for '{skill.Name}' ({skill.MainId}/{skill.SubId}) - EP7 GETANI returns NULL here; "
                        + "playing a plain swing instead.");
                // This reports true even when the controller has no Attack trigger.
                return PlayFallbackSwing(animator);
            }

            // A class that files this animation under its own name: say so
            // once.
            if (classIndex >= 0 && skill.AnimType != 4
                && RanClassAnimTable.DiffersFromShared(classIndex, skill.AnimType, skill.AnimSubType)
                && Reported.Add($"variant:{classIndex}:{skill.AnimType}_{skill.AnimSubType}"))
                Debug.Log($"[SkillFX] class {classIndex} files ({skill.AnimType},{skill.AnimSubType}) "
                    + $"under its own '{RanClassAnimTable.Get(classIndex, skill.AnimType, skill.AnimSubType)?.File}' "
                    + $"- only the per-sex clip is baked, so that one plays.");

            // Type 4 plays the ordinary attack.
            if (skill.AnimType == 4)
            {
                // AttackSel is set only when the parameter exists, which avoids Unity's warning
                // about an unknown parameter.
                foreach (var p in animator.parameters)
                    if (p.name == "AttackSel") animator.SetInteger("AttackSel", 0);
                animator.SetTrigger("Attack");
                return true;
            }

            // The pose plays in the controller's `Skill' state; a controller
            // built without it cannot show one.
            if (!animator.HasState(0, Animator.StringToHash(SkillState)))
            {
                // A single "state" key means this is logged once per session, whatever the number
                // of rigs.
                if (Reported.Add("state"))
                    Debug.Log("[SkillFX] this rig's controller has no 'Skill' state - "
                        + "it was built before cast poses moved out of the controller. "
                        + "Run RAN Mobile > Build Locomotion Clips.");
                return false;
            }

            var clip = LoadPose(animator, skill);
            if (clip == null) return false;

            // Leave the idle stance before the cast pose goes in.
            RanIdleStance.BreakPeace();

            // The order matters: wrap the controller, swap in the pose, assign the wrapper, and
            // only then play.
            var ctrl = OverrideFor(animator);
            if (ctrl == null) return false;
            ApplyPoseOverride(ctrl, clip);
            animator.runtimeAnimatorController = ctrl;

            // Enter the `Skill' state from its start and apply it this frame.
            animator.Play(SkillState, 0, 0f);
            // Update(0) applies the pose this frame instead of waiting for the next one.
            animator.Update(0f);
            return true;
        }

        // No pose exists, so play the ordinary attack: AttackSel 0 and the
        // Attack trigger.
        static bool PlayFallbackSwing(Animator animator)
        {
            // Attack is fired only when a parameter of that name exists and is a trigger.
            foreach (var p in animator.parameters)
            {
                if (p.name == "AttackSel") animator.SetInteger("AttackSel", 0);
                else if (p.name == "Attack" && p.type == AnimatorControllerParameterType.Trigger)
                    animator.SetTrigger("Attack");
            }
            return true;
        }

        // Load (and cache) the pose clip for this skill into the connected
        // rig's pack.
        static AnimationClip LoadPose(Animator animator, RanSkillTable.Skill skill)
        {
            string rig = RigOf(animator);
            if (rig == null) return null;

            // Poses are filed under the m-/w- band first.
            string band = rig.StartsWith("w") ? "w" : "m";
            string path = $"Animations/Skills/{band}-Skill_{skill.AnimType}_{skill.AnimSubType}";
            // The cache key is the band path qualified by the rig, so each rig keeps whichever
            // clip its own request found.
            string key = $"{rig}|{path}";
            if (Loaded.TryGetValue(key, out var cached))
            {
                TouchPose(key);
                return cached;
            }

            var clip = RanMapBundles.Load<AnimationClip>(path);
            // Then under the full rig name.
            if (clip == null)
                clip = RanMapBundles.Load<AnimationClip>(
                    $"Animations/Skills/{rig}-Skill_{skill.AnimType}_{skill.AnimSubType}");

            // Fall back across the other rigs' poses of the same band.
            if (clip == null)
                foreach (int sub in SubtypeFallbacks)
                {
                    // The fallbacks are tried in SubtypeFallbacks order and stop at the first hit.
                    var candidate = $"Animations/Skills/{band}-sub{sub}-Skill_{skill.AnimType}_{skill.AnimSubType}";
                    clip = RanMapBundles.Load<AnimationClip>(candidate);
                    if (clip != null)
                    {
                        Debug.Log($"[SkillFX] '{skill.Name}' pose '{path}' fell back to '{candidate}'");
                        break;
                    }
                }

            // A null read is not an answer while bundles are still loading.
            // Do not pin that result for the skill type, or the real clip is
            // never asked for this session.
            if (clip == null && !RanMapBundles.ContentReady) return null;

            // A cached null makes later calls return null without loading, until the entry is
            // trimmed or the cache is flushed.
            Loaded[key] = clip; // absence is cached too
            TouchPose(key);
            TrimPoses();
            if (clip == null && Reported.Add(path))
                Debug.Log($"[SkillFX] no cast pose '{path}' (first asked for by "
                    + $"'{skill.Name}') - the animation set ships no clip filed "
                    + "under that MainType/SubType. Rebuild with RAN Mobile > "
                    + "Build Locomotion Clips if that is unexpected.");
            return clip;
        }

        // The rig name, "m-subN"/"w-subN", taken from the controller's name
        // when it carries one, else from the player's sex and weapon.
        internal static string RigOf(Animator animator)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return null;
            var name = animator.runtimeAnimatorController.name;
            if (!string.IsNullOrEmpty(name))
            {
                // Takes the first "m-subN"/"w-subN" in the name. "-Cast" is appended after that
                // part, so wrappers still match.
                var m = System.Text.RegularExpressions.Regex.Match(name, @"([mw]-sub\d+)");
                if (m.Success) return m.Value;
            }

            // With no character loaded, sex 0 is assumed, giving an "m" rig.
            int sex = GameSession.HasCharacter ? GameSession.Sex : 0;
            var sub = RanWeaponSubtype.ForRig(sex, RanWeaponSubtype.ResolveLocal());
            return $"{(sex == 0 ? "m" : "w")}-sub{(int)sub}";
        }

        // One override wrapper per animator. A controller that already is an
        // override is reused; otherwise the current controller is wrapped.
        //
        // Reusing the same wrapper stops every cast from growing the chain.
        // A wrapper stacked on top of another wrapper silently loses its
        // override.
        //
        // Per ANIMATOR, not per controller - see the Overrides declaration.
        internal static AnimatorOverrideController OverrideFor(Animator animator)
        {
            // Fast path: the stored wrapper is still this animator's live controller.
            if (Overrides.TryGetValue(animator, out var ctrl) &&
                ctrl != null && animator.runtimeAnimatorController == ctrl)
                return ctrl;

            PruneDeadAnimators();

            // An existing override controller is adopted as it stands instead of being wrapped
            // again.
            if (!(animator.runtimeAnimatorController is AnimatorOverrideController ctrl_impl))
            {
                ctrl_impl = new AnimatorOverrideController(animator.runtimeAnimatorController);
                // The original name is kept as the prefix so RigOf can still read the rig from the
                // wrapper.
                ctrl_impl.name = animator.runtimeAnimatorController.name + "-Cast";
            }
            ctrl = ctrl_impl;
            if (animator.runtimeAnimatorController != ctrl)
                animator.runtimeAnimatorController = ctrl;
            Overrides[animator] = ctrl;
            return ctrl;
        }

        // Messages already logged once this session.
        static readonly HashSet<string> Reported = new();

        // Pose clips by rig and path (absence included), most recently used first in
        // LoadedOrder and trimmed past MaxLoadedPoses.
        static readonly Dictionary<string, AnimationClip> Loaded = new();
        static readonly LinkedList<string> LoadedOrder = new();
        static readonly Dictionary<string, LinkedListNode<string>> LoadedNodes = new();

        // Keyed on the ANIMATOR, not its controller: each value is an
        // AnimatorOverrideController wrapping a pose clip, and entries whose
        // animator was destroyed are pruned on insert.
        static readonly Dictionary<Animator, AnimatorOverrideController> Overrides = new();
        static readonly List<KeyValuePair<AnimationClip, AnimationClip>> OverridesList = new();

        /// <summary>
        /// Sub-rigs are tried in this order.
        /// </summary>
        static readonly int[] SubtypeFallbacks = { 5, 0, 15, 1, 6 };
    }
}
