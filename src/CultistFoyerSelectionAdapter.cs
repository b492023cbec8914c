/*
 * Turns the Foyer's coop Cultist NPC into an ordinary character-select entry and back again.
 * PrepareForNormalSelection saves the flag's coop setting and overhead element, adds or sets up an
 * idle doer, and rewrites one PlayMaker FSM so that interacting leads to a character change
 * instead of a coop toggle. RestoreOriginalCoopNpc undoes each change from the saved fields.
 * Either step can be deferred: conversion while the NPC talks, and restore while it talks, while
 * character select runs, or while the primary player is the Cultist. Update retries both every
 * frame. Foyer.OnPlayerCharacterChanged carries the selection callback and a swap-out check.
 */
using Dungeonator;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Turns the Foyer coop Cultist NPC into a normal character-select entry (idle pose, overhead element,
    /// shader and character-change FSM) while online, and restores the original coop NPC when offline.
    /// </summary>
    internal sealed class CultistFoyerSelectionAdapter : MonoBehaviour
    {
        /// <summary>
        /// Set once the FSM and flag have been changed. A later PrepareForNormalSelection only
        /// resyncs visibility, so the originals saved on the first call are never overwritten with
        /// converted values.
        /// </summary>
        internal bool converted;
        /// <summary>
        /// Set when a mid-foyer join arrives while the NPC is talking. Update converts once the
        /// talk ends, or drops the request if online selection is no longer active.
        /// </summary>
        internal bool pendingMidFoyerConvert;
        /// <summary>
        /// Set when a restore had to wait. Update restores once nothing blocks it, and
        /// PrepareForNormalSelection cancels it.
        /// </summary>
        internal bool pendingOfflineRestore;
        /// <summary>
        /// Raised while the NPC is hidden until the primary player changes to a non-Cultist
        /// character. Cleared by that change or by a new conversion.
        /// </summary>
        internal bool offlineHiddenWaitingSwapOut;
        /// <summary>
        /// Flag values captured before conversion, which RestoreOriginalCoopNpc writes back.
        /// </summary>
        private bool origIsCoopCharacter;
        private GameObject origOverheadElement;
        /// <summary>
        /// Non-null only when this component created the idle doer. Restore then destroys it and
        /// leaves any pre-existing doer in place.
        /// </summary>
        private CharacterSelectIdleDoer addedIdleDoer;
        private PlayMakerFSM modifiedFsm;
        /// <summary>
        /// The transition, dialogue action and state changed by ApplyFsmConversion, each paired
        /// with its original value for RevertFsmConversion. A null entry means that part was not
        /// changed.
        /// </summary>
        private FsmTransition modifiedInteractTransition;
        private string origInteractToState;
        private DialogueBox modifiedDialogueBox;
        private string origDialogue0;
        private FsmState modifiedChangeState;
        private FsmStateAction origChangeAction;
        /// <summary>
        /// Stops the flag's selection callback from being added twice. Reset when the original NPC
        /// is restored.
        /// </summary>
        private bool subscribedToPlayerChanged;

        /// <summary>
        /// Looks the component up on every access; nothing is stored.
        /// </summary>
        private FoyerCharacterSelectFlag CachedFlag
        {
            get { return GetComponent<FoyerCharacterSelectFlag>(); }
        }

        /// <summary>
        /// Returns false with no changes when the flag component is missing, or when a mid-foyer
        /// join finds the NPC talking and the conversion is deferred. Otherwise it returns true
        /// with the NPC converted.
        /// </summary>
        internal bool PrepareForNormalSelection(Foyer foyer, bool isMidFoyerJoin)
        {
            var flag = CachedFlag;
            if (flag == null) return false;

            // A new conversion request overrides any pending offline restore or hidden wait.
            pendingOfflineRestore = false;
            offlineHiddenWaitingSwapOut = false;

            // If already converted, only visibility is made to follow the current primary player.
            // Mid-foyer joins also re-hook the callback, the shader and the selection entry.
            if (converted)
            {
                SyncVisibilityWithCurrentPrimary(flag);
                if (isMidFoyerJoin && foyer != null)
                {
                    EnsureNormalCallbackAndShader(foyer, flag);
                    EtgMultiplayerPlugin.TryInsertCultistIntoActiveCharacterSelect(flag);
                }
                return true;
            }

            if (isMidFoyerJoin && flag.talkDoer != null && flag.talkDoer.IsTalking)
            {
                pendingMidFoyerConvert = true;
                return false;
            }
            pendingMidFoyerConvert = false;

            bool origActive = gameObject.activeSelf;

            // Originals are captured before any field is changed below, because restore writes
            // these exact values back.
            origIsCoopCharacter = flag.IsCoopCharacter;
            origOverheadElement = flag.OverheadElement;

            // The object stays inactive while its components and FSM are edited. The
            // primary-player check below decides whether it is shown again.
            if (origActive)
            {
                gameObject.SetActive(false);
            }

            // When the flag has no overhead element, it borrows the talk doer's pre-interact
            // element. Restore puts back the saved value, which is null in that case.
            if (flag.OverheadElement == null && flag.talkDoer != null && flag.talkDoer.OverheadUIElementOnPreInteract != null)
            {
                flag.OverheadElement = flag.talkDoer.OverheadUIElementOnPreInteract;
            }

            var idler = GetComponent<CharacterSelectIdleDoer>();
            if (idler == null)
            {
                idler = gameObject.AddComponent<CharacterSelectIdleDoer>();
                addedIdleDoer = idler;
            }
            // The idle doer plays only the core Cultist idle, with no selection animation and no
            // idle phases.
            idler.coreIdleAnimation = CultistSelectionRules.CultistIdleAnimation;
            idler.onSelectedAnimation = string.Empty;
            idler.phases = new CharacterSelectIdlePhase[0];
            idler.IsEevee = false;

            ApplyFsmConversion();

            flag.IsCoopCharacter = false;

            converted = true;

            // If the primary player already is the Cultist, the NPC stays hidden with collision
            // off. Otherwise it is shown and toggled on as a selectable entry.
            bool isPrimaryHost = IsPrimaryPlayerCultist();

            if (isPrimaryHost)
            {
                gameObject.SetActive(false);
                if (flag.specRigidbody != null)
                {
                    flag.specRigidbody.enabled = false;
                }
            }
            else
            {
                gameObject.SetActive(true);
                flag.ToggleSelf(true);
            }

            // Only mid-foyer joins hook the selection callback and shader and insert the entry
            // into the character select that is already running.
            if (isMidFoyerJoin && foyer != null)
            {
                EnsureNormalCallbackAndShader(foyer, flag);
                EtgMultiplayerPlugin.TryInsertCultistIntoActiveCharacterSelect(flag);
            }

            return true;
        }

        /// <summary>
        /// Hides the NPC with collision off and waits for the primary player to change character.
        /// Removing the handler before combining keeps at most one copy of it on the event, even
        /// when this is called repeatedly.
        /// </summary>
        internal void SetupOfflineHiddenWaitForSwapOut(Foyer foyer)
        {
            var flag = CachedFlag;
            if (flag == null) return;

            offlineHiddenWaitingSwapOut = true;
            gameObject.SetActive(false);
            if (flag.specRigidbody != null)
            {
                flag.specRigidbody.enabled = false;
            }

            if (foyer != null)
            {
                foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Remove(foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(OnOfflineSwapOutCheck));
                foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Combine(foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(OnOfflineSwapOutCheck));
            }
        }

        /// <summary>
        /// Runs on every character change. Null and Cultist changes are ignored, so the wait goes
        /// on. On the first other character the handler unsubscribes itself. A converted NPC is
        /// then fully restored; an unconverted one is simply shown again, with its outline removed
        /// and collision restored.
        /// </summary>
        private void OnOfflineSwapOutCheck(PlayerController newCharacter)
        {
            if (newCharacter == null || newCharacter.characterIdentity == PlayableCharacters.CoopCultist) return;

            var foyer = Foyer.Instance;
            if (foyer != null)
            {
                foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Remove(foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(OnOfflineSwapOutCheck));
            }

            offlineHiddenWaitingSwapOut = false;

            if (converted)
            {
                RestoreOriginalCoopNpc(foyer);
            }
            else
            {
                var flag = CachedFlag;
                gameObject.SetActive(true);
                if (flag != null)
                {
                    if (flag.sprite != null)
                    {
                        SpriteOutlineManager.RemoveOutlineFromSprite(flag.sprite, true);
                    }
                    if (flag.specRigidbody != null)
                    {
                        flag.specRigidbody.enabled = true;
                        if (PhysicsEngine.HasInstance && PhysicsEngine.Instance != null)
                        {
                            PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(flag.specRigidbody);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores at once unless the NPC is talking, character select is running or the primary
        /// player is the Cultist; in those cases the restore is left pending for Update. When the
        /// primary player is the Cultist, the swap-out check is also hooked, so the restore follows
        /// that player changing character.
        /// </summary>
        internal void RequestRestoreForOffline(Foyer foyer)
        {
            pendingMidFoyerConvert = false;
            if (!converted) return;

            var flag = CachedFlag;
            bool isTalking = flag != null && flag.talkDoer != null && flag.talkDoer.IsTalking;
            bool inSelection = (GameManager.HasInstance && GameManager.Instance != null && GameManager.Instance.IsSelectingCharacter) || Foyer.IsCurrentlyPlayingCharacterSelect;

            if (isTalking || inSelection || IsPrimaryPlayerCultist())
            {
                pendingOfflineRestore = true;
                if (IsPrimaryPlayerCultist() && foyer != null)
                {
                    foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Remove(foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(OnOfflineSwapOutCheck));
                    foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Combine(foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(OnOfflineSwapOutCheck));
                }
                return;
            }

            RestoreOriginalCoopNpc(foyer);
        }

        private void Update()
        {
            var mod = EtgMultiplayerPlugin.Instance;

            // Waits until the NPC stops talking. On success PrepareForNormalSelection clears the
            // pending flag itself.
            if (pendingMidFoyerConvert)
            {
                var flag = CachedFlag;
                if (flag != null && (flag.talkDoer == null || !flag.talkDoer.IsTalking))
                {
                    if (mod != null && mod.IsOnlineCultistSelectionActive())
                    {
                        PrepareForNormalSelection(Foyer.Instance, true);
                    }
                    else
                    {
                        pendingMidFoyerConvert = false;
                    }
                }
            }

            // A pending restore is cancelled if online Cultist selection became active again, so
            // the NPC stays converted.
            if (pendingOfflineRestore && converted)
            {
                if (mod != null && mod.IsOnlineCultistSelectionActive())
                {
                    pendingOfflineRestore = false;
                    return;
                }

                var flag = CachedFlag;
                bool isTalking = flag != null && flag.talkDoer != null && flag.talkDoer.IsTalking;
                bool inSelection = (GameManager.HasInstance && GameManager.Instance != null && GameManager.Instance.IsSelectingCharacter) || Foyer.IsCurrentlyPlayingCharacterSelect;

                // These are the same blocking conditions as in RequestRestoreForOffline, checked
                // again every frame.
                if (!isTalking && !inSelection && !IsPrimaryPlayerCultist())
                {
                    RestoreOriginalCoopNpc(Foyer.Instance);
                }
            }
        }

        /// <summary>
        /// Undoes the conversion in this order: hide the NPC, revert the FSM, write back the saved
        /// flag values, destroy an added idle doer, swap the event subscriptions back, then show
        /// the NPC with its outline removed and collision on. The pending flags are cleared even
        /// when nothing was converted.
        /// </summary>
        internal void RestoreOriginalCoopNpc(Foyer foyer)
        {
            pendingOfflineRestore = false;
            pendingMidFoyerConvert = false;
            if (!converted) return;

            var flag = CachedFlag;
            // Without the flag nothing can be reverted, so only the converted marker is dropped.
            if (flag == null) { converted = false; return; }

            bool origActive = gameObject.activeSelf;
            if (origActive)
            {
                gameObject.SetActive(false);
            }

            RevertFsmConversion();

            flag.IsCoopCharacter = origIsCoopCharacter;
            flag.OverheadElement = origOverheadElement;

            if (addedIdleDoer != null)
            {
                Destroy(addedIdleDoer);
                addedIdleDoer = null;
            }

            // The selection callback and swap-out check come off, and the coop-mode callback that
            // EnsureNormalCallbackAndShader removed goes back on. Removing it first prevents a
            // duplicate subscription.
            if (foyer != null)
            {
                foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Remove(
                    foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(flag.OnSelectedCharacterCallback));
                foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Remove(
                    foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(OnOfflineSwapOutCheck));
                foyer.OnCoopModeChanged = (System.Action)System.Delegate.Remove(
                    foyer.OnCoopModeChanged, new System.Action(flag.OnCoopChangedCallback));
                foyer.OnCoopModeChanged = (System.Action)System.Delegate.Combine(
                    foyer.OnCoopModeChanged, new System.Action(flag.OnCoopChangedCallback));
            }
            subscribedToPlayerChanged = false;

            converted = false;

            gameObject.SetActive(true);
            if (flag.sprite != null)
            {
                SpriteOutlineManager.RemoveOutlineFromSprite(flag.sprite, true);
            }
            if (flag.specRigidbody != null)
            {
                flag.specRigidbody.enabled = true;
                if (PhysicsEngine.HasInstance && PhysicsEngine.Instance != null)
                {
                    PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(flag.specRigidbody);
                }
            }
        }

        /// <summary>
        /// The hidden branch turns collision off. The shown branch calls ToggleSelf(true) and
        /// leaves the rigidbody as it is.
        /// </summary>
        private void SyncVisibilityWithCurrentPrimary(FoyerCharacterSelectFlag flag)
        {
            if (IsPrimaryPlayerCultist())
            {
                if (gameObject.activeSelf)
                {
                    gameObject.SetActive(false);
                }
                if (flag.specRigidbody != null)
                {
                    flag.specRigidbody.enabled = false;
                }
            }
            else
            {
                if (!gameObject.activeSelf)
                {
                    gameObject.SetActive(true);
                }
                flag.ToggleSelf(true);
            }
        }

        /// <summary>
        /// Detaches the coop-mode callback, adds the selection callback only once, and forces an
        /// override material on the sprite.
        /// </summary>
        private void EnsureNormalCallbackAndShader(Foyer foyer, FoyerCharacterSelectFlag flag)
        {
            foyer.OnCoopModeChanged = (System.Action)System.Delegate.Remove(
                foyer.OnCoopModeChanged, new System.Action(flag.OnCoopChangedCallback));
            if (!subscribedToPlayerChanged)
            {
                foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Remove(
                    foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(flag.OnSelectedCharacterCallback));
                foyer.OnPlayerCharacterChanged = (System.Action<PlayerController>)System.Delegate.Combine(
                    foyer.OnPlayerCharacterChanged, new System.Action<PlayerController>(flag.OnSelectedCharacterCallback));
                subscribedToPlayerChanged = true;
            }

            var sprite = flag.sprite;
            if (sprite != null)
            {
                sprite.usesOverrideMaterial = true;
                var renderer = sprite.renderer;
                // Shaders whose name contains PlayerPalettized are left alone. Others are replaced
                // by the cached shader, and a null lookup leaves the material unchanged.
                if (renderer != null && renderer.material != null &&
                    renderer.material.shader != null &&
                    !renderer.material.shader.name.Contains("PlayerPalettized"))
                {
                    var shader = ShaderCache.Acquire("Brave/LitTk2dCustomFalloffTiltedCutout");
                    if (shader != null)
                    {
                        renderer.material.shader = shader;
                    }
                }
            }
        }

        /// <summary>
        /// Edits only the first PlayMakerFSM that holds all four named states and a ChangeCoopMode
        /// action in the change state, then returns. Its sitting state's playerInteract transition
        /// is pointed at the switchboard state. The first speech's first dialogue line gets the new
        /// key. The ChangeCoopMode action is replaced by ChangeToNewCharacter for the Cultist
        /// prefab. If no FSM matches, nothing is recorded and the revert does nothing.
        /// </summary>
        private void ApplyFsmConversion()
        {
            PlayMakerFSM[] allFsms = GetComponents<PlayMakerFSM>();
            foreach (var fsm in allFsms)
            {
                if (fsm == null || fsm.Fsm == null || fsm.FsmStates == null) continue;

                FsmState stateSitting = null, stateSwitchboard = null, stateFirstSpeech = null, stateChange = null;
                foreach (var s in fsm.FsmStates)
                {
                    if (s == null) continue;
                    if (s.Name == CultistSelectionRules.CultistFsmSittingState) stateSitting = s;
                    if (s.Name == CultistSelectionRules.CultistFsmSwitchboardState) stateSwitchboard = s;
                    if (s.Name == CultistSelectionRules.CultistFsmFirstSpeechState) stateFirstSpeech = s;
                    if (s.Name == CultistSelectionRules.CultistFsmChangeState) stateChange = s;
                }

                if (stateSitting != null && stateSwitchboard != null && stateFirstSpeech != null && stateChange != null)
                {
                    stateChange.LoadActions();
                    stateFirstSpeech.LoadActions();

                    int coopToggledActionIndex = -1;
                    if (stateChange.Actions != null)
                    {
                        for (int i = 0; i < stateChange.Actions.Length; i++)
                        {
                            if (stateChange.Actions[i] is ChangeCoopMode)
                            {
                                coopToggledActionIndex = i;
                                break;
                            }
                        }
                    }

                    // Without a ChangeCoopMode action this FSM is skipped entirely, even if its
                    // transition and dialogue would match.
                    if (coopToggledActionIndex >= 0)
                    {
                        if (stateSitting.Transitions != null)
                        {
                            foreach (var trans in stateSitting.Transitions)
                            {
                                if (trans != null && trans.EventName == "playerInteract")
                                {
                                    modifiedInteractTransition = trans;
                                    origInteractToState = trans.ToState;
                                    trans.ToState = stateSwitchboard.Name;
                                    break;
                                }
                            }
                        }

                        if (stateFirstSpeech.Actions != null)
                        {
                            foreach (var act in stateFirstSpeech.Actions)
                            {
                                var db = act as DialogueBox;
                                if (db != null && db.dialogue != null && db.dialogue.Length > 0)
                                {
                                    modifiedDialogueBox = db;
                                    origDialogue0 = db.dialogue[0].Value;
                                    db.dialogue[0].Value = CultistSelectionRules.CultistNewDialogueKey;
                                    break;
                                }
                            }
                        }

                        // The original action and its index are kept so the same slot can be put
                        // back. Actions is non-null here, because the index is only found in a
                        // non-null array.
                        origChangeAction = stateChange.Actions[coopToggledActionIndex];
                        origChangeActionIndex = coopToggledActionIndex;
                        modifiedChangeState = stateChange;
                        var changeAct = new ChangeToNewCharacter();
                        changeAct.PlayerPrefabPath = CultistSelectionRules.CultistPrefabPath;
                        // The new action is initialised against the change state before it takes
                        // the old action's slot.
                        changeAct.Init(stateChange);
                        stateChange.Actions[coopToggledActionIndex] = changeAct;

                        modifiedFsm = fsm;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Restores each recorded part on its own and clears its record, so a second call changes
        /// nothing. The action is only put back while the saved index still fits the state's
        /// Actions array.
        /// </summary>
        private void RevertFsmConversion()
        {
            if (modifiedInteractTransition != null)
            {
                modifiedInteractTransition.ToState = origInteractToState;
                modifiedInteractTransition = null;
            }

            if (modifiedDialogueBox != null && modifiedDialogueBox.dialogue != null && modifiedDialogueBox.dialogue.Length > 0)
            {
                modifiedDialogueBox.dialogue[0].Value = origDialogue0;
                modifiedDialogueBox = null;
            }

            if (modifiedChangeState != null && modifiedChangeState.Actions != null &&
                origChangeActionIndex >= 0 && origChangeActionIndex < modifiedChangeState.Actions.Length && origChangeAction != null)
            {
                modifiedChangeState.Actions[origChangeActionIndex] = origChangeAction;
                modifiedChangeState = null;
                origChangeAction = null;
                origChangeActionIndex = -1;
            }

            modifiedFsm = null;
        }

        /// <summary>
        /// -1 means no action is currently swapped.
        /// </summary>
        private int origChangeActionIndex = -1;

        /// <summary>
        /// False when there is no GameManager or no primary player.
        /// </summary>
        private static bool IsPrimaryPlayerCultist()
        {
            return GameManager.HasInstance && GameManager.Instance != null &&
                   GameManager.Instance.PrimaryPlayer != null &&
                   GameManager.Instance.PrimaryPlayer.characterIdentity == PlayableCharacters.CoopCultist;
        }
    }
}
