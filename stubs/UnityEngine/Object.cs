// Engine stand-in (not Unity): the base of every engine object, with the engine's null semantics.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = System.Threading.Interlocked.Increment(ref s_nextId);
        string m_name = "";
        internal bool m_destroyed;

        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.name : m_name;
            set { if (this is Component c && c.m_gameObject != null) c.m_gameObject.name = value; else m_name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        /// <summary>
        /// Uses m_name rather than name. A component attached to a GameObject therefore prints its
        /// own stored name, normally empty, while Unity shows the GameObject's name.
        /// </summary>
        public override string ToString() => m_name + " (" + GetType().Name + ")";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return !la && !lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineHost.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so any live object is destroyed at once. Unity refuses
        /// to destroy an asset unless the argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (Alive(obj)) obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_destroyed = true; }
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            // For a child object, its root is marked, so the whole hierarchy is kept. Unity
            // applies DontDestroyOnLoad only to root GameObjects and components on them, and warns
            // for anything else.
            if (target is GameObject go && go) go.transform.root.gameObject.m_dontDestroy = true;
        }

        // ---- search ----
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => Find(typeof(T), inactive == FindObjectsInactive.Include, true) is { Count: > 0 } l ? (T)l[0] : null;
        public static Object FindAnyObjectByType(Type type) => Find(type, false, true) is { Count: > 0 } l ? l[0] : null;
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindAnyObjectByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);
        public static Object FindObjectOfType(Type type) => FindAnyObjectByType(type);
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static Object[] FindObjectsOfType(Type type) => Find(type, false, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = Find(typeof(T), inactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            var arr = new T[found.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)found[i];
            return arr;
        }
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Find(type, false, false).ToArray();

        static List<Object> Find(Type type, bool includeInactive, bool firstOnly)
        {
            var result = new List<Object>();
            foreach (var go in EngineHost.AllGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) result.Add(go);
                else
                    foreach (var c in go.m_components)
                        if (Alive(c) && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) result.Add(c);
                if (firstOnly && result.Count > 0) break;
            }
            return result;
        }

        // ---- copies ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var copy = Instantiate(original);
            if (copy is GameObject g) g.transform.SetParent(parent, worldPositionStays);
            else if (copy is Component c) c.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original);
            Transform t = copy is GameObject g ? g.transform : copy is Component c ? c.transform : null;
            if (t != null)
            {
                if (parent != null) t.SetParent(parent, false);
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }
        public static Object Instantiate(Object original, Transform parent) => Instantiate<Object>(original, parent);
        public static Object Instantiate(Object original)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.Clone(go);
            if (original is Component comp)
            {
                var cloneGo = GameObject.Clone(comp.gameObject);
                int idx = comp.gameObject.m_components.IndexOf(comp);
                return cloneGo.m_components[idx];
            }
            var copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A shallow copy with a fresh identity; engine types with owned state override it.</summary>
        internal protected virtual Object CloneObject()
        {
            // MemberwiseClone leaves reference fields such as arrays and lists shared between the
            // original and the copy. Unity's Instantiate copies serialized data into the clone.
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField("m_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, System.Threading.Interlocked.Increment(ref s_nextId));
            copy.m_destroyed = false;
            return copy;
        }
    }
}
