/*
 * Declares the nested state records the plugin keeps for multiplayer sync of active items,
 * authored audio, player impacts, companions and boss presentation; most are plain field bags that
 * other parts of the plugin fill and read. A few carry their own logic. An offset estimator turns
 * a remote millisecond stamp into a local age. A position tracker throttles how often an audio
 * emitter is re-examined and parks it once the sound engine reports nothing playing. Two key
 * structs give dictionary identity, one by object reference and one by slot plus lease numbers.
 * Boss assembly keeps one position deadline per player slot, boss child samples compare field by
 * field, and BulletKingNativeShow stores each sprite and animator once with its first-seen enabled
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Dungeonator;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Groups one spawned GameObject with the slot, item id, ordinal, guid, position, floor and
        /// lifetime that belong to it; the class has no behaviour of its own.
        /// </summary>
        private sealed class SummonedEntity
        {
            public GameObject entity;
            public int slot;
            public int itemId;
            public uint ordinal;
            public string guid;
            public Vector2 at;
            public int floor;
            public float lifetime;
        }

        /// <summary>
        /// One answer record per active-item use, holding its packet, result codes, the requested
        /// and applied points, and per-consumer bookkeeping.
        /// </summary>
        private sealed class ActiveItemAnswer
        {
            public byte[] packet;
            public byte result;
            public byte reason;
            public int itemId;
            public byte profile;
            public bool unknown;
            public byte flags;
            public Vector2 requestPoint;
            public Vector2 appliedPoint;
            public int generation;
            public bool confirmed;
            public int ownerSlot;
            public bool ownerAcked;
            public bool escapeWorldPending;
            public bool unknownAcked;
            /// <summary>
            /// HashSet ignores a duplicate add, so adding the same key to consumers or acked twice
            /// leaves one entry, while consumerIncarnations keeps one Guid per key and an indexer
            /// write replaces the previous value.
            /// </summary>
            public readonly HashSet<int> consumers = new HashSet<int>();
            public readonly HashSet<int> acked = new HashSet<int>();
            public readonly Dictionary<int, Guid> consumerIncarnations =
                new Dictionary<int, Guid>();
            public float nextResendAt;
        }

        /// <summary>
        /// A request still waiting for its answer, with the retry counters and timestamps a sender
        /// needs to schedule further attempts.
        /// </summary>
        private sealed class PendingActiveItemRequest
        {
            public int itemId;
            public uint ordinal;
            public byte profile;
            public Vector2 point;
            public byte flags;
            /// <summary>
            /// The retry spacing defaults to 0.15, and because it is a per-instance field each
            /// pending request carries its own value.
            /// </summary>
            public float retryInterval = 0.15f;
            public int attempts;
            public float nextAttemptAt;
            public float deadline;
            /// <summary>
            /// Two independent flags declared together; both start false on a new request.
            /// </summary>
            public bool waitingForOrdinal, deferred;
        }

        /// <summary>
        /// Pairs an ordinal with an until time; nothing in the class checks expiry, so whoever
        /// holds it compares until against the clock.
        /// </summary>
        private sealed class ActiveItemShieldWindow
        {
            public uint ordinal;
            public float until;
        }

        private sealed class AdrenalineRoomState
        {
            public uint Generation;
            public DodgeRollGameSpeedChallengeModifier Modifier;
            /// <summary>
            /// Maps one uint to another; following Dictionary rules, an indexer write with an
            /// existing key overwrites it, while Add with that key throws.
            /// </summary>
            public readonly Dictionary<uint, uint> RemoteAttempts = new Dictionary<uint, uint>();
            public float Gain, Cap;
            public uint LocalAttempts;
            /// <summary>
            /// Starts at 1 rather than the default 0 that Gain, Cap and the other numeric fields
            /// get.
            /// </summary>
            public float Multiplier = 1f;
        }

        private sealed class AuthoredAudioGunTenure
        {
            internal int slot;
            internal ushort gunId;
            internal long token;
            internal PlayerController player;
            internal Gun gun;
            internal string guid;
            internal string lastSwitch;
            /// <summary>
            /// Each tenure allocates two fresh objects. Plain object has no value equality, so
            /// these compare unequal by reference to those of every other tenure, which makes them
            /// usable as distinct identities in reference-compared keys such as
            /// AuthoredAudioEmitterKey.
            /// </summary>
            internal object ownerLeaseKey = new object();
            internal object emitterLeaseKey = new object();
        }

        /// <summary>
        /// Each boolean starts false and records one step of the emitter's life on its own, such as
        /// a registration attempt, success, a post attempt, a stop or an unregister; nothing in the
        /// class enforces their order.
        /// </summary>
        private sealed class AuthoredAudioPlaybackEmitter
        {
            internal GameObject gameObject;
            internal ulong ownerLease;
            internal ushort ownerId;
            internal string guid;
            internal bool registrationAttempted, registered, postAttempted;
            internal bool stopped, unregistered, playedEnemySwitchEvent;
            internal object recycleLease;
            internal byte site;
            internal bool duckLowered;
        }

        /// <summary>
        /// Holds the same lifecycle flags as the playback emitter, without the recycle lease or the
        /// enemy switch flag.
        /// </summary>
        private sealed class AuthoredAudioUplinkEmitter
        {
            internal GameObject gameObject;
            internal ulong ownerLease;
            internal ushort ownerId;
            internal string guid;
            internal byte site;
            internal bool registrationAttempted, registered, postAttempted;
            internal bool stopped, unregistered, duckLowered;
        }

        /// <summary>
        /// emitters is keyed by a ulong lease value and cleanup is a separate list, so an emitter
        /// can sit in both at once; nothing in the class removes it from one when it is added to
        /// the other.
        /// </summary>
        private sealed class AuthoredAudioUplinkLane
        {
            internal bool busy, cleaning;
            internal long failures;
            internal readonly Dictionary<ulong, AuthoredAudioUplinkEmitter> emitters =
                new Dictionary<ulong, AuthoredAudioUplinkEmitter>();
            internal readonly List<AuthoredAudioUplinkEmitter> cleanup =
                new List<AuthoredAudioUplinkEmitter>();
        }

        private sealed class PlayerImpactStream
        {
            internal uint shotId;
            internal ushort ordinal;
            internal float lastSeen;
            internal UnityEngine.Object projectile;
        }

        /// <summary>
        /// Estimates the gap between a remote millisecond clock and the local one from the smallest
        /// difference it observes, then reports how old a stamped event is relative to that
        /// baseline.
        /// </summary>
        private sealed class PlayerImpactOffsetEstimator
        {
            private int samples, offsetMs;
            private bool seeded;
            /// <summary>
            /// Only the first eight observations count. The first seeds the offset and the next
            /// seven can only lower it, after which the offset is frozen. Keeping the minimum lets
            /// the sample with the least extra delay set the baseline, so for differences 120, 95
            /// and 130 the offset becomes 95.
            /// </summary>
            internal void Observe(uint localNowMs, uint sourceMillis)
            {
                // Subtracts as uint and reinterprets the result as int so counter wraparound still
                // gives a small difference: local 5 and source 4294967290 yield 11, and a source
                // ahead of local yields a negative value instead of a huge one.
                int localMinusSource = unchecked((int)(localNowMs - sourceMillis));
                if (!seeded) { offsetMs = localMinusSource; samples = 1; seeded = true; }
                else if (samples < 8)
                {
                    if (localMinusSource < offsetMs) offsetMs = localMinusSource;
                    samples++;
                }
            }
            /// <summary>
            /// Returns false with age 0 until Observe has run at least once. Otherwise the age is
            /// the current difference minus the stored offset, so with offset 95 and a new
            /// difference of 140 the age is 45.
            /// </summary>
            internal bool TryAgeMs(uint localNowMs, uint sourceMillis, out int ageMs)
            {
                ageMs = 0;
                if (!seeded) return false;
                ageMs = unchecked((int)(localNowMs - sourceMillis)) - offsetMs;
                // A difference smaller than the baseline would give a negative age, which is
                // clamped to 0.
                if (ageMs < 0) ageMs = 0;
                return true;
            }
            /// <summary>
            /// Clears the seed, so the next Observe starts a fresh estimate instead of refining the
            /// old minimum.
            /// </summary>
            internal void Reset() { samples = offsetMs = 0; seeded = false; }
        }

        /// <summary>
        /// Per-sender receive state: a playback queue, the last ordinal seen for each shot id, the
        /// order in which shot ids arrived, and a clock offset estimate.
        /// </summary>
        private sealed class PlayerImpactReceiveSlot
        {
            internal readonly Queue<PlayerImpactPlayback> buffer =
                new Queue<PlayerImpactPlayback>();
            internal readonly Dictionary<uint, ushort> lastOrdinal =
                new Dictionary<uint, ushort>();
            internal readonly Queue<uint> shotOrder = new Queue<uint>();
            internal PlayerImpactOffsetEstimator offset = new PlayerImpactOffsetEstimator();
            internal ushort generation;
            internal bool generationKnown;
            /// <summary>
            /// Empties every collection, marks the generation unknown and resets the estimator in
            /// place, so the slot and its estimator instance are reused rather than replaced.
            /// </summary>
            internal void Reset()
            {
                buffer.Clear(); lastOrdinal.Clear(); shotOrder.Clear();
                generationKnown = false; generation = 0; offset.Reset();
            }
        }

        /// <summary>
        /// A mutable struct, so its timers survive only when Observe and Poll are called on the
        /// stored field itself. Calling them on a copy, such as a local variable or a property
        /// result, changes only the copy and leaves the stored tracker unchanged.
        /// </summary>
        private struct AuthoredAudioPositionTracker
        {
            private float nextPositionAt, nextActivityAt;
            private bool dormant;
            /// <summary>
            /// Wakes a dormant tracker and pushes the next playback check one second past now, so
            /// the next poll does not run a playback query right away.
            /// </summary>
            internal void Observe(float now) { nextActivityAt = now + 1f; dormant = false; }
            /// <summary>
            /// Returns true when the emitter's position should be sampled now. Position checks are
            /// spaced by PliPositionQueryInterval. The costlier playback query runs only once
            /// nextActivityAt has passed, and then again every PliPlaybackQueryInterval. A fresh
            /// struct has both times at 0, so its first poll queries playback at once unless
            /// Observe ran first.
            /// </summary>
            internal bool Poll(float now, GameObject emitter)
            {
                if (dormant || now < nextPositionAt) return false;
                nextPositionAt = now + PliPositionQueryInterval;
                if (now >= nextActivityAt)
                {
                    uint playing = 0;
                    // Dormancy changes only when the query returns AK_Success: a reported count of
                    // 0 parks the tracker, a nonzero count keeps it live, and a failed call leaves
                    // the previous state. Once dormant, Poll returns false until Observe is called
                    // again.
                    if (AkSoundEngine.GetPlayingIDsFromGameObject(emitter, ref playing, null) ==
                        AKRESULT.AK_Success) dormant = playing == 0;
                    nextActivityAt = now + PliPlaybackQueryInterval;
                }
                return !dormant;
            }
            /// <summary>
            /// Uses squared distance on x and y only, so z is ignored and no square root is taken;
            /// 0.0625 is 0.25 squared. For dx 0.2 and dy 0.15 the sum is 0.04 + 0.0225 = 0.0625,
            /// which counts as moved.
            /// </summary>
            internal static bool Moved(AuthoredAudioDeliveryWire.Frame frame, Vector3 position)
            {
                float dx = position.x - frame.X, dy = position.y - frame.Y;
                return dx * dx + dy * dy >= 0.0625f;
            }
        }

        /// <summary>
        /// emitters is keyed by ulong, and lifecycle is an independent first-in, first-out queue of
        /// ulong values.
        /// </summary>
        private sealed class AuthoredAudioPeerDelivery
        {
            internal Peer connection;
            internal AuthoredAudioDeliverySender sender;
            internal readonly Dictionary<ulong, AuthoredAudioTrackedEmitter> emitters =
                new Dictionary<ulong, AuthoredAudioTrackedEmitter>();
            internal readonly Queue<ulong> lifecycle = new Queue<ulong>();
        }

        /// <summary>
        /// Holds the struct tracker in a class field, so calling Poll or Observe directly on
        /// entry.position mutates the stored state in place.
        /// </summary>
        private sealed class AuthoredAudioTrackedEmitter
        {
            internal AuthoredAudioDeliveryWire.Frame frame;
            internal AuthoredAudioPositionTracker position;
            internal AuthoredAudioEnemyOwner owner;
            internal AuthoredAudioEmitterOwner emitter;
            internal byte sourceKind;
            internal AuthoredAudioGunSource gun;
            internal bool relayed;
            internal byte sourceSlot;
        }

        /// <summary>
        /// Identity is by reference: two keys are equal only when owner and emitter are the very
        /// same instances, even if their types override Equals. RuntimeHelpers.GetHashCode likewise
        /// ignores overridden hash codes and gives 0 for null. Because XOR is symmetric, swapping
        /// owner and emitter produces the same hash, but Equals still tells the two keys apart.
        /// </summary>
        private struct AuthoredAudioEmitterKey : IEquatable<AuthoredAudioEmitterKey>
        {
            internal object owner, emitter;
            public bool Equals(AuthoredAudioEmitterKey other) =>
                ReferenceEquals(owner, other.owner) && ReferenceEquals(emitter, other.emitter);
            public override bool Equals(object other) =>
                other is AuthoredAudioEmitterKey && Equals((AuthoredAudioEmitterKey)other);
            public override int GetHashCode() =>
                RuntimeHelpers.GetHashCode(owner) ^ RuntimeHelpers.GetHashCode(emitter);
        }

        private sealed class AuthoredAudioLeaseIdentity
        {
            internal ulong id;
            internal AuthoredAudioEnemyOwner owner;
            internal AuthoredAudioEmitterOwner emitter;
            internal AuthoredAudioGunSource gun;
            internal float dyingUntil;
        }

        /// <summary>
        /// A value key over a slot and two 64-bit lease numbers; two keys are equal only when all
        /// three match.
        /// </summary>
        private struct AuthoredAudioRelayKey : IEquatable<AuthoredAudioRelayKey>
        {
            internal int slot;
            internal ulong owner, emitter;
            public bool Equals(AuthoredAudioRelayKey other) =>
                slot == other.slot && owner == other.owner && emitter == other.emitter;
            public override bool Equals(object other) =>
                other is AuthoredAudioRelayKey && Equals((AuthoredAudioRelayKey)other);
            /// <summary>
            /// Each ulong is folded into 32 bits by XOR of its halves, with the high half shifted
            /// left by 1 for owner and 2 for emitter, since shift binds tighter than XOR. The slot
            /// is mixed in by multiplying by 397, and unchecked lets the multiply and casts wrap
            /// instead of throwing in a checked build.
            /// </summary>
            public override int GetHashCode() =>
                unchecked(slot * 397 ^ (int)owner ^ (int)(owner >> 32) << 1 ^
                    (int)emitter ^ (int)(emitter >> 32) << 2);
        }

        private sealed class AuthoredAudioRelayIdentity
        {
            internal ulong ownerLease, emitterLease;
            internal AuthoredAudioDeliveryWire.Frame frame;
        }

        /// <summary>
        /// Each endpoint creates its own inbox, relayed map and uplink lane, and the readonly
        /// fields keep those instances for the endpoint's whole life.
        /// </summary>
        private sealed class AuthoredAudioUplinkEndpoint
        {
            internal PeerHandle handle;
            internal Peer connection;
            internal int slot;
            internal readonly AuthoredAudioDeliveryInbox inbox =
                new AuthoredAudioDeliveryInbox();
            internal readonly Dictionary<ulong, bool> relayed = new Dictionary<ulong, bool>();
            internal readonly AuthoredAudioUplinkLane lane = new AuthoredAudioUplinkLane();
            internal ulong stalledSequence;
            internal int stalledCount;
        }

        /// <summary>
        /// Also holds its position tracker in a class field, so that tracker's state is mutated in
        /// place.
        /// </summary>
        private sealed class AuthoredAudioUplinkTracked
        {
            internal AuthoredAudioDeliveryWire.Frame frame;
            internal AuthoredAudioGunSource gun;
            internal GameObject emitter;
            internal AuthoredAudioPositionTracker position;
        }

        private sealed class BabyDragunCapture
        {
            public PlayerOrbital orbital;
            public PlayerController owner;
            public CompanionProxy remoteProxy;
            public int itemId;
            public uint companionKey;
            public byte ownerSlot;
        }

        private sealed class BabyDragunHost
        {
            public BabyDragunController controller;
            public uint instanceKey;
            public uint companionKey;
            public uint sequence;
            public int itemId;
            public int floor;
            public int roomX;
            public int roomY;
            public byte ownerSlot;
            public float nextPoseAt;
            /// <summary>
            /// Fixed at 21 entries when the host is created; readonly keeps the same array,
            /// although its elements can still be replaced.
            /// </summary>
            public readonly BabyDragunPart[] parts = new BabyDragunPart[21];
        }

        /// <summary>
        /// The sprites array and segmentCount are set independently, so nothing in the class ties
        /// their lengths together.
        /// </summary>
        private sealed class BabyDragunView
        {
            public uint instanceKey;
            public uint companionKey;
            public uint sequence;
            public int segmentCount;
            public int roomX;
            public int roomY;
            public byte ownerSlot;
            public GameObject root;
            public tk2dSprite[] sprites;
            public bool hidden;
        }

        private sealed class BashelliskDeathCapture
        {
            public int id;
            public int floor;
            public object generation;
            public AIActor actor;
            public BashelliskHeadController head;
            /// <summary>
            /// sampler and resources are readonly, so the constructor is the only place that sets
            /// them and they stay fixed for the capture's life.
            /// </summary>
            public readonly BashelliskDeathSampler sampler;
            public readonly BashelliskDeathResources resources;
            public readonly List<BashelliskSegment> segments = new List<BashelliskSegment>();
            public readonly HashSet<VFXPool> pools = new HashSet<VFXPool>();
            public readonly List<BashelliskCapturedEffect> effects = new List<BashelliskCapturedEffect>();
            public BashelliskDeathWire.Frame frame;
            public float expiresAt;
            public float sendAt;
            public bool completed;
            public int steps;
            public int effectSpawns;
            public int published;

            /// <summary>
            /// Rejects a null resources object, because the sampler's callbacks close over it. The
            /// sampler receives the declared particles and two callbacks that forward material
            /// capture back to the same resources: one takes a sprite alone and one takes a sprite
            /// and a part. The third argument is passed as true.
            /// </summary>
            public BashelliskDeathCapture(BashelliskDeathResources resources)
            {
                if (resources == null) throw new ArgumentNullException("resources");
                this.resources = resources;
                sampler = new BashelliskDeathSampler(
                    resources.DeclaredParticles,
                    sprite => resources.CaptureMaterial(sprite),
                    true,
                    (sprite, part) => resources.CaptureMaterial(sprite, part));
            }
        }

        private sealed class BashelliskCapturedEffect
        {
            public GameObject prefab;
            public GameObject instance;
        }

        private sealed class BashelliskDeathStream
        {
            public BashelliskDeathWire.Assembler assembler;
            public BashelliskDeathWire.Frame frame;
            public float expiresAt;
            /// <summary>
            /// The two flags are separate: a stream can be closed without a terminal frame having
            /// arrived, and the reverse.
            /// </summary>
            public bool closed, terminalReceived;
            public BashelliskDeathVisual view;
            public BashelliskDeathResources resources;
            public Dungeonator.RoomHandler room;
            public Dungeonator.Dungeon dungeon;
            public int applies;
        }

        private sealed class ChargeSource
        {
            public uint id;
            public byte kind;
            public tk2dSprite sprite;
            public bool pending;
        }

        private sealed class ChargeOwner
        {
            public BeholsterController controller;
            public VFXPool meduziPool, cannonEyeFlashPool, cannonEyeLoopPool, mimicIntroPool;
            public AIActor actor;
            public readonly List<ChargeSource> sources = new List<ChargeSource>();
            public uint nextId;
            /// <summary>
            /// Both times start at -1000 instead of the default 0, placing them well before a clock
            /// that starts near zero.
            /// </summary>
            public float sentAt = -1000f;
            public float visibleAt = -1000f;
            /// <summary>
            /// Holds -1 until a sprite count is stored, a value that no count can take.
            /// </summary>
            public int meduziLastSprites = -1;
        }

        private sealed class ChargeTemplate
        {
            public tk2dSprite source;
            public VFXPool pool;
            public readonly Dictionary<uint, tk2dSpriteCollectionData> collections =
                new Dictionary<uint, tk2dSpriteCollectionData>();
            public GameObject prefab;
            /// <summary>
            /// Starts true, so a template counts as valid until something clears the flag.
            /// </summary>
            public bool valid = true;
        }

        private sealed class ChargeView
        {
            public AIActor actor;
            public readonly Dictionary<uint, ReplaySpriteMesh> meshes =
                new Dictionary<uint, ReplaySpriteMesh>();
            public readonly Dictionary<uint, tk2dSprite> sprites =
                new Dictionary<uint, tk2dSprite>();
            /// <summary>
            /// Sprites and meshes are keyed by a uint id, while templates are keyed by a byte kind,
            /// matching the kind field on ChargeSource.
            /// </summary>
            public readonly Dictionary<byte, ChargeTemplate> templates =
                new Dictionary<byte, ChargeTemplate>();
            public uint sequence;
        }

        private sealed class BeholsterChildSet
        {
            public AIActor actor;
            public readonly List<tk2dBaseSprite> sources = new List<tk2dBaseSprite>();
            /// <summary>
            /// sources and paths are two parallel lists held side by side; nothing in the class
            /// enforces that they keep the same length.
            /// </summary>
            public readonly List<string> paths = new List<string>();
            public bool ready;
            public float retryAt;
            public int skipLogs;
            /// <summary>
            /// Starts at -1 instead of 0, so the default is distinguishable from any non-negative
            /// id.
            /// </summary>
            public int enemyId = -1;
        }

        private sealed class BeholsterProjectileSource
        {
            public AIActor actor;
            public Gun gun;
            public int owner;
            public Action<Projectile> observer;
        }

        private sealed class BelloBinding
        {
            public int Id;
            public BaseShopController Shop;
            public Dungeonator.RoomHandler Room;
            public TalkDoerLite Keeper;
            public bool AnimatorEnabled;
            public bool SpriteAnimatorEnabled;
            public bool PresentationOwned;
            public bool TeleportCompleted, TeleportApplied;
            public SpeculativeRigidbody Target;
            public BelloShopState PublishedState;
            public float PublishAt;
            public uint AppliedSequence;
            /// <summary>
            /// Starts at -1, so even a stored hit count of 0 differs from the initial value.
            /// </summary>
            public int PublishedHitCount = -1;
        }

        private sealed class BelloRemoteFiring
        {
            public BelloFiringFact Fact;
            public float At;
        }

        private sealed class PendingBigShotgun
        {
            internal int Enemy;
            internal BigShotgunController Controller;
            internal Transform Copy;
        }

        private sealed class LocalBigShotgunVisual
        {
            internal PlayerShotOwnerLease Owner;
            internal tk2dSprite Sprite;
            internal Material Palette;
            internal BigShotgunFrame Frame;
            internal float SampleAt;
            internal bool Started;
        }

        private sealed class RemoteBigShotgunVisual
        {
            internal PlayerShotOwnerLease Owner;
            internal PlayerShotProductionTarget Origin;
            internal uint Sequence;
            internal int Floor;
            internal bool End;
            internal GameObject Root;
            internal tk2dSprite Sprite;
            internal Material Palette;
            internal string Enemy;
        }

        private sealed class BigShotgunVisualSend
        {
            internal PlayerShotOwnerLease Owner;
            internal Peer Origin;
            internal bool Local, End;
            internal uint Sequence;
            internal int Floor;
            internal byte[] Packet;
            /// <summary>
            /// The target list is created with the send record and is readonly, so targets are
            /// added to and removed from that one list.
            /// </summary>
            internal readonly List<PlayerShotProductionTarget> Targets =
                new List<PlayerShotProductionTarget>();
        }

        private sealed class BlackHoleSource
        {
            internal uint Instance;
            internal float NextSample;
            internal bool CoreActive;
            internal bool NovaTriggered;
            internal readonly Dictionary<uint, uint> RemotePlanets = new Dictionary<uint, uint>();
        }

        private sealed class BlackHoleView
        {
            internal uint Binding;
            internal uint Sequence;
            internal bool Ended;
            internal float LastReceived;
            internal BlackHolePresentationWire.Frame Frame;
            /// <summary>
            /// Each view constructs its own visual, which is never swapped out because the field is
            /// readonly.
            /// </summary>
            internal readonly BlackHolePresentationVisual Visual =
                new BlackHolePresentationVisual();
            internal BlackHoleDoer NativeField;
            internal uint AppliedPhysicsSequence;
            internal int Planets;
            internal float NextPlanetReport;
        }

        private sealed class PendingBlankRequest
        {
            public byte[] packet;
            public uint txn;
            public float firstSentAt;
            public float nextRetryAt;
            public int attempts;
        }

        private sealed class PendingBlankReplay
        {
            public Vector2 center;
            public float radius;
            public float timeAtMaxRadius;
            public bool silent;
            public bool breaksWalls;
            public bool breaksObjects;
            public byte slot;
            public uint txn;
            public int floor;
            public uint epoch;
            public float receivedAt;
            public bool hostReplay;
            public PeerHandle source;
            public byte[] rawPacket;
            public uint originBinding;
            public ushort namespaceFloor;
            public uint connectionGeneration;
            public BlankEffectSpec capability;
        }

        private sealed class BlankRelay
        {
            public byte[] packet;
            /// <summary>
            /// A countdown of remaining sends, paired with nextSend as the time of the next one.
            /// </summary>
            public int remaining;
            public float nextSend;
        }

        private sealed class BossActorVisualState
        {
            public uint sequence;
            public bool active;
            public float nextSendAt;
            public GameObject body;
            public GameObject overhead;
            public float overheadElapsed;
            public bool overheadPlayed;
            public byte overheadPhase;
            public float overheadClipTime;
            public bool overheadDirty;
            public bool overheadOut;
            public bool actorBound;
            public GameObject sampledOverhead;
            public AIActor broActor;
            public BroController bro;
        }

        private sealed class BossAssembly
        {
            public int key;
            public Dungeonator.RoomHandler room;
            public Component selectedIntro;
            public DungeonDoorController door;
            /// <summary>
            /// landing and identities are fixed at four entries, one for each slot from 0 to 3,
            /// matching the four position deadlines below.
            /// </summary>
            public readonly Vector2[] landing = new Vector2[4];
            public readonly Guid[] identities = new Guid[4];
            public bool bound;
            public Vector2 meeting, inside;
            public byte phase, present, required, mask, acknowledgements;
            public uint sequence, token, localToken;
            public float nextAck;
            public float boardingDeadline;
            public bool introPending;
            private float hostPositionDeadline, firstPositionDeadline, secondPositionDeadline,
                thirdPositionDeadline;
            /// <summary>
            /// Maps slot 0 to the host deadline and slots 1 and 2 to their own. Every other value,
            /// including negatives and anything above 3, falls through to the third deadline, so
            /// slot 7 returns thirdPositionDeadline.
            /// </summary>
            public float PositionDeadline(int slot)
            {
                if (slot == 0) return hostPositionDeadline;
                if (slot == 1) return firstPositionDeadline;
                if (slot == 2) return secondPositionDeadline;
                return thirdPositionDeadline;
            }
            /// <summary>
            /// Uses the same mapping as PositionDeadline, so an out-of-range slot overwrites the
            /// slot 3 value.
            /// </summary>
            public void SetPositionDeadline(int slot, float deadline)
            {
                if (slot == 0) hostPositionDeadline = deadline;
                else if (slot == 1) firstPositionDeadline = deadline;
                else if (slot == 2) secondPositionDeadline = deadline;
                else thirdPositionDeadline = deadline;
            }
        }

        private struct BossChildSample
        {
            public uint key, collection, crackTexture;
            public ushort sprite;
            public byte flags, material;
            public Vector3 offset, scale;
            public float angle, height, charAmount, crackAmount;
            public Color32 tint;
            public Color crackColor;
            /// <summary>
            /// Takes the other sample by ref, so the large struct is not copied. Floats are
            /// compared with exact equality, so any change, however small, counts as different. The
            /// tint is checked channel by channel, offset on x, y and z and scale on x and y, and
            /// the crack colour comparison is left to SameBossChildColor.
            /// </summary>
            public bool SameAs(ref BossChildSample other)
            {
                return key == other.key && collection == other.collection && sprite == other.sprite
                    && flags == other.flags && material == other.material
                    && crackTexture == other.crackTexture
                    && offset.x == other.offset.x && offset.y == other.offset.y
                    && offset.z == other.offset.z && scale.x == other.scale.x
                    && scale.y == other.scale.y && angle == other.angle && height == other.height
                    && tint.r == other.tint.r && tint.g == other.tint.g
                    && tint.b == other.tint.b && tint.a == other.tint.a
                    && charAmount == other.charAmount && crackAmount == other.crackAmount
                    && SameBossChildColor(crackColor, other.crackColor);
            }
        }

        private sealed class BossChildView
        {
            public ReplaySpriteMesh mesh;
            public string path;
            public uint key;
            public tk2dBaseSprite source;
            public tk2dSprite sprite;
            public tk2dSprite[] outlines;
            public tk2dSprite outlineOwner;
            public tk2dBaseSprite[] replicaOutlineChildren;
            public Material material;
            public Material statusMaterial;
            public Material overrideColorMaterial;
            public Material overrideColorBaseline;
            public bool roarDummy;
            public Material phantomMaterial;
        }

        private sealed class BossChildren
        {
            public AIActor actor;
            public readonly Dictionary<uint, BossChildView> parts =
                new Dictionary<uint, BossChildView>();
            public readonly List<BossChildView> statusViews = new List<BossChildView>();
            public readonly Dictionary<uint, tk2dSpriteCollectionData> collections =
                new Dictionary<uint, tk2dSpriteCollectionData>();
            public readonly Dictionary<uint, Texture> crackTextures =
                new Dictionary<uint, Texture>();
            /// <summary>
            /// The last sent samples and colour are kept alongside the pending chunks, so a new
            /// sample set can be compared against what was sent.
            /// </summary>
            public BossChildSample[] sentSamples;
            public Color sentColor;
            public byte[][] sendChunks;
            public float nextSendAt;
            public bool sentHasColor;
            public bool sendPending;
            /// <summary>
            /// Starts true, so a new child set counts as valid until something clears the flag.
            /// </summary>
            public bool valid = true;
        }

        private sealed class BossChildrenFrame
        {
            /// <summary>
            /// Each frame owns its own assembler, so chunks gathered for one frame are kept
            /// separate from those of other frames.
            /// </summary>
            public readonly BossChildrenWire.Assembler assembler = new BossChildrenWire.Assembler();
            public byte[] packet;
            public uint sequence;
            public float receivedAt;
        }

        private sealed class BossChildrenRetirement
        {
            public AIActor actor;
            public BossPresentationLifetime lifetime;
            public int token;
            public IntVector2 room;
            public bool viewEnded;
        }

        private sealed class BossDialogueState
        {
            public AIActor actor;
            public string text, lastSent;
            public float showAt, nextSend;
        }
        private sealed class BossFrame
        {
            public int id;
            public byte flags;
            public byte phase;
            public byte gullExecutedPhase;
            public IntVector2 room;
            public float health, maximum;
            public Vector2 camera, spriteOffset;
            public float height, scale;

            public int introSprite, gunSprite;
            public Vector3 introPosition;
            public float introHeight;
            public Vector2 shadowPosition;
            public int shadowSprite;
            public float shadowHeight;
            public float zoomTarget, zoomCurrent;
            public bool hostManualCamera;
            public Color color;
        }

        private sealed class BossFlagProgressRecipient
        {
            public uint binding;
            public byte[] packet;
            public float nextSend;
        }

        private sealed class BossWallBinding
        {
            public BulletKingWallOpenDoer wall;
            public Dungeonator.Dungeon dungeon;
            public Dungeonator.RoomHandler room;
            public bool completed;
            public float retryAt;
        }

        private sealed class BulletKingNativeShow
        {
            public AIAnimator rootAnimator;
            public bool rootAnimatorEnabled;
            public tk2dSpriteAnimator rootSpriteAnimator;
            public bool rootSpriteAnimatorEnabled;
            public AIAnimator childAnimator;
            public bool childAnimatorEnabled;
            public bool childActive;
            public int lightsAtStart;
            public bool prepared;
            /// <summary>
            /// sprites and spriteRendererStates are index-aligned, as are animators and
            /// animatorStates; each record call adds one entry to both lists of its pair together.
            /// </summary>
            public readonly List<tk2dBaseSprite> sprites = new List<tk2dBaseSprite>();
            public readonly List<bool> spriteRendererStates = new List<bool>();
            public readonly List<tk2dSpriteAnimator> animators =
                new List<tk2dSpriteAnimator>();
            public readonly List<bool> animatorStates = new List<bool>();

            /// <summary>
            /// Skips a null sprite, one without a renderer, and one already recorded by reference,
            /// so the enabled state from the first call is kept and later calls cannot overwrite
            /// it. Unity's overloaded == also treats destroyed objects as null, and the duplicate
            /// check is a linear scan over the recorded sprites.
            /// </summary>
            public void RecordSprite(tk2dBaseSprite sprite)
            {
                if (sprite == null || sprite.renderer == null) return;
                for (int index = 0; index < sprites.Count; index++)
                    if (ReferenceEquals(sprites[index], sprite)) return;
                sprites.Add(sprite);
                spriteRendererStates.Add(sprite.renderer.enabled);
            }

            /// <summary>
            /// Applies the same first-wins rule to animators, storing animator.enabled as it was on
            /// the first call.
            /// </summary>
            public void RecordAnimator(tk2dSpriteAnimator animator)
            {
                if (animator == null) return;
                for (int index = 0; index < animators.Count; index++)
                    if (ReferenceEquals(animators[index], animator)) return;
                animators.Add(animator);
                animatorStates.Add(animator.enabled);
            }
        }

        private sealed class CannonbalrogSmokeCapture
        {
            public int id, floor;
            public AIActor actor;
            public CannonbalrogSmokeSampler sampler;
            public CannonbalrogSmokeCodec.Frame frame;
            /// <summary>
            /// sequence and queuedSequence are tracked separately, so the value last produced can
            /// differ from the value waiting to be sent.
            /// </summary>
            public uint sequence, queuedSequence;
            public float sampledAt;
            public bool closed;
            public long samples;
            /// <summary>
            /// Three running peak counts, one each for main, trail and room, kept next to the total
            /// sample count.
            /// </summary>
            public int peakMain, peakTrail, peakRoom;
        }

        private sealed class CannonbalrogSmokeStream
        {
            public Dungeonator.Dungeon World;
            public Dungeonator.RoomHandler Room;
            public AIActor Actor;
            public int Floor;
            /// <summary>
            /// Bound and Closed are independent flags, and Drawn is a separate counter that can
            /// keep its value after either flag changes.
            /// </summary>
            public bool Bound, Closed;
            public uint Drawn;
            public CannonbalrogSmokeVisual View;
        }
    }
}
