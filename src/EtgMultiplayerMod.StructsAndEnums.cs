/*
 * Holds a configurable SteamSockets send-rate and friends-only ICE policy, a codec and scene
 * visual for talking-gun state messages, and many plain enums and structs, most of them byte-sized
 * wire values or sequential layouts for marshalling to a native networking layer. The talking-gun
 * path runs in one direction: TalkingGunWire.Encode builds a packet from a Frame, Valid or
 * ValidRange checks an incoming packet, ReadValidated turns a checked packet back into a Frame,
 * and TalkingGunVisual.Apply turns each Frame into a child transform carrying a text box.
 * ReadValidated trusts its input, so Valid must pass first. SteamSocketsRoomPolicy reads its two
 * bounds from the config each time Configure runs and checks them before any call reaches the
 * transport.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>Per-connection SteamSockets send-rate bounds and friends-only ICE policy.</summary>
    internal sealed class SteamSocketsRoomPolicy
    {
        /// <summary>
        /// Bound once in the constructor; each Configure reads the current Value, so config edits
        /// apply at the next Configure call.
        /// </summary>
        private readonly BepInEx.Configuration.ConfigEntry<int> minimum;
        private readonly BepInEx.Configuration.ConfigEntry<int> maximum;

        /// <summary>
        /// Binds both bounds in the "SteamSockets" section with a default of 0.
        /// </summary>
        internal SteamSocketsRoomPolicy(BepInEx.Configuration.ConfigFile config)
        {
            minimum = config.Bind("SteamSockets", "SendRateMin", 0,
                "Minimum send rate per connection in bytes/second. 0 leaves the SDK option unset.");
            maximum = config.Bind("SteamSockets", "SendRateMax", 0,
                "Maximum send rate per connection in bytes/second. 0 leaves the SDK option unset. Set both to the same positive value for a fixed rate.");
        }

        /// <summary>
        /// Returns false and leaves the transport untouched when a bound is negative, or when max
        /// is positive and min exceeds it. A min with a max of 0 is accepted because 0 leaves max
        /// unset. For example, min 5000 and max 0 passes, while min 5000 and max 4000 fails. On
        /// success both values and allowIce go to SetConnectionPolicy and error is set to the empty
        /// string.
        /// </summary>
        internal bool Configure(SteamSocketsTransport transport, bool allowIce, out string error)
        {
            int min = minimum.Value, max = maximum.Value;
            if (min < 0 || max < 0 || (max > 0 && min > max))
            {
                error = "Invalid SteamSockets SendRateMin/Max: use non-negative bytes/second and min <= max when both are set.";
                return false;
            }
            transport.SetConnectionPolicy(min, max, allowIce);
            error = "";
            return true;
        }

        /// <summary>
        /// Returns true only when both IDs are non-zero, the lobby's "etgm_visibility" data is
        /// "friends", and the remote user is a Steam friend. Outbound connections also require the
        /// remote to be the lobby owner, while inbound ones skip that check. An
        /// InvalidOperationException from the Steam calls gives false.
        /// </summary>
        internal static bool AllowFriendIce(CSteamID lobby, CSteamID remote, bool outbound)
        {
            if (lobby.m_SteamID == 0 || remote.m_SteamID == 0) return false;
            try
            {
                return SteamMatchmaking.GetLobbyData(lobby, "etgm_visibility") == "friends"
                    && (!outbound || SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID == remote.m_SteamID)
                    && SteamFriends.GetFriendRelationship(remote) == EFriendRelationship.k_EFriendRelationshipFriend;
            }
            catch (InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// Keeps at most one proxy transform for one anchor and one gun instance. cleared records that
    /// the text box has been cleared once, so the clear is not repeated on later frames.
    /// </summary>
    internal sealed class TalkingGunVisual
    {
        internal Transform Point;
        Transform gunRoot;
        uint instance;
        bool cleared;

        /// <summary>
        /// A frame without Present removes everything. A change of anchor or instance also clears,
        /// so the following code builds a fresh Point. When ready is false and no Point exists yet,
        /// the call waits for a later frame, but an existing Point keeps updating. The text box is
        /// shown only in the call that creates Point, so later frames move it but do not change its
        /// text. A frame lacking Registered clears the box once.
        /// </summary>
        internal void Apply(TalkingGunWire.Frame frame, Transform anchor, bool ready)
        {
            if ((frame.Flags & TalkingGunWire.Present) == 0) { Clear(); return; }
            if (gunRoot != anchor || instance != frame.Instance) Clear();
            if (!ready && Point == null) return;
            bool created = Point == null;
            if (created)
            {
                Point = new GameObject("EtgmTalkingGun_" + frame.Slot + "_" + frame.Instance).transform;
                // Passing false keeps the local transform, so the localPosition set below is
                // measured from the anchor.
                Point.SetParent(anchor, false);
                gunRoot = anchor;
                instance = frame.Instance;
            }
            Point.localPosition = frame.Position;
            // World rotation is reset on every frame so the box does not turn with the anchor.
            Point.rotation = Quaternion.identity;
            if (created) TextBoxManager.ShowTextBox(Point.TransformPoint(frame.BoxOffset), Point, -1f, frame.Text, string.Empty, false, TextBoxManager.BoxSlideOrientation.NO_ADJUSTMENT, false, false);
            if (!cleared && (frame.Flags & TalkingGunWire.Registered) == 0)
            {
                TextBoxManager.ClearTextBox(Point);
                cleared = true;
            }
        }

        /// <summary>
        /// Resets every field, including cleared, so the next Apply with Present recreates the
        /// Point and shows the text box again.
        /// </summary>
        internal void Clear()
        {
            if (Point != null) { TextBoxManager.ClearTextBoxImmediate(Point); UnityEngine.Object.Destroy(Point.gameObject); }
            Point = null; gunRoot = null; instance = 0; cleared = false;
        }
    }

    /// <summary>
    /// Packet layout: a 20-byte header holding the magic value at 0, the message type at 4, the
    /// slot at 5, the revision at 6, the flags at 7, the sequence at 8, the instance at 12, the gun
    /// id at 16 and the equipment revision at 18. A present frame adds position floats at 20–31,
    /// box-offset floats at 32–43, a UInt16 text length at 44 and UTF-8 text from 46.
    /// </summary>
    internal static class TalkingGunWire
    {
        /// <summary>
        /// Flag bits are 1, 2 and 4. ValidRange accepts any mix of them, but Secondary is not read
        /// anywhere in this codec.
        /// </summary>
        internal const byte StateMessage = 45, Present = 1, Registered = 2, Secondary = 4;
        internal const ushort GunId = 338;
        /// <summary>
        /// TextOffset is 46: the 20-byte header, plus 24 bytes for two Vector3 values, plus the
        /// 2-byte text length.
        /// </summary>
        internal const int HeaderSize = 20, TextOffset = 46;
        internal struct Frame { internal byte Slot, Flags; internal uint Sequence, Instance; internal ushort EquipmentRevision; internal Vector3 Position, BoxOffset; internal string Text; }

        /// <summary>
        /// An absent frame gives exactly 20 bytes and its Text is never read. A present frame gives
        /// 46 plus the UTF-8 byte count; for example, the text "Hi" makes a 48-byte packet with 2
        /// in the length field. When Present is set, Text must be non-null for Encoding.GetBytes.
        /// Text longer than 1118 bytes still encodes, but ValidRange rejects the result.
        /// </summary>
        internal static byte[] Encode(Frame frame, byte revision)
        {
            bool present = (frame.Flags & Present) != 0;
            byte[] text = present ? Encoding.UTF8.GetBytes(frame.Text) : new byte[0];
            byte[] packet = new byte[present ? TextOffset + text.Length : HeaderSize];
            ProjectileWire.WriteUInt32(packet, 0, 1296520261u); packet[4] = StateMessage; packet[5] = frame.Slot; packet[6] = revision; packet[7] = frame.Flags;
            ProjectileWire.WriteUInt32(packet, 8, frame.Sequence); ProjectileWire.WriteUInt32(packet, 12, frame.Instance);
            ProjectileWire.WriteUInt16(packet, 16, GunId); ProjectileWire.WriteUInt16(packet, 18, frame.EquipmentRevision);
            if (!present) return packet;
            ProjectileWire.WriteSingle(packet, HeaderSize, frame.Position.x); ProjectileWire.WriteSingle(packet, 24, frame.Position.y); ProjectileWire.WriteSingle(packet, 28, frame.Position.z);
            ProjectileWire.WriteSingle(packet, 32, frame.BoxOffset.x); ProjectileWire.WriteSingle(packet, 36, frame.BoxOffset.y); ProjectileWire.WriteSingle(packet, 40, frame.BoxOffset.z);
            ProjectileWire.WriteUInt16(packet, 44, (ushort)text.Length); Array.Copy(text, 0, packet, TextOffset, text.Length);
            return packet;
        }

        /// <summary>
        /// A null packet is passed with length 0, which fails the minimum-size check without
        /// dereferencing the array.
        /// </summary>
        internal static bool Valid(byte[] packet, byte revision) { return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision); }

        /// <summary>
        /// Checks a frame that starts at start and spans packetLength bytes. The length must be
        /// from 20 to 1164. The magic value, message type 45, the revision and gun id 338 must
        /// match. The slot must be at most 3 and the flags must use only the low three bits.
        /// </summary>
        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            if (packet == null || packetLength < HeaderSize || packetLength > TextOffset + 1118 || BitConverter.ToUInt32(packet, start) != 1296520261u
                || packet[start + 4] != StateMessage || packet[start + 5] > 3 || packet[start + 6] != revision || (packet[start + 7] & ~7) != 0 || BitConverter.ToUInt16(packet, start + 16) != GunId) return false;
            // An absent frame must be exactly the 20-byte header and may not carry Registered.
            if ((packet[start + 7] & Present) == 0) return packetLength == HeaderSize && (packet[start + 7] & Registered) == 0;
            // A present frame needs a non-zero instance, and its length field must equal the bytes
            // after offset 46. For example, a 48-byte frame must declare 2.
            if (packetLength < TextOffset || BitConverter.ToUInt32(packet, start + 12) == 0 || BitConverter.ToUInt16(packet, start + 44) != packetLength - TextOffset) return false;
            // Covers the six floats at offsets 20, 24, …, 40, that is position and box offset, and
            // rejects any NaN or infinity.
            for (int off = HeaderSize; off < 44; off += 4) { float value = BitConverter.ToSingle(packet, start + off); if (float.IsNaN(value) || float.IsInfinity(value)) return false; }
            return true;
        }

        /// <summary>
        /// Reads from offset 0 and takes the text from offset 46 up to the end of the array rather
        /// than from the length field. The packet must therefore have passed Valid as a whole
        /// array. The revision byte and gun id are checked but not copied into the Frame.
        /// </summary>
        internal static Frame ReadValidated(byte[] packet)
        {
            Frame frame = new Frame { Slot = packet[5], Flags = packet[7], Sequence = BitConverter.ToUInt32(packet, 8), Instance = BitConverter.ToUInt32(packet, 12), EquipmentRevision = BitConverter.ToUInt16(packet, 18) };
            if ((frame.Flags & Present) != 0)
            {
                frame.Position = new Vector3(BitConverter.ToSingle(packet, HeaderSize), BitConverter.ToSingle(packet, 24), BitConverter.ToSingle(packet, 28));
                frame.BoxOffset = new Vector3(BitConverter.ToSingle(packet, 32), BitConverter.ToSingle(packet, 36), BitConverter.ToSingle(packet, 40));
                frame.Text = Encoding.UTF8.GetString(packet, TextOffset, packet.Length - TextOffset);
            }
            return frame;
        }
    }
}

namespace EtgMultiplayer
{
    internal struct AdrenalineSnapshot
    {
        public uint Sequence;
        public int RoomCount;
        public float Multiplier;
    }

    internal struct AdrenalineAttempt
    {
        public int RoomKey;
        public uint Generation;
        public uint Sequence;
    }

    /// <summary>
    /// Left has the same value as RemoteClose and Disconnected the same as LocalClose, so the
    /// paired names compare equal and cannot be told apart once stored.
    /// </summary>
    public enum DisconnectReason { LocalClose, RemoteClose, Timeout, ProtocolError, TransportRecovery, Left = RemoteClose, Disconnected = LocalClose }
    /// <summary>
    /// Only four distinct values exist. Ordered and ReliableOrdered are Reliable, Realtime is
    /// UnreliableNoDelay, and UnreliableOrdered is plain Unreliable.
    /// </summary>
    public enum DeliveryKind { Unreliable, UnreliableNoDelay, Reliable, ReliableNoNagle, Ordered = Reliable, Realtime = UnreliableNoDelay, ReliableOrdered = Reliable, UnreliableOrdered = Unreliable }

    /// <summary>
    /// Backed by byte with explicit values, so each reason fits in one byte. None (0) is also the
    /// default.
    /// </summary>
    internal enum CompatCustomFloorRejectReason : byte {
        None = 0, MalformedPacket = 1, InvalidFlagsOrRoute = 2,
        InvalidDestinationKey = 3, UnregisteredDestination = 4
    }

    internal struct CompatCustomChestMessage {
        internal int ChestId;
        internal uint Revision;
        internal float X;
        internal float Y;
        internal bool IsOpen;
        internal int KeyOffset;
        internal int KeyLength;
    }

    /// <summary>
    /// Carries the same chest fields as CompatCustomChestMessage, preceded by session epoch, floor
    /// generation and room key.
    /// </summary>
    internal struct CompatChestReconnectSnapshot {
        internal uint SessionEpoch;
        internal int FloorGeneration;
        internal int RoomKey;
        internal int ChestId;
        internal uint Revision;
        internal float X;
        internal float Y;
        internal bool IsOpen;
        internal int KeyOffset;
        internal int KeyLength;
    }

    /// <summary>
    /// Values run from 1 to 16, so a zeroed field holds no named operation. Progress and
    /// ParticipantPosition equal ChestState (5), and ChestCollectionStateCapped equals
    /// ParticipantRestore (14), so a switch cannot have separate case labels for those names.
    /// </summary>
    public enum DrillRoomOperation : byte
    {
        Duplicate = 1,
        Fallback = 2,
        Expand = 3,
        Shrink = 4,
        ChestState = 5,
        ParticipantEnter = 6,
        ParticipantReturn = 7,
        ParticipantFollowers = 8,
        ParticipantShrink = 9,
        ParticipantRelease = 10,
        ParticipantCameraRelease = 11,
        ParticipantCameraHold = 12,
        ParticipantFade = 13,
        ParticipantRestore = 14,
        Acknowledgement = 15,
        CreepyEye = 16,
        Progress = ChestState,
        ParticipantPosition = ChestState,
        ChestCollectionStateCapped = ParticipantRestore
    }

    /// <summary>
    /// The eight flags fill every bit of the byte; None is the empty set.
    /// </summary>
    [Flags]
    public enum DrillChestFlags : byte
    {
        None = 0,
        SourceParent = 0x01,
        TargetParent = 0x02,
        SourceRegistered = 0x04,
        TargetRegistered = 0x08,
        Locked = 0x10,
        PreventFuse = 0x20,
        Invulnerable = 0x40,
        InTarget = 0x80,
        /// <summary>
        /// Present equals InTarget (0x80), not a ninth bit.
        /// </summary>
        Present = InTarget
    }

    /// <summary>
    /// The restore's name for the flag of a chest held by a running drill: the drill holds the
    /// chest's fuse (PreventFuse).
    /// </summary>
    public static class ChestFlags
    {
        /// <summary>
        /// A constant alias whose value is the PreventFuse bit, 0x20.
        /// </summary>
        public const DrillChestFlags Fused = DrillChestFlags.PreventFuse;
    }

    /// <summary>
    /// Only the low four bits are used. EnteredTarget and Established equal Entered, LocalOccupied
    /// and Body equal InTarget, and Shrinking equals Shrink.
    /// </summary>
    [Flags]
    public enum DrillParticipantState : byte
    {
        None = 0,
        InTarget = 0x01,
        Shrink = 0x02,
        CameraHeld = 0x04,
        Entered = 0x08,
        EnteredTarget = Entered,
        Established = Entered,
        LocalOccupied = InTarget,
        Body = InTarget,
        Shrinking = Shrink
    }

    /// <summary>
    /// One flat struct holds source and target coordinates with a width and height, chest position
    /// and flags, and participant slot, state, id and position.
    /// </summary>
    public struct DrillRoomEvent
    {
        public DrillRoomOperation Operation;
        public uint Sequence;
        public int SourceX, SourceY, TargetX, TargetY, Width, Height;
        public int ChestId;
        public float ChestX, ChestY, ChestZ;
        public DrillChestFlags ChestFlags;
        public byte Slot;
        public DrillParticipantState ParticipantState;
        public Guid Participant;
        public float PlayerX, PlayerY;
    }

    /// <summary>
    /// None is 0, so a zeroed value reads as None.
    /// </summary>
    public enum DeferredRewardDeliveryState : byte
    {
        None,
        Pending,
        Spawned,
        Abandoned
    }

    public enum DeferredRewardSourceKind : byte
    {
        None,
        ParallelPunchout,
        GunslingGround
    }

    /// <summary>
    /// Starts at 1, so 0 is not a named command.
    /// </summary>
    public enum CrestOfferingCommand : byte
    {
        Request = 1, Prepare = 2, Offer = 3, Commit = 4,
        Ack = 5, Reject = 6, Query = 7, Cancel = 8
    }

    public struct CrestDoorEvent
    {
        public int Id;
        public uint Sequence;
        public float X;
        public float Y;
    }

    public struct BabyDragunPart
    {
        public byte Index; public byte Flags; public ushort SpriteId;
        public float X, Y, Z, Angle, ScaleX, ScaleY, HeightOffGround;
    }

    internal enum CoopSignalKind : byte
    {
        Ping = 0,
        Phrase = 1
    }

    internal struct CoopSignal
    {
        internal byte Slot, PhraseId;
        internal CoopSignalKind Kind;
        internal uint Sequence;
        internal float X, Y;
    }

    /// <summary>
    /// Ordinary is 0 and is therefore the default revival kind.
    /// </summary>
    internal enum CoopRevivalKind : byte
    {
        Ordinary = 0,
        FriendshipCookie = 1,
        HeroSacrifice = 2,
        Chest = 3,
        ChestImmediate = 4,
        Boss = 5
    }

    /// <summary>
    /// Implicit values run from 0 (Default) to 6 (RefuseService). Idle equals Default and
    /// FinalStealPause equals PreTeleportAway.
    /// </summary>
    internal enum BelloShopState : byte
    {
        Default, GunDrawn, Hostile, PreTeleportAway, TeleportAway, Gone, RefuseService,
        Idle = Default, FinalStealPause = PreTeleportAway
    }

    internal struct BelloFiringFact
    {
        public byte Slot;
        public uint Sequence;
        public int Shop;
        public bool IsFiring;
    }

    internal struct BelloPrice
    {
        public byte Index;
        public bool Locked;
        public int Current;
        /// <summary>
        /// Nullable, so "no override" is distinct from an override of 0.
        /// </summary>
        public int? Override;
    }

    internal struct BirthGroupTraceRow
    {
        /// <summary>
        /// Stage codes 0–4 go in stage, in order: capture, send, receive, prepare, commit.
        /// </summary>
        internal const byte StageCapture = 0, StageSend = 1, StageReceive = 2, StagePrepare = 3, StageCommit = 4;
        internal byte stage;
        internal int frame;
        internal uint id;
        internal uint groupKey;
        internal int ordinal;
        internal int total;
        internal int chunkIndex;
        internal float time;
    }

    internal struct DemonFaceWaterEvent
    {
        internal int Id;
        internal uint Sequence;
        internal float X, Y;
        internal byte Slot;
        internal bool Request;
    }

    /// <summary>
    /// Gold and Muted also appear in DropInfoStatTone with different numbers (4 and 3 here, 2 and 3
    /// there), so values must not be cast between the two enums.
    /// </summary>
    internal enum DropInfoBadgeTone : int
    {
        Quality = 0,
        Neutral = 1,
        Accent = 2,
        Muted = 3,
        Gold = 4
    }

    internal enum DropInfoStatTone : int
    {
        Normal = 0,
        Emphasis = 1,
        Gold = 2,
        Muted = 3
    }

    public enum ChannelId : int
    {
        Control = 0,
        State = 1,
        Event = 2,
        Bulk = 3
    }

    public static class DeliveryState
    {
        /// <summary>
        /// Byte constants rather than an enum, numbered 0–4.
        /// </summary>
        public const byte Pending = 0, InFlight = 1, Acked = 2, Durable = 3, Disconnected = 4;
    }

    /// <summary>
    /// A sequential layout with 8-byte packing for marshalling. name is an inline 48-byte array,
    /// and a non-null array whose length is not 48 makes the marshaller throw an ArgumentException.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetAbiField {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 48)] public byte[] name;
        public int size, offset;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetAbiLayout {
        /// <summary>
        /// structSize and abiVersion come first. fields is an inline array of 64 field records, and
        /// the same length rule applies to it as to name.
        /// </summary>
        public uint structSize, abiVersion, buildId, fieldCount, reserved0, reserved1;
        public int probeResultSize, probeInputSize, pointerSize, reserved2;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)] public EgmNetAbiField[] fields;
    }

    /// <summary>
    /// Only the first value is explicit, and the rest follow in order up to
    /// EGMT_DTO_LANE_CONFIG_REQUEST = 29. Inserting or reordering a member renumbers every member
    /// after it.
    /// </summary>
    internal enum EgmNetDtoId : int {
        EGMT_DTO_ABI_FIELD = 1, EGMT_DTO_ABI_LAYOUT, EGMT_DTO_PROBE_INPUT, EGMT_DTO_PROBE_RESULT,
        EGMT_DTO_CONTEXT_CONFIG, EGMT_DTO_CONTEXT_INFO, EGMT_DTO_CONTEXT_STATUS, EGMT_DTO_EVENT,
        EGMT_DTO_SOCKET_PAIR_REQUEST, EGMT_DTO_SOCKET_PAIR_RESULT, EGMT_DTO_CONNECTION_STATE,
        EGMT_DTO_SEND_ENTRY, EGMT_DTO_SEND_REQUEST, EGMT_DTO_SEND_RESULT_ENTRY, EGMT_DTO_SEND_RESULT,
        EGMT_DTO_RECEIVED_MESSAGE, EGMT_DTO_RECEIVE_REQUEST, EGMT_DTO_RECEIVE_RESULT,
        EGMT_DTO_LANE_STATS, EGMT_DTO_CONNECTION_STATS, EGMT_DTO_MESSAGE_COUNTERS,
        EGMT_DTO_LISTEN_REQUEST, EGMT_DTO_LISTEN_RESULT, EGMT_DTO_CONNECT_REQUEST,
        EGMT_DTO_CONNECT_RESULT, EGMT_DTO_ACCEPT_REQUEST, EGMT_DTO_ACCEPT_RESULT,
        EGMT_DTO_CONNECTION_INFO, EGMT_DTO_LANE_CONFIG_REQUEST
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetDtoLayout {
        public uint structSize, dtoId, abiVersion, buildId;
        public int dtoSize, fieldCount, maxFields, reserved0;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        public EgmNetAbiField[] fields;
    }

    internal enum EgmNetArch : int {
        EGMT_ARCH_UNKNOWN = 0, EGMT_ARCH_X86, EGMT_ARCH_X64, EGMT_ARCH_ARM64
    }

    /// <summary>
    /// Implicit values run from 0 (NONE) to 13 (ACCEPT), so the numbers depend on declaration
    /// order.
    /// </summary>
    internal enum EgmNetFailureStage : int {
        EGMT_STAGE_NONE = 0, EGMT_STAGE_ARGUMENTS, EGMT_STAGE_RUNTIME_MODULE,
        EGMT_STAGE_RUNTIME_EXPORTS, EGMT_STAGE_RUNTIME_INITIALIZED,
        EGMT_STAGE_SOCKETS_INTERFACE, EGMT_STAGE_UTILS_INTERFACE,
        EGMT_STAGE_LOCAL_IDENTITY, EGMT_STAGE_INTERNAL,
        EGMT_STAGE_CALLBACK_REGISTRATION, EGMT_STAGE_CONNECTION,
        EGMT_STAGE_LISTEN_SOCKET, EGMT_STAGE_CONNECT, EGMT_STAGE_ACCEPT
    }

    internal enum EgmNetCallbackMode : int {
        EGMT_CALLBACK_MODE_UNKNOWN = 0, EGMT_CALLBACK_MODE_NOT_REGISTERED = 1,
        EGMT_CALLBACK_MODE_MANUAL_PUMP = 2, EGMT_CALLBACK_MODE_GAME_STEAMAPI_PUMP = 3
    }

    /// <summary>
    /// Four uints take 16 bytes, so expectedSteamId sits at offset 16 with no padding.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetContextConfig {
        public uint structSize, abiVersion, flags, reserved0;
        public ulong expectedSteamId;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetContextInfo {
        /// <summary>
        /// The three byte arrays are fixed inline buffers of 32, 32 and 512 bytes, and each must be
        /// exactly that length when marshalled.
        /// </summary>
        public uint structSize;
        public int nativeResult;
        public ulong contextToken, localSteamId;
        public int callbackDeliveryMode, callbackRegistrationIssued, queueCapacity, failureStage;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32)] public byte[] socketsInterfaceAcquired;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 32)] public byte[] utilsInterfaceAcquired;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] detail;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetContextStatus {
        public uint structSize;
        public int contextOpen;
        public ulong contextToken;
        public int callbackDeliveryMode, registeredSinks, queueDepth, queueCapacity, queueHighWater, droppedEvents, reserved0;
        public ulong eventsEnqueued, eventsDrained, lastCallbackTickMs, contextOpenedTickMs;
        public ulong successfulOpens, failedOpens, closedContexts, staleCallbackInvocations, eventsAbandoned;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] detail;
    }

    internal enum EgmNetEventType : int {
        EGMT_EVENT_NONE = 0,
        EGMT_EVENT_CONNECTION_STATUS_CHANGED = 1
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetEvent {
        public uint structSize;
        public int eventType;
        public ulong contextToken, sequence;
        public uint connectionHandle;
        public int oldState, newState, endReason, remoteIdentityType, reserved0;
        public uint listenSocket;
        public ulong remoteSteamId;
        public long userData, queuedAtMs;
        public int endDebugTruncated, reserved1;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 128)] public byte[] endDebug;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetConnectionState {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public uint connection;
        public int exists, state, endReason, realtimeStatusOk, reserved0;
        public ulong userData;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] detail;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetConnectionInfo {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public uint connection;
        public int exists, state, remoteIdentityType, remoteIdentitySize;
        public uint listenSocket;
        public int endReason, reserved0;
        public long connectionUserData;
        public ulong remoteSteamId;
        /// <summary>
        /// The remote IPv6 address is held as four uints inline.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public uint[] addressRemoteIpv6;
        public ushort addressRemotePort, reserved1;
        public uint popRemote, popRelay;
        public int flags, endDebugTruncated;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 128)] public byte[] endDebug;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 128)] public byte[] description;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] addressRemoteText;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] detail;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetLaneStats {
        public int laneId, weight, priority, qualityOk, messagesSent, messagesReceived, messagesAcked;
        public int reserved0;
        public long bytesSent, bytesReceived;
        public int qualityEncoded, pendingUnreliable, pendingReliable, sentUnackedReliable;
        public long queueTimeUsec;
        public int hasBoundaryCounters, reserved1;
        public long messagesConfirmedSent, externallyConfirmedMessagesSent;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] detail;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetConnectionStats {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public uint connection;
        public int exists, state, realtimeOk, lanesRequested, lanesReported, reserved0;
        public int pingMs;
        public float qualityLocal, qualityRemote, outPacketsPerSec, outBytesPerSec, inPacketsPerSec, inBytesPerSec;
        public int sendRateBytesPerSecond, pendingUnreliable, pendingReliable, sentUnackedReliable, maxJitterUsec, reserved1;
        public long queueTimeUsec;
        /// <summary>
        /// Eight lane records are inlined, each with its own 512-byte detail buffer, so this struct
        /// is much larger than its scalar fields suggest.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 8)]
        public EgmNetLaneStats[] lanes;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] detail;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetConnectRequest {
        public uint structSize, abiVersion;
        public ulong contextToken, remoteSteamId;
        public long connectionTag;
        public int virtualPort, allowIce;
        /// <summary>
        /// Embedded by value, so the size of EgmNetLaneConfigRequest shifts the offsets of the rate
        /// fields that follow.
        /// </summary>
        public EgmNetLaneConfigRequest lanes;
        public int minBytesPerSecond, maxBytesPerSecond;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetConnectResult {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public uint connection;
        public int lanesConfigured, lanesRequested, lanesResult, assignedToPollGroup, userDataApplied, failureStage;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] detail;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetAcceptRequest {
        public uint structSize, abiVersion;
        public ulong contextToken;
        public uint connection;
        public int allowIce;
        /// <summary>
        /// Also inlined by value; expectedToken's offset depends on that struct's size.
        /// </summary>
        public EgmNetLaneConfigRequest lanes;
        public ulong expectedToken;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 8)]
    internal struct EgmNetAcceptResult {
        public uint structSize;
        public int nativeResult;
        public ulong contextToken;
        public uint connection;
        public int accepted, acceptResult, lanesConfigured, lanesResult, assignedToPollGroup, failureStage;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 512)] public byte[] detail;
    }

    /// <summary>
    /// Four single-bit flags, 1 to 8, that can be combined.
    /// </summary>
    [Flags] public enum CompatWorldPointVfxExclusion { None = 0, CharacterAttached = 1, ProjectileImpactOrDeath = 2, Explosion = 4, ShadowPlayback = 8 }

    public enum CompatVfxEventOwner : byte { None = 0, ProjectileHitOrDeath = 1, ExploderBlast = 2 }

    public enum CompatExploderSuppressReason : byte {
        None = 0, ShadowPlayer, ShadowProjectile, ShadowActionDepth, ShadowEffectDepth,
        /// <summary>
        /// After None, values are implicit from 1 (ShadowPlayer) to 10 (OwnSlot).
        /// </summary>
        ReplayReentrant, DedicatedChannel, OwnedByPr18, DuplicateEvent, InvalidFrame, OwnSlot
    }

    public struct CompatPersistentVisualRecord {
        public byte Slot;
        public byte Flags;
        public uint InstanceId;
        public float OffsetX, OffsetY, OffsetZ;
        public float ScaleX, ScaleY, ScaleZ;
        public byte ColorR, ColorG, ColorB, ColorA;
        public short SortingOrder;
        public string AssetKey;
    }

    internal struct ConsumablePickupVfxEvent {
        internal byte Slot;
        internal ConsumablePickupVfxKind Kind;
        internal uint Sequence;
        internal ushort PickupId;
    }

    /// <summary>
    /// Starts at 1, so a zeroed Kind in ConsumablePickupVfxEvent names no kind.
    /// </summary>
    internal enum ConsumablePickupVfxKind : byte {
        Healing = 1,
        Armor = 2,
        Ammo = 3
    }

    internal struct CompatProjectileImpactVfxEvent {
        internal byte Slot;
        internal byte Kind;
        internal uint Sequence;
        internal uint ProjectileEventKey;
        internal ushort WireGunId;
        internal byte Flags;
        internal float PosX, PosY, NormalX, NormalY, VelX, VelY, RotationDeg;
    }

    /// <summary>
    /// Resolved is 0, so a zeroed value reads as success.
    /// </summary>
    internal enum CompatCustomGoopResolveResult : byte { Resolved = 0, Unregistered = 1, InvalidKey = 2, HashMismatch = 3 }

    /// <summary>
    /// In memory: five floats plus four colour bytes, 24 bytes in all.
    /// </summary>
    internal struct CompatBeamVertex {
        public float X, Y, Z, U, V; public byte R, G, B, A;
    }
    internal struct CompatBeamMeshHeader {
        public byte Slot, Count, Revision;
        public uint Id, Sequence;
        public ushort WireGunId;
        public byte Module, Variant, Kind, Part, Flags, Shader;
        public ushort SpriteId, TotalVertices, StartVertex, Pattern;
        public float PosX, PosY, PosZ, Emission;
        public byte TintR, TintG, TintB, TintA;
        public short SortingOrder;
        public byte Layer;
        public float BlackBullet, EmissiveColorPower;
    }
    internal static class CompatBeamMeshWire {
        public const byte MsgPlayerMesh = 121, MsgPlayerMeshEnds = 122, GenericBeamKind = 3;
        public const ushort NoGunWireId = ushort.MaxValue;
        /// <summary>
        /// MaxChunks is 29 because 2048 vertices at 72 per chunk need 28.44 chunks, rounded up.
        /// </summary>
        public const int HeaderSize = 64, VertexSize = 14, ChunkVertices = 72, MaxVertices = 2048, MaxChunks = 29;
        /// <summary>
        /// 64 + 72 × 14 = 1072 bytes for a full chunk.
        /// </summary>
        public const int MaxPacketBytes = HeaderSize + ChunkVertices * VertexSize;
        /// <summary>
        /// Equals the 24-byte in-memory size of CompatBeamVertex, while VertexSize gives 14 bytes
        /// per vertex in the packet.
        /// </summary>
        public const int VertexPendingBytes = 24;
        /// <summary>
        /// MaxPendingBytes is 4,194,304.
        /// </summary>
        public const int MaxPendingFrames = 384, MaxActiveBeams = 256, MaxPendingBytes = 4 * 1024 * 1024, MaxRejectedEntries = 256;
        public const float PendingReassemblySeconds = 0.25f, ActiveStaleSeconds = 1.25f;
        /// <summary>
        /// Written as a square so it can be set against a squared magnitude: a distance of 100000
        /// units gives 1e10.
        /// </summary>
        public const float MaxPositionSqrMagnitude = 100000f * 100000f;
        public const float MaxFloatPropertyAbs = 50000f, MaxVertexOffsetAbs = 511f;
        public const short MaxQuantizedVertexAbs = 32703;
        /// <summary>
        /// AllowedFlagsMask is the four flags together: 1 | 2 | 4 | 8 = 15.
        /// </summary>
        public const byte FlagVisible = 1, FlagPlayerSortingLayer = 2, FlagOverrideColor = 4, FlagTintColor = 8, AllowedFlagsMask = 15;
        /// <summary>
        /// MaxLayer 31 matches the highest of Unity's 32 layer indices.
        /// </summary>
        public const byte MaxShader = 2, MaxLayer = 31;
    }
}
