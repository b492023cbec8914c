/*
 * Turns local world interactions into numbered 40-byte requests to the host, and replays the
 * host's chest, pedestal and breakable results on the local copies. A client's chest opens,
 * breakable hits, trap triggers and table flips go through DispatchEnvironmentRequest, which sends
 * at once while a token bucket allows and otherwise queues into pendingEnvironmentSends.
 * TickEnvironmentSends later drains that queue, and every packet that goes out is registered in
 * pendingEnvironmentRequests under its transaction number until HandleEnvironmentAck settles it.
 * Chest-key escrows, keyed by the same transaction number, are settled on acknowledgement, on
 * cancellation or by a bulk refund. Harmony prefixes and postfixes split the work by role: the
 * host runs the native behaviour and publishes state, while the client asks the host and later
 * replays what the host decided.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {


        /// <summary>
        /// Reflection handle for a table's native flipper field, read only when building a flip
        /// request.
        /// </summary>
        private static readonly FieldInfo TableNativeFlipper;
        /// <summary>
        /// Round-robin position into the pending-state snapshot, kept across drain calls so a small
        /// budget still reaches every entry over time.
        /// </summary>
        private int pendingEnvironmentCursor;
        /// <summary>
        /// Token-bucket balance for outgoing requests, capped at 4 and refilled at 20 per second by
        /// RefillEnvironmentSendTokens.
        /// </summary>
        private float environmentSendTokens;
        /// <summary>
        /// Time of the last refill; zero or less means the bucket has not started yet.
        /// </summary>
        private float environmentSendTokenAt;
        /// <summary>
        /// Counts requests that were queued because no token was free.
        /// </summary>
        private long environmentSendsPaced;
        /// <summary>
        /// Counts acknowledgements with status 1 or 2.
        /// </summary>
        private long environmentRequestAcks;
        /// <summary>
        /// Counts acknowledgements with status 3, which are logged as rejected by the host.
        /// </summary>
        private long environmentRequestUnknown;
        private long environmentFlipRequests;
        /// <summary>
        /// Attempt count per table id for the current flip episode; the episode is counted as
        /// exhausted after 8 attempts and 2 seconds.
        /// </summary>
        private readonly Dictionary<int, int> pendingTableFlipAttempts = new Dictionary<int, int>();
        /// <summary>
        /// Unscaled time at which each table's flip episode began.
        /// </summary>
        private readonly Dictionary<int, float> pendingTableFlipFirstAt = new Dictionary<int, float>();
        /// <summary>
        /// Unresolved host state packets per object id, retried by DrainPendingEnvironmentObjects
        /// until the local object can take them.
        /// </summary>
        private readonly Dictionary<int, byte[]> pendingEnvironmentStates = new Dictionary<int, byte[]>();
        // Reused safe snapshot so draining pending state does not allocate while the dictionary changes.
        private readonly List<KeyValuePair<int, byte[]>> pendingEnvironmentScratch =
            new List<KeyValuePair<int, byte[]>>();
        /// <summary>
        /// Chest-key escrows keyed by request transaction number; each one is settled or refunded
        /// exactly when its request is cleared.
        /// </summary>
        private readonly Dictionary<uint, ChestKeyEscrow> chestKeyEscrows =
            new Dictionary<uint, ChestKeyEscrow>();
        /// <summary>
        /// Returns false only when an escrowed chest request was not handed to the transport, so
        /// the caller keeps it queued. Every other packet goes through SendWorldPacket and counts
        /// as sent.
        /// </summary>
        private bool TrySendQueuedEnvironmentRequest(byte[] packet)
        {
            // A request that holds a chest-key escrow stays queued when the peer send does not go out.
            if (packet[25] == 5 &&
                HasChestKeyEscrow(BitConverter.ToUInt32(packet, 12)))
            {
                // Escrowed chest requests use the send call that reports a result, so a failed
                // send cannot lose the key.
                SendResult rc = TrySendWorldPacketToPeer(packet, manualPeer);
                return rc == SendResult.Sent || rc == SendResult.BufferConsumed;
            }
            SendWorldPacket(packet, manualPeer);
            return true;
        }
        /// <summary>
        /// Drops queued chest requests that hold an escrow once the connection is not ready or the
        /// request has waited 5 seconds, and settles each one with status 3.
        /// </summary>
        private void CancelUnsentChestKeys(float now)
        {
            if (chestKeyEscrows.Count == 0 || pendingEnvironmentSends.Count == 0) return;
            bool ready = ChestRequestConnectionReady;
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = pendingEnvironmentSends.Count - 1; i >= 0; i--)
            {
                byte[] p = pendingEnvironmentSends[i];
                if (p[25] != 5) continue;
                uint txn = BitConverter.ToUInt32(p, 12);
                ChestKeyEscrow e;
                if (!chestKeyEscrows.TryGetValue(txn, out e)) continue;
                // Example: queued at 10.0 with the connection ready, the request survives until
                // now reaches 15.0. If the connection is not ready, it is cancelled at once.
                if (ready && now < e.queuedAt + 5f) continue;
                pendingEnvironmentSends.RemoveAt(i);
                SettleChestKey(txn, 3);
            }
        }

        /// <summary>
        /// Refunds every outstanding escrow and empties the table, so no later acknowledgement can
        /// settle a key twice.
        /// </summary>
        private void RefundChestKeyEscrows()
        {
            foreach (ChestKeyEscrow e in chestKeyEscrows.Values) e.Refund();
            chestKeyEscrows.Clear();
        }
        /// <summary>
        /// The peer that every environment request and queued send goes to.
        /// </summary>
        private PeerHandle manualPeer;
        /// <summary>
        /// Ids of chests already replaced by a mimic, so a repeated replay does not search for them
        /// again.
        /// </summary>
        private readonly HashSet<int> completedMimicChestSources = new HashSet<int>();
        /// <summary>
        /// Ids of reward pedestals already destroyed by a mimic replay.
        /// </summary>
        private readonly HashSet<int> completedMimicPedestalSources = new HashSet<int>();

        // Prefix on the chest open: the host opens natively, a client asks the host instead.
        public static bool ChestOpenPrefix(Chest __instance, PlayerController __0 = null)
        {
            // Returning true lets the native open run and false skips it. Every early true here
            // means the plugin is not in control of this chest.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null) return true;
            NpcPersonalRewardSource npcReward = NpcPersonalSource(__instance);
            if (npcReward != null)
            {
                // NPC personal rewards open only for their own local player and never
                // while a variant request is outstanding.
                if (npcReward.variantApplying && !plugin.IsClient) return true;
                if (npcReward.variantRequest != 0u) return false;
                if (npcReward.player != __0 || !plugin.CanUseLocalNpc(__0)) return false;
                if (plugin.IsClient && __instance.IsGlitched)
                {
                    // A glitched personal chest on a client is not opened locally; the variant
                    // request goes to the host instead.
                    plugin.RequestNpcPersonalVariant(__instance, null, true);
                    return false;
                }
                return true;
            }
            // A chest whose carry source is already terminal must not open again locally.
            if (plugin.IsChestCarrySourceTerminal(EnvironmentId(5, __instance))) return false;
            // While a host result is being replayed, the native open must run even on a client.
            if (plugin.replayingEnvironment) return true;
            if (!plugin.IsClient)
            {
                // Refresh the co-op chest mode and cache this chest's revival mode.
                plugin.UpdateCoopChestMode();
                // The host creates the chest's state on first open so the postfix and later
                // replays can find it.
                int id = EnvironmentId(5, __instance);
                EnvironmentState s;
                if (!plugin.environmentStates.TryGetValue(id, out s))
                {
                    s = new EnvironmentState
                    {
                        id = id,
                        kind = 5,
                        position = __instance.transform.position,
                    };
                    plugin.environmentStates[id] = s;
                }
                // Revival applies only in co-op chest mode, and only to a normal chest that is not
                // glitched.
                s.chestRevival = plugin.coopChestMode &&
                    !__instance.IsGlitched && __instance.ChestIdentifier == Chest.SpecialChestIdentifier.NORMAL;
                return true;
            }
            // The client skips the native open and sends a kind-5 request with damage 1; the
            // host's published state later drives TryReplayChestOpen.
            plugin.SendEnvironmentRequest(__instance, 5, 1f);
            return false;
        }

        // After the host opens a chest, publish its opened state to the clients.
        public static void ChestOpenPostfix(Chest __instance, PlayerController __0)
        {
            // Runs only on the host, and only when the native open actually left the chest open.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || __instance == null ||
                !__instance.IsOpen) return;
            // NPC personal rewards are never published as a room-wide opening.
            if (IsNpcPersonalReward(__instance)) return;
            int id = EnvironmentId(5, __instance);
            // Ids of zero or below cannot be published, and a terminal carry source is never
            // reopened.
            if (id <= 0 || plugin.IsChestCarrySourceTerminal(id)) return;
            EnvironmentState s;
            if (!plugin.environmentStates.TryGetValue(id, out s))
            {
                s = new EnvironmentState
                {
                    id = id,
                    kind = 5,
                    position = __instance.transform.position
                };
                plugin.environmentStates[id] = s;
            }
            // Each publish bumps the revision. Zero is skipped on wrap because
            // IsTerminalEnvironmentRequest treats a zero revision as never published.
            s.revision++;
            if (s.revision == 0) s.revision = 1;
            // Keep the co-op open animation and the truth-chest flag for replays.
            s.coopChest = __instance.overrideOpenAnimName == "coop_chest_open";
            s.truthChest = __instance.IsTruthChest;
            plugin.PublishEnvironmentState(s, 3, 0);
            plugin.NotifyCustomChestOpenChanged(id, true);
            plugin.NotifyCompatChestReconnectOpenChanged(id, true);
        }

        /// <summary>
        /// Returns true when the source chest is gone or already handled, and false when it cannot
        /// be found yet or its removal throws, so that it is tried again.
        /// </summary>
        private bool TryReplayChestMimicTransformed(int id, Vector2 position)
        {
            // The mimic replaces the source chest once; a missing source is not resolved yet.
            if (completedMimicChestSources.Contains(id)) return true;
            if (IsChestCarrySourceTerminal(id)) return true;
            Chest chest = FindTruthChest(id) ?? FindChestCarrySource(id, position);
            if (chest == null) return false;
            try
            {
                // Frees the dungeon cells under the chest's collider so the tiles no longer count
                // as occupied. A failure here is ignored and does not stop the removal.
                if (chest.specRigidbody != null
                    && chest.specRigidbody.PrimaryPixelCollider != null
                    && GameManager.HasInstance
                    && GameManager.Instance != null
                    && GameManager.Instance.Dungeon != null
                    && GameManager.Instance.Dungeon.data != null)
                {
                    // Bounds are rounded to whole cells and both ends are inclusive. Example:
                    // bottom-left (10.4, 5.6) and top-right (11.6, 6.4) clear cells x 10 to 12 and
                    // y 6.
                    IntVector2 bottomLeft = chest.specRigidbody.UnitBottomLeft.ToIntVector2(VectorConversions.Round);
                    IntVector2 topRight = chest.specRigidbody.UnitTopRight.ToIntVector2(VectorConversions.Round);
                    for (int x = bottomLeft.x; x <= topRight.x; x++)
                    {
                        for (int y = bottomLeft.y; y <= topRight.y; y++)
                        {
                            if (GameManager.Instance.Dungeon.data.CheckInBoundsAndValid(x, y))
                                GameManager.Instance.Dungeon.data[x, y].isOccupied = false;
                        }
                    }
                }
            }
            catch (Exception) {}
            try
            {
                // The chest is marked picked up and deregistered from its room and the minimap
                // before it is destroyed. The id is recorded only after all of that succeeds.
                chest.pickedUp = true;
                RoomHandler chestRoom0 = chest.transform.position.GetAbsoluteRoom();
                if (chestRoom0 != null && chestRoom0.IsRegistered(chest))
                    chestRoom0.DeregisterInteractable(chest);
                chest.DeregisterChestOnMinimap();
                Destroy(chest.gameObject);
                completedMimicChestSources.Add(id);
            }
            catch (Exception) { return false; }
            return true;
        }

        /// <summary>
        /// Finds the single live native pedestal whose kind-24 id matches. Returns null when none
        /// matches or when two or more match.
        /// </summary>
        private RewardPedestal FindNativeRewardPedestal(int id)
        {
            if (id <= 0) return null;
            RewardPedestal[] pedestals = UnityEngine.Object.FindObjectsOfType<RewardPedestal>();
            RewardPedestal match = null;
            for (int i = 0; i < pedestals.Length; i++)
            {
                RewardPedestal candidate = pedestals[i];
                // Picked-up, NPC personal, replica and converted pedestals are never treated as
                // the native source.
                if (candidate == null || candidate.pickedUp || IsNpcPersonalReward(candidate) ||
                    IsReplicaOrConvertedPedestal(candidate) ||
                    EnvironmentId(24, candidate) != id) continue;
                if (match != null) return null; // never guess between colliding ids
                match = candidate;
            }
            return match;
        }

        /// <summary>
        /// Same flow as the chest mimic replay: clear the occupied cells, deregister, destroy and
        /// record the id. Returns false while the pedestal cannot be resolved or its removal
        /// throws.
        /// </summary>
        private bool TryReplayPedestalMimicTransformed(int id, Vector2 position)
        {
            // The mimic destroys the native pedestal source once.
            if (completedMimicPedestalSources.Contains(id)) return true;
            RewardPedestal pedestal = FindNativeRewardPedestal(id);
            if (pedestal == null) return false;
            try
            {
                if (pedestal.specRigidbody != null && pedestal.specRigidbody.PrimaryPixelCollider != null
                    && GameManager.HasInstance && GameManager.Instance != null
                    && GameManager.Instance.Dungeon != null && GameManager.Instance.Dungeon.data != null)
                {
                    IntVector2 bottomLeft = pedestal.specRigidbody.UnitBottomLeft.ToIntVector2(VectorConversions.Round);
                    IntVector2 topRight = pedestal.specRigidbody.UnitTopRight.ToIntVector2(VectorConversions.Round);
                    for (int x = bottomLeft.x; x <= topRight.x; x++)
                        for (int y = bottomLeft.y; y <= topRight.y; y++)
                            if (GameManager.Instance.Dungeon.data.CheckInBoundsAndValid(x, y))
                                GameManager.Instance.Dungeon.data[x, y].isOccupied = false;
                }
            }
            catch (Exception) {}
            try
            {
                pedestal.pickedUp = true;
                RoomHandler room = pedestal.transform.position.GetAbsoluteRoom();
                if (room != null && room.IsRegistered(pedestal))
                    room.DeregisterInteractable(pedestal);
                UnityEngine.Object.Destroy(pedestal.gameObject);
                completedMimicPedestalSources.Add(id);
            }
            catch (Exception) { return false; }
            return true;
        }

        // Replays the host's chest opening on the local chest: unlock, deregister,
        // play the open animation and sound or the revival exchange.
        private bool TryReplayChestOpen(int id, Vector2 position)
        {
            // A terminal carry source or a broken truth chest counts as already replayed and
            // returns true.
            if (IsChestCarrySourceTerminal(id)) return true;
            Chest chest = FindTruthChest(id) ?? FindChestCarrySource(id, position);
            if (chest == null) return false;
            if (chest.IsTruthChest)
            {
                // A broken truth chest is already resolved; otherwise unseal it first.
                if (chest.IsBroken) return true;
                // A truth chest is unsealed before the normal opening steps run on it.
                ApplyTruthChestUnseal(chest);
            }
            // An already open, picked-up chest returns true, so a repeated packet does nothing.
            if (chest.pickedUp && chest.IsOpen) return true;
            // While a co-op chest change is still running its routine, the replay reports not done
            // so that it is tried again later.
            if (ChangeCoopChest(chest, environmentStates[id].coopChest).routine != null) return false;
            try
            {
                chest.pickedUp = true;
                chest.IsOpen = true;
                // The host already accepted the opening, so the local lock is cleared too.
                ClearReplayChestLock(chest);
                RoomHandler chestRoom = chest.transform.position.GetAbsoluteRoom();
                if (chestRoom != null && chestRoom.IsRegistered(chest))
                    chestRoom.DeregisterInteractable(chest);
                // Turns off the breakable's temporary zero-hit-point state on the opened chest.
                MajorBreakable destruction = chest.GetComponent<MajorBreakable>();
                if (destruction != null)
                    destruction.usesTemporaryZeroHitPointsState = false;
                // Animation choice: the override name, else the normal open name, else a custom
                // visual when the chest is not a co-op chest.
                string animation = chest.overrideOpenAnimName;
                if (string.IsNullOrEmpty(animation)) animation = chest.openAnimName;
                string customAnimation;
                if (!environmentStates[id].coopChest && TryApplyCustomChestOpenVisual(
                        id, chest, out customAnimation))
                    animation = customAnimation;
                if (!string.IsNullOrEmpty(animation) && chest.spriteAnimator != null)
                    chest.spriteAnimator.Play(animation);
                // A revival chest runs the exchange coroutine instead of posting the plain open
                // sound.
                if (environmentStates[id].chestRevival)
                    chest.StartCoroutine(RunChestExchange(chest, true));
                else
                    AkSoundEngine.PostEvent("play_obj_chest_open_01", chest.gameObject);
                if (chest.ChestIdentifier == Chest.SpecialChestIdentifier.SECRET_RAINBOW)
                {
                    foreach (tk2dSpriteAnimator sub in chest.SubAnimators) sub.Play();
                }
                // Success is whatever IsOpen reads after the steps, not simply reaching the end of
                // the block.
                return chest.IsOpen;
            }
            catch (Exception ex)
            {
                LogBoth("Chest replay failed: " + ex.Message);
                return false;
            }
        }

        private static void ClearReplayChestLock(Chest chest)
        {
            if (chest == null) return;
            // A remote open packet means the host's chest has already been opened,
            // so the local lock is released and its unlock animation plays.
            if (chest.IsLocked) chest.IsLocked = false;
            if (chest.LockAnimator != null)
                chest.LockAnimator.PlayAndDestroyObject(chest.LockOpenAnim);
        }
        /// <summary>
        /// Replays a host hit-point value on a major breakable by applying only the difference.
        /// Example: local 30 and host 12 apply 18 damage, while local 10 and host 12 apply nothing
        /// and return true.
        /// </summary>
        private bool TryReplayMajorHitPoints(int id, Vector2 position, float hitPoints, UnityEngine.Component target = null)
        {
            // Applies the missing damage so local hit points match the host's value.
            // A chest that is spawning a boss reward is left alone.
            if (target == null) target = FindEnvironmentObject(id, 2, position, 0, false);
            if (target == null) return false;
            MajorBreakable major = (MajorBreakable)target;
            if (BossRewardChestSpawning(major.GetComponent<Chest>())) return false;
            if (major.IsDestroyed) return true;
            float damage = major.HitPoints - hitPoints;
            if (damage <= 0f) return true;
            try
            {
                // Set around ApplyDamage so the breakable prefixes let the native damage run
                // instead of sending new requests. The finally block resets it even when the call
                // throws.
                replayingEnvironment = true;
                major.ApplyDamage(damage, Vector2.zero, false, false, true);
                // Succeeds when the object broke or now sits at or below the host's value.
                return major.IsDestroyed || major.HitPoints <= hitPoints;
            }
            catch (Exception ex)
            {
                LogBoth("Major HP replay failed: " + ex.Message);
                return false;
            }
            finally
            {
                replayingEnvironment = false;
            }
        }

        /// <summary>
        /// On a client outside replay, a breakable hit becomes a kind-3 request and the native
        /// break is skipped until the host answers.
        /// </summary>
        public static bool BreakableObjectPrefix(BreakableObject __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient ||
                plugin.replayingEnvironment) return true;
            plugin.SendEnvironmentRequest(__instance, 3, 100000f);
            return false;
        }

        /// <summary>
        /// Builds and dispatches a generic request after checking the transport, the peer, a
        /// positive id, a finite position and a finite damage value. Any failed check returns
        /// without sending.
        /// </summary>
        private void SendEnvironmentRequest(UnityEngine.Component component, byte kind, float damage,
            Vector2 sourceDirection = default(Vector2), bool isSourceEnemy = false,
            bool isExplosion = false, bool forceDamageOverride = false)
        {
            if (component == null || !TransportReady || !HasManualPeer) return;
            int id = EnvironmentId(kind, component);
            if (id <= 0) return;
            Vector2 position = component.transform.position;
            if (!IsFinite(position.x) || !IsFinite(position.y) ||
                float.IsNaN(damage) || float.IsInfinity(damage)) return;
            // Transaction number zero is reserved. Example: a counter at uint.MaxValue wraps to 0
            // on increment and is incremented again to 1.
            uint txn = ++environmentRequestCounter;
            if (txn == 0) txn = ++environmentRequestCounter;
            byte[] packet = BuildEnvironmentRequestPacket(id, kind, damage, position, txn,
                sourceDirection, isSourceEnemy, isExplosion, forceDamageOverride);
            DispatchEnvironmentRequest(packet, id, txn);
        }
        /// <summary>
        /// Same checks and transaction numbering as the generic request, with the trap-specific
        /// packet.
        /// </summary>
        private void SendEnvironmentTrapRequest(UnityEngine.Component trap, byte direction = 0)
        {
            if (trap == null || !TransportReady || !HasManualPeer) return;
            int id = EnvironmentId(6, trap);
            if (id <= 0) return;
            Vector2 position = trap.transform.position;
            if (!IsFinite(position.x) || !IsFinite(position.y)) return;
            uint txn = ++environmentRequestCounter;
            if (txn == 0) txn = ++environmentRequestCounter;
            byte[] packet = BuildEnvironmentTrapRequestPacket(id, position, txn, direction);
            DispatchEnvironmentRequest(packet, id, txn);
        }
        /// <summary>
        /// Shares the common header layout: magic at 0, message 125 at 4, sender slot at 5, wire
        /// revision at 7, id at 8, transaction at 12, and position x and y at 16 and 20. Bytes 24
        /// and 25 are 6, and byte 26 carries a non-zero direction.
        /// </summary>
        private byte[] BuildEnvironmentTrapRequestPacket(int id, Vector2 position, uint txn, byte direction = 0)
        {
            byte[] packet = new byte[40];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 125;
            packet[5] = mySlot;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(id), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(txn), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(position.x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(position.y), 0, packet, 20, 4);
            packet[24] = 6;
            packet[25] = 6;
            if (direction != 0) packet[26] = direction;
            return packet;
        }
        /// <summary>
        /// Nothing is sent for an already flipped table or an invalid direction. The id comes from
        /// TableId, not EnvironmentId.
        /// </summary>
        private void SendEnvironmentFlipRequest(FlippableCover cover, byte direction, bool playerMicroBlank)
        {
            if (cover == null || cover.IsFlipped || !TransportReady || !HasManualPeer) return;
            if (!IsEnvironmentDirection(direction)) return;
            int id = TableId(cover);
            if (id <= 0) return;
            Vector2 position = cover.transform.position;
            if (!IsFinite(position.x) || !IsFinite(position.y)) return;
            uint txn = ++environmentRequestCounter;
            if (txn == 0) txn = ++environmentRequestCounter;
            byte[] packet = BuildEnvironmentFlipRequestPacket(id, direction, position, txn, playerMicroBlank);
            // Marks whether the table's native flipper is the primary player.
            packet[28] = ReferenceEquals(TableNativeFlipper.GetValue(cover),
                GameManager.Instance.PrimaryPlayer) ? (byte)1 : (byte)0;
            // Counted only after every check has passed, whether the packet is sent now or queued.
            environmentFlipRequests++;
            DispatchEnvironmentRequest(packet, id, txn);
        }
        /// <summary>
        /// Same header as the other requests. Byte 24 is 5 and byte 25 is 4, with the direction at
        /// 26 and the micro-blank flag at 27; the caller then sets byte 28.
        /// </summary>
        private byte[] BuildEnvironmentFlipRequestPacket(int id, byte direction, Vector2 position, uint txn,
            bool playerMicroBlank = false)
        {
            byte[] packet = new byte[40];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 125;
            packet[5] = mySlot;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(id), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(txn), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(position.x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(position.y), 0, packet, 20, 4);
            packet[24] = 5;
            packet[25] = 4;
            packet[26] = direction;
            packet[27] = playerMicroBlank ? (byte)1 : (byte)0;
            return packet;
        }
        /// <summary>
        /// True only for a 40-byte generic request of kind 1 to 3 whose object the host has already
        /// published as destroyed with a non-zero revision. Such requests can no longer change
        /// anything and are not sent.
        /// </summary>
        private bool IsTerminalEnvironmentRequest(byte[] packet)
        {
            if (packet == null || packet.Length != 40 ||
                packet[24] != 4) return false;
            byte kind = packet[25];
            if (kind < 1 || kind > 3) return false;
            EnvironmentState state;
            return environmentStates.TryGetValue(BitConverter.ToInt32(packet, 8), out state) &&
                state.kind == kind && state.destroyed && state.revision != 0;
        }
        /// <summary>
        /// Terminal requests are dropped before a token is spent. Otherwise the packet is sent and
        /// registered for retry, or queued when no token is free.
        /// </summary>
        private void DispatchEnvironmentRequest(byte[] packet, int id, uint txn)
        {
            if (IsTerminalEnvironmentRequest(packet))
            {
                EnvironmentLogThrottled("terminal-send-suppressed",
                    "Environment terminal suppress source=dispatch id=" + id + " txn=" + txn);
                return;
            }
            float now = Time.unscaledTime;
            RefillEnvironmentSendTokens(now);
            if (environmentSendTokens >= 1f)
            {
                environmentSendTokens--;
                SendWorldPacket(packet, manualPeer);
                RegisterEnvironmentRequest(packet, id, txn, now);
            }
            else if (pendingEnvironmentSends.Count < 256)
            {
                pendingEnvironmentSends.Add(packet);
                environmentSendsPaced++;
            }
        }
        /// <summary>
        /// Adds 20 tokens per elapsed second, capped at 4. The first call only stamps the time.
        /// Example: 0.5 tokens with 0.1 s elapsed become 2.5; 3.8 tokens with 1 s elapsed become 4.
        /// </summary>
        private void RefillEnvironmentSendTokens(float now)
        {
            if (environmentSendTokenAt <= 0f) environmentSendTokenAt = now;
            float elapsed = Mathf.Max(0f, now - environmentSendTokenAt);
            environmentSendTokenAt = now;
            environmentSendTokens = Mathf.Min(4f, environmentSendTokens + elapsed * 20f);
        }
        /// <summary>
        /// Tracks a sent packet by transaction number: the first retry is due 0.35 s after sending,
        /// and the attempt count starts at 1.
        /// </summary>
        private void RegisterEnvironmentRequest(byte[] packet, int id, uint txn, float now)
        {
            ClientEnvironmentRequest c = new ClientEnvironmentRequest();
            c.packet = packet;
            c.id = id;
            c.txn = txn;
            c.firstSentAt = now;
            c.nextRetryAt = now + 0.35f;
            c.attempts = 1;
            pendingEnvironmentRequests[txn] = c;
        }
        /// <summary>
        /// Client-only queue drain. With a non-zero kind filter, packets of other kinds are skipped
        /// and stay queued.
        /// </summary>
        private void TickEnvironmentSends(byte onlyKind = 0)
        {
            if (!IsClient || pendingEnvironmentSends.Count == 0) return;
            float now = Time.unscaledTime;
            RefillEnvironmentSendTokens(now);
            int index = 0;
            while (environmentSendTokens >= 1f && index < pendingEnvironmentSends.Count)
            {
                byte[] packet = pendingEnvironmentSends[index];
                if (onlyKind != 0 && packet[25] != onlyKind) { index++; continue; }
                // Terminal packets are removed without spending a token; the index is left alone
                // because RemoveAt already shifted the next packet into place.
                if (IsTerminalEnvironmentRequest(packet))
                {
                    pendingEnvironmentSends.RemoveAt(index);
                    EnvironmentLogThrottled("terminal-send-suppressed",
                        "Environment terminal suppress source=dequeue id=" +
                        BitConverter.ToInt32(packet, 8) + " txn=" + BitConverter.ToUInt32(packet, 12));
                    continue;
                }
                // The token is spent before the send, so a send that fails still uses up the
                // budget. Its packet stays queued and the loop moves past it.
                environmentSendTokens--;
                if (!TrySendQueuedEnvironmentRequest(packet)) { index++; continue; }
                pendingEnvironmentSends.RemoveAt(index);
                RegisterEnvironmentRequest(packet, BitConverter.ToInt32(packet, 8),
                    BitConverter.ToUInt32(packet, 12), now);
            }
        }

        /// <summary>
        /// The generic request puts the damage at 28. For kind 2 only, byte 27 holds flags (enemy
        /// source 1, explosion 2, forced override 4) and bytes 32 to 39 hold the source direction.
        /// </summary>
        private byte[] BuildEnvironmentRequestPacket(int id, byte kind, float damage, Vector2 position, uint txn,
            Vector2 sourceDirection = default(Vector2), bool isSourceEnemy = false,
            bool isExplosion = false, bool forceDamageOverride = false)
        {
            byte[] packet = new byte[40];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 125;
            packet[5] = mySlot;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(id), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(txn), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(position.x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(position.y), 0, packet, 20, 4);
            packet[24] = 4;
            packet[25] = kind;
            if (kind == 2)
            {
                packet[27] = (byte)((isSourceEnemy ? 1 : 0) |
                    (isExplosion ? 2 : 0) | (forceDamageOverride ? 4 : 0));
                Array.Copy(BitConverter.GetBytes(sourceDirection.x), 0, packet, 32, 4);
                Array.Copy(BitConverter.GetBytes(sourceDirection.y), 0, packet, 36, 4);
            }
            Array.Copy(BitConverter.GetBytes(damage), 0, packet, 28, 4);
            return packet;
        }

        private void QueueEnvironmentRequestForTest(int id, byte kind, float damage, Vector2 position)
        {
            QueueEnvironmentRequestForTest(id, kind, damage, position, 0u);
        }

        /// <summary>
        /// Registers a request as if it had been sent, without touching the transport or the token
        /// bucket. An explicit transaction number above the counter raises the counter so later
        /// numbers do not collide with it.
        /// </summary>
        private void QueueEnvironmentRequestForTest(int id, byte kind, float damage, Vector2 position, uint txn)
        {
            if (txn == 0)
            {
                txn = ++environmentRequestCounter;
                if (txn == 0) txn = ++environmentRequestCounter;
            }
            else if (txn > environmentRequestCounter)
            {
                environmentRequestCounter = txn;
            }
            byte[] packet = BuildEnvironmentRequestPacket(id, kind, damage, position, txn);
            ClientEnvironmentRequest c = new ClientEnvironmentRequest();
            c.packet = packet;
            c.id = id;
            c.txn = txn;
            c.firstSentAt = Time.unscaledTime;
            c.nextRetryAt = Time.unscaledTime + 0.35f;
            c.attempts = 1;
            pendingEnvironmentRequests[txn] = c;
        }

        /// <summary>
        /// Acknowledgements carry the status at byte 6 and the transaction number at 8. Status 4
        /// and values outside 1 to 4 leave the pending request untouched.
        /// </summary>
        private void HandleEnvironmentAck(byte[] packet)
        {
            if (!IsClient || packet.Length < 40 ||
                packet[7] != WireRevision) return;
            uint txn = BitConverter.ToUInt32(packet, 8);
            byte status = packet[6];
            if (status < 1 || status > 4) return;
            if (status == 4)
            {
                return;
            }
            ClientEnvironmentRequest oldRequest;
            if (!pendingEnvironmentRequests.TryGetValue(txn, out oldRequest)) return;
            // The request is removed before its escrow, shotgun and NPC variant follow-ups run, so
            // a duplicate acknowledgement finds nothing and returns.
            pendingEnvironmentRequests.Remove(txn);
            SettleChestKey(txn, status);
            if (oldRequest.packet[25] == 18)
                CompleteBigShotgun(txn, status);
            if (IsNpcPersonalVariantPacket(oldRequest.packet)) CompleteNpcPersonalVariant(txn, status);
            if (status == 1 || status == 2)
            {
                environmentRequestAcks++;
            }
            else
            {
                environmentRequestUnknown++;
                EnvironmentLogThrottled("unknown",
                    "Environment request for unknown id=" + oldRequest.id +
                    " was rejected by the host (txn=" + txn + ")");
            }
        }

        /// <summary>
        /// The status parameter filters on byte 24 of each packet; zero matches every sent request,
        /// but only terminal queued ones.
        /// </summary>
        private void ClearPendingEnvironmentRequestsForObject(int id, byte status = 0)
        {
            // Drops sent and queued requests for this object once the host has settled it.
            // NPC variant, shotgun and chest-key escrow requests are kept.
            List<uint> remove = null;
            // Keys are collected first and removed after the loop, because a dictionary cannot be
            // changed while it is being enumerated.
            foreach (KeyValuePair<uint, ClientEnvironmentRequest> item in pendingEnvironmentRequests)
            {
                if (item.Value.id != id || IsNpcPersonalVariantPacket(item.Value.packet)) continue;
                if (item.Value.packet[25] == 18) continue;
                if (HasChestKeyEscrow(item.Key)) continue; // an accepted chest key owns its refund
                if (status != 0 && item.Value.packet[24] != status) continue;
                if (remove == null) remove = new List<uint>();
                remove.Add(item.Key);
            }
            int queued = 0;
            // The queue is walked backwards so removals do not skip entries.
            for (int i = pendingEnvironmentSends.Count - 1; i >= 0; i--)
            {
                byte[] p = pendingEnvironmentSends[i];
                if (BitConverter.ToInt32(p, 8) != id || p[25] == 18 ||
                    HasChestKeyEscrow(BitConverter.ToUInt32(p, 12))) continue;
                bool match = status != 0 ? p[24] == status : IsTerminalEnvironmentRequest(p);
                if (!match) continue;
                pendingEnvironmentSends.RemoveAt(i);
                queued++;
            }
            if (remove != null)
                for (int i = 0; i < remove.Count; i++) pendingEnvironmentRequests.Remove(remove[i]);
            if (queued > 0) EnvironmentLogThrottled("terminal-queue-cleared",
                "Environment terminal clear id=" + id + " queued=" + queued + " sent=" +
                (remove == null ? 0 : remove.Count));
        }

        /// <summary>
        /// Returns 2 once 5 s have passed since the first send, 1 when the retry time has come, and
        /// 0 otherwise. Example: first send at 10.0 with retry at 10.35 gives 1 at 10.4 and 2 at
        /// 15.0.
        /// </summary>
        private static int ClassifyEnvironmentRequest(float now, float firstSentAt, float nextRetryAt)
        {
            if (now - firstSentAt >= 5f) return 2;
            if (now >= nextRetryAt) return 1;
            return 0;
        }

        /// <summary>
        /// A second start for the same table keeps the existing attempt count and start time.
        /// </summary>
        private void EnvironmentTableFlipEpisodeStart(int id)
        {
            if (pendingTableFlipAttempts.ContainsKey(id)) return;
            pendingTableFlipAttempts[id] = 1;
            pendingTableFlipFirstAt[id] = Time.unscaledTime;
        }

        /// <summary>
        /// Needs both at least 8 attempts and 2 seconds since the episode started; a table with no
        /// recorded episode is never exhausted.
        /// </summary>
        private bool EnvironmentTableFlipEpisodeExhausted(int id)
        {
            int attempts;
            if (!pendingTableFlipAttempts.TryGetValue(id, out attempts)) return false;
            float first;
            if (!pendingTableFlipFirstAt.TryGetValue(id, out first)) return false;
            if (attempts < 8) return false;
            return Time.unscaledTime - first >= 2f;
        }

        /// <summary>
        /// Also drops the table's retry time, so the next flip starts a fresh episode.
        /// </summary>
        private void EnvironmentTableFlipEpisodeClear(int id)
        {
            pendingTableFlipAttempts.Remove(id);
            pendingTableFlipFirstAt.Remove(id);
            pendingTableFlipRetryAt.Remove(id);
        }

        /// <summary>
        /// Each call retries at most budget entries and visits each snapshot entry at most once,
        /// resuming at the stored cursor.
        /// </summary>
        private void DrainPendingEnvironmentObjects(int budget)
        {
            // Copy the small unresolved set before replay so successful removal and
            // restored object inspection do not mutate the enumerated dictionary.
            pendingEnvironmentScratch.Clear();
            foreach (KeyValuePair<int, byte[]> pair in pendingEnvironmentStates)
                pendingEnvironmentScratch.Add(pair);
            int count = pendingEnvironmentScratch.Count;
            // Example: 5 entries, cursor 3 and budget 3 visit entries 3, 4 and 0, leaving the
            // cursor at 1 for the next call.
            for (int scanned = 0; scanned++ < count && budget > 0;)
            {
                if (pendingEnvironmentCursor >= count) pendingEnvironmentCursor = 0;
                KeyValuePair<int, byte[]> pair = pendingEnvironmentScratch[pendingEnvironmentCursor++];
                budget--;
                byte[] packet = pair.Value;
                // Packets with type 2 and kind 4 spawn a folding table from the stored state, and
                // packets of type 1 are replayed. Any other packet stays pending.
                bool resolved = packet[24] == 2 && packet[25] == 4
                    ? TrySpawnFoldingTable(environmentStates[pair.Key])
                    : packet[24] == 1 && TryReplayEnvironmentState(packet, null, false);
                if (resolved) pendingEnvironmentStates.Remove(pair.Key);
            }
            pendingEnvironmentScratch.Clear();
        }
    }
}
