/*
 * Encodes and validates the fixed 64-byte duel packet that carries state, hits, attacks, winners,
 * dialogue advances and clears between peers. Each Build method checks its own arguments, returns
 * null on any invalid value and passes all fields to Build, which writes them at fixed offsets.
 * TryRead checks the length, magic value, message id and caller-supplied revision, then applies
 * the rules of the packet kind before filling a Packet. The spectator mask is never taken from the
 * caller: Build derives it from the alive and connected masks, and the reader rejects state, hit
 * and winner packets whose stored value differs.
 */
using System;

namespace EtgMultiplayer
{
    public static class CoopPastDuelWire
    {
        /// <summary>
        /// Message id written at byte 4; TryRead drops a packet with any other value there.
        /// </summary>
        public const byte Message = 251;
        public const int Size = 64;
        public const byte KindState = 1;
        public const byte KindHit = 2;
        public const byte KindWinner = 3;
        public const byte KindClear = 4;
        // Ordinary per-line advance for the continuous one-round dialogue.
        public const byte KindDialogueAdvance = 5;
        // Direct attacker->target shot.
        public const byte KindAttack = 6;

        /// <summary>
        /// Flag bits live at byte 6; any bit outside KnownFlags makes both building and reading
        /// fail.
        /// </summary>
        public const byte FlagOvertimeReset = 1 << 0;
        public const byte FlagFinalDialogueHostDeadExempt = 1 << 1;
        public const byte FlagCreditsStarted = 1 << 2;
        public const byte KnownFlags = FlagOvertimeReset
            | FlagFinalDialogueHostDeadExempt
            | FlagCreditsStarted;

        /// <summary>
        /// AttackKind values; anything above AttackBeam is rejected on build and read.
        /// </summary>
        public const byte AttackProjectile = 0;
        public const byte AttackMelee = 1;
        public const byte AttackBeam = 2;

        /// <summary>
        /// Phase at byte 18; state packets allow Intro through Complete, and only Clear uses
        /// Waiting.
        /// </summary>
        public const byte PhaseWaiting = 0;
        public const byte PhaseIntro = 1;
        public const byte PhaseFight = 2;
        public const byte PhaseOutro = 3;
        public const byte PhaseComplete = 4;
        /// <summary>
        /// Marks "no slot" in winner and dialogue speaker bytes; an int 255 round-trips unchanged
        /// through the unchecked byte cast in Build.
        /// </summary>
        public const byte NoSlot = byte.MaxValue;

        /// <summary>
        /// Decoded form filled by TryRead; Attacker and Target are copied from bytes 20 and 21 for
        /// every kind, so for Dialogue Advance Attacker holds the sender slot.
        /// </summary>
        public struct Packet
        {
            public byte Kind;
            public byte Flags;
            public uint Sequence;
            public ushort Round;
            public byte AliveMask;
            public byte ParticipantMask;
            public byte ConnectedMask;
            public byte SpectatorMask;
            public byte Phase;
            public byte Winner;
            public byte Attacker;
            public byte Target;
            public uint ShotId;
            public float Damage;
            public int DamageTypes;
            public float DirectionX;
            public float DirectionY;
            public float HitX;
            public float HitY;
            public byte DialogueStep;
            public byte DialogueSpeaker;
            public byte OvertimeMask;
            public byte AttackKind;
            public uint HitStep;
        }

        public static byte[] BuildState(uint sequence, ushort round, byte aliveMask,
            byte participantMask, byte connectedMask, byte phase, int winner,
            byte flags, byte dialogueStep, int dialogueSpeaker,
            byte overtimeMask, byte revision)
        {
            // All masks are limited to slots 0 to 3, round 0 is reserved for Clear, and
            // overtimeMask may only use the low nibble.
            if (!ValidMasks(aliveMask, participantMask, connectedMask) ||
                round == 0 || phase < PhaseIntro || phase > PhaseComplete ||
                (flags & ~KnownFlags) != 0 || (overtimeMask & 0xF0) != 0)
                return null;
            // Outro and Complete accept a participant slot or NoSlot as winner; Intro and Fight
            // require NoSlot.
            if (phase == PhaseOutro || phase == PhaseComplete)
            {
                if (!ValidWinner(winner, participantMask, connectedMask)) return null;
            }
            else if (winner != NoSlot)
            {
                return null;
            }
            if (dialogueSpeaker != NoSlot && (dialogueSpeaker < 0 || dialogueSpeaker > 3))
                return null;
            // Host-authored state derives the spectator set from the
            // authoritative bitmasks.
            return Build(KindState, flags, sequence, round, aliveMask, participantMask,
                connectedMask, phase, winner, NoSlot, NoSlot, 0, 0f, 0, 0f, 0f, 0f, 0f,
                dialogueStep, dialogueSpeaker, overtimeMask, 0, 0, revision);
        }

        public static byte[] BuildHit(uint sequence, ushort round, byte aliveMask,
            byte participantMask, byte connectedMask, int attacker, int target,
            uint shotId, float damage, int damageTypes, float directionX,
            float directionY, float hitX, float hitY, byte attackKind,
            uint hitStep, byte revision)
        {
            // Both slots must be alive and connected and must differ, the shot id must be nonzero,
            // and damage must be finite and in (0, 1000000].
            if (!ValidMasks(aliveMask, participantMask, connectedMask) || round == 0 ||
                !ValidAliveSlot(attacker, aliveMask, connectedMask) ||
                !ValidAliveSlot(target, aliveMask, connectedMask) || attacker == target ||
                shotId == 0 || attackKind > AttackBeam || !Finite(damage) ||
                damage <= 0f || damage > 1000000f || !Finite(directionX) || !Finite(directionY) ||
                !Finite(hitX) || !Finite(hitY))
                return null;
            return Build(KindHit, 0, sequence, round, aliveMask, participantMask,
                connectedMask, PhaseFight, NoSlot, attacker, target, shotId,
                damage, damageTypes, directionX, directionY, hitX, hitY, 0, NoSlot, 0,
                attackKind, hitStep, revision);
        }

        public static byte[] BuildAttack(uint sequence, ushort round, int attacker,
            int target, uint shotId, float damage, int damageTypes, float directionX,
            float directionY, float hitX, float hitY, byte attackKind, uint hitStep,
            byte revision)
        {
            if (sequence == 0 || round == 0 || attacker < 0 || attacker > 3 ||
                target < 0 || target > 3 || attacker == target || shotId == 0 ||
                attackKind > AttackBeam || !Finite(damage) ||
                damage <= 0f || damage > 1000000f || !Finite(directionX) ||
                !Finite(directionY) || !Finite(hitX) || !Finite(hitY))
                return null;
            // The masks shrink to just the two slots; attacker 1 and target 3 give 0b1010 for all
            // three, so the spectator byte is 0.
            byte mask = (byte)((1 << attacker) | (1 << target));
            return Build(KindAttack, 0, sequence, round, mask, mask, mask,
                PhaseFight, NoSlot, attacker, target, shotId, damage, damageTypes,
                directionX, directionY, hitX, hitY, 0, NoSlot, 0,
                attackKind, hitStep, revision);
        }

        public static byte[] BuildWinner(uint sequence, ushort round, byte aliveMask,
            byte participantMask, byte connectedMask, int winner, byte flags,
            byte dialogueStep, int dialogueSpeaker, byte revision)
        {
            if (!ValidMasks(aliveMask, participantMask, connectedMask) || round == 0 ||
                !ValidWinner(winner, participantMask, connectedMask) ||
                (flags & ~KnownFlags) != 0)
                return null;
            if (dialogueSpeaker != NoSlot && (dialogueSpeaker < 0 || dialogueSpeaker > 3))
                return null;
            return Build(KindWinner, flags, sequence, round, aliveMask, participantMask,
                connectedMask, PhaseOutro, winner, NoSlot, NoSlot, 0, 0f, 0, 0f, 0f, 0f, 0f,
                dialogueStep, dialogueSpeaker, 0, 0, 0, revision);
        }

        public static byte[] BuildDialogueAdvance(uint sequence, ushort round,
            byte phase, byte dialogueStep, int senderSlot, byte revision)
        {
            // Only Intro and Outro carry dialogue; the sender slot is written into the masks, the
            // attacker byte and the speaker byte, so slot 2 gives masks of 0b0100.
            if (sequence == 0 || round == 0 || (phase != PhaseIntro && phase != PhaseOutro) ||
                senderSlot < 0 || senderSlot > 3)
                return null;
            byte sender = (byte)(1 << senderSlot);
            return Build(KindDialogueAdvance, 0, sequence, round, sender, sender, sender,
                phase, NoSlot, senderSlot, NoSlot, 0, 0f, 0, 0f, 0f, 0f, 0f,
                dialogueStep, senderSlot, 0, 0, 0, revision);
        }

        /// <summary>
        /// A Clear packet has round 0, empty masks, phase Waiting and no slots, which is exactly
        /// what the reader demands for this kind.
        /// </summary>
        public static byte[] BuildClear(uint sequence, byte revision)
        {
            if (sequence == 0) return null;
            return Build(KindClear, 0, sequence, 0, 0, 0, 0, PhaseWaiting,
                NoSlot, NoSlot, NoSlot, 0, 0f, 0, 0f, 0f, 0f, 0f, 0, NoSlot, 0, 0, 0, revision);
        }

        // The complete 64-byte packet is validated against the caller-supplied
        // revision, both masks and the finite hit payload.
        public static bool TryRead(byte[] data, byte revision, out Packet packet)
        {
            return TryReadSlice(new PacketSlice(data), revision, out packet);
        }

        private static bool TryReadSlice(PacketSlice data, byte revision,
            out Packet packet)
        {
            packet = new Packet();
            // Header check: exact length 64, the fixed magic value in bytes 0 to 3, the message id
            // at byte 4 and the revision at byte 7.
            if (data.Length != Size || data.ReadUInt32(0) != 0x4D475445u ||
                data[4] != Message || data[7] != revision)
                return false;
            byte kind = data[5];
            byte flags = data[6];
            // Kinds run from State (1) to Attack (6), so the range check covers every defined
            // kind.
            if (kind < KindState || kind > KindAttack || (flags & ~KnownFlags) != 0)
                return false;
            uint sequence = data.ReadUInt32(8);
            if (sequence == 0)
                return false;
            ushort round = data.ReadUInt16(12);
            byte aliveMask = data[14];
            byte participantMask = data[15];
            byte connectedMask = data[16];
            byte spectatorMask = data[17];
            byte phase = data[18];
            byte winner = data[19];
            byte dialogueStep = data[50];
            byte dialogueSpeaker = data[51];
            byte overtimeMask = data[52];
            byte attackKind = data[53];
            uint hitStep = data.ReadUInt32(54);
            // These checks apply to every kind before the per-kind rules.
            if ((overtimeMask & 0xF0) != 0 ||
                attackKind > AttackBeam)
                return false;
            if (dialogueSpeaker != NoSlot && dialogueSpeaker > 3)
                return false;
            if (kind == KindClear)
            {
                if (round != 0 || aliveMask != 0 || participantMask != 0 || connectedMask != 0 ||
                    spectatorMask != 0 || phase != PhaseWaiting || winner != NoSlot || flags != 0)
                    return false;
            }
            else if (kind == KindDialogueAdvance)
            {
                // Byte 20 carries the sender slot for this kind and must be 0 to 3; masks are not
                // checked here.
                if (round == 0 || (phase != PhaseIntro && phase != PhaseOutro) ||
                    data[20] > 3 || winner != NoSlot)
                    return false;
            }
            else if (kind == KindAttack)
            {
                // Attack packets check the slots only for range and inequality, not against the
                // masks, unlike Hit packets.
                if (round == 0 || phase != PhaseFight || winner != NoSlot)
                    return false;
                byte attacker = data[20];
                byte target = data[21];
                uint shotId = data.ReadUInt32(22);
                float damage = data.ReadSingle(26);
                float directionX = data.ReadSingle(34);
                float directionY = data.ReadSingle(38);
                float hitX = data.ReadSingle(42);
                float hitY = data.ReadSingle(46);
                if (attacker > 3 || target > 3 || attacker == target ||
                    shotId == 0 || !Finite(damage) || damage <= 0f || damage > 1000000f ||
                    !Finite(directionX) || !Finite(directionY) || !Finite(hitX) ||
                    !Finite(hitY))
                    return false;
            }
            else
            {
                // State, Winner and Hit packets share the mask rules and must carry the spectator
                // byte Build would have derived.
                if (round == 0 || !ValidMasks(aliveMask, participantMask, connectedMask) ||
                    spectatorMask != ComputeSpectatorMask(aliveMask, connectedMask))
                    return false;
                if (kind == KindState)
                {
                    if (phase < PhaseIntro || phase > PhaseComplete)
                        return false;
                    if (phase == PhaseOutro || phase == PhaseComplete)
                    {
                        if (!ValidWinner(winner, participantMask, connectedMask))
                            return false;
                    }
                    else if (winner != NoSlot)
                    {
                        return false;
                    }
                }
                else if (kind == KindWinner)
                {
                    if ((phase != PhaseOutro && phase != PhaseComplete) ||
                        !ValidWinner(winner, participantMask, connectedMask))
                        return false;
                }
                else
                {
                    if (phase != PhaseFight || winner != NoSlot)
                        return false;
                    byte attacker = data[20];
                    byte target = data[21];
                    uint shotId = data.ReadUInt32(22);
                    float damage = data.ReadSingle(26);
                    float directionX = data.ReadSingle(34);
                    float directionY = data.ReadSingle(38);
                    float hitX = data.ReadSingle(42);
                    float hitY = data.ReadSingle(46);
                    if (!ValidAliveSlot(attacker, aliveMask, connectedMask) ||
                        !ValidAliveSlot(target, aliveMask, connectedMask) || attacker == target ||
                        shotId == 0 || !Finite(damage) || damage <= 0f || damage > 1000000f ||
                        !Finite(directionX) || !Finite(directionY) || !Finite(hitX) ||
                        !Finite(hitY))
                        return false;
                }
            }

            // Fields are copied only after every check has passed, so a failed read leaves packet
            // at its default value.
            packet.Kind = kind;
            packet.Flags = flags;
            packet.Sequence = sequence;
            packet.Round = round;
            packet.AliveMask = aliveMask;
            packet.ParticipantMask = participantMask;
            packet.ConnectedMask = connectedMask;
            packet.SpectatorMask = spectatorMask;
            packet.Phase = phase;
            packet.Winner = winner;
            packet.Attacker = data[20];
            packet.Target = data[21];
            packet.ShotId = data.ReadUInt32(22);
            packet.Damage = data.ReadSingle(26);
            // DamageTypes is never validated and passes through as written.
            packet.DamageTypes = data.ReadInt32(30);
            packet.DirectionX = data.ReadSingle(34);
            packet.DirectionY = data.ReadSingle(38);
            packet.HitX = data.ReadSingle(42);
            packet.HitY = data.ReadSingle(46);
            packet.DialogueStep = dialogueStep;
            packet.DialogueSpeaker = dialogueSpeaker;
            packet.OvertimeMask = overtimeMask;
            packet.AttackKind = attackKind;
            packet.HitStep = hitStep;
            return true;
        }

        public static bool IsComplete(byte[] data, byte revision)
        {
            return IsCompleteSlice(new PacketSlice(data), revision);
        }

        /// <summary>
        /// Runs the full read and discards the result, so completeness means the same thing as
        /// TryRead succeeding.
        /// </summary>
        internal static bool IsCompleteSlice(PacketSlice data, byte revision)
        {
            Packet ignored;
            return TryReadSlice(data, revision, out ignored);
        }

        private static byte[] Build(byte kind, byte flags, uint sequence, ushort round,
            byte aliveMask, byte participantMask, byte connectedMask, byte phase, int winner,
            int attacker, int target, uint shotId, float damage, int damageTypes,
            float directionX, float directionY, float hitX, float hitY,
            byte dialogueStep, int dialogueSpeaker, byte overtimeMask, byte attackKind,
            uint hitStep, byte revision)
        {
            // Sequence 0 is reserved, and the reader rejects it.
            if (sequence == 0) return null;
            // One versioned blob carries every host/client packet kind.
            byte[] bytes = new byte[Size];
            // Layout: magic 0-3, message 4, kind 5, flags 6, revision 7, sequence 8-11, round
            // 12-13, masks 14-17, phase 18, winner 19, attacker 20, target 21, shot 22-25, damage
            // 26-29, types 30-33, direction 34-41, hit point 42-49, dialogue 50-51, overtime 52,
            // attack kind 53, hit step 54-57; bytes 58-63 stay zero.
            Array.Copy(BitConverter.GetBytes(0x4D475445u), 0, bytes, 0, 4);
            bytes[4] = Message;
            bytes[5] = kind;
            bytes[6] = flags;
            bytes[7] = revision;
            Array.Copy(BitConverter.GetBytes(sequence), 0, bytes, 8, 4);
            Array.Copy(BitConverter.GetBytes(round), 0, bytes, 12, 2);
            bytes[14] = aliveMask;
            bytes[15] = participantMask;
            bytes[16] = connectedMask;
            bytes[17] = ComputeSpectatorMask(aliveMask, connectedMask);
            bytes[18] = phase;
            bytes[19] = unchecked((byte)winner);
            bytes[20] = unchecked((byte)attacker);
            bytes[21] = unchecked((byte)target);
            Array.Copy(BitConverter.GetBytes(shotId), 0, bytes, 22, 4);
            Array.Copy(BitConverter.GetBytes(damage), 0, bytes, 26, 4);
            Array.Copy(BitConverter.GetBytes(damageTypes), 0, bytes, 30, 4);
            Array.Copy(BitConverter.GetBytes(directionX), 0, bytes, 34, 4);
            Array.Copy(BitConverter.GetBytes(directionY), 0, bytes, 38, 4);
            Array.Copy(BitConverter.GetBytes(hitX), 0, bytes, 42, 4);
            Array.Copy(BitConverter.GetBytes(hitY), 0, bytes, 46, 4);
            bytes[50] = dialogueStep;
            bytes[51] = unchecked((byte)dialogueSpeaker);
            bytes[52] = overtimeMask;
            bytes[53] = attackKind;
            Array.Copy(BitConverter.GetBytes(hitStep), 0, bytes, 54, 4);
            return bytes;
        }

        /// <summary>
        /// Requires at least one connected slot and one participant, no bits above slot 3, and
        /// every alive slot to also be a participant.
        /// </summary>
        private static bool ValidMasks(byte aliveMask, byte participantMask, byte connectedMask)
        {
            if (connectedMask == 0 || (connectedMask & 0xF0) != 0) return false;
            if ((aliveMask & 0xF0) != 0 || (participantMask & 0xF0) != 0) return false;
            if (participantMask == 0 || (aliveMask & ~participantMask) != 0) return false;
            return true;
        }

        private static bool ValidAliveSlot(int slot, byte aliveMask, byte connectedMask)
        {
            return slot >= 0 && slot <= 3 && (aliveMask & (1 << slot)) != 0 &&
                (connectedMask & (1 << slot)) != 0;
        }

        /// <summary>
        /// Accepts NoSlot or any participant slot; connectedMask is not consulted.
        /// </summary>
        private static bool ValidWinner(int winner, byte participantMask, byte connectedMask)
        {
            return winner == NoSlot || (winner >= 0 && winner <= 3 &&
                (participantMask & (1 << winner)) != 0);
        }

        /// <summary>
        /// Spectators are connected slots that are not alive: alive 0b0011 and connected 0b0111
        /// give 0b0100.
        /// </summary>
        public static byte ComputeSpectatorMask(byte aliveMask, byte connectedMask)
        {
            return (byte)(connectedMask & (byte)~aliveMask & 0x0F);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
