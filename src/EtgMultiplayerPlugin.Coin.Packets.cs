/*
 * Runs the client side of coin announcing and encodes the coin wire packets. Each tick,
 * TickClientAnnounces walks the announcedCoins table (keyed by local token), drops entries whose
 * pickup is gone, inactive too long, or adopted and finished, then resends unadopted announces in
 * a rotating order and drains the first-send queue under a shared per-tick cap. BuildCoinAnnounce
 * stamps each announce with the lowest unadopted token, which it keeps from the shared
 * minUnadoptedCoinToken. HandleCoinLedger decodes the 65-byte ledger layout that BuildCoinLedger
 * writes and turns it into an IncomeCommit. Every builder starts with Magic in bytes 0-3, a type
 * byte at 4 and WireRevision at 5, and passes the result through StampCoinPacket.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        private const int WeaponMuzzleOverrideOffset = 70;
        /// <summary>
        /// Start position of the fair retry pass within this tick's key snapshot; it moves forward
        /// by one each tick, modulo the snapshot size.
        /// </summary>
        private int coinAnnounceRetryCursor;
        
        // COIN STATE (adopted replicas keyed by host id; announced table keyed by
        // local token until the host assigns an id).
        private long coinAnnounceStarved;
        /// <summary>
        /// Diagnostic counters that only increase; the starved counter grows once per token, when
        /// it first reaches 40 unanswered attempts.
        /// </summary>
        private long coinAnnounceRetries;
        /// <summary>
        /// Counts personal coins (personalOwnerSlot &gt;= 0) that vanished or stayed inactive
        /// before adoption; these are dropped without a log line.
        /// </summary>
        private long coinAnnouncePersonalExpired;
        private long coinAnnounceVanished;
        /// <summary>
        /// Counts ledger packets dropped because their branch Guid differed from IncomeBranch().
        /// </summary>
        private long incomeStaleBranchRejects;
        /// <summary>
        /// Tokens still waiting for their first announce. Entries can go stale, and the drain loop
        /// discards any whose state no longer needs a first send.
        /// </summary>
        private readonly Queue<uint> pendingAnnounceSendQueue = new Queue<uint>();
        /// <summary>
        /// Snapshot of announcedCoins keys, so the loop can read the table while removals wait in
        /// coinAnnounceDeadKeys; the retry pass reuses it, and TryGetValue skips tokens removed in
        /// between.
        /// </summary>
        private readonly List<uint> coinAnnounceScratchKeys = new List<uint>();
        private uint nextCoinAnnounceToken;
        private void TickClientAnnounces(float now)
        {
            // Pruning runs before the client check, so it also happens when this side is not a
            // client.
            PruneRejectedCoinObjects(now);
            if (!IsClient)
                return;
            // With nothing announced, the queue and the minimum token are reset; 0 marks that no
            // minimum exists.
            if (announcedCoins.Count == 0)
            {
                if (pendingAnnounceSendQueue.Count > 0)
                    pendingAnnounceSendQueue.Clear();
                minUnadoptedCoinToken = 0u;
                return;
            }
            coinAnnounceDeadKeys.Clear();
            coinAnnounceScratchKeys.Clear();
            foreach (KeyValuePair<uint, AnnouncedCoin> kv in announcedCoins)
                coinAnnounceScratchKeys.Add(kv.Key);
            bool deadMinimum = false;
            for (int k = 0; k < coinAnnounceScratchKeys.Count; k++)
            {
                uint token = coinAnnounceScratchKeys[k];
                AnnouncedCoin state;
                if (!announcedCoins.TryGetValue(token, out state))
                    continue;
                if (state.adoptedCoinId != 0u)
                {
                    // Identity is immutable after adoption. A missing replica is
                    // only successful when the host delivered an authoritative
                    // collect/remove/stale terminal for that same host id.
                    bool completed = TryCompleteAdoptedCoin(token, state);
                    // A missing pickup on an adopted coin counts as vanished only if the host
                    // neither holds a replica nor recorded a terminal for that id; the token is
                    // dropped in both cases.
                    if (!completed &&
                        (state.pickup == null ||
                         state.pickup.gameObject == null))
                    {
                        bool hasReplica = worldCoins.ContainsKey(state.adoptedCoinId);
                        bool terminal = coinTerminals.IsTerminal(state.adoptedCoinId);
                        if (!hasReplica && !terminal)
                        {
                            coinAnnounceVanished++;
                            // Log throttle: the first 8 occurrences, then every 64th (64, 128,
                            // ...).
                            if (coinAnnounceVanished <= 8 ||
                                (coinAnnounceVanished % 64L) == 0)
                                LogBoth("COIN-ANNOUNCE-VANISHED token=" + token +
                                    " coinId=" + state.adoptedCoinId +
                                    " hasReplica=0 terminal=0 personal=" +
                                    state.personalOwnerSlot + " inactive=0 count=" +
                                    coinAnnounceVanished);
                            // The income baseline is re-requested because the adopted coin
                            // disappeared with no host outcome to account for it.
                            RequestIncomeBaseline("coin-adopt-vanished");
                        }
                        coinAnnounceDeadKeys.Add(token);
                    }
                    continue;
                }
                if (state.pickup == null ||
                    state.pickup.gameObject == null)
                {
                    if (state.personalOwnerSlot >= 0)
                    {
                        // Personal income may expire silently before adoption.
                        coinAnnouncePersonalExpired++;
                    }
                    else
                    {
                        coinAnnounceVanished++;
                        if (coinAnnounceVanished <= 8 ||
                            (coinAnnounceVanished % 64L) == 0)
                            LogBoth("COIN-ANNOUNCE-VANISHED token=" + token +
                                " coinId=0 hasReplica=0 terminal=0 personal=-1 inactive=0 count=" +
                                coinAnnounceVanished);
                    }
                    coinAnnounceDeadKeys.Add(token);
                    // Removing the current minimum token means minUnadoptedCoinToken must be
                    // recomputed after the removals below.
                    if (token == minUnadoptedCoinToken)
                        deadMinimum = true;
                    continue;
                }
                // Inactive pickups get a 3-second grace measured from the first tick that saw them
                // inactive. For example, first seen inactive at now=10.0, the token is dropped on
                // the first tick with now >= 13.0; reactivating sooner resets the timer to 0.
                if (!state.pickup.gameObject.activeInHierarchy)
                {
                    if (state.inactiveSince <= 0f)
                    {
                        state.inactiveSince = now;
                    }
                    else if (now - state.inactiveSince >= 3f)
                    {
                        if (state.personalOwnerSlot >= 0)
                        {
                            coinAnnouncePersonalExpired++;
                        }
                        else
                        {
                            coinAnnounceVanished++;
                            if (coinAnnounceVanished <= 8 ||
                                (coinAnnounceVanished % 64L) == 0)
                                LogBoth("COIN-ANNOUNCE-VANISHED token=" + token +
                                    " coinId=0 hasReplica=0 terminal=0 personal=-1 inactive=1 count=" +
                                    coinAnnounceVanished);
                        }
                        coinAnnounceDeadKeys.Add(token);
                        if (token == minUnadoptedCoinToken)
                            deadMinimum = true;
                    }
                    continue;
                }
                else if (state.inactiveSince > 0f)
                {
                    state.inactiveSince = 0f;
                }
            }
            // Removal waits until after the walk so the dictionary is not changed during the scan.
            for (int k = 0; k < coinAnnounceDeadKeys.Count; k++)
                announcedCoins.Remove(coinAnnounceDeadKeys[k]);
            coinAnnounceDeadKeys.Clear();
            if (deadMinimum)
                RecomputeMinUnadoptedCoinToken();
            // Fair rotating retry, capped per tick.
            int retriesThisTick = 0;
            {
                // reciprocalSent is shared by retries (at most 16) and first sends, giving at most
                // 24 packets per tick; after a full retry pass, at least 8 first sends can still
                // go out.
                int reciprocalSent = 0;
                int scratchCount = coinAnnounceScratchKeys.Count;
                if (scratchCount > 0)
                {
                    // Example: with 5 keys and cursor 7, start is 2 and the order is 2,3,4,0,1;
                    // the cursor then becomes 3, whatever number was actually sent.
                    int start = coinAnnounceRetryCursor % scratchCount;
                    for (int offset = 0; offset < scratchCount &&
                        retriesThisTick < 16 && reciprocalSent < 24; offset++)
                    {
                        uint token = coinAnnounceScratchKeys[(start + offset) % scratchCount];
                        AnnouncedCoin state;
                        // Only unadopted, already first-sent, live, active coins whose backoff has
                        // expired are retried.
                        if (!announcedCoins.TryGetValue(token, out state) || state.adoptedCoinId != 0u ||
                            state.initialSendPending ||
                            state.pickup == null || state.pickup.gameObject == null ||
                            !state.pickup.gameObject.activeInHierarchy || now < state.nextAttemptAt)
                            continue;
                        // Starvation is flagged and logged once at 40 attempts, but retries go on
                        // at the slower rate.
                        if (state.attempts >= 40 && !state.starved)
                        {
                            state.starved = true;
                            coinAnnounceStarved++;
                            LogBoth("Coin announce token " + state.token +
                                " unanswered: the coin stays held (recovery required).");
                        }
                        state.attempts++;
                        // Backoff: attempts 1 to 40 wait 1 s; from attempt 41 on, 2.5 s.
                        state.nextAttemptAt = now + (state.attempts > 40 ? 2.5f : 1f);
                        coinAnnounceRetries++;
                        SendWorldPacket(BuildCoinAnnounce(state, state.pickup), manualPeer);
                        retriesThisTick++; reciprocalSent++;
                    }
                    coinAnnounceRetryCursor = (start + 1) % scratchCount;
                }
                coinAnnounceScratchKeys.Clear();
                int firstSendDrained = 0;
                while (pendingAnnounceSendQueue.Count > 0 &&
                    firstSendDrained < 24 && reciprocalSent < 24)
                {
                    // Stale queue entries are consumed and do not count toward the caps.
                    uint token = pendingAnnounceSendQueue.Dequeue(); AnnouncedCoin state;
                    if (!announcedCoins.TryGetValue(token, out state) || !state.initialSendPending ||
                        state.adoptedCoinId != 0u ||
                        state.pickup == null || state.pickup.gameObject == null) continue;
                    // Clearing initialSendPending hands the token to the retry pass, which waits
                    // at least 1 s before resending.
                    state.initialSendPending = false; state.nextAttemptAt = now + 1f;
                    SendWorldPacket(BuildCoinAnnounce(state, state.pickup), manualPeer); firstSendDrained++; reciprocalSent++;
                }
            }
        }
        /// <summary>
        /// Layout, 38 bytes: type 70, token 6-9, pickupObjectId 10-11, amount 12-13, position x/y
        /// 14-21, sourceEventId 22-29, ordinal 30-33, floor token 34-37.
        /// </summary>
        private byte[] BuildCoinAnnounce(AnnouncedCoin announced, CurrencyPickup coin)
        {
            byte[] p = new byte[38];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            p[4] = 70;
            p[5] = (byte)WireRevision;
            Array.Copy(BitConverter.GetBytes(announced.token), 0, p, 6, 4);
            Array.Copy(BitConverter.GetBytes(announced.pickupObjectId), 0, p, 10, 2);
            // The amount goes on the wire as an unchecked 16-bit value.
            Array.Copy(BitConverter.GetBytes((ushort)announced.amount), 0, p, 12, 2);
            // The position comes from the live transform; z is dropped by the Vector2 conversion.
            Vector2 pos = coin.transform.position;
            Array.Copy(BitConverter.GetBytes(pos.x), 0, p, 14, 4);
            Array.Copy(BitConverter.GetBytes(pos.y), 0, p, 18, 4);
            Array.Copy(BitConverter.GetBytes(announced.sourceEventId), 0, p, 22, 8);
            Array.Copy(BitConverter.GetBytes(announced.ordinal), 0, p, 30, 4);
            // Lowest still-unadopted token, never later than this announce's own token.
            uint floorToken = minUnadoptedCoinToken;
            // Floor fallback chain: the cached minimum, then a recomputed one, then
            // nextCoinAnnounceToken, then this token. The floor is then clamped so it never comes
            // after this token; for example, announcing token 5 with a floor of 9 sends 5.
            if (!IsValidCoinToken(floorToken))
            {
                RecomputeMinUnadoptedCoinToken();
                floorToken = minUnadoptedCoinToken;
            }
            if (!IsValidCoinToken(floorToken))
                floorToken = IsValidCoinToken(nextCoinAnnounceToken) ? nextCoinAnnounceToken : announced.token;
            if (floorToken != announced.token && !IsCoinTokenBefore(floorToken, announced.token))
                floorToken = announced.token;
            Array.Copy(BitConverter.GetBytes(floorToken), 0, p, 34, 4);
            return StampCoinPacket(p, 0UL);
        }
        private void HandleCoinLedger(byte[] packet)
        {
            // AcceptCoinPacket takes the packet by ref, so the length check below applies to the
            // buffer it leaves.
            if (!IsClient || !AcceptCoinPacket(ref packet, null, false))
                return;
            if (!IsClient || packet.Length != 65)
                return;
            Guid branch = EnvelopeCodec.ReadGuid(packet, 6);
            ulong seq = BitConverter.ToUInt64(packet, 22);
            long earned = BitConverter.ToInt64(packet, 30);
            uint hash = BitConverter.ToUInt32(packet, 38);
            uint coinId = BitConverter.ToUInt32(packet, 42);
            byte flags = packet[48];
            // A commit from any other income branch is counted and ignored.
            if (!branch.Equals(IncomeBranch()))
            {
                incomeStaleBranchRejects++;
                return;
            }
            IncomeCommit commit;
            // A ledger with no coin id only moves the income totals; it applies only on an
            // installed baseline and with a nonzero sequence.
            if (coinId == 0u)
            {
                if (!incomeBaselineInstalled ||
                    seq == 0UL)
                    return;
                commit = SyntheticCommit(branch, seq, earned, 0u, hash);
                ApplyIncomeCommit(commit, false);
                return;
            }
            // A coin-bearing commit that arrives before any baseline is dropped, and a baseline is
            // requested in its place.
            if (!incomeBaselineInstalled)
            {
                RequestIncomeBaseline("snapshot-before-baseline");
                return;
            }
            IncomeCommit candidate = SyntheticCommit(branch, seq, earned, coinId, hash);
            // Byte 48, read as flags, is used as the collector slot.
            candidate.CollectorSlot = flags;
            candidate.SourceEventId = BitConverter.ToUInt64(packet, 49);
            candidate.Ordinal = BitConverter.ToUInt32(packet, 57);
            candidate.TerminalRevision = BitConverter.ToUInt32(packet, 61);
            ApplyIncomeCommit(candidate, false);
        }
        // --- COIN-SPECIFIC BUILDERS ---
        private byte[] BuildCoinLedger(IncomeCommit commit)
        {
            // Layout, 65 bytes, type 69, matching the offsets HandleCoinLedger reads: branch 6-21,
            // seq 22-29, earned 30-37, hash 38-41, coinId 42-45, zero 46-47, slot 48,
            // sourceEventId 49-56, ordinal 57-60, terminal revision 61-64.
            byte[] p = new byte[65];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            p[4] = 69;
            p[5] = (byte)WireRevision;
            Array.Copy(commit.BranchId.ToByteArray(), 0, p, 6, 16);
            Array.Copy(BitConverter.GetBytes(commit.CommitSeq), 0, p, 22, 8);
            Array.Copy(BitConverter.GetBytes(commit.CumulativeEarned), 0, p, 30, 8);
            Array.Copy(BitConverter.GetBytes(commit.ContentHash), 0, p, 38, 4);
            Array.Copy(BitConverter.GetBytes(commit.CoinId), 0, p, 42, 4);
            Array.Copy(BitConverter.GetBytes((ushort)0), 0, p, 46, 2);
            p[48] = commit.CollectorSlot;
            Array.Copy(BitConverter.GetBytes(commit.SourceEventId), 0, p, 49, 8);
            Array.Copy(BitConverter.GetBytes(commit.Ordinal), 0, p, 57, 4);
            Array.Copy(BitConverter.GetBytes(commit.TerminalRevision), 0, p, 61, 4);
            return StampCoinPacket(p, 0UL);
        }
        private Vector2 CoinWirePose(WorldCoin coin)
        {
            if (coin == null) return Vector2.zero;
            // ReferenceEquals catches a true null, and Unity's overloaded != also treats a
            // destroyed pickup as null; only then is the live transform read, and non-finite
            // coordinates fall back to the stored position.
            if (!object.ReferenceEquals(coin.pickup, null) && coin.pickup != null)
            {
                Vector2 pos = coin.pickup.transform.position;
                if (IsFinite(pos.x) && IsFinite(pos.y)) return pos;
            }
            return coin.position;
        }

        /// <summary>
        /// Layout, 38 bytes, type 64: coinId 6-9, pickupObjectId 10-11, amount 12-13, pose 14-21,
        /// revision 22-25, sourceEventId 26-33, ordinal 34-37.
        /// </summary>
        private byte[] BuildCoinSpawn(WorldCoin coin)
        {
            byte[] p = new byte[38];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            p[4] = 64;
            p[5] = (byte)WireRevision;
            Array.Copy(BitConverter.GetBytes(coin.coinId), 0, p, 6, 4);
            Array.Copy(BitConverter.GetBytes(coin.pickupObjectId), 0, p, 10, 2);
            Array.Copy(BitConverter.GetBytes((ushort)coin.amount), 0, p, 12, 2);
            Vector2 wirePos = CoinWirePose(coin);
            Array.Copy(BitConverter.GetBytes(wirePos.x), 0, p, 14, 4);
            Array.Copy(BitConverter.GetBytes(wirePos.y), 0, p, 18, 4);
            Array.Copy(BitConverter.GetBytes(coin.revision), 0, p, 22, 4);
            Array.Copy(BitConverter.GetBytes(coin.sourceEventId), 0, p, 26, 8);
            Array.Copy(BitConverter.GetBytes(coin.ordinal), 0, p, 34, 4);
            return StampCoinPacket(p, 0UL);
        }

        /// <summary>
        /// Layout, 22 bytes, type 65: coinId 6-9, claimId 10-13, claim position x/y 14-21.
        /// </summary>
        private byte[] BuildCoinClaim(uint coinId, uint claimId, Vector2 at)
        {
            byte[] p = new byte[22];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            p[4] = 65;
            p[5] = (byte)WireRevision;
            Array.Copy(BitConverter.GetBytes(coinId), 0, p, 6, 4);
            Array.Copy(BitConverter.GetBytes(claimId), 0, p, 10, 4);
            Array.Copy(BitConverter.GetBytes(at.x), 0, p, 14, 4);
            Array.Copy(BitConverter.GetBytes(at.y), 0, p, 18, 4);
            return StampCoinPacket(p, 0UL);
        }

        /// <summary>
        /// Same 65-byte frame as the ledger, but type 66, with coinId at 38 and hash at 42 (swapped
        /// order), and the amount clamped to 0-10000 at 46, so 12000 sends 10000 and -3 sends 0.
        /// </summary>
        private byte[] BuildCoinGrant(IncomeCommit commit, int amount)
        {
            byte[] p = new byte[65];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            p[4] = 66;
            p[5] = (byte)WireRevision;
            Array.Copy(commit.BranchId.ToByteArray(), 0, p, 6, 16);
            Array.Copy(BitConverter.GetBytes(commit.CommitSeq), 0, p, 22, 8);
            Array.Copy(BitConverter.GetBytes(commit.CumulativeEarned), 0, p, 30, 8);
            Array.Copy(BitConverter.GetBytes(commit.CoinId), 0, p, 38, 4);
            Array.Copy(BitConverter.GetBytes(commit.ContentHash), 0, p, 42, 4);
            Array.Copy(BitConverter.GetBytes((ushort)Mathf.Clamp(amount, 0, 10000)), 0, p, 46, 2);
            p[48] = commit.CollectorSlot;
            Array.Copy(BitConverter.GetBytes(commit.SourceEventId), 0, p, 49, 8);
            Array.Copy(BitConverter.GetBytes(commit.Ordinal), 0, p, 57, 4);
            Array.Copy(BitConverter.GetBytes(commit.TerminalRevision), 0, p, 61, 4);
            return StampCoinPacket(p, 0UL);
        }

        /// <summary>
        /// Layout, 22 bytes, type 71: pairs the client token 6-9 with the host coinId 10-13 and its
        /// revision 14-17.
        /// </summary>
        private byte[] BuildCoinAdopt(uint token, uint coinId, uint revision)
        {
            byte[] p = new byte[22];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            p[4] = 71;
            p[5] = (byte)WireRevision;
            Array.Copy(BitConverter.GetBytes(token), 0, p, 6, 4);
            Array.Copy(BitConverter.GetBytes(coinId), 0, p, 10, 4);
            Array.Copy(BitConverter.GetBytes(revision), 0, p, 14, 4);
            return StampCoinPacket(p, 0UL);
        }

        /// <summary>
        /// Layout, 15 bytes, type 67: coinId 6-9, terminal state byte 10, revision 11-14.
        /// </summary>
        private byte[] BuildCoinRemove(uint coinId, uint revision, byte terminalState)
        {
            byte[] p = new byte[15];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            p[4] = 67;
            p[5] = (byte)WireRevision;
            Array.Copy(BitConverter.GetBytes(coinId), 0, p, 6, 4);
            p[10] = terminalState;
            Array.Copy(BitConverter.GetBytes(revision), 0, p, 11, 4);
            return StampCoinPacket(p, 0UL);
        }
    }
}
