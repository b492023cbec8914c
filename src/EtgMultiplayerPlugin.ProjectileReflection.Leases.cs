/*
 * Manages reflection leases for projectiles on both ends of a session and hooks the game's bullet
 * reflection and projectile spawn calls. A client's QueueProjectileReflectionLeaseQueries sends
 * lease queries for remote projectiles, each kept as a pending entry in peer.leaseQueries under
 * the projectile id. The host answers in HandleProjectileReflectionLeaseLookup through
 * ReadHostProjectileReflectionLease. ApplyProjectileReflectionLeaseReply checks the reply's nonce,
 * channel, age and version before storing it on the NetworkProjectile, and
 * TryGetProjectileReflectionLease then hands it out. The Harmony prefixes and finalizers keep a
 * static stack of invocation records and spawn records, and the last helpers map actors to and
 * from network identities.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns true as soon as any non-null charge projectile reflects incoming bullets. A null
        /// module, a null list or an empty list gives false.
        /// </summary>
        private static bool ModuleCanReflectProjectiles(ProjectileModule module)
        {
            if (module == null || module.chargeProjectiles == null) return false;
            foreach (var charge in module.chargeProjectiles) if (charge != null && charge.ReflectsIncomingBullets) return true;
            return false;
        }

        /// <summary>
        /// A lease is wanted while prefetch is on or the demand window is still open. Otherwise the
        /// native reflectability check decides. That check runs once per state and is cached in the
        /// nullable reflectionLeaseNativeSource.
        /// </summary>
        private bool WantsProjectileReflectionLease(NetworkProjectile state, float now)
        {
            if (reflectionLeasePrefetch || now < state.reflectionLeaseDemandUntil) return true;
            if (!state.reflectionLeaseNativeSource.HasValue) state.reflectionLeaseNativeSource = ProjectileReflectionAgunimNative.IsReflectable(state.projectile);
            return state.reflectionLeaseNativeSource.Value;
        }

        /// <summary>
        /// Opens a 4-second demand window in unscaled time, but only for a state that is still
        /// current for this exact projectile object. For example, a note at t=10 keeps
        /// WantsProjectileReflectionLease true until t=14.
        /// </summary>
        private void NoteProjectileReflectionLeaseDemand(uint id, Projectile projectile)
        {
            NetworkProjectile state;
            if (remoteProjectiles.TryGetValue(id, out state) && ReflectionLeaseObjectCurrent(state, projectile))
                state.reflectionLeaseDemandUntil = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// Client-only identity check. The state must not be retired or quarantined, must still
        /// point at this same projectile object, and its id must not be removed. The id must also
        /// map back to this very state object, and the reverse projectile-to-id map must agree. A
        /// recycled projectile or a replaced state therefore fails.
        /// </summary>
        private bool ReflectionLeaseObjectCurrent(NetworkProjectile state, Projectile projectile)
        {
            uint id;
            NetworkProjectile current;
            return IsClient && state != null && !state.reflectionLeaseRetired && projectile != null &&
                !NativeReflectionQuarantined(projectile) &&
                object.ReferenceEquals(state.projectile, projectile) && !removedProjectileIds.Contains(state.id) &&
                remoteProjectiles.TryGetValue(state.id, out current) && object.ReferenceEquals(current, state) &&
                remoteProjectileIds.TryGetValue(projectile, out id) && id == state.id;
        }

        /// <summary>
        /// Does nothing unless the projectile, id and state maps all agree. Setting
        /// reflectionLeaseRetired makes ReflectionLeaseObjectCurrent fail from then on. Pending
        /// queries are dropped on every peer, but only those made for this same projectile object,
        /// so a query under a reused id stays.
        /// </summary>
        private void RetireProjectileReflectionLease(Projectile projectile)
        {
            uint id;
            NetworkProjectile state;
            if (projectile == null || !remoteProjectileIds.TryGetValue(projectile, out id) ||
                !remoteProjectiles.TryGetValue(id, out state) || !object.ReferenceEquals(state.projectile, projectile))
                return;
            state.reflectionLeaseRetired = true;
            state.reflectionLease = null;
            state.reflectionLeaseChannel = null;
            state.reflectionLeaseProjectile = null;
            PendingReflectionLeaseQuery query;
            foreach (ReflectionTransportPeer peer in reflectionTransportPeers.Values)
                if (peer.leaseQueries.TryGetValue(id, out query) && object.ReferenceEquals(query.projectile, projectile))
                    peer.leaseQueries.Remove(id);
        }

        /// <summary>
        /// Hands out the stored lease only if the peer is ready and open and the state is current.
        /// The lease must have come over this same delivery channel for this same projectile
        /// object, be Available and lie inside the route. It is refused when the state's existing
        /// reflection for the same projectile has a higher version, or the same version with
        /// another holder. For example, an existing version 5 against a candidate version 4 gives
        /// false.
        /// </summary>
        private bool TryGetProjectileReflectionLease(ReflectionTransportPeer peer, NetworkProjectile state, out ProjectileReflectionLeaseLookup lookup)
        {
            lookup = null;
            if (!ReflectionTransportPeerCurrent(peer) || !peer.ready || peer.delivery == null ||
                peer.delivery.Closed || !ReflectionLeaseObjectCurrent(state, state == null ? null : state.projectile) ||
                !object.ReferenceEquals(state.reflectionLeaseChannel, peer.delivery) ||
                !object.ReferenceEquals(state.reflectionLeaseProjectile, state.projectile)) return false;
            ProjectileReflectionLeaseLookup candidate = state.reflectionLease;
            if (candidate == null || candidate.Status != ProjectileReflectionLeaseStatus.Available ||
                !peer.delivery.Route.Contains(candidate.Lease) ||
                (state.reflection != null && state.reflection.Lease.SameProjectile(candidate.Lease) &&
                    (state.reflection.Lease.Version > candidate.Lease.Version ||
                        (state.reflection.Lease.Version == candidate.Lease.Version && !state.reflection.Holder.Equals(candidate.Holder)))))
                return false;
            lookup = candidate;
            return true;
        }

        /// <summary>
        /// Client only; it also returns early on a non-finite clock.
        /// </summary>
        private void QueueProjectileReflectionLeaseQueries(ReflectionTransportPeer peer, float now)
        {
            if (!IsClient || !ReflectionTransportPeerCurrent(peer) || !peer.ready || peer.delivery == null ||
                peer.delivery.Closed || !IsFinite(now)) return;
            // Expires pending queries whose channel changed or whose object is no longer current.
            // A query also expires when the clock is behind its queue time or it is 2 seconds old
            // or more. Each one expired is counted.
            if (peer.leaseQueries.Count > 0)
            {
                // The keys are copied first because removing from a dictionary while enumerating
                // it would throw.
                reflectionLeaseQueryScratchKeys.Clear();
                foreach (KeyValuePair<uint, PendingReflectionLeaseQuery> pair in peer.leaseQueries) reflectionLeaseQueryScratchKeys.Add(pair.Key);
                for (int i = 0; i < reflectionLeaseQueryScratchKeys.Count; i++)
                {
                    PendingReflectionLeaseQuery query;
                    if (!peer.leaseQueries.TryGetValue(reflectionLeaseQueryScratchKeys[i], out query)) continue;
                    if (!object.ReferenceEquals(query.channel, peer.delivery) || !ReflectionLeaseObjectCurrent(query.world, query.projectile) ||
                        now < query.queuedAt || now - query.queuedAt >= 2f)
                    { peer.leaseQueries.Remove(reflectionLeaseQueryScratchKeys[i]); reflectionLeaseExpired++; }
                }
            }
            // refreshAll is set on ticks where ReflectionTransportDue reports the 0.05-second
            // interval since the last full refresh has passed.
            bool refreshAll = ReflectionTransportDue(now, peer.lastLeaseQuery, 0.05f);
            if (refreshAll) peer.lastLeaseQuery = now;
            // Snapshots the states into a reused scratch list so the scan does not allocate.
            List<NetworkProjectile> worlds = reflectionLeaseQueryScratchWorlds;
            worlds.Clear();
            foreach (NetworkProjectile candidate in remoteProjectiles.Values) worlds.Add(candidate);
            if (worlds.Count == 0) { peer.leaseQueryCursor = 0; return; }
            // Resumes the round-robin at the saved cursor. The modulo keeps it in range if the
            // list shrank; for example, cursor 7 over 5 states starts at index 2.
            int first = peer.leaseQueryCursor % worlds.Count;
            int nativeQueries = 0;
            // Pass 0 visits only natively reflectable projectiles and pass 1 visits only the rest,
            // so native ones are queried first.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int offset = 0; offset < worlds.Count; offset++)
                {
                    // Caps a peer at 16 pending queries. It also stops before the nonce counter
                    // can reach ulong.MaxValue, since the next nonce is the counter plus one.
                    if (peer.leaseQueries.Count >= 16 || peer.nextLeaseQuery >= ulong.MaxValue - 1UL) return;
                    int index = (first + offset) % worlds.Count;
                    NetworkProjectile state = worlds[index];
                    if (!ReflectionLeaseObjectCurrent(state, state.projectile)) continue;
                    if (!state.reflectionLeaseNativeSource.HasValue)
                        state.reflectionLeaseNativeSource = ProjectileReflectionAgunimNative.IsReflectable(state.projectile);
                    bool native = state.reflectionLeaseNativeSource.Value;
                    if (native != (pass == 0)) continue;
                    // nativeQueries only grows in pass 1, so at most four non-native queries are
                    // sent per call.
                    if (!native && nativeQueries >= 4) break;
                    // Only pass 1 moves the cursor, so the next call resumes just after the last
                    // non-native state visited.
                    if (!native) peer.leaseQueryCursor = (index + 1) % worlds.Count;
                    // Skips a state that already has a pending query, already holds a usable
                    // lease, or is not wanted. If its last attempt used this same channel, a
                    // non-native state is re-queried only on a refreshAll tick. No state is
                    // re-queried within 0.25 s of its previous attempt.
                    if (peer.leaseQueries.ContainsKey(state.id) || TryGetProjectileReflectionLease(peer, state, out _) ||
                        !WantsProjectileReflectionLease(state, now) ||
                        (object.ReferenceEquals(state.reflectionLeaseChannel, peer.delivery) && (!(native || refreshAll) ||
                            (now >= state.reflectionLeaseAttemptAt && now - state.reflectionLeaseAttemptAt < 0.25f))))
                        continue;
                    // The counter is advanced only after a successful enqueue, so a refused
                    // enqueue reuses the same nonce next time.
                    ProjectileReflectionMessage query = ProjectileReflectionMessageCodec.CreateLeaseQuery(state.id, peer.nextLeaseQuery + 1UL);
                    ulong queued;
                    // A refused enqueue ends the whole scan for this call.
                    if (!peer.delivery.TryEnqueue(query, out queued)) break;
                    peer.nextLeaseQuery++;
                    // The pending entry keeps the state, the projectile object and the channel so
                    // that ApplyProjectileReflectionLeaseReply can check the reply against them.
                    peer.leaseQueries.Add(state.id, new PendingReflectionLeaseQuery { world = state, projectile = state.projectile, channel = peer.delivery, query = query.Lookup, queuedAt = now });
                    state.reflectionLeaseChannel = peer.delivery;
                    state.reflectionLeaseProjectile = state.projectile;
                    // Clearing the stored lease makes TryGetProjectileReflectionLease return false
                    // until a fresh reply is accepted.
                    state.reflectionLease = null;
                    state.reflectionLeaseAttemptAt = now;
                    reflectionLeaseQueries++;
                    if (!native) nativeQueries++;
                }
            }
        }

        /// <summary>
        /// Host side. Only a query still marked Unavailable is answered, and only when the route
        /// matches this host's wire session, branch, incarnation, floor and binding with local slot
        /// 0. Otherwise it returns null and nothing is sent.
        /// </summary>
        private ProjectileReflectionMessage ReadHostProjectileReflectionLease(
            ProjectileReflectionLeaseLookup query, ProjectileReflectionDeliveryRoute route)
        {
            if (query == null || query.Status != ProjectileReflectionLeaseStatus.Unavailable || route == null ||
                IsClient || !hosting || !sessionStarted || route.Local.Slot != 0 ||
                route.WireSession != wireSessionId || route.Branch != CurrentBranchId() ||
                route.AuthorityIncarnation != EnsureLocalIncarnation() ||
                route.Floor != hostFloorCounter || route.Local.ConnectionGeneration != LocalOriginBinding())
                return null;
            // The reply stays Unavailable unless a live, unquarantined host projectile with an
            // enabled body is found.
            ProjectileReflectionLeaseStatus status = ProjectileReflectionLeaseStatus.Unavailable;
            ProjectileReflectionLease lease = default(ProjectileReflectionLease);
            ProjectileReflectionParticipant holder = default(ProjectileReflectionParticipant);
            NetworkProjectile state;
            if (hostProjectiles.TryGetValue(query.ProjectileId, out state) && state.projectile != null &&
                state.projectile.enabled && state.projectile.specRigidbody != null &&
                state.projectile.specRigidbody.enabled && !NativeReflectionQuarantined(state.projectile))
            {
                HostProjectileReflection entry; bool exists = hostProjectileReflections.TryGetValue(state.projectile, out entry);
                // The host reflection entry is created on demand the first time a query names this
                // projectile.
                if (!exists) entry = EnsureHostProjectileReflection(state.projectile);
                if (HostReflectionCurrent(entry) && entry.id == query.ProjectileId)
                {
                    // Busy means the entry is current but cannot hand out a lease now. That
                    // happens while the authority is not Idle, the endpoint is Running or cannot
                    // simulate, or a caller is pending. Only the Available case carries the lease
                    // and holder.
                    status = ProjectileReflectionLeaseStatus.Busy;
                    if (entry.authority.Phase == ProjectileReflectionAuthorityPhase.Idle &&
                        entry.endpoint.ExecutionState != ProjectileReflectionExecutionState.Running &&
                        entry.endpoint.CanSimulate && entry.pendingCaller == null)
                    {
                        status = ProjectileReflectionLeaseStatus.Available;
                        lease = entry.authority.CurrentLease;
                        holder = entry.authority.Holder;
                    }
                }
            }
            return ProjectileReflectionMessageCodec.CreateLeaseReply(query, status, lease, holder);
        }

        /// <summary>
        /// Returns false only when the gate fails or the status is Unavailable. Any reply that gets
        /// past that returns true, even when it is rejected.
        /// </summary>
        private bool ApplyProjectileReflectionLeaseReply(ReflectionTransportPeer peer, ProjectileReflectionLeaseLookup reply)
        {
            if (!IsClient || !ReflectionTransportPeerCurrent(peer) || !peer.ready || peer.delivery == null ||
                peer.delivery.Closed || reply == null || reply.Status == ProjectileReflectionLeaseStatus.Unavailable)
                return false;
            PendingReflectionLeaseQuery query;
            // A reply must match the pending query's nonce and arrive on the same channel. A stale
            // or duplicate reply is counted as rejected and leaves the pending query in place.
            if (!peer.leaseQueries.TryGetValue(reply.ProjectileId, out query) || query.query.Nonce != reply.Nonce ||
                !object.ReferenceEquals(query.channel, peer.delivery))
            { reflectionLeaseRejected++; return true; }
            // The pending query is removed before the remaining checks, so one matching reply
            // settles it whatever the outcome.
            peer.leaseQueries.Remove(reply.ProjectileId);
            // Applies the same 2-second age limit as the expiry in
            // QueueProjectileReflectionLeaseQueries.
            if (!ReflectionLeaseObjectCurrent(query.world, query.projectile) ||
                Time.unscaledTime < query.queuedAt || Time.unscaledTime - query.queuedAt >= 2f)
            { reflectionLeaseRejected++; return true; }
            NetworkProjectile state = query.world;
            // The attempt time is also refreshed for a Busy reply, which holds back the next query
            // for this state by 0.25 s on this channel.
            state.reflectionLeaseAttemptAt = Time.unscaledTime;
            if (reply.Status == ProjectileReflectionLeaseStatus.Available)
            {
                // Uses the same version and holder rule as TryGetProjectileReflectionLease. The
                // lease's projectile id must also equal the state's id.
                if (!peer.delivery.Route.Contains(reply.Lease) || reply.Lease.ProjectileId != state.id ||
                    (state.reflection != null && state.reflection.Lease.SameProjectile(reply.Lease) &&
                        (state.reflection.Lease.Version > reply.Lease.Version ||
                            (state.reflection.Lease.Version == reply.Lease.Version && !state.reflection.Holder.Equals(reply.Holder)))))
                { reflectionLeaseRejected++; return true; }
                state.reflectionLease = reply;
                state.reflectionLeaseChannel = peer.delivery;
                state.reflectionLeaseProjectile = query.projectile;
            }
            reflectionLeaseReplies++;
            return true;
        }

        /// <summary>
        /// A reply goes to the client path. A query is served only on the host, and the result
        /// reports whether the reply was enqueued.
        /// </summary>
        private bool HandleProjectileReflectionLeaseLookup(ReflectionTransportPeer peer, ProjectileReflectionMessage message)
        {
            if (message.Kind == ProjectileReflectionMessageKind.LeaseReply) return ApplyProjectileReflectionLeaseReply(peer, message.Lookup);
            if (message.Kind != ProjectileReflectionMessageKind.LeaseQuery || IsClient || !ReflectionTransportPeerCurrent(peer) ||
                !peer.ready || peer.delivery == null) return false;
            ProjectileReflectionMessage reply = ReadHostProjectileReflectionLease(message.Lookup, peer.delivery.Route);
            ulong _;
            return reply != null && peer.delivery.TryEnqueue(reply, out _);
        }

        private void BindProjectileReflectionInboundHandlers()
        {
            inboundProjectileReflectionAuthority = (peer, message) => HandleInboundProjectileReflectionAuthority(peer, message);
            inboundProjectileReflectionGrant = (peer, message) => HandleInboundProjectileReflectionClient(peer, message);
            retryProjectileReflectionReports = (peer, now) => RetryClientReflectionReports(peer, now);
            retryProjectileReflectionGrants = peer => RetryHostProjectileReflectionGrants(peer);
        }

        /// <summary>
        /// A missing method makes this throw instead of leaving the hook silently absent.
        /// </summary>
        private void InstallProjectileReflectionHooks(Harmony harmony)
        {
            BindProjectileReflectionInboundHandlers();
            MethodInfo target = AccessTools.Method(typeof(PassiveReflectItem), "ReflectBullet",
                new Type[] { typeof(Projectile), typeof(bool), typeof(GameActor), typeof(float), typeof(float), typeof(float), typeof(float) });
            if (target == null) throw new MissingMethodException("PassiveReflectItem", "ReflectBullet");
            // In Harmony, higher priority runs earlier, so the priority-800 finalizer runs before
            // the priority-0 tail finalizer patched below. The tail finalizer therefore pops the
            // invocation record last.
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                    nameof(ProjectileReflectionPrefix)))
                { priority = 0 },
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                    nameof(ProjectileReflectionFinalizer))) { priority = 800 });
            harmony.Patch(target, finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                nameof(ProjectileReflectionTailFinalizer))) { priority = 0 });
            MethodInfo spawn = AccessTools.DeclaredMethod(typeof(Projectile), "OnSpawned", Type.EmptyTypes);
            if (spawn == null) throw new MissingMethodException("Projectile", "OnSpawned");
            // Same ordering for spawn: the priority-800 observer records any failure before
            // ProjectileReflectionSpawnFinalizer acts on it.
            harmony.Patch(spawn,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                    nameof(ProjectileReflectionSpawnPrefix)))
                { priority = 0 },
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                    nameof(ProjectileReflectionSpawnObserveFinalizer))) { priority = 800 });
            harmony.Patch(spawn, finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                nameof(ProjectileReflectionSpawnFinalizer))) { priority = 0 });
            InstallProjectileReflectionCallerHooks(harmony);
        }

        /// <summary>
        /// Tracks a spawn only for a quarantined projectile or a remembered client projection. A
        /// quarantine that recorded the projectile as enabled re-enables it before OnSpawned runs.
        /// If another prefix skipped the original, nothing is tracked.
        /// </summary>
        public static void ProjectileReflectionSpawnPrefix(Projectile __instance, bool __runOriginal, ref object __state)
        {
            __state = null;
            if (Instance == null || !__runOriginal) return;
            NativeReflectionQuarantine quarantine = Instance.FindNativeReflectionQuarantine(__instance);
            if (quarantine != null)
            {
                __state = new NativeReflectionSpawn { plugin = Instance, projectile = __instance, quarantine = quarantine };
                if (quarantine.projectileEnabled) __instance.enabled = true;
            }
            else if (Instance.RememberedClientReflectionProjection(__instance))
                __state = new NativeReflectionSpawn { plugin = Instance, projectile = __instance, quarantine = null };
        }

        /// <summary>
        /// Uses |= so a failure seen here sticks for the tail finalizer.
        /// </summary>
        public static Exception ProjectileReflectionSpawnObserveFinalizer(
            Exception __exception, object __state, bool __runOriginal)
        {
            NativeReflectionSpawn spawn = __state as NativeReflectionSpawn;
            if (spawn != null) spawn.failed |= __exception != null || !__runOriginal;
            return __exception;
        }

        /// <summary>
        /// For an untracked projectile it only runs the quarantine check. For a tracked projection,
        /// its birth is forgotten only after a clean spawn.
        /// </summary>
        public static Exception ProjectileReflectionSpawnFinalizer(
            Projectile __instance, Exception __exception, object __state, bool __runOriginal)
        {
            NativeReflectionSpawn spawn = __state as NativeReflectionSpawn;
            if (spawn == null)
            {
                if (Instance != null) Instance.NativeReflectionQuarantined(__instance);
                return __exception;
            }
            if (spawn.quarantine == null)
            {
                if (!spawn.failed && __exception == null && __runOriginal)
                    spawn.plugin.ForgetClientReflectionBirth(spawn.projectile);
                return __exception;
            }
            //Clear the quarantine only when its own create mutation finished unbroken with
            //the projectile still in that exact state.
            if (!spawn.failed && __exception == null && __runOriginal &&
                ReferenceEquals(spawn.quarantine, spawn.plugin.FindNativeReflectionQuarantine(spawn.projectile)))
                spawn.plugin.nativeReflectionQuarantines.Remove(spawn.quarantine);
            else spawn.plugin.NativeReflectionQuarantined(spawn.projectile);
            return __exception;
        }

        /// <summary>
        /// Pushes a new record onto the static stack linked through previous. The first record made
        /// inside a caller scope is saved as that scope's tailInvocation.
        /// </summary>
        private static NativeReflectionInvocation BeginNativeReflectionInvocation()
        {
            NativeReflectionCallerScope caller = Instance == null ? null : Instance.nativeReflectionCaller;
            NativeReflectionInvocation invocation = new NativeReflectionInvocation
            { caller = caller, previous = nativeReflectionInvocation };
            nativeReflectionInvocation = invocation;
            if (caller != null && caller.tailInvocation == null) caller.tailInvocation = invocation;
            return invocation;
        }

        /// <summary>
        /// The record is pushed even with no plugin or a skipped original, so the tail finalizer
        /// always has one to pop. The return value from BeforeProjectileReflection decides whether
        /// the original runs.
        /// </summary>
        public static bool ProjectileReflectionPrefix(
            Projectile p, bool retargetReflectedBullet, GameActor newOwner, float minReflectedBulletSpeed,
            float scaleModifier, float damageModifier, float spread, bool __runOriginal, ref object __state)
        {
            NativeReflectionInvocation invocation = BeginNativeReflectionInvocation();
            __state = invocation;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !__runOriginal) return true;
            NativeReflectionCall call;
            bool result = plugin.BeforeProjectileReflection(p, retargetReflectedBullet,
                newOwner, minReflectedBulletSpeed, scaleModifier, damageModifier, spread, out call);
            invocation.call = call;
            return result;
        }

        /// <summary>
        /// If the prefix left no record in __state, one is made here so the tail finalizer still
        /// pops a matching record. bodyCompleted is true only when the original ran without
        /// throwing.
        /// </summary>
        public static Exception ProjectileReflectionFinalizer(Exception __exception,
            ref object __state, bool __runOriginal)
        {
            NativeReflectionInvocation invocation = __state as NativeReflectionInvocation;
            if (invocation == null)
            {
                invocation = BeginNativeReflectionInvocation();
                __state = invocation;
            }
            NativeReflectionCall call = invocation.call;
            invocation.bodyCompleted = __runOriginal && __exception == null;
            if (call != null) call.plugin.CompleteProjectileReflection(call, __exception, __runOriginal);
            if (call != null && call.granted != null && __runOriginal && __exception == null)
                call.granted.bodyCompleted = true;
            return __exception;
        }

        /// <summary>
        /// Pops only if this record is on top of the stack. It then clears its link so the record
        /// does not keep the rest of the chain alive.
        /// </summary>
        public static Exception ProjectileReflectionTailFinalizer(Exception __exception,
            object __state, bool __runOriginal)
        {
            NativeReflectionInvocation invocation = __state as NativeReflectionInvocation;
            if (invocation != null)
            {
                invocation.bodyCompleted &= __runOriginal && __exception == null;
                if (ReferenceEquals(nativeReflectionInvocation, invocation))
                    nativeReflectionInvocation = invocation.previous;
                invocation.previous = null;
            }
            return __exception;
        }

        /// <summary>
        /// An entry is current only when the epoch, wire session, floor, binding, incarnation,
        /// lease branch and lifetime object all match the host's present ones. An epoch of 0 never
        /// matches.
        /// </summary>
        private bool HostReflectionCurrent(HostProjectileReflection entry)
        {
            if (entry == null || !hosting || IsClient || !sessionStarted || sessionEpoch == 0u ||
                entry.epoch != sessionEpoch ||
                entry.session != wireSessionId || entry.floor != hostFloorCounter ||
                entry.binding != LocalOriginBinding() || entry.local.Incarnation != EnsureLocalIncarnation() ||
                entry.authority.CurrentLease.Branch != CurrentBranchId() ||
                !ReferenceEquals(entry.lifetime, projectileReflectionLifetime) ||
                entry.projectile == null) return false;
            return HostReflectionObjectCurrent(entry);
        }

        /// <summary>
        /// All three host maps must still point at this exact entry, id and projectile object.
        /// </summary>
        private bool HostReflectionObjectCurrent(HostProjectileReflection entry)
        {
            if (entry == null || entry.projectile == null) return false;
            HostProjectileReflection current;
            uint id;
            NetworkProjectile state;
            return hostProjectileReflections.TryGetValue(entry.projectile, out current) &&
                ReferenceEquals(current, entry) && hostProjectileIds.TryGetValue(entry.projectile, out id) &&
                id == entry.id && hostProjectiles.TryGetValue(id, out state) &&
                ReferenceEquals(state.projectile, entry.projectile);
        }

        /// <summary>
        /// One FNV-1a-style step: xor, then multiply by the 32-bit FNV prime, wrapping modulo 2^32
        /// in the default unchecked context.
        /// </summary>
        private static uint ReflectionHash(uint hash, int value)
        {
            return (hash ^ (uint)value) * 16777619u;
        }

        /// <summary>
        /// Uses the object's identity hash, not any overridden GetHashCode; null hashes to 0.
        /// </summary>
        private static int ReflectionReferenceHash(object value)
        {
            return ReferenceEquals(value, null) ? 0 : RuntimeHelpers.GetHashCode(value);
        }

        /// <summary>
        /// Throws on NaN or infinity so non-finite state cannot be folded into a hash.
        /// </summary>
        private static uint ReflectionFloatHash(uint hash, float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidOperationException(
                "Non-finite native reflection state.");
            return ReflectionHash(hash, value.GetHashCode());
        }

        /// <summary>
        /// A true null gives true with the default None identity. A destroyed Unity object, equal
        /// to null under Unity's overloaded == but not by reference, gives false. The local player
        /// maps to mySlot with the local incarnation and binding.
        /// </summary>
        private bool TryDescribeReflectionActor(GameActor actor, out ProjectileReflectionActor identity)
        {
            identity = default(ProjectileReflectionActor);
            if (ReferenceEquals(actor, null)) return true;
            if (actor == null) return false;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (local != null && ReferenceEquals(actor, local))
            {
                identity = new ProjectileReflectionActor(ProjectileReflectionActorKind.Player, 0,
                    new ProjectileReflectionParticipant(mySlot, EnsureLocalIncarnation(), LocalOriginBinding()));
                return identity.IsValid;
            }
            // On the host a remote player is found through its shadow rig. The identity is
            // accepted only if resolving it returns this same actor.
            if (!IsClient && actor is PlayerController)
            {
                foreach (KeyValuePair<int, ShadowPeerRig> pair in shadowPeers)
                {
                    if (pair.Value != null && ReferenceEquals(pair.Value.pc, actor))
                    {
                        // The slot must fit in a byte before the cast.
                        Peer peer = FindPeerBySlot(pair.Key); if (peer == null || pair.Key < 0 || pair.Key > 255) return false;
                        identity = new ProjectileReflectionActor(ProjectileReflectionActorKind.Player, 0,
                            new ProjectileReflectionParticipant((byte)pair.Key, peer.incarnationId, peer.originBinding));
                        GameActor resolved;
                        return TryResolveReflectionActor(identity, out resolved) && ReferenceEquals(actor, resolved);
                    }
                }
            }
            AIActor enemyActor = actor as AIActor;
            int enemyId;
            // On a client the enemy is looked up on the client's own floor.
            if (enemyActor == null || !(IsClient ? enemyActor.healthHaver != null && TryFindEnemy(enemyActor.healthHaver, out enemyId, out EnemyState _)
                : TryFindEnemyActor(enemyActor, out enemyId))) return false;
            identity = new ProjectileReflectionActor(ProjectileReflectionActorKind.Enemy, enemyId, default(ProjectileReflectionParticipant));
            return identity.IsValid;
        }

        /// <summary>
        /// Uses the same null rules as TryDescribeReflectionActor. It tries the owner's body first,
        /// then the local player, then enemies on the current floor.
        /// </summary>
        private bool TryDescribeReflectionShooter(SpeculativeRigidbody shooter, GameActor owner, out ProjectileReflectionActor identity)
        {
            identity = default(ProjectileReflectionActor);
            if (ReferenceEquals(shooter, null)) return true;
            if (shooter == null) return false;
            if (owner != null && ReferenceEquals(owner.specRigidbody, shooter) && TryDescribeReflectionActor(owner, out identity)) return true;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (local != null && ReferenceEquals(local.specRigidbody, shooter)) return TryDescribeReflectionActor(local, out identity);
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
            {
                if (pair.Value != null && pair.Value.floor == (IsClient ? myFloor : hostFloorCounter) && pair.Value.actor != null &&
                    ReferenceEquals(pair.Value.actor.specRigidbody, shooter))
                {
                    identity = new ProjectileReflectionActor(ProjectileReflectionActorKind.Enemy, pair.Key, default(ProjectileReflectionParticipant));
                    return identity.IsValid;
                }
            }
            return false;
        }

        /// <summary>
        /// None resolves to true with a null actor. A client can resolve only its own player. The
        /// host also needs the peer's incarnation, binding, loaded floor and a known position.
        /// </summary>
        private bool TryResolveReflectionActor(ProjectileReflectionActor identity, out GameActor actor)
        {
            actor = null;
            if (identity.Kind == ProjectileReflectionActorKind.None) return true;
            if (identity.Kind == ProjectileReflectionActorKind.Player)
            {
                PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null; if (local == null || !identity.Player.IsValid) return false;
                ProjectileReflectionParticipant localParticipant = new ProjectileReflectionParticipant(
                    mySlot, EnsureLocalIncarnation(), LocalOriginBinding());
                if (identity.Player.Equals(localParticipant)) { actor = local; return true; }
                if (IsClient) return false;
                Peer peer = FindPeerBySlot(identity.Player.Slot); ShadowPeerRig rig;
                if (peer == null || peer.incarnationId != identity.Player.Incarnation || peer.originBinding != identity.Player.ConnectionGeneration ||
                    peer.loadedFloor != hostFloorCounter || !peer.hasPos || !shadowPeers.TryGetValue(identity.Player.Slot, out rig) ||
                    rig == null || rig.pc == null || rig.pc.specRigidbody == null) return false;
                // Moves the shadow rig to the peer's last network position, keeping its z. It then
                // syncs the body so collision sees the same place.
                rig.pc.transform.position = new Vector3(peer.netPos.x, peer.netPos.y, rig.pc.transform.position.z);
                SyncShadowBodyPosition(rig.pc, rig.pc.transform.position); actor = rig.pc; return true;
            }
            if (identity.Kind == ProjectileReflectionActorKind.Enemy)
            {
                EnemyState state;
                // The enemy must be on the client's floor on a client, or on the host's floor
                // counter on the host.
                if (!enemyStates.TryGetValue(identity.EnemyId, out state) || state == null || state.actor == null ||
                    state.floor != (IsClient ? myFloor : hostFloorCounter)) return false;
                actor = state.actor; return true;
            }
            return false;
        }
    }
}
