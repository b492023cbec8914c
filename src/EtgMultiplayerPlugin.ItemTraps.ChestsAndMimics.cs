/*
 * Harmony prefix and postfix handlers that keep chests, mimics, fireplaces, Gungeon eggs, flipped
 * tables and mine-cart kill credit consistent between a hosting peer and its clients. On a client,
 * patched game methods notice local events and send environment trap requests tagged with an
 * action byte from 249 to 254. On the host, prefixes on the request handler find the target by
 * environment id or nearby position, check the sender's slot and distance, wake its hidden-floor
 * room, apply the change and ack. Prefixes returning false replace the patched body, while true
 * lets it run. The decisions themselves come from MasteryHiddenFloorRules, and the replaying flags
 * stop replayed effects from being forwarded again.
 */
using BepInEx;
using HarmonyLib;
using Dungeonator;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflection handle for the chest's live-fuse field; when it is null, every check here
        /// treats the chest as having no fuse.
        /// </summary>
        private static readonly FieldInfo ChestExtantFuseField;
        /// <summary>
        /// Reflection handle the host invokes for egg action 1; when it is null, that action does
        /// nothing but the request is still acked.
        /// </summary>
        private static readonly MethodInfo GungeonEggHatchMethod;
        /// <summary>
        /// Host handler for fireplace requests (direction 254); any other request returns true so
        /// the original handler runs. A fireplace whose kind-6 environment id equals id wins at
        /// once; otherwise the nearest one within squared distance 4 (2 units) is used.
        /// </summary>
        private static bool ApplyFireplaceExtinguishTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            // Host means not a client and hosting; both must hold along with a started session.
            if (__instance == null || !MasteryHiddenFloorRules.IsFireplaceExtinguishTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 254)) return true;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null)
            {
                // Status 3 is the rejection ack, sent here when no dungeon is loaded to search.
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            FireplaceController[] candidates = HiddenFloorCandidates<FireplaceController>();
            FireplaceController matched = null;
            FireplaceController nearest = null;
            // Squared radius: a fireplace 1.5 units away (2.25) qualifies, one 2.5 units away
            // (6.25) does not. Because the test is strictly greater-than, a later fireplace at an
            // equal distance replaces an earlier one.
            float best = 4f;
            // A NaN or infinite position turns off the nearest fallback, so only an exact id match
            // can succeed.
            bool validPosition = IsFinite(position.x) && IsFinite(position.y);
            for (int i = 0; i < candidates.Length; i++)
            {
                FireplaceController controller = candidates[i];
                // Objects whose scene is not valid, such as prefab assets, are skipped.
                if (controller == null || !controller.gameObject.scene.IsValid()) continue;
                // An id match ends the search even if a nearer fireplace was already recorded.
                if (EnvironmentId((byte)6, controller) == id) { matched = controller; break; }
                if (!validPosition) continue;
                float distance = ((Vector2)controller.transform.position - position).sqrMagnitude;
                if (distance > best) continue;
                best = distance;
                nearest = controller;
            }
            if (matched == null) matched = nearest;
            if (matched == null)
            {
                // When nothing matches, the reply is the terminal state for that id rather than an
                // ack.
                __instance.ReplyEnvironmentTerminalState(id, txn, source);
                return false;
            }
            Peer actor;
            // The request is rejected if the slot is co-op down, the peer is unknown or has no
            // position, or it stands more than 40 units away (squared distance over 1600).
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out actor) || !actor.hasPos || ((Vector2)actor.netPos - (Vector2)matched.transform.position).sqrMagnitude > 40f * 40f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            RoomHandler fireplaceRoom = ResolveHiddenFloorRoom(matched, manager.Dungeon);
            // The room is woken before the fireplace is changed.
            __instance.WakeHiddenFloorRoom(fireplaceRoom, matched.transform);
            // Only a lit fireplace is put out. An unlit one, or a missing method handle, skips
            // straight to the success ack, so a repeated request still succeeds.
            if (matched.FireObject != null && matched.FireObject.activeSelf && fireplaceExtinguishMethod != null)
            {
                // A failed extinguish is logged through a throttle, and the binding below is still
                // published.
                try { fireplaceExtinguishMethod.Invoke(matched, null); }
                catch (Exception ex) { __instance.EnvironmentLogThrottled("fireplace-extinguish", "Fireplace extinguish failed: " + ex.Message); }
                // The binding is registered, then looked up, and finally published to peers.
                RegisterFireplaceBinding(matched, manager.Dungeon);
                FireplaceBinding fireplace = FindFireplaceBinding(matched);
                if (fireplace != null) __instance.PublishFireplace(fireplace);
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }
        /// <summary>
        /// Reflection handles for private egg, table and chest members; each use checks for null
        /// first.
        /// </summary>
        private static readonly MethodInfo MasteryFlippableCheckPitMethod;
        private static readonly FieldInfo MasteryGungeonEggPickedUpField;
        private static readonly MethodInfo MasteryGungeonEggIsPointOnFireMethod;
        private static readonly MethodInfo MasteryGungeonEggCreateRewardMethod;
        private static readonly MethodInfo MasteryGungeonEggDelayedShardsMethod;
        private static readonly FieldInfo MasteryChestSecretRainbowRevealedField;

        /// <summary>
        /// Host-only prefix that runs before a Bello firing packet is handled. It decodes the
        /// packet for the current WireRevision and confirms the shop id belongs to a main shop that
        /// has a cat. If the rules agree, it wakes the room of the first matching shop.
        /// </summary>
        private static void WakeBelloBeforeFiringPrefix(EtgMultiplayerPlugin __instance, byte[] packet)
        {
            if (__instance == null || packet == null || __instance.IsClient || !__instance.hosting || !__instance.sessionStarted) return;
            BelloFiringFact fact;
            if (!BelloReactionWire.TryReadFiring(packet, WireRevision, out fact)) return;
            bool knownShop = false;
            if (StaticReferenceManager.AllShops != null)
            {
                for (int i = 0; i < StaticReferenceManager.AllShops.Count; i++)
                {
                    BaseShopController shop = StaticReferenceManager.AllShops[i];
                    // Only shops of AdditionalShopType.NONE that have a cat can match the packet's
                    // shop id.
                    if (shop == null || shop.cat == null || shop.baseShopType != BaseShopController.AdditionalShopType.NONE || EnvironmentId((byte)0, shop) != fact.Shop) continue;
                    knownShop = true;
                    break;
                }
            }
            // True is passed as the host flag because the first check of this method already
            // required hosting.
            if (!MasteryHiddenFloorRules.ShouldWakeBelloForRemoteFiring(true, __instance.sessionStarted, fact.IsFiring, fact.Shop, knownShop)) return;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return;
            // The second search also requires a valid scene, and it wakes only the first match
            // before returning.
            foreach (BaseShopController shop in HiddenFloorCandidates<BaseShopController>())
            {
                if (shop == null || !shop.gameObject.scene.IsValid() || shop.cat == null || shop.baseShopType != BaseShopController.AdditionalShopType.NONE || EnvironmentId((byte)0, shop) != fact.Shop) continue;
                RoomHandler shopRoom = ResolveHiddenFloorRoom(shop, manager.Dungeon);
                __instance.WakeHiddenFloorRoom(shopRoom, shop.transform);
                return;
            }
        }
        /// <summary>
        /// Credit ids that have already been applied. The mine-cart prefix and postfix compare
        /// membership before and after the handler runs to tell whether this packet added one.
        /// </summary>
        private readonly HashSet<uint> appliedEnemyKillProgress = new HashSet<uint>();
        /// <summary>
        /// Instance ids of chests whose fuse timeout ran on this client. Each mark is cleared when
        /// a fuse coroutine starts and consumed when it ends.
        /// </summary>
        private readonly HashSet<int> clientChestFuseTimedOut = new HashSet<int>();
        /// <summary>
        /// Last unscaled time a trap request was sent for each egg instance id, which limits each
        /// egg to one request per 0.5 seconds. Entries are never removed here.
        /// </summary>
        private readonly Dictionary<int, float> gungeonEggRequestAt = new Dictionary<int, float>();
        /// <summary>
        /// Always returns true so the timeout runs normally. It only records the chest on a client
        /// in session, outside a fuse replay, and for chests that are not an NPC personal reward.
        /// </summary>
        private static bool ClientChestFuseTimeoutPrefix(Chest __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && plugin.IsClient && !plugin.replayingChestFuse && __instance != null && !IsNpcPersonalReward(__instance)) plugin.clientChestFuseTimedOut.Add(__instance.GetInstanceID());
            return true;
        }

        /// <summary>
        /// The stale timeout mark is cleared first, so only a timeout during this run of the fuse
        /// counts. The fuse coroutine is then wrapped so its end can be observed.
        /// </summary>
        private static void ClientObserveChestFusePostfix(Chest __instance, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null || __result == null || IsNpcPersonalReward(__instance)) return;
            plugin.clientChestFuseTimedOut.Remove(__instance.GetInstanceID());
            __result = plugin.ObserveClientChestFuse(__instance, __result);
        }
        /// <summary>
        /// Passes every value the inner coroutine yields through unchanged. Once the inner
        /// coroutine finishes, the rules decide whether to ask the host to put out the fuse (action
        /// 253).
        /// </summary>
        private IEnumerator ObserveClientChestFuse(Chest chest, IEnumerator inner)
        {
            while (inner != null && inner.MoveNext()) yield return inner.Current;
            // The chest may have been destroyed while the fuse ran; Unity destroyed objects
            // compare equal to null.
            if (chest == null) yield break;
            int instanceId = chest.GetInstanceID();
            // Remove both reports and clears the timeout mark, so it is used once.
            bool timedOut = this.clientChestFuseTimedOut.Remove(instanceId);
            bool hasFuse = ChestExtantFuseField != null && ChestExtantFuseField.GetValue(chest) != null;
            if (MasteryHiddenFloorRules.ShouldSendClientChestFuseExtinguishRequest(this.IsClient, this.sessionStarted, chest.IsBroken, chest.IsOpen, chest.PreventFuse, hasFuse, timedOut)) this.SendEnvironmentTrapRequest(chest, 253);
        }

        /// <summary>
        /// Host handler for chest fuse requests (direction 253). It follows the same steps as the
        /// fireplace handler: find the chest by id or position, check the actor, wake the room, act
        /// and ack.
        /// </summary>
        private static bool ApplyChestFuseExtinguishTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsChestFuseExtinguishTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 253)) return true;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            Chest chest = FindChestByTrapIdOrPosition(id, position);
            if (chest == null)
            {
                __instance.ReplyEnvironmentTerminalState(id, txn, source);
                return false;
            }
            Peer actor;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out actor) || !actor.hasPos || ((Vector2)actor.netPos - (Vector2)chest.transform.position).sqrMagnitude > 40f * 40f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            RoomHandler chestRoom = ResolveHiddenFloorRoom(chest, manager.Dungeon);
            __instance.WakeHiddenFloorRoom(chestRoom, chest.transform);
            // The fuse is killed only while the chest is closed, unbroken and still has a live
            // fuse. In every other case the request is still acked as successful.
            if (!chest.IsOpen && !chest.IsBroken && ChestExtantFuseField != null && ChestExtantFuseField.GetValue(chest) != null) chest.ForceKillFuse();
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }
        /// <summary>
        /// Packet layout read here: credit id at byte 8, origin binding at 12 (must equal this
        /// client's), stat at 16 (must be 22), at least 20 bytes in all. __state is true only for a
        /// credit id not yet applied, so the postfix acts at most once per id.
        /// </summary>
        private static void MineCartKillProgressPrefix(EtgMultiplayerPlugin __instance, byte[] packet, ref bool __state)
        {
            __state = false;
            if (__instance == null || !__instance.IsClient || !__instance.sessionStarted || packet == null || packet.Length < 20) return;
            if (BitConverter.ToUInt32(packet, 12) != __instance.localOriginBinding || BitConverter.ToInt32(packet, 16) != 22) return;
            uint creditId = BitConverter.ToUInt32(packet, 8);
            __state = !__instance.appliedEnemyKillProgress.Contains(creditId);
        }
        /// <summary>
        /// If the credit id is in the set now, the original handler applied it during this call.
        /// The rules then decide whether the primary player, alive, not a ghost and riding a cart,
        /// gets stat 63 raised by 1.
        /// </summary>
        private static void MineCartKillProgressPostfix(EtgMultiplayerPlugin __instance, byte[] packet, bool __state)
        {
            if (!__state || __instance == null || packet == null || packet.Length < 20) return;
            uint creditId = BitConverter.ToUInt32(packet, 8);
            bool appliedRemoteAttribution = __instance.appliedEnemyKillProgress.Contains(creditId);
            PlayerController primaryPlayer = GameManager.HasInstance && GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
            bool primaryCanAccept = primaryPlayer != null && primaryPlayer.healthHaver != null && primaryPlayer.healthHaver.IsAlive && !primaryPlayer.IsGhost;
            if (GameStatsManager.HasInstance)
            {
                if (MasteryHiddenFloorRules.ShouldCreditClientMineCartKill(__instance.IsClient, __instance.sessionStarted, true, appliedRemoteAttribution, primaryCanAccept, primaryPlayer != null && primaryPlayer.IsInMinecart, __instance.LocalCartKey())) GameStatsManager.Instance.RegisterStatChange((TrackedStats)63, 1f);
            }
        }

        /// <summary>
        /// Runs after a stat change on the host. A change to stat 22 may also raise stat 63 by 1
        /// for the host's primary player, if the rules accept the player's cart state.
        /// </summary>
        private static void HostPassengerMineCartKillPostfix(TrackedStats stat)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !GameStatsManager.HasInstance) return;
            PlayerController primaryPlayer = GameManager.HasInstance && GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
            bool primaryCanAccept = primaryPlayer != null && primaryPlayer.healthHaver != null && primaryPlayer.healthHaver.IsAlive && !primaryPlayer.IsGhost;
            if (MasteryHiddenFloorRules.ShouldCreditHostPassengerMineCartKill(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, stat == (TrackedStats)22, primaryCanAccept, primaryPlayer != null && primaryPlayer.IsInMinecart, plugin.LocalCartKey())) GameStatsManager.Instance.RegisterStatChange((TrackedStats)63, 1f);
        }
        /// <summary>
        /// Runs when a flipped table falls into a pit outside a replay. The host republishes the
        /// table flip with 0. A client sends a push report, but only if it has both a direction and
        /// a revision recorded for a positive table id.
        /// </summary>
        private static void TablePitFallPrefix(FlippableCover __instance, bool fellInPit)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || !MasteryHiddenFloorRules.ShouldForwardTablePitFallPose(plugin.sessionStarted, fellInPit, __instance.IsFlipped, plugin.replayingTableFlip)) return;
            if (!plugin.IsClient) plugin.PublishTableFlip(__instance, 0);
            else
            {
                int id = TableId(__instance);
                if (id > 0 && plugin.tableDirections.TryGetValue(id, out byte direction) && plugin.tableRevisions.TryGetValue(id, out uint revision)) plugin.SendTablePushReport(id, direction, revision, TableWorldPosition(__instance));
            }
        }

        /// <summary>
        /// Packet layout: table id int at byte 8, position floats at 16 and 20, at least 32 bytes.
        /// The pit check runs with a zero offset while replayingTableFlip is set, so
        /// TablePitFallPrefix does not forward the fall again.
        /// </summary>
        private static void TryCheckTablePitFall(EtgMultiplayerPlugin plugin, byte[] packet)
        {
            if (plugin == null || !plugin.sessionStarted || packet == null || packet.Length < 32 || MasteryFlippableCheckPitMethod == null) return;
            int id = BitConverter.ToInt32(packet, 8);
            Vector2 position = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            if (id <= 0 || !IsFinite(position.x) || !IsFinite(position.y)) return;
            FlippableCover table = plugin.FindTable(id, position, plugin.IsClient ? (byte)0 : (byte)3);
            // Only an intact flipped table that allows pit falls and has an enabled rigidbody is
            // checked.
            if (table == null || !table.IsFlipped || table.IsBroken || table.PreventPitFalls || table.specRigidbody == null || !table.specRigidbody.enabled) return;
            // The previous flag value is restored in finally so nested replays keep their state.
            // Exceptions from the reflected call are swallowed.
            bool previous = plugin.replayingTableFlip;
            plugin.replayingTableFlip = true;
            try { MasteryFlippableCheckPitMethod.Invoke(table, new object[] { IntVector2.Zero }); }
            catch { }
            finally { plugin.replayingTableFlip = previous; }
        }

        /// <summary>
        /// Host and client packet postfixes share one implementation.
        /// </summary>
        private static void CheckHostTablePitFallPostfix(EtgMultiplayerPlugin __instance, byte[] packet) { TryCheckTablePitFall(__instance, packet); }
        private static void CheckClientTablePitFallPostfix(EtgMultiplayerPlugin __instance, byte[] packet) { TryCheckTablePitFall(__instance, packet); }
        /// <summary>
        /// Always lets the hatch run, and sends a hatch request (252) when the rules allow it on a
        /// client.
        /// </summary>
        private static bool ClientGungeonEggHatchRequestPrefix(GungeonEggItem __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return true;
            bool broken = GungeonEggBrokenField != null && (bool)GungeonEggBrokenField.GetValue(__instance);
            bool pickedUp = MasteryGungeonEggPickedUpField != null && (bool)MasteryGungeonEggPickedUpField.GetValue(__instance);
            if (!MasteryHiddenFloorRules.ShouldSendClientGungeonEggHatchRequest(plugin.IsClient, plugin.sessionStarted, plugin.replayingTrap, broken, pickedUp)) return true;
            int id = __instance.GetInstanceID(); float previous;
            float currentTime = Time.unscaledTime;
            // The first request for an egg always goes out. After one sent at 10.0 s, another at
            // 10.3 s is dropped, while one at 10.5 s is sent.
            if (!plugin.gungeonEggRequestAt.TryGetValue(id, out previous) || currentTime - previous >= 0.5f)
            {
                plugin.gungeonEggRequestAt[id] = currentTime;
                plugin.SendEnvironmentTrapRequest(__instance, 252);
            }
            return true;
        }

        /// <summary>
        /// __0 is the rigidbody that touched the egg. The prefix works out whether that point is on
        /// fire and whether a projectile belongs to a local, non-ghost player. The classifier
        /// returns 0 to ignore, otherwise the action byte to send, throttled like the hatch
        /// request.
        /// </summary>
        private static bool ClientGungeonEggTriggerRequestPrefix(GungeonEggItem __instance, SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || !plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap) return true;
            bool broken = GungeonEggBrokenField != null && (bool)GungeonEggBrokenField.GetValue(__instance);
            bool pickedUp = MasteryGungeonEggPickedUpField != null && (bool)MasteryGungeonEggPickedUpField.GetValue(__instance);
            bool fire = false;
            // The reflected result is read only if it is a bool; anything else counts as no fire.
            if (__0 != null && MasteryGungeonEggIsPointOnFireMethod != null) { object result = MasteryGungeonEggIsPointOnFireMethod.Invoke(__instance, new object[] { __0.UnitCenter }); fire = result is bool && (bool)result; }
            Projectile projectile = __0 != null ? __0.projectile : null;
            PlayerController owner = projectile != null ? projectile.Owner as PlayerController : null;
            // Projectiles listed in remoteProjectileIds came from other peers, so they are not
            // local.
            bool localProjectile = projectile != null && !plugin.remoteProjectileIds.ContainsKey(projectile) && owner != null && !IsNetworkGhost(owner);
            byte action = MasteryHiddenFloorRules.ClassifyClientGungeonEggTrigger(plugin.IsClient, plugin.sessionStarted, plugin.replayingTrap, __instance.enabled, broken, pickedUp, fire, localProjectile, 252, 251);
            if (action == 0) return true;
            int id = __instance.GetInstanceID(); float previous;
            float currentTime = Time.unscaledTime;
            if (!plugin.gungeonEggRequestAt.TryGetValue(id, out previous) || currentTime - previous >= 0.5f)
            {
                plugin.gungeonEggRequestAt[id] = currentTime;
                plugin.SendEnvironmentTrapRequest(__instance, action);
            }
            return true;
        }

        /// <summary>
        /// Host handler for egg requests. The classifier returns 0 for other requests, and also
        /// when __instance is null, so the original runs. Action 1 hatches the egg and action 2
        /// breaks it. A missing dungeon here only skips waking the room, unlike the chest and
        /// fireplace handlers.
        /// </summary>
        private static bool ApplyGungeonEggTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            int action = __instance != null ? MasteryHiddenFloorRules.ClassifyHostGungeonEggTrapAction(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 252, 251) : 0;
            if (action == 0) return true;
            GungeonEggItem egg = FindGungeonEgg(id, position);
            if (egg == null) { __instance.ReplyEnvironmentTerminalState(id, txn, source); return false; }
            Peer actor;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out actor) || !actor.hasPos || ((Vector2)actor.netPos - (Vector2)egg.transform.position).sqrMagnitude > 40f * 40f) { __instance.SendEnvironmentAck(source, 3, txn, id, 0f); return false; }
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager != null && manager.Dungeon != null && manager.Dungeon.data != null) __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(egg, manager.Dungeon), egg.transform);
            bool broken = GungeonEggBrokenField != null && (bool)GungeonEggBrokenField.GetValue(egg);
            bool pickedUp = MasteryGungeonEggPickedUpField != null && (bool)MasteryGungeonEggPickedUpField.GetValue(egg);
            // Only an intact egg that has not been picked up and is enabled is changed; the ack is
            // sent either way.
            if (!broken && !pickedUp && egg.enabled)
            {
                egg.CanBeSold = false;
                egg.IsBeingSold = true;
                if (action == 1) { if (GungeonEggHatchMethod != null) GungeonEggHatchMethod.Invoke(egg, null); }
                else if (action == 2)
                {
                    // Broken and picked-up are set first, so a later request finds the egg spent
                    // and skips this block.
                    if (GungeonEggBrokenField != null) GungeonEggBrokenField.SetValue(egg, true);
                    if (MasteryGungeonEggPickedUpField != null) MasteryGungeonEggPickedUpField.SetValue(egg, true);
                    // If any floors have elapsed, the egg creates its reward. Otherwise the enemy
                    // with the egg's GudetamaGuid is spawned at the floored position in the egg's
                    // room, with 0.5 s of invulnerability and no automatic death when a boss dies.
                    if (egg.m_numberElapsedFloors > 0) { if (MasteryGungeonEggCreateRewardMethod != null) MasteryGungeonEggCreateRewardMethod.Invoke(egg, null); }
                    else
                    {
                        AIActor gudetama = EnemyDatabase.GetOrLoadByGuid(egg.GudetamaGuid);
                        if (gudetama != null)
                        {
                            AIActor spawned = AIActor.Spawn(gudetama, egg.transform.position.XY().ToIntVector2(VectorConversions.Floor), egg.transform.position.GetAbsoluteRoom(), false, AIActor.AwakenAnimationType.Default, true);
                            if (spawned != null) { if (spawned.healthHaver != null) spawned.healthHaver.TriggerInvulnerabilityPeriod(0.5f); spawned.PreventAutoKillOnBossDeath = true; }
                        }
                    }
                    // The hatch animation destroys the egg object when it ends, and the shard
                    // coroutine is started on the egg.
                    if (egg.spriteAnimator != null) egg.spriteAnimator.PlayAndDestroyObject("gungeon_egg_hatch", null);
                    if (MasteryGungeonEggDelayedShardsMethod != null && MasteryGungeonEggDelayedShardsMethod.Invoke(egg, null) is IEnumerator shards) egg.StartCoroutine(shards);
                }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Can only turn a rejected packet into an accepted one, never the reverse. It requires
        /// exactly 20 bytes, header bytes 4 to 7 of 233, 1, 0 and WireRevision, nonzero uint values
        /// at 8 and 12, and a flag at 16 that the rules accept as a shared boss achievement along
        /// with 42.
        /// </summary>
        private static void BossFlagProgressPacketValidPostfix(byte[] data, ref bool __result)
        {
            if (__result || data == null || data.Length != 20) return;
            if (data[4] != 233 || data[5] != 1 || data[6] != 0 || data[7] != WireRevision) return;
            if (BitConverter.ToUInt32(data, 8) == 0u || BitConverter.ToUInt32(data, 12) == 0u) return;
            if (MasteryHiddenFloorRules.IsAdditionalSharedBossAchievement(BitConverter.ToInt32(data, 16), 42)) __result = true;
        }

        /// <summary>
        /// Records, before the patched call, whether the chest is an unpicked mimic that is neither
        /// a mirror chest nor an NPC personal reward.
        /// </summary>
        private static void HostChestMimicPrefirePrefix(Chest __instance, out bool __state)
        {
            __state = __instance != null && __instance.IsMimic && !__instance.IsMirrorChest && !__instance.pickedUp && !IsNpcPersonalReward(__instance);
        }

        /// <summary>
        /// On the host, the rules compare the state from before the call with pickedUp after it,
        /// and may publish boss-flag 42 with value 1.
        /// </summary>
        private static void HostChestMimicPrefirePostfix(Chest __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            if (MasteryHiddenFloorRules.ShouldPublishMimicPrefireAchievement(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, __state, __instance != null && __instance.pickedUp)) plugin.PublishBossFlagProgress(42, 1);
        }

        /// <summary>
        /// Same capture for reward pedestals, without the mirror and NPC checks.
        /// </summary>
        private static void HostPedestalMimicPrefirePrefix(RewardPedestal __instance, out bool __state)
        {
            __state = __instance != null && __instance.IsMimic && !__instance.pickedUp;
        }

        private static void HostPedestalMimicPrefirePostfix(RewardPedestal __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            if (MasteryHiddenFloorRules.ShouldPublishMimicPrefireAchievement(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, __state, __instance != null && __instance.pickedUp)) plugin.PublishBossFlagProgress(42, 1);
        }

        /// <summary>
        /// Clients in a session return false, so the pedestal mimic code never runs on them;
        /// outside a session it runs normally. The host first publishes the pedestal as destroyed
        /// (kind 24), unless it is an NPC reward or a replica or converted pedestal, and then lets
        /// the original run.
        /// </summary>
        private static bool ClientBlockPedestalMimicPrefix(RewardPedestal __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (plugin.IsClient) return false;
            if (__instance != null && !IsNpcPersonalReward(__instance) && !plugin.IsReplicaOrConvertedPedestal(__instance))
            {
                // The id is frozen before it is read, so the published state and later lookups use
                // the same id.
                plugin.FreezeEnvironmentId((byte)24, __instance); int id = EnvironmentId((byte)24, __instance);
                if (id > 0)
                {
                    EnvironmentState pedestal;
                    if (!plugin.environmentStates.TryGetValue(id, out pedestal)) { pedestal = new EnvironmentState { id = id, kind = 24, position = __instance.transform.position }; plugin.environmentStates[id] = pedestal; }
                    pedestal.kind = 24;
                    // Incrementing from the maximum uint wraps to 0, and the next line turns that
                    // 0 into 1, so the revision is never 0.
                    pedestal.revision++;
                    if (pedestal.revision == 0) pedestal.revision = 1;
                    // Chest-only fields are cleared because this entry describes a pedestal.
                    pedestal.destroyed = true; pedestal.coopChest = false; pedestal.chestRevival = false; pedestal.truthChest = false; pedestal.bossRewardChest = null;
                    plugin.PublishEnvironmentState(pedestal, 1, 0);
                }
            }
            return true;
        }

        /// <summary>
        /// After the patched call, the host reads the pedestal mimic unlock flag and the rules
        /// decide whether to publish it with value 0.
        /// </summary>
        private static void HostPedestalMimicFlagPostfix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            bool unlocked = GameStatsManager.HasInstance && GameStatsManager.Instance.GetFlag(GungeonFlags.PEDESTAL_MIMIC_UNLOCK_FLAG);
            if (MasteryHiddenFloorRules.ShouldPublishPedestalMimicUnlockFlag(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, unlocked)) plugin.PublishBossFlagProgress((int)GungeonFlags.PEDESTAL_MIMIC_UNLOCK_FLAG, 0);
        }

        /// <summary>
        /// Returns the first chest whose kind-6 environment id equals id. Failing that, it returns
        /// the nearest chest within 2 units (squared distance 4) when the position is finite, or
        /// null.
        /// </summary>
        private static Chest FindChestByTrapIdOrPosition(int id, Vector2 position)
        {
            Chest[] chests = HiddenFloorCandidates<Chest>();
            Chest nearest = null;
            float best = 4f;
            bool validPosition = IsFinite(position.x) && IsFinite(position.y);
            for (int i = 0; i < chests.Length; i++)
            {
                Chest chest = chests[i];
                if (chest == null || !chest.gameObject.scene.IsValid()) continue;
                if (EnvironmentId((byte)6, chest) == id) return chest;
                if (validPosition)
                {
                    float distance = ((Vector2)chest.transform.position - position).sqrMagnitude;
                    if (distance > best) continue;
                    best = distance;
                    nearest = chest;
                }
            }
            return nearest;
        }
        /// <summary>
        /// Host only. Finds or creates the kind-6 state for the chest, refreshes its position and
        /// stores the action in switchDirection. It then raises the revision, skipping 0, and
        /// publishes it with mode 5 and the action.
        /// </summary>
        private void PublishChestStateTrap(Chest chest, byte action)
        {
            if (chest == null || !sessionStarted || IsClient) return;
            int id = EnvironmentId((byte)6, chest);
            if (id <= 0) return;
            EnvironmentState sync;
            if (!environmentStates.TryGetValue(id, out sync)) { sync = new EnvironmentState { id = id, kind = 6, position = chest.transform.position }; environmentStates[id] = sync; }
            sync.kind = 6;
            sync.position = chest.transform.position;
            sync.switchDirection = action;
            sync.revision++;
            if (sync.revision == 0) sync.revision = 1;
            PublishEnvironmentState(sync, 5, action);
        }
        /// <summary>
        /// Records, before the unlock, whether the chest is locked with an intact lock, not picked
        /// up and not an NPC personal reward.
        /// </summary>
        private static void ChestForceUnlockSyncPrefix(Chest __instance, out bool __state)
        {
            __state = __instance != null && __instance.IsLocked && !__instance.IsLockBroken && !__instance.pickedUp && !IsNpcPersonalReward(__instance);
        }
        /// <summary>
        /// Syncs when the chest started locked and is now unlocked without a broken lock. A client
        /// asks the host with action 250, while the host publishes the state directly.
        /// </summary>
        private static void ChestForceUnlockSyncPostfix(Chest __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            if (MasteryHiddenFloorRules.ShouldSyncChestStateTrap(plugin.sessionStarted, plugin.replayingTrap, plugin.replayingEnvironment, __state, __instance != null && !__instance.IsLocked && !__instance.IsLockBroken))
            {
                if (plugin.IsClient) plugin.SendEnvironmentTrapRequest(__instance, 250);
                else plugin.PublishChestStateTrap(__instance, 250);
            }
        }

        /// <summary>
        /// Same capture as the unlock prefix, taken before the lock-breaking call.
        /// </summary>
        private static void ChestBreakLockSyncPrefix(Chest __instance, out bool __state)
        {
            __state = __instance != null && __instance.IsLocked && !__instance.IsLockBroken && !__instance.pickedUp && !IsNpcPersonalReward(__instance);
        }

        /// <summary>
        /// Syncs when the lock is broken after the call. A client sends action 249 and the host
        /// publishes it.
        /// </summary>
        private static void ChestBreakLockSyncPostfix(Chest __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            if (MasteryHiddenFloorRules.ShouldSyncChestStateTrap(plugin.sessionStarted, plugin.replayingTrap, plugin.replayingEnvironment, __state, __instance != null && __instance.IsLockBroken))
            {
                if (plugin.IsClient) plugin.SendEnvironmentTrapRequest(__instance, 249);
                else plugin.PublishChestStateTrap(__instance, 249);
            }
        }
        /// <summary>
        /// Records whether a secret rainbow chest is still unrevealed, closed, unbroken, not picked
        /// up and not an NPC personal reward. If the reflected field is missing, the chest counts
        /// as not yet revealed.
        /// </summary>
        private static void ChestRevealRainbowSyncPrefix(Chest __instance, out bool __state)
        {
            bool previouslyRevealed = __instance != null && MasteryChestSecretRainbowRevealedField != null && (bool)MasteryChestSecretRainbowRevealedField.GetValue(__instance);
            __state = __instance != null && __instance.ChestIdentifier == Chest.SpecialChestIdentifier.SECRET_RAINBOW && !__instance.pickedUp && !__instance.IsOpen && !__instance.IsBroken && !IsNpcPersonalReward(__instance) && !previouslyRevealed;
        }
    }
}
