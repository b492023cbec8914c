/*
 * Shows the cosmic look on a remote player's sprite by swapping its material's shader and its
 * _EeveeTex texture, as a PlayerCosmicWire frame asks. The first Apply on a material records that
 * material's shader and texture. Clear restores each one only if the material still holds the
 * value Apply set, so changes made by other code in between are kept.
 */
using UnityEngine;

namespace EtgMultiplayer {
internal sealed class PlayerCosmicVisual {
	private tk2dBaseSprite body;
	private Material material;
	internal Shader OriginalShader;
	internal Shader AppliedShader;
	private Texture originalTexture;
	private Texture appliedTexture;

	internal void Apply(tk2dBaseSprite target, PlayerCosmicWire.Frame frame,
			Texture canonical, bool supportsStencil, bool metalSkin) {
		// Bit 1 turns the effect on, the Eevee shader also needs bit 2, and a metal skin
		// suppresses it.
		var applicable = (frame.Flags & 1) != 0 && !metalSkin &&
			(frame.Shader == "Brave/PlayerShaderNoStencil" ||
				(frame.Shader == "Brave/PlayerShaderEevee" &&
					(frame.Flags & 2) != 0));
		if (!applicable || target == null ||
				target.renderer == null || canonical == null) {
			Clear();
			return;
		}
		// This dereferences the remote player's separate material instance
		// and must run on Unity's main thread.
		var current = target.renderer.material;
		// Moving to another sprite or material instance restores the previous one before binding
		// anew.
		if (body != target || material != current) Clear();
		if (current == null) {
			Clear();
			return;
		}
		if (material == null) {
			body = target;
			material = current;
			OriginalShader = material.shader;
			originalTexture = material.HasProperty("_EeveeTex") ?
				material.GetTexture("_EeveeTex") : null;
		}
		// Without stencil support the no-stencil shader is used, whatever the frame asks for.
		var shader = ShaderCache.Acquire(!supportsStencil ||
			frame.Shader == "Brave/PlayerShaderNoStencil" ?
			"Brave/PlayerShaderNoStencil" :
			"Brave/PlayerShaderEevee");
		// If the shader can't be found, the material is left as it is but stays bound, so a later
		// Clear still restores it.
		if (shader == null) return;
		material.shader = AppliedShader = shader;
		if (material.HasProperty("_EeveeTex")) {
			material.SetTexture("_EeveeTex", canonical);
			appliedTexture = canonical;
		}
	}

	internal void Clear() {
		if (material != null) {
			if (material.HasProperty("_EeveeTex") &&
					material.GetTexture("_EeveeTex") == appliedTexture)
				material.SetTexture("_EeveeTex", originalTexture);
			if (material.shader == AppliedShader)
				material.shader = OriginalShader;
		}
		body = null;
		material = null;
		OriginalShader = AppliedShader = null;
		originalTexture = appliedTexture = null;
	}
}
}
