// State of run rules: co-op past duel, settlement, shrines, challenge mode, death, meta.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.Blank.Reflection.cs
        private Dictionary<SilencerInstance, int> duelBlankerSlots = new Dictionary<SilencerInstance, int>();

        // EtgMultiplayerPlugin.ConvictEndingReplay.cs
        private CoopPastController coopPastController;
        private bool coopPastDuelActive;
        private string coopPastDuelActiveDialogueText;
        /// <summary>
        /// A byte holds values from 0 to 255, so a bit mask kept here has room for eight bits. The
        /// participant, overtime, connected and terminal masks below are bytes too, while the
        /// spectator mask is an int, so combining it with them needs a cast back to byte.
        /// </summary>
        private byte coopPastDuelAliveMask;
        private bool coopPastDuelArenaReady;
        private byte coopPastDuelConnectedMask;
        private bool coopPastDuelCreditsTriggered;
        private float coopPastDuelDialogueLineStartedAt;
        private int coopPastDuelDialogueSpeaker;
        private byte coopPastDuelDialogueStep;
        private byte coopPastDuelFlags;
        private bool coopPastDuelLocalDead;
        private bool coopPastDuelLocalSpectator;
        private byte coopPastDuelOvertimeMask;
        private byte coopPastDuelParticipantMask;
        private byte coopPastDuelPhase;
        private bool coopPastDuelRewardsPublished;
        /// <summary>
        /// As a ushort this counts from 0 to 65535. C# arithmetic is unchecked by default, so
        /// incrementing 65535 gives 0 rather than throwing. Any ordering test on round numbers has
        /// to allow for that wrap.
        /// </summary>
        private ushort coopPastDuelRound;
        private int coopPastDuelSpectateTarget;
        /// <summary>
        /// Unlike the byte masks around it, this is an int with thirty-two bits. A value with bits
        /// above the eighth would be cut off if it were assigned to a byte field after a cast.
        /// </summary>
        private int coopPastDuelSpectatorMask;
        private float coopPastDuelStateResendAt;
        private byte coopPastDuelTerminalBatchStartAliveMask;
        private bool coopPastDuelTerminalCandidateActive;
        /// <summary>
        /// Floats default to 0 until assigned. A deadline left at 0 therefore lies at the very
        /// start of the game's clock, and any "now is past the deadline" test is already true.
        /// </summary>
        private float coopPastDuelTerminalDeadline;
        private float coopPastDuelWaitingSince;
        /// <summary>
        /// The collections from here on are created with the plugin instance, so they are never
        /// null unless a field is reassigned. Clearing them empties them in place, and any code
        /// holding the same reference sees the change.
        /// </summary>
        private Dictionary<int, Vector2> duelAssignedSpawns = new Dictionary<int, Vector2>();
        /// <summary>
        /// A List keeps insertion order and allows the same hit to be added twice, unlike the
        /// HashSet fields below.
        /// </summary>
        private List<DuelPendingHit> duelBatchHits = new List<DuelPendingHit>();
        private Dictionary<int, float> duelBeamLastStepAt = new Dictionary<int, float>();
        private Dictionary<int, uint> duelBeamStepCounter = new Dictionary<int, uint>();
        /// <summary>
        /// The HashSet keeps each 64-bit id only once. A repeated Add leaves the set unchanged and
        /// returns false, which lets a caller spot a duplicate from the return value alone.
        /// </summary>
        private HashSet<ulong> duelBlankTerminatedShots = new HashSet<ulong>();
        private HashSet<ulong> duelConsumedHits = new HashSet<ulong>();
        /// <summary>
        /// A uint wraps from 4294967295 back to 0 under unchecked arithmetic, so an id compared
        /// against this can repeat after that many steps.
        /// </summary>
        private uint duelLastSwordSlashShotId;
        private List<SpeculativeRigidbody> duelLastSwordSlashToken = new List<SpeculativeRigidbody>();
        /// <summary>
        /// This map holds a managed reference to each Projectile key. An entry outlives the Unity
        /// object after it is destroyed until it is removed explicitly, and a destroyed key
        /// compares equal to null through Unity's overloaded operator.
        /// </summary>
        private Dictionary<Projectile, DuelTrackedProjectile> duelLocalProjectiles = new Dictionary<Projectile, DuelTrackedProjectile>();
        private List<DuelLockedParticipant> duelLockedParticipants = new List<DuelLockedParticipant>();
        private List<DuelPendingHit> duelQueuedClientHits = new List<DuelPendingHit>();
        /// <summary>
        /// It is keyed by a 64-bit id rather than by an object, so an entry stays valid whether or
        /// not the shot's game object still exists.
        /// </summary>
        private Dictionary<ulong, DuelRemoteShotState> duelRemoteShotStates = new Dictionary<ulong, DuelRemoteShotState>();

        // EtgMultiplayerPlugin.CoopPastDuel.Phases.cs
        private Vector2 coopPastDuelArenaCenter;
        /// <summary>
        /// Bools default to false, so the camera starts out not manual until some code sets this
        /// flag.
        /// </summary>
        private bool coopPastDuelCameraManual;
        private int coopPastDuelCultistSlot;
        /// <summary>
        /// The initial 0 means the first press is measured against time zero. A gap check against
        /// this value passes at once on the first press after startup.
        /// </summary>
        private float coopPastDuelLastAdvancePressAt;
        private int coopPastDuelLeadNonCultistSlot;
        /// <summary>
        /// These two uint sequences share the same wrap at 4294967295 and start at 0. Their first
        /// incremented value is 1, so 0 is never produced by a pre-increment until a wrap.
        /// </summary>
        private uint coopPastDuelLocalAttackSeq;
        private float coopPastDuelOvertimeGraceUntil;
        private uint coopPastDuelSequence;

        // EtgMultiplayerPlugin.CoopPastDuel.Combat.cs
        private uint coopPastDuelLocalSyntheticShotId;

        // EtgMultiplayerPlugin.Coin.WorldClaims.cs
        private long metaCoinErrors;
        /// <summary>
        /// This int counter overflows to a negative value after 2147483647. The error count above
        /// is a long and has a far larger range.
        /// </summary>
        private int metaCoinsCollectedNative;

        // EtgMultiplayerPlugin.Coin.Grants.cs
        private int metaCoinClaimsServed;

        // EtgMultiplayerPlugin.Coin.IncomeState.cs
        private Dictionary<uint, MetaClaimResend> metaClaimResends = new Dictionary<uint, MetaClaimResend>();
        /// <summary>
        /// This is an int and the counter below is a long, so the same kind of count can overflow
        /// here long before it does there.
        /// </summary>
        private int metaClaimResendsSent;
        private int metaClaimsSettled;
        private int metaClaimsStarved;
        /// <summary>
        /// A long holds up to about 9.2 quintillion, far beyond any count reachable in a session.
        /// </summary>
        private long metaCoinClaimsSent;

        // EtgMultiplayerPlugin.EnemyDeath.Visuals.cs
        private Dictionary<int, uint> deathAckBySlot = new Dictionary<int, uint>();
        /// <summary>
        /// A dirty flag like this, paired with the send times below, only records that something
        /// changed. Sending and clearing it is left to the code that reads it.
        /// </summary>
        private bool deathAckDirty;
        private float deathAckLastSent;
        /// <summary>
        /// Starting at 0, the next-send time is already due on the first frame that checks it.
        /// </summary>
        private float deathAckNextSendAt;
        private int deathCorpseTintApplied;
        private int deathCorpseTintMissing;
        private int deathEffectMissing;
        private int deathEffectSpawned;
        private int deathEmberBursts;
        private int deathEmberBurstsSkipped;
        private int deathFxCorpseNoPrefab;
        private int deathFxNativeCorpses;
        private int deathFxReplays;
        private string deathLastVariantVfx;
        /// <summary>
        /// It maps an int key to a float time. A missing key yields false from TryGetValue, while
        /// indexing a missing key throws.
        /// </summary>
        private Dictionary<int, float> deathRedeliverNextAt = new Dictionary<int, float>();
        private int deathShatterVfxMissing;
        private int deathShatterVfxSpawned;
        private int deathStreamAbandons;
        private int deathStreamAccepted;
        private int deathStreamAckRegressions;
        private int deathStreamAcksReceived;
        private int deathStreamAcksSent;
        /// <summary>
        /// A byte array field with no initializer is null until assigned, so readers must handle
        /// that case before taking its Length.
        /// </summary>
        private byte[] deathStreamBaselinePacket;
        private float deathStreamBaselineSince;
        private int deathStreamConsumed;
        /// <summary>
        /// This builder is reused between calls. Its text stays in the buffer until Clear or a
        /// Length of 0 resets it, so each use must start by emptying it.
        /// </summary>
        private StringBuilder deathStreamDiagScratch = new StringBuilder();
        private int deathStreamDuplicates;
        private float deathStreamGapSince;
        private int deathStreamHeld;
        /// <summary>
        /// It maps a 64-bit sequence to one payload. Add throws if the key is already present,
        /// while the indexer silently replaces the stored array, which keeps one held packet per
        /// sequence either way.
        /// </summary>
        private Dictionary<ulong, byte[]> deathStreamHold = new Dictionary<ulong, byte[]>();
        /// <summary>
        /// A ulong sequence is unlikely ever to wrap. At one million steps a second, reaching
        /// 18446744073709551615 would take about 584,000 years.
        /// </summary>
        private ulong deathStreamMinObservedSeq;
        private int deathStreamRedeliveries;
        private int deathStreamRedeliverPasses;
        private int deathStreamRefused;
        /// <summary>
        /// This send sequence is a uint, while the consume cursor below is a ulong. A uint converts
        /// to ulong implicitly, but only this one wraps back to 0 after 4294967295.
        /// </summary>
        private uint deathStreamSeq;
        private int deathVariantClipMissing;
        private int deathVariantControllerMissing;
        private ulong nextDeathConsume;

        // EtgMultiplayerPlugin.DeathSummary.Pages.cs
        private AmmonomiconDeathPageController deathSummaryAppliedPage;
        private string deathSummaryCaptureSkip;
        private int deathSummaryEquipmentCaptured;
        private bool deathSummaryFoundLogged;
        private int deathSummaryNotFoundLogs;
        private int deathSummarySecondPlayerAssigns;
        private int deathSummaryShownCells;
        private int deathSummarySlot;
        /// <summary>
        /// These scratch lists are kept to be refilled. Reusing one avoids a new allocation each
        /// call, but its old contents remain until Clear is called.
        /// </summary>
        private List<int> deathSummarySlotScratch = new List<int>();
        private bool deathSummarySwitchPolling;
        private int deathSummaryTeammateCells;
        private string deathSummaryTitles;
        private int deathSummaryWrites;

        // EtgMultiplayerPlugin.EnemyChildPose.cs
        private bool deathDropBonesProbeLogged;
        private List<int> deathDropDeathIdStale = new List<int>();
        private int deathDropTraceLines;

        // EtgMultiplayerPlugin.FloorReadyAndTrace.cs
        private int pastEnterLogged;

        // EtgMultiplayerPlugin.GunSoul.WorldRecovery.cs
        private Dictionary<Peer, GunSoulWorldReceipt> gunSoulWorldReceipts = new Dictionary<Peer, GunSoulWorldReceipt>();

        // EtgMultiplayerPlugin.Jammed.Decisions.cs
        private int curseRevision;

        // EtgMultiplayerPlugin.Kickables.cs
        private ConfigEntry<bool> cfgAllowLayoutMismatch;

        // EtgMultiplayerPlugin.CoopLifecycle.Downing.cs
        private int coopDodgeEndEdges;
        /// <summary>
        /// It holds a frame number rather than a time, so it compares against a frame counter and
        /// not against seconds.
        /// </summary>
        private int coopDodgeEndRetryUntilFrame;
        /// <summary>
        /// The FieldInfo fields here are null until looked up. Once found, GetValue and SetValue
        /// read or write that member by reflection, even when it is not public, so each one must be
        /// checked for null before use.
        /// </summary>
        private FieldInfo coopDodgeRollDepthField;
        private FieldInfo coopDodgeRollStateField;
        /// <summary>
        /// A const string is fixed at compile time and copied into every place that uses it. The
        /// two input names here cannot change at run time.
        /// </summary>
        private const string CoopDownInput = "etgm-coop-down";
        private bool coopGunHideGuardErrorLogged;
        private bool coopHideFieldMissingLogged;
        private FieldInfo coopHideGunField;
        private FieldInfo coopHideHandField;
        private FieldInfo coopInterruptingPitRespawnField;
        private bool coopLastDodgeRolling;
        private FieldInfo coopLeapInteractablesField;
        private FieldInfo coopOverrideListField;
        private int coopPitRecoveries;
        private const string CoopResultsInput = "etgm-coop-results";
        private int coopStrandedHideClears;
        private float coopStrandedHideLogAt;
        private int gameOverRequestFailures;
        private int gameOverRequests;

        // EtgMultiplayerPlugin.SteamBoard.Layout.cs
        private static ConfigEntry<bool> cfgDebugFakeJoin;

        // EtgMultiplayerPlugin.NetworkMenu.Views.cs
        private static ConfigEntry<int> cfgRemotePort;

        // EtgMultiplayerPlugin.Startup.cs
        private static ConfigEntry<bool> cfgChestCarryAuthority;
        private static ConfigEntry<bool> cfgDebugForceTurbo;
        private static ConfigEntry<bool> cfgDebugMode;
        private static ConfigEntry<bool> cfgDoorLockSync;
        private static ConfigEntry<bool> cfgDropInfoEnabled;
        private static ConfigEntry<bool> cfgGodMode;
        private static ConfigEntry<bool> cfgHeartStorageAuthority;
        /// <summary>
        /// An int config entry holds the port number, and the plugin reads it through the entry's
        /// Value property rather than storing a copy.
        /// </summary>
        private static ConfigEntry<int> cfgListenPort;
        private static ConfigEntry<bool> cfgProfileFrameSeries;
        private static ConfigEntry<bool> cfgRemotePlayerArrivalExtrapolation;
        private static ConfigEntry<bool> cfgRemotePlayout;
        private static ConfigEntry<bool> cfgShrineAuthority;

        // EtgMultiplayerPlugin.EnemyDeathAndFloorHooks.cs
        private int deathEraseHookFires;
        private int deathPolicyCorpseByPrefab;
        private int deathPolicyCorpseByRegistry;
        /// <summary>
        /// The set holds int keys without duplicates, and Contains is a constant-time lookup on
        /// average.
        /// </summary>
        private HashSet<int> exiledActors = new HashSet<int>();
        private int finalizedDeathCaptures;
        private bool finalizedDeathHookLogged;
        private int spawnReceiveDiag;

        // EtgMultiplayerPlugin.SessionAndEnemyTick.cs
        private int deathDescriptorRecoveryReplays;
        private int deathDescriptorsSent;
        private int finalizedDeathPublishes;

        // EtgMultiplayerPlugin.EnemyRemovalAndBodyFrames.cs
        private int deathDescriptorMisses;

        // EtgMultiplayerPlugin.DiagnosticsAndShutdown.cs
        private int deathAnglePlays;
        private int deathDescriptorResendsSent;
        private int deathDescriptorsApplied;
        private int deathDescriptorsDropped;
        private int deathDescriptorsTombstoned;
        private int deathDirectionalPlays;
        private int deathFacingPlays;
        private string deathLastFallbackPath;
        private int deathLegacyPlays;
        private int deathSummaryPagesSeen;
        private int deathSummaryPagesSeenMax;
        private int deathSummaryRebuilds;
        private int deathSummarySlots;
        private int deathSummarySwitches;
        private int deathVariantFreezePlays;
        private int deathVariantQuickShatterPlays;
        private int deathVariantShatterPlays;
        private int runStatsPacketsAfterFinal;
        private int runStatsPacketsReceived;
        private int statsApplyAttempts;
        private int statsBroadcasts;

        // EtgMultiplayerPlugin.PastScene.Hooks.cs
        private int pastBeamCalls;
        private int pastBeamNonNull;
        private int pastBodyPackets;
        /// <summary>
        /// Each key maps to an array of byte arrays, so one id can store several separate buffers.
        /// Neither the outer nor the inner arrays are checked for null by the type itself.
        /// </summary>
        private Dictionary<uint, byte[][]> pastSceneControls = new Dictionary<uint, byte[][]>();
        private uint pastSceneNextId;
        private Dictionary<uint, PastSceneSource> pastSceneSampleStates = new Dictionary<uint, PastSceneSource>();
        private uint pastSceneSequence;
        /// <summary>
        /// The set holds GameObject references, so a prefab stays referenced from this set until it
        /// is removed or cleared.
        /// </summary>
        private HashSet<GameObject> pastSceneVfxPrefabs = new HashSet<GameObject>();

        // EtgMultiplayerPlugin.PastScene.Tick.cs
        private int pastBodyFrames;
        private string pastBodyLast;
        private int pastBodyNullFrames;
        /// <summary>
        /// These cached arrays are null until filled, and they keep their contents until
        /// reassigned, even if the components they point to are destroyed.
        /// </summary>
        private Component[] pastSceneCachedDioramas;
        private Component[] pastSceneCachedTunnels;
        private float pastSceneControlAt;
        private float pastSceneDiagAt;
        private bool pastSceneHostInitialScanComplete;
        private float pastSceneHostScanAt;
        /// <summary>
        /// An int stage lets a scan run in steps. Its default of 0 is the first value a new
        /// instance sees.
        /// </summary>
        private int pastSceneHostScanStage;
        private StatusLogSample pastSceneQuadLog;
        private List<Renderer> pastSceneRemovedScratch = new List<Renderer>();
        private float pastSceneSampleAt;

        // EtgMultiplayerPlugin.PlayerFx.CigaretteAndCosmic.cs
        private uint downwellShadowInstance;
        private uint downwellSourceInstance;

        // EtgMultiplayerPlugin.PlayerShot.Batches.cs
        private long shipBulletHookCalls;
        private long shipBulletHookMatched;

        // EtgMultiplayerPlugin.PressureDoorsAndPerfItems.cs
        private float[] runFrameRing = new float[3600];
        private int runFramesOver100;
        private int runFrameTotal;
        /// <summary>
        /// The write position for the ring above starts at 0. Unless it is reduced with a modulo of
        /// 3600, it would index past the end and throw.
        /// </summary>
        private int runFrameWrite;

        // EtgMultiplayerPlugin.Perf.Profiling.cs
        private float runFrameNextLog;

        // EtgMultiplayerPlugin.Recovery.ClientPersistence.cs
        private bool coopPastDuelInputLocked;

        // EtgMultiplayerPlugin.Settlement.Receive.cs
        private float finalReadySendTimer;
        private int settlementAckIdMismatch;
        private int settlementAckMismatch;
        /// <summary>
        /// Guids in this set are kept once each, so acknowledging the same settlement twice leaves
        /// one entry.
        /// </summary>
        private HashSet<Guid> settlementAcknowledged = new HashSet<Guid>();
        private int settlementChecksumRejected;
        private long settlementCorrectionCut;
        private long settlementCorrectionEvents;
        private bool settlementCorrectionPublished;
        private int settlementCorrectionResends;
        private float settlementCorrectionResendUntil;
        private int settlementCorrectionsApplied;
        private int settlementCorrectionsSent;
        private bool settlementDeathRecorded;
        private int settlementProtocolRejected;
        private float settlementSendTimer;
        private int settlementViewModelBuilds;

        // EtgMultiplayerPlugin.Settlement.DrawAndSellControl.cs
        private Dictionary<int, GUIStyle> settlementCardCellStyles;
        private GUIStyle settlementCellStyle;
        private GUIStyle settlementHeadStyle;
        private HashSet<int> settlementIconDiagLogged = new HashSet<int>();
        private GUIStyle settlementNameStyle;
        private float settlementPanelScale;
        private bool settlementPanelTextWrapFree;
        private GUIStyle settlementPickupNameStyle;
        private GUIStyle settlementTitleStyle;
        private int settlementViewModelDraws;

        // EtgMultiplayerPlugin.SellPitAndSequentialPast.cs
        private bool seqPastInputLocked;

        // EtgMultiplayerPlugin.Shrine.Uses.cs
        private Dictionary<ShrineTransactionKey, ShrineAcceptedState> acceptedShrineStates = new Dictionary<ShrineTransactionKey, ShrineAcceptedState>();
        private IntVector2 capturedShrineCell;
        private ShrineOutcome capturedShrineOutcome;
        private bool capturingShrineOutcome;
        private Dictionary<int, ShrineAcceptedState> repeatedShrineStates = new Dictionary<int, ShrineAcceptedState>();
        private Dictionary<uint, PendingShrineInteraction> retiredShrineSettlements = new Dictionary<uint, PendingShrineInteraction>();
        private int shrineEffectsRun;
        private int shrineGateFailures;
        private int shrineHostQueueMax;
        private bool shrineHostTickActive;
        /// <summary>
        /// Component values in this index are Unity objects, so a destroyed one compares equal to
        /// null through Unity's overloaded equality even while its entry remains.
        /// </summary>
        private Dictionary<int, Component> shrineIndex = new Dictionary<int, Component>();
        /// <summary>
        /// The ledger is created with the instance, so it exists before any shrine code runs.
        /// </summary>
        private ShrineUseLedger shrineLedger = new ShrineUseLedger();
        private ShrineNativeInvocation shrineNativeInvocation;
        private bool shrineReplayActive;
        private int shrineReplaysDropped;
        private int shrineRequestsDropped;
        private int shrineRequestsDuplicate;
        private int shrineRequestsGranted;
        private int shrineRequestsRejected;
        private int shrineRequestsSent;
        private int shrineRequestsSpent;
        private float shrineScanAgainAt;
        private bool shrineTickActive;
        private Dictionary<ShrineTransactionKey, ShrineAuthorityTransaction> shrineTransactions = new Dictionary<ShrineTransactionKey, ShrineAuthorityTransaction>();

        // EtgMultiplayerPlugin.Shrine.Replays.cs
        private CheckpointNativeContext shrineAppliedContext;
        private ShrineLease shrineContext;
        private bool shrineDeferredActive;
        private int shrineDonationsMirrored;
        private int shrineEffectsSkipped;
        /// <summary>
        /// Being typed as UnityEngine.Object, this compares equal to null after the object is
        /// destroyed, even though the field still holds a reference.
        /// </summary>
        private UnityEngine.Object shrineFloorDungeon;
        private float shrineReadyLogged;
        private int shrineRelaysApplied;
        private int shrineRelaysDeduped;
        private int shrineRequestsExpired;
        private int shrineRollbacks;
        /// <summary>
        /// The cursors here are plain ints starting at 0, so a walk over a list begins at its first
        /// element.
        /// </summary>
        private int shrineSpentRepeatCursor;
        private Dictionary<int, float> spentShrineRepeatAt = new Dictionary<int, float>();

        // EtgMultiplayerPlugin.Shrine.Leases.cs
        private Dictionary<int, ShrineAcceptedState> appliedSpentShrineStates = new Dictionary<int, ShrineAcceptedState>();
        private bool replayingShrine;
        private List<ShrineAcceptedState> retainedShrineReplayStates = new List<ShrineAcceptedState>();
        private ShrineConversationStep shrineConversationStep;
        private int shrineDeliveryCursor;
        private List<ShrineDelivery> shrineDeliveryOrder = new List<ShrineDelivery>();
        private int shrineFloorResets;
        /// <summary>
        /// Typed as object, this can hold any reference and must be cast or compared by reference
        /// to be used.
        /// </summary>
        private object shrineLifetime;
        private int shrineReplayRefillCursor;
        private int shrineReplaysDeferred;
        private int shrineRequestsAnswered;
        private int shrineStateBroadcasts;

        // EtgMultiplayerPlugin.Shrine.Deliveries.cs
        private bool shrineDeliveryActive;

        // EtgMultiplayerPlugin.SpiceAndPlayerStats.cs
        private Guid equipmentSettlement;
        private Dictionary<int, StatsEquipmentTransfer> settlementEquipment = new Dictionary<int, StatsEquipmentTransfer>();
        private Dictionary<int, int> settlementEquipmentPages = new Dictionary<int, int>();
        /// <summary>
        /// The array has four slots, indices 0 to 3, and its length is fixed at construction. An
        /// index of 4 or more throws.
        /// </summary>
        private VitalsEquipmentWire.EncodedText[] statsSendEquipment = new VitalsEquipmentWire.EncodedText[4];

        // EtgMultiplayerPlugin.StunSuperhotAndTableRage.cs
        private uint talkingGunInstance;
        /// <summary>
        /// Two slots, indices 0 and 1, each starting at the element type's default value.
        /// </summary>
        private TalkingGunWire.Frame[] talkingGunLastSent = new TalkingGunWire.Frame[2];
        private uint talkingGunSequence;
        /// <summary>
        /// This is static, so one value is shared by every instance of the plugin.
        /// </summary>
        private static TalkingGunModifier talkingGunSpeaker;

        // EtgMultiplayerPlugin.TeamRoomAndSettlementCards.cs
        private int coopPastDuelWinner;
        /// <summary>
        /// Six doubles, indices 0 to 5, all starting at 0.0 until written.
        /// </summary>
        private double[] settlementBest = new double[6];
        private string settlementCardReport;
        private int settlementCardsDrawn;

        // EtgMultiplayerPlugin.ClientWorldPacketsAndCatalog.cs
        private int deathCausePoisonedReceived;
        private int deathCauseTintReceived;
        private int deathDescriptorsCorpseNone;
        private int deathDescriptorsCorpseVisual;
        private int deathDescriptorsReceived;

        // EtgMultiplayerPlugin.WorldLoot.SecretRooms.cs
        private int metaGhostTouches;

        // EtgMultiplayerPlugin.Types.CoinsDoorsAndDropInfo.cs
        private static bool deathDropHooksReady;

        // EtgMultiplayerPlugin.Routines.DaggerAndDeathAnims.cs
        private float deathDissolveLastValue;
        private int deathDissolveMissing;
        private int deathDissolvePlays;
        private int deathFxAnimations;
        private int deathFxCorpseBodyMissing;
        private int deathFxCorpseRendererMissing;
        /// <summary>
        /// The list holds GameObject references in the order they were added, with repeats allowed.
        /// </summary>
        private List<GameObject> deathFxCorpses = new List<GameObject>();
        private int deathFxCorpsesBuilt;
        private int deathFxCorpseSkips;
        private string deathLastClipName;
        private string deathLastVariant;
        private int deathTimelineClipDone;
        private int deathTimelineTimeouts;
        private string deathVariantWanted;

        // EtgMultiplayer.Plugin.cs
        private List<ChallengeFriendlyFireArmedShot> challengeFriendlyFireBlankCapture = new List<ChallengeFriendlyFireArmedShot>();
        private Dictionary<uint, ChallengePlaceable> challengePlaceables = new Dictionary<uint, ChallengePlaceable>();
        private List<ChallengePlaceableWire.Record> challengePlaceableSendScratch = new List<ChallengePlaceableWire.Record>();
        private uint challengePlaceableSequence;
        /// <summary>
        /// The two dictionaries and the queue are keyed by the same effect objects. The queue keeps
        /// arrival order, which a dictionary does not promise, so keys can be taken oldest-first
        /// and then looked up or removed in the maps.
        /// </summary>
        private Dictionary<GameActorFireEffect, GoopDefinition> friendlyFireGoops = new Dictionary<GameActorFireEffect, GoopDefinition>();
        private float friendlyFireGoopScanAt;
        private Dictionary<GameActorFireEffect, float> friendlyFireUnresolved = new Dictionary<GameActorFireEffect, float>();
        private Queue<GameActorFireEffect> friendlyFireUnresolvedOrder = new Queue<GameActorFireEffect>();
        /// <summary>
        /// A uint id counter starts at 0 and wraps after 4294967295, just like the placeable
        /// sequence above.
        /// </summary>
        private uint nextChallengePlaceable;
    }
}
