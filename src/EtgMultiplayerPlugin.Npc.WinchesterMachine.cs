/*
 * Rebuilds a saved reward chest and the items lying around it for a restoring client, and hooks
 * the shooting-gallery conversation FSM, room controller and gun so that a paid game is tracked
 * per room. RestoreNpcWinchesterChest sets the thread-static npcWinchesterChestInitializing around
 * the native chest setup. The transpiled Chest code then reads fixed random values and skips the
 * mimic roll for that one chest only. The Harmony hooks keep one NpcWinchesterGame for each room
 * key in npcWinchesterGames, moving it from Paid to Playing. Each change to a game calls
 * PersistClientRecovery. While client recovery is blocked, the gun's Start and the per-frame
 * updates of the gun and room controller are suppressed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using Actions = HutongGames.PlayMaker.Actions;
using Random = UnityEngine.Random;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Compared by chest reference in the replacement random and mimic helpers. It is non-null only
    /// while a restored chest runs its native setup, so every other chest keeps rolling normally.
    /// </summary>
    [ThreadStatic] private static NpcWinchesterChest npcWinchesterChestInitializing;
    /// <summary>
    /// Read by NpcWinchesterTargets through GetValue, and cast there to a List of
    /// ArtfulDodgerTargetController.
    /// </summary>
    private static readonly FieldInfo NpcWinchesterRoomTargets;

    // The native Chest constructor and Initialize use the same randomizer for
    // the visual variant. Only the selected synchronized instance may consume
    // the global seed independently, and contents are applied before the game
    // computes a rainbow chest's variant. The client therefore reproduces the
    // exact original contents and type instead of reconciling repeated rolls.
    private NpcWinchesterChest RestoreNpcWinchesterChest(
        NpcWinchesterChest saved, RoomHandler room, ClientJournalRestore restore)
    {
        // A missing saved chest restores to null, so callers can pass an absent record straight
        // through.
        if (saved == null) return null;
        // A record that still belongs to the current dungeon object is reused as it is. Only the
        // personal-reward owner of its chest and of each ground pickup is repointed to the
        // restoring player.
        if (saved.dungeon != null && saved.dungeon ==
            GameManager.Instance.Dungeon.gameObject)
        {
            NpcPersonalRewardSource source = NpcPersonalSource(saved.chest);
            if (source != null) source.player = restore.player;
            foreach (NpcWinchesterChestItem entry in saved.ground)
            {
                source = NpcPersonalSource(entry.pickup);
                if (source != null) source.player = restore.player;
            }
            return saved;
        }

        // Otherwise a fresh record copies every saved flag and points at the current dungeon. The
        // lists are copied so that the RemoveRange below cannot change the saved record. A null
        // contentIds stays null, but forceContentIds must be non-null because the List constructor
        // throws on null.
        NpcWinchesterChest restored = new NpcWinchesterChest
        {
            spawned = saved.spawned,
            template = saved.template,
            open = saved.open,
            broken = saved.broken,
            taken = saved.taken,
            position = saved.position,
            spewedContents = saved.spewedContents,
            contentIds = saved.contentIds == null ? null :
                new List<int>(saved.contentIds),
            forceContentIds = new List<int>(saved.forceContentIds),
            rainbow = saved.rainbow,
            glitch = saved.glitch,
            identifier = saved.identifier,
            chestType = saved.chestType,
            magnificence = saved.magnificence,
            secretRevealed = saved.secretRevealed,
            locked = saved.locked,
            lockBroken = saved.lockBroken,
            sealedChest = saved.sealedChest,
            preventFuse = saved.preventFuse,
            forceDropForRainbow = saved.forceDropForRainbow,
            rainbowHighFirst = saved.rainbowHighFirst,
            dungeon = GameManager.Instance.Dungeon.gameObject
        };
        // The shared spawn state is saved so the finally block can put it back even if
        // instantiation or a reflective call throws. This also lets a nested restore return the
        // outer values intact.
        PlayerController previousPlayer = npcPersonalSpawnPlayer;
        Guid previousOwner = npcPersonalSpawnOwner;
        bool previousSharedPickup = spawningSharedPickup;
        NpcWinchesterChest previousInitializing = npcWinchesterChestInitializing;
        // Pickups spawned during the restore are marked shared and attributed to the restoring
        // player, with an empty owner Guid.
        npcPersonalSpawnPlayer = restore.player;
        npcPersonalSpawnOwner = Guid.Empty;
        spawningSharedPickup = true;
        try
        {
            if (saved.spawned)
            {
                // A chest object is rebuilt only if it still exists in the world. Open or broken
                // chests stay visible, and an intact chest counts only while it is not taken. For
                // example, spawned, closed and taken leaves restored.chest null.
                if (saved.open || saved.broken || !saved.taken)
                {
                    GameObject instance = UnityEngine.Object.Instantiate(
                        NpcPersonalChestTemplate(saved.template).gameObject,
                        saved.position, Quaternion.identity);
                    // Recorded in restore.created together with every other object this restore
                    // instantiates.
                    restore.created.Add(instance);
                    NpcPersonalRewardSpawned(instance);
                    Chest chest = instance.GetComponent<Chest>();
                    restored.chest = chest;
                    chest.MimicGuid = null;
                    chest.ChestIdentifier =
                        (Chest.SpecialChestIdentifier)saved.identifier;
                    chest.IsRainbowChest = saved.rainbow;
                    chest.ForceGlitchChest = saved.glitch;
                    chest.forceContentIds = new List<int>(saved.forceContentIds);
                    // Saved ids map back to database pickups, so the chest spews the same items. A
                    // null id list leaves contents null.
                    chest.contents = saved.contentIds == null ? null :
                        saved.contentIds.ConvertAll(id =>
                        PickupObjectDatabase.GetById(id));
                    chest.ChestType =
                        (Chest.GeneralChestType)saved.chestType;
                    chest.GeneratedMagnificence = saved.magnificence;
                    chest.PreventFuse = saved.preventFuse;
                    // The rainbow forced-drop field is written through its reflection handle
                    // rather than a public member.
                    NpcWinchesterForceRainbowDrop.SetValue(
                        chest, saved.forceDropForRainbow);
                    // Set just before the reflective calls. Inside them, Random.value reads for
                    // this chest become 1 in Initialize, and 0 or 1 elsewhere according to
                    // rainbowHighFirst.
                    npcWinchesterChestInitializing = restored;
                    // The room is stored in the chest's native field before either native routine
                    // runs.
                    NpcPersonalNativeRoom.SetValue(chest, room);
                    // Opened or broken chests only run Initialize. An intact closed chest goes
                    // through HandleSpawnBehavior instead.
                    if (saved.open || saved.broken)
                        AccessTools.Method(typeof(Chest), "Initialize").Invoke(chest, null);
                    else
                        AccessTools.Method(typeof(Chest), "HandleSpawnBehavior").Invoke(chest, null);
                    // These flags are applied after the native setup so they overwrite whatever
                    // that setup assigned.
                    if (saved.secretRevealed) chest.RevealSecretRainbow();
                    if (!saved.locked)
                        chest.ForceUnlock();
                    chest.IsLockBroken = saved.lockBroken;
                    chest.IsSealed = saved.sealedChest;
                    chest.IsOpen = saved.open;
                    chest.IsBroken = saved.broken;
                    chest.pickedUp = saved.taken;
                    if (saved.open || saved.broken)
                    {
                        // The last frame of the break or open clip is shown, so the chest appears
                        // in its final state without replaying the animation.
                        tk2dSpriteAnimationClip clip = chest.spriteAnimator.GetClipByName(
                            saved.broken ? chest.breakAnimName : chest.openAnimName);
                        chest.sprite.SetSprite(clip.frames[clip.frames.Length - 1].spriteId);
                        if (chest.LockAnimator != null)
                            chest.LockAnimator.gameObject.SetActive(false);
                        if (saved.broken)
                        {
                            chest.specRigidbody.enabled = false;
                            if (chest.ShadowSprite != null)
                                chest.ShadowSprite.gameObject.SetActive(false);
                            // For a broken chest, every cell from the collider's bottom-left to
                            // its top-right, inclusive, is marked unoccupied. For example, corners
                            // (10,5) and (11,6) free four cells.
                            IntVector2 min = chest.specRigidbody.UnitBottomLeft.ToIntVector2();
                            IntVector2 max = chest.specRigidbody.UnitTopRight.ToIntVector2();
                            for (int x = min.x; x <= max.x; ++x)
                                for (int y = min.y; y <= max.y; ++y)
                                    GameManager.Instance.Dungeon.data[
                                        new IntVector2(x, y)].isOccupied = false;
                        }
                    }
                    else
                    {
                        // Only a chest that is neither open nor broken is registered on the
                        // minimap.
                        chest.RegisterChestOnMinimap(room);
                    }
                }
            }
            // The marker is cleared before the ground items are restored, so their instantiation
            // rolls randomly again. The finally block clears it once more if an exception skips
            // this line.
            npcWinchesterChestInitializing = previousInitializing;

            foreach (NpcWinchesterChestItem item in saved.ground)
            {
                // Only the item's state, position and flags are copied.
                // RestoreNpcWinchesterChestItem fills in the live pickup reference.
                NpcWinchesterChestItem restoredItem = new NpcWinchesterChestItem
                {
                    state = item.state,
                    position = item.position,
                    mimic = item.mimic,
                    ignoredByRat = item.ignoredByRat,
                    clearIgnoredByRatOnPickup = item.clearIgnoredByRatOnPickup
                };
                RestoreNpcWinchesterChestItem(restoredItem, restore);
                restored.ground.Add(restoredItem);
            }
            // A presentation in progress is marked to resume. presented is true only when no
            // presentation was running and the chest was opened, broken or taken. A closed,
            // intact, untaken chest stays false.
            restored.presenting = saved.presenting;
            restored.resumePresentation = saved.presenting;
            restored.presented = !saved.presenting && (saved.open || saved.broken || saved.taken);
            // Contents already spewed before the save are dropped so the presentation resumes with
            // the rest. For example, 3 contents with 1 spewed leave 2, their ids are rebuilt, and
            // the counter resets to 0.
            if (saved.presenting && restored.chest != null && saved.spewedContents > 0)
            {
                restored.chest.contents.RemoveRange(0, saved.spewedContents);
                restored.contentIds = restored.chest.contents.ConvertAll(item => item.PickupObjectId);
                restored.spewedContents = 0;
            }
            return restored;
        }
        finally
        {
            npcWinchesterChestInitializing = previousInitializing;
            npcPersonalSpawnPlayer = previousPlayer;
            npcPersonalSpawnOwner = previousOwner;
            spawningSharedPickup = previousSharedPickup;
        }
    }

    /// <summary>
    /// Spawns one ground item from its pickup id at the saved position. Both the instance and any
    /// debris object it creates are recorded in restore.created. The saved pickup state is applied,
    /// and item.pickup is set to the resulting PickupObject along with the rat-ignore flags. A gun
    /// becomes a gun-mimic when item.mimic is set, is activated before its state is applied, and is
    /// dropped through DropGun. Any other pickup is dropped in place with zero velocity. Either
    /// way, the debris is kept out of pits.
    /// </summary>
    private void RestoreNpcWinchesterChestItem(
        NpcWinchesterChestItem item, ClientJournalRestore restore)
    {
        GameObject instance = UnityEngine.Object.Instantiate(
            PickupObjectDatabase.GetById(item.state.pickupId).gameObject,
            item.position, Quaternion.identity);
        restore.created.Add(instance);
        NpcPersonalRewardSpawned(instance);
        Gun gun = instance.GetComponent<Gun>();
        DebrisObject debris;
        if (gun != null)
        {
            if (item.mimic)
                instance.AddComponent<MimicGunMimicModifier>();
            instance.SetActive(true);
            ApplyPickupState(gun, item.state, false, false);
            debris = gun.DropGun(0f);
            restore.created.Add(debris.gameObject);
        }
        else
        {
            debris = LootEngine.DropItemWithoutInstantiating(
                instance, item.position, Vector2.zero, 0f,
                false, false, false, true);
            ApplyPickupState(instance.GetComponent<PickupObject>(), item.state,
                false, false);
        }
        debris.PreventFallingInPits = true;
        // The pickup is searched in the debris's children, because for guns the debris object
        // differs from the instantiated instance.
        item.pickup = debris.GetComponentInChildren<PickupObject>();
        item.pickup.IgnoredByRat = item.ignoredByRat;
        item.pickup.ClearIgnoredByRatFlagOnPickup = item.clearIgnoredByRatOnPickup;
    }

    /// <summary>
    /// Copies each instruction of the patched Chest method. Every call to the Random.value getter
    /// is turned into a call to a static helper that receives the chest via ldarg.0. Initialize
    /// uses the variant helper, and any other patched method uses the rainbow helper. Calls to
    /// MaybeBecomeMimic are redirected to NpcWinchesterChestMaybeMimic.
    /// </summary>
    private static IEnumerable<CodeInstruction> NpcWinchesterChestInitializeTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        MethodInfo random = AccessTools.PropertyGetter(typeof(Random), "value");
        MethodInfo mimic = AccessTools.Method(typeof(Chest), "MaybeBecomeMimic");
        foreach (CodeInstruction original in instructions)
        {
            CodeInstruction instruction = new CodeInstruction(original);
            if (Equals(instruction.operand, random))
            {
                CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels move to the inserted load so that a branch targeting the random call
                // still pushes the chest argument first.
                load.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return load;
                instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    __originalMethod.Name == "Initialize" ?
                    "NpcWinchesterChestVariantRandom" :
                    "NpcWinchesterChestRainbowRandom");
            }
            else if (Equals(instruction.operand, mimic))
            {
                // Call is required because the replacement is static. The Chest reference already
                // pushed for the instance call becomes its argument.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    "NpcWinchesterChestMaybeMimic");
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Returns 1 for the chest being restored, and a real roll for any other chest.
    /// </summary>
    private static float NpcWinchesterChestVariantRandom(Chest chest)
    {
        return npcWinchesterChestInitializing != null &&
            npcWinchesterChestInitializing.chest == chest ? 1f : Random.value;
    }

    /// <summary>
    /// For the restored chest, rainbowHighFirst selects 0, otherwise 1. Other chests roll normally.
    /// </summary>
    private static float NpcWinchesterChestRainbowRandom(Chest chest)
    {
        if (npcWinchesterChestInitializing == null ||
            npcWinchesterChestInitializing.chest != chest) return Random.value;
        return npcWinchesterChestInitializing.rainbowHighFirst ? 0f : 1f;
    }

    /// <summary>
    /// The restored chest skips the mimic roll entirely; every other chest calls the native method.
    /// </summary>
    private static void NpcWinchesterChestMaybeMimic(Chest chest)
    {
        if (npcWinchesterChestInitializing == null ||
            npcWinchesterChestInitializing.chest != chest)
            chest.MaybeBecomeMimic();
    }

    /// <summary>
    /// Installs the shot hooks first, then patches the FSM payment and switchboard actions, the
    /// room controller's activation, reward and LateUpdate, and the gun's Start, Update and delayed
    /// reward. It also patches the projectile modifier's Start, PlayMakerFSM.Start and SetMode.
    /// </summary>
    private void InstallNpcWinchesterHooks(Harmony harmony)
    {
        InstallNpcWinchesterShotHooks(harmony);
        Type scalar = typeof(EtgMultiplayerPlugin);
        harmony.Patch(AccessTools.Method(typeof(Actions.TakeConsumable), "OnEnter"),
            prefix: new HarmonyMethod(scalar, "NpcWinchesterPaymentPrefix"));
        harmony.Patch(AccessTools.Method(typeof(Actions.ModeSwitchboard), "OnEnter"),
            prefix: new HarmonyMethod(scalar, "NpcWinchesterSwitchboardPrefix"));
        harmony.Patch(AccessTools.Method(typeof(ArtfulDodgerRoomController), "Activate"),
            postfix: new HarmonyMethod(scalar, "NpcWinchesterActivated"));
        harmony.Patch(AccessTools.Method(typeof(ArtfulDodgerRoomController), "HandleReward"),
            postfix: new HarmonyMethod(scalar, "NpcWinchesterRewardRoutine"));
        harmony.Patch(AccessTools.Method(typeof(ArtfulDodgerRoomController), "LateUpdate"),
            prefix: new HarmonyMethod(scalar, "NpcWinchesterUpdateAllowed"));
        harmony.Patch(AccessTools.Method(typeof(ArtfulDodgerGunController), "Start"),
            prefix: new HarmonyMethod(scalar, "NpcWinchesterGunStartPrefix"),
            postfix: new HarmonyMethod(scalar, "NpcWinchesterGunStarted"));
        harmony.Patch(AccessTools.Method(typeof(ArtfulDodgerGunController), "Update"),
            prefix: new HarmonyMethod(scalar, "NpcWinchesterUpdateAllowed"));
        harmony.Patch(AccessTools.Method(typeof(ArtfulDodgerGunController),
            "HandleDelayedReward"), postfix: new HarmonyMethod(scalar,
            "NpcWinchesterWaiting"));
        harmony.Patch(AccessTools.Method(typeof(PostShootProjectileModifier), "Start"),
            prefix: new HarmonyMethod(scalar, "NpcWinchesterModifierStart"));
        harmony.Patch(AccessTools.Method(typeof(PlayMakerFSM), "Start"),
            postfix: new HarmonyMethod(scalar, "NpcWinchesterFsmStarted"));
        harmony.Patch(AccessTools.Method(typeof(Actions.SetMode), "OnEnter"),
            postfix: new HarmonyMethod(scalar, "NpcWinchesterModeChanged"));
    }

    private static bool IsNpcWinchesterAction(FsmStateAction action)
    {
        // Matches only after the session has started, on the named FSM, when its owner is the NPC
        // object or its clone.
        return Instance != null && Instance.sessionStarted &&
            action.Fsm.Name == "DODGER Game of Skill FSM" &&
            (action.Owner.name == "NPC_Artful_Dodger" ||
            action.Owner.name == "NPC_Artful_Dodger(Clone)");
    }

    private static int NpcWinchesterRoomKey(FsmStateAction action)
    {
        RoomHandler room = action.Owner.GetComponent<TalkDoerLite>().GetAbsoluteParentRoom();
        // A missing parent room gives key 0. Otherwise the key comes from the room's base
        // position.
        return room == null ? 0 : NetworkRoomKey(room.area.basePosition);
    }

    private NpcWinchesterGame FindNpcWinchesterGame(int source)
    {
        // Returns the first game with this room key, or null.
        return npcWinchesterGames.Find(game => game.source == source);
    }

    private static PlayMakerFSM FindNpcWinchesterMachine(int source)
    {
        FloorScenes scenes = CurrentRecoveryScenes();
        // FindObjectsOfTypeAll also returns objects that are not in a loaded scene, so only
        // objects in a valid scene that belongs to the current recovery scenes are considered.
        foreach (PlayMakerFSM machine in Resources.FindObjectsOfTypeAll<PlayMakerFSM>())
        {
            if (!machine.gameObject.scene.IsValid() || !scenes.Contains(machine.gameObject) ||
                machine.FsmName != "DODGER Game of Skill FSM") continue;
            TalkDoerLite talk = machine.GetComponent<TalkDoerLite>();
            RoomHandler room = talk.GetAbsoluteParentRoom();
            if (room != null && NetworkRoomKey(room.area.basePosition) == source)
                return machine;
        }
        return null;
    }

    private static ArtfulDodgerRoomController FindNpcWinchesterController(int source)
    {
        FloorScenes scenes = CurrentRecoveryScenes();
        foreach (ArtfulDodgerRoomController controller in Resources.FindObjectsOfTypeAll<ArtfulDodgerRoomController>())
        {
            if (!controller.gameObject.scene.IsValid() ||
                !scenes.Contains(controller.gameObject)) continue;
            RoomHandler room = controller.GetAbsoluteParentRoom();
            if (room != null && NetworkRoomKey(room.area.basePosition) == source)
                return controller;
        }
        return null;
    }

    private static List<ArtfulDodgerTargetController> NpcWinchesterTargets(
        ArtfulDodgerRoomController controller)
    {
        // Returns a sorted copy, leaving the controller's own list untouched. The order is by x
        // and then by y, so (2,5), (2,3), (1,9) becomes (1,9), (2,3), (2,5) on every machine.
        List<ArtfulDodgerTargetController> targets = new List<
            ArtfulDodgerTargetController>((List<ArtfulDodgerTargetController>)
            NpcWinchesterRoomTargets.GetValue(controller));
        targets.Sort((left, right) =>
        {
            int compare = left.PlacedPosition.x.CompareTo(right.PlacedPosition.x);
            return compare == 0 ?
                left.PlacedPosition.y.CompareTo(right.PlacedPosition.y) : compare;
        });
        return targets;
    }

    private static Gun NpcWinchesterFindGun(PlayerController player)
    {
        // Returns the first non-null gun with id 251 that carries the gun controller, or null when
        // the player or inventory is missing.
        if (player == null || player.inventory == null) return null;
        foreach (Gun gun in player.inventory.AllGuns)
        {
            if (gun != null && gun.PickupObjectId == 251 &&
                gun.GetComponent<ArtfulDodgerGunController>() != null)
                return gun;
        }
        return null;
    }

    private static void RecordNpcWinchesterDebit(Actions.TakeConsumable action)
    {
        // Acts only in the "Pay" state of the matched FSM, and only when a room controller is
        // found.
        if (!IsNpcWinchesterAction(action) || action.State.Name != "Pay") return;
        EtgMultiplayerPlugin plugin = Instance;
        int source = NpcWinchesterRoomKey(action);
        ArtfulDodgerRoomController controller = FindNpcWinchesterController(source);
        if (controller == null) return;
        // Any earlier game in the same room is replaced, so each room key holds at most one entry.
        plugin.npcWinchesterGames.RemoveAll(game => game.source == source);
        plugin.npcWinchesterGames.Add(new NpcWinchesterGame
        {
            source = source,
            phase = NpcWinchesterPhase.Paid,
            bounces = Mathf.RoundToInt(controller.NumberBounces),
            shots = Mathf.RoundToInt(controller.NumberShots),
            machine = action.Fsm.FsmComponent,
            controller = controller
        });
        plugin.PersistClientRecovery();
    }

    public static bool NpcWinchesterPaymentPrefix(Actions.TakeConsumable __instance)
    {
        if (!IsNpcWinchesterAction(__instance) || __instance.State.Name != "Pay")
            return true;
        NpcWinchesterGame game = Instance.FindNpcWinchesterGame(
            NpcWinchesterRoomKey(__instance));
        // Runs the original Pay action unless this room already has a game in the Paid phase.
        if (game == null || game.phase != NpcWinchesterPhase.Paid) return true;
        // For a Paid game, the action fires its success event and finishes without running the
        // original, so the payment is not taken again.
        __instance.Fsm.Event(__instance.success);
        __instance.Finish();
        return false;
    }

    public static bool NpcWinchesterSwitchboardPrefix(Actions.ModeSwitchboard __instance)
    {
        if (!IsNpcWinchesterAction(__instance)) return true;
        NpcWinchesterGame game = Instance.FindNpcWinchesterGame(
            NpcWinchesterRoomKey(__instance));
        // Only a Paid game in this room diverts the switchboard. A missing "Give Gun & Start"
        // state also falls back to the original.
        if (game == null || game.phase != NpcWinchesterPhase.Paid) return true;
        FsmState gunState = Array.Find(__instance.Fsm.States,
            state => state.Name == "Give Gun & Start");
        if (gunState == null) return true;
        TalkDoerLite talk = __instance.Owner.GetComponent<TalkDoerLite>();
        // The primary player becomes the talker, and a BeginConversation is run on the current
        // state before jumping directly to the gun-giving state.
        talk.TalkingPlayer = GameManager.Instance.PrimaryPlayer;
        Actions.BeginConversation begin = new Actions.BeginConversation();
        begin.Init(__instance.State);
        begin.OnEnter();
        __instance.Finish();
        __instance.Fsm.SetState(gunState.Name);
        return false;
    }

    public static void NpcWinchesterActivated(ArtfulDodgerRoomController __instance, Fsm sourceFsm)
    {
        EtgMultiplayerPlugin plugin = Instance;
        // Runs after the native Activate; it does nothing outside a session or when the room has
        // no recorded game.
        if (plugin == null || !plugin.sessionStarted) return;
        int source = NetworkRoomKey(__instance.GetAbsoluteParentRoom().area.basePosition);
        NpcWinchesterGame game = plugin.FindNpcWinchesterGame(source);
        if (game == null) return;
        PlayerController owner = GameManager.Instance.PrimaryPlayer;
        // The gun is looked up only if the game does not already hold one. Its index, ammo and the
        // modifier's bounce count are captured for recovery.
        if (game.gun == null) game.gun = NpcWinchesterFindGun(owner);
        if (game.gun != null)
        {
            game.gunIndex = owner.inventory.AllGuns.IndexOf(game.gun);
            game.ammo = game.gun.CurrentAmmo;
            PostShootProjectileModifier modifier =
                game.gun.GetComponent<PostShootProjectileModifier>();
            if (modifier != null) game.bounces = modifier.NumberBouncesToSet;
        }
        game.phase = NpcWinchesterPhase.Playing;
        game.mode = "modeGame";
        // The primary player is made the playing player; the game's phase becomes Playing in mode
        // "modeGame", and recovery state is persisted.
        __instance.gamePlayingPlayer = owner;
        plugin.PersistClientRecovery();
    }

    public static bool NpcWinchesterGunStartPrefix(ArtfulDodgerGunController __instance)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted) return true;
        // Start is suppressed entirely while client recovery is blocked.
        if (plugin.ClientRecoveryBlocked) return false;
        Gun gun = __instance.GetComponent<Gun>();
        // It is also skipped for a gun owned by a recovered game, so the restored gun is not
        // reinitialized.
        return !plugin.npcWinchesterGames.Exists(game =>
            game.recovered && game.gun == gun);
    }

    public static void NpcWinchesterGunStarted(
        ArtfulDodgerGunController __instance, bool __runOriginal)
    {
        EtgMultiplayerPlugin plugin = Instance;
        // Does nothing when the prefix skipped the original Start, outside a session, or when the
        // gun has no player owner.
        if (!__runOriginal || plugin == null || !plugin.sessionStarted) return;
        Gun gun = __instance.GetComponent<Gun>();
        PlayerController owner = gun == null ? null : gun.CurrentOwner as PlayerController;
        if (gun == null || owner == null) return;
        // The room comes from the gun's position rounded up with Ceil, and the first room
        // controller found there is used. A room without one leaves the games unchanged.
        RoomHandler room = GameManager.Instance.Dungeon.data
            .GetAbsoluteRoomFromPosition(gun.transform.position.IntXY(VectorConversions.Ceil));
        List<ArtfulDodgerRoomController> controllers =
            room.GetComponentsAbsoluteInRoom<ArtfulDodgerRoomController>();
        if (controllers.Count == 0) return;
        ArtfulDodgerRoomController controller = controllers[0];
        int source = NetworkRoomKey(controller.GetAbsoluteParentRoom().area.basePosition);
        NpcWinchesterGame game = plugin.FindNpcWinchesterGame(source);
        if (game == null) return;
        // The game in that room is moved to Playing, and its controller, gun, inventory index,
        // ammo and bounce count are refreshed before persisting.
        game.phase = NpcWinchesterPhase.Playing;
        game.controller = controller;
        game.gun = gun;
        game.gunIndex = owner.inventory.AllGuns.IndexOf(gun);
        game.ammo = gun.CurrentAmmo;
        PostShootProjectileModifier modifier = gun.GetComponent<PostShootProjectileModifier>();
        if (modifier != null) game.bounces = modifier.NumberBouncesToSet;
        controller.gamePlayingPlayer = owner;
        plugin.PersistClientRecovery();
    }

    /// <summary>
    /// Shared prefix for the gun's Update and the room controller's LateUpdate. Both are skipped
    /// only while a session is running and client recovery is blocked.
    /// </summary>
    public static bool NpcWinchesterUpdateAllowed()
    {
        return Instance == null || !Instance.sessionStarted ||
            !Instance.ClientRecoveryBlocked;
    }
}
}
