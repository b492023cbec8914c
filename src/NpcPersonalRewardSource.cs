using System;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Tags a chest or pickup that is one player's personal NPC reward: who may use it, which
    /// participant owns its drops, and the state of its personal-variant request to the host.
    /// </summary>
    internal sealed class NpcPersonalRewardSource : MonoBehaviour
    {
        public PlayerController player;
        /// <summary>Guid.Empty when the owner is the local player.</summary>
        public Guid owner;
        /// <summary>The outstanding variant request's number; 0 when none is out.</summary>
        public uint variantRequest;
        /// <summary>The host's answer to the variant request (1 or 2 remove the chest).</summary>
        public byte variantOutcome;
        /// <summary>True while the host opens the chest natively for its owner.</summary>
        public bool variantApplying;
    }
}
