namespace EtgMultiplayer {
using System;

/// <summary>
/// Message 182 carries two layouts. Byte 5 equal to StatueTrailWire.Variant marks a statue trail
/// chunk; anything else is a statue eye frame in the charge-record layout of BeholsterChargeWire
/// under this message byte, limited to 8 records, all of kind Up.
/// </summary>
internal static class StatueEyeWire {
    internal const byte Message = StatueTrailWire.Message;
    internal const int MaxEyes = 8;

    /// <summary>Byte 5 of the packet, or 0 when the packet is too short to have one.</summary>
    internal static byte Variant(byte[] packet) {
        return packet != null && packet.Length > 5 ? packet[5] : (byte)0;
    }

    /// <summary>Null when the frame is not a valid eye frame.</summary>
    internal static byte[] Encode(BeholsterChargeWire.Frame frame, byte revision) {
        if (frame == null || frame.Sprites == null || frame.Sprites.Length > MaxEyes) return null;
        foreach (BeholsterChargeWire.Sprite sprite in frame.Sprites)
            if (sprite == null || sprite.Kind != BeholsterChargeWire.Up) return null;
        byte[] packet = BeholsterChargeWire.Encode(frame, revision);
        if (packet != null) packet[4] = Message;
        return packet;
    }

    /// <summary>Reads an eye frame; trail chunks and invalid packets give false.</summary>
    internal static bool TryRead(byte[] packet, byte revision, out BeholsterChargeWire.Frame frame) {
        frame = null;
        if (packet == null || Variant(packet) == StatueTrailWire.Variant ||
            !BeholsterChargeWire.ValidRange(packet, 0, packet.Length, revision, Message, true)) return false;
        // The charge decoder checks its own message byte, so it reads a copy carrying that byte.
        byte[] charge = (byte[])packet.Clone();
        charge[4] = BeholsterChargeWire.Message;
        return BeholsterChargeWire.TryRead(charge, revision, out frame);
    }

    /// <summary>Accepts either layout, as the world packet gate does for message 182.</summary>
    internal static bool Valid(byte[] packet, byte revision) {
        if (packet == null || packet.Length <= 5) return false;
        return packet[5] == StatueTrailWire.Variant
            ? StatueTrailWire.ValidChunkRange(packet, 0, packet.Length, revision)
            : BeholsterChargeWire.ValidRange(packet, 0, packet.Length, revision, Message, true);
    }
}
}
