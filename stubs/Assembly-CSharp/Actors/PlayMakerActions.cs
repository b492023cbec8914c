// Stand-in for the game's assembly (Assembly-CSharp): the PlayMaker actions that act on guns. Plain types; no game logic.
namespace HutongGames.PlayMaker.Actions
{
    public class MunchCurrentGun : HutongGames.PlayMaker.FsmStateAction
    {
        public HutongGames.PlayMaker.FsmEvent rewardGivenEvent;
        public HutongGames.PlayMaker.FsmEvent noRewardEvent;

        public void OnUpdate() { }
    }
    public class TossCurrentGunInPot : HutongGames.PlayMaker.FsmStateAction
    {
        public void OnUpdate() { }
    }
}
