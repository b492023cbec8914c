/*
 * Measures how long each numbered phase runs inside a frame, and hands out per-frame allowances
 * for object creates, timed work and byte counts. A caller brackets each frame with BeginFrame and
 * EndFrame, and each phase with Enter and Exit, all on one millisecond clock. The interval stack
 * turns those calls into per-phase union and exclusive time, plus a top-level total that
 * RemainingMsAt subtracts from the 4 ms burst budget. TryConsumeCreate, TryReserveWork and
 * TryReserveWorkFor check per-frame counters cleared in BeginFrame and, for some classes, that
 * remainder; they return false once a quota or share is spent, leaving the item with the caller.
 * Bulk transfers and per-peer pending bytes are byte totals that last across frames until the
 * matching end or release call. ReportLine flattens the counters into one line.
 */
using System;
using System.Text;

namespace EtgMultiplayer
{
    // ---- Frame work governor -------------------------------------------------
    //
    // Accounts the time each counted phase spends inside a frame against its own
    // share, lets a frame run up to the burst budget, and grants creates and work
    // reservations against per-class quotas and shares.
    public sealed class FrameWorkGovernor
    {
        public const double SoftBudgetMs = 2.0;
        public const double BurstBudgetMs = 4.0;

        /// <summary>
        /// Phase indices select entries in the per-phase arrays, PhaseNames and PhaseSharesMs, so
        /// their order must match those tables. Enter uses the index without a range check, so a
        /// value outside 0..PhaseCount-1 throws IndexOutOfRangeException there; the query methods
        /// return 0 or "?" instead.
        /// </summary>
        public const int PhaseReceive = 0;
        public const int PhaseAdmission = 1;
        public const int PhaseControl = 2;
        public const int PhaseBusiness = 3;
        public const int PhaseCreate = 4;
        public const int PhaseState = 5;
        public const int PhaseMesh = 6;
        public const int PhaseIndex = 7;
        public const int PhaseRetirement = 8;
        public const int PhaseOther = 9;
        public const int PhaseCount = 10;

        /// <summary>
        /// Create class indices select entries in CreateQuota and the create counter arrays: enemy
        /// is index 0 with a quota of 1 per frame, projectile is index 1 with 128.
        /// </summary>
        public const int CreateClassEnemy = 0;
        public const int CreateClassProjectile = 1;
        /// <summary>
        /// The first 12 projectile creates in a frame skip the time check in TryConsumeCreate(int,
        /// double). From the 13th on, the frame's remaining milliseconds must also cover the
        /// smoothed projectile create estimate.
        /// </summary>
        public const int ProjectileCreateMinimumPerFrame = 12;
        public const int CreateClassCount = 2;

        // ---- Work classes (per-class work accounting) -----------------------
        //
        // TryReserveWork is the second mechanism, distinct from TryConsumeCreate.
        // TryConsumeCreate counts whole product creates against a closed quota.
        // Work classes account continuation, targeted repair and cheap bulk
        // enumeration against their own millisecond shares. A reservation that
        // would take a class past its share, or past what the frame has left, is
        // refused and the work stays with the caller. No remainder queue is added.
        public const int WorkClassControl = 0;
        public const int WorkClassBulk = 1;
        public const int WorkClassBaseline = 2;
        /// <summary>
        /// WorkClassCount sizes the per-class arrays; multiplied by WorkStreamPeers it sizes the
        /// stream arrays, giving 3 × 8 = 24 slots.
        /// </summary>
        public const int WorkClassCount = 3;

        // Once the bulk class has gone unserved for this many frames it is
        // eligible for one overdue grant on a frame that still has budget. A
        // starved class is measured by BulkStarvedFrames.
        public const int BulkServiceWindowFrames = 20;

        /// <summary>
        /// These equal entries 1 and 2 of WorkClassShareMs, and the reservation checks read that
        /// table, not these constants. BaselineSoftShareMs also seeds the projectile create
        /// estimate.
        /// </summary>
        public const double BulkSoftShareMs = 0.05;
        public const double BaselineSoftShareMs = 0.1;
        /// <summary>
        /// WorkEstimateMs never reports less than this, and SettleProjectileCreate never takes a
        /// smaller sample. A class that has never been settled therefore reads as 0.01 ms, not
        /// zero.
        /// </summary>
        private const double WorkEstimateFloorMs = 0.01;

        // ---- Eight-peer work streams ----------------------------------------
        //
        // A stream is one peer's outstanding work of one class (Control = 0,
        // Bulk = 1, Baseline = 2). Streams of the same class share that class's
        // budget. Per-stream grants, deferrals, refusals and maximum service wait
        // are recorded alongside the aggregate class counters.
        public const int WorkStreamPeers = 8;

        // A ready stream that has waited this long is elevated: other peers'
        // non-elevated bulk requests yield to it.
        public const double StreamElevateWaitMs = 50.0;

        // A stream that has waited this long is urgent and may go over its class
        // share, bounded by the frame's remaining milliseconds.
        public const double StreamUrgentWaitMs = 150.0;

        // A stream not reported ready within this window is no longer counted as
        // live.
        public const double StreamStaleMs = 2000.0;

        // Upper bound on the credit a stream earns from deferrals.
        public const int MaxStreamCredit = 8;
        private const int StreamCount = WorkStreamPeers * WorkClassCount;

        // ---- Missing-content transfer window --------------------------------
        //
        // A transfer whose send began cannot be taken back, so its bytes are
        // charged to the window from the moment it begins until it ends.
        public const long BulkWindowBytes = 4L * 1024 * 1024;

        // One transfer can never need more than the whole window.
        // BulkWindowViolations counts any send that actually exceeds the window.
        public const long MaxBulkTransferBytes = 4L * 1024 * 1024;

        // ---- Per-peer pending relief (peer send-buffer ownership) -----------
        //
        // A peer is paused once its pending bytes exceed the pause mark, resumes
        // below the resume mark, and new bytes past the hard cap are refused.
        // Releases are always allowed.
        public const long PeerPendingPauseBytes = 128L * 1024;
        public const long PeerPendingResumeBytes = 64L * 1024;
        /// <summary>
        /// Between the resume and pause marks (64 KiB to 128 KiB) the paused flag keeps its
        /// previous value. The hard cap of 256 KiB is checked before any bytes are added, so the
        /// count can reach it but not pass it.
        /// </summary>
        public const long PeerPendingHardCapBytes = 256L * 1024;
        /// <summary>
        /// Bounds the per-peer pending arrays. It is a separate constant from WorkStreamPeers,
        /// though both are 8.
        /// </summary>
        private const int MaxPeers = 8;
        /// <summary>
        /// Open intervals, innermost last; depth is the number in use. An Enter beyond 64 open
        /// intervals is not recorded and only increments stackOverflows.
        /// </summary>
        private readonly Interval[] stack = new Interval[64];

        /// <summary>
        /// Counts the open intervals of each phase. A phase's union time is added only when its
        /// count returns to zero, so a phase nested inside itself is counted once.
        /// </summary>
        private readonly int[] phaseDepth = new int[PhaseCount];
        /// <summary>
        /// Totals since Reset: union and exclusive time per phase, the largest single-frame union
        /// per phase, and the number of frames in which each phase passed its share.
        /// </summary>
        private readonly double[] phaseUnionMs = new double[PhaseCount];
        private readonly double[] phaseExclusiveMs = new double[PhaseCount];
        private readonly double[] phaseMaxFrameMs = new double[PhaseCount];
        private readonly long[] phaseOverBudget = new long[PhaseCount];
        /// <summary>
        /// Per-frame versions of the union and exclusive sums. BeginFrame clears them and EndFrame
        /// reads them.
        /// </summary>
        private readonly double[] framePhaseUnion = new double[PhaseCount];
        private readonly double[] framePhaseExclusive = new double[PhaseCount];
        /// <summary>
        /// Name of the heaviest phase in the latest frame that went past the burst budget without
        /// one phase carrying 75% of it. Frames that are explained in this way leave the value
        /// unchanged.
        /// </summary>
        private string lastOverBudgetPhase = "";
        /// <summary>
        /// createUsed counts the grants in the current frame and is zeroed at both frame
        /// boundaries; createPeakPerFrame keeps the highest such count seen.
        /// </summary>
        private readonly int[] createUsed = new int[CreateClassCount];
        private readonly int[] createPeakPerFrame = new int[CreateClassCount];
        private readonly long[] createGranted = new long[CreateClassCount];
        private readonly long[] createDeferredItems = new long[CreateClassCount];
        /// <summary>
        /// Smoothed cost of one projectile create. It starts at 0.1 ms, is moved by
        /// SettleProjectileCreate, and Reset returns it to 0.1 ms.
        /// </summary>
        private double projectileCreateEstimateMs = BaselineSoftShareMs;
        /// <summary>
        /// Milliseconds charged to each work class in the current frame: cleared in BeginFrame,
        /// raised by grants, and adjusted by SettleWork. The neighbouring work arrays are totals
        /// since Reset.
        /// </summary>
        private readonly double[] workUsedMs = new double[WorkClassCount];
        private readonly long[] workGranted = new long[WorkClassCount];
        private readonly double[] workGrantedMs = new double[WorkClassCount];
        private readonly long[] workDeferred = new long[WorkClassCount];
        private readonly long[] workOverdueGrants = new long[WorkClassCount];
        /// <summary>
        /// Smoothed actual cost per class, kept by SettleWork. Once settled, it lies between 0.01
        /// ms and the class share.
        /// </summary>
        private readonly double[] workEstimateMs = new double[WorkClassCount];
        private readonly long[] workEstimateOutliers = new long[WorkClassCount];
        // Debt paid by capped estimate settlement. Only the part of a settlement
        // above twice the class share is accounted here.
        private readonly double[] workSettleAbsMs = new double[WorkClassCount];
        /// <summary>
        /// Stream arrays are indexed by StreamIndexOf as workClass * 8 + peer; for example, bulk
        /// for peer 3 is slot 11.
        /// </summary>
        private readonly bool[] streamReady = new bool[StreamCount];
        /// <summary>
        /// Time the stream's current wait began; a grant moves it to the grant time. Liveness is
        /// decided by streamLastSeenMs, not by this value.
        /// </summary>
        private readonly double[] streamWaitSince = new double[StreamCount];
        private readonly double[] streamLastSeenMs = new double[StreamCount];
        /// <summary>
        /// Rises by one per deferral, up to MaxStreamCredit, and falls by one per grant without
        /// going below zero.
        /// </summary>
        private readonly int[] streamCredit = new int[StreamCount];
        private readonly long[] streamGrants = new long[StreamCount];
        private readonly long[] streamDeferred = new long[StreamCount];
        private readonly long[] streamElevatedGrants = new long[StreamCount];
        private readonly long[] streamUrgentGrants = new long[StreamCount];
        private readonly long[] streamRefusals = new long[StreamCount];
        private readonly double[] streamMaxWaitMs = new double[StreamCount];
        /// <summary>
        /// Per-peer pending send bytes; the time in seconds at which the count last rose from zero;
        /// the pause latch; the peak; refused adds; and releases.
        /// </summary>
        private readonly long[] peerPendingBytes = new long[MaxPeers];
        private readonly double[] peerPendingSinceSeconds = new double[MaxPeers];
        private readonly bool[] peerPendingPaused = new bool[MaxPeers];
        private readonly long[] peerPendingPeakBytes = new long[MaxPeers];
        private readonly long[] peerPendingRefusals = new long[MaxPeers];
        private readonly long[] peerPendingReleases = new long[MaxPeers];

        private int depth;
        private uint frameId;
        /// <summary>
        /// Sum of the top-level intervals closed this frame. Nested time already lies inside these
        /// intervals, so this is the frame's measured union.
        /// </summary>
        private double frameTopUnionMs;
        /// <summary>
        /// Sum of every closed interval at any depth. Nested time is counted once per level, so
        /// this can exceed the union.
        /// </summary>
        private double frameNestedTotalMs;
        private double frameRealMs;
        private bool frameOpen;
        private long frames;
        private long overBudgetFrames;
        private long burstFrames;
        private long explainedOverFrames;
        private long stackOverflows;
        private long deferredCount;
        private long unschedulableCount;
        private double lastUnionMs;
        private double maxUnionMs;
        private double lastUnknownMs;
        private double maxUnknownMs;
        private double maxFrameMs;
        private double totalUnionMs;
        private double totalUnknownMs;
        private double lastOverBudgetMs;
        /// <summary>
        /// Bulk deferrals noted since the last bulk grant in this frame. BeginFrame and each bulk
        /// grant clear it, and EndFrame uses it to count starved frames.
        /// </summary>
        private long bulkDeferredThisFrame;
        /// <summary>
        /// frameId of the latest bulk grant. Once frameId is 20 or more past it, bulk requests take
        /// the overdue path.
        /// </summary>
        private long bulkLastServedFrame;
        private long bulkStarvedFrames;
        /// <summary>
        /// Control grants made while bulk work had already been deferred in the same frame.
        /// </summary>
        private long controlServedWhileBulkDeferred;
        /// <summary>
        /// Counts urgent grants in TryReserveWorkFor that went past the class share. Grants for the
        /// control class are counted here as well as baseline grants.
        /// </summary>
        private long workBaselineUrgentOverShare;
        /// <summary>
        /// Stream refusals that happened while the refused stream was urgent.
        /// </summary>
        private long streamStarvedWaits;
        private long streamUrgentGrantsTotal;
        /// <summary>
        /// Bytes of bulk transfers begun and not yet ended. This total lasts across frames;
        /// BeginFrame does not clear it.
        /// </summary>
        private long bulkPendingBytes;
        private long bulkPendingPeak;
        private long bulkTransferRejects;
        private long bulkWindowViolations;
        private long bulkTransfersDone;
        private long bulkTransfersStarted;
        private long peerPendingIndexViolations;
        private long peerPendingReleaseViolations;

        /// <summary>
        /// When false, BeginFrame, Enter, Exit and EndFrame do nothing, and work reservations and
        /// TryConsumeCreate(int) return false. The bulk-window, peer-pending and Note methods do
        /// not check it.
        /// </summary>
        public bool Enabled = true;

        /// <summary>
        /// Phase names in phase index order, used by ReportLine and LastOverBudgetPhase.
        /// </summary>
        private static readonly string[] PhaseNames = {
            "receive", "admission", "control", "business", "create", "state",
            "mesh", "index", "retirement", "other"
        };

        /// <summary>
        /// Millisecond share per phase, in phase index order. EndFrame compares each phase's union
        /// for the frame against its entry and counts the frames that exceed it; this does not
        /// affect the burst decision.
        /// </summary>
        private static readonly double[] PhaseSharesMs = {
            0.30, 0.30, 0.45, 0.45, 0.55, 0.55, 0.55, 0.55, 0.15, 0.30
        };

        /// <summary>
        /// Per-frame create limits by create class: 1 enemy and 128 projectiles.
        /// </summary>
        private static readonly int[] CreateQuota = {
            1, 128
        };

        private static readonly string[] WorkClassNames = { "control", "bulk", "baseline" };

        /// <summary>
        /// Per-frame millisecond shares by work class index: control 0.45, bulk 0.05, baseline
        /// 0.10. Both reservation methods and SettleWork read this table.
        /// </summary>
        private static readonly double[] WorkClassShareMs = {
            0.45, 0.05, 0.10
        };

        /// <summary>
        /// One open phase interval: its phase, its start time, and the summed elapsed time of its
        /// direct children, which Exit subtracts to get exclusive time.
        /// </summary>
        private struct Interval
        {
            public int phase;
            public double start;
            public double childUnion;
        }

        /// <summary>
        /// FrameId counts BeginFrame calls and Reset does not clear it. NestedTotalMs belongs to
        /// the current or latest frame; the other getters are totals or maxima since Reset.
        /// </summary>
        public uint FrameId { get { return frameId; } }
        public long Frames { get { return frames; } }
        public long OverBudgetFrames { get { return overBudgetFrames; } }
        public long BurstFrames { get { return burstFrames; } }
        public long ExplainedOverFrames { get { return explainedOverFrames; } }
        public long DeferredCount { get { return deferredCount; } }
        public long UnschedulableCount { get { return unschedulableCount; } }
        public long StackOverflows { get { return stackOverflows; } }
        public double LastUnionMs { get { return lastUnionMs; } }
        public double MaxUnionMs { get { return maxUnionMs; } }
        public double LastUnknownMs { get { return lastUnknownMs; } }
        public double MaxUnknownMs { get { return maxUnknownMs; } }
        public double MaxFrameMs { get { return maxFrameMs; } }
        public double NestedTotalMs { get { return frameNestedTotalMs; } }
        public string LastOverBudgetPhase { get { return lastOverBudgetPhase; } }

        /// <summary>
        /// Returns what is left of the 4 ms burst budget: time closed at top level plus the time
        /// the outermost open interval has run so far, never below zero. For example, 1.5 ms closed
        /// plus an interval open from 10.0 to now = 11.0 leaves 4.0 - 2.5 = 1.5.
        /// </summary>
        public double RemainingMsAt(double now)
        {
            double used = frameTopUnionMs;
            if (frameOpen && depth > 0)
            {
                // Only the outermost open interval counts, because any nested ones lie inside it.
                double open = now - stack[0].start;
                if (open > 0.0)
                    used += open;
            }
            double remaining = BurstBudgetMs - used;
            return remaining < 0.0 ? 0.0 : remaining;
        }

        /// <summary>
        /// Clears the frame, phase, create, work, stream and bulk-window counters and the
        /// projectile estimate. frameId, Enabled, the per-peer pending arrays and their violation
        /// counters keep their values.
        /// </summary>
        public void Reset()
        {
            depth = 0;
            frameOpen = false;
            frameTopUnionMs = 0.0;
            frameNestedTotalMs = 0.0;
            projectileCreateEstimateMs = BaselineSoftShareMs;
            frameRealMs = 0.0;
            frames = 0;
            overBudgetFrames = 0;
            burstFrames = 0;
            explainedOverFrames = 0;
            stackOverflows = 0;
            deferredCount = 0;
            unschedulableCount = 0;
            lastUnionMs = 0.0;
            maxUnionMs = 0.0;
            lastUnknownMs = 0.0;
            maxUnknownMs = 0.0;
            maxFrameMs = 0.0;
            totalUnionMs = 0.0;
            totalUnknownMs = 0.0;
            lastOverBudgetPhase = "";
            lastOverBudgetMs = 0.0;
            for (int i = 0; i < CreateClassCount; i++)
            {
                createUsed[i] = 0;
                createPeakPerFrame[i] = 0;
                createGranted[i] = 0;
                createDeferredItems[i] = 0;
            }
            for (int i = 0; i < WorkClassCount; i++)
            {
                workUsedMs[i] = 0.0;
                workGranted[i] = 0;
                workGrantedMs[i] = 0.0;
                workDeferred[i] = 0;
                workOverdueGrants[i] = 0;
                workEstimateMs[i] = 0.0;
                workSettleAbsMs[i] = 0.0;
                workEstimateOutliers[i] = 0;
            }
            bulkDeferredThisFrame = 0;
            bulkLastServedFrame = 0;
            bulkStarvedFrames = 0;
            controlServedWhileBulkDeferred = 0;
            for (int i = 0; i < StreamCount; i++)
            {
                streamReady[i] = false;
                streamWaitSince[i] = 0.0;
                streamLastSeenMs[i] = 0.0;
                streamCredit[i] = 0;
                streamGrants[i] = 0;
                streamDeferred[i] = 0;
                streamElevatedGrants[i] = 0;
                streamUrgentGrants[i] = 0;
                streamRefusals[i] = 0;
                streamMaxWaitMs[i] = 0.0;
            }
            workBaselineUrgentOverShare = 0;
            streamStarvedWaits = 0;
            streamUrgentGrantsTotal = 0;
            bulkPendingBytes = 0;
            bulkPendingPeak = 0;
            bulkTransferRejects = 0;
            bulkWindowViolations = 0;
            bulkTransfersDone = 0;
            bulkTransfersStarted = 0;
            for (int i = 0; i < PhaseCount; i++)
            {
                phaseDepth[i] = 0;
                phaseUnionMs[i] = 0.0;
                phaseExclusiveMs[i] = 0.0;
                phaseMaxFrameMs[i] = 0.0;
                phaseOverBudget[i] = 0;
                framePhaseUnion[i] = 0.0;
                framePhaseExclusive[i] = 0.0;
            }
        }

        /// <summary>
        /// Opens a frame; Enter, Exit and the reservation and create methods act only while a frame
        /// is open. Per-class work usage and per-frame phase sums restart at zero, so shares apply
        /// per frame.
        /// </summary>
        public void BeginFrame(double now)
        {
            if (!Enabled)
                return;
            frameId++;
            frameOpen = true;
            // Intervals still open from a frame that never reached EndFrame are dropped here, not
            // closed, so their time is not counted.
            depth = 0;
            frameTopUnionMs = 0.0;
            frameNestedTotalMs = 0.0;
            frameRealMs = 0.0;
            bulkDeferredThisFrame = 0;
            for (int i = 0; i < WorkClassCount; i++)
                workUsedMs[i] = 0.0;
            for (int i = 0; i < PhaseCount; i++)
            {
                framePhaseUnion[i] = 0.0;
                framePhaseExclusive[i] = 0.0;
                phaseDepth[i] = 0;
            }
            // After a normal EndFrame, createUsed is already zero. If EndFrame was skipped, the
            // previous frame's count is published to the peak here before being zeroed.
            PublishCreatePeakAndRearm();
        }

        /// <summary>
        /// Folds this frame's create counts into the per-class peak and zeroes them for the next
        /// frame. EndFrame and BeginFrame both call it; the second call finds zeros and changes
        /// nothing.
        /// </summary>
        private void PublishCreatePeakAndRearm()
        {
            for (int i = 0; i < CreateClassCount; i++)
            {
                if (createUsed[i] > createPeakPerFrame[i])
                    createPeakPerFrame[i] = createUsed[i];
                createUsed[i] = 0;
            }
        }

        /// <summary>
        /// Pushes an interval for phase at time now. Each Enter must be paired with an Exit in
        /// last-in, first-out order, because Exit closes whatever interval is on top.
        /// </summary>
        public void Enter(int phase, double now)
        {
            if (!Enabled || !frameOpen)
                return;
            if (depth >= stack.Length)
            {
                stackOverflows++;
                return;
            }
            Interval interval = new Interval();
            interval.phase = phase;
            interval.start = now;
            interval.childUnion = 0.0;
            stack[depth++] = interval;
            phaseDepth[phase]++;
        }

        /// <summary>
        /// Pops the top interval and charges its time. Elapsed and exclusive time are clamped at
        /// zero, so a clock that steps back adds nothing negative.
        /// </summary>
        public void Exit(double now)
        {
            if (!Enabled || !frameOpen || depth == 0)
                return;
            depth--;
            Interval interval = stack[depth];
            double elapsed = now - interval.start;
            if (elapsed < 0.0)
                elapsed = 0.0;
            // Exclusive time is elapsed time minus the time spent in direct children. For example,
            // an outer interval from 0 to 5 ms holding a child from 1 to 3 ms has elapsed 5, child
            // union 2, and exclusive 3.
            double exclusive = elapsed - interval.childUnion;
            if (exclusive < 0.0)
                exclusive = 0.0;
            phaseExclusiveMs[interval.phase] += exclusive;
            framePhaseExclusive[interval.phase] += exclusive;
            phaseDepth[interval.phase]--;
            // Union time is added only by the outermost interval of this phase. With business
            // nested in business, the inner Exit takes the depth from 2 to 1 and adds nothing; the
            // outer Exit adds the full span.
            if (phaseDepth[interval.phase] == 0)
            {
                phaseUnionMs[interval.phase] += elapsed;
                framePhaseUnion[interval.phase] += elapsed;
            }
            frameNestedTotalMs += elapsed;
            // A top-level interval adds to the frame total that RemainingMsAt and EndFrame use; a
            // nested one adds its elapsed time to its parent's child union instead.
            if (depth == 0)
            {
                frameTopUnionMs += elapsed;
                return;
            }
            stack[depth - 1].childUnion += elapsed;
        }

        /// <summary>
        /// Closes the frame and rolls its figures into the totals. realFrameMs is the caller's
        /// whole frame time, which may include time outside any phase.
        /// </summary>
        public void EndFrame(double now, double realFrameMs)
        {
            if (!Enabled || !frameOpen)
                return;
            // Intervals still open are closed at now, so their time counts toward this frame.
            while (depth > 0)
                Exit(now);
            frameOpen = false;
            frameRealMs = realFrameMs > 0.0 ? realFrameMs : 0.0;
            frames++;
            lastUnionMs = frameTopUnionMs;
            totalUnionMs += frameTopUnionMs;
            if (frameTopUnionMs > maxUnionMs)
                maxUnionMs = frameTopUnionMs;
            if (frameRealMs > maxFrameMs)
                maxFrameMs = frameRealMs;
            // Unknown time is frame time not covered by any top-level phase. For example, a real
            // frame of 16 ms with 3 ms of union gives 13 ms unknown; it is clamped at zero when
            // the union is larger.
            double unknown = frameRealMs - frameTopUnionMs;
            if (unknown < 0.0)
                unknown = 0.0;
            lastUnknownMs = unknown;
            totalUnknownMs += unknown;
            if (unknown > maxUnknownMs)
                maxUnknownMs = unknown;

            // Finds the phase with the largest union this frame; on ties the lower index wins. The
            // result stays -1 when every phase has zero union.
            int heaviestPhase = -1;
            double heaviestMs = 0.0;
            for (int i = 0; i < PhaseCount; i++)
            {
                if (framePhaseUnion[i] > phaseMaxFrameMs[i])
                    phaseMaxFrameMs[i] = framePhaseUnion[i];
                if (framePhaseUnion[i] > PhaseSharesMs[i])
                    phaseOverBudget[i]++;
                if (framePhaseUnion[i] > heaviestMs)
                {
                    heaviestMs = framePhaseUnion[i];
                    heaviestPhase = i;
                }
            }
            PublishCreatePeakAndRearm();
            // A frame counts as bulk-starved when bulk work was deferred this frame and no bulk
            // grant has happened in the last 20 frames.
            if (bulkDeferredThisFrame > 0 && (long)frameId - bulkLastServedFrame >= BulkServiceWindowFrames)
                bulkStarvedFrames++;
            if (frameTopUnionMs > BurstBudgetMs)
            {
                burstFrames++;
                // A frame over the burst budget is "explained" when one phase carries at least 75%
                // of the union. For example, a 5.0 ms frame with business at 4.0 ms qualifies (4.0
                // ≥ 3.75), so it returns before being counted as over budget.
                if (heaviestPhase >= 0 && heaviestMs >= frameTopUnionMs * 0.75)
                {
                    explainedOverFrames++;
                    return;
                }
                // Counted only for burst frames that are not explained; the heaviest phase and its
                // time are then kept for the report.
                overBudgetFrames++;
                if (heaviestPhase >= 0)
                {
                    lastOverBudgetPhase = PhaseNames[heaviestPhase];
                    lastOverBudgetMs = heaviestMs;
                }
            }
        }

        /// <summary>
        /// Per-phase queries return 0 for an out-of-range phase instead of throwing.
        /// </summary>
        public double PhaseUnionMs(int phase)
        {
            if (phase < 0 || phase >= PhaseCount)
                return 0.0;
            return phaseUnionMs[phase];
        }

        public double PhaseExclusiveMs(int phase)
        {
            if (phase < 0 || phase >= PhaseCount)
                return 0.0;
            return phaseExclusiveMs[phase];
        }

        public double PhaseMaxFrameMs(int phase)
        {
            if (phase < 0 || phase >= PhaseCount)
                return 0.0;
            return phaseMaxFrameMs[phase];
        }

        public long PhaseOverBudgetFrames(int phase)
        {
            if (phase < 0 || phase >= PhaseCount)
                return 0;
            return phaseOverBudget[phase];
        }

        public double PhaseShareMs(int phase)
        {
            if (phase < 0 || phase >= PhaseCount)
                return 0.0;
            return PhaseSharesMs[phase];
        }

        public string PhaseName(int phase)
        {
            if (phase < 0 || phase >= PhaseCount)
                return "?";
            return PhaseNames[phase];
        }

        /// <summary>
        /// Increments only the aggregate deferral count, with no class or stream attached.
        /// </summary>
        public void NoteDeferred()
        {
            deferredCount++;
        }

        /// <summary>
        /// Records that a work item of this class was put off. Bulk deferrals also feed
        /// bulkDeferredThisFrame, which EndFrame uses to count starved frames.
        /// </summary>
        public void NoteWorkDeferred(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return;
            workDeferred[workClass]++;
            deferredCount++;
            if (workClass == WorkClassBulk)
                bulkDeferredThisFrame++;
        }

        /// <summary>
        /// Returns the smoothed estimate, with a floor of 0.01 ms; before any SettleWork call it
        /// returns 0.01 ms.
        /// </summary>
        public double WorkEstimateMs(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return WorkEstimateFloorMs;
            double estimate = workEstimateMs[workClass];
            return estimate < WorkEstimateFloorMs ? WorkEstimateFloorMs : estimate;
        }

        public long WorkEstimateOutliers(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return 0;
            return workEstimateOutliers[workClass];
        }

        public double WorkClassShareMsOf(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return 0.0;
            return WorkClassShareMs[workClass];
        }

        public string WorkClassName(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return "?";
            return WorkClassNames[workClass];
        }

        /// <summary>
        /// Maps a class and peer to a slot in the 24-entry stream arrays, or to -1 when either is
        /// out of range. Every public stream method ignores -1.
        /// </summary>
        private static int StreamIndexOf(int workClass, int peer)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return -1;
            if (peer < 0 || peer >= WorkStreamPeers)
                return -1;
            return workClass * WorkStreamPeers + peer;
        }

        /// <summary>
        /// Marks a stream as having work. A stream that is already waiting keeps its earlier start
        /// and only refreshes its last-seen time. An arrival stamped earlier than the recorded
        /// start, or a stream that was not ready, sets the start to arrivedMs.
        /// </summary>
        public void NoteStreamWaiting(int workClass, int peer, double arrivedMs)
        {
            int index = StreamIndexOf(workClass, peer);
            if (index < 0)
                return;
            if (streamReady[index] && streamWaitSince[index] <= arrivedMs)
            {
                streamLastSeenMs[index] = arrivedMs;
                return;
            }
            streamReady[index] = true;
            streamWaitSince[index] = arrivedMs;
            streamLastSeenMs[index] = arrivedMs;
        }

        /// <summary>
        /// A stream counts as live only if it is ready and was reported within the last 2000 ms.
        /// </summary>
        private bool StreamLive(int index, double now)
        {
            if (streamReady[index])
                return now - streamLastSeenMs[index] <= StreamStaleMs;
            return false;
        }

        /// <summary>
        /// Ends the wait but keeps the stream's counters, credit and last-seen time.
        /// </summary>
        public void ClearStreamWaiting(int workClass, int peer)
        {
            int index = StreamIndexOf(workClass, peer);
            if (index < 0)
                return;
            streamReady[index] = false;
            streamWaitSince[index] = 0.0;
        }

        /// <summary>
        /// Returns 0 for a stream that is stale or not ready, even if it was waiting earlier.
        /// </summary>
        public double StreamWaitMs(int workClass, int peer, double now)
        {
            int index = StreamIndexOf(workClass, peer);
            if (index < 0 || !StreamLive(index, now))
                return 0.0;
            return now - streamWaitSince[index];
        }

        public long StreamGrants(int workClass, int peer)
        {
            int index = StreamIndexOf(workClass, peer);
            return index >= 0 ? streamGrants[index] : 0;
        }

        public long StreamDeferred(int workClass, int peer)
        {
            int index = StreamIndexOf(workClass, peer);
            return index >= 0 ? streamDeferred[index] : 0;
        }

        public int StreamCredit(int workClass, int peer)
        {
            int index = StreamIndexOf(workClass, peer);
            return index >= 0 ? streamCredit[index] : 0;
        }

        /// <summary>
        /// Largest recorded wait among this class's streams that are currently ready; streams that
        /// have been cleared are left out.
        /// </summary>
        public double StreamMaxWaitMs(int workClass)
        {
            double max = 0.0;
            for (int peer = 0; peer < WorkStreamPeers; peer++)
            {
                int index = StreamIndexOf(workClass, peer);
                if (index >= 0 && streamReady[index] && streamMaxWaitMs[index] > max)
                    max = streamMaxWaitMs[index];
            }
            return max;
        }

        /// <summary>
        /// Sums the refusals over the class's eight peers. The two following methods sum the urgent
        /// and elevated grants in the same way.
        /// </summary>
        public long StreamRefusals(int workClass)
        {
            long total = 0;
            for (int peer = 0; peer < WorkStreamPeers; peer++)
            {
                int index = StreamIndexOf(workClass, peer);
                if (index >= 0)
                    total += streamRefusals[index];
            }
            return total;
        }

        public long StreamUrgentGrants(int workClass)
        {
            long total = 0;
            for (int peer = 0; peer < WorkStreamPeers; peer++)
            {
                int index = StreamIndexOf(workClass, peer);
                if (index >= 0)
                    total += streamUrgentGrants[index];
            }
            return total;
        }

        public long StreamElevatedGrants(int workClass)
        {
            long total = 0;
            for (int peer = 0; peer < WorkStreamPeers; peer++)
            {
                int index = StreamIndexOf(workClass, peer);
                if (index >= 0)
                    total += streamElevatedGrants[index];
            }
            return total;
        }

        public long StreamStarvedWaits { get { return streamStarvedWaits; } }
        public long StreamUrgentGrantsTotal { get { return streamUrgentGrantsTotal; } }
        public long BaselineUrgentOverShare { get { return workBaselineUrgentOverShare; } }

        /// <summary>
        /// True when some other peer's live stream of this class has waited 50 ms or more. A
        /// non-elevated bulk request yields to such a stream.
        /// </summary>
        private bool StreamAhead(int workClass, int callerPeer, double now)
        {
            for (int peer = 0; peer < WorkStreamPeers; peer++)
            {
                if (peer == callerPeer)
                    continue;
                int index = StreamIndexOf(workClass, peer);
                if (index >= 0 && StreamLive(index, now) && now - streamWaitSince[index] >= StreamElevateWaitMs)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false in every case, so a refusal path can record and return in one statement.
        /// Refusals of urgent streams are also counted as starved waits.
        /// </summary>
        private bool RefuseStream(int index, bool urgent)
        {
            streamRefusals[index]++;
            if (urgent)
                streamStarvedWaits++;
            return false;
        }

        /// <summary>
        /// Stream-aware form of TryReserveWork: same class rules, plus urgency, yielding and
        /// per-stream bookkeeping. It returns false when disabled, outside a frame, or when class
        /// or peer is out of range; on true, the caller does the work and should later pass the
        /// actual cost to SettleWork.
        /// </summary>
        public bool TryReserveWorkFor(int workClass, int peer, double estimateMs, double now)
        {
            if (!Enabled || workClass < 0 || workClass >= WorkClassCount)
                return false;
            if (!frameOpen)
                return false;
            int index = StreamIndexOf(workClass, peer);
            if (index < 0)
                return false;
            if (estimateMs < 0.0)
                estimateMs = 0.0;

            // Wait age is taken from readiness alone, without the stale check. A stream that is
            // not ready has waited 0, so it can be neither elevated nor urgent.
            double waited = streamReady[index] ? now - streamWaitSince[index] : 0.0;
            bool elevated = waited >= StreamElevateWaitMs;
            bool urgent = waited >= StreamUrgentWaitMs;

            // Control and baseline are limited only by their own share. They do not yield to other
            // peers and do not check the frame remainder unless the share is exceeded.
            if (workClass == WorkClassControl || workClass == WorkClassBaseline)
            {
                if (workUsedMs[workClass] + estimateMs > WorkClassShareMs[workClass])
                {
                    // Going over the share needs an urgent stream (150 ms or more of waiting) and
                    // enough frame left for the estimate. For example, control with 0.40 ms used
                    // and a 0.10 ms request (0.50 > 0.45) is granted at 150 ms of waiting if
                    // RemainingMsAt is 1.0.
                    if (!urgent || RemainingMsAt(now) < estimateMs)
                    {
                        streamRefusals[index]++;
                        return false;
                    }
                    workBaselineUrgentOverShare++;
                }
                workUsedMs[workClass] += estimateMs;
                workGranted[workClass]++;
                workGrantedMs[workClass] += estimateMs;
                if (workClass == WorkClassControl && bulkDeferredThisFrame > 0)
                    controlServedWhileBulkDeferred++;
            }
            else
            {
                // Bulk only: unless this stream is itself elevated, it is refused while another
                // peer's live bulk stream has waited 50 ms or more.
                if (!elevated && StreamAhead(workClass, peer, now))
                    return RefuseStream(index, urgent);

                bool overdue = (long)frameId - bulkLastServedFrame >= BulkServiceWindowFrames;
                double remaining = RemainingMsAt(now);
                if (!overdue)
                {
                    // Outside the overdue path, bulk may use only frame time beyond what control
                    // could still claim. For example, with 0.3 ms remaining and control having
                    // used 0.1 of its 0.45, controlLeft is 0.35 and 0.3 - 0.35 is below any
                    // estimate, so the request is refused.
                    double controlLeft = WorkClassShareMs[WorkClassControl] - workUsedMs[WorkClassControl];
                    if (controlLeft < 0.0)
                        controlLeft = 0.0;
                    if (remaining - controlLeft < estimateMs)
                        return RefuseStream(index, urgent);
                    // The bulk share is 0.05 ms per frame. A request that would pass it is refused
                    // unless the stream is urgent and the frame remainder covers the estimate.
                    if (workUsedMs[WorkClassBulk] + estimateMs > WorkClassShareMs[WorkClassBulk] && (!urgent || remaining < estimateMs))
                        return RefuseStream(index, urgent);
                }
                else
                {
                    // Once bulk has gone 20 frames without a grant, the share and control checks
                    // are skipped; any positive remainder is enough, whatever the estimate.
                    if (remaining <= 0.0)
                        return RefuseStream(index, urgent);
                    workOverdueGrants[WorkClassBulk]++;
                }
                // A granted bulk request marks bulk as served this frame and clears the deferral
                // count, which resets both the overdue window and starvation tracking.
                workUsedMs[workClass] += estimateMs;
                workGranted[workClass]++;
                workGrantedMs[workClass] += estimateMs;
                bulkLastServedFrame = frameId;
                bulkDeferredThisFrame = 0;
            }

            streamGrants[index]++;
            if (elevated)
                streamElevatedGrants[index]++;
            if (urgent)
            {
                streamUrgentGrants[index]++;
                streamUrgentGrantsTotal++;
            }
            // The wait that ended with this grant is recorded as a maximum before the wait is
            // restarted.
            if (waited > streamMaxWaitMs[index])
                streamMaxWaitMs[index] = waited;
            if (streamCredit[index] > 0)
                streamCredit[index]--;
            // For a stream that is still ready, the next wait is measured from this grant.
            if (streamReady[index])
            {
                streamWaitSince[index] = now;
                streamLastSeenMs[index] = now;
            }
            return true;
        }

        /// <summary>
        /// Records a put-off request for one stream. It also updates the class and aggregate
        /// deferral counts as NoteWorkDeferred does, so calling both for one item counts it twice.
        /// </summary>
        public void NoteStreamDeferred(int workClass, int peer, double now)
        {
            int index = StreamIndexOf(workClass, peer);
            if (index < 0)
                return;
            streamDeferred[index]++;
            if (streamCredit[index] < MaxStreamCredit)
                streamCredit[index]++;
            if (workClass >= 0 && workClass < WorkClassCount)
                workDeferred[workClass]++;
            deferredCount++;
            if (workClass == WorkClassBulk)
                bulkDeferredThisFrame++;
            double waited = streamReady[index] ? now - streamWaitSince[index] : 0.0;
            if (waited > streamMaxWaitMs[index])
                streamMaxWaitMs[index] = waited;
        }

        /// <summary>
        /// Charges bytes to the shared 4 MiB window before a transfer starts. Negative sizes count
        /// as zero. A transfer that does not fit is refused and nothing is charged.
        /// </summary>
        public bool TryBeginBulkTransfer(long bytes)
        {
            if (bytes < 0)
                bytes = 0;
            if (bytes > MaxBulkTransferBytes)
            {
                bulkTransferRejects++;
                return false;
            }
            // For example, 3 MiB already pending plus a 1.5 MiB transfer makes 4.5 MiB, which is
            // over 4 MiB, so the transfer is refused.
            if (bulkPendingBytes + bytes > BulkWindowBytes)
            {
                bulkTransferRejects++;
                return false;
            }
            bulkPendingBytes += bytes;
            bulkTransfersStarted++;
            if (bulkPendingBytes > bulkPendingPeak)
                bulkPendingPeak = bulkPendingBytes;
            if (bulkPendingBytes > BulkWindowBytes)
                bulkWindowViolations++;
            return true;
        }

        /// <summary>
        /// Gives back bytes charged by TryBeginBulkTransfer; the caller must pass the same size it
        /// began with. The total is clamped at zero, and a refused transfer must not be ended.
        /// </summary>
        public void EndBulkTransfer(long bytes)
        {
            if (bytes < 0)
                bytes = 0;
            bulkPendingBytes -= bytes;
            if (bulkPendingBytes < 0)
                bulkPendingBytes = 0;
            bulkTransfersDone++;
        }

        public long BulkPendingBytes { get { return bulkPendingBytes; } }
        public long BulkPendingPeak { get { return bulkPendingPeak; } }
        public long BulkTransferRejects { get { return bulkTransferRejects; } }
        public long BulkWindowViolations { get { return bulkWindowViolations; } }
        public long BulkTransfersDone { get { return bulkTransfersDone; } }
        public long BulkTransfersStarted { get { return bulkTransfersStarted; } }

        /// <summary>
        /// Adds bytes queued for one peer. It refuses, and counts the refusal, when the add would
        /// pass 256 KiB; otherwise it updates the peak and the pause latch. An out-of-range peer
        /// counts an index violation and returns false.
        /// </summary>
        public bool TryNotePeerPendingBytes(int peer, int bytes, double nowSeconds)
        {
            if (peer < 0 || peer >= MaxPeers)
            {
                peerPendingIndexViolations++;
                return false;
            }
            // Zero or negative byte counts are accepted as no-ops and leave every counter
            // unchanged.
            if (bytes <= 0)
                return true;
            // For example, 250 KiB pending plus 8 KiB makes 258 KiB, which is over 256 KiB, so the
            // add is refused. The cap is checked even while the peer is paused.
            if (peerPendingBytes[peer] + bytes > PeerPendingHardCapBytes)
            {
                peerPendingRefusals[peer]++;
                return false;
            }
            // The pending age is measured from the moment the count rises from zero; later adds do
            // not move it.
            if (peerPendingBytes[peer] == 0)
                peerPendingSinceSeconds[peer] = nowSeconds;
            peerPendingBytes[peer] += bytes;
            if (peerPendingBytes[peer] > peerPendingPeakBytes[peer])
                peerPendingPeakBytes[peer] = peerPendingBytes[peer];
            UpdatePeerPendingLatch(peer);
            return true;
        }

        /// <summary>
        /// Removes bytes that were sent or dropped for a peer. Releases are never refused.
        /// Releasing more than is pending clamps the count to zero and counts a release violation.
        /// </summary>
        public void ReleasePeerPendingBytes(int peer, int bytes)
        {
            if (peer < 0 || peer >= MaxPeers)
            {
                peerPendingIndexViolations++;
                return;
            }
            if (bytes <= 0)
                return;
            peerPendingBytes[peer] -= bytes;
            if (peerPendingBytes[peer] < 0)
            {
                peerPendingBytes[peer] = 0;
                peerPendingReleaseViolations++;
            }
            peerPendingReleases[peer]++;
            if (peerPendingBytes[peer] == 0)
                peerPendingSinceSeconds[peer] = 0.0;
            UpdatePeerPendingLatch(peer);
        }

        /// <summary>
        /// Hysteresis on pending bytes. For example, reaching 130 KiB pauses the peer; dropping to
        /// 100 KiB keeps it paused; dropping to 60 KiB resumes it.
        /// </summary>
        private void UpdatePeerPendingLatch(int peer)
        {
            if (peerPendingBytes[peer] > PeerPendingPauseBytes)
            {
                peerPendingPaused[peer] = true;
                return;
            }
            if (peerPendingBytes[peer] < PeerPendingResumeBytes)
                peerPendingPaused[peer] = false;
        }

        public long PeerPendingBytes(int peer)
        {
            if (peer < 0 || peer >= MaxPeers)
                return 0;
            return peerPendingBytes[peer];
        }

        /// <summary>
        /// Age of the oldest unreleased pending bytes, in milliseconds, from times given in
        /// seconds; zero when nothing is pending.
        /// </summary>
        public double PeerPendingAgeMs(int peer, double nowSeconds)
        {
            if (peer < 0 || peer >= MaxPeers)
                return 0.0;
            if (peerPendingBytes[peer] == 0)
                return 0.0;
            double ageMs = (nowSeconds - peerPendingSinceSeconds[peer]) * 1000.0;
            return ageMs < 0.0 ? 0.0 : ageMs;
        }

        public bool PeerPendingPaused(int peer)
        {
            if (peer < 0 || peer >= MaxPeers)
                return false;
            return peerPendingPaused[peer];
        }

        /// <summary>
        /// True once pending bytes have reached exactly the cap, since adds cannot pass it.
        /// </summary>
        public bool PeerPendingAtHardCap(int peer)
        {
            if (peer < 0 || peer >= MaxPeers)
                return false;
            return peerPendingBytes[peer] >= PeerPendingHardCapBytes;
        }

        public long PeerPendingPeakBytes(int peer)
        {
            if (peer < 0 || peer >= MaxPeers)
                return 0;
            return peerPendingPeakBytes[peer];
        }

        public long PeerPendingRefusals(int peer)
        {
            if (peer < 0 || peer >= MaxPeers)
                return 0;
            return peerPendingRefusals[peer];
        }

        public long PeerPendingReleases(int peer)
        {
            if (peer < 0 || peer >= MaxPeers)
                return 0;
            return peerPendingReleases[peer];
        }

        public long PeerPendingIndexViolations { get { return peerPendingIndexViolations; } }
        public long PeerPendingReleaseViolations { get { return peerPendingReleaseViolations; } }

        /// <summary>
        /// Class-level reservation without stream tracking. Control and baseline must fit their
        /// share outright, with no urgency override. Bulk uses the same frame-remainder and overdue
        /// rules as TryReserveWorkFor, without yielding to other peers.
        /// </summary>
        public bool TryReserveWork(int workClass, double estimateMs, double now)
        {
            if (!Enabled || workClass < 0 || workClass >= WorkClassCount)
                return false;
            if (!frameOpen)
                return false;
            if (estimateMs < 0.0)
                estimateMs = 0.0;
            if (workClass == WorkClassControl || workClass == WorkClassBaseline)
            {
                if (workUsedMs[workClass] + estimateMs > WorkClassShareMs[workClass])
                    return false;
                workUsedMs[workClass] += estimateMs;
                workGranted[workClass]++;
                workGrantedMs[workClass] += estimateMs;
                if (workClass == WorkClassControl && bulkDeferredThisFrame > 0)
                    controlServedWhileBulkDeferred++;
                return true;
            }
            bool overdue = (long)frameId - bulkLastServedFrame >= BulkServiceWindowFrames;
            double remaining = RemainingMsAt(now);
            if (!overdue)
            {
                double controlLeft = WorkClassShareMs[WorkClassControl] - workUsedMs[WorkClassControl];
                if (controlLeft < 0.0)
                    controlLeft = 0.0;
                // Bulk must leave control's unused share available within the frame remainder; see
                // the worked case in TryReserveWorkFor.
                if (remaining - controlLeft < estimateMs)
                    return false;
                if (workUsedMs[WorkClassBulk] + estimateMs > WorkClassShareMs[WorkClassBulk])
                    return false;
            }
            else
            {
                // Overdue path: any positive remainder grants the request, whatever the estimate.
                if (remaining <= 0.0)
                    return false;
                workOverdueGrants[WorkClassBulk]++;
            }
            workUsedMs[workClass] += estimateMs;
            workGranted[workClass]++;
            workGrantedMs[workClass] += estimateMs;
            bulkLastServedFrame = frameId;
            bulkDeferredThisFrame = 0;
            return true;
        }

        /// <summary>
        /// Corrects a grant's charge once the actual cost is known, and updates the class estimate.
        /// It can be called outside a frame; the correction then lands in workUsedMs until the next
        /// BeginFrame clears it.
        /// </summary>
        public void SettleWork(int workClass, double estimateMs, double actualMs)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return;
            if (actualMs < 0.0)
                actualMs = 0.0;
            double share = WorkClassShareMs[workClass];
            // A sample above four times the share is counted as an outlier, but it still enters
            // the charge and the estimate, clipped to the share.
            if (actualMs > share * 4.0)
                workEstimateOutliers[workClass]++;
            if (actualMs > share)
                actualMs = share;
            // Debt is actual cost minus the reserved estimate; it may be negative, which returns
            // time to the class. For example, a 0.02 ms bulk reservation that actually took 0.3 ms
            // is clipped to 0.05, adding 0.03 to the class usage.
            double debt = actualMs - estimateMs;
            workUsedMs[workClass] += debt;
            if (workUsedMs[workClass] < 0.0)
                workUsedMs[workClass] = 0.0;
            // Only the part of a debt above twice the share is added to workSettleAbsMs.
            double cap = 2.0 * share;
            if (debt > cap)
                workSettleAbsMs[workClass] += debt - cap;
            // Exponential smoothing with weight 0.25 on the new sample. Continuing the example, an
            // old estimate of 0.02 becomes 0.015 + 0.0125 = 0.0275 ms.
            double estimate = workEstimateMs[workClass] * 0.75 + actualMs * 0.25;
            if (estimate > share)
                estimate = share;
            workEstimateMs[workClass] = estimate < WorkEstimateFloorMs ? WorkEstimateFloorMs : estimate;
        }

        public long WorkGranted(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return 0;
            return workGranted[workClass];
        }

        public double WorkGrantedMs(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return 0.0;
            return workGrantedMs[workClass];
        }

        public long WorkDeferredCount(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return 0;
            return workDeferred[workClass];
        }

        public long WorkOverdueGrants(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return 0;
            return workOverdueGrants[workClass];
        }

        public double WorkSettleAbsMs(int workClass)
        {
            if (workClass < 0 || workClass >= WorkClassCount)
                return 0.0;
            return workSettleAbsMs[workClass];
        }

        public long BulkStarvedFrames { get { return bulkStarvedFrames; } }
        public long ControlServedWhileBulkDeferred { get { return controlServedWhileBulkDeferred; } }

        public void NoteUnschedulable()
        {
            unschedulableCount++;
        }

        /// <summary>
        /// Counts one create against the class's per-frame quota. It returns false when disabled,
        /// outside a frame, for an unknown class, or once the quota is used up; the caller should
        /// then keep the item and note the deferral.
        /// </summary>
        public bool TryConsumeCreate(int createClass)
        {
            if (!Enabled || createClass < 0 || createClass >= CreateClassCount)
                return false;
            if (!frameOpen)
                return false;
            if (createUsed[createClass] >= CreateQuota[createClass])
                return false;
            createUsed[createClass]++;
            createGranted[createClass]++;
            return true;
        }

        /// <summary>
        /// Create check with a time bound. A non-finite clock value refuses the request. For the
        /// enemy class it only forwards to the quota check.
        /// </summary>
        public bool TryConsumeCreate(int createClass, double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now))
                return false;
            // Projectile creates past the first 12 in a frame also need the frame remainder to
            // cover one more create's estimated cost. Below 12 only the 128 quota applies.
            if (createClass == CreateClassProjectile
                && createUsed[createClass] >= ProjectileCreateMinimumPerFrame
                && RemainingMsAt(now) < projectileCreateEstimateMs)
                return false;
            return TryConsumeCreate(createClass);
        }

        /// <summary>
        /// Feeds one measured projectile create time into the estimate. NaN, infinite or negative
        /// samples are ignored.
        /// </summary>
        public void SettleProjectileCreate(double elapsedMs)
        {
            if (double.IsNaN(elapsedMs) || double.IsInfinity(elapsedMs) || elapsedMs < 0.0)
                return;
            // The sample is clamped to [0.01, 4.0] ms and the estimate moves a quarter of the way
            // toward it. For example, 0.1 with a sample of 0.5 becomes 0.1 + 0.1 = 0.2.
            double sample = Math.Max(WorkEstimateFloorMs, Math.Min(BurstBudgetMs, elapsedMs));
            projectileCreateEstimateMs += (sample - projectileCreateEstimateMs) * 0.25;
        }

        /// <summary>
        /// The enemy spawn queue's calls, for the enemy create class.
        /// </summary>
        public bool TryConsumeCreate() { return TryConsumeCreate(CreateClassEnemy); }

        /// <summary>
        /// Enemy-class forms, matching the parameterless TryConsumeCreate above.
        /// </summary>
        public void NoteCreateDeferred() { NoteCreateDeferred(CreateClassEnemy); }

        /// <summary>
        /// Counts a create that did not get a grant, per class and in the aggregate deferral count.
        /// </summary>
        public void NoteCreateDeferred(int createClass)
        {
            if (createClass < 0 || createClass >= CreateClassCount)
                return;
            createDeferredItems[createClass]++;
            deferredCount++;
        }

        public int CreateQuotaFor(int createClass)
        {
            if (createClass < 0 || createClass >= CreateClassCount)
                return 0;
            return CreateQuota[createClass];
        }

        public long CreateGranted(int createClass)
        {
            if (createClass < 0 || createClass >= CreateClassCount)
                return 0;
            return createGranted[createClass];
        }

        public long CreateDeferredItems(int createClass)
        {
            if (createClass < 0 || createClass >= CreateClassCount)
                return 0;
            return createDeferredItems[createClass];
        }

        public int CreatePeakPerFrame(int createClass)
        {
            if (createClass < 0 || createClass >= CreateClassCount)
                return 0;
            return createPeakPerFrame[createClass];
        }

        /// <summary>
        /// Builds one space-separated key=value line from the totals since Reset, using the current
        /// bulk-window and stream state. The numeric formats follow the current culture, so the
        /// decimal separator depends on the thread's culture.
        /// </summary>
        public string ReportLine()
        {
            StringBuilder sb = new StringBuilder(220);
            sb.Append("FRAMEBUDGET frames=").Append(frames)
              .Append(" over=").Append(overBudgetFrames)
              .Append(" burst=").Append(burstFrames)
              .Append(" explained=").Append(explainedOverFrames)
              .Append(" deferred=").Append(deferredCount)
              .Append(" unschedulable=").Append(unschedulableCount)
              .Append(" stackOverflow=").Append(stackOverflows)
              .Append(" unionMax=").Append(maxUnionMs.ToString("0.00"))
              .Append(" unknownMax=").Append(maxUnknownMs.ToString("0.00"))
              .Append(" frameMax=").Append(maxFrameMs.ToString("0.0"));
            for (int phase = 0; phase < PhaseCount; phase++)
            {
                sb.Append(" ").Append(PhaseNames[phase])
                  .Append("Union=").Append(phaseUnionMs[phase].ToString("0.00"))
                  .Append("/x=").Append(phaseExclusiveMs[phase].ToString("0.00"))
                  .Append("/max=").Append(phaseMaxFrameMs[phase].ToString("0.00"))
                  .Append("/over=").Append(phaseOverBudget[phase]);
            }
            // The projectile create entry carries no quota field; only the enemy entry prints its
            // quota.
            sb.Append(" createEnemy=").Append(createGranted[CreateClassEnemy])
              .Append("/defer=").Append(createDeferredItems[CreateClassEnemy])
              .Append("/peak=").Append(createPeakPerFrame[CreateClassEnemy])
              .Append("/quota=").Append(CreateQuota[CreateClassEnemy])
              .Append(" createProj=").Append(createGranted[CreateClassProjectile])
              .Append("/defer=").Append(createDeferredItems[CreateClassProjectile])
              .Append("/peak=").Append(createPeakPerFrame[CreateClassProjectile]);
            for (int workClass = 0; workClass < WorkClassCount; workClass++)
            {
                sb.Append(" ").Append(WorkClassNames[workClass])
                  .Append("Granted=").Append(workGranted[workClass])
                  .Append("/defer=").Append(workDeferred[workClass])
                  .Append("/ms=").Append(workGrantedMs[workClass].ToString("0.00"))
                  .Append("/est=").Append(WorkEstimateMs(workClass).ToString("0.000"));
                if (workClass == WorkClassBulk)
                {
                    sb.Append("/overdue=").Append(workOverdueGrants[workClass])
                      .Append("/starvedFrames=").Append(bulkStarvedFrames);
                }
                if (workClass == WorkClassBaseline)
                    sb.Append("/urgentOverShare=").Append(workBaselineUrgentOverShare);
                sb.Append("/outliers=").Append(workEstimateOutliers[workClass]);
            }
            sb.Append(" controlWhileBulkDeferred=").Append(controlServedWhileBulkDeferred);
            // Stream totals are summed across the eight peers of each class; the remaining stream
            // fields come from the per-class query methods.
            for (int workClass = 0; workClass < WorkClassCount; workClass++)
            {
                long grants = 0;
                long deferred = 0;
                for (int peer = 0; peer < WorkStreamPeers; peer++)
                {
                    int index = StreamIndexOf(workClass, peer);
                    if (index >= 0)
                    {
                        grants += streamGrants[index];
                        deferred += streamDeferred[index];
                    }
                }
                sb.Append(" stream.").Append(WorkClassNames[workClass]).Append("=").Append(grants)
                  .Append("/defer=").Append(deferred)
                  .Append("/elev=").Append(StreamElevatedGrants(workClass))
                  .Append("/urgent=").Append(StreamUrgentGrants(workClass))
                  .Append("/waitMaxMs=").Append(StreamMaxWaitMs(workClass).ToString("0.0"))
                  .Append("/refused=").Append(StreamRefusals(workClass));
            }
            sb.Append(" streamStarvedWaits=").Append(streamStarvedWaits);
            sb.Append(" bulkWindow=pending=").Append(bulkPendingBytes)
              .Append("/peak=").Append(bulkPendingPeak)
              .Append("/cap=").Append(BulkWindowBytes)
              .Append("/transferCap=").Append(MaxBulkTransferBytes)
              .Append("/refused=").Append(bulkTransferRejects)
              .Append("/over=").Append(bulkWindowViolations)
              .Append("/started=").Append(bulkTransfersStarted)
              .Append("/done=").Append(bulkTransfersDone);
            return sb.ToString();
        }
    }
}
