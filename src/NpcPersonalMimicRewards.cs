using System;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// On a mimic spawned from a personal chest: the AdditionalSafeItemDrops indices first to
    /// first + count - 1 are the chest's contents and belong to owner.
    /// </summary>
    internal sealed class NpcPersonalMimicRewards : MonoBehaviour
    {
        public Guid owner;
        public int first;
        public int count;
    }
}
