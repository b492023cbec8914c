/*
 * Sends newly spawned host projectiles to clients in birth groups, and on the client shows each
 * group's projectiles together. On the host, CaptureBirthGroupMember serializes each new
 * projectile into the open batch. FlushBirthGroupBatch then broadcasts the surviving members in
 * chunk packets of up to 22 rows, followed by a 16-byte seal carrying the member count. On the
 * client, HandleBirthGroupSeal feeds seals to birthGroupLedger. Each frame, TickBirthGroups asks
 * the ledger what to do per group: it prepares members as hidden, disabled projectiles, then
 * commits them, which restores their colliders and renderers and moves them into
 * remoteProjectiles. preparedProjectiles, pendingProjectiles, preparedHideStates and the ledger
 * are the shared state, and ClearProjectileState resets all of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Brave;
using FullInspector;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resets every piece of projectile networking state on both host and client. Event
        /// handlers are detached before their collections are cleared, and remote projectile
        /// objects are destroyed rather than merely forgotten.
        /// </summary>
        private void ClearProjectileState()
        {
            ClearProjectileDestroyAudio();
            ClearRemoteProjectilePresentation();
            ClearMineFlayerTrailCaptures();
            ClearHostProjectileReflections();
            ClearProjectileReflectionTransport();
            ClearMineFlayerTrailStreams();
            ClearMineFlayerTrailSender();
            ClearPlayerShotState();
            pendingProjectileContacts.Clear();
            localProjectileContacts.Clear();
            // Unsubscribes OnNetworkProjectileDestroyed first, so a projectile destroyed after
            // this reset does not call back for a list that has already been emptied.
            foreach (Projectile projectile in watchedProjectiles)
            {
                if (projectile != null) projectile.OnDestruction -= OnNetworkProjectileDestroyed;
            }
            watchedProjectiles.Clear();
            // Each hook is stored with the exact delegate that was added, because removing a
            // different delegate instance from PostProcessProjectile would leave the original
            // attached.
            foreach (KeyValuePair<AIShooter, Action<Projectile>> pair in projectileShooterHooks)
            {
                if (pair.Key != null) pair.Key.PostProcessProjectile -= pair.Value;
            }
            projectileShooterHooks.Clear();
            // Retires the arc for each remote projectile while its id and object are still known,
            // then destroys the game object itself.
            foreach (NetworkProjectile state in remoteProjectiles.Values)
            {
                if (state.projectile != null)
                {
                    RetireMeduziArc(state.id, state.projectile);
                    UnityEngine.Object.Destroy(state.projectile.gameObject);
                }
            }
            remoteProjectiles.Clear();
            remoteProjectileIds.Clear();
            ClearMeduziProjectileVisuals();
            hostProjectiles.Clear();
            hostProjectileIds.Clear();
            retiredHostProjectileStates.Clear();
            hostProjectileStatePool.Clear();
            enemyScriptOwners.Clear();
            meduziBankCaptureLogs.Clear();
            pendingProjectiles.Clear();
            clientProjectileStatePool.Clear();
            ResetFloorProjectileList(scratchLiveProjectiles);
            ResetFloorProjectileList(scratchRemovedProjectiles);
            ResetFloorProjectileList(scratchRemoteProjectileStates);
            // HashSet.Clear keeps the set's grown capacity, so a set that held more than 1024 ids
            // is replaced with a new one instead, letting the large backing storage go.
            if (removedProjectileIds.Count > 1024)
                removedProjectileIds = new HashSet<uint>();
            else
                removedProjectileIds.Clear();
            // Prepared, still hidden projectiles are abandoned here and may go back to the
            // projectile pool. The key-reset loop inside finds nothing, because pendingProjectiles
            // was already emptied above.
            ClearBirthGroupState();
            ClearPooledProjectileState();
            lateCreateProjectileIds.Clear();
            lateCreateProjectileOrder.Clear();
            projectileTombstoneSkips = 0;
            projectileSourceOffset.Reset();
            projectileSnapshotShapeRejected = 0;
            sourceClockNetGaps = sourceClockSourceStalls = sourceClockAnomalies = 0;
            sourceClockRelocations = sourceClockExtrapFrames = sourceClockHoldFrames =
                sourceClockRecoverFrames = 0;
            sourceClockTraceHead = sourceClockTraceCount = 0;
            sourceClockDiagAt = 0f;
            projectileCreateTombstoneSkips = 0;
            projectileUnknownRemovals = 0;
            projectileLateCreateAttempted = 0;
            projectileLateCreateRecovered = 0;
            projectileLateCreateExpired = 0;
            enemyBulletTemplates.Clear();
            enemyBulletTemplateUse.Clear();
            descriptorCatalog.Clear();
            ClearCatalogSendCursors();
            descriptorCatalogFingerprint = 0u;
            catalogAssembly = null;
            ownerResourceKeys.Clear();
            ownerResourceIndexSize = 0;
            trapBulletTemplates.Clear();
            trapBulletKinds.Clear();
            trapBulletIndexEntries = 0;
            trapBulletIndexNextScanAt = 0f;
            trapAuthoritySeenAt = 0f;
            trapModuleShotDepth = 0;
            trapModuleShotFrame = -1;
            trapModuleShotSpawns.Clear();
            trapModuleShotPrefabs.Clear();
            trapModuleShotHashes.Clear();
            trapAuthorityLogLast.Clear();
            trapAuthorityLogSuppressed = 0;
            cartTurretAimLogAt.Clear();
            enemyBulletTemplateResources = 0;
            enemyBulletTemplateLiveRefs = 0;
            enemyBulletTemplatePendingRefs = 0;
            projectileSendTimer = 0f;
            PruneClientReflectionSeenProjects();
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, a timestamp of 25,000,000 at a
        /// Frequency of 10,000,000 ticks per second gives 2500 ms. Only differences between two
        /// calls are used, as elapsed times.
        /// </summary>
        private static double BirthGroupNowMs()
        {
            return System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 /
                   System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// Appends one row to a 4096-entry ring buffer, and only when birthGroupTrace is on. The
        /// head wraps to 0 and the count stops at 4096. After 4097 records, head is 1, count is
        /// 4096, and the oldest row has been overwritten. Callers pass stage 0 on capture, 1 on
        /// send, 3 on prepare and 4 on commit.
        /// </summary>
        private void BirthGroupTraceRecord(byte stage, uint id, uint groupKey, int ordinal,
            int total, int chunkIndex)
        {
            if (!birthGroupTrace) return;
            BirthGroupTraceRow row = new BirthGroupTraceRow();
            row.stage = stage;
            row.frame = Time.frameCount;
            row.id = id;
            row.groupKey = groupKey;
            row.ordinal = ordinal;
            row.total = total;
            row.chunkIndex = chunkIndex;
            row.time = Time.unscaledTime;
            birthGroupTraceRows[birthGroupTraceHead] = row;
            birthGroupTraceHead = birthGroupTraceHead + 1;
            if (birthGroupTraceHead >= 4096) birthGroupTraceHead = 0;
            if (birthGroupTraceCount < 4096) birthGroupTraceCount++;
        }

        /// <summary>
        /// Host side. Adds a projectile to the open birth batch, recording its position in the
        /// batch as its ordinal. The 52-byte record is written now, so the packet carries the
        /// projectile's state at capture time, not at flush time. birthBatchPending stays set until
        /// the next flush or a state clear.
        /// </summary>
        private void CaptureBirthGroupMember(NetworkProjectile state, uint captureMillis)
        {
            if (state == null) return;
            // Flush before accepting a member past the batch limit, so no member
            // is ever dropped.
            if (birthBatchMembers.Count >= 512)
            {
                birthGroupOversizeSplits++;
                FlushBirthGroupBatch(false);
            }
            // When the plan refuses the id, nothing is recorded and the projectile is not marked
            // pending.
            if (!birthBatchPlan.TryAdd(state.id, captureMillis, true)) return;

            BirthBatchMember member = new BirthBatchMember();
            member.id = state.id;
            member.ordinal = birthBatchMembers.Count;
            member.captureFrame = Time.frameCount;
            member.captureMillis = captureMillis;
            member.record = new byte[52];
            WriteProjectileRecord(member.record, 0, state);
            birthBatchMembers.Add(member);
            state.birthBatchPending = true;
            BirthGroupTraceRecord(0, state.id, birthBatchPlan.BatchKey, member.ordinal,
                birthBatchMembers.Count, -1);
        }

        /// <summary>
        /// Sends the open batch and reports whether every chunk and the seal were broadcast. Each
        /// chunk has a 16-byte header: magic, type 48, wire revision, row count, a zero byte, a
        /// per-packet sequence number and the group key. Rows follow at offset 16 + rank*52. All
        /// paths past the first check reset the batch, so a failed batch is never resent.
        /// </summary>
        private bool FlushBirthGroupBatch(bool fallback)
        {
            // With the feature off or no members, returns false and leaves the batch and its
            // pending flags untouched.
            if (birthGroupOff || birthBatchMembers.Count == 0) return false;
            if (fallback) birthGroupFallbackFlushes++;
            double started = BirthGroupNowMs();
            scratchBirthBatchMembers.Clear();
            for (int m = 0; m < birthBatchMembers.Count; m++)
            {
                BirthBatchMember member = birthBatchMembers[m];
                NetworkProjectile current;
                // A member may have been destroyed after capture; only the
                // surviving members are sent.
                if (hostProjectiles.TryGetValue(member.id, out current) &&
                    current.projectile != null)
                    scratchBirthBatchMembers.Add(member);
            }

            int count = scratchBirthBatchMembers.Count;
            uint groupKey = birthBatchPlan.BatchKey;
            // When every member has died, count is 0: no packet is sent, and the flush is counted
            // as a failure but not as abandoned.
            bool ok = count > 0;
            int packetCount = 0;
            int byteCount = 0;
            // Ceiling division into 22-row chunks. For example, 50 survivors give (50+21)/22 = 3
            // chunks of 22, 22 and 6 rows.
            int chunks = (count + 22 - 1) / 22;
            for (int chunk = 0; chunk < chunks && ok; chunk++)
            {
                int first = chunk * 22;
                int rows = count - first;
                if (rows > 22)
                    rows = 22;
                byte[] packet = ProjectileChunkScratch(rows);
                ProjectileWire.WriteUInt32(packet, 0, Magic);
                packet[4] = 48;
                packet[5] = WireRevision;
                packet[6] = (byte)rows;
                packet[7] = 0;
                // unchecked lets the sequence wrap from uint.MaxValue to 0 instead of throwing in
                // a checked build.
                ProjectileWire.WriteUInt32(packet, 8,
                    unchecked(++projectileSequence));
                ProjectileWire.WriteUInt32(packet, 12, groupKey);
                for (int rank = 0; rank < rows; rank++)
                {
                    BirthBatchMember member = scratchBirthBatchMembers[first + rank];
                    Array.Copy(member.record, 0, packet,
                        16 + rank * 52,
                        52);
                    BirthGroupTraceRecord(1, member.id, groupKey, member.ordinal,
                        count, chunk);
                }
                // A failed broadcast stops the remaining chunks, and because ok is false, no seal
                // follows. Clients then hold a group that is partly received and unsealed.
                if (!BroadcastProjectilePacket(packet))
                {
                    ok = false;
                    break;
                }
                packetCount++;
                byteCount += packet.Length;
            }

            if (ok)
            {
                // The seal is sent only after every chunk went out, and only if the plan wrote
                // exactly 16 bytes. It carries count so the receiver can tell when the group is
                // complete.
                if (birthBatchPlan.WriteSealPacket(birthGroupSealScratch,
                        WireRevision, count) == 16 &&
                    BroadcastProjectilePacket(birthGroupSealScratch))
                {
                    birthGroupSealsSent++;
                    byteCount += 16;
                }
                else
                {
                    ok = false;
                }
            }
            // Clears the pending flag on every captured member still known to the host, including
            // ones that were filtered out, whether or not the send succeeded.
            for (int m = 0; m < birthBatchMembers.Count; m++)
            {
                NetworkProjectile current;
                if (hostProjectiles.TryGetValue(birthBatchMembers[m].id, out current))
                    current.birthBatchPending = false;
            }
            if (ok)
            {
                birthGroupBatchesSent++;
                birthGroupMembersSent += count;
                birthGroupPacketsSent += packetCount;
                birthGroupBytesSent += byteCount;
                if (count > birthGroupMaxBatch) birthGroupMaxBatch = count;
                double elapsed = BirthGroupNowMs() - started;
                // Although named "Last", this keeps the largest flush time seen since the last
                // reset.
                if (elapsed > birthGroupLastBatchMillis)
                    birthGroupLastBatchMillis = (float)elapsed;
            }
            else
            {
                birthGroupFlushFailures++;
                // Abandoned counts only failures that had members to send, which separates them
                // from the all-dead case.
                if (count > 0) birthGroupFlushAbandoned++;
            }
            birthBatchPlan.ResetBatch();
            birthBatchMembers.Clear();
            scratchBirthBatchMembers.Clear();
            return ok;
        }

        /// <summary>
        /// Client side. Decodes a group seal and hands its total to the ledger. Decode failures and
        /// the three ledger rejection kinds all raise birthGroupSealsRejected. Late seals have
        /// their own counter, and any other action is counted only as received.
        /// </summary>
        private void HandleBirthGroupSeal(byte[] packet)
        {
            uint groupKey;
            int total;
            if (!BirthGroupPolicy.TryDecodeSeal(packet, WireRevision,
                    out groupKey, out total))
            {
                birthGroupSealsRejected++;
                return;
            }
            birthGroupSealsReceived++;
            BirthGroupLedger.SealAction action = birthGroupLedger.NoteSeal(groupKey,
                total, Time.unscaledTime);
            if (action == BirthGroupLedger.SealAction.RejectedTotal ||
                action == BirthGroupLedger.SealAction.RejectedStale ||
                action == BirthGroupLedger.SealAction.RejectedInconsistent)
                birthGroupSealsRejected++;
            else if (action == BirthGroupLedger.SealAction.LateIgnored)
                birthGroupSealLateIgnored++;
        }

        /// <summary>
        /// Per-frame client driver. It first drains members the ledger has evicted from their
        /// groups, then walks each open group and prepares or commits it as the ledger decides.
        /// Commits from evictions are capped at 128 per call, and ids not reached are handed back
        /// to the ledger for the next tick.
        /// </summary>
        private void TickBirthGroups()
        {
            float now = Time.unscaledTime;
            scratchEvictedMemberIds.Clear();
            birthGroupLedger.CopyEvictedMemberIds(scratchEvictedMemberIds);
            if (scratchEvictedMemberIds.Count > 0)
            {
                scratchEvictedPreparedIds.Clear();
                for (int e = 0; e < scratchEvictedMemberIds.Count; e++)
                {
                    uint evictedId = scratchEvictedMemberIds[e];
                    NetworkProjectile evictedPrepared;
                    // Evicted ids already prepared are queued for commit. Ids still only pending
                    // lose their group key, so no group waits on them any more.
                    if (preparedProjectiles.TryGetValue(evictedId, out evictedPrepared))
                        scratchEvictedPreparedIds.Add(evictedId);
                    else if (pendingProjectiles.TryGetValue(evictedId,
                                 out evictedPrepared) &&
                             evictedPrepared != null &&
                             evictedPrepared.birthGroupKey != 0u)
                        evictedPrepared.birthGroupKey = 0u;
                }
                int committedEvicted = 0;
                int consumedEvicted = 0;
                for (int e = 0; e < scratchEvictedPreparedIds.Count; e++)
                {
                    // The cap counts only real commits. Ids skipped for being gone, null or
                    // missing their projectile still advance consumedEvicted without using up the
                    // 128.
                    if (committedEvicted >= 128) break;
                    uint evictedId = scratchEvictedPreparedIds[e];
                    NetworkProjectile evictedPrepared;
                    if (!preparedProjectiles.TryGetValue(evictedId, out evictedPrepared))
                    {
                        consumedEvicted++;
                        continue;
                    }
                    if (evictedPrepared == null)
                    {
                        birthGroupOrphanPreparedNullStates++;
                        consumedEvicted++;
                        continue;
                    }
                    // The state survives but its projectile object is gone, so the remains are
                    // abandoned and the ledger is told this member will never be prepared.
                    if (evictedPrepared.projectile == null)
                    {
                        birthGroupOrphanPreparedMissingProjectiles++;
                        AbandonPreparedProjectile(evictedPrepared, false);
                        birthGroupLedger.NotePrepareFailed(
                            evictedPrepared.birthGroupKey, evictedId, now);
                        consumedEvicted++;
                        continue;
                    }
                    CommitPreparedGroupMember(evictedPrepared, now);
                    committedEvicted++;
                    consumedEvicted++;
                }
                // Puts back only the ids that were not reached. For example, 200 committable ids
                // give 128 commits, consumed = 128, and 72 ids stored back for the next tick.
                if (consumedEvicted < scratchEvictedPreparedIds.Count)
                {
                    scratchEvictedRemainingIds.Clear();
                    for (int e = consumedEvicted;
                         e < scratchEvictedPreparedIds.Count; e++)
                        scratchEvictedRemainingIds.Add(scratchEvictedPreparedIds[e]);
                    birthGroupLedger.ReplaceEvictedMemberIds(scratchEvictedRemainingIds);
                }
                else
                    birthGroupLedger.ClearEvictedMemberIds();
            }
            scratchBirthGroupKeys.Clear();
            birthGroupLedger.CopyOpenGroupKeys(scratchBirthGroupKeys);
            // The keys are copied into a scratch list first, because preparing and committing can
            // change the ledger's open groups during the loop.
            for (int g = 0; g < scratchBirthGroupKeys.Count; g++)
            {
                uint groupKey = scratchBirthGroupKeys[g];
                BirthGroupLedger.GroupDecision decision =
                    birthGroupLedger.DecideGroup(groupKey, now);
                if (decision == BirthGroupLedger.GroupDecision.Absent) continue;
                if (decision == BirthGroupLedger.GroupDecision.WaitOlder) continue;
                // Prepares what it can, then asks again, because preparing may complete the group.
                // When nothing new was prepared and no commit is allowed, the group waits for a
                // later frame.
                if (decision == BirthGroupLedger.GroupDecision.WaitSeal ||
                    decision == BirthGroupLedger.GroupDecision.WaitMissing ||
                    decision == BirthGroupLedger.GroupDecision.ContinuePrepare)
                {
                    int preparedNow = PrepareBirthGroupMembers(groupKey, now);
                    decision = birthGroupLedger.DecideGroup(groupKey, now);
                    if (preparedNow == 0 &&
                        decision != BirthGroupLedger.GroupDecision.CommitSameFrame &&
                        decision != BirthGroupLedger.GroupDecision.CommitPartial &&
                        decision != BirthGroupLedger.GroupDecision.CommitUnsealed)
                        continue; // Prepare spread continues on a later simulation frame.
                }

                // A same-frame commit leaves unprepared members alone. Partial and unsealed
                // commits also release the pending members that are still unprepared, so the group
                // can finish without them.
                if (decision == BirthGroupLedger.GroupDecision.CommitSameFrame)
                    CommitBirthGroupMembers(groupKey, now, false);
                else if (decision == BirthGroupLedger.GroupDecision.CommitPartial ||
                         decision == BirthGroupLedger.GroupDecision.CommitUnsealed)
                    CommitBirthGroupMembers(groupKey, now, true);
            }
        }

        /// <summary>
        /// Creates hidden projectiles for a group's members that are pending but not yet prepared,
        /// and returns how many were made. An id already removed is dropped and its state pooled. A
        /// deferred creation ends this call, so the rest wait for a later frame. Any other failure
        /// releases the member so the group stops waiting for it.
        /// </summary>
        private int PrepareBirthGroupMembers(uint key, float now)
        {
            scratchBirthGroupMemberIds.Clear();
            birthGroupLedger.CopyGroupMemberIds(key, scratchBirthGroupMemberIds);
            int preparedThisCall = 0;
            for (int i = 0; i < scratchBirthGroupMemberIds.Count; i++)
            {
                uint id = scratchBirthGroupMemberIds[i];
                NetworkProjectile state;
                // Skips ids that are already prepared, that are not pending, or whose state
                // already has a live projectile.
                if (preparedProjectiles.ContainsKey(id) ||
                    !pendingProjectiles.TryGetValue(id, out state) ||
                    state.projectile != null)
                    continue;
                if (removedProjectileIds.Contains(id))
                {
                    pendingProjectiles.Remove(id);
                    ReturnClientNetworkProjectile(state);
                    continue;
                }
                if (PrepareRemoteProjectile(state))
                {
                    preparedThisCall++;
                    continue;
                }
                if (birthGroupLastCreateDeferred)
                {
                    birthGroupPrepareSpreadFrames++;
                    break;
                }
                ReleaseBirthGroupMember(state, false);
            }
            return preparedThisCall;
        }

        /// <summary>
        /// Creates one member through CreateRemoteProjectileCore and reports success. The deferred
        /// flag is cleared first because the core call may set it, and a deferral is not counted as
        /// a prepare failure. On success, the state leaves pendingProjectiles and the ledger learns
        /// it is prepared.
        /// </summary>
        private bool PrepareRemoteProjectile(NetworkProjectile state)
        {
            if (state == null || state.projectile != null) return false;
            birthGroupLastCreateDeferred = false;
            bool ok = CreateRemoteProjectileCore(state, true);
            if (!ok)
            {
                if (birthGroupLastCreateDeferred) return false;
                birthGroupPrepareFailures++;
                return false;
            }
            if (state.projectile == null)
            {
                birthGroupPrepareFailures++;
                return false;
            }
            pendingProjectiles.Remove(state.id);
            birthGroupLedger.NotePrepared(state.birthGroupKey, state.id, Time.unscaledTime);
            BirthGroupTraceRecord(3, state.id, state.birthGroupKey, 0, 0, 0);
            return true;
        }

        // Takes a member out of its group so the group no longer waits for it.
        private void ReleaseBirthGroupMember(NetworkProjectile state, bool templateDeferred)
        {
            if (state == null) return;
            uint key = state.birthGroupKey;
            if (key == 0u) return;
            state.birthGroupKey = 0u;
            if (templateDeferred)
            {
                birthGroupLedger.NoteTemplateDeferred(key, state.id, Time.unscaledTime);
                return;
            }
            birthGroupLedger.NoteReleased(key, state.id, Time.unscaledTime);
        }

        /// <summary>
        /// Commits a group's prepared members, at most 128 per call, and optionally releases
        /// unprepared pending ones. The group is marked finished only when no prepared members
        /// remain outstanding. If the ledger does not yet have the whole group, releaseUnprepared
        /// must also be set. For example, a fully received group with 150 prepared members commits
        /// 128, leaves 22 outstanding and stays open.
        /// </summary>
        private void CommitBirthGroupMembers(uint key, float now, bool releaseUnprepared)
        {
            scratchBirthGroupMemberIds.Clear();
            birthGroupLedger.CopyGroupMemberIds(key, scratchBirthGroupMemberIds);
            int committedThisCall = 0;
            for (int i = 0; i < scratchBirthGroupMemberIds.Count; i++)
            {
                uint id = scratchBirthGroupMemberIds[i];
                NetworkProjectile state;
                if (preparedProjectiles.TryGetValue(id, out state))
                {
                    if (committedThisCall < 128 &&
                        CommitPreparedGroupMember(state, now))
                        committedThisCall++;
                }
                else if (releaseUnprepared &&
                         pendingProjectiles.TryGetValue(id, out state))
                    ReleaseBirthGroupMember(state, false);
            }
            bool complete;
            if (birthGroupLedger.GroupReceivedComplete(key))
                complete = birthGroupLedger.GroupPreparedOutstanding(key) <= 0;
            else
                complete = releaseUnprepared && birthGroupLedger.GroupPreparedOutstanding(key) <= 0;
            if (complete)
                birthGroupLedger.NoteGroupFinished(key);
        }

        /// <summary>
        /// Makes one prepared projectile live and returns whether it did. It samples the motion
        /// clock for a starting position and velocity, resets the client smoothing fields, and
        /// re-enables physics before renderers. It then moves the state from the prepared maps into
        /// remoteProjectiles. A member already removed on the host is abandoned and destroyed
        /// instead of shown.
        /// </summary>
        private bool CommitPreparedGroupMember(NetworkProjectile state, float now)
        {
            if (state == null || state.projectile == null) return false;
            uint id = state.id;
            double startedMs = BirthGroupNowMs();
            // A projectile removed between prepare and commit is abandoned
            // instead of being shown.
            if (removedProjectileIds.Contains(id))
            {
                birthGroupCommitTombstoned++;
                AbandonPreparedProjectile(state, true);
                birthGroupLedger.NoteCommitTombstoned(state.birthGroupKey, id, now);
                return false;
            }

            Projectile projectile = state.projectile;
            PreparedHideState hide;
            preparedHideStates.TryGetValue(id, out hide);
            float clockTarget = state.motion.Count > 0 ? state.motion.NewestTime : 0f;
            BirthCommitSample.Plan(state.clock.Seeded, replicaPresentationTime, clockTarget);
            // An unseeded clock is aligned to the replica presentation time. The clock is then
            // advanced to 0.055 s before the current unscaled time, with a frame delta of 0
            // whenever BraveTime.DeltaTime is not positive.
            if (!state.clock.Seeded) state.clock.Align(replicaPresentationTime);
            state.clock.Advance(Time.unscaledTime - 0.055f,
                BraveTime.DeltaTime > 0f ? Time.unscaledDeltaTime : 0f,
                Time.frameCount);
            float x;
            float y;
            float angle;
            state.clock.SampleTarget(state.motion, 0.5f, state.velocity.x,
                state.velocity.y, out x, out y, out angle);
            Vector2 visibleVelocity =
                InitialRemoteProjectileVelocity(state, new Vector3(x, y, angle));
            state.clientSmoothVel = visibleVelocity;
            state.clientSnapped = false;
            state.clientHasPendingSample = false;
            state.clientPendingSampleTime = 0f;
            state.clientVisualAngle = state.angle;
            state.clientVisualAngleInit = true;
            projectile.transform.position = new Vector3(x, y, angle);
            state.committedFrame = Time.frameCount;

            // Colliders and the rigidbody's enabled state come back first, then the collision mask
            // is set and the rigidbody reinitialized. Renderers return only after that, so the
            // projectile is not drawn before its physics state is set.
            RestorePreparedHideColliders(hide, true);
            // Bit value 2 of the replicated flags decides whether the projectile can hit the
            // player.
            projectile.collidesWithPlayer = (state.flags & 2) != 0;
            int collisionMask = CollisionMask.LayerToMask(CollisionLayer.EnemyCollider,
                CollisionLayer.EnemyHitBox, CollisionLayer.PlayerHitBox,
                CollisionLayer.BulletBlocker);
            // The mask is passed to AddTrackedCollisionLayerIgnoreOverride. Projectiles that
            // cannot hit the player also add the low-obstacle layer to it.
            if (!projectile.collidesWithPlayer)
                collisionMask |= CollisionMask.LayerToMask(CollisionLayer.LowObstacle);
            AddTrackedCollisionLayerIgnoreOverride(projectile, collisionMask);
            projectile.UpdateCollisionMask();
            projectile.specRigidbody.CollideWithTileMap = false;
            projectile.specRigidbody.Velocity = visibleVelocity;
            projectile.specRigidbody.Reinitialize();
            RestorePreparedHideRenderers(hide);
            ApplyProjectileVisual(state);
            // Restores the projectile's enabled state as saved at hide time, or enables it when no
            // hide record exists.
            if (hide != null)
                projectile.enabled = hide.projectileEnabled;
            else
                projectile.enabled = true;
            preparedHideStates.Remove(id);
            ReturnPreparedHideState(hide);
            preparedProjectiles.Remove(id);
            preparedProjectileIds.Remove(projectile);
            // The ledger is told before birthGroupKey is cleared, because the note needs the key.
            birthGroupLedger.NoteCommitted(state.birthGroupKey, id, now);
            state.birthGroupKey = 0u;
            remoteProjectiles[id] = state;
            remoteProjectileIds[projectile] = id;
            RememberClientReflectionProjection(projectile, id);
            StartRemoteProjectilePresentation(projectile);
            // Records spawn latency in milliseconds. For example, a state received at 10.00 s and
            // committed at 10.12 s reports 120 ms.
            if (state.receivedAt > 0f)
                PerfDangerSpawn((now - state.receivedAt) * 1000.0);
            PerfRemoteProjectileSpawn();
            BirthGroupTraceRecord(4, id, 0u, 0, 0, 0);
            double elapsedMs = BirthGroupNowMs() - startedMs;
            birthGroupCommitFrames++;
            birthGroupCommitEnableTotalMs += elapsedMs;
            if (elapsedMs > birthGroupCommitEnableMaxMs)
                birthGroupCommitEnableMaxMs = elapsedMs;
            return true;
        }

        // Hide everything Unity would draw/simulate and disable the projectile.
        private void ApplyPreparedHide(NetworkProjectile state, Projectile projectile,
            GameObject go)
        {
            PreparedHideState hide = preparedHidePool.Count > 0 ?
                preparedHidePool.Pop() : new PreparedHideState();
            hide.projectile = projectile;
            hide.projectileEnabled = projectile.enabled;
            // Saved before the rigidbody is disabled below, so a commit can return it to its
            // earlier state.
            hide.rigidbodyEnabled = projectile.specRigidbody != null &&
                projectile.specRigidbody.enabled;
            preparedHideStates[state.id] = hide;
            go.GetComponentsInChildren(true, scratchProjectileRenderers);
            for (int r = 0; r < scratchProjectileRenderers.Count; r++)
            {
                Renderer renderer = scratchProjectileRenderers[r];
                if (!renderer.enabled) continue;
                hide.renderers.Add(renderer);
                renderer.enabled = false;
            }
            scratchProjectileRenderers.Clear();
            go.GetComponentsInChildren(true, scratchProjectileColliders);
            for (int c = 0; c < scratchProjectileColliders.Count; c++)
            {
                Collider collider = scratchProjectileColliders[c];
                if (!collider.enabled) continue;
                hide.colliders.Add(collider);
                collider.enabled = false;
            }
            scratchProjectileColliders.Clear();
            go.GetComponentsInChildren(true, scratchProjectileRigidbodies);
            for (int b = 0; b < scratchProjectileRigidbodies.Count; b++)
            {
                Rigidbody2D body = scratchProjectileRigidbodies[b];
                if (!body.simulated) continue;
                hide.bodies.Add(body);
                body.simulated = false;
            }
            scratchProjectileRigidbodies.Clear();
            if (projectile.specRigidbody != null)
            {
                projectile.specRigidbody.enabled = false;
                projectile.specRigidbody.Velocity = Vector2.zero;
            }
            projectile.collidesWithPlayer = false;
            projectile.enabled = false;
        }

        /// <summary>
        /// Re-enables the recorded colliders and re-simulates the recorded bodies. Entries Unity
        /// has destroyed compare equal to null and are skipped. Passing false leaves the
        /// specRigidbody's enabled state as it is.
        /// </summary>
        private void RestorePreparedHideColliders(PreparedHideState hide,
            bool restoreRigidbodyEnabled = true)
        {
            if (hide == null) return;
            for (int c = 0; c < hide.colliders.Count; c++)
                if (hide.colliders[c] != null) hide.colliders[c].enabled = true;
            for (int b = 0; b < hide.bodies.Count; b++)
                if (hide.bodies[b] != null) hide.bodies[b].simulated = true;
            if (restoreRigidbodyEnabled && hide.projectile != null &&
                hide.projectile.specRigidbody != null)
                hide.projectile.specRigidbody.enabled = hide.rigidbodyEnabled;
        }

        private void RestorePreparedHideRenderers(PreparedHideState hide)
        {
            if (hide == null) return;
            for (int r = 0; r < hide.renderers.Count; r++)
                if (hide.renderers[r] != null) hide.renderers[r].enabled = true;
        }

        /// <summary>
        /// Drops every component reference before pooling, so pooled records do not keep destroyed
        /// projectiles' components reachable.
        /// </summary>
        private void ReturnPreparedHideState(PreparedHideState hide)
        {
            if (hide == null) return;
            hide.projectile = null;
            hide.renderers.Clear();
            hide.colliders.Clear();
            hide.bodies.Clear();
            preparedHidePool.Push(hide);
        }

        /// <summary>
        /// Undoes a hide record only when it belongs to this very projectile instance. A record
        /// found for the id but for another object is removed without being restored or pooled.
        /// </summary>
        private void AbandonPreparedHideState(uint id, Projectile projectile,
            bool restoreRigidbodyEnabled = true)
        {
            PreparedHideState hide;
            if (!preparedHideStates.TryGetValue(id, out hide)) return;
            preparedHideStates.Remove(id);
            if (hide != null && object.ReferenceEquals(hide.projectile, projectile))
            {
                RestorePreparedHideColliders(hide, restoreRigidbodyEnabled);
                RestorePreparedHideRenderers(hide);
                hide.projectile.enabled = hide.projectileEnabled;
                ReturnPreparedHideState(hide);
            }
        }

        /// <summary>
        /// Unlike AbandonPreparedProjectile, this passes false so the specRigidbody's enabled flag
        /// is not restored, and it neither removes map entries nor destroys anything.
        /// </summary>
        private void RestorePreparedDestroyedState(uint preparedId, Projectile projectile)
        {
            AbandonPreparedHideState(preparedId, projectile, false);
            RetireMeduziArc(preparedId, projectile);
            StopRemoteProjectilePresentation(projectile, false, 0, true);
            RestoreReusedComponentState(projectile);
        }

        /// <summary>
        /// Undoes a prepare: restores hidden components, retires the arc, stops the presentation
        /// and resets reused components. It then removes the prepared entries and either destroys
        /// the object or returns it to the pool, destroying it if the pool declines. The state goes
        /// back to its pool last, after its projectile reference is cleared.
        /// </summary>
        private void AbandonPreparedProjectile(NetworkProjectile state, bool destroy)
        {
            if (state == null) return;
            Projectile projectile = state.projectile;
            if (projectile != null)
            {
                AbandonPreparedHideState(state.id, projectile);
                RetireMeduziArc(state.id, projectile);
                StopRemoteProjectilePresentation(projectile, false, 0, false);
                // Of the abandoned projectiles, only ArcProjectile instances get OnDespawned
                // called here.
                if (projectile is ArcProjectile) projectile.OnDespawned();
                RestoreReusedComponentState(projectile);
                preparedProjectileIds.Remove(projectile);
            }
            preparedProjectiles.Remove(state.id);
            state.projectile = null;
            if (projectile != null)
            {
                if (destroy)
                    UnityEngine.Object.Destroy(projectile.gameObject);
                else if (!TryReturnProjectileToPool(projectile))
                    UnityEngine.Object.Destroy(projectile.gameObject);
            }
            ReturnClientNetworkProjectile(state);
        }

        private void ClearBirthGroupState()
        {
            // Copies the prepared states out first, because AbandonPreparedProjectile removes
            // entries from preparedProjectiles. Removing during a foreach over the dictionary
            // would throw InvalidOperationException.
            scratchBirthGroupStates.Clear();
            foreach (NetworkProjectile state in preparedProjectiles.Values)
                scratchBirthGroupStates.Add(state);
            for (int i = 0; i < scratchBirthGroupStates.Count; i++)
                AbandonPreparedProjectile(scratchBirthGroupStates[i], false);
            preparedProjectiles.Clear();
            preparedProjectileIds.Clear();
            preparedHideStates.Clear();
            scratchBirthGroupStates.Clear();
            // Host batch members still waiting to be sent lose their pending flag, since the batch
            // is discarded without a flush.
            for (int i = 0; i < birthBatchMembers.Count; i++)
            {
                NetworkProjectile current;
                if (hostProjectiles.TryGetValue(birthBatchMembers[i].id,
                        out current))
                    current.birthBatchPending = false;
            }
            birthBatchMembers.Clear();
            scratchBirthBatchMembers.Clear();
            birthBatchPlan.Reset();
            foreach (NetworkProjectile state in pendingProjectiles.Values)
                state.birthGroupKey = 0u;
            birthGroupLedger.Reset();
            birthGroupTraceHead = 0;
            birthGroupTraceCount = 0;
            birthGroupDiagAt = 0f;
            birthGroupScanCapture = false;
            birthGroupLastCreateDeferred = false;
            birthGroupSealsReceived = birthGroupSealsRejected = 0;
            birthGroupSealLateIgnored = 0;
            birthGroupPrepareFailures = birthGroupPrepareSpreadFrames = 0;
            birthGroupCommitSplitMembers = birthGroupCommitSplitFrames = 0;
            birthGroupCommitTombstoned = 0;
            birthGroupCommitEnableTotalMs = birthGroupCommitEnableMaxMs = 0.0;
            birthGroupCommitFrames = 0;
            birthGroupBatchesSent = birthGroupMembersSent = birthGroupPacketsSent = 0;
            birthGroupSealsSent = birthGroupBytesSent = birthGroupMaxBatch = 0;
            birthGroupLateCaptures = 0;
            birthGroupFlushFailures = birthGroupFlushAbandoned = 0;
            birthGroupFallbackFlushes = birthGroupOversizeSplits = 0;
            birthGroupLastBatchMillis = 0f;
        }

        /// <summary>
        /// When diagnostics are on, logs the cumulative send-side and receive-side birth group
        /// counters at most once per second. The counters themselves are reset only by
        /// ClearBirthGroupState.
        /// </summary>
        private void BirthGroupDiagLog()
        {
            if (!birthGroupDiag) return;
            float now = Time.unscaledTime;
            if (now - birthGroupDiagAt < 1f) return;
            birthGroupDiagAt = now;
            LogBoth(
                "[diag] birthgroup " +
                "send= " +
                "batches/" + birthGroupBatchesSent +
                " members/" + birthGroupMembersSent +
                " packets/" + birthGroupPacketsSent +
                " seals/" + birthGroupSealsSent +
                " bytes/" + birthGroupBytesSent +
                " maxBatch/" + birthGroupMaxBatch +
                " fallback/" + birthGroupFallbackFlushes +
                " lateCaptures/" + birthGroupLateCaptures +
                " flushFail/" + birthGroupFlushFailures +
                " flushMs/" + birthGroupLastBatchMillis.ToString("0.00") +
                " | recv= " +
                "seals/" + birthGroupSealsReceived +
                " sealRej/" + birthGroupSealsRejected +
                " groups/" + birthGroupLedger.GroupsOpened +
                " prepares/" + birthGroupLedger.CommittedMembers +
                " prepareFail/" + birthGroupPrepareFailures +
                " tombstone/" + birthGroupCommitTombstoned +
                " overflowGroups/" + birthGroupLedger.OverflowEvictedGroups +
                " overflowMembers/" + birthGroupLedger.OverflowEvictedMembers +
                " missing/" + birthGroupLedger.MissingMembers +
                " unsealed/" + birthGroupLedger.UnsealedGroups +
                " split/" + birthGroupLedger.SplitMembers + "/" +
                birthGroupLedger.SplitFrames +
                " held/" + birthGroupLedger.HeldInPendingCount +
                " prepared/" + preparedProjectiles.Count +
                " commitMs/" + birthGroupCommitEnableMaxMs.ToString("0.00"));
        }
    }
}
