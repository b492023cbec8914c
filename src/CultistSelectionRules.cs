/*
 * Holds decision helpers and fixed names for the online Cultist selection. The constants give the
 * prefab path, the idle animation, the PlayMaker state names and the dialogue keys. The methods
 * turn session and scene flags into yes-or-no answers, and every predicate that takes a local-coop
 * flag returns false when that flag is set. ComputeSortedInsertIndex places a new selection entry
 * by x position and shifts the selected index so it still points at the same entry.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Scene-independent rules for the online Cultist character selection.
    /// </summary>
    internal static class CultistSelectionRules
    {
        internal const int CoopCultistCharacterId = (int)PlayableCharacters.CoopCultist;
        internal const string CultistPrefabPath = "PlayerCoopCultist";
        internal const string CultistIdleAnimation = "idle_twohands";
        /// <summary>
        /// These names are compared with == against FSM state names, so they must match exactly,
        /// including case and spaces.
        /// </summary>
        internal const string CultistFsmSittingState = "Sitting Around";
        internal const string CultistFsmTestState = "Test PS4 Controller";
        internal const string CultistFsmSwitchboardState = "Mode Switchboard";
        internal const string CultistFsmFirstSpeechState = "First Speech";
        internal const string CultistFsmChangeState = "Do Character Change";

        internal const string CultistOldDialogueKey = "#CHARACTER_SELECT_COOP_START";
        internal const string CultistNewDialogueKey = "#CHARACTER_SELECT_CHANGE_QUESTION";

        internal const float CultistOverheadOffsetY = 2.25f;

        /// <summary>
        /// Ordinal, case-sensitive match; null returns false.
        /// </summary>
        internal static bool IsCultistPrefabPath(string prefabPath)
        {
            return string.Equals(prefabPath, CultistPrefabPath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Enabled by any online role or a started session, but never in local coop. For example,
        /// hosting true with isLocalCoop true gives false.
        /// </summary>
        internal static bool ShouldEnableOnlineCultistSelection(
            bool hosting,
            bool isClient,
            bool sessionStarted,
            bool isLocalCoop)
        {
            return (hosting || isClient || sessionStarted) && !isLocalCoop;
        }

        internal static bool ShouldPrepareCultistForRecovery(byte characterIdentity, bool isLocalCoop)
        {
            return characterIdentity == (byte)PlayableCharacters.CoopCultist && !isLocalCoop;
        }

        internal static bool ShouldSuppressRandomStartingEquipment(bool isCultist, bool isLocalCoop)
        {
            return isCultist && !isLocalCoop;
        }

        internal static bool ShouldPreserveLastPlayedCharacter(int characterIdentity)
        {
            return characterIdentity == (int)PlayableCharacters.CoopCultist;
        }

        /// <summary>
        /// True only when the NPC is active, the target is the Cultist, every blocking condition is
        /// clear and a primary player exists. Each guard returns false on its own, so their order
        /// does not change the answer.
        /// </summary>
        internal static bool ShouldResetCultistCostumeSwapper(
            int targetCharacterId,
            bool isActive,
            bool isLocalCoop,
            bool isReturningToBreach,
            bool isSelectingCharacter,
            bool isLoadingLevel,
            bool hasPrimaryPlayer)
        {
            if (!isActive) return false;
            if (targetCharacterId != CoopCultistCharacterId) return false;
            if (isLocalCoop) return false;
            if (isReturningToBreach) return false;
            if (isSelectingCharacter) return false;
            if (isLoadingLevel) return false;
            return hasPrimaryPlayer;
        }

        internal static bool ShouldBlockSoloStandaloneCultistCoopPast(
            int shotCharacterId,
            bool sessionStarted,
            bool isLocalCoop,
            bool hasSecondaryPlayer)
        {
            // True only for the Cultist with no started session, no local coop and no secondary
            // player.
            return shotCharacterId == CoopCultistCharacterId && !sessionStarted && !isLocalCoop && !hasSecondaryPlayer;
        }

        /// <summary>
        /// Returns the first index whose x is greater than newX, or the count when none is, which
        /// keeps an ascending list ascending. Entries with equal x keep the new one after them.
        /// currentSelected moves up by one when it sits at or after the insert point. Example:
        /// positions 1, 3, 5 and newX 4 give index 2; a selection of 2 becomes 3, and a selection
        /// of 1 stays. An empty list gives 0.
        /// </summary>
        internal static int ComputeSortedInsertIndex(
            IList<float> existingXPositions,
            float newX,
            ref int currentSelected)
        {
            int insertIndex = existingXPositions.Count;
            for (int i = 0; i < existingXPositions.Count; i++)
            {
                if (newX < existingXPositions[i])
                {
                    insertIndex = i;
                    break;
                }
            }
            if (currentSelected >= insertIndex)
            {
                currentSelected++;
            }
            return insertIndex;
        }
    }
}
