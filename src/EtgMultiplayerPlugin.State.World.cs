// State of rooms, doors, floors, traps, carts, environment.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections.Generic;
using System.Reflection;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.ActiveItemProfiles.cs
        private TeleporterUse teleporterApplyingUse;

        // EtgMultiplayerPlugin.ActiveItemLedger.cs
        private Dictionary<int, DrillTransitionContext> drillClientRooms = new Dictionary<int, DrillTransitionContext>();
        /// <summary>
        /// A List, not a set: Add accepts a value that is already present, and Contains walks every
        /// entry, so each lookup gets slower as the list grows.
        /// </summary>
        private List<ulong> teleporterFlashApplied = new List<ulong>();

        // EtgMultiplayerPlugin.DoorLock.State.cs
        private List<DungeonDoorController> doorIndexControllerScratch = new List<DungeonDoorController>();
        /// <summary>
        /// A uint that starts at 0. Incremented past 4294967295 in the default unchecked context,
        /// it wraps to 0. An equality test between two epochs keeps working across the wrap, but a
        /// greater-than test does not.
        /// </summary>
        private uint doorIndexEpoch;
        private int doorIndexFloor;
        private List<InteractableLock> doorIndexLockScratch = new List<InteractableLock>();
        private float doorIndexRefreshAt;
        private int doorIndexRoomCount;
        /// <summary>
        /// Holds a Unity object reference. After the object is destroyed, the field still refers to
        /// it, and Unity's overloaded == reports it equal to null until the field is assigned
        /// again.
        /// </summary>
        private GameObject doorIndexRoomsHost;
        private List<GameObject> doorIndexRoots = new List<GameObject>();
        /// <summary>
        /// Typed as object, so each entry has to be cast back before use, and any value-type entry
        /// is boxed when it is added.
        /// </summary>
        private List<object> doorReplayTargets = new List<object>();
        private float doorSnapshotAt;
        private int doorSnapshotFloor;
        private int doorSnapshotIndex;
        private List<object> doorSnapshotTargets = new List<object>();
        private float doorStateDrainAt;
        private bool doorStateDrainReady;
        /// <summary>
        /// A List keeps insertion order and allows repeats. expiredDoorStates on the next line is a
        /// HashSet: its Add returns false and changes nothing for an int already present.
        /// </summary>
        private List<int> doorStateOrder = new List<int>();
        private HashSet<int> expiredDoorStates = new HashSet<int>();
        private List<InteractableLock> placedDoorLocks = new List<InteractableLock>();

        // EtgMultiplayerPlugin.DrillRoomEvents.cs
        private DrillRoomEvent? drillReplayCreation;

        // EtgMultiplayerPlugin.TrapAndSwitchState.cs
        private MethodInfo hangingFallInteracted;
        /// <summary>
        /// Plain int counters start at 0. In an unchecked context, an increment past int.MaxValue
        /// wraps to int.MinValue.
        /// </summary>
        private int hangingTriggerPublishes;
        private int hangingTriggerReplays;
        /// <summary>
        /// Static, unlike most fields here. One value is shared by every plugin instance and
        /// outlives any single instance. It keeps whatever Dungeon it holds referenced until it is
        /// overwritten.
        /// </summary>
        private static Dungeon trapIndexDungeon;
        private static FloorScenes trapIndexScenes;

        // EtgMultiplayerPlugin.EnvironmentApply.cs
        private int environmentNoWorkMissingCache;
        private int environmentRequestsApplied;
        private int environmentResolveBusyReplies;
        private int environmentTerminalReplies;
        private int environmentUnknownReplies;

        // EtgMultiplayerPlugin.ColumnsAndEscape.cs
        private int environmentBroadcastCursor;
        private List<EnvironmentState> environmentBroadcastScratch = new List<EnvironmentState>();
        /// <summary>
        /// These three counters are long rather than int, so they cannot realistically reach their
        /// limit in one run. The int counters beside them wrap at int.MaxValue.
        /// </summary>
        private long environmentColumnPublishes;
        private long environmentColumnReadFailures;
        private long environmentColumnReplays;
        private int environmentFlipBroadcastCursor;
        /// <summary>
        /// A list of pairs rather than a dictionary. The same int key may appear in several
        /// entries, and the order follows insertion.
        /// </summary>
        private List<KeyValuePair<int, Vector2>> environmentFlipBroadcastScratch = new List<KeyValuePair<int, Vector2>>();
        /// <summary>
        /// This map and the next are both keyed by int, but they are separate. Removing a key from
        /// one leaves any entry under that key in the other.
        /// </summary>
        private Dictionary<int, uint> environmentFlipConvergenceRevision = new Dictionary<int, uint>();
        private Dictionary<int, float> environmentFlipConvergenceUntil = new Dictionary<int, float>();
        private int environmentMaintenanceStage;
        private int environmentPushCursor;
        private int environmentRequestCounterResets;
        private float environmentSnapshotTimer;
        /// <summary>
        /// A nullable struct that starts with HasValue false. Reading .Value before a value is
        /// assigned throws InvalidOperationException.
        /// </summary>
        private TableFlipOrigin? tableChainOrigin;
        private FlippableCover tableRageSource;

        // EtgMultiplayerPlugin.FloorReadyAndTrace.cs
        private float floorReadySendTimer;
        /// <summary>
        /// 256 slots, so every value from 0 through 255, the full byte range, is a valid index. 256
        /// or a negative index throws IndexOutOfRangeException. All slots start at 0.
        /// </summary>
        private int[] floorTransitionDispatch = new int[256];
        /// <summary>
        /// Six slots, indexes 0 to 5, each starting at 0. Any index outside that range throws.
        /// </summary>
        private int[] floorTransitionGates = new int[6];
        private float floorTransitionLastDispatch;
        private float floorTransitionLastPacket;
        private float floorTransitionStageStarted;
        private bool floorTransitionTraceActive;
        private uint floorTransitionTraceEpoch;
        private int floorTransitionTraceFloor;
        private int floorTransitionTraceLines;
        private float floorTransitionTraceNextLog;
        /// <summary>
        /// These string fields start null until first assigned. Calling a string method on one
        /// before then throws NullReferenceException.
        /// </summary>
        private string floorTransitionTraceScene;
        private string floorTransitionTraceStage;
        private float floorTransitionTraceStarted;
        private string floorTransitionTraceWire;

        // EtgMultiplayerPlugin.FuselierTraps.cs
        private static long gapLastTick;

        // EtgMultiplayerPlugin.GunSoul.WorldRecovery.cs
        private uint drillRoomAppliedSequence;
        private uint drillRoomSentSequence;

        // EtgMultiplayerPlugin.Kickables.cs
        private float kickableClock;
        private int kickableCursor;
        private int kickableKickAudioBuffered;
        private int kickableKickAudioCaptured;
        private int kickableKickAudioDuplicate;
        private int kickableKickAudioEmitterCursor;
        /// <summary>
        /// Four slots, all null until filled. The array never grows, so an index of 4 or more
        /// throws.
        /// </summary>
        private GameObject[] kickableKickAudioEmitters = new GameObject[4];
        private uint kickableKickAudioEpoch;
        private int kickableKickAudioFloor;
        private int kickableKickAudioLogLines;
        private int kickableKickAudioMissingEmitter;
        private uint kickableKickAudioNextSeq;
        private int kickableKickAudioNoBinding;
        private KickableKickAudioPending kickableKickAudioPending;
        /// <summary>
        /// A first-in, first-out queue. Dequeue on an empty queue throws InvalidOperationException,
        /// and the Queue type itself sets no size limit.
        /// </summary>
        private Queue<KickableKickAudioWire.Record> kickableKickAudioQueue = new Queue<KickableKickAudioWire.Record>();
        private int kickableKickAudioQueueFull;
        private int kickableKickAudioReceived;
        private int kickableKickAudioRejected;
        private int kickableKickAudioReplayed;
        private int kickableKickAudioReplayFailed;
        private int kickableKickAudioSendAttempts;
        private int kickableKickAudioSendFailed;
        private int kickableKickAudioSendNotConnected;
        private int kickableKickAudioSent;
        private Guid kickableKickAudioSession;
        private float kickableResendAt;
        private int kickableResendCursor;
        /// <summary>
        /// A uint sequence that starts at 0 and wraps to 0 after uint.MaxValue in unchecked
        /// arithmetic.
        /// </summary>
        private uint kickableSequence;
        /// <summary>
        /// The list and the dictionary below are separate containers. Adding a snapshot to one does
        /// not add it to the other.
        /// </summary>
        private List<KickableSnapshot> kickableSnapshotList = new List<KickableSnapshot>();
        private Dictionary<int, KickableSnapshot> kickableSnapshots = new Dictionary<int, KickableSnapshot>();
        private int layoutMismatches;

        // EtgMultiplayerPlugin.Magnificence.cs
        private bool mapTeleportHooksInstalled;
        private int mapTeleportPendingAttempts;
        private float mapTeleportPendingNextAt;
        private RoomHandler mapTeleportPendingRoom;
        private uint mapTeleportPendingTxn;
        /// <summary>
        /// Static and given no initialiser, so it is null until assigned. Once set, every plugin
        /// instance reads the same handle.
        /// </summary>
        private static FieldInfo mapTeleportTargetField;
        private uint mapTeleportTxnCounter;

        // EtgMultiplayerPlugin.MineCart.Requests.cs
        private Dictionary<int, float> cartAppearanceLogAt = new Dictionary<int, float>();
        private Dictionary<int, Vector2> cartAuthoritativePose = new Dictionary<int, Vector2>();
        private int cartBoardRejects;
        private int cartBoardRequests;
        private int cartBoardsApplied;
        /// <summary>
        /// Maps int to int. The indexer throws KeyNotFoundException for an absent key, so reading
        /// an id that may be missing needs TryGetValue or ContainsKey first.
        /// </summary>
        private Dictionary<int, int> cartDrivers = new Dictionary<int, int>();
        private int cartDriverTransfers;
        private int cartEvictions;
        /// <summary>
        /// A list of int keys kept beside the per-cart dictionaries. Because List does not reject
        /// repeats, the same key can appear more than once.
        /// </summary>
        private List<int> cartKeyOrder = new List<int>();
        private int cartLeaveRequests;
        private int cartPoseRejects;
        private int cartPoseReports;
        private Dictionary<int, float> cartPoseSampleAt = new Dictionary<int, float>();
        private Dictionary<int, float> cartPoseSentAt = new Dictionary<int, float>();
        private Dictionary<int, Vector2> cartPoseStep = new Dictionary<int, Vector2>();
        private int cartRequestExpired;
        private int cartRequestRetries;
        private Dictionary<int, int> cartRestateCalls = new Dictionary<int, int>();
        private Dictionary<int, int> cartRestateCallsAtLog = new Dictionary<int, int>();
        private Dictionary<int, int> cartRestateCount = new Dictionary<int, int>();
        private Dictionary<int, int> cartRestateFrame = new Dictionary<int, int>();
        private Dictionary<int, float> cartRidersChangedAt = new Dictionary<int, float>();
        private Dictionary<int, string> cartRidersSignature = new Dictionary<int, string>();
        private Dictionary<int, float> cartStateAt = new Dictionary<int, float>();
        private Dictionary<int, float> cartStateSentAt = new Dictionary<int, float>();
        private int cartStatesSent;
        private int cartUnresolved;
        private Dictionary<int, string> cartWheelClip = new Dictionary<int, string>();
        private Dictionary<int, float> cartWheelFraction = new Dictionary<int, float>();
        /// <summary>
        /// Keys use the default string comparer, which is ordinal and case-sensitive. Two names
        /// that differ only in case get separate entries.
        /// </summary>
        private Dictionary<string, float> mineCartLogLast = new Dictionary<string, float>();
        private int mineCartLogSuppressed;
        private List<int> mineCartUnverifiedScratch = new List<int>();

        // EtgMultiplayerPlugin.MineCart.Mirrors.cs
        private long cartAppearanceLogSuppressed;
        private int cartAppearanceTicks;
        private int cartDepthWrites;
        private int cartDriverBoardTimeouts;
        private int cartDriverNativeLeaves;
        private List<int> cartKeyScratch = new List<int>();
        private bool cartLocalDriverNative;
        private float cartLocalDriverSince;
        private int cartLocalRole;
        private MineCartController cartLocalRoleCart;
        private int cartPins;
        /// <summary>
        /// A map of maps. The outer TryGetValue yields null for an absent cart, so an inner
        /// dictionary has to be created before anything can be counted under that cart.
        /// </summary>
        private Dictionary<int, Dictionary<string, int>> cartRestateBails = new Dictionary<int, Dictionary<string, int>>();
        private Dictionary<int, int> cartRestateLastFrame = new Dictionary<int, int>();
        private List<int> cartRidersScratch = new List<int>();
        private int cartStaleTables;
        private int cartStateRejects;
        private int cartStatesReceived;
        private int cartWheelPlays;
        private int cartWheelStops;

        // EtgMultiplayerPlugin.MineFlayerTrails.cs
        private int cartDriverEvacuations;
        private int cartPinsReleased;
        private bool mineFlayerTrailBound;
        private Dictionary<uint, MineFlayerTrailCapture> mineFlayerTrailCaptures = new Dictionary<uint, MineFlayerTrailCapture>();
        private MineFlayerTrailResources mineFlayerTrailClientResource;
        private uint mineFlayerTrailEpoch;
        private int mineFlayerTrailErrors;
        private int mineFlayerTrailFloor;
        /// <summary>
        /// Typed as object, so == compares references. Two separate boxes of the same value are not
        /// == to each other, while Equals compares the values.
        /// </summary>
        private object mineFlayerTrailGeneration;
        private float mineFlayerTrailHostClock;
        private int mineFlayerTrailHostErrors;
        private Dictionary<int, MineFlayerTrailOwner> mineFlayerTrailOwners = new Dictionary<int, MineFlayerTrailOwner>();
        private List<PeerHandle> mineFlayerTrailPeers = new List<PeerHandle>();
        private Dictionary<uint, MineFlayerTrailCapture> mineFlayerTrailPending = new Dictionary<uint, MineFlayerTrailCapture>();
        private bool mineFlayerTrailPumped;
        private uint mineFlayerTrailPumpFrame;
        private List<uint> mineFlayerTrailQueued = new List<uint>();
        private List<uint> mineFlayerTrailRemoved = new List<uint>();
        private MineFlayerTrailReplay mineFlayerTrailReplay = new MineFlayerTrailReplay();
        /// <summary>
        /// Coroutine is the handle that StartCoroutine returns. It can be passed to StopCoroutine
        /// on the MonoBehaviour that started it, and it starts null.
        /// </summary>
        private Coroutine mineFlayerTrailRoutine;
        /// <summary>
        /// A delegate field that starts null. Invoking it before it is assigned throws
        /// NullReferenceException.
        /// </summary>
        private Func<PeerHandle, byte[], SendResult> mineFlayerTrailSend;
        private MineFlayerTrailSender mineFlayerTrailSender = new MineFlayerTrailSender();
        private Guid mineFlayerTrailSession;
        private int mineFlayerTrailStreamErrors;
        private List<uint> mineFlayerTrailStreamRemovals = new List<uint>();
        private Dictionary<uint, MineFlayerTrailStream> mineFlayerTrailStreams = new Dictionary<uint, MineFlayerTrailStream>();
        private Dungeon mineFlayerTrailWorld;

        // EtgMultiplayerPlugin.SessionAndEnemyTick.cs
        private int floorFingerprintDungeonId;
        private uint floorFingerprintLastHash;
        private int floorFingerprintLines;
        private int floorFingerprintLogged;
        private int floorFingerprintRoomCount;
        private float nextFloorFingerprintCheck;

        // EtgMultiplayerPlugin.EnemyChildAnimAndGhostTick.cs
        private Dictionary<string, float> viewportGateLogAt = new Dictionary<string, float>();
        private Dictionary<string, float> viewportRejectLogAt = new Dictionary<string, float>();

        // EtgMultiplayerPlugin.DiagnosticsAndShutdown.cs
        private Dictionary<PathMover, MovingHazardNodeWait> movingHazardNodeWaits = new Dictionary<PathMover, MovingHazardNodeWait>();
        private uint movingHazardNodeWaitSequence;

        // EtgMultiplayerPlugin.ShotModelAndPressureOrigin.cs
        private int pressureCollisionOriginFrame;
        /// <summary>
        /// Dictionary keys use CollisionData's own Equals and GetHashCode. If those compare
        /// references, two objects with equal contents still map to separate entries.
        /// </summary>
        private Dictionary<CollisionData, PressureCollisionOrigin> pressureCollisionOrigins = new Dictionary<CollisionData, PressureCollisionOrigin>();
        private uint pressureContactGeneration;
        private List<PressureDoorBinding> pressureDoorBindings = new List<PressureDoorBinding>();
        private List<PressureDoorTerminal> pressureDoorTerminals = new List<PressureDoorTerminal>();

        // EtgMultiplayerPlugin.PressureDoorsAndPerfItems.cs
        private List<PressureDoorContact> pressureDoorContacts = new List<PressureDoorContact>();
        private float pressureDoorReplayClock;
        private int pressureDoorTerminalCursor;
        private float pressureDoorTerminalTimer;

        // EtgMultiplayerPlugin.RocketsAndRollDamage.cs
        private HashSet<int> completedRocketIds = new HashSet<int>();
        private List<KeyValuePair<int, RocketEnd>> rocketEndTick = new List<KeyValuePair<int, RocketEnd>>();
        private int rocketLandingsApplied;
        private float rocketSendTimer;
        private SceneAssetCache<RocketTemplateKey, SkyRocket> rocketTemplates = new SceneAssetCache<RocketTemplateKey, SkyRocket>();
        private Dictionary<int, RocketVisual> rocketVisuals = new Dictionary<int, RocketVisual>();
        private List<KeyValuePair<int, RocketVisual>> rocketVisualTick = new List<KeyValuePair<int, RocketVisual>>();

        // EtgMultiplayerPlugin.NetworkRooms.TickAndScarf.cs
        private HashSet<RoomHandler> revealedMapRooms = new HashSet<RoomHandler>();

        // EtgMultiplayerPlugin.TeamRoomAndSettlementCards.cs
        private List<DrillRoomEvent> drillRoomHistory = new List<DrillRoomEvent>();

        // EtgMultiplayerPlugin.TeleporterAndObstacleGhosts.cs
        private uint teleporterTelefragOrdinal;

        // EtgMultiplayerPlugin.Routines.GuideAndGunon.cs
        private int dungeonLayoutsCaptured;
        private int dungeonLayoutsReplayed;

        // EtgMultiplayerPlugin.Players.cs
        private float viewportSendTimer;
    }
}
