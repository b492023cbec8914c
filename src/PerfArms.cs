// PerfArms.cs — A/B/C treatment rotation for the perf harness.
//
// Default count is 1: the harness never rotates.
// Count ≥ 2: the run is split into count equal time slices, slot i
// active in slice i (floor(now/seconds) % count).
//
// ArmAt is a pure function over (now, count, seconds).
// Stopping rotation = delete the env vars.
//
//   ETGM_PERF_ARMS    = 1..4  (default 1)
//   ETGM_PERF_ARM_SECONDS   = 1..120 seconds per slice (default 14)
//   ETGM_PERF_ARM_ITEM = A | B | none (default none)
//
// ARM_ITEM lands on the arm's designated slot (see ArmForItem).

using System;

namespace EtgMultiplayer
{
    internal static class PerfArms
    {
        internal const int MaxArms = 4;
        const float MinSeconds = 1f;
        const float MaxSeconds = 120f;
        const float DefaultSeconds = 14f;

        // Env-var defaults are evaluated once — configuration is
        // frozen for the run.
        internal static readonly int   Count   = ParseCount   (ReadEnv("ETGM_PERF_ARMS"));
        internal static readonly float Seconds = ParseSeconds (ReadEnv("ETGM_PERF_ARM_SECONDS"));
        internal static readonly string Item   = ParseItem    (ReadEnv("ETGM_PERF_ARM_ITEM"));

        /// <summary>
        /// Current stays 0 until the first Tick, and Ready tells callers whether Tick has run yet.
        /// </summary>
        internal static int Current;     // active slice index, 0..Count-1
        internal static int Ticks;       // rotation ticks observed
        internal static bool Ready;      // set once Tick has run

        // Records the active slice for `now` (seconds).
        internal static void Tick(float now)
        {
            Current = ArmAt(now, Count, Seconds);
            Ticks++;
            Ready = true;
        }

        // count ≤ 1 → always 0: the disabled path is a single-arm path,
        // so bugs there can't hide behind rotation. Negative/garbage now
        // clamp to slice 0.
        internal static int ArmAt(float now, int count, float seconds)
        {
            if (count <= 1) return 0;
            if (!IsUsable(now) || !IsUsable(seconds) || seconds <= 0f) return 0;
            // Example with seconds 14 and count 3: now 30 gives slice 2, which is arm 2. Now 45
            // gives slice 3, which is arm 0.
            double slice = Math.Floor(now / seconds);
            if (double.IsNaN(slice) || double.IsInfinity(slice)) return 0;
            int arm = (int)(slice % count);
            if (arm < 0) arm = 0;
            return arm;
        }

        // Is this arm the active one? count ≤ 1 → false (no rotation).
        // Out-of-range arms are never active.
        internal static bool ActiveArm(int arm)
        {
            return ActiveArmAt(Count, Current, arm);
        }

        // Whether `item` steers the producer right now. Unknown items
        // never steer. Which arm an item belongs to: see ArmForItem.
        internal static bool Candidate(string item)
        {
            return CandidateAt(Item, item, Current, Count);
        }

        // ARM_ITEM convention: "A" = steering arm, "B" = coordinator
        // arm, "none" = possession-nothing control. Unknown/missing
        // value never steers.
        internal static int ArmForItem(string item)
        {
            if (item == "A") return 1;
            if (item == "B") return 2;
            return -1;
        }

        // Seed line: "arms=2 seconds=60 item=none". Fixed-point format:
        // float.ToString("R") can emit exponents ("1E-05"), which would
        // shred the field.
        internal static string ConfigText()
        {
            // InvariantCulture keeps '.' as the separator whatever the locale. For example, 14
            // prints "14" and 2.5 prints "2.5".
            return "arms=" + Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                 + " seconds=" + Seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                 + " item=" + Item;
        }

        // ---- Pure helpers (no env or clock) ----
        internal static bool ActiveArmAt(int count, int current, int arm)
        {
            if (count <= 1 || arm < 0 || arm >= count) return false;
            return current == arm;
        }

        internal static bool CandidateAt(string configuredItem, string item, int current, int count)
        {
            // A null item never steers.
            if (count <= 1 || item == null) return false;
            if (current < 0 || current >= count) return false;
            if (!string.Equals(configuredItem, item, StringComparison.Ordinal)) return false;
            // For example, with Item "A" and count 2, the item steers only while current is 1.
            return current == ArmForItem(item);
        }

        // Unset/garbage/<1/>4 → 1 (rotation off).
        internal static int ParseCount(string text)
        {
            int value;
            if (!string.IsNullOrEmpty(text)
                && int.TryParse(text,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out value)
                && value >= 1 && value <= MaxArms)
                return value;
            // Leading or trailing signs and whitespace are accepted by NumberStyles.Integer, but
            // the range check still applies.
            return 1;
        }

        // Unset/garbage/NaN/<1s/above the cap → the 14s default.
        internal static float ParseSeconds(string text)
        {
            float value;
            if (!string.IsNullOrEmpty(text)
                && float.TryParse(text,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out value)
                && IsUsable(value) && value >= MinSeconds && value <= MaxSeconds)
                return value;
            return DefaultSeconds;
        }

        // Unset/garbage/unknown → "none": no candidate anywhere, the
        // control arm. Never surprise a run with an injector.
        internal static string ParseItem(string text)
        {
            if (text == "A") return "A";
            if (text == "B") return "B";
            return "none";
        }

        // Safe env read: any exception (no permission, no env, odd
        // runtime) yields null → default. Never let bad env wedge.
        static string ReadEnv(string name)
        {
            try { return Environment.GetEnvironmentVariable(name); }
            catch (Exception) { return null; }
        }

        // NaN/Inf/negative guard: ParseSeconds and ArmAt must be safe
        // on their own. NaN comparisons are unordered, so explicit
        // usability checks beat any single ordered comparison.
        static bool IsUsable(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
        }
    }
}
