/*
 * Keeps a client's coin income in step with the host and on disk, and rebuilds the client's coin
 * world from host baselines. A host-built baseline carries the branch, the committed sequence and
 * total, the terminal coin records and the rolling coins. The client checks it against its wallet
 * watermark, stages the terminal ledger, credits the baseline as one synthetic commit, replaces
 * the live coin table and replies with an ACK. Persistence is coalesced: RequestIncomePersist
 * records the in-memory watermark, TickIncomePersist starts at most one queued journal write, and
 * CompleteIncomeRecoveryWrite moves the wallet's durable watermark, retries failures and
 * acknowledges success. Single coin spawn advisories go through HandleCoinSpawn under the same
 * terminal and cut rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a 51-byte ACK before stamping: magic, type 68, wire revision, branch at 6, the
        /// acknowledged commit at 22, then the wallet's durable commit, durable earnings and
        /// revision, and the state byte at 50. In this file, state 0 follows a baseline install, 1
        /// follows a finished journal write or an older already-durable baseline, 2 marks a
        /// conflicting baseline, and 3 asks for a baseline.
        /// </summary>
        private void SendIncomeAck(ulong commitSeq, byte state)
        {
            // Only a started client with a positive slot sends ACKs; host and pre-session calls
            // return without counting.
            if (!IsClient || mySlot <= 0 || !sessionStarted) return;
            WalletApplication wallet = LocalWallet();
            byte[] packet = new byte[CoinGrantAckPacketSize];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 68;
            packet[5] = WireRevision;
            Array.Copy(IncomeBranch().ToByteArray(), 0, packet, 6, 16);
            Array.Copy(BitConverter.GetBytes(commitSeq), 0, packet, 22, 8);
            // Durable values are sent, not in-memory ones, so the reported watermark never runs
            // ahead of what the journal holds.
            Array.Copy(BitConverter.GetBytes(wallet.DurableAppliedCommit), 0, packet, 30, 8);
            Array.Copy(BitConverter.GetBytes(wallet.DurableAppliedEarned), 0, packet, 38, 8);
            Array.Copy(BitConverter.GetBytes(wallet.WalletRevision), 0, packet, 46, 4);
            packet[50] = state;
            incomeAcksSent++;
            SendRunPacket(StampCoinPacket(packet, 0), manualPeer);
        }

        /// <summary>
        /// Coalesces persistence requests: each call only moves the target watermark to the
        /// wallet's current in-memory values, and the write itself happens later in
        /// TickIncomePersist.
        /// </summary>
        private void RequestIncomePersist()
        {
            WalletApplication wallet = LocalWallet();
            persistCommitSeq = wallet.InMemoryAppliedCommit;
            persistCumulative = wallet.InMemoryAppliedEarned;
            // The 3-second delay starts only when nothing is pending or in flight; Math.Max keeps
            // a later time already set, such as a failure backoff.
            if (!incomePersistPending && !incomePersistInFlight)
                incomePersistAt = Math.Max(incomePersistAt, Time.unscaledTime + 3f);
            incomePersistPending = true;
        }

        private void TickIncomePersist(float now)
        {
            // Folding in a finished write first frees the single write slot before this tick
            // decides whether to start another.
            CompleteIncomeRecoveryWrite(now);
            // Only one journal write runs at a time; a failed write is retried
            // once its branch is current again.
            if (incomeRecoveryWrite != null || now < incomePersistAt ||
                (!incomePersistPending && (failedIncomeJournalBytes == null ||
                 failedIncomeJournalBranch != LocalWallet().BranchId)))
                return;
            // A pending request writes a fresh snapshot; otherwise the only remaining case is
            // rewriting the bytes of a failed journal for the current branch.
            if (incomePersistPending)
            {
                WalletApplication wallet = LocalWallet();
                // These fields describe the write in flight, so completion knows which wallet,
                // branch and watermark it confirmed.
                writingIncomeWallet = wallet;
                writingIncomeBranch = wallet.BranchId;
                writingIncomeCommit = persistCommitSeq;
                writingIncomeCumulative = persistCumulative;
                incomeRecoveryWrite = WriteIncomeJournal(
                    wallet, writingIncomeCommit, writingIncomeCumulative);
                // Called after the write is queued, so the wallet sees the persist start only once
                // a write exists.
                wallet.MarkPersistStarted();
            }
            else
            {
                // A retry has no wallet attached, so its completion only clears or re-records the
                // failed file and never touches the wallet or sends an ACK.
                writingIncomeWallet = null;
                writingIncomeBranch = failedIncomeJournalBranch;
                writingIncomePayload = failedIncomeJournalBytes;
                incomeRecoveryWrite = recoveryFileWriter.Enqueue(
                    failedIncomeJournalPath, 3, writingIncomePayload);
            }
            incomePersistPending = false;
            incomePersistInFlight = true;
            // Spaces the next write at least 3 seconds after this one starts, even if a new
            // request arrives meanwhile.
            incomePersistAt = now + 3f;
        }

        /// <summary>
        /// Blocks until the outstanding journal write finishes, then processes its result as a
        /// normal completion would.
        /// </summary>
        private void WaitForIncomeRecoveryWrite()
        {
            if (incomeRecoveryWrite == null) return;
            recoveryFileWriter.Wait(incomeRecoveryWrite);
            CompleteIncomeRecoveryWrite(Time.unscaledTime);
        }

        /// <summary>
        /// Runs only once the queued write reports completion; the slot and in-flight flag are
        /// cleared before the outcome is handled, so a new write can be scheduled.
        /// </summary>
        private void CompleteIncomeRecoveryWrite(float now)
        {
            if (incomeRecoveryWrite == null || !recoveryFileWriter.IsCompleted(incomeRecoveryWrite)) return;
            RecoveryFileWriter.Write completed = incomeRecoveryWrite;
            WalletApplication wallet = writingIncomeWallet;
            incomeRecoveryWrite = null;
            writingIncomeWallet = null;
            incomePersistInFlight = false;
            // A failure keeps the exact payload, path and branch, so TickIncomePersist can rewrite
            // the same bytes even after the wallet moves on.
            if (completed.Error != null)
            {
                failedIncomeJournalBytes = writingIncomePayload;
                failedIncomeJournalPath = completed.Path;
                failedIncomeJournalBranch = writingIncomeBranch;
                incomePersistFailures++;
                incomePersistAttempts++;
                // Backoff is 1.5 s for the first 40 consecutive failed attempts and 6 s after
                // that; any success resets the count.
                incomePersistAt = now + 1.5f * (incomePersistAttempts > 40 ? 4f : 1f);
            }
            else
            {
                // A success on the path that had failed clears the stored retry, so it is not
                // written again.
                if (completed.Path == failedIncomeJournalPath)
                {
                    failedIncomeJournalBytes = null; failedIncomeJournalPath = null;
                    failedIncomeJournalBranch = Guid.Empty;
                }
                incomePersistAttempts = 0;
            }
            writingIncomePayload = null;
            // A write for a wallet or branch that has since been replaced only logs its error; it
            // must not move the current wallet's watermark.
            if (!ReferenceEquals(wallet, LocalWallet()) || wallet.BranchId != writingIncomeBranch)
            {
                if (completed.Error != null)
                    LogBoth("Retired income journal write failed: " + completed.Error.Message);
                return;
            }
            if (completed.Error != null)
            {
                wallet.MarkPersistFailed();
                // Logs the 1st failure and every 10th, such as the 10th, 20th and 30th, to limit
                // log noise during long outages.
                if (incomePersistAttempts == 1 || incomePersistAttempts % 10 == 0)
                    LogBoth("Income journal write failed (" + incomePersistAttempts + "): " + completed.Error.Message +
                            " - the durable watermark stays at " + wallet.DurableAppliedCommit + "/" + wallet.DurableAppliedEarned);
                // A failed write leaves a request pending, so the next attempt after the backoff
                // writes the current snapshot.
                incomePersistPending = true;
            }
            else
            {
                // The durable watermark moves only to the values actually written, not to whatever
                // the wallet holds now.
                wallet.MarkPersistCompleted(writingIncomeCommit, writingIncomeCumulative);
                // If income arrived during the write, another write is needed. Example: written
                // 10/500, wallet now at 12/560, so pending becomes true, DeltaSincePersist is 60
                // and the new target is 12/560.
                incomePersistPending = wallet.InMemoryAppliedCommit != writingIncomeCommit ||
                                       wallet.InMemoryAppliedEarned != writingIncomeCumulative;
                if (incomePersistPending)
                {
                    wallet.Persist = 1;
                    wallet.DeltaSincePersist = wallet.InMemoryAppliedEarned - writingIncomeCumulative;
                    persistCommitSeq = wallet.InMemoryAppliedCommit;
                    persistCumulative = wallet.InMemoryAppliedEarned;
                }
                incomePersistWrites++;
                // The ACK carries the commit just made durable with state 1.
                if (IsClient) SendIncomeAck(writingIncomeCommit, 1);
            }
        }

        /// <summary>
        /// Serializes the journal as 40 bytes and queues it; the payload is kept in
        /// writingIncomePayload so a failure can be retried byte for byte.
        /// </summary>
        private RecoveryFileWriter.Write WriteIncomeJournal(
            WalletApplication wallet, ulong commitSeq, long cumulative)
        {
            // Layout: branch, commitSeq, cumulative, wallet revision and
            // participant hash, little-endian.
            byte[] payload = new byte[40];
            Array.Copy(wallet.BranchId.ToByteArray(), 0, payload, 0, 16);
            Array.Copy(BitConverter.GetBytes(commitSeq), 0, payload, 16, 8);
            Array.Copy(BitConverter.GetBytes(cumulative), 0, payload, 24, 8);
            Array.Copy(BitConverter.GetBytes(wallet.WalletRevision), 0, payload, 32, 4);
            Array.Copy(BitConverter.GetBytes((uint)participantId.GetHashCode()), 0, payload, 36, 4);
            writingIncomePayload = payload;
            return recoveryFileWriter.Enqueue(IncomeJournalPath(), 3, payload);
        }

        /// <summary>
        /// Lowers the wallet's durable watermark to match the journal file when the file is behind.
        /// It waits for any queued write first, so the file read reflects the last write.
        /// </summary>
        private void ReconcileIncomeJournal(WalletApplication preparedWallet = null)
        {
            WaitForIncomeRecoveryWrite();
            WalletApplication wallet = preparedWallet ?? LocalWallet();
            byte[] payload;
            // An unreadable file is logged and the wallet is left unchanged.
            try { payload = ReadRecoveryFile(IncomeJournalPath(), 3); }
            catch (Exception err) { LogBoth("Income journal unreadable: " + err.Message); return; }
            // A missing or short payload leaves the wallet unchanged; only the branch, commit and
            // cumulative fields, within the first 32 bytes, are read.
            if (payload == null || payload.Length < 36) return;
            Guid walletId = EnvelopeCodec.ReadGuid(payload, 0);
            ulong commitSeq = BitConverter.ToUInt64(payload, 16);
            long cumulative = BitConverter.ToInt64(payload, 24);
            // A file from another branch or with a negative total does not describe this wallet
            // and is ignored.
            if (!walletId.Equals(wallet.BranchId) || cumulative < 0L)
            {
                LogBoth("Income journal belongs to another branch (file=" + WireSessionKey.ShortId(walletId) +
                        " wallet=" + WireSessionKey.ShortId(wallet.BranchId) + "); ignored.");
                return;
            }
            // Nothing changes unless the file is behind on at least one value. Example: wallet
            // durable 12/560, file 14/400; earnings lag, so both values are taken from the file.
            if (commitSeq >= wallet.DurableAppliedCommit && cumulative >= wallet.DurableAppliedEarned) return;
            // The durable file lags what the restored wallet remembers: adopt
            // the file's watermark.
            incomeJournalLagging++;
            wallet.AdoptDurableWatermark(commitSeq, cumulative);
            LogBoth("Income journal lags the restored wallet: durable watermark lowered to " + commitSeq + "/" +
                    cumulative + " so no ACK can lead the file.");
        }

        /// <summary>
        /// Asks the host for a baseline by sending an ACK with state 3 and the in-memory commit, at
        /// most once every 2 seconds.
        /// </summary>
        private void RequestIncomeBaseline(string reason)
        {
            if (!IsClient || mySlot <= 0) return;
            float now = Time.unscaledTime;
            if (now < coinBaselineRequestAt) return;
            coinBaselineRequestAt = now + 2f;
            SendIncomeAck(LocalWallet().InMemoryAppliedCommit, 3);
            LogBoth("Income baseline requested (" + reason + ").");
        }

        /// <summary>
        /// Client handler for a host baseline; offsets are read from the unpacked packet, whose
        /// fixed header needs at least 46 bytes.
        /// </summary>
        private void HandleCoinBaseline(byte[] packet)
        {
            ulong incomingCoinNamespace;
            if (!IsClient || !UnpackCoinPacket(ref packet, out incomingCoinNamespace)) return;
            if (!IsClient || packet.Length < 46) return;
            Guid branch = EnvelopeCodec.ReadGuid(packet, 6);
            // An empty branch can never be installed and counts as a stale-branch reject.
            if (branch == Guid.Empty) { incomeStaleBranchRejects++; return; }
            // An older namespace on the same branch is stale; anything else
            // replaces the stream.
            if (incomingCoinNamespace < coinNamespace &&
                LocalWallet().BranchId.Equals(branch)) return;
            ulong commitSeq = BitConverter.ToUInt64(packet, 22);
            long cumulative = BitConverter.ToInt64(packet, 30);
            uint cutRevision = BitConverter.ToUInt32(packet, 38);
            int o = 42;
            // The count is read as UInt16, so it is never negative. The bound check also makes
            // sure the 2-byte coin count after the terminal rows is readable.
            int terminalCount = BitConverter.ToUInt16(packet, o); o += 2;
            if (terminalCount < 0 || o + terminalCount * 9 + 2 > packet.Length) { incomeProtocolErrors++; return; }
            int coinOffset = o + terminalCount * 9;
            int coinCount = BitConverter.ToUInt16(packet, coinOffset); coinOffset += 2;
            // Example: 2 terminal rows put the coin count at 62 and rows from 64, so 3 coins need
            // at least 172 bytes.
            if (coinCount < 0 || coinOffset + coinCount * 36 > packet.Length) { incomeProtocolErrors++; return; }
            if (!ValidateLiveCoinBaselineRows(packet, coinOffset, coinCount))
            {
                incomeProtocolErrors++;
                RequestIncomeBaseline("conflicting-coin-baseline");
                return;
            }
            // The incoming namespace is visible to the staging and install steps only for this
            // call; finally resets it even if installation throws.
            installingCoinNamespace = incomingCoinNamespace;
            try
            {
                InstallIncomeBaseline(commitSeq, cumulative, cutRevision, packet,
                                      o, terminalCount, coinOffset, coinCount, branch);
            }
            finally
            {
                installingCoinNamespace = 0UL;
            }
        }

        /// <summary>
        /// Rejects a baseline whose live rows have a zero coin id or repeat an id with different
        /// contents. Bytes 4 to 33 of each 36-byte row are compared; the last two bytes are not.
        /// </summary>
        private static bool ValidateLiveCoinBaselineRows(byte[] packet, int coinOffset, int coinCount)
        {
            if (coinCount == 0) return true;
            var payloads = new Dictionary<uint, int>();
            for (int i = 0; i < coinCount; i++)
            {
                int offset = coinOffset + i * 36;
                uint coinId = BitConverter.ToUInt32(packet, offset);
                if (coinId == 0) return false;
                int firstOffset;
                if (!payloads.TryGetValue(coinId, out firstOffset)) { payloads.Add(coinId, offset); continue; }
                // An identical repeated live coin is redundant; a conflicting
                // repeat rejects the whole baseline.
                for (int j = 4; j < 34; j++)
                {
                    if (packet[firstOffset + j] != packet[offset + j]) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Decides whether a host baseline may replace the client's wallet watermark, terminal
        /// ledger and live coins, then installs them and reports the outcome by ACK.
        /// </summary>
        private void InstallIncomeBaseline(ulong commitSeq, long cumulative, uint cutRevision,
                                            byte[] packet, int terminalOffset, int terminalCount,
                                            int coinOffset, int coinCount, Guid branch)
        {
            WalletApplication wallet = LocalWallet();
            // A different branch from the wallet, or from the branch that last won authority,
            // means the coin namespace is rebuilt from scratch.
            bool replaceCoinNamespace = !wallet.BranchId.Equals(branch) ||
                (incomeBranchAuthority != Guid.Empty && !incomeBranchAuthority.Equals(branch));
            if (wallet.BranchId == branch)
            {
                // An older baseline on the same branch installs nothing; the ACK says state 1 if
                // the durable watermark already covers it, else 0.
                if (commitSeq < wallet.InMemoryAppliedCommit)
                {
                    SendIncomeAck(commitSeq, wallet.DurableAppliedCommit >= commitSeq
                        ? (byte)1 : (byte)0);
                    return;
                }
                // Same commit with a different total, or a lower total, contradicts the wallet.
                // Example: wallet at 10/500, so baselines 10/480 and 12/490 get state 2, and
                // 12/560 proceeds.
                if ((commitSeq == wallet.InMemoryAppliedCommit &&
                     cumulative != wallet.InMemoryAppliedEarned) ||
                    cumulative < wallet.InMemoryAppliedEarned)
                {
                    incomeRecoverRequired++;
                    SendIncomeAck(wallet.InMemoryAppliedCommit, 2);
                    return;
                }
            }
            // Resolve every live coin template before granting authority, so
            // a single unknown pickup rejects the whole baseline.
            CurrencyPickup[] templates = coinCount == 0 ? null : new CurrencyPickup[coinCount];
            for (int i = 0; i < coinCount; i++)
            {
                int offset = coinOffset + i * 36;
                // Bytes 4 and 5 of each row hold the pickup id used to find the coin template.
                templates[i] = CoinPickupFromWire(BitConverter.ToUInt16(packet, offset + 4));
                if (templates[i] == null)
                {
                    incomeProtocolErrors++;
                    RequestIncomeBaseline("unknown-coin-pickup");
                    return;
                }
            }
            CoinTerminalLedger preparedTerminals;
            // Staging happens before anything is changed, so a rejected ledger leaves the wallet
            // and coin tables as they were.
            if (!TryPrepareBaselineCoinState(packet, terminalOffset, terminalCount,
                                             coinOffset, coinCount, cutRevision,
                                             out preparedTerminals, replaceCoinNamespace))
            {
                // Reject the whole baseline and keep the current wallet,
                // terminal set and live coin table.
                incomeBaselineInstalled = false;
                liveCoinsInstalled = false;
                if (recoveryReadiness.GameplayAllowed)
                    recoveryReadiness.CancelInstall("coin-baseline-ledger");
                // State 3 both reports the rejection and asks for another baseline.
                SendIncomeAck(wallet.InMemoryAppliedCommit, 3);
                return;
            }
            incomeBranchAuthority = branch;
            // Authority and the recovery barrier are set before the readiness check, so a
            // not-ready client keeps them while the wallet stays untouched and no ACK is sent.
            BeginRecoveryBarrier("income-baseline", (ushort)(IsClient ? myFloor : hostFloorCounter));
            bool applicationReady = IncomeApplicationReady(true);
            if (!applicationReady)
            {
                incomePendingNotReady++;
                return;
            }
            bool relabel = !wallet.BranchId.Equals(branch);
            // A restored wallet moving to a new branch adopts the baseline's
            // watermark directly instead of crediting its value again.
            if (relabel && incomeWalletRestored)
            {
                // Reset to the new branch first, so the adopted watermark belongs to the
                // baseline's branch.
                wallet.Reset(participantId, branch);
                wallet.AdoptPendingBaseline(
                    commitSeq, cumulative,
                    BaselineIdFrom(branch, commitSeq, cumulative));
                incomeBaselineId = wallet.PendingBaselineId;
                incomeBaselineInstalled = true;
                incomeBaselineRelabels++;
                InstallBaselineCoinState(
                    packet, terminalOffset, terminalCount, coinOffset, coinCount,
                    cutRevision, preparedTerminals, templates, replaceCoinNamespace);
                LogBoth("Income baseline adopted across branches: branch=" + WireSessionKey.ShortId(branch) +
                        " commit=" + commitSeq + " cumulative=" + cumulative + " (" + wallet.Describe() + ")");
                RequestIncomePersist();
                SendIncomeAck(commitSeq, 0);
                return;
            }
            // A wallet that was not restored is reset to the new branch and then credited below
            // like a fresh one.
            if (relabel) wallet.Reset(participantId, branch);
            // Credit the baseline's accumulated value as one synthetic ledger
            // tick; the baseline sequence then becomes the base for every later
            // stream tick.
            if (commitSeq != 0)
            {
                // Commit zero credits nothing; any other baseline becomes one synthetic commit
                // whose delta is added to the player's currency.
                uint hash = CommitContentHash(
                    branch, commitSeq, cumulative, 0, 0, 0);
                IncomeCommit commit = SyntheticCommit(
                    branch, commitSeq, cumulative, 0, hash);
                IncomeApplyResult applied =
                    IncomeApplicator.Apply(wallet, commit, applicationReady);
                // An orphaned result stops before the baseline is adopted, leaving the wallet's
                // pending baseline unchanged.
                if (applied.Outcome == IncomeOutcome.PendingOrphan)
                {
                    incomePendingNotReady++;
                    return;
                }
                // Corrupt or recover-required results are only counted; the baseline is still
                // adopted below.
                if (applied.Outcome == IncomeOutcome.Corrupt ||
                    applied.Outcome == IncomeOutcome.RecoverRequired)
                {
                    incomeRecoverRequired++;
                }
                else if (applied.Delta != 0)
                {
                    if (applicationReady)
                    {
                        PlayerController player = GameManager.Instance != null ?
                            GameManager.Instance.PrimaryPlayer : null;
                        if (player != null && player.carriedConsumables != null)
                            player.carriedConsumables.Currency += (int)Math.Min(applied.Delta, int.MaxValue);
                        incomeAppliedDelta += applied.Delta;
                    }
                }
            }
            incomeBaselineId = BaselineIdFrom(branch, commitSeq, cumulative);
            // The baseline's commit becomes the base that later stream ticks build on.
            wallet.AdoptPendingBaseline(commitSeq, cumulative, incomeBaselineId);
            incomeBaselineInstalled = true;
            incomeBaselineInstalls++;
            InstallBaselineCoinState(
                packet, terminalOffset, terminalCount, coinOffset, coinCount,
                cutRevision, preparedTerminals, templates, replaceCoinNamespace);
            LogBoth("Income baseline installed: branch=" + WireSessionKey.ShortId(branch) + " commit=" + commitSeq +
                    " cumulative=" + cumulative + " cut=" + cutRevision +
                    " terminals=" + terminalCount + " coins=" + coinCount + " (" + wallet.Describe() + ")");
            RequestIncomePersist();
            SendIncomeAck(commitSeq, 0);
        }

        /// <summary>
        /// Builds the terminal ledger the baseline would produce without installing it. The staged
        /// result goes to InstallBaselineCoinState, or is dropped when staging fails.
        /// </summary>
        private bool TryPrepareBaselineCoinState(byte[] packet, int terminalOffset, int terminalCount,
                                                   int coinOffset, int coinCount, uint cutRevision,
                                                   out CoinTerminalLedger prepared,
                                                   bool replaceCoinNamespace = false)
        {
            var records = new List<CoinTerminalLedger.Record>();
            for (int i = 0; i < terminalCount; i++)
            {
                // Terminal rows are 9 bytes: coin id, revision, then one state byte.
                int offset = terminalOffset + i * 9;
                records.Add(new CoinTerminalLedger.Record {
                    CoinId = BitConverter.ToUInt32(packet, offset),
                    Revision = BitConverter.ToUInt32(packet, offset + 4),
                    State = packet[offset + 8]
                });
            }
            // Coins grounded on the current floor.
            var currentFloorGrounded = new HashSet<uint>();
            for (int i = 0; i < coinCount; i++)
            {
                int offset = coinOffset + i * 36;
                // Only coins whose floor field, at bytes 32 and 33, matches the local floor count
                // as grounded here; the host uses its own floor counter.
                if (BitConverter.ToUInt16(packet, offset + 32) ==
                    (ushort)(IsClient ? myFloor : hostFloorCounter))
                    currentFloorGrounded.Add(BitConverter.ToUInt32(packet, offset));
            }
            // Stage into a fresh ledger only when the namespace is replaced;
            // otherwise stage against the current one.
            CoinTerminalLedger terminals = replaceCoinNamespace ||
                                           installingCoinNamespace > coinNamespace
                ? new CoinTerminalLedger()
                : coinTerminals;
            // The snapshot revision boundary is passed only while a coin snapshot is being
            // applied, otherwise null.
            return terminals.TryPrepareBaseline(records, currentFloorGrounded, cutRevision,
                                                coinSnapshotApplying ? coinSnapshotRevisionBoundary : (uint?)null,
                                                out prepared);
        }

        /// <summary>
        /// Installs the staged ledger and the live coins. Both installed flags stay false unless
        /// every live coin gets a replica.
        /// </summary>
        private void InstallBaselineCoinState(byte[] packet, int terminalOffset, int terminalCount,
                                               int coinOffset, int coinCount, uint cutRevision,
                                               CoinTerminalLedger prepared, CurrencyPickup[] templates,
                                               bool replaceCoinNamespace = false)
        {
            incomeBaselineInstalled = false;
            liveCoinsInstalled = false;
            try
            {
                coinTerminals.InstallPreparedBaseline(prepared);
                replacingCoinNamespace = replaceCoinNamespace ||
                                          installingCoinNamespace > coinNamespace;
                // Namespace replacement starts from scratch: claims are cleared, coin adoptions
                // are reset and coins in flight are retired. The namespace never drops below 1.
                if (replacingCoinNamespace)
                {
                    coinNamespace = Math.Max(1UL, installingCoinNamespace);
                    clientClaims.Clear();
                    foreach (AnnouncedCoin announced in announcedCoins.Values)
                    { announced.adoptedCoinId = 0; announced.adoptedRevision = 0; }
                    foreach (CoinFlight old in coinFlights) RetireCoinView(old.coin);
                    coinFlights.Clear();
                }
                // An incomplete live install returns with both flags false, and the finally block
                // reopens gameplay if it is currently allowed.
                if (!ApplyLiveCoinBaseline(packet, coinOffset, coinCount, templates)) return;
                liveCoinsInstalled = true;
                incomeBaselineInstalled = true;
                incomeInstalledNamespace = recoveryReadiness.Current;
                // Terminal records at or behind the cut are compacted only after the live coins
                // are in place.
                int compacted = coinTerminals.CompactBehindCut(cutRevision);
                if (compacted > 0) LogBoth("Coin terminal ledger compacted behind cut " + cutRevision +
                                           " (dropped=" + compacted + ", " + coinTerminals.Describe() + ")");
                // A newly grounded coin may already have an ownership advisory
                // that arrived earlier.
                TryCompleteAllAdoptedCoins();
            }
            finally
            {
                replacingCoinNamespace = false;
                // If the live coin state could not be installed, cancel the
                // pending install rather than leaving the gate closed.
                if (!liveCoinsInstalled && recoveryReadiness.GameplayAllowed)
                    recoveryReadiness.CancelInstall("live-coin-baseline-incomplete");
            }
        }

        /// <summary>
        /// Derives a repeatable id: the branch bytes are XORed with commitSeq (bytes 0 to 7) and
        /// cumulative (bytes 8 to 15), then two fixed bytes are flipped. The same three inputs
        /// always give the same id.
        /// </summary>
        private static Guid BaselineIdFrom(Guid branch, ulong commitSeq, long cumulative)
        {
            byte[] id = new byte[16];
            Array.Copy(branch.ToByteArray(), 0, id, 0, 16);
            byte[] tweak = new byte[16];
            Array.Copy(BitConverter.GetBytes(commitSeq), 0, tweak, 0, 8);
            Array.Copy(BitConverter.GetBytes(cumulative), 0, tweak, 8, 8);
            for (int i = 0; i < 16; i++) id[i] ^= tweak[i];
            id[0] ^= (byte)'R'; id[1] ^= 51;
            return new Guid(id);
        }

        /// <summary>
        /// Reconciles the local coin table with the baseline's rolling coins on the current floor
        /// and returns false if any coin could not be held or given a replica.
        /// </summary>
        private bool ApplyLiveCoinBaseline(byte[] packet, int coinOffset, int coinCount, CurrencyPickup[] templates)
        {
            List<uint> seen = new List<uint>();
            bool ready = true;
            for (int i = 0; i < coinCount; i++)
            {
                // Row layout: id 0, pickup 4, amount 6, x 8, y 12, revision 16, source event 20,
                // ordinal 28, floor 32, two zero bytes at 34.
                int offset = coinOffset + i * 36;
                uint coinId = BitConverter.ToUInt32(packet, offset);
                ushort floor = BitConverter.ToUInt16(packet, offset + 32);
                // Rows for other floors are skipped and never marked seen, so local rolling coins
                // with those ids are dropped as orphans below.
                if (floor != (ushort)(IsClient ? myFloor : hostFloorCounter)) continue;
                WorldCoin existing;
                worldCoins.TryGetValue(coinId, out existing);
                if (coinTerminals.IsTerminal(coinId))
                {
                    // Terminal state wins over the live snapshot.
                    if (existing != null && existing.phase == WorldCoinState.Rolling)
                        DestroyCoinReplica(coinId);
                    continue;
                }
                // The coin counts as seen before the ledger check, so a coin held back for
                // capacity is not dropped as an orphan.
                seen.Add(coinId);
                ushort pickupObjectId = BitConverter.ToUInt16(packet, offset + 4);
                uint floatSeconds = BitConverter.ToUInt32(packet, offset + 16);
                // A full ledger holds this coin back, marks the install not ready and asks for a
                // new baseline.
                if (!coinTerminals.MarkGrounded(coinId, floatSeconds))
                {
                    coinTerminalCapacityHolds++;
                    ready = false;
                    RequestIncomeBaseline("live-coin-ledger");
                    continue;
                }
                // A Meta coin this client already collected stays hidden.
                if (MetaCoinRules.ShouldSuppressClientMetaReplica(localCollectedMetaCoins.Contains(coinId)))
                {
                    if (existing != null) DestroyCoinReplica(coinId);
                    continue;
                }
                // Keep a currently-rolling coin with a live body; only follow
                // its wire pose.
                if (existing != null)
                {
                    // A replaced namespace adopts the baseline's revision.
                    if (replacingCoinNamespace) existing.revision = floatSeconds;
                    if (existing.phase == WorldCoinState.Rolling && existing.pickup != null)
                    {
                        FollowCoinWirePose(existing, new Vector2(
                            BitConverter.ToSingle(packet, offset + 8),
                            BitConverter.ToSingle(packet, offset + 12)));
                        continue;
                    }
                    // Here a coin that is not rolling is left alone; a rolling coin with no pickup
                    // is destroyed and rebuilt from the row.
                    if (existing.phase != WorldCoinState.Rolling || existing.pickup != null) continue;
                    DestroyCoinReplica(coinId);
                }
                WorldCoin coin = new WorldCoin();
                coin.coinId = coinId;
                coin.pickupObjectId = pickupObjectId;
                coin.amount = BitConverter.ToUInt16(packet, offset + 6);
                coin.position = new Vector2(
                    BitConverter.ToSingle(packet, offset + 8),
                    BitConverter.ToSingle(packet, offset + 12));
                coin.revision = floatSeconds;
                coin.sourceEventId = BitConverter.ToUInt64(packet, offset + 20);
                coin.ordinal = BitConverter.ToUInt32(packet, offset + 28);
                // The top bit marks a personal coin whose owner slot sits in bits 24 to 27.
                // Example: 0x83000005 gives slot 3, while 0x00000005 gives -1.
                coin.personalOwnerSlot = (coin.ordinal & 0x80000000U) != 0
                    ? (int)((coin.ordinal >> 24) & 0xF) : -1;
                coin.floor = floor;
                coin.phase = WorldCoinState.Rolling;
                worldCoins[coinId] = coin;
                CreateCoinReplica(coin, templates[i]);
                // A coin whose replica has no pickup makes the install incomplete.
                if (coin.pickup == null) ready = false;
                else liveBaselineCoins++;
            }
            // Drop rolling coins the baseline omits, except those created after
            // the boundary of an in-flight coin snapshot.
            List<uint> orphan = null;
            // A newer rolling coin is kept only while a snapshot is applying without namespace
            // replacement; otherwise every rolling coin missing from the baseline is dropped.
            foreach (KeyValuePair<uint, WorldCoin> pair in worldCoins)
                if (pair.Value.phase == WorldCoinState.Rolling && !seen.Contains(pair.Key) &&
                    (replacingCoinNamespace || !coinSnapshotApplying ||
                     pair.Value.revision <= coinSnapshotRevisionBoundary))
                    (orphan ?? (orphan = new List<uint>())).Add(pair.Key);
            if (orphan != null)
                for (int i = 0; i < orphan.Count; i++) DestroyCoinReplica(orphan[i]);
            // Counted even when the result is not ready.
            liveBaselineInstalls++;
            return ready;
        }
        /// <summary>
        /// Serializes the host's coin state in the layout HandleCoinBaseline reads. A replacement
        /// ledger supplies both the terminal records and the coin revisions.
        /// </summary>
        private byte[] BuildCoinBaseline(
            CoinTerminalLedger replacement = null, ulong generation = 0)
        {
            CoinTerminalLedger terminals = replacement ?? coinTerminals;
            List<KeyValuePair<uint, CoinTerminalLedger.Record>> terminalRecords =
                new List<KeyValuePair<uint, CoinTerminalLedger.Record>>();
            foreach (KeyValuePair<uint, CoinTerminalLedger.Record> record in terminals.SnapshotRecords())
                if (record.Value.State != 1) terminalRecords.Add(record);
            List<WorldCoin> coins = new List<WorldCoin>();
            foreach (KeyValuePair<uint, WorldCoin> pair in worldCoins)
                if (pair.Value.phase == WorldCoinState.Rolling) coins.Add(pair.Value);

            // The header takes 42 bytes, then a 2-byte terminal count, 9 bytes per terminal row
            // and a 2-byte coin count. Example: 2 terminals and 3 coins give 64 + 108 = 172 bytes.
            int coinOffset = 44 + terminalRecords.Count * 9 + 2;
            int total = coinOffset + coins.Count * 36;
            byte[] packet = new byte[total];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 75;
            packet[5] = WireRevision;
            Array.Copy(IncomeBranch().ToByteArray(), 0, packet, 6, 16);
            // The income fields come from incomeLedger, the host's committed stream, not from a
            // wallet.
            Array.Copy(BitConverter.GetBytes(incomeLedger.CommitSeq), 0, packet, 22, 8);
            Array.Copy(BitConverter.GetBytes(incomeLedger.TotalCommitted), 0, packet, 30, 8);
            Array.Copy(BitConverter.GetBytes(terminals.CutRevision), 0, packet, 38, 4);
            int o = 42;
            Array.Copy(BitConverter.GetBytes((ushort)terminalRecords.Count), 0, packet, o, 2); o += 2;
            for (int i = 0; i < terminalRecords.Count; i++)
            {
                Array.Copy(BitConverter.GetBytes(terminalRecords[i].Key), 0, packet, o, 4);
                Array.Copy(BitConverter.GetBytes(terminalRecords[i].Value.Revision), 0, packet, o + 4, 4);
                packet[o + 8] = terminalRecords[i].Value.State; o += 9;
            }
            Array.Copy(BitConverter.GetBytes((ushort)coins.Count), 0, packet, o, 2); o += 2;
            for (int i = 0; i < coins.Count; i++)
            {
                WorldCoin c = coins[i];
                Array.Copy(BitConverter.GetBytes(c.coinId), 0, packet, o, 4);
                Array.Copy(BitConverter.GetBytes(c.pickupObjectId), 0, packet, o + 4, 2);
                Array.Copy(BitConverter.GetBytes((ushort)c.amount), 0, packet, o + 6, 2);
                Vector2 p = CoinWirePose(c);
                Array.Copy(BitConverter.GetBytes(p.x), 0, packet, o + 8, 4);
                Array.Copy(BitConverter.GetBytes(p.y), 0, packet, o + 12, 4);
                Array.Copy(BitConverter.GetBytes(replacement == null ? c.revision : terminals.RevisionOf(c.coinId)), 0, packet, o + 16, 4);
                Array.Copy(BitConverter.GetBytes(c.sourceEventId), 0, packet, o + 20, 8);
                Array.Copy(BitConverter.GetBytes(c.ordinal), 0, packet, o + 28, 4);
                Array.Copy(BitConverter.GetBytes((ushort)c.floor), 0, packet, o + 32, 2);
                // The last two bytes of each row are written as zero; the client's duplicate check
                // does not compare them.
                Array.Copy(BitConverter.GetBytes((ushort)0), 0, packet, o + 34, 2);
                o += 36;
            }
            return StampCoinPacket(packet, generation);
        }

        /// <summary>
        /// Serves one peer's baseline request without changing the authoritative branch.
        /// </summary>
        private void SendIncomeBaseline(Peer peer, string reason)
        {
            // A baseline preserves the current authoritative branch; a single
            // peer's request never changes it.
            if (peer == null || !peer.handle.IsValid || !hosting) return;
            incomeBaselineRequestsServed++;
            QueueCoinBaseline(peer);
        }

        /// <summary>
        /// Creates one rolling coin replica from a host spawn advisory, which must be exactly 38
        /// bytes once accepted.
        /// </summary>
        private void HandleCoinSpawn(byte[] packet)
        {
            if (!IsClient || !AcceptCoinPacket(ref packet, null, false)) return;
            if (!IsClient || packet.Length != 38) return;
            uint coinId = BitConverter.ToUInt32(packet, 6);
            ushort pickupObjectId = BitConverter.ToUInt16(packet, 10);
            int amount = BitConverter.ToUInt16(packet, 12);
            Vector2 position = new Vector2(
                BitConverter.ToSingle(packet, 14),
                BitConverter.ToSingle(packet, 18));
            uint floatSeconds = BitConverter.ToUInt32(packet, 22);
            ulong eventId = BitConverter.ToUInt64(packet, 26);
            uint ordinal = BitConverter.ToUInt32(packet, 34);
            // Zero is an invalid wire id and revision; revisions at or behind
            // the compacted cut are stale.
            if (coinId == 0 || floatSeconds == 0 ||
                floatSeconds <= coinTerminals.CutRevision)
            {
                coinTerminalStaleRejects++;
                return;
            }
            if (coinTerminals.IsTerminal(coinId)) { coinTerminalStaleRejects++; return; }
            if (MetaCoinRules.ShouldSuppressClientMetaReplica(localCollectedMetaCoins.Contains(coinId))) return;
            WorldCoin coin;
            if (worldCoins.TryGetValue(coinId, out coin))
            {
                // A repeated creation advisory only follows the wire pose.
                if (coin.pickupObjectId == pickupObjectId)
                    FollowCoinWirePose(coin, position);
                return;
            }
            CurrencyPickup template = CoinPickupFromWire(pickupObjectId);
            // An unknown pickup template drops the advisory without counting it.
            if (template == null) return;
            coin = new WorldCoin();
            coin.coinId = coinId;
            coin.pickupObjectId = pickupObjectId;
            coin.amount = amount;
            coin.position = position;
            // The advisory has no floor field, so the coin takes the local current floor.
            coin.floor = IsClient ? myFloor : hostFloorCounter;
            coin.phase = WorldCoinState.Rolling;
            coin.revision = floatSeconds;
            coin.sourceEventId = eventId;
            coin.ordinal = ordinal;
            coin.personalOwnerSlot = (ordinal & 0x80000000U) != 0
                ? (int)((ordinal >> 24) & 0xF) : -1;
            // Personal coins expire 6 seconds after they appear on this client.
            if (coin.personalOwnerSlot >= 0)
            {
                coin.spawnedAt = Time.unscaledTime;
                coin.personalExpiresAt = coin.spawnedAt + 6f;
            }
            // At terminal capacity the advisory is dropped and a baseline is
            // requested instead.
            if (!coinTerminals.MarkGrounded(coinId, floatSeconds))
            {
                coinTerminalCapacityHolds++;
                RequestIncomeBaseline("terminal-capacity");
                return;
            }
            // The revision is read back from the ledger after grounding, so the coin records the
            // revision the ledger holds for it.
            coin.revision = coinTerminals.RevisionOf(coinId); coin.phase = WorldCoinState.Rolling;
            worldCoins[coinId] = coin;
            CreateCoinReplica(coin, template);
            // Finishes any adoption that was already waiting for this coin id.
            TryCompleteAdoptedCoinsForId(coinId);
        }
    }
}
