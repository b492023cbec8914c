/*
 * Builds and parses the fixed-offset byte frames of message 249 that carry minigame authority: a
 * full state snapshot, a player's button action, a terminal result, and the four parallel punchout
 * frames (start, per-player report, combined status and team terminal). Every builder starts from
 * Header, which allocates the frame at its exact length, so any byte the builder does not write,
 * reserved ones included, stays zero. Readers index straight into the array and check no bounds,
 * so a received frame must first pass Valid or ValidSlice with the expected revision. All reward
 * lists share one encoding, written by WriteRewards, capped by RewardCount and checked by
 * RewardsValid.
 */
using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Message 249, the minigame authority packets. A 16-byte header: magic at 0, message at 4,
    /// zero at 5, connected-slot mask at 6 (state frames only), revision at 7, sequence at 8, kind
    /// at 12, frame (MinigameFrame) at 13, zeros at 14-15. From 16 each frame has its own fixed
    /// fields; reward lists are a count byte and that many wire pickup ids (i32).
    /// State:     phase, controller, spectators, room x, room y, round, width u16, height u16, the
    ///            player, opponent and timer floats, then the punchout snapshot.
    /// Action:    slot, buttons (bits 0-6, nonzero), round, a zero byte.
    /// Terminal:  outcome, winner (255 none), controller, spectators, keys, reward count, rewards.
    /// Parallel start:    session, participant mask, flags, a zero byte.
    /// Parallel report:   session, slot, flags, outcome, phase, health %, keys, reward count, rewards.
    /// Parallel status:   session, participants, done mask, best keys, best slot, slot count (4),
    ///                    then per slot state, phase, health %, keys.
    /// Parallel terminal: session, participants, team outcome, winner, team keys, done mask, win
    ///                    mask, flags, reward count, rewards.
    /// </summary>
    public static class MinigameAuthorityWire
    {
        public const byte Message = 249;
        public const int HeaderSize = 16;
        /// <summary>
        /// Cap on reward ids per frame. Builders drop any ids beyond this, and the validator
        /// rejects a larger count byte.
        /// </summary>
        public const int MaxRewards = 8;
        /// <summary>
        /// Bytes per sprite part: u32 collection at 0, u16 sprite at 4, flags at 6, byte 7 left
        /// zero, then eight floats filling 8 to 39.
        /// </summary>
        public const int PartSize = 40;
        /// <summary>
        /// State fields fill bytes 16-37 (six bytes, two u16 sizes and three floats), so the player
        /// part starts at 38.
        /// </summary>
        public const int StatePlayerOffset = 38;
        /// <summary>
        /// 38 + 2*40 + 20 = 138 bytes. The last 20 are the snapshot's ten byte fields, two zero
        /// bytes and the two hide floats.
        /// </summary>
        public const int StateSize = StatePlayerOffset + 2 * PartSize + 20;
        public const int ActionSize = 20;
        /// <summary>
        /// The terminal reward count sits at 21 and the ids start at 22, so a terminal frame is 22
        /// + 4*count bytes, e.g. 34 for three rewards.
        /// </summary>
        public const int TerminalRewardsOffset = 22;
        public const int ParallelStartSize = 20;
        /// <summary>
        /// The report's count byte is at 23 and its ids start at 24.
        /// </summary>
        public const int ParallelReportRewardsOffset = 24;
        public const int ParallelStatusSlots = 4;
        /// <summary>
        /// 22 fixed bytes plus four bytes per slot: 22 + 16 = 38.
        /// </summary>
        public const int ParallelStatusSize = 22 + 4 * ParallelStatusSlots;
        /// <summary>
        /// The parallel terminal's count byte is at 24 and its ids start at 25.
        /// </summary>
        public const int ParallelTerminalRewardsOffset = 25;
        /// <summary>
        /// Marks an absent slot in the controller, winner and best-slot fields. The validator
        /// accepts it only where it calls SlotOrNone.
        /// </summary>
        public const byte NoSlot = 255;
        private const uint PacketMagic = 1296520261u;

        /// <summary>
        /// Sizes the array to the final frame length, so header bytes 5, 6, 14 and 15 and any field
        /// a builder skips come out zero, which ValidSlice requires of the reserved bytes.
        /// </summary>
        private static byte[] Header(int size, uint sequence, byte revision, MinigameKind kind, MinigameFrame frame)
        {
            byte[] data = new byte[size];
            BitConverter.GetBytes(PacketMagic).CopyTo(data, 0);
            data[4] = Message;
            data[7] = revision;
            BitConverter.GetBytes(sequence).CopyTo(data, 8);
            data[12] = (byte)kind;
            data[13] = (byte)frame;
            return data;
        }

        private static int RewardCount(int[] rewards)
        {
            // Null counts as no rewards. Ten ids give 8, so builders size for eight and write only
            // the first eight.
            return rewards == null ? 0 : Math.Min(rewards.Length, MaxRewards);
        }

        /// <summary>
        /// The array must already be at least countOffset + 1 + 4*RewardCount long; every builder
        /// ensures this by sizing its header from the same RewardCount.
        /// </summary>
        private static void WriteRewards(byte[] data, int countOffset, int[] rewards)
        {
            int count = RewardCount(rewards);
            data[countOffset] = (byte)count;
            for (int i = 0; i < count; i++)
                BitConverter.GetBytes(rewards[i]).CopyTo(data, countOffset + 1 + i * 4);
        }

        /// <summary>
        /// Checks no length and trusts the count byte, so it is only sound after RewardsValid has
        /// matched the frame length to that count. An empty list reads back as null, not as an
        /// empty array.
        /// </summary>
        private static int[] ReadRewardsAt(byte[] data, int countOffset)
        {
            int count = data[countOffset];
            if (count == 0) return null;
            int[] rewards = new int[count];
            for (int i = 0; i < count; i++) rewards[i] = BitConverter.ToInt32(data, countOffset + 1 + i * 4);
            return rewards;
        }

        public static byte[] BuildState(uint sequence, byte revision, MinigameKind kind, byte phase, byte controllerSlot,
            byte spectatorMask, byte round, byte connectedMask, byte roomX, byte roomY, ushort width, ushort height,
            float playerHealth, float opponentHealth, float timer, MinigamePunchoutSnapshot view)
        {
            byte[] data = Header(StateSize, sequence, revision, kind, MinigameFrame.State);
            // Byte 6 is written only here; every other frame must leave it zero to pass
            // ValidSlice.
            data[6] = connectedMask;
            data[16] = phase; data[17] = controllerSlot; data[18] = spectatorMask;
            data[19] = roomX; data[20] = roomY; data[21] = round;
            BitConverter.GetBytes(width).CopyTo(data, 22);
            BitConverter.GetBytes(height).CopyTo(data, 24);
            // Health and timer come from the parameters, not from view, yet ReadSnapshot fills the
            // snapshot's PlayerHealth, OpponentHealth and Timer from these same offsets 26, 30 and
            // 34.
            BitConverter.GetBytes(playerHealth).CopyTo(data, 26);
            BitConverter.GetBytes(opponentHealth).CopyTo(data, 30);
            BitConverter.GetBytes(timer).CopyTo(data, 34);
            WritePart(data, StatePlayerOffset, view.Player);
            WritePart(data, StatePlayerOffset + PartSize, view.Opponent);
            int o = StatePlayerOffset + 2 * PartSize;
            data[o] = view.PlayerId; data[o + 1] = view.PlayerStars; data[o + 2] = view.PlayerVisible;
            data[o + 3] = view.OpponentPhase; data[o + 4] = view.OpponentVisible; data[o + 5] = view.HudVisible;
            data[o + 6] = view.TimerMinuteTens; data[o + 7] = view.TimerMinuteOnes;
            data[o + 8] = view.TimerSecondTens; data[o + 9] = view.TimerSecondOnes;
            // Bytes o+10 and o+11 stay zero, so the two floats sit at o+12 and o+16 and the frame
            // ends exactly at StateSize.
            BitConverter.GetBytes(view.HideUi).CopyTo(data, o + 12);
            BitConverter.GetBytes(view.HideControls).CopyTo(data, o + 16);
            return data;
        }

        private static void WritePart(byte[] data, int o, MinigamePunchoutPart part)
        {
            BitConverter.GetBytes(part.Collection).CopyTo(data, o);
            BitConverter.GetBytes(part.Sprite).CopyTo(data, o + 4);
            data[o + 6] = part.Flags;
            // The order of these floats fixes their offsets 8, 12 up to 36, and it must match
            // ReadPart and the finiteness loop in ValidSlice.
            float[] values = { part.X, part.Y, part.Z, part.Angle, part.ScaleX, part.ScaleY, part.Height, part.ClipTime };
            for (int i = 0; i < values.Length; i++) BitConverter.GetBytes(values[i]).CopyTo(data, o + 8 + i * 4);
        }

        private static MinigamePunchoutPart ReadPart(byte[] data, int o)
        {
            // Mirrors WritePart field for field and skips byte o+7.
            return new MinigamePunchoutPart
            {
                Collection = BitConverter.ToUInt32(data, o), Sprite = BitConverter.ToUInt16(data, o + 4), Flags = data[o + 6],
                X = BitConverter.ToSingle(data, o + 8), Y = BitConverter.ToSingle(data, o + 12), Z = BitConverter.ToSingle(data, o + 16),
                Angle = BitConverter.ToSingle(data, o + 20), ScaleX = BitConverter.ToSingle(data, o + 24),
                ScaleY = BitConverter.ToSingle(data, o + 28), Height = BitConverter.ToSingle(data, o + 32),
                ClipTime = BitConverter.ToSingle(data, o + 36)
            };
        }

        /// <summary>The punchout view of a state frame that passed Valid.</summary>
        public static MinigamePunchoutSnapshot ReadSnapshot(byte[] data)
        {
            // The snapshot tail starts at 38 + 80 = 118.
            int o = StatePlayerOffset + 2 * PartSize;
            return new MinigamePunchoutSnapshot
            {
                Player = ReadPart(data, StatePlayerOffset), Opponent = ReadPart(data, StatePlayerOffset + PartSize),
                PlayerHealth = BitConverter.ToSingle(data, 26), OpponentHealth = BitConverter.ToSingle(data, 30),
                Timer = BitConverter.ToSingle(data, 34),
                PlayerId = data[o], PlayerStars = data[o + 1], PlayerVisible = data[o + 2],
                OpponentPhase = data[o + 3], OpponentVisible = data[o + 4], HudVisible = data[o + 5],
                TimerMinuteTens = data[o + 6], TimerMinuteOnes = data[o + 7],
                TimerSecondTens = data[o + 8], TimerSecondOnes = data[o + 9],
                HideUi = BitConverter.ToSingle(data, o + 12), HideControls = BitConverter.ToSingle(data, o + 16)
            };
        }

        public static byte[] BuildAction(uint sequence, byte revision, MinigameKind kind, byte slot, byte buttons, byte round)
        {
            // Byte 19 stays zero, which ValidSlice requires along with a slot of 0-3 and buttons
            // of 1-127.
            byte[] data = Header(ActionSize, sequence, revision, kind, MinigameFrame.Action);
            data[16] = slot; data[17] = buttons; data[18] = round;
            return data;
        }

        public static byte[] BuildTerminal(uint sequence, byte revision, MinigameKind kind, MinigameOutcome outcome,
            byte winnerSlot, byte controllerSlot, byte spectatorMask, byte keys, int[] rewards)
        {
            // The length follows the reward count. Ten rewards give 22 + 4*8 = 54 bytes with a
            // count byte of 8, and RewardsValid later demands exactly this length.
            byte[] data = Header(TerminalRewardsOffset + 4 * RewardCount(rewards), sequence, revision, kind, MinigameFrame.Terminal);
            data[16] = (byte)outcome; data[17] = winnerSlot; data[18] = controllerSlot;
            data[19] = spectatorMask; data[20] = keys;
            WriteRewards(data, 21, rewards);
            return data;
        }

        /// <summary>The reward ids of a terminal frame (count is its byte 21); null for none.</summary>
        public static int[] ReadRewards(byte[] data, int count)
        {
            // Unlike ReadRewardsAt, this checks count and length itself and returns null on any
            // mismatch or a count of 0. It always reads from TerminalRewardsOffset, so it fits
            // terminal frames only.
            if (data == null || count <= 0 || count > MaxRewards || data.Length < TerminalRewardsOffset + 4 * count) return null;
            int[] rewards = new int[count];
            for (int i = 0; i < count; i++) rewards[i] = BitConverter.ToInt32(data, TerminalRewardsOffset + i * 4);
            return rewards;
        }

        public static byte[] BuildParallelStart(uint sequence, byte revision, byte session, byte participantMask, byte flags)
        {
            // Parallel frames always carry the punchout kind, whatever the caller is doing.
            byte[] data = Header(ParallelStartSize, sequence, revision, MinigameKind.Punchout, MinigameFrame.ParallelStart);
            data[16] = session; data[17] = participantMask; data[18] = flags;
            return data;
        }

        public static void ReadParallelStart(byte[] data, out byte session, out byte participantMask, out byte flags)
        {
            // Reads raw bytes with no checks, so call it only on a frame that ValidSlice accepted.
            session = data[16]; participantMask = data[17]; flags = data[18];
        }

        public static byte[] BuildParallelReport(uint sequence, byte revision, ParallelPunchoutReport report)
        {
            byte[] data = Header(ParallelReportRewardsOffset + 4 * RewardCount(report.Rewards), sequence, revision,
                MinigameKind.Punchout, MinigameFrame.ParallelReport);
            data[16] = report.SessionId; data[17] = report.Slot; data[18] = report.Flags;
            data[19] = (byte)report.Outcome; data[20] = report.Phase; data[21] = report.HealthPct;
            data[22] = report.KeysDropped;
            // Count byte at 23, so the ids land from 24, matching ParallelReportRewardsOffset.
            WriteRewards(data, 23, report.Rewards);
            return data;
        }

        public static ParallelPunchoutReport ReadParallelReport(byte[] data)
        {
            return new ParallelPunchoutReport
            {
                SessionId = data[16], Slot = data[17], Flags = data[18], Outcome = (MinigameOutcome)data[19],
                Phase = data[20], HealthPct = data[21], KeysDropped = data[22], Rewards = ReadRewardsAt(data, 23)
            };
        }

        public static byte[] BuildParallelStatus(uint sequence, byte revision, ParallelPunchoutStatus status)
        {
            // The length is fixed at 38 whatever status.Slots holds, and byte 21 always carries
            // the slot count of 4.
            byte[] data = Header(ParallelStatusSize, sequence, revision, MinigameKind.Punchout, MinigameFrame.ParallelStatus);
            data[16] = status.SessionId; data[17] = status.ParticipantsMask; data[18] = status.DoneMask;
            data[19] = status.BestKeys; data[20] = status.BestSlot; data[21] = ParallelStatusSlots;
            for (int i = 0; i < ParallelStatusSlots; i++)
            {
                // A null or short Slots array leaves the missing entries as default, so they go
                // out as four zero bytes. Entries beyond four are ignored.
                ParallelPunchoutSlotStatus slot = status.Slots != null && i < status.Slots.Length
                    ? status.Slots[i] : default(ParallelPunchoutSlotStatus);
                int o = 22 + i * 4;
                data[o] = slot.State; data[o + 1] = slot.Phase; data[o + 2] = slot.HealthPct; data[o + 3] = slot.Keys;
            }
            return data;
        }

        public static ParallelPunchoutStatus ReadParallelStatus(byte[] data)
        {
            // Always returns four slots, each read from a four-byte block starting at 22 + 4*i.
            ParallelPunchoutStatus status = new ParallelPunchoutStatus
            {
                SessionId = data[16], ParticipantsMask = data[17], DoneMask = data[18], BestKeys = data[19],
                BestSlot = data[20], Slots = new ParallelPunchoutSlotStatus[ParallelStatusSlots]
            };
            for (int i = 0; i < ParallelStatusSlots; i++)
            {
                int o = 22 + i * 4;
                status.Slots[i] = new ParallelPunchoutSlotStatus { State = data[o], Phase = data[o + 1], HealthPct = data[o + 2], Keys = data[o + 3] };
            }
            return status;
        }

        public static byte[] BuildParallelTerminal(uint sequence, byte revision, ParallelPunchoutTerminal terminal)
        {
            byte[] data = Header(ParallelTerminalRewardsOffset + 4 * RewardCount(terminal.Rewards), sequence, revision,
                MinigameKind.Punchout, MinigameFrame.ParallelTerminal);
            data[16] = terminal.SessionId; data[17] = terminal.ParticipantsMask; data[18] = (byte)terminal.TeamOutcome;
            data[19] = terminal.WinnerSlot; data[20] = terminal.TeamKeys; data[21] = terminal.DoneMask;
            data[22] = terminal.WinMask; data[23] = terminal.Flags;
            // Count byte at 24, so the ids land from 25, matching ParallelTerminalRewardsOffset.
            WriteRewards(data, 24, terminal.Rewards);
            return data;
        }

        public static ParallelPunchoutTerminal ReadParallelTerminal(byte[] data)
        {
            return new ParallelPunchoutTerminal
            {
                SessionId = data[16], ParticipantsMask = data[17], TeamOutcome = (MinigameOutcome)data[18],
                WinnerSlot = data[19], TeamKeys = data[20], DoneMask = data[21], WinMask = data[22], Flags = data[23],
                Rewards = ReadRewardsAt(data, 24)
            };
        }

        public static bool Valid(byte[] data, byte revision)
        {
            // Null fails at once; otherwise the array is wrapped in a PacketSlice and checked in
            // full.
            return data != null && ValidSlice(new PacketSlice(data), revision);
        }

        /// <summary>
        /// Header, frame and exact length; slots 0-3 (or 255 where none may be named), four-slot
        /// masks, known kinds and outcomes, reward counts up to 8 with non-negative ids, and finite
        /// floats in state frames.
        /// </summary>
        internal static bool ValidSlice(PacketSlice data, byte revision)
        {
            // Header checks are the magic value, message id, zero at byte 5, an exact revision
            // match, a kind no higher than CoopPast and zeros at 14-15. A frame from any other
            // revision is rejected outright.
            if (data.Length < HeaderSize || data.ReadUInt32(0) != PacketMagic || data[4] != Message || data[5] != 0 ||
                data[7] != revision || data[12] > (byte)MinigameKind.CoopPast || data[14] != 0 || data[15] != 0) return false;
            byte frame = data[13];
            // The connected mask means something only in state frames, so elsewhere byte 6 must be
            // zero.
            if (frame != (byte)MinigameFrame.State && data[6] != 0) return false;
            switch (frame)
            {
                case (byte)MinigameFrame.State:
                {
                    // The state frame must be exactly 138 bytes, with connected and spectator
                    // masks no higher than 15 (four slots) and a controller slot of 0-3 or 255.
                    if (data.Length != StateSize || data[6] > 15 || data[18] > 15 || !SlotOrNone(data[17])) return false;
                    // Visits offsets 26, 30 and 34: player health, opponent health and timer.
                    for (int o = 26; o < 38; o += 4) if (!Finite(data.ReadSingle(o))) return false;
                    // Checks the eight floats of each part, from 46 and from 86. Collection,
                    // sprite and flags are not checked.
                    for (int part = 0; part < 2; part++)
                        for (int f = 0; f < 8; f++)
                            if (!Finite(data.ReadSingle(StatePlayerOffset + part * PartSize + 8 + f * 4))) return false;
                    int o2 = StatePlayerOffset + 2 * PartSize;
                    return Finite(data.ReadSingle(o2 + 12)) && Finite(data.ReadSingle(o2 + 16));
                }
                case (byte)MinigameFrame.Action:
                    // Slot 255 is not allowed here. Buttons must be 1-127, so a frame with no
                    // buttons or with bit 7 set fails.
                    return data.Length == ActionSize && data[16] <= 3 && data[17] != 0 && data[17] <= 127 && data[19] == 0;
                case (byte)MinigameFrame.Terminal:
                    // The length is checked only inside RewardsValid, which also makes it match
                    // the count. Keys at byte 20 is not range-checked.
                    return KnownOutcome(data[16]) && SlotOrNone(data[17]) && SlotOrNone(data[18]) && data[19] <= 15 &&
                           RewardsValid(data, 21, TerminalRewardsOffset);
                case (byte)MinigameFrame.ParallelStart:
                    // Session and flags can take any value; only the participant mask and the
                    // trailing zero byte are checked.
                    return data.Length == ParallelStartSize && data[17] <= 15 && data[19] == 0;
                case (byte)MinigameFrame.ParallelReport:
                    // The report slot must be a real slot, 0-3. Session, flags, phase, health and
                    // keys can take any value.
                    return data[17] <= 3 && KnownOutcome(data[19]) && RewardsValid(data, 23, ParallelReportRewardsOffset);
                case (byte)MinigameFrame.ParallelStatus:
                    // Best slot may be 255 when no slot leads. The per-slot bytes are not
                    // range-checked.
                    return data.Length == ParallelStatusSize && data[17] <= 15 && data[18] <= 15 && SlotOrNone(data[20]) &&
                           data[21] == ParallelStatusSlots;
                case (byte)MinigameFrame.ParallelTerminal:
                    // Team keys at 20 and flags at 23 can take any value; the participant, done
                    // and win masks must fit in four bits.
                    return data[17] <= 15 && KnownOutcome(data[18]) && SlotOrNone(data[19]) && data[21] <= 15 &&
                           data[22] <= 15 && RewardsValid(data, 24, ParallelTerminalRewardsOffset);
                default:
                    return false;
            }
        }

        private static bool RewardsValid(PacketSlice data, int countOffset, int rewardsOffset)
        {
            // Protects the count read: each caller's count byte sits at rewardsOffset - 1, so a
            // frame shorter than rewardsOffset cannot reach it.
            if (data.Length < rewardsOffset) return false;
            int count = data[countOffset];
            // The length must match exactly, so trailing bytes and a truncated list both fail. A
            // terminal frame with count 2 must be exactly 30 bytes.
            if (count > MaxRewards || data.Length != rewardsOffset + 4 * count) return false;
            // Any negative reward id rejects the whole frame.
            for (int i = 0; i < count; i++) if (data.ReadInt32(rewardsOffset + i * 4) < 0) return false;
            return true;
        }

        private static bool SlotOrNone(byte slot) { return slot <= 3 || slot == NoSlot; }

        private static bool KnownOutcome(byte outcome)
        {
            // Accepts outcome values up to PunchoutEscape, plus Aborted; any other byte fails.
            return outcome <= (byte)MinigameOutcome.PunchoutEscape || outcome == (byte)MinigameOutcome.Aborted;
        }

        /// <summary>
        /// NaN and both infinities fail.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
