/*
 * Produces the plugin's diagnostic log output and handles its Unity shutdown. It also installs
 * Harmony patches that track when moving hazards pause at path nodes. LogDiagnosticSnapshot folds
 * counters from nearly every subsystem into one log line. NotePeerTrace keeps a small per-peer
 * ring of recent datagrams, and DumpLinkLedger replays that ring together with transport counters
 * when a link expires. OnApplicationQuit sets applicationQuitting before it shuts down the
 * recovery writer, so a later OnDestroy does not shut it down a second time. The path-node patches
 * share movingHazardNodeWaits: a redirected Invoke adds an entry and the departure prefix removes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : global::BepInEx.BaseUnityPlugin
{
    /// <summary>
    /// Builds the whole snapshot in one StringBuilder and emits it through a single LogBoth call,
    /// so one line holds one consistent moment. Each section is a short tag followed by counters or
    /// by text from a Describe helper. Changing a tag changes what any tool reading these logs must
    /// match.
    /// </summary>
    private void LogDiagnosticSnapshot()
    {
        GameManager gameManager = null;
        // Any exception from reading the instance is swallowed so the snapshot is still logged. A
        // null manager then selects the fallback text further down: -1 for the game type, "-" for
        // the stat, "menu" for the scene and "absent" for the local position.
        try
        {
            gameManager = GameManager.Instance;
        }
        catch { }
        var sb = new StringBuilder();
        sb.Append("[diag] tag=" + (tag.Length > 0 ? tag : "-"));
        sb.Append(", link=" + link);
        sb.Append(", listen=" + boundPort);
        sb.Append(", hosting=" + hosting);
        sb.Append(", mySlot=" + mySlot);
        sb.Append(", peers=" + peers.Count);
        sb.Append(", remotes=" + remotePlayers.Count + ", ghosts=" + ghosts.Count);

        // Adds one bracketed group per remote slot with its character, last position if known,
        // pose watermark counters, origin binding, playout timing and hitbox offset.
        foreach (var kv in remotePlayers)
        {
            var peer = kv.Value;
            sb.Append(" [s" + kv.Key + " char=" + peer.charIdentity);
            if (peer.hasPos)
            {
                sb.Append(" " + peer.lastPos.ToString("F1"));
            }
            sb.Append(" seq=");
            // Shows "-" until the pose gate has accepted at least one pose sequence number.
            sb.Append(peer.poseGate.Watermark.HasPoseSeq ? peer.poseGate.Watermark.PoseSeq.ToString() : "-");
            sb.Append(" rx=" + poseRxBySlot[kv.Key] + " rev=" + peer.poseGate.Watermark.Revisions + " dup=" + peer.poseGate.Watermark.DuplicateRejects + " stale=" + peer.poseGate.Watermark.StaleRejects + " nsRej=" + peer.poseGate.Watermark.NamespaceRejects + " disc=" + peer.poseGate.Watermark.Discontinuities + " rst=" + peer.poseGate.Watermark.Resets + " lastReject=" + (peer.poseGate.Watermark.LastRejectReason.Length > 0 ? peer.poseGate.Watermark.LastRejectReason : "-"));
            // The origin binding is printed only when it is nonzero.
            if (peer.originBinding != 0u)
            {
                sb.Append(" ob=" + peer.originBinding);
            }
            if (peer.playoutClock.Started)
            {
                // Playout delay and lateness are printed in whole milliseconds. For example, a
                // delay of 0.0834 s rounds to 83.
                sb.Append(" po=" + Mathf.RoundToInt(peer.playoutClock.Delay * 1000f) + "/" + Mathf.RoundToInt(peer.playoutClock.Lateness * 1000f));
            }
            PlayerVitals vitals;
            if (playerVitals.TryGetValue(kv.Key, out vitals))
            {
                sb.Append(" off=" + vitals.hitboxOffset.ToString("F2"));
            }
            sb.Append("]");
        }

        sb.Append(", staleSeq=" + stalePlayerStateRejects);
        sb.Append(", playout=" + playoutInterpolatedFrames + "/" + playoutExtrapolatedFrames + "/" + playoutLegacyFrames + " heldInOutage=" + enemyReplicasHeldInOutage);
        sb.Append(", bodyHidden=" + bodyHiddenSamples + "/invuln:" + bodyHiddenInvulnSamples);

        // Tallies enemy replica states. Null entries are skipped and are not counted in "rep". An
        // entry counts as "recent" if its last pose arrived under 1 s ago in unscaled time.
        // "maxPoses" is the largest pose count among the entries.
        int withPose = 0;
        int having = 0;
        long maxPoses = 0;
        float now = Time.unscaledTime;
        foreach (var entry in enemyStates)
        {
            if (entry.Value == null)
            {
                continue;
            }

            having++;
            if (now - entry.Value.lastPoseAt < 1f)
            {
                withPose++;
            }
            if (entry.Value.poses > maxPoses)
            {
                maxPoses = entry.Value.poses;
            }
        }
        sb.Append(", p32=stale:" + staleReplicaRequests + "/discard:" + enemyReplicasDiscarded + "/rmArr:" + enemyRemoveArrivals + "/rmSend:" + enemyRemovalResendsSent + "/fb:" + replicaDiscardFallbacks + "/rep:" + having + "/recent:" + withPose + "/maxPoses:" + maxPoses + "/hostPruned:" + hostDeadReplicaPruned);
        sb.Append(", " + DescribeBossRx());
        sb.Append(", r2=envRej:" + envelopeRejects + "/sess:" + envelopeSessionRejects + "/floor:" + envelopeFloorRejects + "/orig:" + envelopeOriginRejects + "/wire:" + wireSessionRejects
            + " barePose:" + barePoseRejects + "/goRs:" + envSessionGoopOpRejects + "/goRf:" + envFloorGoopOpRejects
            + " dupSample:" + duplicatePlayerSamples + " poseOrig:" + poseOriginRejects + " poseSess:" + poseSessionRejects + " nsReset:" + poseNamespaceResets + " poseTx=" + poseTx + " heartbeatAttempts=" + heartbeatAttempts + " poseGate=" + poseGate + " sendAccumulator=" + sendAccumulator.ToString("0.000", CultureInfo.InvariantCulture) + " sendTargets=" + sendTargets.Count + " sameRev=" + sameRevAccepted + " poseDrop=" + DescribePoseDrops() + " envPoseIn:" + envelopedPosePacketsIn + "/out:" + envelopedPosePacketsOut);
        sb.Append(", r3=" + DescribeIncomeState());
        sb.Append(", hh=recv" + hostHitRequestsReceived
            + ":none" + hostHitNoSuchEnemy + ":floor" + hostHitWrongFloor
            + ":gone" + hostHitActorGone + ":dead" + hostHitEnemyDead
            + ":noCol" + hostHitNoCollider + ":unk" + hostHitUnexplained
            + ":nosess" + pendingEnemyHitsDroppedNoSession);
        sb.Append(", is=host" + instantSlowHostApplied
            + ":client" + instantSlowClientApplied + ":relay" + instantSlowRelayed
            + ":dup" + instantSlowDuplicates + ":bad" + instantSlowInvalid
            + ":exp" + instantSlowRejectedClient + ":pend" + pendingInstantSlow.Count);
        // The detail of the last unexplained host hit is appended only once at least one such hit
        // has happened.
        if (hostHitUnexplained > 0)
        {
            sb.Append(" hhLast[" + hostHitUnexplainedLast + "]");
        }
        sb.Append(" dedx=sent" + deathDescriptorsSent + ":shrd" + shardBurstsCaptured + ":ns" + worldPacketsDroppedNoSession + ":res" + deathDescriptorResendsSent
            + ":edr" + envDeathEpochRejectsEver + ":app" + deathDescriptorsApplied
            + ":miss" + deathDescriptorMisses + ":lgc" + deathLegacyPlays
            + ":dir" + deathDirectionalPlays + ":ang" + deathAnglePlays + ":fbk" + deathFacingPlays + ":fbp" + deathLastFallbackPath
            + ":frz" + deathVariantFreezePlays + ":sht" + deathVariantShatterPlays + ":qsh" + deathVariantQuickShatterPlays
            + ":pend" + pendingDeathDescriptors.Count + ":tomb" + deathDescriptorsTombstoned + ":ddrop" + deathDescriptorsDropped
            + ":grace" + corpseGraceOpened + "/" + corpseGraceResolved + "/" + corpseGraceExpired
            + ":fin" + finalizedDeathCaptures + "/" + finalizedDeathPublishes + ":disc" + enemyReplicasDiscarded + ":res" + deathDescriptorResendsSent
            + " " + DescribeDeathStream());
        sb.Append(", card=" + cardRefreshDiag);
        sb.Append(", wipe=" + coopWipeReleases + "[" + coopDeathVerdict + "]");
        sb.Append(", dsum=" + deathSummaryReport + " open=" + deathSummaryOpenReport + " seen=" + deathSummaryPagesSeenMax + "/" + deathSummaryPagesSeen + " sw=" + deathSummarySwitches + " rb=" + deathSummaryRebuilds + " slots=" + deathSummarySlots);
        sb.Append(" rs=pkt" + runStatsPacketsReceived + ":after" + runStatsPacketsAfterFinal + ":hwp" + hwpStatsEntered + ":disp" + runStatsDispatchReached);
        sb.Append(" app=try" + statsApplyAttempts + ":stale" + statsApplyStale + ":ok" + statsIdentitiesApplied + " last[" + statsApplyLast + "]");
        sb.Append(" st=bc" + statsBroadcasts + ":chg" + statsChangedRecordsLast + "/" + statsChangedRecordsMax + ":sent" + statsRecordsSent);
        sb.Append(" post=calls" + damagePostfixCalls + ":nost" + damagePostfixNoState + ":zero" + damagePostfixZeroApplied + " last[" + damagePostfixLastSeen + "]");
        sb.Append(" attr[" + hostAttributionLast + " tot=" + hostAttributionTotal.ToString("0.##", CultureInfo.InvariantCulture) + "]");
        sb.Append(", r3c=" + DescribeIncomeCounters());
        sb.Append(", g=" + DescribeGoopCounters());
        sb.Append(", cells=" + DescribeGoopCellDigest());
        sb.Append(", " + DescribeEnemyStatus());
        sb.Append(", " + DescribeEnemyHealth());
        sb.Append(", " + DescribeEnemyChildAnim());
        sb.Append(", " + DescribeHelicopterDeath());
        sb.Append(", pkc=" + DescribePickupCounters());
        sb.Append(", pdRet=" + pedestalRetireRoomMissing);
        sb.Append(", env=" + DescribeEnvironmentIndex());
        sb.Append(", " + DescribeReplicaPresentation());
        sb.Append(", " + DescribeRemoteGuns());
        sb.Append(", " + DescribePresentation());
        sb.Append(", " + DescribeThrowPath());
        sb.Append(", costume=swaps" + costumeSwaps + ":miss" + costumeMissing);
        sb.Append(", snap=tx" + snapChunksSent + ":rx" + snapRxCount + ":inv" + snapInvalidCount + ":unf" + snapUndefinedFlagCount + ":read" + snapReadFromSocket);
        sb.Append(", maps=es" + enemyStates.Count + ":pp" + pendingEnemyPoses.Count + ":ps" + pendingEnemySpawns.Count + ":rp" + remoteProjectiles.Count + ":pk" + netPickupsById.Count + ":ts" + teammateShots.Count + ":ms" + missingEnemyIds.Count);
        // Counts pending projectiles older than 1.5 s as "stuck", and among those, the ones that
        // got a packet within the last 0.75 s as "alive". For example, a projectile received at
        // 10.0 is stuck at 12.0 (age 2.0), and it is alive if its last packet came at 11.5 (0.5 s
        // ago).
        int moving = 0;
        int recent = 0;
        float unscaled = Time.unscaledTime;
        foreach (var kv in pendingProjectiles)
        {
            NetworkProjectile projectile = kv.Value;
            if (projectile == null)
            {
                continue;
            }

            // Projectiles 1.5 s old or younger are skipped and do not count toward either tally.
            float pendingAge = unscaled - projectile.receivedAt;
            if (pendingAge <= 1.5f)
            {
                continue;
            }

            moving++;
            if (unscaled - projectile.lastPacket <= 0.75f)
            {
                recent++;
            }
        }
        // The flags print as 1 or 0. The "cg" triplet shows the work governor's granted, deferred
        // and quota figures for creation, each queried with the argument 1.
        sb.Append(", t282=down" + (localDowned ? 1 : 0) + ":pst" + (pendingStartSeen ? 1 : 0) + ":pend" + pendingProjectiles.Count + ":prep" + preparedProjectiles.Count + ":stuck" + moving + ":alive" + recent
            + ":cg" + workGovernor.CreateGranted(1) + "/" + workGovernor.CreateDeferredItems(1) + "/" + workGovernor.CreateQuotaFor(1));
        sb.Append(", shots=tx" + playerShotFramesSent + "/" + playerShotEndsSent + ":rx" + playerShotSnapshotsReceived + ":obj" + teammateShotsCreated + ":end" + teammateShotsEnded + ":cs" + remoteCasingsSpawned + ":nrdy" + playerShotNotReady + ":unr" + playerShotUnresolved + ":tiled" + playerShotTiledCaptured + ":nospr" + playerShotNoSprite + ":own" + playerShotForeignOwner + ":beam" + playerShotBeamSkipped + ":rxpf" + playerShotNoPrefab + ":rxsv" + playerShotNoVisual + ":rply" + playerShotReplayFramesSent + ":frj" + shotFrameRejected + ":latch" + shotEndedLatchDrops + ":cap" + shotCapacityDrops + ":hdr" + shotHeaderRejected + ":seq" + shotStaleSequenceDrops + ":desc" + shotDescriptionDrops);
        float speed = Projectile.EnemyBulletSpeedMultiplier;
        // Reports the enemy bullet speed inputs. The coop projectile-speed and health multipliers
        // are read from the manager only when the game type is COOP_2_PLAYER; otherwise the
        // literal "1" is printed.
        sb.Append(", ebs=" + speed.ToString("0.###") + ":turbo" + (GameManager.IsTurboMode ? 1 : 0) + ":type" + (gameManager != null ? (int)gameManager.CurrentGameType : -1) + ":stat" + PlayerStats.GetTotalEnemyProjectileSpeedMultiplier().ToString("0.###") + ":coop" + (gameManager != null && gameManager.CurrentGameType == GameManager.GameType.COOP_2_PLAYER ? gameManager.COOP_ENEMY_PROJECTILE_SPEED_MULTIPLIER.ToString("0.###") : "1") + ":health" + (gameManager != null && gameManager.CurrentGameType == GameManager.GameType.COOP_2_PLAYER ? gameManager.COOP_ENEMY_HEALTH_MULTIPLIER.ToString("0.###") : "1") + ":sec" + ((gameManager != null && gameManager.SecondaryPlayer != null) ? 1 : 0) + ":p1" + ((gameManager != null && gameManager.PrimaryPlayer != null) ? gameManager.PrimaryPlayer.stats.GetStatValue((PlayerStats.StatType)23).ToString("0.###") : "-"));
        sb.Append(", curse=" + DescribeCurseAuthority());
        sb.Append(", mimic=" + DescribeMimicAuthority());
        sb.Append(", mag=" + DescribeMagnificence());
        sb.Append(", jam=" + DescribeJammed());
        sb.Append(", lotj=" + DescribeLordOfTheJammed());
        sb.Append(", " + DescribeShrines());
        sb.Append(", " + DescribeHeartStorage());
        sb.Append(", " + DescribeMapTeleport());
        sb.Append(", recalc=" + statRecalcObserved + "/" + statRecalcPushes);
        sb.Append(", replicas=anim" + replicaAnimatorLookups + ":reinit" + replicaReinitializes + ":animOn" + replicaAnimatorEnabled + ":nudge" + replicaFrameNudges + ":resync" + replicaBodyResyncs + ":fauOff" + replicaForceUpdateCleared);
        sb.Append(", send=try" + sendAttempts + ":err" + sendErrors + ":notConn" + sendNotConnected + ":wouldBlk" + sendWouldBlock + ":notAttempted" + sendNotAttempted + ":badPkt" + sendInvalidPackets + ":drop" + sendDropped + ":unknown" + sendUnknownOpcodes + ":bcast" + broadcastPeerSends + "/skip" + broadcastPeerSkips + ":untolDrop" + untoleratedDrops + "/esc" + untoleratedDropEscalations + ":bulkPaused" + sendBulkPaused + ":ckptPass" + checkpointSenderPasses + "/sup" + checkpointSenderPassSuppressed);
        sb.Append(", leave=seat" + peerSeatsReleased + ":blk" + nativeLeaveSendsBlocked + ":ign" + nativeLeaveIgnoredPackets);
        // Shows "loading" or "ready" from the manager's loading flag, and "menu" when no manager
        // could be read.
        sb.Append(", scene=" + (gameManager != null ? (gameManager.IsLoadingLevel ? "loading" : "ready") : "menu"));
        // Prints the last recorded local position and the offset from the player's transform to
        // the hitbox center. The offset is "-" without a rigidbody, and the whole field is
        // "absent" without a primary player.
        sb.Append(", local=" + (gameManager != null && gameManager.PrimaryPlayer != null ? "(" + lastLocalPos.x.ToString("F1") + "," + lastLocalPos.y.ToString("F1") + ") off=" + (gameManager.PrimaryPlayer.specRigidbody != null ? (gameManager.PrimaryPlayer.specRigidbody.GetUnitCenter(ColliderType.HitBox) - (Vector2)gameManager.PrimaryPlayer.transform.position).ToString("F2") : "-") : "absent"));
        // Every transport counter falls back to 0 when no UDP transport exists, so this section
        // still prints while hosting has not started.
        sb.Append(", tp=phys" + (udpTransport != null ? udpTransport.PhysicalReceives : 0L) + ":defer" + (udpTransport != null ? udpTransport.DeferredDrains : 0L) + ":refused" + (udpTransport != null ? udpTransport.ReceivesRefusedClosed : 0L) + ":rset" + (udpTransport != null ? udpTransport.ReceivesConnectionReset : 0L) + ":sent" + (udpTransport != null ? udpTransport.SendsSent : 0L) + ":sfail" + (udpTransport != null ? udpTransport.SendsFailed : 0L) + ":notup" + packetsOutDroppedNoTransport);
        sb.Append(", rx=" + packetsIn + "(" + positionPacketsIn + " pos), tx=" + packetsOut);
        sb.Append(", lost=" + DescribeDatagramLoss());
        sb.Append(", hbNoCount=" + heartbeatCountAbsent);
        LogBoth(sb.ToString());
    }

    /// <summary>
    /// Latch the last 8 datagram packets per peer in the fixed ring of the Peer class, allocation-free.
    /// </summary>
    private static void NotePeerTrace(Peer peer, byte type, byte channel, bool tx)
    {
        // A null peer has no ring, so the call does nothing.
        if (peer == null)
        {
            return;
        }

        // The write count picks the slot modulo 8, so the ninth and later writes overwrite the
        // oldest entry. For example, traceWrites 9 writes slot 1. The count advances only after
        // the slot is filled.
        int slot = peer.traceWrites % 8;
        peer.trace[slot].at = Time.unscaledTime;
        peer.trace[slot].type = type;
        peer.trace[slot].channel = channel;
        peer.trace[slot].tx = tx;
        peer.traceWrites++;
    }

    /// <summary>
    /// Maps a raw channel byte to a readable label; any value outside the four known channels
    /// prints "?".
    /// </summary>
    private static string ChannelLabel(byte channel)
    {
        switch ((ChannelId)channel)
        {
            case ChannelId.Control: return "control";
            case ChannelId.State: return "state";
            case ChannelId.Event: return "event";
            case ChannelId.Bulk: return "bulk";
            default: return "?";
        }
    }

    /// <summary>
    /// Writes the ring oldest-first as comma-separated entries. A null peer or an empty ring writes
    /// just "-".
    /// </summary>
    private void AppendPeerTrace(StringBuilder sb, Peer peer)
    {
        if (peer == null || peer.traceWrites == 0)
        {
            sb.Append("-");
            return;
        }

        // Starts at the oldest surviving entry. For example, with 11 writes, count is 8 and first
        // is 3, so slots 3 through 7 then 0 through 2 are read.
        int count = peer.traceWrites < 8 ? peer.traceWrites : 8;
        int first = peer.traceWrites - count;
        float now = Time.unscaledTime;
        for (int i = 0; i < count; i++)
        {
            LinkTraceEntry entry = peer.trace[(first + i) % 8];
            if (i > 0)
            {
                sb.Append(',');
            }
            // The timestamp is printed relative to now, so it is negative. An entry at 4.95 s read
            // at 5.0 s prints "@-50ms".
            sb.Append(entry.tx ? "tx" : "rx").Append("0x").Append(entry.type.ToString("X2"))
              .Append('/').Append(ChannelLabel(entry.channel)).Append('@')
              .Append(((entry.at - now) * 1000f).ToString("0")).Append("ms");
        }
    }

    /// <summary>
    /// Appends one peer's link figures. A negative rttMs prints "-", a negative lastTxAt prints
    /// "never", and the peer's own sent count prints "-" until a datagram baseline exists.
    /// </summary>
    private void AppendPeerLink(StringBuilder sb, PeerHandle handle, Peer peer, float now)
    {
        sb.Append("peer=").Append(handle);
        sb.Append(" slot=").Append(peer.assignedSlot);
        sb.Append(" rxMs=").Append((peer.lastRx * 1000f).ToString("0"));
        sb.Append(" rtt=").Append(peer.rttMs < 0f ? "-" : peer.rttMs.ToString("0"));
        sb.Append(" txMs=").Append(peer.lastTxAt < 0f ? "never" : ((now - peer.lastTxAt) * 1000f).ToString("0"));
        sb.Append(" sent=").Append(peer.datagramsSentTo);
        sb.Append(" dec=").Append(peer.peerDatagramsDecoded);
        sb.Append(" self=").Append(peer.hasDatagramBaseline ? peer.peerDatagramsSent.ToString() : "-");
    }

    /// <summary>
    /// Reuses the peerLinkText field, cleared by setting Length to zero, and separates peers with "
    /// | ". Returns "-" when there are no peers.
    /// </summary>
    private string DescribePeerLinks()
    {
        if (peers.Count == 0)
        {
            return "-";
        }
        peerLinkText.Length = 0;
        float now = Time.unscaledTime;
        bool first = true;
        foreach (KeyValuePair<PeerHandle, Peer> entry in peers)
        {
            if (!first)
            {
                peerLinkText.Append(" | ");
            }
            first = false;
            AppendPeerLink(peerLinkText, entry.Key, entry.Value, now);
        }
        return first ? "-" : peerLinkText.ToString();
    }

    /// <summary>
    /// Logs four LINK-EXPIRED lines: the header with timing and the expiring peer, the local
    /// transport and send counters, the peer's datagram trace, and the ledger of all peers. It then
    /// flushes the file log. With a null peer the header omits the peer fields and the trace prints
    /// "-".
    /// </summary>
    private void DumpLinkLedger(Peer expiring, string reason)
    {
        float now = Time.unscaledTime;
        StringBuilder sb = new StringBuilder(640);
        sb.Append("LINK-EXPIRED reason=").Append(reason)
          .Append(" tag=").Append(tag.Length > 0 ? tag : "-")
          .Append(" link=").Append(link)
          .Append(" nowMs=").Append((now * 1000f).ToString("0"))
          .Append(" frame=").Append(Time.frameCount)
          .Append(" dtMs=").Append((Time.unscaledDeltaTime * 1000f).ToString("0.0"))
          .Append(" sinceLastRxMs=").Append((sinceLastRx * 1000f).ToString("0"));
        if (expiring != null)
        {
            sb.Append(' ');
            AppendPeerLink(sb, expiring.handle, expiring, now);
        }
        LogBoth(sb.ToString());
        // Clears the same builder for the next line instead of allocating a new one.
        sb.Length = 0;
        sb.Append("LINK-EXPIRED   local phys=").Append(udpTransport != null ? udpTransport.PhysicalReceives : 0)
          .Append(" refused=").Append(udpTransport != null ? udpTransport.ReceivesRefusedClosed : 0)
          .Append(" rset=").Append(udpTransport != null ? udpTransport.ReceivesConnectionReset : 0)
          .Append(" deferred=").Append(udpTransport != null ? udpTransport.DeferredDrains : 0)
          .Append(" sendTry=").Append(sendAttempts)
          .Append(" sendErr=").Append(sendErrors)
          .Append(" sendNotConn=").Append(sendNotConnected)
          .Append(" sendWouldBlk=").Append(sendWouldBlock)
          .Append(" sendNotAttempted=").Append(sendNotAttempted)
          .Append(" sendBadPkt=").Append(sendInvalidPackets)
          .Append(" sendDrop=").Append(sendDropped)
          .Append(" sendUnknown=").Append(sendUnknownOpcodes)
          .Append(" sendBulkPaused=").Append(sendBulkPaused)
          .Append(" untolDrop=").Append(untoleratedDrops)
          .Append(" untolEsc=").Append(untoleratedDropEscalations)
          .Append(" ckptPass=").Append(checkpointSenderPasses)
          .Append(" ckptPassSuppressed=").Append(checkpointSenderPassSuppressed)
          .Append(" recvFatal=").Append(receiveFatal)
          .Append(" recvRejected=").Append(receiveRejected)
          .Append(" recvPhys=").Append(receivePhys)
          .Append(" recvStaged=").Append(receiveStaged)
          .Append(" recvStagedFrames=").Append(receiveStagedFrames)
          .Append(" broadcastSkip=").Append(broadcastPeerSkips)
          .Append(" notransport=").Append(packetsOutDroppedNoTransport)
          .Append(" pending=").Append(UsesUdpTransport && udpTransport != null ? udpTransport.PendingBytes : 0)
          .Append(" srcMismatch=").Append(srcMismatch)
          .Append(" pumpOverflow=").Append(pumpOverflow)
          .Append(" pumpHardStop=").Append(pumpHardStop)
          .Append(" kernelPeak=").Append(profileQueueDepthMax)
          .Append(" deferredPeak=").Append(pumpLeftoverPeak)
          .Append(" peers=").Append(peers.Count);
        LogBoth(sb.ToString());
        sb.Length = 0;
        sb.Append("LINK-EXPIRED   trace ");
        AppendPeerTrace(sb, expiring);
        LogBoth(sb.ToString());
        LogBoth("LINK-EXPIRED   ledger " + DescribePeerLinks());
        FlushFileLog();
    }
    /// <summary>
    /// Flushes the file log both before and after the shutdown steps, so lines logged by those
    /// steps are also written. A failed allocation-recorder flush is logged instead of thrown.
    /// </summary>
    void OnApplicationQuit()
    {
        FlushFileLog();
        // Set before the recovery writer is shut down; OnDestroy checks it and skips a second
        // shutdown.
        applicationQuitting = true;
        ShutdownRecoveryWriter();
        try { AllocRecorderFlush("quit"); } catch (Exception exception) { LogBoth("alloc recorder flush failed: " + exception.Message); }
        FlushFileLog();
    }

    /// <summary>
    /// Detaches the plugin's event handlers, closes conversations and sessions, clears replicated
    /// objects and caches, disposes the transport, and writes the final packet counts to the file
    /// log and the BepInEx log.
    /// </summary>
    void OnDestroy()
    {
        Application.onBeforeRender -= AllocBeforeRenderProbe;
        ClearDeferredDatagrams();
        FlushFileLog();
        // Shuts down the recovery writer only when OnApplicationQuit has not already done it.
        if (!applicationQuitting)
        {
            ShutdownRecoveryWriter();
        }
        OwnedAudioEmitter.DestroyPools(playerImpactEmitters, kickableKickAudioEmitters);
        SceneManager.sceneLoaded -= RecoveryChallengeSceneLoaded;
        try { AllocRecorderFlush("destroy"); } catch (Exception exception) { LogBoth("alloc recorder flush failed: " + exception.Message); }
        Application.logMessageReceived -= CaptureNativeFloorError;
        CloseCrestConversation(crestConversation);
        // Both ticks are called with true.
        TickNpcResponses(true);
        TickNpcConversationLocks(true);
        ClearGoopBaselineSender();
        // Exceptions from the Steam teardown are swallowed, so the remaining cleanup still runs.
        try
        {
            SteamSessionTeardown("plugin-destroy");
            UninstallSteamBridge();
        }
        catch { }
        DisposeFoyerLobbyUi();
        ClearSettlementIconCache();
        ClearNativeNetworkMenu();
        ClearGhosts();
        ClearEnemies();
        ClearShadowPlayers();
        stateCoalescer.Clear();
        DrawSmoothing.ClearAll();
        // Errors while disposing the transport are swallowed, and the field is cleared either way
        // so nothing later uses a disposed transport.
        try
        {
            if (udpTransport != null)
            {
                udpTransport.Dispose();
            }
        }
        catch { }
        udpTransport = null;
        DumpFrameSeries();
        // The final counts go to the file log as it closes, then to the BepInEx log, which stays
        // usable afterwards.
        CloseFileLog(string.Concat(new object[] { "transport closed. rx=", packetsIn, ", tx=", packetsOut }));
        Log.LogInfo(string.Concat(new object[] { "UDP transport closed. rx=", packetsIn, ", tx=", packetsOut }));
    }
    /// <summary>
    /// Patches PhysicsEngine.LateUpdate and PathMover.PathTargetReached with transpilers, and
    /// PathMover.PathToNextNode and PathMover.OnDestroy with prefixes. Targets and handlers are
    /// looked up by string name, so renaming either side breaks the lookup.
    /// </summary>
    private static void InstallMovingHazardPhysics(HarmonyLib.Harmony harmony)
    {
        var transform = new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin), "MovingHazardPhysicsTranspiler");
        harmony.Patch(
            HarmonyLib.AccessTools.Method(typeof(PhysicsEngine), "LateUpdate"),
            transpiler: transform);
        harmony.Patch(
            HarmonyLib.AccessTools.Method(typeof(PathMover), "PathTargetReached"),
            transpiler: new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin), "MovingHazardNodeWaitTranspiler"));
        harmony.Patch(
            HarmonyLib.AccessTools.Method(typeof(PathMover), "PathToNextNode"),
            prefix: new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin), "MovingHazardPathDeparturePrefix"));
        harmony.Patch(
            HarmonyLib.AccessTools.Method(typeof(PathMover), "OnDestroy"),
            prefix: new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin), "MovingHazardPathDestroyedPrefix"));
    }

    /// <summary>
    /// Swaps every call whose operand is MonoBehaviour.Invoke(string, float) for a static call to
    /// MovingHazardNodeInvoke. The stack already holds the mover, the method name and the delay in
    /// that order, which matches the static method's parameters. The copy keeps the original's
    /// labels and exception blocks. The opcode becomes Call because a static method cannot be
    /// called with callvirt.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction>
        MovingHazardNodeWaitTranspiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        MethodInfo invoke = HarmonyLib.AccessTools.Method(
            typeof(MonoBehaviour), "Invoke", new Type[] { typeof(string), typeof(float) });
        MethodInfo capture = HarmonyLib.AccessTools.Method(
            typeof(EtgMultiplayerPlugin), "MovingHazardNodeInvoke");
        foreach (HarmonyLib.CodeInstruction original in instructions)
        {
            HarmonyLib.CodeInstruction instruction = original;
            if (object.Equals(instruction.operand, invoke))
            {
                instruction = new HarmonyLib.CodeInstruction(original);
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = capture;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Records a wait for the mover, then performs the same Invoke the original code made, so the
    /// path timing is unchanged. Each wait gets the next sequence number and a deadline in scaled
    /// game time. For example, Time.time 20 with delay 1.5 gives deadline 21.5. A later wait for
    /// the same mover replaces the earlier entry. When there is no plugin instance, only the Invoke
    /// runs.
    /// </summary>
    private static void MovingHazardNodeInvoke(PathMover mover, string method, float delay)
    {
        if (Instance != null)
        {
            Instance.movingHazardNodeWaits[mover] = new MovingHazardNodeWait
            {
                sequence = ++Instance.movingHazardNodeWaitSequence,
                deadline = Time.time + delay
            };
        }
        mover.Invoke(method, delay);
    }

    /// <summary>
    /// Removes the mover's wait entry when it leaves for its next node, so an entry exists only
    /// while the mover is paused at a node.
    /// </summary>
    private static void MovingHazardPathDeparturePrefix(PathMover __instance)
    {
        if (Instance != null)
        {
            Instance.movingHazardNodeWaits.Remove(__instance);
        }
    }
}
}
