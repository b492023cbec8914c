// Stand-in for the game's assembly (Assembly-CSharp): the game's own PlayMaker actions. Each keeps the fields its
// callers read and finishes on enter; no game logic runs.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

namespace HutongGames.PlayMaker.Actions
{
    public static class BravePlayMakerUtility
    {
        public enum ConsumableType { HEGEMONY_CURRENCY }

        /// <summary>
        /// The body is empty, so no consumable changes here, whereas the game's utility writes the
        /// given value to the player's count of that consumable.
        /// </summary>
        public static void SetConsumableValue(PlayerController player, ConsumableType type, float value) { }
    }

    public class DialogueBox : FsmStateAction
    {
        public FsmString[] dialogue = new FsmString[0];
        public FsmEvent[] events = new FsmEvent[0];

        private TalkDoerLite m_talkDoer;
        private string[] m_rawResponses;

        private bool m_responsesShown;

        public override void OnEnter() { m_responsesShown = false; }

        // One call each to ShowResponses, GetPlayerConversationResponse, ClearInputOverride and
        // Fsm.Event, two to Finish, and no exception block: the shape the plug-in's rewrite expects.
        public override void OnUpdate()
        {
            // The dialogue lines are never displayed: the first update goes straight to the
            // response options, while the game's action shows each line in a text box before
            // offering them.
            if (!m_responsesShown)
            {
                ShowResponses();
                m_responsesShown = true;
                return;
            }
            GameUIRoot ui = GameUIRoot.Instance;
            int response;
            if (ui == null || !ui.GetPlayerConversationResponse(out response)) return;
            PlayerController player = m_talkDoer != null ? m_talkDoer.TalkingPlayer : null;
            if (player != null) player.ClearInputOverride("conversation");
            if (response >= 0 && events != null && response < events.Length)
            {
                Fsm.Event(events[response]);
                Finish();
                return;
            }
            Finish();
        }

        public override void OnExit() { }

        private void ShowResponses()
        {
            GameUIRoot ui = GameUIRoot.Instance;
            PlayerController player = m_talkDoer != null ? m_talkDoer.TalkingPlayer : null;
            if (ui != null) ui.DisplayPlayerConversationOptions(player, m_rawResponses ?? new string[0]);
        }
    }

    public class TakeConsumable : FsmStateAction
    {
        public BravePlayMakerUtility.ConsumableType consumableType;
        public FsmEvent success;

        public override void OnEnter()
        {
            PlayerController player = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
            // This always writes 0, so the consumable is emptied and success always fires; the
            // game's action subtracts a set cost from the player's count instead.
            BravePlayMakerUtility.SetConsumableValue(player, consumableType, 0f);
            if (success != null && Fsm != null) Fsm.Event(success);
            Finish();
        }
    }

    public class CheckGunslingChallengeComplete : FsmStateAction
    {
        public GunslingChallengeType ChallengeType;
        public RoomHandler ChallengeRoom;
        public Gun GunToUse;
        public Gun GunToUsePrefab;

        public override void OnEnter() { }

        public void Succeed() { Finish(); }

        public void Fail() { Finish(); }
    }

    public class SetMode : FsmStateAction
    {
        public FsmString mode = new FsmString();

        public override void OnEnter() { Finish(); }
    }

    public class SelectGunslingGun : FsmStateAction
    {
        public GameObject SelectedObject;

        public override void OnEnter() { Finish(); }
    }

    public class SpawnPickup : FsmStateAction
    {
        public enum Mode { Give, SpawnPickupOnly }
        public enum SpawnLocation { SpawnInFrontOfPlayer, World }

        public Mode mode;
        public SpawnLocation spawnLocation;
        public FsmInt pickupId = new FsmInt();

        // Gives the pickup to the player or drops it: the two loot calls the plug-in retargets.
        public override void OnEnter()
        {
            PickupObject pickup = PickupObjectDatabase.GetById(pickupId.Value);
            PlayerController player = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
            if (pickup != null)
            {
                if (mode == Mode.Give && player != null)
                    LootEngine.TryGivePrefabToPlayer(pickup.gameObject, player, false);
                else
                    LootEngine.SpawnItem(pickup.gameObject, Owner != null ? Owner.transform.position : Vector3.zero, Vector2.down, 1f, true, false, false);
            }
            Finish();
        }
    }

    public class GiveConsumable : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class ChangeSaveStat : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class SynergraceGiveSelectedPickup : FsmStateAction
    {
        private Chest m_chestPrefab;

        // Spawns the selected chest: the chest call the plug-in retargets.
        public override void OnEnter()
        {
            if (m_chestPrefab != null && Owner != null)
            {
                Vector3 p = Owner.transform.position;
                Chest.Spawn(m_chestPrefab, new IntVector2((int)p.x, (int)p.y));
            }
            Finish();
        }
    }

    public class ThievingRatGrabby : FsmStateAction
    {
        public PickupObject TargetObject;

        // Drops what the rat grabbed: the loot call the plug-in retargets inside the iterator.
        private IEnumerator HandleGrabby()
        {
            yield return null;
            if (TargetObject != null)
                LootEngine.SpawnItem(TargetObject.gameObject, TargetObject.transform.position, Vector2.zero, 0f, true, false, false);
            Finish();
        }
    }

    public class BeginConversation : FsmStateAction
    {
        public enum ConversationType { NPC }
        public enum LockedConversation { Unlocked, FromState }

        public ConversationType conversationType;
        public LockedConversation locked;

        // Locks the talker and hides the HUD for the conversation: the three "conversation" reasons, the native
        // lock and the void calls the plug-in's conversation-lock rewrite gates.
        public override void OnEnter()
        {
            TalkDoerLite talker = Owner != null ? Owner.GetComponent<TalkDoerLite>() : null;
            PlayerController player = talker != null ? talker.TalkingPlayer : null;
            if (talker != null) talker.HasPlayerLocked = locked == LockedConversation.FromState;
            if (player != null) player.SetInputOverride("conversation");
            if (GameUIRoot.Instance != null)
            {
                GameUIRoot.Instance.HideCoreUI("conversation");
                GameUIRoot.Instance.ToggleLowerPanels(false, false, "conversation");
            }
            if (Pixelator.Instance != null) Pixelator.Instance.LerpToLetterbox(0.35f, 0.25f);
            if (GameManager.Instance.MainCameraController != null) GameManager.Instance.MainCameraController.SetManualControl(true);
            Finish();
        }
    }

    public class EndConversation : BeginConversation
    {
        // Undoes what BeginConversation set: the same shape in both ends, as the plug-in's rewrite expects.
        public override void OnEnter()
        {
            TalkDoerLite talker = Owner != null ? Owner.GetComponent<TalkDoerLite>() : null;
            PlayerController player = talker != null ? talker.TalkingPlayer : null;
            if (player != null) player.ClearInputOverride("conversation");
            if (GameUIRoot.Instance != null)
            {
                GameUIRoot.Instance.ShowCoreUI("conversation");
                GameUIRoot.Instance.ToggleLowerPanels(true, false, "conversation");
            }
            if (Pixelator.Instance != null) Pixelator.Instance.LerpToLetterbox(0f, 0.25f);
            if (GameManager.Instance.MainCameraController != null) GameManager.Instance.MainCameraController.SetManualControl(false);
            if (talker != null)
            {
                TextBoxManager.ClearTextBox(talker.transform);
                talker.HasPlayerLocked = false;
            }
            Finish();
        }

        public static void ForceEndConversation(TalkDoerLite talkDoer)
        {
            PlayerController player = talkDoer != null ? talkDoer.TalkingPlayer : null;
            if (player != null) player.ClearInputOverride("conversation");
            if (GameUIRoot.Instance != null)
            {
                GameUIRoot.Instance.ShowCoreUI("conversation");
                GameUIRoot.Instance.ToggleLowerPanels(true, false, "conversation");
            }
            if (Pixelator.Instance != null) Pixelator.Instance.LerpToLetterbox(0f, 0.25f);
            if (GameManager.Instance.MainCameraController != null) GameManager.Instance.MainCameraController.SetManualControl(false);
            if (talkDoer != null)
            {
                TextBoxManager.ClearTextBox(talkDoer.transform);
                talkDoer.HasPlayerLocked = false;
            }
        }
    }

    public class CheckTargetRoomComplete : FsmStateAction
    {
        private TalkDoerLite m_talkDoer;

        public override void OnEnter() { Finish(); }

        private bool CheckRoom(bool doEvent) { return false; }
    }

    public class ActivateBossRushElevator : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class TestCoopMode : FsmStateAction
    {
        public FsmEvent isTrue;

        public override void OnEnter() { Finish(); }
    }

    public class ChangeCoopMode : FsmStateAction
    {
        public bool IsTestCoopValid;
        public bool TargetCoopMode;

        public override void OnEnter() { Finish(); }
    }

    public class ChangeToNewCharacter : FsmStateAction
    {
        public string PlayerPrefabPath;

        public override void OnEnter() { Finish(); }
    }

    public class OpenTruthChest : FsmStateAction
    {
        private bool m_opened;

        public override void OnEnter() { Finish(); }

        private void OpenChest() { m_opened = true; }
    }

    public class SendMessage : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class SpawnEnemies : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class PreloadBossBar : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class BecomeHostile : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class EndHositlity : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class StartPathMoving : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class StopPathMoving : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class EnsurePlayersAreInRoomArea : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class Teleport : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }

    public class SetNpcVisibility : FsmStateAction
    {
        // Shows or hides the NPC's renderers.
        public static void SetVisible(TalkDoerLite talkDoer, bool visible)
        {
            if (talkDoer == null) return;
            foreach (Renderer renderer in talkDoer.GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
        }

        public override void OnEnter() { Finish(); }
    }
}
