/*
 * Runs the coin announce and adopt handshake between a client and the host, and keeps the local
 * coin replicas in step with it. On the host, HandleCoinAnnounce checks a client's announce
 * against that participant's window of tokens and allocates a coin id. It records the coin as
 * grounded in the terminal ledger, spawns a replica and broadcasts it, then replies with an adopt
 * packet. On the client, HandleCoinAdopt matches that reply to a pending entry in announcedCoins
 * and handles it as a deferral, a terminal reject or an adoption. TryCompleteAdoptedCoin retires
 * the entry once the coin is present or terminal, and HandleCoinRemove installs terminal states
 * and destroys replicas. worldCoins, coinIdByObject and coinTerminals are shared across all of
 * these paths.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Dungeonator;
using HutongGames.PlayMaker;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Lowest token among announcedCoins entries that are not yet adopted, as ordered by
        /// IsCoinTokenBefore. A value of 0 means no such entry, so token 0 is treated as "none"
        /// throughout.
        /// </summary>
        private uint minUnadoptedCoinToken;
        /// <summary>
        /// Unscaled time of the last PruneRejectedCoinObjects pass, used to run that pass at most
        /// once per second.
        /// </summary>
        private float rejectedCoinPruneAt;
        private long personalCoinsRegistered;
        private long coinSourceMisses, coinAnnounceDuplicates, coinAnnounceConflicts, coinAnnounceAssetMisses,
            coinAnnounceValueMismatches;

        private long coinAnnounceRejects, coinAnnounceCapacityRejects, coinAnnounceInvalid, coinAnnounceBelowCut,
            coinAnnouncePressureWarnings, coinTerminalStaleRejects, coinTerminalCapacityHolds;

        private long metaCoinsRegistered, metaReplicasMade;

        /// <summary>
        /// Next host coin id. Id 0 means "no coin" on the wire, so once this counter wraps to 0
        /// HandleCoinAnnounce rejects every new announce.
        /// </summary>
        private uint nextCoinId = 1;

        /// <summary>
        /// Client-side pending announces keyed by announce token. An entry is removed on a terminal
        /// reject or when TryCompleteAdoptedCoin succeeds.
        /// </summary>
        private readonly Dictionary<uint, AnnouncedCoin> announcedCoins = new Dictionary<uint, AnnouncedCoin>();
        /// <summary>
        /// Scratch key list shared by TryCompleteAdoptedCoinsForId and TryCompleteAllAdoptedCoins.
        /// Keys are collected first because completion removes entries from announcedCoins, which
        /// would break a live enumeration.
        /// </summary>
        private readonly List<uint> coinAnnounceDeadKeys = new List<uint>();
        /// <summary>
        /// Instance ids of pickups whose announce the host terminally rejected. rejectedCoinRefs
        /// holds the matching objects so the ids can be dropped once those objects are destroyed.
        /// </summary>
        private readonly HashSet<int> rejectedCoinObjects = new HashSet<int>();
        private readonly List<RejectedCoinRef> rejectedCoinRefs = new List<RejectedCoinRef>();
        /// <summary>
        /// Throttles the below-cut log to one line per second after the first three.
        /// </summary>
        private float coinAnnounceBelowCutLogAt;
        /// <summary>
        /// Time of the last head-of-line wake. TryWakeHeadOfLineAnnounce moves a timer at most once
        /// per 0.5 s.
        /// </summary>
        private float coinAnnounceLastWakeAt;
        private readonly List<Guid> announceBucketPruneScratch = new List<Guid>();
        /// <summary>
        /// Trace lines are written only while this path is non-empty and fewer than 600 lines have
        /// been traced.
        /// </summary>
        public static string groundLootTracePath;
        private static long groundLootTraceLines;
        private readonly HashSet<uint> localCollectedMetaCoins = new HashSet<uint>();
        /// <summary>
        /// Set only while CreateCoinReplica spawns a clone, and restored afterwards, so code
        /// elsewhere can tell a replica spawn from ordinary loot.
        /// </summary>
        private bool spawningSharedPickup;

        private readonly IncomeLedger incomeLedger = new IncomeLedger();
        private readonly CoinTerminalLedger coinTerminals = new CoinTerminalLedger();

        private readonly RecoveryReadiness recoveryReadiness = new RecoveryReadiness();
        /// <summary>
        /// Applies a networked position to a grounded (phase 1) coin. Both the logical position and
        /// the transform snap only when they are more than 0.25 units apart, because 0.0625 is 0.25
        /// squared. Smaller differences are ignored to avoid jitter.
        /// </summary>
        private void FollowCoinWirePose(WorldCoin coin, Vector2 pose)
        {
            // Non-finite wire coordinates are dropped so NaN or infinity never reaches the
            // transform.
            if (coin == null || coin.phase != 1) return;
            if (!IsFinite(pose.x) || !IsFinite(pose.y)) return;
            Vector2 wireDelta = coin.position - pose;
            if (wireDelta.sqrMagnitude > 0.0625f)
                coin.position = pose;
            // The reference check catches a real null, and Unity's overloaded == also catches a
            // pickup whose object has been destroyed.
            if (object.ReferenceEquals(coin.pickup, null) || coin.pickup == null) return;
            // Never fight the authored bounce-to-player motion.
            for (int i = 0; i < coinFlights.Count; i++)
                if (coinFlights[i] != null && object.ReferenceEquals(coinFlights[i].coin, coin))
                    return;
            // An unsettled spawn can beat the first complete-state packet. Keep
            // it on its SRB trajectory; do not use the first snapshot to
            // reimplement Brave's movement.
            DebrisObject debris = coin.pickup.gameObject.GetComponent<DebrisObject>();
            // A DebrisObject that is not yet Static is still falling or bouncing, so the transform
            // is left to its own motion.
            if (debris != null && !debris.Static) return;
            // Example: coin at (3, 3) and transform at (3.2, 3). The squared distance is 0.04,
            // which is at most 0.0625, so nothing moves.
            Vector2 actual = coin.pickup.transform.position;
            if ((actual - coin.position).sqrMagnitude <= 0.0625f) return;
            // Keeps the existing z so the snap changes only the 2D placement.
            coin.pickup.transform.position = new Vector3(coin.position.x, coin.position.y, coin.pickup.transform.position.z);
            // The rigidbody is reinitialized so its colliders follow the moved transform.
            if (coin.pickup.specRigidbody != null) coin.pickup.specRigidbody.Reinitialize();
        }

        /// <summary>
        /// Client-side handling of a host removal. It installs kind 3 or 4 as a terminal state in
        /// the ledger and destroys the local replica.
        /// </summary>
        private void HandleCoinRemove(byte[] packet)
        {
            if (!IsClient || !AcceptCoinPacket(ref packet, null, false)) return;
            // Layout: coin id at bytes 6–9, kind at byte 10, revision at bytes 11–14, for 15 bytes
            // in total.
            if (!IsClient || packet.Length != 15) return;
            uint coinId = BitConverter.ToUInt32(packet, 6),
                 revision = BitConverter.ToUInt32(packet, 11);
            byte kind = packet[10];
            if (kind != 3 && kind != 4) return;
            if (!string.IsNullOrEmpty(groundLootTracePath) && groundLootTraceLines < 600)
                SweepTrace("remove-received coin=" + coinId + " terminal=" + (coinTerminals.IsTerminal(coinId) ? 1 : 0));

            // Revision 0 and revisions at or below the cut are not terminal
            // evidence.
            if (coinId == 0u || revision == 0u || revision <= coinTerminals.CutRevision)
            {
                coinTerminalStaleRejects++;
                return;
            }
            // A removal that does not beat a grounded (kind 1) entry's revision is stale. For
            // example, grounded at revision 5 with a removal at revision 5 is rejected. If the
            // existing entry is already terminal, the ledger decides in InstallTerminal.
            byte currentKind; uint currentRevision;
            if (coinTerminals.TryGet(coinId, out currentKind, out currentRevision) &&
                currentKind == 1 && revision <= currentRevision)
            {
                coinTerminalStaleRejects++;
                return;
            }
            // When the ledger cannot hold the terminal state, the client no longer trusts its coin
            // view. It drops both installed flags, cancels readiness if gameplay was allowed, and
            // asks the host for a new baseline instead of destroying the replica.
            if (!coinTerminals.InstallTerminal(coinId, kind, revision))
            {
                coinTerminalCapacityHolds++;
                incomeBaselineInstalled = false;
                liveCoinsInstalled = false;
                if (recoveryReadiness.GameplayAllowed)
                    recoveryReadiness.CancelInstall("coin-remove-incomplete");
                RequestIncomeBaseline("coin-remove-ledger");
                return;
            }
            // The replica is destroyed only after the terminal state is stored, so a late spawn or
            // pose for this id finds it terminal.
            DestroyCoinReplica(coinId);
        }

        /// <summary>
        /// Spawns a local pickup clone from the template at the coin's position and links it to the
        /// coin id. If the spawn yields no CurrencyPickup, coin.pickup is left unchanged and a
        /// source miss is counted.
        /// </summary>
        private void CreateCoinReplica(WorldCoin coin, CurrencyPickup template)
        {
            // The previous value is saved and restored in finally, so a nested call keeps the
            // outer state and an exception in SpawnDebris cannot leave the flag set.
            bool oldSpawning = spawningSharedPickup;
            spawningSharedPickup = true;
            GameObject spawned;
            try
            {
                spawned = SpawnManager.SpawnDebris(template.gameObject,
                    new Vector3(coin.position.x, coin.position.y, 0f), Quaternion.identity);
            }
            finally
            {
                spawningSharedPickup = oldSpawning;
            }
            // A spawned object without a CurrencyPickup is destroyed so no orphan debris stays in
            // the world.
            CurrencyPickup clone = spawned != null ? spawned.GetComponent<CurrencyPickup>() : null;
            if (clone == null)
            {
                if (spawned != null) UnityEngine.Object.Destroy(spawned);
                coinSourceMisses++;
                return;
            }
            // The clone carries the coin's amount, which on the host is the template value clamped
            // to 0–10000. The meta flag is re-read from the clone itself.
            clone.currencyValue = coin.amount;
            coin.isMeta = clone.IsMetaCurrency;
            if (coin.isMeta) metaReplicasMade++;
            coin.pickup = clone;
            // This map is what TryCompleteAdoptedCoin checks to confirm that a pickup object
            // belongs to a given coin id.
            coinIdByObject[clone.GetInstanceID()] = coin.coinId;
            if (!string.IsNullOrEmpty(groundLootTracePath) && groundLootTraceLines < 600)
                SweepTrace("replica coin=" + coin.coinId + " pick=" + coin.pickupObjectId + " inst=" +
                    clone.GetInstanceID() + " pos=" + coin.position + " announced=" + (coin.announced ? 1 : 0));

            // The debris is set to SRB motion, no rotation and critical ephemeral priority, then
            // triggered with zero starting force so it settles where it spawned.
            DebrisObject debris = clone.gameObject.GetOrAddComponent<DebrisObject>();
            debris.shouldUseSRBMotion = true;
            debris.angularVelocity = 0;
            debris.Priority = EphemeralObject.EphemeralPriority.Critical;
            debris.canRotate = false;
            debris.Trigger(Vector3.zero, 0.05f, 1f);
        }

        /// <summary>
        /// Forgets the coin and destroys its pickup object. Unknown ids are ignored.
        /// </summary>
        private void DestroyCoinReplica(uint coinId)
        {
            if (!string.IsNullOrEmpty(groundLootTracePath) && groundLootTraceLines < 600)
                SweepTrace("destroy-replica coin=" + coinId + " known=" + (worldCoins.ContainsKey(coinId) ? 1 : 0));
            WorldCoin coin;
            if (!worldCoins.TryGetValue(coinId, out coin)) return;
            worldCoins.Remove(coinId);
            // The reference check rather than Unity's == lets the instance-id mapping be removed
            // even if the game object is already destroyed. Destroy is called only while the
            // object is still alive.
            if (!object.ReferenceEquals(coin.pickup, null))
                coinIdByObject.Remove(coin.pickup.GetInstanceID());
            if (coin.pickup != null)
                UnityEngine.Object.Destroy(coin.pickup.gameObject);
        }

        /// <summary>
        /// Drops a participant's announce window. Guid.Empty matches any incarnation, while a
        /// specific id removes the window only if it belongs to that incarnation.
        /// </summary>
        private void RetireCoinAnnounceWindow(Guid participantId, Guid incarnationId)
        {
            AnnounceWindow window;
            if (!announceWindows.TryGetValue(participantId, out window)) return;
            if (incarnationId == Guid.Empty || window.Incarnation.Equals(incarnationId))
                announceWindows.Remove(participantId);
        }

        /// <summary>
        /// Removes windows of participants not present in peers. It runs only when a new window is
        /// about to be created and at least three already exist.
        /// </summary>
        private void PruneInactiveAnnounceWindows()
        {
            if (announceWindows.Count < 3) return;
            // Doomed keys go to a scratch list because announceWindows cannot be modified while it
            // is being enumerated.
            announceBucketPruneScratch.Clear();
            foreach (KeyValuePair<Guid, AnnounceWindow> bucket in announceWindows)
            {
                bool active = false;
                foreach (Peer peer in peers.Values)
                    if (peer != null && peer.participantId.Equals(bucket.Key)) { active = true; break; }
                if (!active) announceBucketPruneScratch.Add(bucket.Key);
            }
            for (int i = 0; i < announceBucketPruneScratch.Count; i++)
                announceWindows.Remove(announceBucketPruneScratch[i]);
        }

        /// <summary>
        /// Logs a pressure warning once each time the active count enters a higher band (1024,
        /// 4096, 8192, 16384). For example, 5000 active maps to 4096; if the last logged band was
        /// 1024 it logs, and at 6000 it stays silent.
        /// </summary>
        private void CheckAnnounceWindowPressure(AnnounceWindow window, int slot)
        {
            int active = window.Active.Count;
            int threshold = active >= 16384 ? 16384 :
                active >= 8192 ? 8192 :
                active >= 4096 ? 4096 :
                active >= 1024 ? 1024 : 0;
            if (threshold <= window.LastPressureThreshold) return;
            window.LastPressureThreshold = threshold;
            coinAnnouncePressureWarnings++;
            LogBoth("COIN-ANNOUNCE-WINDOW-PRESSURE slot=" + slot + " active=" + active +
                " cut=" + window.ConfirmedCut + " max=" + 16384);
        }

        /// <summary>
        /// Host-side handling of a client announce. It validates the tokens, updates the
        /// per-participant window, then either replays a stored result, defers, terminally rejects,
        /// or creates a new coin.
        /// </summary>
        private void HandleCoinAnnounce(byte[] packet, Peer connection)
        {
            if (!hosting || !AcceptCoinPacket(ref packet, connection, false)) return;
            // Layout: token at 6, pickup id at 10, advisory amount at 12, x and y at 14 and 18,
            // source event id at 22, ordinal at 30, and confirmed cut at 34, for 38 bytes in
            // total.
            if (!hosting || packet.Length != 38 || connection == null) return;
            uint announceToken = BitConverter.ToUInt32(packet, 6);
            ushort pickupId = BitConverter.ToUInt16(packet, 10);
            // The client's amount is only advisory and is clamped to 0–10000. It is used for
            // duplicate matching and mismatch counting, never as the coin value.
            ushort advisory = (ushort)Mathf.Clamp(BitConverter.ToUInt16(packet, 12), 0, 10000);
            Vector2 pos = new Vector2(BitConverter.ToSingle(packet, 14), BitConverter.ToSingle(packet, 18));
            ulong sourceEventId = BitConverter.ToUInt64(packet, 22);
            uint ordinal = BitConverter.ToUInt32(packet, 30);
            uint confirmedCut = BitConverter.ToUInt32(packet, 34);

            // Unassigned connections, with slot 0 or below, are ignored silently.
            if (connection.assignedSlot <= 0) return;
            // The cut must equal the token or come before it. A client cannot confirm past an
            // announce it is still sending.
            if (!IsValidCoinToken(announceToken) || !IsValidCoinToken(confirmedCut) ||
                (announceToken != confirmedCut && !IsCoinTokenBefore(confirmedCut, announceToken)))
            {
                coinAnnounceInvalid++;
                return;
            }
            AnnounceWindow window;
            // One window per participant, reset when the host floor or the connection's
            // incarnation changes, so tokens from an older floor or session never match.
            if (!announceWindows.TryGetValue(connection.participantId, out window))
            {
                PruneInactiveAnnounceWindows();
                window = new AnnounceWindow();
                window.ResetFor(connection.incarnationId, hostFloorCounter);
                announceWindows[connection.participantId] = window;
            }
            else if (window.Floor != hostFloorCounter || !window.Incarnation.Equals(connection.incarnationId))
                window.ResetFor(connection.incarnationId, hostFloorCounter);

            // The packet carries the whole announce prefix that the client has
            // durably recorded, so the cut advances without depending on all
            // older packets surviving.
            if (!window.HasConfirmedCut || IsCoinTokenBefore(window.ConfirmedCut, confirmedCut))
            {
                window.ConfirmedCut = confirmedCut;
                window.HasConfirmedCut = true;
                // InsertOrder is FIFO by arrival, so dequeuing stops at the first token not below
                // the cut. Entries that arrived out of order can stay in Active behind it.
                while (window.InsertOrder.Count > 0 && IsCoinTokenBefore(window.InsertOrder.Peek(), window.ConfirmedCut))
                    window.Active.Remove(window.InsertOrder.Dequeue());
                // Above 256 entries, a full scan also removes those out-of-order entries that are
                // below the cut.
                if (window.Active.Count > 256)
                {
                    announcePruneScratch.Clear();
                    foreach (uint old in window.Active.Keys)
                        if (IsCoinTokenBefore(old, window.ConfirmedCut)) announcePruneScratch.Add(old);
                    for (int i = 0; i < announcePruneScratch.Count; i++)
                        window.Active.Remove(announcePruneScratch[i]);
                }
            }
            // A token below the confirmed cut belongs to an announce the client has already
            // settled. No reply is sent.
            if (window.HasConfirmedCut && IsCoinTokenBefore(announceToken, window.ConfirmedCut))
            {
                coinAnnounceBelowCut++;
                float now = Time.unscaledTime;
                // The first three below-cut events always log, and after that at most one per
                // second.
                if (now - coinAnnounceBelowCutLogAt >= 1f || coinAnnounceBelowCut <= 3)
                {
                    coinAnnounceBelowCutLogAt = now;
                    LogBoth("COIN-ANNOUNCE-BELOW-CUT slot=" + connection.assignedSlot +
                        " token=" + announceToken + " cut=" + window.ConfirmedCut +
                        " steam=" + connection.handle + " count=" + coinAnnounceBelowCut);
                }
                return;
            }
            AnnounceReceipt receipt;
            // A token found in Active is treated as a retry, not as a new coin.
            if (window.Active.TryGetValue(announceToken, out receipt))
            {
                // This token is the slot's nonce. The pickup, ordinal, and
                // source must identify one loot source.
                if (receipt.PickupObjectId == pickupId &&
                    receipt.ClientAmount == advisory &&
                    receipt.SourceEventId == sourceEventId &&
                    receipt.Ordinal == ordinal)
                {
                    // Retransmission is safe only if the identical result is
                    // still in this slot's bounded announce window.
                    coinAnnounceDuplicates++;
                    // The stored receipt is resent as it is. A recorded terminal reject (coin 0,
                    // revision 0) therefore replays as the same reject.
                    SendWorldPacket(BuildCoinAdopt(announceToken, receipt.CoinId, receipt.Revision), connection.handle);
                    return;
                }

                // Reusing a nonce for a different loot source is a protocol
                // violation; no reply is sent.
                coinAnnounceConflicts++;
                LogBoth("Coin announce conflict: slot " + connection.assignedSlot + " token=" + announceToken);
                return;
            }

            // Coin 0 with revision 1 is a deferral. The client backs off 2.5 s and retries, and
            // nothing is recorded here, so the retry is judged afresh.
            if (window.Active.Count >= 16384)
            {
                coinAnnounceCapacityRejects++;
                SendWorldPacket(BuildCoinAdopt(announceToken, 0u, 1u), connection.handle);
                if (coinAnnounceCapacityRejects <= 3 || coinAnnounceCapacityRejects % 64L == 0)
                    LogBoth("Coin announce deferred: active announce window full (" + window.Active.Count +
                        " keys, count=" + coinAnnounceCapacityRejects + ").");
                return;
            }
            // The host holds at most 1024 live coins, and beyond that it defers in the same way
            // without recording.
            if (worldCoins.Count >= 1024)
            {
                coinSourceMisses++;
                SendWorldPacket(BuildCoinAdopt(announceToken, 0u, 1u), connection.handle);
                return;
            }
            // Wrapped id counter: the reject is recorded with State 2 and revision 0, so retries
            // replay the same terminal reject.
            if (nextCoinId == 0)
            {
                receipt = new AnnounceReceipt { CoinId = 0, Revision = 0, SourceEventId = sourceEventId, Ordinal = ordinal,
                    PickupObjectId = pickupId, ClientAmount = advisory, State = 2 };
                window.Active[announceToken] = receipt;
                window.InsertOrder.Enqueue(announceToken);
                CheckAnnounceWindowPressure(window, connection.assignedSlot);
                coinSourceMisses++;
                SendWorldPacket(BuildCoinAdopt(announceToken, 0u, 0u), connection.handle);
                return;
            }
            // An unknown pickup id also produces a recorded terminal reject.
            CurrencyPickup template = CoinPickupFromWire(pickupId);
            if (template == null)
            {
                receipt = new AnnounceReceipt { CoinId = 0, Revision = 0, SourceEventId = sourceEventId, Ordinal = ordinal,
                    PickupObjectId = pickupId, ClientAmount = advisory, State = 2 };
                window.Active[announceToken] = receipt;
                window.InsertOrder.Enqueue(announceToken);
                CheckAnnounceWindowPressure(window, connection.assignedSlot);
                coinAnnounceAssetMisses++;
                SendWorldPacket(BuildCoinAdopt(announceToken, 0u, 0u), connection.handle);
                LogBoth("Coin announce rejected: unknown pickupId=" + pickupId +
                    " from slot " + connection.assignedSlot);
                return;
            }
            // The coin's value comes from the host's template, clamped to 0–10000. For example, if
            // the template says 25 and the client said 30, the coin gets 25 and a mismatch is
            // counted.
            int authoritative = Mathf.Clamp(template.currencyValue, 0, 10000);
            if (authoritative != advisory) coinAnnounceValueMismatches++;
            TryAdvanceHostCoinCut();
            WorldCoin coin = new WorldCoin();
            coin.coinId = nextCoinId; coin.pickupObjectId = pickupId; coin.amount = authoritative;
            coin.position = pos; coin.floor = hostFloorCounter; coin.phase = 1;
            coin.isMeta = template.IsMetaCurrency;
            if (coin.isMeta) metaCoinsRegistered++;
            // Meta currency is never personal, even with a personal ordinal.
            bool personal = !coin.isMeta && PersonalCoinRules.IsPersonalOrdinal(ordinal);
            coin.announced = true; coin.announcedBy = connection.participantId;
            coin.announceToken = announceToken; coin.spawnedAt = Time.unscaledTime;
            if (personal)
            {
                coin.personalOwnerSlot = connection.assignedSlot;
                // A personal coin gets an ordinal built from the owner's slot and the token, and
                // an expiry time computed from the cached coin lifespan.
                coin.ordinal = PersonalCoinRules.EncodePersonalOrdinal(connection.assignedSlot, announceToken);
                coin.personalExpiresAt = coin.spawnedAt +
                    PersonalCoinRules.ResolveLifespanSeconds(BankBagItem.cachedCoinLifespan);
                personalCoinsRegistered++;
            }
            else
            {
                // A shared coin uses the announce token itself as its ordinal.
                coin.ordinal = announceToken;
            }
            // Do not publish a grounded coin unless the terminal ledger can
            // retain it.
            if (!coinTerminals.MarkGrounded(coin.coinId, 0))
            {
                // Deferring here leaves nextCoinId unused and the coin unregistered, so the retry
                // can take the same id.
                coinTerminalCapacityHolds++;
                SendWorldPacket(BuildCoinAdopt(announceToken, 0u, 1u), connection.handle);
                return;
            }
            // The id is consumed only after the ledger has accepted the grounded state, and the
            // coin's revision is read back from that entry.
            nextCoinId++;
            coin.sourceEventId = incomeLedger.NextSourceEvent();
            coin.revision = coinTerminals.RevisionOf(coin.coinId);
            coin.phase = 1;
            worldCoins[coin.coinId] = coin;
            receipt = new AnnounceReceipt { CoinId = coin.coinId, Revision = coin.revision, SourceEventId = sourceEventId,
                Ordinal = ordinal, PickupObjectId = pickupId, ClientAmount = advisory, State = 1 };
            // Durable result before visual/network fan-out: a late announce
            // retry cannot recreate it.
            window.Active[announceToken] = receipt;
            window.InsertOrder.Enqueue(announceToken);
            CheckAnnounceWindowPressure(window, connection.assignedSlot);
            CreateCoinReplica(coin, template);
            // A personal coin's PickupMover is disabled on the host replica.
            if (coin.personalOwnerSlot >= 0 && coin.pickup != null)
            {
                PickupMover mover = coin.pickup.GetComponent<PickupMover>();
                if (mover != null) mover.enabled = false;
            }
            // Every peer receives the spawn before the announcer receives its adopt, so the
            // adopted id is already broadcast when the client learns it.
            BroadcastWorldPacket(BuildCoinSpawn(coin));
            SendWorldPacket(BuildCoinAdopt(announceToken, coin.coinId, coin.revision), connection.handle);
            LogBoth("Coin announce accepted: slot " + connection.assignedSlot + " token=" + announceToken +
                " -> coin=" + coin.coinId + " amount=" + coin.amount + " (client said " + advisory + ")");
        }

        /// <summary>
        /// Client-side handling of the host's reply to an announce: a deferral, a terminal reject,
        /// or an adoption to a coin id and revision.
        /// </summary>
        private void HandleCoinAdopt(byte[] packet)
        {
            if (!IsClient || !AcceptCoinPacket(ref packet, null, false)) return;
            // Layout: token at 6, coin id at 10, revision at 14, for 22 bytes in total. Replies
            // for tokens that are no longer pending are ignored.
            if (!IsClient || packet.Length != 22) return;
            uint token = BitConverter.ToUInt32(packet, 6);
            uint coinId = BitConverter.ToUInt32(packet, 10),
                 revision = BitConverter.ToUInt32(packet, 14);
            AnnouncedCoin announced;
            if (!announcedCoins.TryGetValue(token, out announced)) return;
            if (coinId == 0u)
            {
                // An unavailable revision is still an undecided source. Back
                // off far enough that the host can accept the original nonce;
                // a zero-revision result below is a terminal reject.
                if (revision == 1u && announced.adoptedCoinId == 0u)
                {
                    float waitUntil = Time.unscaledTime + 2.5f;
                    if (announced.nextAttemptAt < waitUntil) announced.nextAttemptAt = waitUntil;
                    return;
                }
                // A reject that arrives after an adoption, or any other nonzero revision with coin
                // 0, is ignored, so an adoption is never undone.
                if (revision != 0u || announced.adoptedCoinId != 0u) return;
                announcedCoins.Remove(token);
                if (token == minUnadoptedCoinToken) RecomputeMinUnadoptedCoinToken();
                if (announced.pickup != null)
                {
                    // The rejected object's id and reference are recorded once each, until
                    // PruneRejectedCoinObjects sees the object destroyed.
                    int stale = announced.pickup.GetInstanceID();
                    if (rejectedCoinObjects.Add(stale))
                        rejectedCoinRefs.Add(new RejectedCoinRef { instanceId = stale, pickup = announced.pickup });
                    // A rejected meta currency pickup is handed back as an ordinary local pickup,
                    // with pickup allowed and its latch reset. Other rejected pickups are blocked
                    // and destroyed.
                    if (announced.pickup.IsMetaCurrency)
                    {
                        announced.pickup.PreventPickup = false;
                        ResetCoinPickupLatch(announced.pickup);
                    }
                    else
                    {
                        announced.pickup.PreventPickup = true;
                        UnityEngine.Object.Destroy(announced.pickup.gameObject);
                    }
                    coinAnnounceRejects++;
                    LogBoth("Coin announce rejected by the host: token=" + token + " pickupId=" + announced.pickupObjectId);
                }
                return;
            }
            // Revision 0 cannot adopt, and a second adoption to a different id or revision is
            // ignored. An identical repeat falls through and simply retries completion.
            if (revision == 0u || (announced.adoptedCoinId != 0u &&
                (announced.adoptedCoinId != coinId || announced.adoptedRevision != revision)))
                return;

            bool wasUnadopted = announced.adoptedCoinId == 0u;
            announced.adoptedCoinId = coinId; announced.adoptedRevision = revision;
            announced.initialSendPending = false;
            // Recomputing only when the head itself was adopted keeps minUnadoptedCoinToken
            // correct for the wake check below.
            if (wasUnadopted && token == minUnadoptedCoinToken) RecomputeMinUnadoptedCoinToken();
            TryWakeHeadOfLineAnnounce(token, Time.unscaledTime);
            // If the coin is neither present nor terminal yet, the entry stays pending and a
            // baseline is requested so completion can happen later.
            if (!TryCompleteAdoptedCoin(token, announced))
                RequestIncomeBaseline("coin-adopt-pending");
        }

        /// <summary>
        /// Retires a pending adopted announce once the coin is terminal or fully present locally,
        /// and returns false while neither holds.
        /// </summary>
        private bool TryCompleteAdoptedCoin(uint token, AnnouncedCoin announced)
        {
            if (announced == null || announced.adoptedCoinId == 0u) return false;
            uint coinId = announced.adoptedCoinId, adoptedRevision = announced.adoptedRevision;
            WorldCoin coin;
            worldCoins.TryGetValue(coinId, out coin);
            uint objectCoinId;
            byte terminalKind; uint terminalRevision;
            // Terminal means the ledger marks it, the coin was collected locally as meta, or its
            // revision is at or below the cut while the coin is absent and both baselines are
            // installed. Without both baselines, an absent coin is not treated as gone.
            bool terminal = coinTerminals.IsTerminal(coinId) || localCollectedMetaCoins.Contains(coinId) ||
                (adoptedRevision <= coinTerminals.CutRevision && coin == null && liveCoinsInstalled &&
                incomeBaselineInstalled);
            // Present means the coin is on this floor with the same pickup type and a revision at
            // least the adopted one. Its live pickup must map back to this coin id, and the ledger
            // must hold it grounded (kind 1) at the adopted revision or later.
            bool normalPresent = coin != null && coin.floor == myFloor &&
                                 coin.pickupObjectId == announced.pickupObjectId &&
                                 coin.revision >= adoptedRevision && coin.pickup != null &&
                                 coinIdByObject.TryGetValue(
                                     coin.pickup.GetInstanceID(), out objectCoinId) &&
                                 objectCoinId == coinId &&
                                 coinTerminals.TryGet(coinId, out terminalKind, out terminalRevision) &&
                                 terminalKind == 1 &&
                                 terminalRevision >= adoptedRevision;
            if (!terminal && !normalPresent) return false;
            // Once removed here, later adopt packets for this token are ignored.
            announcedCoins.Remove(token);
            // If the announce-only pickup is not the coin's own object,
            // destroy it; do not re-enable its pickup.
            if (announced.pickup != null && (coin == null ||
                !object.ReferenceEquals(coin.pickup, announced.pickup)))
                UnityEngine.Object.Destroy(announced.pickup.gameObject);
            else if (announced.pickup != null && normalPresent && !terminal)
            {
                // Enable pickup only against the coin id that occupies this
                // object.
                if (announced.personalOwnerSlot < 0 || announced.pickup.debris == null ||
                    announced.pickup.debris.Static)
                {
                    // Pickup is enabled right away for shared coins. A personal coin is enabled
                    // only when it has no debris or its debris has settled, and otherwise it stays
                    // blocked.
                    announced.pickup.PreventPickup = false;
                    ResetCoinPickupLatch(announced.pickup);
                }
            }
            // When the announced object is the coin's own object and the coin is terminal, neither
            // branch runs and the object is left as it is.
            return true;
        }

        /// <summary>
        /// Re-runs completion for each pending announce adopted to one coin id, usually after that
        /// coin's state changed.
        /// </summary>
        private void TryCompleteAdoptedCoinsForId(uint coinId)
        {
            if (announcedCoins.Count == 0) return;
            coinAnnounceDeadKeys.Clear();
            foreach (KeyValuePair<uint, AnnouncedCoin> entry in announcedCoins)
                if (entry.Value.adoptedCoinId == coinId) coinAnnounceDeadKeys.Add(entry.Key);
            for (int i = 0; i < coinAnnounceDeadKeys.Count; i++)
            {
                uint token = coinAnnounceDeadKeys[i];
                AnnouncedCoin announced;
                // The entry is looked up again because an earlier completion in this loop may
                // already have removed it.
                if (announcedCoins.TryGetValue(token, out announced))
                    TryCompleteAdoptedCoin(token, announced);
            }
            coinAnnounceDeadKeys.Clear();
        }

        /// <summary>
        /// Re-runs completion for every adopted pending announce, using the same
        /// collect-then-complete pattern.
        /// </summary>
        private void TryCompleteAllAdoptedCoins()
        {
            if (announcedCoins.Count == 0) return;
            coinAnnounceDeadKeys.Clear();
            foreach (KeyValuePair<uint, AnnouncedCoin> entry in announcedCoins)
                if (entry.Value.adoptedCoinId != 0u) coinAnnounceDeadKeys.Add(entry.Key);
            for (int i = 0; i < coinAnnounceDeadKeys.Count; i++)
            {
                uint token = coinAnnounceDeadKeys[i];
                AnnouncedCoin announced;
                if (announcedCoins.TryGetValue(token, out announced))
                    TryCompleteAdoptedCoin(token, announced);
            }
            coinAnnounceDeadKeys.Clear();
        }

        private void RecomputeMinUnadoptedCoinToken()
        {
            // 0 serves as the "none found" seed. Any unadopted token replaces it, and then only
            // tokens that IsCoinTokenBefore places earlier do.
            uint lowest = 0u;
            foreach (KeyValuePair<uint, AnnouncedCoin> entry in announcedCoins)
            {
                if (entry.Value.adoptedCoinId != 0u) continue;
                uint token = entry.Key;
                if (lowest == 0u || IsCoinTokenBefore(token, lowest)) lowest = token;
            }
            minUnadoptedCoinToken = lowest;
        }

        /// <summary>
        /// When a later token is adopted while an earlier one is still unadopted, the earlier one's
        /// next attempt is made due now instead of waiting out its backoff.
        /// </summary>
        private void TryWakeHeadOfLineAnnounce(uint adoptedToken, float now)
        {
            if (minUnadoptedCoinToken == 0u) return;
            if (!IsCoinTokenBefore(minUnadoptedCoinToken, adoptedToken)) return;
            // Coalesce same-frame bursts; at least the first wake per 0.5 s
            // resubmits the lowest remaining identity immediately.
            if (now - coinAnnounceLastWakeAt < 0.5f) return;
            AnnouncedCoin head;
            // A head that is missing or already adopted means the cached minimum is stale. It is
            // recomputed, and no wake happens on this call.
            if (!announcedCoins.TryGetValue(minUnadoptedCoinToken, out head) || head.adoptedCoinId != 0u)
            {
                RecomputeMinUnadoptedCoinToken();
                return;
            }
            // coinAnnounceLastWakeAt moves only when a timer is actually pulled forward, so a wake
            // that changes nothing does not start the 0.5 s window.
            if (head.nextAttemptAt > now)
            {
                head.nextAttemptAt = now;
                coinAnnounceLastWakeAt = now;
            }
        }

        /// <summary>
        /// Once a second at most, drops rejected-coin records whose pickup objects have been
        /// destroyed.
        /// </summary>
        private void PruneRejectedCoinObjects(float now)
        {
            if (rejectedCoinRefs.Count == 0) return;
            if (now - rejectedCoinPruneAt < 1f) return;
            rejectedCoinPruneAt = now;
            // Walking backwards keeps RemoveAt from skipping the element that shifts into the
            // freed index.
            for (int i = rejectedCoinRefs.Count - 1; i >= 0; i--)
            {
                RejectedCoinRef rejected = rejectedCoinRefs[i];
                if (rejected.pickup == null) { rejectedCoinObjects.Remove(rejected.instanceId); rejectedCoinRefs.RemoveAt(i); }
            }
        }
    }
}
