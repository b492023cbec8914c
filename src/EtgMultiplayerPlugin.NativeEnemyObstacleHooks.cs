/*
 * Keeps placed blockers inside a NativeEnemyQuarantine hierarchy from configuring themselves, and
 * removes pathfinding obstacles that such blockers have already registered. Both parts read the
 * blockers' occupied cells and each cell's room through the reflected fields
 * quarantineBlockerCells and quarantineCellRoom.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
		private void InstallNativeEnemyObstacleHooks(Harmony harmony)
		{
			// Throws before patching if the reflected fields were not resolved, so installation
			// fails visibly instead of the release step failing later.
			if (quarantineBlockerCells == null || quarantineCellRoom == null)
				throw new MissingFieldException("Native quarantine obstacle fields unavailable");
			// Exclude only the exact quarantine hierarchy so the patch cannot
			// reintroduce its obstacles.
			harmony.Patch(AccessTools.Method(typeof(PlacedBlockerConfigurable), "ConfigureOnPlacement"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NativeQuarantineBlockerPrefix"));
		}

		public static bool NativeQuarantineBlockerPrefix(PlacedBlockerConfigurable __instance)
		{
			if (__instance == null)
				return true;
			// Any ancestor carrying a quarantine component, including the blocker's own object,
			// makes the prefix skip the original ConfigureOnPlacement.
			for (Transform current = __instance.transform; current != null; current = current.parent)
				if (current.GetComponent<NativeEnemyQuarantine>() != null)
					return false;
			return true;
		}

		internal static void ReleaseNativeQuarantineObstacles(NativeEnemyQuarantine quarantine)
		{
			if (quarantine == null)
				return;
			// Inactive children are included; the shared static list is cleared at the end so it
			// does not hold blockers between calls.
			quarantine.GetComponentsInChildren<PlacedBlockerConfigurable>(true, quarantineBlockers);
			for (int i = 0; i < quarantineBlockers.Count; i++)
			{
				PlacedBlockerConfigurable blocker = quarantineBlockers[i];
				if (blocker == null)
					continue;
				List<OccupiedCells> cells = (List<OccupiedCells>)quarantineBlockerCells.GetValue(blocker);
				if (cells == null)
					continue;
				for (int index = 0; index < cells.Count; index++)
				{
					if (cells[index] == null) continue;
					RoomHandler room = (RoomHandler)quarantineCellRoom.GetValue(cells[index]);
					// Deregistration needs the room stored on each cell, so cells without a room
					// are left as they are.
					if (Pathfinder.HasInstance && room != null)
						Pathfinder.Instance.DeregisterObstacle(cells[index], room);
				}
				cells.Clear();
				// The field is nulled after its list is cleared, so a second release finds no
				// cells.
				quarantineBlockerCells.SetValue(blocker, null);
			}
			quarantineBlockers.Clear();
		}
    }
}
