// Stand-in for the game's assembly (Assembly-CSharp): the game manager singleton and its run/level state.
// Plain state holder; the host program creates it and hands it its player and dungeon. No game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Keeps a singleton that Awake sets, or that FindObjectOfType finds on first access, along with
/// the primary and secondary players, the pause flags and the floor list. Setting either player
/// rebuilds AllPlayers from the non-null ones, and BestActivePlayer returns the primary player.
/// LoadNextLevel takes the injected level by name, or else dungeonFloors[nextLevelIndex], and
/// advances the index. Its coroutine destroys the old Dungeon, builds and regenerates a new one
/// that keeps the shared settings, and ties each room's cells to that room. It then places every
/// player at the entrance's center and clears IsLoadingLevel one frame after FloorReached. Index 0
/// counts as the Foyer: LoadMainMenu loads it and resets the index to 1, and QuickRestart starts
/// from TargetQuickRestartLevel or, when that is unset, from 1.
/// </summary>
public class GameManager : BraveBehaviour
{
    public enum GameType { SINGLE_PLAYER, COOP_2_PLAYER }
    public enum GameMode { NORMAL, SHORTCUT, BOSSRUSH, SUPERBOSSRUSH }
    public enum LevelOverrideState { NONE, FOYER, TUTORIAL, RESOURCEFUL_RAT, CHARACTER_PAST, BOSS_RUSH, END_TIMES }

    private static GameManager mr_manager;
    public static GameManager Instance
    {
        get
        {
            if (mr_manager == null) mr_manager = UnityEngine.Object.FindObjectOfType<GameManager>();
            return mr_manager;
        }
    }
    public static bool HasInstance { get { return mr_manager != null; } }

    public static GameOptions Options = new GameOptions();
    public static bool IsBossIntro;
    public static bool IsCoopPast;
    public static bool IsGunslingerPast;
    public static bool IsReturningToBreach;
    public static bool IsReturningToFoyerWithPlayer;
    public static bool SKIP_FOYER;
    public static GameObject LastUsedPlayerPrefab;
    public static float INVARIANT_DELTA_TIME { get { return Time.unscaledDeltaTime; } }
    public static bool IsTurboMode { get { return GameStatsManager.HasInstance && GameStatsManager.Instance.isTurboMode; } }

    private PlayerController m_player;
    private PlayerController m_secondaryPlayer;
    private PlayerController[] m_players = new PlayerController[0];
    private bool m_paused;
    private bool m_preventUnpausing;
    private int nextLevelIndex = 1;
    private GameType m_currentGameType;

    public Dungeon Dungeon;
    public bool IsLoadingLevel;
    public bool IsFoyer;
    public bool IsSelectingCharacter;
    public bool InTutorial;
    public bool IsSeeded;
    public GameMode CurrentGameMode;
    public LevelOverrideState CurrentLevelOverrideState { get; set; }
    public CameraController MainCameraController;
    public RewardManager RewardManager = new RewardManager();
    public PlatformInterface platformInterface = new PlatformInterface();
    public string InjectedFlowPath;
    public List<string> ExtantShopTrackableGuids = new List<string>();
    public float[] PierceDamageScaling = new float[] { 1f };
    public Dungeon BestGenerationDungeonPrefab;
    public GameObject PlayerPrefabForNewGame { get; set; }
    public float COOP_ENEMY_HEALTH_MULTIPLIER = 1.4f;
    public float COOP_ENEMY_PROJECTILE_SPEED_MULTIPLIER = 0.9f;
    public int CurrentRunSeed;
    public DungeonFloorMusicController DungeonMusicController;
    public List<GameLevelDefinition> dungeonFloors = new List<GameLevelDefinition>();
    public List<GameLevelDefinition> customFloors = new List<GameLevelDefinition>();
    public string InjectedLevelName;
    public bool IsLoadingFirstShortcutFloor;
    public int LastPausingPlayerID = -1;
    public int LastShortcutFloorLoaded;
    public RunData RunData = new RunData();
    public int TargetQuickRestartLevel = -1;
    public BossManager BossManager = new BossManager();
    public AdvancedSynergyDatabase SynergyManager;
    public BloodthirstSettings BloodthirstOptions = new BloodthirstSettings();
    private GameLevelDefinition m_lastLoadedLevelDefinition;

    public GameLevelDefinition GetLastLoadedLevelDefinition() { return m_lastLoadedLevelDefinition; }

    public GameLevelDefinition GetLevelDefinitionFromName(string levelName)
    {
        foreach (GameLevelDefinition d in dungeonFloors) if (d != null && d.dungeonSceneName == levelName) return d;
        foreach (GameLevelDefinition d in customFloors) if (d != null && d.dungeonSceneName == levelName) return d;
        return null;
    }
    public bool PreventPausing { get; set; }

    protected void Awake()
    {
        mr_manager = this;
    }

    public PlayerController PrimaryPlayer
    {
        get { return m_player; }
        set { m_player = value; RefreshAllPlayers(); }
    }

    public PlayerController SecondaryPlayer
    {
        get { return m_secondaryPlayer; }
        set { m_secondaryPlayer = value; RefreshAllPlayers(); }
    }

    public PlayerController[] AllPlayers { get { return m_players; } }

    public GameType CurrentGameType { get { return m_currentGameType; } set { m_currentGameType = value; } }

    public bool IsPaused { get { return m_paused; } }

    public int NumberOfLivingPlayers
    {
        get
        {
            int n = 0;
            for (int i = 0; i < m_players.Length; i++)
                if (m_players[i]) n++;
            return n;
        }
    }

    public PlayerController BestActivePlayer { get { return m_player; } }

    private void RefreshAllPlayers()
    {
        var list = new List<PlayerController>();
        if (m_player) list.Add(m_player);
        if (m_secondaryPlayer) list.Add(m_secondaryPlayer);
        m_players = list.ToArray();
    }

    public PlayerController GetOtherPlayer(PlayerController player)
    {
        return player == m_player ? m_secondaryPlayer : m_player;
    }

    public void SetNextLevelIndex(int index) { nextLevelIndex = index; }
    // A level load: the next level of the floor list (or the injected one, or one named) loads over a few frames; then the
    // Foyer is left behind (the first level of the list is the Foyer itself), a new dungeon of one room stands and the
    // players are in that room.
    public void LoadNextLevel()
    {
        GameLevelDefinition level = !string.IsNullOrEmpty(InjectedLevelName) ? GetLevelDefinitionFromName(InjectedLevelName)
            : nextLevelIndex >= 0 && nextLevelIndex < dungeonFloors.Count ? dungeonFloors[nextLevelIndex] : null;
        if (level == null || IsLoadingLevel) return;
        InjectedLevelName = null;
        nextLevelIndex++;
        BeginLevelLoad(level);
    }
    public void LoadCustomLevel(string custom) { BeginLevelLoad(GetLevelDefinitionFromName(custom)); }
    private void BeginLevelLoad(GameLevelDefinition level)
    {
        if (level == null || IsLoadingLevel) return;
        IsLoadingLevel = true;
        StartCoroutine(LoadNextLevelAsync_CR(level));
    }
    // The title screen over the Foyer: the run is left, the Foyer (the first level of the list) loads under the
    // title, and the floors count from the first after it again.
    public void LoadMainMenu()
    {
        Foyer.DoMainMenu = true;
        nextLevelIndex = 1;
        if (dungeonFloors.Count > 0) BeginLevelLoad(dungeonFloors[0]);
    }
    public void LoadCustomFlowForDebug(string flowpath, string dungeonPrefab = "", string sceneName = "") { }
    public void DelayedLoadNextLevel(float delay) { }
    public void DelayedLoadCustomLevel(float delay, string customLevel) { }
    public void DelayedLoadBossrushFloor(float delay) { }
    // A quick restart: the floor list's TargetQuickRestartLevel (0, its first, is the Foyer; none set, the first floor
    // after it) loads as a level load does.
    public void QuickRestart(QuickRestartOptions options = default(QuickRestartOptions))
    {
        nextLevelIndex = TargetQuickRestartLevel >= 0 ? TargetQuickRestartLevel : 1;
        LoadNextLevel();
    }
    public void DelayedQuickRestart(float delay, QuickRestartOptions options = default(QuickRestartOptions)) { }
    public void DoGameOver(string gameOverSource = "") { }
    public void InitializeForRunWithSeed(int seed) { IsSeeded = true; CurrentRunSeed = seed; }
    public void FlushMusicAudio() { }
    public void ClearPerLevelData() { }

    public void Pause() { m_paused = true; }
    public void PauseRaw(bool preventUnpausing = false) { m_paused = true; m_preventUnpausing = preventUnpausing; }
    public void Unpause() { if (!m_preventUnpausing) m_paused = false; }
    public void ForceUnpause() { m_paused = false; m_preventUnpausing = false; }

    public bool IsAnyPlayerInRoom(RoomHandler room)
    {
        for (int i = 0; i < m_players.Length; i++)
            if (m_players[i] && room != null && room.ContainsPosition(new IntVector2(Mathf.FloorToInt(m_players[i].transform.position.x), Mathf.FloorToInt(m_players[i].transform.position.y)))) return true;
        return false;
    }

    public bool PlayerIsNearRoom(RoomHandler room) { return IsAnyPlayerInRoom(room); }

    public static void DoMidgameSave(GlobalDungeonData.ValidTilesets tileset) { }

    public static DungeonData.Direction[] GetResourcefulRatSolution() { return new DungeonData.Direction[6]; }

    private void InvariantUpdate(float realDeltaTime)
    {
        if (IsPaused && !m_preventUnpausing && Input.GetKeyDown(KeyCode.Escape)) Unpause();
    }

    private void OnApplicationFocus(bool focusStatus) { }

    private static int GetHashByComputerID() { return 0; }

    // The level's scene: its dungeon replaces the last one and generates (each room's cells naming it), with the
    // floor's music controller; the players start in its entrance room, the floor is reached (the Foyer, when it is
    // the floor list's first), and the load ends a frame later.
    private IEnumerator LoadNextLevelAsync_CR(GameLevelDefinition gld)
    {
        yield return null;
        // Every floor's dungeon holds the same shared settings.
        SharedDungeonSettings sharedSettings = Dungeon != null ? Dungeon.sharedSettingsPrefab : null;
        if (Dungeon != null) UnityEngine.Object.Destroy(Dungeon.gameObject);
        Dungeon = new GameObject(gld.dungeonPrefabPath).AddComponent<Dungeon>();
        Dungeon.sharedSettingsPrefab = sharedSettings;
        BestGenerationDungeonPrefab = Dungeon;
        IEnumerator generation = Dungeon.Regenerate(false);
        while (generation.MoveNext()) yield return generation.Current;
        foreach (RoomHandler built in Dungeon.data.rooms)
            for (int x = built.area.basePosition.x; x < built.area.basePosition.x + built.area.dimensions.x; x++)
                for (int y = built.area.basePosition.y; y < built.area.basePosition.y + built.area.dimensions.y; y++)
                {
                    CellData cell = Dungeon.data.GetCellSafe(new IntVector2(x, y));
                    if (cell != null) cell.parentRoom = built;
                }
        DungeonMusicController = Dungeon.gameObject.AddComponent<DungeonFloorMusicController>();
        RoomHandler room = Dungeon.data.Entrance;
        foreach (PlayerController player in m_players)
        {
            player.transform.position = room.area.UnitCenter;
            player.CurrentRoom = room;
        }
        m_lastLoadedLevelDefinition = gld;
        IsFoyer = gld == dungeonFloors[0];
        Dungeon.FloorReached();
        yield return null;
        IsLoadingLevel = false;
    }

    private IEnumerator EndLoadNextLevelAsync_CR(AsyncOperation async, GameObject loadingScreen, bool overrideSceneActivation)
    {
        yield return null;
    }

}
