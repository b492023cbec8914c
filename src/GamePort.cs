/*
 * Filters and timestamps remote pose samples and keeps per-namespace reliable-transaction
 * receivers. RemotePoseGate checks that a sample belongs to the incarnation, session and binding
 * that its RemotePoseWatermark is bound to, then passes it to the watermark. The watermark orders
 * samples by sequence number and source tick, uses the payload hash to tell duplicates from
 * revisions, tracks floor changes and derives a monotonic render time. It must be bound with Reset
 * before the gate accepts anything. ReliableStreamRegistry maps a key of session, incarnation,
 * floor and domain to a receiver, opens one on first lookup and drops groups of them by wildcard
 * selectors.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using UnityEngine;
using Dungeonator;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using BepInEx;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    // One peer's pose stream: sequence, source clock and floor watermarks.
    public sealed class RemotePoseWatermark
    {
        /// <summary>
        /// Incarnation and session that the stream is bound to; an empty incarnation means unbound.
        /// </summary>
        public Guid Incarnation;
        public WireSessionKey Session;

        /// <summary>
        /// Last applied sequence, meaningful only while HasPoseSeq is set, because 0 is also the
        /// reset value.
        /// </summary>
        public uint PoseSeq;
        public bool HasPoseSeq;
        /// <summary>
        /// Source clock kept in 64 bits through SourceTickCodec.Advance; only its low 32 bits are
        /// compared with incoming ticks.
        /// </summary>
        public ulong SourceMs;
        public bool HasSourceMs;
        /// <summary>
        /// Hash of the last accepted payload, used to tell an exact resend of the current sequence
        /// from a revision.
        /// </summary>
        public uint LastPayloadHash;

        /// <summary>
        /// Render timeline anchor: the local time and source tick of the last stamped sample, plus
        /// the stamp handed out for it.
        /// </summary>
        public float AnchorLocal;
        public uint AnchorTick;
        public float LastStamp;
        public bool HasAnchor;
        public bool HasPosition;
        /// <summary>
        /// True when the last applied sample followed the previous one with no bootstrap or floor
        /// change in between.
        /// </summary>
        public bool Continuous;
        public ushort Floor;
        public bool HasFloor;

        /// <summary>
        /// Diagnostic counters and reasons, reported by Describe.
        /// </summary>
        public ulong AppliedSamples;
        public ulong StaleRejects;
        public ulong DuplicateRejects;
        public ulong NamespaceRejects;
        public ulong Resets;
        public ulong Discontinuities;
        public ulong Revisions;
        public string LastResetReason = "initial";
        public string LastRejectReason = "";

        /// <summary>
        /// Returns false for an empty incarnation even when the stored one is also empty, so an
        /// unbound watermark belongs to nothing.
        /// </summary>
        public bool BelongsTo(Guid incarnation, WireSessionKey session)
        {
            return Incarnation == incarnation && Session.Equals(session)
                && incarnation != Guid.Empty;
        }

        // Binds the stream to a new incarnation and session and clears all
        // sequence, clock and floor state.
        public void Reset(string reason, Guid incarnation, WireSessionKey session)
        {
            Incarnation = incarnation;
            Session = session;
            PoseSeq = 0;
            HasPoseSeq = false;
            LastPayloadHash = 0;
            HasAnchor = false;
            AnchorLocal = 0f;
            AnchorTick = 0;
            LastStamp = 0f;
            SourceMs = 0;
            HasSourceMs = false;
            HasPosition = false;
            Continuous = false;
            Floor = 0;
            HasFloor = false;
            // Diagnostic counters other than Resets are kept, so they accumulate across resets.
            Resets++;
            LastResetReason = reason;
        }

        /// <summary>
        /// Breaks continuity: the position is marked absent until Accept applies a sample and sets
        /// HasPosition again.
        /// </summary>
        public void MarkFloorChange(ushort floor)
        {
            Continuous = false;
            HasPosition = false;
            HasFloor = true;
            Floor = floor;
            Discontinuities++;
        }

        public PoseAcceptResult Accept(
            uint poseSeq,
            uint sourceTick,
            bool hasSourceTick,
            uint payloadHash,
            ushort floor)
        {
            PoseAcceptResult result = new PoseAcceptResult();
            // The first sample after Reset is taken whatever its sequence number.
            if (!HasPoseSeq)
            {
                // The first sample is the bootstrap.
                result.Accepted = true;
                result.Discontinuity = true;
            }
            else if (poseSeq == PoseSeq)
            {
                // A resend of the current sequence on another floor is refused as stale; Accepted
                // stays false from the default result.
                if (HasFloor && floor != Floor)
                {
                    result.Reject = PoseReject.StaleSequence;
                    StaleRejects++;
                    LastRejectReason = "revision-floor-mismatch";
                    return result;
                }
                // The same sequence with the same hash is an exact duplicate.
                if (payloadHash == LastPayloadHash)
                {
                    result.Accepted = false;
                    result.Reject = PoseReject.DuplicateSample;
                    DuplicateRejects++;
                    LastRejectReason = "duplicate-sample";
                    return result;
                }
                // Same floor, new content: a legal revision.
                result.Accepted = true;
                result.SameSampleRevision = true;
                Revisions++;
            }
            else
            {
                // Any other sequence must be reported newer than the current one by
                // SourceTickCodec.IsNewer, or it is rejected as stale.
                if (!SourceTickCodec.IsNewer(poseSeq, PoseSeq))
                {
                    result.Accepted = false;
                    result.Reject = PoseReject.StaleSequence;
                    StaleRejects++;
                    LastRejectReason = "stale-sequence";
                    return result;
                }
                result.Accepted = true;
            }
            // A new sequence whose tick is not newer than the low 32 bits of the stored clock is
            // also stale; revisions skip this check because poseSeq equals PoseSeq, and it does
            // not apply while HasSourceMs is false.
            if (hasSourceTick && HasSourceMs
                && poseSeq != PoseSeq
                && !SourceTickCodec.IsNewer(sourceTick,
                    (uint)(SourceMs & 0xFFFFFFFFu)))
            {
                result.Accepted = false;
                result.Reject = PoseReject.StaleSequence;
                StaleRejects++;
                LastRejectReason = "stale-source-tick";
                return result;
            }
            if (!result.Accepted)
            {
                return result;
            }
            // A new sample on a different known floor marks a discontinuity; revisions were
            // already required to match the floor.
            if (!result.SameSampleRevision && HasFloor && floor != Floor)
            {
                MarkFloorChange(floor);
                result.Discontinuity = true;
            }
            // The hash is stored for revisions too, so repeating the same revision is then
            // rejected as a duplicate.
            LastPayloadHash = payloadHash;
            // A revision changes only the hash; the sequence, clock, counters and continuity stay
            // as they were.
            if (result.SameSampleRevision)
            {
                return result;
            }
            PoseSeq = poseSeq;
            HasPoseSeq = true;
            AppliedSamples++;
            bool monotonicTick = true;
            if (hasSourceTick)
            {
                // If Advance reports the tick as not monotonic while a clock is held, the clock is
                // raised by one so it still moves forward.
                monotonicTick = SourceTickCodec.Advance(ref SourceMs,
                    ref HasSourceMs, sourceTick);
                if (!monotonicTick && HasSourceMs)
                {
                    SourceMs++;
                }
            }
            HasFloor = true;
            Floor = floor;
            HasPosition = true;
            // Continuous is false after the bootstrap or a floor change and true for an ordinary
            // next sample.
            Continuous = !result.Discontinuity;
            return result;
        }

        // Derive this sample's interpolation stamp from the source tick
        // delta. A missing tick uses the local time as the stamp.
        public float NextRenderTime(uint sourceTick, bool hasSourceTick, float localNow)
        {
            // Without a source tick the stamp is simply the local time, and AnchorTick is left
            // unchanged.
            if (!hasSourceTick)
            {
                AnchorLocal = localNow;
                HasAnchor = true;
                LastStamp = localNow;
                return localNow;
            }
            if (!HasAnchor)
            {
                AnchorLocal = localNow;
                AnchorTick = sourceTick;
                HasAnchor = true;
                LastStamp = localNow;
                return localNow;
            }
            // uint subtraction wraps, so a tick earlier than the anchor yields a very large delta,
            // which the 60-second cap then limits.
            uint tickDelta = sourceTick - AnchorTick;
            float scaled = (float)tickDelta * 0.001f;
            // Cap the source advance a single sample may claim; the clamp
            // below keeps the timeline monotonic regardless.
            if (scaled > 60.000004f)
            {
                scaled = 60.000004f;
            }
            float elapsed = localNow - AnchorLocal;
            // The stamp is the later of real time and the anchor plus source time. With an anchor
            // at 10.0 and tickDelta 50, scaled is 0.05, so localNow 10.02 gives 10.05 and localNow
            // 10.10 gives 10.10.
            float candidate = elapsed >= scaled
                ? localNow
                : AnchorLocal + scaled;
            // A stamp that would not move past the last one is pushed one source step beyond it,
            // or 0.001 for a zero delta, so LastStamp 10.05 with scaled 0 gives 10.051.
            if (candidate <= LastStamp)
            {
                candidate = LastStamp
                    + (scaled > 0f ? scaled : 0.001f);
            }
            // The anchor moves to each returned stamp, so every delta is measured from the
            // previous sample rather than the first.
            AnchorLocal = candidate;
            AnchorTick = sourceTick;
            LastStamp = candidate;
            return candidate;
        }

        // Seconds between two millisecond source ticks.
        public float SourceIntervalSeconds(uint newerTick, uint olderTick)
        {
            // uint subtraction wraps, so tick 5 after 0xFFFFFFFE still gives 7, which is 0.007
            // seconds.
            return (float)(newerTick - olderTick) * 0.001f;
        }

        /// <summary>
        /// lastReject is appended only once some reject has set a reason.
        /// </summary>
        public string Describe()
        {
            return "incarnation=" + WireSessionKey.ShortId(Incarnation)
                + " session=" + Session.ToString()
                + " seqApplied=" + AppliedSamples
                + " stale=" + StaleRejects
                + " dup=" + DuplicateRejects
                + " revisions=" + Revisions
                + " resets=" + Resets
                + " discontinuities=" + Discontinuities
                + " lastReset=" + LastResetReason
                + (LastRejectReason.Length > 0 ? " lastReject=" + LastRejectReason : "");
        }
    }

    // Checks incarnation, session and binding before a pose reaches the watermark.
    public sealed class RemotePoseGate
    {
        /// <summary>
        /// The gate owns its watermark; it is bound by calling Watermark.Reset with the incarnation
        /// and session to accept.
        /// </summary>
        public readonly RemotePoseWatermark Watermark =
            new RemotePoseWatermark();
        /// <summary>
        /// Gate-level reject counters; each gate reject also increments Watermark.NamespaceRejects.
        /// </summary>
        public long SessionRejects;
        public long IncarnationRejects;
        public long BindingRejects;

        /// <summary>
        /// Checks run in a fixed order: bound, incarnation, session, binding, then the watermark's
        /// ordering rules; the first failure decides the reject reason.
        /// </summary>
        public PoseAcceptResult Ingest(
            WireSessionKey session,
            Guid incarnation,
            uint originBinding,
            uint expectedBinding,
            uint poseSeq,
            uint sourceTick,
            bool hasSourceTick,
            uint payloadHash,
            ushort floor,
            float localNow,
            out float renderTime)
        {
            PoseAcceptResult result = new PoseAcceptResult();
            renderTime = localNow;
            if (Watermark.Incarnation == Guid.Empty)
            {
                result.Reject = PoseReject.SessionMismatch;
                SessionRejects++;
                Watermark.NamespaceRejects++;
                Watermark.LastRejectReason = "gate-not-bound";
                return result;
            }
            if (!Watermark.Incarnation.Equals(incarnation))
            {
                result.Reject = PoseReject.IncarnationMismatch;
                IncarnationRejects++;
                Watermark.NamespaceRejects++;
                Watermark.LastRejectReason = "incarnation-mismatch";
                return result;
            }
            if (!Watermark.Session.Equals(session))
            {
                result.Reject = PoseReject.SessionMismatch;
                SessionRejects++;
                Watermark.NamespaceRejects++;
                Watermark.LastRejectReason = "session-mismatch";
                return result;
            }
            // An expectedBinding of 0 turns the origin-binding check off; a mismatch reports
            // IncarnationMismatch but is counted in BindingRejects.
            if (expectedBinding != 0 && originBinding != expectedBinding)
            {
                result.Reject = PoseReject.IncarnationMismatch;
                BindingRejects++;
                Watermark.NamespaceRejects++;
                Watermark.LastRejectReason = "binding-mismatch";
                return result;
            }
            result = Watermark.Accept(poseSeq, sourceTick, hasSourceTick,
                payloadHash, floor);
            // A new sample gets a fresh stamp, a revision reuses the last stamp, and any reject
            // keeps the localNow set above.
            if (result.Accepted && !result.SameSampleRevision)
            {
                renderTime = Watermark.NextRenderTime(sourceTick,
                    hasSourceTick, localNow);
            }
            else if (result.Accepted)
            {
                renderTime = Watermark.LastStamp;
            }
            return result;
        }
    }

    /// <summary>
    /// Component holding one float per IEnumerator key; it adds no behavior, and the map is
    /// internal so other code in the assembly can use it directly.
    /// </summary>
    internal sealed class EtgmRadialSlowSources : MonoBehaviour
    {
        internal readonly Dictionary<IEnumerator, float> sources =
            new Dictionary<IEnumerator, float>();
    }

    // Transaction receivers per namespace, created on first use and dropped by
    // selector.
    public sealed class ReliableStreamRegistry
    {
        /// <summary>
        /// Names one transaction namespace; two keys are equal only when all four fields match.
        /// </summary>
        public struct NamespaceKey : IEquatable<NamespaceKey>
        {
            public Guid WireSessionId;
            public Guid Incarnation;
            public ushort Floor;
            public byte Domain;

            public NamespaceKey(Guid wireSessionId, Guid incarnation, ushort floor, byte domain)
            {
                WireSessionId = wireSessionId;
                Incarnation = incarnation;
                Floor = floor;
                Domain = domain;
            }

            /// <summary>
            /// A key is valid only with non-empty session and incarnation ids and a nonzero domain;
            /// floor 0 is allowed.
            /// </summary>
            public bool IsValid
            {
                get { return WireSessionId != Guid.Empty && Incarnation != Guid.Empty && Domain != 0; }
            }

            public bool Equals(NamespaceKey other)
            {
                return WireSessionId.Equals(other.WireSessionId)
                    && Incarnation.Equals(other.Incarnation)
                    && Floor == other.Floor
                    && Domain == other.Domain;
            }

            public override bool Equals(object obj)
            {
                return obj is NamespaceKey && Equals((NamespaceKey)obj);
            }

            /// <summary>
            /// Folds the four fields together by multiplying by 397 and XORing, so keys that differ
            /// only in floor or domain usually hash apart.
            /// </summary>
            public override int GetHashCode()
            {
                int value = WireSessionId.GetHashCode();
                value = value * 397 ^ Incarnation.GetHashCode();
                value = value * 397 ^ Floor;
                value = value * 397 ^ Domain;
                return value;
            }

            public override string ToString()
            {
                return "w" + WireSessionKey.ShortId(WireSessionId)
                    + "/i" + WireSessionKey.ShortId(Incarnation)
                    + "/f" + Floor
                    + "/d" + Domain;
            }
        }

        /// <summary>
        /// receivers and keys are kept in step, with each key in the list also in the map; the list
        /// gives the selector loops an order to walk.
        /// </summary>
        readonly Dictionary<NamespaceKey, ReliableTransactionReceiver> receivers =
            new Dictionary<NamespaceKey, ReliableTransactionReceiver>();
        readonly List<NamespaceKey> keys = new List<NamespaceKey>();

        public long NamespacesOpened;
        public long NamespacesDropped;
        public long InFlightZeroedOnFloorChange;

        public int Count
        {
            get { return keys.Count; }
        }

        /// <summary>
        /// Opens a receiver on the first lookup of a key and counts it in NamespacesOpened; later
        /// lookups return the same instance.
        /// </summary>
        public ReliableTransactionReceiver ReceiverFor(NamespaceKey key)
        {
            ReliableTransactionReceiver receiver;
            if (receivers.TryGetValue(key, out receiver))
            {
                return receiver;
            }
            receiver = new ReliableTransactionReceiver();
            receivers[key] = receiver;
            keys.Add(key);
            NamespacesOpened++;
            return receiver;
        }

        /// <summary>
        /// Unlike ReceiverFor, this never opens a namespace.
        /// </summary>
        public bool TryGet(NamespaceKey key, out ReliableTransactionReceiver receiver)
        {
            return receivers.TryGetValue(key, out receiver);
        }

        // The tracked transactions across every namespace matching the
        // selectors. Zero selectors mean "all".
        public int InFlightFor(
            Guid wireSessionId,
            Guid incarnation,
            byte domain,
            ushort floor)
        {
            // Since 0 and Guid.Empty mean any value, floor 0 matches keys on every floor and
            // cannot select floor-0 namespaces alone; the arguments take domain before floor, the
            // reverse of DropWhere.
            int total = 0;
            for (int index = 0; index < keys.Count; index++)
            {
                NamespaceKey key = keys[index];
                if (domain != 0 && key.Domain != domain)
                {
                    continue;
                }
                if (floor != 0 && key.Floor != floor)
                {
                    continue;
                }
                if (wireSessionId != Guid.Empty
                    && !key.WireSessionId.Equals(wireSessionId))
                {
                    continue;
                }
                if (incarnation != Guid.Empty
                    && !key.Incarnation.Equals(incarnation))
                {
                    continue;
                }
                ReliableTransactionReceiver receiver;
                if (receivers.TryGetValue(key, out receiver))
                {
                    total += receiver.TrackedCount;
                }
            }
            return total;
        }

        /// <summary>
        /// Removes every namespace that matches all the given selectors, using the same wildcards
        /// as InFlightFor, so passing all wildcards drops everything; returns the number dropped, 0
        /// when none matched.
        /// </summary>
        public int DropWhere(
            Guid wireSessionId,
            Guid incarnation,
            ushort floor,
            byte domain)
        {
            // Matches are gathered first and removed afterwards so the keys list is not changed
            // while the loop walks it.
            List<NamespaceKey> removed = null;
            for (int index = 0; index < keys.Count; index++)
            {
                NamespaceKey key = keys[index];
                if (wireSessionId != Guid.Empty && !key.WireSessionId.Equals(wireSessionId))
                {
                    continue;
                }
                if (incarnation != Guid.Empty && !key.Incarnation.Equals(incarnation))
                {
                    continue;
                }
                if (floor != 0 && key.Floor != floor)
                {
                    continue;
                }
                if (domain != 0 && key.Domain != domain)
                {
                    continue;
                }
                if (removed == null)
                {
                    removed = new List<NamespaceKey>();
                }
                removed.Add(key);
            }
            if (removed == null)
            {
                return 0;
            }
            for (int index = 0; index < removed.Count; index++)
            {
                ReliableTransactionReceiver receiver;
                if (receivers.TryGetValue(removed[index], out receiver))
                {
                    // Each dropped receiver's tracked count is added to
                    // InFlightZeroedOnFloorChange whatever the selector was, not only on floor
                    // changes.
                    InFlightZeroedOnFloorChange += receiver.TrackedCount;
                }
                receivers.Remove(removed[index]);
                keys.Remove(removed[index]);
                NamespacesDropped++;
            }
            return removed.Count;
        }

        // Empties the map without counting drops.
        public void Clear()
        {
            receivers.Clear();
            keys.Clear();
        }

        /// <summary>
        /// Drops every namespace, counting each one and its tracked transactions as DropWhere does,
        /// and returns how many there were.
        /// </summary>
        public int DropAll()
        {
            int count = keys.Count;
            for (int index = 0; index < keys.Count; index++)
            {
                ReliableTransactionReceiver receiver;
                if (receivers.TryGetValue(keys[index], out receiver))
                {
                    InFlightZeroedOnFloorChange += receiver.TrackedCount;
                }
                NamespacesDropped++;
            }
            receivers.Clear();
            keys.Clear();
            return count;
        }

        public string Describe()
        {
            return "namespaces=" + keys.Count + " opened=" + NamespacesOpened
                + " dropped=" + NamespacesDropped
                + " inFlightOnDrop=" + InFlightZeroedOnFloorChange;
        }
    }
}
