/*
 * Steers moving currency pickups toward the nearest fresh remote player, streams coin baseline
 * snapshots from the host to clients, rolls the coin revision namespace over when revisions run
 * out, frames coin packets with a generation trailer, and tags native combat with an owner slot. A
 * Harmony postfix on PickupMover.Update resolves the mover to a tracked coin through a cache,
 * picks a target slot with hysteresis, and then redirects or freezes the velocity; TickCoinAttract
 * clears stale targets. On the host, QueueCoinBaseline, TryAdvanceHostCoinCut and
 * TryRolloverHostCoins fill per-slot deliveries, which TickCoinBaselineTransfers sends one chunk
 * at a time. Those host paths call TryRolloverHostCoins first and do nothing while any coin
 * expiration is pending.
 */
#pragma warning disable 649
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private long coinAttractRedirects;
        private long coinAttractFreezes;
        private long coinAttractLocalKeeps;
        private long coinAttractSwitches;
        /// <summary>
        /// Filled by the attract postfix with at most three remote candidates per call, then read
        /// by PickCoinAttractSlot.
        /// </summary>
        private static readonly CoinAttractCandidate[] coinAttractScratch;
        private long coinAttractRoomUnknown;
        private long coinAttractTargetClears;
        private long coinAttractErrors;
        private long coinAttractCacheResets;
        private ulong coinBaselineSequence;
        /// <summary>
        /// True only while HandleCoinBaseline runs for a completed snapshot; the finally block in
        /// HandleCoinBaselineChunk clears it even if applying throws.
        /// </summary>
        private bool coinSnapshotApplying;
        private uint coinSnapshotRevisionBoundary;
        /// <summary>
        /// Thread-local so each thread sees only the owner it entered; EnterNativeCombatOwner
        /// returns the prior value so callers can restore it.
        /// </summary>
        [ThreadStatic] private static NativeCombatOwner nativeCombatOwner;
        private bool incomeBaselineInstalled;
        /// <summary>
        /// While either depth is nonzero, ShadowSourcedKnockbackPrefix may suppress knockback.
        /// </summary>
        private static int shadowActionDepth;
        private static int shadowEffectDepth;
        /// <summary>
        /// Maps a PickupMover instance id to its coin id, with 0 meaning "not attractable to a
        /// remote". It is cleared past 512 entries or when the world coin count changes, so a
        /// cached 0 cannot outlive a newly registered coin.
        /// </summary>
        private readonly Dictionary<int, int> coinAttractMoverCoin = new Dictionary<int, int>();
        /// <summary>
        /// The worldCoins count seen at the last TickCoinAttract; a different count on the next
        /// tick resets the mover cache.
        /// </summary>
        private int coinAttractCacheCoinCount;
        /// <summary>
        /// At most one pending baseline transfer per target slot, 1 to 3, keyed by slot.
        /// </summary>
        private readonly Dictionary<int, CoinBaselineDelivery> coinBaselineDeliveries = new Dictionary<int, CoinBaselineDelivery>();
        private CoinBaselineWire.Receiver coinBaselineReceiver = new CoinBaselineWire.Receiver();
        private ulong coinNamespace;
        private readonly Dictionary<HealthHaver, Guid> nativeCombatDeathOwners = new Dictionary<HealthHaver, Guid>();
        private readonly Dictionary<uint, WorldCoin> worldCoins = new Dictionary<uint, WorldCoin>();
        private readonly Dictionary<int, uint> coinIdByObject = new Dictionary<int, uint>();
        private readonly Dictionary<Guid, AnnounceWindow> announceWindows = new Dictionary<Guid, AnnounceWindow>();
        private readonly List<uint> announcePruneScratch = new List<uint>();
        private readonly Dictionary<uint, CoinRemoveResend> coinRemoveResends = new Dictionary<uint, CoinRemoveResend>();
        private readonly List<CoinFlight> coinFlights = new List<CoinFlight>();
        /// <summary>
        /// While this set is non-empty, baseline queueing, cut advancing and chunk sending all
        /// stop; a successful rollover retires and clears these coins.
        /// </summary>
        private readonly HashSet<uint> pendingCoinExpirations = new HashSet<uint>();
        private readonly CoinClaimRegistry coinClaims = new CoinClaimRegistry();
        private bool liveCoinsInstalled;
        /// <summary>
        /// Reads the sequence as a little-endian uint at offset 8 and three flags from byte 6: bit
        /// 1 clover, bit 2 chest friendship, bit 4 bank bag.
        /// </summary>
        private void HandleCloverReport(byte[] packet, Peer peer)
        {
            uint sequence = BitConverter.ToUInt32(packet, 8);
            // The signed difference handles wraparound: stored 0xFFFFFFFF and incoming 1 give a
            // difference of 2, so the report is accepted, while a repeat or an older value gives 0
            // or less and is dropped. A stored sequence of 0 accepts anything.
            if (peer.cloverSequence != 0 && unchecked((int)(sequence - peer.cloverSequence)) <= 0)
                return;
            peer.cloverSequence = sequence;
            peer.hasClover = (packet[6] & 1) != 0;
            peer.hasChestFriendship = (packet[6] & 2) != 0;
            peer.hasBankBag = (packet[6] & 4) != 0;
        }
        /// <summary>
        /// Only peers that hold a slot above 0, have lastRx below 8, and need no recovery of either
        /// kind count toward the team clover.
        /// </summary>
        private bool RemoteTeamHasClover()
        {
            foreach (Peer peer in peers.Values)
                if (peer.assignedSlot > 0 && peer.lastRx < 8f &&
                    !peer.recoveryRequired && !peer.transportRecoveryPending && peer.hasClover)
                    return true;
            return false;
        }
        private static bool CoinAttractNearer(float distance, int slot, float bestDistance, int bestSlot)
        {
            // With no best yet (bestSlot -1), the first candidate always wins.
            if (bestSlot < 0) return true;
            // Distances within 0.0001 of each other count as a tie, and the lower slot
            // wins. This makes the pick independent of dictionary order, so peers that evaluate
            // the same inputs agree.
            if (distance < bestDistance - 0.0001f) return true;
            if (distance > bestDistance + 0.0001f) return false;
            return slot < bestSlot;
        }
        
        /// <summary>
        /// Returns -1 when nobody qualifies. The local player is scored first, then remote
        /// candidates, skipping any that reuse the local slot or have a non-finite position. The
        /// current target is kept unless the best is more than switchMargin closer.
        /// </summary>
        private static int PickCoinAttractSlot(
            Vector2 coinPos, int localSlot, bool hasLocalPlayer,
            Vector2 localPlayerPos, int currentSlot,
            CoinAttractCandidate[] candidates, int candidateCount, float switchMargin)
        {
            int bestSlot = -1;
            float bestDistance = float.MaxValue;
            if (hasLocalPlayer && localSlot >= 0)
            {
                float d = (localPlayerPos - coinPos).magnitude;
                if (CoinAttractNearer(d, localSlot, bestDistance, bestSlot)) { bestSlot = localSlot; bestDistance = d; }
            }
            for (int i = 0; i < candidateCount; i++)
            {
                CoinAttractCandidate c = candidates[i];
                // The local slot was already scored from the live local position, so a remote
                // entry with that slot is ignored.
                if (c.slot < 0 || c.slot == localSlot) continue;
                if (float.IsNaN(c.position.x) || float.IsNaN(c.position.y) ||
                    float.IsInfinity(c.position.x) || float.IsInfinity(c.position.y)) continue;
                float d = (c.position - coinPos).magnitude;
                if (CoinAttractNearer(d, c.slot, bestDistance, bestSlot)) { bestSlot = c.slot; bestDistance = d; }
            }
            if (bestSlot < 0) return -1;
            // Hysteresis: if the current slot is at 5 and the best at 3.5 with a margin of 2, then
            // 3.5+2 > 5 keeps the current slot; a best at 2.9 gives 4.9 < 5, which switches.
            if (currentSlot >= 0 && currentSlot != bestSlot)
            {
                float currentDistance = float.MaxValue;
                if (hasLocalPlayer && currentSlot == localSlot)
                {
                    Vector2 localToCoin = localPlayerPos - coinPos;
                    currentDistance = localToCoin.magnitude;
                }
                // No break here, so if a slot appears twice the last entry sets the distance.
                for (int i = 0; i < candidateCount; i++)
                    if (candidates[i].slot == currentSlot)
                        currentDistance = (candidates[i].position - coinPos).magnitude;
                // A current slot that is no longer among the candidates leaves currentDistance at
                // MaxValue, and the best slot is taken.
                if (currentDistance < float.MaxValue && bestDistance + switchMargin > currentDistance)
                    return currentSlot;
            }
            return bestSlot;
        }
        /// <summary>
        /// Patches a postfix onto PickupMover.Update. A missing method or a patch exception only
        /// increments coinAttractErrors and logs, so startup continues without attraction.
        /// </summary>
        private void InstallCoinAttractHook(Harmony harmony)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(PickupMover), "Update");
                if (target == null) { coinAttractErrors++; LogBoth("Coin attract hook missing PickupMover.Update"); return; }
                harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(CoinAttractPostfix))));
            }
            catch (Exception e) { coinAttractErrors++; LogBoth("Coin attract hook failed: " + e.Message); }
        }

        /// <summary>
        /// Negative results are cached as 0 so movers that are not coins, or coins that should not
        /// go to remotes, cost one dictionary lookup per frame after the first.
        /// </summary>
        private bool CoinAttractCoinFor(PickupMover mover, out uint coinId)
        {
            coinId = 0;
            int moverInstance = mover.GetInstanceID();
            int cached;
            if (coinAttractMoverCoin.TryGetValue(moverInstance, out cached))
            {
                // A cached value of zero or less means the mover was already judged not
                // attractable.
                if (cached <= 0) return false;
                coinId = (uint)cached;
                return true;
            }
            // The size cap is checked before inserting, so the cache never grows past about 513
            // entries.
            if (coinAttractMoverCoin.Count > 512) { coinAttractMoverCoin.Clear(); coinAttractCacheResets++; }
            CurrencyPickup pickup = mover.GetComponent<CurrencyPickup>();
            if (pickup == null) { coinAttractMoverCoin[moverInstance] = 0; return false; }
            uint id;
            WorldCoin wc;
            if (!coinIdByObject.TryGetValue(pickup.GetInstanceID(), out id) ||
                !worldCoins.TryGetValue(id, out wc) ||
                !PersonalCoinRules.ShouldAttractToRemote(wc.isMeta, wc.personalOwnerSlot))
            {
                coinAttractMoverCoin[moverInstance] = 0;
                return false;
            }
            coinAttractMoverCoin[moverInstance] = (int)id;
            coinId = id;
            return true;
        }
        /// <summary>
        /// Rounds the position to the nearest cell and returns null when there is no dungeon data
        /// or the lookup throws, so callers treat the room as unknown.
        /// </summary>
        private static RoomHandler CoinAttractRoomAt(Vector2 position)
        {
            try
            {
                if (!GameManager.HasInstance || GameManager.Instance.Dungeon == null ||
                    GameManager.Instance.Dungeon.data == null) return null;
                return GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(
                    position.ToIntVector2(VectorConversions.Round));
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Runs after every PickupMover.Update. It only overrides velocity the game already set,
        /// and only for grounded tracked coins (phase 1) that are moving. Every failure is
        /// swallowed so the game update loop is never interrupted.
        /// </summary>
        internal static void CoinAttractPostfix(PickupMover __instance)
        {
            EtgMultiplayerPlugin host = null;
            try
            {
                host = Instance;
                if (host == null || !host.sessionStarted) return;
                if (!host.hosting && !host.IsClient) return;
                if (host.remotePlayers.Count == 0) return;
                if (__instance == null || __instance.specRigidbody == null) return;
                uint coinId;
                if (!host.CoinAttractCoinFor(__instance, out coinId)) return;
                WorldCoin wc;
                if (!host.worldCoins.TryGetValue(coinId, out wc)) return;
                // Checked again even after a cache hit, because the cached id may refer to a coin
                // whose ownership has since changed.
                if (!PersonalCoinRules.ShouldAttractToRemote(wc.isMeta, wc.personalOwnerSlot)) return;
                if (wc.phase != 1 || wc.pickup == null) return;
                Vector2 velocity = __instance.specRigidbody.Velocity;
                // A speed under 0.1 means the game is not pulling the coin toward anyone, so there
                // is nothing to redirect.
                if (velocity.sqrMagnitude < 0.01f) return;
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.PrimaryPlayer == null) return;
                Vector2 coinPos = wc.pickup.transform.position;
                // The host always plays slot 0; a client uses its assigned slot.
                int localSlot = host.IsClient ? host.mySlot : 0;
                PlayerController primary = gm.PrimaryPlayer;
                bool hasLocalPlayer = !host.IsCoopDown(localSlot);
                Vector2 localPos = hasLocalPlayer ? (Vector2)primary.CenterPosition : Vector2.zero;
                float now = Time.unscaledTime;
                int candidateCount = 0;
                foreach (KeyValuePair<int, Peer> kv in host.remotePlayers)
                {
                    Peer peer = kv.Value;
                    if (peer == null || peer.assignedSlot < 0 || !peer.hasPos) continue;
                    if (peer.floor != wc.floor) continue;
                    // Poses older than 0.35 seconds are too stale to steer toward.
                    if (now - peer.poseUpdatedAt > 0.35f) continue;
                    if (host.IsCoopDown(peer.assignedSlot)) continue;
                    // The scratch buffer is filled with at most three remote candidates.
                    if (candidateCount >= 3) break;
                    coinAttractScratch[candidateCount].slot = peer.assignedSlot;
                    coinAttractScratch[candidateCount].position = peer.netPos;
                    candidateCount++;
                }
                int chosen = PickCoinAttractSlot(coinPos, localSlot, hasLocalPlayer, localPos,
                                                 wc.attractSlot, coinAttractScratch,
                                                 candidateCount, 2f);
                // With no target, or the local player chosen, the game's own pull toward the local
                // player is left untouched.
                if (chosen < 0) { wc.attractSlot = -1; return; }
                if (chosen == localSlot) { wc.attractSlot = -1; host.coinAttractLocalKeeps++; return; }
                Peer target;
                if (!host.remotePlayers.TryGetValue(chosen, out target) || target == null)
                { wc.attractSlot = -1; return; }
                RoomHandler coinRoom = CoinAttractRoomAt(coinPos);
                RoomHandler targetRoom = target.remoteOccupiedRoom ?? CoinAttractRoomAt(target.netPos);
                if (coinRoom == null || targetRoom == null) host.coinAttractRoomUnknown++;
                // If the coin and the target are known to be in different rooms, the coin is
                // stopped rather than dragged across rooms. The target is still recorded so the
                // switch counter and time stay consistent. An unknown room on either side only
                // counts a statistic and falls through to the redirect.
                if (coinRoom != null && targetRoom != null && !ReferenceEquals(coinRoom, targetRoom))
                {
                    __instance.specRigidbody.Velocity = Vector2.zero;
                    if (wc.attractSlot != chosen) { wc.attractSlot = chosen; wc.attractSince = now; host.coinAttractSwitches++; }
                    host.coinAttractFreezes++;
                    return;
                }
                Vector2 toTarget = (Vector2)target.netPos - coinPos;
                // The coin is effectively at the target already; normalizing a near-zero vector
                // would give no usable direction.
                if (toTarget.sqrMagnitude < 0.0001f) return;
                if (wc.attractSlot != chosen)
                {
                    wc.attractSlot = chosen; wc.attractSince = now; host.coinAttractSwitches++;
                    // Only the first 64 switches are logged, to bound log volume.
                    if (host.coinAttractSwitches <= 64L)
                        host.LogBoth("COIN-ATTRACT coin=" + wc.coinId + " slot=" + chosen + " mode=redirect" +
                                     " dRemote=" + toTarget.magnitude.ToString("F1") +
                                     " poseAge=" + (now - target.poseUpdatedAt).ToString("F2") +
                                     " live=" + coinPos);
                }
                // Keeps the speed the game computed but points it at the remote player's network
                // position.
                __instance.specRigidbody.Velocity = toTarget.normalized * velocity.magnitude;
                host.coinAttractRedirects++;
            }
            catch (Exception inner)
            {
                // Errors are logged at most four times. The counter only grows while it is below
                // 4, and a failure while logging is itself swallowed.
                if (host != null && host.coinAttractErrors < 4) { host.coinAttractErrors++; try { host.LogBoth("Coin attract postfix failed: " + inner.Message); } catch (Exception) { } }
            }
        }
        /// <summary>
        /// Housekeeping for attraction: it resets the mover cache when the coin set changed and
        /// drops attract targets that are no longer valid. At most 64 coins are audited per call.
        /// </summary>
        private void TickCoinAttract(float now)
        {
            if (worldCoins.Count == 0) return;
            if (coinAttractMoverCoin.Count > 512 || (coinAttractCacheCoinCount >= 0 && coinAttractCacheCoinCount != worldCoins.Count))
            { coinAttractMoverCoin.Clear(); coinAttractCacheResets++; }
            coinAttractCacheCoinCount = worldCoins.Count;
            int audited = 0;
            foreach (var kv in worldCoins)
            {
                if (++audited > 64) break;
                WorldCoin w = kv.Value;
                if (w.attractSlot < 0) continue;
                // A coin that left phase 1 or lost its pickup object can no longer be steered.
                if (w.phase != 1 || w.pickup == null) { w.attractSlot = -1; continue; }
                Peer target;
                // The target must still exist, have a position, be on the coin's floor and have a
                // pose no older than 0.35 seconds, the same freshness rule as the postfix.
                if (!remotePlayers.TryGetValue(w.attractSlot, out target) || target == null ||
                    !target.hasPos || target.floor != w.floor ||
                    now - target.poseUpdatedAt > 0.35f)
                { w.attractSlot = -1; coinAttractTargetClears++; }
            }
        }
        /// <summary>
        /// Advances the host's compaction cut only when the ledger is at capacity and fully
        /// consistent with world coins. It then snapshots the grounded coins, replaces all
        /// deliveries with that snapshot for every connected slot, and only after that compacts
        /// ledger records behind the new frontier. Any mismatch returns false with nothing changed.
        /// </summary>
        private bool TryAdvanceHostCoinCut()
        {
            TryRolloverHostCoins();
            if (pendingCoinExpirations.Count != 0) return false;
            if (!hosting || !sessionStarted || hostFloorCounter < 1 ||
                !coinTerminals.AtCapacity || coinBaselineSequence == ulong.MaxValue ||
                worldCoins.Count > 1024) return false;
            uint frontier = coinTerminals.CutRevision;
            int grounded = 0;
            foreach (var kv in coinTerminals.SnapshotRecords())
            {
                CoinTerminalLedger.Record record = kv.Value;
                // Every record must be keyed by its own non-zero id and carry a non-zero revision.
                if (record.CoinId == 0 || record.CoinId != kv.Key || record.Revision == 0) return false;
                if (record.Revision > frontier) frontier = record.Revision;
                // State 1 records are grounded coins and must match a finite-positioned phase 1
                // world coin on the current floor at the same revision; only states 3 and 4 are
                // accepted otherwise.
                if (record.State == 1)
                {
                    WorldCoin world;
                    if (!worldCoins.TryGetValue(kv.Key, out world) || world == null ||
                        world.coinId != kv.Key || world.revision != record.Revision ||
                        world.phase != 1 || world.floor != hostFloorCounter ||
                        float.IsNaN(world.position.x) || float.IsInfinity(world.position.x) ||
                        float.IsNaN(world.position.y) || float.IsInfinity(world.position.y)) return false;
                    grounded++;
                }
                else if (record.State != 3 &&
                         record.State != 4) return false;
            }
            // Every world coin must be accounted for by a grounded record, and the frontier must
            // move past the current cut, otherwise there is nothing to compact.
            if (grounded != worldCoins.Count || frontier <= coinTerminals.CutRevision)
                return false;
            byte[] baseline = BuildCoinBaseline(null);
            if (!CoinBaselineWire.ValidPayload(baseline)) return false;
            // Overwrites the four bytes at offset 38 of the built payload with the frontier.
            Array.Copy(BitConverter.GetBytes(frontier), 0, baseline, 38, 4);
            // The snapshot is built with sequence+1 before the field is incremented, so both hold
            // the same value.
            var snapshot = new CoinBaselineWire.Snapshot(baseline, coinBaselineSequence + 1, hostFloorCounter, frontier);
            coinBaselineSequence++;
            coinBaselineDeliveries.Clear();
            for (int targetSlot = 1; targetSlot <= 3; targetSlot++)
            {
                Peer peer = FindPeerBySlot(targetSlot);
                if (peer != null && peer.assignedSlot == targetSlot && peer.handle.IsValid)
                    coinBaselineDeliveries[targetSlot] = new CoinBaselineDelivery
                    { peer = peer, incarnation = peer.incarnationId,
                      wire = wireSessionId, epoch = sessionEpoch, snapshot = snapshot };
            }
            // Compaction comes last, after the snapshot holding these coins already exists.
            coinTerminals.CompactBehindCut(frontier);
            return true;
        }
        /// <summary>
        /// Queues a full baseline for one peer in slots 1 to 3. It first tries to advance the cut,
        /// which may already have queued a delivery for this peer. It does nothing if a delivery to
        /// the same peer incarnation, session, epoch and floor is pending.
        /// </summary>
        private void QueueCoinBaseline(Peer peer)
        {
            TryRolloverHostCoins();
            if (pendingCoinExpirations.Count != 0) return;
            if (!hosting || !sessionStarted || peer == null || peer.assignedSlot < 1 ||
                peer.assignedSlot > 3 || !peer.handle.IsValid) return;
            if (hostFloorCounter < 1) return;
            TryAdvanceHostCoinCut();
            CoinBaselineDelivery current;
            if (coinBaselineDeliveries.TryGetValue(peer.assignedSlot, out current) &&
                ReferenceEquals(current.peer, peer) && current.incarnation == peer.incarnationId &&
                current.epoch == sessionEpoch && current.wire == wireSessionId &&
                current.snapshot.floor == hostFloorCounter) return;
            if (coinBaselineSequence == ulong.MaxValue) return;
            uint frontier = coinTerminals.CutRevision;
            // The snapshot's frontier is the highest revision among the cut and all live records.
            foreach (var kv in coinTerminals.SnapshotRecords())
                if (kv.Value.Revision > frontier) frontier = kv.Value.Revision;
            byte[] baseline = BuildCoinBaseline(null);
            if (!CoinBaselineWire.ValidPayload(baseline)) return;
            var snapshot = new CoinBaselineWire.Snapshot(
                baseline, ++coinBaselineSequence, hostFloorCounter, frontier);
            coinBaselineDeliveries[peer.assignedSlot] = new CoinBaselineDelivery
            {
                peer = peer, incarnation = peer.incarnationId,
                wire = wireSessionId, epoch = sessionEpoch, snapshot = snapshot,
            };
        }
        /// <summary>
        /// Sends at most one chunk per slot every 0.1 seconds. A delivery is dropped when the peer
        /// in that slot was replaced or reconnected, or when the session, epoch or floor changed,
        /// so a stale snapshot is never finished.
        /// </summary>
        private void TickCoinBaselineTransfers(float now)
        {
            TryRolloverHostCoins();
            if (pendingCoinExpirations.Count != 0) return;
            if (!hosting || !sessionStarted) return;
            for (int targetSlot = 1; targetSlot <= 3; targetSlot++)
            {
                CoinBaselineDelivery delivery;
                if (!coinBaselineDeliveries.TryGetValue(targetSlot, out delivery)) continue;
                Peer peer = FindPeerBySlot(targetSlot);
                if (!ReferenceEquals(peer, delivery.peer) || peer == null ||
                    peer.incarnationId != delivery.incarnation || sessionEpoch != delivery.epoch ||
                    wireSessionId != delivery.wire || hostFloorCounter != delivery.snapshot.floor)
                { coinBaselineDeliveries.Remove(targetSlot); continue; }
                if (now < delivery.nextAt) continue;
                delivery.nextAt = now + 0.100f;
                SendResult result = TrySendTo(
                    WrapRunPacket(delivery.snapshot.Packet(delivery.cursor)), peer.handle);
                // Only these two results advance the cursor; any other result retries the same
                // chunk on the next interval.
                if (result == SendResult.Sent || result == SendResult.BufferConsumed)
                {
                    delivery.cursor++;
                    if (delivery.cursor == delivery.snapshot.Count)
                        coinBaselineDeliveries.Remove(targetSlot);
                }
            }
        }
        /// <summary>
        /// Client side of the baseline transfer. Any chunk the receiver does not reject marks the
        /// income and live-coin state as uninstalled and withdraws gameplay readiness. Each
        /// incomplete chunk calls RequestIncomeBaseline, and only a completed snapshot is applied.
        /// </summary>
        private void HandleCoinBaselineChunk(byte[] packet)
        {
            if (!IsClient || !sessionStarted) return;
            byte[] coinBytes;
            var result = coinBaselineReceiver.Accept(
                packet, wireSessionId, sessionEpoch, myFloor, out coinBytes);
            if (result == CoinBaselineWire.Result.Rejected) return;
            incomeBaselineInstalled = false;
            liveCoinsInstalled = false;
            if (recoveryReadiness.GameplayAllowed)
                recoveryReadiness.CancelInstall("coin-snapshot-pending");
            if (result != CoinBaselineWire.Result.Complete)
            {
                RequestIncomeBaseline("coin-snapshot-incomplete");
                return;
            }
            coinSnapshotApplying = true;
            // The frontier of the completed snapshot is kept as the revision boundary while
            // HandleCoinBaseline applies it.
            coinSnapshotRevisionBoundary = coinBaselineReceiver.Frontier;
            try { HandleCoinBaseline(coinBytes); }
            finally { coinSnapshotApplying = false; }
        }
        /// <summary>
        /// A new receiver discards any partly reassembled snapshot, and the sequence restarts from
        /// 0.
        /// </summary>
        private void ResetCoinBaselineTransfers()
        {
            coinBaselineDeliveries.Clear();
            coinBaselineReceiver = new CoinBaselineWire.Receiver();
            coinBaselineSequence = 0;
            coinSnapshotApplying = false;
            coinSnapshotRevisionBoundary = 0;
        }
        /// <summary>
        /// Appends an 8-byte generation trailer; passing 0 stamps the current coinNamespace. For
        /// example, a 10-byte payload becomes 18 bytes with the generation in bytes 10 to 17, in
        /// BitConverter's native byte order.
        /// </summary>
        private byte[] StampCoinPacket(byte[] payload, ulong generation = 0)
        {
            var framed = new byte[payload.Length + 8];
            Buffer.BlockCopy(payload, 0, framed, 0, payload.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(generation == 0 ? coinNamespace : generation),
                             0, framed, payload.Length, 8);
            return framed;
        }
        private static bool UnpackCoinPacket(ref byte[] packet, out ulong generation)
        {
            generation = 0;
            // The minimum of 14 bytes covers header bytes 0 to 5 plus the 8-byte generation
            // trailer. Byte 5 must be the WireRevision marker.
            if (packet == null || packet.Length < 14 || packet[5] != WireRevision) return false;
            // A zero generation is never valid, so an unstamped packet is rejected here.
            generation = BitConverter.ToUInt64(packet, packet.Length - 8);
            if (generation == 0) return false;
            // Replaces the caller's array with a trimmed copy, so later offsets index the payload
            // alone.
            var legacy = new byte[packet.Length - 8];
            Buffer.BlockCopy(packet, 0, legacy, 0, legacy.Length);
            packet = legacy;
            return true;
        }
        /// <summary>
        /// Here size is the payload length without the trailer, so a 57-byte payload must arrive as
        /// exactly 65 bytes.
        /// </summary>
        private static bool IsCompleteCoinPacket(byte[] packet, int size)
        {
            return packet != null && packet.Length == size + 8 && packet[5] == WireRevision &&
                   BitConverter.ToUInt64(packet, size) != 0;
        }
        /// <summary>
        /// Strips the generation and returns true only for acknowledgements or packets from the
        /// current namespace. A mismatched packet on the host makes it queue a fresh baseline for
        /// that peer. On a client, an older-generation income commit that is already applied is
        /// re-acknowledged; every other mismatch holds coin grants.
        /// </summary>
        private bool AcceptCoinPacket(ref byte[] packet, Peer peer = null,
                                      bool acknowledgement = false)
        {
            ulong generation;
            if (!UnpackCoinPacket(ref packet, out generation)) return false;
            if (acknowledgement || generation == coinNamespace) return true;
            if (hosting)
            {
                if (peer != null) QueueCoinBaseline(peer);
                return false;
            }
            if (generation < coinNamespace)
            {
                // Only message type 66 with a 65-byte payload, after the trailer was removed, is
                // decoded as an income commit, using the fixed offsets below.
                if (packet[4] != 66 || packet.Length != 65) return false;
                WalletApplication wallet = LocalWallet();
                var commit = new IncomeCommit
                {
                    BranchId = EnvelopeCodec.ReadGuid(packet, 6),
                    CommitSeq = BitConverter.ToUInt64(packet, 22),
                    CumulativeEarned = BitConverter.ToInt64(packet, 30),
                    CoinId = BitConverter.ToUInt32(packet, 38),
                    ContentHash = BitConverter.ToUInt32(packet, 42),
                    CollectorSlot = packet[48],
                    SourceEventId = BitConverter.ToUInt64(packet, 49),
                    Ordinal = BitConverter.ToUInt32(packet, 57),
                    TerminalRevision = BitConverter.ToUInt32(packet, 61),
                };
                if (!commit.IsValid ||
                    commit.BranchId != wallet.BranchId) return false;
                // Both the sequence and the cumulative total are already covered by the wallet, so
                // the commit is re-acknowledged instead of applied again.
                if (commit.CommitSeq <= wallet.InMemoryAppliedCommit &&
                    commit.CumulativeEarned <= wallet.InMemoryAppliedEarned)
                { SendIncomeAck(commit.CommitSeq, WalletAckState()); return false; }
            }
            HoldCoinGrant();
            return false;
        }
        /// <summary>
        /// Once ledger revisions are exhausted, builds a replacement namespace in which grounded
        /// coins are renumbered from revision 2 upward. Coins awaiting expiration in phase 4 are
        /// dropped. All checks run before anything is installed, so a false return leaves state
        /// untouched.
        /// </summary>
        private bool TryRolloverHostCoins()
        {
            if (!hosting || !sessionStarted || hostFloorCounter < 1 ||
                hostFloorCounter > 65535 || !coinTerminals.RevisionExhausted ||
                coinNamespace == ulong.MaxValue || coinBaselineSequence == ulong.MaxValue ||
                worldCoins.Count > 1024) return false;
            var replacement = CoinTerminalLedger.CreateNamespace();
            // For example, three grounded coins get revisions 2, 3 and 4, and the snapshot
            // frontier becomes nextRevision-1 = 4; with none grounded, the frontier is 1.
            uint nextRevision = 2;
            var activeAfter = new HashSet<uint>();
            foreach (var kv in coinTerminals.SnapshotRecords())
            {
                CoinTerminalLedger.Record record = kv.Value;
                if (kv.Key == 0 || record.CoinId != kv.Key || record.Revision == 0) return false;
                if (record.State == 1)
                {
                    WorldCoin world;
                    if (!worldCoins.TryGetValue(kv.Key, out world) || world == null ||
                        world.coinId != kv.Key || world.revision != record.Revision) return false;
                    activeAfter.Add(kv.Key);
                    // A phase 4 coin that is pending expiration counts as accounted for but is not
                    // carried into the new ledger; it is removed further down.
                    if (pendingCoinExpirations.Contains(kv.Key) && world.phase == 4) continue;
                    if (world.phase == 1 && world.floor == hostFloorCounter &&
                        !float.IsNaN(world.position.x) && !float.IsInfinity(world.position.x) &&
                        !float.IsNaN(world.position.y) && !float.IsInfinity(world.position.y) &&
                        replacement.MarkGrounded(kv.Key, nextRevision++)) continue;
                    return false;
                }
                if (record.State != 3 &&
                    record.State != 4) return false;
            }
            // Every world coin and every pending expiration must have been matched by a grounded
            // record, or the rollover is abandoned.
            foreach (var kv in worldCoins) if (!activeAfter.Contains(kv.Key)) return false;
            foreach (uint id in pendingCoinExpirations)
                if (!activeAfter.Contains(id) || worldCoins[id].phase != 4) return false;
            // checked cannot overflow here because coinNamespace == MaxValue already returned
            // false above.
            byte[] replacementBaseline = BuildCoinBaseline(replacement, checked(coinNamespace + 1));
            if (!CoinBaselineWire.ValidPayload(replacementBaseline)) return false;
            var snapshot = new CoinBaselineWire.Snapshot(
                replacementBaseline, coinBaselineSequence + 1, hostFloorCounter, nextRevision - 1);
            coinTerminals.InstallPreparedBaseline(replacement);
            coinNamespace++;
            coinBaselineSequence++;
            // Iterates over a copy because expiring coins are removed from worldCoins inside the
            // loop; survivors take their new revision from the installed ledger.
            foreach (WorldCoin world in new List<WorldCoin>(worldCoins.Values))
            {
                if (pendingCoinExpirations.Contains(world.coinId)) { RetireCoinView(world); worldCoins.Remove(world.coinId); }
                else world.revision = coinTerminals.RevisionOf(world.coinId);
            }
            foreach (CoinFlight flight in coinFlights) RetireCoinView(flight.coin);
            coinFlights.Clear(); pendingCoinExpirations.Clear(); coinRemoveResends.Clear(); coinClaims.Clear();
            // Announce receipts are restamped to the new revisions, using 1 when the coin has no
            // revision in the new ledger.
            foreach (AnnounceWindow window in announceWindows.Values)
            {
                if (window == null || window.Active.Count == 0) continue;
                announcePruneScratch.Clear();
                foreach (uint coinId in window.Active.Keys) announcePruneScratch.Add(coinId);
                for (int i = 0; i < announcePruneScratch.Count; i++)
                {
                    uint coinId = announcePruneScratch[i];
                    AnnounceReceipt receipt = window.Active[coinId];
                    if (receipt.CoinId == 0) continue;
                    uint current = coinTerminals.RevisionOf(receipt.CoinId);
                    receipt.Revision = current == 0 ? 1 : current;
                    window.Active[coinId] = receipt;
                }
            }
            // Deliveries of the old namespace are discarded, and every connected slot gets the new
            // snapshot.
            coinBaselineDeliveries.Clear();
            for (int targetSlot = 1; targetSlot <= 3; targetSlot++)
            {
                Peer peer = FindPeerBySlot(targetSlot);
                if (peer != null && peer.assignedSlot == targetSlot && peer.handle.IsValid)
                    coinBaselineDeliveries[targetSlot] = new CoinBaselineDelivery
                    { peer = peer, incarnation = peer.incarnationId,
                      wire = wireSessionId, epoch = sessionEpoch, snapshot = snapshot };
            }
            return true;
        }
        /// <summary>
        /// Harmony prefix: returning false skips the original and yields a null knockback. Outside
        /// shadow action and effect scopes the original always runs. Inside them, only a host that
        /// is not also a client, during a shadow effect, against a living AI actor, keeps the
        /// knockback.
        /// </summary>
        public static bool ShadowSourcedKnockbackPrefix(KnockbackDoer __instance,
                                                        ref ActiveKnockbackData __result)
        {
            if (shadowActionDepth == 0 && shadowEffectDepth == 0) return true;
            EtgMultiplayerPlugin plugin = Instance;
            AIActor actor = __instance != null ? __instance.aiActor : null;
            if (plugin != null && plugin.hosting && !plugin.IsClient && shadowEffectDepth > 0 &&
                actor != null && actor.healthHaver != null && !actor.healthHaver.IsDead)
                return true;
            __result = null;
            return false;
        }

        /// <summary>
        /// Returns 0 only when the owner is this machine's primary player, and -1 for anything
        /// else.
        /// </summary>
        private int LocalCombatOwnerSlot(GameActor owner)
        {
            if (!(owner is PlayerController) || !GameManager.HasInstance ||
                owner != GameManager.Instance.PrimaryPlayer)
                return -1;
            return 0; // the local machine can label only its own player slot
        }

        /// <summary>
        /// Records the session, epoch and floor current at capture time so NativeCombatOwnerSlot
        /// can detect a stale owner later. Slots 0 and below carry an empty participant.
        /// </summary>
        private NativeCombatOwner CaptureNativeCombatOwner(int slot, bool relayOnClient)
        {
            return new NativeCombatOwner
            {
                plugin = this,
                slot = slot,
                floor = IsClient ? myFloor : hostFloorCounter,
                session = wireSessionId,
                epoch = sessionEpoch,
                participant = slot > 0 ? ParticipantForSlot(slot) : Guid.Empty,
                relayOnClient = relayOnClient,
            };
        }

        /// <summary>
        /// Returns null when no owner was entered on this thread or it belongs to another plugin
        /// instance. Returns -1 when the session, epoch or floor has changed or the slot now
        /// belongs to a different participant, and the captured slot otherwise.
        /// </summary>
        private int? NativeCombatOwnerSlot()
        {
            NativeCombatOwner owner = nativeCombatOwner;
            if (owner == null || owner.plugin != this) return null;
            bool validParticipant = owner.slot <= 0 ||
                (owner.participant != Guid.Empty && ParticipantForSlot(owner.slot) == owner.participant);
            if (owner.session != wireSessionId || owner.epoch != sessionEpoch ||
                owner.floor != (IsClient ? myFloor : hostFloorCounter) || !validParticipant)
                return -1;
            return owner.slot;
        }

        /// <summary>
        /// On the host, a recorded death owner is mapped back to whichever slot 0 to 3 that
        /// participant holds now, or -1 if none. Otherwise the fallback actor decides.
        /// </summary>
        private int PinballOwnerSlot(SpeculativeRigidbody body, GameActor fallback)
        {
            if (!IsClient && body != null && body.healthHaver != null &&
                nativeCombatDeathOwners.TryGetValue(body.healthHaver, out Guid owner))
            {
                for (int slot = 0; slot <= 3; slot++)
                    if (ParticipantForSlot(slot) == owner) return slot;
                return -1;
            }
            return LocalCombatOwnerSlot(fallback);
        }

        /// <summary>
        /// Sets the thread's owner only while a session is running, leaving it unchanged otherwise.
        /// It returns the previous owner so the caller can restore it after the combat call.
        /// </summary>
        private static NativeCombatOwner EnterNativeCombatOwner(GameActor owner, bool relayOnClient)
        {
            NativeCombatOwner previous = nativeCombatOwner;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted)
                nativeCombatOwner = plugin.CaptureNativeCombatOwner(
                    plugin.LocalCombatOwnerSlot(owner), relayOnClient);
            return previous;
        }
    }
}
