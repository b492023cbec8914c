/*
 * Mirrors the host's mine-cart role and Mine Flayer trail visuals for the multiplayer plugin.
 * Mine-cart code drops the local seat or driver role when the player is gone, a settlement is
 * under way or state is cleared, and runs the per-frame cart steps in a fixed order. On the host,
 * sampling turns each live "bounce" projectile of one fixed enemy GUID into a capture with a
 * sequence number. Publishing puts the newest capture per projectile into a pending set, and the
 * sender ticks move that set out to peers within a work-governor budget. On the client, received
 * frames go into a replay buffer, and each stream is bound to its remote projectile, checked
 * against the enemy template and drawn through a visual. Sequence 0 is never used, so a stream's
 * Drawn value of 0 always means nothing is drawn.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clears the local cart role and its cart before doing anything else, so a second call
        /// sees role 0 and returns at once. Role 2 lifts the collision exceptions between body and
        /// cart and gives input back. Role 1, when driving the native cart, evacuates the player
        /// from it. The driver flags at the end are reset only when some role was held.
        /// </summary>
        private void ReleaseLocalCartRole(PlayerController player)
        {
            // The old role and cart are copied into locals first, because the fields are zeroed
            // before the cleanup below runs and the cleanup must still use the old values.
            int previousRole = cartLocalRole;
            MineCartController cipherCart = cartLocalRoleCart;
            cartLocalRole = 0;
            cartLocalRoleCart = null;
            if (previousRole == 0) return;

            // A player who is dead, missing health, or locally downed counts as not alive and does
            // not get input back.
            bool alive = player != null && player.healthHaver != null && player.healthHaver.IsAlive && !localDowned;
            if (previousRole == 2)
            {
                // All four rigidbodies must exist because the exception is removed in both
                // directions, player to cart and cart to player.
                if (player != null && cipherCart != null && player.specRigidbody != null && cipherCart.specRigidbody != null)
                {
                    try
                    {
                        player.specRigidbody.DeregisterSpecificCollisionException(cipherCart.specRigidbody);
                        cipherCart.specRigidbody.DeregisterSpecificCollisionException(player.specRigidbody);
                        // This runs inside the same try, so if either deregistration throws, the
                        // cart's rigidbody is not passed on.
                        OnTeleportedObstacleReinitialized(cipherCart.specRigidbody);
                    }
                    catch (Exception)
                    {
                        // Best-effort cleanup.
                    }
                }
                if (player != null)
                {
                    // Input is restored only for a living player, but falling is allowed again in
                    // every case, dead or alive.
                    if (alive) player.CurrentInputState = PlayerInputState.AllInput;
                    player.FallingProhibited = false;
                }
                // The release is counted even when the player or cart was null and no collision
                // cleanup ran.
                cartPinsReleased++;
                LogBoth("Mine cart: this process's body left the seat");
            }
            else if (previousRole == 1 && cartLocalDriverNative)
            {
                // A driver still seated in the native cart is evacuated locally.
                if (alive && player != null && cipherCart != null && player.currentMineCart == cipherCart)
                {
                    // Any exception from the evacuation is swallowed, and the counter on the next
                    // line still goes up.
                    try { cipherCart.EvacuateSpecificPlayer(player, false); } catch (Exception) { }
                    cartDriverEvacuations++;
                }
            }
            // Reached for roles 1 and 2 alike, so the native-driver flag and its start time never
            // outlive the role.
            cartLocalDriverNative = false;
            cartLocalDriverSince = 0f;
        }

        /// <summary>
        /// Runs once per frame. It stops early for an unstarted session or a client with no slot.
        /// It releases the role for a missing or ghost player or during settlement. Otherwise it
        /// runs the host authority or client upkeep, then seats, mirrors, the local role and the
        /// appearance log.
        /// </summary>
        private void TickMineCart(float dt)
        {
            if (!sessionStarted) return;
            // A client without an assigned slot does nothing yet.
            if (IsClient && mySlot <= 0) return;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = manager != null ? manager.PrimaryPlayer : null;
            if (player == null || player.IsGhost)
            {
                // Repeated every frame while the player is a ghost; after the first call the role
                // is 0, so later calls return immediately.
                ReleaseLocalCartRole(player);
                return;
            }
            if (settlementPending || settlementFinalized)
            {
                ReleaseLocalCartRole(player);
                return;
            }
            // Clients prune stale tables and retry pending cart requests, while the host runs
            // authority instead. Both then share the same seat, mirror and role steps.
            if (IsClient)
            {
                PruneStaleCartTables();
                TickMineCartRequestRetry();
            }
            else TickHostMineCartAuthority();
            TickMineCartSeats();
            TickMineCartMirrors(dt);
            TickLocalMineCartRole(player);
            LogCartAppearance();
        }

        /// <summary>
        /// Releases the local role first, while the player can still be looked up, then empties
        /// every cart table, the pending request and the seat state.
        /// </summary>
        private void ClearMineCartState()
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            ReleaseLocalCartRole(manager != null ? manager.PrimaryPlayer : null);
            cartRiders.Clear();
            cartDrivers.Clear();
            cartAuthoritativePose.Clear();
            cartPoseStep.Clear();
            cartPoseSampleAt.Clear();
            cartWheelClip.Clear();
            cartWheelFraction.Clear();
            cartRestateFrame.Clear();
            cartRestateCount.Clear();
            cartRestateCalls.Clear();
            cartRestateBails.Clear();
            cartRestateCallsAtLog.Clear();
            cartRidersSignature.Clear();
            cartRidersChangedAt.Clear();
            cartRestateLastFrame.Clear();
            cartAppearanceLogAt.Clear();
            cartAppearanceLogSuppressed = 0L;
            cartStateSentAt.Clear();
            cartStateAt.Clear();
            cartPoseSentAt.Clear();
            cartKeyOrder.Clear();
            cartKeyScratch.Clear();
            cartRidersScratch.Clear();
            mineCartHandles.Clear();
            mineCartMissAt.Clear();
            mineCartUnverifiedScratch.Clear();
            // The pending request is cleared as a whole; key 0 and op 0 together mean no request
            // is outstanding.
            pendingCartRequest = null;
            pendingCartRequestKey = 0;
            pendingCartRequestOp = 0;
            pendingCartRequestFirstSentAt = 0f;
            pendingCartRequestNextRetryAt = 0f;
            mineCartLogLast.Clear();
            ClearMineCartSeats();
        }

        /// <summary>
        /// Trail capture happens only on a started host session that may create enemy dummies.
        /// </summary>
        private bool CanCaptureMineFlayerTrails()
        {
            return !IsClient && hosting && sessionStarted && CanCreateEnemyDummies();
        }

        /// <summary>
        /// Starts at most one observation coroutine. It receives the current generation object,
        /// which ClearMineFlayerTrailCaptures replaces before it stops the routine.
        /// </summary>
        private void TickMineFlayerTrailCaptures()
        {
            if (!HasLiveBosses || mineFlayerTrailRoutine != null ||
                !CanCaptureMineFlayerTrails())
                return;
            mineFlayerTrailRoutine = StartCoroutine(
                ObserveMineFlayerTrails(mineFlayerTrailGeneration));
        }

        /// <summary>
        /// True only when the entry's id matches, kind, module and variant are all 0, and the
        /// projectile is active with an enabled rigidbody. The reverse map must also send that
        /// projectile back to the same id, so a recycled projectile under another id fails. Id 0
        /// never counts.
        /// </summary>
        private bool LiveMineFlayerTrailProjectile(uint id, NetworkProjectile state)
        {
            uint active;
            return id != 0u && state != null && state.id == id &&
                state.kind == 0 && state.module == 0 && state.variant == 0 &&
                state.projectile != null &&
                state.projectile.gameObject.activeInHierarchy &&
                state.projectile.specRigidbody != null &&
                state.projectile.specRigidbody.enabled &&
                hostProjectileIds.TryGetValue(state.projectile, out active) && active == id;
        }

        private void SampleMineFlayerTrailCaptures()
        {
            // Ids are collected during the loop and removed after it, because a Dictionary cannot
            // be changed while it is enumerated.
            mineFlayerTrailRemoved.Clear();
            foreach (KeyValuePair<uint, MineFlayerTrailCapture> pair in
                mineFlayerTrailCaptures)
            {
                MineFlayerTrailCapture capture = pair.Value;
                NetworkProjectile state;
                // Once the id has left hostProjectiles, the capture is ended (and published as
                // ended) and then dropped from the table.
                if (!hostProjectiles.TryGetValue(pair.Key, out state))
                {
                    EndMineFlayerTrailCapture(capture);
                    mineFlayerTrailRemoved.Add(pair.Key);
                    continue;
                }
                // Ended captures whose projectile still exists stay in the table, so that
                // projectile id is never captured a second time.
                if (capture.ended) continue;
                EnemyState owner;
                // Every captured frame must stand directly on the floor whose
                // reset later retires it.
                if (capture.floor != hostFloorCounter ||
                    !LiveMineFlayerTrailProjectile(pair.Key, state) ||
                    !object.ReferenceEquals(capture.state, state) ||
                    !object.ReferenceEquals(capture.projectile, state.projectile) ||
                    capture.owner != state.owner ||
                    capture.template != state.template ||
                    (enemyStates.TryGetValue(capture.owner, out owner) &&
                        (owner == null ||
                         owner.floor != capture.floor ||
                         !object.ReferenceEquals(owner.actor, capture.actor))))
                {
                    EndMineFlayerTrailCapture(capture);
                }
            }
            foreach (uint id in mineFlayerTrailRemoved)
                mineFlayerTrailCaptures.Remove(id);

            // The second pass creates captures for newly qualifying projectiles and samples every
            // capture that has not ended, including those just checked above.
            foreach (KeyValuePair<uint, NetworkProjectile> pair in hostProjectiles)
            {
                MineFlayerTrailCapture capture;
                if (!mineFlayerTrailCaptures.TryGetValue(pair.Key, out capture))
                {
                    NetworkProjectile state = pair.Value;
                    EnemyState owner;
                    // Activate only real Mine Flayer trails.
                    if (!(LiveMineFlayerTrailProjectile(pair.Key, state) &&
                        state.owner >= 0 && state.owner <= TrapOwnerFamily &&
                        enemyStates.TryGetValue(state.owner, out owner) &&
                        owner != null &&
                        owner.floor == hostFloorCounter &&
                        !IsEnemyTombstoned(state.owner) &&
                        owner.actor != null &&
                        owner.actor.EnemyGuid == "8b0dd96e2fe74ec7bebc1bc689c0008a" &&
                        owner.actor.CompanionOwner == null &&
                        !owner.actor.IsGone &&
                        (owner.actor.healthHaver == null ||
                            !owner.actor.healthHaver.IsDead)))
                        continue;
                    // The projectile's template index must point at a non-null bullet entry named
                    // "bounce" in the owner's bank.
                    AIBulletBank bank = owner.actor.bulletBank;
                    if (bank == null || bank.Bullets == null ||
                        state.template >= bank.Bullets.Count ||
                        bank.Bullets[state.template] == null ||
                        bank.Bullets[state.template].Name != "bounce")
                        continue;
                    // At 256 captures nothing new is recorded. The same projectile is tried again
                    // on the next pass, and each try counts toward the failure log limit.
                    if (mineFlayerTrailCaptures.Count >= 256)
                    {
                        MineFlayerTrailCaptureFailed("Mine Flayer trail capture capacity");
                        continue;
                    }
                    // The stored state, projectile and actor references are what the first pass
                    // compares by identity on later ticks.
                    capture = new MineFlayerTrailCapture
                    {
                        id = pair.Key,
                        owner = state.owner,
                        template = state.template,
                        floor = hostFloorCounter,
                        state = state,
                        projectile = state.projectile,
                        actor = owner.actor
                    };
                    mineFlayerTrailCaptures.Add(pair.Key, capture);
                }
                if (capture.ended) continue;
                try
                {
                    // The sampler is built once per capture, on the first sample, and then reused
                    // for every later frame.
                    if (capture.sampler == null)
                    {
                        MineFlayerTrailOwner trail;
                        // Resources are shared by all captures of one owner for as long as the
                        // owner's actor stays the same object.
                        if (!mineFlayerTrailOwners.TryGetValue(capture.owner, out trail) ||
                            !object.ReferenceEquals(trail.actor, capture.actor))
                        {
                            // Only a new owner key counts toward the 32-owner limit; replacing the
                            // entry for an existing key is always allowed.
                            if (!mineFlayerTrailOwners.ContainsKey(capture.owner) &&
                                mineFlayerTrailOwners.Count >= 32)
                                throw new InvalidOperationException(
                                    "Mine Flayer trail owner capacity");
                            // Resources are retained per owner actor; a
                            // different actor for the same owner replaces them.
                            trail = new MineFlayerTrailOwner { actor = capture.actor };
                            mineFlayerTrailOwners[capture.owner] = trail;
                            // The entry is stored before the resources are built. If the
                            // constructor throws, the entry keeps null resources, and later
                            // captures for the same actor fail at the null check below instead of
                            // building them again.
                            trail.resources = new MineFlayerTrailResources(
                                capture.actor);
                        }
                        if (trail.resources == null)
                            throw new InvalidOperationException(
                                "Mine Flayer trail resource unavailable");
                        capture.sampler = new MineFlayerTrailSampler(
                            trail.resources, capture.projectile);
                    }
                    // Each sample copies the sampler's current frame, moves the sequence on and
                    // stamps unscaled time. The sender later uses that stamp to drop captures that
                    // are 0.2 s old or more.
                    capture.sampler.Sample();
                    capture.frame = capture.sampler.Current;
                    NextMineFlayerTrailSequence(capture);
                    capture.sampledAt = UnityEngine.Time.unscaledTime;
                    PublishMineFlayerTrailCapture(capture);
                }
                catch (Exception ex)
                {
                    // A failed capture ends this projectile's trail.
                    EndMineFlayerTrailCapture(capture);
                    MineFlayerTrailCaptureFailed(ex);
                }
            }
        }

        /// <summary>
        /// Only the first 8 failures are logged. The counter keeps rising until
        /// ClearMineFlayerTrailCaptures resets it to 0.
        /// </summary>
        private void MineFlayerTrailCaptureFailed(object error)
        {
            if (++mineFlayerTrailErrors <= 8)
            {
                try { LogBoth("Mine Flayer trail observation failed: " + error); }
                catch { }
            }
        }

        /// <summary>
        /// Sequence 0 is skipped on wrap: uint.MaxValue + 1 becomes 0 and is then set to 1, so a
        /// client whose Drawn is 0 never treats a frame as already drawn.
        /// </summary>
        private static void NextMineFlayerTrailSequence(MineFlayerTrailCapture capture)
        {
            capture.sequence++;
            if (capture.sequence == 0u) capture.sequence = 1u;
        }

        /// <summary>
        /// Does nothing if the capture has already ended. Otherwise it gives the capture one more
        /// sequence number with a null mesh and drops all scene references. It publishes that ended
        /// frame unless publish is false, which ClearMineFlayerTrailCaptures passes so teardown
        /// queues nothing.
        /// </summary>
        private void EndMineFlayerTrailCapture(
            MineFlayerTrailCapture capture, bool publish = true)
        {
            if (capture.ended) return;
            capture.ended = true;
            NextMineFlayerTrailSequence(capture);
            capture.frame = null;
            capture.sampler = null;
            capture.state = null;
            capture.projectile = null;
            capture.actor = null;
            capture.sampledAt = UnityEngine.Time.unscaledTime;
            if (publish) PublishMineFlayerTrailCapture(capture);
        }

        /// <summary>
        /// Unknown ids are ignored; a known one is ended and published before it is removed.
        /// </summary>
        private void RemoveMineFlayerTrailCapture(uint id)
        {
            MineFlayerTrailCapture capture;
            if (!mineFlayerTrailCaptures.TryGetValue(id, out capture)) return;
            EndMineFlayerTrailCapture(capture);
            mineFlayerTrailCaptures.Remove(id);
        }

        /// <summary>
        /// Replaces the generation object and nulls the routine field before stopping the
        /// coroutine. It ends every capture without publishing, drops the per-owner resources and
        /// resets the error count so logging starts again.
        /// </summary>
        private void ClearMineFlayerTrailCaptures()
        {
            Coroutine route = mineFlayerTrailRoutine;
            mineFlayerTrailGeneration = new object();
            mineFlayerTrailRoutine = null;
            if (route != null) StopCoroutine(route);
            foreach (MineFlayerTrailCapture capture in
                mineFlayerTrailCaptures.Values)
                EndMineFlayerTrailCapture(capture, false);
            mineFlayerTrailCaptures.Clear();
            mineFlayerTrailOwners.Clear();
            mineFlayerTrailRemoved.Clear();
            mineFlayerTrailErrors = 0;
        }

        /// <summary>
        /// Publishing is allowed only after the sender has bound a scope that still matches the
        /// current dungeon, floor, epoch and session, and while no level is loading.
        /// </summary>
        private bool MineFlayerTrailHostScope()
        {
            GameManager manager = GameManager.Instance;
            return mineFlayerTrailBound && CanCaptureMineFlayerTrails() &&
                manager != null && !manager.IsLoadingLevel &&
                manager.Dungeon != null &&
                MineFlayerTrailScopeMatches(manager);
        }

        /// <summary>
        /// The dungeon is compared by reference, so a new Dungeon object counts as a new scope even
        /// when the floor counter is unchanged.
        /// </summary>
        private bool MineFlayerTrailScopeMatches(GameManager manager)
        {
            return object.ReferenceEquals(mineFlayerTrailWorld, manager.Dungeon) &&
                   mineFlayerTrailFloor == hostFloorCounter &&
                   mineFlayerTrailEpoch == sessionEpoch &&
                   mineFlayerTrailSession == wireSessionId;
        }

        /// <summary>
        /// Host sender tick. It binds or rebinds the scope, gathers eligible peers at most once per
        /// governor frame, and queues ended, then live, pending captures within the work budget. It
        /// pumps the sender once and always removes handled ids from pending.
        /// </summary>
        private void TickMineFlayerTrailSender()
        {
            GameManager manager = GameManager.Instance;
            // If any precondition is missing, bound captures are torn down and the sender is
            // cleared, so nothing survives into a different session or level.
            if (!CanCaptureMineFlayerTrails() ||
                manager == null || manager.IsLoadingLevel ||
                manager.Dungeon == null ||
                sessionEpoch == 0u ||
                wireSessionId == Guid.Empty)
            {
                if (mineFlayerTrailBound) ClearMineFlayerTrailCaptures();
                ClearMineFlayerTrailSender();
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            // A non-finite time, or a clock behind the last tick, skips this tick without
            // rebinding or clearing anything.
            if (!MineFlayerTrailWire.Finite(now) || now < mineFlayerTrailHostClock) return;
            // When the scope changed, all captures and the sender are dropped before the fields
            // below bind the new scope.
            if (mineFlayerTrailBound && !MineFlayerTrailScopeMatches(manager))
            {
                ClearMineFlayerTrailCaptures();
                ClearMineFlayerTrailSender();
            }
            mineFlayerTrailBound = true;
            mineFlayerTrailWorld = manager.Dungeon;
            mineFlayerTrailFloor = hostFloorCounter;
            mineFlayerTrailEpoch = sessionEpoch;
            mineFlayerTrailSession = wireSessionId;
            mineFlayerTrailHostClock = now;
            // Nothing pending or retained: no peers need to be gathered.
            if (mineFlayerTrailPending.Count == 0 && mineFlayerTrailSender.ActiveCount == 0)
                return;
            // Pump at most once per governor frame.
            if (mineFlayerTrailPumped && mineFlayerTrailPumpFrame == workGovernor.FrameId) return;
            mineFlayerTrailPumped = true;
            mineFlayerTrailPumpFrame = workGovernor.FrameId;
            mineFlayerTrailPeers.Clear();
            // Only peers with an assigned slot from 1 to 3 and lastRx under 8 receive trails.
            foreach (KeyValuePair<PeerHandle, Peer> pair in peers)
                if (pair.Value.assignedSlot > 0 && pair.Value.assignedSlot <= 3 &&
                    pair.Value.lastRx < 8f)
                    mineFlayerTrailPeers.Add(pair.Key);
            // If the sender rejects the peer set, the sender and all pending captures are cleared.
            if (!mineFlayerTrailSender.SetPeers(mineFlayerTrailPeers))
            {
                ClearMineFlayerTrailSender();
                return;
            }
            mineFlayerTrailSender.Expire(now);
            mineFlayerTrailQueued.Clear();
            // Timestamps are converted to milliseconds. The Exit in the finally below always pairs
            // with this Enter.
            workGovernor.Enter(6, Stopwatch.GetTimestamp() * 1000.0 /
                Stopwatch.Frequency);
            try
            {
                // Ended captures are queued first; live ones follow after the
                // sender has been pumped.
                bool transmitted = false;
                // Phase 0 queues ended captures and phase 1 live ones. If the sender already holds
                // packets when phase 1 starts, it is pumped in between, and the transmitted flag
                // then prevents a second pump at the end.
                for (int phase = 0; phase < 2; phase++)
                {
                    if (phase == 1 && mineFlayerTrailSender.HasPending)
                    {
                        PumpMineFlayerTrailSender(now);
                        transmitted = true;
                    }
                    foreach (KeyValuePair<uint, MineFlayerTrailCapture> pair in
                        mineFlayerTrailPending)
                    {
                        MineFlayerTrailCapture capture = pair.Value;
                        if (capture.ended != (phase == 0)) continue;
                        // Captures from another floor, with a bad or future timestamp, or 0.2 s
                        // old or more are taken off pending without being sent. For example, a
                        // capture sampled at 10.00 is dropped at 10.25.
                        if (capture.floor != hostFloorCounter ||
                            !MineFlayerTrailWire.Finite(capture.sampledAt) ||
                            now < capture.sampledAt ||
                            now - capture.sampledAt >= 0.2f)
                        {
                            mineFlayerTrailQueued.Add(pair.Key);
                            continue;
                        }
                        // With no peers a fresh capture stays pending; it is dropped on a later
                        // tick once it reaches 0.2 s old.
                        if (mineFlayerTrailPeers.Count == 0) continue;
                        double estimate, start;
                        // A refused budget leaves only the current phase's loop, and the captures
                        // not yet reached stay pending.
                        if (!ReserveMineFlayerTrailWork(out estimate, out start)) break;
                        try
                        {
                            // Only a capture the sender accepts leaves pending; a refused one is
                            // offered again on a later tick while it is still fresh.
                            if (mineFlayerTrailSender.Queue(
                                new MineFlayerTrailWire.Frame
                                {
                                    ProjectileId = capture.id,
                                    Sequence = capture.sequence,
                                    Owner = (ushort)capture.owner,
                                    Template = capture.template,
                                    Ended = capture.ended,
                                    Mesh = capture.frame
                                }, WireRevision, now, capture.sampledAt))
                                mineFlayerTrailQueued.Add(pair.Key);
                        }
                        finally { SettleMineFlayerTrailWork(estimate, start); }
                    }
                }
                if (!transmitted) PumpMineFlayerTrailSender(now);
            }
            catch (Exception ex)
            {
                // Only the first 8 send errors are logged; the finally below still removes handled
                // ids from pending.
                if (++mineFlayerTrailHostErrors <= 8)
                {
                    try { LogBoth("Mine Flayer trail send failed: " + ex); }
                    catch { }
                }
            }
            finally
            {
                // Pending entries are removed here, after enumeration, and even when an exception
                // was thrown.
                foreach (uint id in mineFlayerTrailQueued)
                    mineFlayerTrailPending.Remove(id);
                mineFlayerTrailQueued.Clear();
                workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
            }
        }

        private void PumpMineFlayerTrailSender(float now)
        {
            // The method-group delegate is cached so that each pump does not allocate a new
            // delegate.
            if (mineFlayerTrailSend == null)
                mineFlayerTrailSend = SendMineFlayerTrailPacket;
            mineFlayerTrailSender.Pump(now, WireRevision,
                32,
                37248, mineFlayerTrailSend);
        }

        /// <summary>
        /// Reserves one unit of category-1 work at the current millisecond time. On refusal the
        /// deferral is noted and false is returned. After true, the caller must call
        /// SettleMineFlayerTrailWork.
        /// </summary>
        private bool ReserveMineFlayerTrailWork(out double estimate,
            out double start)
        {
            start = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
            estimate = workGovernor.WorkEstimateMs(1);
            if (workGovernor.TryReserveWork(1, estimate, start)) return true;
            workGovernor.NoteWorkDeferred(1);
            return false;
        }

        private void SettleMineFlayerTrailWork(double estimate, double start)
        {
            // Settles the reservation with the real elapsed milliseconds since start.
            workGovernor.SettleWork(1, estimate,
                Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency - start);
        }

        /// <summary>
        /// Every packet is budgeted on its own. A refused reservation returns WouldBlock without
        /// sending, and a send that does go out is always settled.
        /// </summary>
        private SendResult SendMineFlayerTrailPacket(PeerHandle peer,
            byte[] packet)
        {
            double estimate, start;
            if (!ReserveMineFlayerTrailWork(out estimate, out start))
                return SendResult.WouldBlock;
            try { return TrySendWorldPacketToPeer(packet, peer); }
            finally { SettleMineFlayerTrailWork(estimate, start); }
        }

        private void ClearMineFlayerTrailSender()
        {
            // Resets the sender, its queues and the scope binding. With mineFlayerTrailBound
            // false, the next tick binds fresh and does not compare against the old scope.
            mineFlayerTrailSender.Clear();
            mineFlayerTrailPending.Clear();
            mineFlayerTrailQueued.Clear();
            mineFlayerTrailPeers.Clear();
            mineFlayerTrailWorld = null;
            mineFlayerTrailSession = Guid.Empty;
            mineFlayerTrailEpoch = 0u;
            mineFlayerTrailBound = mineFlayerTrailPumped = false;
            mineFlayerTrailHostClock = 0f;
            mineFlayerTrailHostErrors = 0;
        }

        /// <summary>
        /// Host-only. A capture is published only if it is on the current floor and the bound scope
        /// still matches.
        /// </summary>
        private void PublishMineFlayerTrailCapture(MineFlayerTrailCapture capture)
        {
            if (IsClient || !hosting || !sessionStarted ||
                capture.floor != hostFloorCounter ||
                !MineFlayerTrailHostScope())
                return;
            // Replacement for an already-pending projectile never grows the
            // pending set.
            if (!mineFlayerTrailPending.ContainsKey(capture.id) &&
                mineFlayerTrailPending.Count >= 256)
            {
                MineFlayerTrailCaptureFailed("Mine Flayer trail pending capacity");
                return;
            }
            // Pending is keyed by projectile id, so a newer frame replaces the older one and only
            // the latest frame per projectile waits to be sent.
            mineFlayerTrailPending[capture.id] = capture;
        }

        /// <summary>
        /// Client receive path. It parses the header for this revision, retires trails of
        /// projectiles already removed, and lets the replay buffer accept or reject the frame. An
        /// ended frame disposes the view, and a first frame for an id creates an empty stream.
        /// Drawing happens only in TickMineFlayerTrailStreams.
        /// </summary>
        private void HandleMineFlayerTrail(byte[] data)
        {
            if (!IsClient || !sessionStarted || !CanCreateEnemyDummies()) return;
            MineFlayerTrailWire.Header header;
            if (!MineFlayerTrailWire.TryHeader(data, (byte)WireRevision,
                    out header)) return;
            // An already-removed projectile retires its trail.
            if (removedProjectileIds.Contains(header.ProjectileId))
            {
                RetireMineFlayerTrail(header.ProjectileId);
                return;
            }
            MineFlayerTrailWire.Frame incoming;
            if (!mineFlayerTrailReplay.Receive(data, WireRevision,
                    UnityEngine.Time.unscaledTime, out incoming)) return;
            if (incoming.Ended)
            {
                DisposeMineFlayerTrailStream(incoming.ProjectileId);
                return;
            }
            if (!mineFlayerTrailStreams.ContainsKey(incoming.ProjectileId))
            {
                if (mineFlayerTrailStreams.Count >= 256)
                {
                    // Above 256 streams the replay entry is retired as well, so the refused frame
                    // is not kept in the buffer.
                    mineFlayerTrailReplay.Retire(incoming.ProjectileId);
                    MineFlayerTrailStreamFailed("Mine Flayer trail view capacity");
                    return;
                }
                mineFlayerTrailStreams.Add(incoming.ProjectileId,
                    new MineFlayerTrailStream());
            }
        }

        /// <summary>
        /// Client per-frame replay. Each stream either waits, is hidden, is bound once to its
        /// remote projectile after its identity and template are checked, or draws the newest
        /// frame. Streams that fail or go stale are retired from the replay and disposed after the
        /// loop.
        /// </summary>
        private void TickMineFlayerTrailStreams()
        {
            // Outside a started client session, every view, stream and replay entry is cleared.
            if (!IsClient || !sessionStarted)
            {
                ClearMineFlayerTrailStreams();
                return;
            }
            float now = UnityEngine.Time.unscaledTime;
            if (!MineFlayerTrailWire.Finite(now) || now < 0f) return;
            // Expiry runs before any frame is read, so expired frames are never drawn.
            mineFlayerTrailReplay.Expire(now);
            bool captureScope = CanCreateEnemyDummies();
            mineFlayerTrailStreamRemovals.Clear();
            foreach (KeyValuePair<uint, MineFlayerTrailStream> pair in
                mineFlayerTrailStreams)
            {
                uint id = pair.Key;
                MineFlayerTrailStream stream = pair.Value;
                MineFlayerTrailWire.Frame frame;
                float receivedAt;
                if (removedProjectileIds.Contains(id))
                {
                    mineFlayerTrailReplay.Retire(id);
                    mineFlayerTrailStreamRemovals.Add(id);
                    continue;
                }
                // With no frame in the replay, the view is hidden. An unbound stream is removed,
                // while a bound one stays and waits for frames.
                if (!mineFlayerTrailReplay.TryGet(id, out frame, out receivedAt))
                {
                    HideMineFlayerTrailStream(stream);
                    if (stream.State == null) mineFlayerTrailStreamRemovals.Add(id);
                    continue;
                }
                // Outside the enemy-dummy scope the trail is only hidden.
                if (!captureScope)
                {
                    HideMineFlayerTrailStream(stream);
                    continue;
                }

                NetworkProjectile state;
                // An unbound stream may wait for its projectile to arrive, but a bound stream
                // whose projectile is gone is ended.
                if (!remoteProjectiles.TryGetValue(id, out state))
                {
                    // Only a stream already bound to a projectile is ended here.
                    if (stream.State != null)
                    {
                        mineFlayerTrailReplay.Retire(id);
                        mineFlayerTrailStreamRemovals.Add(id);
                    }
                    continue;
                }
                // Owner and template must match the frame, and a bound stream must still point at
                // the same state and projectile objects.
                if (state == null || state.id != id || state.kind != 0 ||
                    state.module != 0 || state.variant != 0 ||
                    state.owner != frame.Owner || state.template != frame.Template ||
                    state.projectile == null ||
                    !state.projectile.gameObject.activeInHierarchy ||
                    (stream.State != null &&
                     (!object.ReferenceEquals(stream.State, state) ||
                      !object.ReferenceEquals(stream.Projectile, state.projectile))))
                {
                    mineFlayerTrailReplay.Retire(id);
                    mineFlayerTrailStreamRemovals.Add(id);
                    continue;
                }

                try
                {
                    // Binding happens once per stream. An empty GUID or a missing template waits
                    // for a later tick, while a GUID that differs from the fixed one throws, which
                    // ends the stream.
                    if (stream.State == null)
                    {
                        string guid = ResourceGuidFor(state.owner);
                        if (string.IsNullOrEmpty(guid))
                            continue;
                        if (guid != "8b0dd96e2fe74ec7bebc1bc689c0008a")
                            throw new InvalidOperationException(
                                "Mine Flayer trail owner identity mismatch");
                        AIActor template = ResolveEnemyTemplate(state.owner);
                        if (template == null)
                            continue;
                        // The trail resources are created once from the enemy
                        // template and the projectile template is verified.
                        if (mineFlayerTrailClientResource == null)
                            mineFlayerTrailClientResource =
                                new MineFlayerTrailResources(template);
                        AIBulletBank bank = template.bulletBank;
                        // The bullet must be "bounce", and its prefab's Projectile must be the
                        // same object as the resource's Template.
                        if (bank == null || bank.Bullets == null ||
                            state.template >= bank.Bullets.Count ||
                            bank.Bullets[state.template] == null ||
                            bank.Bullets[state.template].Name != "bounce" ||
                            bank.Bullets[state.template].BulletObject == null ||
                            bank.Bullets[state.template].BulletObject.GetComponent<Projectile>() !=
                                mineFlayerTrailClientResource.Template)
                            throw new InvalidOperationException(
                                "Mine Flayer trail projectile template mismatch");
                        stream.State = state;
                        stream.Projectile = state.projectile;
                    }
                    // The frame is skipped when its sequence is already drawn. Because hiding
                    // resets Drawn to 0, a hidden stream redraws the same frame on its next
                    // visible tick.
                    if (stream.Drawn == frame.Sequence) continue;
                    if (stream.View == null)
                        stream.View = new MineFlayerTrailVisual(
                            mineFlayerTrailClientResource);
                    // A view that refuses the frame throws, which goes to the catch below and
                    // retires the stream.
                    if (!stream.View.Apply(frame.Mesh))
                        throw new InvalidOperationException(
                            "Mine Flayer trail view rejected complete frame");
                    stream.Drawn = frame.Sequence;
                }
                catch (Exception ex)
                {
                    // Any failure retires the replay entry and removes the stream; only the first
                    // 8 failures are logged.
                    mineFlayerTrailReplay.Retire(id);
                    mineFlayerTrailStreamRemovals.Add(id);
                    MineFlayerTrailStreamFailed(ex);
                }
            }
            // Disposal waits until after the loop because the streams dictionary is being
            // enumerated.
            foreach (uint id in mineFlayerTrailStreamRemovals)
                DisposeMineFlayerTrailStream(id);
        }

        private void MineFlayerTrailStreamFailed(object error)
        {
            if (++mineFlayerTrailStreamErrors <= 8)
            {
                try { LogBoth("Mine Flayer trail replay failed: " + error); }
                catch { }
            }
        }

        /// <summary>
        /// Hides and removes the stream but leaves its replay entry untouched.
        /// </summary>
        private void DisposeMineFlayerTrailStream(uint id)
        {
            MineFlayerTrailStream stream;
            if (!mineFlayerTrailStreams.TryGetValue(id, out stream)) return;
            HideMineFlayerTrailStream(stream);
            mineFlayerTrailStreams.Remove(id);
        }

        /// <summary>
        /// Drawn goes back to 0 so the next frame is applied even if its sequence is unchanged.
        /// </summary>
        private static void HideMineFlayerTrailStream(MineFlayerTrailStream stream)
        {
            if (stream.View != null) stream.View.Dispose();
            stream.View = null;
            stream.Drawn = 0u;
        }

        private void RetireMineFlayerTrail(uint id)
        {
            // Retires the replay entry only if one exists, then disposes the stream.
            if (mineFlayerTrailReplay.Contains(id)) mineFlayerTrailReplay.Retire(id);
            DisposeMineFlayerTrailStream(id);
        }

        /// <summary>
        /// Disposes every view, empties the streams, replay and removal list, and resets the shared
        /// resource and the error count.
        /// </summary>
        private void ClearMineFlayerTrailStreams()
        {
            foreach (MineFlayerTrailStream stream in mineFlayerTrailStreams.Values)
                if (stream.View != null) stream.View.Dispose();
            mineFlayerTrailStreams.Clear();
            mineFlayerTrailReplay.Clear();
            mineFlayerTrailStreamRemovals.Clear();
            mineFlayerTrailClientResource = null;
            mineFlayerTrailStreamErrors = 0;
        }

        /// <summary>
        /// Returns null when the actor is null or its GUID differs from the fixed one, when no
        /// child matches, or when a second distinct sprite matches. Inactive children are searched
        /// too, because true is passed.
        /// </summary>
        private static tk2dBaseSprite FindMineFlayerCountdown(AIActor actor)
        {
            // The single direct, non-outline "vfx ring" child sprite; any
            // second match makes the result ambiguous.
            if (actor == null || actor.EnemyGuid != "566ecca5f3b04945ac6ce1f26dedbf4f")
                return null;
            tk2dBaseSprite result = null;
            foreach (tk2dBaseSprite sprite in
                     actor.GetComponentsInChildren<tk2dBaseSprite>(true))
            {
                if (sprite == null || sprite == actor.sprite ||
                    sprite.IsOutlineSprite ||
                    sprite.transform.parent != actor.transform ||
                    sprite.transform.name != "vfx ring" ||
                    sprite.Collection == null ||
                    sprite.Collection.name != "VFX_Enemy_Collection") continue;
                if (result != null && result != sprite) return null;
                result = sprite;
            }
            return result;
        }
    }
}
