/*
 * Defines immutable frames for the reflection exchange: a message carries a kind plus a request,
 * snapshot or lease-lookup payload, and a lookup reports a projectile's lease status and holder.
 * Grant rebuilds grant evidence from result-bearing messages.
 */
using System;

namespace EtgMultiplayer
{
    public sealed class ProjectileReflectionMessage
    {
        public readonly ProjectileReflectionMessageKind Kind;
        public readonly ProjectileReflectionRequest Request;
        public readonly ProjectileReflectionReplicaState Snapshot;
        public readonly ProjectileReflectionLeaseLookup Lookup;
        public readonly ProjectileReflectionParticipant PreviousHolder;
        public readonly uint ReleasedStateHash;
        public readonly uint ResultHash;
        public readonly byte State;
        readonly byte[] invocation;
        readonly byte[] stateBytes;
        /// <summary>
        /// Each read returns a copy, so callers cannot change the stored bytes.
        /// </summary>
        public byte[] Invocation { get { return (byte[])invocation.Clone(); } }
        public byte[] StateBytes { get { return (byte[])stateBytes.Clone(); } }
        internal ProjectileReflectionMessage(ProjectileReflectionMessageKind kind,
            ProjectileReflectionRequest request, ProjectileReflectionParticipant previousHolder,
            uint releasedStateHash, uint resultHash, byte state,
            byte[] invocation, byte[] stateBytes)
        {
            Kind = kind; Request = request; PreviousHolder = previousHolder;
            ReleasedStateHash = releasedStateHash; ResultHash = resultHash;
            State = state;
            // Invocation bytes are copied without a null check, while null state bytes become an
            // empty array.
            this.invocation = (byte[])invocation.Clone();
            this.stateBytes = stateBytes == null ? new byte[0] : (byte[])stateBytes.Clone();
        }
        internal ProjectileReflectionMessage(ProjectileReflectionReplicaState snapshot)
        {
            Kind = ProjectileReflectionMessageKind.Snapshot;
            Snapshot = snapshot;
            // A snapshot frame reports state 4 and uses the snapshot's hash as its result hash.
            State = 4;
            ResultHash = snapshot.StateHash;
            invocation = new byte[0];
            stateBytes = snapshot.StateBytes;
        }
        internal ProjectileReflectionMessage(ProjectileReflectionMessageKind kind,
            ProjectileReflectionLeaseLookup lookup)
        {
            // A lookup frame has no request and carries empty byte arrays.
            Kind = kind;
            Lookup = lookup;
            invocation = new byte[0];
            stateBytes = new byte[0];
        }

        // Rebuild the immutable lease evidence carried by result-bearing frames.
        public ProjectileReflectionGrant Grant()
        {
            // Only Grant, Applied and Result frames that carry a nonzero released hash, a valid
            // previous holder and a lease version below ulong.MaxValue yield a grant; all other
            // frames yield null.
            if ((Kind != ProjectileReflectionMessageKind.Grant &&
                    Kind != ProjectileReflectionMessageKind.Applied &&
                    Kind != ProjectileReflectionMessageKind.Result) ||
                ReleasedStateHash == 0 || !PreviousHolder.IsValid ||
                Request.ExpectedLease.Version == ulong.MaxValue) return null;
            return new ProjectileReflectionGrant(Request, PreviousHolder, ReleasedStateHash);
        }
    }

    public sealed class ProjectileReflectionLeaseLookup
    {
        /// <summary>
        /// Nonce is carried unchanged alongside the projectile id.
        /// </summary>
        public readonly uint ProjectileId;
        public readonly ulong Nonce;
        public readonly ProjectileReflectionLeaseStatus Status;
        public readonly ProjectileReflectionLease Lease;
        public readonly ProjectileReflectionParticipant Holder;
        internal ProjectileReflectionLeaseLookup(uint projectileId, ulong nonce,
            ProjectileReflectionLeaseStatus status, ProjectileReflectionLease lease,
            ProjectileReflectionParticipant holder)
        {
            ProjectileId = projectileId; Nonce = nonce;
            Status = status; Lease = lease; Holder = holder;
        }
    }
}
