using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Exact wire-range policy for ordinary shadow characters. Vanilla identities
    /// are 0..10; registered custom identities are 11..254.
    /// </summary>
    internal static class CompatShadowCharacter
    {
        internal const int MinVanillaCharacterIdentity = 0;
        internal const int MaxVanillaCharacterIdentity = 10;
        internal const PlayableCharacters FallbackVanillaCharacter =
            PlayableCharacters.Pilot; // Vanilla slot/identity 0

        internal static bool IsVanillaIdentity(int characterIdentity)
        {
            return characterIdentity >= MinVanillaCharacterIdentity
                && characterIdentity <= MaxVanillaCharacterIdentity;
        }

        /// <summary>
        /// Registered custom identities live above the vanilla range and below 255.
        /// </summary>
        internal static bool IsCustomIdentity(int characterIdentity)
        {
            // 255 itself is outside both ranges.
            return characterIdentity > MaxVanillaCharacterIdentity
                && characterIdentity < 255;
        }

        /// <summary>
        /// Gets this client's vanilla prefab for a visual range index. Custom
        /// identities are handled by CompatShadowCharacterRegistry before this
        /// method; here they fall back to the vanilla fallback character, and
        /// anything outside both ranges yields null.
        /// </summary>
        internal static GameObject ResolvePrefab(int characterIdentity)
        {
            // Negative identities and 255 or above return null.
            if (!IsVanillaIdentity(characterIdentity))
            {
                return IsCustomIdentity(characterIdentity)
                    ? LoadVanillaPrefab(FallbackVanillaCharacter)
                    : null;
            }

            GameObject exact = LoadVanillaPrefab((PlayableCharacters)characterIdentity);
            if (exact != null) return exact;
            // The fallback is identity 0 itself, so a missing identity-0 prefab returns null
            // instead of loading the same path again.
            return characterIdentity == 0 ? null
                : LoadVanillaPrefab(FallbackVanillaCharacter);
        }

        private static GameObject LoadVanillaPrefab(PlayableCharacters character)
        {
            // An empty path, or a loaded object without a PlayerController, both give null.
            string path = CharacterSelectController.GetCharacterPathFromIdentity(character);
            if (string.IsNullOrEmpty(path)) return null;
            GameObject candidate = BraveResources.Load(path, ".prefab") as GameObject;
            return candidate != null && candidate.GetComponent<PlayerController>() != null
                ? candidate : null;
        }
    }
}
