// Stand-in for the game's assembly (Assembly-CSharp): the in-game HUD root and its controllers, the screen renderer,
// text boxes and string tables. Plain state; draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class GameUIRoot : MonoBehaviour
{
    private static GameUIRoot m_root;

    public static GameUIRoot Instance
    {
        get { return m_root; }
        set { m_root = value; }
    }

    public static bool HasInstance { get { return m_root != null; } }

    public dfGUIManager Manager;
    public GameUICoreController CoreUI;
    public dfPanel PauseMenuPanel;
    public GameUIBossHealthController bossController;
    public GameUIBossHealthController bossController2;
    public GameUIBossHealthController bossControllerSide;
    public UINotificationController notificationController;
    public dfLabel p_playerCoinLabel;
    public dfLabel p_playerKeyLabel;
    public dfSprite p_specialKeySprite;
    public List<GameUIItemController> itemControllers = new List<GameUIItemController>();
    public List<GameUIAmmoController> ammoControllers = new List<GameUIAmmoController>();
    public List<dfLabel> gunNameLabels = new List<dfLabel>();
    public List<GameUIHeartController> heartControllers = new List<GameUIHeartController>();
    public List<GameUIBlankController> blankControllers = new List<GameUIBlankController>();

    private OverridableBool ForceLowerPanelsInvisibleOverride = new OverridableBool();
    private OverridableBool CoreUIHidden = new OverridableBool();
    private bool m_displayingPlayerConversationOptions;
    private bool hasSelectedOption;
    private int selectedResponse = -1;
    private bool m_displayingConversationBar;

    public bool DisplayingConversationBar { get { return m_displayingConversationBar; } }

    public bool MetalGearActive { get; private set; }

    // The pause read the plug-in's pause rewrite finds; the stand-in has one UI scale, paused or not.
    public float GameUIScalar { get { return GameManager.HasInstance && GameManager.Instance.IsPaused ? 1f : 1f; } }

    private void Awake() { m_root = this; }

    public void ShowCoreUI(string reason = "") { CoreUIHidden.RemoveOverride(reason); }

    public void HideCoreUI(string reason = "") { CoreUIHidden.AddOverride(reason); }

    public bool IsCoreUIVisible() { return !CoreUIHidden.Value; }

    public void ToggleLowerPanels(bool targetVisible, bool permanent = false, string source = "") { }

    public void ToggleUICamera(bool enable)
    {
        if (Manager != null && Manager.RenderCamera != null) Manager.RenderCamera.enabled = enable;
    }

    public void ShowPauseMenu()
    {
        if (PauseMenuPanel != null) PauseMenuPanel.IsVisible = true;
        ToggleAllDefaultLabels(false, "gm_pause");
    }

    public void HidePauseMenu()
    {
        if (PauseMenuPanel != null) PauseMenuPanel.IsVisible = false;
    }

    public bool DisplayPlayerConversationOptions(PlayerController interactingPlayer, string[] responses)
    {
        m_displayingConversationBar = true;
        m_displayingPlayerConversationOptions = true;
        hasSelectedOption = false;
        selectedResponse = -1;
        StartCoroutine(HandlePlayerConversationResponse());
        return true;
    }

    public bool GetPlayerConversationResponse(out int responseIndex)
    {
        responseIndex = selectedResponse;
        return hasSelectedOption;
    }

    private IEnumerator HandlePlayerConversationResponse()
    {
        while (!hasSelectedOption || (GameManager.Instance != null && GameManager.Instance.IsPaused)) yield return null;
        m_displayingPlayerConversationOptions = false;
        m_displayingConversationBar = false;
    }

    // The gun wheel: open while the game is paused; it slows game time while open.
    private IEnumerator HandleMetalGearGunSelect(PlayerController targetPlayer, int numToL)
    {
        MetalGearActive = true;
        BraveTime.RegisterTimeScaleMultiplier(0.25f, gameObject);
        while (GameManager.Instance != null && GameManager.Instance.IsPaused) yield return null;
        BraveTime.ClearMultiplier(gameObject);
        MetalGearActive = false;
    }

    public void UpdatePlayerConsumables(PlayerConsumables playerConsumables) { }

    public void UpdateGunData(GunInventory inventory, int inventoryShift, PlayerController sourcePlayer) { }

    public void DeregisterDefaultLabel(Transform attachTransform) { }

    public void ToggleAllDefaultLabels(bool visible, string reason) { }

    public void ReenableCoopPlayerUI(PlayerController player) { }
}

public class Pixelator : MonoBehaviour
{
    private static Pixelator m_instance;

    public static Pixelator Instance
    {
        get { return m_instance; }
        set { m_instance = value; }
    }

    public static bool HasInstance { get { return m_instance != null; } }

    public bool DoFinalNonFadedLayer;
    public bool DoRenderGBuffer = true;
    public bool DoOcclusionLayer = true;
    public bool DoMinimap = true;
    public float fade = 1f;
    public float saturation = 1f;
    public float pointLightMultiplier = 1f;
    public float m_gammaAdjustment;
    public Color FadeColor = Color.black;
    public Material FadeMaterial;
    public Material AdditionalCoreStackRenderPass;
    public Camera AdditionalPreBGCamera;
    public Camera AdditionalBGCamera;
    public List<AdditionalBraveLight> AdditionalBraveLights = new List<AdditionalBraveLight>();
    public int CurrentMacroResolutionX = 480;
    public int CurrentMacroResolutionY = 270;
    public int CurrentTileScale = 3;
    public int ScaleTileScale = 3;

    private readonly List<Material> m_additionalRenderPasses = new List<Material>();

    private void Awake() { m_instance = this; }

    /// <summary>
    /// Ignores duration and holdTime and sets fade straight to its end value, 0 or 1 by reverse;
    /// the game's fade moves there over the given time.
    /// </summary>
    public void FadeToBlack(float duration, bool reverse = false, float holdTime = 0f)
    {
        FadeColor = Color.black;
        fade = reverse ? 1f : 0f;
    }

    public void FadeToColor(float duration, Color c, bool reverse = false, float holdTime = 0f)
    {
        FadeColor = c;
        fade = reverse ? 1f : 0f;
    }

    public void TimedFreezeFrame(float duration, float holdDuration) { }

    public void ClearFreezeFrame() { }

    public void ClearCachedFrame() { }

    public void LerpToLetterbox(float targetLetterboxPercentage, float duration) { }

    public void RegisterAdditionalRenderPass(Material pass)
    {
        if (!m_additionalRenderPasses.Contains(pass)) m_additionalRenderPasses.Add(pass);
    }

    public void DeregisterAdditionalRenderPass(Material pass) { m_additionalRenderPasses.Remove(pass); }

    public void TriggerPastFadeIn() { }

    public void ProcessOcclusionChange(IntVector2 startingPosition, float targetVisibility, RoomHandler targetRoom, bool useFloodFill = true) { }

    public void ProcessRoomAdditionalExits(IntVector2 startingPosition, RoomHandler targetRoom, bool useFloodFill = true) { }

    protected void OnRenderImage(RenderTexture source, RenderTexture target) { }
}

public class UINotificationController : MonoBehaviour
{
    public enum NotificationColor { SILVER }

    public void DoCustomNotification(string header, string description, tk2dSpriteCollectionData collection, int spriteId, NotificationColor notifyColor = NotificationColor.SILVER, bool allowQueueing = false, bool forceSingleLine = false) { }

    private int m_spiceCount;

    // Reads the player's spice count (the read the plug-in rewrites).
    private void SetupTexts()
    {
        PlayerController player = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
        m_spiceCount = player != null ? player.spiceCount : 0;
    }
}

public class GameUIItemController : MonoBehaviour
{
    public bool temporarilyPreventVisible;

    public void ToggleRenderers(bool value) { }

    public void OnDisplayConversation(bool value) { }

    public void OnDisplayTextPrompt(bool value) { }
}

public class GameUIAmmoController : MonoBehaviour
{
    public void ToggleRenderers(bool value) { }

    public void OnDisplayConversation(bool value) { }

    public void OnDisplayTextPrompt(bool value) { }
}

public class GameUIHeartController : MonoBehaviour { }

public class GameUIBlankController : MonoBehaviour
{
    public List<dfSprite> extantBlanks = new List<dfSprite>();
}

public class GameUICoreController : MonoBehaviour
{
    public void OnDisplayConversationOptions(IEnumerator routine) { }

    public void OnDisplayConversation(bool value) { }

    public void ClearQuestTrackers(bool value) { }

    public void ClearLoreTrackers(bool value) { }

    public void RefreshItemHighlights() { }

    public void OnMajorUIShown() { }
}

public class GameUIBossHealthController : MonoBehaviour
{
    private readonly List<HealthHaver> m_healthHavers = new List<HealthHaver>();
    private readonly List<bool> m_barsActive = new List<bool>();

    public List<dfSprite> barSprites = new List<dfSprite>();

    public bool IsActive { get; private set; }

    public void RegisterBossHealthHaver(HealthHaver healthHaver, string bossName = null)
    {
        if (healthHaver == null || m_healthHavers.Contains(healthHaver)) return;
        m_healthHavers.Add(healthHaver);
        m_barsActive.Add(true);
        IsActive = true;
    }

    public void DeregisterBossHealthHaver(HealthHaver healthHaver)
    {
        int index = m_healthHavers.IndexOf(healthHaver);
        if (index < 0) return;
        m_healthHavers.RemoveAt(index);
        m_barsActive.RemoveAt(index);
        IsActive = m_healthHavers.Count > 0;
    }

    public void DisableBossHealth()
    {
        m_healthHavers.Clear();
        m_barsActive.Clear();
        IsActive = false;
    }

    public IEnumerator TriggerBossPortraitCR(PortraitSlideSettings portraitSlideSettings)
    {
        yield return null;
    }

    public void EndBossPortraitEarly() { }
}

public class ConversationBarController : MonoBehaviour
{
    private void LateUpdate()
    {
        if (GameManager.Instance != null && GameManager.Instance.IsPaused) return;
    }

    private void HandleOptionHover(dfControl control) { }

    private void HandleOptionClick(dfControl control) { }
}

public class TextBoxManager : MonoBehaviour
{
    public enum BoxSlideOrientation { NO_ADJUSTMENT }

    public static bool TIME_INVARIANT;

    private static Dictionary<Transform, GameObject> extantTextBoxMap = new Dictionary<Transform, GameObject>();

    private string m_text;

    public static bool HasTextBox(Transform parent)
    {
        GameObject box;
        return parent != null && extantTextBoxMap.TryGetValue(parent, out box) && box != null;
    }

    public static void ShowTextBox(Vector3 worldPosition, Transform parent, float duration, string text, string audioTag = "", bool instant = true, BoxSlideOrientation slideOrientation = BoxSlideOrientation.NO_ADJUSTMENT, bool showContinueText = false, bool useAlienLanguage = false)
    {
        if (parent == null) return;
        GameObject box;
        if (!extantTextBoxMap.TryGetValue(parent, out box) || box == null)
        {
            box = new GameObject("TextBox");
            box.transform.SetParent(parent);
            box.AddComponent<TextBoxManager>();
            extantTextBoxMap[parent] = box;
        }
        box.transform.position = worldPosition;
        box.GetComponent<TextBoxManager>().m_text = text;
    }

    public static void ShowInfoBox(Vector3 worldPosition, Transform parent, float duration, string text, bool instant = true, bool showContinueText = false)
    {
        ShowTextBox(worldPosition, parent, duration, text, string.Empty, instant, BoxSlideOrientation.NO_ADJUSTMENT, showContinueText);
    }

    public static void ClearTextBox(Transform parent) { ClearTextBoxImmediate(parent); }

    public static void ClearTextBoxImmediate(Transform parent)
    {
        GameObject box;
        if (parent == null || !extantTextBoxMap.TryGetValue(parent, out box)) return;
        extantTextBoxMap.Remove(parent);
        if (box != null) Destroy(box);
    }
}

public static class StringTableManager
{
    public enum GungeonSupportedLanguages { ENGLISH, CHINESE }

    /// <summary>
    /// Gives the key back unchanged, and the three calls below do the same with index ignored,
    /// where the game looks the key up in its string tables and gives the text for the current
    /// language.
    /// </summary>
    public static string GetString(string key) { return key; }

    public static string GetEnemiesString(string key, int index = -1) { return key; }

    public static string GetItemsString(string key, int index = -1) { return key; }

    public static string GetSynergyString(string key, int index = -1) { return key; }
}
