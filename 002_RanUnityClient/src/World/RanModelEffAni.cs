using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Auras and dressing effects declared on a model, not picked per
    /// item. Each entry is spawned at its bone (or the second bone, or the
    /// model root) when the component starts, kept looping, and destroyed with
    /// the component.
    /// <para>Placement is left at identity relative to the bone.</para></summary>
    public sealed class RanModelEffAni : MonoBehaviour
    {
        [Serializable]
        public sealed class Entry
        {
            public string Egp;
            public string Bone;
            public string Bone2;
            public uint Flags;
            public float Scale = 1f;
        }

        public Entry[] Entries = Array.Empty<Entry>();
        private readonly List<GameObject> live = new List<GameObject>();

        private void Start()
        {
            SpawnAll();
        }

        private void OnDestroy()
        {
            // The null check covers children that Unity has already destroyed with the hierarchy.
            foreach (GameObject go in live) if (go != null) Destroy(go);
            live.Clear();
        }

        public void SpawnAll()
        {
            if (Entries == null) return;
            foreach (Entry e in Entries)
            {
                if (e == null || string.IsNullOrEmpty(e.Egp)) continue;
                // Falls back from Bone to Bone2, then to this model's root.
                Transform bone = FindBone(e.Bone) ?? FindBone(e.Bone2) ?? transform;
                // Uses the shared effect system when it exists; otherwise the prefab is loaded
                // directly.
                GameObject go = RanSkillEffects.Instance != null
                    ? RanSkillEffects.Instance.SpawnHeld(e.Egp, bone.position, bone, null)
                    : SpawnDirect(e.Egp, bone);
                if (go == null) continue;
                KeepLooping(go);
                // The prefab root may carry an offset of its own; zero it so the
                // effect sits on the bone, then apply the entry's scale.
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                // Only positive scales other than 1 are applied, multiplying the prefab's own
                // scale.
                if (e.Scale > 0 && !Mathf.Approximately(e.Scale, 1f)) go.transform.localScale *= e.Scale;
                live.Add(go);
            }
        }

        private Transform FindBone(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Includes inactive children. The first match in hierarchy order wins, compared
            // case-insensitively.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        private static GameObject SpawnDirect(string egp, Transform at)
        {
            string asset = egp.Trim();
            int dot = asset.LastIndexOf('.');
            // Strips the extension: "aura.egp" loads "Effects/aura". A name whose only dot is at
            // index 0 is kept whole.
            if (dot > 0) asset = asset.Substring(0, dot);
            GameObject prefab = RanMapBundles.Load<GameObject>("Effects/" + asset);
            if (prefab == null) return null;
            // worldPositionStays false, so the prefab's local transform is taken relative to the
            // bone.
            return UnityEngine.Object.Instantiate(prefab, at, false);
        }

        private static void KeepLooping(GameObject go)
        {
            foreach (RanLoopingEffect le in go.GetComponentsInChildren<RanLoopingEffect>(true))
            {
                le.GroupFlag |= 0x10000u; // loop flag: never reaps itself; only its group does
                // A zero or negative group lifetime is replaced by the cycle time, with a minimum
                // of 0.25 s.
                if (le.GroupLifeTime <= 0f) le.GroupLifeTime = Mathf.Max(0.25f, le.CycleTime);
            }
            foreach (RanSequenceEffect se in go.GetComponentsInChildren<RanSequenceEffect>(true))
            {
                se.GroupFlag |= 0x10000u;
                if (se.GroupLifeTime <= 0f) se.GroupLifeTime = Mathf.Max(0.25f, se.CycleTime);
            }
        }
    }
}
