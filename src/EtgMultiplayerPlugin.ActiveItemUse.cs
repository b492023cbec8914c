/*
 * Runs on the host: it handles active-item use requests from remote players, and the receipts they
 * send back for the host's answers. HandleActiveItemUse parses a datagram and sends receipts (flag
 * bit 0x80) to HandleActiveItemAnswerConfirmation. For a new request it replays a recorded answer
 * for a repeated ordinal, drops retired ordinals, then checks the point, answer-table room,
 * profile, position, reach, per-profile room rules and a rate interval before it retires the
 * ordinal and executes. Per-profile checks clear and then fill the shared pending fields (drill
 * chest, escape rooms, summon prefab and room, room-object cell, rope rooms) that the execution
 * step reads. Answers are kept per initiator slot and incarnation and stamped with
 * activeItemAnswerGeneration, and receipts mark them until they count as settled. The corpse-blast
 * helpers explode the corpses in a room, fill shared point, flag and direction lists, and
 * SendCorpseBlastFx broadcasts those lists in chunks.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Checks a receipt against the recorded answer in a fixed order: resolve the initiator,
        /// match ordinal and generation, match content, check that the sender is a consumer, check
        /// its incarnation binding, then apply the rules for the receipt kind. Every rejection
        /// increments activeItemAckRejected. A repeated receipt from the same slot returns quietly
        /// without touching the resend timer or the counters.
        /// </summary>
        private void HandleActiveItemAnswerConfirmation(Peer connection, byte[] packet, int itemId,
                                                        uint ordinal, Vector2 point,
                                                        byte profile, byte requestFlags)
        {
            // Attribute by the initiator's own slot, never by a connection handle.
            int initiatorSlot = packet[25];
            Peer initiator;
            Guid answeredBy;
            // Slot 0 resolves to the host's own incarnation only when the profile byte is 6. Any
            // other slot value must belong to a connected peer, or the receipt is dropped.
            if (initiatorSlot == 0 && profile == 6)
            {
                answeredBy = EnsureLocalIncarnation();
            }
            else if (TryPeerBySlot(initiatorSlot, out initiator))
            {
                answeredBy = initiator.incarnationId;
            }
            else
            {
                // An initiator slot with no peer cannot name a table, so the receipt is counted
                // and dropped without a log line.
                activeItemAckRejected++;
                return;
            }
            // Only the initiator's table can discharge this.
            Dictionary<uint, ActiveItemAnswer> table =
                ActiveItemAnswerTable(initiatorSlot, answeredBy);
            ActiveItemAnswer answer;
            // A prior life's confirmation must not discharge a current answer record.
            if (!table.TryGetValue(ordinal, out answer) || answer.generation != activeItemAnswerGeneration)
            {
                activeItemAckRejected++;
                LogBoth("Active-item receipt rejected: ordinal " + ordinal +
                        " is not a recorded result of slot " + initiatorSlot);
                return;
            }
            // A receipt may name either the request point or the applied point.
            // Exact float equality between sides only: both encode the same
            // representation.
            bool matchesRequest = answer.requestPoint.x == point.x &&
                                  answer.requestPoint.y == point.y;
            // Example: the host recorded request point (3.5, 2) and applied point (3, 2). A
            // receipt naming either one passes this step; one naming (3.25, 2) is rejected below.
            bool matchesApplied = answer.appliedPoint.x == point.x &&
                                  answer.appliedPoint.y == point.y;
            // A receipt must describe the recorded activation; the mask takes off
            // the confirmation bit, which only receipts carry.
            if (answer.itemId != itemId || answer.profile != profile ||
                (!matchesRequest && !matchesApplied) ||
                (answer.flags & ~0x80) != (requestFlags & ~0x80))
            {
                // Worked case for the flag check: recorded flags 0x01 and receipt flags 0x81 both
                // mask to 0x01, so they match; receipt flags 0x83 mask to 0x03 and are rejected
                // here.
                activeItemAckRejected++;
                LogBoth("Active-item receipt rejected: it does not describe the " +
                        "recorded activation, ordinal " + ordinal + " slot " +
                        initiatorSlot);
                return;
            }
            // A peer cannot speak for an ordinal it was not a consumer of.
            if (!answer.consumers.Contains(connection.assignedSlot))
            {
                // This checks the sending connection's slot, not the initiator slot from byte 25,
                // so one peer cannot confirm on behalf of another.
                activeItemAckRejected++;
                LogBoth("Active-item receipt rejected: slot " + connection.assignedSlot +
                        " is not a consumer of ordinal " + ordinal);
                return;
            }
            // A confirmation is bound to the incarnation it was sent for: reject when
            // the slot is held by a different incarnation than the binding recorded.
            Guid boundFor;
            // The binding is enforced only when one was recorded for this slot; a consumer slot
            // with no entry skips this check.
            if (answer.consumerIncarnations.TryGetValue(connection.assignedSlot, out boundFor) &&
                connection.incarnationId != boundFor)
            {
                activeItemAckRejected++;
                LogBoth("Active-item receipt rejected: slot " + connection.assignedSlot +
                        " is a different process than the one bound to ordinal " + ordinal);
                return;
            }
            // Byte 6 of a receipt carries its kind: 1 confirms a success, 2 an indeterminate
            // answer, 3 a failure. Any other value is rejected below.
            byte ackKind = packet[6];
            if (ackKind == 2)
            {
                // An indeterminate answer is receipted only by its initiator, once.
                if (!answer.unknown || connection.assignedSlot != initiatorSlot)
                {
                    activeItemAckRejected++;
                    return;
                }
                // A second indeterminate receipt is ignored but not counted as a rejection.
                if (answer.unknownAcked)
                {
                    return;
                }
                answer.unknownAcked = true;
            }
            else if (ackKind == 3)
            {
                // A failure is receipted only by its initiator.
                if (answer.unknown || answer.result != 0 || answer.reason < 1 ||
                    answer.reason > 5 || connection.assignedSlot != initiatorSlot)
                {
                    activeItemAckRejected++;
                    return;
                }
                answer.ownerAcked = true;
                // Add returns false when this slot has already receipted, so a repeat neither logs
                // nor pushes back the resend time.
                if (!answer.acked.Add(connection.assignedSlot))
                {
                    return;
                }
            }
            else if (ackKind == 1)
            {
                // A success is receipted by every consumer; the initiator's receipt
                // also stands for the owner's.
                if (answer.unknown || answer.result != 1)
                {
                    activeItemAckRejected++;
                    return;
                }
                // The initiator's success receipt sets ownerAcked as well as joining the acked
                // set; other consumers only join the set.
                if (connection.assignedSlot == initiatorSlot)
                {
                    answer.ownerAcked = true;
                }
                if (!answer.acked.Add(connection.assignedSlot))
                {
                    return;
                }
            }
            else
            {
                activeItemAckRejected++;
                LogBoth("Active-item receipt rejected: unknown kind " + ackKind +
                        " for ordinal " + ordinal);
                return;
            }
            // Each accepted receipt delays the next resend of this answer by one second of
            // unscaled time.
            answer.nextResendAt = Time.unscaledTime + 1f;
            activeItemAnswerAcknowledgements++;
            LogBoth("Active-item result confirmed by slot " + connection.assignedSlot +
                    " (kind=" + ackKind + "): ordinal " + ordinal + " owner=" + initiatorSlot);
            // The confirmed flag makes sure the settled counter and log fire at most once per
            // answer.
            if (!answer.confirmed && IsActiveItemAnswerSettled(answer))
            {
                answer.confirmed = true;
                activeItemAnswerConfirmed++;
                LogBoth("Active-item result settled and reclaimable: ordinal " + ordinal +
                        " slot " + initiatorSlot);
            }
        }
        /// <summary>
        /// The request layout read below is: byte 7 the wire revision, bytes 8 to 11 the item wire
        /// id, 12 to 15 the ordinal, 16 to 23 the point as two floats, 24 the profile, 26 the
        /// flags. Receipts also use byte 6 (kind) and byte 25 (initiator slot), so the minimum
        /// length is 28.
        /// </summary>
        private void HandleActiveItemUse(byte[] packet, PeerHandle source)
        {
            // Host only: it mutates the host's own world.
            if (IsClient || !hosting || packet.Length < 28)
            {
                return;
            }
            // A revision mismatch is counted as invalid and gets no answer, because the rest of
            // the layout cannot be trusted.
            if (packet[7] != WireRevision)
            {
                activeItemUseInvalid++;
                return;
            }
            Peer sender;
            // Unknown handles and peers with no slot above 0 are ignored without counting.
            if (!peers.TryGetValue(source, out sender) || sender.assignedSlot <= 0)
            {
                return;
            }
            // itemId is taken from the resolved item's PickupObjectId, not from the wire id, so
            // answers and receipts compare pickup ids.
            PlayerItem activeItem = ReadActiveItem(BitConverter.ToInt32(packet, 8));
            if (activeItem == null)
            {
                activeItemUseInvalid++;
                return;
            }
            int itemId = activeItem.PickupObjectId;
            uint ordinal = BitConverter.ToUInt32(packet, 12);
            Vector2 requestPoint = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            byte profile = packet[24];
            byte requestFlags = packet[26];
            // A receipt for a result the server sent, not a use request.
            if ((requestFlags & 0x80) != 0)
            {
                // The sender is passed as the connection; the initiator is read from byte 25
                // inside the handler, so a consumer can receipt another slot's answer.
                HandleActiveItemAnswerConfirmation(sender, packet, itemId, ordinal, requestPoint, profile, requestFlags);
                return;
            }
            // The table belongs to this sender's slot and incarnation. A reconnected process under
            // the same slot therefore gets its own table.
            Dictionary<uint, ActiveItemAnswer> answers = ActiveItemAnswerTable(sender.assignedSlot, sender.incarnationId);
            // Shield-end requests are handled before replay, retirement and validation; when that
            // call returns true, nothing below runs.
            if (HandleActiveItemShieldEndRequest(sender.assignedSlot, source, activeItem, ordinal,
                                                  profile, requestFlags, requestPoint))
            {
                return;
            }
            ActiveItemAnswer oldAnswer;
            // A request whose ordinal is still recorded is a retransmission of its
            // activation. Never execute it twice: reply from the recorded answer.
            // An answer from a prior generation is set aside first.
            if (answers.TryGetValue(ordinal, out oldAnswer) && oldAnswer.generation != activeItemAnswerGeneration)
            {
                // An answer stamped with an older generation is dropped so the request is treated
                // as new, subject to the retirement check below.
                answers.Remove(ordinal);
                oldAnswer = null;
            }
            if (oldAnswer != null)
            {
                // An indeterminate answer is replayed even if the retransmission's contents
                // differ, so the uncertain execution is never repeated.
                if (oldAnswer.unknown)
                {
                    // Execute never again: publish the same indeterminate answer.
                    activeItemUseUnprovenReplay++;
                    activeItemUseIndeterminate++;
                    activeItemUseLastReplay = "indeterminate ordinal=" + ordinal + " slot=" + sender.assignedSlot;
                    LogBoth("Active-item retransmission of ordinal " + ordinal + " on slot " +
                            sender.assignedSlot + " is answered as indeterminate");
                    SendActiveItemAnswerToConsumers(oldAnswer, ordinal);
                    return;
                }
                // Same ordinal but different item, profile, full flags byte or point: the recorded
                // answer does not describe this request, so the host neither replays nor executes
                // it.
                if (oldAnswer.itemId != itemId || oldAnswer.profile != profile ||
                    oldAnswer.flags != requestFlags || oldAnswer.requestPoint.x != requestPoint.x || oldAnswer.requestPoint.y != requestPoint.y)
                {
                    activeItemUseConflicts++;
                    activeItemUseLastReplay = "conflict ordinal=" + ordinal + " slot=" + sender.assignedSlot;
                    LogBoth("Active-item ordinal " + ordinal + " on slot " + sender.assignedSlot +
                            " contradicts the recorded activation; deferred instead of answered");
                    AnswerActiveItemDeferred(sender, itemId, ordinal, profile, requestPoint);
                    return;
                }
                // An exact retransmission is answered again from the recorded answer and its
                // stored result, reason and applied point.
                activeItemUseDuplicates++;
                activeItemUseReplays++;
                activeItemUseLastReplay = "ordinal=" + ordinal + " slot=" + sender.assignedSlot + " result=" +
                                          oldAnswer.result + " reason=" + oldAnswer.reason + " item=" +
                                          oldAnswer.itemId + " profile=" + oldAnswer.profile;
                SendActiveItemAnswerToConsumers(oldAnswer, ordinal);
                LogBoth("Active-item retransmission replayed from the recorded answer: " + activeItemUseLastReplay);
                return;
            }
            // A retired ordinal, or one outside the retirement window, has no
            // recorded outcome: it is neither executed nor answered.
            uint low;
            // Retirement window: low is the slot's watermark, and bit n of the slot's 64-bit mask
            // marks ordinal low minus n. Example with low = 100: ordinal 98 checks bit 2, and
            // ordinal 30 is 70 below, which is outside the window, so it is dropped. Ordinals
            // above low, and slots with no watermark, skip this check.
            if (activeItemWatermarks.TryGetValue(sender.assignedSlot, out low) && ordinal <= low &&
                (low - ordinal >= 64u ||
                 (activeItemRetiredBits[sender.assignedSlot] & (1UL << (int)(low - ordinal))) != 0))
            {
                activeItemUseUnprovenReplay++;
                activeItemUseLastReplay = "unproven ordinal=" + ordinal + " slot=" + sender.assignedSlot;
                LogBoth("Active-item retransmission of ordinal " + ordinal + " on slot " + sender.assignedSlot +
                        " is retired or outside the retirement window with no recorded outcome; it is neither executed nor answered as executed");
                return;
            }
            Vector2 requestedPoint = requestPoint;
            // Non-finite coordinates are rejected with reason 2, the same reason used for a failed
            // reach check.
            if (!IsFinite(requestedPoint.x) || !IsFinite(requestedPoint.y))
            {
                activeItemUseInvalid++;
                RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 2, "point is not finite");
                return;
            }
            // Room in the table is checked before every rejection below, so those rejections are
            // sent only when an answer can be recorded.
            if (!EnsureActiveItemAnswerRoom(sender.incarnationId, answers))
            {
                // Unconfirmed results hold the whole record: neither execution nor an
                // answer is possible without one.
                activeItemUseDeferred++;
                activeItemUseLastReplay = "deferred-full ordinal=" + ordinal + " slot=" + sender.assignedSlot;
                LogBoth("Active-item activation deferred: the answer record of slot " + sender.assignedSlot +
                        " is full of unconfirmed results");
                // Pending unconfirmed answers are resent before the deferral, so the receipts that
                // free room have a chance to arrive.
                ResendUnconfirmedActiveItemAnswers(answers, Time.unscaledTime);
                AnswerActiveItemDeferred(sender, itemId, ordinal, profile, requestPoint);
                return;
            }
            // Reason 5 marks a rule refusal; it is also used by the drill, escape, summon,
            // room-object and rope checks below.
            if (!IsManagedActiveProfile(activeItem, profile))
            {
                activeItemUseRejected++;
                RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 5, "item does not provide profile " + profile + " in this build");
                return;
            }
            Vector2 position;
            // The reach check and the per-profile room lookups below all measure from this
            // replicated position, not from the request point.
            if (!TryCoopPosition(sender.assignedSlot, out position))
            {
                activeItemUseRejected++;
                RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 3, "the initiator has no replicated position");
                return;
            }
            // A negative reach means no limit. Example: a targeted item with maxDistance 8 has
            // reach 9, so a point 9.5 away is rejected with reason 2.
            float maxD = ActiveItemReach(activeItem, profile);
            float distance = (requestedPoint - position).magnitude;
            if (maxD >= 0f && distance > maxD)
            {
                activeItemUseRejected++;
                RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 2, "distance=" + distance + " reach=" + maxD);
                return;
            }
            // Drill: refuse a chest the item's own rule would refuse, decided on the
            // host's state.
            if (profile == 13)
            {
                // Cleared first so a chest chosen by an earlier request never survives into a
                // refused one.
                pendingDrillRequestChest = null;
                // A slot with no remote-player entry gets a null room, so no chest is found and
                // the drill request is refused below.
                RoomHandler sourceRoom = remotePlayers.ContainsKey(sender.assignedSlot) ? ResolveRemoteRoom(remotePlayers[sender.assignedSlot]) : null;
                // A source room that already appears in drillHostRooms is refused with reason 4.
                foreach (DrillTransitionContext active in drillHostRooms.Values)
                {
                    if (active.Source == sourceRoom)
                    {
                        RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 4, "the source room already has its shared drill battle");
                        return;
                    }
                }
                // `ResolveRemoteRoom` resolves the client's room, never the host's.
                if (sourceRoom != null && !sourceRoom.CompletelyPreventLeaving && !sourceRoom.area.PrototypeLostWoodsRoom)
                {
                    // Only the first locked, unbroken, non-mimic chest at exactly the requested
                    // point is considered; the break below stops the scan whether or not it is in
                    // range.
                    foreach (IPlayerInteractable room in sourceRoom.GetRoomInteractables())
                    {
                        Chest chest = room as Chest;
                        if (chest == null || Vector3Extensions.XY(chest.transform.position) != requestPoint ||
                            !chest.IsLocked || chest.IsLockBroken || chest.IsMimic)
                        {
                            continue;
                        }
                        float range = chest.GetOverrideMaxDistance();
                        // An override range of 0 or less falls back to 1 unit. Example: override 0
                        // and the player 1.2 units from the chest leaves the pending chest null,
                        // so the request is refused.
                        if (chest.GetDistanceToPoint(position) < (range > 0f ? range : 1f))
                        {
                            pendingDrillRequestChest = chest;
                        }
                        break;
                    }
                }
                if (pendingDrillRequestChest == null)
                {
                    RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 5, "the original drill chest/range/room rule refused the request");
                    return;
                }
            }

            if (profile == 7)
            {
                // Escape profile: the room comes from the initiator's floored position.
                // PickTeleporterDestination receives the request flags, and the choice is kept in
                // the pending fields for execution.
                pendingEscapeFrom = null;
                pendingEscapeTo = null;
                GameManager escapeGame = GameManager.HasInstance ? GameManager.Instance : null;
                RoomHandler escapeRoom = escapeGame != null && escapeGame.Dungeon != null && escapeGame.Dungeon.data != null ? escapeGame.Dungeon.data.GetAbsoluteRoomFromPosition(position.ToIntVector2(VectorConversions.Floor)) : null;
                if (escapeRoom == null)
                {
                    activeItemUseRejected++;
                    RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 5, "the initiator is not in a resolvable room");
                    return;
                }
                pendingEscapeFrom = escapeRoom;
                pendingEscapeTo = PickTeleporterDestination((TeleporterPrototypeItem)activeItem, escapeRoom, requestFlags);
            }
            if (profile == 8)
            {
                // Summon profile: both pending fields are cleared before the checks, so a refusal
                // leaves nothing from an earlier request.
                pendingSummonPrefab = null;
                pendingSummonRoom = null;
                // summonItem is null when the item is not a SpawnObjectPlayerItem; the enemy
                // requirement below is then skipped.
                SpawnObjectPlayerItem summonItem = activeItem as SpawnObjectPlayerItem;
                GameObject summonPrefab = SummonEntityPrefab(summonItem);
                GameManager summonGame = GameManager.HasInstance ? GameManager.Instance : null;
                RoomHandler summonRoom = summonGame != null && summonGame.Dungeon != null && summonGame.Dungeon.data != null ? summonGame.Dungeon.data.GetAbsoluteRoomFromPosition(position.ToIntVector2(VectorConversions.Floor)) : null;
                if (summonPrefab == null || summonRoom == null)
                {
                    activeItemSummonRefused++;
                    activeItemUseRejected++;
                    RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 5, summonPrefab == null ? "the item's own spawn prefab is not an entity in this build" : "the initiator is not in a resolvable room");
                    return;
                }
                // Counts every active enemy type; an empty room is refused only when the item
                // requires enemies.
                if (summonItem != null && summonItem.RequireEnemiesInRoom && summonRoom.GetActiveEnemiesCount(RoomHandler.ActiveEnemyType.All) == 0)
                {
                    activeItemSummonRefused++;
                    activeItemUseRejected++;
                    RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 5, "the initiator's room has no enemies and the item requires one");
                    return;
                }
                pendingSummonPrefab = summonPrefab;
                pendingSummonRoom = summonRoom;
            }
            if (profile == 9)
            {
                // Room-object profile: the nearest available 1x1 floor cell to the request point
                // is stored as a Vector2 for execution.
                pendingRoomObjectCell = null;
                GameManager roomObjectGame = GameManager.HasInstance ? GameManager.Instance : null;
                RoomHandler roomObjectRoom = roomObjectGame != null && roomObjectGame.Dungeon != null && roomObjectGame.Dungeon.data != null ? roomObjectGame.Dungeon.data.GetAbsoluteRoomFromPosition(position.ToIntVector2(VectorConversions.Floor)) : null;
                IntVector2? cell = roomObjectRoom == null ? (IntVector2?)null : roomObjectRoom.GetNearestAvailableCell(requestPoint, IntVector2.One, CellTypes.FLOOR, false);
                if (roomObjectRoom == null || !cell.HasValue)
                {
                    activeItemRoomObjectRefused++;
                    activeItemUseRejected++;
                    RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 5, roomObjectRoom == null ? "the initiator is not in a resolvable room" : "the item's own placement rule finds no available cell at the reported point");
                    return;
                }
                pendingRoomObjectCell = cell.Value.ToVector2();
            }
            if (profile == 10)
            {
                // Rope profile: the rope fields and activeItemRopeRule are reset before
                // evaluation.
                pendingRopeFrom = null;
                pendingRopeTo = null;
                activeItemRopeRule = "none";
                GameManager ropeGame = GameManager.HasInstance ? GameManager.Instance : null;
                RoomHandler ropeRoom = ropeGame != null && ropeGame.Dungeon != null && ropeGame.Dungeon.data != null ? ropeGame.Dungeon.data.GetAbsoluteRoomFromPosition(position.ToIntVector2(VectorConversions.Floor)) : null;
                // A destination is looked up only when RopeRefusalReason returns null, and the
                // refusal text takes priority in the rejection message.
                string refusal = RopeRefusalReason(ropeRoom);
                RoomHandler destination = refusal == null ? ResolveRopeDestination(ropeGame, ropeRoom) : null;
                if (ropeRoom == null || destination == null)
                {
                    activeItemRopeRefused++;
                    activeItemUseRejected++;
                    RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 5, refusal != null ? refusal : ropeRoom == null ? "the initiator is not in a resolvable room" : "the item's own rule resolves no destination on this floor");
                    return;
                }
                pendingRopeFrom = ropeRoom;
                pendingRopeTo = destination;
            }
            // Enforce the item's own cadence once per slot/item/profile.
            long rateKey = ActiveItemRateKey(sender.assignedSlot, itemId, profile);
            float allowedAt;
            if (activeItemNextAllowed.TryGetValue(rateKey, out allowedAt) && Time.unscaledTime < allowedAt)
            {
                activeItemUseRejected++;
                RejectActiveItemUse(sender, itemId, ordinal, profile, requestFlags, requestPoint, 4, "inside the acceptance interval");
                return;
            }
            // The ordinal is retired before execution. If execution throws, a retransmission
            // cannot run it again; it instead meets the indeterminate answer recorded by
            // ReportActiveItemUnknown.
            MarkActiveItemRetired(sender.assignedSlot, ordinal);
            // Example: a request accepted at t = 10.0 blocks the same slot, item and profile until
            // 10.2, so a new ordinal at 10.1 is rejected with reason 4.
            activeItemNextAllowed[rateKey] = Time.unscaledTime + 0.2f;
            activeItemUseAccepted++;
            Vector2 applied;
            bool didApply;
            // An exception from execution becomes an indeterminate answer rather than a failure,
            // since part of the effect may already have happened.
            try
            {
                applied = ExecuteAuthoritativeActiveProfile(sender.assignedSlot, itemId, activeItem, profile, requestPoint, position,
                                                             ordinal, requestFlags, out didApply);
            }
            catch (Exception ex)
            {
                ReportActiveItemUnknown(sender, itemId, ordinal, profile, requestFlags, requestPoint, "error=" + ex.Message);
                return;
            }
            // didApply false means no effect took place; it is still recorded as indeterminate,
            // not as a failure.
            if (!didApply)
            {
                ReportActiveItemUnknown(sender, itemId, ordinal, profile, requestFlags, requestPoint, "the effect was not applied at any point");
                return;
            }
            activeItemUseExecuted++;
            activeItemUseLast = "profile=" + profile + " item=" + itemId + " ordinal=" + ordinal + " slot=" + sender.assignedSlot + " point=" + requestPoint + " applied=" + applied;
            LogBoth("Active-item use executed: " + activeItemUseLast);
            // Publish the successful answer only after it has been executed.
            AnswerActiveItemUse(sender.assignedSlot, sender.incarnationId, itemId, ordinal, profile, requestFlags,
                                requestPoint, applied, 1, 0);
            if (profile == 7)
            {
                // The low three bits of pendingTeleporterResult select the destination; only
                // values 3, 4 and 5 cause a level load on the host here.
                byte selectedDestination = (byte)(pendingTeleporterResult & 7);
                if (selectedDestination == 3 ||
                    selectedDestination == 4 ||
                    selectedDestination == 5)
                {
                    GameManager game = GameManager.Instance;
                    // The default effect first fades the local camera to black; mirror it.
                    Pixelator.Instance.FadeToBlack(0.5f, false, 0f);
                    if (selectedDestination == 3)
                    {
                        // Value 3 loads the next level after the 0.5 second fade; values 4 and 5
                        // save midgame and then load the named custom level.
                        game.DelayedLoadNextLevel(0.5f);
                    }
                    else
                    {
                        GameManager.DoMidgameSave(GlobalDungeonData.ValidTilesets.CATHEDRALGEON);
                        game.DelayedLoadCustomLevel(0.5f, selectedDestination == 4 ? "tt_sewer" : "tt_cathedral");
                    }
                }
            }
        }
        /// <summary>
        /// Records an indeterminate answer for the ordinal, using the request point as the applied
        /// point, then sends exactly what the table holds. If no entry is found after recording, it
        /// falls back to AnswerActiveItemIndeterminate.
        /// </summary>
        private void ReportActiveItemUnknown(Peer connection, int itemId, uint ordinal, byte profile, byte requestFlags, Vector2 point, string detail)
        {
            activeItemUseUnknown++;
            activeItemUseIndeterminate++;
            activeItemUseLastUnknown = "profile=" + profile + " item=" + itemId + " ordinal=" + ordinal + " slot=" + connection.assignedSlot + " " + detail;
            RememberActiveItemAnswer(connection.assignedSlot, connection.incarnationId, itemId, ordinal, profile, requestFlags, point, point,
                                     1, 0, true);
            LogBoth("Active-item execution outcome is indeterminate (the damage it already dealt is still credited and no answer claims it ran): " + activeItemUseLastUnknown);
            Dictionary<uint, ActiveItemAnswer> table = ActiveItemAnswerTable(connection.assignedSlot, connection.incarnationId);
            ActiveItemAnswer answer;
            if (table.TryGetValue(ordinal, out answer))
            {
                // Publish exactly the answer remembered in the table.
                SendActiveItemAnswerToConsumers(answer, ordinal);
                return;
            }
            AnswerActiveItemIndeterminate(connection, itemId, ordinal, profile, point);
        }
        /// <summary>
        /// Returns the allowed distance from the initiator to the request point. A negative value
        /// means unlimited. Profiles 1 and 2 on an item that is not a TargetedAttackPlayerItem
        /// return 0, which fails any distance above zero. A DirectionalAttackActiveItem gets
        /// startDistance + 1 for any profile, even those listed as unlimited; for example
        /// startDistance 3 gives 4 under profile 5. Every other profile defaults to 2.
        /// </summary>
        private float ActiveItemReach(PlayerItem item, byte profile)
        {
            if (profile == 1 || profile == 2)
            {
                TargetedAttackPlayerItem targeted = item as TargetedAttackPlayerItem;
                if (targeted == null)
                {
                    return 0f;
                }
                return targeted.maxDistance + 1f;
            }
            DirectionalAttackActiveItem directional = item as DirectionalAttackActiveItem;
            if (directional != null)
            {
                return directional.startDistance + 1f;
            }
            if (profile == 5 || profile == 6 || profile == 7 || profile == 8 || profile == 11 || profile == 12 || profile == 13)
            {
                return -1f;
            }
            return 2f;
        }
        /// <summary>
        /// Sends a failure answer (result 0) whose applied point equals the request point. Callers
        /// do their own counting; this only records the detail string and logs.
        /// </summary>
        private void RejectActiveItemUse(Peer connection, int itemId, uint ordinal, byte profile, byte flags, Vector2 requestPoint, byte reason, string detail)
        {
            activeItemUseLastReject = "profile=" + profile + " item=" + itemId + " ordinal=" + ordinal + " reason=" + reason + " [" + detail + "]";
            LogBoth("Active-item use rejected: " + activeItemUseLastReject);
            AnswerActiveItemUse(connection.assignedSlot, connection.incarnationId, itemId, ordinal, profile, flags, requestPoint, requestPoint, 0, reason);
        }
        /// <summary>
        /// Explodes every sprite-bearing corpse in the room at origin and returns how many there
        /// were. For each corpse it also fills corpseBlastPoints, corpseBlastFlags and
        /// corpseBlastDirections, which SendCorpseBlastFx reads afterwards. Bit 1 of requestFlags
        /// fires a bullet at the nearest enemy; bit 2 spawns the item's shield object.
        /// </summary>
        private int ExplodeCorpsesInRoom(CorpseExplodeActiveItem blast, Vector2 origin, int slot, byte requestFlags)
        {
            GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
            RoomHandler room = game != null && game.Dungeon != null && game.Dungeon.data != null ? game.Dungeon.data.GetAbsoluteRoomFromPosition(origin.ToIntVector2(VectorConversions.Floor)) : null;
            if (room == null || blast == null || blast.CorpseExplosionData == null)
            {
                return 0;
            }
            List<GameObject> allCorpses = StaticReferenceManager.AllCorpses;
            corpseBlastScratch.Clear();
            // Two passes: the corpses are removed from this same list below, so
            // collect first; removal happens against the snapshot, never mid-scan.
            for (int i = 0; i < allCorpses.Count; i++)
            {
                GameObject candidate = allCorpses[i];
                if (candidate == null || candidate.GetComponent<tk2dBaseSprite>() == null)
                {
                    continue;
                }
                if (candidate.transform.position.GetAbsoluteRoom() == room)
                {
                    corpseBlastScratch.Add(candidate);
                }
            }
            // The count is taken from the collected list, so corpses whose explosion throws are
            // still counted.
            int exploded = corpseBlastScratch.Count;
            corpseBlastPoints.Clear();
            corpseBlastFlags.Clear();
            corpseBlastDirections.Clear();
            for (int i = 0; i < corpseBlastScratch.Count; i++)
            {
                GameObject corpse = corpseBlastScratch[i];
                tk2dBaseSprite body = corpse.GetComponent<tk2dBaseSprite>();
                Vector2 worldCenter = body != null ? body.WorldCenter : (Vector2)corpse.transform.position;
                byte synergyFlags = 0;
                Vector2 direction = Vector2.zero;
                // Only slot 0 maps to the host's primary player; for remote slots the owner is
                // null, and FireCorpseSynergyBullet counts the bullet as unattributed.
                PlayerController owner = slot == 0 ? GameManager.Instance.PrimaryPlayer : null;
                // Each effect has its own try block, so one failed synergy still lets the
                // explosion, removal and despawn run for that corpse.
                try
                {
                    if ((requestFlags & 1) != 0)
                    {
                        float nearestDistance = -1f;
                        AIActor target = room.GetNearestEnemy(worldCenter, ref nearestDistance, true, false);
                        if (target != null)
                        {
                            direction = target.CenterPosition - worldCenter;
                            FireCorpseSynergyBullet(blast, worldCenter, direction, owner);
                            synergyFlags |= 1;
                            corpseBlastSynergyBullets++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogBoth("Corpse blast shoot synergy failed: " + ex.Message);
                }
                try
                {
                    if ((requestFlags & 2) != 0)
                    {
                        if (blast.ShieldForCrisisStoneSynergy == null)
                        {
                            corpseBlastSynergyShieldMissing++;
                        }
                        else
                        {
                            Object.Instantiate<GameObject>(blast.ShieldForCrisisStoneSynergy, (Vector3)worldCenter, Quaternion.identity);
                            synergyFlags |= 2;
                            corpseBlastSynergyShields++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogBoth("Corpse blast shield synergy failed: " + ex.Message);
                }
                // Entries are added for every corpse, with flags 0 and a zero direction when no
                // synergy fired, so the three lists stay index-aligned.
                corpseBlastPoints.Add(worldCenter);
                corpseBlastFlags.Add(synergyFlags);
                corpseBlastDirections.Add(direction);
                try
                {
                    Exploder.Explode(worldCenter, blast.CorpseExplosionData, Vector2.zero, null, true);
                }
                catch (Exception ex)
                {
                    LogBoth("Corpse blast explosion failed: " + ex.Message);
                }
                try
                {
                    allCorpses.Remove(corpse);
                }
                catch (Exception) { }
                try
                {
                    // If Despawn throws, the corpse is destroyed directly so it does not linger in
                    // the scene.
                    SpawnManager.Despawn(corpse);
                }
                catch (Exception)
                {
                    Object.Destroy(corpse);
                }
            }
            activeItemCorpseBlastExploded += exploded;
            corpseBlastScratch.Clear();
            return exploded;
        }
        /// <summary>
        /// Spawns a bullet from the item's bank along the direction and turns off its collisions
        /// with players, enemies and tiles. It returns false when there is no bank or bullet, or
        /// when anything throws.
        /// </summary>
        private bool PresentCorpseSynergyBullet(CorpseExplodeActiveItem blast, Vector2 point,
                                                Vector2 direction)
        {
            try
            {
                AIBulletBank bank = blast.GetComponent<AIBulletBank>();
                if (bank == null)
                {
                    return false;
                }
                GameObject bullet = bank.CreateProjectileFromBank(point,
                    BraveMathCollege.Atan2Degrees(direction), "default",
                    null, false, true, false);
                if (bullet == null)
                {
                    return false;
                }
                // Presentation only: it collides with nothing.
                Projectile projectile = bullet.GetComponent<Projectile>();
                if (projectile != null)
                {
                    projectile.collidesWithPlayer = false;
                    projectile.collidesWithEnemies = false;
                    if (projectile.specRigidbody != null)
                    {
                        projectile.specRigidbody.CollideWithTileMap = false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Spawns a bullet from the item's bank that can hit enemies but not players. With an
        /// owner, it is given the owner as shooter and an ignore override for collision layer 15.
        /// </summary>
        private void FireCorpseSynergyBullet(CorpseExplodeActiveItem blast, Vector2 shootPoint,
                                             Vector2 direction, PlayerController owner)
        {
            AIBulletBank bank = blast.GetComponent<AIBulletBank>();
            if (bank == null)
            {
                corpseBlastSynergyBankMissing++;
                return;
            }
            GameObject bullet = bank.CreateProjectileFromBank(shootPoint,
                BraveMathCollege.Atan2Degrees(direction), "default",
                null, false, true, false);
            if (bullet == null)
            {
                return;
            }
            Projectile projectile = bullet.GetComponent<Projectile>();
            if (projectile == null)
            {
                return;
            }
            projectile.collidesWithPlayer = false;
            projectile.collidesWithEnemies = true;
            // With no owner, the bullet stays in the world but has no owner or shooter set.
            if (owner == null)
            {
                // No owner to attribute the damage to: counted rather than faked.
                corpseBlastSynergyUnattributed++;
                return;
            }
            projectile.SetOwnerSafe(owner, owner.ActorName);
            projectile.SetNewShooter(owner.specRigidbody);
            projectile.specRigidbody.AddCollisionLayerIgnoreOverride(
                CollisionMask.LayerToMask((CollisionLayer)15));
        }
        /// <summary>
        /// Broadcasts the recorded corpse-blast points in chunks. Each datagram has Magic in bytes
        /// 0 to 3, type 138 in byte 4, the chunk count in byte 6, the revision in byte 7 and the
        /// item wire id in bytes 8 to 11. Each 12-byte entry holds quantised x and y, quantised
        /// direction x and y (2 bytes each), a flag byte and three zero bytes.
        /// </summary>
        private void SendCorpseBlastFx(int itemId)
        {
            if (corpseBlastPoints.Count == 0)
            {
                return;
            }
            int wireId = ActiveItemWireId(itemId);
            // An item with no wire id sends nothing; the lists are left as they are.
            if (wireId < 0)
            {
                return;
            }
            // At most 60 points per datagram: 12 bytes each after a 12-byte header.
            int index = 0;
            while (index < corpseBlastPoints.Count)
            {
                // Example: 130 points are sent as chunks of 60, 60 and 10, making datagrams of
                // 732, 732 and 132 bytes; 60 also keeps the count within byte 6.
                int count = Math.Min(60, corpseBlastPoints.Count - index);
                byte[] packet = new byte[12 + count * 12];
                Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
                packet[4] = 138;
                packet[6] = (byte)count;
                packet[7] = WireRevision;
                Array.Copy(BitConverter.GetBytes(wireId),   0, packet, 8, 4);
                for (int i = 0; i < count; i++)
                {
                    Vector2 wireP = corpseBlastPoints[index + i];
                    int off = 12 + i * 12;
                    Array.Copy(BitConverter.GetBytes(QuantiseCorpsePosition(wireP.x)), 0, packet, off, 2);
                    Array.Copy(BitConverter.GetBytes(QuantiseCorpsePosition(wireP.y)), 0, packet, off + 2, 2);
                    // A missing direction or flag entry is sent as zero rather than read past the
                    // end of its list.
                    Vector2 wireD = index + i < corpseBlastDirections.Count
                        ? corpseBlastDirections[index + i] : Vector2.zero;
                    Array.Copy(BitConverter.GetBytes(QuantiseCorpseDirection(wireD.x)),
                        0, packet, off + 4, 2);
                    Array.Copy(BitConverter.GetBytes(QuantiseCorpseDirection(wireD.y)),
                        0, packet, off + 6, 2);
                    packet[off + 8] = index + i < corpseBlastFlags.Count
                        ? corpseBlastFlags[index + i] : (byte)0;
                    packet[off + 9] = 0;
                    packet[off + 10] = 0;
                    packet[off + 11] = 0;
                }
                BroadcastWorldPacket(packet);
                corpseBlastFxSent += count;
                index += count;
            }
        }

    }
}
