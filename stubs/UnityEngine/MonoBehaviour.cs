// Stand-in for Unity: MonoBehaviour, the script base class, with coroutines and delayed calls run by EngineLoop.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity, which refuses and logs an error on an inactive GameObject, this stub
            // starts the coroutine regardless.
            if (routine == null) return null;
            Coroutine c = new Coroutine(this, routine);
            m_coroutines.Add(c);
            EngineLoop.RegisterCoroutine(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in m_coroutines.ToArray())
            {
                if (c.Root == routine) c.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_coroutines.ToArray()) c.Stop();
        }

        public void Invoke(string methodName, float time)
        {
            EngineLoop.ScheduleInvoke(this, methodName, time);
        }
    }
}
