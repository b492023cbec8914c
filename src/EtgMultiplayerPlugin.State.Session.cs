// State of the network session: peers, connection, recovery.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections.Generic;
using System.Text;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.ActiveItemUse.cs
        private RoomHandler pendingEscapeFrom;
        private RoomHandler pendingEscapeTo;
        /// <summary>
        /// Nullable, so it starts as null and null is distinct from every real vector value; read
        /// .Value only after checking HasValue, because .Value on a null Nullable throws
        /// InvalidOperationException.
        /// </summary>
        private Vector2? pendingRoomObjectCell;
        private RoomHandler pendingRopeFrom;
        private RoomHandler pendingRopeTo;
        /// <summary>
        /// Unity overloads == for GameObject: once the object is destroyed, a null test on this
        /// field reports true even though the field still holds the managed reference, so a null
        /// check here also covers a destroyed object.
        /// </summary>
        private GameObject pendingSummonPrefab;
        private RoomHandler pendingSummonRoom;
        private int pendingTeleporterResult;

        // EtgMultiplayerPlugin.BigShotgun.cs
        private Dictionary<uint, PendingBigShotgun> pendingBigShotgun = new Dictionary<uint, PendingBigShotgun>();

        // EtgMultiplayerPlugin.Blank.Requests.cs
        private int blanksBroadcastReceived;

        // EtgMultiplayerPlugin.BossState.Host.cs
        private List<BossFrame> hostBossFrames = new List<BossFrame>();
        private bool hostBossPitTilesBlocked;
        private IntVector2 hostBossPitTilesRoom;
        private int hostBossStateClearRemaining;

        // EtgMultiplayerPlugin.BossIntro.Snapshot.cs
        private int clientBossIntroFrames;
        private string clientOldKingIntroClip;
        private bool clientOldKingIntroStarted;

        // EtgMultiplayerPlugin.BossBarsAndFlags.cs
        private List<uint> pendingCoopPastRewardEvents = new List<uint>();

        // EtgMultiplayerPlugin.BossLightAndMusic.cs
        private bool clientBossMusicDragunTwo;
        private ushort clientBossMusicOwnerId;
        private string clientBossMusicTrack;
        private bool clientBossMusicVictoryEnding;

        // EtgMultiplayerPlugin.BossRevivalAndRewards.cs
        private GameObject clientBossMusicAppliedEmitter;
        private int clientBossMusicAppliedOwnerId;
        private bool clientBossMusicAppliedPlaying;
        private string clientBossMusicAppliedTrack;
        private bool clientBossMusicAppliedVictoryEnding;
        private bool clientBossMusicHasApplied;
        private int clientBossMusicSilentRetries;

        // EtgMultiplayerPlugin.ChestCarry.Announces.cs
        private Dictionary<uint, PendingChestCarry> pendingChestCarries = new Dictionary<uint, PendingChestCarry>();
        /// <summary>
        /// A List&lt;uint&gt; keeps insertion order and allows duplicates, while .NET gives no
        /// ordering guarantee when enumerating a Dictionary, so the dictionary above cannot supply
        /// an order by itself.
        /// </summary>
        private List<uint> pendingChestCarryOrder = new List<uint>();

        // EtgMultiplayerPlugin.ChestCarry.HostResolve.cs
        private List<long> hostCarryResolvedOrder = new List<long>();
        /// <summary>
        /// HashSet.Add returns false for a value already present instead of throwing, so a repeated
        /// token can be detected in a single call; the set keeps no usable order, so any order over
        /// these tokens has to come from a list.
        /// </summary>
        private HashSet<long> hostCarryResolvedTokens = new HashSet<long>();
        private List<long> hostCarryResolvePacketOrder = new List<long>();
        /// <summary>
        /// Values are byte[] references, so the dictionary makes no copy of its own; writing into
        /// an array after storing it also changes what a later lookup returns.
        /// </summary>
        private Dictionary<long, byte[]> hostCarryResolvePackets = new Dictionary<long, byte[]>();
        private Dictionary<long, HostChestCarry> hostChestCarries = new Dictionary<long, HostChestCarry>();
        private List<long> hostChestCarryOrder = new List<long>();
        /// <summary>
        /// A uint counter: in C#'s default unchecked context, incrementing 4294967295 wraps to 0,
        /// so values repeat after 2^32 steps; every uint converts to long without loss, so its
        /// values fit the long-keyed collections above.
        /// </summary>
        private uint hostChestCarryToken;

        // EtgMultiplayerPlugin.Combat.EnemyHits.cs
        private int hostHitsAppliedDeferred;
        private int hostHitsDeferred;
        private int hostHitsQueueMax;
        private int hostHitsQueueRejected;
        private float postHitHealth;
        private float preHitHealth;

        // EtgMultiplayerPlugin.Compat.ChestVisuals.cs
        private Dictionary<int, ClientChestReconnectState> clientChestReconnectStates = new Dictionary<int, ClientChestReconnectState>();
        private Dictionary<int, ClientCustomChestState> clientCustomChestStates = new Dictionary<int, ClientCustomChestState>();
        private Dictionary<int, HostChestReconnectRecord> hostChestReconnectRecords = new Dictionary<int, HostChestReconnectRecord>();
        private Dictionary<int, HostCustomChestBinding> hostCustomChestBindings = new Dictionary<int, HostCustomChestBinding>();
        /// <summary>
        /// Keyed by Chest instances, so lookups use Chest's Equals and GetHashCode; an entry, and
        /// the Chest reference it holds, stays reachable until it is removed from the map.
        /// </summary>
        private Dictionary<Chest, int> hostCustomChestIdByInstance = new Dictionary<Chest, int>();

        // EtgMultiplayerPlugin.Coin.WorldClaims.cs
        private Dictionary<uint, CoinClaimTransaction> clientClaims = new Dictionary<uint, CoinClaimTransaction>();

        // EtgMultiplayerPlugin.Coin.Grants.cs
        private Dictionary<ulong, PendingIncomeCommit> pendingIncomeCommits = new Dictionary<ulong, PendingIncomeCommit>();
        private Dictionary<uint, PendingPersonalCoinCredit> pendingPersonalCoinCredits = new Dictionary<uint, PendingPersonalCoinCredit>();

        // EtgMultiplayerPlugin.Coin.IncomeState.cs
        private int clientWalletPersistValue;

        // EtgMultiplayerPlugin.EnemyKillAndLaser.cs
        private Dictionary<AIActor, int> hostEnemyLaserCandidates = new Dictionary<AIActor, int>();
        private Dictionary<Gun, HostEnemyLaser> hostEnemyLaserGuns = new Dictionary<Gun, HostEnemyLaser>();
        private Dictionary<int, HostEnemyLaser> hostEnemyLasers = new Dictionary<int, HostEnemyLaser>();
        /// <summary>
        /// Two-level map: the initializer creates only the empty outer dictionary, so an inner
        /// Dictionary&lt;PeerHandle, ...&gt; has to be created and stored under a uint key before
        /// any recipient can be added for that key.
        /// </summary>
        private Dictionary<uint, Dictionary<PeerHandle, EnemyKillProgressRecipient>> pendingEnemyKillProgress = new Dictionary<uint, Dictionary<PeerHandle, EnemyKillProgressRecipient>>();

        // EtgMultiplayerPlugin.EnemyStatusAndFlash.cs
        private List<AIActor> pendingEnemySpawnPositions = new List<AIActor>();

        // EtgMultiplayerPlugin.EnemyTransmogrify.cs
        private ClientTransmogrifyView clientTransmogrifyView;

        // EtgMultiplayerPlugin.FloorReadyAndTrace.cs
        private byte clientArkReset;
        private bool clientFloorNativeWaitStarted;
        private bool clientFloorWaitFailed;
        private PeerHandle clientFloorWaitHost;
        /// <summary>
        /// Stored as a float: near 100000 its step between representable values is about 0.0078, so
        /// subtracting two values that large loses millisecond detail.
        /// </summary>
        private float clientFloorWaitStartedAt;
        private int clientNativeLoadErrors;
        private float clientNativeLoadLogAt;
        private float clientNativeLoadStartedAt;
        private bool hasPendingRoomSeal;
        private bool networkRestartInputHeld;
        private bool pendingRoomSealed;
        /// <summary>
        /// Queue is FIFO: Dequeue returns the oldest item, and on an empty queue it throws
        /// InvalidOperationException, so Count has to be checked before each Dequeue.
        /// </summary>
        private Queue<RecoveryReceiveWork> recoveryReceiveQueue = new Queue<RecoveryReceiveWork>();

        // EtgMultiplayerPlugin.FoyerShortcutAndRush.cs
        private int clientFoyerShortcutSeq;
        /// <summary>
        /// A ushort wraps from 65535 to 0 on increment, so values stored here repeat every 65536
        /// steps; the int on the line above does not wrap at that point, so the two only agree
        /// below 65536.
        /// </summary>
        private ushort hostFoyerShortcutSeq;
        private float nextClientShortcutRequestAt;
        private int pendingFoyerShortcutDefinedIndex;
        private byte pendingFoyerShortcutFlags;
        private string pendingFoyerShortcutTarget;

        // EtgMultiplayerPlugin.Goop.Ops.cs
        private int clientGoopBaselinePhase;
        /// <summary>
        /// Another FIFO queue: items come out in the order they were enqueued, and Dequeue on an
        /// empty queue throws, so Count must be checked first.
        /// </summary>
        private Queue<PendingGoopOp> pendingGoopOps = new Queue<PendingGoopOp>();

        // EtgMultiplayerPlugin.Goop.RepairAndCuts.cs
        private float clientGoopBaselineAt;
        private int clientGoopBaselineChunks;
        private int clientGoopBaselineFloor;
        private uint clientGoopBaselineHash;
        private uint clientGoopBaselineNewestId;
        private ulong clientGoopBaselineOpCut;
        private uint clientGoopBaselineReceivedCells;
        /// <summary>
        /// A List, so Contains here is a linear scan over every stored id; the HashSet fields in
        /// this class answer membership without scanning.
        /// </summary>
        private List<uint> clientGoopBaselineVerifiedIds = new List<uint>();

        // EtgMultiplayerPlugin.Goop.BaselineCut.cs
        private uint hostGoopBaselineId;

        // EtgMultiplayerPlugin.Goop.BaselineTransfer.cs
        private uint clientGoopBaselineDecodedCells;
        private ulong clientGoopBaselineDefinitionHash;
        /// <summary>
        /// These counters are 64-bit longs, so totals above int.MaxValue (2147483647) still fit
        /// without wrapping.
        /// </summary>
        private long clientGoopBaselineInstallCovered;
        private long clientGoopBaselineInstallDropped;
        private long clientGoopBaselineInstallExpected;
        private uint clientGoopBaselineInstallId;
        private long clientGoopBaselineInstallSeen;
        private long clientGoopBaselineInstallWanted;
        private long clientGoopBaselineInstallWritten;

        // EtgMultiplayerPlugin.GuideEndingAndGullIntro.cs
        private bool clientEndingReplayAborted;

        // EtgMultiplayerPlugin.GunSoul.RoomReset.cs
        private float clientRecoveryTimer;
        private RoomHandler networkGunSoulBonfire;

        // EtgMultiplayerPlugin.HeartStorage.cs
        private Dictionary<uint, PendingHeartRequest> pendingHeartRequests = new Dictionary<uint, PendingHeartRequest>();

        // EtgMultiplayerPlugin.TeamVitalsHud.cs
        private bool clientHostResumeApplied;
        private float clientHostResumeDiagTimer;
        private bool clientHostSelectingCharacter;
        private bool clientRecoveryCompletionActive;
        private float hostCheckpointRetry;
        private int hostCheckpointWrites;
        private float hudScale;
        private float nextPingProbeAt;
        /// <summary>
        /// Same two-level shape as the kill-progress map: only the outer dictionary exists at
        /// construction, so each inner dictionary for a new uint key has to be created before use.
        /// </summary>
        private Dictionary<uint, Dictionary<PeerHandle, HuntProgressRecipient>> pendingHuntProgress = new Dictionary<uint, Dictionary<PeerHandle, HuntProgressRecipient>>();
        /// <summary>
        /// Fixed at four entries, so valid indexes are 0 to 3 and index 4 throws
        /// IndexOutOfRangeException; the length is a literal 4, repeated in the other four-entry
        /// arrays of this class rather than taken from one shared constant, so changing one size
        /// leaves the others unchanged.
        /// </summary>
        private float[] pingRowProbe = new float[4];
        /// <summary>
        /// Every entry of a new string[] is null, so each of the four texts has to be assigned
        /// before it can be used as a non-null string.
        /// </summary>
        private string[] pingRowText = new string[4];
        private float recoveryHandshakeTimer;

        // EtgMultiplayerPlugin.ParticipantIdentity.cs
        private int connectionNonce;
        private int connectionRetryCount;
        private float connectionRetryTimer;
        private bool explicitParticipantId;
        private bool hasRosterRevision;
        private float helloTimer;
        private int identityAnnouncementSequence;
        private object identityRosterLease;
        private int identityRosterMask;
        private uint lastRosterEpoch;
        private int wireSessionHolders;

        // EtgMultiplayerPlugin.LobbyRemoval.cs
        private Dictionary<Guid, PendingLobbyRemoval> pendingLobbyRemovals = new Dictionary<Guid, PendingLobbyRemoval>();

        // EtgMultiplayerPlugin.SleepingObjects.Doors.cs
        private int clientDirectStunFloor;
        private Dictionary<int, float> clientDirectStunLastSentAt = new Dictionary<int, float>();
        private int clientHammerAuraFloor;
        private Dictionary<int, float> clientHammerLastFlushAt = new Dictionary<int, float>();
        /// <summary>
        /// A missing key does not read as 0 here: the Dictionary indexer throws
        /// KeyNotFoundException on get, so adding to an entry needs TryGetValue or ContainsKey
        /// first; set through the indexer, by contrast, inserts or overwrites without throwing.
        /// </summary>
        private Dictionary<int, float> clientHammerPendingDamage = new Dictionary<int, float>();
        private int clientMimicChestBrokenFloor;
        /// <summary>
        /// Adding an id that is already present leaves the set unchanged and returns false, so
        /// repeated ids are stored only once.
        /// </summary>
        private HashSet<int> clientMimicChestBrokenIds = new HashSet<int>();
        private int clientReloadAuraFloor;
        private Dictionary<int, float> clientReloadAuraLastFlushAt = new Dictionary<int, float>();
        private Dictionary<int, float> clientReloadAuraPendingDamage = new Dictionary<int, float>();

        // EtgMultiplayerPlugin.ItemTraps.SharedPassives.cs
        private int clientHitCallbackAckCursor;
        /// <summary>
        /// Fixed 64-entry array: an index into it is valid only within 0..63, so a cursor stepping
        /// through it has to wrap, for example (63 + 1) % 64 gives 0.
        /// </summary>
        private uint[] clientHitCallbackAckRing = new uint[64];

        // EtgMultiplayerPlugin.ItemTraps.SackKnightAndHammer.cs
        private float clientHammerGoopLastSentAt;
        private float clientReloadAuraIgniteLastSentAt;

        // EtgMultiplayerPlugin.MeduziAnimation.cs
        private static int clientDirectStunForwardDepth;

        // EtgMultiplayerPlugin.NetworkMenu.Views.cs
        private bool connectionFromBrowser;
        private float networkConnectedAt;
        private float networkConnectStarted;
        /// <summary>
        /// Created together with the plugin, so it is non-null from construction and one instance
        /// serves every caller on this plugin.
        /// </summary>
        private LobbyNavigation networkLobbyNavigation = new LobbyNavigation();
        private int networkMenuBackFrame;
        private string recoveryError;

        // EtgMultiplayerPlugin.MetersAndAllocTimers.cs
        private bool hostEndingWatchdogActive;

        // EtgMultiplayerPlugin.MineCart.Requests.cs
        private byte[] pendingCartRequest;
        private float pendingCartRequestFirstSentAt;
        private int pendingCartRequestKey;
        private float pendingCartRequestNextRetryAt;
        private byte pendingCartRequestOp;

        // EtgMultiplayerPlugin.UpdateLoopAndFileLog.cs
        private int sendBufferBytes;

        // EtgMultiplayerPlugin.EnemyDeathAndFloorHooks.cs
        private Dictionary<int, FinalizedHostDeath> finalizedHostDeaths = new Dictionary<int, FinalizedHostDeath>();

        // EtgMultiplayerPlugin.SessionAndEnemyTick.cs
        private int hostDeadReplicaPruned;
        private bool hostDeathHooksAttempted;
        private Dictionary<int, EnemyState> hostEnemyChildAnimCandidates = new Dictionary<int, EnemyState>();
        private float lastStateBackpressureAt;
        private List<PendingDeathResend> pendingEnemyRemovals = new List<PendingDeathResend>();

        // EtgMultiplayerPlugin.EnemyChildAnimAndGhostTick.cs
        private uint clientRoomClearCycle;
        private uint latestClientRoomSequence;
        private Dictionary<int, float> peerFloorMismatchSince = new Dictionary<int, float>();
        /// <summary>
        /// Whether two entries count as duplicates is decided by PendingClientRoomClearTerminal's
        /// Equals and GetHashCode, not by Unity or by the order in which they were added.
        /// </summary>
        private HashSet<PendingClientRoomClearTerminal> pendingClientRoomClearKeys = new HashSet<PendingClientRoomClearTerminal>();

        // EtgMultiplayerPlugin.SendPathAndPing.cs
        private int broadcastPeerSends;
        private int broadcastPeerSkips;
        private SteamSocketSend[] broadcastSends = new SteamSocketSend[4];
        private bool broadcastSkipLogged;
        /// <summary>
        /// Keeping a delegate in a field lets the same instance be passed on every call; converting
        /// a method group to a delegate at each call site would allocate a new delegate object
        /// every time.
        /// </summary>
        private StateFrameCoalescer.BatchCompletionCallback cachedCoalesceBatchComplete;
        private StateFrameCoalescer.SliceSendCallback cachedCoalesceSingleSend;
        /// <summary>
        /// A jagged array: the initializer creates only the outer array, whose inner byte[] entries
        /// are all null until assigned; the + 1 makes index MaxSubPacketBytes itself valid, while
        /// one above it throws.
        /// </summary>
        private byte[][] coalescedRealtimeBuffers = new byte[StateFrameCoalesceWire.MaxSubPacketBytes + 1][];
        private int heartbeatAttempts;
        private byte[] heartbeatFallbackPacket;
        /// <summary>
        /// Four entries like the other per-slot arrays, so indexes 0..3 are valid; a new ushort[]
        /// holds 0 in each entry until written.
        /// </summary>
        private ushort[] heartbeatPingTable = new ushort[4];
        private int nativeLeaveSendsBlocked;
        private bool nativeSessionExitTeardownPending;
        private float nextPingReportAt;
        /// <summary>
        /// new long() is just the default value 0, the same as leaving the field without an
        /// initializer.
        /// </summary>
        private long packetsOut = new long();
        private int packetsOutDroppedNoTransport;
        private Dictionary<PeerHandle, Peer> pendingTransportRecovery = new Dictionary<PeerHandle, Peer>();
        /// <summary>
        /// Another four-entry array, allocated once and reused, so values left from an earlier use
        /// remain until overwritten.
        /// </summary>
        private ushort[] pingRecvScratch = new ushort[4];
        private bool pingTableBroadcastDue;
        private float[] reportedPingAt = new float[4];
        /// <summary>
        /// Same length as the array on the line above, so any index valid for one is valid for the
        /// other.
        /// </summary>
        private float[] reportedPingMs = new float[4];
        private int sendAttempts;
        private int sendBulkPaused;
        private int sendDropped;
        private int sendErrors;
        private int sendInvalidPackets;
        private int sendNotAttempted;
        private int sendNotConnected;
        private int sendUnknownOpcodes;
        private int sendWouldBlock;
        /// <summary>
        /// Created once per plugin instance, so whatever it buffers persists from one call to the
        /// next on this instance.
        /// </summary>
        private StateFrameCoalescer stateCoalescer = new StateFrameCoalescer();
        private int untoleratedDrops;

        // EtgMultiplayerPlugin.DiagnosticsAndShutdown.cs
        private int hostHitActorGone;
        private int hostHitEnemyDead;
        private int hostHitNoCollider;
        private int hostHitNoSuchEnemy;
        private int hostHitRequestsReceived;
        private int hostHitUnexplained;
        private string hostHitUnexplainedLast;
        private int hostHitWrongFloor;
        /// <summary>
        /// One StringBuilder reused across calls: text from an earlier build stays in it unless
        /// Length is set to 0 or Clear is called before appending.
        /// </summary>
        private StringBuilder peerLinkText = new StringBuilder();
        private int positionPacketsIn;

        // EtgMultiplayerPlugin.PastScene.Hooks.cs
        private Dictionary<Renderer, PastSceneSource> hostPastSceneSources = new Dictionary<Renderer, PastSceneSource>();
        /// <summary>
        /// Keyed by Unity Transforms: a destroyed Transform still compares equal to null under
        /// Unity's ==, but its entry stays in the dictionary until removed.
        /// </summary>
        private Dictionary<Transform, uint> hostPastSceneTextIds = new Dictionary<Transform, uint>();
        private Dictionary<Transform, PastSceneWire.Frame> hostPastSceneTexts = new Dictionary<Transform, PastSceneWire.Frame>();

        // EtgMultiplayerPlugin.Pickups.SharedOutcomes.cs
        private Dictionary<int, byte[]> pendingPickupSpawns = new Dictionary<int, byte[]>();
        /// <summary>
        /// Adding an id that is already present returns false and leaves the set unchanged, so each
        /// int is held at most once.
        /// </summary>
        private HashSet<int> pendingRecoveryPickupAcks = new HashSet<int>();
        /// <summary>
        /// Allocated once and reused to avoid a new list on every call; entries from a previous use
        /// stay in it unless Clear runs first.
        /// </summary>
        private List<KeyValuePair<int, PendingDrop>> scratchPendingRetracts = new List<KeyValuePair<int, PendingDrop>>();

        // EtgMultiplayerPlugin.Pickups.StateEncode.cs
        private int pendingDropCursor;
        /// <summary>
        /// Reused scratch list like the one for retracts: it must be cleared before filling, or
        /// stale pairs from the previous pass remain.
        /// </summary>
        private List<KeyValuePair<int, PendingDrop>> scratchPendingDropSnapshot = new List<KeyValuePair<int, PendingDrop>>();

        // EtgMultiplayerPlugin.PlayerMesh.Apply.cs
        private Dictionary<uint, float> pendingPlayerMeshEnds = new Dictionary<uint, float>();
        /// <summary>
        /// Reused scratch list; Clear before refilling, otherwise old key/frame pairs mix with the
        /// new ones.
        /// </summary>
        private List<KeyValuePair<ulong, PlayerMeshFrame>> scratchPendingMeshSnapshot = new List<KeyValuePair<ulong, PlayerMeshFrame>>();

        // EtgMultiplayerPlugin.RageFaceAndShotOwners.cs
        private List<PlayerShot> pendingPlayerShotReplays = new List<PlayerShot>();

        // EtgMultiplayerPlugin.ProjectileReflection.TransportAndPools.cs
        private Stack<NetworkProjectile> clientProjectileStatePool = new Stack<NetworkProjectile>();
        private int hostProjectileRetirementFrame;
        /// <summary>
        /// Stack is LIFO: Pop returns the most recently pushed object, so the last instance
        /// returned to the pool is reused first; Pop on an empty stack throws
        /// InvalidOperationException, so Count has to be checked.
        /// </summary>
        private Stack<NetworkProjectile> hostProjectileStatePool = new Stack<NetworkProjectile>();
        private List<NetworkProjectile> retiredHostProjectileStates = new List<NetworkProjectile>();

        // EtgMultiplayerPlugin.RatBossRooms.cs
        private bool clientMechCameraApplied;
        private bool clientMechDestroyedApplied;
        private RoomHandler clientMechRoom;
        private MetalGearRatRoomController clientMechRoomController;
        private float clientMouseTrapRetryAt;
        private List<PendingRatMouseTrap> clientPendingRatMouseTraps = new List<PendingRatMouseTrap>();
        /// <summary>
        /// Both sequence fields here are uint and wrap from 4294967295 to 0 on increment, so a
        /// plain greater-than comparison between them flips its answer at the wrap.
        /// </summary>
        private uint clientRatBossRoomAppliedSequence;
        private byte clientRatBossRoomFlags;
        private uint clientRatBossRoomReceivedSequence;
        private ResourcefulRatController clientRatControllerCache;
        private float clientRatControllerLookupAt;
        private bool clientRatGrateOpenedApplied;
        /// <summary>
        /// A list of Unity GameObjects: destroyed entries stay in the list and compare equal to
        /// null under Unity's ==, so each entry needs a null test before use.
        /// </summary>
        private List<GameObject> clientRatMouseTraps = new List<GameObject>();
        /// <summary>
        /// Holds each uint at most once; adding a duplicate returns false and changes nothing.
        /// </summary>
        private HashSet<uint> clientRatMouseTrapSequences = new HashSet<uint>();
        private bool clientRatPitfallsApplied;
        private RoomHandler clientRatRoom;
        private ResourcefulRatBossRoomController clientRatRoomController;
        private float clientRatRoomLookupAt;
        private RoomHandler clientRewardRoom;
        private ResourcefulRatRewardRoomController clientRewardRoomController;
        private bool hostBulletGunonRemoteTriggered;
        /// <summary>
        /// An array field with no initializer, so it is null until assigned and must be
        /// null-checked before reading its Length.
        /// </summary>
        private BulletPastRoomController[] hostBulletRoomCandidates;
        private float hostBulletRoomLookupAt;
        private float hostMechRoomLookupAt;
        private float hostRatControllerLookupAt;
        private List<BasicTrapController> hostRatMouseTrapInstances = new List<BasicTrapController>();
        private List<RatBossRoomFrame> hostRatMouseTraps = new List<RatBossRoomFrame>();
        private bool hostRatPhaseTwoRemoteTriggered;
        private bool hostRatRewardRemoteTriggered;
        private float hostRatRoomLookupAt;

        // EtgMultiplayerPlugin.RatMaze.cs
        private RatMazeInput hostRatMazeInput = new RatMazeInput();

        // EtgMultiplayerPlugin.RatTrapdoorAndRecoveryInit.cs
        private byte[] bufferedClientJournal;
        private string clientRecoveryPath;
        private bool clientRecoveryReloadRequired;
        /// <summary>
        /// Uses the default string comparer, which is ordinal and case-sensitive, so two keys
        /// differing only in letter case are stored as separate entries.
        /// </summary>
        private Dictionary<string, byte[]> failedClientRecoveryWrites = new Dictionary<string, byte[]>();
        private Guid lastClientCheckpoint;
        private byte[] lastClientJournalBytes;
        private int recoveryCeaseFailures;
        private int recoveryCeaseSkipped;
        // Null until the first save slot is read, so the first refresh reads that slot's files.
        private SaveManager.SaveSlot? recoverySaveSlot;
        private bool recoverySelectingCharacter;

        // EtgMultiplayerPlugin.Recovery.ClientPersistence.cs
        private bool clientRecoveryDirty;
        private int clientRecoveryRestores;
        private RecoveryFileWriter.Write clientRecoveryWrite;
        private int clientRecoveryWrites;
        private byte[] pendingRecoveryHandshakePacket;
        private PeerHandle pendingRecoveryHandshakePeer;
        private float recoveryFlagSearchAt;
        private Foyer recoveryFlagSearchFoyer;
        private ClientRecoveryJournal recoveryFlagSearchJournal;
        private int recoveryInvalidEscrow;
        private int walletPersistAfterLocalChange;
        private ClientRecoveryJournal writingClientJournal;
        private byte[] writingClientJournalBytes;

        // EtgMultiplayerPlugin.Recovery.Handshake.cs
        private Dictionary<uint, DrillRoomEvent> pendingDrillRoomEvents = new Dictionary<uint, DrillRoomEvent>();
        private string recoveryHandshakeRejectReason;
        private float recoveryHandshakeRejectTimer;

        // EtgMultiplayerPlugin.Recovery.JournalCodec.cs
        private static int recoveryChallengeChangeDepth;
        /// <summary>
        /// Static, so one value is shared by every EtgMultiplayerPlugin instance and survives when
        /// an instance is replaced; it starts false once per load of the runtime domain.
        /// </summary>
        private static bool recoveryChallengeNoneKnown;
        /// <summary>
        /// A static reference keeps its Dungeon object reachable for the garbage collector until it
        /// is reassigned or set to null, regardless of which plugin instance set it.
        /// </summary>
        private static Dungeon recoverySceneDungeon;
        private static bool recoverySceneEventsBound;
        /// <summary>
        /// Static like the fields above it, so it holds one value for all plugin instances rather
        /// than one per instance.
        /// </summary>
        private static FloorScenes recoveryScenes;

        // EtgMultiplayerPlugin.RocketsAndRollDamage.cs
        private List<KeyValuePair<int, HostRocket>> hostRocketTick = new List<KeyValuePair<int, HostRocket>>();

        // EtgMultiplayerPlugin.NetworkRooms.State.cs
        private Dictionary<int, ClientRoomClearWitness> clientRoomClearWitnesses = new Dictionary<int, ClientRoomClearWitness>();

        // EtgMultiplayerPlugin.NetworkRooms.TickAndScarf.cs
        private float clientSealDiagAt;

        // EtgMultiplayerPlugin.Settlement.Receive.cs
        private byte[][] hostVictoryOutcomePackets;

        // EtgMultiplayerPlugin.RemotePoseAndPeers.cs
        private float peerAnnounceTimer;
        private int peerLeaveRequests;

        // EtgMultiplayerPlugin.Shrine.Uses.cs
        private Queue<PendingHostShrineUse> pendingHostShrineUses = new Queue<PendingHostShrineUse>();
        /// <summary>
        /// Unlike the queue on the line above, this map gives lookup by uint key but no dependable
        /// order of its entries.
        /// </summary>
        private Dictionary<uint, PendingShrineInteraction> pendingShrineUses = new Dictionary<uint, PendingShrineInteraction>();

        // EtgMultiplayerPlugin.Shrine.Replays.cs
        private List<ShrineReplayEntry> pendingShrineReplays = new List<ShrineReplayEntry>();

        // EtgMultiplayerPlugin.BossArenaAndSpectre.cs
        private RoomHandler clientAgunimTorchesClearedRoom;
        private SpeculativeRigidbody clientBossArenaBoundBody;
        private bool clientBossBlankLimitApplied;
        private Dictionary<int, ClientSpectreView> clientSpectreViews = new Dictionary<int, ClientSpectreView>();

        // EtgMultiplayerPlugin.SteamLobby.Invites.cs
        private string pendingSteamMenuAction;

        // EtgMultiplayerPlugin.TeleporterAndObstacleGhosts.cs
        private float clientEndingStartDeadline;
        private bool hostVictoryReceived;

        // EtgMultiplayerPlugin.VersionBadgeAndVitals.cs
        private uint contactProjectileId;
        /// <summary>
        /// A List&lt;uint&gt;, so the same id can appear more than once and removing one value
        /// scans the list.
        /// </summary>
        private List<uint> expiredProjectileContacts = new List<uint>();
        private int pendingContactsDroppedNoSession;
        private int projectileContactsAccepted;
        private string selfEquipCachedText;
        private List<int> selfEquipIds = new List<int>();
        /// <summary>
        /// Allocated once and reused, so it has to be cleared before each refill to avoid carrying
        /// ids from the previous pass.
        /// </summary>
        private List<int> selfEquipScratch = new List<int>();
        /// <summary>
        /// Static, so all plugin instances share one value; it is null until first assigned.
        /// </summary>
        private static string versionBadgeDllTag;
        /// <summary>
        /// Null until assigned, so the style has to be built before it is passed to any GUI call
        /// that dereferences it.
        /// </summary>
        private GUIStyle versionBadgeLeftStyle;
        private GUIStyle versionBadgeStyle;
        private string versionBadgeText;
        private bool versionBadgeTextEn;
        private string versionBadgeTextTag;
        private float versionBadgeWidth;

        // EtgMultiplayerPlugin.WorldLoot.SecretRooms.cs
        private List<SecretRoomSpawnRecord> clientSecretRoomSpawns = new List<SecretRoomSpawnRecord>();
        /// <summary>
        /// Each RoomHandler is held at most once; whether two handlers are the same entry is
        /// decided by RoomHandler's Equals and GetHashCode.
        /// </summary>
        private HashSet<RoomHandler> clientSweptSecretRooms = new HashSet<RoomHandler>();

        // EtgMultiplayerPlugin.Types.EnemyStateAndNpcs.cs
        private static uint connectionGenerationCounter;
    }
}
