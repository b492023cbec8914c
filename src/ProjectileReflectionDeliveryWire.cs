/*
 * Carries reflection payloads between two participants as sequenced packets with acknowledgements
 * and timed retries. A route names the session, branch, authority, floor, stream and both ends.
 * The wire class encodes and validates a 126-byte header plus a hashed payload, and a channel
 * keeps the send and receive state for one route. A sender calls TryEnqueue, then calls Flush
 * repeatedly with a non-decreasing clock until Receive takes in a matching Ack. A receiver passes
 * each packet to Receive, sends back the returned ack, and drains payloads in order with TryPeek
 * followed by Consume.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EtgMultiplayer {
public sealed class ProjectileReflectionDeliveryRoute {
    public readonly Guid WireSession, Branch, AuthorityIncarnation, Stream;
    public readonly ushort Floor;
    public readonly ProjectileReflectionParticipant Local, Remote;
    public ProjectileReflectionDeliveryRoute(Guid wireSession, Guid branch, Guid authorityIncarnation, ushort floor, Guid stream, ProjectileReflectionParticipant local, ProjectileReflectionParticipant remote) { WireSession = wireSession; Branch = branch; AuthorityIncarnation = authorityIncarnation; Floor = floor; Stream = stream; Local = local; Remote = remote; }
    public bool IsValid { get { return ValidFields(WireSession, AuthorityIncarnation, Floor, Stream, Local, Remote); } }
    /// <summary>
    /// Branch is not checked here. The two ends must be valid participants in different slots.
    /// </summary>
    internal static bool ValidFields(Guid session, Guid authority, ushort floor, Guid stream, ProjectileReflectionParticipant local, ProjectileReflectionParticipant remote) { return session != Guid.Empty && authority != Guid.Empty && floor != 0 && stream != Guid.Empty && local.IsValid && remote.IsValid && local.Slot != remote.Slot; }
    /// <summary>
    /// Matches only the route's session, branch, authority and floor; any valid projectile id and
    /// version on that floor is accepted.
    /// </summary>
    public bool Contains(ProjectileReflectionLease lease) { return lease.IsValid && lease.WireSession == WireSession && lease.Branch == Branch && lease.AuthorityIncarnation == AuthorityIncarnation && lease.Floor == Floor; }
    /// <summary>
    /// Swaps Local and Remote, giving the route as seen from the other end.
    /// </summary>
    internal ProjectileReflectionDeliveryRoute Reverse() { return new ProjectileReflectionDeliveryRoute(WireSession, Branch, AuthorityIncarnation, Floor, Stream, Remote, Local); }
    internal bool Same(ProjectileReflectionDeliveryRoute other) { return other != null && WireSession == other.WireSession && Branch == other.Branch && AuthorityIncarnation == other.AuthorityIncarnation && Floor == other.Floor && Stream == other.Stream && Local.Equals(other.Local) && Remote.Equals(other.Remote); }
}
public static class ProjectileReflectionDeliveryWire {
    public const byte PacketKind = 193, Format = 1, Data = 1, Ack = 2;
    /// <summary>
    /// The header is 4 marker bytes (packet kind, 0xFF, format, frame kind), three Guids (48
    /// bytes), floor (2), stream Guid (16), two 21-byte participants, an 8-byte sequence, a 4-byte
    /// hash and a 2-byte payload length: 4+48+2+16+42+8+4+2 = 126.
    /// </summary>
    public const int HeaderSize = 126;
    public const int WorldHeaderSize = 8;
    public const int MaximumPayload = 1030;
    /// <summary>
    /// Holds header route fields without allocating a route. IsReverseOf expects a header written
    /// by the other end, whose Local is this route's Remote and the reverse.
    /// </summary>
    internal struct RouteFields { internal Guid Session, Branch, Authority, Stream; internal ushort Floor; internal ProjectileReflectionParticipant Local, Remote;
        internal bool IsValid { get { return ProjectileReflectionDeliveryRoute.ValidFields(Session, Authority, Floor, Stream, Local, Remote); } }
        internal ProjectileReflectionDeliveryRoute ToRoute() { return new ProjectileReflectionDeliveryRoute(Session, Branch, Authority, Floor, Stream, Local, Remote); }
        internal bool IsReverseOf(ProjectileReflectionDeliveryRoute route) { return Session == route.WireSession && Branch == route.Branch && Authority == route.AuthorityIncarnation && Floor == route.Floor && Stream == route.Stream && Local.Equals(route.Remote) && Remote.Equals(route.Local); }
    }
    /// <summary>
    /// Offsets are relative to packet byte 4: session 0, branch 16, authority 32, floor 48, stream
    /// 50, local 66, remote 87. Remote ends 21 bytes later, at packet byte 112, where the sequence
    /// begins.
    /// </summary>
    internal static RouteFields ReadRouteFields(byte[] packet, int offset) { return new RouteFields { Session = EnvelopeCodec.ReadGuid(packet, offset), Branch = EnvelopeCodec.ReadGuid(packet, offset + 16), Authority = EnvelopeCodec.ReadGuid(packet, offset + 32), Floor = BitConverter.ToUInt16(packet, offset + 48), Stream = EnvelopeCodec.ReadGuid(packet, offset + 50), Local = ReadParticipant(packet, offset + 66), Remote = ReadParticipant(packet, offset + 87) }; }
    internal static ProjectileReflectionParticipant ReadParticipant(byte[] packet, int offset) { return new ProjectileReflectionParticipant(packet[offset], EnvelopeCodec.ReadGuid(packet, offset + 1), BitConverter.ToUInt32(packet, offset + 17)); }
    /// <summary>
    /// Writes 21 bytes (slot, 16 Guid bytes, 4-byte generation), the layout both ReadParticipant
    /// overloads parse.
    /// </summary>
    internal static void WriteParticipant(BinaryWriter writer, ProjectileReflectionParticipant value) { writer.Write(value.Slot); writer.Write(value.Incarnation.ToByteArray()); writer.Write(value.ConnectionGeneration); }
    internal static ProjectileReflectionParticipant ReadParticipant(BinaryReader reader) { var slot = reader.ReadByte(); return new ProjectileReflectionParticipant(slot, new Guid(reader.ReadBytes(16)), reader.ReadUInt32()); }
    internal static byte[] Encode(ProjectileReflectionDeliveryRoute route, byte kind, ulong sequence, uint hash, byte[] payload) {
        int length = payload == null ? 0 : payload.Length;
        // Returns null rather than throwing. Sequences 0 and ulong.MaxValue are reserved. A Data
        // frame needs 1 to 1030 bytes whose hash equals the given hash, and an Ack frame must
        // carry no payload.
        if (route == null || !route.IsValid || sequence == 0 || sequence == ulong.MaxValue || hash == 0 || (kind != Data && kind != Ack) || (kind == Data && (length == 0 || length > MaximumPayload || ProjectileReflectionObservationCodec.Hash(payload) != hash)) || (kind == Ack && length != 0)) return null;
        using (var stream = new MemoryStream(HeaderSize + length)) using (var writer = new BinaryWriter(stream)) {
            // Write order must follow the offsets TryReadHeader reads. The ushort length is the
            // last header field before the payload.
            writer.Write(PacketKind); writer.Write(byte.MaxValue); writer.Write(Format); writer.Write(kind); writer.Write(route.WireSession.ToByteArray()); writer.Write(route.Branch.ToByteArray()); writer.Write(route.AuthorityIncarnation.ToByteArray()); writer.Write(route.Floor); writer.Write(route.Stream.ToByteArray()); WriteParticipant(writer, route.Local); WriteParticipant(writer, route.Remote); writer.Write(sequence); writer.Write(hash); writer.Write((ushort)length); if (length != 0) writer.Write(payload); return stream.ToArray();
        }
    }
    internal sealed class Frame { internal ProjectileReflectionDeliveryRoute Route; internal byte Kind; internal ulong Sequence; internal uint Hash; internal byte[] Payload; }
    /// <summary>
    /// Validates the header and payload hash but not direction or source. The payload is copied, so
    /// the frame does not share the caller's buffer.
    /// </summary>
    internal static bool TryRead(byte[] packet, out Frame frame) {
        frame = null;
        RouteFields route; ulong sequence; uint hash; if (packet == null || !TryReadHeader(packet, 0, packet.Length, out route, out sequence, out hash)) return false;
        int length = packet.Length - HeaderSize;
        var data = new byte[length]; Buffer.BlockCopy(packet, HeaderSize, data, 0, length);
        frame = new Frame { Route = route.ToRoute(), Kind = packet[3], Sequence = sequence, Hash = hash, Payload = data }; return true;
    }
    internal static bool TryReadHeader(byte[] packet, int offset, int length, out RouteFields route, out ulong sequence, out uint hash) {
        route = new RouteFields(); sequence = 0; hash = 0;
        // The total length must lie between 126 and 126+1030 bytes, and the first three bytes must
        // be the fixed markers.
        if (length < HeaderSize || length > HeaderSize + MaximumPayload || packet[offset] != PacketKind || packet[offset + 1] != byte.MaxValue || packet[offset + 2] != Format) return false;
        byte kind = packet[offset + 3]; int payloadLength = length - HeaderSize;
        // The payload length implied by the packet size must equal the length stored at bytes
        // 124–125; for example, a 136-byte Data packet must declare 10.
        if ((kind != Data && kind != Ack) || (kind == Data ? payloadLength == 0 : payloadLength != 0) || BitConverter.ToUInt16(packet, offset + HeaderSize - 2) != payloadLength) return false;
        sequence = BitConverter.ToUInt64(packet, offset + 112);
        hash = BitConverter.ToUInt32(packet, offset + 120);
        if (sequence == 0 || sequence == ulong.MaxValue || hash == 0) return false;
        // An Ack has no payload to hash. Its hash echoes the acknowledged Data frame's hash, which
        // the channel checks against the outbox entry.
        route = ReadRouteFields(packet, offset + 4); return route.IsValid && (kind == Ack || ProjectileReflectionObservationCodec.Hash(packet, offset + HeaderSize, payloadLength) == hash);
    }
    /// <summary>
    /// Compares left with right from rightOffset to the end. Lengths must match exactly, so any
    /// extra trailing byte makes the result false.
    /// </summary>
    internal static bool Equal(byte[] left, byte[] right, int rightOffset = 0) { if (left == null || right == null || left.Length != right.Length - rightOffset) return false; for (int index = 0; index != left.Length; index++) if (left[index] != right[rightOffset + index]) return false; return true; }
}
public sealed class ProjectileReflectionDeliveryChannel {
    /// <summary>
    /// Window bounds the outbox size, the span of unacknowledged sequences and the inbox size.
    /// RetrySeconds is the minimum gap between sends of one unacknowledged packet.
    /// </summary>
    public const int Window = 16; public const float RetrySeconds = .25f;
    /// <summary>
    /// retained keeps delivered payloads by sequence so duplicates can be recognised. consumed
    /// records the order of consumption so retained can be cut back to the last Window consumed.
    /// </summary>
    readonly ProjectileReflectionDeliveryRoute route; readonly SortedDictionary<ulong, Outgoing> outgoing = new SortedDictionary<ulong, Outgoing>(); readonly Queue<Incoming> incoming = new Queue<Incoming>(); readonly SortedDictionary<ulong, Incoming> retained = new SortedDictionary<ulong, Incoming>(); readonly Queue<ulong> consumed = new Queue<ulong>();
    /// <summary>
    /// Sequences start at 1 because 0 is rejected on the wire. clock is the time given to the last
    /// accepted Flush.
    /// </summary>
    float clock; bool closed, flushing; ulong nextSend = 1, nextReceive = 1;
    public ProjectileReflectionDeliveryChannel(ProjectileReflectionDeliveryRoute route) { if (route == null || !route.IsValid) throw new ArgumentException("Invalid reflection delivery route."); this.route = route; }
    public ProjectileReflectionDeliveryRoute Route { get { return route; } }
    public int OutboxCount { get { return outgoing.Count; } }
    public int InboxCount { get { return incoming.Count; } }
    public int RetainedCount { get { return retained.Count; } }
    public bool Closed { get { return closed; } }
    public ulong NextSequence { get { return nextSend; } }
    public bool TryEnqueue(byte[] payload, out ulong sequence) {
        sequence = 0;
        if (closed || payload == null || payload.Length == 0 || payload.Length > ProjectileReflectionDeliveryWire.MaximumPayload || nextSend == ulong.MaxValue || outgoing.Count >= Window) return false;
        // SortedDictionary enumerates in ascending order, so only the oldest unacknowledged key is
        // checked. With oldest 3 and nextSend 19 the span is 16, and the enqueue is refused even
        // if the outbox has room.
        foreach (var pending in outgoing.Keys) { if (nextSend - pending >= Window) return false; break; }
        // The clone keeps later changes to the caller's array from altering the stored packet or
        // its hash.
        var withheld = (byte[])payload.Clone(); var hash = ProjectileReflectionObservationCodec.Hash(withheld); var packet = ProjectileReflectionDeliveryWire.Encode(route, ProjectileReflectionDeliveryWire.Data, nextSend, hash, withheld);
        // The sequence advances only after encoding succeeds, so a refused payload leaves no gap.
        if (packet == null) return false; sequence = nextSend++; outgoing.Add(sequence, new Outgoing { Sequence = sequence, Hash = hash, Packet = packet }); return true;
    }
    public int Flush(float now, Func<byte[], bool> trySend, int maximumAttempts) {
        // Refuses re-entrant calls, non-finite times and time going backwards, so retry gaps are
        // measured on a non-decreasing clock.
        if (closed || flushing || trySend == null || maximumAttempts <= 0 || float.IsNaN(now) || float.IsInfinity(now) || now < clock) return 0;
        // Iterates a snapshot because trySend may call Receive, which removes acknowledged entries
        // from the outbox.
        clock = now; int sent = 0, attempts = 0; var pending = new List<Outgoing>(outgoing.Values); flushing = true;
        // Entries removed or replaced during the loop are skipped. A packet sent at 1.0 is skipped
        // by a Flush at 1.2 and resent at 1.25. attempts counts every trySend call, while sent
        // counts only accepted ones. Sending lets an ack that arrives during trySend set
        // DeferredAck, and that entry is then removed once the send is accepted. If the send is
        // refused, the deferred ack is dropped and the entry stays unsent. trySend gets a clone,
        // so it cannot change the stored packet.
        try { foreach (var entry in pending) { if (closed || attempts >= maximumAttempts) break; Outgoing current; if (!outgoing.TryGetValue(entry.Sequence, out current) || !ReferenceEquals(entry, current)) continue; if (entry.Sent && now - entry.SentAt < RetrySeconds) continue; attempts++; entry.Sending = true; entry.DeferredAck = false; bool accepted = false; try { accepted = trySend((byte[])entry.Packet.Clone()); } finally { entry.Sending = false; if (accepted) sent++; if (!closed && outgoing.TryGetValue(entry.Sequence, out current) && ReferenceEquals(entry, current)) { if (accepted) { entry.Sent = true; entry.SentAt = now; if (entry.DeferredAck) outgoing.Remove(entry.Sequence); } entry.DeferredAck = false; } } }
        } finally { flushing = false; }
        return sent;
    }
    /// <summary>
    /// Returns true for any accepted frame. ack is non-null only for Data, and the caller should
    /// send it back to the peer.
    /// </summary>
    public bool Receive(byte[] packet, ProjectileReflectionParticipant authenticatedSource, out byte[] ack) {
        ack = null; ProjectileReflectionDeliveryWire.RouteFields inbound; ulong sequence; uint hash;
        return TryReadInbound(packet, authenticatedSource, out inbound, out sequence, out hash) && ReceiveValidated(packet, sequence, hash, out ack);
    }
    internal bool TryReadInbound(byte[] packet, ProjectileReflectionParticipant authenticatedSource, out ProjectileReflectionDeliveryWire.RouteFields inbound, out ulong sequence, out uint hash) {
        inbound = new ProjectileReflectionDeliveryWire.RouteFields(); sequence = 0; hash = 0;
        // The authenticated source must equal this route's Remote, and the header must describe
        // this route from the peer's side.
        return !closed && authenticatedSource.Equals(route.Remote) && packet != null && ProjectileReflectionDeliveryWire.TryReadHeader(packet, 0, packet.Length, out inbound, out sequence, out hash) && inbound.IsReverseOf(route);
    }
    internal bool ReceiveValidated(byte[] packet, ulong sequence, uint hash, out byte[] ack) {
        ack = null;
        // An Ack must match an outbox entry's sequence and hash. It removes a sent entry, is
        // deferred while that entry is in trySend, and is refused for an entry never handed to
        // trySend.
        if (packet[3] == ProjectileReflectionDeliveryWire.Ack) { Outgoing entry; if (!outgoing.TryGetValue(sequence, out entry) || entry.Hash != hash) return false; if (entry.Sent) outgoing.Remove(sequence); else if (entry.Sending) entry.DeferredAck = true; else return false; return true; }
        Incoming existing;
        // A repeat of a retained sequence must match its hash and bytes exactly. It is then
        // acknowledged again without being delivered again, which recovers from a lost ack.
        if (retained.TryGetValue(sequence, out existing)) { if (existing.Hash != hash || !ProjectileReflectionDeliveryWire.Equal(existing.Payload, packet, ProjectileReflectionDeliveryWire.HeaderSize)) return false; }
        else {
            // Only the exact next sequence is accepted. Gaps, out-of-order frames and frames
            // arriving while the inbox is full are dropped unacknowledged, and the sender's
            // retries fill them in later.
            if (sequence != nextReceive || incoming.Count >= Window) return false;
            int length = packet.Length - ProjectileReflectionDeliveryWire.HeaderSize; var payload = new byte[length]; Buffer.BlockCopy(packet, ProjectileReflectionDeliveryWire.HeaderSize, payload, 0, length);
            existing = new Incoming { Sequence = sequence, Hash = hash, Payload = payload }; retained.Add(existing.Sequence, existing); incoming.Enqueue(existing); nextReceive++;
        }
        // The ack is encoded from this end's view of the route, which the peer checks as the
        // reverse of its own.
        ack = ProjectileReflectionDeliveryWire.Encode(route, ProjectileReflectionDeliveryWire.Ack, sequence, hash, null); return true;
    }
    public bool TryPeek(out ulong sequence, out byte[] payload) {
        sequence = 0; payload = null;
        if (closed || incoming.Count == 0) return false;
        // Returns a copy so the caller cannot change the retained payload used for duplicate
        // comparison.
        var next = incoming.Peek(); sequence = next.Sequence; payload = (byte[])next.Payload.Clone(); return true;
    }
    public bool Consume(ulong sequence) {
        if (closed || incoming.Count == 0 || incoming.Peek().Sequence != sequence) return false;
        // Keeps only the last Window consumed payloads in retained. After sequence 17 is consumed,
        // sequence 1 is forgotten, and a late duplicate of it then fails the next-sequence check
        // and is dropped.
        incoming.Dequeue(); consumed.Enqueue(sequence); while (consumed.Count > Window) retained.Remove(consumed.Dequeue()); return true;
    }
    /// <summary>
    /// Closing cannot be undone. Afterwards TryEnqueue, Flush, Receive, TryPeek and Consume all
    /// return false or 0.
    /// </summary>
    public void Close() { closed = true; outgoing.Clear(); incoming.Clear(); retained.Clear(); consumed.Clear(); }
    /// <summary>
    /// Sent and SentAt record the last accepted send. Sending is true only during trySend, and
    /// DeferredAck marks an ack that arrived in that window.
    /// </summary>
    sealed class Outgoing { internal ulong Sequence; internal uint Hash; internal byte[] Packet; internal bool Sent, Sending, DeferredAck; internal float SentAt; }
    sealed class Incoming { internal ulong Sequence; internal uint Hash; internal byte[] Payload; }
}
}
