// Engine stand-in (not Unity): Component, Behaviour and MonoBehaviour; the life cycle itself runs in EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for the engine's Component, Behaviour and MonoBehaviour. Component forwards every
    /// lookup, tag and message call to its GameObject. Behaviour keeps the awoken, started and
    /// enabled flags that EngineHost reads to run the life cycle, and a clone clears those flags so
    /// the copy is woken again. MonoBehaviour hands coroutines and Invoke timers to EngineHost.
    /// </summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => m_gameObject.SendMessage(methodName, value);
        public void BroadcastMessage(string methodName, object value = null) => m_gameObject.BroadcastMessage(methodName, value);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Unlike Unity, which refuses to destroy a Transform and logs an error, this stub
            // destroys the whole GameObject when its Transform is destroyed.
            if (this is Transform) { m_gameObject?.DestroyNow(); return; }
            if (this is Behaviour b) EngineHost.Destroying(b, m_gameObject != null && m_gameObject.activeInHierarchy);
            m_gameObject?.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        internal bool m_awoken, m_started, m_enabledCalled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                EngineHost.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && m_awoken;

        internal protected override Object CloneObject()
        {
            var b = (Behaviour)base.CloneObject();
            b.m_awoken = b.m_started = b.m_enabledCalled = false;
            return b;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var r = EngineHost.CallMessage(this, methodName, value) as IEnumerator;
            return r == null ? null : StartCoroutine(r);
        }
        public void StopCoroutine(Coroutine routine) => EngineHost.StopCoroutine(this, routine, null);
        public void StopCoroutine(IEnumerator routine) => EngineHost.StopCoroutine(this, null, routine);
        public void StopAllCoroutines() => EngineHost.StopAllCoroutines(this);

        public void Invoke(string methodName, float time) => EngineHost.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineHost.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineHost.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineHost.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineHost.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineHost.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
        // The client's own components are named by their GameObject, as the engine shows them.
        public override string ToString() => (m_gameObject != null ? m_gameObject.name : name) + " (" + GetType().FullName + ")";
    }
}
