/*
 * Lets a coop client's use of several active items take effect on the host, and keeps the host's
 * global enemy health and enemy bullet speed scaled for passives that remote peers hold. On a
 * client, Harmony postfixes on the items' effect methods send an environment trap request with a
 * numeric code (237, 238 or 239) for the local player. On the host, matching Harmony prefixes on
 * the plugin's request handler check the sending peer, apply the effect around that peer's
 * networked position or in its room, and return an ack. The active-summon and cardboard-box
 * patches instead loosen the client's own checks by counting replicated enemies in the local room.
 * Item prefabs and pickup ID lists are found once, then cached in static fields that all instances
 * share.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {


        /// <summary>
        /// The multiplier already folded into AIActor.HealthModifier for remote peers'
        /// health-reduction passives. It is kept so that the reconcile and reset methods change the
        /// global only by the difference between this value and a new target.
        /// </summary>
        float appliedRemoteGundromedaFactor;
        /// <summary>
        /// The multiplier already folded into Projectile.BaseEnemyBulletSpeedMultiplier for remote
        /// peers' bullet-speed passives. It pairs with the field above and follows the same delta
        /// scheme.
        /// </summary>
        float appliedRemoteEnemyBulletSpeedFactor;

        /// <summary>
        /// Reflected members of the game's item classes that the client summon lifespan routine
        /// reads and writes. Every use there checks for null first, so a member that could not be
        /// found only skips its own step.
        /// </summary>
        static readonly FieldInfo PlayerItemIsCurrentlyActiveField;
        static readonly FieldInfo PlayerItemActiveDurationField;
        static readonly FieldInfo PlayerItemActiveElapsedField;
        static readonly FieldInfo ActiveSummonExtantCompanionField;
        static readonly MethodInfo ActiveSummonDestroyCompanionMethod;

        // Cached prefabs and passive ID lists for host-side remote-peer stat tracking.
        static RadialCharmItem cachedRadialCharmPrefab;
        /// <summary>
        /// Filled on first lookup and never cleared, so every later request uses the first matching
        /// object found.
        /// </summary>
        static ShrinkEnemiesInRoomItem cachedShrinkEnemiesPrefab;
        static WingsItem cachedCatThronePrefab;
        static GundromedaStrain cachedGundromedaPrefab;
        static EnemyBulletSpeedItem cachedEnemyBulletSpeedPrefab;
        /// <summary>
        /// Every pickup ID in the database whose object is a GundromedaStrain. A peer holding any
        /// one of them counts toward the health reduction.
        /// </summary>
        static int[] cachedGundromedaPickupIds;
        /// <summary>
        /// Every pickup ID whose object is an EnemyBulletSpeedItem, used the same way to count
        /// peers for the bullet-speed reduction.
        /// </summary>
        static int[] cachedEnemyBulletSpeedPickupIds;

        /// <summary>
        /// Returns the cached charm prefab if there is one. Otherwise it takes the first
        /// RadialCharmItem in the pickup database, and falls back to any loaded instance Unity can
        /// find. It returns null when neither source has one.
        /// </summary>
        static RadialCharmItem ResolveRadialCharmPrefab()
        {
            if (cachedRadialCharmPrefab != null)
            {
                return cachedRadialCharmPrefab;
            }
            PickupObjectDatabase database = PickupObjectDatabase.Instance;
            if (database != null && database.Objects != null)
            {
                for (int i = 0; i < database.Objects.Count; i++)
                {
                    RadialCharmItem t = database.Objects[i] as RadialCharmItem;
                    if (t != null)
                    {
                        cachedRadialCharmPrefab = t;
                        return cachedRadialCharmPrefab;
                    }
                }
            }
            // Fallback for when the database is missing or holds no match. FindObjectsOfTypeAll
            // also returns inactive and asset objects.
            RadialCharmItem[] all = Resources.FindObjectsOfTypeAll<RadialCharmItem>();
            for (int j = 0; j < all.Length; j++)
            {
                if (all[j] != null)
                {
                    cachedRadialCharmPrefab = all[j];
                    return cachedRadialCharmPrefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same cache, database and FindObjectsOfTypeAll order as the charm lookup, but
        /// for the room-wide shrink item.
        /// </summary>
        static ShrinkEnemiesInRoomItem ResolveShrinkEnemiesPrefab()
        {
            if (cachedShrinkEnemiesPrefab != null)
            {
                return cachedShrinkEnemiesPrefab;
            }
            PickupObjectDatabase database = PickupObjectDatabase.Instance;
            if (database != null && database.Objects != null)
            {
                for (int i = 0; i < database.Objects.Count; i++)
                {
                    ShrinkEnemiesInRoomItem t = database.Objects[i] as ShrinkEnemiesInRoomItem;
                    if (t != null)
                    {
                        cachedShrinkEnemiesPrefab = t;
                        return cachedShrinkEnemiesPrefab;
                    }
                }
            }
            ShrinkEnemiesInRoomItem[] all = Resources.FindObjectsOfTypeAll<ShrinkEnemiesInRoomItem>();
            for (int j = 0; j < all.Length; j++)
            {
                if (all[j] != null)
                {
                    cachedShrinkEnemiesPrefab = all[j];
                    return cachedShrinkEnemiesPrefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup order, but a WingsItem only qualifies when IsCatThrone is set. A WingsItem
        /// without that flag is passed over, so null is returned if no such item exists.
        /// </summary>
        static WingsItem ResolveCatThronePrefab()
        {
            if (cachedCatThronePrefab != null)
            {
                return cachedCatThronePrefab;
            }
            PickupObjectDatabase database = PickupObjectDatabase.Instance;
            if (database != null && database.Objects != null)
            {
                for (int i = 0; i < database.Objects.Count; i++)
                {
                    WingsItem w = database.Objects[i] as WingsItem;
                    if (w != null && w.IsCatThrone)
                    {
                        cachedCatThronePrefab = w;
                        return cachedCatThronePrefab;
                    }
                }
            }
            WingsItem[] all = Resources.FindObjectsOfTypeAll<WingsItem>();
            for (int j = 0; j < all.Length; j++)
            {
                if (all[j] != null && all[j].IsCatThrone)
                {
                    cachedCatThronePrefab = all[j];
                    return cachedCatThronePrefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds both pickup ID lists and both prefabs in one database pass. It returns early only
        /// when both arrays are already set. Because the arrays are always assigned at the end,
        /// even when empty, the method scans only once. An empty result from a missing database is
        /// kept from then on.
        /// </summary>
        static void EnsureGlobalStatPassiveCaches()
        {
            if (cachedGundromedaPickupIds != null && cachedEnemyBulletSpeedPickupIds != null)
            {
                return;
            }
            List<int> gd = new List<int>();
            List<int> eb = new List<int>();
            PickupObjectDatabase database = PickupObjectDatabase.Instance;
            if (database != null && database.Objects != null)
            {
                for (int i = 0; i < database.Objects.Count; i++)
                {
                    PickupObject po = database.Objects[i];
                    // Skips null entries and IDs of zero or less, so those never reach the ID
                    // lists.
                    if (po == null || po.PickupObjectId <= 0)
                    {
                        continue;
                    }
                    GundromedaStrain g = po as GundromedaStrain;
                    if (g != null)
                    {
                        // Only the first match becomes the prefab, but every matching ID is still
                        // collected.
                        if (cachedGundromedaPrefab == null)
                        {
                            cachedGundromedaPrefab = g;
                        }
                        gd.Add(po.PickupObjectId);
                    }
                    EnemyBulletSpeedItem eit = po as EnemyBulletSpeedItem;
                    if (eit != null)
                    {
                        if (cachedEnemyBulletSpeedPrefab == null)
                        {
                            cachedEnemyBulletSpeedPrefab = eit;
                        }
                        eb.Add(po.PickupObjectId);
                    }
                }
            }
            // Prefab fallback through FindObjectsOfTypeAll. It fills only the prefab; the ID lists
            // stay as the database pass left them.
            if (cachedGundromedaPrefab == null)
            {
                GundromedaStrain[] all = Resources.FindObjectsOfTypeAll<GundromedaStrain>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null)
                    {
                        cachedGundromedaPrefab = all[i];
                        break;
                    }
                }
            }
            if (cachedEnemyBulletSpeedPrefab == null)
            {
                EnemyBulletSpeedItem[] all = Resources.FindObjectsOfTypeAll<EnemyBulletSpeedItem>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null)
                    {
                        cachedEnemyBulletSpeedPrefab = all[i];
                        break;
                    }
                }
            }
            cachedGundromedaPickupIds = gd.ToArray();
            cachedEnemyBulletSpeedPickupIds = eb.ToArray();
        }

        /// <summary>
        /// Counts how many connected coop slots, 1 through 3, list at least one of the given IDs in
        /// their replicated equip text. The break counts each peer only once. For example, with IDs
        /// {A, B} and one peer holding both, the result is 1, not 2. Slots with no vitals entry or
        /// empty equip text are skipped.
        /// </summary>
        private int CountRemotePeersHoldingAnyPickupId(int[] pickupIds)
        {
            if (pickupIds == null || pickupIds.Length == 0)
            {
                return 0;
            }
            int n = 0;
            for (int slot = 1; slot <= 3; slot++)
            {
                PlayerVitals vitals;
                if (!CoopSlotConnected(slot) || !playerVitals.TryGetValue(slot, out vitals) || vitals == null || string.IsNullOrEmpty(vitals.equipText))
                {
                    continue;
                }
                for (int i = 0; i < pickupIds.Length; i++)
                {
                    if (MasteryHiddenFloorRules.EquipTextContainsPickupId(vitals.equipText, pickupIds[i]))
                    {
                        n++;
                        break;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// Moves both applied factors back to a target of 1. This undoes whatever the remote-peer
        /// passives had multiplied into the globals. A delta of exactly 1 means nothing changes, so
        /// the globals are left alone.
        /// </summary>
        private void ResetRemoteGlobalStatPassivesOnHost()
        {
            float newF1;
            float deltaF1 = MasteryHiddenFloorRules.ComputeRemoteMultiplierDelta(1f, appliedRemoteGundromedaFactor, out newF1);
            if (deltaF1 != 1f)
            {
                AIActor.HealthModifier *= deltaF1;
                appliedRemoteGundromedaFactor = newF1;
            }
            float newF2;
            float deltaF2 = MasteryHiddenFloorRules.ComputeRemoteMultiplierDelta(1f, appliedRemoteEnemyBulletSpeedFactor, out newF2);
            if (deltaF2 != 1f)
            {
                Projectile.BaseEnemyBulletSpeedMultiplier *= deltaF2;
                appliedRemoteEnemyBulletSpeedFactor = newF2;
            }
        }

        /// <summary>
        /// Brings the two global enemy stats in line with the remote peers' passives. Only a
        /// hosting, started session computes targets; every other state resets them. Call it again
        /// whenever peers' equipment may have changed, since it updates only by the difference from
        /// the stored factors.
        /// </summary>
        private void ReconcileRemoteGlobalStatPassivesOnHost()
        {
            if (IsClient || !hosting || !sessionStarted)
            {
                ResetRemoteGlobalStatPassivesOnHost();
                return;
            }
            EnsureGlobalStatPassiveCaches();

            // Number of remote peers holding the health-reduction passive. The stacked factor
            // comes from that count and the prefab's percentage, or 0.10 when no prefab was found.
            int gdN = CountRemotePeersHoldingAnyPickupId(cachedGundromedaPickupIds);
            float gdP = cachedGundromedaPrefab != null ? cachedGundromedaPrefab.percentageHealthReduction : 0.10f;
            float gdF = MasteryHiddenFloorRules.ComputeStackedReductionFactor(gdN, gdP);
            float newF1;
            float deltaF1 = MasteryHiddenFloorRules.ComputeRemoteMultiplierDelta(gdF, appliedRemoteGundromedaFactor, out newF1);
            if (deltaF1 != 1f)
            {
                AIActor.HealthModifier *= deltaF1;
                appliedRemoteGundromedaFactor = newF1;
            }

            // Same process for enemy bullet speed, with 0.25 as the default percentage when the
            // prefab is missing.
            int ebN = CountRemotePeersHoldingAnyPickupId(cachedEnemyBulletSpeedPickupIds);
            float ebP = cachedEnemyBulletSpeedPrefab != null ? cachedEnemyBulletSpeedPrefab.percentageSpeedReduction : 0.25f;
            float ebF = MasteryHiddenFloorRules.ComputeStackedReductionFactor(ebN, ebP);
            float newF2;
            float deltaF2 = MasteryHiddenFloorRules.ComputeRemoteMultiplierDelta(ebF, appliedRemoteEnemyBulletSpeedFactor, out newF2);
            if (deltaF2 != 1f)
            {
                Projectile.BaseEnemyBulletSpeedMultiplier *= deltaF2;
                appliedRemoteEnemyBulletSpeedFactor = newF2;
            }
        }


        /// <summary>
        /// True when the local player's room has at least one replicated enemy that is alive and
        /// does not have IgnoreForRoomClear set. A null room gives false.
        /// </summary>
        private bool HasClientRoomClearReplicaInRoom(RoomHandler room)
        {
            if (room == null)
            {
                return false;
            }

            List<AIActor> targets = PlayerReplicaRoomTargets(room, clientItemReplicaTargets);
            for (int i = 0; i < targets.Count; i++)
            {
                AIActor target = targets[i];
                if (target != null && target.healthHaver != null && target.healthHaver.IsAlive && !target.IgnoreForRoomClear)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Client-side postfix on the radius-damage item's effect. It sends trap request 239 so the
        /// host applies the damage. The local-applicant test makes sure only the local primary
        /// player's use, while in a room, is forwarded.
        /// </summary>
        static void ClientBracketKeyDoEffectPostfix(DamageEnemiesInRadiusItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null)
            {
                return;
            }
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool localApplicant = __0 != null && __0 == local && __0.CurrentRoom != null;
            if (!MasteryHiddenFloorRules.ShouldSendClientBracketKeyRequest(plugin.IsClient, plugin.sessionStarted, localApplicant))
            {
                return;
            }
            plugin.SendEnvironmentTrapRequest(__0.transform, 239);
        }

        /// <summary>
        /// Host-side Harmony prefix on the plugin's environment trap handler. Returning true lets
        /// the original handler run for requests this patch does not own. Returning false means the
        /// patch has handled the request and sent the ack.
        /// </summary>
        static bool ApplyBracketKeyTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsBracketKeyTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 239))
            {
                return true;
            }

            Peer peer;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            // Rejects with ack code 3 if the slot is down, has no known position, or is on a
            // different floor than the host, or if there is no dungeon data. The original handler
            // is skipped even then.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            DamageEnemiesInRadiusItem prefab = ResolveBracketKeyPrefab();
            // The effect is centred on the peer's networked position rather than the position
            // argument. Reinforcements are cleared only when the rule allows it for this prefab
            // and room type.
            RoomHandler peerRoom = RemoteRoomAt(peer, gameManager.Dungeon);
            if (peerRoom != null && prefab != null)
            {
                bool isBossRoom = peerRoom.area != null && peerRoom.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS;
                if (MasteryHiddenFloorRules.ShouldClearReinforcementsForBracketKey(prefab.PreventsReinforcements, isBossRoom))
                {
                    peerRoom.ClearReinforcementLayers();
                }

                List<AIActor> enemies = peerRoom.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (enemies != null)
                {
                    Vector2 center = (Vector2)peer.netPos;
                    // Walks the list from the end, which keeps the remaining indices valid if the
                    // list shrinks as enemies die from the damage.
                    for (int i = enemies.Count - 1; i >= 0; i--)
                    {
                        AIActor enemy = enemies[i];
                        if (enemy == null || !enemy.IsNormalEnemy || enemy.healthHaver == null)
                        {
                            continue;
                        }
                        if (Vector2.Distance(center, enemy.CenterPosition) > prefab.EffectRadius)
                        {
                            continue;
                        }
                        // Temporarily marks this slot as the effect's source during ApplyDamage.
                        // The finally block restores the previous slot even if the damage call
                        // throws.
                        int prevSlot = __instance.applyingEffectAttributionSlot;
                        __instance.applyingEffectAttributionSlot = slot;
                        try
                        {
                            enemy.healthHaver.ApplyDamage(prefab.Damage, Vector2.zero, string.Empty, CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
                        }
                        finally
                        {
                            __instance.applyingEffectAttributionSlot = prevSlot;
                        }
                        if (prefab.OnTargetEffectVFX != null)
                        {
                            SpawnManager.SpawnVFX(prefab.OnTargetEffectVFX, enemy.CenterPosition, Quaternion.identity, false);
                        }
                    }
                }
            }

            // Success ack code 1 is sent even when the peer's room or the prefab could not be
            // found and nothing was hit.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// The patch sits on the shared radius-effect base type, so the cast filters down to the
        /// charm item. The request is sent only when the item charms and the user is the local
        /// player.
        /// </summary>
        static void ClientRadialCharmDoEffectPostfix(AffectEnemiesInRadiusItem __instance, PlayerController __0)
        {
            RadialCharmItem item = __instance as RadialCharmItem;
            if (item == null)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool localApplicant = __0 != null && __0 == local && __0.CurrentRoom != null;
            if (!MasteryHiddenFloorRules.ShouldSendClientRadialCharmRequest(plugin.IsClient, plugin.sessionStarted, item.DoCharm, localApplicant))
            {
                return;
            }
            plugin.SendEnvironmentTrapRequest(__0.transform, 238);

            // The synergy volley is fired locally rather than by the host. There is one volley per
            // live replicated enemy in the room within the effect radius, each aimed from the
            // player toward that enemy.
            if (item.HasProjectileSynergy && item.SynergyVolley != null && __0.HasActiveBonusSynergy(item.ProjectileSynergyRequired, false))
            {
                List<AIActor> synergyTargets = plugin.PlayerReplicaRoomTargets(__0.CurrentRoom, plugin.clientItemReplicaTargets);
                for (int i = 0; i < synergyTargets.Count; i++)
                {
                    AIActor target = synergyTargets[i];
                    if (target == null || !target.IsNormalEnemy || target.healthHaver == null || target.healthHaver.IsDead)
                    {
                        continue;
                    }
                    float magnitude = Vector2.Distance(__0.CenterPosition, target.CenterPosition);
                    if (magnitude <= item.EffectRadius)
                    {
                        VolleyUtility.FireVolley(item.SynergyVolley, __0.CenterPosition, target.CenterPosition - __0.CenterPosition, __0, false);
                    }
                }
            }
        }

        /// <summary>
        /// Host prefix for charm request 238. It uses the same ownership, validation and ack-3
        /// rules as the radius-damage prefix. Nothing is applied unless the prefab exists, charms,
        /// and has a charm effect.
        /// </summary>
        static bool ApplyRadialCharmTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsRadialCharmTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 238))
            {
                return true;
            }

            Peer peer;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            RadialCharmItem prefab = ResolveRadialCharmPrefab();
            RoomHandler peerRoom = RemoteRoomAt(peer, gameManager.Dungeon);
            if (prefab != null && prefab.DoCharm && prefab.CharmEffect != null)
            {
                Vector2 center = (Vector2)peer.netPos;
                if (peerRoom != null)
                {
                    List<AIActor> activeEnemies = peerRoom.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                    if (activeEnemies != null)
                    {
                        // Charms every normal enemy in the peer's room whose centre lies within
                        // the prefab's radius of the peer's position.
                        for (int i = 0; i < activeEnemies.Count; i++)
                        {
                            AIActor target = activeEnemies[i];
                            if (target == null || !target.IsNormalEnemy)
                            {
                                continue;
                            }
                            if (Vector2.Distance(center, target.CenterPosition) > prefab.EffectRadius)
                            {
                                continue;
                            }
                            target.ApplyEffect(prefab.CharmEffect, 1f, null);
                            if (prefab.OnTargetEffectVFX != null)
                            {
                                SpawnManager.SpawnVFX(prefab.OnTargetEffectVFX, target.CenterPosition, Quaternion.identity, false);
                            }
                        }
                    }
                }

                // Shops are checked across the whole shop list, not just the peer's room, so the
                // radius alone limits which shops are affected. This step runs even when the
                // peer's room is null.
                List<BaseShopController> shops = StaticReferenceManager.AllShops;
                if (shops != null)
                {
                    for (int i = 0; i < shops.Count; i++)
                    {
                        BaseShopController shop = shops[i];
                        if (shop == null)
                        {
                            continue;
                        }
                        if (Vector2.Distance(center, shop.CenterPosition) > prefab.EffectRadius)
                        {
                            continue;
                        }
                        FakeGameActorEffectHandler fakeHandler = shop.GetComponentInChildren<FakeGameActorEffectHandler>();
                        if (fakeHandler != null)
                        {
                            fakeHandler.ApplyEffect(prefab.CharmEffect);
                        }
                        // Lets a charmed shop be stolen from for the charm effect's duration.
                        shop.SetCapableOfBeingStolenFrom(true, "RadialCharmItem", prefab.CharmEffect.duration);
                        if (prefab.OnTargetEffectVFX != null)
                        {
                            SpawnManager.SpawnVFX(prefab.OnTargetEffectVFX, shop.CenterPosition, Quaternion.identity, false);
                        }
                    }
                }
            }

            // Ack 1 is sent whether or not anything was charmed.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client postfix that forwards a room-wide shrink as trap request 237 when the local
        /// player uses it.
        /// </summary>
        static void ClientShrinkEnemiesDoEffectPostfix(AffectEnemiesInRoomItem __instance, PlayerController __0)
        {
            ShrinkEnemiesInRoomItem item = __instance as ShrinkEnemiesInRoomItem;
            if (item == null)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool localApplicant = __0 != null && __0 == local && __0.CurrentRoom != null;
            if (MasteryHiddenFloorRules.ShouldSendClientShrinkEnemiesRequest(plugin.IsClient, plugin.sessionStarted, localApplicant))
            {
                plugin.SendEnvironmentTrapRequest(__0.transform, 237);
            }
        }

        /// <summary>
        /// Host prefix for request 237. There is no radius check here: every enemy in the peer's
        /// room is shrunk, except bosses when the prefab does not affect them.
        /// </summary>
        static bool ApplyShrinkEnemiesTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsShrinkEnemiesTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 237))
            {
                return true;
            }

            Peer peer;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            ShrinkEnemiesInRoomItem prefab = ResolveShrinkEnemiesPrefab();
            RoomHandler peerRoom = RemoteRoomAt(peer, gameManager.Dungeon);
            if (prefab != null && peerRoom != null)
            {
                List<AIActor> activeEnemies = peerRoom.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (activeEnemies != null)
                {
                    for (int i = 0; i < activeEnemies.Count; i++)
                    {
                        AIActor target = activeEnemies[i];
                        if (target == null || target.healthHaver == null)
                        {
                            continue;
                        }
                        if (!prefab.AffectsBosses && target.healthHaver.IsBoss)
                        {
                            continue;
                        }
                        // The shrink runs as a coroutine on each enemy, so it stops if that
                        // enemy's object is destroyed.
                        target.StartCoroutine(HostShrinkEnemyRoutine(target, prefab));
                    }
                }
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Can only turn a false result into true, never the reverse. The cigarettes case counts
        /// only while the local player is invulnerable. The final decision, including whether
        /// replicated enemies fill in for real ones, is left to the shared rule.
        /// </summary>
        static void ClientSpawnObjectCanBeUsedPostfix(SpawnObjectPlayerItem __instance, PlayerController __0, ref bool __result)
        {
            if (__result || __instance == null || __0 == null)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin == null || __0 != local || __0.CurrentRoom == null)
            {
                return;
            }
            bool isCigs = __instance.IsCigarettes && __0.healthHaver != null && !__0.healthHaver.IsVulnerable;
            if (MasteryHiddenFloorRules.ShouldAllowClientSpawnObjectWithEnemiesUse(plugin.IsClient, plugin.sessionStarted, __instance.RequireEnemiesInRoom, isCigs, plugin.HasClientReplicaInRoom(__0.CurrentRoom)))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Allows a client's summon item when the only enemies in the room are replicated ones that
        /// count toward room clear. Like the postfix above, it only changes false to true.
        /// </summary>
        static void ClientActiveSummonCanBeUsedPostfix(ActiveSummonItem __instance, PlayerController __0, ref bool __result)
        {
            if (__result || __instance == null || __0 == null)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin == null || __0 != local || __0.CurrentRoom == null)
            {
                return;
            }
            if (MasteryHiddenFloorRules.ShouldAllowClientActiveSummonUse(plugin.IsClient, plugin.sessionStarted, plugin.HasClientRoomClearReplicaInRoom(__0.CurrentRoom)))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Replaces the summon's lifespan coroutine for the local client player by returning the
        /// plugin's own routine in __result. Returning false skips the original. Any other caller
        /// keeps the original behaviour.
        /// </summary>
        static bool ClientActiveSummonHandleLifespanPrefix(ActiveSummonItem __instance, GameObject __0, PlayerController __1, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null || __1 == null || __1 != local)
            {
                return true;
            }
            __result = plugin.ClientActiveSummonLifespanRoutine(__instance, __0, __1);
            return false;
        }

        /// <summary>
        /// Marks the item as active through reflection and advances its elapsed time once per
        /// frame. It keeps going while the shared rule allows, given whether the owner has a room,
        /// whether that room has room-clear replicas, the elapsed time, and the item's lifespan.
        /// </summary>
        private IEnumerator ClientActiveSummonLifespanRoutine(ActiveSummonItem item, GameObject targetCompanion, PlayerController owner)
        {
            if (item == null)
            {
                yield break;
            }
            if (PlayerItemIsCurrentlyActiveField != null)
            {
                PlayerItemIsCurrentlyActiveField.SetValue(item, true);
            }
            if (PlayerItemActiveDurationField != null)
            {
                PlayerItemActiveDurationField.SetValue(item, item.Lifespan);
            }
            if (PlayerItemActiveElapsedField != null)
            {
                PlayerItemActiveElapsedField.SetValue(item, 0f);
            }
            float elapsed = 0f;
            while (MasteryHiddenFloorRules.ShouldContinueClientActiveSummonLifespan(owner != null && owner.CurrentRoom != null, owner != null && owner.CurrentRoom != null && HasClientRoomClearReplicaInRoom(owner.CurrentRoom), elapsed, item.Lifespan))
            {
                // Elapsed time is written back to the item each frame so anything reading it sees
                // the lifespan progress.
                elapsed += BraveTime.DeltaTime;
                if (PlayerItemActiveElapsedField != null)
                {
                    PlayerItemActiveElapsedField.SetValue(item, elapsed);
                }
                yield return null;
            }
            if (PlayerItemIsCurrentlyActiveField != null)
            {
                PlayerItemIsCurrentlyActiveField.SetValue(item, false);
            }
            // Destroys the companion only if the item's current companion is still the one this
            // routine was started for. A companion from a later use is left alone.
            GameObject extant = ActiveSummonExtantCompanionField != null ? ActiveSummonExtantCompanionField.GetValue(item) as GameObject : null;
            if (extant == targetCompanion && ActiveSummonDestroyCompanionMethod != null)
            {
                ActiveSummonDestroyCompanionMethod.Invoke(item, null);
            }
        }

        /// <summary>
        /// Runs only when the original check found that no boss can see the local client player. It
        /// then re-tests sight against the replicated bosses in the room, and the first one that
        /// sees the player makes the result true.
        /// </summary>
        static void ClientCardboardBoxCanAnyBossSeePostfix(CardboardBoxItem __instance, PlayerController __0, ref bool __result)
        {
            if (__result || __0 == null || __0.CurrentRoom == null)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __0 != local)
            {
                return;
            }

            List<AIActor> targets = plugin.PlayerReplicaRoomTargets(__0.CurrentRoom, plugin.clientItemReplicaTargets);
            Vector2 playerCenter = __0.CenterPosition;
            int standardMask = CollisionMask.StandardEnemyVisibilityMask;
            for (int i = 0; i < targets.Count; i++)
            {
                AIActor target = targets[i];
                if (target == null || target.specRigidbody == null || target.healthHaver == null || !target.healthHaver.IsBoss || target.healthHaver.IsDead)
                {
                    continue;
                }

                Vector2 bossCenter = target.specRigidbody.UnitCenter;
                Vector2 distVec = playerCenter - bossCenter;
                RaycastResult raycastResult;
                // Casts from the boss's centre toward the player, over exactly the distance
                // between them, with the enemy visibility mask. The boss's own body is excluded so
                // that the boss does not block its own line of sight.
                bool hit = PhysicsEngine.Instance.Raycast(bossCenter, distVec, distVec.magnitude, out raycastResult, true, true, standardMask, null, false, null, target.specRigidbody);
                // The boss sees the player only if the first body the ray hits belongs to the
                // player's object. A wall or another body in between blocks it.
                bool localSeen = hit && raycastResult.SpeculativeRigidbody != null && raycastResult.SpeculativeRigidbody.gameObject == __0.gameObject;
                // Returns the pooled result object before the next iteration or any early return.
                RaycastResult.Pool.Free(ref raycastResult);

                if (MasteryHiddenFloorRules.ShouldOverrideClientCardboardBossSight(plugin.IsClient, plugin.sessionStarted, __result, localSeen))
                {
                    __result = true;
                    return;
                }
            }
        }
    }
}
