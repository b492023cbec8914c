/*
 * Installs Harmony patches that hide locally created shadow PlayerController instances from the
 * game's player list and route their guns, projectiles, beams, knockback, breakables, goop,
 * explosions, stat tracking, screen shake and vibration through the shadow prefixes in this class.
 * The shadow set and the creatingShadowPlayer flag are the shared state every hook reads.
 * Projectile and beam methods get an Enter prefix paired with an Exit finalizer, so a scope opened
 * before the original runs is closed even if the original throws. None of this takes effect until
 * InstallShadowPlayerHooks has patched the targets.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Players registered as shadows. Every filter and prefix here tests membership in this
        /// set, and while it is empty the AllPlayers postfix returns the game's array untouched.
        /// </summary>
        private static readonly HashSet<PlayerController> shadowPlayerSet;
        /// <summary>
        /// Set while a shadow player is being constructed, so the input prefix can already refuse
        /// negative player indices before that player is in the set.
        /// </summary>
        private static bool creatingShadowPlayer;

        /// <summary>
        /// Looks up each target by name and, where given, exact signature, and patches it only when
        /// found. A missing game method therefore skips that one hook instead of aborting
        /// installation; n counts successful patches and is logged at the end.
        /// </summary>
        private void InstallShadowPlayerHooks(Harmony harmony)
        {
            int n = 0;
            var playerStart = AccessTools.Method(typeof(PlayerController), "Start");
            if (playerStart != null)
            {
                harmony.Patch(playerStart, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowPlayerStartPrefix))));
                n++;
            }
            var allPlayers = AccessTools.PropertyGetter(typeof(GameManager), "AllPlayers");
            if (allPlayers != null)
            {
                // Patched as a postfix so the getter builds its array first and the filter then
                // works on the finished result.
                harmony.Patch(allPlayers, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowFilterAllPlayers))));
                n++;
            }
            var input = AccessTools.Method(typeof(BraveInput), "GetInstanceForPlayer", new Type[] { typeof(int) });
            if (input != null) { harmony.Patch(input, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowInputPrefix)))); n++; }
            var destroy = AccessTools.Method(typeof(PlayerController), "OnDestroy");
            if (destroy != null) { harmony.Patch(destroy, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowPlayerOnDestroyPrefix)))); n++; }
            // Prefers the three-argument overload and falls back to a lookup by name alone when
            // that signature is absent.
            var recalc = AccessTools.Method(typeof(PlayerStats), "RecalculateStats", new Type[] { typeof(PlayerController), typeof(bool), typeof(bool) })
                         ?? AccessTools.Method(typeof(PlayerStats), "RecalculateStats");
            if (recalc != null) { harmony.Patch(recalc, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowPlayerRecalculateStatsPrefix)))); n++; }
            var ownerSet = AccessTools.PropertySetter(typeof(Projectile), "Owner");
            if (ownerSet != null) { harmony.Patch(ownerSet, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileOwnerSet)))); n++; }
            var rigidbodyCollision = AccessTools.Method(typeof(Projectile), "OnRigidbodyCollision", new Type[] { typeof(CollisionData) });
            // Harmony finalizers run even when the original throws, so each Enter here is always
            // matched by an Exit. The same pair is reused below for tile collisions and DieInAir.
            if (rigidbodyCollision != null) { harmony.Patch(rigidbodyCollision, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileEffectEnter))), finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileEffectExit)))); n++; }
            var tileCollision = AccessTools.Method(typeof(Projectile), "OnTileCollision", new Type[] { typeof(CollisionData) });
            if (tileCollision != null) { harmony.Patch(tileCollision, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileEffectEnter))), finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileEffectExit)))); n++; }
            var dieInAir = AccessTools.Method(typeof(Projectile), "DieInAir", new Type[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
            if (dieInAir != null) { harmony.Patch(dieInAir, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileEffectEnter))), finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileEffectExit)))); n++; }
            var beamEnter = typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowBeamEffectEnter));
            var beamExit = typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowBeamEffectExit));
            // For each beam controller type, only methods declared on that type itself are
            // patched, so a method inherited from a base type is not patched a second time through
            // a subclass. Names a type does not declare are skipped.
            foreach (Type t in new Type[] { typeof(BasicBeamController), typeof(RaidenBeamController), typeof(ReverseBeamController) })
            {
                foreach (string name in new[] { "Update", "LateUpdatePosition", "FrameUpdate", "HandleBeamFrame" })
                {
                    var m = AccessTools.DeclaredMethod(t, name);
                    if (m != null) { harmony.Patch(m, prefix: new HarmonyMethod(beamEnter), finalizer: new HarmonyMethod(beamExit)); n++; }
                }
            }
            var knockback = AccessTools.Method(typeof(KnockbackDoer), "ApplyContinuousKnockback", new Type[] { typeof(Vector2), typeof(float) });
            if (knockback != null) { harmony.Patch(knockback, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowKnockbackContinuousPrefix)))); n++; }
            var sideEffectVoidPrefix = typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowEffectVoidPrefix));
            // Every overload matching both name and return type is patched. Sourced knockback
            // returning ActiveKnockbackData gets its own prefix, while void ApplyKnockback
            // overloads share the generic side-effect prefix.
            foreach (var while_m in typeof(KnockbackDoer).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (while_m.Name == "ApplySourcedKnockback" && while_m.ReturnType == typeof(ActiveKnockbackData))
                {
                    harmony.Patch(while_m, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowSourcedKnockbackPrefix))));
                    n++;
                }
                if (while_m.Name == "ApplyKnockback" && while_m.ReturnType == typeof(void))
                {
                    harmony.Patch(while_m, prefix: new HarmonyMethod(sideEffectVoidPrefix));
                    n++;
                }
            }
            var minorBreakBase = AccessTools.Method(typeof(MinorBreakable), "Break", Type.EmptyTypes);
            if (minorBreakBase != null) { harmony.Patch(minorBreakBase, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            var minorBreakPos = AccessTools.Method(typeof(MinorBreakable), "Break", new Type[] { typeof(Vector2) });
            if (minorBreakPos != null) { harmony.Patch(minorBreakPos, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            var majorDamage = AccessTools.Method(typeof(MajorBreakable), "ApplyDamage");
            if (majorDamage != null) { harmony.Patch(majorDamage, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            var goopType = typeof(DeadlyDeadlyGoopManager);
            // These goop methods are resolved by name alone. The ignite, freeze and electrify
            // families below are pinned to explicit circle (Vector2, float) and line (Vector2,
            // Vector2, float) signatures.
            foreach (string gm in new[] { "TimedAddGoopCircle", "AddGoopCircle", "AddGoopLine", "AddGoopRing", "AddGoopRect", "TimedAddGoopLine", "TimedAddGoopRect", "RemoveGoopCircle" })
            {
                var m = AccessTools.Method(goopType, gm);
                if (m != null) { harmony.Patch(m, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            }
            var goopPoints = AccessTools.Method(goopType, "AddGoopPoints", new Type[] { typeof(List<Vector2>), typeof(float), typeof(Vector2), typeof(float) });
            if (goopPoints != null) { harmony.Patch(goopPoints, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            foreach (string gm in new[] { "IgniteGoopCircle", "FreezeGoopCircle", "ElectrifyGoopCircle" })
            {
                var m = AccessTools.Method(goopType, gm, new Type[] { typeof(Vector2), typeof(float) });
                if (m != null) { harmony.Patch(m, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            }
            foreach (string gm in new[] { "IgniteGoopLine", "FreezeGoopLine", "ElectrifyGoopLine" })
            {
                var m = AccessTools.Method(goopType, gm, new Type[] { typeof(Vector2), typeof(Vector2), typeof(float) });
                if (m != null) { harmony.Patch(m, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            }
            // Only this seven-parameter overload of Explode is patched; overloads with any other
            // signature keep their original behaviour.
            var explode = AccessTools.Method(
                typeof(Exploder),
                "Explode",
                new Type[] {
                    typeof(Vector3),
                    typeof(ExplosionData),
                    typeof(Vector2),
                    typeof(Action),
                    typeof(bool),
                    typeof(CoreDamageTypes),
                    typeof(bool)
                });
            if (explode != null)
            {
                harmony.Patch(
                    explode,
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowExplodePrefix))));
                n++;
            }
            var stats = AccessTools.Method(typeof(GameStatsManager), "RegisterStatChange", new Type[] { typeof(TrackedStats), typeof(float) });
            if (stats != null) { harmony.Patch(stats, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            var shakeSettings = AccessTools.Method(
                typeof(CameraController),
                "DoScreenShake",
                new Type[] { typeof(ScreenShakeSettings), typeof(Vector2?), typeof(bool) });
            if (shakeSettings != null) { harmony.Patch(shakeSettings, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            var shakeWhere = AccessTools.Method(
                typeof(CameraController),
                "DoScreenShake",
                new Type[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(Vector2?) });
            if (shakeWhere != null) { harmony.Patch(shakeWhere, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            var shakeContinuous = AccessTools.Method(
                typeof(CameraController),
                "DoContinuousScreenShake",
                new Type[] { typeof(ScreenShakeSettings), typeof(Component), typeof(bool) });
            if (shakeContinuous != null) { harmony.Patch(shakeContinuous, prefix: new HarmonyMethod(sideEffectVoidPrefix)); n++; }
            // Gun shake gets a dedicated prefix because its fourth argument names the player,
            // which lets shake be decided per player rather than globally.
            var shakeGun = AccessTools.Method(
                typeof(CameraController),
                "DoGunScreenShake",
                new Type[] { typeof(ScreenShakeSettings), typeof(Vector2), typeof(Vector2?), typeof(PlayerController) });
            if (shakeGun != null) { harmony.Patch(shakeGun, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowGunShakePrefix)))); n++; }
            var gunReload = AccessTools.Method(typeof(Gun), "Reload", Type.EmptyTypes);
            if (gunReload != null) { harmony.Patch(gunReload, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowReloadPrefix)))); n++; }
            var vibration = typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowVibrationPrefix));
            // Patches every public instance overload declared on PlayerController under any of the
            // three vibration names.
            foreach (var while_m in typeof(PlayerController).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                string vibName = ((MemberInfo)while_m).Name;
                if (vibName == "DoVibration" || vibName == "DoScreenShakeVibration" || vibName == "DoSustainedVibration")
                {
                    harmony.Patch(while_m, prefix: new HarmonyMethod(vibration));
                    n++;
                }
            }
            var sword = AccessTools.Method(typeof(Gun), "HandleHeroSwordSlash");
            if (sword != null) { harmony.Patch(sword, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowHeroSwordSlashPrefix)))); n++; }
            var gunBlocked = AccessTools.Method(typeof(Gun), "IsGunBlocked");
            if (gunBlocked != null) { harmony.Patch(gunBlocked, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowGunBlockedPrefix)))); n++; }
            var gunTransform = AccessTools.Method(typeof(Gun), "TransformToTargetGun");
            // TransformToTargetGun gets a shadow prefix plus a local postfix, whereas FinishReload
            // below receives only the postfix.
            if (gunTransform != null) { harmony.Patch(gunTransform, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowGunTransformPrefix))), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(LocalGunTransformPostfix)))); n++; }
            var gunFinish = AccessTools.Method(typeof(Gun), "FinishReload", new Type[] { typeof(bool), typeof(bool), typeof(bool) });
            if (gunFinish != null) { harmony.Patch(gunFinish, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(LocalGunFinishReloadPostfix)))); n++; }
            var inputMove = AccessTools.Method(typeof(InputGuidedProjectile), "Move");
            if (inputMove != null) { harmony.Patch(inputMove, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowInputGuidedMovePrefix)))); n++; }
            var projectileDestroy = AccessTools.Method(typeof(Projectile), "OnDestroy");
            // The OnDestroy finalizer closes the effect scope and also forgets the projectile. The
            // cerebral bore variant shares that finalizer but uses its own prefix.
            if (projectileDestroy != null) { harmony.Patch(projectileDestroy, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileEffectEnter))), finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileOnDestroyExit)))); n++; }
            var boreDestroy = AccessTools.Method(typeof(CerebralBoreProjectile), "OnDestroy");
            if (boreDestroy != null) { harmony.Patch(boreDestroy, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowCerebralBoreOnDestroyPrefix))), finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowProjectileOnDestroyExit)))); n++; }
            var explosiveExplode = AccessTools.Method(typeof(ExplosiveModifier), "Explode");
            if (explosiveExplode != null) { harmony.Patch(explosiveExplode, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(ShadowExplosiveModifierExplodePrefix)))); n++; }
            LogBoth("ShadowPlayer hooks installed: count=" + n);
        }

        /// <summary>
        /// ___m_players is the getter's backing field, injected by Harmony. The outer loop only
        /// detects whether any shadow is present; on the first hit it rebuilds the array once and
        /// stops.
        /// </summary>
        public static void ShadowFilterAllPlayers(ref PlayerController[] __result, ref PlayerController[] ___m_players)
        {
            if (shadowPlayerSet.Count == 0 || __result == null) return;
            for (int i = 0; i < __result.Length; i++)
            {
                if (!shadowPlayerSet.Contains(__result[i])) continue;
                // Counts the non-shadow entries so the filtered array is sized exactly; for
                // example, [primary, shadow, other] yields a length of 2.
                int visible = 0;
                for (int j = 0; j < __result.Length; j++)
                {
                    if (!shadowPlayerSet.Contains(__result[j])) visible++;
                }
                PlayerController[] filtered = new PlayerController[visible];
                int k = 0;
                for (int j = 0; j < __result.Length; j++)
                {
                    if (!shadowPlayerSet.Contains(__result[j])) filtered[k++] = __result[j];
                }
                // When exactly two visible players remain and the primary sits at index 1, it is
                // swapped to index 0; for example, [p2, primary] becomes [primary, p2].
                if (filtered.Length == 2 && filtered[1] != null && filtered[1].IsPrimaryPlayer)
                {
                    PlayerController tmp = filtered[0];
                    filtered[0] = filtered[1];
                    filtered[1] = tmp;
                }
                __result = filtered;
                // Writing the filtered array back into the field as well keeps it there for later
                // reads, not just for this one call.
                ___m_players = filtered;
                break;
            }
        }

        /// <summary>
        /// __0 is the requested player index. A negative index while any shadow exists, or while
        /// one is being created, yields null and skips the original lookup; every other index goes
        /// through the game's method.
        /// </summary>
        public static bool ShadowInputPrefix(int __0, ref BraveInput __result)
        {
            if (__0 < 0 && (shadowPlayerSet.Count > 0 || creatingShadowPlayer))
            {
                __result = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// __3 is DoGunScreenShake's PlayerController argument. Shake runs only when the shared
        /// side-effect prefix allows it and that player is not a shadow.
        /// </summary>
        public static bool ShadowGunShakePrefix(PlayerController __3)
        {
            return ShadowEffectVoidPrefix() && !IsShadowPlayer(__3);
        }

        /// <summary>
        /// Same rule as gun shake, but here the player is the instance being asked to vibrate.
        /// </summary>
        public static bool ShadowVibrationPrefix(PlayerController __instance)
        {
            return ShadowEffectVoidPrefix() && !IsShadowPlayer(__instance);
        }

        /// <summary>
        /// For a gun whose current owner is a shadow, Reload is skipped and reports false. A null
        /// gun instance lets the original run.
        /// </summary>
        public static bool ShadowReloadPrefix(Gun __instance, ref bool __result)
        {
            if (__instance != null && IsShadowPlayer(__instance.CurrentOwner))
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fully replaces Move for shadow projectiles by returning false, steering toward the
        /// owner's aim point instead of reading input. Projectiles that are not shadows run the
        /// original.
        /// </summary>
        public static bool ShadowInputGuidedMovePrefix(InputGuidedProjectile __instance)
        {
            if (__instance == null || !IsShadowProjectile(__instance)) return true;
            bool shouldManeuver = true;
            // While the timer is below dumbfireTime, it advances by the frame time and steering is
            // skipped. For example, dumbfireTime 0.5 with 0.016 s frames starts steering after
            // about 32 frames.
            if (__instance.dumbfireTime > 0f)
            {
                float dumbfireTimer = __instance.m_dumbfireTimer;
                if (dumbfireTimer < __instance.dumbfireTime)
                {
                    __instance.m_dumbfireTimer = dumbfireTimer + BraveTime.DeltaTime;
                    shouldManeuver = false;
                }
            }
            PlayerController owner = __instance.Owner as PlayerController;
            if (shouldManeuver && owner != null && __instance.specRigidbody != null)
            {
                Vector2 aimPoint = new Vector2(owner.unadjustedAimPoint.x, owner.unadjustedAimPoint.y);
                Vector2 toAim = aimPoint - __instance.specRigidbody.UnitCenter;
                // Skips steering when the projectile is within 0.01 units of the aim point, where
                // the direction to aim is too short to give a usable angle.
                if (toAim.sqrMagnitude > 0.0001f)
                {
                    // Atan2 returns radians, which are converted to degrees to match eulerAngles;
                    // for example, toAim (1, 1) gives 45.
                    float desiredAngle = Mathf.Atan2(toAim.y, toAim.x) * 57.29578f;
                    float currentAngle = __instance.transform.eulerAngles.z;
                    // trackingSpeed acts as degrees per second. At 180 with a 0.02 s frame, the
                    // heading turns by at most 3.6 degrees.
                    float nextAngle = Mathf.MoveTowardsAngle(currentAngle, desiredAngle, __instance.trackingSpeed * BraveTime.DeltaTime);
                    __instance.transform.rotation = Quaternion.Euler(0f, 0f, nextAngle);
                }
            }
            if (__instance.specRigidbody != null && __instance.baseData != null)
            {
                // Velocity is set on every call, even during dumbfire or without an owner, so the
                // projectile keeps flying along its current facing at base speed.
                __instance.specRigidbody.Velocity = __instance.transform.right * __instance.baseData.speed;
                __instance.LastVelocity = __instance.specRigidbody.Velocity;
            }
            return false;
        }

        /// <summary>
        /// Disarms a shadow bore and then opens the effect scope. The scope is closed by the
        /// ShadowProjectileOnDestroyExit finalizer; bores that are not shadows pass through
        /// untouched.
        /// </summary>
        public static void ShadowCerebralBoreOnDestroyPrefix(CerebralBoreProjectile __instance)
        {
            if (__instance != null && IsShadowProjectile(__instance))
            {
                DisarmShadowCerebralBore(__instance, true);
                ShadowProjectileEffectEnter(__instance);
            }
        }

        /// <summary>
        /// Closes the effect scope first and only then drops the projectile from shadow tracking.
        /// </summary>
        public static void ShadowProjectileOnDestroyExit(Projectile __instance)
        {
            ShadowProjectileEffectExit(__instance);
            ForgetShadowProjectile(__instance);
        }

        /// <summary>
        /// For a shadow projectile, the explosion is skipped when doExplosion is off or the
        /// component is disabled. Otherwise, and for every projectile that is not a shadow, the
        /// original runs.
        /// </summary>
        public static bool ShadowExplosiveModifierExplodePrefix(ExplosiveModifier __instance)
        {
            if (__instance != null && __instance.projectile != null && IsShadowProjectile(__instance.projectile))
            {
                if (!__instance.doExplosion || !__instance.enabled)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The slash is skipped when the gun's current owner is a shadow; a null gun lets the
        /// original run.
        /// </summary>
        public static bool ShadowHeroSwordSlashPrefix(Gun __instance)
        {
            return __instance == null || !IsShadowPlayer(__instance.CurrentOwner);
        }
    }
}
