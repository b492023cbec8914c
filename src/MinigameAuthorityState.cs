/*
 * Tracks which minigame is running, its phase and round, the slot in control, and bitmasks of
 * connected and spectating slots, with slot n mapped to bit 1 << n. Apply overwrites every field
 * at once, while the Punchout methods derive the masks from a list of connected slots. Controller
 * rotation walks that list in ascending slot order. Actions are accepted only from the current
 * controller and only for the current round.
 */
namespace EtgMultiplayer {
    public sealed class MinigameAuthorityState {
        public MinigameKind Kind {
            get;
            private set;
        }

        public byte Phase {
            get;
            private set;
        }

        public byte ControllerSlot {
            get;
            private set;
        }

        public byte SpectatorMask {
            get;
            private set;
        }

        public byte Round {
            get;
            private set;
        }

        public byte ConnectedMask {
            get;
            private set;
        }

        public bool IsActive {
            get {
                return Kind != MinigameKind.None;
            }
        }

        public bool IsController(byte slot) {
            return IsActive && slot == ControllerSlot;
        }

        public bool IsSpectator(byte slot) {
            return IsActive && (SpectatorMask & (1 << slot)) != 0;
        }

        public void Reset() {
            Kind = MinigameKind.None;
            Phase = 0;
            ControllerSlot = 0;
            SpectatorMask = 0;
            Round = 0;
            ConnectedMask = 0;
        }

        public void Apply(MinigameKind kind, byte phase, byte controllerSlot, byte spectatorMask, byte round, byte connectedMask) {
            Kind = kind;
            Phase = phase;
            ControllerSlot = controllerSlot;
            SpectatorMask = spectatorMask;
            Round = round;
            ConnectedMask = connectedMask;
        }

        /// <summary>
        /// Accepts 1 to 4 slots and sorts the caller's array in place. Every connected slot except
        /// the controller becomes a spectator. For slots {2, 0, 1} and start 1, the array becomes
        /// {0, 1, 2}, ConnectedMask becomes 7 and SpectatorMask becomes 5.
        /// </summary>
        public bool BeginPunchout(byte[] connectedSlots, int count, byte startSlot) {
            if (connectedSlots == null || count <= 0 || count > 4) return false;
            SortSlots(connectedSlots, count);
            Kind = MinigameKind.Punchout;
            Phase = 1;
            Round = 1;
            ControllerSlot = startSlot;
            SpectatorMask = 0;
            ConnectedMask = 0;
            for (int index = 0; index < count; index++) {
                ConnectedMask |= (byte)(1 << connectedSlots[index]);
                if (connectedSlots[index] != ControllerSlot) SpectatorMask |= (byte)(1 << connectedSlots[index]);
            }
            return true;
        }

        /// <summary>
        /// Control passes to the next slot in sorted order, wrapping around. With sorted slots {0,
        /// 1, 3} and controller 3, the index is 2 and (2 + 1) % 3 = 0, so slot 0 takes over.
        /// Returns false without changes if the current controller is not in the list.
        /// </summary>
        public bool AdvanceController(byte[] connectedSlots, int count, byte phase) {
            if (!IsActive || Kind != MinigameKind.Punchout || connectedSlots == null || count <= 0) return false;
            SortSlots(connectedSlots, count);
            int current = -1;
            for (int index = 0; index < count; index++) if (connectedSlots[index] == ControllerSlot) { current = index; break; }
            if (current < 0) return false;
            ControllerSlot = connectedSlots[(current + 1) % count];
            Phase = phase;
            Round++;
            SpectatorMask = 0;
            ConnectedMask = 0;
            for (int index = 0; index < count; index++) {
                ConnectedMask |= (byte)(1 << connectedSlots[index]);
                if (connectedSlots[index] != ControllerSlot) SpectatorMask |= (byte)(1 << connectedSlots[index]);
            }
            return true;
        }

        /// <summary>
        /// Unlike AdvanceController, this keeps existing connected bits and adds the new
        /// controller's bit, but leaves no spectators.
        /// </summary>
        public void AdvanceTo(byte slot) {
            if (!IsActive || Kind != MinigameKind.Punchout) return;
            ControllerSlot = slot;
            ConnectedMask |= (byte)(1 << slot);
            SpectatorMask = 0;
            Round++;
        }

        /// <summary>
        /// The mask must be nonzero with its high bit clear, and the round must equal Round, so an
        /// action stamped with an earlier round is refused.
        /// </summary>
        public bool AcceptAction(byte slot, byte actionMask, byte round) {
            return IsActive && Kind == MinigameKind.Punchout && slot == ControllerSlot && round == Round
                && actionMask != 0 && (actionMask & 0x80) == 0;
        }

        public void ApplyPhase(byte phase) {
            if (!IsActive || Kind != MinigameKind.Punchout) return;
            Phase = phase;
        }

        public void ApplySpectators(byte spectators) {
            if (!IsActive || Kind != MinigameKind.Punchout) return;
            // Only bits 0 to 3 are kept, so spectators are limited to slots 0 to 3.
            SpectatorMask = (byte)(spectators & 0x0F);
        }

        public void Clear() {
            Reset();
        }

        /// <summary>
        /// Insertion sort that reorders only the first count entries of the array.
        /// </summary>
        static void SortSlots(byte[] slots, int count) {
            for (int index = 1; index < count; index++) {
                byte value = slots[index];
                int cursor = index - 1;
                while (cursor >= 0 && slots[cursor] > value) {
                    slots[cursor + 1] = slots[cursor];
                    cursor--;
                }
                slots[cursor + 1] = value;
            }
        }
    }
}
