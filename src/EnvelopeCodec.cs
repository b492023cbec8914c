/*
 * Reads and writes the fixed 36-byte envelope header that wraps an inner payload in one datagram
 * of at most 1200 bytes. TryRead checks a received datagram field by field and reports the first
 * failing check as a short error tag. It records where the inner payload sits without copying it.
 * Write allocates a fresh datagram, while RentForSend reuses per-thread buffers bucketed by inner
 * length and expects ReturnAfterSend once the send is done; both fill the buffer through
 * WriteInto. State is thread-static, so each thread keeps its own buffer pool and its own cached
 * copy of the last session id's bytes.
 */
using System;

namespace EtgMultiplayer
{
    // Codec for the v18 datagram envelope.
    public static class EnvelopeCodec
    {
        /// <summary>
        /// Session id whose bytes are held in wireSessionIdBytes on this thread; WriteInto compares
        /// it to decide whether ToByteArray must run again.
        /// </summary>
        [ThreadStatic]
        static Guid cachedWireSessionId;
        [ThreadStatic]
        static byte[] wireSessionIdBytes;
        /// <summary>
        /// Per-thread pool indexed by inner length from 0 to 1164, one slot per length; a slot
        /// holds an idle buffer of exactly 36 + index bytes, or null while it is rented or never
        /// used.
        /// </summary>
        [ThreadStatic]
        static byte[][] sendBuffers;

        // Layout (little-endian): magic[4], type[1], scope[1], floor u16,
        // sessionEpoch u32, wireSessionId[16], originBindingId u32,
        // innerLen u16, reserved u16, inner[innerLen].
        public static bool TryRead(
            byte[] data,
            int length,
            out WireEnvelope envelope,
            out string error)
        {
            // Reads from the start of the buffer; length is the datagram's byte count, which may
            // be less than data.Length.
            return TryRead(data, 0, length, out envelope, out error);
        }

        public static bool TryRead(
            byte[] data,
            int offset,
            int length,
            out WireEnvelope envelope,
            out string error)
        {
            // The out values are set before any check, so every failure path still returns a
            // defined envelope and error.
            envelope = new WireEnvelope();
            error = "";
            if (data == null)
            {
                error = "null-datagram";
                return false;
            }
            // 36-byte header plus the inner payload's 5-byte opcode header.
            if (length < 41)
            {
                error = "short-datagram";
                return false;
            }
            // 1200 is the whole-datagram budget; with the 36-byte header it caps the inner payload
            // at 1164, the same limit the writers enforce.
            if (length > 1200)
            {
                error = "oversize-datagram";
                return false;
            }
            // Written as data.Length - length so the test does not add offset and length; since
            // length is at least 41 here, a passing offset leaves the whole datagram inside the
            // array.
            if (offset < 0 || offset > data.Length - length)
            {
                error = "datagram-range";
                return false;
            }
            // Bytes 0 to 3, read as a uint, must equal the value that the four bytes written by
            // WriteInto produce.
            if (BitConverter.ToUInt32(data, offset) != 0x4D475445u)
            {
                error = "bad-magic";
                return false;
            }
            // Byte 4 is the envelope type; only 15 is accepted, and 15 is what WriteInto writes.
            if (data[offset + 4] != 15)
            {
                error = "not-envelope";
                return false;
            }
            byte scope = data[offset + 5];
            if (!WireProtocol.IsKnownScope(scope))
            {
                error = "unknown-scope";
                return false;
            }
            // The reserved u16 at 34 must be zero, which matches what WriteInto writes.
            if (BitConverter.ToUInt16(data, offset + 34) != 0)
            {
                error = "reserved-nonzero";
                return false;
            }
            int innerLength = BitConverter.ToUInt16(data, offset + 32);
            // The declared inner length must cover every byte after the header exactly: a 100-byte
            // datagram must declare 64, and both trailing and missing bytes fail.
            if (innerLength != length - 36)
            {
                error = "inner-length-mismatch";
                return false;
            }
            int inner = offset + 36;
            // The inner payload's byte 4 is checked against the scope; the 41-byte minimum
            // guarantees that the byte exists.
            if (!WireProtocol.IsPayloadLegalInScope(data[inner + 4], scope))
            {
                error = "scope-mismatch";
                return false;
            }
            ushort floor = BitConverter.ToUInt16(data, offset + 6);
            envelope.EnvelopeType = data[offset + 4];
            envelope.Scope = scope;
            envelope.Floor = floor;
            envelope.SessionEpoch = BitConverter.ToUInt32(data, offset + 8);
            envelope.WireSessionId = ReadGuid(data, offset + 12);
            envelope.OriginBindingId = BitConverter.ToUInt32(data, offset + 28);
            // InnerOffset already includes offset, so callers index data with it directly.
            envelope.InnerOffset = inner;
            envelope.InnerLength = innerLength;
            return true;
        }

        /// <summary>
        /// Rebuilds a Guid from 16 bytes in the order Guid.ToByteArray emits them: an int, two
        /// shorts, then eight single bytes, so it reverses what WriteInto copies in.
        /// </summary>
        public static Guid ReadGuid(byte[] data, int offset)
        {
            int a = BitConverter.ToInt32(data, offset);
            short b = BitConverter.ToInt16(data, offset + 4);
            short c = BitConverter.ToInt16(data, offset + 6);
            return new Guid(
                a,
                b,
                c,
                data[offset + 8],
                data[offset + 9],
                data[offset + 10],
                data[offset + 11],
                data[offset + 12],
                data[offset + 13],
                data[offset + 14],
                data[offset + 15]);
        }

        // One pooled datagram per inner length, handed back with ReturnAfterSend.
        internal static byte[] RentForSend(
            byte[] inner,
            byte scope,
            ushort floor,
            uint sessionEpoch,
            Guid wireSessionId,
            uint originBindingId)
        {
            // Uses the whole inner array as the payload.
            return RentForSend(inner, inner.Length, scope, floor, sessionEpoch, wireSessionId, originBindingId);
        }

        internal static byte[] RentForSend(
            byte[] inner,
            int innerLength,
            byte scope,
            ushort floor,
            uint sessionEpoch,
            Guid wireSessionId,
            uint originBindingId)
        {
            // Refuses payloads that would push the datagram past 1200 bytes (36 + 1164).
            if (innerLength > 1164)
            {
                throw new ArgumentException(
                    "inner payload exceeds the v18 datagram budget",
                    "inner");
            }
            if (sendBuffers == null)
            {
                // 1165 slots cover every inner length from 0 to 1164.
                sendBuffers = new byte[1165][];
            }
            // The slot is cleared on rent, so a second rent of the same length before the first is
            // returned allocates a new buffer instead of sharing it; each bucket holds at most one
            // idle buffer.
            byte[] packet = sendBuffers[innerLength];
            sendBuffers[innerLength] = null;
            if (packet == null)
            {
                packet = new byte[36 + innerLength];
            }
            // The header and the payload are both rewritten, so bytes left from the buffer's
            // previous use do not survive into the new datagram.
            WriteInto(packet, inner, scope, floor, sessionEpoch,
                wireSessionId, originBindingId, innerLength);
            return packet;
        }

        internal static void ReturnAfterSend(byte[] packet)
        {
            // The bucket is taken from the array length, so a buffer of 36 + n bytes goes back to
            // slot n; returning a second buffer of the same length overwrites the first, which is
            // then left to the garbage collector.
            sendBuffers[packet.Length - 36] = packet;
        }

        // `inner` is the complete payload including its own 5-byte opcode header.
        public static byte[] Write(
            byte[] inner,
            byte scope,
            ushort floor,
            uint sessionEpoch,
            Guid wireSessionId,
            uint originBindingId)
        {
            // Unlike RentForSend, Write checks for a null payload and an unknown scope before
            // allocating.
            if (inner == null)
            {
                throw new ArgumentNullException("inner");
            }
            if (inner.Length > 1164)
            {
                throw new ArgumentException(
                    "inner payload exceeds the v18 datagram budget",
                    "inner");
            }
            if (!WireProtocol.IsKnownScope(scope))
            {
                throw new ArgumentException("unknown envelope scope", "scope");
            }
            // Exact-size allocation that the caller owns outright.
            byte[] packet = new byte[36 + inner.Length];
            WriteInto(packet, inner, scope, floor, sessionEpoch,
                wireSessionId, originBindingId);
            return packet;
        }

        // innerLength defaults to inner.Length.
        internal static void WriteInto(
            byte[] packet,
            byte[] inner,
            byte scope,
            ushort floor,
            uint sessionEpoch,
            Guid wireSessionId,
            uint originBindingId,
            int innerLength = -1)
        {
            // A negative innerLength means the whole inner array; RentForSend passes an explicit
            // length so that a larger array can carry a shorter payload.
            if (innerLength < 0)
            {
                innerLength = inner.Length;
            }
            // Multi-byte fields are stored low byte first to match the little-endian layout that
            // TryRead expects.
            packet[0] = 0x45;
            packet[1] = 0x54;
            packet[2] = 0x47;
            packet[3] = 0x4D;
            packet[4] = 15;
            packet[5] = scope;
            packet[6] = (byte)floor;
            packet[7] = (byte)(floor >> 8);
            packet[8] = (byte)sessionEpoch;
            packet[9] = (byte)(sessionEpoch >> 8);
            packet[10] = (byte)(sessionEpoch >> 16);
            packet[11] = (byte)(sessionEpoch >> 24);
            // The session id's bytes are cached across datagrams.
            if (wireSessionIdBytes == null || cachedWireSessionId != wireSessionId)
            {
                // The cached array is refreshed whenever the id differs from the last one written
                // on this thread, so alternating between two sessions calls ToByteArray on every
                // datagram.
                wireSessionIdBytes = wireSessionId.ToByteArray();
                cachedWireSessionId = wireSessionId;
            }
            Buffer.BlockCopy(wireSessionIdBytes, 0, packet, 12, 16);
            packet[28] = (byte)originBindingId;
            packet[29] = (byte)(originBindingId >> 8);
            packet[30] = (byte)(originBindingId >> 16);
            packet[31] = (byte)(originBindingId >> 24);
            // Only the low 16 bits are stored; the 1164 limit in the writers keeps the length
            // within a u16.
            packet[32] = (byte)innerLength;
            packet[33] = (byte)(innerLength >> 8);
            packet[34] = 0;
            packet[35] = 0;
            // Copies only innerLength bytes, so packet must be at least 36 + innerLength long.
            Array.Copy(inner, 0, packet, 36, innerLength);
        }
    }
}
