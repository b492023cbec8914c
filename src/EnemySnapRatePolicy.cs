namespace EtgMultiplayer
{
    // Pure selection of the bounded enemy wire rate. It owns no clock or state.
    public static class EnemySnapRatePolicy
    {
        public const float Interval120Hz = 1.0f / 120.0f;
        public const float Interval60Hz = 1.0f / 60.0f;
        public const float Interval30Hz = 1.0f / 30.0f;
        public const int HighRateMaxActive = 6;
        public const int MidRateMaxActive = 14;
        public const float BackpressureHoldSeconds = 1.5f;

        /// <summary>
        /// Backpressure overrides the count. Example: 6 active gives 120 Hz, 7-14 give 60 Hz, and
        /// 15 or more give 30 Hz.
        /// </summary>
        public static float SelectInterval(int activeCount, bool recentStateLossOrBackpressure)
        {
            if (recentStateLossOrBackpressure || activeCount > MidRateMaxActive) return Interval30Hz;
            if (activeCount <= HighRateMaxActive) return Interval120Hz;
            return Interval60Hz;
        }

        // Backpressure counts while the peer is congested or a state loss happened within
        // the hold window.
        public static float SelectInterval(int activeCount, float now, float lastStateLossAt, bool peerCongested)
        {
            // A negative lastStateLossAt means no loss was recorded. && binds tighter than ||.
            bool recentStateLossOrBackpressure = peerCongested || lastStateLossAt >= 0.0f && now - lastStateLossAt < BackpressureHoldSeconds;
            return SelectInterval(activeCount, recentStateLossOrBackpressure);
        }
    }
}
