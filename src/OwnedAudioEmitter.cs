/*
 * Lets a game object release its own sound-engine registration when destroyed, skipping the call
 * if the engine is not initialized, and destroys two pools of objects.
 */
using UnityEngine;

namespace EtgMultiplayer
{
    // Unregisters its game object from the sound engine when destroyed.
    internal sealed class OwnedAudioEmitter : MonoBehaviour
    {
        void OnDestroy()
        {
            if (AkSoundEngine.IsInitialized())
            {
                AkSoundEngine.UnregisterGameObj(base.gameObject);
            }
        }

        /// <summary>
        /// Null entries are skipped; both arrays themselves must be non-null.
        /// </summary>
        internal static void DestroyPools(GameObject[] impact, GameObject[] kick)
        {
            foreach (var go in impact)
            {
                if (go != null) Object.Destroy(go);
            }
            foreach (var go in kick)
            {
                if (go != null) Object.Destroy(go);
            }
        }
    }
}
