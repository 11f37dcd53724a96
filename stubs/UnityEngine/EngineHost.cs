// Engine stand-in (not Unity): the frame loop. Life-cycle messages are found by name, private or public, as the
// engine finds them; the player (stubs/UnityPlayer) drives the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Runs the emulated engine loop. RunFrame advances time, raises FrameStarting and completes
    /// finished async operations. It then calls Start once per behaviour, Update, due Invokes,
    /// coroutines, LateUpdate, OnGUI, FrameEnded and end-of-frame coroutines, and finally processes
    /// queued destroys. Messages are found by name through reflection, take at most one parameter
    /// and are cached per type. Exceptions are logged and the frame goes on. Unlike Unity, OnGUI is
    /// called once per frame rather than once per GUI event. There is also no FixedUpdate pass, so
    /// a coroutine that yields WaitForFixedUpdate simply resumes on the next frame.
    /// </summary>
    public static class EngineHost
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double at)> s_destroyQueue = new List<(Object, double)>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly object s_lock = new object();
        static readonly List<AsyncOperation> s_operations = new List<AsyncOperation>();

        sealed class Invocation { public MonoBehaviour target; public string method; public double at; public float repeat; }

        /// <summary>The client's assembly, which the player loaded; Resources/ lies beside it.</summary>
        public static Assembly ClientAssembly { get; set; }

        /// <summary>Raised at the start of each frame, before any Update (the input devices advance here).</summary>
        public static event Action FrameStarting;
        /// <summary>Raised once a frame after LateUpdate, where the engine would draw (OnGUI runs before it).</summary>
        public static event Action FrameEnded;
        /// <summary>Raised when the application quits (Application.Quit or the player's quit).</summary>
        public static bool QuitRequested { get; internal set; }

        internal static void Register(GameObject go) { lock (s_lock) s_objects.Add(go); }
        internal static void Unregister(GameObject go) { lock (s_lock) s_objects.Remove(go); }
        /// <summary>Every live GameObject, in creation order.</summary>
        public static List<GameObject> AllGameObjects() { lock (s_lock) return new List<GameObject>(s_objects); }

        // ---- life cycle ----
        internal static void Added(Behaviour b)
        {
            s_behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Activate(b);
        }

        internal static void Activate(Behaviour b)
        {
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                Call(b, "Awake");
                if (!b) return;
            }
            if (b.enabled && !b.m_enabledCalled && b.gameObject.activeInHierarchy)
            {
                b.m_enabledCalled = true;
                Call(b, "OnEnable");
            }
        }

        internal static void Deactivate(Behaviour b)
        {
            if (b.m_enabledCalled)
            {
                b.m_enabledCalled = false;
                Call(b, "OnDisable");
            }
            if (b is MonoBehaviour mb) StopAllCoroutines(mb);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.gameObject || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Activate(b);
            else if (b.m_enabledCalled) { b.m_enabledCalled = false; Call(b, "OnDisable"); }
        }

        internal static void Destroying(Behaviour b, bool active)
        {
            if (b.m_enabledCalled) { b.m_enabledCalled = false; Call(b, "OnDisable"); }
            if (b.m_awoken) Call(b, "OnDestroy");
            if (b is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
            s_behaviours.Remove(b);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_destroyQueue.Add((obj, delay > 0 ? Time.timeAsDouble + delay : -1));
        }

        static MethodInfo Find(Type type, string name)
        {
            var key = (type, name);
            if (s_methods.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition) { m = mi; break; }
                if (m != null) break;
            }
            s_methods[key] = m;
            return m;
        }

        /// <summary>Calls a message by name; an exception is logged as the engine logs it and the frame goes on.</summary>
        internal static object Call(Behaviour b, string name, object arg = null)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(b, ps.Length == 0 ? null : new[] { arg ?? DefaultOf(ps[0].ParameterType) });
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
            catch (Exception e) { Debug.LogException(e, b); }
            return null;
        }
        static object DefaultOf(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;

        internal static object CallMessage(MonoBehaviour b, string name, object arg) => Call(b, name, arg);
        internal static void CallMessageDeep(GameObject go, string name)
        {
            foreach (var c in go.m_components.ToArray()) if (c is MonoBehaviour mb && mb && mb.m_awoken) Call(mb, name);
            foreach (var child in go.transform.m_children.ToArray()) CallMessageDeep(child.gameObject, name);
        }

        /// <summary>Sends a message to every active behaviour (OnApplicationQuit, OnApplicationFocus …).</summary>
        public static void Broadcast(string name, object arg = null)
        {
            foreach (var b in s_behaviours.ToArray()) if (b && b.isActiveAndEnabled) Call(b, name, arg);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_root = routine };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co, endOfFrame: false);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (var c in s_coroutines.ToArray())
                if (c.m_owner == (object)owner && (c == co || (routine != null && c.m_root == routine))) Finish(c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_coroutines.ToArray()) if (c.m_owner == (object)owner) Finish(c);
        }

        static void Finish(Coroutine c) { c.m_done = true; s_coroutines.Remove(c); }

        static readonly object NextFrame = new object();
        static readonly object EndOfFrame = new object();

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.m_wait)
            {
                case null: return !endOfFrame;
                case object o when o == NextFrame: return !endOfFrame && Time.frameCount > c.m_waitFrame;
                case object o when o == EndOfFrame: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.timeAsDouble >= c.m_waitUntil;
                case CustomYieldInstruction cy: return !endOfFrame && Time.frameCount > c.m_waitFrame && !cy.keepWaiting;
                case Coroutine other: return !endOfFrame && other.m_done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                default: return !endOfFrame;
            }
        }

        static void Advance(Coroutine c, bool endOfFrame)
        {
            while (!c.m_done)
            {
                if (c.m_wait != null)
                {
                    if (!Ready(c, endOfFrame)) return;
                    c.m_wait = null;
                }
                var top = c.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_owner);
                    Finish(c);
                    return;
                }
                if (!moved)
                {
                    c.m_stack.Pop();
                    if (c.m_stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                c.m_waitFrame = Time.frameCount;
                switch (top.Current)
                {
                    case null: c.m_wait = NextFrame; return;
                    case WaitForSeconds ws: c.m_wait = ws; c.m_waitUntil = Time.timeAsDouble + ws.m_Seconds; return;
                    case WaitForEndOfFrame _: c.m_wait = EndOfFrame; return;
                    case CustomYieldInstruction cy: if (!cy.keepWaiting) continue; c.m_wait = cy; return;
                    case Coroutine other: if (other.m_done) continue; c.m_wait = other; return;
                    case AsyncOperation op: if (op.isDone) continue; c.m_wait = op; return;
                    case IEnumerator nested: c.m_stack.Push(nested); continue;
                    default: c.m_wait = NextFrame; return;
                }
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.m_done) continue;
                if (!c.m_owner || !c.m_owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                Advance(c, endOfFrame);
            }
        }

        // ---- Invoke ----
        internal static void Invoke(MonoBehaviour target, string method, float time, float repeat)
        {
            s_invokes.Add(new Invocation { target = target, method = method, at = Time.timeAsDouble + Math.Max(0f, time), repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            s_invokes.RemoveAll(i => i.target == (object)target && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour target, string method) =>
            s_invokes.Exists(i => i.target == (object)target && (method == null || i.method == method));

        static void StepInvokes()
        {
            foreach (var inv in s_invokes.ToArray())
            {
                if (!inv.target) { s_invokes.Remove(inv); continue; }
                if (Time.timeAsDouble < inv.at || !inv.target.isActiveAndEnabled) continue;
                if (inv.repeat > 0) inv.at += inv.repeat; else s_invokes.Remove(inv);
                Call(inv.target, inv.method);
            }
        }

        // ---- operations (web requests) that end on another thread ----
        /// <summary>Watches an operation; its `completed` is raised on the main thread in the first frame that sees it done.</summary>
        internal static void Track(AsyncOperation op) { lock (s_lock) s_operations.Add(op); }
        static void StepOperations()
        {
            AsyncOperation[] ops;
            lock (s_lock) ops = s_operations.ToArray();
            foreach (var op in ops)
            {
                if (!op.isDone) continue;
                lock (s_lock) s_operations.Remove(op);
                try { op.RaiseCompleted(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- the frame ----
        static void CallEach(string message, bool startFirst)
        {
            foreach (var b in s_behaviours.ToArray())
            {
                if (!b || !b.isActiveAndEnabled) continue;
                if (startFirst)
                {
                    // The Start pass only starts: a behaviour gets Start once, before its first Update.
                    if (b.m_started) continue;
                    b.m_started = true;
                    if (Call(b, "Start") is IEnumerator routine && b && b is MonoBehaviour mb) StartCoroutine(mb, routine);
                    continue;
                }
                if (b.m_started) Call(b, message);
            }
        }

        /// <summary>Runs one frame: finished operations' completed, Start, Update, Invoke, coroutines, LateUpdate, OnGUI, end of frame, Destroy.</summary>
        public static void RunFrame()
        {
            Time.BeginFrame();
            try { FrameStarting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            StepOperations();
            CallEach("Start", true);
            CallEach("Update", false);
            StepInvokes();
            StepCoroutines(false);
            CallEach("LateUpdate", false);
            CallEach("OnGUI", false);
            try { FrameEnded?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            StepCoroutines(true);
            ProcessDestroyQueue();
        }

        static void ProcessDestroyQueue()
        {
            var now = Time.timeAsDouble;
            foreach (var entry in s_destroyQueue.ToArray())
            {
                if (entry.at > now) continue;
                s_destroyQueue.Remove(entry);
                if (entry.obj) entry.obj.DestroyNow();
            }
        }

        /// <summary>Sends OnApplicationQuit to every behaviour and raises Application.quitting, once; Application.Quit asks for it.</summary>
        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            Broadcast("OnApplicationQuit");
            try { Application.RaiseQuitting(); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
