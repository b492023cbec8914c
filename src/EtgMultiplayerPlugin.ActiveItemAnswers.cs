using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // Host answers to active-item requests (type 94, 28 bytes): 0-3 magic, 4 type 94, 5 result
        // (1 applied, 0 not), 6 reason (1-5 refused, 6 deferred, 7 indeterminate), 7
        // WireRevision, 8-11 wire item id, 12-15 ordinal, 16-23 applied point, 24 profile,
        // 25 initiator slot, 26 request flags, 27 teleporter result (profile 7). Recorded answers
        // are kept per initiator incarnation until every consumer has receipted them.
        private const int ActiveItemAnswerCapacity = 32;
        private readonly Dictionary<Guid, Queue<uint>> activeItemAnswerOrder = new Dictionary<Guid, Queue<uint>>();
        // The incarnation whose answer table is current for each initiator slot.
        private readonly Dictionary<int, Guid> activeItemAnswerIncarnation = new Dictionary<int, Guid>();
        // Per initiator slot: bit n set means ordinal (watermark - n) is retired (MarkActiveItemRetired).
        private readonly Dictionary<int, ulong> activeItemRetiredBits = new Dictionary<int, ulong>();

        private bool TryPeerBySlot(int slot, out Peer peer)
        {
            foreach (Peer candidate in peers.Values)
            {
                if (candidate != null && slot > 0 && candidate.assignedSlot == slot)
                {
                    peer = candidate;
                    return true;
                }
            }
            peer = null;
            return false;
        }

        private Dictionary<uint, ActiveItemAnswer> ActiveItemAnswerTable(int slot, Guid incarnation)
        {
            Dictionary<uint, ActiveItemAnswer> table;
            if (!activeItemAnswers.TryGetValue(incarnation, out table))
            {
                table = new Dictionary<uint, ActiveItemAnswer>();
                activeItemAnswers[incarnation] = table;
            }
            activeItemAnswerIncarnation[slot] = incarnation;
            return table;
        }

        /// <summary>One key per slot, item and profile for the acceptance interval.</summary>
        private static long ActiveItemRateKey(int slot, int itemId, byte profile)
        {
            return ((long)(slot & 0xFF) << 48) | ((long)(uint)itemId << 8) | profile;
        }

        /// <summary>Profiles whose accepted result is also applied on the other processes (see
        /// HandleActiveItemUsed): strike presentation, heal, escape and rope. Their consumers
        /// receipt the answer too.</summary>
        private static bool ActiveProfileHasSharedHalf(byte profile)
        {
            return profile == 1 || profile == 6 || profile == 7 || profile == 10;
        }

        private byte[] BuildActiveItemAnswer(int slot, int itemId, uint ordinal, byte profile, byte flags, Vector2 point,
                                             byte result, byte reason)
        {
            byte[] packet = BuildActiveItemUsedPacket(slot, itemId, ordinal, profile, point, result, reason);
            if (packet == null) return null;
            packet[26] = (byte)(flags & ~0x80);
            packet[27] = profile == 7 ? (byte)pendingTeleporterResult : (byte)0;
            return packet;
        }

        /// <summary>Records the answer (replacing an older entry of the ordinal), with the initiator
        /// and, for a shared result, every connected client as consumers.</summary>
        private void RememberActiveItemAnswer(int slot, Guid incarnation, int itemId, uint ordinal, byte profile, byte flags,
                                              Vector2 requestPoint, Vector2 appliedPoint, byte result, byte reason, bool unknown)
        {
            // An indeterminate answer goes out as result 0 with reason 7; it is kept as result 1 so
            // that no receipt can close it as a failure.
            byte[] packet = unknown
                ? BuildActiveItemAnswer(slot, itemId, ordinal, profile, flags, requestPoint, 0, 7)
                : BuildActiveItemAnswer(slot, itemId, ordinal, profile, flags, appliedPoint, result, reason);
            if (packet == null) return;
            Dictionary<uint, ActiveItemAnswer> table = ActiveItemAnswerTable(slot, incarnation);
            ActiveItemAnswer answer = new ActiveItemAnswer
            {
                packet = packet, result = result, reason = reason, itemId = itemId, profile = profile, unknown = unknown,
                flags = flags, requestPoint = requestPoint, appliedPoint = appliedPoint, generation = activeItemAnswerGeneration,
                ownerSlot = slot, nextResendAt = Time.unscaledTime + 1f
            };
            if (slot > 0)
            {
                answer.consumers.Add(slot);
                answer.consumerIncarnations[slot] = incarnation;
            }
            if (!unknown && result == 1 && ActiveProfileHasSharedHalf(profile))
            {
                foreach (Peer peer in peers.Values)
                {
                    if (peer == null || peer.assignedSlot <= 0 || peer.assignedSlot > 3 || peer.assignedSlot == slot) continue;
                    answer.consumers.Add(peer.assignedSlot);
                    answer.consumerIncarnations[peer.assignedSlot] = peer.incarnationId;
                }
            }
            if (!table.ContainsKey(ordinal))
            {
                Queue<uint> order;
                if (!activeItemAnswerOrder.TryGetValue(incarnation, out order))
                    activeItemAnswerOrder[incarnation] = order = new Queue<uint>();
                order.Enqueue(ordinal);
            }
            table[ordinal] = answer;
        }

        private void AnswerActiveItemUse(int slot, Guid incarnation, int itemId, uint ordinal, byte profile, byte flags,
                                         Vector2 requestPoint, Vector2 appliedPoint, byte result, byte reason)
        {
            RememberActiveItemAnswer(slot, incarnation, itemId, ordinal, profile, flags, requestPoint, appliedPoint, result, reason, false);
            ActiveItemAnswer answer;
            if (ActiveItemAnswerTable(slot, incarnation).TryGetValue(ordinal, out answer))
                SendActiveItemAnswerToConsumers(answer, ordinal);
        }

        /// <summary>Not recorded: the request stays pending on the client and is retried.</summary>
        private void AnswerActiveItemDeferred(Peer connection, int itemId, uint ordinal, byte profile, Vector2 requestPoint)
        {
            byte[] packet = BuildActiveItemAnswer(connection.assignedSlot, itemId, ordinal, profile, 0, requestPoint, 0, 6);
            if (packet != null) SendWorldPacket(packet, connection.handle);
        }

        private void AnswerActiveItemIndeterminate(Peer connection, int itemId, uint ordinal, byte profile, Vector2 point)
        {
            byte[] packet = BuildActiveItemAnswer(connection.assignedSlot, itemId, ordinal, profile, 0, point, 0, 7);
            if (packet != null) SendWorldPacket(packet, connection.handle);
        }

        private bool ActiveItemConsumerBound(ActiveItemAnswer answer, int slot)
        {
            Peer peer;
            if (!TryPeerBySlot(slot, out peer)) return false;
            Guid bound;
            return !answer.consumerIncarnations.TryGetValue(slot, out bound) || bound == peer.incarnationId;
        }

        private void SendActiveItemAnswerToConsumers(ActiveItemAnswer answer, uint ordinal)
        {
            if (answer == null || answer.packet == null) return;
            foreach (int slot in answer.consumers)
            {
                Peer peer;
                if (slot <= 0 || !TryPeerBySlot(slot, out peer) || !ActiveItemConsumerBound(answer, slot)) continue;
                SendWorldPacket(answer.packet, peer.handle);
            }
        }

        /// <summary>Settled once every consumer that is still connected (as the bound process) has
        /// receipted it: the initiator for a failure or an indeterminate answer, every consumer for
        /// a success.</summary>
        private bool IsActiveItemAnswerSettled(ActiveItemAnswer answer)
        {
            bool ownerGone = answer.ownerSlot <= 0 || !ActiveItemConsumerBound(answer, answer.ownerSlot);
            if (answer.unknown) return answer.unknownAcked || ownerGone;
            bool ownerDone = answer.ownerAcked || ownerGone;
            if (answer.result != 1) return ownerDone;
            foreach (int slot in answer.consumers)
                if (slot > 0 && !answer.acked.Contains(slot) && ActiveItemConsumerBound(answer, slot)) return false;
            return ownerDone;
        }

        private void ResendUnconfirmedActiveItemAnswers(Dictionary<uint, ActiveItemAnswer> answers, float now)
        {
            foreach (KeyValuePair<uint, ActiveItemAnswer> pair in answers)
            {
                ActiveItemAnswer answer = pair.Value;
                if (answer.confirmed || answer.generation != activeItemAnswerGeneration || now < answer.nextResendAt) continue;
                answer.nextResendAt = now + 1f;
                SendActiveItemAnswerToConsumers(answer, pair.Key);
            }
        }

        /// <summary>Frees room in an incarnation's answer table by dropping settled (or older
        /// generation) answers, oldest first. False while the table is full of unconfirmed
        /// ones.</summary>
        private bool EnsureActiveItemAnswerRoom(Guid incarnation, Dictionary<uint, ActiveItemAnswer> answers)
        {
            if (answers.Count < ActiveItemAnswerCapacity) return true;
            Queue<uint> order;
            if (!activeItemAnswerOrder.TryGetValue(incarnation, out order)) return false;
            int scan = order.Count;
            while (scan-- > 0 && answers.Count >= ActiveItemAnswerCapacity)
            {
                uint ordinal = order.Dequeue();
                ActiveItemAnswer answer;
                if (!answers.TryGetValue(ordinal, out answer)) continue;
                if (answer.confirmed || answer.generation != activeItemAnswerGeneration)
                {
                    answers.Remove(ordinal);
                    continue;
                }
                order.Enqueue(ordinal);
            }
            return answers.Count < ActiveItemAnswerCapacity;
        }

        /// <summary>Recovery: later requests continue after the restored ordinal, and answers at or
        /// below it are already reflected here.</summary>
        private void RestoreActiveItemOrdinal(uint ordinal)
        {
            if (ordinal > activeItemUseOrdinal) activeItemUseOrdinal = ordinal;
            activeItemRestoredOrdinal = ordinal;
        }

        /// <summary>Client: a new epoch or participant on the slot; its stored receipts no longer
        /// describe the answers it will get.</summary>
        private void ClearActiveItemSlotReceipts(int slot)
        {
            activeItemAckPackets.Remove(slot);
            activeItemAckOrder.Remove(slot);
        }

        /// <summary>Host: the slot is rebound to another process (or released, Guid.Empty). The
        /// previous process's answer table and ordinal window are retired so that the new one's
        /// ordinals start fresh.</summary>
        private void RetireActiveItemAnswersForRebind(int slot, Guid incarnation)
        {
            Guid previous;
            if (activeItemAnswerIncarnation.TryGetValue(slot, out previous) && previous == incarnation && incarnation != Guid.Empty) return;
            if (activeItemAnswerIncarnation.TryGetValue(slot, out previous))
            {
                activeItemAnswers.Remove(previous);
                activeItemAnswerOrder.Remove(previous);
                activeItemAnswerIncarnation.Remove(slot);
            }
            activeItemWatermarks.Remove(slot);
            activeItemRetiredBits.Remove(slot);
            List<long> keys = new List<long>();
            foreach (long key in activeItemNextAllowed.Keys)
                if ((int)((key >> 48) & 0xFF) == slot) keys.Add(key);
            foreach (long key in keys) activeItemNextAllowed.Remove(key);
        }

        /// <summary>Client: the host moved this process to another slot or session. Receipts were
        /// recorded under the old slot; in a new session nothing pending is known to the host.</summary>
        private void ClearLocalActiveItemBinding(int oldSlot, int newSlot, bool sessionRotated)
        {
            if (sessionRotated)
            {
                activeItemPending.Clear();
                activeItemAckPackets.Clear();
                activeItemAckOrder.Clear();
                activeItemLocalShields.Clear();
                teleporterUses.Clear();
            }
            else
            {
                ClearActiveItemSlotReceipts(oldSlot);
                ClearActiveItemSlotReceipts(newSlot);
            }
            LogBoth("Active-item binding cleared: slot " + oldSlot + " -> " + newSlot + (sessionRotated ? " (new session)" : ""));
        }

        private void InstallActiveItemHooks(Harmony harmony)
        {
            int installed = 0;
            installed += PatchActiveItemMethod(harmony, typeof(AffectEnemiesInRadiusItem), "DoEffect", "ActiveItemRadialControlPrefix", true);
            installed += PatchActiveItemMethod(harmony, typeof(ActiveShieldItem), "DoEffect", "ActiveItemShieldPostfix", false);
            installed += PatchActiveItemMethod(harmony, typeof(ActiveShieldItem), "DoActiveEffect", "ActiveItemShieldEndPostfix", false);
            installed += PatchActiveItemMethod(harmony, typeof(HealPlayerItem), "DoEffect", "ActiveItemHealPrefix", true);
            installed += PatchActiveItemMethod(harmony, typeof(TeleporterPrototypeItem), "DoEffect", "ActiveItemEscapePrefix", true);
            installed += PatchActiveItemMethod(harmony, typeof(SpawnObjectPlayerItem), "DoEffect", "ActiveItemSummonPrefix", true);
            installed += PatchActiveItemMethod(harmony, typeof(CorpseExplodeActiveItem), "DoEffect", "ActiveItemCorpseBlastPrefix", true);
            installed += PatchActiveItemMethod(harmony, typeof(FoldingTableItem), "DoEffect", "ActiveItemRoomObjectPrefix", true);
            installed += PatchActiveItemMethod(harmony, typeof(EscapeRopeItem), "DoEffect", "ActiveItemEscapeRopePrefix", true);
            installed += PatchActiveItemMethod(harmony, typeof(PlayerController), "OnDidDamage", "ActiveItemDamageCreditPrefix", true);
            LogBoth("Active-item hooks installed: " + installed + "/10");
        }

        /// <summary>Patches the method the type itself declares; a missing one is logged and
        /// skipped, so one item cannot stop the others.</summary>
        private int PatchActiveItemMethod(Harmony harmony, Type type, string method, string patch, bool prefix)
        {
            try
            {
                MethodInfo target = AccessTools.DeclaredMethod(type, method);
                if (target == null)
                {
                    LogBoth("Active-item hook skipped: " + type.Name + "." + method + " not found");
                    return 0;
                }
                HarmonyMethod hook = new HarmonyMethod(typeof(EtgMultiplayerPlugin), patch);
                if (prefix) harmony.Patch(target, prefix: hook);
                else harmony.Patch(target, postfix: hook);
                return 1;
            }
            catch (Exception ex)
            {
                LogBoth("Active-item hook failed: " + type.Name + "." + method + ": " + ex.Message);
                return 0;
            }
        }
    }
}
