/*
 * Produces an afterimage trail by copying a character's skinned meshes, in their current pose,
 * into static transparent copies at fixed intervals. Each copy fades out and is then destroyed.
 * The Play coroutine takes the snapshots, and Snapshot builds one copy with its own transparent
 * materials and attaches a Fade component that lowers the alpha every frame through property
 * blocks. Every copy in one trail has the same lifetime: the interval multiplied by the number of
 * copies.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    public static class RanGhostEffect
    {
        // Bakes the current pose into fading meshes, enough to read as a walk-off.


        public static IEnumerator Play(MonoBehaviour host, Transform who, int copies, float interval, float alphaMax)
        {
            // Nothing happens without a target or with a non-positive number of copies.
            if (who == null || copies <= 0) yield break;

            var skin = who.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skin.Length == 0) yield break;

            // With an interval of 0.1 and 5 copies, each snapshot lives 0.5 s, so the first copy,
            // taken at 0 s, is gone shortly after the last appears at 0.4 s.
            float life = Mathf.Max(0.05f, interval) * copies;
            // The wait has a floor of 0.02 s and the lifetime interval a floor of 0.05 s, so a
            // zero interval still spaces the copies apart.
            var wait = new WaitForSeconds(Mathf.Max(0.02f, interval));

            for (int i = 0; i < copies; i++)
            {
                Snapshot(skin, who, life, alphaMax);
                yield return wait;
            }
        }

        private static void Snapshot(SkinnedMeshRenderer[] skin, Transform who, float life, float alphaMax)
        {
            var root = new GameObject("Ghost");
            root.transform.SetPositionAndRotation(who.position, who.rotation);
            root.transform.localScale = Vector3.one;

            var fades = new System.Collections.Generic.List<Renderer>();
            foreach (var src in skin)
            {
                // Disabled renderers and renderers without a mesh are skipped, so hidden parts
                // leave no ghost.
                if (src == null || !src.enabled || src.sharedMesh == null) continue;

                var baked = new Mesh();
                // Posed, with the renderer's scale applied.
                src.BakeMesh(baked, true);

                var child = new GameObject(src.name);
                child.transform.SetParent(root.transform, false);
                // The child takes the renderer's world position and rotation while the root keeps
                // a scale of one, so the baked mesh, which already includes scale, is not scaled
                // twice.
                child.transform.SetPositionAndRotation(src.transform.position, src.transform.rotation);
                child.AddComponent<MeshFilter>().sharedMesh = baked;

                var renderer = child.AddComponent<MeshRenderer>();
                var mats = new Material[src.sharedMaterials.Length];
                for (int m = 0; m < src.sharedMaterials.Length; m++)
                {
                    // Each material is copied, so the transparent settings never alter the
                    // character's own shared materials.
                    var mat = new Material(src.sharedMaterials[m]);
                    mat.SetFloat("_Surface", 1f);
                    mat.SetFloat("_Blend", 0f);
                    mat.SetFloat("_SrcBlend", 5f);  // SrcAlpha
                    mat.SetFloat("_DstBlend", 10f); // OneMinusSrcAlpha
                    mat.SetFloat("_ZWrite", 0f);
                    mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    mat.renderQueue = (int)RenderQueue.Transparent;
                    mats[m] = mat;
                    // Materials and meshes outlive the root by 0.1 s, so none is destroyed while
                    // the root is still drawn.
                    Object.Destroy(mat, life + 0.1f);
                }
                renderer.sharedMaterials = mats;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                fades.Add(renderer);
                Object.Destroy(baked, life + 0.1f);
            }

            // When every renderer was skipped, the empty root is removed at once.
            if (fades.Count == 0) { Object.Destroy(root); return; }

            var fade = root.AddComponent<Fade>();
            // Begin runs right after AddComponent, before the component's first Update, which
            // needs the renderer list.
            fade.Begin(fades, life, alphaMax);
            Object.Destroy(root, life);
        }

        // Dissolves every renderer in the set over its life.
        private sealed class Fade : MonoBehaviour
        {
            private System.Collections.Generic.List<Renderer> renderers;
            private float life;
            private float alphaMax;
            private float elapsed;
            private MaterialPropertyBlock block;
            private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
            private static readonly int ColorId = Shader.PropertyToID("_Color");

            public void Begin(System.Collections.Generic.List<Renderer> targets, float lifeSeconds, float maxAlpha)
            {
                renderers = targets;
                // The lifetime has a floor of 0.05 s, which keeps the division in Update away from
                // zero, and the alpha is clamped to 0..1.
                life = Mathf.Max(0.05f, lifeSeconds);
                alphaMax = Mathf.Clamp01(maxAlpha);
            }

            private void Update()
            {
                elapsed += Time.deltaTime;
                // Alpha falls linearly from alphaMax to 0: with alphaMax 0.6 and a 0.5 s lifetime,
                // it is 0.3 at 0.25 s and 0 from 0.5 s on.
                float a = alphaMax * Mathf.Clamp01(1f - elapsed / life);
                block ??= new MaterialPropertyBlock();

                var c = new Color(1f, 1f, 1f, a);
                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    r.GetPropertyBlock(block);
                    block.SetColor(BaseColorId, c);
                    // Both colour properties are set, so the fade works whether the shader reads
                    // _BaseColor or _Color.
                    block.SetColor(ColorId, c);
                    // A property block changes each renderer's colour without editing its
                    // material.
                    r.SetPropertyBlock(block);
                }
            }
        }
    }
}
