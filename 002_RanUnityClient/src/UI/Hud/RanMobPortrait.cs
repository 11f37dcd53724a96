/*
 * Builds sprite portraits of monster models and caches them. A model instance is rendered with a
 * temporary orthographic camera into a RenderTexture, and its pixels are copied into a Texture2D.
 * ForCrow maps a crow id to a model id, then either returns the cached sprite or asks WorldNet to
 * load a model that is not ready and returns null. Waiting ids go into pending, and the first wait
 * subscribes to RanMapBundles.BundleOpened. Each opened bundle drops the ids that are now ready
 * and raises PortraitsChanged, so callers can ask again. Snapshot creates and destroys Unity
 * objects, which Unity only allows on the main thread.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// ภาพหน้ามอนสเตอร์ — เรนเดอร์เพรฟับโมเดลด้วยกล้องชั่วคราวลง RenderTexture
    /// แล้วอ่านออกมาเป็น Sprite เก็บใน cache ใช้ได้ทุกที่ที่ต้องการไอคอนมอน
    /// ถ้าโมเดลยังไม่พร้อม จะขอโหลด แล้วแจ้ง PortraitsChanged เมื่อโหลดเสร็จ
    /// </summary>
    public static class RanMobPortrait
    {
        // เลเยอร์สำหรับถ่ายภาพ แยกจากฉากจริง
        private const int PortraitLayer = 28;

        /// <summary>
        /// Pixel width and height of the render target, the texture and the sprite.
        /// </summary>
        private const int Size = 384;
        /// <summary>
        /// Keyed by model id, so crows that share a model share one sprite.
        /// </summary>
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        // modelId ที่รอโหลดอยู่
        private static readonly HashSet<string> pending = new HashSet<string>();

        /// <summary>
        /// Guards against subscribing to BundleOpened more than once.
        /// </summary>
        private static bool hooked;

        /// <summary>
        /// Carries no arguments. Listeners call ForCrow again to pick up the new sprites.
        /// </summary>
        public static event System.Action PortraitsChanged;

        public static Sprite ForCrow(int crowId)
        {
            string modelId = MobModelTable.Resolve(crowId);
            if (string.IsNullOrEmpty(modelId)) return null;
            // A cached null also returns here, so a model whose snapshot failed is never rendered
            // again.
            if (cache.TryGetValue(modelId, out Sprite sprite)) return sprite;
            if (!WorldNet.IsMobModelReady(modelId))
            {
                WorldNet.RequestMobModel(modelId);
                WatchPending(modelId);
                return null;
            }
            Sprite fresh = Snapshot(modelId);
            cache[modelId] = fresh; // null ก็เก็บ — ไม่ถ่ายซ้ำ
            return fresh;
        }

        /// <summary>
        /// Lets a caller tell a null from ForCrow that means "still loading" apart from one that
        /// means the model is unknown or failed.
        /// </summary>
        public static bool IsLoading(int crowId)
        {
            string modelId = MobModelTable.Resolve(crowId);
            return !string.IsNullOrEmpty(modelId)
                && !cache.ContainsKey(modelId) && !WorldNet.IsMobModelReady(modelId);
        }

        // ---------- รีเฟรช ----------

        private static void WatchPending(string modelId)
        {
            // A HashSet ignores repeated requests for the same id.
            pending.Add(modelId);
            if (hooked) return;
            hooked = true;
            RanMapBundles.BundleOpened += OnBundleOpened;
        }

        private static void OnBundleOpened(string bundle)
        {
            if (pending.Count == 0) return;
            int before = pending.Count;
            // The event fires only if at least one waiting model became ready.
            pending.RemoveWhere(id => WorldNet.IsMobModelReady(id));
            // มีโมเดลพร้อมเพิ่ม — ให้ผู้ใช้ขอภาพใหม่
            if (pending.Count != before) PortraitsChanged?.Invoke();
        }

        // ---------- ถ่าย ----------
        private static Sprite Snapshot(string modelId)
        {
            GameObject prefab = RanMapBundles.Load<GameObject>(
                "CharacterModels/Mobs/" + modelId);
            // Returns null before any object is created, so there is nothing to clean up.
            if (prefab == null) return null;

            GameObject go = null, camGo = null, lightGo = null;
            RenderTexture rt = null;
            // Restored in finally so the caller's render target is unchanged.
            RenderTexture previous = RenderTexture.active;
            try
            {
                go = Object.Instantiate(prefab);
                // Placed far away and moved to PortraitLayer, so only the portrait camera and
                // light see it.
                go.transform.position = new Vector3(0f, -4000f, 0f); // ห่างจากฉากจริง
                SetLayerRecursively(go, PortraitLayer);

                // ให้ท่าทางเริ่มต้นถูกใช้ก่อนวัดขนาด
                foreach (var anim in go.GetComponentsInChildren<Animator>(true))
                {
                    if (anim.runtimeAnimatorController == null) continue;
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    // Applies the first pose now, so the measured bounds match what gets rendered.
                    anim.Update(0f);
                }

                foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    smr.updateWhenOffscreen = true;

                // bounds จาก mesh จริง (skinned ใช้ BakeMesh) รวมทุกมุมใน world space
                bool haveBounds = false;
                Bounds b = default;
                Mesh bakeMesh = new Mesh();
                foreach (var r in go.GetComponentsInChildren<Renderer>())
                {
                    // Effect renderers are skipped so particles and trails do not widen the
                    // framing.
                    if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                    Bounds mb;
                    Transform rt2 = r.transform;
                    if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                    {
                        smr.BakeMesh(bakeMesh); // baked อยู่ใน space ของ renderer
                        bakeMesh.RecalculateBounds();
                        mb = bakeMesh.bounds;
                        rt2 = smr.transform;
                    }
                    else if (r is MeshRenderer && r.GetComponent<MeshFilter>() is MeshFilter mf && mf.sharedMesh != null)
                    {
                        mb = mf.sharedMesh.bounds;
                    }
                    else continue;
                    // Meshes with near-zero size would only add stray points.
                    if (mb.size.sqrMagnitude < 1e-6f) continue;
                    Vector3 center = mb.center, e = mb.extents;
                    // The three low bits of o pick the sign on each axis. For example, o = 5 (101)
                    // gives +x, -y, +z.
                    for (int o = 0; o < 8; o++) // ทุกมุมของ bounds
                    {
                        Vector3 local = new Vector3(
                            center.x + ((o & 1) != 0 ? e.x : -e.x),
                            center.y + ((o & 2) != 0 ? e.y : -e.y),
                            center.z + ((o & 4) != 0 ? e.z : -e.z));
                        // Corners of the baked skinned mesh get only position and rotation. Other
                        // meshes use TransformPoint, which also applies scale.
                        Vector3 p = r is SkinnedMeshRenderer
                            ? rt2.position + rt2.rotation * local
                            : rt2.TransformPoint(local);
                        if (!haveBounds) { b = new Bounds(p, Vector3.zero); haveBounds = true; }
                        else b.Encapsulate(p);
                    }
                }
                Object.DestroyImmediate(bakeMesh);
                // Returning from inside try still runs finally, which destroys the instance.
                if (!haveBounds || b.size.sqrMagnitude < 1e-6f) return null; // เปล่า — มองข้าม

                // กล้อง orthographic มองเฉียงจากด้านหน้า
                camGo = new GameObject("MobPortraitCam");
                Camera cam = camGo.AddComponent<Camera>();
                // Disabled so it draws only through the explicit Render call below.
                cam.enabled = false;
                cam.orthographic = true;
                cam.cullingMask = 1 << PortraitLayer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f); // พื้นหลังโปร่งใส

                float radius = b.extents.magnitude;
                Vector3 viewDir = Quaternion.Euler(12f, 205f, 0f) * Vector3.forward;
                // Backing off 2.5 times the bounds radius plus 1 keeps the camera outside the
                // model.
                camGo.transform.position = b.center - viewDir * (radius * 2.5f + 1f);
                camGo.transform.rotation = Quaternion.LookRotation(viewDir);
                // Half the horizontal width of the box seen from yaw 205°. For example, x and z
                // extents of 1 and 2 give about 0.906 + 0.845 = 1.75.
                float halfDepth = Mathf.Abs(b.extents.x * Mathf.Cos(205f * Mathf.Deg2Rad))
                                + Mathf.Abs(b.extents.z * Mathf.Sin(205f * Mathf.Deg2Rad));
                // Orthographic size is the half-height of the view. The target is square, so the
                // larger of the height and the projected width, plus 8%, fits both directions.
                cam.orthographicSize = Mathf.Max(b.extents.y, halfDepth) * 1.08f;
                cam.nearClipPlane = 0.05f;
                // Far enough to pass beyond the whole model from the camera's distance.
                cam.farClipPlane = radius * 6f + 10f;

                // แสงเฉพาะเลเยอร์ภาพ
                lightGo = new GameObject("MobPortraitLight");
                Light lit = lightGo.AddComponent<Light>();
                lit.type = LightType.Directional;
                lit.intensity = 1.1f;
                lit.cullingMask = 1 << PortraitLayer;
                // Tilted downward from the view direction so the top of the model is lit.
                lightGo.transform.rotation = Quaternion.LookRotation(viewDir + Vector3.down * 0.6f);

                // Taken from Unity's temporary pool with a 16-bit depth buffer, and released in
                // finally.
                rt = RenderTexture.GetTemporary(Size, Size, 16, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = null;

                // ReadPixels copies from whichever RenderTexture is active.
                RenderTexture.active = rt;
                var tex = new Texture2D(Size, Size, TextureFormat.ARGB32, false);
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.Apply(false, true); // makeNoLongerReadable — ปล่อยสำเนาฝั่ง CPU
                return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect); // FullRect = ใช้ทั้ง rect
            }
            finally
            {
                // Runs on every return and on exceptions. The loaded prefab itself is left alone;
                // only the copies made here are destroyed.
                RenderTexture.active = previous;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (go != null) Object.DestroyImmediate(go);
                if (camGo != null) Object.DestroyImmediate(camGo);
                if (lightGo != null) Object.DestroyImmediate(lightGo);
            }
        }

        /// <summary>
        /// Every descendant needs the layer, because culling masks test each object's own layer.
        /// </summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform c in go.transform) SetLayerRecursively(c.gameObject, layer);
        }
    }
}
