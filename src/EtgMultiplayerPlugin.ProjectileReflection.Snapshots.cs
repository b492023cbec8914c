/*
 * Arbitrates projectile reflection between the host and clients. On the host,
 * BeforeProjectileReflection runs a request, release and grant handshake between a per-projectile
 * endpoint and authority before the native reflection may run. CompleteProjectileReflection and
 * FinishProjectileReflection then capture the result and report it as applied, or as indeterminate
 * with quarantine. The host publishes settled results as snapshots, which clients apply to their
 * remote projectile state, buffering them while the projectile is still unknown. A transport scope
 * records the session identity and is checked again before any peer is used;
 * projectileReflectionLifetime and nativeReflectionCaller are shared with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads the instance's "condition" field by reflection and accepts it only if it holds an
        /// enum whose underlying type is integral. Any missing field, null value or non-enum value
        /// denies entry. A nonzero mask allows entry straight away; a zero mask falls back to
        /// asking the entry's animator for an invulnerability frame.
        /// </summary>
        static bool ReflectionEntryGuardAllows(object instance)
        {
            if (instance == null) return false;
            Type type = instance.GetType();
            FieldInfo condition = type.GetField("condition",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (condition == null) return false;
            object mask = condition.GetValue(instance);
            if (mask == null) return false;
            Type maskType = mask.GetType();
            if (!maskType.IsEnum) return false;
            Type underlying = Enum.GetUnderlyingType(maskType);
            if (underlying != typeof(byte) && underlying != typeof(sbyte) &&
                underlying != typeof(short) && underlying != typeof(ushort) &&
                underlying != typeof(int) && underlying != typeof(uint) &&
                underlying != typeof(long) && underlying != typeof(ulong))
                return false;
            // Any set bit allows entry without consulting the animator; for example, a mask
            // converting to 4 returns true here.
            if (Convert.ToInt64(mask) != 0L) return true;
            object animator = ClientReflectionEntryAnimator(instance);
            if (animator == null) return false;
            MethodInfo query = animator.GetType().GetMethod(
                "QueryInvulnerabilityFrame",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The method must take no parameters and return bool, so the parameterless Invoke
            // below can succeed and yield a bool; any other signature denies entry.
            if (query == null || query.GetParameters().Length != 0 ||
                query.ReturnType != typeof(bool)) return false;
            object value = query.Invoke(animator, null);
            return value is bool && (bool)value;
        }
        /// <summary>
        /// Fills owner, retarget and minimum speed from the fields m_owner, retargetReflectedBullet
        /// and minReflectedBulletSpeed. Returns false if any of the three fields is missing or the
        /// owner is not a GameActor. A non-bool retarget value reads as false and a non-float speed
        /// as 0.
        /// </summary>
        static bool ReadReflectionEntryFields(object instance, out GameActor owner,
            out bool retarget, out float minimumSpeed)
        {
            // Outs are set first so that every false return leaves null, false and 0.
            owner = null; retarget = false; minimumSpeed = 0f;
            if (instance == null) return false;
            Type type = instance.GetType();
            FieldInfo ownerField = type.GetField("m_owner", BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo retargetField = type.GetField("retargetReflectedBullet",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo speedField = type.GetField("minReflectedBulletSpeed",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (ownerField == null || retargetField == null || speedField == null)
                return false;
            owner = ownerField.GetValue(instance) as GameActor;
            if (owner == null) return false;
            object value = retargetField.GetValue(instance);
            retarget = value is bool && (bool)value;
            value = speedField.GetValue(instance);
            minimumSpeed = value is float ? (float)value : 0f;
            return true;
        }
        /// <summary>
        /// A client reflection may be aborted by exception only inside a client-deferred caller
        /// scope that has a deferred target and is not running immediately.
        /// </summary>
        bool ClientReflectionEntryAbortable()
        {
            NativeReflectionCallerScope scope = nativeReflectionCaller;
            return scope != null && scope.clientDeferred &&
                scope.deferred != null && !scope.immediate;
        }
        /// <summary>
        /// Returns whether the native reflection should run now. call is set only when a granted or
        /// host-managed call must later be passed to CompleteProjectileReflection; a true result
        /// with a null call means the reflection runs untracked.
        /// </summary>
        bool BeforeProjectileReflection(Projectile p, bool retarget, GameActor newOwner,
            float minimumSpeed, float scale, float damage, float spread,
            out NativeReflectionCall call)
        {
            // Reset on every entry so a tail-skip flag from an earlier reflection does not carry
            // over into this one.
            call = null; clientReflectionTailSkipped = false;
            if (NativeReflectionQuarantined(p)) return false;
            if (IsClient)
            {
                ClientReflectionPending pending;
                // A pending request the host has already granted runs natively, and the grant
                // travels in the call so completion can be matched to it.
                if (ClientReflectionGrantedExecution(p, out pending))
                {
                    call = new NativeReflectionCall { plugin = this, granted = pending };
                    return true;
                }
                uint lease;
                ClientReflectionProjection classification =
                    ClassifyClientReflectionProjection(p, out lease);
                // Observed projectiles reflect locally unless a replay is in progress; during a
                // replay the native tail is marked skipped and refused.
                if (classification == ClientReflectionProjection.Observed)
                {
                    if (clientReflectionReplaying == null)
                        return true;
                    clientReflectionTailSkipped = true;
                    return false;
                }
                // Only Live projectiles are forwarded to the host. Unavailable ones record a lease
                // demand instead, and every case not accepted, Unavailable included, adds to the
                // rejection count.
                bool accepted = classification == ClientReflectionProjection.Live &&
                    ForwardClientReflectionRequest(p, newOwner, retarget,
                        minimumSpeed, scale, damage, spread);
                if (classification == ClientReflectionProjection.Unavailable)
                    NoteProjectileReflectionLeaseDemand(lease, p);
                if (!accepted) clientReflectionRejected++;
                // The client never reflects on its own authority here, so the current collision is
                // also skipped locally.
                PhysicsEngine.SkipCollision = true;
                // Inside an abortable deferred scope the caller is unwound by exception; an
                // immediate caller instead has its tail marked skipped, and either way native
                // reflection is refused.
                if (ClientReflectionEntryAbortable())
                    throw new ClientReflectionAbort();
                if (nativeReflectionCaller != null && nativeReflectionCaller.immediate)
                    clientReflectionTailSkipped = true;
                return false;
            }
            // Host path. If any precondition fails (no projectile or owner, not hosting, no
            // session, empty session id, zero epoch, floor outside 1..TrapOwnerFamily, or zero
            // origin binding), reflection runs natively without tracking.
            if (p == null || newOwner == null || !hosting || IsClient ||
                !sessionStarted || wireSessionId == Guid.Empty || sessionEpoch == 0u ||
                hostFloorCounter <= 0 || hostFloorCounter > TrapOwnerFamily ||
                LocalOriginBinding() == 0u)
                return true;
            HostProjectileReflection entry = null;
            try
            {
                uint projectileId;
                // An unknown projectile is captured once; if it still has no id afterwards, it
                // reflects natively without tracking.
                if (!hostProjectileIds.TryGetValue(p, out projectileId))
                {
                    CaptureEnemyProjectile(p);
                    if (!hostProjectileIds.TryGetValue(p, out projectileId))
                        return true;
                }
                entry = EnsureHostProjectileReflection(p);
                // With no entry, the native call still runs unless creating the entry quarantined
                // the projectile.
                if (entry == null) return !NativeReflectionQuarantined(p);
                // A lease that is not Current, or an endpoint already in execution state 3, means
                // re-entry. State 3 may continue through the existing caller; otherwise the
                // re-entry is counted and refused.
                if (entry.authority.Phase != ProjectileReflectionLeasePhase.Current ||
                    entry.endpoint.ExecutionState == 3)
                {
                    if (entry.endpoint.ExecutionState == 3 &&
                        ContinueNativeReflectionCaller(entry, out call)) return true;
                    nativeReflectionReentryRejected++;
                    call = null;
                    return false;
                }
                // Stores the enabled flag before SuspendNativeReflection runs inside the release
                // callback below.
                entry.projectileEnabled = p.enabled;
                // nextRequest is pre-incremented below, so at MaxValue it would wrap to 0;
                // throwing instead sends the entry to the quarantine in the catch.
                if (entry.nextRequest == ulong.MaxValue)
                    throw new InvalidOperationException("Native reflection request identity exhausted.");
                ProjectileReflectionActor actor;
                // The invocation is encoded only when the new owner can be described as a
                // reflection actor; otherwise it stays null and the fallback hash below is used.
                entry.invocation = TryDescribeReflectionActor(newOwner, out actor) ?
                    ProjectileReflectionObservationCodec.EncodeInvocation(entry.authority.CurrentLease,
                        new ProjectileReflectionInvocation { NewOwner = actor,
                            Retarget = retarget, MinimumSpeed = minimumSpeed, Scale = scale,
                            Damage = damage, Spread = spread }) : null;
                uint invocationHash;
                if (entry.invocation != null)
                {
                    invocationHash = ProjectileReflectionObservationCodec.Hash(entry.invocation);
                }
                else
                {
                    // Fallback hash chained from the 32-bit FNV offset basis over the owner
                    // reference, retarget as 0 or 1, then minimumSpeed, scale, damage and spread
                    // in that order.
                    invocationHash = ReflectionHash(2166136261u,
                        ReflectionReferenceHash(newOwner));
                    invocationHash = ReflectionHash(invocationHash, retarget ? 1 : 0);
                    float[] numbers = { minimumSpeed, scale, damage, spread };
                    for (int i = 0; i < numbers.Length; i++)
                    {
                        float field = numbers[i];
                        invocationHash = ReflectionFloatHash(invocationHash, field);
                    }
                    // The result is never zero: a computed 0 becomes 1.
                    if (invocationHash == 0u) invocationHash = 1u;
                }
                // The same request number is passed twice to the request message.
                ulong request = ++entry.nextRequest;
                ProjectileReflectionRequest requestMessage = new ProjectileReflectionRequest(
                    entry.authority.CurrentLease, entry.local, request, request, invocationHash);
                // Handshake order: the endpoint expects the request, the authority receives it,
                // the endpoint releases it while capturing the stopped state, the authority
                // confirms the release and issues a grant, and the endpoint begins executing that
                // grant. Any refusal throws into the catch, which closes the endpoint, retires the
                // authority and quarantines the entry.
                if (!entry.endpoint.Expect(requestMessage))
                    throw new InvalidOperationException("Native reflection endpoint refused the current request.");
                TransactionReceiveResult received = entry.authority.Receive(requestMessage,
                    entry.local, Time.unscaledTime, true);
                // Only an outcome of 4 with a state other than 5 counts as acceptance.
                if (received.Outcome != 4 || received.State == 5)
                    throw new InvalidOperationException("Native reflection authority refused the current request.");
                uint releasedHash;
                // The release callback suspends the projectile, captures its stopped state and
                // returns that state's hash, or 0 if nothing was captured; the authority then
                // checks this hash in ConfirmReleased.
                if (!entry.endpoint.TryRelease(requestMessage, delegate {
                        SuspendNativeReflection(entry);
                        entry.stopped = CaptureNativeReflection(entry);
                        return entry.stopped == null ? 0u : entry.stopped.hash;
                    }, out releasedHash))
                    throw new InvalidOperationException("Native reflection could not capture stopped state.");
                ProjectileReflectionGrant grant;
                if (!entry.authority.ConfirmReleased(requestMessage, entry.local, releasedHash, out grant))
                    throw new InvalidOperationException("Native reflection stop was not accepted.");
                if (!HostReflectionCurrent(entry) || !entry.endpoint.TryBeginExecution(grant))
                    throw new InvalidOperationException("Native reflection could not begin the granted call.");
                // Once granted, the projectile resumes and the caller is attached. nativeRunning
                // stays true until CompleteProjectileReflection clears it.
                ResumeNativeReflection(entry);
                call = new NativeReflectionCall { plugin = this, entry = entry, grant = grant, nativeRunning = true };
                AttachNativeReflectionCaller(call);
                return true;
            }
            catch (Exception exception)
            {
                // Any failure during binding counts as indeterminate and refuses the native
                // reflection. If the entry already exists, it is torn down with retire code 4.
                nativeReflectionIndeterminate++;
                if (entry != null)
                {
                    entry.endpoint.Close();
                    entry.authority.Retire(4u);
                    QuarantineNativeReflection(entry);
                }
                LogBoth("Native reflection binding failed: " + exception.GetType().Name + " " + exception.Message);
                return false;
            }
        }
        /// <summary>
        /// Called once the native reflection has returned or thrown. The call is marked failed if
        /// it threw or never ran. While its caller is still current, finishing is left to that
        /// caller; otherwise it finishes now, successful only if nothing failed and no caller is
        /// attached.
        /// </summary>
        void CompleteProjectileReflection(NativeReflectionCall call, Exception nativeException,
            bool originalRan)
        {
            if (call.completed) return;
            call.nativeRunning = false;
            call.failed |= nativeException != null || !originalRan;
            if (NativeReflectionCallerCurrent(call.caller)) return;
            FinishProjectileReflection(call, !call.failed && call.caller == null);
        }
        /// <summary>
        /// Runs at most once per call because of the completed flag. Client calls carry no entry
        /// and only become completed.
        /// </summary>
        void FinishProjectileReflection(NativeReflectionCall call, bool successful)
        {
            if (call.completed) return;
            call.completed = true;
            HostProjectileReflection entry = call.entry;
            if (entry == null) return;
            // pendingCaller is cleared only when it still refers to this call, so a newer caller
            // is left alone.
            if (ReferenceEquals(entry.pendingCaller, call)) entry.pendingCaller = null;
            try
            {
                // A successful call captures the applied state, stamps it with the current world
                // sequence and refreshes the host projectile record; a failed call leaves applied
                // null.
                entry.applied = successful ? CaptureNativeReflection(entry) : null;
                if (entry.applied != null)
                {
                    entry.appliedWorldSequence = projectileSequence;
                    ReadHostProjectile(hostProjectiles[entry.id]);
                }
                // The endpoint completes with the applied hash, or 0 when nothing was captured.
                // Only endpoint state 4 together with an accepted ReportApplied counts as applied;
                // every other path falls through to the indeterminate report and quarantine below.
                byte endpointState = entry.endpoint.CompleteExecution(call.grant,
                    entry.applied == null ? 0u : entry.applied.hash);
                if (endpointState == 4 && entry.authority.ReportApplied(
                    call.grant, entry.local, entry.endpoint.ExecutionResultHash))
                {
                    nativeReflectionApplied++;
                    return;
                }
            }
            catch (Exception exception)
            {
                // On a capture or reporting failure, the endpoint is closed and then completed
                // with a zero hash before falling through to the indeterminate path.
                entry.endpoint.Close();
                entry.endpoint.CompleteExecution(call.grant, 0u);
                LogBoth("Native reflection completion failed: " + exception.GetType().Name + " " + exception.Message);
            }
            entry.authority.ReportIndeterminate(call.grant, entry.local);
            nativeReflectionIndeterminate++;
            QuarantineNativeReflection(entry);
            LogBoth("Native reflection result is indeterminate for world projectile " + entry.id + ".");
        }
        /// <summary>
        /// Quarantined projectiles never update. Null or untracked projectiles always may. Tracked
        /// ones may only while their entry is current and the endpoint can simulate.
        /// </summary>
        bool HostReflectionAllowsUpdate(Projectile p)
        {
            if (NativeReflectionQuarantined(p)) return false;
            HostProjectileReflection entry;
            return ReferenceEquals(p, null) || !hostProjectileReflections.TryGetValue(p, out entry) ||
                (HostReflectionCurrent(entry) && entry.endpoint.CanSimulate);
        }
        void RetireHostProjectileReflection(Projectile p)
        {
            RetireHostProjectileReflection(p, true);
        }
        void RetireHostProjectileReflection(Projectile p, bool destroyUnsettled)
        {
            if (ReferenceEquals(p, null)) return;
            HostProjectileReflection entry;
            if (!hostProjectileReflections.TryGetValue(p, out entry)) return;
            // The destroy decision is made before quarantine and retirement change the entry. The
            // projectile is destroyed only when its object is still current and its reflection is
            // unsettled: lease not Current, endpoint unable to simulate, or execution in state 3.
            bool destroySnapshot = destroyUnsettled && HostReflectionObjectCurrent(entry) &&
                (entry.authority.Phase != ProjectileReflectionLeasePhase.Current ||
                !entry.endpoint.CanSimulate ||
                entry.endpoint.ExecutionState == 3);
            QuarantineUnsettledNativeReflection(entry);
            hostProjectileReflections.Remove(p);
            entry.endpoint.Close();
            entry.authority.Retire(5u);
            // Pending grant data is dropped so nothing can act on a grant for a retired entry.
            entry.pendingGrant = null;
            entry.pendingGrantInvocation = null;
            entry.pendingGrantChannel = null;
            if (destroySnapshot) DestroyUnsettledHostReflection(p);
        }
        void DestroyUnsettledHostReflection(Projectile projectile)
        {
            // The destruction handler is unsubscribed and tracking removed before DieInAir, so
            // this destruction is not handled as an ordinary network projectile death.
            projectile.OnDestruction -= OnNetworkProjectileDestroyed;
            watchedProjectiles.Remove(projectile);
            hostProjectileIds.Remove(projectile);
            projectile.DieInAir(false, false, false, true);
        }
        /// <summary>
        /// Retires every entry with code 6 and empties the table. A new lifetime object makes any
        /// saved ReflectionTransportScope stale, because the scope check compares the lifetime by
        /// reference.
        /// </summary>
        void ClearHostProjectileReflections()
        {
            foreach (HostProjectileReflection entry in hostProjectileReflections.Values)
            {
                QuarantineUnsettledNativeReflection(entry);
                entry.endpoint.Close();
                entry.authority.Retire(6u);
                entry.pendingGrant = null;
                entry.pendingGrantInvocation = null;
                entry.pendingGrantChannel = null;
            }
            hostProjectileReflections.Clear();
            nativeReflectionCaller = null;
            projectileReflectionLifetime = new object();
        }
        /// <summary>
        /// Sends snapshots of settled host reflections: current, no pending caller, lease Current,
        /// endpoint in state 4 and able to simulate, and an encoded applied state. published maps
        /// projectile id to the last lease version sent. For example, an entry at 3 with lease
        /// version 3 is skipped, while version 4 is sent and stored as 4.
        /// </summary>
        void PublishProjectileReflectionSnapshots(ProjectileReflectionMessageDelivery channel,
            Dictionary<uint, ulong> published)
        {
            if (!hosting || IsClient || channel == null || channel.Closed) return;
            // Iterates over a copy of the keys, because removing from a Dictionary while
            // enumerating it throws. Ids of projectiles no longer hosted are dropped.
            foreach (uint projectileId in new List<uint>(published.Keys))
                if (!hostProjectiles.ContainsKey(projectileId)) published.Remove(projectileId);
            int count = 0;
            foreach (HostProjectileReflection entry in hostProjectileReflections.Values)
            {
                if (!HostReflectionCurrent(entry) || entry.pendingCaller != null ||
                    entry.authority.Phase != ProjectileReflectionLeasePhase.Current ||
                    entry.endpoint.ExecutionState != 4 ||
                    !entry.endpoint.CanSimulate || entry.applied == null ||
                    entry.applied.encoded == null) continue;
                ProjectileReflectionLease lease = entry.authority.CurrentLease;
                ulong acked;
                if (published.TryGetValue(entry.id, out acked) && acked >= lease.Version)
                    continue;
                ProjectileReflectionReplicaState snapshot =
                    ProjectileReflectionReplicaState.Create(lease,
                        entry.authority.Holder, entry.appliedWorldSequence,
                        entry.applied.encoded);
                // A failed snapshot or a full queue ends the whole pass rather than skipping one
                // entry.
                if (snapshot == null) break;
                ulong id;
                if (!channel.TryEnqueue(ProjectileReflectionMessageCodec.CreateSnapshot(snapshot), out id)) break;
                published[entry.id] = lease.Version;
                reflectionSnapshotsPublished++;
                // At most four snapshots are queued per call.
                if (++count == 4) break;
            }
        }
        /// <summary>
        /// Retries buffered snapshots over a copy of the buffer, since entries are removed while
        /// looping. An entry is removed once applying it reports the snapshot consumed, which
        /// includes rejections.
        /// </summary>
        void ApplyPendingProjectileReflectionSnapshots(ReflectionTransportPeer peer)
        {
            foreach (KeyValuePair<uint, ProjectileReflectionReplicaState> item in
                new List<KeyValuePair<uint, ProjectileReflectionReplicaState>>(peer.pendingReflections))
                if (ApplyProjectileReflectionSnapshot(item.Value, peer.delivery.Route))
                    peer.pendingReflections.Remove(item.Key);
        }
        /// <summary>
        /// Returns false only when a snapshot for a new id cannot be buffered because 16 are
        /// already held; true means the snapshot was applied, buffered, or dropped.
        /// </summary>
        bool HandleProjectileReflectionSnapshot(ReflectionTransportPeer peer,
            ProjectileReflectionReplicaState snapshot)
        {
            if (ApplyProjectileReflectionSnapshot(snapshot, peer.delivery.Route)) return true;
            uint id = snapshot.Lease.ProjectileId;
            ProjectileReflectionReplicaState pending;
            if (peer.pendingReflections.TryGetValue(id, out pending))
            {
                // Buffered snapshots follow the same version rules as applied ones: a different
                // projectile or an older version is rejected, and an equal version is a duplicate
                // that counts as rejected only if its contents differ.
                if (!pending.Lease.SameProjectile(snapshot.Lease) ||
                    snapshot.Lease.Version < pending.Lease.Version)
                { reflectionSnapshotsRejected++; return true; }
                if (snapshot.Lease.Version == pending.Lease.Version)
                {
                    if (!pending.Same(snapshot)) reflectionSnapshotsRejected++;
                    return true;
                }
            }
            else if (peer.pendingReflections.Count >= 16)
            {
                return false;
            }
            // A newer version replaces the buffered one for the same id.
            peer.pendingReflections[id] = snapshot;
            return true;
        }
        /// <summary>
        /// Returns false only when the projectile is not yet known, so the caller keeps the
        /// snapshot buffered. Every other outcome, rejection included, returns true. The route must
        /// belong to this client session and floor, with the host at slot 0 and a lease contained
        /// in the route.
        /// </summary>
        bool ApplyProjectileReflectionSnapshot(ProjectileReflectionReplicaState snapshot,
            ProjectileReflectionDeliveryRoute route)
        {
            if (!IsClient || hosting || !sessionStarted || snapshot == null || route == null ||
                !route.IsValid || route.WireSession != wireSessionId || route.Floor != myFloor ||
                route.Local.Slot != mySlot || route.Local.ConnectionGeneration != LocalOriginBinding() ||
                route.Remote.Slot != 0 || route.Remote.Incarnation != route.AuthorityIncarnation ||
                !route.Contains(snapshot.Lease))
            { reflectionSnapshotsRejected++; return true; }
            uint id = snapshot.Lease.ProjectileId;
            // Snapshots for projectiles already removed are consumed silently.
            if (removedProjectileIds.Contains(id)) return true;
            NetworkProjectile state;
            if (!remoteProjectiles.TryGetValue(id, out state) && !pendingProjectiles.TryGetValue(id, out state))
                return false;
            ProjectileReflectionReplicaState current = state.reflection;
            if (current != null)
            {
                // A snapshot for a different projectile or with an older lease version is
                // rejected; an equal version is only checked for matching contents.
                if (!current.Lease.SameProjectile(snapshot.Lease) || snapshot.Lease.Version < current.Lease.Version)
                { reflectionSnapshotsRejected++; return true; }
                if (snapshot.Lease.Version == current.Lease.Version)
                {
                    if (!current.Same(snapshot)) reflectionSnapshotsRejected++;
                    return true;
                }
            }
            ProjectileReflectionObservation observation;
            ProjectileReflectionAgunimState agunim;
            if (!snapshot.TryRead(out observation, out agunim)) { reflectionSnapshotsRejected++; return true; }
            // Installing a new snapshot resets the applied target and both restore flags, so
            // ApplyProjectileReflectionComponents applies it again to the live projectile.
            state.reflection = snapshot;
            state.reflectionObservation = observation;
            state.reflectionAgunim = agunim;
            state.reflectionAppliedTo = null;
            state.reflectionComponentsRestored = false;
            state.reflectionMotionRestored = false;
            // Sample fields are overwritten only when IsProjectileSampleNewer(state.sequence,
            // snapshot.WorldSequence) is false. The motion history then restarts from this single
            // sample.
            if (!IsProjectileSampleNewer(state.sequence, snapshot.WorldSequence))
            {
                state.position = new Vector3(observation.X, observation.Y, observation.Z);
                state.velocity = new Vector2(observation.VelocityX, observation.VelocityY);
                state.damage = observation.Damage;
                state.damageTypes = (CoreDamageTypes)observation.DamageTypes;
                state.angle = observation.Angle;
                state.scale = new Vector2(observation.ScaleX, observation.ScaleY);
                // A negative sprite id leaves the sprite unchanged; any other value is clamped to
                // 0..TrapOwnerFamily.
                if (observation.SpriteId >= 0) state.spriteId = (ushort)Mathf.Clamp(observation.SpriteId, 0, TrapOwnerFamily);
                // Bits in 124 are kept. Bit 0 is set from Black and bit 1 from
                // PlayerCollision.
                state.flags = (byte)((state.flags & 124) |
                    (observation.Black ? 1 : 0) | (observation.PlayerCollision ? 2 : 0));
                state.sequence = snapshot.WorldSequence;
                state.lastPacket = Time.unscaledTime;
                state.motion = new ProjectileMotionHistory();
                state.motion.Add(state.position.x, state.position.y, state.position.z,
                    state.lastPacket, state.sequence);
            }
            reflectionSnapshotsApplied++;
            ApplyProjectileVisual(state);
            return true;
        }
        /// <summary>
        /// A replica is current only on a client that is not hosting, when the projectile is bound
        /// to this state, the id maps both ways between the projectile and this same state object,
        /// and the projectile is not quarantined.
        /// </summary>
        bool ReflectionReplicaCurrent(NetworkProjectile state, Projectile projectile)
        {
            uint id;
            NetworkProjectile current;
            return IsClient && !hosting && projectile != null &&
                ReferenceEquals(state.projectile, projectile) &&
                remoteProjectileIds.TryGetValue(projectile, out id) && id == state.id &&
                remoteProjectiles.TryGetValue(id, out current) &&
                ReferenceEquals(current, state) && !NativeReflectionQuarantined(projectile);
        }
        /// <summary>
        /// The full restore runs once per projectile instance. After that, later calls only
        /// reassert the collision and black-bullet flags, and only while the local sample is not
        /// newer than the snapshot.
        /// </summary>
        void ApplyProjectileReflectionComponents(NetworkProjectile state)
        {
            Projectile p = state.projectile;
            if (state.reflection == null || !ReflectionReplicaCurrent(state, p) ||
                p.specRigidbody == null) return;
            ProjectileReflectionObservation observation = state.reflectionObservation;
            ProjectileReflectionAgunimState agunim = state.reflectionAgunim;
            if (ReferenceEquals(state.reflectionAppliedTo, p))
            {
                if (!IsProjectileSampleNewer(state.sequence, state.reflection.WorldSequence))
                {
                    p.collidesWithPlayer = observation.PlayerCollision;
                    p.collidesWithEnemies = observation.EnemyCollision;
                    p.collidesWithProjectiles = observation.ProjectileCollision;
                    p.IsBlackBullet = observation.Black;
                    reflectionReplicaAuthorityReasserted++;
                }
                return;
            }
            SpeculativeRigidbody body = p.specRigidbody;
            bool projectileWasEnabled = p.enabled;
            bool bodyWasEnabled = body.enabled;
            state.reflectionAppliedTo = p; state.reflectionMotionRestored = false;
            try
            {
                // Projectile and body are disabled during the restore so that no update runs on
                // half-written state.
                p.enabled = false; body.enabled = false;
                if (!IsProjectileSampleNewer(state.sequence, state.reflection.WorldSequence))
                {
                    p.Direction = new Vector2(observation.DirectionX, observation.DirectionY);
                    p.Speed = observation.Speed;
                    p.LastVelocity = new Vector2(observation.LastVelocityX, observation.LastVelocityY);
                    p.AdditionalScaleMultiplier = observation.AdditionalScale;
                    body.Velocity = new Vector2(observation.VelocityX, observation.VelocityY);
                    p.collidesWithPlayer = observation.PlayerCollision;
                    p.collidesWithEnemies = observation.EnemyCollision;
                    p.collidesWithProjectiles = observation.ProjectileCollision;
                    p.IsBlackBullet = observation.Black;
                    state.reflectionMotionRestored = true; reflectionReplicaMotionRestored++;
                }
                else reflectionReplicaMotionSkipped++;
                // Component state is restored whether or not motion was restored, and a rejection
                // is counted and logged.
                state.reflectionComponentsRestored =
                    ProjectileReflectionAgunimNative.TryRestoreStopped(p, agunim);
                if (state.reflectionComponentsRestored) reflectionReplicaComponentsRestored++;
                else { reflectionReplicaComponentsRejected++; LogBoth("Reflection replica component state rejected for world projectile " + state.id + "."); }
            }
            finally
            {
                // The original enabled flags come back only if this replica is still current and
                // the body was not replaced; otherwise the projectile stays disabled.
                if (ReflectionReplicaCurrent(state, p) && ReferenceEquals(p.specRigidbody, body))
                {
                    p.enabled = projectileWasEnabled; body.enabled = bodyWasEnabled;
                }
            }
        }
        /// <summary>
        /// Runs once per peer because of the closed flag. The map entry is removed only if it is
        /// this exact peer object, so a newer peer under the same handle survives.
        /// </summary>
        void CloseReflectionTransportPeer(ReflectionTransportPeer peer)
        {
            if (peer == null || peer.closed) return;
            peer.closed = true; peer.ready = false;
            if (peer.delivery != null) peer.delivery.Close();
            peer.publishedReflections.Clear(); peer.leaseQueries.Clear(); peer.pendingReflections.Clear();
            ReflectionTransportPeer current;
            if (reflectionTransportPeers.TryGetValue(peer.handle, out current) && ReferenceEquals(peer, current))
                reflectionTransportPeers.Remove(peer.handle);
            reflectionTransportRetired++;
        }
        void ClearProjectileReflectionTransport()
        {
            if (reflectionTransportPeers.Count != 0)
            {
                // Closes over a copy, because closing removes peers from the map.
                foreach (ReflectionTransportPeer peer in
                    new List<ReflectionTransportPeer>(reflectionTransportPeers.Values))
                    CloseReflectionTransportPeer(peer);
            }
            reflectionTransportScope = null;
        }
        /// <summary>
        /// Compares a saved scope with the live session: plugin instance, session and transport
        /// state, floor within 1..TrapOwnerFamily, epoch, session id, participant, nonzero binding,
        /// and lifetime object. The slot must be 0 for the host and 1..3 for a client. The host
        /// also needs a matching branch and authority incarnation.
        /// </summary>
        bool ReflectionTransportScopeCurrent(ReflectionTransportScope scope)
        {
            int floor = IsClient ? myFloor : hostFloorCounter;
            if (scope == null || !ReferenceEquals(Instance, this) ||
                !sessionStarted || !TransportReady || localSessionLeftNatively ||
                gameOverRequested || settlementFinalized ||
                !(IsClient || hosting) || ClientRecoveryBlocked || !recoveryReadiness.AllowGameplayRequest() ||
                !IsFinite(Time.unscaledTime) || floor <= 0 || floor > TrapOwnerFamily ||
                scope.client != IsClient || scope.floor != floor || scope.epoch != sessionEpoch ||
                sessionEpoch == 0u || scope.session != wireSessionId ||
                wireSessionId == Guid.Empty || scope.participant != participantId ||
                scope.binding == 0u || scope.binding != LocalOriginBinding() ||
                scope.slot != (IsClient ? mySlot : 0) || scope.slot < 0 || scope.slot > 3 ||
                (IsClient && scope.slot == 0) ||
                !ReferenceEquals(scope.lifetime, projectileReflectionLifetime)) return false;
            return IsClient || (scope.branch == CurrentBranchId() &&
                scope.authority == EnsureLocalIncarnation());
        }
        /// <summary>
        /// Keeps the current scope if it is still valid. Otherwise it closes every peer, builds a
        /// scope from the live session, and installs it only if that scope passes validation. A
        /// failed build leaves the scope null.
        /// </summary>
        bool EnsureProjectileReflectionTransport()
        {
            if (ReflectionTransportScopeCurrent(reflectionTransportScope)) return true;
            ClearProjectileReflectionTransport();
            ReflectionTransportScope scope = new ReflectionTransportScope {
                lifetime = projectileReflectionLifetime, client = IsClient, session = wireSessionId,
                participant = participantId, epoch = sessionEpoch, binding = LocalOriginBinding(),
                floor = IsClient ? myFloor : hostFloorCounter,
                slot = IsClient ? mySlot : 0, branch = IsClient ? Guid.Empty : CurrentBranchId(),
                authority = IsClient ? Guid.Empty : EnsureLocalIncarnation() };
            if (!ReflectionTransportScopeCurrent(scope)) return false;
            reflectionTransportScope = scope;
            return true;
        }
        /// <summary>
        /// A peer stays current only while its scope is the installed one and its connection still
        /// has the same object, handle, slot, participant, binding, generation and incarnation,
        /// with lastRx below 8 and no recovery pending.
        /// </summary>
        bool ReflectionTransportPeerCurrent(ReflectionTransportPeer peer)
        {
            Peer current;
            if (peer == null || peer.closed || !ReferenceEquals(peer.scope, reflectionTransportScope) ||
                !ReflectionTransportScopeCurrent(peer.scope) || !peers.TryGetValue(peer.handle, out current) ||
                !ReferenceEquals(current, peer.connection) || !current.handle.Equals(peer.handle) ||
                current.assignedSlot != peer.slot || current.participantId != peer.participant ||
                current.originBinding != peer.binding || current.connectionGeneration != peer.generation ||
                current.incarnationId != peer.incarnation || current.lastRx >= 8f ||
                current.recoveryRequired || current.transportRecoveryPending) return false;
            // On the host, a peer must be a client in slots 1..3 with verified content, the same
            // loaded floor, and the same connection found by slot lookup.
            if (!IsClient)
            {
                return peer.slot > 0 && peer.slot <= 3 && peer.binding != 0u &&
                    peer.incarnation != Guid.Empty && current.contentVerified &&
                    current.loadedFloor == peer.scope.floor && ReferenceEquals(FindPeerBySlot(peer.slot), current);
            }
            // On a client, the only peer is the host at slot 0 reached through manualPeer, whose
            // identity must match the values saved at creation and be admitted.
            Peer host;
            return peer.slot == 0 && peer.handle.Equals(manualPeer) && remotePlayers.TryGetValue(0, out host) &&
                ReferenceEquals(host, peer.identity) && host.handle.Equals(peer.handle) &&
                host.assignedSlot == 0 && host.participantId == peer.identityParticipant &&
                host.originBinding == peer.identityBinding && peer.identityBinding != 0u &&
                RemoteIdentityAdmitted(0, peer.identityBinding, host);
        }
        /// <summary>
        /// Reuses a current peer and closes a stale one. A new peer requires an installed scope and
        /// a known connection, and at most three peers exist at once. A client only opens a peer to
        /// manualPeer when the host identity at slot 0 is known.
        /// </summary>
        ReflectionTransportPeer GetReflectionTransportPeer(PeerHandle handle)
        {
            ReflectionTransportPeer existing;
            if (reflectionTransportPeers.TryGetValue(handle, out existing))
            {
                if (ReflectionTransportPeerCurrent(existing)) return existing;
                CloseReflectionTransportPeer(existing);
            }
            if (reflectionTransportScope == null) return null;
            Peer connection;
            if (!peers.TryGetValue(handle, out connection) || connection == null ||
                reflectionTransportPeers.Count >= 3) return null;
            Peer identity = null;
            if (IsClient && (!handle.Equals(manualPeer) || !remotePlayers.TryGetValue(0, out identity)))
                return null;
            ReflectionTransportPeer peer = new ReflectionTransportPeer {
                scope = reflectionTransportScope, connection = connection, identity = identity, handle = handle,
                participant = connection.participantId, incarnation = connection.incarnationId,
                binding = connection.originBinding, generation = connection.connectionGeneration,
                slot = connection.assignedSlot, identityBinding = identity == null ? 0u : identity.originBinding,
                identityParticipant = identity == null ? Guid.Empty : identity.participantId };
            // The new peer is validated before it is registered. A client peer then receives a
            // fresh generation and challenge, and creation stops before the counter can reach
            // ulong.MaxValue.
            if (!ReflectionTransportPeerCurrent(peer)) return null;
            if (IsClient)
            {
                if (reflectionTransportNextClient >= ulong.MaxValue - 1ul) return null;
                peer.clientGeneration = ++reflectionTransportNextClient;
                peer.challenge = Guid.NewGuid();
            }
            reflectionTransportPeers.Add(handle, peer);
            return peer;
        }
        /// <summary>
        /// A packet counts as sent only if the send succeeded and the peer is current both before
        /// and after it.
        /// </summary>
        bool SendReflectionTransportPacket(ReflectionTransportPeer peer, byte[] packet)
        {
            if (packet == null || !ReflectionTransportPeerCurrent(peer)) return false;
            SendResult result = TrySendWorldPacketToPeer(packet, peer.handle);
            return result == SendResult.Sent && ReflectionTransportPeerCurrent(peer);
        }
        /// <summary>
        /// Due when nothing has been sent yet (NaN), when the clock went backwards, or when the
        /// interval has passed. For example, now 10.5, last 10 and interval 0.5 gives 0.5 &gt;=
        /// 0.5, so it is due.
        /// </summary>
        static bool ReflectionTransportDue(float now, float last, float interval)
        {
            return float.IsNaN(last) || now < last || now - last >= interval;
        }
        /// <summary>
        /// Sends nothing without a delivery. The offer carries the client generation, challenge,
        /// host generation and delivery route, and the send result is ignored.
        /// </summary>
        void SendReflectionTransportOffer(ReflectionTransportPeer peer)
        {
            if (peer.delivery == null) return;
            SendReflectionTransportPacket(peer, ProjectileReflectionTransportWire.EncodeOffer(2,
                peer.clientGeneration, peer.challenge, peer.hostGeneration, peer.delivery.Route));
        }
    }
}
