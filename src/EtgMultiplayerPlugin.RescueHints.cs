/*
 * Draws revive prompts for the local player. A downed local player sees a centered waiting
 * message. Otherwise a "hold interact" tip appears at the HUD position of each downed teammate
 * within 2.5 units.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
		private void DrawRescueHints()
		{
			GameManager manager = GameManager.Instance;
			if (!SessionOverlayAllowed() || manager == null || manager.IsPaused || manager.PrimaryPlayer == null)
				return;
			PlayerController player = manager.PrimaryPlayer;
			if (localDowned)
			{
				DrawCenteredHint(MenuText("You are down - waiting for a teammate to revive you", "你已倒地 - 等待队友救援"), new Color(1f, 0.55f, 0.4f));
				return;
			}
			// Prompts are hidden while input is overridden or not fully enabled, during
			// settlement, or while a panel is open.
			if (player.IsInputOverridden || player.CurrentInputState != PlayerInputState.AllInput || settlementPending || settlementFinalized || panelOpen)
				return;
			Vector2 localPosition = player.specRigidbody.GetUnitCenter(ColliderType.Ground);
			foreach (KeyValuePair<int, CoopLife> life in coopLives)
			{
				// The local player's own slot is skipped: slot 0 on the host and mySlot on a
				// client.
				if (life.Key == (IsClient ? mySlot : 0) || !life.Value.downed)
					continue;
				// 6.25 is 2.5 squared, so only teammates within 2.5 units pass this check.
				if (!TryCoopAnchor(life.Key, out Vector2 position) || (position - localPosition).sqrMagnitude > 6.25f)
					continue;
				Camera camera = manager.MainCameraController != null ? manager.MainCameraController.Camera : null;
				if (!WorldToHud(camera, position, out Vector2 center))
					continue;
				Rect viewport = camera.pixelRect;
				float scale = HudScale();
				// Only the prompt rectangle is used; the rail and fill rectangles are ignored
				// here.
				CoopHudRects(center, viewport, scale, out Rect rail, out Rect fill, out Rect prompt);
				UiSkin.DrawTip(prompt, MenuText("Hold interact to revive", "长按交互键救援"), Mathf.Max(12, Mathf.RoundToInt(12f * scale)));
			}
		}

		private void DrawCenteredHint(string text, Color color)
		{
			float scale = HudScale();
			// At scale 1 the tip is 460 by 28, centered horizontally, with its top 130 pixels
			// above the bottom of the screen.
			UiSkin.DrawTip(new Rect((Screen.width - 460f * scale) * 0.5f, Screen.height - 130f * scale, 460f * scale, 28f * scale),
				text, Mathf.Max(14, Mathf.RoundToInt(14f * scale)), color);
		}
    }
}
