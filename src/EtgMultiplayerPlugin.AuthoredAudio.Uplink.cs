/*
 * Carries authored audio events between host and clients over sequenced, acknowledged streams. On
 * a client, TickAuthoredAudioUplinkSend drains the observation journal into frames.
 * TryMakeAuthoredAudioDelivery gives owners and emitters numeric lease ids, the frames are queued
 * on a sender bound to the current session scope, and gun emitters are then followed with move and
 * release frames until host acks retire them. On the host, HandleAuthoredAudioUplink acks each
 * client packet into a per-connection endpoint inbox, and TickAuthoredAudioUplinkEndpoints later
 * relays and applies the inbox heads under a shared per-tick budget. Many failure paths set
 * authoredAudioDeliveryNeedsBaseline instead of retrying the exact packet.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Both counters are pre-incremented, so the first stream and the first lease id are 1. One
    /// lease counter feeds all four identity maps, so ids never repeat across them while it runs.
    /// </summary>
    private ulong authoredAudioNextStream, authoredAudioNextLease;
    /// <summary>
    /// Realtime before which PruneAuthoredAudioLeaseIdentities does nothing; each pass that does
    /// work pushes it 0.2 s ahead.
    /// </summary>
    private float authoredAudioLeasePruneAt;
    private int authoredAudioUplinkRoundRobin;
    /// <summary>
    /// Sender for the current client uplink scope. EnsureAuthoredAudioUplinkScope replaces it, with
    /// a fresh stream id, whenever any of the recorded scope fields below stops matching the
    /// session.
    /// </summary>
    private AuthoredAudioDeliverySender authoredAudioUplinkSender;
    private bool authoredAudioUplinkScopeSet;
    private Guid authoredAudioUplinkWire;
    private uint authoredAudioUplinkEpoch;
    private int authoredAudioUplinkFloor, authoredAudioUplinkSlot;
    private PeerHandle authoredAudioUplinkHost;
    /// <summary>
    /// Host-side senders per peer; an ack is applied only when the stored connection is the same
    /// object as the one that sent it.
    /// </summary>
    private readonly Dictionary<PeerHandle, AuthoredAudioPeerDelivery> authoredAudioPeers = new Dictionary<PeerHandle, AuthoredAudioPeerDelivery>();
    /// <summary>
    /// Enemy owner identities keyed by the owner lease object. This map and the three below each
    /// stop accepting new ids at 2048 entries.
    /// </summary>
    private readonly Dictionary<object, AuthoredAudioLeaseIdentity> authoredAudioOwnerIds = new Dictionary<object, AuthoredAudioLeaseIdentity>();
    private readonly Dictionary<AuthoredAudioEmitterKey, AuthoredAudioLeaseIdentity> authoredAudioEmitterIds = new Dictionary<AuthoredAudioEmitterKey, AuthoredAudioLeaseIdentity>();
    private readonly Dictionary<object, AuthoredAudioLeaseIdentity> authoredAudioGunOwnerIds = new Dictionary<object, AuthoredAudioLeaseIdentity>();
    private readonly Dictionary<AuthoredAudioEmitterKey, AuthoredAudioLeaseIdentity> authoredAudioGunEmitterIds = new Dictionary<AuthoredAudioEmitterKey, AuthoredAudioLeaseIdentity>();
    /// <summary>
    /// Compared by reference before and after sends, so work begun under one delivery scope is not
    /// finished under another.
    /// </summary>
    private object authoredAudioDeliveryLease;
    /// <summary>
    /// Host-side per-client uplink endpoints keyed by peer handle, limited to three entries by
    /// HandleAuthoredAudioUplink.
    /// </summary>
    private readonly Dictionary<PeerHandle, AuthoredAudioUplinkEndpoint> authoredAudioUplinks = new Dictionary<PeerHandle, AuthoredAudioUplinkEndpoint>();
    private readonly Dictionary<AuthoredAudioRelayKey, AuthoredAudioRelayIdentity> authoredAudioRelayLeases = new Dictionary<AuthoredAudioRelayKey, AuthoredAudioRelayIdentity>();
    /// <summary>
    /// Gun emitters the client keeps following after their first event, keyed by emitter lease and
    /// capped at 128; authoredAudioUplinkLifecycle holds the same leases in visit order.
    /// </summary>
    private readonly Dictionary<object, AuthoredAudioUplinkTracked> authoredAudioUplinkTracked = new Dictionary<object, AuthoredAudioUplinkTracked>();
    private readonly Queue<object> authoredAudioUplinkLifecycle = new Queue<object>();
    /// <summary>
    /// Scratch lists, cleared and reused on each pass, so collecting keys to remove never mutates a
    /// dictionary while it is being enumerated.
    /// </summary>
    private readonly List<PeerHandle> authoredAudioExpiredPeers = new List<PeerHandle>();
    private readonly List<object> authoredAudioExpiredOwners = new List<object>();
    private readonly List<AuthoredAudioEmitterKey> authoredAudioExpiredEmitters = new List<AuthoredAudioEmitterKey>();
    private readonly List<AuthoredAudioUplinkEndpoint> authoredAudioEndpoints = new List<AuthoredAudioUplinkEndpoint>();
    private readonly List<AuthoredAudioRelayKey> authoredAudioRetiredRelays = new List<AuthoredAudioRelayKey>();

    /// <summary>
    /// Builds an uplink frame from one observation and resolves stable lease ids for its owner and
    /// emitter, creating them on first sight. It returns false when the position is unknown, a
    /// required lease is missing, a map is full, the lease counter is exhausted, or the finished
    /// frame fails ValidEvent. The frame is still filled in on every false return.
    /// </summary>
    private bool TryMakeAuthoredAudioDelivery(AuthoredAudioObservation observation,
                                              out AuthoredAudioDeliveryWire.Frame frame)
    {
        // Only frame kind 5 is carried through here. Every other enemy observation becomes kind 1,
        // and the gun branch below overrides Kind again.
        frame = new AuthoredAudioDeliveryWire.Frame {
            Kind = observation.frameKind == 5 ? (byte)5 : (byte)1,
            CaptureSequence = observation.sequence,
            OwnerId = (ushort)observation.owner.id,
            Site = observation.site,
            CreatedMs = observation.createdMs,
            Guid = observation.owner.guid,
            Name = observation.eventName,
            X = observation.x, Y = observation.y, Z = observation.z
        };
        // Checked after the frame is built, so callers get a populated frame even when the
        // position is unknown; no ids are allocated in this case.
        if (!observation.positionKnown) return false;
        AuthoredAudioLeaseIdentity identity;
        AuthoredAudioLeaseIdentity emitterIdentity;
        // sourceKind 0 is the enemy path. Any other value takes the gun path keyed by the
        // gunSource leases.
        if (observation.sourceKind == 0) {
            if (!authoredAudioOwnerIds.TryGetValue(observation.owner.lease, out identity)) {
                if (authoredAudioOwnerIds.Count >= 2048 ||
                    authoredAudioNextLease == ulong.MaxValue) return false;
                identity = new AuthoredAudioLeaseIdentity {
                    id = ++authoredAudioNextLease, owner = observation.owner
                };
                authoredAudioOwnerIds.Add(observation.owner.lease, identity);
            }
            AuthoredAudioEmitterKey key = new AuthoredAudioEmitterKey {
                owner = observation.owner.lease,
                emitter = observation.emitterOwner.lease
            };
            // A cached emitter identity is dropped only when its owner snapshot differs from this
            // observation (source, site, parent or child slot) and that stored owner is no longer
            // current. A changed but still current owner keeps its old id.
            if (authoredAudioEmitterIds.TryGetValue(key, out emitterIdentity) &&
                (!ReferenceEquals(emitterIdentity.owner.source, observation.owner.source) ||
                 emitterIdentity.owner.site != observation.owner.site ||
                 !ReferenceEquals(emitterIdentity.owner.sourceParent, observation.owner.sourceParent) ||
                 emitterIdentity.owner.childSlot != observation.owner.childSlot) &&
                !AuthoredAudioEnemyOwnerCurrent(emitterIdentity.owner,
                    emitterIdentity.owner.source, emitterIdentity.owner.site)) {
                authoredAudioEmitterIds.Remove(key);
                emitterIdentity = null;
            }
            if (emitterIdentity == null) {
                if (authoredAudioEmitterIds.Count >= 2048 ||
                    authoredAudioNextLease == ulong.MaxValue) return false;
                emitterIdentity = new AuthoredAudioLeaseIdentity {
                    id = ++authoredAudioNextLease,
                    owner = observation.owner,
                    emitter = observation.emitterOwner
                };
                authoredAudioEmitterIds.Add(key, emitterIdentity);
            }
        } else {
            // Gun frames map frameKind 0 to 1 and keep any other kind as is. Unlike the enemy
            // path, they also carry OwnerSlot from the gun source.
            frame.Kind = observation.frameKind == 0 ? (byte)1 : observation.frameKind;
            frame.Site = observation.site;
            frame.OwnerId = observation.gunSource.gunId;
            frame.OwnerSlot = (byte)observation.gunSource.slot;
            frame.Guid = observation.gunSource.guid;
            // Both leases are needed as dictionary keys; without either, no id can be resolved.
            if (observation.gunSource.ownerLease == null ||
                observation.gunSource.emitterLease == null) return false;
            if (!authoredAudioGunOwnerIds.TryGetValue(observation.gunSource.ownerLease, out identity)) {
                if (authoredAudioGunOwnerIds.Count >= 2048 ||
                    authoredAudioNextLease == ulong.MaxValue) return false;
                identity = new AuthoredAudioLeaseIdentity {
                    id = ++authoredAudioNextLease, gun = observation.gunSource
                };
                authoredAudioGunOwnerIds.Add(observation.gunSource.ownerLease, identity);
            }
            AuthoredAudioEmitterKey gunKey = new AuthoredAudioEmitterKey {
                owner = observation.gunSource.ownerLease,
                emitter = observation.gunSource.emitterLease
            };
            if (!authoredAudioGunEmitterIds.TryGetValue(gunKey, out emitterIdentity)) {
                if (authoredAudioGunEmitterIds.Count >= 2048 ||
                    authoredAudioNextLease == ulong.MaxValue) return false;
                emitterIdentity = new AuthoredAudioLeaseIdentity {
                    id = ++authoredAudioNextLease, gun = observation.gunSource
                };
                authoredAudioGunEmitterIds.Add(gunKey, emitterIdentity);
            }
        }
        // Lease ids go on last, so ValidEvent sees the complete frame.
        frame.OwnerLease = identity.id;
        frame.EmitterLease = emitterIdentity.id;
        return AuthoredAudioDeliveryWire.ValidEvent(frame);
    }

    /// <summary>
    /// Drops cached lease identities whose owners, emitters or guns are no longer current, at most
    /// once per 0.2 s of realtime. Enemy owners that died on the current floor, and whose state
    /// entry is gone, are kept through a one-second grace measured in unscaled time. The first pass
    /// sets dyingUntil and a later pass past that time removes the entry.
    /// </summary>
    private void PruneAuthoredAudioLeaseIdentities()
    {
        float now = Time.realtimeSinceStartup;
        if (now < authoredAudioLeasePruneAt) return;
        authoredAudioLeasePruneAt = now + 0.2f;
        float realtime = Time.unscaledTime;
        List<object> owners = authoredAudioExpiredOwners; owners.Clear();
        foreach (KeyValuePair<object, AuthoredAudioLeaseIdentity> item in authoredAudioOwnerIds) {
            AuthoredAudioEnemyOwner owner = item.Value.owner;
            // Dying branch: the same actor and state, on this floor, with health reporting dead
            // and the id gone from enemyStates. If the id is still in enemyStates, the else branch
            // decides instead.
            if (owner.actor != null && owner.floor == hostFloorCounter &&
                owner.state != null && ReferenceEquals(owner.state.actor, owner.actor) &&
                owner.actor.healthHaver != null && owner.actor.healthHaver.IsDead &&
                !enemyStates.ContainsKey(owner.id)) {
                // dyingUntil at or below zero means the grace period has not started yet. For
                // example, first seen dead at 10.0 it is kept until after 11.0.
                if (item.Value.dyingUntil <= 0f) item.Value.dyingUntil = realtime + 1f;
                if (realtime > item.Value.dyingUntil) owners.Add(item.Key);
            } else if (owner.actor == null || owner.actor.CompanionOwner != null ||
                       owner.floor != hostFloorCounter ||
                       !enemyStates.TryGetValue(owner.id, out EnemyState state) ||
                       !ReferenceEquals(state, owner.state) ||
                       !ReferenceEquals(state.actor, owner.actor) ||
                       !ReferenceEquals(state.authoredAudioLease, item.Key)) owners.Add(item.Key);
        }
        // Owner and emitter entries are checked separately, so an emitter identity can outlive its
        // owner entry until its own currency check fails.
        foreach (object owner in owners) authoredAudioOwnerIds.Remove(owner);
        List<AuthoredAudioEmitterKey> emitters = authoredAudioExpiredEmitters; emitters.Clear();
        foreach (KeyValuePair<AuthoredAudioEmitterKey, AuthoredAudioLeaseIdentity> item in authoredAudioEmitterIds)
            if (!AuthoredAudioEnemyOwnerCurrent(item.Value.owner, item.Value.owner.source, item.Value.owner.site) ||
                !AuthoredAudioEmitterOwnerCurrent(item.Value.emitter, item.Value.emitter.emitter))
                emitters.Add(item.Key);
        foreach (AuthoredAudioEmitterKey key in emitters) authoredAudioEmitterIds.Remove(key);
        owners.Clear();
        foreach (KeyValuePair<object, AuthoredAudioLeaseIdentity> item in authoredAudioGunOwnerIds)
            if (!AuthoredAudioGunSourceCurrent(item.Value.gun)) owners.Add(item.Key);
        foreach (object owner in owners) authoredAudioGunOwnerIds.Remove(owner);
        emitters.Clear();
        foreach (KeyValuePair<AuthoredAudioEmitterKey, AuthoredAudioLeaseIdentity> item in authoredAudioGunEmitterIds)
            if (!AuthoredAudioGunSourceCurrent(item.Value.gun)) emitters.Add(item.Key);
        foreach (AuthoredAudioEmitterKey key in emitters) authoredAudioGunEmitterIds.Remove(key);
        owners.Clear(); emitters.Clear();
    }

    /// <summary>
    /// Client receive path for packets from the host. A change of inbox stream discards queued
    /// playback. The ack is sent only if the scope, the delivery lease and the stream are all still
    /// as they were right after the receive.
    /// </summary>
    private void HandleAuthoredAudioDelivery(byte[] packet)
    {
        if (!IsClient || !EnsureAuthoredAudioDeliveryScope()) return;
        ulong before = authoredAudioInbox.Stream;
        object lease = authoredAudioDeliveryLease;
        ulong sequence;
        if (authoredAudioInbox.ReceiveSequence(packet, WireRevision, out sequence)) {
            ulong after = authoredAudioInbox.Stream;
            // A new stream number means the host restarted its sender, so playback built from the
            // old stream is cleared before acking the new one.
            if (before != authoredAudioInbox.Stream) ClearAuthoredAudioPlayback();
            // Scope and stream are checked again because ClearAuthoredAudioPlayback and the scope
            // check can change state. Acking after such a change would confirm a sequence from a
            // stream this client no longer follows.
            if (EnsureAuthoredAudioDeliveryScope() && IsClient && ReferenceEquals(lease, authoredAudioDeliveryLease) &&
                after == authoredAudioInbox.Stream)
                TrySendAuthoredAudioAck(authoredAudioInbox, sequence, manualPeer);
        }
        // ORed in, so a baseline request stays set until whatever reads the flag clears it.
        authoredAudioDeliveryNeedsBaseline |= authoredAudioInbox.NeedsBaseline;
    }

    /// <summary>
    /// Sends at most one ack per inbox mark. TryMarkAck declines a duplicate for this frame and
    /// sequence. If the send does not succeed or throws, the mark is undone so a later packet can
    /// ack again, but only while the delivery lease is unchanged.
    /// </summary>
    private void TrySendAuthoredAudioAck(AuthoredAudioDeliveryInbox inbox, ulong sequence,
                                         PeerHandle target)
    {
        int frame = Time.frameCount;
        if (!inbox.TryMarkAck(frame, sequence)) return;
        ulong stream = inbox.Stream;
        object lease = authoredAudioDeliveryLease;
        bool sent = false;
        try {
            sent = TrySendWorldPacketToPeer(inbox.BuildAck(sequence, WireRevision),
                                            target) == SendResult.Sent;
        } finally {
            // Done in finally, so an exception from the send also releases the mark. The stream
            // captured before the send is passed to UnmarkAck.
            if (!sent && ReferenceEquals(lease, authoredAudioDeliveryLease))
                inbox.UnmarkAck(stream, frame, sequence);
        }
    }

    /// <summary>
    /// Host-side ack from a client for the host's outbound delivery. It applies only when the peer
    /// table and the delivery table both still hold this exact connection object, and the packet
    /// reads as a kind 2 frame.
    /// </summary>
    private void HandleAuthoredAudioDeliveryAck(byte[] packet, Peer connection)
    {
        if (IsClient || connection == null || !EnsureAuthoredAudioDeliveryScope()) return;
        Peer current;
        AuthoredAudioPeerDelivery delivery;
        AuthoredAudioDeliveryWire.Frame frame;
        if (!peers.TryGetValue(connection.handle, out current) || !ReferenceEquals(current, connection) ||
            !authoredAudioPeers.TryGetValue(connection.handle, out delivery) ||
            !ReferenceEquals(delivery.connection, connection) ||
             !AuthoredAudioDeliveryWire.TryRead(packet, WireRevision, out frame) ||
             frame.Kind != 2) return;
        delivery.sender.Acknowledge(frame.Stream, frame.Sequence);
    }

    /// <summary>
    /// Resets the client uplink scope. Dropping the sender also drops its queued packets, and the
    /// next EnsureAuthoredAudioUplinkScope opens a new stream.
    /// </summary>
    private void ClearAuthoredAudioUplinkSend()
    {
        authoredAudioUplinkScopeSet = false;
        authoredAudioUplinkSender = null;
        authoredAudioUplinkTracked.Clear();
        authoredAudioUplinkLifecycle.Clear();
        authoredAudioUplinkWire = Guid.Empty;
        authoredAudioUplinkEpoch = 0;
        authoredAudioUplinkFloor = 0; authoredAudioUplinkSlot = 0;
    }

    /// <summary>
    /// Returns true when the client has a usable uplink sender for the current wire session, epoch,
    /// floor, local slot and host peer. A change in any of them clears everything and starts a new
    /// stream, so the host never receives sequences that span two scopes.
    /// </summary>
    private bool EnsureAuthoredAudioUplinkScope()
    {
        if (!IsClient) { ClearAuthoredAudioUplinkSend(); return false; }
        int localSlot = AuthoredAudioPluginLocalSlot();
        if (!ReferenceEquals(Instance, this) || !sessionStarted || sessionEpoch == 0 ||
            myFloor <= 0 || localSlot <= 0 || wireSessionId == Guid.Empty) {
            ClearAuthoredAudioUplinkSend(); return false;
        }
        if (authoredAudioUplinkScopeSet && (
            authoredAudioUplinkWire != wireSessionId ||
            authoredAudioUplinkEpoch != sessionEpoch ||
            authoredAudioUplinkFloor != myFloor ||
            authoredAudioUplinkSlot != localSlot ||
            !authoredAudioUplinkHost.Equals(manualPeer))) ClearAuthoredAudioUplinkSend();
        if (!authoredAudioUplinkScopeSet) {
            // With the stream counter exhausted, no new unique stream id can be issued, so the
            // uplink stays closed.
            if (authoredAudioNextStream == ulong.MaxValue) { ClearAuthoredAudioUplinkSend(); return false; }
            authoredAudioUplinkSender = new AuthoredAudioDeliverySender(
                ++authoredAudioNextStream, WireRevision);
            authoredAudioUplinkScopeSet = true;
        }
        authoredAudioUplinkWire = wireSessionId;
        authoredAudioUplinkEpoch = sessionEpoch;
        authoredAudioUplinkFloor = myFloor;
        authoredAudioUplinkSlot = localSlot;
        authoredAudioUplinkHost = manualPeer;
        return true;
    }

    /// <summary>
    /// Client per-tick uplink step. It first runs lifecycle updates, then, only when no posts are
    /// in flight, moves up to 32 journal entries into the sender, then flushes up to 8 packets.
    /// Journal entries are acknowledged when sent or when dropped as stale or unbuildable. If the
    /// sender is full or enqueue fails, the entry stays in the journal for a later tick.
    /// </summary>
    private void TickAuthoredAudioUplinkSend()
    {
        if (!EnsureAuthoredAudioUplinkScope()) return;
        TickAuthoredAudioUplinkLifecycle();
        if (authoredAudioPostsInFlight == 0) {
             for (int posted = 0; posted < 32; posted++) {
                 ulong owner;
                 AuthoredAudioObservation observation;
                 if (!authoredAudioJournal.TryPeek(out owner, out observation)) break;
                 // A stale observation is dropped but flags a baseline, so the host can
                 // resynchronise the state the event would have changed.
                 if (!AuthoredAudioObservationCurrent(observation)) {
                     authoredAudioDeliveryNeedsBaseline = true;
                     authoredAudioJournal.Acknowledge(owner); continue;
                 }
                 // Checked before building the frame, so a full sender leaves the journal entry in
                 // place for a later tick.
                 if (!authoredAudioUplinkSender.CanEnqueue) break;
                 AuthoredAudioDeliveryWire.Frame frame;
                 if (!TryMakeAuthoredAudioDelivery(observation, out frame)) {
                     authoredAudioDeliveryNeedsBaseline = true;
                     authoredAudioJournal.Acknowledge(owner); continue;
                 }
                 // Stream and sequence are stamped right before encoding so they match the sender
                 // the packet is queued on.
                 frame.Stream = authoredAudioUplinkSender.Stream;
                 frame.Sequence = authoredAudioUplinkSender.NextSequence;
                 byte[] packet = AuthoredAudioDeliveryWire.Encode(frame, WireRevision);
                 // Failure breaks out without acknowledging the journal entry, so it is tried
                 // again next tick.
                 if (packet == null || !authoredAudioUplinkSender.EnqueueOwned(packet)) {
                     authoredAudioDeliveryNeedsBaseline = true; break;
                 }
                 // Tracked only after a successful enqueue, so lifecycle frames always follow an
                 // event the sender has already accepted.
                 TrackAuthoredAudioUplinkObservation(observation, frame);
                 authoredAudioJournal.Acknowledge(owner);
             }
        }
        FlushAuthoredAudioUplinkSender(8);
    }

    /// <summary>
    /// Records gun emitters so the lifecycle pass can later send move and release frames for them;
    /// enemy sources are not tracked. An existing entry is refreshed with the newest frame, except
    /// that a sourceKind 2 observation leaves an entry whose frame site is 5 as it is. New leases
    /// beyond 128 flag a baseline instead of being tracked.
    /// </summary>
    private void TrackAuthoredAudioUplinkObservation(
        AuthoredAudioObservation observation,
        AuthoredAudioDeliveryWire.Frame frame)
    {
        if (observation.sourceKind == 0) return;
        object lease = observation.gunSource.emitterLease;
        if (lease == null) return;
        AuthoredAudioUplinkTracked entry;
        if (authoredAudioUplinkTracked.TryGetValue(lease, out entry)) {
            if (observation.sourceKind == 2 && entry.frame.Site == 5) return;
            entry.frame = frame;
            entry.gun = observation.gunSource;
            entry.emitter = observation.emitter;
            entry.position.Observe(Time.realtimeSinceStartup);
            return;
        }
        if (authoredAudioUplinkTracked.Count >= 128) {
            authoredAudioDeliveryNeedsBaseline = true; return;
        }
        entry = new AuthoredAudioUplinkTracked {
            frame = frame,
            gun = observation.gunSource,
            emitter = observation.emitter
        };
        entry.position.Observe(Time.realtimeSinceStartup);
        authoredAudioUplinkTracked.Add(lease, entry);
        // Each lease is queued once here. After that the lifecycle pass requeues it itself until
        // it is released.
        authoredAudioUplinkLifecycle.Enqueue(lease);
    }

    /// <summary>
    /// Visits up to 32 tracked leases per tick in FIFO order, so each lease is seen at most once
    /// per call. Each still-current gun whose position has moved gets a kind 3 frame, and each gun
    /// that is no longer current or has lost its object gets a kind 4 release frame and leaves
    /// tracking. Leases that are not ready, not due, or fail go back to the end of the queue.
    /// </summary>
    private void TickAuthoredAudioUplinkLifecycle()
    {
        float now = Time.realtimeSinceStartup;
        int scan = Math.Min(32, authoredAudioUplinkLifecycle.Count);
        for (int i = 0; i < scan; i++) {
            // Returns before dequeuing, so leases not reached keep their place for the next tick.
            if (!authoredAudioUplinkSender.CanEnqueue) return;
            object lease = authoredAudioUplinkLifecycle.Dequeue();
            AuthoredAudioUplinkTracked entry;
            if (!authoredAudioUplinkTracked.TryGetValue(lease, out entry)) continue;
            // Lifecycle frames wait while journal events are pending or posts are in flight, so a
            // move or release is never sequenced ahead of an event still waiting to be sent.
            if (authoredAudioPostsInFlight != 0 || authoredAudioJournal.Count != 0) {
                authoredAudioUplinkLifecycle.Enqueue(lease);
                continue;
            }
            AuthoredAudioDeliveryWire.Frame updated = entry.frame;
             bool releaseRequired = !AuthoredAudioGunSourceCurrent(entry.gun);
            bool changed = releaseRequired;
            // Entries with site 6 are never position-polled. They change only when their gun
            // source stops being current and a release is sent.
            if (!releaseRequired && updated.Site != 6) {
                GameObject gunObject = AuthoredAudioGunObject(entry.gun.gun);
                if (gunObject == null) { releaseRequired = changed = true; }
                else {
                    Vector3 source;
                    try {
                        // Poll decides whether this entry is due for a position sample. If it is
                        // not due, the lease waits in the queue without a frame.
                        if (!entry.position.Poll(now, entry.emitter)) {
                            authoredAudioUplinkLifecycle.Enqueue(lease); continue;
                        }
                        // Read inside try, since the transform access can throw; an exception
                        // flags a baseline and requeues the lease.
                        source = gunObject.transform.position;
                        if (!AuthoredAudioDeliveryWire.Finite(source.x) ||
                            !AuthoredAudioDeliveryWire.Finite(source.y) ||
                            !AuthoredAudioDeliveryWire.Finite(source.z)) {
                            authoredAudioDeliveryNeedsBaseline = true;
                            authoredAudioUplinkLifecycle.Enqueue(lease);
                            continue;
                        }
                        // Moved compares against the coordinates in the last sent frame, which
                        // entry.frame holds after each successful enqueue.
                        changed = AuthoredAudioPositionTracker.Moved(updated, source);
                        if (changed) {
                            updated.X = source.x; updated.Y = source.y; updated.Z = source.z;
                            updated.Kind = 3;
                        }
                    } catch {
                        authoredAudioDeliveryNeedsBaseline = true;
                        authoredAudioUplinkLifecycle.Enqueue(lease); continue;
                    }
                }
            }
            if (changed) {
                // A release takes precedence over a move, so a gun that moved and then vanished is
                // sent only as kind 4.
                updated.Kind = releaseRequired ? (byte)4 : (byte)3;
                updated.Stream = authoredAudioUplinkSender.Stream;
                updated.Sequence = authoredAudioUplinkSender.NextSequence;
                byte[] packet = AuthoredAudioDeliveryWire.Encode(updated, WireRevision);
                if (packet == null || !authoredAudioUplinkSender.EnqueueOwned(packet)) {
                    authoredAudioDeliveryNeedsBaseline = true;
                    // A release that could not be queued is not requeued; only the baseline flag
                    // remains for it.
                    if (releaseRequired) continue;
                    authoredAudioUplinkLifecycle.Enqueue(lease); continue;
                }
                // Stored only after a successful enqueue, so the next Moved check measures against
                // what the host was actually sent.
                entry.frame = updated;
            }
             if (releaseRequired) authoredAudioUplinkTracked.Remove(lease);
            else authoredAudioUplinkLifecycle.Enqueue(lease);
        }
    }

    /// <summary>
    /// Sends up to budget queued packets to the recorded host. After each send it confirms that the
    /// scope still holds and that the sender is the same object, because a send can trigger a scope
    /// reset that replaces the sender.
    /// </summary>
    private void FlushAuthoredAudioUplinkSender(int budget)
    {
        float now = Time.realtimeSinceStartup;
        AuthoredAudioDeliverySender sender = authoredAudioUplinkSender;
        for (int i = 0; i < budget; i++) {
            if (!TryFlushAuthoredAudioPacket(sender, authoredAudioUplinkHost, now)) return;
            if (!EnsureAuthoredAudioUplinkScope() || !ReferenceEquals(sender, authoredAudioUplinkSender))
                return;
        }
    }

    /// <summary>
    /// Client-side ack for the uplink. Only kind 2 frames are applied, and the sender matches them
    /// by stream and sequence.
    /// </summary>
    private void HandleAuthoredAudioUplinkAck(byte[] packet)
    {
        if (!IsClient || !EnsureAuthoredAudioUplinkScope() || authoredAudioUplinkSender == null) return;
        AuthoredAudioDeliveryWire.Frame frame;
        if (AuthoredAudioDeliveryWire.TryRead(packet, WireRevision, out frame) &&
            frame.Kind == 2)
            authoredAudioUplinkSender.Acknowledge(frame.Stream, frame.Sequence);
    }

    /// <summary>
    /// Host-side reset of every client uplink. Lanes are cleared and relay leases dropped without
    /// sending relay end messages, unlike RetireAuthoredAudioUplink.
    /// </summary>
    private void ClearAuthoredAudioUplinks()
    {
        foreach (AuthoredAudioUplinkEndpoint endpoint in authoredAudioUplinks.Values)
            ClearAuthoredAudioUplinkLane(endpoint.lane);
        authoredAudioUplinks.Clear();
        authoredAudioRelayLeases.Clear();
        authoredAudioUplinkRoundRobin = 0;
    }

    /// <summary>
    /// Host receive path for a client uplink packet. It binds an endpoint to the exact connection
    /// object and slot (1 to 3), replacing a stale one. It takes the packet into that endpoint's
    /// inbox and acks it, with the same post-clear recheck as the client path. Relay and apply
    /// happen later in TickAuthoredAudioUplinkEndpoint.
    /// </summary>
    private void HandleAuthoredAudioUplink(byte[] packet, Peer connection)
    {
        if (!hosting || connection == null || !EnsureAuthoredAudioDeliveryScope()) return;
        if (connection.assignedSlot <= 0 || connection.assignedSlot > 3) return;
        AuthoredAudioUplinkEndpoint endpoint;
        if (!authoredAudioUplinks.TryGetValue(connection.handle, out endpoint) ||
            !ReferenceEquals(endpoint.connection, connection) ||
            endpoint.slot != connection.assignedSlot) {
            // TryGetValue leaves endpoint null when there is no entry, so an old endpoint is
            // retired only when one exists but has the wrong connection or slot.
            if (endpoint != null) RetireAuthoredAudioUplink(connection.handle);
            // At most three endpoints, one per client slot; extra connections are ignored rather
            // than evicting anyone.
            if (authoredAudioUplinks.Count >= 3) return;
            endpoint = new AuthoredAudioUplinkEndpoint {
                handle = connection.handle,
                connection = connection,
                slot = connection.assignedSlot
            };
            authoredAudioUplinks.Add(connection.handle, endpoint);
            authoredAudioDeliveryNeedsBaseline = true;
        }
        ulong before = endpoint.inbox.Stream;
        ulong sequence;
        if (endpoint.inbox.ReceiveSequence(packet, WireRevision, out sequence)) {
            ulong after = endpoint.inbox.Stream;
            // A new stream from the client invalidates relay marks and lane contents from the old
            // stream. The checks that follow make sure clearing the lane did not replace this
            // endpoint or connection before acking.
            if (before != after) {
                endpoint.relayed.Clear();
                ClearAuthoredAudioUplinkLane(endpoint.lane);
                Peer accepted; AuthoredAudioUplinkEndpoint current;
                if (!EnsureAuthoredAudioDeliveryScope() || IsClient || after != endpoint.inbox.Stream ||
                    !authoredAudioUplinks.TryGetValue(connection.handle, out current) ||
                    !ReferenceEquals(current, endpoint) ||
                    !peers.TryGetValue(connection.handle, out accepted) ||
                    !ReferenceEquals(accepted, connection)) return;
            }
            TrySendAuthoredAudioAck(endpoint.inbox, sequence, connection.handle);
        }
        authoredAudioDeliveryNeedsBaseline |= endpoint.inbox.NeedsBaseline;
    }

    /// <summary>
    /// Ends every relay identity for the endpoint's slot, telling receivers with
    /// SendAuthoredAudioRelayEnd, then removes the endpoint. Relays are matched by slot, so any
    /// relay keyed to that slot is ended, whichever connection created it.
    /// </summary>
    private void RetireAuthoredAudioUplink(PeerHandle handle)
    {
        AuthoredAudioUplinkEndpoint endpoint;
        if (!authoredAudioUplinks.TryGetValue(handle, out endpoint)) return;
        ClearAuthoredAudioUplinkLane(endpoint.lane);
        List<AuthoredAudioRelayKey> relays = authoredAudioRetiredRelays; relays.Clear();
        foreach (KeyValuePair<AuthoredAudioRelayKey, AuthoredAudioRelayIdentity> item in authoredAudioRelayLeases)
            if (item.Key.slot == endpoint.slot) relays.Add(item.Key);
        foreach (AuthoredAudioRelayKey key in relays) {
            SendAuthoredAudioRelayEnd(key); authoredAudioRelayLeases.Remove(key);
        }
        authoredAudioUplinks.Remove(handle);
        authoredAudioDeliveryNeedsBaseline = true;
    }

    /// <summary>
    /// Host per-tick pass over client uplinks. It retires endpoints whose peer is gone, replaced,
    /// moved to another slot, or whose lastRx exceeds 8. It then gives the rest a shared budget of
    /// 32 applied packets, starting one endpoint later each tick. For example, with 3 endpoints and
    /// a counter of 4 the order is 1, 2, 0 and the counter becomes 2.
    /// </summary>
    private void TickAuthoredAudioUplinkEndpoints()
    {
        if (authoredAudioUplinks.Count == 0) return;
        List<PeerHandle> expired = authoredAudioExpiredPeers; expired.Clear();
        foreach (KeyValuePair<PeerHandle, AuthoredAudioUplinkEndpoint> item in authoredAudioUplinks) {
            Peer peer;
            if (!peers.TryGetValue(item.Key, out peer) ||
                !ReferenceEquals(peer, item.Value.connection) ||
                peer.assignedSlot != item.Value.slot ||
                peer.lastRx > 8f) expired.Add(item.Key);
        }
        foreach (PeerHandle handle in expired) RetireAuthoredAudioUplink(handle);
        if (authoredAudioUplinks.Count == 0) return;
        List<AuthoredAudioUplinkEndpoint> endpoints = authoredAudioEndpoints; endpoints.Clear();
        endpoints.AddRange(authoredAudioUplinks.Values);
        int start = endpoints.Count == 0 ? 0 : authoredAudioUplinkRoundRobin % endpoints.Count;
        int remaining = 32;
        for (int i = 0; i < endpoints.Count && remaining > 0; i++) {
            // An endpoint can use the remaining budget up to its own limit of 8, so later
            // endpoints in the order may get nothing this tick; the rotating start spreads that
            // out.
            int used = TickAuthoredAudioUplinkEndpoint(endpoints[(start + i) % endpoints.Count], remaining);
            if (used > 0) remaining -= used;
        }
        authoredAudioUplinkRoundRobin = endpoints.Count == 0 ? 0 : (start + 1) % endpoints.Count;
    }

    /// <summary>
    /// Works through one endpoint inbox from its head: it relays each new sequence once, applies it
    /// to the lane, and retires it. It stops on the first head it cannot relay or apply, or after 8
    /// iterations, and returns how many packets counted against the budget. Unreadable,
    /// non-delivery and wrong-slot packets are retired without counting.
    /// </summary>
    private int TickAuthoredAudioUplinkEndpoint(AuthoredAudioUplinkEndpoint endpoint, int budget)
    {
        int used = 0;
        for (int posted = 0; posted < 8 && used < budget; posted++) {
            byte[] packet;
            if (!endpoint.inbox.TryBorrowHead(out packet)) break;
            AuthoredAudioDeliveryWire.Frame frame;
            if (!AuthoredAudioDeliveryWire.TryRead(packet, WireRevision, out frame) ||
                !AuthoredAudioDeliveryWire.IsDelivery(frame.Kind)) {
                // The sequence is read straight from bytes 24 to 31 of the raw packet, since a
                // frame that fails to parse gives no Sequence. Zero means it cannot be retired
                // this way.
                ulong sequence = packet.Length >= 32 ? BitConverter.ToUInt64(packet, 24) : 0;
                if (sequence != 0) endpoint.inbox.Retire(endpoint.inbox.Stream, sequence);
                endpoint.relayed.Clear();
                authoredAudioDeliveryNeedsBaseline = true;
                continue;
            }
            // Clients may only upload frames with site 5 or above for their own slot; anything
            // else is discarded and flags a baseline.
            if (frame.Site < 5 ||
                frame.OwnerSlot != endpoint.slot) {
                endpoint.inbox.Retire(endpoint.inbox.Stream, frame.Sequence);
                endpoint.relayed.Remove(frame.Sequence);
                authoredAudioDeliveryNeedsBaseline = true;
                continue;
            }
            bool relayed;
            // The relayed map stops a frame that is waiting to be applied from being relayed again
            // on later ticks. It is cleared whenever the frame is retired or consumed.
            if (!endpoint.relayed.ContainsKey(frame.Sequence)) {
                if (!TryRelayAuthoredAudioFrame(endpoint, frame, out relayed)) break;
                if (relayed) endpoint.relayed[frame.Sequence] = true;
            }
            bool head, consumed = false;
            // A head that cannot be applied is retried on later ticks. On the 17th consecutive
            // failure of the same sequence, the lane is cleared and the packet retired, so one bad
            // frame cannot block the inbox forever.
            if (!ApplyAuthoredAudioUplinkHead(endpoint, frame, packet, out head, out consumed)) {
                if (endpoint.stalledSequence != frame.Sequence) {
                    endpoint.stalledSequence = frame.Sequence; endpoint.stalledCount = 0;
                }
                if (++endpoint.stalledCount <= 16) break;
                endpoint.stalledSequence = 0; endpoint.stalledCount = 0;
                ClearAuthoredAudioUplinkLane(endpoint.lane);
                endpoint.inbox.Retire(endpoint.inbox.Stream, frame.Sequence);
                endpoint.relayed.Remove(frame.Sequence);
                authoredAudioDeliveryNeedsBaseline = true; used++; continue;
            }
            if (head) {
                endpoint.stalledSequence = 0; endpoint.stalledCount = 0;
            }
            // A consumed frame counts against the budget and is not retired here.
            if (consumed) { endpoint.relayed.Remove(frame.Sequence); used++; continue; }
            // A frame that was neither applied at the head nor consumed must wait, so processing
            // stops to keep sequence order.
            if (!head) break;
            endpoint.inbox.Retire(endpoint.inbox.Stream, frame.Sequence);
            endpoint.relayed.Remove(frame.Sequence);
            used++;
        }
        return used;
    }
}
}
