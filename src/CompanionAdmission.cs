/*
 * Decides whether an AIActor counts as a companion and checks the shape of companion removal
 * packets. An actor counts if it has an owner reference, a CompanionController component, or a
 * place in either player's companions list.
 */
using UnityEngine;

namespace EtgMultiplayer
{
    // Recognises companion actors and companion removal packets.
    internal static class CompanionAdmission
    {
        public const byte DeathFlagsSilentRetire = 4;
        public const byte DeathFlagsDisplacerImage = 8;

        internal static bool ActorIsCompanion(AIActor actor)
        {
            if (actor == null) return false;
            if (actor.CompanionOwner != null || actor.GetComponent<CompanionController>() != null) return true;
            GameManager g = GameManager.HasInstance ? GameManager.Instance : null;
            // GameManager.Instance is read only when HasInstance reports one; otherwise only the
            // two direct checks decide.
            return g != null && (ContainsActor(g.PrimaryPlayer, actor) || ContainsActor(g.SecondaryPlayer, actor));
        }

        private static bool ContainsActor(PlayerController player, AIActor actor)
        {
            if (player == null || player.companions == null) return false;
            for (int i = 0; i < player.companions.Count; i++) if (object.ReferenceEquals(player.companions[i], actor)) return true;
            return false;
        }
        internal static bool IsRemovalPacket(byte[] packet)
        {
            // Byte 6 holds the entry count, and each entry is 3 bytes after an 8-byte prefix, so 2
            // entries need exactly 14 bytes.
            if (packet == null || packet.Length < 8 || packet.Length != 8 + 3 * packet[6]) return false;
            for (int i = 0; i < packet[6]; i++)
            {
                byte flag = packet[10 + 3 * i];
                // An entry's flag may be 4 on its own, or any mix of 8, 2 and 1; 12, which is 4
                // with 8, fails.
                if (flag != DeathFlagsSilentRetire && (flag & ~(DeathFlagsDisplacerImage | 0x03)) != 0) return false;
            }
            return true;
        }
    }
}
