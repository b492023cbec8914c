// State of enemy replication, corpses, children, curse and status.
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
        // EtgMultiplayerPlugin.ActiveItemUse.cs
        private List<Vector2> corpseBlastDirections = new List<Vector2>();
        private List<byte> corpseBlastFlags = new List<byte>();
        private int corpseBlastFxSent;
        private List<Vector2> corpseBlastPoints = new List<Vector2>();
        /// <summary>
        /// Holds GameObject references. Unity can destroy an object while the list still holds it,
        /// after which Unity's == reports that entry as null.
        /// </summary>
        private List<GameObject> corpseBlastScratch = new List<GameObject>();
        private int corpseBlastSynergyBankMissing;
        private int corpseBlastSynergyBullets;
        private int corpseBlastSynergyShieldMissing;
        private int corpseBlastSynergyShields;
        private int corpseBlastSynergyUnattributed;

        // EtgMultiplayerPlugin.ActiveItemProfiles.cs
        private int corpseBlastFxInvalid;
        private int corpseBlastFxPlayed;
        private int corpseBlastSynergyBulletsPresented;
        private int corpseBlastSynergyShieldsPresented;

        // EtgMultiplayerPlugin.BossLightAndMusic.cs
        private Dictionary<ushort, EnemyVfxDyingBody> enemyVfxDying = new Dictionary<ushort, EnemyVfxDyingBody>();

        // EtgMultiplayerPlugin.BulletKingToadies.cs
        private Dictionary<int, BulletKingNativeShow> bulletKingNativeShows = new Dictionary<int, BulletKingNativeShow>();
        private int bulletKingShowErrors;
        private int bulletKingShowResults;
        private int bulletKingTakeovers;
        /// <summary>
        /// Neither FieldInfo array has an initializer, so both are null until filled. A FieldInfo
        /// reads or writes a field only through GetValue or SetValue on an object passed to it.
        /// </summary>
        private FieldInfo[] cacheCensusFields;
        private FieldInfo[] cacheCensusInstanceFields;

        // EtgMultiplayerPlugin.Combat.EnemyHits.cs
        private int enemyHitsApplied;

        // EtgMultiplayerPlugin.EnemyDeath.Visuals.cs
        private List<GameObject> corpseObjects = new List<GameObject>();

        // EtgMultiplayerPlugin.EnemyChildAnimation.cs
        private int childAnimationAnimatorEnabled;
        private int childAnimationApplied;
        private int childAnimationClipResolved;
        private int childAnimationClipUnresolved;
        private int childAnimationDrops;
        private int childAnimationInvalid;
        /// <summary>
        /// A long counter, while the other child-animation counters here are ints.
        /// </summary>
        private long childAnimationLogLines;
        private int childAnimationMissing;
        private int childAnimationPendingOverflow;
        private int childAnimationReceived;
        private int childAnimationSent;
        private int childAnimationStale;
        private int enemyBeamHoldLogLines;
        private bool enemyBeamHoldLogTruncated;
        private int enemyBeamHoldSkipTotal;
        private Dictionary<long, AppliedChildAnimation> enemyChildAnimationApplied = new Dictionary<long, AppliedChildAnimation>();
        /// <summary>
        /// uint values run from 0 to 4294967295 and wrap to 0 past the top in unchecked arithmetic.
        /// enemyChildPoseAppliedSeq uses the same value type and long keys.
        /// </summary>
        private Dictionary<long, uint> enemyChildAnimationAppliedSeq = new Dictionary<long, uint>();
        private List<EnemyChildAnimationWire.Record> enemyChildAnimationBatch = new List<EnemyChildAnimationWire.Record>();
        private float enemyChildAnimationLastSample;
        private float enemyChildAnimationLogTimer;
        private Dictionary<long, float> enemyChildAnimationNudgeAt = new Dictionary<long, float>();
        private Dictionary<int, PendingChildAnimation> enemyChildAnimationPending = new Dictionary<int, PendingChildAnimation>();
        private int enemyChildAnimationQueued;
        /// <summary>
        /// A single Record allocated per instance for reuse. enemyChildPoseScratch is created the
        /// same way.
        /// </summary>
        private EnemyChildAnimationWire.Record enemyChildAnimationScratch = new EnemyChildAnimationWire.Record();
        /// <summary>
        /// A separate List&lt;int&gt; lets keys be gathered during a pass over one of the int-keyed
        /// dictionaries and acted on after it, because removing from a Dictionary while enumerating
        /// it throws InvalidOperationException.
        /// </summary>
        private List<int> enemyChildAnimationScratchIds = new List<int>();
        private List<long> enemyChildAnimationScratchKeys = new List<long>();
        private Dictionary<int, ChildAnimationView> enemyChildAnimationViews = new Dictionary<int, ChildAnimationView>();

        // EtgMultiplayerPlugin.EnemyChildAnimator.Client.cs
        private int childPoseMissing;
        private int enemyChildApplied;
        private int enemyChildApplyErrors;
        /// <summary>
        /// The default string comparer is ordinal and case-sensitive. Adding a string that is
        /// already present returns false and leaves the set unchanged.
        /// </summary>
        private HashSet<string> enemyChildClipInfo = new HashSet<string>();
        private int enemyChildExcludedRx;
        private string enemyChildLastSummary;
        private int enemyChildNudged;
        private int enemyChildObserveAt;
        private int enemyChildObserveFrames;
        private int enemyChildPathMismatch;
        /// <summary>
        /// Keyed by int, so adding a key that is already present with Add throws ArgumentException,
        /// while the indexer overwrites that key's value.
        /// </summary>
        private Dictionary<int, EnemyChildPending> enemyChildPending = new Dictionary<int, EnemyChildPending>();
        private int enemyChildPendingExpired;
        /// <summary>
        /// Another int key list beside the pending dictionary. Its entries persist until cleared,
        /// so a stale key from an earlier pass can remain.
        /// </summary>
        private List<int> enemyChildPendingKeys = new List<int>();
        private int enemyChildPendingOverflow;
        private int enemyChildPlayed;
        private List<EnemyChildPoseWire.Record> enemyChildPoseBatch = new List<EnemyChildPoseWire.Record>();
        private float enemyChildPoseLastSample;
        private float enemyChildPoseLogAt;
        private int enemyChildPoseQueued;
        private Dictionary<int, ChildPoseView> enemyChildPoseViews = new Dictionary<int, ChildPoseView>();
        private int enemyChildQueuedPending;
        private int enemyChildStaleSeq;
        private float enemyChildSummaryAt;
        private int enemyChildUnknownClip;

        // EtgMultiplayerPlugin.EnemyChildPose.cs
        private int childAnimatorEnabled;
        private int childClipResolved;
        private int childClipUnresolved;
        private int childPoseApplied;
        private int childPoseDrops;
        private int childPoseInvalid;
        private int childPoseLogLines;
        private int childPoseReceived;
        private int childPoseSent;
        private int childPoseStale;
        private int childSparkToggles;
        private Dictionary<long, AppliedChildPose> enemyChildPoseApplied = new Dictionary<long, AppliedChildPose>();
        private Dictionary<long, uint> enemyChildPoseAppliedSeq = new Dictionary<long, uint>();
        private Dictionary<long, float> enemyChildPoseNudgeAt = new Dictionary<long, float>();
        private EnemyChildPoseWire.Record enemyChildPoseScratch = new EnemyChildPoseWire.Record();
        private List<int> enemyChildPoseScratchIds = new List<int>();
        private List<long> enemyChildPoseScratchKeys = new List<long>();

        // EtgMultiplayerPlugin.EnemyForm.cs
        private int enemyFormApplied;
        private List<EnemyFormWire.Record> enemyFormBatch = new List<EnemyFormWire.Record>();
        /// <summary>
        /// Holds Material references by int key. A Material created at run time is not freed by
        /// dropping it from a dictionary; it goes only through Object.Destroy, or through
        /// Resources.UnloadUnusedAssets once nothing references it.
        /// </summary>
        private Dictionary<int, Material> enemyFormDisplacerOutlineMaterials = new Dictionary<int, Material>();
        private int enemyFormInvalid;
        private Dictionary<int, EnemyFormWire.Record> enemyFormLastSent = new Dictionary<int, EnemyFormWire.Record>();
        private int enemyFormLogLines;
        private float enemyFormNextAt;
        private int enemyFormReceived;
        private float enemyFormRefreshAt;
        private List<int> enemyFormScratchIds = new List<int>();
        private int enemyFormSent;
        /// <summary>
        /// byte values wrap from 255 to 0 in unchecked arithmetic, so each ushort key can carry
        /// only 256 distinct sequence values.
        /// </summary>
        private Dictionary<ushort, byte> enemyFormSeqSeen = new Dictionary<ushort, byte>();
        private HashSet<int> enemyFormSkipped = new HashSet<int>();
        private int enemyFormTraceLines;
        private int enemyFormUnknown;

        // EtgMultiplayerPlugin.EnemyHealth.cs
        private int enemyFormClientLogFrame;
        private int enemyFormLoggedApplied;
        private int enemyFormLoggedRecv;
        /// <summary>
        /// A const, so the value 6000 is inlined wherever it is used.
        /// </summary>
        private const int EnemyHealthClientLogCap = 6000;
        private int enemyHealthDeferred;
        private int enemyHealthDeferredApplied;
        private int enemyHealthDeferredExpired;
        /// <summary>
        /// The delta, snapshot and spawn batches are three separate objects, each allocated once
        /// with the instance.
        /// </summary>
        private EnemyHealthBatch enemyHealthDeltaBatch = new EnemyHealthBatch();
        private int enemyHealthDeltaRecords;
        private int enemyHealthFailed;
        private long enemyHealthHostLogs;
        /// <summary>
        /// Maps an int key to a float time. Reading a missing key through the indexer throws
        /// KeyNotFoundException, while TryGetValue returns false.
        /// </summary>
        private Dictionary<int, float> enemyHealthLogAt = new Dictionary<int, float>();
        private bool enemyHealthLogCapLogged;
        private int enemyHealthLogLines;
        private Dictionary<int, EnemyHealthLast> enemyHealthMirrored = new Dictionary<int, EnemyHealthLast>();
        private int enemyHealthMissing;
        private Dictionary<int, PendingEnemyHealth> enemyHealthPending = new Dictionary<int, PendingEnemyHealth>();
        private List<int> enemyHealthPendingScratch = new List<int>();
        private float enemyHealthPendingTimer;
        private int enemyHealthReceived;
        private List<int> enemyHealthScratchIds = new List<int>();
        private Dictionary<int, EnemyHealthLast> enemyHealthSent = new Dictionary<int, EnemyHealthLast>();
        private int enemyHealthSentRecords;
        /// <summary>
        /// uint sequence values per int key, wrapping to 0 after 4294967295 in unchecked
        /// arithmetic.
        /// </summary>
        private Dictionary<int, uint> enemyHealthSeqSeen = new Dictionary<int, uint>();
        private EnemyHealthBatch enemyHealthSnapshotBatch = new EnemyHealthBatch();
        private int enemyHealthSnapshotRecords;
        private float enemyHealthSnapshotTimer;
        private EnemyHealthBatch enemyHealthSpawnBatch = new EnemyHealthBatch();
        private int enemyHealthSpawnRecords;
        private float enemyHealthTimer;

        // EtgMultiplayerPlugin.EnemyKillAndLaser.cs
        private List<PeerHandle> departedEnemyKillRecipients = new List<PeerHandle>();
        private int enemyHealthApplied;
        /// <summary>
        /// Add returns false for an id already in the set, so a membership test and an insert can
        /// be one call.
        /// </summary>
        private HashSet<int> enemyHealthLoggedOnce = new HashSet<int>();
        private int enemyHealthReapplied;
        private int enemyHealthStale;
        private uint enemyKillProgressEvent;
        private WireSessionKey enemyKillProgressRun;
        private int enemyLaserBegins;
        private int enemyLaserCreated;
        private int enemyLaserReceived;
        private int enemyLaserRejected;
        private EnemyLaserWire.Replay enemyLaserReplay = new EnemyLaserWire.Replay();
        private int enemyLaserResourceMisses;
        private int enemyLaserSent;
        private uint enemyLaserSequence;
        /// <summary>
        /// Keyed by bool, so the dictionary holds at most two templates: one under true and one
        /// under false.
        /// </summary>
        private Dictionary<bool, EnemyLaserTemplate> enemyLaserTemplates = new Dictionary<bool, EnemyLaserTemplate>();
        private Dictionary<int, EnemyLaserView> enemyLaserViews = new Dictionary<int, EnemyLaserView>();
        private List<uint> finishedEnemyKillProgress = new List<uint>();

        // EtgMultiplayerPlugin.EnemyReplicaLifecycle.cs
        private const string AdvancedDragunResourcePrefix = "advanced-dragun";
        private List<AIActor> enemyLaserCandidateExpired = new List<AIActor>();
        private float enemyLaserDiagAt;
        private List<int> enemyLaserExpired = new List<int>();
        private float enemyLaserSampleTimer;
        private bool enemyScriptAudioHookInstalled;
        private const string OrbitalItemResourcePrefix = "orbital-item:";
        private const string StatueResourcePrefix = "statue:";

        // EtgMultiplayerPlugin.EnemyShardBurst.cs
        private static FieldInfo enemyScriptAudioActorField;
        private long enemyScriptAudioCaptured;
        private Dictionary<int, int> enemyScriptAudioPerId = new Dictionary<int, int>();
        private long enemyScriptAudioSkipped;
        private List<EnemyShardBurstRecord> shardBurstBatch = new List<EnemyShardBurstRecord>();
        private List<EnemyShardBurstRecord> shardBurstPending = new List<EnemyShardBurstRecord>();
        private EnemyShardBurstRecord shardBurstScratch = new EnemyShardBurstRecord();
        private int shardCapTruncated;
        private bool shardCaptureActive;
        /// <summary>
        /// HashSet&lt;int&gt; ignores duplicates, so each id is held at most once however many
        /// times it is added.
        /// </summary>
        private HashSet<int> shardCaptureBeforeIds = new HashSet<int>();
        private SpawnShardsOnDeath shardCaptureOwner;
        /// <summary>
        /// Maps an int to a ushort, so the stored values range from 0 to 65535.
        /// </summary>
        private Dictionary<int, ushort> shardDeathWireIds = new Dictionary<int, ushort>();
        private bool shardHookLogged;
        private int shardRecordsSent;
        private int shardReplayFrameMax;
        private int shardTraceLines;

        // EtgMultiplayerPlugin.EnemyStatusAndFlash.cs
        private Dictionary<int, EnemyFlashState> enemyFlashByEntity = new Dictionary<int, EnemyFlashState>();
        private Dictionary<int, byte> enemyFlashSeqSeen = new Dictionary<int, byte>();
        private bool enemyStatusActive;
        private float enemyStatusErrorLogAt;
        private List<int> enemyStatusFlashScratch = new List<int>();
        private Dictionary<int, EnemyStatusSample> enemyStatusLastSent = new Dictionary<int, EnemyStatusSample>();
        private long enemyStatusLogged;
        /// <summary>
        /// A jagged array with EnemyStatusSendLimit outer slots. Each inner byte array is null
        /// until assigned.
        /// </summary>
        private byte[][] enemyStatusPacketScratch = new byte[EnemyStatusSendLimit][];
        /// <summary>
        /// Length is 8 + 16 × EnemyStatusSendLimit bytes; with a limit of 4 that is 8 + 64 = 72.
        /// EnemyStatusSendLimit has to be static or const, because an instance field initializer
        /// cannot read instance members.
        /// </summary>
        private byte[] enemyStatusRecordScratch = new byte[8 + EnemyStatusSendLimit * 16];
        private float enemyStatusRefreshTimer;
        private uint enemyStatusSequence;
        private Dictionary<int, uint> enemyStatusSequenceSeen = new Dictionary<int, uint>();
        private float enemyStatusTimer;
        private Dictionary<int, EnemyStatusVfx> enemyStatusVfxByEntity = new Dictionary<int, EnemyStatusVfx>();
        private long shardBurstLogLines;

        // EtgMultiplayerPlugin.EnemyStatusVfx.cs
        private int enemyStatusBurningBursts;
        private int enemyStatusDeferLogged;
        /// <summary>
        /// Cache keyed by string with ordinal, case-sensitive matching.
        /// </summary>
        private Dictionary<string, GameActorEffect> enemyStatusEffectCache = new Dictionary<string, GameActorEffect>();
        private List<int> enemyStatusPendingScratch = new List<int>();
        private float enemyStatusPendingTimer;
        private int enemyStatusVfxMissing;
        private int enemyStatusVfxRemoved;
        private List<int> enemyStatusVfxScratch = new List<int>();
        private int enemyStatusVfxSpawned;
        /// <summary>
        /// Static and null until assigned, shared by every instance.
        /// </summary>
        private static AIActorDebuffEffect wolfDebuffVisualEffect;

        // EtgMultiplayerPlugin.EnemyTransmogrify.cs
        private EnemyTransmogrifyTracker enemyTransmogrifyTracker = new EnemyTransmogrifyTracker();
        /// <summary>
        /// Static depth counters start at zero and are shared by every instance.
        /// transmogrifySpawnedGuid starts null and the wire id starts at zero.
        /// </summary>
        private static int enemyVfxCallDepth;
        private static int enemyVfxFrameEventDepth;
        private static bool enemyVfxReady;
        private long enemyVfxSuppressed;
        private static int transmogrifyCaptureDepth;
        private static string transmogrifySpawnedGuid;
        private static int transmogrifySpawnedWireId;

        // EtgMultiplayerPlugin.EnemyVfx.cs
        private int enemyVfxBatches;
        private long enemyVfxCaptured;
        private int enemyVfxCapturedDying;
        private int enemyVfxCapturedFrame;
        private long enemyVfxCaptureErrors;
        /// <summary>
        /// Length EnemyVfxWire.MaxRecords, fixed when the instance is built, so valid indexes are 0
        /// to MaxRecords - 1.
        /// </summary>
        private EnemyVfxWire.Record[] enemyVfxChunk = new EnemyVfxWire.Record[EnemyVfxWire.MaxRecords];
        private int enemyVfxDyingNoted;
        private int enemyVfxDyingReplays;
        private List<ushort> enemyVfxDyingStale = new List<ushort>();
        private int enemyVfxExpired;
        private int enemyVfxFailed;
        private int enemyVfxFrameEvents;
        private int enemyVfxGone;
        private int enemyVfxInvalid;
        private int enemyVfxKilled;
        private int enemyVfxOverflow;
        /// <summary>
        /// Allocated per instance. Its entries persist until removed, so entries left from an
        /// earlier pass stay in the list.
        /// </summary>
        private List<EnemyVfxPending> enemyVfxPending = new List<EnemyVfxPending>();
        private int enemyVfxPendingOverflow;
        private List<EnemyVfxWire.Record> enemyVfxQueue = new List<EnemyVfxWire.Record>();
        private int enemyVfxQueued;
        private long enemyVfxReceived;
        private int enemyVfxReplayDepth;
        private long enemyVfxReplayed;
        private int enemyVfxSendFailed;
        private int enemyVfxSent;
        private uint enemyVfxSequence;
        private int enemyVfxSkipChild;
        private int enemyVfxSkipExcluded;
        private int enemyVfxSkipNested;
        private int enemyVfxSkipNoName;
        private int enemyVfxSkipUnnetworked;
        private int enemyVfxTraceLines;
        private int enemyVfxUnresolved;
        /// <summary>
        /// ushort ids, at most once each.
        /// </summary>
        private HashSet<ushort> enemyVfxWaitingIds = new HashSet<ushort>();

        // EtgMultiplayerPlugin.FloorReadyAndTrace.cs
        private bool corpseShadersPrewarmed;

        // EtgMultiplayerPlugin.FoyerLobby.Ui.cs
        private Dictionary<RuntimeGameActorEffectData, FreezeHitOwner> freezeHitOwners = new Dictionary<RuntimeGameActorEffectData, FreezeHitOwner>();

        // EtgMultiplayerPlugin.TeamVitalsHud.cs
        private HashSet<uint> appliedHuntProgress = new HashSet<uint>();
        private uint huntProgressEvent;
        private WireSessionKey huntProgressRun;

        // EtgMultiplayerPlugin.ParticipantIdentity.cs
        private List<PeerHandle> departedHuntRecipients = new List<PeerHandle>();
        private List<uint> finishedHuntProgress = new List<uint>();

        // EtgMultiplayerPlugin.Jammed.Decisions.cs
        private int jammedAdoptedEpoch;
        private int jammedAssignReceived;
        private int jammedAssignResends;
        private uint jammedAssignRevision;
        private int jammedAssignSends;
        private int jammedAssignSkips;
        private int jammedBossRolls;
        /// <summary>
        /// Per-string roll counts. Reading a missing key through the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, int> jammedBossRollsByRoom = new Dictionary<string, int>();
        private int jammedBossSpawns;
        private List<int> jammedClientScratchIds = new List<int>();
        private int jammedClientSuppressed;
        private Dictionary<int, JammedDecisionContext> jammedDecisions = new Dictionary<int, JammedDecisionContext>();
        private int jammedEpochDrops;
        private int jammedForced;
        private int jammedForcedFallbacks;
        private int jammedHealthFormulaChecks;
        private int jammedHealthFormulaMismatches;
        private List<byte> jammedHostScratchFlags = new List<byte>();
        private List<int> jammedHostScratchIds = new List<int>();
        private int jammedLogged;
        private int jammedMeanCacheHits;
        private int jammedMeanCurse;
        private int jammedMeanCurseRevision;
        private Dictionary<int, JammedMirror> jammedMirrors = new Dictionary<int, JammedMirror>();
        private int jammedPrevented;
        private List<PendingJammedResend> jammedResends = new List<PendingJammedResend>();
        private int jammedRolls;
        private bool jammedRulesApplied;
        /// <summary>
        /// A byte epoch, so it wraps from 255 to 0 in unchecked arithmetic. lotjRunEpoch,
        /// lotjAdoptedEpoch and lotjStaleEpoch below are bytes too.
        /// </summary>
        private byte jammedRunEpoch;
        private int jammedSnapshotChunks;
        private List<int> jammedSnapshotIds = new List<int>();
        private uint jammedSnapshotRevision;
        private int jammedSnapshotSeen;
        private HashSet<int> jammedSnapshotSet = new HashSet<int>();
        private int jammedSpawns;
        private int jammedStaleEpoch;
        /// <summary>
        /// A bool beside the int jammedStaleEpoch, so whether that epoch has been set is held apart
        /// from its value.
        /// </summary>
        private bool jammedStaleEpochValid;
        private int jammedStatApplications;
        private int jammedStateApplies;
        private int jammedStateOverflows;
        private int jammedStateReceived;
        private int jammedStateSends;
        private int jammedStateSkips;
        private int jammedStatFailures;
        private int jammedTwinPairedRolls;
        private int jammedUnregistered;

        // EtgMultiplayerPlugin.Jammed.Mirror.cs
        private float jammedBroadcastTimer;
        private int jammedMirrorFloor;
        private int jammedProbeLogs;
        private int jammedProbeMirrors;
        private float jammedProbeTimer;
        private int jammedReplayFailures;
        private int jammedReplays;
        /// <summary>
        /// Null until a reason string is assigned. lotjResetReason starts the same way.
        /// </summary>
        private string jammedResetReason;
        private bool jammedRunActive;
        private int jammedRunsReset;
        private uint jammedSeenSessionEpoch;

        // EtgMultiplayerPlugin.LordOfTheJammed.cs
        private int lotjActorHookSeen;
        private byte lotjAdoptedEpoch;
        private float lotjBroadcastTimer;
        private int lotjClientSuppressed;
        private bool lotjCommandedSpawn;
        private int lotjCommandedSpawns;
        private uint lotjDecisions;
        private int lotjDecisionsTotal;
        private int lotjDeniedByMean;
        private int lotjDespawns;
        private int lotjHostSummons;
        private int lotjLastClientTriggerCurse;
        private bool lotjLocalObjectSeen;
        private int lotjLogged;
        private int lotjMeanCurse;
        private int lotjMeanCurseRevision;
        private float lotjMirrorCurseMean;
        private uint lotjMirrorDecisions;
        private int lotjMirrorFloor;
        private bool lotjMirrorPresent;
        /// <summary>
        /// A ushort, so the stored floor ranges from 0 to 65535.
        /// </summary>
        private ushort lotjMirrorReportedFloor;
        private uint lotjMirrorRevision;
        private bool lotjMirrorWasPresent;
        private int lotjNativeSpawns;
        private int lotjNativeTriggers;
        private float lotjNextClientTriggerAt;
        private bool lotjPresent;
        private int lotjPresentFloor;
        /// <summary>
        /// Allocated per instance. jammedResends above has the same shape.
        /// </summary>
        private List<PendingLotJPulse> lotjPulseOutbox = new List<PendingLotJPulse>();
        private int lotjPulseResends;
        private int lotjPulseSends;
        private uint lotjPulseSeq;
        private int lotjPulseSkips;
        private int lotjPulsesReceived;
        private int lotjPulsesRejected;
        private int lotjReaperAiActorProbes;
        private bool lotjReaperHasAiActor;
        private int lotjReaperKindInstance;
        private bool lotjReaperKindKnown;
        private int lotjReaperPlainProbes;
        private int lotjReplayDespawns;
        private int lotjReplaySpawns;
        private string lotjResetReason;
        private bool lotjRunActive;
        private byte lotjRunEpoch;
        private int lotjRunsReset;
        private uint lotjSeenSessionEpoch;
        private int lotjSpawnDeferrals;
        private int lotjSpawnFailures;
        private byte lotjStaleEpoch;
        /// <summary>
        /// A bool beside the byte lotjStaleEpoch, where 0 is an ordinary byte value, so the flag
        /// rather than the value shows whether it is set.
        /// </summary>
        private bool lotjStaleEpochValid;
        private int lotjStateApplies;
        private int lotjStateRejects;
        private uint lotjStateRevision;
        private int lotjStateSends;
        private int lotjStateSkips;
        private int lotjStatesReceived;
        private int lotjVanillaTriggers;

        // EtgMultiplayerPlugin.ItemTraps.SackKnightAndHammer.cs
        private static GoopDefinition cachedHammerFireGoop;

        // EtgMultiplayerPlugin.MetersAndAllocTimers.cs
        private static FieldInfo rageFlagField;

        // EtgMultiplayerPlugin.EnemyDeathAndFloorHooks.cs
        private int enemyIdSpaceExhausted;
        /// <summary>
        /// Starts at 0. An int passes 2147483647 by wrapping to -2147483648 in unchecked
        /// arithmetic.
        /// </summary>
        private int nextEnemyId;

        // EtgMultiplayerPlugin.SessionAndEnemyTick.cs
        private bool canCreateEnemyDummiesThisFrame;
        private float enemyChildPoseTimer;
        private int enemyDummiesFrame;
        /// <summary>
        /// Null until a RoomHandler is assigned. enemyDummiesRooms below is a separate list
        /// allocated with the instance.
        /// </summary>
        private RoomHandler enemyDummiesRoom;
        private List<RoomHandler> enemyDummiesRooms = new List<RoomHandler>();
        private int enemyRemovalResendsSent;
        private uint enemySnapBatchSeq;
        private float enemySnapTimer;
        /// <summary>
        /// uint, wrapping to 0 after 4294967295 in unchecked arithmetic, like enemySnapBatchSeq.
        /// </summary>
        private uint lastObservedDatagramLoss;
        private List<PendingDeathResend> recentEnemyRemovals = new List<PendingDeathResend>();
        /// <summary>
        /// KeyValuePair is a struct, so each entry is a copy of the int key and the EnemyState
        /// reference or value at the time it was added.
        /// </summary>
        private List<KeyValuePair<int, EnemyState>> scratchAliveEnemies = new List<KeyValuePair<int, EnemyState>>();
        private List<KeyValuePair<int, EnemyState>> scratchChangedEnemies = new List<KeyValuePair<int, EnemyState>>();
        private List<EnemyDeathDescriptor> scratchDeaths = new List<EnemyDeathDescriptor>();
        private List<int> scratchDisplacerImageIds = new List<int>();
        private List<int> scratchPrunedDeadIds = new List<int>();
        private List<int> scratchRemoveIds = new List<int>();
        private int turboForceApplied;

        // EtgMultiplayerPlugin.EnemyRemovalAndBodyFrames.cs
        private float enemyBodyDiagAt;
        private HashSet<int> enemyBodyDiagReported = new HashSet<int>();
        private int enemyBodyFrameInvalid;
        private List<EnemyChildAnimWire.Record> enemyChildAnimBatch = new List<EnemyChildAnimWire.Record>();
        private int enemyChildAnimQueued;
        private int enemyChildAnimResolveFailed;
        private int enemyChildAnimSentRecords;
        private int enemyReplicasHeldInOutage;
        private int enemyTickLog;
        private int missingOwnerDescriptorDrops;
        private int replicaAlphaZero;
        private int replicaAnimatorEnabled;
        private int replicaAnimatorLookups;
        private int replicaBodyResyncs;
        private int replicaForceUpdateCleared;
        private int replicaFrameNudges;
        private int replicaNoGeometry;
        private int replicaReinitializes;
        private int replicaRendererOff;
        private int replicaVisOff;
        private int replicaVisOn;
        /// <summary>
        /// Allocated once per instance. Contents carry over between uses until cleared.
        /// </summary>
        private List<int> scratchGoneIds = new List<int>();

        // EtgMultiplayerPlugin.EnemyChildAnimAndGhostTick.cs
        private int enemyChildAnimApplied;
        private int enemyChildAnimIndexMismatch;
        /// <summary>
        /// Per-int-key times, read safely with TryGetValue.
        /// </summary>
        private Dictionary<int, float> enemyChildAnimLogAt = new Dictionary<int, float>();
        private long enemyChildAnimLogLines;
        private int enemyChildAnimMissingActor;
        private Dictionary<int, PendingEnemyChildAnim> enemyChildAnimPending = new Dictionary<int, PendingEnemyChildAnim>();
        private float enemyChildAnimPendingTimer;
        private int enemyChildAnimReceived;
        private int enemyChildAnimRejected;
        private List<int> enemyChildAnimScratch = new List<int>();
        /// <summary>
        /// One Record allocated per instance for reuse.
        /// </summary>
        private EnemyChildAnimWire.Record enemyChildAnimScratchRecord = new EnemyChildAnimWire.Record();
        private int enemyChildAnimStaleSeq;
        private int enemyChildAnimUnknownClip;
        private int enemyChildAnimUnknownPath;
        private float enemyRecoveryTimer;
        private bool hasConsumablePickupVfxSeen;
        private List<int> scratchDeadIds = new List<int>();
        private List<int> scratchOrphanGhostIds = new List<int>();

        // EtgMultiplayerPlugin.DiagnosticsAndShutdown.cs
        private int corpseGraceOpened;
        private int corpseGraceResolved;
        private int shardBurstsCaptured;
        private int staleReplicaRequests;

        // EtgMultiplayerPlugin.RageFaceAndShotOwners.cs
        private Vector2[] lastCasingPosition = new Vector2[4];
        private float[] lastCasingTime = new float[4];
        /// <summary>
        /// A set of PeerHandle values, matched by the type's Equals and GetHashCode.
        /// </summary>
        private HashSet<PeerHandle> rageFaceBlockedPeers = new HashSet<PeerHandle>();
        private uint[] rageFaceEventWatermarks = new uint[4];
        private uint rageFaceInstance;
        private List<RageFacePendingSend> rageFaceSends = new List<RageFacePendingSend>();
        private uint rageFaceSequence;
        /// <summary>
        /// Keyed by tk2dSpriteAnimator components. An entry stays until removed, even after Unity
        /// destroys its component.
        /// </summary>
        private Dictionary<tk2dSpriteAnimator, RageFaceSource> rageFaceSources = new Dictionary<tk2dSpriteAnimator, RageFaceSource>();
        private List<RageFaceSource> rageFaceSourcesScratch = new List<RageFaceSource>();
        private tk2dSprite rageFaceTemplate;
        /// <summary>
        /// Keyed by ulong, a 64-bit unsigned key.
        /// </summary>
        private Dictionary<ulong, RageFaceView> rageFaceViews = new Dictionary<ulong, RageFaceView>();
        private List<ulong> rageFaceViewsScratch = new List<ulong>();
        private float sourceClockDiagAt;
        private int sourceClockExtrapFrames;
        private int sourceClockHoldFrames;
        private int sourceClockRecoverFrames;
        private int sourceClockTraceCount;
        private int sourceClockTraceHead;
        /// <summary>
        /// 512 rows with indexes 0 to 511. The head and count fields beside it are plain ints with
        /// no declared bound.
        /// </summary>
        private SourceClockTraceRow[] sourceClockTraceRows = new SourceClockTraceRow[512];

        // EtgMultiplayerPlugin.ShotModelAndPressureOrigin.cs
        private long predatorLockOnFailures;
        private long predatorLockOnFrames;
        private float predatorLockOnLastFailureLog;
        private long predatorLockOnTargets;
        /// <summary>
        /// Static and null until looked up, so one MethodInfo is shared by every instance.
        /// </summary>
        private static MethodInfo predatorProcessNearestEnemy;

        // EtgMultiplayerPlugin.ProjectileReflection.TransportAndPools.cs
        private Dictionary<AIBulletBank, int> enemyScriptOwners = new Dictionary<AIBulletBank, int>();

        // EtgMultiplayerPlugin.ProjectileBirthGroups.cs
        private List<BirthBatchMember> birthBatchMembers = new List<BirthBatchMember>();
        private BirthBatchPlan birthBatchPlan = new BirthBatchPlan();
        private int birthGroupBatchesSent;
        private int birthGroupBytesSent;
        private double birthGroupCommitEnableMaxMs;
        private double birthGroupCommitEnableTotalMs;
        private int birthGroupCommitFrames;
        private int birthGroupCommitSplitFrames;
        private int birthGroupCommitSplitMembers;
        private int birthGroupCommitTombstoned;
        private float birthGroupDiagAt;
        private int birthGroupFallbackFlushes;
        private int birthGroupFlushAbandoned;
        private int birthGroupFlushFailures;
        private float birthGroupLastBatchMillis;
        private int birthGroupMaxBatch;
        private int birthGroupMembersSent;
        private int birthGroupOrphanPreparedMissingProjectiles;
        private int birthGroupOrphanPreparedNullStates;
        private int birthGroupOversizeSplits;
        private int birthGroupPacketsSent;
        private int birthGroupPrepareSpreadFrames;
        private int birthGroupSealLateIgnored;
        /// <summary>
        /// Length BirthGroupPolicy.SealPacketSize, which is static or const because an instance
        /// field initializer reads it.
        /// </summary>
        private byte[] birthGroupSealScratch = new byte[BirthGroupPolicy.SealPacketSize];
        private int birthGroupSealsReceived;
        private int birthGroupSealsRejected;
        private int birthGroupSealsSent;
        private int birthGroupTraceCount;
        private int birthGroupTraceHead;
        /// <summary>
        /// 4096 rows with indexes 0 to 4095.
        /// </summary>
        private BirthGroupTraceRow[] birthGroupTraceRows = new BirthGroupTraceRow[4096];
        /// <summary>
        /// A Stack used as a pool. Pop on an empty stack throws InvalidOperationException, so Count
        /// has to be checked first.
        /// </summary>
        private Stack<PreparedHideState> preparedHidePool = new Stack<PreparedHideState>();
        /// <summary>
        /// Keyed by uint. These dictionaries and the scratch id lists below are allocated once with
        /// the instance.
        /// </summary>
        private Dictionary<uint, PreparedHideState> preparedHideStates = new Dictionary<uint, PreparedHideState>();
        private List<BirthBatchMember> scratchBirthBatchMembers = new List<BirthBatchMember>();
        private List<uint> scratchBirthGroupKeys = new List<uint>();
        private List<uint> scratchBirthGroupMemberIds = new List<uint>();
        private List<NetworkProjectile> scratchBirthGroupStates = new List<NetworkProjectile>();
        private List<uint> scratchEvictedMemberIds = new List<uint>();
        private List<uint> scratchEvictedPreparedIds = new List<uint>();
        private List<uint> scratchEvictedRemainingIds = new List<uint>();

        // EtgMultiplayerPlugin.RocketsAndRollDamage.cs
        private bool replicaRollCollisionActive;

        // EtgMultiplayerPlugin.NetworkRooms.State.cs
        private bool enemyScopeRosterObserved;

        // EtgMultiplayerPlugin.BossArenaAndSpectre.cs
        private Dictionary<int, SpectreTeleportBehavior> spectreBehaviors = new Dictionary<int, SpectreTeleportBehavior>();
        private int spectreHauntPhasesReceived;
        /// <summary>
        /// Keyed by int, and the indexer overwrites an existing entry instead of throwing.
        /// </summary>
        private Dictionary<int, SpectrePhaseBroadcast> spectrePhaseLedger = new Dictionary<int, SpectrePhaseBroadcast>();
        private int spectrePhasesReceived;
        private float spectrePollTimer;

        // EtgMultiplayerPlugin.ClientWorldPacketsAndCatalog.cs
        private List<int> enemyRecoveryIds = new List<int>();
        private int enemyRecoveryIdsSent;
        private int enemyRecoveryRequestsSent;
        private int staleReplicaLogs;

        // EtgMultiplayerPlugin.WorldLoot.SecretRooms.cs
        private HashSet<RoomHandler> adoptedSecretRooms = new HashSet<RoomHandler>();
        /// <summary>
        /// Static counters, zero at start and shared by every instance.
        /// </summary>
        private static int mimicDecisionsChest;
        private static int mimicDecisionsPedestal;
        private static int mimicRolls;
        private static int mimicRollsAveraged;

        // EtgMultiplayerPlugin.NativeCorpseHooks.cs
        private Dictionary<int, GameObject> corpseBoundObjects = new Dictionary<int, GameObject>();
        private List<CorpseClaim> corpseClaims = new List<CorpseClaim>();
        private Dictionary<int, ushort> corpseEntityByInstance = new Dictionary<int, ushort>();
        private int nativeCorpseCaptureErrors;
        private int nativeCorpseGeneration;
        private bool nativeCorpseHooksInstalled;
        /// <summary>
        /// Per-int map, read safely with TryGetValue.
        /// </summary>
        private Dictionary<int, NativeCorpseOwner> nativeCorpseOwners = new Dictionary<int, NativeCorpseOwner>();
        private List<int> nativeCorpseOwnerScratch = new List<int>();
        private int nativeCorpsesCaptured;
        /// <summary>
        /// Static and unassigned at first, shared by every instance.
        /// </summary>
        private static NativeCorpseScope nativeCorpseScope;

        // EtgMultiplayerPlugin.Players.cs
        private ScopeRect[] enemyScopeViewports = new ScopeRect[4];
        private string enemyVfxLastSummary;
        private float enemyVfxSummaryAt;
        /// <summary>
        /// Static and unassigned at first, shared across instances.
        /// </summary>
        private static EnemyViewportScope enemyViewportScope;

        // ModCore.Corpse.cs
        private Dictionary<ushort, Vector2> corpseDyingLastSample = new Dictionary<ushort, Vector2>();
        private int corpseDyingSamplesSent;
        private Dictionary<int, Vector2> corpseLastSample = new Dictionary<int, Vector2>();
        private float corpseRemovalResendTimer;
        private List<ushort> corpseRemovals = new List<ushort>();
        private List<ushort> corpseRemoveIdScratch = new List<ushort>();
        private List<int> corpseRemoveScratch = new List<int>();
        /// <summary>
        /// The scan list and the int set next to it are allocated per instance. Stored GameObjects
        /// can be destroyed by Unity while they are still held here.
        /// </summary>
        private List<GameObject> corpseScan = new List<GameObject>();
        private HashSet<int> corpseScanInstances = new HashSet<int>();
        private float corpseSendTimer;
    }
}
