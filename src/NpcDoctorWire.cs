namespace EtgMultiplayer {
using System;

/// <summary>
/// Fixed 188-byte packet, message 107. Header: magic at 0, message at 4, slot at 5, flags at 6
/// (bit 0 replay), revision at 7. Sequence at 8, phase at 12, byte 13 zero, greet and smash idle
/// clips at 14 and 16, bytes 18-19 zero, tent X and Y at 20 and 24, then five 32-byte visuals
/// from 28: sprite id, flags, three zero bytes, then X, Y, Z, height, scale X and scale Y.
/// </summary>
internal static class NpcDoctorWire {
    internal const byte Message = 107;
    internal const int VisualOffset = 28;
    internal const int VisualSize = 32;
    internal const int Size = VisualOffset + VisualSize * NpcDoctorFrame.VisualCount;
    internal const byte FlagReplay = 1;
    /// <summary>Visual flags: bit 0 visible, bit 1 FlipX, bit 2 FlipY.</summary>
    internal const byte VisualFlagsMask = 7;

    internal static byte[] Write(NpcDoctorFrame frame, byte revision, bool replay) {
        byte[] p = new byte[Size];
        BitConverter.GetBytes(1296520261u).CopyTo(p, 0);
        p[4] = Message; p[5] = frame.Slot; p[6] = replay ? FlagReplay : (byte)0; p[7] = revision;
        BitConverter.GetBytes(frame.Sequence).CopyTo(p, 8);
        p[12] = (byte)frame.Phase;
        BitConverter.GetBytes(frame.GreetIdle).CopyTo(p, 14);
        BitConverter.GetBytes(frame.SmashIdle).CopyTo(p, 16);
        BitConverter.GetBytes(frame.X).CopyTo(p, 20);
        BitConverter.GetBytes(frame.Y).CopyTo(p, 24);
        for (int i = 0; i < NpcDoctorFrame.VisualCount; i++) {
            NpcDoctorVisual visual = frame.Visuals != null && i < frame.Visuals.Length
                ? frame.Visuals[i] : default(NpcDoctorVisual);
            int o = VisualOffset + i * VisualSize;
            BitConverter.GetBytes(visual.Sprite).CopyTo(p, o);
            p[o + 4] = visual.Flags;
            BitConverter.GetBytes(visual.X).CopyTo(p, o + 8);
            BitConverter.GetBytes(visual.Y).CopyTo(p, o + 12);
            BitConverter.GetBytes(visual.Z).CopyTo(p, o + 16);
            BitConverter.GetBytes(visual.Height).CopyTo(p, o + 20);
            BitConverter.GetBytes(visual.ScaleX).CopyTo(p, o + 24);
            BitConverter.GetBytes(visual.ScaleY).CopyTo(p, o + 28);
        }
        return p;
    }

    internal static bool Valid(byte[] packet, byte revision) {
        return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
    }

    /// <summary>
    /// Slot 0-3, flags 0 or 1, nonzero sequence, a known phase, zero reserved bytes, finite
    /// floats, non-negative sprite ids and visual flags within bits 0-2.
    /// </summary>
    internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision) {
        if (packet == null || start < 0 || packetLength != Size || packet.Length - start < Size ||
            BitConverter.ToUInt32(packet, start) != 1296520261u || packet[start + 4] != Message ||
            packet[start + 5] > 3 || (packet[start + 6] & ~FlagReplay) != 0 ||
            packet[start + 7] != revision || BitConverter.ToUInt32(packet, start + 8) == 0 ||
            packet[start + 12] > (byte)NpcDoctorPhase.Interrupted || packet[start + 13] != 0 ||
            packet[start + 18] != 0 || packet[start + 19] != 0 ||
            !Finite(BitConverter.ToSingle(packet, start + 20)) ||
            !Finite(BitConverter.ToSingle(packet, start + 24))) return false;
        for (int i = 0; i < NpcDoctorFrame.VisualCount; i++) {
            int o = start + VisualOffset + i * VisualSize;
            if (BitConverter.ToInt32(packet, o) < 0 || (packet[o + 4] & ~VisualFlagsMask) != 0 ||
                packet[o + 5] != 0 || packet[o + 6] != 0 || packet[o + 7] != 0) return false;
            for (int f = 8; f < VisualSize; f += 4)
                if (!Finite(BitConverter.ToSingle(packet, o + f))) return false;
        }
        return true;
    }

    /// <summary>
    /// Performs no checks, so it should only be called on a packet that passed Valid.
    /// </summary>
    internal static NpcDoctorFrame Read(byte[] packet) {
        NpcDoctorFrame frame = new NpcDoctorFrame {
            Slot = packet[5], Replay = (packet[6] & FlagReplay) != 0,
            Sequence = BitConverter.ToUInt32(packet, 8), Phase = (NpcDoctorPhase)packet[12],
            GreetIdle = BitConverter.ToUInt16(packet, 14), SmashIdle = BitConverter.ToUInt16(packet, 16),
            X = BitConverter.ToSingle(packet, 20), Y = BitConverter.ToSingle(packet, 24)
        };
        for (int i = 0; i < NpcDoctorFrame.VisualCount; i++) {
            int o = VisualOffset + i * VisualSize;
            frame.Visuals[i] = new NpcDoctorVisual {
                Sprite = BitConverter.ToInt32(packet, o), Flags = packet[o + 4],
                X = BitConverter.ToSingle(packet, o + 8), Y = BitConverter.ToSingle(packet, o + 12),
                Z = BitConverter.ToSingle(packet, o + 16), Height = BitConverter.ToSingle(packet, o + 20),
                ScaleX = BitConverter.ToSingle(packet, o + 24), ScaleY = BitConverter.ToSingle(packet, o + 28)
            };
        }
        return frame;
    }

    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}
}
