/*
 * Queues locally captured attached-trail effect records, packs them into wire packets, and replays
 * or forwards incoming packets with per-owner sequence checks. TryCapture validates a record and
 * gives it a nonzero sequence number. It then appends the record to a fixed ring buffer, which
 * drops its oldest entry when full. TryBuildNextPacket drains up to
 * CompatAttachedVfxWire.MaxRecords of them into a buffer cached per record count. HandleDownlink
 * and HandleUplink parse into shared read scratch arrays through
 * CompatAttachedVfxWire.TryReadInto, then ReplayParsedRecords applies sequence dedupe and
 * suppression before calling the playback callback. Two depth counters block capture while a
 * replay callback runs or while a caller holds existing-channel suppression.
 */
using System;

namespace EtgMultiplayer
{
    // Runtime-free ownership, coalescing, and replay-protection model for
    // attached short trail ribbons.
    public sealed class CompatAttachedVfxRelay
    {
        /// <summary>
        /// Capacity of the capture ring; once 32 records are waiting, each new capture evicts the
        /// oldest one.
        /// </summary>
        public const int QueueLimit = 32;

        /// <summary>
        /// Ring buffer whose live entries run from queueHead for queueCount slots, wrapping modulo
        /// QueueLimit.
        /// </summary>
        private readonly CompatAttachedVfxWire.Record[] queue =
            new CompatAttachedVfxWire.Record[QueueLimit];
        /// <summary>
        /// Holds the records dequeued for one outgoing packet; TryWritePacket reads them from index
        /// 0.
        /// </summary>
        private readonly CompatAttachedVfxWire.Record[] sendScratch =
            new CompatAttachedVfxWire.Record[
                CompatAttachedVfxWire.MaxRecords];
        /// <summary>
        /// Indexed by record count, so slots 1 to 12 are used; slot 0 never is, because an empty
        /// queue returns before a buffer is chosen. Each buffer is exactly HeaderSize + RecordSize
        /// * count bytes, which TryWritePacket requires; for 3 records that is 8 + 96 * 3 = 296
        /// bytes.
        /// </summary>
        private readonly byte[][] sendBuffers = new byte[
            CompatAttachedVfxWire.MaxRecords + 1][];
        /// <summary>
        /// Filled by TryReadInto for each incoming packet; only the first count entries belong to
        /// the current packet.
        /// </summary>
        private readonly CompatAttachedVfxWire.Record[] readScratch =
            new CompatAttachedVfxWire.Record[
                CompatAttachedVfxWire.MaxRecords];
        /// <summary>
        /// Prefabs resolved for each readScratch entry, at the same index; they are nulled after
        /// every handled packet.
        /// </summary>
        private readonly object[] readPrefabScratch = new object[
            CompatAttachedVfxWire.MaxRecords];
        /// <summary>
        /// Highest sequence number accepted so far for each owner slot 0 to MaxOwnerSlot; the wire
        /// validator keeps the slot in range before it is used as an index.
        /// </summary>
        private readonly uint[] highestSeenSeq = new uint[
            CompatAttachedVfxWire.MaxOwnerSlot + 1];
        /// <summary>
        /// Marks whether a slot has a high-water mark yet, so the first record from an owner is
        /// always taken.
        /// </summary>
        private readonly bool[] hasSeenSeq = new bool[
            CompatAttachedVfxWire.MaxOwnerSlot + 1];
        /// <summary>
        /// Index of the oldest queued record.
        /// </summary>
        private int queueHead;
        private int queueCount;
        // Null means the process-wide CompatApi resolver is used.
        private ICompatAttachedVfxResolver resolverOverride;

        /// <summary>
        /// Last sequence number assigned by TryCapture; it skips 0 on wraparound because
        /// ValidRecord rejects a zero sequence.
        /// </summary>
        private uint nextEventSeq;
        /// <summary>
        /// Greater than zero while replayVisual is running, so effects spawned by a replay are not
        /// captured and sent back out.
        /// </summary>
        private int replayDepth;
        /// <summary>
        /// Nesting count of Begin/EndExistingChannelSuppression; while above zero, both capture and
        /// replay are suppressed.
        /// </summary>
        private int existingChannelDepth;

        /// <summary>
        /// A null override makes Resolver fall back to the process-wide resolver.
        /// </summary>
        public CompatAttachedVfxRelay()
            : this(null)
        {
        }

        public CompatAttachedVfxRelay(ICompatAttachedVfxResolver resolver)
        {
            resolverOverride = resolver;
        }

        public ICompatAttachedVfxResolver Resolver
        {
            get {
                // Read on every call, so a change to the global resolver takes effect at once
                // unless an override is set; assigning null restores the fallback.
                return resolverOverride ?? CompatApi.AttachedVfxResolver;
            }
            set { resolverOverride = value; }
        }

        /// <summary>
        /// Counters are cumulative diagnostics; ResetSession leaves them unchanged.
        /// </summary>
        public long CapturedCount { get; private set; }
        public long SentCount { get; private set; }
        public long ReceivedCount { get; private set; }
        public long ReplayedCount { get; private set; }
        public long ForwardedCount { get; private set; }
        public long RejectedPackets { get; private set; }
        public long RejectedNotAttached { get; private set; }
        public long RejectedInvalidSource { get; private set; }
        public long RejectedInvalidParams { get; private set; }
        public long RejectedUnregistered { get; private set; }
        public long RejectedSpoofedSlot { get; private set; }
        public long SuppressedExistingChannel { get; private set; }
        public long SuppressedDuplicateSeq { get; private set; }
        public long SuppressedReentry { get; private set; }
        public long IgnoredOwnSlot { get; private set; }
        public long QueueDropped { get; private set; }
        public int QueuedCount { get { return queueCount; } }
        /// <summary>
        /// True only while ReplayParsedRecords is inside a replayVisual call.
        /// </summary>
        public bool IsReplaying { get { return replayDepth > 0; } }
        public bool IsExistingChannelSuppressed
        {
            get { return existingChannelDepth > 0; }
        }

        public void BeginExistingChannelSuppression()
        {
            // Calls nest; each Begin needs a matching End before suppression lifts.
            existingChannelDepth++;
        }

        public void EndExistingChannelSuppression()
        {
            // Clamped at zero, so an unmatched End cannot leave the counter negative.
            if (existingChannelDepth > 0) {
                existingChannelDepth--;
            }
        }

        /// <summary>
        /// Clears the queue, the sequence counter, the dedupe state, both depth counters and the
        /// read prefabs. Statistics and the cached send buffers are kept.
        /// </summary>
        public void ResetSession()
        {
            queueHead = 0;
            queueCount = 0;
            nextEventSeq = 0;
            replayDepth = 0;
            existingChannelDepth = 0;
            for (int i = 0; i < hasSeenSeq.Length; i++) {
                hasSeenSeq[i] = false;
                highestSeenSeq[i] = 0;
            }
            for (int i = 0; i < readPrefabScratch.Length; i++) {
                readPrefabScratch[i] = null;
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and only the first failing check's counter is
        /// incremented.
        /// </summary>
        public bool TryCapture(byte ownerSlot,
                               int sourceWireItemId,
                               object effectPrefab,
                               float offsetX,
                               float offsetY,
                               float offsetZ,
                               float rotationZ,
                               byte flags,
                               bool attached)
        {
            if (!attached) {
                RejectedNotAttached++;
                return false;
            }
            // Blocks capture of effects that a replay callback spawns while it runs.
            if (replayDepth > 0) {
                SuppressedReentry++;
                return false;
            }
            if (existingChannelDepth > 0) {
                SuppressedExistingChannel++;
                return false;
            }
            // ownerSlot is only range-checked here; a queued record does not store it, and the
            // packet's owner comes from TryBuildNextPacket's argument.
            if (ownerSlot > CompatAttachedVfxWire.MaxOwnerSlot ||
                !CompatAttachedVfxWire.IsValidSourceWireItemId(
                    sourceWireItemId)) {
                RejectedInvalidSource++;
                return false;
            }

            // Fetched once so that key resolution and the coverage check use the same resolver
            // instance.
            ICompatAttachedVfxResolver resolver = Resolver;
            string key;
            if (resolver == null ||
                effectPrefab == null ||
                !resolver.TryResolveEffectKey(effectPrefab, out key)) {
                RejectedUnregistered++;
                return false;
            }
            if (resolver.IsCoveredByExistingChannel(effectPrefab, key)) {
                SuppressedExistingChannel++;
                return false;
            }
            // Parameters are checked before a sequence number is used up; only a later ValidRecord
            // failure leaves a gap in the sequence.
            if ((flags & ~CompatAttachedVfxWire.ValidFlagsMask) != 0 ||
                !CompatAttachedVfxWire.IsValidOffset(offsetX) ||
                !CompatAttachedVfxWire.IsValidOffset(offsetY) ||
                !CompatAttachedVfxWire.IsValidOffset(offsetZ) ||
                !CompatAttachedVfxWire.IsValidRotation(rotationZ)) {
                RejectedInvalidParams++;
                return false;
            }

            // Example: after 4294967295 the increment wraps to 0 and is bumped to 1.
            nextEventSeq++;
            if (nextEventSeq == 0) {
                nextEventSeq++;
            }
            CompatAttachedVfxWire.Record record =
                new CompatAttachedVfxWire.Record();
            // The cast cannot truncate, because IsValidSourceWireItemId has already limited the id
            // to below 65535.
            record.sourceWireItemId = (ushort)sourceWireItemId;
            record.flags = flags;
            record.eventSeq = nextEventSeq;
            record.offsetX = offsetX;
            record.offsetY = offsetY;
            record.offsetZ = offsetZ;
            record.rotationZ = rotationZ;
            record.effectKey = key;
            // Enforces named flag bits, finite sample bounds, and both key
            // length bounds at the exact serializer boundary.
            if (!CompatAttachedVfxWire.ValidRecord(record)) {
                RejectedInvalidParams++;
                return false;
            }
            // When the queue is full the oldest record is evicted. Example: head 5 and count 32
            // become head 6 and count 31; the tail is then (6 + 31) % 32 = 5, reusing the evicted
            // slot.
            if (queueCount >= QueueLimit) {
                queueHead = (queueHead + 1) % QueueLimit;
                queueCount--;
                QueueDropped++;
            }
            int tail = (queueHead + queueCount) % QueueLimit;
            queue[tail] = record;
            queueCount++;
            CapturedCount++;
            return true;
        }

        // Dequeues queued records up to the 12-record cap.
        // Exact-size buffers are cached per record count.
        public bool TryBuildNextPacket(byte ownerSlot,
                                       byte revision,
                                       out byte[] packet,
                                       out int recordCount)
        {
            // Outputs are cleared first, so every false return leaves packet null and recordCount
            // 0.
            packet = null;
            recordCount = 0;
            if (queueCount == 0 ||
                ownerSlot > CompatAttachedVfxWire.MaxOwnerSlot) {
                return false;
            }

            // Takes at most MaxRecords: with 20 queued, 12 go into this packet and 8 wait for the
            // next call.
            int count = queueCount < CompatAttachedVfxWire.MaxRecords
                ? queueCount
                : CompatAttachedVfxWire.MaxRecords;
            for (int i = 0; i < count; i++) {
                sendScratch[i] = queue[queueHead];
                queueHead = (queueHead + 1) % QueueLimit;
                queueCount--;
            }
            // The returned array is the cached buffer for this count, so a later build with the
            // same count overwrites it; send or copy it first.
            byte[] buffer = sendBuffers[count];
            if (buffer == null) {
                buffer = new byte[CompatAttachedVfxWire.HeaderSize +
                                  CompatAttachedVfxWire.RecordSize * count];
                sendBuffers[count] = buffer;
            }
            if (!CompatAttachedVfxWire.TryWritePacket(
                    ownerSlot,
                    sendScratch,
                    0,
                    count,
                    revision,
                    buffer)) {
                return false;
            }
            packet = buffer;
            recordCount = count;
            // Counts records, not packets.
            SentCount += count;
            return true;
        }

        // Full-packet validation occurs before any valid sibling can replay.
        public bool HandleDownlink(byte[] data,
                                   byte revision,
                                   byte localSlot,
                                   Action<CompatAttachedVfxPlaybackRequest> replayVisual)
        {
            // One resolver instance is used for both key resolution during parsing and the
            // coverage checks during replay.
            ICompatAttachedVfxResolver resolver = Resolver;
            byte ownerSlot;
            int count;
            // TryReadInto validates the whole packet before decoding any record, so a single bad
            // record rejects all its siblings.
            if (!CompatAttachedVfxWire.TryReadInto(
                    data,
                    revision,
                    out ownerSlot,
                    readScratch,
                    out count,
                    resolver,
                    readPrefabScratch)) {
                RejectedPackets++;
                return false;
            }
            // Packets carrying this peer's own slot are echoes; they are counted and dropped but
            // still reported as handled.
            if (ownerSlot == localSlot) {
                IgnoredOwnSlot += count;
                ClearReadPrefabs(count);
                return true;
            }

            ReplayParsedRecords(ownerSlot, count, resolver, replayVisual);
            ClearReadPrefabs(count);
            return true;
        }

        // Forwards exactly the validated payload.
        public bool HandleUplink(byte[] data,
                                 byte revision,
                                 byte expectedSenderSlot,
                                 Action<CompatAttachedVfxPlaybackRequest> replayVisual,
                                 Action<byte[]> forwardToOthers)
        {
            ICompatAttachedVfxResolver resolver = Resolver;
            byte ownerSlot;
            int count;
            if (!CompatAttachedVfxWire.TryReadInto(
                    data,
                    revision,
                    out ownerSlot,
                    readScratch,
                    out count,
                    resolver,
                    readPrefabScratch)) {
                RejectedPackets++;
                return false;
            }
            // The owner slot in the header must match the slot of the connection the packet came
            // from.
            if (ownerSlot != expectedSenderSlot) {
                RejectedSpoofedSlot++;
                ClearReadPrefabs(count);
                return false;
            }

            int accepted = ReplayParsedRecords(ownerSlot, count, resolver, replayVisual);
            ClearReadPrefabs(count);
            // The original bytes are forwarded whole, including records suppressed here. accepted
            // counts only records passed to replayVisual, so with a null replayVisual nothing is
            // forwarded.
            if (accepted > 0 && forwardToOthers != null) {
                forwardToOthers(data);
                ForwardedCount += accepted;
            }
            return true;
        }

        /// <summary>
        /// Returns how many records reached replayVisual. Every parsed record counts toward
        /// ReceivedCount, even one that is suppressed.
        /// </summary>
        private int ReplayParsedRecords(byte ownerSlot,
                                        int count,
                                        ICompatAttachedVfxResolver resolver,
                                        Action<CompatAttachedVfxPlaybackRequest> replayVisual)
        {
            int accepted = 0;
            for (int i = 0; i < count; i++) {
                CompatAttachedVfxWire.Record record = readScratch[i];
                object prefab = readPrefabScratch[i];
                ReceivedCount++;

                // Compares sequence numbers modulo 2^32 through a signed difference. Highest 10
                // and new 10 gives 0, which is suppressed; highest 10 and new 5 gives -5, also
                // suppressed; highest 4294967295 and new 1 gives 2, which is accepted across the
                // wrap.
                if (hasSeenSeq[ownerSlot] &&
                    unchecked((int)(record.eventSeq -
                                    highestSeenSeq[ownerSlot])) <= 0) {
                    SuppressedDuplicateSeq++;
                    continue;
                }
                // The high-water mark advances before the checks below, so a record rejected next
                // still blocks a later resend of the same sequence.
                hasSeenSeq[ownerSlot] = true;
                highestSeenSeq[ownerSlot] = record.eventSeq;

                // The prefab is null when the resolver gave none for the key bytes, and always
                // when no resolver was available during parsing.
                if (prefab == null || String.IsNullOrEmpty(record.effectKey)) {
                    RejectedUnregistered++;
                    continue;
                }
                if (existingChannelDepth > 0 ||
                    (resolver != null && resolver.IsCoveredByExistingChannel(
                        prefab,
                        record.effectKey))) {
                    SuppressedExistingChannel++;
                    continue;
                }
                // Without a callback the record still consumes its sequence number but is not
                // counted as replayed.
                if (replayVisual == null) {
                    continue;
                }

                CompatAttachedVfxPlaybackRequest request =
                    new CompatAttachedVfxPlaybackRequest();
                request.OwnerSlot = ownerSlot;
                request.SourceWireItemId = record.sourceWireItemId;
                request.EventSeq = record.eventSeq;
                request.EffectKey = record.effectKey;
                request.Prefab = prefab;
                request.OffsetX = record.offsetX;
                request.OffsetY = record.offsetY;
                request.OffsetZ = record.offsetZ;
                request.RotationZ = record.rotationZ;
                request.Flags = record.flags;
                // The finally keeps replayDepth balanced if the callback throws. The exception
                // still leaves this loop, so the rest of the packet and the caller's
                // ClearReadPrefabs are skipped.
                replayDepth++;
                try {
                    replayVisual(request);
                    ReplayedCount++;
                    accepted++;
                } finally {
                    replayDepth--;
                }
            }
            return accepted;
        }

        /// <summary>
        /// Drops prefab references from the handled packet so the scratch array does not keep them
        /// alive.
        /// </summary>
        private void ClearReadPrefabs(int count)
        {
            for (int i = 0; i < count; i++) {
                readPrefabScratch[i] = null;
            }
        }
    }
}
