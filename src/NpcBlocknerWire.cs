namespace EtgMultiplayer {
using System;

/// <summary>
/// The 40-byte environment packet (type 125) of kind 17. Slot at 5, revision at 7, id at 8,
/// sequence at 12, X and Y at 16 and 20, byte 24 is 6 for a client request and 5 for host state,
/// kind at 25, phase at 26, flags at 27 (bit 0 rewarded), attempt at 28, enemy at 32, facing at
/// 36. Byte 6 stays zero.
/// </summary>
internal static class NpcBlocknerWire {
    internal const byte EnvironmentKind = 17;
    internal const int Size = 40;
    internal const byte RequestCategory = 6;
    internal const byte StateCategory = 5;
    internal const byte FlagRewarded = 1;
    internal const byte MaxPhase = 5;

    internal static byte[] Write(NpcBlocknerFrame frame, byte revision) {
        byte[] p = new byte[Size];
        BitConverter.GetBytes(1296520261u).CopyTo(p, 0);
        p[4] = 125; p[5] = frame.Request ? frame.Slot : (byte)0; p[7] = revision;
        BitConverter.GetBytes(frame.Id).CopyTo(p, 8);
        BitConverter.GetBytes(frame.Sequence).CopyTo(p, 12);
        BitConverter.GetBytes(frame.X).CopyTo(p, 16);
        BitConverter.GetBytes(frame.Y).CopyTo(p, 20);
        p[24] = frame.Request ? RequestCategory : StateCategory;
        p[25] = EnvironmentKind;
        p[26] = frame.Phase;
        p[27] = frame.Rewarded ? FlagRewarded : (byte)0;
        BitConverter.GetBytes(frame.Attempt).CopyTo(p, 28);
        BitConverter.GetBytes(frame.Enemy).CopyTo(p, 32);
        BitConverter.GetBytes(frame.Facing).CopyTo(p, 36);
        return p;
    }

    /// <summary>
    /// A request names a client slot 1 to 3 and command 1 or 2; state names slot 0 and a phase up
    /// to 5. The sequence and attempt are nonzero, the enemy is -1 or above, and the floats are
    /// finite.
    /// </summary>
    internal static bool ValidSlice(PacketSlice packet, byte revision) {
        if (packet.Length != Size || packet.ReadUInt32(0) != 1296520261u || packet[4] != 125 ||
            packet[6] != 0 || packet[7] != revision || packet[25] != EnvironmentKind ||
            packet.ReadUInt32(12) == 0 || packet.ReadUInt32(28) == 0 || packet.ReadInt32(32) < -1 ||
            (packet[27] & ~FlagRewarded) != 0) return false;
        if (packet[24] == RequestCategory) {
            if (packet[5] < 1 || packet[5] > 3 || packet[26] < 1 || packet[26] > 2) return false;
        } else if (packet[24] != StateCategory || packet[5] != 0 || packet[26] > MaxPhase) return false;
        return Finite(packet.ReadSingle(16)) && Finite(packet.ReadSingle(20)) && Finite(packet.ReadSingle(36));
    }

    /// <summary>
    /// Performs no checks, so it should only be called on a packet that passed Valid.
    /// </summary>
    internal static NpcBlocknerFrame Read(byte[] packet) {
        return new NpcBlocknerFrame {
            Id = BitConverter.ToInt32(packet, 8), Sequence = BitConverter.ToUInt32(packet, 12),
            X = BitConverter.ToSingle(packet, 16), Y = BitConverter.ToSingle(packet, 20),
            Request = packet[24] == RequestCategory, Slot = packet[5], Phase = packet[26],
            Rewarded = (packet[27] & FlagRewarded) != 0, Attempt = BitConverter.ToUInt32(packet, 28),
            Enemy = BitConverter.ToInt32(packet, 32), Facing = BitConverter.ToSingle(packet, 36)
        };
    }

    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}
}
