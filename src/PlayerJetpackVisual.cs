/*
 * Shows a copy of a jetpack template on a remote player. An anchor object is either parented to
 * the player's body sprite at its "jetpack" attach point or left unparented at the origin. The
 * anchor holds an instantiated template whose root, exhaust and floor sprites are posed from the
 * frame's three parts. Animators are removed from the copy so only the frame drives it. A change
 * of body or instance clears and rebuilds everything.
 */
using UnityEngine;

namespace EtgMultiplayer {
internal sealed class PlayerJetpackVisual {
	internal GameObject Root;
	internal tk2dSprite[] Sprites;
	private TileSpriteClipper floorClipper;
	private Transform anchor;
	private tk2dBaseSprite body;
	private uint instance;

	internal void Apply(PlayerJetpackWire.Frame frame, tk2dBaseSprite finalBody,
			GameObject template) {
		// Bit 1 means the jetpack is present, and bit 2 means it is parented to the body.
		if ((frame.Flags & 1) == 0) {
			Clear();
			return;
		}
		if (body != finalBody || instance != frame.Instance) Clear();
		var parented = (frame.Flags & 2) != 0;
		tk2dSpriteDefinition.AttachPoint attachPoint = null;
		if (parented) {
			var points = finalBody.Collection
				.GetAttachPoints(finalBody.spriteId);
			if (points != null)
				foreach (var point in points)
					if (point.name == "jetpack") { attachPoint = point; break; }
			// If the body's current sprite has no "jetpack" attach point, the jetpack is removed.
			if (attachPoint == null) { Clear(); return; }
		}
		if (anchor == null)
			anchor = new GameObject("EtgmJetpackAnchor_" + frame.Slot).transform;
		anchor.SetParent(parented ? finalBody.transform : null, false);
		// The attach point is scaled by the body's sprite scale, and the angle's sign follows the
		// product of the scale signs. With scale.x = -1, scale.y = 1 and an angle of 30, the
		// anchor is at -30 degrees.
		anchor.localPosition = parented ?
			Vector3.Scale(attachPoint.position, finalBody.scale) :
			Vector3.zero;
		anchor.localScale = parented ? finalBody.scale : Vector3.one;
		anchor.localEulerAngles = parented ?
			new Vector3(0, 0, attachPoint.angle *
				Mathf.Sign(finalBody.scale.x) *
				Mathf.Sign(finalBody.scale.y)) : Vector3.zero;
		if (Root == null) {
			// The template must have "exhaust" and "floor" children with tk2dSprite components,
			// and floor needs a TileSpriteClipper. Sprites keeps the order root, exhaust, floor to
			// match the frame's parts.
			Root = Object.Instantiate(template);
			Root.transform.SetParent(anchor, false);
			Sprites = new[] { Root.GetComponent<tk2dSprite>(),
				Root.transform.Find("exhaust").GetComponent<tk2dSprite>(),
				Root.transform.Find("floor").GetComponent<tk2dSprite>() };
			foreach (var animator in Root.GetComponentsInChildren<
					tk2dSpriteAnimator>(true)) {
				animator.enabled = false;
				Object.Destroy(animator);
			}
			floorClipper = Sprites[2].GetComponent<TileSpriteClipper>();
			// The clipper's own updates are disabled. It is run explicitly by DoClip at the end of
			// each Apply, after the poses are set.
			floorClipper.enabled = false;
			foreach (var sprite in Sprites) {
				sprite.ignoresTiltworldDepth = true;
				sprite.gameObject.SetActive(true);
			}
			body = finalBody;
			instance = frame.Instance;
		}
		ApplyPart(Sprites[0], frame.Root);
		ApplyPart(Sprites[1], frame.Exhaust);
		ApplyPart(Sprites[2], frame.Floor);
		// Depth is recomputed only when parented, since it is measured against the body's
		// transform.
		if (parented) {
			ApplyDepth(Sprites[0], frame.Root.Depth);
			ApplyDepth(Sprites[1], frame.Exhaust.Depth);
			ApplyDepth(Sprites[2], frame.Floor.Depth);
		}
		floorClipper.DoClip();
	}

	private void ApplyPart(tk2dSprite sprite, PlayerJetpackWire.Part part) {
		if (sprite.spriteId != part.Sprite)
			sprite.SetSprite(sprite.Collection, part.Sprite);
		sprite.scale = part.SpriteScale;
		sprite.FlipX = (part.Flags & 2) != 0;
		sprite.FlipY = (part.Flags & 4) != 0;
		sprite.IsPerpendicular = (part.Flags & 8) != 0;
		sprite.HeightOffGround = part.Height;
		sprite.color = part.Color;
		sprite.gameObject.layer = (int)part.Layer;
		sprite.renderer.sortingLayerID = part.SortingLayer;
		sprite.renderer.sortingOrder = part.SortingOrder;
		sprite.transform.localPosition = part.Position;
		sprite.transform.localRotation = Quaternion.Euler(part.Euler);
		sprite.transform.localScale = part.Scale;
		sprite.ForceRotationRebuild();
		// A part renders only if its flag bit 1 is set and the body's renderer is enabled and
		// active.
		sprite.renderer.enabled = (part.Flags & 1) != 0 &&
			body.renderer.enabled && body.gameObject.activeInHierarchy;
	}

	/// <summary>
	/// z = body z + residual ± the part's height above the body. With body at y 5, z 5, part at y
	/// 5.5 and residual 0.1, z is 5.6. On a perpendicular body it is 4.6.
	/// </summary>
	private void ApplyDepth(tk2dSprite sprite, float residual) {
		var position = sprite.transform.position;
		var delta = position.y - body.transform.position.y;
		position.z = body.transform.position.z + residual +
			(body.IsPerpendicular ? -delta : delta);
		sprite.transform.position = position;
	}

	internal void Clear() {
		if (Root != null) {
			// Renderers are hidden at once because Object.Destroy only takes effect at the end of
			// the frame.
			foreach (var sprite in Sprites) sprite.renderer.enabled = false;
			Object.Destroy(Root);
		}
		if (anchor != null) Object.Destroy(anchor.gameObject);
		Root = null; Sprites = null; floorClipper = null;
		anchor = null; body = null; instance = 0;
	}
}
}
