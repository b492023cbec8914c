/*
 * Filters incoming impact-effect events from remote slots: each slot keeps the origin binding and
 * last sequence it accepted, and each (slot, event key) pair keeps an emitted mask, capped at 512
 * entries by a FIFO ring. TryAccept writes state only once every check passes; ClearSlot drops one
 * slot's history and Clear drops all of it.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Receiver-private identity and claim state. Memory is capped at 512
    /// entries in total through FIFO ring replacement.
    /// </summary>
    internal sealed class CompatProjectileImpactVfxReceiverState
    {
        internal const int MaxTrackedEvents = 512;
        private struct SlotSequenceState
        {
            internal uint OriginBinding;
            internal uint LastSequence;
            internal bool HasBinding;
        }

        private readonly SlotSequenceState[] slotStates = new SlotSequenceState[CompatProjectileImpactVfxWire.MaxSlot + 1];
        private readonly Dictionary<ulong, byte> seenMasks = new Dictionary<ulong, byte>(512);
        private readonly ulong[] ringKeys = new ulong[512];
        private int ringCursor;

        internal int TrackedKeyCount { get { return seenMasks.Count; } }

        /// <summary>
        /// Slot goes in the high 32 bits and the event key in the low; since validated event keys
        /// are nonzero, a key of 0 marks an empty ring entry.
        /// </summary>
        private static ulong MakeKey(byte slot, uint projectileEventKey)
        {
            return (((ulong)slot) << 32) | projectileEventKey;
        }

        internal bool TryAccept(
            byte localSlot, uint originBinding, ref CompatProjectileImpactVfxEvent ev)
        {
            // Events claiming the receiver's own slot are refused.
            if (ev.Slot == localSlot || ev.Slot > CompatProjectileImpactVfxWire.MaxSlot) return false;
            if (!CompatProjectileImpactVfxWire.IsEventValid(ref ev)) return false;

            SlotSequenceState state = slotStates[ev.Slot];
            // The signed difference handles wraparound: last 0xFFFFFFFF then 1 gives 2 and is
            // accepted, while a repeat gives 0 and is refused. A new origin binding skips this
            // check and restarts the sequence.
            if (state.HasBinding && state.OriginBinding == originBinding
                && unchecked((int)(ev.Sequence - state.LastSequence)) <= 0)
            {
                return false; // same-bind late/duplicate
            }

            ulong key = MakeKey(ev.Slot, ev.ProjectileEventKey);
            byte mask;
            bool existing = seenMasks.TryGetValue(key, out mask);
            // The rules helper decides from the stored mask, kind and flags and may update the
            // mask by ref; on refusal nothing is stored.
            if (!CompatProjectileImpactVfxRules.CanEmitAndMark(ref mask, ev.Kind, ev.Flags))
            {
                return false;
            }
            if (!existing)
            {
                // Only a new key takes a ring slot; at capacity the oldest ring key is removed
                // from the dictionary first.
                if (seenMasks.Count >= MaxTrackedEvents)
                {
                    ulong evicted = ringKeys[ringCursor];
                    seenMasks.Remove(evicted);
                }
                ringKeys[ringCursor] = key;
                ringCursor = (ringCursor + 1) % MaxTrackedEvents;
            }
            seenMasks[key] = mask;

            state.HasBinding = true;
            state.OriginBinding = originBinding;
            state.LastSequence = ev.Sequence;
            slotStates[ev.Slot] = state;
            return true;
        }

        internal void ClearSlot(int slot)
        {
            if (slot < 0 || slot > CompatProjectileImpactVfxWire.MaxSlot) return;
            slotStates[slot] = new SlotSequenceState();
            for (int i = 0; i < MaxTrackedEvents; i++)
            {
                ulong key = ringKeys[i];
                if (key != 0 && (int)(key >> 32) == slot)
                {
                    seenMasks.Remove(key);
                    ringKeys[i] = 0;
                }
            }
        }

        internal void Clear()
        {
            for (int i = 0; i < slotStates.Length; i++) slotStates[i] = new SlotSequenceState();
            seenMasks.Clear();
            Array.Clear(ringKeys, 0, ringKeys.Length);
            ringCursor = 0;
        }
    }
}
