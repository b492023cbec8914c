namespace EtgMultiplayer
{
    // Pure, engine-free decision logic for the session report's heavy diagnostics and its
    // gameplay allocation snapshots.
    internal static class AllocRecorderPlan
    {
        /// <summary>
        /// These are bit flags, so one frame can be retained for several reasons at once. Zero
        /// means no snapshot.
        /// </summary>
        internal const int ReasonNone = 0;
        internal const int ReasonLoading = 1;
        internal const int ReasonTop = 2;
        internal const int ReasonHeapMax = 4;

        internal const float GameplayWallMs = 100f;
        /// <summary>
        /// 8 MiB = 8,388,608 bytes.
        /// </summary>
        internal const long GameplayHeapDelta = 8L * 1024 * 1024;

        internal struct Decision
        {
            public int Reasons;
            public int TopSlot;
            public bool Qualifies;
            public bool NeedsSnapshot { get { return Reasons != ReasonNone; } }
            public bool KeepLoading { get { return (Reasons & ReasonLoading) != 0; } }
            public bool KeepTop { get { return (Reasons & ReasonTop) != 0; } }
            public bool KeepHeapMax { get { return (Reasons & ReasonHeapMax) != 0; } }
        }

        // `slots` is the caller's tops capacity; a free slot is filled before the lightest
        // retained frame is replaced.
        internal static Decision Decide(
            bool loading, float wallMs, long heapDelta,
            int stored, int slots, float lightestWall, int lightestSlot,
            bool loadSet, float loadMaxWall,
            bool heapSet, long heapMaxHeapDelta)
        {
            Decision d = new Decision();
            d.TopSlot = -1;
            if (loading)
            {
                // A loading frame only competes for the slowest-load record. It is kept when none
                // is stored yet or it is strictly slower, and it never enters tops or heap max.
                if (!loadSet || wallMs > loadMaxWall) d.Reasons |= ReasonLoading;
                return d;
            }
            // The negated compare means a NaN wall time never qualifies on time, only on heap.
            // Exactly 100 ms or exactly 8 MiB qualifies.
            if (!(wallMs >= GameplayWallMs) && heapDelta < GameplayHeapDelta) return d;
            d.Qualifies = true;
            if (stored < slots) { d.Reasons |= ReasonTop; d.TopSlot = stored; }
            else if (wallMs > lightestWall) { d.Reasons |= ReasonTop; d.TopSlot = lightestSlot; }
            // Heap max is judged separately from tops, so a qualifying frame may be kept for
            // either, both or neither.
            if (!heapSet || heapDelta > heapMaxHeapDelta) d.Reasons |= ReasonHeapMax;
            return d;
        }

        // Camera R5 fenced touch. A frame restarts all three fields the first time any
        // phase is touched, so a retained record can only ever pair the three endpoints
        // belonging to one Unity frame.
        internal static void CameraTouch(ref int frameId, ref float cullT, ref float preT,
            ref float postT, int frameIdNow, int phase, float t)
        {
            if (frameId != frameIdNow)
            {
                frameId = frameIdNow;
                cullT = 0f;
                preT = 0f;
                postT = 0f;
            }
            if (phase == 0) cullT = t;
            else if (phase == 1) preT = t;
            else postT = t;
        }

        // Camera R5 endpoint pairing. An endpoint is reported only when the frame id still
        // matches the entry's own and the endpoint was set.
        internal static void CameraEndpoints(int entryFrameId, int frameId,
            float cullT, float preT, float postT,
            out bool cullOk, out bool preOk, out bool postOk)
        {
            // Frame id 0 never matches, so an entry that was never touched reports no endpoints. A
            // time of 0 counts as unset, so a phase touched at t = 0 reads as missing.
            bool matched = (entryFrameId == frameId && entryFrameId != 0);
            cullOk = matched && cullT > 0f;
            preOk = matched && preT > 0f;
            postOk = matched && postT > 0f;
        }

        internal static bool CameraHasAnyEndpoint(int entryFrameId, int frameId,
            float cullT, float preT, float postT)
        {
            bool cullOk, preOk, postOk;
            CameraEndpoints(entryFrameId, frameId, cullT, preT, postT,
                out cullOk, out preOk, out postOk);
            return cullOk || preOk || postOk;
        }
    }
}
