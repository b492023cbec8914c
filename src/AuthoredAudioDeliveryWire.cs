/*
 * Encodes, decodes and reliably delivers audio event packets sent between peers. Every packet
 * starts with a 32-byte header: a fixed magic value, message id 191 (192 for acknowledgments), the
 * revision at byte 7, the kind at byte 8, and a little-endian stream and sequence at bytes 16 and
 * 24. The delivery kinds add 48 bytes of event fields, followed by the GUID and the name as
 * little-endian UTF-16. Encode and TryRead check the same field and text rules from their two
 * sides. AuthoredAudioDeliverySender queues encoded packets for one stream, resends them on a
 * timer and drops each one once its acknowledgment arrives.
 */
using System;
using System.Text;

namespace EtgMultiplayer
{
    internal static class AuthoredAudioDeliveryWire
    {
        internal const byte Message = 191;
        internal const byte AckMessage = 192;
        internal const byte Open = 0;
        internal const byte Event = 1;
        internal const byte Ack = 2;
        internal const byte Position = 3;
        internal const byte End = 4;
        internal const byte Switch = 5;
        internal const int HeaderSize = 32;
        internal const int EventHeaderSize = HeaderSize + 48;
        internal const int StringLimit = 256;

        /// <summary>
        /// Little-endian UTF-16 with no byte order mark that throws on invalid text, so a lone
        /// surrogate makes GetByteCount raise EncoderFallbackException instead of being replaced.
        /// </summary>
        private static readonly Encoding Text = new UnicodeEncoding(false, false, true);

        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool IsDelivery(byte kind)
        {
            return kind == Event || kind == Position || kind == End || kind == Switch;
        }

        /// <summary>
        /// A string passes only if it is 1 to 256 chars long, holds no NUL and encodes to exactly
        /// two bytes per char.
        /// </summary>
        private static bool ValidText(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > StringLimit
                || value.IndexOf((char)0) >= 0)
                return false;
            try { return Text.GetByteCount(value) == value.Length * sizeof(char); }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// Open and Ack use only Kind, Stream and Sequence; the other fields are filled only for
        /// delivery kinds.
        /// </summary>
        internal struct Frame
        {
            internal byte Kind;
            internal ulong Stream;
            internal ulong Sequence;
            internal ulong CaptureSequence;
            internal ulong OwnerLease;
            internal ulong EmitterLease;
            internal ushort OwnerId;
            internal byte Site;
            internal byte OwnerSlot;
            internal uint CreatedMs;
            internal float X, Y, Z;
            internal string Guid, Name;
        }

        /// <summary>
        /// Reads the code unit at index from the string when one is given, otherwise from two
        /// little-endian bytes at start + index * 2. This lets the same grammar checks run on an
        /// outgoing string and on incoming bytes without building a string.
        /// </summary>
        private static char CodeUnit(string text, byte[] packet, int start, int index)
        {
            if (text != null) return text[index];
            int offset = start + index * 2;
            return (char)(packet[offset] | (packet[offset + 1] << 8));
        }

        // Unprefixed, exact-width unsigned decimal. The sender's bounded writer and the
        // receiver's bounded scanner use this same grammar, so a delivery string can never
        // carry digits the receiver would silently reinterpret.
        private static bool ReadDigits(string text, byte[] packet, int start, int length,
            ref int index, int limit, out ulong value)
        {
            value = 0UL;
            int first = index;
            while (index < length)
            {
                int digit = CodeUnit(text, packet, start, index) - '0';
                if (digit < 0 || digit > 9) break;
                // The limit is checked before a digit is consumed, so a limit of 2 accepts "12"
                // but rejects "123"; the largest limit, 19, keeps value below the ulong maximum.
                if (index - first == limit) return false;
                value = value * 10UL + (uint)digit;
                index++;
            }
            // Returns false when no digit was read at the start position.
            return index != first;
        }

        // Exactly s<owner slot>:g<owner id>:t<id>, each decimal field's digit count and the
        // separators checked against the one grammar the send side builds from; the slot and
        // owner id must match the frame's own.
        private static bool ValidGunIdentity(Frame f, string text, byte[] packet,
            int start, int length)
        {
            // Eight code units is the shortest possible identity, "s0:g0:t0".
            if (length < 8 || CodeUnit(text, packet, start, 0) != 's') return false;
            int index = 1; ulong value;
            if (!ReadDigits(text, packet, start, length, ref index, 2, out value)
                || value != f.OwnerSlot || index + 2 > length
                || CodeUnit(text, packet, start, index) != ':'
                || CodeUnit(text, packet, start, index + 1) != 'g') return false;
            index += 2;
            if (!ReadDigits(text, packet, start, length, ref index, 5, out value)
                || value != f.OwnerId || index + 2 > length
                || CodeUnit(text, packet, start, index) != ':'
                || CodeUnit(text, packet, start, index + 1) != 't') return false;
            // Trace for OwnerSlot 2, OwnerId 41 and "s2:g41:t7": the slot digits end at index 2,
            // ':' and 'g' move index to 4, "41" ends at 6, ':' and 't' move it to 8, and "7" ends
            // at 9, which equals the length.
            index += 2;
            return ReadDigits(text, packet, start, length, ref index, 19, out value)
                && index == length;
        }

        // Whether a ushort-length-bounded span is already well-formed UTF-16. A NUL would
        // make a persisted and live cache key disagree, and a lone surrogate changes under
        // the runtime's own conversions - the same decoded text must always be exactly the
        // text that was sent, and therefore the text its delivery identity was built from.
        private static bool ValidWireText(byte[] packet, int start, int length)
        {
            for (int index = 0; index < length; index++)
            {
                char c = CodeUnit(null, packet, start, index);
                if (c == 0 || char.IsLowSurrogate(c)) return false;
                // A high surrogate consumes the next unit, which must be a low surrogate; a high
                // surrogate at the end of the span fails.
                if (char.IsHighSurrogate(c) && (++index == length
                    || !char.IsLowSurrogate(CodeUnit(null, packet, start, index)))) return false;
            }
            return true;
        }

        private static bool ValidEventFields(Frame f)
        {
            // Sites 1 to 4 require owner slot 0, and sites 5 and 6 allow slots 0 to 3; the capture
            // sequence and both leases must be nonzero and the position finite.
            return f.CaptureSequence != 0UL && f.OwnerLease != 0UL && f.EmitterLease != 0UL
                && f.Site >= 1 && f.Site <= 6 && (f.Site <= 4 ? f.OwnerSlot == 0 : f.OwnerSlot <= 3)
                && Finite(f.X) && Finite(f.Y) && Finite(f.Z);
        }

        internal static bool ValidEvent(Frame f)
        {
            return ValidEventFields(f) && ValidText(f.Guid) && ValidText(f.Name)
                && (f.Site <= 4 || ValidGunIdentity(f, f.Guid, null, 0, f.Guid.Length));
        }

        internal static byte[] Encode(Frame f, byte revision)
        {
            // Returns null instead of a packet for a zero stream, an unknown kind, the maximum
            // sequence, an Open with a nonzero sequence, or a delivery with sequence 0 or failing
            // ValidEvent.
            if (f.Stream == 0 || f.Kind > Switch || f.Sequence == ulong.MaxValue
                || (f.Kind == Open && f.Sequence != 0) || (IsDelivery(f.Kind) && (f.Sequence == 0 || !ValidEvent(f)))) return null;
            byte[] p = new byte[IsDelivery(f.Kind)
                ? EventHeaderSize + (f.Guid.Length + f.Name.Length) * sizeof(char) : HeaderSize];
            WriteUInt32(p, 0, 1296520261u); p[4] = f.Kind == Ack ? AckMessage : Message;
            p[7] = revision; p[8] = f.Kind;
            WriteUInt64(p, 16, f.Stream); WriteUInt64(p, 24, f.Sequence);
            if (!IsDelivery(f.Kind)) return p;
            WriteUInt64(p, 32, f.CaptureSequence); WriteUInt64(p, 40, f.OwnerLease);
            WriteUInt64(p, 48, f.EmitterLease);
            p[56] = (byte)f.OwnerId; p[57] = (byte)(f.OwnerId >> 8);
            p[58] = f.Site; p[59] = f.OwnerSlot; WriteUInt32(p, 60, f.CreatedMs);
            // Both string lengths share one 32-bit write, the GUID length in the low half and the
            // name length in the high half. TryRead reads them back as two ushorts at 64 and 66.
            WriteUInt32(p, 64, (uint)f.Guid.Length | ((uint)f.Name.Length << 16));
            Put(p, 68, BitConverter.GetBytes(f.X)); Put(p, 72, BitConverter.GetBytes(f.Y)); Put(p, 76, BitConverter.GetBytes(f.Z));
            Text.GetBytes(f.Guid, 0, f.Guid.Length, p, EventHeaderSize);
            Text.GetBytes(f.Name, 0, f.Name.Length,
                p, EventHeaderSize + f.Guid.Length * sizeof(char));
            return p;
        }
        private static void WriteUInt32(byte[] packet, int offset, uint value)
        { packet[offset] = (byte)value; packet[offset + 1] = (byte)(value >> 8); packet[offset + 2] = (byte)(value >> 16); packet[offset + 3] = (byte)(value >> 24); }
        private static void WriteUInt64(byte[] packet, int offset, ulong value)
        { WriteUInt32(packet, offset, (uint)value); WriteUInt32(packet, offset + 4, (uint)(value >> 32)); }
        private static void Put(byte[] packet, int offset, byte[] value) { Buffer.BlockCopy(value, 0, packet, offset, value.Length); }
        internal static bool TryRead(byte[] packet, byte revision, out Frame f)
        { return TryRead(packet, 0, packet == null ? 0 : packet.Length, revision, true, out f); }

        // The receiver's read-only classifier. Unlike the wire's own strict validator it
        // never materializes the body text - it confirms the identifier's exact shape and
        // rejects a control/surrogate string so a sound that cannot survive its own cache
        // key's round trip is abandoned instead of accepted and re-keyed under new text.
        internal static bool TryInspect(byte[] packet, byte revision, out Frame f)
        { return TryRead(packet, 0, packet == null ? 0 : packet.Length, revision, false, out f); }

        private static bool TryRead(byte[] packet, int offset, int length,
            byte revision, bool materialize, out Frame f)
        {
            f = new Frame();
            // Bytes 5, 6 and 9 to 15 must be zero, and the offset and length must lie inside the
            // array.
            if (packet == null || offset < 0 || length < HeaderSize
                || length > 1164
                || offset > packet.Length - length || BitConverter.ToUInt32(packet, offset) != 1296520261u
                || packet[offset + 7] != revision
                || packet[offset + 5] != 0 || packet[offset + 6] != 0) return false;
            for (int i = 9; i < 16; i++) if (packet[offset + i] != 0) return false;
            f.Kind = packet[offset + 8]; f.Stream = BitConverter.ToUInt64(packet, offset + 16);
            f.Sequence = BitConverter.ToUInt64(packet, offset + 24);
            if (f.Stream == 0 || f.Sequence == ulong.MaxValue || f.Kind > Switch || packet[offset + 4] != (f.Kind == Ack ? AckMessage : Message)) return false;
            // Open and Ack must be exactly header-sized, and Open must carry sequence 0.
            if (!IsDelivery(f.Kind)) return length == HeaderSize && (f.Kind != Open || f.Sequence == 0);
            if (f.Sequence == 0 || length < EventHeaderSize)
                return false;
            int guid = BitConverter.ToUInt16(packet, offset + 64);
            int name = BitConverter.ToUInt16(packet, offset + 66);
            // Each string is 1 to 256 code units, and the packet length must match the two counts
            // exactly, so trailing or missing bytes reject it.
            if (guid < 1 || name < 1 || guid > StringLimit || name > StringLimit
                || length != EventHeaderSize + (guid + name) * sizeof(char)) return false;
            f.CaptureSequence = BitConverter.ToUInt64(packet, offset + 32);
            f.OwnerLease = BitConverter.ToUInt64(packet, offset + 40);
            f.EmitterLease = BitConverter.ToUInt64(packet, offset + 48);
            f.OwnerId = BitConverter.ToUInt16(packet, offset + 56);
            f.Site = packet[offset + 58]; f.OwnerSlot = packet[offset + 59];
            f.CreatedMs = BitConverter.ToUInt32(packet, offset + 60);
            f.X = BitConverter.ToSingle(packet, offset + 68);
            f.Y = BitConverter.ToSingle(packet, offset + 72);
            f.Z = BitConverter.ToSingle(packet, offset + 76);
            int body = offset + EventHeaderSize;
            int nameStart = body + guid * sizeof(char);
            // Sites 1 to 4 check the GUID only as well-formed text; sites 5 and 6 match it against
            // the gun identity grammar using OwnerSlot and OwnerId.
            if (!ValidEventFields(f) || !ValidWireText(packet, nameStart, name)
                || !(f.Site <= 4 ? ValidWireText(packet, body, guid) : ValidGunIdentity(f, null, packet, body, guid)))
                return false;
            // Without materialize, the Guid and Name fields stay null even on success.
            if (materialize) { f.Guid = Text.GetString(packet, body, guid * 2); f.Name = Text.GetString(packet, nameStart, name * 2); }
            return true;
        }
        internal static bool Validate(byte[] packet, byte revision)
        { return Validate(packet, 0, packet == null ? 0 : packet.Length, revision); }

        internal static bool Validate(byte[] packet, int offset, int length, byte revision)
        { Frame f; return TryRead(packet, offset, length, revision, false, out f); }

        internal static bool Equal(byte[] a, byte[] b)
        { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
    }

    /// <summary>
    /// Holds one stream's unacknowledged delivery packets keyed by sequence. Until the stream's
    /// Open packet (sequence 0) is acknowledged, only Open is offered for sending. After that, the
    /// lowest due pending sequence is offered first. A packet leaves the queue only when it is
    /// acknowledged after the transport has accepted one of its sends.
    /// </summary>
    internal sealed class AuthoredAudioDeliverySender
    {
        internal const int Capacity = 64;
        internal const float RetrySeconds = .25f;
        internal readonly ulong Stream;
        internal readonly byte Revision;
        private sealed class Pending
        {
            internal byte[] Packet;
            internal bool Attempted, Sent, AckDuringSend;
            internal float LastAttempt;
        }
        private readonly System.Collections.Generic.SortedDictionary<ulong, Pending> pending = new System.Collections.Generic.SortedDictionary<ulong, Pending>();
        private readonly Pending open;
        private Pending sending;
        private bool opened;
        private ulong nextSequence = 1;
        internal AuthoredAudioDeliverySender(ulong stream, byte revision)
        {
            if (stream == 0) throw new ArgumentOutOfRangeException("stream");
            Stream = stream; Revision = revision;
            // The Open packet is built once here and resent unchanged until it is acknowledged.
            open = new Pending { Packet = AuthoredAudioDeliveryWire.Encode(new AuthoredAudioDeliveryWire.Frame { Kind = AuthoredAudioDeliveryWire.Open, Stream = stream }, revision) };
        }
        public int Count { get { return pending.Count; } }
        internal bool CanEnqueue
        {
            get
            {
                if (pending.Count >= Capacity || nextSequence == ulong.MaxValue) return false;
                // SortedDictionary enumerates keys in ascending order, so this tests only the
                // oldest pending sequence. With 10 as the oldest and nextSequence at 74, the
                // window is full even if Count is below 64.
                foreach (ulong sequence in pending.Keys) return nextSequence - sequence < (ulong)Capacity;
                return true;
            }
        }
        internal ulong NextSequence { get { return nextSequence; } }
        /// <summary>
        /// Enqueue stores a copy; EnqueueOwned keeps the given array itself, so the caller must not
        /// change it afterwards.
        /// </summary>
        internal bool Enqueue(byte[] packet) { return EnqueueOwned(packet == null ? null : (byte[])packet.Clone()); }
        internal bool EnqueueOwned(byte[] packet)
        {
            AuthoredAudioDeliveryWire.Frame frame;
            if (!CanEnqueue || !AuthoredAudioDeliveryWire.TryInspect(packet, Revision, out frame)
                || !AuthoredAudioDeliveryWire.IsDelivery(frame.Kind) || frame.Stream != Stream || frame.Sequence != nextSequence) return false;
            pending.Add(nextSequence++, new Pending { Packet = packet });
            return true;
        }
        internal bool TrySend(float now, out ulong sequence, out byte[] packet)
        {
            if (!TryBorrowSend(now, out sequence, out packet)) return false;
            packet = (byte[])packet.Clone();
            return true;
        }

        private static bool Due(Pending p, float now)
        { return !p.Attempted || now < p.LastAttempt || now - p.LastAttempt >= RetrySeconds; }

        internal bool TryBorrowSend(float now, out ulong sequence, out byte[] packet)
        {
            sequence = 0; packet = null;
            // No packet is offered while a TryBeginSend is still waiting for its Sent call, or for
            // a NaN or infinite time.
            if (sending != null || !AuthoredAudioDeliveryWire.Finite(now)) return false;
            if (!opened)
            {
                if (!Due(open, now)) return false;
                packet = open.Packet;
                // Sequence 0 marks the Open packet; delivery sequences start at 1, so the two
                // never collide.
                return true;
            }
            if (pending.Count == 0) return false;
            foreach (System.Collections.Generic.KeyValuePair<ulong, Pending> entry in pending)
            {
                if (!Due(entry.Value, now)) continue;
                sequence = entry.Key;
                // This is the stored array itself, not a copy; TrySend clones it for callers that
                // may change it.
                packet = entry.Value.Packet;
                return true;
            }
            return false;
        }

        internal bool TryBeginSend(float now, out ulong sequence, out byte[] packet)
        {
            if (!TryBorrowSend(now, out sequence, out packet)) return false;
            // Marks the entry as in flight, so an acknowledgment arriving before Sent is deferred
            // rather than applied.
            sending = sequence == 0 ? open : pending[sequence];
            return true;
        }

        internal void Sent(ulong sequence, float now, bool acceptedByTransport)
        {
            Pending p;
            if (sequence == 0)
            {
                if (opened) return;
                p = open;
            }
            else if (!pending.TryGetValue(sequence, out p)) return;
            if (object.ReferenceEquals(sending, p)) sending = null;
            p.Attempted = true;
            p.LastAttempt = now;
            // Sent stays true once any attempt has been accepted, so a later failed resend does
            // not undo it.
            p.Sent |= acceptedByTransport;
            if (p.AckDuringSend)
            {
                p.AckDuringSend = false;
                // A deferred acknowledgment is applied only if some send was accepted; otherwise
                // it is dropped and the packet is retried later.
                if (p.Sent) Acknowledge(Stream, sequence);
            }
        }

        internal bool Acknowledge(ulong stream, ulong sequence)
        {
            if (stream != Stream) return false;
            Pending p;
            if (sequence == 0)
            {
                p = open;
            }
            else if (!opened || !pending.TryGetValue(sequence, out p)) return false;
            if (object.ReferenceEquals(sending, p))
            {
                p.AckDuringSend = true;
                return true;
            }
            // An acknowledgment for a packet the transport never accepted is refused.
            if (!p.Sent) return false;
            if (sequence == 0)
                opened = true;
            else
                pending.Remove(sequence);
            return true;
        }
    }
}
