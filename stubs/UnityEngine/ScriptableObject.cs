// Engine stand-in (not Unity): data objects made in code; Awake/OnEnable run at creation, OnDisable/OnDestroy at destruction.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Message("Awake");
            so.Message("OnEnable");
            return so;
        }

        void Message(string name)
        {
            for (var t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
                return;
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            Message("OnDisable");
            Message("OnDestroy");
            base.DestroyNow();
        }
    }
}
