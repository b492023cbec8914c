// Stand-in for the game's assembly (Assembly-CSharp): the PlayMaker actions that act on guns. Plain types; no game logic.
namespace HutongGames.PlayMaker.Actions
{
    public class MunchCurrentGun : HutongGames.PlayMaker.FsmStateAction
    {
        public HutongGames.PlayMaker.FsmEvent rewardGivenEvent;
        public HutongGames.PlayMaker.FsmEvent noRewardEvent;

        // One call to GunberMuncherController.TossPlayerEquippedGun: the payment the plug-in reroutes.
        public override void OnEnter()
        {
            GunberMuncherController muncher = Owner != null ? Owner.GetComponent<GunberMuncherController>() : null;
            TalkDoerLite talkDoer = Owner != null ? Owner.GetComponent<TalkDoerLite>() : null;
            PlayerController player = talkDoer != null ? talkDoer.TalkingPlayer : null;
            if (muncher != null && player != null) muncher.TossPlayerEquippedGun(player);
        }

        public override void OnUpdate()
        {
            GunberMuncherController muncher = Owner != null ? Owner.GetComponent<GunberMuncherController>() : null;
            if (muncher != null && muncher.IsProcessing) return;
            Fsm.Event(muncher != null && muncher.ShouldGiveReward ? rewardGivenEvent : noRewardEvent);
            Finish();
        }
    }
    public class TossCurrentGunInPot : HutongGames.PlayMaker.FsmStateAction
    {
        // One call to WitchCauldronController.TossPlayerEquippedGun: the payment the plug-in reroutes.
        public override void OnEnter()
        {
            WitchCauldronController cauldron = Owner != null ? Owner.GetComponent<WitchCauldronController>() : null;
            TalkDoerLite talkDoer = Owner != null ? Owner.GetComponent<TalkDoerLite>() : null;
            PlayerController player = talkDoer != null ? talkDoer.TalkingPlayer : null;
            if (cauldron != null && player != null) cauldron.TossPlayerEquippedGun(player);
        }

        public override void OnUpdate() { Finish(); }
    }
}
