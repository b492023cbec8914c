/*
 * A Unity component that stores a corpse-allowed flag and a direction.
 */
using UnityEngine;
using EtgMultiplayer;

namespace EtgMultiplayer
{
    internal sealed class NativeCorpsePolicy : MonoBehaviour
    {
        public bool allowCorpse;
        public Vector2 direction;
    }
}
