using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Receives one sequenced stream in order and keeps packets until Retire removes them from the
    /// head. A packet is acknowledged only after it is admitted. Sequence numbers restart at 1
    /// whenever a newer stream opens.
    /// </summary>
    internal sealed class AuthoredAudioDeliveryInbox
    {
        /// <summary>
        /// Limits the packets admitted but not yet retired. When it is full, the next in-order
        /// sequence is refused without an ack, so the sender has to resend it after Retire frees
        /// room.
        /// </summary>
        internal const int Capacity = 1024;
        readonly SortedDictionary<ulong, byte[]> packets =
            new SortedDictionary<ulong, byte[]>();
        /// <summary>
        /// Keeps recently delivered packets so a resent duplicate can still be compared byte for
        /// byte and acknowledged again.
        /// </summary>
        readonly SortedDictionary<ulong, byte[]> retired =
            new SortedDictionary<ulong, byte[]>();
        /// <summary>
        /// Tracks sequences already acknowledged in the current ackFrame, so one sequence is acked
        /// at most once per frame.
        /// </summary>
        readonly Dictionary<ulong, bool> ackedThisFrame = new Dictionary<ulong, bool>();
        int ackFrame;
        ulong stream;
        /// <summary>
        /// Sequence 0 is never stored, because admission requires an exact match with this value
        /// and it starts at 1.
        /// </summary>
        ulong nextSequence = 1;

        public int Count { get { return packets.Count; } }
        public int RetiredCount { get { return retired.Count; } }
        internal ulong Stream { get { return stream; } }
        /// <summary>
        /// Only ever set to true in this class. It is raised by a stream switch, a conflicting
        /// duplicate and Clear.
        /// </summary>
        public bool NeedsBaseline { get; private set; }

        /// <summary>
        /// The ack is built only when ReceiveSequence accepts the packet, so a refused packet
        /// leaves ack null.
        /// </summary>
        internal bool Receive(byte[] packet, byte revision, out byte[] ack)
        {
            ack = null;
            ulong sequence;
            if (!ReceiveSequence(packet, revision, out sequence)) return false;
            ack = BuildAck(sequence, revision);
            return true;
        }

        internal byte[] BuildAck(ulong sequence, byte revision)
        {
            return AuthoredAudioDeliveryWire.Encode(
                new AuthoredAudioDeliveryWire.Frame
                {
                    Kind = 2,
                    Stream = stream,
                    Sequence = sequence
                }, revision);
        }

        /// <summary>
        /// Resets the per-frame set when the frame changes. Returns false if this sequence was
        /// already marked in the same frame.
        /// </summary>
        internal bool TryMarkAck(int frame, ulong sequence)
        {
            if (ackFrame != frame)
            {
                ackedThisFrame.Clear();
                ackFrame = frame;
            }
            if (ackedThisFrame.ContainsKey(sequence)) return false;
            ackedThisFrame.Add(sequence, true);
            return true;
        }

        /// <summary>
        /// Ignored after a stream switch or a frame change, so a late unmark cannot clear a mark
        /// that belongs to the new stream or frame.
        /// </summary>
        internal void UnmarkAck(ulong expectedStream, int frame, ulong sequence)
        {
            if (expectedStream == stream && ackFrame == frame)
                ackedThisFrame.Remove(sequence);
        }

        // Admission is separated from ack emission so a malformed datagram
        // is never acknowledged.
        internal bool ReceiveSequence(byte[] packet, byte revision, out ulong sequence)
        {
            sequence = 0;
            AuthoredAudioDeliveryWire.Frame inspected;
            if (!AuthoredAudioDeliveryWire.TryInspect(packet, revision, out inspected))
                return false;
            // Acks travel the other way and are never admitted here.
            if (inspected.Kind == 2) return false;
            // Kind 0 opens a stream. An older stream is refused, the current stream is accepted
            // again, and a newer one discards all state.
            if (inspected.Kind == 0)
            {
                if (inspected.Stream < stream) return false;
                if (inspected.Stream != stream)
                {
                    // Everything buffered belongs to the old stream. Retired copies are cleared
                    // too, so old bytes are never compared against reused sequence numbers.
                    packets.Clear();
                    retired.Clear();
                    ackedThisFrame.Clear();
                    stream = inspected.Stream;
                    nextSequence = 1;
                    NeedsBaseline = true;
                }
            }
            else
            {
                // Data for any stream other than the current one is refused, including data that
                // arrives before its opener.
                if (inspected.Stream != stream) return false;
                byte[] existing;
                // A resend of a sequence still held is accepted and acknowledged again without
                // being stored twice.
                if (packets.TryGetValue(inspected.Sequence, out existing)
                    || retired.TryGetValue(inspected.Sequence, out existing))
                {
                    // Same sequence with different bytes means the two sides disagree, so the
                    // stream is flagged for a baseline.
                    if (!AuthoredAudioDeliveryWire.Equal(existing, packet))
                    {
                        NeedsBaseline = true;
                        return false;
                    }
                }
                else if (inspected.Sequence != nextSequence || packets.Count >= Capacity)
                {
                    // Gaps are refused, not buffered. For example, with nextSequence 5 an arriving
                    // 7 is dropped unacked until 5 and 6 land. A sequence already evicted from
                    // retired is refused the same way.
                    return false;
                }
                else
                {
                    // Stores a private copy, so later reuse of the caller's buffer cannot change
                    // what duplicates are compared against.
                    packets.Add(inspected.Sequence, (byte[])packet.Clone());
                    ++nextSequence;
                }
            }
            // For an opener this echoes its sequence for the ack even though nothing was stored.
            sequence = inspected.Sequence;
            return true;
        }

        /// <summary>
        /// Returns a copy, so the caller may modify it freely.
        /// </summary>
        internal bool TryPeek(out byte[] packet)
        {
            if (!TryBorrowHead(out packet)) return false;
            packet = (byte[])packet.Clone();
            return true;
        }

        /// <summary>
        /// Returns the stored array itself. Writing to it changes the bytes later duplicates are
        /// compared against.
        /// </summary>
        internal bool TryBorrowHead(out byte[] packet)
        {
            packet = null;
            if (packets.Count == 0) return false;
            using (SortedDictionary<ulong, byte[]>.Enumerator first = packets.GetEnumerator())
            {
                if (!first.MoveNext()) return false;
                packet = first.Current.Value;
            }
            return true;
        }

        /// <summary>
        /// Only the current head can be retired, and only for the stream the caller captured, so a
        /// stale retire after a stream switch does nothing.
        /// </summary>
        internal bool Retire(ulong expectedStream, ulong sequence)
        {
            if (expectedStream != stream) return false;
            ulong head = 0;
            using (SortedDictionary<ulong, byte[]>.Enumerator first = packets.GetEnumerator())
            {
                if (!first.MoveNext()) return false;
                head = first.Current.Key;
            }
            if (head == 0 || head != sequence) return false;
            retired.Add(head, packets[head]);
            packets.Remove(head);
            // Keeps the 64 most recent retired packets by evicting the lowest sequence. Older
            // duplicates fall through to the nextSequence check and are refused.
            if (retired.Count > 64)
            {
                ulong oldest = 0;
                using (SortedDictionary<ulong, byte[]>.Enumerator first = retired.GetEnumerator())
                {
                    if (first.MoveNext()) oldest = first.Current.Key;
                }
                retired.Remove(oldest);
            }
            return true;
        }

        /// <summary>
        /// Stream 0 with nextSequence 1 accepts any opener with a stream number of 0 or higher.
        /// </summary>
        internal void Clear()
        {
            packets.Clear();
            retired.Clear();
            ackedThisFrame.Clear();
            stream = 0;
            nextSequence = 1;
            NeedsBaseline = true;
        }
    }

    /// <summary>
    /// Header is 12 bytes: magic, message, owner slot, record count, revision, 16-bit generation,
    /// then two zero bytes. Each record is 72 bytes: shotId, ordinal, token length, a zero byte,
    /// sourceMillis, x/y/z floats, then a 48-byte zero-padded token. The largest packet is 12 + 15
    /// * 72 = 1092 bytes.
    /// </summary>
    internal static class PlayerImpactAudioWire
    {
        internal const byte Message = 201;
        internal const int HeaderSize = 12;
        internal const int RecordSize = 72;
        internal const int MaxRecords = 15;
        internal const int TokenMax = 48;
        internal const int MaxOwnerSlot = 3;
        const int TokenOffset = 24;
        const uint Magic = 0x4D475445; // "ETGM" little-endian

        /// <summary>
        /// ASCII only, so each char maps to exactly one byte and back through Encoding.ASCII.
        /// </summary>
        static bool IsTokenChar(char value)
        {
            return (value >= 'a' && value <= 'z')
                || (value >= 'A' && value <= 'Z')
                || (value >= '0' && value <= '9')
                || value == '_';
        }

        static bool IsTokenByte(byte value)
        {
            // Bytes of 128 and above become chars outside the accepted set and are rejected.
            return IsTokenChar((char)value);
        }

        // Play_WPN_<token>_impact_01 — returns the token substring only when
        // the entire input has that exact shape.
        internal static bool TryExtractToken(string eventName, out string token)
        {
            token = null;
            if (string.IsNullOrEmpty(eventName)) return false;
            if (!eventName.StartsWith("Play_WPN_", StringComparison.Ordinal)
                || !eventName.EndsWith("_impact_01", StringComparison.Ordinal))
                return false;
            int tokenLength = eventName.Length - "Play_WPN_".Length - "_impact_01".Length;
            // A name where prefix and suffix overlap, such as "Play_WPN_impact_01", gives a length
            // of -1 and is rejected.
            if (tokenLength <= 0 || tokenLength > TokenMax) return false;
            for (int i = 0; i < tokenLength; ++i)
                if (!IsTokenChar(eventName["Play_WPN_".Length + i])) return false;
            token = eventName.Substring("Play_WPN_".Length, tokenLength);
            return true;
        }

        internal static string BuildEventName(string token)
        {
            return "Play_WPN_" + token + "_impact_01";
        }

        /// <summary>
        /// Looser than TryExtractToken: the token's length and characters are not checked.
        /// </summary>
        internal static bool HasImpactNameShape(string eventName)
        {
            if (string.IsNullOrEmpty(eventName)) return false;
            return eventName.StartsWith("Play_WPN_", StringComparison.Ordinal)
                && eventName.EndsWith("_impact_01", StringComparison.Ordinal);
        }

        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Compares 16-bit generations across wraparound. For example, newer 2 and older 65534 give
        /// +4, and the reverse gives -4. The result stays within -32768..32767.
        /// </summary>
        internal static int SignedGenerationDelta(ushort newer, ushort older)
        {
            return unchecked((short)(ushort)(newer - older));
        }

        /// <summary>
        /// Returns null instead of a partial packet if the range or any record is invalid.
        /// </summary>
        internal static byte[] Encode(byte ownerSlot, ushort generation,
                                      PlayerImpactAudioRecord[] records,
                                      int start, int count, byte revision)
        {
            // Comparing start with Length - count avoids the overflow that start + count could
            // hit.
            if (records == null || start < 0 || count <= 0 || count > MaxRecords
                || start > records.Length - count || ownerSlot > MaxOwnerSlot)
                return null;
            // For example, 3 records give 12 + 3 * 72 = 228 bytes. Zero-filled allocation supplies
            // the reserved bytes and token padding.
            byte[] packet = new byte[HeaderSize + count * RecordSize];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = Message;
            packet[5] = ownerSlot;
            packet[6] = (byte)count;
            packet[7] = revision;
            // Generation is written low byte first, the same way TryRead reassembles it.
            packet[8] = (byte)generation;
            packet[9] = (byte)(generation >> 8);
            packet[10] = 0;
            packet[11] = 0;
            for (int i = 0; i < count; ++i)
            {
                PlayerImpactAudioRecord record = records[start + i];
                // One bad record rejects the whole batch.
                if (record.shotId == 0 || string.IsNullOrEmpty(record.token)
                    || record.token.Length > TokenMax) return null;
                for (int j = 0; j < record.token.Length; ++j)
                    if (!IsTokenChar(record.token[j])) return null;
                int at = HeaderSize + i * RecordSize;
                Array.Copy(BitConverter.GetBytes(record.shotId), 0, packet, at, 4);
                packet[at + 4] = (byte)record.ordinal;
                packet[at + 5] = (byte)(record.ordinal >> 8);
                packet[at + 6] = (byte)record.token.Length;
                packet[at + 7] = 0;
                Array.Copy(BitConverter.GetBytes(record.sourceMillis), 0,
                           packet, at + 8, 4);
                Array.Copy(BitConverter.GetBytes(record.x), 0, packet, at + 12, 4);
                Array.Copy(BitConverter.GetBytes(record.y), 0, packet, at + 16, 4);
                Array.Copy(BitConverter.GetBytes(record.z), 0, packet, at + 20, 4);
                for (int j = 0; j < record.token.Length; ++j)
                    packet[at + TokenOffset + j] = (byte)record.token[j];
            }
            return packet;
        }

        internal static bool Validate(byte[] data, byte revision)
        {
            return Validate(data, 0, data == null ? 0 : data.Length, revision);
        }

        internal static bool Validate(byte[] data, int offset, int length, byte revision)
        {
            PlayerImpactAudioPacket ignored;
            return TryRead(data, offset, length, revision, false, out ignored);
        }

        internal static bool TryRead(byte[] data, byte revision,
                                     out PlayerImpactAudioPacket packet)
        {
            return TryRead(data, 0, data == null ? 0 : data.Length, revision,
                           true, out packet);
        }

        static bool TryRead(byte[] data, int offset, int length, byte revision,
                            bool materialize, out PlayerImpactAudioPacket packet)
        {
            // Materialized packets must never retain read-only transport
            // buffers. Every caller therefore owns ordinary, mutable storage.
            packet = new PlayerImpactAudioPacket();
            // This range check also guarantees the header bytes exist before they are read. The
            // exact length is checked once the count is known.
            if (data == null || offset < 0 || length < HeaderSize + RecordSize
                || length > HeaderSize + MaxRecords * RecordSize
                || offset > data.Length - length)
                return false;
            if (BitConverter.ToUInt32(data, offset) != Magic
                || data[offset + 4] != Message) return false;
            int count = data[offset + 6];
            if (count <= 0 || count > MaxRecords) return false;
            if (data[offset + 7] != revision || data[offset + 10] != 0
                || data[offset + 11] != 0) return false;
            if (data[offset + 5] > MaxOwnerSlot) return false;
            // The length must match the declared count exactly. For example, count 2 requires
            // exactly 156 bytes.
            if (length != HeaderSize + count * RecordSize) return false;

            PlayerImpactAudioRecord[] records = materialize
                ? new PlayerImpactAudioRecord[count] : null;
            for (int index = 0; index < count; ++index)
            {
                int at = offset + HeaderSize + index * RecordSize;
                // Reserved bytes and token padding must be zero, matching what Encode writes.
                if (data[at + 7] != 0) return false;
                int tokenLength = data[at + 6];
                if (tokenLength <= 0 || tokenLength > TokenMax) return false;
                uint shotId = BitConverter.ToUInt32(data, at);
                if (shotId == 0) return false;
                float x = BitConverter.ToSingle(data, at + 12);
                float y = BitConverter.ToSingle(data, at + 16);
                float z = BitConverter.ToSingle(data, at + 20);
                if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z)) return false;
                for (int i = 0; i < tokenLength; ++i)
                    if (!IsTokenByte(data[at + TokenOffset + i])) return false;
                // Bytes after the token up to TokenMax must be zero.
                for (int i = tokenLength; i < TokenMax; ++i)
                    if (data[at + TokenOffset + i] != 0) return false;
                if (materialize)
                    records[index] = new PlayerImpactAudioRecord
                    {
                        shotId = shotId,
                        ordinal = (ushort)(data[at + 4] | (data[at + 5] << 8)),
                        sourceMillis = BitConverter.ToUInt32(data, at + 8),
                        x = x,
                        y = y,
                        z = z,
                        token = Encoding.ASCII.GetString(data, at + TokenOffset,
                                                         tokenLength)
                    };
            }
            packet.ownerSlot = data[offset + 5];
            // Generation is read low byte first, mirroring Encode.
            packet.generation = (ushort)(data[offset + 8] | (data[offset + 9] << 8));
            packet.records = records;
            return true;
        }
    }

    /// <summary>
    /// Replaces its lease token on every enable, disable, destroy and reparent. A lease captured
    /// earlier equals CurrentLease only if none of these has happened since.
    /// </summary>
    internal sealed class AuthoredAudioEmitterLease : MonoBehaviour
    {
        object lease = new object();

        void OnEnable() { lease = new object(); }
        void OnDisable() { lease = new object(); }
        void OnDestroy() { lease = new object(); }
        void OnTransformParentChanged() { lease = new object(); }
        /// <summary>
        /// Null while the component is inactive, so no captured lease matches it.
        /// </summary>
        internal object CurrentLease { get { return isActiveAndEnabled ? lease : null; } }
    }

    // Sequences are reserved in increasing order; a capacity refusal marks a
    // baseline requirement.
    internal sealed class AuthoredAudioJournal<T>
    {
        public const int Capacity = 1024;
        /// <summary>
        /// Fixed ring of slots. An entry's State is 0 when empty, 1 when reserved, 2 when completed
        /// and 3 when cancelled.
        /// </summary>
        readonly Entry[] entries = new Entry[Capacity];
        readonly Dictionary<ulong, int> positions = new Dictionary<ulong, int>();
        int head;
        int count;
        ulong lastReserved;
        bool invalidated;

        public int Count { get { return count; } }
        public bool NeedsBaseline { get; private set; }
        public ulong FirstMissingSequence { get; private set; }
        public bool SequenceExhausted { get; private set; }
        public long CapacityRefusals { get; private set; }

        public bool Reserve(ulong sequence)
        {
            if (invalidated) return false;
            // Sequence 0 is taken to mean the sender's counter wrapped, so this journal can no
            // longer accept new sequences.
            if (sequence == 0) { SequenceExhausted = true; NeedsBaseline = true; return false; }
            if (sequence <= lastReserved) return false;
            // A refused sequence still advances lastReserved, so it can never be reserved later
            // and the gap stays recorded.
            lastReserved = sequence;
            if (count == Capacity)
            {
                // Records only the first sequence lost to capacity.
                if (!NeedsBaseline) FirstMissingSequence = sequence;
                NeedsBaseline = true;
                ++CapacityRefusals;
                return false;
            }
            // Sequences are strictly increasing, so positions.Add never sees a duplicate key.
            int index = (head + count) % Capacity;
            entries[index] = new Entry { Sequence = sequence, State = 1 };
            positions.Add(sequence, index);
            ++count;
            return true;
        }

        public bool Complete(ulong sequence, T value)
        {
            int index;
            // Only a reserved entry can complete. Completing twice, or completing after cancel,
            // returns false.
            if (invalidated || !positions.TryGetValue(sequence, out index) || entries[index].State != 1)
                return false;
            entries[index].Value = value;
            entries[index].State = 2;
            return true;
        }

        public bool Cancel(ulong sequence)
        {
            int index;
            if (invalidated || !positions.TryGetValue(sequence, out index) || entries[index].State != 1)
                return false;
            entries[index].State = 3;
            // Only cancelled entries at the head are dropped. A cancelled entry behind a pending
            // one stays until it reaches the head.
            TrimCancelled();
            return true;
        }

        public bool TryPeek(out ulong sequence, out T value)
        {
            sequence = 0;
            value = default(T);
            // Delivery is strictly in order: a reserved but incomplete head blocks completed
            // entries behind it.
            if (invalidated || count == 0 || entries[head].State != 2) return false;
            sequence = entries[head].Sequence;
            value = entries[head].Value;
            return true;
        }

        public bool Acknowledge(ulong sequence)
        {
            // Only the completed head can be acknowledged, and only by its own sequence.
            if (invalidated || count == 0 || entries[head].State != 2
                || entries[head].Sequence != sequence) return false;
            RemoveHead();
            TrimCancelled();
            return true;
        }

        private void RemoveHead()
        {
            positions.Remove(entries[head].Sequence);
            entries[head] = new Entry();
            head = (head + 1) % Capacity;
            --count;
        }

        private void TrimCancelled()
        {
            while (count > 0 && entries[head].State == 3) RemoveHead();
        }

        /// <summary>
        /// Permanent: every later call returns false or nothing. NeedsBaseline is left as it was.
        /// </summary>
        public void Invalidate()
        {
            invalidated = true;
            Array.Clear(entries, 0, entries.Length);
            positions.Clear();
            count = head = 0;
        }

        struct Entry { public ulong Sequence; public byte State; public T Value; }
    }
}
