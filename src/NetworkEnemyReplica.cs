/*
 * Tags a Unity object as a networked enemy copy and calls Restore on its root playback when the
 * object is destroyed.
 */
using UnityEngine;

namespace EtgMultiplayer {
    internal sealed class NetworkEnemyReplica : MonoBehaviour {
        public bool engaged;
        internal ushort wireId;
        internal ReplicaRootPlayback rootPlayback;
        private void OnDestroy() { if (rootPlayback != null) rootPlayback.Restore(); }
    }
}
