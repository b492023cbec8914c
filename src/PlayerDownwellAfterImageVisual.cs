/*
 * Keeps one standalone tk2dSprite that mirrors a downwell after-image frame. The sprite has its
 * own material, copied from the resolved collection's material and then overridden with the
 * frame's shader, texture transform, render queue and colour and float properties. Apply returns
 * false when the frame can't be shown with the given collection, leaving any existing sprite
 * untouched. It returns true once the frame has been applied or cleared.
 */
using UnityEngine;

namespace EtgMultiplayer {
internal sealed class PlayerDownwellAfterImageVisual {
	internal tk2dSprite Sprite;
	private Material material;
	private string boundGuid;
	private byte boundCharacter, boundShip;
	private tk2dSpriteCollectionData collection;

	internal bool Apply(PlayerDownwellAfterImageWire.Frame frame,
			tk2dSpriteCollectionData resolved) {
		// Flag 32 removes the after-image, and this counts as handled.
		if ((frame.Flags & 32) != 0) {
			Clear();
			return true;
		}
		if ((frame.Flags & 1) == 0 || resolved == null) return false;
		// The collection is rebound only when character, ship or GUID changes. A resolved
		// collection whose GUID differs from the frame's is refused.
		if (collection == null || boundCharacter != frame.Character ||
				boundShip != frame.Ship ||
				boundGuid != frame.CollectionGuid) {
			if (resolved.spriteCollectionGUID != frame.CollectionGuid)
				return false;
			collection = resolved.inst;
			boundGuid = frame.CollectionGuid;
			boundCharacter = frame.Character;
			boundShip = frame.Ship;
		}
		// Bounds-checks the frame's indices against the bound collection before any object is
		// created.
		if (frame.Sprite >= collection.spriteDefinitions.Length ||
				frame.Material >= collection.materialInsts.Length)
			return false;
		if (Sprite == null) {
			Sprite = new GameObject("EtgmPlayerDownwellAfterImage_" +
				frame.Slot + "_" + frame.Source + "_" +
				frame.Instance).AddComponent<tk2dSprite>();
			Sprite.ignoresTiltworldDepth = true;
		}
		// Material override is off while the sprite changes. It is switched to
		// OVERRIDE_MATERIAL_COMPLEX only after the copied material is ready.
		Sprite.OverrideMaterialMode =
			tk2dBaseSprite.SpriteMaterialOverrideMode.NONE;
		Sprite.SetSprite(collection, frame.Sprite);
		var definition = collection.materialInsts[frame.Material];
		// The material is created once and reused, and its properties are recopied from the
		// definition on every Apply.
		if (material == null) material = new Material(definition);
		material.CopyPropertiesFromMaterial(definition);
		material.shader = ShaderCache.Acquire(frame.Shader);
		material.mainTexture = definition.mainTexture;
		material.mainTextureScale = frame.TextureScale;
		material.mainTextureOffset = frame.TextureOffset;
		material.renderQueue = frame.RenderQueue;
		material.SetColor("_DashColor", frame.DashColor);
		material.SetColor("_OverrideColor", frame.OverrideColor);
		material.SetFloat("_Opacity", frame.Opacity);
		material.SetFloat("_EmissivePower", frame.Emission);
		material.SetFloat("_EmissiveColorPower", frame.EmissiveColorPower);
		material.SetFloat("_Perpendicular", frame.PerpendicularValue);
		Sprite.OverrideMaterialMode =
			tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_COMPLEX;
		Sprite.renderer.sharedMaterial = material;
		Sprite.transform.position = frame.Position;
		Sprite.transform.rotation = Quaternion.Euler(frame.Euler);
		Sprite.transform.localScale = frame.TransformScale;
		Sprite.scale = frame.SpriteScale;
		Sprite.color = frame.Color;
		Sprite.HeightOffGround = frame.Height;
		Sprite.FlipX = (frame.Flags & 64) != 0;
		Sprite.FlipY = (frame.Flags & 128) != 0;
		Sprite.IsPerpendicular = (frame.Flags & 256) != 0;
		Sprite.gameObject.layer = (int)frame.Layer;
		Sprite.renderer.sortingLayerID = frame.SortingLayer;
		Sprite.renderer.sortingOrder = frame.SortingOrder;
		Sprite.ForceRotationRebuild();
		// The sprite is posed even when hidden, and it renders only when flag 2 is set.
		Sprite.renderer.enabled = (frame.Flags & 2) != 0;
		return true;
	}

	/// <summary>
	/// Destroys both objects so the next Apply creates them afresh.
	/// </summary>
	internal void Clear() {
		if (Sprite != null) Object.Destroy(Sprite.gameObject);
		if (material != null) Object.Destroy(material);
		Sprite = null;
		material = null;
	}
}
}
