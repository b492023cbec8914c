namespace EtgMultiplayer
{
    /// <summary>
    /// Co-op decisions for the minimap and teleporters. Every method reads only its arguments and
    /// touches no game state.
    /// </summary>
    internal static class MinimapCoopRules
    {
        /// <summary>
        /// A teleporter may be activated for a teammate's room once the local player saw the room,
        /// or once a teammate explored it and it shows on the local map.
        /// </summary>
        internal static bool IsRoomEligibleForTeammateTeleporter(bool visited, bool revealedOnMap, bool partyExplored)
        {
            return visited || (revealedOnMap && partyExplored);
        }

        /// <summary>
        /// A peer's marker is tracked on the same floor, and through a floor mismatch shorter than
        /// the grace period (a transition still in flight).
        /// </summary>
        internal static bool ShouldTrackRemoteMinimapOnFloor(bool sameFloor, float mismatchSeconds, float graceSeconds)
        {
            return sameFloor || mismatchSeconds < graceSeconds;
        }

        internal static bool ShouldShowRemoteMinimapMarker(bool presentationVisible, bool roomPreventsMinimapUpdates)
        {
            return presentationVisible && !roomPreventsMinimapUpdates;
        }

        /// <summary>
        /// A boss intro's minimap hold is abandoned once the intro no longer runs, the session
        /// ended, a level is loading or the party is back in the foyer.
        /// </summary>
        internal static bool ShouldReleaseAbandonedBossIntroMinimap(bool holdActive, bool bossIntroRunning,
            bool sessionStarted, bool loadingLevel, bool inFoyer)
        {
            return holdActive && (!bossIntroRunning || !sessionStarted || loadingLevel || inFoyer);
        }

        /// <summary>
        /// The camera base is replaced when the native one is invalid, or in a session while the
        /// local player is downed.
        /// </summary>
        internal static bool ShouldFallbackMinimapCameraBasePosition(bool sessionStarted, bool localDowned, bool invalid)
        {
            return invalid || (sessionStarted && localDowned);
        }

        /// <summary>
        /// In a session a reveal counts as the current room only for the local player's room;
        /// outside one the native flag stands.
        /// </summary>
        internal static bool ResolveRevealIsCurrentRoom(bool sessionStarted, bool nativeIsCurrentRoom, bool isRoomOfLocalPlayer)
        {
            return sessionStarted ? nativeIsCurrentRoom && isRoomOfLocalPlayer : nativeIsCurrentRoom;
        }

        /// <summary>
        /// A room a teammate explored is painted on the local map while it is still obscured here,
        /// unless it is the local player's room or a secret room.
        /// </summary>
        internal static bool ShouldPaintPartyExploredObscuredRoom(bool sessionStarted, bool partyExplored,
            bool isRoomOfLocalPlayer, bool obscured, bool secretRoom)
        {
            return sessionStarted && partyExplored && !isRoomOfLocalPlayer && obscured && !secretRoom;
        }

        /// <summary>
        /// On a client, a room the host reports sealed or holding enemies blocks a teleport into
        /// it; without received state nothing is blocked.
        /// </summary>
        internal static bool ShouldBlockClientRemoteTeleporterByNetworkState(bool isClient, bool hasNetworkState,
            bool sealedOrOccupied, int enemies)
        {
            return isClient && hasNetworkState && (sealedOrOccupied || enemies > 0);
        }
    }
}
