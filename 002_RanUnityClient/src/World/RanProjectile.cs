using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// One travelling skill projectile: an instance of an effect prefab that is moved from the
    /// caster to the target, tinted and faded unless it colours itself, and destroyed once the
    /// longer of its flight and its effect's own life has passed.
    /// </summary>
    public sealed class RanProjectile : MonoBehaviour
    {
        /// <summary>
        /// Cached property IDs: _BaseColor is the URP colour and _Color the older one.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        // Prefabs already described, so each is logged once.
        static readonly HashSet<string> described = new HashSet<string>(StringComparer.Ordinal);

        Vector3 start;
        Transform target;
        Vector3 lastKnownTarget;
        float lifeTime;
        float visualLife;                 // how long it DRAWS: the travel, or the effect's own life, whichever is longer
        float age;
        float targetHeightOffset;
        bool selfColoured;

        Renderer[] renderers;
        Color[] baseColors;
        Color colorStart, colorEnd;
        // How each renderer is tinted, decided once from its sharedMaterial:
        // bit 1 = _BaseColor, bit 2 = _Color, 0 = untinted.
        byte[] colorSlot;
        /// <summary>
        /// One block reused for all renderers; tinting through property blocks leaves the shared
        /// materials unchanged.
        /// </summary>
        MaterialPropertyBlock block;

        public static RanProjectile Fire(GameObject prefab, Vector3 from, Transform target,
            Vector3 fallbackTarget, float lifeTime, float targetHeightOffset, Color colorStart, Color colorEnd)
        {
            // Callers get null for a null prefab and must check for it.
            if (prefab == null) return null;

            var go = Instantiate(prefab);
            go.name = prefab.name + "_shot";
            go.transform.position = from;

            var projectile = go.AddComponent<RanProjectile>();
            projectile.start = from;
            projectile.target = target;
            projectile.lastKnownTarget = fallbackTarget;
            // A floor of 0.05 s keeps age / lifeTime finite in Update.
            projectile.lifeTime = Mathf.Max(0.05f, lifeTime);
            projectile.targetHeightOffset = targetHeightOffset;
            projectile.colorStart = colorStart;
            projectile.colorEnd = colorEnd;
            // Without the effect's own life the whole thing would be destroyed at the travel end.
            projectile.visualLife = Mathf.Max(projectile.lifeTime, RanSkillEffects.Lifetime(go, projectile.lifeTime));
            // Describe and Apply both read the renderers, slots and selfColoured set here, so this
            // runs first; Apply(0) places and tints the object before its first frame.
            projectile.CaptureRenderers();
            projectile.Describe(prefab.name);
            projectile.Apply(0f);
            return projectile;
        }

        /// <summary>One line per prefab of what the spawned object contains, and a warning for what
        /// would otherwise look like a missing effect.</summary>
        void Describe(string prefabName)
        {
            // HashSet.Add returns false when the name was already logged.
            if (!described.Add(prefabName)) return;

            var players = new List<string>();
            if (GetComponentInChildren<RanLoopingEffect>(true) != null) players.Add("MESH/RanLoopingEffect");
            if (GetComponentInChildren<RanSequenceEffect>(true) != null) players.Add("SEQUENCE/RanSequenceEffect");
            if (GetComponentInChildren<RanGroundEffect>(true) != null) players.Add("GROUND/RanGroundEffect");
            if (GetComponentInChildren<RanBlurEffect>(true) != null) players.Add("BLURSYS/RanBlurEffect");
            if (GetComponentInChildren<RanBoltEffect>(true) != null) players.Add("LIGHTING/RanBoltEffect");
            if (GetComponentInChildren<RanSpinEffect>(true) != null) players.Add("MOVEROTATE/RanSpinEffect");
            if (GetComponentInChildren<ParticleSystem>(true) != null) players.Add("PARTICLESYS/ParticleSystem");

            var enabled = 0;
            for (var i = 0; i < renderers.Length; i++)
                if (renderers[i] != null && renderers[i].enabled) enabled++;

            Debug.Log($"[Projectile] '{prefabName}': {renderers.Length} renderer(s), {enabled} enabled " +
                $"at spawn; node players = " + (players.Count == 0 ? "NONE (bare mesh)" : string.Join(" + ", players)) + "; " +
                $"flight {lifeTime:0.###}s, destroyed at {visualLife:0.###}s; " +
                $"selfColoured={selfColoured}.");

            if (renderers.Length == 0)
                Debug.LogError($"[Projectile] '{prefabName}' has NO renderer at all - nothing can " +
                    "ever be seen crossing the gap. The prefab built empty.");
            else if (enabled == 0 && players.Count > 0)
                Debug.LogWarning($"[Projectile] '{prefabName}' spawns with every renderer DISABLED - " +
                    "it is a procedural effect (trail/streak) that only turns its renderer on once it " +
                    "has accumulated geometry. If nothing is seen, that accumulation is what to look at, not the travel flag.");
        }

        void CaptureRenderers()
        {
            // An effect class that colours itself is still moved from source to target, but not tinted.
            selfColoured = GetComponentInChildren<RanLoopingEffect>(true) != null
                || GetComponentInChildren<RanSequenceEffect>(true) != null
                || GetComponentInChildren<RanGroundEffect>(true) != null
                || GetComponentInChildren<RanBlurEffect>(true) != null
                || GetComponentInChildren<RanBoltEffect>(true) != null;

            // Includes inactive children, because procedural effects may turn their renderers on
            // later.
            renderers = GetComponentsInChildren<Renderer>(true);
            baseColors = new Color[renderers.Length];
            colorSlot = new byte[renderers.Length];
            block = new MaterialPropertyBlock();

            for (var i = 0; i < renderers.Length; i++)
            {
                // Reading sharedMaterial does not create a per-renderer material copy.
                var material = renderers[i].sharedMaterial;
                // No material -> slot 0: untinted, never addressed.
                if (material == null) { baseColors[i] = Color.white; colorSlot[i] = 0; continue; }

                byte slot = 0;
                if (material.HasProperty(BaseColorId)) slot |= 1;
                if (material.HasProperty(ColorId)) slot |= 2;
                colorSlot[i] = slot;

                // When a material has both properties, the base colour comes from _BaseColor and
                // Apply writes the same value to both.
                baseColors[i] = (slot & 1) != 0 ? material.GetColor(BaseColorId)
                    : (slot & 2) != 0 ? material.GetColor(ColorId)
                    : Color.white;
            }
        }

        void Update()
        {
            age += Time.deltaTime;

            // Drawn for the effect's life, not the travel's.
            if (age >= visualLife)
            {
                Destroy(gameObject);
                return;
            }

            // t goes past 1 once the flight ends, and Apply clamps it, so the object holds at the
            // target in colorEnd until visualLife. E.g. a 0.5 s flight with 1.2 s visualLife
            // arrives at 0.5 s and is destroyed at 1.2 s.
            Apply(age / lifeTime);
        }

        void Apply(float t)
        {
            // Once the target is destroyed, the last position seen is kept as the end point.
            if (target != null) lastKnownTarget = target.position;

            // The end is recomputed every frame, so the flight follows a moving target while the
            // start stays fixed.
            var end = lastKnownTarget + Vector3.up * targetHeightOffset;
            var position = Vector3.Lerp(start, end, Mathf.Clamp01(t));
            var direction = end - start;

            // One bearing call, shared with the looping effect; it also says whether the root must be mirrored.
            if (direction.sqrMagnitude > 0.0001f)
            {
                var rotation = RanLoopingEffect.LookAtDir(direction, out var preserveMirror);
                transform.rotation = rotation;

                var flipScale = transform.localScale;
                // A zero x scale is treated as 1 so the flip cannot collapse the object.
                var flipAbs = Mathf.Abs(flipScale.x) < 1e-6f ? 1f : Mathf.Abs(flipScale.x);
                // The root is only rescaled when its mirror state differs from what the bearing
                // asks for, and all three axes get the same size.
                if (preserveMirror != flipScale.x < 0f)
                    transform.localScale = preserveMirror ? new Vector3(-flipAbs, -flipAbs, -flipAbs) : new Vector3(flipAbs, flipAbs, flipAbs);
            }

            transform.position = position;

            if (selfColoured) return;

            var fade = Color.Lerp(colorStart, colorEnd, Mathf.Clamp01(t));
            for (var i = 0; i < renderers.Length; i++)
            {
                var slot = colorSlot[i];
                if (slot == 0) continue;
                // Multiplying by the material's own colour keeps the prefab's tint; a white fade
                // leaves it as authored.
                var value = baseColors[i] * fade;
                var r = renderers[i];
                // The block is shared, so it is reloaded from each renderer to keep that
                // renderer's other overrides.
                r.GetPropertyBlock(block);
                if ((slot & 1) != 0) block.SetColor(BaseColorId, value);
                if ((slot & 2) != 0) block.SetColor(ColorId, value);
                r.SetPropertyBlock(block);
            }
        }
    }
}
