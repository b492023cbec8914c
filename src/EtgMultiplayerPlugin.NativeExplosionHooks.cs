/*
 * Tags explosions on the host with the enemy and component that caused them, through the static
 * nativeExplosionScope. The OnTrigger prefix builds a scope holding the enemy guid, the
 * component's index, the room's base cell, the floor and the generation, and the finalizer
 * restores the previous scope. Chain explosion coroutines and the Metal Gear Rat death coroutine
 * are wrapped by ScopeNativeExplosion, which passes the scope, accessors for the static and a
 * callback that calls FlushNativeExplosionSpawns. Exploder.HandleExplosion, SpawnVFX and Despawn
 * are also patched.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
		private void InstallNativeExplosionHooks(Harmony harmony)
		{
			Type plugin = typeof(EtgMultiplayerPlugin);
			harmony.Patch(AccessTools.Method(typeof(ExplodeOnDeath), "OnTrigger"),
				prefix: new HarmonyMethod(plugin, "NativeExplosionTriggerPrefix"),
				finalizer: new HarmonyMethod(plugin, "NativeExplosionTriggerFinalizer"));
			harmony.Patch(AccessTools.Method(typeof(ExplodeOnDeath), "HandleChainExplosion"), postfix: new HarmonyMethod(plugin, "NativeExplosionChainPostfix"));
			harmony.Patch(AccessTools.Method(typeof(Exploder), "HandleExplosion"), postfix: new HarmonyMethod(plugin, "NativeExplosionIteratorPostfix"));
			harmony.Patch(AccessTools.Method(typeof(MetalGearRatDeathController), "OnDeathExplosionsCR"), postfix: new HarmonyMethod(plugin, "NativeMechDeathExplosionsPostfix"));
			harmony.Patch(AccessTools.Method(typeof(SpawnManager), "SpawnVFX", new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }), postfix: new HarmonyMethod(plugin, "NativeExplosionSpawnPostfix"));
			harmony.Patch(AccessTools.Method(typeof(SpawnManager), "Despawn", new Type[] { typeof(GameObject) }), prefix: new HarmonyMethod(plugin, "NativeExplosionDespawnPrefix"));
		}

		private void NativeExplosionObservationFailed(Exception error)
		{
			// The counter keeps rising, but only the first 8 failures are logged.
			if (++explosionObservationErrors <= 8)
				LogBoth("native explosion observation failed: " + error);
		}

		private bool NativeExplosionScopeCurrent(NativeExplosionScope scope)
		{
			// A scope goes stale on a floor change, on a generation bump, or when the host stops
			// creating enemy dummies.
			return scope != null && !IsClient && hosting && sessionStarted && scope.floor == hostFloorCounter && scope.generation == explosionGeneration && CanCreateEnemyDummies();
		}

		private NativeExplosionScope MakeNativeExplosionScope(ExplodeOnDeath source)
		{
			if (IsClient || !hosting || !sessionStarted || !CanCreateEnemyDummies() || source == null)
				return null;
			// The component's aiActor is used if set; otherwise the nearest AIActor up the
			// hierarchy is used.
			AIActor actor = source.aiActor != null ? source.aiActor : source.GetComponentInParent<AIActor>();
			if (actor == null || actor.CompanionOwner != null || actor.ParentRoom == null)
				return null;
			// The Guid(string) constructor accepts several formats, so the length check limits
			// input to the 32-digit form; non-hex text still throws FormatException, which is
			// caught below.
			if (string.IsNullOrEmpty(actor.EnemyGuid) || actor.EnemyGuid.Length != 32)
				return null;
			Guid guid;
			try { guid = new Guid(actor.EnemyGuid); }
			catch (FormatException) { return null; }
			// The index counts every ExplodeOnDeath under the actor, inactive ones included, and
			// it must stay below 256.
			ExplodeOnDeath[] components = actor.GetComponentsInChildren<ExplodeOnDeath>(true);
			int index = Array.IndexOf(components, source);
			if (index < 0 || index >= 256)
				return null;
			IntVector2 room = actor.ParentRoom.area.basePosition;
			return new NativeExplosionScope { guid = guid, component = (ushort)index, source = source, warningEffect = source.ChainTargetSprite, floor = hostFloorCounter, generation = explosionGeneration, roomX = room.x, roomY = room.y };
		}

		private static void NativeExplosionTriggerPrefix(ExplodeOnDeath __instance, out NativeExplosionScope __state)
		{
			// The outer scope is kept in __state for the finalizer, and the static is cleared
			// first so a failed build leaves null instead of the outer scope.
			__state = nativeExplosionScope;
			nativeExplosionScope = null;
			EtgMultiplayerPlugin plugin = Instance;
			if (plugin == null)
				return;
			try
			{
				nativeExplosionScope = plugin.MakeNativeExplosionScope(__instance);
				// Only the first 32 triggers that resolved a scope are logged.
				if (nativeExplosionScope != null && ++plugin.explosionTriggers <= 32)
					plugin.LogBoth("Native explosion trigger guid=" + nativeExplosionScope.guid + " chain=" + __instance.LinearChainExplosion + " type=" + __instance.deathType + " enabled=" + __instance.enabled);
			}
			catch (Exception error) { plugin.NativeExplosionObservationFailed(error); }
		}

		private static Exception NativeExplosionTriggerFinalizer(Exception __exception, NativeExplosionScope __state)
		{
			nativeExplosionScope = __state;
			return __exception;
		}

		private static IEnumerator ScopeNativeExplosion(IEnumerator iterator, NativeExplosionScope scope)
		{
			return new ScopedNativeIterator<NativeExplosionScope>(iterator, scope, () => nativeExplosionScope, value => nativeExplosionScope = value, value =>
			{
				EtgMultiplayerPlugin plugin = Instance;
				if (plugin == null)
					return;
				try { plugin.FlushNativeExplosionSpawns(value); }
				catch (Exception error) { plugin.NativeExplosionObservationFailed(error); }
			});
		}

		private static void NativeMechDeathExplosionsPostfix(MetalGearRatDeathController __instance, ref IEnumerator __result)
		{
			EtgMultiplayerPlugin plugin = Instance;
			if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted || __result == null)
				return;
			AIActor actor = __instance.aiActor;
			if (actor == null || actor.ParentRoom == null)
				return;
			IntVector2 room = actor.ParentRoom.area.basePosition;
			// The mech scope is marked with kind 5 and carries the controller instead of a
			// component index.
			NativeExplosionScope scope = new NativeExplosionScope { guid = new Guid(actor.EnemyGuid), mech = __instance, kind = 5, floor = plugin.hostFloorCounter, generation = plugin.explosionGeneration, roomX = room.x, roomY = room.y };
			__result = ScopeNativeExplosion(__result, scope);
		}

		private static void NativeExplosionChainPostfix(ExplodeOnDeath __instance, ref IEnumerator __result)
		{
			EtgMultiplayerPlugin plugin = Instance;
			if (plugin == null || __result == null || plugin.IsClient)
				return;
			try
			{
				NativeExplosionScope inherited = nativeExplosionScope;
				// If the current scope came from this same component's trigger, its identity is
				// copied into a new object so the chain settings below leave the trigger's scope
				// untouched; otherwise a fresh scope is built.
				NativeExplosionScope scope = inherited != null && ReferenceEquals(inherited.source, __instance) ? new NativeExplosionScope { guid = inherited.guid, component = inherited.component, floor = inherited.floor, generation = inherited.generation, roomX = inherited.roomX, roomY = inherited.roomY, source = inherited.source, warningEffect = inherited.warningEffect } : plugin.MakeNativeExplosionScope(__instance);
				if (++plugin.explosionChains <= 32)
					plugin.LogBoth("Native explosion chain iterator observed=" + (scope != null) + " guid=" + (scope == null ? "unresolved" : scope.guid.ToString()));
				if (scope != null)
				{
					// Kind 3 and chainScope mark the scope as belonging to a chain explosion.
					scope.chainScope = true;
					scope.kind = 3;
					__result = ScopeNativeExplosion(__result, scope);
				}
			}
			catch (Exception error) { plugin.NativeExplosionObservationFailed(error); }
		}
    }
}
