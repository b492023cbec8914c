// State of bosses, their set pieces and death replays.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.BabyDragun.cs
        private int babyDragunBuildRejected;
        /// <summary>
        /// This part leaves out sealed, but in C# a modifier on any part applies to the whole
        /// class, so the class stays sealed. Reference fields with no initializer, like this one,
        /// start null.
        /// </summary>
        private BabyDragunHost babyDragunHost;
        private int babyDragunMissingIdentity;
        /// <summary>
        /// A uint counter wraps to 0 after 4294967295 instead of throwing, unless it is incremented
        /// in a checked context.
        /// </summary>
        private uint babyDragunNextInstance;

        // EtgMultiplayerPlugin.BelloReaction.cs
        private uint belloFiringSequence;
        private BaseShopController belloGoneReplay;
        private BelloFiringFact belloLastLocalFact;
        private float belloLocalPublishAt;
        private uint belloReactionSequence;
        /// <summary>
        /// Collections with an initializer are created when the plugin is constructed, so they
        /// exist from the first call on.
        /// </summary>
        private Dictionary<int, BelloRemoteFiring> belloRemoteFiring = new Dictionary<int, BelloRemoteFiring>();

        // EtgMultiplayerPlugin.BigShotgun.cs
        private HashSet<uint> belloBulletResources = new HashSet<uint>();
        private HashSet<int> bigShotgunClientTargets = new HashSet<int>();
        /// <summary>
        /// Static: one Transform reference shared by all plugin instances that outlives any one of
        /// them. A destroyed Transform still compares equal to null through Unity's overloaded ==
        /// operator.
        /// </summary>
        private static Transform bigShotgunConfirmedCopy;
        private HashSet<int> bigShotgunConsumedEnemies = new HashSet<int>();
        private uint nextBigShotgunVisualId;

        // EtgMultiplayerPlugin.BossAssembly.Boarding.cs
        private int bossAssemblyIntrosStarted;
        private uint bossAssemblySequence;
        private float bossAssemblyTimer;
        /// <summary>
        /// A long, so this count can go beyond int's range.
        /// </summary>
        private long bossBoardingsApplied;
        private uint nextBossBoardingToken;
        private List<BossAssembly> scratchBossAssemblySnapshot = new List<BossAssembly>();

        // EtgMultiplayerPlugin.BossDeathAndDialogue.cs
        private Color32 bossDeathAppliedColor;
        private float bossDeathAppliedCurrentZoom;
        private float bossDeathAppliedFade;
        private Vector3 bossDeathAppliedPosition;
        private float bossDeathAppliedZoom;
        private CameraController bossDeathCamera;
        private int bossDeathDirectorRefusals;
        private GameManager bossDeathManager;
        private Pixelator bossDeathPixelator;
        private PlayerController bossDeathPlayer;
        private Color bossDeathSavedColor;
        private float bossDeathSavedCurrentZoom;
        private float bossDeathSavedFade;
        private bool bossDeathSavedManual;
        private bool bossDeathSavedPause;
        private Vector3 bossDeathSavedPosition;
        private float bossDeathSavedZoom;
        private int bossDeathShows;
        private GameUIRoot bossDeathUi;
        private BossDeathViewStream bossDeathView;
        private bool bossDeathViewLocked;
        private const string BossDeathViewReason = "etgm-boss-death-view";
        private int bossDeathViewSequence;
        private int bossDialogueApplied;
        private int bossDialogueCleared;
        private float bossDialogueDiagAt;
        private bool bossDialogueHookInstalled;
        private int bossDialogueRx;
        private Dictionary<int, BossDialogueState> bossDialogues = new Dictionary<int, BossDialogueState>();
        private int bossDialogueSent;
        private uint bossDialogueSequence;
        /// <summary>
        /// Keyed by ushort, so at most 65536 distinct keys.
        /// </summary>
        private Dictionary<ushort, uint> bossDialogueSequences = new Dictionary<ushort, uint>();
        private Dictionary<ushort, string> bossDialogueShown = new Dictionary<ushort, string>();
        private bool bossDialogueTimeInvariant;

        // EtgMultiplayerPlugin.BossState.Host.cs
        private int bossAnimSamples;
        private float bossBarHostDiagAt;
        private int bossGateClosedFrames;
        private int bossGateClosedRescues;
        /// <summary>
        /// A HashSet holds each id once; adding an id already present returns false and changes
        /// nothing.
        /// </summary>
        private HashSet<int> bossIntroDummyMissLogged = new HashSet<int>();
        private int bossIntroMaterialBosses;
        private int bossIntroMaterialFrames;
        private int bossIntroMaterialUnavailableBosses;
        private int bossIntroMaterialUnavailableFrames;
        private int bossIntroNoMaterialBosses;
        private int bossIntroNoMaterialFrames;
        private int bossLoopActorNull;
        private int bossLoopFrames;
        private int bossLoopRoomBad;
        private int bossLoopRoomOk;
        private float bossPartsSendTimer;
        private int bossReplicaAwakened;
        private int bossReplicaGoneCleared;
        private int bossRootPinsSkipped;
        private int bossRxAccepted;
        private int bossRxIntroInvalid;
        private int bossRxInvalid;
        private int bossRxStale;
        private int bossSendAcceptedTogether;
        private int bossSendCandidateFrames;
        private HashSet<int> bossSendNoBarLogged = new HashSet<int>();
        private List<int> bossSendSeenIds = new List<int>();
        private int bossSendSkipDead;
        private int bossSendSkipNoActor;
        private int bossSendSkipNoBar;
        private int bossSendSkipNoHealth;
        private int bossSendSkipNoRoom;
        private int bossSendSkipNoSprite;
        private float bossSendTimer;
        private uint bossSequence;

        // EtgMultiplayerPlugin.BossState.Sync.cs
        private int bossBarNoFlag;
        private int bossBarNoHealth;
        private float bossGateClosedSeconds;
        private bool bossHostBlankLimited;
        private bool bossHostLockToRoom;
        private bool bossHostPitTilesBlocked;
        private float bossHostRoomLoggedAt;
        private int bossHostRoomLogs;
        /// <summary>
        /// Values are Unity objects. An entry whose object was destroyed stays until removed, and
        /// its value then compares equal to null.
        /// </summary>
        private Dictionary<int, ParticleSystem> bossIntroFeathers = new Dictionary<int, ParticleSystem>();
        private Dictionary<int, tk2dSprite> bossIntroGuns = new Dictionary<int, tk2dSprite>();
        private HashSet<int> bossIntroMaterialLogged = new HashSet<int>();
        private HashSet<int> bossIntroMaterialUnavailableLogged = new HashSet<int>();
        private HashSet<int> bossIntroNoMaterialLogged = new HashSet<int>();
        private Dictionary<int, tk2dSprite> bossIntroSprites = new Dictionary<int, tk2dSprite>();
        private float bossLoopLoggedAt;
        private int bossLoopLogs;
        private RoomHandler bossPitTilesAppliedRoom;
        private int bossPortraitsShown;
        private bool bossRoomMatchKnown;
        private bool bossRoomMatchLast;
        private float bossRoomMatchLoggedAt;
        private int bossRoomMatchLogs;
        private int bossRxIntroInvalidLogged;
        private int bossRxInvalidLogged;
        private HashSet<int> bossScratchExtant = new HashSet<int>();
        private List<int> bossScratchIntroIds = new List<int>();
        /// <summary>
        /// One StringBuilder kept with the plugin; its contents persist between uses until cleared.
        /// </summary>
        private StringBuilder bossScratchSignature = new StringBuilder();
        private List<HealthHaver> bossScratchVisible = new List<HealthHaver>();
        private int bossZoomWrites;
        private float bossZoomWritten;
        private float bossZoomWrittenCurrent;
        private HashSet<int> shownBossPortraits = new HashSet<int>();

        // EtgMultiplayerPlugin.BossIntro.Snapshot.cs
        private Dictionary<int, float> bossAnimSampleAt = new Dictionary<int, float>();
        private int bossBarFramesLit;
        private int bossBarFramesWant;
        private Vector3 bossCameraLeaseAppliedPosition;
        private int bossCameraLeaseFrames;
        private bool bossCameraLeaseSavedManual;
        private Vector3 bossCameraLeaseSavedPosition;
        private Dictionary<int, byte> bossIntroFlagsSeen = new Dictionary<int, byte>();
        private bool bossSavedPreventPausing;
        private float bossSavedZoomCurrent;
        private float bossSavedZoomTarget;
        private int gullFeatherBursts;
        private bool gullFeatherLogged;
        private int gullFeatherReplaySkips;

        // EtgMultiplayerPlugin.BossBarsAndFlags.cs
        private int bossBarClears;
        private int bossBarDeregisters;
        private string bossBarDiagLast;
        /// <summary>
        /// Keyed by component references. An entry for a destroyed HealthHaver remains in the
        /// dictionary until it is removed.
        /// </summary>
        private Dictionary<HealthHaver, GameUIBossHealthController> bossBarHealth = new Dictionary<HealthHaver, GameUIBossHealthController>();
        private int bossBarRegisters;
        private RoomHandler bossBarRoom;
        private string bossBarSignature = "";
        private int bossBarUpdates;
        private bool bossCombatViewAppliedLockToRoom;
        private float bossCombatViewAppliedZoom;
        private bool bossCombatViewSavedLockToRoom;
        private float bossCombatViewSavedZoom;
        private uint bossFlagProgressEvent;
        private WireSessionKey bossFlagProgressRun;
        private WireSessionKey normalLichParadoxRun;

        // EtgMultiplayerPlugin.BossLightAndMusic.cs
        private Dungeon bossLightDungeon;
        /// <summary>
        /// A list of pairs rather than a dictionary, so the same RoomHandler can appear more than
        /// once and finding one is a linear scan.
        /// </summary>
        private List<KeyValuePair<RoomHandler, BossLightHelper>> bossLightHelpers = new List<KeyValuePair<RoomHandler, BossLightHelper>>();
        private uint bossMusicAppliedSequence;
        private bool bossMusicApplying;
        private bool bossMusicClientPending;
        /// <summary>
        /// Static reflection handles that start null; once set, every instance shares them.
        /// </summary>
        private static FieldInfo bossMusicDoubleLichField;
        private bool bossMusicDragunTwo;
        private bool bossMusicHooksReady;
        private static PropertyInfo bossMusicIsDoubleFinalDeathProp;
        private int bossMusicOwnerId;
        private int bossMusicRoomX;
        private int bossMusicRoomY;
        private int bossMusicSendLogCount;
        private uint bossMusicSequence;
        private int bossMusicStarts;
        private List<PeerHandle> departedBossFlagRecipients = new List<PeerHandle>();
        private List<uint> finishedBossFlagProgress = new List<uint>();

        // EtgMultiplayerPlugin.BossRevivalAndRewards.cs
        private bool bossMusicAppliedDragunTwo;
        private int bossMusicClientApplies;
        /// <summary>
        /// Holds an enumerator that advances only when MoveNext is called on it, directly or by a
        /// Unity coroutine running it.
        /// </summary>
        private IEnumerator bossNativeRevival;
        private bool bossRushDropHooksInstalled;

        // EtgMultiplayerPlugin.BulletKingToadies.cs
        private int toadieEventErrors;
        private int toadieEventsApplied;
        private int toadieEventsMissed;
        private Dictionary<int, int> toadieEventsReplayed = new Dictionary<int, int>();

        // EtgMultiplayerPlugin.CannonbalrogSmoke.cs
        private int cannonbalrogSmokeApplied;
        private int cannonbalrogSmokeCaptureErrors;
        private Dictionary<int, CannonbalrogSmokeCapture> cannonbalrogSmokeCaptures = new Dictionary<int, CannonbalrogSmokeCapture>();
        private float cannonbalrogSmokeClientClock;
        private float cannonbalrogSmokeClientDiagAt;
        private int cannonbalrogSmokeCompleted;
        private uint cannonbalrogSmokeEpoch;
        private int cannonbalrogSmokeFloor;
        /// <summary>
        /// Typed as object, so any reference may be stored here.
        /// </summary>
        private object cannonbalrogSmokeGeneration;
        private bool cannonbalrogSmokeHostBound;
        private float cannonbalrogSmokeHostClock;
        private float cannonbalrogSmokeHostDiagAt;
        private int cannonbalrogSmokeHostErrors;
        private List<PeerHandle> cannonbalrogSmokePeers = new List<PeerHandle>();
        private bool cannonbalrogSmokePumped;
        private uint cannonbalrogSmokePumpFrame;
        /// <summary>
        /// Both this and the sender below are created at construction, not on first use.
        /// </summary>
        private CannonbalrogSmokeReplay cannonbalrogSmokeReplay = new CannonbalrogSmokeReplay();
        /// <summary>
        /// A Unity Coroutine handle that starts null.
        /// </summary>
        private Coroutine cannonbalrogSmokeRoutine;
        /// <summary>
        /// A delegate taking a peer handle and a byte array and returning a SendResult. It starts
        /// null, and invoking it while null throws NullReferenceException.
        /// </summary>
        private Func<PeerHandle, byte[], SendResult> cannonbalrogSmokeSend;
        private CannonbalrogSmokeSender cannonbalrogSmokeSender = new CannonbalrogSmokeSender();
        /// <summary>
        /// A Guid field starts as Guid.Empty.
        /// </summary>
        private Guid cannonbalrogSmokeSession;
        private int cannonbalrogSmokeStreamErrors;
        private Dictionary<ushort, CannonbalrogSmokeStream> cannonbalrogSmokeStreams = new Dictionary<ushort, CannonbalrogSmokeStream>();
        private Dungeon cannonbalrogSmokeWorld;

        // EtgMultiplayerPlugin.ConvictEndingReplay.cs
        private int convictEndingAborted;
        private int convictEndingAuthorityWritesBlocked;
        private int convictEndingReplays;
        private bool convictReplayHooksInstalled;
        private float convictReplayProbeAt;

        // EtgMultiplayerPlugin.DoorLock.State.cs
        private Dictionary<int, uint> ratRefundPendingById = new Dictionary<int, uint>();

        // EtgMultiplayerPlugin.DragunIntroAndBridge.cs
        private int dragunIntroApplyActorMissing;
        private float dragunIntroApplyLogAt;
        private int dragunIntroApplyOk;
        private int dragunIntroApplyResourceMissing;
        private int dragunIntroApplyRoomMiss;
        private int dragunIntroApplySameSeq;
        private int dragunIntroApplyThrew;
        private int dragunIntroApplyWrongActor;
        private int dragunIntroCaptureErrors;
        private object dragunIntroCaptureGeneration;
        private Dictionary<int, DragunIntroCapture> dragunIntroCaptures = new Dictionary<int, DragunIntroCapture>();
        private int dragunIntroLoggedFaultKinds;
        /// <summary>
        /// A long, unlike the int fault-kind count above it.
        /// </summary>
        private long dragunIntroLoggedFaults;
        private int dragunIntroScreenAmbient;
        private int dragunIntroScreenFade;
        private Dictionary<int, DragunIntroStream> dragunIntroStreams = new Dictionary<int, DragunIntroStream>();
        private int dragunIntroStreamsDropped;
        private int dragunThunderCaptured;
        private bool dragunThunderHookInstalled;
        private int dragunThunderSkipped;

        // EtgMultiplayerPlugin.EnemyHealth.cs
        private Dictionary<int, AIActor> keybulletFadeActor = new Dictionary<int, AIActor>();
        private Dictionary<int, KeybulletFade> keybulletFades = new Dictionary<int, KeybulletFade>();
        private List<int> keybulletFadeScratch = new List<int>();

        // EtgMultiplayerPlugin.EnemyReplicaLifecycle.cs
        private static AIActor advancedDragunPrefabResolved;
        private static int advancedDragunResolveAttempts;
        private static int advancedDragunResolveMisses;
        private int replacedDragunBodiesSilenced;

        // EtgMultiplayerPlugin.EnemyTransmogrify.cs
        private int toadieSceptersApplied;
        private int toadieSceptersClipMissing;
        private int toadieSceptersDetached;
        private int toadieSceptersStale;

        // EtgMultiplayerPlugin.FuselierTraps.cs
        private Dictionary<int, FuselierTrapBinding> fuselierTrapBindings = new Dictionary<int, FuselierTrapBinding>();
        /// <summary>
        /// Static, so one capture is shared by every plugin instance.
        /// </summary>
        private static FuselierTrapCapture fuselierTrapCapture;
        private int fuselierTrapClientFloor;
        private int fuselierTrapHostFloor;
        private Dictionary<int, FuselierTrapOwner> fuselierTrapOwners = new Dictionary<int, FuselierTrapOwner>();
        /// <summary>
        /// Values are lists, so one key can hold several records; each list is a separate object
        /// that must be created before it is added to.
        /// </summary>
        private Dictionary<int, List<FuselierTrapWire.Record>> fuselierTrapPending = new Dictionary<int, List<FuselierTrapWire.Record>>();
        private Dictionary<int, float> fuselierTrapPendingExpiry = new Dictionary<int, float>();
        private Dictionary<int, List<FuselierTrapPoof>> fuselierTrapPoofs = new Dictionary<int, List<FuselierTrapPoof>>();
        private Dictionary<int, FuselierTrapReplica> fuselierTrapReplicas = new Dictionary<int, FuselierTrapReplica>();
        private int fuselierTrapRetryCursor;
        private List<int> fuselierTrapRetryKeys = new List<int>();
        private RoomHandler fuselierTrapRoom;
        private bool fuselierTrapRoomKnown;
        private uint fuselierTrapSequence;

        // EtgMultiplayerPlugin.GuideEndingAndGullIntro.cs
        private Dictionary<int, byte> bossIntroPhaseSeen = new Dictionary<int, byte>();
        private int guideClientDogSkips;
        private int guideClientLocalDogs;
        private int guideCombatReveals;
        private int guideEndingAborted;
        private int guideEndingAuthorityWritesBlocked;
        private int guideEndingCompleted;
        private int guideEndingRefusals;
        private int guideEndingReplays;
        private bool guideReplayHooksInstalled;
        /// <summary>
        /// Keyed by GatlingGullIntroDoer component references.
        /// </summary>
        private Dictionary<GatlingGullIntroDoer, byte> gullDispatchedPhases = new Dictionary<GatlingGullIntroDoer, byte>();
        private bool gullIntroErrorLogged;
        private int gullIntroLandingShakes;
        private Dictionary<int, GullIntroVoice> gullIntroVoices = new Dictionary<int, GullIntroVoice>();
        private int gullIntroVoicesCreated;

        // EtgMultiplayerPlugin.SleepingObjects.Doors.cs
        private HashSet<uint> appliedBossFlagProgress = new HashSet<uint>();
        private Dictionary<int, RatTrapdoorBinding> ratTrapdoors = new Dictionary<int, RatTrapdoorBinding>();

        // EtgMultiplayerPlugin.MeduziAnimation.cs
        private List<int> meduziAnimationExpired = new List<int>();
        private HashSet<int> meduziAnimationLogs = new HashSet<int>();
        private Dictionary<int, uint> meduziAnimationSequences = new Dictionary<int, uint>();
        private Dictionary<int, uint> meduziCommandSequences = new Dictionary<int, uint>();
        private Dictionary<int, MeduziUnityPoseState> meduziUnityPoses = new Dictionary<int, MeduziUnityPoseState>();

        // EtgMultiplayerPlugin.SessionAndEnemyTick.cs
        private List<int> scratchBossDeathIds = new List<int>();

        // EtgMultiplayerPlugin.PastScene.Hooks.cs
        private float bossMusicNextSendAt;
        private bool bossMusicPlaying;
        private int bossMusicStops;
        private string bossMusicTrack;
        private bool bossMusicVictoryEnding;

        // EtgMultiplayerPlugin.ProjectileReflection.TransportAndPools.cs
        private HashSet<int> meduziBankCaptureLogs = new HashSet<int>();

        // EtgMultiplayerPlugin.RatBossRooms.cs
        private MetalGearRatRoomController hostMechRoomController;
        private ResourcefulRatController hostRatControllerCache;
        private ResourcefulRatBossRoomController hostRatRoomController;
        private byte ratBossRoomFlags;
        private int ratBossRoomKey;
        private float ratBossRoomPublishTimer;
        private uint ratBossRoomSequence;
        private uint ratMazeAppliedSequence;
        private ResourcefulRatMazeSystemController ratMazeController;
        private RatMazeInput ratMazeDecision;
        /// <summary>
        /// Starts at -1, while the other int fields here start at 0.
        /// </summary>
        private int ratMazeDriver = -1;
        /// <summary>
        /// Nullable struct with no value at first; HasValue tells whether a frame is held.
        /// </summary>
        private RatMazeFrame? ratMazeFrame;
        private bool ratMazeNativeOcclusion;
        private bool ratMazeNativeWarped;
        private RoomHandler ratMazeTerminalRoom;

        // EtgMultiplayerPlugin.RatMaze.cs
        private Dictionary<int, RatMazeInput> ratMazeInputs = new Dictionary<int, RatMazeInput>();
        private float ratMazeInputTimer;
        private float ratMazePublishTimer;
        /// <summary>
        /// Keyed by JournalEntry references.
        /// </summary>
        private Dictionary<JournalEntry, FloorDescriptor> ratNoteContexts = new Dictionary<JournalEntry, FloorDescriptor>();
        private ResourcefulRatMinesHiddenTrapdoor ratTrapdoorBlank;

        // EtgMultiplayerPlugin.RatTrapdoorAndRecoveryInit.cs
        private Dictionary<int, RatTrapdoorMirror> ratTrapdoorMirrors = new Dictionary<int, RatTrapdoorMirror>();
        private RatTrapdoorMessage ratTrapdoorReplay;

        // EtgMultiplayerPlugin.Shrine.Uses.cs
        private bool beholsterVisualsDirty;

        // EtgMultiplayerPlugin.Shrine.Replays.cs
        private Dictionary<BeholsterShrineController, byte> beholsterCompletionMasks = new Dictionary<BeholsterShrineController, byte>();
        private float beholsterRecipeSendAt;

        // EtgMultiplayerPlugin.TeleporterAndObstacleGhosts.cs
        private int convictEndingCompleted;

        // EtgMultiplayerPlugin.Routines.EscapeAndDeathShows.cs
        private int mechDeathShows;
        private int ratBurrowShows;

        // EtgMultiplayerPlugin.Routines.ChestAndConvict.cs
        private int convictDeathShows;
        private int convictEndingRefusals;
        private int convictReplayCompletions;

        // EtgMultiplayerPlugin.Routines.GuideAndGunon.cs
        private int guideDeathShows;
        private int guideReplayCompletions;

        // EtgMultiplayerPlugin.lobby.cs
        private int toadieEventSequence;
        private int toadieEventsPublished;
        private Dictionary<int, int> toadieEventsSent = new Dictionary<int, int>();

        // Plugin.Projectiles13.cs
        private int punchoutAckDedup;
        private int punchoutAckDelivered;
        private int punchoutAckErrors;
        private int punchoutAckMissed;
        private int punchoutAckNotFatal;
        /// <summary>
        /// An index into the two 64-entry arrays below must stay within 0..63.
        /// </summary>
        private int punchoutAckRingCursor;
        /// <summary>
        /// Parallel uint arrays of 64 entries each, allocated at construction and zero-filled.
        /// </summary>
        private uint[] punchoutAckRingEpoch = new uint[64];
        private uint[] punchoutAckRingSeq = new uint[64];
        private int punchoutAckUnavailable;
        /// <summary>
        /// A MethodInfo that starts null; invoking through it needs it to have been set first.
        /// </summary>
        private MethodInfo punchoutHandleEnemyHit;
        private int punchoutHooked;
        private float punchoutLogAt;
        private int punchoutLogCount;
    }
}
