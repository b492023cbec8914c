/*
 * Keeps breakable parts of the world in step between host and clients: table flips, tracked
 * environment states and breakable columns, plus a reset that clears all of this sync state at
 * once. TickEnvironmentConvergence walks two rotating snapshots each tick. It re-sends up to two
 * table flips and six lasting states, and resends faster for three seconds after a revision
 * changes. For columns hit by the tank's projectiles, Harmony hooks let the host alone apply the
 * damage: the host reads the column's native state by reflection, bumps a revision and publishes
 * it, and clients replay the cracked or destroyed look while replayingEnvironment is set. A
 * transpiler sends the room reset and projectile sweep of escape/teleport coroutines through
 * wrappers that skip or defer them while a co-op player is still in the room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // Re-broadcasts a small rotating slice of table flips and environment
        // states each tick; recently changed entries repeat faster until they
        // have had time to converge on every peer.
        private void TickEnvironmentConvergence()
        {
            // The flip snapshot is rebuilt only when the cursor has run past its end or the
            // dictionary's count differs, so an edit that keeps the count the same is picked up
            // when the cursor wraps. Example: with 5 flips and the cursor at 4, the budget is
            // min(2, 1) = 1 and the cursor becomes 5, so the next tick rebuilds and restarts at 0.
            if (environmentFlipBroadcastCursor >= environmentFlipBroadcastScratch.Count
                || environmentFlipBroadcastScratch.Count != tableFlipPositions.Count)
            {
                environmentFlipBroadcastScratch.Clear();
                foreach (KeyValuePair<int, Vector2> flip in tableFlipPositions)
                    environmentFlipBroadcastScratch.Add(flip);
                // After a rebuild caused by a count change, the cursor keeps its place if it is
                // still in range, so the rotation continues instead of starting over.
                if (environmentFlipBroadcastCursor >= environmentFlipBroadcastScratch.Count)
                    environmentFlipBroadcastCursor = 0;
            }
            int flipBudget = Math.Min(2,
                environmentFlipBroadcastScratch.Count - environmentFlipBroadcastCursor);
            while (flipBudget-- > 0)
            {
                KeyValuePair<int, Vector2> flip =
                    environmentFlipBroadcastScratch[environmentFlipBroadcastCursor++];
                uint revision;
                byte direction;
                // A flip with no revision or direction is skipped, but it still uses up one unit
                // of that tick's budget.
                if (!tableRevisions.TryGetValue(flip.Key, out revision)
                    || !tableDirections.TryGetValue(flip.Key, out direction))
                    continue;
                uint convergedRevision;
                // A revision not yet seen opens a three-second window. Inside it the flip is
                // resent every 0.75 s, and after it every 5 s.
                if (!environmentFlipConvergenceRevision.TryGetValue(flip.Key, out convergedRevision)
                    || convergedRevision != revision)
                {
                    environmentFlipConvergenceRevision[flip.Key] = revision;
                    environmentFlipConvergenceUntil[flip.Key] = Time.unscaledTime + 3f;
                }
                float flipInterval = Time.unscaledTime < environmentFlipConvergenceUntil[flip.Key]
                    ? 0.75f : 5f;
                float sentAt;
                Vector2 position;
                // Flips with no recorded send time are left alone here. The resend also waits
                // until the interval has strictly passed since the last send.
                if (!tableFlipSentAt.TryGetValue(flip.Key, out sentAt)
                    || Time.unscaledTime - sentAt <= flipInterval
                    || !tableFlipPositions.TryGetValue(flip.Key, out position))
                    continue;
                tableFlipSentAt[flip.Key] = Time.unscaledTime;
                // Packet layout: magic at 0–3, type byte at 4, wire revision at 7, table id at
                // 8–11, revision at 12–15, position x and y as floats at 16–23, direction at 24,
                // flag 1 at 25, and the pushing author at 26 when one is known.
                // WriteTableFlipOrigin then writes its origin data into the same buffer before the
                // broadcast.
                byte[] packet = new byte[32];
                Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
                packet[4] = 124;
                packet[7] = WireRevision;
                Array.Copy(BitConverter.GetBytes(flip.Key), 0, packet, 8, 4);
                Array.Copy(BitConverter.GetBytes(revision), 0, packet, 12, 4);
                Array.Copy(BitConverter.GetBytes(position.x), 0, packet, 16, 4);
                Array.Copy(BitConverter.GetBytes(position.y), 0, packet, 20, 4);
                packet[24] = direction;
                packet[25] = 1;
                byte author;
                if (tablePushAuthors.TryGetValue(flip.Key, out author))
                    packet[26] = author;
                WriteTableFlipOrigin(packet, flip.Key);
                BroadcastWorldPacket(packet);
            }

            // Environment states use the same snapshot-and-cursor rotation as flips, with a budget
            // of six per tick.
            if (environmentBroadcastCursor >= environmentBroadcastScratch.Count
                || environmentBroadcastScratch.Count != environmentStates.Count)
            {
                environmentBroadcastScratch.Clear();
                foreach (EnvironmentState state in environmentStates.Values)
                    environmentBroadcastScratch.Add(state);
                if (environmentBroadcastCursor >= environmentBroadcastScratch.Count)
                    environmentBroadcastCursor = 0;
            }
            int stateBudget = Math.Min(6,
                environmentBroadcastScratch.Count - environmentBroadcastCursor);
            while (stateBudget-- > 0)
            {
                EnvironmentState state =
                    environmentBroadcastScratch[environmentBroadcastCursor++];
                // A destroyed kind-1 state whose kickable break was already captured is not
                // republished from here.
                if (state.kind == 1 && state.destroyed && HasCapturedKickableBreak(state.id))
                    continue;
                // The convergence window is kept on the state itself. Any new revision restarts
                // the three-second fast-resend period.
                if (state.convergenceRevision != state.revision)
                {
                    state.convergenceRevision = state.revision;
                    state.convergenceUntil = Time.unscaledTime + 3f;
                }
                // A status-9 state whose fuse chest is gone, broken or opened is settled without
                // publishing on this pass. A broken chest becomes destroyed with status 1, and any
                // other case becomes status 3. Both count as persistent, so the state is
                // republished when the cursor next reaches it.
                if (state.lastStatus == 9
                    && (state.fuseChest == null || state.fuseChest.IsBroken || state.fuseChest.IsOpen))
                {
                    if (state.fuseChest != null && state.fuseChest.IsBroken)
                    {
                        state.destroyed = true;
                        state.lastStatus = 1;
                        continue;
                    }
                    state.lastStatus = 3;
                    continue;
                }
                // Fuse states keep the fast interval for as long as they stay at status 9, or at
                // status 10 until fuseKillRepublishUntil passes.
                bool fuseRepublishing = state.lastStatus == 9
                    || (state.lastStatus == 10 && Time.unscaledTime < state.fuseKillRepublishUntil);
                float stateInterval = fuseRepublishing || Time.unscaledTime < state.convergenceUntil
                    ? 0.75f : 5f;
                // Only these lasting outcomes are rebroadcast. Any other status is left to
                // whatever first published it and is never repeated by this loop.
                bool persistent = state.bossRewardChest != null
                    || state.destroyed
                    || state.lastStatus == 3
                    || (state.kind == 4 && state.lastStatus == 2)
                    || state.lastStatus == 7
                    || state.lastStatus == 8
                    || fuseRepublishing
                    || (state.terminalTrigger && state.lastStatus == 5)
                    || (state.kind == 6 && state.lastStatus == 5 && state.switchDirection != 0);
                // The interval is measured against state.lastPublished, not against tick time, so
                // a state published recently by another path waits out the full interval.
                if (persistent && Time.unscaledTime - state.lastPublished > stateInterval)
                    PublishEnvironmentState(state, state.lastStatus, state.switchDirection);
            }
        }

        /// <summary>
        /// Drops all environment sync data for the current world. Revivals still in progress are
        /// ended through RestoreCoopPlayer, and chests the co-op transform changed are given back
        /// their native open animation. It also sets the warm-up flags, so the id lists and
        /// environment index are rebuilt from scratch afterwards.
        /// </summary>
        private void ClearEnvironmentState()
        {
            ClearBossLightHelpers();
            ClearCustomChestVisuals();
            ClearCompatChestReconnectState();
            ClearRatMaze();
            ClearRatBossRooms();
            ClearRatTrapdoors();
            ClearBigShotgun();
            ClearNpcBlockner();
            ClearNpcTutorial();
            ClearSellPresentation();
            mirrorShatters.Clear();
            remoteClientMirrorShatters.Clear();
            localClientMirrorCursePending.Clear();
            cursePotStates.Clear();
            cursePotReportLedgers.Clear();
            torchStates.Clear();
            ClearChestCarrySources();
            ClearDoorLockState();
            ClearPressureDoorTerminals();
            ClearFireplaces();
            ClearKickables();
            ClearCrestDoorStates();
            tablePushScratch.Clear();
            tablePushReportTimer = hostTablePushTimer = 0f;
            tableRevisions.Clear();
            tableDirections.Clear();
            tableFlipPositions.Clear();
            tablePushAuthors.Clear();
            tableFlipOrigins.Clear();
            tableChainOrigin = null;
            tableRageSource = null;
            tablePendingPushRevisions.Clear();
            tableFlipSentAt.Clear();
            ClearColumnState();
            RefundChestKeyEscrows();
            pendingEnvironmentRequests.Clear();
            pendingHostEnvironmentRequests.Clear();
            pendingHostEnvironmentCount = 0;
            pendingHostEnvironmentCursor = 0;
            // Ledgers are cleared in place, so each peer keeps its ledger object. Peers that have
            // no ledger are skipped.
            foreach (KeyValuePair<PeerHandle, Peer> peer in peers)
            {
                if (peer.Value != null && peer.Value.environmentLedger != null)
                    peer.Value.environmentLedger.Clear();
            }
            environmentRequestCounter = 0u;
            pendingEnvironmentSends.Clear();
            // The request counter goes back to zero, while this reset count only goes up. It is
            // not cleared along with everything else.
            environmentRequestCounterResets++;
            pendingEnvironmentReplays.Clear();
            pendingEnvironmentReplayAt.Clear();
            pendingEnvironmentReplayEpoch.Clear();
            pendingEnvironmentReplayFloor.Clear();
            pendingEnvironmentReplayDeferredAt.Clear();
            pendingEnvironmentReplayAttempts.Clear();
            pendingEnvironmentReplayFirstAt.Clear();
            pendingTableFlipAttempts.Clear();
            pendingTableFlipFirstAt.Clear();
            pendingTableFlipRetryAt.Clear();
            pendingEnvironmentScratch.Clear();
            pendingTableFlipScratch.Clear();
            pendingEnvironmentCursor = pendingTableFlipCursor = 0;
            environmentBroadcastScratch.Clear();
            environmentFlipBroadcastScratch.Clear();
            environmentFlipConvergenceUntil.Clear();
            environmentFlipConvergenceRevision.Clear();
            environmentBroadcastCursor = environmentFlipBroadcastCursor = environmentPushCursor = 0;
            environmentIdsDumped = false;
            environmentKindsRebuiltMask = 0;
            environmentIdsDumpScratch.Clear();
            environmentIdsWarmPending = true;
            environmentIdsWarmDeadline = 0f;
            environmentProbeDumped = false;
            environmentIndex.Clear();
            environmentTableIdByInstance.Clear();
            // The boss and chest revivals read their reviving player without a null check, while
            // the cookie revival treats a missing player as not dead.
            if (bossRevival != null)
                RestoreCoopPlayer(bossRevivingPlayer.healthHaver.IsDead);
            if (chestRevival != null)
                RestoreCoopPlayer(chestRevivingPlayer.healthHaver.IsDead);
            if (cookieRevival != null)
                RestoreCoopPlayer(cookieRevivingPlayer != null
                    && cookieRevivingPlayer.healthHaver.IsDead);
            // The static native flag is written through reflection too, so the game's own co-op
            // chest mode turns off together with the local flag.
            if (coopChestMode)
            {
                coopChestMode = false;
                NativeCoopChestMode.SetValue(null, false);
            }
            // Each running transform coroutine is stopped on its owner and disposed. Chests still
            // showing the co-op open animation then get the native transform coroutine run again
            // with true.
            foreach (KeyValuePair<Chest, CoopChestTransform> entry in coopChestTransforms)
            {
                CoopChestTransform transform = entry.Value;
                if (transform.routine != null)
                {
                    if (transform.owner != null)
                        transform.owner.StopCoroutine(transform.routine);
                    ((IDisposable)transform.routine).Dispose();
                }
                if (entry.Key != null && transform.owner != null
                    && entry.Key.overrideOpenAnimName == "coop_chest_open")
                    transform.owner.StartCoroutine(
                        (IEnumerator)NativeChestTransform.Invoke(entry.Key, new object[] { true }));
            }
            coopChestTransforms.Clear();
            environmentFrozenIdByInstance.Clear();
            completedMimicChestSources.Clear();
            completedMimicPedestalSources.Clear();
            environmentMissLoggedIds.Clear();
            environmentIndexMissingUntil.Clear();
            minorList.Clear();
            majorList.Clear();
            breakableList.Clear();
            tableList.Clear();
            environmentSceneObjects.Clear();
            // Each environment kind is marked cold with no rebuild time, so every kind's lookup
            // list is rebuilt on its next pass.
            for (int i = 0; i < environmentKindWarm.Length; i++)
            {
                environmentKindWarm[i] = false;
                environmentKindNextRebuildAt[i] = 0f;
            }
            environmentStates.Clear();
            pendingEnvironmentStates.Clear();
            ClearTrapLookupCaches();
            ClearExtraTrapLookupCaches();
            pendingTableFlips.Clear();
            replayingTableFlip = false;
            playerTableFlipSource = null;
            replayingEnvironment = false;
            replayingChestFuse = false;
            mineCartSwitchRequestAt.Clear();
            flamePipeRequestAt.Clear();
            alarmMushroomRequestAt.Clear();
            hostBabyDragunEatenPublished.Clear();
            invisibleBridgeGeneration.Clear();
            invisibleBridgeRequestAt.Clear();
            environmentSnapshotTimer = 0f;
            environmentMaintenanceStage = -1;
        }

        /// <summary>
        /// Resets only the column counters. Column states themselves live in environmentStates
        /// under kind 12 and are cleared there.
        /// </summary>
        private void ClearColumnState()
        {
            environmentColumnPublishes = 0L;
            environmentColumnReplays = 0L;
            environmentColumnReadFailures = 0L;
            environmentColumnRegressions = 0L;
        }

        /// <summary>
        /// Matches by name prefix, so names that carry a suffix after the base projectile name
        /// still match. A null or empty name never matches.
        /// </summary>
        private static bool IsTankTreaderColumnProjectile(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.StartsWith("TankTreader_Fast_Projectile")
                || name.StartsWith("TankTreader_Scatter_Projectile")
                || name.StartsWith("TankTreader_Spawn_Projectile")
                || name.StartsWith("TankTreader_Rocket_Projectile");
        }

        // Clients leave column damage from the tank's projectiles to the host.
        public static bool BreakableColumnCollisionPrefix(
            BreakableColumn __instance, SpeculativeRigidbody otherRigidbody)
        {
            // Returning false skips the native collision, so on clients the tank's projectiles
            // never damage columns locally. Hits from other projectiles, and any hit while a
            // replay is running, go through unchanged.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) return true;
            if (plugin.replayingEnvironment) return true;
            if (__instance == null || otherRigidbody == null || otherRigidbody.projectile == null)
                return true;
            if (!IsTankTreaderColumnProjectile(otherRigidbody.name)) return true;
            return false;
        }

        public static void BreakableColumnCollisionPostfix(
            BreakableColumn __instance, SpeculativeRigidbody otherRigidbody)
        {
            // Runs after the native collision on the host, so the column state it publishes
            // already includes this hit's damage.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            if (__instance == null || otherRigidbody == null || otherRigidbody.projectile == null)
                return;
            if (!IsTankTreaderColumnProjectile(otherRigidbody.name)) return;
            plugin.PublishColumnState(__instance);
        }

        /// <summary>
        /// Columns (kind 12) are terminal at either cracked (6) or destroyed (1). Kinds 1–3 are
        /// terminal only at status 1, and every other kind never is.
        /// </summary>
        private static bool IsColumnTerminalStatus(byte kind, byte status)
        {
            if (kind == 12) return status == 6 || status == 1;
            return status == 1 && kind >= 1 && kind <= 3;
        }

        /// <summary>
        /// Returns the native column state as 0, 1 or 2, or -1 if it cannot be read. Only a missing
        /// column or missing reflected field adds to the failure counter. A null value, a failed
        /// conversion or an out-of-range number just return -1.
        /// </summary>
        private static int ReadColumnState(BreakableColumn column)
        {
            if (column == null || NativeColumnState == null)
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null) plugin.environmentColumnReadFailures++;
                return -1;
            }
            object value = NativeColumnState.GetValue(column);
            if (value == null) return -1;
            int state;
            try
            {
                state = Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return -1;
            }
            if (state < 0 || state > 2) return -1;
            return state;
        }

        private static void WriteColumnState(BreakableColumn column, int state)
        {
            if (NativeColumnState == null || column == null) return;
            // Enum.ToObject turns the int into the field's own enum type, which the reflected
            // SetValue needs.
            NativeColumnState.SetValue(column, Enum.ToObject(NativeColumnState.FieldType, state));
        }

        /// <summary>
        /// Publishes a column only once it is cracked or destroyed; the intact state 0 is never
        /// sent. Native state 1 maps to status 6, and 2 maps to status 1 with destroyed set. After
        /// an entry is destroyed it is frozen. A repeat of the same non-destroyed status is dropped
        /// once the entry has a revision.
        /// </summary>
        private void PublishColumnState(BreakableColumn column)
        {
            if (column == null || !sessionStarted || IsClient) return;
            int columnState = ReadColumnState(column);
            if (columnState == -1 || columnState == 0) return;
            int id = EnvironmentId(12, column);
            if (id <= 0) return;
            byte status = columnState >= 2 ? (byte)1 : (byte)6;
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState
                {
                    id = id,
                    kind = 12,
                    position = column.transform.position
                };
                environmentStates[id] = state;
            }
            if (state.destroyed) return;
            if (state.revision != 0u && state.lastStatus == status && status != 1) return;
            state.kind = 12;
            state.position = column.transform.position;
            state.destroyed = columnState >= 2;
            // Revision 0 means never published, which the check above relies on, so the counter
            // skips 0 when it wraps. Example: uint.MaxValue + 1 wraps to 0 and becomes 1.
            state.revision++;
            if (state.revision == 0u) state.revision = 1u;
            environmentColumnPublishes++;
            LogBoth("Environment publish id=" + id
                + " kind=" + 12
                + " status=" + status
                + " revision=" + state.revision
                + " pos=" + state.position);
            PublishEnvironmentState(state, status, 0);
        }

        /// <summary>
        /// A column matches only if it is active, lies within 8 units of the given position (64 is
        /// the squared distance) and gives the same kind-12 id.
        /// </summary>
        private static BreakableColumn FindColumn(int id, Vector2 position)
        {
            foreach (BreakableColumn column in HiddenFloorCandidates<BreakableColumn>())
            {
                if (column == null || !column.gameObject.activeInHierarchy) continue;
                if (((Vector2)column.transform.position - position).sqrMagnitude > 64f) continue;
                if (EnvironmentId(12, column) == id) return column;
            }
            return null;
        }

        /// <summary>
        /// Replays only the two column statuses. It returns false when the native state cannot be
        /// read, or when cracking is asked for but the flake method was not found. The flag stays
        /// set during the replay so the collision prefix does not block native behaviour, and the
        /// finally block puts back its earlier value so nested replays keep it set.
        /// </summary>
        private bool ReplayColumnState(BreakableColumn column, byte status)
        {
            if (column == null) return false;
            if (status != 6 && status != 1) return false;
            if (ReadColumnState(column) == -1) return false;
            if (status == 6 && NativeColumnSpawnFlakes == null) return false;
            bool wasReplaying = replayingEnvironment;
            try
            {
                replayingEnvironment = true;
                if (status == 6)
                    ReplayColumnCrackedVisual(column);
                else
                    ReplayColumnDestroyed(column);
                environmentColumnReplays++;
                return true;
            }
            catch (Exception ex)
            {
                LogBoth("Column replay failed: " + ex.Message);
                return false;
            }
            finally
            {
                replayingEnvironment = wasReplaying;
            }
        }

        /// <summary>
        /// Does nothing if the column is already cracked or destroyed. The state is written as
        /// cracked before the flakes are spawned.
        /// </summary>
        private void ReplayColumnCrackedVisual(BreakableColumn column)
        {
            int state = ReadColumnState(column);
            if (state == 1 || state == 2) return;
            if (column.sprite != null && !string.IsNullOrEmpty(column.damagedSprite))
                column.sprite.SetSprite(column.damagedSprite);
            WriteColumnState(column, 1);
            NativeColumnSpawnFlakes.Invoke(column, null);
        }

        /// <summary>
        /// Applies the native destroyed result by hand. It swaps the sprite, turns off collision,
        /// frees the occupied cells, flattens the sprite onto the floor layer and fires the
        /// breakable chunk. Writing state 2 comes last, so a failure partway through leaves the
        /// column readable as not destroyed.
        /// </summary>
        private void ReplayColumnDestroyed(BreakableColumn column)
        {
            if (ReadColumnState(column) == 2) return;
            if (column.sprite != null && !string.IsNullOrEmpty(column.destroyedSprite))
                column.sprite.SetSprite(column.destroyedSprite);
            if (column.specRigidbody != null)
                column.specRigidbody.enabled = false;
            SetColumnAreaPassable(column);
            if (column.sprite != null)
            {
                column.sprite.IsPerpendicular = false;
                column.sprite.HeightOffGround = ColumnDestroyedHeightOffGround;
                column.sprite.UpdateZDepth();
            }
            int layer = LayerMask.NameToLayer("BG_Critical");
            if (layer >= 0)
                column.gameObject.layer = layer;
            BreakableChunk chunk = column.GetComponent<BreakableChunk>();
            if (chunk != null)
                chunk.Trigger(false, column.transform.position);
            WriteColumnState(column, 2);
        }

        /// <summary>
        /// Frees the half-open cell rectangle starting at origin. Example: origin (10,4) with width
        /// 2 and height 3 clears x 10–11 and y 4–6. It does nothing without a loaded dungeon.
        /// </summary>
        private static void SetColumnAreaPassable(IntVector2 origin, int width, int height)
        {
            if (GameManager.Instance == null || GameManager.Instance.Dungeon == null) return;
            DungeonData data = GameManager.Instance.Dungeon.data;
            if (data == null) return;
            for (int x = origin.x; x < origin.x + width; x++)
            {
                for (int y = origin.y; y < origin.y + height; y++)
                {
                    CellData cell = data[x, y];
                    if (cell != null) cell.isOccupied = false;
                }
            }
        }

        private static void SetColumnAreaPassable(BreakableColumn column)
        {
            if (column == null) return;
            SetColumnAreaPassable(column.PlacedPosition, column.placeableWidth, column.placeableHeight);
        }

        /// <summary>
        /// These accessors are thin views over one shared scene cache. ClearExtraTrapLookupCaches
        /// empties all of them together.
        /// </summary>
        private static IList<SimpleSecretRoomTrigger> cachedSimpleSecretSwitches
        {
            get { return HiddenFloorSceneCache.Shared.SimpleSecretSwitches; }
        }

        private static IList<InteractableDoorController> cachedInteractableDoors
        {
            get { return HiddenFloorSceneCache.Shared.Candidates<InteractableDoorController>(); }
        }

        private static IList<ComplexSecretRoomTrigger> cachedComplexSecretTriggers
        {
            get { return HiddenFloorSceneCache.Shared.Candidates<ComplexSecretRoomTrigger>(); }
        }

        private static IList<BabyDragunJailController> cachedBabyDragunJails
        {
            get { return HiddenFloorSceneCache.Shared.BabyDragunJails; }
        }

        private static IList<InvisibleBridgeMaker> cachedInvisibleBridges
        {
            get { return HiddenFloorSceneCache.Shared.Candidates<InvisibleBridgeMaker>(); }
        }

        private static IList<GungeonEggItem> cachedGungeonEggs
        {
            get { return HiddenFloorSceneCache.Shared.Candidates<GungeonEggItem>(); }
        }

        private static void ClearExtraTrapLookupCaches()
        {
            HiddenFloorSceneCache.Shared.Clear();
        }

        /// <summary>
        /// Uses the current dungeon, or null when no GameManager exists, and returns whatever
        /// EnsureHiddenFloorSceneCache reports.
        /// </summary>
        private static bool EnsureExtraTrapLookupCache()
        {
            Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            return EnsureHiddenFloorSceneCache(dungeon);
        }

        // Prefers an exact id match among active candidates, then the nearest
        // within range; inactive objects of a valid scene are a last resort.
        private static T FindExtraTrapInCache<T>(IList<T> cache, int id, Vector2 position,
            float maxSq, bool includeInactiveValidScene) where T : Component
        {
            // Starting nearestSq at maxSq means only candidates within range can become the
            // nearest. Because the comparison uses <=, a later candidate at the same distance
            // replaces an earlier one. An id match returns at once, even when it lies outside
            // range. The id is always computed as kind 6 whatever T is.
            T nearest = default(T);
            float nearestSq = maxSq;
            for (int i = 0; i < cache.Count; i++)
            {
                T candidate = cache[i];
                if (candidate == null || candidate.transform == null
                    || !candidate.gameObject.activeInHierarchy)
                    continue;
                if (EnvironmentId(6, candidate) == id) return candidate;
                float distanceSq = ((Vector2)candidate.transform.position - position).sqrMagnitude;
                if (distanceSq <= nearestSq)
                {
                    nearestSq = distanceSq;
                    nearest = candidate;
                }
            }
            // Inactive candidates are searched only if no active one was in range and the caller
            // allows it. They must still belong to a valid loaded scene.
            if (nearest != null || !includeInactiveValidScene) return nearest;
            for (int i = 0; i < cache.Count; i++)
            {
                T candidate = cache[i];
                if (candidate == null || candidate.transform == null
                    || candidate.gameObject.activeInHierarchy)
                    continue;
                Scene scene = candidate.gameObject.scene;
                if (!scene.IsValid()) continue;
                if (EnvironmentId(6, candidate) == id) return candidate;
                float distanceSq = ((Vector2)candidate.transform.position - position).sqrMagnitude;
                if (distanceSq <= nearestSq)
                {
                    nearestSq = distanceSq;
                    nearest = candidate;
                }
            }
            return nearest;
        }

        // Routes the room reset and projectile sweep of the escape/teleport
        // room-seal coroutines through the co-op aware wrappers below.
        public static IEnumerable<CodeInstruction> EscapeWorldTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // The patched method is a coroutine's MoveNext. The DelayedRoomReset coroutine keeps
            // its room in targetRoom and always counts as the teleporter style. The other
            // coroutines read roomToReset and their stored escapeStyle.
            Type declaringType = __originalMethod.DeclaringType;
            bool delayedRoomReset = declaringType.Name.StartsWith("<DelayedRoomReset>");
            FieldInfo roomField = AccessTools.Field(declaringType,
                delayedRoomReset ? "targetRoom" : "roomToReset");
            FieldInfo styleField = delayedRoomReset
                ? null
                : AccessTools.Field(declaringType, "escapeStyle");
            MethodInfo resetMethod = AccessTools.Method(typeof(RoomHandler),
                "ResetPredefinedRoomLikeDarkSouls");
            MethodInfo projectilesGetter = AccessTools.PropertyGetter(
                typeof(StaticReferenceManager), "AllProjectiles");
            List<CodeInstruction> result = new List<CodeInstruction>();
            foreach (CodeInstruction original in instructions)
            {
                // Each instruction is copied, so the caller's input list is never changed.
                CodeInstruction instruction = new CodeInstruction(original);
                bool callsReset = instruction.Calls(resetMethod);
                bool callsProjectiles = instruction.Calls(projectilesGetter);
                if (!callsReset && !callsProjectiles)
                {
                    result.Add(instruction);
                    continue;
                }
                List<CodeInstruction> replacement = new List<CodeInstruction>();
                // The reset call already has the room on the stack as its instance argument, so
                // only the style is pushed. The AllProjectiles getter is static and takes no
                // arguments, so the room is pushed before the style.
                if (callsProjectiles)
                {
                    replacement.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    replacement.Add(new CodeInstruction(OpCodes.Ldfld, roomField));
                }
                if (delayedRoomReset)
                {
                    replacement.Add(new CodeInstruction(OpCodes.Ldc_I4,
                        (int)PlayerController.EscapeSealedRoomStyle.TELEPORTER));
                }
                else
                {
                    replacement.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    replacement.Add(new CodeInstruction(OpCodes.Ldfld, styleField));
                }
                // Labels and exception blocks move to the first inserted instruction. Branches
                // that jumped to the original call then land where the arguments are pushed, and
                // try/catch bounds stay where they were.
                replacement[0].labels.AddRange(instruction.labels);
                replacement[0].blocks.AddRange(instruction.blocks);
                instruction.labels.Clear();
                instruction.blocks.Clear();
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    callsReset ? "EscapeWorldReset" : "EscapeWorldProjectiles");
                replacement.Add(instruction);
                result.AddRange(replacement);
            }
            return result;
        }

        /// <summary>
        /// Looks at player slots 0 to 3, skipping downed players and those with no known position.
        /// When asked, it also checks the room's reset dependencies, and their dependencies in
        /// turn.
        /// </summary>
        private bool EscapeRoomOccupied(RoomHandler room, bool includeDependencies)
        {
            for (int index = 0; index <= 3; index++)
            {
                Vector2 position;
                if (!IsCoopDown(index) && TryCoopPosition(index, out position)
                    && Vector3Extensions.GetAbsoluteRoom(position) == room)
                    return true;
            }
            if (includeDependencies && room.DarkSoulsRoomResetDependencies != null)
            {
                foreach (RoomHandler dependency in room.DarkSoulsRoomResetDependencies)
                {
                    if (EscapeRoomOccupied(dependency, true)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only these three styles count as shared in a session. Any other style keeps its native
        /// single-player behaviour in both wrappers.
        /// </summary>
        private static bool IsSharedEscapeStyle(PlayerController.EscapeSealedRoomStyle style)
        {
            return style == PlayerController.EscapeSealedRoomStyle.TELEPORTER
                || style == PlayerController.EscapeSealedRoomStyle.ESCAPE_SPIN
                || style == PlayerController.EscapeSealedRoomStyle.GRIP_MASTER;
        }

        /// <summary>
        /// Outside a session, or for a style that is not shared, the native reset runs as usual.
        /// Clients never reset the room themselves. The host resets only when no co-op player is in
        /// the room or its dependencies. An occupied grip-master room is deferred, and other
        /// occupied rooms are not reset.
        /// </summary>
        public static void EscapeWorldReset(RoomHandler room,
            PlayerController.EscapeSealedRoomStyle style)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !IsSharedEscapeStyle(style))
            {
                room.ResetPredefinedRoomLikeDarkSouls();
                return;
            }
            if (plugin.IsClient) return;
            if (!plugin.IsRoomOccupiedForReset(room, true))
            {
                room.ResetPredefinedRoomLikeDarkSouls();
                return;
            }
            if (style == PlayerController.EscapeSealedRoomStyle.GRIP_MASTER)
                plugin.DeferGripMasterRoomReset(room, false);
        }

        /// <summary>
        /// Outside a session, or for a style that is not shared, the coroutine gets every
        /// projectile as before. Otherwise clients and occupied rooms get an empty list, so the
        /// sweep clears nothing. Example: a host with an empty room gets only the projectiles
        /// inside that room, and dependency rooms are not checked here.
        /// </summary>
        public static ReadOnlyCollection<Projectile> EscapeWorldProjectiles(RoomHandler room,
            PlayerController.EscapeSealedRoomStyle style)
        {
            ReadOnlyCollection<Projectile> allProjectiles = StaticReferenceManager.AllProjectiles;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !IsSharedEscapeStyle(style))
                return allProjectiles;
            List<Projectile> roomProjectiles = new List<Projectile>();
            if (!plugin.IsClient && !plugin.IsRoomOccupiedForReset(room, false))
            {
                foreach (Projectile projectile in allProjectiles)
                {
                    if (projectile != null
                        && Vector3Extensions.GetAbsoluteRoom(projectile.transform.position) == room)
                        roomProjectiles.Add(projectile);
                }
            }
            return roomProjectiles.AsReadOnly();
        }
    }
}
