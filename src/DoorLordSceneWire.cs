/*
 * Builds and parses the fixed 64-byte Door Lord scene datagram. Bytes 0-7 hold the tag, message,
 * kind, flags and revision, and bytes 8-59 hold enemy, ordinal, sequence, door and blocker
 * positions, eye time and clip, blocker variant and room coordinates. Build writes these with
 * BitConverter and does no validation, while TryReadSlice reads them through PacketSlice and
 * checks them.
 */
using System;

namespace EtgMultiplayer {
    public static class DoorLordSceneWire {
        public const byte Message = 246;
        public const int PacketSize = 64;
        public const byte KindIntro = 1, KindFinished = 2, KindBlockerSealed = 3;
        public const byte KindBlockerUnsealed = 4, KindClear = 5;
        public const byte FlagHasBlocker = 1, FlagDoorVisible = 2, FlagEyeValid = 4, FlagEyeVisible = 8;
        public const byte FlagEyePlaying = 16, FlagEyePaused = 32, FlagRoomValid = 64;
        /// <summary>
        /// Covers all seven flag bits: 1+2+4+8+16+32+64 = 127.
        /// </summary>
        public const byte KnownFlags = 127;

        public struct Frame {
            /// <summary>
            /// enemy is an int but only 16 bits travel: Build casts it to ushort, so a value such
            /// as 70000 arrives as 4464.
            /// </summary>
            public byte kind, flags; public int enemy; public ushort ordinal; public uint sequence;
            public float doorX, doorY, doorZ, blockerX, blockerY, blockerZ, eyeTime;
            public int eyeClip, blockerVariant, roomX, roomY;
        }

        public static bool TryRead(byte[] data, byte revision, out Frame frame) {
            return TryReadSlice(new PacketSlice(data), revision, out frame);
        }

        internal static bool TryReadSlice(PacketSlice data, byte revision, out Frame frame) {
            frame = new Frame();
            // Revision is at byte 7 here, and kind is at byte 5.
            if (data.Length != PacketSize || data.ReadUInt32(0) != 0x4D475445u || data[4] != Message ||
                data[7] != revision) return false;
            // Bytes 60-63 are reserved and must be zero; Build leaves them zero from the
            // allocation.
            for (int reserved = 60; reserved < PacketSize; reserved++) if (data[reserved] != 0) return false;
            var f = new Frame {
                kind = data[5], flags = data[6], enemy = data.ReadUInt16(8), ordinal = data.ReadUInt16(10),
                sequence = data.ReadUInt32(12), doorX = data.ReadSingle(16), doorY = data.ReadSingle(20),
                doorZ = data.ReadSingle(24), blockerX = data.ReadSingle(28), blockerY = data.ReadSingle(32),
                blockerZ = data.ReadSingle(36), eyeTime = data.ReadSingle(40), eyeClip = data.ReadInt32(44),
                blockerVariant = data.ReadInt32(48), roomX = data.ReadInt32(52), roomY = data.ReadInt32(56)
            };
            // -1 is the lowest eyeClip or blockerVariant accepted.
            if (f.kind < KindIntro || f.kind > KindClear || (f.flags & ~KnownFlags) != 0 || f.sequence == 0 ||
                f.ordinal == 0 || f.eyeClip < -1 || f.blockerVariant < -1) return false;
            // Clear frames skip the float checks, so any bits in those fields pass.
            if (f.kind != KindClear && (!IsFinite(f.doorX) || !IsFinite(f.doorY) || !IsFinite(f.doorZ) ||
                !IsFinite(f.blockerX) || !IsFinite(f.blockerY) || !IsFinite(f.blockerZ) ||
                !IsFinite(f.eyeTime) || f.eyeTime < 0)) return false;
            // Sealed and unsealed frames need a blockerVariant of 0 or more.
            if ((f.kind == KindBlockerSealed || f.kind == KindBlockerUnsealed) && f.blockerVariant < 0) return false;
            // On failure frame remains the empty Frame assigned at the start.
            frame = f; return true;
        }

        public static byte[] Build(byte revision, Frame frame) {
            var data = new byte[PacketSize];
            Array.Copy(BitConverter.GetBytes(0x4D475445u), 0, data, 0, 4);
            data[4] = Message; data[5] = frame.kind; data[6] = frame.flags; data[7] = revision;
            Array.Copy(BitConverter.GetBytes((ushort)frame.enemy), 0, data, 8, 2);
            Array.Copy(BitConverter.GetBytes(frame.ordinal), 0, data, 10, 2);
            Array.Copy(BitConverter.GetBytes(frame.sequence), 0, data, 12, 4);
            Array.Copy(BitConverter.GetBytes(frame.doorX), 0, data, 16, 4);
            Array.Copy(BitConverter.GetBytes(frame.doorY), 0, data, 20, 4);
            Array.Copy(BitConverter.GetBytes(frame.doorZ), 0, data, 24, 4);
            Array.Copy(BitConverter.GetBytes(frame.blockerX), 0, data, 28, 4);
            Array.Copy(BitConverter.GetBytes(frame.blockerY), 0, data, 32, 4);
            Array.Copy(BitConverter.GetBytes(frame.blockerZ), 0, data, 36, 4);
            Array.Copy(BitConverter.GetBytes(frame.eyeTime), 0, data, 40, 4);
            Array.Copy(BitConverter.GetBytes(frame.eyeClip), 0, data, 44, 4);
            Array.Copy(BitConverter.GetBytes(frame.blockerVariant), 0, data, 48, 4);
            Array.Copy(BitConverter.GetBytes(frame.roomX), 0, data, 52, 4);
            Array.Copy(BitConverter.GetBytes(frame.roomY), 0, data, 56, 4);
            return data;
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
