/*
 * Keeps active-item side effects in step between the host and its clients. The host adds damage
 * into a cumulative ledger and broadcasts the running total, throttled by time; each client turns
 * it into a delta for its own active items and recharge-like guns. Clients match the authority's
 * answers to active-item requests against their pending entries, resend recorded receipts, play
 * the heal, escape, rope or strike result, and only then confirm it. Host ticks drop stale summons
 * and clear projectiles near shielded slots. Static hooks, named and shaped as Harmony patches,
 * track a soul state bit and route confirmed hit acks into the modifier's handler by reflection.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dungeonator;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Bootstrap;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs only on the host, at most once per 0.2 s of unscaled time, and only when the ledger
        /// total has grown past the last sent total. The packet carries the cumulative total, not
        /// the delta, so a lost packet is covered by the next one: with 30 in the ledger and 20
        /// already sent, the delta 10 is kept for diagnostics only while the packet says 30.
        /// </summary>
        private void TickDamageCreditLedger()
        {
            if (!hosting) return;
            if (damageCreditLedgerTotal <= damageCreditSentTotal) return;
            float now = UnityEngine.Time.unscaledTime;
            if (now < damageCreditNextSendAt) return;
            float delta = damageCreditLedgerTotal - damageCreditSentTotal;
            damageCreditSentTotal = damageCreditLedgerTotal;
            damageCreditNextSendAt = now + 0.2f;
            damageCreditSequence++;
            // Layout written here: bytes 0-3 Magic, 4 the packet type, 5 ledger generation, 7
            // revision, 8-11 sequence, 12-15 cumulative total as a float, 16-19 event count; every
            // other byte stays zero.
            var packet = new byte[28];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 95; packet[5] = damageCreditGeneration;
            packet[7] = WireRevision;// remembers which build wrote this capability byte
            Array.Copy(BitConverter.GetBytes(damageCreditSequence), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(damageCreditLedgerTotal), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes((int)damageCreditLedgerEvents), 0, packet, 16, 4);
            packet[25] = 0;
            activeItemDamageCreditSent++;
            activeItemDamageCreditEvents = damageCreditLedgerEvents; activeItemDamageCreditAmount = delta;
            damageCreditDiagnostic = new DamageCreditDiagnostic { stage = 2, generation = damageCreditGeneration, sequence = damageCreditSequence, events = damageCreditLedgerEvents, total = damageCreditLedgerTotal, delta = delta };
            BroadcastWorldPacket(packet);
            if (verboseLogs) LogBoth("Damage credit sent: " + ActiveItemDamageCreditLast);
        }
        /// <summary>
        /// Client-side receiver for the ledger broadcast. Short packets and packets from another
        /// revision are counted as ignored; the cumulative total is then turned into a delta
        /// against damageCreditAppliedTotal, so each amount is applied once however many packets
        /// carry it.
        /// </summary>
        private void HandleDamageCredit(byte[] packet)
        {
            if (!sessionStarted || packet.Length < 28) { activeItemDamageCreditIgnored++; return; }
            if (packet[7] != WireRevision) { activeItemDamageCreditIgnored++; LogBoth("Damage credit refused: revision=" + packet[7] + " this build speaks " + WireRevision); return; }
            if (!IsClient) return;
            byte generation = packet[5]; uint sequence = BitConverter.ToUInt32(packet, 8);
            float cumulative = BitConverter.ToSingle(packet, 12); int events = BitConverter.ToInt32(packet, 16);
            if (verboseLogs) LogBoth("Damage credit received: generation=" + generation + " sequence=" + sequence + " events=" + events + " cumulative=" + cumulative);
            // Rejecting non-finite or negative totals here happens before any ledger state
            // changes.
            if (!IsFinite(cumulative) || cumulative < 0f) { activeItemDamageCreditIgnored++; return; }
            // A new generation means the host cleared its ledger, so the applied total restarts at
            // zero: with 50 applied under the old generation, a new-generation total of 5 gives a
            // delta of 5 instead of -45.
            if (generation != damageCreditAppliedGeneration) {
                damageCreditAppliedGeneration = generation; damageCreditAppliedTotal = 0f; damageCreditAppliedSequence = 0;
                LogBoth("Damage credit ledger generation changed: this process starts a fresh ledger at " + generation);
            }
            float delta = cumulative - damageCreditAppliedTotal;
            // Written as a negated comparison so NaN is rejected too; repeated or older packets
            // give a delta at or below zero and are dropped, for example a late total of 25 after
            // 30 was applied.
            if (!(delta > 0.0001f)) { activeItemDamageCreditIgnored++; return; }
            var gm = GameManager.HasInstance ? GameManager.Instance : null;
            var player = gm != null ? gm.PrimaryPlayer : null;
            // A ghost player still advances the applied total, so damage dealt while ghosted is
            // never credited later; with no player or no item list the total stays put and a later
            // packet carries the same amount again.
            if (player == null || player.IsGhost || player.activeItems == null) { if (player != null && player.IsGhost) { damageCreditAppliedTotal = cumulative; damageCreditAppliedSequence = sequence; } activeItemDamageCreditIgnored++; LogBoth("Active-item damage credit not applied: local=" + (player != null) + " ghost=" + (player != null && player.IsGhost)); return; }
            // Every active item gets the same delta, and each call is wrapped separately so one
            // throwing item neither stops the rest nor blocks the total update below.
            for (int i = 0; i < player.activeItems.Count; i++) { var item = player.activeItems[i]; if (item == null) continue; try { item.DidDamage(player, delta); } catch (Exception e) { LogBoth("Active-item damage credit item failed: " + e.Message); } }
            // Only guns flagged UsesRechargeLikeActiveItem get the delta, through their own
            // cooldown method.
            if (player.inventory != null && player.inventory.AllGuns != null) { for (int g = 0; g < player.inventory.AllGuns.Count; g++) { var gun = player.inventory.AllGuns[g]; if (gun == null || !gun.UsesRechargeLikeActiveItem) continue; try { gun.ApplyActiveCooldownDamage(player, delta); } catch (Exception e) { LogBoth("Active-item damage credit gun failed: " + e.Message); } } }
            // The applied total moves only after the items and guns have been handed the delta,
            // which the next packet's subtraction relies on.
            damageCreditAppliedTotal = cumulative; damageCreditAppliedSequence = sequence;
            activeItemDamageCreditAppliedTotal = cumulative; activeItemDamageCreditAppliedAmount += delta;
            activeItemDamageCreditReceived++;
            damageCreditDiagnostic = new DamageCreditDiagnostic { stage = 3, slot = mySlot, generation = generation, sequence = sequence, events = events, total = cumulative, delta = delta };
            if (verboseLogs) LogBoth("Damage credit applied on this process: " + ActiveItemDamageCreditLast + " (the native chain a frozen dummy never fires for its owner)");
        }
        /// <summary>
        /// Processes the authority's answer to an active-item use, on every process. Bytes read: 5
        /// result (1 is accepted), 6 reason, 8-11 owner slot, 12-15 ordinal, 16-23 effect point, 24
        /// profile, 25 requesting slot, 26 flags, 27 a mode byte. Clients first settle
        /// acknowledgements and pending requests; then accepted answers are played by profile, and
        /// a receipt is sent only if that play succeeded.
        /// </summary>
        private void HandleActiveItemUsed(byte[] packet)
        {
            if (!sessionStarted || packet.Length < 28) return;
            if (packet[7] != WireRevision) { activeItemUseInvalid++; return; }
            int ownerSlot = BitConverter.ToInt32(packet, 8);
            PlayerItem item = ReadActiveItem(ownerSlot);
            if (item == null) { activeItemUseInvalid++; return; }
            int itemId = item.PickupObjectId;
            uint ordinal = BitConverter.ToUInt32(packet, 12);
            // Restored marks answers to this client's own ordinals up to
            // activeItemRestoredOrdinal; slot 0 never counts as restored.
            byte profile = packet[24]; bool restored = IsClient && mySlot != 0 && packet[25] == mySlot && ordinal <= activeItemRestoredOrdinal;
            // Shield-end results handled by the helper end processing here.
            if (HandleActiveItemShieldEndResult(packet, itemId, ordinal, profile)) return;
            TeleporterPrototypeItem teleporter = item as TeleporterPrototypeItem;
            // An accepted profile 7 answer is dropped when the owner's item is not a
            // TeleporterPrototypeItem.
            if (profile == 7 && teleporter == null && packet[5] == 1) return;
            // Profile 7 with mode byte 6 only plays a white fade, and only on the requesting
            // client for an accepted, non-restored answer; the key set makes each ordinal flash
            // once.
            if (profile == 7 && packet[27] == 6) {
                if (restored || !IsClient || packet[25] != mySlot || packet[5] != 1) return;
                ulong flashKey = ActiveItemHealKey(mySlot, ordinal);
                if (teleporterFlashApplied.Contains(flashKey)) return;
                Pixelator.Instance.FadeToColor(0.25f, Color.white, true, 0f);
                teleporterFlashApplied.Add(flashKey);
                // Holds at most 64 keys by removing the first entry once the limit is passed.
                if (teleporterFlashApplied.Count > 64) teleporterFlashApplied.RemoveAt(0);
                return;
            }
            // A rejection whose reason is 1 to 5 is treated as indeterminate rather than as a
            // plain refusal.
            bool indeterminate = packet[5] == 0 && packet[6] >= 1 && packet[6] <= 5;
            float effectPointX = BitConverter.ToSingle(packet, 16);
            float effectPointY = BitConverter.ToSingle(packet, 20);
            // An accepted profile 13 answer goes on only if this process entered a drill room
            // whose chest position equals the effect point exactly, or the answer is restored.
            if (profile == 13 && packet[5] == 1) {
                bool localExpedition = false;
                foreach (DrillTransitionContext context in drillClientRooms.Values)
                    if (context.LocalEntered && context.OriginalChestPosition == new Vector2(effectPointX, effectPointY)) localExpedition = true;
                if (!localExpedition && !restored) return;
            }
            TeleporterUse previousUse; bool movementAlreadyApplied = false;
            PendingActiveItemRequest requestFromAnswer = null; int speakerFromAnswer = 0;
            if (IsClient)
            {
                // Recorded acknowledgements exist only for answers tied to a requesting slot, or
                // for profile 6.
                if (packet[25] > 0 || profile == 6)
                {
                    // When a receipt was already recorded for this slot and ordinal, it is resent
                    // only if it describes the same activation; a mismatch is logged and falls
                    // through to normal handling.
                    byte[] packetAcknowledgement = ActiveItemAckLookup(packet[25], ordinal);
                    if (packetAcknowledgement != null)
                    {
                        // Expected receipt reason: 1 accepted, 3 indeterminate, 2 for a rejection
                        // with reason 7, otherwise 0; it must equal byte 6 of the stored receipt.
                        byte userReceiptReason = packet[5] == 1 ? (byte)1
                            : indeterminate ? (byte)3
                            : (packet[5] == 0 && packet[6] == 7) ? (byte)2
                            : (byte)0;
                        bool acknowledgementMatches = BitConverter.ToInt32(packetAcknowledgement, 8) == ownerSlot
                            && packetAcknowledgement[24] == profile
                            && packetAcknowledgement[6] == userReceiptReason
                            && packetAcknowledgement[25] == packet[25];
                        if (acknowledgementMatches) {
                            if (HasManualPeer) { SendWorldPacket(packetAcknowledgement, manualPeer); activeItemAnswerReacks++; LogBoth("Active-item result of ordinal " + ordinal + " was already confirmed; the receipt is sent again"); }
                            return;
                        }
                        LogBoth("Active-item answer reuses ordinal " + ordinal + " for a different activation; the recorded receipt is not repeated for it");
                    }
                }
                // Restored answers stop after the acknowledgement check: no pending matching and
                // no replay of the effect.
                if (restored) return;
                // Walks backwards so RemoveAt leaves the indices still to visit unchanged.
                for (int i = activeItemPending.Count - 1; i >= 0; i--)
                {
                    PendingActiveItemRequest pending = activeItemPending[i];
                    if (pending.itemId != itemId || pending.ordinal != ordinal) continue;
                    // Pending profile 5 entries with flags exactly 64 are never settled by this
                    // answer.
                    if (pending.profile == 5 && pending.flags == 64) continue;
                    // Only answers addressed to this client's slot settle its own pending entries.
                    if (packet[25] != mySlot) continue;
                    if (packet[5] == 0 && packet[6] == 6) {
                        // The authority deferred the answer: keep the request pending.
                        pending.attempts = 0;
                        // The retry schedule restarts at 0.15 s with a fresh 6 s deadline, and the
                        // entry stays in the list for a later answer.
                        pending.retryInterval = 0.15f;
                        pending.nextAttemptAt = Time.unscaledTime + pending.retryInterval;
                        pending.deadline = Time.unscaledTime + 6f;
                        pending.deferred = true;
                        activeItemUseDeferredAnswers++;
                        LogBoth("Active-item request deferred by the authority (kept pending) profile=" + pending.profile + " item=" + itemId + " ordinal=" + ordinal);
                        continue;
                    }
                    if (packet[5] == 0 && packet[6] == 7)
                    {
                        activeItemUseIndeterminateAnswers++;
                        LogBoth("Active-item request answered indeterminate profile=" + pending.profile + " item=" + itemId + " ordinal=" + ordinal + " (no application, no refund, no replay)");
                    }
                    // Every other answer removes the entry; a rejected teleporter answer also
                    // drops that ordinal's recorded use.
                    activeItemPending.RemoveAt(i);
                    if (profile == 7 && packet[5] == 0) teleporterUses.Remove(ordinal);
                    LogBoth("Active-item request answered profile=" + pending.profile + " item=" + itemId + " ordinal=" + ordinal + " result=" + packet[5] + " reason=" + packet[6]);
                    // Accepted answers defer their receipt until the effect below succeeds;
                    // rejections with reason 7 and indeterminate answers send receipts 2 and 3 at
                    // once, while plain rejections send none.
                    if (packet[5] == 1) { movementAlreadyApplied = true;
                        requestFromAnswer = pending; speakerFromAnswer = mySlot;
                    }
                    else if (packet[5] == 0 && packet[6] == 7)
                    {
                        SendActiveItemReceipt(pending, 2);
                    }
                    else if (indeterminate)
                    {
                        SendActiveItemReceipt(pending, 3);
                    }
                }
                // An answer to this client's own request that matched no pending entry
                if (!movementAlreadyApplied && packet[25] == mySlot && HasManualPeer && ActiveItemAckLookup(mySlot, ordinal) == null && (packet[5] == 1 || indeterminate || (packet[5] == 0 && packet[6] == 7))) {
                    // This client's own answer with no pending entry and no recorded receipt: a
                    // request is rebuilt from the packet, with flag bit 128 cleared, so its
                    // receipt can still be sent.
                    PendingActiveItemRequest stale = new PendingActiveItemRequest { itemId = itemId, ordinal = ordinal, profile = profile, point = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20)), flags = (byte)(packet[26] & ~128) };
                    if (packet[5] == 1) { movementAlreadyApplied = true; requestFromAnswer = stale; speakerFromAnswer = mySlot; } else SendActiveItemReceipt(stale, indeterminate ? (byte)3 : (byte)2);
                }
                // Accepted request from another slot with a shared half: this client sends the consumer receipt
                if (packet[25] != mySlot && (packet[25] > 0 || profile == 6) && packet[5] == 1 && HasManualPeer
                    && ActiveProfileHasSharedHalf(profile) && ActiveItemAckLookup(packet[25], ordinal) == null)
                {
                    // Another slot's accepted request for a profile with a shared half is adopted,
                    // so that after the effect plays this client sends a consumer receipt naming
                    // the requesting slot.
                    PendingActiveItemRequest adopted = new PendingActiveItemRequest { itemId = itemId, ordinal = ordinal, profile = profile, point = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20)), flags = (byte)(packet[26] & ~128) };
                    movementAlreadyApplied = true; requestFromAnswer = adopted; speakerFromAnswer = packet[25];
                }
            }
            // Only accepted answers with a finite effect point are played; this part also runs on
            // the host.
            if (packet[5] != 1) return;
            if (!IsFinite(effectPointX) || !IsFinite(effectPointY)) return;
            int slot = packet[25]; activeItemUseLastAccepted = "profile=" + profile + " item=" + itemId + " ordinal=" + ordinal + " slot=" + slot + " point=(" + effectPointX + ", " + effectPointY + ")";
            if (profile == 13)
            {
            }
            else if (profile == 6)
            {
                // Each apply helper returns false when the result cannot take effect yet;
                // returning here sends no receipt, so the request stays unconfirmed.
                if (!ApplyHealOnThisProcess(item as HealPlayerItem, slot, ordinal))
                { activeItemPresentationFailed++; LogBoth("Active-item heal result ordinal=" + ordinal + " item=" + itemId + " cannot be applied on this process yet; it stays unconfirmed"); return; }
            }
            else if (profile == 7)
            {
                if (!ApplyEscapeOnThisProcess(teleporter, new Vector2(effectPointX, effectPointY), slot, ordinal, packet[27]))
                { activeItemPresentationFailed++; LogBoth("Active-item escape result ordinal=" + ordinal + " cannot be applied on this process yet; it stays unconfirmed"); return; }
            }
            else if (profile == 8) { activeItemSummonAnnounced++; }
            else if (profile == 9) { activeItemRoomObjectAnnounced++; }
            else if (profile == 10)
            {
                if (!ApplyEscapeRopeOnThisProcess(new Vector2(effectPointX, effectPointY), slot, ordinal))
                { activeItemPresentationFailed++; LogBoth("Active-item rope result of ordinal " + ordinal + " cannot be applied on this process yet; it is left unconfirmed"); return; }
            }
            else if (profile == 1) { TargetedAttackPlayerItem strikeItem = item as TargetedAttackPlayerItem; if (strikeItem == null || strikeItem.strikeExplosionData == null) { activeItemStrikeSuppressed++; LogBoth("Active-item strike presentation unavailable on this process for item=" + itemId + " ordinal=" + ordinal + " (no presentation asset); the strike result is closed here"); } else { GameObject explosionInstance = strikeItem.strikeExplosionData.effect; if (explosionInstance == null) { activeItemStrikeSuppressed++; LogBoth("Active-item strike presentation has no effect object for item=" + itemId + " ordinal=" + ordinal + "; the strike result is closed here"); } else { try { UnityEngine.Object.Instantiate(explosionInstance, new Vector3(effectPointX, effectPointY, 0f), Quaternion.identity); activeItemPresentationPlayed++; } catch (Exception error) { activeItemPresentationFailed++; LogBoth("Active-item presentation for " + itemId + " ordinal=" + ordinal + " failed and the result stays unconfirmed: " + error.Message); return; } } } }
            // Receipts are sent only when an answer or an adoption above supplied a request and a
            // manual peer exists.
            if (movementAlreadyApplied && requestFromAnswer != null && HasManualPeer)
            {
                // Teleporter movement whose mode byte has its low three bits clear confirms
                // through the ConfirmTeleporterMovement coroutine; ReceiptPending keeps a repeated
                // answer from starting a second coroutine.
                if (speakerFromAnswer == mySlot && profile == 7 && (packet[27] & 7) == 0)
                {
                    if (teleporterUses.TryGetValue(ordinal, out previousUse) && !previousUse.ReceiptPending) { previousUse.ReceiptPending = true; StartCoroutine(ConfirmTeleporterMovement(requestFromAnswer, previousUse)); }
                    return;
                }
                // Own requests get a plain receipt; adopted ones get a consumer receipt carrying
                // the requesting slot.
                if (speakerFromAnswer == mySlot) SendActiveItemReceipt(requestFromAnswer, 1); else SendActiveItemConsumerReceipt(requestFromAnswer, speakerFromAnswer, 1);
            }
        }

        /// <summary>
        /// Per slot, the watermark is the highest retired ordinal and bit k of the mask marks
        /// watermark minus k as retired. With watermark 10 and mask 1, retiring 12 shifts by 2 to
        /// give 101 in binary with watermark 12; retiring 11 then sets bit 1. A jump of 64 or more
        /// restarts the mask at 1, and ordinals 64 or more below the watermark are not recorded.
        /// </summary>
        private void MarkActiveItemRetired(int slot, uint ordinal)
        {
            uint watermark;
            if (!activeItemWatermarks.TryGetValue(slot, out watermark)) { activeItemWatermarks[slot] = ordinal; activeItemRetiredBits[slot] = 1UL; return; }
            ulong bits = activeItemRetiredBits[slot];
            if (ordinal > watermark)
            {
                uint shift = ordinal - watermark;
                activeItemRetiredBits[slot] = shift >= 64 ? 1UL : ((bits << (int)shift) | 1UL);
                activeItemWatermarks[slot] = ordinal;
                return;
            }
            uint difference = watermark - ordinal;
            if (difference < 64) activeItemRetiredBits[slot] = bits | (1UL << (int)difference);
        }

        /// <summary>
        /// Resets every active-item, shield, heal, escape, rope, summon, life-orb and damage-credit
        /// record, and bumps activeItemAnswerGeneration. The ledger generation skips 0 when it
        /// wraps while the applied generation resets to 0, so the first credit packet after a reset
        /// always takes the generation-change path.
        /// </summary>
        private void ClearActiveItemState()
        {
            Array.Clear(lifeOrbAckRing, 0, lifeOrbAckRing.Length);
            lifeOrbAckCursor = 0;
            activeItemPending.Clear(); activeItemWatermarks.Clear(); activeItemRetiredBits.Clear();
            activeItemAnswers.Clear(); activeItemAnswerOrder.Clear(); activeItemAnswerIncarnation.Clear(); activeItemAckPackets.Clear(); activeItemAckOrder.Clear();
            activeItemAnswerGeneration++;
            activeItemUseLastReplay = "none"; activeItemUseLastUnknown = "none";
            activeItemNextAllowed.Clear(); activeItemUseLast = "none"; activeItemUseLastReject = "none"; activeItemUseLastAccepted = "none"; activeItemShieldUntil.Clear(); activeItemLocalShields.Clear(); activeItemShieldRemovals.Clear(); activeItemHealAppliedKeys.Clear(); activeItemEscapeAppliedKeys.Clear();
            pendingEscapeFrom = null; pendingEscapeTo = null; pendingTeleporterResult = 1; teleporterUses.Clear(); teleporterFlashApplied.Clear();
            pendingSummonPrefab = null; pendingSummonRoom = null; pendingRoomObjectCell = null; activeItemRopeAppliedKeys.Clear(); pendingRopeFrom = null; pendingRopeTo = null; activeItemRopeRule = "none";
            damageCreditGeneration++; if (damageCreditGeneration == 0) damageCreditGeneration = 1;
            damageCreditLedgerTotal = 0f; damageCreditLedgerEvents = 0; damageCreditSentTotal = 0f; damageCreditNextSendAt = 0f; damageCreditSequence = 0;
            activeItemDamageCreditEvents = 0; activeItemDamageCreditAmount = 0f; activeItemDamageCreditAppliedTotal = 0f; damageCreditAppliedGeneration = 0; damageCreditAppliedTotal = 0f; damageCreditAppliedSequence = 0;
            summonedEntities.Clear(); activeItemSummonLive = 0;
        }

        /// <summary>
        /// Host-only pass that recounts live summons each tick, walking backwards so RemoveAt is
        /// safe. An entry is dropped when hostFloorCounter has moved past its floor or its entity
        /// is gone, and the log reason tells which.
        /// </summary>
        private void TickSummonedEntities()
        {
            activeItemSummonLive = 0;
            if (!hosting || summonedEntities.Count == 0) return;
            for (int i = summonedEntities.Count - 1; i >= 0; i--)
            {
                SummonedEntity summon = summonedEntities[i];
                if (summon.entity != null && summon.floor == hostFloorCounter) { activeItemSummonLive++; continue; }
                summonedEntities.RemoveAt(i);
                if (summon.floor != hostFloorCounter) { activeItemSummonFloorDrops++; LogBoth("Summoned entity " + summon.guid + " (item " + summon.itemId + " on slot " + summon.slot + ") dropped with floor " + summon.floor); }
                else { activeItemSummonGone++; LogBoth("Summoned entity " + summon.guid + " (item " + summon.itemId + " on slot " + summon.slot + ", ordinal " + summon.ordinal + ") is gone after " + summon.lifetime + "s of its own lifetime at " + summon.at); }
            }
        }

        /// <summary>
        /// Host-only. For each slot whose shield window has not expired, host projectiles within
        /// RemoteCasingVolleyRadiusSqr of that slot's coop position are retired; ids are collected
        /// first so hostProjectiles is not changed while being enumerated.
        /// activeItemShieldRemainingForTest ends as the longest remaining window, or 0.
        /// </summary>
        private void TickActiveItemShieldBlock()
        {
            float now = BraveTime.ScaledTimeSinceStartup;
            activeItemShieldRemainingForTest = 0f;
            if (!hosting || activeItemShieldUntil.Count == 0) return;
            foreach (KeyValuePair<int, ActiveItemShieldWindow> entry in activeItemShieldUntil)
            {
                float remaining = entry.Value.until - now;
                if (remaining <= 0f) continue;
                if (remaining > activeItemShieldRemainingForTest) activeItemShieldRemainingForTest = remaining;
                Vector2 center;
                if (!TryCoopPosition(entry.Key, out center)) continue;
                activeItemShieldRemovals.Clear();
                foreach (KeyValuePair<uint, NetworkProjectile> projectileEntry in hostProjectiles)
                {
                    NetworkProjectile source = projectileEntry.Value;
                    if (source == null || source.projectile == null) continue;
                    Vector2 sourcePosition = source.projectile.transform.position;
                    if ((sourcePosition - center).sqrMagnitude <= RemoteCasingVolleyRadiusSqr) activeItemShieldRemovals.Add(projectileEntry.Key);
                }
                for (int i = 0; i < activeItemShieldRemovals.Count; i++)
                {
                    uint removedId = activeItemShieldRemovals[i];
                    NetworkProjectile removed;
                    // The lookup skips ids no longer present in hostProjectiles.
                    if (!hostProjectiles.TryGetValue(removedId, out removed)) continue;
                    RetireHostProjectileAfterNativeDeath(removedId, false, false);
                    activeItemShieldBlocked++;
                }
            }
        }

        /// <summary>
        /// After a fatal hit by the source's current gun, sets state bit 64 only if that gun shows
        /// the life_orb_full_idle animation and its own LifeOrbGunModifier is the patched instance.
        /// Logs stop after 20 through a counter shared with the other hooks, and exceptions are
        /// swallowed so the patched method is left undisturbed.
        /// </summary>
        public static void LifeOrbSoulStoredPostfix(LifeOrbGunModifier __instance, PlayerController source, float damage, bool fatal, HealthHaver target)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || __instance == null) return;
            if (!fatal || source == null) return;
            try
            {
                Gun gun = source.CurrentGun;
                if (gun == null) return;
                if (gun.idleAnimation != "life_orb_full_idle") return;
                if (gun.GetComponent<LifeOrbGunModifier>() != __instance) return;
                p.lifeOrbStateBits = 64;
                p.lifeOrbStored++;
                if (p.lifeOrbHookLogs++ < 20) p.LogBoth("lifeorb soul stored on this process: gun=" + gun.PickupObjectId + " fatal=1 state-bit=0x40");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// When not disabling, queues gun VFX event 6 if the patched gun is item 595, owned by and
        /// equipped on the local player. The state bit and cleared count change only when the bit
        /// was set.
        /// </summary>
        public static void LifeOrbSoulClearedPostfix(LifeOrbGunModifier __instance, bool disabling, Gun ___m_gun)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || __instance == null) return;
            try
            {
                GameManager gm = GameManager.Instance;
                PlayerController player = gm != null ? gm.PrimaryPlayer : null;
                if (!disabling && p.sessionStarted && player != null && ___m_gun != null
                    && ___m_gun.PickupObjectId == 595
                    && ___m_gun.CurrentOwner == player && ((GameActor)player).CurrentGun == ___m_gun)
                    p.QueueGunVfxEvent(___m_gun, 6, 0);
                if (p.lifeOrbStateBits == 0) return; // idempotent teardown calls
                p.lifeOrbStateBits = 0;
                p.lifeOrbCleared++;
                if (p.lifeOrbHookLogs++ < 20)
                    p.LogBoth("lifeorb soul cleared on this process: disabling=" + (disabling ? 1 : 0) + " state-bit=0");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Always returns true, so the original handler runs as well. It only forwards packets of
        /// type 33 with at least 22 bytes, on a client, whose sequence matches a pending enemy hit
        /// whose byte 42 lacks bit 16.
        /// </summary>
        public static bool LifeOrbHitAckPrefix(byte[] data, PeerHandle from)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null) return true;
            try
            {
                if (!p.sessionStarted || !p.IsClient) return true;
                if (data == null || data.Length < 22 || data[4] != 33) return true;
                uint sequence = BitConverter.ToUInt32(data, 8);
                EtgMultiplayerPlugin.PendingEnemyHit pending;
                if (!p.pendingEnemyHits.TryGetValue(sequence, out pending)) return true;
                if ((pending.packet[42] & 16) != 0) return true;
                p.ConfirmLifeOrbHit(data);
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Reads sequence, applied damage, remaining health and a 16-bit enemy id, then calls the
        /// modifier's damage handler by reflection as if the local player had dealt the hit. The
        /// sequence is marked as seen before the gun checks, so a retransmit of a hit missed here
        /// counts as a duplicate rather than a retry.
        /// </summary>
        private void ConfirmLifeOrbHit(byte[] data)
        {
            uint sequence = BitConverter.ToUInt32(data, 8);
            float applied = BitConverter.ToSingle(data, 12);
            float remaining = BitConverter.ToSingle(data, 16);
            int enemyId = BitConverter.ToUInt16(data, 20);
            if (applied <= 0f || !IsFinite(applied) || !IsFinite(remaining)) return;
            if (LifeOrbAckSeen(sequence)) { lifeOrbConfirmDedup++; return; } // retransmit of a confirmed hit
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = gm != null ? gm.PrimaryPlayer : null;
            Gun gun = player != null ? ((GameActor)player).CurrentGun : null;
            if (gun == null || gun.PickupObjectId != 595) { lifeOrbConfirmMissed++; return; }
            LifeOrbGunModifier modifier = null;
            try { modifier = gun.GetComponent<LifeOrbGunModifier>(); } catch (Exception) { }
            if (modifier == null) { lifeOrbConfirmMissed++; return; }
            HealthHaver enemy = null;
            EnemyState state;
            // The enemy may stay null when its state is unknown; the handler then gets a null
            // target.
            if (enemyStates.TryGetValue(enemyId, out state) && state != null && state.actor != null)
                enemy = ((BraveBehaviour)state.actor).healthHaver;
            // The hit counts as fatal when the reported remaining health is zero or below.
            bool isFatal = remaining <= 0f;
            MethodInfo handler = LifeOrbDealtHandler();
            // A missing handler is logged only once, through the lifeOrbA2aUnavailable flag.
            if (handler == null)
            {
                if (lifeOrbA2aUnavailable == 0) { lifeOrbA2aUnavailable = 1; LogBoth("Life Orb A2a unavailable: LifeOrbGunModifier.HandlePlayerDealtDamage not resolved; confirmed hits are not delivered (B column falls back to UNCOVERED, not to a claimed pass)."); }
                return;
            }
            try
            {
                handler.Invoke(modifier, new object[] { player, applied, isFatal, enemy });
                lifeOrbConfirmDelivered++;
                if (lifeOrbHookLogs++ < 40) LogBoth("lifeorb confirmed hit delivered: seq=" + sequence + " applied=" + applied + " remaining=" + remaining + " fatal=" + (isFatal ? 1 : 0) + " target=" + (enemy != null));
            }
            catch (Exception e) { if (lifeOrbA2aUnavailable == 0) { lifeOrbA2aUnavailable = 1; Exception inner = e != null ? e.InnerException : null; LogBoth("Life Orb A2a delivery failed: " + (inner != null ? inner.Message : (e != null ? e.Message : "unknown"))); } }
        }

        /// <summary>
        /// Keeps recent confirmed sequences in a ring, overwriting the oldest slot at the cursor. A
        /// sequence of 1 when the newest entry is not 1 means numbering restarted, so the ring is
        /// cleared first; otherwise a linear scan finds repeats.
        /// </summary>
        private bool LifeOrbAckSeen(uint sequence)
        {
            if (sequence == 1 && lifeOrbAckRing[(lifeOrbAckCursor + lifeOrbAckRing.Length - 1) % lifeOrbAckRing.Length] != 1) { Array.Clear(lifeOrbAckRing, 0, lifeOrbAckRing.Length); lifeOrbAckCursor = 0; }
            for (int i = 0; i < lifeOrbAckRing.Length; i++) if (lifeOrbAckRing[i] == sequence) return true;
            lifeOrbAckRing[lifeOrbAckCursor] = sequence; lifeOrbAckCursor = (lifeOrbAckCursor + 1) % lifeOrbAckRing.Length; return false;
        }
    }
}
