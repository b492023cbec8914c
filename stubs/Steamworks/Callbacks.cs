// Stand-in for Steam (the Steamworks.NET API): Callback<T> and CallResult<T>, delivered by SteamAPI.RunCallbacks.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private readonly DispatchDelegate func;
        private bool registered;

        private Callback(DispatchDelegate func) { this.func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            Callback<T> callback = new Callback<T>(func);
            callback.registered = true;
            CallbackQueue.Register(typeof(T), callback, callback.Dispatch);
            return callback;
        }

        public void Unregister()
        {
            registered = false;
            CallbackQueue.Unregister(typeof(T), this);
        }

        private void Dispatch(object value) { if (registered && func != null) func((T)value); }
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate func;
        private ulong call;

        private CallResult(APIDispatchDelegate func) { this.func = func; }

        public static CallResult<T> Create(APIDispatchDelegate func = null) { return new CallResult<T>(func); }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            // A CallResult with no handler is accepted here and its result is dropped.
            // Steamworks.NET's Set throws when no function was given to either Create or Set.
            if (func != null) this.func = func;
            if (call != 0) CallbackQueue.CancelResult(call);
            call = hAPICall.m_SteamAPICall;
            if (call != 0) CallbackQueue.WaitForResult(call, Complete);
        }

        public void Cancel()
        {
            if (call != 0) CallbackQueue.CancelResult(call);
            call = 0;
        }

        private void Complete(object value, bool ioFailure)
        {
            call = 0;
            if (func != null) func((T)value, ioFailure);
        }
    }

    // Callbacks raised by this process wait here until SteamAPI.RunCallbacks delivers them.
    internal static class CallbackQueue
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<Type, List<KeyValuePair<object, Action<object>>>> listeners =
            new Dictionary<Type, List<KeyValuePair<object, Action<object>>>>();
        private static readonly Queue<object> raised = new Queue<object>();
        private static readonly Dictionary<ulong, Action<object, bool>> waiting = new Dictionary<ulong, Action<object, bool>>();
        private static readonly Queue<KeyValuePair<ulong, object>> results = new Queue<KeyValuePair<ulong, object>>();
        private static ulong nextCall = 1;

        internal static void Register(Type type, object callback, Action<object> dispatch)
        {
            lock (sync)
            {
                List<KeyValuePair<object, Action<object>>> list;
                if (!listeners.TryGetValue(type, out list)) listeners[type] = list = new List<KeyValuePair<object, Action<object>>>();
                list.Add(new KeyValuePair<object, Action<object>>(callback, dispatch));
            }
        }

        internal static void Unregister(Type type, object callback)
        {
            lock (sync)
            {
                List<KeyValuePair<object, Action<object>>> list;
                if (listeners.TryGetValue(type, out list)) list.RemoveAll(entry => entry.Key == callback);
            }
        }

        internal static void Raise(object value)
        {
            lock (sync) raised.Enqueue(value);
        }

        // Starts an asynchronous call whose result is delivered on the next RunCallbacks.
        internal static SteamAPICall_t Complete(object value)
        {
            lock (sync)
            {
                ulong call = nextCall++;
                results.Enqueue(new KeyValuePair<ulong, object>(call, value));
                return new SteamAPICall_t(call);
            }
        }

        internal static void WaitForResult(ulong call, Action<object, bool> done)
        {
            lock (sync) waiting[call] = done;
        }

        internal static void CancelResult(ulong call)
        {
            lock (sync) waiting.Remove(call);
        }

        // Delivers what was raised before this call; what the handlers raise waits for the next one.
        internal static void Deliver()
        {
            List<KeyValuePair<Action<object, bool>, object>> calls = new List<KeyValuePair<Action<object, bool>, object>>();
            List<KeyValuePair<Action<object>, object>> callbacks = new List<KeyValuePair<Action<object>, object>>();
            lock (sync)
            {
                while (results.Count > 0)
                {
                    KeyValuePair<ulong, object> result = results.Dequeue();
                    Action<object, bool> done;
                    if (waiting.TryGetValue(result.Key, out done))
                    {
                        waiting.Remove(result.Key);
                        calls.Add(new KeyValuePair<Action<object, bool>, object>(done, result.Value));
                    }
                }
                while (raised.Count > 0)
                {
                    object value = raised.Dequeue();
                    List<KeyValuePair<object, Action<object>>> list;
                    if (!listeners.TryGetValue(value.GetType(), out list)) continue;
                    foreach (KeyValuePair<object, Action<object>> entry in list)
                        callbacks.Add(new KeyValuePair<Action<object>, object>(entry.Value, value));
                }
            }
            // bIOFailure is always false here, while Steam passes true when the call's result
            // could not be retrieved.
            foreach (KeyValuePair<Action<object, bool>, object> call in calls) Run(() => call.Key(call.Value, false));
            foreach (KeyValuePair<Action<object>, object> callback in callbacks) Run(() => callback.Key(callback.Value));
        }

        // A handler that throws is reported and the others still run.
        private static void Run(Action handler)
        {
            try { handler(); }
            catch (Exception error) { Console.Error.WriteLine("[Steam stand-in] callback failed: " + error); }
        }
    }
}
