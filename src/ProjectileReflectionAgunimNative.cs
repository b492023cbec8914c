/*
 * Saves and restores the reflection state of a projectile that carries an Agunim reflect
 * component. That state is the private player-reflect counter, read and written through
 * reflection, and the sprite animator's time-scale override. TryComponent first sorts a projectile
 * into one of three cases: no such component (success with nothing to do), exactly one usable
 * component, or a setup that must be refused. TryConfiguration hashes the component's tuning
 * arrays, so a capture carries a fingerprint. TryRestoreStopped writes a capture back only onto a
 * component whose arrays hash the same and whose counter bound still holds. Both entry points turn
 * any exception into a false result.
 */
using System.Collections.Concurrent;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    internal static class ProjectileReflectionAgunimNative
    {
        /// <summary>
        /// Looked up once through Harmony's AccessTools. TryComponent refuses a null, static or
        /// non-int result, so the later int cast of GetValue and the SetValue call are only reached
        /// for an instance int field.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PlayerReflectsField = AccessTools.Field(typeof(AgunimReflectProjectile), "m_playerReflects");

        internal static bool IsReflectable(Projectile projectile)
        {
            return projectile != null && projectile.GetComponent<AgunimReflectProjectile>() != null;
        }

        private static bool TryComponent(Projectile projectile, out AgunimReflectProjectile component)
        {
            component = null;
            // A null projectile, or one whose GameObject is inactive in the hierarchy, is refused
            // outright.
            if (projectile == null || !projectile.gameObject.activeInHierarchy)
                return false;
            AgunimReflectProjectile[] found = projectile.GetComponents<AgunimReflectProjectile>();
            // No component counts as success with a null component, which callers read as a
            // projectile with no reflection state to carry.
            if (found.Length == 0)
                return true;
            // Capture and restore must touch exactly one known counter and the animator's time
            // scale. For that reason, two or more components, a subclass instance, a missing
            // sprite animator or an unusable counter field all fail.
            if (found.Length != 1 || found[0] == null || found[0].GetType() != typeof(AgunimReflectProjectile) ||
                projectile.spriteAnimator == null || PlayerReflectsField == null ||
                PlayerReflectsField.FieldType != typeof(int) || PlayerReflectsField.IsStatic)
                return false;
            component = found[0];
            return true;
        }

        private static bool TryConfiguration(AgunimReflectProjectile component, out uint hash)
        {
            hash = 0;
            // A null bounce array, or a null array or non-finite entry among the five float
            // arrays, leaves the configuration unhashable and fails the caller.
            if (component.NumBounces == null)
                return false;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
            {
                // Each array is written length first, so the same values divided differently
                // between arrays produce different bytes. The float arrays follow in a fixed
                // order.
                writer.Write(component.NumBounces.Length);
                foreach (int value in component.NumBounces) writer.Write(value);
                float[][] arrays = new float[][] {
                    component.SpeedIncreases,
                    component.AnimSpeedMultipliers,
                    component.BossReflectSpreads,
                    component.PlayerReflectFriction,
                    component.BossReflectFriction };
                foreach (float[] array in arrays)
                {
                    if (array == null)
                        return false;
                    writer.Write(array.Length);
                    foreach (float raw in array)
                    {
                        float value = (float)raw;
                        if (float.IsNaN(value) || float.IsInfinity(value))
                            return false;
                        writer.Write(value);
                    }
                }
                hash = ProjectileReflectionObservationCodec.Hash(stream.ToArray());
                return true;
            }
        }

        private static bool CounterFits(AgunimReflectProjectile component, int count)
        {
            // The counter must lie between zero and the length of each of these three arrays; with
            // lengths 3, 4 and 5, values 0 to 3 pass. The null checks on these arrays already ran
            // in TryConfiguration, which every caller performs first.
            return count >= 0 && count <= component.SpeedIncreases.Length &&
                count <= component.AnimSpeedMultipliers.Length &&
                count <= component.PlayerReflectFriction.Length;
        }

        internal static bool TryCapture(Projectile projectile, out ProjectileReflectionAgunimState state)
        {
            state = null;
            try
            {
                AgunimReflectProjectile component;
                if (!TryComponent(projectile, out component))
                    return false;
                // Success with state still null means the projectile has no reflect component.
                if (component == null)
                    return true;
                uint hash;
                if (!TryConfiguration(component, out hash))
                    return false;
                ProjectileReflectionAgunimState capture = new ProjectileReflectionAgunimState(
                    (int)PlayerReflectsField.GetValue(component),
                    projectile.spriteAnimator.OverrideTimeScale,
                    hash);
                // A capture that fails either IsValid or the counter range is discarded instead of
                // being returned partly checked.
                if (!capture.IsValid || !CounterFits(component, capture.PlayerReflects))
                    return false;
                state = capture;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryRestoreStopped(Projectile projectile, ProjectileReflectionAgunimState state)
        {
            try
            {
                // Restore applies only while both the projectile and its rigidbody are disabled,
                // so the counter and time scale are written to a stopped projectile.
                if (projectile == null || projectile.enabled || projectile.specRigidbody == null ||
                    projectile.specRigidbody.enabled)
                    return false;
                AgunimReflectProjectile component;
                if (!TryComponent(projectile, out component))
                    return false;
                // Without a component, success requires that nothing was captured either; a
                // non-null state for a component-less projectile fails.
                if (component == null)
                    return state == null;
                uint hash;
                // The order of this chain matters: TryConfiguration runs before CounterFits, so
                // CounterFits never meets a null array. A hash mismatch means the tuning differs
                // from the captured one, and nothing is written.
                if (state == null || !state.IsValid || !TryConfiguration(component, out hash) ||
                    state.ConfigurationHash != hash || !CounterFits(component, state.PlayerReflects))
                    return false;
                tk2dSpriteAnimator animator = projectile.spriteAnimator;
                if (animator == null)
                    return false;
                PlayerReflectsField.SetValue(component, state.PlayerReflects);
                animator.OverrideTimeScale = state.AnimationTimeScale;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
