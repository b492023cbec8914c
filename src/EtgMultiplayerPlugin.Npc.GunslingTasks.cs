/*
 * Tracks the Gunsling King challenge a client has paid for in each room, so that a client recovery
 * journal can save it and rebuild it later. Harmony hooks on the PlayMaker actions of the king and
 * his servant create a task when the player pays. They move its phase from Paid to Active to
 * Succeeded or Failed, and record reward steps as bit flags so each reward runs only once.
 * Capture, Write and Read turn the tasks into journal bytes and back. Restore and the FSM-enabled
 * hook bind the tasks to the scene's state machines again, and the ledger delivers or abandons the
 * saved ground reward. Every change to a task is followed by PersistClientRecovery.
 */
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Random = System.Random;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Marks the start of the task section. It is written before the count and must match on read,
    /// or recovery fails.
    /// </summary>
    private const int NpcGunslingSectionMagic = 1196641073;

    /// <summary>
    /// Last room the local player was seen in by TickNpcGunslingGroundRecovery. A change to another
    /// room wakes every pending ledger entry, but the first room seen after a reset only gets
    /// recorded.
    /// </summary>
    private RoomHandler npcGunslingLastWakeRoom;
    /// <summary>
    /// Set on first use in TickNpcGunslingGroundRecovery and reused on every later tick, together
    /// with the log delegate below.
    /// </summary>
    private Func<DeferredRewardEntry, bool> npcGunslingDeliverDelegate;
    private Action<string> npcGunslingLogDelegate;
    /// <summary>
    /// Task whose SpawnPickup reward step is running on this thread. NpcGunslingRewardSpewed uses
    /// it to record the spawned pickup, and NpcGunslingRewardFinished puts back the value it
    /// replaced.
    /// </summary>
    [ThreadStatic] private static NpcGunslingTask npcGunslingRewardSpawning;
    /// <summary>
    /// Pending ground-reward deliveries for recovered tasks, looked up by GunslingGround kind and
    /// task source.
    /// </summary>
    private readonly DeferredRewardLedger npcGunslingRewardLedger =
        new DeferredRewardLedger(DeferredRewardSourceKind.GunslingGround);

    /// <summary>
    /// Copies each instruction. Before every call to SetConsumableValue it inserts ldarg.0 and
    /// sends the call to NpcGunslingDebit, which takes the same three arguments plus the action.
    /// The call's labels move to the inserted load, so a branch that targeted the call also pushes
    /// the action; otherwise the stack would lack the fourth argument.
    /// </summary>
    public static IEnumerable<CodeInstruction>
        NpcGunslingPaymentTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo debit = AccessTools.Method(
            typeof(BravePlayMakerUtility), nameof(BravePlayMakerUtility.SetConsumableValue));
        foreach (CodeInstruction original in instructions)
        {
            CodeInstruction instruction = new CodeInstruction(original);
            if (Equals(instruction.operand, debit))
            {
                CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                load.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return load;
                instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    nameof(NpcGunslingDebit));
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Runs the real debit first, so the charge always happens. A task is made only for the king's
    /// FSM in its Accepted state.
    /// </summary>
    public static void NpcGunslingDebit(PlayerController player,
                                        BravePlayMakerUtility.ConsumableType type,
                                        float value, TakeConsumable action)
    {
        BravePlayMakerUtility.SetConsumableValue(player, type, value);
        RecordNpcWinchesterDebit(action);
        if (!IsNpcGunslingAction(action, "NPC_GunslingKing")
            || action.State.Name != "Accepted") return;
        EtgMultiplayerPlugin plugin = Instance;
        RoomHandler source = action.Owner.GetComponent<TalkDoerLite>().GetAbsoluteParentRoom();
        PlayMakerFSM king = action.Fsm.FsmComponent;
        CheckGunslingChallengeComplete activate = NpcGunslingAction
            <CheckGunslingChallengeComplete>(king);
        SelectGunslingGun select = NpcGunslingAction<SelectGunslingGun>(king);
        // Keys are network keys of the king's room and of its injection target room. The challenge
        // type comes from the FSM's ChallengeType int.
        NpcGunslingTask task = new NpcGunslingTask
        {
            source = NetworkRoomKey(source.area.basePosition),
            target = NetworkRoomKey(source.injectionTarget.area.basePosition),
            challenge = (GunslingChallengeType)action.Fsm.Variables.GetFsmInt("ChallengeType").Value,
            phase = NpcGunslingPhase.Paid,
            king = king,
            kingInstalled = true,
            suppliedGun = activate.GunToUse
        };
        // Only the TRAP_LIKE_OWNER challenge with a selected object stores a gun prefab id here.
        if (task.challenge == GunslingChallengeType.TRAP_LIKE_OWNER
            && select.SelectedObject != null)
            task.gunPrefab = select.SelectedObject.GetComponent<Gun>().PickupObjectId;
        // Keeps one task per source room: paying again in the same room replaces the earlier task.
        plugin.npcGunslingTasks.RemoveAll(existing => existing.source == task.source);
        plugin.npcGunslingTasks.Add(task);
        plugin.PersistClientRecovery();
    }

    /// <summary>
    /// When this king already has a Paid task, for example one restored from a journal, the action
    /// finishes without running the original, so the player is not charged twice.
    /// </summary>
    public static bool NpcGunslingPaymentPrefix(TakeConsumable __instance)
    {
        if (!IsNpcGunslingAction(__instance, "NPC_GunslingKing")
            || __instance.State.Name != "Accepted") return true;
        NpcGunslingTask task = Instance.FindNpcGunslingTask(__instance);
        if (task == null || task.phase != NpcGunslingPhase.Paid) return true;
        __instance.Finish();
        return false;
    }

    // A task that is already paid skips the mode switch and goes straight to the accepted state.
    public static bool NpcGunslingSwitchboardPrefix(ModeSwitchboard __instance)
    {
        if (!IsNpcGunslingAction(__instance, "NPC_GunslingKing")) return true;
        NpcGunslingTask task = Instance.FindNpcGunslingTask(__instance);
        if (task == null || task.phase != NpcGunslingPhase.Paid) return true;
        // If Accepted has no BeginConversation action, one is set up for that state and placed
        // first. The Exists check stops repeated calls from adding another each time.
        FsmState state = Array.Find(__instance.Fsm.States,
            delegate(FsmState each) { return each.Name == "Accepted"; });
        List<FsmStateAction> actions = new List<FsmStateAction>(state.Actions);
        if (!actions.Exists(delegate(FsmStateAction each) { return each is BeginConversation; }))
        {
            BeginConversation begin = new BeginConversation();
            begin.Init(state);
            actions.Insert(0, begin);
            state.Actions = actions.ToArray();
        }
        __instance.Finish();
        __instance.Fsm.SetState("Accepted");
        return false;
    }

    /// <summary>
    /// Entering the challenge check moves the task to Active and records the king in modeQuest.
    /// </summary>
    public static void NpcGunslingTaskEntered(CheckGunslingChallengeComplete __instance)
    {
        if (!IsNpcGunslingAction(__instance, "NPC_GunslingKing")) return;
        NpcGunslingTask task = Instance.FindNpcGunslingTask(__instance);
        if (task == null) return;
        task.phase = NpcGunslingPhase.Active;
        task.kingMode = "modeQuest";
        Instance.PersistClientRecovery();
    }

    /// <summary>
    /// Shared by both result methods, and the patched method's name decides the outcome: "Succeed"
    /// counts as success, anything else as failure. The supplied gun is dropped from the task
    /// either way.
    /// </summary>
    public static void NpcGunslingTaskResolved(CheckGunslingChallengeComplete __instance,
                                               MethodBase __originalMethod)
    {
        if (!IsNpcGunslingAction(__instance, "NPC_GunslingKing")) return;
        NpcGunslingTask task = Instance.FindNpcGunslingTask(__instance);
        if (task == null) return;
        bool success = __originalMethod.Name == "Succeed";
        task.phase = success ? NpcGunslingPhase.Succeeded : NpcGunslingPhase.Failed;
        task.kingMode = success ? "modeSucceed" : "modeFail";
        task.suppliedGun = null;
        // A recovered task whose FSM is not running has no FSM to react by itself. The king is
        // stepped through the result state into Idle by hand, and on success an installed servant
        // is put into modeQuest.
        if (task.recovered && !__instance.Fsm.Active)
        {
            __instance.Fsm.SetState(success
                ? "Succeed" : "You are a failure");
            __instance.Fsm.SetState("Idle");
            if (success && task.servantInstalled)
                task.servant.Fsm.Variables.GetFsmString("currentMode").Value = "modeQuest";
        }
        Instance.PersistClientRecovery();
    }

    /// <summary>
    /// Every mode the king sets is remembered, but it is persisted only once the task is Succeeded
    /// or Failed.
    /// </summary>
    public static void NpcGunslingModeChanged(SetMode __instance)
    {
        if (!IsNpcGunslingAction(__instance, "NPC_GunslingKing")) return;
        NpcGunslingTask task = Instance.FindNpcGunslingTask(__instance);
        if (task == null) return;
        task.kingMode = __instance.mode.Value;
        if (task.phase == NpcGunslingPhase.Failed || task.phase == NpcGunslingPhase.Succeeded)
            Instance.PersistClientRecovery();
    }

    /// <summary>
    /// Gives a bit to each servant action in the "Gift and End" state: SpawnPickup 1,
    /// GiveConsumable 2, ChangeSaveStat 4. Zero means the action is not tracked. All three done
    /// gives 7, the highest value ReadNpcGunslingTasks accepts.
    /// </summary>
    private static byte NpcGunslingRewardStep(FsmStateAction action)
    {
        if (!IsNpcGunslingAction(action, "NPC_Manservantes") || action.State.Name != "Gift and End")
            return 0;
        if (action is SpawnPickup) return 1;
        if (action is GiveConsumable) return 2;
        return action is ChangeSaveStat ? (byte)4 : (byte)0;
    }

    /// <summary>
    /// A step whose bit is already set finishes at once without running, so each reward is given at
    /// most once per task, even after recovery. Otherwise the step and the earlier spawning task go
    /// through __state to the postfix and finisher.
    /// </summary>
    public static bool NpcGunslingRewardPrefix(FsmStateAction __instance, out object __state)
    {
        __state = null;
        byte step = NpcGunslingRewardStep(__instance);
        if (step == 0) return true;
        NpcGunslingTask task = Instance.FindNpcGunslingTask(__instance);
        if (task == null) return true;
        if ((task.rewardSteps & step) != 0) { __instance.Finish(); return false; }
        __state = new NpcGunslingRewardCall { step = step, previous = npcGunslingRewardSpawning };
        if (step == 1) npcGunslingRewardSpawning = task;
        return true;
    }

    /// <summary>
    /// The bit is set only if the action finished during this call. An unfinished action leaves the
    /// bit clear, so it may run again. A null __state means the prefix did not track this call.
    /// </summary>
    public static void NpcGunslingRewardPostfix(FsmStateAction __instance, object __state)
    {
        NpcGunslingRewardCall call = (NpcGunslingRewardCall)__state;
        if (call == null || !__instance.Finished) return;
        NpcGunslingTask task = Instance.FindNpcGunslingTask(__instance);
        if (task != null)
        {
            task.rewardSteps |= call.step;
            Instance.PersistClientRecovery();
        }
    }

    /// <summary>
    /// Outside a reward SpawnPickup the thread-static task is null, so other spews are ignored.
    /// Inside one, the spawned pickup becomes the task's ground reward.
    /// </summary>
    public static void NpcGunslingRewardSpewed(DebrisObject __result)
    {
        if (npcGunslingRewardSpawning != null && __result != null)
            npcGunslingRewardSpawning.ground = __result.GetComponent<PickupObject>();
    }

    /// <summary>
    /// Puts back the task saved by the prefix after a spawn step, so nested spawns unwind in order
    /// and later spews are not attributed to this task.
    /// </summary>
    public static void NpcGunslingRewardFinished(object __state)
    {
        NpcGunslingRewardCall call = (NpcGunslingRewardCall)__state;
        if (call != null && call.step == 1) npcGunslingRewardSpawning = call.previous;
    }

    /// <summary>
    /// Builds detached copies for the journal, without FSM references or install flags. gunIndex is
    /// the supplied gun's position in the player's AllGuns, or -1 when there is none or it is no
    /// longer held.
    /// </summary>
    private List<NpcGunslingTask> CaptureNpcGunslingTasks(PlayerController player)
    {
        List<NpcGunslingTask> captured = new List<NpcGunslingTask>();
        foreach (NpcGunslingTask task in npcGunslingTasks)
        {
            NpcGunslingTask copy = new NpcGunslingTask
            {
                source = task.source,
                target = task.target,
                challenge = task.challenge,
                phase = task.phase,
                kingMode = task.kingMode,
                gunPrefab = task.gunPrefab,
                gunIndex = task.suppliedGun == null
                    ? -1 : player.inventory.AllGuns.IndexOf(task.suppliedGun),
                rewardSteps = task.rewardSteps
            };
            // A live ground pickup that is still a personal reward is saved with its current state
            // and position. A ground reward whose delivery is still pending keeps its earlier
            // saved state. Any other task saves no ground reward.
            if (task.ground != null && IsNpcPersonalReward(task.ground))
            {
                copy.groundState = CapturePickupState(task.ground);
                copy.groundPosition = task.ground.transform.position;
            }
            else if (task.groundDeliveryState == DeferredRewardDeliveryState.Pending)
            {
                copy.groundState = task.groundState;
                copy.groundPosition = task.groundPosition;
            }
            captured.Add(copy);
        }
        return captured;
    }

    /// <summary>
    /// Field order must match ReadNpcGunslingTasks exactly. A ground reward is written as a byte
    /// length followed by that many bytes, and a length of 0 means none. With refs, gun ids other
    /// than -1 are written through the asset reference table.
    /// </summary>
    private static void WriteNpcGunslingTasks(BinaryWriter writer,
        List<NpcGunslingTask> tasks, RecoveryPickupRefs refs = null)
    {
        writer.Write(NpcGunslingSectionMagic);
        writer.Write(tasks.Count);
        foreach (NpcGunslingTask task in tasks)
        {
            writer.Write(task.source);
            writer.Write(task.target);
            writer.Write((byte)task.challenge);
            writer.Write((byte)task.phase);
            writer.Write(task.kingMode);
            writer.Write(refs == null || task.gunPrefab == -1
                ? task.gunPrefab : refs.WriteId(task.gunPrefab, RecoveryAssetRole.GunspeakChallengeGun));
            writer.Write(task.gunIndex);
            writer.Write(task.rewardSteps);
            byte[] pickup = task.groundState == null
                ? new byte[0] : EncodeRecoveryPickupState(task.groundState, refs);
            writer.Write(pickup.Length);
            writer.Write(pickup);
            writer.Write(task.groundPosition.x);
            writer.Write(task.groundPosition.y);
        }
    }

    /// <summary>
    /// Without stamped refs, a stream that ends right here means no section, and the result is an
    /// empty list. With stamped refs, the section is required.
    /// </summary>
    private static List<NpcGunslingTask> ReadNpcGunslingTasks(BinaryReader reader,
        RecoveryInventory inventory, RecoveryPickupRefs refs = null)
    {
        List<NpcGunslingTask> tasks = new List<NpcGunslingTask>();
        if (refs == null || !refs.Stamped)
        {
            if (reader.BaseStream.Position == reader.BaseStream.Length) return tasks;
        }
        RequireRecovery(reader.ReadInt32() == NpcGunslingSectionMagic,
            "Invalid Gunsling task section.");
        int count = reader.ReadInt32();
        // Each record takes more than one byte, so a count larger than the bytes left cannot be
        // valid. The check also stops a corrupt count from driving a huge loop.
        RequireRecovery(count >= 0 && count <= reader.BaseStream.Length
            - reader.BaseStream.Position, "Invalid Gunsling task count.");
        // Source room keys already read. A second record for the same room fails recovery, because
        // tasks are one per source.
        HashSet<int> seen = new HashSet<int>();
        for (int i = 0; i < count; i++)
        {
            NpcGunslingTask task = new NpcGunslingTask
            {
                source = reader.ReadInt32(),
                target = reader.ReadInt32(),
                challenge = (GunslingChallengeType)reader.ReadByte(),
                phase = (NpcGunslingPhase)reader.ReadByte(),
                kingMode = reader.ReadString(),
                gunPrefab = reader.ReadInt32(),
                gunIndex = reader.ReadInt32(),
                rewardSteps = reader.ReadByte()
            };
            if (refs != null && task.gunPrefab != -1)
                task.gunPrefab = refs.ReadId(task.gunPrefab, RecoveryAssetRole.GunspeakChallengeGun);
            int pickupBytes = reader.ReadInt32();
            RequireRecovery(pickupBytes >= 0 && pickupBytes <= MaxPickupStateBytes,
                "Invalid Gunsling ground reward size.");
            if (pickupBytes != 0)
            {
                byte[] pickup = reader.ReadBytes(pickupBytes);
                task.groundState = DecodeRecoveryPickupState(pickup, refs);
                RequireRecovery(task.groundState != null, "Invalid Gunsling ground reward.");
            }
            task.groundPosition = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            // Rejects duplicate sources and enum values out of range. It also checks rewardSteps
            // above 7, gun ids outside -1 to TrapOwnerFamily, gun indexes past the recovered
            // inventory, non-finite positions, and any king mode outside the six listed.
            RequireRecovery(seen.Add(task.source) && (int)task.challenge >= (int)GunslingChallengeType.TRAP_OWNER
                && (int)task.challenge <= (int)GunslingChallengeType.SHOOT_THE_UNSEEN
                && task.phase >= NpcGunslingPhase.Paid && task.phase <= NpcGunslingPhase.Succeeded
                && task.rewardSteps <= 7 && task.gunPrefab >= -1 && task.gunPrefab <= TrapOwnerFamily
                && task.gunIndex >= -1 && task.gunIndex < inventory.guns.Count
                && IsFinite(task.groundPosition.x) && IsFinite(task.groundPosition.y)
                && (task.kingMode == "modeBegin" || task.kingMode == "modeQuest"
                || task.kingMode == "modeFail" || task.kingMode == "modeCompleteFail"
                || task.kingMode == "modeSucceed" || task.kingMode == "modeComplete"),
                "Invalid Gunsling task record.");
            // A supplied gun must point at an inventory gun with the same pickup id and with flag
            // bit 16 set.
            if (task.gunIndex >= 0)
                RequireRecovery(inventory.guns[task.gunIndex].state.pickupId == task.gunPrefab
                    && (inventory.guns[task.gunIndex].state.flags & 16) != 0,
                    "Invalid supplied Gunsling gun binding.");
            tasks.Add(task);
        }
        return tasks;
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects and assets. The scene check drops assets,
    /// and the floor check drops other scenes. A match needs a "Dungeon FSM" on an object named
    /// exactly the given name or with "(Clone)", in the source room. The first match wins,
    /// otherwise null.
    /// </summary>
    private static PlayMakerFSM FindNpcGunslingMachine(int source, string name)
    {
        FloorScenes scenes = CurrentRecoveryScenes();
        foreach (PlayMakerFSM machine in Resources.FindObjectsOfTypeAll<PlayMakerFSM>())
        {
            if (!machine.gameObject.scene.IsValid() || !scenes.Contains(machine.gameObject)
                || machine.FsmName != "Dungeon FSM") continue;
            if (machine.name != name && machine.name != name + "(Clone)") continue;
            TalkDoerLite talk = machine.GetComponent<TalkDoerLite>();
            RoomHandler room = talk.GetAbsoluteParentRoom();
            if (room != null && NetworkRoomKey(room.area.basePosition) == source) return machine;
        }
        return null;
    }

    /// <summary>
    /// A journal for another floor does not hold recovery back. On this floor, each task needs its
    /// king, its servant and its target network room before recovery may go on; an empty task list
    /// is always ready.
    /// </summary>
    private bool NpcGunslingRecoveryReady(ClientRecoveryJournal journal)
    {
        if (journal.floor != myFloor) return true;
        foreach (NpcGunslingTask task in journal.gunslingTasks)
        {
            PlayMakerFSM king = FindNpcGunslingMachine(task.source, "NPC_GunslingKing");
            PlayMakerFSM servant = FindNpcGunslingMachine(task.source, "NPC_Manservantes");
            if (king == null || servant == null || !networkRooms.ContainsKey(task.target))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Does nothing unless the snapshot's floor is the floor being restored.
    /// </summary>
    private void RestoreNpcGunslingTasks(ClientJournalRestore restore)
    {
        if (restore.snapshot.floor != restore.floor) return;
        foreach (NpcGunslingTask incoming in restore.snapshot.gunslingTasks)
        {
            NpcGunslingTask old = npcGunslingTasks.Find(existing => existing.source == incoming.source);
            // A restored task replaces the live task of the same room. Its pending ground reward
            // is abandoned, and its installed king goes back to Idle.
            if (old != null)
            {
                AbandonNpcGunslingGround(old, "task-replaced");
                if (old.king != null && old.kingInstalled)
                    old.king.Fsm.SetState("Idle");
                npcGunslingTasks.Remove(old);
            }
            incoming.king = FindNpcGunslingMachine(incoming.source, "NPC_GunslingKing");
            incoming.servant = FindNpcGunslingMachine(incoming.source, "NPC_Manservantes");
            RoomHandler target = GameManager.Instance.Dungeon.data.rooms.Find(
                delegate(RoomHandler room) { return NetworkRoomKey(room.area.basePosition) == incoming.target; });
            RequireRecovery(incoming.king != null && incoming.servant != null && target != null,
                "Gunsling task world is unavailable.");
            // Links the king's room to the target room again, as when the task was paid.
            incoming.king.GetComponent<TalkDoerLite>()
                .GetAbsoluteParentRoom().injectionTarget = target;
            incoming.suppliedGun = incoming.gunIndex < 0
                ? null : restore.player.inventory.AllGuns[incoming.gunIndex];
            if (incoming.groundState != null)
            {
                // Keep an already-held reward instance when a task for the same source is replaced.
                if (old != null && old.ground != null && IsNpcPersonalReward(old.ground))
                    incoming.ground = old.ground;
                else RestoreNpcGunslingGround(incoming, restore);
            }
            // Flagged recovered, so result and tick handling drive the FSM by hand. Calling the
            // enable hook directly installs state on machines that are already enabled.
            npcGunslingTasks.Add(incoming);
            incoming.recovered = true;
            NpcGunslingFsmEnabled(incoming.king);
            NpcGunslingFsmEnabled(incoming.servant);
        }
    }

    /// <summary>
    /// Runs as an enable hook and from restore, and acts only for FSMs bound to a task. The king is
    /// installed once per task: it writes the challenge, the mode and, for Paid or Active tasks
    /// with a gun, the selected gun and its display name. RestartOnEnable is cleared so a later
    /// enable keeps this state.
    /// </summary>
    public static void NpcGunslingFsmEnabled(PlayMakerFSM __instance)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null) return;
        NpcGunslingTask task = plugin.npcGunslingTasks.Find(record => record.king == __instance
            || record.servant == __instance);
        if (task == null) return;
        if (task.king == __instance)
        {
            if (task.kingInstalled) return;
            if (!__instance.Fsm.Initialized) __instance.Fsm.Init(__instance);
            __instance.Fsm.Variables.GetFsmInt("ChallengeType").Value = (int)task.challenge;
            __instance.Fsm.Variables.GetFsmString("currentMode").Value = task.kingMode;
            CheckGunslingChallengeComplete activate = NpcGunslingAction
                <CheckGunslingChallengeComplete>(__instance);
            if (task.gunPrefab >= 0 && (task.phase == NpcGunslingPhase.Paid
                || task.phase == NpcGunslingPhase.Active))
            {
                Gun selected = (Gun)PickupObjectDatabase.GetById(task.gunPrefab);
                NpcGunslingAction<SelectGunslingGun>(__instance).SelectedObject
                    = selected.gameObject;
                __instance.Fsm.Variables.GetFsmString("npcReplacementString").Value
                    = selected.encounterTrackable.journalData.GetPrimaryDisplayName();
                // The gun prefab is set only when the player still holds a supplied gun.
                activate.GunToUsePrefab = task.suppliedGun == null ? null : selected;
                activate.GunToUse = task.suppliedGun;
            }
            task.kingInstalled = true;
            __instance.Fsm.RestartOnEnable = false;
            if (!__instance.Fsm.Started) __instance.Fsm.Start();
            // An Active task resumes waiting for the challenge to finish, and every other phase
            // rests in Idle.
            __instance.Fsm.SetState(task.phase == NpcGunslingPhase.Active
                ? "Wait For Quest Complete" : "Idle");
            return;
        }
        // The servant is installed once, and only when it is enabled, active and already started.
        if (task.servantInstalled || !__instance.enabled || !__instance.gameObject.activeInHierarchy
            || !__instance.Fsm.Started) return;
        task.servantInstalled = true;
        __instance.Fsm.RestartOnEnable = false;
        // Before success the mode is modeBegin. After success it is modeComplete only when
        // rewardSteps is 7. For example, with 3 (pickup and consumable given) it stays modeQuest,
        // so the last step can still run.
        __instance.Fsm.Variables.GetFsmString("currentMode").Value = task.phase != NpcGunslingPhase.Succeeded
            ? "modeBegin" : (task.rewardSteps == 7 ? "modeComplete" : "modeQuest");
        __instance.Fsm.SetState("Idle");
    }

    // Recovered active tasks whose king is disabled or inactive are advanced by hand.
    private void TickNpcGunslingTasks(bool late)
    {
        if (!sessionStarted) return;
        foreach (NpcGunslingTask task in npcGunslingTasks)
        {
            // Only recovered Active tasks qualify. A king that is enabled and active runs its own
            // updates, so stepping it here too would advance it twice.
            if (!task.recovered || task.phase != NpcGunslingPhase.Active || task.king == null) continue;
            if (task.king.enabled && task.king.gameObject.activeInHierarchy) continue;
            if (late) task.king.Fsm.LateUpdate();
            else task.king.Fsm.Update();
        }
    }

    /// <summary>
    /// When a recovered king is destroyed, its pending ground reward is abandoned. RestartOnEnable
    /// is set back to true, undoing the install, before the FSM is stopped.
    /// </summary>
    public static void NpcGunslingFsmDestroyed(PlayMakerFSM __instance)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null) return;
        NpcGunslingTask task = plugin.npcGunslingTasks.Find(
            record => record.king == __instance);
        if (task == null || !task.recovered) return;
        plugin.AbandonNpcGunslingGround(task, "npc-removed");
        __instance.Fsm.RestartOnEnable = true;
        __instance.Fsm.Stop();
    }

    private void LogNpcGunslingDeferred(string message)
    {
        LogBoth(message);
    }

    /// <summary>
    /// Ledger callback. It returns true when there is nothing left to deliver, and false while the
    /// restore is incomplete or failed. If the floor or dungeon changed, it abandons the reward and
    /// returns false. Otherwise it returns what RestoreNpcGunslingGround returns.
    /// </summary>
    private bool DeliverNpcGunslingEntry(DeferredRewardEntry entry)
    {
        NpcGunslingGroundContext context = entry == null ? null
            : entry.context as NpcGunslingGroundContext;
        if (context == null || context.task == null || context.restore == null) return true;
        NpcGunslingTask task = context.task;
        ClientJournalRestore restore = context.restore;
        if (task.groundDeliveryState != DeferredRewardDeliveryState.Pending) return true;
        if (!restore.completed || restore.failed) return false;
        if (restore.floor != myFloor || !GameManager.HasInstance
            || !ReferenceEquals(restore.dungeon, GameManager.Instance.Dungeon))
        {
            AbandonNpcGunslingGround(task, "floor-exit");
            return false;
        }
        return RestoreNpcGunslingGround(task, restore);
    }

    /// <summary>
    /// Runs only while entries are pending. Moving from room A to room B wakes all entries;
    /// entering the first room after a reset does not.
    /// </summary>
    private void TickNpcGunslingGroundRecovery()
    {
        if (npcGunslingRewardLedger.PendingCount == 0) return;
        if (npcGunslingLogDelegate == null)
            npcGunslingLogDelegate = LogNpcGunslingDeferred;
        if (npcGunslingDeliverDelegate == null)
            npcGunslingDeliverDelegate = DeliverNpcGunslingEntry;
        float now = Time.unscaledTime;
        GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
        PlayerController local = manager == null ? null : manager.PrimaryPlayer;
        RoomHandler room = local == null ? null : local.CurrentRoom;
        if (room != null && !ReferenceEquals(room, npcGunslingLastWakeRoom))
        {
            bool moved = npcGunslingLastWakeRoom != null;
            npcGunslingLastWakeRoom = room;
            if (moved) npcGunslingRewardLedger.WakeAll(now);
        }
        // Before the ledger ticks, pending tasks from a completed restore on another floor or
        // dungeon are abandoned, so the ledger never delivers them into the wrong level.
        for (int i = 0; i < npcGunslingTasks.Count; i++)
        {
            NpcGunslingTask task = npcGunslingTasks[i];
            if (task.groundDeliveryState != DeferredRewardDeliveryState.Pending) continue;
            DeferredRewardEntry entry = FindNpcGunslingPendingEntry(task);
            NpcGunslingGroundContext context = entry == null ? null
                : entry.context as NpcGunslingGroundContext;
            if (context == null || context.restore == null) continue;
            if (!context.restore.completed || context.restore.failed) continue;
            if (context.restore.floor != myFloor || manager == null
                || !ReferenceEquals(context.restore.dungeon, manager.Dungeon))
                AbandonNpcGunslingGround(task, "floor-exit");
        }
        npcGunslingRewardLedger.Tick(myFloor, now,
            npcGunslingDeliverDelegate, npcGunslingLogDelegate);
    }

    /// <summary>
    /// Null for a null task or when no pending entry exists for the task's source.
    /// </summary>
    private DeferredRewardEntry FindNpcGunslingPendingEntry(NpcGunslingTask task)
    {
        if (task == null) return null;
        return npcGunslingRewardLedger.FindPendingBySource(
            DeferredRewardSourceKind.GunslingGround, task.source);
    }

    /// <summary>
    /// Acts only on Pending tasks. It marks the task Abandoned first, so a second call does
    /// nothing. The logged floor comes from the restore context when there is one, else the current
    /// floor, and the pickup id is -1 without saved state.
    /// </summary>
    private void AbandonNpcGunslingGround(NpcGunslingTask task, string reason)
    {
        if (task == null || task.groundDeliveryState != DeferredRewardDeliveryState.Pending) return;
        int sourceFloor = myFloor;
        DeferredRewardEntry entry = FindNpcGunslingPendingEntry(task);
        if (entry != null)
        {
            NpcGunslingGroundContext context = entry.context as NpcGunslingGroundContext;
            if (context != null && context.restore != null) sourceFloor = context.restore.floor;
        }
        int pickupId = task.groundState == null ? -1 : task.groundState.pickupId;
        LogBoth("NPC-GUNSLING-RECOVERY-DROP-ABANDONED: source=" + task.source
            + " pickup=" + pickupId + " floor=" + sourceFloor + " reason=" + reason);
        task.groundDeliveryState = DeferredRewardDeliveryState.Abandoned;
        if (entry != null)
            npcGunslingRewardLedger.AbandonEntry(entry, reason, null);
    }
}
}
