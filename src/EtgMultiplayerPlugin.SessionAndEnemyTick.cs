/*
 * Runs the per-frame multiplayer work for sessions and enemies. On the host, enemies are
 * snapshotted, death descriptors and removal packets are published, and removal packets are kept
 * for timed resends. On the client, recovery, animation, death-presentation and spawn ticks run,
 * with some of them waiting until the floor is stable. Starting a session picks a seed and epoch,
 * binds the recovery barrier, resets run state and arms a timer; TickSession later loads the first
 * floor once a player exists and no level is loading. The pending and recent removal lists link
 * BroadcastEnemySnap, the resend drain and the replay of recent removals.
 */
using BepInEx;
using HarmonyLib;
using Dungeonator;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
#pragma warning disable 618
namespace EtgMultiplayer
{
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Does two passes. First it expires recent removal records older than 10 seconds, then it
    /// resends every due pending removal packet. The modified entry is always written back into the
    /// list so that its new due time and remaining count persist. Example: a packet queued by
    /// BroadcastEnemySnap with remaining 6 and due at now+0.5 is resent about every half second
    /// while broadcasts succeed. It is dropped on the first due check after its count reaches zero.
    /// </summary>
    void DrainEnemyRemovalResends()
    {
        float now = Time.unscaledTime;
        // Trimming stops at the first entry younger than 10 seconds, which relies on
        // BroadcastEnemySnap appending entries in time order.
        while (recentEnemyRemovals.Count > 0
               && now - recentEnemyRemovals[0].at > 10f)
            recentEnemyRemovals.RemoveAt(0);
        if (pendingEnemyRemovals.Count == 0) return;
        float backpressureNow = Time.unscaledTime;
        // Walks backwards so that RemoveAt(i) does not shift entries that have not been visited
        // yet.
        for (int i = pendingEnemyRemovals.Count - 1; i >= 0; i--)
        {
            var resend = pendingEnemyRemovals[i];
            if (backpressureNow < resend.at) continue;
            if (resend.remaining <= 0 || resend.packet == null)
            {
                pendingEnemyRemovals.RemoveAt(i);
                continue;
            }
            // The due time moves forward by half a second before sending, so a failed broadcast is
            // retried half a second later instead of on every frame.
            resend.at = backpressureNow + 0.5f;
            // A failed broadcast keeps its remaining count, so only successful sends use up
            // attempts.
            if (!BroadcastWorldPacket(resend.packet))
            {
                pendingEnemyRemovals[i] = resend;
                continue;
            }
            enemyRemovalResendsSent++;
            resend.remaining = resend.remaining - 1;
            pendingEnemyRemovals[i] = resend;
        }
    }
    /// <summary>
    /// Re-queues every recent removal packet that is still held as a one-shot resend due
    /// immediately. These are at most 24 packets, aged to 10 seconds by the drain. The recovery
    /// counter goes up once per replay call, not once per packet.
    /// </summary>
    public void ReplayRecentDeathDescriptors()
    {
        if (recentEnemyRemovals.Count == 0) return;
        for (int i = 0; i < recentEnemyRemovals.Count; i++)
        {
            pendingEnemyRemovals.Add(new PendingDeathResend
            {
                packet = recentEnemyRemovals[i].packet,
                at = Time.unscaledTime,
                remaining = 1
            });
        }
        deathDescriptorRecoveryReplays++;
    }
    /// <summary>
    /// Drops queued resends, the replay history and the death stream state together, so no old
    /// removal can be replayed into a later run.
    /// </summary>
    void ClearDeathDescriptorResends()
    {
        pendingEnemyRemovals.Clear();
        recentEnemyRemovals.Clear();
        ClearDeathStreamState();
    }
    /// <summary>
    /// The host drains resends before deciding on a new snapshot. The snapshot timer is reset to a
    /// fresh interval instead of carrying over its overshoot. Example: with interval 0.1 and dt
    /// 0.03 the timer goes 0.1, 0.07, 0.04, 0.01, -0.02, then broadcasts and restarts at the new
    /// interval, and the 0.02 is lost. A peer that is neither hosting nor a client runs none of
    /// these ticks.
    /// </summary>
    void TickEnemySync(float dt)
    {
        if (hosting)
        {
            DrainDeathDescriptorResends();
            DrainEnemyRemovalResends();
            enemySnapTimer -= dt;
            if (enemySnapTimer <= 0f)
            {
                BroadcastEnemySnap();
                enemySnapTimer = SelectCurrentEnemySnapInterval();
            }
            BroadcastEnemySubParts();
            TickEnemyHealth(dt);
            TickEnemyChildAnim();
            TickEnemyChildAnimation();
            TickEnemyChildAnimator();
            FlushDeathDropBatch();
            LogEnemyDeathDrop();
            TickEnemyForm();
            LogEnemyForm();
            FlushEnemyVfx();
            LogEnemyVfxSummary();
        }
        else if (IsClient)
        {
            SendDeathAckIfDue();
            TickDeathStreamGap(dt);
            TickEnemyRecovery(dt);
            TickPendingEnemyHealth(dt);
            TickPendingEnemyChildAnim(dt);
            TickPendingEnemyChildAnimation(dt);
            TickEnemyShardFx();
            TickEnemyVfx();
            TickEnemyChildAnimatorClient();
            TickEnemyChildPoseClient();
            TickEnemyDeathDrop();
            TickEnemyFormClient();
            TickKeybulletFades();
            DrainPendingEnemySpawns();
            GameManager gm = GameManager.Instance;
            // A floor counts as stable only when no level load, pending start or follow-load
            // countdown is in progress.
            bool stableFloor = gm != null
                && !gm.IsLoadingLevel
                && !pendingStartSeen
                && followLoadTimer < 0f;
            // Corpse shaders are prewarmed once per flag, only inside a generated dungeon after
            // session start and never in the foyer.
            if (stableFloor
                && !corpseShadersPrewarmed
                && sessionStarted
                && !gm.IsFoyer
                && gm.Dungeon != null
                && !Dungeon.IsGenerating)
                PrewarmCorpseShaders();
            // Ghost movement and death presentations wait for a stable floor, so they do not act
            // on rooms that are being replaced.
            if (stableFloor)
            {
                TickEnemyGhosts(dt);
                TickEnemyDeathPresentations();
            }
        }
    }
    /// <summary>
    /// Before the session starts this returns true whenever no level is loading or generating.
    /// After that it also requires a settled floor, a primary player who is not falling, and a
    /// current room listed in the dungeon's room list. That membership result is cached and reused
    /// until the frame, the room or the room-list instance changes, which avoids repeating the
    /// linear Contains scan within one frame. In the foyer the cache is cleared before the session
    /// check, so the cache is reset even before the session starts.
    /// </summary>
    bool CanCreateEnemyDummies()
    {
        GameManager gm = GameManager.Instance;
        if (gm == null || gm.IsLoadingLevel || Dungeon.IsGenerating)
            return false;
        if (gm.IsFoyer && enemyDummiesRooms != null)
            ClearEnemyDummiesRoomCache();
        if (!sessionStarted) return true;
        if (pendingStartSeen || followLoadTimer >= 0f || gm.IsFoyer
            || gm.Dungeon == null || gm.Dungeon.data == null
            || gm.PrimaryPlayer == null) return false;
        PlayerController player = gm.PrimaryPlayer;
        RoomHandler room = player.CurrentRoom;
        if (player.IsFalling || room == null) return false;
        var rooms = gm.Dungeon.data.rooms;
        if (enemyDummiesFrame != Time.frameCount || room != enemyDummiesRoom
            || !ReferenceEquals(rooms, enemyDummiesRooms))
        {
            enemyDummiesFrame = Time.frameCount;
            enemyDummiesRoom = room;
            enemyDummiesRooms = rooms;
            canCreateEnemyDummiesThisFrame = rooms.Contains(room);
        }
        return canCreateEnemyDummiesThisFrame;
    }
    /// <summary>
    /// Each step sits in its own try, so a failure to open diagnostics never stops the seed from
    /// being applied.
    /// </summary>
    void InitializeSeed(int seed)
    {
        try { OpenGenerationDiag(); } catch (Exception e) { LogBoth("GEN-DIAG open failed: " + e.Message); }
        try { GameManager.Instance.InitializeForRunWithSeed(seed); }
        catch (Exception e) { LogBoth("Seed init failed: " + e.Message); }
    }
    /// <summary>
    /// Masking with 0x7fffffff clears the sign bit, so the result is always in 0..int.MaxValue.
    /// Example: a sum whose bits are 0xFFFFFFFB (-5) becomes 0x7FFFFFFB, which is 2147483643.
    /// </summary>
    static int DerivedSeed(int baseSeed, int floor)
    {
        return (baseSeed + floor * SeedFloorStride) & 0x7fffffff;
    }
    /// <summary>
    /// Registers the handshake provider and the two income providers only when none are registered,
    /// so repeated calls never add duplicates. An invalid session key or floor 0 only suspends the
    /// barrier with waiting-floor; TickRecoveryBarrier rebinds it while the last reason reads
    /// suspended:waiting-floor. The run identity is runId, or participantId while runId is empty,
    /// which matches the rule in RecoveryNamespaceMatches.
    /// </summary>
    void BeginRecoveryBarrier(string reason, ushort floor)
    {
        WireSessionKey key = new WireSessionKey(wireSessionId, sessionEpoch);
        if (recoveryReadiness.ProviderCount == 0)
        {
            recoveryReadiness.Register(new RecoveryHandshakeProvider(RecoveryBaselineReady));
            recoveryReadiness.Register(new IncomeDomainProvider(this, "income"));
            recoveryReadiness.Register(new IncomeDomainProvider(this, "live-coins"));
        }
        if (!key.IsValid || floor == 0)
        {
            recoveryReadiness.Suspend("waiting-floor");
            return;
        }
        recoveryReadiness.Bind(key, runId == Guid.Empty ? participantId : runId,
            IncomeBranch(), floor, localOriginBinding);
        LogBoth("Recovery barrier bound (" + reason + "): " + recoveryReadiness.Describe());
    }
    /// <summary>
    /// A baseline belongs to this session only when every identity field matches. The floor is
    /// compared with myFloor on a client and with hostFloorCounter on the host.
    /// </summary>
    bool RecoveryNamespaceMatches(RecoveryBaseline baseline)
    {
        return baseline.IsValid
            && baseline.RunId == (runId == Guid.Empty ? participantId : runId)
            && baseline.WireSessionId == wireSessionId
            && baseline.SessionEpoch == sessionEpoch
            && baseline.OriginBinding == localOriginBinding
            && baseline.BranchId == IncomeBranch()
            && baseline.Floor == (IsClient ? myFloor : hostFloorCounter);
    }
    /// <summary>
    /// The host needs only a started session and a matching namespace. A client also needs a slot
    /// above 0, traffic within the last 2 seconds, no outstanding recovery or host resume, no floor
    /// load in progress, and explicit floor recovery reported ready.
    /// </summary>
    bool RecoveryBaselineReady(RecoveryBaseline baseline)
    {
        return sessionStarted && RecoveryNamespaceMatches(baseline)
            && (hosting || (mySlot > 0 && sinceLastRx <= 2f
                && !clientRecoveryRequired
                && !clientHostResumeRequired && !pendingStartSeen
                && followLoadTimer < 0f && clientLoadingFloor == null
                && ExplicitFloorRecoveryReady()));
    }
    /// <summary>
    /// Leaves a Locked barrier untouched. A floor outside 1..TrapOwnerFamily, or an invalid
    /// session, suspends the barrier unless it is already in a failure stage, so a failure is not
    /// hidden behind waiting-floor. The barrier is rebound whenever its baseline no longer matches
    /// the current namespace. In Discovering, the baseline gets the ledger commit sequence and the
    /// host seed as its revision and hash, then it is staged, installed and published in one tick.
    /// In Verifying it is evaluated.
    /// </summary>
    void TickRecoveryBarrier()
    {
        if (recoveryReadiness.Stage == RecoveryStage.Locked) return;
        WireSessionKey key = new WireSessionKey(wireSessionId, sessionEpoch);
        int floor = IsClient ? myFloor : hostFloorCounter;
        if (!sessionStarted || !key.IsValid || floor <= 0 || floor > TrapOwnerFamily)
        {
            if (!RecoveryStage.IsFailure(recoveryReadiness.Stage))
                recoveryReadiness.Suspend("waiting-floor");
            return;
        }
        if (!RecoveryNamespaceMatches(recoveryReadiness.Current)
            || recoveryReadiness.LastReason == "suspended:waiting-floor")
            BeginRecoveryBarrier("tick-namespace", (ushort)floor);
        if (recoveryReadiness.Stage == RecoveryStage.Discovering)
        {
            RecoveryBaseline staged = recoveryReadiness.Current;
            // Both casts keep only the low 32 bits of their source values.
            staged.InventoryRevision = (uint)incomeLedger.CommitSeq;
            staged.ContentHash = (uint)hostSeed;
            recoveryReadiness.BeginStaging(staged);
            if (recoveryReadiness.BeginInstalling())
                recoveryReadiness.TryPublish(staged);
        }
        if (recoveryReadiness.Stage == RecoveryStage.Verifying)
            recoveryReadiness.Evaluate();
    }
    /// <summary>
    /// The attempted flag is set before installing, so hooks that throw are not retried on every
    /// session start. Each installer is isolated, so one failing does not block the other.
    /// </summary>
    void EnsureHostDeathHooks()
    {
        if (hostDeathHooksAttempted) return;
        hostDeathHooksAttempted = true;
        var harmony = new Harmony(PluginGuid);
        try { InstallDemonWallDeathCapture(harmony); }
        catch (Exception e) { LogBoth("DemonWall death hooks failed: " + e); }
        try { InstallEnemySpawnPositionHooks(harmony); }
        catch (Exception e) { LogBoth("Enemy spawn position hooks failed: " + e.Message); }
    }
    /// <summary>
    /// Ends any host checkpoint and chest carries from the previous run before assigning new
    /// identities. A native restart reuses the lobby seat reservation mask and leaves the game mode
    /// and shortcut fields alone. A normal start forces NORMAL mode and next level index 1.
    /// </summary>
    void StartSession(bool nativeRestart = false)
    {
        EndHostCheckpoint();
        ClearHostChestCarries();
        byte sessionMembers = nativeRestart
            ? LobbySeatReservationMask()
            : lobbyMembers;
        GameManager gmStart = GameManager.Instance;
        int seed = 0;
        // A missing or throwing game manager leaves the seed at 0, which the next line replaces
        // with a tick-count value.
        try { if (gmStart != null) seed = gmStart.CurrentRunSeed; } catch { }
        if (seed == 0) seed = (int)((uint)Environment.TickCount & 0x7fffffff);
        // Clears the sign bit if the game supplied a negative run seed.
        if (seed <= 0) seed &= 0x7fffffff;
        hostSeed = seed;
        // The epoch comes from the tick count. It is bumped by one if it equals the previous
        // epoch, so a restart within the same tick still changes it, and 0 is never used.
        uint durableEpoch = unchecked((uint)Environment.TickCount);
        sessionEpoch = durableEpoch == sessionEpoch
            ? unchecked(durableEpoch + 1u)
            : durableEpoch;
        if (sessionEpoch == 0u) sessionEpoch = 1u;
        EnsureWireSession();
        runId = Guid.NewGuid();
        runBranchId = Guid.Empty;
        // Binds the barrier to floor 1 with the new runId and branch before the run state is
        // reset, then ticks it once right away.
        BeginRecoveryBarrier("session-start", 1);
        TickRecoveryBarrier();
        ResetParticipantRun();
        ResetCombatSession();
        ResetFloorDescriptors();
        lobbyLoadMembers = sessionMembers;
        // A lobby load group of fewer than two members is treated as none.
        if (FoyerLobbyRules.Count(lobbyLoadMembers) < 2) lobbyLoadMembers = 0;
        lobbyLoadDeadline = Time.unscaledTime + 120f;
        lobbyLoadStartedAt = Time.unscaledTime;
        hostFloorCounter = 0;
        EnsureHostDeathHooks();
        sessionStarted = true;
        myFloor = 0;
        ResetHeartStorageSession();
        ResetIncomeState();
        // Only a non-client installs a zero income baseline here.
        if (!IsClient)
            InstallLocalIncomeBaseline(0UL, 0L);
        if (gmStart != null && !nativeRestart)
        {
            gmStart.CurrentGameMode = GameManager.GameMode.NORMAL;
            gmStart.LastShortcutFloorLoaded = 0;
            gmStart.IsLoadingFirstShortcutFloor = false;
            gmStart.SetNextLevelIndex(1);
        }
        LogBoth("Session START. hostSeed=" + hostSeed + " - requesting first floor...");
        // The first floor uses the seed derived for floor 1, while hostSeed keeps the base value
        // that later floors derive from.
        int s0 = DerivedSeed(hostSeed, 1);
        try { if (gmStart != null) gmStart.InitializeForRunWithSeed(s0); }
        catch (Exception e) { LogBoth("Seed init failed: " + e.Message); }
        // TickSession loads the first floor 2 seconds later. A native restart or a frozen foyer
        // rush sets -1, which disables that automatic load.
        startLoadTimer = nativeRestart || foyerRushFrozen ? -1f : 2f;
    }
    /// <summary>
    /// Rate-limits a floor identity log line. A new floor number or dungeon instance always logs
    /// and resets the line budget. On the same identity, it logs only when the layout hash changed,
    /// at most 8 lines, and checks at most every 2 seconds unless the room count changes.
    /// </summary>
    void LogFloorFingerprint()
    {
        if (!sessionStarted) return;
        GameManager gm = GameManager.Instance;
        if (gm == null || gm.IsLoadingLevel || gm.Dungeon == null
            || gm.Dungeon.data == null || gm.Dungeon.data.rooms == null
            || gm.Dungeon.data.rooms.Count == 0) return;
        int floor = IsClient ? myFloor : hostFloorCounter;
        if (floor <= 0) return;
        DungeonData d = gm.Dungeon.data;
        int dungeonId = gm.Dungeon.GetInstanceID();
        bool identityChanged = floor != floorFingerprintLogged
                               || dungeonId != floorFingerprintDungeonId;
        float now = Time.realtimeSinceStartup;
        // Example: same floor and dungeon, same room count, and less than 2 seconds since the last
        // check returns before hashing. A changed room count forces a check at once.
        if (!identityChanged
            && (floorFingerprintLines >= 8
                || (d.rooms.Count == floorFingerprintRoomCount
                    && now < nextFloorFingerprintCheck)))
            return;
        floorFingerprintRoomCount = d.rooms.Count;
        nextFloorFingerprintCheck = now + 2f;
        long ledgerBegin = 0;
        // When allocation profiling is enabled, the layout hash call is measured as tick section
        // 43.
        long ledgerMark = tickSectionAllocEnabled
            ? TickSectionBegin(out ledgerBegin)
            : 0L;
        uint layoutHash = CheckpointLayoutHash();
        if (tickSectionAllocEnabled)
            TickSectionEnd(43, ledgerMark, ledgerBegin);
        if (identityChanged)
        {
            floorFingerprintDungeonId = dungeonId;
            floorFingerprintLogged = floor;
            floorFingerprintLines = 0;
        }
        else if (layoutHash == floorFingerprintLastHash)
        {
            // An unchanged hash on the same identity uses no line from the budget.
            return;
        }
        floorFingerprintLastHash = layoutHash;
        floorFingerprintLines++;
        int index = 0;
        try
        {
            // The next level index is read by reflection, and any failure leaves it at 0 in the
            // log.
            FieldInfo nextIndex = AccessTools.Field(typeof(GameManager), "nextLevelIndex");
            if (nextIndex != null) index = (int)nextIndex.GetValue(gm);
        }
        catch (Exception) { }
        LogBoth("FLOOR-FINGERPRINT end="
            + (IsClient ? "client" : "host")
            + " floor=" + floor
            + " scene=" + (currentFloorDescriptor == null
                ? "?"
                : currentFloorDescriptor.scene)
            + " seed=" + (currentFloorDescriptor == null
                ? 0
                : currentFloorDescriptor.seed)
            + " index=" + index
            + " foyer=" + (gm.IsFoyer ? 1 : 0)
            + " loading=" + (IsClient
                ? (clientLoadingFloor != null ? 1 : 0)
                : (hostFloorLoading ? 1 : 0))
            + " rooms=" + gm.Dungeon.data.rooms.Count
            + " layout=" + layoutHash.ToString("X8"));
    }
    /// <summary>
    /// Diagnostics, authority broadcasts and explicit floor handling run first. A client that holds
    /// a floor descriptor returns before the timer-driven loads, so those loads only run on the
    /// host or on a client without a descriptor.
    /// </summary>
    void TickSession(float dt)
    {
        LogFloorFingerprint();
        TickGenerationDiag();
        TickGenAuthorityBroadcast();
        if (cfgDebugForceTurbo != null && cfgDebugForceTurbo.Value)
        {
            // With the debug option on, turbo mode is forced back on each tick if the game turned
            // it off, and each reapplication is counted.
            try { GameStatsManager gsmTub = GameStatsManager.Instance; if (gsmTub != null && !gsmTub.isTurboMode) { gsmTub.isTurboMode = true; turboForceApplied++; } }
            catch (Exception) { }
        }
        TickExplicitFloor(dt);
        if (IsClient && currentFloorDescriptor != null) return;
        if (startLoadTimer >= 0f)
        {
            // Clamping at 0 keeps the timer parked at zero until a player exists and no level is
            // loading, and the load then fires on that first eligible tick.
            startLoadTimer = Mathf.Max(0f, startLoadTimer - dt);
            GameManager gm = GameManager.Instance;
            if (startLoadTimer <= 0f && gm != null && gm.PrimaryPlayer != null && !gm.IsLoadingLevel)
            {
                startLoadTimer = -1f;
                try { gm.LoadNextLevel(); } catch (Exception e) { LogCritical("Start load failed: " + e); }
            }
        }
        if (followLoadTimer >= 0f)
        {
            followLoadTimer = Mathf.Max(0f, followLoadTimer - dt);
            GameManager gm = GameManager.Instance;
            if (followLoadTimer <= 0f && gm != null && gm.PrimaryPlayer != null && !gm.IsLoadingLevel)
            {
                followLoadTimer = -1f;
                // followingHostLoad is true only during the LoadNextLevel call, and finally clears
                // it even if the call throws.
                followingHostLoad = true;
                try { gm.LoadNextLevel(); }
                catch (Exception e) { LogCritical("Follow load failed: " + e); }
                finally { followingHostLoad = false; }
            }
        }
        // Once both timers are idle, a foyer start seen from the host is acted on: the cached
        // session seed is applied and a follow load is scheduled 1.5 seconds later.
        if (pendingStartSeen && HasManualPeer && startLoadTimer < 0f && followLoadTimer < 0f)
        {
            GameManager gm = GameManager.Instance;
            if (gm != null && gm.PrimaryPlayer != null && !gm.IsLoadingLevel)
            {
                pendingStartSeen = false;
                lastFollowedFloor = myFloor;
                LogBoth("Entering foyer detected - joining floor " + myFloor
                    + " (seed " + sessionSeedCache + ")");
                InitializeSeed(sessionSeedCache);
                followLoadTimer = 1.5f;
            }
        }
    }
    /// <summary>
    /// Only on a client, marks the slot-0 remote player as having no position and sets its packet
    /// time 99 seconds in the past. The invalidation is logged with the last pose sequence, or 0 if
    /// none was seen.
    /// </summary>
    void InvalidateRemoteFloorPosition()
    {
        Peer floorPeer;
        if (IsClient && remotePlayers.TryGetValue(0, out floorPeer))
        {
            floorPeer.hasPos = false;
            floorPeer.lastPacketTime = -99f;
            LogPoseAvailability(floorPeer, false, "invalidate-floor",
                floorPeer.poseGate.Watermark.HasPoseSeq
                    ? floorPeer.poseGate.Watermark.PoseSeq
                    : 0u);
        }
    }
    // Entity interpolation: never pull BACK toward prev, short tween, capped extrapolation.
    static Vector3 InterpEntity(Vector3 prev, Vector3 net, float lastPacketTime, float interval)
    {
        float elapsed = Time.unscaledTime - lastPacketTime;
        // overshoot measures how far past one interval the last packet is, in interval units.
        // Example with interval 0.1: elapsed 0.08 gives -0.2 and keeps prev. Elapsed 0.15 gives
        // 0.5 and lands halfway to net. Elapsed 0.25 gives 1.5, so extra is min(0.05, 0.25) = 0.05
        // and the result is net plus half of (net - prev).
        float overshoot = (elapsed - interval) / interval;
        if (overshoot <= 0f) return prev;
        if (overshoot < 1f) return Vector3.LerpUnclamped(prev, net, overshoot);
        Vector3 velocity = (net - prev) / interval;
        // Extrapolation starts at zero when elapsed reaches two intervals, so the path is
        // continuous with the end of the lerp, and it never runs more than 0.25 seconds past net.
        float extra = Mathf.Min(elapsed - 2f * interval, 0.25f);
        return net + velocity * extra;
    }
    /// <summary>
    /// Uses the sampled history position when at least two samples exist and sampling succeeds.
    /// Otherwise it uses the prev/net tween. Z always comes from net.
    /// </summary>
    static Vector3 InterpEntityHistory(PositionSampleHistory history, Vector3 prev,
                                       Vector3 net, float lastPacketTime, float interval)
    {
        if (history == null || history.Count < 2) return InterpEntity(prev, net, lastPacketTime, interval);
        float x, y, vx, vy;
        return history.TrySample(Time.unscaledTime, out x, out y, out vx, out vy)
            ? new Vector3(x, y, net.z) : InterpEntity(prev, net, lastPacketTime, interval);
    }
    /// <summary>
    /// Enemies sample their history by the age since the last position arrived, but only with three
    /// or more samples. Otherwise they fall back to the timestamp-based history sample and then to
    /// the tween.
    /// </summary>
    static Vector3 InterpEnemyHistory(EnemyState state, float interval)
    {
        float x, y, vx, vy;
        if (state.history != null && state.history.Count >= 3
            && state.history.TrySampleFromAge(
                Time.unscaledTime - state.positionReceivedAt, out x, out y, out vx, out vy))
            return new Vector3(x, y, state.net.z);
        return InterpEntityHistory(state.history, state.prev, state.net,
                                   state.positionReceivedAt, interval);
    }
    // ============================ FLIP DIAGNOSTIC ============================ No visual changes: only a log line when the local player's sprite FlipX changes.
    void TickFlipMonitor()
    {
        try
        {
            GameManager gm = GameManager.Instance;
            // Forgetting the last flip when there is no player means the first flip of the next
            // player is always treated as a change.
            if (gm == null || gm.PrimaryPlayer == null) { lastLocalFlip = null; return; }
            tk2dBaseSprite s = gm.PrimaryPlayer.sprite;
            if (s == null) return;
            // The stored flip updates whether or not verbose logging is on, so turning logging on
            // later does not report a backlog of changes.
            if (lastLocalFlip == null || lastLocalFlip.Value != s.FlipX)
            {
                lastLocalFlip = s.FlipX;
                if (verboseLogs) LogBoth("LOCAL flip-> " + s.FlipX + " sprLocalPos=" + s.transform.localPosition.ToString("F3") + " rootPos=" + gm.PrimaryPlayer.transform.position.ToString("F3"));
            }
        }
        catch (Exception) { }
    }
    /// <summary>
    /// Sorts every tracked enemy into one of several outcomes. Retired companions are removed. An
    /// enemy with no actor is removed, publishing an erased dissolve descriptor or its finalized
    /// descriptor if either exists. A dead enemy is removed with a finalized or newly assembled
    /// descriptor and still gets one last snapshot. An enemy whose actor or object is gone is
    /// pruned and buried. Any other enemy is snapshotted if it is in scope. Death packets go out
    /// before the snapshot chunks, and removal packets after them.
    /// </summary>
    void BroadcastEnemySnap()
    {
        if (!TransportReady || enemyStates.Count == 0) return;
        scratchRemoveIds.Clear();
        List<int> removeIds = scratchRemoveIds;
        scratchAliveEnemies.Clear();
        List<KeyValuePair<int, EnemyState>> alive = scratchAliveEnemies;
        scratchBossDeathIds.Clear();
        List<int> bossDeathIds = scratchBossDeathIds;
        scratchDisplacerImageIds.Clear();
        scratchPrunedDeadIds.Clear();
        scratchDeaths.Clear();
        List<EnemyDeathDescriptor> deaths = scratchDeaths;
        // Scope viewports are collected only after session start, and 0 is passed otherwise.
        int scopeViewports = sessionStarted
            ? CollectEnemyScopeViewports()
            : 0;
        foreach (KeyValuePair<int, EnemyState> kv in enemyStates)
        {
            if (TryRetireCompanionEnemy(kv.Key, kv.Value))
            {
                removeIds.Add(kv.Key);
                continue;
            }
            AIActor a = kv.Value.actor;
            if (a == null)
            {
                ErasedEnemy erased;
                if (erasedEntities.TryGetValue(kv.Key, out erased))
                {
                    erasedEntities.Remove(kv.Key);
                    deathPolicyEraseHits++;
                    deathPolicyNoActor++;
                    deathPublishesErased++;
                    // Erased enemies carry no angle or cause (255 and Unknown). Flag bit 8 marks a
                    // displacer image.
                    deaths.Add(new EnemyDeathDescriptor
                    {
                        id = kv.Key,
                        angle = 255,
                        cause = (byte)DeathCause.Unknown,
                        category = 0,
                        flags = erased.displacerImage ? (byte)8 : (byte)0,
                        corpsePolicy = 0,
                        causeFlags = 0,
                        variant = (byte)DeathVariant.Dissolve
                    });
                    deathVariantDissolve++;
                }
                else if (finalizedHostDeaths.TryGetValue(kv.Key, out FinalizedHostDeath finalized))
                {
                    finalizedHostDeaths.Remove(kv.Key);
                    deaths.Add(finalized.descriptor);
                    if (finalized.manual) bossDeathIds.Add(kv.Key);
                    finalizedDeathPublishes++;
                }
                // The descriptor flag is checked only when the last descriptor added belongs to
                // this id.
                if (kv.Value.displacerImage || (deaths.Count > 0 && deaths[deaths.Count - 1].id == kv.Key
                    && (deaths[deaths.Count - 1].flags & 8) != 0))
                    scratchDisplacerImageIds.Add(kv.Key);
                removeIds.Add(kv.Key);
                continue;
            }
            bool healthDead = false;
            // Any exception while reading health is treated as death, so the enemy is removed
            // instead of kept in a broken state.
            try
            {
                HealthHaver hh = a.healthHaver;
                healthDead = hh != null && hh.IsDead;
                // Live enemies with a health bar are tracked as boss candidates once per id.
                if (!healthDead && hh != null && hh.HasHealthBar
                    && !hostBossCandidates.ContainsKey(kv.Key))
                    TrackHostBossState(kv.Key, kv.Value);
            }
            catch { healthDead = true; }
            if (healthDead)
            {
                if (finalizedHostDeaths.TryGetValue(kv.Key, out FinalizedHostDeath finalized))
                {
                    finalizedHostDeaths.Remove(kv.Key);
                    removeIds.Add(kv.Key);
                    deaths.Add(finalized.descriptor);
                    if (finalized.manual) bossDeathIds.Add(kv.Key);
                    finalizedDeathPublishes++;
                }
                else
                {
                    bool bossBarEncounter;
                    EnemyDeathDescriptor assembled = AssembleHostDeath(kv.Key, kv.Value, a,
                        out bossBarEncounter);
                    removeIds.Add(kv.Key);
                    if (bossBarEncounter) bossDeathIds.Add(kv.Key);
                    deaths.Add(assembled);
                }
                if (IsDisplacerImage(kv.Value, a)) scratchDisplacerImageIds.Add(kv.Key);
                // Reading the position probes the transform; if that throws, the dead enemy is
                // left out of the final snapshot. Otherwise its last-sent time is pushed far into
                // the past before it joins alive.
                try
                {
                    Vector3 _dp = a.transform.position;
                    kv.Value.hostSnapSentAt = -100f;
                    alive.Add(kv);
                }
                catch (Exception) { }
            }
            else if ((kv.Value == null)
                     || kv.Value.actor == null
                     || kv.Value.actor.gameObject == null)
                scratchPrunedDeadIds.Add(kv.Key);
            else if (ShouldSyncEnemy(kv.Value, scopeViewports))
                alive.Add(kv);
        }
        // Prune dead Unity replicas and bury their ids.
        for (int i = 0; i < scratchPrunedDeadIds.Count; i++)
        {
            int id = scratchPrunedDeadIds[i];
            EnemyState dead;
            if (enemyStates.TryGetValue(id, out dead) && dead != null
                && dead.displacerImage) scratchDisplacerImageIds.Add(id);
            if (enemyStates.Remove(id)) hostDeadReplicaPruned++;
            // Skips ids already queued, so a pruned enemy appears only once in the removal
            // packets.
            if (!removeIds.Contains(id)) removeIds.Add(id);
            BuryEnemyId(id);
        }
        if (scratchPrunedDeadIds.Count > 0) scratchPrunedDeadIds.Clear();
        // The guid is recorded before the state is removed, because removal discards it. Pruned
        // ids are already gone from enemyStates, so no guid is recorded for them here.
        for (int r = 0; r < removeIds.Count; r++)
        {
            EnemyState dead;
            if (enemyStates.TryGetValue(removeIds[r], out dead)
                && dead != null && !string.IsNullOrEmpty(dead.guid))
                RememberDeadEnemyGuid(removeIds[r], dead.guid);
            enemyStates.Remove(removeIds[r]);
            hostEnemyChildAnimCandidates.Remove(removeIds[r]);
            RemoveHostBossCandidate(removeIds[r]);
        }
        // Deaths are split into packets of at most 82, each with its own stream sequence. Example:
        // 200 deaths give packets of 82, 82 and 36.
        const int MaxDescriptorsPerPacket = 82;
        for (int offset = 0; offset < deaths.Count; offset += MaxDescriptorsPerPacket)
        {
            int count = Math.Min(MaxDescriptorsPerPacket, deaths.Count - offset);
            uint seq = NextDeathStreamSeq();
            byte[] deathData = BuildEnemyDeathPacket(deaths, offset, count, seq);
            BroadcastWorldPacket(deathData);
            deathDescriptorsSent += count;
            if (deathData != null)
            {
                // Only the 24 newest death packets are kept, and the oldest is dropped first.
                recentDeathDescriptors.Add(new PendingDeathResend
                {
                    packet = deathData,
                    at = Time.unscaledTime,
                    remaining = 1,
                    seq = seq
                });
                if (recentDeathDescriptors.Count > 24)
                    recentDeathDescriptors.RemoveAt(0);
            }
        }
        lastActiveEnemySnapCount = alive.Count;
        scratchChangedEnemies.Clear();
        SampleAndFilterEnemySnapshots(alive, scratchChangedEnemies);
        // Each chunk size comes from the packer, and start moves forward by exactly that many.
        for (int start = 0; start < scratchChangedEnemies.Count;)
        {
            int count = PackEnemySnapshotChunkCount(scratchChangedEnemies, start);
            BroadcastEnemySnapshotChunk(scratchChangedEnemies, start, count);
            start += count;
        }
        // Removal packets carry at most 255 ids each. Each packet is queued for six resends
        // starting half a second later, and kept in the recent list for replay. Both lists hold 24
        // entries, with the oldest dropped.
        for (int off = 0; off < removeIds.Count; off += 255)
        {
            int cnt = Math.Min(255, removeIds.Count - off);
            byte[] rem = BuildEnemyRemovalPacket(removeIds, off, cnt,
                                                 bossDeathIds, scratchDisplacerImageIds);
            BroadcastWorldPacket(rem);
            pendingEnemyRemovals.Add(new PendingDeathResend
            {
                packet = rem,
                at = Time.unscaledTime + 0.5f,
                remaining = 6
            });
            if (pendingEnemyRemovals.Count > 24)
                pendingEnemyRemovals.RemoveAt(0);
            recentEnemyRemovals.Add(new PendingDeathResend
            {
                packet = rem,
                at = Time.unscaledTime,
                remaining = 0
            });
            if (recentEnemyRemovals.Count > 24)
                recentEnemyRemovals.RemoveAt(0);
        }
        // Child poses are broadcast at most every 100 ms.
        if (Time.unscaledTime >= enemyChildPoseTimer)
        {
            enemyChildPoseTimer = Time.unscaledTime + 0.100f;
            BroadcastEnemyChildPose(alive);
        }
    }
    /// <summary>
    /// Skips 0 when the counter wraps, so a valid batch sequence is never 0.
    /// </summary>
    uint NextEnemySnapSeq() { enemySnapBatchSeq++; if (enemySnapBatchSeq == 0) enemySnapBatchSeq = 1; return enemySnapBatchSeq; }
    /// <summary>
    /// Counts only peers with a slot whose lastRx is below 8. The result is congested if the Steam
    /// sockets transport reports any counted peer as congested. A rise in total datagram loss marks
    /// backpressure now. A drop, such as when a peer leaves, only lowers the baseline. Example:
    /// loss going from 10 to 12 records the current time, while going from 12 to 9 just sets the
    /// baseline to 9. The final interval is chosen from the last active snapshot count, the current
    /// time, the last backpressure time and the congestion flag.
    /// </summary>
    float SelectCurrentEnemySnapInterval()
    {
        float now = Time.unscaledTime;
        bool congested = false;
        uint lossTotal = 0u;
        SteamSocketsTransport stateTransport = activeTransport
            as SteamSocketsTransport;
        foreach (KeyValuePair<PeerHandle, Peer> item in peers)
        {
            Peer peer = item.Value;
            if (peer == null || peer.assignedSlot <= 0
                || peer.lastRx >= 8f) continue;
            if (stateTransport != null && stateTransport.IsPeerCongested(item.Key))
                congested = true;
            if (peer.hasDatagramBaseline)
                lossTotal += DatagramLossOf(peer);
        }
        if (lossTotal > lastObservedDatagramLoss)
        {
            lastObservedDatagramLoss = lossTotal;
            lastStateBackpressureAt = now;
        }
        else if (lossTotal < lastObservedDatagramLoss)
            lastObservedDatagramLoss = lossTotal;
        return EnemySnapRatePolicy.SelectInterval(lastActiveEnemySnapCount, now,
            lastStateBackpressureAt, congested);
    }
}
}
