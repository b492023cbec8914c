/*
 * Tracks and gates projectile reflection in a networked session by wrapping the game's reflecting
 * methods with Harmony. A transpiler inserts a call to ProjectileReflectionTailAllowed into
 * PassiveReflectItem.ReflectBulletsInRange and Gun.HandleHeroSwordSlash, so the instructions after
 * each reflection can be skipped call by call. Prefix and finalizers, installed by
 * PatchProjectileReflectionCaller, open a NativeReflectionCallerScope for each call and stack it
 * on nativeReflectionCaller through its parent link. When a scope closes, its unfinished
 * reflection calls go to a still-valid outer scope or are finished there. On a client, calls are
 * recorded as NativeReflectionDeferredCall entries that can be deferred and later replayed, with
 * the replay matched back by method, instance and arguments. Separate helpers scan a player's
 * items and guns to decide whether reflection lease prefetching is wanted.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Timers;
using HutongGames.PlayMaker.Actions;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Synergy ids used by PlayerCanReflectProjectiles. The first one alone makes a player
        /// count as able to reflect. The other two count only together with a shield or
        /// knife-shield active item.
        /// </summary>
        private const CustomSynergyType AnyReflectSynergy = (CustomSynergyType)383;
        private const CustomSynergyType ShieldReflectSynergy = (CustomSynergyType)18;
        private const CustomSynergyType KnifeShieldReflectSynergy = (CustomSynergyType)203;
        /// <summary>
        /// Innermost open caller scope, with older scopes reachable through its parent chain. The
        /// prefix pushes scopes and CompleteNativeReflectionCaller pops them. A scope only counts
        /// while NativeReflectionCallerCurrent accepts it.
        /// </summary>
        private NativeReflectionCallerScope nativeReflectionCaller;
        /// <summary>
        /// Deferred client call now being replayed. The prefix binds the first matching invocation
        /// to it once, and ClientReflectionGuardFrame lets its animator through.
        /// </summary>
        private NativeReflectionDeferredCall clientReflectionReplaying;
        /// <summary>
        /// One-shot flag read by ProjectileReflectionTailAllowed when no caller scope is open. When
        /// set, it skips one tail and is then cleared.
        /// </summary>
        private bool clientReflectionTailSkipped;
        /// <summary>
        /// Written by UpdateProjectileReflectionLeasePrefetch and left unchanged whenever that
        /// method returns early.
        /// </summary>
        private bool reflectionLeasePrefetch;
        /// <summary>
        /// Identity token copied into each scope. A scope whose token no longer matches this field
        /// by reference stops counting as current, so replacing the object invalidates every open
        /// scope at once.
        /// </summary>
        private object projectileReflectionLifetime;

        /// <summary>
        /// Finds the single ReflectBullet call site and the first marker call after it, and takes
        /// the instruction after the marker as the tail start. It then inserts "call
        /// ProjectileReflectionTailAllowed; brfalse tailStart", so a false result jumps over
        /// everything between the insertion point and the tail start. Other methods pass through
        /// unchanged. A supported method whose shape no longer matches throws instead of being
        /// patched silently.
        /// </summary>
        private static IEnumerable<CodeInstruction> ProjectileReflectionTailTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // With no original method there is nothing to match, so the IL is returned as is.
            if (__originalMethod == null)
            {
                return code;
            }
            string markerName;
            Type markerOwner;
            bool countReflectedResult;
            // ReflectBulletsInRange returns a count, so its counter and return paths are checked
            // too. The slash handler has no result to verify.
            if (__originalMethod.DeclaringType == typeof(PassiveReflectItem) && __originalMethod.Name == "ReflectBulletsInRange")
            {
                markerName = "CustomPostProcessProjectile";
                markerOwner = typeof(PlayerController);
                countReflectedResult = true;
            }
            else if (__originalMethod.DeclaringType == typeof(Gun) && __originalMethod.Name == "HandleHeroSwordSlash")
            {
                markerName = "set_LastReflectedSlashId";
                markerOwner = typeof(Projectile);
                countReflectedResult = false;
            }
            else
            {
                return code;
            }

            // Resolved up front so that a missing predicate leaves the IL unchanged instead of
            // inserting a call to nothing.
            MethodInfo tailAllowed = AccessTools.DeclaredMethod(typeof(EtgMultiplayerPlugin), nameof(ProjectileReflectionTailAllowed));
            if (tailAllowed == null)
            {
                return code;
            }
            int reflectCall = -1;
            int reflectSites = 0;
            int tailStart = -1;
            bool foundMarker = false;
            // Single pass that counts every ReflectBullet call, remembers the first one, and stops
            // at the first marker call after it. Marker calls before the ReflectBullet call are
            // ignored.
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];
                if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt)
                {
                    continue;
                }
                if (!(instruction.operand is MethodInfo call))
                {
                    continue;
                }
                if (call.Name == "ReflectBullet" && call.DeclaringType == typeof(PassiveReflectItem))
                {
                    reflectSites++;
                    if (reflectCall < 0)
                    {
                        reflectCall = i;
                    }
                }
                else if (reflectCall >= 0 && call.Name == markerName && call.DeclaringType == markerOwner)
                {
                    foundMarker = true;
                    // The marker call itself falls inside the range that can be skipped. Example:
                    // ReflectBullet at index 40 and the marker at 57 give tailStart 58.
                    tailStart = i + 1;
                    break;
                }
            }
            // A second call site would make the single insertion ambiguous, so exactly one is
            // required.
            if (reflectSites != 1 || reflectCall < 0)
            {
                throw new InvalidOperationException(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name + " no longer holds exactly one ReflectBullet call site.");
            }
            // The marker must follow the ReflectBullet call and an instruction must exist after
            // it, or the inserted branch would have nowhere to land.
            if (!foundMarker || tailStart < 0 || tailStart >= code.Count)
            {
                throw new InvalidOperationException(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name + " no longer holds its " + markerName + " tail.");
            }
            if (countReflectedResult)
            {
                // All three expected calls must appear between ReflectBullet and the tail start,
                // in any order, or patching is refused.
                bool post = false;
                bool remove = false;
                bool marker = false;
                for (int i = reflectCall + 1; i < tailStart; i++)
                {
                    if (!(code[i].operand is MethodInfo call))
                    {
                        continue;
                    }
                    if (call.Name == "get_PoolManager")
                    {
                        post = true;
                    }
                    else if (call.Name == "Remove")
                    {
                        remove = true;
                    }
                    else if (call.Name == "CustomPostProcessProjectile")
                    {
                        marker = true;
                    }
                }
                if (!post || !remove || !marker)
                {
                    throw new InvalidOperationException("PassiveReflectItem.ReflectBulletsInRange no longer holds the shipped reflection tail.");
                }
            }
            else
            {
                // The flag follows whichever of the two names was seen last in the range. The
                // check passes only when the slash-id setter comes after any later ReflectBullet
                // call.
                bool noPost = false;
                for (int i = reflectCall + 1; i < tailStart; i++)
                {
                    if (!(code[i].operand is MethodInfo call))
                    {
                        continue;
                    }
                    if (call.Name == "ReflectBullet")
                    {
                        noPost = false;
                    }
                    else if (call.Name == "set_LastReflectedSlashId")
                    {
                        noPost = true;
                    }
                }
                if (!noPost)
                {
                    throw new InvalidOperationException("Gun.HandleHeroSwordSlash no longer holds the shipped LastReflectedSlashId tail.");
                }
            }

            // By default the guard goes straight after the ReflectBullet call. The counted method
            // moves it past the counter increment.
            int predicateInsertion = reflectCall + 1;
            if (countReflectedResult)
            {
                bool foundCheckedCounter = false;
                // Looks for the sequence "local0 = local0 + 1" and inserts the guard after it, so
                // a reflected bullet is still counted when the tail is skipped. The i + 3 bound
                // keeps the four-instruction window inside the range.
                for (int i = reflectCall + 1; i + 3 < tailStart; i++)
                {
                    if (code[i].opcode != OpCodes.Ldloc_0 ||
                        code[i + 1].opcode != OpCodes.Ldc_I4_1 ||
                        code[i + 2].opcode != OpCodes.Add ||
                        code[i + 3].opcode != OpCodes.Stloc_0)
                    {
                        continue;
                    }
                    predicateInsertion = i + 4;
                    foundCheckedCounter = true;
                    break;
                }
                // Every ret must be proven to return local 0, either directly or through one copy
                // into a short-form local. This ensures the count kept by the increment above is
                // what the method returns.
                int resultReturns = 0;
                int explicitResultReturns = 0;
                for (int i = 1; i < code.Count; i++)
                {
                    if (code[i].opcode != OpCodes.Ret)
                    {
                        continue;
                    }
                    resultReturns++;
                    // The simplest proof: local 0 is loaded right before the ret.
                    if (code[i - 1].opcode == OpCodes.Ldloc_0)
                    {
                        explicitResultReturns++;
                        continue;
                    }
                    // Otherwise only the pattern "ldloc.0; stloc.s X; ...; ldloc.s X; ret" is
                    // accepted. Any other return stays unproven and makes the final check throw.
                    if (code[i - 1].opcode != OpCodes.Ldloc_S ||
                        !(code[i - 1].operand is LocalBuilder resultLocal))
                    {
                        continue;
                    }
                    // Walks back to the nearest store into X. Meeting a store into local 0 first
                    // ends the search, because the copy would then no longer be known to hold the
                    // final counter.
                    for (int j = i - 2; j >= 1; j--)
                    {
                        if (code[j].opcode != OpCodes.Stloc_S ||
                            !ReferenceEquals(code[j].operand as LocalBuilder, resultLocal))
                        {
                            if (code[j].opcode == OpCodes.Stloc_0)
                            {
                                break;
                            }
                            continue;
                        }
                        if (code[j - 1].opcode != OpCodes.Ldloc_0)
                        {
                            break;
                        }

                        // Maps each label to the index of the instruction carrying it, so branch
                        // targets can be compared with positions.
                        Dictionary<Label, int> labelIndex =
                            new Dictionary<Label, int>();
                        for (int k = 0; k < code.Count; k++)
                        {
                            foreach (Label label in code[k].labels)
                            {
                                labelIndex[label] = k;
                            }
                        }
                        // Between the store and the load, only nops and unconditional branches
                        // landing on that load are allowed. Anything else on the path could change
                        // X.
                        bool provenCounterLoad = true;
                        for (int k = j + 1; k < i - 1 && provenCounterLoad; k++)
                        {
                            if (code[k].opcode == OpCodes.Nop)
                            {
                                continue;
                            }
                            if (code[k].opcode == OpCodes.Br ||
                                code[k].opcode == OpCodes.Br_S)
                            {
                                Label bounded = (Label)code[k].operand;
                                if (!labelIndex.TryGetValue(bounded, out int target) ||
                                    target != i - 1)
                                {
                                    provenCounterLoad = false;
                                }
                            }
                            else
                            {
                                provenCounterLoad = false;
                            }
                        }
                        // If the ldloc.0 cannot be reached by falling through, because it follows
                        // a branch or ret, it must carry at least one label. Otherwise the proof
                        // is dropped.
                        if (provenCounterLoad && j >= 2 &&
                            (code[j - 2].opcode == OpCodes.Br ||
                             code[j - 2].opcode == OpCodes.Br_S ||
                             code[j - 2].opcode == OpCodes.Ret))
                        {
                            bool reachedByUnconditionalBr = false;
                            for (int k = 0; k < code.Count &&
                                !reachedByUnconditionalBr; k++)
                            {
                                foreach (Label label in code[k].labels)
                                {
                                    if (labelIndex.TryGetValue(label, out int target) &&
                                        target == j - 1)
                                    {
                                        reachedByUnconditionalBr = true;
                                        break;
                                    }
                                }
                            }
                            if (!reachedByUnconditionalBr)
                            {
                                provenCounterLoad = false;
                            }
                        }
                        // Drops the proof if any conditional branch targets the load before the
                        // ret or the ldloc.0 before the store. A conditional jump into either
                        // point is not covered by the straight-line check above.
                        for (int k = 0; k < code.Count && provenCounterLoad; k++)
                        {
                            OpCode branchOpCode = code[k].opcode;
                            bool branch =
                                branchOpCode == OpCodes.Brtrue ||
                                branchOpCode == OpCodes.Brtrue_S ||
                                branchOpCode == OpCodes.Brfalse ||
                                branchOpCode == OpCodes.Brfalse_S ||
                                branchOpCode == OpCodes.Beq ||
                                branchOpCode == OpCodes.Beq_S ||
                                branchOpCode == OpCodes.Bne_Un ||
                                branchOpCode == OpCodes.Bne_Un_S ||
                                branchOpCode == OpCodes.Bge ||
                                branchOpCode == OpCodes.Bge_S ||
                                branchOpCode == OpCodes.Bgt ||
                                branchOpCode == OpCodes.Bgt_S ||
                                branchOpCode == OpCodes.Ble ||
                                branchOpCode == OpCodes.Ble_S ||
                                branchOpCode == OpCodes.Blt ||
                                branchOpCode == OpCodes.Blt_S;
                            if (!branch)
                            {
                                continue;
                            }
                            Label target = (Label)code[k].operand;
                            if (labelIndex.TryGetValue(target, out int
                                    targetIndex) &&
                                (targetIndex == i - 1 || targetIndex == j - 1))
                            {
                                provenCounterLoad = false;
                            }
                        }
                        if (provenCounterLoad)
                        {
                            explicitResultReturns++;
                        }
                        // Only the nearest matching store is examined for each ret.
                        break;
                    }
                }
                // Throws when no increment was found, when the method has no ret, or when any ret
                // stayed unproven.
                if (!foundCheckedCounter || resultReturns == 0 ||
                    explicitResultReturns != resultReturns)
                {
                    throw new InvalidOperationException(
                        "PassiveReflectItem.ReflectBulletsInRange no longer counts what it reflected into the local it returns.");
                }
            }

            // Captured before the inserts shift the indexes. The label is attached to the
            // instruction object itself, so the jump still lands on the tail start afterwards.
            CodeInstruction loaded = code[tailStart];
            if (generator == null)
            {
                throw new InvalidOperationException("The tail adaptation needs the method's own ILGenerator to place its branch target.");
            }
            Label run = generator.DefineLabel();
            loaded.labels.Add(run);
            // The call pushes the predicate result. Brfalse pops it and, on false, jumps to the
            // tail start, skipping the instructions in between. On true, execution falls through
            // into them.
            code.Insert(predicateInsertion, new CodeInstruction(OpCodes.Call, tailAllowed));
            code.Insert(predicateInsertion + 1, new CodeInstruction(OpCodes.Brfalse, run));
            return code;
        }

        /// <summary>
        /// Decides whether a guarded tail runs. With no plugin it always runs. With a caller scope
        /// open, the tail runs only if the scope is still current and its pending tailInvocation
        /// belongs to it and finished its body. With no scope, the one-shot
        /// clientReflectionTailSkipped flag decides.
        /// </summary>
        public static bool ProjectileReflectionTailAllowed()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return true;
            }
            NativeReflectionCallerScope scope = plugin.nativeReflectionCaller;
            if (scope != null)
            {
                NativeReflectionInvocation invocation = scope.tailInvocation;
                // Cleared before the checks, so one invocation authorizes at most one tail even
                // when the result is false.
                scope.tailInvocation = null;
                return plugin.NativeReflectionCallerCurrent(scope) &&
                    invocation != null && ReferenceEquals(invocation.caller, scope) &&
                    invocation.bodyCompleted;
            }
            // Without a scope the tail runs unless a one-shot skip was requested, and the request
            // is consumed here.
            if (!plugin.clientReflectionTailSkipped)
            {
                return true;
            }
            plugin.clientReflectionTailSkipped = false;
            return false;
        }

        /// <summary>
        /// Returns true for the animator of an authorized replay that is bound to the current
        /// caller scope and has its instance, owner and projectile. Any other animator falls back
        /// to its own parameterless QueryInvulnerabilityFrame, looked up by reflection on each
        /// call. A null animator, a missing method or a non-bool result gives false.
        /// </summary>
        private static bool ClientReflectionGuardFrame(object animator)
        {
            EtgMultiplayerPlugin plugin = Instance;
            NativeReflectionDeferredCall replaying =
                plugin == null ? null : plugin.clientReflectionReplaying;
            if (replaying != null && replaying.authorized &&
                ReferenceEquals(plugin.nativeReflectionCaller, replaying.scope) &&
                ReferenceEquals(replaying.animator, animator) &&
                replaying.instance != null && replaying.owner != null &&
                replaying.projectile != null)
            {
                return true;
            }
            if (animator == null)
            {
                return false;
            }
            MethodInfo queryInvulnerability = animator.GetType().GetMethod(
                "QueryInvulnerabilityFrame",
                BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (queryInvulnerability == null)
            {
                return false;
            }
            // The result comes back boxed, so only a boxed true counts.
            object result = queryInvulnerability.Invoke(animator, null);
            return result is bool && (bool)result;
        }

        /// <summary>
        /// Patches one declared method matched by its exact parameter list, and throws
        /// MissingMethodException if it is absent. The prefix and the observing finalizer go in one
        /// Patch call, the completing finalizer in a second one. The observer's higher priority
        /// makes Harmony order it ahead of the completing finalizer, so abort handling and failure
        /// marking happen before the scope is completed.
        /// </summary>
        private static void PatchProjectileReflectionCaller(
            Harmony harmony, Type type, string name, Type[] parameters)
        {
            MethodInfo target =
                AccessTools.DeclaredMethod(type, name, parameters, null);
            if (target == null)
            {
                throw new MissingMethodException(type.FullName, name);
            }
            harmony.Patch(
                target,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ProjectileReflectionCallerPrefix)))
                {
                    // Priority 0 is Harmony's lowest, so this prefix runs after other prefixes.
                    // Its __runOriginal then reflects whether one of them already cancelled the
                    // call.
                    priority = 0
                },
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ProjectileReflectionCallerObserveFinalizer)))
                {
                    priority = 800
                });
            harmony.Patch(
                target,
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ProjectileReflectionCallerFinalizer)))
                {
                    priority = 0
                });
        }

        /// <summary>
        /// Compares two methods by shape rather than identity. Declaring type, name, static-ness,
        /// open-generic state, kind (MethodInfo or not), return type, generic arguments and
        /// parameter types must all match. Either side being null gives false.
        /// </summary>
        private static bool SameReflectionMethod(
            MethodBase left, MethodBase right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left.DeclaringType != right.DeclaringType ||
                left.Name != right.Name ||
                left.IsStatic != right.IsStatic ||
                left.ContainsGenericParameters != right.ContainsGenericParameters)
            {
                return false;
            }
            MethodInfo leftMethod = left as MethodInfo;
            MethodInfo rightMethod = right as MethodInfo;
            if ((leftMethod == null) != (rightMethod == null))
            {
                return false;
            }
            if (leftMethod != null && leftMethod.ReturnType != rightMethod.ReturnType)
            {
                return false;
            }
            if (leftMethod != null)
            {
                if (leftMethod.IsGenericMethod != rightMethod.IsGenericMethod)
                {
                    return false;
                }
                if (leftMethod.IsGenericMethod)
                {
                    Type[] leftTypeArguments = leftMethod.GetGenericArguments();
                    Type[] rightTypeArguments = rightMethod.GetGenericArguments();
                    if (leftTypeArguments.Length != rightTypeArguments.Length)
                    {
                        return false;
                    }
                    for (int i = 0; i < leftTypeArguments.Length; i++)
                    {
                        if (leftTypeArguments[i] != rightTypeArguments[i])
                        {
                            return false;
                        }
                    }
                }
            }
            ParameterInfo[] leftParameters = left.GetParameters();
            ParameterInfo[] rightParameters = right.GetParameters();
            if (leftParameters.Length != rightParameters.Length)
            {
                return false;
            }
            for (int i = 0; i < leftParameters.Length; i++)
            {
                if (leftParameters[i].ParameterType != rightParameters[i].ParameterType)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares two argument arrays against the declared parameter types, with by-ref
        /// parameters compared by their element type. Nullable slots need both null, or both boxed
        /// as the exact underlying type and equal. Other value types need both non-null, of the
        /// exact type and equal. Everything else must be the same reference. Example: for an int
        /// parameter, boxed 3 matches boxed 3, but a boxed 3L fails the exact-type check.
        /// </summary>
        private static bool SameReflectionArguments(
            MethodBase method, object[] left, object[] right)
        {
            if (method == null || left == null || right == null ||
                left.Length != right.Length)
            {
                return false;
            }
            ParameterInfo[] parameters = method.GetParameters();
            // Both arrays must also match the declared parameter count, so the per-index lookup
            // below stays in range.
            if (parameters.Length != left.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (type != null && type.IsByRef)
                {
                    type = type.GetElementType();
                }
                if (type == null)
                {
                    return false;
                }
                Type nullable = Nullable.GetUnderlyingType(type);
                if (nullable != null)
                {
                    object leftValue = left[i];
                    object rightValue = right[i];
                    if (leftValue == null || rightValue == null)
                    {
                        if (leftValue != null || rightValue != null)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (leftValue.GetType() != nullable ||
                            rightValue.GetType() != nullable)
                        {
                            return false;
                        }
                        if (!leftValue.Equals(rightValue))
                        {
                            return false;
                        }
                    }
                }
                else if (type.IsValueType)
                {
                    object leftValue = left[i];
                    object rightValue = right[i];
                    if (leftValue == null || rightValue == null)
                    {
                        return false;
                    }
                    if (leftValue.GetType() != type ||
                        rightValue.GetType() != type)
                    {
                        return false;
                    }
                    if (!leftValue.Equals(rightValue))
                    {
                        return false;
                    }
                }
                else if (!ReferenceEquals(left[i], right[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens a caller scope for each patched call during an active session. It returns false
        /// only for a client call that TryDeferProjectionEntry takes over, which skips the
        /// original. Every other path lets the original run. __state carries the scope to both
        /// finalizers and stays null when no scope is opened.
        /// </summary>
        public static bool ProjectileReflectionCallerPrefix(
            bool __runOriginal, ref object __state, object __instance,
            object[] __args,
            MethodBase __originalMethod)
        {
            __state = null;
            EtgMultiplayerPlugin plugin = Instance;
            // No scope is opened when another prefix already cancelled the call or the session
            // identity is incomplete.
            if (!__runOriginal || plugin == null || !plugin.sessionStarted ||
                plugin.wireSessionId == Guid.Empty || plugin.sessionEpoch == 0 ||
                plugin.LocalOriginBinding() == 0)
            {
                return true;
            }
            bool client = plugin.IsClient;
            // A host opens scopes only while hosting with a floor counter from 1 up to
            // TrapOwnerFamily.
            if (!client && (!plugin.hosting ||
                plugin.hostFloorCounter <= 0 ||
                plugin.hostFloorCounter > TrapOwnerFamily))
            {
                return true;
            }
            NativeReflectionDeferredCall replaying;
            if (client)
            {
                replaying = plugin.clientReflectionReplaying;
                // A replay re-enters through this prefix. The first call whose method, instance
                // and arguments match the pending replay reuses its recorded scope instead of
                // opening a new one. Setting bound prevents a second call from matching.
                if (replaying != null && !replaying.bound &&
                    SameReflectionMethod(replaying.method, __originalMethod) &&
                    ReferenceEquals(replaying.instance, __instance) &&
                    SameReflectionArguments(
                        replaying.method, replaying.arguments, __args))
                {
                    replaying.bound = true;
                    plugin.nativeReflectionCaller = replaying.scope;
                    __state = replaying.scope;
                    return true;
                }
            }
            // Snapshot of the session identity. NativeReflectionCallerCurrent later compares each
            // field with live state, so any change invalidates the scope. The parent is kept only
            // while it is still current.
            NativeReflectionCallerScope scope = new NativeReflectionCallerScope
            {
                plugin = plugin,
                lifetime = plugin.projectileReflectionLifetime,
                parent = plugin.NativeReflectionCallerCurrent(plugin.nativeReflectionCaller)
                    ? plugin.nativeReflectionCaller
                    : null,
                clientDeferred = client,
                session = plugin.wireSessionId,
                epoch = plugin.sessionEpoch,
                floor = client
                    ? plugin.myFloor
                    : plugin.hostFloorCounter,
                binding = plugin.LocalOriginBinding(),
                incarnation = plugin.EnsureLocalIncarnation(),
                branch = plugin.CurrentBranchId()
            };
            plugin.nativeReflectionCaller = scope;
            __state = scope;
            if (!client)
            {
                return true;
            }
            // These three methods run immediately on the client. They are remembered for later
            // matching but never deferred here.
            if (__originalMethod != null &&
                ((__originalMethod.DeclaringType == typeof(PassiveReflectItem) &&
                  __originalMethod.Name == "ReflectBulletsInRange") ||
                 (__originalMethod.DeclaringType == typeof(Gun) &&
                  __originalMethod.Name == "HandleHeroSwordSlash") ||
                 (__originalMethod.DeclaringType == typeof(SilencerInstance) &&
                  __originalMethod.Name == "DestroyBulletsInRange")))
            {
                scope.immediate = true;
                scope.deferred = plugin.RememberClientReflectionCaller(
                    scope, __originalMethod, __instance, __args);
                return true;
            }
            // Other client methods are remembered and offered to TryDeferProjectionEntry. If it
            // takes the call, the original is skipped.
            scope.deferred = plugin.RememberClientReflectionCaller(
                scope, __originalMethod, __instance, __args);
            if (plugin.TryDeferProjectionEntry(scope, scope.deferred))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs before the completing finalizer. A ClientReflectionAbort from a client scope is
        /// swallowed and recorded as aborted. Any other exception, or a skipped original, marks the
        /// scope failed and leaves the exception unchanged.
        /// </summary>
        public static Exception ProjectileReflectionCallerObserveFinalizer(
            Exception __exception, object __state, bool __runOriginal)
        {
            NativeReflectionCallerScope scope = __state as NativeReflectionCallerScope;
            if (scope != null && scope.clientDeferred &&
                __exception is ClientReflectionAbort)
            {
                scope.aborted = true;
                return null;
            }
            if (scope != null)
            {
                // The |= keeps a failure that was already recorded.
                scope.failed |= __exception != null || !__runOriginal;
            }
            return __exception;
        }

        /// <summary>
        /// Completes the scope carried in __state and passes the exception through unchanged. With
        /// no scope it does nothing.
        /// </summary>
        public static Exception ProjectileReflectionCallerFinalizer(
            Exception __exception, object __state, bool __runOriginal)
        {
            NativeReflectionCallerScope scope = __state as NativeReflectionCallerScope;
            if (scope != null)
            {
                scope.plugin.CompleteNativeReflectionCaller(
                    scope, __exception, __runOriginal);
            }
            return __exception;
        }

        /// <summary>
        /// A scope is current only while it is open, owned by this plugin, and holds the same
        /// lifetime token. Every session field it captured must also still match: id, epoch,
        /// binding, incarnation and branch. Client scopes also need this plugin to be a client on
        /// the same floor. Host scopes need hosting, not being a client, and an unchanged host
        /// floor counter. Null gives false.
        /// </summary>
        private bool NativeReflectionCallerCurrent(
            NativeReflectionCallerScope scope)
        {
            return scope != null && !scope.completed &&
                ReferenceEquals(scope.plugin, this) &&
                ReferenceEquals(scope.lifetime, projectileReflectionLifetime) &&
                sessionStarted &&
                scope.session == wireSessionId && scope.epoch == sessionEpoch &&
                scope.binding == LocalOriginBinding() &&
                scope.incarnation == EnsureLocalIncarnation() &&
                scope.branch == CurrentBranchId() &&
                (scope.clientDeferred
                    ? (IsClient && scope.floor == myFloor)
                    : (hosting && !IsClient && scope.floor == hostFloorCounter));
        }

        /// <summary>
        /// Links a reflection call to the current host-side scope and records it as its entry's
        /// pending caller. Does nothing when no scope is current or the current scope is
        /// client-deferred.
        /// </summary>
        private void AttachNativeReflectionCaller(NativeReflectionCall call)
        {
            if (!NativeReflectionCallerCurrent(nativeReflectionCaller))
            {
                return;
            }
            if (nativeReflectionCaller.clientDeferred)
            {
                return;
            }
            call.caller = nativeReflectionCaller;
            nativeReflectionCaller.calls.Add(call);
            call.entry.pendingCaller = call;
        }

        /// <summary>
        /// Resumes the pending call of an entry. This succeeds only when the call is open, not
        /// already running natively and not failed, and its own scope is the current scope or one
        /// of that scope's ancestors. The call is then marked running, the entry's invocation is
        /// cleared, and the call is attached to the current scope.
        /// </summary>
        private bool ContinueNativeReflectionCaller(
            HostProjectileReflection entry, out NativeReflectionCall call)
        {
            call = entry.pendingCaller;
            if (call == null || call.completed || call.nativeRunning ||
                call.failed || !NativeReflectionCallerCurrent(nativeReflectionCaller))
            {
                return false;
            }
            NativeReflectionCallerScope parent = nativeReflectionCaller;
            // Example: with scopes A, B and C stacked (C current) and call.caller being B, the
            // walk stops at B. A call owned by an unrelated scope walks to null.
            while (parent != null && !ReferenceEquals(parent, call.caller))
            {
                parent = parent.parent;
            }
            if (parent == null)
            {
                return false;
            }
            entry.invocation = null;
            call.nativeRunning = true;
            AttachNativeReflectionCaller(call);
            return true;
        }

        /// <summary>
        /// Closes a scope once. A client-deferred scope still waiting for replay is only popped off
        /// nativeReflectionCaller and left open. Otherwise it is popped and marked completed, and
        /// each unfinished call is marked failed if anything went wrong, then moved to a
        /// still-current parent or finished here.
        /// </summary>
        private void CompleteNativeReflectionCaller(
            NativeReflectionCallerScope scope, Exception exception,
            bool originalRan)
        {
            if (scope.completed)
            {
                return;
            }
            if (scope.clientDeferred && !scope.replayed &&
                scope.deferred != null && scope.deferred.waiting &&
                !scope.deferred.replayed)
            {
                if (ReferenceEquals(nativeReflectionCaller, scope))
                {
                    nativeReflectionCaller = scope.parent;
                }
                return;
            }
            // Evaluated before completed is set, because a completed scope never counts as
            // current.
            bool current = NativeReflectionCallerCurrent(scope) &&
                ReferenceEquals(nativeReflectionCaller, scope);
            if (ReferenceEquals(nativeReflectionCaller, scope))
            {
                nativeReflectionCaller = scope.parent;
            }
            scope.completed = true;
            // Calls are handed upward only when this scope was the valid top of the stack and its
            // parent is still current. Otherwise they are finished here.
            NativeReflectionCallerScope outer =
                current && NativeReflectionCallerCurrent(scope.parent)
                    ? scope.parent : null;
            foreach (NativeReflectionCall call in scope.calls)
            {
                if (call.completed)
                {
                    continue;
                }
                // A call still running natively when its caller closes counts as failed. The flag
                // is set before any handoff, so an outer scope also finishes it as failed.
                call.failed |= !current || scope.failed || exception != null ||
                    !originalRan || call.nativeRunning;
                if (outer != null)
                {
                    outer.calls.Add(call);
                    call.caller = outer;
                }
                else
                {
                    FinishProjectileReflection(call, !call.failed);
                }
            }
            // Cleared so that calls moved to the outer scope are no longer held here.
            scope.calls.Clear();
        }

        /// <summary>
        /// Records what a later replay must match: the method, the instance, the argument array and
        /// the owning scope. Returns null when any input is missing or the scope is no longer
        /// current.
        /// </summary>
        private NativeReflectionDeferredCall RememberClientReflectionCaller(
            NativeReflectionCallerScope scope, MethodBase method,
            object instance, object[] arguments)
        {
            if (scope == null || method == null || arguments == null ||
                !NativeReflectionCallerCurrent(scope))
            {
                return null;
            }
            // Array.Clone copies the array but not the argument objects, so later writes into the
            // caller's array leave the recorded arguments unchanged.
            NativeReflectionDeferredCall entry =
                new NativeReflectionDeferredCall
                {
                    plugin = this,
                    method = method,
                    instance = instance,
                    arguments = (object[])arguments.Clone(),
                    scope = scope
                };
            entry.animator = ClientReflectionEntryAnimator(instance);
            entry.owner = ClientReflectionEntryOwner(instance);
            // The third argument is taken as the projectile. With fewer than three arguments it
            // stays null, which makes ClientReflectionGuardFrame fall back to
            // QueryInvulnerabilityFrame.
            entry.projectile = arguments.Length > 2 ? arguments[2] : null;
            return entry;
        }

        /// <summary>
        /// Finds, by reflection, the sprite animator of the player behind a PassiveReflectItem. The
        /// runtime type name must equal PassiveReflectItem exactly. The first m_player field found
        /// up the type chain supplies the player, and spriteAnimator is read as a property or,
        /// failing that, as a field. Any missing piece gives null.
        /// </summary>
        private static object ClientReflectionEntryAnimator(object instance)
        {
            if (instance == null)
            {
                return null;
            }
            Type type = instance.GetType();
            if (type == null || type.Name != nameof(PassiveReflectItem))
            {
                return null;
            }
            object player = null;
            for (Type current = type; current != null && player == null;
                 current = current.BaseType)
            {
                FieldInfo field = current.GetField("m_player",
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                if (field != null)
                {
                    player = field.GetValue(instance);
                }
            }
            if (player == null)
            {
                return null;
            }
            PropertyInfo property = player.GetType().GetProperty(
                nameof(PlayerController.spriteAnimator),
                BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(player, null);
            }
            FieldInfo playerField = player.GetType().GetField(
                nameof(PlayerController.spriteAnimator),
                BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            return playerField == null ? null : playerField.GetValue(player);
        }

        /// <summary>
        /// Returns the value of the first m_owner field found walking from the runtime type up
        /// through its base types, or null if there is none. A found field that holds null also
        /// gives null.
        /// </summary>
        private static object ClientReflectionEntryOwner(object instance)
        {
            if (instance == null)
            {
                return null;
            }
            Type type = instance.GetType();
            while (type != null)
            {
                FieldInfo field = type.GetField(
                    "m_owner",
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(instance);
                }
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// On clients with remote projectiles, sets reflectionLeasePrefetch to true when the
        /// primary player can reflect, or in two-player co-op when the other player can. The early
        /// return keeps the previous value.
        /// </summary>
        private void UpdateProjectileReflectionLeasePrefetch()
        {
            if (!IsClient || remoteProjectiles.Count == 0)
            {
                return;
            }
            GameManager manager = GameManager.Instance;
            PlayerController local = manager == null
                ? null : manager.PrimaryPlayer;
            reflectionLeasePrefetch = local != null &&
                PlayerCanReflectProjectiles(local);
            if (!reflectionLeasePrefetch && local != null &&
                manager.CurrentGameType == GameManager.GameType.COOP_2_PLAYER)
            {
                PlayerController peer = manager.GetOtherPlayer(local);
                reflectionLeasePrefetch = peer != null &&
                    PlayerCanReflectProjectiles(peer);
            }
        }

        /// <summary>
        /// Enumerate reflection capabilities without mutating that
        /// player's item state.
        /// </summary>
        private static bool PlayerCanReflectProjectiles(PlayerController player)
        {
            // Checks run in a fixed order and return on the first hit: the general synergy,
            // passive items, active items, the equipped guns, the rest of the inventory, then any
            // KnifeShieldEffect under the player.
            if (player.HasActiveBonusSynergy(AnyReflectSynergy))
            {
                return true;
            }
            foreach (PassiveItem item in player.passiveItems)
            {
                // Only items actually held by this player count; dropped or foreign items are
                // skipped.
                if (item == null || !item.PickedUp ||
                    item.Owner != player)
                {
                    continue;
                }
                BlankModificationItem modifier =
                    item as BlankModificationItem;
                if (item is PassiveReflectItem ||
                    (modifier != null &&
                     modifier.BlankReflectsEnemyBullets))
                {
                    return true;
                }
            }
            foreach (PlayerItem item in player.activeItems)
            {
                if (item == null || item.LastOwner != player)
                {
                    continue;
                }
                // Plain shields and knife shields count only with their matching synergy.
                if (item is ReflectShieldPlayerItem ||
                    (item is ActiveShieldItem &&
                     player.HasActiveBonusSynergy(ShieldReflectSynergy)) ||
                    (item is KnifeShieldItem &&
                     player.HasActiveBonusSynergy(KnifeShieldReflectSynergy)))
                {
                    return true;
                }
            }
            if (GunCanReflectProjectiles(player.CurrentGun) ||
                GunCanReflectProjectiles(player.CurrentSecondaryGun))
            {
                return true;
            }
            if (player.inventory != null)
            {
                foreach (Gun gun in player.inventory.AllGuns)
                {
                    // Both equipped guns were already checked above, so they are skipped here.
                    if (gun != player.CurrentGun &&
                        gun != player.CurrentSecondaryGun &&
                        GunCanReflectProjectiles(gun))
                    {
                        return true;
                    }
                }
            }
            return player.GetComponentInChildren<KnifeShieldEffect>() != null;
        }

        /// <summary>
        /// A gun counts when its own flags say so. Otherwise it counts when any module passes
        /// ModuleCanReflectProjectiles: a module of its volley (or its default module when it has
        /// no volley), or a module of its optional reload volley. Null gives false.
        /// </summary>
        private static bool GunCanReflectProjectiles(Gun gun)
        {
            if (gun == null)
            {
                return false;
            }
            if ((gun.IsHeroSword && gun.HeroSwordDoesntBlank) ||
                (gun.blankDuringReload && gun.reflectDuringReload))
            {
                return true;
            }
            ProjectileVolleyData volley = gun.Volley;
            if (volley == null)
            {
                if (ModuleCanReflectProjectiles(gun.DefaultModule))
                {
                    return true;
                }
            }
            else
            {
                foreach (ProjectileModule module in volley.projectiles)
                {
                    if (ModuleCanReflectProjectiles(module))
                    {
                        return true;
                    }
                }
            }
            ProjectileVolleyData reload = gun.OptionalReloadVolley;
            if (reload != null)
            {
                foreach (ProjectileModule module in reload.projectiles)
                {
                    if (ModuleCanReflectProjectiles(module))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
