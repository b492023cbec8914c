/*
 * Mirrors three local player effects to the other peers in a session: armor-loss debris, the
 * Battle Standard overhead sprite and the red radial spark burst. It also records cardboard box
 * objects attached to the primary player. Each effect is captured on the owner through a Harmony
 * patch or a packet handler and sent as a wire packet. The host relays uplinked packets to the
 * remaining slots, and receivers drop stale or duplicate data with a wrap-aware sequence
 * comparison before replaying it with the game's own resources. Per-slot views, the burst send
 * queue and the sequence counters are shared between the capture, handler and tick methods.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Last host-numbered armor-drop sequence accepted on this peer; it only counts once
        /// hasPlayerArmorDropSequence is set, so the first packet is always accepted.
        /// </summary>
        private uint playerArmorDropSeenSequence;
        private bool hasPlayerArmorDropSequence;
        /// <summary>
        /// Host side of an armor drop. The slot must match the sender's assigned slot, and the
        /// client's own sequence must advance per connection. The event is then renumbered from the
        /// host's single counter, so every receiver sees one ordered stream whichever client it
        /// came from, before being broadcast and replayed here.
        /// </summary>
        private void HandlePlayerArmorDropUplink(byte[] packet, Peer connection)
        {
            var value = PlayerArmorDropWire.Read(packet);
            if (value.Slot != connection.assignedSlot)
                return;
            // Wrap-aware comparison: with a stored value of 0xFFFFFFFF, an incoming 1 gives a
            // difference of 2 and is accepted. An equal or older value gives zero or less and is
            // dropped.
            if (connection.hasArmorDropSequence
                && unchecked((int)(value.Sequence - connection.armorDropSequence)) <= 0)
                return;
            connection.hasArmorDropSequence = true;
            connection.armorDropSequence = value.Sequence;
            // The counter skips 0 on wraparound, so after 0xFFFFFFFF the next broadcast sequence
            // is 1.
            if (++playerArmorDropSequence == 0) ++playerArmorDropSequence;
            value.Sequence = playerArmorDropSequence;
            BroadcastWorldPacket(PlayerArmorDropWire.Build(value, WireRevision));
            ReplayPlayerArmorDrop(value);
        }

        /// <summary>
        /// Client side: the host's broadcast also reaches the slot that caused the drop. The
        /// sequence is recorded before the slot check, so the sender's own echo still advances the
        /// seen mark without being replayed a second time.
        /// </summary>
        private void HandlePlayerArmorDrop(byte[] packet)
        {
            var value = PlayerArmorDropWire.Read(packet);
            if (hasPlayerArmorDropSequence
                && unchecked((int)(value.Sequence - playerArmorDropSeenSequence)) <= 0)
                return;
            hasPlayerArmorDropSequence = true;
            playerArmorDropSeenSequence = value.Sequence;
            if (value.Slot == mySlot) return;
            ReplayPlayerArmorDrop(value);
        }

        /// <summary>
        /// Borrows the debris prefabs from the PlayerMarine character prefab, with Alternate
        /// choosing the alternate one. It spawns the debris at the sent position, launches it with
        /// zero force at the sent height and applies the sent spin.
        /// </summary>
        private static void ReplayPlayerArmorDrop(PlayerArmorDropEvent value)
        {
            var prefab = (GameObject)BraveResources.Load("PlayerMarine", ".prefab");
            var shooter = prefab.GetComponent<PlayerController>();
            var debrisPrefab = value.Alternate
                ? shooter.lostAllArmorAltVfx
                : shooter.lostAllArmorVFX;
            var instance = SpawnManager.SpawnDebris(
                debrisPrefab,
                new Vector3(value.X, value.Y, value.Z),
                Quaternion.identity);
            var debris = instance.GetComponent<DebrisObject>();
            debris.Trigger(Vector3.zero, value.Height, 0f);
            debris.angularVelocity = value.Spin;
        }

        // Battle Standard: the owner samples its displayed overhead sprite, remote
        // peers mirror it with their own tk2d resources on the owner's body.
        private void InstallPlayerBattleStandardHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerBattleStandardLateUpdatePostfix"));
        }
        /// <summary>
        /// Runs after every PlayerController.LateUpdate, but only the primary player is sampled,
        /// and only while a session is running and local vitals are ready.
        /// </summary>
        public static void PlayerBattleStandardLateUpdatePostfix(PlayerController __instance)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || !plugin.sessionStarted
                || __instance != GameManager.Instance.PrimaryPlayer)
                return;
            if (!plugin.LocalVitalsReady()) return;
            var frame = CapturePlayerBattleStandard(__instance);
            bool present = (frame.Flags & 1) != 0;
            // Active samples at 20 Hz. One inactive frame is authoritative for
            // deactivation; afterwards an absent item is resent once a second.
            if (!present && !plugin.battleStandardSent) return;
            float now = Time.unscaledTime;
            // Throttle example: while the standard stays present, frames go out at most every 0.05
            // s. A present→absent change sends at once, then absent repeats every 1 s. With
            // nothing ever sent, absence sends nothing.
            if (present == plugin.battleStandardWasPresent && now < plugin.battleStandardNextSample) return;
            plugin.battleStandardWasPresent = present;
            plugin.battleStandardSent = true;
            plugin.battleStandardNextSample = now + (present ? 0.05f : 1f);
            // The host always reports itself as slot 0; clients use their assigned slot.
            frame.Slot = plugin.IsClient ? plugin.mySlot : (byte)0;
            frame.Sequence = ++plugin.battleStandardSequence;
            frame.SourceTick = unchecked((uint)Environment.TickCount);
            var packet = PlayerBattleStandardWire.Encode(frame, WireRevision);
            if (plugin.IsClient) plugin.SendWorldPacket(packet, plugin.manualPeer);
            else plugin.BroadcastWorldPacket(packet);
        }
        /// <summary>
        /// Finds the first passive BattleStandardItem with pickup id 529 whose private root and
        /// sprite, read through the reflected fields, both exist. Flag bits: 1 present, 2 visible,
        /// 4 FlipX, 8 FlipY, 16 perpendicular, 32 parented. Transform values are taken relative to
        /// the parent when there is one. With no match it returns a default frame whose Flags are
        /// 0, which receivers treat as absent.
        /// </summary>
        private static PlayerBattleStandardWire.Frame CapturePlayerBattleStandard(PlayerController owner)
        {
            foreach (var passive in owner.passiveItems)
            {
                var standard = passive as BattleStandardItem;
                if (standard == null ||
                    standard.PickupObjectId != 529) continue;
                var root = (GameObject)battleStandardRootField.GetValue(standard);
                var visual = (tk2dSprite)battleStandardSpriteField.GetValue(standard);
                if (root == null || visual == null) continue;
                var parent = root.transform.parent;
                var worldScale = visual.transform.lossyScale;
                var parentScale = parent == null ? Vector3.one : parent.lossyScale;
                var value = new PlayerBattleStandardWire.Frame();
                value.Instance = (uint)root.GetInstanceID();
                value.Flags = (byte)(1
                    | (visual.gameObject.activeInHierarchy && visual.renderer.enabled ? 2 : 0)
                    | (visual.FlipX ? 4 : 0)
                    | (visual.FlipY ? 8 : 0)
                    | (visual.IsPerpendicular ? 16 : 0)
                    | (parent == null ? 0 : 32));
                value.Sprite = (ushort)visual.spriteId;
                value.Position = parent == null ? visual.transform.position
                    : parent.InverseTransformPoint(visual.transform.position);
                value.Euler = (parent == null ? visual.transform.rotation
                    : Quaternion.Inverse(parent.rotation) * visual.transform.rotation).eulerAngles;
                // Local scale is world scale divided per axis by the parent's world scale, e.g. a
                // sprite at 2 under a parent at 2 is sent as 1.
                value.Scale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y,
                    worldScale.z / parentScale.z);
                value.SpriteScale = visual.scale;
                value.Height = visual.HeightOffGround;
                value.Color = visual.color;
                // Preserve the sorter's own sign and relative height arithmetic.
                var localOffset = visual.transform.position - owner.sprite.transform.position;
                // Depth adds the z offset to the y offset, with the y sign chosen by whether the
                // owner's body sprite is perpendicular.
                value.Depth = localOffset.z + (owner.sprite.IsPerpendicular ? localOffset.y : -localOffset.y);
                value.Layer = (byte)visual.gameObject.layer;
                value.SortingLayer = visual.renderer.sortingLayerID;
                value.SortingOrder = visual.renderer.sortingOrder;
                return value;
            }
            return default(PlayerBattleStandardWire.Frame);
        }
        /// <summary>
        /// Host relay. Byte 5 is checked as the slot before full parsing, and the envelope binding
        /// must match the connection. Only frames that ReceivePlayerBattleStandard accepts for
        /// local display are re-wrapped with the host floor and sent to every other peer holding a
        /// slot above 0.
        /// </summary>
        private void HandlePlayerBattleStandardUplink(byte[] packet, Peer connection)
        {
            if (packet[5] != connection.assignedSlot
                || currentEnvelopeBinding != connection.originBinding
                || !ReceivePlayerBattleStandard(packet)) return;
            var relay = WrapPoseForOrigin(packet, (ushort)hostFloorCounter, connection.originBinding);
            foreach (var candidate in peers.Values)
                if (candidate != connection && candidate.assignedSlot > 0)
                    SendTo(relay, candidate.handle);
        }
        /// <summary>
        /// Rejects frames for this peer's own slot, for unknown peers and from an origin binding
        /// other than the current envelope. A missing view or a binding change replaces the view,
        /// so sequence checking restarts with the first frame of the new binding. Otherwise only
        /// strictly newer sequences are stored. An absent frame clears the visual at once.
        /// </summary>
        private bool ReceivePlayerBattleStandard(byte[] packet)
        {
            var frame = PlayerBattleStandardWire.ReadValidated(packet);
            var shooter_entry = PlayerShotPeer(frame.Slot);
            if (frame.Slot == (IsClient ? mySlot : 0) || shooter_entry == null
                || shooter_entry.originBinding != currentEnvelopeBinding) return false;
            var view = battleStandardViews[frame.Slot];
            if (view == null || view.Binding != currentEnvelopeBinding)
            {
                ClearPlayerBattleStandardSlot(frame.Slot);
                view = battleStandardViews[frame.Slot] = new BattleStandardView
                { Binding = currentEnvelopeBinding };
            }
            else if (unchecked((int)(frame.Sequence - view.Frame.Sequence)) <= 0) return false;
            view.Frame = frame;
            if ((frame.Flags & 1) == 0) view.Visual.Clear();
            return true;
        }
        /// <summary>
        /// Per-frame render. Outside a running session, or while loading, every slot is cleared. A
        /// slot is dropped entirely when its peer is gone, its binding changed or it is on another
        /// floor. A missing ghost or body sprite only hides the visual and keeps the last frame for
        /// later. The sprite template is loaded once from pickup 529's overhead VFX.
        /// </summary>
        private void TickPlayerBattleStandard()
        {
            if (!sessionStarted || ClientRecoveryBlocked || GameManager.Instance.IsLoadingLevel)
            {
                ClearPlayerBattleStandard(); return;
            }
            int expected_floor = IsClient ? myFloor : hostFloorCounter;
            for (int slot = 0; slot < battleStandardViews.Length; slot++)
            {
                var view = battleStandardViews[slot];
                if (view == null) continue;
                var shooter_entry = PlayerShotPeer(slot);
                if (shooter_entry == null || shooter_entry.originBinding != view.Binding
                    || shooter_entry.floor != expected_floor)
                {
                    ClearPlayerBattleStandardSlot(slot); continue;
                }
                GameObject owner;
                if (!ghosts.TryGetValue(slot, out owner) || owner == null) { view.Visual.Clear(); continue; }
                var sprite = BodySpriteFor(slot, owner);
                if (sprite == null) { view.Visual.Clear(); continue; }
                if ((view.Frame.Flags & 1) == 0) continue;
                if (battleStandardTemplate == null)
                {
                    var template = PickupObjectDatabase.GetById(529) as BattleStandardItem;
                    battleStandardTemplate = template.OverheadVFXSprite.GetComponentInChildren<tk2dSprite>();
                }
                view.Visual.Apply(view.Frame, sprite, battleStandardTemplate);
            }
        }
        /// <summary>
        /// Hides the slot's visual before forgetting the view, so no mirrored sprite is left behind
        /// without an owner.
        /// </summary>
        private void ClearPlayerBattleStandardSlot(int slot)
        {
            var view = battleStandardViews[slot];
            if (view != null) view.Visual.Clear();
            battleStandardViews[slot] = null;
        }
        /// <summary>
        /// Besides clearing all slots, this resets the send throttle, so the next present sample
        /// goes out immediately.
        /// </summary>
        private void ClearPlayerBattleStandard()
        {
            for (int slot = 0; slot < battleStandardViews.Length; slot++)
                ClearPlayerBattleStandardSlot(slot);
            battleStandardNextSample = 0f;
            battleStandardWasPresent = false;
            battleStandardSent = false;
        }

        // Burn-source visual radial burst. The outer patch defines the local
        // player's LateUpdate scope; the nested patch captures its already-random
        // endpoint bounds. Replay calls the vanilla particle renderer directly.
        private uint playerBurnBurstNextEventId;
        /// <summary>
        /// Pending burst packets in send order, capped at 32 entries by EnqueuePlayerBurnBurst.
        /// </summary>
        private readonly Queue<PlayerBurnBurstPending> playerBurnBurstQueue = new Queue<PlayerBurnBurstPending>();
        /// <summary>
        /// Per owner slot: the binding and highest event id already replayed, used to drop
        /// duplicates.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<uint, uint>> playerBurnBurstSeen = new Dictionary<int, KeyValuePair<uint, uint>>();
        /// <summary>
        /// Scratch set reused by TickPlayerBurnBurst to mark targets already blocked during one
        /// pass.
        /// </summary>
        private readonly HashSet<PeerHandle> playerBurnBurstBlockedTargets = new HashSet<PeerHandle>();
        /// <summary>
        /// Earliest unscaled time the queue needs attention; 0 forces work on the next tick.
        /// </summary>
        private float playerBurnBurstWakeAt;
        /// <summary>
        /// The long counters below are diagnostics only, updated through Interlocked and read
        /// nowhere in this code.
        /// </summary>
        private long playerBurnBurstCaptured;
        private long playerBurnBurstMismatch;
        private long playerBurnBurstQueueFull;
        private long playerBurnBurstSent;
        private long playerBurnBurstSendFailed;
        private long playerBurnBurstSendNotConnected;
        private long playerBurnBurstExpired;
        private long playerBurnBurstReceived;
        private long playerBurnBurstReplayed;
        private long playerBurnBurstRejected;
        private long playerBurnBurstOwnSlot;
        private long playerBurnBurstReplayFailures;
        private long playerBurnBurstLogLines;
        private long playerBurnBurstDuplicate;
        /// <summary>
        /// Player whose LateUpdate is in progress on this thread; the radial prefix reads it and
        /// resets it.
        /// </summary>
        [ThreadStatic] private static PlayerController playerBurnBurstScope;
        /// <summary>
        /// Greater than 0 while this code replays a burst, so the radial prefix ignores its own
        /// calls.
        /// </summary>
        [ThreadStatic] private static int playerBurnBurstReplayDepth;
        private static bool playerBurnBurstHooksReady;
        /// <summary>
        /// Resolves the exact DoRadialParticleBurst overload by parameter types and throws if
        /// either target is missing. In that case playerBurnBurstHooksReady stays false and the
        /// radial prefix captures nothing.
        /// </summary>
        private void InstallPlayerBurnBurstHooks(Harmony harmony)
        {
            playerBurnBurstHooksReady = false;
            var scope = AccessTools.Method(typeof(PlayerController), "LateUpdate", Type.EmptyTypes);
            var radial = AccessTools.Method(typeof(GlobalSparksDoer), "DoRadialParticleBurst",
                new[] { typeof(int), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float),
                        typeof(float), typeof(float?), typeof(float?), typeof(Color?),
                        typeof(GlobalSparksDoer.SparksType) });
            if (scope == null || radial == null)
                throw new MissingMemberException("PlayerController.LateUpdate / GlobalSparksDoer.DoRadialParticleBurst");
            harmony.Patch(scope,
                prefix: new HarmonyMethod(typeof(PlayerBurnBurstScope), "Prefix"),
                finalizer: new HarmonyMethod(typeof(PlayerBurnBurstScope), "Finalizer"));
            harmony.Patch(radial, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerBurnBurstRadialPrefix"));
            playerBurnBurstHooksReady = true;
            LogBoth("[burn-burst] hooks ready radial=" + radial.Name + " scope=" + scope.Name);
        }
        /// <summary>
        /// The scope is read and cleared on entry, so each setting of the scope yields at most one
        /// captured burst. Capture happens only for the primary player while hosting or connected
        /// as a client. Capture errors are logged and swallowed; the prefix returns void, so the
        /// vanilla burst always still runs.
        /// </summary>
        public static void PlayerBurnBurstRadialPrefix(int num, Vector3 minPosition,
            Vector3 maxPosition, float angleVariance, float baseMagnitude, float magnitudeVariance,
            float? startSize, float? startLifetime, Color? startColor,
            GlobalSparksDoer.SparksType systemType)
        {
            // The replay re-enters this vanilla method; it must never recapture.
            if (playerBurnBurstReplayDepth != 0) return;
            var owner = playerBurnBurstScope;
            playerBurnBurstScope = null;
            if (owner == null) return;
            var instance = EtgMultiplayerPlugin.Instance;
            if (instance == null || !playerBurnBurstHooksReady || !instance.sessionStarted
                || (!instance.hosting && !instance.IsClient)
                || GameManager.Instance == null
                || !ReferenceEquals(GameManager.Instance.PrimaryPlayer, owner)) return;
            try
            {
                instance.CapturePlayerBurnBurst(num, minPosition, maxPosition,
                    angleVariance, baseMagnitude, magnitudeVariance, startSize,
                    startLifetime, startColor, systemType);
            }
            catch (Exception ex) { instance.PlayerBurnBurstLog("capture failed: " + ex.Message); }
        }
        /// <summary>
        /// Only a call with exactly the replayed argument set is accepted (12 particles, 15 angle
        /// variance, the shared base magnitude, red, additive sparks); anything else counts as a
        /// mismatch. Event ids start at 1 and increase by one per accepted capture.
        /// </summary>
        private void CapturePlayerBurnBurst(int num, Vector3 min, Vector3 max, float angleVariance,
            float baseMagnitude, float magnitudeVariance, float? startSize, float? startLifetime,
            Color? startColor, GlobalSparksDoer.SparksType systemType)
        {
            if (num != 12 || angleVariance != 15f
                || baseMagnitude != PlayerBurnBurstBaseMagnitude
                || magnitudeVariance != 1f
                || startSize != null || startLifetime != null || startColor != Color.red
                || systemType != GlobalSparksDoer.SparksType.SPARKS_ADDITIVE_DEFAULT)
            { Interlocked.Increment(ref playerBurnBurstMismatch); return; }
            var record = new PlayerBurnBurstWire.Record {
                eventId = ++playerBurnBurstNextEventId, minX = min.x, minY = min.y, minZ = min.z,
                maxX = max.x, maxY = max.y, maxZ = max.z
            };
            if (!PlayerBurnBurstWire.ValidRecord(record)) { Interlocked.Increment(ref playerBurnBurstMismatch); return; }
            // Never block LateUpdate: only memory and collection operations here.
            EnqueuePlayerBurnBurst((byte)LocalPlayerBurnBurstSlot(), LocalOriginBinding(), record);
            Interlocked.Increment(ref playerBurnBurstCaptured);
            PlayerBurnBurstLog("capture slot=" + LocalPlayerBurnBurstSlot() + " id=" + record.eventId
                + " min=" + record.minX.ToString("0.000") + "," + record.minY.ToString("0.000")
                + " max=" + record.maxX.ToString("0.000") + "," + record.maxY.ToString("0.000"));
        }
        private int LocalPlayerBurnBurstSlot() { return IsClient ? mySlot : 0; }
        /// <summary>
        /// Builds the one-record packet once, with a 2 s lifetime. A client targets only the host
        /// connection. The host targets every peer with a slot above 0, other than the owner, heard
        /// from within the last 8 s. With no target the burst is counted and dropped. A full queue
        /// discards its oldest entry, and the wake time is reset so the next tick sends.
        /// </summary>
        private void EnqueuePlayerBurnBurst(byte ownerSlot, uint binding, PlayerBurnBurstWire.Record record)
        {
            var next = new PlayerBurnBurstPending {
                ownerSlot = ownerSlot, binding = binding, expiresAt = Time.unscaledTime + 2f,
                packet = PlayerBurnBurstWire.Build(ownerSlot, new[] { record }, 0, 1, WireRevision)
            };
            if (next.packet == null) { Interlocked.Increment(ref playerBurnBurstSendFailed); return; }
            if (IsClient) { Peer host_connection; if (HasManualPeer && peers.TryGetValue(manualPeer, out host_connection)) next.targets.Add(new PlayerBurnBurstTarget { Key = manualPeer, Value = host_connection }); }
            else foreach (var candidate in peers)
                if (candidate.Value.assignedSlot > 0 && candidate.Value.assignedSlot != ownerSlot
                    && candidate.Value.lastRx < 8f)
                    next.targets.Add(new PlayerBurnBurstTarget { Key = candidate.Key, Value = candidate.Value });
            if (next.targets.Count == 0) { Interlocked.Increment(ref playerBurnBurstSendNotConnected); return; }
            if (playerBurnBurstQueue.Count >= 32)
            { playerBurnBurstQueue.Dequeue(); Interlocked.Increment(ref playerBurnBurstQueueFull); }
            playerBurnBurstQueue.Enqueue(next); playerBurnBurstWakeAt = 0f;
        }
        /// <summary>
        /// Drains the whole queue, counting it as not connected, while the session, epoch, session
        /// id or client slot and host link are not ready. Otherwise it waits for the wake time and
        /// first discards expired entries at the head of the queue.
        /// </summary>
        private void TickPlayerBurnBurst()
        {
            if (playerBurnBurstQueue.Count == 0) return;
            if (!sessionStarted || sessionEpoch == 0u || wireSessionId == Guid.Empty
                || (IsClient && (mySlot <= 0 || !HasManualPeer)))
            { Interlocked.Add(ref playerBurnBurstSendNotConnected, playerBurnBurstQueue.Count); playerBurnBurstQueue.Clear(); return; }
            float now = Time.unscaledTime;
            if (now < playerBurnBurstWakeAt) return;
            while (playerBurnBurstQueue.Count > 0 && playerBurnBurstQueue.Peek().expiresAt <= now)
            { playerBurnBurstQueue.Dequeue(); Interlocked.Increment(ref playerBurnBurstExpired); }
            // Host Soul Swap replaces the entire pose encapsulation; wait in the
            // queue until the published RespawnGun world is running again.
            if (!IsClient && gunSoulReset != null && gunSoulReset.worldStarted
                && gunSoulReset.frame.phase < 3) return;
            // The count is taken before looping, so each pending packet is handled at most once
            // per pass even though unsent ones are re-queued at the back.
            int attempts = playerBurnBurstQueue.Count;
            float wake = float.MaxValue;
            var visited = playerBurnBurstBlockedTargets; visited.Clear();
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                var pending = playerBurnBurstQueue.Dequeue();
                // Targets are walked backward so RemoveAt does not shift entries still to be
                // visited.
                for (int target = pending.targets.Count - 1; target >= 0; target--)
                {
                    var key = pending.targets[target].Key;
                    Peer connection;
                    // A target is dropped if its peer left, its Peer object was replaced by a new
                    // connection, or, on the host, it lost its slot or has been silent for 8 s or
                    // more.
                    if (!peers.TryGetValue(key, out connection)
                        || !ReferenceEquals(connection, pending.targets[target].Value)
                        || (!IsClient && (connection.assignedSlot <= 0
                            || connection.lastRx >= 8f)))
                    { Interlocked.Increment(ref playerBurnBurstSendNotConnected); pending.targets.RemoveAt(target); continue; }
                    // Once a key is blocked in this pass, later packets for the same key are
                    // skipped, so a newer burst never overtakes an older one to that peer.
                    if (visited.Contains(key)) continue;
                    var state = pending.targets[target];
                    if (now < state.retryAt) { visited.Add(key); wake = Math.Min(wake, state.retryAt); continue; }
                    if (TransportReady && PeerSendable(key))
                    {
                        int floor = IsClient ? myFloor : hostFloorCounter;
                        var envelope = WrapPoseForOrigin(pending.packet, (ushort)floor, pending.binding);
                        var send_result = TrySendTo(envelope, key);
                        if (send_result == SendResult.Sent || send_result == SendResult.BufferConsumed)
                        { Interlocked.Increment(ref playerBurnBurstSent); pending.targets.RemoveAt(target); continue; }
                        Interlocked.Increment(ref playerBurnBurstSendFailed);
                    }
                    // A failed or deferred send is rescheduled through Retry, and the updated
                    // state is stored back into the list before the key is marked blocked.
                    state.Retry(now); pending.targets[target] = state;
                    visited.Add(key); wake = Math.Min(wake, state.retryAt);
                }
                // Packets with targets left go back to the queue, and the next wake is the
                // earliest of all retry times and expiries seen in this pass.
                if (pending.targets.Count > 0) { wake = Math.Min(wake, pending.expiresAt); playerBurnBurstQueue.Enqueue(pending); }
            }
            playerBurnBurstWakeAt = wake; visited.Clear();
        }
        private void ClearPlayerBurnBurst()
        {
            // Everything still queued is counted as not connected before being discarded. Clearing
            // the seen table lets the next ids from any slot replay.
            Interlocked.Add(ref playerBurnBurstSendNotConnected, playerBurnBurstQueue.Count);
            playerBurnBurstQueue.Clear(); playerBurnBurstWakeAt = 0f; playerBurnBurstSeen.Clear();
            playerBurnBurstScope = null;
        }
        /// <summary>
        /// Forgets the slot's duplicate mark and drops its queued packets and targets; each
        /// affected packet is counted once. Packets owned by the slot are discarded even if other
        /// targets remain.
        /// </summary>
        private void ClearPlayerBurnBurstSlot(int slot)
        {
            playerBurnBurstSeen.Remove(slot); playerBurnBurstWakeAt = 0f;
            int attempts = playerBurnBurstQueue.Count;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                var pending = playerBurnBurstQueue.Dequeue(); bool dropped = pending.ownerSlot == slot;
                for (int target = pending.targets.Count - 1; target >= 0; target--)
                    if (pending.targets[target].Value.assignedSlot == slot)
                    {
                        pending.targets.RemoveAt(target); dropped = true;
                    }
                if (dropped) Interlocked.Increment(ref playerBurnBurstSendNotConnected);
                if (pending.ownerSlot != slot && pending.targets.Count > 0) playerBurnBurstQueue.Enqueue(pending);
            }
        }
        /// <summary>
        /// Client receive. Bursts carrying this peer's own slot add their record count and are
        /// ignored. The origin player must be known under the current envelope binding.
        /// </summary>
        private void HandlePlayerBurnBurst(byte[] data)
        {
            if (!IsClient) return;
            byte owner; PlayerBurnBurstWire.Record[] records;
            if (!PlayerBurnBurstWire.TryRead(data, WireRevision, out owner, out records))
            { Interlocked.Increment(ref playerBurnBurstRejected); return; }
            if (owner == mySlot) { Interlocked.Add(ref playerBurnBurstOwnSlot, records.Length); return; }
            Peer origin; if (!remotePlayers.TryGetValue(owner, out origin) || origin.originBinding != currentEnvelopeBinding)
            { Interlocked.Increment(ref playerBurnBurstRejected); return; }
            PlayerBurnBurstReplay(records, owner, currentEnvelopeBinding);
        }
        /// <summary>
        /// Host receive: the slot must be the connection's and the binding current. Replay then
        /// both re-queues the burst for the other peers and draws it locally.
        /// </summary>
        private void HandlePlayerBurnBurstUplink(byte[] data, Peer connection)
        {
            if (!hosting || IsClient || connection == null) return;
            byte owner; PlayerBurnBurstWire.Record[] records;
            if (!PlayerBurnBurstWire.TryRead(data, WireRevision, out owner, out records))
            { Interlocked.Increment(ref playerBurnBurstRejected); return; }
            // The origin slot is the replay mapping; it must match the
            // connection's assigned slot and current binding.
            if (owner != connection.assignedSlot || currentEnvelopeBinding != connection.originBinding)
            { Interlocked.Increment(ref playerBurnBurstRejected); return; }
            PlayerBurnBurstReplay(records, owner, currentEnvelopeBinding);
        }
        /// <summary>
        /// Duplicates are judged per owner slot with the same wrap-aware id comparison, but only
        /// within the same binding; a new binding accepts any id. On the host, the record is queued
        /// for relay before drawing, so a drawing failure does not stop the relay.
        /// </summary>
        private void PlayerBurnBurstReplay(PlayerBurnBurstWire.Record[] records, byte ownerSlot, uint binding)
        {
            if (records == null) return;
            for (int i = 0; i < records.Length; i++)
            {
                var record = records[i]; Interlocked.Increment(ref playerBurnBurstReceived);
                KeyValuePair<uint, uint> previous;
                if (playerBurnBurstSeen.TryGetValue((int)ownerSlot, out previous)
                    && previous.Key == binding
                    && unchecked((int)(record.eventId - previous.Value)) <= 0)
                { Interlocked.Increment(ref playerBurnBurstDuplicate); continue; }
                playerBurnBurstSeen[(int)ownerSlot] = new KeyValuePair<uint, uint>(binding, record.eventId);
                if (hosting && !IsClient)
                    EnqueuePlayerBurnBurst(ownerSlot, binding, record);
                try
                {
                    playerBurnBurstReplayDepth++;
                    try
                    {
                        // These arguments match the filter in CapturePlayerBurnBurst, so only
                        // endpoint bounds travel on the wire and the rest is rebuilt here.
                        GlobalSparksDoer.DoRadialParticleBurst(12,
                            new Vector3(record.minX, record.minY, record.minZ),
                            new Vector3(record.maxX, record.maxY, record.maxZ),
                            15f, PlayerBurnBurstBaseMagnitude,
                            1f, null, null, Color.red,
                            GlobalSparksDoer.SparksType.SPARKS_ADDITIVE_DEFAULT);
                    }
                    finally { playerBurnBurstReplayDepth--; }
                    Interlocked.Increment(ref playerBurnBurstReplayed);
                    PlayerBurnBurstLog("replay id=" + record.eventId + " min="
                        + record.minX.ToString("0.000") + "," + record.minY.ToString("0.000")
                        + " max=" + record.maxX.ToString("0.000") + ","
                        + record.maxY.ToString("0.000"));
                }
                catch (Exception ex)
                { Interlocked.Increment(ref playerBurnBurstReplayFailures); PlayerBurnBurstLog("replay failed: " + ex.Message); }
            }
        }
        private void PlayerBurnBurstLog(string line)
        {
            // The wire is bounded; the diagnostic log is not allowed to become
            // a second unbounded queue.
            if (playerBurnBurstLogLines >= 40) return;
            Interlocked.Increment(ref playerBurnBurstLogLines);
            LogBoth("[burn-burst] " + line);
        }

        // Cardboard: box objects attached to the primary player are recorded
        // as local sources for sampling.
        private uint cardboardInstance;
        private float cardboardNextSample;
        /// <summary>
        /// Patches CardboardBoxItem.DoEffect with a transpiler instead of a postfix, so the
        /// attached object can be recorded at the moment it is created.
        /// </summary>
        private void InstallPlayerCardboardHooks(Harmony harmony)
        {
            var method = AccessTools.Method(typeof(CardboardBoxItem), "DoEffect");
            harmony.Patch(method,
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerCardboardSpawnTranspiler"));
        }
        /// <summary>
        /// Every call to RegisterAttachedObject(GameObject, string, float) becomes a static call to
        /// SpawnPlayerCardboardSource. The instance and the three arguments are already on the
        /// stack in the same order, so no other instruction changes. The opcode becomes Call
        /// because the replacement is static.
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayerCardboardSpawnTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var register = AccessTools.Method(typeof(PlayerController), "RegisterAttachedObject",
                new[] { typeof(GameObject), typeof(string), typeof(float) });
            var capture = AccessTools.Method(typeof(EtgMultiplayerPlugin), "SpawnPlayerCardboardSource");
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(register))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = capture;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Performs the original attach and returns its result unchanged. Sources are recorded only
        /// for the primary player, each with a new instance number starting at 1. Setting the next
        /// sample time to 0 makes the new box sampled right away.
        /// </summary>
        public static GameObject SpawnPlayerCardboardSource(PlayerController owner,
            GameObject prefab, string attachPoint, float depth)
        {
            var instance = owner.RegisterAttachedObject(prefab, attachPoint, depth);
            var plugin = EtgMultiplayerPlugin.Instance;
            if (plugin != null && instance != null
                && owner == GameManager.Instance.PrimaryPlayer)
            {
                plugin.cardboardSources.Add(new CardboardSource {
                    Instance = ++plugin.cardboardInstance,
                    Owner = owner,
                    Object = instance,
                    Sprite = instance.GetComponent<tk2dSprite>(),
                    Animator = instance.GetComponent<tk2dSpriteAnimator>()
                });
                plugin.cardboardNextSample = 0f;
            }
            return instance;
        }
        /// <summary>
        /// One view per remote slot, indexed by slot number, filled by ReceivePlayerBattleStandard
        /// and emptied by the clear methods.
        /// </summary>
        private readonly BattleStandardView[] battleStandardViews = new BattleStandardView[BattleStandardViewCount];
        /// <summary>
        /// Reflected private fields of BattleStandardItem, holding the overhead root object and its
        /// sprite, read by CapturePlayerBattleStandard.
        /// </summary>
        private static readonly FieldInfo battleStandardRootField;
        private static readonly FieldInfo battleStandardSpriteField;
        /// <summary>
        /// Sequence, next sample time, last presence and sent flag together form the local Battle
        /// Standard send throttle.
        /// </summary>
        private uint battleStandardSequence;
        private float battleStandardNextSample;
        private bool battleStandardWasPresent;
        private bool battleStandardSent;
        /// <summary>
        /// Sprite template taken from the item database on first render and reused for all remote
        /// visuals.
        /// </summary>
        private tk2dSprite battleStandardTemplate;
        private readonly List<CardboardSource> cardboardSources = new List<CardboardSource>();
    }
}
