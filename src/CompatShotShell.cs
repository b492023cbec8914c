using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Kind 3: a shot record that arrives with no projectile. Only a shell is
    /// rendered for it, built from one shared neutral sprite.
    /// </summary>
    internal static class CompatShotShell
    {
        // Shot-shell kind byte.
        internal const byte Kind = 3;

        // Flag bit 5: the burst had charged shots.
        internal const byte ChargedArt = 32;

        private static tk2dSpriteCollectionData neutral;

        /// <summary>
        /// One neutral sprite collection built from the white texture and shared by
        /// every shell. The random state is saved and restored around the build.
        /// </summary>
        internal static tk2dSprite CreateNeutral(string name)
        {
            // Built once on first use and shared by every shell.
            if (neutral == null)
            {
                Texture2D atlas = Texture2D.whiteTexture;
                // The finally block restores the random state even when the build throws.
                Random.State outer = Random.state;
                try
                {
                    // width * 4 pixels per meter makes the sprite a quarter unit across for any
                    // texture width.
                    neutral = tk2dSpriteCollectionData.CreateFromTexture(atlas,
                        tk2dSpriteCollectionSize.PixelsPerMeter(atlas.width * 4f),
                        new string[] { "shot" }, new Rect[] { new Rect(0f, 0f,
                        atlas.width, atlas.height) }, new Vector2[] { new Vector2(
                        atlas.width * 0.5f, atlas.height * 0.5f) });
                }
                finally { Random.state = outer; }
            }
            return tk2dSprite.AddComponent(new GameObject(name), neutral, 0);
        }

        /// <summary>
        /// Art kind to draw: a shell with a template draws as charged (2) when the
        /// charged flag is set and as plain (1) otherwise; anything else keeps its kind.
        /// </summary>
        internal static byte ArtKind(byte kind, ushort template, byte flags)
        {
            // Template 65535 means no template and keeps kind 3. For example, kind 3 with template
            // 12 and flags 0x20 gives 2, and with flags 0 gives 1.
            if (kind != Kind || template == 65535) return kind;
            return (flags & ChargedArt) == 0 ? (byte)1 : (byte)2;
        }
    }
}
