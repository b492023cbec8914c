// Stand-in for the game's assembly (Assembly-CSharp): the Ammonomicon (the in-game book), its pages and the journal
// and encounter records. Plain state; draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The book controller keeps one static instance, set in Awake, along with its open and closing
/// flags. Opening takes effect at once. Closing takes one frame through a coroutine, and the
/// queued-unlock coroutine raises HandlingQueuedUnlocks for one frame around spawning the
/// notification object. Page renderers parent new sprites under themselves. The death page starts a
/// quick restart with default options one frame after its button is pressed.
/// </summary>
public class AmmonomiconInstanceManager : MonoBehaviour
{
}

public class AmmonomiconController : MonoBehaviour
{
    private static AmmonomiconController m_instance;

    public static AmmonomiconController Instance
    {
        get { return m_instance; }
        set { m_instance = value; }
    }

    public static AmmonomiconController ForceInstance { get { return m_instance; } }

    public static bool HasInstance { get { return m_instance != null; } }

    public GameObject AmmonomiconBasePrefab;
    public AmmonomiconInstanceManager Ammonomicon;
    public bool HandlingQueuedUnlocks;

    private bool m_isOpen;
    private bool m_isOpening;
    private bool m_closing;
    private bool m_transitionIsQueued;
    private AmmonomiconPageRenderer m_leftPage;
    private AmmonomiconPageRenderer m_rightPage;
    private AmmonomiconPageRenderer m_ImpendingLeftPageManager;
    private AmmonomiconPageRenderer m_ImpendingRightPageManager;

    public bool IsOpen { get { return m_isOpen; } }
    public bool IsOpening { get { return m_isOpening; } }
    public bool IsClosing { get { return m_closing; } }
    public AmmonomiconPageRenderer CurrentLeftPageRenderer { get { return m_leftPage; } }
    public AmmonomiconPageRenderer CurrentRightPageRenderer { get { return m_rightPage; } }
    public AmmonomiconPageRenderer ImpendingLeftPageRenderer { get { return m_ImpendingLeftPageManager; } }
    public AmmonomiconPageRenderer ImpendingRightPageRenderer { get { return m_ImpendingRightPageManager; } }

    private void Awake() { m_instance = this; }

    public void OpenAmmonomicon(bool isDeath, bool isVictory) { m_isOpen = true; }

    private void ForceTerminateClosing() { m_closing = false; }

    private IEnumerator HandleCloseAmmonomicon(bool isPageTransition)
    {
        m_closing = true;
        yield return null;
        m_isOpen = false;
        m_closing = false;
    }

    private GameObject m_unlockNotificationPrefab;

    // Shows each queued unlock: the Instantiate call the plug-in retargets inside the iterator.
    private IEnumerator HandleQueuedUnlocks_CR()
    {
        HandlingQueuedUnlocks = true;
        if (m_unlockNotificationPrefab != null)
            UnityEngine.Object.Instantiate((UnityEngine.Object)m_unlockNotificationPrefab, transform.position, Quaternion.identity);
        yield return null;
        HandlingQueuedUnlocks = false;
    }
}

public class AmmonomiconPageRenderer : MonoBehaviour
{
    public enum PageType { DEATH_LEFT }

    public PageType pageType;
    public Renderer targetRenderer;

    public void Disable(bool isPrecache = false) { }

    public void Dispose() { }

    public void BoxArrangeItems(dfPanel panel, List<tk2dBaseSprite> sprites, Vector2 topLeftOffset, Vector2 spacing, ref List<tk2dBaseSprite> arrayOutput) { }

    public T AddSpriteToPage<T>(tk2dSpriteCollectionData collection, int spriteId) where T : tk2dBaseSprite
    {
        var go = new GameObject("ammonomicon sprite");
        go.transform.SetParent(transform);
        T sprite = go.AddComponent<T>();
        sprite.SetSprite(collection, spriteId);
        return sprite;
    }

    public void InitializeDeathPageLeft() { }

    public void InitializeDeathPageRight() { }

    private IEnumerator HandleDeathItemsClipping(dfPanel panel, List<tk2dBaseSprite> sprites)
    {
        yield return null;
    }
}

public class AmmonomiconDeathPageController : MonoBehaviour
{
    public bool isRightPage;
    public dfLabel gungeoneerLabel;
    public dfLabel areaLabel;
    public dfLabel timeLabel;
    public dfLabel moneyLabel;
    public dfLabel killsLabel;
    public dfLabel deathNumberLabel;
    public dfLabel coopDeathNumberLabel;

    private dfButton quickRestartButton;
    private dfButton mainMenuButton;

    public static QuickRestartOptions GetNumMetasToQuickRestart() { return default(QuickRestartOptions); }

    public void DoInitialize()
    {
        if (!isRightPage) InitializeLeftPage();
    }

    private void InitializeLeftPage() { }

    private void DoQuickRestart(dfControl control, dfMouseEventArgs mouseEvent) { StartCoroutine(HandleQuickRestart()); }

    private IEnumerator HandleQuickRestart()
    {
        yield return null;
        QuickRestartOptions options = GetNumMetasToQuickRestart();
        if (GameManager.Instance != null) GameManager.Instance.QuickRestart(options);
    }

    private void DoMainMenu(dfControl control, dfMouseEventArgs mouseEvent) { }
}

public class JournalEntry
{
    public static int ReloadDataSemaphore;

    private string m_displayName = string.Empty;
    private string m_fullEntry = string.Empty;

    public JournalEntry.CustomJournalEntryType SpecialIdentifier;

    public enum CustomJournalEntryType { NONE }

    public string GetPrimaryDisplayName(bool duringStartup = false) { return m_displayName; }

    public string GetAmmonomiconFullEntry(bool isInfiniteAmmoGun, bool doesntDamageSecretWalls) { return m_fullEntry; }

    public void ClearCache() { }

    public string GetNotificationPanelDescription() { return string.Empty; }
}

public class EncounterTrackable : BraveBehaviour
{
    public static bool SuppressNextNotification;

    public string EncounterGuid = string.Empty;
    public bool IgnoreDifferentiator;
    public JournalEntry journalData = new JournalEntry();

    public void HandleEncounter() { }

    /// <summary>
    /// Always true here, unlike the real class, which checks the entry's prerequisites.
    /// </summary>
    public bool PrerequisitesMet() { return true; }
}

public class EncounterDatabaseEntry
{
    public string myGuid = string.Empty;
}
