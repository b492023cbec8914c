/*
 * Gates the local player's NPC interactions during a multiplayer session and, on the host, keeps a
 * per-session journal file of NPC-related state. Harmony prefixes on shop, item-giver, crest-door,
 * muncher and cauldron methods ask CanUseLocalNpc whether the primary player may act. The
 * item-giver prefix also passes control to HandleNpcEquipmentGiver and turns its exceptions into
 * bounded log lines. PersistNpcContributionState marks the host journal dirty and bumps a
 * generation counter. PersistNpcHostJournal captures inventory, crest, contributions and trades,
 * then writes them only if identity and generation are unchanged and the result is a valid
 * successor of the existing file. TickNpcHostJournal retries while dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{


    /// <summary>
    /// Re-entrancy guard for PersistNpcHostJournal, set on entry and cleared in its finally. A
    /// nested call during capture or write returns false, and the dirty flag stays set so the tick
    /// retries it later.
    /// </summary>
    private bool npcHostJournalWriting;
    /// <summary>
    /// Reflected field handle on BasicInteractItemGiver. Installation throws if this or
    /// NpcGiverRoom is null, so the equipment-giver prefix is only patched when both resolve.
    /// </summary>
    private static readonly FieldInfo NpcGiverPicked;
    private static readonly FieldInfo NpcGiverRoom;
    /// <summary>
    /// Running count of reported interaction errors. It keeps incrementing, but only the first
    /// eight errors are logged.
    /// </summary>
    private int npcInteractionErrors;


    /// <summary>
    /// Patches five methods with the generic gate, then the equipment-giver and Old Man coop
    /// prefixes, then the feature-specific hook sets. A missing target throws
    /// MissingMemberException and stops installation at that point, after any earlier patches have
    /// already been applied.
    /// </summary>
    private void InstallNpcInteractionHooks(Harmony harmony)
    {
        // These two arrays are index-matched: methodTypes[i] is patched at methodNames[i], so a
        // new entry must go into both arrays at the same position.
        Type[] methodTypes = { typeof(ShopItemController), typeof(BasicInteractItemGiver), typeof(CrestDoorController), typeof(GunberMuncherController), typeof(WitchCauldronController) };
        string[] methodNames = { "Interact", "Interact", "Interact", "TossPlayerEquippedGun", "TossPlayerEquippedGun" };
        for (int i = 0; i < methodTypes.Length; i++)
        {
            // The lookup requires exactly one PlayerController parameter, so overloads with any
            // other signature are not matched.
            MethodInfo method = AccessTools.Method(methodTypes[i], methodNames[i], new Type[] { typeof(PlayerController) });
            if (method == null) throw new MissingMemberException(methodTypes[i].Name, methodNames[i]);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcInteractionPrefix"));
        }
        if (NpcGiverPicked == null || NpcGiverRoom == null) throw new MissingMemberException("BasicInteractItemGiver receipt fields");
        // BasicInteractItemGiver.Interact gets this prefix in addition to the generic gate added
        // in the loop above.
        harmony.Patch(AccessTools.Method(typeof(BasicInteractItemGiver), "Interact"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcEquipmentGiverPrefix"));
        harmony.Patch(AccessTools.Method(typeof(HutongGames.PlayMaker.Actions.TestCoopMode), "OnEnter"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcOldManCoopPrefix"));
        InstallNpcTalkAdmissionHooks(harmony);
        InstallNpcResponseHooks(harmony);
        InstallNpcConversationLockHooks(harmony);
        InstallNpcModeServiceHooks(harmony);
        InstallNpcPersonalRewardHooks(harmony);
        InstallNpcBlocknerHooks(harmony);
        InstallNpcOxSourceHooks(harmony);
        InstallNpcGunslingTaskHooks(harmony);
        InstallNpcDoctorPresentationHooks(harmony);
        InstallNpcShopRecoveryHooks(harmony);
        InstallNpcWinchesterHooks(harmony);
        InstallNpcWinchesterChestRecoveryHooks(harmony);
    }
    /// <summary>
    /// Every condition must hold: the session has started, a dungeon is loaded and not loading, and
    /// the player is the primary player, alive and not a ghost. None of the downed, settlement,
    /// recovery or checkpoint blocks may be set. A second co-op player therefore never passes.
    /// </summary>
    private bool CanUseLocalNpc(PlayerController player)
    {
        return sessionStarted && GameManager.HasInstance && GameManager.Instance.Dungeon != null &&
            !GameManager.Instance.IsLoadingLevel && player != null && player == GameManager.Instance.PrimaryPlayer &&
            player.healthHaver != null && !player.healthHaver.IsDead && !player.IsGhost &&
            !localDowned && !settlementPending && !settlementFinalized && !ClientRecoveryBlocked && !CheckpointLocalBlocked;
    }
    /// <summary>
    /// Returning false makes Harmony skip the original method. Outside a session the original
    /// always runs. Inside one it runs only if CanUseLocalNpc accepts __0, the first argument.
    /// </summary>
    public static bool NpcInteractionPrefix(PlayerController __0)
    {
        EtgMultiplayerPlugin plugin = Instance;
        return plugin == null || !plugin.sessionStarted || plugin.CanUseLocalNpc(__0);
    }
    /// <summary>
    /// Intercepts only the "Check if Coop Mode" state of the "Main" FSM on the Old Man NPC, under
    /// either its plain or its clone name. Every other TestCoopMode runs unchanged. When
    /// intercepted, it fires isTrue, finishes the action and skips the original check.
    /// </summary>
    public static bool NpcOldManCoopPrefix(HutongGames.PlayMaker.Actions.TestCoopMode __instance)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted) return true;
        string action = __instance.Owner.name;
        if ((action != "NPC_Old_Man" && action != "NPC_Old_Man(Clone)") ||
            __instance.Fsm.Name != "Main" || __instance.State.Name != "Check if Coop Mode") return true;
        // The stock fast-travel gesture reaches this probe before any giver is
        // touched. Return the exact authored truth so the local first-use
        // cutscene drains its ordinary pickup and PlayMaker receipt queue.
        __instance.Fsm.Event(__instance.isTrue);
        __instance.Finish();
        return false;
    }
    /// <summary>
    /// Outside a session the original runs. A rejected player skips it. Otherwise
    /// HandleNpcEquipmentGiver's result decides whether the original runs, and any exception is
    /// logged and the original is skipped.
    /// </summary>
    public static bool NpcEquipmentGiverPrefix(BasicInteractItemGiver __instance, PlayerController __0)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted) return true;
        if (!plugin.CanUseLocalNpc(__0)) return false;
        try { return plugin.HandleNpcEquipmentGiver(__instance, __0); }
        catch (Exception e) { plugin.ReportNpcInteractionError(e); return false; }
    }
    private void ReportNpcInteractionError(Exception e)
    {
        // Post-increment means n counts the earlier errors, so calls with n from 0 to 7 are
        // logged. The inner try keeps a logging failure from escaping.
        int n = npcInteractionErrors++;
        // The whole-object sentinel is deliberately strict about child data. A
        // boss giver with a missing PlayMaker reference is therefore outside the
        // supported authored-NPC contract; this bounded local log makes that
        // diagnosis possible without crashing the source player's session.
        if (n < 8) { try { LogBoth("NPC interaction outcome requires review: " + e); } catch { } }
    }

    /// <summary>
    /// Unscaled time of the last rejection line. Together with the suppressed counter, it limits
    /// rejection logs to one per second.
    /// </summary>
    private float npcTalkDiagLastLogAt;
    private int npcTalkDiagSuppressed;

    /// <summary>
    /// ReferenceEquals catches a real null reference. A destroyed Unity object is not null by
    /// reference, but it converts to false through Unity's bool operator. Only live objects are
    /// asked for their state.
    /// </summary>
    private static string DescribeTalkDoerForLog(TalkDoerLite talk)
    {
        if (ReferenceEquals(talk, null)) return "null";
        if (!(talk)) return "destroyed";
        string name = talk.name ?? "unnamed";
        bool active = talk.gameObject != null && talk.gameObject.activeInHierarchy;
        return name + "(active=" + active + ",state=" + talk.State + ",locked=" + talk.HasPlayerLocked +
            ",interactable=" + talk.IsInteractable + ",forceNon=" + talk.ForceNonInteractable +
            ",prevent=" + talk.PreventInteraction + ",talking=" + (talk.TalkingPlayer != null) + ")";
    }

    /// <summary>
    /// Example: a rejection at 10.0 s logs. Rejections at 10.3 and 10.7 only raise the counter. One
    /// at 11.2 logs with "(+2 suppressed)" and resets the counter. Exceptions are swallowed so
    /// diagnostics never break the talk path.
    /// </summary>
    private void LogNpcTalkAdmissionRejection(TalkDoerLite npc, PlayerController player, string reason)
    {
        try
        {
            float now = Time.unscaledTime;
            if (now - npcTalkDiagLastLogAt < 1f) { npcTalkDiagSuppressed++; return; }
            int suppressed = npcTalkDiagSuppressed;
            npcTalkDiagSuppressed = 0;
            npcTalkDiagLastLogAt = now;
            TalkDoerLite partner = player != null ? player.TalkPartner : null;
            string tail = suppressed > 0 ? " (+" + suppressed + " suppressed)" : "";
            LogBoth("NPC talk rejected reason=" + reason +
                " target=" + DescribeTalkDoerForLog(npc) +
                " partner=" + DescribeTalkDoerForLog(partner) +
                " playerTalking=" + (player != null && player.IsTalking) +
                tail);
        }
        catch { }
    }

    /// <summary>
    /// Not rate-limited, unlike the rejection log.
    /// </summary>
    private void LogNpcTalkAdmissionRecovery(TalkDoerLite target, TalkDoerLite stalePartner, string reason)
    {
        try
        {
            LogBoth("NPC talk cleared stale partner reason=" + reason +
                " stale=" + DescribeTalkDoerForLog(stalePartner) +
                " target=" + DescribeTalkDoerForLog(target));
        }
        catch { }
    }

    /// <summary>
    /// A receipt stays valid only while the player can still use NPCs and it matches the same
    /// player, session epoch, floor and Dungeon instance. Clients compare against myFloor and the
    /// host against hostFloorCounter, so a receipt from before a floor change or reload is stale.
    /// </summary>
    private bool NpcReceiptCurrent(NpcGiverReceipt receipt, PlayerController player)
    {
        return CanUseLocalNpc(player) && receipt.player == player && receipt.epoch == sessionEpoch &&
            receipt.floor == (IsClient ? myFloor : hostFloorCounter) &&
            receipt.dungeon == GameManager.Instance.Dungeon;
    }
    /// <summary>
    /// Returns true when the ground pickup is spawned now. Returns false when no drop position
    /// resolves and the reward is deferred to the ledger, or was already pending.
    /// </summary>
    private bool RestoreNpcGunslingGround(NpcGunslingTask task, ClientJournalRestore restore)
    {
        TalkDoerLite talk = task.king == null ? null : task.king.GetComponent<TalkDoerLite>();
        Dungeonator.RoomHandler room = talk == null ? null : talk.GetAbsoluteParentRoom();
        Vector2 target;
        // First attempt: the authored ground position inside the king's room.
        if (!GroundDropPosition.TryResolve(room, task.groundPosition, true, out target))
        {
            // Fallback position: the restoring player's position in the player's current room.
            // With no player, the centre of the king's room; a base of (10,20) with dimensions
            // (8,6) gives (14,23).
            Vector2 recoveryPosition = task.groundPosition;
            Dungeonator.RoomHandler recoveryRoom = restore.player == null ? null : restore.player.CurrentRoom;
            if (restore.player != null)
                recoveryPosition = restore.player.transform.position;
            else if (room != null && room.area != null)
                recoveryPosition = new Vector2(room.area.basePosition.x + room.area.dimensions.x * .5f,
                    room.area.basePosition.y + room.area.dimensions.y * .5f);
            if (!GroundDropPosition.TryResolve(recoveryRoom != null ? recoveryRoom : room, recoveryPosition, true, out target))
            {
                // Only one deferral per task. A task already Pending returns false without adding
                // a second ledger entry.
                if (task.groundDeliveryState != DeferredRewardDeliveryState.Pending)
                {
                    task.groundDeliveryState = DeferredRewardDeliveryState.Pending;
                    if (npcGunslingLogDelegate == null)
                        npcGunslingLogDelegate = LogNpcGunslingDeferred;
                    // Returning null from the constructor context would make
                    // Enqueue resolve the current unrelated floor. Keep the
                    // journaled floor by providing a durable placement
                    // context even though the authored ground is not room-
                    // loaded yet.
                    NpcGunslingGroundContext placementContext = new NpcGunslingGroundContext { task = task, restore = restore };
                    DeferredRewardEntry queued = npcGunslingRewardLedger.Enqueue(restore.floor,
                        DeferredRewardSourceKind.GunslingGround, task.source, 0u,
                        0, null,
                        Time.unscaledTime + .35f, placementContext, npcGunslingLogDelegate);
                    // The retry time uses unscaled time, so it still advances while the game's
                    // time scale is zero.
                    queued.retryAt = Time.unscaledTime + .35f;
                }
                return false;
            }
        }
        // Overrides the spawn-attribution fields for the spawn. The finally restores them even if
        // SpawnItem or ApplyPickupState throws, so later spawns are not attributed to this player.
        PlayerController previousPlayer = npcPersonalSpawnPlayer;
        bool previousShared = spawningSharedPickup;
        npcPersonalSpawnPlayer = restore.player;
        spawningSharedPickup = true;
        DebrisObject spawned = null; bool applied = false;
        try
        {
            GameObject pickupPrefab = PickupObjectDatabase.GetById(task.groundState.pickupId).gameObject;
            spawned = LootEngine.SpawnItem(pickupPrefab, target, Vector2.zero, 0f, false, false, true);
            // While the restore is still in progress, the spawned object is recorded in
            // restore.created along with the other objects it created.
            if (!restore.completed) restore.created.Add(spawned.gameObject);
            task.ground = spawned.GetComponent<PickupObject>();
            ApplyPickupState(task.ground, task.groundState, false, false);
            task.groundDeliveryState = DeferredRewardDeliveryState.Spawned;
            // If a deferred ledger entry exists for this task, it is marked spawned so the ledger
            // no longer treats it as pending.
            DeferredRewardEntry queued = FindNpcGunslingPendingEntry(task);
            if (queued != null) npcGunslingRewardLedger.MarkSpawned(queued);
            applied = true;
            return true;
        }
        finally
        {
            npcPersonalSpawnPlayer = previousPlayer;
            spawningSharedPickup = previousShared;
            // Cleanup runs only when the restore had already completed and the spawn or apply
            // failed. It abandons the ground task, removes and destroys the partial pickup, and
            // clears the reference. During an unfinished restore the state is left as is.
            if (restore.completed && !applied)
            {
                AbandonNpcGunslingGround(task, "apply-failed");
                if (spawned != null)
                {
                    restore.player.additionalItems.Remove(task.ground);
                    UnityEngine.Object.Destroy(spawned.gameObject);
                }
                task.ground = null;
            }
        }
    }
    /// <summary>
    /// Rolls back each gunsling task in the restore snapshot. It abandons the ground reward,
    /// returns an installed king's FSM to "Idle" and drops the task from the active list.
    /// </summary>
    private void CleanupNpcGunslingRestore(ClientJournalRestore restore)
    {
        foreach (NpcGunslingTask task in restore.snapshot.gunslingTasks)
        {
            AbandonNpcGunslingGround(task, "rollback");
            if (task.king != null && task.kingInstalled) task.king.Fsm.SetState("Idle");
            npcGunslingTasks.Remove(task);
        }
    }
    /// <summary>
    /// Clients persist through their own recovery file. The host marks the journal dirty and bumps
    /// the generation before writing, so a persist already capturing with the older generation
    /// discards its result.
    /// </summary>
    private bool PersistNpcContributionState()
    {
        if (IsClient) return PersistClientRecovery();
        npcHostJournalDirty = true;
        npcHostJournalGeneration++;
        return PersistNpcHostJournal();
    }
    /// <summary>
    /// Checked before and after encoding. The caller must be the host, the ids must be non-empty
    /// and match the current participant, branch, epoch and floor, recovery must be configured, and
    /// the primary player must be free of every blocking state.
    /// </summary>
    private bool NpcHostJournalCurrent(PlayerController player, Guid host, Guid branch, uint epoch, int floor)
    {
        return !IsClient && sessionStarted && recoveryRuntimeEnabled && currentFloorDescriptor != null &&
            !string.IsNullOrEmpty(recoveryDirectory) && host != Guid.Empty && branch != Guid.Empty &&
            participantId == host && CurrentBranchId() == branch && sessionEpoch == epoch && hostFloorCounter == floor &&
            GameManager.HasInstance && GameManager.Instance.Dungeon != null && !GameManager.Instance.IsLoadingLevel &&
            player != null && player == GameManager.Instance.PrimaryPlayer && player.healthHaver != null &&
            !settlementPending && !settlementFinalized && !ClientRecoveryBlocked && !CheckpointLocalBlocked;
    }
    /// <summary>
    /// The file name uses both GUIDs as 32 hex digits without dashes and the epoch as 8 lowercase
    /// hex digits, so epoch 26 becomes "0000001a". There is one file per host, branch and epoch,
    /// rewritten as floors advance.
    /// </summary>
    private string NpcHostJournalPath(Guid host, Guid branch, uint epoch)
    {
        return Path.Combine(recoveryDirectory, "npc-host-" + host.ToString("N") + "-" + branch.ToString("N") + "-" + epoch.ToString("x8") + ".bin");
    }
    private bool PersistNpcHostJournal()
    {
        if (npcHostJournalWriting) return false;
        npcHostJournalWriting = true;
        try
        {
            // Identity is read once, so both checks and the file path use the same values even if
            // the fields change during capture.
            PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            Guid host = participantId, branch = CurrentBranchId(); uint epoch = sessionEpoch;
            int floor = hostFloorCounter;
            int generation = npcHostJournalGeneration;
            if (!NpcHostJournalCurrent(player, host, branch, epoch, floor)) return false;
            NpcHostJournal journal = new NpcHostJournal { host = host, branch = branch, epoch = epoch, floor = floor };
            journal.inventory = CaptureCrestRecoveryInventory(player, out journal.crest);
            journal.records = CaptureNpcContributions(journal.inventory);
            CaptureNpcHostTransactions(journal);
            byte[] payload = EncodeNpcHostJournal(journal);
            // If the floor or epoch moved, or a newer request bumped the generation during
            // capture, the write is abandoned. Dirty stays true, so the tick tries again.
            if (!NpcHostJournalCurrent(player, host, branch, epoch, floor)) return false;
            if (generation != npcHostJournalGeneration) return false;
            string path = NpcHostJournalPath(host, branch, epoch);
            byte[] old = ReadRecoveryFile(path, 4);
            if (File.Exists(path))
            {
                // An existing file that cannot be read makes RequireRecovery throw. The catch logs
                // it and returns false, leaving the file untouched.
                RequireRecovery(old != null, "Invalid existing NPC host journal; preserved.");
                // A floor snapshot can arrive concurrently with an authority
                // admission. Preserve the stronger realized identity rather
                // than letting two complete old/new payloads overwrite it.
                ValidateNpcHostSuccessor(DecodeNpcHostJournal(old), journal);
            }
            // Identical bytes skip the write, but the journal still counts as persisted and dirty
            // is cleared.
            if (!SameNpcHostPayload(old, payload)) WriteRecoveryFile(path, 4, payload);
            npcHostJournalDirty = false;
            return true;
        }
        catch (Exception e) { ReportNpcInteractionError(e); return false; }
        finally { npcHostJournalWriting = false; }
    }
    /// <summary>
    /// Null on either side counts as different, so a missing or unreadable old payload always leads
    /// to a write.
    /// </summary>
    private static bool SameNpcHostPayload(byte[] first, byte[] second)
    {
        if (first == null || second == null || first.Length != second.Length) return false;
        for (int i = 0; i < first.Length; i++) if (first[i] != second[i]) return false;
        return true;
    }
    /// <summary>
    /// Used on both encode and decode. Host and branch must be non-empty, epoch non-zero, and floor
    /// between 1 and TrapOwnerFamily. Every trade and contribution must carry the journal's epoch
    /// and a floor no later than the journal's.
    /// </summary>
    private static void ValidateNpcHostJournal(NpcHostJournal journal)
    {
        RequireRecovery(journal != null && journal.host != Guid.Empty && journal.branch != Guid.Empty && journal.epoch != 0 &&
            journal.floor > 0 && journal.floor <= TrapOwnerFamily, "Invalid NPC host journal identity.");
        foreach (NpcTrade transaction in NpcTradeCodec.DecodeOptional(journal.transactions))
            RequireRecovery(transaction.host == journal.host && transaction.branch == journal.branch &&
                transaction.epoch == journal.epoch && transaction.floor <= journal.floor, "Foreign NPC transaction authority.");
        ValidateNpcContributionInventory(journal.records, journal.host, journal.inventory);
        ValidateCrestRecovery(journal.crest, journal.inventory, journal.host, journal.epoch, journal.floor);
        foreach (NpcContribution item in journal.records)
            RequireRecovery(item.epoch == journal.epoch && item.floor <= journal.floor,
                "NPC host journal contains foreign floor or epoch evidence.");
    }
    /// <summary>
    /// The floor may stay the same or rise, never fall. Each committed crest offering must reappear
    /// committed, with the same requester, token, floor, door and the same owner token for every
    /// offering key.
    /// </summary>
    private static void ValidateNpcHostSuccessor(NpcHostJournal previous, NpcHostJournal next)
    {
        RequireRecovery(previous.host == next.host && previous.branch == next.branch && previous.epoch == next.epoch && previous.floor <= next.floor,
            "NPC host journal identity or floor regressed; preserved.");
        NpcTradeCodec.ValidateSuccessor(NpcTradeCodec.DecodeOptional(previous.transactions), NpcTradeCodec.DecodeOptional(next.transactions));
        if (previous.crest != null)
        {
            foreach (CrestOfferingFrame old in previous.crest.transactions)
            {
                if (old.command != CrestOfferingCommand.Commit) continue;
                CrestOfferingFrame updated = next.crest == null ? null : next.crest.transactions.Find(value => value.operation == old.operation);
                RequireRecovery(updated != null && updated.command == CrestOfferingCommand.Commit &&
                    updated.requester == old.requester && updated.token == old.token && updated.floor == old.floor && updated.door == old.door &&
                    updated.offerings.Count == old.offerings.Count, "NPC host journal would lose a committed crest offering; preserved.");
                foreach (KeyValuePair<Guid, Guid> evidence in old.offerings)
                {
                    Guid token;
                    RequireRecovery(updated.offerings.TryGetValue(evidence.Key, out token) && token == evidence.Value,
                        "NPC host journal would change a committed crest owner token; preserved.");
                }
            }
        }
        // Reward evidence only moves forward. Unknown may become anything, Uncertain stays
        // Uncertain, and Returned may only stay Returned or become Uncertain. A rewardId of zero
        // or more locks both rewardId and requestedId. Once debit is not Unknown, the successor
        // may not go back to Prepared (Unknown).
        foreach (NpcContribution existing in previous.records)
        {
            // Example: existing Returned may become Returned or Uncertain, but not Unknown.
            // Existing rewardId 5 requires the same rewardId and requestedId, while -1 leaves both
            // free. A record missing from the successor fails.
            NpcContribution updated = next.records.Find(item => item.id == existing.id);
            RequireRecovery(updated != null && updated.participant == existing.participant && updated.originEpoch == existing.originEpoch &&
                updated.floor == existing.floor && updated.service == existing.service && updated.position.x == existing.position.x &&
                updated.position.y == existing.position.y && SameNpcEquipment(updated.equipment, existing.equipment) &&
                (existing.operation == Guid.Empty || updated.operation == existing.operation) &&
                (existing.rewardId < 0 || updated.rewardId == existing.rewardId && updated.requestedId == existing.requestedId) &&
                (existing.rewardEquipment == null || updated.rewardEquipment != null && SameNpcEquipment(updated.rewardEquipment, existing.rewardEquipment)) &&
                (existing.rewardEvidence == NpcRewardEvidence.Unknown || updated.rewardEvidence != NpcRewardEvidence.Unknown) &&
                (existing.rewardEvidence != NpcRewardEvidence.Uncertain || updated.rewardEvidence == NpcRewardEvidence.Uncertain) &&
                (existing.rewardEvidence != NpcRewardEvidence.Returned || updated.rewardEvidence == NpcRewardEvidence.Returned || updated.rewardEvidence == NpcRewardEvidence.Uncertain) &&
                (existing.debit == NpcDebitEvidence.Unknown || updated.debit != NpcDebitEvidence.Prepared),
                "NPC host journal would lose existing evidence; preserved.");
        }
    }
    /// <summary>
    /// Layout: the refs header, host and branch GUIDs of 16 bytes each, epoch as uint32, floor as
    /// int32, the length-prefixed inventory, contributions, trades, then the crest section. The
    /// journal is validated first and capped at 1048576 bytes.
    /// </summary>
    private static byte[] EncodeNpcHostJournal(NpcHostJournal journal)
    {
        ValidateNpcHostJournal(journal);
        using (MemoryStream output = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(output))
        {
            RecoveryPickupRefs refs = RecoveryPickupRefs.WriteHeader(writer);
            writer.Write(journal.host.ToByteArray()); writer.Write(journal.branch.ToByteArray()); writer.Write(journal.epoch); writer.Write(journal.floor);
            byte[] inventory = EncodeRecoveryInventory(journal.inventory, refs);
            writer.Write(inventory.Length); writer.Write(inventory);
            WriteNpcContributions(writer, journal.records, refs);
            WriteNpcTradeJournal(writer, journal.transactions, refs);
            // The crest section is written when the refs header is stamped or a crest exists.
            // Decode relies on the same rule to know whether crest bytes must follow.
            if (refs.Stamped || journal.crest != null) WriteCrestRecovery(writer, journal.crest);
            RequireRecovery(output.Length <= 1048576, "NPC host journal is too large.");
            return output.ToArray();
        }
    }
    /// <summary>
    /// Reads fields in encode order and bounds the inventory length by the remaining bytes. A
    /// stamped header requires crest bytes, and trailing data is rejected before full validation
    /// runs.
    /// </summary>
    private static NpcHostJournal DecodeNpcHostJournal(byte[] payload)
    {
        RequireRecovery(payload != null && payload.Length <= 1048576, "Invalid NPC host journal payload.");
        using (MemoryStream input = new MemoryStream(payload, false))
        using (BinaryReader reader = new BinaryReader(input))
        {
            RecoveryPickupRefs refs = RecoveryPickupRefs.ReadHeader(reader);
            NpcHostJournal journal = new NpcHostJournal { host = new Guid(reader.ReadBytes(16)), branch = new Guid(reader.ReadBytes(16)), epoch = reader.ReadUInt32(), floor = reader.ReadInt32() };
            int length = reader.ReadInt32();
            RequireRecovery(length >= 0 && length <= input.Length - input.Position, "Invalid NPC host inventory length.");
            journal.inventory = DecodeRecoveryInventory(reader.ReadBytes(length), refs);
            journal.records = ReadNpcContributions(reader, refs);
            journal.transactions = ReadNpcTradeJournal(reader, refs);
            RequireRecovery(!refs.Stamped || input.Position < input.Length, "Missing NPC host crest presence.");
            journal.crest = ReadCrestRecovery(reader);
            RequireRecovery(input.Position == input.Length, "Unexpected NPC host journal suffix.");
            ValidateNpcHostJournal(journal);
            return journal;
        }
    }
    /// <summary>
    /// Only a started host session with a dirty journal attempts a write, at most once per 0.5 s of
    /// accumulated dt. At 0.016 s per frame that is about 31 frames. A failed write leaves dirty
    /// set for the next attempt.
    /// </summary>
    private void TickNpcHostJournal(float dt)
    {
        if (IsClient || !sessionStarted || !npcHostJournalDirty) return;
        npcHostJournalRetry -= dt;
        if (npcHostJournalRetry <= 0f) { npcHostJournalRetry = .5f; PersistNpcHostJournal(); }
    }
}
}
