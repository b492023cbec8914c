/*
 * Serializes and parses a Crest offering frame: a fixed 81-byte header followed by up to four
 * pairs of player and offering ids, 32 bytes each. Build writes the header with BinaryWriter in
 * field order, then the count byte and the pairs. TryRead checks size, magic value, message id,
 * version, command, slot and count before parsing, then rejects empty or out-of-range header
 * values, repeated players and commands whose token rules fail. Copy duplicates a frame under a
 * different command.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EtgMultiplayer
{
    /// <summary>
    /// offerings maps a player id to an offering id; its count is written as one byte and the
    /// reader accepts at most four entries.
    /// </summary>
    public sealed class CrestOfferingFrame { public CrestOfferingCommand command; public Guid operation, requester, token; public uint epoch, request; public int floor, door; public float x, y; public byte slot; public readonly Dictionary<Guid, Guid> offerings = new Dictionary<Guid, Guid>(); }

    public static class CrestOfferingWire
    {
        /// <summary>
        /// Header is 81 bytes: magic 4, message 1, version 1, command 1, slot 1, four 4-byte
        /// integers, two floats, three 16-byte ids, then the count byte at offset 80.
        /// </summary>
        public const byte Message = 108; public const int Header = 81;
        public static byte[] Build(CrestOfferingFrame frame)
        {
            using (MemoryStream stream = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(0x4D475445u); writer.Write(Message); writer.Write((byte)1);
                writer.Write((byte)frame.command); writer.Write(frame.slot); writer.Write(frame.epoch);
                writer.Write(frame.floor); writer.Write(frame.door); writer.Write(frame.request);
                writer.Write(frame.x); writer.Write(frame.y);
                writer.Write(frame.operation.ToByteArray()); writer.Write(frame.requester.ToByteArray()); writer.Write(frame.token.ToByteArray());
                // Pairs are written in dictionary enumeration order; the reader does not depend on
                // that order.
                writer.Write((byte)frame.offerings.Count);
                foreach (KeyValuePair<Guid, Guid> pair in frame.offerings) { writer.Write(pair.Key.ToByteArray()); writer.Write(pair.Value.ToByteArray()); }
                return stream.ToArray();
            }
        }

        public static bool TryRead(byte[] packet, out CrestOfferingFrame frame)
        {
            frame = null;
            // The length must equal 81 plus 32 per offering, so count 2 needs exactly 145 bytes;
            // command must be 1 to 8 and slot 0 to 3.
            if (packet == null || packet.Length < Header || packet.Length > Header + 4 * 32 || BitConverter.ToUInt32(packet, 0) != 0x4D475445u ||
                packet[4] != Message || packet[5] != 1 || packet[6] < 1 || packet[6] > 8 ||
                packet[7] > 3 || packet[80] > 4 || packet.Length != Header + packet[80] * 32) return false;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(packet, false)))
            {
                // Position 6 skips the magic value, message id and version, which were checked
                // above, so reading starts at the command byte.
                reader.BaseStream.Position = 6;
                CrestOfferingFrame result = new CrestOfferingFrame();
                result.command = (CrestOfferingCommand)reader.ReadByte(); result.slot = reader.ReadByte();
                result.epoch = reader.ReadUInt32(); result.floor = reader.ReadInt32(); result.door = reader.ReadInt32();
                result.request = reader.ReadUInt32(); result.x = reader.ReadSingle(); result.y = reader.ReadSingle();
                result.operation = new Guid(reader.ReadBytes(16)); result.requester = new Guid(reader.ReadBytes(16)); result.token = new Guid(reader.ReadBytes(16));
                // Epoch and request must be nonzero, floor in 1 to 65535, door positive, operation
                // and requester non-empty, and the position finite.
                if (result.epoch == 0 || result.floor < 1 || result.floor > 65535 || result.door <= 0 || result.request == 0 ||
                    result.operation == Guid.Empty || result.requester == Guid.Empty ||
                    float.IsNaN(result.x) || float.IsInfinity(result.x) || float.IsNaN(result.y) || float.IsInfinity(result.y)) return false;
                int count = reader.ReadByte();
                for (int index = 0; index < count; index++)
                {
                    Guid player = new Guid(reader.ReadBytes(16)); Guid offering = new Guid(reader.ReadBytes(16));
                    // An empty player id or a player listed twice rejects the whole frame.
                    if (player == Guid.Empty || result.offerings.ContainsKey(player)) return false;
                    result.offerings.Add(player, offering);
                }
                // A Request must carry a token; a Commit must also list the requester with that
                // same token as its offering.
                if (result.command == CrestOfferingCommand.Request && result.token == Guid.Empty) return false;
                if (result.command == CrestOfferingCommand.Commit &&
                    (!result.offerings.ContainsKey(result.requester) || result.offerings[result.requester] != result.token
                    || result.token == Guid.Empty)) return false;
                frame = result;
                return true;
            }
        }

        /// <summary>
        /// Creates a new offerings dictionary, so later changes to either frame's map do not affect
        /// the other.
        /// </summary>
        public static CrestOfferingFrame Copy(CrestOfferingFrame source, CrestOfferingCommand command)
        {
            CrestOfferingFrame result = new CrestOfferingFrame();
            result.command = command; result.slot = source.slot; result.epoch = source.epoch; result.floor = source.floor;
            result.door = source.door; result.request = source.request; result.x = source.x; result.y = source.y;
            result.operation = source.operation; result.requester = source.requester; result.token = source.token;
            foreach (KeyValuePair<Guid, Guid> pair in source.offerings) result.offerings.Add(pair.Key, pair.Value);
            return result;
        }
    }
}
