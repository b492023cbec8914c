// State of Steam rooms, lobby browser and the multiplayer menu.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections.Generic;
using Dungeonator;
using Steamworks;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.Combat.EnemyHits.cs
        private Dictionary<int, HealthHaver> recordedRoomDeathBodies = new Dictionary<int, HealthHaver>();
        private int recordedRoomDeathFloor;

        // EtgMultiplayerPlugin.FloorReadyAndTrace.cs
        private float lobbyBeginBroadcastAt;
        private byte lobbyLoadAcks;
        private float lobbyLoadDeadline;

        // EtgMultiplayerPlugin.FoyerShortcutAndRush.cs
        private float foyerGateDiagnosticAt;
        private float foyerGateScanTimer;
        private FoyerGungeonDoor foyerPartyDoor;
        private ShortcutElevatorController foyerRushElevator;
        private SpeculativeRigidbody foyerRushFloor;
        private bool foyerRushFrozen;
        private ShortcutDefinition? foyerRushSelection;
        private byte lobbyHoldMask;

        // EtgMultiplayerPlugin.FoyerLobby.State.cs
        private bool foyerLanScanned;
        private bool foyerLobbyCollapsed;
        private List<string> foyerLobbyEvents = new List<string>();
        private float foyerReadyEpochDiagnosticAt;
        private int lastPublishedLobbyHoldMask;
        /// <summary>
        /// Four entries like the other per-slot arrays in this class, so indexes 0..3 are valid;
        /// each uint starts at 0.
        /// </summary>
        private uint[] lobbyAcknowledgedRequests = new uint[4];
        private byte lobbyAcks;
        private float lobbyBroadcastAt;
        /// <summary>
        /// A new byte[4] starts with every entry 0 and allows indexes 0..3 only.
        /// </summary>
        private byte[] lobbyCharacterMask = new byte[4];
        private int lobbyConflictMask;
        private float lobbyCountdownAt;
        /// <summary>
        /// Reading a missing key through the indexer throws KeyNotFoundException, so lookups here
        /// go through TryGetValue or ContainsKey.
        /// </summary>
        private Dictionary<int, float> lobbyHolds = new Dictionary<int, float>();
        private byte[] lobbyHoldSeconds = new byte[4];
        private float lobbyHostLostAt;
        private int lobbyLocalCharacter;
        private float[] lobbyNameRequestTimes = new float[4];
        /// <summary>
        /// Setting a key through the indexer inserts or overwrites, while Add throws
        /// ArgumentException when the key already exists.
        /// </summary>
        private Dictionary<int, string> lobbyNames = new Dictionary<int, string>();
        private bool lobbyReadyDesired;
        private float lobbyReadyEpochDiagnosticAt;
        private float[] lobbyReadyRequestTimes = new float[4];
        /// <summary>
        /// Guid is a value type compared by value, so the same identity added twice is stored once.
        /// </summary>
        private HashSet<Guid> lobbyRemovedIdentities = new HashSet<Guid>();
        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so ids that differ only in
        /// letter case are treated as different entries.
        /// </summary>
        private HashSet<string> lobbyRemovedSteamIds = new HashSet<string>();
        private float lobbyRequestAt;
        private uint lobbyRequestId;
        private uint lobbyRetiredEpoch;
        private uint lobbyRevision;
        private byte lobbyRules;
        private byte lobbySeconds;
        private uint lobbySeenRevision;
        private float lobbyStartDiagnosticAt;
        private uint lobbyStartId;
        private float lobbyStateEpochDiagnosticAt;
        private byte lobbySteamOriginMask;
        private bool teamEntryCommitted;
        private float teamLeaveConfirmUntil;
        private int teamOwnSlot;

        // EtgMultiplayerPlugin.FoyerLobby.Ui.cs
        private UnityEngine.Object foyerLobbyButtonMaterial;
        private FoyerCharacterSelectFlag foyerLobbyHiddenHint;
        /// <summary>
        /// A const is compiled into every place that uses it as a literal, so it takes no storage
        /// per instance and cannot be changed at run time.
        /// </summary>
        private const string FoyerLobbyInput = "etgm-foyer-lobby";
        private PlayerController foyerLobbyInputPlayer;
        private dfPanel foyerLobbyPanel;
        /// <summary>
        /// Holds references to Unity textures; removing an entry drops only the reference, and
        /// Unity frees a texture's native memory only through Object.Destroy or an asset unload.
        /// </summary>
        private Dictionary<string, Texture2D> foyerLobbyTextures = new Dictionary<string, Texture2D>();
        private float lobbyFoyerAt;
        private float lobbyNameAt;
        private float lobbyPrepareAt;

        // EtgMultiplayerPlugin.TeamVitalsHud.cs
        private GUIStyle teamLatencyStyle;
        private GUIStyle teamNameStyle;
        private GUIStyle teamValueStyle;

        // EtgMultiplayerPlugin.SteamBoard.Layout.cs
        private float lanCopyFeedbackUntil;
        private dfTextureSprite menuDivider;
        private dfTextureSprite menuGate;
        private dfLabel menuGateCaption;
        private bool steamBoardControlsBuilt;
        private float steamBoardCopyFeedbackUntil;
        private int steamBoardFakeCount;
        private dfLabel teamRoomNotice;

        // EtgMultiplayerPlugin.LobbyRemoval.cs
        private Rect lobbyBadgeSlot;
        private float lobbyRemovalTickDeadline;
        private dfTextureSprite menuAddressRing;
        private dfTextureSprite menuBackdrop;
        private dfTextureSprite menuBottomBand;
        private dfTextureSprite menuBottomRule;
        private LobbyFrame menuDetailFrame;
        private dfLabel menuFacts;
        private dfLabel menuFieldTitle;
        private LobbyFrame menuGateFrame;
        private dfTextureSprite menuHeaderRule;
        private LobbyFrame menuListFrame;
        private dfTextureSprite menuRoomNameRing;
        private dfTextureSprite menuSearchRing;
        private dfLabel menuSubtitle;
        private dfTextureSprite menuTabRule;
        private dfTextureSprite menuTitleBar;
        private dfTextureSprite menuTopBand;
        private dfTextureSprite menuTopRule;
        private dfLabel menuVisibilityTitle;
        private bool steamJoining;

        // EtgMultiplayerPlugin.ItemTraps.SharedPassives.cs
        private static bool sharedTeamPassiveFlagIdsBuilt;

        // EtgMultiplayerPlugin.NetworkMenu.Views.cs
        private dfButton browserJoin;
        private NetworkAddressTextbox browserSearch;
        private bool directoryBusy;
        private string directoryError;
        private bool directoryVisible;
        private string steamJoinLobbyTarget;
        private bool steamRoomPageOpen;

        // EtgMultiplayerPlugin.MetersAndAllocTimers.cs
        private dfLabel browserDetails;
        /// <summary>
        /// An array field with no initializer, so it is null until allocated and has to be checked
        /// before indexing.
        /// </summary>
        private dfTextureSprite[] browserIcons;
        private dfTextureSprite browserSearchIcon;
        private dfTextureSprite browserStateIcon;
        private int meterBursts;
        private int meterCollectFailed;
        private byte meterLastBits;
        private int meterPresentFrames;
        private int meterPresentSlots;
        private int meterReads;
        /// <summary>
        /// Reused scratch list: it must be cleared before each use, or ints from the previous pass
        /// remain.
        /// </summary>
        private List<int> meterSlotsScratch = new List<int>();
        private Dictionary<int, MeterSparkState> meterSparks = new Dictionary<int, MeterSparkState>();
        private MeterTable meterTable = new MeterTable(3);
        private int meterUpdates;
        private int meterVfxMissing;

        // EtgMultiplayerPlugin.SessionAndEnemyTick.cs
        private float lobbyLoadStartedAt;

        // EtgMultiplayerPlugin.PressureDoorsAndPerfItems.cs
        private uint roomStateSequence;

        // EtgMultiplayerPlugin.Recovery.ClientPersistence.cs
        private PlayerController lobbyLoadLockedPlayer;

        // EtgMultiplayerPlugin.Recovery.Handshake.cs
        private ulong steamSocketsBoundHost;
        private PeerHandle steamSocketsBoundPeer;

        // EtgMultiplayerPlugin.ReplicaBodyPartsAndFoyerRestart.cs
        private byte appliedFoyerRestartSequence;
        private bool enteringFoyerRestart;
        private byte foyerRecoveryCharacter;
        private Guid foyerRecoveryHost;
        private byte foyerRecoverySlot;
        private byte[] foyerRestartPacket;
        private int foyerRestartRemaining;
        private float foyerRestartRetryAt;
        /// <summary>
        /// A byte counter wraps from 255 to 0 on increment, so only 256 distinct values cycle.
        /// </summary>
        private byte foyerRestartSequence;
        private bool recoveringIntoFoyer;

        // EtgMultiplayerPlugin.NetworkRooms.State.cs
        private Dictionary<int, int> publishedRoomSignatures = new Dictionary<int, int>();
        private Dictionary<int, uint> roomClearTerminalRoomsScratch = new Dictionary<int, uint>();
        private float roomEntryDiagAt;
        private int roomEntryLocalRoom;
        private int roomEntryNotLiving;
        private Dictionary<int, NetworkRoom> roomStateIncoming = new Dictionary<int, NetworkRoom>();
        private Dictionary<int, byte[]> roomStateSendBuffers = new Dictionary<int, byte[]>();
        /// <summary>
        /// Allocated once and reused like the other scratch collections here; each must be cleared
        /// before use so no entries from an earlier pass survive.
        /// </summary>
        private Dictionary<int, RoomHandler> scratchCurrentRooms = new Dictionary<int, RoomHandler>();
        private HashSet<RoomHandler> scratchEnteredRooms = new HashSet<RoomHandler>();
        private List<RoomHandler> scratchRoomList = new List<RoomHandler>();
        private List<int> scratchRoomSlots = new List<int>();

        // EtgMultiplayerPlugin.NetworkRooms.TickAndScarf.cs
        private float roomObservationTimer;
        private float roomStateTimer;
        private long roomVisDiagDropped;
        private float roomVisDiagNextAt;
        private List<string> roomVisDiagRing = new List<string>();
        /// <summary>
        /// Static, unlike the instance counters around it: it is false until set and one value
        /// serves every plugin instance.
        /// </summary>
        private static bool RoomVisibilityDiagEnabledStatic;
        private long roomVisProcessingEntries;
        private long roomVisProcessingExits;
        private long roomVisTransitionsInScope;
        private long roomVisTransitionsOutOfScope;

        // EtgMultiplayerPlugin.Settlement.Receive.cs
        private Dictionary<string, RoomLedgerEntry> frozenRoomLedger = new Dictionary<string, RoomLedgerEntry>();
        /// <summary>
        /// A List keeps the order in which strings were added, which a Dictionary&lt;string,
        /// ...&gt; does not promise when enumerated.
        /// </summary>
        private List<string> frozenRoomOrder = new List<string>();
        /// <summary>
        /// Keys are compared ordinally and case-sensitively by the default string comparer.
        /// </summary>
        private Dictionary<string, RoomLedgerEntry> roomLedger = new Dictionary<string, RoomLedgerEntry>();
        private List<string> roomLedgerOrder = new List<string>();

        // EtgMultiplayerPlugin.SteamLobby.Invites.cs
        private float steamAvailabilityRetryAt;
        private bool steamBridgeInstalled;
        private float steamClientEnterAt;
        private string steamColdStartLobby = "";
        private bool steamColdStartQueued;
        private string steamContentHash;
        private int steamEnterResults;
        private int steamInvites;
        private string steamLastEnterDetail;
        private string steamLastEvent;
        private int steamLeaves;
        private CSteamID steamLobbyId;
        private List<string> steamMembershipNames = new List<string>();
        private List<ulong> steamMembershipOrder = new List<ulong>();
        private float steamMembershipRefreshAt;
        private Dictionary<ulong, string> steamMembershipSnapshot = new Dictionary<ulong, string>();
        private float steamNextStatusAt;
        /// <summary>
        /// Starts as an empty string rather than null, so reading Length or comparing it before any
        /// assignment does not throw.
        /// </summary>
        private string steamNotice = "";
        private string steamNoticeShownFor;
        private float steamNoticeUntil;
        private int steamOperation;
        private float steamOperationDeadline;
        private SteamLobbyCalls<LobbyEnter_t> steamPendingJoins = new SteamLobbyCalls<LobbyEnter_t>();
        private bool steamProbeRequestChecked;
        private bool steamProbeRequestFlag;
        private string steamRoomName;
        private SteamRoomPresence steamRoomPresence = new SteamRoomPresence();
        private bool steamRoomPublicationPending;
        private float steamRosterAt;
        private int steamRosterCount;
        private List<SteamRosterMember> steamRosterMembers = new List<SteamRosterMember>();
        private string steamRosterText;
        private bool steamStartupChecked;

        // EtgMultiplayerPlugin.SteamSession.cs
        private int steamCallbackGaps;
        private int steamCallbacks;
        private int steamCreateResults;
        private bool steamHostReadyLogged;
        private int steamHostSessions;
        private ulong steamMembershipLobby;
        private int steamMembershipOperation;
        private int steamMembershipPublishedVersion;
        private SteamLobbySession steamMembershipSession;
        private int steamMetadataFailed;
        private int steamMetadataPublished;
        private int steamPacketsAccepted;
        private long steamPacketsRefusedOversize;
        private SteamParticipantBindings steamParticipantBindings = new SteamParticipantBindings();
        private bool steamProbeDone;
        private List<string> steamProbeLines = new List<string>();
        private string steamProbeLobby = "";
        /// <summary>
        /// Starts with the text "idle" rather than null or empty, so it has a readable value before
        /// any assignment.
        /// </summary>
        private string steamProbeStage = "idle";
        private int steamProbeStep;
        private float steamProbeTimer;
        private SteamP2PTransport steamProbeTransport;
        private float steamRoomPublicationAt;
        private int steamSessionFailures;
        private int steamSessionRequests;
        private long steamSocketsAttempt;
        private ulong steamSocketsAttemptHost;
        private int steamSocketsAttemptsStarted;
        private int steamSocketsEventsSeen;
        private SteamConnectFlow steamSocketsFlow;
        private int steamSocketsIncomingRefused;
        private int steamSocketsStaleEvents;
        private int steamStaleResults;
        /// <summary>
        /// A double, unlike the float timers in this class: it keeps sub-millisecond precision even
        /// at large values, where a float's step grows past several milliseconds.
        /// </summary>
        private double steamTimeoutGraceUntil;
        private double steamWorstCallbackGapSeconds;

        // EtgMultiplayerPlugin.SteamDirectory.cs
        private float directoryCompletedAt;
        private string directoryCompletedClock = "";
        /// <summary>
        /// A Steamworks.NET Callback stays registered only while the object is alive; keeping it in
        /// a field prevents the garbage collector from finalizing it and unregistering the handler.
        /// </summary>
        private Callback<LobbyDataUpdate_t> directoryDataUpdate;
        private float directoryDeadline;
        private int directoryFailureCount;
        private int directoryGeneration;
        private List<SteamRoomListing> directoryIncoming = new List<SteamRoomListing>();
        private float directoryJoinDeadline;
        private string directoryJoinTarget = "";
        private SteamDirectoryLocations directoryLocations = new SteamDirectoryLocations();
        private float directoryMarkerAt;
        private bool directoryNearby;
        private float directoryNextClick;
        private bool directoryOnlyCompatible;
        /// <summary>
        /// Each ulong is held at most once, so adding an id already present changes nothing and
        /// returns false.
        /// </summary>
        private HashSet<ulong> directoryPending = new HashSet<ulong>();
        /// <summary>
        /// A Steamworks.NET CallResult tracks one API call handle at a time; setting a new handle
        /// replaces the previous one, whose result is then no longer delivered through this object.
        /// </summary>
        private CallResult<LobbyMatchList_t> directoryQuery;
        private float directoryRefreshAt;
        private int directoryRevision;
        private List<SteamRoomListing> directoryRooms = new List<SteamRoomListing>();
        private bool directoryStale;
        private SteamLobbyCalls<LobbyEnter_t>.Slot steamMembershipRecovery;
        private float steamMembershipRecoveryDeadline;

        // EtgMultiplayerPlugin.Types.ShrinesAndStatues.cs
        private long roomLedgerEvents;

        // EtgMultiplayerPlugin.Steam.cs
        private List<PeerHandle> expiredInboundHandshakes = new List<PeerHandle>();
        /// <summary>
        /// Held in a field for the same reason as the other Callback fields: a Callback that is no
        /// longer referenced can be finalized, which unregisters it and stops its handler from
        /// firing.
        /// </summary>
        private Callback<LobbyChatUpdate_t> steamChatUpdate;
        private CSteamID steamHostId;
        private Callback<GameLobbyJoinRequested_t> steamJoinRequested;
        private double steamLastFlowAt;
        private SteamLobbyCalls<LobbyCreated_t> steamPendingCreates = new SteamLobbyCalls<LobbyCreated_t>();
        private SteamRelayWarmup steamRelayWarmup = new SteamRelayWarmup();
        /// <summary>
        /// Like the other Callback fields in this class, this registration lasts only as long as
        /// the object stays referenced.
        /// </summary>
        private Callback<P2PSessionConnectFail_t> steamSessionFail;
        private Callback<P2PSessionRequest_t> steamSessionRequest;

        // EtgMultiplayerPlugin.lobby.cs
        private dfLabel[,] browserCells;
        private dfLabel[] browserColumnTitles;
        private dfLabel browserDetailTitle;
        private dfLabel browserEmptyLabel;
        /// <summary>
        /// Reused list: it has to be cleared before refilling, or listings from an earlier pass
        /// remain.
        /// </summary>
        private List<SteamRoomListing> browserFiltered = new List<SteamRoomListing>();
        private int browserFilterRevision;
        private dfLabel browserPageLabel;
        private dfTextureSprite[] browserRowLines;
        private string browserSearchApplied;
        private float browserSearchDueAt;
        private string browserSearchTerm;
        private string browserSelectedId;
        private dfTextureSprite browserSelection;
        private bool directoryOnlyJoinable;
    }
}
