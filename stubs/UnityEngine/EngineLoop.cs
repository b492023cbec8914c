// Stand-in for Unity: the engine's frame loop. EngineLoop is this stand-in's hook for the host program
// (stubs/GameHost), which calls RunFrame about 60 times a second and Quit when it ends.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private sealed class PendingDestroy
        {
            internal Object Target;
            internal float At;
        }

        private sealed class PendingInvoke
        {
            internal MonoBehaviour Target;
            internal string Method;
            internal float At;
        }

        private static readonly List<PendingDestroy> s_destroys = new List<PendingDestroy>();
        private static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static bool s_quit;

        // Advances time by deltaTime and runs one frame: Start, Update, delayed calls, coroutines, LateUpdate,
        // the render callbacks, OnGUI, end-of-frame coroutines, then the destroys that are due.
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();

            List<MonoBehaviour> live = LiveBehaviours();
            foreach (MonoBehaviour b in live)
            {
                if (b.m_started || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                Messages.Send(b, "Start");
            }
            SendToStarted(live, "Update");
            RunInvokes();
            RunCoroutines(false);
            SendToStarted(LiveBehaviours(), "LateUpdate");
            Guarded(Application.RaiseBeforeRender);
            Guarded(Camera.RaiseRenderCallbacks);
            GUI.RunFrame(() => SendToStarted(LiveBehaviours(), "OnGUI"));
            RunCoroutines(true);
            RunDestroys(false);
            Input.EndFrame();
        }

        // A callback's exception is logged and the frame goes on, as in the engine.
        private static void Guarded(System.Action step)
        {
            try
            {
                step();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        // Sends OnApplicationQuit to every live behaviour, then destroys every object (OnDisable, OnDestroy).
        public static void Quit()
        {
            if (s_quit) return;
            s_quit = true;
            foreach (MonoBehaviour b in LiveBehaviours()) Messages.Send(b, "OnApplicationQuit");
            foreach (GameObject go in GameObject.AllObjects())
            {
                if (!go.m_destroyed && go.transform.parent == null) go.DestroyNow();
            }
            RunDestroys(true);
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.AllObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.ComponentList())
                {
                    if (c is MonoBehaviour mb && !mb.m_destroyed) list.Add(mb);
                }
            }
            return list;
        }

        // Behaviours added during the frame wait for their Start at the next frame.
        private static void SendToStarted(List<MonoBehaviour> list, string message)
        {
            foreach (MonoBehaviour b in list)
            {
                if (b.m_started && b.isActiveAndEnabled) Messages.Send(b, message);
            }
        }

        internal static void RegisterCoroutine(Coroutine c) { s_coroutines.Add(c); }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.IsDue(endOfFrame)) c.Step();
            }
            s_coroutines.RemoveAll(c => c.Done);
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            s_destroys.Add(new PendingDestroy { Target = target, At = Time.time + delay });
        }

        private static void RunDestroys(bool all)
        {
            foreach (PendingDestroy d in s_destroys.ToArray())
            {
                if (!all && d.At > Time.time) continue;
                s_destroys.Remove(d);
                if (!d.Target.m_destroyed) d.Target.DestroyNow();
            }
        }

        internal static void ScheduleInvoke(MonoBehaviour target, string method, float delay)
        {
            s_invokes.Add(new PendingInvoke { Target = target, Method = method, At = Time.time + delay });
        }

        private static void RunInvokes()
        {
            foreach (PendingInvoke i in s_invokes.ToArray())
            {
                if (i.Target.m_destroyed)
                {
                    s_invokes.Remove(i);
                    continue;
                }
                if (i.At > Time.time || !i.Target.isActiveAndEnabled) continue;
                s_invokes.Remove(i);
                Messages.Send(i.Target, i.Method);
            }
        }
    }
}
