/*
 * Plays the end-of-life visuals of projectiles owned by another peer, and installs Harmony patches
 * on the game's projectile-reflection code. ReplayRemoteProjectileTerminal reads a bit set of
 * effects and finds the networked state through remoteProjectilePresentationIds and then
 * remoteProjectiles or preparedProjectiles. It then plays impact, midair, death and explosion
 * visuals, and ReplayPreparedRemoteProjectileTerminal registers the id mapping only for the length
 * of that call. ClearRemoteProjectilePresentation stops every presented projectile and empties the
 * lookup tables. InstallProjectileReflectionCallerHooks patches eight callers and adds three
 * transpiler passes. The two shown transpilers throw when their expected call-site count is not
 * met, so IL that no longer matches stops the install instead of being patched in the wrong place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reused buffer for ClearRemoteProjectilePresentation, so clearing does not allocate a
        /// list each time; it is left empty between calls.
        /// </summary>
        private readonly List<Projectile> scratchRemotePresentationClear = new List<Projectile>();
        /// <summary>
        /// Maps a presented projectile back to its network id. ReplayRemoteProjectileTerminal needs
        /// an entry here to reach collision or explosion state; without one, only the state-free
        /// midair and death effects can play.
        /// </summary>
        private readonly Dictionary<Projectile, uint> remoteProjectilePresentationIds =
            new Dictionary<Projectile, uint>();

        /// <summary>
        /// Network state by id, searched after remoteProjectiles when a projectile's terminal state
        /// is resolved.
        /// </summary>
        private readonly Dictionary<uint, NetworkProjectile> preparedProjectiles = new Dictionary<uint, NetworkProjectile>();
        /// <summary>
        /// Effect bits: 3, 4 and 5 each pick one impact kind, checked in that order with the first
        /// set bit winning, and all need terminalCollision. Bit 6 marks that impact as killing. Bit
        /// 1 plays the midair effect, with bit 7 as its early-death flag. Bit 2 plays death VFX,
        /// and bit 0 replays the explosion. Impact, midair, death and explosion can all play in one
        /// call.
        /// </summary>
        void ReplayRemoteProjectileTerminal(Projectile projectile, byte effects)
        {
            // Returns before any effect, since every branch reads the body's center or velocity.
            if (projectile == null || projectile.specRigidbody == null) { return; }
            NetworkProjectile state = null;
            uint presentationId;
            // The id is tried against remoteProjectiles first, then preparedProjectiles; state
            // stays null when the projectile has no id or neither table holds it.
            if (remoteProjectilePresentationIds.TryGetValue(projectile, out presentationId)
                && !remoteProjectiles.TryGetValue(presentationId, out state)
                && !preparedProjectiles.TryGetValue(presentationId, out state))
            {
                state = null;
            }
            Vector3 center = projectile.specRigidbody.UnitCenter.ToVector3ZUp();
            if (state != null && state.terminalCollision != null)
            {
                Vector2 normal = new Vector2(state.terminalCollision.normalX, state.terminalCollision.normalY);
                Vector3 point = state.terminalCollision.Contact.ToVector3ZUp(-1f);
                // Normal direction in degrees: a normal of (0,1) gives 90 and (-1,0) gives 180.
                float angle = Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg;
                bool killed = (effects & (byte)(1 << 6)) != 0;
                if (projectile.hitEffects != null && !projectile.SuppressHitEffects)
                {
                    // Offscreen suppression is switched off for the replay and restored in finally
                    // even if a handler throws, so the projectile's own setting is never lost.
                    bool wasOffscreenSuppressed = projectile.hitEffects.suppressHitEffectsIfOffscreen;
                    projectile.hitEffects.suppressHitEffectsIfOffscreen = false;
                    try
                    {
                        // Chosen by the vertical part of the normal. Below -0.1 uses offset 0.5,
                        // above 0.1 uses -0.25, and anything in between, such as (1, 0.05), goes
                        // to the horizontal handler. With alwaysUseMidair set, the midair effect
                        // plays instead.
                        if ((effects & (byte)(1 << 3)) != 0)
                        {
                            if (projectile.hitEffects.alwaysUseMidair) { ReplayRemoteProjectileMidair(projectile); }
                            else if (normal.y < -0.1f)
                            {
                                projectile.hitEffects.HandleTileMapImpactVertical(point, 0.5f, angle, normal,
                                    projectile.specRigidbody.Velocity, killed);
                            }
                            else if (normal.y > 0.1f)
                            {
                                projectile.hitEffects.HandleTileMapImpactVertical(point, -0.25f, angle, normal,
                                    projectile.specRigidbody.Velocity, killed);
                            }
                            else
                            {
                                projectile.hitEffects.HandleTileMapImpactHorizontal(point, angle, normal,
                                    projectile.specRigidbody.Velocity, killed);
                            }
                        }
                        else if ((effects & (byte)(1 << 4)) != 0)
                        {
                            // Enemy impact is replayed with zero offset and no target body.
                            if (projectile.hitEffects.alwaysUseMidair) { ReplayRemoteProjectileMidair(projectile); }
                            else
                            {
                                projectile.hitEffects.HandleEnemyImpact(point, 0f, null, normal,
                                    projectile.specRigidbody.Velocity, killed, false);
                            }
                        }
                        else if ((effects & (byte)(1 << 5)) != 0)
                        {
                            // Chosen by the dominant axis with no dead band: (0.8, 0.6) goes
                            // horizontal and (0.6, 0.8) goes vertical, both with offset 0.
                            if (projectile.hitEffects.alwaysUseMidair) { ReplayRemoteProjectileMidair(projectile); }
                            else if (Mathf.Abs(normal.x) > Mathf.Abs(normal.y))
                            {
                                projectile.hitEffects.HandleTileMapImpactHorizontal(point, angle, normal,
                                    projectile.specRigidbody.Velocity, killed);
                            }
                            else
                            {
                                projectile.hitEffects.HandleTileMapImpactVertical(point, 0f, angle, normal,
                                    projectile.specRigidbody.Velocity, killed);
                            }
                        }
                    }
                    finally { projectile.hitEffects.suppressHitEffectsIfOffscreen = wasOffscreenSuppressed; }
                }
            }
            // Independent of the impact branch and of state, so it still plays when no collision
            // state was found.
            if ((effects & (byte)(1 << 1)) != 0)
            {
                ReplayRemoteProjectileMidair(projectile, (effects & (byte)(1 << 7)) != 0);
            }
            // Placed at the body center with zero angle and zero normal, and only when the
            // projectile has death VFX configured.
            if ((effects & (byte)(1 << 2)) != 0
                && projectile.hitEffects != null && projectile.hitEffects.HasProjectileDeathVFX)
            {
                projectile.hitEffects.HandleProjectileDeathVFX(center, 0f, null, Vector2.zero, projectile.specRigidbody.Velocity);
            }
            // The explosion needs bit 0 and resolved state carrying explosion data; only its
            // position and source normal come from the network.
            if ((effects & (byte)(1 << 0)) == 0 || state == null || state.terminalExplosion == null) { return; }
            Vector3 explosionPoint = state.terminalExplosion.position.ToVector3ZUp();
            Vector2 explosionNormal = state.terminalExplosion.sourceNormal;
            ExplosiveModifier explosive = projectile.GetComponent<ExplosiveModifier>();
            // The projectile's own ExplosiveModifier decides whether anything plays and which
            // effect is used.
            if (explosive == null || !explosive.doExplosion || explosive.explosionData == null) { return; }
            // useDefaultExplosion swaps in the current dungeon's shared default explosion data.
            ExplosionData data = explosive.explosionData.useDefaultExplosion
                ? GameManager.Instance.Dungeon.sharedSettingsPrefab.DefaultExplosionData
                : explosive.explosionData;
            if (data.effect != null)
            {
                // The burst is turned to the source normal only when rotateEffectToNormal is set.
                var burst = SpawnManager.SpawnVFX(data.effect, explosionPoint,
                    data.rotateEffectToNormal ? Quaternion.Euler(0f, 0f, explosionNormal.ToAngle()) : Quaternion.identity);
                if (burst != null)
                {
                    if (data.playDefaultSFX)
                    {
                        // The blast sound is posted on a throwaway object at the burst position,
                        // with z copied from y, and that object is destroyed after 5 seconds.
                        var carrier = new GameObject("EtgmProjectileExplosionSound");
                        Vector3 burstPosition = burst.transform.position;
                        carrier.transform.position = new Vector3(burstPosition.x, burstPosition.y, burstPosition.y);
                        AkSoundEngine.PostEvent("Play_WPN_grenade_blast_01", carrier);
                        Destroy(carrier, 5f);
                    }
                    // Each debris launcher under the burst is aimed along the normal; a zero
                    // normal falls back to the parameterless Launch.
                    foreach (var launcher in burst.GetComponentsInChildren<ExplosionDebrisLauncher>())
                    {
                        if (explosionNormal == Vector2.zero) { launcher.Launch(); }
                        else { launcher.Launch(explosionNormal); }
                    }
                    // A child named "scorch" and all its children are moved onto the BG_Critical
                    // layer.
                    var scorch = burst.transform.Find("scorch");
                    if (scorch != null) { scorch.gameObject.SetLayerRecursively(LayerMask.NameToLayer("BG_Critical")); }
                }
            }
        }

        /// <summary>
        /// Takes the first case that applies: early-death override when killedEarly is set, nothing
        /// when midair VFX is suppressed, a spawned midair effect when one is overridden or
        /// alwaysUseMidair is set, and otherwise a vertical tile impact with zero offset, angle and
        /// normal.
        /// </summary>
        void ReplayRemoteProjectileMidair(Projectile projectile, bool killedEarly = false)
        {
            if (projectile.hitEffects == null) { return; }
            if (killedEarly && projectile.hitEffects.overrideEarlyDeathVfx != null)
            {
                SpawnManager.SpawnVFX(projectile.hitEffects.overrideEarlyDeathVfx,
                    projectile.transform.position, Quaternion.identity);
                return;
            }
            if (projectile.hitEffects.suppressMidairDeathVfx) { return; }
            if (projectile.hitEffects.overrideMidairDeathVFX != null || projectile.hitEffects.alwaysUseMidair)
            {
                var effect = SpawnManager.SpawnVFX(projectile.hitEffects.overrideMidairDeathVFX,
                    projectile.transform.position,
                    projectile.hitEffects.midairInheritsRotation ? projectile.transform.rotation : Quaternion.identity);
                var effectBehaviour = effect != null ? effect.GetComponent<BraveBehaviour>() : null;
                if (effectBehaviour != null && effectBehaviour.sprite != null)
                {
                    if (projectile.hitEffects.midairInheritsFlip && projectile.sprite != null)
                    {
                        effectBehaviour.sprite.FlipX = projectile.sprite.FlipX;
                        effectBehaviour.sprite.FlipY = projectile.sprite.FlipY;
                    }
                    // -1 leaves the spawned sprite's height untouched.
                    if (projectile.hitEffects.overrideMidairZHeight != -1)
                    {
                        effectBehaviour.sprite.HeightOffGround = projectile.hitEffects.overrideMidairZHeight;
                    }
                }
                if (effectBehaviour != null && effectBehaviour.debris != null
                    && !projectile.hitEffects.midairInheritsVelocity)
                {
                    // Debris gets random x and y each from -1 to 1 and an upward z of 5, but only
                    // when velocity is not inherited.
                    effectBehaviour.debris.Trigger(new Vector3(UnityEngine.Random.value * 2f - 1f, UnityEngine.Random.value * 2f - 1f, 5f), 0.1f, 1f);
                }
                return;
            }
            // The fallback reads specRigidbody's velocity, so this path needs a body.
            projectile.hitEffects.HandleTileMapImpactVertical(projectile.transform.position, 0f, 0f, Vector2.zero, projectile.specRigidbody.Velocity);
        }

        /// <summary>
        /// Runs only on a client and only when some effect bit is set.
        /// </summary>
        void ReplayPreparedRemoteProjectileTerminal(uint id, NetworkProjectile state, byte effects)
        {
            if (state == null || state.projectile == null || effects == 0 || !IsClient) { return; }
            // The id mapping exists only during the replay, so the terminal lookup can resolve
            // this state. It is removed afterwards, so the projectile does not stay in the table.
            remoteProjectilePresentationIds[state.projectile] = id;
            ReplayRemoteProjectileTerminal(state.projectile, effects);
            remoteProjectilePresentationIds.Remove(state.projectile);
        }

        void ClearRemoteProjectilePresentation()
        {
            scratchRemotePresentationClear.Clear();
            // Keys are copied first so remoteProjectilePresentation is not being enumerated while
            // StopRemoteProjectilePresentation runs for each projectile.
            foreach (Projectile projectile in remoteProjectilePresentation.Keys)
                scratchRemotePresentationClear.Add(projectile);
            for (int index = 0; index < scratchRemotePresentationClear.Count; index++)
                StopRemoteProjectilePresentation(scratchRemotePresentationClear[index], false, 0);
            scratchRemotePresentationClear.Clear();
            // Both presentation tables end empty; preparedProjectiles is not touched here.
            remoteProjectilePresentation.Clear();
            remoteProjectilePresentationIds.Clear();
        }

        /// <summary>
        /// Exact parameter arrays pick one overload for each caller.
        /// PassiveReflectItem.OnPreCollision ends up with a caller hook plus the guard and
        /// reflect-tail transpilers.
        /// </summary>
        void InstallProjectileReflectionCallerHooks(Harmony harmony)
        {
            Type[] contactParameters = new[]
            {
                typeof(SpeculativeRigidbody), typeof(PixelCollider),
                typeof(SpeculativeRigidbody), typeof(PixelCollider)
            };
            PatchProjectileReflectionCaller(harmony, typeof(PassiveReflectItem),
                "OnPreCollision", contactParameters);
            PatchProjectileReflectionCaller(harmony, typeof(PassiveReflectItem),
                "ReflectBulletsInRange", new[]
                {
                    typeof(Vector2), typeof(float), typeof(bool), typeof(GameActor),
                    typeof(float), typeof(float), typeof(float), typeof(bool)
                });
            PatchProjectileReflectionCaller(harmony, typeof(ActiveShieldItem),
                "PreventBulletCollisions", contactParameters);
            PatchProjectileReflectionCaller(harmony, typeof(ReflectShieldPlayerItem),
                "OnPreCollision", contactParameters);
            PatchProjectileReflectionCaller(harmony, typeof(KnifeShieldEffect),
                "OnPreCollision", contactParameters);
            PatchProjectileReflectionCaller(harmony, typeof(AgunimReflectProjectile),
                "OnPreRigidbodyCollision", contactParameters);
            PatchProjectileReflectionCaller(harmony, typeof(Gun), "HandleHeroSwordSlash",
                new[]
                {
                    typeof(List<SpeculativeRigidbody>), typeof(Vector2), typeof(int)
                });
            PatchProjectileReflectionCaller(harmony, typeof(SilencerInstance),
                "DestroyBulletsInRange", new[]
                {
                    typeof(Vector2), typeof(float), typeof(bool), typeof(bool),
                    typeof(PlayerController), typeof(bool), typeof(float?),
                    typeof(bool), typeof(Action<Projectile>)
                });
            PatchProjectileReflectionGuardCallSite(harmony);
            PatchProjectileReflectionTailCallSite(harmony);
            PatchProjectileReflectionReflectTailCallSite(harmony);
        }

        static void PatchProjectileReflectionReflectTailCallSite(Harmony harmony)
        {
            Type[] contactParameters =
            {
                typeof(SpeculativeRigidbody), typeof(PixelCollider),
                typeof(SpeculativeRigidbody), typeof(PixelCollider)
            };
            // DeclaredMethod only finds methods declared on PassiveReflectItem itself, so a
            // missing or moved method throws here instead of patching a base type.
            MethodInfo original = AccessTools.DeclaredMethod(
                typeof(PassiveReflectItem), "OnPreCollision", contactParameters);
            if (original == null)
            {
                throw new MissingMethodException(
                    "PassiveReflectItem.OnPreCollision is missing its contact entry.");
            }
            MethodInfo transpiler = AccessTools.DeclaredMethod(typeof(EtgMultiplayerPlugin),
                "ProjectileReflectionReflectTailTranspiler");
            if (transpiler == null)
            {
                throw new MissingMethodException("ProjectileReflectionReflectTailTranspiler");
            }
            // Priority.Last places this transpiler after any higher-priority transpilers on the
            // method, so it works on their output.
            harmony.Patch(original, transpiler: new HarmonyMethod(transpiler)
                { priority = Priority.Last });
        }

        /// <summary>
        /// Inserts a gate right after the single ReflectBullet call. When
        /// ProjectileReflectionTailAllowed returns false, control jumps to the first ret after that
        /// call, skipping the rest of the method's tail.
        /// </summary>
        static IEnumerable<CodeInstruction> ProjectileReflectionReflectTailTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original,
            ILGenerator generator)
        {
            List<CodeInstruction> source = new List<CodeInstruction>(instructions);
            MethodInfo gate = AccessTools.DeclaredMethod(typeof(EtgMultiplayerPlugin),
                "ProjectileReflectionTailAllowed");
            if (gate == null)
            {
                throw new MissingMethodException("ProjectileReflectionTailAllowed");
            }
            // Any instruction whose operand is PassiveReflectItem.ReflectBullet counts, whatever
            // its opcode; exactly one is required, so reflectIndex is that one.
            int reflectIndex = -1;
            int reflectCalls = 0;
            for (int index = 0; index < source.Count; index++)
            {
                MethodInfo method = source[index].operand as MethodInfo;
                if (method == null || method.DeclaringType != typeof(PassiveReflectItem) ||
                    method.Name != "ReflectBullet")
                {
                    continue;
                }
                reflectCalls++;
                reflectIndex = index;
            }
            if (reflectCalls != 1)
            {
                throw new InvalidOperationException(
                    "PassiveReflectItem.OnPreCollision no longer holds exactly one reflection call site.");
            }
            // The nearest ret following the call is the jump target; the method's code after it is
            // left out of the gate.
            int exitIndex = -1;
            for (int index = reflectIndex + 1; index < source.Count; index++)
            {
                if (source[index].opcode != OpCodes.Ret) { continue; }
                exitIndex = index;
                break;
            }
            if (exitIndex < 0)
            {
                throw new InvalidOperationException(
                    "PassiveReflectItem.OnPreCollision holds no exit after its reflection call site.");
            }
            // The new label is added beside any labels the ret already carries, so existing jumps
            // to it still land there.
            Label exitLabel = generator.DefineLabel();
            source[exitIndex].labels.Add(exitLabel);
            List<CodeInstruction> rewritten = new List<CodeInstruction>();
            for (int index = 0; index < source.Count; index++)
            {
                rewritten.Add(source[index]);
                if (index != reflectIndex) { continue; }
                // The gate takes no arguments and returns bool, which brfalse pops, so the stack
                // after the inserted pair matches the stack right after the ReflectBullet call.
                rewritten.Add(new CodeInstruction(OpCodes.Call, gate));
                rewritten.Add(new CodeInstruction(OpCodes.Brfalse, exitLabel));
            }
            return rewritten;
        }

        static void PatchProjectileReflectionGuardCallSite(Harmony harmony)
        {
            MethodInfo original = AccessTools.DeclaredMethod(
                typeof(PassiveReflectItem), "OnPreCollision", new[]
                {
                    typeof(SpeculativeRigidbody), typeof(PixelCollider),
                    typeof(SpeculativeRigidbody), typeof(PixelCollider)
                });
            if (original == null)
            {
                throw new MissingMethodException(typeof(PassiveReflectItem).FullName,
                    "OnPreCollision");
            }
            MethodInfo transpiler = AccessTools.DeclaredMethod(typeof(EtgMultiplayerPlugin),
                "ProjectileReflectionGuardTranspiler");
            if (transpiler == null)
            {
                throw new MissingMethodException(typeof(EtgMultiplayerPlugin).FullName,
                    "ProjectileReflectionGuardTranspiler");
            }
            harmony.Patch(original, transpiler: new HarmonyMethod(transpiler)
                { priority = Priority.Last });
        }

        /// <summary>
        /// Swaps the one tk2dSpriteAnimator.QueryInvulnerabilityFrame() call inside OnPreCollision
        /// for ClientReflectionGuardFrame(object).
        /// </summary>
        static IEnumerable<CodeInstruction> ProjectileReflectionGuardTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> rewritten = new List<CodeInstruction>(instructions);
            // Any other method handed to this transpiler is returned unchanged.
            if (__originalMethod == null || __originalMethod.DeclaringType !=
                    typeof(PassiveReflectItem) || __originalMethod.Name != "OnPreCollision")
            {
                return rewritten;
            }
            MethodInfo replacement = AccessTools.DeclaredMethod(typeof(EtgMultiplayerPlugin),
                "ClientReflectionGuardFrame", new[] { typeof(object) });
            // A missing replacement leaves the IL unchanged instead of throwing.
            if (replacement == null) { return rewritten; }
            int replacements = 0;
            for (int index = 0; index < rewritten.Count; index++)
            {
                CodeInstruction instruction = rewritten[index];
                if (instruction.opcode != OpCodes.Callvirt &&
                    instruction.opcode != OpCodes.Call) { continue; }
                MethodInfo method = instruction.operand as MethodInfo;
                if (method == null || method.Name != "QueryInvulnerabilityFrame" ||
                    method.ReturnType != typeof(bool) ||
                    method.GetParameters().Length != 0)
                {
                    continue;
                }
                Type declaringType = method.DeclaringType;
                // The declaring type is matched by name in the global namespace rather than by a
                // typeof reference.
                if (declaringType == null || declaringType.Name != "tk2dSpriteAnimator" ||
                    !string.IsNullOrEmpty(declaringType.Namespace))
                {
                    continue;
                }
                // The animator instance already on the stack becomes the object argument of the
                // static replacement, so the stack keeps its shape and callvirt must become call.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replacements++;
            }
            // Zero or several matches throw, so an unexpected method body is never patched partly.
            if (replacements != 1)
            {
                throw new InvalidOperationException(
                    "PassiveReflectItem.OnPreCollision no longer holds exactly one guard call site.");
            }
            return rewritten;
        }

        /// <summary>
        /// Applies the same ProjectileReflectionTailTranspiler to ReflectBulletsInRange and
        /// HandleHeroSwordSlash, each found by name alone, and throws if either method is missing.
        /// </summary>
        static void PatchProjectileReflectionTailCallSite(Harmony harmony)
        {
            MethodInfo transpiler = AccessTools.DeclaredMethod(typeof(EtgMultiplayerPlugin),
                "ProjectileReflectionTailTranspiler");
            if (transpiler == null)
            {
                throw new MissingMethodException(typeof(EtgMultiplayerPlugin).FullName,
                    "ProjectileReflectionTailTranspiler");
            }
            MethodInfo reflectInRange = AccessTools.DeclaredMethod(typeof(PassiveReflectItem),
                "ReflectBulletsInRange");
            if (reflectInRange == null)
            {
                throw new MissingMethodException(typeof(PassiveReflectItem).FullName,
                    "ReflectBulletsInRange");
            }
            harmony.Patch(reflectInRange, transpiler: new HarmonyMethod(transpiler)
                { priority = Priority.Last });
            MethodInfo swordSweep = AccessTools.DeclaredMethod(typeof(Gun),
                "HandleHeroSwordSlash");
            if (swordSweep == null)
            {
                throw new MissingMethodException(typeof(Gun).FullName,
                    "HandleHeroSwordSlash");
            }
            harmony.Patch(swordSweep, transpiler: new HarmonyMethod(transpiler)
                { priority = Priority.Last });
        }
    }
}
