/*
 * Saves the client's run state to a recovery journal on disk, keeps failed writes for retry, and
 * restores a pending journal after a reconnect. TickClientRecovery runs each frame: it drains
 * incoming recovery data, settles any finished write, then either drives the restore sequence or,
 * once no restore is needed, saves again every few seconds. SaveClientRecovery,
 * CompleteClientRecoveryWrite and RetryFailedClientRecoveryWrite share one in-flight write
 * (clientRecoveryWrite with writingClientJournal and writingClientJournalBytes), so a new write is
 * queued only after the previous one is settled. NativePlayerInputReady briefly lifts the plugin's
 * own input overrides to judge the game's native input state, then puts them back.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Clears recoveryProtectedPlayer before acting, so a second call does nothing. Damage
        /// protection stays on if it was saved as on, if the player is the locally downed
        /// coop-protected player, or if debug god mode is selected (which also adds the player to
        /// godModePlayers); otherwise it is turned off.
        /// </summary>
        private void ReleaseRecoveryProtection()
        {
            PlayerController protectedPlayer = recoveryProtectedPlayer;
            recoveryProtectedPlayer = null;
            if (protectedPlayer == null) return;
            protectedPlayer.ClearInputOverride(RecoveryInput);
            if (protectedPlayer.healthHaver != null)
            {
                // The downed check needs both conditions, so a downed state belonging to a
                // different protected player does not keep this player invulnerable.
                bool restoresLocalDowned = recoverySavedPreventDamage || (localDowned && coopProtectedPlayer == protectedPlayer);
                if (!restoresLocalDowned && DebugModeEnabled && DebugGodModeSelected)
                {
                    restoresLocalDowned = true;
                    godModePlayers.Add(protectedPlayer);
                }
                protectedPlayer.healthHaver.PreventAllDamage = restoresLocalDowned;
            }
        }
        /// <summary>
        /// Works out which plugin-owned locks apply to this player, removes those overrides so
        /// CurrentInputState reflects only native overrides, and asks ReadinessPolicy for the
        /// answer. The finally block re-applies every removed lock even if the readiness check
        /// throws. All flags are computed before any override is cleared, so the set that is
        /// restored matches the set that was removed.
        /// </summary>
        private static bool NativePlayerInputReady(PlayerController player)
        {
            bool recoveryLocked = Instance != null && Instance.recoveryProtectedPlayer == player;
            bool lobbyLoadLocked = Instance != null && Instance.lobbyLoadLockedPlayer == player;
            bool metalGearLocked = Instance != null && Instance.sessionStarted && GameUIRoot.Instance != null
                && GameUIRoot.Instance.MetalGearActive && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer == player;
            bool personalPauseLocked = Instance != null && Instance.personalPauseActive && Instance.personalPausePlayer == player;
            bool bossAssemblyLocked = Instance != null && Instance.localBossBoardingKey != 0 && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer == player;
            bool coopDowned = Instance != null && Instance.IsClient && Instance.localDowned && !Instance.settlementPending && !Instance.settlementFinalized && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer == player;
            bool cutsceneBypass = Instance != null && Instance.IsPastSceneCutsceneScene();
            // Outside the foyer and not loading, the foyer overrides are removed for good; unlike
            // the locks below, they are not re-applied in the finally block.
            if (GameManager.HasInstance && !GameManager.Instance.IsFoyer && !GameManager.Instance.IsLoadingLevel)
            {
                player.ClearInputOverride("extra foyer delay");
                player.ClearInputOverride(FoyerLobbyInput);
            }
            if (recoveryLocked) player.ClearInputOverride(RecoveryInput);
            if (lobbyLoadLocked) player.ClearInputOverride(LobbyLoadInput);
            if (bossAssemblyLocked) player.ClearInputOverride("etgm-boss-assembly");
            if (metalGearLocked) player.ClearInputOverride("metal gear");
            if (personalPauseLocked) player.ClearInputOverride(PersonalPauseSource);
            bool reconnectWaitLocked = Instance != null && Instance.reconnectWait.LockedPlayer == player;
            if (reconnectWaitLocked) player.ClearInputOverride("etgm-reconnect-wait");
            bool pastDuelLocked = Instance != null && Instance.coopPastDuelInputLocked && GameManager.HasInstance
                && GameManager.Instance.PrimaryPlayer == player;
            if (pastDuelLocked) player.ClearInputOverride("coop_past_duel");
            try
            {
                PlayerInputState state = player.CurrentInputState;
                // In the past-scene cutscene, movement-only input still counts as ready when the
                // only active override is "past" or PastSceneInput. Any second override makes this
                // false.
                bool pastOnly = cutsceneBypass && state == PlayerInputState.OnlyMovement
                    && (PlayerHasOnlyInputOverride(player, "past") || PlayerHasOnlyInputOverride(player, PastSceneInput));
                return pastOnly || ReadinessPolicy.InputReady(state == PlayerInputState.AllInput, state == PlayerInputState.NoInput,
                    GameManager.HasInstance && GameManager.Instance.IsFoyer, GameManager.HasInstance && GameManager.Instance.IsLoadingLevel, coopDowned);
            }
            finally
            {
                // Locks are re-applied in the reverse of the order they were cleared.
                if (pastDuelLocked) player.SetInputOverride("coop_past_duel");
                if (reconnectWaitLocked) player.SetInputOverride("etgm-reconnect-wait");
                if (personalPauseLocked) player.SetInputOverride(PersonalPauseSource);
                if (metalGearLocked) player.SetInputOverride("metal gear");
                if (bossAssemblyLocked) player.SetInputOverride("etgm-boss-assembly");
                if (lobbyLoadLocked) player.SetInputOverride(LobbyLoadInput);
                if (recoveryLocked) player.SetInputOverride(RecoveryInput);
            }
        }
        /// <summary>
        /// Reads PlayerController's private m_disableInput and its m_overrides list through
        /// reflection. Returns true only when the list has exactly one entry whose key, converted
        /// to a string, equals key by ordinal comparison. For example, overrides ["past"] with key
        /// "past" give true, while ["past", "metal gear"] give false. A missing field, a null value
        /// or any exception gives false.
        /// </summary>
        private static bool PlayerHasOnlyInputOverride(PlayerController player, string key)
        {
            try
            {
                FieldInfo overridesField = typeof(PlayerController).GetField("m_disableInput",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                object disableInput = overridesField == null ? null : overridesField.GetValue(player);
                if (disableInput == null) return false;
                FieldInfo entriesField = disableInput.GetType().GetField("m_overrides",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                IList entries = entriesField == null ? null : entriesField.GetValue(disableInput) as IList;
                if (entries == null || entries.Count != 1) return false;
                object entry = entries[0];
                FieldInfo keyField = entry == null ? null : entry.GetType().GetField("key",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return keyField != null && string.Equals(Convert.ToString(keyField.GetValue(entry)), key,
                    StringComparison.Ordinal);
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Resets only when there is a mismatch: a started session whose epoch differs from the
        /// given one, or a pending journal from another epoch. For example, with sessionEpoch 5 and
        /// epoch 6 everything is cleared. With no started session and no pending journal, nothing
        /// changes.
        /// </summary>
        private void ResetClientRecoveryForEpoch(uint epoch)
        {
            if ((sessionStarted && epoch != sessionEpoch)
                || (pendingClientJournal != null && pendingClientJournal.epoch != epoch))
            {
                ResetNpcContributions();
                ResetNpcWinchesterGames();
                // All restore progress flags are cleared together so the next epoch starts the
                // restore sequence from the beginning.
                clientRecoveryRequired = clientRecoveryApplied = recoverySelectingCharacter = false;
                ClearClientInventoryPreparation();
                pendingClientJournal = null;
                clientRecoveryCompletedEpoch = 0;
                ResetClientHostContinuation();
                ReleaseRecoveryProtection();
            }
        }
        /// <summary>
        /// Removes escrowed drops that cannot be journaled: those with no state, a kind above 3, or
        /// bit 1 of flags clear. Heart-storage drops are exempt. Keys are collected first because
        /// removing entries while enumerating the dictionary would throw. Returns true when
        /// anything was removed, which tells SaveClientRecovery to capture again.
        /// </summary>
        private bool QuarantineInvalidEscrows()
        {
            List<int> invalid = null;
            foreach (KeyValuePair<int, PendingDrop> entry in pendingDrops)
            {
                PickupState state = entry.Value == null ? null : entry.Value.state;
                if (IsHeartStorageDrop(state)) continue;
                if (state == null || state.kind > 3 || (state.flags & 1) == 0)
                {
                    if (invalid == null) invalid = new List<int>();
                    invalid.Add(entry.Key);
                }
            }
            if (invalid == null) return false;
            foreach (int id in invalid)
            {
                PendingDrop pending;
                if (!pendingDrops.TryGetValue(id, out pending)) continue;
                pendingDrops.Remove(id);
                recoveryInvalidEscrow++;
                // Reactivates the escrowed pickup's game object so the item is visible again
                // rather than lost with its pending entry.
                if (pending.escrow != null && pending.escrow.pickup != null)
                    pending.escrow.pickup.gameObject.SetActive(true);
                LogBoth("Quarantined invalid escrow drop " + id + " kind=" + (pending.state == null ? -1 : pending.state.kind)
                    + " (recoveryInvalidEscrow=" + recoveryInvalidEscrow + ")");
            }
            return true;
        }
        /// <summary>
        /// Saves and waits for the write. Durable and NotRequired count as success; every other
        /// result counts as failure.
        /// </summary>
        private bool PersistClientRecovery()
        {
            ClientRecoverySaveResult result = SaveClientRecovery(true);
            return result == ClientRecoverySaveResult.Durable || result == ClientRecoverySaveResult.NotRequired;
        }
        /// <summary>
        /// Only raises the flag; FlushRecoveryWrites reads it to decide whether a capture is
        /// needed.
        /// </summary>
        private void MarkClientRecoveryDirty()
        {
            clientRecoveryDirty = true;
        }
        /// <summary>
        /// With no write in flight, reports success unless the current path has a recorded failure.
        /// With wait false and the write still running, returns false and leaves the in-flight
        /// fields untouched. Otherwise it takes the finished write and clears the shared fields so
        /// another write can be queued, then records either the failure or the success.
        /// </summary>
        private bool CompleteClientRecoveryWrite(bool wait)
        {
            if (clientRecoveryWrite == null)
                return clientRecoveryPath == null || !failedClientRecoveryWrites.ContainsKey(clientRecoveryPath);
            if (wait) recoveryFileWriter.Wait(clientRecoveryWrite);
            else if (!recoveryFileWriter.IsCompleted(clientRecoveryWrite)) return false;
            RecoveryFileWriter.Write write = clientRecoveryWrite;
            ClientRecoveryJournal journal = writingClientJournal;
            byte[] encoded = writingClientJournalBytes;
            clientRecoveryWrite = null;
            writingClientJournal = null;
            writingClientJournalBytes = null;
            if (write.Error != null)
            {
                // The encoded bytes are kept per path so RetryFailedClientRecoveryWrite can write
                // them again without capturing a new journal.
                failedClientRecoveryWrites[write.Path] = encoded;
                // Only a failure on the current path, while acting as a client or not hosting,
                // marks the state dirty and shows an error. Failures on other paths are only
                // logged.
                if (write.Path == clientRecoveryPath && (IsClient || !hosting))
                {
                    clientRecoveryDirty = true;
                    SetRecoveryError("Cannot save client state: " + write.Error.Message);
                }
                else LogBoth("Retired client journal write failed: " + write.Path + ": " + write.Error.Message);
                return false;
            }
            failedClientRecoveryWrites.Remove(write.Path);
            clientRecoveryWrites++;
            // A null journal means these bytes came from a retry, so there is no matching
            // in-memory journal and the journal must be reloaded.
            if (journal == null && write.Path == clientRecoveryPath) clientRecoveryReloadRequired = true;
            // The error text is cleared when the current path succeeds, or when no failed path
            // remains.
            if (write.Path == clientRecoveryPath || failedClientRecoveryWrites.Count == 0) recoveryError = "";
            // The written journal becomes the available one only if it still belongs to this
            // participant, epoch and host. A write that finishes after a session change is stored
            // on disk but not adopted.
            if (journal != null && write.Path == clientRecoveryPath && journal.identity == participantId
                && journal.epoch == sessionEpoch && journal.host == ParticipantForSlot(0))
            {
                // A currency change compared with the previous available journal increments
                // walletPersistAfterLocalChange.
                if (availableClientJournal == null || availableClientJournal.inventory.currency != journal.inventory.currency)
                    walletPersistAfterLocalChange++;
                lastClientJournalBytes = encoded;
                // An ended journal is durable but not offered for recovery.
                availableClientJournal = journal.ended ? null : journal;
                clientRecoveryReloadRequired = false;
                recoveryError = "";
                AcknowledgeDurablePickupGrants(journal);
            }
            return true;
        }
        /// <summary>
        /// Re-enqueues the stored bytes for this path and waits for them. The in-flight journal is
        /// set to null so that completion treats the write as a raw retry.
        /// </summary>
        private void RetryFailedClientRecoveryWrite(string path)
        {
            byte[] encoded;
            if (!failedClientRecoveryWrites.TryGetValue(path, out encoded)) return;
            writingClientJournal = null;
            writingClientJournalBytes = encoded;
            clientRecoveryWrite = recoveryFileWriter.Enqueue(path, 2, encoded);
            CompleteClientRecoveryWrite(true);
        }
        /// <summary>
        /// Settles any earlier write first; if that write is still running, returns Pending,
        /// because only one write may be in flight. Outside an active client session, returns
        /// RetryRequired when the current path still has a failed write, and NotRequired otherwise.
        /// </summary>
        private ClientRecoverySaveResult SaveClientRecovery(bool waitForWrite, bool allowDisconnected = false)
        {
            CompleteClientRecoveryWrite(waitForWrite);
            if (clientRecoveryWrite != null) return ClientRecoverySaveResult.Pending;
            if (!recoveryRuntimeEnabled || !IsClient || !sessionStarted)
                return (IsClient || !hosting) && clientRecoveryPath != null && failedClientRecoveryWrites.ContainsKey(clientRecoveryPath)
                    ? ClientRecoverySaveResult.RetryRequired : ClientRecoverySaveResult.NotRequired;
            // Returns Unavailable while state is in flux: a restore, a shop purchase or reward
            // advance in progress, pending local drops, an unloaded or unfollowed floor, no
            // player, vitals never received, or an unknown host. A blocked client may save only
            // when allowDisconnected is set, more than 2 seconds have passed since the last
            // receive, no restore or host resume is pending, and the slot is above 0.
            if (applyingRecovery || npcShopPurchasing != 0 || npcWinchesterRewardAdvancing
                || (ClientRecoveryBlocked && (!allowDisconnected || sinceLastRx <= 2f
                    || clientRecoveryRequired || clientHostResumeRequired || gunSoulWorldRecovering || mySlot <= 0))
                || pendingLocalDrops.Count > 0 || currentFloorDescriptor == null || !GameManager.HasInstance || !CanCreateEnemyDummies()
                || clientLoadingFloor != null || lastFollowedFloor != myFloor
                || GameManager.Instance.PrimaryPlayer == null || localVitals.sequence == 0 || ParticipantForSlot(0) == Guid.Empty)
                return ClientRecoverySaveResult.Unavailable;
            try
            {
                ClientRecoveryJournal journal = CaptureClientJournal();
                byte[] encoded = EncodeClientJournal(journal);
                // A byte-for-byte comparison with the last durable journal skips writing identical
                // content. Identical bytes are still written when the current path has a recorded
                // failure.
                bool same = lastClientJournalBytes != null && lastClientJournalBytes.Length == encoded.Length;
                if (same)
                    for (int i = 0; i < encoded.Length; i++)
                        if (encoded[i] != lastClientJournalBytes[i]) { same = false; break; }
                if (!same || failedClientRecoveryWrites.ContainsKey(clientRecoveryPath))
                {
                    writingClientJournal = journal;
                    writingClientJournalBytes = encoded;
                    clientRecoveryWrite = recoveryFileWriter.Enqueue(clientRecoveryPath, 2, encoded);
                    clientRecoveryDirty = false;
                    // Resets the periodic save countdown to 3 seconds after any successful
                    // capture.
                    clientRecoveryTimer = 3f;
                    // Durable if the write finished, Pending if it is still running without
                    // waiting, and RetryRequired if it finished with an error.
                    return CompleteClientRecoveryWrite(waitForWrite) ? ClientRecoverySaveResult.Durable : clientRecoveryWrite != null ? ClientRecoverySaveResult.Pending : ClientRecoverySaveResult.RetryRequired;
                }
                // The bytes already on disk match, so the journal is adopted and pickup grants are
                // acknowledged without a write.
                availableClientJournal = journal.ended ? null : journal;
                AcknowledgeDurablePickupGrants(journal);
                clientRecoveryDirty = false;
                clientRecoveryTimer = 3f;
                recoveryError = "";
                return ClientRecoverySaveResult.Durable;
            }
            catch (Exception ex)
            {
                // If capture or encoding threw and invalid escrow drops were removed, the journal
                // is captured once more and always written, with no comparison.
                if (QuarantineInvalidEscrows())
                {
                    try
                    {
                        ClientRecoveryJournal journal = CaptureClientJournal();
                        byte[] encoded = EncodeClientJournal(journal);
                        writingClientJournal = journal;
                        writingClientJournalBytes = encoded;
                        clientRecoveryWrite = recoveryFileWriter.Enqueue(clientRecoveryPath, 2, encoded);
                        clientRecoveryDirty = false;
                        clientRecoveryTimer = 3f;
                        return CompleteClientRecoveryWrite(waitForWrite) ? ClientRecoverySaveResult.Durable : clientRecoveryWrite != null ? ClientRecoverySaveResult.Pending : ClientRecoverySaveResult.RetryRequired;
                    }
                    catch (Exception retryEx) { ex = retryEx; }
                }
                SetRecoveryError("Cannot save client state: " + ex.Message);
                return ClientRecoverySaveResult.Failed;
            }
        }
        /// <summary>
        /// Maps the saved character to its prefab path and returns the first flag with that path
        /// that is not an alternate costume and whose prerequisites are met. Returns null if none
        /// matches.
        /// </summary>
        private static FoyerCharacterSelectFlag RecoveredCharacterFlag(IList<FoyerCharacterSelectFlag> flags, RecoveryInventory inventory)
        {
            string path = CharacterSelectController.GetCharacterPathFromIdentity((PlayableCharacters)inventory.character);
            foreach (FoyerCharacterSelectFlag candidate in flags)
                if (candidate.CharacterPrefabPath == path && !candidate.IsAlternateCostume && candidate.PrerequisitesFulfilled()) return candidate;
            return null;
        }
        /// <summary>
        /// Runs only in the foyer (not the main menu), before a primary player exists, with a
        /// pending journal and no selection already started. Searches are throttled to once per
        /// 0.25 seconds of unscaled time for the same foyer and journal; a new foyer or journal
        /// allows an immediate search.
        /// </summary>
        private void SelectRecoveredCharacter()
        {
            if (pendingClientJournal == null || recoverySelectingCharacter || Foyer.DoMainMenu || Foyer.Instance == null
                || GameManager.Instance.PrimaryPlayer != null) return;
            float now = UnityEngine.Time.unscaledTime;
            if (recoveryFlagSearchFoyer == Foyer.Instance && ReferenceEquals(recoveryFlagSearchJournal, pendingClientJournal)
                && now < recoveryFlagSearchAt) return;
            recoveryFlagSearchFoyer = Foyer.Instance;
            recoveryFlagSearchJournal = pendingClientJournal;
            recoveryFlagSearchAt = now + .25f;
            PrepareCultistFoyerFlagForRecovery(pendingClientJournal.inventory.character);
            FoyerCharacterSelectFlag[] flags = UnityEngine.Object.FindObjectsOfType<FoyerCharacterSelectFlag>();
            // No flags means the foyer has not spawned them yet, so the search is retried later
            // without an error.
            if (flags.Length == 0) return;
            FoyerCharacterSelectFlag saved = RecoveredCharacterFlag(flags, pendingClientJournal.inventory);
            if (saved == null)
            {
                SetRecoveryError("Recovery: saved character " + (PlayableCharacters)pendingClientJournal.inventory.character
                    + " is not available in this installation.");
                return;
            }
            FoyerCharacterSelectFlag previous = Foyer.Instance.CurrentSelectedCharacterFlag;
            // Set before the coroutine starts so later ticks do not start a second selection.
            recoverySelectingCharacter = true;
            if (previous != null && previous != saved)
                LogBoth("Recovery: 强制回到断线前角色 " + (PlayableCharacters)pendingClientJournal.inventory.character);
            StartRecoveryCharacterSelection(saved);
        }

        /// <summary>
        /// Clears IsEevee and IsGunslinger while starting the foyer's selection coroutine with no
        /// delay, then puts them back. Unity runs a coroutine right away up to its first yield, so
        /// only that first part sees the cleared flags.
        /// </summary>
        private void StartRecoveryCharacterSelection(FoyerCharacterSelectFlag saved)
        {
            bool eevee = saved.IsEevee, gunslinger = saved.IsGunslinger;
            saved.IsEevee = saved.IsGunslinger = false;
            Foyer.Instance.StartCoroutine(Foyer.Instance.OnSelectedCharacter(0f, saved));
            saved.IsEevee = eevee; saved.IsGunslinger = gunslinger;
        }

        /// <summary>
        /// Clears the flag-search throttle, the gun soul recovery sequence and every inventory
        /// preparation state, so a later floor load prepares from scratch.
        /// </summary>
        private void ClearClientInventoryPreparation()
        {
            recoveryFlagSearchFoyer = null;
            recoveryFlagSearchJournal = null;
            recoveryFlagSearchAt = 0f;
            clientGunSoulRecoverySequence = 0;
            clientRecoveryInventoryPrepared = clientRecoveryArkFactoryReset = false;
            clientInventoryPreparation = null;
        }
        /// <summary>
        /// A preparation stays valid only if the same plugin instance, client session and player,
        /// with the same inventory and consumables objects, is still in place. The journal must be
        /// the same object as both the prepared and the pending journal, and wire session, run,
        /// participant, host, epoch, slot and floor must all be unchanged. The journal must also
        /// re-encode to exactly the bytes captured at preparation, which detects changes made to it
        /// since then.
        /// </summary>
        private bool ClientInventoryPreparationMatches(ClientInventoryPreparation prepared, ClientRecoveryJournal journal,
            PlayerController player)
        {
            if (prepared == null || Instance != this || !IsClient || !sessionStarted || player == null
                || !GameManager.HasInstance || !ReferenceEquals(GameManager.Instance.PrimaryPlayer, player)
                || !ReferenceEquals(prepared.player, player) || !ReferenceEquals(prepared.inventory, player.inventory)
                || !ReferenceEquals(prepared.consumables, player.carriedConsumables)
                || !ReferenceEquals(prepared.journal, journal) || !ReferenceEquals(pendingClientJournal, journal)
                || prepared.wire != wireSessionId || prepared.run != runId || prepared.participant != participantId
                || prepared.host != ParticipantForSlot(0) || prepared.epoch != sessionEpoch
                || prepared.slot != mySlot || prepared.floor != myFloor) return false;
            byte[] encoded = EncodeClientJournal(journal);
            if (encoded.Length != prepared.bytes.Length) return false;
            for (int i = 0; i < encoded.Length; i++) if (encoded[i] != prepared.bytes[i]) return false;
            return true;
        }
        /// <summary>
        /// Passes the completed-and-matching condition, with its message, to RequireRecovery.
        /// PrepareRecoveryForFloorLoad calls this inside a try block and turns any exception into a
        /// recovery error.
        /// </summary>
        private void RequireClientInventoryPreparation(ClientRecoveryJournal journal, PlayerController player)
        {
            RequireRecovery(clientRecoveryInventoryPrepared && clientInventoryPreparation != null
                && clientInventoryPreparation.completed && ClientInventoryPreparationMatches(clientInventoryPreparation, journal, player),
                "Prepared recovery inventory no longer belongs to this player, floor or snapshot.");
        }
        /// <summary>
        /// Runs before a native floor transition. It returns true when there is nothing to prepare,
        /// and false to report that preparation is not done. A journal saved on an earlier floor
        /// has its inventory applied to the current player ahead of the transition. Once
        /// preparation exists, later calls only verify it.
        /// </summary>
        private bool PrepareRecoveryForFloorLoad()
        {
            if (!recoveryRuntimeEnabled || !clientRecoveryRequired || clientRecoveryApplied) return true;
            TryMatchCrossTransportClientJournal();
            ClientRecoveryJournal journal = pendingClientJournal;
            if (clientRecoveryInventoryPrepared || clientInventoryPreparation != null)
            {
                try { RequireClientInventoryPreparation(journal, GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null); return true; }
                catch (Exception ex) { SetRecoveryError("Client pre-load restore failed: " + ex.Message); return false; }
            }
            // A journal for another epoch, participant, slot or host, or one saved on a floor the
            // host has not reached, makes this return false.
            if (journal == null || journal.epoch != sessionEpoch || journal.identity != participantId
                || journal.slot != mySlot || journal.host != ParticipantForSlot(0) || journal.floor > myFloor) return false;
            PrepareNpcOxRecovery(journal);
            // A journal from this same floor is restored later by TickClientRecovery, not here.
            if (journal.floor == myFloor) return true;
            PlayerController preparedPlayer = GameManager.Instance.PrimaryPlayer;
            // Waits until native input is ready, so inventory is not applied to a player still
            // under game-side locks.
            if (preparedPlayer == null || !NativePlayerInputReady(preparedPlayer)) return false;
            try
            {
                ValidateClientRecoveryAssets(journal);
                // The snapshot is built before the inventory is applied, so the match check
                // afterwards compares against the references and bytes from before the restore.
                ClientInventoryPreparation prepared = new ClientInventoryPreparation
                {
                    player = preparedPlayer, inventory = preparedPlayer.inventory, consumables = preparedPlayer.carriedConsumables, journal = journal,
                    wire = wireSessionId, run = runId, participant = participantId, host = ParticipantForSlot(0),
                    epoch = sessionEpoch, slot = mySlot, floor = myFloor, bytes = EncodeClientJournal(journal)
                };
                ApplyRecoveryInventory(preparedPlayer, journal.inventory, journal.gunSoul);
                RestoreCrestRecovery(journal.crest, preparedPlayer);
                if (journal.shop != null) RestoreNpcShopPersonal(preparedPlayer, journal.shop.personal);
                // The ark reset runs only when no host resume is pending, the floor descriptor
                // requests one, bit 1 of the vitals flags is clear and the player is alive. A
                // value of 1 is recorded as a factory reset.
                if (!clientHostResumeRequired && currentFloorDescriptor.arkReset != 0
                    && (journal.vitals.flags & 1) == 0 && preparedPlayer.healthHaver.IsAlive)
                {
                    ResetArkPlayer(preparedPlayer, currentFloorDescriptor.arkReset);
                    clientRecoveryArkFactoryReset = currentFloorDescriptor.arkReset == 1;
                }
                clientInventoryPreparation = prepared;
                RequireRecovery(ClientInventoryPreparationMatches(prepared, journal, preparedPlayer),
                    "Recovery preparation changed during native inventory restoration.");
                prepared.completed = true;
                clientRecoveryInventoryPrepared = true;
                LogBoth("Client recovery inventory prepared before native floor transition: " + journal.floor + " -> " + myFloor);
                return true;
            }
            catch (Exception ex) { RetainMountedCrestBindings(preparedPlayer); SetRecoveryError("Client pre-load restore failed: " + ex.Message); return false; }
        }
        private void TickClientRecovery(float dt)
        {
            TickRecoveryReceive();
            TickPendingRecoveryHandshake();
            TickRecoveryFloor();
            CompleteClientRecoveryWrite(false);
            TryLoadBufferedHostCheckpoint();
            TryLoadBufferedClientJournal();
            // While a journal restore or completion is active, only receiving and loading run this
            // tick.
            if (clientJournalRestoreActive || clientRecoveryCompletionActive) return;
            TickNpcHostJournal(dt);
            if (!recoveryRuntimeEnabled) return;
            // Outside a client session, protection follows only the local checkpoint block.
            if (!IsClient || !sessionStarted)
            {
                if (CheckpointLocalBlocked) ProtectForRecovery();
                else ReleaseRecoveryProtection();
                return;
            }
            if (ClientRecoveryBlocked || CheckpointLocalBlocked) ProtectForRecovery();
            else ReleaseRecoveryProtection();
            // A pending host resume stops all client restore and persistence work for this tick.
            if (clientHostResumeRequired) return;
            TickNpcGunslingGroundRecovery();
            if (GunSoulWorldRecoveryReady) TickGunSoulRecoveryWorld();
            if (clientRecoveryRequired)
            {
                // Waits silently until a floor descriptor exists and a slot is assigned.
                if (currentFloorDescriptor == null || mySlot == 0) return;
                TryMatchCrossTransportClientJournal();
                if (pendingClientJournal == null || pendingClientJournal.epoch != sessionEpoch || pendingClientJournal.identity != participantId
                    || pendingClientJournal.slot != mySlot)
                {
                    SetRecoveryError("This run requires a matching client recovery file.");
                    return;
                }
                SelectRecoveredCharacter();
                Guid expectedHost = ParticipantForSlot(0);
                // An unknown host slot means the roster is not complete yet, so it waits without
                // an error.
                if (expectedHost == Guid.Empty) return;
                if (pendingClientJournal.host != expectedHost)
                {
                    SetRecoveryError("The recovery file belongs to a different host."); return;
                }
                if (pendingClientJournal.floor > myFloor) { SetRecoveryError("The host has not reached the saved recovery floor."); return; }
                // The floor counts as ready only when no client load is running, the followed
                // floor equals the current floor and the native floor reports ready.
                bool floorReady = clientLoadingFloor == null && lastFollowedFloor == myFloor && NativeFloorReady(currentFloorDescriptor);
                uint? topologyCut = GunSoulWorldRecoveryTopologyCut;
                // The second argument is true only when a topology cut exists and the applied
                // drill room sequence has reached it.
                TickGunSoulWorldRecovery(floorReady, topologyCut.HasValue
                    && drillRoomAppliedSequence >= topologyCut.Value);
                bool ready = floorReady && GunSoulWorldRecoveryReady
                    && NpcGunslingRecoveryReady(pendingClientJournal) && NpcShopRecoveryReady(pendingClientJournal)
                    && NpcWinchesterRecoveryReady(pendingClientJournal);
                // clientRecoveryApplied makes the restore run once; on an exception it stays
                // false, so the restore is tried again on a later tick.
                if (!clientRecoveryApplied && ready)
                {
                    try
                    {
                        RestoreClientJournal(pendingClientJournal);
                        RequireRecovery(ClientJournalRestoreCommitted(pendingClientJournal),
                            "Client recovery completion no longer belongs to this owner.");
                        ResetRatMazeRecoveryBaseline();
                        clientRecoveryApplied = true;
                        clientRecoveryRestores++;
                        recoveryHandshakeTimer = 0f;
                        TickGunSoulRecoveryWorld();
                    }
                    catch (Exception ex) { SetRecoveryError("Client restore failed: " + ex.Message); return; }
                }
                // The remaining steps wait for this slot's coop life entry to carry this
                // participant's identity.
                if (!clientRecoveryApplied || !ready || !coopLives.TryGetValue(mySlot, out CoopLife ownLife)
                    || ownLife.identity != participantId) return;
                // The commit is checked again on every tick; if it no longer holds, the applied
                // flag is cleared so the restore runs again.
                if (!ClientJournalRestoreCommitted(pendingClientJournal))
                {
                    clientRecoveryApplied = false;
                    SetRecoveryError("Client recovery receipt no longer belongs to this owner.");
                    return;
                }

                GunSoulRecovery gunSoul = pendingClientJournal.gunSoul;
                uint gunSoulRevivalSequence = 0; Vector3 gunSoulRevivalPosition = Vector3.zero;
                GunSoulResetWire.Frame localWorldPortal = null;
                // Picks two results. The local portal is the newest result after the online start
                // sequence whose member mask includes this slot (slot 2 tests bit 4), and only
                // when the journal's floor is the current floor with a world sequence set. The
                // revival is the newest result for this participant with the same death count and
                // newer than the journal's personal gun soul sequence.
                foreach (GunSoulResetWire.Frame result in gunSoulRecoveryResults)
                {
                    if (pendingClientJournal.floor == myFloor && pendingClientJournal.gunSoulWorldSequence.HasValue
                        && result.sequence > gunSoulWorldOnlineStartSequence && (result.members & (1 << mySlot)) != 0
                        && (localWorldPortal == null || result.sequence > localWorldPortal.sequence))
                        localWorldPortal = result;
                    if (result.participant == participantId && result.deaths == pendingClientJournal.vitals.deaths && (gunSoul == null || result.sequence > gunSoul.personalSequence) && result.sequence > gunSoulRevivalSequence)
                    {
                        gunSoulRevivalSequence = result.sequence;
                        // Cell coordinates are moved by 0.5 to the cell centre, with z set to
                        // -0.1.
                        gunSoulRevivalPosition = new Vector3(result.cellX + .5f, result.cellY + .5f, -0.1f);
                    }
                }
                if (!PrepareGunSoulRecoveryRevival(gunSoul, pendingClientJournal.vitals.deaths, pendingClientJournal.floor,
                    gunSoulRevivalSequence, gunSoulRevivalPosition, out clientGunSoulRecoverySequence)) return;
                if (localWorldPortal != null)
                {
                    // The player is moved only when the portal is not the same sequence as the
                    // revival just prepared; the player is then reinitialized, assigned to the
                    // room at that position and the camera is snapped to it.
                    if (localWorldPortal.sequence != clientGunSoulRecoverySequence)
                    {
                        PlayerController player = GameManager.Instance.PrimaryPlayer;
                        pendingTeleporterJournalPosition = null;
                        player.transform.position = new Vector3(localWorldPortal.cellX + .5f, localWorldPortal.cellY + .5f, -0.1f);
                        player.Reinitialize();
                        player.ForceChangeRoom(player.transform.position.GetAbsoluteRoom());
                        GameManager.Instance.MainCameraController.ForceToPlayerPosition(player);
                    }
                    // Recording the portal sequence means the same result no longer counts as
                    // newer on later ticks.
                    gunSoulWorldOnlineStartSequence = localWorldPortal.sequence;
                }
                if (!ApplyRatMazeBaseline()) return;
                // The recovery handshake is sent again every 0.3 seconds until the handshake
                // completes elsewhere.
                recoveryHandshakeTimer -= dt;
                if (recoveryHandshakeTimer <= 0f)
                {
                    recoveryHandshakeTimer = 0.3f;
                    SendClientRecoveryHandshake();
                }
                return;
            }
            // Once no restore is required, a pending journal from another epoch is dropped.
            if (pendingClientJournal != null && pendingClientJournal.epoch != sessionEpoch) pendingClientJournal = null;
            TickClientRecoveryPersistence(dt);
        }
        /// <summary>
        /// Every 3 seconds it marks the state dirty and starts a save without waiting. At 60 frames
        /// per second, that is about every 180 ticks.
        /// </summary>
        private void TickClientRecoveryPersistence(float dt)
        {
            clientRecoveryTimer -= dt;
            if (clientRecoveryTimer <= 0f) { clientRecoveryDirty = true; clientRecoveryTimer = 3f; SaveClientRecovery(false); }
        }
        /// <summary>
        /// Drains receives and settles the current write synchronously, captures the client journal
        /// if needed, retries every failed path and forces the income journal to persist. Returns
        /// true only when the client state is settled, the income state is settled and no income
        /// write is in flight.
        /// </summary>
        private bool FlushRecoveryWrites(bool captureClient = true, bool allowDisconnected = false)
        {
            TickRecoveryReceive(); CompleteClientRecoveryWrite(true);
            ClientRecoverySaveResult clientResult = ClientRecoverySaveResult.NotRequired;
            // A capture happens when state is dirty or a client session is active.
            if (captureClient && (clientRecoveryDirty || (IsClient && sessionStarted))) clientResult = SaveClientRecovery(true, allowDisconnected);
            // Failed paths are retried unless the capture itself failed. The keys are copied first
            // because each retry changes the dictionary.
            if (clientResult != ClientRecoverySaveResult.Failed && failedClientRecoveryWrites.Count > 0)
                foreach (string path in new List<string>(failedClientRecoveryWrites.Keys)) RetryFailedClientRecoveryWrite(path);
            // Setting incomePersistAt to 0 makes the next TickIncomePersist treat the save as due
            // now.
            if (incomePersistPending || failedIncomeJournalBytes != null) incomePersistAt = 0;
            TickIncomePersist(UnityEngine.Time.unscaledTime); WaitForIncomeRecoveryWrite();
            // A save still pending with no recorded attempts gets one more forced tick and wait.
            if (incomePersistPending && incomePersistAttempts == 0)
            {
                incomePersistAt = 0; TickIncomePersist(UnityEngine.Time.unscaledTime); WaitForIncomeRecoveryWrite();
            }
            // Unavailable, RetryRequired and NotRequired count as durable here; only Failed and
            // Pending do not.
            bool clientDurable = clientResult != ClientRecoverySaveResult.Failed && clientResult != ClientRecoverySaveResult.Pending;
            // A hosting non-client ignores a failed write on the client path.
            bool clientSettled = clientDurable && ((!IsClient && hosting) || clientRecoveryPath == null || !failedClientRecoveryWrites.ContainsKey(clientRecoveryPath));
            // A failed income journal from a different wallet branch does not block settlement.
            bool incomeSettled = (failedIncomeJournalBytes == null || failedIncomeJournalBranch != LocalWallet().BranchId)
                && !incomePersistPending;
            return clientSettled && incomeSettled && incomeRecoveryWrite == null;
        }
        /// <summary>
        /// Flushes with disconnected capture allowed, logs if anything stays unsettled, and stops
        /// the writer either way.
        /// </summary>
        private void ShutdownRecoveryWriter()
        {
            if (!FlushRecoveryWrites(true, true)) LogBoth("Recovery shutdown flush incomplete; see recovery write errors.");
            recoveryFileWriter.Stop();
        }
        /// <summary>
        /// Takes the stored handshake packet once; clearing it before the match check means a
        /// packet that does not match is discarded, not retried.
        /// </summary>
        private void TickPendingRecoveryHandshake()
        {
            byte[] payload = pendingRecoveryHandshakePacket;
            if (payload == null) return;
            pendingRecoveryHandshakePacket = null;
            if (!ClientRecoveryHandshakeMatches(payload, pendingRecoveryHandshakePeer)) return;
            CompleteClientRecoveryHandshake(payload, pendingRecoveryHandshakePeer);
            // After the handshake completes, the doctor presentation is republished only if
            // neither a restore nor a host resume is still required.
            if (!clientRecoveryRequired && !clientHostResumeRequired) RepublishLocalDoctorPresentation();
        }
    }
}
