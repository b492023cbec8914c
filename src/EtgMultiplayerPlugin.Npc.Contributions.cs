/*
 * Keeps a journal of guns paid to the two patched NPC services and ties each payment to the reward
 * coroutine the service starts and to the pickup that coroutine produces. BeginNpcContribution
 * adds a record before the payment is admitted, and FinishNpcContribution stamps how the gun left.
 * The Harmony postfix then binds eligible records to the returned enumerator under one operation
 * id, and the reward path links that operation to a pickup. Records are copied, checked and stored
 * through one binary format whose write step doubles as the validator, and every restore replaces
 * the list and clears bindings. The file also moves checkpoint records to a new epoch and installs
 * the conversation-lock patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Set only after InstallNpcContributionHooks has patched both reward routines. Until then
        /// BeginNpcContribution refuses payments and the postfix ignores routines.
        /// </summary>
        private bool npcContributionHooksReady;
        /// <summary>
        /// ResetNpcContributions clears the dirty flag and the retry timer together.
        /// </summary>
        private bool npcHostJournalDirty;
        private float npcHostJournalRetry;
        /// <summary>
        /// Bumped each time the record list is installed from a restore or reset, so it changes
        /// whenever the in-memory journal is replaced.
        /// </summary>
        private int npcHostJournalGeneration;
        /// <summary>
        /// Copied into each new binding. BindNpcRewardContribution ignores a binding whose copy no
        /// longer equals the current value.
        /// </summary>
        private int npcRewardOriginGeneration;
        /// <summary>
        /// Keyed by the enumerator object that a patched reward method returned.
        /// BindNpcContributionRoutine caps it at 256 entries, and restores and resets empty it.
        /// </summary>
        private readonly Dictionary<object, NpcContributionBinding> npcContributionRoutines = new Dictionary<object, NpcContributionBinding>();

        /// <summary>
        /// Every check runs and every copy and encoding is built in the first loop. Each player's
        /// records, trade bytes and crest frames are only rewritten in the second loop, after all
        /// players have passed ValidateNpcCheckpoint.
        /// </summary>
        private static void RebaseNpcCheckpoint(HostCheckpoint checkpoint, uint epoch) {
            // Epoch zero is refused, matching WriteNpcContributions, which rejects any record
            // whose epoch or origin epoch is zero.
            RequireRecovery(epoch != 0, "Invalid NPC continuation epoch.");
            Dictionary<CheckpointPlayer, byte[]> tradeBytes = new Dictionary<CheckpointPlayer, byte[]>();
            List<NpcTrade> hostTrades = NpcTradeCodec.DecodeOptional(checkpoint.npcTransactions);
            ValidateNpcTradeCheckpoint(checkpoint);
            Dictionary<CheckpointPlayer, List<NpcContribution>> rebased = new Dictionary<CheckpointPlayer, List<NpcContribution>>();
            foreach (CheckpointPlayer player in checkpoint.players.Values) {
                // Records are checked against the checkpoint's old epoch before their copies
                // receive the new one. originEpoch is left unchanged.
                ValidateNpcCheckpoint(player, checkpoint.epoch, checkpoint.floor.generation);
                List<NpcContribution> records = new List<NpcContribution>();
                foreach (NpcContribution source in player.npcContributions) {
                    NpcContribution copy = CopyNpcContribution(source);
                    copy.epoch = epoch;
                    records.Add(copy);
                }
                rebased.Add(player, records);
                List<NpcTrade> localTrades = NpcTradeCodec.DecodeOptional(player.npcTransactions);
                foreach (NpcTrade trade in localTrades) trade.epoch = epoch;
                tradeBytes.Add(player, NpcTradeCodec.Encode(localTrades));
            }
            foreach (NpcTrade trade in hostTrades) trade.epoch = epoch;
            byte[] continuation = NpcTradeCodec.Encode(hostTrades);
            foreach (KeyValuePair<CheckpointPlayer, List<NpcContribution>> item in rebased) {
                item.Key.npcContributions.Clear();
                item.Key.npcContributions.AddRange(item.Value);
                item.Key.npcTransactions = tradeBytes[item.Key];
                // Crest frames are changed in place rather than copied, so this waits for the
                // write-back pass.
                if (item.Key.crest != null) foreach (CrestOfferingFrame transaction in item.Key.crest.transactions) transaction.epoch = epoch;
            }
            // The host trade list is re-encoded with the new epoch and replaces the checkpoint's
            // bytes last.
            checkpoint.npcTransactions = continuation;
        }

        /// <summary>
        /// A recipient trade with no result, no proposed result, no claim, and no payment in a
        /// state other than None or Cancelled counts as harmless. Such a trade may exist without a
        /// host record. A trade with no payments passes if the other fields are clear.
        /// </summary>
        private static bool HarmlessUnreservedNpcTrade(NpcTrade trade) {
            if (trade.result != null || trade.proposedResult != null || trade.claim != NpcTradeClaim.None) return false;
            foreach (NpcTradePayment payment in trade.payments)
                if (payment.local != NpcTradeLocalPayment.None && payment.local != NpcTradeLocalPayment.Cancelled) return false;
            return true;
        }

        private static void ValidateNpcTradeCheckpoint(HostCheckpoint checkpoint) {
            RequireRecovery(checkpoint != null && checkpoint.floor != null, "Missing NPC checkpoint authority.");
            List<NpcTrade> hostTrades = NpcTradeCodec.DecodeOptional(checkpoint.npcTransactions);
            // Each host trade must belong to this checkpoint's host, income branch and epoch, and
            // come from a floor strictly below the current floor generation.
            foreach (NpcTrade trade in hostTrades)
                RequireRecovery(trade.host == checkpoint.host && trade.branch == checkpoint.incomeBranch &&
                    trade.epoch == checkpoint.epoch && trade.floor < checkpoint.floor.generation,
                    "NPC host authority is outside the coherent checkpoint.");
            foreach (CheckpointPlayer player in checkpoint.players.Values)
                foreach (NpcTrade local in NpcTradeCodec.DecodeOptional(player.npcTransactions)) {
                    NpcTrade hostTrade = NpcTradeCodec.Find(hostTrades, local.id);
                    // A recipient trade must either match a host trade with the same identity or
                    // be harmless.
                    RequireRecovery((hostTrade != null && NpcTradeCodec.SameIdentity(hostTrade, local)) ||
                        HarmlessUnreservedNpcTrade(local), "NPC recipient checkpoint has no host reservation.");
                    // A harmless trade with no host record has nothing to compare against, so the
                    // payment, result and claim checks are skipped.
                    if (hostTrade == null) continue;
                    foreach (NpcTradePayment localPayment in local.payments) {
                        NpcTradePayment hostPayment = hostTrade.Payment(localPayment.id);
                        // Because && binds tighter than ||, the check runs when the host knows the
                        // payment, when it is authorized, or when its local state is neither None
                        // nor Cancelled. The host copy must then exist with the same inventory
                        // index and equipment.
                        if (hostPayment != null || localPayment.authorized || localPayment.local != NpcTradeLocalPayment.None &&
                            localPayment.local != NpcTradeLocalPayment.Cancelled)
                            RequireRecovery(hostPayment != null && hostPayment.inventoryIndex == localPayment.inventoryIndex &&
                                NpcTradeCodec.Same(hostPayment.equipment, localPayment.equipment),
                                "NPC recipient checkpoint payment disagrees with the host.");
                    }
                    if (local.result != null)
                        RequireRecovery(hostTrade.pickupId == local.pickupId && NpcTradeCodec.Same(hostTrade.result, local.result),
                            "NPC recipient checkpoint result disagrees with the host.");
                    // Claim values are compared by enum order, so a recipient can never have
                    // advanced its claim past the host's.
                    RequireRecovery(hostTrade.claim >= local.claim, "NPC recipient claim precedes its authority.");
                }
        }

        private void ValidateNpcCheckpointRestore(CheckpointPlayer player) {
            // The saved player must be this participant. The slot must be mySlot on a client and 0
            // otherwise.
            RequireRecovery(player.identity == participantId && player.slot == (IsClient ? mySlot : (byte)0), "NPC checkpoint restore has the wrong participant.");
            foreach (NpcContribution record in player.npcContributions)
                RequireRecovery(record.epoch == sessionEpoch, "NPC checkpoint restore has the wrong epoch.");
            ValidateNpcContributionInventory(player.npcContributions, player.identity, player.inventory);
        }

        /// <summary>
        /// Validation runs before anything is replaced. Contribution records are installed before
        /// the trade checkpoint is restored.
        /// </summary>
        private void RestoreNpcCheckpoint(CheckpointPlayer player) {
            ValidateNpcCheckpointRestore(player);
            RestoreNpcContributionRecords(player.npcContributions);
            RestoreNpcTradeCheckpoint(player);
        }

        private void InstallNpcContributionHooks(Harmony harmony) {
            // Both patches are postfixes on methods that return the reward enumerator, so the
            // postfix sees the coroutine object before the game starts iterating it.
            harmony.Patch(AccessTools.Method(typeof(GunberMuncherController), "DoReward", new Type[] { typeof(PlayerController) }), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcContributionRoutinePostfix"));
            harmony.Patch(AccessTools.Method(typeof(WitchCauldronController), "DelayedItemSpawn", new Type[] { typeof(GameObject), typeof(float) }), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcContributionRoutinePostfix"));
            // Set only after both Patch calls return.
            npcContributionHooksReady = true;
        }

        /// <summary>
        /// Every early return leaves admitted false. The caller learns the payment may go ahead
        /// only at the end, after the record is stored.
        /// </summary>
        private void BeginNpcContribution(NpcGunPayment payment, ref bool admitted) {
            admitted = false;
            if (!npcContributionHooksReady || participantId == Guid.Empty) return;
            // 256 is also the most records WriteNpcContributions accepts, so a full list keeps its
            // unresolved records and refuses new ones.
            if (npcContributions.Count >= 256) {
                ReportNpcInteractionError(new InvalidOperationException("NPC contribution capacity reached; unresolved records retained."));
                return;
            }
            // A client only journals payments while recovery runtime is on and a floor descriptor
            // is known.
            if (IsClient && (!recoveryRuntimeEnabled || currentFloorDescriptor == null)) return;
            Component serviceComponent = payment.owner as Component;
            if (serviceComponent == null) return;
            NpcContribution record = new NpcContribution {
                id = Guid.NewGuid(),
                participant = participantId,
                epoch = payment.epoch,
                originEpoch = payment.epoch,
                floor = payment.floor,
                service = payment.owner is GunberMuncherController ? (byte)NpcService.Curse : (byte)NpcService.Lore,
                position = serviceComponent.transform.position,
                inventoryIndex = payment.inventory.AllGuns.IndexOf(payment.gun),
                equipment = CaptureRecoveryEquipment(payment.gun),
                payment = payment
            };
            bool prepared = true;
            // The binding step can veto the record by clearing prepared. In that case nothing is
            // added.
            BindAuthorizedNpcContribution(payment, record, ref prepared);
            if (!prepared) return;
            // The record is added before persisting. If the write fails it stays in memory but
            // admitted stays false.
            npcContributions.Add(record);
            if (!PersistNpcContributionState()) return;
            // Admission also requires the payment to be current, the player to still hold this gun
            // as the current gun, and the inventory to still hold that exact gun.
            admitted = NpcGunPaymentCurrent(payment) && object.ReferenceEquals(payment.player.CurrentGun, payment.gun) && NpcHasExactGun(payment.inventory, payment.gun);
        }

        private void FinishNpcContribution(NpcGunPayment payment, bool uncertain) {
            // Only the first record holding this same payment object is stamped. If none matches,
            // nothing happens.
            foreach (NpcContribution record in npcContributions)
                if (object.ReferenceEquals(record.payment, payment)) {
                    record.debit = uncertain ? NpcDebitEvidence.Uncertain : NpcDebitEvidence.Removed;
                    // The debit stays stamped in memory even when the journal write fails.
                    if (!PersistNpcContributionState()) ReportNpcInteractionError(new IOException("NPC contribution journal write failed; outcome retained, not refunded."));
                    break;
                }
        }

        public static void NpcContributionRoutinePostfix(UnityEngine.Object __instance, IEnumerator __result) {
            EtgMultiplayerPlugin plugin = Instance;
            // __result is the enumerator returned by the patched method. A null result, or a
            // session not yet started, means there is no routine to bind.
            if (plugin == null || !plugin.sessionStarted || !plugin.npcContributionHooksReady || (object)__result == null) return;
            // Exceptions are reported here rather than allowed to escape into the game's reward
            // method.
            try { plugin.BindNpcContributionRoutine(__instance, __result); } catch (Exception ex) { plugin.ReportNpcInteractionError(ex); }
        }

        private void BindNpcContributionRoutine(UnityEngine.Object owner, object routine) {
            // A routine already bound, or a full table, is left unbound.
            if (npcContributionRoutines.ContainsKey(routine) || npcContributionRoutines.Count >= 256) return;
            NpcContributionBinding binding = new NpcContributionBinding { operation = Guid.NewGuid(), generation = npcRewardOriginGeneration };
            foreach (NpcContribution record in npcContributions) {
                NpcGunPayment payment = record.payment;
                // Eligible records come from the same owner, have no operation yet, have a removed
                // and current payment, and do not carry Uncertain debit evidence. For the witch
                // cauldron, the record must also belong to the single active npcGunPayment. A
                // muncher routine can therefore claim several records at once.
                if (payment != null && object.ReferenceEquals(payment.owner, owner) && record.operation == Guid.Empty &&
                    payment.removed && record.debit != NpcDebitEvidence.Uncertain && NpcGunPaymentCurrent(payment) &&
                    (!(owner is WitchCauldronController) || object.ReferenceEquals(npcGunPayment, payment)))
                    binding.records.Add(record);
            }
            if (binding.records.Count == 0) return;
            bool prepared = true;
            // Operation ids are written to the records only after this authorization step approves
            // the whole binding.
            BindAuthorizedNpcOperation(binding, ref prepared);
            if (!prepared) return;
            npcContributionRoutines.Add(routine, binding);
            foreach (NpcContribution record in binding.records) record.operation = binding.operation;
            // The binding stays in memory even if the journal write fails.
            if (!PersistNpcContributionState()) ReportNpcInteractionError(new IOException("NPC reward binding journal write failed; no delivery authority inferred."));
        }

        private void BindNpcRewardContribution(NpcRewardOrigin origin, object routine) {
            NpcContributionBinding binding;
            // Bindings from an earlier reward-origin generation are ignored.
            if (!npcContributionRoutines.TryGetValue(routine, out binding) || binding.generation != npcRewardOriginGeneration) return;
            PlayerController actual = null;
            foreach (NpcContribution record in binding.records) {
                NpcGunPayment payment = record.payment;
                // Every record in the binding must show a Removed debit, a current payment from
                // the same owner and the bound operation, and the same paying player as the
                // records before it. Any mismatch returns with the origin untouched. For example,
                // records from players A then B stop at B.
                if (payment == null || record.debit != NpcDebitEvidence.Removed || !NpcGunPaymentCurrent(payment) ||
                    !object.ReferenceEquals(payment.owner, origin.owner) || record.operation != binding.operation ||
                    actual != null && !object.ReferenceEquals(actual, payment.player))
                    return;
                actual = payment.player;
            }
            // The origin is only claimed when it names no player or already names the player who
            // paid.
            if (origin.player != null && !object.ReferenceEquals(origin.player, actual)) return;
            origin.player = actual;
            origin.operation = binding.operation;
        }

        private void RecordNpcContributionReward(NpcRewardOrigin origin) {
            // An origin never bound to an operation records nothing.
            if (origin.operation == Guid.Empty) return;
            foreach (NpcContribution record in npcContributions)
                if (record.operation == origin.operation) {
                    // A record that already has a reward may only see that same pickup instance
                    // again. A different pickup marks the whole operation uncertain and throws,
                    // keeping the first outcome.
                    if (record.rewardId >= 0) {
                        if (!object.ReferenceEquals(record.reward, origin.pickup)) {
                            MarkNpcRewardUncertain(origin.operation);
                            throw new InvalidOperationException("NPC operation produced another reward instance; first outcome retained.");
                        }
                        continue;
                    }
                    // Records already marked with uncertain reward evidence are not overwritten by
                    // a later observation.
                    if (record.rewardEvidence == NpcRewardEvidence.Uncertain) continue;
                    record.requestedId = origin.requestedId;
                    record.rewardId = origin.pickup.PickupObjectId;
                    record.reward = origin.pickup;
                    record.rewardEvidence = NpcRewardEvidence.Observed;
                }
            // This write runs even when no record carried the operation.
            if (!PersistNpcContributionState()) ReportNpcInteractionError(new IOException("NPC observed reward journal write failed; no retry inferred."));
        }

        /// <summary>
        /// Copies the journal for a save. Only records with Absent debit and a live payment keep an
        /// inventory index, recomputed from the live inventory. The index must also fall inside the
        /// captured snapshot and match its equipment there. Otherwise the copy gets index -1 and
        /// Uncertain debit, which is the form ValidateNpcContributionInventory accepts.
        /// </summary>
        private List<NpcContribution> CaptureNpcContributions(RecoveryInventory inventory) {
            List<NpcContribution> records = new List<NpcContribution>();
            foreach (NpcContribution original in npcContributions) {
                NpcContribution copy = CopyNpcContribution(original);
                if (copy.debit == NpcDebitEvidence.Absent && original.payment != null) {
                    NpcGunPayment payment = original.payment;
                    copy.inventoryIndex = payment.inventory.AllGuns.IndexOf(payment.gun);
                    if (!NpcGunPaymentCurrent(payment) || copy.inventoryIndex < 0 || copy.inventoryIndex >= inventory.guns.Count ||
                        !SameNpcEquipment(copy.equipment, inventory.guns[copy.inventoryIndex])) {
                        copy.inventoryIndex = -1;
                        copy.debit = NpcDebitEvidence.Uncertain;
                    }
                } else {
                    copy.inventoryIndex = -1;
                }
                records.Add(copy);
            }
            return records;
        }

        /// <summary>
        /// Two equipment values count as equal when their serialized bytes are identical, so every
        /// field the format writes takes part in the comparison.
        /// </summary>
        private static bool SameNpcEquipment(RecoveryEquipment first, RecoveryEquipment second) {
            using (MemoryStream left = new MemoryStream()) using (MemoryStream right = new MemoryStream()) {
                using (BinaryWriter lw = new BinaryWriter(left)) using (BinaryWriter rw = new BinaryWriter(right)) {
                    WriteRecoveryEquipment(lw, new List<RecoveryEquipment> { first }, 1);
                    WriteRecoveryEquipment(rw, new List<RecoveryEquipment> { second }, 1);
                    byte[] leftBytes = left.ToArray(), rightBytes = right.ToArray();
                    if (leftBytes.Length != rightBytes.Length) return false;
                    for (int i = 0; i < leftBytes.Length; i++) if (leftBytes[i] != rightBytes[i]) return false;
                    return true;
                }
            }
        }

        /// <summary>
        /// Deep copy by writing one record and reading it back. The copy holds only what the format
        /// stores, and the source must pass the write checks.
        /// </summary>
        private static NpcContribution CopyNpcContribution(NpcContribution source) {
            using (MemoryStream stream = new MemoryStream()) {
                WriteNpcContributions(new BinaryWriter(stream), new List<NpcContribution> { source });
                stream.Position = 0;
                return ReadNpcContributions(new BinaryReader(stream))[0];
            }
        }

        private static void WriteNpcContributions(BinaryWriter writer, List<NpcContribution> records, RecoveryPickupRefs refs = null) {
            // Count is written as a ushort and limited to 256.
            RequireRecovery(records != null && records.Count <= 256, "Too many NPC contributions.");
            writer.Write((ushort)records.Count);
            HashSet<Guid> identities = new HashSet<Guid>();
            foreach (NpcContribution record in records) {
                // Ids must be non-empty and unique within the list. Floor, requested id and reward
                // id are bounded by TrapOwnerFamily, and the inventory index must lie between -1
                // and 127. Position must be finite, and a reward id of 0 or more requires an
                // operation id.
                RequireRecovery(record != null && record.id != Guid.Empty && identities.Add(record.id) && record.participant != Guid.Empty &&
                    record.epoch != 0 && record.originEpoch != 0 && record.floor > 0 && record.floor <= TrapOwnerFamily &&
                    (record.service == (byte)NpcService.Curse || record.service == (byte)NpcService.Lore) && record.debit <= NpcDebitEvidence.Uncertain &&
                    record.inventoryIndex >= -1 && record.inventoryIndex < 128 && IsFinite(record.position.x) && IsFinite(record.position.y) &&
                    record.requestedId >= -1 && record.requestedId <= TrapOwnerFamily && record.rewardId >= -1 && record.rewardId <= TrapOwnerFamily &&
                    (record.rewardId < 0 || record.operation != Guid.Empty), "Invalid NPC contribution.");
                writer.Write(record.id.ToByteArray());
                writer.Write(record.participant.ToByteArray());
                writer.Write(record.operation.ToByteArray());
                writer.Write(record.epoch);
                writer.Write(record.originEpoch);
                writer.Write(record.floor);
                writer.Write(record.service);
                writer.Write((byte)record.debit);
                writer.Write(record.inventoryIndex);
                writer.Write(record.position.x);
                writer.Write(record.position.y);
                // When a pickup reference table is supplied, ids other than -1 are written through
                // it. -1 always passes through unchanged.
                writer.Write(refs == null || record.requestedId == -1 ? record.requestedId : refs.WriteId(record.requestedId));
                writer.Write(refs == null || record.rewardId == -1 ? record.rewardId : refs.WriteId(record.rewardId));
                // Equipment is written as a one-item list so the shared equipment format can be
                // reused.
                WriteRecoveryEquipment(writer, new List<RecoveryEquipment> { record.equipment }, 1, refs);
                WriteNpcRewardEvidence(writer, record, refs);
            }
            // Reward grouping across the whole list is checked after all records are written.
            ValidateNpcRewardGroups(records);
        }

        /// <summary>
        /// Reads fields in the exact order WriteNpcContributions writes them.
        /// </summary>
        private static List<NpcContribution> ReadNpcContributions(BinaryReader reader, RecoveryPickupRefs refs = null) {
            int count = reader.ReadUInt16();
            RequireRecovery(count <= 256, "Too many NPC contributions.");
            List<NpcContribution> records = new List<NpcContribution>();
            for (int i = 0; i < count; i++) {
                NpcContribution record = new NpcContribution {
                    id = new Guid(reader.ReadBytes(16)),
                    participant = new Guid(reader.ReadBytes(16)),
                    operation = new Guid(reader.ReadBytes(16)),
                    epoch = reader.ReadUInt32(),
                    originEpoch = reader.ReadUInt32(),
                    floor = reader.ReadInt32(),
                    service = reader.ReadByte(),
                    debit = (NpcDebitEvidence)reader.ReadByte(),
                    inventoryIndex = reader.ReadInt32(),
                    position = new Vector2(reader.ReadSingle(), reader.ReadSingle()),
                    requestedId = reader.ReadInt32(),
                    rewardId = reader.ReadInt32()
                };
                if (refs != null) {
                    // Mirrors the write side: only ids other than -1 are mapped back through the
                    // reference table.
                    if (record.requestedId != -1) record.requestedId = refs.ReadId(record.requestedId);
                    if (record.rewardId != -1) record.rewardId = refs.ReadId(record.rewardId);
                }
                List<RecoveryEquipment> onlyEquipment = new List<RecoveryEquipment>();
                // Reads exactly one equipment entry. The next check refuses a missing one.
                ReadRecoveryEquipment(reader, onlyEquipment, 1, 1, refs);
                RequireRecovery(onlyEquipment.Count == 1, "Missing NPC contribution equipment.");
                record.equipment = onlyEquipment[0];
                ReadNpcRewardEvidence(reader, record, refs);
                records.Add(record);
            }
            // The records are written to a discarded stream so every write-side rule also holds
            // for anything read.
            using (MemoryStream ignored = new MemoryStream()) WriteNpcContributions(new BinaryWriter(ignored), records);
            return records;
        }

        private static void ValidateNpcContributionJournal(ClientRecoveryJournal journal) {
            ValidateNpcContributionInventory(journal.npcContributions, journal.identity, journal.inventory);
            foreach (NpcContribution record in journal.npcContributions)
                RequireRecovery(record.epoch == journal.epoch && record.floor <= journal.floor, "NPC contribution belongs to another journal.");
        }

        private static void ValidateNpcContributionInventory(List<NpcContribution> records, Guid identity, RecoveryInventory inventory) {
            RequireRecovery(inventory != null, "Missing NPC contribution inventory.");
            // A throwaway write applies the format's own validation to the records.
            using (MemoryStream ignored = new MemoryStream()) WriteNpcContributions(new BinaryWriter(ignored), records);
            foreach (NpcContribution record in records) {
                RequireRecovery(record.participant == identity, "NPC contribution belongs to another participant.");
                // A record with Absent debit still has its gun, so its index must point at
                // matching equipment in the saved inventory. Any other debit state must carry
                // index -1.
                if (record.debit == NpcDebitEvidence.Absent) {
                    RequireRecovery(record.inventoryIndex >= 0 && record.inventoryIndex < inventory.guns.Count &&
                        SameNpcEquipment(record.equipment, inventory.guns[record.inventoryIndex]),
                        "Prepared NPC contribution does not match the saved inventory.");
                } else {
                    RequireRecovery(record.inventoryIndex == -1, "Completed NPC contribution has an inventory index.");
                }
            }
        }

        private void RestoreNpcContributions(ClientRecoveryJournal journal) {
            RestoreNpcContributionRecords(journal.npcContributions);
        }

        private void RestoreNpcContributionRecords(List<NpcContribution> records) {
            InstallNpcContributionRecords(PrepareNpcContributionRecords(records));
        }

        /// <summary>
        /// After a restore the removal of a prepared payment cannot be confirmed, so Absent becomes
        /// Uncertain and every index is cleared. The copies also leave the originals untouched.
        /// </summary>
        private static List<NpcContribution> PrepareNpcContributionRecords(List<NpcContribution> records) {
            List<NpcContribution> restored = new List<NpcContribution>();
            foreach (NpcContribution original in records) {
                NpcContribution copy = CopyNpcContribution(original);
                if (copy.debit == NpcDebitEvidence.Absent) copy.debit = NpcDebitEvidence.Uncertain;
                copy.inventoryIndex = -1;
                restored.Add(copy);
            }
            return restored;
        }

        /// <summary>
        /// Routine bindings are keyed by enumerators from the previous run, so they are discarded
        /// with the old records.
        /// </summary>
        private void InstallNpcContributionRecords(List<NpcContribution> restored) {
            npcContributions.Clear();
            npcContributions.AddRange(restored);
            npcContributionRoutines.Clear();
            npcHostJournalGeneration++;
        }

        /// <summary>
        /// Also resets NPC trades and the host journal retry state along with the records.
        /// </summary>
        private void ResetNpcContributions() {
            ResetNpcTransactions();
            npcContributions.Clear();
            npcContributionRoutines.Clear();
            npcHostJournalDirty = false;
            npcHostJournalRetry = 0f;
            npcHostJournalGeneration++;
        }

        private void InstallNpcConversationLockHooks(Harmony harmony) {
            if (NpcConversationLowerOverride == null || NpcConversationCoreOverride == null || NpcConversationInputOverride == null)
                throw new MissingMemberException("NPC conversation UI override fields");
            PatchNpcConversationLock(harmony, AccessTools.Method(typeof(BeginConversation), "OnEnter"), "NpcConversationBeginPrefix");
            PatchNpcConversationLock(harmony, AccessTools.Method(typeof(EndConversation), "OnEnter"), "NpcConversationEndPrefix");
            PatchNpcConversationLock(harmony, AccessTools.Method(typeof(EndConversation), "ForceEndConversation"), "NpcConversationForceEndPrefix");
            // The TalkingPlayer and HasPlayerLocked setters get prefix-only patches.
            harmony.Patch(AccessTools.PropertySetter(typeof(TalkDoerLite), "TalkingPlayer"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcConversationAssociationPrefix"));
            harmony.Patch(AccessTools.PropertySetter(typeof(TalkDoerLite), "HasPlayerLocked"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcConversationNativeLockPrefix"));
        }

        private static void PatchNpcConversationLock(Harmony harmony, MethodInfo target, string prefix) {
            // A missing target method throws instead of patching nothing. Each entry gets a
            // prefix, the shared lock transpiler and the shared finalizer, with no postfix.
            if (target == null) throw new MissingMemberException("NPC conversation lock entry");
            harmony.Patch(target, new HarmonyMethod(typeof(EtgMultiplayerPlugin), prefix),
                null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcConversationLockTranspiler"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcConversationLockFinalizer"));
        }
    }
}
