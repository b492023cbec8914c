using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private sealed partial class Peer
        {
            public float lastTxAt = -1f;
            /// <summary>
            /// The array is fixed at 8 entries. The reference is readonly, but elements are
            /// overwritten in place.
            /// </summary>
            public readonly LinkTraceEntry[] trace = new LinkTraceEntry[8];
            public float rttMs = -1f;
            /// <summary>
            /// -1 here lies outside any valid floor index, as with remoteCorpseFloor below.
            /// </summary>
            public int remoteOccupiedFloor = -1;
            /// <summary>
            /// -99 lies before any non-negative clock reading, so an elapsed-time check against it
            /// sees an unset value as long past.
            /// </summary>
            public float poseUpdatedAt = -99f;
            // Generation changes make packets that were in flight before a
            // reconnect unable to satisfy dependencies with matching peer
            // epochs and sequence values. Use a shared monotonic counter; the
            // connection object's random identity is intentionally not part of
            // the transaction order.
            public uint connectionGeneration = ++connectionGenerationCounter;
            /// <summary>
            /// These are readonly, so each Peer keeps the same ledger instances for its whole life.
            /// </summary>
            public readonly TransactionLedger blankLedger = new TransactionLedger();
            public readonly EnvironmentTransactionLedger environmentLedger = new EnvironmentTransactionLedger();
            public float lastPacketTime = -99f;
            public float lastPoseRenderTime = -99f;
            /// <summary>
            /// 1f / 60f is about 0.0167 s, one frame at 60 Hz.
            /// </summary>
            public readonly PositionSampleHistory history = new PositionSampleHistory(1f / 60f);
            public readonly PlayoutClock playoutClock = new PlayoutClock();
            public readonly PlayoutHistory playoutHistory = new PlayoutHistory();
            public readonly RemotePoseGate poseGate = new RemotePoseGate();
            // Sentinel = no remote gun yet. Enemy sprites always draw their
            // attached gun, so until the remote's first pose we do not know
            // whether they carry one; cue() then holds (hides) the sprite's own
            // gun to avoid a doubled weapon, and swaps it for the remote's once
            // the pose tag arrives. gid 0 is a real gun (the starter Magnum).
            public ushort remoteGunId = 0xFFFF;
            /// <summary>
            /// Each colour and its ShownValue start equal, so nothing reads as a pending change
            /// before the first remote value.
            /// </summary>
            public Color remoteOverrideColor = new Color(1f, 1f, 1f, 0f);
            public Color remoteOverrideColorShownValue = new Color(1f, 1f, 1f, 0f);
            /// <summary>
            /// These start equal, like the override pair above, so no flat-colour change is pending
            /// at creation.
            /// </summary>
            public Color remoteFlatColor = new Color(0f, 0f, 0f, 0f);
            public Color remoteFlatColorShownValue = new Color(0f, 0f, 0f, 0f);
            /// <summary>
            /// -1000 puts the baseline far in the past, so any age check against it reads as
            /// expired from the start.
            /// </summary>
            public float goopFreshBaselineAt = -1000f;
            // Local copy of the peer's most recent ghost-corpse marker. Set in
            // Update() from the throttled marker cache (re-read ~4x/sec) so the
            // hall/room classifier and guards read a plain field. -1 = none.
            public int remoteCorpseDeaths = -1;
            /// <summary>
            /// This pairs with remoteCorpseDeaths. Both start at -1 together.
            /// </summary>
            public int remoteCorpseFloor = -1;
            /// <summary>
            /// Sequence of the latest doctor frame accepted from this player. The show holding that
            /// frame is the player's current one.
            /// </summary>
            public uint spawnEpoch;
        }
        private sealed class EnemyState
        {
            public bool beamHoldActive;
            public byte wizardSpinPhase;
            public bool wizardSpinCharmed;
            public AIBeamShooter[] hostBeamHoldShooters;
            public bool hasCapturedBeam;
            public AIActor actor, formActor;
            // The complete native ownership object supplying the current snapshot
            // shape and runtime. Active becomes null before a displacer sequence so
            // native death cannot mutate the table while its image owns the actor.
            public byte formAdapter;
            public object formSource;
            public NetworkEnemyReplica replica;
            public bool deathObserved;
            public bool clientTerminal;
            public bool displacerImage;
            public System.Guid deathParticipant;
            public bool roomDeathRecorded;
            public string guid;
            public tk2dSpriteAnimator animator;
            // Collision state was previously not part of the owned pose. A remote replica
            // which overlaps those bodies then has no native force to separate it, while
            // the next unchanged authoritative pose may never be applied again because
            // the ledger treats it as stale. Keep the exact collider and enable paired
            // behavior candidness as one verified field.
            public bool collideWithOthers;
            public bool collisionPrimed;
            public ushort wireId;
            public int floor;                              // floor index at first sight
            public Vector3 prev, net;
            public float createdAt, lastPoseAt;
            public long poses;
            public bool flip;
            /// <summary>
            /// As bytes, clip and frame indexes range 0–255.
            /// </summary>
            public byte clipIndex;
            public byte frameIndex;
            public bool bodyFrameRewound;
            public float bodyHeight;
            // Visibility owns its graph traversal and retains sprite-to-renderer
            // memberships between ticks. Every ticket from every owner contributes
            // to one atomic set below, so no owner can disable another's hierarchy.
            public Renderer[] visibilityRenderers;
            public Renderer[] visibilityBodyRenderers;
            public tk2dBaseSprite visibilitySprite;
            public GameObject visibilityShadowObject;
            public Renderer visibilityOutline;
            public Renderer visibilityShadow;
            public int visibilityHierarchyCount;
            public float visibilityRefreshAt;
            public bool visibilityHasShooter;
            public bool visibilityHasGunHandController;
            public bool visibilityPrimed;
            public bool visibilityApplied;
            public Vector3 visibilityDepthPosition;
            public float visibilityDepthOffset;
            public Dictionary<Renderer, bool> visibilityChildren;
            public float clipFps;
            public bool gone;
            public bool inactive;
            public bool engaged;
            public bool gunHidden, handHidden;
            public EnemyGunPose gunPose;
            // Host's tick sequence of the position baseline in prev/net. Remote snapshots
            // carry enough process-independent identity to discard duplicates and late reordered
            // packets without comparing velocity-free poses, preventing a fast old segment from
            // resetting a slower current baseline.
            public uint sampleSeq;
            /// <summary>
            /// This flag is needed beside sampleSeq because every uint, including 0, can be a real
            /// sequence. Without it a fresh state could not tell "no baseline yet" from sequence 0.
            /// </summary>
            public bool hasSampleSeq;
            // Unbounded per-enemy body sample counter. Unlike sampleSeq, which is the
            // sender's (itself monotone) per-snapshot state-change clock, this is a
            // dense 1,2,3,… sequence assigned once per fixed simulation frame in
            // NetworkFrame before that frame's snapshot is emitted — so every frame an
            // owned body's sampled position changes, exactly one EnemyBodySample
            // naming that change exists, then bundled into the next produced packet.
            // The remote
            // end enqueues EVERY such sample into a backlog instead of overwriting one
            // latest position (the Minimap drain-to-newest fix) — see applyEnemyBodySamples.
            public uint positionSeq;
            /// <summary>
            /// This flag has the same role for positionSeq: 0 alone cannot mean "no sample yet".
            /// </summary>
            public bool hasPositionSeq;
            public Vector3 publishedPosition;
            /// <summary>
            /// The flag is needed because Vector3.zero is a valid position, so it cannot mark
            /// "nothing published".
            /// </summary>
            public bool hasPublishedPosition;
            public bool hostSnapMoved;
            public Vector2 smoothVel;
            /// <summary>
            /// These are 16-bit values, so each quantised coordinate is limited to -32768..32767.
            /// </summary>
            public short hostSnapQuantX, hostSnapQuantY;
            public byte hostSnapFlags, hostSnapClip, hostSnapFrame, hostSnapBeamHold;
            public float hostSnapHeight, hostSnapClipFps;
            public EnemyGunPose hostSnapGunPose;
            /// <summary>
            /// -1000 makes the first nudge check see an old time, so the first nudge is never held
            /// back by this field.
            /// </summary>
            public float replicaFrameNudgeAt = -1000f;
            public float lastPacket = -99f;
            public float positionReceivedAt = -99f;
            public byte shadowSprite = 255;                // child shadow shown + loop phase
            /// <summary>
            /// New states start hittable and visible until a snapshot sets otherwise.
            /// </summary>
            public bool hittable = true, visible = true;
            /// <summary>
            /// This list is allocated once per enemy and reused, so each fill needs a Clear first.
            /// </summary>
            public readonly List<Renderer> visibilityScratch = new List<Renderer>();
            /// <summary>
            /// 1 is normal speed. This and hostSnapTimeScale both start there, so they match before
            /// any snapshot.
            /// </summary>
            public float rootTimeScale = 1f;
            /// <summary>
            /// This uses the same 1f / 60f (about 0.0167 s) step as the per-peer history.
            /// </summary>
            public readonly PositionSampleHistory history = new PositionSampleHistory(1f / 60f);
            /// <summary>
            /// The start of -100 is earlier than lastPacket's -99, so an unset send time never
            /// reads as newer than an unset receive time.
            /// </summary>
            public float hostSnapSentAt = -100f;
            /// <summary>
            /// This starts at 255 like shadowSprite, so host and local shadow values agree before
            /// the first sample.
            /// </summary>
            public byte hostSnapShadow = 255;
            public float hostSnapTimeScale = 1f;
            // Host-only payload partition. Shadow and native animation tracking are
            // independent of animator/weapon layers, and no one loader may erase
            // another owned child's enqueued presentation.
            public GameObject hostShadowObject;
            public tk2dBaseSprite hostShadowSprite;
            public tk2dSpriteAnimation hostClipLibrary;
            public tk2dSpriteAnimationClip hostLastClip;
            public byte hostLastClipIdx;
            /// <summary>
            /// Indexes are bytes, so at most 256 distinct clip indexes (0–255) can be mapped.
            /// </summary>
            public Dictionary<tk2dSpriteAnimationClip, byte> hostClipIndexMap;
            public object hostWeaponCache;
            // Child payload is independent of the body layers above. It carries
            // the currently useful native mneme animator: Blenderhulk's arm while
            // enraged and Helicopter Shotgunner's magazine while reloading.
            // An intermediate descendant path distinguishes the custom helicopter's
            // magazine porthole and its actor body while sharing the component name.
            // A zero hash means no selectable-linked child is currently useful.
            public uint childAnimPathHash;
            public string hostChildAnimPath;
            public AIActor childAnimActor;
            public Transform childAnimTransform;
            public tk2dSpriteAnimator childAnimAnimator;
            public tk2dBaseSprite childAnimSprite;
            public tk2dSpriteAnimationClip childAnimLastClip;
            public tk2dSpriteAnimationClip[] childAnimLastClips;
            public string childAnimLastClipName;
            public uint childAnimLastClipHash;
            public byte childAnimLastClipIndex;
            /// <summary>
            /// Millisecond stamps held in 32 bits wrap after 2^32 ms (4,294,967,296 ms, about 49.7
            /// days), so ordering across that span needs wrap-aware comparison.
            /// </summary>
            public uint childAnimSeq, childAnimHostUtcMs, childAnimAppliedUtcMs;
            public uint childAnimClipHash;
            public byte childAnimClipIndex, childAnimFrame;
            public bool childAnimVisible, childAnimPrimed;
            public int childAnimSentFrame;
            /// <summary>
            /// Each child offset, rotation and scale is a 16-bit value, limited to -32768..32767.
            /// </summary>
            public short childAnimX, childAnimY, childAnimZ, childAnimRot, childAnimScale;
            /// <summary>
            /// Each EnemyState gets its own object, giving a per-enemy identity that no other state
            /// shares.
            /// </summary>
            public object authoredAudioLease = new object();
        }
        private sealed class EnemySample
        {
            public bool beamHoldActive;
            public int id;
            public uint seq;
            public float x, y;
            public bool flip, hittable, visible, gone, inactive, engaged;
            public bool gunHidden, handHidden;
            public EnemyGunPose gunPose;
            public byte clip, frame;
            public float height, clipFps, rootTimeScale;
            /// <summary>
            /// The default of 255 matches EnemyState.shadowSprite and hostSnapShadow, so an unset
            /// sample and an unset state compare equal.
            /// </summary>
            public byte shadowSprite = 255;
        }

        private sealed class FinalizedHostDeath
        {
            public EnemyDeathDescriptor descriptor;
            public bool manual;
            public float at;
        }
        private sealed class PendingEnemyChildAnim
        {
            public uint pathHash;
            public uint clipHash;
            public byte clipIndex, frame, flags;
            public short x, y, z, rot, scale;
            public uint seq, hostUtcMs;
            public float until;
        }
        private sealed class GhostCostume
        {
            // The un-disguised ghost libraries (base or disguise-none alternate),
            // captured on body-swap, and the ephemeral ship-corpse library.
            public tk2dSpriteAnimation baseLibrary, altLibrary, shipCorpseLibrary;
            public bool altApplied;
            public byte character;
        }
        /// <summary>
        /// This is a struct with readonly fields. Once built, the packet and its receive tick count
        /// cannot change, and every copy carries both together.
        /// </summary>
        private struct DeferredDatagram
        {
            internal readonly ReceivedPacket Packet;
            internal readonly long ReceivedTicks;
            internal DeferredDatagram(ReceivedPacket packet, long receivedTicks)
            {
                Packet = packet;
                ReceivedTicks = receivedTicks;
            }
        }
        private sealed class MovingHazardCorrection
        {
            public MovingPathHazardEntry entry;
            public MovingHazardWire.Record record;
            public bool movingPixels;
            public float receivedAt;
        }
        private sealed class MovingHazardNodeWait
        {
            public uint sequence;
            public float deadline;
        }
        // A PathMover floor or a wall's one moving wall, independently key-indexed. A lagging
        // client therefore receives the endpoint as known state rather than replaying an old head
        // toggle as though its current state were wrong. Motion is server-owned; local prediction
        // and node-private behavior state flow only back to the mapped origin when a client acts.
        private sealed class MovingPathHazardEntry
        {
            public int id;
            public byte kind;
            public RoomHandler room;
            public PathMover mover;
            public SpeculativeRigidbody body;
        }
        private sealed class MovingSpinHazardEntry
        {
            public int id;
            public RoomHandler room;
            public SpinningTrapController spin;
        }
        private sealed class NativeCorpseOwner
        {
            public AIActor actor;
            public GameObject prefab;
            public ushort entity;
            public int floor, generation;
            public float expires;
        }
        private sealed class NativeCorpseScope
        {
            /// <summary>
            /// This links to the scope that was current before this one, so nested scopes form a
            /// chain back to the outermost.
            /// </summary>
            public NativeCorpseScope previous;
            public NativeCorpseOwner owner;
            public GameObject spawned;
        }
        private sealed class NativeExplosionScope
        {
            public Guid guid;
            public ushort component;
            public int floor, generation, roomX, roomY;
            public ExplodeOnDeath source;
            public MetalGearRatDeathController mech;
            public GameObject effect, warningEffect;
            public readonly List<GameObject> spawned = new List<GameObject>();
            public readonly Dictionary<GameObject, ushort> mechEffects = new Dictionary<GameObject, ushort>();
            public byte kind;
            public bool defaultEffect, chainScope;
            public Vector2 normal;
        }
        private sealed class NpcBlocknerBinding
        {
            internal int Id;
            internal TalkDoerLite Npc;
            internal PlayMakerFSM Machine;
            internal RoomHandler Room;
            internal uint Sequence;
            /// <summary>
            /// Attempt starts at 1 while AppliedAttempt starts at 0, so a new binding always reads
            /// as having an attempt not yet applied.
            /// </summary>
            internal uint Attempt = 1;
            internal uint AppliedAttempt;
            internal int Enemy = -1;
            internal byte Phase, AppliedPhase, PendingCommand;
            internal float PublishAt, PendingAt;
            internal bool RemoteDriven, Applying, BossDead, RoomCleared, Rewarded;
            internal bool NativeRestartOnEnable, PendingReset;
            // The inner-sanctum blockers are players and do not receive an owned
            // AI body. This pose end is therefore fixed wire state, never a
            // dependency of the prize that already exists on the host.
            internal Vector2 EndPosition;
            internal float EndFacing;
            internal NpcBlocknerFrame Received;
            internal Action Reset;
        }
        private sealed class NpcContribution
        {
            public Guid id, participant, operation;
            public uint epoch, originEpoch;
            /// <summary>
            /// requestedId and rewardId start at -1, outside any valid index. inventoryIndex starts
            /// at 0.
            /// </summary>
            public int floor, requestedId = -1, rewardId = -1, inventoryIndex;
            public byte service;
            public Vector2 position;
            public NpcDebitEvidence debit;
            public RecoveryEquipment equipment;
            public NpcRewardEvidence rewardEvidence;
            public RecoveryEquipment rewardEquipment;
            public NpcGunPayment payment;
            // The same exposed identity PickupItem later uses when granting this reward, made available
            // before the pickup is spawned.  GrenadeShopItem needs it before the grenade exists finalizes
            // the purchase, and native NetworkedFloor equality supplies no authority for the grant request.
            public PickupObject reward;
        }
        private sealed class NpcContributionBinding
        {
            public Guid operation;
            public int generation;
            public readonly List<NpcContribution> records = new List<NpcContribution>();
        }
        // A station's conversation owns time in every process that shows the
        // host's FSM. This lock is entered only after the native BeginConversation
        // action is authorized and remains entered until End/EndConversation; a
        // selected dialogue response deliberately does not count as completion.
        private sealed class NpcConversationLock
        {
            public EtgMultiplayerPlugin plugin;
            public TalkDoerLite npc;
            public PlayerController player;
            public GameUIRoot ui;
            public HutongGames.PlayMaker.Fsm fsm;
            public object dungeon;
            public uint epoch;
            public int floor;
            public string key;
            public bool closed, reassociated, ownsNativeLock, inputClean, lowerClean, coreClean;
        }
        private sealed class NpcConversationCall
        {
            public bool ending;
            public NpcConversationLock lease;
            public HutongGames.PlayMaker.Actions.BeginConversation beginAction;
            public HutongGames.PlayMaker.Actions.EndConversation endAction;
        }
        private sealed class NpcConversationLockWrite
        {
            public NpcConversationLock lease;
            public bool value;
        }
        // A Lone Shrine's conversation is its native HealthModifier menu: the interacting player
        // disables movement/firing, shows the clear/new-mag/cancel selector, and only the remote
        // HostCharge surface supplies the host's subsequent sacrifice rows. Keeping this menu alive
        // until that command decides makes the row costs authoritative instead of guesses. If the
        // Host Charge room item has already replaced the canonical grid, the host-side hook retains
        // the canonical HealthModifier references and the dependent boss command is ordered after them.
        private sealed class LocalShrineConversationLease
        {
            public MonoBehaviour shrine;
            public PlayerController interactor;
            public Transform talkPoint;
            public FieldInfo useCountField, parentRoomField;
            public bool restoreOnAbort, completed, closed;
            public GameUIRoot ui;
            public long capturedBarGen;
            public IEnumerator optionsRoutine;
        }
        private sealed class LocalDoctorActionLease
        {
            public SmashTentController tent;
            public PlayerController player;
            public bool isSmash, completed, closed;
        }
        private sealed class DoctorTent
        {
            internal SmashTentController Source;
            internal Vector2 Position;
            internal tk2dBaseSprite[] Templates;
            internal List<Renderer> Renderers;
            internal List<bool> Enabled;
            internal bool Masked, LocalUsed;
            internal NpcDoctorFrame LocalFrame;
            internal int DisplaySlot = -1;
            /// <summary>The show that holds the tent: the one at this tent for the displayed slot.</summary>
            internal bool Claims(DoctorRemoteShow show)
            {
                return show.Tent == this && show.Frame.Slot == DisplaySlot;
            }
        }
        private sealed class DoctorLocalShow
        {
            internal DoctorTent Tent;
            internal PlayerController Player;
            internal tk2dBaseSprite Bottle, Fairy;
            internal bool Ended, Completed;
            internal float SendAt;
        }
        private sealed class DoctorRemoteShow
        {
            internal NpcDoctorFrame Frame;
            internal DoctorTent Tent;
            internal tk2dSprite[] Sprites;
            internal bool Validated, BottleObserved, BottleSoundPending;
            internal tk2dSpriteAnimator[] IdleAnimators;
            internal uint Sequence;
            /// <summary>The remote player in the frame's slot when the frame was accepted.</summary>
            internal Peer Player;
            /// <summary>The last accepted frame has a non-blank visual.</summary>
            internal bool Visible;
        }
        // Receipt-gated, non-captured dialogue result. Which response was chosen is not command
        // identity; any selected completion makes every process present the proven culmination.
        // A captured dungeon passed to the public view is supplied only after the owning hook proves
        // its current root, process generation, source, and clear state. Terminal scope suppression
        // is retained whenever ownership cannot be proven.
        private sealed class NpcResponse
        {
            public HutongGames.PlayMaker.Actions.DialogueBox action;
            public TalkDoerLite npc;
            public PlayerController player;
            public HutongGames.PlayMaker.Fsm fsm;
            public HutongGames.PlayMaker.FsmState state;
            public object dungeon;
            public GameUIRoot ui;
            public HutongGames.PlayMaker.FsmEvent[] events;
            public IEnumerator routine;
            public uint epoch;
            public int floor;
            public long generation;
            public string key;
            public int response = -1;
            public bool input, closed, dispatched, finishPending;
        }
        // A covering response completion calls FinishDialogue first, then SetState
        // of the same FSM.  Finish must end the native scope. The immediate
        // SetState is the expected leaf transition from that proven scope, not a
        // second destructive local transition.
        private sealed class NpcResponseRoutine : IEnumerator
        {
            private readonly EtgMultiplayerPlugin plugin;
            private readonly NpcResponse scope;
            private readonly IEnumerator native;
            public NpcResponseRoutine(EtgMultiplayerPlugin plugin, NpcResponse scope, IEnumerator native)
            {
                this.plugin = plugin; this.scope = scope; this.native = native;
            }
            /// <summary>
            /// This forwards the native yield value unchanged, so the caller waits on the same
            /// objects the native dialogue produced.
            /// </summary>
            public object Current { get { return native.Current; } }
            /// <summary>
            /// The wrapped routine cannot be rewound, so a restart is refused rather than replaying
            /// from the middle of the native dialogue.
            /// </summary>
            public void Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// The wrapper closes over the native routine without changing what it yields. A closed
            /// scope stops it at the next resume, and a native exception closes the scope before it
            /// propagates.
            /// </summary>
            public bool MoveNext()
            {
                // This is checked before every step, so once the scope is closed the native
                // routine is never advanced again, even partway through.
                if (scope.closed) return false;
                // The scope is closed before the exception leaves. The bare rethrow keeps the
                // original stack trace.
                try { return native.MoveNext(); }
                catch { plugin.CloseNpcResponse(scope); throw; }
            }
        }
        private sealed class NpcRewardDelivery
        {
            public NpcRewardOrigin origin;
            public DebrisObject grounded;
            public NetPickup entry;
            public bool routing, published;
            public float retryAt;
        }
        private sealed class NpcRewardSite
        {
            public string name;
            public FieldInfo owner, player;
        }
        private sealed class NpcRewardOrigin
        {
            public EtgMultiplayerPlugin plugin;
            public UnityEngine.Object owner;
            public PlayerController player;
            public PickupObject pickup;
            public DebrisObject debris;
            public string source;
            public long sequence;
            public Guid operation;
            public uint epoch;
            public int floor, generation, requestedId;
        }
        private sealed class NpcSpawnFrame
        {
            /// <summary>
            /// Like NativeCorpseScope, each frame links to the one it replaced, so nested spawns
            /// form a chain.
            /// </summary>
            public NpcSpawnFrame previous;
            public NpcRewardOrigin origin;
            public bool cloneSeen;
        }
        private sealed class NpcShopPersonal
        {
            public int stolen, ratSeed;
            public bool empty, thief, metBeetle, beetleActive;
            public float stealChance, ratKeyPaid;
            public float beetleChance, beetleUsedChance;
        }
        private sealed class NpcShopRecovery
        {
            public EtgMultiplayerPlugin.NpcShopPersonal personal;
            public readonly System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopState> shops =
                new System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopState>();
            public readonly System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopState> initial =
                new System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopState>();
        }
        private sealed class NpcShopState
        {
            public UnityEngine.Vector2 position;
            public byte kind, state;
            public int purchased, stolen, hits, firstTypeCount;
            public float stealChance, hitTimer, teleportTimer, spriteHeight, clipTime;
            public bool entered, firstTime, caught, preventTeleport, interactable;
            public bool suppressEvents, fsmEnabled, bodyEnabled, catActive, talked;
            public string mode = "", clip = "";
            public bool presentationOwned, fortune, behavior, animator, spriteAnimator;
            public bool animationPlaying;
            public float interactableTimer;
            public bool forceNonInteractable;
            public int animationFrame;
            public NpcShopBelloState bello;
            public readonly System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopSlot> slots =
                new System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopSlot>();
            /// <summary>
            /// The saved shop's identity, its kind and position, as NpcShopFingerprint gives it for
            /// the live shop it is restored to.
            /// </summary>
            public uint fingerprint { get { return NpcShopFingerprint(kind, position); } }
        }
        private sealed class NpcShopSlot
        {
            public UnityEngine.Vector2 position;
            public int price, overridePrice, stealFlag, pickup = -1, index = -1;
            public byte facing, currency;
            public bool acquired, sign, locked, hasOverride, setsFlag, noDiscounts;
            /// <summary>
            /// MemberwiseClone makes a shallow copy. Every field here is a value type (Vector2,
            /// int, byte, bool), so the copy shares nothing with its source and edits to one never
            /// show in the other. A reference-type field added later would be shared between
            /// copies.
            /// </summary>
            public EtgMultiplayerPlugin.NpcShopSlot Copy()
            {
                return (EtgMultiplayerPlugin.NpcShopSlot)MemberwiseClone();
            }
        }
        private sealed class NpcShopSlotRuntime
        {
            public UnityEngine.Transform anchor;
            public ShopItemController item;
            public UnityEngine.GameObject sign;
            public EtgMultiplayerPlugin.NpcShopSlot saved;
        }
        private sealed class NpcShopRuntime
        {
            public BaseShopController shop;
            public bool started;
            public EtgMultiplayerPlugin.NpcShopState initial, pending;
            public EtgMultiplayerPlugin.NpcShopKeeperInitial keeper;
            public readonly System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopSlotRuntime> slots =
                new System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopSlotRuntime>();
            public readonly System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopZone> zones =
                new System.Collections.Generic.List<EtgMultiplayerPlugin.NpcShopZone>();
        }
        private sealed class NpcShopZone
        {
            public ShopSubsidiaryZone zone;
            public SpeculativeRigidbody[] bodies;
            /// <summary>
            /// This is paired with bodies by index, so both arrays need the same length.
            /// </summary>
            public bool[] enabled;
        }
        private sealed class NpcShopKeeperInitial
        {
            public UnityEngine.GameObject sparks;
            public PixelCollider bulletCollider, beamCollider;
            public float vfxOffset, bulletRadius, bulletSpeed, beamRadius, goopRadius;
        }
        private sealed class NpcTalkAdmission
        {
            public EtgMultiplayerPlugin plugin;
            public TalkDoerLite npc;
            public PlayerController player;
            public object dungeon;
            public uint epoch;
            public int floor;
            public bool wasAssociated, associated;
            public bool setting, invalidated, dispatched;
        }
        private sealed class NpcGunAction
        {
            public EtgMultiplayerPlugin plugin;
            public HutongGames.PlayMaker.FsmStateAction action;
            public HutongGames.PlayMaker.Fsm fsm;
            public HutongGames.PlayMaker.FsmState state;
            public object dungeon;
            public uint epoch;
            public int floor;
            public UnityEngine.Object owner;
            public PlayerController player;
            public NpcGunPayment payment;
            public bool invoked, completed, confirmed, closed;
        }

        private sealed class NpcGunPayment
        {
            public EtgMultiplayerPlugin plugin;
            public UnityEngine.Object owner;
            public PlayerController player;
            public GunInventory inventory;
            public Gun gun;
            public object dungeon;
            public uint epoch;
            public int floor, removalDepth;
            public bool debitEntered, removed;
        }

        private sealed class NpcGunslingTask
        {
            public int source;
            /// <summary>
            /// Both start at -1, outside any valid index, until a gun is chosen.
            /// </summary>
            public int target, gunPrefab = -1, gunIndex = -1;
            public GunslingChallengeType challenge;
            public string kingMode = "modeBegin";
            public NpcGunslingPhase phase;
            public byte rewardSteps;
            public PlayMakerFSM king, servant;
            public Gun suppliedGun;

            // The native servant keeps its reward in these fields while it waits for a remote child.
            // The captured MaybeSpawnGun call may supply the same values; they are copied here without
            // minting or installing a second child. A killed non-survivor clears the authoritative
            // reward rather than allowing a partial or misdrawn connection.
            public PickupObject ground;
            public EtgMultiplayerPlugin.PickupState groundState;
            public UnityEngine.Vector2 groundPosition;
            public bool kingInstalled, servantInstalled, recovered;
            public DeferredRewardDeliveryState groundDeliveryState;
        }
        private sealed class NpcGunslingGroundContext
        {
            public EtgMultiplayerPlugin.NpcGunslingTask task;
            public EtgMultiplayerPlugin.ClientJournalRestore restore;
        }
        private sealed class NpcGunslingRewardCall
        {
            public byte step;
            public EtgMultiplayerPlugin.NpcGunslingTask previous;
        }
        private sealed class NpcHostJournal
        {
            public Guid host, branch;
            public uint epoch;
            public int floor;
            /// <summary>
            /// This starts as an empty array rather than null, so Length can be read on a new
            /// journal. The records list below has no default and starts null.
            /// </summary>
            public byte[] transactions = new byte[0];
            public RecoveryInventory inventory;
            public CrestRecoverySnapshot crest;
            /// <summary>
            /// Unlike transactions, this has no default and is null until assigned.
            /// </summary>
            public List<NpcContribution> records;
        }
        private sealed class NpcMuncherCycle
        {
            public EtgMultiplayerPlugin plugin;
            public GunberMuncherController owner;
            public NpcGunPayment payment;
            public object routine;
            public long debitSequence, rewardSequence;
            public int generation;
            public bool pending, moving, completed, failed;
        }
        private sealed class NpcOxOwner
        {
            public NpcOxProgress Progress;
            public AIActor ArmCarrier, BalloonCarrier;
            public PendingNpcOxDrop PendingArmDrop, PendingBalloonDrop;
            public Guid Process;
            public uint LastReport;
        }
        private sealed class NpcPersonalChestData : CachedChestData
        {
            /// <summary>
            /// There are two routes into the same base data: one reads a live Chest, the other a
            /// string.
            /// </summary>
            public NpcPersonalChestData(Chest chest) : base(chest) { }
            public NpcPersonalChestData(string data) : base(data) { }
        }
        private sealed class NpcPersonalVariant
        {
            public uint request;
            public int source;
            public bool glitch;
            public byte template;
            public UnityEngine.Vector2 position;
            public IntVector2 offset;
            public string mimic;
            public readonly List<PickupObject> contents = new List<PickupObject>();
        }

        private sealed class NpcTradeAction
        {
            public NpcGunAction action;
            public Guid operation, payment;
            public UnityEngine.Component service;
            public TalkDoerLite talk;
            public Gun gun;
            public GunInventory inventory;
            public object ui;
            public bool nativeStarted, nativeDebitEntered;
            public bool rejected, awaitingPriorAuthority;
            public float deadline;
        }
        private sealed class NpcTradeReward
        {
            public Guid operation;
            public PickupObject pickup;
            public DebrisObject debris;
            public NpcRewardDelivery native;
            public RecoveryEquipment equipment;
            public PickupState state;
            public object dungeon;
            public uint epoch;
            public int floor;
            public bool claimRequested, creationAttempted;
            public bool recoverySourceAttempted, nativeAttempted, durable;
        }
        // Native giver/Pile paths can require the interacting player's pose or
        // the merchant's native setup.  Leave the slot unpublished while that
        // state is transiently unavailable; the outer role lifecycle retries.
        private sealed class NpcTradeNativeNotReadyException : Exception
        {
            /// <summary>
            /// The message is fixed. Callers can tell this case apart by exception type alone.
            /// </summary>
            public NpcTradeNativeNotReadyException() : base("NPC native service or pose is not yet ready.") { }
        }
        private sealed class NpcTradeOutbound
        {
            public PeerHandle destination;
            public Guid operation, payment;
            public byte type;
            public NpcTradeCommand command;
            public List<byte[]> packets;
            public int index, bytes;
        }
        private sealed class PreparedNpcTradeRestore
        {
            /// <summary>
            /// As a HashSet, adding the same claim twice keeps one entry.
            /// </summary>
            public readonly HashSet<Guid> recoveredClaims = new HashSet<Guid>();
            public List<NpcTrade> trades;
        }
        private sealed class NpcTutorialBinding
        {
            internal int Id;
            internal TalkDoerLite Npc;
            internal PlayMakerFSM Machine;
            internal uint AppliedSequence;
        }
        private sealed class NpcWinchesterChest
        {
            public bool spawned, open, broken, taken, presenting, presented, resumePresentation;
            public bool rainbow, glitch, secretRevealed, locked, lockBroken, sealedChest;
            public bool preventFuse, forceDropForRainbow, rainbowHighFirst;
            public byte template;
            public int identifier, chestType, spewedContents;
            public float magnificence;
            public Vector3 position;
            public List<int> contentIds;
            public Chest chest;
            public GameObject dungeon;
            /// <summary>
            /// This starts as an empty list, unlike contentIds above, which stays null until
            /// assigned.
            /// </summary>
            public List<int> forceContentIds = new List<int>();
            public readonly List<NpcWinchesterChestItem> ground = new List<NpcWinchesterChestItem>();
        }
        private sealed class NpcWinchesterChestItem
        {
            public PickupState state;
            public Vector3 position;
            public PickupObject pickup;
            public bool mimic, ignoredByRat, clearIgnoredByRatOnPickup;
        }
        private sealed partial class NpcWinchesterGame
        {
            public int source, bounces, shots, hits, score, rewardStep, targetMask;
            public float rewardRemaining, waitingRemaining;
            public ArtfulDodgerRoomController controller;
            public PlayMakerFSM machine;
            public Gun gun;
            public Projectile lastProjectile;
            public PlayerController waitingOwner;
            public NpcWinchesterPhase phase;
            public bool silent, shouldSpawnChest, recovered, machineInstalled;
            public IEnumerator nativeReward, observedReward, observedWaiting;
            public Coroutine resumed;
            public NpcWinchesterChest rewardChest;
            public bool resumeReward;
        }
    }
}
