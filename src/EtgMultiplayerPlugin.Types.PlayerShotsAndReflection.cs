/*
 * Holds the nested state records the plugin keeps for several features: replicating player shots,
 * handing projectile reflections between host and client, pressure-plate contacts, rat trapdoor
 * pixels and goop, and client recovery handshakes. Most types are plain field bags that plugin
 * code elsewhere fills and reads, often linked to one another by reference. The logic here is
 * small and local: a linear extrapolation struct for replica shots, a per-frame silence counter
 * and a pooled reset on network projectiles, a reference-based replay claim list, a shallow
 * report-tracker clone, and a send delegate that caps packets per tick and checks the peer's
 * channel before and after sending. Three environment variables, read once, switch the player shot
 * model into legacy, diagnostic or trace mode.
 */
using BepInEx;
using Dungeonator;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A queued outgoing packet with the targets it still has to reach, the slot it came from,
        /// whether it was wrapped, and the earliest time it may be tried again.
        /// </summary>
        private sealed class RageFacePendingSend
        {
            internal byte[] Packet;
            /// <summary>
            /// Readonly, so the list object is created once with the send and only its contents
            /// change.
            /// </summary>
            internal readonly List<RageFaceSendTarget> Targets = new List<RageFaceSendTarget>();
            internal byte SourceSlot;
            internal bool Wrapped;
            internal float NextAttempt;
        }
        /// <summary>
        /// Groups the owning peer with the session, epoch, binding, floor and slot of one shot.
        /// PlayerShot.ownerLease and PlayerShotProductionEntry.owner both point to objects of this
        /// type, so one lease can be shared by reference rather than copied.
        /// </summary>
        private sealed class PlayerShotOwnerLease
        {
            public Peer owner;
            public object lifetime;
            public PeerHandle host;
            public bool client;
            public Guid session;
            public uint epoch;
            public uint binding;
            public int floor;
            public int slot;
        }

        /// <summary>
        /// Identity snapshot for producing shots: the local participant, slot and binding, and
        /// separately the host's participant, binding, generation and transport binding. Entries
        /// and capture candidates keep a reference to a context instead of copying its fields.
        /// </summary>
        private sealed class PlayerShotProductionContext
        {
            public object lifetime;
            public Guid session;
            public Guid participant;
            public Guid hostParticipant;
            public Guid hostTransportParticipant;
            public uint epoch;
            public uint binding;
            public uint hostBinding;
            public uint hostGeneration;
            public uint hostTransportBinding;
            public int floor;
            public int slot;
            public bool client;
            public bool hosting;
            public PlayerController player;
            public Peer host;
            public Peer hostIdentity;
            public PeerHandle hostHandle;
        }

        /// <summary>
        /// Send state for one recipient of a produced shot: the peer and its identity with their
        /// bindings, whether birth and end messages have gone out, the last version sent, and the
        /// timers nextFrameAt, nextEndAt and firstEndAt.
        /// </summary>
        private sealed class PlayerShotProductionTarget
        {
            public Peer peer;
            public Peer identity;
            public PeerHandle handle;
            public Guid participant;
            public Guid identityParticipant;
            public int slot;
            public uint binding;
            public uint generation;
            public uint identityBinding;
            public bool retired;
            public bool birthSent;
            public bool endSent;
            public uint sentVersion;
            public uint attemptedFrameVersion;
            public float nextFrameAt;
            public float nextEndAt;
            public float firstEndAt;
        }

        /// <summary>
        /// One locally produced shot tracked for sending. It carries a key, an id, a version
        /// counter, encoded header, end header and record bytes, the producing context and lease,
        /// and the list of recipients.
        /// </summary>
        private sealed class PlayerShotProductionEntry
        {
            public ulong key;
            public PlayerShotProductionContext context;
            public PlayerShotOwnerLease owner;
            public PlayerShotProductionTarget origin;
            public PlayerShot local;
            public byte[] header;
            public byte[] endHeader;
            public byte[] record;
            public uint id;
            public uint version;
            public uint sampleMillis;
            public int slot;
            public float observedAt;
            public float replayUntil;
            public bool ended;
            /// <summary>
            /// When set, CanPresentTo limits this entry to peers that accept shells.
            /// </summary>
            public bool neutralShell;
            public bool modelPending;
            public bool modelLinear;
            public bool modelHasSentSnapshot;
            public uint modelSentVersion;
            /// <summary>
            /// The model* fields hold the linear model used for this shot and the visual values
            /// last sent with it: angle, sprite, flags, scale, height and colour. They also count
            /// warmups and bounce reanchors.
            /// </summary>
            public LinearShotModel model;
            public float modelAnchorVx;
            public float modelAnchorVy;
            public float modelLastSentAt;
            public float modelSentAngle;
            public ushort modelSentSpriteId;
            public byte modelSentFlags;
            public float modelSentScaleX;
            public float modelSentScaleY;
            public float modelSentHeight;
            public int modelSentColor;
            public int modelWarmupsLeft;
            public bool modelAllowsBounceReanchor;
            public int modelBounceReanchorCount;
            public float modelLastReanchorAt;
            public bool modelCorrectionVisual;
            public bool modelCorrectionAngle;
            public bool modelCorrectionPosition;
            public PlayerShotSendDecision sendDecision;
            /// <summary>
            /// Holding its own LinkedListNode lets the entry be unlinked from its list in constant
            /// time, without searching.
            /// </summary>
            public LinkedListNode<PlayerShotProductionEntry> node;
            public readonly List<PlayerShotProductionTarget> targets = new List<PlayerShotProductionTarget>();
            /// <summary>
            /// Returns true for every peer unless the entry is a neutral shell, in which case only
            /// peers with playerShotShell set qualify. Example: neutralShell true and
            /// peer.playerShotShell false gives false.
            /// </summary>
            public bool CanPresentTo(Peer peer)
            {
                return !neutralShell || peer.playerShotShell;
            }
        }

        /// <summary>
        /// A projectile waiting to be captured as a player shot, with the producer context in force
        /// when it was queued and the queue time.
        /// </summary>
        private sealed class PlayerShotCaptureCandidate
        {
            public Projectile projectile;
            public PlayerShotProductionContext context;
            public float queuedAt;
        }

        /// <summary>
        /// A player shot variant this process knows: the profile and four values of the shot's
        /// ShotData and the projectile and basis that the top bits of its Kind select, with the
        /// effects a hit of it applies to a player in place of the prefab's effect fields.
        /// </summary>
        private sealed class PlayerShotVariantDefinition
        {
            /// <summary>
            /// The class overrides no equality members, so two definitions with the same byte and
            /// int values are still distinct objects to any comparison.
            /// </summary>
            public byte profile, a, b, c, d;
            public int projectile, basis;
            public readonly List<GameActorEffect> hitEffects = new List<GameActorEffect>();
        }

        /// <summary>
        /// Receiver-side replica of one teammate shot: the network frame and motion history that
        /// drive it, its sprite, mesh and afterimage, and applied* fields holding the values last
        /// written to the visual.
        /// </summary>
        private sealed class PlayerShot
        {
            public PlayerShotOwnerLease ownerLease;
            public NetworkProjectile frame;
            public ProjectileMotionHistory motion;
            public SourceSampleClock clock;
            public tk2dSprite visual;
            public bool shell;
            public bool neutralVisual;
            public ReplaySpriteMesh mesh;
            public PlayerShotAfterImage afterImage;
            public float height;
            public Color32 color;
            public float firstSeen;
            public float replayUntil;
            /// <summary>
            /// Starts at -1 rather than 0, so an unset value can be told apart from frame zero.
            /// </summary>
            public int trailFrame = -1;
            public bool countedMissing;
            public bool modelEligible;
            public bool modelLinear;
            public int modelSamples;
            public LinearShotModel model;
            public int modelBounceReanchors;
            public float modelLastReanchorTime;
            public bool visualPrimed;
            public bool appliedFlipX;
            public bool appliedFlipY;
            public bool appliedVisible;
            public float appliedScaleX;
            public float appliedScaleY;
            public float appliedHeight;
            public float appliedPosY;
            public int appliedColorKey;
            public bool trailResolved;
            public GameObject trailZonePrefab;
            public float trailSpawnPeriod;
            public Vector3 trailSpawnOffset;
            public float trailSpawnElapsed;
            public int trailZoneSpawns;
        }

        /// <summary>
        /// Each flag is read once, when the class is first used, so changing the variable later has
        /// no effect in a running process.
        /// </summary>
        private static class PlayerShotModel
        {
            /// <summary>
            /// The comparison is exact and case-sensitive: only the string legacy enables it, so
            /// LEGACY or an unset variable leaves it false.
            /// </summary>
            internal static readonly bool Legacy =
                Environment.GetEnvironmentVariable("ETGM_PLAYER_SHOT_MODEL") == "legacy";
            /// <summary>
            /// Only the exact string 1 enables this; true or yes leave it false.
            /// </summary>
            internal static readonly bool Diag =
                Environment.GetEnvironmentVariable("ETGM_PLAYER_SHOT_MODEL_DIAG") == "1";
            internal static readonly bool Trace =
                Environment.GetEnvironmentVariable("ETGM_PLAYER_SHOT_MODEL_TRACE") == "1";
        }

        /// <summary>
        /// Linear extrapolation model of one replica shot, anchored at a
        /// source sample: position(t) = p0 + v * (t - time) with one
        /// common velocity on both axes.
        /// </summary>
        private struct LinearShotModel
        {
            /// <summary>
            /// On a default value valid is false until Seed runs. z is stored but never advanced,
            /// so the model moves only in x and y.
            /// </summary>
            internal float time; internal float x, y, z, vx, vy; internal bool valid;
            internal void Seed(float anchorTime, float px, float py, float pz, float pvx, float pvy)
            { valid = true; time = anchorTime; x = px; y = py; z = pz; vx = pvx; vy = pvy; }
            /// <summary>
            /// Takes time elapsed since the anchor, not an absolute time. With x=1, vx=2 and
            /// forward=0.5 it gives px=2. A negative forward steps backward along the same line.
            /// </summary>
            internal void EvalForward(float forward, out float px, out float py, out float pz)
            { px = x + vx * forward; py = y + vy * forward; pz = z; }
            /// <summary>
            /// Turns an absolute display time into elapsed time from the anchor, so displayTime
            /// equal to time yields the anchor point itself.
            /// </summary>
            internal void Eval(float displayTime, out float px, out float py, out float pz)
            { EvalForward(displayTime - time, out px, out py, out pz); }
            /// <summary>
            /// Euclidean distance in x and y between an observed point and the model's prediction
            /// at displayTime, ignoring z. Example: anchor (0,0) at time 1 with v=(3,0), observed
            /// (3,4) at time 2: the prediction is (3,0), so the deviation is 4.
            /// </summary>
            internal float Deviation(float px, float py, float displayTime)
            {
                float dt = displayTime - time;
                float ex = px - (x + vx * dt), ey = py - (y + vy * dt);
                return (float)Math.Sqrt(ex * ex + ey * ey);
            }
        }

        /// <summary>
        /// Records the collider pair and body involved in a pressure collision, with the frame and
        /// generation it was seen on.
        /// </summary>
        private sealed class PressureCollisionOrigin
        {
            public PixelCollider mover;
            public PixelCollider target;
            public SpeculativeRigidbody body;
            public int frame;
            public uint generation;
        }

        private sealed class PressureDoorBinding
        {
            public DungeonDoorController door;
            public PressurePlate plate;
        }

        /// <summary>
        /// Pixel-space footprint of one collider: origin, size, layer, trigger flag and a byte
        /// mask.
        /// </summary>
        private sealed class PressurePixels
        {
            public int x;
            public int y;
            public int width;
            public int height;
            public int layer;
            public bool trigger;
            public byte[] mask;
        }

        /// <summary>
        /// Full record of one player and plate contact: the player position and source tick, the
        /// move step in pixels, hit point, normal and time, collision axes and type, and the pixel
        /// footprints of both sides.
        /// </summary>
        private sealed class PressureContact
        {
            public Vector3 playerPosition;
            public uint sourceTick;
            public int frame;
            public bool deferred;
            public bool inverse;
            public bool overlap;
            public bool moverKnown;
            public bool playerIsMover;
            public int moveX;
            public int moveY;
            public Vector2 hitPoint;
            public Vector2 hitNormal;
            public float hitTime;
            public bool collidedX;
            public bool collidedY;
            public bool pushCollision;
            public int collisionType;
            public PressurePixels player;
            public PressurePixels plate;
        }

        /// <summary>
        /// Scopes link backward through previous into a chain. Each one carries the owning plugin
        /// and a generation number beside the plate, player and contact it covers.
        /// </summary>
        private sealed class PressureContactScope
        {
            public EtgMultiplayerPlugin owner;
            public PressureContactScope previous;
            public uint generation;
            public PressurePlate plate;
            public PlayerController player;
            public PressureContact contact;
        }

        private sealed class PressureDoorContact
        {
            public PressureDoorEvent door;
            public PressureContact contact;
        }

        /// <summary>
        /// A door event with whether it has been applied, the time it may be retried, and the plate
        /// it belongs to.
        /// </summary>
        private sealed class PressureDoorTerminal
        {
            public PressureDoorEvent value;
            public bool applied;
            public float retryAt;
            public PressurePlate plate;
        }


        /// <summary>
        /// Running timing totals for one named class of work: sample count, total and maximum
        /// milliseconds, and counts of over-budget and unschedulable samples. An average is totalMs
        /// divided by samples, which is undefined while samples is 0.
        /// </summary>
        private sealed class PerfItemClass
        {
            public string name;
            public long samples;
            public double totalMs;
            public double maxMs;
            public long overBudget;
            public long unschedulable;
        }

        /// <summary>
        /// The three lists are readonly and created with the instance, so one presentation object
        /// can be reused across projectiles by clearing it.
        /// </summary>
        private sealed class RemoteProjectilePresentation
        {
            internal Projectile projectile;
            internal readonly List<ProjectileSpawnedTrailModifier> spawned =
                new List<ProjectileSpawnedTrailModifier>();
            internal readonly List<ProjectileTrailRendererController> trailControllers =
                new List<ProjectileTrailRendererController>();
            internal readonly List<TrailController> tiledTrails =
                new List<TrailController>();
            internal bool trailControllerSafe;

            /// <summary>
            /// Clears the lists in place instead of replacing them, because readonly fields cannot
            /// be reassigned. After the call no component of the previous projectile is still
            /// referenced.
            /// </summary>
            internal void Reset()
            {
                projectile = null;
                spawned.Clear();
                trailControllers.Clear();
                tiledTrails.Clear();
                trailControllerSafe = false;
            }
        }

        /// <summary>
        /// Caller scopes link to a parent and hold the tail of an invocation chain.
        /// NativeReflectionCall overrides neither Equals nor GetHashCode, so the calls set
        /// distinguishes calls by reference.
        /// </summary>
        private sealed class NativeReflectionCallerScope
        {
            public EtgMultiplayerPlugin plugin;
            public readonly HashSet<NativeReflectionCall> calls =
                new HashSet<NativeReflectionCall>();
            public object lifetime;
            public Guid session;
            public Guid incarnation;
            public Guid branch;
            public uint epoch;
            public uint binding;
            public int floor;
            public NativeReflectionCallerScope parent;
            public NativeReflectionInvocation tailInvocation;
            public bool completed;
            public bool failed;
            public bool clientDeferred;
            public NativeReflectionDeferredCall deferred;
            public bool aborted;
            public bool immediate;
            public bool replayed;
        }

        /// <summary>
        /// Adds no members, so it can be told apart from other failures only by its type.
        /// </summary>
        private sealed class ClientReflectionAbort : ApplicationException
        {
        }

        /// <summary>
        /// A captured native call (method, instance and arguments) held with its caller scope, plus
        /// flags for replay, binding, waiting and authorization and the animator, owner and
        /// projectile it concerns.
        /// </summary>
        private sealed class NativeReflectionDeferredCall
        {
            public EtgMultiplayerPlugin plugin;
            public MethodBase method;
            public object instance;
            public object[] arguments;
            public NativeReflectionCallerScope scope;
            public uint id;
            public bool replayed;
            public bool bound;
            public bool wholeEntry;
            public bool waiting;
            public object animator;
            public object owner;
            public object projectile;
            public bool authorized;
            public readonly List<object> replayedProjectiles =
                new List<object>();
            /// <summary>
            /// Returns true only the first time a given projectile object is offered. Null, or any
            /// object already in the list, gives false. The comparison is by reference, so two
            /// distinct objects that compare equal are both accepted. The scan is linear over every
            /// earlier claim.
            /// </summary>
            public bool ClaimReplay(object projectile)
            {
                if (projectile == null)
                {
                    return false;
                }
                foreach (var prior in replayedProjectiles)
                {
                    if (ReferenceEquals(prior, projectile))
                    {
                        return false;
                    }
                }
                replayedProjectiles.Add(projectile);
                return true;
            }
        }

        /// <summary>
        /// One outstanding lease lookup for a projectile. ReflectionTransportPeer.leaseQueries
        /// stores these under uint keys, together with the channel used and the time the lookup was
        /// queued.
        /// </summary>
        private sealed class PendingReflectionLeaseQuery
        {
            internal NetworkProjectile world;
            internal Projectile projectile;
            internal ProjectileReflectionMessageDelivery channel;
            internal ProjectileReflectionLeaseLookup query;
            internal float queuedAt;
        }

        /// <summary>
        /// Projectile state at one moment: owner and shooter, position, scale, motion, damage,
        /// sprite, collision flags and Agunim state, together with a hash and an encoded byte form.
        /// </summary>
        private sealed class NativeReflectionSnapshot
        {
            public GameActor owner;
            public SpeculativeRigidbody shooter;
            public Vector3 position;
            public Vector3 scale;
            public Vector2 direction;
            public Vector2 velocity;
            public Vector2 lastVelocity;
            public float speed;
            public float damage;
            public float angle;
            public float additionalScale;
            public CoreDamageTypes damageTypes;
            public int spriteId;
            public bool playerCollision;
            public bool enemyCollision;
            public bool projectileCollision;
            public bool black;
            public bool agunimCaptured;
            public ProjectileReflectionAgunimState agunim;
            public uint hash;
            public byte[] encoded;
        }

        /// <summary>
        /// Host-side record of one projectile reflection. It holds the identity (id, epoch,
        /// binding, session, floor), the stopped and applied snapshots, the request in progress, a
        /// pending grant with its invocation bytes and channel, and the results adopted so far.
        /// </summary>
        private sealed class HostProjectileReflection
        {
            public Projectile projectile;
            public uint id;
            public uint epoch;
            public uint binding;
            public uint appliedWorldSequence;
            public Guid session;
            public int floor;
            public object lifetime;
            public ProjectileReflectionParticipant local;
            public ProjectileReflectionHandoff authority;
            public ProjectileReflectionEndpoint endpoint;
            public NativeReflectionSnapshot stopped;
            public NativeReflectionSnapshot applied;
            public byte[] invocation;
            public NativeReflectionCall pendingCaller;
            public ulong nextRequest;
            public ProjectileReflectionRequest inProgress;
            public ProjectileReflectionGrant pendingGrant;
            public byte[] pendingGrantInvocation;
            public ProjectileReflectionMessageDelivery pendingGrantChannel;
            public bool adoptedIdentity;
            public ProjectileReflectionActor adoptedOwner;
            public ProjectileReflectionActor adoptedShooter;
            public bool projectileEnabled;
            public bool bodyEnabled;
            public readonly List<AdoptedReflectionResult> adopted =
                new List<AdoptedReflectionResult>();
        }

        /// <summary>
        /// Pairs a reflection request with the state bytes and hash that resulted from it.
        /// </summary>
        private sealed class AdoptedReflectionResult
        {
            public ProjectileReflectionRequest request;
            public byte[] state;
            public uint hash;
        }

        /// <summary>
        /// Links a host reflection entry, its grant and the caller scope. completed, nativeRunning
        /// and failed are independent flags, so a call can be failed without being completed.
        /// </summary>
        private sealed class NativeReflectionCall
        {
            public EtgMultiplayerPlugin plugin;
            public HostProjectileReflection entry;
            public ProjectileReflectionGrant grant;
            public NativeReflectionCallerScope caller;
            public ClientReflectionPending granted;
            public bool completed;
            public bool nativeRunning;
            public bool failed;
        }

        /// <summary>
        /// Invocations link backward through previous. bodyCompleted records whether the invoked
        /// body finished, separately from the call's own flags.
        /// </summary>
        private sealed class NativeReflectionInvocation
        {
            public NativeReflectionCall call;
            public NativeReflectionCallerScope caller;
            public NativeReflectionInvocation previous;
            public bool bodyCompleted;
        }

        /// <summary>
        /// Holds the projectile through a WeakReference, so the quarantine does not keep it alive.
        /// The enabled flag is kept beside it.
        /// </summary>
        private sealed class NativeReflectionQuarantine
        {
            public WeakReference projectile;
            public bool projectileEnabled;
        }

        private sealed class NativeReflectionSpawn
        {
            public EtgMultiplayerPlugin plugin;
            public Projectile projectile;
            public NativeReflectionQuarantine quarantine;
            public bool failed;
        }

        /// <summary>
        /// Client-side record of one reflection awaiting a grant. It keeps the request, lease,
        /// invocation bytes and endpoint, the reflected values (speed, scale, damage, spread), and
        /// report retry timing with backoff.
        /// </summary>
        private sealed class ClientReflectionPending
        {
            internal Projectile projectile;
            internal uint id;
            internal ProjectileReflectionRequest request;
            internal ProjectileReflectionLeaseLookup lease;
            internal byte[] invocation;
            internal ProjectileReflectionGrant grant;
            internal ProjectileReflectionEndpoint endpoint;
            internal bool granted;
            internal bool consumed;
            internal bool retarget;
            internal GameActor ownerActor;
            internal float minimumSpeed;
            internal float scale;
            internal float damage;
            internal float spread;
            internal bool bodyCompleted;
            internal NativeReflectionDeferredCall deferred;
            internal ulong nextRequest;
            internal ProjectileReflectionMessage applied;
            internal ProjectileReflectionDeliveryRoute reportRoute;
            internal float reportStartedAt;
            internal float reportAt;
            internal float reportBackoff;
            internal bool confirmed;
            internal bool reportTracker;

            /// <summary>
            /// These are compile-time constants, the same for every instance and not settable per
            /// record.
            /// </summary>
            internal const int ReportCapacity = 128;
            internal const float ReportLifetime = 5f;
            /// <summary>
            /// MemberwiseClone copies each field shallowly, so the tracker shares the invocation
            /// array, grant, endpoint, lease and projectile with this object. Only request,
            /// deferred and ownerActor are cleared, and reportTracker marks the copy. Scalar fields
            /// changed on one object afterwards do not affect the other.
            /// </summary>
            internal ClientReflectionPending CreateReportTracker()
            {
                var result = (ClientReflectionPending)MemberwiseClone();
                result.request = null;
                result.deferred = null;
                result.ownerActor = null;
                result.reportTracker = true;
                return result;
            }
        }

        /// <summary>
        /// Identity of one reflection transport session: session, participant, branch and authority
        /// ids with epoch, binding, floor, slot, and whether the local side is a client.
        /// </summary>
        private sealed class ReflectionTransportScope
        {
            internal object lifetime;
            internal Guid session;
            internal Guid participant;
            internal Guid branch;
            internal Guid authority;
            internal uint epoch;
            internal uint binding;
            internal int floor;
            internal int slot;
            internal bool client;
        }

        /// <summary>
        /// Per-peer reflection transport state: the connection and identity peers with their
        /// bindings and generations, client and host generation counters, the current delivery
        /// channel, and three uint-keyed tables.
        /// </summary>
        private sealed class ReflectionTransportPeer
        {
            internal ReflectionTransportScope scope;
            internal Peer connection;
            internal Peer identity;
            internal PeerHandle handle;
            internal Guid participant;
            internal Guid incarnation;
            internal Guid identityParticipant;
            internal Guid challenge;
            internal uint binding;
            internal uint generation;
            internal uint identityBinding;
            internal int slot;
            internal ulong clientGeneration;
            internal ulong hostGeneration;
            internal ProjectileReflectionMessageDelivery delivery;
            /// <summary>
            /// Maps a uint key to a ulong; the other two tables map uint keys to lease queries and
            /// to pending replica states.
            /// </summary>
            internal readonly Dictionary<uint, ulong> publishedReflections =
                new Dictionary<uint, ulong>();
            internal readonly Dictionary<uint, PendingReflectionLeaseQuery> leaseQueries =
                new Dictionary<uint, PendingReflectionLeaseQuery>();
            internal readonly Dictionary<uint, ProjectileReflectionReplicaState> pendingReflections =
                new Dictionary<uint, ProjectileReflectionReplicaState>();
            internal ulong nextLeaseQuery;
            internal int leaseQueryCursor;
            internal bool ready;
            internal bool closed;
            /// <summary>
            /// NaN marks that no time has been recorded yet. Every ordered comparison against NaN
            /// is false, so these fields need an explicit check before being used in elapsed-time
            /// arithmetic.
            /// </summary>
            internal float lastHello = float.NaN;
            internal float lastOffer = float.NaN;
            internal float lastLeaseQuery = float.NaN;
        }

        /// <summary>
        /// A received message paired with the peer and channel it arrived on and its sequence
        /// number.
        /// </summary>
        private sealed class ReflectionTransportInbound
        {
            internal ReflectionTransportPeer owner;
            internal ProjectileReflectionMessageDelivery channel;
            internal ProjectileReflectionMessage message;
            internal ulong sequence;
        }

        /// <summary>
        /// Per-tick counters. sent is what ReflectionTransportTick.Send compares against its cap of
        /// 8.
        /// </summary>
        private sealed class ReflectionTransportTickBudget
        {
            internal int consumed;
            internal int sent;
        }

        /// <summary>
        /// Holds a send delegate bound once to this object, so callers can pass send repeatedly
        /// without allocating a new delegate. peer, channel and budget must be set before send is
        /// invoked, since Send dereferences budget and peer.
        /// </summary>
        private sealed class ReflectionTransportTick
        {
            private readonly EtgMultiplayerPlugin plugin;
            internal readonly Func<byte[], bool> send;
            internal readonly List<ReflectionTransportPeer> peers =
                new List<ReflectionTransportPeer>();
            internal ReflectionTransportPeer peer;
            internal ProjectileReflectionMessageDelivery channel;
            internal ReflectionTransportTickBudget budget;

            /// <summary>
            /// Binding Send here means every read of send returns the same delegate instance.
            /// </summary>
            internal ReflectionTransportTick(EtgMultiplayerPlugin plugin)
            {
                this.plugin = plugin;
                send = Send;
            }

            /// <summary>
            /// Counts the attempt before any check on the peer, so a send that then fails still
            /// uses up budget. Example: with sent at 7 the call proceeds and sent becomes 8, and
            /// the next call returns false without touching the peer.
            /// </summary>
            private bool Send(byte[] packet)
            {
                if (budget.sent >= 8)
                {
                    return false;
                }
                budget.sent++;
                // The delivery channel is compared both before and after the wrapped send. If the
                // peer's delivery was replaced during the send, the result is false even if the
                // packet went out.
                return ReferenceEquals(peer.delivery, channel) &&
                    plugin.ReflectionTransportPeerCurrent(peer) &&
                    plugin.SendReflectionTransportPacket(peer, ProjectileReflectionTransportWire.WrapDelivery(packet)) &&
                    ReferenceEquals(peer.delivery, channel);
            }
        }

        /// <summary>
        /// One record in a birth batch, with its id, ordinal position, and the frame and
        /// millisecond stamp it was captured at.
        /// </summary>
        private sealed class BirthBatchMember
        {
            public uint id;
            public int ordinal;
            public int captureFrame;
            public uint captureMillis;
            public byte[] record;
        }
        /// <summary>
        /// Enabled flags for a projectile and its rigidbody, grouped with lists of renderers,
        /// colliders and 2D bodies belonging to the same hide operation.
        /// </summary>
        private sealed class PreparedHideState
        {
            public Projectile projectile;
            public bool projectileEnabled;
            public bool rigidbodyEnabled;
            public readonly List<Renderer> renderers = new List<Renderer>();
            public readonly List<Collider> colliders = new List<Collider>();
            public readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        }

        /// <summary>
        /// Record of one networked projectile, with shared wire fields plus host* anchor and
        /// keepalive fields and client* smoothing fields. Instances are pooled, so ResetForPool has
        /// to clear whatever a fresh use relies on.
        /// </summary>
        private sealed class NetworkProjectile
        {
            public bool destroyAudioPosted;
            public uint id;
            public Projectile projectile;
            public int owner;
            public byte kind;
            public ushort template;
            public byte module;
            public byte variant;
            public byte flags;
            public Vector3 position;
            public Vector2 velocity;
            public float damage;
            public CoreDamageTypes damageTypes;
            public ushort spriteId;
            public float angle;
            /// <summary>
            /// Starts at Vector2.one rather than zero, and ResetForPool restores that same value.
            /// </summary>
            public Vector2 scale = Vector2.one;
            public float stoppingTrailLifetime;
            public int committedFrame = -1;
            public int silenceFrame = -1;
            /// <summary>
            /// Adds gameDelta to silence at most once per frame number; a second call with the same
            /// frame returns the running total unchanged. Example: with silence 0.1, two calls of
            /// (0.02, frame 5) both return 0.12. silenceFrame starts at -1, so the first call for
            /// any non-negative frame adds.
            /// </summary>
            public float AdvanceSilence(float gameDelta, int frame)
            {
                if (silenceFrame != frame) { silenceFrame = frame; silence += gameDelta; }
                return silence;
            }
            public uint sequence;
            public uint sourceMillis;
            public uint birthGroupKey;
            public bool birthBatchPending;
            public SourceSampleClock clock;
            public int clockCalibration;
            public float silence;
            public bool relocateFrame;
            /// <summary>The known variant of a teammate's shot, when it names one.</summary>
            public PlayerShotVariantDefinition variantDefinition;
            public ProjectileReflectionReplicaState reflection;
            public ProjectileReflectionObservation reflectionObservation;
            public ProjectileReflectionAgunimState reflectionAgunim;
            public Projectile reflectionAppliedTo;
            public bool reflectionComponentsRestored;
            public bool reflectionMotionRestored;
            public ProjectileReflectionLeaseLookup reflectionLease;
            public ProjectileReflectionMessageDelivery reflectionLeaseChannel;
            public Projectile reflectionLeaseProjectile;
            public float reflectionLeaseAttemptAt;
            public bool reflectionLeaseRetired;
            /// <summary>
            /// Null is a third state, distinct from true and false. ResetForPool sets it back to
            /// null.
            /// </summary>
            public Nullable<bool> reflectionLeaseNativeSource;
            public float reflectionLeaseDemandUntil;
            public float lastPacket;
            public float receivedAt;
            public float createdAt;
            public ProjectileMotionHistory motion;
            public byte terminalEffects;
            public RemoteProjectileCollision terminalCollision;
            public RemoteProjectileExplosion terminalExplosion;
            public int hostSendCount;
            public bool hostConfirmSend;
            public bool hostPaused;
            public Vector2 hostAnchorPos, hostAnchorVel, hostAnchorScale, hostLastReadPos;
            public float hostAnchorTime, hostLastReadTime, hostAnchorAngle, hostAnchorStoppingTrail;
            public float hostKeepaliveAt, hostResumeAt;
            public byte hostAnchorFlags;
            public ushort hostAnchorSpriteId;
            public Vector2 clientSmoothVel;
            public bool clientSnapped;
            public float clientPendingSampleTime;
            public bool clientHasPendingSample;
            public float clientVisualAngle;
            public bool clientVisualAngleInit;
            public bool visualPrimed;
            public byte appliedFlags;
            public float appliedDamage;
            public CoreDamageTypes appliedDamageTypes;
            public Vector2 appliedScale;
            public float appliedAngle;
            public float appliedStoppingTrailLifetime;
            public bool appliedStoppingTrail;

            /// <summary>
            /// Restores the initializer defaults, including -1 for committedFrame and silenceFrame
            /// and Vector2.one for scale, while appliedScale goes to zero. Reference fields are
            /// nulled so a pooled record holds no projectile, lease or terminal data from its last
            /// use.
            /// </summary>
            public void ResetForPool()
            {
                id = 0; projectile = null; owner = 0; destroyAudioPosted = false;
                kind = 0; template = 0; module = 0; variant = 0; flags = 0;
                position = default(Vector3); velocity = default(Vector2);
                damage = 0f; damageTypes = (CoreDamageTypes)0;
                spriteId = 0; angle = 0f; scale = Vector2.one; stoppingTrailLifetime = 0f;
                sequence = 0; sourceMillis = 0; birthGroupKey = 0; birthBatchPending = false;
                clock = default(SourceSampleClock); clockCalibration = 0;
                committedFrame = -1; silence = 0f; silenceFrame = -1;
                relocateFrame = false; reflection = null;
                reflectionObservation = null; reflectionAgunim = null;
                reflectionAppliedTo = null;
                reflectionComponentsRestored = false;
                reflectionMotionRestored = false;
                reflectionLease = null;
                reflectionLeaseChannel = null;
                reflectionLeaseProjectile = null;
                reflectionLeaseAttemptAt = 0f;
                reflectionLeaseRetired = false;
                reflectionLeaseNativeSource = null;
                reflectionLeaseDemandUntil = 0f;
                lastPacket = 0f; receivedAt = 0f; createdAt = 0f;
                motion = default(ProjectileMotionHistory);
                terminalEffects = 0;
                terminalCollision = null;
                terminalExplosion = null;
                hostSendCount = 0; hostConfirmSend = hostPaused = false;
                hostAnchorPos = hostAnchorVel = hostAnchorScale = hostLastReadPos = Vector2.zero;
                hostAnchorTime = hostLastReadTime = hostAnchorAngle = hostAnchorStoppingTrail = 0f;
                hostKeepaliveAt = hostResumeAt = 0f;
                hostAnchorFlags = 0; hostAnchorSpriteId = 0;
                clientSmoothVel = Vector2.zero; clientSnapped = false;
                clientPendingSampleTime = 0f; clientHasPendingSample = false;
                clientVisualAngle = 0f; clientVisualAngleInit = false;
                visualPrimed = false;
                appliedFlags = 0; appliedDamage = 0f;
                appliedDamageTypes = (CoreDamageTypes)0;
                appliedScale = Vector2.zero; appliedAngle = 0f;
                appliedStoppingTrailLifetime = 0f; appliedStoppingTrail = false;
            }
        }

        /// <summary>
        /// Position and source normal of a terminal explosion, stored on
        /// NetworkProjectile.terminalExplosion.
        /// </summary>
        private sealed class RemoteProjectileExplosion
        {
            public Vector2 position;
            public Vector2 sourceNormal;
        }

        private sealed class RemoteProjectileCollision
        {
            public float x;
            public float y;
            public float normalX;
            public float normalY;
            /// <summary>
            /// Builds a new Vector2 from x and y on every read; writing to the result does not
            /// change the fields.
            /// </summary>
            public Vector2 Contact { get { return new Vector2(x, y); } }
        }

        /// <summary>
        /// A chest with the set of owner ids selected for it. Being a HashSet, it counts a repeated
        /// id once.
        /// </summary>
        private sealed class RainbowLootGroup
        {
            public Chest chest;
            public readonly HashSet<Guid> selectedOwners = new HashSet<Guid>();
        }

        /// <summary>
        /// Native snapshot entries may use Unity's null-overriding reference
        /// equality. Distinct live objects remain distinct even when equal.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            public bool Equals(T left, T right)
            {
                return ReferenceEquals(left, right);
            }

            public int GetHashCode(T value)
            {
                // Because T is a generic parameter, the null test is a plain reference test, so a
                // destroyed Unity object still hashes by identity. The runtime identity hash
                // ignores any overridden GetHashCode and matches the reference Equals above. Null
                // hashes to 0.
                return value == null ? 0 : RuntimeHelpers.GetHashCode(value);
            }
        }

        /// <summary>
        /// An input frame with the room and centre it applies to and the time it arrived.
        /// </summary>
        private sealed class RatMazeInput
        {
            internal RatMazeInputFrame Frame;
            internal RoomHandler Room;
            internal Vector2 Center;
            internal float ReceivedAt;
        }

/// <summary>
/// Buffers are fixed at construction: 16 chunk flags, 64 by 64 = 4096 local colours, and 32-byte
/// reported and pending goop arrays. MaskChanged starts true, so a new binding begins marked as
/// changed, and SnapshotCursor starts at -1.
/// </summary>
sealed class RatTrapdoorBinding
{
    internal ResourcefulRatMinesHiddenTrapdoor Door;
    internal int Id;
    internal bool MaskChanged = true, GoopPending;
    internal readonly bool[] ChangedChunks = new bool[16];
    internal Color[] LocalGoopColors = new Color[64 * 64];
    internal byte[] ReportedGoop = new byte[32];
    internal byte[] PendingGoop = new byte[32];
    /// <summary>
    /// Keyed by int with a float value; a repeated key overwrites rather than adds.
    /// </summary>
    internal readonly Dictionary<int, float> Digs = new Dictionary<int, float>();
    internal uint AppliedSequence;
    internal RatTrapdoorMessage State;
    internal float SendAt, SnapshotAt;
    internal int SnapshotCursor = -1;
}
/// <summary>
/// Fixed buffers of 8192 pixel bytes and 16 sequence counters. Here MaskChanged starts false,
/// unlike in RatTrapdoorBinding.
/// </summary>
sealed class RatTrapdoorMirror
{
    internal readonly byte[] Pixels = new byte[8192];
    internal readonly uint[] ChunkSequences = new uint[16];
    internal bool MaskChanged;
    internal RatTrapdoorMessage State;
}
        /// <summary>
        /// Inventory and consumables are typed as object, so their real types are fixed only where
        /// they are read. bytes and completed hold the encoded result and whether preparation
        /// finished.
        /// </summary>
        private sealed class ClientInventoryPreparation
        {
            public PlayerController player;
            public object inventory;
            public object consumables;
            public ClientRecoveryJournal journal;
            public Guid wire;
            public Guid run;
            public Guid participant;
            public Guid host;
            public uint epoch;
            public byte slot;
            public int floor;
            public byte[] bytes;
            public bool completed;
        }

        /// <summary>
        /// Everything a recovery handshake carries: nonce and run identity, the transport and
        /// identity peers with their bindings and generations, the checkpoint id, epoch and layout,
        /// and references to the player, inventory, consumables, health, dungeon, journal and
        /// checkpoint objects.
        /// </summary>
        private sealed class ClientRecoveryHandshake
        {
            public Guid nonce;
            public Guid wire;
            public Guid run;
            public Guid participant;
            public Guid host;
            public uint epoch;
            public uint binding;
            public byte slot;
            public int floor;
            public bool hostResume;
            public PeerHandle connection;
            public Peer transport;
            public Peer identity;
            public GameManager manager;
            public Guid transportParticipant;
            public uint transportBinding;
            public uint transportGeneration;
            public uint identityBinding;
            public uint identityGeneration;
            public Guid transfer;
            public Guid checkpointId;
            public uint checkpointEpoch;
            public uint checkpointLayout;
            public PlayerController player;
            public object inventory;
            public object consumables;
            public object health;
            public object dungeon;
            public object data;
            public object descriptor;
            public ClientRecoveryJournal journal;
            public HostCheckpoint checkpoint;
        }

        private sealed partial class ReconnectWait
        {
            /// <summary>
            /// As a const, the string is copied into each place that uses it at compile time.
            /// </summary>
            public const string InputKey = "etgm-reconnect-wait";
            /// <summary>
            /// Private setters mean only ReconnectWait's own members can change LockedPlayer and
            /// Slot.
            /// </summary>
            public PlayerController LockedPlayer { get; private set; }
            public byte Slot { get; private set; }
            private int floor;
            private Peer target;
            private GameObject clock;
        }
    }
}
