/*
 * Gives each fired projectile, keyed by instance id, a nonzero event key and an emitted mask, and
 * stamps each accepted impact with a sequence number shared by all projectiles. At most 512
 * projectiles are tracked; past that, the one first recorded in ring order is evicted.
 */
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Host-side implementation-private state for W60 citation keys. Remote
    /// payload decorations deliberately do not enter it.
    /// </summary>
    internal sealed class CompatProjectileImpactVfxSenderState
    {
        internal const int MaxTrackedProjectiles = 512;
        private readonly Dictionary<int, TrackedEntry> tracked =
            new Dictionary<int, TrackedEntry>(MaxTrackedProjectiles);
        private readonly int[] ringKeys = new int[MaxTrackedProjectiles];
        private int ringCursor;
        private uint nextEventKey;
        private uint nextSequence;

        private struct TrackedEntry
        {
            internal uint EventKey;
            internal byte EmittedMask;
        }

        internal int TrackedCount { get { return tracked.Count; } }

        internal bool TryRecord(
            int projectileInstanceId, byte kind, byte flags,
            out uint eventKey, out uint sequence)
        {
            // Outputs are zeroed so every refusal leaves key and sequence at 0, which the wire
            // validator rejects.
            eventKey = 0; sequence = 0;
            if (!CompatProjectileImpactVfxKind.IsValid(kind)) return false;
            TrackedEntry entry;
            bool existingProjectile = tracked.TryGetValue(projectileInstanceId, out entry);
            if (!existingProjectile)
            {
                if (tracked.Count >= MaxTrackedProjectiles)
                {
                    // Evict by ring order so stale permanent citations cannot block
                    // observation of newly fired projectiles after 512 firings.
                    int evicted = ringKeys[ringCursor];
                    tracked.Remove(evicted);
                }
                // Both counters skip 0 on wraparound, keeping 0 free as the invalid value.
                if (++nextEventKey == 0) nextEventKey = 1;
                entry.EventKey = nextEventKey;
                entry.EmittedMask = 0;
                ringKeys[ringCursor] = projectileInstanceId;
                ringCursor = (ringCursor + 1) % MaxTrackedProjectiles;
            }

            byte mask = entry.EmittedMask;
            // A refused impact stores nothing in tracked and takes no sequence number.
            if (!CompatProjectileImpactVfxRules.CanEmitAndMark(ref mask, kind, flags))
            {
                return existingProjectile && false;
            }
            entry.EmittedMask = mask;
            tracked[projectileInstanceId] = entry;
            // The sequence advances only for accepted impacts, so a receiver comparing it against
            // the last one it saw treats every accepted impact as newer.
            if (++nextSequence == 0) nextSequence = 1;
            eventKey = entry.EventKey; sequence = nextSequence;
            return true;
        }

        internal void ForgetProjectile(int projectileInstanceId)
        {
            tracked.Remove(projectileInstanceId);
            // Subsequent lookups get a fresh stamp if Unity reuses this id.
        }

        internal void Clear()
        {
            tracked.Clear();
            ringCursor = 0;
        }
    }
}
