/*
 * Holds the byte codes that describe an enemy death (flag bits, corpse policies, death variants
 * and status bits) and picks the death clip to play on the enemy's sprite animator. Angles travel
 * as one byte in 1.40625-degree steps, with 255 kept free to mean no angle; QuantiseAngle, AngleOf
 * and FacingFor convert between the two forms. Resolve tries, in order, a named override clip, a
 * directional death animation, a clip chosen by angle, and finally a clip looked up by a fixed
 * name, and it reports which route won.
 */
namespace EtgMultiplayer
{
    // Death-profile constants and death-clip resolution.
    internal static class EnemyDeathProfiles
    {
        /// <summary>
        /// Reserved to mean "no angle". QuantiseAngle never produces it, and Resolve skips both
        /// angle-based routes when given it.
        /// </summary>
        public const byte AngleUnknown = 0xff;
        /// <summary>
        /// Each flag value is a distinct bit, so flags can be combined.
        /// </summary>
        public const byte FlagManualShow = 1;
        public const byte FlagCorpse = 2;
        public const byte FlagDisplacerImage = 8;
        public const byte FlagExplosion = 4;
        // ORed death-animation selectors.
        public const byte FlagBulletScriptDeath = 0x40;
        public const byte FlagDodgeRollDeath = 0x80;
        public const byte CorpseNone = 0;
        public const byte CorpseVisualOnly = 1;
        public const byte CorpseAuthoritative = 2;
        public const byte VariantNormal = 0;
        public const byte VariantFreeze = 1;
        public const byte VariantShatter = 2;
        public const byte VariantQuickShatter = 3;
        public const byte VariantDissolve = 4;
        public const byte StatusFrozen = 1 << 0;
        public const byte StatusBurning = 1 << 1;
        public const byte StatusPoisoned = 1 << 2;
        public const byte TintDeathTint = 1;
        public const int WireRecordSize = 14;

        /// <summary>
        /// Any value other than the four named variants, including VariantNormal, reads as normal.
        /// </summary>
        public static string VariantName(byte variant)
        {
            switch (variant)
            {
                case VariantDissolve:
                    return "dissolve";
                case VariantQuickShatter:
                    return "quickshatter";
                case VariantShatter:
                    return "shatter";
                case VariantFreeze:
                    return "freeze";
                default:
                    return "normal";
            }
        }

        /// <summary>
        /// Unknown policies print as a question mark followed by the number; for example, 7 gives
        /// ?7.
        /// </summary>
        public static string CorpsePolicyName(byte policy)
        {
            switch (policy)
            {
                case CorpseAuthoritative:
                    return "Authoritative";
                case CorpseVisualOnly:
                    return "VisualOnly";
                case CorpseNone:
                    return "None";
                default:
                    return "?" + policy;
            }
        }

        /// <summary>
        /// Normalises with BraveMathCollege.ClampAngle360, divides by 360/256 and rounds, then
        /// masks with 0xff so that 256 wraps to 0. A normalised 90 gives 64 and 359.5 gives 0. A
        /// result of 255 would collide with AngleUnknown, so it is moved to 254; 358.6 lands there.
        /// </summary>
        public static byte QuantiseAngle(float degrees)
        {
            float clamped = BraveMathCollege.ClampAngle360(degrees);
            int q = UnityEngine.Mathf.RoundToInt(clamped / (360f / 256f)) & 0xff;
            return q == AngleUnknown ? (byte)254 : (byte)q;
        }

        public static float AngleOf(byte quantised)
        {
            return quantised * (360f / 256f);
        }

        public static float FacingFor(byte quantised)
        {
            // Adds half a turn, so the facing points away from the encoded angle: 64 (90 degrees)
            // gives 270.
            return (AngleOf(quantised) + 180f) % 360f;
        }

        /// <summary>
        /// Returns the chosen clip, or null when actor or animator is null or no clip is found.
        /// played reports whether Play succeeded, and directional whether the aiAnimator route won.
        /// path names the route: override, directional, by-angle, legacy, missing, or none for null
        /// inputs. Exceptions from Play are swallowed, so a clip can come back with played false.
        /// </summary>
        public static tk2dSpriteAnimationClip Resolve(AIActor actor,
            HealthHaver health, tk2dSpriteAnimator animator, byte angle,
            out bool played, out bool directional, out string path,
            byte flags = 0)
        {
            played = false;
            directional = false;
            path = "none";
            tk2dSpriteAnimationClip clip = null;
            if (actor == null || animator == null)
            {
                return null;
            }

            // Named death override, falling through to the normal chain when
            // none is set or the clip is missing.
            string named = (flags & FlagDodgeRollDeath) != 0
                ? actor.OverrideDodgeRollDeath
                : health == null
                    ? null
                    : (flags & FlagBulletScriptDeath) != 0
                        ? health.overrideDeathAnimBulletScript
                        : health.overrideDeathAnimation;
            // The dodge-roll flag takes precedence over the bullet-script flag. Without a
            // HealthHaver, only the dodge-roll override can apply.
            if (!string.IsNullOrEmpty(named))
            {
                clip = animator.GetClipByName(named);
                if (clip != null)
                {
                    path = "override";
                    try
                    {
                        animator.Play(clip);
                        played = true;
                    }
                    catch
                    {
                        played = false;
                    }
                    return clip;
                }
            }

            // Probing the aiAnimator is wrapped in a try, so a failure only disables the
            // directional route.
            bool has = false;
            try
            {
                has = actor.aiAnimator != null && actor.aiAnimator.HasDirectionalAnimation("death");
            }
            catch
            {
            }
            if (has && angle != AngleUnknown)
            {
                try
                {
                    // Facing is set only when it was not already locked, and the lock stays on
                    // afterwards, so an existing locked facing wins over the transmitted angle.
                    if (!actor.aiAnimator.LockFacingDirection)
                    {
                        actor.aiAnimator.LockFacingDirection = true;
                        actor.aiAnimator.FacingDirection = FacingFor(angle);
                    }
                    if (actor.aiAnimator.PlayUntilCancelled("death", false, null, -1f, false))
                    {
                        // If the directional play reports success but the animator has no current
                        // clip, control falls through to the by-angle route.
                        clip = animator.CurrentClip;
                        if (clip != null)
                        {
                            path = "directional";
                            directional = true;
                            played = true;
                            return clip;
                        }
                    }
                }
                catch
                {
                }
            }

            if (health != null && angle != AngleUnknown)
            {
                // The decoded angle is shifted by 22.5 degrees and normalised before the lookup;
                // angle 64 (90 degrees) asks for 112.5.
                clip = health.GetDeathClip(BraveMathCollege.ClampAngle360(AngleOf(angle) + 22.5f));
                if (clip != null)
                {
                    path = "by-angle";
                    try
                    {
                        animator.Play(clip);
                        played = true;
                    }
                    catch
                    {
                        played = false;
                    }
                    return clip;
                }
            }

            // The last resort looks up "die", then "death", without playing either, so played
            // stays false on this route.
            clip = animator.GetClipByName("die");
            if (clip == null)
            {
                clip = animator.GetClipByName("death");
            }
            path = clip != null ? "legacy" : "missing";
            return clip;
        }
    }
}
