/*
 * Works out when to display remote updates stamped with source ticks. Ticks are converted to
 * seconds since the first observed packet by scaling by 0.001. The arrival-to-source offset is
 * tracked as the minimum over a sliding window of about 4 seconds. Lateness and the packet
 * interval are smoothed into a delay held between 0.018 and 0.15 s. Observe runs for each packet
 * and RenderTime for each frame; after the first packet, RenderTime never moves backwards. Reset
 * returns everything to its initial state.
 */
using System;

namespace EtgMultiplayer
{
    public sealed class PlayoutClock
    {
        public const float MinDelay = 0.018f;
        public const float MaxDelay = 0.15f;
        public const float Margin = 0.008f;

        /// <summary>
        /// 8 buckets of 0.5 s give a window of about 4 s.
        /// </summary>
        private const int WindowBuckets = 8;
        private const float BucketSeconds = 0.5f;
        private const float SlowFollow = 0.02f;
        private const float LateRise = 0.3f;
        private const float LateFall = 0.01f;
        private const float DelayRise = 0.25f;
        private const float DelayFall = 0.02f;

        private readonly float[] bucketMin = new float[WindowBuckets];
        /// <summary>
        /// Stores the absolute bucket number held in each slot; int.MinValue marks a slot as empty.
        /// </summary>
        private readonly int[] bucketId = new int[WindowBuckets];

        private bool started;
        private bool hasRenderTime;
        private bool hasInterval;
        private uint baseTick;
        private float offset;
        private float late;
        private float interval;
        private float delay;
        private float lastSource;
        private float renderTime;

        public PlayoutClock()
        {
            Reset();
        }

        public bool Started { get { return started; } }
        public float Offset { get { return offset; } }
        public float Delay { get { return delay; } }
        public float Lateness { get { return late; } }
        public float SourceInterval { get { return interval; } }

        public void Reset()
        {
            started = false;
            hasRenderTime = false;
            hasInterval = false;
            offset = 0f;
            late = 0f;
            interval = 1f / 60f;
            delay = MinDelay;
            lastSource = 0f;
            renderTime = 0f;
            for (var i = 0; i < WindowBuckets; i++)
            {
                bucketId[i] = int.MinValue;
            }
        }

        /// <summary>
        /// The first call fixes the base tick and offset and returns 0. Later calls return the
        /// source time in seconds relative to the base tick.
        /// </summary>
        public float Observe(uint sourceTick, float arrival)
        {
            if (!started)
            {
                started = true;
                baseTick = sourceTick;
                offset = arrival;
                lastSource = 0f;
                RecordMin(arrival, arrival);
                return 0f;
            }

            // The unchecked subtraction handles uint wraparound. Example: base 4294967000 and tick
            // 200 give 496, which is 0.496 s.
            var source = unchecked((int)(sourceTick - baseTick)) * 0.001f;
            var spacing = source - lastSource;
            // Only spacings between 4 ms and 500 ms update the interval, so duplicates, reordering
            // and long gaps are ignored. The first accepted spacing can raise the delay at once.
            if (spacing > 0.004f && spacing < 0.5f)
            {
                if (!hasInterval)
                {
                    hasInterval = true;
                    interval = spacing;
                    var target = Math.Max(MinDelay, Math.Min(MaxDelay, interval + Margin));
                    if (target > delay) delay = target;
                }
                else
                {
                    interval += (spacing - interval) * 0.1f;
                }
            }
            // lastSource only moves forward, so a late packet cannot shrink the next spacing.
            if (source > lastSource) lastSource = source;

            // The smallest raw value in the window is the best-case transit and becomes the offset
            // baseline.
            var raw = arrival - source;
            RecordMin(raw, arrival);

            var windowMin = WindowMin(arrival);
            // The offset drops at once to a lower minimum but rises only 2% of the gap per call.
            if (windowMin < offset) offset = windowMin;
            else offset += (windowMin - offset) * SlowFollow;

            var lateness = Math.Max(0f, raw - offset);
            // Lateness rises quickly (30%) and decays slowly (1%), so one late packet keeps the
            // delay up for a while.
            late += (lateness - late) * (lateness > late ? LateRise : LateFall);

            // Example: interval 0.0167, late 0.02 and margin 0.008 give a desired delay of 0.0447.
            // A higher target moves the delay 25% of the way per call; a lower one moves it 2%.
            var desired = Math.Max(MinDelay, Math.Min(MaxDelay, interval + late + Margin));
            delay += (desired - delay) * (desired > delay ? DelayRise : DelayFall);

            return source;
        }

        public float RenderTime(float now)
        {
            // Before the first packet the raw target is returned without clamping. After that, the
            // result never goes below its previous value.
            var target = now - delay - offset;
            if (!started) return target;
            if (!hasRenderTime || target > renderTime) renderTime = target;
            hasRenderTime = true;
            return renderTime;
        }

        private static int BucketOf(float now)
        {
            return (int)Math.Floor(now / BucketSeconds);
        }

        private void RecordMin(float value, float now)
        {
            var bucket = BucketOf(now);
            // The double modulo keeps the index non-negative. Example: bucket -3 maps to index 5.
            var index = ((bucket % WindowBuckets) + WindowBuckets) % WindowBuckets;
            if (bucketId[index] != bucket)
            {
                bucketId[index] = bucket;
                bucketMin[index] = value;
                return;
            }
            if (value < bucketMin[index]) bucketMin[index] = value;
        }

        private float WindowMin(float now)
        {
            var current = BucketOf(now);
            var found = float.MaxValue;
            for (var i = 0; i < WindowBuckets; i++)
            {
                var id = bucketId[i];
                // Skips slots from buckets 8 or more behind the current one, or from the future.
                // If no slot is in range, the current offset is returned.
                if (id <= current - WindowBuckets || id > current) continue;
                if (bucketMin[i] < found) found = bucketMin[i];
            }
            return found == float.MaxValue ? offset : found;
        }
    }
}
