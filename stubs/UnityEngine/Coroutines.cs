// Engine stand-in (not Unity): what a coroutine may yield; EngineHost resumes them frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Defines the values a coroutine may yield, which EngineHost checks once a frame before it
    /// resumes the coroutine. Custom instructions are polled through keepWaiting.
    /// WaitForSecondsRealtime sets its deadline the first time it is polled, and clears it again
    /// when the wait ends.
    /// </summary>
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal int m_waitFrame;
        internal double m_waitUntil;
        internal bool m_done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0) m_until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_until) return true;
                m_until = -1;
                return false;
            }
        }
        public override void Reset() { m_until = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    /// <summary>An operation that a coroutine can wait for (a web request, a resource load).</summary>
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_completed;
        bool m_completedRaised;
        public virtual bool isDone { get; internal set; }
        /// <summary>
        /// In this stub, progress is only ever 0 or 1, following isDone, while Unity's operations
        /// also report values in between.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { m_completed += value; if (m_completedRaised) value(this); }
            remove { m_completed -= value; }
        }
        /// <summary>Raises <see cref="completed"/> once; the engine calls it on the main thread when the operation ends.</summary>
        protected internal void RaiseCompleted()
        {
            if (m_completedRaised) return;
            m_completedRaised = true;
            m_completed?.Invoke(this);
        }
    }
}
