/*
 * Installs Harmony patches on game environment types so the plugin's own prefix, postfix and
 * finalizer methods run around breakables, tables, chests, traps, doors, switches and similar
 * objects. InstallEnvironmentHooks sends each target through a local counting delegate into
 * PatchEnvironmentMethod. That method resolves the method declared on that exact type and attaches
 * the named handlers from EtgMultiplayerPlugin. Any failure there only returns false, so every
 * target is tried and one installed-versus-wanted tally is logged at the end. Extra feature groups
 * then run through TryInstallEnvironmentGroup, which catches and logs an exception so a throwing
 * group does not stop the groups after it.
 */
using System;
using System.Reflection;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        /// <summary>Installs the environment groups (breakables, tables, chests, traps, doors,
        /// switches, braziers, curse pots, the Forge, the egg, bridges) and the environment
        /// feature installers. Each target is patched on its own: a missing method is logged and
        /// skipped, so one target cannot stop the rest.</summary>
        private void InstallEnvironmentHooks(Harmony harmony)
        {
            // wanted counts every attempted target and installed counts only those
            // PatchEnvironmentMethod reported as patched. With two missing targets out of N, the
            // log reads (N-2)/N.
            int installed = 0, wanted = 0;
            // Parameters in order are the target type, the method name, the parameter types (null
            // means lookup by name alone), then the prefix, postfix and finalizer handler names; a
            // null handler name leaves that kind of patch off.
            Action<Type, string, Type[], string, string, string> hook = delegate(Type type, string method, Type[] args,
                string prefix, string postfix, string finalizer)
            {
                wanted++;
                if (PatchEnvironmentMethod(harmony, type, method, args, prefix, postfix, finalizer)) installed++;
            };
            // Scene objects join the environment lists when they start.
            hook(typeof(MinorBreakable), "Start", null, null, "EnvironmentObjectStarted", null);
            hook(typeof(MajorBreakable), "Start", null, null, "EnvironmentObjectStarted", null);
            hook(typeof(BreakableObject), "Start", null, null, "EnvironmentObjectStarted", null);
            hook(typeof(FlippableCover), "Start", null, null, "EnvironmentObjectStarted", null);
            // Breakables.
            hook(typeof(MinorBreakable), "Break", Type.EmptyTypes, "MinorBreakPrefix", "MinorBreakPostfix", null);
            hook(typeof(MinorBreakable), "OnPreCollision", null, "MinorProjectileCollisionPrefix", null, null);
            // The explicit Vector2 signature picks that one Break overload; other overloads of the
            // same name are left unpatched.
            hook(typeof(MajorBreakable), "Break", new[] { typeof(Vector2) }, "MajorBreakPrefix", "MajorBreakPostfix", null);
            hook(typeof(MajorBreakable), "ApplyDamage", null, "MajorDamagePrefix", "MajorDamagePostfix", null);
            hook(typeof(BreakableObject), "Break", null, "BreakableObjectPrefix", "BreakableObjectPostfix", null);
            hook(typeof(BreakableColumn), "OnPreCollision", null, "BreakableColumnCollisionPrefix", "BreakableColumnCollisionPostfix", null);
            // Tables.
            hook(typeof(FlippableCover), "Flip", new[] { typeof(DungeonData.Direction) }, "TableFlipPrefix", null, null);
            // This is the rigidbody overload of Flip. A Harmony finalizer runs after the original
            // even when the original or the prefix throws, so TablePlayerFlipFinalizer still runs
            // on a failing flip.
            hook(typeof(FlippableCover), "Flip", new[] { typeof(SpeculativeRigidbody) }, "TablePlayerFlipPrefix", null, "TablePlayerFlipFinalizer");
            // Paired prefix and finalizer here as well, so the finalizer runs however
            // HandleTableFlocking exits.
            hook(typeof(TableFlipItem), "HandleTableFlocking", null, "TableFlockingPrefix", null, "TableFlockingFinalizer");
            // Chests.
            hook(typeof(Chest), "Open", null, "ChestOpenPrefix", "ChestOpenPostfix", null);
            hook(typeof(Chest), "Interact", null, "ChestKeyInteractPrefix", null, null);
            hook(typeof(Chest), "RoomEntered", null, "ChestRoomEnteredPrefix", null, null);
            // Postfix-only hooks run after the countdown and fuse logic of the original has
            // executed.
            hook(typeof(Chest), "TriggerCountdownTimer", null, null, "ChestTriggerCountdownPostfix", null);
            hook(typeof(Chest), "HandleExplosionCountdown", null, null, "ChestFuseCountdownPostfix", null);
            hook(typeof(Chest), "ForceKillFuse", null, "ChestForceKillFusePrefix", "ChestForceKillFusePostfix", null);
            hook(typeof(Chest), "ExplodeInSadness", null, "ChestExplodeInSadnessPrefix", "ChestExplodeInSadnessPostfix", null);
            // Traps and turrets.
            hook(typeof(BasicTrapController), "Start", null, null, "FloorTrapStartedPostfix", null);
            hook(typeof(BasicTrapController), "TriggerTrap", null, "BasicTrapTriggerTrapPrefix", "BasicTrapTriggerTrapPostfix", null);
            hook(typeof(BasicTrapController), "Damage", null, "BasicTrapDamageRescueGuardPrefix", null, null);
            hook(typeof(PathingTrapController), "Damage", null, "PathingTrapDamageRescueGuardPrefix", null, null);
            hook(typeof(PitTrapController), "BeginState", null, "PitTrapBeginStateRescuePrefix", null, null);
            hook(typeof(ProjectileTrapController), "TriggerTrap", null, "ProjectileTrapRescueGuardPrefix", null, null);
            // Prefixes on Update run every frame for each live instance, so their cost scales with
            // the number of turrets and trap enemies in the scene.
            hook(typeof(CartTurretController), "Update", null, "CartTurretUpdatePrefix", null, null);
            hook(typeof(SimpleTurretController), "Update", null, "SimpleTurretUpdatePrefix", null, null);
            hook(typeof(TrapEnemyConfigurator), "Update", null, "TrapEnemyUpdatePrefix", null, null);
            hook(typeof(TrapEnemyConfigurator), "Activate", null, "TrapEnemyActivatePrefix", null, null);
            hook(typeof(AlarmMushroom), "HandleTriggerCollision", null, "AlarmMushroomCollisionPrefix", null, null);
            hook(typeof(AlarmMushroom), "Trigger", null, "AlarmMushroomTriggerPrefix", null, null);
            // Doors, switches, hanging objects, braziers, curse pots, bridges.
            hook(typeof(InteractableDoorController), "Interact", null, "InteractableDoorInteractPrefix", "InteractableDoorInteractPostfix", null);
            hook(typeof(InteractableDoorController), "Open", null, null, "InteractableDoorOpenPostfix", null);
            hook(typeof(SecretRoomManager), "OpenDoor", null, null, "ComplexSecretDoorOpenPostfix", null);
            hook(typeof(SimpleSecretRoomTrigger), "Interact", null, "SimpleSecretSwitchInteractPrefix", "SimpleSecretSwitchInteractPostfix", null);
            hook(typeof(SimpleSecretRoomTrigger), "HandleTriggerCollision", null, "SimpleSecretSwitchTriggerPrefix", "SimpleSecretSwitchTriggerPostfix", null);
            hook(typeof(MineCartSwitch), "OnRigidbodyCollision", null, "MineCartSwitchCollisionPrefix", "MineCartSwitchCollisionPostfix", null);
            hook(typeof(HangingObjectController), "Interact", null, "HangingObjectInteractPrefix", "HangingObjectInteractPostfix", null);
            hook(typeof(HangingObjectController), "TriggerFall", null, null, "HangingObjectTriggerPostfix", null);
            hook(typeof(BrazierController), "Interact", null, "BrazierInteractPrefix", "BrazierInteractPostfix", null);
            hook(typeof(BrazierController), "HandlePlayerCollision", null, "BrazierCollisionPrefix", "BrazierCollisionPostfix", null);
            hook(typeof(CursePotController), "Update", null, "CursePotUpdatePrefix", "CursePotUpdatePostfix", null);
            hook(typeof(InvisibleBridgeMaker), "RegenerateBridge", null, "InvisibleBridgeRegeneratePrefix", "InvisibleBridgeRegeneratePostfix", null);
            hook(typeof(InvisibleBridgeMaker), "HandlePlayerDamaged", null, "InvisibleBridgeDamagedPrefix", null, null);
            // The Forge and the egg.
            hook(typeof(ForgeCrushDoorController), "HandleTriggerCollision", null, "CrushDoorTriggerPrefix", "CrushDoorTriggerPostfix", null);
            hook(typeof(ForgeCrushDoorController), "HandleAnimationEvent", null, "CrushDoorImpactPrefix", null, null);
            hook(typeof(ForgeFlamePipeController), "HandleBeamCollision", null, "FlamePipeBeamPrefix", "FlamePipeBeamPostfix", null);
            hook(typeof(ForgeFlamePipeController), "OnRigidbodyCollision", null, "FlamePipeCollisionPrefix", null, null);
            hook(typeof(GungeonEggItem), "HatchToDragun", null, "GungeonEggHatchPrefix", "GungeonEggHatchPostfix", null);
            hook(typeof(GungeonEggItem), "HandleTriggerCollision", null, "GungeonEggTriggerPrefix", null, null);
            // The tally covers only the direct hooks above. The feature groups below patch through
            // their own installers and are not counted.
            LogBoth("Environment hooks installed: " + installed + "/" + wanted);
            // Each group runs inside its own try, so a group that throws is logged by name and the
            // next group still installs.
            TryInstallEnvironmentGroup("crest state", delegate { InstallCrestStateHooks(harmony); });
            TryInstallEnvironmentGroup("demon face water", delegate { InstallDemonFaceWaterHooks(harmony); });
            TryInstallEnvironmentGroup("drill room", delegate { InstallDrillRoomHooks(harmony); });
            TryInstallEnvironmentGroup("fireplace", delegate { InstallFireplaceHooks(harmony); });
            TryInstallEnvironmentGroup("sell presentation", delegate { InstallSellPresentationHooks(harmony); });
            TryInstallEnvironmentGroup("table rage", delegate { InstallTableRageHooks(harmony); });
            TryInstallEnvironmentGroup("truth chest", delegate { InstallTruthChestHooks(harmony); });
        }

        /// <summary>
        /// Runs one installer and reduces any exception to a single log line holding only the
        /// exception message.
        /// </summary>
        private void TryInstallEnvironmentGroup(string name, Action install)
        {
            // The catch covers everything the installer does, including partial work: patches
            // applied before the throw stay applied.
            try { install(); }
            catch (Exception ex) { LogBoth("Environment " + name + " hooks failed: " + ex.Message); }
        }

        /// <summary>Patches the method the type itself declares (with the given parameter types when
        /// given). A missing target or a failing patch is logged and skipped.</summary>
        private bool PatchEnvironmentMethod(Harmony harmony, Type type, string method, Type[] args, string prefix,
                                            string postfix, string finalizer)
        {
            // The try covers both the lookup and Harmony.Patch, so exceptions from either become a
            // logged false rather than aborting the caller's sequence.
            try
            {
                // DeclaredMethod looks only at methods the type itself declares, not inherited
                // ones, so a method defined only on a base class is reported as not found. When
                // args is null the match is by name alone.
                MethodInfo target = args != null ? AccessTools.DeclaredMethod(type, method, args) : AccessTools.DeclaredMethod(type, method);
                // A missing target is a normal outcome: it is logged as skipped and counts as
                // wanted but not installed.
                if (target == null)
                {
                    LogBoth("Environment hook skipped: " + type.Name + "." + method + " not found");
                    return false;
                }
                // Each handler is resolved by name among EtgMultiplayerPlugin's methods. A null
                // name passes null for that slot, so Harmony adds nothing of that kind.
                harmony.Patch(target,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(EtgMultiplayerPlugin), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(EtgMultiplayerPlugin), postfix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(EtgMultiplayerPlugin), finalizer));
                return true;
            }
            catch (Exception ex)
            {
                LogBoth("Environment hook failed: " + type.Name + "." + method + ": " + ex.Message);
                return false;
            }
        }
    }
}
