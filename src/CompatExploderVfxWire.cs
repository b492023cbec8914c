/*
 * Defines the fixed 44-byte exploder VFX packet, checks its fields and converts it to and from
 * bytes. Every multi-byte field is little-endian. The layout is a 4-byte marker at 0, message id
 * at 4, owner slot at 5, flags at 6, revision at 7, sequence at 8, seven floats from 12 to 36 and
 * the effect hash at 40. TryEncode and TryReadRange both run ValidFrame, so invalid frames can
 * neither be written nor accepted. A reader accepts only packets whose revision byte equals the
 * one it expects.
 */
using System;
using System.Runtime.InteropServices;

namespace EtgMultiplayer
{
    /// <summary>Exploder VFX wire helpers.</summary>
    public static class CompatExploderVfxWire
    {
        public const byte Message = 61;
        public const int Size = 44;
        public const byte MaxOwnerSlot = 3;
        public const byte WorldOwnerSlot = 255;

        public const byte FlagPlayDefaultSfx = 1 << 0;
        public const byte FlagRotateToNormal = 1 << 1;
        public const byte FlagDoScreenShake = 1 << 2;
        public const byte FlagIsFreeze = 1 << 3;
        public const byte FlagUseDefaultExplosion = 1 << 4;
        /// <summary>
        /// The mask is 0x1F; ValidFrame rejects any higher bit.
        /// </summary>
        public const byte ValidFlagsMask = FlagPlayDefaultSfx | FlagRotateToNormal | FlagDoScreenShake | FlagIsFreeze | FlagUseDefaultExplosion;
        /// <summary>
        /// The capture's names for the flag bits above (the last is set for the dungeon's default
        /// explosion data).
        /// </summary>
        public enum Flag : byte
        {
            PlayDefaultSfx = FlagPlayDefaultSfx,
            RotateEffectToNormal = FlagRotateToNormal,
            ShakeCamera = FlagDoScreenShake,
            GeneratesIce = FlagIsFreeze,
            SuppressDungeonDefaultDuplicate = FlagUseDefaultExplosion
        }

        public const float MaxCoord = 65536f;
        public const float MaxNormal = 65536f;
        public const float MaxRadius = 64f;
        public const float MaxShakeMagnitude = 10f;
        public const float MaxShakeTime = 5f;

        public struct Frame
        {
            public byte OwnerSlot;
            public byte Flags;
            public uint Sequence;
            public float X;
            public float Y;
            public float NormalX;
            public float NormalY;
            public float Radius;
            public float ShakeMagnitude;
            public float ShakeTime;
            public uint EffectHash;
        }

        private static bool IsFiniteBounded(float value, float maxAbs)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            if (value < -maxAbs || value > maxAbs) return false;
            return true;
        }

        private static bool IsFiniteNonNegativeBounded(float value, float max)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            if (value < 0f || value > max) return false;
            return true;
        }

        /// <summary>
        /// Sequence 0 is invalid, and owner slots are 0–3 or 255 for the world. Every float must be
        /// finite, with radius, shake magnitude and shake time also non-negative.
        /// </summary>
        public static bool ValidFrame(ref Frame frame)
        {
            if (frame.Sequence == 0) return false;
            if (frame.OwnerSlot > MaxOwnerSlot && frame.OwnerSlot != WorldOwnerSlot) return false;
            if ((frame.Flags & ~ValidFlagsMask) != 0) return false;
            if (!IsFiniteBounded(frame.X, MaxCoord) || !IsFiniteBounded(frame.Y, MaxCoord)) return false;
            if (!IsFiniteBounded(frame.NormalX, MaxNormal) || !IsFiniteBounded(frame.NormalY, MaxNormal)) return false;
            if (!IsFiniteNonNegativeBounded(frame.Radius, MaxRadius)) return false;
            if (!IsFiniteNonNegativeBounded(frame.ShakeMagnitude, MaxShakeMagnitude)) return false;
            if (!IsFiniteNonNegativeBounded(frame.ShakeTime, MaxShakeTime)) return false;
            return true;
        }

        /// <summary>
        /// This is 32-bit FNV-1a over full UTF-16 chars rather than bytes; null or empty gives 0
        /// and a computed 0 becomes 1, so 0 always means no name.
        /// </summary>
        public static uint HashEffectName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            uint h = 2166136261u;
            for (int i = 0; i < name.Length; i++)
            {
                h ^= name[i];
                h *= 16777619u;
            }
            return h == 0 ? 1u : h;
        }

        /// <summary>
        /// Bytes are written least significant first whatever the platform's byte order.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
            buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            return (uint)buffer[offset] | ((uint)buffer[offset + 1] << 8) |
                   ((uint)buffer[offset + 2] << 16) | ((uint)buffer[offset + 3] << 24);
        }

        /// <summary>
        /// Both fields share offset 0, so writing Float and reading Bits reinterprets the IEEE-754
        /// bit pattern without changing it.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] public float Float;
            [FieldOffset(0)] public uint Bits;
        }

        private static void WriteSingle(byte[] buffer, int offset, float value)
        {
            var conv = new FloatBits { Float = value };
            WriteUInt32(buffer, offset, conv.Bits);
        }

        private static float ReadSingle(byte[] buffer, int offset)
        {
            var conv = new FloatBits { Bits = ReadUInt32(buffer, offset) };
            return conv.Float;
        }

        public static bool TryEncode(ref Frame frame, byte revision, byte[] buffer)
        {
            // The buffer may be larger than Size; only its first 44 bytes are written.
            if (buffer == null || buffer.Length < Size) return false;
            // Validation happens before any write, so a refused frame leaves the buffer untouched.
            if (!ValidFrame(ref frame)) return false;
            WriteUInt32(buffer, 0, 0x4D475445u);
            buffer[4] = Message;
            buffer[5] = frame.OwnerSlot;
            buffer[6] = frame.Flags;
            buffer[7] = revision;
            WriteUInt32(buffer, 8, frame.Sequence);
            WriteSingle(buffer, 12, frame.X);
            WriteSingle(buffer, 16, frame.Y);
            WriteSingle(buffer, 20, frame.NormalX);
            WriteSingle(buffer, 24, frame.NormalY);
            WriteSingle(buffer, 28, frame.Radius);
            WriteSingle(buffer, 32, frame.ShakeMagnitude);
            WriteSingle(buffer, 36, frame.ShakeTime);
            WriteUInt32(buffer, 40, frame.EffectHash);
            return true;
        }

        /// <summary>
        /// The frame is taken by value, and null is returned for an invalid frame.
        /// </summary>
        public static byte[] Encode(Frame frame, byte revision)
        {
            if (!ValidFrame(ref frame)) return null;
            byte[] buffer = new byte[Size];
            if (!TryEncode(ref frame, revision, buffer)) return null;
            return buffer;
        }

        public static bool TryRead(byte[] data, byte revision, out Frame frame)
        {
            return TryReadRange(data, 0, data == null ? 0 : data.Length, revision, out frame);
        }

        internal static bool TryReadRange(byte[] data, int start, int packetLength, byte revision, out Frame frame)
        {
            frame = default(Frame);
            // The length must be exactly Size, so a shorter or longer packet is refused before any
            // field is read.
            if (data == null || packetLength != Size) return false;
            // The magic, message id and revision checks fail early and leave frame at its default.
            if (ReadUInt32(data, start) != 0x4D475445u) return false;
            if (data[start + 4] != Message) return false;
            if (data[start + 7] != revision) return false;

            frame.OwnerSlot = data[start + 5];
            frame.Flags = data[start + 6];
            frame.Sequence = ReadUInt32(data, start + 8);
            frame.X = ReadSingle(data, start + 12);
            frame.Y = ReadSingle(data, start + 16);
            frame.NormalX = ReadSingle(data, start + 20);
            frame.NormalY = ReadSingle(data, start + 24);
            frame.Radius = ReadSingle(data, start + 28);
            frame.ShakeMagnitude = ReadSingle(data, start + 32);
            frame.ShakeTime = ReadSingle(data, start + 36);
            frame.EffectHash = ReadUInt32(data, start + 40);
            // If this final check fails, frame still holds the decoded values but the method
            // returns false.
            return ValidFrame(ref frame);
        }

        public static bool Valid(byte[] data, byte revision)
        {
            Frame frame;
            return TryRead(data, revision, out frame);
        }
    }
}
