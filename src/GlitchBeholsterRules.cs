/*
 * ShouldApply is true only for a client that has a beholster controller, in a room whose prototype
 * name equals RoomName under a case-sensitive ordinal comparison.
 */
using System;

namespace EtgMultiplayer
{
    public static class GlitchBeholsterRules
    {
        public const string RoomName = "DoubleBeholsterRoom01";
        public const string ShaderName = "Brave/Internal/Glitch";
        /// <summary>
        /// Null and empty names return false.
        /// </summary>
        public static bool IsGlitchRoomName(string prototypeRoomName)
        {
            return !string.IsNullOrEmpty(prototypeRoomName)
                && string.Equals(prototypeRoomName, RoomName,
                    StringComparison.Ordinal);
        }
        public static bool ShouldApply(bool isClient,
            bool hasBeholsterController, string prototypeRoomName)
        {
            return isClient && hasBeholsterController
                && IsGlitchRoomName(prototypeRoomName);
        }
    }
}
