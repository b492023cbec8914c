/*
 * Arbitrates projectile reflections between one host and its clients, with the host holding
 * authority. On a client, a reflection entry on a live remote projectile is deferred and sent as a
 * request. The host checks it, suspends its own reflection, captures the stopped state and sends a
 * Grant carrying that state and the invocation. The client restores the state, replays the
 * deferred call, hashes the result and reports it as Applied, resending with backoff until a
 * matching Result confirms it or five seconds pass. The host adopts a report only when its own
 * re-capture reproduces the client's hash, and answers repeat reports from its last 16 adopted
 * results. Both sides keep their state in clientReflectionPending, hostProjectileReflections and
 * the diagnostic counters below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Outcome counters for granted executions on the client: applied when the endpoint's
        /// completion state is 4, indeterminate for any other state, including failures that leave
        /// the hash at 0.
        /// </summary>
        private long clientReflectionApplied, clientReflectionIndeterminate;
        /// <summary>
        /// Counts every Applied message successfully queued, first sends and backoff resends alike.
        /// </summary>
        private long clientReflectionReported;
        /// <summary>
        /// Counts Result messages that matched and confirmed a pending Applied report.
        /// </summary>
        private long clientReflectionConfirmed;
        /// <summary>
        /// Host-side count of Grant messages queued by SendProjectileReflectionGrant.
        /// </summary>
        private long hostReflectionGrantsSent;
        /// <summary>
        /// Host-side count of Result messages queued, including answers to repeated Applied
        /// reports.
        /// </summary>
        private long hostReflectionResultsSent;
        /// <summary>
        /// Last reason a Result was turned down. It is never cleared here, so "no-pending" is
        /// written only while no earlier reason exists.
        /// </summary>
        private string clientReflectionResultRejection;
        /// <summary>
        /// Counts every Result that passed the client and peer checks, accepted or not.
        /// </summary>
        private long clientReflectionResultsSeen;
        /// <summary>
        /// Requests refused because the projectile, entry, lease version, session epoch or origin
        /// binding no longer matches.
        /// </summary>
        private long hostReflectionRequestStale;
        /// <summary>
        /// Repeats of an in-progress request, plus requests that arrive while the authority is not
        /// in the Current phase.
        /// </summary>
        private long hostReflectionRequestDuplicate;
        /// <summary>
        /// The first counts requests whose invocation names an owner other than the requesting
        /// player; the second counts Released messages, all of which are refused.
        /// </summary>
        private long hostReflectionRequestForeignOwner, hostReflectionReleaseRefused;
        /// <summary>
        /// Earliest time an unforced prune may run again. Each prune pushes it 0.25 s ahead.
        /// </summary>
        private float clientReflectionReportSweepAt;
        /// <summary>
        /// Read when stamping an adopted host result as appliedWorldSequence; it is not advanced in
        /// this file.
        /// </summary>
        private uint projectileSequence;
        /// <summary>
        /// Rolling "hash:outcome" trace of handled Results, trimmed to the six most recent.
        /// </summary>
        private readonly List<string> clientReflectionResultTrace = new List<string>();
        /// <summary>
        /// Finishes a granted reflection by matching the deferred method against fixed signatures
        /// and running the step that belongs to it. Hero sword slash stores the slash id. Silencer,
        /// active shield, reflect shield and Agunim need nothing more. Knife shield destroys the
        /// knife named by the first argument. ReflectBulletsInRange may pool-remove and
        /// post-process the projectile. Any other method, or a failed lookup, returns false.
        /// </summary>
        private static bool RunGrantedReflectionTail(
            ClientReflectionPending pending, NativeReflectionDeferredCall deferred)
        {
            Projectile projectile = pending.projectile;
            if (projectile == null) return false;
            MethodBase method = deferred.method;
            if (ReflectionParentMatches(
                method, typeof(Gun), "HandleHeroSwordSlash", false, typeof(void),
                new Type[] { typeof(List<SpeculativeRigidbody>), typeof(Vector2), typeof(int) }))
            {
                // The third argument must be a boxed int, because the unboxing cast on the next
                // line would throw on anything else.
                if (!(deferred.arguments[2] is int)) return false;
                projectile.LastReflectedSlashId = (int)deferred.arguments[2];
                return true;
            }
            if (ReflectionParentMatches(
                method, typeof(SilencerInstance), "DestroyBulletsInRange", true,
                typeof(void), new Type[] {
                    typeof(Vector2), typeof(float), typeof(bool), typeof(bool),
                    typeof(PlayerController), typeof(bool), typeof(float?),
                    typeof(bool), typeof(Action<Projectile>)
                })) return true;
            if (ReflectionParentMatches(
                method, typeof(ActiveShieldItem), "PreventBulletCollisions", false,
                typeof(void), new Type[] {
                    typeof(SpeculativeRigidbody), typeof(PixelCollider),
                    typeof(SpeculativeRigidbody), typeof(PixelCollider)
                })) return true;
            if (ReflectionParentMatches(
                method, typeof(ReflectShieldPlayerItem), "OnPreCollision", false,
                typeof(void), new Type[] {
                    typeof(SpeculativeRigidbody), typeof(PixelCollider),
                    typeof(SpeculativeRigidbody), typeof(PixelCollider)
                })) return true;
            if (ReflectionParentMatches(
                method, typeof(KnifeShieldEffect), "OnPreCollision", false,
                typeof(void), new Type[] {
                    typeof(SpeculativeRigidbody), typeof(PixelCollider),
                    typeof(SpeculativeRigidbody), typeof(PixelCollider)
                }))
            {
                // DestroyKnife is found by name and exact parameter list, then invoked on the
                // deferred instance with the collider body from the call.
                MethodInfo destroy = AccessTools.Method(
                    typeof(KnifeShieldEffect), "DestroyKnife",
                    new Type[] { typeof(SpeculativeRigidbody) });
                destroy.Invoke(deferred.instance, new object[] { deferred.arguments[0] });
                return true;
            }
            if (ReflectionParentMatches(
                method, typeof(AgunimReflectProjectile), "OnPreRigidbodyCollision", false,
                typeof(void), new Type[] {
                    typeof(SpeculativeRigidbody), typeof(PixelCollider),
                    typeof(SpeculativeRigidbody), typeof(PixelCollider)
                })) return true;
            // Past this point only ReflectBulletsInRange with this exact signature is accepted.
            // Anything else is an unknown tail and reports failure.
            if (!ReflectionParentMatches(
                method, typeof(PassiveReflectItem), "ReflectBulletsInRange", true,
                typeof(int), new Type[] {
                    typeof(Vector2), typeof(float), typeof(bool), typeof(GameActor),
                    typeof(float), typeof(float), typeof(float), typeof(bool)
                })) return false; // reject unknown tail.
            // The eighth argument is the post-process flag. A missing or non-bool value counts as
            // false, and the tail then ends successfully with nothing more to do.
            bool doPostProcess = deferred.arguments[7] is bool && (bool)deferred.arguments[7];
            if (!doPostProcess) return true;
            // Post-processing needs a player owner. Any other owner, or none, ends the tail as a
            // success.
            PlayerController player = pending.ownerActor as PlayerController;
            if (player == null) return true;
            // SpawnManager, its static PoolManager property and the pool's Remove(Transform) are
            // all looked up at runtime. If any of them is missing, the tail fails rather than
            // half-running.
            Type spawnManager = AccessTools.TypeByName("SpawnManager");
            if (spawnManager == null) return false;
            PropertyInfo pool = AccessTools.Property(spawnManager, "PoolManager");
            object instance = pool == null ? null : pool.GetValue(null, null);
            MethodInfo remove = instance == null ? null : AccessTools.Method(
                instance.GetType(), "Remove", new Type[] { typeof(Transform) });
            if (instance == null || remove == null) return false;
            // The projectile's transform is taken out of the pool before
            // CustomPostProcessProjectile runs with a scale of 1f. The order matches the two steps
            // as written.
            remove.Invoke(instance, new object[] { projectile.transform });
            MethodInfo post = AccessTools.Method(
                typeof(PlayerController), "CustomPostProcessProjectile",
                new Type[] { typeof(Projectile), typeof(float) });
            if (post == null) return false;
            post.Invoke(player, new object[] { projectile, 1f });
            return true;
        }
        /// <summary>
        /// Runs a grant on the client in three steps: restore, execute and capture, each gated on
        /// the one before. Any exception is logged and leaves no result. The endpoint is then
        /// always completed and handed back. The Applied message is built and scheduled for resend,
        /// and the list slot is swapped for a report tracker.
        /// </summary>
        private void ApplyGrantedClientReflection(ReflectionTransportPeer peer,
            ClientReflectionPending pending, ProjectileReflectionGrant grant, byte[] stateBytes)
        {
            NativeReflectionSnapshot result = null;
            try
            {
                bool restored = RestoreGrantedClientReflection(pending, grant, stateBytes);
                // A false restore skips execution, and a false execution skips capture. Either way
                // result stays null.
                if (restored && ExecuteGrantedClientReflection(pending))
                    result = CaptureGrantedClientReflection(pending, grant.Lease);
            }
            catch (Exception ex)
            {
                LogBoth("Granted client reflection failed: " +
                    ex.GetType().Name + " " + ex.Message);
            }
            // A hash of 0 marks a failed run. The host rejects zero hashes in
            // ReproduceGrantedClientReflection, and the client rejects them in
            // HandleProjectileReflectionResult.
            uint hash = result == null ? 0 : result.hash;
            // Completion and hand-back run even after a failure or exception, so the endpoint
            // never stays in its executing state.
            byte state = pending.endpoint.CompleteExecution(grant, hash);
            pending.endpoint.HandBackAuthority(grant);
            ProjectileReflectionMessage message =
                ProjectileReflectionMessageCodec.Create(
                    ProjectileReflectionMessageKind.Applied, grant.Request,
                    grant.PreviousHolder, grant.ReleasedStateHash, hash, state,
                    pending.invocation, result == null ? null : result.encoded);
            if (message != null)
            {
                float sent = Time.unscaledTime;
                // A forced prune runs before this report is added. It drops reports older than
                // five seconds and, at 128 or more active ones, the oldest.
                PruneClientReflectionReports(sent, true);
                pending.applied = message;
                pending.confirmed = false;
                pending.reportRoute = peer.delivery.Route;
                pending.reportStartedAt = sent;
                // Resend timing: first resend 0.25 s after sending, then the gap doubles up to 1
                // s. For example, resends happen at about 0.25, 0.75, 1.75, 2.75, 3.75 and 4.75 s,
                // and stop at the five-second window.
                pending.reportBackoff = 0.25f;
                pending.reportAt = sent + pending.reportBackoff;
                if (QueueProjectileReflectionMessage(peer.handle, message))
                    clientReflectionReported++;
            }
            // The pending entry is replaced in place by its report tracker. If a retire already
            // removed it, IndexOf returns -1 and nothing is replaced.
            int index = clientReflectionPending.IndexOf(pending);
            if (index >= 0) clientReflectionPending[index] = pending.CreateReportTracker();
            // Only completion state 4 counts as applied.
            if (state == 4) clientReflectionApplied++;
            else clientReflectionIndeterminate++;
        }
        /// <summary>
        /// Puts the host's stopped state onto the client's copy of the projectile. Empty bytes, a
        /// missing projectile or body, or a broken identity mapping fail. So do an undecodable
        /// state or an owner or shooter that cannot be resolved.
        /// </summary>
        private bool RestoreGrantedClientReflection(ClientReflectionPending pending,
            ProjectileReflectionGrant grant, byte[] stateBytes)
        {
            if (pending == null || grant == null || stateBytes == null || stateBytes.Length == 0)
                return false;
            Projectile projectile = pending.projectile;
            if (projectile == null || projectile.specRigidbody == null || projectile.baseData == null)
                return false;
            uint currentId;
            NetworkProjectile acceptedWrapper;
            // Both directions must agree: projectile to id, and id to a wrapper with that same id
            // and projectile reference. This keeps a reused id or a recycled projectile object
            // from being restored.
            if (!remoteProjectileIds.TryGetValue(projectile, out currentId) ||
                currentId != pending.id ||
                !remoteProjectiles.TryGetValue(currentId, out acceptedWrapper) ||
                acceptedWrapper.id != currentId ||
                !object.ReferenceEquals(acceptedWrapper.projectile, projectile))
                return false;
            ProjectileReflectionObservation observation;
            ProjectileReflectionAgunimState agunim;
            // Decoding uses the request's expected lease, the lease the host stopped under. The
            // host later decodes the client's result with the grant's lease.
            if (!ProjectileReflectionStateCodec.TryRead(
                stateBytes, grant.Request.ExpectedLease, out observation, out agunim))
                return false;
            GameActor owner;
            SpeculativeRigidbody shooter;
            if (!TryResolveReflectionActor(observation.Owner, out owner) ||
                !TryResolveReflectionShooter(observation.Shooter, out shooter))
                return false;
            SpeculativeRigidbody body = projectile.specRigidbody;
            bool projectileEnabled = projectile.enabled;
            bool bodyEnabled = body.enabled;
            try
            {
                // Projectile and body are switched off while owner, shooter and the observed
                // fields are written. The finally block puts back the enabled flags they had,
                // whether restore succeeds, fails or throws.
                projectile.enabled = false; body.enabled = false;
                projectile.Owner = owner; projectile.Shooter = shooter;
                ApplyReflectionObservation(projectile, observation);
                return ProjectileReflectionAgunimNative.TryRestoreStopped(projectile, agunim);
            }
            finally
            {
                projectile.enabled = projectileEnabled; body.enabled = bodyEnabled;
            }
        }
        /// <summary>
        /// Detaches every pending entry for a projectile that is going away. The list is walked
        /// backwards so RemoveAt does not skip items. Each match has its endpoint closed, its
        /// references cleared, and is marked consumed and a report tracker.
        /// </summary>
        private void RetireClientReflectionExecution(Projectile projectile)
        {
            if (object.ReferenceEquals(projectile, null)) return;
            for (int i = clientReflectionPending.Count - 1; i >= 0; i--)
            {
                ClientReflectionPending pending = clientReflectionPending[i];
                if (!object.ReferenceEquals(pending.projectile, projectile)) continue;
                bool executionBody = pending.endpoint != null &&
                    pending.endpoint.ExecutionState == 3;
                if (pending.endpoint != null) pending.endpoint.Close();
                pending.projectile = null;
                pending.request = null; pending.deferred = null;
                pending.ownerActor = null; pending.consumed = true;
                pending.reportTracker = true;
                // An entry stays in the list while its endpoint was in execution state 3, or while
                // it still holds an unconfirmed Applied report that resends or a Result may need.
                // Otherwise it is removed.
                if (!executionBody && (pending.applied == null || pending.confirmed))
                    clientReflectionPending.RemoveAt(i);
            }
        }
        /// <summary>
        /// Repeats restore's identity check, because execution runs between the two. A projectile
        /// no longer mapped to pending.id gives null, which the caller turns into hash 0. The frame
        /// is encoded under the grant's lease.
        /// </summary>
        private NativeReflectionSnapshot CaptureGrantedClientReflection(
            ClientReflectionPending pending, ProjectileReflectionLease encodeLease)
        {
            Projectile projectile = pending.projectile;
            uint currentId;
            NetworkProjectile acceptedWrapper;
            if (projectile == null || !remoteProjectileIds.TryGetValue(projectile, out currentId) ||
                currentId != pending.id || !remoteProjectiles.TryGetValue(currentId, out acceptedWrapper) ||
                !object.ReferenceEquals(acceptedWrapper.projectile, projectile))
                return null;
            return CaptureNativeReflectionFrame(projectile, true, encodeLease);
        }
        /// <summary>
        /// Host handling of a client's Applied report. The sender must be the requester and the
        /// lease must lie on its route. The projectile entry must be current with a matching id. A
        /// fresh report is reproduced, adopted and recorded, native reflection resumes, authority
        /// is restored, and a Result is sent back.
        /// </summary>
        private bool HandleProjectileReflectionApplied(
            ReflectionTransportPeer peer, ProjectileReflectionMessage message)
        {
            if (IsClient || !hosting || peer == null || !ReflectionTransportPeerCurrent(peer) || message == null ||
                message.Request == null || peer.delivery == null) return false;
            ProjectileReflectionRequest request = message.Request;
            if (!request.Requester.Equals(peer.delivery.Route.Remote) ||
                !peer.delivery.Route.Contains(request.ExpectedLease)) return false;
            Projectile projectile = ReflectionProjectileOf(request.ExpectedLease);
            HostProjectileReflection entry;
            if (projectile == null || !hostProjectileReflections.TryGetValue(projectile, out entry) ||
                entry == null || !HostReflectionCurrent(entry) ||
                entry.id != request.ExpectedLease.ProjectileId) return false;
            ProjectileReflectionGrant grant = message.Grant();
            if (grant == null) return false;
            // State 6 is passed to ReportIndeterminate, and nothing is reproduced or answered.
            if (message.State == 6)
                return entry.authority.ReportIndeterminate(grant, peer.delivery.Route.Remote);
            // A resent Applied for a delivery already adopted is answered from the stored result.
            // The state is not reproduced a second time.
            if (FindAdoptedReflectionResult(entry, request) != null)
                return entry.authority.ReportApplied(
                    grant, peer.delivery.Route.Remote, message.ResultHash) &&
                    SendProjectileReflectionResult(peer, entry, message);
            // A first report is accepted only while the authority awaits application, from the
            // current holder, under the lease the grant issued.
            if (entry.authority.Phase != ProjectileReflectionPhase.AwaitingApplication ||
                !entry.authority.Holder.Equals(peer.delivery.Route.Remote) ||
                !entry.authority.CurrentLease.Equals(grant.Lease)) return false;
            if (!ReproduceGrantedClientReflection(entry, grant, message.StateBytes, message.ResultHash) ||
                !entry.endpoint.TryResumeAuthority(grant, message.ResultHash)) return false;
            if (!entry.authority.ReportApplied(
                grant, peer.delivery.Route.Remote, message.ResultHash)) return false;
            // The adopted record keeps the host's own encoding and hash. Those equal the client's
            // hash, because reproduction already compared them.
            entry.adopted.Add(new AdoptedReflectionResult {
                request = grant.Request, state = entry.applied.encoded,
                hash = entry.applied.hash });
            // Only the 16 newest adopted results are kept. An older delivery reported again falls
            // through to the phase check and is refused.
            if (entry.adopted.Count > 16) entry.adopted.RemoveAt(0);
            ResumeNativeReflection(entry);
            if (!entry.authority.ResumeAuthority(grant, peer.delivery.Route.Remote)) return false;
            clientReflectionApplied++;
            return SendProjectileReflectionResult(peer, entry, message);
        }
        /// <summary>
        /// Newest-first search of adopted results for one with the same delivery as the request.
        /// Returns null for null inputs or no match.
        /// </summary>
        private static AdoptedReflectionResult FindAdoptedReflectionResult(
            HostProjectileReflection entry, ProjectileReflectionRequest request)
        {
            if (entry == null || request == null) return null;
            for (int i = entry.adopted.Count - 1; i >= 0; i--)
            {
                AdoptedReflectionResult adopted = entry.adopted[i];
                if (adopted.request != null && adopted.request.SameDelivery(request))
                    return adopted;
            }
            return null;
        }
        /// <summary>
        /// Answers an Applied report with a Result built from the adopted record. The stored bytes
        /// must be present, the hash nonzero, and the bytes must still hash to it. The Result
        /// carries state 4, the adopted hash and bytes, and the invocation echoed from the report.
        /// </summary>
        private bool SendProjectileReflectionResult(ReflectionTransportPeer peer,
            HostProjectileReflection entry, ProjectileReflectionMessage applied)
        {
            if (peer == null || peer.delivery == null || entry == null || applied == null ||
                applied.Request == null) return false;
            ProjectileReflectionGrant grant = applied.Grant();
            if (grant == null) return false;
            AdoptedReflectionResult adopted =
                FindAdoptedReflectionResult(entry, applied.Request);
            if (adopted == null || adopted.state == null || adopted.hash == 0 ||
                adopted.hash != ProjectileReflectionObservationCodec.Hash(adopted.state))
                return false;
            ProjectileReflectionMessage result =
                ProjectileReflectionMessageCodec.Create(
                    ProjectileReflectionMessageKind.Result, grant.Request,
                    grant.PreviousHolder, grant.ReleasedStateHash, adopted.hash,
                    4, applied.Invocation,
                    adopted.state);
            if (result == null || !QueueProjectileReflectionMessage(peer.handle, result))
                return false;
            hostReflectionResultsSent++;
            return true;
        }
        /// <summary>
        /// Adopts a client's result on the host. The bytes must hash to the reported value and
        /// decode under the grant's lease. The host applies them, captures its own snapshot, and
        /// succeeds only if that snapshot hashes to the same value. For example, bytes B reported
        /// with H need Hash(B)==H, and after applying, the new capture must also hash to H.
        /// </summary>
        private bool ReproduceGrantedClientReflection(HostProjectileReflection entry,
            ProjectileReflectionGrant grant, byte[] stateBytes, uint resultHash)
        {
            if (entry == null || grant == null || stateBytes == null || resultHash == 0)
                return false;
            if (ProjectileReflectionObservationCodec.Hash(stateBytes) != resultHash)
                return false;
            ProjectileReflectionObservation observation;
            ProjectileReflectionAgunimState sidecar;
            if (!ProjectileReflectionStateCodec.TryRead(
                stateBytes, grant.Lease, out observation, out sidecar))
                return false;
            Projectile projectile = entry.projectile;
            if (projectile == null || projectile.specRigidbody == null) return false;
            GameActor owner;
            SpeculativeRigidbody shooter;
            if (!TryResolveReflectionActor(observation.Owner, out owner) ||
                !TryResolveReflectionShooter(observation.Shooter, out shooter)) return false;
            // The stopped state, owner, shooter and collision exception are kept so a refused
            // adoption puts the projectile back as it was.
            GameActor previousOwner = projectile.Owner;
            SpeculativeRigidbody previousShooter = projectile.Shooter;
            bool previousAllowSelfShooting = projectile.allowSelfShooting;
            SpeculativeRigidbody previousOwnerBody =
                previousOwner == null ? null : previousOwner.specRigidbody;
            bool previousOwnerException = previousOwnerBody != null &&
                projectile.specRigidbody.IsSpecificCollisionException(previousOwnerBody);
            var previousAdoptedIdentity = entry.adoptedIdentity;
            var previousAdoptedOwner = entry.adoptedOwner;
            var previousAdoptedShooter = entry.adoptedShooter;
            NativeReflectionSnapshot previousApplied = entry.applied;
            ProjectileReflectionObservation previousObservation =
                default(ProjectileReflectionObservation);
            ProjectileReflectionAgunimState previousSidecar =
                default(ProjectileReflectionAgunimState);
            // Rollback can restore the observed fields only if the stopped snapshot exists and
            // decodes under the request's expected lease. Without it, only owner, shooter,
            // self-shooting and the collision exception are put back.
            bool restorable = entry.stopped != null && entry.stopped.encoded != null &&
                ProjectileReflectionStateCodec.TryRead(entry.stopped.encoded,
                    grant.Request.ExpectedLease, out previousObservation, out previousSidecar);
            bool adopted = false;
            try
            {
                entry.adoptedIdentity = false;
                entry.adoptedOwner = observation.Owner;
                entry.adoptedShooter = observation.Shooter;
                ApplyReflectionObservation(projectile, observation);
                if (!ProjectileReflectionAgunimNative.TryRestoreStopped(projectile, sidecar)) return false;
                // Bullet-script control is removed, and the current owner's collision exception is
                // dropped before the owner changes. SetNewShooter and UpdateCollisionMask then
                // recompute collisions for the new owner and shooter.
                projectile.RemoveBulletScriptControl();
                if (projectile.Owner != null && projectile.Owner.specRigidbody != null)
                    projectile.specRigidbody.DeregisterSpecificCollisionException(
                        projectile.Owner.specRigidbody);
                projectile.Owner = owner;
                projectile.allowSelfShooting = false;
                projectile.SetNewShooter(shooter);
                projectile.UpdateCollisionMask();
                // The host's re-capture must exist and match the client's hash. A different hash
                // is treated as a refused adoption.
                entry.applied = CaptureNativeReflection(entry);
                if (entry.applied == null) return false;
                if (entry.applied.hash != resultHash) return false;
                // The indexer throws if the id is no longer in hostProjectiles. That leaves
                // adopted false, so the finally block rolls back.
                entry.appliedWorldSequence = projectileSequence;
                ReadHostProjectile(hostProjectiles[entry.id]);
                adopted = true;
                return true;
            }
            finally
            {
                // Every early return and every exception reaches this rollback. It restores the
                // entry's adoption fields, the applied snapshot and the projectile's previous
                // state.
                if (!adopted)
                {
                    entry.adoptedIdentity = previousAdoptedIdentity;
                    entry.adoptedOwner = previousAdoptedOwner;
                    entry.adoptedShooter = previousAdoptedShooter;
                    entry.applied = previousApplied;
                    if (restorable)
                    {
                        ApplyReflectionObservation(projectile, previousObservation);
                        ProjectileReflectionAgunimNative.TryRestoreStopped(projectile, previousSidecar);
                    }
                    projectile.Owner = previousOwner;
                    projectile.allowSelfShooting = previousAllowSelfShooting;
                    projectile.SetNewShooter(previousShooter);
                    if (previousOwnerException)
                        projectile.specRigidbody.RegisterSpecificCollisionException(previousOwnerBody);
                    projectile.UpdateCollisionMask();
                }
            }
        }
        /// <summary>
        /// Client dispatch: Result messages go to the result handler, and every other kind is
        /// treated as a grant.
        /// </summary>
        private bool HandleInboundProjectileReflectionClient(
            ReflectionTransportPeer peer, ProjectileReflectionMessage message)
        {
            if (message == null) return false;
            if (message.Kind != ProjectileReflectionMessageKind.Result)
                return HandleProjectileReflectionGrant(peer, message);
            return HandleProjectileReflectionResult(peer, message);
        }
        /// <summary>
        /// Appends one trace item and drops the oldest once more than six are held.
        /// </summary>
        private void RememberClientReflectionResultTrace(uint hash, string outcome)
        {
            clientReflectionResultTrace.Add(hash + ":" + outcome);
            if (clientReflectionResultTrace.Count > 6)
                clientReflectionResultTrace.RemoveAt(0);
        }
        /// <summary>
        /// Client handling of a host Result. It needs state 4, a nonzero hash, and bytes that hash
        /// to it. It then looks for an unconfirmed report younger than five seconds with the same
        /// delivery, grant, lease and hash. The bytes must also decode under the grant's lease.
        /// </summary>
        private bool HandleProjectileReflectionResult(ReflectionTransportPeer peer,
            ProjectileReflectionMessage message)
        {
            if (!IsClient || hosting || peer == null || !ReflectionTransportPeerCurrent(peer) || message == null ||
                message.Request == null || peer.delivery == null) return false;
            clientReflectionResultsSeen++; string traceOutcome = "pending";
            if (message.State != 4 ||
                message.ResultHash == 0)
            {
                // Returns right away, so this rejection is not added to the trace list.
                clientReflectionResultRejection = "state=" + message.State;
                traceOutcome = "state"; return false;
            }
            byte[] bytes = message.StateBytes;
            if (bytes == null || bytes.Length == 0 ||
                ProjectileReflectionObservationCodec.Hash(bytes) != message.ResultHash)
            {
                clientReflectionResultRejection = "self-hash";
                traceOutcome = "selfhash"; return false;
            }
            for (int i = 0; i < clientReflectionPending.Count; i++)
            {
                ClientReflectionPending pending = clientReflectionPending[i];
                if (pending.applied == null || pending.confirmed ||
                    Time.unscaledTime - pending.reportStartedAt >= 5f) continue;
                // Checks run in a fixed order, and the first failing one names the rejection. The
                // loop goes on, so a later entry can still match, and the reason left is the last
                // one written.
                if (!pending.applied.Request.SameDelivery(message.Request))
                { clientReflectionResultRejection = "delivery"; traceOutcome = "delivery"; }
                else if (pending.grant == null || !pending.grant.Request.SameDelivery(message.Request))
                { clientReflectionResultRejection = "grant"; traceOutcome = "grant"; }
                else if (!message.Request.ExpectedLease.Equals(pending.grant.Request.ExpectedLease))
                { clientReflectionResultRejection = "lease"; traceOutcome = "lease"; }
                else if (message.ResultHash != pending.applied.ResultHash)
                { clientReflectionResultRejection = "hash " + message.ResultHash + "!=" +
                    pending.applied.ResultHash; traceOutcome = "hash"; }
                else
                {
                    ProjectileReflectionObservation observation;
                    ProjectileReflectionAgunimState sidecar;
                    if (!ProjectileReflectionStateCodec.TryRead(
                        bytes, pending.grant.Lease, out observation, out sidecar))
                    { clientReflectionResultRejection = "decode " +
                        pending.grant.Lease.Version; traceOutcome = "decode"; continue; }
                    // Marked confirmed before ForgetClientReflectionReport, which may remove the
                    // entry. The method returns at once, so the removal never disturbs the loop.
                    pending.confirmed = true;
                    ForgetClientReflectionReport(clientReflectionPending.IndexOf(pending));
                    clientReflectionConfirmed++; traceOutcome = "ok";
                    RememberClientReflectionResultTrace(message.ResultHash, traceOutcome);
                    return true;
                }
            }
            if (clientReflectionResultRejection == null) clientReflectionResultRejection = "no-pending";
            RememberClientReflectionResultTrace(message.ResultHash, traceOutcome);
            return false;
        }
        /// <summary>
        /// Clears an entry's report fields. An entry still tied to a projectile is removed only if
        /// an earlier list entry refers to the same projectile; otherwise it stays as that
        /// projectile's live record. An entry whose projectile is already null is removed. For
        /// example, with [A(p), B(p)], forgetting index 1 removes B, but forgetting index 0 keeps
        /// A.
        /// </summary>
        private void ForgetClientReflectionReport(int index)
        {
            ClientReflectionPending pending = clientReflectionPending[index];
            pending.applied = null; pending.reportRoute = null; pending.invocation = null;
            if (!object.ReferenceEquals(pending.projectile, null))
            {
                for (int i = 0; i < index; i++)
                    if (object.ReferenceEquals(clientReflectionPending[i].projectile,
                        pending.projectile)) { clientReflectionPending.RemoveAt(index); return; }
                return;
            }
            clientReflectionPending.RemoveAt(index);
        }
        /// <summary>
        /// Unforced calls run at most every 0.25 s and skip an empty list. Forced calls always run.
        /// Reports five seconds old or more are forgotten. When forced, the loop also counts active
        /// reports and, at 128 or more, forgets the single oldest.
        /// </summary>
        private void PruneClientReflectionReports(float now, bool makeRoom)
        {
            if (!makeRoom && (clientReflectionPending.Count == 0 || now < clientReflectionReportSweepAt))
                return;
            clientReflectionReportSweepAt = now + 0.25f;
            int active = 0; ClientReflectionPending oldest = null;
            // Walks backwards because ForgetClientReflectionReport can remove the entry at i.
            for (int i = clientReflectionPending.Count - 1; i >= 0; i--)
            {
                ClientReflectionPending pending = clientReflectionPending[i];
                if (pending.applied == null) continue;
                if (now - pending.reportStartedAt >= 5f) { ForgetClientReflectionReport(i); continue; }
                if (!makeRoom) continue;
                active++;
                if (oldest == null || pending.reportStartedAt < oldest.reportStartedAt)
                    oldest = pending;
            }
            if (active >= 128) ForgetClientReflectionReport(clientReflectionPending.IndexOf(oldest));
        }
        /// <summary>
        /// Client resend pass. Each due, unconfirmed report younger than five seconds is queued
        /// again only if its lease lies on the current route and its stored route has the same
        /// local and remote ends. That keeps it from going over a different connection.
        /// </summary>
        private void RetryClientReflectionReports(ReflectionTransportPeer peer, float now)
        {
            if (!IsClient || peer == null || peer.delivery == null ||
                !ReflectionTransportPeerCurrent(peer)) return;
            PruneClientReflectionReports(now, false);
            ProjectileReflectionDeliveryRoute route = peer.delivery.Route;
            foreach (ClientReflectionPending pending in clientReflectionPending)
            {
                if (pending.applied == null || pending.confirmed || now < pending.reportAt ||
                    now - pending.reportStartedAt >= 5f ||
                    !route.Contains(pending.applied.Request.ExpectedLease)) continue;
                ProjectileReflectionDeliveryRoute stored = pending.reportRoute;
                if (!route.Local.Equals(stored.Local) || !route.Remote.Equals(stored.Remote))
                    continue;
                // Doubling capped at 1 s. For example, backoff goes from 0.25 to 0.5, then 1, and
                // stays at 1.
                pending.reportBackoff = Math.Min(1f, pending.reportBackoff * 2f);
                pending.reportAt = now + pending.reportBackoff;
                if (QueueProjectileReflectionMessage(peer.handle, pending.applied))
                    clientReflectionReported++;
            }
        }
        /// <summary>
        /// Host dispatch: Applied and Released have their own handlers, and every other kind is
        /// treated as a request.
        /// </summary>
        private bool HandleInboundProjectileReflectionAuthority(
            ReflectionTransportPeer peer, ProjectileReflectionMessage message)
        {
            if (message == null) return false;
            if (message.Kind == ProjectileReflectionMessageKind.Applied)
                return HandleProjectileReflectionApplied(peer, message);
            if (message.Kind == ProjectileReflectionMessageKind.Released)
                return HandleProjectileReflectionReleased(peer, message);
            return HandleProjectileReflectionRequest(peer, message);
        }
        /// <summary>
        /// Releases are never accepted. Valid ones from the current peer are only counted.
        /// </summary>
        private bool HandleProjectileReflectionReleased(
            ReflectionTransportPeer peer, ProjectileReflectionMessage message)
        {
            if (IsClient || !hosting || peer == null || !ReflectionTransportPeerCurrent(peer) ||
                message == null || message.Request == null || peer.delivery == null) return false;
            hostReflectionReleaseRefused++;
            return false;
        }
        /// <summary>
        /// Host handling of a reflection request. Identity checks come first, and a failure is
        /// counted as stale. An exact repeat of the in-progress request resends the pending grant.
        /// Next come lease version, epoch and binding, the Current phase, and an invocation whose
        /// new owner is the requesting player. Arbitration then runs, and the grant is stored and
        /// sent.
        /// </summary>
        private bool HandleProjectileReflectionRequest(
            ReflectionTransportPeer peer, ProjectileReflectionMessage message)
        {
            if (IsClient || !hosting || peer == null || !ReflectionTransportPeerCurrent(peer) ||
                message == null || message.Request == null || peer.delivery == null) return false;
            ProjectileReflectionRequest request = message.Request;
            if (!request.Requester.Equals(peer.delivery.Route.Remote) ||
                !peer.delivery.Route.Contains(request.ExpectedLease)) return false;
            HostProjectileReflection entry;
            Projectile projectile = ReflectionProjectileOf(request.ExpectedLease);
            if (object.ReferenceEquals(projectile, null) ||
                !hostProjectileReflections.TryGetValue(projectile, out entry) ||
                entry == null || !HostReflectionCurrent(entry) || entry.id != request.ExpectedLease.ProjectileId ||
                !entry.authority.CurrentLease.SameProjectile(request.ExpectedLease)) { hostReflectionRequestStale++; return false; }
            // A repeat needs the same lease, requester and delivery sequence, and then the same
            // key and payload hash. A near-match with a different key or payload falls through to
            // the checks below.
            if (entry.inProgress != null && entry.authority.Phase != ProjectileReflectionPhase.Current &&
                entry.inProgress.ExpectedLease.Equals(request.ExpectedLease) &&
                entry.inProgress.Requester.Equals(request.Requester) &&
                entry.inProgress.DeliverySequence == request.DeliverySequence)
            {
                if (entry.inProgress.Key.Equals(request.Key) && entry.inProgress.PayloadHash == request.PayloadHash)
                {
                    hostReflectionRequestDuplicate++; return TrySendPendingProjectileReflectionGrant(peer, entry);
                }
            }
            // Lease version, session epoch and origin binding must all still match, or the request
            // is counted as stale.
            if (entry.authority.CurrentLease.Version != request.ExpectedLease.Version ||
                entry.epoch != sessionEpoch || entry.binding != LocalOriginBinding())
            { hostReflectionRequestStale++; return false; }
            if (entry.authority.Phase != ProjectileReflectionPhase.Current) { hostReflectionRequestDuplicate++; return false; }
            ProjectileReflectionInvocation invocation;
            if (!ProjectileReflectionObservationCodec.TryReadInvocation(
                message.Invocation, request.ExpectedLease, out invocation) ||
                invocation.NewOwner.Kind != ProjectileReflectionActorKind.Player ||
                !invocation.NewOwner.Player.Equals(peer.delivery.Route.Remote))
            { hostReflectionRequestForeignOwner++; return false; }
            ProjectileReflectionGrant grant;
            if (!ArbitrateProjectileReflectionRequest(
                entry.authority, entry.endpoint, request, peer.delivery.Route.Remote, delegate {
                    SuspendNativeReflection(entry);
                    entry.stopped = CaptureNativeReflection(entry);
                    return entry.stopped == null ? 0 : entry.stopped.hash;
                }, entry.pendingCaller != null, out grant)) return false;
            entry.inProgress = request; entry.pendingGrant = grant;
            entry.pendingGrantInvocation = message.Invocation;
            entry.pendingGrantChannel = peer.delivery;
            // The send result is ignored. A failed queue leaves pendingGrant set, and
            // RetryHostProjectileReflectionGrants can resend it.
            TrySendPendingProjectileReflectionGrant(peer, entry);
            return true;
        }
        /// <summary>
        /// Sends a stored grant. It drops the grant if the entry is stale, the phase has left
        /// AwaitingApplication, the channel is not the same object, or the holder is not this peer.
        /// The grant is cleared after a successful send and kept after a failed one.
        /// </summary>
        private bool TrySendPendingProjectileReflectionGrant(ReflectionTransportPeer peer, HostProjectileReflection entry)
        {
            if (entry.pendingGrant == null) return false;
            if (!HostReflectionCurrent(entry) || entry.authority.Phase != ProjectileReflectionPhase.AwaitingApplication ||
                !object.ReferenceEquals(entry.pendingGrantChannel, peer.delivery) ||
                !entry.authority.Holder.Equals(peer.delivery.Route.Remote))
            { entry.pendingGrant = null; entry.pendingGrantInvocation = null; entry.pendingGrantChannel = null; return false; }
            if (!SendProjectileReflectionGrant(
                peer, entry.pendingGrant, entry.stopped, entry.pendingGrantInvocation)) return false;
            entry.pendingGrant = null; entry.pendingGrantInvocation = null; entry.pendingGrantChannel = null;
            return true;
        }
        /// <summary>
        /// Resends this peer's pending grants. The loop stops at the first one that returns false,
        /// whether the send failed or the grant was dropped, and leaves the rest for the next call.
        /// </summary>
        private void RetryHostProjectileReflectionGrants(ReflectionTransportPeer peer)
        {
            if (IsClient || !hosting || peer == null || peer.delivery == null || !ReflectionTransportPeerCurrent(peer)) return;
            foreach (HostProjectileReflection entry in hostProjectileReflections.Values)
                if (entry.pendingGrant != null && entry.pendingGrant.Request.Requester.Equals(peer.delivery.Route.Remote) &&
                    !TrySendPendingProjectileReflectionGrant(peer, entry)) break;
        }
        /// <summary>
        /// Looks up the host projectile by the lease's projectile id. Returns null when the id or
        /// its wrapper is missing.
        /// </summary>
        private Projectile ReflectionProjectileOf(ProjectileReflectionLease lease)
        {
            NetworkProjectile wrapper;
            return hostProjectiles.TryGetValue(lease.ProjectileId, out wrapper) && wrapper != null
                ? wrapper.projectile : null;
        }
        /// <summary>
        /// Builds a Grant from the stopped snapshot, whose bytes must hash to the grant's released
        /// state hash. The result hash and state fields are sent as 0.
        /// </summary>
        private bool SendProjectileReflectionGrant(ReflectionTransportPeer peer,
            ProjectileReflectionGrant grant, NativeReflectionSnapshot stopped, byte[] invocation)
        {
            if (grant == null || stopped == null || invocation == null || peer == null ||
                peer.delivery == null) return false;
            byte[] state = stopped.encoded;
            if (state == null || ProjectileReflectionObservationCodec.Hash(state) != grant.ReleasedStateHash) return false;
            ProjectileReflectionMessage message = ProjectileReflectionMessageCodec.Create(
                ProjectileReflectionMessageKind.Grant, grant.Request, grant.PreviousHolder,
                grant.ReleasedStateHash, 0, 0, invocation, state);
            if (message == null || !QueueProjectileReflectionMessage(peer.handle, message)) return false;
            hostReflectionGrantsSent++;
            return true;
        }
        /// <summary>
        /// During a replay, finds the pending entry whose grant allows running this deferred call.
        /// Only the first entry for the projectile is examined, and a mismatch returns false rather
        /// than moving on. A match is marked consumed, so it serves one replay only.
        /// </summary>
        private bool ClientReflectionGrantedExecution(
            Projectile p, out ClientReflectionPending granted)
        {
            granted = null;
            NativeReflectionDeferredCall deferred = clientReflectionReplaying;
            if (p == null || deferred == null) return false;
            for (int i = 0; i < clientReflectionPending.Count; i++)
            {
                ClientReflectionPending pending = clientReflectionPending[i];
                if (!object.ReferenceEquals(pending.projectile, p)) continue;
                ProjectileReflectionEndpoint endpoint = pending.endpoint;
                if (!pending.granted || pending.consumed ||
                    !object.ReferenceEquals(pending.deferred, deferred) || endpoint == null ||
                    endpoint.ExecutionState != 3 ||
                    !endpoint.CanSimulate)
                    return false;
                pending.consumed = true;
                granted = pending;
                return true;
            }
            return false;
        }

        /// <summary>
        /// On the client, defers PassiveReflectItem.OnPreCollision when the colliding body belongs
        /// to a live remote projectile. The reflection is sent to the host as a request instead of
        /// running locally. Method and type are matched by name, and the call must have four
        /// arguments.
        /// </summary>
        private bool TryDeferProjectionEntry(NativeReflectionCallerScope scope,
            NativeReflectionDeferredCall deferred)
        {
            if (scope == null || deferred == null || deferred.method == null) return false;
            NativeReflectionDeferredCall replaying = clientReflectionReplaying;
            // The call being replayed is let through to run natively, so a granted replay is not
            // deferred a second time. It must match on method, instance reference and arguments.
            if (replaying != null && SameReflectionMethod(replaying.method, deferred.method) &&
                object.ReferenceEquals(replaying.instance, deferred.instance) &&
                SameReflectionArguments(replaying.method, replaying.arguments, deferred.arguments))
                return false;
            MethodInfo method = deferred.method as MethodInfo;
            if (method == null || method.Name != "OnPreCollision") return false;
            Type declaring = method.DeclaringType;
            if (declaring == null || declaring.Name != "PassiveReflectItem") return false;
            object[] arguments = deferred.arguments;
            if (arguments == null || arguments.Length != 4) return false;
            SpeculativeRigidbody otherRigidbody =
                arguments[2] as SpeculativeRigidbody;
            // The third argument is the other rigidbody. Without a Projectile component on it,
            // there is nothing to defer.
            Projectile projectile = otherRigidbody == null
                ? null : otherRigidbody.GetComponent<Projectile>();
            if (projectile == null) return false;
            uint remoteId;
            if (ClassifyClientReflectionProjection(projectile, out remoteId) !=
                ClientReflectionProjection.Live)
                return false;
            GameActor owner; bool allowSelfShooting; float chanceToReflect;
            // The item's owner, self-shooting flag and reflect chance are read from the instance,
            // then the entry guard is consulted. Either failing leaves the call to run normally.
            if (!ReadReflectionEntryFields(deferred.instance, out owner,
                out allowSelfShooting, out chanceToReflect)) return false;
            if (!ReflectionEntryGuardAllows(deferred.instance)) return false;
            if (!ForwardClientReflectionRequest(projectile, owner, allowSelfShooting,
                chanceToReflect, 1f, 1f, 0f)) return false;
            // Only after the request is forwarded is the physics engine's skip flag raised for
            // this collision, and the deferred call marked as covering the whole entry.
            PhysicsEngine.SkipCollision = true;
            deferred.wholeEntry = true;
            return true;
        }
    }
}
