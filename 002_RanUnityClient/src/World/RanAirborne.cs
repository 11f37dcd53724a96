using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Skill spec 94: lifts a character into the air for a while. Each character keeps a stack of
    /// climb clocks; its height is the highest of them.</summary>
    public static class RanAirborne
    {
        /// <summary>Spec type that lifts its target.</summary>
        public const int SpecAirborne = 94;

        /// <summary>Start a climb: <paramref name="life"/> seconds, levitating for <paramref name="levitate"/> of
        /// them, lifting by <paramref name="heightMax"/> metres. Non-positive values start nothing.</summary>
        public static void Push(int key, float life, float levitate, float heightMax)
        {
            // This also guards the divisions by life and by levitate/life in Arc.
            if (life <= 0f || levitate <= 0f || heightMax <= 0f) return;
            if (!arcs.TryGetValue(key, out var stack)) arcs[key] = stack = new List<Arc>();
            stack.Add(new Arc(life, levitate, heightMax));
        }

        /// <summary>Advance every clock by <paramref name="dt"/> seconds; a climber's height is the HIGHEST of its
        /// clocks, and a finished clock drops out while any other runs.</summary>
        public static void Tick(float dt)
        {
            if (arcs.Count == 0) return;
            finished.Clear();

            foreach (var pair in arcs)
            {
                float top = 0f;
                var stack = pair.Value;
                // Walks backwards so RemoveAt does not skip the next clock.
                for (int i = stack.Count - 1; i >= 0; i--)
                {
                    float h = stack[i].Update(dt);
                    // Height goes negative once elapsed passes life: u exceeds 1, so a exceeds 1
                    // and the cosine turns negative.
                    if (h < 0f || float.IsNaN(h)) stack.RemoveAt(i);
                    else if (h > top) top = h;
                }
                // Written before removal, so a finished key reads 0 rather than its last positive
                // height.
                heights[pair.Key] = top;
                // Removal waits until after the loop because the dictionary cannot change while it
                // is enumerated.
                if (stack.Count == 0) finished.Add(pair.Key);
            }

            foreach (int key in finished) arcs.Remove(key);
        }

        /// <summary>Current lift in metres - 0 for anything never lifted.</summary>
        public static float HeightOf(int key) => heights.TryGetValue(key, out float h) ? h : 0f;

        public static void Forget(int key) { arcs.Remove(key); heights.Remove(key); }
        public static void Clear() { arcs.Clear(); heights.Clear(); }

        /// <summary>Arm the lift when a skill's facts arrive. For a body already held, the lift only starts
        /// again when the skill's spec flag at that level is set.</summary>
        public static void OnFactReceived(int key, int mainId, int subId, int level, bool alreadyHeld)
        {
            var skill = RanSkillTable.Get(mainId, subId);
            if (skill?.Specs == null) return;

            for (int i = 0; i < skill.Specs.Length; i++)
            {
                var spec = skill.Specs[i];
                if (spec.Item1 != SpecAirborne) continue;

                // Returns rather than continuing: only the first lifting spec is used, and for a
                // held body with a zero flag nothing starts.
                if (alreadyHeld && skill.SpecFlagAt(i, level) == 0) return;
                // Levels outside the table clamp to its first or last entry. Missing data yields
                // 0, which Push ignores.
                float life = skill.Levels != null && skill.Levels.Length > 0
                    ? skill.Levels[Mathf.Clamp(level, 0, skill.Levels.Length - 1)].Life : 0f;
                float levitate = spec.Item2 != null && spec.Item2.Length > 0
                    ? spec.Item2[Mathf.Clamp(level, 0, spec.Item2.Length - 1)] : 0f;
                float heightMax = spec.Item3 != null && spec.Item3.Length > 0
                    ? spec.Item3[Mathf.Clamp(level, 0, spec.Item3.Length - 1)] : 0f;
                Push(key, life, levitate, heightMax);
                return;
            }
        }

        /// <summary>Whether this skill lifts at all.</summary>
        public static bool SkillLifts(int mainId, int subId)
        {
            var skill = RanSkillTable.Get(mainId, subId);
            if (skill?.Specs == null) return false;
            var specs = skill.Specs;
            for (int i = 0; i < specs.Length; i++) if (specs[i].Item1 == SpecAirborne) return true;
            return false;
        }

        static readonly Dictionary<int, List<Arc>> arcs = new Dictionary<int, List<Arc>>();
        static readonly Dictionary<int, float> heights = new Dictionary<int, float>();
        static readonly List<int> finished = new List<int>();

        /// <summary>One climb: rise, levitate and fall along a cosine curve.</summary>
        sealed class Arc
        {
            float elapsed;
            readonly float uLife, levitateT, slopeRiseFall, slopeLevitate, interceptY, heightMax;

            public Arc(float life, float levitate, float heightMax)
            {
                uLife = 1f / life;
                levitateT = 1f - levitate / life;
                slopeRiseFall = 0.15f / (1f - levitate / life);
                slopeLevitate = 0.85f / (levitate / life);
                interceptY = 1f - 0.85f / (levitate / life);
                this.heightMax = heightMax;
            }

            /// <summary>Advance by <paramref name="dt"/> and return this clock's height in metres.</summary>
            public float Update(float dt)
            {
                elapsed += dt;
                // u is 1 at the start and end of life and 0 at its midpoint.
                float u = Mathf.Abs(elapsed * uLife - 0.5f) * 2f;
                // Both branches give a = 0.15 at u = levitateT. With life 2 and levitate 1:
                // elapsed 1 gives a = 0 and full height; elapsed 0.5 gives a = 0.15, about 0.97 of
                // heightMax; elapsed 2 gives a = 1 and height 0.
                float a = u < levitateT ? u * slopeRiseFall : u * slopeLevitate + interceptY;
                return Mathf.Cos(Mathf.PI * 0.5f * a) * heightMax;
            }
        }
    }

    /// <summary>Rides on a climbing character's root and applies <see cref="RanAirborne.HeightOf"/> to its Model
    /// transform, so the whole rig goes up and down together.</summary>
    /// <remarks>The height is added as an offset to the Model's local position rather than assigned, so any
    /// height the model already carries is kept.</remarks>
    public sealed class RanAirborneLift : MonoBehaviour
    {
        /// <summary>Instance id of the character.</summary>
        public int Key;

        Transform model;
        float applied;

        /// <summary>Find or create the rider for <paramref name="root"/>.</summary>
        public static void Attach(GameObject root, int key)
        {
            if (root == null) return;
            var rider = root.GetComponent<RanAirborneLift>();
            if (rider == null) rider = root.AddComponent<RanAirborneLift>();
            rider.Key = key;
        }

        void LateUpdate()
        {
            var m = transform.Find("Model");
            // A replaced Model does not carry the earlier offset, so counting starts from 0 again.
            if (m != model) { model = m; applied = 0f; }
            if (model == null) return;

            float height = RanAirborne.HeightOf(Key);
            // Leaves the transform untouched while the height is unchanged.
            if (Mathf.Approximately(height, applied)) return;

            var pos = model.localPosition;
            pos.y += height - applied;   // offset, do NOT assign - see the class remarks
            model.localPosition = pos;
            applied = height;
        }
    }
}
