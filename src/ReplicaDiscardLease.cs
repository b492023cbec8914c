using UnityEngine;

namespace EtgMultiplayer
{
    // Driver-owned fail-safe for a foreign discard replay. Disabling the
    // component gives up ownership of the body.
    internal sealed class ReplicaDiscardLease : MonoBehaviour
    {
        internal AIActor actor; internal float deadline;
        internal bool ownsBody = true;
        /// <summary>
        /// Nothing sets this back to true, so re-enabling does not restore ownership.
        /// </summary>
        private void OnDisable() { ownsBody = false; }
    }
}
