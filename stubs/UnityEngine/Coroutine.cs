// Stand-in for Unity: coroutines and the yield instructions they wait on, stepped once a frame by EngineLoop.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A Coroutine steps a stack of enumerators. A yielded IEnumerator is pushed and run in the
    /// same step, WaitForSeconds waits on Time.time, WaitForEndOfFrame moves it to the end-of-frame
    /// pass, a running Coroutine is awaited, and anything else resumes it in a later frame. An
    /// exception is logged and ends it, as does its owner's destruction or deactivation.
    /// </summary>
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Waits on the real clock: a nested routine that yields each frame until the time has passed.
    public sealed class WaitForSecondsRealtime : IEnumerator
    {
        private readonly float m_until;

        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }

        public object Current { get { return null; } }

        public bool MoveNext() { return Time.realtimeSinceStartup < m_until; }

        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private float m_waitUntil = -1f;
        private Coroutine m_waitFor;
        private bool m_waitEndOfFrame;
        private int m_lastStepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            Root = routine;
            m_stack.Push(routine);
        }

        internal IEnumerator Root { get; }
        internal bool Done { get; private set; }

        internal void Stop()
        {
            Done = true;
            m_stack.Clear();
            m_owner.m_coroutines.Remove(this);
        }

        // True when the coroutine is due to run this frame (endOfFrame: the pass after OnGUI).
        internal bool IsDue(bool endOfFrame)
        {
            if (Done) return false;
            if (!endOfFrame && m_lastStepFrame == Time.frameCount) return false;
            if (m_owner.m_destroyed || m_owner.gameObject == null || !m_owner.gameObject.activeInHierarchy)
            {
                Stop();
                return false;
            }
            if (m_waitEndOfFrame != endOfFrame) return false;
            if (m_waitFor != null && !m_waitFor.Done) return false;
            if (m_waitUntil >= 0f && Time.time < m_waitUntil) return false;
            return true;
        }

        internal void Step()
        {
            if (Done) return;
            m_lastStepFrame = Time.frameCount;
            m_waitUntil = -1f;
            m_waitFor = null;
            m_waitEndOfFrame = false;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait) m_waitUntil = Time.time + wait.m_Seconds;
                else if (current is WaitForEndOfFrame) m_waitEndOfFrame = true;
                else if (current is Coroutine other && !other.Done) m_waitFor = other;
                return;
            }
            Done = true;
            m_owner.m_coroutines.Remove(this);
        }
    }
}
