/*
 * Turns a snapshot of timed records with a shared clock into fixed-size binary chunks and rebuilds
 * it on receipt. Encode writes one chunk of up to 17 records, starting at a given record index.
 * TryRead parses and range-checks one chunk, and Valid runs the same checks without allocating.
 * Receiver.Accept gathers the parsed chunks of one sequence and publishes the whole snapshot as
 * Current. PhaseSeconds then turns a record's captured phase into an elapsed time.
 */
using System;

namespace EtgMultiplayer {
    // Fixed little-endian schema. A snapshot is split into chunks under one sequence; the receiver
    // applies a snapshot only once every chunk of it has arrived.
    public static class ReinforcementVfxWire {
        public const byte Message = 253;
        /// <summary>
        /// A full chunk is 28 + 17 × 64 = 1116 bytes. Records beyond 17 go into further chunks
        /// under the same sequence.
        /// </summary>
        public const int HeaderSize = 28, RecordSize = 64, MaxRecords = 17;
        public sealed class Snapshot {
            public uint Sequence;
            public uint HostMs;
            public float ScaledTime;
            public float TimeScale;
            public Record[] Records;
        }
        public struct Record {
            public ulong AudioSequence;
            public ushort Enemy;
            public byte Kind;
            public bool Paused;
            public int RoomX, RoomY, Frames;
            public float Phase, Fps, X, Y, Z, Height, ScaleX, ScaleY, ScaleZ;
        }
        public static byte[] Encode(Snapshot snapshot, int start, byte revision) {
            // With 40 records, starts 0, 17 and 34 give chunks of 17, 17 and 6 records. An empty
            // snapshot at start 0 gives one header-only chunk, which TryRead accepts.
            var count = Math.Min(MaxRecords, snapshot.Records.Length - start);
            var packet = new byte[HeaderSize + count * RecordSize];
            ProjectileWire.WriteUInt32(packet, 0, 1296520261U); packet[4] = Message;
            packet[5] = (byte)count; packet[7] = revision; ProjectileWire.WriteUInt32(packet, 8, snapshot.Sequence);
            ProjectileWire.WriteUInt16(packet, 12, (ushort)snapshot.Records.Length);
            ProjectileWire.WriteUInt16(packet, 14, (ushort)start); ProjectileWire.WriteUInt32(packet, 16, snapshot.HostMs);
            ProjectileWire.WriteSingle(packet, 20, snapshot.ScaledTime);
            ProjectileWire.WriteSingle(packet, 24, snapshot.TimeScale);
            for (var i = 0; i < count; i++) {
                var record = snapshot.Records[start + i]; var offset = HeaderSize + i * RecordSize;
                // The 64-bit AudioSequence is written as its low 32 bits, then its high 32 bits.
                // Bytes 60 to 63 of each record stay zero, as TryRead requires.
                ProjectileWire.WriteUInt32(packet, offset, (uint)record.AudioSequence);
                ProjectileWire.WriteUInt32(packet, offset + 4, (uint)(record.AudioSequence >> 32));
                ProjectileWire.WriteUInt16(packet, offset + 8, record.Enemy);
                packet[offset + 10] = record.Kind; packet[offset + 11] = record.Paused ? (byte)1 : (byte)0;
                // unchecked keeps the bit pattern of negative values, which TryRead reads back as
                // signed ints.
                ProjectileWire.WriteUInt32(packet, offset + 12, unchecked((uint)record.RoomX));
                ProjectileWire.WriteUInt32(packet, offset + 16, unchecked((uint)record.RoomY));
                ProjectileWire.WriteUInt32(packet, offset + 20, unchecked((uint)record.Frames));
                ProjectileWire.WriteSingle(packet, offset + 24, record.Phase);
                ProjectileWire.WriteSingle(packet, offset + 28, record.Fps);
                ProjectileWire.WriteSingle(packet, offset + 32, record.X);
                ProjectileWire.WriteSingle(packet, offset + 36, record.Y);
                ProjectileWire.WriteSingle(packet, offset + 40, record.Z);
                ProjectileWire.WriteSingle(packet, offset + 44, record.Height);
                ProjectileWire.WriteSingle(packet, offset + 48, record.ScaleX);
                ProjectileWire.WriteSingle(packet, offset + 52, record.ScaleY);
                ProjectileWire.WriteSingle(packet, offset + 56, record.ScaleZ);
            }
            return packet;
        }
        public static bool TryRead(byte[] data, byte revision, out Snapshot snapshot, out int start) {
            return TryReadSlice(new PacketSlice(data), revision, true, out snapshot, out start);
        }
        private static bool TryReadSlice(PacketSlice data, byte revision, bool materialize,
            out Snapshot snapshot, out int start) {
            snapshot = null; start = 0;
            if (data.Length < HeaderSize || data.ReadUInt32(0) != 1296520261U ||
                data[4] != Message || data[6] != 0 || data[7] != revision) return false;
            var count = (int)data[5]; var total = (int)data.ReadUInt16(12);
            start = data.ReadUInt16(14); var sequence = data.ReadUInt32(8);
            var scaled = data.ReadSingle(20); var scale = data.ReadSingle(24);
            // Example: total 40, start 34 and count 6 pass, because 34 + 6 ≤ 40 and the length is
            // 28 + 6 × 64 = 412. A total of zero requires start and count of zero; otherwise a
            // chunk may not be empty. The time scale must lie between 0 and 1.5.
            if (sequence == 0 || count > MaxRecords || data.Length != HeaderSize + count * RecordSize ||
                start + count > total || (total == 0 ? start != 0 || count != 0 : count == 0) ||
                !Finite(scaled) || scaled < 0 || !Finite(scale) || scale < 0 || scale > 1.5f) return false;
            // With materialize off, as in ValidSlice, records are checked but nothing is
            // allocated.
            var records = materialize ? new Record[count] : null;
            for (var i = 0; i < count; i++) {
                var offset = HeaderSize + i * RecordSize;
                var record = new Record {
                    AudioSequence = data.ReadUInt64(offset),
                    Enemy = data.ReadUInt16(offset + 8),
                    Kind = data[offset + 10],
                    Paused = data[offset + 11] != 0,
                    RoomX = data.ReadInt32(offset + 12),
                    RoomY = data.ReadInt32(offset + 16),
                    Frames = data.ReadInt32(offset + 20),
                    Phase = data.ReadSingle(offset + 24),
                    Fps = data.ReadSingle(offset + 28),
                    X = data.ReadSingle(offset + 32),
                    Y = data.ReadSingle(offset + 36),
                    Z = data.ReadSingle(offset + 40),
                    Height = data.ReadSingle(offset + 44),
                    ScaleX = data.ReadSingle(offset + 48),
                    ScaleY = data.ReadSingle(offset + 52),
                    ScaleZ = data.ReadSingle(offset + 56),
                };
                // Paused is checked on its raw byte, since the bool alone cannot show a value
                // above 1. Fps, the divisor in PhaseSeconds, must be positive, while room
                // coordinates may take any value.
                if (record.AudioSequence == 0 || record.Kind > 1 || data[offset + 11] > 1 ||
                    data.ReadUInt32(offset + 60) != 0 ||
                    record.Frames <= 0 || !Finite(record.Phase) || record.Phase < 0 ||
                    !Finite(record.Fps) || record.Fps <= 0 || !Finite(record.X) || !Finite(record.Y) ||
                    !Finite(record.Z) || !Finite(record.Height) || !Finite(record.ScaleX) ||
                    !Finite(record.ScaleY) || !Finite(record.ScaleZ)) return false;
                if (materialize) records[i] = record;
            }
            if (materialize)
                snapshot = new Snapshot { Sequence = sequence, HostMs = data.ReadUInt32(16),
                    ScaledTime = scaled, TimeScale = scale, Records = records };
            return true;
        }
        public static bool Valid(byte[] data, byte revision) {
            return ValidSlice(new PacketSlice(data), revision);
        }
        internal static bool ValidSlice(PacketSlice data, byte revision) {
            Snapshot ignored; int chunkStart; return TryReadSlice(data, revision, false, out ignored, out chunkStart);
        }
        // Unpaused records advance with the host's scaled clock; paused records keep their captured phase.
        public static float PhaseSeconds(Record record, float ageSeconds, float timeScale) {
            // Example: Phase 12, Fps 24, an age of 2 s and a time scale of 0.5 give 0.5 + 1 = 1.5
            // s; the same record paused gives 0.5 s.
            return record.Phase / record.Fps + (record.Paused ? 0 : ageSeconds * timeScale);
        }
        /// <summary>
        /// Accept needs start + chunk.Records.Length ≤ total, the same bound TryRead checks on the
        /// wire; otherwise the copy loop indexes past its arrays.
        /// </summary>
        public sealed class Receiver {
            private uint pendingSequence, appliedSequence;
            private Record[] pending;
            private bool[] present;
            private int received;
            private Snapshot header;
            public Snapshot Current { get; private set; }
            public bool Accept(Snapshot chunk, int start, int total) {
                // Sequences are compared by their signed 32-bit difference, so wraparound works.
                // With 4294967295 applied, sequence 1 differs by 2 and is accepted, while the
                // applied sequence and any earlier one are dropped.
                if (appliedSequence != 0 && (int)(chunk.Sequence - appliedSequence) <= 0) return false;
                // A newer sequence discards any partial older snapshot. Its first chunk's timing
                // fields become the reference that the later chunks must match.
                if (pending == null || (int)(chunk.Sequence - pendingSequence) > 0) {
                    pendingSequence = chunk.Sequence; header = chunk;
                    pending = new Record[total]; present = new bool[total]; received = 0;
                }
                // A chunk from an older, unapplied sequence, or one with a different total or
                // different timing, is refused without touching the pending snapshot.
                if (chunk.Sequence != pendingSequence || total != pending.Length ||
                    chunk.HostMs != header.HostMs || chunk.ScaledTime != header.ScaledTime ||
                    chunk.TimeScale != header.TimeScale) return false;
                for (var i = 0; i < chunk.Records.Length; i++) {
                    // Duplicate chunks are skipped slot by slot, so received counts distinct
                    // records exactly.
                    var where = start + i; if (present[where]) continue;
                    pending[where] = chunk.Records[i]; present[where] = true; received++;
                }
                // Returns false until every slot is filled. A zero-total snapshot completes on its
                // first chunk.
                if (received != pending.Length) return false;
                Current = new Snapshot { Sequence = chunk.Sequence, HostMs = chunk.HostMs,
                    ScaledTime = chunk.ScaledTime, TimeScale = chunk.TimeScale, Records = pending };
                // The pending array becomes Current's Records directly. Later chunks of this
                // sequence or an earlier one are rejected by the first check.
                appliedSequence = chunk.Sequence; pending = null; present = null; return true;
            }
        }
        private static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
