/*
 * Collects the plugin's profiling data and turns it into histograms, stall classifications and log
 * lines. It covers frame timing, network receive and handling cost, deferred work, process CPU and
 * gen-0 GC deltas, and per-phase main-thread time. Each frame, ProfileBeginFrame first completes
 * the frame that ProfileFrame and ProfileLateUpdate left pending, then clears the per-frame state.
 * CompleteProfileFrame classifies that frame and passes it to PerfFrame, which samples the
 * timelines and settles the frame's work budget. ProfileMark charges the time since the previous
 * mark to a named phase, so ProfileBegin must set that baseline first. Most recorders return at
 * once while profileEnabled is false, and PerfLine formats the accumulated counters for the PERF
 * report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Takes one finished frame's wall time in milliseconds and folds it into every frame-level
        /// statistic. It is called from CompleteProfileFrame after the plugin and phase accounting
        /// for that frame has been cleared, but before the next frame starts adding work.
        /// </summary>
        void PerfFrame(double frameMs)
        {
            if (!profileEnabled) return;
            // Timeline sample for the whole-run frame ring. Written before the live window resets below.
            runFrameRing[runFrameWrite] = (float)frameMs; runFrameWrite = (runFrameWrite + 1) % runFrameRing.Length; runFrameTotal++; if (frameMs > 100.0) runFramesOver100++;
            // The first call only arms the 15-second timer. After that, LogRunFrameStats fires at
            // most once per 15 seconds of unscaled time, so pausing or slowing game time does not
            // change the rhythm.
            if (runFrameNextLog <= 0f) runFrameNextLog = Time.unscaledTime + 15f;
            else if (Time.unscaledTime >= runFrameNextLog) { runFrameNextLog = Time.unscaledTime + 15f; LogRunFrameStats(); }
            // Capped per-frame series: when full it is dumped and refilled from the start.
            if (frameSeriesEnabled)
            {
                // The series buffer is allocated lazily, so nothing is spent on it until
                // frameSeriesEnabled is first seen true.
                if (frameSeries == null) frameSeries = new float[FrameSeriesCapacity];
                frameSeries[frameSeriesWrite] = (float)frameMs;
                frameSeriesWrite++;
                frameSeriesTotal++;
                // The write index wraps to zero before the dump. A buffer of FrameSeriesCapacity
                // samples is therefore written out once per fill, while frameSeriesTotal keeps
                // counting across fills.
                if (frameSeriesWrite >= FrameSeriesCapacity) { frameSeriesWrite = 0;
                    DumpFrameSeries(); }
                // Periodic dump every 15 seconds as well.
                if (frameSeriesLastDump <= 0f) frameSeriesLastDump = Time.unscaledTime;
                else if (Time.unscaledTime - frameSeriesLastDump >= 15f) { frameSeriesLastDump = Time.unscaledTime;
                    DumpFrameSeries(); }
            }
            perfFrameSamples++;
            // Frame times are binned at 1 ms resolution. Receive, deferred and plugin costs below
            // use 0.25 ms bins, so the bin width passed to PerfQuantile must match the one used
            // here.
            perfFrameHistogram[PerfBucket(frameMs, 1.0)]++;
            if (frameMs > perfFrameMaxMs) perfFrameMaxMs = frameMs;
            if (frameMs > 50.0) perfFrameOver50++;
            if (frameMs > 100.0) perfFrameOver100++;
            // Work over the 4ms budget is explained by scheduled items, by a GC, or counted as over budget.
            perfFrameWorkSamples++;
            perfFrameWorkHistogram[PerfBucket(perfFrameWorkMs, 0.25)]++;
            if (perfFrameWorkMs > perfFrameWorkMaxMs) perfFrameWorkMaxMs = perfFrameWorkMs;
            // Frame work is the sum that PerfReceive and PerfDeferredWork added this frame. Only
            // the part above 4 ms needs an explanation.
            if (perfFrameWorkMs > 4.0)
            {
                double frameResidue = perfFrameWorkMs - 4.0;
                // The 0.01 ms tolerance absorbs rounding. For example, 6.5 ms of work leaves a 2.5
                // ms residue, and scheduled items summing to 2.495 ms still count as explaining it
                // because 2.495 >= 2.49.
                if (perfFrameItemsMs >= frameResidue - 0.01)
                {
                    perfFrameExplainedOver++;
                    // The worst single item is kept only for explained frames, so
                    // perfSingleItemMaxMs shows the largest item that caused an overrun.
                    if (perfFrameWorstItemMs > perfSingleItemMaxMs) perfSingleItemMaxMs = perfFrameWorstItemMs;
                }
                else if (perfLastFrameGc0 > 0) perfFrameGcOver++;
                else { perfFrameOverBudgetFrames++; if (perfFrameWorkMs > perfFrameOverBudgetMaxMs) perfFrameOverBudgetMaxMs = perfFrameWorkMs; }
            }
            // The frame accumulators are zeroed here after use. ProfileBeginFrame also zeroes
            // them, so work recorded between the two calls still starts the next frame clean.
            if (perfFrameItems > perfFrameItemsPeak) perfFrameItemsPeak = perfFrameItems;
            perfFrameWorkMs = 0.0;
            perfFrameWorstItemMs = 0.0;
            perfFrameItemsMs = 0.0;
            perfFrameItems = 0;
            double perfNow = profileClock.Elapsed.TotalSeconds;
            // A negative perfWindowStart means no report window is open yet, so the first frame
            // opens one instead of reporting.
            if (perfWindowStart < 0) perfWindowStart = perfNow;
            // The PERF line is only produced when perfReportAlways is set and PerfReportSeconds
            // have passed on the profile stopwatch. Otherwise the statistics keep accumulating.
            if (!perfReportAlways || perfNow - perfWindowStart < PerfReportSeconds) return;
            perfWindowStart = perfNow;
            LogBoth(PerfLine("PERF"));
        }
        /// <summary>
        /// Records the cost of one receive pass. It adds that cost to the current frame's work
        /// total, which PerfFrame later checks against the 4 ms budget.
        /// </summary>
        void PerfReceive(double ms)
        {
            if (!profileEnabled) return;
            perfReceiveSamples++;
            perfReceiveHistogram[PerfBucket(ms, 0.25)]++;
            perfReceiveTotalMs += ms;
            if (ms > perfReceiveMaxMs) perfReceiveMaxMs = ms;
            perfFrameWorkMs += ms;
        }

        /// <summary>One independently scheduled item inside a frame.</summary>
        void PerfFrameItem(double ms)
        {
            // Items only count toward the frame total and the worst item. PerfFrame compares their
            // sum with the over-budget residue.
            if (!profileEnabled) return;
            perfFrameItems++;
            perfFrameItemsMs += ms;
            if (ms > perfFrameWorstItemMs) perfFrameWorstItemMs = ms;
        }

        /// <summary>
        /// Records work done outside the normal flow under a named phase. It keeps the global worst
        /// phase and per-phase counters from PerfItemClassFor.
        /// </summary>
        void PerfDeferredWork(double ms, string phase)
        {
            if (!profileEnabled) return;
            perfDeferredSamples++;
            perfDeferredHistogram[PerfBucket(ms, 0.25)]++;
            perfDeferredTotalMs += ms;
            if (ms > perfDeferredMaxMs) perfDeferredMaxMs = ms;
            if (ms > perfDeferredWorstMs) { perfDeferredWorstMs = ms; perfDeferredWorstPhase = phase; }
            PerfItemClass byPhase = PerfItemClassFor(phase);
            byPhase.samples++;
            byPhase.totalMs += ms;
            if (ms > byPhase.maxMs) byPhase.maxMs = ms;
            // One deferred piece above 4 ms cannot fit the per-frame budget by itself. It is
            // counted both as over budget and as unschedulable, and the work governor is told.
            if (ms > 4.0)
            {
                byPhase.overBudget++;
                byPhase.unschedulable++;
                workGovernor.NoteUnschedulable();
            }
            perfFrameWorkMs += ms;
            // Deferred work is also registered as a frame item, so PerfFrame can treat an overrun
            // caused by it as explained.
            PerfFrameItem(ms);
        }
        /// <summary>
        /// Measures how long a remote message waited between receipt and being applied. Both
        /// timestamps are Unity unscaled time, in seconds.
        /// </summary>
        void PerfBusinessApplied(float receivedAt, string phase)
        {
            if (!profileEnabled) return;
            double remoteAgeMs = (Time.unscaledTime - receivedAt) * 1000.0;
            // A negative age is clamped to zero so it cannot fall outside the histogram.
            if (remoteAgeMs < 0.0) remoteAgeMs = 0.0;
            perfAppliedSamples++;
            perfAppliedDelayHistogram[PerfBucket(remoteAgeMs, 1.0)]++;
            if (remoteAgeMs > perfAppliedMaxMs) perfAppliedMaxMs = remoteAgeMs;
            // A null phase is stored as an empty string, which PerfLine prints as "none".
            if (remoteAgeMs > perfAppliedWorstMs) { perfAppliedWorstMs = remoteAgeMs; perfAppliedWorstPhase = phase ?? ""; }
            // This tracks the same worst value as the line above, but PerfResetAppliedWindow
            // clears it, so the report can show both the since-start and the current-window worst.
            if (remoteAgeMs > perfAppliedWindowMaxMs) { perfAppliedWindowMaxMs = remoteAgeMs; perfAppliedWindowWorstPhase = phase ?? ""; }
        }
        // Resets the per-window worst applied delay, kept beside the since-start worst.
        internal void PerfResetAppliedWindow() { perfAppliedWindowMaxMs = 0.0; perfAppliedWindowWorstPhase = ""; }
        /// <summary>
        /// Records a latency sample for danger spawns into its own 1 ms histogram. Negative inputs
        /// are clamped to zero first.
        /// </summary>
        void PerfDangerSpawn(double ms)
        {
            if (!profileEnabled) return;
            if (ms < 0.0) ms = 0.0;
            perfDangerSpawnSamples++;
            perfDangerSpawnHistogram[PerfBucket(ms, 1.0)]++;
            if (ms > perfDangerSpawnMaxMs) perfDangerSpawnMaxMs = ms;
        }
        /// <summary>
        /// Same scheme as PerfDangerSpawn, kept in a separate histogram for the terminal event.
        /// </summary>
        void PerfDangerTerminal(double ms)
        {
            if (!profileEnabled) return;
            if (ms < 0.0) ms = 0.0;
            perfDangerTerminalSamples++;
            perfDangerTerminalHistogram[PerfBucket(ms, 1.0)]++;
            if (ms > perfDangerTerminalMaxMs) perfDangerTerminalMaxMs = ms;
        }
        /// <summary>
        /// Counts inbound packets and bytes. The counts only grow; nothing in this method resets
        /// them.
        /// </summary>
        void PerfReceiveBytes(int bytes)
        {
            if (!profileEnabled) return;
            profileInPackets++;
            profileInBytes += bytes;
        }

        void PerfRemoteProjectileSpawn()
        {
            perfFrameProjectileSpawns++;
        }

        void PerfEnemyReplicaSpawn()
        {
            perfFrameEnemySpawns++;
        }
        /// <summary>
        /// Records the plugin's main-thread time for one frame. CompleteProfileFrame passes
        /// perfFramePluginMs, which ProfileMark and ProfileLateUpdate build up.
        /// </summary>
        void PerfPlugin(double ms)
        {
            if (!profileEnabled) return;
            perfPluginSamples++;
            perfPluginHistogram[PerfBucket(ms, 0.25)]++;
            if (ms > perfPluginMaxMs) perfPluginMaxMs = ms;
        }

        /// <summary>
        /// Drops the CPU baseline and the last frame's CPU and GC values. The next PerfCpu call
        /// then only takes a new baseline instead of reporting a delta that spans skipped frames.
        /// </summary>
        void ResetPerfCpuSample()
        {
            perfCpuBaselineValid = false;
            perfLastFrameCpuValid = false;
            perfLastFrameCpuMs = 0.0;
            perfLastFrameGc0 = 0;
        }

        string PerfCpuLabel()
        {
            // Stall log lines print "unknown" when the last PerfCpu call produced no valid delta,
            // for example right after a baseline reset.
            if (!perfLastFrameCpuValid) return "unknown";
            return perfLastFrameCpuMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "ms";
        }

        /// <summary>
        /// Samples the process's total CPU time and the gen-0 collection count, and stores the
        /// change since the previous call as this frame's CPU cost and GC count. Sampling only
        /// happens with both profileEnabled and perfReportAlways.
        /// </summary>
        void PerfCpu(double frameMs)
        {
            // The per-frame outputs are cleared first, so every early return below leaves the
            // frame marked as having no valid CPU sample.
            perfLastFrameCpuValid = false;
            perfLastFrameCpuMs = 0.0;
            perfLastFrameGc0 = 0;
            if (!profileEnabled || !perfReportAlways) { perfCpuBaselineValid = false; return; }
            TimeSpan cpu;
            int gc0;
            try
            {
                if (perfProcess == null) perfProcess = Process.GetCurrentProcess();
                cpu = perfProcess.TotalProcessorTime;
                gc0 = GC.CollectionCount(0);
            }
            catch (Exception) { perfProcess = null; ResetPerfCpuSample(); return; }
            // The first call after a reset only stores the baseline. A delta needs two readings,
            // so one frame after each reset has no CPU value.
            if (!perfCpuBaselineValid) { perfLastCpu = cpu; perfLastGc0 = gc0; perfCpuBaselineValid = true; return; }
            double cpuMs = (cpu - perfLastCpu).TotalMilliseconds;
            int gcDelta = gc0 - perfLastGc0;
            perfLastCpu = cpu; perfLastGc0 = gc0;
            // The baseline still advances on a negative delta, so one bad reading is skipped
            // without affecting the next frame.
            if (cpuMs < 0.0 || gcDelta < 0) return;
            perfLastFrameCpuValid = true;
            perfCpuSamples++;
            perfCpuHistogram[PerfBucket(cpuMs, 1.0)]++;
            if (cpuMs > perfCpuMaxMs) perfCpuMaxMs = cpuMs;
            perfLastFrameGc0 = gcDelta;
            perfLastFrameCpuMs = cpuMs;
            perfGc0Total += gcDelta;
        }

        /// <summary>
        /// Records the delay from a datagram's arrival to the end of its handling, as computed by
        /// ProfileDatagram.
        /// </summary>
        void PerfDelay(double ms)
        {
            if (!profileEnabled) return;
            perfDelaySamples++;
            perfDelayHistogram[PerfBucket(ms, 1.0)]++;
            if (ms > perfDelayMaxMs) perfDelayMaxMs = ms;
        }
        /// <summary>
        /// Returns up to count phases of the current frame, ordered from most to least time, as "
        /// name=1.2ms" pairs for stall logs. Phase values are stored in seconds.
        /// </summary>
        string TopFramePhases(int count)
        {
            List<KeyValuePair<string, double>> rows = new List<KeyValuePair<string, double>>(profileFramePhases);
            rows.Sort(delegate (KeyValuePair<string, double> left, KeyValuePair<string, double> right) { return right.Value.CompareTo(left.Value); });
            StringBuilder result = new StringBuilder();
            // Phases under 0.0005 s (0.5 ms) are left out, so the result can hold fewer than count
            // entries or be empty.
            for (int i = 0; i < Math.Min(count, rows.Count); i++)
                if (rows[i].Value > 0.0005) result.Append(' ').Append(rows[i].Key).Append('=').Append((rows[i].Value * 1000.0).ToString("0.0")).Append("ms");
            return result.ToString();
        }

        /// <summary>Median frame cost, read from the frame histogram.</summary>
        double PerfFrameMedian()
        {
            return PerfQuantile(perfFrameHistogram, 1.0, perfFrameSamples, 0.5);
        }

        /// <summary>
        /// Returns how many invalid packets of a message type were seen, or 0 when that type never
        /// failed.
        /// </summary>
        internal long PerfInvalidCount(byte type)
        {
            long count; return profileRecvInvalid.TryGetValue(type, out count) ? count : 0L;
        }

        /// <summary>
        /// Builds one report line from the accumulated counters. Each quantile is read with the
        /// same bin width its histogram was filled with, and the line ends with the mesh send
        /// counters and the work governor's line.
        /// </summary>
        string PerfLine(string tag)
        {
            double frameP50 = PerfQuantile(perfFrameHistogram, 1.0, perfFrameSamples, 0.50);
            double frameP95 = PerfQuantile(perfFrameHistogram, 1.0, perfFrameSamples, 0.95);
            double frameP99 = PerfQuantile(perfFrameHistogram, 1.0, perfFrameSamples, 0.99);
            double rxP50 = PerfQuantile(perfReceiveHistogram, 0.25, perfReceiveSamples, 0.50);
            double rxP95 = PerfQuantile(perfReceiveHistogram, 0.25, perfReceiveSamples, 0.95);
            double rxP99 = PerfQuantile(perfReceiveHistogram, 0.25, perfReceiveSamples, 0.99);
            double delayP50 = PerfQuantile(perfDelayHistogram, 1.0, perfDelaySamples, 0.50);
            double delayP95 = PerfQuantile(perfDelayHistogram, 1.0, perfDelaySamples, 0.95);
            double delayP99 = PerfQuantile(perfDelayHistogram, 1.0, perfDelaySamples, 0.99);
            StringBuilder result = new StringBuilder();
            result.Append(tag)
                .Append(" frames=").Append(perfFrameSamples)
                .Append(" frameP50=").Append(frameP50.ToString("0.0"))
                .Append(" frameP95=").Append(frameP95.ToString("0.0"))
                .Append(" frameP99=").Append(frameP99.ToString("0.0"))
                .Append(" frameMax=").Append(perfFrameMaxMs.ToString("0.0"))
                .Append(" stalls50=").Append(perfFrameOver50)
                .Append(" stalls100=").Append(perfFrameOver100)
                .Append(" | rx p50=").Append(rxP50.ToString("0.00"))
                .Append(" p95=").Append(rxP95.ToString("0.00"))
                .Append(" p99=").Append(rxP99.ToString("0.00"))
                .Append(" avg=").Append(perfReceiveSamples > 0 ? (perfReceiveTotalMs / perfReceiveSamples).ToString("0.00") : "0.00")
                .Append(" max=").Append(perfReceiveMaxMs.ToString("0.00"))
                .Append(" | delay p50=").Append(delayP50.ToString("0.0"))
                .Append(" p95=").Append(delayP95.ToString("0.0"))
                .Append(" p99=").Append(delayP99.ToString("0.0"))
                .Append(" max=").Append(perfDelayMaxMs.ToString("0.0"))
                .Append(" | plugin p50=").Append(PerfQuantile(perfPluginHistogram, 0.25, perfPluginSamples, 0.50).ToString("0.00"))
                .Append(" p95=").Append(PerfQuantile(perfPluginHistogram, 0.25, perfPluginSamples, 0.95).ToString("0.00"))
                .Append(" p99=").Append(PerfQuantile(perfPluginHistogram, 0.25, perfPluginSamples, 0.99).ToString("0.00"))
                .Append(" max=").Append(perfPluginMaxMs.ToString("0.00"))
                .Append(" netStalls=").Append(perfStallsAttributed)
                .Append(" | processCpuMs p50=").Append(PerfQuantile(perfCpuHistogram, 1.0, perfCpuSamples, 0.50).ToString("0.0"))
                .Append(" p95=").Append(PerfQuantile(perfCpuHistogram, 1.0, perfCpuSamples, 0.95).ToString("0.0"))
                .Append(" max=").Append(perfCpuMaxMs.ToString("0.0"))
                .Append(" descheduled=").Append(perfDescheduledStalls)
                .Append(" gc0=").Append(perfGc0Total)
                .Append(" gcStalls=").Append(perfGcStalls)
                .Append(" otherStalls=").Append(perfStallsOther);
            // This expresses the delay p95 in frames. For example, a 33 ms delay p95 with a 16.7
            // ms median frame gives 1.98, and the ratio is left out while the median is zero.
            if (frameP50 > 0.0) result.Append(" delayP95Frames=").Append((delayP95 / frameP50).ToString("0.00"));
            result.Append(" appliedMaxPhase=").Append(perfAppliedWorstPhase.Length == 0 ? "none" : perfAppliedWorstPhase)
                  .Append("@").Append(perfAppliedWorstMs.ToString("0.0"));
            // The window-scoped sibling of the since-start worst above.
            result.Append(" appliedWindowMaxPhase=").Append(perfAppliedWindowWorstPhase.Length == 0 ? "none" : perfAppliedWindowWorstPhase)
                  .Append("@").Append(perfAppliedWindowMaxMs.ToString("0.0"));
            result.Append(" itemClasses=").Append(perfItemClasses.Count)
                .Append(" items=").Append(PerfItemClassSamplesTotal())
                .Append(" itemOver=").Append(PerfItemClassOverBudgetTotal())
                .Append(" itemWorst=").Append(PerfItemWorstClassName().Length == 0 ? "none" : PerfItemWorstClassName())
                .Append("@").Append(PerfItemClassMaxMs(PerfItemWorstClassName()).ToString("0.00"))
                .Append(" itemOverflow=").Append(perfItemClassOverflow);
            // Each item class is written as samples/maxMs/overBudget.
            foreach (KeyValuePair<string, PerfItemClass> kv in perfItemClasses)
                result.Append(" item.").Append(kv.Key).Append('=').Append(kv.Value.samples).Append('/').Append(kv.Value.maxMs.ToString("0.00")).Append('/').Append(kv.Value.overBudget);
            result.Append(" | mesh local=").Append(localPlayerMeshes.Count).Append(" bytes=").Append(playerMeshBytesSent).Append(" skipped=").Append(meshSkippedUnchanged).Append(" superseded=").Append(meshSupersededFrames)
                .Append(" chunks=").Append(meshChunksSent).Append(" deferrals=").Append(meshBudgetDeferrals).Append(" windowRejects=").Append(meshWindowRejects).Append(" queuedFrames=").Append(meshQueuedFrames).Append(" queuedBytes=").Append(meshQueuedSendBytes)
                .Append(" sendMsMax=").Append(meshFrameSendMsMax).Append(" overWindow=").Append(meshFramesOverWindow)
                .Append(" dirtyMsMax=").Append(meshDirtyLatencyMsMax).Append(" frameBytesMax=").Append(meshFrameBytesMax).Append(" tickBytesMax=").Append(meshTickBytesMax)
                .Append(" tickFramesMax=").Append(meshTickFramesMax).Append(" budgetBytes=").Append(MeshSendBytesPerTick).Append(" budgetFrames=").Append(8);
            result.Append(" | ").Append(workGovernor.ReportLine());
            return result.ToString();
        }
        /// <summary>
        /// Returns a start timestamp in stopwatch ticks for ProfileGhostPart. The value is 0 while
        /// profiling is off, and ProfileGhostPart ignores it then.
        /// </summary>
        long ProfileGhostBegin()
        {
            if (!profileEnabled) return 0L;
            return profileClock.ElapsedTicks;
        }
        /// <summary>
        /// Charges the time since startTicks to ghost part index part. Along with the count and
        /// total, it keeps the largest single cost and the Unity frame number where it happened.
        /// </summary>
        void ProfileGhostPart(int part, long startTicks)
        {
            if (!profileEnabled) return;
            double ms = ProfileSeconds(profileClock.ElapsedTicks - startTicks) * 1000.0;
            ghostProfileCount[part]++;
            ghostProfileTotalMs[part] += ms;
            if (ms > ghostProfileMaxMs[part]) { ghostProfileMaxMs[part] = ms; ghostProfilePeakFrame[part] = Time.frameCount; }
        }
        /// <summary>
        /// Writes one line with every ghost part's count, total, max and peak frame. Invariant
        /// culture keeps the decimal separator fixed.
        /// </summary>
        void ReportGhostProfile()
        {
            if (!profileEnabled) return;
            StringBuilder sb = new StringBuilder("PROFILE   ghostParts:");
            for (int i = 0; i < GhostProfileNames.Length; i++)
                sb.Append(' ').Append(GhostProfileNames[i]).Append("[n=").Append(ghostProfileCount[i])
                    .Append(" total=").Append(ghostProfileTotalMs[i].ToString("0.000", CultureInfo.InvariantCulture))
                    .Append("ms max=").Append(ghostProfileMaxMs[i].ToString("0.000", CultureInfo.InvariantCulture))
                    .Append("ms peakFrame=").Append(ghostProfilePeakFrame[i]).Append(']');
            LogBoth(sb.ToString());
        }
        /// <summary>
        /// Converts stopwatch ticks to seconds using the stopwatch's own tick rate, which differs
        /// between machines.
        /// </summary>
        double ProfileSeconds(long ticks) { return (double)ticks / Stopwatch.Frequency; }
        /// <summary>
        /// Sets the baseline that the next ProfileMark measures from.
        /// </summary>
        void ProfileBegin()
        {
            // Always maintained, even when profiling is off.
            profileMarkTicks = profileClock.ElapsedTicks;
        }

        /// <summary>
        /// Starts a new frame. A pending frame is completed first, because CompleteProfileFrame
        /// reads the phase, plugin and spawn totals that are cleared just below.
        /// </summary>
        void ProfileBeginFrame(float unscaledDeltaSeconds)
        {
            profileRealFrameMs = unscaledDeltaSeconds * 1000.0;
            // With profiling off, the CPU baseline is dropped so that turning profiling on later
            // does not produce one huge CPU delta.
            if (!profileEnabled) { ResetPerfCpuSample(); }
            else if (profileFramePending) CompleteProfileFrame(profilePendingSeconds);
            else { ResetPerfCpuSample(); PerfCpu(0.0); }
            profileFramePending = false; perfFramePluginMs = 0.0; profileFramePhases.Clear();
            perfFrameWorkMs = 0.0; perfFrameWorstItemMs = 0.0; perfFrameItemsMs = 0.0; perfFrameItems = 0;
            perfFrameProjectileSpawns = 0; perfFrameEnemySpawns = 0;
            ClearCombatProfileFrame();
        }
        /// <summary>
        /// Charges the time since the previous mark to phase and moves the mark forward.
        /// Consecutive marks therefore divide the frame into phases without gaps or overlap.
        /// </summary>
        void ProfileMark(string phase)
        {
            // Timing state must advance for all callers, even though accounting is gated.
            long nowTicks = profileClock.ElapsedTicks;
            double ms = ProfileSeconds(nowTicks - (long)profileMarkTicks);
            profileMarkTicks = nowTicks;
            if (!profileEnabled) return;
            // A phase seen for the first time starts from 0 because TryGetValue leaves v at its
            // default. profileTotals keeps seconds across the report window, and
            // profileFramePhases keeps seconds for the current frame only.
            double v; profileTotals.TryGetValue(phase, out v); profileTotals[phase] = v + ms;
            double frameValue; profileFramePhases.TryGetValue(phase, out frameValue); profileFramePhases[phase] = frameValue + ms;
            // Phase time is kept in seconds, but perfFramePluginMs is in milliseconds, hence the
            // factor 1000.
            perfFramePluginMs += ms * 1000.0;
        }
        /// <summary>
        /// Records one handled datagram. Handler time runs from startTicks to now, queue delay runs
        /// from receivedTicks to now, and the counts, bytes and handler ticks are summed per inner
        /// message type.
        /// </summary>
        void ProfileDatagram(byte[] data, int offset, int count, long startTicks, long receivedTicks)
        {
            if (!profileEnabled) return;
            byte type = InnerMessageType(data, offset, count);
            long end = profileClock.ElapsedTicks;
            long handlerTicks = end - startTicks;
            PerfDelay(ProfileSeconds(end - receivedTicks) * 1000.0);
            Bump(profileRecvCount, type, 1); Bump(profileRecvBytes, type, count); Bump(profileHandlerTicks, type, handlerTicks);
            // A type with no recorded maximum takes the current value.
            long oldMax; if (!profileHandlerMaxTicks.TryGetValue(type, out oldMax) || handlerTicks > oldMax) profileHandlerMaxTicks[type] = handlerTicks;
            profileRecvTotal++;
        }
        /// <summary>
        /// Adds one coalesced child message's handling ticks to the per-type count, total and
        /// maximum in profileCoalescedChildren.
        /// </summary>
        void ProfileCoalescedChild(byte type, long ticks)
        {
            profileCoalescedChildren[type].count++;
            profileCoalescedChildren[type].totalTicks += ticks;
            if (ticks > profileCoalescedChildren[type].maxTicks)
                profileCoalescedChildren[type].maxTicks = ticks;
        }
        void ProfileInvalidPacket(byte type)
        {
            if (!profileEnabled) return;
            profileRecvInvalidTotal++;
            Bump(profileRecvInvalid, type, 1);
        }
        void ProfileEntityRecords(int count) { if (profileEnabled) profileEntityRecords += count; }
        /// <summary>
        /// Records a kernel receive-queue depth. Depth is bucketed in steps of 16 bytes into 16
        /// buckets, so 37 lands in bucket 2 and anything from 240 upward lands in bucket 15.
        /// </summary>
        void ProfileKernelPendingBytes(int depth)
        {
            if (!profileEnabled) return;
            profileQueueSamples++; profileQueueDepthTotal += depth;
            if (depth > profileQueueDepthMax) profileQueueDepthMax = depth;
            int bucket = depth / 16; if (bucket >= 16) bucket = 15; profileQueueHistogram[bucket]++;
        }
        void ProfileMergedSample() { if (profileEnabled) profileMerged++; }
        void ProfileStaleSample(long count) { if (profileEnabled) profileStaleSamples += count; }
        void ProfileSend(int bytes) { if (!profileEnabled) return; profileSends++; profileSendBytes += bytes; }
        void ProfileSpawn() { if (profileEnabled) profileSpawns++; }
        void ProfileLookup() { if (profileEnabled) profileLookups++; }
        void ProfileLog() { if (profileEnabled) profileLogs++; }
        void ProfileRetry() { if (profileEnabled) profileRetries++; }
        void ProfileDeferred() { if (profileEnabled) profileDeferred++; }
        /// <summary>
        /// Estimates a queue-depth quantile from the 16-byte buckets. The result is the lower edge
        /// of the first bucket whose running count reaches the target.
        /// </summary>
        int ProfileQueueQuantile(double quantile)
        {
            if (profileQueueSamples <= 0) return 0;
            // For example, 100 samples at quantile 0.95 give a target of 95. If 95 samples fall in
            // buckets 0 to 2, the result is 32.
            long target = (long)(profileQueueSamples * quantile), running = 0;
            for (int i = 0; i < 16; i++) { running += profileQueueHistogram[i]; if (running >= target) return i * 16; }
            // This return is the fallback when the running total never reaches the target. It
            // reports the recorded maximum depth instead of a bucket edge.
            return profileQueueDepthMax <= 0 ? 0 : (int)profileQueueDepthMax;
        }
        /// <summary>
        /// Marks the Update part of a frame as pending, with its measured seconds, so the next
        /// ProfileBeginFrame can complete it after LateUpdate has added its share.
        /// </summary>
        void ProfileFrame(double frameSeconds)
        {
            profileFramePending = profileEnabled; if (!profileEnabled) { ResetPerfCpuSample(); return; }
            profilePendingSeconds = frameSeconds; profileFrameLoading = false;
            // Frames spent loading a level are classified separately.
            try { GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
                // GameManager access is wrapped in try/catch, so a failure there leaves the frame
                // treated as not loading instead of stopping the profiler.
                profileFrameLoading = gm != null && gm.IsLoadingLevel; }
            catch (Exception) { }
        }
        void ProfileLateUpdate(long startTicks)
        {
            // Late frame work is accounted for display but does not consume the independent frame id.
            if (!profileEnabled || !profileFramePending) return;
            // Late time is added to the "late" phase, the plugin total and the pending frame
            // seconds. ProfileBeginFrame then completes the frame with Update and LateUpdate time
            // combined.
            double lateSeconds = ProfileSeconds(profileClock.ElapsedTicks - startTicks);
            double old; profileTotals.TryGetValue("late", out old); profileTotals["late"] = old + lateSeconds;
            double frameLate; profileFramePhases.TryGetValue("late", out frameLate); profileFramePhases["late"] = frameLate + lateSeconds;
            perfFramePluginMs += lateSeconds * 1000.0;
            profilePendingSeconds += lateSeconds;
            try { GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
                // The |= keeps the frame marked as loading if either Update or LateUpdate saw a
                // level load.
                profileFrameLoading |= gm != null && gm.IsLoadingLevel; }
            catch (Exception) { }
        }
        /// <summary>
        /// Classifies and records one completed frame, and every 10 seconds emits the window
        /// reports and resets the window.
        /// </summary>
        void CompleteProfileFrame(double frameSeconds)
        {
            if (!profileEnabled) { ResetPerfCpuSample(); return; }
            double now;
            // If the stopwatch cannot be read, profiling is switched off for good, not just for
            // this frame.
            try { now = profileClock.Elapsed.TotalSeconds; } catch (Exception) { profileEnabled = false; return; }
            if (profileWindowStart < 0) profileWindowStart = now;
            // The frame id advances for loading frames too, so loadingBeginFrame and
            // loadingEndFrame refer to the same numbering as the rest of the profile.
            perfFrameId++;
            double ms = frameSeconds * 1000.0;
            // Prefer the real inter-frame gap over the Update+LateUpdate accounting.
            double wall = profileRealFrameMs > 0.0 ? profileRealFrameMs : ms;

            bool frameLoading = profileFrameLoading;
            if (frameLoading)
            {
                // Reset the CPU baseline but discard this sample; loading frames are tallied on their own.
                ResetPerfCpuSample();
                // This reset-then-call leaves a new baseline, so the first normal frame after
                // loading measures CPU only from here.
                PerfCpu(0.0);
                // A loading span opens on its first loading frame. loadingPhases counts how many
                // separate spans have started, and loadingSpanMs keeps adding across all of them.
                if (!loadingActive) { loadingActive = true; loadingBeginFrame = perfFrameId; loadingEndFrame = 0; loadingPhases++; }
                loadingSpanMs += wall;
                profileLoadFrames++; profileLoadMs += wall;
                perfFramePluginMs = 0.0;
                profileFramePhases.Clear();
                // Loading frames return before PerfFrame and the window logic. They never reach
                // the frame histograms, stall counters or profileFrames.
                return;
            }
            // The first normal frame after a loading span closes it and logs the end frame, span
            // count and accumulated span time.
            if (loadingActive) { loadingActive = false; loadingEndFrame = perfFrameId;
                LogBoth("PROFILE load end frame=" + loadingEndFrame + " phases=" + loadingPhases + " spanMs=" + loadingSpanMs.ToString("0")); }

            // PerfCpu must run before the stall checks below, because they read the GC count and
            // CPU time it sets for this frame.
            PerfCpu(wall);
            PerfPlugin(perfFramePluginMs);
            // Frames over 50 ms are classified in a fixed order: GC first, then descheduling, then
            // plugin, then other. For example, an 80 ms frame with no collection and 15 ms of CPU
            // is counted as descheduled, since 15 < 20, even if the plugin ran 45 ms.
            if (wall > 50.0)
            {
                if (perfLastFrameGc0 > 0)
                {
                    // A gen-0 collection ran during this frame.
                    perfGcStalls++;
                    if (perfFramePluginMs > wall * 0.5) perfGcWithWorkStalls++;
                }
                else if (perfLastFrameCpuValid && perfLastFrameCpuMs < wall * 0.25)
                {
                    // Process CPU time covers only a small fraction of the wall-clock gap: the process was not running.
                    perfDescheduledStalls++;
                }
                else if (perfFramePluginMs > wall * 0.5)
                {
                    // The plugin held the main thread for over half of this frame.
                    perfStallsAttributed++;
                    // The stall log is limited to one line per 0.2 s of unscaled time. The counter
                    // above still counts every stall.
                    if (Time.unscaledTime - perfStallLogAt > 0.2f)
                    { perfStallLogAt = Time.unscaledTime;
                        LogBoth("STALL-OURS frame=" + wall.ToString("0") + "ms plugin=" +
                            perfFramePluginMs.ToString("0.0") + "ms cpu=" + PerfCpuLabel() + " phases:" + TopFramePhases(4) +
                            " combatParts:" + CombatProfileFrameDetails()); }
                }
                else perfStallsOther++;
            }
            else if (perfFramePluginMs > 8.0)
            {
                // A plugin burst inside a frame that still closed under the stall threshold.
                if (Time.unscaledTime - perfBurstLogAt > ((verboseLogs || perfReportAlways) ? 1f : 10f))
                { perfBurstLogAt = Time.unscaledTime;
                    LogBoth("BURST-PLUGIN frame=" + wall.ToString("0.0") + "ms plugin=" +
                        perfFramePluginMs.ToString("0.0") + "ms cpu=" + PerfCpuLabel() + " phases:" + TopFramePhases(4) +
                        " combatParts:" + CombatProfileFrameDetails());
                }
            }
            // Per-frame spawn peaks.
            if (perfFrameProjectileSpawns > perfSpawnPeakPerFrame) perfSpawnPeakPerFrame = perfFrameProjectileSpawns;
            // Spawn counts are compared per frame against their peaks and then zeroed, so the
            // peaks describe the busiest single frame.
            if (perfFrameEnemySpawns > perfEnemySpawnPeakPerFrame) perfEnemySpawnPeakPerFrame = perfFrameEnemySpawns;
            perfFrameProjectileSpawns = 0; perfFrameEnemySpawns = 0;
            perfFramePluginMs = 0.0; profileFramePhases.Clear();
            // PerfFrame receives the real inter-frame gap and runs after the plugin total and
            // phases are cleared.
            PerfFrame(wall);
            if (wall > profileFrameMaxMs) profileFrameMaxMs = wall;
            profileFrames++; double elapsed = now - profileWindowStart;
            // Reports run once at least 10 seconds of stopwatch time have passed since the window
            // opened. Before that the frame just adds to the counters.
            if (elapsed < 10.0) return; profileWindowStart = now;
            // The detailed Report is written only when some frame in the window exceeded 22 ms.
            // The tick sections and Reset run for every window.
            if (profileFrames > 0 && profileFrameMaxMs > 22.0) Report(elapsed);
            ReportWorldTickSection(elapsed);
            ReportTickSections(elapsed); Reset();
        }
    }
}
