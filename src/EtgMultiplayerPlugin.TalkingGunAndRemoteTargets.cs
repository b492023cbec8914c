using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Steamworks;
using System.Collections;
using System.Reflection.Emit;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {


        /// <summary>
        /// Binding of the envelope being handled; ReceiveTalkingGun and HandleTalkingGunUplink
        /// compare against it, so it must hold the current packet's binding when they run.
        /// </summary>
        private uint currentEnvelopeBinding;

        /// <summary>
        /// Reflected field read from a behaviour instance to get its AIActor in
        /// TryRemoteCubeCharge.
        /// </summary>
        private static readonly FieldInfo NativeBehaviorActor;
        private bool teamRoomJoined;
        private float targetSelectionTimer;
        /// <summary>
        /// Reflected ZeldaChargeBehavior members that TryRemoteCubeCharge reads and writes to start
        /// a charge from outside the behaviour's own Update.
        /// </summary>
        private static readonly FieldInfo CubeChargePrimeTime;
        private static readonly FieldInfo CubeChargeDirection;
        private static readonly FieldInfo CubeChargeEveryFrame;
        private static readonly MethodInfo CubeChargeState;

        /// <summary>
        /// Sample sources per Gun, emptied by ClearTalkingGun along with the per-hand send state.
        /// </summary>
        private readonly Dictionary<Gun, EtgMultiplayerPlugin.TalkingGunSource> talkingGunSources = new Dictionary<Gun, EtgMultiplayerPlugin.TalkingGunSource>();
        /// <summary>
        /// Indexed [slot, hand]; a null entry means nothing is shown for that slot and hand.
        /// </summary>
        private readonly TalkingGunView[,] talkingGunViews = new TalkingGunView[4, 2]; // 0 is player one/host; 1..3 are remote players
        /// <summary>
        /// Per-hand sample timer and sent flag, indexed by hand 0 or 1 and reset to zero/false by
        /// ClearTalkingGun.
        /// </summary>
        private readonly float[] talkingGunNextSample = new float[2];
        private readonly bool[] talkingGunSent = new bool[2];
        /// <summary>
        /// Scratch collections reused by every TickRemoteTargets call: live slots seen this tick
        /// and proxies to retire.
        /// </summary>
        private readonly HashSet<int> remoteTargetScratchLive = new HashSet<int>();
        private readonly List<int> remoteTargetScratchRetired = new List<int>();
        /// <summary>
        /// Rooms where enemies may get a network target this selection pass, rebuilt every 0.2 s.
        /// </summary>
        private readonly HashSet<RoomHandler> targetSelectionRooms = new HashSet<RoomHandler>();
        /// <summary>
        /// Maps each enemy to the proxy this code set as its OverrideTarget, so only those
        /// overrides are ever cleared here.
        /// </summary>
        private readonly Dictionary<AIActor, SpeculativeRigidbody> networkEnemyTargets = new Dictionary<AIActor, SpeculativeRigidbody>();
        /// <summary>
        /// Entries are removed only by ClearRemoteTargets, so each enemy is logged at most once
        /// until then.
        /// </summary>
        private readonly HashSet<AIActor> targetDropLogged = new HashSet<AIActor>(); // bounded by 64 entries

        private void TickTalkingGun()
        {
            // Outside a running session, while recovery is blocked or during a level load, every
            // view and all send state is dropped, so nothing stale survives into the next level.
            if (
                !sessionStarted ||
                ClientRecoveryBlocked ||
                GameManager.Instance.IsLoadingLevel
            )
            {
                ClearTalkingGun();
                return;
            }
            // local is null until local vitals are ready; SampleTalkingGunHand is still called for
            // both hands with that null.
            PlayerController local =
                LocalVitalsReady() ? GameManager.Instance.PrimaryPlayer : null;
            for (int hand = 0; hand < 2; hand++)
            {
                SampleTalkingGunHand(local, hand);
            }
            for (int slot = 0; slot <= 3; slot++)
            {
                for (int hand = 0; hand < 2; hand++)
                {
                    TalkingGunView view =
                        talkingGunViews[slot, hand];
                    if (view == null)
                    {
                        continue;
                    }
                    // A view is kept only while its owner's binding matches the one it was created
                    // under and the owner is on this machine's current floor: myFloor on a client,
                    // hostFloorCounter on the host.
                    Peer owner = PlayerShotPeer(slot);
                    int expectedFloor =
                        IsClient ? myFloor : hostFloorCounter;
                    if (
                        owner == null ||
                        owner.originBinding != view.Binding ||
                        owner.floor != expectedFloor
                    )
                    {
                        // Both hands of the slot are nulled here, so break skips the other hand
                        // instead of reading a view that is already gone.
                        ClearTalkingGunSlot(slot);
                        break;
                    }
                    // With bit 1 of Flags clear the visual is hidden but the view is kept, so a
                    // later frame with the bit set can show it again.
                    if ((view.Frame.Flags & 1) == 0)
                    {
                        view.Visual.Clear();
                        continue;
                    }
                    Transform anchor;
                    bool attachmentResolved;
                    // hand != 0 selects the second hand; Apply still runs when no anchor is found,
                    // with hasAnchor false.
                    bool hasAnchor =
                        TryGetRemoteGunEffectAnchor(
                            slot,
                            hand != 0,
                            338,
                            view.Frame.EquipmentRevision,
                            out anchor,
                            out attachmentResolved);
                    view.Visual.Apply(
                        view.Frame, anchor, hasAnchor);
                }
            }
        }

        /// <summary>
        /// Validates and stores one incoming frame; returns true only when the frame was accepted,
        /// which HandleTalkingGunUplink uses to decide whether to relay it.
        /// </summary>
        private bool ReceiveTalkingGun(byte[] packet)
        {
            TalkingGunWire.Frame frame =
                TalkingGunWire.ReadValidated(packet);
            // Bit 4 of Flags picks the hand, 0 when clear and 1 when set.
            int hand =
                (frame.Flags & 4) == 0 ? 0 : 1;
            Peer claimant = PlayerShotPeer(frame.Slot);
            // Frames for this machine's own slot (mySlot on a client, 0 on the host), for an
            // unknown slot, or from a peer whose binding differs from the current envelope's are
            // refused.
            if (
                frame.Slot == (IsClient ? mySlot : 0) ||
                claimant == null ||
                claimant.originBinding !=
                    currentEnvelopeBinding
            )
            {
                return false;
            }
            TalkingGunView current =
                talkingGunViews[frame.Slot, hand];
            // A new binding replaces the whole view and skips the sequence test, so the first
            // frame after a rebind is always accepted.
            if (
                current == null ||
                current.Binding != currentEnvelopeBinding
            )
            {
                if (current != null)
                {
                    current.Visual.Clear();
                }
                talkingGunViews[frame.Slot, hand] =
                    new TalkingGunView {
                        Binding = currentEnvelopeBinding
                    };
                current = talkingGunViews[frame.Slot, hand];
            }
            else if (
                (int)(frame.Sequence - current.Frame.Sequence)
                    <= 0
            )
            {
                return false;
            }
            current.Frame = frame;
            // Hidden frames clear the visual at once instead of waiting for the next
            // TickTalkingGun.
            if ((frame.Flags & 1) == 0)
            {
                current.Visual.Clear();
            }
            return true;
        }

        /// <summary>
        /// Host path for a client's frame: byte 5 must name the sender's assigned slot and the
        /// envelope binding must be the sender's, so a client cannot write into another player's
        /// slot.
        /// </summary>
        private void HandleTalkingGunUplink(
            byte[] packet, Peer connection)
        {
            if (
                packet[5] !=
                    connection.assignedSlot ||
                currentEnvelopeBinding !=
                    connection.originBinding ||
                !ReceiveTalkingGun(packet)
            )
            {
                return;
            }
            // The relay is rewrapped with the host's floor and the sender's binding, which
            // receivers check in ReceiveTalkingGun and TickTalkingGun.
            byte[] relay =
                WrapPoseForOrigin(
                    packet,
                    (ushort)hostFloorCounter,
                    connection.originBinding);
            // Sent to every other peer with a slot above 0, never back to the sender.
            foreach (Peer target in peers.Values)
            {
                if (target != connection && target.assignedSlot > 0)
                {
                    SendTo(relay, target.handle);
                }
            }
        }

        /// <summary>
        /// Hides and forgets both hands of one slot.
        /// </summary>
        private void ClearTalkingGunSlot(int slot)
        {
            for (int hand = 0; hand < 2; hand++)
            {
                TalkingGunView view =
                    talkingGunViews[slot, hand];
                if (view != null)
                {
                    view.Visual.Clear();
                }
                talkingGunViews[slot, hand] = null;
            }
        }

        /// <summary>
        /// Full reset of incoming views and outgoing sample state.
        /// </summary>
        private void ClearTalkingGun()
        {
            for (int slot = 0; slot <= 3; slot++)
            {
                ClearTalkingGunSlot(slot);
            }
            talkingGunSources.Clear();
            Array.Clear(
                talkingGunSent,
                0,
                talkingGunSent.Length);
            Array.Clear(
                talkingGunNextSample,
                0,
                talkingGunNextSample.Length);
        }

        /// <summary>
        /// Patch methods are looked up with typeof(...).GetMethod(name) with no binding flags,
        /// which finds only public methods, so each patch method must stay public and static.
        /// </summary>
        private void InstallTargetHooks(Harmony harmony)
        {
            harmony.Patch(
                original: typeof(AIBulletBank)
                    .GetMethod("PlayerPosition"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                    .GetMethod("RemoteBulletBankPlayerPosition")));
            harmony.Patch(
                original: typeof(AIActor)
                    .GetMethod(nameof(AIActor.HasLineOfSightToRigidbody)),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                    .GetMethod(nameof(RemoteTargetSightPostfix))));
            // The transpiler replaces the method's final return value with the result of
            // TryRemoteCubeCharge.
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(ZeldaChargeBehavior), "Update"),
                transpiler: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin),
                    nameof(RemoteCubeChargeTranspiler)));
            InstallEnemyViewportHooks(harmony);
            harmony.Patch(
                original: AccessTools.Method(
                    typeof(RemoteShootBehavior), "ChooseSpawnLocation"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                    .GetMethod("EnemyViewportPrefix")),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                    .GetMethod("EnemyViewportFinalizer")));
        }

        /// <summary>
        /// Expects Update to end with one instruction that loads the return value followed by ret;
        /// that load becomes ldarg.0 and a call is inserted before ret, so ret returns
        /// TryRemoteCubeCharge(this).
        /// </summary>
        public static IEnumerable<CodeInstruction> RemoteCubeChargeTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            List<CodeInstruction> code =
                new List<CodeInstruction>(original);
            // Only the opcode is changed, so labels on this instruction stay and branches that
            // jumped to the final load now reach the new call.
            code[code.Count - 2].opcode = OpCodes.Ldarg_0;
            code.Insert(
                code.Count - 1,
                new CodeInstruction(
                    OpCodes.Call,
                    typeof(EtgMultiplayerPlugin)
                        .GetMethod(nameof(TryRemoteCubeCharge))));
            return code;
        }

        /// <summary>
        /// Host-side charge trigger toward remote proxies; on a client or before local vitals are
        /// ready it returns Continue, which keeps the native fall-through result.
        /// </summary>
        public static BehaviorResult TryRemoteCubeCharge(
            ZeldaChargeBehavior behavior)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient ||
                !plugin.LocalVitalsReady())
            {
                return BehaviorResult.Continue;
            }
            // The actor's unit bounding box is the base of the four charge lanes tested below.
            AIActor actor =
                (AIActor)NativeBehaviorActor.GetValue(behavior);
            RoomHandler room = actor.GetAbsoluteParentRoom();
            Vector2 bottomLeft =
                actor.specRigidbody.UnitBottomLeft;
            Vector2 topRight =
                actor.specRigidbody.UnitTopRight;
            float primeTime =
                (float)CubeChargePrimeTime.GetValue(behavior);
            foreach (KeyValuePair<int, SpeculativeRigidbody> remote
                in plugin.remoteTargetBodies)
            {
                SpeculativeRigidbody body = remote.Value;
                // Proxies outside the actor's room, or whose vitals have bit 2 set, are skipped.
                if (
                    !plugin.IsRemoteEnemyTargetInRoom(body, room) ||
                    (plugin.playerVitals[remote.Key].flags
                        & 2) != 0
                )
                {
                    continue;
                }
                Vector2 center =
                    body.GetUnitCenter(ColliderType.HitBox);
                // Leading moves the aim by velocity * primeTime * leadAmount: velocity (4,0),
                // primeTime 0.5 and leadAmount 0.5 shift the centre by (1,0).
                if (behavior.leadAmount > 0f)
                {
                    center =
                        Vector2.Lerp(
                            center,
                            center + body.Velocity * primeTime,
                            behavior.leadAmount);
                }
                Vector2 direction = Vector2.zero;
                // Each lane is the actor's box stretched by chargeRange on one side, tested left,
                // right, down, up; the first lane holding the centre decides, and a centre over
                // the actor itself falls in the left lane.
                if (
                    BraveMathCollege.AABBContains(
                        new Vector2(
                            bottomLeft.x - behavior.chargeRange,
                            bottomLeft.y),
                        topRight,
                        center))
                {
                    direction = -Vector2.right;
                }
                else if (
                    BraveMathCollege.AABBContains(
                        bottomLeft,
                        new Vector2(
                            topRight.x + behavior.chargeRange,
                            topRight.y),
                        center))
                {
                    direction = Vector2.right;
                }
                else if (
                    BraveMathCollege.AABBContains(
                        new Vector2(
                            bottomLeft.x,
                            bottomLeft.y - behavior.chargeRange),
                        topRight,
                        center))
                {
                    direction = -Vector2.up;
                }
                else if (
                    BraveMathCollege.AABBContains(
                        bottomLeft,
                        new Vector2(
                            topRight.x,
                            topRight.y + behavior.chargeRange),
                        center))
                {
                    direction = Vector2.up;
                }
                else
                {
                    // Out of every lane: try the next proxy. The first qualifying proxy in
                    // dictionary order wins, not the nearest.
                    continue;
                }
                CubeChargeDirection.SetValue(
                    behavior,
                    new Vector2?(direction));
                // The state method is called through reflection with the value 1 converted to its
                // enum parameter type.
                CubeChargeState.Invoke(
                    behavior,
                    new object[] {
                        Enum.ToObject(
                            CubeChargeState.GetParameters()[0]
                                .ParameterType,
                            1)
                    });
                CubeChargeEveryFrame.SetValue(behavior, true);
                // RunContinuous after setting direction, state and the every-frame flag; the later
                // proxies are not examined.
                return BehaviorResult.RunContinuous;
            }
            return BehaviorResult.Continue;
        }

        /// <summary>
        /// Can only turn a false result into true, and only on the host, for player-targeting
        /// enemies and an enabled, active, colliding proxy body.
        /// </summary>
        public static void RemoteTargetSightPostfix(
            AIActor __instance,
            SpeculativeRigidbody targetRigidbody,
            ref bool __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (
                __result ||
                plugin == null ||
                plugin.IsClient ||
                !plugin.hosting ||
                plugin.LocalVitalsReady() == false ||
                __instance.CanTargetPlayers == false ||
                __instance.CanTargetEnemies == true ||
                __instance.specRigidbody == null ||
                plugin.IsRemoteTargetBody(targetRigidbody) == false ||
                targetRigidbody.enabled == false ||
                targetRigidbody.gameObject.activeInHierarchy == false ||
                targetRigidbody.CollideWithOthers == false
            )
            {
                return;
            }
            PixelCollider hitbox = targetRigidbody.HitboxPixelCollider;
            if (hitbox == null || !hitbox.Enabled)
            {
                return;
            }
            // The sight point is the actor's LosPoint when set, else the centre of its rigidbody.
            Vector2 point;
            if (__instance.LosPoint == null)
            {
                point = __instance.specRigidbody.UnitCenter;
            }
            else
            {
                point = __instance.LosPoint.transform.position.XY();
            }
            Vector2 target = hitbox.UnitBottomLeft;
            Vector2 targetEnd = hitbox.UnitTopRight;
            // True only when that point lies inside the proxy's hitbox: hitbox (10,5)-(11,6) with
            // point (10.5,5.5) gives true, point (12,5.5) stays false.
            __result =
                point.x >= target.x && point.x <= targetEnd.x &&
                point.y >= target.y && point.y <= targetEnd.y;
        }

        /// <summary>
        /// Prefix: returning true runs the original method; returning false skips it and keeps
        /// __result.
        /// </summary>
        public static bool RemoteBulletBankPlayerPosition(
            AIBulletBank __instance,
            ref Vector2 __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Only a host bullet bank aimed at a proxy rigidbody with no fixed position set is
            // redirected; everything else uses the original.
            if (
                plugin == null ||
                plugin.IsClient ||
                __instance.FixedPlayerPosition != null ||
                __instance.FixedPlayerRigidbody == null ||
                plugin.IsRemoteTargetBody(
                    __instance.FixedPlayerRigidbody) == false
            )
            {
                return true;
            }
            // The proxy's hitbox centre is used as the player position.
            __result = __instance.FixedPlayerRigidbody.GetUnitCenter(
                ColliderType.HitBox);
            return false;
        }

        /// <summary>
        /// Linear scan of the proxy bodies by reference; false for null.
        /// </summary>
        private bool IsRemoteTargetBody(SpeculativeRigidbody body)
        {
            if (body == null)
            {
                return false;
            }
            foreach (SpeculativeRigidbody live in remoteTargetBodies.Values)
            {
                if (live == body)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A remote player can be targeted while their position is known, they are on the host's
        /// floor, a packet arrived within 1.5 s of unscaled time, vitals exist with bit 1 clear,
        /// and health or armor is above zero. Example: last packet at 10.0 and now 11.6 makes the
        /// player ineligible.
        /// </summary>
        private bool IsRemoteTargetEligible(int slot, Peer peer)
        {
            return
                peer.hasPos &&
                peer.floor == hostFloorCounter &&
                Time.unscaledTime - peer.lastPacketTime <= 1.5f &&
                playerVitals.TryGetValue(slot, out PlayerVitals vitals) &&
                (vitals.flags & 1) == 0 &&
                (vitals.health > 0f || vitals.armor > 0f);
        }

        /// <summary>
        /// True when body is a live, initialised proxy whose player is eligible, not stealthed, and
        /// resolves to exactly this room.
        /// </summary>
        private bool IsRemoteEnemyTargetInRoom(
            SpeculativeRigidbody body,
            RoomHandler room)
        {
            if (
                body == null ||
                body.enabled == false ||
                body.gameObject.activeInHierarchy == false ||
                body.m_initialized == false ||
                room == null
            )
            {
                return false;
            }
            // The first entry holding this body decides; a body not in remoteTargetBodies gives
            // false.
            foreach (KeyValuePair<int, SpeculativeRigidbody> tracked
                in remoteTargetBodies)
            {
                if (tracked.Value != body)
                {
                    continue;
                }
                return
                    remotePlayers.TryGetValue(
                        tracked.Key,
                        out Peer peer) &&
                    peer.remoteStealthed == false &&
                    IsRemoteTargetEligible(tracked.Key, peer) &&
                    ResolveRemoteRoom(peer) == room;
            }
            return false;
        }

        /// <summary>
        /// Runs on the host each tick: syncs one proxy per eligible remote player, retires the
        /// rest, then every 0.2 s reassigns enemy targets.
        /// </summary>
        private void TickRemoteTargets(float dt)
        {
            if (
                IsClient ||
                !hosting ||
                !LocalVitalsReady()
            )
            {
                // Losing host role or local vitals tears down every proxy and override through
                // ClearRemoteTargets.
                if (remoteTargetBodies.Count > 0)
                {
                    ClearRemoteTargets();
                }
                return;
            }
            remoteTargetScratchLive.Clear();
            foreach (KeyValuePair<int, Peer> remote in remotePlayers)
            {
                if (!IsRemoteTargetEligible(remote.Key, remote.Value))
                {
                    continue;
                }
                PlayerVitals vitals =
                    playerVitals[remote.Key];
                bool bodyCreated =
                    !remoteTargetBodies.TryGetValue(
                        remote.Key,
                        out SpeculativeRigidbody body) ||
                        body == null;
                // A missing or destroyed proxy is rebuilt; bodyCreated makes the sizing and
                // Initialize steps below run for it.
                if (bodyCreated)
                {
                    GameObject targetObject = new GameObject(
                        "EtgmTarget_slot" + remote.Key);
                    targetObject.transform.position = remote.Value.netPos;
                    body = targetObject
                        .AddComponent<SpeculativeRigidbody>();
                    body.CollideWithOthers = true;
                    body.CollideWithTileMap = false;
                    body.PixelColliders = new List<PixelCollider>();
                    // First collider is on the player collider layer with override int.MaxValue,
                    // all bits set except the sign bit.
                    PixelCollider hurtbox
                        = new PixelCollider() {
                            CollisionLayer = CollisionLayer.PlayerCollider,
                            ColliderGenerationMode =
                                PixelCollider.PixelColliderGeneration.Manual,
                            CollisionLayerIgnoreOverride =
                                int.MaxValue
                        };
                    body.PixelColliders.Add(
                        hurtbox);
                    // Second collider is on the player hitbox layer with an override that sets
                    // every bit except the high and low obstacle layers.
                    body.PixelColliders.Add(
                        new PixelCollider() {
                            CollisionLayer =
                                CollisionLayer.PlayerHitBox,
                            ColliderGenerationMode =
                                PixelCollider.PixelColliderGeneration.Manual,
                            CollisionLayerIgnoreOverride =
                                ~CollisionMask.LayerToMask(
                                    CollisionLayer.HighObstacle,
                                    CollisionLayer.LowObstacle)
                        });
                    body.OnPreRigidbodyCollision +=
                        this.RemoteKickablePreCollision;
                    remoteTargetBodies[remote.Key] = body;
                }
                PixelCollider hurtPixel =
                    body.PrimaryPixelCollider;
                // Sizes convert units to pixels at 16 per unit, at least 1, centred on the hitbox
                // offset: size (0.5,0.75) and offset (0,0.375) give width 8, height 12, offsets -4
                // and 0.
                int hurtWidth =
                    Math.Max(
                        1,
                        Mathf.RoundToInt(vitals.hitboxSize.x * 16f));
                int hurtHeight =
                    Math.Max(
                        1,
                        Mathf.RoundToInt(vitals.hitboxSize.y * 16f));
                int hurtOffsetX =
                    Mathf.RoundToInt(
                        vitals.hitboxOffset.x * 16f -
                        (hurtWidth / 2f));
                int hurtOffsetY =
                    Mathf.RoundToInt(
                        vitals.hitboxOffset.y * 16f -
                        (hurtHeight / 2f));
                bool hurtboxChanged =
                    hurtPixel.ManualWidth != hurtWidth ||
                    hurtPixel.ManualHeight != hurtHeight ||
                    hurtPixel.ManualOffsetX != hurtOffsetX ||
                    hurtPixel.ManualOffsetY != hurtOffsetY;
                PixelCollider targetPixel =
                    body.PixelColliders[1];
                // Both colliders are written with the same size only when new or changed, so
                // unchanged proxies are not regenerated.
                if (bodyCreated || hurtboxChanged)
                {
                    hurtPixel.ManualOffsetX =
                        targetPixel.ManualOffsetX = hurtOffsetX;
                    hurtPixel.ManualOffsetY =
                        targetPixel.ManualOffsetY = hurtOffsetY;
                    hurtPixel.ManualWidth =
                        targetPixel.ManualWidth = hurtWidth;
                    hurtPixel.ManualHeight =
                        targetPixel.ManualHeight = hurtHeight;
                }
                // The hitbox collider is disabled while vitals bit 2 is set, the same bit that
                // TryRemoteCubeCharge skips.
                targetPixel.Enabled =
                    (vitals.flags & 2) == 0;
                // A new body is initialised after its colliders are set up; an existing one is
                // snapped to the network position instead.
                if (bodyCreated)
                {
                    body.Initialize();
                }
                else
                {
                    Vector2 authoritative = remote.Value.netPos;
                    Vector2 currentPosition =
                        body.Position.UnitPosition;
                    Vector2 transformPosition =
                        body.transform.position;
                    if (
                        transformPosition.x != authoritative.x ||
                        transformPosition.y != authoritative.y
                    )
                    {
                        body.transform.position = authoritative;
                    }
                    if (hurtboxChanged)
                    {
                        // Regenerates collision after a size change, once the transform is already
                        // at the network position.
                        body.ForceRegenerate(null, null);
                    }
                    if (
                        currentPosition.x != authoritative.x ||
                        currentPosition.y != authoritative.y
                    )
                    {
                        body.Position =
                            new Position(authoritative);
                    }
                }
                // The network velocity is copied every tick; TryRemoteCubeCharge uses it to lead
                // its aim.
                body.Velocity = remote.Value.velocity;
                remoteTargetScratchLive.Add(remote.Key);
            }
            // Retired slots go into a separate list first because RemoveRemoteTarget removes from
            // remoteTargetBodies, which cannot change while its keys are enumerated.
            remoteTargetScratchRetired.Clear();
            foreach (int slot in remoteTargetBodies.Keys)
            {
                if (!remoteTargetScratchLive.Contains(slot))
                {
                    remoteTargetScratchRetired.Add(slot);
                }
            }
            foreach (int slot in remoteTargetScratchRetired)
            {
                RemoveRemoteTarget(slot);
            }
            // Selection runs when the timer reaches zero and then waits 0.2 s; at dt 0.016 that is
            // about every 13th tick.
            targetSelectionTimer -= dt;
            if (targetSelectionTimer > 0f)
            {
                return;
            }
            targetSelectionTimer = 0.2f;
            targetSelectionRooms.Clear();
            PlayerController host = GameManager.Instance.PrimaryPlayer;
            if (IsLivingLocalRoomOccupant(host))
            {
                AddTargetSelectionRoom(host.CurrentRoom);
            }
            // After retirement every remaining key was live this tick and so is present in
            // remotePlayers, which the indexer needs.
            foreach (int slot in remoteTargetBodies.Keys)
            {
                AddTargetSelectionRoom(ResolveRemoteRoom(remotePlayers[slot]));
            }
            foreach (EnemyState state in enemyStates.Values)
            {
                AIActor actor = state.actor;
                if (actor == null || state.floor != hostFloorCounter)
                {
                    continue;
                }
                // Enemies outside every selected room lose only an override this code set, and
                // their mapping is dropped.
                if (
                    !targetSelectionRooms.Contains(
                        actor.GetAbsoluteParentRoom())
                )
                {
                    if (
                        networkEnemyTargets.TryGetValue(
                            actor, out SpeculativeRigidbody stale))
                    {
                        if (actor.OverrideTarget == stale)
                        {
                            actor.OverrideTarget = null;
                        }
                        networkEnemyTargets.Remove(actor);
                    }
                    continue;
                }
                UpdateNetworkEnemyTarget(actor);
            }
        }

        /// <summary>
        /// Adds the room and every room connected to it; the HashSet ignores repeats and a null
        /// room adds nothing.
        /// </summary>
        private void AddTargetSelectionRoom(RoomHandler room)
        {
            if (room == null)
            {
                return;
            }
            targetSelectionRooms.Add(room);
            foreach (RoomHandler connected in room.connectedRooms)
            {
                targetSelectionRooms.Add(connected);
            }
        }

        /// <summary>
        /// Walks the reasons to release, keep or replace an enemy's network target, in this order:
        /// inactive, not a player-only enemy, foreign override, room not engaged, gone, then fresh
        /// selection.
        /// </summary>
        private void UpdateNetworkEnemyTarget(AIActor actor)
        {
            networkEnemyTargets.TryGetValue(
                actor, out SpeculativeRigidbody previous);
            if (
                !actor.enabled ||
                !actor.gameObject.activeInHierarchy ||
                (
                    actor.behaviorSpeculator != null &&
                    !actor.behaviorSpeculator.enabled
                ) ||
                actor.specRigidbody == null ||
                !actor.specRigidbody.enabled ||
                !actor.specRigidbody.m_initialized
            )
            {
                // Each release clears OverrideTarget only while it is still the proxy stored for
                // this actor, so targets set by other code are left in place.
                if (previous != null && actor.OverrideTarget == previous)
                {
                    actor.OverrideTarget = null;
                }
                networkEnemyTargets.Remove(actor);
                return;
            }
            if (
                !actor.CanTargetPlayers ||
                actor.CanTargetEnemies ||
                actor.CompanionOwner != null ||
                actor.healthHaver == null ||
                actor.healthHaver.IsDead
            )
            {
                if (previous != null && actor.OverrideTarget == previous)
                {
                    actor.OverrideTarget = null;
                }
                networkEnemyTargets.Remove(actor);
                if (previous != null)
                {
                    LogTargetDrop(
                        actor, previous,
                        "ineligible canPlayers=" + actor.CanTargetPlayers +
                        " canEnemies=" + actor.CanTargetEnemies +
                        " companion=" +
                        (actor.CompanionOwner != null) +
                        " health=" +
                        (actor.healthHaver == null
                            ? "null"
                            : actor.healthHaver.GetCurrentHealth()
                                .ToString("0.0")) +
                        " dead=" +
                        (actor.healthHaver != null &&
                         actor.healthHaver.IsDead));
                }
                return;
            }
            // An override this code did not set is left alone and not recorded.
            if (
                actor.OverrideTarget != null &&
                actor.OverrideTarget != previous
            )
            {
                return;
            }
            // Bosses skip the CanEngageNetworkRoom check.
            if (
                !actor.healthHaver.IsBoss &&
                !CanEngageNetworkRoom(actor.GetAbsoluteParentRoom())
            )
            {
                if (previous != null && actor.OverrideTarget == previous)
                {
                    actor.OverrideTarget = null;
                }
                networkEnemyTargets.Remove(actor);
                return;
            }
            // A gone actor keeps its previous proxy while that proxy is still valid in its room,
            // but gets no fresh selection.
            if (actor.IsGone)
            {
                if (
                    previous != null &&
                    IsRemoteEnemyTargetInRoom(
                        previous, actor.GetAbsoluteParentRoom()))
                {
                    actor.OverrideTarget = previous;
                }
                else
                {
                    if (previous != null && actor.OverrideTarget == previous)
                    {
                        actor.OverrideTarget = null;
                    }
                    networkEnemyTargets.Remove(actor);
                }
                return;
            }
            SpeculativeRigidbody selected =
                SelectNetworkEnemyTarget(actor, previous);
            // Null also comes back when the host is at least as close as any proxy, so dropping
            // the override here hands the enemy back to its native targeting.
            if (selected == null)
            {
                if (previous != null && actor.OverrideTarget == previous)
                {
                    actor.OverrideTarget = null;
                }
                networkEnemyTargets.Remove(actor);
                if (previous != null)
                {
                    RoomHandler room =
                        actor.GetAbsoluteParentRoom();
                    LogTargetDrop(
                        actor, previous,
                        "no candidate room=" +
                        (room != null ? room.GetRoomName() : "null") +
                        " proxies=" + remoteTargetBodies.Count);
                }
            }
            else
            {
                actor.OverrideTarget = selected;
                networkEnemyTargets[actor] = selected;
                // A human should not have to be the opening shot to make
                // summons, mortars, and similar enemies appear.
                actor.HasBeenEngaged = true;
            }
        }

        /// <summary>
        /// Logs one drop per actor for at most 64 distinct actors; HashSet.Add returns false for an
        /// actor already logged.
        /// </summary>
        private void LogTargetDrop(
            AIActor actor, SpeculativeRigidbody previous, string reason)
        {
            if (actor == null || previous == null ||
                targetDropLogged.Count >= 64 ||
                !targetDropLogged.Add(actor))
            {
                return;
            }
            LogBoth("enemy target dropped: " + actor.name +
                " guid=" + actor.EnemyGuid + " " + reason);
        }

        /// <summary>
        /// True only when the actor has exactly one target behaviour and it is a
        /// TargetPlayerBehavior with ObjectPermanence set.
        /// </summary>
        private static bool NativeTargetHasObjectPermanence(
            AIActor actor)
        {
            if (
                actor.behaviorSpeculator == null ||
                actor.behaviorSpeculator.TargetBehaviors == null ||
                actor.behaviorSpeculator.TargetBehaviors.Count != 1
            )
            {
                return false;
            }
            TargetPlayerBehavior behavior =
                actor.behaviorSpeculator.TargetBehaviors[0]
                    as TargetPlayerBehavior;
            return behavior != null && behavior.ObjectPermanence;
        }

        private SpeculativeRigidbody SelectNetworkEnemyTarget(
            AIActor actor, SpeculativeRigidbody previous)
        {
            RoomHandler room = actor.GetAbsoluteParentRoom();
            if (
                room == null ||
                actor.specRigidbody == null
            )
            {
                return null;
            }
            // With target switching suppressed the previous proxy is kept whenever it is still
            // valid in the room, regardless of distance.
            if (
                actor.SuppressTargetSwitch &&
                IsRemoteEnemyTargetInRoom(previous, room)
            )
            {
                return previous;
            }
            // Native object permanence is equivalent to an effectively
            // infinite native LOS hold. This intentionally mirrors native
            // candidate narrowing instead of inventing network-only fallback.
            Vector2 center = actor.specRigidbody.GetUnitCenter(ColliderType.HitBox);
            PlayerController host = GameManager.Instance.PrimaryPlayer;
            float bestDistance = float.MaxValue;
            // Squared distance to the host is the baseline a proxy must beat strictly; with the
            // host absent from the room, dead or stealthed the baseline is float.MaxValue.
            if (
                IsLivingLocalRoomOccupant(host) &&
                host.CurrentRoom == room &&
                !host.IsStealthed
            )
            {
                bestDistance =
                    (host.specRigidbody.GetUnitCenter(ColliderType.HitBox) - center)
                        .sqrMagnitude;
            }
            SpeculativeRigidbody best = null;
            // Under object permanence the previous proxy can win on distance alone, without a
            // line-of-sight test.
            if (
                NativeTargetHasObjectPermanence(actor) &&
                IsRemoteEnemyTargetInRoom(previous, room)
            )
            {
                float distance =
                    (previous.GetUnitCenter(ColliderType.HitBox) - center)
                        .sqrMagnitude;
                if (distance < bestDistance)
                {
                    best = previous;
                    bestDistance = distance;
                }
            }
            foreach (KeyValuePair<int, SpeculativeRigidbody> tracked
                in remoteTargetBodies)
            {
                SpeculativeRigidbody body =
                    tracked.Value;
                if (
                    body == null ||
                    body.enabled == false ||
                    body.gameObject.activeInHierarchy == false ||
                    body.m_initialized == false ||
                    !remotePlayers.TryGetValue(tracked.Key, out Peer peer) ||
                    // Teleport's Stealthed status is the enemy-facing fact;
                    // Ghost's Dodge Roll invulnerability is not Stealth.
                    peer.remoteStealthed ||
                    !IsRemoteTargetEligible(tracked.Key, peer) ||
                    ResolveRemoteRoom(peer) != room
                )
                {
                    continue;
                }
                float distance =
                    (body.GetUnitCenter(ColliderType.HitBox) - center)
                        .sqrMagnitude;
                // Squared distances order the same as distances: host at 3 units gives 9, a proxy
                // at 2 gives 4 and wins if visible, a proxy at exactly 3 gives 9 and loses. The
                // sight test goes through RemoteTargetSightPostfix.
                if (distance < bestDistance && actor.HasLineOfSightToRigidbody(body))
                {
                    best = body;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Releases every enemy pointed at this slot's proxy, then destroys it; does nothing if the
        /// slot has no proxy.
        /// </summary>
        private void RemoveRemoteTarget(int slot)
        {
            if (!remoteTargetBodies.TryGetValue(
                    slot, out SpeculativeRigidbody body))
            {
                return;
            }
            // Affected actors are collected first because networkEnemyTargets cannot be changed
            // while it is enumerated.
            List<AIActor> retargeted = new List<AIActor>();
            foreach (KeyValuePair<AIActor, SpeculativeRigidbody> mapping
                in networkEnemyTargets)
            {
                if (mapping.Value == body)
                {
                    retargeted.Add(mapping.Key);
                }
            }
            foreach (AIActor actor in retargeted)
            {
                if (
                    actor != null &&
                    actor.OverrideTarget == body
                )
                {
                    actor.OverrideTarget = null;
                }
                networkEnemyTargets.Remove(actor);
            }
            remoteTargetBodies.Remove(slot);
            if (body != null)
            {
                // Disabled and made non-colliding first because Unity's Destroy takes effect only
                // at the end of the frame.
                body.enabled = false;
                body.CollideWithOthers = false;
                Destroy(body.gameObject);
            }
        }

        /// <summary>
        /// Full teardown: clears only overrides that still match, drops all mappings and logs,
        /// destroys every proxy.
        /// </summary>
        private void ClearRemoteTargets()
        {
            foreach (KeyValuePair<AIActor, SpeculativeRigidbody> mapping
                in networkEnemyTargets)
            {
                if (
                    mapping.Key != null &&
                    mapping.Key.OverrideTarget == mapping.Value
                )
                {
                    mapping.Key.OverrideTarget = null;
                }
            }
            networkEnemyTargets.Clear();
            targetDropLogged.Clear();
            foreach (SpeculativeRigidbody body in remoteTargetBodies.Values)
            {
                if (body != null)
                {
                    body.enabled = false;
                    body.CollideWithOthers = false;
                    Destroy(body.gameObject);
                }
            }
            remoteTargetBodies.Clear();
            targetSelectionRooms.Clear();
            // A zero timer makes the next TickRemoteTargets run selection at once.
            targetSelectionTimer = 0f;
        }

        /// <summary>
        /// Open only on the main-menu foyer before a session starts, while a lobby exists, this
        /// machine hosts, or it is a client with a slot or a joined team room.
        /// </summary>
        private bool TeamRoomOpen() =>
            Foyer.DoMainMenu && !sessionStarted &&
            (SteamHasLobby || hosting ||
             IsClient && (mySlot > 0 || teamRoomJoined));
    }

} // namespace EtgMultiplayer
