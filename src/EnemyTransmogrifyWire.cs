/*
 * Defines the decoded transmogrify frame and the byte codec for it. Build turns fields into a
 * packet, Validate and ValidateRange check a packet against the fixed layout, and TryRead
 * validates and then decodes into a frame. A packet is a 25-byte header (magic value, message
 * byte, flags, GUID length, revision, old and new entity IDs, position, sequence, VFX length)
 * followed by the ASCII GUID and an optional ASCII VFX name. WithoutRegisteredVfx produces a
 * shortened copy of a wrapped packet with the VFX removed.
 */
using System;
using System.Text;

namespace EtgMultiplayer
{
    // Pure ENM6 wire encoding and validation.
    public sealed class EnemyTransmogrifyFrame
    {
        public ushort EntityId;
        /// <summary>
        /// Meaningful only when HasNewEntityId is set; otherwise it holds NoEntityId.
        /// </summary>
        public ushort NewEntityId;
        public bool HasNewEntityId;
        public string NewGuid;
        public float PosX;
        public float PosY;
        public bool HasVfx;
        /// <summary>
        /// Null when no VFX bytes arrived, or when the name was dropped because it was neither
        /// registered nor the stock poof.
        /// </summary>
        public string VfxName;
        public bool IsChicken;
        public uint Sequence;
    }

    public static class EnemyTransmogrifyWire
    {
        public const byte Message = 31;
        public const byte FlagHasVfx = 1 << 0;
        public const byte FlagChicken = 1 << 1;
        public const byte FlagHasNewEntityId = 1 << 2;
        public const byte FlagRegisteredVfx = 1 << 3;
        public const byte DefinedFlags = FlagHasVfx | FlagChicken |
            FlagHasNewEntityId | FlagRegisteredVfx;
        public const ushort NoEntityId = 65535;
        /// <summary>
        /// Bytes before the GUID. The fields below sit at fixed offsets inside it, with integers
        /// and floats written and read through BitConverter in machine byte order.
        /// </summary>
        public const int HeaderSize = 25;
        public const int MaxGuidLength = 64;
        public const int MaxVfxLength = 96;
        public const int FlagsOffset = 5;
        public const int GuidLengthOffset = 6;
        public const int RevisionOffset = 7;
        public const int EntityIdOffset = 8;
        public const int NewEntityIdOffset = 10;
        public const int PosXOffset = 12;
        public const int PosYOffset = 16;
        public const int SequenceOffset = 20;
        public const int VfxLengthOffset = 24;

        // Audio events played on the replica when a transmogrify frame is applied.
        public const string AudioAppearEvent = "Play_ENM_wizardred_appear_01";
        public const string AudioChickenCluckEvent = "Play_PET_chicken_cluck_01";
        public const string ChickenPrefabName = "Chicken";
        public const string StockPoof = "VFX_Item_Spawn_Poof";
        static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// GUIDs pass allowSpace false (printable ASCII 0x21 to 0x7E, no space); VFX names pass
        /// true and may also contain 0x20. Null or empty always fails.
        /// </summary>
        static bool IsValidAsciiToken(string text, int minLen, int maxLen, bool allowSpace)
        {
            if (string.IsNullOrEmpty(text) || text.Length < minLen || text.Length > maxLen) return false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (allowSpace)
                {
                    if (c < 0x20 || c > 0x7e) return false;
                }
                else if (c < 0x21 || c > 0x7e) return false;
            }
            return true;
        }

        /// <summary>
        /// Byte-level twin of IsValidAsciiToken, applied to the received GUID and VFX bytes with
        /// the same ranges.
        /// </summary>
        static bool IsAsciiBytes(
            byte[] data,
            int offset,
            int length,
            bool allowSpace)
        {
            byte min = allowSpace ? (byte)0x20 : (byte)0x21;
            for (int i = 0; i < length; i++)
            {
                byte b = data[offset + i];
                if (b < min || b > 0x7e) return false;
            }
            return true;
        }

        public static byte[] Build(ushort entityId, ushort newEntityId, bool hasNewEntityId,
            string newGuid, float posX, float posY, string vfxName, bool isChicken,
            uint sequence, byte revision)
        {
            // Sequence 0 and NaN or infinite positions are refused, matching what ValidateRange
            // rejects on receipt.
            if (sequence == 0 || !IsFinite(posX) || !IsFinite(posY)) return null;
            if (!IsValidAsciiToken(newGuid, 1, MaxGuidLength, false)) return null;
            bool hasVfx = !string.IsNullOrEmpty(vfxName);
            if (hasVfx && !IsValidAsciiToken(vfxName, 1, MaxVfxLength, true)) return null;
            // Keeps the rule that ValidateRange enforces: without the flag, the new-ID field must
            // read NoEntityId.
            if (!hasNewEntityId) newEntityId = NoEntityId;

            byte[] guidBytes = Encoding.ASCII.GetBytes(newGuid);
            byte[] vfxBytes = hasVfx ? Encoding.ASCII.GetBytes(vfxName) : null;
            int vfxLength = vfxBytes == null ? 0 : vfxBytes.Length;
            int size = HeaderSize + guidBytes.Length + vfxLength;
            // The token limits cap the size at 25 + 64 + 96 = 185 bytes, so frames built here
            // never reach this 1164-byte bound, which matches ValidateRange's limit.
            if (size > 1164) return null;

            byte flags = 0;
            if (hasVfx)
            {
                flags |= FlagHasVfx;
                // Only the stock poof name may go out without FlagRegisteredVfx; any other name is
                // marked as registered.
                if (vfxName != StockPoof) flags |= FlagRegisteredVfx;
            }
            if (isChicken) flags |= FlagChicken;
            if (hasNewEntityId) flags |= FlagHasNewEntityId;

            var data = new byte[size];
            // Example: with a 32-byte GUID and "VFX_Item_Spawn_Poof" (19 bytes), the header fills
            // bytes 0 to 24, the GUID 25 to 56 and the VFX name 57 to 75, for 76 bytes in all.
            Array.Copy(BitConverter.GetBytes(1296520261u), 0, data, 0, 4);
            data[4] = Message;
            data[FlagsOffset] = flags;
            data[GuidLengthOffset] = (byte)guidBytes.Length;
            data[RevisionOffset] = revision;
            Array.Copy(BitConverter.GetBytes(entityId), 0, data, EntityIdOffset, 2);
            Array.Copy(BitConverter.GetBytes(newEntityId), 0, data, NewEntityIdOffset, 2);
            Array.Copy(BitConverter.GetBytes(posX), 0, data, PosXOffset, 4);
            Array.Copy(BitConverter.GetBytes(posY), 0, data, PosYOffset, 4);
            Array.Copy(BitConverter.GetBytes(sequence), 0, data, SequenceOffset, 4);
            data[VfxLengthOffset] = (byte)vfxLength;
            Array.Copy(guidBytes, 0, data, HeaderSize, guidBytes.Length);
            if (vfxLength > 0)
            {
                Array.Copy(vfxBytes, 0, data, HeaderSize + guidBytes.Length, vfxLength);
            }
            return data;
        }

        // Converts a wrapped frame to ENM6 bytes without any VFX for peers that lack
        // registered-VFX support. The ENM6 fields start at offset 36 of the envelope.
        internal static byte[] WithoutRegisteredVfx(byte[] wrapped)
        {
            const int oldHeader = 36;
            // Length of the ENM6 part once the VFX name is cut: the header plus the GUID length
            // read from the inner packet, so a GUID length of 32 gives 57.
            int discriminator = HeaderSize + wrapped[oldHeader + 6];
            // The copy stops after the GUID, so any VFX bytes at the end of the input are dropped.
            var old = new byte[oldHeader + discriminator];
            Buffer.BlockCopy(wrapped, 0, old, 0, old.Length);
            // Bytes 32 and 33 of the envelope are overwritten with the shortened ENM6 length, low
            // byte first.
            old[32] = (byte)discriminator;
            old[33] = (byte)(discriminator >> 8);
            // Both VFX flags and the VFX length go to zero so the shortened frame still passes
            // ValidateRange, which requires length 0 and FlagRegisteredVfx clear whenever
            // FlagHasVfx is clear.
            old[oldHeader + FlagsOffset] &= unchecked((byte)~(FlagRegisteredVfx | FlagHasVfx));
            old[oldHeader + VfxLengthOffset] = 0;
            return old;
        }

        public static bool Validate(byte[] data, byte revision)
        {
            return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        internal static bool ValidateRange(
            byte[] data,
            int start,
            int packetLength,
            byte revision)
        {
            // The smallest packet that can pass is 26 bytes (the header plus a one-byte GUID) and
            // the largest is 185.
            if (data == null || packetLength < HeaderSize || packetLength > 1164)
                return false;
            if (BitConverter.ToUInt32(data, start) != 1296520261u) return false;
            if (data[start + 4] != Message || data[start + RevisionOffset] != revision)
                return false;
            byte flags = data[start + FlagsOffset];
            // Any bit outside the four defined flags fails the frame.
            if ((flags & ~DefinedFlags) != 0) return false;
            int guidLength = data[start + GuidLengthOffset];
            if (guidLength < 1 || guidLength > MaxGuidLength) return false;

            int vfxLength = data[start + VfxLengthOffset];
            bool hasVfx = (flags & FlagHasVfx) != 0;
            if (hasVfx)
            {
                if (vfxLength < 1 || vfxLength > MaxVfxLength) return false;
            }
            else if (vfxLength != 0 || (flags & FlagRegisteredVfx) != 0) return false;
            // The length must be exact, so trailing or missing bytes fail; for example, a GUID
            // length of 32 with no VFX needs exactly 57 bytes.
            if (packetLength != HeaderSize + guidLength + vfxLength) return false;

            // The new-ID field may hold any value when the flag is set, but must be NoEntityId
            // when it is clear.
            if ((flags & FlagHasNewEntityId) == 0 &&
                BitConverter.ToUInt16(data, start + NewEntityIdOffset) != NoEntityId)
                return false;
            if (BitConverter.ToUInt32(data, start + SequenceOffset) == 0) return false;
            float x = BitConverter.ToSingle(data, start + PosXOffset);
            float y = BitConverter.ToSingle(data, start + PosYOffset);
            if (!IsFinite(x) || !IsFinite(y)) return false;
            if (!IsAsciiBytes(data, start + HeaderSize, guidLength, false)) return false;
            if (vfxLength > 0 &&
                !IsAsciiBytes(data, start + HeaderSize + guidLength, vfxLength, true))
                return false;
            return true;
        }

        public static bool TryRead(byte[] data, byte revision, out EnemyTransmogrifyFrame frame)
        {
            frame = null;
            if (!Validate(data, revision)) return false;
            byte flags = data[FlagsOffset];
            int guidLength = data[GuidLengthOffset];
            int vfxLength = data[VfxLengthOffset];
            var parsed = new EnemyTransmogrifyFrame();
            parsed.EntityId = BitConverter.ToUInt16(data, EntityIdOffset);
            parsed.NewEntityId = BitConverter.ToUInt16(data, NewEntityIdOffset);
            parsed.HasNewEntityId = (flags & FlagHasNewEntityId) != 0;
            parsed.PosX = BitConverter.ToSingle(data, PosXOffset);
            parsed.PosY = BitConverter.ToSingle(data, PosYOffset);
            parsed.Sequence = BitConverter.ToUInt32(data, SequenceOffset);
            parsed.HasVfx = (flags & FlagHasVfx) != 0;
            parsed.IsChicken = (flags & FlagChicken) != 0;
            parsed.NewGuid = Encoding.ASCII.GetString(data, HeaderSize, guidLength);
            parsed.VfxName = vfxLength > 0
                ? Encoding.ASCII.GetString(data, HeaderSize + guidLength, vfxLength)
                : null;
            // Without FlagRegisteredVfx, only StockPoof survives. A frame with the flag clear and
            // no VFX also lands here and ends with HasVfx false and a null name.
            if ((flags & FlagRegisteredVfx) == 0 && parsed.VfxName != StockPoof)
            {
                parsed.HasVfx = false;
                parsed.VfxName = null;
            }
            frame = parsed;
            return true;
        }
    }
}
