/*
 * Host-side bookkeeping for one parallel punch-out session across up to four participant slots.
 * Begin marks the connected slots present, and ApplyReport records participants' progress and
 * final results. PruneDisconnected and ExpireTimedOut close slots that left or fell silent, so a
 * slot can finish without its own final report. BuildStatus gives a per-slot snapshot at any time.
 * ComputeTerminal folds all slots into one team outcome, best slot, key count and pooled reward
 * list. MarkSettled then deactivates the session, so later reports, prunes and expiries are
 * ignored until the next Begin or Reset.
 */
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // One participant slot's reported progress in a parallel punch-out session.
    public sealed class ParallelPunchoutSlotRecord
    {
        /// <summary>
        /// Index of this record in the owning state's array, fixed in the constructor; Reset leaves
        /// it alone.
        /// </summary>
        public byte Slot;
        /// <summary>
        /// True for slots Begin took into the session; reports, prunes and expiries only touch
        /// present slots.
        /// </summary>
        public bool Present;
        /// <summary>
        /// Set by the first accepted report of any kind, progress or final; AllReported checks it.
        /// </summary>
        public bool Reported;
        /// <summary>
        /// Set by a finished report, a prune or an expiry; once true, ApplyReport leaves the record
        /// unchanged.
        /// </summary>
        public bool Finished;
        public bool Skipped;
        /// <summary>
        /// 0 after Reset, 1 from Begin and progress reports, then 2 to 5 from StateCodeForOutcome,
        /// or 5 on prune or expiry.
        /// </summary>
        public byte StateCode;
        public MinigameOutcome Outcome;
        public byte Phase;
        /// <summary>
        /// Clamped to 0..100 by ApplyReport; Begin starts present slots at 100.
        /// </summary>
        public byte HealthPct;
        /// <summary>
        /// Clamped to 0..6; progress reports can only raise it, and a skipped finish zeroes it.
        /// </summary>
        public byte KeysDropped;
        // Set only by finished reports; skipped ones leave it null.
        public int[] Rewards;
        /// <summary>
        /// Seconds since this slot's last accepted report, advanced by ExpireTimedOut and reset to
        /// 0 by ApplyReport.
        /// </summary>
        public float ReportSilenceSeconds;
    }

    public sealed class ParallelPunchoutState
    {
        private byte sessionId;
        /// <summary>
        /// Bit i set means slot i is present; e.g. slots 0 and 2 give 0b0101 = 5.
        /// </summary>
        private byte participantMask;
        private bool active;
        /// <summary>
        /// Once set, ExpireTimedOut does nothing; Begin and Reset clear it.
        /// </summary>
        private bool settled;
        private float elapsedSeconds;
        /// <summary>
        /// Advances only after anyFinishedSeen is set, so it measures the wait since someone first
        /// finished by report.
        /// </summary>
        private float sinceFirstFinishSeconds;
        /// <summary>
        /// Set only by ApplyReport on a finished report; slots closed by prune or expiry do not
        /// start the post-finish clock.
        /// </summary>
        private bool anyFinishedSeen;
        /// <summary>
        /// Four records indexed by slot number, built once; Reset and Begin clear them in place
        /// rather than replacing them.
        /// </summary>
        private readonly ParallelPunchoutSlotRecord[] slots = new ParallelPunchoutSlotRecord[4];

        public ParallelPunchoutState()
        {
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = new ParallelPunchoutSlotRecord { Slot = (byte)i };
            }
        }

        public bool IsActive => active;
        public bool IsSettled => settled;
        public byte SessionId => sessionId;
        public byte ParticipantMask => participantMask;
        public float ElapsedSeconds => elapsedSeconds;

        public void Reset()
        {
            sessionId = 0;
            participantMask = 0;
            active = false;
            settled = false;
            elapsedSeconds = 0f;
            sinceFirstFinishSeconds = 0f;
            anyFinishedSeen = false;
            for (int i = 0; i < slots.Length; i++)
            {
                var record = slots[i];
                record.Present = false;
                record.Reported = false;
                record.Finished = false;
                record.Skipped = false;
                record.StateCode = 0;
                record.Outcome = MinigameOutcome.None;
                record.Phase = 0;
                record.HealthPct = 0;
                record.KeysDropped = 0;
                record.Rewards = null;
                record.ReportSilenceSeconds = 0f;
            }
        }

        // Begins a session for the connected participant slots. Returns false
        // and stays inactive if the set is unusable.
        public bool Begin(byte newSessionId, byte[] connectedSlots, int count)
        {
            // Session id 0 is refused, so 0 stays the value of an idle state.
            if (newSessionId == 0
                || connectedSlots == null
                || count <= 0
                || count > 4)
            {
                return false;
            }
            // Reset first so nothing from the previous session carries into this one.
            Reset();
            sessionId = newSessionId;
            for (int i = 0; i < count; i++)
            {
                byte slot = connectedSlots[i];
                // Out-of-range slot numbers are dropped silently; a repeated slot number just sets
                // the same bit again.
                if (slot >= 4)
                {
                    continue;
                }
                int bit = 1 << slot;
                participantMask |= (byte)bit;
                var record = slots[slot];
                record.Present = true;
                record.StateCode = 1;
                record.HealthPct = 100;
            }
            // Every listed slot was out of range, e.g. {4, 7}: undo the partial setup and stay
            // inactive.
            if (participantMask == 0)
            {
                Reset();
                return false;
            }
            active = true;
            return true;
        }

        /// <summary>
        /// True only while active and every present slot is finished, whether by report, prune or
        /// expiry; after MarkSettled it is false.
        /// </summary>
        public bool AllDone
        {
            get
            {
                if (!active || participantMask == 0)
                {
                    return false;
                }
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i].Present && !slots[i].Finished)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Like AllDone, but each present slot only needs one accepted report, progress reports
        /// included.
        /// </summary>
        public bool AllReported
        {
            get
            {
                if (!active || participantMask == 0)
                {
                    return false;
                }
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i].Present && !slots[i].Reported)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // Applies a participant's result to its slot. A result whose session,
        // slot or slot presence no longer apply is ignored. After a finish the
        // participant is frozen: a retransmitted or later result cannot rewrite it.
        public bool ApplyReport(byte slot, byte reportSessionId, bool finished,
            bool skipped, MinigameOutcome outcome, byte phase, byte healthPct,
            byte keys, int[] rewards)
        {
            // A report carrying another session's id, or one arriving after MarkSettled, is
            // rejected here.
            if (!active || reportSessionId != sessionId || slot >= 4)
            {
                return false;
            }
            var record = slots[slot];
            if (!record.Present)
            {
                return false;
            }
            // Returns true rather than false, so a repeated final report counts as accepted while
            // changing nothing.
            if (record.Finished)
            {
                return true;
            }
            record.Reported = true;
            // Any accepted report, progress or final, restarts this slot's silence timer used by
            // ExpireTimedOut.
            record.ReportSilenceSeconds = 0f;
            // Inputs are clamped before use: phase to 2, health to 100, keys to 6; e.g. health 250
            // becomes 100.
            byte boundedPhase = phase > 2 ? (byte)2 : phase;
            byte boundedHealth = healthPct > 100
                ? (byte)100 : healthPct;
            byte boundedKeys = keys > 6 ? (byte)6 : keys;
            if (!finished)
            {
                record.Phase = boundedPhase;
                record.HealthPct = boundedHealth;
                // During progress, keys only ratchet upward; e.g. reports of 3 then 2 leave 3.
                if (boundedKeys > record.KeysDropped)
                {
                    record.KeysDropped = boundedKeys;
                }
                record.StateCode = 1;
                return true;
            }
            record.Finished = true;
            record.Skipped = skipped;
            // An outcome whose numeric value is 0 is stored as Aborted, which gives state code 5.
            MinigameOutcome boundedOutcome = (byte)outcome == 0
                ? MinigameOutcome.Aborted : outcome;
            record.Outcome = boundedOutcome;
            record.StateCode = StateCodeForOutcome(boundedOutcome);
            record.Phase = boundedPhase;
            record.HealthPct = boundedHealth;
            // A skipped finish keeps no keys or rewards even if the report carried them. A played
            // finish replaces the earlier key maximum with the final value, which may be lower.
            record.KeysDropped = skipped ? (byte)0 : boundedKeys;
            record.Rewards = skipped ? null : SanitizeRewards(rewards);
            // The first finish starts the sinceFirstFinishSeconds clock used in ExpireTimedOut.
            if (!anyFinishedSeen)
            {
                anyFinishedSeen = true;
            }
            return true;
        }

        // Removes undone slots for participants that just left (host-observed).
        // Finished entries are not affected.
        public bool PruneDisconnected(byte connectedMask)
        {
            if (!active)
            {
                return false;
            }
            bool changed = false;
            for (int i = 0; i < slots.Length; i++)
            {
                var record = slots[i];
                // Bit i of connectedMask marks slot i as still connected; e.g. mask 0b0011 with
                // slot 2 present and unfinished closes slot 2.
                if (record.Present && !record.Finished && (connectedMask & (1 << i)) == 0)
                {
                    // Unlike expiry, a prune also zeroes health and keys, so with an Aborted
                    // outcome this slot can never be the best slot.
                    record.Finished = true;
                    record.Skipped = true;
                    record.Outcome = MinigameOutcome.Aborted;
                    record.StateCode = 5;
                    record.HealthPct = 0;
                    record.KeysDropped = 0;
                    record.Rewards = null;
                    changed = true;
                }
            }
            return changed;
        }

        // Advances host-side clocks and expires undone slots whose report silence
        // exceeds the total bound, or the wait bound once someone has finished.
        // Returns true if any slot expired.
        public bool ExpireTimedOut(float dt, float maxTotalSeconds, float maxWaitAfterFirstDoneSeconds)
        {
            if (!active || settled)
            {
                return false;
            }
            // A zero or negative dt leaves every clock unchanged, but the bounds below are still
            // re-checked.
            if (dt > 0f)
            {
                elapsedSeconds += dt;
                if (anyFinishedSeen)
                {
                    sinceFirstFinishSeconds += dt;
                }
            }
            bool changed = false;
            for (int i = 0; i < slots.Length; i++)
            {
                var record = slots[i];
                if (record.Present && !record.Finished)
                {
                    if (dt > 0f)
                    {
                        record.ReportSilenceSeconds += dt;
                    }
                    // A bound of 0 or less disables that check.
                    bool wallClockExpired = maxTotalSeconds > 0f
                        && record.ReportSilenceSeconds >= maxTotalSeconds;
                    // This slot's silence and the time since the first finish must both reach the
                    // wait bound. E.g. with a bound of 10, a slot silent 12 s only 6 s after the
                    // first finish stays open 4 more seconds.
                    bool teammateWaitExpired = anyFinishedSeen
                        && maxWaitAfterFirstDoneSeconds > 0f
                        && record.ReportSilenceSeconds >= maxWaitAfterFirstDoneSeconds
                        && sinceFirstFinishSeconds >= maxWaitAfterFirstDoneSeconds;
                    if (wallClockExpired || teammateWaitExpired)
                    {
                        // Expiry keeps the last reported health and keys, so an expired slot's
                        // keys still count in BuildStatus and ComputeTerminal.
                        record.Finished = true;
                        record.Skipped = true;
                        record.Outcome = MinigameOutcome.Aborted;
                        record.StateCode = 5;
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Clearing active makes ApplyReport, PruneDisconnected, ExpireTimedOut, AllDone and
        /// AllReported inert until Begin or Reset; BuildStatus and ComputeTerminal still read the
        /// records.
        /// </summary>
        public void MarkSettled()
        {
            settled = true;
            active = false;
        }

        // Current bounded per-slot picture of the session.
        public ParallelPunchoutStatus BuildStatus()
        {
            // Slots always holds four entries, with absent slots showing state 0 and zeroes, so
            // callers index it by slot number.
            var status = default(ParallelPunchoutStatus);
            status.SessionId = sessionId;
            status.ParticipantsMask = participantMask;
            status.Slots = new ParallelPunchoutSlotStatus[4];

            byte done = 0;
            byte bestKeys = 0;
            byte bestSlot = 255;
            int bestOutcomeRank = -1;
            for (int i = 0; i < slots.Length; i++)
            {
                var record = slots[i];
                status.Slots[i] = new ParallelPunchoutSlotStatus
                {
                    State = record.StateCode,
                    Phase = record.Phase,
                    HealthPct = record.HealthPct,
                    Keys = record.KeysDropped
                };
                // Only finished present slots enter DoneMask and the best-slot choice.
                if (record.Present && record.Finished)
                {
                    done |= (byte)(1 << i);
                    int outcomeRank = record.Outcome == MinigameOutcome.PunchoutWin ? 1 : 0;
                    // A candidate needs keys or a win. More keys beats fewer, a win breaks an
                    // equal-key tie, and full ties keep the lower slot. E.g. slot 0 lost with 3
                    // keys, slot 1 won with 3 and slot 2 won with 2: slot 1 is best.
                    if (record.KeysDropped > 0 || outcomeRank > 0)
                    {
                        if (bestSlot == 255
                            || record.KeysDropped > bestKeys
                            || (record.KeysDropped == bestKeys && outcomeRank > bestOutcomeRank))
                        {
                            bestKeys = record.KeysDropped;
                            bestOutcomeRank = outcomeRank;
                            bestSlot = (byte)i;
                        }
                    }
                }
            }
            status.DoneMask = done;
            status.BestKeys = bestKeys > 6
                ? (byte)6 : bestKeys;
            // 255 means no finished slot had keys or a win.
            status.BestSlot = bestSlot;
            return status;
        }

        // The one terminal outcome of the session.
        // Precedence: any participant win wins the team run; else any lose loses;
        // else any escape ends the run; else whatever is left is an abort.
        // Rewards start with the best slot's list; on a team win the other
        // winners' lists are added without duplicates.
        public ParallelPunchoutTerminal ComputeTerminal()
        {
            var terminal = default(ParallelPunchoutTerminal);
            terminal.SessionId = sessionId;
            terminal.ParticipantsMask = participantMask;

            bool anyWin = false;
            bool anyLose = false;
            bool anyEscape = false;
            byte done = 0;
            byte winMask = 0;
            byte bestKeys = 0;
            byte bestSlot = 255;
            int bestOutcomeRank = -1;
            for (int i = 0; i < slots.Length; i++)
            {
                var record = slots[i];
                // Unlike BuildStatus, being finished is not required below, so an unfinished
                // slot's progress-reported keys can also make it the best slot.
                if (!record.Present)
                {
                    continue;
                }
                if (record.Finished)
                {
                    done |= (byte)(1 << i);
                }
                int outcomeRank = 0;
                if (record.Outcome == MinigameOutcome.PunchoutWin)
                {
                    anyWin = true;
                    winMask |= (byte)(1 << i);
                    outcomeRank = 1;
                }
                else if (record.Outcome == MinigameOutcome.PunchoutLose)
                {
                    anyLose = true;
                }
                else if (record.Outcome == MinigameOutcome.PunchoutEscape)
                {
                    anyEscape = true;
                }
                if (record.KeysDropped > 0 || outcomeRank > 0)
                {
                    if (bestSlot == 255
                        || record.KeysDropped > bestKeys
                        || (record.KeysDropped == bestKeys && outcomeRank > bestOutcomeRank))
                    {
                        bestKeys = record.KeysDropped;
                        bestOutcomeRank = outcomeRank;
                        bestSlot = (byte)i;
                    }
                }
            }
            // E.g. outcomes Lose, Escape and Win give Win; Escape and Aborted give Escape.
            if (anyWin)
            {
                terminal.TeamOutcome = MinigameOutcome.PunchoutWin;
            }
            else if (anyLose)
            {
                terminal.TeamOutcome = MinigameOutcome.PunchoutLose;
            }
            else if (anyEscape)
            {
                terminal.TeamOutcome = MinigameOutcome.PunchoutEscape;
            }
            else
            {
                terminal.TeamOutcome = MinigameOutcome.Aborted;
            }
            terminal.WinnerSlot = bestSlot;
            terminal.TeamKeys = bestKeys > 6
                ? (byte)6 : bestKeys;
            terminal.DoneMask = done;
            terminal.WinMask = winMask;
            // Flags is 1 for a team win, 2 for a team loss, and stays 0 otherwise.
            if (terminal.TeamOutcome == MinigameOutcome.PunchoutWin)
            {
                terminal.Flags = 1;
            }
            else if (terminal.TeamOutcome == MinigameOutcome.PunchoutLose)
            {
                terminal.Flags = 2;
            }
            // A win always produces a best slot, so a best slot of 255 means no win and an empty
            // pool.
            terminal.Rewards = BuildPooledRewards(bestSlot, anyWin);
            return terminal;
        }

        // The best slot's rewards first (up to eight), then, while fewer than
        // four are pooled, the other winners' rewards without duplicates. At
        // most three glass hearts in total.
        private int[] BuildPooledRewards(byte bestSlot, bool anyWin)
        {
            var pooled = new List<int>();
            int glassCount = 0;
            // A best slot of 255 fails this test, so no slot is read.
            if (bestSlot < slots.Length)
            {
                // Duplicates within the best slot's own list are kept; only ids added later are
                // checked for duplicates.
                AppendSlotRewards(slots[bestSlot].Rewards, pooled, 8, false, ref glassCount);
            }
            // Other winners add only while fewer than four ids are pooled; e.g. best slot {10, 11}
            // plus another winner's {11, 12, 13} gives {10, 11, 12, 13}.
            if (anyWin && pooled.Count < 4)
            {
                for (int i = 0; i < slots.Length && pooled.Count < 4; i++)
                {
                    if (i == bestSlot || !slots[i].Present || slots[i].Outcome != MinigameOutcome.PunchoutWin)
                    {
                        continue;
                    }
                    // glassCount carries over between calls, so the three-entry cap spans the
                    // whole pool.
                    AppendSlotRewards(slots[i].Rewards, pooled, 4, true, ref glassCount);
                }
            }
            return pooled.ToArray();
        }

        private static void AppendSlotRewards(int[] source, List<int> dest, int maxTotal, bool skipDuplicates, ref int glassCount)
        {
            if (source == null)
            {
                return;
            }
            // maxTotal bounds the destination's total size, not the number taken from this source.
            for (int i = 0; i < source.Length && dest.Count < maxTotal; i++)
            {
                int id = source[i];
                if (id < 0)
                {
                    continue;
                }
                // The counter is raised before the duplicate check, so a 565 skipped as a
                // duplicate still uses up one of the three.
                if (id == 565)
                {
                    if (glassCount >= 3)
                    {
                        continue;
                    }
                    glassCount++;
                }
                if (skipDuplicates && dest.Contains(id))
                {
                    continue;
                }
                dest.Add(id);
            }
        }

        private static int[] SanitizeRewards(int[] rewards)
        {
            // Null or empty input gives null, while input holding only negative ids gives an empty
            // array.
            if (rewards == null || rewards.Length == 0)
            {
                return null;
            }
            var kept = new List<int>();
            int glassCount = 0;
            // Keeps the first eight accepted ids in order, dropping negatives and any 565 beyond
            // the third.
            for (int i = 0; i < rewards.Length && kept.Count < 8; i++)
            {
                int id = rewards[i];
                if (id < 0)
                {
                    continue;
                }
                if (id == 565)
                {
                    if (glassCount >= 3)
                    {
                        continue;
                    }
                    glassCount++;
                }
                kept.Add(id);
            }
            return kept.ToArray();
        }

        /// <summary>
        /// Aborted, None and any other value map to 5, the same code that prune and expiry write.
        /// </summary>
        private static byte StateCodeForOutcome(MinigameOutcome outcome)
        {
            switch (outcome)
            {
                case MinigameOutcome.PunchoutWin:
                    return 2;
                case MinigameOutcome.PunchoutLose:
                    return 3;
                case MinigameOutcome.PunchoutEscape:
                    return 4;
                default:
                    return 5;
            }
        }
    }
}
