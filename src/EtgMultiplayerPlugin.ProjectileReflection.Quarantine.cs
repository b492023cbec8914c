/*
 * Tracks reflected projectiles on both sides of a multiplayer session: the host keeps one
 * reflection record per replicated projectile and can freeze or quarantine its native object,
 * while a client classifies the projectiles it sees, forwards a reflection request to the host
 * peer and replays the call once a matching grant arrives. Host records tie a projectile to a
 * lease, a handoff and an endpoint built from the same lease and local participant. Snapshots
 * capture a projectile's physical and visual fields into a hash, and optionally into an encoded
 * observation that ApplyReflectionObservation can later write back. On the client,
 * ForwardClientReflectionRequest creates or reuses a pending record,
 * HandleProjectileReflectionGrant matches a grant to that record, and
 * ExecuteGrantedClientReflection invokes the deferred reflect call under saved and restored caller
 * state.
 */
using BepInEx;
using HarmonyLib;
using Dungeonator;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        long clientReflectionForwarded;
        long clientReflectionRejected;
        /// <summary>
        /// Holds the reason for the last rejected grant: "gate", "route", "pending none", "pending
        /// lease", "invocation" or "begin " followed by the endpoint's execution state.
        /// </summary>
        string clientReflectionGrantRejection = "none";
        /// <summary>
        /// Delivery sequences of the last grant received and of the last pending request examined
        /// while matching it.
        /// </summary>
        ulong clientReflectionGrantDelivery, clientReflectionRequestDelivery;
        ulong clientReflectionGrantLeaseVersion;
        /// <summary>
        /// Last transaction number used for a forwarded request; it only advances after the request
        /// message is queued.
        /// </summary>
        ulong clientReflectionNextTransaction;
        /// <summary>
        /// Read as a count, where any value above zero keeps ForgetClientReflectionBirth from
        /// dropping a remembered projectile.
        /// </summary>
        int spawningRemoteProjectileReplica;
        /// <summary>
        /// Static, and saved and restored around each replay, so a replay nested inside another one
        /// returns the outer flag when it finishes.
        /// </summary>
        internal static bool clientReflectionReplayInProgress;
        long clientReflectionPruned;
        /// <summary>
        /// Host-side reflection records keyed by projectile; a stale record is retired and replaced
        /// by EnsureHostProjectileReflection.
        /// </summary>
        readonly Dictionary<Projectile, HostProjectileReflection> hostProjectileReflections =
            new Dictionary<Projectile, HostProjectileReflection>();
        /// <summary>
        /// Holds quarantined projectiles only through weak references, and
        /// FindNativeReflectionQuarantine drops entries whose target is gone.
        /// </summary>
        readonly List<NativeReflectionQuarantine> nativeReflectionQuarantines =
            new List<NativeReflectionQuarantine>();
        /// <summary>
        /// Client-side memory of projectile-to-id pairs, kept after the live replica maps lose an
        /// entry so that such projectiles still classify as Unavailable.
        /// </summary>
        readonly Dictionary<Projectile, uint> clientReflectionSeenProjects =
            new Dictionary<Projectile, uint>();
        /// <summary>
        /// Reused buffer that collects dead keys, because removing from the dictionary while
        /// enumerating it would throw.
        /// </summary>
        readonly List<Projectile> clientReflectionPruneScratch = new List<Projectile>();
        readonly Dictionary<PeerHandle, ReflectionTransportPeer> reflectionTransportPeers =
            new Dictionary<PeerHandle, ReflectionTransportPeer>();
        /// <summary>
        /// Ids listed here make ClassifyClientReflectionProjection report Unavailable even when the
        /// replica maps still agree.
        /// </summary>
        HashSet<uint> removedProjectileIds = new HashSet<uint>();
        readonly Dictionary<Projectile, uint> preparedProjectileIds =
            new Dictionary<Projectile, uint>();
        /// <summary>
        /// Succeeds whenever the actor identity resolves, including to a null actor, in which case
        /// the shooter is null and the result is still true.
        /// </summary>
        bool TryResolveReflectionShooter(ProjectileReflectionActor identity,
                                         out SpeculativeRigidbody shooter)
        {
            shooter = null;
            GameActor actor;
            if (!TryResolveReflectionActor(identity, out actor)) return false;
            shooter = actor == null ? null : actor.specRigidbody;
            return true;
        }
        /// <summary>
        /// Writes every observed field back onto a live projectile, the reverse of the snapshot
        /// capture below; it expects the projectile, its rigidbody and baseData to be non-null.
        /// </summary>
        static void ApplyReflectionObservation(Projectile projectile,
                                               ProjectileReflectionObservation observation)
        {
            projectile.transform.position = new Vector3(observation.X, observation.Y, observation.Z);
            projectile.transform.eulerAngles = new Vector3(0f, 0f, observation.Angle);
            projectile.Direction = new Vector2(observation.DirectionX, observation.DirectionY);
            projectile.Speed = observation.Speed;
            projectile.LastVelocity = new Vector2(observation.LastVelocityX,
                                                  observation.LastVelocityY);
            projectile.AdditionalScaleMultiplier = observation.AdditionalScale;
            projectile.specRigidbody.Velocity = new Vector2(observation.VelocityX,
                                                            observation.VelocityY);
            // A projectile without a sprite keeps the observed scale and sprite id unapplied.
            if (projectile.sprite != null)
            {
                projectile.sprite.scale = new Vector3(observation.ScaleX,
                                                      observation.ScaleY,
                                                      observation.ScaleZ);
                // A negative id matches the -1 a capture records when there is no sprite, so the
                // current sprite id is left as it is.
                if (observation.SpriteId >= 0) projectile.sprite.spriteId = observation.SpriteId;
            }
            projectile.baseData.damage = observation.Damage;
            // Damage types travel as an int and are cast back to the flag enum here.
            projectile.damageTypes = (CoreDamageTypes)observation.DamageTypes;
            projectile.collidesWithPlayer = observation.PlayerCollision;
            projectile.collidesWithEnemies = observation.EnemyCollision;
            projectile.collidesWithProjectiles = observation.ProjectileCollision;
            projectile.IsBlackBullet = observation.Black;
        }
        /// <summary>
        /// Encodes with the record's current lease and its adopted identities, and captures nothing
        /// once HostReflectionCurrent rejects the record.
        /// </summary>
        NativeReflectionSnapshot CaptureNativeReflection(HostProjectileReflection entry)
        {
            if (!HostReflectionCurrent(entry)) return null;
            return CaptureNativeReflectionFrame(entry.projectile, true,
                entry.authority.CurrentLease, entry.adoptedIdentity,
                entry.adoptedOwner, entry.adoptedShooter);
        }
        /// <summary>
        /// Hash-only capture: with encode false the identity and encoding steps are skipped and the
        /// lease goes unused.
        /// </summary>
        NativeReflectionSnapshot CaptureNativeReflectionForProjectile(Projectile p)
        {
            return CaptureNativeReflectionFrame(p, false, new ProjectileReflectionLease());
        }
        NativeReflectionSnapshot CaptureNativeReflectionFrame(Projectile p, bool encode,
            ProjectileReflectionLease encodeLease)
        {
            return CaptureNativeReflectionFrame(p, encode, encodeLease, false,
                new ProjectileReflectionActor(), new ProjectileReflectionActor());
        }
        NativeReflectionSnapshot CaptureNativeReflectionFrame(Projectile p, bool encode,
            ProjectileReflectionLease encodeLease, bool adopted,
            ProjectileReflectionActor adoptedOwner, ProjectileReflectionActor adoptedShooter)
        {
            // Inactive, destroyed or incomplete projectiles give a null snapshot, and callers have
            // to treat that as nothing captured.
            if (p == null || p.gameObject == null || !p.gameObject.activeInHierarchy
                || p.specRigidbody == null || p.baseData == null) return null;
            NativeReflectionSnapshot s = new NativeReflectionSnapshot
            {
                owner = p.Owner, shooter = p.Shooter, position = p.transform.position,
                direction = p.Direction, velocity = p.specRigidbody.Velocity,
                lastVelocity = p.LastVelocity, speed = p.Speed,
                damage = p.baseData.damage, damageTypes = p.damageTypes,
                angle = p.transform.eulerAngles.z,
                additionalScale = p.AdditionalScaleMultiplier,
                scale = p.sprite != null ? p.sprite.scale : Vector3.one,
                spriteId = p.sprite != null ? p.sprite.spriteId : -1,
                playerCollision = p.collidesWithPlayer,
                enemyCollision = p.collidesWithEnemies,
                projectileCollision = p.collidesWithProjectiles, black = p.IsBlackBullet
            };
            // The success flag is stored apart from the captured data, because a non-adopted
            // encode needs this capture to succeed.
            s.agunimCaptured = ProjectileReflectionAgunimNative.TryCapture(p, out s.agunim);
            // The hash folds in, in a fixed order, the owner and shooter references, sixteen
            // floats, damage types, sprite id, a four-bit collision mask and the Agunim fields
            // when present; reordering any step changes every hash.
            uint h = ReflectionHash(2166136261u, ReflectionReferenceHash(s.owner));
            h = ReflectionHash(h, ReflectionReferenceHash(s.shooter));
            float[] values = {
                s.position.x, s.position.y, s.position.z,
                s.direction.x, s.direction.y, s.velocity.x, s.velocity.y,
                s.lastVelocity.x, s.lastVelocity.y, s.speed, s.damage,
                s.angle, s.additionalScale, s.scale.x, s.scale.y, s.scale.z };
            foreach (float value in values) h = ReflectionFloatHash(h, value);
            h = ReflectionHash(h, (int)s.damageTypes);
            h = ReflectionHash(h, s.spriteId);
            // Packs the four booleans into one value; for example, player and projectile collision
            // with a black bullet gives 1 | 4 | 8 = 13.
            h = ReflectionHash(h,
                (s.playerCollision ? 1 : 0) | (s.enemyCollision ? 2 : 0) |
                (s.projectileCollision ? 4 : 0) | (s.black ? 8 : 0));
            if (s.agunim != null)
            {
                h = ReflectionHash(h, s.agunim.PlayerReflects);
                h = ReflectionFloatHash(h, s.agunim.AnimationTimeScale);
                h = ReflectionHash(h, (int)s.agunim.ConfigurationHash);
            }
            // Zero is mapped to 1, so a hash built from the fields is never 0; a hash taken from
            // the encoding below replaces it without that mapping.
            s.hash = h == 0u ? 1u : h;
            if (!encode) return s;
            ProjectileReflectionActor identity = new ProjectileReflectionActor();
            ProjectileReflectionActor identityShooter = new ProjectileReflectionActor();
            bool identityAvailable;
            // Adopted records reuse identities stored earlier instead of describing the live owner
            // and shooter again.
            if (adopted)
            {
                identity = adoptedOwner;
                identityShooter = adoptedShooter;
                identityAvailable = true;
            }
            else
            {
                // Short-circuits, so the owner and shooter are only described when the Agunim
                // capture succeeded, and a failure anywhere leaves the snapshot unencoded with its
                // field hash.
                identityAvailable = s.agunimCaptured
                  && TryDescribeReflectionActor(s.owner, out identity)
                  && TryDescribeReflectionShooter(s.shooter, s.owner, out identityShooter);
            }
            if (identityAvailable)
            {
                s.encoded = ProjectileReflectionStateCodec.Encode(
                    encodeLease, new ProjectileReflectionObservation
                    {
                        Owner = identity, Shooter = identityShooter,
                        X = s.position.x, Y = s.position.y, Z = s.position.z,
                        DirectionX = s.direction.x, DirectionY = s.direction.y,
                        VelocityX = s.velocity.x, VelocityY = s.velocity.y,
                        LastVelocityX = s.lastVelocity.x, LastVelocityY = s.lastVelocity.y,
                        Speed = s.speed, Damage = s.damage, Angle = s.angle,
                        AdditionalScale = s.additionalScale,
                        ScaleX = s.scale.x, ScaleY = s.scale.y, ScaleZ = s.scale.z,
                        DamageTypes = (int)s.damageTypes, SpriteId = s.spriteId,
                        PlayerCollision = s.playerCollision, EnemyCollision = s.enemyCollision,
                        ProjectileCollision = s.projectileCollision, Black = s.black
                    }, s.agunim);
                // When encoding succeeds the hash covers the encoded bytes, so two snapshots
                // compare equal only if their encodings hash alike.
                if (s.encoded != null) s.hash = ProjectileReflectionObservationCodec.Hash(s.encoded);
            }
            return s;
        }
        /// <summary>
        /// Must come before ResumeNativeReflection, which restores whatever flags this stored;
        /// resuming without suspending writes the record's unset defaults.
        /// </summary>
        static void SuspendNativeReflection(HostProjectileReflection entry)
        {
            Projectile p = entry.projectile;
            entry.projectileEnabled = p.enabled;
            entry.bodyEnabled = p.specRigidbody.enabled;
            p.enabled = false;
            p.specRigidbody.enabled = false;
        }
        static void ResumeNativeReflection(HostProjectileReflection entry)
        {
            entry.projectile.enabled = entry.projectileEnabled;
            entry.projectile.specRigidbody.enabled = entry.bodyEnabled;
        }
        NativeReflectionQuarantine FindNativeReflectionQuarantine(Projectile p)
        {
            // Walks backwards so RemoveAt does not skip the entry after a removed one; the Unity
            // null check also treats a destroyed projectile as gone.
            for (int i = nativeReflectionQuarantines.Count - 1; i >= 0; i--)
            {
                NativeReflectionQuarantine q = nativeReflectionQuarantines[i];
                Projectile candidate = q.projectile.Target as Projectile;
                if (candidate == null) nativeReflectionQuarantines.RemoveAt(i);
                else if (object.ReferenceEquals(candidate, p)) return q;
            }
            return null;
        }
        static void StopNativeReflectionObject(Projectile p)
        {
            if (p == null) return;
            p.enabled = false;
            if (p.specRigidbody == null) return;
            p.specRigidbody.Velocity = Vector2.zero;
            p.specRigidbody.enabled = false;
        }
        /// <summary>
        /// Finding a quarantine also stops the object again, so every query re-applies the freeze.
        /// </summary>
        bool NativeReflectionQuarantined(Projectile p)
        {
            if (FindNativeReflectionQuarantine(p) == null) return false;
            StopNativeReflectionObject(p);
            return true;
        }
        /// <summary>
        /// Adds a quarantine entry at most once per projectile, but stops the object on every call,
        /// storing the enabled flag saved by the last suspend.
        /// </summary>
        void QuarantineNativeReflection(HostProjectileReflection entry)
        {
            if (!HostReflectionObjectCurrent(entry)) return;
            if (FindNativeReflectionQuarantine(entry.projectile) == null)
            {
                nativeReflectionQuarantines.Add(new NativeReflectionQuarantine
                {
                    projectile = new WeakReference(entry.projectile),
                    projectileEnabled = entry.projectileEnabled
                });
            }
            StopNativeReflectionObject(entry.projectile);
        }
        /// <summary>
        /// Quarantines when the handoff is not Stable, when the endpoint cannot simulate, or when
        /// its execution is already Complete.
        /// </summary>
        void QuarantineUnsettledNativeReflection(HostProjectileReflection entry)
        {
            if (entry.authority.Phase != ProjectileReflectionHandoffPhase.Stable
                || !entry.endpoint.CanSimulate
                || entry.endpoint.ExecutionState == ProjectileReflectionExecutionState.Complete)
                QuarantineNativeReflection(entry);
        }
        /// <summary>
        /// Gives a record only on an active host whose session id, epoch, floor and origin binding
        /// are set, and only for a projectile whose replicated state points back at the same
        /// object.
        /// </summary>
        HostProjectileReflection EnsureHostProjectileReflection(Projectile p)
        {
            uint id;
            if (p == null || NativeReflectionQuarantined(p)
                || !hosting || IsClient
                || !sessionStarted || wireSessionId == Guid.Empty || sessionEpoch == 0u
                || hostFloorCounter <= 0 || hostFloorCounter > TrapOwnerFamily
                || LocalOriginBinding() == 0u || !hostProjectileIds.TryGetValue(p, out id)
                || !hostProjectiles.TryGetValue(id, out NetworkProjectile state)
                || !object.ReferenceEquals(state.projectile, p)) return null;
            HostProjectileReflection entry;
            if (hostProjectileReflections.TryGetValue(p, out entry))
            {
                // The quarantine check repeats after retiring the stale record, so a projectile
                // quarantined by then gets no new record.
                if (HostReflectionCurrent(entry)) return entry;
                RetireHostProjectileReflection(p);
                if (NativeReflectionQuarantined(p)) return null;
            }
            uint binding = LocalOriginBinding();
            var local = new ProjectileReflectionParticipant(0, EnsureLocalIncarnation(), binding);
            // Each new lease starts at version 1 with the local participant in slot 0, and the
            // authority and endpoint share that lease and participant.
            var lease = new ProjectileReflectionLease(wireSessionId, CurrentBranchId(),
                local.Incarnation, (ushort)hostFloorCounter, id, 1u);
            entry = new HostProjectileReflection
            {
                projectile = p, id = id, epoch = sessionEpoch,
                session = wireSessionId, floor = hostFloorCounter,
                binding = binding, lifetime = projectileReflectionLifetime, local = local,
                authority = new ProjectileReflectionHandoff(lease, local),
                endpoint = new ProjectileReflectionEndpoint(lease, local, local)
            };
            hostProjectileReflections.Add(p, entry);
            return entry;
        }
        /// <summary>
        /// Returns Live only when the replica maps agree both ways and the lease is available,
        /// valid, for this session, floor and projectile, and held in slot 0 by the lease's
        /// authority incarnation.
        /// </summary>
        ClientReflectionProjection ClassifyClientReflectionProjection(Projectile p, out uint id)
        {
            id = 0u;
            if (p == null || !IsClient || !sessionStarted)
                return ClientReflectionProjection.NotProjection;
            // Refreshes the remembered pairs before classifying, so a projectile seen earlier
            // stays known after it leaves the live maps.
            RememberClientReflectionProjections();
            if (remoteProjectileIds.TryGetValue(p, out id))
            {
                NetworkProjectile state;
                if (!remoteProjectiles.TryGetValue(id, out state) || state == null
                    || state.id != id || !object.ReferenceEquals(state.projectile, p)
                    || !remoteProjectileIds.TryGetValue(p, out uint reverse) || reverse != id
                    || removedProjectileIds.Contains(id) || state.reflectionLeaseRetired
                    || NativeReflectionQuarantined(p))
                    return ClientReflectionProjection.Unavailable;
                // Remembered before the lease checks, so a projectile reported Unavailable here is
                // still recognised later.
                clientReflectionSeenProjects[p] = id;
                ProjectileReflectionLeaseLookup lookup = state.reflectionLease;
                if (lookup == null || lookup.Status != ProjectileReflectionLeaseStatus.Available
                    || !lookup.Lease.IsValid || lookup.Lease.ProjectileId != id
                    || !object.ReferenceEquals(state.reflectionLeaseProjectile, p)
                    || lookup.Lease.WireSession != wireSessionId || lookup.Lease.Floor != myFloor
                    || !lookup.Holder.IsValid || lookup.Holder.Slot != 0
                    || lookup.Lease.AuthorityIncarnation != lookup.Holder.Incarnation)
                    return ClientReflectionProjection.Unavailable;
                return ClientReflectionProjection.Live;
            }
            // Anything remembered or still tracked, but not in the live id map, is Unavailable
            // rather than NotProjection.
            return ReflectionWorldRememberedProjection(p, out id)
                ? ClientReflectionProjection.Unavailable
                : ClientReflectionProjection.NotProjection;
        }
        bool RememberedClientReflectionProjection(Projectile p)
        {
            return p != null && IsClient && clientReflectionSeenProjects.ContainsKey(p);
        }
        /// <summary>
        /// Only entries whose key now compares equal to null, such as destroyed Unity objects, are
        /// removed; once the map has entries, each call writes a log line, even when nothing is
        /// pruned.
        /// </summary>
        void PruneClientReflectionSeenProjects()
        {
            if (clientReflectionSeenProjects.Count == 0) return;
            int before = clientReflectionSeenProjects.Count;
            clientReflectionPruneScratch.Clear();
            foreach (KeyValuePair<Projectile, uint> entry in clientReflectionSeenProjects)
                if (entry.Key == null) clientReflectionPruneScratch.Add(entry.Key);
            for (int i = 0; i < clientReflectionPruneScratch.Count; i++)
                clientReflectionSeenProjects.Remove(clientReflectionPruneScratch[i]);
            clientReflectionPruned += clientReflectionPruneScratch.Count;
            LogBoth("REFLECT-SEEN-PRUNE before=" + before
                + " pruned=" + clientReflectionPruneScratch.Count + " kept="
                + clientReflectionSeenProjects.Count + " totalPruned=" + clientReflectionPruned);
            clientReflectionPruneScratch.Clear();
        }
        void RememberClientReflectionProjections()
        {
            if (!IsClient) return;
            // Copies only pairs whose state maps the id back to the same projectile object.
            foreach (KeyValuePair<Projectile, uint> entry in remoteProjectileIds)
            {
                Projectile p = entry.Key;
                if (p == null) continue;
                uint id = entry.Value;
                if (!remoteProjectiles.TryGetValue(id, out NetworkProjectile s)
                    || s == null || s.id != id || !object.ReferenceEquals(s.projectile, p))
                    continue;
                clientReflectionSeenProjects[p] = id;
            }
        }

        void RememberClientReflectionProjection(Projectile projectile, uint id)
        {
            if (!IsClient || projectile == null || id == 0u) return;
            clientReflectionSeenProjects[projectile] = id;
        }

        /// <summary>
        /// Keeps the memory while a replica is being spawned, while the projectile is prepared, or
        /// while any live map still refers to it.
        /// </summary>
        void ForgetClientReflectionBirth(Projectile p)
        {
            if (p == null || !IsClient
                || !clientReflectionSeenProjects.TryGetValue(p, out uint id)) return;
            if (spawningRemoteProjectileReplica > 0 || preparedProjectileIds.ContainsKey(p)) return;
            if (remoteProjectileIds.ContainsKey(p)) return;
            if (remoteProjectiles.TryGetValue(id, out NetworkProjectile state)
                && state != null && object.ReferenceEquals(state.projectile, p)) return;
            clientReflectionSeenProjects.Remove(p);
        }

        /// <summary>
        /// Checks the remembered map first, then states whose lease is not retired, then the live
        /// id map; the last two are linear scans.
        /// </summary>
        bool ReflectionWorldRememberedProjection(Projectile p, out uint id)
        {
            id = 0u;
            if (p == null) return false;
            if (clientReflectionSeenProjects.TryGetValue(p, out uint seenId))
            {
                id = seenId;
                return true;
            }
            foreach (NetworkProjectile state in remoteProjectiles.Values)
            {
                if (state != null && object.ReferenceEquals(state.projectile, p)
                    && !state.reflectionLeaseRetired)
                {
                    id = state.id; return true;
                }
            }
            foreach (KeyValuePair<Projectile, uint> entry in remoteProjectileIds)
            {
                if (object.ReferenceEquals(entry.Key, p))
                {
                    id = entry.Value; return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Matches on the peer's delivery being the exact same object as the lease channel, and
        /// returns null if no current, ready peer has it.
        /// </summary>
        ReflectionTransportPeer ReflectionLeasePeer(NetworkProjectile state)
        {
            foreach (ReflectionTransportPeer candidate in reflectionTransportPeers.Values)
                if (ReflectionTransportPeerCurrent(candidate) && candidate.ready
                    && candidate.delivery != null
                    && object.ReferenceEquals(candidate.delivery, state.reflectionLeaseChannel))
                    return candidate;
            return null;
        }

        /// <summary>
        /// Queues a reflection request for a replicated projectile and records what is needed to
        /// replay the call when the grant arrives; any false return leaves the pending list and
        /// counters as they were.
        /// </summary>
        bool ForwardClientReflectionRequest(Projectile p, GameActor newOwner,
            bool retarget, float minimumSpeed, float scale, float damage, float spread)
        {
            if (!remoteProjectileIds.TryGetValue(p, out uint id)
                || !remoteProjectiles.TryGetValue(id, out NetworkProjectile state)
                || state == null || state.reflectionLease == null) return false;
            ReflectionTransportPeer peer = ReflectionLeasePeer(state);
            if (peer == null || peer.delivery == null || !ReflectionTransportPeerCurrent(peer))
                return false;
            ClientReflectionPending current = null;
            foreach (var candidate in clientReflectionPending)
                if (object.ReferenceEquals(candidate.projectile, p))
                { current = candidate; break; }
            ClientReflectionPending pending = current;
            // A new record is made when none exists or the current one is a report tracker,
            // carrying the request counter over only if the old grant was for this projectile and
            // this requester.
            if (pending == null || pending.reportTracker)
            {
                pending = new ClientReflectionPending { projectile = p, id = id };
                if (current != null && current.grant != null
                    && current.grant.Request.ExpectedLease.SameProjectile(state.reflectionLease.Lease)
                    && current.grant.Request.Requester.Equals(peer.delivery.Route.Local))
                    pending.nextRequest = current.nextRequest;
            }
            // One request in flight per pending record, so a second reflection of the same
            // projectile before a grant is refused.
            if (pending.request != null) return false;
            if (!TryDescribeReflectionActor(newOwner, out ProjectileReflectionActor identity))
                return false;
            byte[] invocation = ProjectileReflectionObservationCodec.EncodeInvocation(
                state.reflectionLease.Lease, new ProjectileReflectionInvocation
                {
                    NewOwner = identity, Retarget = retarget, MinimumSpeed = minimumSpeed,
                    Scale = scale, Damage = damage, Spread = spread
                });
            if (invocation == null) return false;
            NativeReflectionCallerScope scope = nativeReflectionCaller;
            // Only a deferred client caller scope can forward, and it needs either a deferred call
            // to replay or the immediate flag.
            if (scope == null || !scope.clientDeferred) return false;
            if (scope.deferred != null) pending.deferred = scope.deferred;
            else if (!scope.immediate) return false;
            // Refuses near the top of the range so that the +1 below cannot wrap.
            if (pending.nextRequest >= ulong.MaxValue - 1u
                || clientReflectionNextTransaction >= ulong.MaxValue - 1u) return false;
            // For example, nextRequest 4 and last transaction 9 give request 5 and transaction 10,
            // and both are stored only after the message is queued.
            ulong request = pending.nextRequest + 1u;
            ulong transaction = clientReflectionNextTransaction + 1u;
            ProjectileReflectionParticipant local = peer.delivery.Route.Local;
            if (!local.IsValid) return false;
            var req = new ProjectileReflectionRequest(state.reflectionLease.Lease, local, request,
                transaction, ProjectileReflectionObservationCodec.Hash(invocation));
            // Refuses while replaying this same deferred call, and while an earlier grant is still
            // unconsumed.
            if (!req.IsValid || (clientReflectionReplayInProgress
                && object.ReferenceEquals(pending.deferred, clientReflectionReplaying))
                || (pending.granted && !pending.consumed)) return false;
            var endpoint = new ProjectileReflectionEndpoint(state.reflectionLease.Lease,
                peer.delivery.Route.Remote, local);
            if (!endpoint.Expect(req)) return false;
            var message = ProjectileReflectionMessageCodec.Create(
                ProjectileReflectionMessageKind.Request, req,
                new ProjectileReflectionParticipant(), 0u, 0u, 0, invocation, null);
            if (message == null || !QueueProjectileReflectionMessage(peer.handle, message))
                return false;
            if (pending.deferred != null) pending.deferred.waiting = true;
            pending.nextRequest = request;
            clientReflectionNextTransaction = transaction;
            pending.granted = false; pending.consumed = false; pending.bodyCompleted = false;
            pending.grant = null; pending.request = req;
            pending.lease = state.reflectionLease; pending.invocation = invocation;
            pending.endpoint = endpoint; pending.retarget = retarget;
            pending.ownerActor = newOwner; pending.minimumSpeed = minimumSpeed;
            pending.scale = scale; pending.damage = damage; pending.spread = spread;
            // A new record replaces the old one in place, unless the old one was applied but not
            // confirmed, in which case the new one goes in front of it and both remain.
            if (!object.ReferenceEquals(current, pending))
            {
                int existing = current == null ? -1 : clientReflectionPending.IndexOf(current);
                if (existing < 0) clientReflectionPending.Add(pending);
                else if (current.applied != null && !current.confirmed)
                    clientReflectionPending.Insert(existing, pending);
                else clientReflectionPending[existing] = pending;
            }
            clientReflectionForwarded++;
            return true;
        }

        /// <summary>
        /// Matches a grant to the pending request with the same delivery, requires the next lease
        /// version and the same invocation hash, then begins execution on that request's endpoint
        /// before applying it.
        /// </summary>
        bool HandleProjectileReflectionGrant(ReflectionTransportPeer peer,
                                             ProjectileReflectionMessage message)
        {
            if (!IsClient || hosting || peer == null || !ReflectionTransportPeerCurrent(peer)
                || message == null || peer.delivery == null)
            {
                clientReflectionGrantRejection = "gate";
                return false;
            }
            ProjectileReflectionGrant grant = message.Grant();
            if (grant == null || !peer.delivery.Route.Contains(grant.Lease))
            {
                clientReflectionGrantRejection = "route";
                return false;
            }
            clientReflectionGrantDelivery = grant.Request.DeliverySequence;
            clientReflectionGrantLeaseVersion = grant.Lease.Version;
            ClientReflectionPending pending = null;
            // Stops at the first pending record whose request has the same delivery as the grant's
            // request.
            foreach (ClientReflectionPending entry in clientReflectionPending)
            {
                if (entry.request != null)
                    clientReflectionRequestDelivery = entry.request.DeliverySequence;
                if (entry.request != null && entry.request.SameDelivery(grant.Request))
                { pending = entry; break; }
            }
            if (pending == null || pending.endpoint == null
                || !grant.Lease.SameProjectile(pending.request.ExpectedLease)
                || grant.Lease.Version != pending.request.ExpectedLease.Version + 1u)
            {
                clientReflectionGrantRejection = "pending " + (pending == null ? "none" : "lease");
                return false;
            }

            byte[] invocation = message.Invocation;
            if (invocation == null || invocation.Length == 0
                || ProjectileReflectionObservationCodec.Hash(invocation)
                    != pending.request.PayloadHash)
            {
                clientReflectionGrantRejection = "invocation";
                return false;
            }
            // Only this failure adds to the rejection counter; the earlier checks just record a
            // reason.
            if (!pending.endpoint.TryBeginExecution(grant))
            {
                clientReflectionGrantRejection = "begin " + pending.endpoint.ExecutionState;
                clientReflectionRejected++;
                return false;
            }
            pending.grant = grant;
            pending.granted = true;
            ApplyGrantedClientReflection(peer, pending, grant, message.StateBytes);
            return true;
        }

        /// <summary>
        /// Replays the deferred reflect call with the replay flags set, and succeeds only if the
        /// consumed and body-completed flags are found set afterwards and the tail step succeeds.
        /// </summary>
        bool ExecuteGrantedClientReflection(ClientReflectionPending pending)
        {
            NativeReflectionDeferredCall deferred = pending == null ? null : pending.deferred;
            if (deferred == null || deferred.method == null || deferred.arguments == null)
                return false;
            if (!deferred.method.IsStatic && deferred.instance == null) return false;
            if (!NativeReflectionCallerCurrent(deferred.scope)) return false;
            // The replay is claimed per projectile before anything runs, so a failure after this
            // point does not free the claim here.
            if (!deferred.ClaimReplay(pending.projectile)) return false;
            if (!deferred.scope.immediate)
            {
                deferred.replayed = true;
                deferred.scope.replayed = true;
            }
            // Looks up the static reflect entry by its exact parameter list; a null lookup ends
            // the replay before any caller state is changed.
            MethodInfo entryMethod = AccessTools.DeclaredMethod(
                typeof(PassiveReflectItem), "ReflectBullet",
                new Type[] { typeof(Projectile), typeof(bool), typeof(GameActor),
                             typeof(float), typeof(float), typeof(float), typeof(float) });
            if (entryMethod == null) return false;
            NativeReflectionCallerScope oldCaller = nativeReflectionCaller;
            NativeReflectionDeferredCall oldReplay = clientReflectionReplaying;
            bool oldReplayInProgress = clientReflectionReplayInProgress;
            bool body = false;
            bool tail = false;
            // The caller scope, replay target and replay flag are swapped in for the call and
            // restored in the finally block, even after an exception.
            try
            {
                nativeReflectionCaller = deferred.scope;
                clientReflectionReplaying = deferred;
                clientReflectionReplayInProgress = true;
                deferred.authorized = true;
                if (!deferred.wholeEntry)
                {
                    // A partial entry re-runs the static reflect entry with the stored request
                    // arguments and runs the tail only after a completed body.
                    entryMethod.Invoke(null, new object[] {
                        pending.projectile, pending.retarget, pending.ownerActor,
                        pending.minimumSpeed, pending.scale, pending.damage, pending.spread });
                    body = pending.consumed && pending.bodyCompleted;
                    if (body) tail = RunGrantedReflectionTail(pending, deferred);
                }
                else
                {
                    // A whole-entry call re-invokes the captured method itself, so no separate
                    // tail runs and success depends only on the body flags.
                    deferred.method.Invoke(deferred.instance, deferred.arguments);
                    body = pending.consumed && pending.bodyCompleted;
                    tail = body;
                }
            }
            catch (Exception ex)
            {
                // Reflection invocation wraps thrown errors, so the message logged here may be the
                // wrapper's rather than the inner exception's.
                LogBoth("Granted client reflection failed: "
                    + ex.GetType().Name + " " + ex.Message);
                body = false;
                tail = false;
            }
            finally
            {
                clientReflectionReplayInProgress = oldReplayInProgress;
                clientReflectionReplaying = oldReplay;
                nativeReflectionCaller = oldCaller;
                deferred.authorized = false;
            }
            if (!body) return false;
            return tail;
        }

        /// <summary>
        /// Compares by exact type equality, so a subclass, a different return type or any parameter
        /// type that differs makes the match fail.
        /// </summary>
        static bool ReflectionParentMatches(MethodBase parent, Type declaring, string name,
                                            bool isStatic, Type returnType, Type[] parameters)
        {
            if (parent == null || declaring == null || parameters == null) return false;
            if (parent.DeclaringType != declaring || parent.Name != name) return false;
            if (parent.IsStatic != isStatic) return false;
            MethodInfo method = parent as MethodInfo;
            if (method == null || method.ReturnType != returnType) return false;
            ParameterInfo[] actual = method.GetParameters();
            if (actual.Length != parameters.Length) return false;
            for (int i = 0; i < actual.Length; i++)
                if (actual[i].ParameterType != parameters[i]) return false;
            return true;
        }
    }
}
