/*
 * Times the parts of a combat tick against one moving mark. ProfileCombatBegin sets the mark, and
 * each following ProfileCombatMark charges the time since the previous begin or mark to one part,
 * so marks must come in the order the work happens. Per-frame costs are cleared by
 * ClearCombatProfileFrame and listed by CombatProfileFrameDetails. Window statistics are logged by
 * ReportCombatProfile and cleared by ResetCombatProfileWindow. Begin, Mark and the report do
 * nothing while profileEnabled is false.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // Combat tick parts (CombatProfilePart), timed like the ghost parts: this frame's cost per
        // part for the stall lines, and count/total/max per report window.
        private long combatProfileMarkTicks;
        /// <summary>
        /// All five arrays are indexed by the CombatProfilePart value, and CombatProfileNames needs
        /// an entry for each index, in the same order.
        /// </summary>
        private readonly double[] combatProfileFrameMs = new double[(int)CombatProfilePart.Count];
        private readonly long[] combatProfileCount = new long[(int)CombatProfilePart.Count];
        private readonly double[] combatProfileTotalMs = new double[(int)CombatProfilePart.Count];
        private readonly double[] combatProfileMaxMs = new double[(int)CombatProfilePart.Count];
        /// <summary>
        /// Time.frameCount of the frame that set the current max; a tie keeps the earlier frame.
        /// </summary>
        private readonly int[] combatProfilePeakFrame = new int[(int)CombatProfilePart.Count];

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetThreadTimes(IntPtr thread, out long created, out long exited, out long kernel, out long user);

        [DllImport("mono", EntryPoint = "mono_gc_get_heap_size")]
        private static extern long MonoGcHeapSize();

        void ProfileCombatBegin()
        {
            if (!profileEnabled) return;
            combatProfileMarkTicks = profileClock.ElapsedTicks;
        }

        /// <summary>Charges the time since the last begin or mark to the given part.</summary>
        void ProfileCombatMark(CombatProfilePart part)
        {
            if (!profileEnabled) return;
            long now = profileClock.ElapsedTicks;
            double ms = ProfileSeconds(now - combatProfileMarkTicks) * 1000.0;
            // The mark moves to now, so the next mark measures only the work done after this one.
            combatProfileMarkTicks = now;
            int i = (int)part;
            combatProfileFrameMs[i] += ms;
            combatProfileCount[i]++;
            combatProfileTotalMs[i] += ms;
            if (ms > combatProfileMaxMs[i]) { combatProfileMaxMs[i] = ms; combatProfilePeakFrame[i] = Time.frameCount; }
        }

        void ClearCombatProfileFrame()
        {
            Array.Clear(combatProfileFrameMs, 0, combatProfileFrameMs.Length);
        }

        /// <summary>This frame's parts over 0.5 ms, costliest first, in ms.</summary>
        string CombatProfileFrameDetails()
        {
            StringBuilder sb = new StringBuilder();
            bool[] used = new bool[combatProfileFrameMs.Length];
            // Selection sort: each pass takes the costliest unused part and stops at the first one
            // of 0.5 ms or less. Example: parts costing 2.0, 0.3 and 1.1 ms give the first part's
            // entry, then the third's, each as a space, the name, '=' and the value with one
            // decimal; the 0.3 ms part is left out.
            for (int n = 0; n < used.Length; n++)
            {
                int best = -1;
                for (int i = 0; i < used.Length; i++)
                    if (!used[i] && (best < 0 || combatProfileFrameMs[i] > combatProfileFrameMs[best])) best = i;
                if (best < 0 || combatProfileFrameMs[best] <= 0.5) break;
                used[best] = true;
                sb.Append(' ').Append(CombatProfileNames[best]).Append('=')
                    .Append(combatProfileFrameMs[best].ToString("0.0", CultureInfo.InvariantCulture)).Append("ms");
            }
            return sb.ToString();
        }

        void ReportCombatProfile()
        {
            if (!profileEnabled) return;
            StringBuilder sb = new StringBuilder("PROFILE   combatParts:");
            // Every part is listed, including ones never marked in this window.
            for (int i = 0; i < CombatProfileNames.Length; i++)
                sb.Append(' ').Append(CombatProfileNames[i]).Append("[n=").Append(combatProfileCount[i])
                    .Append(" total=").Append(combatProfileTotalMs[i].ToString("0.000", CultureInfo.InvariantCulture))
                    .Append("ms max=").Append(combatProfileMaxMs[i].ToString("0.000", CultureInfo.InvariantCulture))
                    .Append("ms peakFrame=").Append(combatProfilePeakFrame[i]).Append(']');
            LogBoth(sb.ToString());
        }

        void ResetCombatProfileWindow()
        {
            Array.Clear(combatProfileCount, 0, combatProfileCount.Length);
            Array.Clear(combatProfileTotalMs, 0, combatProfileTotalMs.Length);
            Array.Clear(combatProfileMaxMs, 0, combatProfileMaxMs.Length);
            Array.Clear(combatProfilePeakFrame, 0, combatProfilePeakFrame.Length);
        }
    }
}
