/*
 * Restores a client's saved recovery journal into live game state, then finishes the recovery
 * acknowledgement against the player's native objects. RestoreClientJournalTransaction checks that
 * the journal belongs to this session, records an attempt per player, reapplies inventory, stages
 * hidden escrow pickups through StageClientRecoveryDrops, and installs the saved counters, wallet
 * and vitals; if anything throws, it rolls back the staged objects and the grant and drop tables.
 * Acknowledgement runs in order: CaptureClientRecoveryCompletion, then
 * ApplyClientRecoveryCompletion, then PublishClientRecoveryCompletion. Capture records native and
 * managed state and merges the packet's counters. Apply changes health, armor and downed state,
 * calling RequireClientRecoveryCompletion between steps to confirm nothing else moved. Publish
 * then writes the results into the shared fields and clears the recovery flags.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private uint activeItemUseOrdinal;
        /// <summary>
        /// Set true once a journal restore has installed the recovery wallet.
        /// </summary>
        private bool incomeWalletRestored;
        /// <summary>
        /// Taken from the snapshot's world gun-soul sequence during a same-floor restore, or 0 when
        /// the snapshot has none.
        /// </summary>
        private uint gunSoulWorldOnlineStartSequence;
        /// <summary>
        /// Set to sessionEpoch only when a host-resume acknowledgement is published; completions
        /// record it and require it unchanged until publish.
        /// </summary>
        private uint clientHostResumeCompletedEpoch;
        /// <summary>
        /// Never moves backward through publish, because the completion takes the larger of this
        /// value and the packet's shot counter.
        /// </summary>
        private uint nextPlayerShotId;
        /// <summary>
        /// When true, journal restore skips reapplying inventory, crest and personal shop state,
        /// and RequireClientInventoryPreparation must accept the journal.
        /// </summary>
        private bool clientRecoveryInventoryPrepared;
        private bool clientRecoveryArkFactoryReset;
        private ClientInventoryPreparation clientInventoryPreparation;
        /// <summary>
        /// Set to sessionEpoch by every published acknowledgement, whether or not it is a host
        /// resume.
        /// </summary>
        private uint clientRecoveryCompletedEpoch;
        private uint clientGunSoulRecoverySequence;
        private ClientRecoveryHandshake clientRecoveryHandshake;
        private Guid incomeBaselineId;
        /// <summary>
        /// Starts at 1; the acknowledgement packet must carry a positive drop counter, and the
        /// larger of the two is kept.
        /// </summary>
        private int nextDropId = 1;
        /// <summary>
        /// One restore attempt per player. Entries marked failed stay here, so a later call for the
        /// same player fails the replay check. Entries with destroyed player keys are pruned, there
        /// may be at most 8, and publish removes the entry whose receipt it consumed.
        /// </summary>
        private readonly Dictionary<PlayerController, ClientJournalRestore> clientJournalRestores =
            new Dictionary<PlayerController, ClientJournalRestore>();
        /// <summary>
        /// Publish removes a player's entry once its acknowledgement completes.
        /// </summary>
        private readonly Dictionary<PlayerController, ClientRecoveryCompletion> clientRecoveryCompletions =
            new Dictionary<PlayerController, ClientRecoveryCompletion>();

        /// <summary>
        /// Recreates each snapshot drop as a deactivated pickup held in escrow and records it in
        /// restore.drops and restore.stagedEscrows under the sequence read from the packet.
        /// RequireClientJournalRestore runs after each call into game code, so a restore
        /// invalidated midway stops before more state is touched.
        /// </summary>
        private void StageClientRecoveryDrops(ClientJournalRestore restore)
        {
            foreach (RecoveryDrop item in restore.snapshot.drops)
            {
                // A drop whose operation key is already in restore.drops is skipped instead of
                // spawning a second object for it.
                if (restore.drops.ContainsKey(item.operation))
                {
                    continue;
                }
                RequireRecoveryManagedInputs(restore);
                // The message body is the packet with its first 36 bytes removed. A packet shorter
                // than 36 bytes gives a negative length, and the allocation throws into the
                // caller's rollback.
                byte[] body = new byte[item.packet.Length - 36];
                Array.Copy(item.packet, 36, body, 0, body.Length);
                int sequence; Vector2 position;
                PickupState state = ReadPickupMessage(body, out sequence, out position);
                PickupObject prefab = PickupObjectDatabase.GetById(state.pickupId);
                // The prefab must exist and have the same equipment kind as the saved state, so an
                // escrow is never built from a different item.
                RequireRecovery(prefab != null && EquipmentKind(prefab) == state.kind, "Missing recovery escrow asset.");
                RequireClientJournalRestore(restore);
                // The previous flag value is kept and restored in finally, so a throwing spawn
                // cannot leave spawningSharedPickup raised, and an outer setting survives.
                bool previous = spawningSharedPickup;
                spawningSharedPickup = true;
                DebrisObject debris;
                try
                {
                    debris = LootEngine.SpawnItem(prefab.gameObject, restore.player.CenterPosition, Vector2.zero, 0f, false, false, true);
                }
                finally
                {
                    spawningSharedPickup = previous;
                }
                // The object is added to created before any later check can fail, so
                // CleanupClientRecoveryStage can destroy it on rollback.
                if (debris != null && debris.gameObject != null)
                {
                    restore.created.Add(debris.gameObject);
                }
                RequireClientJournalRestore(restore);
                PickupObject spawned = debris != null ? debris.GetComponentInChildren<PickupObject>() : null;
                RequireRecovery(spawned != null, "Could not recreate the pending recovery escrow.");
                // Deactivated right away so the escrow stays hidden; the check after capture
                // requires the captured escrow to report inactive.
                debris.gameObject.SetActive(false);
                RequireClientJournalRestore(restore);
                ApplyPickupState(spawned, state, false, false);
                RequireClientJournalRestore(restore);
                DetachPickupInteraction(spawned);
                RequireClientJournalRestore(restore);
                LocalDrop local = new LocalDrop();
                local.pickup = spawned; local.debris = debris;
                local.epoch = restore.epoch; local.floor = restore.snapshot.floor;
                // The packet is cloned so this pending drop does not share its array with the
                // snapshot. Staged drops are marked durable and carry the hidden pickup as their
                // escrow.
                restore.drops.Add(sequence, new PendingDrop
                {
                    state = state, packet = (byte[])item.packet.Clone(), rejected = item.rejected,
                    durable = true, escrow = local
                });
                restore.stagedEscrows.Add(sequence, CaptureRecoveryEscrow(restore.drops[sequence]));
                RequireRecovery(!restore.stagedEscrows[sequence].active, "New recovery escrow did not remain hidden during staging.");
            }
        }

        /// <summary>
        /// Rollback for a failed staging. It cancels NPC shop recovery first, then destroys every
        /// object created so far, after taking its pickup out of the player's additionalItems.
        /// </summary>
        private void CleanupClientRecoveryStage(ClientJournalRestore restore)
        {
            CancelNpcShopRecovery(restore);
            foreach (GameObject item in restore.created)
            {
                // Unity reports destroyed objects as null, so anything already gone is skipped.
                if (item == null)
                {
                    continue;
                }
                // Each object is cleaned up inside its own try, so one failure is only logged and
                // the remaining objects are still destroyed.
                try
                {
                    PickupObject fallback = item.GetComponent<PickupObject>();
                    if (restore.player != null && fallback != null)
                    {
                        restore.player.additionalItems.Remove(fallback);
                    }
                    UnityEngine.Object.Destroy(item);
                }
                catch (Exception error)
                {
                    LogBoth("Uncommitted recovery escrow cleanup failed: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Applies a recovery journal as one transaction. Live tables are replaced only after every
        /// check and staging step has passed, and attempt.completed is set last, so the catch can
        /// tell a finished restore from a partial one. clientJournalRestoreActive blocks re-entry
        /// and is always cleared in finally.
        /// </summary>
        private void RestoreClientJournalTransaction(ClientRecoveryJournal journal)
        {
            RequireRecovery(!clientJournalRestoreActive, "Client journal restoration is already in progress.");
            clientJournalRestoreActive = true;
            ClientJournalRestore attempt = null;
            HashSet<int> previousGrants = null;
            Dictionary<int, PendingDrop> previousDrops = null;
            try
            {
            // The journal must match this participant, epoch and slot, name slot 0's participant
            // as host, and come from this floor or an earlier one.
            RequireRecovery(journal != null && journal.identity == participantId &&
                journal.epoch == sessionEpoch && journal.slot == mySlot &&
                journal.host == ParticipantForSlot(0) && journal.floor <= myFloor,
                "Recovery belongs to a different session.");
            PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            RequireRecovery(player != null, "Client recovery player is unavailable.");
            ClientJournalRestore existing;
            // A player with an earlier attempt may only replay that same completed journal object.
            // If it is still current, nothing is redone; otherwise it is renewed in place when
            // renewable, and any other case throws.
            if (clientJournalRestores.TryGetValue(player, out existing))
            {
                RequireRecovery(existing.completed && !existing.failed && ReferenceEquals(existing.journal, journal), "This native recovery attempt cannot be replayed.");
                if (ClientJournalRestoreCurrent(existing)) { return; }
                RequireRecovery(ClientJournalRestoreRenewable(existing, journal, player), "This native recovery attempt cannot be replayed.");
                RenewClientJournalRestore(existing, journal, player);
                return;
            }
            // Keys of destroyed players compare equal to null in Unity. They are collected first
            // and removed afterwards, because a dictionary cannot change while it is enumerated.
            List<PlayerController> missing = new List<PlayerController>();
            foreach (PlayerController key in clientJournalRestores.Keys)
            {
                if (key == null) { missing.Add(key); }
            }
            foreach (PlayerController key in missing) { clientJournalRestores.Remove(key); }
            // A completed, non-failed journal may belong to only one player, so the same journal
            // object cannot be adopted by a second player.
            foreach (KeyValuePair<PlayerController, ClientJournalRestore> item in clientJournalRestores)
            {
                if (item.Value != null && item.Value.completed && !item.Value.failed)
                {
                    RequireRecovery(!ReferenceEquals(item.Value.journal, journal), "A completed recovery attempt cannot be adopted by another player.");
                }
            }
            // Checked after pruning, so at most 8 live attempts can exist.
            RequireRecovery(clientJournalRestores.Count < 8, "Recovery attempt capacity exhausted.");
            pendingTeleporterJournalPosition = null;
            attempt = CaptureClientJournalRestore(journal, player);
            PrepareClientJournalCommit(attempt);
            // When preparation state exists, it must agree with this journal and player before
            // anything is applied.
            if (clientRecoveryInventoryPrepared || clientInventoryPreparation != null) { RequireClientInventoryPreparation(journal, player); }
            // The attempt is registered before any game state changes. If a later step throws, it
            // stays in the table marked failed.
            attempt.started = true;
            clientJournalRestores.Add(player, attempt);
            // Runtime inventory, crest and personal shop state are reapplied here only when no
            // earlier preparation already did so.
            bool restoreRuntimeInventory = !clientRecoveryInventoryPrepared;
            if (restoreRuntimeInventory)
            {
                ApplyRecoveryInventory(player, attempt.snapshot.inventory, attempt.snapshot.gunSoul);
                RestoreCrestRecovery(attempt.snapshot.crest, player);
            }
            if (!clientRecoveryInventoryPrepared && attempt.snapshot.shop != null)
            {
                RestoreNpcShopPersonal(player, attempt.snapshot.shop.personal);
            }
            RequireRecoveryManagedInputs(attempt);
            // Escrow drops are staged after inventory and before the gun-soul appearance. Every
            // staged object goes into attempt.created for rollback.
            StageClientRecoveryDrops(attempt);
            if (restoreRuntimeInventory)
            {
                RestoreGunSoulRecoveryAppearance(player, attempt.snapshot.gunSoul);
            }
            RequireRecoveryManagedInputs(attempt);
            // World-bound state is restored only when the snapshot's floor is the one the attempt
            // was captured on. Otherwise position, NPC and gun-soul world state are left alone.
            if (attempt.snapshot.floor == attempt.floor)
            {
                RestoreNpcShopRecovery(attempt);
                DungeonData data = GameManager.Instance.Dungeon.data;
                // The saved position is turned into a cell by flooring; for example (12.7, 5.2)
                // checks cell (12, 5). The player is warped only when that cell is in bounds and
                // of FLOOR type.
                int sx = Mathf.FloorToInt(attempt.snapshot.position.x), sy = Mathf.FloorToInt(attempt.snapshot.position.y);
                if (data.CheckInBoundsAndValid(sx, sy) && data[sx, sy].type == CellType.FLOOR)
                {
                    player.WarpToPoint(attempt.snapshot.position, false, true);
                }
                else
                {
                    // When the cell is not usable yet, the current position is kept and the
                    // attempt is handed to pendingTeleporterJournalPosition after completion, so
                    // placement can happen later.
                    attempt.positionPending = true;
                    attempt.positionBeforeRoomReplay = player.transform.position;
                }
                RestoreNpcOxItems(attempt);
                RestoreNpcJailRecovery(attempt);
                RestoreNpcOxSources(attempt);
                // A snapshot without gun-soul data restores personal sequence 0.
                RestoreGunSoulPersonalSequence(attempt.snapshot.gunSoul == null ? 0u : attempt.snapshot.gunSoul.personalSequence);
                gunSoulWorldOnlineStartSequence = attempt.snapshot.gunSoulWorldSequence.HasValue
                    ? attempt.snapshot.gunSoulWorldSequence.Value : 0u;
                QueueGunSoulRecoveryWorld(attempt.snapshot.gunSoul, attempt.snapshot.floor, player);
            }
            RequireRecoveryManagedInputs(attempt);
            InstallNpcContributionRecords(attempt.contributions);
            InstallLocalNpcTrades(attempt.trades);
            // Copies of the grant set and drop table are taken before they are replaced.
            // previousGrants being non-null tells the catch that replacement has begun and that
            // these copies must be put back.
            previousGrants = new HashSet<int>(completedPickupGrants);
            previousDrops = new Dictionary<int, PendingDrop>(pendingDrops);
            completedPickupGrants.Clear();
            foreach (int grant in attempt.snapshot.grants) { completedPickupGrants.Add(grant); }
            pendingDrops.Clear();
            foreach (KeyValuePair<int, PendingDrop> item in attempt.drops) { pendingDrops.Add(item.Key, item.Value); }
            // From here the saved wallet, income branch, drop and hit counters, vitals and death
            // count replace the live values.
            InstallRecoveryWallet(attempt.wallet, attempt.walletAfter);
            incomeBaselineInstalled = true;
            incomeBaselineId = attempt.wallet.PendingBaselineId;
            incomeWalletRestored = true;
            incomeBranchAuthority = attempt.snapshot.incomeBranch;
            nextDropId = attempt.snapshot.nextDrop;
            nextHitSequence = attempt.snapshot.hitSequence;
            localVitals = attempt.vitals;
            player.DeathsThisRun = localVitals.deaths;
            RestoreNpcGunslingTasks(attempt);
            RestoreNpcWinchesterGames(attempt);
            RestoreActiveItemOrdinal(attempt.snapshot.activeItemUseOrdinal);
            // Marks success last; the catch below rolls back only attempts that never reached this
            // line.
            attempt.completed = true;
            if (attempt.positionPending) { pendingTeleporterJournalPosition = attempt; }
            LogBoth("Client recovery inventory and operation journal restored: floor=" +
                attempt.snapshot.floor + " grants=" + attempt.snapshot.grants.Count +
                " pendingDrops=" + attempt.snapshot.drops.Count);
            }
            catch
            {
                // Rollback marks the attempt failed, keeps mounted crest bindings, undoes the NPC
                // game and task restores, destroys staged objects, and puts back the grant and
                // drop tables if they were already replaced.
                if (attempt != null && !attempt.completed)
                {
                    attempt.failed = true;
                    RetainMountedCrestBindings(attempt.player);
                    CleanupNpcWinchesterRestore(attempt);
                    CleanupNpcGunslingRestore(attempt);
                    CleanupClientRecoveryStage(attempt);
                    if (previousGrants != null)
                    {
                        completedPickupGrants.Clear();
                        completedPickupGrants.UnionWith(previousGrants);
                        pendingDrops.Clear();
                        foreach (KeyValuePair<int, PendingDrop> item in previousDrops) { pendingDrops.Add(item.Key, item.Value); }
                    }
                }
                // The original exception is rethrown after rollback, so callers still see why
                // recovery failed.
                throw;
            }
            finally { clientJournalRestoreActive = false; }
        }

        /// <summary>
        /// Copies each CoopLife field one by one, so later changes to the live record do not alter
        /// the saved copy. RecoveryLifeSame compares the same 19 fields, so a field added to
        /// CoopLife must be added to both.
        /// </summary>
        private static CoopLife CopyRecoveryLife(CoopLife source)
        {
            CoopLife copy = new CoopLife();
            copy.identity = source.identity;
            copy.deaths = source.deaths;
            copy.revivedDeaths = source.revivedDeaths;
            copy.reviveFloor = source.reviveFloor;
            copy.revival = source.revival;
            copy.downed = source.downed;
            copy.rescuer = source.rescuer;
            copy.progress = source.progress;
            copy.phase = source.phase;
            copy.reason = source.reason;
            copy.profile = source.profile;
            copy.lifeRevision = source.lifeRevision;
            copy.anchor = source.anchor;
            copy.anchorFloor = source.anchorFloor;
            copy.ghostSpeed = source.ghostSpeed;
            copy.committedPublished = source.committedPublished;
            copy.episodeStart = source.episodeStart;
            copy.episodeTicks = source.episodeTicks;
            copy.recoveryStart = source.recoveryStart;
            return copy;
        }

        /// <summary>
        /// Returns false if either side is null. Vector and float fields use Equals, so two NaN
        /// values count as the same.
        /// </summary>
        private static bool RecoveryLifeSame(CoopLife left, CoopLife right)
        {
            return left != null && right != null &&
                left.identity == right.identity && left.deaths == right.deaths &&
                left.revivedDeaths == right.revivedDeaths && left.reviveFloor == right.reviveFloor &&
                left.revival == right.revival && left.downed == right.downed &&
                left.rescuer == right.rescuer && left.progress.Equals(right.progress) &&
                left.phase == right.phase && left.reason == right.reason &&
                left.profile == right.profile && left.lifeRevision == right.lifeRevision &&
                left.anchor.Equals(right.anchor) && left.anchorFloor == right.anchorFloor &&
                left.ghostSpeed.Equals(right.ghostSpeed) && left.committedPublished == right.committedPublished &&
                left.episodeStart.Equals(right.episodeStart) && left.episodeTicks.Equals(right.episodeTicks) &&
                left.recoveryStart.Equals(right.recoveryStart);
        }

        /// <summary>
        /// True only when value is the very object captured and, if that object was non-null, Unity
        /// still reports it alive. A captured gun that has since been destroyed fails, and a slot
        /// captured as null must still hold a null reference.
        /// </summary>
        private static bool RecoveryCompletionObjectCurrent(UnityEngine.Object value, UnityEngine.Object expected)
        {
            return ReferenceEquals(value, expected) &&
                (ReferenceEquals(expected, null) || expected != null);
        }

        /// <summary>
        /// Records everything the acknowledgement may touch, so later checks can prove nothing else
        /// changed it. It then builds the after state from packet counters and vitals. The player
        /// must be the protected recovery owner with damage prevented and no settlement under way.
        /// </summary>
        private ClientRecoveryCompletion CaptureClientRecoveryCompletion(byte[] packet)
        {
            ClientRecoveryHandshake handshake = clientRecoveryHandshake;
            RequireRecovery(ClientRecoveryHandshakeCurrent(handshake), "Recovery acknowledgement owner is unavailable.");
            PlayerController player = handshake.player;
            CoopLife life = null;
            RequireRecovery(localVitals != null && coopLives.TryGetValue(mySlot, out life) && life != null &&
                life.identity == participantId && player.specRigidbody != null &&
                ReferenceEquals(recoveryProtectedPlayer, player) && player.healthHaver.PreventAllDamage &&
                !settlementPending && !settlementFinalized,
                "Recovery acknowledgement has no protected native owner.");
            ClientJournalRestore receipt = null;
            // A normal recovery needs the exact completed journal receipt for this handshake. A
            // host resume runs without one.
            if (!handshake.hostResume)
            {
                RequireRecovery(clientJournalRestores.TryGetValue(player, out receipt) && receipt.completed &&
                    !receipt.failed && ReferenceEquals(receipt.journal, handshake.journal),
                    "Recovery acknowledgement has no exact committed journal.");
            }
            // The vitals record starts at byte 40. When none is read, bytes 40 to 95 must all be
            // zero; when one is present, byte 40 must equal this client's slot.
            PlayerVitals authoritative = ReadVitalsCoreRecord(packet, 40);
            if (authoritative == null)
            {
                for (int index = 40; index < 96; index++)
                {
                    RequireRecovery(packet[index] == 0, "Recovery acknowledgement has malformed vitals.");
                }
            }
            else
            {
                RequireRecovery(packet[40] == mySlot, "Recovery acknowledgement vitals belong to another slot.");
            }
            int storedDrop = BitConverter.ToInt32(packet, 36);
            RequireRecovery(storedDrop > 0, "Recovery acknowledgement has an invalid drop counter.");
            HealthHaver health = player.healthHaver;
            ClientRecoveryCompletion completion = new ClientRecoveryCompletion();
            completion.handshake = handshake; completion.nonce = handshake.nonce; completion.player = player;
            completion.health = health; completion.body = player.specRigidbody;
            completion.gun = player.inventory.CurrentGun; completion.secondGun = player.inventory.CurrentSecondaryGun;
            completion.knockback = player.knockbackDoer; completion.sprite = player.sprite;
            completion.animator = player.spriteAnimator;
            completion.firstHand = player.primaryHand; completion.secondHand = player.secondaryHand;
            completion.recoveryOwner = recoveryProtectedPlayer; completion.recoveryDamage = recoverySavedPreventDamage;
            completion.coopOwner = coopProtectedPlayer; completion.coopOwnerId = coopProtectedPlayerId;
            completion.playerId = player.GetInstanceID(); completion.coopDamage = coopSavedPreventDamage;
            completion.coopCollisions = coopSavedCollisions; completion.coopColor = coopSavedColor;
            completion.preparation = clientInventoryPreparation; completion.prepared = clientRecoveryInventoryPrepared;
            completion.journalReceipt = receipt;
            completion.vitals = localVitals; completion.before = CopyRecoveryVitals(localVitals);
            completion.after = CopyRecoveryVitals(localVitals); completion.life = life;
            completion.lifeBefore = CopyRecoveryLife(life);
            completion.hit = nextHitSequence; completion.drop = nextDropId;
            completion.rescue = localRescueSequence; completion.shot = nextPlayerShotId;
            completion.mesh = nextPlayerMeshId; completion.deaths = player.DeathsThisRun;
            // Each counter keeps the larger of the local and packet values, so publishing never
            // rewinds it. For example, a local drop id of 5 and a stored 9 give 9.
            completion.nextHit = Math.Max(nextHitSequence, BitConverter.ToUInt32(packet, 32));
            completion.nextDrop = Math.Max(nextDropId, storedDrop);
            completion.nextRescue = Math.Max(localRescueSequence, BitConverter.ToUInt32(packet, 96));
            completion.nextShot = Math.Max(nextPlayerShotId, BitConverter.ToUInt32(packet, 100));
            completion.nextMesh = Math.Max(nextPlayerMeshId, BitConverter.ToUInt32(packet, 104));
            completion.completedEpoch = clientRecoveryCompletedEpoch;
            completion.hostCompletedEpoch = clientHostResumeCompletedEpoch;
            completion.downed = localDowned; completion.phase = localLifePhase;
            completion.recoveryStart = localRecoveryStart; completion.sendTimer = vitalsSendTimer;
            completion.debug = DebugModeEnabled; completion.godMode = DebugGodModeSelected;
            completion.godMember = godModePlayers.Contains(player);
            completion.suppressAnimation = suppressWipeDeathAnimation;
            completion.forceZero = player.ForceZeroHealthState;
            completion.nativeHealth = health.GetCurrentHealth(); completion.nativeArmor = health.Armor;
            completion.nativeMaximum = health.GetMaxHealth(); completion.nativeDamage = health.PreventAllDamage;
            if (authoritative != null)
            {
                // Sequence order is compared through a signed difference, so wraparound counts as
                // newer. Local 0xFFFFFFFE against authoritative 3 gives a difference of 5, so 3 is
                // adopted. Damage, armor lost and deaths take the larger value.
                if ((int)(authoritative.sequence - completion.after.sequence) > 0) { completion.after.sequence = authoritative.sequence; }
                completion.after.damageTaken = Math.Max(completion.after.damageTaken, authoritative.damageTaken);
                completion.after.armorLost = Math.Max(completion.after.armorLost, authoritative.armorLost);
                completion.after.deaths = Math.Max(completion.after.deaths, authoritative.deaths);
            }
            // The published sequence always moves past both sides, and 0 is skipped on wraparound,
            // so the result is never 0.
            completion.after.sequence++;
            if (completion.after.sequence == 0) { completion.after.sequence = 1; }
            return completion;
        }

        /// <summary>
        /// Throws unless the handshake, nonce, native components, recorded health numbers, every
        /// managed field and the journal receipt still match the completion's records. Apply and
        /// its helpers call it between steps, so outside changes stop the completion before more is
        /// written.
        /// </summary>
        private void RequireClientRecoveryCompletion(ClientRecoveryCompletion completion)
        {
            RequireRecovery(completion != null && !completion.failed && !completion.completed &&
                ReferenceEquals(clientRecoveryHandshake, completion.handshake) &&
                completion.handshake.nonce == completion.nonce &&
                ClientRecoveryHandshakeCurrent(completion.handshake),
                "Recovery acknowledgement changed during native completion.");
            PlayerController player = completion.player;
            RequireRecovery(player != null && completion.health != null &&
                RecoveryCompletionObjectCurrent(player.specRigidbody, completion.body) &&
                RecoveryCompletionObjectCurrent(player.inventory.CurrentGun, completion.gun) &&
                RecoveryCompletionObjectCurrent(player.inventory.CurrentSecondaryGun, completion.secondGun) &&
                RecoveryCompletionObjectCurrent(player.knockbackDoer, completion.knockback) &&
                RecoveryCompletionObjectCurrent(player.sprite, completion.sprite) &&
                RecoveryCompletionObjectCurrent(player.spriteAnimator, completion.animator) &&
                RecoveryCompletionObjectCurrent(player.primaryHand, completion.firstHand) &&
                RecoveryCompletionObjectCurrent(player.secondaryHand, completion.secondHand) &&
                player.ForceZeroHealthState == completion.forceZero &&
                player.DeathsThisRun == completion.deaths &&
                completion.health.GetCurrentHealth().Equals(completion.nativeHealth) &&
                completion.health.Armor.Equals(completion.nativeArmor) &&
                completion.health.GetMaxHealth().Equals(completion.nativeMaximum) &&
                completion.health.PreventAllDamage == completion.nativeDamage,
                "Recovery native state changed during completion.");
            CoopLife life;
            RequireRecovery(coopLives.TryGetValue(mySlot, out life) && ReferenceEquals(life, completion.life) &&
                RecoveryLifeSame(life, completion.lifeBefore) && ReferenceEquals(localVitals, completion.vitals) &&
                RecoveryVitalsSame(localVitals, completion.before) && nextHitSequence == completion.hit &&
                nextDropId == completion.drop && localRescueSequence == completion.rescue &&
                nextPlayerShotId == completion.shot && nextPlayerMeshId == completion.mesh &&
                clientRecoveryCompletedEpoch == completion.completedEpoch &&
                clientHostResumeCompletedEpoch == completion.hostCompletedEpoch &&
                ReferenceEquals(clientInventoryPreparation, completion.preparation) &&
                clientRecoveryInventoryPrepared == completion.prepared &&
                ReferenceEquals(recoveryProtectedPlayer, completion.recoveryOwner) &&
                recoverySavedPreventDamage == completion.recoveryDamage &&
                ReferenceEquals(coopProtectedPlayer, completion.coopOwner) &&
                coopProtectedPlayerId == completion.coopOwnerId &&
                coopSavedPreventDamage == completion.coopDamage && coopSavedCollisions == completion.coopCollisions &&
                coopSavedColor.Equals(completion.coopColor) && localDowned == completion.downed &&
                localLifePhase == completion.phase && localRecoveryStart.Equals(completion.recoveryStart) &&
                vitalsSendTimer.Equals(completion.sendTimer) && DebugModeEnabled == completion.debug &&
                DebugGodModeSelected == completion.godMode && godModePlayers.Contains(player) == completion.godMember &&
                suppressWipeDeathAnimation == completion.suppressAnimation && !settlementPending && !settlementFinalized,
                "Recovery managed state changed during completion.");
            if (completion.journalReceipt != null)
            {
                ClientJournalRestore currentReceipt;
                RequireRecovery(clientJournalRestores.TryGetValue(player, out currentReceipt) &&
                    ReferenceEquals(currentReceipt, completion.journalReceipt) && currentReceipt.completed &&
                    !currentReceipt.failed && ReferenceEquals(currentReceipt.journal, completion.handshake.journal),
                    "Recovery journal receipt changed during completion.");
            }
        }

        /// <summary>
        /// The recorded value is updated before the write, so the check after it expects the new
        /// health. The value is clamped to the recorded maximum; for example, 6 with a maximum of 4
        /// is recorded as 4.
        /// </summary>
        private void SetClientRecoveryHealth(ClientRecoveryCompletion completion, float value)
        {
            RequireClientRecoveryCompletion(completion);
            completion.nativeHealth = Mathf.Min(value, completion.nativeMaximum);
            completion.health.ForceSetCurrentHealth(value);
            RequireClientRecoveryCompletion(completion);
        }

        /// <summary>
        /// Sets armor while keeping the recorded health equal to the native value after each write.
        /// </summary>
        private void SetClientRecoveryArmor(ClientRecoveryCompletion completion, float value)
        {
            RequireClientRecoveryCompletion(completion);
            float recordedCurrent = completion.nativeHealth;
            // When armor is granted to a dead player who is not in the forced-zero state, health
            // is first raised to at most 1 and then set back to the recorded value. The capacity
            // must be positive for that raise.
            bool protectDeadState = value > 0f && !completion.forceZero && completion.health.IsDead;
            if (protectDeadState)
            {
                RequireRecovery(completion.nativeMaximum > 0f,
                    "Recovery armor has no native health capacity.");
                SetClientRecoveryHealth(completion, Mathf.Min(1f, completion.nativeMaximum));
            }
            completion.nativeArmor = value;
            completion.health.Armor = value;
            RequireClientRecoveryCompletion(completion);
            if (protectDeadState) { SetClientRecoveryHealth(completion, recordedCurrent); }
        }

        /// <summary>
        /// Decides the player's final alive or downed state and applies it natively. It records the
        /// next protection values and sets the after vitals, including flag bit 1 for downed and,
        /// with a journal receipt, bits 4 and 32. requireUnchanged is passed into native helpers so
        /// they can re-check state between their own steps.
        /// </summary>
        private void ApplyClientRecoveryCompletion(ClientRecoveryCompletion completion, PlayerVitals authoritative)
        {
            PlayerController player = completion.player;
            Action requireUnchanged = delegate { RequireClientRecoveryCompletion(completion); };
            // Authoritative health and armor are applied only when it is newer than the captured
            // vitals and neither an ark factory reset nor a gun-soul recovery sequence is active.
            if (authoritative != null && !clientRecoveryArkFactoryReset && clientGunSoulRecoverySequence == 0 &&
                (int)(authoritative.sequence - completion.before.sequence) > 0)
            {
                SetClientRecoveryHealth(completion, authoritative.health);
                SetClientRecoveryArmor(completion, authoritative.armor);
            }
            CoopLife life = completion.lifeBefore;
            // A downed life with more deaths than revived deaths is terminal, so health and armor
            // are both forced to 0.
            bool terminalDeath = life.downed && life.deaths > life.revivedDeaths;
            if (terminalDeath)
            {
                SetClientRecoveryHealth(completion, 0f);
                SetClientRecoveryArmor(completion, 0f);
            }
            bool ownsProtection = ReferenceEquals(completion.coopOwner, player) &&
                completion.coopOwnerId == completion.playerId;
            // A dead player counts as revived only when not terminal, not downed, and
            // revivedDeaths has caught up with the merged death count.
            bool revivedLife = completion.health.IsDead && !terminalDeath && !life.downed &&
                !(life.revivedDeaths < completion.after.deaths);
            // A revival on the handshake floor by chest, boss or friendship cookie, with deaths
            // and revivedDeaths both equal to the merged count, is excluded here. For example,
            // deaths 2, revived 2, merged 2 by chest on the same floor gives nextDowned while the
            // player is dead.
            bool graceProtected = revivedLife && life.deaths == completion.after.deaths &&
                life.revivedDeaths == completion.after.deaths &&
                life.reviveFloor == completion.handshake.floor &&
                (life.revival == CoopRevivalKind.Chest || life.revival == CoopRevivalKind.ChestImmediate ||
                    life.revival == CoopRevivalKind.Boss || life.revival == CoopRevivalKind.FriendshipCookie);
            revivedLife = revivedLife && !graceProtected;
            completion.nextDowned = completion.health.IsDead && !revivedLife;
            // Without its own co-op protection, the player's next saved values come from the
            // recovery's saved damage flag and current collision and sprite color, with white when
            // there is no sprite.
            completion.nextCoopDamage = ownsProtection ? completion.coopDamage : completion.recoveryDamage;
            completion.nextCoopCollisions = ownsProtection ? completion.coopCollisions : player.specRigidbody.CollideWithOthers;
            completion.nextCoopColor = ownsProtection ? completion.coopColor :
                (player.sprite != null ? player.sprite.color : Color.white);
            if (completion.nextDowned)
            {
                localDownAnchor = life.anchor;
                localGhostSpeed = life.ghostSpeed;
                RecoverCoopPitFall(player);
                // Native downing is skipped only when the player was already downed, already owns
                // protection and is already a ghost.
                if (!completion.downed || !ownsProtection || !player.IsGhost)
                {
                    ApplyCoopDowningNative(player, requireUnchanged);
                }
            }
            else if (revivedLife || completion.downed || ownsProtection || player.IsGhost)
            {
                if (revivedLife)
                {
                    // A revived player with forced-zero health or no capacity gets at least 2
                    // armor instead of 1 health.
                    if (completion.forceZero || completion.nativeMaximum <= 0f)
                    {
                        SetClientRecoveryArmor(completion, Mathf.Max(2f, completion.nativeArmor));
                    }
                    else { SetClientRecoveryHealth(completion, Mathf.Min(1f, completion.nativeMaximum)); }
                    completion.health.IsVulnerable = true;
                    requireUnchanged();
                }
                RestoreCoopPlayerNative(player, false, ownsProtection, completion.nativeDamage, completion.coopCollisions, completion.coopColor, requireUnchanged);
                player.CurrentInputState = PlayerInputState.AllInput;
                requireUnchanged();
                if (revivedLife)
                {
                    // Revived players get a 2-second invulnerability period after the native
                    // restore.
                    completion.health.TriggerInvulnerabilityPeriod(2f);
                    requireUnchanged();
                }
                completion.restoredAlive = true;
            }
            requireUnchanged();
            player.ClearInputOverride(RecoveryInput);
            requireUnchanged();
            // Damage stays prevented when the player is downed, when the relevant saved protection
            // asked for it, or when debug god mode is on.
            completion.nativeDamage = completion.nextDowned ||
                (ownsProtection ? completion.coopDamage : completion.recoveryDamage) ||
                (completion.debug && completion.godMode);
            completion.health.PreventAllDamage = completion.nativeDamage;
            requireUnchanged();
            completion.after.health = completion.nativeHealth; completion.after.maximum = completion.nativeMaximum;
            completion.after.armor = completion.nativeArmor;
            completion.after.flags = (byte)((completion.after.flags & ~1) | (completion.nextDowned ? 1 : 0));
            if (completion.journalReceipt != null)
            {
                ClientRecoveryJournal journal = completion.handshake.journal;
                // Bit 4 is carried over only for a downed player whose journal vitals had bits 1
                // and 4 both set, on the same floor, with death counts unchanged and a death still
                // unrevived.
                bool cloneContinuity = completion.nextDowned && (journal.vitals.flags & 5) == 5 &&
                    journal.floor == completion.handshake.floor &&
                    completion.before.deaths == journal.vitals.deaths &&
                    completion.after.deaths == journal.vitals.deaths &&
                    life.deaths <= journal.vitals.deaths && life.revivedDeaths < journal.vitals.deaths;
                completion.after.flags = (byte)((completion.after.flags & ~4) | (cloneContinuity ? 4 : 0));
                // Bit 32 follows the same death-count and floor rules, but requires the journal's
                // gun soul to be waiting.
                bool gunSoulContinuity = completion.nextDowned && journal.gunSoul != null &&
                    journal.gunSoul.waiting &&
                    journal.floor == completion.handshake.floor &&
                    completion.before.deaths == journal.vitals.deaths &&
                    completion.after.deaths == journal.vitals.deaths &&
                    life.deaths <= journal.vitals.deaths && life.revivedDeaths < journal.vitals.deaths;
                completion.after.flags = (byte)((completion.after.flags & ~32) | (gunSoulContinuity ? 32 : 0));
            }
            completion.completedAt = Time.unscaledTime;
            requireUnchanged();
        }

        /// <summary>
        /// Commits an applied completion into the shared fields once a final check passes. It then
        /// clears recovery protection, the journal receipt, inventory preparation, the recovery
        /// flags and the handshake, and marks the completion done.
        /// </summary>
        private void PublishClientRecoveryCompletion(ClientRecoveryCompletion completion)
        {
            RequireClientRecoveryCompletion(completion);
            PlayerController player = completion.player;
            nextHitSequence = completion.nextHit; nextDropId = completion.nextDrop;
            localRescueSequence = completion.nextRescue; nextPlayerShotId = completion.nextShot; nextPlayerMeshId = completion.nextMesh;
            localVitals.sequence = completion.after.sequence; localVitals.flags = completion.after.flags;
            localVitals.health = completion.after.health; localVitals.maximum = completion.after.maximum;
            localVitals.armor = completion.after.armor; localVitals.damageTaken = completion.after.damageTaken;
            localVitals.armorLost = completion.after.armorLost; localVitals.deaths = completion.after.deaths;
            player.DeathsThisRun = completion.after.deaths;
            localDowned = completion.nextDowned;
            // Clone and gun-soul waiting states are published only for a journal recovery, read
            // from after-flag bits 4 and 32.
            if (completion.journalReceipt != null) { localCloneWaiting = (completion.after.flags & 4) != 0; }
            if (completion.journalReceipt != null) { localGunSoulWaiting = (completion.after.flags & 32) != 0; }
            if (completion.nextDowned)
            {
                localDownAnchor = completion.lifeBefore.anchor;
                localGhostSpeed = completion.lifeBefore.ghostSpeed;
                // A downed player takes over co-op protection with the next saved damage,
                // collision and color values computed in Apply.
                coopProtectedPlayer = player; coopProtectedPlayerId = completion.playerId;
                coopSavedPreventDamage = completion.nextCoopDamage;
                coopSavedCollisions = completion.nextCoopCollisions; coopSavedColor = completion.nextCoopColor;
                localLifePhase = completion.lifeBefore.phase;
            }
            else
            {
                coopProtectedPlayer = null; coopProtectedPlayerId = 0;
                // After a revive, or when the life's reason is 8, phase 0 stays 0 with no recovery
                // start. Any other phase becomes 5, timed from when Apply finished.
                if (completion.restoredAlive || completion.lifeBefore.reason == 8)
                {
                    localLifePhase = completion.lifeBefore.phase == 0 ? (byte)0 : (byte)5;
                    localRecoveryStart = localLifePhase == 0 ? 0f : completion.completedAt;
                }
            }
            recoveryProtectedPlayer = null;
            if (completion.debug && completion.godMode) { godModePlayers.Add(player); }
            if (completion.journalReceipt != null) { clientJournalRestores.Remove(player); }
            ClearClientInventoryPreparation();
            clientRecoveryRequired = false;
            // A host resume also clears its own requirement and checkpoint and records the epoch
            // separately.
            if (completion.handshake.hostResume)
            {
                clientHostResumeRequired = false;
                clientHostResumeCompletedEpoch = sessionEpoch;
                clientHostCheckpoint = null;
            }
            clientRecoveryCompletedEpoch = sessionEpoch;
            pendingClientJournal = null; clientRecoveryHandshake = null;
            CompleteGunSoulWorldRecovery();
            // Resetting the timer to 0 starts the next vitals send cycle from the moment of
            // publishing.
            vitalsSendTimer = 0f;
            completion.completed = true;
            clientRecoveryCompletions.Remove(player);
        }

    }
}
