using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Marks a native enemy that a client keeps out of play: the host runs the real enemy and the
    /// client shows a replica. Blockers under it register no obstacles, room registration skips it,
    /// and audio from it is not captured. ExileOffset is how far it was moved away, zero when it
    /// was never exiled.
    /// </summary>
    public sealed class NativeEnemyQuarantine : MonoBehaviour
    {
        public Vector3 ExileOffset;

        /// <summary>True once Suppress ran.</summary>
        public bool Suppressed { get; private set; }

        /// <summary>
        /// Called on every enable of the quarantined actor: takes back any obstacle cells its
        /// blockers registered before the quarantine existed. Releasing twice frees nothing twice.
        /// </summary>
        public void Suppress()
        {
            Suppressed = true;
            EtgMultiplayerPlugin.ReleaseNativeQuarantineObstacles(this);
        }
    }
}
