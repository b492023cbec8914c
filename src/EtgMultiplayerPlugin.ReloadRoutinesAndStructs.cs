/*
 * Replays a remote player's reload-time scene effects on this machine through two coroutines, then
 * declares the many small records, enums and bit-overlay structs used elsewhere in the partial
 * plugin class. At start, each coroutine captures the session epoch, wire session id, current
 * floor and the slot owner's origin binding. It waits out a delay while ReloadSceneRoutineCurrent
 * confirms that capture still holds, resolves a position from a snapshot and ghost through
 * ResolveReloadSceneAnchor, spawns an object and registers it with TrackRemoteReloadScene. It then
 * polls each frame until the object goes away or the capture goes stale, and ends by retiring or
 * removing the entry; every abandoned path adds to reloadSceneDropped.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Linq;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Spawn-on-reload replay: instantiates prefab at the anchor after a delay, optionally
        /// keeping identity rotation, and tracks the clone until it leaves the active hierarchy.
        /// </summary>
        private IEnumerator ReplayRemoteReloadSceneSpawnRoutine(int slot, ushort gunId, UnityEngine.GameObject prefab, ReloadSceneSnapshot snapshot, UnityEngine.GameObject ghost, float delay, bool preventRotation)
        {
            // These captured values are compared on every later check, so a routine started under
            // one session, floor or slot owner stops instead of spawning into a newer one.
            uint epoch = sessionEpoch;
            Guid session = wireSessionId;
            // A client reads its own floor counter and the host reads hostFloorCounter, so each
            // side compares against the counter it advances.
            int floor = IsClient ? myFloor : hostFloorCounter;
            Peer owner = WeaponOwnerForSlot(slot);
            // A slot with no owner captures origin 0, and that value is what later checks compare
            // against.
            uint origin = (uint)(owner != null ? owner.originBinding : 0);
            float elapsed = 0f;
            // A negative delay clamps to 0, so the wait loop is skipped; the staleness check after
            // the loop still runs.
            float due = Mathf.Max(0f, delay);
            while (elapsed < due)
            {
                // Checked once per waiting frame, so a stale routine never reaches the spawn.
                if (!ReloadSceneRoutineCurrent(epoch, session, floor, slot, origin))
                {
                    reloadSceneDropped++;
                    yield break;
                }
                // Elapsed overshoots due by up to one frame; for example a 0.1 delay at 0.016 per
                // frame ends after 7 frames at 0.112.
                elapsed += BraveTime.DeltaTime;
                yield return null;
            }
            // Needed because the loop yields after its last increment, and because a zero delay
            // skips the loop entirely.
            if (!ReloadSceneRoutineCurrent(epoch, session, floor, slot, origin))
            {
                reloadSceneDropped++;
                yield break;
            }
            if (!ResolveReloadSceneAnchor(slot, gunId, snapshot, ghost, out Vector3 pos, out Quaternion localRot, out Vector3 scale, out string anchor))
            {
                reloadSceneDropped++;
                LogReloadScene("receiver", slot, gunId, "spawn-on-reload", "missing-anchor", prefab);
                yield break;
            }

            // Declared outside the try so the catch can destroy a clone that was created but not
            // fully placed.
            GameObject clone = null;
            try
            {
                // Spawned with identity rotation; the real rotation is applied only after the
                // sprite has been placed by its anchor.
                clone = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, Quaternion.identity);
                tk2dBaseSprite cloneSprite = clone.GetComponent<tk2dBaseSprite>();
                if (cloneSprite != null)
                {
                    // Puts the sprite's middle-center on pos, then passes the result through
                    // ReloadSceneQuantize at a 0.0625 step.
                    cloneSprite.PlaceAtPositionByAnchor(pos, tk2dBaseSprite.Anchor.MiddleCenter);
                    cloneSprite.transform.position = ReloadSceneQuantize(cloneSprite.transform.position, 0.0625f);
                }
                // Rotation and scale are applied after placement, so the anchor placement above
                // works on the unrotated sprite.
                clone.transform.rotation = preventRotation ? Quaternion.identity : localRot;
                clone.transform.localScale = scale;
                // Without a sprite, no anchor placement happened, so the root is set to pos
                // directly.
                if (cloneSprite == null) clone.transform.position = pos;
            }
            catch (Exception e)
            {
                reloadSceneDropped++;
                // The counter rises on every failure but only the first 512 are logged; the dig
                // routine shares this counter.
                if (reloadSceneLogs++ < 512)
                    LogBoth("RELOADSCENE spawn-failed gun=" + gunId + " error=" + e.Message);
                // Removes a half-built clone so a failed spawn leaves nothing in the scene.
                if (clone != null) UnityEngine.Object.Destroy(clone);
                yield break;
            }

            reloadSceneSpawned++;
            RemoteReloadSceneEntry entry = new RemoteReloadSceneEntry();
            // pooled is false because the clone came from Instantiate rather than SpawnManager,
            // unlike the dig routine's entry.
            entry.slot = slot; entry.placed = false; entry.pooled = false; entry.holder = clone;
            entry.prefab = prefab; entry.ghost = ghost; entry.gunId = gunId; entry.wireSession = session;
            entry.epoch = epoch; entry.floor = floor; entry.originBinding = origin;
            // The entry carries the same epoch, session, floor and origin that gate this routine.
            TrackRemoteReloadScene(slot, entry);
            LogReloadScene("receiver", slot, gunId, "spawn-on-reload", anchor, prefab);

            // Ordinary reload animations have no terminal sprite hook, so the
            // clone is retired once it is no longer active in the hierarchy.
            while (clone != null && clone.activeInHierarchy &&
                ReloadSceneRoutineCurrent(epoch, session, floor, slot, origin))
                yield return null;
            // A clone that now reads as null was destroyed elsewhere, so the entry is only
            // removed; a clone that still exists, after deactivation or staleness, goes through
            // retirement.
            if (clone != null) RetireRemoteReloadSceneEntry(slot, entry);
            else RemoveRemoteReloadSceneEntry(slot, entry);
        }

        /// <summary>
        /// Shovel-dig replay: waits a fixed 0.75 seconds, spawns holeVfx through SpawnManager below
        /// the anchor and tracks it while the entry still holds it.
        /// </summary>
        private IEnumerator ReplayRemoteReloadSceneDigRoutine(int slot, ushort gunId, UnityEngine.GameObject holeVfx, ReloadSceneSnapshot snapshot, UnityEngine.GameObject ghost)
        {
            uint epoch = sessionEpoch;
            Guid session = wireSessionId;
            int floor = IsClient ? myFloor : hostFloorCounter;
            Peer owner = WeaponOwnerForSlot(slot);
            uint origin = (uint)(owner != null ? owner.originBinding : 0);
            float elapsed = 0f;
            // Fixed wait with the same per-frame staleness check as the spawn routine's variable
            // delay.
            while (elapsed < 0.75f)
            {
                if (!ReloadSceneRoutineCurrent(epoch, session, floor, slot, origin))
                {
                    reloadSceneDropped++;
                    yield break;
                }
                elapsed += BraveTime.DeltaTime;
                yield return null;
            }
            // Catches staleness that arose during the final waiting frame.
            if (!ReloadSceneRoutineCurrent(epoch, session, floor, slot, origin))
            {
                reloadSceneDropped++;
                yield break;
            }
            // Only the anchor position is used; rotation and scale are discarded.
            if (!ResolveReloadSceneAnchor(slot, gunId, snapshot, ghost, out Vector3 pos, out Quaternion _, out Vector3 _, out string anchor))
            {
                reloadSceneDropped++;
                LogReloadScene("receiver", slot, gunId, "shovel-dig", "missing-anchor", holeVfx);
                yield break;
            }

            GameObject vfx = null;
            try
            {
                // The hole is placed 1.125 units below the anchor with identity rotation; an
                // anchor at y 4 spawns at y 2.875.
                vfx = SpawnManager.SpawnVFX(holeVfx, pos + new Vector3(0f, -1.125f, 0f), Quaternion.identity);
            }
            catch (Exception e)
            {
                reloadSceneDropped++;
                if (reloadSceneLogs++ < 512) LogBoth("RELOADSCENE dig-failed gun=" + gunId + " error=" + e.Message);
                yield break;
            }
            // A null result is treated as a drop and logged with its own reason, separate from an
            // exception.
            if (vfx == null)
            {
                reloadSceneDropped++;
                LogReloadScene("receiver", slot, gunId, "shovel-dig", "spawn-returned-null", holeVfx);
                yield break;
            }
            reloadSceneSpawned++;
            RemoteReloadSceneEntry entry = new RemoteReloadSceneEntry();
            // pooled is true because the object came from SpawnManager.SpawnVFX.
            entry.slot = slot; entry.placed = false; entry.pooled = true; entry.holder = vfx;
            entry.prefab = holeVfx; entry.ghost = ghost; entry.gunId = gunId; entry.wireSession = session;
            entry.epoch = epoch; entry.floor = floor; entry.originBinding = origin;
            TrackRemoteReloadScene(slot, entry);
            LogReloadScene("receiver", slot, gunId, "shovel-dig", anchor, holeVfx);

            // Polls the entry's holder instead of activeInHierarchy, and also stops when the
            // capture goes stale.
            while (entry.holder != null && ReloadSceneRoutineCurrent(epoch, session, floor, slot, origin))
                yield return null;
            // Checks the local vfx reference: destroyed means remove only, still present means
            // retire.
            if (vfx != null) RetireRemoteReloadSceneEntry(slot, entry);
            else RemoveRemoteReloadSceneEntry(slot, entry);
        }

        /// <summary>
        /// Flat profiling record of timings, call counts, heap figures, text summaries and flags,
        /// with names suffixed Ms, Calls and KB.
        /// </summary>
        private struct AllocRec { public float wallMs, engineMs, presentMs, gapMs, preMs, midMs, tailMs, lateMs, preRenderMs, inRenderMs, postRenderMs, canvasMs, animMs, projMs, spriteMs, baseSpriteMs; public long spriteCalls, baseSpriteCalls; public string cameraName, topMethods, cameraSummary, gapSummary, hookSummary; public double hookTotalMs; public float managedMs; public long animCalls, projCalls, heapDelta, heapSizeBytes, usedBytes; public float cpuMs; public int gc0; public long modKB, preKB, midKB, tailKB, otherKB, renderKB, preRenderKB, inRenderKB, postRenderKB; public double t; public bool hasRender, extraHeap; }
        /// <summary>
        /// Per-camera timing sample keyed by id, carrying cull, pre and post times and the frame it
        /// was taken on.
        /// </summary>
        private struct CameraTiming { public int id; public string name; public float cullT, preT, postT; public int frameId; }
        /// <summary>
        /// Running count, total and maximum tick values for one coalesced child entry.
        /// </summary>
        private struct CoalescedChildProfile { public long count, totalTicks, maxTicks; }

        /// <summary>
        /// Count comes last and equals 9, the number of parts before it, so it can size arrays
        /// indexed by part.
        /// </summary>
        private enum CombatProfilePart
        {
            Core = 0,
            ConsumablesHud,
            DeathSummary,
            Projectiles,
            PlayerShots,
            PlayerMeshes,
            Rockets,
            BossPresentation,
            Telegraphs,
            Count
        }

        /// <summary>
        /// Overlays a float and a uint at offset 0, so writing Value and reading Bits yields the
        /// IEEE 754 bit pattern without unsafe code; for example, 1.0f reads as 0x3F800000.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct MeshFloatBits
        {
            [FieldOffset(0)] public float Value;
            [FieldOffset(0)] public uint Bits;
        }
        /// <summary>
        /// Same overlay as MeshFloatBits, kept as a separate type.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct CombatFloatBits
        {
            [FieldOffset(0)] public float Value;
            [FieldOffset(0)] public uint Bits;
        }
        /// <summary>
        /// Same overlay again, as its own type.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct GoopFloatBits
        {
            [FieldOffset(0)] public float Value;
            [FieldOffset(0)] public uint Bits;
        }

        private enum LinkState { Idle, Listening, Connecting, Connected, ListenFailed }
        /// <summary>
        /// None is an alias for Closed, so both compare equal and both are the default value 0.
        /// </summary>
        private enum NetworkMenuView
        {
            Closed,
            Choose,
            Steam,
            SteamCreate,
            SteamBrowser,
            Join,
            Connecting,
            None = Closed
        }
        /// <summary>
        /// Byte-backed so a decision fits in one byte.
        /// </summary>
        private enum PlayerShotSendDecision : byte { None, Warmup, Correction, Keepalive, Full }
        /// <summary>
        /// Flags that together choose a PlayerShotSendDecision for one shot.
        /// </summary>
        private struct PlayerShotSendState
        {
            internal bool modelLive, ended, birthSent, warmupPending;
            internal bool appearanceChanged, angleChanged, deviationOverThreshold, keepaliveDue, velocityChanged;
        }
        private struct RejectedCoinRef { public int instanceId; public CurrencyPickup pickup; }
        /// <summary>
        /// Count is stored apart from ids, so it need not match the array's length.
        /// </summary>
        private struct BossIntroTableSnapshot { public int count; public int[] ids; }
        private struct BossIntroMaterialSelection
        {
            public bool active;
            public bool recordMissing;
            public int introSprite;
            public float x, y, z;
            public float introHeight;
            public bool visible;
            public int gunSprite;
            public byte flags;
        }
        private struct BossIntroSpriteSnapshot
        {
            public bool found;
            public int id, spriteId;
            public bool rendererReadable, rendererEnabled;
            public int phase;
            public bool phaseTracked;
            public int height;
        }
        private struct BossIntroDrawState
        {
            public bool draw;
            public bool recordMissing;
        }
        internal struct GullOutroCrowSnapshot
        {
            public int id, crows, visible, firstSprite;
            public uint sequence;
            public bool found;
        }
        private enum EnvironmentProbeKind
        {
            Minor,
            Major,
            Object
        }
        private struct ClientBossPlayCandidate
        {
            public EnemyState state;
            public DemonWallController wall;
            public DraGunController dragun;
            public AgunimIntroDoer agunim;
            public HighPriestIntroDoer highPriest;
        }
        public struct ClientGaugeMirrorRow
        {
            public int playerSlot;
            public int bossId;
            public int spriteId;
            public int gunSpriteId;
            public int featherCount;
            public int phase;
            public bool rendererReadable;
            public bool rendererEnabled;
            public int height;
            public float x, y, z;
        }
        public struct ClientGaugeSlotFields
        {
            public int playerSlot;
            public int bossId;
            public bool known;
            public byte flagsRaw;
            public byte flagsAggregate;
            public byte phase;
            public bool introRunning;
            public bool hasMaterial;
            public bool materialVisible;
            public int introSprite;
            public float introX, introY, introZ;
            public float introHeight;
            public int gunSprite;
            public int clientIntroFrames;
            public float cameraX, cameraY, zoomTarget, zoomCurrent;
        }
        public static class ClientGaugeTokens
        {
            /// <summary>
            /// Constant token string exposed to other code through a static class.
            /// </summary>
            public const string N1FieldsRetargeted =
                "gauge-pending:n1-client-fields-retargeted";
        }
        private struct ClientRoomClearBirthStamp
        {
            public int roomKey;
            public bool hasRoom;
            public uint roomBirthSeq;
            public uint cycle;
        }
        /// <summary>
        /// Ordered from no save needed, through pending and failure states, to Durable.
        /// </summary>
        private enum ClientRecoverySaveResult
        {
            NotRequired,
            Unavailable,
            Pending,
            RetryRequired,
            Failed,
            Durable
        }
        /// <summary>
        /// Observed is an alias for NotProjection, so both are the default value 0.
        /// </summary>
        private enum ClientReflectionProjection { NotProjection, Live, Unavailable, Observed = NotProjection }
        private struct AuthoredAudioEnemyOwner
        {
            public UnityEngine.Object source;
            public int site, id, floor, rosterCount;
            public Transform sourceParent;
            public string childSlot, guid;
            public AIActor actor;
            public EnemyState state;
            public object lease;
        }
        private struct AuthoredAudioEmitterOwner
        {
            public UnityEngine.GameObject emitter;
            public AuthoredAudioEmitterLease tracker;
            public object lease;
        }
        private struct AuthoredAudioGunSource
        {
            public int slot;
            public ushort gunId;
            public long tenureToken;
            public UnityEngine.Object player, gun;
            public object ownerLease, emitterLease;
            public string guid;
        }
        private struct AuthoredAudioObservation
        {
            public ulong sequence;
            public byte site;
            public uint playingId, epoch, createdMs;
            public float x, y, z;
            public bool positionKnown, terminalAtCapture;
            public int floor;
            public Guid wire;
            public string eventName;
            public UnityEngine.Object source;
            public UnityEngine.GameObject emitter;
            public AuthoredAudioEnemyOwner owner;
            public AuthoredAudioEmitterOwner emitterOwner;
            public byte sourceKind, frameKind;
            public AuthoredAudioGunSource gunSource;
        }
        private struct AuthoredAudioOrigin
        {
            public uint createdMs, epoch;
            public float x, y, z;
            public bool positionKnown;
            public EtgMultiplayerPlugin plugin;
            public object lease;
            public int floor;
            public Guid wire;
        }
        private struct AuthoredAudioHeldRetry
        {
            public int frame, attempts;
            public float due, delay;
        }
        private struct GoopHostRequestWork
        {
            public Peer peer;
            public int slot;
            public Guid incarnation;
            public ushort floor;
            public uint cut;
            public ulong bandFirst;
            public byte want;
            public bool hasBaseline;
            public bool freshCut;
            public bool hasSettle;
            public bool hasReplay;
            public float firstAt;
            public float lastAt;
            public int arrivals;
        }
        private struct NpcTradeReceiptPair
        {
            public byte[] local;
            public byte[] wire;
        }
        private enum NpcDebitEvidence : byte
        {
            /// <summary>
            /// Prepared is 0, so a default-initialized value equals Prepared and all three of its
            /// aliases.
            /// </summary>
            Prepared,
            Removed,
            Uncertain,
            // The debit not yet seen, by the names its callers give it.
            Absent = Prepared,
            None = Prepared,
            Unknown = Prepared
        }
        private enum NpcRewardEvidence : byte
        {
            None,
            Observed,
            Returned,
            Uncertain,
            /// <summary>
            /// Unknown shares 0 with None, which is also the default value.
            /// </summary>
            Unknown = None
        }
        private enum NpcWinchesterPhase : byte
        {
            /// <summary>
            /// Numbering starts at 1, so a zero value names no phase.
            /// </summary>
            Paid = 1,
            Playing = 2,
            Waiting = 3,
            Reward = 4,
            Finished = 5
        }
        private enum NpcGunslingPhase : byte
        {
            /// <summary>
            /// Numbering starts at 1 here too, leaving 0 unnamed.
            /// </summary>
            Paid = 1,
            Active = 2,
            Failed = 3,
            Succeeded = 4
        }
        /// <summary>
        /// Delegate shape for a debris-spawning call that takes eight arguments, covering position,
        /// direction, force and four flags.
        /// </summary>
        private delegate DebrisObject NpcSpawnInternal(GameObject item, Vector3 position, Vector2 direction, float force, bool invalid, bool poof, bool disablePostprocessing, bool disableHeightBoost);
        private delegate Gun NpcOwnedGun(GunInventory inventory, Gun gun);

        /// <summary>
        /// Queued impact that keeps generation, owner slot and enqueue time in addition to the
        /// fields PlayerImpactPlayback holds.
        /// </summary>
        private struct PlayerImpactPending
        {
            internal uint shotId;
            internal ushort ordinal;
            internal ushort generation;
            internal byte ownerSlot;
            internal uint sourceMillis;
            internal float x, y, z, enqueuedAt;
            internal string token;
        }
        private struct PlayerImpactPlayback
        {
            internal uint shotId;
            internal ushort ordinal;
            internal uint sourceMillis;
            internal float x, y, z;
            internal string token;
        }

        /// <summary>
        /// A null descriptor is allowed alongside the enemy state.
        /// </summary>
        private struct PendingEnemyDeathVisual
        {
            public EnemyState state;
            public EnemyDeathDescriptor? descriptor;
        }

        /// <summary>
        /// Stores both the receive time and an age next to the explosion frame and its room.
        /// </summary>
        private struct PendingExplosionVisual
        {
            public EnemyExplosionWire.Frame frame;
            public RoomHandler room;
            public float receivedAt;
            public float age;
        }

        /// <summary>
        /// Packet copy with a due time, a remaining count and a sequence number;
        /// PendingJammedResend and PendingLotJPulse have the same shape without seq.
        /// </summary>
        private struct PendingDeathResend
        {
            public byte[] packet;
            public float at;
            public int remaining;
            public uint seq;
        }

        private struct CorpseFollower
        {
            public GameObject body;
            public DebrisObject debris;
        }

        /// <summary>
        /// Per-cell goop snapshot holding a definition name, fingerprint and index, plus timers,
        /// counters and state flags.
        /// </summary>
        private struct GoopNativeCell
        {
            public bool occupied;
            public string definitionName;
            public ulong definitionFingerprint;
            public byte definitionIndex;
            public byte stateFlags;
            public byte strength;
            public ushort remainingLife, fireTimer, electrifiedTime, freezeTimer;
            public int sourceId;
            public uint frameGooped;
            public int baseIndex, updateBin, neighborsInt, neighborsNoDiagonals, hasBeenFrozen;
            public uint elecTriggerSemaphore;
            public float remainingLifespan, remainingFireTimer, remainingFreezeTimer, remainingElecTimer;
            public float remainingElectrifiedTime, remainingTimeTilSelfIgnition;
            public float totalOnFireTime, totalFrozenTime;
            public bool unfrozeLastFrame, hasPlayedFireOutro, hasFireIntro;
            public bool isOnFire, isElectrified, isFrozen, eternal, selfIgnites;
            public bool lifespanOverridden;
        }
        /// <summary>
        /// Smaller cell record holding only occupancy, lifespan and fire, freeze and electric
        /// timers, with their flags.
        /// </summary>
        private struct GoopNativeLightCell
        {
            public bool occupied, isOnFire, isElectrified, isFrozen, eternal, selfIgnites;
            public bool hasFireIntro, hasPlayedFireOutro, lifespanOverridden;
            public float remainingLifespan, remainingFireTimer, remainingElectrifiedTime;
            public float remainingFreezeTimer, remainingTimeTilSelfIgnition;
            public float totalOnFireTime;
            public int sourceId;
            public uint frameGooped;
            public int hasBeenFrozen;
            public bool unfrozeLastFrame;
        }
        private struct GoopCellCreation
        {
            public DeadlyDeadlyGoopManager manager;
            public DeadlyDeadlyGoopManager.GoopPositionData data;
            public ulong opId;
        }
        public struct GoopAddObservation
        {
            internal bool entered, active, created, hasBefore;
            internal DeadlyDeadlyGoopManager.GoopPositionData refreshed;
            internal GoopNativeAddRefresh before;
        }
        /// <summary>
        /// Static flag shared by every plugin instance, recording whether the add-observation hook
        /// is installed.
        /// </summary>
        private static class GoopAddObservationHook
        {
            internal static bool installed;
        }

        private struct PendingGoopOp
        {
            public GoopOpWire op;
            public bool replay;
            public float admittedAt;
        }

        private struct PickupHighlightCandidate
        {
            public PickupObject pickup;
            public tk2dBaseSprite sprite;
            public IPlayerInteractable native;
            public float distanceSquared;
            public int instanceId;
        }

        /// <summary>
        /// One collider with its delta is held inline, and any further colliders go in extraDeltas,
        /// which can stay null when there is only one.
        /// </summary>
        private struct PooledCollisionIgnoreEntry
        {
            public PixelCollider singleCollider;
            public int singleDelta;
            public List<KeyValuePair<PixelCollider, int>> extraDeltas;
        }

        private struct DamageCreditDiagnostic
        {
            public byte stage, generation, slot;
            public uint sequence;
            public long events;
            public float total, delta;
            public bool fatal;
        }

        private struct AnnounceReceipt
        {
            public uint CoinId, Revision;
            public ulong SourceEventId;
            public uint Ordinal;
            public ushort PickupObjectId;
            public ushort ClientAmount;
            public byte State;
        }

        private struct GunVfxEvent
        {
            public Gun gun;
            public byte kind;
            public uint overrideAddress;
        }

        private struct ProjectileDestroyAudioCapture
        {
            internal EtgMultiplayerPlugin plugin;
            internal NetworkProjectile projectile;
            internal uint epoch;
            internal Guid session;
            internal int floor;
        }

        internal struct FreezeEffectSource
        {
            public int pickup;
            public byte kind, projectileKind, module, variant, component;
        }

        /// <summary>
        /// Matches the Win32 EnumWindows callback signature: a window handle, a caller value, and a
        /// return of true to keep enumerating.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        /// <summary>
        /// A null prefab paired with a rejection text can record why a prefab was refused.
        /// </summary>
        private struct ExplosionPrefabSafety { public GameObject prefab; public string rejection; }
        private struct ErasedEnemy { public float at; public bool displacerImage; }
        private enum LobbyButtonKind
        {
            Primary,
            Secondary,
            Danger,
            Quiet,
            Tab,
            TabActive,
            Selected,
            Row
        }

        private struct CoinAttractCandidate { public int slot; public Vector2 position; }
        /// <summary>
        /// Keys for the label texts shown in drop information, from type names through gun stats,
        /// price and synergy lines.
        /// </summary>
        private enum DropInfoLabel
        {
            TypeLabel,
            TypeGun,
            TypeActive,
            TypePassive,
            TypePickup,
            Summary,
            Description,
            Estimated,
            Damage,
            Explosion,
            PerSecond,
            Magazine,
            ReserveAmmo,
            Reload,
            FireInterval,
            Burst,
            BurstInterval,
            Charge,
            ProjectileSpeed,
            Range,
            Knockback,
            Spread,
            Modules,
            Infinite,
            Price,
            Sale,
            Unsellable,
            Uses,
            RoomCooldown,
            TimeCooldown,
            DamageCooldown,
            Scroll,
            GunSummary,
            Synergy,
            SynergyAny,
            SynergyMore,
            SynergyActive
        }
        private struct DuelLockedParticipant
        {
            public int Slot;
            public Guid ParticipantId;
            public bool IsCultist;
        }
        private struct DuelPendingHit
        {
            public int Attacker;
            public int Target;
            public uint ShotId;
            public float Damage;
            public int DamageTypes;
            public Vector2 Direction;
            public Vector2 HitPoint;
            public byte AttackKind;
            public uint HitStep;
        }
        private struct DuelTargetCandidate
        {
            public int Slot;
            public float T;
            public Vector2 Center;
        }
        private struct EnemyFlashSurface
        {
            internal tk2dBaseSprite sprite;
            internal Renderer renderer;
            internal ScopedPresentationTint tint;
            internal bool outline;
            internal Color outlineColor;
        }
        public struct EnemyTransmogrifyCapture
        {
            public bool active;
            public int oldWireId;
            public bool wasErasedBefore;
            public bool wasDeadBefore;
            public int prevSpawnedWireId;
            public string prevSpawnedGuid;
            public string newGuid;
            public string prefabName;
            public string vfxName;
            public float posX, posY;
        }
        private struct EnemyVfxCallArgs
        {
            public Vector2? normal;
            public Vector2? velocity;
            public Vector2? position;
        }
        /// <summary>
        /// The Reject names alias the plain gate values, so each pair compares equal.
        /// </summary>
        private enum FloorPacketTraceGate
        {
            Dispatch,
            PoseRoute,
            Epoch,
            Wire,
            Floor,
            Source,
            RejectEpoch = Epoch,
            RejectWire = Wire,
            RejectFloor = Floor,
            RejectSource = Source
        }
        private struct LinkTraceEntry
        {
            public float at;
            public byte type, channel;
            public bool tx;
        }
        private struct PendingJammedResend
        {
            public byte[] packet;
            public float at;
            public int remaining;
        }
        private struct PendingLotJPulse
        {
            public byte[] packet;
            public float at;
            public int remaining;
        }
        private struct PendingNpcOxDrop
        {
            public bool Pending;
            public RoomHandler Room;
            public Vector2 Requested;
            public float ExpiresAt;
        }
        private struct PendingRatMouseTrap
        {
            public RatBossRoomFrame Frame;
            public float ExpiresAt;
        }
        /// <summary>
        /// Snapshot passed by both replay routines to ResolveReloadSceneAnchor; valid marks whether
        /// it was filled.
        /// </summary>
        private struct ReloadSceneSnapshot
        {
            public bool valid;
            public bool mirrored;
            public Vector3 localPosition;
            public Quaternion localRotation;
            public Vector3 localScale;
            public Vector3 ghostRelative;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
        }
        /// <summary>
        /// Per-remote-gun display state: objects, sprite, ids, aim, flags and the last operation
        /// and fire-pose sequence applied.
        /// </summary>
        private struct RemoteGunVisual
        {
            public GameObject go;
            public GameObject body;
            public RemoteWeaponDescriptor origin;
            public tk2dBaseSprite sprite;
            public ushort gunId;
            public ushort spriteId;
            public ushort aimAngle;
            public byte stateFlags;
            public bool drawReady;
            public bool mirrored;
            public bool footerMirrored;
            public long created;
            public ushort lastOperationId;
            public byte lastPhase;
            public uint lastFirePoseSequence;
        }
    }
}
