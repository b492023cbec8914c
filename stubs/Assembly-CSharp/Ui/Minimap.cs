// Stand-in for the game's assembly (Assembly-CSharp): the minimap and its HUD panel. Plain state; draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class MinimapIndexGrid
{
    public int GetIndexGivenSides(bool n, bool ne, bool e, bool se, bool s, bool sw, bool w, bool nw) { return 0; }
}

public class Minimap : MonoBehaviour
{
    private static Minimap m_instance;

    public static Minimap Instance
    {
        get { return m_instance; }
        set { m_instance = value; }
    }

    public static bool HasInstance { get { return m_instance != null; } }

    public static bool DoMinimap = true;

    public bool TemporarilyPreventMinimap;
    public bool PreventAllTeleports;
    public bool HeldOpen;
    public tk2dTileMap tilemap;
    public MinimapIndexGrid indexGrid = new MinimapIndexGrid();
    public Camera cameraRef;

    private bool m_isFullscreen;
    private bool m_shouldBuildTilemap;
    private bool[,] m_revealProcessedMap;
    private List<Tuple<Transform, Renderer>> m_playerMarkers = new List<Tuple<Transform, Renderer>>();

    public bool IsFullscreen { get { return m_isFullscreen; } }

    private void Awake() { m_instance = this; }

    public void ToggleMinimap(bool fullscreen, bool fromSelectButton = false) { m_isFullscreen = fullscreen; }

    /// <summary>
    /// Only records the processing flag in this stub, and LateUpdate clears that flag again; the
    /// game's version reveals the room on the minimap.
    /// </summary>
    public void RevealMinimapRoom(RoomHandler room, bool saveThisReveal = false, bool processForMinimap = true, bool drawLines = true)
    {
        m_shouldBuildTilemap = processForMinimap;
    }

    public void UpdateTeleporterIconForRoom(RoomHandler room) { }

    public GameObject RegisterRoomIcon(RoomHandler room, GameObject iconPrefab, bool forceActive = false) { return iconPrefab; }

    public void DeregisterRoomIcon(RoomHandler room, GameObject instanceIcon) { }

    private Vector3 GetCameraBasePosition() { return transform != null ? transform.position : Vector3.zero; }

    private void LateUpdate()
    {
        m_shouldBuildTilemap = false;
    }
}

public class MinimapUIController : MonoBehaviour
{
    public Camera minimapCamera;
    public dfSprite DockSprite;
    public dfPanel DockPanel;
    public dfPanel GrabbyPanel;
    public dfPanel ItemPanel_PC;
    public dfPanel ItemPanel_PC_Foreign;
    public dfPanel CoopDockPanelLeft;
    public dfPanel CoopDockPanelRight;
    public dfPanel SonyControlsPanel01;
    public dfPanel SonyControlsPanel02;
    public dfPanel SonyControlsPanel01Foreign;
    public dfPanel SonyControlsPanel02Foreign;
    public dfButton DropItemButton;
    public dfButton DropItemButtonForeign;

    private RoomHandler m_currentTeleportTarget;
    private bool m_active;
    private bool m_isPanning;
    private int m_selectedDockItemIndex = -1;
    private List<Tuple<tk2dSprite, PassiveItem>> dockItems = new List<Tuple<tk2dSprite, PassiveItem>>();

    private void AttemptTeleport() { }

    private void Update() { }

    private void HandlePanelVisibility() { }

    private void ArrangeDockItems(List<Tuple<tk2dSprite, PassiveItem>> items, dfSprite targetSprite, int targetIndex) { }

    private void SelectDockItem(int index) { m_selectedDockItemIndex = index; }

    private void DeselectDockItem() { m_selectedDockItemIndex = -1; }

    private void DropSelectedItem()
    {
        if (m_selectedDockItemIndex >= 0 && m_selectedDockItemIndex < dockItems.Count) dockItems.RemoveAt(m_selectedDockItemIndex);
        m_selectedDockItemIndex = -1;
    }

    public void Deactivate()
    {
        m_active = false;
        m_isPanning = false;
    }
}
