/*
 * Wakes sleeping hidden-floor objects on the host so that lookups by replicated environment id and
 * position can find them, tidies door locks that unlock while their object is inactive, and grants
 * boss-clear flags and achievements on clients. The FindSleeping postfixes search
 * HiddenFloorCandidates of one type by EnvironmentId and distance, call WakeHiddenFloorRoom on the
 * room they resolve, and write the match back into the lookup's result. The Wake prefixes do the
 * same before an incoming request is handled. The forge-clear and secret-bullet-man pairs carry a
 * value from prefix to postfix through __state. ClearMasteryAndHiddenFloorState resets the
 * per-floor bookkeeping these paths share.
 */
using System;
using BepInEx;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

    /// <summary>
    /// The five flags are passed to SetNextFlag in this order when a secret-bullet-man progress
    /// packet reaches its matching client.
    /// </summary>
    const GungeonFlags SecretBulletManNextFlag1 = (GungeonFlags)5001, SecretBulletManNextFlag2 = (GungeonFlags)5002,
        SecretBulletManNextFlag3 = (GungeonFlags)5003, SecretBulletManNextFlag4 = (GungeonFlags)5004,
        SecretBulletManNextFlag5 = (GungeonFlags)5005;
    /// <summary>
    /// A boss-flag packet counts as a forge clear only when its flag equals one of these two
    /// values.
    /// </summary>
    const GungeonFlags ForgeClearBossFlagA = (GungeonFlags)10500, ForgeClearBossFlagB = (GungeonFlags)19001;
    /// <summary>
    /// This flag and the two below are set on the client when the matching MasteryHiddenFloorRules
    /// award check passes.
    /// </summary>
    const GungeonFlags StartingGunClearFlag = (GungeonFlags)300012;
    const GungeonFlags CompanionSunlightSpearFlag = (GungeonFlags)177000;
    const GungeonFlags DragunWithTurtleFlag = (GungeonFlags)176000;
    /// <summary>
    /// Unlocked through the platform interface, and only when that interface is present.
    /// </summary>
    const Achievement EnchantedGunAchievement = (Achievement)10;
    const Achievement ChallengeModeAchievement = (Achievement)60;
    /// <summary>
    /// A live companion with this id sets hasTurtle during the forge-clear check.
    /// </summary>
    const CompanionController.CompanionIdentifier TurtleCompanionId = (CompanionController.CompanionIdentifier)1;

    /// <summary>
    /// The host-side rule gets whether the lookup already returned a chest. Chests are tried first
    /// and must match both id and position within ReplicaBodyResyncEpsilon on each axis. Only if
    /// none match are unstarted mirrors tried, since a mirror's chest exists only after its Start
    /// runs.
    /// </summary>
    static void FindSleepingChestCarrySourcePostfix(EtgMultiplayerPlugin __instance, int id, Vector2 position, ref Chest __result)
    {
        if (__instance == null || !MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, __result != null))
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return;
        // The first chest whose kind-5 id and position both match wins; its room is woken before
        // it is returned, so the caller gets an object that is already active.
        foreach (Chest chest in HiddenFloorCandidates<Chest>())
        {
            if (chest == null) continue;
            if (!chest.gameObject.scene.IsValid() || EnvironmentId(5, chest) != id) continue;
            Vector2 chestPos = chest.transform.position;
            if (Math.Abs(chestPos.x - position.x) > ReplicaBodyResyncEpsilon || Math.Abs(chestPos.y - position.y) > ReplicaBodyResyncEpsilon) continue;
            __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(chest, game.Dungeon), chest.transform);
            __result = chest;
            return;
        }
        foreach (MirrorController mirror in HiddenFloorCandidates<MirrorController>())
        {
            if (mirror == null) continue;
            // Mirrors that already hold a ChestSprite are skipped. This pass only targets mirrors
            // that have not yet produced their chest.
            if (!mirror.gameObject.scene.IsValid() || mirror.ChestSprite != null) continue;
            Vector2 mirrorPos = mirror.transform.position;
            if (!MasteryHiddenFloorRules.IsNearExpectedMirrorChestPosition(mirrorPos.x, mirrorPos.y, position.x, position.y)) continue;
            __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(mirror, game.Dungeon), mirror.transform);
            // Start is invoked by reflection so the mirror builds its chest now. If it throws, the
            // message is logged and the loop carries on to check whether a sprite appeared anyway.
            if (MasteryMirrorStartMethod != null)
            {
                try
                {
                    MasteryMirrorStartMethod.Invoke(mirror, null);
                }
                catch (Exception ex)
                {
                    __instance.LogBoth("Mirror wake Start failed: " + ex.Message);
                }
            }
            // The mirror is woken even when its chest turns out not to match, so waking can reach
            // several mirrors before one chest is returned.
            if (mirror.ChestSprite == null) continue;
            Chest mirrorChest = mirror.ChestSprite.GetComponent<Chest>();
            if (mirrorChest == null || EnvironmentId(5, mirrorChest) != id) continue;
            Vector2 mirrorChestPos = mirrorChest.transform.position;
            if (Math.Abs(mirrorChestPos.x - position.x) > ReplicaBodyResyncEpsilon || Math.Abs(mirrorChestPos.y - position.y) > ReplicaBodyResyncEpsilon) continue;
            __result = mirrorChest;
            return;
        }
    }

    /// <summary>
    /// Matches on IsTruthChest and the kind-5 id alone, with no position check, and takes the first
    /// such chest after waking its room.
    /// </summary>
    static void FindSleepingTruthChestPostfix(int id, ref Chest __result)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, __result != null))
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return;
        foreach (Chest chest in HiddenFloorCandidates<Chest>())
        {
            if (chest == null) continue;
            if (chest.gameObject.scene.IsValid() && chest.IsTruthChest && EnvironmentId(5, chest) == id)
            {
                plugin.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(chest, game.Dungeon), chest.transform);
                __result = chest;
                return;
            }
        }
    }

    /// <summary>
    /// Clears the mastery templates and every collection tied to the current floor. Each field
    /// ending in Floor goes back to JammedNoInstanceKey next to the collection it tags, and the
    /// emergency-crate send time goes back to zero, so no id, timestamp or pending damage carries
    /// over to the next floor or session.
    /// </summary>
    void ClearMasteryAndHiddenFloorState()
    {
        ClearMasteryTemplates();
        localMasteryCreditedFloors.Clear();
        localForgeClearCreditedFloors.Clear();
        hiddenFloorCache.Clear();
        hiddenFloorHadLivingRemote = false;
        fireplaceExtinguishRequestAt.Clear();
        clientChestFuseTimedOut.Clear();
        gungeonEggRequestAt.Clear();
        remoteMimicPassiveTrackedFloor = JammedNoInstanceKey;
        remoteMimicRingHeldOnFloor = false;
        remoteMimicToothHeldOnFloor = false;
        clientMimicChestBrokenFloor = JammedNoInstanceKey;
        clientMimicChestBrokenIds.Clear();
        localMagazineRackIds.Clear();
        replayedMagazineRackFloor = JammedNoInstanceKey;
        replayedMagazineRackIds.Clear();
        remoteYellowChamberFloor = JammedNoInstanceKey;
        remoteYellowChamberCharmed.Clear();
        remoteYellowChamberSlotsScratch.Clear();
        clientAuraFloor = JammedNoInstanceKey;
        clientAuraPendingDamage.Clear();
        clientAuraLastFlushAt.Clear();
        clientItemReplicaTargets.Clear();
        hostRelodestoneTokens.Clear();
        hostFortuneFavorTokens.Clear();
        clientLocalGunDepletionChestFloor = JammedNoInstanceKey;
        clientLocalGunDepletionChestIds.Clear();
        clientReloadAuraFloor = JammedNoInstanceKey;
        clientReloadAuraPendingDamage.Clear();
        clientReloadAuraLastFlushAt.Clear();
        clientHammerAuraFloor = JammedNoInstanceKey;
        clientHammerPendingDamage.Clear();
        clientHammerLastFlushAt.Clear();
        clientBloodthirstFloor = JammedNoInstanceKey;
        clientBloodthirstPendingDamage.Clear();
        clientBloodthirstLastFlushAt.Clear();
        clientBloodthirstHitAt.Clear();
        clientDirectStunFloor = JammedNoInstanceKey;
        clientDirectStunLastSentAt.Clear();
        clientBeamGoopFloor = JammedNoInstanceKey;
        clientBeamGoopLastSentAt.Clear();
        clientBeamGoopScratchBones.Clear();
        clientGoopDoerFloor = JammedNoInstanceKey;
        clientGoopDoerSentEnemies.Clear();
        clientBlackRevolverFloor = JammedNoInstanceKey;
        clientBlackRevolverRedirectedIds.Clear();
        clientStatusEffectFloor = JammedNoInstanceKey;
        clientCharmStatusLastSentAt.Clear();
        clientSpeedStatusLastSentAt.Clear();
        clientBleedStatusLastSentAt.Clear();
        clientCheeseStatusLastSentAt.Clear();
        clientEmergencyCrateNextSentAt = 0f;
        clientBeamTransmogFloor = JammedNoInstanceKey;
        clientBeamTransmogSentEnemies.Clear();
        clientOnKillSynergyFloor = JammedNoInstanceKey;
        clientOnKillSynergyGunByEnemy.Clear();
        clientOnKillSynergyAtByEnemy.Clear();
    }

    /// <summary>
    /// The rule is told whether ratTrapdoors already holds the requested id. The first in-scene
    /// trapdoor whose kind-19 id matches has its room woken and is then bound, so the request that
    /// follows can find it in ratTrapdoors.
    /// </summary>
    static void WakeRatTrapdoorBeforeRequestPrefix(EtgMultiplayerPlugin __instance, RatTrapdoorMessage value)
    {
        if (__instance == null || value == null)
            return;
        if (!MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, __instance.ratTrapdoors.ContainsKey(value.Id)))
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return;
        foreach (ResourcefulRatMinesHiddenTrapdoor trapdoor in HiddenFloorCandidates<ResourcefulRatMinesHiddenTrapdoor>())
        {
            if (trapdoor == null) continue;
            if (trapdoor.gameObject.scene.IsValid() && EnvironmentId(19, trapdoor) == value.Id)
            {
                RoomHandler room = ResolveHiddenFloorRoom(trapdoor, game.Dungeon);
                __instance.WakeHiddenFloorRoom(room, trapdoor.transform);
                __instance.BindRatTrapdoor(trapdoor);
                return;
            }
        }
    }

    /// <summary>
    /// Runs only on a started host, and only for a known peer with a slot above zero. It finds the
    /// room that peer is in and wakes the sell cells there before the pickup drop is processed.
    /// </summary>
    static void WakeSellCellBeforePickupDropPrefix(EtgMultiplayerPlugin __instance, PeerHandle source)
    {
        if (__instance == null || !__instance.hosting || !__instance.sessionStarted || __instance.IsClient)
            return;
        Peer peer;
        if (!__instance.peers.TryGetValue(source, out peer) || peer == null || peer.assignedSlot <= 0)
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return;
        RoomHandler remoteRoom = RemoteRoomAt(peer, game.Dungeon);
        if (remoteRoom == null)
            return;
        __instance.WakeSellCellsInRoom(HiddenFloorCandidates<SellCellController>(), remoteRoom, game.Dungeon);
    }

    /// <summary>
    /// Uses the cell's own parent room when it has one and otherwise resolves it through the
    /// dungeon. Every matching cell in the peer's room is woken, not only the first.
    /// </summary>
    void WakeSellCellsInRoom(SellCellController[] cells, RoomHandler remoteRoom, Dungeon dungeon)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            SellCellController cell = cells[i];
            if (cell == null || !cell.gameObject.scene.IsValid()) continue;
            RoomHandler room = cell.GetAbsoluteParentRoom() ?? ResolveHiddenFloorRoom(cell, dungeon);
            if (room == remoteRoom)
                WakeHiddenFloorRoom(room, cell.transform);
        }
    }

    /// <summary>
    /// Acts only when the resolve succeeded on a started host. Objects that are already active in
    /// the hierarchy are left alone, so only inactive ones get their room woken. The target is cast
    /// straight to BraveBehaviour.
    /// </summary>
    static void TryResolveSleepingDoorObjectPostfix(EtgMultiplayerPlugin __instance, object target, bool __result)
    {
        if (!__result || __instance.IsClient || !__instance.hosting || !__instance.sessionStarted)
            return;
        BraveBehaviour behaviour = (BraveBehaviour)target;
        if (behaviour.gameObject.activeInHierarchy)
            return;
        RoomHandler room = ResolveHiddenFloorRoom(behaviour, GameManager.Instance.Dungeon);
        __instance.WakeHiddenFloorRoom(room, behaviour.transform);
    }

    /// <summary>
    /// When a lock or door unlocks while its object is inactive in the hierarchy, the unlock
    /// animation never plays out. The lock animators are stopped and hidden here so they do not
    /// show up later. Only the InteractableLock branch returns early, and the door branch runs only
    /// when the target is not such a lock.
    /// </summary>
    static void SettleInactiveDoorUnlockPostfix(object target)
    {
        InteractableLock interactableLock = target as InteractableLock;
        if (interactableLock != null && interactableLock.gameObject != null && !interactableLock.gameObject.activeInHierarchy && !interactableLock.IsLocked)
        {
            if (interactableLock.spriteAnimator != null)
            {
                // The completion callback is cleared before Stop, so no handler left on the
                // animator stays attached once the lock is settled.
                interactableLock.spriteAnimator.AnimationCompleted = null;
                interactableLock.spriteAnimator.Stop();
            }
            // SetActive(false) also turns off the object's own active flag. The lock then stays
            // hidden even if its parents are activated again later.
            interactableLock.gameObject.SetActive(false);
            return;
        }
        DungeonDoorController door = target as DungeonDoorController;
        // A door's lock and chains have separate animators. Each one is stopped and its own object
        // deactivated, and either may be missing.
        if (door != null && door.gameObject != null && !door.gameObject.activeInHierarchy && !door.isLocked)
        {
            if (door.LockAnimator != null)
            {
                door.LockAnimator.AnimationCompleted = null;
                door.LockAnimator.Stop();
                if (door.LockAnimator.gameObject != null)
                    door.LockAnimator.gameObject.SetActive(false);
            }
            if (door.ChainsAnimator != null)
            {
                door.ChainsAnimator.AnimationCompleted = null;
                door.ChainsAnimator.Stop();
                if (door.ChainsAnimator.gameObject != null)
                    door.ChainsAnimator.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Runs only for a blank that the rule says can break walls on a started host. The blank centre
    /// is floored to a cell, for example (12.7, 5.2) becomes (12, 5), and the cell must be in
    /// bounds before the room there is woken.
    /// </summary>
    static void WakeSecretWallsBeforeHostBlankPrefix(EtgMultiplayerPlugin __instance, PendingBlankReplay pending)
    {
        if (__instance == null || pending == null)
            return;
        if (!MasteryHiddenFloorRules.ShouldWakeSecretWallsForHostBlank(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, pending.breaksWalls))
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return;
        IntVector2 cell = new IntVector2(Mathf.FloorToInt(pending.center.x), Mathf.FloorToInt(pending.center.y));
        if (!game.Dungeon.data.CheckInBoundsAndValid(cell.x, cell.y))
            return;
        RoomHandler room = game.Dungeon.data.GetAbsoluteRoomFromPosition(cell);
        if (room == null)
            return;
        // The room is woken first with no transform, then each inactive secret-door breakable that
        // resolves to the same room is woken by its own transform, so the blank can reach walls
        // the room wake left asleep.
        __instance.WakeHiddenFloorRoom(room, null);
        foreach (MajorBreakable breakable in HiddenFloorCandidates<MajorBreakable>())
        {
            if (breakable == null) continue;
            if (breakable.gameObject.scene.IsValid() && breakable.IsSecretDoor && !breakable.gameObject.activeInHierarchy && ResolveHiddenFloorRoom(breakable, game.Dungeon) == room)
                __instance.WakeHiddenFloorRoom(room, breakable.transform);
        }
    }

    /// <summary>
    /// The packet is parsed with the host-side flag set to true, and the rule is told whether a
    /// fireplace binding already exists for the event. The loop does not stop at the first match:
    /// every fireplace whose kind-9 id matches and whose position lies within 0.0625 on each axis
    /// is woken and registered.
    /// </summary>
    static void WakeFireplaceBeforeRequestPrefix(EtgMultiplayerPlugin __instance, byte[] packet)
    {
        if (__instance == null || packet == null || __instance.IsClient || !__instance.hosting)
            return;
        if (!__instance.EnvironmentSceneReady())
            return;
        FireplaceEvent fireplaceEvent;
        if (!FireplaceWire.TryRead(packet, Magic, WireRevision, true, out fireplaceEvent))
            return;
        if (!MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(true, __instance.sessionStarted, FindFireplaceBinding(fireplaceEvent) != null))
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return;
        foreach (FireplaceController fireplace in HiddenFloorCandidates<FireplaceController>())
        {
            if (fireplace == null) continue;
            if (!fireplace.gameObject.scene.IsValid() || EnvironmentId(9, fireplace) != fireplaceEvent.Id) continue;
            Vector3 fireplacePos = fireplace.transform.position;
            if (Math.Abs(fireplacePos.x - fireplaceEvent.X) > 0.0625f || Math.Abs(fireplacePos.y - fireplaceEvent.Y) > 0.0625f) continue;
            RoomHandler room = ResolveHiddenFloorRoom(fireplace, game.Dungeon);
            __instance.WakeHiddenFloorRoom(room, fireplace.transform);
            RegisterFireplaceBinding(fireplace, game.Dungeon);
        }
    }

    /// <summary>
    /// Unlike the other lookups, this one also runs on clients. There it fills in the result
    /// without waking anything, while on the host it also wakes the room of the chosen trigger.
    /// </summary>
    static void FindSleepingSimpleSecretSwitchPostfix(int id, Vector2 position, ref SimpleSecretRoomTrigger __result)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted || __result != null)
            return;
        bool wakeOnHost = MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, __result != null);
        if (!wakeOnHost && !plugin.IsClient)
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return;
        // An exact kind-6 id match wins at once and ends the search. Otherwise the closest trigger
        // within a squared distance of 4, that is 2 units, is used, with later ties replacing
        // earlier ones. A trigger at offset (1.5, 1.5) has squared distance 4.5 and is rejected.
        SimpleSecretRoomTrigger best = null;
        float bestSqr = 4f;
        foreach (SimpleSecretRoomTrigger trigger in HiddenFloorCandidates<SimpleSecretRoomTrigger>())
        {
            if (trigger == null || !trigger.gameObject.scene.IsValid()) continue;
            if (EnvironmentId(6, trigger) == id)
            {
                best = trigger;
                break;
            }
            float sqr = ((Vector2)trigger.transform.position - position).sqrMagnitude;
            if (sqr <= bestSqr)
            {
                bestSqr = sqr;
                best = trigger;
            }
        }
        if (best != null)
        {
            if (wakeOnHost)
                plugin.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(best, game.Dungeon), best.transform);
            __result = best;
        }
    }

    /// <summary>
    /// Picks the same way as the secret-switch lookup: an id match first, otherwise the nearest
    /// jail within 2 units. It acts only on a host that the rule allows, and the chosen jail's room
    /// is woken before it is returned.
    /// </summary>
    static void FindSleepingBabyDragunJailPostfix(int id, Vector2 position, ref BabyDragunJailController __result)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, __result != null))
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return;
        BabyDragunJailController best = null;
        float bestSqr = 4f;
        foreach (BabyDragunJailController jail in HiddenFloorCandidates<BabyDragunJailController>())
        {
            if (jail == null || !jail.gameObject.scene.IsValid()) continue;
            if (EnvironmentId(6, jail) == id)
            {
                best = jail;
                break;
            }
            float sqr = ((Vector2)jail.transform.position - position).sqrMagnitude;
            if (sqr <= bestSqr)
            {
                bestSqr = sqr;
                best = jail;
            }
        }
        if (best != null)
        {
            plugin.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(best, game.Dungeon), best.transform);
            __result = best;
        }
    }

    /// <summary>
    /// Inspects a boss-flag packet on a started client. The flag is a 32-bit value at offset 16,
    /// the origin binding at 12 and the progress id at 8. Packets shorter than 20 bytes, or with a
    /// nonzero byte 5, pass through unchanged. __state is true only when the packet is for this
    /// client and its progress id has not yet been applied, and that tells the postfix to grant
    /// credit.
    /// </summary>
    static bool ForgeClearBossFlagPrefix(EtgMultiplayerPlugin __instance, byte[] packet, ref bool __state)
    {
        __state = false;
        if (__instance == null || !__instance.IsClient || !__instance.sessionStarted || packet == null || packet.Length < 20)
            return true;
        if (packet[5] != 0)
            return true;
        int flag = BitConverter.ToInt32(packet, 16);
        if (MasteryHiddenFloorRules.IsSecretBulletManFlag(flag))
        {
            // Secret-bullet-man packets are consumed here, and the false return skips the normal
            // handling. Only the client whose binding matches applies the flag sequence, once per
            // progress id, and replies.
            __instance.RefreshBossFlagProgressRun();
            if (BitConverter.ToUInt32(packet, 12) == __instance.localOriginBinding)
            {
                uint progressId = BitConverter.ToUInt32(packet, 8);
                if (!__instance.appliedBossFlagProgress.Contains(progressId) && GameStatsManager.HasInstance)
                {
                    GameStatsManager.Instance.SetNextFlag(new GungeonFlags[] { SecretBulletManNextFlag1, SecretBulletManNextFlag2, SecretBulletManNextFlag3, SecretBulletManNextFlag4, SecretBulletManNextFlag5 });
                    __instance.appliedBossFlagProgress.Add(progressId);
                }
                // The reply echoes the first 12 bytes with byte 4 set to 234. It is sent even when
                // the progress id was already applied, so a repeated packet still gets a reply.
                byte[] ack = new byte[12];
                Array.Copy(packet, 0, ack, 0, 12);
                ack[4] = 234;
                __instance.SendWorldPacket(ack, __instance.manualPeer);
            }
            return false;
        }
        if (BitConverter.ToUInt32(packet, 12) != __instance.localOriginBinding)
            return true;
        uint progress = BitConverter.ToUInt32(packet, 8);
        __state = !__instance.appliedBossFlagProgress.Contains(progress);
        return true;
    }

    /// <summary>
    /// Runs only when the prefix marked an unapplied progress id for a forge-clear flag. Each award
    /// check gets alreadyCredited from localForgeClearCreditedFloors for myFloor. If any award is
    /// granted, the floor is added to that set, so later packets for the same floor pass
    /// alreadyCredited as true.
    /// </summary>
    static void ForgeClearBossFlagPostfix(EtgMultiplayerPlugin __instance, byte[] packet, bool __state)
    {
        if (!__state || __instance == null || !__instance.IsClient || !__instance.sessionStarted || packet == null || packet.Length < 20)
            return;
        GungeonFlags flag = (GungeonFlags)BitConverter.ToInt32(packet, 16);
        bool forgeClear = flag == ForgeClearBossFlagA || flag == ForgeClearBossFlagB;
        if (!forgeClear)
            return;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.PrimaryPlayer == null || !GameStatsManager.HasInstance)
            return;
        bool alreadyCredited = __instance.localForgeClearCreditedFloors.Contains(__instance.myFloor);
        bool credited = false;
        if (MasteryHiddenFloorRules.ShouldAwardClientStartingGunFlag(true, true, forgeClear, game.PrimaryPlayer.HasFiredNonStartingGun, alreadyCredited))
        {
            GameStatsManager.Instance.SetFlag(StartingGunClearFlag, true);
            credited = true;
        }
        if (MasteryHiddenFloorRules.ShouldAwardClientEnchantedGunAchievement(true, true, forgeClear, game.PrimaryPlayer.CharacterUsesRandomGuns, alreadyCredited))
        {
            if (game.platformInterface != null)
                game.platformInterface.AchievementUnlock(EnchantedGunAchievement, 0);
            credited = true;
        }
        if (MasteryHiddenFloorRules.ShouldAwardClientChallengeModeAchievement(true, true, forgeClear, ChallengeManager.CHALLENGE_MODE_ACTIVE, alreadyCredited))
        {
            if (game.platformInterface != null)
                game.platformInterface.AchievementUnlock(ChallengeModeAchievement, 0);
            credited = true;
        }
        // Every passive CompanionItem with a live companion counts toward hasCompanion. The turtle
        // id is found by looking up the CompanionController on that companion.
        bool hasCompanion = false;
        bool hasTurtle = false;
        if (game.PrimaryPlayer.passiveItems != null)
        {
            for (int i = 0; i < game.PrimaryPlayer.passiveItems.Count; i++)
            {
                CompanionItem companionItem = game.PrimaryPlayer.passiveItems[i] as CompanionItem;
                if (companionItem == null || !companionItem.ExtantCompanion) continue;
                hasCompanion = true;
                CompanionController companion = companionItem.ExtantCompanion.GetComponent<CompanionController>();
                if (companion != null && companion.companionID == TurtleCompanionId)
                    hasTurtle = true;
            }
        }
        if (MasteryHiddenFloorRules.ShouldAwardClientCompanionSunlightSpearFlag(true, true, forgeClear, hasCompanion, alreadyCredited))
        {
            GameStatsManager.Instance.SetFlag(CompanionSunlightSpearFlag, true);
            credited = true;
        }
        if (MasteryHiddenFloorRules.ShouldAwardClientDragunWithTurtleFlag(true, true, forgeClear, hasTurtle, alreadyCredited))
        {
            GameStatsManager.Instance.SetFlag(DragunWithTurtleFlag, true);
            credited = true;
        }
        if (credited)
            __instance.localForgeClearCreditedFloors.Add(__instance.myFloor);
    }

    /// <summary>
    /// Returns how many entries of SecretBulletManFlags are currently set, or 0 when no
    /// GameStatsManager exists.
    /// </summary>
    static int CountSecretBulletManFlags()
    {
        if (!GameStatsManager.HasInstance)
            return 0;
        int count = 0;
        for (int i = 0; i < SecretBulletManFlags.Length; i++)
        {
            if (GameStatsManager.Instance.GetFlag(SecretBulletManFlags[i]))
                count++;
        }
        return count;
    }

    /// <summary>
    /// Records the flag count before the update runs. A value of -1 marks a run that is not a
    /// started host, so the postfix skips it.
    /// </summary>
    static void SecretBulletManUpdatePrefix(ref int __state)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.hosting || !plugin.sessionStarted || plugin.IsClient || !GameStatsManager.HasInstance)
        {
            __state = -1;
            return;
        }
        __state = CountSecretBulletManFlags();
    }

    /// <summary>
    /// Compares the count after the update with the count saved in __state. The rule picks a newly
    /// unlocked index, and that index is used one-based, so index 1 publishes
    /// SecretBulletManFlags[0] as shared boss progress.
    /// </summary>
    static void SecretBulletManUpdatePostfix(int __state)
    {
        if (__state < 0)
            return;
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !GameStatsManager.HasInstance)
            return;
        int count = CountSecretBulletManFlags();
        int index = MasteryHiddenFloorRules.SelectNewlyUnlockedSecretBulletManFlagIndex(__state, count);
        if (MasteryHiddenFloorRules.ShouldPublishSparedSecretBulletMan(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, index))
            PublishSharedBossProgress(SecretBulletManFlags[index - 1], default(Achievement?));
    }

    /// <summary>
    /// There are two modes. Without the fallback, candidates farther away than the square root of
    /// maxSqrDistance are skipped and only an exact id match is returned, so the result can be
    /// null. With it, an id match is returned at any distance, and otherwise the nearest candidate
    /// within the limit is woken and returned, with later ties winning.
    /// </summary>
    static T FindSleepingEnvTarget<T>(byte envKind, int id, Vector2 position, float maxSqrDistance, bool allowNearestFallback) where T : Component
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!plugin.IsClient && plugin.hosting, plugin.sessionStarted, false))
            return default(T);
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            return default(T);
        T nearest = default(T);
        float nearestSqr = maxSqrDistance;
        T[] candidates = HiddenFloorCandidates<T>();
        for (int i = 0; i < candidates.Length; i++)
        {
            T candidate = candidates[i];
            if (candidate == null || candidate.transform == null || !candidate.gameObject.scene.IsValid()) continue;
            float sqr = ((Vector2)candidate.transform.position - position).sqrMagnitude;
            if (!allowNearestFallback && sqr > maxSqrDistance) continue;
            if (EnvironmentId(envKind, candidate) == id)
            {
                plugin.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(candidate, game.Dungeon), candidate.transform);
                return candidate;
            }
            if (allowNearestFallback && sqr <= nearestSqr)
            {
                nearestSqr = sqr;
                nearest = candidate;
            }
        }
        if (nearest != null)
            plugin.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(nearest, game.Dungeon), nearest.transform);
        return nearest;
    }

    /// <summary>
    /// Fills an empty lookup result with a kind-6 id match no more than 8 units away (squared 64),
    /// and never falls back to the nearest object.
    /// </summary>
    static void FindSleepingHangingPostfix(int id, Vector2 position, ref HangingObjectController __result)
    {
        if (__result == null)
            __result = FindSleepingEnvTarget<HangingObjectController>(6, id, position, 64f, false);
    }

    /// <summary>
    /// Uses the same strict rule as hanging objects: a kind-6 id match within 8 units, or nothing.
    /// </summary>
    static void FindSleepingTrapPostfix(int id, Vector2 position, ref BasicTrapController __result)
    {
        if (__result == null)
            __result = FindSleepingEnvTarget<BasicTrapController>(6, id, position, 64f, false);
    }

    /// <summary>
    /// Allows the nearest-object fallback within 2 units (squared 4) when no crush door has the
    /// matching id.
    /// </summary>
    static void FindSleepingCrushDoorPostfix(int id, Vector2 position, ref ForgeCrushDoorController __result)
    {
        if (__result == null)
            __result = FindSleepingEnvTarget<ForgeCrushDoorController>(6, id, position, 4f, true);
    }

    /// <summary>
    /// Fills an empty result with an id match, or failing that the nearest mushroom within 2 units.
    /// </summary>
    static void FindSleepingAlarmMushroomPostfix(int id, Vector2 position, ref AlarmMushroom __result)
    {
        if (__result == null)
            __result = FindSleepingEnvTarget<AlarmMushroom>(6, id, position, 4f, true);
    }

    /// <summary>
    /// Fills an empty result with an id match, or failing that the nearest bridge maker within 2
    /// units.
    /// </summary>
    static void FindSleepingInvisibleBridgePostfix(int id, Vector2 position, ref InvisibleBridgeMaker __result)
    {
        if (__result == null)
            __result = FindSleepingEnvTarget<InvisibleBridgeMaker>(6, id, position, 4f, true);
    }
    }
}
