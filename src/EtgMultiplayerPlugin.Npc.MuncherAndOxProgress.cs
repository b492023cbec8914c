/*
 * Ties Gunber Muncher rewards to recorded gun payments and carries robot arm quest progress
 * through client recovery. Harmony hooks on DoReward, on its reward iterator's MoveNext and on
 * that iterator's Dispose move one NpcMuncherCycle per machine through debit, pending, moving and
 * completed states. CanBeginNpcMuncherPayment reads those states to decide whether another payment
 * may start. ResetNpcMuncherCycles bumps a generation counter so cycles from before a reset stop
 * matching. For the quest, progress is kept in npcOxLocal and written to and read from a journal
 * segment; on restore, held items are rebuilt and copies left in the current floor scenes are
 * retired, while a transpiler reroutes flag and stat reads in quest setup and arm pickup.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Field of the DoReward iterator that holds the owning controller; set by
        /// InstallNpcMuncherCycleHooks and read by the MoveNext and Dispose hooks to map an
        /// iterator back to its machine.
        /// </summary>
        private static System.Reflection.FieldInfo npcMuncherRoutineOwner;
        /// <summary>
        /// Read by NpcMuncherSlotsEmpty together with NpcMuncherSecond; both must be non-null or
        /// hook installation throws.
        /// </summary>
        private static readonly System.Reflection.FieldInfo NpcMuncherFirst;
        private static readonly System.Reflection.FieldInfo NpcMuncherSecond;
        /// <summary>
        /// Set only after every patch in InstallNpcMuncherCycleHooks succeeds; until then
        /// CanBeginNpcMuncherPayment refuses every payment.
        /// </summary>
        private bool npcMuncherCyclesReady;
        /// <summary>
        /// Incremented by ResetNpcMuncherCycles; a cycle stamped with an older value fails
        /// NpcMuncherCycleCurrent even while a running iterator still refers to it.
        /// </summary>
        private int npcMuncherCycleGeneration;
        /// <summary>
        /// One cycle per machine, capped at 256 entries by both the gate and
        /// ObserveNpcMuncherPayment; entries for destroyed machines are pruned when the gate runs.
        /// </summary>
        private readonly Dictionary<GunberMuncherController, NpcMuncherCycle> npcMuncherCycles =
            new Dictionary<GunberMuncherController, NpcMuncherCycle>();
        /// <summary>
        /// Set to true on the cloned arm when RestoreNpcOxItems rebuilds it; NpcOxBalloonsPicked
        /// does the same for the balloons clone.
        /// </summary>
        private static readonly System.Reflection.FieldInfo NpcOxArmPicked;
        private static readonly System.Reflection.FieldInfo NpcOxBalloonsPicked;
        /// <summary>
        /// Local quest progress; restores merge bits into Requested and Taken and raise Revision
        /// whenever a merge adds a bit.
        /// </summary>
        private NpcOxProgress npcOxLocal;
        /// <summary>
        /// Zeroed by RestoreNpcOxSources at the end of a restore.
        /// </summary>
        private float npcOxSendTimer;
        /// <summary>
        /// Raised by PrepareNpcOxRecovery when the journal's progress belongs to the current floor.
        /// </summary>
        private bool npcOxAwaitingSnapshot;

        /// <summary>
        /// The nested iterator type for DoReward is found by its name prefix; no match or several
        /// matches abort installation, as do several fields of controller type inside it, so a
        /// layout mismatch throws instead of patching the wrong code.
        /// </summary>
        private void InstallNpcMuncherCycleHooks(Harmony harmony)
        {
            Type iterator = null;
            foreach (Type nested in typeof(GunberMuncherController).GetNestedTypes(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                if (nested.Name.StartsWith("<DoReward>", StringComparison.Ordinal))
                {
                    if (iterator != null) throw new InvalidOperationException("Ambiguous Muncher cycle iterator.");
                    iterator = nested;
                }
            }
            if (iterator == null || NpcMuncherFirst == null || NpcMuncherSecond == null)
                throw new MissingMemberException("Muncher cycle metadata.");
            // Cleared before the scan so the ambiguity check sees only fields of this iterator.
            npcMuncherRoutineOwner = null;
            foreach (System.Reflection.FieldInfo field in iterator.GetFields(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(GunberMuncherController))
                {
                    if (npcMuncherRoutineOwner != null) throw new InvalidOperationException("Ambiguous Muncher cycle owner.");
                    npcMuncherRoutineOwner = field;
                }
            }
            // MoveNext must take no arguments and return bool; the finalizer reads that bool to
            // tell when the reward run has ended.
            System.Reflection.MethodInfo move = AccessTools.Method(iterator, "MoveNext",
                Type.EmptyTypes);
            System.Reflection.MethodInfo dispose = null;
            foreach (System.Reflection.MethodInfo method in iterator.GetMethods(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic))
            {
                // Accepts either a plain Dispose or an explicit IDisposable.Dispose with no
                // parameters; if several match, the last one found is used.
                if ((method.Name == "Dispose" || method.Name == "System.IDisposable.Dispose") &&
                    method.GetParameters().Length == 0) dispose = method;
            }
            if (npcMuncherRoutineOwner == null || move == null || move.ReturnType != typeof(bool) || dispose == null)
                throw new MissingMemberException("Muncher cycle MoveNext.");
            // Postfix on DoReward receives the returned enumerator as __result, which is how a
            // cycle learns which iterator instance is its reward run.
            harmony.Patch(AccessTools.Method(typeof(GunberMuncherController), "DoReward",
                new[] { typeof(PlayerController) }), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcMuncherCycleFactory"));
            // The prefix claims the cycle as moving; the finalizer also runs when MoveNext throws,
            // so moving is cleared on every exit.
            harmony.Patch(move, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcMuncherCycleMovePrefix"),
                null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcMuncherCycleMoveFinalizer"));
            harmony.Patch(dispose, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcMuncherCycleDispose"));
            // Set last so any patch failure above leaves the payment gate closed.
            npcMuncherCyclesReady = true;
        }

        /// <summary>
        /// A cycle counts only if it belongs to this plugin, carries the current generation, is
        /// still the stored entry for its machine and its recorded payment is still current; a
        /// replaced or reset cycle fails here.
        /// </summary>
        private bool NpcMuncherCycleCurrent(NpcMuncherCycle cycle)
        {
            NpcMuncherCycle current;
            return cycle.plugin == this && cycle.owner != null && cycle.generation == npcMuncherCycleGeneration &&
                npcMuncherCycles.TryGetValue(cycle.owner, out current) && ReferenceEquals(current, cycle) &&
                cycle.payment != null && NpcGunPaymentCurrent(cycle.payment);
        }

        /// <summary>
        /// Both reflected slots must hold no reference at all; a destroyed object still referenced
        /// by a slot counts as occupied.
        /// </summary>
        private static bool NpcMuncherSlotsEmpty(GunberMuncherController owner)
        {
            return ReferenceEquals(NpcMuncherFirst.GetValue(owner), null) &&
                ReferenceEquals(NpcMuncherSecond.GetValue(owner), null);
        }

        /// <summary>
        /// Reads the PlayMaker FSM bool named canBeUsed; a missing FSM, variable set or variable
        /// reads as not reusable.
        /// </summary>
        private static bool NpcMuncherNativeReusable(GunberMuncherController owner)
        {
            PlayMakerFSM fsm = owner.GetComponent<PlayMakerFSM>();
            if (fsm == null || fsm.FsmVariables == null) return false;
            HutongGames.PlayMaker.FsmBool canBeUsed = fsm.FsmVariables.FindFsmBool("canBeUsed");
            return canBeUsed != null && canBeUsed.Value;
        }

        /// <summary>
        /// Gate consulted before a Muncher payment begins. It starts from false and stays false
        /// while hooks are not installed or the machine is processing.
        /// </summary>
        private void CanBeginNpcMuncherPayment(GunberMuncherController owner, ref bool allowed)
        {
            allowed = false;
            if (!npcMuncherCyclesReady || owner.IsProcessing) return;
            // Controllers destroyed by Unity compare equal to null and their entries are dropped;
            // the key list is copied first so removal does not disturb the enumeration.
            foreach (GunberMuncherController dead in new List<GunberMuncherController>(npcMuncherCycles.Keys))
            {
                if (dead == null) npcMuncherCycles.Remove(dead);
            }
            NpcMuncherCycle cycle;
            if (!npcMuncherCycles.TryGetValue(owner, out cycle))
            {
                // A machine with no cycle yet may start only while fewer than 256 cycles are
                // tracked and no reward is already owed.
                allowed = npcMuncherCycles.Count < 256 && !owner.ShouldGiveReward;
                return;
            }
            // A stale or failed cycle, or one whose reward is still pending or mid-step, blocks
            // the payment; a failed cycle keeps blocking until a reset clears the table.
            if (!NpcMuncherCycleCurrent(cycle) || cycle.failed || cycle.pending || cycle.moving) return;
            if (cycle.completed && !owner.CanBeReused) return;
            // With no reward owed the payment may go ahead; otherwise only a reusable machine
            // whose last run completed, whose debit and reward counts match, whose slots are empty
            // and whose FSM reports canBeUsed. Example: debitSequence 2, rewardSequence 2,
            // completed true and empty slots allow a third payment.
            allowed = !owner.ShouldGiveReward ||
                (owner.CanBeReused && cycle.completed && cycle.debitSequence == cycle.rewardSequence &&
                NpcMuncherSlotsEmpty(owner) && NpcMuncherNativeReusable(owner));
        }

        /// <summary>
        /// Records the outcome of a gun payment on a Muncher, creating the machine's cycle on first
        /// use with the current generation.
        /// </summary>
        private void ObserveNpcMuncherPayment(NpcGunPayment payment, bool confirmed)
        {
            GunberMuncherController owner = payment.owner as GunberMuncherController;
            if (owner == null) return;
            NpcMuncherCycle cycle;
            if (!npcMuncherCycles.TryGetValue(owner, out cycle))
            {
                // Throws rather than growing past 256 entries, the same cap the gate applies.
                if (npcMuncherCycles.Count >= 256) throw new InvalidOperationException("Muncher cycle capacity reached.");
                cycle = new NpcMuncherCycle();
                cycle.plugin = this;
                cycle.owner = owner;
                cycle.generation = npcMuncherCycleGeneration;
                npcMuncherCycles.Add(owner, cycle);
            }
            // An unconfirmed payment, a gun not actually removed, a stale payment or one arriving
            // while a reward run is active marks the cycle failed, which blocks that machine until
            // a reset.
            if (!confirmed || !payment.removed || !NpcGunPaymentCurrent(payment) || cycle.pending || cycle.moving)
            {
                cycle.failed = true;
                return;
            }
            cycle.payment = payment;
            // Each confirmed debit raises the count by one; the DoReward postfix then requires it
            // to be ahead of rewardSequence.
            cycle.debitSequence++;
        }

        /// <summary>
        /// DoReward postfix. It binds the returned iterator to the cycle only when the reward goes
        /// to the player who paid, the machine is idle and an unrewarded debit exists; e.g.
        /// debitSequence 3 with rewardSequence 2 passes and rewardSequence becomes 3. Any mismatch
        /// fails the cycle.
        /// </summary>
        public static void NpcMuncherCycleFactory(GunberMuncherController __instance, PlayerController __0, object __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Outside a session no cycle is touched.
            if (plugin == null || !plugin.sessionStarted) return;
            NpcMuncherCycle cycle;
            if (__instance == null || !plugin.npcMuncherCycles.TryGetValue(__instance, out cycle)) return;
            try
            {
                if (!plugin.NpcMuncherCycleCurrent(cycle) || cycle.failed ||
                    cycle.pending || __result == null || !ReferenceEquals(cycle.payment.player, __0) ||
                    !__instance.ShouldGiveReward || __instance.IsProcessing || cycle.debitSequence <= cycle.rewardSequence)
                {
                    cycle.failed = true;
                    return;
                }
                cycle.routine = __result;
                cycle.rewardSequence = cycle.debitSequence;
                cycle.pending = true;
                // completed is cleared so the gate refuses further payments until the finalizer
                // sees this run end.
                cycle.completed = false;
            }
            catch (Exception exception)
            {
                cycle.failed = true;
                plugin.ReportNpcInteractionError(exception);
            }
        }

        /// <summary>
        /// MoveNext prefix. It claims only iterators recorded as the pending routine of their
        /// machine; __state carries the cycle to the finalizer and stays null when nothing was
        /// claimed.
        /// </summary>
        public static void NpcMuncherCycleMovePrefix(object __instance, out object __state)
        {
            __state = null;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return;
            try
            {
                GunberMuncherController owner = npcMuncherRoutineOwner.GetValue(__instance) as GunberMuncherController;
                NpcMuncherCycle cycle;
                if (owner == null || !plugin.npcMuncherCycles.TryGetValue(owner, out cycle) ||
                    !ReferenceEquals(cycle.routine, __instance) || !cycle.pending) return;
                // Re-entering while already moving, or stepping a stale or failed cycle, marks it
                // failed without claiming it, so the finalizer leaves it alone.
                if (cycle.failed || cycle.moving || !plugin.NpcMuncherCycleCurrent(cycle))
                {
                    cycle.failed = true;
                    return;
                }
                cycle.moving = true;
                __state = cycle;
            }
            catch (Exception exception)
            {
                plugin.ReportNpcInteractionError(exception);
            }
        }

        /// <summary>
        /// Runs after MoveNext whether or not it threw and returns the original exception
        /// unchanged, so the game's own error flow is kept.
        /// </summary>
        public static Exception NpcMuncherCycleMoveFinalizer(object __state, bool __result, Exception __exception)
        {
            NpcMuncherCycle cycle = __state as NpcMuncherCycle;
            if (cycle == null) return __exception;
            try
            {
                if (__exception != null || !cycle.plugin.NpcMuncherCycleCurrent(cycle)) cycle.failed = true;
                // A false result means the reward run ended; completion also needs both slots
                // empty and no earlier failure, otherwise the cycle fails.
                if (!__result)
                {
                    cycle.pending = false;
                    cycle.completed = !cycle.failed && NpcMuncherSlotsEmpty(cycle.owner);
                    if (!cycle.completed) cycle.failed = true;
                }
            }
            catch (Exception exception)
            {
                cycle.failed = true;
                cycle.plugin.ReportNpcInteractionError(exception);
            }
            finally
            {
                // Cleared in finally so an error in this hook never leaves the cycle stuck as
                // moving.
                cycle.moving = false;
            }
            return __exception;
        }

        /// <summary>
        /// Dispose prefix. Disposing the pending routine before MoveNext reported its end fails the
        /// cycle, since its reward did not finish; after a normal end pending is already false and
        /// nothing changes.
        /// </summary>
        public static void NpcMuncherCycleDispose(object __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Unlike the other iterator hooks, this one does not check sessionStarted.
            if (plugin == null) return;
            try
            {
                GunberMuncherController owner = npcMuncherRoutineOwner.GetValue(__instance) as GunberMuncherController;
                NpcMuncherCycle cycle;
                if (owner != null && plugin.npcMuncherCycles.TryGetValue(owner, out cycle) &&
                    ReferenceEquals(cycle.routine, __instance) && cycle.pending)
                {
                    cycle.failed = true;
                    cycle.pending = false;
                }
            }
            catch (Exception exception)
            {
                plugin.ReportNpcInteractionError(exception);
            }
        }

        /// <summary>
        /// The generation is bumped as well as the table cleared, so a cycle object still held by a
        /// running iterator fails NpcMuncherCycleCurrent afterwards.
        /// </summary>
        private void ResetNpcMuncherCycles()
        {
            npcMuncherCycleGeneration++;
            npcMuncherCycles.Clear();
        }

        /// <summary>
        /// Brings npcOxLocal up to date through the refresh and the source-loss check before
        /// returning its Copy.
        /// </summary>
        private NpcOxProgress CaptureNpcOxProgress()
        {
            RefreshNpcOxProgress();
            ObserveNpcOxSourceLoss();
            return npcOxLocal.Copy();
        }

        /// <summary>
        /// Segment layout: an int marker, a presence bool, then the progress when present;
        /// ReadNpcOxProgress expects the same marker.
        /// </summary>
        private static void WriteNpcOxProgress(System.IO.BinaryWriter writer, NpcOxProgress progress)
        {
            writer.Write(3233871);
            writer.Write(progress != null);
            if (progress != null) NpcOxSourceWire.WriteProgress(writer, progress, true);
        }

        private static NpcOxProgress ReadNpcOxProgress(System.IO.BinaryReader reader)
        {
            // Reaching the end of the stream reads as no progress rather than as an error.
            if (reader.BaseStream.Position == reader.BaseStream.Length) return null;
            RequireRecovery(reader.ReadInt32() == 3233871, "Unexpected Ox journal segment.");
            // The bool is read back as a raw byte so any value other than 0 or 1 is rejected as
            // corrupt.
            byte presence = reader.ReadByte();
            RequireRecovery(presence <= 1, "Invalid Ox journal presence.");
            if (presence == 0) return null;
            NpcOxProgress progress = NpcOxSourceWire.ReadProgress(reader, true);
            RequireRecovery(NpcOxSourceWire.Valid(progress), "Invalid Ox journal progress.");
            return progress;
        }

        /// <summary>
        /// Personal flags and stage are applied from any journal; the full local state is replaced
        /// only when the journal was written on the current floor.
        /// </summary>
        private void PrepareNpcOxRecovery(ClientRecoveryJournal journal)
        {
            if (journal.ox == null) return;
            ApplyNpcOxPersonalProgress(journal.ox);
            if (journal.floor != myFloor) return;
            // Keeps Requested bits from before the restore. Example: old 0b01 and journal 0b10
            // give 0b11 and Revision rises by one; old 0b10 against journal 0b11 changes nothing.
            byte old = npcOxLocal == null ? (byte)0 : npcOxLocal.Requested;
            npcOxLocal = journal.ox.Copy();
            if ((old | npcOxLocal.Requested) != npcOxLocal.Requested)
            {
                npcOxLocal.Requested |= old;
                npcOxLocal.Revision++;
            }
            npcOxAwaitingSnapshot = true;
            // If the stats record a lower arm floor than the saved stage, Flags gains bit 16 and
            // Taken is set to both item bits (1 | 2).
            if (GameStatsManager.Instance.CurrentRobotArmFloor < npcOxLocal.Stage)
            {
                npcOxLocal.Flags |= 16;
                npcOxLocal.Taken = 3;
            }
            RefreshNpcOxProgress();
        }

        /// <summary>
        /// Clamps CurrentRobotArmFloor to 0..5 and then lowers it to the saved stage, never raising
        /// it. Example: current 4 and stage 2 give 2; current 7 and stage 6 give 5.
        /// </summary>
        private static void ApplyNpcOxPersonalProgress(NpcOxProgress progress)
        {
            GameStatsManager manager = GameStatsManager.Instance;
            manager.CurrentRobotArmFloor = Mathf.Min(Mathf.Clamp(manager.CurrentRobotArmFloor, 0, 5),
                progress.Stage);
            // Flag bits 1, 2 and 4 each add one Gungeon flag; flags are only added here, never
            // removed.
            if ((progress.Flags & 1) != 0)
                manager.m_flags.Add(GungeonFlags.DISCOVERED_ROBOT_ARM_PIECE);
            if ((progress.Flags & 2) != 0)
                manager.m_flags.Add(GungeonFlags.METAGAME_ACCEPTED_ROBOT);
            if ((progress.Flags & 4) != 0)
                manager.m_flags.Add(GungeonFlags.METAGAME_REJECTED_ROBOT);
        }

        /// <summary>
        /// Merges journal or refreshed progress with the quest items the restored player already
        /// holds, then clears taken sources from the world.
        /// </summary>
        private void RestoreNpcOxSources(ClientJournalRestore restore)
        {
            if (restore.snapshot.ox != null) PrepareNpcOxRecovery(restore.snapshot);
            else RefreshNpcOxProgress();
            byte local = CaptureNpcOxItems(restore.player);
            // Item bits 64 and 128 from CaptureNpcOxItems become Taken bits 1 and 2; Revision
            // rises only if a bit was added.
            byte taken = (byte)(npcOxLocal.Taken | ((local & 64) != 0 ? 1 : 0) |
                ((local & 128) != 0 ? 2 : 0));
            if (taken != npcOxLocal.Taken)
            {
                npcOxLocal.Taken = taken;
                npcOxLocal.Revision++;
            }
            RetireNpcOxTakenSources();
            npcOxSendTimer = 0;
        }

        /// <summary>
        /// Removes quest sources already taken. When any of Flags bits 2, 4 or 16 (mask 22) is set,
        /// the primary player's arm and balloons are used up and balloons attached to that player
        /// are destroyed.
        /// </summary>
        private void RetireNpcOxTakenSources()
        {
            FloorScenes scenes = CurrentRecoveryScenes();
            if ((npcOxLocal.Flags & 22) != 0)
            {
                PlayerController ownerPlayer = GameManager.Instance.PrimaryPlayer;
                if (ownerPlayer != null)
                {
                    foreach (PickupObject item in new List<PickupObject>(ownerPlayer.additionalItems))
                    {
                        if (item != null && (item is RobotArmItem || item is RobotArmBalloonsItem))
                            ownerPlayer.UsePuzzleItem(item);
                    }
                    foreach (BalloonAttachmentDoer doer in
                        UnityEngine.Resources.FindObjectsOfTypeAll<BalloonAttachmentDoer>())
                    {
                        if (doer.AttachTarget == ownerPlayer)
                            UnityEngine.Object.Destroy(doer.gameObject);
                    }
                }
            }

            // Items held by any player are collected first so that only loose world copies are
            // destroyed below.
            HashSet<PickupObject> equipped = new HashSet<PickupObject>();
            foreach (PlayerController knownPlayer in UnityEngine.Resources.FindObjectsOfTypeAll<PlayerController>())
            {
                foreach (PickupObject heldItem in knownPlayer.additionalItems) equipped.Add(heldItem);
            }
            foreach (PickupObject pickup in UnityEngine.Resources.FindObjectsOfTypeAll<PickupObject>())
            {
                // Maps the two item types to Taken bits 1 and 2; any other pickup gets 0 and fails
                // the mask test.
                byte flag = pickup is RobotArmItem ? (byte)1 :
                    pickup is RobotArmBalloonsItem ? (byte)2 : (byte)0;
                if ((npcOxLocal.Taken & flag) == 0 || equipped.Contains(pickup)) continue;
                UnityEngine.SceneManagement.Scene scene = pickup.gameObject.scene;
                // Only objects in a loaded scene of the current recovery floor are touched; assets
                // returned by FindObjectsOfTypeAll that sit in no scene are left alone.
                if (!scene.IsValid() || !scenes.Contains(pickup.gameObject)) continue;
                if (pickup is RobotArmItem) ((RobotArmItem)pickup).GetRidOfMinimapIcon();
                else ((RobotArmBalloonsItem)pickup).GetRidOfMinimapIcon();
                // Deactivated first because Destroy takes effect only at the end of the frame.
                pickup.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(pickup.gameObject);
            }

            // Arm givers are retired only when the arm is taken: marked picked, removed from their
            // room and the unassigned interactable list, then destroyed.
            foreach (BasicInteractItemGiver giver in UnityEngine.Resources.FindObjectsOfTypeAll<BasicInteractItemGiver>())
            {
                if ((npcOxLocal.Taken & 1) == 0 || giver.pickupIdToGive != GlobalItemIds.RobotArm)
                    continue;
                UnityEngine.SceneManagement.Scene scene = giver.gameObject.scene;
                if (!scene.IsValid() || !scenes.Contains(giver.gameObject)) continue;
                NpcGiverPicked.SetValue(giver, true);
                RoomHandler room = NpcGiverRoom.GetValue(giver) as RoomHandler;
                if (room != null) room.DeregisterInteractable(giver);
                RoomHandler.unassignedInteractableObjects.Remove(giver);
                giver.enabled = false;
                giver.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(giver.gameObject);
            }
        }

        /// <summary>
        /// Item bits are 64 for the arm and 128 for the balloons, the same bits RestoreNpcOxItems
        /// masks with 192 in the saved inventory flags.
        /// </summary>
        private static byte NpcOxItemFlag(PickupObject item)
        {
            if (item == null) return 0;
            if (item is RobotArmItem) return 64;
            if (item is RobotArmBalloonsItem) return 128;
            return 0;
        }

        /// <summary>
        /// ORs the bits of every additional item the player holds; two copies of one item still
        /// yield a single bit.
        /// </summary>
        private static byte CaptureNpcOxItems(PlayerController player)
        {
            byte result = 0;
            foreach (PickupObject item in player.additionalItems) result |= NpcOxItemFlag(item);
            return result;
        }

        /// <summary>
        /// Rebuilds the arm and balloons recorded in the saved inventory flags, skipping any the
        /// player already holds, then removes their sources from the current floor.
        /// </summary>
        private static void RestoreNpcOxItems(ClientJournalRestore restore)
        {
            byte required = (byte)(restore.snapshot.inventory.flags & 192);
            if (required == 0) return;
            PlayerController player = restore.player;
            byte local = CaptureNpcOxItems(player);
            foreach (int id in new[] { GlobalItemIds.RobotArm, GlobalItemIds.RobotBalloons })
            {
                byte flag = id == GlobalItemIds.RobotArm ? (byte)64 : (byte)128;
                if ((required & flag) == 0 || (local & flag) != 0) continue;
                PickupObject source = PickupObjectDatabase.GetById(id);
                // Aborts recovery if the database has no entry for the id or the entry is not the
                // expected item type.
                RequireRecovery(NpcOxItemFlag(source) == flag, "The saved Ox item asset is unavailable.");
                UnityEngine.GameObject instance = UnityEngine.Object.Instantiate(source.gameObject);
                restore.created.Add(instance);
                PickupObject clone = instance.GetComponent<PickupObject>();
                // The clone is disabled, marked picked, made non-colliding and invisible, and
                // loses its minimap icon before AcquirePuzzleItem, so it behaves as an item
                // already collected.
                clone.enabled = false;
                (flag == 64 ? NpcOxArmPicked : NpcOxBalloonsPicked).SetValue(clone, true);
                clone.specRigidbody.enabled = false;
                clone.renderer.enabled = false;
                if (flag == 64) ((RobotArmItem)clone).GetRidOfMinimapIcon();
                else ((RobotArmBalloonsItem)clone).GetRidOfMinimapIcon();
                player.AcquirePuzzleItem(clone);
            }
            // A balloon effect is spawned only when no BalloonAttachmentDoer already targets the
            // player; its prefab comes from the balloons item found in the player's additional
            // items.
            if ((required & 128) != 0)
            {
                bool attached = false;
                foreach (BalloonAttachmentDoer doer in
                    UnityEngine.Resources.FindObjectsOfTypeAll<BalloonAttachmentDoer>())
                {
                    if (doer.AttachTarget == player) attached = true;
                }
                if (!attached)
                {
                    RobotArmBalloonsItem balloons = (RobotArmBalloonsItem)player.additionalItems.Find(item =>
                        item != null && item is RobotArmBalloonsItem);
                    UnityEngine.GameObject effect = UnityEngine.Object.Instantiate(
                        balloons.BalloonAttachPrefab.gameObject);
                    restore.created.Add(effect);
                    effect.GetComponent<BalloonAttachmentDoer>().Initialize(player);
                }
            }
            // Same world cleanup as RetireNpcOxTakenSources, but keyed by the required item bits
            // and also removing sprite outlines.
            FloorScenes scenes = CurrentRecoveryScenes();
            HashSet<PickupObject> equipped = new HashSet<PickupObject>();
            foreach (PlayerController knownPlayer in UnityEngine.Resources.FindObjectsOfTypeAll<PlayerController>())
            {
                foreach (PickupObject heldItem in knownPlayer.additionalItems) equipped.Add(heldItem);
            }

            foreach (PickupObject worldItem in UnityEngine.Resources.FindObjectsOfTypeAll<PickupObject>())
            {
                if ((NpcOxItemFlag(worldItem) & required) == 0 || equipped.Contains(worldItem)) continue;
                UnityEngine.SceneManagement.Scene scene = worldItem.gameObject.scene;
                if (!scene.IsValid() || !scenes.Contains(worldItem.gameObject)) continue;
                if (worldItem is RobotArmItem) ((RobotArmItem)worldItem).GetRidOfMinimapIcon();
                else ((RobotArmBalloonsItem)worldItem).GetRidOfMinimapIcon();
                SpriteOutlineManager.RemoveOutlineFromSprite(worldItem.sprite, false);
                worldItem.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(worldItem.gameObject);
            }

            // Givers of either required item are disabled and deregistered; the object itself is
            // destroyed only when the giver is set to destroy itself on acquisition.
            foreach (BasicInteractItemGiver giver in UnityEngine.Resources.FindObjectsOfTypeAll<BasicInteractItemGiver>())
            {
                byte flag = giver.pickupIdToGive == GlobalItemIds.RobotArm ? (byte)64 :
                    giver.pickupIdToGive == GlobalItemIds.RobotBalloons ? (byte)128 : (byte)0;
                if ((flag & required) == 0) continue;
                UnityEngine.SceneManagement.Scene scene = giver.gameObject.scene;
                if (!scene.IsValid() || !scenes.Contains(giver.gameObject)) continue;
                NpcGiverPicked.SetValue(giver, true);
                giver.enabled = false;
                RoomHandler room = NpcGiverRoom.GetValue(giver) as RoomHandler;
                if (room != null) room.DeregisterInteractable(giver);
                RoomHandler.unassignedInteractableObjects.Remove(giver);
                SpriteOutlineManager.RemoveOutlineFromSprite(giver.sprite, false);
                if (giver.destroyThisOnAcquisition)
                {
                    giver.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(giver.gameObject);
                }
            }

            // Enemies in the current scenes lose any pending arm or balloon drop; those that
            // carried balloons also lose the balloons attached to them below.
            HashSet<GameActor> namedActors = new HashSet<GameActor>();
            foreach (AIActor knownActor in UnityEngine.Resources.FindObjectsOfTypeAll<AIActor>())
            {
                if (!knownActor.gameObject.scene.IsValid() || !scenes.Contains(knownActor.gameObject)) continue;
                // Walks backwards so RemoveAt does not shift entries still to be visited.
                for (int position = knownActor.AdditionalSimpleItemDrops.Count - 1; position >= 0; position--)
                {
                    byte flag = NpcOxItemFlag(knownActor.AdditionalSimpleItemDrops[position]);
                    if ((flag & required) == 0) continue;
                    knownActor.AdditionalSimpleItemDrops.RemoveAt(position);
                    if (flag == 128) namedActors.Add(knownActor);
                }
            }
            foreach (BalloonAttachmentDoer doer in UnityEngine.Resources.FindObjectsOfTypeAll<BalloonAttachmentDoer>())
            {
                if (namedActors.Contains(doer.AttachTarget))
                    UnityEngine.Object.Destroy(doer.gameObject);
            }
        }

        /// <summary>
        /// Installs the quest hooks: the transpiler on puzzle setup and arm pickup, plus hooks on
        /// setup end, item pickup, combining, balloon attachment and enemy loot drops.
        /// </summary>
        private void InstallNpcOxSourceHooks(Harmony harmony)
        {
            Type type = typeof(EtgMultiplayerPlugin);
            foreach (System.Reflection.MethodInfo setup in new[]
            {
                AccessTools.Method(typeof(RobotArmQuestController), "HandlePuzzleSetup"),
                AccessTools.Method(typeof(RobotArmItem), "Pickup")
            })
            {
                harmony.Patch(setup, null, null, new HarmonyMethod(type, "NpcOxSourceTranspiler"));
            }
            harmony.Patch(AccessTools.Method(typeof(RobotArmQuestController), "HandlePuzzleSetup"), null,
                new HarmonyMethod(type, "NpcOxSetupFinished"));
            foreach (Type itemType in new[] { typeof(RobotArmItem), typeof(RobotArmBalloonsItem) })
            {
                harmony.Patch(AccessTools.Method(itemType, "Pickup"),
                    new HarmonyMethod(type, "NpcOxPickupPrefix"),
                    new HarmonyMethod(type, "NpcOxPickupPostfix"));
            }
            harmony.Patch(AccessTools.Method(typeof(RobotArmQuestController), "CombineBalloonsWithArm"), null,
                new HarmonyMethod(type, "NpcOxCombinedPostfix"));
            harmony.Patch(AccessTools.Method(typeof(RobotArmBalloonsItem), "AttachBalloonToGameActor"),
                new HarmonyMethod(type, "NpcOxAttachPrefix"));
            harmony.Patch(AccessTools.Method(typeof(AIActor), "HandleLootPinata"), null,
                new HarmonyMethod(type, "NpcOxDeathPostfix"));
        }

        /// <summary>
        /// Rewrites calls to GetFlag, GetPlayerStatValue and DistributeComplexSecretPuzzleItems
        /// into static plugin methods whose first parameter receives the instance already on the
        /// stack, as NpcOxPersonalFlag and NpcOxPersonalStat show. Each instruction is copied,
        /// keeping its labels and blocks.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<CodeInstruction> NpcOxSourceTranspiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo flag = AccessTools.Method(typeof(GameStatsManager), "GetFlag",
                new[] { typeof(GungeonFlags) });
            System.Reflection.MethodInfo stat = AccessTools.Method(typeof(GameStatsManager), "GetPlayerStatValue");
            System.Reflection.MethodInfo distribute = AccessTools.Method(typeof(DungeonData),
                "DistributeComplexSecretPuzzleItems");
            foreach (CodeInstruction instruction in instructions)
            {
                CodeInstruction copy = new CodeInstruction(instruction);
                string replacement = copy.Calls(flag) ? "NpcOxPersonalFlag" :
                    copy.Calls(stat) ? "NpcOxPersonalStat" :
                    copy.Calls(distribute) ? "DistributeNpcOxSources" : null;
                if (replacement != null)
                {
                    // A static call replaces the original call; the arguments already pushed are
                    // left as they are.
                    copy.opcode = System.Reflection.Emit.OpCodes.Call;
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                }
                yield return copy;
            }
        }

        /// <summary>
        /// In a session, the flag set is read directly instead of going through GetFlag.
        /// </summary>
        public static bool NpcOxPersonalFlag(GameStatsManager stats, GungeonFlags flag)
        {
            if (Instance == null || !Instance.sessionStarted) return stats.GetFlag(flag);
            return stats.m_flags.Contains(flag);
        }

        /// <summary>
        /// In a session the value is the native session stats plus every character's stats, with a
        /// null session object adding 0. Example: session 3 and characters 1 and 2 give 6.
        /// </summary>
        public static float NpcOxPersonalStat(GameStatsManager stats, TrackedStats stat)
        {
            if (Instance == null || !Instance.sessionStarted) return stats.GetPlayerStatValue(stat);
            object nativeValue = NativeSessionStats.GetValue(stats);
            GameStats shared = (GameStats)nativeValue;
            float value = shared == null ? 0 : shared.GetStatValue(stat);
            foreach (GameStats character in stats.m_characterStats.Values)
                value += character.GetStatValue(stat);
            return value;
        }
    }
}
