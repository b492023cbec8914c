/*
 * Each frame, copies a gun sprite's vertical flip and renderer visibility onto one attached
 * effect, chosen by mode: an idle sprite that is flipped and has its local y mirrored, an idle
 * sprite that is only flipped, or a particle system moved to a base offset or its y-mirror. The
 * fields are assigned from outside. If a reference the mode needs is missing, that frame does
 * nothing, and any exception is swallowed.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    internal sealed class EtgmRemoteGunChildFollower : MonoBehaviour
    {
        internal const byte ModeIdleVfx = 1;
        internal const byte ModeFlipOnly = 2;
        internal const byte ModeParticles = 3;

        internal tk2dBaseSprite gunSprite;
        internal byte mode;
        internal tk2dSpriteAnimator idleAnimator;
        internal tk2dBaseSprite idleSprite;
        internal Transform idleTransform;
        internal ParticleSystem particles;
        internal ParticleSystemRenderer particleRenderer;
        internal Transform particleTransform;
        internal Vector3 particleBaseLocal;

        private void LateUpdate()
        {
            try
            {
                if (gunSprite == null || gunSprite.renderer == null)
                    return;
                bool visible = gunSprite.renderer.enabled;
                bool flipped = gunSprite.FlipY;
                if (mode == ModeIdleVfx && idleSprite != null && idleTransform != null)
                {
                    idleSprite.FlipY = flipped;
                    Vector3 local = idleTransform.localPosition;
                    // Taking the absolute value first ties the sign to the flip instead of
                    // toggling it every frame: y 0.3 becomes -0.3 when flipped and stays -0.3 on
                    // later flipped frames.
                    local.y = Mathf.Abs(local.y) * (flipped ? -1f : 1f);
                    idleTransform.localPosition = local;
                    if (idleSprite.renderer != null)
                        idleSprite.renderer.enabled = visible;
                }
                else if (mode == ModeFlipOnly && idleSprite != null)
                {
                    idleSprite.FlipY = flipped;
                    if (idleSprite.renderer != null)
                        idleSprite.renderer.enabled = visible;
                }
                else if (mode == ModeParticles && particleTransform != null)
                {
                    // Starting from particleBaseLocal keeps the offset from being mirrored twice,
                    // because only the stored base is negated.
                    Vector3 local = particleBaseLocal;
                    if (flipped)
                        local.y = particleBaseLocal.y * -1f;
                    particleTransform.localPosition = local;
                    if (particleRenderer != null)
                        particleRenderer.enabled = visible;
                }
            }
            catch (Exception) { }
        }
    }
}
