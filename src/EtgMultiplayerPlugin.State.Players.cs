// State of players, remote players, shadow guns, shots, companions, item effects.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.ActiveItemUse.cs
        private int activeItemAckRejected;
        private int activeItemAnswerAcknowledgements;
        private int activeItemAnswerGeneration;
        private int activeItemCorpseBlastExploded;
        /// <summary>
        /// Created with the plugin, so it is never null unless reassigned. Reading a long key that
        /// was never stored through the indexer throws KeyNotFoundException, so a lookup needs
        /// TryGetValue or ContainsKey first.
        /// </summary>
        private Dictionary<long, float> activeItemNextAllowed = new Dictionary<long, float>();
        private int activeItemRoomObjectRefused;
        private int activeItemRopeRefused;
        /// <summary>
        /// Starts null, not empty, until first assigned. A length or equality check on it before
        /// then must allow for null.
        /// </summary>
        private string activeItemRopeRule;
        private int activeItemSummonRefused;
        private int activeItemUseAccepted;
        private int activeItemUseConflicts;
        private int activeItemUseDeferred;
        /// <summary>
        /// Like every plain int counter in this block, it starts at 0. Under C#'s default unchecked
        /// arithmetic, one increment past 2,147,483,647 wraps it to -2,147,483,648 rather than
        /// throwing.
        /// </summary>
        private int activeItemUseDuplicates;
        private int activeItemUseExecuted;
        private int activeItemUseIndeterminate;
        private string activeItemUseLastReject;
        private string activeItemUseLastReplay;
        private string activeItemUseLastUnknown;
        private int activeItemUseRejected;
        private int activeItemUseReplays;
        private int activeItemUseUnknown;
        private int activeItemUseUnprovenReplay;
        /// <summary>
        /// Maps an int key to a uint value. A uint incremented past 4,294,967,295 wraps to 0, so a
        /// plain greater-than test would see a wrapped value as smaller than 4,294,967,295.
        /// </summary>
        private Dictionary<int, uint> activeItemWatermarks = new Dictionary<int, uint>();

        // EtgMultiplayerPlugin.ActiveItemProfiles.cs
        private int activeItemCorpseBlastAccepted;
        private int activeItemDamageCreditEvents;
        private int activeItemEscapeAccepted;
        private int activeItemEscapeApplied;
        /// <summary>
        /// A List, not a set: the same ulong can be added twice, and Contains walks every element,
        /// so n stored keys cost up to n comparisons per check.
        /// </summary>
        private List<ulong> activeItemEscapeAppliedKeys = new List<ulong>();
        /// <summary>
        /// Vector2 fields start at (0, 0) until written. A stored zero position therefore looks the
        /// same as one never set unless some other field records the write.
        /// </summary>
        private Vector2 activeItemEscapeAppliedRoom;
        private Vector2 activeItemEscapeAuthorityRoom;
        private string activeItemEscapeDestination;
        private int activeItemGoopCircleAccepted;
        private int activeItemGoopLineAccepted;
        private int activeItemHealAccepted;
        private int activeItemRadialControlAccepted;
        private int activeItemRadialControlTargets;
        private int activeItemRoomObjectAccepted;
        /// <summary>
        /// Vector3 starts at (0, 0, 0); the same unset-versus-zero caveat as the Vector2 room
        /// fields applies.
        /// </summary>
        private Vector3 activeItemRoomObjectAt;
        private string activeItemRoomObjectFacts;
        private int activeItemRoomObjectSlot;
        private int activeItemRopeAccepted;
        private int activeItemRopeApplied;
        private List<ulong> activeItemRopeAppliedKeys = new List<ulong>();
        private Vector2 activeItemRopeAppliedRoom;
        private Vector2 activeItemRopeAuthorityRoom;
        private string activeItemRopeDestination;
        private int activeItemShieldAccepted;
        private int activeItemStrikeAccepted;
        private int activeItemSummonAccepted;
        private Vector2 activeItemSummonAt;
        private string activeItemSummonFacts;
        private string activeItemSummonGuid;
        /// <summary>
        /// Float, 0 until assigned.
        /// </summary>
        private float activeItemSummonLifetime;
        private int activeItemSummonSlot;
        private string applyingEffectCause;
        private DamageCreditDiagnostic damageCreditDiagnostic;
        private int damageCreditLedgerEvents;
        private float damageCreditLedgerTotal;
        private int damageCreditLogged;
        /// <summary>
        /// Created with the plugin, so it starts empty rather than null; entries stay until
        /// removed.
        /// </summary>
        private List<SummonedEntity> summonedEntities = new List<SummonedEntity>();

        // EtgMultiplayerPlugin.ActiveItemLedger.cs
        private int activeItemAnswerReacks;
        private float activeItemDamageCreditAmount;
        private float activeItemDamageCreditAppliedAmount;
        private float activeItemDamageCreditAppliedTotal;
        private int activeItemDamageCreditIgnored;
        private int activeItemDamageCreditReceived;
        private int activeItemDamageCreditSent;
        private int activeItemPresentationFailed;
        private int activeItemPresentationPlayed;
        private uint activeItemRestoredOrdinal;
        private int activeItemRoomObjectAnnounced;
        private int activeItemShieldBlocked;
        private float activeItemShieldRemainingForTest;
        /// <summary>
        /// List of uint, empty at start; duplicates are allowed and removal by value takes only the
        /// first match.
        /// </summary>
        private List<uint> activeItemShieldRemovals = new List<uint>();
        /// <summary>
        /// Keyed by int. A second write through the indexer to the same key replaces the earlier
        /// window, while Add on an existing key throws ArgumentException.
        /// </summary>
        private Dictionary<int, ActiveItemShieldWindow> activeItemShieldUntil = new Dictionary<int, ActiveItemShieldWindow>();
        private int activeItemSummonAnnounced;
        private int activeItemSummonFloorDrops;
        private int activeItemSummonGone;
        private int activeItemSummonLive;
        private int activeItemUseDeferredAnswers;
        private int activeItemUseIndeterminateAnswers;
        private string activeItemUseLastAccepted;
        /// <summary>
        /// A byte generation counts 0 to 255 and then wraps to 0 on the next increment, so after
        /// 256 steps a generation value repeats; damageCreditGeneration below behaves the same.
        /// </summary>
        private byte damageCreditAppliedGeneration;
        private uint damageCreditAppliedSequence;
        private float damageCreditAppliedTotal;
        private byte damageCreditGeneration;
        private float damageCreditNextSendAt;
        private float damageCreditSentTotal;
        /// <summary>
        /// uint sequence, 0 at start; after 4,294,967,295 the next increment gives 0.
        /// </summary>
        private uint damageCreditSequence;
        private int lifeOrbA2aUnavailable;
        private int lifeOrbAckCursor;
        /// <summary>
        /// Sixty-four uints, all zero at start. Any index into it, such as one taken from
        /// lifeOrbAckCursor, must stay within 0 to 63, since 64 throws IndexOutOfRangeException; a
        /// cursor stepped as (cursor + 1) % 64 goes 62, 63, 0.
        /// </summary>
        private uint[] lifeOrbAckRing = new uint[64];
        private int lifeOrbCleared;
        private int lifeOrbConfirmDedup;
        private int lifeOrbConfirmDelivered;
        private int lifeOrbConfirmMissed;
        private int lifeOrbHookLogs;
        private int lifeOrbStateBits;
        /// <summary>
        /// Int, 0 until set.
        /// </summary>
        private int lifeOrbStored;

        // EtgMultiplayerPlugin.AdrenalineAndAllocHooks.cs
        private float aaFrameStartRealtime;
        private float aaNextIdleReportAt;
        private float aaReportAt;
        private int aaWinCalls;
        /// <summary>
        /// Accumulated in a long, so a sum of ticks can pass 2,147,483,647 without wrapping as an
        /// int would.
        /// </summary>
        private long aaWinTicks;
        private int aaWinWorstCalls;
        private float aaWinWorstFrameMs;
        /// <summary>
        /// Float milliseconds, 0 at start.
        /// </summary>
        private float aaWinWorstHookMs;
        private float adrenalineBroadcastTimer;
        /// <summary>
        /// Holds a GameObject reference. Unity's overloaded == makes a destroyed GameObject compare
        /// equal to null even while this field still holds it.
        /// </summary>
        private GameObject adrenalineMirrorSource;
        private uint adrenalineReceivedSequence;
        private bool adrenalineRoomsChanged;
        private uint adrenalineSnapshotSequence;
        /// <summary>
        /// List of int room keys, empty at start; it keeps duplicates and insertion order.
        /// </summary>
        private List<int> finishedAdrenalineRooms = new List<int>();
        /// <summary>
        /// Static, so one value is shared by every plugin instance; null until assigned.
        /// </summary>
        private static MethodInfo lifeOrbDealtHandler;
        /// <summary>
        /// Static flag, false until set. Kept apart from the handler, it lets a lookup that left
        /// the handler null be told apart from one never made.
        /// </summary>
        private static bool lifeOrbDealtHandlerResolved;

        // EtgMultiplayerPlugin.PlayerImpactAudio.Capture.cs
        private uint playerImpactCaptureEpoch;
        private int playerImpactCaptureFloor;
        /// <summary>
        /// Static: a value set by one instance is seen by all instances.
        /// </summary>
        private static bool playerImpactCaptureReady;
        private Guid playerImpactCaptureWire;
        private static bool playerImpactHooksReady;
        /// <summary>
        /// uint id source, 0 at start; it wraps to 0 after 4,294,967,295.
        /// </summary>
        private uint playerImpactNextShotId;
        private bool playerImpactOriginKnown;
        private bool playerImpactRuntimeActive;
        private uint playerImpactRuntimeEpoch;
        private int playerImpactRuntimeFloor;
        private bool playerImpactRuntimeKnown;
        private int playerImpactRuntimeSlot;
        private Guid playerImpactRuntimeWire;
        private int playerImpactSendOriginChange;
        /// <summary>
        /// Keyed by UnityEngine.Object, whose equality treats a destroyed object as equal to null.
        /// An entry for a destroyed object stays in the dictionary until it is explicitly removed.
        /// </summary>
        private Dictionary<UnityEngine.Object, PlayerImpactStream> playerImpactStreams = new Dictionary<UnityEngine.Object, PlayerImpactStream>();

        // EtgMultiplayerPlugin.PlayerImpactAudio.Playback.cs
        private int playerImpactBytes;
        private int playerImpactCaptured;
        private int playerImpactCaptureFailures;
        private int playerImpactCaptureSlot;
        /// <summary>
        /// Long tick total, so large sums do not wrap as an int would.
        /// </summary>
        private long playerImpactCaptureTicks;
        private float playerImpactDiagnosticAt;
        private int playerImpactEmitterCursor;
        private int playerImpactEmitterPoolExhausted;
        /// <summary>
        /// Eight GameObject slots, all null at start. Valid indices are 0 to 7, so a cursor such as
        /// playerImpactEmitterCursor has to come back to 0 before reaching 8.
        /// </summary>
        private GameObject[] playerImpactEmitters = new GameObject[8];
        private bool playerImpactEmittersAttempted;
        private int playerImpactFrameDrops;
        /// <summary>
        /// ushort generation: 65,535 plus one wraps to 0.
        /// </summary>
        private ushort playerImpactGeneration;
        private int playerImpactNameRejected;
        /// <summary>
        /// Static int shared by all instances. As a depth, it gives a true count only when every
        /// increment is matched by a decrement, including when an exception unwinds in between.
        /// </summary>
        private static int playerImpactNativePlaybackDepth;
        private int playerImpactOrdinalExhausted;
        private int playerImpactOriginRejects;
        private int playerImpactOwnerRejected;
        private int playerImpactPackets;
        private int playerImpactPlayed;
        private int playerImpactPlayFailures;
        private long playerImpactPlayTicks;
        private int playerImpactRecv;
        private int playerImpactRecvCapacity;
        private int playerImpactRecvDup;
        private int playerImpactRecvOldBinding;
        private int playerImpactRecvOutOfOrder;
        private int playerImpactRecvOwnSlot;
        private int playerImpactRecvRejected;
        private int playerImpactRecvStale;
        private int playerImpactSendFailed;
        private int playerImpactSendNotConnected;
        /// <summary>
        /// Queue is first in, first out, so Dequeue yields the oldest pending entry. It has no
        /// capacity limit of its own, and Dequeue on an empty queue throws
        /// InvalidOperationException.
        /// </summary>
        private Queue<PlayerImpactPending> playerImpactSendQueue = new Queue<PlayerImpactPending>();
        private int playerImpactSendQueueFull;
        private int playerImpactSendStale;
        private long playerImpactSendTicks;
        private int playerImpactSendWouldBlock;
        private int playerImpactSent;
        /// <summary>
        /// Four elements, indices 0 to 3, each starting at PlayerImpactReceiveSlot's default value.
        /// </summary>
        private PlayerImpactReceiveSlot[] playerImpactSlots = new PlayerImpactReceiveSlot[4];
        /// <summary>
        /// Int counter, 0 at start.
        /// </summary>
        private int playerImpactStreamEvicted;

        // EtgMultiplayerPlugin.BabyDragun.cs
        private List<LocalCompanion> companionLocalPool = new List<LocalCompanion>();

        // EtgMultiplayerPlugin.BigShotgun.cs
        private PlayerShotOwnerLease localPlayerShotOwner;

        // EtgMultiplayerPlugin.Blank.Reflection.cs
        private static SilencerInstance activeHandleSilenceInstance;
        /// <summary>
        /// uint, 0 until first assigned.
        /// </summary>
        private uint blackHoleInstance;
        private List<BlackHoleDoer> blackHoleRetiredSources = new List<BlackHoleDoer>();
        /// <summary>
        /// List of ulong, empty at start, with duplicates allowed.
        /// </summary>
        private List<ulong> blackHoleRetiredViews = new List<ulong>();
        private float blankCausalDiagAt;
        /// <summary>
        /// ulong, 0 at start; wraps to 0 only past 18,446,744,073,709,551,615.
        /// </summary>
        private ulong blankRelayGapSeq;
        /// <summary>
        /// Static FieldInfo shared by all instances; null until resolved, so reading through it
        /// before then throws NullReferenceException.
        /// </summary>
        private static FieldInfo handleSilenceThisField;

        // EtgMultiplayerPlugin.Blank.Requests.cs
        private int blankAckReserveRefusals;
        private int blankAcksReceived;
        private int blankCapabilityAccepted;
        private int blankCapabilityItems;
        private string blankCapabilityLast;
        private string blankCapabilityLastRefusal;
        private int blankCapabilityRejected;
        private int blankCapabilitySent;
        private int blankExecutedAcks;
        private int blankExecutions;
        private int blankInvalidDatagrams;
        private int blankQueueRejects;
        private int blankReplayExpired;
        private int blankReplaySkips;
        private int blankRequestFailures;
        private int blankRequestRetries;
        private int blankRequestsAccepted;
        /// <summary>
        /// Four ints, all zero at start. Only indices 0 to 3 are valid; an index of 4 or a negative
        /// one throws IndexOutOfRangeException.
        /// </summary>
        private int[] blankRequestsBySlot = new int[4];
        private int blankRequestsDuplicate;
        private int blankRequestsSent;
        private int blankRequestsStale;
        private int blankStaleGenerationRejects;
        private int blankStaleRelays;
        /// <summary>
        /// Null until first assigned. Holding the array here keeps it alive until the field is
        /// overwritten.
        /// </summary>
        private byte[] lastBlankRequestPacket;

        // EtgMultiplayerPlugin.BossRevivalAndRewards.cs
        private PersonalLootTemplate activeBossPedestalRollTemplate;

        // EtgMultiplayerPlugin.Companions.Local.cs
        private int companionEntryOverflow;
        private int companionFloor;
        private int companionHoverFallbackRegistered;
        private bool companionHoverHooksFailed;
        private bool companionHoverHooksInstalled;
        private int companionHoverRegistered;
        /// <summary>
        /// One value per controller key. An Add on a key already present throws, while the indexer
        /// overwrites.
        /// </summary>
        private Dictionary<HoveringGunController, OwnedHover> companionHovers = new Dictionary<HoveringGunController, OwnedHover>();
        private float companionHoverScanAt;
        /// <summary>
        /// Reusable list that keeps its contents between uses, so stale entries remain unless
        /// cleared.
        /// </summary>
        private List<HoveringGunController> companionHoverScratch = new List<HoveringGunController>();
        private int companionReplicaDestroyGuarded;
        private bool companionReplicaHooksFailed;
        private bool companionReplicaHooksInstalled;
        private int companionSkippedKind;
        private int companionSkippedUnidentified;
        private int companionSourceLessOwned;
        private int companionStartupLogged;
        private float companionStateTimer;
        /// <summary>
        /// Long tick counter, so it does not wrap as soon as an int would.
        /// </summary>
        private long companionTick;
        private long companionVariantUnpublishable;
        /// <summary>
        /// uint, 0 at start.
        /// </summary>
        private uint nextCompanionKey;

        // EtgMultiplayerPlugin.Companions.Wire.cs
        private int companionDefinitionPending;
        private int companionEndsReceived;
        private int companionEndsSent;
        private int companionEntriesSent;
        private long companionHoverProxyCreated;
        private int companionHoverResourceMissing;
        private float companionNextDefinitionAt;
        private long companionPrefabUnresolved;
        private List<LocalCompanion> companionPublishable = new List<LocalCompanion>();
        private int companionRelayed;
        private uint companionSequence;
        private int companionStateReceived;
        private int companionStateRejected;
        private int companionStatesSent;
        /// <summary>
        /// HashSet&lt;string&gt; uses ordinal, case-sensitive comparison by default, so "A" and "a"
        /// are separate entries. Add returns false for a string already present.
        /// </summary>
        private HashSet<string> companionVariantLogged = new HashSet<string>();
        private long companionVariantRejected;

        // EtgMultiplayerPlugin.Compat.ChestVisuals.cs
        private float companionDiagnosticTimer;

        // EtgMultiplayerPlugin.Coin.WorldClaims.cs
        private uint localCoinSourceEventId;

        // EtgMultiplayerPlugin.EnemyStatusAndFlash.cs
        private Dictionary<int, float> localPredictedFlashAt = new Dictionary<int, float>();

        // EtgMultiplayerPlugin.FoyerLobby.State.cs
        private string localPlayerName;

        // EtgMultiplayerPlugin.Ghost.Rooms.cs
        private const string GhostCorpseMarkerPrefix = "etgm-ghost-corpse-marker-";
        /// <summary>
        /// Keyed by int and created empty; removing entries from it inside its own foreach throws
        /// InvalidOperationException.
        /// </summary>
        private Dictionary<int, GhostCorpseView> ghostCorpseViews = new Dictionary<int, GhostCorpseView>();
        private HealthHaver ghostDamageTarget;
        private RoomHandler ghostDepartureRoom;
        private int ghostMovementBlocked;
        private HashSet<RoomHandler> ghostVisibleRooms = new HashSet<RoomHandler>();
        /// <summary>
        /// Static int, shared by every instance rather than reset per instance.
        /// </summary>
        private static int isolatedGenerationRuns;
        /// <summary>
        /// List kept in insertion order, with duplicates allowed.
        /// </summary>
        private List<NativeGenerationRecord> nativeGenerationSteps = new List<NativeGenerationRecord>();
        private uint nativeGenerationTraceEpoch;
        private int nativeGenerationTraceErrors;
        private int nativeGenerationTraceFloor;
        private int nativeGenerationTraceLines;
        /// <summary>
        /// Long serial, 0 at start.
        /// </summary>
        private long nativeGenerationTraceSerial;
        /// <summary>
        /// A set gives constant-time membership tests, whereas scanning a List of n keys costs up
        /// to n comparisons.
        /// </summary>
        private HashSet<int> scratchGhostCorpseLive = new HashSet<int>();
        /// <summary>
        /// Keys collected in a separate list can be removed from ghostCorpseViews after enumerating
        /// it, avoiding the exception that removal during its own foreach raises.
        /// </summary>
        private List<int> scratchGhostCorpseStale = new List<int>();

        // EtgMultiplayerPlugin.Ghost.Shots.cs
        private int ghostBlankUseBlocked;
        private int ghostItemInputBlocked;
        private int ghostItemUseBlocked;
        private SpeculativeRigidbody ghostMovementBody;
        private int ghostShotIntents;
        private float ghostShotTime;
        private uint localGhostShotSequence;
        private uint nextGhostShotId;
        /// <summary>
        /// uint received sequence, 0 at start; it wraps after 4,294,967,295.
        /// </summary>
        private uint receivedGhostShotSequence;
        /// <summary>
        /// Reusable list; it keeps contents between uses until cleared.
        /// </summary>
        private List<GhostShotFrame> scratchGhostShotFrames = new List<GhostShotFrame>();
        private List<GhostShot> scratchGhostShots = new List<GhostShot>();

        // EtgMultiplayerPlugin.RemoteGunChildren.cs
        private uint gunLightSequence;
        /// <summary>
        /// ushort revision: after 65,535 the next increment gives 0.
        /// </summary>
        private ushort localEquipmentRevision;
        private int remoteGunChildEmits;
        private int remoteGunChildFires;
        private int remoteGunChildReloads;
        private int remoteGunChildRetired;
        /// <summary>
        /// Reusable int list, empty at start.
        /// </summary>
        private List<int> scratchGunChildSlots = new List<int>();

        // EtgMultiplayerPlugin.GunSoul.RoomReset.cs
        private Dictionary<int, uint> gunSoulBonfireReceipts = new Dictionary<int, uint>();
        private uint gunSoulPersonalSequence;
        private HashSet<RoomHandler> gunSoulVisitedRooms = new HashSet<RoomHandler>();
        private uint gunSoulWorldHistoryApplied;
        /// <summary>
        /// Bool, false until set.
        /// </summary>
        private bool gunSoulWorldOnlineResultApplied;
        private GunSoulWorldTransfer gunSoulWorldPendingLive;

        // EtgMultiplayerPlugin.GunSoul.WorldRecovery.cs
        private GunSoulRecovery gunSoulOnlineRevival;
        private bool gunSoulOnlineRevivalFailed;
        /// <summary>
        /// List of frames, empty at start, kept in insertion order.
        /// </summary>
        private List<GunSoulResetWire.Frame> gunSoulRecoveryResults = new List<GunSoulResetWire.Frame>();
        private GunSoulResetWire.Frame gunSoulWorldEnd;
        private List<GunSoulResetWire.Frame> gunSoulWorldHistory = new List<GunSoulResetWire.Frame>();
        /// <summary>
        /// Keyed by uint. The indexer replaces an existing entry, whereas Add on the same key
        /// throws ArgumentException.
        /// </summary>
        private Dictionary<uint, GunSoulWorldObject> gunSoulWorldObjects = new Dictionary<uint, GunSoulWorldObject>();
        private uint gunSoulWorldObjectSequence;
        private Dictionary<uint, GunSoulWorldTransfer> gunSoulWorldPending = new Dictionary<uint, GunSoulWorldTransfer>();
        /// <summary>
        /// Null until assigned. Overwriting this field only drops this reference; it does not by
        /// itself halt an enumerator still being advanced elsewhere.
        /// </summary>
        private IEnumerator gunSoulWorldRecoveryRoutine;
        /// <summary>
        /// Float, 0 until assigned.
        /// </summary>
        private float gunSoulWorldRequestAt;

        // EtgMultiplayerPlugin.TeamVitalsHud.cs
        private TeamHudRowText[] teamRowText = new TeamHudRowText[4];

        // EtgMultiplayerPlugin.ParticipantIdentity.cs
        private Dictionary<int, AdrenalineRoomState> adrenalineRooms = new Dictionary<int, AdrenalineRoomState>();
        /// <summary>
        /// Int-keyed dictionary, empty at start.
        /// </summary>
        private Dictionary<int, AdrenalineAttempt> localAdrenalineAttempts = new Dictionary<int, AdrenalineAttempt>();
        private Guid localIncarnationId;
        /// <summary>
        /// Three elements, so only indices 0 to 2 are valid; an index of 3 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private PlayerShotProductionTarget[] playerShotAcceptedRecipients = new PlayerShotProductionTarget[3];
        /// <summary>
        /// Static Gun array shared by all instances; null until assigned, and its length is
        /// whatever array gets stored.
        /// </summary>
        private static Gun[] stockShadowGuns;

        // EtgMultiplayerPlugin.Kickables.cs
        private uint localLayoutEpoch;

        // EtgMultiplayerPlugin.CoopLifecycle.Downing.cs
        private PlayerController ghostFormPlayer;
        /// <summary>
        /// Color fields start as (0, 0, 0, 0), transparent black, until a value is saved into them.
        /// </summary>
        private Color ghostSavedChargedColor;
        private Color ghostSavedFlatColor;
        /// <summary>
        /// Float, 0 until saved.
        /// </summary>
        private float ghostSavedShaderFlag;
        private Color ghostSavedUnchargedColor;

        // EtgMultiplayerPlugin.SleepingObjects.Doors.cs
        private HashSet<int> localForgeClearCreditedFloors = new HashSet<int>();
        /// <summary>
        /// Int, 0 at start.
        /// </summary>
        private int remoteMimicPassiveTrackedFloor;
        private bool remoteMimicRingHeldOnFloor;
        private bool remoteMimicToothHeldOnFloor;

        // EtgMultiplayerPlugin.SessionAndEnemyTick.cs
        private int lastActiveEnemySnapCount;
        /// <summary>
        /// Nullable bool with three states: null, true and false. Lifted comparison gives
        /// lastLocalFlip != true as true while it is still null, so the first real value always
        /// differs from the starting one.
        /// </summary>
        private bool? lastLocalFlip;

        // EtgMultiplayerPlugin.EnemyRemovalAndBodyFrames.cs
        private int companionReplicaRetiredClient;

        // EtgMultiplayerPlugin.EnemyChildAnimAndGhostTick.cs
        private List<AIActor> companionTargets = new List<AIActor>();
        /// <summary>
        /// List of AIActor, empty at start; it may hold duplicates.
        /// </summary>
        private List<AIActor> playerMeleeTargets = new List<AIActor>();
        private int playoutExtrapolatedFrames;
        private int playoutInterpolatedFrames;
        /// <summary>
        /// Int frame counter, 0 at start.
        /// </summary>
        private int playoutLegacyFrames;

        // EtgMultiplayerPlugin.DiagnosticsAndShutdown.cs
        private int barePoseRejects;
        private int duplicatePlayerSamples;
        private int playerShotBeamSkipped;
        private int playerShotEndsSent;
        private int playerShotForeignOwner;
        private int playerShotFramesSent;
        private int playerShotNoPrefab;
        private int playerShotNoSprite;
        private int playerShotNotReady;
        private int playerShotNoVisual;
        private int playerShotReplayFramesSent;
        private int playerShotSnapshotsReceived;
        private int playerShotTiledCaptured;
        private int playerShotUnresolved;
        private int poseOriginRejects;
        private int poseSessionRejects;
        private int remoteCasingsSpawned;
        private int sameRevAccepted;
        private int shotCapacityDrops;
        private int shotDescriptionDrops;
        private int shotEndedLatchDrops;
        private int shotFrameRejected;
        private int shotHeaderRejected;
        private int shotStaleSequenceDrops;
        private int stalePlayerStateRejects;
        private int statRecalcObserved;
        private int statRecalcPushes;
        private int teammateShotsCreated;
        /// <summary>
        /// Int counter, 0 at start.
        /// </summary>
        private int teammateShotsEnded;

        // EtgMultiplayerPlugin.PastScene.Hooks.cs
        private Dictionary<Renderer, bool> localArkSceneRenderers = new Dictionary<Renderer, bool>();

        // EtgMultiplayerPlugin.PickupHighlightAndDrops.cs
        private int localDropLogCount;
        private int throwGunLogCount;

        // EtgMultiplayerPlugin.Pickups.SharedOutcomes.cs
        private List<KeyValuePair<int, LocalDrop>> scratchLocalDropSnapshot = new List<KeyValuePair<int, LocalDrop>>();

        // EtgMultiplayerPlugin.PlayerFx.CigaretteAndCosmic.cs
        private tk2dSpriteAnimator cheeseTemplate;
        private uint cigaretteInstance;
        private float cigaretteNextSample;
        /// <summary>
        /// Null until allocated. When passed to ParticleSystem.GetParticles, at most its length in
        /// particles is copied into it.
        /// </summary>
        private ParticleSystem.Particle[] cigaretteParticleScratch;
        private uint cigaretteSequence;
        private List<CigaretteSource> cigaretteSources = new List<CigaretteSource>();
        /// <summary>
        /// Keyed by ulong; one view per key, replaced by the indexer and rejected by Add on a
        /// duplicate.
        /// </summary>
        private Dictionary<ulong, CigaretteView> cigaretteViews = new Dictionary<ulong, CigaretteView>();
        private PlayerCosmicWire.Frame playerCosmicLast;
        private float playerCosmicNextSend;
        /// <summary>
        /// uint sequence, 0 at start.
        /// </summary>
        private uint playerCosmicSequence;
        /// <summary>
        /// Unity Texture reference. A destroyed texture compares equal to null through Unity's ==
        /// while still referenced here.
        /// </summary>
        private Texture playerCosmicTexture;
        private Dictionary<int, PlayerCosmicView> playerCosmicViews = new Dictionary<int, PlayerCosmicView>();

        // EtgMultiplayerPlugin.PlayerFx.JetpackAndLifeOrb.cs
        private uint jetpackLastInstance;
        private float jetpackNextSample;
        private bool jetpackSent;
        private uint jetpackSequence;
        /// <summary>
        /// Array field without initializer, null until assigned.
        /// </summary>
        private tk2dSpriteAnimator[] jetpackSourceAnimators;
        private GameObject jetpackSourceRoot;
        private tk2dSprite[] jetpackSourceSprites;
        private GameObject jetpackTemplate;
        /// <summary>
        /// Four elements, indices 0 to 3, each at JetpackView's default value until set.
        /// </summary>
        private JetpackView[] jetpackViews = new JetpackView[4];
        private int playerItemPoofDuplicate;
        private int playerItemPoofLogLines;
        private int playerItemPoofOwnSlot;
        private int playerItemPoofPrefabMissing;
        private int playerItemPoofReceived;
        private int playerItemPoofRejected;
        private int playerItemPoofReplayed;
        private int playerItemPoofReplayFailures;
        private int playerItemPoofSendFailed;
        /// <summary>
        /// Int counter, 0 at start.
        /// </summary>
        private int playerItemPoofSent;

        // EtgMultiplayerPlugin.PlayerMesh.Apply.cs
        private int meshBudgetDeferrals;
        /// <summary>
        /// Length equals CompatBeamMeshWire.MaxChunks, so a chunk index must be below that
        /// constant.
        /// </summary>
        private SteamSocketSend[] meshChunkSends = new SteamSocketSend[CompatBeamMeshWire.MaxChunks];
        private int meshChunksSent;
        /// <summary>
        /// Long, so a millisecond maximum cannot overflow as an int would.
        /// </summary>
        private long meshDirtyLatencyMsMax;
        private int meshFrameBytesMax;
        private long meshFrameSendMsMax;
        private int meshFramesOverWindow;
        private int meshFramesStartedThisTick;
        private int meshQueuedFrames;
        private int meshQueuedSendBytes;
        /// <summary>
        /// Int cursor, 0 at start.
        /// </summary>
        private int meshServiceCursor;
        private int meshSkippedUnchanged;
        private int meshSupersededFrames;
        private int meshTickBytes;
        private int meshTickBytesMax;
        private int meshTickFramesMax;
        private int meshWindowRejects;
        private int playerMeshBytesSent;
        /// <summary>
        /// uint sequence that wraps to 0 after 4,294,967,295.
        /// </summary>
        private uint playerMeshSequence;
        private float playerMeshTimer;
        /// <summary>
        /// Int-keyed leases; a key absent from the dictionary must be probed before reading.
        /// </summary>
        private Dictionary<int, PlayerShotOwnerLease> playerShotOwners = new Dictionary<int, PlayerShotOwnerLease>();
        private List<AIActor> scratchBlueGuonTargets = new List<AIActor>();
        private List<uint> scratchMeshEndIds = new List<uint>();
        private List<KeyValuePair<uint, float>> scratchMeshEndSnapshot = new List<KeyValuePair<uint, float>>();
        /// <summary>
        /// Copying pairs out of a dictionary into this list lets a loop walk them while the source
        /// changes. A MeshFilter key copied here may still be destroyed before its turn, so it
        /// compares equal to null.
        /// </summary>
        private List<KeyValuePair<MeshFilter, LocalPlayerMesh>> scratchMeshSnapshot = new List<KeyValuePair<MeshFilter, LocalPlayerMesh>>();
        private List<KeyValuePair<ulong, PlayerMeshFrame>> scratchSupersededMeshSnapshot = new List<KeyValuePair<ulong, PlayerMeshFrame>>();
        /// <summary>
        /// Pair snapshot keyed by ulong, reused between passes until cleared.
        /// </summary>
        private List<KeyValuePair<ulong, RemotePlayerMesh>> scratchTeammateMeshSnapshot = new List<KeyValuePair<ulong, RemotePlayerMesh>>();

        // EtgMultiplayerPlugin.RemotePresentationAndTargets.cs
        private Dictionary<int, float> hideSince = new Dictionary<int, float>();
        private float hideSinceAt;
        private int metalSkinApplied;
        private int metalSkinMissing;
        private int metalSkinRestored;
        /// <summary>
        /// Long byte delta, so it is not limited to an int's range.
        /// </summary>
        private long presentationAllocDeltaBytes;
        private int presentationAllocSamples;
        private int presentationDownedFrames;
        private int presentationDownedGreyFrames;
        private int presentationDownedGunHidden;
        private int presentationFlashes;
        private int presentationFlips;
        /// <summary>
        /// Six ints, indices 0 to 5 only; a reason index of 6 throws IndexOutOfRangeException.
        /// </summary>
        private int[] presentationHiddenByReason = new int[6];
        private int presentationHiddenFrames;
        private int presentationStaleIgnored;
        private int presentationStealthFrames;
        private int presentationTicks;

        // EtgMultiplayerPlugin.RageFaceAndShotOwners.cs
        private Dictionary<uint, float> pendingPlayerShotEnds = new Dictionary<uint, float>();
        /// <summary>
        /// Typed as object. A value type stored here is boxed, and unboxing it to any type other
        /// than its exact one throws InvalidCastException.
        /// </summary>
        private object playerShotLifetime;
        private uint playerShotSequence;
        /// <summary>
        /// Four elements, indices 0 to 3, each at SourceOffsetEstimator's default value.
        /// </summary>
        private SourceOffsetEstimator[] playerShotSourceOffset = new SourceOffsetEstimator[4];
        private float playerShotTimer;

        // EtgMultiplayerPlugin.PlayerShot.Production.cs
        private HashSet<string> beginCaptureDiagReasons = new HashSet<string>();
        private bool playerShotCaptureActive;
        private float playerShotCaptureBudgetAt;
        /// <summary>
        /// First-in, first-out queue of candidates; Dequeue on an empty queue throws
        /// InvalidOperationException.
        /// </summary>
        private Queue<PlayerShotCaptureCandidate> playerShotCaptureCandidates = new Queue<PlayerShotCaptureCandidate>();
        private int playerShotCaptureRemaining;
        private int playerShotIdExhausted;
        private PlayerShotProductionContext playerShotIdNamespace;
        private int playerShotLocalReserved;
        /// <summary>
        /// Keyed by ulong; alongside playerProductionOrder it holds the same kind of entry, one for
        /// lookup by key and one for order.
        /// </summary>
        private Dictionary<ulong, PlayerShotProductionEntry> playerShotProduction = new Dictionary<ulong, PlayerShotProductionEntry>();
        private int playerShotProductionCapacityDrops;
        private PlayerShotProductionContext playerShotProductionContext;
        /// <summary>
        /// Null while nothing is held. Once its node is removed from a LinkedList, the node's List,
        /// Next and Previous become null, so a cursor left on a removed node stops advancing.
        /// </summary>
        private LinkedListNode<PlayerShotProductionEntry> playerShotProductionCursor;
        private int playerShotProductionDeferred;
        private int playerShotProductionExpired;
        private int playerShotProductionInvalidFrames;
        /// <summary>
        /// A LinkedList removes a known node in constant time and keeps the order nodes were added
        /// in, unlike the dictionary beside it.
        /// </summary>
        private LinkedList<PlayerShotProductionEntry> playerShotProductionOrder = new LinkedList<PlayerShotProductionEntry>();
        private int playerShotProductionRetired;
        private int playerShotRescanCursor;
        /// <summary>
        /// Add returns false for a projectile already present, so each projectile appears at most
        /// once.
        /// </summary>
        private HashSet<Projectile> queuedPlayerShotCaptures = new HashSet<Projectile>();

        // EtgMultiplayerPlugin.PlayerShot.Batches.cs
        private byte[] playerShotBatchBuffer = new byte[24 + 20 * 52];
        private List<PlayerShotProductionEntry> playerShotBatchScratch = new List<PlayerShotProductionEntry>();
        private List<uint> playerShotEndScratch = new List<uint>();
        private List<PlayerShot> playerShotLocalScratch = new List<PlayerShot>();
        private int playerShotModelBounceReanchors;
        private int playerShotModelBytesSent;
        private int playerShotModelCorrectionsAngle;
        private int playerShotModelCorrectionsPosition;
        private int playerShotModelCorrectionsVisual;
        private int playerShotModelCreated;
        private int playerShotModelDemotions;
        private long playerShotModelEncodeTicks;
        private int playerShotModelFramesSent;
        private int playerShotModelIneligible;
        private int playerShotModelKeepalives;
        private long playerShotModelScanTicks;
        private int playerShotModelWarmups;
        /// <summary>
        /// Same length as playerShotBatchBuffer: 24 + 20 * 52 = 1064 bytes each. A whole-buffer
        /// copy between the two, such as Buffer.BlockCopy over 1064 bytes, fits exactly.
        /// </summary>
        private byte[] playerShotPreviousBatchBuffer = new byte[24 + 20 * 52];
        private bool playerShotProductionActive;
        private int playerShotProductionSendFailures;
        private float playerShotProductionTickAt;
        private int playerShotProductionWouldBlock;
        /// <summary>
        /// Static long shared by every instance.
        /// </summary>
        private static long playerShotRangeUncapped;
        private List<PlayerShotProductionTarget> playerShotTargetScratch = new List<PlayerShotProductionTarget>();
        /// <summary>
        /// 240 uints, indices 0 to 239, all zero at start.
        /// </summary>
        private uint[] playerShotVersionScratch = new uint[240];
        private List<PlayerShotProductionEntry> playerShotWindowScratch = new List<PlayerShotProductionEntry>();
        /// <summary>
        /// Stack pool: Pop returns the most recently pushed item. Pop on an empty stack throws
        /// InvalidOperationException, so Count has to be checked first.
        /// </summary>
        private Stack<PlayerShot> teammateShotPool = new Stack<PlayerShot>();
        private int teammateShotPoolHits;
        private int teammateShotPoolMisses;

        // EtgMultiplayerPlugin.PlayerShot.Capture.cs
        private HashSet<uint> loggedEndedLatchIds = new HashSet<uint>();
        private Dictionary<string, NetworkProjectile> playerShotTemplates = new Dictionary<string, NetworkProjectile>();
        /// <summary>
        /// Readonly fixes only the reference after construction; the list's contents can still be
        /// added to, removed and cleared.
        /// </summary>
        private readonly List<PlayerShotVariantDefinition> playerShotVariants = new List<PlayerShotVariantDefinition>();
        private float shotDropLogAt;
        /// <summary>
        /// Long suppression count, 0 at start.
        /// </summary>
        private long shotDropLogSuppressed;
        private int shotMakeLogsInWindow;
        private long shotMakeLogSuppressed;
        private float shotMakeLogWindowAt;
        private float shotMakeRecvLogAt;
        private float shotMakeSendLogAt;
        /// <summary>
        /// Ordinal, case-sensitive set of strings; Add returns false for a string already present.
        /// </summary>
        private HashSet<string> unknownPlayerShotBodies = new HashSet<string>();
        private HashSet<string> unknownPlayerShots = new HashSet<string>();
        private HashSet<string> unknownPlayerShotVisuals = new HashSet<string>();

        // EtgMultiplayerPlugin.PlayerShot.TeammateTick.cs
        private int playerShotModelExtrapFrames;
        private int playerShotModelHoldFrames;
        private float remoteCasingLogAt;
        private int remoteCasingLogs;
        private int remoteCasingMountFallbacks;
        private int remoteCasingNoConfig;
        private int remoteCasingRetiredSkips;
        private int remoteCasingVolleys;
        /// <summary>
        /// Reusable list of Unity colliders; entries stay until cleared, even if destroyed.
        /// </summary>
        private List<Collider> scratchTeammateShotColliders = new List<Collider>();
        private List<KeyValuePair<ulong, PlayerShot>> scratchTeammateShotSnapshot = new List<KeyValuePair<ulong, PlayerShot>>();
        private int shotEndArrivalLogs;
        /// <summary>
        /// Bool, false at start.
        /// </summary>
        private bool teammateShotScratchInUse;
        private int teammateTrailZoneLogs;
        private bool teammateTrailZoneLogTruncated;
        private int teammateTrailZonesFailed;
        /// <summary>
        /// Long counter, 0 at start.
        /// </summary>
        private long teammateTrailZonesSkipped;
        private int teammateTrailZonesSpawned;

        // EtgMultiplayerPlugin.ShotModelAndPressureOrigin.cs
        private PressureContactScope activePressureContact;
        private int playerShotModelCorrectionsApplied;
        private int playerShotModelDemotionsObserved;
        private float playerShotModelDiagAt;
        /// <summary>
        /// Int counter, 0 at start.
        /// </summary>
        private int playerShotModelFramesRendered;

        // EtgMultiplayerPlugin.Perf.Profiling.cs
        private bool loadingActive;

        // EtgMultiplayerPlugin.ProjectileReflection.Leases.cs
        private static NativeReflectionInvocation nativeReflectionInvocation;
        private int reflectionLeaseExpired;
        private int reflectionLeaseQueries;
        /// <summary>
        /// Reusable key list, kept between uses until cleared.
        /// </summary>
        private List<uint> reflectionLeaseQueryScratchKeys = new List<uint>();
        private List<NetworkProjectile> reflectionLeaseQueryScratchWorlds = new List<NetworkProjectile>();
        private int reflectionLeaseRejected;
        private int reflectionLeaseReplies;

        // EtgMultiplayerPlugin.ProjectileReflection.Snapshots.cs
        private int nativeReflectionApplied;
        private int nativeReflectionIndeterminate;
        private int nativeReflectionReentryRejected;
        private int reflectionReplicaAuthorityReasserted;
        private int reflectionReplicaComponentsRejected;
        private int reflectionReplicaComponentsRestored;
        private int reflectionReplicaMotionRestored;
        private int reflectionReplicaMotionSkipped;
        private int reflectionSnapshotsApplied;
        private int reflectionSnapshotsPublished;
        private int reflectionSnapshotsRejected;
        /// <summary>
        /// ulong, 0 at start.
        /// </summary>
        private ulong reflectionTransportNextClient;
        private int reflectionTransportRetired;
        private ReflectionTransportScope reflectionTransportScope;

        // EtgMultiplayerPlugin.ProjectileReflection.TransportAndPools.cs
        private List<ReflectionTransportTickBudget> reflectionTransportBudgetPool = new List<ReflectionTransportTickBudget>();
        private bool reflectionTransportBusy;
        private bool reflectionTransportGrantDispatch;
        private ulong reflectionTransportNextHost;
        private int reflectionTransportRejected;
        /// <summary>
        /// Unlike its neighbours it has no initializer, so it stays null until assigned, and any
        /// use before then throws NullReferenceException.
        /// </summary>
        private Dictionary<PeerHandle, ReflectionTransportTickBudget> reflectionTransportTickBudgets;
        /// <summary>
        /// Stack of ticks; Pop returns the last pushed, and on empty it throws.
        /// </summary>
        private Stack<ReflectionTransportTick> reflectionTransportTicks = new Stack<ReflectionTransportTick>();

        // EtgMultiplayerPlugin.RocketsAndRollDamage.cs
        private Dictionary<int, RoomHandler> activatedPlayerRooms = new Dictionary<int, RoomHandler>();
        /// <summary>
        /// LIFO pool of sprites. A sprite pushed here and later destroyed compares equal to null
        /// when popped.
        /// </summary>
        private Stack<tk2dSprite> teammateShotVisualPool = new Stack<tk2dSprite>();

        // EtgMultiplayerPlugin.NetworkRooms.State.cs
        private Dictionary<int, RoomHandler> observedPlayerRooms = new Dictionary<int, RoomHandler>();
        /// <summary>
        /// Long count, 0 at start.
        /// </summary>
        private long remoteRoomEntries;

        // EtgMultiplayerPlugin.NetworkRooms.TickAndScarf.cs
        private static FieldInfo nativeCurrentlyVisible;
        private int scarfMeshAbsent;
        private int scarfMeshAbsentApplied;
        private int scarfMeshApplied;
        private float scarfMeshAt;
        private int scarfMeshCaptured;
        private int scarfMeshDuplicate;
        /// <summary>
        /// uint sequence, 0 at start; it wraps after 4,294,967,295.
        /// </summary>
        private uint scarfMeshNextSeq;
        private int scarfMeshOwnSlot;
        /// <summary>
        /// List of Vector3 that grows as needed, unlike the fixed vertex array below.
        /// </summary>
        private List<Vector3> scarfMeshPoints = new List<Vector3>();
        private int scarfMeshReceived;
        private int scarfMeshRejected;
        private int scarfMeshSendFailed;
        private int scarfMeshSendNotConnected;
        private int scarfMeshSent;
        /// <summary>
        /// Sixty floats, indices 0 to 59, all zero at start.
        /// </summary>
        private float[] scarfMeshVertices = new float[60];
        /// <summary>
        /// Static depth shared by every instance.
        /// </summary>
        private static int scopeDepth;
        /// <summary>
        /// Static maximum; it stays at the highest value reached until reset.
        /// </summary>
        private static int scopeDepthMax;

        // EtgMultiplayerPlugin.Settlement.Receive.cs
        private Dictionary<string, RoomLedgerEntry> remoteRoomLedger = new Dictionary<string, RoomLedgerEntry>();
        /// <summary>
        /// Long revision, 0 at start.
        /// </summary>
        private long remoteRoomLedgerRevision;
        /// <summary>
        /// Dictionary enumeration order is not guaranteed, so a fixed order is held in this list.
        /// Adding or removing a key on only one of the two lets them drift apart.
        /// </summary>
        private List<string> remoteRoomOrder = new List<string>();

        // EtgMultiplayerPlugin.BossArenaAndSpectre.cs
        private byte spiceStage;

        // EtgMultiplayerPlugin.SpiceAndPlayerStats.cs
        private int playerStatsSnapshotsSent;
        /// <summary>
        /// uint sequence, 0 at start.
        /// </summary>
        private uint spiceReportSequence;
        private float spiceSendTimer;
        private uint spiceStateSequence;
        private int statueEyeErrors;
        private int statueEyeSent;
        private uint statueEyeSequence;

        // EtgMultiplayerPlugin.StunSuperhotAndTableRage.cs
        private bool superhotApplied;
        private IdleBroadcastCadence superhotBroadcast;
        private float superhotMultiplier;
        private uint superhotReceivedSequence;
        private bool superhotRemoteActive;
        /// <summary>
        /// An int sequence: past 2,147,483,647 it wraps to a negative value.
        /// </summary>
        private int superhotSendSequence;
        private float superhotSendTimer;
        private GameObject superhotTimeSource;

        // EtgMultiplayerPlugin.VersionBadgeAndVitals.cs
        private float vitalsBroadcastTimer;
        private int vitalsReportPage;
        /// <summary>
        /// Four elements, indices 0 to 3, each at its default value until set.
        /// </summary>
        private VitalsEquipmentWire.EncodedText[] vitalsSendEquipment = new VitalsEquipmentWire.EncodedText[4];

        // EtgMultiplayerPlugin.WeaponDescriptors.cs
        private byte[] lastBuiltWeaponDescriptor;
        /// <summary>
        /// Float, 0 until set.
        /// </summary>
        private float localSlashLatchUntil;
        private bool localSlashUnobservableLogged;
        private bool localSwordAnimWasPlaying;
        /// <summary>
        /// Gun reference, null until set.
        /// </summary>
        private Gun localSwordGun;
        /// <summary>
        /// Int-keyed descriptors; a missing slot must be probed before reading.
        /// </summary>
        private Dictionary<int, RemoteWeaponDescriptor> remoteGunDescriptors = new Dictionary<int, RemoteWeaponDescriptor>();
        private int remoteGunEmptyGuardedSamples;
        private int remoteGunFooterMisses;
        private int remoteGunOperationResets;
        private int remoteGunOperationSegments;
        private int remoteGunOperationStale;
        private int remoteGunReloadWindows;
        private int remoteReloadCancelSkips;
        /// <summary>
        /// Four ushorts, all zero at start; each wraps from 65,535 to 0.
        /// </summary>
        private ushort[] remoteReloadLastOp = new ushort[4];
        /// <summary>
        /// Four elements, indices 0 to 3, each at Peer's default value until set.
        /// </summary>
        private Peer[] remoteReloadPeer = new Peer[4];
        private int remoteSecondarySamplesReceived;
        /// <summary>
        /// A second int-keyed descriptor map, separate from remoteGunDescriptors, so the two can
        /// hold different entries for the same key.
        /// </summary>
        private Dictionary<int, RemoteWeaponDescriptor> remoteWeaponDescriptorHeads = new Dictionary<int, RemoteWeaponDescriptor>();
        private int secondaryFooterMisses;

        // EtgMultiplayerPlugin.RemoteGun.Visuals.cs
        private int remoteChargeErrors;
        private byte remoteChargeLastFlags;
        private int remoteChargeLevelChanges;
        private int remoteChargeSpawns;
        private int remoteChargeStarts;
        /// <summary>
        /// Int-keyed charge states, empty at start.
        /// </summary>
        private Dictionary<int, RemoteChargeState> remoteChargeStates = new Dictionary<int, RemoteChargeState>();
        private int remoteChargeUnresolved;
        private int remoteGunOutOfHandFrames;
        private int remoteGunSpriteFallbacks;
        private float remoteReloadLogAt;
        private int remoteReloadLogs;
        private int remoteReloadNoConfig;
        private int remoteSecondaryAwaitingDescriptor;
        private int remoteSecondaryCollectionMismatches;
        private int remoteSecondaryRetired;
        private int remoteSecondarySpriteFallbacks;
        private int remoteSecondarySpriteUpdates;
        private int remoteSecondaryVisualsCreated;
        private int remoteSecondaryVisualsDisposed;

        // EtgMultiplayerPlugin.ReloadScene.Replay.cs
        private int gunVfxCriticalSpawned;
        private int gunVfxEmptySpawned;
        private int gunVfxFinalSpawned;
        private int gunVfxReloadSpawned;
        private int gunVfxSpawned;
        private int reloadSceneDedup;
        private int reloadSceneHandoff;
        private int reloadSceneKept;
        private int reloadSceneNoRef;
        private int reloadSceneRecv;
        private int reloadSceneReplaced;
        private int reloadSceneSpawned;
        private Dictionary<int, List<RemoteReloadSceneEntry>> remoteReloadScenes = new Dictionary<int, List<RemoteReloadSceneEntry>>();

        // EtgMultiplayerPlugin.LifeOrbWolfAndCorpseGrace.cs
        private byte[][] envelopeBorrowBuffers = new byte[StateFrameCoalesceWire.MaxInnerPayload + 1][];
        private int gunVfxLogs;
        private int gunVfxRetired;
        private int lifeOrbLogs;
        private int lifeOrbMissed;
        private int lifeOrbReleased;
        private int lifeOrbRetired;
        private int lifeOrbSamples;
        private int lifeOrbShown;
        private bool lifeOrbTemplateMissingLogged;
        private int reloadSceneRetired;
        /// <summary>
        /// Int-keyed life-orb states, empty at start.
        /// </summary>
        private Dictionary<int, RemoteLifeOrbState> remoteLifeOrbStates = new Dictionary<int, RemoteLifeOrbState>();
        private WolfHitScope wolfHitScope;

        // EtgMultiplayerPlugin.Routines.EscapeAndDeathShows.cs
        private int activeItemEscapeProjectilesCleared;
        private int activeItemEscapeWorldHalves;
        private int activeItemRopeWorldHalves;

        // EtgMultiplayerPlugin.Routines.ReinforcementAndTelefrag.cs
        private int remoteReloadClips;
        private int remoteReloadShells;

        // EtgMultiplayer.Plugin.cs
        private HashSet<ulong> endedTeammateShots = new HashSet<ulong>();

        // EtgMultiplayerPlugin.Network.cs
        private bool gunSwitchedThisSample;
        private bool hasReceivedVitals;
        private tk2dSpriteCollectionData lastLocalGunCollection;
        /// <summary>
        /// ushort ids compare by value, so a change is seen only when the 16-bit number itself
        /// differs.
        /// </summary>
        private ushort lastLocalGunId;
        private byte lastLocalPhase;
        private ushort lastLocalSecondaryBaseSprite;
        private byte lastLocalSecondaryClipCount;
        private ushort lastLocalSecondaryCollectionHash;
        private ushort lastLocalSecondaryContentHash;
        private ushort lastLocalSecondaryGunId;
        private bool lastLocalSecondaryPresent;
        private byte lastSecondaryPhase;
        private int localGunSwitches;
        /// <summary>
        /// Float, 0 until set.
        /// </summary>
        private float localPhaseStartedAt;
        private ushort localSecondaryOperationId;
        private int localSecondarySwitches;
        private uint receivedVitalsRevision;
        /// <summary>
        /// Int-keyed float map; a slot never logged has no entry.
        /// </summary>
        private Dictionary<int, float> remoteGunLogAt = new Dictionary<int, float>();
        private float secondaryPhaseStartedAt;
        private int secondaryPresenceSamples;
        /// <summary>
        /// Int-keyed vitals, empty at start.
        /// </summary>
        private Dictionary<int, PlayerVitals> vitalsSnapshotIncoming = new Dictionary<int, PlayerVitals>();
        private int vitalsSnapshotPage;
        private float weaponFailureLogAt;

        // EtgMultiplayerPlugin.Players.cs
        private Rect localViewportBounds;
        private int localViewportFrame;
        private uint localViewportSequence;
        /// <summary>
        /// False at start, while localViewportBounds begins as an all-zero Rect. Only this flag
        /// separates an unset viewport from a zero-sized one.
        /// </summary>
        private bool localViewportValid;
        private int playerViewportAccepted;
        private int remoteEnemyViewportScopes;

        // Etgm.Mod.cs
        private List<tk2dSpriteCollectionData> collectionIndex = new List<tk2dSpriteCollectionData>();
        private int collectionIndexBuilds;
        /// <summary>
        /// Bool, false until set.
        /// </summary>
        private bool collectionIndexReady;
        private float gunAtlasPositiveRecheckAt;
        private float gunAtlasRetryAt;
        /// <summary>
        /// Keyed by ushort, so at most 65,536 distinct keys exist, and two resources whose hashes
        /// land on the same 16-bit value share one entry.
        /// </summary>
        private Dictionary<ushort, GunVisualResource> gunVisualResourcesByHash = new Dictionary<ushort, GunVisualResource>();
        /// <summary>
        /// Keyed by ulong, giving a far wider key space than the ushort map above.
        /// </summary>
        private Dictionary<ulong, GunVisualResource> provenFormGunVisuals = new Dictionary<ulong, GunVisualResource>();
        /// <summary>
        /// Vector2, (0, 0) until set.
        /// </summary>
        private Vector2 remoteChargeLastAnchorOffset;
        private string remoteChargeLastRetire;
        /// <summary>
        /// Key equality comes from ChargePoolKey's Equals and GetHashCode. If it is a struct
        /// without overrides, the default value-type equality compares its fields.
        /// </summary>
        private Dictionary<ChargePoolKey, VFXPool> remoteChargePools = new Dictionary<ChargePoolKey, VFXPool>();
        private int remoteChargeRetires;
        private int remoteGunSpriteUpdates;
        private int remoteGunVisualsCreated;
        private int remoteGunVisualsDisposed;
        /// <summary>
        /// Reusable int list, empty at start, kept between uses until cleared.
        /// </summary>
        private List<int> scratchChargeSlots = new List<int>();
        private List<int> scratchGunSlots = new List<int>();
        private List<int> scratchSecondaryGunSlots = new List<int>();
    }
}
