using System;
using System.Collections.Generic;

namespace EtgMultiplayer {
    /// <summary>
    /// Pure two-way floor registry between namespaced keys and local scene names.
    /// Each key maps to one scene and each scene to one key.
    /// </summary>
    internal sealed class CompatCustomFloorCatalog {
        internal const int MinKeyBytes = 3;
        internal const int MaxKeyBytes = 128;
        internal const int MaxSceneBytes = 96;

        private readonly Dictionary<string, string> byKey =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> byScene =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Descriptor key: modGuid:localId.  Exactly one separator, with
        /// lower/upper ASCII letters, digits, dot, dash, and underscore.</summary>
        internal static bool IsValidKey(string key) {
            // Unlike the chest keys there is no reserved "journal:" prefix, but ".." is rejected,
            // so "mod:a..b" fails.
            if (key == null || key.Length < MinKeyBytes || key.Length > MaxKeyBytes) return false;
            int separator = -1;
            for (int i = 0; i < key.Length; i++) {
                char c = key[i];
                if (c == ':' && separator < 0) { separator = i; continue; }
                if (!IsKeyChar(c)) return false;
                if (c == '.' && i > 0 && key[i - 1] == '.') return false;
            }
                return separator > 0 && separator < key.Length - 1;
        }

        internal static bool IsValidKeyBytes(byte[] data, int offset, int length) {
            if (data == null || length < MinKeyBytes || length > MaxKeyBytes ||
                offset < 0 || offset > data.Length - length) return false;
            int separator = -1;
            byte previousByte = 0;
            for (int i = 0; i < length; i++) {
                byte b = data[offset + i];
                // The separator becomes the previous byte, so a dot right after ':' is allowed,
                // matching the string check.
                if (b == (byte)':' && separator < 0) { separator = i; previousByte = b; continue; }
                if (!IsKeyByte(b)) return false;
                if (b == (byte)'.' && i > 0 && previousByte == (byte)'.') return false;
                previousByte = b;
            }
            return separator > 0 && separator < length - 1;
        }

        /// <summary>Local scene names use the key alphabet without a separator and
        /// are bounded in length.</summary>
        internal static bool IsValidLocalScene(string scene) {
            // ':' is not in the alphabet, so a scene name can never take the key form. Length is 1
            // to 96.
            if (scene == null || scene.Length < 1 || scene.Length > MaxSceneBytes) return false;
            for (int i = 0; i < scene.Length; i++) {
                char c = scene[i];
                if (!IsKeyChar(c)) return false;
                if (c == '.' && i > 0 && scene[i - 1] == '.') return false;
            }
            return true;
        }

        private static bool IsKeyChar(char c) {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_';
        }

        private static bool IsKeyByte(byte b) {
            return (b >= (byte)'a' && b <= (byte)'z') ||
                (b >= (byte)'A' && b <= (byte)'Z') ||
                (b >= (byte)'0' && b <= (byte)'9') ||
                b == (byte)'.' || b == (byte)'-' || b == (byte)'_';
        }

        /// <summary>Idempotent exact registration: either new pair, or the same key
        /// to scene pair.  A second key for a scene is rejected rather than selecting
        /// an iteration-order-dependent winner.</summary>
        internal bool Register(string key, string localSceneName) {
            if (!IsValidKey(key) || !IsValidLocalScene(localSceneName)) return false;
            string existingScene;
            if (byKey.TryGetValue(key, out existingScene)) {
                return string.Equals(existingScene, localSceneName, StringComparison.Ordinal);
            }
            // The same scene under a second key is refused. The same key mapped to another scene
            // already failed the equality check above.
            if (byScene.ContainsKey(localSceneName)) return false;
            byKey.Add(key, localSceneName);
            byScene.Add(localSceneName, key);
            return true;
        }

        internal bool TryGetKey(string localSceneName, out string key) {
            key = null;
            // Null and empty names return false before the lookup.
            if (string.IsNullOrEmpty(localSceneName)) return false;
            return byScene.TryGetValue(localSceneName, out key);
        }

        /// <summary>Resolves a valid key to its local scene name.</summary>
        internal bool TryResolveKey(string key, out string localSceneName) {
            localSceneName = null;
            // Validating first keeps null and malformed keys away from the dictionary.
            if (!IsValidKey(key)) return false;
            return byKey.TryGetValue(key, out localSceneName);
        }

        /// <summary>Resolves an ASCII key field inside a buffer to its local scene,
        /// also returning the decoded key.</summary>
        internal bool TryResolveField(byte[] data, int offset, int length,
            out string localSceneName, out string resolvedKey) {
            localSceneName = null;
            resolvedKey = null;
            if (!IsValidKeyBytes(data, offset, length)) return false;
            // The bytes are already checked to be ASCII, so decoding is lossless. resolvedKey is
            // set only on a hit.
            string key = System.Text.Encoding.ASCII.GetString(data, offset, length);
            string scene;
            if (!byKey.TryGetValue(key, out scene)) return false;
            localSceneName = scene;
            resolvedKey = key;
            return true;
        }
    }
}
