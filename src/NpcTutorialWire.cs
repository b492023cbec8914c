namespace EtgMultiplayer {
using System;

/// <summary>
/// Fixed 20-byte packet, message 109: the host's report that the tutorial knight's foe died.
/// Header: magic at 0, message at 4, bytes 5-6 zero, revision at 7. Sequence at 8 (never 0), the
/// room's base position X and Y at 12 and 16.
/// </summary>
internal static class NpcTutorialWire {
    internal const byte Message = 109;
    internal const int Size = 20;

    internal static byte[] Write(NpcTutorialKill value, byte revision) {
        byte[] p = new byte[Size];
        BitConverter.GetBytes(1296520261u).CopyTo(p, 0);
        p[4] = Message; p[7] = revision;
        BitConverter.GetBytes(value.Sequence).CopyTo(p, 8);
        BitConverter.GetBytes(value.RoomX).CopyTo(p, 12);
        BitConverter.GetBytes(value.RoomY).CopyTo(p, 16);
        return p;
    }

    internal static bool TryRead(byte[] packet, byte revision, out NpcTutorialKill value) {
        return TryReadRange(packet, 0, packet == null ? 0 : packet.Length, revision, out value);
    }

    internal static bool TryReadRange(byte[] packet, int start, int packetLength, byte revision,
                                      out NpcTutorialKill value) {
        value = default(NpcTutorialKill);
        if (packet == null || start < 0 || packetLength != Size || packet.Length - start < Size ||
            BitConverter.ToUInt32(packet, start) != 1296520261u || packet[start + 4] != Message ||
            packet[start + 5] != 0 || packet[start + 6] != 0 || packet[start + 7] != revision) return false;
        uint sequence = BitConverter.ToUInt32(packet, start + 8);
        if (sequence == 0) return false;
        value = new NpcTutorialKill {
            Sequence = sequence,
            RoomX = BitConverter.ToInt32(packet, start + 12),
            RoomY = BitConverter.ToInt32(packet, start + 16)
        };
        return true;
    }
}
}
