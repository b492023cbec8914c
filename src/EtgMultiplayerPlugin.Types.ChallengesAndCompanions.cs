/*
 * Holds the nested state records that the multiplayer plugin keeps for challenge rooms, challenge
 * friendly fire, checkpoint transfer, chest carrying, enemy hits, run statistics, companions and
 * custom chests, most of them plain field bags with collections created up front. A few carry
 * logic of their own. `ChallengeParticipant` reads a local player when one is present and
 * otherwise falls back to reported remote values. `CheckpointSender` picks the stored bytes, the
 * raw length and a SHA-256 digest of the plaintext. The Harmony patch classes set the shared
 * static `nativeCombatOwner` in a prefix, pass the prior value through `__state`, and put it back
 * in a finalizer. `DelayedCombatOwnerPatch` also records owners per effect and can wrap returned
 * enumerators so they carry the owner along.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The wave counter, catalog id and the link packet's next-send time sit next to the
        /// modifier and its `ChallengeRoomGroup`. `ProjectileIds` is readonly, so the list instance
        /// is fixed for the object's lifetime and callers can only fill or clear it in place.
        /// </summary>
        private sealed class CircleBurstHostWave
        {
            internal CircleBurstChallengeModifier Modifier;
            internal ChallengeRoomGroup Group;
            internal ushort CatalogId;
            internal uint Wave;
            internal bool TellCaptured;
            internal bool TellEnded;
            internal GameObject TellInstance;
            internal Vector3 TellPosition;
            internal Quaternion TellRotation;
            internal float NextTellSendAt;
            internal byte[] LinkPacket;
            internal float NextLinksSendAt;
            internal readonly List<uint> ProjectileIds = new List<uint>();
        }
        /// <summary>
        /// The client-side wave record stores room, generation and wave numbers as separate fields,
        /// so any match against a host wave has to compare all of them. `Links` maps an int key to
        /// a `ChainLightningModifier` and can hold at most one modifier per key.
        /// </summary>
        private sealed class CircleBurstClientWave
        {
            internal int Room;
            internal uint Generation;
            internal uint Wave;
            internal ushort CatalogId;
            internal bool TellReceived;
            internal bool TellApplied;
            internal bool TellEnded;
            internal Vector3 TellPosition;
            internal Quaternion TellRotation;
            internal GameObject Tell;
            internal bool LinksComplete;
            internal uint[] ProjectileIds;
            internal readonly Dictionary<int, ChainLightningModifier> Links =
                new Dictionary<int, ChainLightningModifier>();
        }
        /// <summary>
        /// The zone arrays and `Subscribers` start as zero-length arrays rather than null, so code
        /// can read `Length` or loop over them before any zone data is assigned. The readonly
        /// collections are created once per group and can only be changed in place.
        /// </summary>
        private sealed class ChallengeRoomGroup
        {
            public ZoneControlChallengeModifier ZoneModifier;
            public float ZoneProgress;
            public FlippableCover[] ZoneBoxes = new FlippableCover[0];
            public PlayerController[] ZoneSubscribers = new PlayerController[0];
            public Vector2[] ZonePositions = new Vector2[0];
            public bool[] ZoneOccupied = new bool[0];
            public RoomHandler Room;
            public ChallengeManager Manager;
            public uint Generation;
            public bool LocalActive;
            public float StartedAt;
            public bool ForceStopped;
            public Coroutine Announcement;
            /// <summary>
            /// Keyed by rigidbody, so each body holds at most one poison point; a second write with
            /// the same body replaces the earlier point.
            /// </summary>
            public readonly Dictionary<SpeculativeRigidbody, ChallengePoisonPoint> PoisonPoints =
                new Dictionary<SpeculativeRigidbody, ChallengePoisonPoint>();
            public readonly List<BasicTrapController> FlameTraps = new List<BasicTrapController>();
            public readonly List<SkyRocket> SkyRockets = new List<SkyRocket>();
            public readonly List<MinorBreakable> ProjectileBreakables = new List<MinorBreakable>();
            public PlayerController[] Subscribers = new PlayerController[0];
            public readonly List<ChallengeParticipant> Participants = new List<ChallengeParticipant>();
            public readonly List<ChallengeBinding> Bindings = new List<ChallengeBinding>();
            /// <summary>
            /// One uint per int key; assigning through the indexer overwrites the old value instead
            /// of adding a second one.
            /// </summary>
            public readonly Dictionary<int, uint> OwnerEvents = new Dictionary<int, uint>();
        }
        private sealed class ChallengePoisonPoint
        {
            public Vector2 Point;
            public Vector2 Velocity;
        }
        /// <summary>
        /// Per-shot friendly-fire bookkeeping: damage and pierce counters, byte-sized flag and
        /// damage-type masks, several one-way booleans, and the collision context of the latest
        /// contact.
        /// </summary>
        private sealed class ChallengeFriendlyFireArmedShot
        {
            public int OwnerSlot;
            public uint ShotId;
            public int RoomKey;
            public uint Generation;
            public float Damage;
            public float BaseDamage;
            public int NativeHitCount;
            public int RemainingPierces;
            public byte Flags;
            public byte DamageTypes;
            public uint HitIndex;
            public bool ClaimSent;
            public bool BlankSent;
            public bool HitPending;
            public bool VisualEnded;
            public bool VictimConsumed;
            public float NextArmAt;
            public Projectile SourceProjectile;
            public GameActorFireEffect FireEffect;
            public ChallengeFriendlyFireWire.ShotData Source;
            public Vector2 Contact;
            public Vector3 HitPosition;
            public Vector2 HitCenter;
            public List<PixelCollider> ContactColliders;
            public byte ClaimedVictims;
            /// <summary>
            /// A FIFO queue, so pending victim events are taken out in the order they were added.
            /// </summary>
            public readonly Queue<ChallengeFriendlyFireWire.Event> PendingVictims =
                new Queue<ChallengeFriendlyFireWire.Event>();
        }
        private sealed class ChallengeFriendlyFireHitResult
        {
            public ChallengeFriendlyFireWire.Event Value;
            public bool LocalDamageApplied;
            public bool LocalShotAdvanced;
            public bool ImpactPlayed;
        }
        /// <summary>
        /// `Hits` allows one result per uint key, so a repeated key overwrites its earlier result
        /// rather than adding a second entry.
        /// </summary>
        private sealed class ChallengeFriendlyFireShotResult
        {
            public readonly Dictionary<uint, ChallengeFriendlyFireHitResult> Hits =
                new Dictionary<uint, ChallengeFriendlyFireHitResult>();
            public bool Stopped;
            public bool LocalShotStopped;
        }
        private sealed class ChallengeFriendlyFireRequest
        {
            public ChallengeFriendlyFireWire.Event Value;
            public float NextSend;
        }
        /// <summary>
        /// `Recipients` keeps one uint per `PeerHandle`, so each peer appears at most once for a
        /// given delivery.
        /// </summary>
        private sealed class ChallengeFriendlyFireDelivery
        {
            public ChallengeFriendlyFireWire.Event Value;
            public float NextSend;
            public readonly Dictionary<PeerHandle, uint> Recipients =
                new Dictionary<PeerHandle, uint>();
        }
        private sealed class ChallengePlaceable
        {
            internal ChallengePlaceableWire.Record Record;
            internal RoomHandler Room;
            internal GameObject Instance;
            internal BasicTrapController Trap;
            internal MinorBreakable Minor;
            internal ForgeHammerController Hammer;
            internal uint Sequence;
            internal float PublishAt;
            internal bool NativeStarted;
        }
        /// <summary>
        /// Describes a challenge participant who is either a local `PlayerController` or a remote
        /// peer with a rigidbody. Each computed property below prefers the live `Player` and falls
        /// back to the reported or peer-side values when `Player` is null.
        /// </summary>
        private sealed class ChallengeParticipant
        {
            public int Slot;
            public PlayerController Player;
            public Peer Peer;
            public SpeculativeRigidbody Body;
            public float ReportedEntryAge;
            public float ReportedAt;
            public int ReportedGunCount;

            /// <summary>
            /// When `Player` is null this reads `Body.UnitCenter`, so `Body` must be set for any
            /// participant without a local player.
            /// </summary>
            public Vector2 Position =>
                Player != null ? Player.CenterPosition : Body.UnitCenter;
            /// <summary>
            /// Three tiers: the current gun's angle; with no gun, the angle of `unadjustedAimPoint`
            /// via `Atan2Degrees`; with no player, the peer's `remoteGunAngle` multiplied by the
            /// constant, so a value of 1000 gives 5.493248.
            /// </summary>
            public float Aim => Player != null && Player.CurrentGun != null
                ? Player.CurrentGun.CurrentAngle
                : Player != null
                    ? BraveMathCollege.Atan2Degrees(Player.unadjustedAimPoint.XY())
                    : Peer.remoteGunAngle * 0.005493248f;
            /// <summary>
            /// Locally this is the realtime elapsed since the player entered the current room.
            /// Remotely it adds the time since the report to the reported age: a `ReportedEntryAge`
            /// of 2.0 taken at `ReportedAt` 100, read at realtime 103.5, gives 5.5.
            /// </summary>
            public float EntryAge => Player != null
                ? Time.realtimeSinceStartup - Player.RealtimeEnteredCurrentRoom
                : ReportedEntryAge + Time.realtimeSinceStartup - ReportedAt;
            /// <summary>
            /// Counts the local inventory's `AllGuns` live, while a remote participant only returns
            /// the last `ReportedGunCount`.
            /// </summary>
            public int GunCount => Player != null
                ? Player.inventory.AllGuns.Count
                : ReportedGunCount;
        }
        /// <summary>
        /// Links one `ChallengeModifier` instance to its group, prefab and catalog id, and keeps
        /// per-binding dictionaries of health-haver overrides, attack weights and
        /// `HighPriestMergoBehavior` cooldowns, each with one value per key.
        /// </summary>
        private sealed class ChallengeBinding
        {
            public ChallengeRoomGroup Group;
            public ChallengeModifier Modifier;
            public ChallengeModifier Prefab;
            public ushort CatalogId;
            public bool Started;
            public bool InvokingLifecycle;
            public PlayerController[] Subscribers;
            public float BlobCooldown;
            public AIBulletBank Bank;
            public Action<Projectile> BankObserver;
            public GameObject KingCrown;
            public AIActor Boss;
            public float BossTimeScale;
            public readonly Dictionary<HealthHaver, bool> DamageOverrides =
                new Dictionary<HealthHaver, bool>();
            public readonly Dictionary<AttackBehaviorGroup.AttackGroupItem, float> AttackWeights =
                new Dictionary<AttackBehaviorGroup.AttackGroupItem, float>();
            public readonly Dictionary<HighPriestMergoBehavior, float> AttackCooldowns =
                new Dictionary<HighPriestMergoBehavior, float>();
        }
        /// <summary>
        /// Receive-side buffers for a checkpoint transfer: the stored bytes, the digest, the output
        /// bytes, a per-chunk flag array, a received counter and the raw length.
        /// </summary>
        private sealed class CheckpointReceiver
        {
            public byte[] stored;
            public byte[] digest;
            public byte[] bytes;
            public bool[] chunks;
            public int received;
            public int rawLength;
        }
        private sealed partial class CheckpointSender
        {
            /// <summary>
            /// Passes `deflate` false and `maximum` 0 to the two-argument overload, so the stored
            /// bytes are the payload array itself and `rawLength` ends up 0.
            /// </summary>
            public CheckpointSender(byte[] payload) : this(payload, false, 0)
            {
            }

            /// <summary>
            /// Deflated (when asked and smaller, up to maximum raw bytes) or plain, as TickHostRestoreTransfers does for
            /// the host's resume checkpoint.
            /// </summary>
            public CheckpointSender(byte[] payload, bool deflate, int maximum)
                : this(payload, deflate ? (CheckpointDeflate.TryCompress(payload, maximum) ?? payload) : payload, PlaintextDigest(payload))
            {
            }

            /// <summary>
            /// `rawLength` is 0 only when `stored` is the very same array as `payload`; otherwise
            /// it records the uncompressed size. For example, a 10,000-byte payload deflated to
            /// 3,000 bytes leaves `bytes.Length` at 3000 and `rawLength` at 10000. The digest is
            /// taken as given; both other overloads pass the hash of the uncompressed payload.
            /// </summary>
            public CheckpointSender(byte[] payload, byte[] stored, byte[] plaintextDigest)
            {
                bytes = stored;
                // A reference check, not a content check: a separate array with identical bytes
                // still counts as transformed and gets `payload.Length`.
                rawLength = ReferenceEquals(stored, payload)
                    ? 0
                    : payload.Length;
                digest = plaintextDigest;
            }

            /// <summary>
            /// Returns the 32-byte SHA-256 hash of the payload. A new hasher is created for each
            /// call and disposed by the `using` declaration; a null payload makes `ComputeHash`
            /// throw `ArgumentNullException`.
            /// </summary>
            public static byte[] PlaintextDigest(byte[] payload)
            {
                using var sha = System.Security.Cryptography.SHA256.Create();
                return sha.ComputeHash(payload);
            }

            public byte[] bytes;
            public byte[] digest;
            public int rawLength;
            /// <summary>
            /// `cursor`, `nextSend`, `passCompletedAt` and `passes` start at their initializers (0,
            /// 0, -1 and 0) and are only changed by code outside these constructors.
            /// </summary>
            public int cursor;
            public float nextSend;
            public float passCompletedAt = -1f;
            public int passes;
        }
        /// <summary>
        /// The host-side barrier has one Guid-keyed roster, one quiet set and one receiver map, so
        /// each Guid holds at most one peer, one quiet mark and one `CheckpointReceiver`.
        /// `stableSince` starts at -1 rather than 0.
        /// </summary>
        private sealed class HostCheckpointBarrier
        {
            public Guid id;
            public FloorDescriptor floor;
            public bool next;
            public bool capturing;
            public string custom;
            public float started;
            public float lastSend;
            public float stableSince = -1f;
            public readonly Dictionary<Guid, Peer> roster =
                new Dictionary<Guid, Peer>();
            public readonly HashSet<Guid> quiet = new HashSet<Guid>();
            public readonly Dictionary<Guid, CheckpointReceiver> receivers =
                new Dictionary<Guid, CheckpointReceiver>();
            public readonly Dictionary<int, CheckpointPlayer> players =
                new Dictionary<int, CheckpointPlayer>();
        }
        /// <summary>
        /// The client-side barrier holds at most one `CheckpointSender`, together with its epoch,
        /// floor, slot and timing fields.
        /// </summary>
        private sealed class ClientCheckpointBarrier
        {
            public Guid id;
            public Guid host;
            public uint epoch;
            public int floor;
            public byte slot;
            public bool capture;
            public bool acknowledged;
            public float lastSeen;
            public float lastSend;
            public CheckpointSender sender;
        }
        /// <summary>
        /// The readonly lists `records`, `chests` and `resolved` are created empty for each pending
        /// carry and can only be filled in place; the retry state sits in `firstSentAt`,
        /// `nextRetryAt` and `attempts`.
        /// </summary>
        private sealed class PendingChestCarry
        {
            public uint token;
            public byte[] packet;
            public ChestTeleporterItem item;
            public Chest source;
            public int sourceId;
            public bool sourceAccepted;
            public bool authorityReceived;
            public bool acknowledged;
            public bool slow;
            public bool resolveGiveUpLogged;
            public float firstSentAt;
            public float nextRetryAt;
            public int attempts;
            public readonly List<ChestCarryWire.Record> records = new List<ChestCarryWire.Record>();
            public readonly List<CachedChestData> chests = new List<CachedChestData>();
            public readonly List<bool> resolved = new List<bool>();
        }
        /// <summary>
        /// Host-side chest carry keyed by a long, with four readonly lists created empty per
        /// instance.
        /// </summary>
        private sealed class HostChestCarry
        {
            public long key;
            public uint token;
            public int slot;
            public bool doubleTeleporters;
            public int floorReceived;
            public ChestTeleporterItem localItem;
            public readonly List<ChestCarryWire.Record> records = new List<ChestCarryWire.Record>();
            public readonly List<CachedChestData> localData = new List<CachedChestData>();
            public readonly List<bool> resolved = new List<bool>();
            public readonly List<int> lastAttemptedFloor = new List<int>();
        }
        /// <summary>
        /// Pairs an `IEnumerator` with the `MonoBehaviour` it is stored with and a co-op flag.
        /// </summary>
        private sealed class CoopChestTransform
        {
            public bool coop;
            public IEnumerator routine;
            public MonoBehaviour owner;
        }
        /// <summary>
        /// Per-peer delivery state for a coin baseline snapshot, tracked by incarnation and wire
        /// Guids, an epoch, a cursor into the snapshot and the next delivery time.
        /// </summary>
        private sealed class CoinBaselineDelivery
        {
            internal Peer peer;
            internal Guid incarnation;
            internal Guid wire;
            internal uint epoch;
            internal CoinBaselineWire.Snapshot snapshot;
            internal int cursor;
            internal float nextAt;
        }
        /// <summary>
        /// The value kept in the static `nativeCombatOwner` field and handed between the Harmony
        /// prefixes and finalizers as `__state`. It bundles the plugin reference with a slot,
        /// floor, epoch, session and participant, plus the relay flag.
        /// </summary>
        private sealed class NativeCombatOwner
        {
            public EtgMultiplayerPlugin plugin;
            public int slot;
            public int floor;
            public uint epoch;
            public Guid session;
            public Guid participant;
            public bool relayOnClient;
        }

        /// <summary>
        /// Harmony pairs a `Prefix` that has an `out __state` with the `Finalizer` of the same
        /// patch class. The finalizer runs after the patched method even when it throws, and writes
        /// whatever the prefix returned back into `nativeCombatOwner`.
        /// </summary>
        private static class SwordCombatOwnerPatch
        {
            /// <summary>
            /// Uses `relayOnClient: false`, unlike the pinball and delayed-effect patches, which
            /// capture with `relayOnClient: true`.
            /// </summary>
            private static void Prefix(Gun __instance, out NativeCombatOwner __state)
            {
                __state = EnterNativeCombatOwner(__instance.CurrentOwner, relayOnClient: false);
            }

            private static void Finalizer(NativeCombatOwner __state)
            {
                nativeCombatOwner = __state;
            }
        }

        /// <summary>
        /// Two prefixes for different patched methods share `Enter` and the one `Finalizer`. `__0`
        /// is Harmony's name for the patched method's first argument.
        /// </summary>
        private static class PinballCombatOwnerPatch
        {
            private static void BilliardsPrefix(
                BilliardsStickItem __instance, SpeculativeRigidbody __0, out NativeCombatOwner __state)
            {
                __state = Enter(__0, __instance != null ? __instance.Owner : null);
            }

            private static void ProjectilePrefix(
                KilledEnemiesBecomeProjectileModifier __instance,
                SpeculativeRigidbody __0, out NativeCombatOwner __state)
            {
                var projectile = __instance != null ? __instance.projectile : null;
                __state = Enter(__0, projectile != null ? projectile.Owner : null);
            }

            /// <summary>
            /// Saves the current owner before any change and returns it, so the finalizer restores
            /// exactly that value. Without a plugin instance or a started session the field is left
            /// untouched, and the finalizer writes back the same value it already holds.
            /// </summary>
            private static NativeCombatOwner Enter(
                SpeculativeRigidbody body, GameActor fallback)
            {
                var previous = nativeCombatOwner;
                var plugin = Instance;
                if (plugin != null && plugin.sessionStarted)
                {
                    // The slot comes from `PinballOwnerSlot`, given the collided body and the
                    // item's or projectile's owner; a null `__instance` passes a null fallback
                    // actor.
                    nativeCombatOwner =
                        plugin.CaptureNativeCombatOwner(
                            plugin.PinballOwnerSlot(body, fallback), relayOnClient: true);
                }
                return previous;
            }

            private static void Finalizer(NativeCombatOwner __state)
            {
                nativeCombatOwner = __state;
            }
        }

        /// <summary>
        /// Same prefix and finalizer pattern as the sword patch, with the slot taken from the
        /// orbital's `Owner` and `relayOnClient` false.
        /// </summary>
        private static class OrbitalCombatOwnerPatch
        {
            private static void Prefix(PlayerOrbital __instance, out NativeCombatOwner __state)
            {
                __state = EnterNativeCombatOwner(__instance.Owner, relayOnClient: false);
            }

            private static void Finalizer(NativeCombatOwner __state)
            {
                nativeCombatOwner = __state;
            }
        }

        /// <summary>
        /// The two prefixes set the owner for the duration of a patched call.
        /// `RecordBuffOwnerPostfix`, `EnterBuffOwnerPrefix` and `ForgetBuffOwnerPostfix` remember a
        /// slot per effect instance and apply it later, and `Wrap` carries the owner into a
        /// returned enumerator.
        /// </summary>
        private static class DelayedCombatOwnerPatch
        {
            /// <summary>
            /// Static, so it is shared by every patched call. Entries leave only through
            /// `ForgetBuffOwnerPostfix` or `ClearRecordedBuffOwners`.
            /// </summary>
            private static readonly Dictionary<AppliedEffectBase, int> recordedBuffOwners =
                new Dictionary<AppliedEffectBase, int>();

            internal static void ClearRecordedBuffOwners()
            {
                recordedBuffOwners.Clear();
            }

            private static void Prefix(AppliedEffectBase __0, out NativeCombatOwner __state)
            {
                // `__state` is assigned before the early return so that, without a session, the
                // finalizer restores the unchanged value.
                __state = nativeCombatOwner;
                var plugin = Instance;
                if (plugin == null || !plugin.sessionStarted)
                {
                    return;
                }
                var projectile = __0 != null ? __0.GetComponent<Projectile>() : null;
                var owner = projectile != null ? projectile.Owner : null;
                // Uses the projectile owner's local slot when the effect's object carries a
                // `Projectile` with an owner. Otherwise it tries `NativeCombatOwnerSlot()`, then
                // `applyingHitSlot` if it is 0 or more, then `applyingEffectAttributionSlot` if it
                // is 0 or more, and last `applyingEffectSlot`. For example, a null native slot, a
                // hit slot of -1 and an attribution slot of 2 give slot 2.
                int slot = owner != null
                    ? plugin.LocalCombatOwnerSlot(owner)
                    : plugin.NativeCombatOwnerSlot() ??
                        (plugin.applyingHitSlot >= 0
                            ? plugin.applyingHitSlot
                            : plugin.applyingEffectAttributionSlot >= 0
                                ? plugin.applyingEffectAttributionSlot
                                : plugin.applyingEffectSlot);
                // The slot is passed on even when the chain ends with a negative
                // `applyingEffectSlot`; only `RecordBuffOwnerPostfix` filters out negative slots.
                nativeCombatOwner = plugin.CaptureNativeCombatOwner(slot, relayOnClient: true);
            }

            /// <summary>
            /// Same resolution as `Prefix`, but it looks for the `Projectile` on the patched
            /// instance itself rather than on its first argument.
            /// </summary>
            private static void SelfPrefix(AppliedEffectBase __instance, out NativeCombatOwner __state)
            {
                __state = nativeCombatOwner;
                var plugin = Instance;
                if (plugin == null || !plugin.sessionStarted)
                {
                    return;
                }
                var projectile = __instance != null ? __instance.GetComponent<Projectile>() : null;
                var owner = projectile != null ? projectile.Owner : null;
                int slot = owner != null
                    ? plugin.LocalCombatOwnerSlot(owner)
                    : plugin.NativeCombatOwnerSlot() ??
                        (plugin.applyingHitSlot >= 0
                            ? plugin.applyingHitSlot
                            : plugin.applyingEffectAttributionSlot >= 0
                                ? plugin.applyingEffectAttributionSlot
                                : plugin.applyingEffectSlot);
                nativeCombatOwner = plugin.CaptureNativeCombatOwner(slot, relayOnClient: true);
            }

            /// <summary>
            /// Derives the slot from the argument effect's projectile, or from the same fallback
            /// chain, and stores it against the patched instance. It skips negative slots and
            /// overwrites any slot recorded earlier for that instance.
            /// </summary>
            private static void RecordBuffOwnerPostfix(
                AppliedEffectBase __instance, AppliedEffectBase __0)
            {
                var plugin = Instance;
                if (plugin == null || !plugin.sessionStarted || __instance == null) return;
                var projectile = __0 != null ? __0.GetComponent<Projectile>() : null;
                var owner = projectile != null ? projectile.Owner : null;
                int slot = owner != null
                    ? plugin.LocalCombatOwnerSlot(owner)
                    : plugin.NativeCombatOwnerSlot() ??
                        (plugin.applyingHitSlot >= 0
                            ? plugin.applyingHitSlot
                            : plugin.applyingEffectAttributionSlot >= 0
                                ? plugin.applyingEffectAttributionSlot
                                : plugin.applyingEffectSlot);
                if (slot >= 0) recordedBuffOwners[__instance] = slot;
            }

            /// <summary>
            /// Changes the owner only when a slot was recorded for this instance; otherwise the
            /// current owner stays in place, and either way the finalizer restores it.
            /// </summary>
            private static void EnterBuffOwnerPrefix(
                AppliedEffectBase __instance, out NativeCombatOwner __state)
            {
                __state = nativeCombatOwner;
                var plugin = Instance;
                if (plugin == null || !plugin.sessionStarted || __instance == null)
                    return;
                if (recordedBuffOwners.TryGetValue(__instance, out int slot))
                    nativeCombatOwner = plugin.CaptureNativeCombatOwner(slot, relayOnClient: true);
            }

            private static void ForgetBuffOwnerPostfix(
                AppliedEffectBase __instance)
            {
                // `Dictionary.Remove` on a missing key does nothing, so forgetting an effect that
                // never had a slot recorded is harmless.
                if (__instance != null) recordedBuffOwners.Remove(__instance);
            }

            /// <summary>
            /// Shared by every prefix in this class and restores the value each prefix saved in
            /// `__state`.
            /// </summary>
            private static void Finalizer(NativeCombatOwner __state)
            {
                nativeCombatOwner = __state;
            }

            /// <summary>
            /// Harmony runs postfixes before finalizers. When this is patched alongside one of the
            /// prefixes, the field still holds the prefix's owner at this point, before the
            /// finalizer restores the old value. Later `MoveNext` calls would run after that
            /// restore, so the wrapper is given the owner captured here plus a getter and setter
            /// over the static field. A null owner or null result leaves the enumerator unwrapped.
            /// </summary>
            private static void Wrap(ref IEnumerator __result)
            {
                if (nativeCombatOwner == null || __result == null) return;
                __result = new ScopedNativeIterator<NativeCombatOwner>(
                    __result, nativeCombatOwner,
                    () => nativeCombatOwner, value => nativeCombatOwner = value);
            }
        }
        /// <summary>
        /// One FIFO queue of deferred hits per connection, so hits leave the queue in the order
        /// they were added.
        /// </summary>
        private sealed class DeferredHostHitQueue
        {
            public Peer connection;
            public readonly Queue<DeferredHostHit> hits = new Queue<DeferredHostHit>();
        }
        /// <summary>
        /// A deferred hit keeps the full hit payload (damage, direction, damage types, category,
        /// freeze actions, devolver targets) along with the source handle, the connection and the
        /// time it was received.
        /// </summary>
        private sealed class DeferredHostHit
        {
            public uint sequence;
            public int id;
            public ushort colliderIndex;
            public byte flags;
            public float damage;
            public Vector2 direction;
            public float swordForce;
            public string[] devolverTargets;
            public FreezeHitAction[] freezeActions;
            public int damageTypes;
            public DamageCategory category;
            public PeerHandle source;
            public Peer connection;
            public float receivedAt;
        }
        /// <summary>
        /// A pending enemy-hit packet that carries its own retry interval, next-send time and
        /// expiry alongside the epoch and floor it was built for.
        /// </summary>
        private sealed class PendingEnemyHit
        {
            public byte[] packet;
            public uint epoch;
            public int floor;
            public float nextSend;
            public float retryInterval;
            public float expires;
            public PunchoutGunController punchoutController;
        }
        /// <summary>
        /// `seen` is allocated once with 2048 entries and, being readonly, can't be swapped for a
        /// resized array. `order` keeps insertion order, `queued` allows constant-time membership
        /// checks on uint values, and `acknowledgements` holds one byte array per uint key.
        /// </summary>
        private sealed class HitHistory
        {
            public bool hasHighest;
            public uint highest;
            public readonly uint[] seen = new uint[2048];
            public readonly Dictionary<uint, byte[]> acknowledgements = new Dictionary<uint, byte[]>();
            public readonly Queue<uint> order = new Queue<uint>();
            public readonly HashSet<uint> queued = new HashSet<uint>();
        }
        private sealed class PlayerRunStats
        {
            public double damageDealt;
            public int kills;
            public double damageTaken;
            public int deaths;
            public int revives;
            public uint revision;
            public Guid participantId;
            public bool departed;
            public bool retired;
            public int slot;
            public int bosses;
            public uint equipmentRevision;
            public float participation;
            /// <summary>
            /// `character` starts at 255, the largest byte value, rather than the default 0. The
            /// card strings start empty rather than null.
            /// </summary>
            public byte character = 255;
            public readonly List<RoomLedgerShare> rooms = new List<RoomLedgerShare>();
            public readonly List<int> cardItems = new List<int>();
            public string cardResources = "";
            public string cardItemsText = "";
        }
        private sealed class DamageObservation
        {
            public int slot;
            public Guid participantId;
            public EnemyState enemy;
            public float healthBefore;
            public bool wasDead;
            public bool devolverErasure;
            public bool explicitCause;
        }
        /// <summary>
        /// Unlike `RoomLedgerEntry`, a share also has a nullable wire room id and a separate
        /// boss-damage total; `wireRoom` is null until a value is assigned.
        /// </summary>
        private sealed class RoomLedgerShare
        {
            public ulong? wireRoom;
            public double damage;
            public double bossDamage;
            public int kills;
            public int bosses;
            public string room = "";
        }
        private sealed class RoomLedgerEntry
        {
            public double damage;
            public int kills;
            public int bosses;
            public string room = "";
        }
        /// <summary>
        /// Tracks the floor and generation plus the list of `AIActor`s collected for one companion
        /// instantiation.
        /// </summary>
        private sealed class CompanionInstantiation
        {
            internal EtgMultiplayerPlugin owner;
            internal int floor;
            internal int generation;
            internal readonly List<AIActor> enabled = new List<AIActor>();
        }
        /// <summary>
        /// State for petting a remote companion proxy; `Started` and `NextSend` are the only
        /// progress fields.
        /// </summary>
        private sealed class LocalCompanionPet
        {
            internal PlayerController Player;
            internal CompanionProxy Target;
            internal CompanionPetWire.Frame Frame;
            internal bool Started;
            internal float NextSend;
        }
        /// <summary>
        /// Pairs a locally owned `CompanionController` with the peer doing the petting and the
        /// latest pet frame.
        /// </summary>
        private sealed class OwnedCompanionPet
        {
            internal CompanionController Companion;
            internal Peer Petter;
            internal CompanionPetWire.Frame Frame;
        }
        /// <summary>
        /// The fields needed to match a companion message to one owner: peer, session, epoch,
        /// binding, sequence and floor.
        /// </summary>
        private sealed class CompanionCursor
        {
            public Peer owner;
            public Guid session;
            public uint epoch;
            public uint binding;
            public uint sequence;
            public int floor;
        }
        /// <summary>
        /// Per-companion snapshot: key, kind, target object, packed clip, frame, angle and flag
        /// bytes, definition bytes and the hover-gun fields. `definitionLength` is stored
        /// separately from `definition.Length`, and `hoverVisible` starts true.
        /// </summary>
        private sealed class LocalCompanion
        {
            public uint key;
            public byte kind;
            public UnityEngine.Object target;
            public int itemId;
            public long stamp;
            public float spawnedAt;
            public byte clip;
            public byte frame;
            public byte angle;
            public byte flags;
            public Vector2 position;
            public byte[] definition;
            public int definitionLength;
            public bool definitionUnresolved;
            public int hoverTargetGunId;
            public int hoverSpriteId;
            public float hoverAim;
            public float hoverRelX;
            public float hoverRelY;
            public bool hoverFlipY;
            public byte hoverCreatorIndex;
            public byte hoverCreatorKind;
            public string guid = "";
            public bool hoverVisible = true;
        }
        /// <summary>
        /// Client-side proxy combining render handles, baby-segment transforms, orbit sampling
        /// state and hover-gun values. `positionClock` and `positionHistory` are created once per
        /// proxy and can't be reassigned. The defaults are `appliedFrame` -1, `orbitSpeed` 90, and
        /// `visible` and `shouldRotate` true.
        /// </summary>
        private sealed class CompanionProxy
        {
            public bool canBePet;
            public Vector2 petBodyOffset;
            public Vector2 petHitboxOffset;
            public int slot;
            public uint key;
            public byte kind;
            public int itemId;
            public bool hasDefinition;
            public float nextBuildAt;
            public GameObject go;
            public Renderer[] renderers;
            public Renderer[] luteRenderers;
            public tk2dBaseSprite sprite;
            public List<MonoBehaviour> babyAnimations;
            public tk2dSpriteAnimationClip[] clips;
            public tk2dSpriteAnimationClip clip;
            public int frame;
            public float frameClock;
            public int pingPongPosition;
            public tk2dBaseSprite babyHeadSprite;
            public tk2dSpriteAnimator babyHeadAnimator;
            public Transform[] babySegments;
            public float[] babySegmentDistances;
            public Vector2 pos;
            public float latestPositionTime;
            public float orbitPhase;
            public float orbitSampleTime;
            public bool orbitPhaseSet;
            public bool orbitSamplePending;
            public byte wireAngle;
            public bool flip;
            public bool luteBuff;
            public GameObject luteVfx;
            public Vector2 orbitalCenterOffset;
            public float lastStateAt;
            public byte wireClip;
            public byte wireFrame;
            public long framesApplied;
            public bool sineMotion;
            public int hoverGunId;
            public int hoverSpriteId;
            public float hoverAim;
            public float hoverRelX;
            public float hoverRelY;
            public bool hoverFlipY;
            public byte hoverCreatorIndex;
            public byte hoverCreatorKind;
            public string guid = "";
            public string variant = "";
            public int appliedFrame = -1;
            public readonly PlayoutClock positionClock = new PlayoutClock();
            public readonly PlayoutHistory positionHistory = new PlayoutHistory();
            public float orbitSpeed = 90f;
            public bool visible = true;
            public bool shouldRotate = true;
        }
        /// <summary>
        /// Links a `HoveringGunController` to a target gun id and the creator index and kind bytes.
        /// </summary>
        private sealed class OwnedHover
        {
            public HoveringGunController controller;
            public int targetGunId;
            public byte creatorIndex;
            public byte creatorKind;
        }
        /// <summary>
        /// Host-side reconnect record for a chest, scoped by session epoch, floor generation and
        /// room key, holding the position, open state, revision and a cached packet.
        /// </summary>
        private sealed class HostChestReconnectRecord
        {
            public uint SessionEpoch;
            public int FloorGeneration;
            public int RoomKey;
            public int ChestId;
            public Chest Chest;
            public string Key;
            public uint Revision;
            public float X;
            public float Y;
            public bool IsOpen;
            public byte[] CachedPacket;
        }
        /// <summary>
        /// Client-side counterpart that adds `Applied` and `UsedCustomShell` flags to the same
        /// position, open-state and revision fields.
        /// </summary>
        private sealed class ClientChestReconnectState
        {
            public uint SessionEpoch;
            public int FloorGeneration;
            public int RoomKey;
            public int ChestId;
            public uint Revision;
            public float X;
            public float Y;
            public bool IsOpen;
            public string Key;
            public bool Applied;
            public bool UsedCustomShell;
        }
        /// <summary>
        /// Host binding for a custom chest: the same id, key, revision, position and open fields as
        /// the reconnect record, plus a cached packet and the last publish time.
        /// </summary>
        private sealed class HostCustomChestBinding
        {
            public int ChestId;
            public Chest Chest;
            public string Key;
            public uint Revision;
            public float X;
            public float Y;
            public bool IsOpen;
            public byte[] CachedPacket;
            public float LastPublished;
        }
        /// <summary>
        /// Client view of a custom chest, with the resolved visual definition and the shell and
        /// open state last applied.
        /// </summary>
        private sealed class ClientCustomChestState
        {
            public int ChestId;
            public uint Revision;
            public float X;
            public float Y;
            public bool IsOpen;
            public string Key;
            public CompatCustomChestVisualDef Resolved;
            public bool ShellApplied;
            public bool LastAppliedOpen;
        }
        private sealed partial class VisualAssetResolverAdapter : ICompatVisualAssetResolver
        {
            /// <summary>
            /// Tries `CompatApi.TryResolveVisualAsset` first and accepts its result only when the
            /// call succeeds and the asset passes Unity's null check, which also rejects destroyed
            /// objects. Otherwise it returns whatever `DefaultVisualAssets.TryResolve` reports,
            /// with that call's out value.
            /// </summary>
            public bool TryResolve(string key, out object asset)
            {
                if (CompatApi.TryResolveVisualAsset(key, out UnityEngine.Object resourceAsset) &&
                    resourceAsset != null)
                {
                    asset = resourceAsset;
                    return true;
                }
                return CompatApi.DefaultVisualAssets.TryResolve(key, out asset);
            }
        }
    }
}
