/*
 * Encodes, decodes and checks the lifecycle messages for projectile reflection, and uses those
 * checks to guard a reliable delivery channel. Messages built through the Create methods and
 * messages decoded through TryRead meet the same field rules, because TryRead passes its parsed
 * fields to Create and TryReadSnapshot goes through CreateSnapshot. ValidRoute then picks, for
 * each message kind, which end of a route must be the authority: slot 0 with the route's
 * AuthorityIncarnation. ProjectileReflectionMessageDelivery runs ValidRoute before it encodes an
 * outbound message. It decodes and checks inbound message bytes before the channel accepts the
 * envelope.
 */
using System;
using System.IO;

namespace EtgMultiplayer
{
    // One transport envelope carries exactly one lifecycle message. The kind
    // byte selects the codec; requests and releases carry no state bytes.
    public static class ProjectileReflectionMessageCodec
    {
        /// <summary>
        /// First byte of every encoding in this codec. TryRead and TryReadLeaseLookupFields reject
        /// any packet with another value here.
        /// </summary>
        public const byte Format = 1;
        /// <summary>
        /// Fixed prefix of a general lifecycle message, before the invocation and state bytes. It
        /// holds a 4-byte header, a 62-byte lease, two participants, the delivery sequence, the
        /// transaction id, the payload hash, two hashes and two ushort lengths. For example, a
        /// Grant with the 108-byte invocation and 40 state bytes encodes to 140 + 108 + 40 = 288
        /// bytes.
        /// </summary>
        public const int HeaderSize = 140;
        /// <summary>
        /// Snapshot prefix: a 4-byte header, the 62-byte lease, the holder participant, the world
        /// sequence, the state hash and a ushort state length, then the state bytes.
        /// </summary>
        public const int SnapshotHeaderSize = 97;
        /// <summary>
        /// A query is the 4-byte header, the uint projectile id and the ulong nonce. Busy and
        /// Unavailable replies have this size too, and the lease of an Available reply starts at
        /// this offset.
        /// </summary>
        public const int LeaseQuerySize = 4 + 4 + 8;
        /// <summary>
        /// Available reply: the 16 query bytes, the lease at offsets 16 to 77, and the holder
        /// participant from offset 78 to the end.
        /// </summary>
        public const int LeaseReplySize = 99;
        /// <summary>
        /// Cap on state bytes, enforced when a message is built and when it is decoded; it also
        /// keeps the ushort length written by Encode in range. Together with the 108-byte
        /// invocation, it limits a general packet to 140 + 108 + 782 = 1030 bytes, the first limit
        /// TryRead checks.
        /// </summary>
        public const int MaximumStateBytes = 782;

        /// <summary>
        /// Matches only the all-default participant. Request messages and non-Available lookup
        /// replies require it. A participant with only some fields zero does not count as empty
        /// here.
        /// </summary>
        private static bool EmptyParticipant(
            ProjectileReflectionParticipant value)
        {
            return value.Slot == 0 && value.Incarnation == Guid.Empty
                && value.ConnectionGeneration == 0;
        }
        /// <summary>
        /// The authority is whichever side has slot 0 and the route's AuthorityIncarnation.
        /// Snapshot, Release, Grant and Result need Local to be that authority; Request, Applied
        /// and Released need Remote to be it. Lease-bearing kinds must also have their lease
        /// contained in the route, and an unknown kind returns false.
        /// </summary>
        public static bool ValidRoute(
            ProjectileReflectionMessage message,
            ProjectileReflectionDeliveryRoute route)
        {
            if (message == null || route == null || !route.IsValid)
                return false;
            bool authorityIsLocal = route.Local.Slot == 0
                && route.Local.Incarnation == route.AuthorityIncarnation;
            bool authorityIsRemote = route.Remote.Slot == 0
                && route.Remote.Incarnation == route.AuthorityIncarnation;
            // Snapshots go only from the authority to a nonzero slot, and their embedded lease
            // must belong to the route.
            if (message.Kind == ProjectileReflectionMessageKind.Snapshot)
                return message.Snapshot != null
                    && route.Contains(message.Snapshot.Lease)
                    && authorityIsLocal
                    && route.Remote.Slot != 0;
            // Lookups carry no Request, so ValidLeaseRoute checks them, using its default incoming
            // flag of false.
            if (message.Kind == ProjectileReflectionMessageKind.LeaseQuery
                || message.Kind == ProjectileReflectionMessageKind.LeaseReply)
                return message.Lookup != null
                    && ValidLeaseRoute(message.Kind, message.Lookup.Status,
                        message.Lookup.Lease, route);
            // Every kind left carries a Request. A null Request, or an expected lease outside the
            // route, rejects the message before its kind is examined.
            if (message.Request == null
                || !route.Contains(message.Request.ExpectedLease))
                return false;
            // The requester sends Request and Applied to a remote authority, so Local must be the
            // requester named in the message.
            if (message.Kind == ProjectileReflectionMessageKind.Request
                || message.Kind == ProjectileReflectionMessageKind.Applied)
                return authorityIsRemote
                    && route.Local.Equals(message.Request.Requester);
            // Release goes from the authority to the previous holder, and Released goes back from
            // that holder. Local and Remote therefore swap roles between the two.
            if (message.Kind == ProjectileReflectionMessageKind.Release)
                return authorityIsLocal
                    && route.Remote.Equals(message.PreviousHolder);
            if (message.Kind == ProjectileReflectionMessageKind.Released)
                return authorityIsRemote
                    && route.Local.Equals(message.PreviousHolder);
            // Grant and Result are the authority's answers, so Remote must be the requester.
            if (message.Kind == ProjectileReflectionMessageKind.Grant
                || message.Kind == ProjectileReflectionMessageKind.Result)
                return authorityIsLocal
                    && route.Remote.Equals(message.Request.Requester);
            // Snapshot and lookup kinds returned earlier, so this catches only kind bytes that no
            // branch names.
            return false;
        }

        // A snapshot's embedded lease must match the route before it is
        // enqueued.
        public static ProjectileReflectionMessage CreateSnapshot(
            ProjectileReflectionReplicaState snapshot)
        {
            // Only null is rejected here. The lease check happens later, in ValidRoute when the
            // message is enqueued.
            return snapshot == null
                ? null
                : new ProjectileReflectionMessage(snapshot);
        }
        /// <summary>
        /// Projectile id 0 and nonces of 0 or ulong.MaxValue are refused, the same values
        /// TryReadLeaseLookupFields rejects on decode. The lease and holder stay default because a
        /// query carries neither.
        /// </summary>
        public static ProjectileReflectionMessage CreateLeaseQuery(
            uint projectileId, ulong nonce)
        {
            if (projectileId == 0 || nonce == 0
                || nonce == ulong.MaxValue)
                return null;
            return new ProjectileReflectionMessage(
                ProjectileReflectionMessageKind.LeaseQuery,
                new ProjectileReflectionLeaseLookup(projectileId,
                    nonce, ProjectileReflectionLeaseStatus.Query,
                    default(ProjectileReflectionLease),
                    default(ProjectileReflectionParticipant)));
        }
        /// <summary>
        /// Copies the query's projectile id and nonce into the reply so the asker can match the
        /// two. The query must still have Query status and pass the same id and nonce checks as
        /// CreateLeaseQuery.
        /// </summary>
        public static ProjectileReflectionMessage CreateLeaseReply(
            ProjectileReflectionLeaseLookup query,
            ProjectileReflectionLeaseStatus status,
            ProjectileReflectionLease lease,
            ProjectileReflectionParticipant holder)
        {
            if (query == null
                || query.Status != ProjectileReflectionLeaseStatus.Query
                || query.ProjectileId == 0 || query.Nonce == 0
                || query.Nonce == ulong.MaxValue)
                return null;
            // Available needs a valid lease for the queried projectile and a valid holder. In the
            // else-if, && binds tighter than ||, so it rejects a status other than Busy or
            // Unavailable, any non-default lease, or any non-empty holder.
            if (status == ProjectileReflectionLeaseStatus.Available)
            {
                if (!lease.IsValid
                    || lease.ProjectileId != query.ProjectileId
                    || !holder.IsValid)
                    return null;
            }
            else if (status != ProjectileReflectionLeaseStatus.Busy
                && status != ProjectileReflectionLeaseStatus.Unavailable
                || !lease.Equals(default(ProjectileReflectionLease))
                || !EmptyParticipant(holder))
                return null;
            return new ProjectileReflectionMessage(
                ProjectileReflectionMessageKind.LeaseReply,
                new ProjectileReflectionLeaseLookup(query.ProjectileId,
                    query.Nonce, status, lease, holder));
        }
        /// <summary>
        /// Builds a general lifecycle message, or returns null when any rule fails. TryRead routes
        /// every decoded general message through here, so changing a rule here also changes what is
        /// accepted from the wire.
        /// </summary>
        public static ProjectileReflectionMessage Create(
            ProjectileReflectionMessageKind kind,
            ProjectileReflectionRequest request,
            ProjectileReflectionParticipant previousHolder,
            uint releasedStateHash, uint resultHash, byte state,
            byte[] invocation, byte[] stateBytes)
        {
            // A null state array counts as zero bytes.
            int stateCount = stateBytes == null ? 0 : stateBytes.Length;
            ProjectileReflectionInvocation invocationState;
            // Rules shared by every kind: a valid request, state within the cap, an invocation
            // that decodes for the request's expected lease, and an invocation hash equal to
            // PayloadHash. The hash check ties the invocation bytes to the request.
            if (request == null || !request.IsValid
                || stateCount > MaximumStateBytes
                || !ProjectileReflectionObservationCodec.TryReadInvocation(
                    invocation, request.ExpectedLease, out invocationState)
                || ProjectileReflectionObservationCodec.Hash(invocation)
                    != request.PayloadHash)
                return null;
            // valid stays false for any kind without a branch below, including Snapshot and the
            // lookups, so those yield null.
            bool valid = false;
            bool currentPresent = previousHolder.IsValid;
            bool currentEmpty = EmptyParticipant(previousHolder);
            // Holds only when a previous holder is present, the released hash is nonzero and the
            // lease version is below ulong.MaxValue.
            bool stateBound = currentPresent && releasedStateHash != 0
                && request.ExpectedLease.Version != ulong.MaxValue;
            // Request needs an empty holder and carries no hashes, state or bytes. Release is the
            // same but needs a present holder and a version below the maximum. Released and Grant
            // need stateBound and nonempty bytes whose hash equals releasedStateHash; for example,
            // 40 bytes hashing to H require releasedStateHash H.
            if (kind == ProjectileReflectionMessageKind.Request)
                valid = currentEmpty && releasedStateHash == 0 && resultHash == 0
                    && state == 0
                    && stateCount == 0;
            else if (kind == ProjectileReflectionMessageKind.Release)
                valid = currentPresent && releasedStateHash == 0
                    && resultHash == 0
                    && state == 0
                    && stateCount == 0
                    && request.ExpectedLease.Version != ulong.MaxValue;
            else if (kind == ProjectileReflectionMessageKind.Released
                || kind == ProjectileReflectionMessageKind.Grant)
                valid = stateBound && resultHash == 0 && state == 0
                    && stateCount != 0
                    && ProjectileReflectionObservationCodec.Hash(stateBytes)
                        == releasedStateHash;
            else if (kind == ProjectileReflectionMessageKind.Applied
                || kind == ProjectileReflectionMessageKind.Result)
            {
                // State 4 carries bytes whose hash must equal a nonzero resultHash. State 6
                // carries no bytes and a zero result hash. State 5 is allowed only for Result,
                // with an empty holder, no released hash, a nonzero result hash and no bytes. Any
                // other state leaves valid false.
                if (state == 4)
                    valid = stateBound && resultHash != 0 && stateCount != 0
                        && ProjectileReflectionObservationCodec.Hash(stateBytes)
                            == resultHash;
                else if (state == 6)
                    valid = stateBound && resultHash == 0 && stateCount == 0;
                else if (kind == ProjectileReflectionMessageKind.Result
                    && state == 5)
                    valid = currentEmpty && releasedStateHash == 0
                        && resultHash != 0 && stateCount == 0;
            }
            return valid ? new ProjectileReflectionMessage(kind, request,
                previousHolder, releasedStateHash, resultHash, state,
                invocation, stateBytes) : null;
        }

        /// <summary>
        /// Snapshots use their own layout, and any message with a Lookup uses the lookup layout.
        /// Everything else is written in the exact field order TryRead reads back.
        /// </summary>
        public static byte[] Encode(ProjectileReflectionMessage message)
        {
            if (message == null)
                return null;
            if (message.Kind == ProjectileReflectionMessageKind.Snapshot)
                return EncodeSnapshot(message.Snapshot);
            if (message.Lookup != null)
                return EncodeLeaseLookup(message);
            byte[] invocation = message.Invocation;
            byte[] state = message.StateBytes;
            ProjectileReflectionRequest request = message.Request;
            using (MemoryStream memory = new MemoryStream(
                HeaderSize + invocation.Length + state.Length))
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                // Header bytes: format, kind, state, and a reserved zero that TryRead requires.
                writer.Write(Format);
                writer.Write((byte)message.Kind);
                writer.Write(message.State);
                writer.Write((byte)0);
                ProjectileReflectionLease lease = request.ExpectedLease;
                // Each Guid is 16 bytes; with the ushort floor, the uint id and the ulong version,
                // the lease takes 62 bytes.
                writer.Write(lease.WireSession.ToByteArray());
                writer.Write(lease.Branch.ToByteArray());
                writer.Write(lease.AuthorityIncarnation.ToByteArray());
                writer.Write(lease.Floor);
                writer.Write(lease.ProjectileId);
                writer.Write(lease.Version);
                ProjectileReflectionDeliveryWire.WriteParticipant(writer,
                    request.Requester);
                writer.Write(request.DeliverySequence);
                writer.Write(request.Key.TxnId);
                writer.Write(request.PayloadHash);
                ProjectileReflectionDeliveryWire.WriteParticipant(writer,
                    message.PreviousHolder);
                writer.Write(message.ReleasedStateHash);
                writer.Write(message.ResultHash);
                // Both lengths come before both blocks. A ushort is enough because the invocation
                // is 108 bytes and state is capped at 782.
                writer.Write((ushort)invocation.Length);
                writer.Write((ushort)state.Length);
                writer.Write(invocation);
                writer.Write(state);
                // ToArray returns only the bytes written, not the preset capacity.
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Checks the overall size ceiling and header bytes 0 and 3, then dispatches on the kind
        /// byte to the snapshot, lookup or general reader. message stays null on every failure.
        /// </summary>
        public static bool TryRead(byte[] packet,
            out ProjectileReflectionMessage message)
        {
            message = null;
            // The minimum of 4 makes the header bytes safe to index. The 1030-byte ceiling also
            // applies to snapshots and lookups, because it runs before dispatch.
            if (packet == null || packet.Length < 4
                || packet.Length > HeaderSize
                    + ProjectileReflectionObservationCodec.InvocationSize
                    + MaximumStateBytes
                || packet[0] != Format || packet[3] != 0)
                return false;
            if (packet[1] == (byte)ProjectileReflectionMessageKind.Snapshot)
                return TryReadSnapshot(packet, out message);
            if (IsLeaseLookup(packet, 0))
                return TryReadLeaseLookup(packet, out message);
            // A general message needs at least 140 + 108 = 248 bytes.
            if (packet.Length < HeaderSize
                    + ProjectileReflectionObservationCodec.InvocationSize)
                return false;
            using (MemoryStream memory = new MemoryStream(packet, false))
            using (BinaryReader reader = new BinaryReader(memory))
            {
                // Skips the header; the kind and state are taken directly from packet[1] and
                // packet[2].
                reader.BaseStream.Position = 4;
                ProjectileReflectionLease lease = new ProjectileReflectionLease(
                    new Guid(reader.ReadBytes(16)), new Guid(
                        reader.ReadBytes(16)), new Guid(reader.ReadBytes(16)),
                    reader.ReadUInt16(), reader.ReadUInt32(), reader.ReadUInt64());
                ProjectileReflectionParticipant requester =
                    ProjectileReflectionDeliveryWire.ReadParticipant(reader);
                ProjectileReflectionRequest request =
                    new ProjectileReflectionRequest(lease, requester,
                        reader.ReadUInt64(), reader.ReadUInt64(),
                        reader.ReadUInt32());
                ProjectileReflectionParticipant previousHolder =
                    ProjectileReflectionDeliveryWire.ReadParticipant(reader);
                uint releasedStateHash = reader.ReadUInt32();
                uint resultHash = reader.ReadUInt32();
                int invocationCount = reader.ReadUInt16();
                int stateCount = reader.ReadUInt16();
                // The length must match exactly, so trailing or missing bytes reject the packet.
                // For example, 40 state bytes require exactly 140 + 108 + 40 = 288.
                if (invocationCount
                        != ProjectileReflectionObservationCodec.InvocationSize
                    || stateCount > MaximumStateBytes
                    || packet.Length != HeaderSize + invocationCount + stateCount)
                    return false;
                // Create re-applies every semantic rule. The kind byte is cast without a range
                // check, so an unknown kind comes back as null.
                message = Create((ProjectileReflectionMessageKind)packet[1],
                    request, previousHolder, releasedStateHash, resultHash,
                    packet[2], reader.ReadBytes(invocationCount),
                    reader.ReadBytes(stateCount));
                return message != null;
            }
        }

        /// <summary>
        /// Writes 16 bytes, or 99 when the status is Available.
        /// </summary>
        private static byte[] EncodeLeaseLookup(
            ProjectileReflectionMessage message)
        {
            ProjectileReflectionLeaseLookup lookup = message.Lookup;
            bool snapshot = lookup.Status
                == ProjectileReflectionLeaseStatus.Available;
            using (MemoryStream memory = new MemoryStream(
                snapshot ? LeaseReplySize : LeaseQuerySize))
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write(Format);
                writer.Write((byte)message.Kind);
                writer.Write((byte)lookup.Status);
                writer.Write((byte)0);
                writer.Write(lookup.ProjectileId);
                writer.Write(lookup.Nonce);
                // Only Available replies carry a lease and holder; other lookups end after the
                // nonce.
                if (snapshot)
                {
                    ProjectileReflectionLease lease = lookup.Lease;
                    writer.Write(lease.WireSession.ToByteArray());
                    writer.Write(lease.Branch.ToByteArray());
                    writer.Write(lease.AuthorityIncarnation.ToByteArray());
                    writer.Write(lease.Floor);
                    writer.Write(lease.ProjectileId);
                    writer.Write(lease.Version);
                    ProjectileReflectionDeliveryWire.WriteParticipant(writer,
                        lookup.Holder);
                }
                return memory.ToArray();
            }
        }
        /// <summary>
        /// The authority end must be slot 0 with the route's incarnation, and the requester end
        /// must be a nonzero slot. An Available reply's lease must also lie inside the route.
        /// </summary>
        private static bool ValidLeaseRoute(
            ProjectileReflectionMessageKind kind,
            ProjectileReflectionLeaseStatus status,
            ProjectileReflectionLease lease,
            ProjectileReflectionDeliveryRoute route,
            bool incoming = false)
        {
            bool queried = kind == ProjectileReflectionMessageKind.LeaseQuery;
            // sender is true when Local is the authority. An outbound query (incoming false) makes
            // Remote the authority; an outbound reply makes Local the authority. incoming true
            // flips both cases.
            bool sender = (queried == incoming);
            ProjectileReflectionParticipant authority = sender
                ? route.Local : route.Remote;
            ProjectileReflectionParticipant requester = sender
                ? route.Remote : route.Local;
            return authority.Slot == 0
                && authority.Incarnation == route.AuthorityIncarnation
                && requester.Slot != 0
                && (queried || status != ProjectileReflectionLeaseStatus.Available
                    || route.Contains(lease));
        }
        /// <summary>
        /// Looks only at the kind byte at offset + 1; the full checks come later.
        /// </summary>
        internal static bool IsLeaseLookup(byte[] packet, int offset)
        {
            return packet.Length - offset >= 2
                && (packet[offset + 1] == (byte)ProjectileReflectionMessageKind.LeaseQuery
                    || packet[offset + 1] == (byte)ProjectileReflectionMessageKind.LeaseReply);
        }
        /// <summary>
        /// Checks a lookup in place inside an envelope at offset, without copying it out. It passes
        /// incoming true, so the roles are seen from the receiving side.
        /// </summary>
        internal static bool ValidateInboundLeaseLookup(byte[] packet,
            int offset, ProjectileReflectionDeliveryRoute route)
        {
            LeaseLookupFields fields;
            return TryReadLeaseLookupFields(packet, offset, out fields)
                && ValidLeaseRoute((ProjectileReflectionMessageKind)packet[
                        offset + 1], fields.Status, fields.Lease, route,
                    true);
        }

        /// <summary>
        /// Builds a message from the parsed fields without any route check. Route checks happen in
        /// ValidRoute or ValidateInboundLeaseLookup.
        /// </summary>
        private static bool TryReadLeaseLookup(byte[] packet,
            out ProjectileReflectionMessage message)
        {
            message = null;
            LeaseLookupFields fields;
            if (!TryReadLeaseLookupFields(packet, 0, out fields))
                return false;
            message = new ProjectileReflectionMessage(
                (ProjectileReflectionMessageKind)packet[1],
                new ProjectileReflectionLeaseLookup(fields.ProjectileId,
                    fields.Nonce, fields.Status, fields.Lease, fields.Holder));
            return true;
        }
        /// <summary>
        /// Parse results. Lease and Holder stay default unless the status is Available.
        /// </summary>
        private struct LeaseLookupFields
        {
            internal uint ProjectileId;
            internal ulong Nonce;
            internal ProjectileReflectionLeaseStatus Status;
            internal ProjectileReflectionLease Lease;
            internal ProjectileReflectionParticipant Holder;
        }
        /// <summary>
        /// Validates the header, the status-dependent exact length, the id and the nonce, and, for
        /// Available replies, the lease and holder. fields may be partly filled even when it
        /// returns false.
        /// </summary>
        private static bool TryReadLeaseLookupFields(byte[] packet,
            int offset, out LeaseLookupFields fields)
        {
            fields = new LeaseLookupFields();
            int length = packet.Length - offset;
            if (length < LeaseQuerySize || packet[offset] != Format
                || packet[offset + 3] != 0)
                return false;
            fields.Status = (ProjectileReflectionLeaseStatus)packet[offset + 2];
            bool snapshot = fields.Status
                == ProjectileReflectionLeaseStatus.Available;
            // For example, a Busy reply must be exactly 16 bytes and an Available reply exactly
            // 99.
            if (length != (snapshot ? LeaseReplySize : LeaseQuerySize))
                return false;
            fields.ProjectileId = BitConverter.ToUInt32(packet, offset + 4);
            fields.Nonce = BitConverter.ToUInt64(packet, offset + 8);
            if (fields.ProjectileId == 0 || fields.Nonce == 0
                || fields.Nonce == ulong.MaxValue)
                return false;
            // A query must carry Query status. A reply without Available status must be Busy or
            // Unavailable.
            if (packet[offset + 1]
                == (byte)ProjectileReflectionMessageKind.LeaseQuery)
                return fields.Status == ProjectileReflectionLeaseStatus.Query;
            if (!snapshot)
                return fields.Status == ProjectileReflectionLeaseStatus.Busy
                    || fields.Status == ProjectileReflectionLeaseStatus.Unavailable;
            // The lease is read from offsets 16, 32 and 48 for the Guids, 64 for the floor, 66 for
            // the id and 70 for the version.
            fields.Lease = new ProjectileReflectionLease(
                EnvelopeCodec.ReadGuid(packet, offset + LeaseQuerySize),
                EnvelopeCodec.ReadGuid(packet, offset + 32),
                EnvelopeCodec.ReadGuid(packet, offset + 48),
                BitConverter.ToUInt16(packet, offset + 64),
                BitConverter.ToUInt32(packet, offset + 66),
                BitConverter.ToUInt64(packet, offset + 70));
            fields.Holder = ProjectileReflectionDeliveryWire.ReadParticipant(
                packet, offset + 78);
            // The lease's projectile id must match the id in the reply header.
            return fields.Lease.IsValid
                && fields.Lease.ProjectileId == fields.ProjectileId
                && fields.Holder.IsValid;
        }

        /// <summary>
        /// Byte 2 is fixed at 4, the only value TryReadSnapshot accepts.
        /// </summary>
        private static byte[] EncodeSnapshot(
            ProjectileReflectionReplicaState snapshot)
        {
            if (snapshot == null)
                return null;
            byte[] state = snapshot.StateBytes;
            using (MemoryStream memory = new MemoryStream(
                SnapshotHeaderSize + state.Length))
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write(Format);
                writer.Write((byte)ProjectileReflectionMessageKind.Snapshot);
                writer.Write((byte)4);
                writer.Write((byte)0);
                ProjectileReflectionLease lease = snapshot.Lease;
                writer.Write(lease.WireSession.ToByteArray());
                writer.Write(lease.Branch.ToByteArray());
                writer.Write(lease.AuthorityIncarnation.ToByteArray());
                writer.Write(lease.Floor);
                writer.Write(lease.ProjectileId);
                writer.Write(lease.Version);
                ProjectileReflectionDeliveryWire.WriteParticipant(writer,
                    snapshot.Holder);
                writer.Write(snapshot.WorldSequence);
                writer.Write(snapshot.StateHash);
                writer.Write((ushort)state.Length);
                writer.Write(state);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Parses the snapshot layout and rebuilds the replica state through
        /// ProjectileReflectionReplicaState.Create.
        /// </summary>
        private static bool TryReadSnapshot(byte[] packet,
            out ProjectileReflectionMessage message)
        {
            message = null;
            // Needs at least 97 + 190 = 287 bytes, so the state must be at least one observation
            // long.
            if (packet.Length < SnapshotHeaderSize
                    + ProjectileReflectionObservationCodec.ObservationSize
                || packet[2] != 4)
                return false;
            using (MemoryStream memory = new MemoryStream(packet, false))
            using (BinaryReader reader = new BinaryReader(memory))
            {
                reader.BaseStream.Position = 4;
                ProjectileReflectionLease lease = new ProjectileReflectionLease(
                    new Guid(reader.ReadBytes(16)), new Guid(
                        reader.ReadBytes(16)), new Guid(reader.ReadBytes(16)),
                    reader.ReadUInt16(), reader.ReadUInt32(), reader.ReadUInt64());
                ProjectileReflectionParticipant holder =
                    ProjectileReflectionDeliveryWire.ReadParticipant(reader);
                uint sequence = reader.ReadUInt32();
                uint hash = reader.ReadUInt32();
                int count = reader.ReadUInt16();
                // The length must be exact: header plus the declared state count.
                if (packet.Length != SnapshotHeaderSize + count)
                    return false;
                ProjectileReflectionReplicaState state =
                    ProjectileReflectionReplicaState.Create(lease, holder,
                        sequence, reader.ReadBytes(count));
                // The rebuilt state's StateHash must equal the hash sent on the wire.
                if (state == null || state.StateHash != hash)
                    return false;
                message = CreateSnapshot(state);
                return true;
            }
        }
    }

    // Wraps the reliable delivery channel so that only messages valid for
    // the route are sent or accepted.
    public sealed class ProjectileReflectionMessageDelivery
    {
        /// <summary>
        /// Holds the only channel; every operation delegates to it.
        /// </summary>
        private readonly ProjectileReflectionDeliveryChannel channel;
        public ProjectileReflectionMessageDelivery(
            ProjectileReflectionDeliveryRoute route)
        {
            channel = new ProjectileReflectionDeliveryChannel(route);
        }
        public ProjectileReflectionDeliveryRoute Route
        {
            get { return channel.Route; }
        }
        public int OutboxCount
        {
            get { return channel.OutboxCount; }
        }
        public int InboxCount
        {
            get { return channel.InboxCount; }
        }
        public bool Closed
        {
            get { return channel.Closed; }
        }
        /// <summary>
        /// &amp;&amp; short-circuits, so a message that fails ValidRoute is never encoded or
        /// queued, and sequence stays 0.
        /// </summary>
        public bool TryEnqueue(ProjectileReflectionMessage message,
            out ulong sequence)
        {
            sequence = 0;
            return ProjectileReflectionMessageCodec.ValidRoute(message, Route)
                && channel.TryEnqueue(
                    ProjectileReflectionMessageCodec.Encode(message), out sequence);
        }
        /// <summary>
        /// Passes through to the channel unchanged.
        /// </summary>
        public int Flush(float now, Func<byte[], bool> trySend,
            int maximumAttempts)
        {
            return channel.Flush(now, trySend, maximumAttempts);
        }
        /// <summary>
        /// TryReadInbound first parses the envelope for the authenticated source. Then the message
        /// checks run, and only afterwards does the channel accept the packet and produce ack. On
        /// any failure the method returns false and ack stays null.
        /// </summary>
        public bool Receive(byte[] packet,
            ProjectileReflectionParticipant authenticatedSource, out byte[] ack)
        {
            ack = null;
            ProjectileReflectionDeliveryWire.RouteFields fields;
            ulong sequence;
            uint hash;
            if (!channel.TryReadInbound(packet, authenticatedSource, out fields,
                out sequence, out hash))
                return false;
            // A message-bearing envelope is checked against its route before
            // the channel accepts it; lease lookups use their own checks.
            if (packet[3] == 1)
            {
                // The message bytes start at offset 126 of the envelope.
                int offset = 126;
                // A lookup is checked against this delivery's own Route. Any other message is
                // copied out, decoded and checked against the route built from the envelope's
                // fields.
                if (ProjectileReflectionMessageCodec.IsLeaseLookup(packet, offset))
                {
                    if (!ProjectileReflectionMessageCodec
                        .ValidateInboundLeaseLookup(packet, offset,
                            Route))
                        return false;
                }
                else
                {
                    byte[] message = new byte[packet.Length - offset];
                    Buffer.BlockCopy(packet, offset, message, 0,
                        message.Length);
                    ProjectileReflectionMessage decoded;
                    if (!ProjectileReflectionMessageCodec.TryRead(message,
                            out decoded)
                        || !ProjectileReflectionMessageCodec.ValidRoute(
                            decoded, fields.ToRoute()))
                        return false;
                }
            }
            // Reached only when the envelope passed every check above.
            return channel.ReceiveValidated(packet, sequence, hash, out ack);
        }
        /// <summary>
        /// Decodes the next inbox entry without removing it. If decoding fails, it returns false,
        /// although sequence may already hold the channel's value.
        /// </summary>
        public bool TryPeek(out ulong sequence,
            out ProjectileReflectionMessage message)
        {
            message = null;
            byte[] encoded;
            return channel.TryPeek(out sequence, out encoded)
                && ProjectileReflectionMessageCodec.TryRead(encoded, out message);
        }
        /// <summary>
        /// Takes the sequence that TryPeek reported.
        /// </summary>
        public bool Consume(ulong sequence)
        {
            return channel.Consume(sequence);
        }
        /// <summary>
        /// Delegates to the channel; Closed reports the channel's state.
        /// </summary>
        public void Close()
        {
            channel.Close();
        }
    }
}
