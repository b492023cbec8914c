/*
 * Encodes a chest's open or closed status, with session, floor and room identifiers, into a
 * 48-byte header followed by the ASCII key, and decodes it again. Build and TryDecodeHeader apply
 * the same value rules, so a packet Build returns passes the decoder given the same protocol
 * revision byte. After a successful decode, DecodeKey turns the key bytes, located by the
 * snapshot's offset and length, into a string.
 */
using System;
using System.Text;

namespace EtgMultiplayer {
    /// <summary>
    /// Fixed-prefix environment kind-23 status snapshot followed by an ASCII key.
    /// </summary>
    internal static class CompatChestReconnectWire {
        internal const byte EnvironmentKind = 23;
        internal const byte StatusSnapshot = 1;
        internal const byte FlagOpen = 0x01;

        /// <summary>
        /// Header layout: [0,8) fixed marker and protocol revision; [8,24) chest id, revision, x
        /// and y; [24,28) status, kind, key length and flags; [28,40) session epoch, floor
        /// generation and room key; [40,48) reserved. The key begins at byte 48.
        /// </summary>
        internal const int Header = 48;
        internal const int MaxKeyBytes = 128;

        internal static byte[] Build(uint sessionEpoch, int floorGeneration, int roomKey, int chestId,
            uint revision, float x, float y, bool isOpen, string key, byte protocolRevision) {

            // Any zero identifier, non-positive floor or chest id, non-finite coordinate or
            // invalid key returns null instead of a packet.
            if (sessionEpoch == 0 || floorGeneration <= 0 || roomKey == 0 ||
                chestId <= 0 || revision == 0 ||
                !Finite(x) || !Finite(y) ||
                !CompatChestReconnectVisualRegistry.IsValidKey(key)) {
                return null;
            }
            // IsValidKey limits keys to ASCII, so the char count is the byte count and its maximum
            // of 128 fits in byte 26.
            int keyLength = key.Length;
            byte[] packet = new byte[Header + keyLength];
            // Multi-byte fields use BitConverter's machine byte order, which TryDecodeHeader reads
            // back the same way.
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = 125; packet[5] = 0; packet[6] = 0; packet[7] = protocolRevision;
            Array.Copy(BitConverter.GetBytes(chestId), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(revision), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(y), 0, packet, 20, 4);
            packet[24] = StatusSnapshot;
            packet[25] = EnvironmentKind;
            packet[26] = (byte)keyLength;
            packet[27] = isOpen ? FlagOpen : (byte)0;
            Array.Copy(BitConverter.GetBytes(sessionEpoch), 0, packet, 28, 4);
            Array.Copy(BitConverter.GetBytes(floorGeneration), 0, packet, 32, 4);
            Array.Copy(BitConverter.GetBytes(roomKey), 0, packet, 36, 4);
            // Header bytes [40,48) are reserved and stay zero.
            for (int i = 0; i < keyLength; i++) packet[Header + i] = (byte)key[i];
            return packet;
        }

        /// <summary>
        /// Pure header/length/reserved/value validation.  It does not look up the key
        /// registry.
        /// </summary>
        internal static bool TryDecodeHeader(byte[] packet, byte protocolRevision,
            out CompatChestReconnectSnapshot snapshot) {

            snapshot = default(CompatChestReconnectSnapshot);
            // The minimum length is the header plus the shortest valid key of three bytes;
            // checking it first keeps every fixed-offset read inside the array.
            if (packet == null || packet.Length < Header + 3 ||
                BitConverter.ToUInt32(packet, 0) != 1296520261u ||
                packet[4] != 125 || packet[5] != 0 || packet[6] != 0 ||
                packet[7] != protocolRevision ||
                packet[24] != CompatChestReconnectWire.StatusSnapshot ||
                packet[25] != EnvironmentKind) {
                return false;
            }
            int keyLength = packet[26];
            // The length must match exactly, so a 10-byte key requires a 58-byte packet and any
            // trailing bytes are refused.
            if (keyLength < 3 || keyLength > MaxKeyBytes ||
                packet.Length != Header + keyLength) {
                return false;
            }
            // Only bit 0 of the flags byte may be set; a flags value of 0x03 is rejected.
            if ((packet[27] & unchecked((byte)~FlagOpen)) != 0) return false;
            for (int i = 40; i < Header; i++) if (packet[i] != 0) return false;
            int chestId = BitConverter.ToInt32(packet, 8);
            uint revision = BitConverter.ToUInt32(packet, 12);
            float x = BitConverter.ToSingle(packet, 16);
            float y = BitConverter.ToSingle(packet, 20);
            uint sessionEpoch = BitConverter.ToUInt32(packet, 28);
            int floorGeneration = BitConverter.ToInt32(packet, 32);
            int roomKey = BitConverter.ToInt32(packet, 36);
            // Applies the same value rules as Build plus a byte-level key check, so nothing Build
            // would refuse is accepted here.
            if (sessionEpoch == 0 || floorGeneration <= 0 || roomKey == 0 || chestId <= 0 || revision == 0 ||
                !Finite(x) || !Finite(y) ||
                !CompatChestReconnectVisualRegistry.IsValidKeyBytes(packet, Header, keyLength)) {
                return false;
            }
            snapshot.SessionEpoch = sessionEpoch;
            snapshot.FloorGeneration = floorGeneration;
            snapshot.RoomKey = roomKey;
            snapshot.ChestId = chestId;
            snapshot.Revision = revision;
            snapshot.X = x;
            snapshot.Y = y;
            snapshot.IsOpen = (packet[27] & FlagOpen) != 0;
            // The key is referenced by offset and length rather than copied; DecodeKey reads it
            // from the same array.
            snapshot.KeyOffset = Header;
            snapshot.KeyLength = keyLength;
            return true;
        }

        internal static string DecodeKey(byte[] packet, CompatChestReconnectSnapshot snapshot) {
            // Only meaningful after TryDecodeHeader succeeded on this packet, which guarantees the
            // range is in bounds and holds only ASCII.
            return Encoding.ASCII.GetString(packet, snapshot.KeyOffset, snapshot.KeyLength);
        }

        private static bool Finite(float value) {
            // Rejects NaN and both infinities.
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }
    }
}
