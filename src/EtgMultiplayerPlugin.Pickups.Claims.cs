/*
 * Networks ground pickups so that one host decides who gets each item. When the host tracks a
 * pickup, it gets a positive net id and is indexed both by that id and by its Unity instance id.
 * Pickups that belong to another participant are hidden on this machine. A native pickup attempt
 * runs through EquipmentPickupPrefix and FilterEquipmentPickup. The host commits its own grabs
 * directly, while a client sends a claim (type 82). The host checks reach and ownership in
 * HandlePickupClaim, then either rejects (type 87) or stores a PickupOutcome and broadcasts it
 * (type 83). Stored outcomes count against a shared 1024-entry budget, and acknowledged outcomes
 * are evicted to make room.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Upper bound for the encoded state plus its optional 8-byte catalog footer, enforced both
        /// when building and when reading packets.
        /// </summary>
        private const int MaxPickupStateBytes = 900;
        /// <summary>
        /// Set when an eviction pass finds no fully acknowledged outcome, so later capacity checks
        /// fail fast instead of rescanning. Every newly stored outcome clears it.
        /// </summary>
        private bool pickupOutcomeCapacityBlocked;
        private void RegisterOwnedHostPickup(int pickupObjectId, PickupObject pickup, Guid owner,
                                             RainbowLootGroup rainbowGroup = null)
        {
            // Already-tracked objects are ignored, so registering twice never allocates a second
            // net id.
            if (pickup == null || netPickupsByObject.ContainsKey(pickup.GetInstanceID())
                || !HasHostPickupCapacity()) return;
            var state = CapturePickupState(pickup);
            if (state == null) return;
            var entry = new NetPickup { netId = nextPickupNetId++, pickupObjectId = pickupObjectId,
                pickup = pickup, debris = pickup.GetComponentInParent<DebrisObject>(), state = state,
                owner = owner, rainbowGroup = rainbowGroup,
                position = pickup.transform.position };
            // The id counter is post-incremented, so a value of zero or less means it has wrapped
            // past int.MaxValue.
            if (entry.netId <= 0) throw new InvalidOperationException("Pickup identity exhausted.");
            TrackPickup(entry);
            PublishPickupDefinition(entry);
            LogBoth("Ground pickup " + entry.netId + " owner=" + owner + " id=" + pickupObjectId
                + " ammo=" + state.ammo + " at " + entry.position);
        }
        /// <summary>
        /// Every tracked pickup is reachable both by net id and by ground instance id.
        /// UnregisterPickup must undo both entries.
        /// </summary>
        private void TrackPickup(NetPickup entry)
        {
            netPickupsById[entry.netId] = entry;
            entry.groundObjectId = entry.pickup.GetInstanceID();
            netPickupsByObject[entry.groundObjectId] = entry;
            // A re-tracked object stops being retired; otherwise FilterEquipmentPickup would keep
            // refusing it.
            retiredPickupObjects.Remove(entry.groundObjectId);
            entry.pickup.IgnoredByRat = true;
            entry.pickup.ClearIgnoredByRatFlagOnPickup = true;
            // Loot owned by another participant stays indexed but is hidden locally, so only its
            // owner can see and touch it. An empty owner means shared loot, which stays visible.
            if (entry.owner != Guid.Empty && entry.owner != participantId)
            {
                AlignSharedPickup(entry);
                DetachPickupInteraction(entry.pickup);
                (entry.debris != null ? entry.debris.gameObject : entry.pickup.gameObject).SetActive(false);
            }
        }
        /// <summary>
        /// Layout: magic at 0, type at 4, revision at 7, id at 8, position x/y at 12 and 16, state
        /// length at 20, slot at 22, byte 23 left zero, winner Guid at 24 to 39, and state from 40
        /// on. For example, a 100-byte encoding with the footer bit gives stateLength 108 and a
        /// 148-byte packet. Returns null when there is no wire map, the encoding fails or the state
        /// exceeds 900 bytes.
        /// </summary>
        private static byte[] BuildPickupMessage(byte type, int id, PickupState state, Vector2 position,
                                                 Guid winner, byte slot)
        {
            if (Instance == null || Instance.pickupWireMap == null) return null;
            byte[] w = EncodePickupStateCore(state, Instance.pickupWireMap, null, -1);
            if (w == null) return null;
            // Bit 7 of the fourth encoded byte marks that a catalog stamp follows the state.
            // ReadPickupMessage reads it back at packet[43].
            bool footer = (w[3] & 0x80) != 0;
            int stateLength = w.Length + (footer ? 8 : 0);
            if (stateLength > MaxPickupStateBytes) return null;
            byte[] b = new byte[40 + stateLength];
            Array.Copy(BitConverter.GetBytes(Magic), 0, b, 0, 4);
            b[4] = type; b[7] = (byte)WireRevision;
            Array.Copy(BitConverter.GetBytes(id), 0, b, 8, 4);
            Array.Copy(BitConverter.GetBytes(position.x), 0, b, 12, 4);
            Array.Copy(BitConverter.GetBytes(position.y), 0, b, 16, 4);
            Array.Copy(BitConverter.GetBytes((ushort)stateLength), 0, b, 20, 2);
            b[22] = slot; Array.Copy(winner.ToByteArray(), 0, b, 24, 16);
            Array.Copy(w, 0, b, 40, w.Length);
            if (footer)
            {
                ulong catalog = Instance.pickupWireMap.CatalogStamp;
                // The stamp is written least-significant byte first.
                for (int i = 0; i < 8; i++) b[40 + w.Length + i] = (byte)(catalog >> (8 * i));
            }
            return b;
        }
        private static bool IsCompletePickupStatePacket(byte[] packet)
        {
            // 71 is the 40-byte header plus the 31-byte minimum state that ReadPickupMessage
            // accepts.
            if (packet.Length < 71 || packet[7] != WireRevision) return false;
            // Byte 23 must be zero unless the type is 81, or the type is 83 with slot 255 and byte
            // 23 set to 1.
            if (packet[4] != 81 && packet[23] != 0
                && !(packet[4] == 83 && packet[22] == 255 && packet[23] == 1))
                return false;
            if (BitConverter.ToUInt16(packet, 20) > MaxPickupStateBytes) return false;
            // The length must match exactly, so truncated or padded packets are refused.
            return packet.Length == 40 + BitConverter.ToUInt16(packet, 20);
        }
        private static PickupState ReadPickupMessage(byte[] packet, out int id, out Vector2 position)
        {
            id = BitConverter.ToInt32(packet, 8);
            position = new Vector2(BitConverter.ToSingle(packet, 12), BitConverter.ToSingle(packet, 16));
            // Rejects non-positive ids, NaN or infinite coordinates, and the same byte-23
            // combinations that IsCompletePickupStatePacket refuses.
            if (id <= 0 || !IsFinite(position.x) || !IsFinite(position.y)
                || (packet[4] != 81 && packet[23] != 0
                    && !(packet[4] == 83 && packet[22] == 255 && packet[23] == 1)))
                return null;
            if (Instance == null || Instance.pickupWireMap == null) return null;
            int wireLength = BitConverter.ToUInt16(packet, 20);
            if (wireLength < 31 || wireLength > MaxPickupStateBytes || wireLength > packet.Length - 40)
                return null;
            if ((packet[43] & 128) != 0)
            {
                // Strips the footer, then requires the remaining state to still hold 31 bytes and
                // the stamp to equal this machine's catalog. A mismatched catalog yields null
                // rather than a misdecoded item.
                wireLength -= 8;
                if (wireLength < 31
                    || BitConverter.ToUInt64(packet, 40 + wireLength)
                        != Instance.pickupWireMap.CatalogStamp)
                    return null;
            }
            return DecodePickupStateCore(packet, 40, wireLength, Instance.pickupWireMap, false);
        }
        /// <summary>
        /// Builds a bare control packet whose only payload is the net id at offset 8. Claims (82)
        /// and rejections (87) use this form.
        /// </summary>
        private static byte[] BuildPickupControl(byte type, int id)
        {
            byte[] packet = BuildPacket(type, 0, Vector3.zero, 0, 0, 0);
            Array.Copy(BitConverter.GetBytes(id), 0, packet, 8, 4);
            return packet;
        }
        /// <summary>
        /// Harmony-style prefix, where returning true lets the game's own pickup run and false
        /// suppresses it. Outside a session, or while ArkController resets players, the game runs
        /// unchanged.
        /// </summary>
        public static bool EquipmentPickupPrefix(PickupObject __instance, PlayerController __0)
        { EtgMultiplayerPlugin instance = Instance;
          if (instance == null || !instance.sessionStarted) return true;
          if (ArkController.IsResettingPlayers) return true;
          try {
              // During a grant being applied, the pickup is allowed by default unless
              // AuthorizeNpcNestedPickup clears the flag.
              if (instance.applyingPickupGrant) {
                  bool authorized = true;
                  instance.AuthorizeNpcNestedPickup(__instance, __0, ref authorized);
                  return authorized;
              }
              return instance.RecordNpcPickupDecision(__instance,
                  instance.FilterEquipmentPickup(__instance, __0));
          }
          catch (Exception ex) { instance.LogBoth("Pickup arbitration failed closed: " + ex);
              return instance.RecordNpcPickupDecision(__instance, false); } }
        /// <summary>
        /// Returns true only when the game may perform the pickup natively. Tracked loot always
        /// returns false, because the host commits it or a client claims it instead.
        /// </summary>
        private bool FilterEquipmentPickup(PickupObject pickup, PlayerController player)
        { if (pickup == null || pickup.IsBeingSold || ClientRecoveryBlocked || CheckpointLocalBlocked)
          { var denied = pickup as CurrencyPickup;
            // A refused coin has its pickup latch reset so it can be tried again later.
            if (denied != null) ResetCoinPickupLatch(denied);
            return false; }
          NpcPersonalRewardSource personal = NpcPersonalSource(pickup);
          // Personal NPC rewards with no network owner belong to one local player alone.
          if (personal != null && personal.owner == Guid.Empty) {
              return personal.player == player && CanUseLocalNpc(player); }
          bool sharedBlocked = false;
          NpcRewardPickupGate(pickup, ref sharedBlocked);
          if (sharedBlocked) return false;
          bool authorizedBlocked = false;
          FilterAuthorizedNpcPickup(pickup, player, ref authorizedBlocked);
          if (authorizedBlocked) return false;
          // Currency is never networked here once it passes the NPC gates.
          if (pickup is CurrencyPickup) return true;
          NPCCellKeyItem cellKey = pickup as NPCCellKeyItem;
          if (cellKey != null && cellKey.IsBeingDestroyed) return false;
          int id = pickup.GetInstanceID();
          // Objects awaiting a local drop, already retired, or held in a drop escrow cannot be
          // picked up.
          if (pendingLocalDrops.ContainsKey(id) || retiredPickupObjects.Contains(id)) return false;
          foreach (var escrow in pendingDrops.Values)
              if (escrow.escrow.pickup == pickup) return false;
          NetPickup entry; if (!netPickupsByObject.TryGetValue(id, out entry)) {
              if (!IsClient && IsPendingPersonalLoot(pickup)) return false;
              RoomHandler room = GameManager.HasInstance
                  && GameManager.Instance.Dungeon != null
                  && GameManager.Instance.Dungeon.data != null
                  ? pickup.transform.position.GetAbsoluteRoom() : null;
              bool secretOpened = IsOpenedSecretRoom(room);
              // Untracked items are ordinary local loot unless they are cell keys or lie in an
              // opened secret room.
              if (!(pickup is NPCCellKeyItem) && !secretOpened) return true;
              if (IsClient) return false;
              // The host registers such an item as personal world loot on the spot, then retries
              // the lookup. If registration is refused, for example by the capacity limit, the
              // pickup is denied.
              RegisterPersonalWorldLoot(pickup, CapturePickupState(pickup), false, null);
              if (!netPickupsByObject.TryGetValue(id, out entry)) return false; }
          if (entry.owner != Guid.Empty && entry.owner != participantId) return false;
          // Only the living, non-ghost primary player can act, and not while downed, while
          // settlement is pending or final, or once the entry is claimed.
          if (player == null || player != GameManager.Instance.PrimaryPlayer
              || player.healthHaver.IsDead || localDowned || settlementPending
              || settlementFinalized || player.IsGhost || entry.claimed) return false;
          if (entry.state.kind == 4 && !CanCollectWorldConsumable(pickup, player)) return false;
          // The host wins its own pickups immediately as slot 0, but only if
          // TryAcquireSharedPickup succeeds.
          if (!IsClient) { if (TryAcquireSharedPickup(entry.state, pickup, player))
                CommitHostPickup(entry, 0);
              return false; }
          // A client sends one claim per entry until the host answers. Slot 0 means no assigned
          // slot yet, so nothing is sent.
          if (!entry.pendingClaim && mySlot > 0) { entry.pendingClaim = true; SendPickupClaim(entry); }
          return false; }
        private void SendPickupClaim(NetPickup entry)
        { if (!entry.claimLogged) { entry.claimLogged = true;
              LogBoth("PICKUP-CLAIM net=" + entry.netId + " item=" + entry.pickupObjectId +
                  " floor=" + myFloor);
              TracePedestalClaim(IsClient ? mySlot : (byte)0, entry, "request"); }
          entry.claimSentAt = Time.unscaledTime;
          byte[] packet = BuildPickupControl(82, entry.netId);
          // Cell keys carry the client's current key position in bytes 12 to 19, because the host
          // may adopt that position for the owner.
          if (entry.pickup is NPCCellKeyItem)
          { Vector2 key = entry.pickup.transform.position;
            Array.Copy(BitConverter.GetBytes(key.x), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(key.y), 0, packet, 16, 4); }
          SendWorldPacket(packet, manualPeer); }
        /// <summary>
        /// Host-side reach test for a claim from the given slot. The peer must be known, on the
        /// host's floor, and heard from within the last 1.5 seconds.
        /// </summary>
        private bool ClaimIsInReach(int slot, NetPickup entry)
        { if (entry.pedestalVariant != 0) return PedestalClaimInReach(slot, entry);
          Peer peer;
          if (entry.pickup == null || entry.pickup.IsBeingSold
              || !remotePlayers.TryGetValue(slot, out peer) || !peer.hasPos
              || peer.floor != hostFloorCounter || Time.unscaledTime - peer.lastPacketTime > 1.5f)
              return false;
          PlayerVitals vitals; Vector2 offset = Vector2.zero;
          if (playerVitals.TryGetValue(slot, out vitals)) {
              // Bit 1 of the vitals flags makes every claim from that slot fail.
              if ((vitals.flags & 1) != 0) return false;
              offset = vitals.hitboxOffset; }
          // The hitbox-adjusted distance must be at most 3 units, since 9 is compared against the
          // squared length. An offset of 2 and 2 gives 8, which passes; 3 and 1 gives 10, which
          // fails.
          if (((Vector2)peer.netPos + offset - (Vector2)entry.pickup.transform.position).sqrMagnitude <= 9.0f)
              return true;
          KeyBulletPickup rescuedKey = entry.pickup as KeyBulletPickup;
          bool remoteRescueKey = rescuedKey != null && rescuedKey.IsRatKey && entry.owner != Guid.Empty
              && entry.owner == ParticipantForSlot(slot);
          // Beyond that range, only cell keys or rat keys owned by the claimant get a further
          // chance, and they pass only when both positions resolve to rooms that differ.
          if (!(entry.pickup is NPCCellKeyItem) && !remoteRescueKey) return false;
          RoomHandler pickupRoom = entry.pickup.transform.position.GetAbsoluteRoom();
          RoomHandler playerRoom = peer.netPos.GetAbsoluteRoom();
          return pickupRoom != null && playerRoom != null && pickupRoom != playerRoom; }
        private void HandlePickupClaim(byte[] packet, PeerHandle source)
        { Peer peer;
          // Claims are served only by the host, and only from peers that hold a slot.
          if (!hosting || IsClient || !peers.TryGetValue(source, out peer)
              || peer.assignedSlot <= 0) return;
          int id = BitConverter.ToInt32(packet, 8);
          PickupOutcome outcome;
          // A claim for an already decided pickup gets the stored outcome resent. Repeated or late
          // claims therefore see the same result, and nothing is committed twice.
          if (pickupOutcomes.TryGetValue(id, out outcome))
          { SendPickupOutcomePacket(outcome.packet, peer); return; }
          NetPickup entry;
          if (!netPickupsById.TryGetValue(id, out entry) || entry.claimed) return;
          if (entry.pickup is NPCCellKeyItem && entry.owner == peer.participantId)
          { Vector2 claimedPosition = new Vector2(BitConverter.ToSingle(packet, 12),
                BitConverter.ToSingle(packet, 16));
            if (!IsFinite(claimedPosition.x) || !IsFinite(claimedPosition.y)) return;
            // The owner's reported key position replaces the host's copy before the reach test
            // runs.
            entry.position = claimedPosition; AlignSharedPickup(entry); }
          if ((entry.owner != Guid.Empty && entry.owner != peer.participantId)
              || !ClaimIsInReach(peer.assignedSlot, entry))
          { if (!entry.rejectLogged) { entry.rejectLogged = true;
                LogBoth("PICKUP-REJECT net=" + entry.netId + " item=" + entry.pickupObjectId +
                    " slot=" + peer.assignedSlot + " reason=" + (entry.owner != Guid.Empty &&
                    entry.owner != peer.participantId ? "owner" : "reach-or-stale"));
                TracePedestalClaim(peer.assignedSlot, entry, "reject"); }
              SendWorldPacket(BuildPickupControl(87, id), source); return; }
          CommitHostPickup(entry, (byte)peer.assignedSlot); }
        /// <summary>
        /// Decides a pickup for a slot, where 0 is the host. Repeat calls for the same entry do
        /// nothing. If the packet cannot be built, the entry stays unclaimed and can be committed
        /// later.
        /// </summary>
        private void CommitHostPickup(NetPickup entry, byte slot)
        { if (entry.claimed || pickupOutcomes.ContainsKey(entry.netId)) return;
          PickupOutcome outcome = new PickupOutcome { state = entry.state, slot = slot,
              winner = slot <= 3 ? ParticipantForSlot(slot) : Guid.Empty };
          outcome.packet = BuildPickupMessage(83, entry.netId, entry.state,
              entry.position, outcome.winner, slot);
          if (outcome.packet == null) return;
          // Beneficiaries are everyone expected to acknowledge: this machine, every slotted
          // participant, and peers heard from within 8 units of lastRx. The outcome stays
          // non-evictable until all of them except this machine have acknowledged.
          entry.claimed = true; if (participantId != Guid.Empty)
              outcome.beneficiaries.Add(participantId);
          foreach (Peer other in participants.Values)
              if (other.assignedSlot > 0 && other.participantId != Guid.Empty)
                  outcome.beneficiaries.Add(other.participantId);
          foreach (Peer other in peers.Values)
              if (other.assignedSlot > 0 && other.lastRx < 8.0f && other.participantId != Guid.Empty)
                  outcome.beneficiaries.Add(other.participantId);
          pickupOutcomes[entry.netId] = outcome; pickupOutcomeCapacityBlocked = false;
          // When the host itself wins, its pending acquisition record for this state is dropped.
          if (slot == 0) pickupAcquisitions.Remove(entry.state);
          CommitNpcRewardPickup(entry.pickup);
          // When the host wins, the ground object is kept because the local game is collecting it.
          // Otherwise it is destroyed here.
          UnregisterPickup(entry, slot == 0);
          foreach (Peer peer in peers.Values)
              if (peer.assignedSlot > 0 && peer.lastRx < 8.0f)
                  SendPickupOutcomePacket(outcome.packet, peer);
          if (slot <= 3) CommitRainbowChoice(entry);
          LogBoth("Pickup committed " + entry.netId + " winner=" + slot
              + " item=" + entry.pickupObjectId + " floor=" + hostFloorCounter); }
        /// <summary>
        /// Grants an item straight from a prefab to a remote slot 1 to 3 without any ground entry.
        /// Only an outcome is stored and broadcast, under a fresh net id.
        /// </summary>
        private bool CommitDirectHostPickup(PickupObject prefab, byte slot, Vector2 position)
        { if (IsClient || prefab == null || slot == 0 || slot > 3) return false;
          Guid winner = ParticipantForSlot(slot);
          if (winner == Guid.Empty || !HasHostPickupCapacity()) return false;
          PickupState captured = CapturePickupState(prefab); if (captured == null) return false;
          PickupState info = captured.CopyForAcquisition();
          int id = nextPickupNetId++;
          byte[] packet = BuildPickupMessage(83, id, info, position, winner, slot);
          if (packet == null) return false;
          PickupOutcome outcome = new PickupOutcome { state = info, slot = slot, winner = winner, packet = packet };
          if (participantId != Guid.Empty) outcome.beneficiaries.Add(participantId);
          foreach (Peer other in participants.Values)
              if (other.assignedSlot > 0 && other.participantId != Guid.Empty)
                  outcome.beneficiaries.Add(other.participantId);
          foreach (Peer other in peers.Values)
              if (other.assignedSlot > 0 && other.lastRx < 8 && other.participantId != Guid.Empty)
                  outcome.beneficiaries.Add(other.participantId);
          // The winner is added explicitly, so the outcome waits for its acknowledgement even if
          // that peer is absent from both maps.
          outcome.beneficiaries.Add(winner); pickupOutcomes[id] = outcome;
          pickupOutcomeCapacityBlocked = false;
          RecordHostPickupCommittedBossRush(slot, info);
          foreach (Peer peer in peers.Values)
              if (peer.assignedSlot > 0 && peer.lastRx < 8) SendPickupOutcomePacket(outcome.packet, peer);
          LogBoth("Pickup direct-granted " + id + " winner=" + slot + " item=" + info.pickupId
              + " floor=" + hostFloorCounter); return true; }
        /// <summary>
        /// Clients never limit themselves. The host allows at most 512 live ground entries, and at
        /// most 1024 ground entries plus stored outcomes. For example, 500 entries and 524 outcomes
        /// with needed 1 totals 1025, so one outcome must be evicted.
        /// </summary>
        private bool HasHostPickupCapacity(int needed = 1)
        { if (IsClient) return true; if (needed < 1) needed = 1;
          if (netPickupsById.Count >= 512) return false;
          if (netPickupsById.Count + pickupOutcomes.Count + needed <= 1024)
              return true;
          if (pickupOutcomeCapacityBlocked) return false;
          while (netPickupsById.Count + pickupOutcomes.Count + needed > 1024)
          { int victim = 0; foreach (var entry in pickupOutcomes)
            { bool finished = true;
              foreach (Guid id in entry.Value.beneficiaries)
                  if (id != participantId && !entry.Value.acknowledged.Contains(id))
                      { finished = false; break; }
              if (finished) { victim = entry.Key; break; } }
            if (victim == 0 || !pickupOutcomes.Remove(victim))
                { pickupOutcomeCapacityBlocked = true; return false; } }
          return true; }
        /// <summary>
        /// Removes the pickup from every interactable registry so the player can no longer interact
        /// with it.
        /// </summary>
        private static void DetachPickupInteraction(PickupObject pickup)
        { IPlayerInteractable interactable = pickup as IPlayerInteractable;
          if (interactable == null) return;
          RoomHandler.unassignedInteractableObjects.Remove(interactable);
          GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
          if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return;
          // Tries the room at the rounded position first. The scan over all rooms runs only when
          // that cell is out of bounds or its room lacks the registration.
          IntVector2 position = ((Vector2)pickup.transform.position).ToIntVector2(VectorConversions.Round);
          if (!manager.Dungeon.data.CheckInBoundsAndValid(position))
          { pickupDetachOutOfBounds++; }
          else { RoomHandler room = manager.Dungeon.data.GetAbsoluteRoomFromPosition(position);
            if (room != null && room.IsRegistered(interactable))
            { room.DeregisterInteractable(interactable); pickupDetachIndexed++;
              pickupDetachRoomsAvoided += manager.Dungeon.data.rooms.Count; return; }
            pickupDetachNotRegistered++; }
          pickupDetachFallbacks++;
          foreach (RoomHandler room in manager.Dungeon.data.rooms)
          { pickupDetachRoomsScanned++;
              if (room.IsRegistered(interactable)) room.DeregisterInteractable(interactable); } }
        /// <summary>
        /// True when the local player already holds the object, as the current gun, an inventory
        /// gun, or a transform parented under the player. Destroying it then would delete the
        /// player's item, and any failure counts as not held.
        /// </summary>
        private bool LocalGameReclaimed(PickupObject pickup)
        {
            if (pickup == null) return false;
            try { GameManager manager = GameManager.Instance; PlayerController player =
                  manager != null ? manager.PrimaryPlayer : null; if (player == null) return false;
              Gun gun = pickup as Gun; if (gun != null && (player.CurrentGun == gun
                  || (player.inventory != null && player.inventory.AllGuns != null
                      && player.inventory.AllGuns.Contains(gun)))) return true;
              Transform parent = pickup.transform.parent;
              return parent != null && parent.IsChildOf(player.transform);
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// Diagnostic counters for UnregisterPickup's indexed and fallback paths.
        /// </summary>
        private long pickupUnregisterIndexed;
        private long pickupUnregisterFallbacks;
        private long pickupUnregisterEntriesScanned;
        private long pickupUnregisterEntriesAvoided;

        /// <summary>
        /// Static because DetachPickupInteraction is static.
        /// </summary>
        private static long pickupDetachIndexed;
        private static long pickupDetachFallbacks;
        private static long pickupDetachRoomsScanned;
        private static long pickupDetachRoomsAvoided;
        private static long pickupDetachNotRegistered;
        private static long pickupDetachOutOfBounds;
        private long localDropsObserved;
        private long localDropsGrounded;
        private long thrownGroundedSeen;
        private long dropRejectedByGateTotal;
        private long throwGunCalls;
        private long ceaseAttackCalls;
        private long dropAckKeptLocal;
        private long dropRetractsSent;
        private long pickupRetracted;
        private long pickupRetractRejected;
        private long pickupRetractMissing;
        private long pickupRetractResends;
        private long pickupRetractConfirmed;
        private long pickupRetractTimeouts;
        private long groundPickupsDestroyed;
        private long groundDestroyLogCount;
        /// <summary>
        /// Index 0 also collects reasons that match no name, per GroundDestroyReasonIndex.
        /// </summary>
        private static readonly string[] GroundDestroyReasonNames;
        private readonly long[] groundDestroyByReason = new long[8];
        private void DestroyGroundPickup(PickupObject pickup) { DestroyGroundPickup(pickup, "unspecified"); }
        private void DestroyGroundPickup(PickupObject pickup, string reason)
        {
            // Items the local player has already collected are left alone.
            if (pickup == null || LocalGameReclaimed(pickup)) return;
            TraceNpcRewardOrigin(pickup, "destroy:" + reason, null); npcRewardOrigins.Remove(pickup);
            groundPickupsDestroyed++;
            int reasonIndex = GroundDestroyReasonIndex(reason);
            groundDestroyByReason[reasonIndex]++;
            if (groundDestroyLogCount < 6L)
            {
                groundDestroyLogCount++;
                LogBoth("ground pickup destroyed (" + reason + "): " + pickup.name + " id=" + pickup.PickupObjectId
                    + " kind=" + EquipmentKind(pickup));
            }
            // Retiring the id makes FilterEquipmentPickup refuse the object even before Unity
            // finishes destroying it.
            retiredPickupObjects.Add(pickup.GetInstanceID());
            DetachPickupInteraction(pickup);
            DebrisObject debris = pickup.GetComponentInParent<DebrisObject>();
            GameObject target = debris != null ? debris.gameObject : pickup.gameObject;
            // Object.Destroy runs at the end of the frame, so deactivating first hides the object
            // and stops it from acting in the meantime.
            target.SetActive(false);
            UnityEngine.Object.Destroy(target);
        }

        private static int GroundDestroyReasonIndex(string reason)
        {
            for (int i = 0; i < GroundDestroyReasonNames.Length; i++)
                if (GroundDestroyReasonNames[i] == reason) return i;
            return 0;
        }

        private string DescribeGroundDestroys()
        {
            StringBuilder sb = new StringBuilder("destroyed=" + groundPickupsDestroyed + "/");
            for (int i = 0; i < 8; i++)
                if (groundDestroyByReason[i] != 0L)
                    sb.Append(GroundDestroyReasonNames[i]).Append(':')
                        .Append(groundDestroyByReason[i]).Append(',');
            return sb.ToString();
        }

        private string DescribeThrowPath()
        {
            // One-line diagnostic that joins the throw, drop and retract counters with the destroy
            // breakdown.
            return "throw=native" + throwGunCalls + ":cease" + ceaseAttackCalls + ":grounded"
                + thrownGroundedSeen + ":obs" + localDropsObserved + ":rej" + dropRejectedByGateTotal
                + ":ground" + localDropsGrounded + ":kept" + dropAckKeptLocal + ":retract"
                + dropRetractsSent + "/" + pickupRetracted + "/rej" + pickupRetractRejected
                + "/miss" + pickupRetractMissing + "/resend" + pickupRetractResends
                + ":ok" + pickupRetractConfirmed + ":giveup" + pickupRetractTimeouts + " "
                + DescribeGroundDestroys();
        }
        private void UnregisterPickup(NetPickup entry, bool keepGroundObject)
        { if (entry.pedestalVariant != 0) { RetirePedestalView(entry);
              netPickupsById.Remove(entry.netId); return; }
          if (entry != null && GameManager.HasInstance && GameManager.Instance.Dungeon != null
              && entry.pickupObjectId == GameManager.Instance.Dungeon.BossMasteryTokenItemId)
              LogBoth("V3B-REMOVED netId=" + entry.netId + " id=" + entry.pickupObjectId
                  + " owner=" + entry.owner + " hosting=" + hosting);
          netPickupsById.Remove(entry.netId);
          // The fast path uses the stored instance id. Without one, every index entry pointing at
          // this entry is found and removed.
          if (entry.groundObjectId != 0)
          { retiredPickupObjects.Add(entry.groundObjectId); netPickupsByObject.Remove(entry.groundObjectId);
            entry.groundObjectId = 0; pickupUnregisterIndexed++;
            pickupUnregisterEntriesAvoided += netPickupsByObject.Count; }
          else { pickupUnregisterFallbacks++; var stale = new List<int>();
            foreach (var candidate in netPickupsByObject)
            { pickupUnregisterEntriesScanned++;
                if (candidate.Value == entry) stale.Add(candidate.Key); }
            foreach (int key in stale) { retiredPickupObjects.Add(key);
                netPickupsByObject.Remove(key); pickupUnregisterEntriesScanned++; } }
          // Passing false also destroys the ground object. CommitHostPickup passes true when the
          // host won, so the local game can keep its copy.
          if (!keepGroundObject) DestroyGroundPickup(entry.pickup, "unregister-private"); }
    }
}
