/*
 * Captures authored audio on the host and manages its playback on the client. On the host, each
 * posted event is checked against snapshots of emitter and enemy ownership taken earlier and
 * against the session, floor and wire identity before it enters the journal. On the client, events
 * are posted to emitter objects, and frames that cannot play yet are held in per-emitter queues.
 * Those queues are served round-robin with exponential backoff, and hurt/death/shatter one-shots
 * expire after five seconds. Replacing `authoredAudioPlaybackLease` or `authoredAudioCaptureLease`
 * invalidates anything that snapshotted the old object, so loops and observations compare
 * references rather than values.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        private Guid authoredAudioCaptureWire = Guid.Empty;
        /// <summary>
        /// `ObserveAuthoredAudio` refuses any origin whose lease is not this exact object.
        /// `ClearAuthoredAudioCapture` replaces it, so origins captured before a clear are refused
        /// afterwards.
        /// </summary>
        private object authoredAudioCaptureLease = new object();
        /// <summary>
        /// Live client emitters keyed by a 64-bit id. `StopClientAuthoredAudioForEnemy` scans them
        /// by `ownerId`, and `ClearAuthoredAudioPlayback` moves every one of them into the cleanup
        /// list.
        /// </summary>
        private readonly Dictionary<ulong, EtgMultiplayerPlugin.AuthoredAudioPlaybackEmitter> authoredAudioPlaybackEmitters = new Dictionary<ulong, EtgMultiplayerPlugin.AuthoredAudioPlaybackEmitter>();
        /// <summary>
        /// Emitters waiting to be stopped, unregistered and pooled or destroyed. An entry whose
        /// unregister fails or throws stays here and is retried on the next drain.
        /// </summary>
        private readonly List<EtgMultiplayerPlugin.AuthoredAudioPlaybackEmitter> authoredAudioPlaybackCleanup = new List<EtgMultiplayerPlugin.AuthoredAudioPlaybackEmitter>();
        /// <summary>
        /// Pool of unregistered emitter objects. The drain pushes at most 32, and a playback clear
        /// destroys all of them.
        /// </summary>
        private readonly Stack<GameObject> authoredAudioPlaybackIdle = new Stack<GameObject>();
        /// <summary>
        /// Cache from enemy guid to its switch state loaded from `EnemyDatabase`. A guid is cached
        /// only when the load returned an actor.
        /// </summary>
        private readonly Dictionary<string, string> authoredAudioEnemySwitches = new Dictionary<string, string>();
        /// <summary>
        /// Spare empty list kept from a drained hold queue, reused by the next new queue to avoid
        /// an allocation.
        /// </summary>
        private List<byte[]> authoredAudioPlaybackEmptyHold;
        /// <summary>
        /// Per-emitter-lease FIFO of held packets. Packets are taken from index 0, and reheld
        /// packets are reinserted there.
        /// </summary>
        private readonly Dictionary<ulong, List<byte[]>> authoredAudioPlaybackHold = new Dictionary<ulong, List<byte[]>>();
        /// <summary>
        /// Round-robin order of emitter leases that have held packets. A served or delayed lease
        /// moves to the end.
        /// </summary>
        private readonly List<ulong> authoredAudioPlaybackHoldOrder = new List<ulong>();
        /// <summary>
        /// Backoff state per emitter lease, written by `DelayAuthoredAudioHold` and checked by
        /// `TryTakeAuthoredAudioPlayback`.
        /// </summary>
        private readonly Dictionary<ulong, EtgMultiplayerPlugin.AuthoredAudioHeldRetry> authoredAudioPlaybackHoldRetries = new Dictionary<ulong, EtgMultiplayerPlugin.AuthoredAudioHeldRetry>();
        /// <summary>
        /// Keyed by array reference: byte arrays use reference equality in a default dictionary, so
        /// two packets with equal bytes have separate expiries.
        /// </summary>
        private readonly Dictionary<byte[], float> authoredAudioPlaybackOneShotExpiry = new Dictionary<byte[], float>();
        /// <summary>
        /// Earliest expiry due time still pending. Positive infinity means the prune has nothing to
        /// do.
        /// </summary>
        private float authoredAudioPlaybackPruneAt = float.PositiveInfinity;
        /// <summary>
        /// Replaced on every playback clear. Loops snapshot it and stop or refuse to pool when it
        /// changes.
        /// </summary>
        private object authoredAudioPlaybackLease = new object();
        /// <summary>
        /// Packet currently being presented from the hold. Consume, rehold and abandon each null
        /// it.
        /// </summary>
        private byte[] authoredAudioPlaybackHeldPacket;
        /// <summary>
        /// `Busy` postpones the cleanup drain while native stops are being posted. `Cleaning`
        /// prevents the drain from re-entering itself.
        /// </summary>
        private bool authoredAudioPlaybackBusy, authoredAudioPlaybackCleaning;
        private long authoredAudioPlaybackFailures;
        /// <summary>
        /// A negative value makes `AuthoredAudioTraceAll` read the environment once. Then 1 enables
        /// tracing and any other value disables it.
        /// </summary>
        private static int authoredAudioTraceMode;
        /// <summary>
        /// Counts traced posts. Only the first 4096 are logged.
        /// </summary>
        private int authoredAudioTraceLines;
        /// <summary>
        /// Total packets across all hold queues, capped at 64 by `HoldAuthoredAudioPlayback`.
        /// </summary>
        private int authoredAudioPlaybackHeld;
        /// <summary>
        /// Sequence whose retry budget `authoredAudioPlaybackRetryCount` is currently counting. A
        /// different sequence resets the count.
        /// </summary>
        private ulong authoredAudioPlaybackRetrySequence;
        private int authoredAudioPlaybackRetryCount;
        /// <summary>
        /// Set when a cleanup step throws.
        /// </summary>
        private bool authoredAudioDeliveryNeedsBaseline;
        private const float MinimapWorldScale = 0.125f;
        private Guid wireSessionId = Guid.Empty;
        private static Comparison<ArtfulDodgerTargetController> tc;

        private readonly AuthoredAudioDeliveryInbox authoredAudioInbox = new AuthoredAudioDeliveryInbox();

        /// <summary>
        /// Snapshots the emitter's current lease from its `AuthoredAudioEmitterLease` component,
        /// adding that component on first use. A null or inactive emitter, a missing lease or an
        /// exception gives a default owner. Its null lease makes `ObserveAuthoredAudio` skip the
        /// emitter check entirely.
        /// </summary>
        private static EtgMultiplayerPlugin.AuthoredAudioEmitterOwner CaptureAuthoredAudioEmitterOwner(UnityEngine.GameObject emitter)
        {
            try
            {
                if (emitter == null || !emitter.activeInHierarchy) return default(EtgMultiplayerPlugin.AuthoredAudioEmitterOwner);
                var tracker = emitter.GetComponent<AuthoredAudioEmitterLease>();
                if (tracker == null) tracker = emitter.AddComponent<AuthoredAudioEmitterLease>();
                object lease = tracker == null ? null : tracker.CurrentLease;
                if (lease == null) return default(EtgMultiplayerPlugin.AuthoredAudioEmitterOwner);
                return new EtgMultiplayerPlugin.AuthoredAudioEmitterOwner { emitter = emitter, tracker = tracker, lease = lease };
            }
            catch (Exception) { return default(EtgMultiplayerPlugin.AuthoredAudioEmitterOwner); }
        }

        /// <summary>
        /// An emitter snapshot stays valid only while the same emitter carries the same tracker and
        /// the tracker still holds the identical lease object. Once the lease has been renewed,
        /// every older snapshot fails.
        /// </summary>
        private static bool AuthoredAudioEmitterOwnerCurrent(
            EtgMultiplayerPlugin.AuthoredAudioEmitterOwner owner,
            UnityEngine.GameObject emitter)
        {
            return emitter != null
                && owner.tracker != null
                && owner.lease != null
                && object.ReferenceEquals(owner.emitter, emitter)
                && object.ReferenceEquals(owner.tracker.gameObject, emitter)
                && object.ReferenceEquals(owner.tracker.CurrentLease, owner.lease);
        }

        /// <summary>
        /// Resolves which AIActor a sound source belongs to. Site 3 is the actor itself. Site 4 is
        /// a listener, bullet bank or intro doer. Sites 1–2 are sprite animators, and any other
        /// site yields null. `childSlot` is set only when an animator sits on a child path listed
        /// in the enemy's child table.
        /// </summary>
        private static AIActor AuthoredAudioSourceActor(
            UnityEngine.Object source,
            int site,
            out UnityEngine.Transform sourceParent,
            out string childSlot)
        {
            sourceParent = null; childSlot = null;
            if (source == null) return null;
            if (site == 3) return source as AIActor;
            if (site == 4)
            {
                var listener = source as AudioAnimatorListener;
                if (listener != null) return listener.aiActor;
                var bank = source as AIBulletBank;
                if (bank != null) return bank.aiActor;
                var intro = source as GenericIntroDoer;
                return intro == null ? null : intro.aiActor;
            }
            var animator = source as tk2dSpriteAnimator;
            if (site < 1
                || site > 2
                || animator == null) return null;
            var attached = animator.aiActor;
            // An animator on the actor's own object needs no parent search.
            if (attached != null && animator.gameObject == attached.gameObject) return attached;
            sourceParent = animator.transform.parent;
            var dynamic = animator.GetComponentInParent<AIActor>();
            // If the animator's own actor and the nearest parent actor differ, ownership is
            // ambiguous and no actor is reported.
            if (attached != null && dynamic != null && attached != dynamic) return null;
            // With no parent actor, a parent showing a health bar, or a Gun above the animator,
            // only the directly attached actor (possibly null) is used.
            if (dynamic == null
                || (dynamic.healthHaver != null && dynamic.healthHaver.HasHealthBar)
                || animator.GetComponentInParent<Gun>() != null) return attached;
            var table = Instance.EnemyChildTableFor(dynamic.EnemyGuid);
            if (table != null && table.paths.Length != 0)
            {
                string path = EnemyChildPath(dynamic.transform, animator.transform);
                // The path must be listed, and the animator must be the first `tk2dSpriteAnimator`
                // on its object. For example, a second animator on a listed child is attributed to
                // its attached actor instead.
                if (System.Array.IndexOf(table.paths, path) >= 0 && animator.GetComponent<tk2dSpriteAnimator>() == animator)
                {
                    childSlot = path;
                    return dynamic;
                }
            }
            return attached;
        }

        /// <summary>
        /// Finds the single `enemyStates` entry whose actor is the resolved actor on the current
        /// host floor. Companion actors give no owner. The roster count is recorded so
        /// `AuthoredAudioEnemyOwnerConflictedDuringPost` can tell whether entries were added while
        /// the event was being posted.
        /// </summary>
        private EtgMultiplayerPlugin.AuthoredAudioEnemyOwner CaptureAuthoredAudioEnemyOwner(
            UnityEngine.Object source,
            int site)
        {
            UnityEngine.Transform sourceParent; string childSlot;
            var actor = AuthoredAudioSourceActor(source, site, out sourceParent, out childSlot);
            if (actor == null || actor.CompanionOwner != null) return default(EtgMultiplayerPlugin.AuthoredAudioEnemyOwner);
            var owner = default(EtgMultiplayerPlugin.AuthoredAudioEnemyOwner);
            foreach (var entry in enemyStates)
            {
                var state = entry.Value;
                if (!object.ReferenceEquals(state.actor, actor) || state.floor != hostFloorCounter) continue;
                // A second matching entry, a key outside 0..`TrapOwnerFamily`, or an empty guid
                // makes the whole capture ambiguous, so a default owner is returned.
                if (owner.state != null || entry.Key < 0 || entry.Key > TrapOwnerFamily
                    || string.IsNullOrEmpty(state.guid)) return default(EtgMultiplayerPlugin.AuthoredAudioEnemyOwner);
                owner = new EtgMultiplayerPlugin.AuthoredAudioEnemyOwner {
                    id = entry.Key, floor = state.floor, guid = state.guid,
                    actor = actor, state = state, lease = state.authoredAudioLease,
                    source = source, site = site, sourceParent = sourceParent,
                    childSlot = childSlot, rosterCount = enemyStates.Count };
            }
            return owner;
        }

        /// <summary>
        /// Re-proves an enemy snapshot after the post. Floor, guid, actor and lease must be
        /// unchanged. The roster entry must be the same object, or be gone only because the actor
        /// died. Re-resolving the source must give the same actor, parent and child slot.
        /// </summary>
        private bool AuthoredAudioEnemyOwnerCurrent(
            EtgMultiplayerPlugin.AuthoredAudioEnemyOwner owner,
            UnityEngine.Object source,
            int site)
        {
            if (owner.state == null || owner.actor == null || owner.actor.CompanionOwner != null
                || owner.floor != hostFloorCounter
                || owner.state.floor != owner.floor || owner.state.guid != owner.guid
                || !object.ReferenceEquals(owner.state.actor, owner.actor)
                || !object.ReferenceEquals(owner.state.authoredAudioLease, owner.lease)) return false;
            EtgMultiplayerPlugin.EnemyState registered;
            if (enemyStates.TryGetValue(owner.id, out registered))
            {
                if (!object.ReferenceEquals(registered, owner.state)) return false;
            }
            else if (owner.actor.healthHaver == null || !owner.actor.healthHaver.IsDead)
            {
                // A death edge may have removed the enemy before the authored object's
                // terminal-family release. Keep the same floor/lease/actor/source proof,
                // but do not resurrect a roster entry or accept a departed object.
                return false;
            }
            UnityEngine.Transform parent; string slot;
            return object.ReferenceEquals(AuthoredAudioSourceActor(source, site, out parent, out slot), owner.actor)
                && object.ReferenceEquals(owner.sourceParent, parent)
                && slot == owner.childSlot;
        }

        /// <summary>
        /// Only checked when the roster size has changed since capture. For example, with 5 entries
        /// at capture and 6 now, any other id on the same floor pointing at the same actor counts
        /// as a conflict.
        /// </summary>
        private bool AuthoredAudioEnemyOwnerConflictedDuringPost(
            EtgMultiplayerPlugin.AuthoredAudioEnemyOwner owner)
        {
            if (enemyStates.Count == owner.rosterCount) return false;
            foreach (var entry in enemyStates)
                if (entry.Key != owner.id && entry.Value.floor == owner.floor
                    && object.ReferenceEquals(entry.Value.actor, owner.actor)) return true;
            return false;
        }

        /// <summary>
        /// Gives every roster entry for this actor a fresh lease object. Enemy snapshots taken
        /// earlier then fail the lease comparison in `AuthoredAudioEnemyOwnerCurrent`.
        /// </summary>
        private void RenewAuthoredAudioEnemyLease(AIActor actor)
        {
            if (actor == null) return;
            foreach (var entry in enemyStates)
                if (object.ReferenceEquals(entry.Value.actor, actor))
                    entry.Value.authoredAudioLease = new object();
        }

        /// <summary>
        /// Host-side admission of one posted event. Any failed proof only increments
        /// `authoredAudioRefused`. Source types must match the site: animator for 1–2, AIActor for
        /// 3, listener/bank/intro for 4. Owner snapshots with null state or null lease skip their
        /// checks, and sequence 0 is never accepted.
        /// </summary>
        private void ObserveAuthoredAudio(
            EtgMultiplayerPlugin.AuthoredAudioOrigin origin,
            string eventName,
            UnityEngine.GameObject emitter,
            UnityEngine.Object source,
            int site,
            uint playingId,
            EtgMultiplayerPlugin.AuthoredAudioEnemyOwner owner,
            EtgMultiplayerPlugin.AuthoredAudioEmitterOwner emitterOwner,
            ulong sequence,
            byte frameKind = 1)
        {
            if (!object.ReferenceEquals(Instance, this) || !sessionStarted || IsClient || !hosting
                || !object.ReferenceEquals(origin.lease, authoredAudioCaptureLease)
                || sessionEpoch != origin.epoch || hostFloorCounter != origin.floor
                || wireSessionId != origin.wire || emitter == null || source == null
                || string.IsNullOrEmpty(eventName) || eventName.Length > 256
                || site < 1 || site > 4
                || (site < 3 ? !(source is tk2dSpriteAnimator)
                    : site == 3 ? !(source is AIActor)
                    : !(source is AudioAnimatorListener || source is AIBulletBank || source is GenericIntroDoer))
                || (owner.state != null && (!AuthoredAudioEnemyOwnerCurrent(owner, source, site)
                    || AuthoredAudioEnemyOwnerConflictedDuringPost(owner)))
                || (emitterOwner.lease != null && !AuthoredAudioEmitterOwnerCurrent(emitterOwner, emitter))
                || sequence == 0UL)
            { authoredAudioRefused++; return; }
            // `terminalAtCapture` marks only a site-3 crystal shatter posted by an enemy that is
            // already dead.
            var observation = new AuthoredAudioObservation {
                sequence = sequence, site = (byte)site, playingId = playingId,
                epoch = origin.epoch, floor = origin.floor, wire = origin.wire,
                eventName = eventName, source = source, emitter = emitter, owner = owner,
                emitterOwner = emitterOwner, frameKind = frameKind, createdMs = origin.createdMs,
                x = origin.x, y = origin.y, z = origin.z, positionKnown = origin.positionKnown,
                terminalAtCapture = site == 3
                    && eventName == "Play_OBJ_crystal_shatter_01" && owner.actor != null && owner.actor.healthHaver.IsDead };
            // Only an admitted observation completes its journal sequence. The observation is
            // published either way.
            if (AuthoredAudioObservationAdmitted(observation)) authoredAudioJournal.Complete(sequence, observation);
            PublishAuthoredAudioObservation(observation);
        }

        /// <summary>
        /// Returns nothing while any post is in flight, and clears capture when no origin can be
        /// formed. Otherwise it unrolls the 256-slot ring from its head. For example, head 250 with
        /// count 10 copies slots 250–255 and then 0–3.
        /// </summary>
        private EtgMultiplayerPlugin.AuthoredAudioObservation[] CopyAuthoredAudioObservations()
        {
            if (CaptureAuthoredAudioOrigin().plugin == null)
            { ClearAuthoredAudioCapture(); return new EtgMultiplayerPlugin.AuthoredAudioObservation[0]; }
            if (authoredAudioPostsInFlight != 0) return new EtgMultiplayerPlugin.AuthoredAudioObservation[0];
            var copy = new EtgMultiplayerPlugin.AuthoredAudioObservation[authoredAudioObservationCount];
            for (int i = 0; i < copy.Length; i++)
                copy[i] = authoredAudioObservations[(authoredAudioObservationHead + i) % 256];
            return copy;
        }

        /// <summary>
        /// Filters in place, keeping only enemy-owned observations of source kind 0 that are still
        /// current, then trims the array to the kept count.
        /// </summary>
        private EtgMultiplayerPlugin.AuthoredAudioObservation[] CopyAuthoredAudioEnemyObservations()
        {
            var all = CopyAuthoredAudioObservations();
            int n = 0;
            for (int i = 0; i < all.Length; i++)
                if (all[i].sourceKind == 0 && all[i].owner.state != null
                    && AuthoredAudioObservationCurrent(all[i]))
                    all[n++] = all[i];
            System.Array.Resize(ref all, n);
            return all;
        }

        /// <summary>
        /// The old journal is invalidated before being replaced. The lease is renewed so origins
        /// captured before this point are refused by `ObserveAuthoredAudio`.
        /// </summary>
        private void ClearAuthoredAudioCapture()
        {
            if (authoredAudioJournal != null) authoredAudioJournal.Invalidate();
            authoredAudioJournal = new AuthoredAudioJournal<AuthoredAudioObservation>();
            if (authoredAudioObservations != null) System.Array.Clear(authoredAudioObservations, 0, authoredAudioObservations.Length);
            authoredAudioObservationHead = authoredAudioObservationCount = 0;
            authoredAudioCaptureEpoch = 0;
            authoredAudioCaptureFloor = 0;
            authoredAudioCaptureWire = Guid.Empty;
            authoredAudioCaptureLease = new object();
            authoredAudioGunTenures.Clear();
            authoredAudioDuckLowerTenure = null;
        }

        /// <summary>
        /// Counters are joined with "/" in a fixed order: capture state, then journal state, then
        /// capability flags, with gun, switch and duck each written as 1 or 0.
        /// </summary>
        private string AuthoredAudioCaptureDiagnostics()
        {
            return ":authAudioCapture=" + (authoredAudioCaptureReady ? "ready" : "unready") + "/" + authoredAudioObservationCount + "/" + authoredAudioObserved + "/" + authoredAudioReplaced + "/" + authoredAudioRefused
                + (authoredAudioJournal == null ? ":authAudioJournal=none" : ":authAudioJournal=" + authoredAudioJournal.Count + "/" + authoredAudioJournal.CapacityRefusals + "/" + authoredAudioJournal.NeedsBaseline + "/" + authoredAudioJournal.FirstMissingSequence
                + "/" + authoredAudioJournal.SequenceExhausted)
                + ":audioCaps=gun" + (authoredAudioGunEventReady ? 1 : 0) + "switch" + (authoredAudioGunSwitchReady ? 1 : 0) + "duck" + (authoredAudioDuckReady ? 1 : 0);
        }

        private static bool AuthoredAudioTraceAll()
        {
            if (authoredAudioTraceMode < 0)
            {
                string value = null;
                try { value = Environment.GetEnvironmentVariable("ETGM_AUDIO_TRACE"); }
                catch (Exception) { value = null; }
                authoredAudioTraceMode = value == "1" ? 1 : 0;
            }
            return authoredAudioTraceMode == 1;
        }

        /// <summary>
        /// The native begin/end pair is kept balanced by try/finally even if `PostEvent` throws.
        /// The method returns true for any non-null target, because the engine's result is not
        /// inspected.
        /// </summary>
        private bool AuthoredAudioPlaybackPostEvent(string eventName, GameObject target)
        {
            if (target == null) return false;
            AuthoredAudioBeginNativePlayback();
            try { AkSoundEngine.PostEvent(eventName, target); }
            finally { AuthoredAudioEndNativePlayback(); }
            if (AuthoredAudioTraceAll())
            {
                authoredAudioTraceLines++;
                if (authoredAudioTraceLines <= 4096)
                    LogBoth("[audio] client post name=" + eventName + " target=" + target.name + " tc=" + (uint)Environment.TickCount);
            }
            return true;
        }

        private bool AuthoredAudioPlaybackSetSwitch(string state, GameObject target)
        {
            return target != null && AuthoredAudioNativeSetSwitch(AuthoredAudioSwitchGroup, state, target);
        }

        /// <summary>
        /// Prefers the live enemy's switch when the local roster entry matches this floor and the
        /// frame's guid. An empty live switch falls through to the database cache. Null is returned
        /// when the guid cannot be loaded, and in that case nothing is cached, so the load is
        /// retried on the next call.
        /// </summary>
        private string AuthoredAudioEnemySwitch(AuthoredAudioDeliveryWire.Frame frame)
        {
            EtgMultiplayerPlugin.EnemyState current;
            if (enemyStates.TryGetValue(frame.OwnerId, out current) && current.floor == myFloor
                && current.guid == frame.Guid && current.actor != null)
            {
                var actor = current.actor.EnemySwitchState;
                if (!string.IsNullOrEmpty(actor)) return actor;
            }
            string cached;
            if (!authoredAudioEnemySwitches.TryGetValue(frame.Guid, out cached))
            {
                AIActor actor = EnemyDatabase.GetOrLoadByGuid(frame.Guid);
                if (actor != null) authoredAudioEnemySwitches[frame.Guid] = cached = actor.EnemySwitchState;
            }
            return cached;
        }

        /// <summary>
        /// The flag is cleared before posting the stop-state event, so a recovery runs at most once
        /// per lowering even if the listener is missing.
        /// </summary>
        private void AuthoredAudioPlaybackDuckRecover(ref bool lowered)
        {
            if (!lowered) return;
            lowered = false;
            GameObject listener = AuthoredAudioGameManagerObject();
            if (listener == null) return;
            AuthoredAudioPlaybackPostEvent("stop_state_volume_lower_01", listener);
        }

        /// <summary>
        /// Marks playback busy so a cleanup drain cannot run mid-loop, and restores the previous
        /// value afterwards so nested calls stay busy. Each emitter's stops are posted
        /// independently, with exceptions swallowed.
        /// </summary>
        private void StopClientAuthoredAudioForEnemy(ushort ownerId, string stopEvent, string stopEvent2)
        {
            if (authoredAudioPlaybackEmitters.Count == 0) return;
            object cycle = authoredAudioPlaybackLease;
            bool quiescing = authoredAudioPlaybackBusy;
            authoredAudioPlaybackBusy = true;
            try
            {
                foreach (var emitter in authoredAudioPlaybackEmitters.Values)
                {
                    if (emitter == null || emitter.ownerId != ownerId || emitter.gameObject == null) continue;
                    try
                    {
                        if (stopEvent != null) AkSoundEngine.PostEvent(stopEvent, emitter.gameObject);
                        if (stopEvent2 != null) AkSoundEngine.PostEvent(stopEvent2, emitter.gameObject);
                        AkSoundEngine.PostEvent("Stop_ENM_attack_cancel_01", emitter.gameObject);
                        AkSoundEngine.StopAll(emitter.gameObject);
                    }
                    catch (Exception) { }
                    // A replaced lease means playback was cleared during the native calls, so the
                    // rest of the loop is skipped.
                    if (!object.ReferenceEquals(cycle, authoredAudioPlaybackLease)) break;
                }
            }
            finally { authoredAudioPlaybackBusy = quiescing; }
        }

        /// <summary>
        /// The lease is replaced first. Because every emitter's `recycleLease` then differs from
        /// it, the drain destroys these emitters rather than pooling them. Any lowered duck is
        /// recovered before the emitters are queued for cleanup.
        /// </summary>
        private void ClearAuthoredAudioPlayback()
        {
            authoredAudioPlaybackLease = new object();
            while (authoredAudioPlaybackIdle.Count != 0)
                UnityEngine.Object.Destroy(authoredAudioPlaybackIdle.Pop());
            authoredAudioEnemySwitches.Clear();
            authoredAudioPlaybackRetrySequence = 0;
            authoredAudioPlaybackRetryCount = 0;
            authoredAudioPlaybackHold.Clear();
            authoredAudioPlaybackHoldOrder.Clear();
            authoredAudioPlaybackHoldRetries.Clear();
            authoredAudioPlaybackOneShotExpiry.Clear();
            authoredAudioPlaybackPruneAt = float.PositiveInfinity;
            authoredAudioPlaybackHeld = 0;
            authoredAudioPlaybackHeldPacket = null;
            foreach (var entry in authoredAudioPlaybackEmitters.Values)
            {
                if (entry.duckLowered)
                    AuthoredAudioPlaybackDuckRecover(ref entry.duckLowered);
                authoredAudioPlaybackCleanup.Add(entry);
            }
            authoredAudioPlaybackEmitters.Clear();
            DrainAuthoredAudioPlaybackCleanup();
        }

        /// <summary>
        /// Processes only the entries present at the start. `index` advances past an entry whose
        /// unregister fails or that throws, leaving it in place, and steps back after each removal.
        /// For example, with [A, B, C] where B fails, A and C are removed and [B] remains.
        /// </summary>
        private void DrainAuthoredAudioPlaybackCleanup()
        {
            if (authoredAudioPlaybackBusy || authoredAudioPlaybackCleaning || authoredAudioPlaybackCleanup.Count == 0) return;
            authoredAudioPlaybackCleaning = true;
            try
            {
                int index = 0;
                for (int remaining = authoredAudioPlaybackCleanup.Count; remaining > 0; remaining--)
                {
                    var entry = authoredAudioPlaybackCleanup[index++];
                    try
                    {
                        if (entry.gameObject != null)
                        {
                            // StopAll is issued only for objects that were registered and posted
                            // to, and only once.
                            if (entry.registered && entry.postAttempted && !entry.stopped)
                            {
                                AkSoundEngine.StopAll(entry.gameObject);
                                entry.stopped = true;
                            }
                            if (entry.registrationAttempted && !entry.unregistered)
                            {
                                if (AkSoundEngine.UnregisterGameObj(entry.gameObject) != AKRESULT.AK_Success) continue;
                                entry.unregistered = true;
                            }
                            // Pooling requires a successful unregister, the current lease and room
                            // below 32. Otherwise the object is destroyed.
                            if (entry.unregistered && object.ReferenceEquals(entry.recycleLease, authoredAudioPlaybackLease) && authoredAudioPlaybackIdle.Count < 32)
                                authoredAudioPlaybackIdle.Push(entry.gameObject);
                            else
                                UnityEngine.Object.Destroy(entry.gameObject);
                        }
                        authoredAudioPlaybackCleanup.RemoveAt(--index);
                    }
                    catch { authoredAudioPlaybackFailures++; authoredAudioDeliveryNeedsBaseline = true; }
                }
            }
            finally { authoredAudioPlaybackCleaning = false; }
        }

        /// <summary>
        /// A frame may play only on a client, on the current plugin instance, under the same
        /// playback lease and on the inbox's current stream.
        /// </summary>
        private bool AuthoredAudioPlaybackCurrent(object lease, ulong stream)
        {
            return EnsureAuthoredAudioDeliveryScope() && IsClient
                && object.ReferenceEquals(Instance, this)
                && object.ReferenceEquals(lease, authoredAudioPlaybackLease)
                && authoredAudioInbox.Stream == stream;
        }

        /// <summary>
        /// Grants 16 attempts per sequence. For example, calls 1–16 for sequence 7 return true,
        /// call 17 returns false, and a call for sequence 8 starts again at 1.
        /// </summary>
        private bool AuthoredAudioPlaybackRetry(ulong sequence)
        {
            if (authoredAudioPlaybackRetrySequence != sequence)
            {
                authoredAudioPlaybackRetrySequence = sequence;
                authoredAudioPlaybackRetryCount = 0;
            }
            return ++authoredAudioPlaybackRetryCount <= 16;
        }

        /// <summary>
        /// A frame played directly is retired from the inbox here. A held frame was already retired
        /// by `HoldAuthoredAudioPlayback`, so only its expiry, its emitter's backoff and the held
        /// reference are cleared.
        /// </summary>
        private bool ConsumeAuthoredAudioPlayback(ulong stream, AuthoredAudioDeliveryWire.Frame frame, bool held)
        {
            if (!held) return authoredAudioInbox.Retire(stream, frame.Sequence);
            if (authoredAudioPlaybackHeldPacket != null)
                authoredAudioPlaybackOneShotExpiry.Remove(authoredAudioPlaybackHeldPacket);
            authoredAudioPlaybackHoldRetries.Remove(frame.EmitterLease);
            authoredAudioPlaybackHeldPacket = null;
            return true;
        }

        /// <summary>
        /// Nothing is queued once 64 packets are held, or if the inbox refuses to retire the
        /// sequence. A new emitter lease joins the end of the round robin. Hurt/death/shatter
        /// one-shots get a 5-second unscaled expiry.
        /// </summary>
        private bool HoldAuthoredAudioPlayback(
            ulong stream,
            AuthoredAudioDeliveryWire.Frame frame,
            byte[] packet)
        {
            if (authoredAudioPlaybackHeld >= 64) return false;
            if (!authoredAudioInbox.Retire(stream, frame.Sequence)) return false;
            List<byte[]> queued;
            if (!authoredAudioPlaybackHold.TryGetValue(frame.EmitterLease, out queued))
            {
                queued = authoredAudioPlaybackEmptyHold ?? new List<byte[]>();
                authoredAudioPlaybackEmptyHold = null;
                authoredAudioPlaybackHold.Add(frame.EmitterLease, queued);
                authoredAudioPlaybackHoldOrder.Add(frame.EmitterLease);
            }
            queued.Add(packet);
            if (IsExpirableAuthoredAudioOneShot(frame))
            {
                float due = UnityEngine.Time.unscaledTime + 5f;
                authoredAudioPlaybackOneShotExpiry.Add(packet, due);
                authoredAudioPlaybackPruneAt = Math.Min(authoredAudioPlaybackPruneAt, due);
            }
            authoredAudioPlaybackHeld++;
            return true;
        }

        /// <summary>
        /// The packet goes back to the front of its emitter's queue, so that emitter's order is
        /// preserved. The emitter moves to the end of the round robin with a longer backoff. An
        /// expiry left in place when the packet was taken still applies.
        /// </summary>
        private void ReholdAuthoredAudioPlayback(ulong emitterLease, byte[] packet)
        {
            DelayAuthoredAudioHold(emitterLease);
            List<byte[]> queued;
            if (!authoredAudioPlaybackHold.TryGetValue(emitterLease, out queued))
            {
                queued = authoredAudioPlaybackEmptyHold ?? new List<byte[]>();
                authoredAudioPlaybackEmptyHold = null;
                authoredAudioPlaybackHold.Add(emitterLease, queued);
            }
            queued.Insert(0, packet);
            authoredAudioPlaybackHeld++;
            authoredAudioPlaybackHoldOrder.Remove(emitterLease);
            authoredAudioPlaybackHoldOrder.Add(emitterLease);
            if (object.ReferenceEquals(authoredAudioPlaybackHeldPacket, packet)) authoredAudioPlaybackHeldPacket = null;
        }

        /// <summary>
        /// Visits at most as many emitters as were queued at the start. Empty queues are discarded,
        /// and emitters still in backoff, or already tried this frame, are rotated to the back. The
        /// first ready emitter gives up its head packet and is rotated, or removed with its list
        /// kept as the spare.
        /// </summary>
        private bool TryTakeAuthoredAudioPlayback(out byte[] packet)
        {
            packet = null;
            int emitterChecks = authoredAudioPlaybackHoldOrder.Count;
            while (emitterChecks-- > 0 && authoredAudioPlaybackHoldOrder.Count > 0)
            {
                ulong emitterLease = authoredAudioPlaybackHoldOrder[0];
                List<byte[]> queued;
                if (!authoredAudioPlaybackHold.TryGetValue(emitterLease, out queued) || queued.Count == 0)
                {
                    authoredAudioPlaybackHold.Remove(emitterLease);
                    authoredAudioPlaybackHoldRetries.Remove(emitterLease);
                    authoredAudioPlaybackHoldOrder.RemoveAt(0);
                    continue;
                }
                EtgMultiplayerPlugin.AuthoredAudioHeldRetry retry;
                if (authoredAudioPlaybackHoldRetries.TryGetValue(emitterLease, out retry)
                    && (retry.frame == UnityEngine.Time.frameCount || UnityEngine.Time.unscaledTime < retry.due))
                {
                    // Native presentation order is against the target object across frames,
                    // so a held target yields to newer work for a different live emitter.
                    authoredAudioPlaybackHoldOrder.Add(emitterLease);
                    authoredAudioPlaybackHoldOrder.RemoveAt(0);
                    continue;
                }
                packet = queued[0]; queued.RemoveAt(0); authoredAudioPlaybackHeld--;
                if (queued.Count == 0)
                {
                    authoredAudioPlaybackHold.Remove(emitterLease);
                    authoredAudioPlaybackHoldOrder.RemoveAt(0);
                    authoredAudioPlaybackEmptyHold = queued;
                }
                else { authoredAudioPlaybackHoldOrder.RemoveAt(0); authoredAudioPlaybackHoldOrder.Add(emitterLease); }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Backoff doubles from 0.125 s up to 2 s, giving 0.125, 0.25, 0.5, 1, 2, 2… Attempts are
        /// capped at 6. The frame stamp also blocks a second try in the same frame.
        /// </summary>
        private void DelayAuthoredAudioHold(ulong emitterLease)
        {
            EtgMultiplayerPlugin.AuthoredAudioHeldRetry retry;
            authoredAudioPlaybackHoldRetries.TryGetValue(emitterLease, out retry);
            retry.frame = UnityEngine.Time.frameCount;
            retry.attempts = Math.Min(6, retry.attempts + 1);
            retry.delay = retry.delay == 0f ? 0.125f
                : Math.Min(2f, retry.delay * 2f);
            retry.due = UnityEngine.Time.unscaledTime + retry.delay;
            authoredAudioPlaybackHoldRetries[emitterLease] = retry;
        }

        /// <summary>
        /// Only kind-1 frames at site 4 or below qualify, with these three names compared
        /// case-insensitively.
        /// </summary>
        private static bool IsExpirableAuthoredAudioOneShot(AuthoredAudioDeliveryWire.Frame frame)
        {
            return frame.Kind == 1
                && frame.Site <= 4
                && (string.Equals(frame.Name, "Play_ENM_hurt", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(frame.Name, "Play_ENM_death", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(frame.Name, "Play_OBJ_crystal_shatter_01", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Does nothing until the earliest due time passes, then rescans every queue and recomputes
        /// the next due time from the unexpired packets. Walking backwards keeps `RemoveAt` indices
        /// valid. Removing a queue head also clears that emitter's backoff, so the new head is not
        /// delayed.
        /// </summary>
        private void PruneExpiredAuthoredAudioOneShots()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (now < authoredAudioPlaybackPruneAt) return;
            authoredAudioPlaybackPruneAt = float.PositiveInfinity;
            for (int emi = authoredAudioPlaybackHoldOrder.Count - 1; emi >= 0; emi--)
            {
                ulong emitter = authoredAudioPlaybackHoldOrder[emi];
                var queued = authoredAudioPlaybackHold[emitter];
                for (int i = queued.Count - 1; i >= 0; i--)
                {
                    float due;
                    var packet = queued[i];
                    if (!authoredAudioPlaybackOneShotExpiry.TryGetValue(packet, out due)) continue;
                    if (now < due) { authoredAudioPlaybackPruneAt = Math.Min(authoredAudioPlaybackPruneAt, due); continue; }
                    authoredAudioPlaybackOneShotExpiry.Remove(packet);
                    queued.RemoveAt(i); authoredAudioPlaybackHeld--;
                    if (i == 0) authoredAudioPlaybackHoldRetries.Remove(emitter);
                }
                if (queued.Count == 0)
                {
                    authoredAudioPlaybackHold.Remove(emitter);
                    authoredAudioPlaybackHoldOrder.RemoveAt(emi);
                    authoredAudioPlaybackEmptyHold = queued;
                }
            }
        }

        /// <summary>
        /// A held packet is reheld and reported as not recovered. A fresh frame returns false while
        /// its 16-attempt budget lasts. Once the budget is spent it is moved into the hold with
        /// backoff, counted as a failure and reported as recovered. It returns false instead if the
        /// hold refuses it.
        /// </summary>
        private bool RecoverAuthoredAudioPlayback(ulong stream, AuthoredAudioDeliveryWire.Frame frame,
            byte[] packet, bool held)
        {
            if (held) { ReholdAuthoredAudioPlayback(frame.EmitterLease, packet); return false; }
            if (AuthoredAudioPlaybackRetry(frame.Sequence)) return false;
            if (!HoldAuthoredAudioPlayback(stream, frame, packet)) return false;
            DelayAuthoredAudioHold(frame.EmitterLease);
            authoredAudioPlaybackFailures++;
            return true;
        }

        /// <summary>
        /// Only a held packet is dropped and counted. Either way the result is false.
        /// </summary>
        private bool AbandonAuthoredAudioPlayback(bool held)
        {
            if (!held) return false;
            authoredAudioPlaybackHeldPacket = null;
            authoredAudioPlaybackFailures++;
            return false;
        }
    }
}
