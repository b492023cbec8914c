/*
 * Patches placement and room registration for enemies under a NativeEnemyQuarantine, and installs
 * the boss light and helicopter snow hooks. RegisterEnemy is skipped for quarantined enemies. Wall
 * mimic placement inside an exiled quarantine runs with the quarantine moved back by its exile
 * offset, and the offset is reapplied afterwards.
 */
using System;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
		private void InstallNativeEnemyPlacementHooks(Harmony harmony)
		{
			harmony.Patch(AccessTools.Method(typeof(WallMimicController), "ConfigureOnPlacement"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "QuarantinedPlacementPrefix"), finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "QuarantinedPlacementFinalizer"));
			harmony.Patch(AccessTools.Method(typeof(RoomHandler), "RegisterEnemy"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "QuarantinedEnemyRegisterPrefix"));
			InstallBossLightHooks(harmony);
			InstallHelicopterSnowHooks(harmony);
		}

		public static bool QuarantinedEnemyRegisterPrefix(RoomHandler __instance, AIActor enemy)
		{
			if (enemy == null)
				return true;
			// A disabled enemy that is active in the hierarchy and not quarantined is reported to
			// OnEnemyEnabled once the session has started; its registration then goes ahead
			// normally.
			if (!enemy.enabled && enemy.gameObject != null && enemy.gameObject.activeInHierarchy && enemy.GetComponent<NativeEnemyQuarantine>() == null)
			{
				EtgMultiplayerPlugin plugin = Instance;
				if (plugin != null && plugin.sessionStarted)
					plugin.OnEnemyEnabled(enemy);
			}
			if (enemy.GetComponent<NativeEnemyQuarantine>() == null)
				return true;
			// A quarantined enemy is never added to the room, but the room is still marked as
			// having had enemies.
			__instance.EverHadEnemies = true;
			return false;
		}

		private static NativeEnemyQuarantine ExiledPlacementOwner(Component placed)
		{
			if (placed == null)
				return null;
			for (Transform current = placed.transform; current != null; current = current.parent)
			{
				NativeEnemyQuarantine quarantine = current.GetComponent<NativeEnemyQuarantine>();
				if (quarantine != null)
					return quarantine.ExileOffset == Vector3.zero ? null : quarantine;
			}
			return null;
		}

		public static void QuarantinedPlacementPrefix(WallMimicController __instance, ref NativeEnemyQuarantine __state)
		{
			__state = ExiledPlacementOwner(__instance);
			if (__state != null)
				__state.transform.position -= __state.ExileOffset;
		}

		public static Exception QuarantinedPlacementFinalizer(Exception __exception, NativeEnemyQuarantine __state)
		{
			if (__state == null)
				return __exception;
			__state.transform.position += __state.ExileOffset;
			// The static counter rises once for each exiled placement, whether it succeeded or
			// failed.
			quarantinedPlacements++;
			EtgMultiplayerPlugin plugin = Instance;
			if (plugin != null)
				plugin.LogBoth("QUARANTINE-PLACEMENT WallMimicController count=" + quarantinedPlacements + (__exception == null ? " ok" : " error=" + __exception.GetType().Name));
			return __exception;
		}
    }
}
