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
        // EtgMultiplayerPlugin.2.cs
        private RoomHandler pendingEscapeFrom;
        private RoomHandler pendingEscapeTo;
        private Vector2? pendingRoomObjectCell;
        private RoomHandler pendingRopeFrom;
        private RoomHandler pendingRopeTo;
        private GameObject pendingSummonPrefab;
        private RoomHandler pendingSummonRoom;
        private int pendingTeleporterResult;

        // EtgMultiplayerPlugin.17.cs
        private Dictionary<uint, PendingBigShotgun> pendingBigShotgun = new Dictionary<uint, PendingBigShotgun>();

        // EtgMultiplayerPlugin.20.cs
        private int blanksBroadcastReceived;

        // EtgMultiplayerPlugin.27.cs
        private List<BossFrame> hostBossFrames = new List<BossFrame>();
        private bool hostBossPitTilesBlocked;
        private IntVector2 hostBossPitTilesRoom;
        private int hostBossStateClearRemaining;

        // EtgMultiplayerPlugin.29.cs
        private int clientBossIntroFrames;
        private string clientOldKingIntroClip;
        private bool clientOldKingIntroStarted;

        // EtgMultiplayerPlugin.30.cs
        private List<uint> pendingCoopPastRewardEvents = new List<uint>();

        // EtgMultiplayerPlugin.31.cs
        private bool clientBossMusicDragunTwo;
        private ushort clientBossMusicOwnerId;
        private string clientBossMusicTrack;
        private bool clientBossMusicVictoryEnding;

        // EtgMultiplayerPlugin.32.cs
        private GameObject clientBossMusicAppliedEmitter;
        private int clientBossMusicAppliedOwnerId;
        private bool clientBossMusicAppliedPlaying;
        private string clientBossMusicAppliedTrack;
        private bool clientBossMusicAppliedVictoryEnding;
        private bool clientBossMusicHasApplied;
        private int clientBossMusicSilentRetries;

        // EtgMultiplayerPlugin.42.cs
        private Dictionary<uint, PendingChestCarry> pendingChestCarries = new Dictionary<uint, PendingChestCarry>();
        private List<uint> pendingChestCarryOrder = new List<uint>();

        // EtgMultiplayerPlugin.43.cs
        private List<long> hostCarryResolvedOrder = new List<long>();
        private HashSet<long> hostCarryResolvedTokens = new HashSet<long>();
        private List<long> hostCarryResolvePacketOrder = new List<long>();
        private Dictionary<long, byte[]> hostCarryResolvePackets = new Dictionary<long, byte[]>();
        private Dictionary<long, HostChestCarry> hostChestCarries = new Dictionary<long, HostChestCarry>();
        private List<long> hostChestCarryOrder = new List<long>();
        private uint hostChestCarryToken;

        // EtgMultiplayerPlugin.47.cs
        private int hostHitsAppliedDeferred;
        private int hostHitsDeferred;
        private int hostHitsQueueMax;
        private int hostHitsQueueRejected;
        private float postHitHealth;
        private float preHitHealth;

        // EtgMultiplayerPlugin.51.cs
        private Dictionary<int, ClientChestReconnectState> clientChestReconnectStates = new Dictionary<int, ClientChestReconnectState>();
        private Dictionary<int, ClientCustomChestState> clientCustomChestStates = new Dictionary<int, ClientCustomChestState>();
        private Dictionary<int, HostChestReconnectRecord> hostChestReconnectRecords = new Dictionary<int, HostChestReconnectRecord>();
        private Dictionary<int, HostCustomChestBinding> hostCustomChestBindings = new Dictionary<int, HostCustomChestBinding>();
        private Dictionary<Chest, int> hostCustomChestIdByInstance = new Dictionary<Chest, int>();

        // EtgMultiplayerPlugin.60.cs
        private Dictionary<uint, CoinClaimTransaction> clientClaims = new Dictionary<uint, CoinClaimTransaction>();

        // EtgMultiplayerPlugin.61.cs
        private Dictionary<ulong, PendingIncomeCommit> pendingIncomeCommits = new Dictionary<ulong, PendingIncomeCommit>();
        private Dictionary<uint, PendingPersonalCoinCredit> pendingPersonalCoinCredits = new Dictionary<uint, PendingPersonalCoinCredit>();

        // EtgMultiplayerPlugin.65.cs
        private int clientWalletPersistValue;

        // EtgMultiplayerPlugin.89.cs
        private Dictionary<AIActor, int> hostEnemyLaserCandidates = new Dictionary<AIActor, int>();
        private Dictionary<Gun, HostEnemyLaser> hostEnemyLaserGuns = new Dictionary<Gun, HostEnemyLaser>();
        private Dictionary<int, HostEnemyLaser> hostEnemyLasers = new Dictionary<int, HostEnemyLaser>();
        private Dictionary<uint, Dictionary<PeerHandle, EnemyKillProgressRecipient>> pendingEnemyKillProgress = new Dictionary<uint, Dictionary<PeerHandle, EnemyKillProgressRecipient>>();

        // EtgMultiplayerPlugin.92.cs
        private List<AIActor> pendingEnemySpawnPositions = new List<AIActor>();

        // EtgMultiplayerPlugin.95.cs
        private ClientTransmogrifyView clientTransmogrifyView;

        // EtgMultiplayerPlugin.111.cs
        private byte clientArkReset;
        private bool clientFloorNativeWaitStarted;
        private bool clientFloorWaitFailed;
        private PeerHandle clientFloorWaitHost;
        private float clientFloorWaitStartedAt;
        private int clientNativeLoadErrors;
        private float clientNativeLoadLogAt;
        private float clientNativeLoadStartedAt;
        private bool hasPendingRoomSeal;
        private bool networkRestartInputHeld;
        private bool pendingRoomSealed;
        private Queue<RecoveryReceiveWork> recoveryReceiveQueue = new Queue<RecoveryReceiveWork>();

        // EtgMultiplayerPlugin.113.cs
        private int clientFoyerShortcutSeq;
        private ushort hostFoyerShortcutSeq;
        private float nextClientShortcutRequestAt;
        private int pendingFoyerShortcutDefinedIndex;
        private byte pendingFoyerShortcutFlags;
        private string pendingFoyerShortcutTarget;

        // EtgMultiplayerPlugin.124.cs
        private int clientGoopBaselinePhase;
        private Queue<PendingGoopOp> pendingGoopOps = new Queue<PendingGoopOp>();

        // EtgMultiplayerPlugin.125.cs
        private float clientGoopBaselineAt;
        private int clientGoopBaselineChunks;
        private int clientGoopBaselineFloor;
        private uint clientGoopBaselineHash;
        private uint clientGoopBaselineNewestId;
        private ulong clientGoopBaselineOpCut;
        private uint clientGoopBaselineReceivedCells;
        private List<uint> clientGoopBaselineVerifiedIds = new List<uint>();

        // EtgMultiplayerPlugin.126.cs
        private uint hostGoopBaselineId;

        // EtgMultiplayerPlugin.127.cs
        private uint clientGoopBaselineDecodedCells;
        private ulong clientGoopBaselineDefinitionHash;
        private long clientGoopBaselineInstallCovered;
        private long clientGoopBaselineInstallDropped;
        private long clientGoopBaselineInstallExpected;
        private uint clientGoopBaselineInstallId;
        private long clientGoopBaselineInstallSeen;
        private long clientGoopBaselineInstallWanted;
        private long clientGoopBaselineInstallWritten;

        // EtgMultiplayerPlugin.131.cs
        private bool clientEndingReplayAborted;

        // EtgMultiplayerPlugin.137.cs
        private float clientRecoveryTimer;
        private RoomHandler networkGunSoulBonfire;

        // EtgMultiplayerPlugin.139.cs
        private Dictionary<uint, PendingHeartRequest> pendingHeartRequests = new Dictionary<uint, PendingHeartRequest>();

        // EtgMultiplayerPlugin.145.cs
        private bool clientHostResumeApplied;
        private float clientHostResumeDiagTimer;
        private bool clientHostSelectingCharacter;
        private bool clientRecoveryCompletionActive;
        private float hostCheckpointRetry;
        private int hostCheckpointWrites;
        private float hudScale;
        private float nextPingProbeAt;
        private Dictionary<uint, Dictionary<PeerHandle, HuntProgressRecipient>> pendingHuntProgress = new Dictionary<uint, Dictionary<PeerHandle, HuntProgressRecipient>>();
        private float[] pingRowProbe = new float[4];
        private string[] pingRowText = new string[4];
        private float recoveryHandshakeTimer;

        // EtgMultiplayerPlugin.146.cs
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

        // EtgMultiplayerPlugin.159.cs
        private Dictionary<Guid, PendingLobbyRemoval> pendingLobbyRemovals = new Dictionary<Guid, PendingLobbyRemoval>();

        // EtgMultiplayerPlugin.166.cs
        private int clientDirectStunFloor;
        private Dictionary<int, float> clientDirectStunLastSentAt = new Dictionary<int, float>();
        private int clientHammerAuraFloor;
        private Dictionary<int, float> clientHammerLastFlushAt = new Dictionary<int, float>();
        private Dictionary<int, float> clientHammerPendingDamage = new Dictionary<int, float>();
        private int clientMimicChestBrokenFloor;
        private HashSet<int> clientMimicChestBrokenIds = new HashSet<int>();
        private int clientReloadAuraFloor;
        private Dictionary<int, float> clientReloadAuraLastFlushAt = new Dictionary<int, float>();
        private Dictionary<int, float> clientReloadAuraPendingDamage = new Dictionary<int, float>();

        // EtgMultiplayerPlugin.169.cs
        private int clientHitCallbackAckCursor;
        private uint[] clientHitCallbackAckRing = new uint[64];

        // EtgMultiplayerPlugin.176.cs
        private float clientHammerGoopLastSentAt;
        private float clientReloadAuraIgniteLastSentAt;

        // EtgMultiplayerPlugin.182.cs
        private static int clientDirectStunForwardDepth;

        // EtgMultiplayerPlugin.188.cs
        private bool connectionFromBrowser;
        private float networkConnectedAt;
        private float networkConnectStarted;
        private LobbyNavigation networkLobbyNavigation = new LobbyNavigation();
        private int networkMenuBackFrame;
        private string recoveryError;

        // EtgMultiplayerPlugin.189.cs
        private bool hostEndingWatchdogActive;

        // EtgMultiplayerPlugin.193.cs
        private byte[] pendingCartRequest;
        private float pendingCartRequestFirstSentAt;
        private int pendingCartRequestKey;
        private float pendingCartRequestNextRetryAt;
        private byte pendingCartRequestOp;

        // EtgMultiplayerPlugin.203.cs
        private int sendBufferBytes;

        // EtgMultiplayerPlugin.204.cs
        private Dictionary<int, FinalizedHostDeath> finalizedHostDeaths = new Dictionary<int, FinalizedHostDeath>();

        // EtgMultiplayerPlugin.206.cs
        private int hostDeadReplicaPruned;
        private bool hostDeathHooksAttempted;
        private Dictionary<int, EnemyState> hostEnemyChildAnimCandidates = new Dictionary<int, EnemyState>();
        private float lastStateBackpressureAt;
        private List<PendingDeathResend> pendingEnemyRemovals = new List<PendingDeathResend>();

        // EtgMultiplayerPlugin.209.cs
        private uint clientRoomClearCycle;
        private uint latestClientRoomSequence;
        private Dictionary<int, float> peerFloorMismatchSince = new Dictionary<int, float>();
        private HashSet<PendingClientRoomClearTerminal> pendingClientRoomClearKeys = new HashSet<PendingClientRoomClearTerminal>();

        // EtgMultiplayerPlugin.214.cs
        private int broadcastPeerSends;
        private int broadcastPeerSkips;
        private SteamSocketSend[] broadcastSends = new SteamSocketSend[4];
        private bool broadcastSkipLogged;
        private StateFrameCoalescer.BatchCompletionCallback cachedCoalesceBatchComplete;
        private StateFrameCoalescer.SliceSendCallback cachedCoalesceSingleSend;
        private byte[][] coalescedRealtimeBuffers = new byte[StateFrameCoalesceWire.MaxSubPacketBytes + 1][];
        private int heartbeatAttempts;
        private byte[] heartbeatFallbackPacket;
        private ushort[] heartbeatPingTable = new ushort[4];
        private int nativeLeaveSendsBlocked;
        private bool nativeSessionExitTeardownPending;
        private float nextPingReportAt;
        private long packetsOut = new long();
        private int packetsOutDroppedNoTransport;
        private Dictionary<PeerHandle, Peer> pendingTransportRecovery = new Dictionary<PeerHandle, Peer>();
        private ushort[] pingRecvScratch = new ushort[4];
        private bool pingTableBroadcastDue;
        private float[] reportedPingAt = new float[4];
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
        private StateFrameCoalescer stateCoalescer = new StateFrameCoalescer();
        private int untoleratedDrops;

        // EtgMultiplayerPlugin.216.cs
        private int hostHitActorGone;
        private int hostHitEnemyDead;
        private int hostHitNoCollider;
        private int hostHitNoSuchEnemy;
        private int hostHitRequestsReceived;
        private int hostHitUnexplained;
        private string hostHitUnexplainedLast;
        private int hostHitWrongFloor;
        private StringBuilder peerLinkText = new StringBuilder();
        private int positionPacketsIn;

        // EtgMultiplayerPlugin.245.cs
        private Dictionary<Renderer, PastSceneSource> hostPastSceneSources = new Dictionary<Renderer, PastSceneSource>();
        private Dictionary<Transform, uint> hostPastSceneTextIds = new Dictionary<Transform, uint>();
        private Dictionary<Transform, PastSceneWire.Frame> hostPastSceneTexts = new Dictionary<Transform, PastSceneWire.Frame>();

        // EtgMultiplayerPlugin.257.cs
        private Dictionary<int, byte[]> pendingPickupSpawns = new Dictionary<int, byte[]>();
        private HashSet<int> pendingRecoveryPickupAcks = new HashSet<int>();
        private List<KeyValuePair<int, PendingDrop>> scratchPendingRetracts = new List<KeyValuePair<int, PendingDrop>>();

        // EtgMultiplayerPlugin.258.cs
        private int pendingDropCursor;
        private List<KeyValuePair<int, PendingDrop>> scratchPendingDropSnapshot = new List<KeyValuePair<int, PendingDrop>>();

        // EtgMultiplayerPlugin.267.cs
        private Dictionary<uint, float> pendingPlayerMeshEnds = new Dictionary<uint, float>();
        private List<KeyValuePair<ulong, PlayerMeshFrame>> scratchPendingMeshSnapshot = new List<KeyValuePair<ulong, PlayerMeshFrame>>();

        // EtgMultiplayerPlugin.269.cs
        private List<PlayerShot> pendingPlayerShotReplays = new List<PlayerShot>();

        // EtgMultiplayerPlugin.284.cs
        private Stack<NetworkProjectile> clientProjectileStatePool = new Stack<NetworkProjectile>();
        private int hostProjectileRetirementFrame;
        private Stack<NetworkProjectile> hostProjectileStatePool = new Stack<NetworkProjectile>();
        private List<NetworkProjectile> retiredHostProjectileStates = new List<NetworkProjectile>();

        // EtgMultiplayerPlugin.290.cs
        private bool clientMechCameraApplied;
        private bool clientMechDestroyedApplied;
        private RoomHandler clientMechRoom;
        private MetalGearRatRoomController clientMechRoomController;
        private float clientMouseTrapRetryAt;
        private List<PendingRatMouseTrap> clientPendingRatMouseTraps = new List<PendingRatMouseTrap>();
        private uint clientRatBossRoomAppliedSequence;
        private byte clientRatBossRoomFlags;
        private uint clientRatBossRoomReceivedSequence;
        private ResourcefulRatController clientRatControllerCache;
        private float clientRatControllerLookupAt;
        private bool clientRatGrateOpenedApplied;
        private List<GameObject> clientRatMouseTraps = new List<GameObject>();
        private HashSet<uint> clientRatMouseTrapSequences = new HashSet<uint>();
        private bool clientRatPitfallsApplied;
        private RoomHandler clientRatRoom;
        private ResourcefulRatBossRoomController clientRatRoomController;
        private float clientRatRoomLookupAt;
        private RoomHandler clientRewardRoom;
        private ResourcefulRatRewardRoomController clientRewardRoomController;
        private bool hostBulletGunonRemoteTriggered;
        private BulletPastRoomController[] hostBulletRoomCandidates;
        private float hostBulletRoomLookupAt;
        private float hostMechRoomLookupAt;
        private float hostRatControllerLookupAt;
        private List<BasicTrapController> hostRatMouseTrapInstances = new List<BasicTrapController>();
        private List<RatBossRoomFrame> hostRatMouseTraps = new List<RatBossRoomFrame>();
        private bool hostRatPhaseTwoRemoteTriggered;
        private bool hostRatRewardRemoteTriggered;
        private float hostRatRoomLookupAt;

        // EtgMultiplayerPlugin.291.cs
        private RatMazeInput hostRatMazeInput = new RatMazeInput();

        // EtgMultiplayerPlugin.292.cs
        private byte[] bufferedClientJournal;
        private string clientRecoveryPath;
        private bool clientRecoveryReloadRequired;
        private Dictionary<string, byte[]> failedClientRecoveryWrites = new Dictionary<string, byte[]>();
        private Guid lastClientCheckpoint;
        private byte[] lastClientJournalBytes;
        private int recoveryCeaseFailures;
        private int recoveryCeaseSkipped;
        // Null until the first save slot is read, so the first refresh reads that slot's files.
        private SaveManager.SaveSlot? recoverySaveSlot;
        private bool recoverySelectingCharacter;

        // EtgMultiplayerPlugin.293.cs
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

        // EtgMultiplayerPlugin.294.cs
        private Dictionary<uint, DrillRoomEvent> pendingDrillRoomEvents = new Dictionary<uint, DrillRoomEvent>();
        private string recoveryHandshakeRejectReason;
        private float recoveryHandshakeRejectTimer;

        // EtgMultiplayerPlugin.296.cs
        private static int recoveryChallengeChangeDepth;
        private static bool recoveryChallengeNoneKnown;
        private static Dungeon recoverySceneDungeon;
        private static bool recoverySceneEventsBound;
        private static FloorScenes recoveryScenes;

        // EtgMultiplayerPlugin.301.cs
        private List<KeyValuePair<int, HostRocket>> hostRocketTick = new List<KeyValuePair<int, HostRocket>>();

        // EtgMultiplayerPlugin.305.cs
        private Dictionary<int, ClientRoomClearWitness> clientRoomClearWitnesses = new Dictionary<int, ClientRoomClearWitness>();

        // EtgMultiplayerPlugin.306.cs
        private float clientSealDiagAt;

        // EtgMultiplayerPlugin.308.cs
        private byte[][] hostVictoryOutcomePackets;

        // EtgMultiplayerPlugin.313.cs
        private float peerAnnounceTimer;
        private int peerLeaveRequests;

        // EtgMultiplayerPlugin.319.cs
        private Queue<PendingHostShrineUse> pendingHostShrineUses = new Queue<PendingHostShrineUse>();
        private Dictionary<uint, PendingShrineInteraction> pendingShrineUses = new Dictionary<uint, PendingShrineInteraction>();

        // EtgMultiplayerPlugin.320.cs
        private List<ShrineReplayEntry> pendingShrineReplays = new List<ShrineReplayEntry>();

        // EtgMultiplayerPlugin.324.cs
        private RoomHandler clientAgunimTorchesClearedRoom;
        private SpeculativeRigidbody clientBossArenaBoundBody;
        private bool clientBossBlankLimitApplied;
        private Dictionary<int, ClientSpectreView> clientSpectreViews = new Dictionary<int, ClientSpectreView>();

        // EtgMultiplayerPlugin.328.cs
        private string pendingSteamMenuAction;

        // EtgMultiplayerPlugin.334.cs
        private float clientEndingStartDeadline;
        private bool hostVictoryReceived;

        // EtgMultiplayerPlugin.338.cs
        private uint contactProjectileId;
        private List<uint> expiredProjectileContacts = new List<uint>();
        private int pendingContactsDroppedNoSession;
        private int projectileContactsAccepted;
        private string selfEquipCachedText;
        private List<int> selfEquipIds = new List<int>();
        private List<int> selfEquipScratch = new List<int>();
        private static string versionBadgeDllTag;
        private GUIStyle versionBadgeLeftStyle;
        private GUIStyle versionBadgeStyle;
        private string versionBadgeText;
        private bool versionBadgeTextEn;
        private string versionBadgeTextTag;
        private float versionBadgeWidth;

        // EtgMultiplayerPlugin.348.cs
        private List<SecretRoomSpawnRecord> clientSecretRoomSpawns = new List<SecretRoomSpawnRecord>();
        private HashSet<RoomHandler> clientSweptSecretRooms = new HashSet<RoomHandler>();

        // EtgMultiplayerPlugin.358.cs
        private static uint connectionGenerationCounter;
    }
}
