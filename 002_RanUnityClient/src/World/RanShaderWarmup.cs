using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    /// <summary>
    /// Warms up the GPU state object cache off the first casts.
    ///
    /// Binds every pass of every material on the scene's enabled renderers once, so
    /// their shader programs are compiled here rather than on the first cast. SetPass is
    /// what actually binds a program variant. Materials already warmed are skipped, so
    /// running it again compiles only what is new.
    /// </summary>
    public static class RanShaderWarmup
    {
        /// <summary>
        /// Yields after every 48 materials, so 200 new materials spread over five frames.
        /// </summary>
        const int MaterialsPerFrame = 48;
        // The editor recompiles first.
        const float MaxEditorWaitSeconds = 45f;
        /// <summary>
        /// Static, so it lasts across runs and scenes and keeps every warmed material referenced.
        /// </summary>
        static readonly HashSet<Material> Warmed = new HashSet<Material>();

        public static IEnumerator Run(System.Action<float> progress)
        {
            float watch = Time.realtimeSinceStartup;
            var materials = new List<Material>();
            var errors = new List<string>();
            var seen = new HashSet<Material>();
            // Past the cap, the set is emptied and the next run binds everything again.
            if (Warmed.Count > 20000) Warmed.Clear();
            // Inactive objects and disabled renderers are skipped, so their materials compile on
            // first use instead.
            foreach (var renderer in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (renderer == null || !renderer.enabled) continue;
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || !seen.Add(material)) continue;
                    var shader = material.shader;
                    // A missing, error or unsupported shader cannot be built; it is only
                    // reported.
                    if (shader == null || shader.name == "Hidden/InternalErrorShader" || !shader.isSupported)
                    {
                        // At most 40 are named in the log, though every such material is skipped.
                        if (errors.Count < 40)
                            errors.Add($"{renderer.name}:{material.name} ({(shader == null ? "no shader" : shader.name)})");
                        continue;
                    }
                    if (!Warmed.Contains(material)) materials.Add(material);
                }
            }
            int passes = 0;
            for (int i = 0; i < materials.Count; i++)
            {
                var material = materials[i];
                if (material == null) continue;
                for (int pass = 0, n = material.passCount; pass < n; pass++)
                    if (material.SetPass(pass)) passes++;
                // Recorded even if no pass bound, so it is never tried again.
                Warmed.Add(material);
                if ((i + 1) % MaterialsPerFrame == 0)
                {
                    progress?.Invoke((i + 1) / (float)Mathf.Max(1, materials.Count));
                    yield return null;
                }
            }
            progress?.Invoke(1f);
            // Two more frames before the report.
            yield return null;
            yield return null;
            Debug.Log($"[warmup] {materials.Count} new material(s), {passes} pass(es) bound in " +
                $"{Time.realtimeSinceStartup - watch:F2}s" +
                (errors.Count > 0 ? $"; {errors.Count} with an error shader (pink): " + string.Join(", ", errors) : "."));
        }
    }

    /// <summary>
    /// Three-way shadow toggle: no shadows, normal shadows, or characters only (ground
    /// surfaces neither cast nor receive). Sets every directional light's shadows and
    /// the ground layer's casting / receiving flags.
    /// </summary>
    public static class RanShadowToggle
    {
        const int GroundLayer = 8;
        static int mode = 1;   // 0 = off, 1 = normal, 2 = characters only

        public static string Apply(string arg)
        {
            // Anything that is not a number steps the mode 1, 2, 0, 1. Numbers are clamped, so 5
            // becomes 2 and -1 becomes 0.
            if (!int.TryParse(arg, out int value)) value = (mode + 1) % 3;
            mode = Mathf.Clamp(value, 0, 2);
            int lightCount = 0, surfaceCount = 0;
            // Only active objects are found, so a light or ground renderer activated later keeps
            // its own settings until the command runs again.
            foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light.type != LightType.Directional) continue;
                // Modes 1 and 2 both give the sun the same shadow setting. Only the ground
                // differs.
                light.shadows = mode == 0 ? LightShadows.None : RanSoftLook.SunShadows;
                lightCount++;
            }
            // Ground surfaces stop casting and receiving in characters-only mode.
            foreach (var renderer in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (renderer.gameObject.layer != GroundLayer) continue;
                renderer.shadowCastingMode = mode == 2
                    ? ShadowCastingMode.Off : ShadowCastingMode.On;
                renderer.receiveShadows = (mode != 2);
                surfaceCount++;
            }
            string behaviour = mode == 0 ? Tr.T("ปิดเงาทั้งหมด")
                : mode == 1 ? Tr.T("เงาปกติ (แมพทอดและรับเงา)")
                : Tr.T("เงาเฉพาะตัวละคร (แมพไม่ทอด/ไม่รับเงา)");
            return Tr.F("/shadow {0}: {1} - ไฟ {2} ดวง, พื้นผิว {3} ชิ้น", mode, behaviour, lightCount, surfaceCount);
        }
    }
}
