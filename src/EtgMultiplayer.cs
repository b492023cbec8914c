/*
 * Declares the plain data shapes of the multiplayer layer: byte-backed and int-backed enums for
 * protocol stages, verdicts and results, constant tables for persistence states and transaction
 * domains, and structs that carry one event, report or snapshot each as public fields. None of
 * these types has methods, so all behaviour lives with the code that fills and reads them. Many
 * structs pair a player slot with a sequence or revision number and a position. Because structs
 * and enums default to zero, the member that holds value 0 in each enum is what an unset field
 * reads as, which the comments below point out where it matters.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Payment progress on the local side of an NPC trade, one byte wide; its numbering differs
    /// from NpcTradePaymentStage (Paid is 3 here but 2 there), so converting between the two by
    /// casting the byte would change the meaning.
    /// </summary>
    internal enum NpcTradeLocalPayment : byte
    {
        Waiting = 0,
        Prepared = 1,
        Executing = 2,
        Paid = 3,
        Cancelled = 4,
        Uncertain = 5,
        Rejected = 6,
        /// <summary>
        /// None shares value 0 with Waiting, so a default-initialized field compares equal to both
        /// names.
        /// </summary>
        None = Waiting
    }
    /// <summary>
    /// None = 0 marks the absence of a stage (a refused report); the stages start at 1, so a
    /// zero-filled field cannot pass for Reserved.
    /// </summary>
    internal enum NpcTradePaymentStage : byte
    {
        None = 0,
        Reserved = 1,
        Paid = 2,
        Cancelled = 3,
        Uncertain = 4
    }
    /// <summary>
    /// Identifies a tutorial kill by a sequence number and the room's integer coordinates.
    /// </summary>
    internal struct NpcTutorialKill
    {
        internal uint Sequence;
        internal int RoomX;
        internal int RoomY;
    }
    /// <summary>
    /// Per-slot result of a parallel punchout; Rewards is an array, so copying this struct shares
    /// the same array rather than duplicating it.
    /// </summary>
    public struct ParallelPunchoutReport
    {
        public byte SessionId;
        public byte Slot;
        public byte Flags;
        public MinigameOutcome Outcome;
        public byte Phase;
        public byte HealthPct;
        public byte KeysDropped;
        public int[] Rewards;
    }
    public struct ParallelPunchoutSlotStatus
    {
        public byte State;
        public byte Phase;
        public byte HealthPct;
        public byte Keys;
    }
    /// <summary>
    /// ParticipantsMask and DoneMask are single bytes, so each can hold at most eight bits; Slots
    /// is a reference that a struct copy shares.
    /// </summary>
    public struct ParallelPunchoutStatus
    {
        public byte SessionId;
        public byte ParticipantsMask;
        public byte DoneMask;
        public byte BestKeys;
        public byte BestSlot;
        public ParallelPunchoutSlotStatus[] Slots;
    }
    /// <summary>
    /// Final team-level result of a parallel punchout; like the report, its Rewards array is shared
    /// between copies of the struct.
    /// </summary>
    public struct ParallelPunchoutTerminal
    {
        public byte SessionId;
        public byte ParticipantsMask;
        public MinigameOutcome TeamOutcome;
        public byte WinnerSlot;
        public byte TeamKeys;
        public byte DoneMask;
        public byte WinMask;
        public byte Flags;
        public int[] Rewards;
    }
    /// <summary>
    /// Unknown is 0, so an origin that was never set reads as Unknown.
    /// </summary>
    public enum PeerTransportOrigin
    {
        Unknown,
        Lan,
        Steam
    }
    /// <summary>
    /// Byte constants rather than an enum, so a field typed as byte accepts any value and only 0 to
    /// 3 carry these names.
    /// </summary>
    public static class PersistState
    {
        public const byte Clean      = 0;
        public const byte Dirty      = 1;
        public const byte Persisting = 2;
        public const byte Failed     = 3;
    }
    /// <summary>
    /// One armor drop for a player slot, with a sequence number, a 3D position, a height and a
    /// spin.
    /// </summary>
    public struct PlayerArmorDropEvent
    {
        public byte Slot;
        public bool Alternate;
        public uint Sequence;
        public float X;
        public float Y;
        public float Z;
        public float Height;
        public float Spin;
    }
    /// <summary>
    /// A default value has Kind 0, which matches no PlayerDustKind member because that enum starts
    /// at 1.
    /// </summary>
    internal struct PlayerDustEvent
    {
        internal PlayerDustKind Kind;
        internal byte Slot;
        internal byte Character;
        internal byte Flags;
        internal uint Sequence;
        internal float X;
        internal float Y;
        internal float Z;
        internal float Height;
        internal float Red;
        internal float Green;
        internal float Blue;
        internal float Alpha;
    }
    /// <summary>
    /// Values 10 through 17 run through the eight compass directions clockwise from North.
    /// </summary>
    internal enum PlayerDustKind : byte
    {
        Run = 1,
        Water = 2,
        Ripple = 3,
        Cheese = 4,
        Web = 5,
        Table = 6,
        Ghost = 7,
        RatDoor = 8,
        Custom = 9,
        North = 10,
        NorthEast = 11,
        East = 12,
        SouthEast = 13,
        South = 14,
        SouthWest = 15,
        West = 16,
        NorthWest = 17,
        Land = 18
    }
    /// <summary>
    /// Groups impact audio records under one owner slot; generation is a ushort, so incrementing
    /// past 65535 wraps to 0 in unchecked arithmetic.
    /// </summary>
    internal struct PlayerImpactAudioPacket
    {
        internal byte ownerSlot;
        internal ushort generation;
        internal PlayerImpactAudioRecord[] records;
    }
    /// <summary>
    /// A single impact sound keyed by shot id and ordinal, with a source timestamp in milliseconds;
    /// token is a string and is null in a default value.
    /// </summary>
    internal struct PlayerImpactAudioRecord
    {
        internal uint shotId;
        internal ushort ordinal;
        internal uint sourceMillis;
        internal float x;
        internal float y;
        internal float z;
        internal string token;
    }
    /// <summary>
    /// One playback frame of a remote player; clip and frame are bytes (0 to 255) and gunAngle is a
    /// ushort.
    /// </summary>
    public struct PlayoutFrame
    {
        public float x;
        public float y;
        public float sprX;
        public byte clip;
        public byte frame;
        public byte flags;
        public ushort gunId;
        public ushort gunAngle;
        public float gunOffsetX;
        public float gunOffsetY;
    }
    /// <summary>
    /// A default value has Accepted false and Reject None, so a zeroed result neither accepts nor
    /// names a reason; read Accepted rather than testing Reject alone.
    /// </summary>
    public struct PoseAcceptResult
    {
        public bool Accepted;
        public bool SameSampleRevision;
        public bool Discontinuity;
        public PoseReject Reject;
    }
    /// <summary>
    /// None is 0, the value carried when nothing was rejected.
    /// </summary>
    public enum PoseReject
    {
        None,
        IncarnationMismatch,
        SessionMismatch,
        StaleSequence,
        DuplicateSample,
        NonFiniteValue,
        Malformed
    }
    /// <summary>
    /// A pressure plate and door pair seen by one slot; Held records whether the plate is held
    /// down.
    /// </summary>
    internal struct PressureDoorEvent
    {
        public int DoorId;
        public uint Sequence;
        public byte Slot;
        public float DoorX;
        public float DoorY;
        public float PlateX;
        public float PlateY;
        public bool Held;
    }
    /// <summary>
    /// Projectile identity as sent over the wire: a kind byte, a ushort template, module and
    /// variant bytes, and an optional guid string.
    /// </summary>
    public struct ProjectileDescriptorWire2
    {
        public byte kind;
        public ushort template;
        public byte module;
        public byte variant;
        public string guid;
    }
    /// <summary>
    /// Stored as one byte on the wire. None (also named Absent) is 0, so a default value names
    /// no actor.
    /// </summary>
    public enum ProjectileReflectionActorKind : byte
    {
        None = 0,
        Absent = 0,
        Player = 1,
        Enemy = 2
    }
    /// <summary>
    /// Query is 0, so a default status reads as a query rather than as any reply.
    /// </summary>
    public enum ProjectileReflectionLeaseStatus : byte
    {
        Query = 0,
        Available = 1,
        Busy = 2,
        Unavailable = 3
    }
    /// <summary>
    /// Numbering starts at 1, so a zero byte decodes to no named message kind.
    /// </summary>
    public enum ProjectileReflectionMessageKind : byte
    {
        Request = 1,
        Release = 2,
        Released = 3,
        Grant = 4,
        Applied = 5,
        Result = 6,
        Snapshot = 7,
        LeaseQuery = 8,
        LeaseReply = 9
    }
    /// <summary>
    /// Int-backed, unlike the other reflection enums; Current is an alias of Stable (0), the
    /// default.
    /// </summary>
    public enum ProjectileReflectionPhase
    {
        Stable,
        AwaitingRelease,
        AwaitingApplication,
        Indeterminate,
        Retired,
        Current = Stable
    }
    /// <summary>
    /// A rat boss room operation keyed by room and sequence; Operation and FlagsOrVariant are raw
    /// bytes interpreted elsewhere.
    /// </summary>
    internal struct RatBossRoomFrame
    {
        internal int RoomKey;
        internal uint Sequence;
        internal byte Operation;
        internal byte FlagsOrVariant;
        internal float X;
        internal float Y;
    }
    /// <summary>
    /// One rat maze input sample for a slot, with its room, an exit flag, a position and a foot
    /// offset.
    /// </summary>
    internal struct RatMazeInputFrame
    {
        internal byte Slot;
        internal uint Sequence;
        internal int Room;
        internal bool InExit;
        internal float X;
        internal float Y;
        internal float FootOffsetX;
        internal float FootOffsetY;
    }
    /// <summary>
    /// A dig on the rat trapdoor: a ushort pixel index and radius plus a float amount.
    /// </summary>
    internal struct RatTrapdoorDig
    {
        internal ushort Pixel;
        internal ushort Radius;
        internal float Amount;
    }
    /// <summary>
    /// Empty is 0, so an unset result means nothing was received.
    /// </summary>
    public enum ReceiveResult
    {
        Empty,
        Packet,
        Rejected,
        Fatal
    }
    /// <summary>
    /// Present is false by default, so the zero bounds of an unset footprint do not describe a real
    /// room.
    /// </summary>
    public struct RoomFootprint
    {
        public bool Present;
        public int MinX;
        public int MinY;
        public int MaxX;
        public int MaxY;
    }
    /// <summary>
    /// Sent is 0, so default(SendResult), and any struct field of this type left unset, reads as
    /// Sent, along with its aliases Accepted, Ok and Submitted.
    /// </summary>
    public enum SendResult
    {
        Sent,
        Dropped,
        Failed,
        BufferConsumed,
        WouldBlock,
        NotConnected,
        InvalidPacket,
        NotAttempted,
        // Other names the callers give the same results.
        Accepted = Sent,
        Ok = Sent,
        Submitted = Sent,
        Fatal = Failed,
        PeerMissing = NotConnected
    }
    /// <summary>
    /// The first five members share values with ShrineCostKind (Money 0 through Key 4) but the rest
    /// differ, for example Stats is 6 here and 7 there, so the two enums cannot be cast into each
    /// other.
    /// </summary>
    public enum ShrineBenefitKind
    {
        Money,
        Health,
        Armor,
        Blank,
        Key,
        AmmoPercentage,
        Stats,
        CleanseCurse,
        SpawnChest,
        SpecificItem,
        Companion,
        Bloodthirst,
        Item,
        Shrine,
        AmmoPercent = AmmoPercentage,
        ReduceCurse = CleanseCurse,
        Keys = Key
    }
    public enum ShrineCostKind
    {
        Money,
        Health,
        Armor,
        Blank,
        Key,
        CurrentGun,
        BeatenGame,
        Stats,
        MoneyPerCurse,
        SpecificItem
    }
    /// <summary>
    /// The player's resources and flags captured for checking whether a shrine cost can be paid.
    /// </summary>
    public struct ShrineCostSnapshot
    {
        public int currency;
        public int keyBullets;
        public int blanks;
        public int totalCurse;
        public float health;
        public float maxHealth;
        public float armor;
        public bool infiniteKeys;
        public bool robot;
        public bool armorConversion;
        public bool hasCurrentGun;
        public bool currentGunDroppable;
        public bool currentGunInfiniteAmmo;
        public bool hasPast;
        public bool killedPast;
        public bool hasSpecificPassive;
        public bool statIsHealth;
        public float statAmount;
    }
    /// <summary>
    /// verdict defaults to Granted (0), so an unfilled decision reads as granted; donationRevision
    /// and donationCompletedRevision are kept as separate counters.
    /// </summary>
    public struct ShrineDecision
    {
        public ShrineVerdict verdict;
        public byte stateFlags;
        public byte donationMask;
        public uint donationRevision;
        public uint donationCompletedRevision;
        public bool duplicate;
        public bool relay;
        public bool relayToAll;
    }
    /// <summary>
    /// Unknown is 0 and Unsupported is last, bracketing the recognised shrine kinds.
    /// </summary>
    public enum ShrineKind
    {
        Unknown,
        Simple,
        Ammo,
        Blood,
        Cleanse,
        Dice,
        YV,
        Peace,
        Junk,
        Companion,
        Glass,
        Hero,
        Blank,
        Challenge,
        FallenAngel,
        AlternateGun,
        Beholster,
        Unsupported
    }
    /// <summary>
    /// costKind and benefitKind are plain ints rather than the shrine enums, so any integer can be
    /// stored in them.
    /// </summary>
    public struct ShrineMarkers
    {
        public bool simple;
        public bool beholster;
        public bool challenge;
        public bool alternateGun;
        public bool blank;
        public bool rng;
        public bool healthArmorSwap;
        public bool junk;
        public bool blood;
        public bool glass;
        public bool cleanse;
        public bool hero;
        public bool incrementMoneyCost;
        public bool canBeReused;
        public bool advanced;
        public int costKind;
        public int benefitKind;
        public bool hasSpawnChestBenefit;
        public bool hasCompanionBenefit;
        public bool costIsCurrentGun;
        public bool costIsHealthStat;
        public bool benefitIsHealth;
        public bool benefitIsAmmoPercent;
        public bool benefitIsStats;
        public bool benefitIsCurse;
        public bool benefitIsArmor;
    }
    /// <summary>
    /// None is 0, meaning no chest outcome.
    /// </summary>
    public enum ShrineOutcome : byte
    {
        None,
        RngChest,
        RewardChest,
        RoomClearChest
    }
    /// <summary>
    /// State of one shrine as carried in a message, including its verdict, transaction id,
    /// requester and donation revisions.
    /// </summary>
    public struct ShrineStateFields
    {
        public byte senderSlot;
        public byte flags;
        public int shrineId;
        public ShrineVerdict verdict;
        public uint txn;
        public byte requesterSlot;
        public uint requesterBinding;
        public byte donationMask;
        public uint donationRevision;
        public uint donationCompletedRevision;
    }
    /// <summary>
    /// A shrine use message carrying the transaction, position, decision value and chest result.
    /// </summary>
    public struct ShrineUseFields
    {
        public byte senderSlot;
        public byte flags;
        public int shrineId;
        public uint txn;
        public float x;
        public float y;
        public uint decision;
        public uint requesterBinding;
        public ShrineChestResult chest;
    }
    public enum ShrineUseKind
    {
        Consumption,
        OutcomeRequest,
        OutcomeRelay,
        Cancel,
        Failure,
        Request = Consumption,
        Reservation = Consumption,
        SettleSuccess = OutcomeRequest,
        SettleShortfall = Cancel,
        SettleFailure = Failure
    }
    /// <summary>
    /// Several ShrineUseKind aliases share values, so Request, Reservation and Consumption cannot
    /// be told apart once assigned.
    /// </summary>
    public struct ShrineUseRequest
    {
        public int shrineId;
        public uint txn;
        public int requesterSlot;
        public uint requesterBinding;
        public ShrineUseKind kind;
        public bool known;
        public bool inRange;
        public bool gateFailed;
        public bool reusable;
        public ShrineOutcome outcome;
        public bool hostRoll;
        public int donationSlot;
        public bool worldObjectBenefit;
        public int cellX;
        public int cellY;
    }
    /// <summary>
    /// Granted is 0, with Accepted as its alias, so a zero byte decodes as a granted verdict.
    /// </summary>
    public enum ShrineVerdict : byte
    {
        Granted,
        Spent,
        Rejected,
        Reserved,
        Failed,
        Recipe,
        Accepted = Granted
    }
    /// <summary>
    /// One timing sample for a source clock channel: source milliseconds, local receive time and
    /// display time.
    /// </summary>
    internal struct SourceClockTraceRow
    {
        internal byte channel;
        internal int slot;
        internal uint id;
        internal uint sourceMillis;
        internal float receivedAt;
        internal float displayTime;
        internal byte mode;
        internal byte flags;
    }
    /// <summary>
    /// Starts at 1, so a zero byte names no crystal kind.
    /// </summary>
    public enum StatusCrystalKind : byte
    {
        Freeze = 1,
        Cheese = 2
    }
    /// <summary>
    /// Phases run 1 to 3, from Attached through Debris to Gone.
    /// </summary>
    public enum StatusCrystalPhase : byte
    {
        Attached = 1,
        Debris = 2,
        Gone = 3
    }
    /// <summary>
    /// Accepted is 0, so a default admission value reads as accepted; every rejection is non-zero.
    /// </summary>
    public enum SteamAdmission
    {
        Accepted,
        RejectedNotInSession,
        RejectedUnknownPeer,
        RejectedNotExpectedRole,
        RejectedSlotTaken,
        RejectedSlotOutOfRange,
        RejectedTooManyClients,
        RejectedDuplicate
    }
    /// <summary>
    /// None is 0, the default when no Steam backend is selected.
    /// </summary>
    internal enum SteamBackendKind
    {
        None,
        LegacyP2P,
        Sockets
    }
    /// <summary>
    /// Accepted is 0 and is the default value.
    /// </summary>
    public enum SteamJoinDecision
    {
        Accepted,
        QueuedPendingInvite,
        RequiresExplicitLeave,
        RefusedUnavailable
    }
    /// <summary>
    /// Invalid is 0, so an unset target is invalid.
    /// </summary>
    public enum SteamJoinTarget
    {
        Invalid,
        IpAddress,
        SteamLobbyId
    }
    /// <summary>
    /// Every flag defaults to false and Reason to null.
    /// </summary>
    public struct SteamLobbyDecision
    {
        public bool StartHostSession;
        public bool OpenTransport;
        public bool BeginBaseline;
        public bool ReleaseHalfBuilt;
        public string Reason;
    }
    /// <summary>
    /// None aliases Unavailable (0); the numeric order lists a lobby's phases from creation through
    /// Playing to Leaving and Failed.
    /// </summary>
    public enum SteamLobbyPhase
    {
        Unavailable,
        Idle,
        CreatingLobby,
        LobbyReady,
        JoiningLobby,
        ValidatingMetadata,
        OpeningTransport,
        SessionHandshake,
        BaselineSync,
        Playing,
        Suspended,
        Reconnecting,
        Leaving,
        Failed,
        None = Unavailable
    }
    /// <summary>
    /// A Steam connection event tagged with both an operation generation and an attempt generation;
    /// Kind None (0) is its default.
    /// </summary>
    internal struct SteamPeerEvent
    {
        public SteamPeerEventKind Kind;
        public PeerHandle Peer;
        public ulong ConnectionToken;
        public long OperationGeneration;
        public long AttemptGeneration;
        public ulong RemoteSteamId;
        public int EndReason;
        public string EndDebug;
    }
    internal enum SteamPeerEventKind
    {
        None,
        IncomingConnection,
        Connected,
        Disconnected,
        Failed
    }
    /// <summary>
    /// UnreliableNoDelay is 0, so it is the default reliability.
    /// </summary>
    public enum SteamReliability
    {
        UnreliableNoDelay,
        Reliable
    }
    /// <summary>
    /// Unset, None and Unknown all alias Unselected (0), and FriendsOnly aliases Friends.
    /// </summary>
    public enum SteamRoomVisibility
    {
        Unselected,
        Public,
        Friends,
        Unset = Unselected,
        None = Unselected,
        Unknown = Unselected,
        FriendsOnly = Friends
    }
    /// <summary>
    /// SteamId is stored as a string rather than a number.
    /// </summary>
    public struct SteamRosterMember
    {
        public string SteamId;
        public string Name;
        public bool IsOwner;
        public bool IsHost;
        public bool IsSelf;
    }
    /// <summary>
    /// Buffer, Offset and Count mark the slice to send; Result defaults to SendResult.Sent (0)
    /// until it is assigned.
    /// </summary>
    internal struct SteamSocketSend
    {
        internal PeerHandle Peer;
        internal TransportSendPolicy Policy;
        internal byte[] Buffer;
        internal int Offset;
        internal int Count;
        internal SendResult Result;
    }
    /// <summary>
    /// None is 0; each other member names one distinct failure.
    /// </summary>
    internal enum SteamSocketsNativeFailure
    {
        None,
        PathEmpty,
        ModuleMissing,
        ModuleUntrusted,
        StampMissing,
        StampInvalid,
        StampMismatch,
        ArchitectureMismatch,
        ModuleLoadFailed,
        ModuleIdentityMismatch,
        ExportMissing,
        AbiMismatch,
        BuildIdMismatch,
        NativeFailure,
        DtoMismatch
    }
    /// <summary>
    /// Counters for a Steam transport, with byte and message totals as longs.
    /// </summary>
    internal struct SteamTransportStats
    {
        public SteamBackendKind Backend;
        public TransportState State;
        public int Listening;
        public int Connections;
        public int IncomingPending;
        public int EventsQueued;
        public int EventsDropped;
        public long LastCallbackPumpMs;
        public long MessagesSent;
        public long MessagesReceived;
        public long BytesSent;
        public long BytesReceived;
        public int DoubleFreeCallbacks;
        public int LiveBuffers;
    }
    /// <summary>
    /// A torch state change with a revision number; Request and Lit are separate flags.
    /// </summary>
    internal struct TorchEvent
    {
        internal int Id;
        internal int DamageTypes;
        internal uint Revision;
        internal float X;
        internal float Y;
        internal float VelocityX;
        internal float VelocityY;
        internal byte Slot;
        internal bool Request;
        internal bool Lit;
    }
    /// <summary>
    /// Numbering starts at 1, so domain 0 is unassigned.
    /// </summary>
    public static class TransactionDomains
    {
        public const byte Blank                = 1;
        public const byte Environment          = 2;
        public const byte PickupGrant          = 3;
        public const byte Death                = 4;
        public const byte ProjectileReflection = 5;
    }
    /// <summary>
    /// Outcome and State are raw bytes; Seq is a 64-bit sequence.
    /// </summary>
    public struct TransactionReceiveResult
    {
        public byte Outcome;
        public byte State;
        public ulong Seq;
        public string Reason;
    }
    /// <summary>
    /// State is 0 and is the default lane.
    /// </summary>
    internal enum TransportLane
    {
        State,
        Control,
        Event,
        Bulk
    }
    /// <summary>
    /// Maps one opcode byte to a channel, delivery kind and lane, with a name and the source of the
    /// entry.
    /// </summary>
    internal struct TransportOpcodePolicy
    {
        public byte Opcode;
        public ChannelId Channel;
        public DeliveryKind Delivery;
        public TransportLane Lane;
        public TransportPolicySource Source;
        public string Name;
    }
    /// <summary>
    /// Audited is 0 and is the default.
    /// </summary>
    internal enum TransportPolicySource
    {
        Audited,
        Planned
    }
    public struct TransportSendPolicy
    {
        public ChannelId Channel;
        public DeliveryKind Delivery;
    }
    /// <summary>
    /// Closed is 0, aliased by Inactive; Connecting (4) comes after Failed, so numeric order does
    /// not follow connection order.
    /// </summary>
    public enum TransportState
    {
        Closed,
        Listening,
        Connected,
        Failed,
        Connecting,
        Inactive = Closed
    }
    internal enum UiButtonKind
    {
        Primary,
        Secondary,
        Danger
    }
    /// <summary>
    /// Header of a wrapped message; InnerOffset and InnerLength locate the inner payload within the
    /// surrounding buffer.
    /// </summary>
    public struct WireEnvelope
    {
        public byte EnvelopeType;
        public byte Scope;
        public ushort Floor;
        public uint SessionEpoch;
        public Guid WireSessionId;
        public uint OriginBindingId;
        public int InnerOffset;
        public int InnerLength;
    }
}
