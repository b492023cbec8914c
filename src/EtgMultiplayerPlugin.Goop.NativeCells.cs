/*
 * Bridges the game's native goop grid and this plugin's sync layer. Native cells are packed into
 * compact wire records, and received batches are installed in three steps: add every position,
 * sweep stale neighbours, then overwrite each cell's state. Single add, remove, ignite and
 * force-clear operations can be replayed, and cells touched this frame under a geometric op can be
 * aged. A convergence digest is hashed over every manager, and a self-test drives each capture
 * class once. Every entry point is gated on goopNativeAdapterReady. Batch installs raise
 * goopNativeInstalling until their finally block, and removals hold goopCellReplayGuard while they
 * run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Per-class success counters for the capture self-test; a class stops being retried once
        /// its counter is non-zero, and all four must be non-zero for the self-test to report
        /// completion.
        /// </summary>
        private long goopCellInjected;
        private long goopCellInjectedAdd;
        private long goopCellInjectedRemove;
        private long goopCellInjectedIgnite;
        private long goopCellInjectedForceClear;
        /// <summary>
        /// Cell the self-test gooped itself, remembered across calls so later remove and
        /// force-clear passes target the same cell instead of a fresh neighbour.
        /// </summary>
        private IntVector2 goopCellSelfTestCell;
        private bool goopCellSelfTestCellValid;

        /// <summary>
        /// Packs one native cell into a wire record: booleans become a bit mask and each timer is
        /// quantized to 20 ms ticks, so the record stays small enough to send per cell.
        /// </summary>
        private GoopCellRecord GoopNativeToWire(GoopNativeCell cell, ushort definitionIndex)
        {
            GoopCellRecord record = new GoopCellRecord();
            // Indices above 255 all clamp to that same byte value.
            record.definitionIndex = (byte)(definitionIndex <= 255
                ? definitionIndex : 255);
            // Bit layout: 1 on fire, 2 electrified, 4 frozen, 8 eternal, 16 self-ignites, 32 fire
            // intro played, 64 lifespan overridden.
            byte flags = 0;
            if (cell.isOnFire) flags |= 1;
            if (cell.isElectrified) flags |= 2;
            if (cell.isFrozen) flags |= 4;
            if (cell.eternal) flags |= 8;
            if (cell.selfIgnites) flags |= 16;
            if (cell.hasFireIntro) flags |= 32;
            if (cell.lifespanOverridden) flags |= 64;
            record.stateFlags = flags;
            // goopGridPositionData has no strength/level field, so keep the
            // byte neutral.
            record.strength = 255;
            // Each timer goes through QuantizeSeconds, so e.g. a 1.234 s lifespan is sent as 61
            // ticks and comes back no more precise than that.
            record.remainingLife = QuantizeSeconds(cell.remainingLifespan);
            record.fireTimer = QuantizeSeconds(cell.remainingFireTimer);
            record.electrifiedTime = QuantizeSeconds(cell.remainingElectrifiedTime);
            record.freezeTimer = QuantizeSeconds(cell.remainingFreezeTimer);
            record.selfIgnitionTimer = QuantizeSeconds(cell.remainingTimeTilSelfIgnition);
            // These four fields are copied unquantized, unlike the timers above.
            record.totalOnFireTime = cell.totalOnFireTime;
            record.hasPlayedFireOutro = cell.hasPlayedFireOutro;
            record.sourceId = cell.sourceId;
            record.frameGooped = cell.frameGooped;
            return record;
        }

        /// <summary>
        /// Converts seconds to 50-per-second ticks, truncating: 1.234 s gives 61.7, which becomes
        /// 61. Zero or negative gives 0, while both float.MaxValue and anything from 1310.7 s
        /// upward give TrapOwnerFamily.
        /// </summary>
        private static ushort QuantizeSeconds(float seconds)
        {
            // Checked before the multiply so the MaxValue marker maps straight to the saturated
            // code rather than going through the overflow test.
            if (seconds == float.MaxValue) return TrapOwnerFamily;
            if (seconds <= 0f) return 0;
            // Multiplying in double keeps large inputs from losing precision before the range
            // test.
            double v = (double)seconds * 50.0;
            if (v >= 65535.0) return TrapOwnerFamily;
            return (ushort)v;
        }

        /// <summary>
        /// Single-cell convenience over the batch restore; only a result of exactly one restored
        /// cell counts as success.
        /// </summary>
        private bool GoopNativeRestore(DeadlyDeadlyGoopManager manager, IntVector2 cell,
            GoopNativeCell record, float radiusFraction,
            int sourceId, int sourceFrameCount)
        {
            // An unoccupied record is rejected here and counted as a failure, since the batch path
            // would otherwise add a cell for it.
            if (!goopNativeAdapterReady || manager == null || !record.occupied)
            {
                goopNativeRestoreFails++;
                return false;
            }

            // This goes through the non-authoritative overload with sweeping on, so other gooped
            // cells in the same 16x16 chunk that are not in this one-element batch are removed as
            // extras.
            List<IntVector2> cells = new List<IntVector2>();
            cells.Add(cell);
            List<GoopNativeCell> records = new List<GoopNativeCell>();
            records.Add(record);
            int restored = GoopNativeRestoreBatch(manager, cells, records,
                sourceId, sourceFrameCount);
            if (restored == 1) goopNativeRestores++;
            return restored == 1;
        }

        // Restore the live state bits first, clearing the local electro timer
        // unless the cell is electrified both locally and in the record.
        private void GoopNativeWrite(DeadlyDeadlyGoopManager.GoopPositionData data,
            GoopNativeCell record)
        {
            bool localElectrified = data.IsElectrified;
            data.IsOnFire = record.isOnFire;
            data.IsElectrified = record.isElectrified;
            if (!record.isElectrified || !localElectrified)
            {
                data.remainingElecTimer = 0f;
            }

            data.IsFrozen = record.isFrozen;
            data.eternal = record.eternal;
            data.selfIgnites = record.selfIgnites;
            data.lifespanOverridden = record.lifespanOverridden;
            // The intro flag is forced on for any burning cell, so a cell restored mid-fire does
            // not replay its ignition intro.
            data.HasPlayedFireIntro = record.isOnFire || record.hasFireIntro;
            data.HasPlayedFireOutro = record.hasPlayedFireOutro;
            // Cleared unconditionally so the restored state never looks like it thawed on this
            // frame.
            data.unfrozeLastFrame = false;
            data.hasBeenFrozen = record.hasBeenFrozen;

            data.remainingLifespan = record.remainingLifespan;
            data.remainingFireTimer = record.remainingFireTimer;
            data.remainingFreezeTimer = record.remainingFreezeTimer;
            data.remainingElectrifiedTime = record.remainingElectrifiedTime;
            data.remainingTimeTilSelfIgnition = record.remainingTimeTilSelfIgnition;
            data.totalOnFireTime = record.totalOnFireTime;
            data.totalFrozenTime = record.totalFrozenTime;
            data.elecTriggerSemaphore = record.elecTriggerSemaphore;
            data.lastSourceID = record.sourceId;
            // The record's frame value is narrowed to int to fit the native field.
            data.frameGooped = (int)record.frameGooped;
        }

        /// <summary>
        /// Packs a chunk coordinate pair into one long: X fills the high 32 bits, and Y, cast to
        /// uint, fills the low 32 without sign extension. For example, chunk (1, -1) becomes
        /// 0x1_FFFFFFFF, so distinct pairs never collide.
        /// </summary>
        private long GoopNativeChunkKey(int chunkX, int chunkY)
        {
            // Because the shifted X has zero low bits, the XOR behaves as an OR here.
            return ((long)chunkX << 32) ^ (uint)chunkY;
        }

        /// <summary>
        /// Default install: non-authoritative, no keep set, with chunk-scoped sweeping of extras.
        /// </summary>
        private int GoopNativeRestoreBatch(DeadlyDeadlyGoopManager manager,
            List<IntVector2> cells, List<GoopNativeCell> records,
            int sourceId, int sourceFrameCount)
        {
            return GoopNativeRestoreBatch(manager, cells, records, false,
                sourceId, sourceFrameCount, null, true);
        }

        private int GoopNativeRestoreBatch(DeadlyDeadlyGoopManager manager,
            List<IntVector2> cells, List<GoopNativeCell> records,
            bool authoritative, int sourceId, int sourceFrameCount)
        {
            return GoopNativeRestoreBatch(manager, cells, records, authoritative,
                sourceId, sourceFrameCount, null, true);
        }

        private int GoopNativeRestoreBatch(DeadlyDeadlyGoopManager manager,
            List<IntVector2> cells, List<GoopNativeCell> records, bool authoritative,
            int sourceId, int sourceFrameCount, HashSet<IntVector2> keep)
        {
            return GoopNativeRestoreBatch(manager, cells, records, authoritative,
                sourceId, sourceFrameCount, keep, true);
        }

        /// <summary>
        /// Full install. It returns how many records had their state written, which can be fewer
        /// than the batch size if a position is missing after the add pass. On an exception it
        /// returns the partial count reached so far.
        /// </summary>
        private int GoopNativeRestoreBatch(DeadlyDeadlyGoopManager manager,
            List<IntVector2> cells, List<GoopNativeCell> records, bool authoritative,
            int sourceId, int sourceFrameCount, HashSet<IntVector2> keep, bool sweepExtras)
        {
            if (!goopNativeAdapterReady
                || manager == null)
            {
                return 0;
            }

            // Null or length-mismatched lists return 0 without touching the grid or the failure
            // counter, because records are paired with cells by index.
            if (cells == null || records == null || cells.Count != records.Count)
            {
                return 0;
            }

            // Normal/background keyframes are authoritative snapshots: an
            // absent native cell must disappear. Resync replay is intentionally
            // repair-only and must preserve a late local cell that direct
            // events have not reached yet.
            // Chunk-scoped sweep: cells outside any affected manager chunk are
            // untouched, so one district's sparse removal ledger cannot erase
            // late-joined content elsewhere in a shared whole-map manager.
            // Authoritative bootstrap resets sweep every manager.
            Dictionary<IntVector2, GoopNativeCell> records2 =
                new Dictionary<IntVector2, GoopNativeCell>(GoopCellComparer);
            HashSet<long> affectedChunks = new HashSet<long>();
            for (int i = 0; i < cells.Count; i++)
            {
                // Duplicate cells collapse here, and the later record wins.
                records2[cells[i]] = records[i];
                // Chunk = cell coordinate >> 4, an arithmetic shift, so cells -16..-1 fall in
                // chunk -1 and 0..15 in chunk 0.
                affectedChunks.Add(GoopNativeChunkKey(cells[i].x >> 4, cells[i].y >> 4));
            }
            float startTime = Time.realtimeSinceStartup;
            // Raised before any native call and lowered only in the finally block, so it stays set
            // for the whole install even when an exception escapes.
            goopNativeInstalling = true;
            int restored = 0;
            try
            {
                // Adding first guarantees each record's position exists in the native dictionary
                // before its state is overwritten below; the native add's own initial state is
                // replaced by the record.
                foreach (KeyValuePair<IntVector2, GoopNativeCell> item in records2)
                {
                    // Use the native grid-position API while blocking local
                    // events.
                    manager.AddGoopedPosition(item.Key, 1f, true, sourceId, sourceFrameCount);
                    goopNativeBlockCells++;
                }

                Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> goopedCells =
                    manager.m_goopedCells;
                if (goopedCells != null)
                {
                    if (sweepExtras)
                    {
                        // Extras are gathered into a separate list and removed afterwards, so the
                        // removals do not change the dictionary while it is being enumerated.
                        List<IntVector2> extras = new List<IntVector2>();
                        foreach (IntVector2 gkey in goopedCells.Keys)
                        {
                            if (records2.ContainsKey(gkey))
                            {
                                continue;
                            }

                            if (keep != null && keep.Contains(gkey))
                            {
                                continue;
                            }

                            // Non-authoritative sweeps only remove cells whose chunk holds at
                            // least one batch cell. For example, a batch touching only chunk (0,0)
                            // leaves a stray cell at (40,3), which is in chunk (2,0), alone.
                            if (authoritative
                                || affectedChunks.Contains(GoopNativeChunkKey(gkey.x >> 4,
                                    gkey.y >> 4)))
                            {
                                extras.Add(gkey);
                            }
                        }
                        for (int i = 0; i < extras.Count; i++)
                        {
                            manager.RemoveGoopedPosition(extras[i]);
                            goopNativeBlockExtras++;
                        }
                    }

                    // State is written after the sweep, so a restored cell can never be removed by
                    // its own batch's sweep; the sweep already skips every batch key.
                    foreach (KeyValuePair<IntVector2, GoopNativeCell> item in records2)
                    {
                        DeadlyDeadlyGoopManager.GoopPositionData data;
                        // A position the native add did not create is skipped and left out of the
                        // restored count.
                        if (!goopedCells.TryGetValue(item.Key, out data) || data == null)
                        {
                            continue;
                        }

                        GoopNativeWrite(data, item.Value);
                        MarkGoopCellDirty(manager, item.Key);
                        restored++;
                    }
                }

                goopNativeInstalls++;
                goopNativeInstallCells += restored;
                return restored;
            }
            catch (Exception ex)
            {
                // The exception is logged and counted, but the restored count is returned as-is,
                // so callers see partial progress.
                goopNativeRestoreFails++;
                LogBoth("Goop native batch restore failed: " + ex.Message);
                return restored;
            }
            finally
            {
                // Timing covers success and failure alike; the peak is the single slowest install
                // in milliseconds.
                goopNativeInstalling = false;
                float spent = (Time.realtimeSinceStartup - startTime) * 1000f;
                goopNativeInstallMsTotal += spent;
                if (spent > goopNativeInstallMsPeak) goopNativeInstallMsPeak = spent;
            }
        }

        /// <summary>
        /// With a null target it only counts cells. Otherwise it appends the keys and returns
        /// target.Count, which includes anything already in the list.
        /// </summary>
        private int GoopNativeCollectCells(DeadlyDeadlyGoopManager manager,
            List<IntVector2> target)
        {
            Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells =
                GoopNativeCells(manager);
            if (cells == null)
            {
                return 0;
            }

            if (target == null)
            {
                return cells.Count;
            }

            // Keys are appended in dictionary enumeration order, which is not sorted.
            target.AddRange(cells.Keys);
            return target.Count;
        }

        /// <summary>
        /// Returns false without calling the native remove when the cell is absent, so the sweep
        /// counter tracks real removals only.
        /// </summary>
        private bool GoopNativeRemoveCell(DeadlyDeadlyGoopManager manager, IntVector2 cell)
        {
            Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells =
                GoopNativeCells(manager);
            if (cells == null || !cells.ContainsKey(cell))
            {
                return false;
            }

            // The guard is incremented around the native removal, and the decrement in finally
            // never drops it below zero.
            goopCellReplayGuard++;
            try
            {
                manager.RemoveGoopedPosition(cell);
            }
            finally
            {
                if (goopCellReplayGuard > 0)
                {
                    goopCellReplayGuard--;
                }
            }

            goopNativeSweepRemoves++;
            return true;
        }

        // Read-only probe of a cell's existence and fire state; never mutates
        // grid data.
        internal bool GoopNativeCellState(DeadlyDeadlyGoopManager manager,
            IntVector2 cell, out bool exists, out bool onFire)
        {
            // The outputs are reset first, so a false return (no grid available) always leaves
            // both false.
            exists = false;
            onFire = false;
            Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells =
                GoopNativeCells(manager);
            if (cells == null)
            {
                return false;
            }

            DeadlyDeadlyGoopManager.GoopPositionData data;
            exists = cells.TryGetValue(cell, out data) && data != null;
            onFire = exists && data.IsOnFire;
            return true;
        }

        /// <summary>
        /// False when the grid is unavailable as well as when the cell is absent.
        /// </summary>
        internal bool GoopNativeCellExists(DeadlyDeadlyGoopManager manager,
            IntVector2 cell)
        {
            bool exists, onFire;
            return GoopNativeCellState(manager, cell, out exists, out onFire) && exists;
        }

        /// <summary>
        /// Replays an add with sourceId and source frame both -1 and the third argument false,
        /// unlike the batch install's true.
        /// </summary>
        internal bool GoopReplayCellAdd(DeadlyDeadlyGoopManager manager, IntVector2 cell,
            float fraction)
        {
            if (!goopNativeAdapterReady || manager == null)
            {
                return false;
            }

            manager.AddGoopedPosition(cell, fraction, false, -1, -1);
            return true;
        }

        internal bool GoopReplayCellRemove(DeadlyDeadlyGoopManager manager, IntVector2 cell)
        {
            if (!goopNativeAdapterReady || manager == null)
            {
                return false;
            }

            manager.RemoveGoopedPosition(cell);
            return true;
        }

        /// <summary>
        /// Returns false only when the adapter or manager is missing, so callers can tell a skipped
        /// no-op from an unavailable grid.
        /// </summary>
        internal bool GoopReplayCellIgnite(DeadlyDeadlyGoopManager manager, IntVector2 cell)
        {
            if (!goopNativeAdapterReady || manager == null)
            {
                return false;
            }

            if (!GoopNativeCellExists(manager, cell))
            {
                // Shadow idempotency: a replayed ignite on an absent cell is a no-op,
                // not an error, and is never counted as mutation work.
                return true;
            }

            manager.IgniteCell(cell);
            return true;
        }

        /// <summary>
        /// Takes raw coordinates and no manager, because the force-clear is a static call on the
        /// manager type.
        /// </summary>
        internal bool GoopReplayCellForceClear(int x, int y)
        {
            if (!goopNativeAdapterReady)
            {
                return false;
            }

            // Clears the cell through the static native call, so it is not limited to one manager.
            DeadlyDeadlyGoopManager.ForceClearGoopsInCell(new IntVector2(x, y));
            return true;
        }

        /// <summary>
        /// Flags the cell so the native manager picks up directly written data; both the batch
        /// install and aging call this after each write.
        /// </summary>
        private void MarkGoopCellDirty(DeadlyDeadlyGoopManager manager, IntVector2 cell)
        {
            manager.SetDirty(cell);
        }

        /// <summary>
        /// Removes every gooped cell of one manager under the replay guard.
        /// </summary>
        private void ClearGoopNativeCells(DeadlyDeadlyGoopManager manager)
        {
            Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells =
                GoopNativeCells(manager);
            if (cells == null || cells.Count == 0)
            {
                return;
            }

            // Keys are copied first so the loop does not enumerate the dictionary that the
            // removals may change.
            List<IntVector2> targets = new List<IntVector2>(cells.Keys);
            goopCellReplayGuard++;
            try
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    manager.RemoveGoopedPosition(targets[i]);
                }
            }
            finally
            {
                if (goopCellReplayGuard > 0)
                {
                    goopCellReplayGuard--;
                }
            }
        }

        /// <summary>
        /// Shortens the lifespan of cells covered by a replayed op by ageSeconds, and returns how
        /// many cells changed. A non-positive age, an empty grid, an unknown op kind or an
        /// oversized box all return 0.
        /// </summary>
        internal int GoopNativeAgeCells(DeadlyDeadlyGoopManager manager,
            GoopOpWire op, float ageSeconds, float fullLifespan)
        {
            if (ageSeconds <= 0f)
            {
                return 0;
            }

            Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells =
                GoopNativeCells(manager);
            if (cells == null || cells.Count == 0)
            {
                return 0;
            }

            // A non-positive grid size would make every world-to-cell division meaningless, so
            // aging stops here.
            float grid = DeadlyDeadlyGoopManager.GOOP_GRID_SIZE;
            if (grid <= 0f)
            {
                return 0;
            }

            int minX, maxX, minY, maxY;
            if (!GoopOpBox(op, grid, out minX, out maxX, out minY, out maxY))
            {
                return 0;
            }

            // Inclusive box size in cells. A 64x64 box (4096) is scanned, while 65x64 (4160) is
            // skipped and counted.
            long boxArea = (long)(maxX - minX + 1) * (long)(maxY - minY + 1);
            if (boxArea > 4096)
            {
                // A broadcast radial op over an elongated world region could
                // demand a grid-scale scan; reconciliation restores exact data.
                goopNativeAgeBoxSkips++;
                return 0;
            }

            // Only cells TOUCHED THIS FRAME may be charged: lifespan is
            // event-driven, and the goop loop re-touches every surviving cell
            // every frame while a deposit source stays live. Charging older
            // cells would decay cells that silently stopped draining. Lifespan
            // shortening is commutative, so one replay timestamp is charged
            // once per touched cell.
            int frameNow = UnityEngine.Time.frameCount;
            int changed = 0;
            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    IntVector2 cell = new IntVector2(x, y);
                    DeadlyDeadlyGoopManager.GoopPositionData data;
                    if (!cells.TryGetValue(cell, out data) || data == null)
                    {
                        continue;
                    }

                    // A cell that GoopHasNewerCellCreation reports as created after this op keeps
                    // its lifespan.
                    if (GoopHasNewerCellCreation(cell, op.opId))
                    {
                        continue;
                    }

                    // Cheap frame test first; the geometric cover test only runs for cells gooped
                    // this frame.
                    if (data.frameGooped != frameNow
                        || !GoopOpCoversCell(op, cell, grid))
                    {
                        continue;
                    }

                    // MaxValue marks an immortal cell.
                    float remaining = data.remainingLifespan;
                    // Skips cells already aged by at least this much. With fullLifespan 20 and age
                    // 3, remaining 19 decays to 16, but remaining 17 or less is left as is, which
                    // keeps a repeated replay from charging twice.
                    if (remaining == float.MaxValue
                        || remaining <= fullLifespan - ageSeconds)
                    {
                        continue;
                    }

                    // Clamped at zero rather than going negative.
                    float decayed = remaining - ageSeconds;
                    if (decayed < 0f)
                    {
                        decayed = 0f;
                    }

                    data.remainingLifespan = decayed;
                    MarkGoopCellDirty(manager, cell);
                    changed++;
                }
            }

            return changed;
        }

        /// <summary>
        /// Bounding box in grid cells for an op. Explode uses ax/ay directly as a cell coordinate,
        /// truncated toward zero. The other kinds divide world coordinates by the grid size,
        /// flooring the minimum and ceiling the maximum. Unknown kinds return false.
        /// </summary>
        private static bool GoopOpBox(GoopOpWire op, float grid,
            out int minX, out int maxX, out int minY, out int maxY)
        {
            minX = maxX = minY = maxY = 0;
            if (op.kind == GoopOpWire.KindExplode)
            {
                minX = maxX = (int)op.ax;
                minY = maxY = (int)op.ay;
                return true;
            }

            if (op.kind == GoopOpWire.KindRectangle)
            {
                // For a rectangle, the ceiling on the maximum side can include one extra column or
                // row, which the exact cover test then rejects.
                minX = Mathf.FloorToInt(Mathf.Min(op.ax, op.bx) / grid);
                maxX = Mathf.CeilToInt(Mathf.Max(op.ax, op.bx) / grid);
                minY = Mathf.FloorToInt(Mathf.Min(op.ay, op.by) / grid);
                maxY = Mathf.CeilToInt(Mathf.Max(op.ay, op.by) / grid);
                return true;
            }

            if (op.kind == GoopOpWire.KindLine)
            {
                // For a line, cx holds the brush radius, so the box is widened by it on every
                // side.
                float radius = op.cx;
                minX = Mathf.FloorToInt((Mathf.Min(op.ax, op.bx) - radius) / grid);
                // Subtracting one after the ceiling trims the column that only touches the far
                // edge.
                maxX = Mathf.CeilToInt((Mathf.Max(op.ax, op.bx) + radius) / grid) - 1;
                minY = Mathf.FloorToInt((Mathf.Min(op.ay, op.by) - radius) / grid);
                maxY = Mathf.CeilToInt((Mathf.Max(op.ay, op.by) + radius) / grid) - 1;
                return true;
            }

            if (op.kind == GoopOpWire.KindCircle || op.kind == GoopOpWire.KindRing)
            {
                // A ring's outer radius is in by and a circle's radius in bx; the box uses that
                // outer extent for both.
                float ringRadiusWorld = op.kind == GoopOpWire.KindRing ? op.by : op.bx;
                minX = Mathf.FloorToInt(((op.ax - ringRadiusWorld) / grid));
                maxX = Mathf.CeilToInt(((op.ax + ringRadiusWorld) / grid));
                minY = Mathf.FloorToInt(((op.ay - ringRadiusWorld) / grid));
                maxY = Mathf.CeilToInt(((op.ay + ringRadiusWorld) / grid));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Exact cover test in grid units, using the cell's integer coordinate as its position,
        /// i.e. the lower corner of the cell.
        /// </summary>
        private static bool GoopOpCoversCell(GoopOpWire op, IntVector2 cell, float grid)
        {
            if (op.kind == GoopOpWire.KindExplode)
            {
                return cell.x == (int)op.ax && cell.y == (int)op.ay;
            }

            // The rectangle test compares the cell's world-space corner against the world corners,
            // inclusive on all four edges.
            float worldX = cell.x * grid;
            float worldY = cell.y * grid;
            if (op.kind == GoopOpWire.KindRectangle)
            {
                return worldX >= Mathf.Min(op.ax, op.bx) && worldX <= Mathf.Max(op.ax, op.bx)
                    && worldY >= Mathf.Min(op.ay, op.by) && worldY <= Mathf.Max(op.ay, op.by);
            }

            if (op.kind == GoopOpWire.KindLine)
            {
                float x1 = op.ax / grid;
                float y1 = op.ay / grid;
                float x2 = op.bx / grid;
                float y2 = op.by / grid;
                float dx = x2 - x1;
                float dy = y2 - y1;
                float lengthSquared = dx * dx + dy * dy;
                // Projects the cell onto the segment and clamps to its endpoints; a zero-length
                // segment degrades to distance from point a.
                float projection = lengthSquared == 0f
                    ? 0f
                    : Mathf.Clamp01(((cell.x - x1) * dx + (cell.y - y1) * dy) / lengthSquared);
                float closestX = cell.x - (x1 + projection * dx);
                float closestY = cell.y - (y1 + projection * dy);
                float radius = op.cx / grid;
                // The comparison is strict: a cell exactly one radius from the segment is not
                // covered.
                return closestX * closestX + closestY * closestY < radius * radius;
            }

            float deltaX = cell.x - (op.ax / grid);
            float deltaY = cell.y - (op.ay / grid);
            float distance = Mathf.Sqrt(deltaX * deltaX + deltaY * deltaY);
            if (op.kind == GoopOpWire.KindRing)
            {
                // Ring: inner radius bx and outer radius by, both inclusive.
                return distance >= op.bx / grid && distance <= op.by / grid;
            }

            // Circle, and any other kind reaching this point, uses a strict radius test. With the
            // centre at cell (4,4) and a radius of 2 cells, cell (6,4) at distance 2 is not
            // covered.
            return distance < op.bx / grid;
        }

        // Matching goop cells dominate every keyframe, comparison, resync and
        // goop trap, so use a dedicated IntVector2 comparer.
        private static readonly IntVector2EqualityComparer GoopCellComparer;

        /// <summary>
        /// Static gate checked by nearly every entry point in this file; when it is false the
        /// native grid is never touched.
        /// </summary>
        private static bool goopNativeAdapterReady;
        /// <summary>
        /// Install statistics reported by DescribeGoopNative; peak and total are in milliseconds.
        /// </summary>
        private long goopNativeInstalls;
        private long goopNativeInstallCells;
        private long goopNativeReads;
        private long goopNativeRestores;
        private long goopNativeRestoreFails;
        private long goopNativeBlockCells;
        private long goopNativeBlockExtras;
        private long goopNativeSweepRemoves;
        private long goopNativeAgeBoxSkips;
        private float goopNativeInstallMsPeak;
        private double goopNativeInstallMsTotal;

        // Goop convergence digest: canonical state of every gooped grid cell.
        // Canonical = full grid position + goop definition name, with live
        // state bits in a separate sum; cells at or below the definition's
        // fade period are left out of the main sum. remainingLifespan itself
        // is excluded from the hash: the native loop decays it on every gooped
        // cell every frame, so including it would mask divergence as
        // perpetual noise.
        private long goopDigestCells;
        private long goopDigestManagers;
        /// <summary>
        /// The sums are accumulated by wrapping addition, so they do not depend on dictionary
        /// enumeration order and two peers holding the same cells reach the same value.
        /// </summary>
        private uint goopDigestSum;
        private long goopDigestRawCells;
        private uint goopDigestRawSum;
        private long goopDigestStateCells;
        private uint goopDigestStateSum;
        private int goopDigestSampleCount;
        private static Predicate<BreakableObject> rd;
        private readonly System.Text.StringBuilder goopDigestText = new System.Text.StringBuilder(256);


        /// <summary>
        /// Builds a digest string of the form cells/sum[rawN/sum stN/sum mManagers samples], using
        /// hex for the sums. It returns "-" when the adapter is off or there is no manager list,
        /// and "err:" plus the exception type name if hashing throws.
        /// </summary>
        private string DescribeGoopCellDigest()
        {
            if (!goopNativeAdapterReady)
            {
                return "-";
            }

            // All accumulators are instance fields, reset at the start of each call so a digest
            // never mixes in a previous pass.
            goopDigestCells = 0;
            goopDigestManagers = 0;
            goopDigestSum = 0;
            goopDigestSampleCount = 0;
            goopDigestRawCells = 0;
            goopDigestRawSum = 0;
            goopDigestStateCells = 0;
            goopDigestStateSum = 0;
            goopDigestText.Length = 0;
            try
            {
                // Managers with no definition or no cells are skipped and not counted in the
                // manager total.
                List<DeadlyDeadlyGoopManager> managers = StaticReferenceManager.AllGoops;
                if (managers == null)
                {
                    return "-";
                }

                for (int i = 0; i < managers.Count; i++)
                {
                    DeadlyDeadlyGoopManager manager = managers[i];
                    if (manager == null || manager.goopDefinition == null)
                    {
                        continue;
                    }

                    Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells =
                        GoopNativeCells(manager);
                    if (cells == null || cells.Count == 0)
                    {
                        continue;
                    }

                    // The definition's fade period is the threshold below which a cell is left out
                    // of the main sum.
                    float floor = manager.goopDefinition.fadePeriod;
                    uint nameHash = GoopDigestNameHash(manager.goopDefinition.name);
                    long mgrCells = 0;
                    long mgrRawCells = 0;
                    long mgrStateCells = 0;
                    uint mgrSum = 0;
                    uint mgrRawSum = 0;
                    uint mgrStateSum = 0;
                    foreach (KeyValuePair<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> item
                        in cells)
                    {
                        DeadlyDeadlyGoopManager.GoopPositionData data = item.Value;
                        if (data == null)
                        {
                            continue;
                        }

                        IntVector2 at = item.Key;
                        // The position hash mixes x and y with two large odd multipliers plus the
                        // definition name hash. Two xorshift-multiply rounds then spread the bits,
                        // so neighbouring cells give unrelated values.
                        uint h = unchecked((uint)(at.x * 73856093 ^ at.y * 19349663)
                            ^ nameHash);
                        unchecked { h *= 0x85EBCA77; h ^= h >> 13; h *= 0xC2B2AE3D; h ^= h >> 16; }
                        // The raw sum covers every non-null cell whatever its lifespan.
                        mgrRawSum += h;
                        mgrRawCells++;

                        // Live bits: 1 on fire, 2 electrified, 4 frozen. Their multiple of
                        // 0x9E3779B1 is folded into the position hash so the state sum changes
                        // when any cell changes state.
                        byte liveState = unchecked((byte)((data.IsOnFire ? 1 : 0)
                            | (data.IsElectrified ? 2 : 0)
                            | (data.IsFrozen ? 4 : 0)));
                        uint ht = unchecked(h ^ (uint)liveState * 0x9E3779B1);
                        unchecked { ht *= 0x85EBCA77; ht ^= ht >> 13; }
                        mgrStateSum += ht;
                        mgrStateCells++;

                        if (data.remainingLifespan <= floor)
                        {
                            // Only seconds of goop life above the deposit floor
                            // are gameplay truth.
                            continue;
                        }

                        unchecked { mgrSum += h; }
                        mgrCells++;
                    }

                    // Per-manager totals are folded into the global digest only after the whole
                    // manager has been hashed.
                    goopDigestCells += mgrCells;
                    goopDigestRawCells += mgrRawCells;
                    goopDigestStateCells += mgrStateCells;
                    goopDigestManagers++;
                    goopDigestSum += mgrSum;
                    goopDigestRawSum += mgrRawSum;
                    goopDigestStateSum += mgrStateSum;
                    // At most four managers, taken in list order from those with any cells,
                    // contribute a sample entry. Each entry shows name=main cells/main sum/raw
                    // cells/raw sum followed by the definition's lifespan, fade, radial reduction
                    // and usesLifespan values.
                    if (mgrRawCells > 0 && goopDigestSampleCount < 4)
                    {
                        goopDigestSampleCount++;
                        if (goopDigestText.Length > 0)
                        {
                            goopDigestText.Append(',');
                        }

                        GoopDefinition gdef = manager.goopDefinition;
                        goopDigestText.Append(gdef.name).Append('=')
                            .Append(mgrCells).Append('/')
                            .Append(mgrSum.ToString("X8")).Append('/')
                            .Append(mgrRawCells).Append('/')
                            .Append(mgrRawSum.ToString("X8"))
                            .Append("|L").Append(gdef.lifespan.ToString("F1"))
                            .Append("/F").Append(gdef.fadePeriod.ToString("F1"))
                            .Append("/R").Append(gdef.lifespanRadialReduction.ToString("F1"))
                            .Append("/U").Append(gdef.usesLifespan ? "1" : "0");
                    }
                }
            }
            catch (Exception ex)
            {
                return "err:" + ex.GetType().Name;
            }

            // "none" is shown when no manager had cells.
            string sample = goopDigestText.Length == 0 ? "none" : goopDigestText.ToString();
            return goopDigestCells + "/" + goopDigestSum.ToString("X8")
                + "[raw" + goopDigestRawCells + "/" + goopDigestRawSum.ToString("X8")
                + " st" + goopDigestStateCells + "/" + goopDigestStateSum.ToString("X8")
                + " m" + goopDigestManagers + " " + sample + "]";
        }

        /// <summary>
        /// 32-bit FNV-1a over the name. Each char is cast to byte, so only its low 8 bits count,
        /// and null hashes to the offset basis.
        /// </summary>
        private static uint GoopDigestNameHash(string name)
        {
            uint h = 2166136261u;
            if (name == null)
            {
                return h;
            }

            for (int i = 0; i < name.Length; i++)
            {
                h = unchecked((h ^ (byte)name[i]) * 16777619u);
            }

            return h;
        }

        // Operation-capture selftest: drives cell add, ignite, remove and
        // force-clear directly and reports each capture class once it has
        // succeeded.
        private bool RunGoopCellCaptureSelfTest()
        {
            if (!goopNativeAdapterReady)
            {
                if (SelfTestAttemptShouldLog())
                {
                    LogBoth("Goop capture selftest :injected=0 (native adapter "
                        + "unsupported)");
                }
                return false;
            }

            float grid = DeadlyDeadlyGoopManager.GOOP_GRID_SIZE;
            List<DeadlyDeadlyGoopManager> managers = StaticReferenceManager.AllGoops;
            if (grid <= 0f || managers == null)
            {
                if (SelfTestAttemptShouldLog())
                {
                    LogBoth("Goop capture selftest :injected=0 (no grid/managers)");
                }
                return false;
            }

            // Picks the first manager, in list order, that has cells.
            DeadlyDeadlyGoopManager target = null;
            IntVector2 nearCell = default(IntVector2);
            IntVector2 freeCell = default(IntVector2);
            bool haveFree = false;
            for (int m = 0; m < managers.Count && target == null; m++)
            {
                DeadlyDeadlyGoopManager manager = managers[m];
                if (manager == null || manager.goopDefinition == null)
                {
                    continue;
                }

                Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells =
                    GoopNativeCells(manager);
                if (cells == null || cells.Count == 0)
                {
                    continue;
                }

                // The anchor is the cell with the smallest x, then the smallest y. This gives the
                // same cell whatever order the dictionary enumerates in.
                bool first = true;
                IntVector2 anchor = default(IntVector2);
                foreach (IntVector2 key in cells.Keys)
                {
                    if (first || key.x < anchor.x
                        || (key.x == anchor.x && key.y < anchor.y))
                    {
                        anchor = key;
                        first = false;
                    }
                }

                target = manager;
                nearCell = anchor;
                // Probes +x, -x, +y, -y in that order and takes the first one that is not gooped
                // as the cell to inject.
                IntVector2[] neighbors = new IntVector2[]
                {
                    new IntVector2(anchor.x + 1, anchor.y),
                    new IntVector2(anchor.x - 1, anchor.y),
                    new IntVector2(anchor.x, anchor.y + 1),
                    new IntVector2(anchor.x, anchor.y - 1),
                };
                for (int n = 0; n < neighbors.Length; n++)
                {
                    if (!cells.ContainsKey(neighbors[n]))
                    {
                        freeCell = neighbors[n];
                        haveFree = true;
                        break;
                    }
                }
            }

            if (target == null)
            {
                if (SelfTestAttemptShouldLog())
                {
                    LogBoth("Goop capture selftest :injected=0 (no goop manager "
                        + "with cells)");
                }
                return false;
            }

            // Once a self-test cell exists it overrides the freshly found neighbour, so remove and
            // force-clear act on the cell the add created.
            if (goopCellSelfTestCellValid)
            {
                freeCell = goopCellSelfTestCell;
            }

            if (goopCellInjectedAdd == 0L)
            {
                if (!haveFree)
                {
                    if (SelfTestAttemptShouldLog())
                    {
                        LogBoth("Goop capture selftest ④ FAIL :injNoFreeCell :injected");
                    }
                }
                else
                {
                    // Goops one point at the cell's world position with a radius of 0.6 grid, then
                    // checks the grid to confirm the add actually landed before counting it.
                    List<Vector2> pos = new List<Vector2>();
                    pos.Add(new Vector2(freeCell.x * grid, freeCell.y * grid));
                    target.AddGoopPoints(pos, grid * 0.6f, Vector2.zero, 0f);
                    if (GoopNativeCellExists(target, freeCell))
                    {
                        goopCellInjectedAdd++;
                        goopCellInjected++;
                        goopCellSelfTestCell = freeCell;
                        goopCellSelfTestCellValid = true;
                        LogBoth("Goop capture selftest ④ AddCell :injected cell="
                            + freeCell.x + "," + freeCell.y);
                    }
                    else if (SelfTestAttemptShouldLog())
                    {
                        LogBoth("Goop capture selftest ④ FAIL :injAddMiss "
                            + ":injected");
                    }
                }
            }

            if (goopCellInjectedIgnite == 0L)
            {
                // Shadow ignite pass: needs a cell that can actually burn.
                bool sawAny = false;
                bool done = false;
                // Only managers whose definition can be ignited are tried. The loop moves on to
                // the next manager only if the previous one gave no success.
                for (int m = 0; m < managers.Count && !done; m++)
                {
                    DeadlyDeadlyGoopManager manager = managers[m];
                    if (manager == null || manager.goopDefinition == null
                        || !manager.goopDefinition.CanBeIgnited)
                    {
                        continue;
                    }

                    Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells =
                        GoopNativeCells(manager);
                    if (cells == null || cells.Count == 0)
                    {
                        continue;
                    }

                    sawAny = true;
                    int examined = 0;
                    foreach (KeyValuePair<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> item
                        in cells)
                    {
                        // Looks at no more than 16 entries per manager, skipping null or already
                        // burning cells. The first eligible cell is ignited and checked, and the
                        // loop breaks after that one try whether or not it caught fire.
                        if (examined >= 16)
                        {
                            break;
                        }
                        examined++;
                        IntVector2 at = item.Key;
                        DeadlyDeadlyGoopManager.GoopPositionData data = item.Value;
                        if (data == null || data.IsOnFire)
                        {
                            continue;
                        }

                        manager.IgniteCell(at);
                        bool exists;
                        bool onFire;
                        GoopNativeCellState(manager, at, out exists, out onFire);
                        if (onFire)
                        {
                            goopCellInjectedIgnite++;
                            goopCellInjected++;
                            done = true;
                            LogBoth("Goop capture selftest ① IgniteCell :injected "
                                + "cell=" + at.x + "," + at.y);
                        }
                        else
                        {
                            if (SelfTestAttemptShouldLog())
                            {
                                LogBoth("Goop capture selftest ① FAIL :injNoIgnitableCell "
                                    + ":injected");
                            }
                        }
                        break;
                    }
                }
                if (!sawAny && SelfTestAttemptShouldLog())
                {
                    LogBoth("Goop capture selftest ① FAIL :injNoIgnitable :injected");
                }
            }

            if (goopCellInjectedRemove == 0L)
            {
                // Removal only runs on the self-test's own cell, and only while it still exists;
                // success requires the cell to be gone afterwards.
                if (goopCellSelfTestCellValid && GoopNativeCellExists(target, freeCell))
                {
                    target.RemoveGoopedPosition(freeCell);
                    if (!GoopNativeCellExists(target, freeCell))
                    {
                        goopCellInjectedRemove++;
                        goopCellInjected++;
                        LogBoth("Goop capture selftest ② RemoveCell :injected cell="
                            + freeCell.x + "," + freeCell.y);
                    }
                    else
                    {
                        if (SelfTestAttemptShouldLog())
                        {
                            LogBoth("Goop capture selftest ② FAIL :injRemoveSkipped "
                                + ":injected");
                        }
                    }
                }
                else
                {
                    if (SelfTestAttemptShouldLog())
                    {
                        LogBoth("Goop capture selftest ② FAIL :injRemoveSkipped :injected");
                    }
                }
            }

            if (goopCellInjectedForceClear == 0L)
            {
                // Clears the self-test cell when one exists, otherwise the anchor cell.
                IntVector2 clearAt = goopCellSelfTestCellValid ? freeCell : nearCell;
                DeadlyDeadlyGoopManager.ForceClearGoopsInCell(clearAt);
                // Counted whether or not the cell held goop.
                goopCellInjectedForceClear++;
                goopCellInjected++;
                LogBoth("Goop capture selftest ③ ForceClear :injected "
                    + "cell=" + clearAt.x + "," + clearAt.y);
            }

            // Complete only once all four classes have succeeded at least once across calls, so
            // callers can keep invoking this until it returns true.
            bool complete = goopCellInjectedAdd > 0L
                && goopCellInjectedRemove > 0L
                && goopCellInjectedIgnite > 0L
                && goopCellInjectedForceClear > 0L;
            if (complete)
            {
                LogBoth("Goop capture selftest done :injected=" + goopCellInjected
                    + " classes="
                    + (goopCellInjectedAdd > 0L ? "1" : "0")
                    + (goopCellInjectedRemove > 0L ? "1" : "0")
                    + (goopCellInjectedIgnite > 0L ? "1" : "0")
                    + (goopCellInjectedForceClear > 0L ? "1" : "0"));
            }
            return complete;
        }


        /// <summary>
        /// One-line status: adapter state, then colon-separated counters for reads, restores,
        /// failures, peak install ms, effects, blocked cells and extras, sweep removes, ignitions,
        /// and native cell operations.
        /// </summary>
        private string DescribeGoopNative()
        {
            return (goopNativeAdapterReady ? "na=ok:typed" : "na=n/a")
                + ":rd" + goopNativeReads + ":wr" + goopNativeRestores
                + ":wf" + goopNativeRestoreFails
                + ":ms" + goopNativeInstallMsPeak.ToString("F1")
                + ":eff" + goopNativeEffectsDuringInstall
                + ":blk" + goopNativeBlockCells + ":ex" + goopNativeBlockExtras
                + ":swr" + goopNativeSweepRemoves
                + ":ig" + goopNativeIgnitions + "/" + goopNativeIgnitionsDuringInstall
                + ":nca" + goopNativeCellAdds
                + ":ncr" + goopNativeCellRemoves + ":nci" + goopNativeCellIgnites
                + ":ncf" + goopNativeCellForceClears
                + ":ncp" + goopNativeCellAddPointsCalls;
        }
    }
}
