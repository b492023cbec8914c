/*
 * Maps validated keys to chest shell prefabs with clip names, encodes a chest's visual state into
 * a 40-byte header plus ASCII key, and reskins a chest from a resolved descriptor. A sender can
 * find the key for a shell with TryGetKeyForPrefab and pass it to CompatCustomChestWire.Build. The
 * receiver checks the packet with TryDecodeHeader, reads the key with DecodeKey, looks it up with
 * TryResolve and hands the descriptor to ApplyShellVisual. The catalog's two dictionaries are only
 * added to together in Register and emptied together in Clear.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer {
    /// <summary>
    /// Descriptor held by the catalog; null clip names become empty strings, so callers test them
    /// with IsNullOrEmpty only.
    /// </summary>
    internal sealed class CompatCustomChestVisualDef {
        internal readonly string Key;
        internal readonly Chest ShellPrefab;
        internal readonly string ClosedAnimName;
        internal readonly string OpenAnimName;

        internal CompatCustomChestVisualDef(string key, Chest shellPrefab,
            string closedAnimName, string openAnimName) {

            Key = key;
            ShellPrefab = shellPrefab;
            ClosedAnimName = closedAnimName ?? string.Empty;
            OpenAnimName = openAnimName ?? string.Empty;
        }
    }

    /// <summary>
    /// Pure registry for custom-chest descriptors: a key maps to a shell prefab plus its
    /// clip names.  Nothing here loads assets, applies sprites, or sends a packet.
    /// </summary>
    internal sealed class CompatCustomChestVisualCatalog {
        /// <summary>
        /// Keys are ASCII only, so length in chars equals length in bytes; the bound also fits the
        /// one-byte key length field at packet offset 26.
        /// </summary>
        internal const int MaxKeyBytes = 128;

        private readonly Dictionary<string, CompatCustomChestVisualDef> byKey =
            new Dictionary<string, CompatCustomChestVisualDef>(StringComparer.Ordinal);
        /// <summary>
        /// Reverse map that backs TryGetKeyForPrefab and the one-key-per-prefab rule in Register.
        /// </summary>
        private readonly Dictionary<Chest, string> byPrefab = new Dictionary<Chest, string>();

        internal static bool IsValidKey(string key) {
            if (key == null || key.Length < 3 || key.Length > MaxKeyBytes ||
                key.StartsWith("journal:", StringComparison.Ordinal)) {
                return false;
            }
            int separator = -1;
            for (int i = 0; i < key.Length; i++) {
                char c = key[i];
                // Only the first colon counts as the separator; any later colon fails
                // IsKeyBodyChar.
                if (c == ':' && separator < 0) separator = i;
                else if (!IsKeyBodyChar(c)) return false;
            }
            // Both sides of the separator must be non-empty, so the shortest valid key has three
            // characters, such as "a:b".
            return separator > 0 && separator < key.Length - 1;
        }

        internal static bool IsValidKeyBytes(byte[] data, int offset, int length) {
            // Bounds are checked as offset > data.Length - length to avoid overflow in offset +
            // length.
            if (data == null || length < 3 || length > MaxKeyBytes ||
                offset < 0 || offset > data.Length - length) return false;
            // Mirrors the string method's reserved prefix and needs at least eight bytes before
            // comparing them.
            if (length >= 8 &&
                data[offset] == (byte)'j' && data[offset + 1] == (byte)'o' &&
                data[offset + 2] == (byte)'u' && data[offset + 3] == (byte)'r' &&
                data[offset + 4] == (byte)'n' && data[offset + 5] == (byte)'a' &&
                data[offset + 6] == (byte)'l' && data[offset + 7] == (byte)':') return false;
            int separator = -1;
            for (int i = 0; i < length; i++) {
                byte b = data[offset + i];
                if (b == (byte)':' && separator < 0) separator = i;
                else if (!IsKeyBodyByte(b)) return false;
            }
            return separator > 0 && separator < length - 1;
        }

        private static bool IsKeyBodyChar(char c) {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                   (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_';
        }

        /// <summary>
        /// Must accept the same set as IsKeyBodyChar so the string and byte validators agree.
        /// </summary>
        private static bool IsKeyBodyByte(byte b) {
            return (b >= (byte)'a' && b <= (byte)'z') ||
                   (b >= (byte)'A' && b <= (byte)'Z') ||
                   (b >= (byte)'0' && b <= (byte)'9') ||
                   b == (byte)'.' || b == (byte)'-' || b == (byte)'_';
        }

        internal bool Register(string key, Chest shellPrefab, string closedAnimName, string openAnimName) {
            if (!IsValidKey(key) || shellPrefab == null) return false;
            // Empty clip names are replaced by the prefab's spawnAnimName and openAnimName before
            // the duplicate comparison below.
            string closed = string.IsNullOrEmpty(closedAnimName)
                ? shellPrefab.spawnAnimName ?? string.Empty : closedAnimName;
            string open = string.IsNullOrEmpty(openAnimName)
                ? shellPrefab.openAnimName ?? string.Empty : openAnimName;
            CompatCustomChestVisualDef existing;
            // Re-registering an identical triple returns true and changes nothing; a different
            // prefab or clip name for a known key returns false.
            if (byKey.TryGetValue(key, out existing)) {
                return existing.ShellPrefab == shellPrefab &&
                    string.Equals(existing.ClosedAnimName, closed, StringComparison.Ordinal) &&
                    string.Equals(existing.OpenAnimName, open, StringComparison.Ordinal);
            }
            string prefabKey;
            // A prefab already registered under another key is refused.
            if (byPrefab.TryGetValue(shellPrefab, out prefabKey)) return false;
            byKey.Add(key, new CompatCustomChestVisualDef(key, shellPrefab, closed, open));
            byPrefab.Add(shellPrefab, key);
            return true;
        }

        internal bool TryResolve(string key, out CompatCustomChestVisualDef def) {
            def = null;
            if (key == null) return false;
            CompatCustomChestVisualDef found;
            // Entries whose prefab compares equal to null are treated as absent.
            if (!byKey.TryGetValue(key, out found) || found.ShellPrefab == null) return false;
            def = found;
            return true;
        }

        internal bool TryGetKeyForPrefab(Chest prefab, out string key) {
            key = null;
            // Short-circuits on a null prefab, since a Dictionary lookup throws on a null key.
            return prefab != null && byPrefab.TryGetValue(prefab, out key);
        }

        /// <summary>
        /// Empties both maps together so lookups in either direction stay consistent.
        /// </summary>
        internal void Clear() {
            byKey.Clear();
            byPrefab.Clear();
        }
    }

    internal static class CompatCustomChestWire {
        internal const byte EnvironmentKind = 22;
        internal const byte StatusVisual = 1;
        internal const byte FlagOpen = 0x01;
        /// <summary>
        /// Header layout: [0,8) fixed marker and protocol revision; [8,24) chest id, revision, x
        /// and y; [24,28) status, kind, key length and flags; [28,40) zero-filled. The key starts
        /// at byte 40.
        /// </summary>
        internal const int Header = 40;
        internal const int MaxKeyBytes = 128;

        internal static byte[] Build(int chestId, uint revision, float x, float y,
            bool isOpen, string key, byte protocolRevision) {

            // Invalid input yields null rather than a packet: a non-positive chest id, zero
            // revision, NaN or infinite coordinates, or a key IsValidKey refuses.
            if (chestId <= 0 || revision == 0 || !Finite(x) || !Finite(y) ||
                !CompatCustomChestVisualCatalog.IsValidKey(key)) return null;
            int keyLength = key.Length;
            byte[] packet = new byte[Header + keyLength];
            // Integers and floats are written in BitConverter's machine byte order, and
            // TryDecodeHeader reads them the same way.
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = 125; packet[5] = 0; packet[6] = 0; packet[7] = protocolRevision;
            Array.Copy(BitConverter.GetBytes(chestId), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(revision), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(y), 0, packet, 20, 4);
            // Byte 26 holds the key length, at most 128 under the key rule; bytes 28 to 39 stay
            // zero because new arrays start zeroed.
            packet[24] = StatusVisual; packet[25] = EnvironmentKind; packet[26] = (byte)keyLength;
            packet[27] = isOpen ? FlagOpen : (byte)0;
            for (int i = 0; i < keyLength; i++) packet[Header + i] = (byte)key[i];
            return packet;
        }

        internal static bool TryDecodeHeader(byte[] packet, byte protocolRevision,
            out CompatCustomChestMessage msg) {

            msg = default(CompatCustomChestMessage);
            // Header + 3 is the smallest packet that can hold a valid key, and checking it first
            // keeps the fixed-offset reads in bounds.
            if (packet == null || packet.Length < Header + 3 ||
                BitConverter.ToUInt32(packet, 0) != 1296520261u ||
                packet[4] != 125 || packet[5] != 0 || packet[6] != 0 ||
                packet[7] != protocolRevision || packet[24] != StatusVisual ||
                packet[25] != EnvironmentKind) return false;
            int keyLength = packet[26];
            // The length must match exactly: a 5-byte key requires a 45-byte packet.
            if (keyLength < 3 || keyLength > MaxKeyBytes || packet.Length != Header + keyLength) return false;
            // Any flag bit other than FlagOpen makes the packet invalid.
            if ((packet[27] & unchecked((byte)~FlagOpen)) != 0) return false;
            // All twelve bytes between the flags and the key must be zero.
            for (int i = 28; i < Header; i++) if (packet[i] != 0) return false;
            int chestId = BitConverter.ToInt32(packet, 8);
            uint revision = BitConverter.ToUInt32(packet, 12);
            float x = BitConverter.ToSingle(packet, 16);
            float y = BitConverter.ToSingle(packet, 20);
            // Repeats Build's value rules and checks the key bytes themselves without consulting
            // the catalog.
            if (chestId <= 0 || revision == 0 || !Finite(x) || !Finite(y) ||
                !CompatCustomChestVisualCatalog.IsValidKeyBytes(packet, Header, keyLength)) return false;
            msg.ChestId = chestId; msg.Revision = revision; msg.X = x; msg.Y = y;
            msg.IsOpen = (packet[27] & FlagOpen) != 0;
            // The key stays in the packet; DecodeKey uses this offset and length to read it.
            msg.KeyOffset = Header; msg.KeyLength = keyLength;
            return true;
        }

        internal static string DecodeKey(byte[] packet, CompatCustomChestMessage msg) {
            // Assumes TryDecodeHeader succeeded, which guarantees the range is in bounds and holds
            // only ASCII.
            return System.Text.Encoding.ASCII.GetString(packet, msg.KeyOffset, msg.KeyLength);
        }

        private static bool Finite(float value) {
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }
    }

    internal static class CompatCustomChestVisualApplier {
        internal static bool ApplyShellVisual(Chest target, CompatCustomChestVisualDef def,
            bool isOpen, bool playStateAnim, out string resolvedOpenAnim) {

            resolvedOpenAnim = null;
            // Returns false without changing the target when there is no descriptor or shell
            // prefab.
            if (target == null || def == null || def.ShellPrefab == null) return false;
            Chest prefab = def.ShellPrefab;
            // Sprite, animation library and shadow are each copied from the shell only when both
            // sides have them.
            if (target.sprite != null && prefab.sprite != null && prefab.sprite.Collection != null) {
                target.sprite.SetSprite(prefab.sprite.Collection, prefab.sprite.spriteId);
            }
            if (target.spriteAnimator != null && prefab.spriteAnimator != null &&
                prefab.spriteAnimator.Library != null) target.spriteAnimator.Library = prefab.spriteAnimator.Library;
            if (target.ShadowSprite != null && prefab.ShadowSprite != null &&
                prefab.ShadowSprite.Collection != null) {
                target.ShadowSprite.SetSprite(prefab.ShadowSprite.Collection, prefab.ShadowSprite.spriteId);
            }
            // Writing the descriptor's names onto the chest makes later reads of openAnimName and
            // spawnAnimName use the shell's clips.
            if (!string.IsNullOrEmpty(def.OpenAnimName)) target.openAnimName = def.OpenAnimName;
            if (!string.IsNullOrEmpty(def.ClosedAnimName)) target.spawnAnimName = def.ClosedAnimName;
            // The line above already copied any non-empty descriptor name onto the target, so this
            // equals target.openAnimName either way; it may be null or empty when neither side has
            // a name.
            resolvedOpenAnim = !string.IsNullOrEmpty(def.OpenAnimName) ? def.OpenAnimName : target.openAnimName;
            // With playStateAnim false only the reskin happens. Otherwise open plays the resolved
            // open clip, and closed plays the descriptor's closed clip only when that name is
            // non-empty.
            if (playStateAnim && target.spriteAnimator != null) {
                if (isOpen) {
                    if (!string.IsNullOrEmpty(resolvedOpenAnim)) target.spriteAnimator.Play(resolvedOpenAnim);
                } else if (!string.IsNullOrEmpty(def.ClosedAnimName)) {
                    target.spriteAnimator.Play(def.ClosedAnimName);
                }
            }
            return true;
        }
    }
}
