/*
 * Replays environment state packets from the host on the client. HandleEnvironmentState validates
 * each fixed-layout packet, routes special kinds to their own handlers and records the latest
 * revision per object id in environmentStates. It then applies the change at once or queues it
 * through DeferEnvironmentReplay. TryReplayEnvironmentState performs the effect itself, such as
 * breaking a breakable, triggering a trap or opening a chest. Targets are resolved by
 * FindEnvironmentObject through an id index, a short-lived miss cache and per-kind scene lists,
 * which EnvironmentIndexRebuild, EnvironmentObjectStarted and FreezeGeneratedEnvironmentIdentities
 * fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Dungeonator;
using UnityEngine;
using EtgMultiplayer;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const int TickSlotGoop = 23;
        /// <summary>
        /// Reflected method invoked on a BasicTrapController with one enum argument of
        /// ChallengeTrapPhase's field type; when it is null, the phase reset before a replayed
        /// trigger is skipped.
        /// </summary>
        private static readonly MethodInfo ChallengeTrapSetState;

        /// <summary>
        /// Counts column packets (kind 12) that tried to move an already destroyed column back to
        /// status 6; those packets are dropped.
        /// </summary>
        private long environmentColumnRegressions;
        /// <summary>
        /// This field, the next three and environmentResolveNearestX1000 are reset at the start of
        /// every FindEnvironmentObject call and describe that one lookup; the source byte is copied
        /// from the caller.
        /// </summary>
        private int environmentResolveListLive;
        private bool environmentResolveIndexStale;
        private byte environmentResolveSource;
        private bool environmentResolveCacheExpired;
        /// <summary>
        /// Lookup counters: hits include finds from the list search, misses include negative-cache
        /// returns and budget-blocked lookups, and stale counts index entries dropped because the
        /// cached component failed IsLiveEnvironmentTarget.
        /// </summary>
        private long environmentIndexHits;
        private long environmentIndexScans;
        private long environmentIndexMisses;
        private long environmentIndexStale;
        /// <summary>
        /// Incremented on every rebuild that passes the cooldown and budget checks, while scans
        /// counts only the first, warming rebuild of a kind.
        /// </summary>
        private long environmentIndexRebuilds;
        /// <summary>
        /// Id to component cache; an entry is rechecked for liveness on every hit and removed when
        /// it fails.
        /// </summary>
        private readonly Dictionary<int, Component> environmentIndex = new Dictionary<int, Component>();
        /// <summary>
        /// Id to unscaledTime before which lookups of that id return null at once; cleared entirely
        /// whenever a new object registers or identities are frozen.
        /// </summary>
        private readonly Dictionary<int, float> environmentIndexMissingUntil = new Dictionary<int, float>();
        private int environmentResolveNearestX1000;
        /// <summary>
        /// Scene FlippableCover components, the list for kind 4, filled by
        /// CollectEnvironmentSceneObjects and EnvironmentObjectStarted.
        /// </summary>
        private readonly List<FlippableCover> tableList = new List<FlippableCover>();
        /// <summary>
        /// Union of every component in the minor, major, breakable and table lists; adding through
        /// this set keeps a component from entering any list twice.
        /// </summary>
        private readonly HashSet<Component> environmentSceneObjects = new HashSet<Component>();
        /// <summary>
        /// Indexed directly by kind 0-4. A kind that is not warm gets a full scene collection on
        /// its next rebuild. Table spawns (kind 4, status 2) are queued until slot 4 is warm.
        /// </summary>
        private readonly bool[] environmentKindWarm = new bool[5];
        /// <summary>
        /// Per-kind unscaledTime before which EnvironmentIndexRebuild refuses to run; a rebuild at
        /// 10.0s with cooldown 1 blocks that kind until 11.0s.
        /// </summary>
        private readonly float[] environmentKindNextRebuildAt = new float[5];

        /// <summary>
        /// Client entry point for environment packets. The general layout is id int32 at 8,
        /// revision uint32 at 12, position floats at 16 and 20, status at 24, kind at 25, an
        /// auxiliary byte at 26, flag bits at 27, hit points float at 28 and an auxiliary uint32 at
        /// 32. A packet rejected by any check is ignored.
        /// </summary>
        private void HandleEnvironmentState(byte[] packet)
        {
            // Kinds 19, 22 and 23 are tested before the strict length and revision check, so they
            // need only a minimum length of 40, 40 and 48 bytes.
            if (IsClient && packet.Length >= 40
                && packet[25] == 19)
            {
                // Kind 19 is forwarded only with status 1; any other status is consumed and
                // dropped.
                if (packet[24] == 1)
                    HandleRatTrapdoorState(RatTrapdoorWire.Read(packet));
                return;
            }
            if (IsClient && packet.Length >= 40
                && packet[25] == 22)
            {
                HandleCustomChestVisualState(packet);
                return;
            }
            if (IsClient && packet.Length >= 48
                && packet[25] == 23)
            {
                HandleCompatChestReconnectSnapshot(packet);
                return;
            }
            // Everything below, including the special kinds, needs exactly 40 or 50 bytes and byte
            // 7 equal to WireRevision (255).
            if (!IsClient || ((packet.Length != 40 && packet.Length != BossRewardChestPacketSize)
                    || packet[7] != WireRevision))
                return;
            // Flag bit 8 on a chest packet marks a boss reward chest description appended from
            // byte 40. The long size and the flag must agree, so a 40-byte packet with the flag,
            // or a long packet without it, is dropped.
            bool signedBossRewardPacket = packet[25] == 5
                    && (packet[27] & 8) != 0;
            if (signedBossRewardPacket != (packet.Length == BossRewardChestPacketSize))
                return;
            if (signedBossRewardPacket)
            {
                // Bounds-checks the appended fields before use: prefab 1-7, loot kind 1-2, chest
                // type and identifier at most 2, flags at most 0x7F, and a finite z at 46.
                if (packet[40] < 1 || packet[40] > 7
                    || packet[41] < 1 || packet[41] > 2 || packet[42] > 2
                    || packet[43] > 2 || BitConverter.ToUInt16(packet, 44) > 0x7F
                    || !IsFinite(BitConverter.ToSingle(packet, 46))) return;
            }
            // Kinds with their own handlers leave here, so the shared validation below applies
            // only to what remains.
            if (packet[25] == 20)
            {
                HandleRatMazeState(packet);
                return;
            }
            if (packet[25] == 21)
            {
                HandleRatBossRoomPacket(packet);
                return;
            }
            if (packet[25] == 17)
            {
                HandleNpcBlocknerState(packet);
                return;
            }
            if (packet[25] == 16)
            {
                HandleSellPitState(packet);
                return;
            }
            if (packet[25] == 13)
            {
                HandleCursePotState(packet);
                return;
            }
            if (packet[25] == 15)
            {
                HandleDemonFaceWaterState(DemonFaceWaterWire.Read(packet));
                return;
            }
            if (packet[25] == 11)
            {
                HandleCrestDoorState(packet);
                return;
            }
            if (packet[25] == 10)
            {
                HandleKickableState(packet);
                return;
            }
            if (packet[25] == 9)
            {
                HandleFireplaceState(packet);
                return;
            }
            if (packet[25] == 8)
            {
                HandlePressureDoorState(packet);
                return;
            }
            if (packet[25] == 14)
            {
                HandleTorchState(TorchWire.Read(packet));
                return;
            }
            // Generic path. After the range check only kinds 1-7, 12 and 24 continue, because 8-11
            // and the special kinds have already been routed.
            int id = BitConverter.ToInt32(packet, 8);
            uint revision = BitConverter.ToUInt32(packet, 12);
            byte status = packet[24];
            byte kind = packet[25];
            // Rejects a zero id or revision, and a flag byte above 15 for chests or above 3
            // otherwise. Statuses must fit the kind: up to 5 generally, 1 or 6 for columns (12),
            // exactly 5 for kind 7, and for chests also 7, 8, 12 and fuse statuses.
            if (id <= 0 || revision == 0 || packet[27] > (kind == 5 ? 15 : 3)
                || (status > 5 && (kind != 12 || status != 6)
                    && (kind != 5 || (status != 7 && status != 8 && !IsChestFuseStatus(status) && status != 12)))
                || (kind != 24 && (kind < 1 || kind > 12)
                    || (kind == 12 && status != 6 && status != 1) || (kind == 7 && status != 5))) return;
            // A mimic-transformed chest (status 12) must carry a zero aux byte and no truth-chest
            // flag.
            if (kind == 5 && status == 12
                && (packet[26] != 0 || (packet[27] & 4) != 0)) return;
            if (kind == 24 && (status != 1 || packet[26] != 0 || packet[27] != 0)) return;
            // A carry packet (chest status 7) needs a slot of 0-3 in byte 26 and a nonzero token
            // at 32.
            if (kind == 5 && status == 7 && (packet[26] > 3 || BitConverter.ToUInt32(packet, 32) == 0)) return;
            Vector2 position = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            float hitPoints = BitConverter.ToSingle(packet, 28);
            if (!IsFinite(position.x) || !IsFinite(position.y) || float.IsNaN(hitPoints) || float.IsInfinity(hitPoints)) return;
            // Looked up before the hold check so that both branches can carry reward chest and
            // carry data over from the stored state.
            EnvironmentState existingBossReward;
            environmentStates.TryGetValue(id, out existingBossReward);
            // A signed packet replaces the stored reward chest description; any other packet keeps
            // the stored one, or none.
            ShrineChestResult rewardChest = signedBossRewardPacket
                ? new ShrineChestResult { prefab = packet[40], lootKind = packet[41],
                    chestType = packet[42], identifier = packet[43],
                    flags = BitConverter.ToUInt16(packet, 44),
                    x = position.x, y = position.y,
                    z = BitConverter.ToSingle(packet, 46) }
                : (existingBossReward == null ? null : existingBossReward.bossRewardChest);
            // While client recovery holds environment replay, qualifying states are recorded and
            // queued but nothing is applied; all other packets are dropped.
            if (ClientRecoveryEnvironmentHeld())
            {
                // States kept are minor, major and breakable objects, columns, pedestal status 1,
                // and chests that carry reward data, the truth flag, or status 1, 3, 7, 11 or 12.
                bool holdState = kind == 2 || kind == 1 || kind == 3 || kind == 12
                    || (kind == 24 && status == 1)
                    || (kind == 5 && (signedBossRewardPacket || status == 3 || status == 7
                        || (packet[27] & 4) != 0
                        || status == 1 || status == 11 || status == 12));
                if (!holdState) return;
                if (existingBossReward != null)
                {
                    if (existingBossReward.kind != kind) return;
                    // Once a chest is stored as carried (status 7), later packets never overwrite
                    // it. A repeated status 7 only queues a carry replay if none has been applied
                    // and none is pending.
                    if (kind == 5 && existingBossReward.lastStatus == 7)
                    {
                        if (status == 7 && !existingBossReward.chestCarryApplied
                            && !pendingEnvironmentReplays.ContainsKey(id))
                            DeferEnvironmentReplay(id, packet, true);
                        return;
                    }
                    if (kind == 12 && existingBossReward.destroyed && status == 6)
                    {
                        environmentColumnRegressions++;
                        return;
                    }
                    // Wrap-safe revision order: the difference is read as signed, so a stored
                    // 0xFFFFFFFF followed by 1 gives +2 and counts as newer. Equal or older
                    // revisions are dropped.
                    if ((int)(revision - existingBossReward.revision) <= 0) return;
                }
                DeferEnvironmentReplay(id, packet, false);
                // Status 1 marks destruction for every kind, and chest statuses 11 and 12 do too.
                // Carry slot and token come from the packet unless this is a chest with a status
                // other than 7, which keeps the stored values.
                environmentStates[id] = new EnvironmentState
                {
                    id = id, kind = kind, revision = revision, position = position,
                    hitPoints = hitPoints,
                    destroyed = status == 1 || (kind == 5 && (status == 11 || status == 12)),
                    lastStatus = status,
                    terminalTrigger = kind == 7
                        && existingBossReward != null && existingBossReward.terminalTrigger,
                    coopChest = (packet[27] & 1) != 0,
                    chestRevival = (packet[27] & 2) != 0,
                    truthChest = (packet[27] & 4) != 0,
                    bossRewardChest = rewardChest,
                    bossRewardChestSpawned = existingBossReward != null
                        && existingBossReward.bossRewardChestSpawned,
                    bossRewardChestInstance = existingBossReward == null
                        ? null : existingBossReward.bossRewardChestInstance,
                    chestCarrySlot = kind == 5 && status != 7
                        ? (existingBossReward == null ? (byte)0 : existingBossReward.chestCarrySlot)
                        : packet[26],
                    chestCarryToken = kind == 5 && status != 7
                        ? (existingBossReward == null ? 0u : existingBossReward.chestCarryToken)
                        : BitConverter.ToUInt32(packet, 32),
                    chestCarryApplied = kind == 5 && status != 7
                        && existingBossReward != null && existingBossReward.chestCarryApplied
                };
                return;
            }
            EnvironmentState previous;
            if (environmentStates.TryGetValue(id, out previous))
            {
                if (previous.kind != kind) return;
                // Same carry rule as under recovery, except that the carry is tried at once when
                // replay is allowed. It is queued only when replay is not allowed or
                // TryReplayChestCarrySource fails.
                if (kind == 5 && previous.lastStatus == 7)
                {
                    if (status == 7 && !previous.chestCarryApplied
                        && !pendingEnvironmentReplays.ContainsKey(id))
                    {
                        if (!EnvironmentReplayAllowed())
                            DeferEnvironmentReplay(id, packet, true);
                        else if (!TryReplayChestCarrySource(id, previous.position))
                            DeferEnvironmentReplay(id, packet, false);
                    }
                    return;
                }
                if (kind == 12 && previous.destroyed && status == 6)
                {
                    environmentColumnRegressions++;
                    return;
                }
                // Stale or repeated revision. A repeat still matters in two cases. If its
                // replayOnSnapshotAt time has passed, the packet is queued once more and the timer
                // is disarmed. A repeated destroy of kind 1-3 clears outstanding requests for that
                // object.
                if ((int)(revision - previous.revision) <= 0)
                {
                    if (revision == previous.revision && status == previous.lastStatus
                        && previous.replayOnSnapshotAt > 0f
                        && Time.unscaledTime >= previous.replayOnSnapshotAt)
                    {
                        previous.replayOnSnapshotAt = 0f;
                        DeferEnvironmentReplay(id, packet, false);
                    }
                    if (revision == previous.revision && previous.destroyed && status == 1
                        && kind >= 1 && kind <= 3)
                        ClearPendingEnvironmentRequestsForObject(id, 0);
                    return;
                }
            }
            // Trap states (kind 6) go through the throttled logger; other kinds log every packet.
            if (verboseLogs)
            {
                if (kind == 6) EnvironmentLogThrottled("trap-state", "Environment state id=" + id + " kind=" + kind + " status=" + status + " revision=" + revision + " pos=" + position);
                else LogBoth("Environment state id=" + id + " kind=" + kind + " status=" + status + " revision=" + revision + " pos=" + position);
            }
            // Built fresh for each packet. Only the terminal trigger flag and the reward chest
            // spawn status and instance carry over here; chest carry fields and kind 7 bridge
            // fields are copied further down.
            EnvironmentState state = new EnvironmentState
            {
                id = id,
                kind = kind,
                revision = revision,
                position = position,
                hitPoints = hitPoints,
                destroyed = status == 1 || (kind == 5 && (status == 11 || status == 12)),
                lastStatus = status,
                terminalTrigger = kind == 7 && previous != null && previous.terminalTrigger,
                coopChest = (packet[27] & 1) != 0,
                chestRevival = (packet[27] & 2) != 0,
                truthChest = (packet[27] & 4) != 0,
                bossRewardChest = rewardChest,
                bossRewardChestSpawned = previous != null && previous.bossRewardChestSpawned,
                bossRewardChestInstance = previous == null ? null : previous.bossRewardChestInstance
            };
            // Carry data is taken from the packet only for status 7. Any other chest status keeps
            // the stored slot, token and applied flag, so a later status does not erase a carry.
            if (kind == 5 && status == 7)
            {
                state.chestCarrySlot = packet[26];
                state.chestCarryToken = BitConverter.ToUInt32(packet, 32);
            }
            else if (kind == 5)
            {
                state.chestCarrySlot = previous == null ? (byte)0 : previous.chestCarrySlot;
                state.chestCarryToken = previous == null ? 0u : previous.chestCarryToken;
                state.chestCarryApplied = previous != null && previous.chestCarryApplied;
            }
            // A folding table spawn reads its source from the int32 at 32. If
            // ReadFoldingTableSource returns false, the packet is dropped before anything is
            // stored.
            if (kind == 4 && status == 2 && !ReadFoldingTableSource(state,
                BitConverter.ToInt32(packet, 32))) return;
            // A replay queued for an older state of this id is cleared first; every failure path
            // below queues this packet instead.
            ClearPendingEnvironmentReplay(id);
            environmentStates[id] = state;
            // Dragun bridge triggers keep the waiting flag and discovery time from the previous
            // state and go to TryReplayDragunBridge rather than the generic replay.
            if (kind == 7)
            {
                if (previous != null && previous.kind == kind)
                {
                    state.waitingDragunBridge = previous.waitingDragunBridge;
                    state.dragunBridgeDiscoveryAt = previous.dragunBridgeDiscoveryAt;
                }
                TryReplayDragunBridge(state);
                return;
            }
            // Any non-zero status settles outstanding requests for the object; status 8 is passed
            // through and every other status is passed as 0.
            if (status != 0)
                ClearPendingEnvironmentRequestsForObject(id, status == 8 ? status : (byte)0);
            // Status 0 carries no action; only major breakables (kind 2) use it, to sync hit
            // points.
            if (status == 0 && kind != 2) return;
            if (!EnvironmentReplayAllowed())
            {
                DeferEnvironmentReplay(id, packet, true);
                return;
            }
            Component target = null;
            // Kinds 1-3 must resolve from the id index alone here (indexedOnly). A miss queues the
            // packet with the flag set to true instead of running a list search or rebuild.
            if (kind <= 3)
            {
                target = FindEnvironmentObject(id, kind, position, 0, true);
                if (target == null) { DeferEnvironmentReplay(id, packet, true); return; }
            }
            // Every chest state waits until TryReplayBossRewardChestBirth succeeds.
            if (kind == 5 && !TryReplayBossRewardChestBirth(id))
            {
                DeferEnvironmentReplay(id, packet, false);
                return;
            }
            // Chest status 2 needs nothing more once the reward chest check has passed.
            if (status == 2 && kind == 5) return;
            // A table spawn is queued with true until slot 4 of environmentKindWarm is set, and
            // with false if TrySpawnFoldingTable fails.
            if (status == 2 && kind == 4)
            {
                if (!environmentKindWarm[4])
                { DeferEnvironmentReplay(id, packet, true); return; }
                if (!TrySpawnFoldingTable(state))
                { DeferEnvironmentReplay(id, packet, false); return; }
                // On success, each branch also drops any entry for this id from
                // pendingEnvironmentStates.
                pendingEnvironmentStates.Remove(id);
                return;
            }
            if (status == 3 && kind == 5)
            {
                if (!TryReplayChestOpen(id, position))
                { DeferEnvironmentReplay(id, packet, false); return; }
                pendingEnvironmentStates.Remove(id);
                return;
            }
            if (kind == 5 && IsChestFuseStatus(status))
            {
                if (!TryReplayChestFuse(id, position, status))
                { DeferEnvironmentReplay(id, packet, false); return; }
                pendingEnvironmentStates.Remove(id);
                return;
            }
            if (status == 5 && kind == 6)
            {
                if (!TryReplayEnvironmentState(packet))
                { DeferEnvironmentReplay(id, packet, false); return; }
                pendingEnvironmentStates.Remove(id);
                return;
            }
            if (status == 0 && kind == 2)
            {
                if (!TryReplayMajorHitPoints(id, position, hitPoints, target))
                { DeferEnvironmentReplay(id, packet, false); return; }
                pendingEnvironmentStates.Remove(id);
                return;
            }
            // Everything else goes to TryReplayEnvironmentState with the target found above. This
            // includes breaks of kinds 1-3, chest statuses 1, 7, 8 and 12, pedestal mimics,
            // columns, and kind 6 statuses other than 5.
            if (!TryReplayEnvironmentState(packet, target, true))
            {
                DeferEnvironmentReplay(id, packet, false);
            }
        }

        /// <summary>
        /// Applies one general environment packet and returns whether the effect happened; a false
        /// result lets the caller queue the packet. The caller may pass a resolved target, and
        /// indexedOnly limits any lookup to the id index.
        /// </summary>
        private bool TryReplayEnvironmentState(byte[] packet, Component target = null, bool indexedOnly = false)
        {
            int id = BitConverter.ToInt32(packet, 8);
            byte kind = packet[25];
            Vector2 position = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            // Chest and pedestal statuses route to their own replays; chest status 1 reports
            // success with no action here.
            if (kind == 5 && packet[24] == 7)
                return TryReplayChestCarrySource(id, position);
            if (kind == 5 && packet[24] == 8)
                return TryReplayTruthChestUnseal(id);
            if (kind == 5 && IsChestFuseStatus(packet[24]))
                return TryReplayChestFuse(id, position, packet[24]);
            if (kind == 5 && packet[24] == 1)
                return true;
            if (kind == 5 && packet[24] == 12)
                return TryReplayChestMimicTransformed(id, position);
            if (kind == 24 && packet[24] == 1)
                return TryReplayPedestalMimicTransformed(id, position);
            // Kind 6 covers many trap-like objects. The finders are tried in turn and the first
            // hit decides. Byte 26 is read differently per target: hanging index, cart switch
            // direction, brazier action, jail action, bridge generation, or 60 for an egg hatch.
            if (kind == 6)
            {
                // Read once before the first finder, so every finder that takes a refresh time
                // gets this same value.
                float refreshAt = trapIndexRefreshAt;
                // An id that exactly names a secret switch, door or bridge skips the floor-trap lookups.
                bool floorTarget = !IsExactExtraTarget(id, position);
                BasicTrapController trap = floorTarget ? FindTrap(id, position) : null;
                if (trap != null)
                {
                    // The phase is read by reflection and is 0 when the field is unavailable.
                    // Classification 0 means nothing to do, and 2 resets the phase to its zero
                    // enum value before Trigger.
                    int trapPhase = ChallengeTrapPhase == null ? 0 : Convert.ToInt32(ChallengeTrapPhase.GetValue(trap));
                    int action = ClassifyBasicTrapReplayState(trapPhase, trap.triggerMethod == BasicTrapController.TriggerMethod.Timer);
                    if (action == 0) return true;
                    try
                    {
                        // replayingTrap is cleared in finally, so an exception from Invoke or
                        // Trigger cannot leave it set.
                        replayingTrap = true;
                        if (action == 2 && ChallengeTrapSetState != null && ChallengeTrapPhase != null)
                            ChallengeTrapSetState.Invoke(trap, new object[] { Enum.ToObject(ChallengeTrapPhase.FieldType, 0) });
                        trap.Trigger();
                        return true;
                    }
                    finally
                    {
                        replayingTrap = false;
                    }
                }
                HangingObjectController hanging = floorTarget ? FindHanging(id, position) : null;
                // CallHangingFall receives null when this is not a floor target, and its result
                // alone decides this branch.
                if (CallHangingFall(hanging))
                {
                    EnvironmentLogThrottled("hanging-replay", "Environment replay id=" + id + " hanging fall index=" + packet[26]);
                    return true;
                }
                ForgeCrushDoorController crushDoor = floorTarget ? FindCrushDoor(id, position, refreshAt) : null;
                if (crushDoor != null)
                {
                    try { replayingTrap = true; return TryStartCrushDoor(crushDoor); }
                    finally { replayingTrap = false; }
                }
                MineCartSwitch cartSwitch = floorTarget ? FindMineCartSwitch(id, position, refreshAt) : null;
                bool pointsDark;
                // A cart switch applies only when byte 26 decodes to a direction; otherwise the
                // search continues with later finders.
                if (cartSwitch != null && TryDecodeMineCartSwitchDirection(packet[26], out pointsDark))
                    return ApplyMineCartSwitchRoomState(cartSwitch, pointsDark);
                ForgeFlamePipeController flamePipe = floorTarget ? FindFlamePipe(id, position, refreshAt) : null;
                if (flamePipe != null) return TryBurstFlamePipe(flamePipe);
                BrazierController brazier = floorTarget ? FindBrazier(id, position, refreshAt) : null;
                bool brazierBreak;
                float brazierAngle;
                float brazierSpeed;
                if (brazier != null && TryDecodeBrazierAction(packet[26], out brazierBreak, out brazierAngle, out brazierSpeed))
                {
                    try
                    {
                        replayingTrap = true;
                        return brazierBreak
                            ? ApplyBrazierBreak(brazier)
                            : ApplyBrazierFlip(brazier, new Vector2(brazierAngle, brazierSpeed), false);
                    }
                    finally { replayingTrap = false; }
                }
                AlarmMushroom mushroom = floorTarget ? FindAlarmMushroom(id, position, refreshAt) : null;
                if (mushroom != null) return TryReplayAlarmMushroomVisuals(mushroom);
                // From here on the lookups ignore floorTarget, so exact extra ids reach them.
                SimpleSecretRoomTrigger secretSwitch = FindSimpleSecretSwitch(id, position);
                if (secretSwitch != null) return ApplySimpleSecretSwitch(secretSwitch);
                InteractableDoorController iceDoor = FindInteractableDoor(id, position);
                if (iceDoor != null) return ApplyInteractableDoor(iceDoor);
                ComplexSecretRoomTrigger altSwitch = FindComplexSecretTrigger(id, position);
                if (altSwitch != null) return ApplyComplexSecretTrigger(altSwitch);
                BabyDragunJailController jail = FindBabyDragunJail(id, position);
                int jailCage;
                bool jailDrop;
                if (jail != null && TryDecodeBabyDragunJailAction(packet[26], out jailCage, out jailDrop))
                    return ApplyBabyDragunJailState(jail, jailCage, jailDrop);
                int secretBridgeGeneration;
                // The bridge is looked up only when byte 26 decodes to a generation.
                if (TryDecodeInvisibleBridgeGeneration(packet[26], out secretBridgeGeneration))
                {
                    InvisibleBridgeMaker secretBridge = FindInvisibleBridge(id, position);
                    if (secretBridge != null) return ApplyClientInvisibleBridge(secretBridge, id, secretBridgeGeneration);
                }
                if (packet[26] == 60)
                {
                    GungeonEggItem orb = FindGungeonEgg(id, position);
                    if (orb != null) return TryReplayGungeonEggHatch(orb);
                }
                // No kind 6 target matched, so the replay reports failure.
                return false;
            }
            if (kind == 12)
            {
                byte status = packet[24];
                BreakableColumn column = FindColumn(id, position);
                if (column == null) return false;
                return ReplayColumnState(column, status);
            }
            // Generic kinds reuse the caller's target or resolve it now.
            if (target == null) target = FindEnvironmentObject(id, kind, position, 0, indexedOnly);
            // Logs every miss, and every lookup when verbose logging is on, through the throttled
            // logger.
            if (verboseLogs || target == null) EnvironmentLogThrottled("env-target", "Environment target id=" + id + " kind=" + kind + " found=" + (target != null));
            if (target == null) return false;
            try
            {
                // Both replay flags are reset in finally whatever the outcome; thrown exceptions
                // are logged and reported as false.
                replayingEnvironment = true;
                if (kind == 1)
                {
                    MinorBreakable obj = (MinorBreakable)target;
                    // goopsOnBreak is saved before PrepareKickableBreak and restored only when the
                    // object did not break. canSpawnFairy is forced off for the replayed Break and
                    // always restored.
                    bool replayWithGoops = obj.goopsOnBreak;
                    if (!PrepareKickableBreak(obj, position)) return false;
                    bool replayWithFairy = obj.canSpawnFairy;
                    obj.canSpawnFairy = false;
                    try { obj.Break(); }
                    finally
                    {
                        obj.canSpawnFairy = replayWithFairy;
                        if (!obj.IsBroken) obj.goopsOnBreak = replayWithGoops;
                    }
                    return obj.IsBroken;
                }
                else if (kind == 2)
                {
                    MajorBreakable obj = (MajorBreakable)target;
                    Chest chest = obj.GetComponent<Chest>();
                    // A major breakable that is a chest waits while its boss reward chest is
                    // spawning, and while the co-op chest change still returns a running routine.
                    if (BossRewardChestSpawning(chest)) return false;
                    if (chest != null && ChangeCoopChest(chest, environmentStates[id].coopChest).routine != null) return false;
                    // Set only for a chest whose stored state has the revival flag, bit 2 of byte
                    // 27.
                    replayingCoopChestBreak = chest != null && environmentStates[id].chestRevival;
                    // Break direction is the packet position minus the object's current position;
                    // for example, (5,3) against (4,3) gives (1,0).
                    obj.Break(position - (Vector2)target.transform.position);
                    return obj.IsDestroyed;
                }
                else if (kind == 3)
                {
                    ((BreakableObject)(object)target).Break();
                }
                // Kind 3, and any other kind that found a target, reports success without checking
                // a result.
                return true;
            }
            catch (Exception ex)
            {
                LogBoth("Environment replay failed: " + ex.Message);
                return false;
            }
            finally
            {
                replayingEnvironment = false;
                replayingCoopChestBreak = false;
            }
        }

        /// <summary>
        /// Resolves an id to a live component in this order: negative cache, id index, list search,
        /// then one rate-limited per-kind rebuild and a second search. Returns null for ids of 0 or
        /// below and while the scene is not ready.
        /// </summary>
        private Component FindEnvironmentObject(int id, byte kind, Vector2 position, byte source, bool indexedOnly = false)
        {
            if (id <= 0 || !EnvironmentSceneReady()) return null;
            ProfileLookup();
            environmentResolveSource = source;
            environmentResolveListLive = 0;
            environmentResolveNearestX1000 = -1;
            environmentResolveIndexStale = false;
            environmentResolveCacheExpired = false;
            float missingUntil;
            // Tables (kind 4) bypass the negative cache. An expired entry is removed and flagged,
            // and the lookup continues normally.
            if (kind != 4 && environmentIndexMissingUntil.TryGetValue(id, out missingUntil))
            {
                if (Time.unscaledTime < missingUntil)
                {
                    environmentIndexMisses++;
                    return null;
                }
                environmentResolveCacheExpired = true;
                environmentIndexMissingUntil.Remove(id);
            }
            Component found;
            if (environmentIndex.TryGetValue(id, out found))
            {
                // A cached component is rechecked for liveness and kind; a failed entry is dropped
                // and the lookup falls through.
                if (IsLiveEnvironmentTarget(found, id, kind))
                {
                    environmentIndexHits++;
                    return found;
                }
                environmentIndex.Remove(id);
                environmentIndexStale++;
                environmentResolveIndexStale = true;
            }
            // An index-only lookup stops here, and its miss is neither counted nor cached.
            if (indexedOnly) return null;
            found = SearchEnvironmentLists(id, kind, position);
            if (found != null)
            {
                IndexEnvironmentObject(id, found);
                environmentIndexHits++;
                return found;
            }
            bool blocked;
            // Rebuild with a cooldown of 1 second per kind; if it ran, the lists are searched
            // again.
            if (EnvironmentIndexRebuild(kind, 1f, out blocked))
            {
                found = SearchEnvironmentLists(id, kind, position);
                if (found != null)
                {
                    IndexEnvironmentObject(id, found);
                    environmentIndexHits++;
                    return found;
                }
            }
            // A rebuild refused by the scan budget is counted as a miss but not cached, and no
            // cooldown was armed, so the next call tries again.
            if (blocked)
            {
                environmentIndexMisses++;
                return null;
            }
            // Tables are never cached as missing. When the cache reaches 512 ids it is emptied
            // entirely rather than trimmed.
            if (kind != 4)
            {
                // A miss is cached for half a second so repeated lookups stay cheap
                // until the object indexer seeds the id or a category rebuild finds it.
                if (environmentIndexMissingUntil.Count >= 512) environmentIndexMissingUntil.Clear();
                environmentIndexMissingUntil[id] = Time.unscaledTime + .5f;
            }
            environmentIndexMisses++;
            LogEnvironmentResolveMiss(id, kind, position);
            return null;
        }

        /// <summary>
        /// Overload that discards the budget-blocked result.
        /// </summary>
        private bool EnvironmentIndexRebuild(byte kind, float cooldown)
        {
            bool ignored;
            return EnvironmentIndexRebuild(kind, cooldown, out ignored);
        }

        /// <summary>
        /// Static hook with a Harmony-style __instance parameter that registers a started breakable
        /// or table during a session. The shared set rejects components already listed. A component
        /// of several types goes only to the first match in the order minor, major, breakable,
        /// table.
        /// </summary>
        private static void EnvironmentObjectStarted(Component __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return;
            MinorBreakable minor = __instance as MinorBreakable;
            MajorBreakable major = __instance as MajorBreakable;
            BreakableObject breakable = __instance as BreakableObject;
            FlippableCover cover = __instance as FlippableCover;
            if (minor == null && major == null && breakable == null && cover == null) return;
            if (!plugin.environmentSceneObjects.Add(__instance)) return;
            if (minor != null) plugin.minorList.Add(minor);
            else if (major != null) plugin.majorList.Add(major);
            else if (breakable != null) plugin.breakableList.Add(breakable);
            else plugin.tableList.Add(cover);
            // Every cached miss is discarded, since the new object may answer an id cached as
            // missing.
            plugin.environmentIndexMissingUntil.Clear();
        }

        /// <summary>
        /// Refreshes one kind's list, index and frozen ids. Returns false without arming the
        /// cooldown for kinds 5 and above or while the cooldown runs. A budget refusal also sets
        /// budgetBlocked.
        /// </summary>
        private bool EnvironmentIndexRebuild(byte kind, float cooldown, out bool budgetBlocked)
        {
            budgetBlocked = false;
            if (kind >= environmentKindWarm.Length) return false;
            float now = Time.unscaledTime;
            if (now < environmentKindNextRebuildAt[kind]) return false;
            if (!EnvironmentScanAllowed()) { budgetBlocked = true; return false; }
            // The cooldown is armed before the work, so this kind stays blocked for the full
            // cooldown even if nothing is found.
            environmentKindNextRebuildAt[kind] = now + cooldown;
            bool warming = !environmentKindWarm[kind];
            environmentKindWarm[kind] = true;
            environmentIndexRebuilds++;
            // Null entries are destroyed Unity objects and are purged from the shared set on every
            // rebuild.
            environmentSceneObjects.RemoveWhere(delegate(Component item) { return item == null; });
            if (warming) environmentIndexScans++;
            if (kind == 1)
            {
                // Only the first, warming rebuild scans the scene. Later rebuilds just prune and
                // refreeze the existing list, so objects that appear afterwards rely on
                // EnvironmentObjectStarted.
                if (warming) CollectEnvironmentSceneObjects(minorList);
                minorList.RemoveAll(delegate(MinorBreakable item) { return item == null; });
                // The scratch set gathers the instance ids still alive so
                // PruneFrozenEnvironmentIds can compare against them.
                environmentFrozenIdLiveScratch.Clear();
                foreach (MinorBreakable item in minorList)
                {
                    if (item != null) { environmentFrozenIdLiveScratch.Add(item.GetInstanceID()); FreezeEnvironmentId(1, item); }
                }
                // Scene-root recycling changes native InstanceIDs; purge vanished
                // entries before the later unfreeze affects a reused identity.
                PruneFrozenEnvironmentIds(1);
            }
            else if (kind == 2)
            {
                if (warming) CollectEnvironmentSceneObjects(majorList);
                majorList.RemoveAll(delegate(MajorBreakable item) { return item == null; });
                environmentFrozenIdLiveScratch.Clear();
                foreach (MajorBreakable item in majorList)
                {
                    if (item != null) { environmentFrozenIdLiveScratch.Add(item.GetInstanceID()); FreezeEnvironmentId(2, item); }
                }
                PruneFrozenEnvironmentIds(2);
            }
            else if (kind == 3)
            {
                if (warming) CollectEnvironmentSceneObjects(breakableList);
                breakableList.RemoveAll(delegate(BreakableObject item) { return item == null; });
                environmentFrozenIdLiveScratch.Clear();
                foreach (BreakableObject item in breakableList)
                {
                    if (item != null) { environmentFrozenIdLiveScratch.Add(item.GetInstanceID()); FreezeEnvironmentId(3, item); }
                }
                PruneFrozenEnvironmentIds(3);
            }
            else if (kind == 4)
            {
                // Tables are pruned here but not frozen.
                if (warming) CollectEnvironmentSceneObjects(tableList);
                tableList.RemoveAll(delegate(FlippableCover item) { return item == null; });
            }
            // One bit per rebuilt kind. 0x0E covers kinds 1, 2 and 3, and once all three have
            // rebuilt the id dump runs a single time.
            environmentKindsRebuiltMask |= (byte)(1 << kind);
            if (!environmentIdsDumped && (environmentKindsRebuiltMask & 0x0E) == 0x0E)
            {
                environmentIdsDumped = true;
                environmentIdsWarmPending = false;
                DumpEnvironmentIds(false);
            }
            SeedEnvironmentKindIndex(kind);
            return true;
        }

        /// <summary>
        /// Refills a list from scratch. Its old members leave the shared set first, then room
        /// hierarchies (inactive children included) and active scene objects are gathered. Adding
        /// through the shared set skips duplicates between the two sources and components held by
        /// another list.
        /// </summary>
        private void CollectEnvironmentSceneObjects<T>(List<T> target) where T : Component
        {
            foreach (T existing in target) environmentSceneObjects.Remove(existing);
            target.Clear();
            GameManager manager = GameManager.Instance;
            if (manager != null && manager.Dungeon != null && manager.Dungeon.data != null
                && manager.Dungeon.data.rooms != null)
            {
                foreach (RoomHandler room in manager.Dungeon.data.rooms)
                {
                    if (room.hierarchyParent != null)
                    {
                        foreach (T local in room.hierarchyParent.GetComponentsInChildren<T>(true))
                        {
                            if (local != null && environmentSceneObjects.Add(local)) target.Add(local);
                        }
                    }
                }
            }
            // FindObjectsOfType returns only active objects; this pass also catches those outside
            // any room hierarchy.
            foreach (T active in UnityEngine.Object.FindObjectsOfType<T>())
            {
                if (active != null && environmentSceneObjects.Add(active)) target.Add(active);
            }
        }

        /// <summary>
        /// Full registration pass. Collects all four lists, freezes ids for minor, major and
        /// breakable objects, chests (kind 5) and reward pedestals (kind 24), and assigns table ids
        /// through TableId. Kinds 1-4 are then marked warm and seeded, so their later rebuilds skip
        /// the scene scan.
        /// </summary>
        private void FreezeGeneratedEnvironmentIdentities()
        {
            CollectEnvironmentSceneObjects(minorList);
            CollectEnvironmentSceneObjects(majorList);
            CollectEnvironmentSceneObjects(breakableList);
            CollectEnvironmentSceneObjects(tableList);
            foreach (MinorBreakable item in minorList) FreezeEnvironmentId(1, item);
            foreach (MajorBreakable item in majorList) FreezeEnvironmentId(2, item);
            foreach (BreakableObject item in breakableList) FreezeEnvironmentId(3, item);
            foreach (FlippableCover item in tableList) TableId(item);
            if (StaticReferenceManager.AllChests != null)
                for (int i = 0; i < StaticReferenceManager.AllChests.Count; i++) FreezeEnvironmentId(5, StaticReferenceManager.AllChests[i]);

            foreach (RewardPedestal pedestal in UnityEngine.Object.FindObjectsOfType<RewardPedestal>())
                FreezeEnvironmentId(24, pedestal);
            // Cached misses are dropped, since the newly registered objects may answer them.
            environmentIndexMissingUntil.Clear();
            for (byte kind = 1; kind <= 4; kind++)
            {
                environmentKindWarm[kind] = true;
                SeedEnvironmentKindIndex(kind);
            }
            LogBoth("DUNGEON-OBJECTS registered minor=" + minorList.Count + " major=" + majorList.Count
                + " breakable=" + breakableList.Count + " tables=" + tableList.Count);
        }

    }
}
