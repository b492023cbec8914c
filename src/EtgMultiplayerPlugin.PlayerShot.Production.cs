/*
 * Tracks player shots for delivery to peers: the local player's projectiles, and teammate shots
 * copied out of received packets, each held as an entry in a keyed table plus an insertion-ordered
 * list with a per-peer target list. Every entry rests on a context snapshot of session, epoch,
 * floor, slot, binding and host identity; PreparePlayerShotProduction compares that snapshot with
 * live state and wipes all production state when it no longer matches. BeginPlayerShotCapture
 * gates and rate-limits captures (128 per 0.05 s, with overflow queued),
 * RegisterPlayerShotProduction adds local entries, and EnqueuePlayerShotRelay adds relayed ones.
 * UpdatePlayerShotProductionEntry refreshes, ends, expires or completes entries, and
 * RemovePlayerShotProduction keeps the table, list, cursor and local counters consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using tk2dRuntime.TileMap;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clears both fields before destroying the sprite's GameObject, so later reads of the shot
        /// find null rather than a destroyed object.
        /// </summary>
        private static void DestroyPlayerShotVisual(PlayerShot shot)
        {
            if (shot.afterImage != null) shot.afterImage.Stop();
            shot.afterImage = null;
            tk2dSprite sprite = shot.visual;
            shot.visual = null;
            if (sprite != null) UnityEngine.Object.Destroy(sprite.gameObject);
        }
        /// <summary>
        /// Snapshots everything a shot id and its routing depend on. A client must find the host
        /// transport peer under manualPeer and the host identity in remotePlayers slot 0, or this
        /// returns null. A host leaves every host* field empty or zero.
        /// </summary>
        private PlayerShotProductionContext CapturePlayerShotProductionContext()
        {
            Peer host = null, hostIdentity = null;
            if (IsClient)
            {
                if (!peers.TryGetValue(manualPeer, out host) || host == null ||
                    !remotePlayers.TryGetValue(0, out hostIdentity) || hostIdentity == null)
                    return null;
            }
            return new PlayerShotProductionContext
            {
                lifetime = playerShotLifetime,
                session = wireSessionId,
                epoch = sessionEpoch,
                participant = participantId,
                binding = LocalOriginBinding(),
                floor = IsClient ? myFloor : hostFloorCounter,
                slot = IsClient ? mySlot : 0,
                client = IsClient,
                hosting = hosting,
                player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null,
                host = host,
                hostIdentity = hostIdentity,
                hostHandle = manualPeer,
                hostBinding = hostIdentity == null ? 0u : hostIdentity.originBinding,
                hostGeneration = host == null ? 0u : host.connectionGeneration,
                hostParticipant = hostIdentity == null ? Guid.Empty : hostIdentity.participantId,
                hostTransportBinding = host == null ? 0u : host.originBinding,
                hostTransportParticipant = host == null ? Guid.Empty : host.participantId,
            };
        }
        /// <summary>
        /// Rejects the snapshot when any captured value differs from live state or the session is
        /// not running, e.g. after a floor change, new epoch or game over. A host only also needs
        /// to still be hosting. A client also needs slot 1 to 3, a ready transport, and the same
        /// host peer and identity objects with the bindings, generation and participant captured
        /// earlier, admitted and not in recovery.
        /// </summary>
        private bool PlayerShotProductionContextCurrent(PlayerShotProductionContext context)
        {
            if (context == null || !IsFinite(Time.unscaledTime) || !sessionStarted ||
                gameOverRequested || settlementFinalized || wireSessionId == Guid.Empty ||
                sessionEpoch == 0 || context.binding == 0u || context.floor < 0 ||
                context.floor > TrapOwnerFamily ||
                !object.ReferenceEquals(context.lifetime, playerShotLifetime) ||
                context.session != wireSessionId || context.epoch != sessionEpoch ||
                context.client != IsClient || context.hosting != hosting ||
                context.floor != (IsClient ? myFloor : hostFloorCounter) ||
                context.slot != (IsClient ? mySlot : 0) ||
                context.binding != LocalOriginBinding() ||
                context.participant != participantId ||
                !GameManager.HasInstance || context.player == null ||
                !object.ReferenceEquals(context.player, GameManager.Instance.PrimaryPlayer))
                return false;
            if (!IsClient) return hosting;
            Peer host, identity;
            return context.slot > 0 && context.slot <= 3 && TransportReady &&
                   !ClientRecoveryBlocked && context.hostHandle.Equals(manualPeer) &&
                   peers.TryGetValue(context.hostHandle, out host) &&
                   object.ReferenceEquals(host, context.host) &&
                   host.handle.Equals(context.hostHandle) && host.assignedSlot == 0 &&
                   host.originBinding == context.hostTransportBinding &&
                   host.connectionGeneration == context.hostGeneration &&
                   host.participantId == context.hostTransportParticipant &&
                   !host.recoveryRequired && !host.transportRecoveryPending &&
                   remotePlayers.TryGetValue(0, out identity) &&
                   object.ReferenceEquals(identity, context.hostIdentity) &&
                   identity.handle.Equals(context.hostHandle) && identity.assignedSlot == 0 &&
                   identity.originBinding == context.hostBinding &&
                   context.hostBinding != 0u &&
                   identity.participantId == context.hostParticipant &&
                   RemoteIdentityAdmitted(0, context.hostBinding, identity);
        }
        /// <summary>
        /// Two contexts share an id namespace when session, epoch, floor, slot and binding all
        /// match; shot ids are only reset when this changes.
        /// </summary>
        private bool SamePlayerShotIdNamespace(PlayerShotProductionContext a, PlayerShotProductionContext b)
        {
            return a != null && b != null && a.session == b.session && a.epoch == b.epoch &&
                   a.floor == b.floor && a.slot == b.slot && a.binding == b.binding;
        }
        /// <summary>
        /// Counts every dropped entry as retired before clearing, and resets the cursors and the
        /// live context so the next prepare builds a new one. localPlayerShots and the pending
        /// end/replay sets are cleared by PreparePlayerShotProduction, not here.
        /// </summary>
        private void ClearPlayerShotProduction()
        {
            playerShotProductionRetired += playerShotProduction.Count;
            playerShotProduction.Clear();
            playerShotProductionOrder.Clear();
            playerShotCaptureCandidates.Clear();
            queuedPlayerShotCaptures.Clear();
            playerShotLocalReserved = 0;
            playerShotProductionCursor = null;
            playerShotRescanCursor = 0;
            playerShotProductionContext = null;
        }
        /// <summary>
        /// Fast path: a still-current context needs only the local owner prepared.
        /// </summary>
        private bool PreparePlayerShotProduction()
        {
            if (PlayerShotProductionContextCurrent(playerShotProductionContext))
                return PrepareLocalPlayerShotOwner();
            // The context is stale, so every entry, queued capture and local shot built on it is
            // dropped before a new snapshot is taken.
            ClearPlayerShotProduction();
            localPlayerShots.Clear();
            pendingPlayerShotEnds.Clear();
            pendingPlayerShotReplays.Clear();
            PlayerShotProductionContext fresh = CapturePlayerShotProductionContext();
            if (!PlayerShotProductionContextCurrent(fresh)) return false;
            // playerShotIdNamespace survives ClearPlayerShotProduction, so a rebuilt context in
            // the same namespace keeps counting ids upward instead of reusing ones already sent.
            if (playerShotIdNamespace != null && !SamePlayerShotIdNamespace(playerShotIdNamespace, fresh))
                nextPlayerShotId = 0;
            playerShotIdNamespace = fresh;
            playerShotProductionContext = fresh;
            return PrepareLocalPlayerShotOwner();
        }
        /// <summary>
        /// Keeps a fixed window of 0.05 s holding 128 captures. The window restarts when it was
        /// never set (NaN), when time moved backwards, or once 0.05 s has passed: with a start at
        /// 10.00 a call at 10.03 keeps the remaining count, one at 10.05 resets it to 128.
        /// </summary>
        private void RefreshPlayerShotCaptureBudget()
        {
            float now = Time.unscaledTime;
            if (float.IsNaN(playerShotCaptureBudgetAt) || now < playerShotCaptureBudgetAt ||
                now - playerShotCaptureBudgetAt >= 0.05f)
            {
                playerShotCaptureBudgetAt = now;
                playerShotCaptureRemaining = 128;
            }
        }
        /// <summary>
        /// A projectile already mapped as a host or remote projectile belongs to the world sync and
        /// is never captured as a player shot.
        /// </summary>
        private bool PlayerShotTrackedByWorld(Projectile projectile)
        {
            return hostProjectileIds.ContainsKey(projectile) || remoteProjectileIds.ContainsKey(projectile);
        }
        /// <summary>
        /// Logs only on a client, and only the first time each reason is seen, because HashSet.Add
        /// returns false for a repeat.
        /// </summary>
        private void LogBeginCaptureReject(string reason, Projectile projectile)
        {
            if (!IsClient || !beginCaptureDiagReasons.Add(reason)) return;
            LogBoth("SHOT-CAPTURE-REJECT reason=" + reason + " owner=" +
                    (projectile == null || projectile.Owner == null ? "-" : projectile.Owner.GetType().Name) +
                    " vitals=" + (LocalVitalsReady() ? 1 : 0) + " production=" +
                    (PlayerShotProductionContextCurrent(playerShotProductionContext) ? 1 : 0) +
                    " slot=" + mySlot + " floor=" + myFloor + " blocked=" +
                    (ClientRecoveryBlocked ? 1 : 0) + " loading=" +
                    (GameManager.Instance != null && GameManager.Instance.IsLoadingLevel ? 1 : 0) +
                    " primary=" + (GameManager.Instance != null && GameManager.Instance.PrimaryPlayer != null ?
                    GameManager.Instance.PrimaryPlayer.GetType().Name : "-"));
        }
        /// <summary>
        /// Runs the gates in order, and only the first failing one is logged. The owner check comes
        /// after PreparePlayerShotProduction because it needs the prepared context's player.
        /// Returning true claims one unit of budget and sets playerShotCaptureActive.
        /// </summary>
        private bool BeginPlayerShotCapture(Projectile projectile, out PlayerShotProductionContext context)
        {
            context = null;
            if (projectile == null) return false;
            if (!sessionStarted) { LogBeginCaptureReject("no-session", projectile); return false; }
            if (!LocalVitalsReady()) { LogBeginCaptureReject("vitals", projectile); return false; }
            if (PlayerShotTrackedByWorld(projectile)) { LogBeginCaptureReject("world-tracked", projectile); return false; }
            if (!PreparePlayerShotProduction()) { LogBeginCaptureReject("production", projectile); return false; }
            if (localPlayerShots.ContainsKey(projectile))
            { LogBeginCaptureReject("already-local", projectile); return false; }
            if (projectile.Owner != playerShotProductionContext.player)
            { LogBeginCaptureReject("owner-mismatch", projectile); return false; }
            // context is filled from here on, even when a later gate returns false.
            context = playerShotProductionContext;
            // Once ids reach uint.MaxValue, no more shots are captured until a namespace change
            // resets nextPlayerShotId.
            if (nextPlayerShotId == uint.MaxValue) { playerShotIdExhausted++; return false; }
            // Caps are 1024 local shots reserved and 4096 entries in total, local and relayed
            // together.
            if (playerShotLocalReserved >= 1024 ||
                playerShotProduction.Count >= 4096)
            { playerShotProductionCapacityDrops++; return false; }
            // While a capture is already active, or the window's budget is spent, the projectile
            // is queued rather than captured. The queue plus reserved shots may not reach 1024,
            // and a projectile already queued is not queued twice. The call still returns false.
            RefreshPlayerShotCaptureBudget();
            if (playerShotCaptureActive || playerShotCaptureRemaining <= 0)
            {
                if (playerShotLocalReserved + queuedPlayerShotCaptures.Count >= 1024)
                { playerShotProductionCapacityDrops++; return false; }
                if (queuedPlayerShotCaptures.Add(projectile))
                {
                    playerShotCaptureCandidates.Enqueue(new PlayerShotCaptureCandidate
                    { projectile = projectile, context = context, queuedAt = Time.unscaledTime });
                    playerShotProductionDeferred++;
                }
                return false;
            }
            playerShotCaptureRemaining--;
            playerShotCaptureActive = true;
            return true;
        }
        /// <summary>
        /// Copies the peer's handle, slot, binding, generation and participant so later checks can
        /// tell whether the same connection still sits behind it. Only a client also records the
        /// remotePlayers identity for that slot.
        /// </summary>
        private PlayerShotProductionTarget CapturePlayerShotTarget(Peer peer)
        {
            Peer identity = null;
            if (IsClient) remotePlayers.TryGetValue(peer.assignedSlot, out identity);
            return new PlayerShotProductionTarget
            {
                peer = peer, handle = peer.handle, slot = peer.assignedSlot,
                binding = peer.originBinding, generation = peer.connectionGeneration,
                participant = peer.participantId, identity = identity,
                identityBinding = identity == null ? 0u : identity.originBinding,
                identityParticipant = identity == null ? Guid.Empty : identity.participantId,
            };
        }
        /// <summary>
        /// Every captured field must still equal the peer's live value, and peers must still map
        /// the handle to the same object. A retired or null target fails.
        /// </summary>
        private bool PlayerShotTargetIdentityCurrent(PlayerShotProductionTarget target)
        {
            Peer actual;
            if (target == null || target.retired || target.peer == null ||
                !target.peer.handle.Equals(target.handle) ||
                target.peer.assignedSlot != target.slot ||
                target.peer.originBinding != target.binding ||
                target.peer.connectionGeneration != target.generation ||
                target.peer.participantId != target.participant ||
                !peers.TryGetValue(target.handle, out actual) ||
                !object.ReferenceEquals(actual, target.peer)) return false;
            // On the host a target counts only with a non-zero binding while FindPeerBySlot still
            // returns this exact peer.
            if (!IsClient)
                return target.binding != 0u &&
                       object.ReferenceEquals(FindPeerBySlot(target.slot), target.peer);
            // On a client the only valid target is the host: slot 0 under manualPeer, whose
            // remotePlayers identity is the same object with the captured binding (non-zero) and
            // participant, and is still admitted.
            Peer remote;
            return target.slot == 0 && target.handle.Equals(manualPeer) &&
                   remotePlayers.TryGetValue(0, out remote) &&
                   object.ReferenceEquals(remote, target.identity) &&
                   remote.handle.Equals(target.handle) && remote.assignedSlot == target.slot &&
                   remote.originBinding == target.identityBinding &&
                   target.identityBinding != 0u &&
                   remote.participantId == target.identityParticipant &&
                   RemoteIdentityAdmitted(0, target.identityBinding, remote);
        }
        /// <summary>
        /// A client sends only to the host, when the entry may be presented to it.
        /// </summary>
        private void CapturePlayerShotTargets(PlayerShotProductionEntry entry, Peer except)
        {
            if (IsClient)
            {
                if (entry.context.host != null && entry.CanPresentTo(entry.context.host))
                    entry.targets.Add(CapturePlayerShotTarget(entry.context.host));
                return;
            }
            // The host considers client slots 1 to 3. It skips the except peer, which keeps a
            // relayed shot from going back to the client that sent it, and skips peers in recovery
            // or whose identity no longer checks out.
            for (int slot = 1; slot <= 3; slot++)
            {
                Peer peer = FindPeerBySlot(slot);
                if (peer == null || object.ReferenceEquals(peer, except) ||
                    !entry.CanPresentTo(peer) || peer.recoveryRequired ||
                    peer.transportRecoveryPending) continue;
                PlayerShotProductionTarget target = CapturePlayerShotTarget(peer);
                if (PlayerShotTargetIdentityCurrent(target)) entry.targets.Add(target);
            }
        }
        /// <summary>
        /// Accepts only the live context object and re-checks both caps, since the context or
        /// counts may have changed since BeginPlayerShotCapture.
        /// </summary>
        private bool RegisterPlayerShotProduction(PlayerShot shot, PlayerShotProductionContext context)
        {
            if (!PlayerShotProductionContextCurrent(context) ||
                !object.ReferenceEquals(context, playerShotProductionContext) ||
                playerShotLocalReserved >= 1024 ||
                playerShotProduction.Count >= 4096) return false;
            // The key combines slot and frame id. Kind 3 marks a neutral shell, version starts at
            // 1, and a model is pending unless the legacy model is in use.
            PlayerShotProductionEntry entry = new PlayerShotProductionEntry
            {
                key = PlayerShotKey(context.slot, shot.frame.id), id = shot.frame.id,
                slot = context.slot, context = context, owner = shot.ownerLease,
                local = shot, version = 1, neutralShell = shot.frame.kind == 3,
                observedAt = Time.unscaledTime, sampleMillis = SourceMillisNow(),
                modelPending = !PlayerShotModel.Legacy,
            };
            CapturePlayerShotTargets(entry, null);
            playerShotProduction.Add(entry.key, entry);
            // The list node is kept on the entry so RemovePlayerShotProduction can unlink it
            // without a search.
            entry.node = playerShotProductionOrder.AddLast(entry);
            playerShotLocalReserved++;
            return true;
        }
        /// <summary>
        /// An entry is current only while the table still holds this exact object under its key and
        /// its context is live.
        /// </summary>
        private bool PlayerShotProductionEntryCurrent(PlayerShotProductionEntry entry)
        {
            PlayerShotProductionEntry actual;
            if (entry == null || !playerShotProduction.TryGetValue(entry.key, out actual) ||
                !object.ReferenceEquals(actual, entry) || !PlayerShotProductionContextCurrent(entry.context))
                return false;
            // Local entries also need the present local owner lease, still tied to the present
            // lifetime.
            if (entry.local != null)
                return object.ReferenceEquals(entry.owner, localPlayerShotOwner) &&
                       object.ReferenceEquals(entry.owner.lifetime, playerShotLifetime);
            // Relayed entries need a current owner lease and an origin peer that is unchanged and
            // not recovering.
            return PlayerShotOwnerCurrent(entry.owner) &&
                   PlayerShotTargetIdentityCurrent(entry.origin) &&
                   !entry.origin.peer.recoveryRequired &&
                   !entry.origin.peer.transportRecoveryPending;
        }
        /// <summary>
        /// Confirms the shot still owns its table slot under the live context, so a shot from an
        /// older context or a replaced entry fails.
        /// </summary>
        private bool LocalPlayerShotProductionCurrent(PlayerShot shot, PlayerShotProductionContext context)
        {
            PlayerShotProductionEntry actual;
            return shot != null && context != null && object.ReferenceEquals(context, playerShotProductionContext) &&
                   playerShotProduction.TryGetValue(PlayerShotKey(context.slot, shot.frame.id), out actual) &&
                   object.ReferenceEquals(actual.local, shot) && PlayerShotProductionEntryCurrent(actual);
        }
        /// <summary>
        /// Does nothing unless the table still holds this same entry, so a stale or duplicate entry
        /// cannot remove its replacement.
        /// </summary>
        private void RemovePlayerShotProduction(PlayerShotProductionEntry entry)
        {
            PlayerShotProductionEntry actual;
            if (!playerShotProduction.TryGetValue(entry.key, out actual) ||
                !object.ReferenceEquals(entry, actual)) return;
            playerShotProduction.Remove(entry.key);
            if (entry.node != null && entry.node.List == playerShotProductionOrder)
            {
                // The round-robin cursor moves to the next node, wrapping to the first. When the
                // removed node is the only one, Next is null and First is the node itself, so the
                // cursor becomes null.
                if (object.ReferenceEquals(playerShotProductionCursor, entry.node))
                {
                    playerShotProductionCursor = entry.node.Next ?? playerShotProductionOrder.First;
                    if (object.ReferenceEquals(playerShotProductionCursor, entry.node))
                        playerShotProductionCursor = null;
                }
                playerShotProductionOrder.Remove(entry.node);
                entry.node = null;
            }
            // A local entry gives back its reservation. It unmaps its projectile only if the map
            // still points at this shot, and drops the shot's pending end (keyed by id) and
            // replay.
            if (entry.local != null)
            {
                playerShotLocalReserved--;
                PlayerShot current;
                Projectile projectile = entry.local.frame.projectile;
                if (!object.ReferenceEquals(projectile, null) &&
                    localPlayerShots.TryGetValue(projectile, out current) &&
                    object.ReferenceEquals(current, entry.local)) localPlayerShots.Remove(projectile);
                pendingPlayerShotEnds.Remove(entry.id);
                pendingPlayerShotReplays.Remove(entry.local);
            }
        }
        /// <summary>
        /// Finds the entry from the shot's own lease slot and frame id. Only the first call on a
        /// current entry acts; ended entries are ignored.
        /// </summary>
        private void EndPlayerShotProduction(PlayerShot shot, bool captureFinalPosition = false)
        {
            PlayerShotProductionEntry entry;
            if (shot == null || !playerShotProduction.TryGetValue(PlayerShotKey(shot.ownerLease.slot, shot.frame.id), out entry) ||
                !object.ReferenceEquals(entry.local, shot) || !PlayerShotProductionEntryCurrent(entry) || entry.ended) return;
            Projectile projectile = shot.frame.projectile;
            // The last position is read only while the local player still owns the projectile and
            // world sync has not taken it. The sprite's position is used, or the projectile's for
            // kind 3, and it is kept only if finite and within 1e5 units of the origin
            // (sqrMagnitude 1e10).
            if (captureFinalPosition && projectile != null &&
                projectile.Owner == entry.context.player && !PlayerShotTrackedByWorld(projectile))
            {
                try
                {
                    tk2dBaseSprite sprite = PlayerShotSprite(projectile);
                    if (sprite != null || shot.frame.kind == 3)
                    {
                        Vector3 p = sprite != null ? sprite.transform.position : projectile.transform.position;
                        if (IsFinite(p.x) && IsFinite(p.y) && IsFinite(p.z) && p.sqrMagnitude <= 1e10f)
                            shot.frame.position = p;
                    }
                }
                catch (Exception ex) { ShotDropLog("terminal-position", ex.Message); }
                // The entry is checked again before it is marked ended, so a removal or end that
                // happened during the read is not overridden.
                if (!PlayerShotProductionEntryCurrent(entry) || entry.ended) return;
            }
            // The final frame stops the shot and carries flag 16. It is sent in full, replayed for
            // 0.2 s, and made due to every target at once.
            shot.frame.velocity = Vector2.zero;
            shot.frame.flags |= 16;
            entry.ended = true;
            entry.sendDecision = PlayerShotSendDecision.Full;
            entry.replayUntil = Time.unscaledTime + 0.2f;
            float now = Time.unscaledTime;
            for (int i = 0; i < entry.targets.Count; i++) entry.targets[i].nextFrameAt = now;
            shot.replayUntil = entry.replayUntil;
            pendingPlayerShotEnds[shot.frame.id] = entry.replayUntil;
            pendingPlayerShotReplays.Add(shot);
        }
        /// <summary>
        /// Copies teammate shot records out of a received packet into relay entries. The packet's
        /// byte 6 gives the record count and bytes 8 to 11 the sequence. Records start at offset 24
        /// and are 52 bytes each, or 4-byte ids when ending.
        /// </summary>
        private void EnqueuePlayerShotRelay(byte[] packet, PlayerShotOwnerLease owner, Peer origin,
                                            bool ending, HashSet<uint> newEnds)
        {
            if (!PreparePlayerShotProduction() || !PlayerShotOwnerCurrent(owner)) return;
            PlayerShotProductionContext context = playerShotProductionContext;
            uint sequence = BitConverter.ToUInt32(packet, 8);
            for (int r = 0; r < packet[6]; r++)
            {
                int off = 24 + r * (ending ? 4 : 52);
                uint id = BitConverter.ToUInt32(packet, off);
                // Id 0 is skipped.
                if (id == 0) continue;
                ulong key = PlayerShotKey(owner.slot, id);
                PlayerShot shot = null;
                // An update is relayed only when the teammate shot exists under this exact owner
                // lease and has already taken this packet's sequence.
                if (!ending && (!teammateShots.TryGetValue(key, out shot) ||
                    !object.ReferenceEquals(shot.ownerLease, owner) || shot.frame.sequence != sequence))
                    continue;
                float observedAt = ending ? Time.unscaledTime : shot.frame.lastPacket;
                float age = Time.unscaledTime - observedAt;
                // An update whose shot was last heard 0.75 s ago or more, or whose age is not
                // finite or negative, counts as expired.
                if (!ending && (!IsFinite(age) || age < 0f || age >= 0.75f))
                { playerShotProductionExpired++; continue; }
                PlayerShotProductionEntry entry;
                // A stale entry under the same key is removed first, so a new one can take its
                // place.
                if (playerShotProduction.TryGetValue(key, out entry) &&
                    !PlayerShotProductionEntryCurrent(entry))
                { RemovePlayerShotProduction(entry); entry = null; }
                if (entry == null)
                {
                    // An end with no entry creates one only for ids listed in newEnds. Otherwise
                    // there is nothing to close. New relay entries share the 4096 cap but not the
                    // local 1024 reservation.
                    if (ending && (newEnds == null || !newEnds.Contains(id))) continue;
                    if (playerShotProduction.Count >= 4096)
                    { playerShotProductionCapacityDrops++; continue; }
                    entry = new PlayerShotProductionEntry
                    {
                        key = key, id = id, slot = owner.slot, context = context,
                        owner = owner, origin = CapturePlayerShotTarget(origin),
                        observedAt = observedAt,
                        neutralShell = shot != null && shot.frame.kind == 3,
                    };
                    CapturePlayerShotTargets(entry, origin);
                    playerShotProduction.Add(key, entry);
                    entry.node = playerShotProductionOrder.AddLast(entry);
                }
                if (entry.ended && !ending) continue;
                if (!ending)
                {
                    // Wraparound-safe ordering: the signed difference must be positive. Prior
                    // sequence 0xFFFFFFFF followed by 1 gives 2 and is taken, while a repeat gives
                    // 0 and is skipped.
                    if (entry.record != null && (int)unchecked(sequence - BitConverter.ToUInt32(entry.header, 8)) <= 0)
                        continue;
                }
                // An end keeps its 24-byte header separately and gets no replay window
                // (replayUntil is now), unlike a local end's 0.2 s.
                if (ending)
                {
                    if (entry.ended) continue;
                    if (entry.endHeader == null || entry.endHeader.Length != 24)
                        entry.endHeader = new byte[24];
                    Buffer.BlockCopy(packet, 0, entry.endHeader, 0, 24);
                    entry.ended = true;
                    entry.replayUntil = Time.unscaledTime;
                    continue;
                }
                // The header and record buffers are reused when already the right size.
                if (entry.header == null || entry.header.Length != 24)
                    entry.header = new byte[24];
                Buffer.BlockCopy(packet, 0, entry.header, 0, 24);
                if (entry.record == null || entry.record.Length != 52)
                    entry.record = new byte[52];
                Buffer.BlockCopy(packet, off, entry.record, 0, 52);
                entry.observedAt = observedAt;
                entry.version++;
                // While bit 0x10 of record byte 9 is clear, targets are refreshed from accepted
                // recipients. A slot's target is replaced by a new snapshot when it is retired or
                // refers to another connection, and added when missing. The origin peer is never
                // added.
                if ((entry.record[9] & 0x10) == 0)
                {
                    foreach (PlayerShotProductionTarget accepted in playerShotAcceptedRecipients)
                    {
                        if (!PlayerShotTargetIdentityCurrent(accepted) ||
                            !entry.CanPresentTo(accepted.peer) ||
                            object.ReferenceEquals(accepted.peer, origin) ||
                            accepted.peer.recoveryRequired ||
                            accepted.peer.transportRecoveryPending) continue;
                        int targetIndex = 0;
                        while (targetIndex < entry.targets.Count &&
                               entry.targets[targetIndex].slot != accepted.slot) targetIndex++;
                        if (targetIndex < entry.targets.Count &&
                            !entry.targets[targetIndex].retired &&
                            SamePlayerShotTarget(entry.targets[targetIndex], accepted)) continue;
                        PlayerShotProductionTarget current = CapturePlayerShotTarget(accepted.peer);
                        if (targetIndex < entry.targets.Count) entry.targets[targetIndex] = current;
                        else entry.targets.Add(current);
                    }
                }
            }
        }
        /// <summary>
        /// Drains at most 128 queued candidates per call, and stops once the window budget is gone.
        /// Each dequeued projectile leaves the dedupe set even when it is dropped.
        /// </summary>
        private void ProcessPlayerShotCaptureCandidates()
        {
            RefreshPlayerShotCaptureBudget();
            int count = Math.Min(128, playerShotCaptureCandidates.Count);
            for (int index = 0; index < count && playerShotCaptureRemaining > 0; index++)
            {
                PlayerShotCaptureCandidate candidate = playerShotCaptureCandidates.Dequeue();
                queuedPlayerShotCaptures.Remove(candidate.projectile);
                float age = Time.unscaledTime - candidate.queuedAt;
                // A candidate from a stale context is dropped without counting as expired. One
                // older than 0.75 s, or whose projectile was destroyed or went inactive, does
                // count.
                if (!PlayerShotProductionContextCurrent(candidate.context)) continue;
                if (age < 0f || age >= 0.75f ||
                    candidate.projectile == null || !candidate.projectile.gameObject.activeInHierarchy)
                { playerShotProductionExpired++; continue; }
                CaptureLocalPlayerShot(candidate.projectile);
            }
        }
        /// <summary>
        /// Walks StaticReferenceManager.AllProjectiles round-robin, at most 128 per call, resuming
        /// at playerShotRescanCursor. The count is rechecked on every step because the list may
        /// shrink, and the cursor wraps to 0.
        /// </summary>
        private void RescanPlayerShotCandidates()
        {
            int count = Math.Min(128, StaticReferenceManager.AllProjectiles.Count);
            for (int index = 0; index < count; index++)
            {
                if (StaticReferenceManager.AllProjectiles.Count == 0) return;
                if (playerShotRescanCursor >= StaticReferenceManager.AllProjectiles.Count)
                    playerShotRescanCursor = 0;
                Projectile p = StaticReferenceManager.AllProjectiles[playerShotRescanCursor++];
                if (p != null && p.gameObject.activeInHierarchy) CaptureLocalPlayerShot(p);
                // Stops as soon as a capture leaves the production context stale, since the rest
                // would be rejected anyway.
                if (!PlayerShotProductionContextCurrent(playerShotProductionContext)) return;
            }
        }
        /// <summary>
        /// Ends the shot but cuts its replay window to now, so its end is recorded in
        /// pendingPlayerShotEnds while no replay period follows. The projectile is unmapped while
        /// the entry stays in the table until its targets finish.
        /// </summary>
        private void RetireLocalPlayerShotWithoutReplay(PlayerShotProductionEntry entry, float now)
        {
            if (entry == null || entry.local == null) return;
            EndPlayerShotProduction(entry.local, false);
            if (!entry.ended || !PlayerShotProductionEntryCurrent(entry)) return;
            entry.replayUntil = now;
            entry.local.replayUntil = now;
            pendingPlayerShotEnds[entry.id] = now;
            Projectile projectile = entry.local.frame.projectile;
            PlayerShot current;
            if (!object.ReferenceEquals(projectile, null) &&
                localPlayerShots.TryGetValue(projectile, out current) &&
                object.ReferenceEquals(current, entry.local)) localPlayerShots.Remove(projectile);
        }
        /// <summary>
        /// Returns false when the entry was removed (stale, expired or complete) and true when it
        /// stays.
        /// </summary>
        private bool UpdatePlayerShotProductionEntry(PlayerShotProductionEntry entry)
        {
            if (!PlayerShotProductionEntryCurrent(entry))
            {
                RemovePlayerShotProduction(entry);
                playerShotProductionRetired++;
                return false;
            }
            float now = Time.unscaledTime;
            if (entry.local != null && !entry.ended)
            {
                Projectile localProjectile = entry.local.frame.projectile;
                // The shot is retired without replay once another owner holds the projectile or
                // world sync tracks it. It returns true so the entry lives on to deliver its end.
                if (localProjectile != null &&
                    (localProjectile.Owner != entry.context.player || PlayerShotTrackedByWorld(localProjectile)))
                {
                    RetireLocalPlayerShotWithoutReplay(entry, now);
                    return true;
                }
                // A destroyed or inactive projectile, or a missing sprite on any kind but 3, hands
                // the shot to ForgetLocalPlayerShot.
                if (localProjectile == null || !localProjectile.gameObject.activeInHierarchy ||
                    (entry.local.frame.kind != 3 &&
                     PlayerShotSprite(localProjectile) == null))
                {
                    ForgetLocalPlayerShot(localProjectile, true);
                }
                else
                {
                    // A read that throws counts as an invalid frame. The entry is checked again
                    // afterwards, in case the read changed production state.
                    bool valid;
                    try
                    {
                        ReadLocalPlayerShot(entry.local);
                        valid = PlayerShotLocalFrameValid(entry.local);
                    }
                    catch (Exception ex) { valid = false; ShotDropLog("production-frame", ex.Message); }
                    if (!PlayerShotProductionEntryCurrent(entry)) return false;
                    if (!valid)
                    {
                        playerShotProductionInvalidFrames++;
                        RetireLocalPlayerShotWithoutReplay(entry, now);
                        return true;
                    }
                    // A good frame refreshes the timestamps and bumps version, which marks the
                    // entry as changed.
                    entry.observedAt = now;
                    entry.sampleMillis = SourceMillisNow();
                    entry.version++;
                    // Only the host fans local shots out to accepted recipients, with the same
                    // slot replacement as in EnqueuePlayerShotRelay.
                    if (!IsClient)
                    {
                        foreach (PlayerShotProductionTarget accepted in playerShotAcceptedRecipients)
                        {
                            if (!PlayerShotTargetIdentityCurrent(accepted) ||
                                !entry.CanPresentTo(accepted.peer) ||
                                accepted.peer.recoveryRequired ||
                                accepted.peer.transportRecoveryPending) continue;
                            int targetIndex = 0;
                            while (targetIndex < entry.targets.Count &&
                                   entry.targets[targetIndex].slot != accepted.slot) targetIndex++;
                            if (targetIndex < entry.targets.Count &&
                                !entry.targets[targetIndex].retired &&
                                SamePlayerShotTarget(entry.targets[targetIndex], accepted)) continue;
                            PlayerShotProductionTarget current = CapturePlayerShotTarget(accepted.peer);
                            if (targetIndex < entry.targets.Count) entry.targets[targetIndex] = current;
                            else entry.targets.Add(current);
                        }
                    }
                    if (entry.modelPending) SeedPlayerShotModel(entry);
                    else if (entry.modelLinear) UpdatePlayerShotModelDecision(entry, now);
                }
            }
            // An entry not yet ended that has no frame for 0.75 s, or whose timestamp is in the
            // future, is removed as expired.
            if (!entry.ended && (now < entry.observedAt || now - entry.observedAt >= 0.75f))
            {
                RemovePlayerShotProduction(entry);
                playerShotProductionExpired++;
                return false;
            }
            // Completion needs the end replay to be over and each non-retired target to have sent
            // its end at least 1 s ago. With replayUntil 10.2 and firstEndAt 10.05, the entry goes
            // at 11.05.
            bool complete = entry.ended && now >= entry.replayUntil;
            foreach (PlayerShotProductionTarget target in entry.targets)
            {
                // A target is retired once its identity is stale, or when its peer is recovering
                // before the birth was sent. A neutral-shell entry also retires targets whose peer
                // lacks playerShotShell.
                if (!PlayerShotTargetIdentityCurrent(target) ||
                    (!target.birthSent && (target.peer.recoveryRequired || target.peer.transportRecoveryPending)))
                    target.retired = true;
                if (!target.retired && entry.neutralShell && !target.peer.playerShotShell)
                    target.retired = true;
                if (!target.retired && (!target.endSent || now - target.firstEndAt < 1f))
                    complete = false;
            }
            if (complete) { RemovePlayerShotProduction(entry); return false; }
            return true;
        }
        /// <summary>
        /// Requires a non-zero id, kind 1 to 3 and only the low four flag bits. It also needs
        /// finite values, position and velocity within 1e5 units, |scale| at most 100 and |height|
        /// at most 1000. UpdatePlayerShotProductionEntry runs it only on entries not yet ended, so
        /// the flag 16 that EndPlayerShotProduction sets never reaches it.
        /// </summary>
        private static bool PlayerShotLocalFrameValid(PlayerShot shot)
        {
            NetworkProjectile f = shot.frame;
            return f != null && f.id != 0 && f.kind >= 1 &&
                   f.kind <= 3 && (f.flags & -16) == 0 &&
                   IsFinite(f.position.x) && IsFinite(f.position.y) && IsFinite(f.position.z) &&
                   IsFinite(f.velocity.x) && IsFinite(f.velocity.y) && IsFinite(f.angle) &&
                   IsFinite(f.scale.x) && IsFinite(f.scale.y) && IsFinite(shot.height) &&
                   f.position.sqrMagnitude <= 1e10f && f.velocity.sqrMagnitude <= 1e10f &&
                   Mathf.Abs(f.scale.x) <= 100f && Mathf.Abs(f.scale.y) <= 100f &&
                   Mathf.Abs(shot.height) <= 1000f;
        }
    }
}
