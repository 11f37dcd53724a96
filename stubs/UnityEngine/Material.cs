// Engine stand-in (not Unity): shaders, materials and property blocks keep the properties set on them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Named values of a material or property block, by property id.</summary>
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Vector4> textureST = new Dictionary<int, Vector4>();

        internal bool IsEmpty => floats.Count + ints.Count + vectors.Count + textures.Count + textureST.Count == 0;
        internal bool Has(int id) => floats.ContainsKey(id) || ints.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id) || textureST.ContainsKey(id);
        internal void Clear() { floats.Clear(); ints.Clear(); vectors.Clear(); textures.Clear(); textureST.Clear(); }
        internal void CopyFrom(PropertySheet o)
        {
            Clear();
            foreach (var p in o.floats) floats[p.Key] = p.Value;
            foreach (var p in o.ints) ints[p.Key] = p.Value;
            foreach (var p in o.vectors) vectors[p.Key] = p.Value;
            foreach (var p in o.textures) textures[p.Key] = p.Value;
            foreach (var p in o.textureST) textureST[p.Key] = p.Value;
        }
        internal void SetFloat(int id, float v) { floats[id] = v; ints.Remove(id); }
        internal void SetInt(int id, int v) { ints[id] = v; floats.Remove(id); }
        internal float GetFloat(int id) => floats.TryGetValue(id, out var f) ? f : ints.TryGetValue(id, out var i) ? i : 0f;
        internal int GetInt(int id) => ints.TryGetValue(id, out var i) ? i : (int)(floats.TryGetValue(id, out var f) ? f : 0f);
        internal Vector4 GetVector(int id, Vector4 dflt) => vectors.TryGetValue(id, out var v) ? v : dflt;
        internal Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
        internal Vector4 GetST(int id) => textureST.TryGetValue(id, out var st) ? st : new Vector4(1, 1, 0, 0);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();
        static readonly PropertySheet s_globals = new PropertySheet();
        internal readonly HashSet<string> m_declared;

        Shader(string name)
        {
            this.name = name;
            m_declared = new HashSet<string>(Declared(name));
            renderQueue = name.Contains("Transparent") || name.Contains("Particles") || name.StartsWith("Sprites/") || name.StartsWith("UI/") ? 3000 : 2000;
        }

        /// <summary>The properties the engine's own shaders of that family declare; the client's own shaders declare none known here.</summary>
        static string[] Declared(string n)
        {
            if (n.StartsWith("Universal Render Pipeline/"))
                return new[] { "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Cutoff", "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_QueueOffset", "_EmissionColor", "_EmissionMap", "_BumpMap", "_Smoothness", "_Metallic", "_SpecColor" };
            if (n == "Standard" || n.StartsWith("Standard "))
                return new[] { "_MainTex", "_Color", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
            if (n.StartsWith("Sprites/") || n.StartsWith("UI/")) return new[] { "_MainTex", "_Color" };
            if (n.Contains("Particles/")) return new[] { "_MainTex", "_TintColor" };
            if (n == "Unlit/Color") return new[] { "_Color" };
            if (n.StartsWith("Unlit/")) return new[] { "_MainTex" };
            return Array.Empty<string>();
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_byName)
            {
                // This stub makes a shader for any name it is given, so it never returns null.
                // Unity returns null when no shader has that name.
                if (!s_byName.TryGetValue(name, out var s) || !s) s_byName[name] = s = new Shader(name);
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (s_ids)
            {
                if (s_ids.TryGetValue(name, out var id)) return id;
                s_names.Add(name);
                return s_ids[name] = s_names.Count;
            }
        }
        internal static string IdToName(int id) { lock (s_ids) return id > 0 && id <= s_names.Count ? s_names[id - 1] : null; }

        internal int renderQueue { get; }
        /// <summary>
        /// This stub always answers true, while Unity answers whether the shader can run on the
        /// current graphics device.
        /// </summary>
        public bool isSupported => true;

        public static void SetGlobalFloat(string name, float v) => s_globals.SetFloat(PropertyToID(name), v);
        public static void SetGlobalFloat(int id, float v) => s_globals.SetFloat(id, v);
        public static void SetGlobalColor(string name, Color c) => s_globals.vectors[PropertyToID(name)] = c;
        public static void SetGlobalColor(int id, Color c) => s_globals.vectors[id] = c;
        public static void SetGlobalVector(string name, Vector4 v) => s_globals.vectors[PropertyToID(name)] = v;
        public static void SetGlobalVector(int id, Vector4 v) => s_globals.vectors[id] = v;
        public static void SetGlobalTexture(string name, Texture t) => s_globals.textures[PropertyToID(name)] = t;
        public static void SetGlobalTexture(int id, Texture t) => s_globals.textures[id] = t;
        public static float GetGlobalFloat(string name) => s_globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => s_globals.GetFloat(id);
        public static Color GetGlobalColor(string name) => s_globals.GetVector(PropertyToID(name), Vector4.zero);
        public static Color GetGlobalColor(int id) => s_globals.GetVector(id, Vector4.zero);
        public static Vector4 GetGlobalVector(string name) => s_globals.GetVector(PropertyToID(name), Vector4.zero);
        public static Vector4 GetGlobalVector(int id) => s_globals.GetVector(id, Vector4.zero);
        public static Texture GetGlobalTexture(string name) => s_globals.GetTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int id) => s_globals.GetTexture(id);
    }

    public class Material : Object
    {
        Shader m_shader;
        internal PropertySheet m_props = new PropertySheet();
        HashSet<string> m_keywords = new HashSet<string>();
        Dictionary<string, string> m_tags = new Dictionary<string, string>();
        int m_renderQueue = -1;

        static Material s_default;
        internal static Material Default => s_default ? s_default : s_default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        public Material(Shader shader) { m_shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_shader = source.m_shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            m_renderQueue = source.m_renderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        bool Urp => m_shader != null && m_shader.name.StartsWith("Universal Render Pipeline/");
        string MainColor => Urp ? "_BaseColor" : m_shader != null && m_shader.m_declared.Contains("_TintColor") ? "_TintColor" : "_Color";
        string MainTex => Urp ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTex); set => SetTextureOffset(MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTex); set => SetTextureScale(MainTex, value); }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.renderQueue : 2000; set => m_renderQueue = value; }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// This stub always answers 1, while Unity gives the number of passes in the shader.
        /// </summary>
        public int passCount => 1;
        public string[] shaderKeywords { get { var a = new string[m_keywords.Count]; m_keywords.CopyTo(a); return a; } set => m_keywords = new HashSet<string>(value ?? Array.Empty<string>()); }

        static int Id(string name) => Shader.PropertyToID(name);
        public bool HasProperty(string name) => HasProperty(Id(name));
        /// <summary>
        /// In this stub a property set on the material counts even if its shader does not declare
        /// it. Unity answers from the shader's properties alone. Shaders outside the families
        /// listed in Declared declare nothing here, so such properties count only once they have
        /// been set.
        /// </summary>
        public bool HasProperty(int id) => m_props.Has(id) || (m_shader != null && m_shader.m_declared.Contains(Shader.IdToName(id)));

        public void SetColor(string name, Color c) => SetColor(Id(name), c);
        public void SetColor(int id, Color c) => m_props.vectors[id] = c;
        public Color GetColor(string name) => GetColor(Id(name));
        public Color GetColor(int id) => m_props.GetVector(id, DefaultColor(Shader.IdToName(id)));
        static Color DefaultColor(string n) => n == "_Color" || n == "_BaseColor" || n == "_TintColor" ? Color.white : new Color(0, 0, 0, 0);
        public void SetVector(string name, Vector4 v) => m_props.vectors[Id(name)] = v;
        public void SetVector(int id, Vector4 v) => m_props.vectors[id] = v;
        public Vector4 GetVector(string name) => GetVector(Id(name));
        public Vector4 GetVector(int id) => m_props.GetVector(id, (Vector4)DefaultColor(Shader.IdToName(id)));
        public void SetFloat(string name, float v) => m_props.SetFloat(Id(name), v);
        public void SetFloat(int id, float v) => m_props.SetFloat(id, v);
        public float GetFloat(string name) => m_props.GetFloat(Id(name));
        public float GetFloat(int id) => m_props.GetFloat(id);
        public void SetInt(string name, int v) => m_props.SetInt(Id(name), v);
        public void SetInt(int id, int v) => m_props.SetInt(id, v);
        public int GetInt(string name) => m_props.GetInt(Id(name));
        public int GetInt(int id) => m_props.GetInt(id);
        public void SetTexture(string name, Texture t) => m_props.textures[Id(name)] = t;
        public void SetTexture(int id, Texture t) => m_props.textures[id] = t;
        public Texture GetTexture(string name) => m_props.GetTexture(Id(name));
        public Texture GetTexture(int id) => m_props.GetTexture(id);
        public void SetTextureOffset(string name, Vector2 o) => SetTextureOffset(Id(name), o);
        public void SetTextureOffset(int id, Vector2 o) { var st = m_props.GetST(id); m_props.textureST[id] = new Vector4(st.x, st.y, o.x, o.y); }
        public void SetTextureScale(string name, Vector2 s) => SetTextureScale(Id(name), s);
        public void SetTextureScale(int id, Vector2 s) { var st = m_props.GetST(id); m_props.textureST[id] = new Vector4(s.x, s.y, st.z, st.w); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Id(name));
        public Vector2 GetTextureOffset(int id) { var st = m_props.GetST(id); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Id(name));
        public Vector2 GetTextureScale(int id) { var st = m_props.GetST(id); return new Vector2(st.x, st.y); }

        public void EnableKeyword(string k) => m_keywords.Add(k);
        public void DisableKeyword(string k) => m_keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) m_tags.Remove(tag); else m_tags[tag] = value; }
        /// <summary>
        /// This stub activates nothing and always returns true, while Unity makes the pass current
        /// for the next drawing commands.
        /// </summary>
        public bool SetPass(int pass) => true;
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_props.CopyFrom(mat.m_props);
            m_keywords = new HashSet<string>(mat.m_keywords);
            m_tags = new Dictionary<string, string>(mat.m_tags);
        }

        internal protected override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.m_props = new PropertySheet();
            m.CopyPropertiesFromMaterial(this);
            return m;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet m_props = new PropertySheet();
        static int Id(string name) => Shader.PropertyToID(name);
        public bool isEmpty => m_props.IsEmpty;
        public void Clear() => m_props.Clear();
        public bool HasColor(string name) => m_props.vectors.ContainsKey(Id(name));
        public bool HasColor(int id) => m_props.vectors.ContainsKey(id);
        public void SetColor(string name, Color c) => m_props.vectors[Id(name)] = c;
        public void SetColor(int id, Color c) => m_props.vectors[id] = c;
        public Color GetColor(string name) => m_props.GetVector(Id(name), Vector4.zero);
        public Color GetColor(int id) => m_props.GetVector(id, Vector4.zero);
        public void SetVector(string name, Vector4 v) => m_props.vectors[Id(name)] = v;
        public void SetVector(int id, Vector4 v) => m_props.vectors[id] = v;
        public void SetTexture(string name, Texture t) => m_props.textures[Id(name)] = t;
        public void SetTexture(int id, Texture t) => m_props.textures[id] = t;
    }
}
