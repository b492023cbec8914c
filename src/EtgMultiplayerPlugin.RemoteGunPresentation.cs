/*
 * Replays remote players' gun visuals on this machine: hand lights per player slot, continuous
 * beam muzzle-flash effects driven by each peer's operation id and phase, and a client-side replay
 * of the Gunon boss death. The Gunon replay registers a lease per token, captures camera,
 * visibility and input baselines, and advances the native death coroutine through a driver each
 * tick. A Harmony prefix reroutes the ending coroutine while a matching replay is stepping.
 * Ownership flags inferred each tick decide which globals are restored when a replay ends without
 * handing off its ending. Remote gun records are capped per slot, and their log lines are
 * throttled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// After LockFacingDirection is set, this value is written into FacingDirection, so the
        /// death clip plays with this facing whatever the actor faced before.
        /// </summary>
        private const float GunonAuthoredFacingDirection = -90f;

        /// <summary>
        /// Incremented for each replay and reset to 1 if it ever reaches zero or below, so a
        /// lease's Generation is always positive.
        /// </summary>
        private int gunonReplayGeneration;
        /// <summary>
        /// The ending prefix only intercepts while this is nonzero and equal to some lease's
        /// Generation; ClearGunonReplays sets it back to zero.
        /// </summary>
        private int gunonReplayMoveNextDepth;
        /// <summary>
        /// Set only after the ending prefix is patched; ReplayGunonDeathShow refuses to start
        /// without it.
        /// </summary>
        private bool gunonReplayHooksInstalled;
        /// <summary>
        /// Running totals for replay starts, ending handoffs, ending failures, and completed and
        /// aborted exits; nothing in this file resets them.
        /// </summary>
        private long gunonReplayStarted;
        private long gunonReplayEndingHandoffs;
        private long gunonReplayEndingFailures;
        private long gunonReplayCompleted;
        private long gunonReplayAborted;
        /// <summary>
        /// Invoked by reflection on the controller to get the native coroutine enumerators; if
        /// either is null, installing the hooks or starting a replay throws MissingMethodException.
        /// </summary>
        private static readonly MethodInfo GunonDeathRoutine;
        private static readonly MethodInfo GunonEndingRoutine;

        /// <summary>
        /// One source per hand; ClearGunLight resets both so sampling starts over.
        /// </summary>
        private readonly GunLightSource[] gunLightSources = { new GunLightSource(), new GunLightSource() };
        /// <summary>
        /// Indexed [player slot 0..3, hand 0..1]; a null entry means nothing is shown for that
        /// hand.
        /// </summary>
        private readonly GunLightView[,] gunLightViews = new GunLightView[4, 2];
        /// <summary>
        /// Keyed by replay token; FinishGunonReplay removes an entry only if the stored lease is
        /// the same object it was given.
        /// </summary>
        private readonly Dictionary<int, GunonReplayLease> gunonReplayLeases = new Dictionary<int, GunonReplayLease>();
        /// <summary>
        /// Scratch list reused by TickGunonReplays, so leases can be finished after the dictionary
        /// enumeration instead of during it.
        /// </summary>
        private readonly List<GunonReplayLease> gunonReplayFinished = new List<GunonReplayLease>();
        /// <summary>
        /// One record per slot, created on demand, with at most 8 records.
        /// </summary>
        private readonly Dictionary<int, RemoteGunPresentation> remoteGunPresentations = new Dictionary<int, RemoteGunPresentation>();
        /// <summary>
        /// Last unscaled time a line was logged for each slot, used for the 5-second throttle.
        /// </summary>
        private readonly Dictionary<int, float> remoteGunPresentationLogAt = new Dictionary<int, float>();
        private readonly Dictionary<ushort, GunVisualResource> gunVisualResources = new Dictionary<ushort, GunVisualResource>();

        /// <summary>
        /// Each view is kept only while its peer has the same origin binding and is on this
        /// machine's floor: myFloor on a client, hostFloorCounter on the host.
        /// </summary>
        private void TickGunLight()
        {
            // Outside a running session, during recovery or while a level loads, every view and
            // source is wiped.
            if (!sessionStarted || ClientRecoveryBlocked || GameManager.Instance.IsLoadingLevel)
            {
                ClearGunLight(); return;
            }
            for (int slot = 0; slot <= 3; slot++)
            {
                Peer peer = PlayerShotPeer(slot);
                for (int hand = 0; hand < 2; hand++)
                {
                    GunLightView view = gunLightViews[slot, hand];
                    if (view == null) continue;
                    // Any mismatch clears both hands of the slot, and the break skips the other
                    // hand, which is already gone.
                    if (peer == null || peer.originBinding != view.Binding ||
                        peer.floor != (IsClient ? myFloor : hostFloorCounter))
                    {
                        ClearGunLightSlot(slot); break;
                    }
                    // Frame flag bit 1 means the light is on; with it clear the visual is left as
                    // it is.
                    if ((view.Frame.Flags & 1) != 0)
                    {
                        bool why; Transform anchor;
                        // If no anchor can be found for this gun and equipment revision, the
                        // visual is hidden rather than drawn at a stale place.
                        if (!TryGetRemoteGunEffectAnchor(slot, hand != 0, view.Frame.GunId,
                                view.Frame.EquipmentRevision, out anchor, out why))
                        {
                            view.Visual.Clear();
                        }
                        else
                        {
                            view.Visual.Apply(view.Frame, anchor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hides the visual and drops the view for both hands, so TickGunLight skips the slot until
        /// a new view is stored.
        /// </summary>
        private void ClearGunLightSlot(int slot)
        {
            for (int hand = 0; hand < 2; hand++)
            {
                GunLightView view = gunLightViews[slot, hand];
                if (view != null) view.Visual.Clear();
                gunLightViews[slot, hand] = null;
            }
        }
        private void ClearGunLight()
        {
            for (int slot = 0; slot <= 3; slot++) ClearGunLightSlot(slot);
            // Marks each source as unsent, with no light, a default frame and a zero next-sample
            // time.
            foreach (GunLightSource source in gunLightSources)
            {
                source.Sent = false;
                source.Light = null;
                source.Frame = default(GunLightWire.Frame);
                source.NextSample = 0;
            }
        }
        /// <summary>
        /// Checks all three reflection targets before patching, so a missing one throws and leaves
        /// nothing patched.
        /// </summary>
        private void InstallGunonReplayHooks(Harmony harmony)
        {
            MethodInfo ending = AccessTools.Method(typeof(BulletPastRoomController), "TriggerBulletmanEnding");
            if (ending == null || GunonDeathRoutine == null || GunonEndingRoutine == null)
                throw new MissingMethodException("Gunon native death/ending coroutine");
            harmony.Patch(ending, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "GunonClientEndingPrefix"));
            gunonReplayHooksInstalled = true;
        }
        /// <summary>
        /// Harmony prefix: returning true lets the original method run, returning false skips it.
        /// It passes through on the host, when no replay is stepping, or when no lease exists.
        /// </summary>
        public static bool GunonClientEndingPrefix(BulletPastRoomController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || __instance == null ||
                plugin.gunonReplayMoveNextDepth == 0 || plugin.gunonReplayLeases.Count == 0)
                return true;
            // During a replay step on a client, calls from rooms other than the boss room are
            // swallowed entirely.
            if (__instance.RoomIdentifier != BulletPastRoomController.BulletRoomCategory.BOSS_ROOM)
                return false;   // never start the later ending on other room clutter
            GunonReplayLease target = null;
            foreach (GunonReplayLease lease in plugin.gunonReplayLeases.Values)
                if (lease.Generation == plugin.gunonReplayMoveNextDepth) { target = lease; break; }
            // With no lease for the current generation, the original method runs unchanged.
            if (target == null) return true;
            try
            {
                // Runs the native ending coroutine directly: its first step runs now, and any
                // remaining steps run in ResumeGunonEnding on the same controller.
                IEnumerator native = GunonEndingRoutine.Invoke(__instance, null) as IEnumerator;
                if (native == null)
                    throw new MissingMethodException("BulletPastRoomController.TriggerBulletmanEnding_CR");
                bool first;
                try { first = native.MoveNext(); }
                catch (Exception e)
                {
                    throw new InvalidOperationException(
                        "BulletPastRoomController.TriggerBulletmanEnding_CR failed on its first step", e);
                }
                if (first) __instance.StartCoroutine(ResumeGunonEnding(native));
                // Marks the lease as handed off, so FinishGunonReplay leaves camera, input and
                // visibility to the ending.
                target.EndingHandedOff = true;
                plugin.gunonReplayEndingHandoffs++;
                plugin.LogBoth("gunon client ending: native visual coroutine started without " +
                    "KILLED_PAST write token=" + target.Token);
            }
            catch (Exception e)
            {
                plugin.LogBoth("gunon client ending: native visual start failed; persistent write " +
                    "remains blocked: " + e);
                // TickGunonReplays sees this flag on the next tick, aborts the driver and finishes
                // the lease.
                target.EndingFailed = true;
                plugin.gunonReplayEndingFailures++;
            }
            return false;
        }
        /// <summary>
        /// Yields the instruction from the first step, then keeps stepping. An exception or the end
        /// of the enumerator stops the loop without logging.
        /// </summary>
        private static IEnumerator ResumeGunonEnding(IEnumerator ending)
        {
            object pending = GunonUnscaledWait(ending.Current);
            while (true)
            {
                yield return pending;   // the visual play-out ignores controller-hit slowdown
                bool moved;
                try { moved = ending.MoveNext(); }
                catch (Exception)
                {
                    break;
                }
                if (!moved) break;
                pending = GunonUnscaledWait(ending.Current);
            }
        }
        /// <summary>
        /// Turns a WaitForSeconds into a WaitForSecondsRealtime of the same length by reading its
        /// private m_Seconds field; other instructions pass through. For example, a 1.5 s wait
        /// lasts 1.5 real seconds even at a time scale of 0.5, and a delay of zero or less becomes
        /// null, which waits one frame.
        /// </summary>
        private static object GunonUnscaledWait(object pending)
        {
            WaitForSeconds timed = pending as WaitForSeconds;
            if (timed == null) return pending;
            FieldInfo seconds = typeof(WaitForSeconds).GetField("m_Seconds",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (seconds == null) return pending; // no guaranteed field to read: keep vanilla delay
            float delay = (float)seconds.GetValue(timed);
            return delay > 0 ? new WaitForSecondsRealtime(delay) : null;
        }
        /// <summary>
        /// Client only, and only after the ending prefix is installed, so a replayed ending cannot
        /// run the original ending method.
        /// </summary>
        private void ReplayGunonDeathShow(AIActor actor, Component controller, int token)
        {
            if (!IsClient)
                throw new InvalidOperationException("Gunon replay is a client replica path");
            if (!gunonReplayHooksInstalled)
                throw new InvalidOperationException(
                    "Gunon client ending authority guard is not installed");
            if (GunonDeathRoutine == null) throw new MissingMethodException("GunonDeathController.HandleBossDeath");

            if (actor.healthHaver != null)
            {
                // A delegate built with the same method and target compares equal, so this removes
                // the controller's OnBossDeath handler from OnPreDeath if it is subscribed.
                MethodInfo call = AccessTools.Method(typeof(GunonDeathController), "OnBossDeath");
                if (call != null)
                    actor.healthHaver.OnPreDeath -= (Action<Vector2>)Delegate.CreateDelegate(
                        typeof(Action<Vector2>), controller, call);
            }
            if (actor.aiAnimator != null) actor.aiAnimator.enabled = true;
            if (actor.spriteAnimator != null) actor.spriteAnimator.enabled = true;
            if (actor.aiAnimator != null)
            {
                float beforeFacing = actor.aiAnimator.FacingDirection;
                actor.aiAnimator.LockFacingDirection = true;
                actor.aiAnimator.FacingDirection = GunonAuthoredFacingDirection;
                LogBoth("gunon client death: facing pin before=" + beforeFacing.ToString("0.0") +
                    " after=" + actor.aiAnimator.FacingDirection.ToString("0.0") +
                    " locked=" + actor.aiAnimator.LockFacingDirection +
                    " actor=" + (actor.gameObject == null ? "null" : actor.gameObject.name) +
                    "#" + actor.GetInstanceID() +
                    " animator=" + actor.aiAnimator.GetInstanceID() +
                    " sprite=" + (actor.spriteAnimator == null ? "null" : actor.spriteAnimator.GetInstanceID().ToString()) +
                    " token=" + token);
                // A failed death clip is logged only; the native routine below still runs.
                if (!actor.aiAnimator.PlayUntilCancelled("death", true, null, -1f, false))
                    LogBoth("gunon client death: native death clip did not start; showing continues token=" + token);
            }
            AkSoundEngine.PostEvent("Play_BOSS_lichB_explode_01", actor.gameObject);

            int generation = ++gunonReplayGeneration;
            if (generation <= 0) generation = gunonReplayGeneration = 1;
            GunonReplayLease lease = new GunonReplayLease
            {
                Actor = actor, Controller = controller, Token = token, Generation = generation
            };
            // Baselines are recorded before the native routine makes its first step, so restores
            // compare against the pre-death camera, visibility and input.
            CaptureGunonBaselines(lease);
            lease.UnityResumed = true;

            IEnumerator nativeRoutine = GunonDeathRoutine.Invoke(controller, null) as IEnumerator;
            if (nativeRoutine == null) throw new MissingMethodException("GunonDeathController.HandleBossDeath");
            // The driver gets an alive check, the unscaled clock, the time scale, and a test that
            // the resumed instruction is the exact object being waited on, compared by reference.
            lease.Driver = new BossNativePresentationDriver(nativeRoutine,
                () => actor != null && actor.gameObject != null,
                () => Time.unscaledTime, () => Time.timeScale,
                delegate(object instruction) {
                    return lease.UnityResumed && object.ReferenceEquals(lease.ResumedInstruction,
                        instruction);
                }, 30f, 180f);
            // Dictionary.Add throws if the token is already registered.
            gunonReplayLeases.Add(token, lease);
            gunonReplayStarted++;
            lease.Coroutine = StartCoroutine(RunGunonReplay(lease));
            LogBoth("gunon client death show: native coroutine driver started token=" + token);
        }
        /// <summary>
        /// Does nothing if there is no GameManager; any player that is null is left out of
        /// PreviousInput.
        /// </summary>
        private void CaptureGunonBaselines(GunonReplayLease lease)
        {
            GameManager manager = GameManager.Instance;
            if (manager == null) return;
            if (manager.MainCameraController != null)
            {
                lease.CameraManual = manager.MainCameraController.ManualControl;
                lease.CameraOverride = manager.MainCameraController.OverridePosition;
            }
            if (manager.PrimaryPlayer != null) lease.PrimaryWasVisible = manager.PrimaryPlayer.IsVisible;
            if (manager.AllPlayers == null) return;
            for (int p = 0; p < manager.AllPlayers.Length; p++)
            {
                PlayerController player = manager.AllPlayers[p];
                if (player != null) lease.PreviousInput[player] = player.CurrentInputState;
            }
        }
        /// <summary>
        /// Finished leases are collected first, then finished after the loop, because
        /// FinishGunonReplay removes entries from the dictionary being enumerated.
        /// </summary>
        private void TickGunonReplays()
        {
            if (gunonReplayLeases.Count == 0) return;
            gunonReplayFinished.Clear();
            foreach (GunonReplayLease lease in gunonReplayLeases.Values)
            {
                if (lease.Finished || lease.Driver == null) continue;
                ObserveGunonReplayGlobals(lease);
                if (lease.EndingFailed) { lease.Driver.Abort(); gunonReplayFinished.Add(lease); continue; }
                bool continue_ = lease.Driver.Tick(false);
                if (!continue_) gunonReplayFinished.Add(lease);
            }
            for (int i = 0; i < gunonReplayFinished.Count; i++)
            {
                GunonReplayLease lease = gunonReplayFinished[i];
                // The lease coroutine is stopped before finishing, so it cannot act on a retired
                // lease.
                if (lease.Coroutine != null) StopCoroutine(lease.Coroutine);
                FinishGunonReplay(lease, lease.Driver.Result);
            }
            gunonReplayFinished.Clear();
        }
        /// <summary>
        /// Infers which global effects this replay now owns. All flags stick once set, except
        /// CameraOwned, which is dropped for good through CameraLost when something else changes
        /// the camera.
        /// </summary>
        private void ObserveGunonReplayGlobals(GunonReplayLease lease)
        {
            GameManager manager = GameManager.Instance;
            if (manager == null) return;
            // If the camera leaves manual control or its override moves away from the one the
            // lease recorded, the lease gives up the camera and never claims it back.
            if (lease.CameraOwned && manager.MainCameraController != null &&
                (!manager.MainCameraController.ManualControl ||
                 manager.MainCameraController.OverridePosition != lease.GunonCameraOverride))
            { lease.CameraOwned = false; lease.CameraLost = true; }
            if (lease.Driver.Steps >= 1) lease.ShakeOwned = true;
            // From driver step 11 on, a switch to manual camera that was not manual at baseline is
            // claimed, and its override is recorded. ShakeStopped then stops the restore path from
            // stopping the shake.
            if (!lease.CameraLost && manager.MainCameraController != null &&
                manager.MainCameraController.ManualControl && !lease.CameraManual && lease.Driver.Steps >= 11)
            { lease.CameraOwned = true; lease.GunonCameraOverride = manager.MainCameraController.OverridePosition; lease.ShakeStopped = true; }
            if (manager.AllPlayers != null)
            {
                for (int p = 0; p < manager.AllPlayers.Length; p++)
                {
                    PlayerController player = manager.AllPlayers[p];
                    PlayerInputState previous;
                    // Only players that moved from some other state to NoInput since baseline are
                    // claimed.
                    if (player != null && player.CurrentInputState == PlayerInputState.NoInput &&
                        lease.PreviousInput.TryGetValue(player, out previous) && previous != PlayerInputState.NoInput)
                        lease.InputOwned.Add(player);
                }
            }
            if (manager.PrimaryPlayer != null && !manager.PrimaryPlayer.IsVisible)
                lease.PrimaryHidden = true;
        }
        /// <summary>
        /// Idempotent through Finished. A lease that is no longer the dictionary's entry for its
        /// token is marked finished and nothing else.
        /// </summary>
        private void FinishGunonReplay(GunonReplayLease lease, BossNativePresentationDriver.Exit exit)
        {
            if (lease.Finished) return;
            lease.Finished = true;
            GunonReplayLease current;
            if (!gunonReplayLeases.TryGetValue(lease.Token, out current) || current != lease) return;
            gunonReplayLeases.Remove(lease.Token);
            bool completed = exit == BossNativePresentationDriver.Exit.Completed;
            if (completed) gunonReplayCompleted++; else gunonReplayAborted++;
            // Globals are restored only after an abort or a failed ending, and never once the
            // ending has been handed off.
            if (!completed || lease.EndingFailed)
            {
                // A completed handoff transfers camera/input/hide to the canonical
                // persistent route. Every ownership test is lease-scoped, so aborting
                // beside a second exclusive effect cannot release that other effect.
                if (!lease.EndingHandedOff) RestoreGunonReplayGlobals(lease);
            }
            LogBoth("gunon client death show: exit=" + exit + " token=" + lease.Token +
                " steps=" + lease.Driver.Steps + " completed=" + (completed ? 1 : 0) +
                " ending=" + (lease.EndingHandedOff ? 1 : 0) + " endingFailed=" +
                (lease.EndingFailed ? 1 : 0));
            // Exit mapping: Completed gives Completed, Aborted gives Failed, and any other exit
            // gives Cancelled.
            RetireBossBody(lease.Actor, lease.Token,
                completed ? RetiringVisualReason.Completed :
                    exit == BossNativePresentationDriver.Exit.Aborted ? RetiringVisualReason.Failed :
                        RetiringVisualReason.Cancelled);
        }
        /// <summary>
        /// Each restore undoes only what this lease claimed and only if the global still shows this
        /// lease's value. Input, visibility and camera are left alone while a settlement is pending
        /// or finalized.
        /// </summary>
        private void RestoreGunonReplayGlobals(GunonReplayLease lease)
        {
            GameManager manager = GameManager.Instance;
            if (manager == null) return;

            // Camera/shake/input/hide are independently owned effects. Each
            // restore path tests its own lease fields before touching the global.
            if (manager.MainCameraController != null && lease.Controller != null && !lease.ShakeStopped)
                manager.MainCameraController.StopContinuousScreenShake(lease.Controller);
            if (!settlementPending && !settlementFinalized && manager.AllPlayers != null)
                foreach (KeyValuePair<PlayerController, PlayerInputState> pair in lease.PreviousInput)
                {
                    PlayerController player = pair.Key;
                    if (player != null && lease.InputOwned.Contains(player) &&
                        player.CurrentInputState == PlayerInputState.NoInput)
                        player.CurrentInputState = pair.Value;
                }
            if (manager.PrimaryPlayer != null && lease.PrimaryHidden && !manager.PrimaryPlayer.IsVisible &&
                !settlementPending && !settlementFinalized)
                manager.PrimaryPlayer.IsVisible = lease.PrimaryWasVisible;
            if (manager.MainCameraController != null && lease.CameraOwned &&
                manager.MainCameraController.ManualControl &&
                manager.MainCameraController.OverridePosition == lease.GunonCameraOverride &&
                !settlementPending && !settlementFinalized)
            {
                // A camera that was not manual at baseline returns to player tracking before its
                // override and manual flag are restored.
                if (!lease.CameraManual) manager.MainCameraController.StartTrackingPlayer();
                manager.MainCameraController.OverridePosition = lease.CameraOverride;
                manager.MainCameraController.SetManualControl(lease.CameraManual, false);
            }
        }
        /// <summary>
        /// Setting depth to zero first makes the ending prefix pass through. Values are copied
        /// because FinishGunonReplay removes entries, and every lease is finished as Aborted.
        /// </summary>
        private void ClearGunonReplays()
        {
            gunonReplayMoveNextDepth = 0;
            foreach (GunonReplayLease lease in new List<GunonReplayLease>(gunonReplayLeases.Values))
            {
                lease.Driver.Abort();
                if (lease.Coroutine != null) StopCoroutine(lease.Coroutine);
                FinishGunonReplay(lease, BossNativePresentationDriver.Exit.Aborted);
            }
            gunonReplayLeases.Clear(); gunonReplayFinished.Clear();
        }
        /// <summary>
        /// Returns the existing record for the slot, or a new one; returns null when 8 records
        /// already exist and the slot has none.
        /// </summary>
        private RemoteGunPresentation RemoteGunPresentationRecord(int slot)
        {
            RemoteGunPresentation state;
            if (remoteGunPresentations.TryGetValue(slot, out state) && state != null) return state;
            if (remoteGunPresentations.Count >= 8) return null;
            state = new RemoteGunPresentation();
            remoteGunPresentations[slot] = state;
            return state;
        }
        /// <summary>
        /// Drops messages within 5 unscaled seconds of the slot's last logged line: a line at 10.0
        /// is logged, one at 12.0 is dropped, and one at 15.0 is logged.
        /// </summary>
        private void LogRemoteGunPresentation(int slot, string message)
        {
            float previous;
            if (remoteGunPresentationLogAt.TryGetValue(slot, out previous) &&
                Time.unscaledTime - previous < 5f) return;
            remoteGunPresentationLogAt[slot] = Time.unscaledTime;
            LogBoth("REMOTE-GUN-LOOP slot=" + slot + " " + message);
        }
        private void TickRemoteGunPresentation(int slot, Peer peer,
            RemoteWeaponDescriptor descriptor, RemoteGunVisual visual)
        {
            if (peer == null || visual.go == null) return;
            try
            {
                RemoteGunPresentation state = RemoteGunPresentationRecord(slot);
                if (state == null) return;
                byte flags = peer.remoteOperationFlags;
                ushort operation = peer.remoteOperationId;
                // Operation id 0 means no operation: it skips ordering here and never starts a
                // presentation below.
                if (operation != 0)
                {
                    // Ordering that survives 16-bit wrap. With last=5, op=3 gives 65534, which as
                    // a short is -2, so the op is stale. With last=65530, op=3 gives 9, so it is
                    // newer.
                    if (state.hasOperation && operation != state.lastOperation &&
                        unchecked((short)(ushort)(operation - state.lastOperation)) < 0)
                    {
                        state.staleOperations++;
                        LogRemoteGunPresentation(slot, "stale op=" + operation + " last=" +
                            state.lastOperation);
                        return;
                    }
                    // A new operation clears the deferral, so the shared-VFX decision is made
                    // again for each operation.
                    if (!state.hasOperation || operation != state.lastOperation)
                    {
                        state.hasOperation = true;
                        state.lastOperation = operation;
                        state.sharedVfxDeferred = false;
                    }
                }
                string retireReason = null;
                // An active presentation retires when the phase leaves 1, the gun changes, the
                // descriptor origin goes stale, or the operation changes.
                if (state.active)
                {
                    if (peer.remotePhase != 1)
                        retireReason = "phase-ended";
                    else if (peer.remoteGunId != state.gunId)
                        retireReason = "gun-changed";
                    else if (!WeaponDescriptorOriginCurrent(peer, visual.origin))
                        retireReason = "descriptor-invalid";
                    else if (operation != state.operationId)
                        retireReason = "operation-changed";
                    if (retireReason != null) RetireRemoteGunPresentation(slot, retireReason);
                }
                // Flag bit 4 hands VFX to a captured replay: the skip is counted once per
                // operation, and any muzzle pool this slot owns is destroyed.
                if ((flags & 4) != 0)
                {
                    if (!state.sharedVfxDeferred)
                    {
                        state.sharedVfxDeferred = true;
                        state.sharedPoolSkips++;
                        if (verboseLogs)
                            LogRemoteGunPresentation(slot, "vfx deferred to captured replay gun=" +
                                peer.remoteGunId + " op=" + operation + " flags=" + flags);
                    }
                    if (state.muzzlePool != null)
                    {
                        try { state.muzzlePool.DestroyAll(); }
                        catch (Exception) { state.failures++; }
                        state.muzzlePool = null;
                        state.sharedPoolLateRetires++;
                        LogRemoteGunPresentation(slot, "vfx late-retire gun=" + peer.remoteGunId +
                            " op=" + operation + " flags=" + flags);
                    }
                }
                // Every gate must pass before a start: a nonzero operation, phase 1, a non-trap
                // gun matching the visual, and a present kind-0 descriptor for that gun with a
                // current origin.
                if (operation == 0 || peer.remotePhase != 1 ||
                    peer.remoteGunId == TrapOwnerFamily || peer.remoteGunId != visual.gunId ||
                    descriptor == null || !descriptor.present || descriptor.kind != 0 ||
                    descriptor.gunId != peer.remoteGunId ||
                    !WeaponDescriptorOriginCurrent(peer, visual.origin))
                    return;
                // A start flag counts as an edge only once per operation; repeats are counted as
                // duplicates.
                bool startEdge = (flags & 1) != 0 && operation != state.lastStartOperation;
                if ((flags & 1) != 0 && !startEdge) state.duplicateStarts++;
                if (!startEdge)
                {
                    // An in-flight imported attack may become locally eligible after its
                    // exact START frame. Do not require a fresh "new" START or retain a
                    // latched pending flag: otherwise the continuation could add no VFX
                    // before BEAMSTATE timeout. A failed first candidate is not latched
                    // below, so vanilla/client recovery can independently try again.
                    if (state.muzzlePool != null || state.sharedVfxDeferred) return;
                    // A non-edge tick can start only a continuous beam muzzle flash whose pool has
                    // at least one non-empty effect complex.
                    GunVisualResource resource;
                    if (!gunVisualResources.TryGetValue(peer.remoteGunId, out resource) ||
                        resource.nativeGun == null || !resource.nativeGun.usesContinuousMuzzleFlash)
                        return;
                    ProjectileModule module = resource.nativeGun.DefaultModule;
                    if (module == null || module.shootStyle != ProjectileModule.ShootStyle.Beam) return;
                    VFXPool pool = resource.nativeGun.muzzleFlashEffects;
                    if (pool == null || pool.type == VFXPoolType.None || pool.effects == null) return;
                    bool hasEffect = false;
                    for (int i = 0; i < pool.effects.Length; i++)
                    {
                        VFXComplex complex = pool.effects[i];
                        if (complex != null && complex.effects != null && complex.effects.Length > 0)
                        { hasEffect = true; break; }
                    }
                    if (!hasEffect) return;
                }
                StartRemoteGunPresentation(slot, peer, descriptor, visual, state, operation, startEdge);
            }
            catch (Exception e)
            {
                // The exception is counted on the slot's record if one exists, and logged through
                // the throttle.
                RemoteGunPresentation failed;
                if (remoteGunPresentations.TryGetValue(slot, out failed) && failed != null)
                    failed.failures++;
                LogRemoteGunPresentation(slot, "tick failed: " + e.GetType().Name + " " + e.Message);
            }
        }
        private void StartRemoteGunPresentation(int slot, Peer peer,
            RemoteWeaponDescriptor descriptor, RemoteGunVisual visual,
            RemoteGunPresentation state, ushort operation, bool startEdge)
        {
            // The edge is recorded before eligibility checks, so a start skipped below is not
            // retried as a new edge for this operation.
            if (startEdge) state.lastStartOperation = operation;
            Gun templateGun = null;
            GunVisualResource loopVisual = ResolveGunVisual(peer.remoteGunId);
            if (loopVisual != null) templateGun = loopVisual.nativeGun;
            if (templateGun == null)
            {
                state.ineligible++;
                LogRemoteGunPresentation(slot, "skip no-native-gun gun=" + peer.remoteGunId +
                    " op=" + operation);
                return;
            }
            // A gun counts as a beam if its default module is a beam, or if it is a trick gun
            // whose alternate volley holds a beam module. An exception during the check counts as
            // not a beam.
            bool hasBeamStyle = false;
            try
            {
                ProjectileModule module = templateGun.DefaultModule;
                if (module != null && module.shootStyle == ProjectileModule.ShootStyle.Beam)
                    hasBeamStyle = true;
                else if (templateGun.IsTrickGun && templateGun.alternateVolley != null &&
                    templateGun.alternateVolley.projectiles != null)
                    for (int i = 0; i < templateGun.alternateVolley.projectiles.Count; i++)
                    {
                        ProjectileModule candidate = templateGun.alternateVolley.projectiles[i];
                        if (candidate != null && candidate.shootStyle == ProjectileModule.ShootStyle.Beam)
                        { hasBeamStyle = true; break; }
                    }
            }
            catch (Exception) {}
            if (!hasBeamStyle)
            {
                state.ineligible++;
                LogRemoteGunPresentation(slot, "skip non-beam gun=" + peer.remoteGunId +
                    " op=" + operation);
                return;
            }
            // A new pool is made only when none is held, VFX is not deferred, and the gun uses a
            // continuous muzzle flash.
            bool continuous = false;
            try
            {
                continuous = state.muzzlePool == null && !state.sharedVfxDeferred &&
                    templateGun.usesContinuousMuzzleFlash;
            }
            catch (Exception) {}
            VFXPool pool = null;
            if (continuous)
            {
                try { pool = CreateRemoteMuzzlePool(templateGun.muzzleFlashEffects); }
                catch (Exception) { pool = null; }
            }
            Vector3 position = RemoteGunMuzzlePosition(descriptor, visual);
            bool spawned = false;
            if (pool != null)
            {
                try
                {
                    // Maps the 16-bit wire angle onto degrees: 16384 × 360 / 65535 is about 90.0.
                    // Guns with preventRotation always spawn at 0.
                    float vanillaAngle = peer.remoteGunAngle * 360f / 65535f;
                    float vanillaZ = templateGun.preventRotation ? 0f :
                        BrakeAngle180(vanillaAngle);
                    // Spawned at the computed muzzle position and parented to the remote gun
                    // object.
                    pool.SpawnAtPosition(position, vanillaZ,
                        visual.go == null ? null : visual.go.transform,
                        Vector2.zero, Vector2.zero, -0.05f, true, null, null, false);
                    spawned = true;
                }
                catch (Exception)
                {
                    state.failures++;
                    // Do not mix one candidate's partial result into the next.
                    try { pool.DestroyAll(); } catch (Exception) {}
                    pool = null;
                }
            }
            if (pool == null)
            {
                // A skip is counted only when no earlier pool is held; either way the record stays
                // unchanged.
                if (state.muzzlePool == null)
                {
                    state.ineligible++;
                    LogRemoteGunPresentation(slot, "skip no-effect gun=" + peer.remoteGunId +
                        " beam=1 continuous=" + (continuous ? "1" : "0"));
                }
                return;
            }
            state.active = true;
            state.gunId = peer.remoteGunId;
            state.operationId = operation;
            if (pool != null) state.muzzlePool = pool;
            state.starts++;
            LogRemoteGunPresentation(slot, "start gun=" + state.gunId + " op=" + operation +
                " vfx=" + (spawned ? "1" : "0"));
        }
        private void RetireRemoteGunPresentation(int slot, string reason)
        {
            RemoteGunPresentation state;
            // Only an active record is retired. The pool reference is dropped even if DestroyAll
            // throws.
            if (!remoteGunPresentations.TryGetValue(slot, out state) || state == null || !state.active) return;
            state.active = false;
            try
            {
                if (state.muzzlePool != null) state.muzzlePool.DestroyAll();
            }
            catch (Exception) { state.failures++; }
            state.muzzlePool = null;
            state.retirements++;
            LogRemoteGunPresentation(slot, "retire " + reason + " gun=" + state.gunId +
                " op=" + state.operationId);
        }
        /// <summary>
        /// Keys are copied before retiring. Clearing the records and log times afterwards means the
        /// next tick builds fresh records with an open log throttle.
        /// </summary>
        private void RetireAllRemoteGunPresentations(string reason)
        {
            if (remoteGunPresentations.Count == 0) return;
            var slots = new List<int>(remoteGunPresentations.Keys);
            for (int i = 0; i < slots.Count; i++) RetireRemoteGunPresentation(slots[i], reason);
            remoteGunPresentations.Clear(); remoteGunPresentationLogAt.Clear();
        }
        /// <summary>
        /// Offsets from the body, or from the gun object when there is no body, with the anchor's y
        /// flipped when mirrored. Example: anchor (0.5, 0.2) mirrored on center (10, 4) gives
        /// (10.5, 3.8). An anchor shorter than 0.01 falls back to the gun object's position, and z
        /// is always the gun object's z minus 0.1.
        /// </summary>
        private static Vector3 RemoteGunMuzzlePosition(RemoteWeaponDescriptor descriptor, RemoteGunVisual visual)
        {
            Vector3 center = visual.body != null ? visual.body.transform.position : visual.go.transform.position;
            Vector2 muzzle = descriptor != null ? descriptor.muzzleAnchor : Vector2.zero;
            if (visual.mirrored) muzzle.y = -muzzle.y;
            if (muzzle.sqrMagnitude < 0.0001f)
                return new Vector3(visual.go.transform.position.x, visual.go.transform.position.y,
                    visual.go.transform.position.z - 0.1f);
            return new Vector3(center.x + muzzle.x, center.y + muzzle.y,
                visual.go.transform.position.z - 0.1f);
        }
        /// <summary>
        /// Builds a new pool with a new complex for each non-empty source complex; each shares the
        /// source's effects array. Returns null when the source has no usable effects.
        /// </summary>
        private static VFXPool CreateRemoteMuzzlePool(VFXPool source)
        {
            if (source == null || source.type == VFXPoolType.None || source.effects == null) return null;
            var thisPool = new List<VFXComplex>();
            for (int i = 0; i < source.effects.Length; i++)
            {
                VFXComplex complex = source.effects[i];
                if (complex == null || complex.effects == null || complex.effects.Length == 0) continue;
                var clone = new VFXComplex(); clone.effects = complex.effects;
                thisPool.Add(clone);
            }
            if (thisPool.Count == 0) return null;
            return new VFXPool() { type = source.type, effects = thisPool.ToArray() };
        }
        /// <summary>
        /// One-line diagnostic of a slot's record, or "gunloop=none" when the slot has no record.
        /// </summary>
        internal string DescribeRemoteGunPresentation(int slot)
        {
            RemoteGunPresentation state;
            if (!remoteGunPresentations.TryGetValue(slot, out state) || state == null)
                return "gunloop=none";
            return "gunloop=" + (state.active ? "on" : "off") + " gun=" + state.gunId +
                " op=" + state.operationId + " starts=" + state.starts + " retires=" +
                state.retirements + " dup=" + state.duplicateStarts + " stale=" +
                state.staleOperations + " skip=" + state.ineligible + " fail=" + state.failures +
                " shared=skip" + state.sharedPoolSkips + ":late" + state.sharedPoolLateRetires +
                ":deferred" + (state.sharedVfxDeferred ? "1" : "0");
        }
        /// <summary>
        /// AccessTools.EnumeratorMoveNext finds the MoveNext method of the iterator behind
        /// OnDeathExplosionsCR, and GunslingerRelayTranspiler rewrites it.
        /// </summary>
        private void InstallGunslingerRelayHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(
                typeof(InfinilichDeathController), "OnDeathExplosionsCR")),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GunslingerRelayTranspiler"));
        }
    }
}
