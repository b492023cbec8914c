using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each 3-byte record holds a 16-bit id read with BitConverter at o, then a reason byte at
        /// o+2. Both loops stop at the declared count or at the first record that no longer fits.
        /// For example, with count 3 and a 14-byte packet, records at 8 and 11 are read (11+3=14),
        /// and the third at 14 is skipped.
        /// </summary>
        private void HandleEnemyRemove(byte[] data)
        {
            // One timestamp is shared by every terminal applied from this packet, so all removals
            // in the batch see the same frame time.
            long frameNow = Stopwatch.GetTimestamp();
            // Byte 6 holds the record count; 3-byte removal records start at offset 8.
            int removalCount = data[6];
            // Profiling runs before any removal mutates enemyStates.
            ProfileEntityRecords(removalCount);
            // First pass: every known id gets its terminal state before any per-id teardown in the
            // second pass removes entries or destroys objects.
            for (int r = 0, o = 8; r < removalCount && o + 3 <= data.Length; r++, o += 3)
            {
                int eid = BitConverter.ToUInt16(data, o);
                EnemyState st;
                if (!enemyStates.TryGetValue(eid, out st))
                    continue;
                ApplyEnemyTerminal(st, frameNow);
            }
            // Second pass: per-id cleanup. Unknown ids still run the bookkeeping and the id-keyed
            // Drop calls; the death presentation further down only runs when state exists.
            for (int r = 0, o = 8; r < removalCount && o + 3 <= data.Length; r++, o += 3)
            {
            int id = BitConverter.ToUInt16(data, o);
            // Reason bits used below: 0x1 selects the boss death show, 0x4 selects silent
            // companion retirement, and 0x8 marks a displacer image.
            byte reason = data[o + 2];
            EnemyState st;
            bool known = enemyStates.TryGetValue(id, out st);
            // Displacer image flag, reason bit 0x8.
            if (known && st != null && (reason & 0x8) != 0) st.displacerImage = true;
            if (known && st != null && st.actor != null && st.actor.gameObject != null)
            {
                DrawSmoothing.Clear(st.actor);
                // lastPacket stays below -50 until the first owner state arrives, as
                // TickEnemyGhosts also treats it. Snapping before that point would move the actor
                // to an st.net that was never received.
                if (st.lastPacket > -50f)
                {
                    // Snap to the last networked position.
                    try { st.actor.transform.position = st.net; } catch (Exception) {}
                }
            }
            // When there is no state or it has no guid, the guid is recovered from a buffered
            // spawn packet for an id that never materialised locally.
            string deathGuid = known ? st.guid : null;
            byte[] pendingSpawn = null;
            if (string.IsNullOrEmpty(deathGuid) && pendingEnemySpawns.TryGetValue(id, out pendingSpawn))
                deathGuid = EnemyGuidFromSpawnPacket(pendingSpawn);
            // An id that never got local state but has a buffered spawn is still queued for
            // room-clear accounting, unless it is a companion retirement.
            if (!known && pendingSpawn != null && (reason & 0x4) == 0)
                QueuePendingClientRoomClearTerminal(id, pendingSpawn, deathGuid);
            NoteClientRoomClearTerminal(id, (reason & 0x4) != 0);
            RememberDeadEnemyGuid(id, deathGuid);
            // Every buffer keyed by this id (spawn, toadie event, spawn position, pose) is
            // cleared, so nothing later rebuilds a replica for the retired id.
            pendingEnemySpawns.Remove(id);
            pendingToadieEvents.Remove(id);
            // A creation body reserved for this id cannot match after the host
            // retires the id. Dropping it here keeps pending memory bounded.
            pendingEnemySpawnAt.Remove(id);
            pendingEnemyPoses.Remove(id);
            // Counts ids that were listed as missing and retired without any guid ever being
            // learned for them.
            if (string.IsNullOrEmpty(deathGuid) && missingEnemyIds.Contains(id))
                missingOwnerDescriptorDrops++;
            missingEnemyIds.Remove(id);
            // The calls from here to DropBeholsterCharge are keyed by id, so they run whether or
            // not local state exists.
            BuryEnemyId(id);
            DropEnemyFlash(id, known ? st.actor : null);
            DropEnemyStatusVfx(id);
            DropReplicaBodyParts(id);
            DropEnemyLaser(id);
            DropMeduziRoot(id);
            DropBossActorVisual(id);
            RestoreLichCosmic(id);
            DropMimicBeam(id);
            DropDaggerReticles(id);
            DropTreadnaughtPresentation(id);
            DropBeholsterCharge(id);
            // Reason bit 0x4 takes the companion path, which skips every death presentation step
            // in the else branch.
            if ((reason & 0x4) != 0)
            {
                // Companion retirement: no death presentation.
                SilentRetireCompanionReplica(id, st, known);
            }
            else
            {
            // The demon wall check runs first. When it keeps the death, its boss children are
            // dropped right away and the other special terminals are not tried.
            bool demonWallDissolved = known && TryRetainDemonWallDeath(id, st);
            if (demonWallDissolved) DropBossChildren(id, true);
            // Because || binds looser than &&, this reads as demonWallDissolved || (known &&
            // (...)). The three Try calls are tried in order, and the first that returns true
            // stops the rest.
            bool specialStreamedTerminal = demonWallDissolved
                || known
                && (TryRetainPastSceneTerminal(id, st.actor)
                    || TryBeginBashelliskDeathView(id, st.actor)
                    || TryRetainStreamedBossTerminal(id, st.actor, reason));
            // Boss children are dropped here only when no special terminal retained the actor and
            // no child retirement is already recorded for this id.
            if (!demonWallDissolved && !specialStreamedTerminal
                && !bossChildrenRetirements.ContainsKey(id))
                DropBossChildren(id, true);
            RemoveSpectreView(id);
            if (known)
            {
                NoteEnemyVfxDying(id, st != null ? st.actor : null);
                EnemyDeathDescriptor initialDeathDescriptor;
                // The descriptor is consumed whether or not it is used below. A missing descriptor
                // increments deathDescriptorMisses.
                bool hadInitialDeathDescriptor
                    = pendingDeathDescriptors.TryGetValue(id, out initialDeathDescriptor);
                pendingDeathDescriptors.Remove(id);
                if (!hadInitialDeathDescriptor) deathDescriptorMisses++;
                // Rebind remove packet's local id with the state
                st.wireId = (ushort)id;
                // Death presentation choice when no special terminal applies: reason 0x1 replays
                // the boss death show, a missing descriptor starts a corpse grace, and otherwise
                // the descriptor's visuals are queued.
                if (!specialStreamedTerminal && (reason & 0x1) != 0)
                    ReplayBossDeathShow(st);
                else if (!specialStreamedTerminal && !hadInitialDeathDescriptor)
                    BeginCorpseGrace(id, st);
                else if (!specialStreamedTerminal)
                    QueueEnemyDeathVisuals(st, initialDeathDescriptor);
                // Stop looping boss audio on the dying actor and on the game manager.
                if (st != null && st.actor != null && st.actor.gameObject != null)
                {
                    // The Wwise stop events chosen here depend on the boss controller component
                    // found on the actor. They stay null for bosses without a listed controller.
                    string bossLoopStop = null;
                    string bossAmbienceStop = null;
                    // Only actors whose healthHaver reports IsBoss get a controller-specific stop
                    // and the StopAll further down.
                    bool isStreamedBoss = st.actor.healthHaver != null && st.actor.healthHaver.IsBoss;
                    if (isStreamedBoss)
                    {
                        if (st.actor.GetComponent<BashelliskHeadController>() != null)
                        {
                            bossLoopStop = "Stop_BOSS_bashellisk_move_02";
                            bossAmbienceStop = "Stop_BOSS_bashellisk_move_01";
                        }
                        else if (st.actor.GetComponent<TankTreaderController>() != null)
                        {
                            bossLoopStop = "Stop_BOSS_tank_move_01";
                            bossAmbienceStop = "Stop_BOSS_tank_idle_01";
                        }
                        else if (st.actor.GetComponent<HelicopterIntroDoer>() != null)
                        {
                            bossLoopStop = "Stop_boss_helicopter_loop_01";
                            bossAmbienceStop = "Stop_State_Volume_Lower_01";
                        }
                        else if (st.actor.GetComponent<MetalGearRatController>() != null)
                        {
                            bossLoopStop = "Stop_BOSS_RatMech_Wizard_Spell_01";
                            bossAmbienceStop = "Stop_BOSS_RatMech_Ambience_01";
                        }
                        else if (st.actor.GetComponent<BeholsterController>() != null)
                            bossLoopStop = "Stop_ENM_deathray_loop_01";
                        else if (st.actor.GetComponent<BossStatueController>() != null)
                            bossLoopStop = "Stop_ENM_statue_ring_01";
                    }
                    // The mimic beam guid gets a stop event even when the actor is not a boss, but
                    // only if no boss stop was already chosen.
                    if (bossLoopStop == null && st.actor.EnemyGuid == MimicBeamGuid)
                        bossLoopStop = "Stop_BOSS_doormimic_turn_01";
                    // Audio failures are swallowed so the remaining teardown, mimic cleanup,
                    // discard scheduling, and state removal still run.
                    try
                    {
                        if (bossLoopStop != null)
                        {
                            // Each stop is posted on the dying actor's object and again on the
                            // GameManager object, so the stop reaches both objects.
                            AkSoundEngine.PostEvent(bossLoopStop, st.actor.gameObject);
                            if (bossAmbienceStop != null)
                                AkSoundEngine.PostEvent(bossAmbienceStop, st.actor.gameObject);
                            if (GameManager.HasInstance && GameManager.Instance.gameObject != null)
                            {
                                AkSoundEngine.PostEvent(bossLoopStop, GameManager.Instance.gameObject);
                                if (bossAmbienceStop != null)
                                    AkSoundEngine.PostEvent(
                                        bossAmbienceStop, GameManager.Instance.gameObject);
                            }
                        }
                        // Boss actors also get every sound on their own object stopped, whether or
                        // not a named stop was found.
                        if (isStreamedBoss)
                            AkSoundEngine.StopAll(st.actor.gameObject);
                        // The client-authored audio cleanup receives the chosen stop names, which
                        // may be null.
                        StopClientAuthoredAudioForEnemy(
                            (ushort)id, bossLoopStop, bossAmbienceStop);
                    }
                    catch (Exception) { }
                }
                // Restore the client's own mimic state after the terminal effects.
                if (st != null && st.actor != null && st.actor.IsMimicEnemy)
                    HandleClientMimicDeathCleanup(st);
                // The replica is scheduled for discard unless a special terminal or a corpse grace
                // is still holding it on screen.
                if (!demonWallDissolved && !specialStreamedTerminal
                    && !HasCorpseGrace(id))
                    ScheduleReplicaDiscard(st);
                DropClientSpecialEnemyReplica(id);
                // The state entry is removed last, because every earlier step in this branch reads
                // st or looks it up by id.
                enemyStates.Remove(id);
            }
            }
            } // end per-id loop
        }

        // Companion retirement removes the replica and its children without any
        // death presentation, then forgets the local state.
        private void SilentRetireCompanionReplica(int id, EnemyState st, bool hadState)
        {
            // Boss children and the spectre view are dropped, and any pending death descriptor is
            // discarded, so no later death visuals fire for the companion.
            DropBossChildren(id, true);
            RemoveSpectreView(id);
            pendingDeathDescriptors.Remove(id);
            AIActor actor = st != null ? st.actor : null;
            if (actor != null && actor.gameObject != null)
            {
                DropReplicaBodyPartsFor(actor);
                try
                {
                    // When Despawn reports false or throws, the object is destroyed directly
                    // instead.
                    if (!SpawnManager.Despawn(actor.gameObject))
                        UnityEngine.Object.Destroy(actor.gameObject);
                }
                catch (Exception) { UnityEngine.Object.Destroy(actor.gameObject); }
            }
            else DropReplicaBodyParts(id);
            DropClientSpecialEnemyReplica(id);
            // The counter increments only when state existed and the removal actually took an
            // entry out.
            if (hadState && enemyStates.Remove(id)) companionReplicaRetiredClient++;
        }

        /// <summary>
        /// Byte 8 of a spawn packet holds the guid length, and the ASCII guid follows from byte 9.
        /// A zero length, a short packet, or a length past the end yields null. For example, length
        /// 5 needs at least 14 bytes.
        /// </summary>
        private static string EnemyGuidFromSpawnPacket(byte[] packet)
        {
            if (packet == null || packet.Length < 10) return null;
            int length = (int)packet[8];
            if (length == 0 || 9 + length > packet.Length) return null;
            return Encoding.ASCII.GetString(packet, 9, length);
        }

        // Counts how each replica body is presented: renderer state, visibility
        // mirror, valid geometry and final alpha.
        private void MeasureReplicaPresentation(tk2dBaseSprite spr, EnemyState st)
        {
            // A missing sprite or renderer counts as missing geometry whether or not the replica
            // is meant to be visible.
            if (spr == null || spr.renderer == null) { replicaNoGeometry++; return; }
            if (st.visible)
            {
                if (spr.renderer.enabled) replicaVisOn++; else replicaRendererOff++;
                // Geometry and alpha checks run only for replicas meant to be visible and count at
                // most one of the two per call. Renderer state is counted separately.
                if (spr.Collection == null || spr.Collection.spriteDefinitions == null
                    || spr.spriteId < 0 || spr.spriteId >= spr.Collection.spriteDefinitions.Length)
                    replicaNoGeometry++;
                else if (spr.color.a <= 0.001f) replicaAlphaZero++;
            }
            else replicaVisOff++;
        }

        // Reports and resets the presentation counters.
        private string DescribeReplicaPresentation()
        {
            // Produces text such as "rep=on3/off1/ren0:geo0:a00". Each call reports only the
            // counts gathered since the previous call.
            string line = "rep=on" + replicaVisOn
                + "/off" + replicaVisOff
                + "/ren" + replicaRendererOff
                + ":geo" + replicaNoGeometry
                + ":a0" + replicaAlphaZero;
            replicaVisOn = replicaVisOff = replicaRendererOff = replicaNoGeometry = replicaAlphaZero = 0;
            return line;
        }

        private void TickEnemyGhosts(float dt)
        {
            // Corpse graces expire only on the client. Discards and body parts tick on every peer.
            if (IsClient && corpseGraces.Count > 0)
                ExpireCorpseGraces();
            TickReplicaDiscards();
            // With no replicas tracked, only body parts are ticked before returning.
            if (enemyStates.Count == 0)
            {
                TickReplicaBodyParts();
                return;
            }
            enemyTickLog++;
            // The verbose log fires on the 1st, 301st, 601st tick and so on, since enemyTickLog %
            // 300 == 1.
            if (verboseLogs && enemyTickLog % 300 == 1)
                LogBoth("enemy tick: driving " + enemyStates.Count + " frozen enemies");
            float third = EnemySnapInterval;
            // Dead ids are collected in a reused scratch list and removed after the loop, because
            // removing from a Dictionary during foreach throws.
            scratchGoneIds.Clear();
            List<int> gone = scratchGoneIds;
            Rect gameplayView;
            bool haveGameplayView = LocalGameplayViewport(out gameplayView);

            foreach (KeyValuePair<int, EnemyState> kv in enemyStates)
            {
                EnemyState st = kv.Value;
                // A destroyed actor compares equal to null under Unity's overloaded operator, so
                // its state is queued for removal.
                if (st.actor == null || st.actor.gameObject == null)
                {
                    gone.Add(kv.Key);
                    continue;
                }
                // Beam status decays over two seconds.
                st.actor.BeamStatusAmount = Mathf.Max(0f, st.actor.BeamStatusAmount - BraveTime.DeltaTime / 2f);
                // Before any owner state arrives, absence is measured from creation, so a replica
                // that never receives a packet still expires.
                float absenceClock = st.lastPacket < -50f ? st.createdAt : st.lastPacket;
                // After 3 seconds of silence a replica is left alone if parked, kept if an outage
                // holds it, and otherwise destroyed and queued for removal. In every case it skips
                // interpolation for this tick.
                if (UnityEngine.Time.unscaledTime - absenceClock >= 3f)
                {
                    if (!EnemyReplicaParked(st, gameplayView, haveGameplayView))
                    {
                        if (EnemyReplicaHeldByOutage(UnityEngine.Time.unscaledTime - absenceClock))
                            enemyReplicasHeldInOutage++;
                        else
                        {
                            DrawSmoothing.Clear(st.actor);
                            UnityEngine.Object.Destroy(st.actor.gameObject);
                            gone.Add(kv.Key);
                        }
                    }
                    continue;
                }
                if (st.lastPacket < -50f)
                    continue; // awaiting first owner state
                ApplyEnemyPresence(st);
                // third is EnemySnapInterval passed through to the history interpolation.
                Vector3 target = InterpEnemyHistory(st, third);
                Vector3 pos = st.actor.transform.position;
                // diff is a squared distance, so the thresholds below are squared as well.
                float diff = (pos - target).sqrMagnitude;
                st.actor.transform.position = target;
                // A squared jump at or above PlayerBurnBurstBaseMagnitude counts as a teleport:
                // the velocity and draw smoothing are cleared instead of blended.
                if (diff >= PlayerBurnBurstBaseMagnitude)
                {
                    // Large corrections reset the smoothing velocity.
                    st.smoothVel = Vector2.zero;
                    DrawSmoothing.Clear(st.actor);
                }
                else if (diff > 0.000004f && dt > 0.0001f)
                {
                    Vector2 prev = pos;
                    Vector2 predicted = prev + st.smoothVel * dt;
                    Vector2 error = predicted - (Vector2)target;
                    // A correction is reported to draw smoothing only when the predicted point
                    // misses the target by more than 0.02 units (0.0004 squared).
                    if (error.sqrMagnitude > 0.0004f)
                        DrawSmoothing.Corrected(st.actor, predicted, target);
                    // The raw velocity is blended halfway. For example, moving from (0,0) to
                    // (0.1,0) with dt 0.02 gives a raw (5,0), which takes a zero smoothVel to
                    // (2.5,0).
                    Vector2 raw = ((Vector2)target - prev) / dt;
                    st.smoothVel = Vector2.Lerp(st.smoothVel, raw, 0.5f);
                }
                else
                    st.smoothVel *= 0.5f;
                if (st.actor.specRigidbody != null && st.actor.specRigidbody.enabled)
                {
                    SpeculativeRigidbody body = st.actor.specRigidbody;
                    // Velocity is zeroed so physics never moves the replica. Only the interpolated
                    // transform does, and collision follows the owner's hittable flag.
                    body.CollideWithOthers = st.hittable;
                    body.Velocity = Vector2.zero;
                    if (body.ForceAlwaysUpdate)
                    {
                        body.ForceAlwaysUpdate = false;
                        replicaForceUpdateCleared++;
                    }
                    // The body is reinitialised on first presentation, when hittable changes, or
                    // when the transform and body differ by at least ReplicaBodyResyncEpsilon on
                    // either axis. The counters tell these cases apart.
                    bool firstPresent = !st.collisionPrimed
                        || st.collideWithOthers != st.hittable;
                    Vector2 bodyUnit = body.Position.UnitPosition;
                    Vector3 shown = st.actor.transform.position;
                    bool bodyStale = Mathf.Abs(shown.x - bodyUnit.x) >= ReplicaBodyResyncEpsilon
                        || Mathf.Abs(shown.y - bodyUnit.y) >= ReplicaBodyResyncEpsilon;
                    if (firstPresent || bodyStale)
                    {
                        st.collisionPrimed = true;
                        st.collideWithOthers = st.hittable;
                        body.Reinitialize();
                        if (firstPresent) replicaReinitializes++;
                        else replicaBodyResyncs++;
                    }
                }
                tk2dBaseSprite rsprRep = null;
                // Reading the sprite can throw on a half-destroyed actor, and null then skips the
                // flip.
                try { rsprRep = st.actor.sprite; } catch { }
                if (rsprRep != null && rsprRep.FlipX != st.flip)
                    rsprRep.FlipX = st.flip;
                // The frame is applied and visibility set before measurement, so the presentation
                // counters see this tick's final state.
                ApplyEnemyBodyFrame(kv.Key, st, rsprRep);
                ApplyEnemyVisibility(st);
                MeasureReplicaPresentation(rsprRep, st);
            }
            TickReplicaBodyParts();
            // Deferred removals drop body parts and special replicas before the state entry
            // itself.
            for (int i = 0; i < gone.Count; i++)
            {
                DropReplicaBodyParts(gone[i]);
                DropClientSpecialEnemyReplica(gone[i]);
                enemyStates.Remove(gone[i]);
            }
        }

        // Mirrors the owner's clip and frame onto the replica body.
        private void ApplyEnemyBodyFrame(int enemyId, EnemyState st, tk2dBaseSprite spr)
        {
            // Every later validation failure is reported through ReportInvalidEnemyBodyFrame, and
            // the checks run in order from animator to clip to frame to collection to sprite id.
            if (st.actor == null) return;
            if (st.frameIndex == 255)
                return; // old/unknown host: no fabricated clip zero.
            tk2dSpriteAnimator anim = st.animator;
            // The cached animator is discarded when it belongs to a different object than the
            // current actor, for example after the actor was rebuilt.
            if (anim == null || anim.gameObject != st.actor.gameObject)
            {
                // The animator is resolved lazily and cached.
                try
                {
                    anim = st.actor.GetComponent<tk2dSpriteAnimator>();
                    // The search falls back to the first animator under the actor when the root
                    // has none.
                    if (anim == null) anim = st.actor.GetComponentInChildren<tk2dSpriteAnimator>();
                }
                catch (Exception) { return; }
                st.animator = anim;
                replicaAnimatorLookups++;
            }
            if (anim == null || anim.Library == null || anim.Library.clips == null)
            { ReportInvalidEnemyBodyFrame(enemyId, st); return; }
            if (st.clipIndex >= anim.Library.clips.Length)
            { ReportInvalidEnemyBodyFrame(enemyId, st); return; }
            tk2dSpriteAnimationClip clip = anim.Library.clips[st.clipIndex];
            if (clip == null || clip.frames == null || clip.frames.Length == 0)
            { ReportInvalidEnemyBodyFrame(enemyId, st); return; }
            // The owner's frame is clamped into the clip. For example, frameIndex 9 in a 6-frame
            // clip becomes 5.
            int frame = Mathf.Clamp((int)st.frameIndex, 0, clip.frames.Length - 1);
            tk2dSpriteAnimationFrame ownerFrame = clip.frames[frame];
            if (ownerFrame == null)
            { ReportInvalidEnemyBodyFrame(enemyId, st); return; }
            // A frame without its own collection falls back to the local sprite's collection.
            tk2dSpriteCollectionData collection = ownerFrame.spriteCollection != null
                ? ownerFrame.spriteCollection : (spr != null ? spr.Collection : null);
            if (collection == null || collection.spriteDefinitions == null)
            { ReportInvalidEnemyBodyFrame(enemyId, st); return; }
            if (ownerFrame.spriteId < 0 || ownerFrame.spriteId >= collection.spriteDefinitions.Length)
            { ReportInvalidEnemyBodyFrame(enemyId, st); return; }
            // A null sprite still passes the validation above, so invalid frames are counted even
            // when nothing can be drawn.
            if (spr == null)
                return;
            tk2dSpriteAnimator rootAnim = anim;
            // Bodies without a health bar play the owner's clip on their own animator.
            bool mirrorRootBody = st.actor.healthHaver == null || !st.actor.healthHaver.HasHealthBar;
            // Meduzi muzzle bodies stop here only when the Meduzi root handler applies the frame.
            // Otherwise they fall through to the general paths.
            if (st.guid == MeduziMuzzleGuid && ApplyMeduziRootFrame(enemyId, st, rootAnim, clip))
                return;

            // The animator path is used only when the animator drives the same object as the
            // sprite. Every other case gets the direct sprite copy at the end.
            if (mirrorRootBody
                && rootAnim != null && rootAnim.Library != null
                && object.ReferenceEquals(rootAnim.gameObject, spr.gameObject))
            {
                // A root playback record is created once per replica, only for a non-boss,
                // non-companion actor with a healthHaver whose animator is on the actor's own
                // object.
                bool startRootRecord = st.replica != null && st.replica.rootPlayback == null
                    && object.ReferenceEquals(rootAnim.gameObject, st.actor.gameObject)
                    && st.actor.healthHaver != null && !st.actor.healthHaver.IsBoss
                    && !CompanionAdmission.ActorIsCompanion(st.actor);
                if (startRootRecord)
                    st.replica.rootPlayback = new ReplicaRootPlayback(rootAnim, st.actor);
                // This flag is true when the stored playback scale was positive and the owner's
                // scale is now zero. It is computed before the stored scale is overwritten.
                bool rootUnpaused = st.replica != null && st.replica.rootPlayback != null
                    && st.replica.rootPlayback.timeScale > 0f && st.rootTimeScale == 0f;
                if (st.replica != null && st.replica.rootPlayback != null)
                    st.replica.rootPlayback.timeScale = st.rootTimeScale;
                if (!rootAnim.enabled)
                { rootAnim.enabled = true; replicaAnimatorEnabled++; }
                // Clips are compared by reference, so a different clip instance with the same name
                // still counts as a new start.
                bool startedClip = !object.ReferenceEquals(rootAnim.CurrentClip, clip);
                if (startedClip || startRootRecord)
                {
                    if (st.replica != null && st.replica.rootPlayback != null)
                        st.replica.rootPlayback.BeginClip();
                }
                // A resync is forced by this flag or by an owner fps that differs from the
                // animator's and is positive but no larger than 0.001.
                bool restartOnce = !startedClip && (rootUnpaused
                    || (rootAnim.ClipFps != st.clipFps && st.clipFps > 0f
                        && st.clipFps <= 0.001f));
                // The rewound flag is consumed here, so each rewind triggers at most one restart.
                bool bodyRewound = st.bodyFrameRewound;
                st.bodyFrameRewound = false;
                if (startedClip)
                {
                    // The start time points at the owner's frame, capped just inside the clip. For
                    // example, frame 3 at 12 fps with 8 frames gives min(0.25, 7.99/12) = 0.25
                    // seconds.
                    float startAt = clip.fps > 0f && st.frameIndex > 0
                        ? Mathf.Min(st.frameIndex / clip.fps,
                            (clip.frames.Length - 0.01f) / clip.fps)
                        : 0f;
                    rootAnim.Play(clip, startAt, 0f, false);
                    rootAnim.ClipFps = st.clipFps;
                }
                else
                {
                    // A finished or rewound one-shot clip restarts and seeks to the owner's frame.
                    if (clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once
                        && clip.frames.Length > 1
                        && (bodyRewound || (restartOnce
                            && !rootAnim.Playing && frame < clip.frames.Length - 1)))
                    {
                        // A one-shot clip is restarted and seeked when the owner rewound it, or
                        // when it stopped locally before reaching the owner's frame.
                        rootAnim.Stop();
                        rootAnim.Play(clip, 0f, st.clipFps, true);
                        EnemyChildPlayback.Seek(rootAnim, frame, false);
                    }
                    else
                    {
                    if (rootAnim.ClipFps != st.clipFps) rootAnim.ClipFps = st.clipFps;
                    if (restartOnce && rootAnim.CurrentFrame != frame)
                        EnemyChildPlayback.Seek(rootAnim, frame, true);
                    else if (EnemyChildPlayback.Drift(rootAnim.CurrentFrame, frame, clip) > 6
                        && UnityEngine.Time.unscaledTime - st.replicaFrameNudgeAt >= 0.5f)
                    {
                        st.replicaFrameNudgeAt = UnityEngine.Time.unscaledTime;
                        replicaFrameNudges++;
                        EnemyChildPlayback.Seek(rootAnim, frame, true);
                    }
                    else if (!startRootRecord) return;
                    }
                }
                if (st.replica != null && st.replica.rootPlayback != null)
                    st.replica.rootPlayback.RestoreOutlineAt(clip, frame);
                return;
            }

            // Exact sprite copy for every other enemy.
            if (spr.spriteId != ownerFrame.spriteId || spr.Collection != collection)
                spr.SetSprite(collection, ownerFrame.spriteId);
        }

        // Counts an unusable body frame and names the replica once, rate-limited.
        private void ReportInvalidEnemyBodyFrame(int enemyId, EnemyState st)
        {
            // Every failure is counted. A log line is written at most once per 2 seconds, and only
            // for an actor instance not logged before, because HashSet.Add returns false for
            // repeats.
            enemyBodyFrameInvalid++;
            if (UnityEngine.Time.unscaledTime - enemyBodyDiagAt > 2f
                && st.actor != null
                && enemyBodyDiagReported.Add(st.actor.GetInstanceID()))
            {
                enemyBodyDiagAt = UnityEngine.Time.unscaledTime;
                LogBoth("Enemy body frame invalid: enemyId=" + enemyId
                    + " clip=" + st.clipIndex + " frame=" + st.frameIndex
                    + " (total=" + enemyBodyFrameInvalid + ")");
            }
        }

        private static uint EnemyChildAnimNowUtcMs()
        {
            // The value is milliseconds since DateTime's epoch cut to 32 bits, so it wraps about
            // every 49.7 days. Only the low bits are sent.
            return (uint)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
        }

        private EnemyChildAnimWire.Record GetEnemyChildAnimRecord(int index)
        {
            // The pool grows only as needed and its records are reused. TickEnemyChildAnim
            // overwrites every field it sends.
            while (enemyChildAnimBatch.Count <= index)
                enemyChildAnimBatch.Add(new EnemyChildAnimWire.Record());
            return enemyChildAnimBatch[index];
        }

        // Reattach runtime references only after a structural actor miss. The lookup
        // is cached; a name search runs only when the direct path lookup fails.
        private bool BindEnemyChildAnimState(EnemyState state, string path)
        {
            if (state == null || state.actor == null)
                return false;
            // Fast path: the cached references stay valid while they belong to the same actor and
            // the transform is still under it.
            if (object.ReferenceEquals(state.childAnimActor, state.actor)
                && state.childAnimTransform != null
                && state.childAnimAnimator != null
                && state.childAnimSprite != null
                && state.childAnimTransform.IsChildOf(state.actor.transform))
                return true;

            Transform resolved = null;
            // The path is first tried as a hierarchy path through Transform.Find, then matched by
            // exact name against every descendant, inactive ones included.
            try { resolved = state.actor.transform.Find(path); }
            catch (Exception) { resolved = null; }
            if (resolved == null)
            {
                try
                {
                    Transform[] transforms = state.actor.GetComponentsInChildren<Transform>(true);
                    for (int i = 0; i < transforms.Length; i++)
                    {
                        if (transforms[i] == null) continue;
                        // The comparison is ordinal and case-sensitive, and the first match in
                        // hierarchy order wins.
                        if (string.Equals(transforms[i].name, path,
                            StringComparison.Ordinal))
                        {
                            resolved = transforms[i];
                            break;
                        }
                    }
                }
                catch (Exception) { resolved = null; }
            }
            if (resolved == null)
            {
                enemyChildAnimResolveFailed++;
                return false;
            }

            tk2dSpriteAnimator animator = null;
            try { animator = resolved.GetComponent<tk2dSpriteAnimator>(); }
            catch (Exception) { animator = null; }
            // An AIAnimator's sprite animator is used when the transform has no tk2dSpriteAnimator
            // of its own.
            if (animator == null)
            {
                try
                {
                    AIAnimator ai = resolved.GetComponent<AIAnimator>();
                    if (ai != null) animator = ai.spriteAnimator;
                }
                catch (Exception) { animator = null; }
            }
            tk2dBaseSprite sprite = null;
            try { sprite = resolved.GetComponent<tk2dBaseSprite>(); }
            catch (Exception) { sprite = null; }
            if (sprite == null && animator != null) sprite = animator.sprite;
            // The binding fails without changing the cached references, so the next call searches
            // again.
            if (animator == null || sprite == null)
            {
                enemyChildAnimResolveFailed++;
                return false;
            }

            state.childAnimActor = state.actor;
            // The path hash is stored with the binding and copied into each record sent from it.
            state.childAnimPathHash = EnemyChildAnimWire.HashText(path);
            state.childAnimTransform = resolved;
            state.childAnimAnimator = animator;
            state.childAnimSprite = sprite;
            // A recovered reference is new authority, so its next host sample must
            // be sendable even when every numeric frame value happens to repeat.
            if (hosting) state.childAnimPrimed = false;
            return true;
        }

        private void TrackHostEnemyChild(int id, EnemyState state)
        {
            // Guids with a known child path become candidates for TickEnemyChildAnim. All others
            // go to TrackHostEnemyChildAnimator.
            if (EnemyChildAnimWire.TryGetChildPath(state.guid, out state.hostChildAnimPath))
            {
                hostEnemyChildAnimCandidates[id] = state;
                return;
            }
            TrackHostEnemyChildAnimator((ushort)id, state.guid);
        }

        // Host-side sampling of tracked child animations. Changed records, or any
        // record whose heartbeat is due, are batched and broadcast.
        private void TickEnemyChildAnim()
        {
            // Resetting the queue before returning keeps stale queued records from being flushed
            // later.
            if (hostEnemyChildAnimCandidates.Count == 0)
            {
                enemyChildAnimQueued = 0;
                return;
            }
            if (!sessionStarted)
            {
                enemyChildAnimQueued = 0;
                return;
            }

            // Heartbeats are measured in rendered frames, so an unchanged child is resent once 30
            // frames pass since its last send.
            int now = UnityEngine.Time.frameCount;
            const int DirectHeartbeatFrames = 30;
            foreach (KeyValuePair<int, EnemyState> entry in hostEnemyChildAnimCandidates)
            {
                EnemyState state = entry.Value;
                // Candidates from another floor, or whose child cannot be bound, are skipped
                // without being removed.
                if (state.floor != hostFloorCounter
                    || !BindEnemyChildAnimState(state, state.hostChildAnimPath)) continue;
                tk2dSpriteAnimator animator = state.childAnimAnimator;
                Transform source = state.childAnimTransform;
                if (animator == null || source == null) continue;
                tk2dSpriteAnimationClip clip = animator.CurrentClip;
                if (clip == null || clip.frames == null || clip.frames.Length == 0
                    || clip.name == null) continue;
                tk2dSpriteAnimation library = animator.Library;
                tk2dSpriteAnimationClip[] clips = library != null ? library.clips : null;
                // The clip's library index and name hash are recomputed only when the clip, the
                // clips array, or the clip name changes.
                if (!object.ReferenceEquals(state.childAnimLastClip, clip)
                    || !object.ReferenceEquals(state.childAnimLastClips, clips)
                    || state.childAnimLastClipName != clip.name)
                {
                    int found = clips != null ? Array.IndexOf(clips, clip) : -1;
                    state.childAnimLastClip = clip;
                    state.childAnimLastClips = clips;
                    state.childAnimLastClipName = clip.name;
                    state.childAnimLastClipHash = EnemyChildAnimWire.HashText(clip.name);
                    // A clip that is not found in the library, or whose index is past
                    // 255, is sent as index 0.
                    state.childAnimLastClipIndex = found >= 0 && found <= 255
                        ? (byte)found : (byte)0;
                }
                // The frame is clamped into the clip before being narrowed to a byte.
                int frame = Mathf.Clamp(animator.CurrentFrame, 0, clip.frames.Length - 1);
                bool visible = false;
                tk2dBaseSprite childSprite = state.childAnimSprite;
                // A child counts as visible only when its renderer is enabled and its object is
                // active in the hierarchy.
                if (childSprite != null && childSprite.renderer != null)
                    visible = childSprite.renderer.enabled
                        && childSprite.gameObject.activeInHierarchy;
                Vector3 local = source.localPosition;
                Vector3 angles = source.localEulerAngles;
                Vector3 scale = source.localScale;
                // Changes are detected on quantized values, so movement smaller than one
                // quantisation step does not trigger a send.
                short x = EnemyChildAnimWire.QuantizePosition(local.x);
                short y = EnemyChildAnimWire.QuantizePosition(local.y);
                short z = EnemyChildAnimWire.QuantizePosition(local.z);
                short rot = EnemyChildAnimWire.QuantizeRotationZ(angles.z);
                short scl = EnemyChildAnimWire.QuantizeScale(scale.x);
                // Any difference from the state's stored childAnim values, or an unprimed state,
                // marks the record for sending.
                bool bindingChanged = !state.childAnimPrimed
                    || state.childAnimClipHash != state.childAnimLastClipHash
                    || state.childAnimClipIndex != state.childAnimLastClipIndex
                    || state.childAnimFrame != (byte)frame
                    || state.childAnimVisible != visible
                    || state.childAnimX != x || state.childAnimY != y
                    || state.childAnimZ != z || state.childAnimRot != rot
                    || state.childAnimScale != scl;
                bool heartbeatDue = now - state.childAnimSentFrame >= DirectHeartbeatFrames;
                if (!bindingChanged && !heartbeatDue) continue;
                // A full queue of 36 is flushed before the next record is added, so no packet
                // carries more than 36.
                if (enemyChildAnimQueued >= 36) FlushEnemyChildAnimBatch();
                EnemyChildAnimWire.Record record = GetEnemyChildAnimRecord(enemyChildAnimQueued);
                record.id = (ushort)entry.Key;
                record.pathHash = state.childAnimPathHash;
                record.clipHash = state.childAnimLastClipHash;
                record.clipIndex = state.childAnimLastClipIndex;
                record.frame = (byte)frame;
                // Bits 1 and 4 are set on every record. Bit 2 marks a visible child.
                record.flags = (byte)(1 | (visible ? 2 : 0) | 4);
                record.x = x;
                record.y = y;
                record.z = z;
                record.rot = rot;
                record.scale = scl;
                // The sequence is one past the stored value. It is not incremented here.
                record.seq = state.childAnimSeq + 1;
                record.hostUtcMs = EnemyChildAnimNowUtcMs();
                enemyChildAnimQueued++;
            }
            // Whatever is left in the queue goes out at the end of the tick.
            FlushEnemyChildAnimBatch();
        }

        private void FlushEnemyChildAnimBatch()
        {
            // The queue counter is zeroed before sending. If Build returns null or a broadcast
            // fails, the loop stops and the records not yet sent are left uncommitted.
            int count = enemyChildAnimQueued;
            enemyChildAnimQueued = 0;
            int offset = 0;
            while (offset < count)
            {
                // Records go out in packets of up to 36. For example, 36 queued records make one
                // packet and 40 would make two (36 + 4).
                int batch = Math.Min(36, count - offset);
                byte[] packet = EnemyChildAnimWire.Build(WireRevision,
                    enemyChildAnimBatch, offset, batch);
                if (packet == null) break;
                if (!BroadcastWorldPacket(packet)) break;
                // Records are committed only after their packet was broadcast.
                for (int i = 0; i < batch; i++)
                    CommitEnemyChildAnimHost(enemyChildAnimBatch[offset + i]);
                enemyChildAnimSentRecords += batch;
                offset += batch;
            }
        }

    }
}
