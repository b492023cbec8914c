namespace EtgMultiplayer {
using System;
using System.IO;

/// <summary>
/// Fixed 40-byte packet, message 106. Header: magic at 0, message at 4, direction at 5 (1 a
/// client report, 2 a host snapshot), byte 6 zero, revision at 7. Progress revision at 8, stage,
/// flags, requested and taken at 12-15, then the arm and the balloons at 16 and 28: state, a zero
/// byte, enemy id (u16), X and Y.
/// </summary>
internal static class NpcOxSourceWire {
    internal const byte Message = 106;
    internal const int Size = 40;
    internal const byte ClientReport = 1;
    internal const byte HostSnapshot = 2;
    internal const byte MaxStage = 5;
    internal const byte MaxState = 4;
    /// <summary>Flag bits 1, 2, 4, 8 and 16.</summary>
    internal const byte FlagsMask = 31;
    internal const byte PartsMask = 3;
    const int ArmOffset = 16, BalloonsOffset = 28;

    internal static byte[] Write(NpcOxProgress progress, byte direction, byte revision) {
        byte[] p = new byte[Size];
        BitConverter.GetBytes(1296520261u).CopyTo(p, 0);
        p[4] = Message; p[5] = direction; p[7] = revision;
        BitConverter.GetBytes(progress.Revision).CopyTo(p, 8);
        p[12] = progress.Stage; p[13] = progress.Flags; p[14] = progress.Requested; p[15] = progress.Taken;
        WriteSource(p, ArmOffset, progress.Arm);
        WriteSource(p, BalloonsOffset, progress.Balloons);
        return p;
    }

    static void WriteSource(byte[] p, int offset, NpcOxSource source) {
        if (source == null) source = new NpcOxSource();
        p[offset] = source.State;
        BitConverter.GetBytes(source.Enemy).CopyTo(p, offset + 2);
        BitConverter.GetBytes(source.X).CopyTo(p, offset + 4);
        BitConverter.GetBytes(source.Y).CopyTo(p, offset + 8);
    }

    internal static bool IsValid(byte[] packet, byte revision) {
        return IsValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
    }

    internal static bool IsValidRange(byte[] packet, int start, int packetLength, byte revision) {
        if (packet == null || start < 0 || packetLength != Size || packet.Length - start < Size ||
            BitConverter.ToUInt32(packet, start) != 1296520261u || packet[start + 4] != Message ||
            (packet[start + 5] != ClientReport && packet[start + 5] != HostSnapshot) ||
            packet[start + 6] != 0 || packet[start + 7] != revision ||
            packet[start + ArmOffset + 1] != 0 || packet[start + BalloonsOffset + 1] != 0) return false;
        return Valid(ReadAt(packet, start));
    }

    /// <summary>
    /// Stage 0-5, flags within bits 0-4, requested and taken within bits 0-1, source states 0-4
    /// with finite positions.
    /// </summary>
    internal static bool Valid(NpcOxProgress progress) {
        return progress != null && progress.Stage <= MaxStage && (progress.Flags & ~FlagsMask) == 0 &&
               (progress.Requested & ~PartsMask) == 0 && (progress.Taken & ~PartsMask) == 0 &&
               ValidSource(progress.Arm) && ValidSource(progress.Balloons);
    }

    static bool ValidSource(NpcOxSource source) {
        return source != null && source.State <= MaxState && Finite(source.X) && Finite(source.Y);
    }

    /// <summary>
    /// Performs no checks, so it should only be called on a packet that passed IsValid.
    /// </summary>
    internal static NpcOxProgress Read(byte[] packet) { return ReadAt(packet, 0); }

    static NpcOxProgress ReadAt(byte[] packet, int start) {
        return new NpcOxProgress {
            Revision = BitConverter.ToUInt32(packet, start + 8),
            Stage = packet[start + 12], Flags = packet[start + 13],
            Requested = packet[start + 14], Taken = packet[start + 15],
            Arm = ReadSource(packet, start + ArmOffset),
            Balloons = ReadSource(packet, start + BalloonsOffset)
        };
    }

    static NpcOxSource ReadSource(byte[] packet, int offset) {
        return new NpcOxSource {
            State = packet[offset], Enemy = BitConverter.ToUInt16(packet, offset + 2),
            X = BitConverter.ToSingle(packet, offset + 4), Y = BitConverter.ToSingle(packet, offset + 8)
        };
    }

    /// <summary>
    /// The journal form: revision, stage, flags, requested and taken, then both sources when
    /// withSources is set. ReadProgress must be given the same flag.
    /// </summary>
    internal static void WriteProgress(BinaryWriter writer, NpcOxProgress progress, bool withSources) {
        writer.Write(progress.Revision);
        writer.Write(progress.Stage); writer.Write(progress.Flags);
        writer.Write(progress.Requested); writer.Write(progress.Taken);
        if (!withSources) return;
        WriteSource(writer, progress.Arm);
        WriteSource(writer, progress.Balloons);
    }

    static void WriteSource(BinaryWriter writer, NpcOxSource source) {
        if (source == null) source = new NpcOxSource();
        writer.Write(source.State); writer.Write(source.Enemy);
        writer.Write(source.X); writer.Write(source.Y);
    }

    /// <summary>Reads what WriteProgress wrote; without sources both parts start idle.</summary>
    internal static NpcOxProgress ReadProgress(BinaryReader reader, bool withSources) {
        NpcOxProgress progress = new NpcOxProgress {
            Revision = reader.ReadUInt32(), Stage = reader.ReadByte(), Flags = reader.ReadByte(),
            Requested = reader.ReadByte(), Taken = reader.ReadByte()
        };
        if (!withSources) return progress;
        progress.Arm = ReadSource(reader);
        progress.Balloons = ReadSource(reader);
        return progress;
    }

    static NpcOxSource ReadSource(BinaryReader reader) {
        return new NpcOxSource {
            State = reader.ReadByte(), Enemy = reader.ReadUInt16(),
            X = reader.ReadSingle(), Y = reader.ReadSingle()
        };
    }

    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}
}
