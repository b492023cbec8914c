/*
 * On a client, keeps the look of host-driven replica enemies in step with their snapshot state,
 * and separately samples how the local player touched a pressure plate. TickReplicaVisualStack
 * walks enemyStates each tick. For each enemy it gets or builds a cached ReplicaStackView through
 * ReplicaStackViewFor, works out gun and hand visibility, and pushes pose, weapon stack, shadow
 * sprite and silhouette through the Apply helpers, then prunes the view cache.
 * SamplePressureContact fills a PressureContact from collision data, or from a deferred
 * collider-pair lookup when there is none, and leaves it on the scope.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        /// <summary>Client, each world tick: every replica enemy of this floor shows its gun and
        /// hands as the host's snapshot says (hidden bits), except while its current clip holds
        /// the weapons or a boss intro runs; its gun pose, shadow sprite and silhouette follow.
        /// Views of enemies that are gone are pruned every 2 s.</summary>
        private void TickReplicaVisualStack(float dt)
        {
            if (!IsClient || !sessionStarted) return;
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
            {
                EnemyState state = pair.Value;
                // Enemies on other floors and entries without a live actor are skipped, so their
                // views are neither built nor updated here.
                if (state == null || state.actor == null || state.floor != myFloor) continue;
                try
                {
                    ReplicaStackView view = ReplicaStackViewFor(pair.Key, state);
                    string clip = ReplicaClipName(view, state);
                    bool intro = ReplicaBossIntroRunning(pair.Key);
                    bool held = ReplicaClipHoldsWeapons(view, clip);
                    // Both flags need the snapshot's visible bit and no boss intro; within that, a
                    // clip that holds the weapons overrides the hidden bit. Example: visible, no
                    // intro, gunHidden true and held true gives a shown gun; the same with held
                    // false hides it.
                    bool gunVisible = state.visible && !intro && (held || !state.gunHidden);
                    bool handVisible = state.visible && !intro && (held || !state.handHidden);
                    // The pose is applied every tick, unlike the weapon stack below, which is only
                    // touched on a change.
                    ApplyReplicaEnemyGunPose(view, state, handVisible);
                    // Reapplies only when the wanted state differs from what was last applied, or
                    // when the rendered weapons disagree with the wanted gun state, which catches
                    // renderers toggled elsewhere since the last apply.
                    if (gunVisible != view.gunShown || handVisible != view.handShown || ReplicaWeaponsRendered(view) != gunVisible)
                    {
                        ApplyReplicaWeaponStack(view, gunVisible, handVisible);
                        view.gunShown = gunVisible;
                        view.handShown = handVisible;
                    }
                    ApplyReplicaShadowSprite(view, state);
                    // The silhouette shadow is asked for only for a visible enemy outside an
                    // intro; the second flag is true only during an intro on an actor that has an
                    // IntroDummy renderer.
                    ApplyReplicaSilhouette(view, SilhouetteShadowEnabled(pair.Key, state.visible && !intro),
                        intro && view.introShadowDummy != null, clip);
                }
                catch (Exception ex)
                {
                    // Failures are contained per enemy, so one broken replica does not stop the
                    // loop; only the first ReplicaStackChangeLogCap failures are logged, counted
                    // across all enemies.
                    if (replicaStackLogged < ReplicaStackChangeLogCap)
                    {
                        replicaStackLogged++;
                        LogBoth("replica visual stack failed id=" + pair.Key + ": " + ex.GetType().Name + " " + ex.Message);
                    }
                }
            }
            // Pruning runs once per tick after the loop, with the frame's dt.
            PruneReplicaStackViews(dt);
        }

        /// <summary>
        /// Returns the cached view while it still points at the same actor; a new actor under an
        /// old id gets a fresh view that replaces the old entry.
        /// </summary>
        private ReplicaStackView ReplicaStackViewFor(int id, EnemyState state)
        {
            ReplicaStackView view;
            if (replicaStackViews.TryGetValue(id, out view) && view != null && view.actor == state.actor) return view;
            AIActor actor = state.actor;
            // A null or empty EnemyGuid is stored as "-".
            view = new ReplicaStackView
            {
                id = id, actor = actor, actorGuid = string.IsNullOrEmpty(actor.EnemyGuid) ? "-" : actor.EnemyGuid,
                shooter = actor.aiShooter, animator = actor.spriteAnimator,
                bulletBro = actor.GetComponent<BroController>() != null
            };
            // Resolved once when the view is built, using the bulletBro flag set just above.
            view.heldWeaponClips = ResolveHeldWeaponClips(actor, view.bulletBro);
            PrepareReplicaGunHands(view);
            GameObject shadow = actor.ShadowObject;
            if (shadow != null)
            {
                view.shadow = shadow.GetComponent<Renderer>();
                view.shadowSprite = shadow.GetComponent<tk2dBaseSprite>();
                // hasShadow is true only when the shadow object carries a Renderer; with no
                // ShadowObject both shadow fields keep their defaults.
                view.hasShadow = view.shadow != null;
            }
            // Transform.Find with a plain name looks only at direct children of the actor.
            Transform introDummy = actor.transform.Find("IntroDummy");
            if (introDummy != null)
            {
                view.introShadowDummy = introDummy.GetComponent<Renderer>();
                view.hasIntroShadowDummy = view.introShadowDummy != null;
            }
            view.primed = true;
            replicaStackViews[id] = view;
            return view;
        }

        /// <summary>Client: what the local player's contact with a pressure plate looked like (who
        /// moved into whom, where, the two colliders' pixels), kept on the contact scope for the
        /// door events the contact triggers.</summary>
        private void SamplePressureContact(PressureContactScope scope, SpeculativeRigidbody body, SpeculativeRigidbody plateBody,
                                           CollisionData collision)
        {
            if (scope == null || body == null) return;
            PlayerController player = body.GetComponent<PlayerController>();
            // Only the primary player's contacts are sampled; other bodies, or no GameManager,
            // leave the scope untouched.
            if (player == null || !GameManager.HasInstance || GameManager.Instance.PrimaryPlayer != player) return;
            scope.player = player;
            PressureContact contact = new PressureContact
            {
                playerPosition = player.transform.position,
                sourceTick = SourceMillisNow(),
                frame = Time.frameCount,
                deferred = collision == null
            };
            PixelCollider platePixels = null, playerPixels = null;
            if (collision != null)
            {
                // The player's body can be either side of the collision. When it is MyRigidbody
                // the roles swap, so the player's pixels come from MyPixelCollider and the plate's
                // from OtherPixelCollider.
                contact.inverse = collision.MyRigidbody == body;
                playerPixels = contact.inverse ? collision.MyPixelCollider : collision.OtherPixelCollider;
                platePixels = contact.inverse ? collision.OtherPixelCollider : collision.MyPixelCollider;
                contact.hitPoint = collision.Contact;
                contact.hitNormal = collision.Normal;
                contact.moveX = collision.NewPixelsToMove.x;
                contact.moveY = collision.NewPixelsToMove.y;
                contact.overlap = platePixels != null && playerPixels != null && platePixels.Overlaps(playerPixels);
                ResolvePressureCollisionOrigin(contact, collision, playerPixels);
            }
            else if (plateBody != null && FindDeferredPressurePair(plateBody, body, out platePixels, out playerPixels))
            {
                // Without collision data the contact stays deferred; overlap is set only when
                // FindDeferredPressurePair finds the pair of colliders, which also supplies both
                // pixel sets.
                contact.overlap = true;
            }
            if (playerPixels != null) contact.player = CopyPressurePixels(playerPixels);
            if (platePixels != null) contact.plate = CopyPressurePixels(platePixels);
            scope.contact = contact;
        }
    }
}
