/*
 * Turns the ETGM_RECORDER_MODE setting into a light or heavy diagnostics mode and formats the text
 * that reports it. ParseValue yields a Parsed record, and BuildReceipt combines it with the
 * caller's InstallCounts into a single ALLOC-RECORDER log line. The remaining helpers produce
 * per-field and summary fragments. These read "disabled" in light mode and "n/a" where a
 * heavy-mode source is unavailable. Numbers are printed with the invariant culture, so the output
 * does not vary by locale.
 */
using System;
using System.Globalization;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    internal static class AllocRecorderMode
    {
        internal const string EnvName = "ETGM_RECORDER_MODE";
        internal const string Light = "light";
        internal const string Heavy = "heavy";
        internal const string Disabled = "disabled";
        internal const string NotAvailable = "n/a";

        internal struct Parsed
        {
            public bool Heavy;
            public string ModeName;
            public string Source;
            public bool UnknownValue;
            public string RawValue;
        }

        /// <summary>
        /// Each Available flag decides whether its matching count is printed or replaced by "n/a"
        /// in heavy mode; FrameProbes and LateProbes are always printed as numbers.
        /// </summary>
        internal struct InstallCounts
        {
            public int FrameProbes;
            public int LateProbes;
            public bool CameraRenderAvailable;
            public int CameraRender;
            public bool MethodTimersAvailable;
            public int MethodTimers;
            public int MethodTimersFailed;
            public bool HookTimersAvailable;
            public int HookTimers;
            public bool CameraTripleAvailable;
            public int CameraTriple;
            public bool BeforeRenderAvailable;
            public int BeforeRender;
            public int Stopwatches;
            public int StopwatchesAttempted;
            public bool GapRingAvailable;
        }

        /// <summary>
        /// Null or whitespace input keeps the source "default". Any other value becomes source
        /// "env", with its trimmed text kept as RawValue. Only "heavy", in any letter case, selects
        /// heavy mode. An unrecognized value such as "full" falls back to light with UnknownValue
        /// set, while "LIGHT" gives light without that flag.
        /// </summary>
        internal static Parsed ParseValue(string raw)
        {
            Parsed parsed = new Parsed();
            parsed.ModeName = Light;
            parsed.Source = "default";
            parsed.Heavy = false;
            parsed.UnknownValue = false;
            parsed.RawValue = null;
            if (raw == null) return parsed;
            string trimmed = raw.Trim();
            if (trimmed.Length == 0) return parsed;
            parsed.Source = "env";
            parsed.RawValue = trimmed;
            if (string.Equals(trimmed, Heavy, StringComparison.OrdinalIgnoreCase))
            {
                parsed.Heavy = true;
                parsed.ModeName = Heavy;
                return parsed;
            }
            if (!string.Equals(trimmed, Light, StringComparison.OrdinalIgnoreCase))
                parsed.UnknownValue = true;
            return parsed;
        }

        internal static string BuildReceipt(string role, Parsed parsed, InstallCounts counts)
        {
            string cameraRender = counts.CameraRenderAvailable
                ? counts.CameraRender.ToString(CultureInfo.InvariantCulture)
                : NotAvailable;
            StringBuilder sb = new StringBuilder(220);
            sb.Append("ALLOC-RECORDER role=").Append(string.IsNullOrEmpty(role) ? "-" : role);
            // The printed mode follows the Heavy flag, not ModeName.
            sb.Append(" mode=").Append(parsed.Heavy ? Heavy : Light);
            sb.Append(" source=").Append(string.IsNullOrEmpty(parsed.Source) ? "default" : parsed.Source);
            if (parsed.Source == "env" && parsed.RawValue != null)
                sb.Append(" raw=").Append(parsed.RawValue);
            sb.Append(parsed.Heavy ? " heavy=enabled" : " heavy=disabled");
            sb.Append(" frameProbes=").Append(counts.FrameProbes.ToString(CultureInfo.InvariantCulture));
            sb.Append(" lateProbe=").Append(counts.LateProbes.ToString(CultureInfo.InvariantCulture));
            sb.Append(" cameraRender=").Append(cameraRender);
            if (parsed.Heavy)
            {
                sb.Append(" methodTimers=").Append(CountText(counts.MethodTimersAvailable, counts.MethodTimers));
                sb.Append(" methodTimersFailed=").Append(CountText(counts.MethodTimersAvailable, counts.MethodTimersFailed));
                sb.Append(" hookTimers=").Append(CountText(counts.HookTimersAvailable, counts.HookTimers));
                sb.Append(" cameraTriple=").Append(CountText(counts.CameraTripleAvailable, counts.CameraTriple));
                sb.Append(" beforeRender=").Append(CountText(counts.BeforeRenderAvailable, counts.BeforeRender));
                // The installed count is capped at the attempted count when any were attempted, so
                // 5 installed of 3 attempted prints "3/3" while 2 of 3 prints "2/3".
                sb.Append(" stopwatches=")
                    .Append(counts.StopwatchesAttempted > 0 && counts.Stopwatches > counts.StopwatchesAttempted
                        ? counts.StopwatchesAttempted.ToString(CultureInfo.InvariantCulture)
                        : counts.Stopwatches.ToString(CultureInfo.InvariantCulture))
                    .Append('/')
                    .Append(counts.StopwatchesAttempted.ToString(CultureInfo.InvariantCulture));
                sb.Append(" gapRing=").Append(counts.GapRingAvailable ? "1" : NotAvailable);
            }
            else
            {
                // Light mode prints fixed "disabled" markers whatever the counts are, and leaves
                // out methodTimersFailed.
                sb.Append(" methodTimers=disabled hookTimers=disabled cameraTriple=disabled");
                sb.Append(" beforeRender=disabled stopwatches=disabled gapRing=disabled");
            }
            if (parsed.UnknownValue) sb.Append(" reason=unknown-value");
            return sb.ToString();
        }

        private static string CountText(bool available, int value)
        {
            return available ? value.ToString(CultureInfo.InvariantCulture) : NotAvailable;
        }

        internal static string SummarySuffix(bool heavy)
        {
            if (!heavy) return " diagMode=light";
            return " diagMode=heavy";
        }

        /// <summary>
        /// Light mode wins over availability: heavy false gives "disabled" even when available,
        /// heavy with nothing available gives "n/a", and a null heavy value prints as an empty
        /// string.
        /// </summary>
        internal static string FieldText(bool heavy, bool available, string heavyValue)
        {
            if (!heavy) return Disabled;
            if (!available) return NotAvailable;
            return heavyValue == null ? "" : heavyValue;
        }

        /// <summary>
        /// A negative kilobyte count is shown as "n/a".
        /// </summary>
        internal static string KbText(long kb)
        {
            return kb < 0L ? NotAvailable : kb.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// In heavy mode only the summaries that are not ready get an "n/a" marker, so the result
        /// is empty when all are ready; hookReady controls both the gap and hook markers.
        /// </summary>
        internal static string SummaryPlaceholders(bool heavy, bool methodReady, bool cameraReady, bool hookReady)
        {
            if (!heavy) return " topMethods=disabled cameraSummary=disabled gapSummary=disabled hookSummary=disabled";
            StringBuilder sb = new StringBuilder(96);
            if (!methodReady) sb.Append(" topMethods=n/a");
            if (!cameraReady) sb.Append(" cameraSummary=n/a");
            if (!hookReady) sb.Append(" gapSummary=n/a");
            if (!hookReady) sb.Append(" hookSummary=n/a");
            return sb.ToString();
        }
    }
}
