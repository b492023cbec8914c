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

        public static void SetConsumableValue(PlayerController player, ConsumableType type, float value) { }
    }

    public class DialogueBox : FsmStateAction
    {
        public FsmString[] dialogue = new FsmString[0];
        public FsmEvent[] events = new FsmEvent[0];

        private TalkDoerLite m_talkDoer;
        private string[] m_rawResponses;

        public override void OnEnter() { }

        public override void OnUpdate()
        {
            ShowResponses();
            Finish();
        }

        public override void OnExit() { }

        private void ShowResponses() { }
    }

    public class TakeConsumable : FsmStateAction
    {
        public BravePlayMakerUtility.ConsumableType consumableType;
        public FsmEvent success;

        public override void OnEnter()
        {
            if (success != null) Fsm.Event(success);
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

        public override void OnEnter() { Finish(); }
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
        public override void OnEnter() { Finish(); }
    }

    public class ThievingRatGrabby : FsmStateAction
    {
        public PickupObject TargetObject;

        private IEnumerator HandleGrabby()
        {
            yield return null;
            Finish();
        }
    }

    public class BeginConversation : FsmStateAction
    {
        public enum ConversationType { NPC }
        public enum LockedConversation { Unlocked, FromState }

        public ConversationType conversationType;
        public LockedConversation locked;

        public override void OnEnter() { Finish(); }
    }

    public class EndConversation : BeginConversation
    {
        public override void OnEnter() { Finish(); }

        public static void ForceEndConversation(TalkDoerLite talkDoer) { }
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
}
