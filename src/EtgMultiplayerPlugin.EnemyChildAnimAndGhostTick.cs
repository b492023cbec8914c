/*
 * Keeps a client's copy of an enemy's child animator (clip, frame, visibility and local transform)
 * in step with host records, and tears down all enemy and session state on a floor or session
 * reset. It also drives each remote player's ghost every frame. HandleEnemyChildAnim validates a
 * batch and reads each record into one shared scratch record. Each record is then either applied
 * through ApplyEnemyChildAnimRecord or copied into a pending table keyed by enemy id.
 * ApplyPendingEnemyChildAnim replays a pending entry once an actor is supplied, and
 * TickPendingEnemyChildAnim expires old entries. TickGhosts places each ghost from playout history
 * or from the older pose interpolation, smooths the motion, then destroys ghosts for hidden or
 * departed peers.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using System.Collections.ObjectModel;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Host side: copies a record into the enemy's EnemyState and stamps the current frame
        /// number, marking the state as primed. A record whose id has no state is dropped without
        /// counting. Bit 2 of flags is the visibility bit, the same bit the client reads.
        /// </summary>
        private void CommitEnemyChildAnimHost(EnemyChildAnimWire.Record record)
        {
            EnemyState s;
            if (!enemyStates.TryGetValue(record.id, out s) || s == null) return;
            s.childAnimPathHash = record.pathHash;
            s.childAnimClipHash = record.clipHash;
            s.childAnimClipIndex = record.clipIndex;
            s.childAnimFrame = record.frame;
            s.childAnimVisible = (record.flags & 2) != 0;
            s.childAnimX = record.x;
            s.childAnimY = record.y;
            s.childAnimZ = record.z;
            s.childAnimRot = record.rot;
            s.childAnimScale = record.scale;
            s.childAnimSeq = record.seq;
            s.childAnimHostUtcMs = record.hostUtcMs;
            s.childAnimSentFrame = Time.frameCount;
            s.childAnimPrimed = true;
        }

        /// <summary>
        /// Only clients handle this; the host returns at once. A batch that fails validation
        /// against WireRevision is counted as rejected and dropped whole. The record count is byte
        /// 5 of the packet. A record that fails to read is skipped, and the rest of the batch is
        /// still processed.
        /// </summary>
        private void HandleEnemyChildAnim(byte[] data)
        {
            if (!IsClient) return;
            if (!EnemyChildAnimWire.Validate(data, WireRevision))
            {
                enemyChildAnimRejected++;
                return;
            }
            int count = data[5];
            for (int index = 0; index < count; index++)
            {
                // The same scratch record is reused for every index, so its fields are overwritten
                // on each pass. Anything that must outlive the iteration copies the values out, as
                // DeferEnemyChildAnim does.
                EnemyChildAnimWire.Record record = enemyChildAnimScratchRecord;
                if (!EnemyChildAnimWire.ReadRecord(data, index, record)) continue;
                enemyChildAnimReceived++;
                int id = record.id;
                EnemyState state;
                AIActor actor = null;
                if (enemyStates.TryGetValue(id, out state) && state != null) actor = state.actor;
                // No state or no live actor yet for this id, so the record is parked instead of
                // applied.
                if (actor == null)
                {
                    DeferEnemyChildAnim(record);
                    continue;
                }
                ApplyEnemyChildAnimRecord(id, state, actor, record);
            }
        }

        /// <summary>
        /// Keeps at most one pending record per enemy id, and a later record replaces it only when
        /// IsEnemySampleNewer says its seq is newer. New ids are refused once 64 are pending, but
        /// an id already in the table can still be refreshed at the cap. Every call adds to the
        /// missing-actor counter, even when the record is then refused. Fields are copied out
        /// because the incoming record is the shared scratch object. The entry expires 6 seconds of
        /// unscaled time later; for example, one deferred at 10.0 is discarded from 16.0 on.
        /// </summary>
        private void DeferEnemyChildAnim(EnemyChildAnimWire.Record record)
        {
            enemyChildAnimMissingActor++;
            PendingEnemyChildAnim previous;
            if (enemyChildAnimPending.TryGetValue(record.id, out previous) &&
                !IsEnemySampleNewer(record.seq, previous.seq)) return;
            if (!enemyChildAnimPending.ContainsKey(record.id) &&
                enemyChildAnimPending.Count >= 64) return;
            PendingEnemyChildAnim pending = new PendingEnemyChildAnim();
            pending.pathHash = record.pathHash;
            pending.clipHash = record.clipHash;
            pending.clipIndex = record.clipIndex;
            pending.frame = record.frame;
            pending.flags = record.flags;
            pending.x = record.x;
            pending.y = record.y;
            pending.z = record.z;
            pending.rot = record.rot;
            pending.scale = record.scale;
            pending.seq = record.seq;
            pending.hostUtcMs = record.hostUtcMs;
            pending.until = Time.unscaledTime + 6f;
            enemyChildAnimPending[record.id] = pending;
        }
        /// <summary>
        /// The entry is removed before any check, so each pending record gets exactly one attempt.
        /// If it has expired or the enemy has no state, it is lost. Otherwise it is rebuilt into
        /// the shared scratch record and goes through the same path as a live record, including the
        /// stale-seq and path checks.
        /// </summary>
        private void ApplyPendingEnemyChildAnim(int id, AIActor actor)
        {
            if (actor == null) return;
            PendingEnemyChildAnim pending;
            if (!enemyChildAnimPending.TryGetValue(id, out pending)) return;
            enemyChildAnimPending.Remove(id);
            if (Time.unscaledTime >= pending.until) return;
            EnemyState state;
            if (!enemyStates.TryGetValue(id, out state) || state == null) return;
            EnemyChildAnimWire.Record r = enemyChildAnimScratchRecord;
            r.id = (ushort)id;
            r.pathHash = pending.pathHash;
            r.clipHash = pending.clipHash;
            r.clipIndex = pending.clipIndex;
            r.frame = pending.frame;
            r.flags = pending.flags;
            r.x = pending.x;
            r.y = pending.y;
            r.z = pending.z;
            r.rot = pending.rot;
            r.scale = pending.scale;
            r.seq = pending.seq;
            r.hostUtcMs = pending.hostUtcMs;
            ApplyEnemyChildAnimRecord(id, state, actor, r);
        }
        /// <summary>
        /// Sweeps expired entries at most once per 0.5 seconds of accumulated dt. The timer is
        /// reset to zero, so any overshoot is discarded.
        /// </summary>
        private void TickPendingEnemyChildAnim(float dt)
        {
            enemyChildAnimPendingTimer += dt;
            if (enemyChildAnimPendingTimer < 0.5f) return;
            enemyChildAnimPendingTimer = 0f;
            if (enemyChildAnimPending.Count == 0) return;
            // Expired keys are gathered into a scratch list first, because removing from a
            // Dictionary while enumerating it throws.
            enemyChildAnimScratch.Clear();
            foreach (KeyValuePair<int, PendingEnemyChildAnim> kv in enemyChildAnimPending)
                if (Time.unscaledTime >= kv.Value.until) enemyChildAnimScratch.Add(kv.Key);
            for (int i = 0; i < enemyChildAnimScratch.Count; i++)
                enemyChildAnimPending.Remove(enemyChildAnimScratch[i]);
            enemyChildAnimScratch.Clear();
        }
        /// <summary>
        /// Applies only when the enemy's guid maps to a known child path and the record's path hash
        /// matches that path's hash. The state must also bind to that child. A primed state rejects
        /// any record whose seq is not newer. Flag bits: 1 means a clip is present, 2 means
        /// visible, and 4 means a transform is present. Any failed check returns before the seq is
        /// advanced, so a later retry of the same seq can still apply.
        /// </summary>
        private void ApplyEnemyChildAnimRecord(int id, EnemyState state, AIActor actor, EnemyChildAnimWire.Record record)
        {
            if (actor == null || state == null) return;
            string path;
            if (!EnemyChildAnimWire.TryGetChildPath(state.guid, out path))
            {
                enemyChildAnimUnknownPath++;
                return;
            }
            if (record.pathHash != EnemyChildAnimWire.HashText(path))
            {
                enemyChildAnimUnknownPath++;
                return;
            }
            if (!BindEnemyChildAnimState(state, path)) return;
            if (state.childAnimPrimed && !IsEnemySampleNewer(record.seq, state.childAnimSeq))
            {
                enemyChildAnimStaleSeq++;
                return;
            }
            tk2dSpriteAnimator animator = state.childAnimAnimator;
            tk2dSpriteAnimationClip clip = null;
            // The clip is found by hashing each clip name in the animator's library and comparing
            // it with clipHash, taking the first match in array order. The sent clipIndex is never
            // used to pick the clip.
            bool hasClip = (record.flags & 1) != 0;
            if (hasClip)
            {
                if (animator == null || animator.Library == null || animator.Library.clips == null)
                {
                    enemyChildAnimUnknownClip++;
                    return;
                }
                tk2dSpriteAnimationClip[] clips = animator.Library.clips;
                for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] != null && clips[i].name != null &&
                        EnemyChildAnimWire.HashText(clips[i].name) == record.clipHash)
                    {
                        clip = clips[i];
                        break;
                    }
                }
                if (clip == null)
                {
                    enemyChildAnimUnknownClip++;
                    return;
                }
                // clipIndex serves only as a cross-check: a different local index is counted in
                // the mismatch counter, but the clip found by hash is still played.
                int index = clips.Length > 0 ? System.Array.IndexOf(clips, clip) : -1;
                if (index >= 0 && index != record.clipIndex)
                    enemyChildAnimIndexMismatch++;
                // The frame is clamped to the clip's range; for example, frame 9 on a 6-frame clip
                // becomes frame 5.
                int frame = Mathf.Clamp((int)record.frame, 0, clip.frames.Length - 1);
                try
                {
                    // Play is called only on a clip change, so repeated records for the same clip
                    // just move the frame. An exception from Play or SetFrame counts as an unknown
                    // clip and leaves seq unchanged.
                    if (animator.CurrentClip != clip) animator.Play(clip);
                    animator.SetFrame(frame, false);
                }
                catch (Exception)
                {
                    enemyChildAnimUnknownClip++;
                    return;
                }
                state.childAnimClipHash = record.clipHash;
                state.childAnimClipIndex = record.clipIndex;
                state.childAnimFrame = (byte)frame;
            }
            // Visibility is applied whether or not a clip was sent, so a record with flags 0 hides
            // the child's renderer and still advances seq.
            if ((record.flags & 2) != 0)
            {
                if (state.childAnimSprite != null && state.childAnimSprite.renderer != null)
                    state.childAnimSprite.renderer.enabled = true;
                state.childAnimVisible = true;
            }
            else
            {
                if (state.childAnimSprite != null && state.childAnimSprite.renderer != null)
                    state.childAnimSprite.renderer.enabled = false;
                state.childAnimVisible = false;
            }
            // The transform is written only when bit 4 is set and a child transform is bound. A
            // dequantized scale of zero or less leaves the current scale alone. Rotation is set
            // about the z axis only.
            if ((record.flags & 4) != 0 && state.childAnimTransform != null)
            {
                Transform t = state.childAnimTransform;
                t.localPosition = new Vector3(
                    EnemyChildAnimWire.DequantizePosition(record.x),
                    EnemyChildAnimWire.DequantizePosition(record.y),
                    EnemyChildAnimWire.DequantizePosition(record.z));
                float scale = EnemyChildAnimWire.DequantizeScale(record.scale);
                if (scale > 0f) t.localScale = new Vector3(scale, scale, scale);
                t.localRotation = Quaternion.Euler(0f, 0f, EnemyChildAnimWire.DequantizeRotationZ(record.rot));
                state.childAnimX = record.x;
                state.childAnimY = record.y;
                state.childAnimZ = record.z;
                state.childAnimRot = record.rot;
                state.childAnimScale = record.scale;
            }
            // Reached only after every check passed; seq and the timestamps advance here, so later
            // records are measured against this one.
            state.childAnimPathHash = record.pathHash;
            state.childAnimSeq = record.seq;
            state.childAnimHostUtcMs = record.hostUtcMs;
            state.childAnimAppliedUtcMs = EnemyChildAnimNowUtcMs();
            state.childAnimPrimed = true;
            enemyChildAnimApplied++;
            LogEnemyChildAnimClient(id, state);
        }
        /// <summary>
        /// Rate-limits diagnostics to at most one line per enemy per second and a running total of
        /// 12 lines. ResetEnemyChildAnimState clears the per-id times but not this total.
        /// </summary>
        private void LogEnemyChildAnimClient(int id, EnemyState state)
        {
            if (enemyChildAnimLogLines >= 12L) return;
            float now = Time.unscaledTime;
            float last;
            if (enemyChildAnimLogAt.TryGetValue(id, out last) && now - last < 1f) return;
            enemyChildAnimLogAt[id] = now;
            enemyChildAnimLogLines++;
            LogBoth("ENEMY-CHILD-ANIM key=" + id + " clip=" + state.childAnimClipHash.ToString("X8") +
                " index=" + state.childAnimClipIndex + " frame=" + state.childAnimFrame +
                " visible=" + (state.childAnimVisible ? 1 : 0) + " seq=" + state.childAnimSeq +
                " hostUtcMs=" + state.childAnimHostUtcMs + " appliedUtcMs=" + state.childAnimAppliedUtcMs);
        }
        /// <summary>
        /// Clears the queues, the pending table and the sweep timer. The counters read by
        /// DescribeEnemyChildAnim are left as they are, so the totals carry across resets.
        /// </summary>
        private void ResetEnemyChildAnimState()
        {
            enemyChildAnimQueued = 0;
            hostEnemyChildAnimCandidates.Clear();
            enemyChildAnimPending.Clear();
            enemyChildAnimScratch.Clear();
            enemyChildAnimLogAt.Clear();
            enemyChildAnimPendingTimer = 0f;
        }
        /// <summary>
        /// Builds a one-line counter summary in this order: sent, received, applied, stale seq,
        /// unknown path, unknown clip, missing actor, resolve failures, index mismatches, rejected
        /// batches, currently pending, and log lines used.
        /// </summary>
        private string DescribeEnemyChildAnim()
        {
            return "echild[tx=" + enemyChildAnimSentRecords +
                ":rx" + enemyChildAnimReceived + ":app" + enemyChildAnimApplied +
                ":stale" + enemyChildAnimStaleSeq + ":nopath" + enemyChildAnimUnknownPath +
                ":noclip" + enemyChildAnimUnknownClip + ":noactor" + enemyChildAnimMissingActor +
                ":resolve" + enemyChildAnimResolveFailed + ":idx" + enemyChildAnimIndexMismatch +
                ":rej" + enemyChildAnimRejected + ":pend" + enemyChildAnimPending.Count +
                ":log" + enemyChildAnimLogLines + "]";
        }
        /// <summary>
        /// A frame of -1 marks the cached room lookup as invalid, so the next query has to rebuild
        /// it.
        /// </summary>
        private void ClearEnemyDummiesRoomCache()
        {
            enemyDummiesFrame = -1;
            enemyDummiesRoom = null;
            enemyDummiesRooms = null;
        }
        /// <summary>
        /// Floor or session teardown. The feature subsystems are cleared first, then replicated
        /// enemies, then the pending spawn, room and pose tables, then player visuals and logging
        /// state. Most steps clear a collection or reset a value.
        /// </summary>
        private void ClearEnemies()
        {
            ClearEnemyDummiesRoomCache();
            localPoseSprite = null;
            localPoseAnimator = null;
            localPoseClip = null;
            localPoseClips = null;
            DrawSmoothing.ClearAll();
            reconnectWait.Clear(this);
            shooterContactCue.Clear();
            ClearCoopPastDuel();
            playerDustCaptures.Clear();
            playerDustOwner = null;
            hasPlayerDustSeen = false;
            hasConsumablePickupVfxSeen = false;
            ClearCompatAttachedVfx();
            ClearSuperhotClock();
            ClearAuthoredAudioCapture();
            ClearAuthoredAudioTransport();
            exiledActors.Clear();
            ClearExitState();
            ClearMasteryAndHiddenFloorState();
            ClearRemoteTargets();
            ClearProjectileState();
            ClearEnemyLaserSights();
            ClearMimicBeams();
            ClearEnemyBeamHolds();
            ClearDragunIntroCaptures();
            ClearDragunIntroStreams();
            ClearCannonbalrogSmokeCaptures();
            ClearCannonbalrogSmokeStreams();
            ClearCannonbalrogSmokeSender();
            ClearDaggerReticles();
            ClearTreadnaughtPresentation();
            ClearBeholsterCharge();
            ClearBabyDragun();
            ClearEnemyVfx();
            ClearReinforcementVfx();
            ClearEnemyChildAnimator();
            ClearEnemySubPartsState();
            ClearEnemyDeathDrop();
            ClearEnemyShardFx();
            ClearEnemyForm();
            ClearEnemyTransmogrify();
            ClearStatusCrystals();
            ClearKeybulletFades();
            ClearEnemyExplosionVisuals();
            ClearCompatExploderVfx();
            ClearFuselierTraps();
            ClearBashelliskDeathCaptures();
            ClearDemonWallDeathCaptures();
            ClearDemonWallDeathStreams();
            ClearStatueEyeGlow();
            ClearRocketState();
            ClearMinigameAuthority(true);
            ClearBossState();
            ClearBossAssemblies();
            ClearDoorLordScene();
            ClearNetworkRooms();
            ClearEnvironmentState();
            ClearMovingHazards();
            ClearMineCartState();
            ClearSpectreState();
            ClearPlayerNames();
            ClearPickupState();
            ClearBlankTransactions();
            ResetNpcGunActions();
            ClearActiveItemState();
            ClearBigShotgunPresentation();
            ClearInstantSlow();
            HideSettlement();
            // Only the client destroys the enemy GameObjects, since they are its replicas. The
            // host leaves its actors alone. Each Destroy is wrapped in its own try so that one
            // failure does not stop the loop.
            if (IsClient)
            {
                foreach (KeyValuePair<int, EnemyState> kv in enemyStates)
                {
                    if (kv.Value.actor != null)
                    {
                        try { UnityEngine.Object.Destroy(kv.Value.actor.gameObject); } catch { }
                    }
                }
            }
            // Each state's history buffer is cleared before the states are dropped, so no buffer
            // is left holding samples.
            foreach (KeyValuePair<int, EnemyState> kv in enemyStates) kv.Value.history.Clear();
            DropAllReplicaBodyParts();
            enemyStates.Clear();
            erasedEntities.Clear();
            finalizedHostDeaths.Clear();
            ClearEnemyChildPoseState();
            pendingEnemySpawns.Clear();
            pendingEnemySpawnAt.Clear();
            pendingClientRoomClearBirths.Clear();
            pendingClientRoomClearTerminals.Clear();
            pendingClientRoomClearKeys.Clear();
            latestClientRoomSequence = 0;
            clientRoomClearCycle = 0;
            pendingEnemyPoses.Clear();
            missingEnemyIds.Clear();
            removedEnemyIds.Clear();
            ClearReplicaDiscards();
            ClearCorpseGraces();
            evictedEnemyTombstoneCount = 0;
            exactDeadEnemyIds.Clear();
            silentRetiredEnemyIds.Clear();
            // Incremented rather than reset, so any value captured before the reset no longer
            // matches the current generation.
            companionAdmissionGeneration++;
            ClearDeathFx();
            ClearPlayerCigarette();
            ClearPlayerDownwellAfterImage();
            ClearPlayerBurnBurst();
            ClearPlayerCosmic();
            ClearCompatPersistentVisuals();
            ClearPlayerBattleStandard();
            ClearPlayerRageFace();
            ClearPlayerJetpack();
            ClearGunLight();
            ClearTalkingGun();
            ClearBlackHolePresentation();
            ClearInstantSingleVisual();
            ClearCompatProjectileImpactVfx();
            ResetCorpseState("floor or session reset");
            ResetEnemyStatusState();
            ResetEnemyHealthState();
            ResetEnemyChildAnimState();
            ResetEnemyChildAnimationState();
            ResetBulletKingToadieState();
            ResetJammedState("floor or session reset");
            ResetLordOfTheJammedState("floor or session reset");
            enemyRecoveryTimer = 0f;
            pendingEnemyHits.Clear();
            // Enemy ids restart from zero after the reset.
            nextEnemyId = 0;
            currentRoomSealed = false;
            ClearWorldCoins();
            ClearGoopState();
            ClearDeathDescriptorResends();
            playerProjectileTargets.Clear();
            playerMeleeTargets.Clear();
            companionTargets.Clear();
            clientItemReplicaTargets.Clear();
            occDiagRoomBlack.Clear();
            occDiagRoomMapped.Clear();
            occDiagRooms.Clear();
            roomEventsLogged.Clear();
            enemyBodyDiagReported.Clear();
            viewportRejectLogAt.Clear();
            viewportGateLogAt.Clear();
            environmentLogLast.Clear();
            chestCarryLogLast.Clear();
            environmentLogSuppressed = 0;
            chestCarryLogSuppressed = 0;
        }
        /// <summary>
        /// Tracks per slot how long a peer has reported a floor different from ours. Being on the
        /// same floor erases the entry and returns 0. The first mismatch records the start time and
        /// also returns 0. For example, a mismatch that starts at 100.0 returns 2.0 at 102.0, which
        /// TickGhosts still shows because it is under 2.5.
        /// </summary>
        private float PeerFloorMismatchSeconds(Peer peer, bool sameFloor)
        {
            int slot = peer.assignedSlot;
            if (sameFloor)
            {
                peerFloorMismatchSince.Remove(slot);
                return 0f;
            }
            float since;
            if (!peerFloorMismatchSince.TryGetValue(slot, out since))
            {
                peerFloorMismatchSince[slot] = Time.unscaledTime;
                return 0f;
            }
            return Time.unscaledTime - since;
        }
        /// <summary>
        /// Every ghost is cleared while the local player is invalid or a game over or settlement is
        /// in progress. Otherwise, each remote peer is shown only with a fresh pose and identity,
        /// and either on our floor or within 2.5 seconds of leaving it.
        /// </summary>
        private void TickGhosts(float dt)
        {
            bool localValid = lastLocalValid;
            if (!localValid || gameOverRequested || settlementPending || settlementFinalized)
            {
                ClearGhosts();
                return;
            }
            scratchDeadIds.Clear();
            List<int> toRemove = scratchDeadIds;
            foreach (KeyValuePair<int, Peer> kv in remotePlayers)
            {
                Peer peer = kv.Value;
                bool fresh = peer.hasPos && peer.hasIdentity && RemotePoseFresh(peer);
                // A client compares against its own floor, and the host compares against its floor
                // counter.
                bool sameFloor = peer.floor == (IsClient ? myFloor : hostFloorCounter);
                float mismatch = PeerFloorMismatchSeconds(peer, sameFloor);
                bool show = fresh && (sameFloor || mismatch < 2.5f);
                if (show)
                {
                    GameObject ghost;
                    ghosts.TryGetValue(kv.Key, out ghost);
                    byte ghostId;
                    ghostIdentity.TryGetValue(kv.Key, out ghostId);
                    // A ghost built for a different character or ship mode is torn down fully and
                    // rebuilt in the same tick. A peer with no identity entry reads as 0.
                    bool wantShip = GhostWantsShip();
                    if (ghost != null && (ghostId != peer.charIdentity ||
                        ghostShips.Contains(kv.Key) != wantShip))
                    {
                        ReleasePresentation(peer.assignedSlot);
                        DestroyShadowPeer(peer.assignedSlot);
                        RetirePlayerCheeseGhost(peer.assignedSlot);
                        RetirePlayerCardboardGhost(peer.assignedSlot);
                        ghostBodies.Remove(kv.Key);
                        DrawSmoothing.Clear(ghost.transform);
                        UnityEngine.Object.Destroy(ghost);
                        ghosts.Remove(kv.Key);
                        ghost = null;
                    }
                    if (ghost == null)
                    {
                        // MakeGhost may return null; the ghost is then tried again on the next
                        // tick.
                        ghost = MakeGhost(peer);
                        if (ghost != null)
                        {
                            ghosts[kv.Key] = ghost;
                            ghostIdentity[kv.Key] = peer.charIdentity;
                            if (wantShip) ghostShips.Add(kv.Key);
                            else ghostShips.Remove(kv.Key);
                            LogBoth("Ghost online for " + kv.Key + " (slot " + peer.assignedSlot +
                                ", character " + peer.charIdentity + (wantShip ? ", ship" : "") + ")" +
                                GhostShape(ghost) +
                                (wantShip ? ShipCompare(PrefabBodyAnimator(ghost) != null ? PrefabBodyAnimator(ghost).GetComponent<tk2dBaseSprite>() : null) : ""));
                        }
                    }
                    if (ghost != null)
                    {
                        // This is the expected gap between pose samples. At 20 Hz it is 0.05 s,
                        // and rates below 1 Hz are treated as 1 Hz.
                        float sampleInterval = 1f / Mathf.Max(cfgSendRateHz.Value, 1f);
                        Vector3 target = Vector3.zero;
                        bool playoutRendered = false;
                        peer.presGunPlayed = false;
                        // The playout path needs playout enabled, a started clock and at least two
                        // buffered frames. It supplies position, animation and gun pose together.
                        // Depth still comes from the latest network position.
                        if (cfgRemotePlayout.Value && peer.playoutClock.Started && peer.playoutHistory.Count >= 2)
                        {
                            float sampleX; float sampleY; PlayoutFrame frame; bool extrapolated;
                            if (peer.playoutHistory.Sample(peer.playoutClock.RenderTime(Time.unscaledTime),
                                out sampleX, out sampleY, out frame, out extrapolated))
                            {
                                target = new Vector3(sampleX, sampleY, peer.netPos.z);
                                peer.presClip = frame.clip; peer.presClipFlags = frame.flags;
                                peer.presFrame = frame.frame;
                                peer.presFlip = (frame.flags & 1) != 0;
                                peer.presSprX = frame.sprX;
                                peer.presGunId = frame.gunId; peer.presGunAngle = frame.gunAngle;
                                peer.presGunOffset = new Vector2(frame.gunOffsetX, frame.gunOffsetY);
                                peer.presGunPlayed = true;
                                playoutRendered = true;
                                if (extrapolated) playoutExtrapolatedFrames++;
                                else playoutInterpolatedFrames++;
                            }
                        }
                        // Fallback: animation comes from the latest pose fields, and position is
                        // interpolated from pose history.
                        if (!playoutRendered)
                        {
                            playoutLegacyFrames++;
                            peer.presClip = peer.clipIndex; peer.presClipFlags = peer.clipFlags;
                            peer.presFrame = peer.clipFrame; peer.presFlip = peer.flipX;
                            peer.presSprX = peer.sprLocalX;
                            target = InterpEntityHistory(peer.history, peer.prevNetPos, peer.netPos,
                                peer.lastPoseRenderTime, sampleInterval);
                            // When enabled and a pose sequence is known, sampling history at the
                            // pose's age replaces the interpolated position.
                            if (cfgRemotePlayerArrivalExtrapolation.Value &&
                                peer.poseGate.Watermark.HasPoseSeq && peer.history.Count >= 2)
                            {
                                float futureX; float futureY; float futureZ; float futureRot;
                                if (peer.history.TrySampleFromAge(Time.unscaledTime - peer.poseUpdatedAt,
                                    out futureX, out futureY, out futureZ, out futureRot))
                                    target = new Vector3(futureX, futureY, peer.netPos.z);
                            }
                        }
                        // The ghost is drawn 0.5 units nearer on z than the sampled position.
                        target.z = target.z - 0.5f;
                        Vector3 cur = ghost.transform.position;
                        // gap is a squared distance, so it is compared against a squared
                        // threshold. Reaching PlayerBurnBurstBaseMagnitude counts as a jump, which
                        // zeroes the smoothing velocity and clears draw smoothing.
                        float gap = (cur - target).sqrMagnitude;
                        ghost.transform.position = target;
                        if (gap >= PlayerBurnBurstBaseMagnitude)
                        {
                            peer.smoothVel = Vector2.zero;
                            DrawSmoothing.Clear(ghost.transform);
                        }
                        else if (gap > 0.000004f && dt > 0.0001f)
                        {
                            Vector2 predicted = (Vector2)cur + peer.smoothVel * dt;
                            Vector2 correction = predicted - (Vector2)target;
                            if (correction.sqrMagnitude > 0.0004f)
                                DrawSmoothing.Corrected(ghost.transform, predicted, (Vector2)target);
                            Vector2 measured = ((Vector2)target - (Vector2)cur) / dt;
                            peer.smoothVel = Vector2.Lerp(peer.smoothVel, measured, 0.5f);
                        }
                        else
                        {
                            // With no real movement or a near-zero dt, the velocity halves each
                            // tick and decays toward zero.
                            peer.smoothVel *= 0.5f;
                        }
                        DriveGhostAnimation(peer, kv.Key, ghost);
                        EnsureRemoteOutline(peer.assignedSlot, BodySpriteFor(kv.Key, ghost));
                        UpdateRemoteGunVisual(peer, ghost);
                        TickShadowPlayer(peer, ghost);
                    }
                    // A shown peer skips the removal check below.
                    continue;
                }
                GameObject staleGhost;
                // A peer that is hidden this tick but still has a ghost is queued for removal.
                if (ghosts.TryGetValue(kv.Key, out staleGhost) && staleGhost != null) toRemove.Add(kv.Key);
            }
            TickPresentation(dt);
            TickMinimapMarkers(dt);
            TickGhostCorpses();
            // Ghosts whose key no longer belongs to any remote player are collected only when
            // there are more ghosts than players. These keys are never in remotePlayers, so they
            // cannot repeat the hidden-peer keys already queued.
            if (ghosts.Count > remotePlayers.Count)
            {
                scratchOrphanGhostIds.Clear();
                foreach (KeyValuePair<int, GameObject> g in ghosts)
                    if (!remotePlayers.ContainsKey(g.Key)) scratchOrphanGhostIds.Add(g.Key);
                for (int i = 0; i < scratchOrphanGhostIds.Count; i++) toRemove.Add(scratchOrphanGhostIds[i]);
            }

            for (int i = 0; i < toRemove.Count; i++)
            {
                GameObject go;
                if (ghosts.TryGetValue(toRemove[i], out go))
                {
                    if (go != null) UnityEngine.Object.Destroy(go);
                    ghosts.Remove(toRemove[i]);
            ghostIdentity.Remove(toRemove[i]);
                    // For a departed peer no slot can be looked up, so the ghost key itself is
                    // used as the slot to release.
                    int releaseSlot = PeerSlotForKey(toRemove[i]);
                    if (releaseSlot < 0) releaseSlot = toRemove[i];
                    ReleasePresentation(releaseSlot);
                    DestroyShadowPeer(releaseSlot);
                    RetirePlayerCheeseGhost(releaseSlot);
                    RetirePlayerCardboardGhost(releaseSlot);
                    ghostBodies.Remove(toRemove[i]);
                    ghostCostumes.Remove(toRemove[i]);
                    ghostShips.Remove(toRemove[i]);
                    LogBoth("Ghost removed for " + toRemove[i]);
                }
            }
            PruneRemoteGunVisuals();
        }
        /// <summary>
        /// Returns the peer's assigned slot, or -1 when the key has no remote player.
        /// </summary>
        private int PeerSlotForKey(int key)
        {
            Peer peer;
            return remotePlayers.TryGetValue(key, out peer) ? peer.assignedSlot : -1;
        }
        /// <summary>
        /// Ghosts use the ship form only while a past scene is active and it is the pilot's.
        /// </summary>
        private bool GhostWantsShip()
        {
            return pastSceneActive && pastSceneIsPilot;
        }
        /// <summary>
        /// Builds a diagnostic summary of a ghost's body. It covers the object name, the child
        /// count, the body animator and its sprite, the sprite id, collection and enabled state,
        /// local position to two decimals, the main and palette textures, the shader and the
        /// current clip. A dash marks any part that is missing.
        /// </summary>
        private static string GhostShape(GameObject go)
        {
            if (go == null) return " shape=null";
            tk2dSpriteAnimator anim = PrefabBodyAnimator(go);
            tk2dBaseSprite sp = anim != null ? anim.GetComponent<tk2dBaseSprite>() : null;
            StringBuilder sb = new StringBuilder(" shape=");
            sb.Append(go.name).Append("{children=").Append(go.transform.childCount);
            sb.Append(",anim=").Append(anim == null ? "-" : anim.name);
            sb.Append(",sprite=").Append(sp == null ? "-" : sp.name);
            if (sp != null)
            {
                sb.Append(",id=").Append(sp.spriteId);
                sb.Append(",tex=").Append(sp.Collection != null ? sp.Collection.spriteCollectionName : "-");
                sb.Append(",en=").Append((sp.renderer != null && sp.renderer.enabled) ? 1 : 0);
                Vector3 lp = sp.transform.localPosition;
                sb.Append(",lp=").Append(lp.x.ToString("F2")).Append(",")
                  .Append(lp.y.ToString("F2")).Append(",").Append(lp.z.ToString("F2"));
                Material m = sp.renderer != null ? sp.renderer.sharedMaterial : null;
                if (m != null)
                {
                    Texture main = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    Texture pal = m.HasProperty("_PaletteTex") ? m.GetTexture("_PaletteTex") : null;
                    sb.Append(",main=").Append(main != null ? main.name : "-");
                    sb.Append(",pal=").Append(pal != null ? pal.name : "-");
                    sb.Append(",shader=").Append(m.shader != null ? m.shader.name : "-");
                }
            }
            if (anim != null && anim.CurrentClip != null) sb.Append(",clip=").Append(anim.CurrentClip.name);
            return sb.Append("}").ToString();
        }
        /// <summary>
        /// Compares a ghost's ship sprite with the first live spaceship player that has a sprite.
        /// An exception while scanning the players is written into the text rather than thrown.
        /// </summary>
        private static string ShipCompare(tk2dBaseSprite ghost)
        {
            StringBuilder sb = new StringBuilder(" shipcmp{ghost=");
            DescribeShipSprite(sb, ghost);
            sb.Append(" | native=");
            try
            {
                PlayerController[] players = GameManager.Instance != null ? GameManager.Instance.AllPlayers : null;
                tk2dBaseSprite live = null;
                if (players != null) for (int i = 0; i < players.Length; i++)
                    if (players[i] is PlayerSpaceshipController && ((BraveBehaviour)players[i]).sprite != null) { live = ((BraveBehaviour)players[i]).sprite; break; }
                DescribeShipSprite(sb, live);
            }
            catch (Exception e) { sb.Append("err:" + e.Message); }
            return sb.Append("}").ToString();
        }
    }
}
