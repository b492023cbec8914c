namespace EtgMultiplayer
{
    /// <summary>
    /// Co-op decisions for NPC interactions, the foyer and room events. Every method reads only
    /// its arguments and touches no game state.
    /// </summary>
    internal static class NpcCoopRules
    {
        /// <summary>
        /// Open shrine and doctor leases are closed before a warp only for the primary player in a
        /// session, outside a boss-boarding bridge, when the warp leaves the current room.
        /// </summary>
        internal static bool ShouldCleanupBeforeLocalWarp(bool sessionStarted, bool isPrimaryPlayer,
            bool bossBoardingBridge, bool roomChange)
        {
            return sessionStarted && isPrimaryPlayer && !bossBoardingBridge && roomChange;
        }

        /// <summary>
        /// In a session a shrine conversation stops once its shrine is gone, the player may no
        /// longer use NPCs locally, or a boss boarding holds the party.
        /// </summary>
        internal static bool ShouldAbortShrineConversation(bool sessionStarted, bool locallyEligible,
            bool bossBoardingBlocks, bool shrineValid)
        {
            return sessionStarted && (!shrineValid || !locallyEligible || bossBoardingBlocks);
        }

        /// <summary>
        /// Like a shrine conversation, but once the tent's native smash has taken effect the
        /// routine is left to finish, unless the tent itself is gone.
        /// </summary>
        internal static bool ShouldAbortDoctorSmash(bool sessionStarted, bool locallyEligible,
            bool bossBoardingBlocks, bool tentValid, bool nativeSmashDone)
        {
            if (!sessionStarted) return false;
            if (!tentValid) return true;
            if (nativeSmashDone) return false;
            return !locallyEligible || bossBoardingBlocks;
        }

        /// <summary>Outside a session every interaction runs; in one, only a local-authority player's.</summary>
        internal static bool ShouldAllowLocalNpcInteract(bool sessionStarted, bool canUseLocalNpc)
        {
            return !sessionStarted || canUseLocalNpc;
        }

        /// <summary>
        /// Any network role switches off the foyer's co-op cultist flag; local couch co-op keeps
        /// it.
        /// </summary>
        internal static bool ShouldDisableLocalCoopCultist(bool hosting, bool isClient, bool sessionStarted,
            bool isCoopCharacter, bool localCoopMode)
        {
            return isCoopCharacter && (hosting || isClient || sessionStarted) && !localCoopMode;
        }

        /// <summary>
        /// While in an online room no PlayMaker action may change the local co-op mode, whether it
        /// tests, enables or disables it.
        /// </summary>
        internal static bool ShouldBlockChangeCoopMode(bool hosting, bool isClient, bool sessionStarted,
            bool isTestCoopValid, bool targetCoopMode)
        {
            return hosting || isClient || sessionStarted;
        }

        /// <summary>
        /// A room first revealed on the map without being entered counts as visited for the lost
        /// adventurer, in a session only.
        /// </summary>
        internal static bool ShouldFireLostAdventurerRoomVisited(bool sessionStarted, bool newlyRevealed,
            bool isUnvisited)
        {
            return sessionStarted && newlyRevealed && isUnvisited;
        }

        /// <summary>
        /// The gunsling target counts as cleared once someone saw or explored it and it has no
        /// room-clear enemies left.
        /// </summary>
        internal static bool IsGunslingTargetAlreadyCleared(bool visited, bool explored, bool activeEnemies)
        {
            return (visited || explored) && !activeEnemies;
        }

        /// <summary>Room events made up for a remote room do not reach NPCs.</summary>
        internal static bool ShouldSuppressSyntheticNpcRoomEvent(bool sessionStarted, bool syntheticRemoteEvent)
        {
            return sessionStarted && syntheticRemoteEvent;
        }

        internal static bool ShouldAllowLocalShopForceSteal(bool sessionStarted, bool canUseLocalNpc)
        {
            return !sessionStarted || canUseLocalNpc;
        }

        /// <summary>
        /// A triggered Winchester camera is released when its manipulator is destroyed, so a
        /// session never keeps a locked camera.
        /// </summary>
        internal static bool ShouldReleaseWinchesterCameraOnDestroy(bool sessionStarted, bool triggered)
        {
            return sessionStarted && triggered;
        }

        /// <summary>
        /// A client in the foyer never pays Hegemony Credits for a step that leads to the Boss
        /// Rush elevator; the host starts it.
        /// </summary>
        internal static bool ShouldBlockClientBossRushPayment(bool isClient, bool inFoyer, bool hegemonyCurrency,
            bool leadsToBossRushActivation)
        {
            return isClient && inFoyer && hegemonyCurrency && leadsToBossRushActivation;
        }

        internal static bool ShouldBlockClientActivateBossRush(bool isClient, bool inFoyer)
        {
            return isClient && inFoyer;
        }
    }
}
