/*
 * Holds the nested types the plugin uses to replicate enemies, environment objects and floor
 * generation, plus a few enumerator wrappers. Most are plain field holders that other plugin code
 * fills and reads. Five carry logic of their own. ClientTransmogrifyView answers transmogrify
 * callbacks from the plugin's enemyStates table. FloorTrapTargets indexes floor objects by
 * environment id and chains objects that share an id. RandomIsolatedEnumerator keeps a generation
 * coroutine's UnityEngine.Random sequence apart from the caller's. NativeGenerationRecord reads an
 * iterator's progress by reflection for diagnostics. The two Fuselier iterators expose a capture
 * record in the static fuselierTrapCapture during each wrapped step and report to the plugin when
 * the wrapped iterator ends.
 */
using BepInEx;
using Dungeonator;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private sealed partial class EnemyHealthBatch
        {
            /// <summary>
            /// Four parallel lists in which index i of each list describes the same enemy. Add and
            /// Clear touch all four together, so the lists always keep equal lengths.
            /// </summary>
            public readonly List<ushort> ids = new List<ushort>();
            public readonly List<float> current = new List<float>();
            public readonly List<float> max = new List<float>();
            public readonly List<uint> seq = new List<uint>();
            public void Clear() { ids.Clear(); current.Clear(); max.Clear(); seq.Clear(); }
            /// <summary>
            /// The cast to ushort keeps only the low 16 bits, so an id must lie in 0–65535 to come
            /// back unchanged.
            /// </summary>
            public void Add(int id, float currentHealth, float maxHealth, uint sequence) { ids.Add((ushort)id); current.Add(currentHealth); max.Add(maxHealth); seq.Add(sequence); }
        }

        private sealed class EnemyKillProgressRecipient
        {
            public uint binding;
            public byte[] packet;
            public float nextSend;
        }

        private sealed class HostEnemyLaser
        {
            public int id;
            public AIActor actor;
            public Gun gun;
            public tk2dTiledSprite source;
            public EnemyLaserWire.Frame last;
            /// <summary>
            /// Both timestamps start at -1000 so that they read as far earlier than any real game
            /// time.
            /// </summary>
            public float sentAt = -1000f;
            public float visibleAt = -1000f;
        }

        private sealed class EnemyLaserTemplate
        {
            public tk2dTiledSprite sprite;
            public bool valid = true;
            /// <summary>
            /// Caches sprite collections under a uint key, so each key resolves to at most one
            /// collection.
            /// </summary>
            public readonly Dictionary<uint, tk2dSpriteCollectionData> collections = new Dictionary<uint, tk2dSpriteCollectionData>();
        }

        private sealed class EnemyLaserView
        {
            public tk2dTiledSprite sprite;
            public readonly ReplaySpriteMesh mesh = new ReplaySpriteMesh();
            public bool green;
            public float usedAt;
        }

        private sealed class EnemyShardBurstRecord
        {
            public ushort id;
            public byte cluster;
            public byte objectIndex;
            public short forceX;
            public short forceY;
            public short forceZ;
            public short spawnX;
            public short spawnY;
            public ushort height;
            public short additionalHeightBoost;
            public uint hostFrame;
            public uint hostUtcMs;
            public float expiresAt;
        }

        private sealed class EnemyStatusSample
        {
            public byte flags;
            public Color tint;
            public byte flashSeq;
            public int flashCollider = -1;
        }

        private sealed class PendingEnemyStatus
        {
            public byte flags;
            public Color tint;
            public byte flashSeq;
            public float until;
            public int flashCollider = -1;
        }

        private sealed class EnemyFlashState
        {
            public readonly List<EnemyFlashSurface> surfaces = new List<EnemyFlashSurface>();
            public byte seq;
            public bool firstFrame;
            public float elapsed = -1f;
            public bool independent;
            public tk2dBaseSprite targetSprite;
            public Color statusBefore;
            public int hitCollider = -1;
        }

        private sealed class EnemyStatusVfx
        {
            public readonly List<string> identifiers = new List<string>();
            public readonly List<GameObject> objects = new List<GameObject>();
            public GameObject stunVfx;
            public tk2dBaseSprite debuffVfx;
            public bool redFire;
            public bool greenFire;
            public float emberCounter;
            public float flameCounter;
            public float greenEmberCounter;
            public float greenFlameCounter;
        }

        private sealed class SubPartView
        {
            public AIActor actor;
            public Transform vfx;
            public Transform shadow;
            public tk2dSpriteAnimator vfxAnimator;
            public tk2dBaseSprite vfxSprite;
            public tk2dBaseSprite shadowSprite;
            public uint vfxSeq;
            public uint shadowSeq;
        }

        private sealed class PendingSubPart
        {
            public byte flags;
            public uint clipKey;
            public ushort frame;
            public ushort spriteId;
            public short x, y, angle;
            public ushort scaleX, scaleY;
            public uint seq;
            public float clipFps;
            public float until;
        }

        private sealed class ToadieScepterView
        {
            public AIActor actor;
            public Transform scepter;
            public tk2dSpriteAnimator animator;
            public tk2dBaseSprite sprite;
            public float lastSeenAt;
            public uint seq;
            public bool stopped;
        }

        /// <summary>
        /// Adapter that answers the transmogrify interface from client-side state. Replica lookups
        /// go through the owning plugin's enemyStates dictionary.
        /// </summary>
        private sealed class ClientTransmogrifyView : IEnemyTransmogrifyClientView
        {
            private readonly EtgMultiplayerPlugin plugin;

            internal ClientTransmogrifyView(EtgMultiplayerPlugin owner) { plugin = owner; }

            /// <summary>
            /// Both outputs are set to null first, so callers see defined values even when this
            /// returns false.
            /// </summary>
            public bool TryResolvePrefab(string guid, out string prefabName, out string actorName)
            {
                prefabName = null; actorName = null;
                AIActor prefab = ResolveEnemyResourcePrefab(guid);
                if (prefab == null) return false;
                prefabName = prefab.name;
                actorName = prefab.ActorName;
                return true;
            }

            public bool TryGetReplicaForm(int entityId, out bool isTransmogrified, out string actorName)
            {
                isTransmogrified = false; actorName = null;
                EnemyState replica;
                // Returns false when there is no entry, a null entry, or an actor that is null or
                // destroyed. Unity's overloaded == treats destroyed objects as null.
                if (!plugin.enemyStates.TryGetValue(entityId, out replica) || replica == null || replica.actor == null) return false;
                isTransmogrified = replica.actor.IsTransmogrified;
                actorName = replica.actor.ActorName;
                return true;
            }

            public void SpawnPoofVfx(string vfxName, float posX, float posY)
            {
                GameObject prefab = ResolveTransmogrifyVfxPrefab(vfxName);
                // The VFX spawns at z 0 with no rotation. Nothing spawns when the name resolves to
                // no prefab.
                if (prefab != null) SpawnManager.SpawnVFX(prefab, new Vector3(posX, posY, 0f), Quaternion.identity);
            }

            /// <summary>
            /// Picks the sound source in order: the replica actor's GameObject, then the
            /// GameManager's GameObject. When neither exists, the event is not posted.
            /// </summary>
            public void PlayAudio(int entityId, string eventName)
            {
                GameObject source = null;
                EnemyState replica;
                if (plugin.enemyStates.TryGetValue(entityId, out replica) && replica != null && replica.actor != null) source = replica.actor.gameObject;
                if (source == null && GameManager.HasInstance && GameManager.Instance != null) source = GameManager.Instance.gameObject;
                if (source != null) AkSoundEngine.PostEvent(eventName, source);
            }

            /// <summary>
            /// oldEntityId is not used here, because retiring the old replica is the separate
            /// RetireOldReplica call. A negative newEntityId makes this a no-op.
            /// </summary>
            public void SwapReplicaResource(int oldEntityId, int newEntityId, string newGuid, float posX, float posY)
            {
                if (newEntityId >= 0) plugin.SwapOrMaterializeTransmogrifiedReplica(newEntityId, newGuid, new Vector3(posX, posY, 0f));
            }

            public void RetireOldReplica(int oldEntityId) { plugin.RetireTransmogrifiedReplica(oldEntityId); }
        }

        private sealed class EnemyVfxPending
        {
            public EnemyVfxWire.Record record;
            public float expiresAt;
        }

        private sealed class EnemyVfxDyingBody
        {
            public AIActor actor;
            public float until;
        }

        private struct PlayerViewport
        {
            public Rect bounds;
            public Guid process;
            public uint epoch;
            public uint sequence;
            public int floor;
            public float receivedAt;
            /// <summary>
            /// The process must be non-empty and equal to identity, and epoch and floor must also
            /// match. A viewport whose process is still Guid.Empty, as in a default struct, never
            /// matches.
            /// </summary>
            public bool Matches(Guid identity, uint currentEpoch, int currentFloor)
            {
                return process != Guid.Empty && process == identity && epoch == currentEpoch && floor == currentFloor;
            }
        }

        private sealed class EnemyViewportScope
        {
            public Rect bounds;
            public SpeculativeRigidbody target;
            public AIActor teleportActor;
            public RoomHandler destination;
            public float minimumDistanceSquared;
            public float maximumDistanceSquared;
            public bool hasViewport;
            public bool redirecting;
            public List<SpeculativeRigidbody> additionalTargets;
        }

        private sealed class ReplicaHand
        {
            public Vector3 restPosition;
            public Renderer renderer;
            public tk2dSprite[] outlines = NoOutlineSprites;
            public PlayerHandController controller;
        }

        private sealed class ReplicaStackView
        {
            public int id;
            public string actorGuid = "-";
            public AIActor actor;
            public AIShooter shooter;
            public tk2dSpriteAnimator animator;
            public Gun gun, posedGun;
            /// <summary>
            /// Starts at -2 and is stored alongside other negative starting values, so comparisons
            /// against a freshly sampled value differ on the first tick.
            /// </summary>
            public int lastTickClipIndex = -2;
            public int lastTickShadowSprite = -1;
            public string[] heldWeaponClips = NoHeldWeaponClips;
            public EnemyGunPose lastGunPose;
            public GunHandController[] gunHands;
            public tk2dBaseSprite gunHandsGunSprite;
            public ReplicaGunHandStack[] gunHandStacks;
            public tk2dBaseSprite gunSprite;
            public bool primed;
            public bool introHidesWeapons;
            public bool bulletBro;
            public bool noStack;
            public int handCount = -1;
            public Renderer shadow, introShadowDummy;
            public tk2dBaseSprite shadowSprite;
            public int shadowSid = -1;
            public uint lastTickSampleSeq;
            public byte lastTickBits;
            public bool lastTickCached;
            public bool silhouettePrimed;
            public bool preWeaponsVisible;
            public bool stackVisible = true;
            public bool gunShown = true, handShown = true, shadowShown, dummyShown;
            public bool hasShadow, hasIntroShadowDummy;
            public ReplicaHand[] hands = NoHands;
            public tk2dSprite[] gunOutlines = NoOutlineSprites;
        }

        private sealed class HostWeaponSampleCache
        {
            public AIActor actor;
            public AIShooter shooter;
            public Gun shooterGun;
            public List<PlayerHandController> shooterHands;
            public GunHandController[] gunHands;
            public Gun[] gunHandGuns;
            public PlayerHandController[][] gunHandPlayers;
        }

        private sealed class ReplicaGunHandStack
        {
            public GunHandController controller;
            public Gun gun;
            public tk2dBaseSprite sprite;
            public tk2dSprite hand;
            public Transform handTransform;
            public Transform handAnchor;
            public int lastSlot = -1;
            public Vector3 handRestPosition;
            public Renderer[] gunDrawn = NoRenderers;
            public Renderer[] handDrawn = NoRenderers;
        }

        private sealed class EnvironmentState
        {
            public int id;
            public byte kind, lastStatus;
            public uint revision;
            public Vector2 position;
            public float hitPoints, lastPublished;
            public int tableSourceWire;
            public FlippableCover tablePrefab;
            public float convergenceUntil;
            public uint convergenceRevision;
            public float replayOnSnapshotAt;
            public bool destroyed, terminalTrigger;
            public DraGunRoomPlaceable waitingDragunBridge;
            public float dragunBridgeDiscoveryAt;
            public byte chestCarrySlot;
            public uint chestCarryToken;
            public bool chestCarryApplied;
            public bool coopChest;
            public bool chestRevival;
            public bool truthChest;
            public byte switchDirection;
            public Chest fuseChest;
            public float fuseKillRepublishUntil;
            public ShrineChestResult bossRewardChest;
            public bool bossRewardChestSpawned;
            public Chest bossRewardChestInstance;
        }

        private sealed class ClientEnvironmentRequest
        {
            public int id;
            public uint txn;
            public byte[] packet;
            public float firstSentAt, nextRetryAt;
            public int attempts;
        }

        private struct ChestKeyEscrow
        {
            public int id;
            public bool ratKey;
            public PlayerConsumables payer;
            public float queuedAt;
            /// <summary>
            /// Gives back exactly one key: a Resourceful Rat key when ratKey is set, otherwise a
            /// key bullet. Calling it twice refunds twice.
            /// </summary>
            public void Refund() { if (ratKey) payer.ResourcefulRatKeys += 1; else payer.KeyBullets += 1; }
        }

        private sealed class FrozenEnvironmentId
        {
            public byte kind;
            public int id;
        }

        private sealed class PendingEnvironmentRequest
        {
            public int slot;
            public CrestOfferingFrame crestOffering;
            public TorchEvent torch;
            public DemonFaceWaterEvent demonFaceWater;
            public NpcPersonalVariant personalVariant;
            public byte[] packet;
            public uint txn;
            public int floor;
            public uint epoch, connectionGeneration;
            public float receivedAt;
            public float trapRetryAt;
            public byte trapAck;
            public PeerHandle source;
        }

        private sealed class HostEnvironmentQueue
        {
            public Peer connection;
            public readonly Queue<PendingEnvironmentRequest> requests = new Queue<PendingEnvironmentRequest>();
        }

        /// <summary>
        /// Id-indexed lookup of floor components of type T. entries holds every added item. byId
        /// maps each environment id to the newest entry with that id, and each entry's previous
        /// field links to the next-older one, forming a singly linked chain per id.
        /// </summary>
        private sealed class FloorTrapTargets<T> where T : Component
        {
            private struct Entry
            {
                public T item;
                public Vector3 position;
                public int previous;
            }
            private readonly List<Entry> entries = new List<Entry>();
            /// <summary>
            /// Indices are stored plus one so that 0 can end a chain. A missed TryGetValue also
            /// yields 0, which reads as an empty chain.
            /// </summary>
            private readonly Dictionary<int, int> byId = new Dictionary<int, int>(); // head+1
            private readonly bool allowNearest, preferFirstExact;
            public FloorTrapTargets(bool allowNearest, bool preferFirstExact = false)
            { this.allowNearest = allowNearest; this.preferFirstExact = preferFirstExact; }
            public void Clear() { byId.Clear(); entries.Clear(); }
            public void Add(T item)
            {
                // Position is captured at Add time and later lets FindExact detect that an item
                // has moved.
                int id = EnvironmentId(6, item);
                int previous;
                byId.TryGetValue(id, out previous);
                // Walks the existing chain and stops when this exact object is already present, so
                // re-adding an item does not duplicate it.
                for (int cursor = previous; cursor != 0; cursor = entries[cursor - 1].previous)
                    if (ReferenceEquals(entries[cursor - 1].item, item)) return;
                // Example: adding A with id 5 gives entries[0] with previous 0 and byId[5]=1.
                // Adding B with id 5 gives entries[1] with previous 1 and byId[5]=2, so the chain
                // runs 2 → 1 → end.
                entries.Add(new Entry { item = item, previous = previous, position = item.transform.position });
                byId[id] = entries.Count;
            }
            public bool ContainsId(int id) { return byId.ContainsKey(id); }
            private static Transform LiveTransform(T item, bool active)
            { return item != null && item.gameObject.activeInHierarchy == active ? item.transform : null; }
            /// <summary>
            /// Scans every entry in the id's chain, newest first, and keeps the best candidate
            /// rather than the first match. Returns null when the id was never added or nothing
            /// qualifies.
            /// </summary>
            public T FindExact(int id, Vector2 position, bool active)
            {
                int cursor;
                if (!byId.TryGetValue(id, out cursor)) return null;
                T selected = default(T);
                while (cursor != 0)
                {
                    Entry entry = entries[cursor - 1];
                    cursor = entry.previous;
                    Transform transform = LiveTransform(entry.item, active);
                    if (transform == null) continue;
                    Vector3 live = transform.position;
                    // Without nearest matching, a candidate must lie within 8 world units of the
                    // requested position, since 64 is that distance squared.
                    if (!allowNearest && ((Vector2)live - position).sqrMagnitude > 64f)
                        continue;
                    // A candidate that has moved since Add is kept only if its id, recomputed now,
                    // still equals the requested id.
                    if ((live.x != entry.position.x || live.y != entry.position.y || live.z != entry.position.z) && EnvironmentId(6, entry.item) != id)
                        continue;
                    // Tie-break between qualifying candidates. When active is requested and
                    // preferFirstExact is off, the higher instance ID wins; in every other case
                    // the lower one wins. Example: with candidates 40 and 12 under active=true,
                    // the result is 40, or 12 when preferFirstExact is set.
                    if (selected != null && !(!preferFirstExact && active ? entry.item.GetInstanceID() > selected.GetInstanceID() : entry.item.GetInstanceID() < selected.GetInstanceID()))
                        continue;
                    selected = entry.item;
                }
                return selected;
            }
            /// <summary>
            /// Linear scan over all entries regardless of id. Returns null unless nearest matching
            /// was enabled in the constructor.
            /// </summary>
            public T FindNearest(Vector2 position, bool active)
            {
                if (!allowNearest) return null;
                T selected = default(T);
                // best starts at 4, which is squared distance, so only items within 2 units are
                // considered. An item at exactly 2 units still qualifies because of the tie rule
                // below.
                float best = 4f;
                foreach (Entry entry in entries)
                {
                    Transform transform = LiveTransform(entry.item, active);
                    if (transform == null) continue;
                    float distance = ((Vector2)transform.position - position).sqrMagnitude;
                    // A strictly closer item always replaces the current pick. At equal distance,
                    // the higher instance ID wins. Example: two items at squared distance 1 with
                    // IDs 10 and 20 return the one with ID 20.
                    if (distance >= best && (distance != best || (selected != null && entry.item.GetInstanceID() <= selected.GetInstanceID()))) continue;
                    best = distance;
                    selected = entry.item;
                }
                return selected;
            }
        }

        private sealed class FireplaceBinding
        {
            public FireplaceController fireplace;
            public Dungeon dungeon;
            public RoomHandler room;
            public SecretRoomManager[] doors;
        }

        private sealed class FireplaceTerminal
        {
            public FireplaceEvent value;
            public float retryAt;
        }

        internal static class FloorWindowState
        {
            public static float Decay(float timer, float dt)
            { return timer > 0f ? timer > dt ? timer - dt : 0f : timer; }
            /// <summary>
            /// Returns -1 for every input, a value that Decay then leaves untouched.
            /// </summary>
            public static float Complete(float timer, bool descriptorMatches) { return -1f; }
            public static string PoseGate(bool pendingStart, bool followWindow, bool floorEstablished)
            { return followWindow ? pendingStart ? "pending-start" : "follow-window" : pendingStart && !floorEstablished ? "pending-start" : null; }
        }

        private sealed class DeferredFloorRequest
        {
            public byte kind;
            public uint epoch;
            public int floor;
        }

        private sealed class FloorDescriptor
        {
            public uint epoch;
            public int generation;
            public int seed;
            public int nextIndex;
            public string scene;
            public bool restart;
            public bool resume;
            public bool rainbow;
            public byte lobbyMembers;
            public byte bossRushMode;
            public byte cloneSlot;
            public byte pastMode;
            public byte arkReset;
            public byte shortcutFloor;
            public bool firstShortcutFloor;
            public byte[] ratSolution;
            public string customFloorKey;
        }

        private sealed class ForgeHammerBinding
        {
            internal ForgeHammerController Hammer;
            internal RoomHandler Room;
            internal IntVector2 PlacedPosition;
            internal ushort Id;
            internal uint Sequence;
            internal uint Impact;
            internal uint AppliedImpact;
            internal Vector2 TargetPosition;
            internal tk2dSpriteAnimator[] Animators;
            internal bool[] AnimatorEnabled;
            internal ForgeHammerFrame Latest;
            internal float PublishAt;
            internal bool Replica;
            internal byte TargetSlot = 255;
            /// <summary>
            /// Preallocated with room for 12 ids. The list still grows if more are added.
            /// </summary>
            internal readonly List<uint> ImpactProjectiles = new List<uint>(12);
        }

        private sealed class HookTiming
        {
            public MethodInfo method;
            public long ticks;
            public long calls;
            public string cam;
        }

        sealed class GenAuthoritySendState
        {
            public byte[] snapshot;
            public Guid incarnation;
            public int cursor;
            public float retryAt;
        }

        /// <summary>
        /// Gives a wrapped coroutine its own continuous UnityEngine.Random sequence. Each step
        /// swaps the saved generation state in, runs the step, saves the advanced state, and puts
        /// the caller's state back, so random draws on either side never disturb the other.
        /// </summary>
        private sealed class RandomIsolatedEnumerator : IEnumerator, IDisposable
        {
            private readonly IEnumerator inner;
            private UnityEngine.Random.State generationState;
            private bool hasState;
            public RandomIsolatedEnumerator(IEnumerator inner) { this.inner = inner; }
            public object Current { get { return inner.Current; } }
            public bool MoveNext()
            {
                UnityEngine.Random.State caller = UnityEngine.Random.state;
                // No state is saved before the first step, so that step starts from whatever state
                // the caller has at that moment.
                if (hasState) UnityEngine.Random.state = generationState;
                try
                {
                    return inner.MoveNext();
                }
                finally
                {
                    generationState = UnityEngine.Random.state;
                    hasState = true;
                    UnityEngine.Random.state = caller;
                }
            }
            /// <summary>
            /// Forgetting the saved state means the next step starts over from the caller's Random
            /// state at that time.
            /// </summary>
            public void Reset() { inner.Reset(); hasState = false; }
            public void Dispose()
            {
                IDisposable disposable = inner as IDisposable;
                if (disposable == null) return;
                UnityEngine.Random.State caller = UnityEngine.Random.state;
                // Dispose runs under the generation state because disposing an iterator can
                // execute its pending finally blocks. The state after Dispose is not saved back.
                if (hasState) UnityEngine.Random.state = generationState;
                try { disposable.Dispose(); }
                finally { UnityEngine.Random.state = caller; }
            }
        }

        /// <summary>
        /// Diagnostic probe of a running generation iterator. It holds the iterator only through a
        /// WeakReference, so the probe never keeps the iterator alive, and it reports "collected"
        /// once the iterator has been freed.
        /// </summary>
        private sealed class NativeGenerationRecord
        {
            private readonly WeakReference native;
            private readonly FieldInfo programCounter;
            private readonly FieldInfo asyncOperation;
            public string stage, instance, iterator, status = "created";
            public long moves;
            public uint epoch;
            public int floor;
            public string pc = "unknown", sampleStatus = "unobserved";
            public float sampleAt = -1f, lastStepAt = -1f;
            public NativeGenerationRecord(IEnumerator iterator)
            {
                native = new WeakReference(iterator);
                Type type = iterator.GetType();
                this.iterator = type.FullName;
                // Looks up the iterator's internal state-counter field under either of two names,
                // whichever its type declares. Non-public fields are included.
                programCounter = type.GetField("$PC", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? type.GetField("<>1__state", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                asyncOperation = type.GetField("async", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The async field is used only when its declared type is exactly AsyncOperation.
                // Otherwise it is ignored.
                if (asyncOperation != null && asyncOperation.FieldType != typeof(AsyncOperation)) asyncOperation = null;
            }
            public string Age(float observedAt)
            {
                float age = Time.realtimeSinceStartup - observedAt;
                // Reports seconds elapsed with three decimals in invariant culture. Negative
                // stamps, such as the -1 defaults, future stamps, NaN and infinity all give
                // "unknown".
                return observedAt < 0f || age < 0f || float.IsNaN(age) || float.IsInfinity(age)
                    ? "unknown" : age.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
            }
            public string ProgramCounter(object target)
            {
                // Gives "unknown" when no counter field was found and "unavailable" when reading
                // the field throws.
                try { return programCounter == null ? "unknown" : Convert.ToString(programCounter.GetValue(target)); }
                catch (Exception) { return "unavailable"; }
            }
            /// <summary>
            /// Builds a compact status string, for example
            /// "pcNow=3/asyncDone=False/activation=True/progress=0.900". The async part becomes
            /// "n/a", "none" or "unavailable" when it cannot be read.
            /// </summary>
            public string ReadNativeState()
            {
                object target = native.Target;
                if (target == null) return "pcNow=collected/async=collected";
                string state = "pcNow=" + ProgramCounter(target);
                if (asyncOperation == null) return state + "/async=n/a";
                try
                {
                    AsyncOperation async = asyncOperation.GetValue(target) as AsyncOperation;
                    return state + (async == null ? "/async=none" : "/asyncDone=" + async.isDone + "/activation=" + async.allowSceneActivation
                        + "/progress=" + async.progress.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                }
                catch (Exception) { return state + "/async=unavailable"; }
            }
        }

        private sealed partial class NativeGenerationStep : IEnumerator, IDisposable
        {
            private readonly EtgMultiplayerPlugin owner;
            private readonly IEnumerator inner;
            public readonly NativeGenerationRecord record;
            private readonly IEnumerator native;
            private readonly long serial;
            private readonly uint epoch;
            private readonly int floor;
            private readonly float started;
            private float nextLog;
        }

        private sealed class FreezeHitOwner { public int slot; }

        private sealed class FreezeHitAction
        {
            public byte kind;
            public Guid target;
            public float amount, partial;
            public byte stunFlags;
            public float stunDuration;
            public FreezeEffectSource source;
        }

        private sealed class FreezeEffectSourceEntry
        {
            public FreezeEffectSource source;
            public GameActorEffect effect;
            public Projectile directProjectile;
        }

        private sealed class FuselierTrapOwner
        {
            public int key;
            public TrapSpawnerController spawner;
            public AIActor actor;
            public int enemy;
            /// <summary>
            /// Ordinals start at 1.
            /// </summary>
            public ushort nextOrdinal = 1;
        }

        private sealed class FuselierTrapBinding
        {
            public FuselierTrapOwner owner;
            public int enemy;
            public ushort ordinal;
        }

        private sealed class FuselierTrapCapture
        {
            public FuselierTrapOwner owner;
            public FuselierTrapBinding binding;
            public GameObject poofPrefab;
            public ushort ordinal;
            /// <summary>
            /// Trap count in the spawner's list, taken before the wrapped spawn runs.
            /// </summary>
            public int priorCount;
        }

        private sealed class FuselierTrapReplica
        {
            public GameObject trapPrefab;
            public GameObject poofPrefab;
            public GameObject instance;
            public int enemy;
            public ushort ordinal;
            public float additionalTriggerDelay;
            public RoomHandler room;
        }

        private sealed class FuselierTrapPoof { public GameObject instance; public RoomHandler room; }

        /// <summary>
        /// Wraps a Fuselier trap-spawn coroutine. While each step runs, the static
        /// fuselierTrapCapture points at this spawn's capture, and the previous value is restored
        /// afterwards, so nested wrappers each see their own capture. When a step reports the end,
        /// the capture is handed to CaptureFuselierTrapSpawn.
        /// </summary>
        private sealed class FuselierSpawnTrapIterator : IEnumerator
        {
            private readonly EtgMultiplayerPlugin plugin;
            private readonly FuselierTrapOwner owner;
            private readonly FuselierTrapCapture capture;
            private readonly IEnumerator inner;
            public FuselierSpawnTrapIterator(EtgMultiplayerPlugin plugin, FuselierTrapOwner owner, IEnumerator inner)
            {
                this.plugin = plugin; this.owner = owner; this.inner = inner;
                // Reads the spawner's trap list by reflection to record its size before any step
                // of the wrapped coroutine has run.
                List<GameObject> current = (List<GameObject>)FuselierTrapList.GetValue(owner.spawner);
                capture = new FuselierTrapCapture { owner = owner, poofPrefab = owner.spawner.PoofVfx, priorCount = current.Count };
            }
            public object Current { get { return inner.Current; } }
            /// <summary>
            /// The previous capture is restored in finally, so an exception inside a step cannot
            /// leave this capture exposed to later code.
            /// </summary>
            public bool MoveNext() { bool more; FuselierTrapCapture previous = fuselierTrapCapture; fuselierTrapCapture = capture; try { more = inner.MoveNext(); } finally { fuselierTrapCapture = previous; } if (!more) plugin.CaptureFuselierTrapSpawn(owner, capture); return more; }
            public void Reset() { inner.Reset(); }
        }

        /// <summary>
        /// Wraps a Fuselier trap-destroy coroutine. It sets the static capture around each step in
        /// the same way as the spawn wrapper, and reports the trap's instance ID and last known
        /// position when the wrapped coroutine ends.
        /// </summary>
        private sealed class FuselierDestroyTrapIterator : IEnumerator
        {
            private readonly EtgMultiplayerPlugin plugin;
            private readonly FuselierTrapBinding binding;
            private readonly FuselierTrapCapture capture;
            private readonly IEnumerator inner;
            private readonly int instance;
            private Vector3 position;
            private readonly GameObject trap;
            public FuselierDestroyTrapIterator(EtgMultiplayerPlugin plugin, FuselierTrapBinding binding, GameObject trap, IEnumerator inner)
            {
                this.plugin = plugin; this.binding = binding; this.trap = trap; this.inner = inner;
                // The instance ID and starting position are recorded up front because the trap
                // object may be destroyed while the coroutine runs.
                instance = trap.GetInstanceID(); position = trap.transform.position;
                // The poof prefab is null when the owning spawner has already been destroyed.
                capture = new FuselierTrapCapture { owner = binding.owner, binding = binding, poofPrefab = binding.owner.spawner == null ? null : binding.owner.spawner.PoofVfx, ordinal = binding.ordinal };
            }
            public object Current { get { return inner.Current; } }
            /// <summary>
            /// The position is refreshed on each step only while the trap still exists, so the end
            /// callback receives its last live position.
            /// </summary>
            public bool MoveNext() { if (trap != null) position = trap.transform.position; bool more; FuselierTrapCapture previous = fuselierTrapCapture; fuselierTrapCapture = capture; try { more = inner.MoveNext(); } finally { fuselierTrapCapture = previous; } if (!more) plugin.CaptureFuselierTrapDestroy(binding, instance, position); return more; }
            public void Reset() { inner.Reset(); }
        }
    }
}
