/*
 * Holds the nested types the plugin uses to track network-synchronised game state. Most are plain
 * records for coins, income commits, door locks, drill room transitions, drop-info panels, enemy
 * beams, child animations and explosions, which other plugin code fills and reads. A few types
 * carry logic. CrestDoorOpenObserver and DrillTransitionIterator wrap a native coroutine and set
 * plugin state around each step. DevolverCollisionHooks and DeathDropScope are Harmony patch
 * holders whose prefix opens a scope, passes it on through __state, and closes it in a postfix or
 * finalizer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private sealed partial class CrestDoorOpenObserver : IEnumerator, IDisposable {
            /// <summary>
            /// Steps the wrapped native coroutine only while the crest door is still in the world
            /// and the captured snapshot still matches the live plugin: same Instance, session
            /// started, same epoch and reset serial, and same floor. The result is written onto the
            /// shared binding. started is set on the first admitted step, completed when the native
            /// routine ends and CrestDoorNativeFinished agrees, and failed on every other ending.
            /// </summary>
            public bool MoveNext() {
                if (ended) return false;
                // A vanished door ends the observer. It counts as a failure only once this
                // observer has been admitted, so a door that disappears before the first step
                // leaves the binding untouched.
                if (!CrestDoorInWorld(binding)) {
                    if (admitted) binding.failed = true;
                    ended = true;
                    return false;
                }
                // The floor is read from myFloor on a client and from hostFloorCounter on the
                // host. Any change to session, epoch, reset serial or floor since construction
                // makes the snapshot stale.
                bool current = Instance == owner
                    && owner.sessionStarted
                    && owner.sessionEpoch == epoch
                    && owner.crestDoorResetSerial == resetSerial
                    && (owner.IsClient ? owner.myFloor : owner.hostFloorCounter) == floor;
                // After admission a stale snapshot marks the binding failed but does not stop the
                // observer: execution falls through and the native routine still runs to its end.
                // The completed flag later evaluates false because failed is already set.
                if (!current) {
                    if (admitted) binding.failed = true;
                    else {
                        // Do not consume the chest's only recovery opportunity while blocked.
                        binding.queued = false;
                        // Because started and failed stay unset here, the binding can still be
                        // admitted by a later observer.
                        ended = true;
                        return false;
                    }
                }
                if (!admitted) {
                    // Admission gate: only the first observer to step a binding runs the native
                    // routine. Any later observer, or one arriving after a failure, ends without
                    // touching the native iterator.
                    if (binding.started || binding.failed) { ended = true; return false; }
                    binding.started = true;
                    admitted = true;
                }
                // The static offering scope is swapped to this observer's list for the duration of
                // the native step, so code reached from that step sees this offering. The finally
                // block restores the previous value even on exception, which lets scopes nest.
                List<CrestDoorOffering> previous = crestDoorOfferingScope;
                crestDoorOfferingScope = offering;
                try {
                    if (native.MoveNext()) return true;
                    ended = true;
                    // Completion needs both conditions: no failure recorded during any earlier
                    // step, and a positive CrestDoorNativeFinished check after the routine ends.
                    binding.completed = !binding.failed && CrestDoorNativeFinished(binding);
                    if (!binding.completed) binding.failed = true;
                    return false;
                } catch {
                    binding.failed = true;
                    ended = true;
                    throw;
                } finally {
                    crestDoorOfferingScope = previous;
                }
            }
            /// <summary>
            /// Safe to call repeatedly, since only the first call acts. Disposing after admission
            /// but before the routine ended is treated as a failure. A native iterator that
            /// implements IDisposable is disposed too; if that throws, the admitted binding is
            /// forced to failed and not completed before the exception propagates.
            /// </summary>
            public void Dispose() {
                if (disposed) return;
                disposed = true;
                if (admitted && !ended) binding.failed = true;
                ended = true;
                IDisposable disposableNative = native as IDisposable;
                try {
                    if (disposableNative != null) disposableNative.Dispose();
                } catch {
                    if (admitted) { binding.failed = true; binding.completed = false; }
                    throw;
                }
            }
        }

        /// <summary>
        /// One coin's state, covering spawn, claim retries, attraction, personal ownership and
        /// announcement. attractSlot and personalOwnerSlot start at -1, so a new coin never
        /// defaults to player slot 0.
        /// </summary>
        private sealed class WorldCoin {
            public uint coinId;
            public ushort pickupObjectId;
            public int amount;
            public Vector2 position;
            public int floor;
            public byte phase;
            public byte collectorSlot;
            public float claimRetryAt;
            public int claimAttempts;
            public bool claimStarved;
            public int claimRejects;
            public float attractSince;
            public uint revision;
            public ulong sourceEventId;
            public uint ordinal;
            public int attractSlot = -1;
            public bool isMeta;
            public bool localCollectedMeta;
            public int personalOwnerSlot = -1;
            public float personalExpiresAt;
            public bool personalLocalNative;
            public bool personalMoverDisabled;
            public CurrencyPickup pickup;
            public bool announced;
            public Guid announcedBy;
            public uint announceToken;
            public float spawnedAt;
        }
        /// <summary>
        /// A coin's flight toward a collector, starting at from at time start.
        /// </summary>
        private sealed class CoinFlight {
            public WorldCoin coin;
            public Vector2 from;
            public float start;
            public byte collectorSlot;
        }
        /// <summary>
        /// A pending income commit. deliveries is created with the instance and is readonly, so it
        /// is never null and is only emptied or filled in place.
        /// </summary>
        private sealed class PendingIncomeCommit {
            public ulong commitSeq;
            public long cumulativeEarned;
            public readonly List<PendingIncomeDelivery> deliveries = new List<PendingIncomeDelivery>();
            public uint coinId;
            public byte[] packet;
            public float created;
        }
        /// <summary>
        /// A locally seen coin pickup being announced. personalOwnerSlot starts at -1 so it does
        /// not default to slot 0; adoptedCoinId and adoptedRevision hold the values written back
        /// once a coin is adopted.
        /// </summary>
        private sealed class AnnouncedCoin {
            public CurrencyPickup pickup;
            public uint token;
            public ushort pickupObjectId;
            public int amount;
            public ulong sourceEventId;
            public uint ordinal;
            public int personalOwnerSlot = -1;
            public float nextAttemptAt;
            public float inactiveSince;
            public int attempts;
            public bool starved;
            public bool initialSendPending;
            public uint adoptedCoinId;
            public uint adoptedRevision;
        }
        /// <summary>
        /// Announcement receipts tied to one incarnation and floor.
        /// </summary>
        private sealed class AnnounceWindow {
            public Guid Incarnation;
            public int Floor;
            public uint ConfirmedCut;
            public bool HasConfirmedCut;
            public int LastPressureThreshold;
            public readonly Dictionary<uint, AnnounceReceipt> Active = new Dictionary<uint, AnnounceReceipt>();
            public readonly Queue<uint> InsertOrder = new Queue<uint>();
            /// <summary>
            /// Moves the window to a new incarnation and floor. It zeroes the confirmed cut and
            /// pressure threshold, and clears Active and InsertOrder together so no receipt from
            /// the old incarnation or floor survives.
            /// </summary>
            public void ResetFor(Guid incarnation, int floor) {
                Incarnation = incarnation;
                Floor = floor;
                ConfirmedCut = 0u;
                HasConfirmedCut = false;
                LastPressureThreshold = 0;
                Active.Clear();
                InsertOrder.Clear();
            }
        }
        /// <summary>
        /// Retry bookkeeping for one meta-currency claim, identified by claimId.
        /// </summary>
        private sealed class MetaClaimResend {
            public uint claimId;
            public float nextAttemptAt;
            public int attempts;
            public bool starved;
            public Vector2 at;
        }
        /// <summary>
        /// A coin-removal packet resent at nextAt until the time until, counting sends.
        /// </summary>
        private sealed class CoinRemoveResend {
            public byte[] packet;
            public float nextAt;
            public float until;
            public int sends;
        }
        /// <summary>
        /// A personal coin credit held with its encoded packet for retry; attempts and nextRetryAt
        /// drive the backoff.
        /// </summary>
        private sealed class PendingPersonalCoinCredit {
            public Guid branch;
            public uint coinId;
            public uint revision;
            public int ownerSlot;
            public int amount;
            public Guid incarnation;
            public byte[] packet;
            public float nextRetryAt;
            public int attempts;
        }
        /// <summary>
        /// Adapter that binds one domain string to the plugin. Each IRecoveryDomainProvider call is
        /// forwarded to the plugin with that domain, so one plugin can serve several income domains
        /// through separate providers.
        /// </summary>
        private sealed class IncomeDomainProvider : IRecoveryDomainProvider {
            readonly EtgMultiplayerPlugin plugin;
            readonly string domain;
            public IncomeDomainProvider(EtgMultiplayerPlugin plugin, string domain) {
                this.plugin = plugin;
                this.domain = domain;
            }
            public string Domain { get { return domain; } }
            public bool IsReady(RecoveryBaseline baseline) {
                return plugin.IncomeDomainReady(domain, baseline);
            }
            public void OnRecoveryCancelled(string reason) {
                plugin.OnIncomeRecoveryCancelled(domain, reason);
            }
        }
        /// <summary>
        /// Curse pot state: wire holds the synchronised environment state, and reportAt schedules
        /// the report that sets reported.
        /// </summary>
        private sealed class CursePotState {
            public EnvironmentState wire;
            public byte occupiedSlots;
            public bool reported;
            public bool localActive;
            public float reportAt;
        }
        /// <summary>
        /// A dagger sprite source, keyed by id under its owner.
        /// </summary>
        private sealed class DaggerSource {
            public uint id;
            public byte kind;
            public tk2dSlicedSprite sprite;
        }
        /// <summary>
        /// Per-actor dagger tracking. sentAt and visibleAt start at -1000 so any time comparison
        /// against them counts as long past on first use.
        /// </summary>
        private sealed class DaggerOwner {
            public AIActor actor;
            public uint nextId;
            public float sentAt = -1000f;
            public float visibleAt = -1000f;
            public readonly List<DaggerSource> sources = new List<DaggerSource>();
        }
        /// <summary>
        /// A dagger sprite template. valid starts true, and collections caches sprite collection
        /// data by uint key.
        /// </summary>
        private sealed class DaggerTemplate {
            public tk2dSlicedSprite source;
            public bool valid = true;
            public readonly Dictionary<uint, tk2dSpriteCollectionData> collections
                = new Dictionary<uint, tk2dSpriteCollectionData>();
        }
        /// <summary>
        /// Replayed dagger visuals for one actor. Sprites and meshes are keyed by source id, and
        /// templates by kind byte.
        /// </summary>
        private sealed class DaggerView {
            public AIActor actor;
            public uint sequence;
            public readonly Dictionary<uint, tk2dSlicedSprite> sprites = new Dictionary<uint, tk2dSlicedSprite>();
            public readonly Dictionary<uint, ReplaySpriteMesh> meshes = new Dictionary<uint, ReplaySpriteMesh>();
            public readonly Dictionary<byte, DaggerTemplate> templates = new Dictionary<byte, DaggerTemplate>();
        }
        /// <summary>
        /// A death animation replay: the body object and the coroutine driving it.
        /// </summary>
        private sealed class EnemyDeathPlayback {
            public GameObject body;
            public IEnumerator routine;
        }
        private sealed class DeathSummaryCell {
            public int slot;
            public tk2dBaseSprite sprite;
        }
        /// <summary>
        /// Links a demon face controller to its dungeon under an integer id.
        /// </summary>
        private sealed class DemonFaceWaterBinding {
            internal DemonFaceController Face;
            internal Dungeon Dungeon;
            internal int Id;
        }
        /// <summary>
        /// Capture state for one demon wall death. sentSequence and attemptedSequence are fixed
        /// three-entry arrays, and updatedAt and encodedAt start at -1 so a fresh capture counts as
        /// never updated or encoded.
        /// </summary>
        private sealed class DemonWallDeathCapture {
            public int id;
            public GameObject root;
            public AIActor actorIdentity;
            public DemonWallDeathSampler sampler;
            public DemonWallDeathSampler.Frame frame;
            public uint sequence;
            public bool closed;
            public DemonWallDeathResources resources;
            public Func<int, DemonWallDeathSampler.SpriteState, uint> materialKey;
            public byte[] packet;
            public uint encodedSequence;
            public float updatedAt = -1f;
            public float encodedAt = -1f;
            public readonly uint[] sentSequence = new uint[3];
            public readonly uint[] attemptedSequence = new uint[3];
        }
        /// <summary>
        /// Receiver side of a demon wall death stream; Drawn is the last sequence drawn into View.
        /// </summary>
        private sealed class DemonWallDeathStream {
            public bool Terminal;
            public bool Closed;
            public AIActor Actor;
            public RoomHandler Room;
            public DemonWallDeathResources Resources;
            public DemonWallDeathVisual View;
            public uint Drawn;
        }
        /// <summary>
        /// One devolver hit, holding its packet, the pending enemy hit, the target identities and
        /// the freeze effects.
        /// </summary>
        private sealed class DevolverHit {
            public int id;
            public byte[] packet;
            public PendingEnemyHit pending;
            public List<Guid> targets;
            public List<FreezeHitAction> effects;
        }
        /// <summary>
        /// A devolver collision scope. previous links to the enclosing scope, so active scopes form
        /// a stack, and hits gathers the hits recorded while this scope is open.
        /// </summary>
        private sealed class DevolverScope {
            public Projectile projectile;
            public bool beam;
            public DevolverScope previous;
            public readonly List<DevolverHit> hits = new List<DevolverHit>();
        }
        /// <summary>
        /// Harmony patch holder for devolver collisions. The prefix opens a non-beam scope through
        /// BeginDevolverScope and carries it in __state; when no plugin Instance exists, __state
        /// keeps its default. The transpiler delegates to the plugin's static DevolverTranspiler.
        /// </summary>
        private static class DevolverCollisionHooks {
            public static void DevolverProjectilePrefix(Projectile __instance,
                                                        ref object __state) {
                if (Instance != null)
                    __state = Instance.BeginDevolverScope(__instance, false, true);
            }
            public static IEnumerable<CodeInstruction> DevolverTranspiler(IEnumerable<CodeInstruction> instructions,
                                                                          MethodBase original) {
                return EtgMultiplayerPlugin.DevolverTranspiler(instructions, original);
            }
            /// <summary>
            /// Closes the scope whether or not the patched method threw. Returning __exception
            /// unchanged lets Harmony rethrow the original exception instead of swallowing it.
            /// </summary>
            public static Exception Finalizer(object __state, Exception __exception) {
                DevolverScopeFinalizer(__state);
                return __exception;
            }
        }
        /// <summary>
        /// A door lock request awaiting an answer. reservedKey holds the consumables reference for
        /// the key reserved for it.
        /// </summary>
        private sealed class PendingDoorLockRequest {
            public uint txn;
            public int id;
            public byte doorClass;
            public byte lockMode;
            public byte want;
            public Vector2 position;
            public float firstSentAt;
            public float nextRetryAt;
            public int attempts;
            public PlayerConsumables reservedKey;
        }
        /// <summary>
        /// Door lock state kept for resend, with a per-entry backoff and an expiry time.
        /// </summary>
        private sealed class PendingDoorLockState {
            public int id;
            public int floor;
            public uint txn;
            public uint epoch;
            public byte doorClass;
            public byte lockMode;
            public byte state;
            public byte unlockedBy;
            public byte revision;
            public Vector2 position;
            public float nextAttemptAt;
            public float expiresAt;
            public float backoff;
        }
        /// <summary>
        /// A received door lock change queued for apply, with its source peer, ledger, epoch and
        /// floor.
        /// </summary>
        private sealed class PendingDoorLockApply {
            public uint txn;
            public int id;
            public byte doorClass;
            public byte lockMode;
            public byte want;
            public int slot;
            public Vector2 position;
            public PeerHandle source;
            public EnvironmentTransactionLedger ledger;
            public uint epoch;
            public int floor;
            public float receivedAt;
        }
        /// <summary>
        /// Synchronised state for a door mimic boss scene. The sequences track the last received
        /// and last applied frame; blockerVariant starts at -1.
        /// </summary>
        private sealed class DoorLordScene {
            public int enemy;
            public AIActor actor;
            public BossDoorMimicIntroDoer intro;
            public DungeonDoorController door;
            public DungeonDoorSubsidiaryBlocker blocker;
            public GameObject blockerInstance;
            public ushort ordinal;
            public uint lastSequence;
            public uint appliedSequence;
            public bool hasFrame;
            public bool hasBlockerFrame;
            public bool blockerUnsealed;
            public bool introRunning;
            public float nextSampleAt;
            public float nextDoorLookupAt;
            public int roomX;
            public int roomY;
            public DoorLordSceneWire.Frame frame;
            public int blockerVariant = -1;
        }
        /// <summary>
        /// Host-side capture of the dragon intro. generation is an untyped token compared against
        /// the current one.
        /// </summary>
        private sealed class DragunIntroCapture {
            public int id;
            public int floor;
            public object generation;
            public float sendAt;
            public bool closed;
            public AIActor actor;
            public readonly DragunIntroSampler sampler;
            public readonly DragunIntroResources resources;
            public DragunIntroWire.Frame frame;
            /// <summary>
            /// The sampler is built from the resources' declared particles, or from null when no
            /// resources are given, so a capture can exist without resources.
            /// </summary>
            public DragunIntroCapture(DragunIntroResources resources) {
                this.resources = resources;
                sampler = new DragunIntroSampler(resources == null ? null : resources.DeclaredParticles);
            }
        }
        /// <summary>
        /// Receiver side of the dragon intro. FreshUntil bounds how long Frame counts as current,
        /// and LastDrawnSequence stops a frame being redrawn.
        /// </summary>
        private sealed class DragunIntroStream {
            public DragunIntroWire.Assembler Assembler;
            public DragunIntroWire.Frame Frame;
            public float FreshUntil;
            public bool Closed;
            public DragunIntroVisual View;
            public RoomHandler Room;
            public Dungeon World;
            public AIActor Actor;
            public uint LastDrawnSequence;
        }
        /// <summary>
        /// One player in a drill transition: original and current position, plus whether a return
        /// move is still owed.
        /// </summary>
        private sealed class DrillParticipant {
            public Guid Identity;
            public Vector2 OriginalPosition;
            public Vector2 Position;
            public DrillParticipantState State;
            public bool ReturnPending;
        }
        /// <summary>
        /// Shared state for one drill room transition. Every iterator wrapping the same transition
        /// points at this object, and the lists record moved transforms, participants by slot, and
        /// child coroutines.
        /// </summary>
        private sealed class DrillTransitionContext {
            public PaydayDrillItem Item;
            public RoomHandler Source;
            public RoomHandler Target;
            public Dungeon Dungeon;
            public Chest Chest;
            public int ChestId;
            public Vector2 OriginalChestPosition;
            public Transform OriginalChestParent;
            public bool ParticipantsInTarget;
            public bool LocalParticipating;
            public bool LocalEntered;
            public bool LocalShrink;
            public bool LocalCameraHeld;
            public bool Detached;
            public bool Completed;
            public bool RemoteRequested;
            public GameObject DrillVfx;
            public DrillRoomEvent? LastChestState;
            public DrillRoomOperation Operation;
            public readonly List<Transform> MovedObjects = new List<Transform>();
            public readonly Dictionary<int, DrillParticipant> Participants = new Dictionary<int, DrillParticipant>();
            public readonly List<KeyValuePair<MonoBehaviour, Coroutine>> ChildCoroutines
                = new List<KeyValuePair<MonoBehaviour, Coroutine>>();
        }
        /// <summary>
        /// Wraps a drill transition coroutine. On each step it publishes its context as the
        /// plugin's active drill transition, and cleans up the plugin registries once the root
        /// routine ends or is disposed.
        /// </summary>
        private sealed class DrillTransitionIterator : IEnumerator, IDisposable {
            readonly EtgMultiplayerPlugin plugin;
            public readonly DrillTransitionContext context;
            readonly IEnumerator inner;
            public bool OwnsItem;
            readonly bool root;
            bool disposed;
            public DrillTransitionIterator(EtgMultiplayerPlugin plugin, DrillTransitionContext context,
                                           IEnumerator inner, bool root = true) {
                this.plugin = plugin;
                this.context = context;
                this.inner = inner;
                this.root = root;
            }
            public object Current {
                get {
                    // Nested IEnumerator yields are wrapped in non-root iterators that share the
                    // context, so nested routines also see the active transition. Each read of
                    // Current builds a new wrapper.
                    IEnumerator nested = inner.Current as IEnumerator;
                    if (nested != null) return new DrillTransitionIterator(plugin, context, nested, false);
                    return inner.Current;
                }
            }
            public bool MoveNext() {
                DrillTransitionContext previous = plugin.activeDrillTransition;
                // A detached context publishes null, so code running during the step sees no
                // active transition. The finally block restores whatever was active before, which
                // keeps nested wrappers correct.
                plugin.activeDrillTransition = context.Detached ? null : context;
                try {
                    bool more = inner.MoveNext();
                    // Only the root wrapper publishes progress, once per step, and only while
                    // attached with a target room set.
                    if (root && !context.Detached && context.Target != null)
                        plugin.PublishDrillRoomEvent(DrillRoomOperation.Progress, context, 0,
                            default(Guid), default(Vector2));
                    // Disposing on exhaustion runs the cleanup even if the caller never disposes
                    // the iterator.
                    if (!more) Dispose();
                    return more;
                } finally {
                    plugin.activeDrillTransition = previous;
                }
            }
            public void Reset() { inner.Reset(); }
            /// <summary>
            /// Safe to call repeatedly. Only the root removes itself from drillTransitions and the
            /// target from drillHostRooms, so nested wrappers leave the registries alone. The
            /// item's game object is destroyed only when OwnsItem is set.
            /// </summary>
            public void Dispose() {
                if (disposed) return;
                disposed = true;
                IDisposable disposableInner = inner as IDisposable;
                if (disposableInner != null) disposableInner.Dispose();
                if (root) plugin.drillTransitions.Remove(this);
                if (root && context.Target != null) plugin.drillHostRooms.Remove(context.Target);
                if (OwnsItem) UnityEngine.Object.Destroy(context.Item.gameObject);
            }
        }
        /// <summary>
        /// One row of the drop-info panel. Text fields start as empty strings, not null, and
        /// nameWidth starts at -1.
        /// </summary>
        private sealed class DropInfoRow {
            public int pickupId;
            public PickupObject pickup;
            public tk2dSpriteCollectionData collection;
            public int spriteId;
            public float distance;
            public string name = "";
            public string quality = "";
            public string type = "";
            public Color qualityColor = Color.white;
            public string stats = "";
            public string synergy = "";
            public string description = "";
            public string note = "";
            public string itemNote = "";
            public string shareHint = "";
            public string fullName = "";
            public float nameWidth = -1f;
        }
        /// <summary>
        /// Screen rectangle of one header badge in the drop-info panel.
        /// </summary>
        private sealed class DropInfoHeaderBadgeRect {
            public float x;
            public float y;
            public float width;
            public float height;
            public DropInfoBadge badge;
        }
        /// <summary>
        /// One stats row. When fullSpan is set the row spans the whole width; otherwise it holds a
        /// left and right item.
        /// </summary>
        private sealed class DropInfoStatRowLayout {
            public float y;
            public float height;
            public bool fullSpan;
            public DropInfoStatItem left;
            public DropInfoStatItem right;
        }
        private sealed class DropInfoSynergyRowLayout {
            public float y;
            public float height;
            public float nameHeight;
            public float needsHeight;
            public DropInfoSynergyItem item;
        }
        /// <summary>
        /// Cached drop-info panel layout. The width and scale it was built for start at -1, so a
        /// fresh layout never fits.
        /// </summary>
        private sealed class DropInfoVisualLayout {
            public float width = -1f;
            public float scale = -1f;
            public float totalHeight;
            public float summaryY;
            public float summaryHeight;
            public float summaryTextHeight;
            public float statsSectionY;
            public float statsHeaderHeight;
            public float primaryCardY;
            public float primaryCardHeight;
            public float secondaryGridY;
            public float secondaryGridHeight;
            public float synergySectionY;
            public float synergyHeaderHeight;
            public float synergyMoreY;
            public float synergyMoreHeight;
            public float fullEntrySectionY;
            public float fullEntryHeaderHeight;
            public float fullEntryTextY;
            public float fullEntryTextHeight;
            public float notesY;
            public float ownerNoteHeight;
            public float itemNoteHeight;
            public List<DropInfoStatRowLayout> primaryRows = new List<DropInfoStatRowLayout>();
            public List<DropInfoStatRowLayout> secondaryRows = new List<DropInfoStatRowLayout>();
            public List<DropInfoSynergyRowLayout> synergyRows = new List<DropInfoSynergyRowLayout>();
            /// <summary>
            /// Reuse test with tolerances. Width 300 fits a content width of 300.4 but not 300.6,
            /// and the scale must match within 0.001. The -1 defaults fail for any content width of
            /// zero or more.
            /// </summary>
            public bool Fits(float contentWidth, float hudScale) {
                return Mathf.Abs(width - contentWidth) < 0.5f && Mathf.Abs(scale - hudScale) < 0.001f;
            }
        }
        /// <summary>
        /// Localised drop-info strings loaded by serialisation. Every field starts empty rather
        /// than null, so a document missing entries still yields usable defaults.
        /// </summary>
        [Serializable]
        private sealed class DropInfoTextDocument {
            public int version;
            public string title = "", qualityLabel = "", styleLabel = "", styleSeparator = "";
            public string cycleHint = "", ellipsis = "";
            public string[] qualityKeys = new string[0], qualityTexts = new string[0];
            public string[] styleKeys = new string[0], styleTexts = new string[0];
            public string ownerPendingShare = "", ownerMineShared = "";
            public string ownerSharedAnyone = "", ownerTeammate = "", ownerMine = "";
            public string[] labels = new string[0];
            public string[] classKeys = new string[0], classTexts = new string[0];
            public string[] currencyKeys = new string[0], currencyTexts = new string[0];
            public string[] noteKeys = new string[0], noteTexts = new string[0];
        }
        /// <summary>
        /// Blank effect settings for one source slot and capability revision. forceMultiplier
        /// defaults to 1, and itemNames defaults to none.
        /// </summary>
        internal sealed class BlankEffectSpec {
            public int sourceSlot = -1;
            public uint capabilityRevision;
            public int itemCount;
            public readonly List<BlankModificationItem> items = new List<BlankModificationItem>();
            public float damage;
            public float damageRadius;
            public float forceMultiplier = 1f;
            public float stunTime;
            public bool reflectsEnemyBullets;
            public string itemNames = "none";
            /// <summary>
            /// One-line debug text. For example, slot 1, revision 3, two items, damage 10, radius
            /// 5, force 1, stun 0 and names a,b gives "slot=1 rev=3 items=2 damage=10 radius=5
            /// force=1 stun=0 [a,b]".
            /// </summary>
            public string Describe() {
                return "slot=" + sourceSlot + " rev=" + capabilityRevision + " items=" + itemCount
                    + " damage=" + damage + " radius=" + damageRadius + " force=" + forceMultiplier
                    + " stun=" + stunTime + " [" + itemNames + "]";
            }
        }
        /// <summary>
        /// One enemy beam slot: its last tip and angle, the spawned beam object, and createdFrame
        /// starting at -1.
        /// </summary>
        private sealed class EnemyBeamSlot {
            public bool hasTip;
            public Vector2 tip;
            public float angle;
            public uint tipId;
            public GameObject go;
            public BasicBeamController beam;
            public int createdFrame = -1;
        }
        /// <summary>
        /// Hold window for one enemy's beam attack. Times are kept both as game seconds and as UTC
        /// ticks. Shooters, slots and slotEverUsed are fixed four-entry arrays indexed by slot, and
        /// the int fields are counters.
        /// </summary>
        private sealed class EnemyBeamHold {
            public int enemyId;
            public AIActor actor;
            public Projectile beamPrefab;
            public float firingTime;
            public long firingTimeTicks;
            public float tailPadSeconds;
            public long tailPadTicks;
            public int defaultTemplate;
            public int epoch;
            public bool armed;
            public bool authorityObserved;
            public long armUtc;
            public float scaledAtArm;
            public float realtimeAtArm;
            public long windowStartUtc;
            public long windowEndUtc;
            public long hardEndUtc;
            public bool hasLastTip;
            public long lastTipUtc;
            public bool lastTipSeen;
            public long lastEndUtc;
            public int tips;
            public int assigns;
            public int created;
            public int createdSlots;
            public int ceased;
            public int forced;
            public int live;
            public int maxLive;
            public int litFrames;
            public int aimLogs;
            public int skipLogs;
            public int rejectLogs;
            public int slotCoverage;
            public int rejOwner;
            public int rejKind;
            public int rejTemplate;
            public int rejVelocity;
            public int rejDistance;
            public AIBeamShooter[] shooters = new AIBeamShooter[4];
            public EnemyBeamSlot[] slots = new EnemyBeamSlot[4];
            public List<int> acceptedTemplates = new List<int>();
            public bool[] slotEverUsed = new bool[4];
        }
        /// <summary>
        /// Replayed eye animation for one child actor; seq is the last sequence applied.
        /// </summary>
        private sealed class ChildAnimationView {
            public AIActor actor;
            public tk2dSpriteAnimator eyes;
            public tk2dBaseSprite eyesSprite;
            public uint seq;
        }
        /// <summary>
        /// A child animation record buffered until expiresAt.
        /// </summary>
        private sealed class PendingChildAnimation {
            public EnemyChildAnimationWire.Record @record;
            public float expiresAt;
        }
        /// <summary>
        /// The last applied child animation record; clipResolved records whether clipName was
        /// found.
        /// </summary>
        public sealed class AppliedChildAnimation {
            public ushort id;
            public byte slot;
            public byte flags;
            public string clipName;
            public ushort frame;
            public float x;
            public float y;
            public float rotZ;
            public float scaleX;
            public float scaleY;
            public uint seq;
            public float wall;
            public bool clipResolved;
        }
        /// <summary>
        /// Child slot lookup for one enemy guid: paths and hashes per slot, an excluded entry, and
        /// retryAt for the next lookup.
        /// </summary>
        private sealed class EnemyChildSlotTable {
            public string guid;
            public string[] paths;
            public uint[] hashes;
            public string excluded;
            public float retryAt;
        }
        /// <summary>
        /// Sender and receiver state for one child sprite slot. The short fields hold the packed
        /// pose; the material fields keep the original emissive setup and material mode so they can
        /// be put back.
        /// </summary>
        private sealed class EnemyChildSlot {
            public Transform transform;
            public tk2dSpriteAnimator animator;
            public tk2dBaseSprite sprite;
            public bool bound;
            public bool primed;
            public uint seq;
            public int sentFrame;
            public uint clipHash;
            public ushort clipIndex;
            public tk2dSpriteAnimationClip lastClip;
            public tk2dSpriteAnimationClip[] lastClips;
            public string lastClipName;
            public uint lastClipHash;
            public ushort lastClipIndex;
            public float clipFps;
            public float height;
            public float emissivePower;
            public Material emissiveMaterial;
            public Material emissiveBaseline;
            public tk2dBaseSprite.SpriteMaterialOverrideMode originalMaterialMode;
            public byte sentFrameIndex;
            public byte frame;
            public byte generation;
            public byte observedGeneration;
            public uint observedClipHash;
            public int observedFrame;
            public bool observedPlaying;
            public byte flags;
            public short x;
            public short y;
            public short z;
            public short rotation;
            public short scaleX;
            public short scaleY;
            public float nudgeAt;
        }
        /// <summary>
        /// All child slots of one actor, plus its shadow sprite and animator; seenFrame is the
        /// frame it was last seen.
        /// </summary>
        private sealed class EnemyChildEntity {
            public AIActor actor;
            public EnemyChildSlotTable table;
            public EnemyChildSlot[] slots;
            public int seenFrame;
            public tk2dBaseSprite shadowSprite;
            public tk2dSpriteAnimator shadowAnimator;
        }
        /// <summary>
        /// A child animator record buffered until expiresAt.
        /// </summary>
        private sealed class EnemyChildPending {
            public EnemyChildAnimatorWire.Record @record;
            public float expiresAt;
        }
        /// <summary>
        /// Replayed child VFX and spark transforms for one actor, each with its own sequence.
        /// </summary>
        private sealed class ChildPoseView {
            public AIActor actor;
            public Transform vfx;
            public Transform spark;
            public tk2dSpriteAnimator vfxAnimator;
            public tk2dBaseSprite vfxSprite;
            public MonoBehaviour sparkDoer;
            public uint vfxSeq;
            public uint sparkSeq;
        }
        /// <summary>
        /// The last applied child pose record; clipResolved records whether clipHash was found.
        /// </summary>
        public sealed class AppliedChildPose {
            public ushort id;
            public uint childHash;
            public uint clipHash;
            public ushort frame;
            public short x;
            public short y;
            public byte flags;
            public uint seq;
            public float wall;
            public bool clipResolved;
        }
        /// <summary>
        /// Harmony patch holder that brackets debris launches and bone spawns with a debris
        /// capture. Both prefixes act only on the host with the hooks ready and a non-null
        /// instance; only then do they store the plugin in __state, so the postfix ends a capture
        /// only when the prefix began one.
        /// </summary>
        private static class DeathDropScope {
            public static void LauncherPrefix(ExplosionDebrisLauncher __instance, out EtgMultiplayerPlugin __state) {
                __state = null;
                EtgMultiplayerPlugin p = Instance;
                if (p == null || !p.hosting || !deathDropHooksReady || __instance == null) return;
                // Optional trace of launch entry with frame count and clock, for death-drop
                // diagnostics.
                if (p.CanTraceDeathDrop())
                    p.DeathDropTrace("launch-enter component=" + __instance.gameObject.name
                        + " hframe=" + Time.frameCount + " tc=" + DeathDropClock());
                __state = p;
                p.BeginDebrisCapture();
            }
            public static void LauncherPostfix(ExplosionDebrisLauncher __instance, ref EtgMultiplayerPlugin __state) {
                // Clears its copy of __state before ending the capture.
                EtgMultiplayerPlugin p = __state;
                __state = null;
                if (p != null) p.EndDebrisCapture(__instance);
            }
            public static void BonesPrefix(BraveBehaviour __instance, out EtgMultiplayerPlugin __state) {
                __state = null;
                EtgMultiplayerPlugin p = Instance;
                if (p == null || !p.hosting || !deathDropHooksReady || __instance == null) return;
                __state = p;
                p.BeginDebrisCapture();
            }
            public static void BonesPostfix(BraveBehaviour __instance, ref EtgMultiplayerPlugin __state) {
                EtgMultiplayerPlugin p = __state;
                __state = null;
                if (p != null) p.EndSpawnBonesCapture(__instance);
            }
            /// <summary>
            /// Lowers the capture depth by one only when it is above zero, so it never goes
            /// negative. When it reaches zero the before-id set is cleared for the next outermost
            /// capture. The exception is returned unchanged, so Harmony rethrows it.
            /// </summary>
            public static Exception Finalizer(EtgMultiplayerPlugin __state, Exception __exception) {
                if (__state != null && __state.deathDropCaptureDepth > 0) {
                    if (--__state.deathDropCaptureDepth == 0) __state.deathDropBeforeIds.Clear();
                }
                return __exception;
            }
        }
        /// <summary>
        /// An explosion frame queued for resend at next until expires.
        /// </summary>
        private sealed class ExplosionSend {
            public EnemyExplosionWire.Frame frame;
            public float next;
            public float expires;
            public float createdGameTime;
        }
        /// <summary>
        /// A replayed explosion. Its owned objects, room coordinates and expiry go together, and
        /// the sound fields hold timing and sequence for deferred playback.
        /// </summary>
        private sealed class ExplosionView {
            public GameObject go;
            public GameObject[] owned;
            public int roomX;
            public int roomY;
            public float expires;
            public ExplosionData data;
            public float soundX;
            public float soundY;
            public uint soundSequence;
            public uint soundCreatedMs;
            public uint soundSentMs;
            public uint soundAgeMs;
            public byte soundKind;
            public bool soundDefault;
            public bool soundPending;
            public int soundFrame;
        }
        /// <summary>
        /// Fade state for one keybullet enemy. The original shader, material, alphas, override flag
        /// and height are saved before changes, and misses counts missed lookups.
        /// </summary>
        private sealed class KeybulletFade {
            public AIActor actor;
            public Shader originalShader;
            public Material originalMaterial;
            public float originalAlpha = 1f;
            public bool applied;
            public float lastWrittenAlpha;
            public tk2dSprite shadow;
            public float originalShadowAlpha = 1f;
            public float lastWrittenShadowAlpha = 1f;
            public bool originalUsesOverride;
            public bool heightRaised;
            public float originalHeight;
            public int misses;
        }
        /// <summary>
        /// Cached gun orientation for an enemy, with normal and alternate vectors and hand
        /// controllers; resolved marks it as computed.
        /// </summary>
        private sealed class NativeEnemyGun {
            public bool flipped;
            public bool resolved;
            public Vector3 normal;
            public Vector3 alternate;
            public List<PlayerHandController> hands;
        }
        /// <summary>
        /// The last health values sent for an enemy, with their sequence.
        /// </summary>
        private sealed class EnemyHealthLast {
            public float current;
            public float max;
            public uint seq;
        }
        /// <summary>
        /// A health update held until the time until; mode selects how it is applied.
        /// </summary>
        private sealed class PendingEnemyHealth {
            public float current, max; public uint seq; public byte mode; public float until;
        }
        private sealed partial class EnemyHealthBatch {
            /// <summary>
            /// The number of entries currently held in ids.
            /// </summary>
            public int Count { get { return ids.Count; } }
        }
    }
}
