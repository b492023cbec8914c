/*
 * Builds the plugin's multiplayer panel in the main-menu foyer from dfGUI controls and wires every
 * button to handlers that branch on the current networkMenuView, so one button can act differently
 * per view. The Steam buttons reuse the vertical offsets of the Host, Join and Rejoin buttons.
 * Room names and addresses are typed into NetworkAddressTextbox inputs that share a private
 * one-sprite atlas. A per-frame tick turns Ctrl+V/A/C/X into clipboard actions on whichever of
 * those inputs has focus. Layout refresh syncs language state before laying out the presentation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using System.Net.Sockets;
using Dungeonator;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
		/// <summary>
		/// Browser result page; the Public and Friends filter buttons reset it to 0.
		/// </summary>
		private int browserPage;
		private dfLabel networkMenuTitle;
		private dfLabel networkAddressLabel;
		private dfLabel networkMenuStatus;
		private dfButton networkHostButton;
		private dfButton networkJoinButton;
		private dfButton networkConnectButton;
		private dfTextbox networkAddressInput;
		private dfButton networkSteamButton;
		private dfButton networkSteamStartButton;
		private dfLabel networkSteamStatus;
		private dfButton networkSteamCreateButton;
		private NetworkAddressTextbox networkSteamRoomNameInput;
		/// <summary>
		/// True when the create view was opened from the room browser rather than from the Choose
		/// view.
		/// </summary>
		private bool browserCreatingRoom;
		private Material networkInputMaterial;
		/// <summary>
		/// Kind and frame of the last clipboard shortcut that succeeded, used to skip a repeat of
		/// the same shortcut within one frame.
		/// </summary>
		private char addressClipboardKind;
		private ClientRecoveryJournal availableClientJournal;
		private SteamRoomVisibility steamRoomVisibility = SteamRoomVisibility.Unselected;
		/// <summary>
		/// Browser filter: true lists friends' rooms, false lists public ones.
		/// </summary>
		private bool directoryFriends;
		private bool browserFilterDirty;
		/// <summary>
		/// Candidate LAN addresses; the Steam host button steps foyerLanIndex through them while a
		/// team room is open without a Steam lobby.
		/// </summary>
		private readonly List<string> foyerLanAddresses = new List<string>();
		private int addressClipboardFrame;
		/// <summary>
		/// Initial text of the address input.
		/// </summary>
		private string ipField = "127.0.0.1";
		private string steamError;
		private void CreateNativeNetworkMenu(MainMenuFoyerController menu)
        {
			// The panel hangs off the New Game button's GUI manager, and child controls are placed
			// by vertical offsets inside its 780x354 area.
			networkMenu = menu.NewGameButton.GUIManager.AddControl<dfPanel>();
			networkMenu.name = "EtgmMultiplayerMenu";
			networkMenu.BackgroundSprite = "";
			networkMenu.Pivot = dfPivotPoint.TopLeft;
			networkMenu.Size = new Vector2(780f, 354f);
			networkMenu.ClipChildren = false;
			networkMenuTitle = CreateNetworkMenuLabel("EtgmMenuTitle", 0f, 45f);
			networkHostButton = CreateNetworkMenuButton("EtgmHost", 78f, delegate(dfControl _, dfMouseEventArgs __)
			{
				BeginMenuHosting();
			});
			networkJoinButton = CreateNetworkMenuButton("EtgmJoin", 129f, delegate(dfControl _, dfMouseEventArgs __)
			{
				SetNetworkMenuView(NetworkMenuView.Join);
			});
			networkReconnectButton = CreateNetworkMenuButton("EtgmRejoin", 180f, delegate(dfControl _, dfMouseEventArgs __)
			{
				// Rejoin does nothing without a saved journal; otherwise it fills the address from
				// the journal and joins at once.
				if (availableClientJournal == null)
				{
					return;
				}
				SetNetworkMenuView(NetworkMenuView.Join);
				networkAddressInput.Text = availableClientJournal.address;
				BeginMenuJoining();
			});
			networkSteamHostButton = CreateNetworkMenuButton("EtgmSteamHost", 78f, delegate(dfControl _, dfMouseEventArgs __)
			{
				if (networkMenuView != NetworkMenuView.Steam)
				{
					return;
				}
				// With a team room open, this button invites through Steam if a lobby exists, or
				// else cycles LAN addresses; with no room it starts room creation with visibility
				// unselected.
				if (TeamRoomOpen())
				{
					if (SteamHasLobby)
					{
						SteamInviteFromGame();
						return;
					}
					ScanFoyerLanAddresses();
					if (foyerLanAddresses.Count > 1)
					{
						// Wraps around: with 3 addresses, index 2 becomes 0; with one or none the
						// index is left unchanged.
						foyerLanIndex = (foyerLanIndex + 1) % foyerLanAddresses.Count;
					}
					return;
				}
				steamRoomVisibility = SteamRoomVisibility.Unselected;
				browserCreatingRoom = false;
				SetNetworkMenuView(NetworkMenuView.SteamCreate);
			});
			networkSteamJoinButton = CreateNetworkMenuButton("EtgmSteamJoin", 129f, delegate(dfControl _, dfMouseEventArgs __)
			{
				if (networkMenuView != NetworkMenuView.Steam)
				{
					return;
				}
				// An open team room turns this button into Leave; otherwise it opens the
				// direct-join view.
				if (TeamRoomOpen())
				{
					LeaveTeamRoom();
					return;
				}
				SetNetworkMenuView(NetworkMenuView.Join);
			});
			networkSteamBrowseButton = CreateNetworkMenuButton("EtgmSteamBrowse", 180f, delegate(dfControl _, dfMouseEventArgs __)
			{
				// From the Steam view this opens the browser on the public filter; inside the
				// browser it refreshes the listing.
				if (networkMenuView == NetworkMenuView.Steam)
				{
					directoryFriends = false;
					SetNetworkMenuView(NetworkMenuView.SteamBrowser);
				}
				else if (networkMenuView == NetworkMenuView.SteamBrowser)
				{
					RequestSteamDirectory(true);
				}
			});
			networkSteamStatus = CreateNetworkMenuLabel("EtgmSteamStatus", 180f, 62f);
			networkSteamMembers = CreateNetworkMenuLabel("EtgmSteamMembers", 180f, 92f);
			networkSteamRoomNameInput = networkMenu.AddControl<NetworkAddressTextbox>();
			networkSteamRoomNameInput.name = "EtgmSteamRoomName";
			networkSteamRoomNameInput.Font = menu.NewGameButton.Font;
			networkSteamRoomNameInput.TextScale = ApplyNetworkMenuTextScale(menu.NewGameButton.TextScale * 0.7f);
			LobbyInputStyle(networkSteamRoomNameInput);
			networkSteamRoomNameInput.Pivot = dfPivotPoint.TopLeft;
			networkSteamRoomNameInput.Padding = new RectOffset(12, 12, 9, 6);
			networkSteamRoomNameInput.Size = new Vector2(networkMenu.Width, 48f);
			// Room names are capped at 64 characters, the same limit as the address input.
			networkSteamRoomNameInput.MaxLength = 64;
			networkSteamRoomNameInput.SelectOnFocus = true;
			networkSteamRoomNameInput.Text = MenuText("My Room", "我的联机房间");
			networkSteamRoomNameInput.IsInteractive = true;
			networkSteamRoomNameInput.CanFocus = true;
			networkSteamRoomNameInput.BackgroundSprite = networkSteamRoomNameInput.SelectionSprite = "input-fill";
			networkSteamPublicButton = CreateNetworkMenuButton("EtgmSteamPublic", 0f, delegate(dfControl _, dfMouseEventArgs __)
			{
				// The Public button has three roles: a browser filter in the browser or Choose
				// view, a live visibility change for an active room in the Steam view, and
				// otherwise a visibility pick that opens the create view.
				if (networkMenuView == NetworkMenuView.SteamBrowser || networkMenuView == NetworkMenuView.Choose)
				{
					directoryFriends = false;
					browserFilterDirty = true;
					browserPage = 0;
					SetNetworkMenuView(NetworkMenuView.SteamBrowser);
					RequestSteamDirectory(true);
				}
				else if (networkMenuView == NetworkMenuView.Steam && SteamBoardActive())
				{
					if (!ChangeSteamVisibility(SteamRoomVisibility.Public))
					{
						// The error from the visibility change is preferred; the generic text is
						// shown only when none was set.
						SetSteamNotice(
							string.IsNullOrEmpty(steamError)
								? MenuText("Visibility cannot change right now.", "当前不可修改可见性。")
								: steamError, 8f);
					}
					else
					{
						RefreshSteamRoomPage();
					}
				}
				else
				{
					steamRoomVisibility = SteamRoomVisibility.Public;
					SetNetworkMenuView(NetworkMenuView.SteamCreate);
				}
			});
			networkSteamFriendsButton = CreateNetworkMenuButton("EtgmSteamFriends", 0f, delegate(dfControl _, dfMouseEventArgs __)
			{
				// Same three roles as the Public button, with the Friends filter and Friends
				// visibility.
				if (networkMenuView == NetworkMenuView.SteamBrowser || networkMenuView == NetworkMenuView.Choose)
				{
					directoryFriends = true;
					browserFilterDirty = true;
					browserPage = 0;
					SetNetworkMenuView(NetworkMenuView.SteamBrowser);
					RequestSteamDirectory(true);
				}
				else if (networkMenuView == NetworkMenuView.Steam && SteamBoardActive())
				{
					if (!ChangeSteamVisibility(SteamRoomVisibility.Friends))
					{
						SetSteamNotice(
							string.IsNullOrEmpty(steamError)
								? MenuText("Visibility cannot change right now.", "当前不可修改可见性。")
								: steamError, 8f);
					}
					else
					{
						RefreshSteamRoomPage();
					}
				}
				else
				{
					steamRoomVisibility = SteamRoomVisibility.Friends;
					SetNetworkMenuView(NetworkMenuView.SteamCreate);
				}
			});
			networkSteamCreateButton = CreateNetworkMenuButton("EtgmSteamCreate", 0f, delegate(dfControl _, dfMouseEventArgs __)
			{
				// Entering the create view resets visibility so the player must choose Public or
				// Friends again.
				if (networkMenuView == NetworkMenuView.SteamBrowser || networkMenuView == NetworkMenuView.Choose)
				{
					steamRoomVisibility = SteamRoomVisibility.Unselected;
					browserCreatingRoom = networkMenuView == NetworkMenuView.SteamBrowser;
					SetNetworkMenuView(NetworkMenuView.SteamCreate);
					return;
				}
				if (networkMenuView != NetworkMenuView.SteamCreate)
				{
					return;
				}
				// While a lobby is being created, pressing Create again cancels it.
				if (steamLobby != null && steamLobby.Phase == SteamLobbyPhase.CreatingLobby)
				{
					LeaveSteamLobby("create-cancel");
					networkSteamStatus.Text = MenuText("Create cancelled.", "已取消创建。");
					return;
				}
				// Any other phase except Idle or Failed means a Steam request is still running, so
				// a new lobby is not started.
				if (steamLobby != null &&
					steamLobby.Phase != SteamLobbyPhase.Idle &&
					steamLobby.Phase != SteamLobbyPhase.Failed)
				{
					networkSteamStatus.Text = MenuText("Please wait for the current Steam request.", "请等待当前 Steam 请求结束。");
					return;
				}
				if (!BeginSteamHostLobby(networkSteamRoomNameInput.Text, steamRoomVisibility))
				{
					networkSteamStatus.Text = string.IsNullOrEmpty(steamError) ? MenuText("Steam room could not be created.", "Steam 房间创建失败。") : steamError;
				}
			});
			networkSteamRoomRows = new dfButton[5];
			for (int row = 0; row < networkSteamRoomRows.Length; row++)
			{
				// A copy is needed because all iterations of a for loop share one variable;
				// without it every row's handler would see the final value 5.
				int captured = row;
				networkSteamRoomRows[row] = CreateNetworkMenuButton("EtgmSteamRoom" + row, 0f, delegate(dfControl _, dfMouseEventArgs __)
				{
					if (networkMenuView == NetworkMenuView.SteamBrowser)
					{
						SelectBrowserRow(captured);
					}
				});
			}
			networkSteamStartButton = CreateNetworkMenuButton("EtgmSteamStart", 277f, delegate(dfControl _, dfMouseEventArgs __)
			{
				if (networkMenuView != NetworkMenuView.Steam)
				{
					return;
				}
				// With a Steam lobby the room is started through Steam; otherwise team character
				// selection starts directly. Either one returning false leads to the waiting
				// notice.
				if (!(SteamHasLobby ? StartSteamHostFromRoom() : StartTeamCharacterSelection()))
				{
					SetSteamNotice(MenuText("Cannot start yet; waiting for team connections.", "暂时无法开始，正在等待队伍连接完成。"), 8f);
				}
			});
			networkSteamButton = CreateNetworkMenuButton("EtgmSteam", 180f, delegate(dfControl _, dfMouseEventArgs __)
			{
				SetNetworkMenuView(NetworkMenuView.Steam);
			});
			networkContinueHostButton = CreateNetworkMenuButton("EtgmContinueHost", 180f, delegate(dfControl _, dfMouseEventArgs __)
			{
				if (networkMenuView != NetworkMenuView.Choose)
				{
					return;
				}
				// On success the menu hands over to the foyer; on failure the checkpoint error is
				// shown, with a generic message when it is empty.
				if (BeginHostContinuation())
				{
					EnterFoyerFromNetworkMenu();
					return;
				}
				networkMenuStatus.Text = string.IsNullOrEmpty(hostCheckpointError) ? MenuText("HOST CHECKPOINT UNAVAILABLE", "主机检查点无法恢复") : hostCheckpointError;
			});
			networkAddressLabel = CreateNetworkMenuLabel("EtgmAddressLabel", 55f, 38f);
			networkAddressInput = networkMenu.AddControl<NetworkAddressTextbox>();
			networkAddressInput.name = "EtgmHostAddress";
			networkAddressInput.Font = menu.NewGameButton.Font;
			// A private atlas with a single 1x1 sprite "input-fill" backed by a white texture
			// gives both text inputs a plain fill; the material is copied so setting its texture
			// leaves the button atlas's material untouched.
			dfAtlas inputAtlas = networkMenu.gameObject.AddComponent<dfAtlas>();
			networkInputMaterial = new Material(menu.NewGameButton.Atlas.Material);
			networkInputMaterial.mainTexture = Texture2D.whiteTexture;
			inputAtlas.Material = networkInputMaterial;
			inputAtlas.AddItem(new dfAtlas.ItemInfo
			{
				name = "input-fill",
				region = new Rect(0f, 0f, 1f, 1f),
				sizeInPixels = Vector2.one
			});
			networkAddressInput.Atlas = inputAtlas;
			networkAddressInput.TextScale = ApplyNetworkMenuTextScale(menu.NewGameButton.TextScale * 0.7f);
			LobbyInputStyle(networkAddressInput);
			networkAddressInput.Pivot = dfPivotPoint.TopLeft;
			networkAddressInput.RelativePosition = new Vector3(0f, 98f, 0f);
			networkAddressInput.Padding = new RectOffset(12, 12, 9, 6);
			networkAddressInput.Size = new Vector2(networkMenu.Width, 54f);
			networkAddressInput.MaxLength = 64;
			networkAddressInput.SelectOnFocus = true;
			networkAddressInput.Text = ipField;
			networkAddressInput.IsInteractive = true;
			networkAddressInput.CanFocus = true;
			networkAddressInput.BackgroundSprite = networkAddressInput.SelectionSprite = "input-fill";
			// The room-name input is created earlier but can only get the atlas now that it
			// exists.
			networkSteamRoomNameInput.Atlas = inputAtlas;
			EnsureBrowserControls();
			// Submitting the address joins, and cancelling the input acts like the Back button.
			networkAddressInput.TextSubmitted += delegate(dfControl _, string __)
			{
				BeginMenuJoining();
			};
			networkAddressInput.TextCancelled += delegate(dfControl _, string __)
			{
				BackFromNetworkMenu();
			};
			networkMenuStatus = CreateNetworkMenuLabel("EtgmConnectionStatus", 164f, 80f);
			networkConnectButton = CreateNetworkMenuButton("EtgmConnect", 248f, delegate(dfControl _, dfMouseEventArgs __)
			{
				BeginMenuJoining();
			});
			networkBackButton = CreateNetworkMenuButton("EtgmBack", 299f, delegate(dfControl _, dfMouseEventArgs __)
			{
				BackFromNetworkMenu();
			});
			EnsureSteamBoardControls();
			// The panel is built hidden; showing it is left to view switching.
			networkMenu.IsVisible = false;
        }
		/// <summary>
		/// Handles Ctrl+V, Ctrl+A, Ctrl+C and Ctrl+X, given as control characters, on an address
		/// textbox and returns true when the shortcut was consumed. Other characters return false
		/// so normal typing continues.
		/// </summary>
		internal bool AddressClipboardShortcut(NetworkAddressTextbox box, char kind)
		{
			if (kind != '\u0016' && kind != '\u0001' && kind != '\u0003' && kind != '\u0018')
			{
				return false;
			}
			// A second call with the same kind in the same frame reports handled without acting
			// again, so a single key press never pastes or cuts twice.
			if (Time.frameCount == addressClipboardFrame && kind == addressClipboardKind)
			{
				return true;
			}
			if (box == null || box.ReadOnly)
			{
				return false;
			}
			if (kind == '\u0016')
			{
				// Clipboard text is cleaned before pasting; if nothing is left the paste is
				// declined.
				string text = ClipboardText.Clean(ClipboardBridge.GetText());
				if (string.IsNullOrEmpty(text))
				{
					return false;
				}
				box.PasteAtCursor(text);
			}
			else if (kind == '\u0001')
			{
				box.SelectAll();
			}
			else if (kind == '\u0003')
			{
				// Copy takes the selection, or the whole text when nothing is selected; an empty
				// result is not copied.
				string copied = box.SelectionLength > 0
					? box.SelectedTextWithSurrogatePairs() : null;
				string exact = string.IsNullOrEmpty(copied)
					? box.Text : copied;
				if (string.IsNullOrEmpty(exact))
				{
					return false;
				}
				if (!ClipboardBridge.SetText(exact))
				{
					return false;
				}
			}
			else
			{
				// Cut needs a selection, copies it first, and only then deletes it by pasting an
				// empty string, so a failed copy leaves the text intact.
				if (box.SelectionLength <= 0)
				{
					return false;
				}
				if (!ClipboardBridge.SetText(box.SelectedTextWithSurrogatePairs()))
				{
					return false;
				}
				box.PasteAtCursor("");
			}
			// Only a successful action is recorded, so a declined shortcut can still be retried in
			// the same frame.
			addressClipboardFrame = Time.frameCount;
			addressClipboardKind = kind;
			return true;
		}
		/// <summary>
		/// Runs only while a menu view is open and the focused control is a visible, enabled,
		/// editable NetworkAddressTextbox inside this panel with Ctrl held. At most one shortcut
		/// fires per frame, checked in the order V, A, C, X.
		/// </summary>
		private void TickAddressClipboardShortcuts()
		{
			if (networkMenuView == NetworkMenuView.None)
			{
				return;
			}
			NetworkAddressTextbox box =
				dfGUIManager.ActiveControl as NetworkAddressTextbox;
			if (box == null || !box.IsVisible || !box.IsEnabled ||
				box.ReadOnly || networkMenu == null ||
				!box.transform.IsChildOf(networkMenu.transform))
			{
				return;
			}
			if (!Input.GetKey(KeyCode.LeftControl) &&
				!Input.GetKey(KeyCode.RightControl))
			{
				return;
			}
			if (Input.GetKeyDown(KeyCode.V))
			{
				AddressClipboardShortcut(box, '\u0016');
				return;
			}
			if (Input.GetKeyDown(KeyCode.A))
			{
				AddressClipboardShortcut(box, '\u0001');
				return;
			}
			if (Input.GetKeyDown(KeyCode.C))
			{
				AddressClipboardShortcut(box, '\u0003');
				return;
			}
			if (Input.GetKeyDown(KeyCode.X))
			{
				AddressClipboardShortcut(box, '\u0018');
			}
		}
		private void LayoutNativeNetworkMenu()
		{
			// Language state is synced before the presentation is laid out.
			SyncUiLanguageState();
			LayoutMenuPresentation();
		}
    }
}
