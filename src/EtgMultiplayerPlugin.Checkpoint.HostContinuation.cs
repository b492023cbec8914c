/*
 * Saves, resumes and hands out host-side run checkpoints, and applies the host's checkpoint on a
 * rejoining client. On the host, InitializeHostCheckpoint and TryLoadBufferedHostCheckpoint read
 * the per-save-slot recovery file, and AssembleHostCheckpoint captures one from a floor barrier.
 * BeginHostContinuation rebuilds the session from that file, and TickHostContinuation then drives,
 * frame by frame, character selection, the native player restore, the floor load and a final
 * layout check before gameplay is unlocked. TickHostRestoreTransfers streams the encoded
 * checkpoint to returning peers, and on the client HandleHostRestoreChunk reassembles and
 * validates it before PrepareHostContinuationForFloorLoad applies it. While
 * checkpointGenerationContext is set, Harmony prefixes answer GameStatsManager flag and stat
 * queries from the captured context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer {
  public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
    /// <summary>
    /// Input-override key shared by FailCheckpointNativeRestore, which sets it, and
    /// ReleaseCheckpointRecoveryProtection, which clears it; both must use the same value or the
    /// lock never lifts.
    /// </summary>
    private const string RecoveryInput = "etgm-reconnect";
    private string recoveryDirectory;
    private bool recoverySavedPreventDamage;
    private Guid runBranchId;
    private uint vitalsRevision = 0;
    private readonly Dictionary<int, PlayerRunStats> runStats = new Dictionary<int, PlayerRunStats>();
    private readonly HashSet<PlayerController> godModePlayers = new HashSet<PlayerController>();
    private readonly Dictionary<Guid, PlayerRunStats> participantHistory = new Dictionary<Guid, PlayerRunStats>();
    /// <summary>
    /// Raw checkpoint bytes read at startup and held until pickupWireMap exists, because
    /// TryLoadBufferedHostCheckpoint returns early without it and leaves this buffer for a later
    /// call.
    /// </summary>
    private byte[] bufferedHostCheckpoint;
    private string hostCheckpointError = "";
    private string hostCheckpointPath;
    private HostCheckpoint availableHostCheckpoint;
    private HostCheckpoint pendingHostCheckpoint;
    /// <summary>
    /// While non-null, CheckpointGenerationFlagPrefix and CheckpointGenerationStatPrefix replace
    /// GameStatsManager answers with this captured context; ApplyCheckpointNativeContext sets it,
    /// and host completion in TickHostContinuation clears it.
    /// </summary>
    private CheckpointNativeContext checkpointGenerationContext;
    private CheckpointReceiver clientHostReceiver;
    private Guid clientHostTransfer;
    private bool hostContinuationPrepared;
    private bool hostSelectingCharacter;
    private bool clientHostResumePrepared;
    /// <summary>
    /// Unscaled-time deadline for showing the checkpoint notice; SetHostCheckpointError extends it
    /// 8 seconds and a successful continuation 5 seconds.
    /// </summary>
    private float hostCheckpointNoticeUntil;
    private long hostContinuationRestores;
    private long clientHostResumeRestores;
    private CheckpointNativeRestore hostCheckpointNativeRestore;
    private CheckpointNativeRestore clientCheckpointNativeRestore;
    private CompatPickupWireMap pickupWireMap;
    private uint coopLifeRevision;
    private string linkError = "";
    private bool listenFailed;
    private float startLoadTimer = -1f;

    /// <summary>
    /// Always marks the restore as failed in finally, which makes TickHostContinuation and
    /// PrepareHostContinuationForFloorLoad stop retrying for that player. The returned text is the
    /// original error, with any error from applying protection appended after it.
    /// </summary>
    private string FailCheckpointNativeRestore(CheckpointNativeRestore restore, Exception error) {
      string message = error.Message;
      try {
        if (restore != null && restore.player != null) RetainMountedCrestBindings(restore.player);
        // Passes !floorLoadStarted, matching the true used before InvokeNativeFloorDestination and
        // the false used after it. Input is locked and damage disabled, with a re-check between
        // each step, so a restore that stops matching throws into the catch and is not
        // half-applied.
        if (restore != null && CheckpointNativeRestoreMatches(restore, !restore.floorLoadStarted)) {
          RequireCheckpointNativeRestore(restore, !restore.floorLoadStarted);
          restore.player.SetInputOverride(RecoveryInput);
          RequireCheckpointNativeRestore(restore, !restore.floorLoadStarted);
          restore.health.PreventAllDamage = true;
        }
      } catch (Exception protectionError) {
        message = message + "; recovery protection: " + protectionError.Message;
      } finally {
        if (restore != null) restore.failed = true;
      }
      return message;
    }
    /// <summary>
    /// Undoes the failure lock only for the player recorded in recoveryProtectedPlayer. Damage
    /// stays disabled if it was already disabled before recovery, or if the local player is downed
    /// and coop-protected; debug god mode can also keep it and records the player in
    /// godModePlayers.
    /// </summary>
    private void ReleaseCheckpointRecoveryProtection(CheckpointNativeRestore restore) {
      RequireCheckpointNativeRestore(restore, false);
      PlayerController player = restore.player;
      RequireRecovery(object.ReferenceEquals(recoveryProtectedPlayer, player), "Checkpoint recovery protection owner changed.");
      bool protect = recoverySavedPreventDamage || localDowned && coopProtectedPlayer == player;
      if (!protect && DebugModeEnabled && DebugGodModeSelected) { protect = true; godModePlayers.Add(player); }
      player.ClearInputOverride(RecoveryInput);
      RequireCheckpointNativeRestore(restore, false);
      restore.health.PreventAllDamage = protect;
      RequireCheckpointNativeRestore(restore, false);
      recoveryProtectedPlayer = null;
    }
    /// <summary>
    /// True on the host during a continuation until every participant created with
    /// hostResumeRequired by BeginHostContinuation has cleared that flag.
    /// </summary>
    private bool HostResumeRosterPending {
      get {
        if (IsClient || continuingHostCheckpoint == null) return false;
        foreach (Peer p in participants.Values) if (p.hostResumeRequired) return true;
        return false;
      }
    }
    /// <summary>
    /// Adds a postfix to GameStatsManager.Load and prefixes to GetFlag(GungeonFlags) and
    /// GetPlayerStatValue(TrackedStats), so floor generation during a restore sees the checkpoint's
    /// flags and stats.
    /// </summary>
    private void InstallHostCheckpointHooks(Harmony harmony) {
      MethodInfo saveLoaded = AccessTools.Method(typeof(GameStatsManager), "Load");
      MethodInfo saveRestore = typeof(EtgMultiplayerPlugin).GetMethod("RecoverySaveSlotLoadedPostfix");
      harmony.Patch(saveLoaded, null, new HarmonyMethod(saveRestore));
      MethodInfo flagMethod = AccessTools.Method(typeof(GameStatsManager), "GetFlag", new Type[] { typeof(GungeonFlags) });
      MethodInfo flagPrefix = typeof(EtgMultiplayerPlugin).GetMethod("CheckpointGenerationFlagPrefix");
      harmony.Patch(flagMethod, new HarmonyMethod(flagPrefix));
      MethodInfo statMethod = AccessTools.Method(typeof(GameStatsManager), "GetPlayerStatValue", new Type[] { typeof(TrackedStats) });
      MethodInfo statPrefix = typeof(EtgMultiplayerPlugin).GetMethod("CheckpointGenerationStatPrefix");
      harmony.Patch(statMethod, new HarmonyMethod(statPrefix));
      LogBoth("Coherent floor checkpoint and host continuation hooks installed.");
    }
    /// <summary>
    /// Harmony prefix: returning false skips the original GetFlag and reports whether the flag is
    /// in the captured set. The original runs when there is no plugin instance or no active
    /// context.
    /// </summary>
    public static bool CheckpointGenerationFlagPrefix(GungeonFlags __0, ref bool __result) {
      EtgMultiplayerPlugin p = Instance;
      if (p == null || p.checkpointGenerationContext == null) return true;
      __result = p.checkpointGenerationContext.flags.Contains(__0);
      return false;
    }
    /// <summary>
    /// Same pattern as the flag prefix, but the tracked stat value is read from the captured
    /// generation stats.
    /// </summary>
    public static bool CheckpointGenerationStatPrefix(TrackedStats __0, ref float __result) {
      EtgMultiplayerPlugin p = Instance;
      if (p == null || p.checkpointGenerationContext == null) return true;
      __result =
          p.checkpointGenerationContext.generationStats.GetStatValue(__0);
      return false;
    }
    /// <summary>
    /// The path is keyed by "host" and the current save slot. A readable file is decoded. A file
    /// that exists but returns null is reported as damaged. If there is no slot file but a legacy
    /// per-participant file exists, that is reported and the file is never migrated.
    /// </summary>
    private void InitializeHostCheckpoint() {
      hostCheckpointPath = RecoverySlotPath("host", SaveManager.CurrentSaveSlot);
      bufferedHostCheckpoint = null;
      try {
        bufferedHostCheckpoint = ReadRecoveryFile(hostCheckpointPath, 1);
        if (bufferedHostCheckpoint != null) TryLoadBufferedHostCheckpoint();
        else if (File.Exists(hostCheckpointPath)) SetHostCheckpointError("Host checkpoint is damaged or incompatible.");
        else if (File.Exists(Path.Combine(recoveryDirectory, "host-" + participantId.ToString("N") + ".bin"))) SetHostCheckpointError(MenuText("Legacy host continuation file has no save slot info and cannot be migrated automatically.", "旧主机续局记录没有存档槽信息，无法判定归属，不会自动迁移。"));
      } catch (Exception e) { SetHostCheckpointError("Cannot read host checkpoint: " + e.Message); }
    }
    /// <summary>
    /// The buffer is cleared before decoding, so a bad file is reported once and not decoded again.
    /// A checkpoint owned by another host or with layout 0 counts as damaged, while an ended one is
    /// dropped without an error.
    /// </summary>
    private void TryLoadBufferedHostCheckpoint() {
      if (bufferedHostCheckpoint == null || pickupWireMap == null) return;
      byte[] raw = bufferedHostCheckpoint; bufferedHostCheckpoint = null;
      try {
        HostCheckpoint c = DecodeHostCheckpoint(raw);
        if (c == null || c.host != participantId || c.layout == 0) SetHostCheckpointError("Host checkpoint is damaged or incompatible.");
        else if (!c.ended) availableHostCheckpoint = c;
      } catch (Exception e) { SetHostCheckpointError("Cannot read host checkpoint: " + e.Message); }
    }
    /// <summary>
    /// Logs only when the message changes, so an error repeated every tick is written once, but
    /// each call restarts the 8-second notice window.
    /// </summary>
    private void SetHostCheckpointError(string message) {
      if (message != hostCheckpointError) LogBoth("Host checkpoint: " + message);
      hostCheckpointError = message;
      hostCheckpointNoticeUntil = Time.unscaledTime + 8f;
    }
    /// <summary>
    /// Combines the barrier's id, floor and per-slot players with the native context, NPC trades
    /// and the income ledger position. For each slot, cloned run stats take the character from the
    /// saved inventory, and the life counters take the identity from the barrier player.
    /// </summary>
    private HostCheckpoint AssembleHostCheckpoint(HostCheckpointBarrier barrier) {
      HostCheckpoint c = new HostCheckpoint { id = barrier.id, host = participantId, created = DateTime.UtcNow.Ticks, epoch = sessionEpoch,
        hostSeed = hostSeed, floor = barrier.floor, native = CaptureCheckpointNativeContext(), npcTransactions = CaptureHostNpcTrades() };
      c.incomeBranch = CurrentBranchId(); c.incomeCommit = incomeLedger.CommitSeq;
      c.incomeCumulative = incomeLedger.TotalCommitted;
      foreach (KeyValuePair<int, CheckpointPlayer> item in barrier.players) {
        c.players.Add(item.Key, item.Value);
        PlayerRunStats stats = CloneRunStats(GetRunStats(item.Key)); stats.character = item.Value.inventory.character; c.stats.Add(item.Key, stats);
        CoopLife life = GetCoopLife(item.Key); c.lives.Add(item.Key, new CoopLife { identity = item.Value.identity, deaths = life.deaths, revivedDeaths = life.revivedDeaths, reviveFloor = life.reviveFloor, downed = life.downed });
      }
      EncodeHostCheckpoint(c, null); return c;
    }
    private void EndHostCheckpoint() {
      // Works on a copy made by an encode/decode round trip, so availableHostCheckpoint is not
      // marked ended if the write fails. The file path uses the save slot recorded for slot 0, not
      // the current slot.
      if (!recoveryRuntimeEnabled || IsClient || availableHostCheckpoint == null) return;
      HostCheckpoint c = DecodeHostCheckpoint(EncodeHostCheckpoint(availableHostCheckpoint, null)); c.ended = true;
      try { WriteRecoveryFile(RecoverySlotPath("host", c.players[0].nativeSaveSlot), 1, EncodeHostCheckpoint(c, null)); availableHostCheckpoint = null; pendingHostCheckpoint = null; } catch (Exception e) { SetHostCheckpointError("Cannot close host checkpoint: " + e.Message); }
    }
    /// <summary>
    /// Throws through RequireRecovery if the floor destination or any player's inventory assets
    /// cannot be resolved.
    /// </summary>
    private static void ValidateHostCheckpointAssets(HostCheckpoint checkpoint) {
      RequireRecovery(FloorDestinationAvailable(checkpoint.floor, GameManager.Instance), "The checkpoint floor is unavailable.");
      foreach (CheckpointPlayer p in checkpoint.players.Values) ValidateRecoveryAssets(p.inventory);
    }
    /// <summary>
    /// Re-reads the file instead of trusting availableHostCheckpoint, then checks ownership, the
    /// save slot and the assets before any live state is touched. The rebased checkpoint is written
    /// back before the session is reset.
    /// </summary>
    private bool BeginHostContinuation() {
      if (!recoveryRuntimeEnabled || availableHostCheckpoint == null || listenFailed) return false;
      try {
        HostCheckpoint c = DecodeHostCheckpoint(ReadRecoveryFile(hostCheckpointPath, 1));
        RequireRecovery(c != null && !c.ended && c.host == participantId && c.layout != 0, "No valid unfinished host checkpoint.");
        RequireRecovery(c.players[0].nativeSaveSlot == SaveManager.CurrentSaveSlot, MenuText("This host continuation save belongs to a different save slot; switch back to its original slot.", "这份主机续局记录不属于当前存档槽，请在原槽继续。"));
        ValidateHostCheckpointAssets(c);
        // The new epoch must be later than the saved one under wraparound. For example, with saved
        // epoch 1000 and a tick count of 500, (int)(500-1000) is -500, so the epoch becomes 1001;
        // zero is never used.
        uint epoch = (uint)Environment.TickCount;
        if ((int)(epoch - c.epoch) <= 0) epoch = c.epoch + 1u;
        if (epoch == 0) epoch = 1;
        RebaseNpcCheckpoint(c, epoch); c.epoch = c.floor.epoch = epoch;
        WriteRecoveryFile(hostCheckpointPath, 1, EncodeHostCheckpoint(c, null));
        // Discards every peer, enemy, floor and client-continuation state from the previous
        // session before the checkpoint's state is adopted.
        ClearPeerState(); ClearEnemies(); ResetCombatSession(); ResetFloorDescriptors(); ReleaseClientCheckpoint(); ResetClientHostContinuation(); ClearManualPeer();
        sessionEpoch = epoch; hostSeed = c.hostSeed; EnsureHostDeathHooks(); hosting = sessionStarted = true; OnCultistSessionJoinedInFoyer();
        if (SteamHasLobby && SteamIsHostSide()) UseHybridHostTransport();
        // Holds the floor counter one below the checkpoint's generation; the checkpoint floor
        // itself is entered later from TickHostContinuation through InvokeNativeFloorDestination.
        hostFloorCounter = c.floor.generation - 1; myFloor = 0; startLoadTimer = followLoadTimer = -1f; pendingStartSeen = false;
        ResetHeartStorageSession();
        // Starts a new income branch, drawing again if the first Guid is empty, and carries
        // forward the committed sequence and total from the checkpoint.
        runBranchId = Guid.NewGuid(); if (runBranchId == Guid.Empty) runBranchId = Guid.NewGuid();
        AdoptIncomeContinuation(runBranchId, c.incomeCommit, c.incomeCumulative);
        RestoreHostNpcTrades(c);
        availableHostCheckpoint = continuingHostCheckpoint = c; pendingHostCheckpoint = null; hostContinuationPending = true; hostContinuationPrepared = hostSelectingCharacter = false;
        // Rebuilds per-slot state: stats are reactivated under their slot and mirrored into
        // participantHistory by participant id. Downed lives restart in phase 1. Vitals are
        // normalized through a 104-byte record, with equipText reassigned afterwards. Each
        // non-host slot gets a placeholder peer whose lastRx of 8 makes TickHostRestoreTransfers
        // skip it.
        foreach (KeyValuePair<int, CheckpointPlayer> item in c.players) {
          PlayerRunStats stats = CloneRunStats(c.stats[item.Key]);
          if (stats != null) { if (stats.participantId == Guid.Empty) stats.participantId = item.Value.identity; stats.slot = item.Key; stats.departed = false; stats.retired = false; if (stats.participantId != Guid.Empty) participantHistory[stats.participantId] = CloneRunStats(stats); }
          runStats[item.Key] = stats;
          CoopLife old = c.lives[item.Key]; coopLives[item.Key] = new CoopLife { identity = item.Value.identity, deaths = old.deaths, revivedDeaths = old.revivedDeaths, reviveFloor = old.reviveFloor, downed = old.downed, phase = old.downed ? (byte)1 : (byte)0 };
          byte[] raw = new byte[104]; WriteVitalsRecord(raw, 0, item.Key, item.Value.vitals, null); playerVitals[item.Key] = ReadVitalsRecord(raw, 0); playerVitals[item.Key].equipText = item.Value.vitals.equipText; RecordPersonalSlotEquipmentText(item.Key, item.Value.vitals.equipText);
          if (item.Key != 0) participants[item.Value.identity] = new Peer { participantId = item.Value.identity, assignedSlot = item.Key, lastRx = 8f, charIdentity = item.Value.inventory.character, hasIdentity = true, recoveryRequired = true, hostResumeRequired = true };
        }
        // Every replicated revision restarts at 1 under the new epoch.
        statsRevision = vitalsRevision = coopLifeRevision = 1; link = LinkState.Listening; linkError = ""; hostCheckpointError = "";
        LogBoth("Host continuation opened: epoch=" + epoch + " checkpoint=" + c.id + " destination=" + c.floor.scene + " players=" + c.players.Count);
        return true;
      } catch (Exception e) { SetHostCheckpointError("Cannot continue host run: " + e.Message); return false; }
    }
    /// <summary>
    /// Returns true once selection has been started, and false when not in the Foyer, when a player
    /// already exists, or when no usable flag is found. The matching flag must be the normal
    /// costume with its prerequisites met.
    /// </summary>
    private bool SelectCheckpointCharacter(byte character) {
      if (Foyer.DoMainMenu || Foyer.Instance == null || GameManager.Instance.PrimaryPlayer != null) return false;
      PrepareCultistFoyerFlagForRecovery(character);
      FoyerCharacterSelectFlag[] flags = UnityEngine.Object.FindObjectsOfType<FoyerCharacterSelectFlag>();
      if (flags.Length == 0) return false;
      string path = CharacterSelectController.GetCharacterPathFromIdentity((PlayableCharacters)character);
      FoyerCharacterSelectFlag target = null;
      foreach (FoyerCharacterSelectFlag flag in flags) if (flag.CharacterPrefabPath == path && !flag.IsAlternateCostume && flag.PrerequisitesFulfilled()) { target = flag; break; }
      if (target == null) {
        // A dead Gunslinger's Foyer flag is a Past gateway, not the host's
        // present-character button. Its first actor arrives with the native
        // checkpoint, so this synthetic Current flag is deliberately inert
        // until StartRecoveryCharacterSelection invokes GameManager.Start.
        if (character != (byte)PlayableCharacters.Gunslinger || IsClient || !hostContinuationPending || continuingHostCheckpoint == null || continuingHostCheckpoint.players[0].inventory.character != character) return false;
        // The holder is created inactive, so the synthetic flag's own behaviour never runs; it
        // borrows the first flag's position and is destroyed once selection has been started.
        GameObject go = new GameObject("CheckpointGunslingerSelection"); go.SetActive(false);
        target = go.AddComponent<FoyerCharacterSelectFlag>(); target.CharacterPrefabPath = path;
        go.transform.position = flags[0].transform.position;
        StartRecoveryCharacterSelection(target); UnityEngine.Object.Destroy(go);
        return true; }
      // If the player currently has another character selected, the checkpoint character replaces
      // it.
      FoyerCharacterSelectFlag current = Foyer.Instance.CurrentSelectedCharacterFlag;
      if (current != null && current != target) LogBoth("Host continuation: 强制回到检查点角色 " + (PlayableCharacters)character);
      StartRecoveryCharacterSelection(target);
      return true;
    }
    /// <summary>
    /// Installs the checkpoint's generation context, which turns on the Harmony prefixes. It then
    /// copies game mode, shortcut, injected flow, run data and shop state into the live game. The
    /// AgdInjectionRunCounts clone keeps the live RunData from sharing the checkpoint's array. Only
    /// the host applies the rainbow toggle.
    /// </summary>
    private void ApplyCheckpointNativeContext(CheckpointNativeContext context) {
      GameManager instance = GameManager.Instance;
      checkpointGenerationContext = context;
      instance.CurrentGameMode = (GameManager.GameMode)context.mode;
      instance.LastShortcutFloorLoaded = context.shortcut;
      instance.InjectedFlowPath = context.injectedFlow;
      instance.RunData = new RunData {
        SpawnAngryToadie = context.run.SpawnAngryToadie,
        AgdInjectionRunCounts =
            (int[])context.run.AgdInjectionRunCounts.Clone()
      };
      BaseShopController.LoadFromMidGameSave(context.shop);
      GameStatsManager.Instance.isTurboMode = context.turbo;
      if (!IsClient) GameStatsManager.Instance.rainbowRunToggled = context.rainbow;
    }
    /// <summary>
    /// Requires the active restore to target this exact saved player object. The restore applies
    /// inventory, crest, gun-soul look and sequence, NPC state, native stats and vitals, and
    /// re-checks the restore between stages so a change of player aborts the rest.
    /// </summary>
    private void RestoreCheckpointPlayer(CheckpointPlayer saved) {
      CheckpointNativeRestore restore = activeCheckpointNativeRestore;
      RequireCheckpointNativeRestore(restore, true);
      RequireRecovery(
          object.ReferenceEquals(saved, restore.saved),
          "Checkpoint player changed during restore.");
      PlayerController player = restore.player;
      ApplyRecoveryInventory(player, saved.inventory, saved.gunSoul);
      RestoreCrestRecovery(saved.crest, player);
      RestoreGunSoulRecoveryAppearance(player, saved.gunSoul);
      RestoreGunSoulPersonalSequence(
          saved.gunSoul == null ? 0u : saved.gunSoul.personalSequence);
      RequireCheckpointNativeRestore(restore, true);
      RestoreNpcCheckpoint(saved);
      RequireCheckpointNativeRestore(restore, true);
      RestoreCheckpointNativeStats(saved);
      RequireCheckpointNativeRestore(restore, true);
      // Vitals pass through the same 104-byte record used on the host, with equipText copied
      // separately. A player who is already dead is put into the local downed state rather than
      // left dead.
      byte[] raw = new byte[104];
      WriteVitalsRecord(raw, 0, saved.slot, saved.vitals, null);
      localVitals = ReadVitalsRecord(raw, 0);
      localVitals.equipText = saved.vitals.equipText;
      player.DeathsThisRun = saved.vitals.deaths;
      if (player.healthHaver.IsDead) ApplyLocalDowning(player, false);
      RequireCheckpointNativeRestore(restore, true);
    }
    /// <summary>
    /// Per-frame host state machine. Without a player it starts character selection once, latched
    /// by hostSelectingCharacter. A failed restore halts it for good. The first phase restores the
    /// player and starts the floor load; the second waits for the floor, verifies the receipt and
    /// layout hash, then unlocks play. The active restore is cleared in finally on every path.
    /// </summary>
    private void TickHostContinuation() {
      if (activeCheckpointNativeRestore != null || !sessionStarted || !hostContinuationPending || continuingHostCheckpoint == null || IsClient) return;
      HostCheckpoint c = continuingHostCheckpoint;
      if (!GameManager.HasInstance) return;
      GameManager gm = GameManager.Instance;
      if (gm.PrimaryPlayer == null) { if (!hostSelectingCharacter) hostSelectingCharacter = SelectCheckpointCharacter(c.players[0].inventory.character); return; }
      ProtectForRecovery();
      CheckpointNativeRestore failed;
      if (checkpointNativeRestores.TryGetValue(gm.PrimaryPlayer, out failed) && failed.failed)
        return;
      if (!hostContinuationPrepared) {
        if (gm.IsLoadingLevel || !NativePlayerInputReady(gm.PrimaryPlayer))
          return;
        CheckpointNativeRestore restore = null;
        try {
          restore = BeginCheckpointNativeRestore(c, 0); hostCheckpointNativeRestore = restore;
          RestoreCheckpointPlayer(c.players[0]);
          ApplyCheckpointNativeContext(c.native);
          RestoreNpcShopPersonal(gm.PrimaryPlayer, c.players[0].shop);
          RequireCheckpointNativeRestore(restore, true);
          gm.SetNextLevelIndex(c.floor.nextIndex);
          RequireCheckpointNativeRestore(restore, true);
          // Set before the floor load is invoked, so a failure from here on makes
          // FailCheckpointNativeRestore check the restore in its post-load state.
          restore.floorLoadStarted = true;
          InvokeNativeFloorDestination(c.floor);
          RequireCheckpointNativeRestore(restore, false);
          restore.completed = true;
          hostContinuationPrepared = true;
        } catch (Exception error) { SetHostCheckpointError("Host inventory restore failed: " + FailCheckpointNativeRestore(restore, error)); } finally { activeCheckpointNativeRestore = null; }
      } else {
        // Returns and tries again each tick until the native floor described by
        // currentFloorDescriptor is ready.
        if (!NativeFloorReady(currentFloorDescriptor)) return;
        if (hostCheckpointNativeRestore == null || !hostCheckpointNativeRestore.completed || !CheckpointNativeRestoreMatches(hostCheckpointNativeRestore, false)) {
          SetHostCheckpointError("Host checkpoint native restore receipt retired; gameplay remains locked."); return; }
        // A mismatch returns without releasing the protection, so the player stays locked and the
        // error is raised again every tick.
        if (CheckpointLayoutHash() != c.layout) { SetHostCheckpointError("Restored layout differs from the checkpoint; gameplay remains locked."); return; }
        CheckpointNativeRestore restore = hostCheckpointNativeRestore;
        activeCheckpointNativeRestore = restore;
        try {
          ReleaseCheckpointRecoveryProtection(restore);
          RequireCheckpointNativeRestore(restore, false);
          // Clearing the context hands flag and stat queries back to the real GameStatsManager
          // once the floor is generated.
          checkpointGenerationContext = null;
          hostContinuationPending = false; hostContinuationRestores++;
          checkpointNativeRestores.Remove(restore.player);
          hostCheckpointNativeRestore = null;
          hostCheckpointNoticeUntil = Time.unscaledTime + 5f;
          LogBoth("Host continuation restored original inventory, statistics and layout at floor " + hostFloorCounter);
        } catch (Exception error) { SetHostCheckpointError("Host completion remains blocked: " + FailCheckpointNativeRestore(restore, error)); } finally { activeCheckpointNativeRestore = null; }
      }
    }
    /// <summary>
    /// Streams the continuation checkpoint to each peer that still needs it, has been heard from
    /// recently (lastRx below 8) and has a process identity. The encoding, digest and compressed
    /// form are built once and cached on the checkpoint; compression falls back to the raw bytes
    /// when it returns null. Each peer gets its own sender, carrying the compressed form only if
    /// the peer supports deflate.
    /// </summary>
    private void TickHostRestoreTransfers() {
      if (IsClient || !hosting || continuingHostCheckpoint == null || currentFloorDescriptor == null) return;
      foreach (Peer p in peers.Values) {
        if (!p.hostResumeRequired || p.lastRx >= 8f || p.processIdentity == Guid.Empty) continue;
        if (p.hostResumeSender == null) { HostCheckpoint c = continuingHostCheckpoint; if (c.restoreRaw == null) { c.restoreRaw = EncodeHostCheckpoint(c, null); c.restoreDigest = CheckpointSender.PlaintextDigest(c.restoreRaw); } if (p.checkpointDeflate && c.restorePreferred == null) c.restorePreferred = CheckpointDeflate.TryCompress(c.restoreRaw, 1048576) ?? c.restoreRaw; p.hostResumeSender = new CheckpointSender(c.restoreRaw, p.checkpointDeflate ? c.restorePreferred : c.restoreRaw, c.restoreDigest); }
        SendCheckpointChunks(p.hostResumeSender, 7, (byte)p.assignedSlot, sessionEpoch, hostFloorCounter, continuingHostCheckpoint.id, participantId, p.processIdentity, p.handle);
      }
    }
    /// <summary>
    /// Client side: accepts chunks only while a host resume is required and the packet's epoch and
    /// floor match, until a checkpoint is accepted. It locks onto the first transfer id it sees and
    /// ignores chunks from any other transfer.
    /// </summary>
    private void HandleHostRestoreChunk(byte[] packet) {
      if (!clientHostResumeRequired || currentFloorDescriptor == null || BitConverter.ToUInt32(packet, 8) != sessionEpoch || BitConverter.ToInt32(packet, 12) != myFloor || clientHostCheckpoint != null) return;
      Guid transfer = ReadParticipantId(packet, 16); if (clientHostTransfer != Guid.Empty && clientHostTransfer != transfer) return; clientHostTransfer = transfer;
      if (!ReceiveCheckpointChunk(ref clientHostReceiver, packet)) return;
      byte[] raw = clientHostReceiver.bytes;
      HostCheckpoint c = DecodeHostCheckpoint(raw); CheckpointPlayer saved;
      // The assembled checkpoint must come from the slot 0 participant, be unfinished, and match
      // this epoch and every field of the current floor descriptor, including the rat solution on
      // that scene. It must also hold this slot for this participant with a non-zero layout.
      if (c == null || c.id != transfer || c.host != ParticipantForSlot(0) || c.ended || c.epoch != sessionEpoch || c.floor.generation != myFloor || c.floor.scene != currentFloorDescriptor.scene || c.floor.seed != currentFloorDescriptor.seed || c.floor.bossRushMode != currentFloorDescriptor.bossRushMode || c.floor.pastMode != currentFloorDescriptor.pastMode || c.floor.shortcutFloor != currentFloorDescriptor.shortcutFloor || c.floor.firstShortcutFloor != currentFloorDescriptor.firstShortcutFloor || c.floor.nextIndex != currentFloorDescriptor.nextIndex || (c.floor.scene == ResourcefulRatScene && !RatSolutionMatches(c.floor.ratSolution, currentFloorDescriptor.ratSolution)) || !c.players.TryGetValue(mySlot, out saved) || saved.identity != participantId || c.layout == 0) { SetRecoveryError("The host checkpoint does not match this participant or floor."); return; }
      if (saved.nativeSaveSlot != SaveManager.CurrentSaveSlot) { SetRecoveryError(MenuText("The host's continuation save for your character belongs to save slot " + saved.nativeSaveSlot + "; switch back to that slot to rejoin.", "主机保存的本人续局记录属于存档槽 " + saved.nativeSaveSlot + "，请回原槽加入，不会自动换槽。")); return; }
      clientHostCheckpoint = c; clientHostReceiver = null; LogBoth("Received authoritative host checkpoint: slot=" + mySlot + " bytes=" + raw.Length);
    }
    /// <summary>
    /// Returns true when the floor load may proceed. That is immediate when no host resume is
    /// needed, and after a resume only while its completed restore still matches. It returns false
    /// while a restore is active, while the checkpoint has not arrived, after a failed restore, or
    /// while the player is not input-ready.
    /// </summary>
    private bool PrepareHostContinuationForFloorLoad(bool nativeLoadFollows) {
      if (activeCheckpointNativeRestore != null)
        return false;
      if (!clientHostResumeRequired)
        return true;
      if (clientHostResumePrepared)
        return clientCheckpointNativeRestore != null &&
            clientCheckpointNativeRestore.completed &&
            CheckpointNativeRestoreMatches(
                clientCheckpointNativeRestore, false);
      if (clientHostCheckpoint == null)
        return false;
      PlayerController player = GameManager.Instance.PrimaryPlayer;
      CheckpointNativeRestore failed;
      if (player != null && checkpointNativeRestores.TryGetValue(player, out failed) && failed.failed) return false;
      if (player == null || !NativePlayerInputReady(player))
        return false;
      CheckpointNativeRestore restore = null;
      try {
        restore = BeginCheckpointNativeRestore(clientHostCheckpoint, mySlot);
        clientCheckpointNativeRestore = restore;
        RestoreCheckpointPlayer(clientHostCheckpoint.players[mySlot]);
        ApplyCheckpointNativeContext(clientHostCheckpoint.native);
        RestoreNpcShopPersonal(
            player, clientHostCheckpoint.players[mySlot].shop);
        // pastMode is a bit field: bit 0 sets the coop Past and bit 1 the Gunslinger Past, so a
        // value of 3 sets both.
        GameManager.IsCoopPast = (clientHostCheckpoint.floor.pastMode & 1) != 0;
        GameManager.IsGunslingerPast = (clientHostCheckpoint.floor.pastMode & 2) != 0;
        RequireCheckpointNativeRestore(restore, true);
        // A host can restart dynamic-Past continuation on the same floor that
        // this client had already descended.  The later authoritative floor
        // message may be a no-op, so this resume message owns the generation of
        // floor-entry effects: restore blanks and reload/prepare the current
        // weapon without invoking a native scene load.
        if (!nativeLoadFollows) {
          ApplyResumeFloorEntryEffects(player);
          if (clientHostCheckpoint.players[mySlot].shop != null)
            RestoreNpcShopCheckpointFloor();
        }
        RequireCheckpointNativeRestore(restore, true);
        // Floor-load preparation runs under the restore's checks, and the restore is marked
        // completed only after it succeeds.
        PrepareCoopFloorLoad(myFloor);
        RequireCheckpointNativeRestore(restore, true);
        restore.completed = true;
        clientHostResumePrepared = true;
        clientHostResumeRestores++;
        LogBoth(nativeLoadFollows
                    ? "Host checkpoint inventory prepared before native loading; later local journal discarded."
                    : "Host checkpoint inventory prepared on the floor this client already stands on; later local journal discarded.");
        return true;
      } catch (Exception error) {
        SetRecoveryError("Host checkpoint player restore failed: " + FailCheckpointNativeRestore(restore, error));
        return false;
      } finally {
        activeCheckpointNativeRestore = null;
      }
    }
    /// <summary>
    /// Applies the blank top-up and a weapon reload that a native floor entry would give, without
    /// loading a scene.
    /// </summary>
    private void ApplyResumeFloorEntryEffects(PlayerController player) {
      if (player == null || player.stats == null)
        return;
      GameManager gm = GameManager.Instance;
      // The minimum is the per-floor blank count (coop or single-player) plus the floored
      // extra-blanks stat. For example, a coop count of 1 plus a stat of 1.7 gives 2, so 0 blanks
      // rise to 2 while 5 stay at 5.
      int minimum = (gm != null && gm.CurrentGameType != GameManager.GameType.SINGLE_PLAYER
                         ? player.stats.NumBlanksPerFloorCoop
                         : player.stats.NumBlanksPerFloor) +
          Mathf.FloorToInt(player.stats.GetStatValue(PlayerStats.StatType.AdditionalBlanksPerFloor));
      int oldBlanks = player.Blanks;
      player.Blanks = Mathf.Max(player.Blanks, minimum);
      Gun gun = player.CurrentGun;
      int oldClip = gun == null ? -1 : gun.ClipShotsRemaining;
      if (gun != null)
        gun.ForceImmediateReload(false);
      LogBoth(
          "Resume floor entry effects without a native reload: blanks " +
          oldBlanks + "->" + player.Blanks + " minimum=" + minimum +
          " currentGun=" + (gun == null ? "none" : gun.PickupObjectId.ToString()) +
          " clip " + oldClip + "->" + (gun == null ? -1 : gun.ClipShotsRemaining));
    }
  }
}
