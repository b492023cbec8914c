/*
 * Installs Harmony patches on the goop manager so that, during a multiplayer session, goop state
 * follows the host. A first-priority prefix skips native goop writes on a client unless
 * applyingNetworkGoop or goopNativeInstalling is set. On the host, cell-level freeze, electrify
 * and ignite changes are passed to GoopRecord or GoopRecordCell for publishing. Actor effects run
 * only on the host, or on a client for its own primary player, and a transpiler stops
 * ProcessGameActor from storing a new cell lifespan anywhere but the host. InstallGoopHooks is the
 * entry point and calls InstallGoopCellHooks last, which installs the client write prefixes before
 * its capture groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        #region medium:Goop synchronization authority
        /// <summary>
        /// Counts publish attempts that GoopPublishAllowed refused in a started session where this
        /// side is not hosting and no network goop is being applied.
        /// </summary>
        private long goopLocalAuthorRejects;
        /// <summary>
        /// While true, client write prefixes let native writes through, actor effects are blocked
        /// and publishing is refused.
        /// </summary>
        private bool applyingNetworkGoop;
        /// <summary>
        /// Above zero, the freeze and electrify cell hooks record nothing, so cells changed inside
        /// a primitive are not recorded a second time.
        /// </summary>
        private int goopPrimitiveDepth;
        private int goopTransformDepth;
        /// <summary>
        /// One-shot flag: GoopIgniteCellPostfix clears it before recording, so each time it is set
        /// at most one IgniteCell call is recorded.
        /// </summary>
        private bool goopIgniteCellPublishable;
        /// <summary>
        /// Incremented by PatchGoopCellHook for each missing target or failed patch, including the
        /// authority prefixes that run before the capture groups.
        /// </summary>
        private long goopCellHookFailures;
        /// <summary>
        /// True when at least one capture group in InstallGoopCellHooks did not fully install.
        /// </summary>
        private bool goopCellCaptureUnsupported;
        /// <summary>
        /// While true, GoopClientWritePrefix lets native writes run on a client, and effect and
        /// player-step gates block actor processing.
        /// </summary>
        private bool goopNativeInstalling;
        private long goopNativeEffectsDuringInstall;
        private long goopNativeIgnitions;
        private long goopNativeIgnitionsDuringInstall;

        /// <summary>
        /// Patches the five add/remove primitives, the timed rect coroutine and six transformation
        /// methods with recording postfixes, then effect, actor, cell and LateUpdate hooks. Each
        /// lookup that returns null is skipped without being counted as a failure.
        /// </summary>
        private void InstallGoopHooks(Harmony harmony)
        {
            // Looked up by name only, with no parameter list, so whichever overload AccessTools
            // resolves is patched.
            var add = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "AddGoopCircle");
            var ring = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "AddGoopRing");
            var line = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "AddGoopLine");
            var rect = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "AddGoopRect");
            var removeCircle = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "RemoveGoopCircle");
            // Patched without incrementing primitive, so the logged "/5" counts only the five
            // direct primitives.
            var timedRect = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "TimedAddGoopRect_CR", new Type[] { typeof(Vector2), typeof(Vector2), typeof(float) });
            int primitive = 0;
            // GetType().GetMethod with the default binding flags finds only public members, so
            // each postfix named here must be public.
            if (add != null) { harmony.Patch(add, postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopCirclePostfix)))); primitive++; }
            if (ring != null) { harmony.Patch(ring, postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopRingPostfix)))); primitive++; }
            if (line != null) { harmony.Patch(line, postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopLinePostfix)))); primitive++; }
            if (rect != null) { harmony.Patch(rect, postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopRectPostfix)))); primitive++; }
            if (removeCircle != null) { harmony.Patch(removeCircle, postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopRemoveCirclePostfix)))); primitive++; }
            if (timedRect != null) { harmony.Patch(timedRect, postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopTimedRectIteratorPostfix)))); }

            string[] circleNames = { "IgniteGoopCircle", "FreezeGoopCircle", "ElectrifyGoopCircle" };
            string[] lineNames = { "IgniteGoopLine", "FreezeGoopLine", "ElectrifyGoopLine" };
            int transformations = 0;
            // Circle transformations must match the exact (Vector2, float) signature and line
            // transformations (Vector2, Vector2, float); any other overload stays unpatched.
            foreach (var name in circleNames)
            {
                var method = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), name, new Type[] { typeof(Vector2), typeof(float) });
                if (method == null) continue;
                harmony.Patch(method, postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopTransformPostfix))));
                transformations++;
            }
            foreach (var name in lineNames)
            {
                var method = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), name, new Type[] { typeof(Vector2), typeof(Vector2), typeof(float) });
                if (method == null) continue;
                harmony.Patch(method, postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopTransformLinePostfix))));
                transformations++;
            }
            LogBoth("Goop sync hooks applied: " + primitive + "/5 primitives, " + transformations + "/6 transformations.");
            // Set once the hooks above are attempted, whether or not all of them were found.
            goopNativeAdapterReady = true;

            // Both effect methods share one prefix that can skip the effect and one postfix that
            // counts calls made during a native install.
            var doGoopEffect = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "DoGoopEffect", null, null);
            if (doGoopEffect != null) harmony.Patch(doGoopEffect,
                prefix: new HarmonyMethod(GetType().GetMethod(nameof(GoopEffectPrefix))),
                postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopEffectPostfix))));
            var doTimelessGoopEffect = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "DoTimelessGoopEffect", null, null);
            if (doTimelessGoopEffect != null) harmony.Patch(doTimelessGoopEffect,
                prefix: new HarmonyMethod(GetType().GetMethod(nameof(GoopEffectPrefix))),
                postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopEffectPostfix))));
            // The prefix can skip ProcessGameActor entirely, and the transpiler gates its single
            // remainingLifespan store for the cases the prefix lets through.
            var processActor = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "ProcessGameActor",
                new Type[] { typeof(GameActor) });
            if (processActor != null) harmony.Patch(processActor,
                prefix: new HarmonyMethod(GetType().GetMethod(nameof(GoopProcessActorPrefix))),
                transpiler: new HarmonyMethod(GetType().GetMethod(nameof(GoopPlayerStepTranspiler))));

            // Only the postfix is added here; GoopIgniteCellPrefix is added by
            // InstallGoopCellHooks through the igniteCell argument, so a null lookup fails that
            // group as well.
            var igniteCell = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "IgniteCell",
                new Type[] { typeof(IntVector2) });
            if (igniteCell != null) harmony.Patch(igniteCell,
                postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopIgniteCellPostfix))));
            var electrify = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "HandleRecursiveElectrification",
                new Type[] { typeof(IntVector2) });
            if (electrify != null) harmony.Patch(electrify,
                postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopRecursiveElectrifyPostfix))));
            var freezeCell = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "FreezeCell",
                new Type[] { typeof(IntVector2) });
            if (freezeCell != null) harmony.Patch(freezeCell,
                prefix: new HarmonyMethod(GetType().GetMethod(nameof(GoopFreezeCellPrefix))),
                postfix: new HarmonyMethod(GetType().GetMethod(nameof(GoopFreezeCellPostfix))));
            var lateUpdate = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "LateUpdate",
                Type.EmptyTypes);
            if (lateUpdate != null) harmony.Patch(lateUpdate,
                prefix: new HarmonyMethod(GetType().GetMethod(nameof(GoopClientLateUpdatePrefix))));

            // Runs last, so the capture hooks and their failure count are logged after every patch
            // above.
            InstallGoopCellHooks(harmony, igniteCell);
        }

        /// <summary>
        /// Installs capture hooks in groups, each counted as installed only when every patch in it
        /// succeeds. There are 16 groups; if any one fails, installed is 15 and
        /// goopCellCaptureUnsupported becomes true.
        /// </summary>
        private void InstallGoopCellHooks(Harmony harmony, MethodInfo igniteCell)
        {
            // Runs first so the client write prefixes are in place before the capture groups.
            InstallGoopAuthorityHooks(harmony);
            var type = typeof(DeadlyDeadlyGoopManager);
            int groups = 0, installed = 0;
            string[] primitives = { "AddGoopCircle", "AddGoopRing", "AddGoopLine",
                "AddGoopRect", "RemoveGoopCircle" };
            foreach (var name in primitives)
            {
                groups++;
                // With a scope type given, the Prefix and Finalizer are resolved on that nested
                // type rather than on the plugin.
                if (PatchGoopCellHook(harmony, AccessTools.Method(type, name), "Prefix", null,
                    typeof(GoopPrimitiveScope), nameof(GoopPrimitiveScope.Finalizer))) installed++;
            }
            var vector = new Type[] { typeof(Vector2), typeof(float) };
            var lineVector = new Type[] { typeof(Vector2), typeof(Vector2), typeof(float) };
            string[] circles = { "IgniteGoopCircle", "FreezeGoopCircle", "ElectrifyGoopCircle" };
            foreach (var name in circles)
            {
                groups++;
                if (PatchGoopCellHook(harmony, AccessTools.Method(type, name, vector),
                    "CirclePrefix", null, typeof(GoopTransformScope),
                    nameof(GoopTransformScope.Finalizer))) installed++;
            }
            string[] lines = { "IgniteGoopLine", "FreezeGoopLine", "ElectrifyGoopLine" };
            foreach (var name in lines)
            {
                groups++;
                if (PatchGoopCellHook(harmony, AccessTools.Method(type, name, lineVector),
                    "LinePrefix", null, typeof(GoopTransformScope),
                    nameof(GoopTransformScope.Finalizer))) installed++;
            }
            var addPoints = AccessTools.Method(type, "AddGoopPoints",
                new Type[] { typeof(List<Vector2>), typeof(float), typeof(Vector2), typeof(float) });
            groups++;
            // No scope is given, so both hook names resolve on the plugin type.
            if (PatchGoopCellHook(harmony, addPoints, "GoopAddPointsPrefix", null, null,
                "GoopAddPointsFinalizer")) installed++;
            var add = AccessTools.Method(type, "AddGoopedPosition",
                new Type[] { typeof(IntVector2), typeof(float), typeof(bool), typeof(int), typeof(int) });
            groups++;
            // AddGoopedPosition takes three separate patches (scope protection, causal prefix with
            // transpiler, and read-retirement transpiler); the group counts only if all three
            // succeed.
            bool protection = PatchGoopCellHook(harmony, add, "Prefix", "Postfix",
                typeof(GoopAddPositionScope), nameof(GoopAddPositionScope.Finalizer));
            bool causal = PatchGoopCellHook(harmony, add, "GoopCausalAddPrefix", null, null, null,
                "GoopCausalAddTranspiler");
            bool readRetirement = PatchGoopCellHook(harmony, add, null, null, null, null,
                "GoopObserveAddTranspiler");
            if (protection && causal && readRetirement) installed++;
            var remove = AccessTools.Method(type, "RemoveGoopedPosition", new Type[] { typeof(IntVector2) });
            groups++;
            // The removal group also covers ClearPerLevelData's postfix, so all three must succeed
            // for it to count.
            bool protectedRemove = PatchGoopCellHook(harmony, remove,
                "GoopRemovePositionPrefix", "GoopRemovePositionPostfix");
            bool causalRemove = PatchGoopCellHook(harmony, remove,
                "GoopCausalRemovePrefix", "GoopCausalRemovePostfix");
            bool causalClear = PatchGoopCellHook(harmony, AccessTools.Method(type, "ClearPerLevelData"),
                null, "GoopCausalClearPostfix");
            if (protectedRemove && causalRemove && causalClear) installed++;
            var forceClear = AccessTools.Method(type, "ForceClearGoopsInCell",
                new Type[] { typeof(IntVector2) });
            groups++;
            if (PatchGoopCellHook(harmony, forceClear, "Prefix", "Postfix",
                typeof(GoopForceClearScope), nameof(GoopForceClearScope.Finalizer))) installed++;

            groups++;
            if (PatchGoopCellHook(harmony, igniteCell, "GoopIgniteCellPrefix", null)) installed++;
            // Any partial group marks capture as unsupported; the log appends " (UNCOVERED)" in
            // that case.
            goopCellCaptureUnsupported = installed != groups;
            LogBoth("Goop cell capture hooks: " + installed + "/" + groups + " group(s) installed, failures=" +
                    goopCellHookFailures + (goopCellCaptureUnsupported ? " (UNCOVERED)" : ""));
        }

        /// <summary>
        /// Adds GoopClientWritePrefix to every listed writer looked up by name, plus
        /// AddGoopedPosition and RemoveGoopedPosition by exact signature. Results are ignored, but
        /// each failure still raises goopCellHookFailures.
        /// </summary>
        private void InstallGoopAuthorityHooks(Harmony harmony)
        {
            var type = typeof(DeadlyDeadlyGoopManager);
            string[] writers = {
                "AddGoopCircle", "AddGoopRing", "AddGoopLine", "AddGoopRect", "RemoveGoopCircle",
                "IgniteGoopCircle", "FreezeGoopCircle", "ElectrifyGoopCircle",
                "IgniteGoopLine", "FreezeGoopLine", "ElectrifyGoopLine", "AddGoopPoints",
                "DelayedClearGoopsInRadius", "ForceClearGoopsInCell", "IgniteCell", "FreezeCell",
                "ProcessProjectile"
            };
            foreach (var name in writers)
                PatchGoopCellHook(harmony, AccessTools.Method(type, name), "GoopClientWritePrefix", null);
            PatchGoopCellHook(harmony, AccessTools.Method(type, "AddGoopedPosition",
                new Type[] { typeof(IntVector2), typeof(float), typeof(bool), typeof(int), typeof(int) }),
                "GoopClientWritePrefix", null);
            PatchGoopCellHook(harmony, AccessTools.Method(type, "RemoveGoopedPosition",
                new Type[] { typeof(IntVector2) }), "GoopClientWritePrefix", null);
        }

        /// <summary>
        /// Returning false skips the native writer. That happens only on a client with a started
        /// session that is neither applying network goop nor installing native state; with no
        /// Instance, outside a session, or when hosting, the writer runs.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        public static bool GoopClientWritePrefix()
        {
            var plugin = Instance;
            return plugin == null || !plugin.IsClient || !plugin.sessionStarted ||
                   plugin.applyingNetworkGoop || plugin.goopNativeInstalling;
        }

        /// <summary>
        /// Resolves each non-null hook name as a static method, public or not, on scope if given,
        /// otherwise on the plugin type; transpilers always resolve on the plugin type. Applies
        /// them in one Patch call and returns false after counting and logging a missing target or
        /// any exception thrown while patching.
        /// </summary>
        private bool PatchGoopCellHook(Harmony harmony, MethodBase target, string prefixName,
            string postfixName, Type scope = null, string finalizerName = null,
            string transpilerName = null)
        {
            if (target == null) {
                goopCellHookFailures++;
                // Names the first non-null of prefix, postfix and transpiler, prefixed with the
                // scope type's name when one is given.
                LogBoth("Goop cell hook: native entry missing (" +
                        (scope == null ? "" : scope.Name + ".") + (prefixName ?? postfixName ?? transpilerName) + ")");
                return false;
            }
            try {
                const BindingFlags local = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
                var prefix = prefixName == null ? null :
                    new HarmonyMethod((scope ?? GetType()).GetMethod(prefixName, local));
                var postfix = postfixName == null ? null :
                    new HarmonyMethod((scope ?? GetType()).GetMethod(postfixName, local));
                var finalizer = finalizerName == null ? null :
                    new HarmonyMethod((scope ?? GetType()).GetMethod(finalizerName, local));
                var transpiler = transpilerName == null ? null :
                    new HarmonyMethod(GetType().GetMethod(transpilerName, local));
                // A transpiler that throws, such as GoopPlayerStepTranspiler on an unrecognized
                // method body, surfaces here and is caught below.
                harmony.Patch(target, prefix, postfix, transpiler, finalizer: finalizer);
                return true;
            } catch (Exception ex) {
                goopCellHookFailures++;
                LogBoth("Goop cell hook failed: " + target.Name + " " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Outside a session everything is allowed; during a native install or a network apply
        /// nothing is; the host allows any actor. A client allows only its own primary player, and
        /// only while mySlot is 1 to 3, the game manager exists, and the game is neither in the
        /// foyer nor loading a level. For example, a client in slot 2 in a dungeon allows its
        /// primary player but skips an enemy.
        /// </summary>
        private static bool GoopEffectAllowed(EtgMultiplayerPlugin plugin, GameActor actor)
        {
            if (plugin == null || !plugin.sessionStarted) return true;
            if (plugin.goopNativeInstalling || plugin.applyingNetworkGoop) return false;
            if (plugin.hosting) return true;
            var gm = GameManager.Instance;
            return actor is PlayerController && plugin.mySlot >= 1 && plugin.mySlot <= 3 &&
                   gm != null && !gm.IsFoyer && !gm.IsLoadingLevel &&
                   gm.PrimaryPlayer == actor;
        }

        public static bool GoopEffectPrefix(GameActor actor)
        {
            return GoopEffectAllowed(Instance, actor);
        }

        /// <summary>
        /// Setting __result to false gives callers a false return when the original is skipped.
        /// </summary>
        public static bool GoopProcessActorPrefix(GameActor actor, ref bool __result)
        {
            if (GoopEffectAllowed(Instance, actor)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Inside a session, only the host lets the lifespan store through, and only while not
        /// installing and not applying network goop.
        /// </summary>
        public static bool GoopPlayerStepAllowed()
        {
            var plugin = Instance;
            return plugin == null || !plugin.sessionStarted || (plugin.hosting &&
                                     !plugin.goopNativeInstalling && !plugin.applyingNetworkGoop);
        }

        /// <summary>
        /// Rewrites ProcessGameActor so its one stfld to GoopPositionData.remainingLifespan runs
        /// only when GoopPlayerStepAllowed returns true. Throwing on any unexpected shape makes the
        /// patch fail rather than apply a wrong rewrite.
        /// </summary>
        public static IEnumerable<CodeInstruction> GoopPlayerStepTranspiler(
            IEnumerable<CodeInstruction> original, MethodBase __originalMethod, ILGenerator generator)
        {
            var target = AccessTools.Method(typeof(DeadlyDeadlyGoopManager), "ProcessGameActor",
                new Type[] { typeof(GameActor) });
            var nested = typeof(DeadlyDeadlyGoopManager).GetNestedType("GoopPositionData",
                BindingFlags.NonPublic);
            var lifespan = nested == null ? null :
                AccessTools.Field(nested, "remainingLifespan");
            // Checks that the transpiler is applied to ProcessGameActor and that remainingLifespan
            // is an instance float field before touching any IL.
            if (!object.Equals(__originalMethod, target) || lifespan == null ||
                lifespan.IsStatic || lifespan.FieldType != typeof(float)) {
                throw new InvalidOperationException("Unrecognized goop player-step lifetime contract");
            }
            var instructions = new List<CodeInstruction>();
            int lifetimeStores = 0;
            foreach (var instruction in original) {
                // The rewrite adds plain branches, so methods with exception blocks are refused.
                if (instruction.blocks.Count != 0) {
                    throw new InvalidOperationException("Unexpected goop player-step exception region");
                }
                // Each instruction is copied, so label changes below affect only the emitted list.
                instructions.Add(new CodeInstruction(instruction));
                if (instruction.opcode == OpCodes.Stfld && object.Equals(instruction.operand, lifespan)) {
                    lifetimeStores++;
                }
            }
            // Zero or several stores would leave the gate either absent or partial, so exactly one
            // is required.
            if (lifetimeStores != 1) {
                throw new InvalidOperationException("Goop player-step requires exactly one lifetime store");
            }
            for (int index = 0; index < instructions.Count; index++) {
                var instruction = instructions[index];
                if (instruction.opcode != OpCodes.Stfld ||
                    !object.Equals(instruction.operand, lifespan)) continue;
                var local = generator.DefineLabel();
                var afterLocal = generator.DefineLabel();
                var gate = new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(GoopPlayerStepAllowed)));
                // Labels move from the store to the gate, so any jump that targeted the store now
                // runs the gate first.
                gate.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                instruction.labels.Add(local);
                var afterLabel = new CodeInstruction(OpCodes.Nop);
                afterLabel.labels.Add(afterLocal);
                // The result is gate, brtrue to the store, pop, pop, br past the store, the store,
                // then a nop. When the gate is false, the two pops drop the float value and the
                // target object that stfld would have consumed, keeping the stack balanced.
                instructions.InsertRange(index, new[] {
                    gate,
                    new CodeInstruction(OpCodes.Brtrue, local),
                    // Discard the pending store's value and target object.
                    new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Pop),
                    new CodeInstruction(OpCodes.Br, afterLocal)
                });
                // After the five inserts the store sits at index + 5, so index + 6 places the
                // labelled nop directly after it.
                instructions.Insert(index + 6, afterLabel);
                break;
            }
            return instructions;
        }

        /// <summary>
        /// Counts every native ignition, even outside a session, and separately those made during a
        /// native install. It records the ignited cell only when the one-shot flag is set.
        /// </summary>
        public static void GoopIgniteCellPostfix(DeadlyDeadlyGoopManager __instance, IntVector2 __0)
        {
            var plugin = Instance;
            if (plugin == null) return;
            plugin.goopNativeIgnitions++;
            if (plugin.goopNativeInstalling) plugin.goopNativeIgnitionsDuringInstall++;
            if (!plugin.goopIgniteCellPublishable) return;
            plugin.goopIgniteCellPublishable = false;
            GoopRecordCell(plugin, __instance, 13, __0.x, __0.y, 0f);
        }

        /// <summary>
        /// Records an electrify for a cell only on the publishing host, outside primitive and
        /// transform scopes, and only when the goop can be electrified and the cell exists, is not
        /// frozen and has not reached its fade period.
        /// </summary>
        public static void GoopRecursiveElectrifyPostfix(DeadlyDeadlyGoopManager __instance, IntVector2 __0)
        {
            var plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance)) return;
            if (plugin.goopPrimitiveDepth > 0  ||  plugin.goopTransformDepth > 0)
                return;
            if (__instance.goopDefinition == null || !__instance.goopDefinition.CanBeElectrified) return;
            DeadlyDeadlyGoopManager.GoopPositionData position;
            if (__instance.m_goopedCells == null || !__instance.m_goopedCells.TryGetValue(__0, out position))
                return;
            if (position == null || position.IsFrozen || position.remainingLifespan < __instance.goopDefinition.fadePeriod)
                return;
            // Converts the cell index to its world-space centre; cell (3, 4) becomes (3.5, 4.5)
            // multiplied by GOOP_GRID_SIZE.
            var world = new Vector2((__0.x + 0.5f) * DeadlyDeadlyGoopManager.GOOP_GRID_SIZE,
                (__0.y + 0.5f) * DeadlyDeadlyGoopManager.GOOP_GRID_SIZE);
            GoopRecord(plugin, __instance, 7, world.x, world.y,
                0.5f, 0f, 0f, -1, false);
        }

        /// <summary>
        /// On a client in a session, and not while a network apply or native install is running,
        /// raises every live cell whose lifespan is below the fade threshold up to fadePeriod +
        /// DeltaTime + 0.05. For example, with a fadePeriod of 1 and a DeltaTime of 0.016, a cell
        /// at 0.5 becomes 1.066, while a cell at 0 stays expired.
        /// </summary>
        public static void GoopClientLateUpdatePrefix(DeadlyDeadlyGoopManager __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || plugin.applyingNetworkGoop ||
                plugin.goopNativeInstalling || __instance == null || __instance.goopDefinition == null ||
                __instance.m_goopedCells == null || __instance.m_goopedCells.Count == 0) return;
            float limit = __instance.goopDefinition.fadePeriod + BraveTime.DeltaTime + 0.05f;
            foreach (var data in __instance.m_goopedCells.Values)
                if (data != null && data.remainingLifespan > 0f && data.remainingLifespan < limit)
                    data.remainingLifespan = limit;
        }

        /// <summary>
        /// Notes in __state whether the cell existed and was unfrozen before FreezeCell ran, so the
        /// postfix records only a real transition to frozen.
        /// </summary>
        public static void GoopFreezeCellPrefix(DeadlyDeadlyGoopManager __instance,
            IntVector2 __0, out bool __state)
        {
            __state = false;
            var plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance)) return;
            if (plugin.goopPrimitiveDepth > 0  ||  plugin.goopTransformDepth > 0)
                return;
            if (__instance.goopDefinition == null || !__instance.goopDefinition.CanBeFrozen) return;
            DeadlyDeadlyGoopManager.GoopPositionData position;
            if (__instance.m_goopedCells != null && __instance.m_goopedCells.TryGetValue(__0, out position)
                && position != null && !position.IsFrozen)
                __state = true;
        }

        /// <summary>
        /// Repeats the publish, scope and CanBeFrozen checks after the native call, then records a
        /// freeze centred on the cell with a radius of 0.9 grid cells.
        /// </summary>
        public static void GoopFreezeCellPostfix(DeadlyDeadlyGoopManager __instance,
            IntVector2 __0, bool __state)
        {
            if (!__state) return;
            var plugin = Instance;
            if (!GoopPublishAllowed(plugin, __instance)) return;
            if (plugin.goopPrimitiveDepth > 0  ||  plugin.goopTransformDepth > 0)
                return;
            if (__instance.goopDefinition == null || !__instance.goopDefinition.CanBeFrozen) return;
            var world = new Vector2((__0.x + 0.5f) * DeadlyDeadlyGoopManager.GOOP_GRID_SIZE,
                (__0.y + 0.5f) * DeadlyDeadlyGoopManager.GOOP_GRID_SIZE);
            GoopRecord(plugin, __instance, 6, world.x, world.y,
                DeadlyDeadlyGoopManager.GOOP_GRID_SIZE * 0.9f, 0f, 0f, -1, false);
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original, so this counts effect
        /// calls made during a native install; in a started session the prefix has already skipped
        /// them.
        /// </summary>
        public static void GoopEffectPostfix()
        {
            var plugin = Instance;
            if (plugin == null || !plugin.goopNativeInstalling) return;
            plugin.goopNativeEffectsDuringInstall++;
        }

        /// <summary>
        /// Publishing requires a started session, hosting, no network apply in progress, and a
        /// manager with a goop definition. Any failed check returns false, and a client-side
        /// refusal outside a network apply also raises goopLocalAuthorRejects.
        /// </summary>
        private static bool GoopPublishAllowed(
            EtgMultiplayerPlugin plugin, DeadlyDeadlyGoopManager manager)
        {
            if (plugin == null || !plugin.sessionStarted || !plugin.hosting || plugin.applyingNetworkGoop ||
                manager == null || manager.goopDefinition == null)
            {
                if (plugin != null && plugin.sessionStarted && !plugin.hosting && !plugin.applyingNetworkGoop)
                    plugin.goopLocalAuthorRejects++;
                return false;
            }
            return true;
        }
        #endregion
    }
}
