/*
 * Times each frame in phases, counts the bytes allocated in each phase, and keeps the worst frames
 * for a diagnostic spike log; it also installs audio capture hooks. InstallAllocRecorderProbes
 * runs once, called from AllocRecorderFrameBegin. In heavy mode it adds Harmony stopwatch
 * prefix/postfix pairs and a before-render probe, then logs a receipt of what it installed.
 * AllocRecorderFrameEnd saves the frame's allocation buckets, and the next AllocRecorderFrameBegin
 * builds an AllocRec from the previous frame's time marks, counters and buckets.
 * AllocRecorderPlan.Decide chooses whether that record goes into the 20-slot top array, the
 * loading slot or the heap-max slot. AllocRecorderFlush prints everything once. The authored-audio
 * installers check signatures found by reflection before they patch anything.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        // ---------- Frame spike recorder ----------

        private void InstallAllocRecorderProbes()
        {
            // The flag is set before any install work, so an exception that escapes this method
            // does not cause a retry on every later frame.
            if (allocRecorderProbesHooked) return;
            allocRecorderProbesHooked = true;
            // The receipt reports these counts as they are set here. CameraRender is 2 only when
            // allocCameraHooked is already true.
            AllocRecorderMode.InstallCounts installCounts = default(AllocRecorderMode.InstallCounts);
            installCounts.FrameProbes = 4;
            installCounts.LateProbes = 1;
            installCounts.CameraRenderAvailable = allocCameraHooked;
            installCounts.CameraRender = allocCameraHooked ? 2 : 0;
            installCounts.StopwatchesAttempted = 4;
            // Each heavy-mode installer has its own try block. One failure leaves that feature's
            // availability false and does not stop the installers after it.
            if (AllocRecHeavy)
            {
                LogBoth("PLAYERLOOP-TREE unavailable reason=no-managed-playerloop-api probed=PlayerLoop,PostLateUpdate,UpdateAllRenderers,FinishFrameRendering");
                LogBoth("BOUNDS late=EtgMultiplayerPlugin.Update-end->Application.onBeforeRender preRender=Application.onBeforeRender->Camera.onPreRender beforeRender=yes");
                try { installCounts.HookTimersAvailable = InstallHookTimers(); }
                catch (Exception e) { LogBoth("HOOKS-FAIL ex=" + e.GetType().Name + " msg=" + e.Message); }
                // Later code reads these Ready flags. FrameBegin uses them to decide which
                // summaries to build, and AllocRecorderLine uses them to decide whether a field
                // prints as a value or as unavailable.
                allocRecHookTimersReady = installCounts.HookTimersAvailable;
                installCounts.HookTimers = hookCount;
                try { InstallAllocMethodTimers(); }
                catch (Exception e) { LogBoth("PATCH-FAIL ex=" + e.GetType().Name + " msg=" + e.Message); }
                // Method timers count as available only if InstallAllocMethodTimers set
                // allocTimedIndex, even when it threw after doing so.
                installCounts.MethodTimersAvailable = allocTimedIndex != null;
                allocRecMethodTimersReady = installCounts.MethodTimersAvailable;
                if (installCounts.MethodTimersAvailable)
                {
                    installCounts.MethodTimers = allocMethodsUpdate + allocMethodsLate;
                    installCounts.MethodTimersFailed = allocMethodPatchFailed;
                }
                // CameraTriple is marked available only if AllocCameraTripleHook returns without
                // throwing.
                try { AllocCameraTripleHook(); installCounts.CameraTripleAvailable = true; installCounts.CameraTriple = 3; }
                catch (Exception e) { LogBoth("camera triple hook failed: " + e.Message); }
                allocRecCameraTripleReady = installCounts.CameraTripleAvailable;
                // This subscription supplies allocTBeforeRender. FrameBegin uses that mark to
                // redefine the late phase and to split out the canvas phase.
                try { Application.onBeforeRender += AllocBeforeRenderProbe; installCounts.BeforeRenderAvailable = true; installCounts.BeforeRender = 1; }
                catch (Exception e) { LogBoth("alloc recorder beforeRender probe failed: " + e.Message); }
                try
                {
                    Harmony harm = new Harmony("etgm.alloc.stopwatch");
                    // AccessTools.Method returns null when the method is not found. Each target is
                    // then skipped on its own, and allocRecStopwatchInstalled counts only the
                    // patches that were applied.
                    MethodInfo anim = AccessTools.Method(typeof(tk2dSpriteAnimator), "LateUpdate", Type.EmptyTypes);
                    if (anim != null)
                    {
                        // The prefix and postfix are looked up by name as private static methods,
                        // so renaming AnimTimerPrefix/Postfix or ProjTimerPrefix/Postfix would
                        // break this lookup.
                        harm.Patch(anim, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("AnimTimerPrefix", BindingFlags.Static | BindingFlags.NonPublic)),
                                   new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("AnimTimerPostfix", BindingFlags.Static | BindingFlags.NonPublic)), null, null);
                        allocRecSwAnimReady = true; allocRecStopwatchInstalled++;
                    }
                    MethodInfo proj = AccessTools.Method(typeof(Projectile), "Update", Type.EmptyTypes);
                    if (proj != null)
                    {
                        harm.Patch(proj, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ProjTimerPrefix", BindingFlags.Static | BindingFlags.NonPublic)),
                                   new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ProjTimerPostfix", BindingFlags.Static | BindingFlags.NonPublic)), null, null);
                        allocRecSwProjReady = true; allocRecStopwatchInstalled++;
                    }
                    LogBoth("ALLOC-RECORDER stopwatches installed anim=" + (anim != null ? 1 : 0) + " projectile=" + (proj != null ? 1 : 0));
                }
                catch (Exception e) { LogBoth("alloc recorder stopwatch install failed: " + e.Message); }
                installCounts.Stopwatches = allocRecStopwatchInstalled;
                // The gap ring is reported as available exactly when the hook timers are.
                installCounts.GapRingAvailable = installCounts.HookTimersAvailable;
            }
            else
            {
                // Light mode installs no patches. It only logs the phase bounds, with
                // before-render marked as disabled.
                LogBoth("BOUNDS late=EtgMultiplayerPlugin.Update-end->Application.onBeforeRender preRender=Application.onBeforeRender->Camera.onPreRender beforeRender=disabled");
            }
            // The receipt is logged in both modes, after all install attempts, so it reflects
            // their results.
            LogBoth(AllocRecorderMode.BuildReceipt(IsClient ? "client" : "host", allocRecMode, installCounts));
            // An unrecognised mode value is reported here. The message states that such a value
            // runs as light.
            if (allocRecMode.UnknownValue) LogBoth("ALLOC-RECORDER-WARN unknown ETGM_RECORDER_MODE=" + allocRecMode.RawValue + " -> mode=light (only explicit heavy enables heavy diagnostics)");
        }

        /// <summary>
        /// Stamps the before-render time and records gap marks 1 and 2 at the same point.
        /// FrameBegin reads allocTBeforeRender and then resets it to -1.
        /// </summary>
        private void AllocBeforeRenderProbe()
        {
            allocTBeforeRender = Time.realtimeSinceStartup;
            GapMark(1, null);
            GapMark(2, null);
        }
        /// <summary>
        /// Harmony passes __state from the prefix to the postfix of the same call. The prefix
        /// stores a Stopwatch timestamp, and the postfix adds the elapsed ticks and one call to the
        /// accumulators on Instance.
        /// </summary>
        private static void AnimTimerPrefix(ref long __state) { __state = Stopwatch.GetTimestamp(); }
        /// <summary>
        /// These accumulators are in Stopwatch ticks. FrameBegin converts them to milliseconds and
        /// zeroes them at each frame boundary.
        /// </summary>
        private static void AnimTimerPostfix(long __state) { Instance.allocAnimTicks += Stopwatch.GetTimestamp() - __state; Instance.allocAnimCalls++; }
        private static void SpriteTimerPrefix(ref long __state) { __state = Stopwatch.GetTimestamp(); }
        private static void SpriteTimerPostfix(long __state) { Instance.allocSpriteTicks += Stopwatch.GetTimestamp() - __state; Instance.allocSpriteCalls++; }
        private static void BaseSpriteTimerPrefix(ref long __state) { __state = Stopwatch.GetTimestamp(); }
        private static void BaseSpriteTimerPostfix(long __state) { Instance.allocBaseSpriteTicks += Stopwatch.GetTimestamp() - __state; Instance.allocBaseSpriteCalls++; }
        private static void ProjTimerPrefix(ref long __state) { __state = Stopwatch.GetTimestamp(); }
        private static void ProjTimerPostfix(long __state) { Instance.allocProjTicks += Stopwatch.GetTimestamp() - __state; Instance.allocProjCalls++; }

        // Frame boundary: finalize the previous frame into the top-20 store with
        // its full phase attribution, then start the new frame.
        private void AllocRecorderFrameBegin(float t0)
        {
            // Probes install lazily, the first time a frame begins. Later calls return at once
            // because of the guard.
            InstallAllocRecorderProbes();
            long cpuNow = ThreadCpuTicks();
            // -1 means the heap size could not be read. AllocRecorderLine prints it as n/a.
            long heapSizeNow = -1L;
            try { heapSizeNow = MonoGcHeapSize(); } catch (Exception) { heapSizeNow = -1L; }
            long usedNow = AllocNow();
            // The camera frame id is captured before the increment near the end of this method, so
            // any snapshot points at the frame that just finished.
            int cameraFrameAtBegin = allocCameraFrameId;
            int gcNow = System.GC.CollectionCount(0);
            // Gives -1 on the first frame, or if the collection count went down. Example: previous
            // 12, now 14, so gc0 = 2.
            int gcDelta = allocRecPrevGcBegin >= 0 && gcNow >= allocRecPrevGcBegin ? gcNow - allocRecPrevGcBegin : -1;
            // Stays -1 until a previous used-memory sample exists.
            long usedDelta = allocRecPrevUsed >= 0L ? usedNow - allocRecPrevUsed : -1L;
            // allocRecPending is false only before the first call. That call just primes the
            // previous-frame fields.
            if (allocRecPending)
            {
                // Wall time runs between consecutive frame begins. Example: t0 10.050 and previous
                // 10.000 give 50 ms.
                float wallMs = (t0 - allocRecPrevT0) * 1000f;
                AllocRec rec = default(AllocRec);
                rec.wallMs = wallMs; rec.engineMs = allocRecPrevEngineMs; rec.heapDelta = usedDelta; rec.gc0 = gcDelta;
                rec.t = Time.unscaledTime;
                // KbValue keeps -1 for an unmeasured bucket, so a missing bucket is not shown as 0
                // KB.
                rec.modKB = KbValue(allocRecPrevMod); rec.preKB = KbValue(allocRecPrevPre); rec.midKB = KbValue(allocRecPrevMid);
                rec.tailKB = KbValue(allocRecPrevTail); rec.otherKB = KbValue(allocRecPrevOther); rec.renderKB = KbValue(allocRecPrevRender);
                rec.preRenderKB = KbValue(allocRecPrevPreR); rec.inRenderKB = KbValue(allocRecPrevInR); rec.postRenderKB = KbValue(allocRecPrevPostR);
                // Snapshots the time marks recorded during the previous frame. Frame start, B, C
                // and D bound the pre, mid and tail phases, and the later marks bound the render
                // phases.
                float mark0 = allocRecPrevT0, markB = allocTB, markC = allocTC, markD = allocTD, markLate = allocTLate,
                      markPre = allocTPre, markPostF = allocTPostFirst, markPostL = allocTPostLast;
                // Each span is clamped at zero, so marks recorded out of order cannot produce a
                // negative phase.
                rec.preMs = Math.Max(0f, (markB - mark0) * 1000f);
                rec.midMs = Math.Max(0f, (markC - markB) * 1000f);
                rec.tailMs = Math.Max(0f, (markD - markC) * 1000f);
                // A mark that is zero or negative counts as unset. A phase whose bounding marks
                // are unset becomes -1 instead of a bogus span.
                rec.lateMs = markLate > 0f ? Math.Max(0f, (markLate - markD) * 1000f) : -1f;
                rec.preRenderMs = markLate > 0f && markPre > 0f ? Math.Max(0f, (markPre - markLate) * 1000f) : -1f;
                rec.inRenderMs = markPre > 0f && markPostF > 0f ? Math.Max(0f, (markPostF - markPre) * 1000f) : -1f;
                rec.postRenderMs = markPostF > 0f && markPostL > 0f ? Math.Max(0f, (markPostL - markPostF) * 1000f) : -1f;
                float beforeRenderMark = allocTBeforeRender;
                float canvasTailMark = allocTCanvasTail;
                // When the before-render probe fired, the late phase is redefined to run from D to
                // that probe, replacing the markLate value.
                if (beforeRenderMark > 0f) rec.lateMs = Math.Max(0f, (beforeRenderMark - markD) * 1000f);
                float beforeToCanvas = -1f;
                float canvasToPre = -1f;
                // If a canvas tail mark also exists, the span from before-render to the first
                // post-render mark is split at the canvas tail. Example: before-render 10.030,
                // canvas 10.034, post 10.040 give canvas 4 ms and pre-render 6 ms.
                if (beforeRenderMark > 0f && canvasTailMark > 0f && markPostF > 0f)
                {
                    beforeToCanvas = Math.Max(0f, (canvasTailMark - beforeRenderMark) * 1000f);
                    canvasToPre = Math.Max(0f, (markPostF - canvasTailMark) * 1000f);
                }
                else if (beforeRenderMark > 0f && markPre > 0f)
                {
                    canvasToPre = Math.Max(0f, (markPre - beforeRenderMark) * 1000f);
                }
                rec.canvasMs = beforeToCanvas;
                // The pre-render value is replaced only when one of the branches above computed
                // it.
                if (canvasToPre >= 0f) rec.preRenderMs = canvasToPre;
                // Converts ticks to milliseconds as ticks*1000/Frequency. Example: 25,000 ticks at
                // a frequency of 10,000,000 give 2.5 ms.
                rec.animMs = (float)(allocAnimTicks * 1000.0 / Stopwatch.Frequency);
                rec.projMs = (float)(allocProjTicks * 1000.0 / Stopwatch.Frequency);
                rec.spriteMs = (float)(allocSpriteTicks * 1000.0 / Stopwatch.Frequency);
                rec.spriteCalls = allocSpriteCalls;
                rec.baseSpriteMs = (float)(allocBaseSpriteTicks * 1000.0 / Stopwatch.Frequency);
                rec.baseSpriteCalls = allocBaseSpriteCalls;
                // The counters are zeroed whether or not the record is kept, so each frame's
                // figures cover only that frame.
                allocSpriteTicks = 0; allocSpriteCalls = 0; allocBaseSpriteTicks = 0; allocBaseSpriteCalls = 0;
                rec.animCalls = allocAnimCalls;
                rec.projCalls = allocProjCalls;
                allocAnimTicks = 0; allocAnimCalls = 0; allocProjTicks = 0; allocProjCalls = 0;
                rec.hasRender = markPostF > 0f;
                // These marks reset to -1, so a frame in which the probes do not fire reads as
                // unset rather than reusing stale times.
                allocTBeforeRender = -1f;
                allocTCanvasTail = -1f;
                // With a render, present time runs from the last post-render mark to this frame
                // begin. Without one it is the wall time left over after the measured phases.
                // Example: wall 50, pre 5, mid 10, tail 5, late 3 and pre-render -1 give 27.
                float presentMs = rec.hasRender ? Math.Max(0f, (t0 - markPostL) * 1000f) : Math.Max(0f, wallMs - (rec.preMs + rec.midMs + rec.tailMs + Math.Max(0f, rec.lateMs) + Math.Max(0f, rec.preRenderMs)));
                rec.presentMs = presentMs;
                // Phases marked -1 count as zero here. gapMs is the unexplained remainder and can
                // be negative when phases overlap.
                float accounted = rec.preMs + rec.midMs + rec.tailMs + Math.Max(0f, rec.lateMs) + Math.Max(0f, rec.preRenderMs) + Math.Max(0f, rec.inRenderMs) + Math.Max(0f, rec.postRenderMs) + rec.presentMs;
                rec.gapMs = wallMs - accounted;
                // Dividing by 10,000 treats each CPU tick as 100 ns; for example, 120,000 ticks
                // give 12 ms. The result is -1 if either sample is missing.
                rec.cpuMs = allocRecPrevCpuTicks >= 0L && cpuNow >= 0L ? (float)((cpuNow - allocRecPrevCpuTicks) / 10000.0) : -1f;
                rec.usedBytes = usedNow;
                rec.heapSizeBytes = heapSizeNow;
                // The loading flag was captured in AllocRecorderFrameEnd, so it describes the
                // frame being finalized.
                bool loading = allocRecPrevLoading;
                int topSlot = -1;
                float cutoff = 0f;
                // Only when the store is full and the game is not loading does this find the slot
                // with the smallest wallMs. That slot and its wall time are passed to Decide;
                // otherwise the slot is -1 and the cutoff is 0.
                if (!loading && allocRecCount >= 20)
                {
                    topSlot = 0; cutoff = allocRecTop[0].wallMs;
                    for (int i = 1; i < allocRecCount; i++)
                    {
                        if (allocRecTop[i].wallMs < cutoff) { topSlot = i; cutoff = allocRecTop[i].wallMs; }
                    }
                }
                // 20 is the capacity of allocRecTop. It matches the limit used in
                // AllocRecorderStore.
                AllocRecorderPlan.Decision decision = AllocRecorderPlan.Decide(loading, rec.wallMs, rec.heapDelta, allocRecCount, 20,
                    cutoff, topSlot, allocRecLoadSet, allocRecLoad.wallMs, allocRecMaxHeapSet, allocRecMaxHeap.heapDelta);
                if (loading) allocRecLoading++; else if (decision.Qualifies) allocRecGameplay++;
                // The costlier summaries are built only for frames that will be kept.
                if (decision.NeedsSnapshot)
                {
                    // Set before the summary calls below so they refer to the frame id captured at
                    // begin.
                    allocCameraSummaryFrameId = cameraFrameAtBegin;
                    rec.cameraName = (allocRenderCamera != null) ? allocRenderCamera.name : "none";
                    if (AllocRecHeavy)
                    {
                        // A summary is filled only when its installer succeeded. Otherwise it gets
                        // -1 or an empty string, which the log line shows as unavailable.
                        if (allocRecMethodTimersReady) { rec.managedMs = (float)AllocManagedMs(); rec.topMethods = AllocTopMethods(8); }
                        else { rec.managedMs = -1f; rec.topMethods = ""; }
                        if (allocRecCameraTripleReady) rec.cameraSummary = AllocCameraSummary();
                        else rec.cameraSummary = "";
                        if (allocRecHookTimersReady)
                        {
                            rec.gapSummary = GapSummary();
                            double hookTotal; rec.hookSummary = HookSummary(out hookTotal); rec.hookTotalMs = hookTotal;
                        }
                        else { rec.gapSummary = ""; rec.hookSummary = ""; rec.hookTotalMs = -1d; }
                    }
                    else { rec.managedMs = -1f; rec.topMethods = ""; rec.cameraSummary = ""; rec.gapSummary = ""; rec.hookSummary = ""; rec.hookTotalMs = -1d; }
                    if (decision.KeepTop)
                    {
                        // An out-of-range slot falls back to AllocRecorderStore's own
                        // smallest-slot replacement. A slot equal to the count appends; any other
                        // slot overwrites in place.
                        if (decision.TopSlot < 0 || decision.TopSlot > allocRecCount) AllocRecorderStore(rec);
                        else if (decision.TopSlot == allocRecCount) allocRecTop[allocRecCount++] = rec;
                        else allocRecTop[decision.TopSlot] = rec;
                    }
                    // The loading and heap-max slots hold one record each. The same record can
                    // also be in the top array.
                    if (decision.KeepLoading) { allocRecLoad = rec; allocRecLoadSet = true; }
                    if (decision.KeepHeapMax) { allocRecMaxHeap = rec; allocRecMaxHeapSet = true; }
                }
            }
            // Reset per-frame collectors.
            if (AllocRecHeavy) { AllocResetMethodCounters(); GapReset(); HookReset(); }
            // Incremented after allocCameraSummaryFrameId was set, so the next frame gets a new
            // id.
            allocCameraFrameId++;
            allocRecPrevCpuTicks = cpuNow;
            allocRecPrevGcBegin = gcNow;
            allocRecPrevUsed = usedNow;
            allocRecPending = true;
            allocRecPrevT0 = t0;
            // This is a provisional value. AllocRecorderFrameEnd overwrites it with its engineMs
            // argument.
            allocRecPrevEngineMs = Time.unscaledDeltaTime * 1000f;
        }

        /// <summary>
        /// Saves the current frame's values for the next FrameBegin. Each bucket is a difference
        /// between two allocation marks, and it becomes -1 when a mark it needs is negative.
        /// </summary>
        private void AllocRecorderFrameEnd(long prevD, long mod, long pre, long mid, long tail, float engineMs, int gcDelta, float now)
        {
            allocRecPrevEngineMs = engineMs;
            // The difference from prevD to allocMarkD, or 0 when prevD is negative.
            allocRecPrevHeapDelta = prevD >= 0 ? allocMarkD - prevD : 0L;
            allocRecPrevGc = gcDelta;
            allocRecPrevLoading = AllocRecorderLoadingNow();
            allocRecPrevMod = mod; allocRecPrevPre = pre; allocRecPrevMid = mid; allocRecPrevTail = tail;
            long a = allocMarkA, b = prevD;
            // other covers the bytes from the prevD mark to the allocMarkA mark, and render covers
            // those from the late mark to allocMarkA.
            allocRecPrevOther = b >= 0 ? a - b : -1L;
            allocRecPrevRender = allocMarkLate >= 0 ? a - allocMarkLate : -1L;
            allocRecPrevPreR = allocMarkLate >= 0 && allocMarkPreRender >= 0 ? allocMarkPreRender - allocMarkLate : -1L;
            allocRecPrevInR = allocMarkPreRender >= 0 && allocMarkPostRender >= 0 ? allocMarkPostRender - allocMarkPreRender : -1L;
            // postRender covers the bytes from the post-render mark to allocMarkA.
            allocRecPrevPostR = allocMarkPostRender >= 0 ? a - allocMarkPostRender : -1L;
        }

        /// <summary>
        /// Keeps the 20 frames with the largest wallMs. When the store is full, the smallest entry
        /// is replaced only by a strictly larger frame, so on a tie the existing record stays.
        /// </summary>
        private void AllocRecorderStore(AllocRec rec)
        {
            if (allocRecCount < 20) { allocRecTop[allocRecCount++] = rec; return; }
            int minSlot = 0;
            for (int i = 1; i < allocRecCount; i++) if (allocRecTop[i].wallMs < allocRecTop[minSlot].wallMs) minSlot = i;
            if (rec.wallMs > allocRecTop[minSlot].wallMs) allocRecTop[minSlot] = rec;
        }

        /// <summary>
        /// Builds one log line for a record. Heavy mode prints each field through FieldText using
        /// its Ready flag, and light mode prints the fixed word disabled.
        /// </summary>
        private string AllocRecorderLine(string label, AllocRec r)
        {
            string camName = r.cameraName ?? "none";
            string ext;
            if (AllocRecHeavy)
            {
                ext = " animatorMs=" + AllocRecorderMode.FieldText(true, allocRecSwAnimReady, Ms(r.animMs)) + " animatorCalls=" + AllocRecorderMode.FieldText(true, allocRecSwAnimReady, r.animCalls.ToString(CultureInfo.InvariantCulture)) +
                      " projectileMs=" + AllocRecorderMode.FieldText(true, allocRecSwProjReady, Ms(r.projMs)) + " projectileCalls=" + AllocRecorderMode.FieldText(true, allocRecSwProjReady, r.projCalls.ToString(CultureInfo.InvariantCulture)) +
                      " tk2dSpriteMs=" + AllocRecorderMode.FieldText(true, allocRecSwSpriteReady, Ms(r.spriteMs)) + " tk2dSpriteCalls=" + AllocRecorderMode.FieldText(true, allocRecSwSpriteReady, r.spriteCalls.ToString(CultureInfo.InvariantCulture)) +
                      " tk2dBaseSpriteMs=" + AllocRecorderMode.FieldText(true, allocRecSwBaseSpriteReady, Ms(r.baseSpriteMs)) + " tk2dBaseSpriteCalls=" + AllocRecorderMode.FieldText(true, allocRecSwBaseSpriteReady, r.baseSpriteCalls.ToString(CultureInfo.InvariantCulture)) +
                      " camera=" + camName + " managedMs=" + AllocRecorderMode.FieldText(true, allocRecMethodTimersReady, r.managedMs.ToString("0.0", CultureInfo.InvariantCulture)) +
                      (allocRecCameraTripleReady ? r.cameraSummary : "") +
                      (allocRecMethodTimersReady ? r.topMethods : "") +
                      " hookMsTotal=" + AllocRecorderMode.FieldText(true, allocRecHookTimersReady, r.hookTotalMs.ToString("0.0", CultureInfo.InvariantCulture)) + (allocRecHookTimersReady ? r.gapSummary + r.hookSummary : "");
            }
            else
            {
                ext = " animatorMs=disabled animatorCalls=disabled projectileMs=disabled projectileCalls=disabled tk2dSpriteMs=disabled tk2dSpriteCalls=disabled tk2dBaseSpriteMs=disabled tk2dBaseSpriteCalls=disabled camera=" + camName +
                      " managedMs=disabled hookMsTotal=disabled";
            }
            // The invariant culture keeps the decimal point a period whatever the system locale
            // is.
            return "[ALLOC-" + label + "] role=" + (IsClient ? "client" : "host") + " t=" + r.t.ToString("0.0", CultureInfo.InvariantCulture) +
                " wallMs=" + r.wallMs.ToString("0.0", CultureInfo.InvariantCulture) + " engineMs=" + r.engineMs.ToString("0.0", CultureInfo.InvariantCulture) +
                " heapDelta=" + r.heapDelta.ToString(CultureInfo.InvariantCulture) + " gc0=" + r.gc0 +
                " phases pre=" + Ms(r.preMs) + " mid=" + Ms(r.midMs) + " tail=" + Ms(r.tailMs) + " late=" + Ms(r.lateMs) + " preRender=" + Ms(r.preRenderMs) + " inRender=" + Ms(r.inRenderMs) + " postRender=" + Ms(r.postRenderMs) + " presentMs=" + Ms(r.presentMs) + " canvas=n/a" + ext + " gapMs=" + r.gapMs.ToString("0.0", CultureInfo.InvariantCulture) +
                " cpuMs=" + r.cpuMs.ToString("0.0", CultureInfo.InvariantCulture) +
                " usedMB=" + (r.usedBytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " heapSizeMB=" + (r.heapSizeBytes < 0L ? "n/a" : (r.heapSizeBytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture)) +
                " usedDelta=n/a" +
                " buckets modKB=" + AllocRecorderMode.KbText(r.modKB) + ",preKB=" + AllocRecorderMode.KbText(r.preKB) + ",midKB=" + AllocRecorderMode.KbText(r.midKB) + ",tailKB=" + AllocRecorderMode.KbText(r.tailKB) + ",otherKB=" + AllocRecorderMode.KbText(r.otherKB) +
                ",renderKB=" + AllocRecorderMode.KbText(r.renderKB) + ",preRenderKB=" + AllocRecorderMode.KbText(r.preRenderKB) + ",inRenderKB=" + AllocRecorderMode.KbText(r.inRenderKB) + ",postRenderKB=" + AllocRecorderMode.KbText(r.postRenderKB) + AllocRecorderMode.SummaryPlaceholders(AllocRecHeavy, allocRecMethodTimersReady, allocRecCameraTripleReady, allocRecHookTimersReady);
        }

        /// <summary>
        /// Negative values mean not measured and print as n/a.
        /// </summary>
        private static string Ms(float ms) { return ms < 0f ? "n/a" : ms.ToString("0.0", CultureInfo.InvariantCulture) + "ms"; }
        /// <summary>
        /// Integer division truncates, so 1536 bytes give 1 KB. -1 is passed through unchanged.
        /// </summary>
        private static long KbValue(long bytes) { return bytes >= 0L ? bytes / 1024L : -1L; }

        private void AllocRecorderFlush(string reason)
        {
            // Output happens only once. Later calls with any reason return immediately.
            if (allocRecFlushed) return;
            allocRecFlushed = true;
            // The maxima start at 0, so a flush with no records reports 0 values.
            float maxWall = 0f, maxPresentAtMaxWall = 0f; long maxHeapDelta = 0;
            for (int i = 0; i < allocRecCount; i++)
            {
                if (allocRecTop[i].wallMs > maxWall) { maxWall = allocRecTop[i].wallMs; maxPresentAtMaxWall = allocRecTop[i].presentMs; }
                if (allocRecTop[i].heapDelta > maxHeapDelta) maxHeapDelta = allocRecTop[i].heapDelta;
            }
            // The loading record takes part in the maximum wall time even though it is not in the
            // top array.
            if (allocRecLoadSet && allocRecLoad.wallMs > maxWall) { maxWall = allocRecLoad.wallMs; maxPresentAtMaxWall = allocRecLoad.presentMs; }
            if (allocRecMaxHeapSet && allocRecMaxHeap.heapDelta > maxHeapDelta) maxHeapDelta = allocRecMaxHeap.heapDelta;
            LogBoth("ALLOC-SPIKE-SUMMARY role=" + (IsClient ? "client" : "host") + " reason=" + reason +
                " loadingSpikes=" + allocRecLoading + " gameplaySpikes=" + allocRecGameplay + " stored=" + allocRecCount +
                " maxWallMs=" + maxWall.ToString("0.0", CultureInfo.InvariantCulture) + " maxHeapDelta=" + maxHeapDelta.ToString(CultureInfo.InvariantCulture) +
                " presentMsAtMaxWall=" + maxPresentAtMaxWall.ToString("0.0", CultureInfo.InvariantCulture) +
                " probeUsPerFrame=" + (allocProbeNs * 4 / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) +
                AllocRecorderMode.SummarySuffix(AllocRecHeavy));
            // An in-place selection sort by wallMs in descending order, so the worst frame is
            // logged first.
            for (int i = 0; i < allocRecCount; i++)
            {
                int best = i;
                for (int k = i + 1; k < allocRecCount; k++) if (allocRecTop[k].wallMs > allocRecTop[best].wallMs) best = k;
                AllocRec tmp = allocRecTop[i]; allocRecTop[i] = allocRecTop[best]; allocRecTop[best] = tmp;
            }
            for (int i = 0; i < allocRecCount; i++) LogBoth(AllocRecorderLine("SPIKE", allocRecTop[i]));
            // The heap-max record is printed only when its heapDelta exceeds that of the last
            // record in the sorted list.
            if (allocRecMaxHeapSet && allocRecCount > 0 && allocRecMaxHeap.heapDelta > allocRecTop[allocRecCount - 1].heapDelta)
                LogBoth(AllocRecorderLine("SPIKE-HEAPMAX", allocRecMaxHeap));
            if (allocRecLoadSet) LogBoth(AllocRecorderLine("SPIKE-LOADING", allocRecLoad));
        }

        /// <summary>
        /// Maps site numbers 1 to 4 to specific methods and returns null for any other number. The
        /// parameter types must match exactly, or the lookup returns null.
        /// </summary>
        private static MethodInfo AuthoredAudioSite(byte site)
        {
            if (site == 1) return AccessTools.Method(typeof(tk2dSpriteAnimator), "ProcessEvents", new[] { typeof(int), typeof(int), typeof(int) });
            if (site == 2) return AccessTools.Method(typeof(tk2dSpriteAnimator), "WarpClipToLocalTime", new[] { typeof(tk2dSpriteAnimationClip), typeof(float), typeof(bool) });
            if (site == 3) return AccessTools.Method(typeof(AIActor), "HandleAnimationEvent", new[] { typeof(tk2dSpriteAnimator), typeof(tk2dSpriteAnimationClip), typeof(int) });
            if (site == 4) return AccessTools.Method(typeof(AudioAnimatorListener), "HandleAnimationEvent", new[] { typeof(tk2dSpriteAnimator), typeof(tk2dSpriteAnimationClip), typeof(int) });
            return null;
        }

        private void InstallAuthoredAudioCaptureHooks(Harmony harmony)
        {
            // Every check runs before any patch, so a missing signature throws before any site is
            // patched.
            if (AuthoredAudioNativePost == null || !AuthoredAudioNativePost.IsStatic || AuthoredAudioNativePost.ReturnType != typeof(uint))
                throw new MissingMemberException("Authored audio PostEvent signature");
            for (byte site = 1; site <= 4; site++)
            {
                MethodInfo method = AuthoredAudioSite(site);
                if (method == null || method.IsStatic || method.ReturnType != typeof(void)) throw new MissingMemberException("Authored audio site " + site);
            }
            // AuthoredAudioSiteTranspiler is resolved by name on this class for each of the four
            // sites.
            for (byte site = 1; site <= 4; site++)
                harmony.Patch(AuthoredAudioSite(site), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "AuthoredAudioSiteTranspiler"));
            authoredAudioCaptureReady = true;
        }

        private void InstallAuthoredAudioGunCaptureHooks(Harmony harmony)
        {
            // A missing PostEvent does not throw here. It reports all gun capabilities as false
            // and returns.
            if (AuthoredAudioNativePost == null || !AuthoredAudioNativePost.IsStatic || AuthoredAudioNativePost.ReturnType != typeof(uint))
            {
                AuthoredAudioGunDiagnostic("gun-capture disabled: PostEvent(string,GameObject)->uint missing");
                AuthoredAudioEmitGunCapabilities(false, false, false);
                return;
            }
            MethodInfo switchMethod = AccessTools.Method(typeof(AkSoundEngine), "SetSwitch", new[] { typeof(string), typeof(string), typeof(GameObject) });
            // These lookups are only logged. Attack and CeaseAttack are not patched.
            MethodInfo attack = AuthoredAudioFindDuckMethod(typeof(Gun), "Attack", "play_state_volume_lower_01");
            MethodInfo cease = AuthoredAudioFindDuckMethod(typeof(Gun), "CeaseAttack", "stop_state_volume_lower_01");
            AuthoredAudioGunDiagnostic("duck-il Attack=" + (attack == null ? "missing" : "found") + " CeaseAttack=" + (cease == null ? "missing" : "found") + " (probe only; Attack/CeaseAttack are not patched)");
            bool switchReady = switchMethod != null && switchMethod.IsStatic;
            // The event and duck flags are set true whether or not the duck methods were found.
            // Switch capture depends on finding a static SetSwitch.
            authoredAudioGunEventReady = true;
            authoredAudioGunSwitchReady = switchReady;
            authoredAudioDuckReady = true;
            if (!switchReady) AuthoredAudioGunDiagnostic("gun-switch capture disabled: SetSwitch(string,string,GameObject) missing");
            // The PostEvent prefix is always installed here. The SetSwitch prefix is installed
            // only when switchReady is true.
            harmony.Patch(AuthoredAudioNativePost, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "AuthoredAudioGunPostPrefix"));
            if (switchReady) harmony.Patch(switchMethod, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "AuthoredAudioGunSwitchPrefix"));
            authoredAudioGunHooksReady = true;
            AuthoredAudioGunDiagnostic("gun capture hooks: postEvent=1 gun=1 switch=" + (switchReady ? 1 : 0) + " duck=1");
            AuthoredAudioEmitGunCapabilities(true, switchReady, true);
        }

        /// <summary>
        /// Returns the first declared, non-abstract method with this name for which
        /// AuthoredAudioMethodContainsString reports the literal. Inherited methods are not
        /// searched. It returns null for a null type, an empty name or no match.
        /// </summary>
        private static MethodInfo AuthoredAudioFindDuckMethod(Type type, string name, string literal)
        {
            if (type == null || string.IsNullOrEmpty(name)) return null;
            MethodInfo[] methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++) if (methods[i].Name == name && !methods[i].IsAbstract && AuthoredAudioMethodContainsString(methods[i], literal)) return methods[i];
            return null;
        }
    }
}
