/*
 * Defines the identities used to hand over reflection of one projectile between players: a
 * participant, a versioned lease naming the projectile, a request to take that lease at an
 * expected version, and the resulting grant. Equality on each type compares every identifying
 * field. A grant is built from a request and carries that request's expected lease advanced by one
 * version.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer {
/// <summary>
/// A participant is identified by slot, incarnation and connection generation together, so the same
/// slot under a new generation compares as a different participant.
/// </summary>
public struct ProjectileReflectionParticipant : IEquatable<ProjectileReflectionParticipant> {
    public readonly byte Slot;
    public readonly Guid Incarnation;
    public readonly uint ConnectionGeneration;
    public ProjectileReflectionParticipant(byte slot, Guid incarnation, uint connectionGeneration) { Slot = slot; Incarnation = incarnation; ConnectionGeneration = connectionGeneration; }
    /// <summary>
    /// Only slots 0 to 3 are valid, and an empty incarnation or a zero generation marks an unset
    /// participant.
    /// </summary>
    public bool IsValid { get { return Slot < 4 && Incarnation != Guid.Empty && ConnectionGeneration != 0; } }
    public bool Equals(ProjectileReflectionParticipant other) { return Slot == other.Slot && Incarnation == other.Incarnation && ConnectionGeneration == other.ConnectionGeneration; }
    public override bool Equals(object obj) { return obj is ProjectileReflectionParticipant && Equals((ProjectileReflectionParticipant)obj); }
    /// <summary>
    /// Mixes the same three fields that Equals compares, using the multiplier 397, so equal
    /// participants always hash equally.
    /// </summary>
    public override int GetHashCode() { return ((Incarnation.GetHashCode() * 397) ^ Slot) * 397 ^ (int)ConnectionGeneration; }
}
/// <summary>
/// Session, branch, authority incarnation, floor and projectile id identify one projectile, and
/// Version counts how many times its lease has moved on.
/// </summary>
public struct ProjectileReflectionLease : IEquatable<ProjectileReflectionLease> {
    public readonly Guid WireSession, Branch, AuthorityIncarnation;
    public readonly ushort Floor;
    public readonly uint ProjectileId;
    public readonly ulong Version;
    public ProjectileReflectionLease(Guid wireSession, Guid branch, Guid authorityIncarnation, ushort floor, uint projectileId, ulong version) { WireSession = wireSession; Branch = branch; AuthorityIncarnation = authorityIncarnation; Floor = floor; ProjectileId = projectileId; Version = version; }
    /// <summary>
    /// Branch is not checked, so a lease with an empty branch can still be valid.
    /// </summary>
    public bool IsValid { get { return WireSession != Guid.Empty && AuthorityIncarnation != Guid.Empty && Floor != 0 && ProjectileId != 0 && Version != 0; } }
    /// <summary>
    /// Ignores Version, so two versions of one projectile's lease are the same projectile but are
    /// not Equal.
    /// </summary>
    public bool SameProjectile(ProjectileReflectionLease other) { return WireSession == other.WireSession && Branch == other.Branch && AuthorityIncarnation == other.AuthorityIncarnation && Floor == other.Floor && ProjectileId == other.ProjectileId; }
    public bool Equals(ProjectileReflectionLease other) { return SameProjectile(other) && Version == other.Version; }
    public override bool Equals(object obj) { return obj is ProjectileReflectionLease && Equals((ProjectileReflectionLease)obj); }
    public override int GetHashCode() { return ((((WireSession.GetHashCode() * 397 ^ Branch.GetHashCode()) * 397 ^ AuthorityIncarnation.GetHashCode()) * 397 ^ Floor) * 397 ^ (int)ProjectileId) * 397 ^ Version.GetHashCode(); }
    /// <summary>
    /// Returns a copy with Version one higher, for example 7 becomes 8. It throws instead of
    /// wrapping at ulong.MaxValue and also throws when the lease is invalid.
    /// </summary>
    public ProjectileReflectionLease Next() { if (!IsValid || Version == ulong.MaxValue) throw new InvalidOperationException("Reflection lease exhausted; replace the namespace."); return new ProjectileReflectionLease(WireSession, Branch, AuthorityIncarnation, Floor, ProjectileId, Version + 1); }
}
public sealed class ProjectileReflectionRequest {
    public readonly ProjectileReflectionLease ExpectedLease;
    public readonly ProjectileReflectionParticipant Requester;
    public readonly ulong DeliverySequence;
    public readonly TransactionKey Key;
    public readonly uint PayloadHash;
    /// <summary>
    /// The transaction key combines the lease's branch, the requester's incarnation and the
    /// caller's transaction id, so changing either side's identity changes the key.
    /// </summary>
    public ProjectileReflectionRequest(ProjectileReflectionLease expectedLease, ProjectileReflectionParticipant requester, ulong deliverySequence, ulong transactionId, uint payloadHash) { ExpectedLease = expectedLease; Requester = requester; DeliverySequence = deliverySequence; Key = new TransactionKey(expectedLease.Branch, requester.Incarnation, 5, transactionId); PayloadHash = payloadHash; }
    /// <summary>
    /// DeliverySequence excludes 0 and ulong.MaxValue, the same range the delivery wire accepts for
    /// sequences.
    /// </summary>
    public bool IsValid { get { return ExpectedLease.IsValid && Requester.IsValid && DeliverySequence != 0 && DeliverySequence != ulong.MaxValue && Key.IsValid && PayloadHash != 0; } }
    /// <summary>
    /// Compares everything except DeliverySequence, so the same command resent under a new delivery
    /// sequence still matches. SameDelivery adds the sequence.
    /// </summary>
    public bool SameCommand(ProjectileReflectionRequest other) { return other != null && ExpectedLease.Equals(other.ExpectedLease) && Requester.Equals(other.Requester) && Key.Equals(other.Key) && PayloadHash == other.PayloadHash; }
    public bool SameDelivery(ProjectileReflectionRequest other) { return SameCommand(other) && DeliverySequence == other.DeliverySequence; }
}
public sealed class ProjectileReflectionGrant {
    public readonly ProjectileReflectionRequest Request;
    public readonly ProjectileReflectionLease Lease;
    public readonly ProjectileReflectionParticipant PreviousHolder;
    public readonly uint ReleasedStateHash;
    /// <summary>
    /// Rejects a null or invalid request, an invalid previous holder or a zero hash with
    /// ArgumentException. Lease is the expected lease's Next(), which throws
    /// InvalidOperationException when the version is already at its maximum.
    /// </summary>
    internal ProjectileReflectionGrant(ProjectileReflectionRequest request, ProjectileReflectionParticipant previousHolder, uint releasedStateHash) { if (request == null || !request.IsValid || !previousHolder.IsValid || releasedStateHash == 0) throw new ArgumentException("Invalid reflection grant."); Request = request; Lease = request.ExpectedLease.Next(); PreviousHolder = previousHolder; ReleasedStateHash = releasedStateHash; }
    public bool SameGrant(ProjectileReflectionGrant other) { return other != null && Request.SameDelivery(other.Request) && Lease.Equals(other.Lease) && PreviousHolder.Equals(other.PreviousHolder) && ReleasedStateHash == other.ReleasedStateHash; }
}
}
