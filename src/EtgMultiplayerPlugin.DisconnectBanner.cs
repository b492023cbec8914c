/*
 * Draws a banner naming remote players whose connection has gone quiet, and a button to leave the
 * session while the game is not paused. DrawNotices collects candidate slots through
 * WaitingForReconnect and hands them to BuildDisconnectBanner for the text. Clicking the button
 * starts a one-second block on the notice and then calls LeaveMultiplayerToMainMenu.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
		private void DrawNotices()
		{
			// The one-second block set after a Leave click keeps the banner, and its button, from
			// drawing again straight away.
			if (!SessionOverlayAllowed() || Time.unscaledTime < noticeClickBlockUntil)
				return;
			List<int> waitingSlots = null;
			// Slots 0 to 3 are scanned and the local player's own slot is skipped: a client uses
			// mySlot, and the host is always slot 0.
			for (int slot = 0; slot <= 3; slot++)
				if (slot != (IsClient ? mySlot : 0) && WaitingForReconnect(slot))
				{
					if (waitingSlots == null) waitingSlots = new List<int>();
					waitingSlots.Add(slot);
				}
			if (waitingSlots == null)
				return;
			GameManager manager = GameManager.Instance;
			bool paused = manager != null && manager.IsPaused;
			float scale = HudScale();
			float width = Mathf.Min(460f * scale, Screen.width - 40f * scale);
			// The button row is only drawn when unpaused, so the banner is 30 units taller then;
			// at scale 1 that is 106 instead of 76.
			float height = (76f + (paused ? 0f : 30f)) * scale;
			float y = Screen.height * 0.28f;
			Rect banner = UiSkin.BannerRect(Screen.width * 0.5f, y, width, height);
			UiSkin.DrawBanner(banner, BuildDisconnectBanner(waitingSlots), Mathf.Max(14, Mathf.RoundToInt(14f * scale)));
			if (!paused && UiSkin.DrawButton(new Rect(banner.x + width * 0.25f, banner.yMax - 36f * scale, width * 0.5f, 28f * scale), MenuText("Leave Session", "退出联机"), Mathf.Max(13, Mathf.RoundToInt(13f * scale)), false))
			{
				noticeClickBlockUntil = Time.unscaledTime + 1f;
				LeaveMultiplayerToMainMenu();
			}
		}

		private string BuildDisconnectBanner(List<int> slots)
		{
			StringBuilder names = new StringBuilder();
			for (int i = 0; i < slots.Count; i++)
			{
				// Separators give "A, B & C" for three slots and "A & B" for two; a single slot
				// gets no separator.
				if (i > 0) names.Append(i == slots.Count - 1 ? " & " : ", ");
				names.Append(DisplayName(slots[i]));
			}
			return MenuText("Waiting for " + names + " to reconnect...\n(They can rejoin without restarting)",
				"正在等待 " + names + " 重新连接…\n(对方无需重启即可重新加入)");
		}

		private bool WaitingForReconnect(int slot)
		{
			// A client only knows peers through remotePlayers. On the host, the first peer
			// assigned the slot decides; with no such peer, the slot counts as waiting only while
			// hosting and while it is still reserved for a participant.
			if (IsClient)
				return remotePlayers.TryGetValue(slot, out Peer linkedPeer) && linkedPeer.lastRx > 2.5f;
			foreach (Peer peer in peers.Values)
				if (peer.assignedSlot == slot)
					return peer.lastRx > 2.5f;
			return hosting && ParticipantSlotReserved(slot);
		}
    }
}
