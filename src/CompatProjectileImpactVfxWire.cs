/*
 * Encodes and decodes the fixed 48-byte impact-effect packet and holds the shared validity rules.
 * TryWrite checks buffer bounds and the event, then writes a little-endian header (magic, message
 * 60, slot, kind, revision, sequence, event key, gun id, flags, a zero reserved byte) and seven
 * floats. TryReadRange checks length, bounds, magic, message, revision and the reserved byte
 * before decoding, then runs the same IsEventValid check, so writer and reader accept the same
 * events. Build, TryRead and Valid are thin wrappers over these two.
 */
using System.Runtime.InteropServices;

namespace EtgMultiplayer
{
    /// <summary>
    /// Compact W60 producer-event identity+claim. Does not traverse the target tree.
    /// </summary>
    internal static class CompatProjectileImpactVfxWire
    {
        internal const byte Message = 60;
        internal const int PacketSize = 48;
        /// <summary>
        /// Slots run 0 to 3; the receiver's per-slot array is sized MaxSlot + 1.
        /// </summary>
        internal const byte MaxSlot = 3;
        /// <summary>The capture's names for CompatProjectileImpactVfxRules' flags.</summary>
        internal enum Flag : byte
        {
            /// <summary>
            /// Each flag name takes the value of the rules constant it aliases, so casts between
            /// the two are exact.
            /// </summary>
            PlayDeathVfx = CompatProjectileImpactVfxRules.FlagPlayProjectileDeathVfx,
            InheritRotation = CompatProjectileImpactVfxRules.FlagMidairInheritsRotation,
            InheritFlipX = CompatProjectileImpactVfxRules.FlagFlipX,
            InheritFlipY = CompatProjectileImpactVfxRules.FlagFlipY
        }
        /// <summary>
        /// The capture's names for CompatProjectileImpactVfxKind: a midair death and an early kill
        /// are DieInAir and DieInAirEarly, a self-destruction the projectile's own death.
        /// </summary>
        internal enum ImpactKind : byte
        {
            Enemy = CompatProjectileImpactVfxKind.Enemy,
            Object = CompatProjectileImpactVfxKind.Object,
            MidairDeath = CompatProjectileImpactVfxKind.DieInAir,
            MidairEarlyKill = CompatProjectileImpactVfxKind.DieInAirEarly,
            SelfDestruction = CompatProjectileImpactVfxKind.ProjectileDeath
        }
        /// <summary>
        /// Bounds for the float fields; IsEventValid rejects NaN, infinities and anything outside
        /// plus or minus these limits.
        /// </summary>
        internal const float MaxCoordinate = 10000f;
        internal const float MaxNormalComponent = 2f;
        internal const float MaxVelocityComponent = 1000f;
        internal const float MaxRotationDeg = 720f;
        private const uint Magic = 0x4D475445;

        private static bool IsFiniteInRange(float value, float limit)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= -limit && value <= limit;
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            // Least significant byte first: 0x11223344 is written as 44 33 22 11.
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }
        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }
        private static void WriteSingle(byte[] buffer, int offset, float value)
        {
            // The explicit-layout union reinterprets the float's bits as a uint without
            // allocation, so floats travel as their exact IEEE 754 bits.
            FloatIntUnion fiu = new FloatIntUnion();
            fiu.FloatValue = value;
            WriteUInt32(buffer, offset, fiu.UIntValue);
        }
        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            // The top byte shifts into the sign bit of an int; the cast back to uint keeps the bit
            // pattern, so 0xFF at offset+3 reads as 0xFF000000.
            return (uint)(
                buffer[offset]
                | (buffer[offset + 1] << 8)
                | (buffer[offset + 2] << 16)
                | (buffer[offset + 3] << 24));
        }
        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }
        private static float ReadSingle(byte[] buffer, int offset)
        {
            FloatIntUnion fiu = new FloatIntUnion();
            fiu.UIntValue = ReadUInt32(buffer, offset);
            return fiu.FloatValue;
        }

        internal static bool IsEventValid(ref CompatProjectileImpactVfxEvent ev)
        {
            if (ev.Slot > MaxSlot) return false;
            if (!CompatProjectileImpactVfxKind.IsValid(ev.Kind)) return false;
            // Zero is the "none" value for sequence and event key in both state classes, so an
            // event carrying it is refused.
            if (ev.Sequence == 0 || ev.ProjectileEventKey == 0) return false;
            // Only the four flag bits in the low nibble are defined; any higher bit fails the
            // event.
            if ((ev.Flags & ~0x0F) != 0) return false;
            if (!IsFiniteInRange(ev.PosX, MaxCoordinate) || !IsFiniteInRange(ev.PosY, MaxCoordinate)) return false;
            if (!IsFiniteInRange(ev.NormalX, MaxNormalComponent) || !IsFiniteInRange(ev.NormalY, MaxNormalComponent))
                return false;
            if (!IsFiniteInRange(ev.VelX, MaxVelocityComponent) || !IsFiniteInRange(ev.VelY, MaxVelocityComponent))
                return false;
            if (!IsFiniteInRange(ev.RotationDeg, MaxRotationDeg)) return false;
            return true;
        }

        /// <summary>
        /// Allocation-free writer used by the projectile hot path. Reserved byte
        /// 19 is always zero.
        /// </summary>
        internal static bool TryWrite(byte[] buffer, int offset, ref CompatProjectileImpactVfxEvent ev, byte revision)
        {
            // offset + PacketSize must fit in the buffer; e.g. a 48-byte buffer accepts only
            // offset 0.
            if (buffer == null || offset < 0 || offset + PacketSize > buffer.Length) return false;
            // Validation runs before any byte is written, so a refused event leaves the buffer
            // untouched.
            if (!IsEventValid(ref ev)) return false;
            WriteUInt32(buffer, offset + 0, Magic);
            buffer[offset + 4] = Message;
            buffer[offset + 5] = ev.Slot;
            buffer[offset + 6] = ev.Kind;
            // The revision is written as given and the reader must be handed the same value, so
            // peers with different revisions drop each other's packets.
            buffer[offset + 7] = revision;
            WriteUInt32(buffer, offset + 8, ev.Sequence);
            WriteUInt32(buffer, offset + 12, ev.ProjectileEventKey);
            WriteUInt16(buffer, offset + 16, ev.WireGunId);
            buffer[offset + 18] = ev.Flags;
            buffer[offset + 19] = 0;
            WriteSingle(buffer, offset + 20, ev.PosX);
            WriteSingle(buffer, offset + 24, ev.PosY);
            WriteSingle(buffer, offset + 28, ev.NormalX);
            WriteSingle(buffer, offset + 32, ev.NormalY);
            WriteSingle(buffer, offset + 36, ev.VelX);
            WriteSingle(buffer, offset + 40, ev.VelY);
            WriteSingle(buffer, offset + 44, ev.RotationDeg);
            return true;
        }

        internal static byte[] Build(ref CompatProjectileImpactVfxEvent ev, byte revision)
        {
            byte[] packet = new byte[PacketSize];
            // Returns null instead of a partly written array when the event is invalid.
            if (!TryWrite(packet, 0, ref ev, revision)) return null;
            return packet;
        }

        internal static bool Valid(byte[] packet, byte expectedRevision)
        {
            CompatProjectileImpactVfxEvent ignored;
            return TryRead(packet, expectedRevision, out ignored);
        }

        internal static bool TryRead(byte[] packet, byte expectedRevision, out CompatProjectileImpactVfxEvent ev)
        {
            // A null packet passes length 0, which fails the exact-size check.
            return TryReadRange(packet, 0, packet == null ? 0 : packet.Length, expectedRevision, out ev);
        }

        /// <summary>
        /// Allocation-free bounded reader for the shared all-message scratch buffer.
        /// Length, magic, message and revision are checked here.
        /// </summary>
        internal static bool TryReadRange(
            byte[] packet, int start, int packetLength, byte expectedRevision, out CompatProjectileImpactVfxEvent ev)
        {
            // ev starts at default so every early return hands back an all-zero event.
            ev = new CompatProjectileImpactVfxEvent();
            // packetLength must equal 48 exactly, not just fit; start then locates the packet in a
            // possibly larger scratch buffer.
            if (packet == null || packetLength != PacketSize) return false;
            if (start < 0 || start + PacketSize > packet.Length) return false;
            if (ReadUInt32(packet, start + 0) != Magic) return false;
            if (packet[start + 4] != Message) return false;
            if (packet[start + 7] != expectedRevision) return false;
            // The reserved byte must be zero here, matching what TryWrite always writes.
            if (packet[start + 19] != 0) return false;

            ev.Slot = packet[start + 5];
            ev.Kind = packet[start + 6];
            ev.Sequence = ReadUInt32(packet, start + 8);
            ev.ProjectileEventKey = ReadUInt32(packet, start + 12);
            ev.WireGunId = ReadUInt16(packet, start + 16);
            ev.Flags = packet[start + 18];
            ev.PosX = ReadSingle(packet, start + 20);
            ev.PosY = ReadSingle(packet, start + 24);
            ev.NormalX = ReadSingle(packet, start + 28);
            ev.NormalY = ReadSingle(packet, start + 32);
            ev.VelX = ReadSingle(packet, start + 36);
            ev.VelY = ReadSingle(packet, start + 40);
            ev.RotationDeg = ReadSingle(packet, start + 44);
            // Field ranges are checked only after decoding; on failure ev is reset to default so
            // callers never see partial data.
            if (!IsEventValid(ref ev))
            {
                ev = new CompatProjectileImpactVfxEvent();
                return false;
            }
            return true;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct FloatIntUnion
        {
            [FieldOffset(0)] internal float FloatValue;
            [FieldOffset(0)] internal uint UIntValue;
        }
    }
}
