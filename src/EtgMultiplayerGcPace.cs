using System;
using System.Globalization;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Forces a full collection only when the heap has grown enough and a pause would go unnoticed;
    /// otherwise it only probes and counts.
    /// </summary>
    internal static class EtgMultiplayerGcPace
    {
        // === TUNING ===
        // Heap must grow by this much past the post-collection floor before a probe fires.
        internal const long MinGrownBytes = 40L << 20; // 40 MB

        // Seconds between cheap GetTotalMemory probes. No collection here.
        internal const float ProbeIntervalSeconds = 0.2f;

        // Minimum seconds between forced collections (rate limit).
        internal const float CooldownSeconds = 1.5f;

        // Only the first N collections are logged; later ones are silent and
        // counted, so a long session cannot fill the log.
        internal const int LogBudget = 240;
        /// <summary>
        /// Heap size after the last forced collection, or at the first Tick; growth is measured
        /// from here.
        /// </summary>
        internal static long Baseline;

        internal static bool Ready;

        internal static float NextProbeAt;
        /// <summary>
        /// Starts far in the past so the cooldown never blocks the first eligible collection.
        /// </summary>
        internal static float LastCollectAt = -1000f;
        internal static int Logs;
        internal static int Collects;
        internal static long TotalFreed;
        internal static int Missed;
        internal static float TotalPauseMs;
        internal static string LastTrigger = "none";

        // Clears all pacing state so the counters describe the current session.
        internal static void Reset()
        {
            Baseline = 0L;
            Ready = false;
            NextProbeAt = 0f;
            LastCollectAt = -1000f;
            Logs = 0;
            Collects = 0;
            TotalFreed = 0L;
            Missed = 0;
            TotalPauseMs = 0f;
            LastTrigger = "none";
        }

        // Names the moment in which a collection pause goes unnoticed: a boss
        // intro, a level load, or a near-zero timeScale. Null when none applies.
        internal static string SafeWindow()
        {
            if (GameManager.IsBossIntro) return "boss-intro";
            GameManager gm = GameManager.Instance;
            if (gm == null) return null;
            if (gm.IsLoadingLevel) return "loading";
            // Checks for near-zero as well as zero, so a heavily slowed game also counts as
            // frozen.
            if (Time.timeScale <= 0.05f) return "frozen";
            return null;
        }

        // Returns true when it collected.
        internal static bool Tick(Action<string> log)
        {
            // realtimeSinceStartup ignores timeScale, so probing keeps its pace while the game is
            // frozen.
            float now = Time.realtimeSinceStartup;
            if (!Ready)
            {
                // The first call only records the baseline.
                Baseline = GC.GetTotalMemory(false);
                Ready = true;
                NextProbeAt = now + ProbeIntervalSeconds;
                return false;
            }
            if (now < NextProbeAt) return false;
            // The next probe is scheduled before any early return, so every path waits the full
            // probe interval.
            NextProbeAt = now + ProbeIntervalSeconds;
            long total = GC.GetTotalMemory(false);
            long grown = total - Baseline;
            // The heap shrank without us, so the lower value becomes the floor; otherwise later
            // growth would be under-counted.
            if (grown < 0L) { Baseline = total; return false; }
            if (grown < MinGrownBytes) return false;
            string window = SafeWindow();
            // The heap is over the threshold but no pause would be hidden, so collection waits for
            // a later probe in a safe window.
            if (window == null) { Missed++; return false; }
            if (now - LastCollectAt < CooldownSeconds) return false;
            int col0 = GC.CollectionCount(0);
            long before = total;
            float pauseStart = Time.realtimeSinceStartup;
            GC.Collect();
            float pauseMs = (Time.realtimeSinceStartup - pauseStart) * 1000f;
            long after = GC.GetTotalMemory(false);
            // The difference in gen-0 counts across the call, which includes the forced collection
            // itself.
            int didCollect = GC.CollectionCount(0) - col0;
            Baseline = after;
            LastCollectAt = now;
            Collects++;
            TotalFreed += before - after;
            TotalPauseMs += pauseMs;
            LastTrigger = window;
            if (Logs < LogBudget && log != null)
            {
                Logs++;
                // ">> 20" truncates bytes to whole MB, so 41,943,040 bytes logs as 40MB.
                log("GC-PACE trigger=" + window
                    + " before=" + (before >> 20) + "MB"
                    + " after=" + (after >> 20) + "MB"
                    + " freed=" + ((before - after) >> 20) + "MB"
                    + " collections=" + didCollect
                    + " ms=" + pauseMs.ToString("0.0", CultureInfo.InvariantCulture)
                    + " missed=" + Missed
                    + (Logs >= LogBudget ? " (log budget reached)" : ""));
            }
            return true;
        }
    }
}
