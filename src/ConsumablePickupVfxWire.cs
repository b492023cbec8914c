namespace EtgMultiplayer {
using System;

/// <summary>
/// Fixed 16-byte packet, message 30: a player's heal, armor or ammo pickup effect. Header: magic
/// at 0, message at 4, slot at 5, kind at 6, revision at 7. Sequence at 8 (never 0), pickup id at
/// 12, bytes 14-15 zero.
/// </summary>
internal static class ConsumablePickupVfxWire {
    internal const byte Message = 30;
    internal const int Size = 16;

    internal static byte[] Build(ConsumablePickupVfxEvent value, byte revision) {
        byte[] p = new byte[Size];
        BitConverter.GetBytes(1296520261u).CopyTo(p, 0);
        p[4] = Message; p[5] = value.Slot; p[6] = (byte)value.Kind; p[7] = revision;
        BitConverter.GetBytes(value.Sequence).CopyTo(p, 8);
        BitConverter.GetBytes(value.PickupId).CopyTo(p, 12);
        return p;
    }

    internal static bool Valid(byte[] packet, byte revision) {
        return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
    }

    /// <summary>Slot 0-3, kind Healing to Ammo, nonzero sequence, zero padding.</summary>
    internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision) {
        return packet != null && start >= 0 && packetLength == Size && packet.Length - start >= Size &&
               BitConverter.ToUInt32(packet, start) == 1296520261u && packet[start + 4] == Message &&
               packet[start + 5] <= 3 &&
               packet[start + 6] >= (byte)ConsumablePickupVfxKind.Healing &&
               packet[start + 6] <= (byte)ConsumablePickupVfxKind.Ammo &&
               packet[start + 7] == revision && BitConverter.ToUInt32(packet, start + 8) != 0 &&
               packet[start + 14] == 0 && packet[start + 15] == 0;
    }

    /// <summary>
    /// Performs no checks, so it should only be called on a packet that passed Valid.
    /// </summary>
    internal static ConsumablePickupVfxEvent Read(byte[] packet) {
        return new ConsumablePickupVfxEvent {
            Slot = packet[5], Kind = (ConsumablePickupVfxKind)packet[6],
            Sequence = BitConverter.ToUInt32(packet, 8), PickupId = BitConverter.ToUInt16(packet, 12)
        };
    }
}
}
