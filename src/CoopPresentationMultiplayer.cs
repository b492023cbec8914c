/*
 * Declares a packed enemy death record of mostly single-byte fields with a tint and a receive
 * time, and banish exchange steps numbered from 1.
 */
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    internal struct EnemyDeathDescriptor
    {
        public int id;
        public byte angle, cause, category, causeFlags, variant, flags, corpsePolicy, tintFlags;
        public Color deathTint;
        public float receivedAt;
    }

    internal enum GripMasterBanishKind : byte
    {
        Offer = 1, Accepted = 2, Rejected = 3, Commit = 4,
        Applied = 5, Closed = 6, Cancel = 7
    }
}
