/*
 * Packs and unpacks rat trapdoor network messages. Build lays out a header holding a constant tag,
 * a type byte, the slot, revision, id, sequence and position, then adds a body that depends on the
 * operation. ValidSlice checks a received packet's header, its exact length and each operation's
 * value ranges. Read copies the fields back into a RatTrapdoorMessage and checks nothing. Build,
 * ValidSlice and Read share every offset, so a layout change must touch all three.
 */
using System;

namespace EtgMultiplayer {
// A fixed 40-byte header prefixes every rat trapdoor packet. State chunks, grouped dig frames,
// goop, blank and explosion events all share it and carry the wire revision.
internal static class RatTrapdoorWire {
    internal const byte EnvironmentKind = 19;
    internal const byte State = 1, Dig = 6, Goop = 7, Blank = 8, Explosion = 9;
    internal const byte Open = 1, LockVisible = 2;
    /// <summary>
    /// Derived sizes: ChunkBytes = 2 × 256 = 512, MaskBytes = 512 × 16 = 8192, and Chunks = 8192 /
    /// 512 = 16, which is the upper bound ValidSlice puts on a State chunk index.
    /// </summary>
    internal const int Header = 40, ChunkPixels = 256, ChunkBytes = 2 * ChunkPixels, MaskBytes = ChunkBytes * 16, Chunks = MaskBytes / ChunkBytes;
    /// <summary>
    /// ValidSlice rejects a Dig packet with zero entries or more than this many, and Build clamps
    /// neither, so a larger batch built here fails validation.
    /// </summary>
    internal const int MaxDigs = 128;

    internal static byte[] Build(RatTrapdoorMessage value, byte revision) {
        var count = value.Digs == null ? 0 : value.Digs.Length;
        // Body size by operation: State carries one 512-byte chunk, Goop 32 bytes, and Dig 8 bytes
        // per entry, so three digs give 24. Blank and Explosion carry none, because explosion
        // coordinates sit in header bytes 28 to 35.
        var body = value.Operation == State ? ChunkBytes : value.Operation == 7 ? 32 :
            value.Operation == Dig ? count * 8 : 0;
        var stream = new byte[Header + body];
        Array.Copy(BitConverter.GetBytes(1296520261U), stream, 4);
        // Byte 6 stays zero because ValidSlice requires it. Byte 5 carries the slot, which must be
        // 0 for State and 1 to 3 for every other operation.
        stream[4] = 125; stream[5] = value.Slot; stream[7] = revision;
        Array.Copy(BitConverter.GetBytes(value.Id), 0, stream, 8, 4);
        Array.Copy(BitConverter.GetBytes(value.Sequence), 0, stream, 12, 4);
        Array.Copy(BitConverter.GetBytes(value.X), 0, stream, 16, 4);
        Array.Copy(BitConverter.GetBytes(value.Y), 0, stream, 20, 4);
        stream[24] = value.Operation; stream[25] = EnvironmentKind;
        if (value.Operation == State) {
            stream[26] = value.Chunk; stream[27] = value.Flags;
            Array.Copy(BitConverter.GetBytes(value.Reveal), 0, stream, 28, 4);
            Array.Copy(BitConverter.GetBytes(value.TargetX), 0, stream, 32, 4);
            Array.Copy(BitConverter.GetBytes(value.TargetY), 0, stream, 36, 4);
            // Pixels holds the whole mask here, but only the chunk chosen by Chunk is sent: Chunk
            // 3 copies bytes 1536 to 2047. Pixels must therefore be at least (Chunk + 1) × 512
            // bytes long.
            Array.Copy(value.Pixels, value.Chunk * ChunkBytes, stream, Header, ChunkBytes);
        } else if (value.Operation == Dig) {
            // The dig count occupies bytes 26 and 27, where State puts its chunk and flags. Each
            // entry takes 8 bytes: pixel, radius, then amount.
            Array.Copy(BitConverter.GetBytes((ushort)count), 0, stream, 26, 2);
            for (var i = 0; i < count; i++) {
                var offset = Header + i * 8;
                Array.Copy(BitConverter.GetBytes(value.Digs[i].Pixel), 0, stream, offset, 2);
                Array.Copy(BitConverter.GetBytes(value.Digs[i].Radius), 0, stream, offset + 2, 2);
                Array.Copy(BitConverter.GetBytes(value.Digs[i].Amount), 0, stream, offset + 4, 4);
            }
        } else if (value.Operation == Goop) {
            // Goop sends the first 32 bytes of Pixels as its whole body.
            Array.Copy(value.Pixels, 0, stream, Header, 32);
        } else if (value.Operation == Explosion) {
            Array.Copy(BitConverter.GetBytes(value.ExplosionX), 0, stream, 28, 4);
            Array.Copy(BitConverter.GetBytes(value.ExplosionY), 0, stream, 32, 4);
        }
        return stream;
    }

    internal static bool Valid(byte[] packet, byte revision) {
        return ValidSlice(new PacketSlice(packet), revision);
    }

    internal static bool ValidSlice(PacketSlice packet, byte revision) {
        // Every operation must first pass these header checks: minimum length, the constant and
        // type byte, a zero byte 6, a matching revision and environment kind, a positive id, a
        // nonzero sequence and a finite position.
        if (packet.Length < Header || packet.ReadUInt32(0) != 1296520261U || packet[4] != 125 ||
            packet[6] != 0 || packet[7] != revision || packet[25] != EnvironmentKind ||
            packet.ReadInt32(8) <= 0 || packet.ReadUInt32(12) == 0 ||
            !Finite(packet.ReadSingle(16)) || !Finite(packet.ReadSingle(20))) return false;
        var operation = packet[24];
        if (operation == State) {
            var reveal = packet.ReadSingle(28);
            // State must be exactly 552 bytes, with slot 0, a chunk index below 16, a reveal
            // between 0 and 1, and no flag bits other than Open and LockVisible (flags 3 passes, 4
            // fails). When Open is set, TargetX must be at least 6 and TargetY exactly 6.
            return packet.Length == Header + ChunkBytes && packet[5] == 0 && packet[26] < Chunks &&
                (packet[27] & ~3) == 0 && Finite(reveal) && reveal >= 0f && reveal <= 1f &&
                ((packet[27] & 1) == 0 || packet.ReadInt32(32) >= 6 && packet.ReadInt32(36) == 6);
        }
        // Every non-State operation needs a slot from 1 to 3. An unknown operation falls through
        // to the final check and fails.
        if (packet[5] < 1 || packet[5] > 3) return false;
        if (operation == Dig) {
            var count = packet.ReadUInt16(26);
            // The length must match the count exactly, so two digs need 40 + 16 = 56 bytes.
            if (count == 0 || count > MaxDigs || packet.Length != Header + count * 8) return false;
            for (var i = 0; i < count; i++) {
                var offset = Header + i * 8;
                var amount = packet.ReadSingle(offset + 4);
                // Each dig needs a pixel index below 4096, a radius of exactly 10 and a finite,
                // positive amount.
                if (packet.ReadUInt16(offset) >= 4096 || packet.ReadUInt16(offset + 2) != 10 ||
                    !Finite(amount) || amount <= 0f) return false;
            }
            return true;
        }
        // Goop is checked only for its 72-byte length.
        if (operation == Goop) return packet.Length == Header + 32;
        return packet.Length == Header && (operation == Blank ||
            operation == Explosion && Finite(packet.ReadSingle(28)) && Finite(packet.ReadSingle(32)));
    }

    /// <summary>
    /// Read decodes every header field whatever the operation. For non-State packets, Chunk, Flags,
    /// Reveal and the targets hold whatever those bytes carry; for Dig, Chunk and Flags are the two
    /// bytes of the count. A packet under 40 bytes makes BitConverter throw.
    /// </summary>
    internal static RatTrapdoorMessage Read(byte[] packet) {
        var value = new RatTrapdoorMessage {
            Id = BitConverter.ToInt32(packet, 8),
            Sequence = BitConverter.ToUInt32(packet, 12),
            X = BitConverter.ToSingle(packet, 16),
            Y = BitConverter.ToSingle(packet, 20),
            Slot = packet[5],
            Operation = packet[24],
            Chunk = packet[26],
            Flags = packet[27],
            Reveal = BitConverter.ToSingle(packet, 28),
            TargetX = BitConverter.ToInt32(packet, 32),
            TargetY = BitConverter.ToInt32(packet, 36),
        };
        if (value.Operation == State || value.Operation == Goop) {
            // Pixels comes back as only the received 512-byte chunk, or 32 bytes for Goop, not as
            // a full mask. Index it from 0 rather than from Chunk × 512.
            value.Pixels = new byte[packet.Length - Header];
            Array.Copy(packet, Header, value.Pixels, 0, value.Pixels.Length);
        } else if (value.Operation == Dig) {
            value.Digs = new RatTrapdoorDig[BitConverter.ToUInt16(packet, 26)];
            for (var i = 0; i < value.Digs.Length; i++) {
                var offset = Header + i * 8;
                value.Digs[i] = new RatTrapdoorDig {
                    Pixel = BitConverter.ToUInt16(packet, offset),
                    Radius = BitConverter.ToUInt16(packet, offset + 2),
                    Amount = BitConverter.ToSingle(packet, offset + 4),
                };
            }
        } else if (value.Operation == Explosion) {
            value.ExplosionX = BitConverter.ToSingle(packet, 28);
            value.ExplosionY = BitConverter.ToSingle(packet, 32);
        }
        return value;
    }

    private static bool Finite(float value) {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
}
