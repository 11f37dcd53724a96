/*
 * Swaps URP Lit, URP Simple Lit and Standard materials on a character's renderers for copies that
 * use the RAN/CharacterPiece shader. Apply walks the renderers and converts each matching shared
 * material through Convert once, keeping the copy in the static converted map so later models
 * reuse it. Prune runs at the start of each Apply to drop and destroy copies whose source material
 * no longer exists.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RanUnityClient.World
{
    /// <summary>
    /// เปลี่ยน material ของตัวละครที่ใช้ URP Lit / Simple Lit / Standard ให้ใช้ shader
    /// <c>RAN/CharacterPiece</c> แทน โดยเก็บ material ที่แปลงแล้วไว้ใช้ซ้ำตาม material ต้นทาง.</summary>
    public static class RanCharLight
    {
        static Shader charShader;

        /// <summary>
        /// The shader is looked up lazily and cached; while Shader.Find returns null it is retried
        /// on each access, and Apply does nothing.
        /// </summary>
        static Shader CharShader
        {
            get
            {
                if (charShader == null) charShader = Shader.Find("RAN/CharacterPiece");
                return charShader;
            }
        }

        /// <summary>แปลง material ของ renderer ทุกตัวใน model (ยกเว้น particle/trail/line)
        /// คืนจำนวน renderer ที่ถูกเปลี่ยน.</summary>
        public static int Apply(GameObject model)
        {
            if (model == null || CharShader == null) return 0;
            // Pruning before the loop stops the cache from holding copies of destroyed materials
            // from one model load to the next.
            Prune();
            int done = 0;
            // The true argument includes inactive children, so hidden parts are converted too.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                // The array is edited locally and assigned back only when a slot changed, so
                // untouched renderers keep their materials as they were.
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null || m.shader == null) continue;
                    string shaderName = m.shader.name;
                    if (shaderName != "Universal Render Pipeline/Lit"
                        && shaderName != "Universal Render Pipeline/Simple Lit"
                        && shaderName != "Standard") continue;
                    // A cached copy that was destroyed compares equal to null, so it is rebuilt
                    // instead of reused.
                    if (!converted.TryGetValue(m, out var cm) || cm == null)
                        converted[m] = cm = Convert(m);
                    mats[i] = cm;
                    changed = true;
                }
                // done counts renderers, not materials: a renderer with three converted slots adds
                // one.
                if (changed) { r.sharedMaterials = mats; done++; }
            }
            return done;
        }

        static Material Convert(Material src)
        {
            var dst = new Material(CharShader) { name = src.name + " (RAN/CharacterPiece)" };
            // URP materials keep their texture in _BaseMap and Standard in _MainTex; with neither,
            // the copy gets no texture.
            Texture tex = src.HasProperty("_BaseMap") ? src.GetTexture("_BaseMap")
                        : src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            dst.SetTexture("_BaseMap", tex);
            // Tiling / offset
            if (src.HasProperty("_BaseMap"))
            {
                dst.SetTextureScale("_BaseMap", src.GetTextureScale("_BaseMap"));
                dst.SetTextureOffset("_BaseMap", src.GetTextureOffset("_BaseMap"));
            }
            if (src.HasProperty("_BaseColor"))
                dst.SetColor("_BaseColor", src.GetColor("_BaseColor"));

            // _AlphaClip is a float used as a flag, so anything above 0.5 counts as on.
            // Standard has no _AlphaClip/_Surface; its _Mode is 0 opaque, 1 cutout, 2 fade, 3 transparent.
            bool standardSrc = src.shader.name == "Standard" && src.HasProperty("_Mode");
            // Cutout comes from URP's _AlphaClip or from Standard mode 1; a Standard material with
            // _Mode 3 is not cutout but counts as transparent below.
            bool cutout = (src.HasProperty("_AlphaClip") && src.GetFloat("_AlphaClip") > 0.5f)
                          || (standardSrc && Mathf.Approximately(src.GetFloat("_Mode"), 1f));
            dst.SetFloat("_AlphaClip", cutout ? 1f : 0f);
            if (src.HasProperty("_Cutoff")) dst.SetFloat("_Cutoff", src.GetFloat("_Cutoff"));
            // Carry over the source render states
            bool transparent = (src.HasProperty("_Surface") && src.GetFloat("_Surface") > 0.5f)
                               || (standardSrc && src.GetFloat("_Mode") > 1.5f);
            // Only transparent sources keep their blend factors; opaque ones get 1 and 0
            // (One/Zero, colour written unblended), and depth writing is turned off only for
            // transparent ones.
            dst.SetFloat("_SrcBlend", transparent && src.HasProperty("_SrcBlend") ? src.GetFloat("_SrcBlend") : 1f);
            dst.SetFloat("_DstBlend", transparent && src.HasProperty("_DstBlend") ? src.GetFloat("_DstBlend") : 0f);
            dst.SetFloat("_ZWrite", transparent ? 0f : 1f);
            // 2 is the back-face cull value used when the source has no _Cull.
            dst.SetFloat("_Cull", src.HasProperty("_Cull") ? src.GetFloat("_Cull") : 2f);
            // Copying the render queue keeps the copy sorted as its source was.
            dst.renderQueue = src.renderQueue;

            return dst;
        }

        /// <summary>Drops entries of <see cref="converted"/> whose source material has been destroyed,
        /// destroying the converted copy as well.</summary>
        static void Prune()
        {
            // Dead keys are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            List<Material> dead = null;
            foreach (var kv in converted)
                if (kv.Key == null) (dead ??= new List<Material>()).Add(kv.Key);
            if (dead == null) return;
            foreach (var d in dead)
            {
                if (converted.TryGetValue(d, out var cm) && cm != null) Object.Destroy(cm);
                converted.Remove(d);
            }
        }

        static readonly Dictionary<Material, Material> converted = new Dictionary<Material, Material>();
    }
}
