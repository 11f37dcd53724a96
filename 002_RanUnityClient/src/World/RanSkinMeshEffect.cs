using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A whole character model spawned under an anchor as part of a skill effect. Each part's model is loaded from
    /// the mob model bundles once it is available, and its animators and colliders are tamed so it is only shown.
    /// </summary>
    public sealed class RanSkinMeshEffect : MonoBehaviour
    {
        [Serializable]
        public struct Part
        {
            public Transform Anchor;
            public string Model; // <ModelName>.chf under CharacterModels/Mobs/
        }

        public Part[] Parts = Array.Empty<Part>();

        private GameObject[] bodies = Array.Empty<GameObject>();
        /// <summary>
        /// Shared by every instance and case-insensitive, so each missing model is logged once per
        /// run, whatever its casing.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private void OnEnable()
        {
            // Resized only when the part count changed, so bodies built before a disable are still
            // tracked and skipped on re-enable.
            if (bodies.Length != Parts.Length)
            {
                bodies = new GameObject[Parts.Length];
            }
            Build();
        }

        private float nextCheck;
        private void Update()
        {
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            // Polled twice a second on unscaled time, so retries go on even while the time scale
            // is zero.
            nextCheck = Time.unscaledTime + 0.5f;
            // The model's bundle may not be down when the effect spawns; OnEnable only tried once.
            for (int i = 0; i < Parts.Length; i++)
            {
                if (bodies[i] == null && !string.IsNullOrEmpty(Parts[i].Model))
                {
                    // One Build covers every part, so a single missing body is enough to trigger
                    // it.
                    Build();
                    return;
                }
            }
        }

        private void Build()
        {
            for (int i = 0; i < Parts.Length; i++)
            {
                if (bodies[i] != null)
                {
                    continue;
                }
                Part part = Parts[i];
                if (part.Anchor == null || string.IsNullOrEmpty(part.Model))
                {
                    continue;
                }
                if (!WorldNet.IsMobModelReady(part.Model))
                {
                    // The request is repeated on every poll until the model is ready.
                    WorldNet.RequestMobModel(part.Model);
                    continue;
                }
                GameObject prefab = RanMapBundles.Load<GameObject>("CharacterModels/Mobs/" + part.Model);
                if (prefab == null)
                {
                    if (warned.Add(part.Model))
                    {
                        Debug.LogWarning("[SkillFX] SKINMESH '" + part.Model
                            + ".chf' has no model - run RAN Mobile > Build Mob Models (List File) with mob_build_list.txt.");
                    }
                    // This writes through the array because Part is a struct. Clearing the name
                    // stops the part from being retried.
                    Parts[i].Model = null;
                    continue;
                }
                GameObject body = Instantiate(prefab, part.Anchor, false);
                body.name = part.Model;
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                body.transform.localScale = Vector3.one * RanModelScale.Of(part.Model);
                // The body moves with its anchor, so its skinned bounds are repaired rather than left stale.
                WorldNet.RepairSkinnedBounds(body);
                foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
                {
                    // Root motion is off so the animation cannot carry the body away from its
                    // anchor.
                    animator.applyRootMotion = false;
                }
                // The server decides what is struck; the body needs no collider of its own.
                foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(collider);
                }
                bodies[i] = body;
            }
        }
    }
}
