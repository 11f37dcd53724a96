/*
 * Converts authored-space vectors into Unity space, and hosts a temporary diagnostic for attached
 * effect pieces. The conversion negates x and z and keeps y. That is a half-turn about the
 * vertical axis rather than a mirror, so handedness and triangle winding are preserved.
 * RanBeltProbe counts its own LateUpdate calls and the time that has passed. It writes one log
 * snapshot on its second call and another once more than a second has passed, then removes only
 * itself from the GameObject.
 */
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// One shared authored-space conversion for the whole character-effect bridge. Keep every
    /// authored-space boundary on these exact operations.
    /// </summary>
    public static class RanAuthoredSpace
    {
        /// <summary>
        /// Points and directions use the same formula because the conversion has no translation
        /// part; for example (-1, 2, 3) becomes (1, 2, -3).
        /// </summary>
        public static Vector3 Point(Vector3 authored) => new Vector3(-authored.x, authored.y, -authored.z);
        public static Vector3 Direction(Vector3 authored) => new Vector3(-authored.x, authored.y, -authored.z);
    }

    /// <summary>
    /// Attach-path diagnostic: logs a catalog piece's renderer/animation state at two
    /// fixed ages (frame 2 and ~1 second after spawn), then removes itself.
    /// </summary>
    public sealed class RanBeltProbe : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate call counter; it is incremented before the check, so the first dump happens
        /// on the second call.
        /// </summary>
        private int frames;
        private float clock;
        private bool secondDone;

        private void LateUpdate()
        {
            frames++;
            clock += Time.deltaTime;
            if (frames == 2) Dump("frame2");
            // secondDone keeps the late dump to a single run; Destroy(this) removes this
            // component, not the piece it sits on.
            if (!secondDone && clock > 1f) { secondDone = true; Dump("t+1s"); Destroy(this); }
        }

        private void Dump(string when)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"[beltprobe {when}] belt='{name}' activeInHierarchy={gameObject.activeInHierarchy} " +
                      $"worldPos={transform.position} lossyScale={transform.lossyScale}\n");
            // Passing true includes inactive children, so hidden renderers still appear in the
            // report.
            var renderers = GetComponentsInChildren<Renderer>(true);
            sb.Append($"  renderers={renderers.Length}\n");
            foreach (var r in renderers)
            {
                var sr = r as SkinnedMeshRenderer;
                sb.Append($"  R '{r.name}' enabled={r.enabled} activeGO={r.gameObject.activeInHierarchy} " +
                          $"isVisible={r.isVisible} bounds={r.bounds.center}/{r.bounds.size} " +
                          $"shader=" + (r.sharedMaterial != null ? r.sharedMaterial.shader.name : "NULL-MAT") +
                          $" color=" + (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_BaseColor")
                              ? r.sharedMaterial.GetColor("_BaseColor").ToString() : "-") +
                          $" queue={(r.sharedMaterial != null ? r.sharedMaterial.renderQueue : -1)}" +
                          $" tex=" + (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_BaseMap") &&
                              (r.sharedMaterial.GetTexture("_BaseMap") != null)
                              ? r.sharedMaterial.GetTexture("_BaseMap").name : "NO-TEX"));
                if (sr != null)
                {
                    sb.Append($" rootBone={(sr.rootBone != null ? sr.rootBone.name : "null")}");
                    // An empty bone array adds nothing; a null first slot prints NULL and "-"
                    // instead of a name and position.
                    if (sr.bones != null && sr.bones.Length > 0)
                        sb.Append($" bone0='{(sr.bones[0] != null ? sr.bones[0].name : "NULL")}'" +
                                  $"@{(sr.bones[0] != null ? sr.bones[0].position.ToString() : "-")}");
                }
                sb.Append("\n");
            }
            var comps = GetComponentsInChildren<RanPieceEffect>(true);
            sb.Append($"  RanPieceEffect components on this piece: {comps.Length}\n");
            var anim = GetComponentInChildren<Animation>(true);
            sb.Append($"  animation=" + (anim != null
                ? $"'{anim.clip?.name}' playing={anim.isPlaying} culling={anim.cullingType}"
                : "none") + "\n");
            // Everything goes out as one Debug.Log, so each snapshot is a single console entry.
            Debug.Log(sb.ToString());
        }
    }
}
