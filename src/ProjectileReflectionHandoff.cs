/*
 * Decides which participant may simulate a projectile after a reflection request:
 * ProjectileReflectionHandoff runs on the authority side and ProjectileReflectionEndpoint runs on
 * each actor. The handoff keeps one lease, one holder and a phase. Receive admits a request into
 * the requester's stream and, unless it is rejected, parks it as pending in AwaitingRelease.
 * ConfirmReleased from the current holder then mints a grant, adopts its lease and moves the
 * holder to the requester, and ReportApplied commits the result and returns to Stable;
 * ReportIndeterminate or Retire end the exchange otherwise. On the actor side, Expect registers
 * the local request, TryRelease captures stopped state when giving up ownership, and Execute, or
 * TryBeginExecution followed by CompleteExecution, applies a grant.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Engine-independent N-actor handoff. Participants have stable ids.
    public sealed class ProjectileReflectionHandoff
    {
        /// <summary>
        /// Counts every registered slot, including the constructor's, so three more requesters can
        /// join before the next new slot gets outcome 7.
        /// </summary>
        public const int MaximumParticipants = 4;
        /// <summary>
        /// Reason codes handed to Receiver.Abort when an admitted request is refused; they are
        /// nonzero so that reject == 0 in Receive means accept.
        /// </summary>
        const uint RejectedStaleLease = 1;
        const uint RejectedIneligible = 2;
        const uint RejectedExhausted = 3;
        /// <summary>
        /// Replaced only in ConfirmReleased with the new grant's lease; Receive and CanSimulate
        /// compare against it.
        /// </summary>
        ProjectileReflectionLease currentLease;
        /// <summary>
        /// Moves to the requester in ConfirmReleased and back to the grant's previous holder in
        /// ResumeAuthority.
        /// </summary>
        ProjectileReflectionParticipant holder;
        readonly ProjectileReflectionParticipant authority;
        /// <summary>
        /// Not set by the constructor, so it starts at the enum's default value.
        /// </summary>
        ProjectileReflectionPhase phase;
        /// <summary>
        /// The admitted record that is waiting for release and application; ReportApplied clears
        /// it.
        /// </summary>
        Record pending;
        /// <summary>
        /// Keyed by full participant identity and created lazily on a participant's first request,
        /// so the initial holder has a slot but no stream until it sends.
        /// </summary>
        readonly Dictionary<ProjectileReflectionParticipant, Stream> streams =
            new Dictionary<ProjectileReflectionParticipant, Stream>();
        /// <summary>
        /// Binds each slot to one identity; nothing here removes an entry.
        /// </summary>
        readonly Dictionary<byte, ProjectileReflectionParticipant> participants =
            new Dictionary<byte, ProjectileReflectionParticipant>();
        public ProjectileReflectionHandoff(ProjectileReflectionLease initialLease,
            ProjectileReflectionParticipant initialHolder)
        {
            // The initial holder also becomes the fixed authority, and ResumeAuthority hands
            // control back to the grant's previous holder. Its slot is registered here, so it counts toward
            // MaximumParticipants.
            if (!initialLease.IsValid || !initialHolder.IsValid)
                throw new ArgumentException("Invalid reflection authority identity.");
            currentLease = initialLease;
            holder = initialHolder;
            authority = initialHolder;
            participants.Add(initialHolder.Slot, initialHolder);
        }
        public ProjectileReflectionLease CurrentLease { get { return currentLease; } }
        public ProjectileReflectionParticipant Holder { get { return holder; } }
        public ProjectileReflectionPhase Phase { get { return phase; } }
        public int ParticipantCount { get { return participants.Count; } }
        static TransactionReceiveResult Reply(ProjectileReflectionRequest request,
            byte outcome, byte state, string reason)
        {
            // Echoes the request's delivery sequence, or 0 when there is no request, so every
            // reply can be matched to a delivery.
            return new TransactionReceiveResult
            {
                Seq = request == null ? 0 : request.DeliverySequence,
                Outcome = outcome, State = state, Reason = reason
            };
        }
        public TransactionReceiveResult Receive(ProjectileReflectionRequest request,
            ProjectileReflectionParticipant authenticatedSource, float now, bool eligible)
        {
            // The requester must be the authenticated sender, and a non-finite clock value is
            // refused before it reaches the receiver.
            if (request == null || !request.IsValid ||
                !authenticatedSource.Equals(request.Requester) || float.IsNaN(now) ||
                float.IsInfinity(now))
                return Reply(request, 0, 0,
                    "invalid-reflection-request");
            // SameProjectile lets a different lease version pass here; a version mismatch is
            // refused later with the stale-lease reason once the request is recorded.
            if (phase == ProjectileReflectionPhase.Retired ||
                !currentLease.SameProjectile(request.ExpectedLease))
                return Reply(request, 0, 0,
                    "stale-reflection-namespace");
            ProjectileReflectionParticipant registered;
            // A slot already bound to a different identity is refused rather than rebound.
            if (participants.TryGetValue(authenticatedSource.Slot, out registered) &&
                !registered.Equals(authenticatedSource))
                return Reply(request, 0, 0,
                    "stale-reflection-binding");
            Stream stream;
            if (!streams.TryGetValue(authenticatedSource, out stream))
            {
                // A new occupant obtains a new explicit sequence namespace.
                if (!participants.ContainsKey(authenticatedSource.Slot))
                {
                    // Capacity is checked only when a slot is new; known slots never hit it.
                    if (participants.Count >= MaximumParticipants)
                        return Reply(request, 7,
                            0, "reflection-participant-capacity");
                    participants.Add(authenticatedSource.Slot, authenticatedSource);
                }
                // The stream is created only after all earlier checks pass, so refused requests
                // leave no state behind.
                stream = new Stream();
                streams.Add(authenticatedSource, stream);
            }
            Record knownRecord;
            // A retained record matches on either key, so a new delivery that reuses a retained
            // transaction id is caught as well as a plain retransmission.
            if (stream.BySequence.TryGetValue(request.DeliverySequence, out knownRecord) ||
                stream.ByTransaction.TryGetValue(request.Key.TxnId, out knownRecord))
            {
                // Outcome 1 reports the state of the original delivery, not of this one.
                if (!knownRecord.Request.SameCommand(request))
                    return Reply(request, 1,
                        stream.Receiver.StateOfSequence(knownRecord.Request.DeliverySequence),
                        "same-reflection-identity-different-command");
                if (knownRecord.Request.DeliverySequence != request.DeliverySequence)
                {
                    // The reply is built from the known record, so Seq carries the original
                    // delivery sequence, and outcome 2 points the sender there.
                    TransactionReceiveResult alias = Reply(knownRecord.Request,
                        2,
                        stream.Receiver.StateOfSequence(knownRecord.Request.DeliverySequence),
                        "same-reflection-business-new-delivery");
                    return alias;
                }
                // An exact retransmission is forwarded with commit disabled, so the receiver can
                // report again without committing twice.
                return stream.Receiver.Receive(request.DeliverySequence, request.Key,
                    request.PayloadHash, now, false);
            }
            // Transaction ids must rise within a stream. For example, with HighestTransaction 10,
            // a transaction id of 7 that was evicted or never seen gets outcome 3. A first request
            // with id 0 also lands here, because the field starts at 0.
            if (request.Key.TxnId <= stream.HighestTransaction)
                return Reply(request, 3, 0,
                    "reflection-business-identity-no-longer-retained");
            // A commit is offered only in Stable and only for the receiver's next sequence.
            bool canCommit = phase == ProjectileReflectionPhase.Stable &&
                request.DeliverySequence == stream.Receiver.NextToCommit;
            TransactionReceiveResult result = stream.Receiver.Receive(
                request.DeliverySequence, request.Key, request.PayloadHash, now, canCommit);
            // Only outcome 4 creates a record; any other receiver result is returned as is.
            if (result.Outcome != 4) return result;
            Record record = new Record { Request = request, Stream = stream };
            stream.BySequence.Add(request.DeliverySequence, record);
            stream.ByTransaction.Add(request.Key.TxnId, record);
            stream.HighestTransaction = request.Key.TxnId;
            // Checks run in this order: ineligible first, then any lease difference including
            // version, then a lease already at ulong.MaxValue.
            uint reject = !eligible ? RejectedIneligible :
                !request.ExpectedLease.Equals(currentLease) ? RejectedStaleLease :
                currentLease.Version == ulong.MaxValue ? RejectedExhausted : 0;
            if (reject != 0)
            {
                // A refused request is aborted with its reason code and kept as a terminal record,
                // and the reply's state is overridden to 5.
                stream.Receiver.Abort(request.DeliverySequence, reject);
                RememberTerminal(record);
                result.State = 5;
                result.Reason = reject == RejectedExhausted ?
                    "reflection-lease-exhausted" :
                    reject == RejectedIneligible ? "reflection-ineligible" :
                    "stale-reflection-lease";
                return result;
            }
            // An accepted request waits here until the current holder confirms release.
            pending = record;
            phase = ProjectileReflectionPhase.AwaitingRelease;
            return result;
        }
        public bool ConfirmReleased(ProjectileReflectionRequest request,
            ProjectileReflectionParticipant authenticatedSource,
            uint releasedStateHash, out ProjectileReflectionGrant grant)
        {
            grant = null;
            // A zero hash counts as no evidence, and only the pending delivery can be confirmed.
            if (pending == null || !pending.Request.SameDelivery(request) ||
                releasedStateHash == 0) return false;
            // A repeated confirmation after the grant returns the same grant, but only for the
            // same previous holder and hash; anything else yields false and a null grant.
            if (phase == ProjectileReflectionPhase.AwaitingApplication)
            {
                grant = pending.Grant;
                if (grant.PreviousHolder.Equals(authenticatedSource) &&
                    grant.ReleasedStateHash == releasedStateHash) return true;
                grant = null;
                return false;
            }
            // The first confirmation must come from the current holder while the phase is
            // AwaitingRelease.
            if (phase != ProjectileReflectionPhase.AwaitingRelease ||
                !holder.Equals(authenticatedSource)) return false;
            // The grant records the old holder as previous holder. Its lease becomes current
            // before the holder moves to the requester, so CanSimulate accepts only the new lease
            // and new holder together.
            grant = new ProjectileReflectionGrant(pending.Request, holder, releasedStateHash);
            pending.Grant = grant;
            currentLease = grant.Lease;
            holder = request.Requester;
            // The receiver marks the delivery executing once authority has changed hands.
            pending.Stream.Receiver.MarkExecuting(pending.Request.DeliverySequence);
            phase = ProjectileReflectionPhase.AwaitingApplication;
            return true;
        }
        Record Find(ProjectileReflectionRequest request)
        {
            // Returns null for an unknown requester, an evicted or unknown sequence, or a
            // different delivery under the same sequence.
            if (request == null) return null;
            Stream stream;
            Record record;
            if (!streams.TryGetValue(request.Requester, out stream) ||
                !stream.BySequence.TryGetValue(request.DeliverySequence, out record) ||
                !record.Request.SameDelivery(request)) return null;
            return record;
        }
        public bool ReportApplied(ProjectileReflectionGrant grant,
            ProjectileReflectionParticipant authenticatedSource, uint resultHash)
        {
            Record record = Find(grant == null ? null : grant.Request);
            if (record == null || record.Grant == null || !record.Grant.SameGrant(grant) ||
                !record.Request.Requester.Equals(authenticatedSource) ||
                resultHash == 0) return false;
            // If the delivery is already in state 4, a repeated report succeeds only when it
            // carries the same result hash.
            byte state = record.Stream.Receiver.StateOfSequence(record.Request.DeliverySequence);
            if (state == 4)
                return record.Stream.Receiver.ResultHashOf(record.Request.DeliverySequence) ==
                    resultHash;
            // A first report needs this record pending in AwaitingApplication, under the grant's
            // lease, and sent by the current holder, which ConfirmReleased made the requester.
            if (phase != ProjectileReflectionPhase.AwaitingApplication ||
                !ReferenceEquals(record, pending) || !currentLease.Equals(grant.Lease) ||
                !holder.Equals(authenticatedSource)) return false;
            // The commit happens before the record joins the bounded terminal history and the
            // handoff returns to Stable.
            record.Stream.Receiver.Commit(record.Request.DeliverySequence, resultHash);
            RememberTerminal(record);
            pending = null;
            phase = ProjectileReflectionPhase.Stable;
            return true;
        }
        public bool ResumeAuthority(ProjectileReflectionGrant grant,
            ProjectileReflectionParticipant authenticatedSource)
        {
            Record record = Find(grant == null ? null : grant.Request);
            // This needs Stable after a grant. The lease is kept and only the holder returns to
            // the grant's previous holder.
            if (record == null || record.Grant == null || !record.Grant.SameGrant(grant) ||
                phase != ProjectileReflectionPhase.Stable ||
                !holder.Equals(authenticatedSource) || !currentLease.Equals(grant.Lease))
                return false;
            // The lease is left as is, so the same lease version now names the previous holder.
            holder = record.Grant.PreviousHolder;
            return true;
        }
        public bool ReportIndeterminate(ProjectileReflectionGrant grant,
            ProjectileReflectionParticipant authenticatedSource)
        {
            // Only the current holder can declare the pending granted delivery indeterminate.
            if (pending == null || grant == null || pending.Grant == null ||
                !pending.Grant.SameGrant(grant) || !holder.Equals(authenticatedSource))
                return false;
            // Repeating the report is idempotent.
            if (phase == ProjectileReflectionPhase.Indeterminate) return true;
            if (phase != ProjectileReflectionPhase.AwaitingApplication) return false;
            // In Indeterminate, CanSimulate refuses every lease and holder pair.
            pending.Stream.Receiver.MarkIndeterminate(pending.Request.DeliverySequence);
            phase = ProjectileReflectionPhase.Indeterminate;
            return true;
        }
        public byte StateOf(ProjectileReflectionRequest request)
        {
            Record record = Find(request);
            // Returns 0 when no retained record matches.
            return record == null ? (byte)0 :
                record.Stream.Receiver.StateOfSequence(record.Request.DeliverySequence);
        }
        public uint ResultHashOf(ProjectileReflectionRequest request)
        {
            Record record = Find(request);
            return record == null ? 0 :
                record.Stream.Receiver.ResultHashOf(record.Request.DeliverySequence);
        }
        public bool CanSimulate(ProjectileReflectionLease lease,
            ProjectileReflectionParticipant participant)
        {
            // True only for the exact current lease and holder, and never in the Indeterminate or
            // Retired phase.
            return phase != ProjectileReflectionPhase.Indeterminate &&
                phase != ProjectileReflectionPhase.Retired &&
                currentLease.Equals(lease) && holder.Equals(participant);
        }
        public void Retire(uint reasonHash)
        {
            // A zero reason is refused, and a second retirement does nothing.
            if (reasonHash == 0)
                throw new ArgumentException("Retirement requires a reason.");
            if (phase == ProjectileReflectionPhase.Retired) return;
            if (pending != null)
            {
                // Before release, nothing has moved, so the delivery is aborted with the reason
                // hash. After release its outcome is unknown, so it is marked indeterminate and is
                // not added to the terminal history.
                if (phase == ProjectileReflectionPhase.AwaitingRelease)
                {
                    pending.Stream.Receiver.Abort(pending.Request.DeliverySequence,
                        reasonHash);
                    RememberTerminal(pending);
                }
                else pending.Stream.Receiver.MarkIndeterminate(
                    pending.Request.DeliverySequence);
            }
            // Once retired, Receive answers every request with stale-reflection-namespace.
            phase = ProjectileReflectionPhase.Retired;
        }
        static void RememberTerminal(Record record)
        {
            Stream stream = record.Stream;
            // Keeps at most 256 terminal sequences per stream, evicting the oldest from both
            // indexes; the 257th entry evicts the first. A later repeat of an evicted transaction
            // then gets outcome 3 in Receive.
            stream.Terminals.Enqueue(record.Request.DeliverySequence);
            while (stream.Terminals.Count > 256)
            {
                ulong sequence = stream.Terminals.Dequeue();
                Record evicted = stream.BySequence[sequence];
                stream.BySequence.Remove(sequence);
                stream.ByTransaction.Remove(evicted.Request.Key.TxnId);
            }
        }
        /// <summary>
        /// Links a request to its stream and, once it is released, to its grant.
        /// </summary>
        sealed class Record
        {
            public ProjectileReflectionRequest Request;
            public Stream Stream;
            public ProjectileReflectionGrant Grant;
        }
        /// <summary>
        /// One sequence and transaction namespace per participant identity.
        /// </summary>
        sealed class Stream
        {
            /// <summary>
            /// The last admitted transaction id, used as a floor for new ones.
            /// </summary>
            public ulong HighestTransaction;
            public readonly ReliableTransactionReceiver Receiver =
                new ReliableTransactionReceiver();
            public readonly Dictionary<ulong, Record> BySequence =
                new Dictionary<ulong, Record>();
            public readonly Dictionary<ulong, Record> ByTransaction =
                new Dictionary<ulong, Record>();
            /// <summary>
            /// Terminal sequences in the order they finished, used for eviction.
            /// </summary>
            public readonly Queue<ulong> Terminals = new Queue<ulong>();
        }
    }

    // Per-actor adapter.
    public sealed class ProjectileReflectionEndpoint
    {
        /// <summary>
        /// The actor's local view of the lease, advanced by ObserveLease, TryBeginExecution and
        /// TryResumeAuthority.
        /// </summary>
        ProjectileReflectionLease lease;
        ProjectileReflectionParticipant holder;
        readonly ProjectileReflectionParticipant local;
        /// <summary>
        /// expected is the local request awaiting a grant; releasedFor is the request for which
        /// local simulation was given up.
        /// </summary>
        ProjectileReflectionRequest expected, releasedFor;
        uint releasedHash;
        /// <summary>
        /// The highest lease version this actor no longer owns; TryBeginExecution refuses grants at
        /// or below it.
        /// </summary>
        ulong releasedThrough;
        ProjectileReflectionGrant execution;
        /// <summary>
        /// Starts at 0 and is set to 3 while a native call runs, 4 after success, and 6 after
        /// failure or closing.
        /// </summary>
        byte executionState;
        uint executionResultHash;
        /// <summary>
        /// inNativeCall and inReleaseCall block other entry points while a callback runs; closed is
        /// never reset.
        /// </summary>
        bool ownsSimulation, inNativeCall, inReleaseCall, closed;

        public ProjectileReflectionEndpoint(ProjectileReflectionLease initialLease,
            ProjectileReflectionParticipant initialHolder,
            ProjectileReflectionParticipant localParticipant)
        {
            if (!initialLease.IsValid || !initialHolder.IsValid ||
                !localParticipant.IsValid)
                throw new ArgumentException("Invalid reflection endpoint identity.");
            lease = initialLease;
            holder = initialHolder;
            local = localParticipant;
            // Only the initial holder starts with ownership.
            ownsSimulation = local.Equals(initialHolder);
        }
        public bool CanSimulate { get { return !closed && ownsSimulation; } }
        public byte ExecutionState { get { return executionState; } }
        public uint ExecutionResultHash { get { return executionResultHash; } }
        public ProjectileReflectionLease CurrentLease { get { return lease; } }
        public bool Expect(ProjectileReflectionRequest request)
        {
            // Expect is refused during callbacks, and the request must be this actor's and name
            // the current local lease.
            if (closed || inNativeCall || inReleaseCall || request == null || !request.IsValid ||
                !request.Requester.Equals(local) ||
                !lease.Equals(request.ExpectedLease)) return false;
            // Only one request is outstanding: a repeat of the same delivery succeeds, and a
            // different one fails.
            if (expected != null) return expected.SameDelivery(request);
            expected = request;
            return true;
        }
        public bool ObserveRejection(ProjectileReflectionRequest request,
            byte state, uint resultHash)
        {
            // The expectation is cleared only by state 5 with a nonzero hash for the same
            // delivery.
            if (closed || state != 5 || resultHash == 0 ||
                expected == null || !expected.SameDelivery(request)) return false;
            expected = null;
            return true;
        }
        public bool ObserveLease(ProjectileReflectionLease authoritativeLease,
            ProjectileReflectionParticipant authoritativeHolder)
        {
            // The observed lease must be for the same projectile and no older.
            if (closed || !authoritativeLease.IsValid || !authoritativeHolder.IsValid ||
                !lease.SameProjectile(authoritativeLease) ||
                authoritativeLease.Version < lease.Version) return false;
            // At the same version, nothing changes; the call only checks that both sides agree on
            // the holder.
            if (authoritativeLease.Version == lease.Version)
                return holder.Equals(authoritativeHolder);
            lease = authoritativeLease;
            holder = authoritativeHolder;
            // A newer lease always drops local ownership, even when the actor is named holder;
            // ownership returns only through TryBeginExecution or TryResumeAuthority.
            ownsSimulation = false;
            // A version held by someone else is recorded as released, so a grant at that version
            // is refused later.
            if (!holder.Equals(local))
                releasedThrough = Math.Max(releasedThrough, lease.Version);
            if (expected != null)
            {
                // expected survives only if this actor holds exactly one version past it; for
                // example, expected at version 5 survives an observed version 6 held locally but
                // not version 7.
                if (!holder.Equals(local) || expected.ExpectedLease.Version == ulong.MaxValue ||
                    expected.ExpectedLease.Version + 1UL != lease.Version) expected = null;
            }
            return true;
        }
        public bool TryRelease(ProjectileReflectionRequest request,
            Func<uint> captureStoppedState, out uint stateHash)
        {
            stateHash = 0;
            if (closed || request == null || !request.IsValid ||
                captureStoppedState == null || inNativeCall || inReleaseCall) return false;
            // A repeat for the same delivery returns the cached hash; if the earlier capture
            // failed, the hash is 0 and the call returns false.
            if (releasedFor != null && releasedFor.SameDelivery(request))
            {
                stateHash = releasedHash;
                return stateHash != 0;
            }
            if (!ownsSimulation || !lease.Equals(request.ExpectedLease)) return false;
            // Ownership is dropped before the callback runs, so a re-entrant path already sees the
            // simulation as given up.
            ownsSimulation = false;
            releasedThrough = Math.Max(releasedThrough, lease.Version);
            releasedFor = request;
            releasedHash = 0;
            inReleaseCall = true;
            try
            {
                uint captured = captureStoppedState();
                // A zero capture, closing during the callback, a lease change or regained
                // ownership closes the endpoint for good.
                if (captured == 0 || closed ||
                    !lease.Equals(request.ExpectedLease) || ownsSimulation)
                {
                    closed = true;
                    return false;
                }
                releasedHash = captured;
                stateHash = releasedHash;
                return true;
            }
            catch
            {
                closed = true;
                return false;
            }
            finally { inReleaseCall = false; }
        }
        public byte Execute(ProjectileReflectionGrant grant, Func<uint> applyNative)
        {
            // A repeat of the executed grant returns the recorded state without calling native
            // code again.
            if (grant != null && execution != null && execution.SameGrant(grant)) return executionState;
            if (applyNative == null || !TryBeginExecution(grant)) return 0;
            uint result = 0;
            // An exception leaves result at 0, which CompleteExecution treats as failure, closing
            // the endpoint.
            try { result = applyNative(); }
            catch { }
            return CompleteExecution(grant, result);
        }
        public bool TryBeginExecution(ProjectileReflectionGrant grant)
        {
            if (closed || inNativeCall || inReleaseCall || grant == null ||
                expected == null || !expected.SameDelivery(grant.Request))
                return false;
            ProjectileReflectionParticipant requester = grant.Request.Requester;
            // The grant's version must exceed releasedThrough and not be older than the local
            // lease, and at an equal version this actor must already hold it. If this actor was
            // the previous holder, its own release evidence must match. For example, with
            // releasedThrough 5, version 6 passes and version 5 fails.
            if (!requester.Equals(local) ||
                !lease.SameProjectile(grant.Lease) ||
                grant.Lease.Version <= releasedThrough ||
                grant.Lease.Version < lease.Version ||
                (grant.Lease.Version == lease.Version && !holder.Equals(local)) ||
                (grant.PreviousHolder.Equals(local) &&
                    (releasedFor == null || !releasedFor.SameDelivery(grant.Request) ||
                     releasedHash != grant.ReleasedStateHash))) return false;
            // The lease and ownership are taken before the native call, so CompleteExecution can
            // detect changes made during it.
            execution = grant;
            executionState = 3;
            executionResultHash = 0;
            expected = null;
            lease = grant.Lease;
            holder = local;
            ownsSimulation = true;
            inNativeCall = true;
            return true;
        }
        public byte CompleteExecution(ProjectileReflectionGrant grant, uint resultHash)
        {
            if (grant == null || execution == null || !execution.SameGrant(grant)) return 0;
            // Called with no open native call, it only reports the recorded state.
            if (!inNativeCall) return executionState;
            // A zero result, closing, lost ownership or a lease change during the call ends in
            // state 6 with the endpoint closed.
            if (resultHash == 0 || closed || !ownsSimulation ||
                !lease.Equals(grant.Lease) || executionState != 3)
            {
                ownsSimulation = false;
                executionState = 6;
                closed = true;
            }
            else
            {
                executionResultHash = resultHash;
                executionState = 4;
            }
            inNativeCall = false;
            return executionState;
        }
        // Startup reconciliation. It deliberately does not require a currently
        // held lease; it binds the grant's authoritative lease for the same exact
        // command before accepting that result.
        public bool TryResumeAuthority(ProjectileReflectionGrant grant, uint resultHash)
        {
            if (closed || inNativeCall || inReleaseCall || grant == null ||
                resultHash == 0) return false;
            // Only the actor that released this exact delivery, with the same state hash, can
            // resume authority.
            if (!grant.PreviousHolder.Equals(local)) return false;
            if (releasedFor == null || !releasedFor.SameDelivery(grant.Request)) return false;
            if (releasedHash == 0 || releasedHash != grant.ReleasedStateHash) return false;
            ProjectileReflectionLease authoritative = grant.Lease;
            // The grant's lease may be newer than the local one but not older.
            if (!authoritative.IsValid || !authoritative.SameProjectile(lease) ||
                authoritative.Version < lease.Version) return false;
            lease = authoritative;
            holder = local;
            ownsSimulation = true;
            releasedThrough = Math.Max(releasedThrough, authoritative.Version);
            execution = grant;
            // The supplied result is recorded as a successful execution without running native
            // code.
            executionState = 4;
            executionResultHash = resultHash;
            expected = null;
            return true;
        }
        public bool HandBackAuthority(ProjectileReflectionGrant grant)
        {
            // Hand-back is allowed only after a successful execution under the grant's lease while
            // this actor still owns the simulation.
            if (closed || inNativeCall || inReleaseCall || grant == null ||
                execution == null || !execution.SameGrant(grant) ||
                !lease.Equals(grant.Lease)) return false;
            if (executionState != 4)
                return false;
            if (!ownsSimulation) return false;
            ownsSimulation = false;
            // releasedThrough is raised so this version cannot be executed locally again.
            holder = grant.PreviousHolder;
            expected = null;
            releasedThrough = Math.Max(releasedThrough, grant.Lease.Version);
            return true;
        }
        public void Close()
        {
            closed = true;
            ownsSimulation = false;
            // An execution in progress becomes state 6, and a later CompleteExecution on it also
            // ends in 6.
            if (executionState == 3)
                executionState = 6;
        }
    }
}
