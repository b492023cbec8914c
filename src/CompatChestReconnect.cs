/*
 * Keeps a local registry that binds validated ASCII keys to chest shell prefabs with closed and
 * open clip names, and restores a chest to a still open or closed frame. A provider fills the
 * registry with Register. TryResolve then yields the definition that ApplySilentTerminalState uses
 * to reskin the chest before snapping it to a clip frame. Both dictionaries are only added to
 * together in Register and emptied together in Clear, so each key has one prefab and each prefab
 * one key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer {
    /// <summary>
    /// One shell registered locally: key, shell prefab and its closed/open clip names.
    /// </summary>
    internal sealed class CompatChestReconnectShellDef {
        internal readonly string Key;
        internal readonly Chest ShellPrefab;
        internal readonly string ClosedAnimName;
        internal readonly string OpenAnimName;

        /// <summary>
        /// Null clip names are stored as empty strings, so readers need only IsNullOrEmpty checks;
        /// Register has already substituted the prefab's defaults before building this.
        /// </summary>
        internal CompatChestReconnectShellDef(string key, Chest shellPrefab,
            string closedAnimName, string openAnimName) {

            Key = key;
            ShellPrefab = shellPrefab;
            ClosedAnimName = closedAnimName ?? string.Empty;
            OpenAnimName = openAnimName ?? string.Empty;
        }
    }

    /// <summary>
    /// Pure local two-way key/prefab registry.  Nothing is registered until a provider
    /// explicitly calls Register.
    /// </summary>
    internal sealed class CompatChestReconnectVisualRegistry {
        /// <summary>
        /// Valid keys are ASCII only, so a string's length equals its byte count and one bound
        /// serves both validators; 128 also fits the one-byte key length field written by
        /// CompatChestReconnectWire.Build.
        /// </summary>
        internal const int MaxKeyBytes = 128;

        /// <summary>
        /// The ordinal comparer matches keys case-sensitively, so "Mod:a" and "mod:a" are separate
        /// entries.
        /// </summary>
        private readonly Dictionary<string, CompatChestReconnectShellDef> byKey =
            new Dictionary<string, CompatChestReconnectShellDef>(StringComparer.Ordinal);
        /// <summary>
        /// Reverse map that lets Register refuse a prefab already bound to another key.
        /// </summary>
        private readonly Dictionary<Chest, string> byPrefab = new Dictionary<Chest, string>();

        /// <summary>
        /// The key is ASCII in the wire format.  Canonical form:
        /// modGuid:localId from [A-Za-z0-9._-], exactly one separator, no reserved
        /// journal:* key, 3 to 128 bytes.
        /// </summary>
        internal static bool IsValidKey(string key) {
            // The reserved-prefix test is case-sensitive, so "Journal:x" is not caught here.
            if (key == null || key.Length < 3 || key.Length > MaxKeyBytes ||
                key.StartsWith("journal:", StringComparison.Ordinal)) {
                return false;
            }
            int separator = -1;
            for (int i = 0; i < key.Length; i++) {
                char c = key[i];
                // Only the first colon is remembered; a later one falls through to IsKeyBodyChar,
                // which rejects it, so "a:b:c" fails at index 3.
                if (c == ':' && separator < 0) {
                    separator = i;
                } else if (!IsKeyBodyChar(c)) {
                    return false;
                }
            }
            // Requires text on both sides of the colon: "a:b" passes, while ":ab", "ab:" and a key
            // with no colon (separator still -1) fail.
            return separator > 0 && separator < key.Length - 1;
        }

        internal static bool IsValidKeyBytes(byte[] data, int offset, int length) {
            // Comparing offset with data.Length - length avoids computing offset + length; with 50
            // bytes, offset 48 and length 3 are rejected because 48 > 47.
            if (data == null || length < 3 || length > MaxKeyBytes ||
                offset < 0 || offset > data.Length - length) {
                return false;
            }
            // Byte form of the reserved-prefix test. It has to stay equivalent to IsValidKey
            // because the sender validates the string and the receiver validates these bytes.
            if (length >= 8 &&
                data[offset] == (byte)'j' && data[offset + 1] == (byte)'o' &&
                data[offset + 2] == (byte)'u' && data[offset + 3] == (byte)'r' &&
                data[offset + 4] == (byte)'n' && data[offset + 5] == (byte)'a' &&
                data[offset + 6] == (byte)'l' && data[offset + 7] == (byte)':') {
                return false;
            }
            int separator = -1;
            for (int i = 0; i < length; i++) {
                byte b = data[offset + i];
                if (b == (byte)':' && separator < 0) {
                    separator = i;
                } else if (!IsKeyBodyByte(b)) {
                    return false;
                }
            }
            return separator > 0 && separator < length - 1;
        }

        private static bool IsKeyBodyChar(char c) {
            return (c >= 'a' && c <= 'z') ||
                   (c >= 'A' && c <= 'Z') ||
                   (c >= '0' && c <= '9') ||
                   c == '.' || c == '-' || c == '_';
        }

        /// <summary>
        /// Must accept exactly the characters IsKeyBodyChar accepts, or a key accepted by Build
        /// could be refused on decode.
        /// </summary>
        private static bool IsKeyBodyByte(byte b) {
            return (b >= (byte)'a' && b <= (byte)'z') ||
                   (b >= (byte)'A' && b <= (byte)'Z') ||
                   (b >= (byte)'0' && b <= (byte)'9') ||
                   b == (byte)'.' || b == (byte)'-' || b == (byte)'_';
        }

        /// <summary>
        /// Empty clip names fall back to the prefab's defaults.  A key is bound to one
        /// prefab, and an existing key/prefab pair cannot change or be aliased.
        /// </summary>
        internal bool Register(string key, Chest shellPrefab, string closedAnimName,
            string openAnimName) {

            if (!IsValidKey(key) || shellPrefab == null) return false;
            // Defaults are filled in before any comparison, so Register(k, p, null, "y") matches
            // an earlier Register(k, p, "x", "y") when p's spawnAnimName is "x".
            string closed = string.IsNullOrEmpty(closedAnimName)
                ? shellPrefab.spawnAnimName ?? string.Empty
                : closedAnimName;
            string open = string.IsNullOrEmpty(openAnimName)
                ? shellPrefab.openAnimName ?? string.Empty
                : openAnimName;
            CompatChestReconnectShellDef existing;
            // A repeated registration returns true only when the prefab and both clip names are
            // identical; any difference returns false and the first entry stays.
            if (byKey.TryGetValue(key, out existing)) {
                return existing.ShellPrefab == shellPrefab &&
                    string.Equals(existing.ClosedAnimName, closed, StringComparison.Ordinal) &&
                    string.Equals(existing.OpenAnimName, open, StringComparison.Ordinal);
            }
            string prefabKey;
            // A prefab already bound under another key is refused, so no two keys alias one
            // prefab.
            if (byPrefab.TryGetValue(shellPrefab, out prefabKey)) return false;
            // Both Add calls follow failed lookups, so neither throws and the two maps stay in
            // step.
            byKey.Add(key, new CompatChestReconnectShellDef(key, shellPrefab, closed, open));
            byPrefab.Add(shellPrefab, key);
            return true;
        }

        internal bool TryResolve(string key, out CompatChestReconnectShellDef def) {
            def = null;
            if (key == null) return false;
            CompatChestReconnectShellDef candidate;
            // An entry whose prefab compares equal to null is reported as missing rather than
            // returned.
            if (!byKey.TryGetValue(key, out candidate) || candidate.ShellPrefab == null) return false;
            def = candidate;
            return true;
        }

        internal void Clear() {
            byKey.Clear();
            byPrefab.Clear();
        }
    }

    /// <summary>
    /// Restores a chest's terminal open/closed state silently: the animator is stopped
    /// and the clip's static frame is set directly instead of playing the open path.
    /// </summary>
    internal static class CompatChestReconnectApplier {
        /// <summary>
        /// Returns false only for a null target. A null def, or one without a prefab, skips
        /// reskinning and leaves usedCustomShell false.
        /// </summary>
        internal static bool ApplySilentTerminalState(Chest target, RoomHandler room,
            CompatChestReconnectShellDef def, bool isOpen, out bool usedCustomShell) {

            usedCustomShell = false;
            if (target == null) return false;
            if (def != null && def.ShellPrefab != null) {
                Chest prefab = def.ShellPrefab;
                // Each copy from the shell prefab is skipped when either side lacks the component
                // or its collection or library, leaving that part of the target unchanged.
                if (target.sprite != null && prefab.sprite != null && prefab.sprite.Collection != null) {
                    target.sprite.SetSprite(prefab.sprite.Collection, prefab.sprite.spriteId);
                }
                if (target.spriteAnimator != null && prefab.spriteAnimator != null &&
                    prefab.spriteAnimator.Library != null) {
                    target.spriteAnimator.Library = prefab.spriteAnimator.Library;
                }
                if (target.ShadowSprite != null && prefab.ShadowSprite != null &&
                    prefab.ShadowSprite.Collection != null) {
                    target.ShadowSprite.SetSprite(prefab.ShadowSprite.Collection,
                        prefab.ShadowSprite.spriteId);
                }
                // Writing the shell's clip names onto the chest means later reads of openAnimName
                // or spawnAnimName use the shell's clips.
                if (!string.IsNullOrEmpty(def.OpenAnimName)) target.openAnimName = def.OpenAnimName;
                if (!string.IsNullOrEmpty(def.ClosedAnimName)) target.spawnAnimName = def.ClosedAnimName;
                usedCustomShell = true;
            }
            // Stopping first keeps a clip that was already playing from replacing the static frame
            // set below.
            if (target.spriteAnimator != null) target.spriteAnimator.Stop();
            if (isOpen) {
                // In the open state the chest is flagged picked up and open, unlocked, and its
                // lock animator hidden. It is deregistered from the room only when the room
                // reports it registered.
                target.pickedUp = true;
                target.IsOpen = true;
                if (target.IsLocked) target.IsLocked = false;
                if (target.LockAnimator != null) target.LockAnimator.gameObject.SetActive(false);
                if (room != null && room.IsRegistered(target)) {
                    room.DeregisterInteractable(target);
                }
                // Prefers the definition's open clip and otherwise the target's own; after a
                // custom shell both are the same name.
                string openClip = def != null && !string.IsNullOrEmpty(def.OpenAnimName)
                    ? def.OpenAnimName : target.openAnimName;
                ApplyStaticClipFrame(target, openClip, true);
            } else {
                // The closed state clears the open and picked-up flags and shows the first frame
                // of the closed clip.
                target.IsOpen = false;
                target.pickedUp = false;
                string closedClip = def != null && !string.IsNullOrEmpty(def.ClosedAnimName)
                    ? def.ClosedAnimName : target.spawnAnimName;
                ApplyStaticClipFrame(target, closedClip, false);
            }
            return true;
        }

        /// <summary>
        /// Applies the clip's first or last frame directly, without playing the clip.
        /// </summary>
        private static void ApplyStaticClipFrame(Chest target, string clipName, bool useLastFrame) {
            // A missing sprite, animator or clip name leaves the current sprite as it is, without
            // throwing.
            if (target.sprite == null || target.spriteAnimator == null || string.IsNullOrEmpty(clipName)) {
                return;
            }
            tk2dSpriteAnimationClip clip = target.spriteAnimator.GetClipByName(clipName);
            if (clip == null || clip.frames == null || clip.frames.Length == 0) return;
            // Open shows the final frame and closed the first: a five-frame clip gives index 4 or
            // 0.
            int index = useLastFrame ? clip.frames.Length - 1 : 0;
            tk2dSpriteAnimationFrame frame = clip.frames[index];
            if (frame == null) return;
            // A frame without its own collection uses the id-only overload, which keeps the
            // collection the sprite already has.
            if (frame.spriteCollection != null) {
                target.sprite.SetSprite(frame.spriteCollection, frame.spriteId);
            } else {
                target.sprite.SetSprite(frame.spriteId);
            }
        }
    }
}
