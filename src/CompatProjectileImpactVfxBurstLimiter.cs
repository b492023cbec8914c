/*
 * Rate-limits projectile impact effects locally with two checks in Allow: a fixed time window that
 * admits at most maxPerWindow effects, then a 16-slot ring of recent accepted effects that drops a
 * repeat of the same gun, kind and grid cell inside the coalesce interval. Only accepted calls
 * enter the ring and raise the window count; Clear resets both.
 */
using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Deterministic fixed local budget. W60 source-event citations are not a
    /// valid limiter key and are deliberately absent from this API.
    /// </summary>
    internal sealed class CompatProjectileImpactVfxBurstLimiter
    {
        internal const float CellSize = 2f;
        internal const float SpatialCoalesceSeconds = 0.04f;
        internal const float WindowSeconds = 0.05f;
        internal const int RingCapacity = 16;

        private struct Slot
        {
            internal ushort WireGunId;
            internal byte Kind;
            internal int CellX;
            internal int CellY;
            internal float At;
            internal bool Active;
        }

        private readonly Slot[] ring = new Slot[RingCapacity];
        private int cursor, windowCount;
        private float windowStart = float.NegativeInfinity;
        /// <summary>
        /// Clamped to at least 1 by the constructor, so zero or negative tuning still lets one
        /// effect through per window.
        /// </summary>
        private readonly int maxPerWindow;

        /// <summary>
        /// Tuning: the plug-in's sender allows 6 effects a window.
        /// </summary>
        internal CompatProjectileImpactVfxBurstLimiter() : this(6) { }

        internal CompatProjectileImpactVfxBurstLimiter(int maxPerWindow)
        {
            this.maxPerWindow = maxPerWindow > 0 ? maxPerWindow : 1;
        }

        internal bool Allow(
            float now, ushort wireGunId, byte kind, float posX, float posY)
        {
            if (float.IsNaN(now) || float.IsInfinity(now)) return false;
            // The window restarts on the first call, when time runs backwards, or once 0.05 s has
            // passed; e.g. start 1.00 and now 1.05 opens a new window with a count of 0.
            if (windowStart == float.NegativeInfinity
                || now < windowStart
                || now - windowStart >= WindowSeconds)
            {
                windowStart = now;
                windowCount = 0;
            }
            if (windowCount >= maxPerWindow) return false;

            // Floor keeps negative positions in their own cell: x = -0.1 gives cell -1 and x = 3.9
            // gives cell 1, so each cell is 2 units square.
            int cellX = (int)Math.Floor(posX / CellSize);
            int cellY = (int)Math.Floor(posY / CellSize);
            for (int i = 0; i < RingCapacity; i++)
            {
                Slot s = ring[i];
                // Same gun, kind and cell within the coalesce window collapses.
                if (s.Active && s.WireGunId == wireGunId && s.Kind == kind
                    && s.CellX == cellX && s.CellY == cellY
                    && now >= s.At && now - s.At < SpatialCoalesceSeconds)
                {
                    return false;
                }
            }

            // The oldest slot is overwritten, so only the last 16 accepted effects can cause a
            // coalesce.
            ring[cursor] = new Slot
            {
                WireGunId = wireGunId, Kind = kind,
                CellX = cellX, CellY = cellY, At = now, Active = true
            };
            cursor = (cursor + 1) % RingCapacity;
            windowCount++;
            return true;
        }

        internal void Clear()
        {
            Array.Clear(ring, 0, ring.Length);
            cursor = 0;
            windowStart = float.NegativeInfinity;
            windowCount = 0;
        }
    }
}
