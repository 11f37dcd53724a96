// Engine stand-in (not Unity): assets from the Resources/ folder beside the client's assembly. A path names a file
// without its extension (case counts): .png/.jpg are textures (and sprites), .prefab a blank prefab, .asset a
// ScriptableObject (JSON: "m_Script" names its class, the rest are its serialized fields; a Mesh field is written as
// its vertices and triangles), .controller an animator controller (JSON: "states", the names of its states), .anim a
// blank animation clip, any other file a TextAsset. A loaded asset is kept and handed out again until it is unloaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_bytes;
        string m_text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = Encoding.UTF8.GetBytes(text ?? ""); m_text = text ?? ""; }
        internal TextAsset(byte[] bytes) { m_bytes = bytes; }

        public byte[] bytes => m_bytes;
        /// <summary>The bytes as text: UTF-8 unless a byte-order mark says otherwise; the mark is dropped.</summary>
        public string text
        {
            get
            {
                if (m_text == null)
                    using (var r = new StreamReader(new MemoryStream(m_bytes), Encoding.UTF8, true)) m_text = r.ReadToEnd();
                return m_text;
            }
        }
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly Dictionary<(string file, Type kind), Object> s_loaded = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<(string path, Type type), Object> s_builtin = new Dictionary<(string, Type), Object>();

        static string Root
        {
            get
            {
                var loc = EngineHost.ClientAssembly?.Location;
                return Path.Combine(string.IsNullOrEmpty(loc) ? AppContext.BaseDirectory : Path.GetDirectoryName(loc), "Resources");
            }
        }

        static bool IsImage(string file)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg";
        }

        /// <summary>The files that a path names: same folder, same name without extension.</summary>
        static List<string> Candidates(string path)
        {
            var l = new List<string>();
            if (string.IsNullOrEmpty(path)) return l;
            var full = Path.Combine(Root, path.Replace('\\', '/').Trim('/'));
            var dir = Path.GetDirectoryName(full);
            var stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return l;
            foreach (var f in Directory.GetFiles(dir))
                if (Path.GetFileNameWithoutExtension(f) == stem) l.Add(f);
            l.Sort(StringComparer.Ordinal);
            return l;
        }

        /// <summary>The asset of the given type that a file holds, or null.</summary>
        static Object FromFile(string file, Type type)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (IsImage(file))
            {
                if (type.IsAssignableFrom(typeof(Texture2D))) return Kept(file, typeof(Texture2D), () =>
                {
                    var t = new Texture2D(2, 2);
                    t.LoadImage(File.ReadAllBytes(file));
                    return t;
                });
                if (type.IsAssignableFrom(typeof(Sprite))) return Kept(file, typeof(Sprite), () =>
                {
                    var t = (Texture2D)FromFile(file, typeof(Texture2D));
                    return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                });
                return null;
            }
            if (ext == ".asset")
                return typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject))
                    ? Kept(file, typeof(ScriptableObject), () => ReadAsset(File.ReadAllText(file))) is var so && type.IsInstanceOfType(so) ? so : null
                    : null;
            if (ext == ".prefab")
            {
                var go = (GameObject)Kept(file, typeof(GameObject), () => GameObject.CreateAsset(""));
                if (type.IsAssignableFrom(typeof(GameObject))) return go;
                return typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
            }
            if (ext == ".controller")
                return type.IsAssignableFrom(typeof(RuntimeAnimatorController)) ? Kept(file, typeof(RuntimeAnimatorController), () =>
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
                    var states = new List<string>();
                    foreach (var n in doc.RootElement.GetProperty("states").EnumerateArray()) states.Add(n.GetString());
                    return new RuntimeAnimatorController { m_states = states.ToArray() };
                }) : null;
            if (ext == ".anim")
                return type.IsAssignableFrom(typeof(AnimationClip)) ? Kept(file, typeof(AnimationClip), () => new AnimationClip()) : null;
            return type.IsAssignableFrom(typeof(TextAsset)) ? Kept(file, typeof(TextAsset), () => new TextAsset(File.ReadAllBytes(file))) : null;
        }

        /// <summary>A ScriptableObject from its .asset JSON: the class "m_Script" names, its fields as JsonUtility reads them,
        /// then the Mesh fields (objects, or arrays of objects, that hold them) from their "vertices" and "triangles".</summary>
        static Object ReadAsset(string json)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            string script = doc.RootElement.GetProperty("m_Script").GetString();
            Type type = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var t in a.GetTypes())
                    if (t.Name == script && typeof(ScriptableObject).IsAssignableFrom(t)) type = t;
            var so = ScriptableObject.CreateInstance(type);
            JsonUtility.FromJsonOverwrite(json, so);
            ReadMeshes(doc.RootElement, so);
            return so;
        }

        static void ReadMeshes(System.Text.Json.JsonElement e, object target)
        {
            if (target == null || e.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            foreach (var f in target.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (!e.TryGetProperty(f.Name, out var v)) continue;
                if (f.FieldType == typeof(Mesh))
                {
                    var m = new Mesh();
                    var verts = new List<Vector3>();
                    foreach (var p in v.GetProperty("vertices").EnumerateArray())
                        verts.Add(new Vector3(p.GetProperty("x").GetSingle(), p.GetProperty("y").GetSingle(), p.GetProperty("z").GetSingle()));
                    m.vertices = verts.ToArray();
                    var tris = new List<int>();
                    foreach (var i in v.GetProperty("triangles").EnumerateArray()) tris.Add(i.GetInt32());
                    m.triangles = tris.ToArray();
                    f.SetValue(target, m);
                }
                else if (f.FieldType.IsArray && v.ValueKind == System.Text.Json.JsonValueKind.Array && f.GetValue(target) is Array items)
                {
                    int n = 0;
                    foreach (var item in v.EnumerateArray()) if (n < items.Length) ReadMeshes(item, items.GetValue(n++));
                }
            }
        }

        static Object Kept(string file, Type kind, Func<Object> load)
        {
            if (s_loaded.TryGetValue((file, kind), out var o) && o) return o;
            o = load();
            o.name = Path.GetFileNameWithoutExtension(file);
            return s_loaded[(file, kind)] = o;
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (var file in Candidates(path))
            {
                var o = FromFile(file, systemTypeInstance);
                if (o != null) return o;
            }
            return null;
        }

        /// <summary>Every asset of type T in the folder the path names (and below it), or in the file it names.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var files = Candidates(path);
            var dir = Path.Combine(Root, (path ?? "").Replace('\\', '/').Trim('/'));
            if (Directory.Exists(dir))
            {
                var inDir = new List<string>(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
                inDir.Sort(StringComparer.Ordinal);
                files.AddRange(inDir);
            }
            var l = new List<T>();
            foreach (var file in files)
                if (FromFile(file, typeof(T)) is T t) l.Add(t);
            return l.ToArray();
        }

        /// <summary>The engine's built-in assets (such as its default font) always exist.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (s_builtin.TryGetValue((path, typeof(T)), out var o)) return (T)o;
            o = (Object)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            s_builtin[(path, typeof(T))] = o;
            return (T)o;
        }

        /// <summary>Forgets the asset, so the next load reads its file again.</summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var pair in new List<KeyValuePair<(string, Type), Object>>(s_loaded))
                if (ReferenceEquals(pair.Value, assetToUnload)) s_loaded.Remove(pair.Key);
        }

        /// <summary>Forgets every loaded asset (the next load reads the files again); done at once.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            s_loaded.Clear();
            return new AsyncOperation { isDone = true };
        }
    }
}
