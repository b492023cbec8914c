/*
 * Keeps one reliable message channel per peer for projectile reflection traffic. Hello, offer and
 * acknowledgement frames (kinds 1, 2 and 3) set up each channel, and kind 4 frames carry channel
 * packets. A per-frame tick drains inbound messages under an eight-message budget, runs the retry
 * and lease hooks, publishes snapshots and flushes outboxes. The tick can re-enter itself on a
 * client while a Grant is being handled, and it shares the busy flag, the grant-dispatch flag and
 * the per-peer budgets with that nested call. The rest of the file pools NetworkProjectile state
 * for host and client and installs the Harmony patches that capture enemy, trap, gun and spawned
 * projectiles.
 */
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// An outer call does the full work. A nested call is accepted only on a client while a
        /// Grant handler is running; every other re-entry returns at once. A nested call skips
        /// hellos, offers, pending snapshots, retries and publishing, and only drains and flushes
        /// within the budgets the outer call has left.
        /// </summary>
        private void TickProjectileReflectionTransport()
        {
            // True when an outer tick is already on the stack.
            var nestedGrantDispatch = reflectionTransportBusy;
            if (nestedGrantDispatch && (!IsClient || !reflectionTransportGrantDispatch || reflectionTransportTickBudgets == null)) return;
            // Saved so the finally block can give the outer Grant dispatch its flag back when this
            // nested call ends.
            var previousGrantDispatch = reflectionTransportGrantDispatch;
            reflectionTransportBusy = true;
            // Starts as false for this tick and is raised only around each Grant handler call
            // below.
            reflectionTransportGrantDispatch = false;
            if (!nestedGrantDispatch)
            {
                // Only the outer tick resets budgets. A nested tick keeps them, so the
                // eight-message limits cover both calls together.
                if (reflectionTransportTickBudgets == null)
                    reflectionTransportTickBudgets = new Dictionary<PeerHandle, ReflectionTransportTickBudget>();
                else reflectionTransportTickBudgets.Clear();
            }
            // Ticks come from a stack pool because a nested tick needs its own peer list while the
            // outer tick's list is still being walked.
            var tick = reflectionTransportTicks.Count == 0 ? new ReflectionTransportTick(this) : reflectionTransportTicks.Pop();
            try
            {
                if (nestedGrantDispatch)
                {
                    // A nested tick stops if the transport scope changed during the Grant handling
                    // that triggered it.
                    if (!ReflectionTransportScopeCurrent(reflectionTransportScope)) return;
                }
                else
                {
                    if (!EnsureProjectileReflectionTransport()) return;
                    // The peers are copied to a list first, so stale peers are closed outside the
                    // loop over reflectionTransportPeers.
                    foreach (var peer in reflectionTransportPeers.Values) tick.peers.Add(peer);
                    foreach (var peer in tick.peers) if (!ReflectionTransportPeerCurrent(peer)) CloseReflectionTransportPeer(peer);
                    tick.peers.Clear();
                    // Called on a client for its effect on the peer table before the list is
                    // rebuilt; the return value is not used.
                    if (IsClient) GetReflectionTransportPeer(manualPeer);
                }
                var now = Time.unscaledTime;
                // The list is built again after stale peers are closed, and this second copy is
                // what the handlers below run against.
                foreach (var peer in reflectionTransportPeers.Values) tick.peers.Add(peer);
                foreach (var peer in tick.peers)
                {
                    // A peer made stale by an earlier peer's work in this loop is skipped.
                    if (!ReflectionTransportPeerCurrent(peer)) continue;
                    // A client sends hello every 0.25 s until the handshake is ready and every 1 s
                    // after that, as judged by ReflectionTransportDue against lastHello.
                    if (!nestedGrantDispatch && IsClient && ReflectionTransportDue(now, peer.lastHello, peer.ready ? 1f : 0.25f))
                    {
                        peer.lastHello = now;
                        SendReflectionTransportPacket(peer, ProjectileReflectionTransportWire.EncodeHello((byte)peer.scope.slot, peer.clientGeneration, peer.challenge, peer.scope.binding, peer.identityBinding));
                    }
                    // The host repeats its offer every 0.25 s while a channel exists but the
                    // client has not yet acknowledged it.
                    if (!nestedGrantDispatch && !IsClient && !peer.ready && peer.delivery != null && ReflectionTransportDue(now, peer.lastOffer, .25f))
                    {
                        peer.lastOffer = now;
                        SendReflectionTransportOffer(peer);
                    }
                    // Checked again because the sends above can change the peer's state before
                    // messages are drained.
                    if (!ReflectionTransportPeerCurrent(peer) || !peer.ready || peer.delivery == null) continue;
                    var channel = peer.delivery;
                    // Budgets are taken from a list pool by position. The Nth peer to get a budget
                    // this tick takes pool entry N, and the pool grows by one when it runs out.
                    // Example: a third peer gets index 2; if the pool has two entries, a new one
                    // is added and used.
                    if (!reflectionTransportTickBudgets.TryGetValue(peer.handle, out var budget))
                    {
                        var budgetIndex = reflectionTransportTickBudgets.Count;
                        if (budgetIndex == reflectionTransportBudgetPool.Count) reflectionTransportBudgetPool.Add(new ReflectionTransportTickBudget());
                        budget = reflectionTransportBudgetPool[budgetIndex];
                        budget.consumed = budget.sent = 0;
                        reflectionTransportTickBudgets.Add(peer.handle, budget);
                    }
                    if (!nestedGrantDispatch) ApplyPendingProjectileReflectionSnapshots(peer);
                    // At most eight messages per peer are handled each tick, and a nested call
                    // counts toward the same total. Messages are peeked first, so an early break
                    // leaves them at the head for a later tick.
                    while (budget.consumed < 8 && PeekProjectileReflectionMessage(peer.handle, out var inbound))
                    {
                        var kind = inbound.message.Kind;
                        var routine = kind == ProjectileReflectionMessageKind.Snapshot || kind == ProjectileReflectionMessageKind.LeaseQuery || kind == ProjectileReflectionMessageKind.LeaseReply;
                        // Snapshot, LeaseQuery and LeaseReply messages are always handled. Any
                        // other kind stays queued until an authority or grant handler is
                        // installed.
                        if (!routine && inboundProjectileReflectionAuthority == null && inboundProjectileReflectionGrant == null) break;
                        var grant = kind == ProjectileReflectionMessageKind.Grant;
                        // A Grant is consumed before it is handled, so a nested tick started by
                        // its handler cannot peek the same Grant again. If the consume fails,
                        // draining stops.
                        if (grant && !ConsumeProjectileReflectionMessage(inbound)) break;
                        budget.consumed++;
                        // The flag stays raised only while this handler runs, and the finally
                        // block lowers it even if the handler throws.
                        reflectionTransportGrantDispatch = grant;
                        bool handled;
                        try { handled = kind == ProjectileReflectionMessageKind.Snapshot ? HandleProjectileReflectionSnapshot(peer, inbound.message.Snapshot) : HandleInboundProjectileReflection(peer, inbound.message); }
                        finally { reflectionTransportGrantDispatch = false; }
                        // A Snapshot or LeaseQuery that was not handled stays at the head so it is
                        // retried next tick. Any other non-Grant message is consumed whether or
                        // not it was handled. A failed consume also ends the loop.
                        if ((!handled && (kind == ProjectileReflectionMessageKind.Snapshot || kind == ProjectileReflectionMessageKind.LeaseQuery)) || (!grant && !ConsumeProjectileReflectionMessage(inbound))) break;
                    }
                    // The time is read again because the handlers may have run for part of the
                    // frame.
                    now = Time.unscaledTime;
                    if (!nestedGrantDispatch)
                    {
                        // The retry hooks are optional delegates and are skipped when unset.
                        if (retryProjectileReflectionGrants != null) retryProjectileReflectionGrants(peer);
                        QueueProjectileReflectionLeaseQueries(peer, now);
                        if (retryProjectileReflectionReports != null) retryProjectileReflectionReports(peer, now);
                        PublishProjectileReflectionSnapshots(channel, peer.publishedReflections);
                    }
                    // No flush is needed when nothing is queued.
                    if (channel.OutboxCount == 0) continue;
                    // These fields are set on the pooled tick for use while Flush calls tick.send.
                    tick.peer = peer;
                    tick.channel = channel;
                    tick.budget = budget;
                    // The send limit is whatever is left of the eight-packet budget after earlier
                    // sends, including those made by the outer and nested ticks.
                    channel.Flush(now, tick.send, 8 - budget.sent);
                }
            }
            finally
            {
                // References are cleared before the tick goes back to the pool, so it keeps no
                // peer, channel or budget alive.
                tick.peers.Clear();
                tick.peer = null;
                tick.channel = null;
                tick.budget = null;
                reflectionTransportTicks.Push(tick);
                // The outer tick leaves the flag false. A nested tick puts back the outer value,
                // which was true when it was admitted.
                reflectionTransportGrantDispatch = !nestedGrantDispatch ? false : previousGrantDispatch;
                if (!nestedGrantDispatch)
                {
                    // Only the outer tick releases the busy flag and the shared budgets.
                    reflectionTransportBusy = false;
                    reflectionTransportTickBudgets.Clear();
                }
            }
        }
        /// <summary>
        /// Every rejection adds one to reflectionTransportRejected and returns without a reply. A
        /// host accepts kinds 1 and 3, a client accepts kind 2, and either side accepts kind 4 once
        /// ready.
        /// </summary>
        private void HandleProjectileReflectionTransport(byte[] packet, PeerHandle source)
        {
            if (!ProjectileReflectionTransportWire.TryRead(packet, out var frame) || !EnsureProjectileReflectionTransport()) { reflectionTransportRejected++; return; }
            var peer = GetReflectionTransportPeer(source);
            // A client checks the frame against its identity binding and a host checks it against
            // the peer's binding. A zero binding, a mismatch with the envelope, or the wrong slot
            // rejects the frame.
            var expected = peer == null ? 0u : IsClient ? peer.identityBinding : peer.binding;
            if (peer == null || expected == 0 || currentEnvelopeBinding != expected || frame.Slot != peer.slot)
            { reflectionTransportRejected++; return; }
            if (!IsClient && frame.Kind == 1)
            {
                // The hello must carry the right bindings and must not move the client generation
                // backward. Example: with the stored generation 5 and challenge A, generation 4 is
                // rejected, generation 5 with challenge B is rejected, generation 5 with challenge
                // A only resends the offer, and generation 6 builds a new channel.
                if (frame.ClientBinding != peer.binding || frame.HostBinding != peer.scope.binding || frame.ClientGeneration < peer.clientGeneration || (frame.ClientGeneration == peer.clientGeneration && frame.Challenge != peer.challenge)) { reflectionTransportRejected++; return; }
                if (frame.ClientGeneration != peer.clientGeneration)
                {
                    // Host generations come from a counter that refuses to reach ulong.MaxValue,
                    // so the counter never wraps.
                    if (reflectionTransportNextHost >= ulong.MaxValue - 1) { reflectionTransportRejected++; return; }
                    // A new client generation drops the old channel and every per-peer queue, and
                    // the peer stays not ready until its acknowledgement arrives.
                    if (peer.delivery != null) peer.delivery.Close();
                    peer.publishedReflections.Clear();
                    peer.leaseQueries.Clear();
                    peer.pendingReflections.Clear();
                    peer.leaseQueryCursor = 0;
                    peer.ready = false;
                    peer.clientGeneration = frame.ClientGeneration;
                    peer.challenge = frame.Challenge;
                    peer.hostGeneration = ++reflectionTransportNextHost;
                    // The route's local participant is slot 0 with the scope's authority and host
                    // binding. The remote participant is the client's slot, incarnation and
                    // binding, and each new channel gets a fresh Guid.
                    peer.delivery = new ProjectileReflectionMessageDelivery(new ProjectileReflectionDeliveryRoute(peer.scope.session, peer.scope.branch, peer.scope.authority, (ushort)peer.scope.floor, Guid.NewGuid(), new ProjectileReflectionParticipant(0, peer.scope.authority, peer.scope.binding), new ProjectileReflectionParticipant((byte)peer.slot, peer.incarnation, peer.binding)));
                }
                // lastOffer is reset so the tick does not send a second offer right after this
                // one.
                peer.lastOffer = Time.unscaledTime;
                SendReflectionTransportOffer(peer);
            }
            else if (IsClient && frame.Kind == 2)
            {
                var route = frame.Route;
                // The offer must echo the client's current generation and challenge and must not
                // lower the host generation. Its route must match this scope. A repeated host
                // generation is accepted only if the existing channel's route equals the reversed
                // offer route.
                if (frame.ClientGeneration != peer.clientGeneration || frame.Challenge != peer.challenge || frame.HostGeneration < peer.hostGeneration || route.WireSession != peer.scope.session || route.Floor != peer.scope.floor || route.Remote.Slot != peer.scope.slot || route.Remote.ConnectionGeneration != peer.scope.binding || route.Local.ConnectionGeneration != peer.identityBinding || (frame.HostGeneration == peer.hostGeneration && (peer.delivery == null || !peer.delivery.Route.Same(route.Reverse())))) { reflectionTransportRejected++; return; }
                if (frame.HostGeneration != peer.hostGeneration)
                {
                    if (peer.delivery != null) peer.delivery.Close();
                    peer.publishedReflections.Clear();
                    peer.leaseQueries.Clear();
                    peer.pendingReflections.Clear();
                    peer.leaseQueryCursor = 0;
                    peer.hostGeneration = frame.HostGeneration;
                    // The client's channel uses the reversed route, so local and remote are seen
                    // from the client's side.
                    peer.delivery = new ProjectileReflectionMessageDelivery(route.Reverse());
                }
                peer.ready = true;
                // The kind 3 acknowledgement goes out on every accepted offer, so a lost
                // acknowledgement is covered when the host resends its offer.
                SendReflectionTransportPacket(peer, ProjectileReflectionTransportWire.EncodeOffer(3, peer.clientGeneration, peer.challenge, peer.hostGeneration, route));
            }
            else if (!IsClient && frame.Kind == 3)
            {
                // The acknowledgement must match the current handshake exactly, route included,
                // before the host marks the peer ready.
                if (peer.delivery == null || frame.ClientGeneration != peer.clientGeneration || frame.Challenge != peer.challenge || frame.HostGeneration != peer.hostGeneration || !peer.delivery.Route.Same(frame.Route)) { reflectionTransportRejected++; return; }
                peer.ready = true;
            }
            else if (frame.Kind == 4 && peer.ready && peer.delivery != null)
            {
                var channel = peer.delivery;
                if (!channel.Receive(frame.Packet, channel.Route.Remote, out var receipt)) { reflectionTransportRejected++; return; }
                // A receipt is sent back only if the peer is still current and still owns the same
                // channel object that took the packet.
                if (receipt != null && ReflectionTransportPeerCurrent(peer) && ReferenceEquals(channel, peer.delivery)) SendReflectionTransportPacket(peer, ProjectileReflectionTransportWire.WrapDelivery(receipt));
            }
            else { reflectionTransportRejected++; return; }
        }
        /// <summary>
        /// Returns false when the peer is missing, stale, not ready or without a channel, or when
        /// the channel refuses the message.
        /// </summary>
        private bool QueueProjectileReflectionMessage(PeerHandle target, ProjectileReflectionMessage message)
            { return reflectionTransportPeers.TryGetValue(target, out var peer) && ReflectionTransportPeerCurrent(peer) && peer.ready && peer.delivery != null && peer.delivery.TryEnqueue(message, out _); }
        /// <summary>
        /// Peeking leaves the message in the channel. The returned record holds the peer, the
        /// channel and the sequence so it can be consumed later.
        /// </summary>
        private bool PeekProjectileReflectionMessage(PeerHandle source, out ReflectionTransportInbound inbound)
        {
            inbound = null;
            if (!reflectionTransportPeers.TryGetValue(source, out var peer) || !ReflectionTransportPeerCurrent(peer) || !peer.ready || peer.delivery == null || !peer.delivery.TryPeek(out var sequence, out var message)) return false;
            inbound = new ReflectionTransportInbound { owner = peer, channel = peer.delivery, message = message, sequence = sequence };
            return true;
        }
        /// <summary>
        /// The consume goes through only if the peer still uses the channel the message was peeked
        /// from. This keeps a sequence number from an old channel off a new one.
        /// </summary>
        private bool ConsumeProjectileReflectionMessage(ReflectionTransportInbound inbound) { return inbound != null && ReflectionTransportPeerCurrent(inbound.owner) && ReferenceEquals(inbound.channel, inbound.owner.delivery) && inbound.channel.Consume(inbound.sequence); }
        /// <summary>
        /// Handlers run in order (authority, then grant, then lease lookup), and the first one to
        /// return true ends the chain.
        /// </summary>
        private bool HandleInboundProjectileReflection(ReflectionTransportPeer peer, ProjectileReflectionMessage message)
        {
            if (message == null) return false;
            if (inboundProjectileReflectionAuthority != null && inboundProjectileReflectionAuthority(peer, message)) return true;
            if (inboundProjectileReflectionGrant != null && inboundProjectileReflectionGrant(peer, message)) return true;
            return HandleProjectileReflectionLeaseLookup(peer, message);
        }
        /// <summary>
        /// A grant is issued only when the authority is Stopped, the endpoint is not VisualOnly,
        /// the caller has no request pending and the request is newly applied. The endpoint must
        /// release with a captured stopped state, and the authority must confirm the release to its
        /// holder. Any earlier failure returns false with a null grant.
        /// </summary>
        internal static bool ArbitrateProjectileReflectionRequest(ProjectileReflectionHandoff authority, ProjectileReflectionEndpoint endpoint, ProjectileReflectionRequest request, ProjectileReflectionParticipant requester, Func<uint> captureStoppedState, bool callerPending, out ProjectileReflectionGrant grant)
        {
            grant = null;
            if (authority == null || endpoint == null || request == null || !request.IsValid || captureStoppedState == null || !requester.IsValid) return false;
            if (authority.Phase != ProjectileReflectionHandoffPhase.Stopped || endpoint.ExecutionState == ProjectileReflectionEndpointState.VisualOnly) return false;
            if (callerPending) return false;
            var requestResult = authority.Receive(request, requester, Time.unscaledTime, true);
            // A duplicate of a request already applied is refused, so one request cannot produce a
            // second grant.
            if (requestResult.Outcome != RemoteStateResultKind.Applied || requestResult.State == MessageApplyState.DuplicateSame) return false;
            uint stoppedState;
            if (!endpoint.TryRelease(request, captureStoppedState, out stoppedState)) return false;
            // The holder is read after Receive and TryRelease have run, so the grant goes to the
            // holder as it stands after those calls.
            var grantHolder = authority.Holder;
            return authority.ConfirmReleased(request, grantHolder, stoppedState, out grant) && grant != null;
        }
        /// <summary>
        /// Rent first moves states retired in earlier frames into the pool.
        /// </summary>
        private NetworkProjectile RentHostNetworkProjectile()
        {
            RecycleHostProjectileStates();
            return hostProjectileStatePool.Count > 0 ? hostProjectileStatePool.Pop() : new NetworkProjectile();
        }
        private void ReturnHostNetworkProjectile(NetworkProjectile state)
        {
            RecycleHostProjectileStates();
            // Returned states wait in the retired list and are reset and pooled in a later frame,
            // so a state returned this frame is not handed out again within it. Once the pool and
            // retired list hold 512 states together, further returns are dropped.
            if (hostProjectileStatePool.Count + retiredHostProjectileStates.Count < 512) retiredHostProjectileStates.Add(state);
        }
        private void RecycleHostProjectileStates()
        {
            var frame = Time.frameCount;
            // Recycling runs at most once per Time.frameCount value.
            if (hostProjectileRetirementFrame == frame) return;
            hostProjectileRetirementFrame = frame;
            foreach (var state in retiredHostProjectileStates)
            {
                state.ResetForPool();
                hostProjectileStatePool.Push(state);
            }
            retiredHostProjectileStates.Clear();
        }
        private NetworkProjectile RentClientNetworkProjectile()
        {
            return clientProjectileStatePool.Count > 0 ? clientProjectileStatePool.Pop() : new NetworkProjectile();
        }
        /// <summary>
        /// Ignored off a client, and ignored while the id is still a key in any of the four
        /// projectile tables, so a state still in use is never reset.
        /// </summary>
        private void ReturnClientNetworkProjectile(NetworkProjectile state)
        {
            if (state == null || !IsClient) return;
            var id = state.id;
            if (remoteProjectiles.ContainsKey(id) || pendingProjectiles.ContainsKey(id) || preparedProjectiles.ContainsKey(id) || hostProjectiles.ContainsKey(id)) return;
            state.ResetForPool();
            // The client pool is capped at 512; a state returned past the cap is reset and then
            // dropped.
            if (clientProjectileStatePool.Count < 512) clientProjectileStatePool.Push(state);
        }
        private void InstallProjectileHooks(Harmony harmony)
        {
            InstallProjectileDestroyAudioHooks(harmony);
            InstallProjectileReflectionHooks(harmony);
            InstallMeleeBlankHooks(harmony);
            InstallNativeCombatOwnerHooks(harmony);

            // Only the seven-argument overload is patched, and the postfix receives the created
            // GameObject.
            harmony.Patch(typeof(AIBulletBank).GetMethod("CreateProjectileFromBank", new[] { typeof(Vector2), typeof(float), typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("EnemyBankProjectileCreated")));
            // Meduzi can spawn through this private handler instead of CreateProjectileFromBank.
            harmony.Patch(AccessTools.Method(typeof(AIBulletBank), "BulletSpawnedHandler"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MeduziBulletSpawned")));
            // A bullet script may fire through a bank other than its actor's own.  Record the owning enemy so those
            // projectiles keep their real owner.
            harmony.Patch(AccessTools.Method(typeof(BulletScriptSource), "Initialize"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("EnemyBulletScriptInitializing")));
            // Clears the owner recorded when the script source was initialized.
            harmony.Patch(AccessTools.Method(typeof(BulletScriptSource), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("EnemyBulletScriptDestroyed")));
            InstallMeduziProjectileHooks(harmony);
            harmony.Patch(typeof(Projectile).GetMethod("Update"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkProjectileUpdate")));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "DieInAir"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ObserveRemoteProjectileAirDeath)));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "HandleDestruction"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ObserveRemoteProjectileDestruction)));
            harmony.Patch(AccessTools.Method(typeof(ExplosiveModifier), "Explode"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ObserveRemoteProjectileExplosion)));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "HandleHitEffectsTileMap"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ObserveRemoteProjectileTileImpact)));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "HandleHitEffectsEnemy"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ObserveRemoteProjectileEnemyImpact)));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "HandleHitEffectsObject"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ObserveRemoteProjectileObjectImpact)));

            // Gun module shots and beams are observed through one transpiler.
            var gunShotObserver = new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ObserveGunShotModule));
            harmony.Patch(AccessTools.Method(typeof(Gun), "ShootSingleProjectile"), transpiler: gunShotObserver);
            harmony.Patch(AccessTools.Method(typeof(Gun), "BeginFiringBeam"), transpiler: gunShotObserver);
            // A prefix, so it runs before the projectile's own OnDestroy.
            harmony.Patch(AccessTools.Method(typeof(Projectile), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(OnWatchedProjectileDestroying)));

            // Pooled projectiles reuse a Projectile object; reset its replica identity when it is spawned or despawned.
            harmony.Patch(typeof(Projectile).GetMethod("OnSpawned"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkProjectileReused")));
            // The same handler is used on both the spawn and despawn paths.
            harmony.Patch(typeof(Projectile).GetMethod("OnDespawned"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkProjectileReused")));
            // Cart turrets fire from their own update.
            var cartTurretUpdate = AccessTools.Method(typeof(CartTurretController), "Update");
            // This patch is optional; if the method is missing, the final log line says so.
            if (cartTurretUpdate != null)
                harmony.Patch(cartTurretUpdate,
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(CartTurretUpdatePostfix))));

            // A prefix and postfix pair brackets the trap firing.
            var trapFire = AccessTools.Method(typeof(ProjectileTrapController), "TriggerTrap",
                new[] { typeof(SpeculativeRigidbody) });
            if (trapFire != null)
                harmony.Patch(trapFire,
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ProjectileTrapFirePrefix))),
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ProjectileTrapFirePostfix))));
            else LogBoth("ProjectileTrapController.TriggerTrap missing: module-shot capture disabled.");

            // Projectiles spawned directly through the spawn manager are captured after they exist.
            var spawnProjectile = AccessTools.Method(typeof(SpawnManager), "SpawnProjectile",
                new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) });
            if (spawnProjectile != null)
                harmony.Patch(spawnProjectile,
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(SpawnProjectileCapturePostfix))));
            else LogBoth("SpawnManager.SpawnProjectile missing: module-shot capture disabled.");

            // Written once the patches above have been applied.
            LogBoth("Enemy projectile capture and replica hooks applied" + (cartTurretUpdate == null ? " [CartTurretController.Update missing]" : "") + ".");
        }
        /// <summary>
        /// Sends a spawned bullet through the same capture path as CreateProjectileFromBank, using
        /// the bullet's bank name and its projectile's GameObject.
        /// </summary>
        public static void MeduziBulletSpawned(AIBulletBank __instance, global::Brave.BulletScript.Bullet bullet)
        {
            var projectile = bullet == null ? null : bullet.Projectile; if (projectile == null || __instance == null) return;
            EnemyBankProjectileCreated(__instance, bullet.BankName, projectile.gameObject);
        }
        /// <summary>
        /// Runs only on a hosting, started session. It records an owner only for banks that are not
        /// the actor's own bank. A live enemy id is preferred, the dying-VFX id is used as a
        /// fallback, and a negative id is not recorded.
        /// </summary>
        public static void EnemyBulletScriptInitializing(BulletScriptSource __instance)
        {
            var mod = Instance;
            if (mod == null || mod.IsClient || !mod.hosting || !mod.sessionStarted) return;
            var bank = __instance.BulletManager;
            var aiActor = bank != null ? bank.aiActor : null;
            if (aiActor == null || bank == aiActor.bulletBank) return;
            int id;
            if (!mod.TryFindEnemyActor(aiActor, out id)) id = mod.EnemyVfxDyingIdFor(aiActor); // rescue corpse owners too
            if (id >= 0) mod.enemyScriptOwners[bank] = id;
        }
        public static void EnemyBulletScriptDestroyed(BulletScriptSource __instance)
        {
            var mod = Instance;
            // Casting to object skips Unity's overloaded null check, so an entry is removed even
            // when its bank has already been destroyed.
            if (mod != null && ((object)__instance.BulletManager) != null) mod.enemyScriptOwners.Remove(__instance.BulletManager);
        }

        /// <summary>
        /// Returns the index of the first entry in the actor's own bank whose prefab projectile
        /// matches, or -1 when there is no actor bank, no projectile or no match.
        /// </summary>
        private static int MeduziBankProjectileIndex(AIBulletBank bank, string bulletName, Projectile projectile)
        {
            var actorBank = bank != null && bank.aiActor != null ? bank.aiActor.bulletBank : null;
            if (actorBank == null || projectile == null) return -1;
            for (int i = 0; i < actorBank.Bullets.Count; i++)
            {
                var entry = actorBank.Bullets[i];
                if (entry.BulletObject != null && ProjectileMatches(entry.BulletObject.GetComponent<Projectile>(), projectile, true)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Routing runs in order: forge hammer capture, then LotJ banks, statue root banks and
        /// banks with neither an actor nor a script owner, which all go to the trap path. Only a
        /// host goes past those checks to register an enemy projectile.
        /// </summary>
        public static void EnemyBankProjectileCreated(AIBulletBank __instance, string bulletName, GameObject __result)
        {
            var mod = Instance;
            if (mod == null || __result == null || __instance == null) return;
            if (mod.TryCaptureForgeHammerProjectile(__instance, bulletName, __result)) return;
            if (mod.IsLotJBank(__instance)) { mod.HandleTrapBankProjectile(__instance, bulletName, __result, true); return; }
            if (IsStatueRootBank(__instance)) { mod.HandleTrapBankProjectile(__instance, bulletName, __result, false); return; }
            int ownerEnemy;
            bool boundOwner = mod.enemyScriptOwners.TryGetValue(__instance, out ownerEnemy);
            // A bank with neither an actor nor a recorded script owner is handled as a trap bank.
            if (__instance.aiActor == null && !boundOwner) { mod.HandleTrapBankProjectile(__instance, bulletName, __result, false); return; }
            if (mod.IsClient || !mod.hosting) return;
            // The owner comes from the script-owner record first, then a live enemy, then the
            // dying-VFX id. A negative id drops the projectile.
            if (!boundOwner && !mod.TryFindEnemyActor(__instance.aiActor, out ownerEnemy)) { ownerEnemy = mod.EnemyVfxDyingIdFor(__instance.aiActor); if (ownerEnemy < 0) return; }
            // IndexOf returns -1 when the entry returned by GetBullet is not in the bank's list,
            // and that value is rejected below.
            var bullet = __instance.GetBullet(bulletName); int index = __instance.Bullets.IndexOf(bullet);
            if (__instance.aiActor != null && __instance.aiActor.EnemyGuid == MeduziMuzzleGuid)
            {
                // For this enemy the index is taken from the actor's own bank by matching the
                // prefab instead of the name.
                var projectile = __result.GetComponent<Projectile>(); index = MeduziBankProjectileIndex(__instance, bulletName, projectile);
                if (mod.meduziBankCaptureLogs.Add(__instance.GetInstanceID()))
                    mod.LogBoth("meduzi bank projectile host bank=" + __instance.name + " aiActor=" + __instance.aiActor.name + " bullet=" + bulletName + " index=" + index + " owner=" + ((projectile != null && projectile.Owner != null) ? 1 : 0));
            }
            // The index must lie between 0 and TrapOwnerFamily before it is cast to ushort for
            // registration.
            if (index < 0 || index > TrapOwnerFamily) return;
            mod.RegisterHostProjectile(__result.GetComponent<Projectile>(), ownerEnemy, 0, (ushort)index, 0, 0);
        }
    }
}
