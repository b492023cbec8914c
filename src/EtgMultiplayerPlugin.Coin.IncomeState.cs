/*
 * Runs the timed upkeep for shared coins and the income ledger in a networked session, plus the
 * reset, baseline-install and diagnostic helpers around it. TickCurrency is the hub: once the
 * session has started, it drives retry loops for income commits, coin removals, coin claims and
 * personal-coin credits, animates personal coins and collected-coin flights, and on the host
 * expires stale coins and rebroadcasts spawns and ledger snapshots, all paced by
 * Time.unscaledTime. Coins live in worldCoins by id, and coinIdByObject maps pickup instance ids
 * back to those ids; RetireCoinView and TryExpireWorldCoin keep the two maps in step. A prefix at
 * the end keeps curse pots animated for remote occupants.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Pacing uses unscaled seconds, so retries continue while game time is paused or slowed;
        /// dt is not read. Each retry map is scanned first and the keys to drop are collected in a
        /// list, then removed afterwards, because removing from a Dictionary while enumerating it
        /// throws.
        /// </summary>
        private void TickCurrency(float dt)
        {
            if (!sessionStarted) return;
            TryRolloverHostCoins();
            float now = Time.unscaledTime;
            TickCoinAttract(now);
            TickIncomePersist(now);
            TickCoinBaselineTransfers(now);
            // Each pending commit holds one delivery per target slot. Deliveries in state 3 or 4
            // are skipped. A delivery whose slot has no peer, or whose peer has a different
            // incarnation id, is abandoned as state 4. Live deliveries are resent every 0.35 s,
            // slowing to every 3 s after 120 attempts; attempt 121 therefore schedules its next
            // send 3 s later.
            if (hosting && pendingIncomeCommits.Count > 0)
            {
                List<ulong> retire = null;
                foreach (KeyValuePair<ulong, PendingIncomeCommit> item in pendingIncomeCommits)
                {
                    PendingIncomeCommit pending = item.Value;
                    bool active = false;
                    for (int i = 0; i < pending.deliveries.Count; i++)
                    {
                        PendingIncomeDelivery delivery = pending.deliveries[i];
                        if (delivery.State == 3 || delivery.State == 4) continue;
                        Peer target = FindPeerBySlot(delivery.Slot);
                        if (target == null || !delivery.Incarnation.Equals(target.incarnationId))
                        {
                            delivery.State = 4;
                            incomeDeliveriesAbandoned++;
                            continue;
                        }
                        active = true;
                        if (now < delivery.NextRetryAt) continue;
                        delivery.Attempts++;
                        delivery.NextRetryAt = now + (delivery.Attempts > 120 ? 3.0f : 0.35f);
                        delivery.State = 1;
                        SendRunPacket(pending.packet, target.handle);
                    }
                    // A commit with no live delivery left is retired, and so is one whose
                    // deliveries list is empty.
                    if (!active)
                    {
                        if (retire == null) retire = new List<ulong>();
                        retire.Add(item.Key);
                    }
                }
                if (retire != null)
                    for (int i = 0; i < retire.Count; i++)
                    {
                        pendingIncomeCommits.Remove(retire[i]);
                        incomeDeliveriesRetired++;
                    }
            }
            // Removals are rebroadcast every 0.6 s until their until time, so a removal dropped by
            // the network still arrives; expired entries are dropped without a final send.
            if (hosting && coinRemoveResends.Count > 0)
            {
                List<uint> finished = null;
                foreach (KeyValuePair<uint, CoinRemoveResend> item in coinRemoveResends)
                {
                    CoinRemoveResend rs = item.Value;
                    if (now >= rs.until) { (finished ?? (finished = new List<uint>())).Add(item.Key); continue; }
                    if (now < rs.nextAt) continue;
                    rs.nextAt = now + 0.6f; rs.sends++;
                    BroadcastWorldPacket(rs.packet);
                    coinRemoveResendsSent++;
                    LogBoth("Coin " + item.Key + " removal rebroadcast #" + rs.sends + " (single-shot remove would have been lost under loss).");
                }
                if (finished != null) for (int i = 0; i < finished.Count; i++) coinRemoveResends.Remove(finished[i]);
            }
            // Recovery state is flagged dirty only when the client's currency differs from the
            // last value seen.
            if (IsClient && sessionStarted && GameManager.HasInstance)
            {
                PlayerController pc = GameManager.Instance.PrimaryPlayer;
                if (pc != null && pc.carriedConsumables != null)
                {
                    int wallet = pc.carriedConsumables.Currency;
                    if (wallet != clientWalletPersistValue)
                    {
                        clientWalletPersistValue = wallet;
                        MarkClientRecoveryDirty();
                    }
                }
            }
            // A meta claim is settled once its coin leaves worldCoins or gains a terminal record.
            // Until then it is resent with the position stored when the claim was made.
            if (IsClient && metaClaimResends.Count > 0)
            {
                List<uint> settled = null;
                foreach (KeyValuePair<uint, MetaClaimResend> item in metaClaimResends)
                {
                    WorldCoin still;
                    bool gone = !worldCoins.TryGetValue(item.Key, out still);
                    if (gone || coinTerminals.IsTerminal(item.Key))
                    {
                        if (settled == null) settled = new List<uint>();
                        settled.Add(item.Key);
                        continue;
                    }
                    MetaClaimResend r = item.Value;
                    if (now < r.nextAttemptAt) continue;
                    r.attempts++;
                    // Spacing is 0.35 s for the first 40 attempts and 2.5 s after that. The
                    // starved flag makes the warning fire once per claim, and resending never
                    // stops on its own.
                    r.nextAttemptAt = now + (r.attempts > 40 ? 2.5f : 0.35f);
                    if (!r.starved && r.attempts > 40)
                    {
                        r.starved = true;
                        metaClaimsStarved++;
                        LogBoth("Meta coin claim " + r.claimId + " still unanswered after " + 40 + " attempts (coin " + item.Key + " stays in the world; slow retry continues)");
                    }
                    SendWorldPacket(BuildCoinClaim(item.Key, r.claimId, r.at), manualPeer);
                    metaClaimResendsSent++;
                }
                if (settled != null)
                    for (int i = 0; i < settled.Count; i++)
                    {
                        int settledAttempts = metaClaimResends.TryGetValue(settled[i], out var meta) ? meta.attempts : 0;
                        metaClaimResends.Remove(settled[i]);
                        metaClaimsSettled++;
                        LogBoth("Meta coin claim settled for coin " + settled[i] + " (host removal arrived): attempts=" + settledAttempts);
                    }
            }
            // Claims go out only in state 0. A claim in state 4 returns to state 0 once its retry
            // time passes, and claims in any other state wait.
            if (IsClient && clientClaims.Count > 0)
            {
                List<uint> remove = null;
                foreach (KeyValuePair<uint, CoinClaimTransaction> item in clientClaims)
                {
                    CoinClaimTransaction claim = item.Value;
                    if (claim.State == 4 && now >= claim.NextRetryAt) claim.State = 0;
                    if (claim.State != 0 || now < claim.NextRetryAt) continue;
                    // After 40 attempts, an unlatched claim is dropped and a latched one keeps
                    // retrying every 2.5 s. The attempt count and retry time advance before the
                    // player check, so a tick with no primary player still uses up an attempt.
                    if (claim.Attempts >= 40 && !claim.Latched)
                    {
                        if (remove == null) remove = new List<uint>();
                        remove.Add(item.Key);
                        continue;
                    }
                    bool slowRetry = claim.Attempts >= 40;
                    claim.Attempts++;
                    claim.NextRetryAt = now + (slowRetry ? 2.5f : 0.35f);
                    if (slowRetry)
                    {
                        if (!claim.Starved)
                        {
                            claim.Starved = true;
                            coinClaimStarved++;
                            LogBoth("Coin claim " + claim.ClaimId + " still unanswered after " + 40 + " attempts (coin " + claim.CoinId + " stays held; recovery required)");
                        }
                    }
                    PlayerController pc = GameManager.Instance.PrimaryPlayer;
                    if (pc == null) continue;
                    coinClaimRetries++;
                    SendWorldPacket(BuildCoinClaim(claim.CoinId, claim.ClaimId, pc.CenterPosition), manualPeer);
                }
                if (remove != null) for (int i = 0; i < remove.Count; i++) clientClaims.Remove(remove[i]);
            }
            TickClientAnnounces(now);
            // A client with a slot asks for a baseline again whenever coinBaselineRequestAt has
            // passed, and OnIncomeRecoveryCancelled turns this back on.
            if (IsClient && !incomeBaselineInstalled && mySlot > 0 && now >= coinBaselineRequestAt) RequestIncomeBaseline("retry");
            // A credit is dropped rather than resent if the income branch has changed, the owner
            // slot has no peer, or the incarnation differs. Otherwise it follows the same 0.35 s,
            // then 3 s after 120 attempts, pacing as commits.
            if (hosting && pendingPersonalCoinCredits.Count > 0)
            {
                Guid branch = IncomeBranch();
                List<uint> expired = null;
                foreach (var item in pendingPersonalCoinCredits)
                {
                    var pending = item.Value;
                    Peer target = pending.branch.Equals(branch) ? FindPeerBySlot(pending.ownerSlot) : null;
                    if (target == null || !pending.incarnation.Equals(target.incarnationId)) { (expired ?? (expired = new List<uint>())).Add(item.Key); continue; }
                    if (now < pending.nextRetryAt) continue;
                    pending.attempts++; pending.nextRetryAt = now + (pending.attempts > 120 ? 3.0f : 0.35f);
                    SendRunPacket(pending.packet, target.handle);
                }
                if (expired != null) for (int i = 0; i < expired.Count; i++) pendingPersonalCoinCredits.Remove(expired[i]);
            }
            if (worldCoins.Count > 0)
                foreach (KeyValuePair<uint, WorldCoin> item in worldCoins)
                {
                    WorldCoin coin = item.Value;
                    // ReferenceEquals catches a true null reference, and Unity's == null also
                    // catches a pickup that has been destroyed.
                    if (coin.personalOwnerSlot < 0 || coin.personalLocalNative || coin.phase != 1 || object.ReferenceEquals(coin.pickup, null) || coin.pickup == null) continue;
                    // Runs once per coin: the mover is disabled and the expiry is fixed at spawn
                    // time plus the resolved lifespan. A spawn time of 0 or less becomes now, so
                    // the lifespan counts from this tick.
                    if (!coin.personalMoverDisabled)
                    {
                        coin.personalMoverDisabled = true;
                        if (coin.spawnedAt <= 0f) coin.spawnedAt = now;
                        coin.personalExpiresAt = coin.spawnedAt + PersonalCoinRules.ResolveLifespanSeconds(BankBagItem.cachedCoinLifespan);
                        PickupMover mover = coin.pickup.GetComponent<PickupMover>();
                        if (mover != null) mover.enabled = false;
                    }
                    if (coin.personalExpiresAt <= 0f || coin.pickup.renderer == null) continue;
                    float lifespan = coin.personalExpiresAt - coin.spawnedAt;
                    // Visibility is driven by elapsed time against the lifespan through
                    // PersonalCoinRules; a lifespan of zero or less leaves the renderer alone.
                    if (lifespan > 0f) coin.pickup.renderer.enabled = !PersonalCoinRules.ShouldFlickerHide(now - coin.spawnedAt, lifespan);
                }
            // Every 0.5 s, the host gathers coins whose pickup is gone or whose personal expiry
            // has passed, then expires them with announce set. Ids are gathered first because
            // TryExpireWorldCoin removes entries from worldCoins.
            if (hosting && now - coinExpiryScanAt > 0.5f)
            {
                coinExpiryScanAt = now;
                List<uint> idleMetaPurges = null;
                foreach (KeyValuePair<uint, WorldCoin> item in worldCoins)
                {
                    WorldCoin coin = item.Value;
                    if (MetaCoinRules.ShouldSkipHostExpiryScan(coin.isMeta, coin.localCollectedMeta)) continue;
                    bool personalDue = coin.personalOwnerSlot >= 0 && coin.personalExpiresAt > 0f && now >= coin.personalExpiresAt;
                    if (object.ReferenceEquals(coin.pickup, null) || coin.pickup == null || personalDue)
                    {
                        if (idleMetaPurges == null) idleMetaPurges = new List<uint>();
                        idleMetaPurges.Add(item.Key);
                    }
                }
                if (idleMetaPurges != null)
                    for (int i = 0; i < idleMetaPurges.Count; i++)
                        if (worldCoins.TryGetValue(idleMetaPurges[i], out var purged)) TryExpireWorldCoin(purged, true);
            }
            ResendGroundedCoinSpawns(now);
            if (hosting && now - coinSnapshotAt > 5f)
            {
                coinSnapshotAt = now;
                // Every 5 s, the host broadcasts the current branch, commit sequence and total;
                // nothing is sent while the sequence is still 0.
                IncomeCommit snapshot = SyntheticCommit(IncomeBranch(), incomeLedger.CommitSeq, incomeLedger.TotalCommitted, 0u, 1u);
                if (incomeLedger.CommitSeq != 0)
                    BroadcastRunPacket(BuildCoinLedger(snapshot));
            }
            // The loop runs backwards so that RemoveAt does not skip an entry. A flight is
            // cancelled when its pickup is destroyed, or when the pickup's instance id no longer
            // maps to this flight's coin id.
            for (int f = coinFlights.Count - 1; f >= 0; f--)
            {
                CoinFlight flight = coinFlights[f];
                if (flight.coin.pickup == null) { RetireCoinView(flight.coin); coinFlights.RemoveAt(f); continue; }
                uint canonical;
                if (!coinIdByObject.TryGetValue(flight.coin.pickup.GetInstanceID(), out canonical) || canonical != flight.coin.coinId) { RetireCoinView(flight.coin); coinFlights.RemoveAt(f); continue; }
                // A flight lasts 0.3 s, and the target is read again each tick so the coin follows
                // a moving collector.
                float t = (now - flight.start) / 0.3f;
                Vector2 target = CoinCollectorPosition(flight.collectorSlot, flight.coin.pickup.transform.position);
                if (t >= 1f)
                {
                    CurrencyPickup pickup = flight.coin.pickup;
                    // Play the vanilla coin bloop + sound once, at collect (like base
                    // PickupCurrency does), not per coin-gain. Only the collector sees it.
                    byte collectedBy = flight.collectorSlot;
                    // The host counts as slot 0, so only the collecting machine shows the effect.
                    // A sprite name containing "Silver" picks the medium sound. Exceptions from
                    // these calls are swallowed, so the flight still finishes.
                    int ourSlot = IsClient ? mySlot : 0;
                    if (collectedBy == ourSlot && pickup != null && GameManager.Instance != null && GameManager.Instance.PrimaryPlayer != null)
                    {
                        try
                        {
                            GameManager.Instance.PrimaryPlayer.BloopItemAboveHead((pickup as BraveBehaviour).sprite, pickup.overrideBloopSpriteName);
                            AkSoundEngine.PostEvent((pickup as BraveBehaviour).sprite != null && (pickup as BraveBehaviour).sprite.name.Contains("Silver") ? "Play_OBJ_coin_medium_01" : "Play_OBJ_coin_small_01", GameManager.Instance.PrimaryPlayer.gameObject);
                        }
                        catch (Exception) { }
                    }
                    // On arrival, the coin's mapping, game object, worldCoins entry and flight are
                    // all removed.
                    coinIdByObject.Remove(flight.coin.pickup.GetInstanceID());
                    UnityEngine.Object.Destroy(flight.coin.pickup.gameObject);
                    if (worldCoins.ContainsKey(flight.coin.coinId)) worldCoins.Remove(flight.coin.coinId);
                    coinFlights.RemoveAt(f);
                }
                else
                {
                    // This is smoothstep easing, t²(3 − 2t): t = 0.25 gives 0.15625 and t = 0.5
                    // gives 0.5, so the coin starts and ends slowly. Velocity is zeroed so physics
                    // does not add motion on top of the scripted position.
                    float s = t * t * (3f - 2f * t);
                    flight.coin.pickup.transform.position = Vector2.Lerp(flight.from, target, s);
                    DebrisObject debris = flight.coin.pickup.debris;
                    if (debris != null)
                        debris.specRigidbody.Velocity = Vector2.zero;
                }
            }
        }

        /// <summary>
        /// Unknown ids and coins without a pickup are ignored. The start point and start time are
        /// captured here, and TickCurrency moves and finishes the flight.
        /// </summary>
        private void StartCoinFlight(uint coinId, byte collectorSlot)
        {
            WorldCoin coin;
            if (!worldCoins.TryGetValue(coinId, out coin)) return;
            if (coin.pickup == null) return;
            CoinFlight flight = new CoinFlight();
            flight.coin = coin;
            flight.from = coin.pickup.transform.position;
            flight.start = Time.unscaledTime;
            flight.collectorSlot = collectorSlot;
            coinFlights.Add(flight);
        }

        // Approximate a peer's position for a coin flight: the collector's live
        // position if we have it, else the last known net position, else the
        // coin's origin (caller passes a fallback).
        private Vector2 CoinCollectorPosition(byte collectorSlot, Vector2 fallback)
        {
            // Slot 0 is the host, so the local slot is mySlot only on a client. A remote collector
            // is used only when hasPos is set.
            int ourSlot = IsClient ? mySlot : 0;
            if (collectorSlot == ourSlot)
            {
                PlayerController pc = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
                if (pc != null) return pc.transform.position;
                return fallback;
            }
            Peer peer;
            if (remotePlayers.TryGetValue(collectorSlot, out peer) && peer.hasPos) return peer.netPos;
            return fallback;
        }

        /// <summary>
        /// The pickup is destroyed only if coinIdByObject confirms it belongs to this coin, so an
        /// object mapped to another id survives. Every mapping to this coin id is then removed and
        /// the pickup reference cleared, while the WorldCoin stays in worldCoins.
        /// </summary>
        private void RetireCoinView(WorldCoin coin)
        {
            uint mapped;
            if (coin.pickup != null && coinIdByObject.TryGetValue(coin.pickup.GetInstanceID(), out mapped) && mapped == coin.coinId)
                UnityEngine.Object.Destroy(coin.pickup.gameObject);
            List<int> stale = null;
            foreach (KeyValuePair<int, uint> item in coinIdByObject)
                if (item.Value == coin.coinId) (stale ?? (stale = new List<int>())).Add(item.Key);
            if (stale != null)
                foreach (int key in stale) coinIdByObject.Remove(key);
            coin.pickup = null;
        }

        /// <summary>
        /// The coin counts as terminal if MarkTerminal returns true or a terminal record already
        /// exists. If neither holds, the coin stays in worldCoins at phase 4, its id joins
        /// pendingCoinExpirations (logged only on the first add), baseline deliveries are cleared,
        /// and false is returned.
        /// </summary>
        private bool TryExpireWorldCoin(WorldCoin coin, bool announce)
        {
            bool terminal = coinTerminals.MarkTerminal(coin.coinId, 4, 0ul) || coinTerminals.IsTerminal(coin.coinId);
            coin.phase = 4;
            RetireCoinView(coin);
            if (!terminal)
            {
                if (pendingCoinExpirations.Add(coin.coinId))
                    LogBoth("World coin " + coin.coinId + " expiration pending terminal admission; baseline held.");
                coinBaselineDeliveries.Clear();
                return false;
            }
            pendingCoinExpirations.Remove(coin.coinId);
            worldCoins.Remove(coin.coinId);
            byte terminalKind;
            uint terminalSeq;
            // The removal is announced only if requested, if the coin is on the host's current
            // floor, and if its stored terminal kind is 4; a coin made terminal under another kind
            // leaves without an announcement.
            if (announce && coin.floor == hostFloorCounter && coinTerminals.TryGet(coin.coinId, out terminalKind, out terminalSeq) && terminalKind == 4)
                HostAnnounceCoinRemoval(coin.coinId);
            return true;
        }

        /// <summary>
        /// Returns income and coin state to a fresh start on the current branch, with namespace 1,
        /// an empty ledger and collections, persistence off, and timers at 0 so they become due at
        /// once. WaitForIncomeRecoveryWrite runs before anything is cleared.
        /// </summary>
        private void ResetIncomeState()
        {
            WaitForIncomeRecoveryWrite();
            coinNamespace = 1ul;
            installingCoinNamespace = 0ul;
            replacingCoinNamespace = false;
            incomeLedger.Reset(CurrentBranchId());
            incomeWallets.Clear();
            coinTerminals.Clear();
            coinClaims.Clear();
            pendingIncomeCommits.Clear();
            clientClaims.Clear();
            announcedCoins.Clear();
            pendingAnnounceSendQueue.Clear();
            minUnadoptedCoinToken = 0u;
            coinAnnounceRetryCursor = 0;
            coinAnnounceLastWakeAt = -10f;
            rejectedCoinRefs.Clear();
            announceWindows.Clear();
            incomeBaselineInstalled = false;
            incomeBaselineId = Guid.Empty;
            incomeBranchAuthority = Guid.Empty;
            incomeWalletRestored = false;
            incomePersistPending = false;
            incomePersistInFlight = false;
            incomePersistAttempts = 0;
            incomePersistAt = 0f;
            coinBaselineRequestAt = 0f;
            coinSnapshotAt = 0f;
            ResetCoinBaselineTransfers();
            WorldCoinReset();
        }

        /// <summary>
        /// Every 0.6 s, the host rebroadcasts coins that are in phase 1, not terminal, under 20 s
        /// old and allowed by MetaCoinRules. At most 32 are sent per pass, resuming after the last
        /// id sent, so larger sets are covered round-robin.
        /// </summary>
        private void ResendGroundedCoinSpawns(float now)
        {
            if (!hosting || now - coinSpawnResendAt <= 0.6f) return;
            coinSpawnResendAt = now;
            coinSpawnResendIds.Clear();
            foreach (WorldCoin coin in worldCoins.Values)
            {
                if (coin.phase != 1 || coinTerminals.IsTerminal(coin.coinId) || now - coin.spawnedAt > 20f) continue;
                bool hasView = !object.ReferenceEquals(coin.pickup, null) && coin.pickup != null;
                if (MetaCoinRules.ShouldAllowHostSpawnResend(coin.isMeta, hasView))
                    coinSpawnResendIds.Add(coin.coinId);
            }
            int count = coinSpawnResendIds.Count;
            if (count == 0) return;
            // With ids 3, 7, 9 and 12: a resume id of 7 is found at index 1, so start is 2 and the
            // pass sends 9, 12, 3, 7. A resume id of 8 gives ~2, which is also 2. A resume id of
            // 20 gives 4, which the modulo wraps to id 3.
            coinSpawnResendIds.Sort();
            int start = coinSpawnResendIds.BinarySearch(coinSpawnResendAfter);
            start = start >= 0 ? start + 1 : ~start;
            int batch = Math.Min(count, 32);
            for (int i = 0; i < batch; i++)
            {
                uint id = coinSpawnResendIds[(start + i) % count];
                BroadcastWorldPacket(BuildCoinSpawn(worldCoins[id]));
                coinSpawnResends++;
                coinSpawnResendAfter = id;
            }
        }

        /// <summary>
        /// Drops all coin views, flights and world coins without marking anything terminal, and
        /// resets the resend cursor, rejection lists, pending expirations, removal resends and
        /// meta-coin bookkeeping.
        /// </summary>
        private void WorldCoinReset()
        {
            coinSpawnResendAfter = 0u;
            rejectedCoinObjects.Clear();
            rejectedCoinRefs.Clear();
            foreach (WorldCoin coin in worldCoins.Values) RetireCoinView(coin);
            foreach (CoinFlight flight in coinFlights) RetireCoinView(flight.coin);
            worldCoins.Clear();
            coinIdByObject.Clear();
            coinFlights.Clear();
            pendingCoinExpirations.Clear();
            coinRemoveResends.Clear();
            localCollectedMetaCoins.Clear();
            metaCoinClaimsSent = 0L;
        }

        /// <summary>
        /// The host expires each coin without announcing, iterating a copy because expiry removes
        /// from worldCoins; coins that are not admitted as terminal remain at phase 4. Clients
        /// simply drop all coin state.
        /// </summary>
        private void ClearWorldCoins()
        {
            coinSpawnResendAfter = 0u;
            rejectedCoinObjects.Clear();
            rejectedCoinRefs.Clear();
            if (hosting)
            {
                foreach (WorldCoin coin in new List<WorldCoin>(worldCoins.Values)) TryExpireWorldCoin(coin, false);
                foreach (CoinFlight flight in coinFlights) RetireCoinView(flight.coin);
                coinFlights.Clear();
            }
            else
            {
                WorldCoinReset();
            }
            coinRemoveResends.Clear();
            coinBaselineDeliveries.Clear();
            clientClaims.Clear();
            // Announced pickups get PreventPickup cleared before the map is emptied, and announce
            // tokens restart at 1.
            foreach (KeyValuePair<uint, AnnouncedCoin> item in announcedCoins)
                if (item.Value.pickup != null) item.Value.pickup.PreventPickup = false;
            announcedCoins.Clear();
            pendingAnnounceSendQueue.Clear();
            nextCoinAnnounceToken = 1u;
            minUnadoptedCoinToken = 0u;
            coinAnnounceRetryCursor = 0;
            coinAnnounceLastWakeAt = -10f;
            localCollectedMetaCoins.Clear();
            if (hosting)
            {
                int dropped = incomeLedger.CompactSourceHistory(incomeLedger.CommitSeq);
                LogBoth("Income source history compacted behind commit " + incomeLedger.CommitSeq + " (floor change, dropped=" + dropped + ").");
            }
        }

        /// <summary>
        /// Adopts the commit sequence and total as the wallet baseline, with an id derived from the
        /// branch and both numbers, and sets both install flags that IncomeDomainReady checks.
        /// </summary>
        private void InstallLocalIncomeBaseline(ulong commitSeq, long cumulative)
        {
            WalletApplication wallet = LocalWallet();
            wallet.AdoptBaseline(commitSeq, cumulative, BaselineIdFrom(wallet.BranchId, commitSeq, cumulative));
            incomeBaselineId = wallet.PendingBaselineId;
            incomeBranchAuthority = wallet.BranchId;
            incomeWalletRestored = false;
            incomeBaselineInstalled = true;
            liveCoinsInstalled = true;
        }

        /// <summary>
        /// Continues the ledger from a given point instead of zero. Persistence stops, the ledger
        /// is reset to the branch, then given the sequence and total, and the baseline is installed
        /// at that same point. For example, commitSeq 12 and cumulative 340 leave both the ledger
        /// and the wallet baseline at 12/340.
        /// </summary>
        private void AdoptIncomeContinuation(Guid branch, ulong commitSeq, long cumulative)
        {
            WaitForIncomeRecoveryWrite();
            incomePersistPending = false;
            incomePersistInFlight = false;
            incomePersistAttempts = 0;
            incomePersistAt = 0f;
            persistCommitSeq = 0ul;
            persistCumulative = 0L;
            incomeLedger.Reset(branch);
            incomeLedger.CommitSeq = commitSeq;
            incomeLedger.TotalCommitted = cumulative;
            incomeWallets.Clear();
            coinClaims.Clear();
            pendingIncomeCommits.Clear();
            announceWindows.Clear();
            LocalWallet();
            InstallLocalIncomeBaseline(commitSeq, cumulative);
            incomeBaselineInstalls++;
        }

        /// <summary>
        /// Only the "income" and "live-coins" domains can be ready, and only with a matching
        /// namespace. The host needs nothing more. A client also needs an installed baseline in the
        /// same namespace and a wallet on the baseline's branch, and "live-coins" additionally
        /// needs liveCoinsInstalled.
        /// </summary>
        private bool IncomeDomainReady(string domain, RecoveryBaseline baseline)
        {
            if (!RecoveryNamespaceMatches(baseline) || (domain != "income" && domain != "live-coins")) return false;
            if (hosting) return true;
            if (!incomeBaselineInstalled || !baseline.SameNamespace(incomeInstalledNamespace) || !LocalWallet().BranchId.Equals(baseline.BranchId)) return false;
            return domain != "live-coins" || liveCoinsInstalled;
        }

        /// <summary>
        /// On a client, the install flags and namespace are cleared, so IncomeDomainReady reports
        /// not ready and TickCurrency resumes baseline requests. The host ignores cancellations.
        /// </summary>
        private void OnIncomeRecoveryCancelled(string domain, string reason)
        {
            if (hosting) return;
            incomeBaselineInstalled = false;
            liveCoinsInstalled = false;
            incomeInstalledNamespace = default(RecoveryBaseline);
            incomeBaselineCancels++;
            LogBoth("Income domain '" + domain + "' install cancelled (" + reason + ").");
        }

        /// <summary>
        /// Builds a one-line diagnostic of ledger, in-memory and durable wallet pairs, persist
        /// state, the baseline flag and collection sizes.
        /// </summary>
        private string DescribeIncomeState()
        {
            WalletApplication wallet = LocalWallet();
            return "commit=" + incomeLedger.CommitSeq + "/" + incomeLedger.TotalCommitted
                + " wallet=" + wallet.InMemoryAppliedCommit + "/" + wallet.InMemoryAppliedEarned
                + " durable=" + wallet.DurableAppliedCommit + "/" + wallet.DurableAppliedEarned
                + " persist=" + wallet.Persist
                + " baseline=" + (incomeBaselineInstalled ? "1" : "0")
                + " terminals=" + coinTerminals.Count
                + " live=" + worldCoins.Count
                + " claims=" + clientClaims.Count
                + " announced=" + announcedCoins.Count
                + " pending=" + pendingIncomeCommits.Count;
        }

        /// <summary>
        /// Groups are separated by "/" and counters within a group by ":".
        /// </summary>
        private string DescribeIncomeCounters()
        {
            return "incC=" + incomeAppliedCommits + "/" + incomeAppliedDelta
                + "/dup" + incomeCoveredDuplicates + "/nr" + incomePendingNotReady
                + "/rr" + incomeRecoverRequired + "/pe" + incomeProtocolErrors
                + "/sb" + incomeStaleBranchRejects
                + "/ack" + incomeAcksSent + ":d" + incomeAcksDurable + ":r" + incomeAcksRejected
                + "/ret" + incomeDeliveriesRetired + ":ab" + incomeDeliveriesAbandoned
                + "/bl" + incomeBaselineInstalls + ":req" + incomeBaselineRequestsServed
                + ":live" + liveBaselineInstalls + ":rl" + incomeBaselineRelabels + ":jl" + incomeJournalLagging
                + "/pw" + incomePersistWrites + ":pf" + incomePersistFailures
                + "/cl" + coinClaimRetries + ":dup" + coinClaimDuplicatesAnswered + ":rj" + coinClaimRejects
                + ":st" + coinClaimStarved + ":mr" + metaClaimResendsSent + ":ms" + metaClaimsSettled
                + ":mc" + metaCoinClaimsSent + ":cr" + coinRemoveResendsSent
                + "/an" + coinAnnounceDuplicates + ":cf" + coinAnnounceConflicts
                + ":miss" + coinAnnounceAssetMisses + ":val" + coinAnnounceValueMismatches
                + ":rj" + coinAnnounceRejects + ":st" + coinAnnounceStarved + ":rt" + coinAnnounceRetries
                + ":pe" + coinAnnouncePersonalExpired + ":vn" + coinAnnounceVanished
                + ":inv" + coinAnnounceInvalid + ":bc" + coinAnnounceBelowCut
                + ":pw" + coinAnnouncePressureWarnings
                + "/tm" + coinTerminalStaleRejects + ":cap" + coinTerminalCapacityHolds
                + "/cc" + coinCollectRejects
                + "/rs" + coinSpawnResends + ":sp" + coinClaimStalePoseAccepts
                + ":cr" + coinClaimsReceived + "/gone" + coinClaimGoneRejects
                + ":late" + coinClaimLateAccepts;
        }

        /// <summary>
        /// Returning true lets the original update run; returning false skips it. Vanilla behaviour
        /// is kept outside a ready session, for broken pots, for pots with no state, when no other
        /// slot occupies the pot, or when the pot's own player list is not empty.
        /// </summary>
        public static bool CursePotUpdatePrefix(CursePotController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.EnvironmentSceneReady() || __instance.minorBreakable.IsBroken) return true;
            int potId = EnvironmentId(1, __instance.minorBreakable);
            int ourSlot = plugin.IsClient ? plugin.mySlot : 0;
            CursePotState state;
            // Our own bit is masked out first. With our slot 1 and occupiedSlots 0b0101, the
            // result is 0b0101, so another slot occupies the pot; with 0b0010 the result is 0 and
            // vanilla runs.
            if (!plugin.cursePotStates.TryGetValue(potId, out state) || (state.occupiedSlots & ~(1 << ourSlot)) == 0
                || ((List<PlayerController>)CursePotPlayersField.GetValue(__instance)).Count != 0)
                return true;
            // The animation is started only when it is not already playing, so it is not restarted
            // on every update.
            if (!__instance.spriteAnimator.IsPlaying(__instance.AnimToPlayWhenExcited))
                __instance.spriteAnimator.Play(__instance.AnimToPlayWhenExcited);
            return false;
        }
    }
}
