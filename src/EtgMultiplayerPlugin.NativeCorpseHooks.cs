/*
 * Binds, on the host, the corpse object the game spawns during an enemy's death to that enemy's
 * network entity. The ForceDeath prefix finds an owner record for the dying actor and publishes it
 * in the static nativeCorpseScope. The SpawnDebris postfix stores the first spawned object whose
 * prefab matches the owner's corpse prefab. The finalizer binds that object if the death finished
 * without an exception and the object is listed in AllCorpses, then restores the outer scope. An
 * owner is only valid on the same floor and generation and within 45 seconds, and
 * ResetNativeCorpseCapture bumps the generation so that every outstanding owner goes stale.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
		/// <summary>
		/// Native corpse registration happens inside EtG's generic death flow. Bind only corpses
		/// created while this exact host owner for this exact enemy is inside execution.
		/// </summary>
		private void InstallNativeCorpseHooks(Harmony harmony)
		{
			Type plugin = typeof(EtgMultiplayerPlugin);
			harmony.Patch(AccessTools.Method(typeof(SpawnManager), "SpawnDebris", new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }), postfix: new HarmonyMethod(plugin, "NativeCorpseSpawnPostfix"));
			harmony.Patch(AccessTools.Method(typeof(AIActor), "ForceDeath", new Type[] { typeof(Vector2), typeof(bool) }), prefix: new HarmonyMethod(plugin, "NativeCorpseDeathPrefix"), finalizer: new HarmonyMethod(plugin, "NativeCorpseDeathFinalizer"));
			// Both current-owner checks require this flag, so nothing is captured if either Patch
			// call throws before it is set.
			nativeCorpseHooksInstalled = true;
		}

		private void NativeCorpseObservationFailed(Exception error)
		{
			// The counter keeps rising, but only the first 8 failures are logged.
			if (++nativeCorpseCaptureErrors <= 8)
				LogBoth("Native corpse observation failed: " + error);
		}

		private bool NativeCorpseOwnerCurrent(NativeCorpseOwner owner)
		{
			return owner != null && nativeCorpseHooksInstalled && !IsClient && hosting && sessionStarted
				&& owner.floor == hostFloorCounter && owner.generation == nativeCorpseGeneration
				&& BraveTime.ScaledTimeSinceStartup <= owner.expires && CanCreateEnemyDummies();
		}

		private NativeCorpseOwner MakeNativeCorpseOwner(ushort entity, AIActor actor)
		{
			// Companions are excluded, and an actor without a CorpseObject has no prefab that
			// could be matched against a spawn.
			if (!nativeCorpseHooksInstalled || IsClient || !hosting || !sessionStarted || !CanCreateEnemyDummies() || actor == null || actor.CorpseObject == null || actor.CompanionOwner != null || actor.GetComponent<CompanionController>() != null)
				return null;
			return new NativeCorpseOwner { actor = actor, prefab = actor.CorpseObject, entity = entity, floor = hostFloorCounter, generation = nativeCorpseGeneration, expires = BraveTime.ScaledTimeSinceStartup + 45f };
		}

		private void RememberNativeCorpseOwner(ushort entity)
		{
			// Only enemies tracked in enemyStates on the current host floor are remembered.
			if (!enemyStates.TryGetValue(entity, out EnemyState state) || state == null || state.floor != hostFloorCounter)
				return;
			NativeCorpseOwner owner = MakeNativeCorpseOwner(entity, state.actor);
			if (owner == null)
				return;
			PruneNativeCorpseOwners();
			// Stale entries are pruned first so they do not use up the 256-entry cap; an entity
			// already present can still be refreshed when the map is full.
			if (nativeCorpseOwners.Count >= 256 && !nativeCorpseOwners.ContainsKey(entity))
				return;
			nativeCorpseOwners[entity] = owner;
		}

		private void PruneNativeCorpseOwners()
		{
			// Keys are gathered in the scratch list because removing entries while enumerating the
			// dictionary would throw.
			nativeCorpseOwnerScratch.Clear();
			foreach (KeyValuePair<int, NativeCorpseOwner> pair in nativeCorpseOwners)
				if (!NativeCorpseOwnerCurrent(pair.Value) || pair.Value.actor == null)
					nativeCorpseOwnerScratch.Add(pair.Key);
			foreach (int key in nativeCorpseOwnerScratch)
				nativeCorpseOwners.Remove(key);
			nativeCorpseOwnerScratch.Clear();
		}

		private void ResetNativeCorpseCapture()
		{
			// Bumping the generation also invalidates owners still held in an in-flight ForceDeath
			// scope, not only those in the map.
			nativeCorpseGeneration++;
			nativeCorpseOwners.Clear();
			nativeCorpseOwnerScratch.Clear();
		}

		private NativeCorpseOwner FindNativeCorpseOwner(AIActor actor)
		{
			if (actor == null || actor.CompanionOwner != null || actor.GetComponent<CompanionController>() != null)
				return null;
			// An actor still found in the enemy dictionary with an id from 0 to TrapOwnerFamily
			// gets a fresh owner; otherwise the remembered owners are searched, matching by
			// reference.
			if (TryFindEnemyActor(actor, out int dictionaryEntity) && dictionaryEntity >= 0 && dictionaryEntity <= TrapOwnerFamily)
				return MakeNativeCorpseOwner((ushort)dictionaryEntity, actor);
			foreach (NativeCorpseOwner owner in nativeCorpseOwners.Values)
				if (ReferenceEquals(owner.actor, actor) && NativeCorpseOwnerCurrent(owner))
					return owner;
			return null;
		}

		private static void NativeCorpseDeathPrefix(AIActor __instance, out NativeCorpseScope __state)
		{
			// The outer scope is saved so nested ForceDeath calls restore it, and it is cleared so
			// an inner death never reuses the outer owner.
			__state = new NativeCorpseScope { previous = nativeCorpseScope };
			nativeCorpseScope = null;
			EtgMultiplayerPlugin plugin = Instance;
			if (plugin == null)
				return;
			try
			{
				__state.owner = plugin.FindNativeCorpseOwner(__instance);
				if (__state.owner != null)
					nativeCorpseScope = __state;
			}
			catch (Exception error) { plugin.NativeCorpseObservationFailed(error); }
		}

		private static void NativeCorpseSpawnPostfix(GameObject prefab, GameObject __result)
		{
			EtgMultiplayerPlugin plugin = Instance;
			if (plugin == null)
				return;
			try
			{
				NativeCorpseScope scope = nativeCorpseScope;
				// Only the first spawn per scope whose prefab is the same object as the owner's
				// corpse prefab is kept.
				if (scope == null || !plugin.NativeCorpseOwnerCurrent(scope.owner) || __result == null || !ReferenceEquals(prefab, scope.owner.prefab) || scope.spawned != null)
					return;
				scope.spawned = __result;
			}
			catch (Exception error) { plugin.NativeCorpseObservationFailed(error); }
		}

		private static Exception NativeCorpseDeathFinalizer(Exception __exception, NativeCorpseScope __state)
		{
			try
			{
				EtgMultiplayerPlugin plugin = Instance;
				if (plugin != null && __state != null && __exception == null && plugin.NativeCorpseOwnerCurrent(__state.owner) && __state.spawned != null && StaticReferenceManager.AllCorpses.Contains(__state.spawned))
					plugin.BindNativeCorpse(__state.owner, __state.spawned);
			}
			catch (Exception error)
			{
				if (Instance != null)
					Instance.NativeCorpseObservationFailed(error);
			}
			finally
			{
				// The outer scope is restored in finally, so an exception during binding still
				// unwinds the nesting.
				nativeCorpseScope = __state != null ? __state.previous : null;
			}
			// The original exception is returned unchanged, so the game's error flow stays as it
			// was.
			return __exception;
		}

		private void BindNativeCorpse(NativeCorpseOwner owner, GameObject corpse)
		{
			int instance = corpse.GetInstanceID();
			// The first binding wins for both the corpse instance and the entity; later matches
			// are ignored.
			if (corpseEntityByInstance.ContainsKey(instance) || corpseObjectByEntity.ContainsKey(owner.entity))
				return;
			corpseEntityByInstance[instance] = owner.entity;
			corpseBoundObjects[instance] = corpse;
			corpseObjectByEntity[owner.entity] = corpse;
			bool gullBound = RegisterGullOutroSource(owner.entity, corpse);
			nativeCorpseOwners.Remove(owner.entity);
			// The list is walked backwards so RemoveAt keeps indices valid; pending claims for
			// this entity are dropped now that it is bound.
			for (int index = corpseClaims.Count - 1; index >= 0; index--)
				if (corpseClaims[index].entityId == owner.entity)
					corpseClaims.RemoveAt(index);
			corpseClaimsBound++;
			if (++nativeCorpsesCaptured <= 32)
				LogBoth("Native corpse captured enemy=" + owner.entity + " instance=" + instance + " debris=" + (corpse.GetComponent<DebrisObject>() != null) + " gull=" + gullBound);
		}
    }
}
