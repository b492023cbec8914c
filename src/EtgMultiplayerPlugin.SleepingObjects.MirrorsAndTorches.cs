/*
 * Harmony patch bodies that let a multiplayer session reach environment objects on a sleeping
 * hidden floor and pass client interactions with mirrors, torches, kickables, supply drops,
 * emergency crates and fireplaces to the host. On the client, prefixes skip the game's own action
 * and send a trap request tagged 186 (mirror) or 187 (supply drop or emergency crate); fireplaces
 * send request 254 and still run the original. On the host, the matching prefixes find the object,
 * wake its room with WakeHiddenFloorRoom, apply the effect and answer with an ack code of 1 or 3.
 * The FindSleeping postfixes fill a null lookup result by scanning HiddenFloorCandidates, first by
 * environment id and then by distance. Shared state is kept in torchBindings, the two mirror sets,
 * mineCartHandles and the per-fireplace and crate timestamps.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The synergy flag bit in supply-drop trap IDs.
        /// </summary>
        private const int SupplyDropSynergyBit = 64 * 1024;
        /// <summary>
        /// Trap id that ClientSpawnEmergencyCratePrefix sends in place of a pickup id;
        /// ApplySupplyDropTrapPrefix takes its plain emergency-crate branch whenever masking the id
        /// does not resolve to a SupplyDropItem.
        /// </summary>
        private const int EmergencyCrateTrapSentinelId = 131072;
        /// <summary>
        /// Game-stats flag read before and after a kickable call so the host can notice the moment
        /// it becomes set.
        /// </summary>
        private const GungeonFlags BarrelFireplaceFlag = (GungeonFlags)125001;

        /// <summary>
        /// Read as a bool on each egg; while it is null, no egg counts as broken.
        /// </summary>
        private static readonly System.Reflection.FieldInfo GungeonEggBrokenField;
        /// <summary>
        /// Runs only when the original lookup found nothing. An egg whose family-6 id equals id
        /// wins at once, even if broken; otherwise the nearest unbroken egg within 3 units is used.
        /// For example, an egg 2 units away (sq 4) qualifies, one 3.5 units away (sq 12.25) does
        /// not. The chosen egg's room is woken before it is returned.
        /// </summary>
        private static void FindSleepingGungeonEggPostfix(int id, Vector2 position, ref GungeonEggItem __result)
        {
            if (__result != null) return;
            var plugin = Instance;
            if (plugin == null || !MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, false)) return;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return;
            GungeonEggItem found = null;
            // Squared radius: 9 means 3 units. Because the test is <=, the later of two equally
            // close eggs wins.
            float best = 9f;
            foreach (var egg in HiddenFloorCandidates<GungeonEggItem>()) {
                if (egg == null || egg.transform == null || !egg.gameObject.scene.IsValid()) continue;
                if (EnvironmentId(6, egg) == id) {
                    plugin.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(egg, manager.Dungeon), egg.transform);
                    __result = egg; return;
                }
                // The broken check comes after the id check, so only the fallback by distance
                // skips broken eggs.
                bool broken = GungeonEggBrokenField != null && (bool)GungeonEggBrokenField.GetValue(egg);
                if (broken) continue;
                float sq = ((Vector2)egg.transform.position - position).sqrMagnitude;
                if (sq <= best) { best = sq; found = egg; }
            }
            if (found != null) { plugin.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(found, manager.Dungeon), found.transform); __result = found; }
        }
        /// <summary>
        /// These four postfixes only replace a null result, so a target the original lookup already
        /// found is kept; flame pipes, braziers and mine-cart switches use family 6 with 4f and
        /// true.
        /// </summary>
        private static void FindSleepingFlamePipePostfix(int id, Vector2 position, ref ForgeFlamePipeController __result)
        { if (__result == null) __result = FindSleepingEnvTarget<ForgeFlamePipeController>(6, id, position, 4f, true); }
        private static void FindSleepingBrazierPostfix(int id, Vector2 position, ref BrazierController __result)
        { if (__result == null) __result = FindSleepingEnvTarget<BrazierController>(6, id, position, 4f, true); }
        private static void FindSleepingMineCartSwitchPostfix(int id, Vector2 position, ref MineCartSwitch __result)
        { if (__result == null) __result = FindSleepingEnvTarget<MineCartSwitch>(6, id, position, 4f, true); }
        /// <summary>
        /// Columns use family 12 with 64f and false instead of the values used for the other three.
        /// </summary>
        private static void FindSleepingColumnPostfix(int id, Vector2 position, ref BreakableColumn __result)
        { if (__result == null) __result = FindSleepingEnvTarget<BreakableColumn>(12, id, position, 64f, false); }

        /// <summary>
        /// Host-only, before a kickable request is handled: parses the packet, and if FindKickable
        /// cannot resolve its id, searches the hidden-floor kickables for a match. The match is
        /// woken and passed straight to KickableStartPostfix.
        /// </summary>
        private static void WakeKickableBeforeRequestPrefix(EtgMultiplayerPlugin __instance, byte[] packet)
        {
            if (__instance == null || packet == null || __instance.IsClient || !__instance.hosting || !__instance.EnvironmentSceneReady()) return;
            KickableEvent ev;
            if (!KickableWire.TryRead(packet, EtgMultiplayerPlugin.Magic, EtgMultiplayerPlugin.WireRevision, true, out ev)) return;
            // The third argument reports whether an awake kickable already answers to this id.
            if (!MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(true, __instance.sessionStarted, FindKickable(ev.Id) != null)) return;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return;
            foreach (var kickable in HiddenFloorCandidates<KickableObject>()) {
                if (kickable == null || !kickable.gameObject.scene.IsValid()) continue;
                var minor = kickable.GetComponent<MinorBreakable>();
                // The id comes from the kickable's MinorBreakable via ComputeEnvironmentId, family
                // 1, so kickables without that component can never match.
                if (minor == null || ComputeEnvironmentId(1, minor) != ev.Id) continue;
                __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(kickable, manager.Dungeon), kickable.transform);
                KickableStartPostfix(kickable); return;
            }
        }

        /// <summary>
        /// Adds one binding per torch and dungeon pair and caches the torch's family-14 id at that
        /// moment; repeated calls for the same pair do nothing.
        /// </summary>
        private static void EnsureTorchBinding(TorchController torch, Dungeonator.Dungeon dungeon)
        {
            if (torch == null || dungeon == null) return;
            for (int i = 0; i < torchBindings.Count; i++) { var b = torchBindings[i]; if (b != null && b.Torch == torch && b.Dungeon == dungeon) return; }
            torchBindings.Add(new TorchBinding { Torch = torch, Dungeon = dungeon, Id = EnvironmentId(14, torch) });
        }
        /// <summary>
        /// A torch counts as bound only if a binding for the current dungeon with this id still
        /// holds a live torch; bindings from other dungeons are ignored. When waking is allowed,
        /// the first hidden torch with the id is woken and bound, so later requests for it find a
        /// binding.
        /// </summary>
        private static void WakeTorchBeforeRequestPrefix(EtgMultiplayerPlugin __instance, TorchEvent value)
        {
            if (__instance == null) return;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return;
            bool bound = false;
            for (int i = 0; i < torchBindings.Count; i++) {
                var b = torchBindings[i];
                // Unity's overloaded == makes destroyed torches compare equal to null, so their
                // bindings are skipped.
                if (b != null && b.Torch != null && b.Dungeon == manager.Dungeon && b.Id == value.Id) { bound = true; break; }
            }
            if (!MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, bound)) return;
            foreach (var torch in HiddenFloorCandidates<TorchController>()) {
                if (torch == null || torch.gameObject.scene.IsValid() == false || EnvironmentId(14, torch) != value.Id) continue;
                __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(torch, manager.Dungeon), torch.transform);
                EnsureTorchBinding(torch, manager.Dungeon); return;
            }
        }
        /// <summary>
        /// When the rule agrees, the hit is handed to SubmitTorchCollision and false is returned so
        /// Harmony skips the torch's own collision handling.
        /// </summary>
        private static bool TorchBeamCollisionPrefix(TorchController __instance, Projectile __0)
        {
            var plugin = Instance;
            if (plugin != null && __instance != null && MasteryHiddenFloorRules.ShouldRedirectTorchBeamCollision(plugin.sessionStarted, __0 != null)) { SubmitTorchCollision(__instance, __0, false); return false; }
            return true;
        }
        /// <summary>
        /// Returning false skips the mirror's original Start when ShouldSkipMirrorStart says so for
        /// the chest sprite's presence.
        /// </summary>
        private static bool MirrorStartOncePrefix(MirrorController __instance)
        {
            if (__instance != null && MasteryHiddenFloorRules.ShouldSkipMirrorStart(__instance.ChestSprite != null)) return false;
            return true;
        }
        /// <summary>
        /// A client in a session never runs mirror collision; elsewhere, the rule may suppress hits
        /// from projectiles listed in remoteProjectileIds.
        /// </summary>
        private static bool MirrorProjectileCollisionPrefix(CollisionData __0)
        {
            var plugin = Instance;
            if (plugin != null && plugin.sessionStarted && plugin.IsClient) return false;
            var other = (__0 != null && __0.OtherRigidbody != null) ? __0.OtherRigidbody.projectile : null;
            bool remoteProjectile = plugin != null && other != null && plugin.remoteProjectileIds.ContainsKey(other);
            if (MasteryHiddenFloorRules.ShouldSuppressRemoteMirrorCollision(plugin != null && plugin.sessionStarted, remoteProjectile)) return false;
            return true;
        }
        /// <summary>
        /// Replays and anything outside a client session run the original. Otherwise the local
        /// interaction is skipped: the mirror is marked pending and a 186 request is sent with its
        /// position; a mirror at a non-finite position is skipped without a request.
        /// </summary>
        private static bool ClientMirrorInteractPrefix(MirrorController __instance, PlayerController __0)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || plugin.replayingEnvironment || __instance == null) return true;
            var pos = (Vector2)__instance.transform.position;
            if (!IsFinite(pos.x) || !IsFinite(pos.y)) return false;
            plugin.localClientMirrorCursePending.Add(__instance);
            // The id is taken from the chest sprite when there is one, else from the mirror, in
            // family 5; the host locates the mirror by position and only echoes this id in its
            // ack.
            int id = EnvironmentId(5, __instance.ChestSprite != null ? (Component)__instance.ChestSprite : __instance);
            plugin.SendCustomEnvironmentTrapRequest(id, pos, 186, 0);
            return false;
        }

        // Host side of a client mirror shatter: wakes and interacts with the nearest mirror.
        private static bool ApplyMirrorInteractTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, byte direction, Vector2 position, uint txn, PeerHandle source)
        {
            // Only direction 186 is handled here; any other direction returns true so the original
            // method processes it.
            if (__instance == null || __instance.IsClient || !__instance.hosting || !__instance.sessionStarted || direction != 186) return true;
            // 16 is a squared distance: only mirrors closer than 4 units qualify, and the strict <
            // keeps the first of equally close candidates.
            MirrorController mirror = null; float best = 16f;
            foreach (var candidate in HiddenFloorCandidates<MirrorController>()) {
                if (candidate == null || Vector2.SqrMagnitude((Vector2)candidate.transform.position - position) >= best) continue;
                best = Vector2.SqrMagnitude((Vector2)candidate.transform.position - position); mirror = candidate;
            }
            // No mirror within range gives ack code 3 and nothing else.
            if (mirror == null) { __instance.SendEnvironmentAck(source, 3, txn, id, 0f); return false; }
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            var player = manager != null ? manager.PrimaryPlayer : null;
            var room = mirror.GetAbsoluteParentRoom();
            // The interaction runs as the host's PrimaryPlayer and only for a mirror with a chest
            // sprite that is either roomless or registered in its room; other mirrors still get
            // ack code 1 with no effect.
            if (player != null && mirror.ChestSprite != null && (room == null || room.IsRegistered(mirror))) {
                if (manager.Dungeon != null && manager.Dungeon.data != null) __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(mirror, manager.Dungeon), mirror.transform);
                // Added before Interact and removed again if Interact throws, so the set only
                // keeps mirrors whose interaction went through.
                __instance.remoteClientMirrorShatters.Add(mirror);
                try { mirror.Interact(player); }
                catch (System.Exception ex) { __instance.remoteClientMirrorShatters.Remove(mirror); __instance.LogBoth("Mirror interact apply failed: " + ex.Message); }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Replaces the client's supply-drop effect with a 187 request built from the pickup id and
        /// synergy state; the activation sound plays locally and the original is skipped even when
        /// the position is non-finite and nothing is sent.
        /// </summary>
        private static bool ClientSupplyDropDoEffectPrefix(SupplyDropItem __instance, PlayerController __0)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null || __0 == null) return true;
            var center = __0.CenterPosition;
            if (IsFinite(center.x) && IsFinite(center.y)) {
                int pickupId = __instance.PickupObjectId;
                bool synergy = __0.HasActiveBonusSynergy(__instance.improvementSynergy);
                // The pickup ID is masked to its low 16 bits and SupplyDropSynergyBit (65536) is
                // added as a separate synergy bit. For example, pickup 77 with the synergy becomes
                // 65613, and ApplySupplyDropTrapPrefix splits it back with the same two masks.
                int wire = (pickupId & TrapOwnerFamily) + (synergy ? SupplyDropSynergyBit : 0);
                plugin.SendCustomEnvironmentTrapRequest(wire, center, 187, 0);
            }
            AkSoundEngine.PostEvent("Play_OBJ_supplydrop_activate_01", __instance.gameObject);
            return false;
        }

        /// <summary>
        /// On a client in a session the crate is never spawned locally; the player's centre tile is
        /// returned as the crate position and overrideTable is not used. Requests are throttled to
        /// one per 3 seconds of unscaled time: a send at 10 sets the next slot to 13, so a call at
        /// 12 only returns the position.
        /// </summary>
        private static bool ClientSpawnEmergencyCratePrefix(PlayerController __instance, GenericLootTable overrideTable, ref IntVector2 __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null) return true;
            var center = __instance.CenterPosition;
            float now = Time.unscaledTime;
            if (IsFinite(center.x) && IsFinite(center.y) && now >= plugin.clientEmergencyCrateNextSentAt) {
                plugin.clientEmergencyCrateNextSentAt = now + 3f;
                plugin.SendCustomEnvironmentTrapRequest(EmergencyCrateTrapSentinelId, center, 187, 0);
            }
            __result = __instance.CenterPosition.ToIntVector2();
            return false;
        }

        /// <summary>
        /// Host side of direction 187. Without a dungeon or a room at the position it acks with 3.
        /// A supply-drop pickup id spawns a crate from itemTableToUse, plus two from the synergy
        /// tables when the synergy bit is set; any other id gets one plain emergency crate if the
        /// room has none and crates are not suppressed. Ack 1 is sent even if nothing spawned.
        /// </summary>
        private static bool ApplySupplyDropTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, byte direction, Vector2 position, uint txn, PeerHandle source)
        {
            if (__instance == null || __instance.IsClient || !__instance.hosting || !__instance.sessionStarted || direction != 187) return true;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            var dungeon = manager != null ? manager.Dungeon : null;
            if (dungeon == null || dungeon.data == null) { __instance.SendEnvironmentAck(source, 3, txn, id, 0f); return false; }
            var room = dungeon.data.GetAbsoluteRoomFromPosition(position.ToIntVector2());
            if (room == null) { __instance.SendEnvironmentAck(source, 3, txn, id, 0f); return false; }
            int pickupId = id & TrapOwnerFamily;
            bool synergyWire = (id & SupplyDropSynergyBit) != 0;
            // An id of 0, or one that is not a SupplyDropItem, falls to the plain emergency-crate
            // branch.
            var drop = pickupId > 0 ? PickupObjectDatabase.GetById(pickupId) as SupplyDropItem : null;
            if (drop != null) {
                var pos = SpawnHostEmergencyCrateInRoom(room, drop.itemTableToUse);
                if (synergyWire) {
                    // Cells of crates already placed are flagged with PreventRewardSpawn while the
                    // next crates choose their spots, then both flags are cleared after the third
                    // spawn.
                    if (dungeon.data.CheckInBoundsAndValid(pos)) dungeon.data[pos].PreventRewardSpawn = true;
                    var pos2 = SpawnHostEmergencyCrateInRoom(room, drop.synergyItemTableToUse01);
                    if (dungeon.data.CheckInBoundsAndValid(pos2)) dungeon.data[pos2].PreventRewardSpawn = true;
                    SpawnHostEmergencyCrateInRoom(room, drop.synergyItemTableToUse02);
                    if (dungeon.data.CheckInBoundsAndValid(pos)) dungeon.data[pos].PreventRewardSpawn = false;
                    if (dungeon.data.CheckInBoundsAndValid(pos2)) dungeon.data[pos2].PreventRewardSpawn = false;
                }
            } else if (room.ExtantEmergencyCrate == null && !dungeon.SuppressEmergencyCrates) SpawnHostEmergencyCrateInRoom(room, null);
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }
        /// <summary>
        /// The reward location is chosen first and returned even when the prefab or its
        /// EmergencyCrateController cannot be found. The last Trigger argument is true only without
        /// an override table, and room.ExtantEmergencyCrate is set so the plain-crate branch will
        /// not add a second crate to that room.
        /// </summary>
        private static IntVector2 SpawnHostEmergencyCrateInRoom(Dungeonator.RoomHandler room, GenericLootTable overrideTable)
        {
            var pos = room.GetBestRewardLocation(new IntVector2(1, 1), Dungeonator.RoomHandler.RewardLocationStyle.CameraCenter, true);
            var prefab = BraveResources.Load("EmergencyCrate", ".prefab") as GameObject; if (prefab == null) return pos;
            var obj = UnityEngine.Object.Instantiate(prefab); var crate = obj != null ? obj.GetComponent<EmergencyCrateController>() : null;
            if (crate != null) { if (overrideTable != null) crate.gunTable = overrideTable; crate.Trigger(new Vector3(-5f, -5f, -5f), pos.ToVector3() + new Vector3(15f, 15f, 15f), room, overrideTable == null); room.ExtantEmergencyCrate = obj; }
            return pos;
        }

        /// <summary>
        /// Before a broken piece is replayed, wakes the hidden room of its parent mirror, but only
        /// when that mirror is inactive in the hierarchy.
        /// </summary>
        private static void WakeMirrorBeforeShatterReplayPrefix(MinorBreakable __0)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null || !__0.IsBroken) return;
            var mirror = __0.GetComponentInParent<MirrorController>();
            if (mirror == null || mirror.gameObject.activeInHierarchy) return;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return;
            plugin.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(mirror, manager.Dungeon), mirror.transform);
        }

        /// <summary>
        /// Keys must be positive. A cart whose key matches is taken as verified and ends the scan;
        /// otherwise the nearest cart within 1 unit of a finite position is used, unverified. For
        /// example, a cart 0.8 units away (sq 0.64) qualifies, one 1.2 units away (sq 1.44) does
        /// not. The handle is cached under the key and returned.
        /// </summary>
        private static void FindSleepingMineCartHandlePostfix(EtgMultiplayerPlugin __instance, int key, Vector2 position, ref MineCartHandle __result)
        {
            if (__instance == null || key <= 0 || !MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, __result != null)) return;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return;
            var carts = HiddenFloorCandidates<MineCartController>(); MineCartController exact = null, nearest = null; bool verified = false; float best = 1f;
            bool hasPos = IsFinite(position.x) && IsFinite(position.y);
            for (int i = 0; i < carts.Length; i++) {
                var cart = carts[i]; if (cart == null || !cart.gameObject.scene.IsValid()) continue;
                if (IsMineCartKeyed(cart) && MineCartKey(cart) == key) { exact = cart; verified = true; break; }
                if (!hasPos) continue; float sq = ((Vector2)cart.transform.position - position).sqrMagnitude; if (sq <= best) { best = sq; nearest = cart; }
            }
            var target = exact != null ? exact : nearest;
            if (target == null) return;
            __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(target, manager.Dungeon), target.transform);
            var handle = new MineCartHandle { key = key, cart = target, mover = target.GetComponent<PathMover>(), seat = target.attachTransform, verified = verified };
            // Caps the cache by clearing every entry once it holds 64, not by evicting one.
            if (__instance.mineCartHandles.Count >= 64) __instance.mineCartHandles.Clear();
            __instance.mineCartHandles[key] = handle;
            // Only a verified match clears the recorded miss time for this key.
            if (verified) __instance.mineCartMissAt.Remove(key);
            __result = handle;
        }

        // Late Gunsling King target: once a sleeping NPC is scene-active, pick the
        // challenge target room from it while no challenge mode is set yet.
        private static TalkDoerLite[] sleepingGunslingCache;
        /// <summary>
        /// Dungeon the cache was built for; passed with the current dungeon to
        /// NeedsGunslingNpcRescan.
        /// </summary>
        private static Dungeonator.Dungeon sleepingGunslingCacheDungeon;
        /// <summary>
        /// Unscaled time set 5 seconds after each rescan and passed to NeedsGunslingNpcRescan.
        /// </summary>
        private static float sleepingGunslingNextEmptyScanAt;
        /// <summary>
        /// True when any cached entry is still live in a valid scene; a null cache gives false.
        /// </summary>
        private static bool HasAliveSleepingGunslingNpc(TalkDoerLite[] cache)
        {
            if (cache == null) return false;
            for (int i = 0; i < cache.Length; i++)
                if (cache[i] != null && cache[i].gameObject.scene.IsValid()) return true;
            return false;
        }
        /// <summary>
        /// Finds the room whose NetworkRoomKey equals targetKey and requires it to still have
        /// room-clear enemies. Each cached Gunsling NPC's injectionTarget is compared with it; the
        /// first match sets the temporary challenge mode and the target room.
        /// </summary>
        private static void AcceptSleepingNpcGunslingTargetPostfix(EtgMultiplayerPlugin __instance, int targetKey)
        {
            if (__instance == null || targetKey == 0 || !__instance.sessionStarted) return;
            if (!MasteryHiddenFloorRules.ShouldRetrySleepingGunslingTarget(__instance.sessionStarted, targetKey != 0, CaptureRecoveryChallengeMode() == 0)) return;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null || manager.Dungeon.data.rooms == null) return;
            Dungeonator.RoomHandler target = null;
            var rooms = manager.Dungeon.data.rooms;
            for (int i = 0; i < rooms.Count; ++i) { var candidate = rooms[i]; if (candidate != null && NetworkRoomKey(candidate.area.basePosition) == targetKey) { target = candidate; break; } }
            if (target == null || !target.HasActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.RoomClear)) return;
            float now = Time.unscaledTime;
            // The rescan keeps only NPCs named exactly NPC_GunslingKing or its (Clone) form and
            // records the dungeon and the next scan time.
            if (TrapAndNpcLookupRules.NeedsGunslingNpcRescan(sleepingGunslingCacheDungeon, manager.Dungeon, sleepingGunslingCache != null, HasAliveSleepingGunslingNpc(sleepingGunslingCache), now, sleepingGunslingNextEmptyScanAt)) { var npcs = HiddenFloorCandidates<TalkDoerLite>(); var found = new System.Collections.Generic.List<TalkDoerLite>(4); if (npcs != null) for (int i = 0; i < npcs.Length; ++i) { var npc = npcs[i]; if (npc != null && npc.gameObject.scene.IsValid() && (npc.name == "NPC_GunslingKing" || npc.name == "NPC_GunslingKing(Clone)")) found.Add(npc); } sleepingGunslingCache = found.ToArray(); sleepingGunslingCacheDungeon = manager.Dungeon; sleepingGunslingNextEmptyScanAt = now + 5f; }
            for (int i = 0; i < sleepingGunslingCache.Length; ++i) {
                var turkey = sleepingGunslingCache[i];
                if (turkey == null || !turkey.gameObject.scene.IsValid()) continue;
                var room = turkey.GetAbsoluteParentRoom() ?? ResolveHiddenFloorRoom(turkey, manager.Dungeon); if (room == null) continue;
                // The destination counts as revealed unless its visibility is OBSCURED or
                // REOBSCURED; CheckNpcRoomExplored may still change that.
                var destination = room.injectionTarget; bool isTarget = destination == target; bool destinationRevealed = destination != null && destination.visibility != Dungeonator.RoomHandler.VisibilityStatus.OBSCURED && destination.visibility != Dungeonator.RoomHandler.VisibilityStatus.REOBSCURED;
                __instance.CheckNpcRoomExplored(destination, ref destinationRevealed);
                if (!isTarget && destination != null && destinationRevealed && !destination.HasActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.RoomClear) && room.distanceFromEntrance > destination.distanceFromEntrance) {
                    // When the revealed, cleared destination is closer to the entrance than the
                    // NPC's room, only the first connected room farther from the entrance that
                    // ever had enemies is compared with the target.
                    foreach (var connected in room.connectedRooms) if (connected != null && connected.distanceFromEntrance > room.distanceFromEntrance && connected.EverHadEnemies) { isTarget = connected == target; break; }
                }
                if (!isTarget) continue;
                if (ChallengeManager.Instance == null) return;
                ChallengeManager.ChallengeModeType = ChallengeModeType.GunslingKingTemporary;
                ChallengeManager.Instance.GunslingTargetRoom = target; target.IsGunslingKingChallengeRoom = true; __instance.challengeSnapshotTimer = 0f; return;
            }
        }

        /// <summary>
        /// Captures the flag before the original runs; outside a hosting session the state is
        /// forced to true so the flag counts as already set.
        /// </summary>
        private static void KickableFireplaceFlagPrefix(ref bool __state)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.hosting || !plugin.sessionStarted || plugin.IsClient || !GameStatsManager.HasInstance) { __state = true; return; }
            __state = GameStatsManager.Instance.GetFlag(BarrelFireplaceFlag);
        }
        /// <summary>
        /// Compares the captured state with the flag after the call; for example, on the host a
        /// flag that went from false to true is handed to ShouldPublishBarrelFireplaceFlag with
        /// that change.
        /// </summary>
        private static void KickableFireplaceFlagPostfix(bool __state)
        {
            var plugin = Instance;
            if (plugin == null || !GameStatsManager.HasInstance) return;
            bool flagSet = GameStatsManager.Instance.GetFlag(BarrelFireplaceFlag);
            if (MasteryHiddenFloorRules.ShouldPublishBarrelFireplaceFlag(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, __state, flagSet)) PublishSharedBossProgress(BarrelFireplaceFlag, default(Achievement?));
        }

        /// <summary>
        /// Always returns true, so the original extinguish still runs. A client may also send
        /// request 254, throttled per fireplace instance id to once per 0.25 seconds: sends at 1.00
        /// and 1.30 go out, a call at 1.10 does not.
        /// </summary>
        private static bool ClientFireplaceExtinguishRequestPrefix(FireplaceController __instance)
        {
            var plugin = Instance;
            bool litDisplay = __instance != null && __instance.FireObject != null && __instance.FireObject.activeSelf;
            if (plugin != null && MasteryHiddenFloorRules.ShouldSendClientFireplaceExtinguishRequest(plugin.IsClient, plugin.sessionStarted, plugin.replayingFireplace, litDisplay)) { int id = __instance.GetInstanceID(); float now=Time.unscaledTime; float last; if (!plugin.fireplaceExtinguishRequestAt.TryGetValue(id, out last) || now-last>=0.25f) { plugin.fireplaceExtinguishRequestAt[id]=now; plugin.SendEnvironmentTrapRequest(__instance, 254); } }
            return true;
        }

        /// <summary>
        /// Last request time per fireplace instance id.
        /// </summary>
        private readonly Dictionary<int, float> fireplaceExtinguishRequestAt = new Dictionary<int, float>();
        /// <summary>
        /// Mine-cart handles by key, cleared in full at 64 entries.
        /// </summary>
        private readonly Dictionary<int, MineCartHandle> mineCartHandles = new Dictionary<int, MineCartHandle>();
        /// <summary>
        /// Per-key miss times, removed when a verified cart is found.
        /// </summary>
        private readonly Dictionary<int, float> mineCartMissAt = new Dictionary<int, float>();
        /// <summary>
        /// Unscaled time before which no emergency-crate request is sent; starting at 0 lets the
        /// first one through.
        /// </summary>
        private float clientEmergencyCrateNextSentAt;

        /// <summary>
        /// Static, so torch bindings are shared by every plugin instance and kept per torch and
        /// dungeon.
        /// </summary>
        private static readonly List<TorchBinding> torchBindings;
        /// <summary>
        /// Mirrors the host is interacting with on behalf of a client request.
        /// </summary>
        private readonly HashSet<MirrorController> remoteClientMirrorShatters = new HashSet<MirrorController>();
        /// <summary>
        /// Mirrors this client has sent shatter requests for.
        /// </summary>
        private readonly HashSet<MirrorController> localClientMirrorCursePending = new HashSet<MirrorController>();
    }
}
