using System;
using System.Globalization;

namespace EtgMultiplayer
{
    // One in-flight outbound connection attempt.
    internal sealed class SteamConnectFlow
    {
        private readonly double timeoutSeconds;
        private AttemptRecord active;
        private bool hasActive;
        private long lastAttempt;

        /// <summary>
        /// These are diagnostic counters; nothing in this class reads them back.
        /// </summary>
        internal long StartedCount;
        internal long PeerRecordedCount;
        internal long CompletedCount;
        internal long ExpiredCount;
        internal long RejectedCompletions;
        internal long RejectedPeerRecords;
        internal string LastFailure = "";

        // A connect must always carry a timeout (plan section 7.1).
        internal SteamConnectFlow(double connectTimeoutSeconds)
        {
            // Written as !(x > 0) so that NaN is refused too; a plain x <= 0 test would let NaN
            // through.
            if (!(connectTimeoutSeconds > 0))
                throw new ArgumentOutOfRangeException("connectTimeoutSeconds",
                    "a connect attempt needs a positive timeout; without one it " +
                    "would wait forever (plan 7.1)");
            timeoutSeconds = connectTimeoutSeconds;
        }

        internal double TimeoutSeconds { get { return timeoutSeconds; } }

        internal bool HasActiveAttempt { get { return hasActive; } }

        /// <summary>
        /// The copy is only meaningful when this returns true. After completion, failure or expiry
        /// the field still holds the detached attempt until Clear.
        /// </summary>
        internal bool TryGetActive(out AttemptRecord record)
        {
            record = active;
            return hasActive;
        }

        // Opens a new attempt. Returns the new attempt id, or 0 when refused.
        // A pending attempt is never silently replaced: it must complete, fail
        // or expire before another can start.
        internal long Begin(ulong host, long operation, bool recovering, out string error)
        {
            error = "";
            if (host == 0)
            {
                error = "a connect attempt needs a SteamID";
                return 0;
            }
            if (hasActive)
            {
                error = "a connect attempt for " +
                    active.Host.ToString(CultureInfo.InvariantCulture) +
                    " is still pending (attempt " +
                    active.Attempt.ToString(CultureInfo.InvariantCulture) + ")";
                return 0;
            }
            // Checked before the increment so ids stay positive and 0 keeps meaning "refused".
            if (lastAttempt == long.MaxValue)
                throw new InvalidOperationException(
                    "connect attempt ids are exhausted; the process must not " +
                    "wrap around (plan 5.4)");
            // The first id is 1, and ids are never reused, even after Clear.
            long attempt = ++lastAttempt;
            // Deadline stays 0 until RecordPeer. TryExpire never expires an attempt that has no
            // peer handle, so the timeout runs from the peer record, not from here.
            active = new AttemptRecord
            {
                Operation = operation,
                Attempt = attempt,
                Host = host,
                Recovering = recovering,
                HasPeer = false,
                Completed = false,
                Deadline = 0
            };
            hasActive = true;
            StartedCount++;
            return attempt;
        }

        internal bool IsActive(long attempt)
        {
            return hasActive && attempt != 0 && active.Attempt == attempt;
        }

        internal bool MatchesHost(long attempt, ulong host)
        {
            return IsActive(attempt) && active.Host == host;
        }

        internal bool IsRecovery(long attempt)
        {
            return IsActive(attempt) && active.Recovering;
        }

        // Records the peer handle and starts the attempt's deadline.
        internal bool RecordPeer(long attempt, PeerHandle peer, double now, out string error)
        {
            error = "";
            if (!IsActive(attempt)) { RejectedPeerRecords++; error = "the attempt is not current"; return false; }
            if (active.HasPeer) { RejectedPeerRecords++; error = "this attempt already has a peer handle"; return false; }
            active.HasPeer = true;
            active.Peer = peer;
            // Example: a peer recorded at now 10.0 with a 5-second timeout expires in TryExpire
            // from now 15.0 onward.
            active.Deadline = now + timeoutSeconds;
            PeerRecordedCount++;
            return true;
        }

        internal bool TryGetPeer(long attempt, out PeerHandle peer)
        {
            peer = default(PeerHandle);
            if (!IsActive(attempt) || !active.HasPeer) return false;
            peer = active.Peer;
            return true;
        }

        // Completes the attempt exactly once. Returns the attempt record so the
        // caller can run the completion; once true is returned the attempt is
        // detached and any retry or expiry of the same attempt is inert.
        internal bool CompleteOnce(long attempt, out AttemptRecord completed, out string error)
        {
            completed = default(AttemptRecord);
            error = "";
            if (!IsActive(attempt)) { RejectedCompletions++; error = "the attempt is no longer current"; return false; }
            if (active.Completed) { RejectedCompletions++; error = "this attempt was already completed"; return false; }
            active.Completed = true;
            completed = active;
            // Clearing hasActive is what makes every later call with this id fail IsActive.
            hasActive = false;
            CompletedCount++;
            return true;
        }

        // Detaches the attempt on an already-committed failure path, before the
        // peer could complete, so the attempt cannot complete a second time.
        internal bool Fail(long attempt, string reason)
        {
            if (!IsActive(attempt)) return false;
            // Fail counts nothing and leaves the detached record readable through TryGetActive.
            LastFailure = reason ?? "";
            hasActive = false;
            return true;
        }

        // Detects and consumes the active timeout deadline. Returns true at most
        // once per attempt: after it, the expired attempt is gone and a late
        // completion is rejected by IsActive.
        internal bool TryExpire(double now, out AttemptRecord expired, out string error)
        {
            expired = default(AttemptRecord);
            error = "";
            if (!hasActive) return false;
            if (!active.HasPeer)
            {
                error = "an attempt without a peer handle has no deadline yet";
                return false;
            }
            // now must come from the same clock as the now passed to RecordPeer.
            if (now < active.Deadline) return false;
            expired = active;
            ExpiredCount++;
            LastFailure = "connect-timeout";
            hasActive = false;
            return true;
        }

        /// <summary>
        /// Clear sets no failure and touches no counter. lastAttempt is kept, so later ids still
        /// grow.
        /// </summary>
        internal void Clear()
        {
            hasActive = false;
            active = default(AttemptRecord);
        }

        internal struct AttemptRecord
        {
            internal long Operation;
            internal long Attempt;
            internal ulong Host;
            internal bool Recovering;
            internal bool HasPeer;
            internal PeerHandle Peer;
            internal bool Completed;
            internal double Deadline;
        }
    }
}
