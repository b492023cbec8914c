/*
 * Builds and reads the three ghost-shot packet types, which share an 8-byte header: a fixed
 * constant, message byte, revision and 16-bit record count. The Build methods write fixed offsets
 * without checks, and the Read methods decode those same offsets without checks. A receiver must
 * therefore pass the bytes through ValidateShape before calling ReadIntent, ReadStateFrame or
 * ReadEnd. Only the state message carries a non-zero count.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Three messages carry the intent, authoritative state, and terminal events.
    public static class GhostShotWire
    {
        public const byte MsgGhostShotIntent = 226;
        public const byte MsgGhostShotState = 227;
        public const byte MsgGhostShotEnd = 228;

        public const int IntentSize = 20;
        public const int StateHeaderSize = 12;
        /// <summary>
        /// Each state record is 32 bytes, so the largest legal state packet is 12 + 32 * 32 = 1036
        /// bytes.
        /// </summary>
        public const int StateRecordSize = 32;
        public const int EndSize = 28;
        public const int MaxStateRecords = 32;
        /// <summary>
        /// This is the upper bound, in seconds, on a state record's Age; ValidateShapeSlice rejects
        /// anything larger.
        /// </summary>
        public const float MaxAge = 1.5f;

        public const byte Hit = 1;
        public const byte Blocked = 2;
        public const byte Wall = 3;
        public const byte Expired = 4;
        public const byte Cleared = 5;

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static void WriteHeader(byte[] data, byte message,
            byte revision, ushort count)
        {
            Array.Copy(BitConverter.GetBytes(1296520261u),
                0, data, 0, 4);
            data[4] = message;
            data[5] = revision;
            // The count is written as two bytes at offset 6. Intent and end messages pass 0, which
            // the validator requires.
            Array.Copy(BitConverter.GetBytes(count), 0, data, 6, 2);
        }

        public static byte[] BuildIntent(byte revision, GhostShotIntent intent)
        {
            byte[] data = new byte[IntentSize];
            WriteHeader(data, MsgGhostShotIntent, revision, 0);
            Array.Copy(BitConverter.GetBytes(intent.Episode), 0, data, 8, 4);
            Array.Copy(BitConverter.GetBytes(intent.RequestSequence), 0, data, 12, 4);
            Array.Copy(BitConverter.GetBytes(intent.Angle), 0, data, 16, 4);
            return data;
        }

        // Raw wire decoder; no validation happens here.
        public static GhostShotIntent ReadIntent(byte[] data)
        {
            return new GhostShotIntent {
                Episode = BitConverter.ToInt32(data, 8),
                RequestSequence = BitConverter.ToUInt32(data, 12),
                Angle = BitConverter.ToSingle(data, 16)
            };
        }

        public static byte[] BuildState(byte revision, uint sampleSequence,
            List<GhostShotFrame> frames)
        {
            // Two frames give 12 + 32 * 2 = 76 bytes. The count is written as a ushort, but
            // ValidateShapeSlice accepts only 1 to 32 records, so a packet built from an empty
            // list or from more than 32 frames is rejected by the receiver.
            byte[] data = new byte[StateHeaderSize + StateRecordSize * frames.Count];
            WriteHeader(data, MsgGhostShotState, revision, (ushort)frames.Count);
            // Bytes 8 to 11 of the state header carry the sample sequence, which the validator
            // does not range-check.
            Array.Copy(BitConverter.GetBytes(sampleSequence), 0, data, 8, 4);
            for (int i = 0; i < frames.Count; i++) {
                GhostShotFrame frame = frames[i];
                int at = StateHeaderSize + StateRecordSize * i;
                Array.Copy(BitConverter.GetBytes(frame.Id), 0, data, at, 4);
                // Slot is narrowed to one byte, and bytes at + 5 to at + 7 stay zero. The
                // validator accepts slots 0 to 3 only.
                data[at + 4] = (byte)frame.Slot;
                Array.Copy(BitConverter.GetBytes(frame.Episode), 0, data, at + 8, 4);
                Array.Copy(BitConverter.GetBytes(frame.RequestSequence),
                    0, data, at + 12, 4);
                Array.Copy(BitConverter.GetBytes(frame.X), 0, data, at + 16, 4);
                Array.Copy(BitConverter.GetBytes(frame.Y), 0, data, at + 20, 4);
                Array.Copy(BitConverter.GetBytes(frame.Angle), 0, data, at + 24, 4);
                Array.Copy(BitConverter.GetBytes(frame.Age), 0, data, at + 28, 4);
            }
            return data;
        }

        /// <summary>
        /// index must be below the count the header declares. The offset is 12 + 32 * index, so
        /// index 1 reads from byte 44.
        /// </summary>
        public static GhostShotFrame ReadStateFrame(byte[] data, int index)
        {
            GhostShotFrame frame = new GhostShotFrame();
            int at = StateHeaderSize + StateRecordSize * index;
            frame.Id = BitConverter.ToUInt32(data, at);
            frame.Slot = data[at + 4];
            frame.Episode = BitConverter.ToInt32(data, at + 8);
            frame.RequestSequence = BitConverter.ToUInt32(data, at + 12);
            frame.X = BitConverter.ToSingle(data, at + 16);
            frame.Y = BitConverter.ToSingle(data, at + 20);
            frame.Angle = BitConverter.ToSingle(data, at + 24);
            frame.Age = BitConverter.ToSingle(data, at + 28);
            return frame;
        }

        public static byte[] BuildEnd(byte revision, GhostShotTerminal terminal)
        {
            byte[] data = new byte[EndSize];
            WriteHeader(data, MsgGhostShotEnd, revision, 0);
            Array.Copy(BitConverter.GetBytes(terminal.SampleSequence),
                0, data, 8, 4);
            Array.Copy(BitConverter.GetBytes(terminal.Id), 0, data, 12, 4);
            // Outcome is one of Hit through Cleared (1 to 5), and bytes 18 and 19 stay zero as
            // padding.
            data[16] = terminal.Outcome;
            data[17] = (byte)terminal.Slot;
            Array.Copy(BitConverter.GetBytes(terminal.X), 0, data, 20, 4);
            Array.Copy(BitConverter.GetBytes(terminal.Y), 0, data, 24, 4);
            return data;
        }

        public static GhostShotTerminal ReadEnd(byte[] data)
        {
            return new GhostShotTerminal {
                SampleSequence = BitConverter.ToUInt32(data, 8),
                Id = BitConverter.ToUInt32(data, 12),
                Outcome = data[16],
                Slot = data[17],
                X = BitConverter.ToSingle(data, 20),
                Y = BitConverter.ToSingle(data, 24)
            };
        }

        // Exact framing plus every closed value from the host. Age is a closed
        // [0, 1.5 second] range because expiry is reported in a terminal event.
        public static bool ValidateShape(byte[] data, byte revision)
        {
            return ValidateShapeSlice(new PacketSlice(data), revision);
        }

        internal static bool ValidateShapeSlice(PacketSlice data, byte revision)
        {
            // The 8-byte minimum is checked first so the header reads cannot run past the end. The
            // message type is examined only after the constant and revision match.
            if (data.Length < 8
                || data.ReadUInt32(0) != 1296520261u
                || data[5] != revision) return false;
            switch (data[4]) {
                case MsgGhostShotIntent:
                    // An intent must be exactly 20 bytes, with a zero count, a positive episode
                    // and request sequence, and a finite angle.
                    return data.Length == IntentSize && data[6] == 0 && data[7] == 0
                        && data.ReadInt32(8) > 0 && data.ReadUInt32(12) > 0
                        && Finite(data.ReadSingle(16));
                case MsgGhostShotState: {
                    int count = data.ReadUInt16(6);
                    // The declared count must match the length exactly: count 3 requires 12 + 96 =
                    // 108 bytes, so a truncated or padded packet fails.
                    if (count < 1 || count > MaxStateRecords
                        || data.Length != StateHeaderSize + StateRecordSize * count)
                        return false;
                    for (int i = 0; i < count; i++) {
                        int at = StateHeaderSize + StateRecordSize * i;
                        if (data.ReadUInt32(at) == 0 || data[at + 4] > 3
                            || data[at + 5] != 0 || data[at + 6] != 0
                            || data[at + 7] != 0 || data.ReadInt32(at + 8) <= 0
                            || data.ReadUInt32(at + 12) == 0
                            || !Finite(data.ReadSingle(at + 16))
                            || !Finite(data.ReadSingle(at + 20))
                            || !Finite(data.ReadSingle(at + 24))) return false;
                        float age = data.ReadSingle(at + 28);
                        // Age is bounded on both sides: -0.1 fails, 0 and 1.5 pass, and 1.6 fails.
                        if (!Finite(age) || age < 0f || age > MaxAge) return false;
                    }
                    return true;
                }
                case MsgGhostShotEnd:
                    // An end packet needs a non-zero shot ID, an outcome from 1 to 5 and a slot
                    // from 0 to 3. The sample sequence at offset 8 is not checked.
                    return data.Length == EndSize && data[6] == 0 && data[7] == 0
                        && data.ReadUInt32(12) > 0 && data[16] >= Hit
                        && data[16] <= Cleared && data[17] <= 3
                        && data[18] == 0 && data[19] == 0
                        && Finite(data.ReadSingle(20))
                        && Finite(data.ReadSingle(24));
            }
            // Any other message byte is rejected.
            return false;
        }
    }
}
