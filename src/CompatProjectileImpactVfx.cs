/*
 * Classifies projectile impact effects and decides whether one should be captured and emitted.
 * ShouldCapture gates capture on session and ownership state, and CanEmitAndMark keeps a
 * per-projectile byte mask so that each kind fires at most once and nothing fires after a terminal
 * effect.
 */
namespace EtgMultiplayer
{
    internal static class CompatProjectileImpactVfxKind
    {
        internal const byte TileHorizontal = 1;
        internal const byte TileVertical = 2;
        internal const byte Enemy = 3;
        internal const byte Object = 4;
        internal const byte DieInAir = 5;
        internal const byte DieInAirEarly = 6;
        internal const byte ProjectileDeath = 7;
        /// <summary>
        /// Valid kinds are 1-7, and kinds 5-7 count as death kinds.
        /// </summary>
        internal static bool IsValid(byte kind) { return kind >= TileHorizontal && kind <= ProjectileDeath; }
        internal static bool IsDeath(byte kind) { return kind >= DieInAir && kind <= ProjectileDeath; }
    }

    internal static class CompatProjectileImpactVfxGuard
    {
        internal static bool ShouldCapture(bool sessionActive, bool isLocalPrimaryOwner, bool isShadowProjectile, bool isShadowPlayer, int shadowActionDepth, int shadowEffectDepth, int replayDepth, bool shadowDrawsPlayerShot, bool suppressHitEffects)
        {
            // Capture happens only with an active session, local primary ownership, no shadow
            // projectile or player, all three depths at zero and no suppression.
            if (!sessionActive || !isLocalPrimaryOwner) return false;
            if (isShadowProjectile || isShadowPlayer) return false;
            if (shadowActionDepth > 0 || shadowEffectDepth > 0 || replayDepth > 0) return false;
            if (shadowDrawsPlayerShot || suppressHitEffects) return false;
            return true;
        }
    }

    internal static class CompatProjectileImpactVfxRules
    {
        internal const byte FlagPlayProjectileDeathVfx = 1;
        internal const byte FlagMidairInheritsRotation = 2;
        internal const byte FlagFlipX = 4;
        internal const byte FlagFlipY = 8;
        internal const byte ValidFlagsMask = FlagPlayProjectileDeathVfx | FlagMidairInheritsRotation | FlagFlipX | FlagFlipY;
        internal const byte TerminalMaskBit = 128;

        internal static bool CanEmitAndMark(ref byte mask, byte kind, byte flags)
        {
            if (!CompatProjectileImpactVfxKind.IsValid(kind)) return false;
            // Kind k uses bit k-1, so kind 1 maps to 1 and kind 7 maps to 64. That leaves bit 128
            // free for the terminal mark.
            byte bit = (byte)(1 << (kind - 1));
            if ((mask & bit) != 0) return false;
            if ((mask & TerminalMaskBit) != 0) return false;
            mask |= bit;
            // A death kind or the death-effect flag sets the terminal bit. For example, kind 5
            // sets 16 | 128, after which every later call returns false.
            if (CompatProjectileImpactVfxKind.IsDeath(kind) || (flags & FlagPlayProjectileDeathVfx) != 0) mask |= TerminalMaskBit;
            return true;
        }
    }
}
