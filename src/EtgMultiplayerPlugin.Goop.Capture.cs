/*
 * Captures the host's goop changes as numbered operations for multiplayer sync, using Harmony
 * prefix, postfix, finalizer and transpiler hooks on DeadlyDeadlyGoopManager. Shape calls (circle,
 * ring, line, rectangle, remove circle) and their ignite, freeze and electrify variants are
 * published once, when the outermost call returns, and only if a nested cell hook or a prefix scan
 * proved that some cell changed. Standalone cell adds, removes and force clears go out as per-cell
 * operations; the same cell work inside a shape call is only counted. Prefixes and postfixes must
 * stay paired, because depth counters and per-call flags on the plugin carry state between them.
 * Every operation is appended to both a send batch and a bounded replay journal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Host tick stamped onto each recorded operation; the self-test also schedules its retries
        /// against it.
        /// </summary>
        private uint goopHostTick;
        private long goopStamps;
        private long goopExpiredReplayRejects;
        private long goopDefinitionOverflow;
        private long goopTransformUnknowns;
        private long goopSourceCauseZeroCaptured;
        /// <summary>
        /// Depth counters are raised in prefixes and lowered in postfixes or finalizers, and are
        /// never lowered below zero; a value above zero means the matching native call is on the
        /// stack.
        /// </summary>
        private int goopAddPointsDepth;
        private int goopAddPositionDepth;
        private int goopForceClearDepth;
        /// <summary>
        /// Static, so the lambdas handed to the timed-rectangle iterator wrapper can read and write
        /// it; it is compared by reference with the manager whose AddGoopedPosition is running.
        /// </summary>
        private static DeadlyDeadlyGoopManager goopTimedRectScope;
        private int goopCellReplayGuard;
        private bool goopRemoveCellPublishable;
        private bool goopForceClearPublishable;
        /// <summary>
        /// Result of the capture gate, computed once when the outermost AddPoints call is entered
        /// and reused by every nested AddGoopedPosition postfix until that call unwinds.
        /// </summary>
        private bool goopAddPointsAuthority;
        private long goopCellPublishedAdd;
        private long goopCellPublishedRemove;
        private long goopCellPublishedIgnite;
        private long goopCellPublishedForceClear;
        private long goopCellNestedPrim;
        private long goopCellNestedTransform;
        private long goopCellNestedAddPos;
        private long goopCellRmReadd;
        private long goopCellRmOp4;
        private long goopCellRmForceClear;
        private long goopCellRmAbsent;
        private long goopCellRmOther;
        private long goopCellRmBulkSnapshot;
        private long goopCellApplySuppressed;
        private long goopCellInstallSuppressed;
        private long goopCellAddArgs;
        private long goopCellDedupe;
        private long goopCellNoDefinition;
        private static readonly bool GoopCellSelfTestEnabled;
        private bool goopCellSelfTestDone;
        private int goopCellSelfTestAttempts;
        private int goopCellSelfTestFloor;
        private int goopCellSelfTestFloorAttempts;
        private uint goopCellSelfTestRetryAt;
        /// <summary>
        /// Cleared when the outermost shape or transform call is entered and set by nested hooks
        /// that prove a cell changed; the postfixes publish only when it is set.
        /// </summary>
        private bool goopPrimitiveChanged;
        private bool goopTransformChanged;
        /// <summary>
        /// Observation for the AddGoopedPosition call in progress; the prefix saves the outer one
        /// in Harmony state and the postfix restores it, so nested calls do not overwrite each
        /// other.
        /// </summary>
        private GoopAddObservation goopAddObservation;
        private bool goopCutCollecting;
        private long goopNativeCellAdds;
        private long goopNativeCellRemoves;
        private long goopNativeCellIgnites;
        private long goopNativeCellForceClears;
        private long goopNativeCellAddPointsCalls;
        /// <summary>
        /// Batch and journal receive the same records; only the journal is trimmed here.
        /// </summary>
        private readonly List<GoopOp> goopBatch = new List<GoopOp>();
        private readonly List<GoopOp> goopJournal = new List<GoopOp>();
        /// <summary>
        /// Starts at 1 and skips 0 when it wraps, so a recorded operation never has id 0.
        /// </summary>
        private ulong nextGoopOpId = 1UL;
        /// <summary>
        /// A negative value means nothing has been appended since the last reset; the first append
        /// stores the current unscaled time.
        /// </summary>
        private float goopFlushAt = -1f;
        /// <summary>
        /// Last unscaled time a refresh of each (manager, cell) was recorded, used to throttle
        /// repeated refreshes of the same cell.
        /// </summary>
        private readonly Dictionary<GoopCellRefreshKey, float> goopCellRefreshSentAt =
            new Dictionary<GoopCellRefreshKey, float>();
        /// <summary>
        /// Sends in the order they were recorded, so expired entries can be dropped from the front
        /// without scanning the dictionary.
        /// </summary>
        private readonly Queue<KeyValuePair<GoopCellRefreshKey, float>> goopCellRefreshExpiry =
            new Queue<KeyValuePair<GoopCellRefreshKey, float>>();

        /// <summary>
        /// Builds one shape operation from a native goop call and appends it. Invalid geometry, a
        /// manager without a definition, and a definition index equal to TrapOwnerFamily (counted
        /// as overflow) all drop the call silently.
        /// </summary>
        private static void GoopRecord(
            EtgMultiplayerPlugin plugin,
            DeadlyDeadlyGoopManager manager,
            byte op,
            float ax,
            float ay,
            float bx,
            float by,
            float cx,
            int sourceCause,
            bool suppressSplashes)
        {
            if (!GoopWire.IsGeometryValid(op, ax, ay, bx, by, cx))
                return;
            GoopDefinition definition = manager.goopDefinition;
            if (definition == null)
                return;
            ushort index = plugin.GoopDefinitionIndexFor(definition);
            if (index == TrapOwnerFamily)
            {
                plugin.goopDefinitionOverflow++;
                return;
            }
            // Lifespan is unbounded for remove-circle (op 4) and for goop that does not use a
            // lifespan; otherwise it is lifespan plus fade, so a 10 s lifespan with a 2 s fade
            // gives 12 s.
            plugin.goopStamps++;
            GoopOp entry = new GoopOp
            {
                op = op,
                definitionIndex = index,
                opId = plugin.nextGoopOpId++,
                tick = plugin.goopHostTick,
                recordedAt = BraveTime.ScaledTimeSinceStartup,
                lifespanSeconds = op == 4 || !definition.usesLifespan
                    ? float.MaxValue
                    : definition.lifespan + definition.fadePeriod
            };
            if (plugin.nextGoopOpId == 0UL)
                plugin.nextGoopOpId = 1UL;
            // A source cause of zero is still recorded; it is only counted.
            if (sourceCause == 0)
                plugin.goopSourceCauseZeroCaptured++;
            entry.sourceCauseId = GoopWire.EncodeSourceCause(sourceCause);
            entry.suppressSplashes = suppressSplashes;
            entry.ax = ax;
            entry.ay = ay;
            entry.bx = bx;
            entry.by = by;
            entry.cx = cx;
            GoopAppend(plugin, manager, entry);
        }

        private static void GoopAppend(
            EtgMultiplayerPlugin plugin,
            DeadlyDeadlyGoopManager manager,
            GoopOp record)
        {
            // Appends to both lists so one record id is shared by the live batch and the replay
            // journal.
            plugin.goopBatch.Add(record);
            plugin.goopJournal.Add(record);
            if (plugin.goopCutCollecting && manager != null)
                plugin.NoteGoopCutManagerOp(manager, record.opId);
            // The journal grows to 576 and is then cut back to 512: at 577 entries the oldest 65
            // are removed and counted as expired replay rejects.
            if (plugin.goopJournal.Count > 576)
            {
                int expired = plugin.goopJournal.Count - 512;
                plugin.goopJournal.RemoveRange(0, expired);
                plugin.goopExpiredReplayRejects += expired;
            }
            if (plugin.goopFlushAt < 0f)
                plugin.goopFlushAt = Time.unscaledTime;
        }

        /// <summary>
        /// Records a per-cell operation (11 add, 12 remove, 13 ignite, 14 force clear) with the
        /// cell coordinates in ax and ay and the fill fraction in bx. A null manager, as the
        /// force-clear postfix passes, gives definition index 0 instead of a lookup.
        /// </summary>
        private static void GoopRecordCell(
            EtgMultiplayerPlugin plugin,
            DeadlyDeadlyGoopManager manager,
            byte op,
            int x,
            int y,
            float fraction)
        {
            ushort definitionIndex = 0;
            if (manager != null)
            {
                GoopDefinition d = manager.goopDefinition;
                if (d == null)
                {
                    plugin.goopCellNoDefinition++;
                    return;
                }
                definitionIndex = plugin.GoopDefinitionIndexFor(d);
                if (definitionIndex == TrapOwnerFamily)
                {
                    plugin.goopDefinitionOverflow++;
                    return;
                }
            }
            GoopOp entry = new GoopOp
            {
                op = op,
                definitionIndex = definitionIndex,
                opId = plugin.nextGoopOpId++,
                tick = plugin.goopHostTick,
                recordedAt = BraveTime.ScaledTimeSinceStartup,
                lifespanSeconds = float.MaxValue,
                sourceCauseId = GoopWire.EncodeSourceCause(-1),
                suppressSplashes = false,
                ax = (float)x,
                ay = (float)y,
                bx = fraction,
                by = 0f,
                cx = 0f
            };
            if (plugin.nextGoopOpId == 0UL)
                plugin.nextGoopOpId = 1UL;
            GoopAppend(plugin, manager, entry);
            if (op == 11)
                plugin.goopCellPublishedAdd++;
            else if (op == 12)
                plugin.goopCellPublishedRemove++;
            else if (op == 13)
                plugin.goopCellPublishedIgnite++;
            else if (op == 14)
                plugin.goopCellPublishedForceClear++;
        }

        /// <summary>
        /// The exit call runs first, so the depth test below sees zero only for the outermost shape
        /// call; nested shape calls inside it are never published on their own.
        /// </summary>
        public static void GoopCirclePostfix(
            DeadlyDeadlyGoopManager __instance,
            Vector2 center,
            float radius,
            int sourceID,
            bool suppressSplashes)
        {
            GoopPrimitiveExit();
            EtgMultiplayerPlugin plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance) || plugin.goopPrimitiveDepth > 0
                || !plugin.goopPrimitiveChanged)
                return;
            GoopRecord(plugin, __instance, 0, center.x, center.y, radius,
                0f, 0f, sourceID, suppressSplashes);
        }

        public static void GoopRingPostfix(
            DeadlyDeadlyGoopManager __instance,
            Vector2 center,
            float minRadius,
            float maxRadius,
            int sourceID,
            bool suppressSplashes)
        {
            // Ring is op 1: minimum radius goes in bx and maximum radius in by.
            GoopPrimitiveExit();
            EtgMultiplayerPlugin plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance) || plugin.goopPrimitiveDepth > 0
                || !plugin.goopPrimitiveChanged)
                return;
            GoopRecord(plugin, __instance, 1, center.x, center.y, minRadius,
                maxRadius, 0f, sourceID, suppressSplashes);
        }

        public static void GoopLinePostfix(
            DeadlyDeadlyGoopManager __instance,
            Vector2 p1,
            Vector2 p2,
            float radius)
        {
            // Line is op 2 with the end point in bx and by and the radius in cx; its source is
            // always -1.
            GoopPrimitiveExit();
            EtgMultiplayerPlugin plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance) || plugin.goopPrimitiveDepth > 0
                || !plugin.goopPrimitiveChanged)
                return;
            GoopRecord(plugin, __instance, 2, p1.x, p1.y, p2.x, p2.y,
                radius, -1, false);
        }

        public static void GoopRectPostfix(
            DeadlyDeadlyGoopManager __instance,
            Vector2 min,
            Vector2 max)
        {
            // Rectangle is op 3 with the corners in ax, ay and bx, by.
            GoopPrimitiveExit();
            EtgMultiplayerPlugin plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance) || plugin.goopPrimitiveDepth > 0
                || !plugin.goopPrimitiveChanged)
                return;
            GoopRecord(plugin, __instance, 3, min.x, min.y, max.x, max.y,
                0f, -1, false);
        }

        public static void GoopRemoveCirclePostfix(
            DeadlyDeadlyGoopManager __instance,
            Vector2 center,
            float radius)
        {
            // Remove-circle is op 4; GoopRecord gives it an unbounded lifespan.
            GoopPrimitiveExit();
            EtgMultiplayerPlugin plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance) || plugin.goopPrimitiveDepth > 0
                || !plugin.goopPrimitiveChanged)
                return;
            GoopRecord(plugin, __instance, 4, center.x, center.y, radius,
                0f, 0f, -1, false);
        }

        /// <summary>
        /// Shared postfix for circle-shaped ignite, freeze and electrify calls; the operation code
        /// comes from the patched method's name, and a name outside the six known ones is counted
        /// and dropped.
        /// </summary>
        public static void GoopTransformPostfix(
            DeadlyDeadlyGoopManager __instance,
            Vector2 center,
            float radius,
            MethodBase __originalMethod)
        {
            GoopTransformExit();
            EtgMultiplayerPlugin plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance) || plugin.goopTransformDepth > 0
                || !plugin.goopTransformChanged)
                return;
            byte op;
            if (!GoopTransformKind(__originalMethod.Name, out op))
            {
                plugin.goopTransformUnknowns++;
                return;
            }
            GoopRecord(plugin, __instance, op, center.x, center.y, radius, 0f, 0f, -1, false);
        }

        /// <summary>
        /// Line form of the transform postfix: both end points and the radius are recorded.
        /// </summary>
        public static void GoopTransformLinePostfix(
            DeadlyDeadlyGoopManager __instance,
            Vector2 p1,
            Vector2 p2,
            float radius,
            MethodBase __originalMethod)
        {
            GoopTransformExit();
            EtgMultiplayerPlugin plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance) || plugin.goopTransformDepth > 0
                || !plugin.goopTransformChanged)
                return;
            byte op;
            if (!GoopTransformKind(__originalMethod.Name, out op))
            {
                plugin.goopTransformUnknowns++;
                return;
            }
            GoopRecord(plugin, __instance, op, p1.x, p1.y, p2.x, p2.y, radius, -1, false);
        }

        /// <summary>
        /// Maps the six transform method names to operation codes 5 to 10 (circle forms 5 to 7,
        /// line forms 8 to 10); any other name returns false with kind 0.
        /// </summary>
        private static bool GoopTransformKind(string name, out byte kind)
        {
            kind = 0;
            if (name == "IgniteGoopCircle")
                kind = 5;
            else if (name == "IgniteGoopLine")
                kind = 8;
            else if (name == "FreezeGoopCircle")
                kind = 6;
            else if (name == "FreezeGoopLine")
                kind = 9;
            else if (name == "ElectrifyGoopCircle")
                kind = 7;
            else if (name == "ElectrifyGoopLine")
                kind = 10;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Host authority without side effects: session started, hosting, and not inside network
        /// apply or native install. The capture gate below checks the same things but counts why it
        /// refused.
        /// </summary>
        private static bool GoopCellAuthorityHost(EtgMultiplayerPlugin plugin)
        {
            return plugin != null && plugin.sessionStarted && plugin.hosting
                && !plugin.applyingNetworkGoop && !plugin.goopNativeInstalling;
        }

        /// <summary>
        /// For a client, a refusal is counted as a local-author reject only when no apply, install,
        /// replay or nested goop scope is active, so cell changes caused by replaying host data are
        /// not counted.
        /// </summary>
        private static bool GoopCellCaptureGate(EtgMultiplayerPlugin plugin)
        {
            if (plugin == null || !plugin.sessionStarted)
                return false;
            if (!plugin.hosting)
            {
                if (!plugin.applyingNetworkGoop && !plugin.goopNativeInstalling
                    && plugin.goopCellReplayGuard == 0 && plugin.goopPrimitiveDepth == 0
                    && plugin.goopTransformDepth == 0 && plugin.goopAddPositionDepth == 0
                    && plugin.goopAddPointsDepth == 0 && plugin.goopForceClearDepth == 0)
                    plugin.goopLocalAuthorRejects++;
                return false;
            }
            if (plugin.applyingNetworkGoop)
            {
                plugin.goopCellApplySuppressed++;
                return false;
            }
            if (plugin.goopNativeInstalling)
            {
                plugin.goopCellInstallSuppressed++;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resetting the changed flag only on the outermost entry lets every nested hook contribute
        /// to one publish decision for the whole call.
        /// </summary>
        public static void GoopPrimitivePrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            if (plugin.goopPrimitiveDepth == 0)
                plugin.goopPrimitiveChanged = false;
            plugin.goopPrimitiveDepth++;
        }

        public static void GoopPrimitiveExit()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.goopPrimitiveDepth > 0)
                plugin.goopPrimitiveDepth--;
        }

        /// <summary>
        /// Wraps the iterator returned by the timed-rectangle coroutine and gives the wrapper
        /// accessors to goopTimedRectScope; the AddGoopedPosition hooks compare that field with
        /// their manager to treat adds from this coroutine as timer-driven cell operations.
        /// </summary>
        public static void GoopTimedRectIteratorPostfix(DeadlyDeadlyGoopManager __instance, ref IEnumerator __result)
        {
            if (__instance == null || __result == null)
                return;
            __result = new ScopedNativeIterator<DeadlyDeadlyGoopManager>(
                __result, __instance, () => goopTimedRectScope,
                value => goopTimedRectScope = value, null);
        }

        /// <summary>
        /// Same depth and reset rule as the shape prefix, for the transform family.
        /// </summary>
        public static void GoopTransformPrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            if (plugin.goopTransformDepth == 0)
                plugin.goopTransformChanged = false;
            plugin.goopTransformDepth++;
        }

        /// <summary>
        /// Before a circle transform runs, scans the cells it can reach and sets
        /// goopTransformChanged as soon as one cell would change, so the postfix publishes only
        /// effective transforms. A definition that cannot take the effect leaves the flag false,
        /// and unreadable native cells set it so the call is published without proof.
        /// </summary>
        public static void GoopTransformCirclePrefix(
            DeadlyDeadlyGoopManager __instance,
            Vector2 __0,
            float __1,
            MethodBase __originalMethod)
        {
            GoopTransformPrefix();
            EtgMultiplayerPlugin plugin = Instance;
            if (!GoopCellAuthorityHost(plugin) || plugin.goopTransformChanged)
                return;
            byte kind;
            if (!GoopTransformKind(__originalMethod.Name, out kind))
                return;
            GoopDefinition definition = __instance == null ? null : __instance.goopDefinition;
            if (definition == null || (kind == 5 && !definition.CanBeIgnited)
                || (kind == 6 && !definition.CanBeFrozen)
                || (kind == 7 && !definition.CanBeElectrified))
                return;
            // A non-null but empty cell map proves nothing would change, so the flag stays false.
            Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells
                = GoopNativeCells(__instance);
            if (cells == null)
            {
                plugin.goopTransformChanged = true;
                return;
            }
            if (cells.Count == 0)
                return;
            float size = DeadlyDeadlyGoopManager.GOOP_GRID_SIZE;
            // Cells are counted inward: minimum bounds round up and maximum bounds round down, and
            // the loops below include the maximum. For example, with x 3.0, radius 1.0 and
            // grid size 0.25, minX is 8, maxX is 16, and columns 8 to 16 are scanned.
            int minX = Mathf.CeilToInt((__0.x - __1) / size);
            int maxX = Mathf.FloorToInt((__0.x + __1) / size);
            int minY = Mathf.CeilToInt((__0.y - __1) / size);
            int maxY = Mathf.FloorToInt((__0.y + __1) / size);
            Vector2 center = __0 / size;
            // Squared radius in grid units; radius 1.0 with grid size 0.25 gives 4 cells and a
            // squared limit of 16.
            float radiusSquared = (__1 / size) * (__1 / size);
            for (int x = minX; x <= maxX; x++)
                for (int y = minY; y <= maxY; y++)
                {
                    // Ignite (kind 5) skips the distance test and checks every cell in the
                    // bounding square; freeze and electrify only check cells whose grid point lies
                    // inside the circle.
                    if (kind != 5
                        && (new Vector2(x, y) - center).sqrMagnitude > radiusSquared)
                        continue;
                    EtgMultiplayerPlugin.GoopNativeLightCell cell;
                    if (!plugin.GoopNativeTryReadLight(cells, new IntVector2(x, y), out cell))
                        continue;
                    bool changed;
                    switch (kind)
                    {
                        // Ignition counts as a change for a cell not yet on fire, or, when
                        // ignition shortens lifetime, for a cell whose lifespan is not yet
                        // overridden or still exceeds the ignited lifetime.
                        case 5:
                            changed = !cell.isOnFire || (definition.ignitionChangesLifetime
                                && (!cell.lifespanOverridden || cell.remainingLifespan > definition.ignitedLifetime));
                            break;
                        // Freeze counts as a change unless the cell is already frozen with its
                        // timer exactly at the freeze lifespan.
                        case 6:
                            changed = !cell.isFrozen || cell.remainingFreezeTimer != definition.freezeLifespan;
                            break;
                        // Electrify and any other kind reaching here count as a change only for an
                        // unfrozen cell with at least the fade period of lifespan left.
                        default:
                            changed = !cell.isFrozen && cell.remainingLifespan >= definition.fadePeriod;
                            break;
                    }
                    if (changed)
                        plugin.goopTransformChanged = true;
                    // The scan stops at the first change; for electrify it also stops after the
                    // first readable cell, so only that cell decides.
                    if (changed || kind == 7)
                        return;
                }
        }

        public static void GoopTransformExit()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.goopTransformDepth > 0)
                plugin.goopTransformDepth--;
        }

        /// <summary>
        /// Post-increment makes the gate run only on the outermost entry, so refusal counters rise
        /// once per outer AddPoints call rather than once per nesting level.
        /// </summary>
        public static void GoopAddPointsPrefix(DeadlyDeadlyGoopManager __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            if (plugin.goopAddPointsDepth++ == 0)
                plugin.goopAddPointsAuthority = GoopCellCaptureGate(plugin);
            if (plugin.goopAddPointsAuthority)
                plugin.goopNativeCellAddPointsCalls++;
        }

        /// <summary>
        /// Authority is cleared only when the outermost call unwinds.
        /// </summary>
        public static void GoopAddPointsPostfix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.goopAddPointsDepth > 0
                && --plugin.goopAddPointsDepth == 0)
                plugin.goopAddPointsAuthority = false;
        }

        /// <summary>
        /// Runs the same unwind as the postfix and returns the exception unchanged so Harmony
        /// rethrows it; a throwing AddPoints therefore still lowers the depth counter.
        /// </summary>
        public static Exception GoopAddPointsFinalizer(Exception __exception)
        {
            GoopAddPointsPostfix();
            return __exception;
        }

        /// <summary>
        /// Instruments the method that adds to m_goopedCells: a call to the creation hook after the
        /// single dictionary Add, and a duplicate of the indexer result passed to the refresh hook
        /// after the first indexer read that follows it. If the field or methods are missing, Add
        /// is called more than once, or no read follows it, the IL is returned unchanged and the
        /// hook is marked not installed.
        /// </summary>
        public static IEnumerable<CodeInstruction> GoopObserveAddTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            List<CodeInstruction> instructions = new List<CodeInstruction>(original);
            FieldInfo cells = AccessTools.Field(
                typeof(DeadlyDeadlyGoopManager), "m_goopedCells");
            MethodInfo add = cells == null ? null : cells.FieldType.GetMethod("Add");
            MethodInfo get = cells == null ? null : cells.FieldType.GetMethod("get_Item");
            int createAt = -1;
            int refreshAt = -1;
            for (int i = 0; add != null && get != null && i < instructions.Count; i++)
            {
                if (instructions[i].Calls(add))
                {
                    // A second Add call makes the creation point ambiguous, so instrumentation is
                    // abandoned.
                    if (createAt >= 0)
                    {
                        createAt = -1;
                        break;
                    }
                    createAt = i;
                }
                else if (createAt >= 0 && refreshAt < 0 && instructions[i].Calls(get))
                    refreshAt = i;
            }
            GoopAddObservationHook.installed = createAt >= 0 && refreshAt > createAt;
            if (!GoopAddObservationHook.installed)
                return instructions;
            Type type = typeof(EtgMultiplayerPlugin);
            // Dup keeps the original indexer result on the stack for the method's own code while
            // the hook consumes the copy.
            instructions.Insert(refreshAt + 1, new CodeInstruction(OpCodes.Dup));
            instructions.Insert(refreshAt + 2, new CodeInstruction(
                OpCodes.Call, AccessTools.Method(type, "GoopObserveAddRefresh")));
            // Inserted last because createAt is below refreshAt; inserting here first would shift
            // refreshAt by one and misplace the refresh hook.
            instructions.Insert(createAt + 1, new CodeInstruction(
                OpCodes.Call, AccessTools.Method(type, "GoopObserveAddCreation")));
            return instructions;
        }

        /// <summary>
        /// Marks the active observation as having created a new cell entry, which GoopAddChanged
        /// treats as a change without comparing state.
        /// </summary>
        public static void GoopObserveAddCreation()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.goopAddObservation.active)
                plugin.goopAddObservation.created = true;
        }

        /// <summary>
        /// Keeps the existing cell and a snapshot of it taken before the native code updates it, so
        /// the postfix can compare before and after.
        /// </summary>
        internal static void GoopObserveAddRefresh(
            DeadlyDeadlyGoopManager.GoopPositionData cell)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.goopAddObservation.active)
                return;
            plugin.goopAddObservation.refreshed = cell;
            plugin.goopAddObservation.hasBefore = GoopReadAddRefresh(
                cell, out plugin.goopAddObservation.before);
        }

        /// <summary>
        /// Opens an observation for one AddGoopedPosition call. On the host the outer observation
        /// is saved in Harmony state; the new one is active only with host authority and inside a
        /// shape call, an AddPoints call or the timed-rectangle scope of this same manager.
        /// </summary>
        public static void GoopAddPositionPrefix(
            DeadlyDeadlyGoopManager __instance,
            out GoopAddObservation __state)
        {
            __state = new GoopAddObservation();
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            plugin.goopAddPositionDepth++;
            // Clients only track depth; entered tells the postfix that this prefix ran with a
            // plugin instance.
            if (!plugin.hosting)
            {
                __state.entered = true;
                return;
            }
            __state = plugin.goopAddObservation;
            __state.entered = true;
            plugin.goopAddObservation = new GoopAddObservation
            {
                active = GoopCellAuthorityHost(plugin) && (plugin.goopPrimitiveDepth > 0
                    || plugin.goopAddPointsDepth > 0 || ReferenceEquals(goopTimedRectScope, __instance))
            };
        }

        /// <summary>
        /// Returns true when the same cell of the same manager was recorded less than 0.15 s ago in
        /// unscaled time. Otherwise it purges expired queue entries and records the current time;
        /// for example, sends at 10.00 and 10.10 throttle the second, while one at 10.20 is
        /// allowed.
        /// </summary>
        private bool ShouldThrottleGoopCellRefresh(
            DeadlyDeadlyGoopManager manager, IntVector2 cell)
        {
            if (manager == null)
                return false;
            float now = Time.unscaledTime;
            GoopCellRefreshKey key = new GoopCellRefreshKey
            {
                managerId = manager.GetInstanceID(),
                x = cell.x,
                y = cell.y
            };
            float lastSent;
            if (goopCellRefreshSentAt.TryGetValue(key, out lastSent)
                && now - lastSent < 0.15f)
                return true;
            while (goopCellRefreshExpiry.Count > 0
                && now - goopCellRefreshExpiry.Peek().Value >= 0.15f)
            {
                KeyValuePair<GoopCellRefreshKey, float> expired = goopCellRefreshExpiry.Dequeue();
                float expiredAt;
                // A key is removed only if the stored time still equals the queued time; a later
                // send for the same key has its own, newer queue entry and must keep its
                // dictionary entry.
                if (goopCellRefreshSentAt.TryGetValue(expired.Key, out expiredAt)
                    && expiredAt == expired.Value)
                    goopCellRefreshSentAt.Remove(expired.Key);
            }
            goopCellRefreshSentAt[key] = now;
            goopCellRefreshExpiry.Enqueue(new KeyValuePair<GoopCellRefreshKey, float>(key, now));
            return false;
        }

        /// <summary>
        /// Closes the observation opened by the prefix, restores the outer one, and decides whether
        /// this cell add is published as op 11. Harmony passes the original arguments by position:
        /// cell, fraction, suppress flag, source and frame.
        /// </summary>
        public static void GoopAddPositionPostfix(
            DeadlyDeadlyGoopManager __instance,
            IntVector2 __0,
            float __1,
            bool __2,
            int __3,
            int __4,
            GoopAddObservation __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !__state.entered)
                return;
            if (!plugin.hosting)
            {
                if (plugin.goopAddPositionDepth > 0)
                    plugin.goopAddPositionDepth--;
                return;
            }
            GoopAddObservation observation = plugin.goopAddObservation;
            plugin.goopAddObservation = __state;
            try
            {
                bool entrypoint = plugin.goopAddPointsDepth > 0;
                bool timerExit = !entrypoint && ReferenceEquals(goopTimedRectScope, __instance);
                // Inside a shape call, an effective add only marks the shape as changed; the shape
                // postfix publishes the whole call instead of each cell.
                if (observation.active && plugin.goopPrimitiveDepth > 0
                    && !plugin.goopPrimitiveChanged)
                    plugin.goopPrimitiveChanged = GoopAddChanged(ref observation);
                // Adds reached neither from AddPoints nor from the timed-rectangle scope are only
                // counted when the host has authority.
                if (!entrypoint && !timerExit)
                {
                    if (GoopCellAuthorityHost(plugin))
                        plugin.goopCellNestedAddPos++;
                    return;
                }
                // AddPoints reuses the gate result cached at its outermost entry; timer-driven
                // adds run the gate now.
                if (entrypoint)
                {
                    if (!plugin.goopAddPointsAuthority)
                        return;
                }
                else if (!GoopCellCaptureGate(plugin))
                    return;
                if (!observation.active || !GoopAddChanged(ref observation))
                    return;
                plugin.goopNativeCellAdds++;
                // Only the default suppress, source and frame arguments are published; others are
                // refused and logged for the first three and then every 50th refusal.
                if (__2 || __3 != -1 || __4 != -1)
                {
                    plugin.goopCellAddArgs++;
                    if (plugin.goopCellAddArgs <= 3L || plugin.goopCellAddArgs % 50L == 0L)
                        plugin.LogBoth(
                            "Goop AddCell refused: unexpected AddGoopedPosition arguments fraction="
                            + __1 + " suppress=" + __2 + " source=" + __3 + " frame=" + __4
                            + " (n=" + plugin.goopCellAddArgs + ")");
                    return;
                }
                // Fractions outside 0 to 1 from AddPoints are refused; NaN fails both comparisons
                // and is refused too.
                if (entrypoint && !(__1 >= 0f && __1 <= 1f))
                {
                    plugin.goopCellAddArgs++;
                    return;
                }
                // Throttling applies only when the refresh hook saw an existing cell; adds that
                // created a cell are not throttled here.
                if (observation.refreshed != null
                    && plugin.ShouldThrottleGoopCellRefresh(__instance, __0))
                    return;
                GoopRecordCell(plugin, __instance, 11, __0.x, __0.y, __1);
            }
            finally
            {
                if (plugin.goopAddPositionDepth > 0)
                    plugin.goopAddPositionDepth--;
            }
        }

        /// <summary>
        /// Creation, or a missing refresh hook, always counts as a change so nothing is lost. No
        /// refreshed cell means no change; otherwise an unreadable before or after state, or any
        /// difference between them, counts as a change.
        /// </summary>
        private static bool GoopAddChanged(ref GoopAddObservation observation)
        {
            if (observation.created || !GoopAddObservationHook.installed)
                return true;
            if (observation.refreshed == null)
                return false;
            GoopNativeAddRefresh after;
            return !observation.hasBefore || !GoopReadAddRefresh(observation.refreshed, out after)
                || !observation.before.SameAs(ref after);
        }

        /// <summary>
        /// Runs before the cell is removed, so the occupancy read here is the state before removal.
        /// The publishable flag is reset on every call and set only for a standalone removal of an
        /// occupied or unreadable cell.
        /// </summary>
        public static void GoopRemovePositionPrefix(
            DeadlyDeadlyGoopManager __instance,
            IntVector2 __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            plugin.goopRemoveCellPublishable = false;
            if (!GoopCellCaptureGate(plugin))
                return;
            plugin.goopNativeCellRemoves++;
            // A removal inside AddGoopedPosition is part of a re-add and is not published
            // separately.
            if (plugin.goopAddPositionDepth > 0)
            {
                plugin.goopCellRmReadd++;
                return;
            }
            // Inside a shape call, an occupied or unreadable cell marks the shape as changed
            // instead of producing its own operation.
            if (plugin.goopPrimitiveDepth > 0)
            {
                plugin.goopCellRmOp4++;
                bool proveOccupied;
                bool proveLight;
                if (!plugin.goopPrimitiveChanged
                    && (!plugin.GoopNativeCellState(__instance, __0, out proveOccupied, out proveLight)
                        || proveOccupied))
                    plugin.goopPrimitiveChanged = true;
                return;
            }
            // Inside a force clear, the same proof makes the force-clear postfix publish op 14
            // instead of a remove.
            if (plugin.goopForceClearDepth > 0)
            {
                plugin.goopCellRmForceClear++;
                bool proveOccupied;
                bool proveLight;
                if (!plugin.goopForceClearPublishable && (!plugin.GoopNativeCellState(
                        __instance, __0, out proveOccupied, out proveLight) || proveOccupied))
                    plugin.goopForceClearPublishable = true;
                return;
            }
            bool occupied;
            bool light;
            if (!plugin.GoopNativeCellState(__instance, __0, out occupied, out light))
            {
                plugin.goopCellRmOther++;
                plugin.goopRemoveCellPublishable = true;
                return;
            }
            if (!occupied)
            {
                plugin.goopCellRmAbsent++;
                return;
            }
            plugin.goopRemoveCellPublishable = true;
        }

        public static void GoopRemovePositionPostfix(
            DeadlyDeadlyGoopManager __instance,
            IntVector2 __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.goopRemoveCellPublishable)
                return;
            plugin.goopRemoveCellPublishable = false;
            // The journal holds at most 576 entries between appends, so this counts removals whose
            // record pushes it to 577 and triggers the trim back to 512.
            if (plugin.goopJournal.Count >= 576)
                plugin.goopCellRmBulkSnapshot++;
            GoopRecordCell(plugin, __instance, 12, __0.x, __0.y, 0f);
        }

        /// <summary>
        /// The gate result here only feeds the counter; the flag reset is set again by the remove
        /// prefix when a nested removal proves a cell was cleared.
        /// </summary>
        public static void GoopForceClearPrefix(IntVector2 __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            plugin.goopForceClearDepth++;
            bool authority = GoopCellCaptureGate(plugin);
            plugin.goopForceClearPublishable = false;
            if (authority)
                plugin.goopNativeCellForceClears++;
        }

        /// <summary>
        /// Publishes op 14 without a manager, so the record carries definition index 0; the finally
        /// block lowers the depth even when the flag is unset.
        /// </summary>
        public static void GoopForceClearPostfix(IntVector2 __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            try
            {
                if (!plugin.goopForceClearPublishable)
                    return;
                plugin.goopForceClearPublishable = false;
                GoopRecordCell(plugin, null, 14, __0.x, __0.y, 0f);
            }
            finally
            {
                if (plugin.goopForceClearDepth > 0)
                    plugin.goopForceClearDepth--;
            }
        }

        /// <summary>
        /// Decides whether a direct cell ignition is worth publishing; ignitions nested in shape,
        /// transform, add-position or AddPoints calls are counted and left to those calls. A
        /// definition that cannot ignite, an empty cell, or a cell whose light flag is already set
        /// leaves the flag false, while an unreadable cell state sets it.
        /// </summary>
        public static void GoopIgniteCellPrefix(
            DeadlyDeadlyGoopManager __instance,
            IntVector2 __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            plugin.goopIgniteCellPublishable = false;
            if (!GoopCellCaptureGate(plugin))
                return;
            plugin.goopNativeCellIgnites++;
            if (plugin.goopPrimitiveDepth > 0)
            {
                plugin.goopCellNestedPrim++;
                return;
            }
            if (plugin.goopTransformDepth > 0)
            {
                plugin.goopCellNestedTransform++;
                return;
            }
            if (plugin.goopAddPositionDepth > 0)
            {
                plugin.goopCellNestedAddPos++;
                return;
            }
            if (plugin.goopAddPointsDepth > 0)
            {
                plugin.goopCellNestedAddPos++;
                return;
            }
            GoopDefinition definition = __instance == null ? null : __instance.goopDefinition;
            if (definition != null && !definition.CanBeIgnited)
                return;
            bool occupied;
            bool light;
            if (plugin.GoopNativeCellState(__instance, __0, out occupied, out light))
            {
                if (!occupied)
                    return;
                if (light)
                {
                    plugin.goopCellDedupe++;
                    return;
                }
            }
            plugin.goopIgniteCellPublishable = true;
        }

        /// <summary>
        /// Runs the cell-capture self-test at most once per session, only while hosting on a loaded
        /// floor. Each floor allows up to 600 attempts spaced 10 host ticks apart; a failed attempt
        /// at tick 1000 is retried at tick 1010, and a new floor resets the attempt count.
        /// </summary>
        private void MaybeRunGoopCellCaptureSelfTest()
        {
            if (!GoopCellSelfTestEnabled || goopCellSelfTestDone)
                return;
            if (!hosting || !sessionStarted || hostFloorCounter <= 0)
                return;
            if (GameManager.Instance == null || GameManager.Instance.IsLoadingLevel)
                return;
            if (goopCellSelfTestFloor != hostFloorCounter)
            {
                goopCellSelfTestFloor = hostFloorCounter;
                goopCellSelfTestFloorAttempts = 0;
                goopCellSelfTestRetryAt = 0u;
            }
            if (goopCellSelfTestFloorAttempts >= 600)
                return;
            if (goopHostTick < goopCellSelfTestRetryAt)
                return;
            goopCellSelfTestFloorAttempts++;
            goopCellSelfTestAttempts++;
            // Logs the first attempt and every 100th on the floor, matching
            // SelfTestAttemptShouldLog.
            if (goopCellSelfTestFloorAttempts == 1)
                LogBoth("Goop capture selftest :injRetry floor=" + hostFloorCounter
                    + " attempt=1 injected nothing (no goop manager with cells yet); retrying every "
                    + 10 + " ticks, cap "
                    + 600
                    + " attempts on this floor");
            else if (goopCellSelfTestFloorAttempts % 100 == 0)
                LogBoth("Goop capture selftest :injRetry100 floor=" + hostFloorCounter
                    + " attempts=" + goopCellSelfTestFloorAttempts);
            bool done = RunGoopCellCaptureSelfTest();
            if (done)
            {
                goopCellSelfTestDone = true;
                return;
            }
            goopCellSelfTestRetryAt = goopHostTick + 10u;
            if (goopCellSelfTestFloorAttempts >= 600)
                LogBoth("Goop capture selftest :injRetryCap floor=" + hostFloorCounter
                    + " attempts=" + goopCellSelfTestFloorAttempts
                    + " injected nothing; stopping on this floor");
        }

        /// <summary>
        /// True for attempt 1 and for every hundredth attempt on the current floor.
        /// </summary>
        private bool SelfTestAttemptShouldLog()
        {
            return goopCellSelfTestFloorAttempts == 1
                || goopCellSelfTestFloorAttempts % 100 == 0;
        }
    }
}
