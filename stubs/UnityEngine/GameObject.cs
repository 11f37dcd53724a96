// Engine stand-in (not Unity): a GameObject holds its components and a Transform; activation runs the life cycle.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_dontDestroy;
        internal bool m_isAsset;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            EngineHost.Register(this);
            foreach (var t in components) AddComponent(t);
        }

        /// <summary>A prefab as loaded from Resources: outside the scene (no search finds it) and never active in the
        /// hierarchy, though active itself, so that Instantiate makes an active copy in the scene.</summary>
        internal static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            EngineHost.Unregister(go);
            go.m_isAsset = true;
            return go;
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_tag == tag;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf || m_isAsset) return false;
                var p = m_transform.m_parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            PropagateActive(before);
        }

        /// <summary>Runs OnEnable/OnDisable (and a pending Awake) on the subtree whose active state changed.</summary>
        internal void PropagateActive(bool wasActiveInHierarchy)
        {
            bool now = activeInHierarchy;
            if (now == wasActiveInHierarchy) return;
            var comps = m_components.ToArray();
            foreach (var c in comps)
            {
                if (!(c is Behaviour b) || !b) continue;
                if (now) EngineHost.Activate(b);
                else EngineHost.Deactivate(b);
            }
            foreach (var child in m_transform.m_children.ToArray())
                if (child && child.gameObject.m_activeSelf) child.gameObject.PropagateActive(wasActiveInHierarchy);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            if (type.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0 && GetComponent(type) != null)
                return null;
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is Behaviour b) EngineHost.Added(b);
            return c;
        }

        Transform ReplaceTransform(Type type)
        {
            if (type.IsInstanceOfType(m_transform)) return m_transform;
            var old = m_transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_gameObject = this;
            t.CopyFrom(old);
            m_components[m_components.IndexOf(old)] = t;
            m_transform = t;
            old.m_destroyed = true;
            return t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (c && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components)
                if (c && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object o) || o);
        }
        public bool TryGetComponent(Type type, out Component component) => (component = GetComponent(type)) != null;
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            GetComponents(l);
            return l.ToArray();
        }
        public Component[] GetComponents(Type type)
        {
            var l = new List<Component>();
            foreach (var c in m_components) if (c && type.IsInstanceOfType(c)) l.Add(c);
            return l.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_components) if (c && c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var own = GetComponent(type);
            if (own != null) return own;
            foreach (var child in m_transform.m_children)
            {
                var found = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            GetComponentsInChildren(includeInactive, l);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }
        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_components) if (c && c is T t) results.Add(t);
            foreach (var child in m_transform.m_children) child.gameObject.CollectInChildren(includeInactive, results);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            GetComponentsInChildren(includeInactive, l);
            return l.FindAll(type.IsInstanceOfType).ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_components) if (c && c is T x) l.Add(x);
            return l.ToArray();
        }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null);
        public void SendMessage(string methodName, object value)
        {
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb && mb) EngineHost.CallMessage(mb, methodName, value);
        }
        public void BroadcastMessage(string methodName, object value = null)
        {
            SendMessage(methodName, value);
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.BroadcastMessage(methodName, value);
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Mesh.CreatePrimitive(type);

        // ---- search ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var go in EngineHost.AllGameObjects())
                    if (go.m_transform.m_parent == null && go.activeInHierarchy && go.name == parts[0])
                    {
                        var t = parts.Length > 1 ? go.m_transform.Find(parts[1]) : go.m_transform;
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (var go in EngineHost.AllGameObjects())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that is not defined simply finds nothing here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var go in EngineHost.AllGameObjects()) if (go.activeInHierarchy && go.m_tag == tag) return go;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var l = new List<GameObject>();
            foreach (var go in EngineHost.AllGameObjects()) if (go.activeInHierarchy && go.m_tag == tag) l.Add(go);
            return l.ToArray();
        }

        // ---- destruction ----
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (var c in m_components.ToArray())
                if (c is Behaviour b && b) EngineHost.Destroying(b, active);
            foreach (var c in m_components) c.m_destroyed = true;
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            m_destroyed = true;
            EngineHost.Unregister(this);
        }

        // ---- cloning (Instantiate) ----
        internal static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(original, null, map);
            // Fields of the copied components that point into the original tree point into the copy.
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            copy.name = original.name + "(Clone)";
            copy.PropagateActive(false);
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            map[src] = go;
            go.m_activeSelf = false;
            go.layer = src.layer;
            go.m_tag = src.m_tag;
            go.ReplaceTransform(src.m_transform.GetType());
            go.m_transform.CopyLocal(src.m_transform);
            if (parent != null) { go.m_transform.m_parent = parent; parent.m_children.Add(go.m_transform); }
            map[src.m_transform] = go.m_transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform || !c) continue;
                var cc = (Component)c.CloneObject();
                cc.m_gameObject = go;
                go.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in src.m_transform.m_children) CloneTree(child.gameObject, go.m_transform, map);
            foreach (var c in go.m_components) if (c is Behaviour b) EngineHost.Added(b);
            go.m_activeSelf = src.m_activeSelf;
            return go;
        }

        /// <summary>
        /// Only fields whose type is Object or derives from it are redirected to the copy here.
        /// Unity also redirects references held in serialized arrays and lists, which this stub
        /// does not.
        /// </summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var n))
                        f.SetValue(c, n);
        }
    }
}
