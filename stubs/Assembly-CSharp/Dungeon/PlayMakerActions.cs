// Stand-in for the game's assembly (Assembly-CSharp): PlayMaker actions of the dungeon's NPC rooms.
// Plain declarations; no game logic.

namespace HutongGames.PlayMaker.Actions
{
    public class ModeSwitchboard : FsmStateAction
    {
        public override void OnEnter() { Finish(); }
    }
}
