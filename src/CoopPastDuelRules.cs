/*
 * Pure decision helpers for a duel among up to four player slots, with slots 0 to 3 held as bits
 * in a byte mask. The mask helpers convert between masks and slot arrays and ignore any bit or
 * slot outside that range. ChoosePair picks the two alive slots with the fewest recorded matches,
 * ChooseWinner settles a pair by who died, and EvaluateDuelBatchOutcome turns the alive mask left
 * after a batch into continue, winner, overtime or abort. The segment tests clip a segment against
 * an axis-aligned rectangle one axis at a time. No method keeps state between calls.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    public static class CoopPastDuelRules
    {
        /// <summary>
        /// Outcomes of one evaluated batch of duel events; EvaluateDuelBatchOutcome returns all of
        /// these except EnterTerminalCandidate.
        /// </summary>
        public enum DuelBatchDecision
        {
            ContinueFight,
            EnterTerminalCandidate,
            DeclareWinner,
            StartOvertime,
            AbortNoParticipants,
        }

        /// <summary>
        /// Counts the set bits first so the array is sized exactly, then fills it in ascending slot
        /// order; mask 0b1010 gives [1, 3], and bits 4 to 7 are ignored.
        /// </summary>
        public static int[] ConnectedSlots(byte mask)
        {
            int count = 0;
            int slot;
            for (slot = 0; slot < 4; slot++) if ((mask & (1 << slot)) != 0) count++;
            int[] result = new int[count];
            int index = 0;
            for (slot = 0; slot < 4; slot++) if ((mask & (1 << slot)) != 0) result[index++] = slot;
            return result;
        }

        /// <summary>
        /// Out-of-range slots are skipped and duplicates set the same bit again, so [0, 2, 2, 7]
        /// gives 0b0101; a null array gives 0.
        /// </summary>
        public static byte MaskOf(int[] slots)
        {
            byte result = 0;
            if (slots == null) return result;
            for (int index = 0; index < slots.Length; index++)
            {
                int slot = slots[index];
                if (slot >= 0 && slot <= 3) result = (byte)(result | (1 << slot));
            }
            return result;
        }

        /// <summary>
        /// Counts only the low four bits, so high bits in a mask never add participants.
        /// </summary>
        public static int BitCount(byte mask)
        {
            int count = 0;
            for (int slot = 0; slot < 4; slot++) if ((mask & (1 << slot)) != 0) count++;
            return count;
        }

        /// <summary>
        /// Picks the slot with the fewest matches, then the best remaining slot, with ties going to
        /// the lower slot; the output is in ascending order. matchCounts is indexed by slot number,
        /// so it must cover every valid slot listed. For alive [0,1,2,3] and counts [2,1,1,0], the
        /// first pass takes 3 and the second takes 1 over 2, giving slotA 1 and slotB 3.
        /// </summary>
        public static bool ChoosePair(int[] aliveSlots, int[] matchCounts, out int slotA, out int slotB)
        {
            slotA = -1;
            slotB = -1;
            if (aliveSlots == null || matchCounts == null) return false;
            int first = -1;
            for (int index = 0; index < aliveSlots.Length; index++)
            {
                int slot = aliveSlots[index];
                if (slot < 0 || slot > 3) continue;
                if (first < 0 || PairCandidateBefore(slot, first, matchCounts)) first = slot;
            }
            if (first < 0) return false;

            // A slot listed twice is skipped here when it equals first, so [2, 2] has no second
            // slot and returns false.
            int second = -1;
            for (int index = 0; index < aliveSlots.Length; index++)
            {
                int slot = aliveSlots[index];
                if (slot < 0 || slot > 3 || slot == first) continue;
                if (second < 0 || PairCandidateBefore(slot, second, matchCounts)) second = slot;
            }
            if (second < 0) return false;

            slotA = first < second ? first : second;
            slotB = first < second ? second : first;
            return true;
        }

        /// <summary>
        /// Strict ordering: fewer matches wins, and only an equal count falls back to the lower
        /// slot number.
        /// </summary>
        private static bool PairCandidateBefore(int slot, int current, int[] matchCounts)
        {
            int currentMatches = matchCounts[current];
            int candidateMatches = matchCounts[slot];
            return candidateMatches < currentMatches
                || (candidateMatches == currentMatches && slot < current);
        }

        /// <summary>
        /// Returns the survivor only when exactly one of the pair is dead; both alive, both dead, a
        /// negative slot or the same slot twice all give -1.
        /// </summary>
        public static int ChooseWinner(int slotA, int slotB, bool deadA, bool deadB, int lastAttacker, int lastTarget)
        {
            if (slotA < 0 || slotB < 0 || slotA == slotB) return -1;
            if (deadA && !deadB) return slotB;
            if (deadB && !deadA) return slotA;
            if (!deadA && !deadB) return -1;
            return -1;
        }

        // True when the finite segment starts inside or crosses an
        // axis-aligned rectangle.  Non-finite inputs are rejected because a
        // remote packet must never turn into an infinite swept query.
        public static bool SegmentHitsBox(float startX, float startY,
            float endX, float endY, float centerX, float centerY,
            float halfWidth, float halfHeight)
        {
            float ignored;
            return SegmentHitsBoxT(startX, startY, endX, endY,
                centerX, centerY, halfWidth, halfHeight, out ignored);
        }

        // Like SegmentHitsBox, but also reports the entry parameter t in [0, 1]
        // of the first contact: 0 when the start point is already inside the
        // rectangle, otherwise the Liang-Barsky entry time.  Non-finite inputs
        // are rejected (and hitT is left at positive infinity) exactly like the
        // ordinary query.
        public static bool SegmentHitsBoxT(float startX, float startY,
            float endX, float endY, float centerX, float centerY,
            float halfWidth, float halfHeight, out float hitT)
        {
            hitT = float.PositiveInfinity;
            if (!Finite(startX) || !Finite(startY) || !Finite(endX) || !Finite(endY) ||
                !Finite(centerX) || !Finite(centerY) ||
                !Finite(halfWidth) || !Finite(halfHeight) ||
                halfWidth < 0f || halfHeight < 0f)
                return false;

            // The rectangle edges are inclusive, so a start point exactly on an edge counts as
            // inside.
            float minX = centerX - halfWidth;
            float maxX = centerX + halfWidth;
            float minY = centerY - halfHeight;
            float maxY = centerY + halfHeight;
            if (InsideBox(startX, startY, minX, maxX, minY, maxY))
            {
                hitT = 0f;
                return true;
            }

            // near and far bound the overlap as fractions of the segment, starting as the whole
            // segment from 0 to 1; each axis can only shrink it.
            float near = 0f;
            float far = 1f;
            if (!ClipAxis(startX, endX, minX, maxX, ref near, ref far)) return false;
            if (!ClipAxis(startY, endY, minY, maxY, ref near, ref far)) return false;
            // Example: start (-2,0), end (2,0), box at the origin with half sizes 1: x gives 0.25
            // to 0.75, y is parallel and inside, so hitT is 0.25.
            if (near > far) return false;
            hitT = near < 0f ? 0f : near;
            return true;
        }

        public static bool IsSlotInMask(byte mask, int slot)
        {
            return slot >= 0 && slot <= 3 && (mask & (1 << slot)) != 0;
        }

        /// <summary>
        /// Out-of-range slots leave the mask unchanged; clearing a bit that is already clear is
        /// harmless.
        /// </summary>
        public static byte RemoveSlot(byte mask, int slot)
        {
            if (slot < 0 || slot > 3) return mask;
            return (byte)(mask & ~(1 << slot));
        }

        /// <summary>
        /// Returns -1 when none of the low four bits is set.
        /// </summary>
        public static int LowestSlot(byte mask)
        {
            for (int slot = 0; slot < 4; slot++) if ((mask & (1 << slot)) != 0) return slot;
            return -1;
        }

        public static bool ShouldSuppressNumberTwoTeamWipe(bool duelActive)
        {
            return duelActive;
        }

        /// <summary>
        /// Only Slot-independent flags are read by OrderSequentialPastQueue; Slot,
        /// CharacterIdentity and Scene pass through unchanged.
        /// </summary>
        public struct SequentialPastCandidate
        {
            public int Slot;
            public int CharacterIdentity;
            public bool HoldsPastBullet;
            public bool IsCoopPast;
            public bool IsGunslingerPast;
            public string Scene;
        }

        // Candidates holding the Past bullet keep their order, the first
        // coop Past is queued last, and every other candidate is dropped.
        public static SequentialPastCandidate[] OrderSequentialPastQueue(SequentialPastCandidate[] rawCandidates)
        {
            if (rawCandidates == null || rawCandidates.Length == 0)
                return new SequentialPastCandidate[0];
            List<SequentialPastCandidate> ordered = new List<SequentialPastCandidate>();
            bool hasWinner = false;
            SequentialPastCandidate winner = new SequentialPastCandidate();
            for (int index = 0; index < rawCandidates.Length; index++)
            {
                SequentialPastCandidate candidate = rawCandidates[index];
                // A coop Past entry never enters the bullet list, even when it also holds the
                // bullet, and coop entries after the first are dropped.
                if (candidate.IsCoopPast)
                {
                    if (!hasWinner)
                    {
                        hasWinner = true;
                        winner = candidate;
                    }
                    continue;
                }
                if (!candidate.HoldsPastBullet) continue;
                ordered.Add(candidate);
            }
            // Example: [A bullet, B coop, C no bullet, D bullet, E coop] becomes [A, D, B].
            if (hasWinner) ordered.Add(winner);
            return ordered.ToArray();
        }

        public static int ResolveBulletCoopPastFallbackGunId(bool isCoopPast,
            int characterIdentity, int currentGunCount,
            bool usingAlternateStartingGuns,
            int[] startingGunIds, int[] startingAlternateGunIds)
        {
            return -1;
        }

        public static DuelBatchDecision EvaluateDuelBatchOutcome(byte batchStartAliveMask,
            byte aliveAfterHitsAndLeavesMask, bool allRemainingDeparted,
            out int winnerSlot, out byte overtimeResetMask)
        {
            winnerSlot = -1;
            overtimeResetMask = 0;
            // Example: start 0b0111 and after 0b0100 leaves one slot, so slot 2 wins; after 0 with
            // start 0b0011 and no departures gives StartOvertime with reset mask 0b0011.
            int remaining = BitCount(aliveAfterHitsAndLeavesMask);
            if (remaining >= 2) return DuelBatchDecision.ContinueFight;
            if (remaining == 1)
            {
                winnerSlot = LowestSlot(aliveAfterHitsAndLeavesMask);
                return DuelBatchDecision.DeclareWinner;
            }
            // With nobody left, the batch aborts if everyone departed or nobody was alive at its
            // start; otherwise everyone alive at batch start is revived for overtime.
            if (allRemainingDeparted || BitCount(batchStartAliveMask) == 0)
                return DuelBatchDecision.AbortNoParticipants;

            overtimeResetMask = batchStartAliveMask;
            return DuelBatchDecision.StartOvertime;
        }

        /// <summary>
        /// A negative deadline means none is set, so the candidate never expires.
        /// </summary>
        public static bool TerminalCandidateExpired(float now, float hardDeadline)
        {
            return hardDeadline >= 0f && now >= hardDeadline;
        }

        // A connected speaker may release its own next line.  The host may
        // release it when the speaker is disconnected or after the fallback
        // wait has elapsed.
        public static bool CanAdvanceDialogue(int senderSlot, int speakerSlot,
            bool speakerConnected, float lineElapsedUnscaled,
            float hostFallbackSeconds)
        {
            // Slot 0 is treated as the host; any sender outside 0 to 3 is refused.
            if (senderSlot < 0 || senderSlot > 3) return false;
            if (speakerConnected && senderSlot == speakerSlot) return true;
            if (!speakerConnected && senderSlot == 0) return true;
            // When the speaker is connected and is not slot 0, slot 0 must still wait until the
            // unscaled line time reaches hostFallbackSeconds.
            return senderSlot == 0 && lineElapsedUnscaled >= hostFallbackSeconds;
        }

        public static bool ShouldGrantCultistAltCostume(bool isWinner, bool isCultistCharacter)
        {
            return isWinner && isCultistCharacter;
        }

        private static bool InsideBox(float positionX, float positionY,
            float minX, float maxX, float minY, float maxY)
        {
            return positionX >= minX && positionX <= maxX
                && positionY >= minY && positionY <= maxY;
        }

        /// <summary>
        /// Intersects one axis slab with the current [near, far] window. A movement below 0.000001
        /// counts as parallel: it hits only if the start lies within the slab, and the window is
        /// left alone.
        /// </summary>
        private static bool ClipAxis(float start, float end, float min, float max,
            ref float near, ref float far)
        {
            float distance = end - start;
            if (Math.Abs(distance) < 0.000001f) return start >= min && start <= max;
            float first = (min - start) / distance;
            float second = (max - start) / distance;
            // A negative direction gives the exit time first, so the two values are swapped to
            // keep entry before exit.
            if (first > second)
            {
                float swap = first;
                first = second;
                second = swap;
            }
            if (first > near) near = first;
            if (second < far) far = second;
            return near <= far;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
