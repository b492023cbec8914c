using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Host-side tracker for authoritative dungeon baseline transfers.
    /// </summary>
    /// <remarks>
    /// A transfer streams one immutable snapshot of datagrams to one peer, paced
    /// by the dedicated bulk window. Retiring an old or superseded transfer
    /// returns its staged bytes before the replacing transfer is staged.
    /// </remarks>
    internal sealed class BaselineTransferTracker
    {
        internal const double UnconfirmedRetireSeconds = 30.0;
        // Bytes staged per transfer at once.
        internal const int SubmitWindowBytes = 65536;

        private readonly FrameWorkGovernor governor;
        private readonly Dictionary<int, Transfer> byStreamPeer = new Dictionary<int, Transfer>();
        // One materialized snapshot per transfer id, shared by every current
        // recipient: the snapshot is generated once and streams to each peer
        // concurrently instead of being rebuilt per recipient.
        private readonly Dictionary<uint, Snapshot> snapshots = new Dictionary<uint, Snapshot>();
        // Bytes of every snapshot still referenced by a live transfer; they count
        // against the bulk byte budget.
        private long snapshotBytes;
        internal long SnapshotBytes { get { return snapshotBytes; } }

        internal BaselineTransferTracker(FrameWorkGovernor governor)
        {
            this.governor = governor;
        }

        internal long Opened { get; private set; }
        internal long Superseded { get; private set; }
        internal long RefusedByPeerCap { get; private set; }
        internal long RefusedByWindow { get; private set; }
        internal long RefusedByCredit { get; private set; }
        internal long MalformedOpens { get; private set; }
        internal long AcceptedDatagrams { get; private set; }
        internal long WouldBlocks { get; private set; }
        internal long Suspensions { get; private set; }
        internal long Completed { get; private set; }
        internal long AppliedReports { get; private set; }
        internal long ExpiredRetires { get; private set; }
        internal long Abandoned { get; private set; }
        internal long StaleApplied { get; private set; }

        internal int ActiveCount { get { return byStreamPeer.Count; } }

        /// <summary>
        /// This sums payload bytes only and includes suspended transfers, whose remaining bytes are
        /// kept.
        /// </summary>
        internal long TotalRemainingBytes
        {
            get
            {
                long total = 0;
                foreach (KeyValuePair<int, Transfer> entry in byStreamPeer)
                {
                    total += entry.Value.bytesRemaining;
                }
                return total;
            }
        }

        internal long PendingBytes(int streamPeer)
        {
            Transfer transfer;
            return byStreamPeer.TryGetValue(streamPeer, out transfer)
                ? transfer.bytesRemaining
                : 0;
        }

        /// <summary>
        /// True when every datagram was accepted but no apply report has retired the transfer yet.
        /// </summary>
        internal bool IsUnconfirmed(int streamPeer)
        {
            Transfer transfer;
            return byStreamPeer.TryGetValue(streamPeer, out transfer)
                && transfer.Finished
                && !transfer.suspended;
        }

        internal bool TryGet(int streamPeer, out Transfer transfer)
        {
            return byStreamPeer.TryGetValue(streamPeer, out transfer);
        }

        // Whether some transfer (any state) holds this wire transfer id.
        internal bool HasTransfer(uint transferId)
        {
            foreach (KeyValuePair<int, Transfer> entry in byStreamPeer)
            {
                if (entry.Value.transferId == transferId)
                {
                    return true;
                }
            }
            return false;
        }

        internal List<int> StreamPeers()
        {
            List<int> result = new List<int>(byStreamPeer.Count);
            foreach (KeyValuePair<int, Transfer> entry in byStreamPeer)
            {
                result.Add(entry.Key);
            }
            // Sorted so callers iterate recipients in a stable order.
            result.Sort();
            return result;
        }

        internal bool TryOpen(PeerHandle handle, int streamPeer, uint transferId, int floorEpoch,
            List<byte[]> datagrams, double nowSeconds, int envelopeBytes = 0)
        {
            // The datagram size bound leaves room for the envelope.
            if (!handle.IsValid || streamPeer < 0 || streamPeer >= 8 || transferId == 0
                || envelopeBytes < 0 || envelopeBytes >= 1200 || datagrams == null || datagrams.Count == 0)
            {
                // streamPeer must be 0 to 7 and the id non-zero. An envelope below 1200 leaves
                // room for at least one payload byte, and an envelope of 48 allows payloads up to
                // 1152 bytes.
                MalformedOpens++;
                return false;
            }
            // Only payload bytes are totalled, and the envelope does not count toward the
            // 4194304-byte cap. For example, 3500 datagrams of 1200 bytes make 4,200,000 bytes,
            // which is refused.
            long totalBytes = 0;
            for (int index = 0; index < datagrams.Count; index++)
            {
                if (datagrams[index] == null || datagrams[index].Length == 0
                    || datagrams[index].Length > 1200 - envelopeBytes)
                {
                    MalformedOpens++;
                    return false;
                }
                totalBytes += datagrams[index].Length;
                // A single transfer must fit the bulk window.
                if (totalBytes > 4194304L)
                {
                    RefusedByWindow++;
                    return false;
                }
            }
            Transfer existing;
            if (byStreamPeer.TryGetValue(streamPeer, out existing))
            {
                // A live transfer for the recipient may only be superseded. A
                // same-identity opener is a duplicate, never a replacement:
                // rebuilding it would retire an in-flight window.
                bool differsIdentity = existing.floorEpoch != floorEpoch || !existing.handle.Equals(handle);
                // A finished but unconfirmed transfer becomes replaceable only after more than 30
                // seconds without progress. With last progress at 100.0, a request at 130.5
                // supersedes it and one at 130.0 does not.
                bool supersedable = existing.suspended
                    || (existing.Finished && nowSeconds - existing.lastProgressSeconds > UnconfirmedRetireSeconds);
                if (!differsIdentity && !supersedable)
                {
                    RefusedByCredit++;
                    return false;
                }
                // A stale finished transfer is counted as an expired retire even when the identity
                // also differs. A suspended one counts only as Superseded.
                if (supersedable && !existing.suspended)
                {
                    ExpiredRetires++;
                }
                Release(existing, false);
                Superseded++;
            }
            // The snapshot is built once per transfer id.
            Snapshot snapshot;
            // The superseded transfer was released above, so if it held the last reference to this
            // id its snapshot is already gone, and the snapshot is rebuilt and checked against the
            // window again below.
            if (snapshots.TryGetValue(transferId, out snapshot))
            {
                // An id reused with a different floor or datagram count is rejected rather than
                // merged.
                if (snapshot.floor != floorEpoch || snapshot.datagrams.Length != datagrams.Count)
                {
                    MalformedOpens++;
                    return false;
                }
                for (int index = 0; index < datagrams.Count; index++)
                {
                    // Reuse needs the very same byte[] instances in the same order. Fresh arrays
                    // with equal content are rejected as malformed.
                    if (!object.ReferenceEquals(snapshot.datagrams[index], datagrams[index]))
                    {
                        MalformedOpens++;
                        return false;
                    }
                }
            }
            else
            {
                // New bytes only: a snapshot already materialized for this id
                // occupies no fresh residency, so it is not checked again.
                if (snapshotBytes + totalBytes > 4194304L)
                {
                    RefusedByWindow++;
                    return false;
                }
                snapshot = new Snapshot();
                // ToArray copies the list, so later edits to the caller's list do not reach the
                // snapshot. The byte arrays themselves are shared.
                snapshot.datagrams = datagrams.ToArray();
                snapshot.bytes = totalBytes;
                snapshot.floor = floorEpoch;
                snapshots.Add(transferId, snapshot);
                snapshotBytes += totalBytes;
            }
            // Each live transfer holds one reference, and Release gives it back.
            snapshot.references++;
            Transfer transfer = new Transfer();
            transfer.handle = handle;
            transfer.streamPeer = streamPeer;
            transfer.transferId = transferId;
            transfer.floorEpoch = floorEpoch;
            transfer.snapshot = snapshot;
            transfer.datagrams = snapshot.datagrams;
            transfer.envelopeBytes = envelopeBytes;
            transfer.cursor = 0;
            transfer.bytesRemaining = totalBytes;
            transfer.openedSeconds = nowSeconds;
            transfer.lastProgressSeconds = nowSeconds;
            // This must be registered before staging because the failure path's Release removes by
            // streamPeer and drops the reference taken above.
            byStreamPeer[streamPeer] = transfer;
            if (!StageWindow(transfer, nowSeconds))
            {
                // Nothing could be staged: never park a half-entry.
                Release(transfer, false);
                return false;
            }
            Opened++;
            return true;
        }

        // Stages datagrams that fit within the submit window, the peer's own
        // pending bytes, and the global bulk budget.
        private bool StageWindow(Transfer transfer, double nowSeconds)
        {
            while (transfer.nextToStage < transfer.datagrams.Length)
            {
                // Staged bytes include the envelope, while bytesRemaining counts payload only.
                // With a 48-byte envelope and 1152-byte datagrams each costs 1200, so 54 fit in
                // 65536 (64800) and the 55th waits.
                int stageBytes = transfer.datagrams[transfer.nextToStage].Length + transfer.envelopeBytes;
                if (transfer.stagedPendingBytes + stageBytes > BaselineTransferTracker.SubmitWindowBytes)
                {
                    break;
                }
                // The peer ledger is reserved first. If the bulk budget then refuses, that
                // reservation is returned at once so both ledgers keep matching
                // stagedPendingBytes.
                if (governor.PeerPendingPaused(transfer.streamPeer)
                    || !governor.TryNotePeerPendingBytes(transfer.streamPeer, stageBytes, nowSeconds))
                {
                    RefusedByPeerCap++;
                    break;
                }
                if (!governor.TryBeginBulkTransfer(stageBytes))
                {
                    governor.ReleasePeerPendingBytes(transfer.streamPeer, stageBytes);
                    RefusedByWindow++;
                    break;
                }
                transfer.nextToStage++;
                transfer.stagedPendingBytes += stageBytes;
            }
            // This is true while any staged datagram still awaits acceptance, not only when this
            // call staged new ones. False means nothing is in flight.
            return transfer.cursor < transfer.nextToStage;
        }

        internal bool CanOpen(PeerHandle handle, int streamPeer, int floorEpoch)
        {
            Transfer transfer;
            return !byStreamPeer.TryGetValue(streamPeer, out transfer)
                || transfer.suspended
                || transfer.floorEpoch != floorEpoch
                || !transfer.handle.Equals(handle);
        }

        // Stages a live transfer's next window into its own pending bytes.
        internal bool PrepareCurrent(int streamPeer, double nowSeconds)
        {
            Transfer transfer;
            return byStreamPeer.TryGetValue(streamPeer, out transfer)
                && !transfer.suspended
                && !transfer.Finished
                && StageWindow(transfer, nowSeconds);
        }

        // Resolves a recipient without disturbing its transfer.
        internal Verdict Peek(int streamPeer, out Transfer transfer)
        {
            transfer = null;
            Transfer found;
            if (!byStreamPeer.TryGetValue(streamPeer, out found))
            {
                return Verdict.Idle;
            }
            transfer = found;
            // Suspension is checked first, so a suspended transfer reports Suspended even when
            // finished.
            if (found.suspended)
            {
                return Verdict.Suspended;
            }
            if (found.Finished)
            {
                return Verdict.Complete;
            }
            return Verdict.Send;
        }

        // Credits one transport-accepted datagram: forward progress only.
        internal void NoteAccepted(int streamPeer, double nowSeconds)
        {
            Transfer transfer;
            if (!byStreamPeer.TryGetValue(streamPeer, out transfer))
            {
                return;
            }
            // Accept notices beyond the staged range are ignored, so the cursor never passes
            // nextToStage.
            if (transfer.Finished || transfer.suspended || transfer.cursor >= transfer.nextToStage)
            {
                return;
            }
            byte[] datagram = transfer.datagrams[transfer.cursor];
            int payloadBytes = datagram.Length;
            transfer.cursor++;
            transfer.acceptedDatagrams++;
            transfer.bytesAccepted += payloadBytes;
            transfer.bytesRemaining -= payloadBytes;
            if (transfer.bytesRemaining < 0)
            {
                transfer.bytesRemaining = 0;
            }
            transfer.lastProgressSeconds = nowSeconds;
            AcceptedDatagrams++;
            int stagedBytes = payloadBytes + transfer.envelopeBytes;
            transfer.stagedPendingBytes -= stagedBytes;
            governor.ReleasePeerPendingBytes(transfer.streamPeer, stagedBytes);
            governor.EndBulkTransfer(stagedBytes);
            // The slot just freed is refilled at once.
            StageWindow(transfer, nowSeconds);
            // The early return above skips finished transfers, so Completed counts each transfer
            // once.
            if (transfer.Finished)
            {
                Completed++;
            }
        }

        // Refused by transport or local limits: no credit, only counted.
        internal void NoteWouldBlock(int streamPeer)
        {
            Transfer transfer;
            if (!byStreamPeer.TryGetValue(streamPeer, out transfer))
            {
                return;
            }
            transfer.wouldBlocks++;
            WouldBlocks++;
        }

        // Connection is gone: suspend once. The suspended tombstone keeps the peer
        // unsendable and returns its staged bytes.
        internal void NoteNotConnected(int streamPeer)
        {
            Transfer transfer;
            if (!byStreamPeer.TryGetValue(streamPeer, out transfer))
            {
                return;
            }
            if (transfer.suspended)
            {
                return;
            }
            // lastProgressSeconds is left as it was, so Expire retires this tombstone 30 seconds
            // after its last accepted datagram.
            transfer.suspended = true;
            ReleaseStaged(transfer);
            // The same clearing runs in Release, so a suspended transfer leaves no waiting mark
            // behind.
            governor.ClearStreamWaiting(2, transfer.streamPeer);
            // Rewinding to the cursor discards the staged range to match the zeroed staged bytes.
            // bytesRemaining keeps its value.
            transfer.nextToStage = transfer.cursor;
            Suspensions++;
        }

        internal void NoteFailed(int streamPeer)
        {
            Transfer transfer;
            if (!byStreamPeer.TryGetValue(streamPeer, out transfer))
            {
                return;
            }
            Release(transfer, true);
        }

        // A client reports authoritative apply. The id check drops reports for a
        // transfer the host has since superseded or retired.
        internal bool NoteApplied(int streamPeer, uint transferId)
        {
            Transfer transfer;
            if (!byStreamPeer.TryGetValue(streamPeer, out transfer))
            {
                return false;
            }
            if (transfer.transferId != transferId)
            {
                StaleApplied++;
                return false;
            }
            Release(transfer, false);
            AppliedReports++;
            return true;
        }

        // A completion report may retire only the finished, unsuspended transfer
        // for the same peer handle and floor epoch.
        internal bool NoteApplied(PeerHandle handle, int streamPeer, uint transferId, int floorEpoch)
        {
            Transfer transfer;
            if (!byStreamPeer.TryGetValue(streamPeer, out transfer)
                || !transfer.handle.Equals(handle)
                || transfer.floorEpoch != floorEpoch
                || transfer.suspended
                || !transfer.Finished)
            {
                StaleApplied++;
                return false;
            }
            // The transfer id is still checked here, so a report for a replaced transfer with the
            // same handle and epoch counts as stale.
            return NoteApplied(streamPeer, transferId);
        }

        internal void AbandonPeer(PeerHandle handle)
        {
            // This walks a copied key list because Release removes entries, and removing from a
            // Dictionary while enumerating it throws.
            List<int> identities = StreamPeers();
            for (int index = 0; index < identities.Count; index++)
            {
                Transfer transfer = byStreamPeer[identities[index]];
                if (transfer.handle.Equals(handle))
                {
                    Release(transfer, true);
                }
            }
        }

        internal void Abandon(int streamPeer)
        {
            Transfer transfer;
            if (!byStreamPeer.TryGetValue(streamPeer, out transfer))
            {
                return;
            }
            Release(transfer, true);
        }

        internal void AbandonAll()
        {
            if (byStreamPeer.Count == 0)
            {
                return;
            }
            List<int> identities = StreamPeers();
            for (int index = 0; index < identities.Count; index++)
            {
                Abandon(identities[index]);
            }
        }

        // Retires suspended or finished transfers whose progress clock has been
        // silent too long.
        internal void Expire(double nowSeconds)
        {
            // This walks a copy for the same reason; the lookup below tolerates keys no longer
            // present.
            List<int> identities = StreamPeers();
            for (int index = 0; index < identities.Count; index++)
            {
                Transfer transfer;
                if (!byStreamPeer.TryGetValue(identities[index], out transfer))
                {
                    continue;
                }
                if (!transfer.suspended && !transfer.Finished)
                {
                    continue;
                }
                // Retirement needs strictly more than 30 seconds, so exactly 30.0 keeps the
                // transfer.
                if (nowSeconds - transfer.lastProgressSeconds <= UnconfirmedRetireSeconds)
                {
                    continue;
                }
                Release(transfer, false);
                ExpiredRetires++;
            }
        }

        private void Release(Transfer transfer, bool abandonedTransfer)
        {
            if (abandonedTransfer)
            {
                Abandoned++;
            }
            ReleaseStaged(transfer);
            governor.ClearStreamWaiting(2, transfer.streamPeer);
            // This is zeroed so a caller still holding this Transfer sees no pending bytes.
            transfer.bytesRemaining = 0;
            transfer.snapshot.references--;
            // A snapshot's bytes leave the budget only when its last recipient is released.
            if (transfer.snapshot.references == 0)
            {
                snapshotBytes -= transfer.snapshot.bytes;
                snapshots.Remove(transfer.transferId);
            }
            byStreamPeer.Remove(transfer.streamPeer);
        }

        // Returns a transfer's staged-but-unaccepted bytes to both governor
        // ledgers.
        private void ReleaseStaged(Transfer transfer)
        {
            // A suspended transfer already returned its staged bytes, so a later Release must not
            // return them twice.
            if (transfer.stagedPendingBytes == 0)
            {
                return;
            }
            governor.ReleasePeerPendingBytes(transfer.streamPeer, transfer.stagedPendingBytes);
            governor.EndBulkTransfer(transfer.stagedPendingBytes);
            transfer.stagedPendingBytes = 0;
        }

        // A materialized snapshot is immutable and shared across recipients.
        internal sealed class Snapshot
        {
            internal byte[][] datagrams;
            internal long bytes;
            internal int floor;
            internal int references;
        }

        internal sealed class Transfer
        {
            public PeerHandle handle;
            public int streamPeer;
            public uint transferId;
            public int floorEpoch;
            public byte[][] datagrams;
            public int cursor;
            public int acceptedDatagrams;
            public long bytesAccepted;
            public long bytesRemaining;
            public double openedSeconds;
            public double lastProgressSeconds;
            public bool suspended;
            public int wouldBlocks;

            internal Snapshot snapshot;
            internal int nextToStage;
            internal int envelopeBytes;
            internal int stagedPendingBytes;

            // The datagram at this recipient's cursor, or null once finished.
            internal byte[] Current
            {
                get { return cursor < datagrams.Length ? datagrams[cursor] : null; }
            }

            internal bool Finished
            {
                get { return cursor >= datagrams.Length; }
            }

            internal int DatagramCount
            {
                get { return datagrams.Length; }
            }
        }

        internal enum Verdict
        {
            Idle,
            Send,
            Suspended,
            Complete,
        }
    }

    // Checkpoint retransmission after a lost critical datagram. On an
    // unreliable transport or an unhealthy connection a repeat pass is always
    // allowed; on a healthy reliable transport it is allowed no faster than
    // this interval.
    /// <summary>
    /// Protocol-side constants of the checkpoint retransmission rule.
    /// </summary>
    internal static class CheckpointRetryPolicy
    {
        internal const double RepeatPassIntervalSeconds = 3.0;

        internal static bool AllowRepeatPass(bool reliableTransport, bool connectionHealthy,
            double secondsSincePassCompleted)
        {
            if (!reliableTransport || !connectionHealthy)
            {
                return true;
            }
            // On a healthy reliable connection, 2.5 seconds after a pass is refused and 3.0
            // seconds is allowed.
            return secondsSincePassCompleted >= RepeatPassIntervalSeconds;
        }
    }
}
