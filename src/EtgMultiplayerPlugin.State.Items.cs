// State of pickups, drops, coins, chests, shops, NPCs and compat content.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.PlayerImpactAudio.Playback.cs
        private object authoredAudioDeliveryCaptureLease;
        private bool authoredAudioDeliveryClient;
        /// <summary>
        /// The epoch is a uint that starts at 0. In C#'s default unchecked arithmetic, adding 1 to
        /// 4,294,967,295 gives 0, so ordering epochs by size fails at that point.
        /// </summary>
        private uint authoredAudioDeliveryEpoch;
        private int authoredAudioDeliveryFloor;
        private PeerHandle authoredAudioDeliveryHost;
        private bool authoredAudioDeliveryScopeSet;
        private Guid authoredAudioDeliveryWire;
        /// <summary>
        /// Each list is created along with the plugin instance, so it starts empty rather than
        /// null. The destination list and the send-peer list are separate objects, and clearing one
        /// leaves the other unchanged.
        /// </summary>
        private List<AuthoredAudioPeerDelivery> authoredAudioDestinations = new List<AuthoredAudioPeerDelivery>();
        private bool authoredAudioHostDeliveryBusy;
        /// <summary>
        /// Packets are kept as whole byte arrays in the order they were added. Count is 0 at
        /// construction, and indexing the list while it is empty throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private List<byte[]> authoredAudioPackets = new List<byte[]>();
        private List<AuthoredAudioPeerDelivery> authoredAudioSendPeers = new List<AuthoredAudioPeerDelivery>();

        // EtgMultiplayerPlugin.ChestCarry.Announces.cs
        private int chestCarryAcks;
        /// <summary>
        /// These chest-carry tallies are plain ints that start at 0. They only wrap to int.MinValue
        /// after passing int.MaxValue, which is 2,147,483,647.
        /// </summary>
        private int chestCarryAnnounceFailures;
        private int chestCarryAnnounceRetries;
        private int chestCarryAnnounces;
        private int chestCarryFloor;
        private int chestCarryIgnored;
        /// <summary>
        /// Because it is static, this one reflection handle is shared by every plugin instance. It
        /// is null until assigned, and calling GetValue or SetValue on it before then throws
        /// NullReferenceException.
        /// </summary>
        private static FieldInfo chestCarryIsSpawningField;
        /// <summary>
        /// Both schedule times are floats that start at 0.0, a value that any non-negative clock
        /// reading already equals or passes.
        /// </summary>
        private float chestCarryPlanAt;
        private float chestCarryReannounceAt;
        private bool chestCarryReannouncePending;
        /// <summary>
        /// Records are kept in insertion order and duplicates are allowed. The list starts empty,
        /// and clearing it keeps the same List object.
        /// </summary>
        private List<ChestCarryWire.Record> chestCarryRecordScratch = new List<ChestCarryWire.Record>();
        private int chestCarryRejected;
        /// <summary>
        /// The request counter is a uint that starts at 0. After 4,294,967,296 increments it wraps
        /// back to 0, so any id taken from it can repeat after that many requests.
        /// </summary>
        private uint chestCarryRequestCounter;
        /// <summary>
        /// The set keeps each long key only once. Add returns false for a key that is already
        /// present and leaves the set unchanged, which gives a single-call seen-before test.
        /// </summary>
        private HashSet<long> chestCarryResolvedKeys = new HashSet<long>();
        private int chestCarryResolveResends;
        private int chestCarryResolvesReceived;
        private int chestCarryResolveTimeouts;
        /// <summary>
        /// Entries are CachedChestData in insertion order. The list starts empty and is separate
        /// from the record scratch list above.
        /// </summary>
        private List<CachedChestData> chestCarryScratch = new List<CachedChestData>();
        private int chestCarrySpawned;

        // EtgMultiplayerPlugin.ChestCarry.HostResolve.cs
        private int chestCarryDuplicates;
        private int chestCarryFailed;
        /// <summary>
        /// Each int key maps to one TransactionLedger. The indexer setter replaces an existing
        /// entry, Add throws ArgumentException on a duplicate key, and reading a missing key
        /// through the indexer throws KeyNotFoundException.
        /// </summary>
        private Dictionary<int, TransactionLedger> chestCarryLedgers = new Dictionary<int, TransactionLedger>();
        private int chestCarryRegistered;
        /// <summary>
        /// Unlike the HashSet chestCarryResolvedKeys, this List keeps insertion order and accepts
        /// duplicates. Its entries therefore record the order in which keys were added, while the
        /// set only answers membership.
        /// </summary>
        private List<long> chestCarryResolvedOrder = new List<long>();
        private int chestCarryResolveResent;
        private int chestCarryResolvesSent;

        // EtgMultiplayerPlugin.Compat.ChestVisuals.cs
        private Action<byte[]> compatAttachedVfxForwardAction;
        /// <summary>
        /// This flag is static, so it is shared by all plugin instances. It starts false and keeps
        /// its value when a new instance is created.
        /// </summary>
        private static bool compatAttachedVfxHooksReady;
        private CompatAttachedVfxRelay compatAttachedVfxRelay = new CompatAttachedVfxRelay();
        /// <summary>
        /// Both delegate fields start null. Invoking either one before it is assigned throws
        /// NullReferenceException, so callers must assign it first or invoke it with a
        /// null-conditional call.
        /// </summary>
        private Action<CompatAttachedVfxPlaybackRequest> compatAttachedVfxReplayAction;
        /// <summary>
        /// The keys are Chest references, so every entry keeps its chest's managed object reachable
        /// until the entry is removed.
        /// </summary>
        private Dictionary<Chest, int> hostChestReconnectIdByInstance = new Dictionary<Chest, int>();

        // EtgMultiplayerPlugin.Compat.WorldPointVfx.cs
        private CompatProjectileImpactVfxBurstLimiter compatProjectileImpactReceiverLimiter = new CompatProjectileImpactVfxBurstLimiter(6);
        private int compatWorldPointVfxCaptured;
        /// <summary>
        /// compatWorldPointVfxDefaultRegistered belongs to each instance, but
        /// compatWorldPointVfxHooksReady below is static. A new plugin instance therefore starts
        /// with the first flag false while keeping whatever value the static flag already has.
        /// </summary>
        private bool compatWorldPointVfxDefaultRegistered;
        private int compatWorldPointVfxDuplicate;
        private static bool compatWorldPointVfxHooksReady;
        /// <summary>
        /// The sequence is a uint that starts at 0 and wraps from 4,294,967,295 back to 0.
        /// </summary>
        private uint compatWorldPointVfxNextSeq;
        private int compatWorldPointVfxOwnSlot;
        /// <summary>
        /// This array has a fixed length of 32 and never grows. Any index used on it must stay
        /// within 0 to 31, and index 32 throws IndexOutOfRangeException.
        /// </summary>
        private CompatWorldPointVfxWire.Record[] compatWorldPointVfxQueue = new CompatWorldPointVfxWire.Record[32];
        private int compatWorldPointVfxQueueCount;
        private int compatWorldPointVfxQueueFull;
        private int compatWorldPointVfxQueueHead;
        private int compatWorldPointVfxReceived;
        /// <summary>
        /// The array length comes from CompatWorldPointVfxWire.MaxRecords when the instance is
        /// constructed. The send scratch array below has the same length but is a separate array,
        /// so writing to one never changes the other.
        /// </summary>
        private CompatWorldPointVfxWire.Record[] compatWorldPointVfxRecvScratch = new CompatWorldPointVfxWire.Record[CompatWorldPointVfxWire.MaxRecords];
        private int compatWorldPointVfxRejected;
        private int compatWorldPointVfxReplayed;
        private int compatWorldPointVfxReplayFailures;
        private int compatWorldPointVfxSendFailed;
        private int compatWorldPointVfxSendNotConnected;
        private CompatWorldPointVfxWire.Record[] compatWorldPointVfxSendScratch = new CompatWorldPointVfxWire.Record[CompatWorldPointVfxWire.MaxRecords];
        private int compatWorldPointVfxSent;
        private int compatWorldPointVfxSuppressed;
        /// <summary>
        /// The MethodInfo is null until it is resolved, and calling Invoke on it before then throws
        /// NullReferenceException.
        /// </summary>
        private MethodInfo compatWorldPointVfxTargetMethod;
        private int compatWorldPointVfxUnregistered;
        /// <summary>
        /// Both consumable pickup VFX values are uints that start at 0, so they can never hold
        /// negative numbers.
        /// </summary>
        private uint consumablePickupVfxSeen;
        private uint consumablePickupVfxSequence;
        private bool consumablesHudCached;
        private float consumablesHudFoyerSince;

        // EtgMultiplayerPlugin.ConvictEndingReplay.cs
        private int consumablesHudActedFrames;
        /// <summary>
        /// The cached label and sprite references start null and keep that value until assigned.
        /// </summary>
        private dfLabel consumablesHudCachedLabel;
        private dfSprite consumablesHudCachedSprite;
        private bool consumablesHudCoinLabelVisible;
        private bool consumablesHudCoinSpriteVisible;
        private int consumablesHudIdleFrames;
        /// <summary>
        /// The field starts at the enum's zero value, which is whichever LevelOverrideState member
        /// is numbered 0.
        /// </summary>
        private GameManager.LevelOverrideState consumablesHudLastState;
        private int consumablesHudRestores;
        private int consumablesHudWrites;

        // EtgMultiplayerPlugin.Coin.WorldClaims.cs
        private int coinClaimGoneRejects;
        private int coinClaimLogBurst;
        /// <summary>
        /// The next allowed log time starts at 0.0, so the first comparison against a non-negative
        /// clock reading is already due.
        /// </summary>
        private float coinClaimLogNextAt;
        private int coinClaimStarved;
        private long coinObserveEntryLog;
        private int coinSpawnsObserved;
        /// <summary>
        /// Wallets are keyed by Guid, and the default comparer checks all 16 bytes. Distinct Guids
        /// never share an entry, and adding an existing key with Add throws ArgumentException.
        /// </summary>
        private Dictionary<Guid, WalletApplication> incomeWallets = new Dictionary<Guid, WalletApplication>();
        /// <summary>
        /// Claim ids and personal coin sequence numbers are uints that start at 0 and wrap after
        /// 4,294,967,295.
        /// </summary>
        private uint nextCoinClaimId;
        private uint nextPersonalCoinSeq;

        // EtgMultiplayerPlugin.Coin.Grants.cs
        private int coinClaimAcceptCount;
        private float coinClaimAcceptDistanceLast;
        private float coinClaimAcceptDistanceMax;
        /// <summary>
        /// The array holds 32 float slots, all 0.0 until written. Any index taken from
        /// coinClaimAcceptRing must stay within 0 to 31, or the access throws
        /// IndexOutOfRangeException.
        /// </summary>
        private float[] coinClaimAcceptDistances = new float[32];
        private int coinClaimAcceptRing;
        private int coinClaimDuplicatesAnswered;
        private int coinClaimLateAccepts;
        private int coinClaimMismatched;
        private int coinClaimRejects;
        private int coinClaimsReceived;
        private int coinClaimStalePoseAccepts;
        private int coinClaimTerminalRejects;
        private int coinCollectRejects;
        private int incomeAcksDurable;
        private int incomeAcksRejected;
        private int incomeAcksSent;
        private int incomeAppliedCommits;
        /// <summary>
        /// incomeAppliedDelta is a signed long, unlike the int counters around it. It can total
        /// more than 2,147,483,647 without wrapping and can also go negative.
        /// </summary>
        private long incomeAppliedDelta;
        private int incomeCoveredDuplicates;
        private int incomeDeliveriesRetired;
        private int incomePendingNotReady;
        private int incomeProtocolErrors;
        private int incomeRecoverRequired;
        /// <summary>
        /// One PersonalCoinCreditDedup instance is created with the plugin, so the field is not
        /// null unless it is reassigned.
        /// </summary>
        private PersonalCoinCreditDedup personalCoinCreditDedup = new PersonalCoinCreditDedup();
        private int personalCoinsCreditsApplied;
        private int personalCoinsReturned;

        // EtgMultiplayerPlugin.Coin.IncomeBaseline.cs
        private float coinBaselineRequestAt;
        /// <summary>
        /// The journal path is a string that stays null until assigned.
        /// </summary>
        private string failedIncomeJournalPath;
        private int incomeBaselineInstalls;
        private int incomeBaselineRelabels;
        private int incomeBaselineRequestsServed;
        private RecoveryBaseline incomeInstalledNamespace;
        private int incomeJournalLagging;
        private int incomePersistFailures;
        private bool incomePersistInFlight;
        private int incomePersistWrites;
        /// <summary>
        /// installingCoinNamespace is a ulong, so it ranges from 0 to 18,446,744,073,709,551,615
        /// and can never be negative.
        /// </summary>
        private ulong installingCoinNamespace;
        private int liveBaselineCoins;
        private int liveBaselineInstalls;
        private ulong persistCommitSeq;
        /// <summary>
        /// persistCumulative and writingIncomeCumulative are signed longs, so they can hold
        /// negative totals. The commit numbers persistCommitSeq and writingIncomeCommit are ulongs
        /// and cannot.
        /// </summary>
        private long persistCumulative;
        private bool replacingCoinNamespace;
        private Guid writingIncomeBranch;
        private ulong writingIncomeCommit;
        private long writingIncomeCumulative;
        /// <summary>
        /// The payload array is null until assigned, and reading its Length before then throws
        /// NullReferenceException.
        /// </summary>
        private byte[] writingIncomePayload;
        private WalletApplication writingIncomeWallet;

        // EtgMultiplayerPlugin.Coin.IncomeState.cs
        private int coinClaimRetries;
        private float coinExpiryScanAt;
        private int coinRemoveResendsSent;
        private float coinSnapshotAt;
        private uint coinSpawnResendAfter;
        private float coinSpawnResendAt;
        /// <summary>
        /// Resend ids are kept in insertion order and may repeat, because a List does not reject
        /// duplicates.
        /// </summary>
        private List<uint> coinSpawnResendIds = new List<uint>();
        private int coinSpawnResends;
        private int incomeBaselineCancels;
        private int incomeDeliveriesAbandoned;

        // EtgMultiplayerPlugin.DropInfo.Rows.cs
        private int dropInfoBuilds;
        private SettlementIcon dropInfoCurrentIcon;
        /// <summary>
        /// The sprite collection reference starts null, and dropInfoIconResolved, declared
        /// alongside it, starts false.
        /// </summary>
        private tk2dSpriteCollectionData dropInfoIconCollection;
        private GUIStyle dropInfoIconFallbackStyle;
        private int dropInfoIconMissing;
        private bool dropInfoIconResolved;
        private int dropInfoIconSpriteId;
        /// <summary>
        /// dropInfoLayoutScale, dropInfoRectScale and dropInfoStyleScale all start at 0.0, not 1.0.
        /// In float arithmetic, dividing by 0.0 gives Infinity or NaN rather than throwing an
        /// exception.
        /// </summary>
        private float dropInfoLayoutScale;
        private GUIStyle dropInfoQualityStyle;
        /// <summary>
        /// The cached rectangle and screen sizes are ints that start at 0.
        /// </summary>
        private int dropInfoRectH;
        private float dropInfoRectScale;
        private int dropInfoRectW;
        private int dropInfoRectX;
        private int dropInfoRectY;
        private int dropInfoScreenH;
        private int dropInfoScreenW;
        private int dropInfoSignature;
        private float dropInfoStyleScale;
        private int dropInfoTextStyleGeneration;
        private GUIStyle dropInfoTitleStyle;

        // EtgMultiplayerPlugin.DropInfo.Text.cs
        private float dropInfoLogAt;
        private DropInfoTextDocument dropInfoTextActive;
        /// <summary>
        /// Both built-in text documents are static, so every plugin instance shares them. They are
        /// null until assigned.
        /// </summary>
        private static DropInfoTextDocument dropInfoTextBuiltin;
        private static DropInfoTextDocument dropInfoTextBuiltinEn;
        /// <summary>
        /// Every text table starts empty. String keys use the default ordinal, case-sensitive
        /// comparer, so keys that differ only in letter case are stored as separate entries.
        /// </summary>
        private Dictionary<string, string> dropInfoTextClassText = new Dictionary<string, string>();
        private Dictionary<string, string> dropInfoTextCurrencyText = new Dictionary<string, string>();
        /// <summary>
        /// A KeyCode field defaults to 0, which is KeyCode.None.
        /// </summary>
        private KeyCode dropInfoTextCycleHintKey;
        private string dropInfoTextCycleHintText;
        /// <summary>
        /// dropInfoTextFailures and dropInfoTextLogs are longs, so they do not wrap at
        /// 2,147,483,647 the way the int tallies do.
        /// </summary>
        private long dropInfoTextFailures;
        private int dropInfoTextGeneration;
        private Dictionary<string, string> dropInfoTextItemNote = new Dictionary<string, string>();
        private bool dropInfoTextLanguageKnown;
        private bool dropInfoTextLastEnglish;
        private int dropInfoTextLoads;
        private long dropInfoTextLogs;
        private string dropInfoTextPath;
        private float dropInfoTextPollAt;
        private Dictionary<string, string> dropInfoTextQualityText = new Dictionary<string, string>();
        private int dropInfoTextReloads;
        private long dropInfoTextStamp;
        private bool dropInfoTextStampKnown;
        private Dictionary<string, string> dropInfoTextStyleText = new Dictionary<string, string>();
        private GUIStyle dropInfoToggleNoticeStyle;
        private string dropInfoToggleNoticeText;
        private float dropInfoToggleNoticeUntil;

        // EtgMultiplayerPlugin.FloorReadyAndTrace.cs
        private int nativeDescriptorLoads;

        // EtgMultiplayerPlugin.HeartStorage.cs
        private Dictionary<uint, PendingHeartRequest> coldHeartWithdrawals = new Dictionary<uint, PendingHeartRequest>();
        /// <summary>
        /// Expired request ids are kept as a List&lt;uint&gt; in insertion order, separate from the
        /// coldHeartWithdrawals dictionary that is keyed by the same uint type.
        /// </summary>
        private List<uint> expiredHeartRequests = new List<uint>();
        private Dictionary<RuntimeGameActorEffectData, int> healthEffectOwners = new Dictionary<RuntimeGameActorEffectData, int>();
        private int heartDepositsApplied;
        private int heartDepositsRejected;
        private int heartDepositsSent;
        private int heartDepositsWithoutNetId;
        private int heartFloorClears;
        /// <summary>
        /// heartHalfHearts, heartScratchSlots, heartScratchValues, heartSlotRevisions and
        /// heartWithdrawalDebt all have length 4. An index that is valid for one is valid for all
        /// of them, and any index of 4 or more throws IndexOutOfRangeException.
        /// </summary>
        private int[] heartHalfHearts = new int[4];
        private int heartMirrorWrites;
        private int heartMirrorWritten;
        private int heartNativeObservedDeposits;
        private float heartReadyLogged;
        private uint heartRequestCounter;
        private int heartRequestExpired;
        private int heartRequestsDuplicate;
        private int[] heartScratchSlots = new int[4];
        private int[] heartScratchValues = new int[4];
        private uint[] heartSlotRevisions = new uint[4];
        private int heartStateBroadcasts;
        private int heartStateRejects;
        private Dictionary<ulong, int> heartStoragePaidDrops = new Dictionary<ulong, int>();
        private uint heartStorageRevision;
        /// <summary>
        /// Each ulong transaction key is stored at most once, and Add returns false when the key is
        /// already present.
        /// </summary>
        private HashSet<ulong> heartTransactions = new HashSet<ulong>();
        private int heartUnreportedDeltas;
        private int[] heartWithdrawalDebt = new int[4];
        private int heartWithdrawsApplied;
        private int heartWithdrawsRejected;
        private int heartWithdrawsSent;
        private bool heartWritingNative;

        // EtgMultiplayerPlugin.ParticipantIdentity.cs
        private float contentDeferralLogTimer;
        /// <summary>
        /// The fingerprint is a uint that starts at 0, and contentFingerprintReady starts false.
        /// </summary>
        private uint contentFingerprint;
        private string contentFingerprintDetail;
        private string contentFingerprintError;
        private bool contentFingerprintReady;
        private bool contentGateReadyLogged;
        private bool contentHelloHeld;
        private int contentManifestDeferred;
        private int contentManifestHeldBack;
        private int contentManifestMatches;
        private bool contentPrewarmFailureLogged;
        private bool contentPrewarmRan;
        private float contentPrewarmTimer;
        /// <summary>
        /// One OriginBindingTable is created with each plugin instance.
        /// </summary>
        private OriginBindingTable originBindings = new OriginBindingTable();
        private int protocolMismatchRejects;

        // EtgMultiplayerPlugin.Jammed.Mirror.cs
        private string keyConflictNotice;
        private GUIStyle keyConflictNoticeStyle;
        private float keyConflictNoticeUntil;

        // EtgMultiplayerPlugin.Magnificence.cs
        private byte[] magnificenceAcceptedLedger = new byte[4];
        /// <summary>
        /// magnificenceAcceptedLedger and magnificenceAcceptedSum both have length 4. Their entries
        /// start at 0, with the ledger values limited to the byte range 0 to 255.
        /// </summary>
        private float[] magnificenceAcceptedSum = new float[4];
        /// <summary>
        /// A byte epoch holds values from 0 to 255, and incrementing it in unchecked arithmetic
        /// turns 255 into 0.
        /// </summary>
        private byte magnificenceAdoptedEpoch;
        private int magnificenceBroadcastSkips;
        private float magnificenceBroadcastTimer;
        private int magnificenceCurrentReads;
        private int magnificenceDowngradeChecks;
        private float magnificenceDowngradeLastM;
        private int magnificenceDowngrades;
        private int magnificenceFloor;
        /// <summary>
        /// magnificenceFloorField and magnificencePermanentField are static reflection handles
        /// shared by all instances. They stay null until assigned.
        /// </summary>
        private static FieldInfo magnificenceFloorField;
        private float magnificenceGenerated;
        private bool magnificenceHaveState;
        private float magnificenceItem;
        private int magnificenceLedgerResets;
        private int magnificenceLocalLastPickupId;
        private byte magnificenceLocalLedger;
        private int magnificenceLocalPickups;
        private int magnificenceLocalSeq;
        /// <summary>
        /// magnificenceLocalSum is a float with a 24-bit significand. Above 16,777,216, adding 1.0
        /// no longer changes its value, so small additions to a large sum are lost.
        /// </summary>
        private float magnificenceLocalSum;
        private int magnificenceLogged;
        private int magnificenceNativeAdds;
        private float magnificenceNativeAddTotal;
        private static FieldInfo magnificencePermanentField;
        private int magnificencePickupReports;
        private int magnificencePickupReportsRejected;
        private uint magnificencePickupsApplied;
        private int magnificencePickupsIgnored;
        private int magnificenceReportedFloor;
        private float magnificenceReportTimer;
        private string magnificenceResetReason;
        private int magnificenceResets;
        private uint magnificenceRevision;
        private bool magnificenceRunActive;
        /// <summary>
        /// magnificenceRunEpoch is a byte, but magnificenceSeenEpoch is a uint. Storing the uint
        /// into the byte needs an explicit cast that keeps only the low 8 bits, so 256 becomes 0.
        /// </summary>
        private byte magnificenceRunEpoch;
        private uint magnificenceSeenEpoch;
        private int magnificenceStateApplies;
        private bool magnificenceStateDirty;
        private int magnificenceStateReceives;
        private int magnificenceStateSends;

        // EtgMultiplayerPlugin.EnemyChildAnimAndGhostTick.cs
        private Dictionary<string, float> chestCarryLogLast = new Dictionary<string, float>();
        private int chestCarryLogSuppressed;

        // EtgMultiplayerPlugin.SendPathAndPing.cs
        private int untoleratedDropEscalations;

        // EtgMultiplayerPlugin.Npc.ResponsesAndRewardOrigin.cs
        private List<NpcResponse> npcResponseTickSnapshot = new List<NpcResponse>();
        private int npcRewardOriginLogs;
        private bool npcRewardOriginReady;
        private int npcRewardOriginSequence;
        /// <summary>
        /// These three spawn fields are static, so they are shared by every plugin instance and by
        /// static code. Each one starts at its type's default value.
        /// </summary>
        private static NpcSpawnFrame npcSpawnFrame;
        private static NpcSpawnInternal npcSpawnInternal;
        private static NpcRewardOrigin npcSpawnPending;
        private bool tickingNpcResponses;

        // EtgMultiplayerPlugin.PickupHighlightAndDrops.cs
        private Queue<KeyValuePair<int, PickupOutcome>> deferredPickupOutcomes = new Queue<KeyValuePair<int, PickupOutcome>>();
        private int dropGateLogCount;
        private int personalLootBackfilled;
        /// <summary>
        /// The highlight totals stored as long do not wrap at 2,147,483,647, but the int highlight
        /// tallies beside them can.
        /// </summary>
        private long pickupHighlightApplied;
        private int pickupHighlightCreated;
        private int pickupHighlightForeign;
        private long pickupHighlightLeftNative;
        private float pickupHighlightLogAt;
        private int pickupHighlightOffLogs;
        private int pickupHighlightOnLogs;
        private int pickupHighlightReasserted;
        private long pickupHighlightRestored;
        private int pickupOutcomeDeferPeak;
        /// <summary>
        /// Dequeue returns outcomes in the order they were enqueued. Calling Dequeue or Peek on an
        /// empty queue throws InvalidOperationException.
        /// </summary>
        private Queue<KeyValuePair<int, PickupOutcome>> pickupOutcomeRecovery = new Queue<KeyValuePair<int, PickupOutcome>>();
        private int pickupOutcomesDeferred;
        private int pickupOutcomeWaits;
        private int thrownGroundedLogCount;

        // EtgMultiplayerPlugin.Pickups.SharedOutcomes.cs
        private Dictionary<Guid, DropReceiptWindow> dropReceiptWindows = new Dictionary<Guid, DropReceiptWindow>();
        private HashSet<int> pickupDefinitionsLogged = new HashSet<int>();
        private float pickupDiagAt;
        private int pickupOutcomeCursor;
        private bool pickupOutcomeRecoveryTurn;
        private int pickupOutcomeScene;
        private int pickupOutcomeWaitPeak;
        private float pickupSnapshotTimer;
        /// <summary>
        /// Each int key maps to one PickupWait, and assigning through the indexer overwrites any
        /// earlier wait for that key.
        /// </summary>
        private Dictionary<int, PickupWait> pickupSpawnRetryAt = new Dictionary<int, PickupWait>();
        private List<NetPickup> scratchPickupSnapshot = new List<NetPickup>();
        private Dictionary<int, byte[]> sellPickupRemovals = new Dictionary<int, byte[]>();

        // EtgMultiplayerPlugin.Pickups.StateEncode.cs
        private HashSet<int> pickupHighlightSeenIds = new HashSet<int>();
        private int pickupSpawnCursor;
        private HashSet<int> pickupSpawnFailuresLogged = new HashSet<int>();
        /// <summary>
        /// This list can hold the same int key more than once and keeps insertion order, unlike the
        /// sellPickupRemovals dictionary, which has one entry per key.
        /// </summary>
        private List<KeyValuePair<int, byte[]>> scratchPickupSpawns = new List<KeyValuePair<int, byte[]>>();

        // EtgMultiplayerPlugin.Recovery.ClientPersistence.cs
        private Guid failedIncomeJournalBranch;
        /// <summary>
        /// The failed journal bytes stay null until assigned.
        /// </summary>
        private byte[] failedIncomeJournalBytes;
        private float incomePersistAt;
        private int incomePersistAttempts;
        private bool incomePersistPending;
        private RecoveryFileWriter.Write incomeRecoveryWrite;

        // EtgMultiplayerPlugin.Settlement.DrawAndSellControl.cs
        private Dictionary<int, SellPickupPresentation> sellPickupPresentations = new Dictionary<int, SellPickupPresentation>();
        /// <summary>
        /// The presentation, delivery and replay maps are separate dictionaries keyed by int.
        /// Removing a key from one does not touch the others.
        /// </summary>
        private Dictionary<int, SellPitDelivery> sellPitDeliveries = new Dictionary<int, SellPitDelivery>();
        private Dictionary<int, SellPitReplay> sellPitReplays = new Dictionary<int, SellPitReplay>();

        // EtgMultiplayerPlugin.SellPitAndSequentialPast.cs
        private List<int> sellPickupRetired = new List<int>();
        /// <summary>
        /// Each applied value is a byte, so it stays within 0 to 255.
        /// </summary>
        private Dictionary<int, byte> sellPitApplied = new Dictionary<int, byte>();

        // EtgMultiplayerPlugin.WeaponDescriptors.cs
        private int descriptorAccepted;
        private int descriptorCollectionUnresolved;
        private int descriptorHashMismatch;
        /// <summary>
        /// The last refusal text is null until assigned.
        /// </summary>
        private string descriptorLastRefusal;
        private int descriptorRefused;
        private int descriptorRequestsAnswered;
        private int descriptorRequestsSent;
        private float descriptorResendAt;
        private int descriptorStale;

        // EtgMultiplayerPlugin.RemoteGun.Visuals.cs
        private int descriptorDrawnFromHash;
        private int descriptorGated;

        // EtgMultiplayerPlugin.ClientWorldPacketsAndCatalog.cs
        private int catalogBroadcastChunks;
        /// <summary>
        /// The catalog broadcast cursor is an int that starts at 0, and catalogBroadcastPending
        /// starts false.
        /// </summary>
        private int catalogBroadcastCursor;
        private int catalogBroadcastDeferred;
        private bool catalogBroadcastPending;
        private int catalogBroadcastSkipped;
        private int terminalDescriptorCatalogMisses;
        private int terminalDescriptorRejects;
        private int terminalDescriptorReplies;
        private int terminalDescriptorsReceived;
        private int terminalReserveRefusals;

        // EtgMultiplayerPlugin.WorldLoot.SecretRooms.cs
        private int personalBossLootCreated;
        /// <summary>
        /// personalWorldLootCreated is a plain int tally that starts at 0.
        /// </summary>
        private int personalWorldLootCreated;

        // EtgMultiplayerPlugin.Routines.NpcResumes.cs
        private static FieldInfo chestCarryChestosField;

        // Etgm.Mod.cs
        private int descriptorResolvedByHash;
    }
}
