/*
 * Mirrors a remote player's battle standard as a local tk2d sprite, driven by decoded
 * PlayerBattleStandardWire frames. Apply either removes everything or reuses one sprite and, for
 * attached frames, a helper anchor on the body's "jetpack" attach point, then copies the frame's
 * sprite, flags, sorting and transform onto it. A change of body or instance number rebuilds the
 * sprite, and Clear destroys both objects and resets that state.
 */
using UnityEngine;

namespace EtgMultiplayer
{
    internal sealed class PlayerBattleStandardVisual
    {
        internal tk2dSprite Sprite;
        /// <summary>
        /// The instance number and body the current sprite was built for; Apply compares them with
        /// each frame to decide whether to rebuild.
        /// </summary>
        private uint instance;
        private tk2dBaseSprite body;
        private Transform anchor;
        internal void Apply(PlayerBattleStandardWire.Frame frame, tk2dBaseSprite finalBody, tk2dSprite template)
        {
            if ((frame.Flags & PlayerBattleStandardWire.Present) == 0) { Clear(); return; }
            if (body != finalBody || instance != frame.Instance) Clear();
            bool attached = (frame.Flags & PlayerBattleStandardWire.Attached) != 0;
            if (attached)
            {
                tk2dSpriteDefinition.AttachPoint jet = null;
                tk2dSpriteDefinition.AttachPoint[] points = finalBody.Collection.GetAttachPoints(finalBody.spriteId);
                if (points != null)
                    foreach (tk2dSpriteDefinition.AttachPoint point in points)
                        if (point.name == "jetpack") { jet = point; break; }
                // Without a jetpack point on the body's current sprite there is nowhere to attach,
                // so the standard is removed.
                if (jet == null) { Clear(); return; }
                if (anchor == null)
                {
                    anchor = new GameObject("EtgmBattleStandardAnchor").transform;
                    anchor.SetParent(finalBody.transform, false);
                }
                // The anchor follows the attach point in body space; when exactly one scale axis
                // is negative the angle's sign flips, so scale (-1, 1) turns 30 degrees into -30.
                anchor.localPosition = Vector3.Scale(jet.position, finalBody.scale);
                anchor.localScale = finalBody.scale;
                anchor.localEulerAngles = new Vector3(0, 0,
                    jet.angle * Mathf.Sign(finalBody.scale.x) * Mathf.Sign(finalBody.scale.y));
            }
            if (Sprite == null)
            {
                Sprite = new GameObject("EtgmBattleStandard_" + frame.Slot).AddComponent<tk2dSprite>();
                Sprite.ignoresTiltworldDepth = true;
                body = finalBody;
                instance = frame.Instance;
            }
            // Attached sprites take Position as an offset from the anchor; detached ones are
            // unparented, so Position is a world position.
            Sprite.transform.SetParent(attached ? anchor : null, false);
            if (Sprite.Collection != template.Collection || Sprite.spriteId != frame.Sprite)
                Sprite.SetSprite(template.Collection, frame.Sprite);
            Sprite.scale = frame.SpriteScale;
            Sprite.FlipX = (frame.Flags & PlayerBattleStandardWire.FlipX) != 0;
            Sprite.FlipY = (frame.Flags & PlayerBattleStandardWire.FlipY) != 0;
            Sprite.IsPerpendicular = (frame.Flags & PlayerBattleStandardWire.Perpendicular) != 0;
            Sprite.HeightOffGround = frame.Height;
            Sprite.color = frame.Color;
            Sprite.gameObject.layer = frame.Layer;
            Sprite.renderer.sortingLayerID = frame.SortingLayer;
            Sprite.renderer.sortingOrder = frame.SortingOrder;
            Sprite.transform.localPosition = frame.Position;
            Sprite.transform.localRotation = Quaternion.Euler(frame.Euler);
            Sprite.transform.localScale = frame.Scale;
            if (attached)
            {
                // Depth comes from height above the body: with the body at y 5 and z 2, the sprite
                // at y 5.5 and Depth 0.1, z becomes 2.6, or 1.6 when the body is perpendicular.
                Vector3 world = Sprite.transform.position;
                float localDepth = world.y - finalBody.transform.position.y;
                world.z = finalBody.transform.position.z + frame.Depth +
                    (finalBody.IsPerpendicular ? -localDepth : localDepth);
                Sprite.transform.position = world;
            }
            Sprite.ForceRotationRebuild();
            Sprite.renderer.enabled = (frame.Flags & PlayerBattleStandardWire.Visible) != 0 && finalBody.renderer.enabled;
        }
        internal void Clear()
        {
            // The renderer is switched off first because Destroy only takes effect at the end of
            // the frame.
            if (Sprite != null) { Sprite.renderer.enabled = false; Object.Destroy(Sprite.gameObject); Sprite = null; }
            if (anchor != null) { Object.Destroy(anchor.gameObject); anchor = null; }
            body = null;
            instance = 0;
        }
    }
}
