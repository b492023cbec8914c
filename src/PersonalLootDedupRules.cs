/*
 * Static rules for personal loot deduplication, with no shared state. Two switches sort pickup IDs
 * into fixed sets. ParseEquipmentIds turns a comma or whitespace separated ID list into a set of
 * integers. SelectCandidatePool picks the first non-empty list in a fixed order of preference.
 * ShouldRecordEncounterDifferentiator decides whether an encounter differentiator is recorded for
 * a pickup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EtgMultiplayer
{
    internal static class PersonalLootDedupRules
    {
        /// <summary>
        /// Pickup IDs compared by the two classifiers below: the first four are the stackable
        /// exact-copy passives, the last four the rat chest items.
        /// </summary>
        internal const int JunkId = 127;
        internal const int JunkTruthId = 148;
        internal const int GlassGuonStoneId = 565;
        internal const int GoldJunkId = 641;
        internal const int ElimentalerId = 626;
        internal const int PartiallyEatenCheeseId = 662;
        internal const int ResourcefulSackId = 663;
        internal const int RatBootsId = 667;

        /// <summary>
        /// True for exactly four IDs (127, 148, 565, 641) and false for every other value,
        /// including zero and negatives.
        /// </summary>
        internal static bool IsStackableExactCopyPassive(int pickupId)
        {
            switch (pickupId)
            {
                case JunkId:
                case JunkTruthId:
                case GlassGuonStoneId:
                case GoldJunkId:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for exactly four IDs (626, 662, 663, 667) and false for anything else.
        /// </summary>
        internal static bool IsRatChestExactCopyItem(int pickupId)
        {
            switch (pickupId)
            {
                case ElimentalerId:
                case PartiallyEatenCheeseId:
                case ResourcefulSackId:
                case RatBootsId:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds to the existing set without clearing it, so duplicates collapse. Null or empty
        /// text, or a null set, returns with nothing added. Example: " 12, abc,0 ,70000, 34" adds
        /// only 12 and 34, because "abc" fails to parse, 0 fails the &gt; 0 test and 70000 is above
        /// 65535.
        /// </summary>
        internal static void ParseEquipmentIds(string equipText, HashSet<int> destination)
        {
            if (string.IsNullOrEmpty(equipText) || destination == null) return;
            int length = equipText.Length;
            int index = 0;
            while (index < length)
            {
                // Skips any run of separators; a comma and any whitespace both count, so "1 2" and
                // "1,2" give the same two IDs.
                while (index < length && (equipText[index] == ',' || char.IsWhiteSpace(equipText[index])))
                    index++;
                if (index >= length) return;

                int tokenStart = index;
                // A token ends at the first comma or whitespace character.
                while (index < length && equipText[index] != ',' && !char.IsWhiteSpace(equipText[index]))
                    index++;
                int tokenEnd = index;
                while (tokenEnd > tokenStart && char.IsWhiteSpace(equipText[tokenEnd - 1]))
                    tokenEnd--;

                int itemId;
                // Accepts 1 through 65535 inclusive, so every stored ID fits in a ushort. The
                // invariant culture keeps parsing independent of locale; "+5" parses to 5, while
                // "-3" parses and is then rejected.
                if (tokenEnd > tokenStart && int.TryParse(
                        equipText.Substring(tokenStart, tokenEnd - tokenStart),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out itemId) && itemId > 0 && itemId <= ushort.MaxValue)
                    destination.Add(itemId);
            }
        }

        /// <summary>
        /// Returns the first argument that is non-null and non-empty, testing in parameter order.
        /// Example: an empty freshUnseenUnowned, a null freshUnowned and unseenUnowned = [5] return
        /// unseenUnowned. The last argument, pool, is returned as is even when null or empty. The
        /// list instance itself is returned, so changes the caller makes to it also change the
        /// source list.
        /// </summary>
        internal static List<int> SelectCandidatePool(
            List<int> freshUnseenUnowned,
            List<int> freshUnowned,
            List<int> unseenUnowned,
            List<int> unowned,
            List<int> freshPool,
            List<int> pool)
        {
            if (freshUnseenUnowned != null && freshUnseenUnowned.Count > 0) return freshUnseenUnowned;
            if (freshUnowned != null && freshUnowned.Count > 0) return freshUnowned;
            if (unseenUnowned != null && unseenUnowned.Count > 0) return unseenUnowned;
            if (unowned != null && unowned.Count > 0) return unowned;
            if (freshPool != null && freshPool.Count > 0) return freshPool;
            return pool;
        }

        /// <summary>
        /// Forwards to the six-argument overload with isStackablePassive set to false.
        /// </summary>
        internal static bool ShouldRecordEncounterDifferentiator(
            bool isEquipment, bool isSpice, bool isMasteryToken,
            bool ignoreDifferentiator, int currentDifferentiator)
        {
            return ShouldRecordEncounterDifferentiator(
                isEquipment, isSpice, isMasteryToken, false, ignoreDifferentiator, currentDifferentiator);
        }

        /// <summary>
        /// True only for equipment that is not a spice, not a mastery token, not a stackable
        /// passive and not ignored, and whose current differentiator is below 1. Example: an
        /// eligible item with differentiator 0 records; the same item with 1 does not.
        /// </summary>
        internal static bool ShouldRecordEncounterDifferentiator(
            bool isEquipment, bool isSpice, bool isMasteryToken,
            bool isStackablePassive, bool ignoreDifferentiator, int currentDifferentiator)
        {
            return isEquipment && !isSpice && !isMasteryToken && !isStackablePassive &&
                   !ignoreDifferentiator && currentDifferentiator < 1;
        }
    }
}
