/*
 * Two components track pile and bonfire objects while they exist. GunSoulResetWire converts reset
 * frames to packets and back: a 56-byte header followed by up to 32 fixed 32-byte steps. TryRead
 * checks each header field, its combination with the frame's mode, and every step before it
 * returns a frame. IsCompletePacket and IsCompleteSlice only check the packet's shape.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    internal sealed class GunSoulRecoveryPile : MonoBehaviour
    {
        public int id;

        internal static readonly List<PileOfDarkSoulsPickup> LiveInstances =
            new List<PileOfDarkSoulsPickup>();

        /// <summary>
        /// When destroyed, the object's PileOfDarkSoulsPickup, if it has one, is removed from the
        /// room handler's list of unassigned interactables so that list stops holding it.
        /// </summary>
        void OnDestroy()
        {
            PileOfDarkSoulsPickup society =
                GetComponent<PileOfDarkSoulsPickup>();
            if (society != null)
                Dungeonator.RoomHandler.unassignedInteractableObjects
                    .Remove(society);
        }
    }

    internal sealed class GunSoulRecoveryBonfire : MonoBehaviour
    {
        internal static readonly List<GunSoulRecoveryBonfire> LiveInstances = new List<GunSoulRecoveryBonfire>();

        public int pickupId;
        public IntVector2 room;

        /// <summary>
        /// Awake and OnEnable both add the bonfire, each guarded by Contains, so whichever runs
        /// first registers it and the other adds no duplicate. Only OnDestroy removes it, so a
        /// disabled bonfire stays listed.
        /// </summary>
        void Awake()
        {
            if (!LiveInstances.Contains(this))
                LiveInstances.Add(this);
        }

        void OnEnable()
        {
            if (!LiveInstances.Contains(this))
                LiveInstances.Add(this);
        }

        void OnDestroy()
        {
            LiveInstances.Remove(this);
        }
    }

    internal static class GunSoulResetWire
    {
        internal const byte Message = 240;
        internal const byte AckMessage = 241;
        internal const byte BonfireMessage = 242;
        internal const int HeaderSize = 56;
        internal const int StepSize = 32;
        internal const int StepsPerPart = 32;
        /// <summary>
        /// Frame mode values carried in header byte 27; TryRead accepts 0 to 3.
        /// </summary>
        internal const byte Live = 0;
        internal const byte History = 1;
        internal const byte Retirements = 2;
        internal const byte HistoryEnd = 3;
        /// <summary>
        /// The replay's names for two frame modes: a history frame is an executed reset plan,
        /// a retirements frame retires objects.
        /// </summary>
        internal static class Mode
        {
            internal const byte Execution = History;
            internal const byte Retirement = Retirements;
        }

        /// <summary>
        /// One 32-byte step. Its defaults (kind 1, layer and variant -1) are the lowest values
        /// TryRead accepts.
        /// </summary>
        internal sealed class Step
        {
            public byte kind = 1;
            public short x;
            public short y;
            public short layer = -1;
            public short variant = -1;
            public bool reset;
            public bool rewarded;
            public ushort objectIndex;
            public short locationX;
            public short locationY;
            public byte spawnKind;
            public float positionX;
            public float positionY;
            public float positionZ;
            public uint objectId;
        }

        /// <summary>
        /// parts defaults to 1 because TryRead rejects zero, and single-part frames are what mode
        /// 3, and mode 0 outside phase 2, require.
        /// </summary>
        internal sealed class Frame
        {
            public byte phase;
            public byte selected;
            public byte members;
            public uint sequence;
            public short targetX;
            public short targetY;
            public short cellX;
            public short cellY;
            public ushort part;
            public byte mode;
            public uint history;
            public Guid participant;
            public int deaths;
            public uint topologyCut;
            public ushort parts = 1;
            public List<Step> steps = new List<Step>();
        }

        /// <summary>
        /// Header layout by offset: marker 0, message 4, phase 5, selected 6, revision 7, sequence
        /// 8, target 12 and 14, cell 16 and 18, part 20, parts 22, step count 24, members 26, mode
        /// 27, history 28, participant 32 to 47, deaths 48, topologyCut 52. Steps start at 56. The
        /// frame's values are written without checks, and TryRead enforces the rules on receipt.
        /// </summary>
        internal static byte[] Encode(Frame frame, byte revision)
        {
            byte[] packet = new byte[HeaderSize + frame.steps.Count * StepSize];
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = Message;
            packet[5] = frame.phase;
            packet[6] = frame.selected;
            packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(frame.sequence), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(frame.targetX), 0, packet, 12, 2);
            Array.Copy(BitConverter.GetBytes(frame.targetY), 0, packet, 14, 2);
            Array.Copy(BitConverter.GetBytes(frame.cellX), 0, packet, 16, 2);
            Array.Copy(BitConverter.GetBytes(frame.cellY), 0, packet, 18, 2);
            Array.Copy(BitConverter.GetBytes(frame.part), 0, packet, 20, 2);
            Array.Copy(BitConverter.GetBytes(frame.parts), 0, packet, 22, 2);
            Array.Copy(BitConverter.GetBytes((ushort)frame.steps.Count), 0, packet, 24, 2);
            packet[26] = frame.members;
            packet[27] = frame.mode;
            Array.Copy(BitConverter.GetBytes(frame.history), 0, packet, 28, 4);
            Array.Copy(frame.participant.ToByteArray(), 0, packet, 32, 16);
            Array.Copy(BitConverter.GetBytes(frame.deaths), 0, packet, 48, 4);
            Array.Copy(BitConverter.GetBytes(frame.topologyCut), 0, packet, 52, 4);
            for (int i = 0; i < frame.steps.Count; i++)
            {
                Step step = frame.steps[i];
                int o = HeaderSize + i * StepSize;
                Array.Copy(BitConverter.GetBytes(step.x), 0, packet, o, 2);
                Array.Copy(BitConverter.GetBytes(step.y), 0, packet, o + 2, 2);
                packet[o + 4] = step.kind;
                // When kind equals History (1), byte 5 packs reset as bit 0 and rewarded as bit 1,
                // so both set gives 3. Otherwise byte 5 carries spawnKind. TryRead fills all three
                // fields from that one byte, so readers must choose the meaning by kind.
                packet[o + 5] = step.kind == History
                    ? (byte)(
                        (step.reset ? 1 : 0)
                        | (step.rewarded ? 2 : 0)
                    )
                    : step.spawnKind;
                Array.Copy(BitConverter.GetBytes(step.layer), 0, packet, o + 6, 2);
                Array.Copy(BitConverter.GetBytes(step.objectIndex), 0, packet, o + 8, 2);
                Array.Copy(BitConverter.GetBytes(step.variant), 0, packet, o + 10, 2);
                Array.Copy(BitConverter.GetBytes(step.locationX), 0, packet, o + 12, 2);
                Array.Copy(BitConverter.GetBytes(step.locationY), 0, packet, o + 14, 2);
                Array.Copy(BitConverter.GetBytes(step.positionX), 0, packet, o + 16, 4);
                Array.Copy(BitConverter.GetBytes(step.positionY), 0, packet, o + 20, 4);
                Array.Copy(BitConverter.GetBytes(step.positionZ), 0, packet, o + 24, 4);
                Array.Copy(BitConverter.GetBytes(step.objectId), 0, packet, o + 28, 4);
            }
            return packet;
        }

        internal static bool IsCompletePacket(byte[] packet, byte revision)
        {
            return IsCompleteSlice(new PacketSlice(packet), revision);
        }

        /// <summary>
        /// Checks shape only: at least the header, the message byte and revision, at most
        /// StepsPerPart steps, and a length that matches exactly. Three steps, for example, require
        /// 56 + 96 = 152 bytes. The marker and field values are not examined.
        /// </summary>
        internal static bool IsCompleteSlice(PacketSlice packet, byte revision)
        {
            if (packet.Length < HeaderSize || packet[4] != Message
                || packet[7] != revision)
                return false;
            int steps = packet.ReadUInt16(24);
            return steps <= StepsPerPart
                && packet.Length == HeaderSize + steps * StepSize;
        }

        internal static bool TryRead(byte[] packet, byte revision, out Frame frame)
        {
            frame = null;
            if (packet == null || packet.Length < HeaderSize
                || packet[4] != Message || packet[7] != revision)
                return false;
            int steps = BitConverter.ToUInt16(packet, 24);
            Frame result = new Frame
            {
                phase = packet[5],
                selected = packet[6],
                sequence = BitConverter.ToUInt32(packet, 8),
                targetX = BitConverter.ToInt16(packet, 12),
                targetY = BitConverter.ToInt16(packet, 14),
                cellX = BitConverter.ToInt16(packet, 16),
                cellY = BitConverter.ToInt16(packet, 18),
                part = BitConverter.ToUInt16(packet, 20),
                parts = BitConverter.ToUInt16(packet, 22),
                members = packet[26],
                mode = packet[27],
                history = BitConverter.ToUInt32(packet, 28),
                deaths = BitConverter.ToInt32(packet, 48),
                topologyCut = BitConverter.ToUInt32(packet, 52)
            };
            // Guid's 16-byte constructor reverses ToByteArray, so the participant written by
            // Encode reads back unchanged.
            byte[] participant = new byte[16];
            Array.Copy(packet, 32, participant, 0, 16);
            result.participant = new Guid(participant);
            // Header rules: sequence may be 0 only in modes 2 and 3; phase is 1 to 3; selected is
            // 0 to 3 and its bit must be set in members, which may use only the low four bits
            // (selected 2 needs members & 4); deaths is not negative; modes 0 and 1 need a
            // non-empty participant; coordinates are not negative; parts is 1 to 128 with part
            // below it. Mode 3, and mode 0 outside phase 2, must be one empty part, and modes 1
            // and 2 need a non-zero history in phase 3.
            if ((result.sequence == 0 && result.mode != 3
                    && result.mode != 2)
                || result.phase < 1 || result.phase > 3
                || result.selected > 3 || result.members > 15
                || (result.members & (1 << result.selected)) == 0
                || result.mode > 3
                || result.deaths < 0
                || ((result.mode == 0
                        || result.mode == 1)
                    && result.participant == Guid.Empty)
                || result.targetX < 0 || result.targetY < 0
                || result.cellX < 0 || result.cellY < 0
                || result.parts == 0 || result.parts > 128
                || result.part >= result.parts || steps > StepsPerPart
                || packet.Length != HeaderSize + steps * StepSize
                || (result.mode == 0
                    && result.phase != 2
                    && (steps != 0 || result.part != 0 || result.parts != 1))
                || (result.mode == 3
                    && (steps != 0 || result.part != 0 || result.parts != 1))
                || ((result.mode == 1
                      || result.mode == 2)
                    && (result.history == 0 || result.phase != 3)))
                return false;
            for (int i = 0; i < steps; i++)
            {
                int o = HeaderSize + i * StepSize;
                Step step = new Step
                {
                    x = BitConverter.ToInt16(packet, o),
                    y = BitConverter.ToInt16(packet, o + 2),
                    kind = packet[o + 4],
                    reset = (packet[o + 5] & 1) != 0,
                    rewarded = (packet[o + 5] & 2) != 0,
                    spawnKind = packet[o + 5],
                    layer = BitConverter.ToInt16(packet, o + 6),
                    objectIndex = BitConverter.ToUInt16(packet, o + 8),
                    variant = BitConverter.ToInt16(packet, o + 10),
                    locationX = BitConverter.ToInt16(packet, o + 12),
                    locationY = BitConverter.ToInt16(packet, o + 14),
                    positionX = BitConverter.ToSingle(packet, o + 16),
                    positionY = BitConverter.ToSingle(packet, o + 20),
                    positionZ = BitConverter.ToSingle(packet, o + 24),
                    objectId = BitConverter.ToUInt32(packet, o + 28)
                };
                // Step rules: x and y are not negative; kind is 1 to 4; byte 5 is at most 3; layer
                // and variant are at least -1. Kinds 3 and 4 need a non-zero objectId, and kind 3
                // needs a non-zero spawnKind. Mode 2 frames hold only kind 4 steps with spawnKind
                // at most 2, and other modes allow no kind 4. Positions must not be NaN or
                // infinite.
                if (step.x < 0 || step.y < 0 || step.kind < 1
                    || step.kind > 4
                    || packet[o + 5] > 3
                    || step.layer < -1 || step.variant < -1
                    || (step.kind == 3
                        && step.spawnKind == 0)
                    || ((step.kind == 3
                        || step.kind == 4)
                        && step.objectId == 0)
                    || (result.mode == 2
                        ? step.kind != 4
                        : step.kind == 4)
                    || (step.kind == 4
                        && step.spawnKind > 2)
                    || float.IsNaN(step.positionX)
                    || float.IsInfinity(step.positionX)
                    || float.IsNaN(step.positionY)
                    || float.IsInfinity(step.positionY)
                    || float.IsNaN(step.positionZ)
                    || float.IsInfinity(step.positionZ))
                    return false;
                result.steps.Add(step);
            }
            // frame is set only after every step passes, so any false return leaves it null and
            // one bad step rejects the whole packet.
            frame = result;
            return true;
        }
    }
}
