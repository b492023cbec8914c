/*
 * Runs host-side coroutines that play out item effects over time: a heated table area, a temporary
 * enemy shrink, a player-centred aura, a radial slow for enemies that appear mid-effect, and a
 * relodestone pull on enemy projectiles. Each routine does its work once per frame and yields with
 * null until its time runs out or its loop condition fails. Several loop conditions re-check
 * hosting, sessionStarted, IsClient, the current dungeon or the owner's floor, so an effect ends
 * when the session or the floor changes. The table and aura routines save
 * applyingEffectAttributionSlot, set it to the owning slot around each ApplyActionToNearbyEnemies
 * call, and restore it afterwards.
 */
using BepInEx;
using Dungeonator;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using UnityEngine;

#pragma warning disable 0618

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
    /// <summary>
    /// Heats the area around a flipped table for the prefab's TableHeatDuration. With the synergy
    /// it uses the synergy radius, and the synergy effect if the prefab has one. A HeatIndicator
    /// VFX is shown while the heat lasts. The room is looked up once from the rounded table cell,
    /// so only enemies in that room are affected.
    /// </summary>
    private IEnumerator HostTableTechHeatRoutine(Dungeon dungeon, Vector2 position, TableFlipItem prefab, bool hasSynergy, int slot)
    {
        if (dungeon == null || dungeon.data == null || prefab == null)
        {
            yield break;
        }
        // Rounding puts the table in one cell; a cell that is out of bounds, or that has no room,
        // ends the routine before any VFX is spawned.
        IntVector2 tableCell = position.ToIntVector2(VectorConversions.Round);
        if (!dungeon.data.CheckInBoundsAndValid(tableCell.x, tableCell.y))
        {
            yield break;
        }
        RoomHandler room = dungeon.data.GetAbsoluteRoomFromPosition(tableCell);
        if (room == null)
        {
            yield break;
        }
        float radius = hasSynergy ? prefab.TableHeatSynergyRadius : prefab.TableHeatRadius;
        float duration = prefab.TableHeatDuration;
        GameActorHealthEffect effect = hasSynergy && prefab.TableHeatSynergyEffect != null
            ? (GameActorHealthEffect)prefab.TableHeatSynergyEffect
            : (GameActorHealthEffect)prefab.TableHeatEffect;
        HeatIndicatorController indicator = null;
        GameObject hazardPrefab = ResourceCache.Acquire("Global VFX/HeatIndicator") as GameObject;
        if (hazardPrefab != null)
        {
            GameObject indicatorObject = UnityEngine.Object.Instantiate<GameObject>(hazardPrefab, position.ToVector3ZisY(0f), Quaternion.identity);
            indicator = indicatorObject != null ? indicatorObject.GetComponent<HeatIndicatorController>() : null;
            if (indicator != null)
            {
                // The indicator's radius matches the radius used for damage, so the visible area
                // lines up with the affected area.
                indicator.CurrentRadius = radius;
            }
        }
        // The distance argument is ignored. The effect is reapplied every frame with that frame's
        // delta time, so its total adds up over the duration.
        Action<AIActor, float> tickTablecloth = delegate (AIActor actor, float d)
        {
            if (actor != null && effect != null)
            {
                actor.ApplyEffect(effect, BraveTime.DeltaTime, null);
            }
        };
        float elapsed = 0f;
        // The routine also stops early when the game's current dungeon is no longer the one passed
        // in, for example after a floor change.
        while (elapsed < duration && dungeon != null && GameManager.HasInstance && GameManager.Instance.Dungeon == dungeon)
        {
            elapsed += BraveTime.DeltaTime;
            // The previous slot is saved and restored in finally, so an exception inside the enemy
            // callback cannot leave this slot set for later callers.
            int priorSlot = applyingEffectAttributionSlot;
            applyingEffectAttributionSlot = slot;
            try
            {
                room.ApplyActionToNearbyEnemies(position, radius, tickTablecloth);
            }
            finally
            {
                applyingEffectAttributionSlot = priorSlot;
            }
            yield return null;
        }
        // EndEffect runs on normal exit and on an early exit from the loop, but not when the
        // routine returns before the indicator is spawned.
        if (indicator != null)
        {
            indicator.EndEffect();
        }
    }
    /// <summary>
    /// Shrinks one enemy toward the prefab's TargetScale, holds it, then regrows it to its starting
    /// scale. While this runs it dazes the enemy, divides its knockback weight by 3 and scales the
    /// damage it takes. The routine is static and touches only the target, so it keeps no state on
    /// the plugin.
    /// </summary>
    private static IEnumerator HostShrinkEnemyRoutine(AIActor target, ShrinkEnemiesInRoomItem prefab)
    {
        if (target == null || prefab == null)
        {
            yield break;
        }
        // The starting scale and layers are captured first, because the restore step at the end
        // puts back exactly these values.
        Vector2 baseScale = target.EnemyScale;
        int originalActorLayer = ((Component)target).gameObject.layer;
        int originalOutlineLayer = originalActorLayer;
        bool depixelates = prefab.DepixelatesTargets;
        if (depixelates)
        {
            int unpixelatedLayer = LayerMask.NameToLayer("Unpixelated");
            ((Component)target).gameObject.layer = unpixelatedLayer;
            if (target.sprite != null)
            {
                // ChangeOutlineLayer returns the outline's previous layer, which is kept for the
                // restore step. Without a sprite, the actor's layer is used in its place.
                originalOutlineLayer = SpriteOutlineManager.ChangeOutlineLayer(target.sprite, unpixelatedLayer);
            }
        }
        target.ClearPath();
        DazedBehavior dazedBehavior = new DazedBehavior();
        dazedBehavior.PointReachedPauseTime = 0.5f;
        dazedBehavior.PathInterval = 0.5f;
        // The flags record which changes were actually made, so the restore step only reverses
        // those changes.
        bool reduceKnockbackWeight = target.knockbackDoer != null;
        if (reduceKnockbackWeight)
        {
            target.knockbackDoer.weight /= 3f;
        }
        bool modifyDamageMultiplier = target.healthHaver != null;
        if (modifyDamageMultiplier)
        {
            target.healthHaver.AllDamageMultiplier *= prefab.DamageMultiplier;
        }
        if (target.behaviorSpeculator != null)
        {
            // The daze behavior is inserted first in OverrideBehaviors. The same instance is
            // removed later, so no other override is touched.
            target.behaviorSpeculator.OverrideBehaviors.Insert(0, dazedBehavior);
            target.behaviorSpeculator.RefreshBehaviors();
        }
        float elapsed = 0f;
        while (target != null && elapsed < prefab.ShrinkTime)
        {
            // LocalDeltaTime is the actor's own time step, so the phases follow the enemy's local
            // time scale rather than the global clock.
            elapsed += target.LocalDeltaTime;
            // Vector2.Lerp clamps t to 0..1. With ShrinkTime 0.5 and a last step that reaches
            // elapsed 0.52, t is 1.04 and the scale lands exactly on TargetScale. If a phase's
            // time is 0, its loop does not run.
            target.EnemyScale = Vector2.Lerp(baseScale, prefab.TargetScale, elapsed / prefab.ShrinkTime);
            yield return null;
        }
        elapsed = 0f;
        while (target != null && elapsed < prefab.HoldTime)
        {
            elapsed += target.LocalDeltaTime;
            yield return null;
        }
        elapsed = 0f;
        while (target != null && elapsed < prefab.RegrowTime)
        {
            elapsed += target.LocalDeltaTime;
            target.EnemyScale = Vector2.Lerp(prefab.TargetScale, baseScale, elapsed / prefab.RegrowTime);
            yield return null;
        }
        // Unity's null check is also true for a destroyed actor, so an enemy killed mid-effect is
        // not restored.
        if (target != null)
        {
            if (reduceKnockbackWeight && target.knockbackDoer != null)
            {
                target.knockbackDoer.weight *= 3f;
            }
            if (modifyDamageMultiplier && target.healthHaver != null)
            {
                target.healthHaver.AllDamageMultiplier /= prefab.DamageMultiplier;
            }
            if (target.behaviorSpeculator != null)
            {
                target.behaviorSpeculator.OverrideBehaviors.Remove(dazedBehavior);
                target.behaviorSpeculator.RefreshBehaviors();
            }
            if (depixelates)
            {
                ((Component)target).gameObject.layer = originalActorLayer;
                if (target.sprite != null)
                {
                    SpriteOutlineManager.ChangeOutlineLayer(target.sprite, originalOutlineLayer);
                }
            }
        }
    }
    /// <summary>
    /// Applies an aura synergy's status effects around a remote player for a given duration, one
    /// frame at a time. The room is looked up again each frame from the remote player's position,
    /// so the aura follows them between rooms.
    /// </summary>
    private IEnumerator HostAuraSynergyRoutine(Dungeon dungeon, Peer remote, int slot, AuraSynergyProcessor proc, float duration)
    {
        if (dungeon == null || remote == null || proc == null || duration <= 0f)
        {
            yield break;
        }
        Action<AIActor, float> processAura = delegate (AIActor enemy, float dist)
        {
            if (enemy == null)
            {
                return;
            }
            if (proc.DoPoison && proc.PoisonEffect != null)
            {
                // Freeze is applied with the frame's delta time, so it builds up over the frames;
                // poison, burn, charm and slow are applied with a fixed 1 every frame.
                enemy.ApplyEffect(proc.PoisonEffect, 1f);
            }
            if (proc.DoFreeze && proc.FreezeEffect != null)
            {
                enemy.ApplyEffect(proc.FreezeEffect, BraveTime.DeltaTime);
            }
            if (proc.DoBurn && proc.FireEffect != null)
            {
                enemy.ApplyEffect(proc.FireEffect, 1f);
            }
            if (proc.DoCharm && proc.CharmEffect != null)
            {
                enemy.ApplyEffect(proc.CharmEffect, 1f);
            }
            if (proc.DoSlow && proc.SpeedEffect != null)
            {
                enemy.ApplyEffect(proc.SpeedEffect, 1f);
            }
            if (proc.DoStun && enemy.behaviorSpeculator != null)
            {
                // An enemy that is already stunned gets UpdateStun instead of a new Stun.
                if (enemy.behaviorSpeculator.IsStunned)
                {
                    enemy.behaviorSpeculator.UpdateStun(proc.StunDuration);
                }
                else
                {
                    enemy.behaviorSpeculator.Stun(proc.StunDuration, true);
                }
            }
        };
        float elapsed = 0f;
        // The aura stops when hosting or the session ends, when this instance becomes a client,
        // when the dungeon changes, when the slot disconnects, or when the remote player has no
        // position or is on a different floor than the host.
        while (elapsed < duration && hosting && sessionStarted && !IsClient &&
               GameManager.HasInstance && GameManager.Instance.Dungeon == dungeon &&
               CoopSlotConnected(slot) &&
               remote.hasPos && remote.floor == hostFloorCounter)
        {
            elapsed += BraveTime.DeltaTime;
            RoomHandler room = RemoteRoomAt(remote, dungeon);
            // No room at the remote player's position skips the frame but keeps the timer running.
            if (room != null)
            {
                int priorSlot = applyingEffectAttributionSlot;
                applyingEffectAttributionSlot = slot;
                try
                {
                    room.ApplyActionToNearbyEnemies(remote.netPos, proc.AuraRadius, processAura);
                }
                finally
                {
                    applyingEffectAttributionSlot = priorSlot;
                }
            }
            yield return null;
        }
    }

        // Applies the remaining part of an active radial slow to enemies that
        // register in the room while the slow is still running.
        private IEnumerator HostRadialSlowNewEnemiesRoutine(RoomHandler targetRoom, Vector2 center, float radius,
            float inTime, float holdTime, float outTime, float timeModifier)
        {
            float totalDuration = inTime + holdTime + outTime;
            if (targetRoom == null || totalDuration <= 0f) { yield break; }
            float elapsed = 0f;
            float sqrRadius = radius * radius;
            Action<AIActor> onNewEnemy = delegate(AIActor actor)
            {
                if (!hosting || IsClient || !sessionStarted) { return; }
                if (actor == null || !actor.IsNormalEnemy || actor.healthHaver == null ||
                    actor.healthHaver.IsDead || actor.IsGone) { return; }
                // Enemies are tested once, at the moment they register; the squared distance is
                // compared so no square root is needed.
                if ((actor.CenterPosition - center).sqrMagnitude > sqrRadius) { return; }
                // With in 1, hold 2 and out 1 (total 4), an enemy that registers at elapsed 0.5
                // gets 0.5/2/1; at elapsed 2 it gets 0/1/1; at elapsed 3.5 it gets 0/0/0.5. Its
                // slow therefore ends with the main slow.
                float remainingIn = Mathf.Max(0f, inTime - elapsed);
                float remainingHold = elapsed < inTime
                    ? holdTime
                    : Mathf.Max(0f, holdTime - (elapsed - inTime));
                float remainingOut = elapsed < inTime + holdTime
                    ? outTime
                    : Mathf.Max(0f, totalDuration - elapsed);
                // The delegate reads elapsed through the closure, so it sees the routine's current
                // time and not the time when it was created. The coroutine runs on the enemy, so
                // the enemy's own slow keeps running after this routine ends.
                actor.StartCoroutine(ComposeRadialSlow(actor, RadialSlowProgram(actor,
                    remainingIn, remainingHold, remainingOut, timeModifier)));
            };
            targetRoom.OnEnemyRegistered += onNewEnemy;
            try
            {
                while (elapsed < totalDuration && hosting && !IsClient &&
                       sessionStarted && GameManager.HasInstance &&
                       GameManager.Instance.Dungeon != null)
                {
                    elapsed += BraveTime.DeltaTime;
                    yield return null;
                }
            }
            finally
            {
                // Unsubscribing in finally means enemies that register after the effect has ended
                // are not slowed.
                targetRoom.OnEnemyRegistered -= onNewEnemy;
            }
        }

        // Host-owned relodestone pull.
        // A per-slot token supersedes stale pulls from older relodestones.
        private IEnumerator HostRelodestonePullRoutine(int slot, int token, float duration,
            float effectRadius, float gravitationalForce)
        {
            float elapsed = 0f;
            // The owner is looked up again every frame, and the pull is centred on their networked
            // position.
            while (hostRelodestoneTokens.TryGetValue(slot, out int currentToken) &&
                   currentToken == token && elapsed < duration &&
                   hosting && !IsClient && sessionStarted && !IsCoopDown(slot) &&
                   remotePlayers.TryGetValue(slot, out Peer owner) && owner != null &&
                   owner.hasPos && owner.floor == hostFloorCounter)
            {
                ReadOnlyCollection<Projectile> allProjectiles = StaticReferenceManager.AllProjectiles;
                Vector2 applierCenter = owner.netPos;
                if (allProjectiles != null)
                {
                    // The list is walked from the end, so DieInAir on the current projectile does
                    // not upset the indexes that are still left to visit.
                    for (int i = allProjectiles.Count - 1; i >= 0; i--)
                    {
                        Projectile projectile = allProjectiles[i];
                        // Projectiles owned by a player are skipped, so only enemy or unowned
                        // projectiles are pulled.
                        if (projectile == null || projectile.specRigidbody == null ||
                            projectile.Owner is PlayerController)
                        {
                            continue;
                        }
                        SpeculativeRigidbody projectileBody = projectile.specRigidbody;
                        Vector2 toRelodestone = projectileBody.UnitCenter - applierCenter;
                        float sqrDistance = Vector2.SqrMagnitude(toRelodestone);
                        // Projectiles outside the radius, and those with a BlackHoleDoer, are left
                        // alone.
                        if (sqrDistance >= effectRadius * effectRadius ||
                            projectileBody.GetComponent<BlackHoleDoer>() != null)
                        {
                            continue;
                        }
                        ChainLightningModifier chainLightning =
                            projectile.GetComponent<ChainLightningModifier>();
                        if (chainLightning != null)
                        {
                            // Chain lightning is removed and player collision turned off, so a
                            // captured bullet can no longer hurt the players.
                            UnityEngine.Object.Destroy(chainLightning);
                        }
                        projectile.collidesWithPlayer = false;
                        Vector2 velocity = projectileBody.Velocity;
                        if (velocity == Vector2.zero)
                        {
                            // A stopped projectile is only moved if it is bullet-scripted. It then
                            // gets a speed of 3 toward the centre, or in a random direction if it
                            // sits exactly on the centre.
                            if (!projectile.IsBulletScript)
                            {
                                continue;
                            }
                            Vector2 randomlyLoadedVelocity = applierCenter - projectileBody.UnitCenter;
                            if (randomlyLoadedVelocity == Vector2.zero)
                            {
                                randomlyLoadedVelocity = new Vector2(
                                    UnityEngine.Random.value - 0.5f, UnityEngine.Random.value - 0.5f);
                            }
                            velocity = randomlyLoadedVelocity.normalized * 3f;
                        }
                        // A squared distance below 0.75 (about 0.87 units) destroys the projectile
                        // in the air instead of pulling it.
                        if (sqrDistance < 0.75f)
                        {
                            projectile.DieInAir(false, true, true, false);
                            continue;
                        }
                        float distance = Mathf.Sqrt(sqrDistance);
                        float closeness = Mathf.Clamp01(1f - distance / effectRadius);
                        // The pull gets stronger closer to the centre. With effectRadius 10 and a
                        // distance of 5, closeness is 0.5, so acceleration is a quarter of
                        // gravitationalForce.
                        float acceleration = gravitationalForce * closeness * closeness;
                        Vector2 toward = (applierCenter - projectileBody.UnitCenter).normalized;
                        float deltaTime = Mathf.Clamp(BraveTime.DeltaTime, 0f, 0.02f);
                        Vector2 deltaVelocity = toward * acceleration * deltaTime;
                        Vector2 newVelocity = velocity + deltaVelocity;
                        // On a frame longer than 0.02 s the new velocity is scaled down; at 0.04 s
                        // it is halved. Together with the clamped delta time, this keeps one long
                        // frame from making a large jump.
                        if (BraveTime.DeltaTime > 0.02f && BraveTime.DeltaTime > 0f)
                        {
                            newVelocity *= 0.02f / BraveTime.DeltaTime;
                        }
                        projectileBody.Velocity = newVelocity;
                        if (projectile.IsBulletScript)
                        {
                            // Bullet-script control is removed so the script does not override the
                            // velocity set here.
                            projectile.RemoveBulletScriptControl();
                        }
                        if (newVelocity != Vector2.zero)
                        {
                            projectile.Direction = newVelocity.normalized;
                            // Speed never drops below 3, and the body velocity is rebuilt from
                            // Direction and Speed so the three stay consistent.
                            projectile.Speed = Mathf.Max(3f, newVelocity.magnitude);
                            projectileBody.Velocity = projectile.Direction * projectile.Speed;
                            if (projectile.shouldRotate && (newVelocity.x != 0f || newVelocity.y != 0f))
                            {
                                float angle = BraveMathCollege.Atan2Degrees(projectile.Direction);
                                // A rotation is only applied when the angle and the quaternion are
                                // valid numbers.
                                if (!float.IsNaN(angle) && !float.IsInfinity(angle))
                                {
                                    Quaternion rotation = Quaternion.Euler(0f, 0f, angle);
                                    if (!float.IsNaN(rotation.x) && !float.IsNaN(rotation.y))
                                    {
                                        projectile.transform.rotation = rotation;
                                    }
                                }
                            }
                        }
                    }
                }
                // Time advances after the projectiles are processed, so the pull acts on the frame
                // that reaches the duration, and the token and owner checks run again before the
                // next frame.
                elapsed += BraveTime.DeltaTime;
                yield return null;
            }
        }
    }
}
