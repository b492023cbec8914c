/*
 * Harmony patch bodies and helpers that extend chest, door, wall-mimic, shop, pot-fairy,
 * demon-face, rat-theft and team-passive checks to remote co-op players. Local events such as a
 * rainbow-chest reveal or a key-bullet door unlock are turned into messages: a client sends a
 * request, and the host publishes directly. Prefixes on the plugin's own handlers take over
 * chest-state codes 248–250. On the host they are checked against the actor's distance and then
 * applied. On a client they are replayed while replayingTrap is set. Each decision is delegated to
 * MasteryHiddenFloorRules; this code gathers its inputs from remotePlayers, playerVitals and floor
 * counters and applies the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System.Reflection;
using System.Collections;

// Mod: Enter the Gungeon — Co-op Multiplayer.

namespace EtgMultiplayer {

public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
    /// <summary>
    /// Reports a rainbow-chest reveal. __state and the current revealed flag both go to the rule,
    /// together with the replay flags, so a reveal caused by a received code can be told apart from
    /// a local one.
    /// </summary>
    static void ChestRevealRainbowSyncPostfix(Chest __instance, bool __state) {
        // Reads the revealed flag by reflection. It is false when the chest is null or the field
        // could not be resolved.
        bool revealed = __instance != null
            && MasteryChestSecretRainbowRevealedField != null
            && (bool)MasteryChestSecretRainbowRevealedField.GetValue(__instance);
        EtgMultiplayerPlugin i = Instance;
        if (i != null && MasteryHiddenFloorRules.ShouldSyncChestStateTrap(
                i.sessionStarted, i.replayingTrap, i.replayingEnvironment, __state, revealed)) {
            // Both roles use code 248. A client asks the host with a request, while the host
            // publishes the new state itself.
            if (i.IsClient) i.SendEnvironmentTrapRequest(__instance, 248);
            else i.PublishChestStateTrap(__instance, 248);
        }
    }

    /// <summary>
    /// Host-side takeover of incoming chest-state codes. Returning true lets the original handler
    /// run. That happens when the instance is null or when classification gives action 0, meaning
    /// the code is not one of 250, 249 or 248, or this peer is not hosting a started session.
    /// </summary>
    static bool ApplyChestStateTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn,
        PeerHandle source, Vector2 position, byte direction) {
        int action = __instance != null
            ? MasteryHiddenFloorRules.ClassifyChestStateTrapAction(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                direction, 250, 249, 248)
            : 0;
        if (action == 0) return true;
        Chest c = FindChestByTrapIdOrPosition(id, position);
        // An unknown chest still gets a terminal-state reply rather than an ack, and the original
        // handler is skipped.
        if (c == null) {
            __instance.ReplyEnvironmentTerminalState(id, txn, source);
            return false;
        }
        // The distance limit is compared squared. Actions 1 and 3 allow 40 units (1600) and action
        // 2 allows 8 (64). For example, an actor 10 units away (100) is accepted for actions 1 and
        // 3 but rejected for action 2.
        float maxDistance = action == 1 ||
                action == 3
            ? 40f
            : 8f;
        Peer actor;
        // Rejects with ack status 3 when the actor's slot is down, has no Peer entry or position,
        // or is too far from the chest.
        if (__instance.IsCoopDown(slot)
            || !__instance.remotePlayers.TryGetValue(slot, out actor) || !actor.hasPos
            || ((Vector2)actor.netPos - (Vector2)c.transform.position).sqrMagnitude > maxDistance * maxDistance) {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
            return false;
        }
        GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
        if (gm != null && gm.Dungeon != null && gm.Dungeon.data != null) {
            // The hidden-floor room containing the chest is woken before the chest changes,
            // whichever action is taken.
            __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(c, gm.Dungeon), c.transform);
        }
        // Only a chest still in place, closed and unbroken is changed. Unlock and lock-break both
        // need a lock that is not already broken, and reveal needs the secret-rainbow identifier.
        if (!c.pickedUp && !c.IsOpen && !c.IsBroken) {
            if (action == 1
                && c.IsLocked && !c.IsLockBroken) {
                c.ForceUnlock();
            } else if (action == 2
                       && c.IsLocked && !c.IsLockBroken) {
                c.BreakLock();
            } else if (action == 3
                       && c.ChestIdentifier == Chest.SpecialChestIdentifier.SECRET_RAINBOW) {
                c.RevealSecretRainbow();
            }
        }
        // Ack status 1 is sent even when the preconditions left the chest untouched, so a repeated
        // request is still acknowledged as done.
        __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
        return false;
    }

    /// <summary>
    /// Client-side replay of a chest-state code from a host packet. The packet must be at least 40
    /// bytes with byte 25 equal to 6. Byte 26 holds the code, offset 8 the chest id, and offsets 16
    /// and 20 the position. Any other packet falls through to the original method.
    /// </summary>
    static bool TryReplayChestStateTrapPrefix(EtgMultiplayerPlugin __instance, byte[] packet, ref bool __result) {
        if (__instance == null || packet == null || packet.Length < 40
            || packet[25] != 6) return true;
        int action = MasteryHiddenFloorRules.ClassifyChestStateTrapAction(
            __instance.IsClient, __instance.sessionStarted, packet[26],
            250, 249, 248);
        if (action == 0) return true;
        int id = BitConverter.ToInt32(packet, 8);
        Vector2 position = new Vector2(BitConverter.ToSingle(packet, 16),
            BitConverter.ToSingle(packet, 20));
        Chest c = FindChestByTrapIdOrPosition(id, position);
        // A chest that cannot be found reports false and skips the original.
        if (c == null) { __result = false; return false; }
        // The previous replayingTrap value is restored in finally, so an enclosing replay keeps
        // its flag even if a chest call throws.
        bool wasReplaying = __instance.replayingTrap;
        __instance.replayingTrap = true;
        try {
            if (action == 1) {
                // Unlike the host path, the replayed unlock also applies to broken-lock or sealed
                // chests. It clears both flags first so ForceUnlock leaves the copy unlocked.
                if (c.IsLocked || c.IsLockBroken || c.IsSealed) {
                    if (c.IsLockBroken) c.IsLockBroken = false;
                    if (c.IsSealed) c.IsSealed = false;
                    c.ForceUnlock();
                }
            } else if (action == 2 && !c.IsLockBroken) {
                c.BreakLock();
            } else if (action == 3
                       && c.ChestIdentifier == Chest.SpecialChestIdentifier.SECRET_RAINBOW) {
                c.RevealSecretRainbow();
            }
        } finally {
            __instance.replayingTrap = wasReplaying;
        }
        __result = true;
        return false;
    }

    /// <summary>
    /// On the host in a started session, answers 2 and skips the original when the rule rejects
    /// opening a chest whose lock is broken. The chest is looked up first by id, then by id and
    /// position through the carry source.
    /// </summary>
    static bool RejectLockBrokenChestOpenPrefix(EtgMultiplayerPlugin __instance, int id, Vector2 position,
            ref byte __result) {
        if (__instance == null) return true;
        Chest source = FindTruthChest(id) ?? __instance.FindChestCarrySource(id, position);
        if (MasteryHiddenFloorRules.ShouldRejectRemoteLockBrokenChestOpen(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                source != null && source.IsLockBroken)) {
            __result = 2;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Records whether the door could still be unlocked before the collision (locked, lock not
    /// busted, not sealed) for the postfix to compare against.
    /// </summary>
    static void DoorKeyBulletCollisionPrefix(DungeonDoorController __instance, out bool __state) {
        __state = __instance != null && __instance.isLocked && !__instance.lockIsBusted && !__instance.IsSealed;
    }

    /// <summary>
    /// A door counts as key-unlocked when it was lockable before the collision and is unlocked now.
    /// Either a KeyBullet or a KeyProjModifier on the other rigidbody qualifies. The sync itself
    /// reuses DoorLockUnlockedPostfix.
    /// </summary>
    static void DoorKeyBulletCollisionPostfix(DungeonDoorController __instance, CollisionData __0, bool __state) {
        EtgMultiplayerPlugin i = Instance;
        bool keyProjectile = __0 != null && __0.OtherRigidbody != null
            && __0.OtherRigidbody.GetComponent<KeyBullet>() != null;
        bool customKeyProjectile = __0 != null && __0.OtherRigidbody != null
            && __0.OtherRigidbody.GetComponent<KeyProjModifier>() != null;
        if (i != null
            && MasteryHiddenFloorRules.ShouldSyncKeyBulletDoorUnlock(
                i.sessionStarted, i.applyingDoorState, __state, __instance != null && !__instance.isLocked,
                keyProjectile, customKeyProjectile)) {
            DoorLockUnlockedPostfix(__instance);
        }
    }

    /// <summary>
    /// Maps NORTH, EAST, SOUTH, WEST to 0–3. Any other direction gives -1, which is passed on
    /// unchanged to the wake-bounds rule.
    /// </summary>
    static int WallMimicDirectionToCardinal(DungeonData.Direction dir) {
        switch (dir) {
            case DungeonData.Direction.NORTH: return 0;
            case DungeonData.Direction.EAST:  return 1;
            case DungeonData.Direction.SOUTH: return 2;
            case DungeonData.Direction.WEST:  return 3;
            default: return -1;
        }
    }

    /// <summary>
    /// Host-only check that wakes a hidden wall mimic when a remote player enters its wake bounds.
    /// It stops early if any reflected member is missing, the mimic is no longer hidden, or a
    /// MimicRingItem flag is set.
    /// </summary>
    static void WallMimicUpdatePostfix(WallMimicController __instance) {
        EtgMultiplayerPlugin p = Instance;
        if (__instance == null || p == null || p.IsClient || !p.hosting || !p.sessionStarted) return;
        if (WallMimicHiddenField == null || WallMimicFacingField == null || WallMimicBecomeMimicMethod == null) return;

        bool isHidden = (bool)WallMimicHiddenField.GetValue(__instance);
        if (!isHidden) return;
        if (PassiveItem.IsFlagSetAtAll(typeof(MimicRingItem))) return;
        // Collider index 2 is used both for the bounds and for the goop centre, so fewer than
        // three colliders skips the check.
        if (__instance.specRigidbody == null || __instance.specRigidbody.PixelColliders == null
            || __instance.specRigidbody.PixelColliders.Count <= 2) return;

        DungeonData.Direction facing = (DungeonData.Direction)WallMimicFacingField.GetValue(__instance);
        int cardinalDir = WallMimicDirectionToCardinal(facing);
        Vector2 colBLWorld = __instance.specRigidbody.PixelColliders[2].UnitBottomLeft;
        float minX, maxX, minY, maxY;
        if (!MasteryHiddenFloorRules.TryGetWallMimicWakeBounds(
                colBLWorld.x, colBLWorld.y, cardinalDir, out minX, out maxX, out minY, out maxY))
            return;

        // Only remote slots 1–3 are checked; slot 0 is the host.
        for (int slot = 1; slot <= 3; slot++) {
            Peer peer;
            if (!p.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos) continue;
            // A peer counts only while connected, not down or dead, and on the host's current
            // floor.
            bool remoteSlotActive = p.CoopSlotConnected(slot) && !p.IsSlotDownOrDeadForMastery(slot)
                && peer.floor == p.hostFloorCounter;
            if (!MasteryHiddenFloorRules.ShouldWakeWallMimicForRemotePeer(
                    true, true, true, false, remoteSlotActive, peer.netPos.x, peer.netPos.y,
                    minX, maxX, minY, maxY))
                continue;

            // When the mimic has a GoopDoer, a timed goop arc is laid toward its facing direction
            // before it transforms. The centre is moved one unit up when facing north.
            GoopDoer goopDoer = WallMimicGoopDoerField != null
                ? WallMimicGoopDoerField.GetValue(__instance) as GoopDoer
                : null;
            if (goopDoer != null) {
                Vector2 colCenter = __instance.specRigidbody.PixelColliders[2].UnitCenter;
                if (facing == DungeonData.Direction.NORTH) colCenter += Vector2.up;
                DeadlyDeadlyGoopManager mgr = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(goopDoer.goopDefinition);
                if (mgr != null) {
                    mgr.TimedAddGoopArc(colCenter, 3f, GenAuthorityWaitSeconds,
                        DungeonData.GetIntVector2FromDirection(facing).ToVector2(), 0.2f, null);
                }
            }
            // Starts the private transform coroutine by reflection and returns, so at most one
            // transformation starts per update however many peers are in range.
            __instance.StartCoroutine((IEnumerator)WallMimicBecomeMimicMethod.Invoke(__instance, null));
            return;
        }
    }

    /// <summary>
    /// Linear membership test against SharedTeamPassiveFlagTypes.
    /// </summary>
    static bool IsSupportedSharedTeamPassiveType(Type flagType) {
        for (int i = 0; i < SharedTeamPassiveFlagTypes.Length; i++)
            if (flagType == SharedTeamPassiveFlagTypes[i]) return true;
        return false;
    }

    /// <summary>
    /// Lazily maps each shared passive type to the pickup IDs of database objects that are
    /// instances of it, subclasses included. It does nothing until the database has objects, and
    /// once built it is never rebuilt. Null objects and IDs of 0 or below are skipped, and an
    /// object matching several types is listed under each.
    /// </summary>
    static void EnsureSharedTeamPassiveFlagIds() {
        if (sharedTeamPassiveFlagIdsBuilt) return;
        PickupObjectDatabase db = PickupObjectDatabase.Instance;
        if (db == null || db.Objects == null || db.Objects.Count == 0) return;
        List<int>[] ids = new List<int>[SharedTeamPassiveFlagTypes.Length];
        for (int i = 0; i < ids.Length; i++) ids[i] = new List<int>();
        for (int i = 0; i < db.Objects.Count; i++) {
            PickupObject candidate = db.Objects[i];
            if (candidate == null || candidate.PickupObjectId <= 0) continue;
            for (int j = 0; j < SharedTeamPassiveFlagTypes.Length; j++) {
                if (SharedTeamPassiveFlagTypes[j].IsInstanceOfType(candidate))
                    ids[j].Add(candidate.PickupObjectId);
            }
        }
        // Every supported type gets an entry, possibly an empty array, so lookups after the build
        // find an entry for each of them.
        SharedTeamPassiveFlagIds.Clear();
        for (int i = 0; i < SharedTeamPassiveFlagTypes.Length; i++)
            SharedTeamPassiveFlagIds[SharedTeamPassiveFlagTypes[i]] = ids[i].ToArray();
        sharedTeamPassiveFlagIdsBuilt = true;
    }

    /// <summary>
    /// True when any other co-op slot's equipText contains an ID of the given type. The local slot
    /// is 0 on the host and mySlot on a client. For example, a client in slot 2 checks slots 0, 1
    /// and 3.
    /// </summary>
    bool RemoteTeamHoldsSharedPassiveType(Type flagType) {
        if (flagType == null) return false;
        EnsureSharedTeamPassiveFlagIds();
        int[] flagIds;
        // Types with no known IDs, including every type while the map is unbuilt, report false.
        if (!SharedTeamPassiveFlagIds.TryGetValue(flagType, out flagIds)
            || flagIds == null || flagIds.Length == 0) return false;
        int localSlot = IsClient ? mySlot : 0;
        for (int slot = 0; slot <= 3; slot++) {
            if (slot == localSlot) continue;
            // A client always checks the host's slot 0, but skips other peers that are missing or
            // whose lastRx is 8 or more. The host instead skips slots that are not connected.
            if (IsClient) {
                Peer peer;
                if (slot != 0 && (!remotePlayers.TryGetValue(slot, out peer) || peer == null
                        || peer.lastRx >= 8f)) continue;
            } else if (!CoopSlotConnected(slot)) {
                continue;
            }
            PlayerVitals vitals;
            if (!playerVitals.TryGetValue(slot, out vitals) || vitals == null
                || string.IsNullOrEmpty(vitals.equipText)) continue;
            for (int i = 0; i < flagIds.Length; i++) {
                if (MasteryHiddenFloorRules.EquipTextContainsPickupId(vitals.equipText, flagIds[i]))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Can only turn a false answer into true and never clears a true one. Types must be both in
    /// the supported list and accepted by name.
    /// </summary>
    static void SharedTeamPassiveFlagPostfix(Type __0, ref bool __result) {
        if (__result || __0 == null || !IsSupportedSharedTeamPassiveType(__0)) return;
        if (!MasteryHiddenFloorRules.IsSharedTeamPassiveFlagTypeName(__0.Name)) return;
        EtgMultiplayerPlugin p = Instance;
        if (p == null || !p.sessionStarted) return;
        // A client only checks Dungeon.IsGenerating, while the host also treats an open generation
        // assembly as generating.
        bool generating = Dungeon.IsGenerating || (!p.IsClient && p.generationAssemblyOpen);
        if (generating) return; // Generation initializers need the vanilla true local answer.
        bool remoteHolder = p.RemoteTeamHoldsSharedPassiveType(__0);
        if (MasteryHiddenFloorRules.ShouldOverrideTeamPassiveFlag(
                p.sessionStarted, generating, __result, true, remoteHolder))
            __result = true;
    }

    /// <summary>
    /// Host-only, per-floor tracking of whether a remote player holds the mimic ring or mimic tooth
    /// necklace. The held flags reset when the floor counter changes. When the rule says a change
    /// calls for it, every closed, intact chest is re-rolled with MaybeBecomeMimic.
    /// </summary>
    void ReconcileRemoteMimicPassivesOnHost() {
        if (IsClient || !hosting || !sessionStarted) return;
        bool generating = Dungeon.IsGenerating || generationAssemblyOpen;
        if (generating) return;
        if (remoteMimicPassiveTrackedFloor != hostFloorCounter) {
            remoteMimicPassiveTrackedFloor = hostFloorCounter;
            remoteMimicRingHeldOnFloor = false;
            remoteMimicToothHeldOnFloor = false;
        }
        bool ringHeldNow = RemoteTeamHoldsSharedPassiveType(typeof(MimicRingItem));
        bool toothHeldNow = RemoteTeamHoldsSharedPassiveType(typeof(MimicToothNecklaceItem));
        bool revalidateRing = MasteryHiddenFloorRules.ShouldReevaluateChestsForRemoteMimicPassive(
            true, sessionStarted, generating, remoteMimicRingHeldOnFloor, ringHeldNow);
        bool revalidateTooth = MasteryHiddenFloorRules.ShouldReevaluateChestsForRemoteMimicPassive(
            true, sessionStarted, generating, remoteMimicToothHeldOnFloor, toothHeldNow);
        // The current answers are stored before the early return, so the next call compares
        // against this one.
        remoteMimicRingHeldOnFloor = ringHeldNow;
        remoteMimicToothHeldOnFloor = toothHeldNow;
        if (!revalidateRing && !revalidateTooth) return;
        if (StaticReferenceManager.AllChests == null) return;
        for (int ci = 0; ci < StaticReferenceManager.AllChests.Count; ci++) {
            Chest ch = StaticReferenceManager.AllChests[ci];
            if (ch == null || ch.IsOpen || ch.IsBroken) continue;
            bool wasLocked = ch.IsLocked && !ch.IsLockBroken;
            ch.MaybeBecomeMimic();
            // A chest that was locked with an intact lock and is now unlocked is published with
            // code 250, the same code sent for other unlocks in this file.
            if (wasLocked && !ch.IsLocked && !ch.IsLockBroken)
                PublishChestStateTrap(ch, 250);
        }
    }

    /// <summary>
    /// Host: a slot is down when disconnected or down or dead. Client: a non-host slot with no
    /// fresh peer (lastRx 8 or more) is down, and so is any slot whose co-op life phase is down or
    /// whose vitals have flag bit 1 set.
    /// </summary>
    bool IsRemoteSlotDownForRatTheft(int slot) {
        if (!IsClient) {
            return !CoopSlotConnected(slot) || IsSlotDownOrDeadForMastery(slot);
        }
        if (slot != 0) {
            Peer peer;
            if (!remotePlayers.TryGetValue(slot, out peer) || peer == null
                || peer.lastRx >= 8f) return true;
        }
        var life = GetCoopLife(slot);
        if (LifeIsDown(life.phase)) return true;
        PlayerVitals vitals;
        if (playerVitals.TryGetValue(slot, out vitals) && vitals != null
            && (vitals.flags & 1) != 0) return true;
        return false;
    }

    /// <summary>
    /// Can only cancel a theft already decided as true. Each remote peer that is active on the same
    /// floor is tested, and the first one the rule accepts sets the result to false.
    /// </summary>
    static void PickupShouldBeTakenByRatPostfix(PickupObject __instance, Vector2 __0, ref bool __result) {
        if (!__result || __instance == null) return;
        EtgMultiplayerPlugin p = Instance;
        if (p == null || !p.sessionStarted) return;
        GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
        if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return;

        // The drop room comes from the pickup's transform, but distance is measured from the
        // position argument. An out-of-bounds drop gives a null room, so sameRoom and
        // connectedRoom are both false.
        IntVector2 drop = __instance.transform.position.IntXY();
        RoomHandler dropRoom = gm.Dungeon.data.CheckInBoundsAndValid(drop.x, drop.y)
            ? gm.Dungeon.data.GetAbsoluteRoomFromPosition(drop) : null;
        // Theft attempts are read by reflection and default to 0 if the field is missing.
        int attempts = PickupRatTheftAttemptsField != null
            ? (int)PickupRatTheftAttemptsField.GetValue(__instance) : 0;
        bool television = __instance is RobotUnlockTelevisionItem;
        int floor = p.IsClient ? p.myFloor : p.hostFloorCounter;

        foreach (KeyValuePair<int, Peer> kv in p.remotePlayers) {
            int slot = kv.Key;
            Peer peer = kv.Value;
            bool remoteSlotActive = peer != null && peer.hasPos && peer.floor == floor
                && !p.IsRemoteSlotDownForRatTheft(slot);
            if (!remoteSlotActive) continue;
            float distanceSq = ((Vector2)peer.netPos - __0).sqrMagnitude;
            RoomHandler remoteRoom = RemoteRoomAt(peer, gm.Dungeon);
            bool sameRoom = dropRoom != null && remoteRoom == dropRoom;
            bool connectedRoom = dropRoom != null && remoteRoom != null
                && remoteRoom.connectedRooms != null
                && remoteRoom.connectedRooms.Contains(dropRoom);
            if (MasteryHiddenFloorRules.ShouldBlockRatTheftForRemotePeer(
                    p.sessionStarted, __result, true, distanceSq, sameRoom, connectedRoom,
                    attempts, television)) {
                __result = false;
                return;
            }
        }
    }

    /// <summary>
    /// Host-only takeover of the shopkeeper update for states 2 and 6. It applies only when the
    /// host is not alive in the shop room but a remote player is there. It then runs a reduced
    /// update and skips the original: the hit and stealable timers keep advancing, and state 2
    /// moves to state 4 after 10 seconds.
    /// </summary>
    static bool KeepBelloActiveForRemotePlayerPrefix(BaseShopController __instance) {
        EtgMultiplayerPlugin p = Instance;
        if (__instance == null || p == null || p.IsClient || !p.hosting || !p.sessionStarted) return true;
        if (belloStateField == null || belloRoomField == null || belloStateSetter == null) return true;

        // The enum state field is read as an int via Convert.
        int state = Convert.ToInt32(belloStateField.GetValue(__instance));
        if (state != 2 && state != 6) return true;
        RoomHandler belloRoom = belloRoomField.GetValue(__instance) as RoomHandler;
        if (belloRoom == null) return true;
        GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
        if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return true;

        PlayerController host = gm.PrimaryPlayer;
        bool hostInRoom = host != null && host.healthHaver != null
            && host.healthHaver.IsAlive && host.CurrentRoom == belloRoom;
        if (hostInRoom) return true;
        bool remoteInRoom = false;
        for (int slot = 1; slot <= 3; slot++) {
            Peer peer;
            if (!p.CoopSlotConnected(slot) || p.IsSlotDownOrDeadForMastery(slot)
                || !p.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos
                || peer.floor != p.hostFloorCounter)
                continue;
            if (RemoteRoomAt(peer, gm.Dungeon) == belloRoom) {
                remoteInRoom = true;
                break;
            }
        }
        if (!MasteryHiddenFloorRules.ShouldKeepHostileOrRefusingBelloInRoom(
                true, p.sessionStarted, state, hostInRoom, remoteInRoom)) return true;

        float timeStep = BraveTime.DeltaTime;
        if (BelloTimeSinceLastHitField != null) {
            float timeSinceHit = (float)BelloTimeSinceLastHitField.GetValue(__instance);
            BelloTimeSinceLastHitField.SetValue(__instance, timeSinceHit + timeStep);
        }
        if (state == 2 && BelloPreTeleportTimerField != null) {
            float preTeleport = (float)BelloPreTeleportTimerField.GetValue(__instance) + timeStep;
            BelloPreTeleportTimerField.SetValue(__instance, preTeleport);
            if (preTeleport > 10f) {
                // Enum.ToObject builds value 4 of the field's own enum type so the reflected
                // setter accepts it.
                belloStateSetter.Invoke(__instance, new object[] { Enum.ToObject(belloStateField.FieldType, 4) });
            }
        }
        OverridableBool stealable = BelloCapableOfBeingStolenField != null
            ? BelloCapableOfBeingStolenField.GetValue(__instance) as OverridableBool : null;
        // The host's interactable is refreshed only when UpdateTimers returns true.
        if (stealable != null && stealable.UpdateTimers(timeStep) && host != null)
            host.ForceRefreshInteractable = true;
        return false;
    }

    /// <summary>
    /// Host-only check that runs once the fairy has done its check and its rigidbody is enabled. It
    /// finds the room at the fairy's centre and looks for an active remote player on the host's
    /// floor in that room.
    /// </summary>
    static bool PotFairyPreventLonelySuicidePrefix(PotFairyEngageDoer __instance) {
        EtgMultiplayerPlugin p = Instance;
        if (__instance == null || p == null || p.IsClient || !p.hosting || !p.sessionStarted) return true;
        bool hasDoneCheck = PotFairyHasDoneCheckField != null
            && (bool)PotFairyHasDoneCheckField.GetValue(__instance);
        bool rigidbodyActive = __instance.specRigidbody != null && __instance.specRigidbody.enabled;
        if (!hasDoneCheck || !rigidbodyActive) return true;
        GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
        if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return true;
        IntVector2 iv = __instance.specRigidbody.UnitCenter.ToIntVector2();
        if (!gm.Dungeon.data.CheckInBoundsAndValid(iv.x, iv.y)) return true;
        RoomHandler fairyRoom = gm.Dungeon.GetRoomFromPosition(iv);
        if (fairyRoom == null) return true;

        bool remoteInRoom = false;
        for (int rs = 1; rs <= 3; rs++) {
            Peer rp;
            if (!p.CoopSlotConnected(rs) || p.IsSlotDownOrDeadForMastery(rs)
                || !p.remotePlayers.TryGetValue(rs, out rp) || rp == null || !rp.hasPos
                || rp.floor != p.hostFloorCounter)
                continue;
            if (RemoteRoomAt(rp, gm.Dungeon) == fairyRoom) { remoteInRoom = true; break; }
        }
        // Negated because a prefix returning false skips the original, so a true from the rule
        // prevents it.
        return !MasteryHiddenFloorRules.ShouldPreventPotFairyLonelySuicide(
            true, p.sessionStarted, hasDoneCheck, rigidbodyActive, remoteInRoom);
    }

    /// <summary>
    /// Extra entry path for the primary player when vanilla would refuse. It uses the combined
    /// curse of the other connected players and whether any active remote player stands in the
    /// Black Market room.
    /// </summary>
    static bool DemonFaceCoopEntryPrefix(DemonFaceController __instance, SpeculativeRigidbody __0) {
        EtgMultiplayerPlugin p = Instance;
        if (__instance == null || __0 == null || p == null || !p.sessionStarted) return true;
        if (DemonFaceHandleEjectionMethod == null) return true;
        PlayerController pc = __0.GetComponent<PlayerController>();
        GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
        if (pc == null || gm == null || gm.PrimaryPlayer != pc
            || gm.Dungeon == null || gm.Dungeon.data == null) return true;

        // Vanilla accepts a host that can pay currency or meets the curse threshold.
        int localCurse = 0;
        // A failure reading curse leaves localCurse at 0.
        try { localCurse = PlayerStats.GetTotalCurse(); } catch (Exception) { }
        // && binds tighter than ||, so this reads as (has consumables and enough currency) or
        // enough curse.
        bool hostQualifies = pc.carriedConsumables != null
                && pc.carriedConsumables.Currency >= __instance.RequiredCurrency
            || localCurse >= __instance.RequiredCurse;
        if (hostQualifies) return true;

        // Add the curse of every other connected gungeoneer.
        float totalCurse = localCurse;
        int localSlot = p.IsClient ? p.mySlot : 0;
        for (int slot = 0; slot <= 3; slot++) {
            if (slot == localSlot) continue;
            if (p.IsClient) {
                Peer peer;
                if (slot != 0 && (!p.remotePlayers.TryGetValue(slot, out peer) || peer == null
                        || peer.lastRx >= 8f))
                    continue;
            } else if (!p.CoopSlotConnected(slot)) {
                continue;
            }
            PlayerVitals vitals;
            if (p.playerVitals.TryGetValue(slot, out vitals) && vitals != null) totalCurse += vitals.curse;
        }

        // Remote peers count only on the local floor and when not down, using the same down test
        // as rat theft.
        bool remoteBlackMarketPresent = false;
        int occupancyFloor = p.IsClient ? p.myFloor : p.hostFloorCounter;
        foreach (KeyValuePair<int, Peer> pair in p.remotePlayers) {
            int rs = pair.Key;
            Peer rp = pair.Value;
            if (rp == null || !rp.hasPos || rp.floor != occupancyFloor
                || p.IsRemoteSlotDownForRatTheft(rs))
                continue;
            RoomHandler remoteRoom = RemoteRoomAt(rp, gm.Dungeon);
            if (remoteRoom != null && remoteRoom.area != null
                && remoteRoom.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.SPECIAL
                && remoteRoom.area.PrototypeRoomName == "Black Market") {
                remoteBlackMarketPresent = true;
                break;
            }
        }
        if (!MasteryHiddenFloorRules.ShouldAllowCoopDemonFaceEntry(
                p.sessionStarted, hostQualifies, totalCurse, __instance.RequiredCurse,
                remoteBlackMarketPresent))
            return true;

        // Entry is forced by adding the player to the contained list if missing and starting the
        // ejection coroutine on the dungeon with (player, true).
        List<PlayerController> containedPlayers = DemonFaceContainedPlayersField != null
            ? DemonFaceContainedPlayersField.GetValue(__instance) as List<PlayerController>
            : null;
        if (containedPlayers != null && !containedPlayers.Contains(pc)) containedPlayers.Add(pc);
        gm.Dungeon.StartCoroutine((IEnumerator)DemonFaceHandleEjectionMethod.Invoke(
            __instance, new object[] { pc, true }));
        return false;
    }

    static void ClientMimicDeathChestBrokenPostfix(EtgMultiplayerPlugin __instance, EnemyState st) {
        if (__instance != null) __instance.HandleClientMimicDeathCleanup(st);
    }

    /// <summary>
    /// Client-only. OnChestBroken fires at most once per mimic actor per floor, with the ID set
    /// cleared on floor change. Every call for a mimic still marks it gone and removes it from
    /// AllEnemies, ignoring any exception from the removal.
    /// </summary>
    void HandleClientMimicDeathCleanup(EnemyState st) {
        if (!IsClient || !sessionStarted || st == null || st.actor == null) return;
        if (clientMimicChestBrokenFloor != myFloor) {
            clientMimicChestBrokenFloor = myFloor;
            clientMimicChestBrokenIds.Clear();
        }
        int actorId = st.actor.GetInstanceID();
        bool alreadyHandled = clientMimicChestBrokenIds.Contains(actorId);
        PlayerController owner = GameManager.HasInstance && GameManager.Instance != null
            ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldTriggerClientMimicOnChestBroken(
                IsClient, sessionStarted, st.actor.IsMimicEnemy, owner != null,
                owner != null && owner.OnChestBroken != null, alreadyHandled)) {
            clientMimicChestBrokenIds.Add(actorId);
            owner.OnChestBroken(owner, null);
        }
        if (st.actor.IsMimicEnemy) {
            st.actor.IsGone = true;
            try {
                if (StaticReferenceManager.AllEnemies != null) StaticReferenceManager.AllEnemies.Remove(st.actor);
            } catch (Exception) {
            }
        }
    }

    /// <summary>
    /// Fixed ring of recent sequence numbers. It returns true for one already present, and
    /// otherwise records it at the cursor and advances. For example, with cursor 0 the newest entry
    /// sits at index Length-1, and a new 9 is written at index 0 with the cursor moving to 1. After
    /// a clear every entry is 0, so a sequence of 0 reports as seen.
    /// </summary>
    bool ClientHitCallbackAckSeen(uint sequence) {
        // A first sequence after a different newest entry starts a new run and resets the ring.
        if (sequence == 1u) {
            uint newestAck = clientHitCallbackAckRing[
                (clientHitCallbackAckCursor + clientHitCallbackAckRing.Length - 1)
                % clientHitCallbackAckRing.Length];
            if (newestAck != 1u) {
                Array.Clear(clientHitCallbackAckRing, 0, clientHitCallbackAckRing.Length);
                clientHitCallbackAckCursor = 0;
            }
        }
        for (int i = 0; i < clientHitCallbackAckRing.Length; i++)
            if (clientHitCallbackAckRing[i] == sequence) return true;
        clientHitCallbackAckRing[clientHitCallbackAckCursor] = sequence;
        clientHitCallbackAckCursor = (clientHitCallbackAckCursor + 1) % clientHitCallbackAckRing.Length;
        return false;
    }
}

} // namespace EtgMultiplayer
