using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Marks a jailed NPC's FSM restored from a journal. Holds the saved FSM variables until the
    /// FSM has started and they are applied once (applied).
    /// </summary>
    internal sealed class NpcJailRestoredFsm : MonoBehaviour
    {
        public PlayMakerFSM target;
        public string mode;
        public bool talked;
        public bool hasTalked;
        public bool applied;
    }
}
