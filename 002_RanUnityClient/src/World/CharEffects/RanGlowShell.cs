/*
 * Wraps weapon meshes in additive glow shells and keeps each shell in step with its source, and
 * also holds the small JSON reader used for the manifest. Refresh first removes the shells of the
 * given piece. For weapons with a type-11 general effect, it derives a normalized glow colour and
 * a tint and picks an axis from the two farthest trace points. It then builds one shell per Layers
 * entry on every renderer of that piece. Each shell reuses its source's mesh and bones with cached
 * materials, and syncs in LateUpdate. RanJson turns text into dictionaries, lists, strings,
 * doubles, bools and nulls, and offers typed accessors that fall back to defaults.
 */
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.CharacterCreation;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>Waffe in einer leuchtenden Huelle: ein additiver Hohlkoerper, der genau diesen Mesh
    /// abbildet - dieselben Vertices und Bones bewegen sich mit, gerendert mit eigenem Shader.
    /// Das Licht laeuft entlang einer Achse zwischen den beiden am weitesten auseinanderliegenden
    /// Traces der Waffe; ohne solche Achse bleibt die Huelle bei der Oberflaeche.</summary>
    public sealed class RanGlowShell : MonoBehaviour
    {
        /// <summary>Namenspraefix der Huellen-Objekte; solche Renderer werden nicht noch einmal umhuellt.</summary>
        public const string ShellName = "GlowShell";

        /// <summary>
        /// When set, Refresh logs the renderers it wraps and the chosen axis.
        /// </summary>
        public static bool DebugLog;

        /// <summary>
        /// UseGeneral selects which type-11 effect drives the glow. UseGlowUser makes it use the
        /// effect's own texture.
        /// </summary>
        const uint UseGlowUser = 131072;
        const uint UseGeneral = 1048576;
        /// <summary>Referenzhelligkeit, auf die die mittlere Effektfarbe normiert wird.</summary>
        const float ReferenceNeon = 0.2275f;
        /// <summary>Anteil der Tint-Farbe im Shader.</summary>
        const float TintMix = 0.6f;

        /// <summary>Zwei Lagen: eine schmale, helle und eine breite, schwaechere mit weicherem Abfall.</summary>
        static readonly (float Width, float Brightness, float Falloff)[] Layers =
        {
            (0.22f, 1.35f, 1.1f),
            (0.85f, 0.65f, 2.2f),
        };

        static Shader shader;
        /// <summary>
        /// Static, so after one failed Shader.Find there are no further lookups or warnings for the
        /// rest of the session.
        /// </summary>
        static bool shaderMissing;

        /// <summary>Ursprung (Mitte der Quelle) und Richtung der Achse, Welt.</summary>
        static readonly int AxisOriginId = Shader.PropertyToID("_AxisOrigin");
        static readonly int AxisDirId = Shader.PropertyToID("_AxisDir");

        /// <summary>
        /// source is the renderer being mirrored, and shell is the renderer on this object.
        /// </summary>
        Renderer source;
        Renderer shell;
        RanTracePoint axisA, axisB;
        MaterialPropertyBlock block;

        /// <summary>
        /// Old shells are removed even when admit is false, so calling with admit false clears the
        /// piece. When admitted, effects must be non-null. traces may be null, which leaves the
        /// shell without an axis.
        /// </summary>
        public static void Refresh(RanPieceTag tag, List<RanCharEffectManifest.Effect> effects, bool admit,
            Dictionary<string, RanTracePoint> traces = null)
        {
            if (tag == null) return;
            // Inactive shells are included; nested pieces own their own shells.
            foreach (var old in tag.GetComponentsInChildren<RanGlowShell>(true))
                if (NearestTag(old.transform) == tag)                 // eine Stufe tiefer gehoert der andern
                {
                    old.gameObject.SetActive(false);                  // sonst liegt die alte im selben
                    Destroy(old.gameObject);                          // LateUpdate noch einmal ueber der Achse
                }
            // Nur Waffen bekommen eine Huelle.
            if (!admit || tag.Label == null || !tag.Label.StartsWith("Weapon")) return;

            // Only the first matching effect is used.
            var e = effects.Find(x => x.Type == 11 && (x.U("flag") & UseGeneral) != 0);
            if (e == null) return;
            if (shader == null && !shaderMissing)
            {
                shader = Shader.Find("RAN/GlowShell");
                if (shader == null)
                {
                    shaderMissing = true;
                    Debug.LogWarning("[CharFX] RAN/GlowShell shader is not in this build - weapon glow halo skipped");
                }
            }
            if (shader == null) return;

            var tex = (e.U("flag") & UseGlowUser) != 0 ? RanCharEffectManifest.Texture(e.S("tex")) : null;
            var colour = e.C8("color", Color.white);
            var mats = RanJson.L(e.D, "mats");
            // The first material's diffuse overrides color when its first channel is non-negative.
            // The fallback of -1 marks a missing channel.
            if (mats != null && mats.Count > 0)
            {
                var m0 = RanJson.Obj(mats[0]);
                if (m0 != null)
                {
                    var d = RanJson.Floats(m0, "diffuse", 4, -1f);
                    if (d != null && d[0] >= 0f) colour = new Color(d[0], d[1], d[2]);
                }
            }
            // A near-black colour yields no shell at all.
            if (colour.maxColorComponent < 0.01f) return;

            // The colour is normalized to its mean and then rescaled. Example: (0.6, 0.3, 0) gives
            // peak 0.3, boost 0.3/0.2275 ≈ 1.32 and hue (2, 1, 0), so the final colour is about
            // (2.64, 1.32, 0). Boost is clamped to 0.4–1.6.
            float peak = (colour.r + colour.g + colour.b) / 3f;
            float boost = Mathf.Clamp(peak / ReferenceNeon, 0.4f, 1.6f);
            var hue = peak > 0.001f ? new Color(colour.r / peak, colour.g / peak, colour.b / peak) : Color.white;
            // A type-17 effect's diffuse1 replaces the tint. Without one, the tint is the
            // normalized hue.
            var higlowFx = effects.Find(x => x.Type == 17);
            var tint = hue;
            if (higlowFx != null)
            {
                var h = RanJson.Floats(higlowFx.D, "diffuse1", 4, -1f);
                if (h != null && h[0] >= 0f) tint = new Color(h[0], h[1], h[2]);
            }
            colour = new Color(hue.r * boost, hue.g * boost, hue.b * boost);

            // The renderers collected into skip are the ones that get shells.
            var skip = new List<Renderer>();
            foreach (var r in tag.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (NearestTag(r.transform) != tag) continue;       // gehoert zu einem anderen Teil
                // Existing shells and CharFX objects are excluded, so a repeated Refresh never
                // wraps a shell.
                if (r.GetComponent<RanGlowShell>() != null || r.name.StartsWith(ShellName)
                    || r.transform.name.StartsWith("CharFX")) continue;
                skip.Add(r);
            }
            var (a, b) = FarthestTraces(traces);
            if (DebugLog)
            {
                Debug.Log($"[glowshell] {tag.Cps} '{tag.Label}' renderers {skip.Count} "
                    + $"({string.Join(",", skip.ConvertAll(t => t.GetType().Name + ":" + t.name))}) "
                    + $"axis {(a != null ? a.Name + "-" + b.Name : "normal")}"
                    + (a != null && a.Evaluate(out var va0, out _) && b.Evaluate(out var vb0, out _) ? $" {va0} -> {vb0}" : "")
                    + (skip.Count > 0 ? $" bounds {skip[0].bounds.center} ext {skip[0].bounds.extents}" : ""));
            }
            // Each renderer gets one shell per Layers entry, which is two here.
            foreach (var src in skip)
                for (int i = 0; i < Layers.Length; i++)
                    Build(src, i, tex, colour, tint, a, b);
        }

        /// <summary>Die beiden Traces mit dem groessten Abstand zueinander, ueber alle Paare.
        /// Liegen sie zu nah beieinander, gibt es keine Achse.</summary>
        static (RanTracePoint, RanTracePoint) FarthestTraces(Dictionary<string, RanTracePoint> traces)
        {
            // With fewer than two traces there is no axis.
            if (traces == null || traces.Count < 2) return (null, null);
            var pts = new List<(RanTracePoint t, Vector3 p)>();
            foreach (var t in traces.Values)
            {
                // Traces that fail to evaluate take no part in the pair search.
                if (t == null || !t.Evaluate(out var p, out _)) continue;
                pts.Add((t, p));
            }
            RanTracePoint best0 = null, best1 = null;
            float best = 0f;
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                {
                    var d = (pts[i].p - pts[j].p).sqrMagnitude;
                    if (d > best) { best = d; best0 = pts[i].t; best1 = pts[j].t; }
                }
            // Comparison is on squared length: 0.25 means the points must be more than 0.5 units
            // apart.
            return best > 0.25f ? (best0, best1) : (null, null);
        }

        static RanPieceTag NearestTag(Transform t)
        {
            // The search starts at t itself and includes inactive parents.
            return t != null ? t.GetComponentInParent<RanPieceTag>(true) : null;
        }

        /// <summary>
        /// One material is built per source sub-material, keeping submesh order. Each takes the
        /// effect texture, or else that sub-material's _BaseMap or main texture.
        /// </summary>
        static void Build(Renderer src, int layer, Texture glowTex, Color colour, Color tint,
            RanTracePoint a, RanTracePoint b)
        {
            var src2 = src.sharedMaterials;
            var out_ = new Material[src2.Length];
            for (int i = 0; i < src2.Length; i++)
            {
                // Textur: die des Effekts, sonst die eigene der Waffe.
                var tex = glowTex;
                if (tex == null && src2[i] != null)
                    tex = src2[i].HasProperty("_BaseMap") ? src2[i].GetTexture("_BaseMap") : src2[i].mainTexture;
                out_[i] = MaterialFor(tex, colour, tint, layer);
            }

            var go = new GameObject($"{ShellName}{layer}");
            // The same layer keeps the shell visible to the same cameras as the weapon.
            go.layer = src.gameObject.layer;
            // Unter dem Renderer der Waffe, damit die Huelle jeder Bewegung der Waffe folgt.
            go.transform.SetParent(src.transform, false);

            Renderer r;
            // Sharing bones and rootBone makes the shell deform exactly like the weapon. Copying
            // localBounds keeps culling the same.
            if (src is SkinnedMeshRenderer skin)
            {
                var s = go.AddComponent<SkinnedMeshRenderer>();
                s.sharedMesh = skin.sharedMesh;
                s.bones = skin.bones;
                s.rootBone = skin.rootBone;
                s.localBounds = skin.localBounds;
                s.updateWhenOffscreen = skin.updateWhenOffscreen;
                s.quality = skin.quality;
                r = s;
            }
            else
            {
                var mf = src.GetComponent<MeshFilter>();
                // A mesh renderer with no mesh gets no shell, and the empty object is removed.
                if (mf == null || mf.sharedMesh == null) { Destroy(go); return; }
                go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                r = go.AddComponent<MeshRenderer>();
            }
            r.sharedMaterials = out_;
            // The glow neither casts nor receives shadows and ignores probes.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            var shell = go.AddComponent<RanGlowShell>();
            shell.source = src;
            shell.shell = r;
            shell.axisA = a;
            shell.axisB = b;
            // Syncing immediately sets the enabled state and axis before the first LateUpdate.
            shell.Sync();
        }

        /// <summary>
        /// Materials come from a static cache shared by all shells, and entries are never removed.
        /// A cached entry whose material has been destroyed is rebuilt.
        /// </summary>
        static Material MaterialFor(Texture tex, Color colour, Color tint, int layer)
        {
            // die beiden Schichten muessen sich unterscheiden, sonst gibt es einen fertigen Cache-Treffer
            var key = (tex, colour * 0.5f + tint * 0.25f, layer);
            if (materials.TryGetValue(key, out var m) && m != null) return m;
            var l = Layers[layer];
            m = new Material(shader) { name = $"GlowShell{layer}_{(tex != null ? tex.name : "white")}" };
            if (tex != null) m.SetTexture("_BaseMap", tex);
            // The layer brightness scales the glow colour: ×1.35 for the narrow layer and ×0.65
            // for the wide one. Alpha is fixed at 1.
            m.SetColor("_GlowColor", new Color(colour.r * l.Brightness, colour.g * l.Brightness,
                                               colour.b * l.Brightness, 1f));
            m.SetColor("_Tint", tint);
            m.SetFloat("_TintMix", TintMix);
            m.SetFloat("_Width", l.Width);
            m.SetFloat("_Falloff", l.Falloff);
            materials[key] = m;
            return m;
        }

        static readonly Dictionary<(Texture, Color, int), Material> materials = new Dictionary<(Texture, Color, int), Material>();

        void LateUpdate()
        {
            // Running in LateUpdate lets the shell follow the source's visibility after that
            // frame's updates.
            Sync();
        }

        /// <summary>Schaltet die Huelle zusammen mit der Quelle. Ist die Waffe weg, stirbt die Huelle mit.
        /// Mit Achse wird deren Richtung und die Mitte der Quelle an den Shader gegeben.</summary>
        void Sync()
        {
            if (source == null) { Destroy(gameObject); return; }
            // forceRenderingOff counts as hidden.
            bool on = source.enabled && !source.forceRenderingOff;
            if (shell.enabled != on) shell.enabled = on;
            if (!on || axisA == null || axisB == null) return;

            Vector3 oa, ob, dir, r;
            if (!axisA.Evaluate(out oa, out r) || !axisB.Evaluate(out ob, out r)) return;
            dir = ob - oa;
            if (dir.sqrMagnitude < 1e-6f) return;   // beide Punkte fallen zusammen: keine Achse
            dir.Normalize();
            if (block == null) block = new MaterialPropertyBlock();
            // The origin is the source's bounds centre, not a trace point. Only the direction
            // comes from the traces, pointing from A to B.
            var ctr = source.bounds.center;
            block.SetVector(AxisOriginId, new Vector4(ctr.x, ctr.y, ctr.z, 0f));
            block.SetVector(AxisDirId, new Vector4(dir.x, dir.y, dir.z, 1f));
            shell.SetPropertyBlock(block);
        }
    }

    /// <summary>Minimal JSON reader for the exporter's manifest.
    /// The manifest is machine-written and small enough to parse by hand; one dependency less for this layer.</summary>
    public static class RanJson
    {
        /// <summary>
        /// Empty or whitespace-only text gives null. Text after the first value is ignored.
        /// </summary>
        public static object Parse(string text)
        {
            int i = 0;
            return ReadValue(text, ref i);
        }

        static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        /// <summary>
        /// Literals are recognized by their first character alone, after which the literal's length
        /// is skipped.
        /// </summary>
        static object ReadValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{') return ReadObject(s, ref i);
            if (c == '[') return ReadArray(s, ref i);
            if (c == '"') return ReadString(s, ref i);
            if (c == 't') { i += 4; return true; }
            if (c == 'f') { i += 5; return false; }
            if (c == 'n') { i += 4; return null; }
            return ReadNumber(s, ref i);
        }

        /// <summary>
        /// Commas are skipped wherever they appear. A duplicate key keeps its last value. Text that
        /// ends early returns what was read so far.
        /// </summary>
        static Dictionary<string, object> ReadObject(string s, ref int i)
        {
            var d = new Dictionary<string, object>();
            i++; // {
            while (true)
            {
                SkipWs(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == '}') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                string key = ReadString(s, ref i);
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ':') i++;
                d[key] = ReadValue(s, ref i);
            }
            return d;
        }

        static List<object> ReadArray(string s, ref int i)
        {
            var l = new List<object>();
            i++; // [
            while (true)
            {
                SkipWs(s, ref i);
                if (i >= s.Length) break;
                if (s[i] == ']') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                l.Add(ReadValue(s, ref i));
            }
            return l;
        }

        /// <summary>
        /// Without escapes the result is one Substring. The builder is created at the first
        /// backslash, seeded with the text before it. Example: ab\nc seeds "ab", appends a newline,
        /// then c.
        /// </summary>
        static string ReadString(string s, ref int i)
        {
            i++; // opening quote
            int start = i;
            System.Text.StringBuilder sb = null;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"')
                {
                    string result = sb != null ? sb.ToString() : s.Substring(start, i - start);
                    i++;
                    return result;
                }
                if (c == '\\')
                {
                    if (sb == null) sb = new System.Text.StringBuilder(s, start, i - start, 64);
                    i++;
                    char e = s[i];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            // \uXXXX escape
                            sb.Append((char)int.Parse(s.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber));
                            i += 4;
                            break;
                        default: sb.Append(e); break;
                    }
                    i++;
                    continue;
                }
                sb?.Append(c);
                i++;
            }
            // An unterminated string returns the rest of the text.
            return sb != null ? sb.ToString() : s.Substring(start);
        }

        static object ReadNumber(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && ((s[i] >= '0' && s[i] <= '9') || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E')) i++;
            if (double.TryParse(s.Substring(start, i - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                return d;
            return 0d;
        }

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        public static List<object> Arr(object o) { return o as List<object>; }

        /// <summary>
        /// Bools map to 1 or 0. Strings and other values give the fallback and are not parsed.
        /// </summary>
        public static double Num(object o, double fallback = 0.0)
        {
            if (o is double d) return d;
            if (o is bool b) return b ? 1 : 0;
            return fallback;
        }

        public static float F(this Dictionary<string, object> d, string key, float fallback = 0f)
        {
            return d != null && d.TryGetValue(key, out var o) ? (float)Num(o, fallback) : fallback;
        }

        public static int I(this Dictionary<string, object> d, string key, int fallback = 0)
        {
            // The cast truncates toward zero, so 2.9 becomes 2.
            return d != null && d.TryGetValue(key, out var o) ? (int)Num(o, fallback) : fallback;
        }

        public static uint U(Dictionary<string, object> d, string key, uint fallback = 0u)
        {
            return d != null && d.TryGetValue(key, out var o) ? (uint)Num(o, fallback) : fallback;
        }

        public static string S(this Dictionary<string, object> d, string key, string fallback = "")
        {
            // A present but non-string value also gives the fallback.
            return d != null && d.TryGetValue(key, out var o) && o is string str ? str : fallback;
        }

        public static List<object> L(this Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out var o) ? o as List<object> : null;
        }

        /// <summary>
        /// The result always has count entries. Example: key "diffuse" holding [0.5, 0.2], read
        /// with count 4 and fallback -1, gives [0.5, 0.2, -1, -1].
        /// </summary>
        public static float[] Floats(this Dictionary<string, object> d, string key, int count, float fallback = 0f)
        {
            var a = new float[count];
            for (int i = 0; i < count; i++) a[i] = fallback;
            var l = L(d, key);
            if (l == null) return a;
            for (int i = 0; i < count && i < l.Count; i++) a[i] = (float)Num(l[i], fallback);
            return a;
        }
    }
}
