/*
 * Builds and parses the frames sent under message 193: Hello from a client slot, Offer and Accept
 * from the authority side, and Delivery, which wraps an inner delivery packet. Every frame begins
 * with an 8-byte header of magic, message, slot, kind and revision; Header writes it and TryRead
 * checks it first. The encoders return null for inputs they will not write. TryRead applies
 * matching checks on receipt, and Validate runs the same path without building a Frame. Offer and
 * Accept carry a route whose local side is slot 0 at the authority incarnation.
 */
using System;
using System.IO;

namespace EtgMultiplayer {
    // Negotiation and delivery frames for message 193. Unknown kinds and
    // trailing bytes are rejected.
    internal static class ProjectileReflectionTransportWire {
        internal const byte Message = 193;
        internal const byte Hello = 1;
        internal const byte Offer = 2;
        internal const byte Accept = 3;
        internal const byte Delivery = 4;
        /// <summary>
        /// Magic (4 bytes), message, slot, kind and revision (1 byte each).
        /// </summary>
        internal const int HeaderSize = 8;
        /// <summary>
        /// Header, then an 8-byte generation, a 16-byte challenge and two 4-byte bindings: 40
        /// bytes. TryRead requires exactly this length.
        /// </summary>
        internal const int HelloSize =
            8 + 8 + 16 + 4 + 4;
        /// <summary>
        /// Fixed Offer and Accept length; TryRead rejects any other length for those kinds.
        /// </summary>
        internal const int OfferSize = 148;

        /// <summary>
        /// Result of TryRead. Only the fields that belong to the frame's kind are filled in.
        /// </summary>
        internal sealed class Frame {
            internal byte Kind, Slot;
            internal ulong ClientGeneration, HostGeneration;
            internal Guid Challenge;
            internal uint ClientBinding, HostBinding;
            internal ProjectileReflectionDeliveryRoute Route;
            internal byte[] Packet;
        }

        /// <summary>
        /// Zero and ulong.MaxValue are both refused as generations.
        /// </summary>
        private static bool Generation(ulong value) {
            return value != 0 && value != ulong.MaxValue;
        }

        /// <summary>
        /// The local side must be slot 0 at the authority incarnation, the remote side must be a
        /// client slot above 0, and the branch must be set.
        /// </summary>
        private static bool AuthorityRoute(ProjectileReflectionDeliveryRoute route) {
            return route != null && route.IsValid && route.Branch != Guid.Empty
                && route.Local.Slot == 0 && route.Remote.Slot > 0
                && route.Local.Incarnation == route.AuthorityIncarnation;
        }

        /// <summary>
        /// Slot is written before kind, which puts them at header offsets 5 and 6, where TryRead
        /// reads them.
        /// </summary>
        private static void Header(BinaryWriter writer, byte kind, byte slot) {
            writer.Write(WireProtocol.Magic);
            writer.Write(Message);
            writer.Write(slot);
            writer.Write(kind);
            writer.Write(WireProtocol.Revision);
        }

        internal static byte[] EncodeHello(byte slot, ulong generation,
            Guid challenge, uint clientBinding, uint hostBinding) {
            // Hello is sent only from client slots 1 to 3, and every identifying value must be
            // nonzero or non-empty.
            if (slot == 0 || slot >= 4 || !Generation(generation)
                || challenge == Guid.Empty || clientBinding == 0
                || hostBinding == 0) {
                return null;
            }
            using (var stream = new MemoryStream(HelloSize))
            using (var writer = new BinaryWriter(stream)) {
                Header(writer, Hello, slot);
                writer.Write(generation);
                writer.Write(challenge.ToByteArray());
                writer.Write(clientBinding);
                writer.Write(hostBinding);
                return stream.ToArray();
            }
        }

        internal static byte[] EncodeOffer(byte kind, ulong clientGeneration,
            Guid challenge, ulong hostGeneration,
            ProjectileReflectionDeliveryRoute route) {
            if ((kind != Offer && kind != Accept)
                || !Generation(clientGeneration) || !Generation(hostGeneration)
                || challenge == Guid.Empty || !AuthorityRoute(route)) {
                return null;
            }
            using (var stream = new MemoryStream(OfferSize))
            using (var writer = new BinaryWriter(stream)) {
                // An Offer always carries slot 0 in its header; an Accept carries the remote
                // client's slot. TryRead checks the slot against the same rule.
                Header(writer, kind, kind == Offer ? (byte) 0
                    : route.Remote.Slot);
                writer.Write(clientGeneration);
                writer.Write(challenge.ToByteArray());
                writer.Write(hostGeneration);
                writer.Write(route.WireSession.ToByteArray());
                writer.Write(route.Branch.ToByteArray());
                writer.Write(route.AuthorityIncarnation.ToByteArray());
                writer.Write(route.Floor);
                writer.Write(route.Stream.ToByteArray());
                ProjectileReflectionDeliveryWire.WriteParticipant(writer, route.Local);
                ProjectileReflectionDeliveryWire.WriteParticipant(writer, route.Remote);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The inner packet must parse as a delivery header. Its local participant slot becomes the
        /// outer slot, and TryRead later requires the two to match.
        /// </summary>
        internal static byte[] WrapDelivery(byte[] packet) {
            ProjectileReflectionDeliveryWire.RouteFields fields;
            ulong sequence;
            uint floor;
            if (packet == null || !ProjectileReflectionDeliveryWire.TryReadHeader(
                packet, 0, packet.Length, out fields, out sequence, out floor)) {
                return null;
            }
            using (var stream = new MemoryStream(HeaderSize + packet.Length))
            using (var writer = new BinaryWriter(stream)) {
                Header(writer, Delivery, fields.Local.Slot);
                writer.Write(packet);
                return stream.ToArray();
            }
        }

        internal static bool Validate(byte[] packet) {
            // A null packet is passed as length 0, which then fails the minimum-length check.
            return Validate(packet, 0, packet == null ? 0 : packet.Length);
        }

        internal static bool Validate(byte[] packet, int offset, int length) {
            Frame frame;
            return TryRead(packet, offset, length, false, out frame);
        }

        internal static bool TryRead(byte[] packet, out Frame frame) {
            return TryRead(packet, 0, packet == null ? 0 : packet.Length, true,
                out frame);
        }

        private static bool TryRead(byte[] packet, int offset, int length,
            bool materialize, out Frame frame) {
            frame = null;
            // Together these bound the frame to the datagram budget minus the envelope, 1200 - 36
            // = 1164 bytes. Comparing offset with packet.Length - length avoids the overflow that
            // offset + length could cause. The slot must be below 4.
            if (packet == null || offset < 0 || length < HeaderSize
                || length > WireProtocol.DatagramBudget - WireProtocol.EnvelopeSize
                || offset > packet.Length - length
                || BitConverter.ToUInt32(packet, offset)
                    != WireProtocol.Magic
                || packet[offset + 4] != Message || packet[offset + 5] >= 4
                || packet[offset + 7] != WireProtocol.Revision) {
                return false;
            }
            byte kind = packet[offset + 6], slot = packet[offset + 5];
            if (kind == Delivery) {
                // Everything after the 8-byte header is handed to the delivery parser. Delivery
                // frames have no fixed length.
                int innerLength = length - HeaderSize;
                ProjectileReflectionDeliveryWire.RouteFields fields;
                ulong sequence;
                uint floor;
                if (!ProjectileReflectionDeliveryWire.TryReadHeader(
                    packet, offset + HeaderSize, innerLength,
                    out fields, out sequence, out floor) || fields.Local.Slot != slot) {
                    return false;
                }
                // Validate passes false so that only checks run; the inner bytes are copied only
                // when a Frame is wanted.
                if (materialize) {
                    var inner = new byte[innerLength];
                    Buffer.BlockCopy(packet, offset + HeaderSize, inner, 0,
                        inner.Length);
                    frame = new Frame {
                        Kind = kind, Slot = slot, Route = fields.ToRoute(), Packet = inner
                    };
                }
                return true;
            }
            // Unknown kinds fail here. Requiring the exact length rejects trailing bytes, and
            // Hello must come from a nonzero slot.
            if ((kind != Hello && (kind != Offer && kind != Accept))
                || length != (kind == Hello ? HelloSize : OfferSize)
                || (kind == Hello && slot == 0)) {
                return false;
            }
            // Hello and Offer/Accept both start with the client generation and then the challenge,
            // so one read serves all three kinds.
            ulong clientGeneration = BitConverter.ToUInt64(packet, offset + HeaderSize);
            Guid challenge = EnvelopeCodec.ReadGuid(packet, offset + HeaderSize + 8);
            if (!Generation(clientGeneration) || challenge == Guid.Empty) {
                return false;
            }
            if (kind == Hello) {
                // The bindings follow the 8-byte generation and the 16-byte challenge, at offsets
                // 24 and 28.
                uint clientBinding = BitConverter.ToUInt32(packet, offset + HeaderSize + 24);
                uint hostBinding = BitConverter.ToUInt32(packet, offset + HeaderSize + 28);
                if (clientBinding == 0 || hostBinding == 0) {
                    return false;
                }
                if (materialize) {
                    frame = new Frame { Kind = kind, Slot = slot, ClientGeneration = clientGeneration, Challenge = challenge, ClientBinding = clientBinding, HostBinding = hostBinding };
                }
                return true;
            }
            // For Offer and Accept, the host generation is at offset 24 and the route fields start
            // at 32.
            ulong hostGeneration = BitConverter.ToUInt64(packet, offset + HeaderSize + 24);
            ProjectileReflectionDeliveryWire.RouteFields fieldsRoute =
                ProjectileReflectionDeliveryWire.ReadRouteFields(
                    packet, offset + HeaderSize + 32);
            // Checks the route's validity, that the branch is set, that the local side is slot 0
            // and that its incarnation equals the authority. The header slot must be 0 for an
            // Offer or the remote slot for an Accept.
            if (!Generation(hostGeneration) || !fieldsRoute.IsValid
                || fieldsRoute.Branch == Guid.Empty || fieldsRoute.Local.Slot != 0
                || fieldsRoute.Local.Incarnation != fieldsRoute.Authority
                || slot != (kind == Offer ? 0 : fieldsRoute.Remote.Slot)) {
                return false;
            }
            if (materialize) {
                frame = new Frame { Kind = kind, Slot = slot, ClientGeneration = clientGeneration, Challenge = challenge, HostGeneration = hostGeneration, Route = fieldsRoute.ToRoute() };
            }
            return true;
        }
    }
}
