/*
 * Chooses and checks the destination carried in floor-descriptor packets: the host picks either a
 * vanilla scene name or a custom floor key, and the client validates the received bytes and turns
 * them back into a scene or catalog entry. IsCompletePacket is the shared framing check, and
 * TryResolveClientWireDestination runs it before reading any field. Both read the flags at offset
 * 24 and the destination length at offset 6, with the destination bytes starting right after the
 * 28-byte header. Custom keys go to CompatCustomFloorCatalog for validation and lookup, while
 * vanilla scenes are checked here by character.
 */
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>Optional floor-destination key: payload v5, flag 0x04, keys up to 128 bytes; vanilla v4 caps at 96.</summary>
    internal static class CompatCustomFloorWire
    {
        /// <summary>
        /// Destination bytes start at this offset, so a packet's total length is 28 plus the length
        /// byte at offset 6, plus any rat trailer.
        /// </summary>
        internal const int HeaderBytes = 28;
        internal const byte MsgFloorDescriptor = 11;   // MessageType.FloorDescriptor
        internal const byte FlagRestart = 0x01;
        internal const byte FlagRainbow = 0x02;
        internal const byte FlagCustomDestination = 0x04;
        internal const byte ValidFlagsMask = FlagRestart | FlagRainbow | FlagCustomDestination;
        internal const int VanillaMaxSceneBytes = 96;
        /// <summary>
        /// A vanilla packet whose scene equals this literal carries RatSolutionBytes extra bytes
        /// after the scene; any other scene carries none.
        /// </summary>
        internal const string ResourcefulRatScene = "ss_resourcefulrat";
        internal const int RatSolutionBytes = 6;

        // Host-side destination selection.
        // • No custom key: `localScene` must be 1..96 characters.
        // • Custom key: returned verbatim only when it is a valid key and all bypass flags are zero.
        // On success exactly one of the two inputs is returned and `isCustomDestination` selects v5 vs v4 encoding.
        internal static bool TrySelectHostWireDestination(
            string localScene,
            string customFloorKey,
            byte bossRushMode,
            byte pastMode,
            byte arkReset,
            byte shortcutFloor,
            out string wireDestination,
            out bool isCustomDestination)
        {
            // Outputs are cleared first so every false return leaves a null destination and a
            // non-custom flag.
            wireDestination = null;
            isCustomDestination = false;
            if (customFloorKey != null)
            {
                // When a custom key is given but fails validation, the call fails outright and
                // never falls back to localScene.
                if (!CompatCustomFloorCatalog.IsValidKey(customFloorKey)) return false;
                // Any nonzero bypass byte rejects a custom destination, so these modes can only
                // travel with a vanilla scene.
                if (bossRushMode != 0 || pastMode != 0 || arkReset != 0 || shortcutFloor != 0) return false;
                wireDestination = customFloorKey;
                isCustomDestination = true;
                return true;
            }
            // The length test counts characters against the byte cap, so it matches the wire
            // length only for single-byte characters.
            if (string.IsNullOrEmpty(localScene) || localScene.Length > VanillaMaxSceneBytes) return false;
            wireDestination = localScene;
            return true;
        }

        internal static bool IsCompletePacket(byte[] data)
        {
            // The header length is checked before reading offsets 24 and 6, so short or null input
            // returns false instead of throwing.
            if (data == null || data.Length < HeaderBytes) return false;
            byte flags = data[24];
            if ((flags & FlagCustomDestination) != 0)
            {
                // Custom packets reject any flag bit outside restart, rainbow and custom
                // destination, so unknown bits cannot get through.
                if ((flags & ~ValidFlagsMask) != 0) return false;
                int keyLenWire = data[6];
                // Example: a 20-byte key needs a length byte of 20 and a packet of exactly 48
                // bytes, so trailing bytes are rejected.
                if (keyLenWire < 3 || keyLenWire > 128) return false;
                if (data.Length != HeaderBytes + keyLenWire) return false;
                return CompatCustomFloorCatalog.IsValidKeyBytes(data, HeaderBytes, keyLenWire);
            }
            // Bit 0x04 is already known to be clear here, so any value above 3 means an undefined
            // bit is set.
            if (flags > (FlagRestart | FlagRainbow)) return false;
            int legacySceneLenWire = data[6];
            // The lower bound on length is checked before MatchesAsciiLiteral reads the scene
            // bytes, so that read stays inside the array.
            if (legacySceneLenWire == 0 || legacySceneLenWire > VanillaMaxSceneBytes ||
                data.Length < HeaderBytes + legacySceneLenWire)
            {
                return false;
            }
            // Example: "ss_resourcefulrat" is 17 bytes, so that packet must be 28 + 17 + 6 = 51
            // bytes, while a 10-byte scene needs exactly 38.
            bool hasRatSolution = MatchesAsciiLiteral(
                data, HeaderBytes, legacySceneLenWire, ResourcefulRatScene);
            return data.Length == HeaderBytes + legacySceneLenWire +
                (hasRatSolution ? RatSolutionBytes : 0);
        }

        // Decode-side decision. v5 payloads resolve against the catalog; unregistered keys fail closed.
        // Payloads without FlagCustomDestination stay on the vanilla scene path.
        internal static bool TryResolveClientWireDestination(
            byte[] packet,
            CompatCustomFloorCatalog catalog,
            out string localScene,
            out string customKey,
            out bool isCustomDestination,
            out CompatCustomFloorRejectReason rejectReason)
        {
            localScene = null;
            customKey = null;
            isCustomDestination = false;
            // Starting from MalformedPacket means a failed framing check reports that reason
            // without setting it separately.
            rejectReason = CompatCustomFloorRejectReason.MalformedPacket;
            if (!IsCompletePacket(packet)) return false;

            byte flags = packet[24];
            isCustomDestination = (flags & FlagCustomDestination) != 0;
            if (!isCustomDestination)
            {
                // Encoding.ASCII decodes bytes above 0x7F as '?', which the letter, digit or
                // underscore check below then rejects.
                string scene = Encoding.ASCII.GetString(packet, HeaderBytes, packet[6]);
                for (int i = 0; i < scene.Length; i++)
                {
                    char c = scene[i];
                    if (!(char.IsLetterOrDigit(c) || c == '_'))
                    {
                        rejectReason = CompatCustomFloorRejectReason.InvalidDestinationKey;
                        return false;
                    }
                }
                localScene = scene;
                rejectReason = CompatCustomFloorRejectReason.None;
                return true;
            }

            // On custom destinations header bytes 7 and 27 must be zero, or the packet is refused
            // with InvalidFlagsOrRoute.
            if (packet[7] != 0 || packet[27] != 0)
            {
                rejectReason = CompatCustomFloorRejectReason.InvalidFlagsOrRoute;
                return false;
            }

            int keyLen = packet[6];
            if (!CompatCustomFloorCatalog.IsValidKeyBytes(packet, HeaderBytes, keyLen))
            {
                rejectReason = CompatCustomFloorRejectReason.InvalidDestinationKey;
                return false;
            }

            // A null catalog is handled like an unknown key, so custom destinations never resolve
            // without a catalog.
            if (catalog == null || !catalog.TryResolveField(packet, HeaderBytes, keyLen, out localScene, out customKey))
            {
                localScene = null;
                // On this failure customKey still holds the received key text so the caller can
                // report it, and isCustomDestination stays true.
                customKey = Encoding.ASCII.GetString(packet, HeaderBytes, keyLen);
                rejectReason = CompatCustomFloorRejectReason.UnregisteredDestination;
                return false;
            }

            rejectReason = CompatCustomFloorRejectReason.None;
            return true;
        }

        private static bool MatchesAsciiLiteral(byte[] data, int offset, int length, string literal)
        {
            // Checking length first keeps the byte loop inside both the packet range and the
            // literal, and each char is compared as one byte.
            if (length != literal.Length) return false;
            for (int i = 0; i < length; i++)
            {
                if (data[offset + i] != (byte)literal[i]) return false;
            }
            return true;
        }
    }
}
