/*
 * Loads character effect tables from a JSON text resource once, then answers lookups for effect
 * definitions, equipment pieces, effskins, texture-change rules and textures, and builds the unlit
 * materials those effects draw with. Every public lookup on the manifest first calls EnsureLoaded,
 * which parses the main table and merges a second table into the same defs, pieces and textures
 * collections. Pieces and effect definitions are built lazily from the parsed dictionaries and
 * memoized, so repeated calls return the same instances. Textures, masks and the cube map are
 * cached too, and the material class caches one Material per key string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Character material-effect data, loaded once from the exported JSON tables, with caches for effect definitions, pieces and textures.
    /// </summary>
    public static class RanCharEffectManifest
    {
        /// <summary>
        /// One effect definition backed by its parsed JSON record; the accessors read keys from D
        /// through RanJson, passing the given fallback along.
        /// </summary>
        public sealed class Effect
        {
            public int Type;
            public int Version;
            public Dictionary<string, object> D;
            public float F(string k, float fb = 0f) { return RanJson.F(D, k, fb); }
            public int I(string k, int fb = 0) { return RanJson.I(D, k, fb); }
            public uint U(string k, uint fb = 0) { return RanJson.U(D, k, fb); }
            public string S(string k) { return RanJson.S(D, k, ""); }
            public bool Has(string k) { return D != null && D.ContainsKey(k); }
            public Vector2 V2(string k) { float[] a = RanJson.Floats(D, k, 2, 0f); return new Vector2(a[0], a[1]); }
            public Vector3 V3(string k) { float[] a = RanJson.Floats(D, k, 3, 0f); return new Vector3(a[0], a[1], a[2]); }
            /// <summary>
            /// Reads a float color list: fewer than three entries returns fb, and a missing fourth
            /// entry gives alpha 1.
            /// </summary>
            public Color C4(string k, Color fb)
            {
                List<object> l = RanJson.L(D, k); if (l == null || l.Count < 3) return fb;
                return new Color((float)RanJson.Num(l[0], 0), (float)RanJson.Num(l[1], 0), (float)RanJson.Num(l[2], 0), l.Count > 3 ? (float)RanJson.Num(l[3], 0) : 1f);
            }
            // 8-bit RGB/RGBA color list
            public Color C8(string k, Color fb)
            {
                List<object> l = RanJson.L(D, k); if (l == null || l.Count < 3) return fb;
                // Each channel is divided by 255, so [255, 128, 0] becomes (1, 0.502, 0, 1).
                return new Color((float)RanJson.Num(l[0],0)/255f, (float)RanJson.Num(l[1],0)/255f, (float)RanJson.Num(l[2],0)/255f, l.Count>3?(float)RanJson.Num(l[3],0)/255f:1f);
            }
            /// <summary>
            /// Collects only the dictionary entries of the "mats" list, skipping any other element
            /// types; returns an empty list when the key is absent.
            /// </summary>
            public List<Dictionary<string, object>> Mats()
            {
                List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
                List<object> l = RanJson.L(D, "mats"); if (l == null) return r;
                foreach (object o in l) { Dictionary<string, object> m = o as Dictionary<string, object>; if (m != null) r.Add(m); }
                return r;
            }
            public string[] Strings(string k)
            {
                List<object> l = RanJson.L(D, k); if (l == null) return Array.Empty<string>();
                string[] r = new string[l.Count];
                // Non-string entries become "" so the array keeps the list's length and positions.
                for (int i = 0; i < l.Count; i++) r[i] = l[i] as string ?? "";
                return r;
            }
        }

        /// <summary>
        /// Attachment point of a piece, with its position, normal and optional bone weights.
        /// </summary>
        public sealed class Trace
        {
            public string Name;
            public int Index;
            public Vector3 Pos, Nor;
            public bool Static;
            public int[] Bones;
            public float[] Weights;
        }

        /// <summary>One equipment item's effect data, keyed by its file name.</summary>
        public sealed class Piece
        {
            public string Cps; // file name
            public int Version;
            public int Slot;
            public Effect[] Effects;
            public Dictionary<string, Trace> Traces; // case-insensitive by name
            public string[] Masks; // mask stem per entry or ""
            public string[] MaterialTextures; // per material, "" = keep
            public string AddHairCps;
            public int HatHair = -1; // < 0 none
        }

        /// <summary>
        /// Memo of Effect objects by index into defs, filled by Def.
        /// </summary>
        private static Dictionary<int, Effect> effectCache = new Dictionary<int, Effect>();
        /// <summary>
        /// Memo of pieces by normalized file name; lookup misses are stored as null so they are not
        /// searched again.
        /// </summary>
        private static Dictionary<string, Piece> pieceCache = new Dictionary<string, Piece>();
        /// <summary>
        /// Holds effect textures by stem and masks under a "mask/" prefix, so both kinds share one
        /// dictionary without clashing.
        /// </summary>
        private static Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();
        private static Dictionary<string, object> root;
        private static List<object> defs;
        private static Dictionary<string, object> textureIndex;
        /// <summary>
        /// Set when the main table is absent or does not parse to an object, which stops
        /// EnsureLoaded from retrying.
        /// </summary>
        private static bool loadFailed;

        /// <summary>
        /// True only after the main table parsed into an object.
        /// </summary>
        public static bool Loaded { get { return root != null; } }

        public static void Preload() { EnsureLoaded(); }

        /// <summary>
        /// Drops every cached texture and mask, so the next Texture or Mask call loads again from
        /// the bundles.
        /// </summary>
        public static void TrimTextureCache() { textureCache.Clear(); }

        private static void EnsureLoaded()
        {
            // Loading runs at most once: a parsed root or a recorded failure both return here.
            if (root != null || loadFailed) return;
            TextAsset ta = Resources.Load<TextAsset>("CharEffects/char-effects");
            if (ta == null)
            {
                loadFailed = true;
                Debug.LogWarning("[CharFX] Resources/CharEffects/char-effects.json is missing - run Tools/RanAssetPipeline/export_char_effects.py. No character effects.");
                return;
            }
            root = RanJson.Obj(RanJson.Parse(ta.text));
            // The text asset is released right after parsing; only the parsed tree is kept.
            Resources.UnloadAsset(ta);
            if (root == null) { loadFailed = true; return; }
            defs = RanJson.Arr(root["defs"]);
            // The textures table is optional, so textureIndex stays null when the key is absent.
            object txo; textureIndex = RanJson.Obj(root.TryGetValue("textures", out txo) ? txo : null);
            // A second table is merged beside the first: its defs append, only new piece and texture names are added.
            MergeExtra("CharEffects/char-effects-ep9hair");
        }

        private static void MergeExtra(string resource)
        {
            TextAsset ta = Resources.Load<TextAsset>(resource); if (ta == null) return;
            Dictionary<string, object> x = RanJson.Obj(RanJson.Parse(ta.text));
            Resources.UnloadAsset(ta);
            if (x == null || defs == null) return;
            // Captured before the extra defs are appended, this is the offset added to every
            // effect index of the extra pieces.
            int baseIdx = defs.Count;
            List<object> xd = RanJson.Arr(x.TryGetValue("defs", out object d0) ? d0 : null); if (xd != null) defs.AddRange(xd);
            Dictionary<string, object> xp = RanJson.Obj(root["pieces"]), xi = RanJson.Obj(x.TryGetValue("pieces", out object p0) ? p0 : null);
            // Pieces already present in the main table win; only names it lacks are copied in.
            if (xp != null && xi != null) foreach (var kv in xi) if (!xp.ContainsKey(kv.Key)) {
                // extra's effect indices are relative to the extra's defs array — rebase before the two tables merge
                Dictionary<string, object> pc = RanJson.Obj(kv.Value);
                List<object> ixs = pc != null ? RanJson.L(pc, "e") : null;
                // Each index is rewritten in place; with 120 main defs, an extra piece's index 3
                // becomes 123 and so points at the appended copy of that def.
                if (ixs != null) for (int q = 0; q < ixs.Count; q++) ixs[q] = (double)((int)RanJson.Num(ixs[q], 0) + baseIdx);
                xp[kv.Key] = kv.Value;
            }
            Dictionary<string, object> xt = RanJson.Obj(x.TryGetValue("textures", out object tx0) ? tx0 : null);
            // Texture names follow the same rule: existing entries are kept and only new names are
            // added.
            if (textureIndex != null && xt != null) foreach (var kv in xt) if (!textureIndex.ContainsKey(kv.Key)) textureIndex[kv.Key] = kv.Value;
        }

        /// <summary>Effect set of a summon .effskin by name, with its wearing slot.</summary>
        public static bool EffSkin(string name, out int slot, out Effect[] effects)
        {
            slot = -1; effects = null; EnsureLoaded();
            if (root == null || string.IsNullOrEmpty(name)) return false;
            Dictionary<string, object> m = RanJson.Obj(root["effskins"]);
            // The name is lowercased and gets ".effskin" if it lacks that ending, so "Wolf" and
            // "wolf.effskin" find the same entry.
            string k = name.ToLowerInvariant(); if (!k.EndsWith(".effskin")) k += ".effskin";
            if (m == null || !m.TryGetValue(k, out object o)) return false;
            Dictionary<string, object> sk = RanJson.Obj(o);
            // The effect list passes through DefList, so indices outside defs are dropped.
            slot = RanJson.I(sk, "slot", 0); effects = DefList(RanJson.L(sk, "e"));
            return true;
        }

        /// <summary>Effect chains of an .effskin_a by name. Returns slot -> effect chain.</summary>
        public static Dictionary<int, Effect[]> EffSkinArray(string name)
        {
            EnsureLoaded();
            if (root == null || string.IsNullOrEmpty(name)) return null;
            Dictionary<string, object> m = RanJson.Obj(root["effskinsA"]);
            string k = name.ToLowerInvariant(); if (!k.EndsWith(".effskin_a")) k += ".effskin_a";
            if (m == null || !m.TryGetValue(k, out object o)) return null;
            Dictionary<string, object> a = RanJson.Obj(o); if (a == null) return null;
            Dictionary<int, Effect[]> r = new Dictionary<int, Effect[]>();
            // Keys that do not parse as integers are skipped; each remaining slot gets its own
            // chain of effects.
            foreach (var kv in a) if (int.TryParse(kv.Key, out int sl)) r[sl] = DefList(RanJson.Arr(kv.Value));
            return r;
        }

        /// <summary>
        /// Resolves a list of def indices to Effect objects in order, leaving out any index Def
        /// rejects, so the result can be shorter than the list.
        /// </summary>
        private static Effect[] DefList(List<object> ids)
        {
            if (ids == null) return Array.Empty<Effect>();
            List<Effect> list = new List<Effect>(ids.Count);
            foreach (object o in ids) { Effect e = Def((int)RanJson.Num(o, 0)); if (e != null) list.Add(e); }
            return list.ToArray();
        }

        public static Piece PieceOf(string cpsFile)
        {
            if (string.IsNullOrEmpty(cpsFile)) return null;
            EnsureLoaded();
            if (root == null) return null;
            // Normalizes to a lowercase file name: "Data\\Hair\\H01.CPS" becomes "h01.cps", and a
            // name with none of the five known endings gets ".cps" added.
            string key = Path.GetFileName(cpsFile.Replace('\\', '/')).ToLowerInvariant();
            if (!key.EndsWith(".cps") && !key.EndsWith(".abl") && !key.EndsWith(".aps") && !key.EndsWith(".vps") && !key.EndsWith(".vcf")) key += ".cps";
            // A cached null is also returned here, so a name that was not found earlier stays not
            // found without another search.
            if (pieceCache.TryGetValue(key, out Piece cached)) return cached;
            Dictionary<string, object> pieces = RanJson.Obj(root["pieces"]);
            if (pieces == null) { pieceCache[key] = null; return null; }
            if (!pieces.TryGetValue(key, out object o))
            {
                // .cps -> .abl / .aps fallback with the same basename
                string alt = key.EndsWith(".cps") ? key.Substring(0, key.Length - 4) : key;
                if (!pieces.TryGetValue(alt + ".abl", out o) && !pieces.TryGetValue(alt + ".aps", out o)) { pieceCache[key] = null; return null; }
            }
            Dictionary<string, object> p = RanJson.Obj(o);
            Piece r = new Piece { Cps = key, Version = RanJson.I(p, "v", 0), Slot = RanJson.I(p, "slot", 0),
                Effects = DefList(RanJson.L(p, "e")), Traces = new Dictionary<string, Trace>(StringComparer.OrdinalIgnoreCase),
                HatHair = RanJson.I(p, "hatHair", -1), AddHairCps = RanJson.S(p, "addHair", null) };
            Dictionary<string, object> tr = RanJson.Obj(p.TryGetValue("tr", out object trs) ? trs : null);
            if (tr != null) foreach (var kv in tr)
            {
                Dictionary<string, object> t = RanJson.Obj(kv.Value); if (t == null) continue;
                // Static is true only when the record holds a boolean true; other value types
                // count as false.
                Trace x = new Trace { Name = kv.Key, Index = RanJson.I(t, "index", -1), Static = t.TryGetValue("static", out object s) && s is bool && (bool)s };
                float[] pos = RanJson.Floats(t, "pos", 3, 0), nor = RanJson.Floats(t, "nor", 3, 0);
                x.Pos = new Vector3(pos[0], pos[1], pos[2]); x.Nor = new Vector3(nor[0], nor[1], nor[2]);
                List<object> bl = RanJson.L(t, "bones"), wl = RanJson.L(t, "weights");
                // Bones and Weights are filled only when both lists exist, and both stay null
                // otherwise.
                if (bl != null && wl != null)
                {
                    x.Bones = new int[bl.Count]; x.Weights = new float[bl.Count];
                    // The bone count sets the array length; with three bones and two weights the
                    // third weight is 0.
                    for (int i = 0; i < bl.Count; i++) { x.Bones[i] = (int)RanJson.Num(bl[i], 0); x.Weights[i] = i < wl.Count ? (float)RanJson.Num(wl[i], 0) : 0f; }
                }
                r.Traces[kv.Key] = x;
            }
            // Masks and material textures keep their list positions, with "" in place of
            // non-string entries.
            r.Masks = ToStrings(RanJson.L(p, "mask"));
            r.MaterialTextures = ToStrings(RanJson.L(p, "mat"));
            pieceCache[key] = r;
            return r;
        }

        private static string[] ToStrings(List<object> l)
        {
            if (l == null) return Array.Empty<string>();
            string[] a = new string[l.Count]; for (int i = 0; i < l.Count; i++) a[i] = l[i] as string ?? "";
            return a;
        }

        /// <summary>
        /// Builds the Effect for an index on first request and returns that same instance
        /// afterwards; indices outside defs, or a call before defs is loaded, give null.
        /// </summary>
        public static Effect Def(int index)
        {
            EnsureLoaded();
            if (defs == null || index < 0 || index >= defs.Count) return null;
            if (effectCache.TryGetValue(index, out Effect e)) return e;
            Dictionary<string, object> d = RanJson.Obj(defs[index]);
            e = new Effect { Type = RanJson.I(d, "t", 0), Version = RanJson.I(d, "v", 0), D = d };
            effectCache[index] = e;
            return e;
        }

        /// <summary>
        /// Reduces a path to its lowercase name without extension, so "Fx\\Glow.DDS" gives "glow";
        /// this stem is the texture cache key.
        /// </summary>
        public static string StemOf(string textureName)
        {
            if (string.IsNullOrEmpty(textureName)) return null;
            return Path.GetFileNameWithoutExtension(textureName.Replace('\\', '/')).ToLowerInvariant();
        }

        /// <summary>Texture-change rule by fx name. Returns the record, or null when absent or marked missing.</summary>
        public static Dictionary<string, object> Vm(string fxName)
        {
            if (string.IsNullOrEmpty(fxName)) return null;
            EnsureLoaded();
            if (root == null || !root.TryGetValue("vms", out object o)) return null;
            Dictionary<string, object> vms = RanJson.Obj(o);
            if (vms == null) return null;
            string k = fxName.ToLowerInvariant();
            if (!vms.TryGetValue(k, out object d)) return null;
            Dictionary<string, object> r = RanJson.Obj(d);
            // An entry with a nonzero "missing" value is treated like an absent one.
            if (r == null || (r.ContainsKey("missing") && RanJson.I(r, "missing", 0) != 0)) return null;
            return r;
        }

        /// <summary>Effect texture by file name stem, cached.</summary>
        public static Texture2D Texture(string textureName)
        {
            string stem = StemOf(textureName); if (stem == null) return null;
            if (textureCache.TryGetValue(stem, out Texture2D cached)) return cached;
            Texture2D t = RanMapBundles.Load<Texture2D>("CharEffects/tex/" + stem); // null and uncached while content is still downloading, so startup cannot insert permanent texture gaps
            // A null result is cached only once content is ready; while bundles are still
            // downloading, the next call tries the load again.
            if (t != null || RanMapBundles.ContentReady) textureCache[stem] = t;
            return t;
        }

        /// <summary>Alpha/specular mask texture by stem, cached like Texture.</summary>
        public static Texture2D Mask(string stem)
        {
            if (string.IsNullOrEmpty(stem)) return null;
            string key = "mask/" + stem;
            if (textureCache.TryGetValue(key, out Texture2D cached)) return cached;
            Texture2D t = RanMapBundles.Load<Texture2D>("CharEffects/mask/" + stem); // same rule
            // Masks follow the same caching rule, under their "mask/" key.
            if (t != null || RanMapBundles.ContentReady) textureCache[key] = t;
            return t;
        }

        /// <summary>Specular map for an effect texture file name, or null when none is listed.</summary>
        public static Texture2D SpecMap(string effTextureName)
        {
            EnsureLoaded();
            if (root == null || string.IsNullOrEmpty(effTextureName)) return null;
            Dictionary<string, object> m = RanJson.Obj(root.TryGetValue("specmaps", out object o) ? o : null);
            if (m == null) return null;
            // The lookup key keeps the extension, unlike texture stems, and the listed value is
            // passed to Mask as its stem.
            string k = Path.GetFileName(effTextureName.Replace('\\', '/')).ToLowerInvariant();
            if (!m.TryGetValue(k, out object v) || !(v is string mapFile)) return null;
            return Mask(mapFile);
        }

        private static Cubemap cube;
        private static bool cubeTried;

        /// <summary>Shared effect cube map, loaded once.</summary>
        public static Cubemap CubeMap()
        {
            // cubeTried limits loading to one attempt, so a missing cube map is warned about once
            // and null is returned after that.
            if (cube != null || cubeTried) return cube;
            cubeTried = true;
            cube = Resources.Load<Cubemap>("CharEffects/lobbycube"); // one-time disk read, then cached
            if (cube == null) Debug.LogWarning("[CharFX] Resources/CharEffects/lobbycube is missing - run RAN Mobile > Build Character Effect Cubemap.");
            return cube;
        }
    }

    /// <summary>
    /// Unlit effect materials on the RAN/Effect shader, two-sided with no depth bias, cached by key.
    /// </summary>
    public static class RanCharEffectMaterials
    {
        private static Dictionary<string, Material> cache = new Dictionary<string, Material>();
        private static Shader effectShader;

        private static Shader EffectShader()
        {
            // The shader search repeats on each call while it is still unfound, and Make returns
            // null in that case.
            if (effectShader == null) effectShader = Shader.Find("RAN/Effect");
            return effectShader;
        }

        private static Material Make(string key, Texture tex, BlendMode src, BlendMode dst, float zwrite, float colorScale, float alphaRef, bool ztestAlways)
        {
            // A cached material that Unity has destroyed compares equal to null, so it is rebuilt
            // and replaces the entry.
            if (cache.TryGetValue(key, out Material m) && m != null) return m;
            Shader sh = EffectShader(); if (sh == null) return null;
            m = new Material(sh) { name = key };
            m.SetTexture("_BaseMap", tex); m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_SrcBlend", (float)src); m.SetFloat("_DstBlend", (float)dst); m.SetFloat("_ZWrite", zwrite);
            m.SetFloat("_ColorScale", colorScale); m.SetFloat("_AlphaRef", alphaRef);
            // Culling is off so both faces draw, and the depth bias values are zeroed.
            m.SetFloat("_Cull", (float)CullMode.Off);
            m.SetFloat("_DepthBias", 0f); m.SetFloat("_DepthBiasSlope", 0f);
            // 8 and 4 are Unity's CompareFunction values Always and LessEqual.
            m.SetFloat("_ZTest", ztestAlways ? 8f : 4f);
            cache[key] = m; return m;
        }

        /// <summary>Particle material: SrcAlpha/One, no depth write, depth test optionally off.</summary>
        public static Material Particle(Texture tex, bool noDepthTest)
        {
            // The key includes texture name and the depth-test flag, so each pairing gets its own
            // material.
            return Make("charparticle:" + (tex != null ? tex.name : "none") + (noDepthTest ? ":nz" : ""), tex, BlendMode.SrcAlpha, BlendMode.One, 0f, 1f, -1f, noDepthTest);
        }

        /// <summary>Trail material by blend kind: additive at 1x/2x/4x, alpha blend, or alpha-tested opaque.</summary>
        public static Material Trail(Texture tex, int blend)
        {
            string key = "chartrail:" + (tex != null ? tex.name : "none") + ":" + blend;
            // Kind 2 and 3 raise the color scale to 2 and 4, kind 4 is alpha blending, kind 5
            // writes depth with an alpha reference of 128/255, and any other value is plain
            // additive at scale 1.
            switch (blend) {
                case 2: return Make(key, tex, BlendMode.SrcAlpha, BlendMode.One, 0f, 2f, -1f, false);
                case 3: return Make(key, tex, BlendMode.SrcAlpha, BlendMode.One, 0f, 4f, -1f, false);
                case 4: return Make(key, tex, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, 0f, 1f, -1f, false);
                case 5: return Make(key, tex, BlendMode.One, BlendMode.Zero, 1f, 1f, 128f/255f, false);
                default: return Make(key, tex, BlendMode.SrcAlpha, BlendMode.One, 0f, 1f, -1f, false);
            }
        }
    }
}
