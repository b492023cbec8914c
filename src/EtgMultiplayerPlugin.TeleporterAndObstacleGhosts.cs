/*
 * Keeps a local teleporter use in step with the session, shares its visual effects with peers, and
 * stops players and obstacles that overlap after a warp from colliding with each other. It also
 * runs the client's victory handshake with the host and times sections of the world tick.
 * Transpilers add hooks that record when a teleporter's movement coroutine really moves the
 * player; coroutines then confirm that move or restore a saved position after a short delay.
 * Destination picking stores its outcome code in pendingTeleporterResult. Other code is expected
 * to call the tick, reset and profiling methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using Dungeonator;
using UnityEngine;
using HarmonyLib;
using BepInEx;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Drops the pending journal restore once it no longer applies: the session has ended, the
        /// epoch, floor or dungeon data object has changed, the primary player is a different one,
        /// or the player is no longer exactly at positionBeforeRoomReplay.
        /// </summary>
        private void TickTeleporterJournalPosition()
        {
            ClientJournalRestore restore = pendingTeleporterJournalPosition;
            if (restore == null) return;
            GameManager manager = GameManager.Instance;
            if (!sessionStarted || sessionEpoch != restore.epoch || myFloor != restore.floor || manager == null || manager.Dungeon == null ||
                !object.ReferenceEquals(manager.Dungeon.data, restore.data) || manager.PrimaryPlayer != restore.player || restore.player == null ||
                restore.player.transform.position.XY() != restore.positionBeforeRoomReplay) {
                pendingTeleporterJournalPosition = null;
            }
        }

        /// <summary>
        /// After 0.25 s the restore is checked again. It is applied only if this same restore
        /// object is still pending, so a newer restore or a clear in the meantime makes this
        /// coroutine do nothing.
        /// </summary>
        private IEnumerator RestoreTeleporterJournalPosition(ClientJournalRestore restore)
        {
            yield return new WaitForSeconds(0.25f);
            TickTeleporterJournalPosition();
            if (object.ReferenceEquals(pendingTeleporterJournalPosition, restore)) {
                // The pending field is cleared before the warp, so a later tick cannot apply the
                // same restore a second time.
                pendingTeleporterJournalPosition = null;
                restore.player.WarpToPoint(restore.snapshot.position, false, true);
                PersistClientRecovery();
            }
        }

        /// <summary>
        /// Postfix on the player's teleport movement method. It stores the returned enumerator on
        /// the in-flight use for that player, so TeleporterMovementApplied can match it by
        /// reference later.
        /// </summary>
        public static void TeleporterMovementStarted(PlayerController __instance, IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.teleporterApplyingUse != null && plugin.teleporterApplyingUse.Player == __instance) {
                plugin.teleporterApplyingUse.Movement = __result;
            }
        }

        /// <summary>
        /// After every call to SpeculativeRigidbody's Position setter, this inserts a load of
        /// argument 0 and a call to TeleporterMovementApplied. The setter returns nothing, so the
        /// inserted pair leaves the evaluation stack as it was.
        /// </summary>
        public static IEnumerable<CodeInstruction> TeleporterMovementTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions) {
                yield return instruction;
                MethodInfo method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(SpeculativeRigidbody) && method.Name == "set_Position") {
                    yield return new CodeInstruction(OpCodes.Ldarg_0, null);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "TeleporterMovementApplied"));
                }
            }
        }

        /// <summary>
        /// Marks as Moved every tracked use whose Movement is the very object passed in, which is
        /// argument 0 of the patched method. Uses with any other enumerator are left alone.
        /// </summary>
        public static void TeleporterMovementApplied(object movement)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            foreach (TeleporterUse use in plugin.teleporterUses.Values) {
                if (object.ReferenceEquals(use.Movement, movement)) use.Moved = true;
            }
        }

        /// <summary>
        /// Waits 1.5 s, then polls once a frame for as long as the dictionary holds this exact use
        /// under the ordinal. The receipt is sent only after a real position change and only while
        /// a manual peer exists. If the entry is replaced or removed elsewhere, the loop ends
        /// without sending anything.
        /// </summary>
        private IEnumerator ConfirmTeleporterMovement(PendingActiveItemRequest pending, TeleporterUse use)
        {
            yield return new WaitForSeconds(1.5f);
            TeleporterUse current;
            while (teleporterUses.TryGetValue(pending.ordinal, out current) && object.ReferenceEquals(current, use)) {
                if (use.Moved && HasManualPeer) {
                    SendActiveItemReceipt(pending, 1);
                    teleporterUses.Remove(pending.ordinal);
                    break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Prefix for the teleporter cooldown. On a client in a session, for the local primary
        /// player, it returns false so the original method is skipped. When the current use ordinal
        /// maps to this item, it records the item's damage cooldown on that use. In every other
        /// case the original method runs.
        /// </summary>
        public static bool TeleporterCooldownPrefix(TeleporterPrototypeItem __instance, PlayerController user)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient || user != GameManager.Instance.PrimaryPlayer) return true;
            TeleporterUse use;
            if (plugin.teleporterUses.TryGetValue(plugin.activeItemUseOrdinal, out use) && use.Item == __instance) {
                use.DamageCooldown = __instance.CurrentDamageCooldown;
            }
            return false;
        }

        /// <summary>
        /// Picks a destination from one roll checked against running totals of the item's chances.
        /// For example, with next-floor 0.1, eyeball 0.05 and special 0.2, a roll of 0.12 falls in
        /// the eyeball branch, but only if flags bit 2 is clear. Codes are 1 by default, 3 for next
        /// floor, 2 for eyeball and 4 or 5 for secret floor. Bit 8 is added when flags bit 1 is
        /// set.
        /// </summary>
        private RoomHandler PickTeleporterDestination(TeleporterPrototypeItem item, RoomHandler from, byte flags)
        {
            pendingTeleporterResult = 1;
            // A room that forbids leaving returns null, and the result code stays 1.
            if (from.CompletelyPreventLeaving) return null;
            Dungeon dungeon = GameManager.Instance.Dungeon;
            GlobalDungeonData.ValidTilesets tileset = dungeon.tileIndices.tilesetId;
            float roll = UnityEngine.Random.value;
            bool flagged = (flags & 1) != 0;
            RoomHandler target = null;
            if (roll < item.ChanceToGoToNextFloor) {
                // On the Forge and Hell tilesets this branch leaves the result at 1 with no
                // target.
                if (tileset != GlobalDungeonData.ValidTilesets.FORGEGEON && tileset != GlobalDungeonData.ValidTilesets.HELLGEON) pendingTeleporterResult = 3;
            } else if (roll < item.ChanceToGoToNextFloor + item.ChanceToGoToEyeballRoom && (flags & 2) == 0) {
                pendingTeleporterResult = 2;
                if (flagged) pendingTeleporterResult |= 8;
            } else if (roll < item.ChanceToGoToNextFloor + item.ChanceToGoToEyeballRoom + item.ChanceToGoToSpecialRoom) {
                // Shuffles a copy, so the dungeon's own room list keeps its order. The first loop
                // has no break, so it ends on the last secret room in shuffled order.
                List<RoomHandler> rooms = BraveUtility.Shuffle(new List<RoomHandler>(dungeon.data.rooms));
                foreach (RoomHandler room in rooms) {
                    if (room.IsSecretRoom) target = room;
                }
                // Fallback: take the first shop, secret or reward room in that order. For a secret
                // room, its first door object is broken open first.
                if (target == null) {
                    foreach (RoomHandler room in rooms) {
                        if (room.IsShop || room.IsSecretRoom || room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.REWARD) {
                            if (room.IsSecretRoom) room.secretRoomManager.HandleDoorBrokenOpen(room.secretRoomManager.doorObjects[0]);
                            target = room;
                            break;
                        }
                    }
                }
                if (flagged) pendingTeleporterResult |= 8;
            } else if (roll < item.ChanceToGoToNextFloor + item.ChanceToGoToEyeballRoom + item.ChanceToGoToSpecialRoom + item.ChanceToGoToBossFoyer) {
                target = ChestTeleporterItem.FindBossFoyer();
                if (flagged) pendingTeleporterResult |= 8;
            } else if (roll < item.ChanceToGoToNextFloor + item.ChanceToGoToEyeballRoom + item.ChanceToGoToSpecialRoom + item.ChanceToGoToSecretFloor &&
                (tileset == GlobalDungeonData.ValidTilesets.CASTLEGEON || tileset == GlobalDungeonData.ValidTilesets.GUNGEON)) {
                // This branch runs only in the Castle or Gungeon tileset. It gives 4 for Castle
                // and 5 for Gungeon.
                pendingTeleporterResult = tileset == GlobalDungeonData.ValidTilesets.CASTLEGEON ? (byte)4 : (byte)5;
            } else {
                // Default: take the first shuffled room that is a non-trap standard room that ever
                // had enemies, or a reward room or a shop.
                List<RoomHandler> rooms = BraveUtility.Shuffle(new List<RoomHandler>(dungeon.data.rooms));
                foreach (RoomHandler room in rooms) {
                    if ((room.area.PrototypeRoomNormalSubcategory != PrototypeDungeonRoom.RoomNormalSubCategory.TRAP && room.IsStandardRoom && room.EverHadEnemies) ||
                        room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.REWARD || room.IsShop) {
                        target = room;
                        break;
                    }
                }
            }
            // A found room keeps only bit 8 of the code. For example, flags 1 with a special room
            // gives 9, which becomes 8. With no room found, the code stays 9.
            if (target != null) pendingTeleporterResult &= 8;
            return target;
        }

        private void PlayRemoteTeleporterEffect(TeleporterPrototypeItem item, PlayerController local)
        {
            // Runs the item's native effect member through reflection, with the local player as
            // its only argument.
            TeleporterNativeEffect.Invoke(item, new object[] { local });
        }

        /// <summary>
        /// Records the epoch, floor (myFloor on a client, hostFloorCounter on a host) and dungeon
        /// before waiting. Afterwards it gives up if any of them changed, a level is loading or the
        /// player is gone.
        /// </summary>
        private IEnumerator EnterRemoteTeleporterEye(PlayerController local, RoomHandler room)
        {
            GameManager manager = GameManager.Instance;
            if (!sessionStarted || manager == null || manager.Dungeon == null || local == null || room == null) yield break;
            uint epoch = sessionEpoch;
            int floor = IsClient ? myFloor : hostFloorCounter;
            Dungeon dungeon = manager.Dungeon;
            yield return new WaitForSeconds(0.25f);
            manager = GameManager.Instance;
            if (!sessionStarted || epoch != sessionEpoch) yield break;
            if (floor != (IsClient ? myFloor : hostFloorCounter) || manager == null || manager.IsLoadingLevel || manager.Dungeon == null ||
                !object.ReferenceEquals(dungeon, manager.Dungeon) || local == null) yield break;
            // Places the player at the room's base position offset by (12, 4) tiles.
            local.WarpToPoint((room.area.basePosition + new IntVector2(12, 4)).ToVector2(), false, false);
            if (GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER) {
                GameManager.Instance.GetOtherPlayer(local).ReuniteWithOtherPlayer(local, false);
            }
        }

        /// <summary>
        /// Replaces each Pixelator.FadeToColor call and each three-argument Object.Instantiate call
        /// that returns GameObject with a call to a static helper. The helper takes the same
        /// arguments plus the item. Argument 0 is loaded just before the call, so it becomes the
        /// helper's last parameter. Each instruction is copied, so the input list is left
        /// unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> TeleporterTelefragTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction original in instructions) {
                CodeInstruction instruction = new CodeInstruction(original);
                MethodInfo method = instruction.operand as MethodInfo;
                bool flash = method != null && method.DeclaringType == typeof(Pixelator) && method.Name == "FadeToColor";
                bool spawn = method != null && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "Instantiate" &&
                    method.ReturnType == typeof(GameObject) && method.GetParameters().Length == 3;
                if (flash || spawn) {
                    CodeInstruction loadItem = new CodeInstruction(OpCodes.Ldarg_0, null);
                    // Labels and exception blocks move to the inserted load. Jumps that targeted
                    // the call then land before the extra argument is pushed.
                    loadItem.labels.AddRange(instruction.labels);
                    loadItem.blocks.AddRange(instruction.blocks);
                    instruction.labels.Clear();
                    instruction.blocks.Clear();
                    yield return loadItem;
                    // For FadeToColor, the Pixelator instance already on the stack becomes the
                    // helper's first parameter.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), flash ? "TeleporterTelefragFlash" : "TeleporterInstantiateTelefrag");
                }
                yield return instruction;
            }
        }

        public static GameObject TeleporterInstantiateTelefrag(GameObject prefab, Vector3 position, Quaternion rotation, TeleporterPrototypeItem item)
        {
            // Instantiates as the original call would and returns the same object. The game's own
            // code is unchanged on every side.
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            EtgMultiplayerPlugin plugin = Instance;
            // Only the host queues a poof record. It holds the item id, the next event sequence,
            // the field name and the spawn position, and it also bumps the capture counter.
            if (plugin != null && plugin.sessionStarted && plugin.hosting && !plugin.IsClient) {
                Vector3 pos = spawned.transform.position;
                plugin.playerItemPoofQueue.Enqueue(new PlayerItemPoofWire.Record {
                    itemId = (uint)item.PickupObjectId,
                    eventSeq = ++plugin.playerItemPoofNextSeq,
                    @field = "TelefragVFXPrefab",
                    x = pos.x, y = pos.y, z = pos.z
                });
                plugin.playerItemPoofCaptured++;
            }
            return spawned;
        }

        /// <summary>
        /// Outside an effect being applied for a remote slot, this runs the normal screen fade.
        /// While one is being applied, nothing fades locally; an active-item packet goes to that
        /// slot's peer instead, and nothing is sent if the slot has no peer.
        /// </summary>
        public static void TeleporterTelefragFlash(Pixelator pixelator, float duration, Color color, bool reverse, float hold, TeleporterPrototypeItem item)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.applyingEffectSlot <= 0) {
                pixelator.FadeToColor(duration, color, reverse, hold);
                return;
            }
            Peer peer;
            if (plugin.remotePlayers.TryGetValue(plugin.applyingEffectSlot, out peer)) {
                byte[] packet = plugin.BuildActiveItemUsedPacket(plugin.applyingEffectSlot, item.PickupObjectId, plugin.teleporterTelefragOrdinal, 7, Vector2.zero, 1, 0);
                if (packet == null) return;
                // Byte 27 is overwritten with 6 after the packet is
                // built.
                packet[27] = 6;
                plugin.SendWorldPacket(packet, peer.handle);
            }
        }

        /// <summary>
        /// These adapters all forward to the two register methods. Those typed as object cast with
        /// as, so a non-rigidbody argument becomes null, which the register methods ignore.
        /// </summary>
        private static void OnTeleportedObstacleReinitialized(SpeculativeRigidbody obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle); }
        private static void OnDrillObstacleReinitialized(SpeculativeRigidbody obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle); }
        private static void OnChallengeObstacleReinitialized(SpeculativeRigidbody obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle); }
        private static void OnNpcBlocknerObstacleReinitialized(object obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle as SpeculativeRigidbody); }
        private static void OnForgeHammerObstacleReinitialized(SpeculativeRigidbody obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle); }
        private static void OnChallengeZoneBoxReinitialized(object obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle as SpeculativeRigidbody); }
        private static void OnGunSoulWorldObstacleReinitialized(object obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle as SpeculativeRigidbody); }
        private static void OnPastSceneObstacleReinitialized(object obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle as SpeculativeRigidbody); }
        private static void OnNpcShopKeeperReenabled(object obstacle) { RegisterTeleportedObstaclePlayerGhost(obstacle as SpeculativeRigidbody); }
        private static void OnHeroSacrificePlayerRestored(object playerBody) { RegisterTeleportedPlayerObstacleGhost(playerBody as SpeculativeRigidbody); }
        private static void OnCoopPastDuelPlayerRestored(object playerBody) { RegisterTeleportedPlayerObstacleGhost(playerBody as SpeculativeRigidbody); }
        private static void OnTeleportedPlayerReinitialized(SpeculativeRigidbody playerBody) { RegisterTeleportedPlayerObstacleGhost(playerBody); }

        /// <summary>
        /// Returns true at the first pair of enabled, non-trigger colliders that
        /// TeleportOverlapRules accepts. Overlaps is called only for pairs that can collide. With
        /// requireObstacleLayer set, obstacle colliders outside player-blocking layers are skipped.
        /// </summary>
        private static bool HasSolidColliderOverlap(SpeculativeRigidbody obstacle, SpeculativeRigidbody playerBody, bool requireObstacleLayer)
        {
            List<PixelCollider> obstacleColliders = obstacle.PixelColliders;
            List<PixelCollider> playerColliders = playerBody.PixelColliders;
            if (obstacleColliders == null || playerColliders == null) return false;
            for (int i = 0; i < obstacleColliders.Count; i++) {
                PixelCollider obstacleCollider = obstacleColliders[i];
                if (obstacleCollider == null || !obstacleCollider.Enabled || obstacleCollider.IsTrigger) continue;
                if (requireObstacleLayer && !TeleportOverlapRules.IsPlayerBlockingObstacleLayer((int)obstacleCollider.CollisionLayer)) continue;
                for (int j = 0; j < playerColliders.Count; j++) {
                    PixelCollider playerCollider = playerColliders[j];
                    if (playerCollider == null || !playerCollider.Enabled || playerCollider.IsTrigger) continue;
                    bool canCollide = obstacleCollider.CanCollideWith(playerCollider, true);
                    bool overlaps = canCollide && obstacleCollider.Overlaps(playerCollider);
                    if (TeleportOverlapRules.ColliderPairQualifiesForOverlapCheck(obstacleCollider.Enabled, obstacleCollider.IsTrigger, playerCollider.Enabled, playerCollider.IsTrigger, canCollide, overlaps)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks every player body against this obstacle and registers a ghost exception on both
        /// sides wherever they overlap. Any exception ends the loop quietly, so later players are
        /// left unchecked.
        /// </summary>
        private static void RegisterTeleportedObstaclePlayerGhost(SpeculativeRigidbody obstacle)
        {
            try {
                if (obstacle == null || !obstacle.enabled || obstacle.PixelColliders == null) return;
                if (!GameManager.HasInstance || GameManager.Instance == null) return;
                PlayerController[] players = GameManager.Instance.AllPlayers;
                if (players == null) return;
                for (int i = 0; i < players.Length; i++) {
                    PlayerController player = players[i];
                    if (player == null) continue;
                    SpeculativeRigidbody body = player.specRigidbody;
                    // Skips a player whose body is the obstacle itself, is disabled or has no
                    // colliders.
                    if (body == null || body == obstacle || !body.enabled || body.PixelColliders == null) continue;
                    bool overlap = HasSolidColliderOverlap(obstacle, body, false);
                    if (TeleportOverlapRules.ShouldRegisterMutualGhostException(true, obstacle.enabled, true, body.enabled, overlap)) {
                        obstacle.RegisterGhostCollisionException(body);
                        body.RegisterGhostCollisionException(obstacle);
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Asks the physics engine which bodies overlap the player on the low obstacle, high
        /// obstacle and trap layers. It registers a two-way ghost exception for each one that truly
        /// overlaps.
        /// </summary>
        internal static void RegisterTeleportedPlayerObstacleGhost(SpeculativeRigidbody playerBody)
        {
            try {
                if (playerBody == null || !playerBody.enabled || playerBody.PixelColliders == null) return;
                if (!PhysicsEngine.HasInstance || PhysicsEngine.Instance == null) return;
                int mask = CollisionMask.LayerToMask(CollisionLayer.LowObstacle, CollisionLayer.HighObstacle, CollisionLayer.Trap);
                List<SpeculativeRigidbody> bodies = PhysicsEngine.Instance.GetOverlappingRigidbodies(playerBody, mask, false);
                if (bodies == null) return;
                for (int i = 0; i < bodies.Count; i++) {
                    SpeculativeRigidbody body = bodies[i];
                    if (body == null || body == playerBody || !body.enabled || body.PixelColliders == null) continue;
                    bool isEnemy = body.aiActor != null;
                    bool isProjectile = body.projectile != null;
                    bool isPlayer = body.gameActor is PlayerController;
                    // Enemies, projectiles and players never count as overlapping here, so no
                    // exception is made for them.
                    bool overlap = !isEnemy && !isProjectile && !isPlayer && HasSolidColliderOverlap(body, playerBody, true);
                    if (TeleportOverlapRules.ShouldRegisterPlayerObstacleGhostException(true, playerBody.enabled, true, body.enabled, false, isEnemy, isProjectile, isPlayer, overlap)) {
                        playerBody.RegisterGhostCollisionException(body);
                        body.RegisterGhostCollisionException(playerBody);
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Runs the player ghost check after the three-argument WarpToPoint and after the
        /// parameterless Reinitialize.
        /// </summary>
        private void InstallTeleportOverlapGhostPatches(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(PlayerController), "WarpToPoint", new Type[] { typeof(Vector2), typeof(bool), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerWarpToPointGhostPostfix"));
            h.Patch(AccessTools.Method(typeof(PlayerController), "Reinitialize", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerReinitializeGhostPostfix"));
        }

        /// <summary>
        /// Only during a session. It covers every warp, including those done by the restore and eye
        /// coroutines.
        /// </summary>
        public static void PlayerWarpToPointGhostPostfix(PlayerController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null) return;
            RegisterTeleportedPlayerObstacleGhost(__instance.specRigidbody);
        }

        public static void PlayerReinitializeGhostPostfix(PlayerController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null) return;
            RegisterTeleportedPlayerObstacleGhost(__instance.specRigidbody);
        }

        /// <summary>
        /// True on a client whose ending replay has not been aborted, when a guide or convict
        /// replay object exists or the current floor scene is fs_guide or fs_convict.
        /// </summary>
        private bool ClientEndingReplayRequired
        {
            get
            {
                if (clientEndingReplayAborted) return false;
                return IsClient && (guideEndingReplay != null || convictEndingReplay != null ||
                    (currentFloorDescriptor != null && (currentFloorDescriptor.scene == "fs_guide" || currentFloorDescriptor.scene == "fs_convict")));
            }
        }

        /// <summary>
        /// If a guide replay exists, only its state counts. The replay is ready once it has
        /// finished, reached the native victory and its driver exited as Completed.
        /// </summary>
        private bool ClientEndingReplayReady
        {
            get
            {
                if (guideEndingReplay != null) {
                    return guideEndingReplay.Finished && guideEndingReplay.NativeVictoryReached && guideEndingReplay.Driver.Result == BossNativePresentationDriver.Exit.Completed;
                }
                return convictEndingReplay != null && convictEndingReplay.Finished && convictEndingReplay.NativeVictoryReached &&
                    convictEndingReplay.Driver.Result == BossNativePresentationDriver.Exit.Completed;
            }
        }

        /// <summary>
        /// Publishes once: a non-null hostVictoryOutcomePackets means it was already sent. The
        /// stored packets are read back from pastSceneControls under id 4, right after
        /// PublishPastScene.
        /// </summary>
        private void PublishHostVictoryOutcome()
        {
            if (hostVictoryOutcomePackets != null) return;
            PastSceneWire.Frame frame = new PastSceneWire.Frame();
            frame.Kind = 8;
            frame.Id = 4u;
            frame.Values = new float[] { 0f, 1f, 1f, 0f, 0f, 0f };
            PublishPastScene(frame, true);
            hostVictoryOutcomePackets = pastSceneControls[4u];
        }

        private void ReceiveHostVictoryOutcome()
        {
            // The 5 s deadline uses unscaled time and is set only on the first receipt, so repeats
            // do not push it back.
            if (!hostVictoryReceived) clientEndingStartDeadline = Time.unscaledTime + 5f;
            hostVictoryReceived = true;
            TryCompleteClientVictory();
        }

        /// <summary>
        /// Client-only. While a required replay is not ready, it waits as long as a replay object
        /// exists or the deadline has not passed. After the deadline with no replay, it aborts: it
        /// clears the past views, the input overrides and manual camera control. Then it opens the
        /// victory page and retries each tick until settlement is requested, after which it counts
        /// and drops the replays.
        /// </summary>
        private void TryCompleteClientVictory()
        {
            if (!IsClient || !hostVictoryReceived) return;
            if (!victorySettlementRequested) {
                if (ClientEndingReplayRequired && !ClientEndingReplayReady) {
                    // Without a GameManager it keeps waiting, because the abort steps below need
                    // one.
                    if (guideEndingReplay != null || convictEndingReplay != null || Time.unscaledTime < clientEndingStartDeadline || !GameManager.HasInstance) return;
                    clientEndingReplayAborted = true;
                    ClearBossDeathView();
                    ClearPastScene();
                    GameManager manager = GameManager.Instance;
                    PlayerController[] players = manager.AllPlayers;
                    if (players != null) {
                        foreach (PlayerController player in players) {
                            if (player == null) continue;
                            player.ClearInputOverride("past");
                            player.ClearInputOverride("time tube");
                        }
                    }
                    CameraController camera = manager.MainCameraController;
                    if (camera != null && camera.ManualControl) {
                        camera.SetManualControl(false, false);
                        camera.StartTrackingPlayer();
                    }
                    LogBoth("Client Past ending did not start within 5s of authority; opening the victory page.");
                }
                OpenClientPastVictoryPage();
                // Settlement has not been requested yet, so the next tick comes back through this
                // branch.
                if (!victorySettlementRequested) return;
                if (guideEndingReplay != null) {
                    guideEndingCompleted++;
                    guideEndingReplay = null;
                }
                if (convictEndingReplay != null) {
                    convictEndingCompleted++;
                    convictEndingReplay = null;
                }
            }
            // A received final packet is applied once; settlementFinalized blocks any repeat.
            if (finalSettlementPacket != null && !settlementFinalized) ApplyReceivedSettlement();
        }

        private void TickTerminalCoordination()
        {
            if (IsClient) TryCompleteClientVictory();
        }

        /// <summary>
        /// Settlement fields are cleared only on a client, so a host keeps its settlement state
        /// across this reset.
        /// </summary>
        private void ResetTerminalCoordination()
        {
            hostVictoryReceived = false;
            clientEndingStartDeadline = 0f;
            clientVictoryPageOpening = false;
            clientEndingReplayAborted = false;
            hostVictoryOutcomePackets = null;
            terminalSettlementPhase = 0;
            if (IsClient) {
                finalSettlementPacket = null;
                settlementPending = false;
                settlementFinalized = false;
            }
        }

        /// <summary>
        /// Accepts ETGM_TICK_DETAIL_LINES only as an integer from 0 to 4000. An unset, non-numeric
        /// or out-of-range value gives 400.
        /// </summary>
        private static int ResolveTickDetailLineBudget()
        {
            string value = Environment.GetEnvironmentVariable("ETGM_TICK_DETAIL_LINES");
            int budget;
            if (!string.IsNullOrEmpty(value) && int.TryParse(value, out budget) && budget >= 0 && budget <= 4000) return budget;
            return 400;
        }

        /// <summary>
        /// Returns 0 when profiling is off. WorldTickSectionEnd then returns early too, so that 0
        /// is never used.
        /// </summary>
        private long WorldTickSectionBegin()
        {
            if (!worldTickSectionEnabled || !profileEnabled) return 0L;
            return profileClock.ElapsedTicks;
        }

        /// <summary>
        /// Records one sample for slots 0 to 17. The histogram has 96 buckets of 0.25 ms each. For
        /// example, 1.3 ms falls in bucket 5, and anything of 24 ms or more is counted in bucket
        /// 95.
        /// </summary>
        private void WorldTickSectionEnd(int slot, long startTicks)
        {
            if (!worldTickSectionEnabled || !profileEnabled) return;
            long now = profileClock.ElapsedTicks;
            if (slot < 0 || slot >= 18) return;
            long elapsed = now - startTicks;
            // Negative intervals count as zero.
            if (elapsed < 0L) elapsed = 0L;
            worldTickSamples[slot]++;
            worldTickTicks[slot] += elapsed;
            if (elapsed > worldTickMaxTicks[slot]) worldTickMaxTicks[slot] = elapsed;
            int bucket = (int)(TickSectionMs(elapsed) / 0.25);
            if (bucket < 0) bucket = 0;
            if (bucket >= 96) bucket = 95;
            worldTickHistogram[slot * 96 + bucket]++;
        }

        /// <summary>
        /// rank is the ceiling of samples times quantile. For example, 10 samples at 0.95 give rank
        /// 10. The result is the lower edge of the first bucket whose running count reaches the
        /// rank. 23.75 ms is the lower edge of the last bucket.
        /// </summary>
        private double WorldTickQuantile(int slot, double quantile)
        {
            long samples = worldTickSamples[slot];
            if (samples <= 0L) return 0d;
            long rank = (long)Math.Ceiling(samples * quantile);
            long seen = 0L;
            int offset = slot * 96;
            for (int i = 0; i < 96; i++) {
                seen += worldTickHistogram[offset + i];
                if (seen >= rank) return i * 0.25;
            }
            return 23.75;
        }

        /// <summary>
        /// Logs one summary line, then, if the budget allows, one line per slot. The worst slot is
        /// the one with the most accumulated ticks; on a tie the earlier slot wins. residualW is
        /// the world phase time minus the sum of all sections. The accumulators are not reset here.
        /// </summary>
        private void ReportWorldTickSection(double window)
        {
            if (!worldTickSectionEnabled || !profileEnabled) return;
            long total = 0L;
            long active = 0L;
            int worst = -1;
            for (int i = 0; i < 18; i++) {
                long ticks = worldTickTicks[i];
                total += ticks;
                if (worldTickSamples[i] > 0L) active++;
                if (worst < 0 || ticks > worldTickTicks[worst]) worst = i;
            }
            double totalMs = TickSectionMs(total);
            double phaseMs = TickSectionPhaseMs("world");
            // Each detailed report takes 19 lines: the summary plus 18 slots. Detail turns off
            // once that would take worldTickDetailLines past 400.
            bool detail = worldTickDetailLines + 19L <= 400L;
            // The shared builder is emptied before each line is written.
            worldTickLine.Length = 0;
            worldTickLine.Append("TICKSW window=").Append(window.ToString("0.0", CultureInfo.InvariantCulture)).Append('s')
                .Append(" role=").Append(IsClient ? "client" : "host")
                .Append(" frames=").Append(profileFrames)
                .Append(" detail=").Append(detail ? "on" : "off")
                .Append(" worldTick=").Append(totalMs.ToString("0.0", CultureInfo.InvariantCulture))
                .Append("ms worldPhase=").Append(phaseMs.ToString("0.0", CultureInfo.InvariantCulture))
                .Append("ms residualW=").Append((phaseMs - totalMs).ToString("0.0", CultureInfo.InvariantCulture))
                .Append("ms active=").Append(active).Append('/').Append(18);
            if (worst >= 0 && worldTickSamples[worst] > 0L) {
                worldTickLine.Append(" worstW=").Append(worldSlotNames[worst])
                    .Append(" avg=").Append((TickSectionMs(worldTickTicks[worst]) / worldTickSamples[worst]).ToString("0.000", CultureInfo.InvariantCulture))
                    .Append("ms share=").Append((total > 0L ? worldTickTicks[worst] * 100d / total : 0d).ToString("0.0", CultureInfo.InvariantCulture)).Append('%');
            }
            LogBoth(worldTickLine.ToString());
            if (!detail) return;
            worldTickDetailLines += 19L;
            for (int i = 0; i < 18; i++) {
                long samples = worldTickSamples[i];
                double avg = samples > 0L ? TickSectionMs(worldTickTicks[i]) / samples : 0d;
                double share = total > 0L ? worldTickTicks[i] * 100d / total : 0d;
                worldTickLine.Length = 0;
                worldTickLine.Append("TICKSW  ").Append(worldSlotNames[i])
                    .Append(" n=").Append(samples)
                    .Append(" p50=").Append(WorldTickQuantile(i, 0.5).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append("ms p95=").Append(WorldTickQuantile(i, 0.95).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append("ms max=").Append(TickSectionMs(worldTickMaxTicks[i]).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append("ms avg=").Append(avg.ToString("0.000", CultureInfo.InvariantCulture))
                    .Append("ms share=").Append(share.ToString("0.0", CultureInfo.InvariantCulture)).Append('%');
                LogBoth(worldTickLine.ToString());
            }
        }

        /// <summary>
        /// Stores the heap reading taken at the start of the section in tickSectionHeapStart for
        /// the matching end call.
        /// </summary>
        private long TickSectionBegin()
        {
            return TickSectionBegin(out tickSectionHeapStart);
        }
    }
}
