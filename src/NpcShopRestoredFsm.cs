using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Marks a shopkeeper FSM restored from a journal. Holds the saved values until the FSM has
    /// started and NpcShopFsmEnabled applies them once (applied).
    /// </summary>
    internal sealed class NpcShopRestoredFsm : MonoBehaviour
    {
        public PlayMakerFSM target;
        public string mode;
        public bool talked;
        public bool applied;
        public NpcShopBelloState bello;
        public bool interactable;
        public bool suppressEvents;
        public bool forceNonInteractable;
        public float interactableTimer;
    }
}
