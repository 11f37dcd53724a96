/*
 * Attaches one prefab-based character effect to a piece and keeps it moving with that piece.
 * Attach reads the manifest entry, rejects unusable ones, loads the prefab named by the file stem
 * and resolves its trace points. It then builds a holder object under `holder` that carries this
 * component and the prefab instance, and applies the alpha override and RanFxLevel scaling. Each
 * frame, Update advances the timers, then either restarts a repeating effect or destroys a
 * finished one-shot. It also switches emission by attack state and places the holder at one trace
 * point or along the span between two.
 */
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.CharacterCreation;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>Single effect: attaches the Resources/Effects prefab named by the effect's file and
    /// follows a trace point (or the span between two trace points). Emission is switched by the
    /// attack state (ani), and repeating effects restart after their cool time.</summary>
    public sealed class RanCharSingle : MonoBehaviour
    {
        // flag bits
        const uint UseRepeat = 1;
        /// <summary>
        /// UseRepeatMove and UseAutoMove only matter in two-point mode. UseRepeat drives the
        /// cool-time restart in Update.
        /// </summary>
        const uint UseRepeatMove = 2;
        const uint UseAutoMove = 4;
        const uint Use1Point = 16;
        const uint Use2Point = 32;
        const uint UseMatrix = 64;
        /// <summary>
        /// When this bit is set, Attach returns null, so no component is created.
        /// </summary>
        const uint UseNotTimeDay = 256;
        const uint UseNotTimeNight = 512;

        /// <summary>
        /// traceBack falls back to trace when the second point is missing, so the two-point branch
        /// always has a point to evaluate.
        /// </summary>
        RanTracePoint trace, traceBack;
        Transform character;
        Animator animator;                 // attack state detection for ani gating
        uint flag;
        int aniMode, weather;
        float coolTime, scale, depthUp, depthDown, repeatSpeed;
        GameObject instance;
        ParticleSystem[] particleSystems;  // for emission gating (AnimMode)
        /// <summary>
        /// coolTimeAdd counts toward the next restart. playTime is reset by Restart and drives
        /// AutoMove. time is never reset and drives the sine sweep.
        /// </summary>
        float coolTimeAdd, playTime, time;
        /// <summary>
        /// Starts true, so emission is only written once gating first turns it off.
        /// </summary>
        bool particlesOut = true;          // last emission state set

        /// <summary>Client-only density tweaks per effect asset: an alpha multiplier applied to
        /// every particle renderer of the attached prefab.</summary>
        static readonly Dictionary<string, float> DensityOverride = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "dark_fog_char",   0.25f },
            { "dark_fog",        0.25f },
            { "dark_fog02",      0.25f },
            { "dark_fog_back",   0.25f },
        };

        /// <summary>
        /// This value replaces the table multiplier for weapon pieces, rather than multiplying it.
        /// It applies only to stems that are listed in DensityOverride.
        /// </summary>
        const float WeaponSmokeDensity = 0.5f;

        /// <summary>
        /// Returns null, and creates nothing, for flagged, rain-only, file-less or prefab-less
        /// entries and for a missing main trace. Otherwise the returned component sits on a new
        /// child of holder.
        /// </summary>
        public static RanCharSingle Attach(GameObject piece, RanCharEffectManifest.Effect e,
            Dictionary<string, RanTracePoint> traces, Transform character, Animator animator, GameObject holder)
        {
            uint flag = e.U("flag");
            if ((flag & UseNotTimeDay) != 0) return null;                // our client is always day
            int weather = e.I("weather");
            if (weather == 2) return null;                               // SINGLE: rain-only, we have no weather sim
            string file = e.S("file");
            if (string.IsNullOrEmpty(file)) return null;

            // Directory and extension are dropped, e.g. "fx/smoke.egp" becomes "smoke". The same
            // stem keys both the prefab path and the case-insensitive override table.
            string stem = System.IO.Path.GetFileNameWithoutExtension(file);
            var prefab = RanMapBundles.Load<GameObject>("Effects/" + stem);
            if (prefab == null)
            {
                Debug.Log($"[CharFX] SINGLE '{file}' on {piece.name}: no Resources/Effects/{stem} prefab - run RAN Mobile > Build Skill Effects (it now adds the character-chain .egp set).");
                return null;
            }

            var t0 = RanTracePoint.Find(traces, e.S("trace"));
            var t1 = RanTracePoint.Find(traces, e.S("traceBack"));
            // A missing traceBack is tolerated, but a missing trace is not.
            if (t0 == null) return null;                                 // no point to follow

            var go = new GameObject("Single " + stem);                    // holder, not the bone, so Root Motion stays off the prefab
            go.transform.SetParent(holder.transform, false);
            var single = go.AddComponent<RanCharSingle>();
            single.trace = t0;
            single.traceBack = t1 ?? t0;                                  // material / trace_back roles
            single.character = character;
            single.animator = animator;
            single.flag = flag;
            single.aniMode = e.I("ani");                                  // 0 always / 1 only attacking / 2 not attacking
            single.weather = weather;
            single.coolTime = e.F("cool", 10f);
            single.scale = e.F("scale", 1f);
            single.depthUp = e.F("depthUp", 0.5f);
            single.depthDown = e.F("depthDown", 0.5f);
            single.repeatSpeed = e.F("repeat", 1f);
            single.instance = Object.Instantiate(prefab, go.transform);
            single.instance.transform.localPosition = Vector3.zero;
            single.instance.transform.localRotation = Quaternion.identity;
            // Prefab scale becomes the manifest scale uniformly; the default is 1.
            single.instance.transform.localScale = Vector3.one * single.scale;
            // Inactive children are included so that attack gating also reaches systems that start
            // disabled.
            single.particleSystems = single.instance.GetComponentsInChildren<ParticleSystem>(true);
            var pieceTag = piece != null ? piece.GetComponent<RanPieceTag>() : null;
            // The piece counts as a weapon when its label starts with "Weapon", compared ordinally
            // and case-sensitively.
            bool weaponPiece = pieceTag != null && pieceTag.Label != null && pieceTag.Label.StartsWith("Weapon", System.StringComparison.Ordinal);
            ApplyDensityOverride(stem, single.particleSystems, weaponPiece);
            RanFxLevel.Scale(single.instance, RanCharEffectChain.ApplyDensity);
            return single;
        }

        /// <summary>
        /// Only the current state of layer 0 is checked, by the exact names Attack0 to Attack5. Any
        /// other state counts as not attacking.
        /// </summary>
        bool AttackPlaying()
        {
            if (animator == null) return false;   // no animator -> not attacking
            var st = animator.GetCurrentAnimatorStateInfo(0);
            return st.IsName("Attack0") || st.IsName("Attack1") || st.IsName("Attack2")
                || st.IsName("Attack3") || st.IsName("Attack4") || st.IsName("Attack5");
        }

        /// <summary>
        /// The alpha is computed from the shared material's colour, not from the block, so repeated
        /// calls do not compound. Example: base alpha 0.8 with mult 0.25 gives 0.2, and on a weapon
        /// it gives 0.4. A material without _BaseColor starts from white, so its alpha becomes
        /// mult.
        /// </summary>
        static void ApplyDensityOverride(string stem, ParticleSystem[] systems, bool weaponPiece = false)
        {
            float mult;
            if (systems == null || !DensityOverride.TryGetValue(stem, out mult))
            {
                Debug.Log($"[CharFX] SINGLE '{stem}' attached (no density override, {(systems == null ? 0 : systems.Length)} systems)");
                return;
            }
            if (weaponPiece) mult = WeaponSmokeDensity;
            Debug.Log($"[CharFX] SINGLE '{stem}' attached - density x{mult}{(weaponPiece ? " (weapon)" : "")} on {systems.Length} particle systems");
            foreach (var ps in systems)
            {
                if (ps == null) continue;
                var rend = ps.GetComponent<ParticleSystemRenderer>();
                if (rend == null) continue;
                // PropertyBlock so the shared prefab/materials stay untouched.
                var mpb = new MaterialPropertyBlock();
                // The existing block is read first so that other per-renderer overrides survive.
                rend.GetPropertyBlock(mpb);
                var baseColor = rend.sharedMaterial != null && rend.sharedMaterial.HasProperty("_BaseColor")
                    ? rend.sharedMaterial.GetColor("_BaseColor") : Color.white;
                baseColor.a *= mult;
                mpb.SetColor("_BaseColor", baseColor);
                rend.SetPropertyBlock(mpb);
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            time += dt;
            playTime += dt;
            // The holder dies with its prefab instance or its character.
            if (instance == null || character == null) { Destroy(gameObject); return; }

            // Repeating effects never end here. Non-repeating ones are destroyed once AnyAlive
            // reports nothing left.
            if ((flag & UseRepeat) != 0)
            {
                coolTimeAdd += dt;
                // Strictly greater than the cool time. With cool 10, the restart happens on the
                // first frame past 10 s, and the overshoot is discarded.
                if (coolTimeAdd > coolTime) { coolTimeAdd = 0f; Restart(); }
            }
            else if (!AnyAlive())
            {
                Destroy(gameObject); return;                       // one-shot finished
            }

            // AnimMode gating: turn emission off where the attack state disagrees.
            bool on = true;
            bool attacking = AttackPlaying();
            if (aniMode == 1 && !attacking) on = false;            // 1 = only while attacking
            else if (aniMode == 2 && attacking) on = false;        // 2 = only while NOT attacking
            // Emission is written only on a change, not every frame.
            if (on != particlesOut)
            {
                particlesOut = on;
                foreach (var ps in particleSystems) { var em = ps.emission; em.enabled = on; }
            }
            if (trace == null || character == null) { Destroy(gameObject); return; }
            // When evaluation fails, the holder keeps its last pose.
            if (!trace.Evaluate(out var pos, out var frontV)) return;

            if ((flag & Use2Point) != 0)
            {
                // SE_CHANGE_TRACE_TWO: the effect stretches along the segment between the two points.
                traceBack.Evaluate(out var a, out var aFront);
                // Each end is pulled back along its own front vector: the traceBack end by
                // depthDown and the main end by depthUp.
                Vector3 front = a - aFront * depthDown, back = pos - frontV * depthUp;
                Vector3 span = front - back;
                Vector3 p = back;
                // The sine is mapped to 0..1, so the effect ping-pongs between back and front and
                // starts mid-span. The AutoMove factor is not clamped: with repeat 1 it reaches
                // front after 1 s and continues beyond until Restart zeroes playTime.
                if ((flag & UseRepeatMove) != 0) p = back + span * ((Mathf.Sin(time * repeatSpeed) + 1f) * 0.5f);
                else if ((flag & UseAutoMove) != 0) p = back + span * (playTime * repeatSpeed);
                transform.position = p;
                // When the endpoints coincide, the previous rotation is kept.
                if (span.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(span.normalized, Vector3.up);
            }
            else
            {
                Vector3 p = pos - frontV * depthUp;
                transform.position = p;
                float heading = character.eulerAngles.y;
                // Single-point effects take only the character's yaw, turned a further 90 degrees.
                transform.rotation = Quaternion.Euler(0, heading + 90f, 0);
            }
        }

        /// <summary>
        /// Any live particle system, or any enabled non-particle renderer, keeps a one-shot effect
        /// alive.
        /// </summary>
        bool AnyAlive()
        {
            if (particleSystems != null)
                foreach (var ps in particleSystems) if (ps != null && ps.IsAlive(true)) return true;
            foreach (var r in instance.GetComponentsInChildren<Renderer>(false)) if (r.enabled && !(r is ParticleSystemRenderer)) return true;
            return false;
        }

        /// <summary>
        /// Toggling the instance off and on makes components that play on enable start over.
        /// playTime restarts the AutoMove sweep.
        /// </summary>
        void Restart()
        {
            instance.SetActive(false);
            instance.SetActive(true);
            playTime = 0f;
        }
    }
}
