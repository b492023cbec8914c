using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // Causal order of applied goop ops on a cell (hooks installed by InstallGoopCellHooks).
        // A cell that an applied creation op made is remembered in goopCellCreations; an older op
        // applied after it (a late or replayed one) neither adds to nor removes that cell.

        /// <summary>True while an op older than the live creation at this cell is being applied.</summary>
        private static bool GoopCausalOlderOp(EtgMultiplayerPlugin plugin, IntVector2 position)
        {
            return plugin != null && plugin.applyingNetworkGoop && plugin.goopApplyingOpId != 0UL &&
                   plugin.GoopHasNewerCellCreation(position, plugin.goopApplyingOpId) &&
                   plugin.GoopCausalCreationLive(position);
        }

        /// <summary>True while the recorded creation is still the resident native cell; a stale record is dropped.</summary>
        private bool GoopCausalCreationLive(IntVector2 position)
        {
            GoopCellCreation creation;
            if (!goopCellCreations.TryGetValue(position, out creation)) return false;
            DeadlyDeadlyGoopManager.GoopPositionData data;
            if (creation.manager != null && creation.manager.m_goopedCells != null &&
                creation.manager.m_goopedCells.TryGetValue(position, out data) && ReferenceEquals(data, creation.data))
                return true;
            goopCellCreations.Remove(position);
            return false;
        }

        public static bool GoopCausalAddPrefix(IntVector2 __0)
        {
            return !GoopCausalOlderOp(Instance, __0);
        }

        /// <summary>
        /// Puts a call to GoopCausalNoteCreation right after the one m_goopedCells.Add in
        /// AddGoopedPosition, where a new cell is made. Any other shape throws, so the hook
        /// group counts as not installed.
        /// </summary>
        public static IEnumerable<CodeInstruction> GoopCausalAddTranspiler(IEnumerable<CodeInstruction> original)
        {
            var instructions = new List<CodeInstruction>(original);
            FieldInfo cells = AccessTools.Field(typeof(DeadlyDeadlyGoopManager), "m_goopedCells");
            MethodInfo add = cells == null ? null : cells.FieldType.GetMethod("Add");
            int at = add == null ? -1 : instructions.FindIndex(i => i.Calls(add));
            if (at < 0 || instructions.FindLastIndex(i => i.Calls(add)) != at)
                throw new InvalidOperationException("Goop causal add needs exactly one m_goopedCells.Add");
            // Add returns nothing, so the stack after it is the same with or without this call.
            instructions.InsertRange(at + 1, new[] {
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(GoopCausalNoteCreation)))
            });
            return instructions;
        }

        /// <summary>Records the cell just made, when a creation op (kinds 0-3, 11) is being applied.</summary>
        public static void GoopCausalNoteCreation(DeadlyDeadlyGoopManager manager, IntVector2 position)
        {
            var plugin = Instance;
            DeadlyDeadlyGoopManager.GoopPositionData data;
            if (plugin == null || !plugin.applyingNetworkGoop || !plugin.goopApplyingCreation || plugin.goopApplyingOpId == 0UL ||
                manager == null || manager.m_goopedCells == null || !manager.m_goopedCells.TryGetValue(position, out data)) return;
            plugin.goopCellCreations[position] = new GoopCellCreation { manager = manager, data = data, opId = plugin.goopApplyingOpId };
        }

        public static bool GoopCausalRemovePrefix(IntVector2 __0)
        {
            return !GoopCausalOlderOp(Instance, __0);
        }

        /// <summary>Forgets the creation once its cell is gone.</summary>
        public static void GoopCausalRemovePostfix(IntVector2 __0)
        {
            var plugin = Instance;
            if (plugin != null) plugin.GoopCausalCreationLive(__0);
        }

        /// <summary>ClearPerLevelData drops every cell, so every creation goes with it.</summary>
        public static void GoopCausalClearPostfix()
        {
            var plugin = Instance;
            if (plugin != null) plugin.goopCellCreations.Clear();
        }
    }
}
