// State of diagnostics: counters, profiling, allocation and perf recorders.
// Fields of EtgMultiplayerPlugin that the pieces use; each is declared here once.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // EtgMultiplayerPlugin.AdrenalineAndAllocHooks.cs
        private bool allocCameraHooked;
        private int allocFrames;
        private int allocGcCount;
        private int allocGcPrev;
        /// <summary>
        /// Static, like allocHookMark, allocHooksEnabled and allocHookTag below, so one value is
        /// shared by every plugin instance and static hook callbacks can read or change it without
        /// an instance reference. It starts at zero.
        /// </summary>
        private static int allocHookDepth;
        private static long allocHookMark;
        /// <summary>
        /// Static and false by default, so it stays off for every instance until some code sets it
        /// to true.
        /// </summary>
        private static bool allocHooksEnabled;
        private static int allocHookTag;
        private long allocInRenderSum;
        private long allocLateSum;
        private float allocLoadingClearAt;
        private long allocMarkA;
        private long allocMarkB;
        private long allocMarkC;
        /// <summary>
        /// Starts at -1 instead of the zero default that allocMarkA to allocMarkC keep. A value
        /// that has never been written can therefore be told apart from a recorded zero.
        /// allocMarkLate, allocMarkPostRender, allocMarkPreRender and allocPrevD start the same
        /// way.
        /// </summary>
        private long allocMarkD = -1;
        private long allocMarkLate = -1;
        private long allocMarkPostRender = -1;
        private long allocMarkPreRender = -1;
        private long allocMidSum;
        private long allocModSum;
        private int allocNegativeFrames;
        private long allocOtherSum;
        private long allocPostRenderSum;
        private long allocPreRenderSum;
        private long allocPreSum;
        private long allocPrevD = -1;
        private long allocProbeNs;
        /// <summary>
        /// Null until a camera is assigned. Unity can destroy the Camera while this field still
        /// holds it, and Unity's overloaded == then reports the field as null.
        /// </summary>
        private Camera allocRenderCamera;
        private long allocRenderSum;
        private float allocReportAt;
        private bool allocSelfTested;
        private float allocT0;
        private long allocTailSum;
        private float allocTB;
        private float allocTC;
        private float allocTD;
        private float allocTDprev;
        private float allocTLate;
        private float allocTPost;
        /// <summary>
        /// This field and allocTPostLast start at -1f rather than 0f, so an unset time differs from
        /// a time of zero.
        /// </summary>
        private float allocTPostFirst = -1f;
        private float allocTPostLast = -1f;
        private float allocTPre;
        /// <summary>
        /// Static counters and sums, shared across instances, so hook code can update them without
        /// holding a plugin reference.
        /// </summary>
        private static int hookAnimatorCalls;
        private static long hookAnimatorSum;
        private static double hookProjectileCalls;
        private static long hookProjectileSum;

        // EtgMultiplayerPlugin.AllocRecorderProbes.cs
        private int allocAnimCalls;
        private long allocAnimTicks;
        private int allocBaseSpriteCalls;
        private long allocBaseSpriteTicks;
        private int allocProjCalls;
        private long allocProjTicks;
        private bool allocRecCameraTripleReady;
        private int allocRecCount;
        private bool allocRecFlushed;
        private int allocRecGameplay;
        private bool allocRecHookTimersReady;
        private AllocRec allocRecLoad;
        private int allocRecLoading;
        private bool allocRecLoadSet;
        private AllocRec allocRecMaxHeap;
        private bool allocRecMaxHeapSet;
        private bool allocRecMethodTimersReady;
        private bool allocRecorderProbesHooked;
        private bool allocRecPending;
        private long allocRecPrevCpuTicks;
        private float allocRecPrevEngineMs;
        private int allocRecPrevGc;
        private int allocRecPrevGcBegin;
        private long allocRecPrevHeapDelta;
        private long allocRecPrevInR;
        private bool allocRecPrevLoading;
        private long allocRecPrevMid;
        private long allocRecPrevMod;
        private long allocRecPrevOther;
        private long allocRecPrevPostR;
        private long allocRecPrevPre;
        private long allocRecPrevPreR;
        private long allocRecPrevRender;
        private float allocRecPrevT0;
        private long allocRecPrevTail;
        private long allocRecPrevUsed;
        private int allocRecStopwatchInstalled;
        private bool allocRecSwAnimReady;
        // No tk2d sprite stopwatch is installed (InstallAllocRecorderProbes installs the animator and projectile
        // ones; tk2dSprite and tk2dBaseSprite are timed by name among the method timers, InstallAllocMethodTimers),
        // so the recorder prints its sprite fields n/a.
        private readonly bool allocRecSwBaseSpriteReady = false;
        /// <summary>
        /// Unlike the two readonly sprite flags around it, this flag is writable at any time.
        /// </summary>
        private bool allocRecSwProjReady;
        private readonly bool allocRecSwSpriteReady = false;
        /// <summary>
        /// Twenty slots allocated with each instance. Valid indexes are 0 to 19, and an index of 20
        /// or more throws IndexOutOfRangeException.
        /// </summary>
        private AllocRec[] allocRecTop = new AllocRec[20];
        private int allocSpriteCalls;
        private long allocSpriteTicks;
        private float allocTBeforeRender;
        private float allocTCanvasTail;

        // EtgMultiplayerPlugin.Combat.EnemyHits.cs
        private int statsInheritanceBlocked;
        private int statsRetainedRecords;
        private bool statsRetiredDirty;
        /// <summary>
        /// Allocated once per instance for reuse. Its contents stay between uses until it is
        /// cleared.
        /// </summary>
        private List<PlayerRunStats> statsRetiredScratch = new List<PlayerRunStats>();

        // EtgMultiplayerPlugin.FuselierTraps.cs
        private int hookCount;

        // EtgMultiplayerPlugin.MetersAndAllocTimers.cs
        private int allocCameraFrameId;
        private List<CameraTiming> allocCameras = new List<CameraTiming>();
        private int allocCameraSummaryFrameId;
        /// <summary>
        /// Static and zero at start, so one nesting depth is shared by every instance and every
        /// static patch that reads it.
        /// </summary>
        private static int allocMethodDepth;
        private int allocMethodOverflow;
        private int allocMethodPatchFailed;
        private int allocMethodSkipped;
        private int allocMethodsLate;
        private int allocMethodsUpdate;
        private bool allocMethodTimersInstalled;
        /// <summary>
        /// Static with no initializer, so it is null until code assigns a dictionary, and a lookup
        /// before that throws NullReferenceException. Each MethodBase key maps to one int, and
        /// adding a method that is already present throws ArgumentException.
        /// </summary>
        private static Dictionary<MethodBase, int> allocTimedIndex;

        // EtgMultiplayerPlugin.UpdateLoopAndFileLog.cs
        private bool? debugModeOverride;
        /// <summary>
        /// Null until a writer is opened. StreamWriter buffers text, so lines reach the file only
        /// on Flush, when AutoFlush is set, or on Dispose, and only Dispose releases the file
        /// handle.
        /// </summary>
        private StreamWriter fileLog;
        private bool fileLogDirty;
        private float fileLogFlushIn;
        private bool? godModeOverride;
        private float godModeTimer;
        private string readyFilePath;
        private int requestedListenPort;

        // EtgMultiplayerPlugin.EnemyDeathAndFloorHooks.cs
        private bool eraseHookLogged;

        // EtgMultiplayerPlugin.DiagnosticsAndShutdown.cs
        private uint statsApplyLast;
        private int statsApplyStale;
        private int statsChangedRecordsLast;
        private int statsChangedRecordsMax;
        private int statsIdentitiesApplied;
        private int statsRecordsSent;

        // EtgMultiplayerPlugin.PressureDoorsAndPerfItems.cs
        private int[] frameEventFrames;
        private string[] frameEventTags;
        private long frameEventTotal;
        private float[] frameSeries;
        private int frameSeriesDumps;
        private bool frameSeriesEnabled;
        private long frameSeriesTotal;
        private int frameSeriesWrite;
        /// <summary>
        /// 96 buckets with indexes 0 to 95. Every long[] histogram among these fields has the same
        /// length, so any bucket index valid for one is valid for all.
        /// </summary>
        private long[] perfCpuHistogram = new long[96];
        private double perfCpuMaxMs;
        private int perfCpuSamples;
        private long[] perfDelayHistogram = new long[96];
        private double perfDelayMaxMs;
        private int perfDelaySamples;
        private int perfDescheduledStalls;
        private int perfFrameExplainedOver;
        private int perfFrameGcOver;
        private long[] perfFrameHistogram = new long[96];
        private int perfFrameItems;
        private double perfFrameItemsMs;
        private int perfFrameItemsPeak;
        private double perfFrameMaxMs;
        private int perfFrameOver100;
        private int perfFrameOver50;
        private int perfFrameOverBudgetFrames;
        private double perfFrameOverBudgetMaxMs;
        private double perfFramePluginMs;
        /// <summary>
        /// A long counter, while the other perf sample counts here are ints.
        /// </summary>
        private long perfFrameSamples;
        private long[] perfFrameWorkHistogram = new long[96];
        private double perfFrameWorkMaxMs;
        private double perfFrameWorkMs;
        private int perfFrameWorkSamples;
        private double perfFrameWorstItemMs;
        private int perfGc0Total;
        private int perfGcStalls;
        /// <summary>
        /// Keyed by string with the default comparer, which is ordinal and case-sensitive, so names
        /// that differ only in case get separate entries.
        /// </summary>
        private Dictionary<string, PerfItemClass> perfItemClasses = new Dictionary<string, PerfItemClass>();
        private int perfItemClassOverflow;
        private int perfLastGc0;
        private long[] perfPluginHistogram = new long[96];
        private double perfPluginMaxMs;
        private int perfPluginSamples;
        private long[] perfReceiveHistogram = new long[96];
        private double perfReceiveMaxMs;
        private int perfReceiveSamples;
        private double perfReceiveTotalMs;
        private double perfSingleItemMaxMs;
        private int perfStallsAttributed;
        private int perfStallsOther;
        /// <summary>
        /// Starts at -1 instead of 0, the same as profileWindowStart below, so an unset start
        /// differs from a start time of zero.
        /// </summary>
        private double perfWindowStart = -1;
        private bool profileFramePending;

        // EtgMultiplayerPlugin.Perf.Profiling.cs
        private float frameSeriesLastDump;
        private long[] perfAppliedDelayHistogram = new long[96];
        private double perfAppliedMaxMs;
        private int perfAppliedSamples;
        private double perfAppliedWindowMaxMs;
        /// <summary>
        /// Starts as an empty string rather than null, like perfAppliedWorstPhase, so string
        /// operations on it need no null check. perfDeferredWorstPhase has no initializer and
        /// starts null.
        /// </summary>
        private string perfAppliedWindowWorstPhase = "";
        private double perfAppliedWorstMs;
        private string perfAppliedWorstPhase = "";
        private float perfBurstLogAt;
        private bool perfCpuBaselineValid;
        private long[] perfDangerSpawnHistogram = new long[96];
        private double perfDangerSpawnMaxMs;
        private int perfDangerSpawnSamples;
        private long[] perfDangerTerminalHistogram = new long[96];
        private double perfDangerTerminalMaxMs;
        private int perfDangerTerminalSamples;
        private long[] perfDeferredHistogram = new long[96];
        private double perfDeferredMaxMs;
        private int perfDeferredSamples;
        private double perfDeferredTotalMs;
        private double perfDeferredWorstMs;
        private string perfDeferredWorstPhase;
        private int perfEnemySpawnPeakPerFrame;
        private int perfFrameEnemySpawns;
        private uint perfFrameId;
        private int perfFrameProjectileSpawns;
        private int perfGcWithWorkStalls;
        /// <summary>
        /// TimeSpan is a struct whose default is zero, so this holds TimeSpan.Zero until assigned.
        /// </summary>
        private TimeSpan perfLastCpu;
        private double perfLastFrameCpuMs;
        private bool perfLastFrameCpuValid;
        private int perfLastFrameGc0;
        /// <summary>
        /// Null until assigned. A Process object holds an operating-system handle that is released
        /// by Dispose.
        /// </summary>
        private Process perfProcess;
        private int perfSpawnPeakPerFrame;
        private float perfStallLogAt;
        private bool profileFrameLoading;
        /// <summary>
        /// Per-instance map from phase name to a double, with ordinal, case-sensitive keys.
        /// </summary>
        private Dictionary<string, double> profileFramePhases = new Dictionary<string, double>();
        private int profileInBytes;
        private int profileInPackets;
        private long profileMarkTicks;
        private double profilePendingSeconds;
        private double profileRealFrameMs;
        private double profileWindowStart = -1;

        // EtgMultiplayerPlugin.ProfileReportAndProjectilePool.cs
        private const int MAX_COMBAT_GHOSTS = 5;

        // EtgMultiplayerPlugin.Settlement.Receive.cs
        private uint closingStatsRevision;

        // EtgMultiplayerPlugin.SpiceAndPlayerStats.cs
        private bool hasStatsSnapshot;
        private int nextStatsSendEquipment;
        private int statsAccepted;
        private bool statsBaselineSent;
        private int statsCollected;
        private int statsCollectFailed;
        private int statsDedupSkipped;
        private long statsDiagFaults;
        private long statsDiagMeterFaults;
        private int statsDiagMeterRevision;
        private float statsDiagRepeatAt;
        private int statsDiagRevision;
        private int statsDiagStealthSlots;
        private float statsDiagTimer;
        private bool statsDirty;
        private Dictionary<Guid, StatsEquipmentTransfer> statsEquipment = new Dictionary<Guid, StatsEquipmentTransfer>();
        private Dictionary<Guid, int> statsEquipmentPages = new Dictionary<Guid, int>();
        private int statsFloor;
        /// <summary>
        /// 21 entries, the same length as statsScratch, so the two arrays line up index for index
        /// and a full-length Array.Copy between them fits.
        /// </summary>
        private float[] statsLastSent = new float[21];
        private List<int> statsMirrorScratch = new List<int>();
        private int statsNonFinite;
        private long statsRejected;
        private Dictionary<int, Peer> statsReportOwners = new Dictionary<int, Peer>();
        private int statsReportsSent;
        private int statsResendsQueued;
        private float[] statsScratch = new float[21];
        private int statsSelfDrift;
        private int statsSendSkipped;
        private float statsSendTimer;
        private int statsSlotMismatch;
        private int statsSnapshotRejected;
        private uint statsSnapshotRevision;
        private Dictionary<int, float[]> statsSnapshotRows = new Dictionary<int, float[]>();
        private int statsSnapshotsApplied;
        /// <summary>
        /// An empty array rather than null, so Length is 0 and a loop over it runs no iterations
        /// without needing a null check. statsSnapshotValues starts the same way.
        /// </summary>
        private int[] statsSnapshotSlots = new int[0];
        private float statsSnapshotTimer;
        private float[][] statsSnapshotValues = new float[0][];

        // EtgMultiplayerPlugin.TeleporterAndObstacleGhosts.cs
        private long worldTickDetailLines;
        /// <summary>
        /// One builder per instance. Reusing it needs Clear or Length = 0 first, or new text is
        /// appended after the previous line.
        /// </summary>
        private System.Text.StringBuilder worldTickLine = new System.Text.StringBuilder();
    }
}
