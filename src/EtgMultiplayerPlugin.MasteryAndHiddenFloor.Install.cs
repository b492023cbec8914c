/*
 * Installs the plugin's Harmony hooks in one pass. Each step finds a target method by reflection,
 * either on a game type or on the plugin's own type, and attaches prefix, postfix, finalizer or
 * transpiler methods named on the plugin. Every target is null-checked, so a target that cannot be
 * found is skipped and the remaining installs still run. Several targets are patched by more than
 * one step, above all ApplyEnvironmentTrapRequest, which gathers a long run of prefixes. Between
 * the patches the method also adds fixed entries to sharedBossFlags and sharedKillProgressStats.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    // ------------------------------ Plugin ------------------------------

    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Takes the Harmony instance to patch with, and registers every patch made here under that
        /// instance's id. Harmony's unpatch-by-id can therefore remove them as a group. The method
        /// returns nothing, so a caller cannot tell which targets were found and which were
        /// skipped.
        /// </summary>
        void InstallMasteryAndHiddenFloorHooks(Harmony harmony)
        {
            // Serves two roles. It is the type that declares many of the patch targets, and it is
            // the type HarmonyMethod searches for each patch-method name. Apart from the collision
            // pair taken from OrbitalCollisionHooks, each name string passed to HarmonyMethod here
            // must match a method on EtgMultiplayerPlugin.
            Type selfType = typeof(EtgMultiplayerPlugin);
            // Found by name alone with no parameter list, so AccessTools picks the overload. A
            // null result skips both the prefix and the postfix for boss rewards.
            MethodInfo bossRewardMeta = AccessTools.Method(typeof(RoomHandler), "HandleBossClearReward");
            // The prefix runs before the original body and the postfix after it. Harmony still
            // runs postfixes when a bool prefix returns false to skip the original, so code in the
            // postfix cannot assume the reward body ran.
            if (bossRewardMeta != null)
                harmony.Patch(
                    bossRewardMeta,
                    prefix: new HarmonyMethod(selfType, "BossMasteryPerPlayerPrefix"),
                    postfix: new HarmonyMethod(selfType, "BossMasteryPerPlayerPostfix"));

            // The one-element TrackedStats array pins the single-argument overload of the plugin's
            // own method. The handle is kept and used again later to add a postfix to this same
            // method, so the method ends up carrying both this prefix and that postfix.
            MethodInfo enemyKillEvent = AccessTools.Method(selfType, "EnemyKillStatRecorded", new Type[] { typeof(TrackedStats) });
            // Only the prefix is added here. If the lookup fails, neither this prefix nor the
            // later postfix is installed, because both hang on the same null check of this handle.
            if (enemyKillEvent != null)
                harmony.Patch(
                    enemyKillEvent,
                    prefix: new HarmonyMethod(selfType, "SuppressBroadcastMasteryStatPrefix"));

            // Found by name on the plugin. Wrapping it with a prefix and a postfix surrounds every
            // call of the plugin's own token-counting method, whoever calls it.
            MethodInfo countTokenPickup = AccessTools.Method(selfType, "CountMasteryTokenPickup");
            if (countTokenPickup != null)
                harmony.Patch(
                    countTokenPickup,
                    prefix: new HarmonyMethod(selfType, "CountMasteryTokenPickupPrefix"),
                    postfix: new HarmonyMethod(selfType, "CountMasteryTokenPickupPostfix"));

            // The two-type array must match the parameters exactly: (PersonalLootTemplate, int).
            // If that signature changes, the lookup returns null and the prefix is dropped without
            // an error.
            MethodInfo materializeLoot = AccessTools.Method(selfType, "MaterializePersonalLoot", new Type[] { typeof(PersonalLootTemplate), typeof(int) });
            if (materializeLoot != null)
                harmony.Patch(
                    materializeLoot,
                    prefix: new HarmonyMethod(selfType, "MaterializePersonalLootMasteryPrefix"));

            // Only a postfix is attached, so it runs after the plugin's own world-loot reset has
            // finished, on every call to ClearWorldLootState.
            MethodInfo clearLoot = AccessTools.Method(selfType, "ClearWorldLootState");
            if (clearLoot != null)
                harmony.Patch(clearLoot, postfix: new HarmonyMethod(selfType, "ClearWorldLootMasteryPostfix"));

            // Rat's temp trapdoor request - force every tabletop's secret
            // trapdoor awake before the request path validates/sorts tables.
            MethodInfo ratTrapdoorRequest = AccessTools.Method(selfType, "ApplyRatTrapdoorRequest");
            // A prefix runs at entry on every call of the plugin's request handler. If the handler
            // is renamed, the lookup yields null and the request runs with no wake step.
            if (ratTrapdoorRequest != null)
                harmony.Patch(
                    ratTrapdoorRequest,
                    prefix: new HarmonyMethod(selfType, "WakeRatTrapdoorBeforeRequestPrefix"));

            // The prefix runs ahead of the plugin's pickup-drop handling on every call, before any
            // of its own checks.
            MethodInfo dropHandler = AccessTools.Method(selfType, "HandlePickupDrop");
            if (dropHandler != null)
                harmony.Patch(
                    dropHandler,
                    prefix: new HarmonyMethod(selfType, "WakeSellCellBeforePickupDropPrefix"));

            // A postfix rather than a prefix, so it runs after TryResolveDoorObject has made its
            // own attempt. Through Harmony's __result it can read, and if declared so change, what
            // that attempt returned.
            MethodInfo resolveDoor = AccessTools.Method(selfType, "TryResolveDoorObject");
            if (resolveDoor != null)
                harmony.Patch(
                    resolveDoor,
                    postfix: new HarmonyMethod(selfType, "TryResolveSleepingDoorObjectPostfix"));
            // The single object-typed parameter selects the UnlockDoor overload that takes one
            // object. Any other UnlockDoor overload on the plugin is left unpatched.
            MethodInfo doorApplyState = AccessTools.Method(selfType, "UnlockDoor", new Type[] { typeof(object) });
            if (doorApplyState != null)
                harmony.Patch(
                    doorApplyState,
                    postfix: new HarmonyMethod(selfType, "SettleInactiveDoorUnlockPostfix"));

            // The prefix runs ahead of the body of the plugin's host blank routine each time it
            // executes.
            MethodInfo execHostBlank = AccessTools.Method(selfType, "ExecuteHostBlank");
            if (execHostBlank != null)
                harmony.Patch(
                    execHostBlank,
                    prefix: new HarmonyMethod(selfType, "WakeSecretWallsBeforeHostBlankPrefix"));

            // The prefix runs at entry to the plugin's fireplace request handler, before any of
            // its own steps.
            MethodInfo fireplaceRequest = AccessTools.Method(selfType, "ApplyFireplaceRequest");
            if (fireplaceRequest != null)
                harmony.Patch(
                    fireplaceRequest,
                    prefix: new HarmonyMethod(selfType, "WakeFireplaceBeforeRequestPrefix"));

            // A postfix on a plugin finder runs after the search has produced its result, so it
            // can inspect that result through __result before the caller gets it.
            MethodInfo alcoveSwitch = AccessTools.Method(selfType, "FindSimpleSecretSwitch");
            if (alcoveSwitch != null)
                harmony.Patch(
                    alcoveSwitch,
                    postfix: new HarmonyMethod(selfType, "FindSleepingSimpleSecretSwitchPostfix"));

            // The same finder-postfix arrangement, applied to the plugin's baby-dragon-jail
            // lookup.
            MethodInfo jailLookup = AccessTools.Method(selfType, "FindBabyDragunJail");
            if (jailLookup != null)
                harmony.Patch(
                    jailLookup,
                    postfix: new HarmonyMethod(selfType, "FindSleepingBabyDragunJailPostfix"));

            // The flag-progress handler is wrapped on both sides. The prefix sees the state before
            // the plugin's own flag handling runs, and the postfix sees it after.
            MethodInfo bossFlags = AccessTools.Method(selfType, "HandleBossFlagProgress");
            if (bossFlags != null)
                harmony.Patch(bossFlags,
                    prefix: new HarmonyMethod(selfType, "ForgeClearBossFlagPrefix"),
                    postfix: new HarmonyMethod(selfType, "ForgeClearBossFlagPostfix"));

            // GetHashByComputerID is a game method on GameManager, so this prefix runs on every
            // call anywhere in the game, not only on calls made from the plugin.
            MethodInfo boardHash = AccessTools.Method(typeof(GameManager), "GetHashByComputerID");
            if (boardHash != null)
                harmony.Patch(
                    boardHash,
                    prefix: new HarmonyMethod(selfType, "SharedRatSolutionHashPrefix"));

            // TeleporterController.Update runs every frame for each teleporter, so this postfix
            // runs at that rate too, after the teleporter's own update for the frame.
            MethodInfo teleporterUpdate = AccessTools.Method(typeof(TeleporterController), "Update");
            if (teleporterUpdate != null)
                harmony.Patch(
                    teleporterUpdate,
                    postfix: new HarmonyMethod(selfType, "TeleporterTeammateActivatePostfix"));

            // The BasicBeamController-typed array picks that HandleBeam overload on
            // DemonFaceController. Other overloads keep their normal behaviour.
            MethodInfo demonFaceBeam = AccessTools.Method(
                typeof(DemonFaceController), "HandleBeam", new Type[] { typeof(BasicBeamController) });
            if (demonFaceBeam != null)
                harmony.Patch(demonFaceBeam,
                    prefix: new HarmonyMethod(selfType, "DemonFaceWaterBeamPrefix"));

            // The prefix runs at entry to the plugin's demon-face water request handler.
            MethodInfo demonFaceRequest = AccessTools.Method(selfType, "ApplyDemonFaceWaterRequest");
            if (demonFaceRequest != null)
                harmony.Patch(
                    demonFaceRequest,
                    prefix: new HarmonyMethod(selfType, "WakeDemonFaceBeforeWaterRequestPrefix"));

            // The postfix runs after the plugin's shrine lookup returns, on each call.
            MethodInfo findShrine = AccessTools.Method(selfType, "FindShrine");
            if (findShrine != null)
                harmony.Patch(findShrine,
                    postfix: new HarmonyMethod(selfType, "WakeSleepingShrinePostfix"));

            // The postfix on the chest-carry lookup follows the same pattern as the other finder
            // postfixes.
            MethodInfo findWeaponCase = AccessTools.Method(selfType, "FindChestCarrySource");
            if (findWeaponCase != null)
                harmony.Patch(findWeaponCase,
                    postfix: new HarmonyMethod(selfType, "FindSleepingChestCarrySourcePostfix"));
            // The postfix runs after FindTruthChest on each call.
            MethodInfo findTruth = AccessTools.Method(selfType, "FindTruthChest");
            if (findTruth != null)
                harmony.Patch(findTruth,
                    postfix: new HarmonyMethod(selfType, "FindSleepingTruthChestPostfix"));

            // Copies each entry of SecretBulletManFlags into sharedBossFlags. An empty array adds
            // nothing. The copy is made before the bullet-man update hooks are attached.
            for (int i = 0; i < SecretBulletManFlags.Length; i++)
                sharedBossFlags.Add(SecretBulletManFlags[i]);
            // UnlockPlayableBulletManBehavior.Update runs per frame on each instance, so this
            // prefix and postfix pair surrounds every one of those updates.
            MethodInfo bulletMan = AccessTools.Method(typeof(UnlockPlayableBulletManBehavior), "Update");
            if (bulletMan != null)
                harmony.Patch(
                    bulletMan,
                    prefix: new HarmonyMethod(selfType, "SecretBulletManUpdatePrefix"),
                    postfix: new HarmonyMethod(selfType, "SecretBulletManUpdatePostfix"));
            // Each call passes the Harmony instance, the plugin type, the name of a finder on the
            // plugin and the name of the postfix meant for it. The ten calls differ only in those
            // two names.
            PatchSleepingEnvFinder(harmony, selfType, "FindHanging", "FindSleepingHangingPostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindTrap", "FindSleepingTrapPostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindCrushDoor", "FindSleepingCrushDoorPostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindAlarmMushroom", "FindSleepingAlarmMushroomPostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindInvisibleBridge", "FindSleepingInvisibleBridgePostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindGungeonEgg", "FindSleepingGungeonEggPostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindFlamePipe", "FindSleepingFlamePipePostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindBrazier", "FindSleepingBrazierPostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindMineCartSwitch", "FindSleepingMineCartSwitchPostfix");
            PatchSleepingEnvFinder(harmony, selfType, "FindColumn", "FindSleepingColumnPostfix");
            // Written with the guard and the patch on one statement. It still skips the prefix
            // when the plugin's kickable request handler cannot be found.
            MethodInfo kickableRequest = AccessTools.Method(selfType, "ApplyKickableRequest");
            if (kickableRequest != null) harmony.Patch(kickableRequest,
                prefix: new HarmonyMethod(selfType, "WakeKickableBeforeRequestPrefix"));
            // The prefix runs at entry to the plugin's torch request handler.
            MethodInfo torchRequest = AccessTools.Method(selfType, "ApplyTorchRequest");
            if (torchRequest != null) harmony.Patch(torchRequest,
                prefix: new HarmonyMethod(selfType, "WakeTorchBeforeRequestPrefix"));
            // The Projectile-typed array selects the BeamCollision overload on TorchController
            // that the prefix is written for.
            MethodInfo torchBeamVisual = AccessTools.Method(typeof(TorchController),
                "BeamCollision", new Type[] { typeof(Projectile) });
            // A game method again, so this prefix affects every torch beam collision the game
            // processes.
            if (torchBeamVisual != null) harmony.Patch(torchBeamVisual,
                prefix: new HarmonyMethod(selfType, "TorchBeamCollisionPrefix"));

            // MasteryMirrorStartMethod is read as an already resolved MethodInfo member rather
            // than looked up here. The null check treats it the same way as the local lookups.
            if (MasteryMirrorStartMethod != null)
                harmony.Patch(MasteryMirrorStartMethod,
                    prefix: new HarmonyMethod(selfType, "MirrorStartOncePrefix"));
            // The CollisionData parameter pins the mirror collision overload. Its prefix runs
            // before the game handles a body striking the mirror.
            MethodInfo mirrorCollision = AccessTools.Method(typeof(MirrorController),
                "HandleRigidbodyCollisionWithMirror", new Type[] { typeof(CollisionData) });
            if (mirrorCollision != null) harmony.Patch(mirrorCollision,
                prefix: new HarmonyMethod(selfType, "MirrorProjectileCollisionPrefix"));
            // Interact(PlayerController) on MirrorController is a game method, so the prefix runs
            // for every interaction with a mirror.
            MethodInfo mirrorInteract = AccessTools.Method(typeof(MirrorController),
                "Interact", new Type[] { typeof(PlayerController) });
            if (mirrorInteract != null) harmony.Patch(mirrorInteract,
                prefix: new HarmonyMethod(selfType, "ClientMirrorInteractPrefix"));
            // The prefix runs before SupplyDropItem.DoEffect for each use of that item.
            MethodInfo supplyDropDoEffect = AccessTools.Method(typeof(SupplyDropItem),
                "DoEffect", new Type[] { typeof(PlayerController) });
            if (supplyDropDoEffect != null) harmony.Patch(supplyDropDoEffect,
                prefix: new HarmonyMethod(selfType, "ClientSupplyDropDoEffectPrefix"));
            // The GenericLootTable parameter selects the SpawnEmergencyCrate overload on
            // PlayerController.
            MethodInfo emergencyCrate = AccessTools.Method(typeof(PlayerController),
                "SpawnEmergencyCrate", new Type[] { typeof(GenericLootTable) });
            if (emergencyCrate != null) harmony.Patch(emergencyCrate,
                prefix: new HarmonyMethod(selfType, "ClientSpawnEmergencyCratePrefix"));

            // The target is itself a plugin method whose name ends in Postfix. Patching it makes
            // WakeMirrorBeforeShatterReplayPrefix run ahead of its body each time it is invoked,
            // however it is reached.
            MethodInfo mirrorShatter = AccessTools.Method(selfType, "MirrorShatterBreakPostfix");
            if (mirrorShatter != null)
                harmony.Patch(mirrorShatter,
                    prefix: new HarmonyMethod(selfType, "WakeMirrorBeforeShatterReplayPrefix"));

            // The (int, Vector2) pair fixes which FindMineCartHandle overload receives the
            // postfix.
            MethodInfo findHandle = AccessTools.Method(selfType, "FindMineCartHandle",
                new Type[] { typeof(int), typeof(UnityEngine.Vector2) });
            if (findHandle != null)
                harmony.Patch(findHandle,
                    postfix: new HarmonyMethod(selfType, "FindSleepingMineCartHandlePostfix"));
            // The int parameter pins the overload. The postfix runs after the plugin decides on
            // the NPC target and can inspect that decision.
            MethodInfo aiTargetRequest = AccessTools.Method(selfType, "AcceptNpcGunslingTarget",
                new Type[] { typeof(int) });
            if (aiTargetRequest != null)
                harmony.Patch(aiTargetRequest,
                    postfix: new HarmonyMethod(selfType, "AcceptSleepingNpcGunslingTargetPostfix"));

            // Three more entries are added as raw integers cast to GungeonFlags rather than as
            // named members. The casts keep whatever numeric value is written here.
            sharedBossFlags.Add((GungeonFlags)19000);
            sharedBossFlags.Add((GungeonFlags)10210);
            sharedBossFlags.Add((GungeonFlags)125001);
            // KickableObject.Update runs per frame for each kickable object, so the prefix and
            // postfix run around every one of those frames.
            MethodInfo kickableFire = AccessTools.Method(typeof(KickableObject),
                "Update");
            if (kickableFire != null)
                harmony.Patch(kickableFire,
                    prefix: new HarmonyMethod(selfType, "KickableFireplaceFlagPrefix"),
                    postfix: new HarmonyMethod(selfType, "KickableFireplaceFlagPostfix"));
            // fireplaceExtinguishMethod is another already resolved member. When it is null the
            // whole block, including the priority setup, is skipped.
            if (fireplaceExtinguishMethod != null)
            {
                HarmonyMethod fireExtinguishPrefix = new HarmonyMethod(
                    selfType, "ClientFireplaceExtinguishRequestPrefix");
                // Priority.First puts this prefix ahead of lower-priority prefixes on the same
                // method, including prefixes from other Harmony instances, whatever order they
                // were registered in.
                fireExtinguishPrefix.priority = Priority.First;
                harmony.Patch(fireplaceExtinguishMethod,
                    prefix: fireExtinguishPrefix);
            }
            // Found once and used again many times. Each later Patch on envTrapRequest adds one
            // more prefix to the same plugin method without removing earlier ones. Among equal
            // default priorities, Harmony runs them in the order they were added.
            MethodInfo envTrapRequest = AccessTools.Method(selfType,
                "ApplyEnvironmentTrapRequest");
            // ApplyFireplaceExtinguishTrapPrefix is the first prefix attached to the environment
            // trap handler.
            if (envTrapRequest != null)
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyFireplaceExtinguishTrapPrefix"));
            // The prefix runs at entry to the plugin's Bello firing handler.
            MethodInfo belloFire = AccessTools.Method(selfType,
                "HandleBelloFiring");
            if (belloFire != null)
                harmony.Patch(belloFire,
                    prefix: new HarmonyMethod(selfType, "WakeBelloBeforeFiringPrefix"));
            // Two raw TrackedStats values are added to sharedKillProgressStats. Like the flag
            // entries, they are casts of fixed integers, not named enum members.
            sharedKillProgressStats.Add((TrackedStats)64);
            sharedKillProgressStats.Add((TrackedStats)62);

            // ChestExplodeInSadnessMethod is an already resolved member, guarded the same way. Its
            // prefix is raised to Priority.First.
            if (ChestExplodeInSadnessMethod != null)
            {
                HarmonyMethod chestExplodePrefix = new HarmonyMethod(
                    selfType, "ClientChestFuseTimeoutPrefix");
                // As with the fireplace prefix, Priority.First lets this prefix run before other
                // prefixes on the chest explosion method.
                chestExplodePrefix.priority = Priority.First;
                harmony.Patch(ChestExplodeInSadnessMethod,
                    prefix: chestExplodePrefix);
            }
            // The ChestFuseController parameter selects the countdown overload on Chest. A postfix
            // runs after each call, once the game's own countdown step has been applied.
            MethodInfo chestFuseCountdown = AccessTools.Method(typeof(Chest),
                "HandleExplosionCountdown", new Type[] { typeof(ChestFuseController) });
            if (chestFuseCountdown != null)
                harmony.Patch(chestFuseCountdown,
                    postfix: new HarmonyMethod(
                        selfType, "ClientObserveChestFusePostfix"));
            // The second prefix on the environment trap handler, registered after the fireplace
            // one, so at equal priority it runs after it.
            if (envTrapRequest != null)
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(
                        selfType, "ApplyChestFuseExtinguishTrapPrefix"));

            // The plugin's kill-progress handler is wrapped on both sides by mine-cart hooks.
            MethodInfo enemyKillProgress = AccessTools.Method(selfType,
                "HandleEnemyKillProgress");
            if (enemyKillProgress != null)
                harmony.Patch(enemyKillProgress,
                    prefix: new HarmonyMethod(selfType, "MineCartKillProgressPrefix"),
                    postfix: new HarmonyMethod(selfType, "MineCartKillProgressPostfix"));
            // Uses the EnemyKillStatRecorded handle found at the start of the method again. Patch
            // adds this postfix next to the prefix installed there and leaves that prefix in
            // place.
            if (enemyKillEvent != null)
                harmony.Patch(enemyKillEvent,
                    postfix: new HarmonyMethod(selfType, "HostPassengerMineCartKillPostfix"));

            // The second parameter is spelled Nullable<IntVector2> because the game method
            // declares it nullable. A plain IntVector2 would not match, and the lookup would
            // return null.
            MethodInfo coverRelease = AccessTools.Method(
                typeof(FlippableCover), "DestroyCover",
                new Type[] { typeof(bool), typeof(Nullable<IntVector2>) });
            if (coverRelease != null)
                harmony.Patch(coverRelease,
                    prefix: new HarmonyMethod(selfType, "TablePitFallPrefix"));
            // The postfix runs after the plugin has handled a table push, so it sees the table in
            // its state after the push.
            MethodInfo guestTableRequest = AccessTools.Method(selfType,
                "HandleClientTablePush");
            if (guestTableRequest != null)
                harmony.Patch(guestTableRequest,
                    postfix: new HarmonyMethod(selfType, "CheckHostTablePitFallPostfix"));
            // The postfix follows the plugin's table-flip handling, in the same way as the push
            // hook.
            MethodInfo tableFlipRequest = AccessTools.Method(selfType,
                "HandleTableFlip");
            if (tableFlipRequest != null)
                harmony.Patch(tableFlipRequest,
                    postfix: new HarmonyMethod(selfType, "CheckClientTablePitFallPostfix"));
            // One more raw flag value is added to sharedBossFlags.
            sharedBossFlags.Add((GungeonFlags)171100);

            // GungeonEggHatchMethod is an already resolved member. Its prefix is given
            // Priority.First so it runs ahead of other prefixes on the hatch method.
            if (GungeonEggHatchMethod != null)
            {
                HarmonyMethod eggHatchPrefix = new HarmonyMethod(
                    selfType, "ClientGungeonEggHatchRequestPrefix");
                eggHatchPrefix.priority = Priority.First;
                harmony.Patch(GungeonEggHatchMethod, prefix: eggHatchPrefix);
            }
            // The three-parameter signature (SpeculativeRigidbody, SpeculativeRigidbody,
            // CollisionData) identifies the egg's trigger handler exactly.
            MethodInfo eggTrigger = AccessTools.Method(typeof(GungeonEggItem),
                "HandleTriggerCollision", new Type[] {
                    typeof(SpeculativeRigidbody), typeof(SpeculativeRigidbody),
                    typeof(CollisionData)
                });
            if (eggTrigger != null)
            {
                HarmonyMethod eggTriggerPrefix = new HarmonyMethod(
                    selfType, "ClientGungeonEggTriggerRequestPrefix");
                // Priority.First again, so this trigger prefix runs before any lower-priority
                // prefix on the same method.
                eggTriggerPrefix.priority = Priority.First;
                harmony.Patch(eggTrigger, prefix: eggTriggerPrefix);
            }
            // Another prefix joins the environment trap handler's chain, after the fireplace and
            // chest-fuse prefixes.
            if (envTrapRequest != null)
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyGungeonEggTrapPrefix"));

            // A byte[] parameter pins the plugin's packet validity check. The postfix runs after
            // validation and can read its result through __result.
            MethodInfo progressCodec = AccessTools.Method(selfType,
                "BossFlagProgressPacketValid", new Type[] { typeof(byte[]) });
            if (progressCodec != null)
                harmony.Patch(progressCodec,
                    postfix: new HarmonyMethod(
                        selfType, "BossFlagProgressPacketValidPostfix"));

            // The float parameter selects Chest.OnDamaged. The prefix and postfix surround each
            // damage event on every chest.
            MethodInfo mimicOnDamage = AccessTools.Method(typeof(Chest),
                "OnDamaged", new Type[] { typeof(float) });
            if (mimicOnDamage != null)
                harmony.Patch(
                    mimicOnDamage,
                    prefix: new HarmonyMethod(selfType, "HostChestMimicPrefirePrefix"),
                    postfix: new HarmonyMethod(selfType, "HostChestMimicPrefirePostfix"));

            // Same pairing on RewardPedestal.OnDamaged, so pedestal damage gets the same
            // before-and-after handling as chests.
            MethodInfo pedOnDamage = AccessTools.Method(typeof(RewardPedestal),
                "OnDamaged", new Type[] { typeof(float) });
            if (pedOnDamage != null)
                harmony.Patch(
                    pedOnDamage,
                    prefix: new HarmonyMethod(selfType, "HostPedestalMimicPrefirePrefix"),
                    postfix: new HarmonyMethod(selfType, "HostPedestalMimicPrefirePostfix"));

            // Two different concerns share this target: a client-side prefix runs before
            // DoMimicTransformation, and a host-side postfix runs after it.
            MethodInfo pedDoMimic = AccessTools.Method(typeof(RewardPedestal),
                "DoMimicTransformation", new Type[] { typeof(PickupObject) });
            if (pedDoMimic != null)
                harmony.Patch(
                    pedDoMimic,
                    prefix: new HarmonyMethod(selfType, "ClientBlockPedestalMimicPrefix"),
                    postfix: new HarmonyMethod(selfType, "HostPedestalMimicFlagPostfix"));

            // Type.EmptyTypes selects only the parameterless ForceUnlock overload.
            MethodInfo chestForceUnlock = AccessTools.Method(typeof(Chest),
                "ForceUnlock", Type.EmptyTypes);
            if (chestForceUnlock != null)
                harmony.Patch(
                    chestForceUnlock,
                    prefix: new HarmonyMethod(selfType, "ChestForceUnlockSyncPrefix"),
                    postfix: new HarmonyMethod(selfType, "ChestForceUnlockSyncPostfix"));
            // BreakLock is wrapped the same way as ForceUnlock, with an empty parameter list to
            // pin the parameterless overload.
            MethodInfo chestBreakLock = AccessTools.Method(typeof(Chest),
                "BreakLock", Type.EmptyTypes);
            if (chestBreakLock != null)
                harmony.Patch(
                    chestBreakLock,
                    prefix: new HarmonyMethod(selfType, "ChestBreakLockSyncPrefix"),
                    postfix: new HarmonyMethod(selfType, "ChestBreakLockSyncPostfix"));
            // The parameterless RevealSecretRainbow is wrapped with its own prefix and postfix
            // pair.
            MethodInfo chestRevealSecret = AccessTools.Method(typeof(Chest),
                "RevealSecretRainbow", Type.EmptyTypes);
            if (chestRevealSecret != null)
                harmony.Patch(
                    chestRevealSecret,
                    prefix: new HarmonyMethod(selfType, "ChestRevealRainbowSyncPrefix"),
                    postfix: new HarmonyMethod(selfType, "ChestRevealRainbowSyncPostfix"));

            // The chest-state prefix joins the environment trap handler's chain.
            if (envTrapRequest != null)
                harmony.Patch(
                    envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyChestStateTrapPrefix"));
            // The (byte[], Component, bool) signature is looked up again later with identical
            // types. Both lookups reach this same method, which ends up with two prefixes.
            MethodInfo replayEnv = AccessTools.Method(selfType,
                "TryReplayEnvironmentState", new Type[] { typeof(byte[]), typeof(Component), typeof(bool) });
            if (replayEnv != null)
                harmony.Patch(
                    replayEnv,
                    prefix: new HarmonyMethod(selfType, "TryReplayChestStateTrapPrefix"));

            // The (int, Vector2) signature pins the plugin's chest-opening handler. The prefix
            // runs before any opening work.
            MethodInfo openChestRequest = AccessTools.Method(selfType, "OpenChestForClient",
                new Type[] { typeof(int), typeof(UnityEngine.Vector2) });
            if (openChestRequest != null)
                harmony.Patch(
                    openChestRequest,
                    prefix: new HarmonyMethod(selfType, "RejectLockBrokenChestOpenPrefix"));

            // OnRigidbodyCollision(CollisionData) on DungeonDoorController runs for each body that
            // collides with a door, so this pair runs that often.
            MethodInfo doorBulletCollision = AccessTools.Method(
                typeof(DungeonDoorController), "OnRigidbodyCollision",
                new Type[] { typeof(CollisionData) });
            if (doorBulletCollision != null)
                harmony.Patch(
                    doorBulletCollision,
                    prefix: new HarmonyMethod(selfType, "DoorKeyBulletCollisionPrefix"),
                    postfix: new HarmonyMethod(selfType, "DoorKeyBulletCollisionPostfix"));

            // WallMimicController.Update is per frame. The postfix runs after each instance's own
            // update.
            MethodInfo wallMimicUpdate = AccessTools.Method(
                typeof(WallMimicController), "Update", Type.EmptyTypes);
            if (wallMimicUpdate != null)
                harmony.Patch(wallMimicUpdate,
                    postfix: new HarmonyMethod(selfType, "WallMimicUpdatePostfix"));

            // The Type parameter selects IsFlagSetAtAll on PassiveItem. Because it is a game
            // method, the postfix applies to every caller of that check.
            MethodInfo passiveFlag = AccessTools.Method(typeof(PassiveItem), "IsFlagSetAtAll",
                new Type[] { typeof(Type) });
            if (passiveFlag != null)
                harmony.Patch(passiveFlag,
                    postfix: new HarmonyMethod(selfType, "SharedTeamPassiveFlagPostfix"));

            // The postfix runs after the game's own ShouldBeTakenByRat decision and can read that
            // decision through __result.
            MethodInfo ratTaken = AccessTools.Method(typeof(PickupObject), "ShouldBeTakenByRat",
                new Type[] { typeof(UnityEngine.Vector2) });
            if (ratTaken != null)
                harmony.Patch(ratTaken,
                    postfix: new HarmonyMethod(selfType, "PickupShouldBeTakenByRatPostfix"));

            // BaseShopController.Update runs per frame for every shop, so this prefix runs ahead
            // of each shop's frame update.
            MethodInfo shopWindowFacade = AccessTools.Method(
                typeof(BaseShopController), "Update", Type.EmptyTypes);
            if (shopWindowFacade != null)
                harmony.Patch(shopWindowFacade,
                    prefix: new HarmonyMethod(selfType, "KeepBelloActiveForRemotePlayerPrefix"));
            // The prefix runs ahead of PotFairyEngageDoer's per-frame update on every instance.
            MethodInfo pffrItemFacade = AccessTools.Method(
                typeof(PotFairyEngageDoer), "Update", Type.EmptyTypes);
            if (pffrItemFacade != null)
                harmony.Patch(pffrItemFacade,
                    prefix: new HarmonyMethod(selfType, "PotFairyPreventLonelySuicidePrefix"));

            // The three-parameter trigger handler on DemonFaceController gets a prefix that runs
            // before the game handles the trigger.
            MethodInfo relicLaunch = AccessTools.Method(typeof(DemonFaceController),
                "HandleTrigger", new Type[] {
                    typeof(SpeculativeRigidbody), typeof(SpeculativeRigidbody),
                    typeof(CollisionData)
                });
            if (relicLaunch != null)
                harmony.Patch(relicLaunch,
                    prefix: new HarmonyMethod(selfType, "DemonFaceCoopEntryPrefix"));

            // The postfix runs after the plugin's enemy-death visual replay finishes.
            MethodInfo chestMimicDeath = AccessTools.Method(selfType,
                "ReplayEnemyDeathVisuals");
            if (chestMimicDeath != null)
                harmony.Patch(chestMimicDeath,
                    postfix: new HarmonyMethod(selfType, "ClientMimicDeathChestBrokenPostfix"));

            // The byte[] parameter pins the plugin's hit-acknowledgement handler. The prefix runs
            // before the acknowledgement payload is processed.
            MethodInfo ackHandler = AccessTools.Method(selfType,
                "HandleEnemyHitAck", new Type[] { typeof(byte[]) });
            if (ackHandler != null)
                harmony.Patch(ackHandler,
                    prefix: new HarmonyMethod(selfType, "ClientConfirmedHitCallbacksPrefix"));

            // SunglassesItem.Update is per frame. The postfix runs after each of those updates.
            MethodInfo sunglassesUpdate = AccessTools.Method(
                typeof(SunglassesItem), "Update", Type.EmptyTypes);
            if (sunglassesUpdate != null)
                harmony.Patch(sunglassesUpdate,
                    postfix: new HarmonyMethod(
                        selfType, "SunglassesClearOnlineTimeSlowPostfix"));

            // Type.EmptyTypes picks the parameterless HandleTimeSlowDuration. The prefix runs at
            // entry to that method.
            MethodInfo tableFlipTimeSlow = AccessTools.Method(
                typeof(TableFlipItem), "HandleTimeSlowDuration", Type.EmptyTypes
            );
            if (tableFlipTimeSlow != null)
                harmony.Patch(tableFlipTimeSlow,
                    prefix: new HarmonyMethod(
                        selfType, "TableFlipSuppressOnlineTimeSlowPrefix"));

            // The postfix runs after MagazineRackItem.DoEffect has done its own work for the using
            // player.
            MethodInfo magazineRackDoEffect = AccessTools.Method(typeof(MagazineRackItem),
                "DoEffect", new Type[] { typeof(PlayerController) });
            if (magazineRackDoEffect != null)
                harmony.Patch(magazineRackDoEffect,
                    postfix: new HarmonyMethod(selfType, "MagazineRackDoEffectPostfix"));

            // The transpiler rewrites DoEffect's instructions when the patch is applied, not on
            // each call, and Harmony runs it again if the method is patched again later. The
            // postfix runs after each call of the rewritten method.
            MethodInfo bombApp = AccessTools.Method(typeof(BombCompanionAppItem),
                "DoEffect", new Type[] { typeof(PlayerController) });
            if (bombApp != null)
                harmony.Patch(
                    bombApp,
                    transpiler: new HarmonyMethod(selfType, "BombCompanionAppProjectileTranspiler"),
                    postfix: new HarmonyMethod(selfType, "ClientBombCompanionAppDoEffectPostfix"));

            // The prefix runs before IronCoinItem.DoEffect on each use.
            MethodInfo ironCoinEffect = AccessTools.Method(typeof(IronCoinItem),
                "DoEffect", new Type[] { typeof(PlayerController) });
            if (ironCoinEffect != null)
                harmony.Patch(
                    ironCoinEffect,
                    prefix: new HarmonyMethod(selfType, "ClientIronCoinDoEffectPrefix"));

            // One guard covers the whole batch. Each of the 57 Patch calls in this block adds a
            // single prefix to ApplyEnvironmentTrapRequest. Each call also makes Harmony rebuild
            // the patched method, so startup pays one rebuild per prefix. At equal priority the
            // prefixes run in the order listed here.
            if (envTrapRequest != null)
            {
                // The magazine rack prefix is the first of the batch, so it runs before the rest
                // of the batch on each trap request.
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyMagazineRackTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyBombCompanionAppTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyIronCoinTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyYellowChamberTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyTableTechStunTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyTableTechHeatTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyChaffGrenadeTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyBracketKeyTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyRadialCharmTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyShrinkEnemiesTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyCatThroneCharmTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyAuraSynergyTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyBarrageSynergyTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyBlastBootsTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplySpikedArmorIgniteTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyPinkGuonCharmTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyThrownGoopTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyPassiveGooperTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyWingsRollGoopTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyIgniteGoopCircleTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyProximityMineSpawnTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyRemoteMineDetonateTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyDecoySpawnTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyGrappleHitEnemyTrapPrefix"));
                // Written across lines, but still a single prefix added to the same chain.
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(
                        selfType, "ApplyTargetedTransmogrifyTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyPuzzleBoxRitualTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyRadialSlowInterfaceTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyRelodestoneStartTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyRelodestoneStopTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyFortuneFavorTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyRatPackEatBulletTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyDirectionalBarrageTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyDodgeRollSynergyGoopTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyGooperSynergyGoopTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyPlayerOrbitalExplosionTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyOrbitalDestroyBulletTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyCompanionRadialIgniteTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyHungryEatBulletTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyAuraOnReloadIgniteTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplySackKnightPoisonTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyHammerOfDawnGoopTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyTrailZoneFireTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyBoomerangStunTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyHeatRingIgniteTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyGoopLineInteractTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyClearGoopCircleTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyCheeseWheelEatEnemyTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyAppliesGoopDoerTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyBlackRevolverRedirectTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyClientCharmStatusTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyClientSpeedStatusTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyClientBleedCheeseStatusTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyClientBeamTransmogTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType,
                        "ApplyDejamEnemyTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(
                        selfType, "ApplyKatanaChainExplosionTrapPrefix"));
                // The supply drop prefix is second to last in the batch.
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplySupplyDropTrapPrefix"));
                // The mirror interaction prefix is last in this batch. Only prefixes registered
                // later, such as the shootable projectile and monster ball ones, run after it at
                // the same priority.
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyMirrorInteractTrapPrefix"));
            }
            // The same lookup as the chest-state replay hook: identical name and parameter types,
            // so it returns the same method. This Patch adds a second prefix to that method and
            // does not create a separate target.
            MethodInfo magazineRackReplay = AccessTools.Method(selfType,
                "TryReplayEnvironmentState", new Type[] { typeof(byte[]), typeof(Component), typeof(bool) });
            if (magazineRackReplay != null)
                harmony.Patch(magazineRackReplay,
                    prefix: new HarmonyMethod(selfType, "TryReplayMagazineRackTrapPrefix"));

            // ---- Yellow Chamber per-player effect ----
            MethodInfo ycOnEnteredCombat = AccessTools.Method(typeof(YellowChamberItem),
                "OnEnteredCombat", Type.EmptyTypes);
            // Type.EmptyTypes selects the parameterless OnEnteredCombat on YellowChamberItem. The
            // prefix runs each time the item reacts to combat starting.
            if (ycOnEnteredCombat != null)
                harmony.Patch(ycOnEnteredCombat,
                    prefix: new HarmonyMethod(selfType, "ClientYellowChamberEnteredCombatPrefix"));

            // ---- Damage-taken passives ----
            MethodInfo onDamagedPassive = AccessTools.Method(typeof(OnDamagedPassiveItem), "PlayerTookDamage",
                new Type[] { typeof(float), typeof(float), typeof(CoreDamageTypes), typeof(DamageCategory),
                             typeof(UnityEngine.Vector2) });
            // All five parameter types must match PlayerTookDamage exactly, including
            // CoreDamageTypes and DamageCategory. A change to any of them makes the lookup return
            // null.
            if (onDamagedPassive != null)
                harmony.Patch(onDamagedPassive,
                    postfix: new HarmonyMethod(selfType, "ClientOnDamagedPassivePostfix"));

            // ---- Periodic aura and table tech stun ----
            MethodInfo auraDoAura = AccessTools.Method(typeof(AuraItem), "DoAura", Type.EmptyTypes);
            // The prefix runs before each periodic pulse of AuraItem.DoAura.
            if (auraDoAura != null)
                harmony.Patch(auraDoAura,
                    prefix: new HarmonyMethod(selfType, "ClientAuraItemDoAuraPrefix"));
            // The parameterless HandleStunEffect on TableFlipItem receives a postfix that runs
            // after the stun step.
            MethodInfo tableTech = AccessTools.Method(typeof(TableFlipItem), "HandleStunEffect", Type.EmptyTypes);
            if (tableTech != null)
                harmony.Patch(tableTech,
                    postfix: new HarmonyMethod(selfType, "ClientTableTechStunPostfix"));
            // The FlippableCover parameter selects the heat-effects overload. Its postfix runs
            // after each heat application.
            MethodInfo tableTechHeat = AccessTools.Method(typeof(TableFlipItem),
                "HandleHeatEffects", new Type[] { typeof(FlippableCover) });
            if (tableTechHeat != null)
                harmony.Patch(tableTechHeat,
                    postfix: new HarmonyMethod(selfType, "ClientTableTechHeatPostfix"));
            // The DebrisObject parameter identifies the chaff landing callback. The postfix runs
            // after the game has handled the landing.
            MethodInfo chaffLand = AccessTools.Method(typeof(StunEnemiesInRoomItem),
                "OnHitGround", new Type[] { typeof(DebrisObject) });
            if (chaffLand != null)
                harmony.Patch(chaffLand,
                    postfix: new HarmonyMethod(selfType,
                        "ClientChaffGrenadeHitGroundPostfix"));
            // The optional third parameter is spelled float?, which is Nullable<float>. The full
            // three-type array is needed to pick this overload of SetCapableOfBeingStolenFrom.
            MethodInfo chaffShopSteal = AccessTools.Method(typeof(BaseShopController),
                "SetCapableOfBeingStolenFrom", new Type[] {
                    typeof(bool), typeof(string), typeof(float?) });
            if (chaffShopSteal != null)
                harmony.Patch(chaffShopSteal,
                    prefix: new HarmonyMethod(selfType, "ClientChaffShopStealingPrefix"));

            // ---- Empty/Holy Ammo Bottle ---------------------
            MethodInfo bottleCanUse = AccessTools.Method(typeof(EmptyBottleItem),
                "CanBeUsed", new Type[] { typeof(PlayerController) });
            // A postfix on CanBeUsed runs after the game's own check and can read that check's
            // outcome through __result.
            if (bottleCanUse != null)
                harmony.Patch(bottleCanUse,
                    postfix: new HarmonyMethod(
                        selfType, "ClientEmptyBottleCanBeUsedPostfix"));
            // The postfix on BottleFullCanBeConsumed works the same way as the one on CanBeUsed.
            MethodInfo bottleFullCanUse = AccessTools.Method(typeof(EmptyBottleItem),
                "BottleFullCanBeConsumed", new Type[] { typeof(PlayerController) });
            if (bottleFullCanUse != null)
                harmony.Patch(bottleFullCanUse,
                    postfix: new HarmonyMethod(
                        selfType, "ClientEmptyBottleFullCanBeConsumedPostfix"));
            // The prefix runs before EmptyBottleItem.DoEffect on each use.
            MethodInfo bottleUse = AccessTools.Method(typeof(EmptyBottleItem),
                "DoEffect", new Type[] { typeof(PlayerController) });
            if (bottleUse != null)
                harmony.Patch(
                    bottleUse,
                    prefix: new HarmonyMethod(
                        selfType, "ClientEmptyBottleDoEffectPrefix"));

            // The prefix runs ahead of SenseOfDirectionItem.DoEffect on each use.
            MethodInfo directionDoEffect = AccessTools.Method(
                typeof(SenseOfDirectionItem), "DoEffect",
                new Type[] { typeof(PlayerController) });
            if (directionDoEffect != null)
                harmony.Patch(directionDoEffect,
                    prefix: new HarmonyMethod(
                        selfType, "ClientSenseOfDirectionDoEffectPrefix"));

            // ClientItemAuthorityPrefix is a shared prefix. It is attached here and also to
            // ThrownGoopItem.OnBounced, RadialSlowInterface.DoRadialSlow and
            // AppliesGoopDoerModifier.HandleHitEnemy, each time alongside its own item-specific
            // postfix.
            MethodInfo dmgInRadius = AccessTools.Method(typeof(DamageEnemiesInRadiusItem), "DoEffect",
                new Type[] { typeof(PlayerController) });
            if (dmgInRadius != null)
                harmony.Patch(dmgInRadius,
                    prefix: new HarmonyMethod(selfType, "ClientItemAuthorityPrefix"),
                    postfix: new HarmonyMethod(selfType, "ClientBracketKeyDoEffectPostfix"));
            // Only a postfix is added to the radius-affect item, after its DoEffect has run.
            MethodInfo affectInRadius = AccessTools.Method(typeof(AffectEnemiesInRadiusItem), "DoEffect",
                new Type[] { typeof(PlayerController) });
            if (affectInRadius != null)
                harmony.Patch(affectInRadius,
                    postfix: new HarmonyMethod(selfType, "ClientRadialCharmDoEffectPostfix"));
            // The room-wide affect item's DoEffect gets a postfix of its own.
            MethodInfo affectInRoom = AccessTools.Method(typeof(AffectEnemiesInRoomItem), "DoEffect",
                new Type[] { typeof(PlayerController) });
            if (affectInRoom != null)
                harmony.Patch(affectInRoom,
                    postfix: new HarmonyMethod(
                        selfType, "ClientShrinkEnemiesDoEffectPostfix"));

            // ---- Spawn-object and summon items ----
            MethodInfo spawnOwnerCanBeUsed = AccessTools.Method(typeof(SpawnObjectPlayerItem), "CanBeUsed",
                new Type[] { typeof(PlayerController) });
            // A postfix on SpawnObjectPlayerItem.CanBeUsed. The same method is found again later
            // for a prefix and finalizer, so it ends up with all three.
            if (spawnOwnerCanBeUsed != null)
                harmony.Patch(spawnOwnerCanBeUsed,
                    postfix: new HarmonyMethod(selfType, "ClientSpawnObjectCanBeUsedPostfix"));
            // Likewise, ActiveSummonItem.CanBeUsed gets this postfix now, and a prefix and
            // finalizer from a second lookup later.
            MethodInfo activeSummonCanBeUsed = AccessTools.Method(typeof(ActiveSummonItem), "CanBeUsed",
                new Type[] { typeof(PlayerController) });
            if (activeSummonCanBeUsed != null)
                harmony.Patch(activeSummonCanBeUsed,
                    postfix: new HarmonyMethod(selfType, "ClientActiveSummonCanBeUsedPostfix"));
            // A prefix on HandleLifespan itself. If HandleLifespan is an iterator, this prefix
            // runs once when the enumerator is created, while the later MoveNext patch runs on
            // each resumption.
            MethodInfo summonHandleLifespan = AccessTools.Method(typeof(ActiveSummonItem), "HandleLifespan",
                new Type[] { typeof(GameObject), typeof(PlayerController) });
            if (summonHandleLifespan != null)
                harmony.Patch(summonHandleLifespan,
                    prefix: new HarmonyMethod(
                        selfType, "ClientActiveSummonHandleLifespanPrefix"));

            // The postfix runs after CanAnyBossSee and can read whether the game decided a boss
            // sees the boxed player.
            MethodInfo boxCanSeen = AccessTools.Method(typeof(CardboardBoxItem), "CanAnyBossSee",
                new Type[] { typeof(PlayerController) });
            if (boxCanSeen != null)
                harmony.Patch(boxCanSeen,
                    postfix: new HarmonyMethod(selfType, "ClientCardboardBoxCanAnyBossSeePostfix"));
            // WingsItem.Update gets a per-frame postfix. WingsItem.DoGoop is patched separately
            // later.
            MethodInfo wingsUpdate = AccessTools.Method(typeof(WingsItem), "Update", Type.EmptyTypes);
            if (wingsUpdate != null)
                harmony.Patch(wingsUpdate,
                    postfix: new HarmonyMethod(selfType, "ClientWingsUpdatePostfix"));

            // ---- Synergy processors and residual hits -------------------
            MethodInfo auraReload = AccessTools.Method(
                typeof(AuraSynergyProcessor), "HandleReload",
                new Type[] { typeof(PlayerController), typeof(Gun), typeof(bool) });
            // The (PlayerController, Gun, bool) signature pins the synergy reload handler.
            if (auraReload != null)
                harmony.Patch(auraReload,
                    postfix: new HarmonyMethod(selfType, "ClientAuraSynergyReloadPostfix"));
            // The prefix runs before each ambient targeted barrage fired by the synergy processor.
            MethodInfo barrage = AccessTools.Method(typeof(BarrageSynergyProcessor),
                "DoAmbientTargetedBarrage", new Type[] { typeof(PlayerController) });
            if (barrage != null)
                harmony.Patch(barrage,
                    prefix: new HarmonyMethod(selfType, "ClientBarrageSynergyPrefix"));
            // The (PlayerController, Vector2) signature selects OnRollStarted on the boots item.
            // The prefix runs at the start of each roll.
            MethodInfo bootsRoll = AccessTools.Method(typeof(DownwellBootsItem),
                "OnRollStarted", new Type[] { typeof(PlayerController), typeof(UnityEngine.Vector2) });
            if (bootsRoll != null)
                harmony.Patch(bootsRoll,
                    prefix: new HarmonyMethod(selfType, "ClientBlastBootsRollPrefix"));
            // The postfix runs after the armor's collision handling for each collision.
            MethodInfo spikeRigid = AccessTools.Method(typeof(SpikedArmorItem),
                "HandleRigidbodyCollision", new Type[] { typeof(CollisionData) });
            if (spikeRigid != null)
                harmony.Patch(spikeRigid,
                    postfix: new HarmonyMethod(selfType, "ClientSpikedArmorCollisionPostfix"));
            // The postfix runs after the orbital item reacts to its owner being hit by a
            // projectile.
            MethodInfo orbHit = AccessTools.Method(typeof(IounStoneOrbitalItem),
                "OwnerHitByProjectile", new Type[] { typeof(Projectile), typeof(PlayerController) });
            if (orbHit != null)
                harmony.Patch(orbHit,
                    postfix: new HarmonyMethod(selfType, "ClientPinkGuonHitPostfix"));
            // The shared authority prefix runs before the bounce is handled, and the thrown-goop
            // postfix runs after it.
            MethodInfo thrownGoopBounce = AccessTools.Method(typeof(ThrownGoopItem),
                "OnBounced", new Type[] { typeof(DebrisObject) });
            if (thrownGoopBounce != null)
                harmony.Patch(
                    thrownGoopBounce,
                    prefix: new HarmonyMethod(selfType, "ClientItemAuthorityPrefix"),
                    postfix: new HarmonyMethod(selfType, "ClientThrownGoopBouncedPostfix"));
            // The postfix runs after each PassiveGooperItem.DoGoop call.
            MethodInfo passiveGoop = AccessTools.Method(
                typeof(PassiveGooperItem), "DoGoop", Type.EmptyTypes);
            if (passiveGoop != null)
                harmony.Patch(passiveGoop,
                    postfix: new HarmonyMethod(
                        selfType, "ClientPassiveGooperDoGoopPostfix"));
            // The postfix on WingsItem.DoGoop is separate from the Update postfix installed
            // earlier on the same class.
            MethodInfo wingsGoop = AccessTools.Method(
                typeof(WingsItem), "DoGoop", Type.EmptyTypes);
            if (wingsGoop != null)
                harmony.Patch(wingsGoop,
                    postfix: new HarmonyMethod(selfType, "ClientWingsDoGoopPostfix"));
            // The postfix runs after each cigarette bounce callback.
            MethodInfo cigBounce = AccessTools.Method(typeof(CigaretteItem),
                "OnBounced", new Type[] { typeof(DebrisObject) });
            if (cigBounce != null)
                harmony.Patch(cigBounce,
                    postfix: new HarmonyMethod(selfType, "ClientCigaretteBouncedPostfix"));
            // JetpackItem.Update is per frame. The postfix runs after the jetpack's own update.
            MethodInfo jetpackFx = AccessTools.Method(typeof(JetpackItem),
                "Update", Type.EmptyTypes);
            if (jetpackFx != null)
                harmony.Patch(jetpackFx,
                    postfix: new HarmonyMethod(selfType, "ClientJetpackUpdatePostfix"));
            // The (PlayerController, float) signature selects DoSpawn. Its postfix runs after the
            // spawn has happened.
            MethodInfo spawnObjDoSpawn = AccessTools.Method(typeof(SpawnObjectPlayerItem),
                "DoSpawn", new Type[] { typeof(PlayerController), typeof(float) });
            if (spawnObjDoSpawn != null)
                harmony.Patch(spawnObjDoSpawn,
                    postfix: new HarmonyMethod(
                        selfType, "ClientSpawnObjectMineOrDecoyPostfix"));
            // ClientMineOrDecoyStartPrefix is shared with Decoy.Start, and
            // ClientMineOrDecoyAuthorityPrefix with Decoy.OnBreak. ProximityMine and Decoy
            // therefore get the same start and authority handling.
            MethodInfo proxStart = AccessTools.Method(typeof(ProximityMine), "Start", Type.EmptyTypes);
            if (proxStart != null)
                harmony.Patch(proxStart,
                    prefix: new HarmonyMethod(selfType, "ClientMineOrDecoyStartPrefix"));
            // The per-frame ProximityMine.Update is wrapped by the shared authority prefix.
            MethodInfo proxUpdate = AccessTools.Method(typeof(ProximityMine), "Update", Type.EmptyTypes);
            if (proxUpdate != null)
                harmony.Patch(proxUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientMineOrDecoyAuthorityPrefix"));
            // Decoy.Start uses the same start prefix as ProximityMine.Start.
            MethodInfo decStart = AccessTools.Method(typeof(Decoy), "Start", Type.EmptyTypes);
            if (decStart != null)
                harmony.Patch(decStart,
                    prefix: new HarmonyMethod(selfType, "ClientMineOrDecoyStartPrefix"));
            // Decoy.OnBreak uses the same authority prefix as ProximityMine.Update.
            MethodInfo decOnBreak = AccessTools.Method(typeof(Decoy), "OnBreak", Type.EmptyTypes);
            if (decOnBreak != null)
                harmony.Patch(decOnBreak,
                    prefix: new HarmonyMethod(selfType, "ClientMineOrDecoyAuthorityPrefix"));
            // The prefix runs before the remote mine's active effect triggers detonation.
            MethodInfo remoteDet = AccessTools.Method(typeof(RemoteMineItem), "DoActiveEffect",
                new Type[] { typeof(PlayerController) });
            if (remoteDet != null)
                harmony.Patch(remoteDet,
                    prefix: new HarmonyMethod(selfType, "ClientRemoteMineDetonatePrefix"));
            // The postfix runs after the grapple module handles striking a rigidbody.
            MethodInfo grapImpacted = AccessTools.Method(typeof(GrappleModule),
                "ImpactedRigidbody", new Type[] { typeof(CollisionData) });
            if (grapImpacted != null)
                harmony.Patch(grapImpacted,
                    postfix: new HarmonyMethod(selfType, "ClientGrappleImpactedRigidbodyPostfix"));
            // The prefix runs before TargetedAttackPlayerItem.DoActiveEffect on each use.
            MethodInfo targetedTransmog = AccessTools.Method(
                typeof(TargetedAttackPlayerItem), "DoActiveEffect",
                new Type[] { typeof(PlayerController) });
            if (targetedTransmog != null)
                harmony.Patch(targetedTransmog,
                    prefix: new HarmonyMethod(
                        selfType, "ClientTargetedTransmogrifyPrefix"));

            // The (PlayerController, bool) signature pins CheckRitual on PuzzleBoxItem.
            MethodInfo puzzleRitual = AccessTools.Method(
                typeof(PuzzleBoxItem), "CheckRitual",
                new Type[] { typeof(PlayerController), typeof(bool) });
            if (puzzleRitual != null)
                harmony.Patch(puzzleRitual,
                    prefix: new HarmonyMethod(
                        selfType, "ClientPuzzleBoxCheckRitualPrefix"));

            // A shared authority prefix comes before DoRadialSlow and an item-specific postfix
            // after it. The (Vector2, RoomHandler) signature pins the overload.
            MethodInfo radialSlow = AccessTools.Method(typeof(RadialSlowInterface), "DoRadialSlow",
                new Type[] { typeof(UnityEngine.Vector2), typeof(RoomHandler) });
            if (radialSlow != null)
                harmony.Patch(
                    radialSlow,
                    prefix: new HarmonyMethod(selfType, "ClientItemAuthorityPrefix"),
                    postfix: new HarmonyMethod(selfType, "ClientRadialSlowInterfacePostfix"));

            // The postfix runs after RelodestoneItem.DoEffect on each use.
            MethodInfo relodeStone = AccessTools.Method(typeof(RelodestoneItem),
                "DoEffect", new Type[] { typeof(PlayerController) });
            if (relodeStone != null)
                harmony.Patch(relodeStone,
                    postfix: new HarmonyMethod(
                        selfType, "ClientRelodestoneDoEffectPostfix"));
            // ClientRelodestoneStopPrefix is attached here to OnItemSwitched and next to
            // OnPreDrop, so switching away and dropping the item share the same entry hook.
            MethodInfo relodeSwitch = AccessTools.Method(typeof(RelodestoneItem),
                "OnItemSwitched", new Type[] { typeof(PlayerController) });
            if (relodeSwitch != null)
                harmony.Patch(relodeSwitch,
                    prefix: new HarmonyMethod(
                        selfType, "ClientRelodestoneStopPrefix"));
            // The same stop prefix handles the drop path.
            MethodInfo relodeDrop = AccessTools.Method(typeof(RelodestoneItem),
                "OnPreDrop", new Type[] { typeof(PlayerController) });
            if (relodeDrop != null)
                harmony.Patch(relodeDrop,
                    prefix: new HarmonyMethod(selfType, "ClientRelodestoneStopPrefix"));

            // The postfix runs after FortuneFavorItem.DoEffect.
            MethodInfo fortuneDoEffect = AccessTools.Method(typeof(FortuneFavorItem),
                "DoEffect", new Type[] { typeof(PlayerController) });
            if (fortuneDoEffect != null)
                harmony.Patch(fortuneDoEffect,
                    postfix: new HarmonyMethod(selfType, "ClientFortuneFavorDoEffectPostfix"));

            // The Projectile parameter selects EatBullet. The prefix runs before each bullet is
            // eaten.
            MethodInfo ratPackEat = AccessTools.Method(typeof(RatPackItem),
                "EatBullet", new Type[] { typeof(Projectile) });
            if (ratPackEat != null)
                harmony.Patch(ratPackEat,
                    prefix: new HarmonyMethod(selfType, "ClientRatPackEatBulletPrefix"));

            // ---- Gun depletion chest ----
            MethodInfo gunDepletionUpdate = AccessTools.Method(typeof(SpawnItemOnGunDepletion),
                "Update", Type.EmptyTypes);
            // SpawnItemOnGunDepletion.Update is per frame, so this prefix runs ahead of every
            // frame of it.
            if (gunDepletionUpdate != null)
                harmony.Patch(gunDepletionUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientGunDepletionChestPrefix"));
            // Chest.Open(PlayerController) gets a prefix raised to Priority.First plus a
            // finalizer. The finalizer runs whether or not Open throws, which a postfix would not.
            MethodInfo chestOpen = AccessTools.Method(typeof(Chest),
                "Open", new Type[] { typeof(PlayerController) });
            if (chestOpen != null)
            {
                HarmonyMethod chestOpenPrefix = new HarmonyMethod(
                    selfType, "ClientLocalGunDepletionChestOpenPrefix");
                chestOpenPrefix.priority = Priority.First;
                harmony.Patch(chestOpen,
                    prefix: chestOpenPrefix,
                    finalizer: new HarmonyMethod(selfType, "ClientLocalGunDepletionChestOpenFinalizer"));
            }

            // ---- Micro blanks, orbitals and synergy goops ----
            MethodInfo followerMicroBlank = AccessTools.Method(typeof(PlayerOrbitalFollower),
                "DoMicroBlank", Type.EmptyTypes);
            // The micro-blank postfixes cover several sources: the orbital follower here, then
            // ComplexProjectileModifier, SackKnightShieldBehavior, ShieldPlayerBehavior and the
            // player's ghost blank.
            if (followerMicroBlank != null)
                harmony.Patch(followerMicroBlank,
                    postfix: new HarmonyMethod(selfType, "OrbitalFollowerMicroBlankPostfix"));
            // The prefix runs before DirectionalAttackActiveItem fires its active effect.
            MethodInfo directionalBarrage = AccessTools.Method(typeof(DirectionalAttackActiveItem),
                "DoActiveEffect", new Type[] { typeof(PlayerController) });
            if (directionalBarrage != null)
                harmony.Patch(directionalBarrage,
                    prefix: new HarmonyMethod(selfType, "ClientDirectionalBarragePrefix"));
            // The roll-frame handler runs for each frame of a dodge roll, so the postfix runs that
            // often while the synergy is active.
            MethodInfo dodgeRollGoop = AccessTools.Method(typeof(DodgeRollSynergyProcessor),
                "HandleRollFrame", new Type[] { typeof(PlayerController) });
            if (dodgeRollGoop != null)
                harmony.Patch(dodgeRollGoop,
                    postfix: new HarmonyMethod(selfType, "ClientDodgeRollSynergyGoopPostfix"));
            // Same roll-frame pattern on GooperSynergyProcessor, with its own postfix.
            MethodInfo gooperSynergyGoop = AccessTools.Method(typeof(GooperSynergyProcessor),
                "HandleRollFrame", new Type[] { typeof(PlayerController) });
            if (gooperSynergyGoop != null)
                harmony.Patch(gooperSynergyGoop,
                    postfix: new HarmonyMethod(selfType, "ClientGooperSynergyGoopPostfix"));
            // The three-parameter trigger signature selects the orbital's explosion-on-trigger
            // handler.
            MethodInfo orbitalExplosion = AccessTools.Method(typeof(PlayerOrbital),
                "HandleTriggerCollisionExplosion", new Type[] {
                    typeof(SpeculativeRigidbody), typeof(SpeculativeRigidbody),
                    typeof(CollisionData)
                });
            if (orbitalExplosion != null)
                harmony.Patch(orbitalExplosion,
                    prefix: new HarmonyMethod(selfType, "ClientPlayerOrbitalTriggerExplosionPrefix"));
            // The CollisionData parameter pins the orbital's rigidbody collision handler. The
            // prefix runs before it.
            MethodInfo orbitalRigidCollision = AccessTools.Method(typeof(PlayerOrbital),
                "HandleRigidbodyCollision", new Type[] { typeof(CollisionData) });
            if (orbitalRigidCollision != null)
                harmony.Patch(orbitalRigidCollision,
                    prefix: new HarmonyMethod(selfType, "ClientNonBlueOrbitalBulletDamagePrefix"));
            // The temporary orbital layer's collision handler has the same three-parameter trigger
            // signature.
            MethodInfo tempOrbitalCollision = AccessTools.Method(typeof(MultiTemporaryOrbitalLayer),
                "HandleCollision", new Type[] {
                    typeof(SpeculativeRigidbody), typeof(SpeculativeRigidbody),
                    typeof(CollisionData)
                });
            if (tempOrbitalCollision != null)
                harmony.Patch(tempOrbitalCollision,
                    prefix: new HarmonyMethod(selfType, "ClientMultiTemporaryOrbitalCollisionPrefix"));
            // All four parameter types (GameActorFireEffect, Vector3, float, VFXPool) must match
            // DoRadialIgnite on Exploder.
            MethodInfo radialIgnite = AccessTools.Method(typeof(Exploder),
                "DoRadialIgnite", new Type[] {
                    typeof(GameActorFireEffect), typeof(UnityEngine.Vector3), typeof(float),
                    typeof(VFXPool)
                });
            if (radialIgnite != null)
                harmony.Patch(radialIgnite,
                    postfix: new HarmonyMethod(selfType, "ClientDoRadialIgnitePostfix"));
            // The Vector2 parameter picks this DoMicroBlank overload on ComplexProjectileModifier.
            MethodInfo complexMicroBlank = AccessTools.Method(typeof(ComplexProjectileModifier),
                "DoMicroBlank", new Type[] { typeof(UnityEngine.Vector2) });
            if (complexMicroBlank != null)
                harmony.Patch(complexMicroBlank,
                    postfix: new HarmonyMethod(selfType, "ComplexProjMicroBlankPostfix"));
            // Parameterless DoMicroBlank on the sack knight shield behaviour.
            MethodInfo sackKnightMicroBlank = AccessTools.Method(typeof(SackKnightShieldBehavior),
                "DoMicroBlank", Type.EmptyTypes);
            if (sackKnightMicroBlank != null)
                harmony.Patch(sackKnightMicroBlank,
                    postfix: new HarmonyMethod(selfType, "SackKnightMicroBlankPostfix"));
            // Parameterless DoMicroBlank on ShieldPlayerBehavior.
            MethodInfo shieldPlayerMicroBlank = AccessTools.Method(typeof(ShieldPlayerBehavior),
                "DoMicroBlank", Type.EmptyTypes);
            if (shieldPlayerMicroBlank != null)
                harmony.Patch(shieldPlayerMicroBlank,
                    postfix: new HarmonyMethod(selfType, "ShieldPlayerMicroBlankPostfix"));
            // Parameterless DoGhostBlank on PlayerController gets the last micro-blank style
            // postfix.
            MethodInfo ghostBlank = AccessTools.Method(typeof(PlayerController),
                "DoGhostBlank", Type.EmptyTypes);
            if (ghostBlank != null)
                harmony.Patch(ghostBlank,
                    postfix: new HarmonyMethod(selfType, "PlayerGhostBlankPostfix"));
            // The prefix runs before the hungry modifier eats each projectile.
            MethodInfo hungryEat = AccessTools.Method(typeof(HungryProjectileModifier),
                "EatBullet", new Type[] { typeof(Projectile) });
            if (hungryEat != null)
                harmony.Patch(hungryEat,
                    prefix: new HarmonyMethod(selfType, "ClientHungryEatBulletPrefix"));
            // The prefix runs before each DoAura of AuraOnReloadModifier.
            MethodInfo auraOnReload = AccessTools.Method(typeof(AuraOnReloadModifier),
                "DoAura", Type.EmptyTypes);
            if (auraOnReload != null)
                harmony.Patch(auraOnReload,
                    prefix: new HarmonyMethod(selfType, "ClientAuraOnReloadPrefix"));
            // The postfix runs after each sack knight attack.
            MethodInfo sackKnightAttack = AccessTools.Method(typeof(SackKnightAttackBehavior),
                "DoAttack", Type.EmptyTypes);
            if (sackKnightAttack != null)
                harmony.Patch(sackKnightAttack,
                    postfix: new HarmonyMethod(selfType, "ClientSackKnightDoAttackPostfix"));
            // The postfix runs once per HammerOfDawnController, after its Start.
            MethodInfo hammerStart = AccessTools.Method(typeof(HammerOfDawnController),
                "Start", Type.EmptyTypes);
            if (hammerStart != null)
                harmony.Patch(hammerStart,
                    postfix: new HarmonyMethod(selfType, "ClientHammerOfDawnStartPostfix"));
            // HammerOfDawnController.Update gets a per-frame postfix.
            MethodInfo hammerUpdate = AccessTools.Method(typeof(HammerOfDawnController),
                "Update", Type.EmptyTypes);
            if (hammerUpdate != null)
                harmony.Patch(hammerUpdate,
                    postfix: new HarmonyMethod(selfType, "ClientHammerOfDawnUpdatePostfix"));
            // MakeByRefType builds the Vector2& and float& types needed to match ref or out
            // parameters. Without them the lookup would not find DoTrailedSpawns.
            MethodInfo complexTrailedSpawns = AccessTools.Method(typeof(ComplexProjectileModifier),
                "DoTrailedSpawns", new Type[] {
                    typeof(Projectile), typeof(UnityEngine.Vector2).MakeByRefType(),
                    typeof(float).MakeByRefType()
                });
            if (complexTrailedSpawns != null)
                harmony.Patch(complexTrailedSpawns,
                    prefix: new HarmonyMethod(selfType, "ClientComplexTrailedSpawnsPrefix"),
                    postfix: new HarmonyMethod(selfType, "ClientComplexTrailedSpawnsPostfix"));
            // The (SpeculativeRigidbody, Vector2, IntVector2) signature pins Bloodthirst's
            // post-movement callback.
            MethodInfo bloodthirstMove = AccessTools.Method(typeof(Bloodthirst),
                "HandlePostRigidbodyMovement", new Type[] {
                    typeof(SpeculativeRigidbody), typeof(UnityEngine.Vector2), typeof(IntVector2)
                });
            if (bloodthirstMove != null)
                harmony.Patch(bloodthirstMove,
                    postfix: new HarmonyMethod(selfType, "ClientBloodthirstPostMovementPostfix"));
            // The postfix runs after each trail damage zone's OnSpawned.
            MethodInfo trailZoneSpawned = AccessTools.Method(typeof(ProjectileTrailDamageZone),
                "OnSpawned", Type.EmptyTypes);
            if (trailZoneSpawned != null)
                harmony.Patch(trailZoneSpawned,
                    postfix: new HarmonyMethod(selfType, "ClientTrailZoneOnSpawnedPostfix"));
            // The postfix runs after the boomerang's rigidbody collision handling.
            MethodInfo boomerangCollision = AccessTools.Method(typeof(BoomerangProjectile),
                "HandleRigidbodyCollision", new Type[] { typeof(CollisionData) });
            if (boomerangCollision != null)
                harmony.Patch(boomerangCollision,
                    postfix: new HarmonyMethod(selfType, "ClientBoomerangStunPostfix"));
            // The four-type signature, ending in tk2dBaseSprite, selects HeatRingModule.Trigger.
            MethodInfo heatRingTrigger = AccessTools.Method(typeof(HeatRingModule),
                "Trigger", new Type[] {
                    typeof(float), typeof(float), typeof(GameActorFireEffect), typeof(tk2dBaseSprite)
                });
            if (heatRingTrigger != null)
                harmony.Patch(heatRingTrigger,
                    postfix: new HarmonyMethod(selfType, "ClientHeatRingTriggerPostfix"));
            // The postfix runs after each TemporaryRadialIgniter's Start.
            MethodInfo tempIgniterStart = AccessTools.Method(typeof(TemporaryRadialIgniter),
                "Start", Type.EmptyTypes);
            if (tempIgniterStart != null)
                harmony.Patch(tempIgniterStart,
                    postfix: new HarmonyMethod(selfType, "ClientTempRadialIgniterStartPostfix"));
            // The (PlayerController, float) signature selects DoSpawn on
            // SpawnObjectOnReloadPressed. It is wrapped on both sides.
            MethodInfo spawnOnReload = AccessTools.Method(typeof(SpawnObjectOnReloadPressed),
                "DoSpawn", new Type[] { typeof(PlayerController), typeof(float) });
            if (spawnOnReload != null)
                harmony.Patch(spawnOnReload,
                    prefix: new HarmonyMethod(selfType, "ClientSpawnOnReloadPrefix"),
                    postfix: new HarmonyMethod(selfType, "ClientSpawnOnReloadDoSpawnPostfix"));
            // The postfix runs after the beam's ignition and freezing step, which the beam
            // controller calls in its own update.
            MethodInfo beamIgnition = AccessTools.Method(typeof(BasicBeamController),
                "HandleIgnitionAndFreezing", Type.EmptyTypes);
            if (beamIgnition != null)
                harmony.Patch(beamIgnition,
                    postfix: new HarmonyMethod(selfType, "ClientBasicBeamGoopPostfix"));
            // Gun.Reload is a game method on every gun, so the prefix and postfix surround each
            // reload in the game.
            MethodInfo gunReload = AccessTools.Method(typeof(Gun), "Reload", Type.EmptyTypes);
            if (gunReload != null)
                harmony.Patch(gunReload,
                    prefix: new HarmonyMethod(selfType, "ClientGunGoopReloadClearPrefix"),
                    postfix: new HarmonyMethod(selfType, "ClientGunGoopReloadClearPostfix"));
            // The prefix runs before the cheese wheel's rigidbody collision handling.
            MethodInfo cheeseWheelCollision = AccessTools.Method(typeof(CheeseWheelItem),
                "HandleRigidbodyCollision", new Type[] { typeof(CollisionData) });
            if (cheeseWheelCollision != null)
                harmony.Patch(cheeseWheelCollision,
                    prefix: new HarmonyMethod(selfType, "ClientCheeseWheelCollisionPrefix"));
            // The four-type pre-collision signature, with two PixelCollider parameters, pins
            // Kthuliber's soul collision handler.
            MethodInfo kthuliberSoul = AccessTools.Method(typeof(KthuliberProjectileController),
                "HandlePreRigidbodySoulCollision", new Type[] {
                    typeof(SpeculativeRigidbody), typeof(PixelCollider),
                    typeof(SpeculativeRigidbody), typeof(PixelCollider)
                });
            if (kthuliberSoul != null)
                harmony.Patch(kthuliberSoul,
                    prefix: new HarmonyMethod(selfType, "ClientKthuliberSoulCollisionPrefix"));
            // MicroCuccoController.Update is per frame. The prefix runs ahead of each frame.
            MethodInfo microCuccoUpdate = AccessTools.Method(typeof(MicroCuccoController),
                "Update", Type.EmptyTypes);
            if (microCuccoUpdate != null)
                harmony.Patch(microCuccoUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientMicroCuccoUpdatePrefix"));
            // The (Projectile, SpeculativeRigidbody, bool) signature is the common hit-enemy
            // shape. The postfix runs after the bonus damage logic.
            MethodInfo bonusSpecificDamage = AccessTools.Method(typeof(BonusDamageToSpecificEnemies),
                "HandleHitEnemy", new Type[] {
                    typeof(Projectile), typeof(SpeculativeRigidbody), typeof(bool)
                });
            if (bonusSpecificDamage != null)
                harmony.Patch(bonusSpecificDamage,
                    postfix: new HarmonyMethod(selfType, "ClientBonusSpecificDamagePostfix"));
            // The same hit-enemy signature, wrapped by the shared authority prefix and an
            // item-specific postfix.
            MethodInfo appliesGoopDoer = AccessTools.Method(typeof(AppliesGoopDoerModifier),
                "HandleHitEnemy", new Type[] {
                    typeof(Projectile), typeof(SpeculativeRigidbody), typeof(bool)
                });
            if (appliesGoopDoer != null)
                harmony.Patch(appliesGoopDoer,
                    prefix: new HarmonyMethod(selfType, "ClientItemAuthorityPrefix"),
                    postfix: new HarmonyMethod(selfType, "ClientAppliesGoopDoerPostfix"));
            // All seven parameter types must match RedirectBullet on BlackRevolverModifier for the
            // lookup to succeed.
            MethodInfo blackRevolverRedirect = AccessTools.Method(typeof(BlackRevolverModifier),
                "RedirectBullet", new Type[] {
                    typeof(Projectile), typeof(GameActor), typeof(UnityEngine.Vector2),
                    typeof(float), typeof(float), typeof(float), typeof(float)
                });
            if (blackRevolverRedirect != null)
                harmony.Patch(blackRevolverRedirect,
                    prefix: new HarmonyMethod(selfType, "ClientBlackRevolverRedirectPrefix"));
            // The postfix runs after each roll frame handled by KiPulseItem.
            MethodInfo kiPulseRoll = AccessTools.Method(typeof(KiPulseItem),
                "HandleRollFrame", new Type[] { typeof(PlayerController) });
            if (kiPulseRoll != null)
                harmony.Patch(kiPulseRoll,
                    postfix: new HarmonyMethod(selfType, "ClientKiPulseRollFramePostfix"));

            // ---- Enemy status effects and beam transmogrify ----
            MethodInfo applyEffect = AccessTools.Method(typeof(GameActor),
                "ApplyEffect", new Type[] {
                    typeof(GameActorEffect), typeof(float), typeof(Projectile)
                });
            // GameActor.ApplyEffect is on the base actor type, so the prefix runs for effect
            // applications on every actor, not only enemies.
            if (applyEffect != null)
                harmony.Patch(applyEffect,
                    prefix: new HarmonyMethod(selfType, "ClientEnemyStatusEffectPrefix"));
            // The prefix and the shared ClientBeamTransmogScopeFinalizer pair up on the beam tick.
            // The finalizer also runs if the tick throws.
            MethodInfo bulletStatusBeamTick = AccessTools.Method(typeof(BulletStatusEffectItem),
                "PostProcessBeamTick", new Type[] {
                    typeof(BeamController), typeof(SpeculativeRigidbody), typeof(float)
                });
            if (bulletStatusBeamTick != null)
                harmony.Patch(bulletStatusBeamTick,
                    prefix: new HarmonyMethod(selfType, "ClientBulletStatusBeamTickPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientBeamTransmogScopeFinalizer"));
            // ChaosBulletsItem's beam tick uses the same shared finalizer as
            // BulletStatusEffectItem's.
            MethodInfo chaosBeamTick = AccessTools.Method(typeof(ChaosBulletsItem),
                "PostProcessBeamTick", new Type[] {
                    typeof(BeamController), typeof(SpeculativeRigidbody), typeof(float)
                });
            if (chaosBeamTick != null)
                harmony.Patch(chaosBeamTick,
                    prefix: new HarmonyMethod(selfType, "ClientChaosBeamTickPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientBeamTransmogScopeFinalizer"));
            // The (AIActor, GameObject) signature selects Transmogrify. The prefix below is raised
            // to Priority.First.
            MethodInfo transmogrify = AccessTools.Method(typeof(AIActor),
                "Transmogrify", new Type[] { typeof(AIActor), typeof(GameObject) });
            if (transmogrify != null)
            {
                HarmonyMethod transmogrifyPrefix = new HarmonyMethod(
                    selfType, "ClientBeamTransmogrifyPrefix");
                // Priority.First lets this prefix run ahead of lower-priority prefixes on
                // Transmogrify, including other mods' patches.
                transmogrifyPrefix.priority = Priority.First;
                harmony.Patch(transmogrify, prefix: transmogrifyPrefix);
            }
            // The prefix runs before DejamEnemy on the synergy processor.
            MethodInfo dejamEnemy = AccessTools.Method(typeof(ModifyProjectileSynergyProcessor),
                "DejamEnemy", new Type[] {
                    typeof(Projectile), typeof(SpeculativeRigidbody), typeof(bool)
                });
            if (dejamEnemy != null)
                harmony.Patch(dejamEnemy,
                    prefix: new HarmonyMethod(selfType, "ClientDejamEnemyPrefix"));
            // The postfix runs after the on-killed synergy's hit-enemy handler.
            MethodInfo onKilledSynergyHit = AccessTools.Method(typeof(OnKilledEnemySynergyProcessor),
                "HandleHitEnemy", new Type[] {
                    typeof(Projectile), typeof(SpeculativeRigidbody), typeof(bool)
                });
            if (onKilledSynergyHit != null)
                harmony.Patch(onKilledSynergyHit,
                    postfix: new HarmonyMethod(selfType, "ClientOnKilledSynergyHitPostfix"));

            // ---- Bullet clearing scopes ----
            MethodInfo dieInAir = AccessTools.Method(typeof(Projectile),
                "DieInAir", new Type[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
            // The four-bool signature pins Projectile.DieInAir. The prefix and postfix wrap every
            // such projectile death in the game.
            if (dieInAir != null)
                harmony.Patch(dieInAir,
                    prefix: new HarmonyMethod(selfType, "ClientScopedBulletDieInAirPrefix"),
                    postfix: new HarmonyMethod(selfType, "ClientScopedBulletDieInAirPostfix"));
            // Gun.Update runs per frame on every gun. The shared ClientBulletClearScopeFinalizer
            // runs after it even if the update throws.
            MethodInfo gunUpdate = AccessTools.Method(typeof(Gun), "Update", Type.EmptyTypes);
            if (gunUpdate != null)
                harmony.Patch(gunUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientReloadBlankUpdatePrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientBulletClearScopeFinalizer"));
            // DestroyEnemyBulletsInCircleForDuration is looked up only to reach its enumerator.
            MethodInfo blinkBulletClear = AccessTools.Method(typeof(PlayerController),
                "DestroyEnemyBulletsInCircleForDuration", new Type[] {
                    typeof(UnityEngine.Vector2), typeof(float), typeof(float)
                });
            if (blinkBulletClear != null)
            {
                // EnumeratorMoveNext returns the MoveNext of the enumerator this iterator returns,
                // or null if it is not an iterator. Patching MoveNext wraps each resumption of the
                // coroutine, not only the call that starts it.
                MethodInfo blinkBulletClearMoveNext = AccessTools.EnumeratorMoveNext(blinkBulletClear);
                if (blinkBulletClearMoveNext != null)
                    harmony.Patch(blinkBulletClearMoveNext,
                        prefix: new HarmonyMethod(selfType, "ClientBlinkBulletClearPrefix"),
                        finalizer: new HarmonyMethod(selfType, "ClientBulletClearScopeFinalizer"));
            }
            // The (Vector3, float, float) signature selects HandleBulletDeletionFrames on
            // Exploder.
            MethodInfo explosionBulletDeletion = AccessTools.Method(typeof(Exploder),
                "HandleBulletDeletionFrames", new Type[] {
                    typeof(UnityEngine.Vector3), typeof(float), typeof(float)
                });
            if (explosionBulletDeletion != null)
            {
                // As with the blink clear, the patch goes on MoveNext, so the prefix and finalizer
                // run around every step of the deletion coroutine.
                MethodInfo explosionBulletDeletionMoveNext = AccessTools.EnumeratorMoveNext(explosionBulletDeletion);
                if (explosionBulletDeletionMoveNext != null)
                    harmony.Patch(explosionBulletDeletionMoveNext,
                        prefix: new HarmonyMethod(selfType, "ClientExplosionBulletDeletionPrefix"),
                        finalizer: new HarmonyMethod(selfType, "ClientBulletClearScopeFinalizer"));
            }
            // The prefix and the shared bullet-clear finalizer wrap
            // Projectile.BeamCollision(Projectile).
            MethodInfo projectileBeamCollision = AccessTools.Method(typeof(Projectile),
                "BeamCollision", new Type[] { typeof(Projectile) });
            if (projectileBeamCollision != null)
                harmony.Patch(projectileBeamCollision,
                    prefix: new HarmonyMethod(selfType, "ClientBeamBulletClearPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientBulletClearScopeFinalizer"));
            // DeclaredMethod finds Move only if InstantlyDamageAllProjectile itself declares it.
            // An inherited Move yields null and no patch, so a base-class Move shared by other
            // projectiles is not touched.
            MethodInfo instantAllMove = AccessTools.DeclaredMethod(typeof(InstantlyDamageAllProjectile),
                "Move", Type.EmptyTypes);
            if (instantAllMove != null)
                harmony.Patch(instantAllMove,
                    prefix: new HarmonyMethod(selfType, "ClientInstantAllBulletClearPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientBulletClearScopeFinalizer"));
            // Found by name only. The active shield uses its own finalizer rather than the shared
            // bullet-clear one.
            MethodInfo activeShieldBullets = AccessTools.Method(typeof(ActiveShieldItem),
                "PreventBulletCollisions");
            if (activeShieldBullets != null)
                harmony.Patch(activeShieldBullets,
                    prefix: new HarmonyMethod(selfType, "ClientActiveShieldBulletClearPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientActiveShieldBulletClearFinalizer"));

            // ---- Shootable remote projectiles ----
            MethodInfo createRemoteProjectile = AccessTools.Method(selfType,
                "CreateRemoteProjectileCore", new Type[] { typeof(NetworkProjectile), typeof(bool) });
            // The (NetworkProjectile, bool) signature pins the plugin's core remote projectile
            // creation. The postfix runs after each projectile is created.
            if (createRemoteProjectile != null)
                harmony.Patch(createRemoteProjectile,
                    postfix: new HarmonyMethod(selfType, "ClientCreateRemoteProjectileShootablePostfix"));
            MethodInfo projectileRigidCollision = AccessTools.Method(typeof(Projectile),
                "OnRigidbodyCollision", new Type[] { typeof(CollisionData) });
            // The only patch pair here whose methods are looked up on OrbitalCollisionHooks
            // instead of the plugin type.
            if (projectileRigidCollision != null)
                harmony.Patch(projectileRigidCollision,
                    prefix: new HarmonyMethod(typeof(OrbitalCollisionHooks),
                        "ClientOrbitalShieldOrShootableContactPrefix"),
                    postfix: new HarmonyMethod(typeof(OrbitalCollisionHooks),
                        "ClientOrbitalShieldOrShootableContactPostfix"));
            // A prefix for shootable projectile hits joins the environment trap handler's chain
            // after the big batch.
            if (envTrapRequest != null)
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyClientShootableProjectileHitTrapPrefix"));

            // ---- Per-player enemy targeting scopes ----
            MethodInfo getActiveEnemies = AccessTools.Method(typeof(RoomHandler),
                "GetActiveEnemies", new Type[] { typeof(RoomHandler.ActiveEnemyType) });
            // Patching this overload does not touch the GetActiveEnemies overload with the out
            // list, so that overload gets its own prefix next.
            if (getActiveEnemies != null)
                harmony.Patch(getActiveEnemies,
                    prefix: new HarmonyMethod(selfType, "ClientScopedGetActiveEnemiesPrefix"));
            // MakeByRefType on List<AIActor> matches the out parameter of the second
            // GetActiveEnemies overload.
            MethodInfo getActiveEnemiesOut = AccessTools.Method(typeof(RoomHandler),
                "GetActiveEnemies", new Type[] {
                    typeof(RoomHandler.ActiveEnemyType), typeof(List<AIActor>).MakeByRefType()
                });
            if (getActiveEnemiesOut != null)
                harmony.Patch(getActiveEnemiesOut,
                    prefix: new HarmonyMethod(selfType, "ClientScopedGetActiveEnemiesOutPrefix"));
            // Each of the three projectile types has its FindTarget looked up separately. A type
            // whose lookup or enumerator resolution fails is skipped, and the loop goes on to the
            // next.
            foreach (Type iteratorProjectileType in new Type[] {
                typeof(BeeProjectile), typeof(SharkProjectile), typeof(TigerProjectile) })
            {
                MethodInfo findTarget = AccessTools.Method(iteratorProjectileType,
                    "FindTarget", Type.EmptyTypes);
                if (findTarget != null)
                {
                    // FindTarget is treated as an iterator, so its MoveNext receives the prefix
                    // and the shared targets finalizer around each resumption.
                    MethodInfo findTargetMoveNext = AccessTools.EnumeratorMoveNext(findTarget);
                    if (findTargetMoveNext != null)
                        harmony.Patch(findTargetMoveNext,
                            prefix: new HarmonyMethod(selfType, "ClientProjectileIteratorTargetsPrefix"),
                            finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
                }
            }
            // DeclaredMethod limits the lookup to a Move declared on RobotechProjectile itself.
            MethodInfo robotechMove = AccessTools.DeclaredMethod(typeof(RobotechProjectile),
                "Move", Type.EmptyTypes);
            if (robotechMove != null)
                harmony.Patch(robotechMove,
                    prefix: new HarmonyMethod(selfType, "ClientProjectileTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // Same declared-only lookup for HomingProjectile.Move, with the same prefix and
            // finalizer as the Robotech projectile.
            MethodInfo homingMove = AccessTools.DeclaredMethod(typeof(HomingProjectile),
                "Move", Type.EmptyTypes);
            if (homingMove != null)
                harmony.Patch(homingMove,
                    prefix: new HarmonyMethod(selfType, "ClientProjectileTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // GatherTargetEnemies on BoomerangProjectile is wrapped by the shared targets prefix
            // and finalizer.
            MethodInfo boomerangTargets = AccessTools.Method(typeof(BoomerangProjectile),
                "GatherTargetEnemies", Type.EmptyTypes);
            if (boomerangTargets != null)
                harmony.Patch(boomerangTargets,
                    prefix: new HarmonyMethod(selfType, "ClientProjectileTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // The (Projectile, Vector2, SpeculativeRigidbody) signature pins AdjustBounceVector.
            // It gets a bounce-specific prefix and the shared finalizer.
            MethodInfo bounceVector = AccessTools.Method(typeof(BounceProjModifier),
                "AdjustBounceVector", new Type[] {
                    typeof(Projectile), typeof(UnityEngine.Vector2), typeof(SpeculativeRigidbody)
                });
            if (bounceVector != null)
                harmony.Patch(bounceVector,
                    prefix: new HarmonyMethod(selfType, "ClientBounceTrackTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // The seven-type array includes a by-ref PixelCollider and a SpeculativeRigidbody
            // array. This handle is used again later for a second prefix.
            MethodInfo basicBeamFrame = AccessTools.Method(typeof(BasicBeamController),
                "HandleBeamFrame", new Type[] {
                    typeof(UnityEngine.Vector2), typeof(UnityEngine.Vector2),
                    typeof(bool), typeof(bool), typeof(bool),
                    typeof(PixelCollider).MakeByRefType(), typeof(SpeculativeRigidbody[])
                });
            if (basicBeamFrame != null)
                harmony.Patch(basicBeamFrame,
                    prefix: new HarmonyMethod(selfType, "ClientBasicBeamHomingTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // RaidenBeamController and ReverseBeamController share
            // ClientAutoLockBeamTargetsPrefix, both with the three-parameter HandleBeamFrame
            // signature.
            MethodInfo raidenBeamFrame = AccessTools.Method(typeof(RaidenBeamController),
                "HandleBeamFrame", new Type[] {
                    typeof(UnityEngine.Vector2), typeof(UnityEngine.Vector2), typeof(bool)
                });
            if (raidenBeamFrame != null)
                harmony.Patch(raidenBeamFrame,
                    prefix: new HarmonyMethod(selfType, "ClientAutoLockBeamTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            MethodInfo reverseBeamFrame = AccessTools.Method(typeof(ReverseBeamController),
                "HandleBeamFrame", new Type[] {
                    typeof(UnityEngine.Vector2), typeof(UnityEngine.Vector2), typeof(bool)
                });
            if (reverseBeamFrame != null)
                harmony.Patch(reverseBeamFrame,
                    prefix: new HarmonyMethod(selfType, "ClientAutoLockBeamTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // The shark's hit-enemy handler gets a capture prefix and its own finalizer instead of
            // the shared targets finalizer.
            MethodInfo sharkHitEnemy = AccessTools.Method(typeof(SharkProjectile),
                "HandleHitEnemy", new Type[] {
                    typeof(Projectile), typeof(SpeculativeRigidbody), typeof(bool)
                });
            if (sharkHitEnemy != null)
                harmony.Patch(sharkHitEnemy,
                    prefix: new HarmonyMethod(selfType, "ClientSharkExplosiveCapturePrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientSharkExplosiveCaptureFinalizer"));
            // The prefix runs before ModifyProjectileOnEnemyImpact handles a projectile hitting an
            // enemy.
            MethodInfo angryBulletsImpact = AccessTools.Method(typeof(ModifyProjectileOnEnemyImpact),
                "HandleProjectileHitEnemy", new Type[] {
                    typeof(Projectile), typeof(SpeculativeRigidbody), typeof(bool)
                });
            if (angryBulletsImpact != null)
                harmony.Patch(angryBulletsImpact,
                    prefix: new HarmonyMethod(selfType, "ClientAngryBulletsImpactPrefix"));
            // The float parameter is by-ref, so MakeByRefType is needed to match this
            // GetNearestEnemy overload on RoomHandler.
            MethodInfo nearestEnemy = AccessTools.Method(
                typeof(RoomHandler), "GetNearestEnemy", new Type[] {
                    typeof(UnityEngine.Vector2), typeof(float).MakeByRefType(),
                typeof(bool), typeof(bool) });
            if (nearestEnemy != null)
                harmony.Patch(nearestEnemy,
                    prefix: new HarmonyMethod(selfType, "ClientScopedGetNearestEnemyPrefix"));
            // HasActiveEnemies gets a Priority.First prefix, so it runs before other prefixes that
            // may query the same room check.
            MethodInfo hasActiveEnemies = AccessTools.Method(typeof(RoomHandler),
                "HasActiveEnemies", new Type[] { typeof(RoomHandler.ActiveEnemyType) });
            if (hasActiveEnemies != null)
            {
                HarmonyMethod hasActiveEnemiesPrefix = new HarmonyMethod(
                    selfType, "ClientScopedHasActiveEnemiesPrefix");
                hasActiveEnemiesPrefix.priority = Priority.First;
                harmony.Patch(hasActiveEnemies, prefix: hasActiveEnemiesPrefix);
            }
            // The prefix runs before each target acquisition by a player orbital.
            MethodInfo orbitalAcquire = AccessTools.Method(typeof(PlayerOrbital),
                "AcquireTarget", Type.EmptyTypes);
            if (orbitalAcquire != null)
                harmony.Patch(orbitalAcquire,
                    prefix: new HarmonyMethod(selfType, "ClientPlayerOrbitalAcquireTargetPrefix"));
            // The orbital follower has its own AcquireTarget and its own prefix.
            MethodInfo followerAcquire = AccessTools.Method(typeof(PlayerOrbitalFollower),
                "AcquireTarget", Type.EmptyTypes);
            if (followerAcquire != null)
                harmony.Patch(followerAcquire,
                    prefix: new HarmonyMethod(selfType, "ClientPlayerOrbitalFollowerAcquireTargetPrefix"));
            // HoveringGunController.UpdatePosition is wrapped by a targets prefix and the shared
            // targets finalizer.
            MethodInfo hoveringGunPosition = AccessTools.Method(typeof(HoveringGunController),
                "UpdatePosition", Type.EmptyTypes);
            if (hoveringGunPosition != null)
                harmony.Patch(hoveringGunPosition,
                    prefix: new HarmonyMethod(selfType, "ClientHoveringGunTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // The Projectile parameter pins HandleProjectileFired. The prefix and the shared
            // finalizer wrap each fired projectile.
            MethodInfo shootOnGunfire = AccessTools.Method(typeof(ShootProjectileOnGunfireDoer),
                "HandleProjectileFired", new Type[] { typeof(Projectile) });
            if (shootOnGunfire != null)
                harmony.Patch(shootOnGunfire,
                    prefix: new HarmonyMethod(selfType, "ClientShootOnGunfireTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // The per-frame Update of the volley synergy processor gets a targets prefix and the
            // shared finalizer.
            MethodInfo shootVolleyUpdate = AccessTools.Method(typeof(ShootVolleyFromObjectSynergyProcessor),
                "Update", Type.EmptyTypes);
            if (shootVolleyUpdate != null)
                harmony.Patch(shootVolleyUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientShootVolleyFromObjectTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // The Vector2 overload of GetNearestEnemy on RadialBurstInterface is wrapped the same
            // way.
            MethodInfo radialBurstNearest = AccessTools.Method(typeof(RadialBurstInterface),
                "GetNearestEnemy", new Type[] { typeof(UnityEngine.Vector2) });
            if (radialBurstNearest != null)
                harmony.Patch(radialBurstNearest,
                    prefix: new HarmonyMethod(selfType, "ClientRadialBurstNearestTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            // The ambient synergy uses its own finalizer, ClientAmbientSynergyTargetsFinalizer,
            // not the shared targets finalizer.
            MethodInfo ambientSynergyUpdate = AccessTools.Method(typeof(AmbientProjectileSynergyProcessor),
                "Update", Type.EmptyTypes);
            if (ambientSynergyUpdate != null)
                harmony.Patch(ambientSynergyUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientAmbientSynergyTargetsPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientAmbientSynergyTargetsFinalizer"));

            // ---- Companion owner names and room targets ----
            MethodInfo companionProjectile = AccessTools.Method(typeof(CompanionController),
                "HandleCompanionPostProcessProjectile", new Type[] { typeof(Projectile) });
            // The postfix runs after each companion projectile has been post-processed.
            if (companionProjectile != null)
                harmony.Patch(companionProjectile,
                    postfix: new HarmonyMethod(selfType, "CompanionProjectileOwnerNamePostfix"));
            // Uses the BasicBeamController.HandleBeamFrame handle found earlier to add a second
            // prefix. At equal priority, the homing targets prefix registered earlier runs before
            // this owner-name prefix.
            if (basicBeamFrame != null)
                harmony.Patch(basicBeamFrame,
                    prefix: new HarmonyMethod(selfType, "CompanionBeamOwnerNamePrefix"));
            // Three companion behaviour types share one prefix and the shared targets finalizer on
            // their Update. A type whose Update is not found is skipped.
            foreach (Type companionBehaviorType in new Type[] {
                typeof(CompanionRadialBurstBehavior), typeof(CompanionShootsRadialBurstBehavior),
                typeof(TargetEnemiesBehavior) })
            {
                MethodInfo companionBehaviorUpdate = AccessTools.Method(companionBehaviorType,
                    "Update", Type.EmptyTypes);
                if (companionBehaviorUpdate != null)
                    harmony.Patch(companionBehaviorUpdate,
                        prefix: new HarmonyMethod(selfType, "ClientCompanionBehaviorRoomTargetsPrefix"),
                        finalizer: new HarmonyMethod(selfType, "ClientProjectileTargetsScopeFinalizer"));
            }
            // MonsterBallHandleTossedMethod is an already resolved member. Its prefix handles
            // capture.
            if (MonsterBallHandleTossedMethod != null)
                harmony.Patch(MonsterBallHandleTossedMethod,
                    prefix: new HarmonyMethod(selfType, "ClientMonsterBallCapturePrefix"));
            // The already resolved active-toss member gets the release prefix.
            if (MonsterBallHandleActiveTossedMethod != null)
                harmony.Patch(MonsterBallHandleActiveTossedMethod,
                    prefix: new HarmonyMethod(selfType, "ClientMonsterBallReleasePrefix"));
            // Two monster ball prefixes are appended to the environment trap handler's chain,
            // capture before release.
            if (envTrapRequest != null)
            {
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyMonsterBallCaptureTrapPrefix"));
                harmony.Patch(envTrapRequest,
                    prefix: new HarmonyMethod(selfType, "ApplyMonsterBallReleaseTrapPrefix"));
            }

            // ---- Has-active-enemies scopes ----
            MethodInfo activeEnemiesCount = AccessTools.Method(typeof(RoomHandler),
                "GetActiveEnemiesCount", new Type[] { typeof(RoomHandler.ActiveEnemyType) });
            // GetActiveEnemiesCount gets a Priority.First prefix, matching the one on
            // HasActiveEnemies.
            if (activeEnemiesCount != null)
            {
                HarmonyMethod activeEnemiesCountPrefix = new HarmonyMethod(
                    selfType, "ClientScopedGetActiveEnemiesCountPrefix");
                activeEnemiesCountPrefix.priority = Priority.First;
                harmony.Patch(activeEnemiesCount, prefix: activeEnemiesCountPrefix);
            }
            // A second lookup of ActiveSummonItem.CanBeUsed. This adds a prefix and finalizer to
            // the method that already carries the postfix installed earlier.
            MethodInfo summonCanBeUsedScope = AccessTools.Method(typeof(ActiveSummonItem),
                "CanBeUsed", new Type[] { typeof(PlayerController) });
            if (summonCanBeUsedScope != null)
                harmony.Patch(summonCanBeUsedScope,
                    prefix: new HarmonyMethod(selfType, "ClientActiveSummonCanBeUsedPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientHasActiveEnemiesScopeFinalizer"));
            // HandleLifespan is found again so that its enumerator can be patched. The earlier
            // prefix on the outer method remains.
            MethodInfo summonLifespanScope = AccessTools.Method(typeof(ActiveSummonItem),
                "HandleLifespan", new Type[] { typeof(GameObject), typeof(PlayerController) });
            if (summonLifespanScope != null)
            {
                // Patching MoveNext puts the lifespan prefix and the shared has-enemies finalizer
                // around each resumption of the lifespan coroutine.
                MethodInfo summonLifespanMoveNext = AccessTools.EnumeratorMoveNext(summonLifespanScope);
                if (summonLifespanMoveNext != null)
                    harmony.Patch(summonLifespanMoveNext,
                        prefix: new HarmonyMethod(selfType, "ClientActiveSummonLifespanPrefix"),
                        finalizer: new HarmonyMethod(selfType, "ClientHasActiveEnemiesScopeFinalizer"));
            }
            // A second lookup of SpawnObjectPlayerItem.CanBeUsed. It adds a prefix and finalizer
            // next to the earlier postfix.
            MethodInfo spawnObjectCanBeUsedScope = AccessTools.Method(typeof(SpawnObjectPlayerItem),
                "CanBeUsed", new Type[] { typeof(PlayerController) });
            if (spawnObjectCanBeUsedScope != null)
                harmony.Patch(spawnObjectCanBeUsedScope,
                    prefix: new HarmonyMethod(selfType, "ClientSpawnObjectCanBeUsedPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientHasActiveEnemiesScopeFinalizer"));
            // ClientHasActiveEnemiesScopeFinalizer is shared by every hook in this group, so each
            // prefix here is paired with the same cleanup step.
            MethodInfo companionFollowUpdate = AccessTools.Method(typeof(CompanionFollowPlayerBehavior),
                "Update", Type.EmptyTypes);
            if (companionFollowUpdate != null)
                harmony.Patch(companionFollowUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientCompanionFollowHasEnemiesPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientHasActiveEnemiesScopeFinalizer"));
            // The prefix and the shared finalizer wrap PlayerRoomHasActiveEnemies on
            // CompanionController.
            MethodInfo companionRoomEnemies = AccessTools.Method(typeof(CompanionController),
                "PlayerRoomHasActiveEnemies", Type.EmptyTypes);
            if (companionRoomEnemies != null)
                harmony.Patch(companionRoomEnemies,
                    prefix: new HarmonyMethod(selfType, "ClientCompanionControllerHasEnemiesPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientHasActiveEnemiesScopeFinalizer"));
            // CompanionController.Update is per frame for each companion, so this prefix and
            // finalizer run every frame.
            MethodInfo companionUpdate = AccessTools.Method(typeof(CompanionController),
                "Update", Type.EmptyTypes);
            if (companionUpdate != null)
                harmony.Patch(companionUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientCopCompanionUpdateHasEnemiesPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientHasActiveEnemiesScopeFinalizer"));
            // TalkingGunModifier.Update gets the same has-enemies prefix and finalizer pattern.
            MethodInfo talkingGunUpdate = AccessTools.Method(typeof(TalkingGunModifier),
                "Update", Type.EmptyTypes);
            if (talkingGunUpdate != null)
                harmony.Patch(talkingGunUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientTalkingGunHasEnemiesPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientHasActiveEnemiesScopeFinalizer"));

            // ---- Direct stun forwarding ----
            MethodInfo behaviorStun = AccessTools.Method(typeof(BehaviorSpeculator),
                "Stun", new Type[] { typeof(float), typeof(bool) });
            // The same ClientDirectStunForwardPrefix goes on Stun(float, bool) and on
            // UpdateStun(float), each at Priority.First. Both stun entry points therefore pass
            // through it before other prefixes.
            if (behaviorStun != null)
            {
                HarmonyMethod stunForwardPrefix = new HarmonyMethod(
                    selfType, "ClientDirectStunForwardPrefix");
                stunForwardPrefix.priority = Priority.First;
                harmony.Patch(behaviorStun, prefix: stunForwardPrefix);
            }
            // The float-only signature selects UpdateStun and keeps it apart from Stun.
            MethodInfo behaviorUpdateStun = AccessTools.Method(typeof(BehaviorSpeculator),
                "UpdateStun", new Type[] { typeof(float) });
            if (behaviorUpdateStun != null)
            {
                HarmonyMethod updateStunForwardPrefix = new HarmonyMethod(
                    selfType, "ClientDirectStunForwardPrefix");
                updateStunForwardPrefix.priority = Priority.First;
                harmony.Patch(behaviorUpdateStun, prefix: updateStunForwardPrefix);
            }
            // The (AIActor, float) signature pins ProcessEnemy. It is wrapped by a stun prefix and
            // the shared ClientDirectStunScopeFinalizer.
            MethodInfo instantAllProcessEnemy = AccessTools.Method(typeof(InstantlyDamageAllProjectile),
                "ProcessEnemy", new Type[] { typeof(AIActor), typeof(float) });
            if (instantAllProcessEnemy != null)
                harmony.Patch(instantAllProcessEnemy,
                    prefix: new HarmonyMethod(selfType, "ClientInstantAllStunPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientDirectStunScopeFinalizer"));
            // The cerebral bore's HandleBoring uses the same direct-stun finalizer.
            MethodInfo cerebralBoring = AccessTools.Method(typeof(CerebralBoreProjectile),
                "HandleBoring", Type.EmptyTypes);
            if (cerebralBoring != null)
                harmony.Patch(cerebralBoring,
                    prefix: new HarmonyMethod(selfType, "ClientCerebralBoreStunPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientDirectStunScopeFinalizer"));
            // StunEnemiesBehavior.Update and ContinuousUpdate share one prefix and the direct-stun
            // finalizer.
            MethodInfo stunBehaviorUpdate = AccessTools.Method(typeof(StunEnemiesBehavior),
                "Update", Type.EmptyTypes);
            if (stunBehaviorUpdate != null)
                harmony.Patch(stunBehaviorUpdate,
                    prefix: new HarmonyMethod(selfType, "ClientStunCompanionBehaviorPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientDirectStunScopeFinalizer"));
            // ContinuousUpdate is the second of the pair and gets the same prefix and finalizer as
            // Update.
            MethodInfo stunBehaviorContinuous = AccessTools.Method(typeof(StunEnemiesBehavior),
                "ContinuousUpdate", Type.EmptyTypes);
            if (stunBehaviorContinuous != null)
                harmony.Patch(stunBehaviorContinuous,
                    prefix: new HarmonyMethod(selfType, "ClientStunCompanionBehaviorPrefix"),
                    finalizer: new HarmonyMethod(selfType, "ClientDirectStunScopeFinalizer"));
        }
    }
}
