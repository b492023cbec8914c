using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Eases visible position corrections: the gap between where an object
    /// was drawn and its exact position is added to its transform only while
    /// the main camera renders, and decays with a 45 ms half-life.
    /// </summary>
    internal static class DrawSmoothing
    {
        // Corrections this large are jumps: the offset is dropped, not eased.
        private const float MaxHop = 1.5f;
        // Projectiles keep only small corrections, clamped to this length.
        internal const float ProjectileMaxHop = 0.125f;
        // Half-life of the offset's decay, in seconds.
        private const float HalfLife = 0.045f;

        /// <summary>
        /// The camera callbacks are added once and never removed.
        /// </summary>
        private static bool hooked;

        private sealed class Entry
        {
            public Transform T;
            public Vector3 Off;   // draw = exact + Off
            /// <summary>
            /// The exact amount added in PutOn. TakeOff subtracts this, not Off, which may have
            /// changed in between.
            /// </summary>
            public Vector3 Applied;
            public bool On;
        }
        /// <summary>
        /// Keyed by transform instance id.
        /// </summary>
        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        private static readonly List<int> gone = new List<int>();

        /// <summary>Records the gap between where a component was drawn and
        /// where it truly is.</summary>
        public static void Corrected(Component c, Vector2 drawnAt, Vector2 exact)
        {
            if (c == null) return;
            Vector2 d = drawnAt - exact;
            // Gaps under 0.001 units are ignored.
            if (d.sqrMagnitude < 0.000001f) return;
            EnsureHooked();
            Transform t = c.transform;
            int id = t.GetInstanceID();
            Entry e;
            if (!entries.TryGetValue(id, out e)) { e = new Entry(); e.T = t; entries[id] = e; }
            // A new gap adds to any offset still being eased.
            Vector3 total = e.Off + new Vector3(d.x, d.y, 0f);
            Projectile projectile = c as Projectile;
            if (projectile != null)
            {
                // A projectile step of 0.125 or more drops the offset. Otherwise the sum is
                // clamped: Off 0.1 plus a step of 0.1 gives 0.125.
                e.Off = d.magnitude < ProjectileMaxHop ? Vector3.ClampMagnitude(total, ProjectileMaxHop) : Vector3.zero;
                return;
            }
            // A step or a running sum of MaxHop or more is a jump: drop the offset.
            if (d.magnitude < MaxHop && total.magnitude < MaxHop) e.Off = total;
            else e.Off = Vector3.zero;
        }

        public static void Clear(Component c)
        {
            if (c == null) return;
            int id = c.transform.GetInstanceID();
            Entry e;
            if (!entries.TryGetValue(id, out e)) return;
            // If the offset sits on the transform now, it is removed before the entry goes.
            if (e.On) { if (e.T != null) e.T.position -= e.Applied; e.On = false; }
            e.Off = Vector3.zero;
            entries.Remove(id);
        }

        /// <summary>Returns every transform to its exact position and forgets
        /// all offsets.</summary>
        public static void ClearAll()
        {
            TakeOff();
            entries.Clear();
        }

        public static void Tick()
        {
            if (entries.Count == 0) return; // nothing to ease
            // Transforms go back to exact positions before the offsets decay.
            TakeOff();
            // At 60 fps, dt of about 0.0167 s gives k of about 0.77.
            float k = Mathf.Pow(0.5f, Time.unscaledDeltaTime / HalfLife);
            gone.Clear();
            foreach (KeyValuePair<int, Entry> kv in entries)
            {
                Entry e = kv.Value;
                if (e.T == null) { gone.Add(kv.Key); continue; }
                e.Off *= k;
                // Offsets under 0.02 units (squared 0.0004) are dropped with their entry.
                if (e.Off.sqrMagnitude < 0.0004f) { e.Off = Vector3.zero; gone.Add(kv.Key); }
            }
            // Removal is deferred because the dictionary can't change during the foreach.
            for (int i = 0; i < gone.Count; i++) entries.Remove(gone[i]);
        }

        private static void EnsureHooked()
        {
            if (hooked) return;
            hooked = true;
            // Offsets sit on the transforms only while the main camera renders.
            Camera.onPreCull += OnPreCullCamera;
            Camera.onPostRender += OnPostRenderCamera;
        }

        private static void OnPreCullCamera(Camera cam)
        {
            if (cam == Camera.main) PutOn();
        }

        private static void OnPostRenderCamera(Camera cam)
        {
            if (cam == Camera.main) TakeOff();
        }

        private static void PutOn()
        {
            foreach (Entry e in entries.Values)
            {
                // The On check keeps an offset from being added twice before TakeOff.
                if (e.T != null && !e.On && e.Off != Vector3.zero)
                {
                    e.T.position += e.Off; e.Applied = e.Off; e.On = true;
                }
            }
        }

        private static void TakeOff()
        {
            foreach (Entry e in entries.Values)
            {
                if (e.On) { if (e.T != null) e.T.position -= e.Applied; e.On = false; }
            }
        }
    }
}
