/*
 * Small predicates and comparison methods: the staleness tests negate the current-target checks
 * for player-shot and shrine-delivery targets, the others test a type or flag, and the comparers
 * order soul-pile recoveries by id, bonfire recoveries by room, and shop slots by index, all
 * ascending.
 */
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private bool IsPlayerShotTargetStale(PlayerShotProductionTarget target)
        {
            return !PlayerShotTargetIdentityCurrent(target);
        }

        /// <summary>
        /// Matches only fire effects that also affect players; a fire effect whose AffectsPlayers
        /// is false is rejected.
        /// </summary>
        private static bool IsPlayerFireEffect(GameActorEffect effect) { return effect is GameActorFireEffect && effect.AffectsPlayers; }
        private static bool IsCathedralCrest(PassiveItem item) { return item is CathedralCrestItem; }

        /// <summary>
        /// Equal ids compare as 0, so whether duplicates keep their relative order depends on the
        /// sort that uses this.
        /// </summary>
        private static int CompareGunSoulPileRecoveries(GunSoulPileRecovery left, GunSoulPileRecovery right) { return left.id.CompareTo(right.id); }
        private static int CompareGunSoulBonfireRecoveries(GunSoulBonfireRecovery left, GunSoulBonfireRecovery right)
        {
            // Orders by room x first and uses y only on a tie, so (1,5) sorts before (2,0), and
            // (1,2) before (1,5).
            return left.room.x != right.room.x ? left.room.x.CompareTo(right.room.x) : left.room.y.CompareTo(right.room.y);
        }
        private static int CompareNpcShopSlots(NpcShopSlot left, NpcShopSlot right) { return left.index.CompareTo(right.index); }

        private static bool IsMeatBunBuffModifier(StatModifier modifier)
        {
            return modifier.isMeatBunBuff;
        }
        private bool IsShrineDeliveryTargetStale(ShrineDeliveryTarget target)
        {
            return !ShrineDeliveryTargetCurrent(target);
        }
    }
}
