/*
 * Runs the coin claim and income protocol on both sides of a session. On the host, a client's
 * claim packet passes through HandleCoinClaim, which validates it, replays any stored answer for a
 * repeated claim id, and checks the claimant's floor, pose and distance. An admitted claim then
 * ends in one of three ways: a meta acknowledgement, a personal coin return, or a team income
 * commit through incomeLedger. Every answer goes through RecordAndSendClaimAnswer so it is stored
 * under its claim id. Team grants are applied locally, broadcast, and tracked per peer in
 * pendingIncomeCommits until HandleCoinGrantAck retires them. On a client, HandleCoinResult
 * settles the matching entry in clientClaims and HandleCoinGrant feeds ApplyIncomeCommit;
 * worldCoins, coinTerminals and incomeLedger are the shared state throughout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Coin collection and run-wallet packet handling.
    /// </summary>
    public sealed partial class EtgMultiplayerPlugin
    {
        // =====================================================================
        // Coin claim handling
        // =====================================================================

        private void HandleCoinClaim(byte[] packet, Peer connection)
        {
            // AcceptCoinPacket takes the packet by ref and may hand back a different array, so the
            // length and field checks below run on what it returns rather than on the raw input.
            if (!hosting || !AcceptCoinPacket(ref packet, connection, false))
            {
                return;
            }
            // After acceptance a claim is exactly 22 bytes: a 6-byte header, the requested coin id
            // at 6, the claim id at 10, and the claimer's x and y floats at 14 and 18.
            if (!hosting || packet.Length != 22 || connection == null)
            {
                return;
            }
            uint requestedCoin = BitConverter.ToUInt32(packet, 6);
            uint claimId = BitConverter.ToUInt32(packet, 10);
            Vector2 claimerPos = new Vector2(BitConverter.ToSingle(packet, 14), BitConverter.ToSingle(packet, 18));
            // The claim id must carry a non-zero counter and the sender's own slot in 1..3, as
            // decoded by CoinClaimIdNamespace, and the reported position must be finite. A claim
            // that fails any of these is dropped with no answer, so nothing is recorded for it.
            if (claimId == 0u
                || connection.assignedSlot < 1
                || connection.assignedSlot > 3
                || CoinClaimIdNamespace.SlotOf(claimId) != connection.assignedSlot
                || CoinClaimIdNamespace.CounterOf(claimId) == 0u
                || !IsFinite(claimerPos.x)
                || !IsFinite(claimerPos.y))
            {
                return;
            }
            // The claim is validated against the run that produced it.
            if (currentEnvelopeBinding != connection.originBinding)
            {
                return;
            }
            // This runs before the stored-claim lookup and before any answer is recorded below, so
            // both happen after the slot has been bound to this connection's incarnation.
            coinClaims.BindIncarnation((byte)connection.assignedSlot, connection.incarnationId);
            // A recovered claim is answered from the stored result exactly. Crediting again would split one
            // coin into two different amounts on the two sides.
            CoinClaimResult storedClaim;
            if (coinClaims.TryGet(claimId, out storedClaim))
            {
                SendWorldPacket(BuildCoinResult(storedClaim), connection.handle);
                // A coin absent from the registry because this claim earned it must still be announced.
                if (storedClaim.Outcome == 1
                    && storedClaim.CommitSeq == 0ul
                    && coinTerminals.IsTerminal(storedClaim.CoinId))
                {
                    HostAnnounceCoinRemoval(storedClaim.CoinId);
                }
                coinClaimDuplicatesAnswered++;
                if (ShouldLogCoinClaim())
                {
                    LogBoth("Coin claim " + claimId + " duplicate answered: stored coin=" + storedClaim.CoinId + " outcome="
                        + CoinClaimOutcome.Name(storedClaim.Outcome) + " requested coin=" + requestedCoin + " slot=" + connection.assignedSlot);
                }
                return;
            }
            // Only claims seen for the first time reach this counter; replays were counted above
            // as duplicates.
            coinClaimsReceived++;
            WorldCoin coin;
            int slot = connection.assignedSlot;
            bool found = worldCoins.TryGetValue(requestedCoin, out coin);
            byte claimedTerminalState;
            uint claimedTerminalRevision;
            // A coin that ended some other way is a Gone, not a pose refusal.
            bool claimedTerminal = coinTerminals.TryGet(requestedCoin, out claimedTerminalState, out claimedTerminalRevision)
                && claimedTerminalState != 1;
            // Gone covers two cases: a coin that ended other than by state 1, and an id that was
            // once issued but is no longer registered. For example, with nextCoinId 50, a request
            // for coin 12 that is absent from worldCoins is gone, while a request for coin 60 is
            // not, and leads to the plain refusal 2.
            bool claimedGone = claimedTerminal || (!found && requestedCoin != 0u && requestedCoin < nextCoinId);
            // Only a registered, non-terminal coin can be collected. When this is false, coin may
            // be null, and the first test of the refusal condition below short-circuits before
            // coin.floor is read.
            bool claimedAttachedPickup = found
                && !claimedTerminal
                && slot >= 1
                && slot <= 3;
            // coinPos is the registry position, or the claimer's own position when the coin is
            // unknown, which makes every distance test pass trivially in that case. livePos
            // prefers the pickup's current transform whenever that position is finite.
            Vector2 coinPos = found ? coin.position : claimerPos;
            Vector2 livePos = coinPos;
            if (found && coin.pickup != null)
            {
                Vector2 pickupPos = coin.pickup.transform.position;
                if (IsFinite(pickupPos.x) && IsFinite(pickupPos.y))
                {
                    livePos = pickupPos;
                }
            }
            Vector2 truthPos = claimerPos;
            // When the coin is unknown this falls back to the host's floor; the value only feeds
            // the refusal log in that case.
            int truthFloor = coin != null ? coin.floor : myFloor;
            float poseAge = -1f;
            // The host prefers its own last pose for the claimant over the position written in the
            // packet. poseAge records how stale that pose is, and -1 means no pose was used.
            if (claimedAttachedPickup && remotePlayers.TryGetValue(slot, out var claimant) && claimant.hasPos)
            {
                truthPos = claimant.lastPos;
                truthFloor = claimant.floor;
                poseAge = Time.unscaledTime - claimant.poseUpdatedAt;
                // A stale pose that already agrees with the claim must not lengthen the live distance call
                // below.
                if (poseAge > 0.35f
                    && IsFinite(claimerPos.x)
                    && IsFinite(claimerPos.y)
                    && (claimerPos - livePos).sqrMagnitude <= 16f)
                {
                    truthPos = claimerPos;
                    coinClaimStalePoseAccepts++;
                }
            }
            // A coin whose pickup carries a PickupMover is already moving toward someone, so the
            // distance test below is waived for it.
            bool coinMoverActive = found
                && coin.pickup != null
                && coin.pickup.GetComponent<PickupMover>() != null;
            // Passes if the truth position is within 4 units of either the live pickup or the
            // registry position. For example, truth (0,0) is 18 away squared from live (3,3),
            // which fails, but only 8 away from a registry point (2,2), so the claim is admitted.
            bool spatiallyAdmissible = (truthPos - livePos).sqrMagnitude <= 16f
                || (truthPos - coinPos).sqrMagnitude <= 16f
                || coinMoverActive;
            // A refusal follows for any of: a coin that is not collectable, a floor mismatch, a
            // non-meta coin that is too far away, or a downed claimant. Meta coins skip only the
            // distance rule.
            if (!claimedAttachedPickup || truthFloor != coin.floor || (!coin.isMeta && !spatiallyAdmissible)
                || IsCoopDown(slot))
            {
                coinCollectRejects++;
                if (coin != null) { coin.claimRejects++; }
                CoinClaimResult refusal = new CoinClaimResult();
                refusal.ClaimId = claimId;
                refusal.CoinId = requestedCoin;
                // Outcome mapping: terminal state 3 gives 6, any other terminal state gives 7,
                // gone gives 5, and everything else gives 2.
                refusal.Outcome = claimedTerminal
                    ? (claimedTerminalState == 3 ? (byte)6 : (byte)7)
                    : (claimedGone ? (byte)5 : (byte)2);
                refusal.ResultRevision = claimedTerminal ? claimedTerminalRevision : 0u;
                refusal.Amount = coin != null ? coin.amount : 0;
                // The refusal is recorded under the claim id, so a retransmission of the same
                // claim is answered from the stored result instead of being judged again.
                RecordAndSendClaimAnswer(refusal, connection.handle);
                if (ShouldLogCoinClaim())
                {
                    LogBoth("Coin claim rejected: coin=" + requestedCoin + " claim=" + claimId + " slot=" + slot + " gone=" + (claimedGone ? 1 : 0)
                        + " distance=" + Vector2.Distance(truthPos, livePos).ToString("F1")
                        + " live=" + livePos + " reg=" + coinPos + " poseAge=" + (poseAge < 0f ? "-" : poseAge.ToString("F2"))
                        + " attempts=" + (coin != null ? coin.claimRejects.ToString() : "-")
                        + " floor=" + truthFloor + "/" + (coin != null ? coin.floor : 0)
                        + " dHP=" + (GameManager.Instance != null && GameManager.Instance.PrimaryPlayer != null
                            ? Vector2.Distance(livePos, GameManager.Instance.PrimaryPlayer.CenterPosition).ToString("F1") : "-")
                        + " dHC=" + Vector2.Distance(livePos, claimerPos).ToString("F1")
                        + " shared=" + Vector2.Distance(livePos, coinPos).ToString("F1")
                        + " mover=" + (coin != null && coin.pickup != null && coin.pickup.GetComponent<PickupMover>() != null ? 1 : 0));
                }
                return;
            }
            // The accepted distance is measured from the truth position that passed the test, not
            // from the raw claimer position.
            RecordCoinClaimAccepted(requestedCoin, claimId, truthPos, livePos, poseAge, coin != null ? coin.claimRejects : -1);
            // This log is capped at 8 lines in total by coinClaimLateAccepts.
            if (coin.claimRejects > 0 && coinClaimLateAccepts < 8)
            {
                coinClaimLateAccepts++;
                LogBoth("Coin claim accepted after " + coin.claimRejects + " refusals: coin=" + requestedCoin + " claim=" + claimId
                    + " distance=" + Vector2.Distance(truthPos, livePos).ToString("F1") + " live=" + livePos + " reg=" + coinPos
                    + " poseAge=" + (poseAge < 0f ? "-" : poseAge.ToString("F2")));
            }
            // A meta coin never leaves the world for any player's claim.
            if (coin.isMeta)
            {
                // A meta coin is answered as collected but is not finished or removed, so it stays
                // in worldCoins and any other player can claim it as well.
                CoinClaimResult metaAnswer = new CoinClaimResult();
                metaAnswer.ClaimId = claimId;
                metaAnswer.CoinId = requestedCoin;
                metaAnswer.Outcome = 1;
                metaAnswer.ResultRevision = coin.revision;
                metaAnswer.Amount = 0;
                // A meta coin is not part of the income ledger.
                metaAnswer.CommitSeq = 0u;
                metaAnswer.CumulativeEarned = 0;
                metaAnswer.SourceEventId = coin.sourceEventId;
                metaAnswer.Ordinal = coin.ordinal;
                RecordAndSendClaimAnswer(metaAnswer, connection.handle);
                metaCoinClaimsServed++;
                LogBoth("Meta coin " + requestedCoin + " claim acknowledged for slot=" + slot
                    + " claim=" + claimId + " without global removal.");
                return;
            }
            // A personal coin returns to its owner.
            if (coin.personalOwnerSlot >= 0)
            {
                GrantPersonalCoinReturn(coin, (byte)slot, claimId, connection.handle);
                return;
            }
            GrantTeamIncome(coin, (byte)slot, claimId, connection.handle);
        }

        private void HandleCoinResult(byte[] packet)
        {
            if (!this.IsClient || !AcceptCoinPacket(ref packet, null, false))
            {
                return;
            }
            // A result is exactly 37 bytes, laid out as written by BuildCoinResult.
            if (!this.IsClient || packet.Length != 37)
            {
                return;
            }
            CoinClaimResult result = new CoinClaimResult();
            result.ClaimId = BitConverter.ToUInt32(packet, 6);
            result.CoinId = BitConverter.ToUInt32(packet, 10);
            result.Outcome = packet[14];
            result.ResultRevision = BitConverter.ToUInt32(packet, 15);
            result.Amount = BitConverter.ToUInt16(packet, 19);
            result.CommitSeq = BitConverter.ToUInt64(packet, 21);
            result.CumulativeEarned = BitConverter.ToInt64(packet, 29);
            CoinClaimTransaction transaction;
            // A result for a claim id this client is not tracking, whether never sent or already
            // settled, is ignored.
            if (!this.clientClaims.TryGetValue(result.ClaimId, out transaction))
            {
                return;
            }
            // When ApplyResult refuses the answer, the transaction is dropped and its claim
            // released only if it ended in state 5. Otherwise it stays in clientClaims to await a
            // matching answer.
            if (!transaction.ApplyResult(result))
            {
                if (transaction.State != 5)
                {
                    return;
                }
                this.clientClaims.Remove(result.ClaimId);
                ReleaseRejectedCoinClaim(transaction);
                coinClaimMismatched++;
                if (ShouldLogCoinClaim())
                {
                    LogBoth("Coin claim " + result.ClaimId + " answer mismatched (answer coin=" + result.CoinId + " txn coin=" + transaction.CoinId
                        + "): transaction terminated, not retried");
                }
                return;
            }
            // Once accepted, the transaction is removed whatever its state; states 3 and 6 also
            // give the locally held claim back.
            this.clientClaims.Remove(result.ClaimId);
            if (transaction.State == 3)
            {
                ReleaseRejectedCoinClaim(transaction);
            }
            if (transaction.State == 6)
            {
                ReleaseRejectedCoinClaim(transaction);
            }
            if (ShouldLogCoinClaim())
            {
                LogBoth("Coin claim " + result.ClaimId + " answered: coin=" + result.CoinId + " outcome="
                    + CoinClaimOutcome.Name(result.Outcome) + " commit=" + result.CommitSeq + " attempts=" + transaction.Attempts + " ("
                    + transaction.Describe() + ")");
            }
        }

        private byte[] BuildCoinResult(CoinClaimResult result)
        {
            // Layout: magic at 0, type 74 at 4, wire revision at 5, claim id at 6, coin id at 10,
            // outcome at 14, result revision at 15, amount at 19, commit sequence at 21,
            // cumulative earned at 29. SourceEventId and Ordinal are not written.
            byte[] array = new byte[37];
            Array.Copy(BitConverter.GetBytes(Magic), 0, array, 0, 4);
            array[4] = 74;
            array[5] = WireRevision;
            Array.Copy(BitConverter.GetBytes(result.ClaimId), 0, array, 6, 4);
            Array.Copy(BitConverter.GetBytes(result.CoinId), 0, array, 10, 4);
            array[14] = result.Outcome;
            Array.Copy(BitConverter.GetBytes(result.ResultRevision), 0, array, 15, 4);
            // The amount is clamped to 0..10000 before narrowing to ushort, so 12000 goes out as
            // 10000 and -5 goes out as 0.
            Array.Copy(BitConverter.GetBytes((ushort)Mathf.Clamp((int)result.Amount, 0, 10000)), 0, array, 19, 2);
            Array.Copy(BitConverter.GetBytes(result.CommitSeq), 0, array, 21, 8);
            Array.Copy(BitConverter.GetBytes(result.CumulativeEarned), 0, array, 29, 8);
            return StampCoinPacket(array, 0u);
        }

        private byte[] BuildClaimAnswer(uint claimId, uint coinId, byte outcome, uint revision, int amount, ulong commitSeq)
        {
            // CumulativeEarned, SourceEventId and Ordinal are left at their defaults in the result
            // built here.
            CoinClaimResult result = new CoinClaimResult();
            result.ClaimId = claimId;
            result.CoinId = coinId;
            result.Outcome = outcome;
            result.ResultRevision = revision;
            result.Amount = amount;
            result.CommitSeq = commitSeq;
            return BuildCoinResult(result);
        }

        #region income

        private void GrantTeamIncome(WorldCoin coin, byte collectorSlot, uint claimId, PeerHandle claimant)
        {
            // The rollover check runs before any terminal lookup, so the checks below see the coin
            // state that results from it.
            TryRolloverHostCoins();
            if (coin == null || coinTerminals.IsTerminal(coin.coinId))
            {
                // A claimId of 0 means there is no claimant to answer, so nothing is recorded or
                // sent. This terminal mapping differs from HandleCoinClaim's: state 4 gives 7,
                // state 3 gives 6, and any other state, including a null coin, gives 5.
                if (claimId != 0u)
                {
                    coinClaimTerminalRejects++;
                    byte terminalState;
                    uint terminalRevision;
                    if (coin != null)
                    {
                        coinTerminals.TryGet(coin.coinId, out terminalState, out terminalRevision);
                    }
                    else
                    {
                        terminalState = 0;
                        terminalRevision = 0u;
                    }
                    RecordAndSendClaimAnswer(new CoinClaimResult
                    {
                        ClaimId = claimId,
                        CoinId = coin != null ? coin.coinId : 0u,
                        Outcome = terminalState == 4
                            ? (byte)7
                            : terminalState == 3
                                ? (byte)6
                                : (byte)5,
                        ResultRevision = terminalRevision,
                        Amount = coin != null ? coin.amount : 0
                    }, claimant);
                }
                return;
            }
            // When the terminal table cannot take another entry, the method returns without
            // answering or recording. A later claim with the same id therefore misses the
            // stored-claim lookup and is evaluated again.
            if (!coinTerminals.CanMarkTerminal(coin.coinId))
            {
                coinTerminalCapacityHolds++;
                return;
            }
            CoinOrigin origin = new CoinOrigin(coin.sourceEventId, coin.ordinal);
            // The hash is computed over the commit that TryCommit is about to make. For example,
            // with CommitSeq 41, a total of 900 and a coin worth 5, it covers sequence 42 and
            // total 905.
            uint hash = CommitContentHash(IncomeBranch(), incomeLedger.CommitSeq + 1ul,
                incomeLedger.TotalCommitted + coin.amount, coin.coinId, coin.sourceEventId, coin.ordinal);
            IncomeCommit commit;
            if (!incomeLedger.TryCommit(coin.amount, coin.coinId, collectorSlot, origin, hash, out commit))
            {
                coinCollectRejects++;
                if (ShouldLogCoinClaim())
                {
                    LogBoth("Income commit refused: coin=" + coin.coinId + " origin=" + origin
                        + " dup=" + incomeLedger.DuplicateSourceEvents + " conflicts=" + incomeLedger.SourceConflicts
                        + " holds=" + incomeLedger.HistoryHolds);
                }
                IncomeCommit alreadyCommitted;
                // A refused commit whose origin, the source event and ordinal, already has a
                // commit is answered as 4 with that earlier commit's sequence and cumulative
                // total. Any other refusal is answered as 2.
                bool committedElsewhere = incomeLedger.TryGetSourceCommit(origin, out alreadyCommitted);
                if (claimId != 0u)
                {
                    RecordAndSendClaimAnswer(new CoinClaimResult
                    {
                        ClaimId = claimId,
                        CoinId = coin.coinId,
                        Outcome = committedElsewhere ? (byte)4 : (byte)2,
                        ResultRevision = coinTerminals.RevisionOf(coin.coinId),
                        Amount = coin.amount,
                        CommitSeq = committedElsewhere ? alreadyCommitted.CommitSeq : 0u,
                        CumulativeEarned = committedElsewhere ? alreadyCommitted.CumulativeEarned : 0L,
                        SourceEventId = coin.sourceEventId,
                        Ordinal = coin.ordinal
                    }, claimant);
                }
                // The coin is finished against the existing commit and its removal announced, so
                // it cannot be offered again.
                if (committedElsewhere)
                {
                    FinishCoin(coin, collectorSlot, alreadyCommitted.CommitSeq);
                    HostAnnounceCoinRemoval(coin.coinId);
                }
                return;
            }
            // FinishCoin has to run first because it advances coin.revision from the terminal
            // table. The commit and the grant packet then carry the revision that FinishCoin
            // installed.
            FinishCoin(coin, collectorSlot, commit.CommitSeq);
            commit.TerminalRevision = coin.revision;
            byte[] grant = BuildCoinGrant(commit, coin.amount);
            if (claimId != 0u)
            {
                RecordAndSendClaimAnswer(new CoinClaimResult
                {
                    ClaimId = claimId,
                    CoinId = coin.coinId,
                    Outcome = 1,
                    ResultRevision = coin.revision,
                    Amount = coin.amount,
                    CommitSeq = commit.CommitSeq,
                    CumulativeEarned = commit.CumulativeEarned,
                    SourceEventId = coin.sourceEventId,
                    Ordinal = coin.ordinal
                }, claimant);
            }
            // The order is: credit locally with hostSide true, which skips the client-side
            // terminal checks; broadcast the grant; then track per-peer deliveries until the peers
            // ack.
            ApplyIncomeCommit(commit, true);
            BroadcastRunPacket(grant);
            RegisterPendingIncomeCommit(commit, grant);
            LogBoth("Income commit " + commit.CommitSeq + ": +" + coin.amount + " (collector=slot" + collectorSlot
                + " claim=" + claimId + " cumulative=" + commit.CumulativeEarned + " origin=" + commit.Origin + ")");
        }
        #endregion

        #region personal coins

        private void GrantPersonalCoinReturn(WorldCoin coin, byte collectorSlot, uint claimId, PeerHandle claimant)
        {
            TryRolloverHostCoins();
            if (coin == null || coinTerminals.IsTerminal(coin.coinId))
            {
                if (claimId != 0u)
                {
                    coinClaimTerminalRejects++;
                    byte terminalState;
                    uint terminalRevision;
                    if (coin != null)
                    {
                        coinTerminals.TryGet(coin.coinId, out terminalState, out terminalRevision);
                    }
                    else
                    {
                        terminalState = 0;
                        terminalRevision = 0u;
                    }
                    RecordAndSendClaimAnswer(new CoinClaimResult
                    {
                        ClaimId = claimId,
                        CoinId = coin != null ? coin.coinId : 0u,
                        Outcome = terminalState == 4
                            ? (byte)7
                            : terminalState == 3
                                ? (byte)6
                                : (byte)5,
                        ResultRevision = terminalRevision,
                        Amount = coin != null ? coin.amount : 0
                    }, claimant);
                }
                return;
            }
            if (!coinTerminals.CanMarkTerminal(coin.coinId))
            {
                coinTerminalCapacityHolds++;
                return;
            }
            // A commit sequence of 0 marks a personal return as outside the income ledger.
            FinishCoin(coin, collectorSlot, 0u);
            if (claimId != 0u)
            {
                RecordAndSendClaimAnswer(new CoinClaimResult
                {
                    ClaimId = claimId,
                    CoinId = coin.coinId,
                    Outcome = 1,
                    ResultRevision = coin.revision,
                    Amount = coin.amount,
                    CommitSeq = 0u,
                    CumulativeEarned = 0,
                    SourceEventId = coin.sourceEventId,
                    Ordinal = coin.ordinal
                }, claimant);
            }
            HostAnnounceCoinRemoval(coin.coinId);
            int owner = coin.personalOwnerSlot;
            // The amount is clamped to 0..10000, the same limit the wire format uses, and a zero
            // amount credits no one.
            int amount = Mathf.Clamp(coin.amount, 0, 10000);
            // The host's own coins are credited directly. The pickup sound plays only when another
            // slot collected the coin, presumably because the host's own pickup already played
            // one.
            if (owner == 0)
            {
                PlayerController host = GameManager.HasInstance && GameManager.Instance != null
                    ? GameManager.Instance.PrimaryPlayer : null;
                if (host != null && host.carriedConsumables != null && amount > 0)
                {
                    host.carriedConsumables.Currency += amount;
                    personalCoinsReturned++;
                    if (collectorSlot != 0)
                    {
                        try { AkSoundEngine.PostEvent("Play_OBJ_coin_small_01", host.gameObject); } catch (Exception) {}
                    }
                }
            }
            else if (owner > 0 && amount > 0)
            {
                // If no peer holds the owner slot, nothing is sent or queued and the coin is still
                // removed.
                Peer peer = FindPeerBySlot(owner);
                if (peer != null)
                {
                    Guid branch = IncomeBranch();
                    // Type 1 is the credit and type 2 its ack. The pending entry is keyed by coin
                    // id, with the first retry 0.35 s out; an ack clears it only if the revision
                    // and incarnation match.
                    byte[] packet = PersonalCoinRules.BuildPacket(Magic, WireRevision, 1,
                        (byte)owner, collectorSlot, branch, coin.coinId, coin.revision, amount);
                    SendRunPacket(packet, peer.handle);
                    PendingPersonalCoinCredit pending = new PendingPersonalCoinCredit();
                    pending.branch = branch;
                    pending.coinId = coin.coinId;
                    pending.revision = coin.revision;
                    pending.ownerSlot = owner;
                    pending.amount = amount;
                    pending.incarnation = peer.incarnationId;
                    pending.packet = packet;
                    pending.nextRetryAt = Time.unscaledTime + 0.35f;
                    pending.attempts = 1;
                    pendingPersonalCoinCredits[coin.coinId] = pending;
                    personalCoinsReturned++;
                }
            }
            LogBoth("Personal coin " + coin.coinId + " returned: +" + amount + " to slot" + owner
                + " (collected by slot" + collectorSlot + ")");
        }

        private void HandleCoinPersonalCredit(byte[] packet, Peer connection)
        {
            if (!sessionStarted)
            {
                return;
            }
            byte type, owner, collector;
            Guid branch;
            uint coinId, revision;
            int amount;
            if (!PersonalCoinRules.TryRead(packet, WireRevision, out type, out owner, out collector,
                    out branch, out coinId, out revision, out amount))
            {
                return;
            }
            // A credit is scoped to the economy branch it was coined in. A different branch is the previous
            // run arriving late and must not buy coins in this one.
            Guid currentBranch = IncomeBranch();
            // An empty current branch refuses every credit, so none is applied before an economy
            // branch exists.
            if (currentBranch == Guid.Empty || !branch.Equals(currentBranch))
            {
                return;
            }
            if (type == 1)
            {
                // Only the client whose slot matches the owner in the packet applies a credit; all
                // others drop it silently.
                if (!IsClient || mySlot <= 0 || owner != mySlot)
                {
                    return;
                }
                PlayerController me = GameManager.HasInstance && GameManager.Instance != null
                    ? GameManager.Instance.PrimaryPlayer : null;
                if (me == null || me.carriedConsumables == null)
                {
                    return;
                }
                // The ack is sent for every packet, applied or re-sent. A lost ack would otherwise leave the
                // host retrying until its own limit, which is harmless but noisy; the dedup below is what
                // actually keeps it to one credit.
                byte[] ack = PersonalCoinRules.BuildPacket(Magic, WireRevision, 2,
                    owner, collector, currentBranch, coinId, revision, amount);
                SendRunPacket(ack, manualPeer);
                // TryClaimCredit decides whether the currency is added, so a repeated credit for
                // the same coin is acked again but credited at most once.
                if (personalCoinCreditDedup.TryClaimCredit(branch, currentBranch, mySlot, owner, coinId, amount))
                {
                    me.carriedConsumables.Currency += amount;
                    personalCoinsCreditsApplied++;
                    try { AkSoundEngine.PostEvent("Play_OBJ_coin_small_01", me.gameObject); } catch (Exception) {}
                    LogBoth("Personal coin credit applied: coin=" + coinId + " +" + amount + " (collected by slot" + collector + ")");
                }
                return;
            }
            if (type == 2)
            {
                // An ack counts only from the connection that holds the owner slot.
                if (!hosting || connection == null || connection.assignedSlot != owner)
                {
                    return;
                }
                PendingPersonalCoinCredit pending;
                // A stale ack, with an older revision or from an earlier incarnation of the peer,
                // leaves the pending entry in place.
                if (pendingPersonalCoinCredits.TryGetValue(coinId, out pending)
                    && pending.revision == revision && pending.incarnation.Equals(connection.incarnationId))
                {
                    pendingPersonalCoinCredits.Remove(coinId);
                }
            }
        }
        #endregion

        private void RecordCoinClaimAccepted(uint coinId, uint claimId, Vector2 claimerPos, Vector2 livePos, float poseAge, int refusals)
        {
            float distance = Vector2.Distance(claimerPos, livePos);
            // Besides the running count, last value and maximum, the method keeps a ring of recent
            // accepted distances. The index wraps at the array length, so with a length of 8 the
            // ninth sample overwrites slot 0.
            coinClaimAcceptCount++;
            coinClaimAcceptDistanceLast = distance;
            if (distance > coinClaimAcceptDistanceMax)
            {
                coinClaimAcceptDistanceMax = distance;
            }
            coinClaimAcceptDistances[coinClaimAcceptRing] = distance;
            coinClaimAcceptRing = (coinClaimAcceptRing + 1) % coinClaimAcceptDistances.Length;
            if (ShouldLogCoinClaim())
            {
                LogBoth("Coin claim accepted: coin=" + coinId + " claim=" + claimId + " distance=" + distance.ToString("F1")
                    + " live=" + livePos + " poseAge=" + (poseAge < 0f ? "-" : poseAge.ToString("F2"))
                    + " attempts=" + (refusals >= 0 ? refusals.ToString() : "-"));
            }
        }

        private void RecordAndSendClaimAnswer(CoinClaimResult result, PeerHandle claimant)
        {
            CoinClaimResult answer;
            bool duplicate;
            // If RecordOrAnswer reports a duplicate, the earlier stored answer is sent instead of
            // the new one, so both sides agree on a single result. A failure that is not a
            // duplicate is counted, but the new result is still sent.
            if (!coinClaims.RecordOrAnswer(result, out answer, out duplicate) && !duplicate)
            {
                coinClaimRejects++;
            }
            // An invalid handle, as with host-side collection, records the answer without sending
            // anything.
            if (claimant.IsValid)
            {
                SendWorldPacket(BuildCoinResult(duplicate ? answer : result), claimant);
            }
        }

        private void FinishCoin(WorldCoin coin, byte collectorSlot, ulong commitSeq)
        {
            // If the terminal mark fails, the coin is left fully as it was and still registered in
            // worldCoins.
            if (!coinTerminals.MarkTerminal(coin.coinId, 3, commitSeq))
            {
                return;
            }
            // The revision is taken from the terminal table after marking, so answers and grants
            // built afterward report the cut that was just made.
            coin.revision = coinTerminals.RevisionOf(coin.coinId);
            coin.phase = 3;
            coin.collectorSlot = collectorSlot;
            StartCoinFlight(coin.coinId, collectorSlot);
            worldCoins.Remove(coin.coinId);
        }
        #region host grant ledger

        private void ApplyIncomeCommit(IncomeCommit commit, bool hostSide)
        {
            Guid branch = IncomeBranch();
            if (commit.BranchId != branch)
            {
                // A host issues only its own branch. A foreign one is a packet from another run, or a bug.
                incomeStaleBranchRejects++;
                // Logging is throttled to the first three rejections and then every fiftieth.
                if (incomeStaleBranchRejects <= 3u || incomeStaleBranchRejects % 50u == 0u)
                {
                    LogBoth("Income commit " + commit.CommitSeq + " refused: branch " + WireSessionKey.ShortId(commit.BranchId)
                        + " != local " + WireSessionKey.ShortId(branch)
                        + " (wallet=" + WireSessionKey.ShortId(LocalWallet().BranchId) + ")");
                }
                return;
            }
            WalletApplication wallet = LocalWallet();
            bool applicationReady = IncomeApplicationReady(false);
            // A cut revision that does not advance the installed one is the same cut already applied
            // and is therefore not installed again.
            bool installsTerminalCut = !hostSide && commit.CoinId != 0u
                && commit.TerminalRevision > coinTerminals.CutRevision;
            if (!hostSide && commit.CoinId != 0u)
            {
                // A client grant for a coin must carry a non-zero terminal revision, and a new cut
                // must fit in the table. Otherwise the wallet is not touched and a fresh baseline
                // is requested instead.
                if (commit.TerminalRevision == 0u
                    || (installsTerminalCut
                        && !coinTerminals.CanInstallTerminal(commit.CoinId, 3,
                            commit.TerminalRevision)))
                {
                    HoldCoinGrant();
                    return;
                }
            }
            IncomeApplyResult result = IncomeApplicator.Apply(wallet, commit, applicationReady);
            // Outcome 1 is a duplicate already covered and outcome 2 a fresh application; only
            // these two continue past the switch. The others count an error or a not-ready state
            // and return, and outcomes 4 and 5 also request a baseline.
            switch (result.Outcome)
            {
                case 0:
                    incomeProtocolErrors++;
                    return;
                case 6:
                    incomeStaleBranchRejects++;
                    return;
                case 4:
                    incomeProtocolErrors++;
                    RequestIncomeBaseline("protocol-error");
                    return;
                case 5:
                    incomeRecoverRequired++;
                    RequestIncomeBaseline("cumulative-regression");
                    return;
                case 3:
                    incomePendingNotReady++;
                    return;
                case 1:
                    incomeCoveredDuplicates++;
                    break;
                case 2:
                    incomeAppliedCommits++;
                    if (result.Delta != 0)
                    {
                        PlayerController primary = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
                        if (primary != null && primary.carriedConsumables != null)
                        {
                            // The currency increment is capped at int.MaxValue, while
                            // incomeAppliedDelta keeps the full delta.
                            primary.carriedConsumables.Currency += (int)Math.Min(result.Delta, int.MaxValue);
                        }
                        incomeAppliedDelta += result.Delta;
                    }
                    break;
            }
            // The cut is installed only after the wallet has accepted the commit. A failed install
            // still drops the baseline through HoldCoinGrant.
            if (installsTerminalCut)
            {
                bool terminalWasUnknown = coinTerminals.IsTerminal(commit.CoinId);
                if (!coinTerminals.InstallTerminal(commit.CoinId, 3, commit.TerminalRevision))
                {
                    HoldCoinGrant();
                    return;
                }
                // A coin that was not yet terminal here plays its in-flight presentation once.
                if (!terminalWasUnknown)
                {
                    StartCoinFlight(commit.CoinId, commit.CollectorSlot);
                }
            }
            // Pending persistence takes precedence. Only when nothing is waiting to persist does a
            // client ack the commit straight away with state 1.
            if (result.NeedsPersist || wallet.Persist != 0)
            {
                RequestIncomePersist();
            }
            else if (IsClient)
            {
                SendIncomeAck(commit.CommitSeq, 1);
            }
        }

        private void HoldCoinGrant()
        {
            // The terminal cut this commit reports cannot be installed; drop the installed baseline and
            // request a fresh one.
            coinTerminalCapacityHolds++;
            // Clearing both installed flags makes the next baseline replace the wallet and
            // live-coin state wholesale.
            incomeBaselineInstalled = false;
            liveCoinsInstalled = false;
            if (recoveryReadiness.GameplayAllowed)
            {
                recoveryReadiness.CancelInstall("coin-grant-incomplete");
            }
            RequestIncomeBaseline("coin-grant-ledger");
        }

        private void HandleCoinGrant(byte[] packet)
        {
            if (!this.IsClient || !AcceptCoinPacket(ref packet, null, false))
            {
                return;
            }
            // A grant is exactly 65 bytes: the branch GUID at 6, the commit sequence at 22,
            // cumulative earned at 30, coin id at 38, content hash at 42, collector slot at 48,
            // source event at 49, ordinal at 57 and terminal revision at 61.
            if (!this.IsClient || packet.Length != 65)
            {
                return;
            }
            IncomeCommit commit = new IncomeCommit();
            commit.BranchId = EnvelopeCodec.ReadGuid(packet, 6);
            commit.CommitSeq = BitConverter.ToUInt64(packet, 22);
            commit.CumulativeEarned = BitConverter.ToInt64(packet, 30);
            commit.CoinId = BitConverter.ToUInt32(packet, 38);
            commit.ContentHash = BitConverter.ToUInt32(packet, 42);
            commit.CollectorSlot = packet[48];
            commit.SourceEventId = BitConverter.ToUInt64(packet, 49);
            commit.Ordinal = BitConverter.ToUInt32(packet, 57);
            commit.TerminalRevision = BitConverter.ToUInt32(packet, 61);
            if (!commit.IsValid)
            {
                incomeProtocolErrors++;
                return;
            }
            ApplyIncomeCommit(commit, false);
            // The grant is still offered to ApplyIncomeCommit first; a missing baseline then adds
            // a request for one.
            if (!this.incomeBaselineInstalled)
            {
                RequestIncomeBaseline("grant-before-baseline");
            }
        }

        private byte WalletAckState()
        {
            WalletApplication wallet = LocalWallet();
            // Persist states 1, 2 and 3 report 0 and every other state reports 1.
            if (wallet.Persist == 1 || wallet.Persist == 2
                || wallet.Persist == 3)
            {
                return 0;
            }
            return 1;
        }

        private void RegisterPendingIncomeCommit(IncomeCommit commit, byte[] packet)
        {
            PendingIncomeCommit pending = new PendingIncomeCommit();
            pending.commitSeq = commit.CommitSeq;
            pending.cumulativeEarned = commit.CumulativeEarned;
            pending.coinId = commit.CoinId;
            pending.packet = packet;
            pending.created = Time.unscaledTime;
            // A delivery is tracked only for peers in slots 1..3 with lastRx below 8. The host and
            // any other peers get no retry entry, and a commit sequence that is reused overwrites
            // the earlier entry.
            foreach (KeyValuePair<PeerHandle, Peer> item in peers)
            {
                Peer target = item.Value;
                if (target.assignedSlot <= 0 || target.assignedSlot > 3 || target.lastRx >= 8f)
                {
                    continue;
                }
                PendingIncomeDelivery delivery = new PendingIncomeDelivery(commit.CommitSeq,
                    commit.CumulativeEarned, commit.CoinId, commit.CollectorSlot);
                delivery.Slot = (byte)target.assignedSlot;
                delivery.Incarnation = target.incarnationId;
                delivery.NextRetryAt = Time.unscaledTime + 0.35f;
                pending.deliveries.Add(delivery);
            }
            pendingIncomeCommits[commit.CommitSeq] = pending;
        }

        private void HandleCoinGrantAck(byte[] packet, Peer connection)
        {
            if (!hosting || !AcceptCoinPacket(ref packet, connection, true))
            {
                return;
            }
            if (!hosting || packet.Length != CoinGrantAckPacketSize)
            {
                return;
            }
            Guid branch = EnvelopeCodec.ReadGuid(packet, 6);
            ulong commitSeq = BitConverter.ToUInt64(packet, 22);
            ulong durableSeq = BitConverter.ToUInt64(packet, 30);
            long durableEarned = BitConverter.ToInt64(packet, 38);
            uint contentHash = BitConverter.ToUInt32(packet, 46);
            byte state = packet[50];
            // States 2 and 3 trigger a baseline before any branch, hash or sequence checks, so a
            // client that has lost its branch can still recover.
            if (state == 3 || state == 2)
            {
                // A client that lost the transition asks for a baseline by ack alone.
                if (connection != null)
                {
                    SendIncomeBaseline(connection, state == 2
                        ? "recover-required" : "need-baseline");
                    if (state == 2)
                    {
                        incomeRecoverRequired++;
                    }
                }
                return;
            }
            if (!branch.Equals(IncomeBranch()))
            {
                incomeAcksRejected++;
                return;
            }
            if (contentHash == 0u)
            {
                incomeAcksRejected++;
                return;
            }
            // An ack for a commit this host never issued is rejected outright.
            if (durableEarned < 0 || commitSeq > incomeLedger.CommitSeq)
            {
                incomeAcksRejected++;
                return;
            }
            PendingIncomeCommit pending;
            if (!pendingIncomeCommits.TryGetValue(commitSeq, out pending))
            {
                // An ack for a commit that has already been retired, or was never tracked, is
                // ignored without being counted.
                return;
            }
            for (int i = 0; i < pending.deliveries.Count; i++)
            {
                PendingIncomeDelivery delivery = pending.deliveries[i];
                if (connection == null || delivery.Slot != connection.assignedSlot)
                {
                    continue;
                }
                // An ack from a reconnected peer whose incarnation differs from the one the
                // delivery was made for is rejected, and the search stops there.
                if (!delivery.Incarnation.Equals(connection.incarnationId))
                {
                    incomeAcksRejected++;
                    return;
                }
                // An ack answers a grant; it does not raise the wallet. durableSeq >= commitSeq means the whole
                // ledger is covered and the issued grant is retired. Anything weaker asks for the grant again.
                if (durableSeq >= delivery.CommitSeq)
                {
                    delivery.State = 3;
                    incomeAcksDurable++;
                }
                else
                {
                    delivery.State = 1;
                    incomeAcksSent++;
                }
                RetireFinishedDeliveries(commitSeq, pending);
                return;
            }
        }

        private void RetireFinishedDeliveries(ulong commitSeq, PendingIncomeCommit pending)
        {
            // Any delivery still in state 0 or 1 keeps the commit pending. A commit with no
            // deliveries at all is retired on its first ack.
            for (int i = 0; i < pending.deliveries.Count; i++)
            {
                int state = pending.deliveries[i].State;
                if (state == 0 || state == 1)
                {
                    return;
                }
            }
            pendingIncomeCommits.Remove(commitSeq);
            incomeDeliveriesRetired++;
        }
        #endregion
    }
}
