// Stand-in for the game's assembly (Assembly-CSharp): the menus (main menu, pause, options, key bindings, result
// pages' neighbours). Controls hold their state; menu actions only change that state.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UIKeyControls : MonoBehaviour
{
    public dfControl up;
    public dfControl down;
    public dfControl left;
    public dfControl right;
    public bool selectOnAction;
}

public class KeyboardBindingMenuOption : MonoBehaviour
{
    public dfLabel CommandLabel;
    public dfButton KeyButton;
    public dfButton AltKeyButton;
    public dfLabel AltAlignLabel;
    public bool NonBindable;
}

public class FullOptionsMenuController : MonoBehaviour
{
    public dfPanel TabKeyboardBindings;
    public dfPanel ModalKeyBindingDialog;
    public dfButton PrimaryConfirmButton;
    public dfButton PrimaryCancelButton;
    public dfButton PrimaryResetDefaultsButton;

    public bool IsVisible
    {
        get { dfControl c = GetComponent<dfControl>(); return c != null && c.IsVisible; }
    }

    public void DoModalKeyBindingDialog(string controlName)
    {
        if (ModalKeyBindingDialog != null) ModalKeyBindingDialog.IsVisible = true;
    }

    public void ClearModalKeyBindingDialog(dfControl source, dfEventArgs args)
    {
        if (ModalKeyBindingDialog != null) ModalKeyBindingDialog.IsVisible = false;
    }

    public void FullyReinitializeKeyboardBindings() { InitializeKeyboardBindingsPanel(); }

    private void InitializeKeyboardBindingsPanel() { }

    private void ShowOptionsMenu() { }
}

public class PauseMenuController : MonoBehaviour
{
    public dfButton ReturnToGameButton;
    public dfButton BestiaryButton;
    public dfButton OptionsButton;
    public dfButton QuickRestartButton;
    public dfButton ExitToMainMenuButton;
    public dfButton QuitGameButton;
    public dfPanel metaCurrencyPanel;

    private void Start() { }

    private void OnVisibilityChanged(dfControl control, bool value) { }

    private void DoReturnToGame(dfControl control, dfMouseEventArgs mouseEvent)
    {
        if (GameManager.Instance != null) GameManager.Instance.Unpause();
    }

    private void DoShowBestiary(dfControl control, dfMouseEventArgs mouseEvent) { }

    private void DoShowBestiaryToTarget(EncounterTrackable target) { }

    private void DoQuickRestart(dfControl control, dfMouseEventArgs mouseEvent) { StartCoroutine(HandleQuickRestart()); }

    private IEnumerator HandleQuickRestart()
    {
        yield return null;
        QuickRestartOptions options = AmmonomiconDeathPageController.GetNumMetasToQuickRestart();
        if (GameManager.Instance != null) GameManager.Instance.QuickRestart(options);
    }

    private void DoExitToMainMenu(dfControl control, dfMouseEventArgs mouseEvent) { }
}

public class MainMenuFoyerController : MonoBehaviour
{
    public dfButton NewGameButton;
    public dfButton ContinueGameButton;
    public dfButton ControlsButton;
    public dfButton XboxLiveButton;
    public dfButton QuitGameButton;

    private bool Initialized;
    private bool m_faded;
    private bool m_wasFadedThisFrame;

    // The title's buttons answer clicks: NEW GAME starts a new game, the platform button signs in.
    private void InitializeMainMenu()
    {
        Initialized = true;
        if (NewGameButton != null) NewGameButton.Click += delegate { NewGameInternal(); };
        if (XboxLiveButton != null) XboxLiveButton.Click += delegate { SignInToPlatform(); };
    }

    private void FixButtonPositions() { }

    private void UpdateMainMenuText() { }

    private void SignInToPlatform() { }

    private bool IsDioramaRevealed(bool doReveal = false) { return true; }

    // The menu sets itself up on its first frame on the title screen.
    private void Update()
    {
        m_wasFadedThisFrame = false;
        if (!Initialized && Foyer.DoMainMenu) InitializeMainMenu();
    }

    // The menu fades out: its buttons are hidden.
    public void DisableMainMenu()
    {
        m_faded = true;
        foreach (dfButton button in new[] { NewGameButton, ContinueGameButton, ControlsButton, XboxLiveButton, QuitGameButton })
            if (button != null) button.IsVisible = false;
    }

    // A new game leaves the title: the menu fades out and the Foyer, where the character is chosen, takes over.
    private void NewGameInternal()
    {
        if (m_faded || !Foyer.DoMainMenu) return;
        DisableMainMenu();
        Foyer.DoMainMenu = false;
    }
}

public struct QuickRestartOptions
{
    public bool GunGame;
    public ChallengeModeType ChallengeMode;
    public bool BossRush;
    public int NumMetas;
}

public class FoyerInfoPanelController : MonoBehaviour
{
    public PlayableCharacters characterIdentity;
    public Vector3 offset;
}

public class CharacterSelectIdlePhase
{
}

public class CharacterSelectIdleDoer : MonoBehaviour
{
    public string coreIdleAnimation;
    public string onSelectedAnimation;
    public CharacterSelectIdlePhase[] phases = new CharacterSelectIdlePhase[0];
    public bool IsEevee;
}

public class TerminatorPanelController : MonoBehaviour
{
    public dfLabel leftLabel;
    public dfLabel rightLabel;
    public dfLabel bottomLabel;

    public void Trigger() { }
}

public class TitleDioramaController : MonoBehaviour
{
    public tk2dSprite PastIslandSprite;
    public Camera m_fadeCamera;
}

public class TimeTubeCreditsController : MonoBehaviour
{
    public static bool IsTimeTubing;

    /// <summary>
    /// Keeps IsTimeTubing set for only one frame in this stub; the game's credits sequence keeps it
    /// set for as long as the credits run.
    /// </summary>
    public IEnumerator HandleTimeTubeCredits()
    {
        IsTimeTubing = true;
        yield return null;
        IsTimeTubing = false;
    }
}
