/*
 * Runs a host-coordinated exchange in which every connected participant offers a crest item before
 * a crest door may open, and saves and restores that exchange's state across recovery. A client's
 * Request is queued on the host and later validated in BeginCrestOffering, which fixes the member
 * set and sends Prepare to each member. Each member answers with an Offer carrying its crest
 * token. Once every member has offered, TryCommitCrestOffering persists the commit, removes the
 * local crest, starts the door and sends Commit, which clients apply and Ack. TickCrestOfferings
 * drives expiry, retries every 0.35 seconds and epoch resets, while the Harmony hooks ensure a
 * crest is removed only through an active offering scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflected method that is invoked on the door to get its opening coroutine;
        /// InstallCrestStateHooks also patches it with CrestDoorOpenPostfix.
        /// </summary>
        private static readonly MethodInfo CrestOpen;
        /// <summary>
        /// Offerings allowed to pass CrestDoorRemovePassivePrefix while set; ApplyCrestOffering
        /// sets it only around its own RemovePassiveItem call and then restores the previous value.
        /// </summary>
        private static List<CrestDoorOffering> crestDoorOfferingScope;

    /// <summary>
    /// While true, the host tick holds back queued environment requests, so no queued crest request
    /// is begun.
    /// </summary>
    private bool generationAssemblyOpen;
        /// <summary>
        /// Packets from another session epoch, or ones that fail to parse, are dropped before any
        /// state is touched.
        /// </summary>
        private void ProcessReceivedCrestOffering(byte[] packet, PeerHandle source)
        {
            CrestOfferingFrame frame;
            if (!sessionStarted || !CrestOfferingWire.TryRead(packet, out frame) ||
                frame.epoch != sessionEpoch) return;
            CrestOfferingTransaction transaction;
            crestOfferings.TryGetValue(frame.operation, out transaction);
            if (IsClient)
            {
                // A client accepts crest traffic only from its host connection.
                if (!source.Equals(manualPeer)) return;
                if (frame.command == CrestOfferingCommand.Prepare)
                {
                    if (frame.floor != myFloor) return;
                    // A new Prepare gets a 5 second deadline; a transaction already committed or
                    // cancelled is not prepared again.
                    if (transaction == null) { transaction = new CrestOfferingTransaction { frame = frame, expiresAt = Time.unscaledTime + 5f }; crestOfferings.Add(frame.operation, transaction); }
                    if (!transaction.committed && !transaction.cancelled) PrepareLocalCrestOffering(transaction);
                }
                else if (frame.command == CrestOfferingCommand.Commit && frame.offerings.ContainsKey(participantId))
                {
                    if (transaction == null) { transaction = new CrestOfferingTransaction { frame = frame }; crestOfferings.Add(frame.operation, transaction); }
                    // Commit overwrites the local frame with the host's frame, so the offerings
                    // map and tokens match the host's decision even if this client never saw
                    // Prepare.
                    transaction.frame = frame; transaction.committed = true; transaction.cancelled = false; transaction.pendingRequest = false;
                    ReleaseCrestRequest(transaction); ApplyCrestOffering(transaction);
                }
                else if (frame.command == CrestOfferingCommand.Reject && transaction != null && !transaction.committed) RejectCrestOffering(transaction);
                // Stamping the epoch keeps TickCrestOfferings from treating the table as stale and
                // wiping it.
                crestOfferingEpoch = sessionEpoch;
                return;
            }
            Peer peer;
            // The frame's slot must equal the sender's assigned slot, so a peer cannot act for
            // another slot.
            if (!hosting || !peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0 ||
                frame.slot != peer.assignedSlot || peer.participantId == Guid.Empty) return;
            if (!EnsureNpcHostTransactions()) return;
            crestOfferings.TryGetValue(frame.operation, out transaction);
            if (frame.command == CrestOfferingCommand.Request)
            {
                // Only the participant named as requester may open a transaction for its own
                // request.
                if (frame.requester != peer.participantId) return;
                if (transaction != null)
                {
                    // A repeated Request for a known operation replays the final outcome; one
                    // still in progress gets no reply.
                    if (transaction.committed) SendCrestOffering(transaction, peer.participantId, CrestOfferingCommand.Commit);
                    else if (transaction.cancelled) SendCrestOffering(transaction, peer.participantId, CrestOfferingCommand.Reject);
                    return;
                }
                transaction = new CrestOfferingTransaction
                {
                    frame = frame, expiresAt = Time.unscaledTime + 5f, queued = true
                };
                crestOfferings.Add(frame.operation, transaction);
                crestOfferingEpoch = sessionEpoch;
                // Over-limit or wrong-floor requests are still recorded before rejection, so a
                // retried Request replays Reject instead of being queued again. Limits: 1024
                // pending requests in total and 256 in flight per peer.
                if (frame.floor != hostFloorCounter || pendingHostEnvironmentCount >= 1024 ||
                    peer.environmentInFlight >= 256) RejectCrestOffering(transaction);
                else
                {
                    PendingEnvironmentRequest request = new PendingEnvironmentRequest
                    {
                        crestOffering = frame, slot = peer.assignedSlot, floor = hostFloorCounter,
                        epoch = sessionEpoch, connectionGeneration = peer.connectionGeneration, receivedAt = Time.unscaledTime
                    };
                    // The transaction stays queued, so TryCommitCrestOffering ignores it until
                    // BeginCrestOffering runs for this request.
                    HostEnvironmentQueueFor(peer).requests.Enqueue(request);
                    peer.environmentInFlight++; pendingHostEnvironmentCount++;
                }
                return;
            }
            if (frame.command == CrestOfferingCommand.Query)
            {
                // Query lets a member that already offered learn the outcome; no reply means still
                // pending, and the client keeps querying.
                if (transaction != null && transaction.committed && transaction.frame.offerings.ContainsKey(peer.participantId))
                    SendCrestOffering(transaction, peer.participantId, CrestOfferingCommand.Commit);
                else if (transaction == null || transaction.cancelled)
                    SendRunPacket(CrestOfferingWire.Build(CrestOfferingWire.Copy(
                        frame, CrestOfferingCommand.Reject)), source);
                return;
            }
            if (transaction == null) return;
            if (frame.command == CrestOfferingCommand.Offer && !transaction.committed &&
                !transaction.cancelled && transaction.members.ContainsKey(peer.participantId))
            {
                // Only a peer's first offer counts; a resent Offer cannot change its token.
                if (!transaction.frame.offerings.ContainsKey(peer.participantId))
                    transaction.frame.offerings.Add(peer.participantId, frame.token);
                TryCommitCrestOffering(transaction);
            }
            else if (frame.command == CrestOfferingCommand.Ack && transaction.committed &&
                     transaction.frame.offerings.ContainsKey(peer.participantId))
                transaction.acknowledged.Add(peer.participantId);
            else if (frame.command == CrestOfferingCommand.Cancel && frame.requester == peer.participantId)
            {
                // A Cancel that arrives after commit is answered with the Commit, because a
                // committed transaction is never rolled back.
                if (transaction.committed) SendCrestOffering(transaction, peer.participantId, CrestOfferingCommand.Commit);
                else RejectCrestOffering(transaction);
            }
        }

    /// <summary>
    /// Both flags stop local preparation and application; clientJournalRestoreActive also halts the
    /// whole crest tick.
    /// </summary>
    private bool clientJournalRestoreActive, applyingRecovery;
        /// <summary>
        /// Validates a queued request and opens it to members. A slot of 0 skips the range check;
        /// the host's own entry in members also uses 0.
        /// </summary>
        private void BeginCrestOffering(CrestOfferingTransaction transaction, int slot)
        {
            CrestOfferingFrame frame = transaction.frame;
            // Clearing queued here lets TryCommitCrestOffering act on this transaction from now
            // on, even on the reject paths below.
            transaction.queued = false;
            if (!EnsureNpcHostTransactions()) { RejectCrestOffering(transaction); return; }
            if (transaction.cancelled || Time.unscaledTime >= transaction.expiresAt ||
                frame.floor != hostFloorCounter)
            {
                RejectCrestOffering(transaction);
                return;
            }
            // One committed transaction per floor and door; any later request for that door is
            // refused.
            foreach (CrestOfferingTransaction other in crestOfferings.Values)
            {
                if (!ReferenceEquals(other, transaction) && other.committed &&
                    other.frame.floor == frame.floor && other.frame.door == frame.door)
                { RejectCrestOffering(transaction); return; }
            }
            CrestDoorBinding binding = FindCrestDoor(new CrestDoorEvent { Id = frame.door, X = frame.x, Y = frame.y });
            // May replace the binding found above, so the checks below run on the result.
            TryWakeCrestDoorRoom(frame, ref binding);
            if (binding == null || binding.started || binding.failed || binding.queued)
            { RejectCrestOffering(transaction); return; }
            if (slot != 0)
            {
                Peer requester; bool distant;
                if (!remotePlayers.TryGetValue(slot, out requester) || !requester.hasPos ||
                    requester.floor != hostFloorCounter)
                { RejectCrestOffering(transaction); return; }
                // Range test on squared distance: 16 means 4 units. A requester at (10,10) and a
                // door at (13,13) gives 9+9=18, so the request is distant unless
                // CheckCrestOfferingRange clears the flag.
                distant = ((Vector2)requester.netPos - new Vector2(frame.x, frame.y)).sqrMagnitude > 16f;
                CheckCrestOfferingRange(binding, frame, requester.netPos, ref distant);
                if (distant) { RejectCrestOffering(transaction); return; }
            }
            // Marking the binding queued and tying it to this operation makes later requests for
            // the same door fail the binding check above.
            binding.queued = true; binding.requestOperation = frame.operation; transaction.binding = binding;
            // Members are the host plus every peer with a slot, a known id and lastRx under 8; the
            // commit waits for an offer from each of them.
            transaction.members.Add(participantId, 0);
            foreach (Peer peer in peers.Values)
                if (peer.assignedSlot > 0 && peer.lastRx < 8f && peer.participantId != Guid.Empty)
                    transaction.members[peer.participantId] = peer.assignedSlot;
            // The requester must be a live member, or its token could never be checked at commit.
            if (!transaction.members.ContainsKey(frame.requester))
            { RejectCrestOffering(transaction); return; }
            PrepareLocalCrestOffering(transaction);
            foreach (Guid member in transaction.members.Keys)
                if (member != participantId)
                    SendCrestOffering(transaction, member, CrestOfferingCommand.Prepare);
            // With the host as the only member, this can commit at once.
            TryCommitCrestOffering(transaction);
        }
        /// <summary>
        /// Adds this participant's crest token to the frame and persists it before marking the
        /// transaction prepared; a client then sends its Offer.
        /// </summary>
        private void PrepareLocalCrestOffering(CrestOfferingTransaction transaction)
        {
            if (transaction.prepared)
            {
                // Once prepared, calling again only resends the Offer, which is how the client
                // tick retries it.
                if (IsClient) SendLocalCrestOffer(transaction);
                return;
            }
            if (!GameManager.HasInstance || GameManager.Instance.PrimaryPlayer == null ||
                applyingRecovery || clientJournalRestoreActive ||
                !FloorAlreadyStandsHere(currentFloorDescriptor)) return;
            if (transaction.pendingRequest && Time.unscaledTime >= transaction.expiresAt)
                return;
            Guid token;
            // A token already recorded is reused, so repeated calls offer the same crest.
            if (!transaction.frame.offerings.TryGetValue(participantId, out token))
            {
                token = CurrentCrestToken();
                // The requester offers Guid.Empty when its current crest is not the one named in
                // its request, so it never offers a different crest than it asked with.
                if (transaction.frame.requester == participantId &&
                    token != transaction.frame.token) token = Guid.Empty;
                transaction.frame.offerings.Add(participantId, token);
            }
            // If persisting fails, prepared stays false and the tick tries again; the token entry
            // is kept.
            if (!PersistNpcContributionState()) return;
            transaction.prepared = true;
            if (IsClient) SendLocalCrestOffer(transaction);
        }
        private void SendLocalCrestOffer(CrestOfferingTransaction transaction)
        {
            CrestOfferingFrame copy = CrestOfferingWire.Copy(transaction.frame,
                CrestOfferingCommand.Offer);
            copy.slot = mySlot; copy.token = transaction.frame.offerings[participantId];
            // The Offer carries only this client's token in copy.token; the offerings map is
            // cleared so the host sees no other entries.
            copy.offerings.Clear();
            SendRunPacket(CrestOfferingWire.Build(copy), manualPeer);
        }
        private void TryCommitCrestOffering(CrestOfferingTransaction transaction)
        {
            // Queued transactions have not passed BeginCrestOffering, so they cannot commit yet.
            if (transaction.committed || transaction.cancelled || transaction.queued) return;
            if (Time.unscaledTime >= transaction.expiresAt ||
                transaction.frame.floor != hostFloorCounter)
            {
                RejectCrestOffering(transaction);
                return;
            }
            // Commit waits for one offering per member; for example, three members need three
            // entries in offerings.
            if (!transaction.prepared || transaction.frame.offerings.Count !=
                transaction.members.Count) return;
            // The requester must have offered exactly the token named in its request.
            if (transaction.frame.offerings[transaction.frame.requester] != transaction.frame.token)
            { RejectCrestOffering(transaction); return; }
            // Set before persisting so the saved state records the commit; it is reset if
            // persistence fails, and the tick retries.
            transaction.committed = true;
            if (!PersistNpcContributionState()) { transaction.committed = false; return; }
            transaction.pendingRequest = false;
            ReleaseCrestRequest(transaction);
            ApplyCrestOffering(transaction);
            StartCommittedCrestDoor(transaction);
            // Commit goes to every offerer except this participant, not only to members.
            foreach (Guid member in transaction.frame.offerings.Keys)
                if (member != participantId)
                    SendCrestOffering(transaction, member, CrestOfferingCommand.Commit);
        }
        /// <summary>
        /// Removes this participant's offered crest once and persists the result. It returns true
        /// only when the state has been saved, and then acknowledges.
        /// </summary>
        private bool ApplyCrestOffering(CrestOfferingTransaction transaction)
        {
            // Already saved: only the Ack is repeated, answering a resent Commit.
            if (transaction.localPersisted) { AcknowledgeCrestOffering(transaction); return true; }
            if (!GameManager.HasInstance || GameManager.Instance.PrimaryPlayer == null ||
                applyingRecovery || clientJournalRestoreActive) return false;
            // localApplied guards the removal, so a retry after a failed persist does not remove a
            // second crest.
            if (!transaction.localApplied)
            {
                if (!PersistNpcContributionState()) return false;
                Guid token; PassiveItem item; PlayerController player = GameManager.Instance.PrimaryPlayer;
                // Removal happens only if the token maps to a known item that the player still
                // holds; otherwise the offering counts as applied with nothing removed.
                if (transaction.frame.offerings.TryGetValue(participantId, out token) &&
                    token != Guid.Empty && crestOfferingItems.TryGetValue(token, out item) &&
                    item != null && player.passiveItems.Contains(item))
                {
                    CrestDoorOffering offering = new CrestDoorOffering
                    {
                        player = player, item = item, pickupId = item.PickupObjectId
                    };
                    // The scope lets CrestDoorRemovePassivePrefix allow this exact removal; the
                    // previous scope is restored even if the removal throws.
                    List<CrestDoorOffering> previous = crestDoorOfferingScope;
                    crestDoorOfferingScope = new List<CrestDoorOffering> { offering };
                    try { player.RemovePassiveItem(item.PickupObjectId); }
                    finally { crestDoorOfferingScope = previous; }
                }
                transaction.localApplied = true;
            }
            transaction.localPersisted = PersistNpcContributionState();
            if (transaction.localPersisted) AcknowledgeCrestOffering(transaction);
            return transaction.localPersisted;
        }
        private void AcknowledgeCrestOffering(CrestOfferingTransaction transaction)
        {
            // Only clients send Ack; on the host this does nothing.
            if (IsClient)
            {
                CrestOfferingFrame copy = CrestOfferingWire.Copy(transaction.frame,
                    CrestOfferingCommand.Ack);
                copy.slot = mySlot; copy.offerings.Clear();
                SendRunPacket(CrestOfferingWire.Build(copy), manualPeer);
            }
        }
        /// <summary>
        /// Host-only; starts the door coroutine for a committed transaction on the current floor,
        /// unless the binding has already started or failed.
        /// </summary>
        private void StartCommittedCrestDoor(CrestOfferingTransaction transaction)
        {
            if (IsClient || transaction.frame.floor != hostFloorCounter) return;
            CrestDoorBinding binding = FindCrestDoor(new CrestDoorEvent
            {
                Id = transaction.frame.door, X = transaction.frame.x, Y = transaction.frame.y
            });
            if (binding == null || binding.started || binding.failed) return;
            binding.queued = true;
            // An empty offering list is set before the door opens.
            binding.offering = new List<CrestDoorOffering>();
            binding.dungeon.StartCoroutine((IEnumerator)CrestOpen.Invoke(binding.door, null));
        }
        private void SendCrestOffering(CrestOfferingTransaction transaction, Guid owner,
            CrestOfferingCommand command)
        {
            // Sends to the first peer with this participant id and an assigned slot; with no such
            // peer, nothing is sent.
            foreach (Peer peer in peers.Values)
                if (peer.participantId == owner && peer.assignedSlot > 0)
                {
                    SendRunPacket(CrestOfferingWire.Build(
                        CrestOfferingWire.Copy(transaction.frame, command)), peer.handle);
                    return;
                }
        }
        /// <summary>
        /// Clears requestPending on every binding tied to this operation.
        /// </summary>
        private void ReleaseCrestRequest(CrestOfferingTransaction transaction)
        {
            foreach (CrestDoorBinding binding in crestDoorBindings)
                if (binding.requestOperation == transaction.frame.operation)
                    binding.requestPending = false;
        }
        private void RejectCrestOffering(CrestOfferingTransaction transaction)
        {
            // Committed transactions can never be cancelled.
            if (transaction.committed) return;
            transaction.cancelled = true; transaction.pendingRequest = false;
            ReleaseCrestRequest(transaction);
            // The door is freed only while this transaction still owns it and it has not started.
            if (transaction.binding != null &&
                transaction.binding.requestOperation == transaction.frame.operation &&
                !transaction.binding.started) transaction.binding.queued = false;
            if (!IsClient)
            {
                // The host tells the requester first, then every other member except itself.
                SendCrestOffering(transaction, transaction.frame.requester, CrestOfferingCommand.Reject);
                foreach (Guid member in transaction.members.Keys)
                    if (member != participantId && member != transaction.frame.requester)
                        SendCrestOffering(transaction, member, CrestOfferingCommand.Reject);
            }
        }
        /// <summary>
        /// Per-frame driver: resets on session or epoch change, runs host request processing,
        /// handles expiry, and resends every 0.35 seconds.
        /// </summary>
        private void TickCrestOfferings(float dt)
        {
            if (clientJournalRestoreActive) return;
            // crestOfferingEpoch of 0 means no epoch has been recorded yet; any other mismatch
            // wipes all transactions and token mappings and frees every door not yet started.
            if (!sessionStarted || (crestOfferingEpoch != 0 && crestOfferingEpoch != sessionEpoch))
            {
                crestOfferings.Clear(); crestOfferingItems.Clear();
                foreach (CrestDoorBinding binding in crestDoorBindings)
                    { binding.requestPending = false; if (!binding.started && binding.requestOperation != Guid.Empty) binding.queued = false; binding.requestOperation = Guid.Empty; }
                crestOfferingEpoch = sessionEpoch;
                return;
            }
            // Queued host requests are only processed when the scene is ready, no generation is
            // open, nothing is loading and the floor descriptor matches.
            if (!IsClient && EnvironmentSceneReady() && !generationAssemblyOpen && !IsHostOrClientLoading() &&
                FloorAlreadyStandsHere(currentFloorDescriptor)) TickHostEnvironmentRequests(true);
            if (crestOfferings.Count == 0) return;
            foreach (CrestOfferingTransaction transaction in
                new List<CrestOfferingTransaction>(crestOfferings.Values))
            {
                if (transaction.cancelled) continue;
                if (!transaction.committed && Time.unscaledTime >= transaction.expiresAt)
                {
                    // An expired client request is cancelled on the host and locally. A client
                    // that only offered keeps the transaction and keeps querying, because the host
                    // may already have committed it.
                    if (IsClient && transaction.pendingRequest)
                    {
                        CrestOfferingFrame cancel = CrestOfferingWire
                            .Copy(transaction.frame, CrestOfferingCommand.Cancel);
                        cancel.slot = mySlot; SendRunPacket(CrestOfferingWire.Build(cancel), manualPeer);
                    }
                    if (!IsClient || transaction.pendingRequest) RejectCrestOffering(transaction);
                }
                if (transaction.cancelled || Time.unscaledTime < transaction.retryAt) continue;
                // Retries below run at most once every 0.35 seconds per transaction.
                transaction.retryAt = Time.unscaledTime + 0.35f;
                if (transaction.committed)
                {
                    // A committed transaction whose local save failed is applied again;
                    // StartCommittedCrestDoor returns at once on clients.
                    if (!transaction.localPersisted) ApplyCrestOffering(transaction);
                    StartCommittedCrestDoor(transaction);
                }
                if (IsClient)
                {
                    // After offering, the client resends its Offer and asks for the outcome; while
                    // only requesting, it resends the original Request frame.
                    if (!transaction.committed && transaction.frame.offerings
                        .ContainsKey(participantId))
                    {
                        PrepareLocalCrestOffering(transaction);
                        CrestOfferingFrame query = CrestOfferingWire.Copy(
                            transaction.frame, CrestOfferingCommand.Query);
                        query.slot = mySlot;
                        SendRunPacket(CrestOfferingWire.Build(query), manualPeer);
                    }
                    else if (!transaction.committed && transaction.pendingRequest)
                        SendRunPacket(CrestOfferingWire.Build(transaction.frame), manualPeer);
                    continue;
                }
                if (transaction.committed)
                {
                    // The host resends Commit until each offerer has acked.
                    foreach (Guid member in transaction.frame.offerings.Keys)
                        if (member != participantId && !transaction.acknowledged.Contains(member))
                            SendCrestOffering(transaction, member, CrestOfferingCommand.Commit);
                    continue;
                }
                // Begun but uncommitted transactions re-prepare locally and send Prepare only to
                // members that have not yet offered.
                if (!transaction.queued)
                {
                    PrepareLocalCrestOffering(transaction);
                    foreach (Guid member in transaction.members.Keys)
                        if (member != participantId && !transaction.frame.offerings.ContainsKey(member))
                            SendCrestOffering(transaction, member, CrestOfferingCommand.Prepare);
                    TryCommitCrestOffering(transaction);
                }
            }
        }
        /// <summary>
        /// Captures the crest snapshot and the recovery inventory, then checks that each recorded
        /// crest index still holds the same object, so a change to the inventory during capture
        /// fails the save.
        /// </summary>
        private RecoveryInventory CaptureCrestRecoveryInventory(PlayerController player,
            out CrestRecoverySnapshot snapshot)
        {
            snapshot = CaptureCrestRecovery(player);
            List<PassiveItem> items = new List<PassiveItem>(player.passiveItems);
            RecoveryInventory inventory = CaptureRecoveryInventory(player);
            foreach (KeyValuePair<Guid, int> item in snapshot.items)
                RequireRecovery(item.Value < player.passiveItems.Count &&
                    ReferenceEquals(items[item.Value], player.passiveItems[item.Value]),
                    "Crest inventory changed during snapshot capture.");
            return inventory;
        }
        private static void ValidateCrestRecovery(CrestRecoverySnapshot snapshot,
            RecoveryInventory inventory, Guid owner, uint epoch, int floor)
        {
            // Each saved crest index must be inside the saved passive list and carry pickup id
            // 305.
            if (snapshot == null) return;
            foreach (KeyValuePair<Guid, int> item in snapshot.items)
                RequireRecovery(item.Value < inventory.passives.Count &&
                    inventory.passives[item.Value].state.pickupId == 305,
                    "Crest token does not belong to the saved inventory.");
            // Each saved transaction must list the owner, and must match the epoch and not exceed
            // the floor unless that bound is 0.
            foreach (CrestOfferingFrame transaction in snapshot.transactions)
                RequireRecovery(transaction.offerings.ContainsKey(owner) &&
                    (epoch == 0 || transaction.epoch == epoch) &&
                    (floor == 0 || transaction.floor <= floor),
                    "Crest transaction does not belong to the saved owner or world.");
        }
        private CrestRecoverySnapshot CaptureCrestRecovery(PlayerController player)
        {
            CrestRecoverySnapshot snapshot = new CrestRecoverySnapshot();
            // Crest tokens map to their index in the passive list, because item objects do not
            // survive restore.
            for (int i = 0; i < player.passiveItems.Count; i++)
                if (player.passiveItems[i] is CathedralCrestItem)
                    snapshot.items.Add(CrestItemToken(player.passiveItems[i]), i);
            // Only live transactions that are committed or hold this participant's offer are
            // saved; they are stored as Commit or Prepare.
            foreach (CrestOfferingTransaction transaction in crestOfferings.Values)
                if (!transaction.cancelled && (transaction.committed ||
                    transaction.frame.offerings.ContainsKey(participantId)))
                    snapshot.transactions.Add(CrestOfferingWire.Copy(transaction.frame,
                        transaction.committed ? CrestOfferingCommand.Commit :
                        CrestOfferingCommand.Prepare));
            return snapshot;
        }
        private static void WriteCrestRecovery(BinaryWriter writer, CrestRecoverySnapshot snapshot)
        {
            // Layout: presence flag; crest count, then a 16-byte token and an int index for each;
            // transaction count, then a length-prefixed frame for each.
            writer.Write(snapshot != null);
            if (snapshot == null) return;
            writer.Write(snapshot.items.Count);
            foreach (KeyValuePair<Guid, int> item in snapshot.items)
            { writer.Write(item.Key.ToByteArray()); writer.Write(item.Value); }
            writer.Write(snapshot.transactions.Count);
            foreach (CrestOfferingFrame transaction in snapshot.transactions)
            {
                byte[] data = CrestOfferingWire.Build(transaction);
                writer.Write(data.Length); writer.Write(data);
            }
        }
        private static CrestRecoverySnapshot ReadCrestRecovery(BinaryReader reader)
        {
            // A stream that ends before the presence flag reads as having no snapshot.
            if (reader.BaseStream.Position == reader.BaseStream.Length) return null;
            byte present = reader.ReadByte();
            // The flag is written as a bool, so only 0 or 1 is valid.
            if (present > 1) throw new InvalidDataException("Invalid crest journal presence.");
            if (present == 0) return null;
            CrestRecoverySnapshot snapshot = new CrestRecoverySnapshot();
            // Up to 256 crests, each with a distinct token other than Guid.Empty and a distinct
            // index in 0..255.
            int count = reader.ReadInt32(); if (count < 0 || count > 256) throw new InvalidDataException("Invalid crest inventory count.");
            var slots = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                Guid token = new Guid(reader.ReadBytes(16)); int slot = reader.ReadInt32();
                if (token == Guid.Empty || snapshot.items.ContainsKey(token) ||
                    slot < 0 || slot >= 256 || !slots.Add(slot)) throw new InvalidDataException("Invalid crest inventory token.");
                snapshot.items.Add(token, slot);
            }
            count = reader.ReadInt32(); if (count < 0 || count > 4096) throw new InvalidDataException("Invalid crest transaction count.");
            var operations = new HashSet<Guid>();
            for (int i = 0; i < count; i++)
            {
                // Frames must be 81 to 209 bytes, parse, be Prepare or Commit, and have distinct
                // operation ids.
                int size = reader.ReadInt32(); if (size < 81 || size > 81 + 128) throw new InvalidDataException("Invalid crest transaction size.");
                CrestOfferingFrame transaction;
                if (!CrestOfferingWire.TryRead(reader.ReadBytes(size), out transaction) ||
                    (transaction.command != CrestOfferingCommand.Prepare &&
                     transaction.command != CrestOfferingCommand.Commit) ||
                    !operations.Add(transaction.operation)) throw new InvalidDataException("Invalid crest transaction.");
                snapshot.transactions.Add(transaction);
            }
            return snapshot;
        }
        private void RestoreCrestTransactions(CrestRecoverySnapshot snapshot)
        {
            if (snapshot == null) return;
            // A table from another epoch is dropped before restored frames are merged in.
            if (crestOfferingEpoch != 0 && crestOfferingEpoch != sessionEpoch) crestOfferings.Clear();
            crestOfferingEpoch = sessionEpoch;
            foreach (CrestOfferingFrame source in snapshot.transactions)
            {
                CrestOfferingTransaction transaction;
                crestOfferings.TryGetValue(source.operation, out transaction);
                // A locally committed transaction is kept as is; anything else is replaced by the
                // saved frame, rewritten to the current epoch.
                if (transaction == null || !transaction.committed)
                {
                    CrestOfferingFrame copy = CrestOfferingWire.Copy(source, source.command);
                    copy.epoch = sessionEpoch;
                    if (transaction == null)
                    { transaction = new CrestOfferingTransaction(); crestOfferings.Add(copy.operation, transaction); }
                    transaction.frame = copy;
                    transaction.committed = copy.command == CrestOfferingCommand.Commit;
                    transaction.cancelled = false;
                    transaction.pendingRequest = false;
                    transaction.prepared = copy.offerings.ContainsKey(participantId);
                    // A deadline of 0 is already expired; on a client without pendingRequest, the
                    // tick then just keeps querying the host.
                    transaction.expiresAt = 0; transaction.retryAt = 0;
                    // The host cancels restored uncommitted transactions outright, since their
                    // members and offers were not saved.
                    if (!IsClient && !transaction.committed) transaction.cancelled = true;
                }
            }
        }
        /// <summary>
        /// Maps saved tokens back to restored crest items by index and rebuilds transactions. It
        /// throws if an index no longer holds a crest.
        /// </summary>
        private void RestoreCrestRecovery(CrestRecoverySnapshot snapshot, PlayerController player)
        {
            var restored = new Dictionary<Guid, PassiveItem>();
            if (snapshot != null)
                foreach (KeyValuePair<Guid, int> item in snapshot.items)
                {
                    if (item.Value >= player.passiveItems.Count ||
                        !(player.passiveItems[item.Value] is CathedralCrestItem))
                        throw new InvalidDataException("Crest token does not belong to the restored inventory.");
                    restored.Add(item.Key, player.passiveItems[item.Value]);
                }
            if (crestOfferingEpoch != 0 && crestOfferingEpoch != sessionEpoch) crestOfferings.Clear();
            crestOfferingEpoch = sessionEpoch;
            crestOfferingItems = restored;
            RestoreCrestTransactions(snapshot);
            // Local flags are reset so committed offerings are re-applied against the restored
            // inventory on the next tick; removal happens only if the mapped crest is still held.
            foreach (CrestOfferingTransaction transaction in crestOfferings.Values)
            { transaction.localApplied = false; transaction.localPersisted = false; transaction.retryAt = 0; }
        }
        private void RetainMountedCrestBindings(PlayerController player)
        {
            // Iterates over a copy so entries can be removed. Entries go when the item is
            // destroyed or no longer held.
            foreach (KeyValuePair<Guid, PassiveItem> item in new List<KeyValuePair<Guid, PassiveItem>>(crestOfferingItems))
                if (item.Value == null || !player.passiveItems.Contains(item.Value))
                    crestOfferingItems.Remove(item.Key);
        }
        /// <summary>
        /// Hooks door start and the door-open method as postfixes, and removal by pickup id as a
        /// prefix.
        /// </summary>
        private void InstallCrestStateHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(CrestDoorController), "Start"), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CrestDoorStartPostfix"));
            harmony.Patch(CrestOpen, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CrestDoorOpenPostfix"));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "RemovePassiveItem", new[] { typeof(int) }),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CrestDoorRemovePassivePrefix"));
        }
        /// <summary>
        /// A Harmony prefix that returns false skips the original removal. While a scope is set,
        /// removing a crest, or any id listed in the scope, is allowed only once for each matching
        /// unconsumed offering with the same player and item.
        /// </summary>
        public static bool CrestDoorRemovePassivePrefix(PlayerController __instance, int __0)
        {
            var scope = crestDoorOfferingScope;
            if (scope == null || __instance == null || __instance.passiveItems == null) return true;
            // This finds the first held item with the id, which must be the same object as the
            // offering's item.
            PassiveItem requested = __instance.passiveItems.Find(delegate(PassiveItem item) { return item != null && item.PickupObjectId == __0; });
            bool crestRelated = requested is CathedralCrestItem;
            foreach (CrestDoorOffering offering in scope) if (offering.pickupId == __0) crestRelated = true;
            if (!crestRelated) return true;
            foreach (CrestDoorOffering offering in scope)
                if (!offering.consumed && offering.pickupId == __0 &&
                    ReferenceEquals(offering.player, __instance) && ReferenceEquals(offering.item, requested)) { offering.consumed = true; return true; }
            return false;
        }
        /// <summary>
        /// Start is a coroutine, so its enumerator is wrapped to register the door after it
        /// finishes.
        /// </summary>
        public static void CrestDoorStartPostfix(CrestDoorController __instance,
            ref IEnumerator __result)
        {
            if (__instance == null || __result == null || !GameManager.HasInstance) return;
            __result = ObserveCrestDoorStart(__instance, GameManager.Instance.Dungeon, __result);
        }
        /// <summary>
        /// Passes through each step of the original coroutine and registers the door only after it
        /// completes normally, then disposes the inner enumerator.
        /// </summary>
        private static IEnumerator ObserveCrestDoorStart(CrestDoorController door, Dungeon dungeon,
            IEnumerator native)
        {
            try { while (native.MoveNext()) yield return native.Current; RegisterCrestDoor(door, dungeon); }
            finally { if (native is System.IDisposable d) d.Dispose(); }
        }
    }
}
