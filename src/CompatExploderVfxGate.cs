/*
 * Filters exploder VFX events on both ends of the network using three fixed-size ring buffers that
 * hold the only state. Before sending, TryAcceptSend checks the frame, claims the source for
 * ExploderBlast, applies a burst cap of 6 sends per 50 ms and drops repeats within 40 ms that
 * share the effect hash and quantized position. On receipt, TryAcceptReceive drops frames whose
 * (OwnerSlot, Sequence) pair is among the last 64 accepted. The ownership ring lets the first
 * owner kind that claims a source key keep it for 250 ms after its last use, so the other kind is
 * suppressed. Clear resets all three rings.
 */
using System;

namespace EtgMultiplayer
{
    /// <summary>Sender/receiver dedup and source ownership tracking for exploder VFX events.</summary>
    public sealed class CompatExploderVfxGate
    {
        public const uint SenderDedupWindowMs = 40;
        public const uint OwnershipWindowMs = 250;
        public const uint SenderBurstWindowMs = 50;
        public const int SenderBurstMaxPerWindow = 6;

        private const int SenderRingSize = 16;
        private const int ReceiverRingSize = 64;
        private const int OwnershipRingSize = 32;

        /// <summary>
        /// Entries are overwritten round-robin at the cursor and are never removed, so an old entry
        /// stays until its slot is reused.
        /// </summary>
        private struct SenderDedupEntry
        {
            public bool Valid;
            public uint EffectHash;
            public int QX;
            public int QY;
            public int QRadius;
            public uint TimestampMs;
        }

        private struct ReceiverDedupEntry
        {
            public bool Valid;
            public byte OwnerSlot;
            public uint Sequence;
        }

        private struct SourceClaimEntry
        {
            public bool Valid;
            public int SourceKey;
            public CompatVfxEventOwner Owner;
            public uint TimestampMs;
        }

        private readonly SenderDedupEntry[] senderRing = new SenderDedupEntry[SenderRingSize];
        private int senderCursor;
        private bool senderBurstActive;
        private uint senderBurstWindowStartMs;
        private int senderBurstWindowCount;

        private readonly ReceiverDedupEntry[] receiverRing = new ReceiverDedupEntry[ReceiverRingSize];
        private int receiverCursor;

        private readonly SourceClaimEntry[] ownershipRing = new SourceClaimEntry[OwnershipRingSize];
        private int ownershipCursor;

        public static CompatVfxEventOwner ResolveEventOwner(bool hasExplosion)
        {
            return hasExplosion
                ? CompatVfxEventOwner.ExploderBlast
                : CompatVfxEventOwner.ProjectileHitOrDeath;
        }

        /// <summary>
        /// Key 0 and owner None are accepted without being recorded, so they can never block a
        /// later claim.
        /// </summary>
        public bool TryClaimSourceOwner(int sourceKey, CompatVfxEventOwner owner, uint nowMs)
        {
            if (sourceKey == 0) return true;
            if (owner == CompatVfxEventOwner.None) return true;
            for (int i = 0; i < OwnershipRingSize; i++)
            {
                if (!ownershipRing[i].Valid) continue;
                if (ownershipRing[i].SourceKey != sourceKey) continue;
                // The unsigned subtraction gives correct elapsed time across counter wraparound,
                // and a timestamp later than nowMs produces a huge value, so the entry counts as
                // expired.
                if (nowMs - ownershipRing[i].TimestampMs > OwnershipWindowMs) continue;
                if (ownershipRing[i].Owner != owner) return false;
                // A successful re-claim refreshes the timestamp, so a source used steadily keeps
                // its owner for longer than 250 ms.
                ownershipRing[i].TimestampMs = nowMs;
                return true;
            }
            // A new claim overwrites the slot at the cursor even if that slot is still live, so
            // more than 32 live sources push out the oldest claims.
            ownershipRing[ownershipCursor].Valid = true;
            ownershipRing[ownershipCursor].SourceKey = sourceKey;
            ownershipRing[ownershipCursor].Owner = owner;
            ownershipRing[ownershipCursor].TimestampMs = nowMs;
            ownershipCursor = (ownershipCursor + 1) % OwnershipRingSize;
            return true;
        }

        /// <summary>
        /// Unlike TryClaimSourceOwner this only reads the ring, so it never refreshes or creates a
        /// claim.
        /// </summary>
        public bool IsSourceOwnedBy(int sourceKey, CompatVfxEventOwner owner, uint nowMs)
        {
            if (sourceKey == 0) return false;
            if (owner == CompatVfxEventOwner.None) return false;
            for (int i = 0; i < OwnershipRingSize; i++)
            {
                if (!ownershipRing[i].Valid) continue;
                if (ownershipRing[i].SourceKey != sourceKey) continue;
                if (nowMs - ownershipRing[i].TimestampMs > OwnershipWindowMs) continue;
                return ownershipRing[i].Owner == owner;
            }
            return false;
        }

        public bool ShouldSuppressCapture(
            bool isShadowPlayer,
            bool isShadowProjectile,
            int shadowActionDepth,
            int shadowEffectDepth,
            int replayDepth,
            bool ownedByDedicatedChannel,
            int sourceKey,
            uint nowMs,
            out CompatExploderSuppressReason reason)
        {
            // Checks run in a fixed order and the first match sets the reason; the ownership
            // lookup runs last.
            if (isShadowPlayer) { reason = CompatExploderSuppressReason.ShadowPlayer; return true; }
            if (isShadowProjectile) { reason = CompatExploderSuppressReason.ShadowProjectile; return true; }
            if (shadowActionDepth > 0) { reason = CompatExploderSuppressReason.ShadowActionDepth; return true; }
            if (shadowEffectDepth > 0) { reason = CompatExploderSuppressReason.ShadowEffectDepth; return true; }
            if (replayDepth > 0) { reason = CompatExploderSuppressReason.ReplayReentrant; return true; }
            if (ownedByDedicatedChannel) { reason = CompatExploderSuppressReason.DedicatedChannel; return true; }
            // A source claimed by ProjectileHitOrDeath within the window suppresses the exploder
            // capture.
            if (sourceKey != 0 && IsSourceOwnedBy(sourceKey, CompatVfxEventOwner.ProjectileHitOrDeath, nowMs))
            {
                reason = CompatExploderSuppressReason.OwnedByPr18;
                return true;
            }
            reason = CompatExploderSuppressReason.None;
            return false;
        }

        public bool TryAcceptSend(
            ref CompatExploderVfxWire.Frame frame,
            int sourceKey,
            uint nowMs,
            out CompatExploderSuppressReason reason)
        {
            if (!CompatExploderVfxWire.ValidFrame(ref frame))
            {
                reason = CompatExploderSuppressReason.InvalidFrame;
                return false;
            }
            // The ownership claim is recorded or refreshed before the burst and duplicate checks,
            // so it stays even when this send is later refused.
            if (sourceKey != 0 && !TryClaimSourceOwner(sourceKey, CompatVfxEventOwner.ExploderBlast, nowMs))
            {
                reason = CompatExploderSuppressReason.OwnedByPr18;
                return false;
            }
            // Re-open a fresh burst window once the previous one has expired, then enforce the cap.
            if (!senderBurstActive || (nowMs - senderBurstWindowStartMs) >= SenderBurstWindowMs)
            {
                senderBurstActive = true;
                senderBurstWindowStartMs = nowMs;
                senderBurstWindowCount = 0;
            }
            if (senderBurstWindowCount >= SenderBurstMaxPerWindow)
            {
                reason = CompatExploderSuppressReason.DuplicateEvent;
                return false;
            }
            // Positions and radius are quantized to 1/16 unit with Math.Round, which rounds
            // midpoints to even. Example: X 10.03 gives 160, X 10.04 gives 161, so they do not
            // count as duplicates.
            int qX = (int)Math.Round(frame.X * 16f);
            int qY = (int)Math.Round(frame.Y * 16f);
            int qRadius = (int)Math.Round(frame.Radius * 16f);
            // A match needs a live entry under 40 ms old with the same hash and all three
            // quantized values equal.
            for (int i = 0; i < SenderRingSize; i++)
            {
                if (!senderRing[i].Valid) continue;
                if (nowMs - senderRing[i].TimestampMs > SenderDedupWindowMs) continue;
                if (senderRing[i].EffectHash != frame.EffectHash) continue;
                if (senderRing[i].QX != qX) continue;
                if (senderRing[i].QY != qY) continue;
                if (senderRing[i].QRadius != qRadius) continue;
                reason = CompatExploderSuppressReason.DuplicateEvent;
                return false;
            }
            senderRing[senderCursor].Valid = true;
            senderRing[senderCursor].EffectHash = frame.EffectHash;
            senderRing[senderCursor].QX = qX;
            senderRing[senderCursor].QY = qY;
            senderRing[senderCursor].QRadius = qRadius;
            senderRing[senderCursor].TimestampMs = nowMs;
            senderCursor = (senderCursor + 1) % SenderRingSize;
            // Only accepted sends count toward the burst cap.
            senderBurstWindowCount++;
            reason = CompatExploderSuppressReason.None;
            return true;
        }

        public bool TryAcceptReceive(
            ref CompatExploderVfxWire.Frame frame,
            byte localSlot,
            bool skipOwnSlot,
            out CompatExploderSuppressReason reason)
        {
            if (!CompatExploderVfxWire.ValidFrame(ref frame))
            {
                reason = CompatExploderSuppressReason.InvalidFrame;
                return false;
            }
            // Own-slot filtering applies only when skipOwnSlot is set, and own-slot frames are not
            // recorded.
            if (skipOwnSlot && frame.OwnerSlot == localSlot)
            {
                reason = CompatExploderSuppressReason.OwnSlot;
                return false;
            }
            // Receive dedup has no time window: a pair counts as seen until 64 later accepted
            // frames have overwritten it.
            for (int i = 0; i < ReceiverRingSize; i++)
            {
                if (!receiverRing[i].Valid) continue;
                if (receiverRing[i].OwnerSlot != frame.OwnerSlot) continue;
                if (receiverRing[i].Sequence != frame.Sequence) continue;
                reason = CompatExploderSuppressReason.DuplicateEvent;
                return false;
            }
            receiverRing[receiverCursor].Valid = true;
            receiverRing[receiverCursor].OwnerSlot = frame.OwnerSlot;
            receiverRing[receiverCursor].Sequence = frame.Sequence;
            receiverCursor = (receiverCursor + 1) % ReceiverRingSize;
            reason = CompatExploderSuppressReason.None;
            return true;
        }

        public void Clear()
        {
            Array.Clear(senderRing, 0, senderRing.Length);
            senderCursor = 0;
            senderBurstActive = false;
            senderBurstWindowStartMs = 0;
            senderBurstWindowCount = 0;
            Array.Clear(receiverRing, 0, receiverRing.Length);
            receiverCursor = 0;
            Array.Clear(ownershipRing, 0, ownershipRing.Length);
            ownershipCursor = 0;
        }
    }
}
