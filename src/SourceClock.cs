/*
 * Keeps remote projectile positions on a shared source clock and smooths how they are displayed.
 * ProjectileMotionHistory stores up to eight timestamped positions per projectile and answers
 * interpolation and bounded extrapolation queries. SourceOffsetEstimator turns each packet's
 * source millisecond stamp and local receipt time into a mapping to local seconds that follows the
 * lowest recent transport age. SourceSampleClock eases a display time toward a goal, samples a
 * history at that time and clamps how far the rendered body may move in one frame. SourceClock
 * holds environment switches, millisecond conversion, wraparound-safe ordering and process-wide
 * diagnostic counters that the other types update.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// The eight samples live in named fields rather than an array, so the struct holds no heap
    /// reference. Copying the struct copies the whole history, including when it is passed by value
    /// to SourceSampleClock.SampleTarget.
    /// </summary>
    internal struct ProjectileMotionHistory
    {
        private struct Sample { internal float x, y, z, time; }
        /// <summary>
        /// Seconds behind receipt at which positions are presented; SourceClock uses it for the
        /// default display time and for the anomaly test.
        /// </summary>
        internal const float Delay = 0.055f;
        private const int Capacity = 8;
        /// <summary>
        /// Ordered oldest to newest, a through h. Times stay strictly increasing because Add only
        /// appends a sample later than the newest and otherwise overwrites the newest.
        /// </summary>
        private Sample a, b, c, d, e, f, g, h;
        private int count;
        /// <summary>
        /// Packet sequence of the last accepted sample, compared as a signed wraparound difference
        /// so that a counter rolling past uint.MaxValue still reads as newer.
        /// </summary>
        private uint sequence;
        /// <summary>
        /// Bookkeeping for the seven-argument Add. zeroVelocitySecant records two consecutive zero
        /// reported velocities that came with a real position change; this switches fallback
        /// extrapolation to the position secant.
        /// </summary>
        private bool previousVelocityZero;
        private bool velocitySeen;
        private bool zeroVelocitySecant;
        /// <summary>
        /// Counts samples that overwrote the newest slot instead of being appended.
        /// </summary>
        internal int coalescedArrivals;

        internal int Count { get { return count; } }
        internal float NewestTime { get { return count <= 0 ? -1f : At(count - 1).time; } }

        /// <summary>
        /// Average speed as a straight chord from the oldest to the newest sample: (0,0,0) at 0 s
        /// and (3,4,0) at 0.5 s give 5 / 0.5 = 10 units per second. Fewer than two samples, or a
        /// span under 0.1 ms, gives zero.
        /// </summary>
        internal float RecentSpeed()
        {
            if (count < 2)
                return 0f;
            Sample first = At(0);
            Sample last = At(count - 1);
            float dt = last.time - first.time;
            if (dt <= 0.0001f)
                return 0f;
            float dx = last.x - first.x;
            float dy = last.y - first.y;
            float dz = last.z - first.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz) / dt;
        }

        private Sample At(int index)
        {
            switch (index) { case 0: return a; case 1: return b; case 2: return c; case 3: return d;
                case 4: return e; case 5: return f; case 6: return g; default: return h; }
        }

        private void Set(int index, Sample value)
        {
            switch (index) { case 0: a = value; break; case 1: b = value; break;
                case 2: c = value; break; case 3: d = value; break;
                case 4: e = value; break; case 5: f = value; break;
                case 6: g = value; break; default: h = value; break; }
        }

        internal bool Add(float x, float y, float z, float time, uint incoming)
        {
            // A non-finite coordinate or time rejects the sample without touching the history.
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(time))
                return false;
            // The first sample accepts any sequence; after that, a repeated or older sequence is
            // refused. With 4294967295 stored, an incoming 0 gives (int)1 and is accepted.
            if (count > 0 && (int)(incoming - sequence) <= 0)
                return false;
            Sample sample = new Sample { x = x, y = y, z = z, time = time };
            sequence = incoming;
            // Pinning the replacement to the newest time keeps times strictly increasing, so
            // interpolation never divides by a zero span.
            if (count > 0 && time <= At(count - 1).time)
            {
                // Source samples can share the millisecond already seen by SourceClock.
                sample.time = At(count - 1).time;
                Set(count - 1, sample);
                coalescedArrivals++;
            }
            else if (count < Capacity)
            {
                Set(count++, sample);
            }
            else
            {
                // When full, the oldest sample is dropped by shifting every slot down one, and the
                // new sample goes into h.
                a = b; b = c; c = d; d = e; e = f; f = g; g = h;
                h = sample;
            }
            // A plain Add clears the velocity flags and the velocity overload sets them again
            // afterwards, so a sample without velocity breaks a zero-to-zero chain.
            velocitySeen = zeroVelocitySecant = false;
            return true;
        }

        internal bool Add(float x, float y, float z, float time, uint incoming, float velocityX, float velocityY)
        {
            // Velocity counts as zero only when exactly zero. The position test compares against
            // the newest sample before this one is added, with a 0.0001 tolerance on x and y.
            bool zero = velocityX == 0f && velocityY == 0f;
            bool position = count > 0 && time > NewestTime &&
                                (Math.Abs(x - At(count - 1).x) > 0.0001f ||
                                 Math.Abs(y - At(count - 1).y) > 0.0001f);
            // A transition needs a previous velocity-bearing sample that was also zero. For
            // example, zero velocity at t=1.00 and t=1.05 while x moves from 2.0 to 2.3 sets the
            // flag.
            bool transition = velocitySeen && previousVelocityZero && zero && position;
            // The flags are updated only when the base Add accepts the sample.
            if (!Add(x, y, z, time, incoming)) return false;
            zeroVelocitySecant = transition;
            previousVelocityZero = zero;
            velocitySeen = true;
            return true;
        }

        internal bool TrySample(float time, out float x, out float y, out float z)
        {
            // A time at or before the oldest sample returns the oldest, and a time between two
            // samples interpolates linearly. A time after the newest, or a non-finite time,
            // returns the newest. With x=0 at t=1.0 and x=2 at t=1.1, time 1.05 gives alpha 0.5
            // and x=1.
            x = y = z = 0f;
            if (count == 0)
                return false;
            Sample answer = At(count - 1);
            if (Finite(time))
            {
                if (time <= a.time)
                {
                    answer = a;
                }
                else
                {
                    for (int i = 1; i < count; i++)
                    {
                        Sample right = At(i);
                        if (time > right.time)
                            continue;
                        Sample left = At(i - 1);
                        double alpha = Math.Max(0d, Math.Min(1d,
                            (time - left.time) / (right.time - left.time)));
                        answer.x = (float)(left.x + (right.x - left.x) * alpha);
                        answer.y = (float)(left.y + (right.y - left.y) * alpha);
                        answer.z = (float)(left.z + (right.z - left.z) * alpha);
                        break;
                    }
                }
            }
            x = answer.x; y = answer.y; z = answer.z;
            return true;
        }

        internal void Extrapolate(float forward, out float x, out float y, out float z)
        {
            // Moves the newest position forward along the secant of the last two samples: x 1.0 at
            // 2.00 s and 1.2 at 2.05 s with forward 0.02 give 1.2 + 4 × 0.02 = 1.28. The newest
            // sample is read without a count check; SampleTarget and the fallback overload both
            // ensure at least one sample exists.
            Sample last = At(count - 1);
            x = last.x; y = last.y; z = last.z;
            // A non-positive or NaN forward, or a single sample, leaves the newest position
            // unchanged.
            if (!(forward > 0f) || count < 2)
                return;
            Sample previous = At(count - 2);
            float dt = last.time - previous.time;
            if (dt <= 0.0001f)
                return;
            x = last.x + (last.x - previous.x) / dt * forward;
            y = last.y + (last.y - previous.y) / dt * forward;
            z = last.z + (last.z - previous.z) / dt * forward;
        }

        internal void Extrapolate(float forward, float fallbackVx, float fallbackVy,
                                  out float x, out float y, out float z)
        {
            if (count < 1)
            {
                x = y = z = 0f;
                return;
            }
            Sample last = At(count - 1);
            x = last.x; y = last.y; z = last.z;
            if (!(forward > 0f))
                return;
            // A finite reported velocity wins unless it is exactly zero while a zero-velocity
            // secant was detected; then the positions are moving despite the zero report, and the
            // secant is used. The velocity path moves only x and y and keeps z at the newest
            // sample.
            if (Finite(fallbackVx) && Finite(fallbackVy) && (fallbackVx != 0f || fallbackVy != 0f || !zeroVelocitySecant))
            {
                x = last.x + fallbackVx * forward;
                y = last.y + fallbackVy * forward;
                return;
            }
            Extrapolate(forward, out x, out y, out z);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    internal static class SourceClock
    {
        /// <summary>
        /// Each switch is read once at type initialization and is on only for the exact value "1".
        /// </summary>
        internal static readonly bool Legacy =
            Environment.GetEnvironmentVariable("ETGM_SOURCE_CLOCK_LEGACY") == "1";
        internal static readonly bool Diag =
            Environment.GetEnvironmentVariable("ETGM_SOURCE_CLOCK_DIAG") == "1";
        internal static readonly bool Trace =
            Environment.GetEnvironmentVariable("ETGM_SOURCE_CLOCK_TRACE") == "1";
        internal const int SeedPackets = 8;
        internal const int FallbackAttempts = 32;
        /// <summary>
        /// Process-wide mirrors of estimator state, overwritten by every SourceOffsetEstimator that
        /// observes or resets, so with several estimators they show whichever ran last.
        /// </summary>
        internal static float DiagOffset;
        internal static int DiagSamples;
        internal static bool DiagSeeded;
        internal static int DiagRejectedAges;
        internal static bool DiagFallback;
        // Remote projectile render smoothness: frames in which the displayed target
        // position did not advance at all vs frames it advanced. Per-frame so far-away
        // spectators are not over-represented.
        internal static long FrozenFrames;
        internal static long AdvanceFrames;

        internal static float FrozenRatio()
        {
            long n = FrozenFrames + AdvanceFrames;
            return n <= 0 ? 0f : (float)FrozenFrames / n;
        }

        internal static uint ToMillis(float seconds)
        {
            // NaN, infinite and negative seconds all map to 0.
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f)
                return 0u;
            // Rounded to the nearest millisecond and wrapped modulo 2^32, so 4294967.296 s becomes
            // 0. This matches the wraparound comparisons used on these stamps.
            double millis = Math.Round(seconds * 1000.0);
            // Native JSON has no 32-bit unsigned integer token.
            return millis < 0.0 ? 0u : (uint)(millis % 4294967296.0);
        }

        internal static float ToSeconds(uint millis)
        {
            // No wrap handling here: 1500 gives 1.5 seconds.
            return (float)(millis / 1000.0);
        }

        internal static float Map(uint sourceMillis, float offsetSeconds)
        {
            return ToSeconds(sourceMillis) + offsetSeconds;
        }

        // A peer may have been presenting local projectiles before its first valid source
        // sample. Preserve that clock phase across the gameplay grace; otherwise a brief
        // detail lapse relocates projectiles to a different point on the source wave.
        internal static float InitialDisplayTime(float presentationTime, float wallTime)
        {
            // A negative presentation time means none was recorded, so the display starts one
            // history delay behind wall time.
            return presentationTime >= 0f ? presentationTime : wallTime - ProjectileMotionHistory.Delay;
        }

        // Negative source-delta gaps are frame/arrival jitter. A clock can also move
        // forward enough to drive a sample beyond the already mapped 250 ms render
        // anomaly limit. One such lurch must not become a permanent lower envelope.
        internal static bool IsFutureSampleAnomaly(float sampleTime, float presentationTime, float receivedAt)
        {
            const float limit = 0.25f;
            // The sample must be more than 0.25 s past both the presentation time and the receipt
            // time less the history delay. Sample 10.40 with presentation 10.10 and receipt 10.20
            // gives 0.30 and 0.255, which is an anomaly.
            return sampleTime - presentationTime > limit && sampleTime - (receivedAt - ProjectileMotionHistory.Delay) > limit;
        }

        // Ordering must not depend on the numeric distance between two packets.
        internal static bool IsNewer(uint incoming, uint previous)
        {
            // Previous 4294967290 and incoming 5 differ by 11, so the incoming value is newer. Any
            // value more than 2^31 ahead reads as older.
            return (int)(incoming - previous) > 0;
        }
    }

    // A shared source clock still meets two local views. The source offset uses its
    // lowest recent transport envelope; this smooths only the residual displayed clock.
    internal struct SourceOffsetEstimator
    {
        /// <summary>
        /// Local-time offset added to the estimated source time. It follows the lowest recent age
        /// (receipt time minus source time), which reflects the fastest observed delivery.
        /// </summary>
        private double offset;
        /// <summary>
        /// Source seconds since the estimator's origin, built up from signed millisecond deltas and
        /// set to zero at each recalibration.
        /// </summary>
        private double sourceElapsed;
        /// <summary>
        /// Lowest age seen since seeding or the last recalibration; it is the reference for
        /// detecting a forward clock jump.
        /// </summary>
        private double minimumAge;
        private int samples;
        private int envelopeSamples;
        private bool has;
        private int attempts;
        private int rejectedAges;
        /// <summary>
        /// Four rolling age minima, each covering about one second of receipt time. The array is
        /// allocated on first use and, being a reference, is shared by copies of the struct.
        /// </summary>
        private double[] minima;
        private int bucket;
        private float bucketStarted;
        private float observedAt;
        /// <summary>
        /// The candidate fields track a run of out-of-envelope samples that may become a new clock
        /// origin.
        /// </summary>
        private double candidateAge;
        private uint observedSource;
        private uint candidateSource;
        private uint observedSequence;
        private int candidateSamples;
        private int recalibrations;
        private double candidateMinimum;
        /// <summary>
        /// Arrival cadence state, read only by Classify.
        /// </summary>
        private float lastArrival;
        private float arrivalEma;
        private uint lastSourceMillis;
        private bool arrivalSeeded;

        internal bool Has { get { return has; } }
        internal int Samples { get { return samples; } }
        /// <summary>
        /// True once eight samples have been seen since seeding or the last recalibration; it
        /// narrows the forward-jump tolerance in Observe.
        /// </summary>
        internal bool Confident { get { return envelopeSamples >= 8; } }

        internal float Offset
        {
            // Mapped time of source millisecond 0 ignoring wraparound. With sourceElapsed 12.0,
            // offset 0.08 and watermark 5000, the result is 7.08.
            get { return has ? (float)(sourceElapsed + offset - observedSource / 1000.0) : 0f; }
        }

        // Last real source millisecond represented by the model's observation origin.
        internal uint Watermark { get { return observedSource; } }

        internal float Map(uint sourceMillis)
        {
            // Uses the signed millisecond distance from the watermark, so stamps slightly older
            // than the watermark map backwards and wraparound is handled. With sourceElapsed 12.0,
            // offset 0.08 and watermark 5000, stamp 5050 maps to 12.13.
            return (float)(sourceElapsed + (int)(sourceMillis - observedSource) / 1000.0 + offset);
        }

        internal int Attempts { get { return attempts; } }
        internal int RejectedAges { get { return rejectedAges; } }
        internal bool Fallback { get { return false; } }
        internal int Recalibrations { get { return recalibrations; } }
        internal bool Seeded { get { return has; } }

        internal void Reset()
        {
            // The minima array stays allocated; the next Observe refills every bucket with
            // infinity because has is false. Reset also clears the process-wide diagnostic
            // mirrors.
            offset = sourceElapsed = minimumAge = 0;
            samples = envelopeSamples = 0;
            has = false;
            attempts = rejectedAges = 0;
            bucket = 0;
            bucketStarted = observedAt = 0f;
            candidateAge = 0;
            observedSource = candidateSource = observedSequence = 0;
            candidateSamples = recalibrations = 0;
            candidateMinimum = 0;
            arrivalSeeded = false;
            lastArrival = arrivalEma = 0f;
            lastSourceMillis = 0;
            SourceClock.DiagOffset = 0f;
            SourceClock.DiagSamples = 0;
            SourceClock.DiagSeeded = false;
            SourceClock.DiagRejectedAges = 0;
            SourceClock.DiagFallback = false;
        }

        // A negative millisecond delta is receipt-order jitter between two arrivals
        // one frame apart. A larger backward jump is a real source recalibration.
        internal bool Observe(uint sourceMillis, float receivedAt, uint packetSequence = 0)
        {
            // Attempt and rejection counters saturate at int.MaxValue instead of overflowing.
            if (attempts < int.MaxValue) attempts++;
            bool finiteReceipt = !float.IsNaN(receivedAt) && !float.IsInfinity(receivedAt);
            if (!finiteReceipt)
            {
                if (rejectedAges < int.MaxValue) rejectedAges++;
                SourceClock.DiagRejectedAges++;
                return false;
            }
            // A packet whose sequence is not newer than the last accepted one changes no state. It
            // is accepted unless it maps more than 0.25 s past receipt less the history delay.
            // Sequence 0 skips this check.
            if (has && packetSequence != 0 && observedSequence != 0 &&
                !SourceClock.IsNewer(packetSequence, observedSequence))
            {
                // UDP may expose an older answer only after one newer, valid answer.
                // Preserve the model's irregular arrival cadence instead of treating a
                // reordered tick as a wall-time timestamp.
                return !SourceClock.IsFutureSampleAnomaly(
                    Map(sourceMillis), receivedAt - ProjectileMotionHistory.Delay, receivedAt);
            }
            // A stamp equal to the watermark is accepted without updating anything.
            if (has && sourceMillis == observedSource)
                return true;
            // Signed seconds since the watermark; zero for the first sample.
            double delta = has ? (int)(sourceMillis - observedSource) / 1000.0 : 0.0;
            // A backward step of up to one second is accepted as jitter with no state change.
            // Larger backward steps fall through and are judged by age.
            if (has && delta < 0.0 && delta >= -1.0)
            {
                return true;
            }
            // A stamp equal to the pending candidate is refused, so a duplicate cannot count
            // toward the three-sample confirmation.
            if (candidateSamples > 0 && sourceMillis == candidateSource)
                return false;
            double estimatedSourceTime = sourceElapsed + delta;
            // Age is transport delay plus the unknown difference between clocks; only its minimum
            // is used as the envelope.
            double age = receivedAt - estimatedSourceTime;
            bool discontinuity = false;
            const float ageDelta = 0.25f;
            const float refreshDelta = 0.055f;
            // Forward-jump tolerance is 0.195 s once Confident and 0.305 s before.
            double allowedGap = ageDelta + (Confident ? -refreshDelta : refreshDelta);
            // Age dropping below the envelope by more than the tolerance means the source clock
            // moved ahead of its model.
            bool ageDiscontinuity = has && age < minimumAge - allowedGap;
            // Ordinary samples pull the offset straight down to any lower age.
            if (has && !ageDiscontinuity && age < offset)
                offset = age;
            // Recalibration is considered when age falls too far below the envelope or exceeds the
            // offset by more than 1.25 s.
            if (has && (ageDiscontinuity || age - offset > 1.25))
            {
                // The candidate run restarts unless the stamp is newer than the last candidate and
                // its age is within 0.25 s of that candidate's age.
                if (candidateSamples > 0 && (!SourceClock.IsNewer(sourceMillis, candidateSource) || Math.Abs(age - candidateAge) > 0.25))
                    candidateSamples = 0;
                candidateMinimum = candidateSamples == 0 ? age : Math.Min(candidateMinimum, age);
                candidateSamples++;
                candidateSource = sourceMillis;
                candidateAge = age;
                // The first two consistent candidate samples are rejected; the third one rebases
                // the model.
                if (candidateSamples < 3)
                {
                    if (rejectedAges < int.MaxValue) rejectedAges++;
                    SourceClock.DiagRejectedAges++;
                    return false;
                }
                // On rebase, the offset absorbs the old source estimate plus the lowest candidate
                // age and source time restarts at zero. Age then equals the receipt time for the
                // envelope updates below.
                offset = estimatedSourceTime + candidateMinimum;
                estimatedSourceTime = 0;
                age = receivedAt;
                discontinuity = true;
                recalibrations++;
            }
            // Reaching this point ends any candidate run, so an in-envelope sample breaks the
            // sequence.
            candidateSamples = 0;
            // On the first sample or a rebase, every bucket is emptied and the bucket timer
            // restarts. Confident turns false until eight more samples arrive.
            if (!has || discontinuity)
            {
                if (minima == null) minima = new double[4];
                for (int i = 0; i < minima.Length; i++) minima[i] = double.PositiveInfinity;
                bucketStarted = receivedAt;
                if (!has) offset = age;
                minimumAge = offset;
                envelopeSamples = 0;
                minima[bucket] = offset;
                has = true;
            }
            minimumAge = Math.Min(minimumAge, age);
            float gap = Math.Max(0f, receivedAt - observedAt);
            // Whole seconds since the current bucket began, capped at four; each expired second
            // moves to and clears the next bucket. After four, the window restarts at this
            // receipt; otherwise the start moves by exactly the expired seconds, keeping
            // one-second boundaries.
            int expired = Math.Min(4, (int)Math.Max(0f, receivedAt - bucketStarted));
            for (int i = 0; i < expired; i++)
            {
                bucket = (bucket + 1) % minima.Length;
                minima[bucket] = double.PositiveInfinity;
            }
            if (expired > 0)
                bucketStarted = expired == 4 ? receivedAt : bucketStarted + expired;
            minima[bucket] = Math.Min(minima[bucket], age);
            // The floor is the lowest age over roughly the last four seconds.
            double floor = minima[0];
            for (int i = 1; i < minima.Length; i++) floor = Math.Min(floor, minima[i]);
            // For the first eight samples the offset only snaps down. After that it slews toward
            // the floor by at most min(gap, 0.25) × 0.25 when lowering and × 0.02 when raising.
            // With a 0.1 s gap and the floor 0.02 below, the limit is 0.025 and the full step
            // applies; with the floor 0.02 above, only 0.002 is added.
            if (samples < 8)
            {
                offset = Math.Min(offset, age);
            }
            else
            {
                float maxCorrection = Math.Min(gap, 0.25f) * (floor < offset ? 0.25f : 0.02f);
                offset += Math.Max(-maxCorrection, Math.Min(maxCorrection, floor - offset));
            }
            if (samples < int.MaxValue) samples++;
            if (envelopeSamples < 8) envelopeSamples++;
            // The watermark and source estimate move only on accepted samples; a zero sequence
            // leaves the stored sequence unchanged.
            sourceElapsed = estimatedSourceTime;
            observedSource = sourceMillis;
            observedAt = receivedAt;
            if (packetSequence != 0) observedSequence = packetSequence;
            SourceClock.DiagOffset = Offset;
            SourceClock.DiagSamples = samples;
            SourceClock.DiagSeeded = has;
            return true;
        }

        // Never guess across a source gap: the next packet establishes both ends.
        internal byte Classify(uint sourceMillis, float receivedAt)
        {
            // Compares the gap between receipts with the gap between source stamps. The result is
            // 1 when the receipt gap exceeds twice the running average and the source advanced at
            // least half as much. It is 2 when the receipt gap is under twice the average and the
            // source advanced less than 2 ms. Otherwise it is 0, always 0 on the first call.
            // Average 0.05 with a 0.15 s receipt gap and 0.10 s source gap gives 1.
            byte result = 0;
            if (arrivalSeeded)
            {
                float arrival = receivedAt - lastArrival;
                float source = (int)(sourceMillis - lastSourceMillis) / 1000f;
                // A non-positive receipt gap neither classifies nor updates the average.
                if (arrival > 0f)
                {
                    // Before any average exists, the baseline is 0.05 s. Each new gap is weighted
                    // one eighth, so the example above moves the average to 0.0625.
                    float baseline = arrivalEma > 0f ? arrivalEma : 0.05f;
                    if (arrival > baseline * 2f && source >= arrival * 0.5f) result = 1;
                    else if (arrival < baseline * 2f && source < 0.002f) result = 2;
                    arrivalEma = baseline * 0.875f + arrival * 0.125f;
                }
            }
            lastArrival = receivedAt;
            lastSourceMillis = sourceMillis;
            arrivalSeeded = true;
            return result;
        }

    }

    // Smooths a shared source clock's displayed projectile time while leaving the
    // underlying source timestamps untouched. A target-ahead gap is extrapolated;
    // an isolated hole holds the newest target until packets resume.
    internal struct SourceSampleClock
    {
        /// <summary>
        /// Default longest distance past the newest sample that SampleTarget extrapolates; beyond
        /// it the target stops at this distance.
        /// </summary>
        internal const float ExtrapolationLimit = 0.12f;
        internal const float ClockAnomalyLimit = 0.25f;
        internal const byte ModeInterp = 0, ModeExtrap = 1, ModeHold = 2,
                               ModeRelocate = 3, ModeRecover = 4;

        /// <summary>
        /// Time at which histories are sampled. Advance eases it toward the goal, and Seed,
        /// Relocate and Align set it directly.
        /// </summary>
        private float displayTime;
        private bool seeded;
        private bool targetSeen;
        /// <summary>
        /// The last sampled target and its display time, used only to classify frames as frozen or
        /// advancing.
        /// </summary>
        private float targetX, targetY, targetDisplayTime;

        // Diagnostics only; simulation never reads them back.
        internal int interpFrames, extrapFrames, holdFrames, recoverFrames, relocateFrames, anomalyFrames;

        internal bool Seeded { get { return seeded; } }
        internal float DisplayTime { get { return displayTime; } }

        internal void Reset()
        {
            displayTime = 0f;
            // Stored step values remain but are ignored once sampleCount is zero. Clearing
            // frameSeen lets the next per-frame Advance run whatever frame number it receives.
            seeded = targetSeen = frameSeen = false;
            interpFrames = extrapFrames = holdFrames = recoverFrames = relocateFrames = anomalyFrames = 0;
            sampleCount = sampleIndex = 0;
            splitActive = false;
            splitFrames = 0;
            splitLimit = lastDt = 0f;
        }

        internal void Seed(float value)
        {
            // Seed and Relocate also restart motion counting so the jump is not recorded as
            // movement; Align keeps it running.
            displayTime = value;
            seeded = true;
            targetSeen = false;
        }

        // A target jump larger than one second is intentional: preserve the sample head
        // rather than easing through seconds of intermediate projectile positions.
        internal void Relocate(float value)
        {
            displayTime = value;
            seeded = true;
            targetSeen = false;
            relocateFrames++;
        }

        internal void Anomaly() { anomalyFrames++; }

        internal void Align(float value)
        {
            displayTime = value;
            seeded = true;
        }

        // Maps wall-time render deltas through the geometric source-time goal. Ahead-of-
        // goal intervals are measured eased/catch-up behaviour; overshoot still waits.
        internal void Advance(float goal, float gameDelta)
        {
            // A goal that is not positive and finite is ignored, and the first valid goal seeds
            // the clock directly.
            if (!(goal > 0f) || float.IsNaN(goal) || float.IsInfinity(goal))
                return;
            if (!seeded)
            {
                displayTime = goal;
                seeded = true;
                return;
            }
            // Without positive elapsed game time, the clock does not move.
            if (!(gameDelta > 0f))
                return;
            // A distance of more than one second in either direction snaps to the goal and
            // restarts motion counting.
            if (Math.Abs(displayTime - goal) > 1.0f)
            {
                displayTime = goal;
                targetSeen = false;
                return;
            }
            float remaining = goal - displayTime;
            // Display time never runs ahead of the goal; at or past it, the time snaps back to the
            // goal.
            if (remaining <= 0f)
            {
                displayTime = goal;
                return;
            }
            float frame = gameDelta;
            if (float.IsNaN(frame) || frame < 0f)
                frame = 0f;
            if (frame > remaining)
                frame = remaining;
            // The catch-up rate is 2x game time when more than 0.25 s behind and 1.15x otherwise,
            // never passing the goal. Remaining 0.1 s with a 0.016 s frame advances 0.0184 s;
            // remaining 0.4 s advances 0.032 s.
            float rate = remaining > ClockAnomalyLimit ? 2.0f : 1.15f;
            float advance = frame * rate;
            displayTime += advance > remaining ? remaining : advance;
        }

        // One source clock may select several renderable targets in one game frame.
        // Advance their shared display phase once so count-based Agunim progress stays
        // equally eased for each target.
        internal void Advance(float goal, float gameDelta, int frame)
        {
            // Only the first call for a given frame number moves the clock; later calls in that
            // frame do nothing.
            if (frameSeen && advancedFrame == frame)
                return;
            frameSeen = true;
            advancedFrame = frame;
            Advance(goal, gameDelta);
        }

        internal byte SampleTarget(ProjectileMotionHistory history, out float x, out float y, out float z)
        {
            return SampleTarget(history, ExtrapolationLimit, out x, out y, out z);
        }

        internal byte SampleTarget(ProjectileMotionHistory history, float maxExtrapolation,
                                   out float x, out float y, out float z)
        {
            x = y = z = 0f;
            // An empty history reports hold and leaves the position at the origin.
            if (history.Count == 0)
            {
                holdFrames++;
                return ModeHold;
            }
            float newest = history.NewestTime;
            byte result;
            // Past the newest sample, the history is extrapolated by at most maxExtrapolation:
            // below that distance the mode is extrapolation, and at or beyond it the position
            // stops at the limit and is reported as hold. With the newest sample at 10.00 and
            // limit 0.12, display 10.05 extrapolates 0.05, while display 10.20 holds at 10.12.
            if (displayTime > newest)
            {
                float ahead = displayTime - newest;
                float forward = ahead < maxExtrapolation ? ahead : maxExtrapolation;
                history.Extrapolate(forward, out x, out y, out z);
                if (ahead < maxExtrapolation)
                {
                    extrapFrames++;
                    result = ModeExtrap;
                }
                else
                {
                    holdFrames++;
                    result = ModeHold;
                }
            }
            else if (history.TrySample(displayTime, out x, out y, out z))
            {
                interpFrames++;
                result = ModeInterp;
            }
            else
            {
                holdFrames++;
                result = ModeHold;
            }
            CountTargetMotion(x, y);
            return result;
        }

        // Overlay projectiles have no Brave motion. Carry their native ETGMod velocity
        // across this sample's explicit bounded extrapolation when no physical secant exists.
        internal byte SampleTarget(ProjectileMotionHistory history, float maxExtrapolation,
                                   float fallbackVx, float fallbackVy,
                                   out float x, out float y, out float z)
        {
            x = y = z = 0f;
            if (history.Count == 0)
            {
                holdFrames++;
                return ModeHold;
            }
            float newest = history.NewestTime;
            byte result;
            if (displayTime > newest)
            {
                float ahead = displayTime - newest;
                float forward = ahead < maxExtrapolation ? ahead : maxExtrapolation;
                // Mode selection is the same as in the overload above; only the extrapolation
                // differs, applying reported velocity under the history's fallback rules.
                history.Extrapolate(forward, fallbackVx, fallbackVy, out x, out y, out z);
                if (ahead < maxExtrapolation)
                {
                    extrapFrames++;
                    result = ModeExtrap;
                }
                else
                {
                    holdFrames++;
                    result = ModeHold;
                }
            }
            else if (history.TrySample(displayTime, out x, out y, out z))
            {
                interpFrames++;
                result = ModeInterp;
            }
            else
            {
                holdFrames++;
                result = ModeHold;
            }
            CountTargetMotion(x, y);
            return result;
        }

        private void CountTargetMotion(float x, float y)
        {
            // A frame is counted only when display time moved forward since the last sample, and a
            // target displacement of at most 0.0001 units then counts as frozen. The first sample
            // after a seed, relocation or large jump counts as advancing.
            if (!targetSeen)
            {
                targetSeen = true;
                SourceClock.AdvanceFrames++;
            }
            else if (displayTime > targetDisplayTime + 1e-6f)
            {
                float dx = x - targetX;
                float dy = y - targetY;
                if (dx * dx + dy * dy <= 1e-8f) SourceClock.FrozenFrames++;
                else SourceClock.AdvanceFrames++;
            }
            targetX = x;
            targetY = y;
            targetDisplayTime = displayTime;
        }

        // Limits only the current render frame. The model and its bounded extrapolation
        // are unchanged, so a later ordinary delta recovers geometry without relocation.
        internal void ClampCorrection(ref float x, ref float y, float hereX, float hereY,
                                      float recentSpeed, float dt, float instantaneousSpeed = 0f)
        {
            if (!(dt > 0f))
            {
                // A zero, negative or NaN dt pins the body to its current position for this frame.
                x = hereX;
                y = hereY;
                return;
            }
            // The two-sample secant can be brief zero across an initial stop. Preserve
            // throttling-only stale history, but never forbid the displayed body from
            // covering a real movement still happening this instant.
            recentSpeed = Math.Max(recentSpeed, instantaneousSpeed);
            float dx = x - hereX;
            float dy = y - hereY;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            const float splitTriggerDelta = 0.04f;
            // A split starts on the first frame whose dt exceeds 0.04 s after a frame that did
            // not; that frame's ceiling uses dt capped at 1/30 s.
            bool splitStart = dt > splitTriggerDelta && lastDt <= splitTriggerDelta;
            float ordinaryDt = splitStart ? Math.Min(dt, 1f / 30f) : dt;
            // The ordinary ceiling is twice the distance covered at the recent speed, never below
            // SplitFloor, even when speed is NaN. Speed 5 and dt 0.016 give 0.16, so a target 0.32
            // away is drawn at half its offset.
            float ceiling = recentSpeed * ordinaryDt * 2f;
            if (!(ceiling >= SplitFloor))
                ceiling = SplitFloor;
            lastDt = dt;
            // A second long frame in a row cancels any split.
            if (dt > splitTriggerDelta && !splitStart)
            {
                splitActive = false;
                splitFrames = 0;
            }
            // Records whether a split was active on entry; steps are not learned from such frames.
            bool continuing = splitActive;
            float limit = ceiling;
            // Setting a split limit needs at least four learned steps and a speed above 0.05. The
            // limit is the larger of 1.45 times the median step and 1.05 times the largest step,
            // and at least 0.02. A median of 0.1 and a largest step of 0.12 give 0.145.
            if (splitStart && sampleCount >= 4 && recentSpeed > SplitMinSpeed)
            {
                // The measured median is the parent motion rate. Q derives from that
                // baseline; the peak sets its floor so split envelopes are not dropped.
                splitLimit = SplitCapK * NormalStepMedian();
                float peakQ = SplitPeakFactor * NormalStepMax();
                if (peakQ > splitLimit)
                    splitLimit = peakQ;
                if (splitLimit < SplitFloor)
                    splitLimit = SplitFloor;
                splitActive = true;
                splitFrames = 0;
            }
            // A live fragment outpaces the denormalized same-frame envelope. A frame's
            // displacement cannot exceed its own speed multiplied by dt, and that live
            // continuity signal prevents the split cap from snapping a diverging body
            // while measured motion continues.
            if (splitActive)
            {
                // During a split, the limit tightens toward the split cap but never below the
                // distance the instantaneous speed covers in this frame.
                float continuousLimit = Math.Max(splitLimit, instantaneousSpeed * ordinaryDt);
                if (continuousLimit < limit)
                    limit = continuousLimit;
            }
            // A first visible endpoint lasts two render frames on the 60 Hz shared clock.
            // Excluding that onset avoids seeding the split detector with its own cause.
            float observed;
            // Steps are learned only from ordinary frames: no split, dt between 4 and 30 ms, speed
            // above 0.05, and a distance within the ceiling.
            if (!splitActive && !continuing && dt >= 0.004f && dt <= 0.03f
                && recentSpeed > SplitMinSpeed && distance > .0001f && distance <= ceiling)
            {
                observed = NormalStepMedian();
                // Keep one parent outlier from elevating the baseline, without immediately
                // losing the samples needed to recover from a sustained 35 ms render hitch.
                if (sampleCount < 4 || !(distance > 4f * observed))
                    PushNormalStep(distance);
            }
            // Within the limit, the target is drawn unchanged and any split ends; a NaN distance
            // or non-positive limit also leaves it unclamped.
            if (!(distance > limit) || !(limit > 0f))
            {
                splitActive = false;
                splitFrames = 0;
                return;
            }
            // Otherwise the target is pulled along the same direction to exactly the limit
            // distance from the current position.
            float ratio = limit / distance;
            x = hereX + dx * ratio;
            y = hereY + dy * ratio;
            // A split lasts at most eight clamped frames.
            if (splitActive && ++splitFrames >= SplitMaxFrames)
            {
                splitActive = false;
                splitFrames = 0;
            }
        }

        // Split Q needs many legitimate same-frame displacements before planet sparkles
        // and long fragments diverge. Anything larger is treated as new evidence.
        internal const float SplitCapK = 1.45f;
        internal const float SplitPeakFactor = 1.05f;
        internal const float SplitFloor = 0.02f;
        internal const float SplitTriggerDelta = 0.04f;
        internal const float WinsorFactor = 4f;
        internal const int SplitMaxFrames = 8;
        internal const float SplitNormalMinDelta = .004f;
        internal const float SplitNormalMaxDelta = .03f;
        internal const float SplitMinSpeed = .05f;

        /// <summary>
        /// Shared by every instance and overwritten on each median or maximum call, so it holds
        /// data only within one call.
        /// </summary>
        private static readonly float[] MedianScratch = new float[12]; // scratch only, never stored
        /// <summary>
        /// A twelve-slot ring of learned per-frame step lengths, written at sampleIndex. Slot order
        /// does not matter because readers sort a copy.
        /// </summary>
        private float normalStep0, normalStep1, normalStep2, normalStep3, normalStep4,
            normalStep5, normalStep6, normalStep7, normalStep8, normalStep9,
            normalStep10, normalStep11;
        private int sampleCount, sampleIndex;
        private bool splitActive;
        private int splitFrames;
        private float splitLimit, lastDt;
        private int advancedFrame;
        private bool frameSeen;

        private float NormalStepAt(int index)
        {
            switch (index)
            {
                case 0: return normalStep0; case 1: return normalStep1;
                case 2: return normalStep2; case 3: return normalStep3;
                case 4: return normalStep4; case 5: return normalStep5;
                case 6: return normalStep6; case 7: return normalStep7;
                case 8: return normalStep8; case 9: return normalStep9;
                case 10: return normalStep10; default: return normalStep11;
            }
        }

        private void SetNormalStep(int index, float value)
        {
            switch (index)
            {
                case 0: normalStep0 = value; break; case 1: normalStep1 = value; break;
                case 2: normalStep2 = value; break; case 3: normalStep3 = value; break;
                case 4: normalStep4 = value; break; case 5: normalStep5 = value; break;
                case 6: normalStep6 = value; break; case 7: normalStep7 = value; break;
                case 8: normalStep8 = value; break; case 9: normalStep9 = value; break;
                case 10: normalStep10 = value; break; default: normalStep11 = value; break;
            }
        }

        private void PushNormalStep(float value)
        {
            SetNormalStep(sampleIndex, value);
            if (++sampleIndex >= 12) sampleIndex = 0;
            if (sampleCount < 12) sampleCount++;
        }

        /// <summary>
        /// Returns the element at count/2 of the sorted copy, which is the upper median for even
        /// counts: [1,2,3,4] gives 3. The result is zero when nothing is stored.
        /// </summary>
        private float NormalStepMedian()
        {
            int count = sampleCount;
            if (count <= 0) return 0f;
            for (int i = 0; i < count; i++) MedianScratch[i] = NormalStepAt(i);
            for (int i = 1; i < count; i++) // ≤12-element stable insertion, allocation-free
            {
                float item = MedianScratch[i];
                int j = i - 1;
                while (j >= 0 && MedianScratch[j] > item)
                { MedianScratch[j + 1] = MedianScratch[j]; j--; }
                MedianScratch[j + 1] = item;
            }
            return MedianScratch[count / 2];
        }

        private float NormalStepMax()
        {
            // Uses the same sort as the median and returns the largest stored step.
            int count = sampleCount;
            if (count <= 0) return 0f;
            for (int i = 0; i < count; i++) MedianScratch[i] = NormalStepAt(i);
            for (int i = 1; i < count; i++) // ≤12-element stable insertion, allocation-free
            {
                float item = MedianScratch[i];
                int j = i - 1;
                while (j >= 0 && MedianScratch[j] > item)
                { MedianScratch[j + 1] = MedianScratch[j]; j--; }
                MedianScratch[j + 1] = item;
            }
            return MedianScratch[count - 1];
        }
    }
}
