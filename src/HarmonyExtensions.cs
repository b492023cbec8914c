using System.Reflection;
using HarmonyLib;

namespace EtgMultiplayer {
    /// <summary>
    /// The plug-in's patch calls are written for the Harmony that BepInEx ships: a six-argument Patch whose last
    /// slot (an IL manipulator) they always leave null, and UnpatchSelf. These forward to Lib.Harmony's Patch and
    /// UnpatchAll for the instance's own id.
    /// </summary>
    internal static class HarmonyExtensions {
        internal static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilManipulator) {
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }

        internal static void UnpatchSelf(this Harmony harmony) {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
