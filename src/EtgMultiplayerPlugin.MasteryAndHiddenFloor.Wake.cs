/*
 * Lets remote co-op players use hidden-floor objects and hidden-floor entrances.
 * WakeOccupiedHiddenFloorRooms activates the room and the parent chain of each cached hidden-floor
 * object whose room holds a living remote, and registers network bindings for some object kinds.
 * TickRemoteHiddenFloorEntries compares remote network positions against Abbey crest stairs,
 * secret-floor interactables, the sell cell pit and the hell drag zone. The first match starts a
 * fade and level load and raises masteryHiddenFloorTransitionTriggered so no second load begins.
 * Private game state is read and written through the cached reflection handles. The static methods
 * are Harmony prefixes and postfixes that share the rat solution hash, activate teleporters for
 * teammates, send client water beams on demon faces over the network, and wake sleeping targets on
 * the host.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Demon faces that already have a water binding, each keyed by face plus dungeon.
        /// EnsureDemonFaceWaterBinding adds entries without duplicates, and
        /// WakeDemonFaceBeforeWaterRequestPrefix searches them by Id. The list is static, so every
        /// plugin instance shares it and its entries persist from one dungeon to the next.
        /// </summary>
        private static readonly List<DemonFaceWaterBinding> demonFaceWaterBindings;

        /// <summary>
        /// Reflection handles for members of the crest door, secret-floor interactable, hell drag
        /// zone, sell cell, teleporter and minimap types. Every use in this file tests its handle
        /// for null first and falls back to a default: false, no FsmBool, a 3 by 3 cell, or leaving
        /// the patch. A member that cannot be found therefore disables that feature instead of
        /// throwing.
        /// </summary>
        private static readonly FieldInfo MasteryCrestOpenField;
        private static readonly FieldInfo MasteryCrestCryoField;
        private static readonly FieldInfo MasterySecretOpenedField;
        private static readonly FieldInfo MasterySecretLoadingField;
        private static readonly FieldInfo MasterySecretCryoField;
        private static readonly MethodInfo MasterySecretValidMethod;
        private static readonly FieldInfo MasteryHellHoleActiveField;
        private static readonly FieldInfo MasteryHellCryoField;
        private static readonly FieldInfo MasterySellExplodedField;
        private static readonly MethodInfo MasterySellWidthMethod;
        private static readonly MethodInfo MasterySellHeightMethod;
        private static readonly FieldInfo MasteryTeleporterRoomField;
        private static readonly FieldInfo MasteryTeleporterActivatedField;
        private static readonly MethodInfo MasteryTeleporterActivateMethod;
        private static readonly MethodInfo MasteryMinimapUpdateTeleporterIconMethod;

        /// <summary>
        /// Raised only around the client's UnsealRoom call in TeleporterTeammateActivatePostfix.
        /// Afterwards it is restored to whatever value it held before, so an outer caller that had
        /// already set it keeps its setting.
        /// </summary>
        private bool applyingNetworkRoom;

        /// <summary>
        /// Each cached object kind is handled the same way. Entries that are destroyed or not in a
        /// valid scene are skipped, the owning room is resolved, and the room and the object's
        /// parents are woken only when AnyLivingRemoteInRoom finds a living remote there. Crest
        /// doors, fireplaces, rat trapdoors and demon faces are also registered for network
        /// bindings on every call that finds a remote present. Those register calls therefore see
        /// repeats; EnsureDemonFaceWaterBinding handles this by checking for an existing entry.
        /// </summary>
        private void WakeOccupiedHiddenFloorRooms(Dungeon dungeon)
        {
            for (int i = 0; i < hiddenFloorCache.CrestDoors.Length; i++)
            {
                CrestDoorController door = hiddenFloorCache.CrestDoors[i];
                // Unity's overloaded == also treats destroyed objects as null. An invalid scene
                // means an object that is not placed in a loaded scene, such as a prefab asset.
                if (door == null || !door.gameObject.scene.IsValid())
                {
                    continue;
                }
                RoomHandler room = ResolveHiddenFloorRoom(door, dungeon);
                if (AnyLivingRemoteInRoom(room, dungeon))
                {
                    WakeHiddenFloorRoom(room, door.transform);
                    RegisterCrestDoor(door, dungeon);
                }
            }
            for (int i = 0; i < hiddenFloorCache.SecretInteractables.Length; i++)
            {
                SecretFloorInteractableController interactable = hiddenFloorCache.SecretInteractables[i];
                if (interactable == null || !interactable.gameObject.scene.IsValid())
                {
                    continue;
                }
                // Secret interactables and sell cells ask for their absolute parent room first and
                // use ResolveHiddenFloorRoom only when that returns null. Every other kind always
                // goes through the resolver.
                RoomHandler room = interactable.GetAbsoluteParentRoom() ?? ResolveHiddenFloorRoom(interactable, dungeon);
                if (AnyLivingRemoteInRoom(room, dungeon))
                {
                    WakeHiddenFloorRoom(room, interactable.transform);
                }
            }
            for (int i = 0; i < hiddenFloorCache.Fireplaces.Length; i++)
            {
                FireplaceController fireplace = hiddenFloorCache.Fireplaces[i];
                if (fireplace == null || !fireplace.gameObject.scene.IsValid())
                {
                    continue;
                }
                RoomHandler room = ResolveHiddenFloorRoom(fireplace, dungeon);
                if (AnyLivingRemoteInRoom(room, dungeon))
                {
                    WakeHiddenFloorRoom(room, fireplace.transform);
                    RegisterFireplaceBinding(fireplace, dungeon);
                }
            }
            for (int i = 0; i < hiddenFloorCache.RatTrapdoors.Length; i++)
            {
                ResourcefulRatMinesHiddenTrapdoor trapdoor = hiddenFloorCache.RatTrapdoors[i];
                if (trapdoor == null || !trapdoor.gameObject.scene.IsValid())
                {
                    continue;
                }
                RoomHandler room = ResolveHiddenFloorRoom(trapdoor, dungeon);
                if (AnyLivingRemoteInRoom(room, dungeon))
                {
                    WakeHiddenFloorRoom(room, trapdoor.transform);
                    BindRatTrapdoor(trapdoor);
                }
            }
            for (int i = 0; i < hiddenFloorCache.SellCells.Length; i++)
            {
                SellCellController sellCell = hiddenFloorCache.SellCells[i];
                if (sellCell == null || !sellCell.gameObject.scene.IsValid())
                {
                    continue;
                }
                RoomHandler room = sellCell.GetAbsoluteParentRoom() ?? ResolveHiddenFloorRoom(sellCell, dungeon);
                if (AnyLivingRemoteInRoom(room, dungeon))
                {
                    WakeHiddenFloorRoom(room, sellCell.transform);
                }
            }
            for (int i = 0; i < hiddenFloorCache.SimpleSecretSwitches.Length; i++)
            {
                SimpleSecretRoomTrigger secretSwitch = hiddenFloorCache.SimpleSecretSwitches[i];
                if (secretSwitch == null || !secretSwitch.gameObject.scene.IsValid())
                {
                    continue;
                }
                RoomHandler room = ResolveHiddenFloorRoom(secretSwitch, dungeon);
                if (AnyLivingRemoteInRoom(room, dungeon))
                {
                    WakeHiddenFloorRoom(room, secretSwitch.transform);
                }
            }
            for (int i = 0; i < hiddenFloorCache.BabyDragunJails.Length; i++)
            {
                BabyDragunJailController jail = hiddenFloorCache.BabyDragunJails[i];
                if (jail == null || !jail.gameObject.scene.IsValid())
                {
                    continue;
                }
                RoomHandler room = ResolveHiddenFloorRoom(jail, dungeon);
                if (AnyLivingRemoteInRoom(room, dungeon))
                {
                    WakeHiddenFloorRoom(room, jail.transform);
                }
            }
            for (int i = 0; i < hiddenFloorCache.DemonFaces.Length; i++)
            {
                DemonFaceController face = hiddenFloorCache.DemonFaces[i];
                if (face == null || !face.gameObject.scene.IsValid())
                {
                    continue;
                }
                RoomHandler room = ResolveHiddenFloorRoom(face, dungeon);
                if (AnyLivingRemoteInRoom(room, dungeon))
                {
                    WakeHiddenFloorRoom(room, face.transform);
                    // This binding is what WakeDemonFaceBeforeWaterRequestPrefix later counts as
                    // bound when a water event arrives for the face.
                    EnsureDemonFaceWaterBinding(face, dungeon);
                }
            }
            // The Black Market is not in the cache. It is found by scanning every room for the
            // SPECIAL category and this exact prototype name, and its hierarchyParent is the wake
            // target. The guards on dungeon, data and rooms make this block a no-op when any of
            // them is missing.
            if (dungeon != null && dungeon.data != null && dungeon.data.rooms != null)
            {
                for (int i = 0; i < dungeon.data.rooms.Count; i++)
                {
                    RoomHandler room = dungeon.data.rooms[i];
                    if (room != null && room.area != null
                        && room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.SPECIAL
                        && room.area.PrototypeRoomName == "Black Market"
                        && AnyLivingRemoteInRoom(room, dungeon))
                    {
                        WakeHiddenFloorRoom(room, room.hierarchyParent);
                    }
                }
            }
        }

        /// <summary>
        /// Checks remote slots 1 to 3 only; slot 0 is never checked. A slot counts only if it has a
        /// known position, is on the same floor counter as the host, is not down or dead according
        /// to IsSlotDownOrDeadForMastery, and RemoteRoomAt resolves it to this exact room. A null
        /// room returns false.
        /// </summary>
        private bool AnyLivingRemoteInRoom(RoomHandler room, Dungeon dungeon)
        {
            if (room == null)
            {
                return false;
            }
            for (int slot = 1; slot <= 3; slot++)
            {
                Peer remote;
                if (remotePlayers.TryGetValue(slot, out remote) && remote != null && remote.hasPos
                    && remote.floor == hostFloorCounter && !IsSlotDownOrDeadForMastery(slot)
                    && RemoteRoomAt(remote, dungeon) == room)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Activates the room, then every inactive GameObject from target up to the root. The whole
        /// parent chain matters because a GameObject is active in the hierarchy only when all its
        /// ancestors are active, so enabling the target alone could leave it dormant. The log line
        /// appears only when SetRoomActive returns true. A null target skips the walk, and a null
        /// room still walks the target's parents.
        /// </summary>
        private void WakeHiddenFloorRoom(RoomHandler room, Transform target)
        {
            if (room != null && room.SetRoomActive(true))
            {
                LogBoth("Woke hidden floor room " + room.GetRoomName() + " for remote interaction.");
            }
            for (Transform current = target; current != null; current = current.parent)
            {
                if (!current.gameObject.activeSelf)
                {
                    current.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Sections run in a fixed order: Abbey crest stairs, secret-floor interactables, sell cell
        /// pit, then hell drag zone. The first one that fires sets
        /// masteryHiddenFloorTransitionTriggered, starts the fade and load, and returns, so a tick
        /// starts at most one load. The early return here and the same flag, passed to
        /// CanHostTriggerHiddenFloorTransition, block every later tick.
        /// </summary>
        private void TickRemoteHiddenFloorEntries(GameManager gm, Dungeon dungeon)
        {
            if (hostFloorLoading || masteryHiddenFloorTransitionTriggered)
            {
                return;
            }

            for (int i = 0; i < hiddenFloorCache.CrestDoors.Length; i++)
            {
                CrestDoorController door = hiddenFloorCache.CrestDoors[i];
                if (door == null || !door.gameObject.scene.IsValid())
                {
                    continue;
                }
                bool stairsOpen = MasteryCrestOpenField != null && (bool)MasteryCrestOpenField.GetValue(door);
                FsmBool cryo = MasteryCrestCryoField != null ? MasteryCrestCryoField.GetValue(door) as FsmBool : null;
                bool cryoActive = cryo != null && cryo.Value;
                bool canTrigger = MasteryHiddenFloorRules.CanHostTriggerHiddenFloorTransition(true, sessionStarted, cryoActive, gm.IsLoadingLevel || hostFloorLoading, masteryHiddenFloorTransitionTriggered);
                if (!canTrigger || !stairsOpen)
                {
                    continue;
                }
                // Distance is measured from the rigidbody's UnitCenter when there is one,
                // otherwise from the transform position. The secret interactables and an inactive
                // hell hole use the same fallback.
                Vector2 center = door.specRigidbody != null ? door.specRigidbody.UnitCenter : (Vector2)door.transform.position;
                for (int slot = 1; slot <= 3; slot++)
                {
                    Peer remote;
                    if (!TryLivingRemotePos(slot, out remote))
                    {
                        // abbeyRemoteDwell holds the seconds each slot has spent in range. It
                        // resets to zero when the slot is not a living remote on this floor or
                        // leaves range, so the 0.45 second wait must be continuous. At one tick
                        // per frame at 60 fps, each tick adds about 0.0167, so roughly 27 ticks in
                        // a row are needed.
                        abbeyRemoteDwell[slot] = 0f;
                        continue;
                    }
                    float distanceSq = ((Vector2)remote.netPos - center).sqrMagnitude;
                    // stairsOpen is passed as both the valid and the opened argument, and loading
                    // is passed as false. 2.56 is a squared radius of 1.6 units, so distanceSq
                    // needs no square root. For example, a remote offset (1.0, 1.2) from the
                    // center has distanceSq 2.44, just inside that circle.
                    if (MasteryHiddenFloorRules.ShouldTriggerRemoteStairsEntry(canTrigger, stairsOpen, stairsOpen, false, distanceSq, 2.56f))
                    {
                        abbeyRemoteDwell[slot] += Time.unscaledDeltaTime;
                        if (abbeyRemoteDwell[slot] >= 0.45f)
                        {
                            // The flag is set before the fade and load so no other section or
                            // later tick can start a second transition. The midgame save is called
                            // with CATHEDRALGEON before the delayed load of tt_cathedral, and the
                            // 0.5 second fade matches the 0.5 second load delay.
                            masteryHiddenFloorTransitionTriggered = true;
                            Pixelator.Instance.FadeToBlack(0.5f, false, 0f);
                            GameManager.DoMidgameSave(GlobalDungeonData.ValidTilesets.CATHEDRALGEON);
                            gm.DelayedLoadCustomLevel(0.5f, "tt_cathedral");
                            LogBoth("REMOTE-HIDDEN-ENTRY Abbey triggered by slot=" + slot);
                            return;
                        }
                    }
                    else
                    {
                        abbeyRemoteDwell[slot] = 0f;
                    }
                }
            }

            // Indexed by slot 1 to 3; index 0 is unused. It marks slots already credited with
            // dwell this tick, so a remote near two interactables gains unscaledDeltaTime only
            // once per tick. The loop after this section uses it to reset dwell for slots that
            // were in range of no interactable.
            bool[] secretStairsInRange = new bool[4];
            for (int i = 0; i < hiddenFloorCache.SecretInteractables.Length; i++)
            {
                SecretFloorInteractableController interactable = hiddenFloorCache.SecretInteractables[i];
                // An interactable with no target level name has nothing to load, so it is skipped.
                if (interactable == null || !interactable.gameObject.scene.IsValid() || string.IsNullOrEmpty(interactable.targetLevelName))
                {
                    continue;
                }
                bool valid = MasterySecretValidMethod != null && (bool)MasterySecretValidMethod.Invoke(interactable, null);
                // Only the Resourceful Rat pit reads the opened field; every other interactable
                // counts as opened.
                bool opened = !interactable.IsResourcefulRatPit || (MasterySecretOpenedField != null && (bool)MasterySecretOpenedField.GetValue(interactable));
                bool loading = MasterySecretLoadingField != null && (bool)MasterySecretLoadingField.GetValue(interactable);
                FsmBool cryo = MasterySecretCryoField != null ? MasterySecretCryoField.GetValue(interactable) as FsmBool : null;
                bool cryoActive = cryo != null && cryo.Value;
                bool canTrigger = MasteryHiddenFloorRules.CanHostTriggerHiddenFloorTransition(true, sessionStarted, cryoActive, gm.IsLoadingLevel || hostFloorLoading, masteryHiddenFloorTransitionTriggered);
                if (!canTrigger)
                {
                    continue;
                }
                Vector2 center = interactable.specRigidbody != null ? interactable.specRigidbody.UnitCenter : (Vector2)interactable.transform.position;
                // Squared trigger radii: 2.56, or 1.6 units, for the rat pit and 2.25, or 1.5
                // units, for other secret stairs.
                float radiusSq = interactable.IsResourcefulRatPit ? 2.56f : 2.25f;
                for (int slot = 1; slot <= 3; slot++)
                {
                    Peer remote;
                    if (!TryLivingRemotePos(slot, out remote))
                    {
                        secretStairsRemoteDwell[slot] = 0f;
                        continue;
                    }
                    float distanceSq = ((Vector2)remote.netPos - center).sqrMagnitude;
                    if (MasteryHiddenFloorRules.ShouldTriggerRemoteStairsEntry(canTrigger, valid, opened, loading, distanceSq, radiusSq))
                    {
                        // The dwell check still runs on each further interactable in range, even
                        // though dwell was already credited on an earlier one this tick.
                        if (!secretStairsInRange[slot])
                        {
                            secretStairsRemoteDwell[slot] += Time.unscaledDeltaTime;
                        }
                        secretStairsInRange[slot] = true;
                        PlayerVitals vitals;
                        // Bit 2 of the synced vitals flags is read as falling. A falling remote
                        // needs zero dwell, and dwell is never negative, so the first tick in
                        // range with that bit set fires. Otherwise the wait is 0.25 seconds for
                        // the rat pit and 0.45 seconds for other stairs.
                        bool falling = playerVitals.TryGetValue(slot, out vitals) && vitals != null && (vitals.flags & 2) != 0;
                        float requiredDwell = falling ? 0f : (interactable.IsResourcefulRatPit ? 0.25f : 0.45f);
                        if (secretStairsRemoteDwell[slot] >= requiredDwell)
                        {
                            masteryHiddenFloorTransitionTriggered = true;
                            // The interactable's own loading field is written through reflection.
                            // Later ticks read the same field back as the loading argument.
                            if (MasterySecretLoadingField != null)
                            {
                                MasterySecretLoadingField.SetValue(interactable, true);
                            }
                            Pixelator.Instance.FadeToBlack(0.35f, false, 0f);
                            gm.DelayedLoadCustomLevel(0.35f, interactable.targetLevelName);
                            LogBoth("REMOTE-HIDDEN-ENTRY SecretFloor target=" + interactable.targetLevelName + " slot=" + slot);
                            return;
                        }
                    }
                }
            }
            // Runs only if no section above returned. Slots that were in range of no interactable
            // this tick lose their dwell, so secret stairs also need continuous presence.
            for (int slot = 1; slot <= 3; slot++)
            {
                if (!secretStairsInRange[slot])
                {
                    secretStairsRemoteDwell[slot] = 0f;
                }
            }

            // The sell cell pit is checked only on the CATACOMBGEON tileset, and a null
            // tileIndices skips it.
            if (dungeon.tileIndices != null && dungeon.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.CATACOMBGEON)
            {
                for (int i = 0; i < hiddenFloorCache.SellCells.Length; i++)
                {
                    SellCellController sellCell = hiddenFloorCache.SellCells[i];
                    if (sellCell == null || !sellCell.gameObject.scene.IsValid())
                    {
                        continue;
                    }
                    bool exploded = MasterySellExplodedField != null && (bool)MasterySellExplodedField.GetValue(sellCell);
                    // Besides the exploded field, the top sprite must show the exploded sprite
                    // name. A missing top sprite counts as exploded, but a present sprite with no
                    // current frame does not.
                    bool spriteExploded = sellCell.CellTopSprite == null
                        || (sellCell.CellTopSprite.CurrentSprite != null && sellCell.CellTopSprite.CurrentSprite.name == sellCell.ExplodedSellSpriteName);
                    bool canTrigger = MasteryHiddenFloorRules.CanHostTriggerHiddenFloorTransition(true, sessionStarted, false, gm.IsLoadingLevel || hostFloorLoading, masteryHiddenFloorTransitionTriggered);
                    if (!canTrigger || !exploded || !spriteExploded)
                    {
                        continue;
                    }
                    // The pit rectangle starts one unit right of the cell origin and reaches the
                    // cell's width and height. With the fallback 3 by 3 and an origin at (10, 5),
                    // x runs from 11 to 13 and y from 5 to 8.
                    int width = MasterySellWidthMethod != null ? (int)MasterySellWidthMethod.Invoke(sellCell, null) : 3;
                    int height = MasterySellHeightMethod != null ? (int)MasterySellHeightMethod.Invoke(sellCell, null) : 3;
                    Vector3 origin = sellCell.transform.position;
                    float minX = origin.x + 1f;
                    float maxX = origin.x + width;
                    float minY = origin.y;
                    float maxY = origin.y + height;
                    for (int slot = 1; slot <= 3; slot++)
                    {
                        Peer remote;
                        if (!TryLivingRemotePos(slot, out remote))
                        {
                            continue;
                        }
                        PlayerVitals vitals;
                        // The falling bit is only written to the log here.
                        // ShouldTriggerRemotePitEntry receives fixed true and false arguments
                        // instead.
                        bool falling = playerVitals.TryGetValue(slot, out vitals) && vitals != null && (vitals.flags & 2) != 0;
                        if (MasteryHiddenFloorRules.ShouldTriggerRemotePitEntry(canTrigger, exploded && spriteExploded, true, true, false, remote.netPos.x, remote.netPos.y, minX, maxX, minY, maxY))
                        {
                            masteryHiddenFloorTransitionTriggered = true;
                            // Unlike the Abbey and hell sections, no midgame save is called before
                            // the delayed load of tt_nakatomi.
                            Pixelator.Instance.FadeToBlack(0.5f, false, 0.5f);
                            gm.DelayedLoadCustomLevel(0.5f, "tt_nakatomi");
                            LogBoth("REMOTE-HIDDEN-ENTRY RnGDept triggered by slot=" + slot + " falling=" + falling);
                            return;
                        }
                    }
                }
            }

            for (int i = 0; i < hiddenFloorCache.HellDragZones.Length; i++)
            {
                HellDragZoneController zone = hiddenFloorCache.HellDragZones[i];
                if (zone == null || !zone.gameObject.scene.IsValid())
                {
                    continue;
                }
                bool holeActive = MasteryHellHoleActiveField != null && (bool)MasteryHellHoleActiveField.GetValue(zone);
                bool statReached = GameStatsManager.HasInstance && GameStatsManager.Instance.GetPlayerStatValue((TrackedStats)33) >= 1f;
                // triggerPending is true only when tracked stat 33 is below 1 and the zone's
                // rigidbody still has an OnEnterTrigger handler. Its negation goes to
                // ShouldTriggerRemoteHellEntry along with holeActive. Hell drag zones are checked
                // on any tileset.
                bool triggerPending = !statReached && zone.specRigidbody != null && zone.specRigidbody.OnEnterTrigger != null;
                FsmBool cryo = MasteryHellCryoField != null ? MasteryHellCryoField.GetValue(zone) as FsmBool : null;
                bool cryoActive = cryo != null && cryo.Value;
                bool canTrigger = MasteryHiddenFloorRules.CanHostTriggerHiddenFloorTransition(true, sessionStarted, cryoActive, gm.IsLoadingLevel || hostFloorLoading, masteryHiddenFloorTransitionTriggered);
                if (!canTrigger)
                {
                    continue;
                }
                // While the hole is active and its object exists, distance is measured from the
                // hole itself. Otherwise it is measured from the zone's rigidbody center or its
                // transform.
                Vector2 center = holeActive && zone.HoleObject != null
                    ? (Vector2)zone.HoleObject.transform.position
                    : (zone.specRigidbody != null ? zone.specRigidbody.UnitCenter : (Vector2)zone.transform.position);
                for (int slot = 1; slot <= 3; slot++)
                {
                    Peer remote;
                    if (!TryLivingRemotePos(slot, out remote))
                    {
                        continue;
                    }
                    float distanceSq = ((Vector2)remote.netPos - center).sqrMagnitude;
                    // 6.25 is a squared radius of 2.5 units. A remote offset (2, 1.5) from the
                    // center has distanceSq of exactly 6.25, so it sits right on the edge.
                    if (MasteryHiddenFloorRules.ShouldTriggerRemoteHellEntry(canTrigger, holeActive, !triggerPending, distanceSq, 6.25f))
                    {
                        masteryHiddenFloorTransitionTriggered = true;
                        // The hole is switched off through reflection before the load. The save
                        // uses HELLGEON, and DelayedLoadNextLevel moves on to the next level
                        // rather than a named one.
                        if (MasteryHellHoleActiveField != null)
                        {
                            MasteryHellHoleActiveField.SetValue(zone, false);
                        }
                        Pixelator.Instance.FadeToBlack(0.5f, false, 0f);
                        GameManager.DoMidgameSave(GlobalDungeonData.ValidTilesets.HELLGEON);
                        gm.DelayedLoadNextLevel(0.5f);
                        LogBoth("REMOTE-HIDDEN-ENTRY BulletHell triggered by slot=" + slot);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Succeeds only for a remote slot with a known position, on the host's current floor, that
        /// IsSlotDownOrDeadForMastery does not report as down. The first failure path clears
        /// remote, but the down path returns false with remote still set. Callers must act on the
        /// return value alone, as every caller here does.
        /// </summary>
        private bool TryLivingRemotePos(int slot, out Peer remote)
        {
            if (!remotePlayers.TryGetValue(slot, out remote) || remote == null || !remote.hasPos || remote.floor != hostFloorCounter)
            {
                remote = null;
                return false;
            }
            if (IsSlotDownOrDeadForMastery(slot))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the slot's coop life phase is down or bit 1 of its synced vitals flags
        /// is set. A slot with no vitals entry is reported down only if its life phase says so.
        /// </summary>
        private bool IsRemoteSlotDownForTeammate(int slot)
        {
            CoopLife life = GetCoopLife(slot);
            if (LifeIsDown(life.phase))
            {
                return true;
            }
            PlayerVitals vitals;
            if (playerVitals.TryGetValue(slot, out vitals) && vitals != null && (vitals.flags & 1) != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works on both sides. The local slot is excluded, which is mySlot on a client and 0 on
        /// the host, and the floor compared is myFloor on a client or hostFloorCounter on the host.
        /// Unlike AnyLivingRemoteInRoom, it walks every remotePlayers entry rather than slots 1 to
        /// 3, and it tests down with IsRemoteSlotDownForTeammate.
        /// </summary>
        private bool AnyLivingTeammateInRoom(RoomHandler room, Dungeon dungeon)
        {
            if (room == null || dungeon == null || dungeon.data == null)
            {
                return false;
            }
            int localSlot = IsClient ? mySlot : 0;
            int floor = IsClient ? myFloor : hostFloorCounter;
            foreach (KeyValuePair<int, Peer> entry in remotePlayers)
            {
                int slot = entry.Key;
                Peer remote = entry.Value;
                if (slot != localSlot && remote != null && remote.hasPos && remote.floor == floor
                    && !IsRemoteSlotDownForTeammate(slot) && RemoteRoomAt(remote, dungeon) == room)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds at most one binding per face and dungeon pair; a linear scan returns early on a
        /// match, so repeated calls from WakeOccupiedHiddenFloorRooms add nothing. The Id comes
        /// from EnvironmentId with 15 and the face. WakeDemonFaceBeforeWaterRequestPrefix makes the
        /// same call to match incoming events.
        /// </summary>
        private static void EnsureDemonFaceWaterBinding(DemonFaceController face, Dungeon dungeon)
        {
            if (face == null || dungeon == null)
            {
                return;
            }
            for (int i = 0; i < demonFaceWaterBindings.Count; i++)
            {
                DemonFaceWaterBinding binding = demonFaceWaterBindings[i];
                if (binding != null && binding.Face == face && binding.Dungeon == dungeon)
                {
                    return;
                }
            }
            demonFaceWaterBindings.Add(new DemonFaceWaterBinding
            {
                Face = face,
                Dungeon = dungeon,
                Id = EnvironmentId(15, face)
            });
        }

        /// <summary>
        /// Harmony prefix: returning true runs the original method, and returning false skips it
        /// and keeps __result. The rule is told whether the session started and whether
        /// wireSessionId is non-empty. When it allows a shared hash, the result is computed from
        /// the session Guid's bytes, so every peer holding the same wireSessionId passes the same
        /// input.
        /// </summary>
        private static bool SharedRatSolutionHashPrefix(ref int __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !MasteryHiddenFloorRules.ShouldUseSharedRatSolutionHash(plugin.sessionStarted, plugin.wireSessionId != Guid.Empty))
            {
                return true;
            }
            __result = MasteryHiddenFloorRules.ComputeSharedRatSolutionHash(plugin.wireSessionId.ToByteArray());
            return false;
        }

        /// <summary>
        /// Harmony postfix on TeleporterController. It returns early unless the session started,
        /// the instance exists, all three teleporter handles resolved, the teleporter is not yet
        /// activated and it has a room. The room is clearedAndOpen when the network reports it
        /// neither sealed nor occupied, it has no room-clear enemies, the minimap rule finds it
        /// eligible, and the network marks it authoritatively cleared.
        /// </summary>
        private static void TeleporterTeammateActivatePostfix(TeleporterController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null
                || MasteryTeleporterRoomField == null || MasteryTeleporterActivatedField == null || MasteryTeleporterActivateMethod == null)
            {
                return;
            }
            bool activated = (bool)MasteryTeleporterActivatedField.GetValue(__instance);
            RoomHandler room = MasteryTeleporterRoomField.GetValue(__instance) as RoomHandler;
            if (activated || room == null)
            {
                return;
            }
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null)
            {
                return;
            }
            bool teammateInRoom = plugin.AnyLivingTeammateInRoom(room, gm.Dungeon);
            bool eligible = MinimapCoopRules.IsRoomEligibleForTeammateTeleporter(
                room.visibility != RoomHandler.VisibilityStatus.OBSCURED,
                room.RevealedOnMap,
                plugin.IsRoomExploredByParty(room));
            bool hasEnemies = room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
            bool clearedAndOpen = !plugin.IsNetworkRoomSealedOrOccupied(room) && !hasEnemies && eligible && plugin.IsNetworkRoomAuthoritativelyCleared(room);
            // Only a client whose local copy of the room is still sealed unseals it here.
            // applyingNetworkRoom is raised for the call and restored in finally, and any
            // exception from UnsealRoom is swallowed so activation can continue.
            if (clearedAndOpen && plugin.IsClient && room.IsSealed)
            {
                bool previousApplying = plugin.applyingNetworkRoom;
                plugin.applyingNetworkRoom = true;
                try
                {
                    try
                    {
                        room.UnsealRoom();
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    plugin.applyingNetworkRoom = previousApplying;
                }
            }
            // Read after the possible unseal above, so room.IsSealed reflects it. A clearedAndOpen
            // room is activated whatever ShouldActivateTeleporterForTeammate returns; otherwise
            // that rule decides from teammate presence, seal state, enemies and eligibility.
            bool sealedOrOccupied = room.IsSealed || plugin.IsNetworkRoomSealedOrOccupied(room);
            if (!clearedAndOpen && !MasteryHiddenFloorRules.ShouldActivateTeleporterForTeammate(plugin.sessionStarted, activated, teammateInRoom, sealedOrOccupied, hasEnemies, eligible))
            {
                return;
            }
            // Activation calls the teleporter's own method through reflection, then sets
            // forceTeleportersActive on the room.
            MasteryTeleporterActivateMethod.Invoke(__instance, null);
            room.forceTeleportersActive = true;
            // For cleared rooms, each connected door that is still sealed is unsealed, except
            // final boss doors and the boss and one-way doors whose modes only unseal. An
            // exception from one door is swallowed, so the remaining doors are still tried.
            if (clearedAndOpen && room.connectedDoors != null)
            {
                for (int i = 0; i < room.connectedDoors.Count; i++)
                {
                    DungeonDoorController door = room.connectedDoors[i];
                    if (door != null && door.IsSealed
                        && door.Mode != DungeonDoorController.DungeonDoorMode.FINAL_BOSS_DOOR
                        && door.Mode != DungeonDoorController.DungeonDoorMode.BOSS_DOOR_ONLY_UNSEALS
                        && door.Mode != DungeonDoorController.DungeonDoorMode.ONE_WAY_DOOR_ONLY_UNSEALS)
                    {
                        try
                        {
                            door.DoUnseal(room);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // The minimap icon refresh goes through reflection and is skipped when there is no
            // minimap or the method handle is missing.
            if (Minimap.Instance != null && MasteryMinimapUpdateTeleporterIconMethod != null)
            {
                MasteryMinimapUpdateTeleporterIconMethod.Invoke(Minimap.Instance, new object[] { room });
            }
        }

        /// <summary>
        /// Harmony prefix that receives the beam as its first argument, __0. The projectile counts
        /// as water when OR-ing in CoreDamageTypes.Water leaves its damage types unchanged, which
        /// means the Water bit is already set: Fire plus Water stays equal, Fire alone does not.
        /// When the rule says to intercept, the face goes to SubmitDemonFaceWater and the original
        /// is skipped. A missing plugin is passed to the rule as not a client and not started.
        /// </summary>
        private static bool DemonFaceWaterBeamPrefix(DemonFaceController __instance, BasicBeamController __0)
        {
            if (__instance == null || __0 == null)
            {
                return true;
            }
            EtgMultiplayerPlugin plugin = Instance;
            bool isWater = __0.projectile != null && (__0.projectile.damageTypes | CoreDamageTypes.Water) == __0.projectile.damageTypes;
            if (MasteryHiddenFloorRules.ShouldInterceptClientDemonFaceWaterBeam(plugin != null && plugin.IsClient, plugin != null && plugin.sessionStarted, isWater))
            {
                SubmitDemonFaceWater(__instance);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs before the plugin applies a DemonFaceWaterEvent. As a void prefix, it always lets
        /// the original run afterwards. bound records whether a live binding in the current dungeon
        /// already carries the event's Id, and ShouldWakeSleepingTargetOnHost decides from that,
        /// the hosting state and the session state.
        /// </summary>
        private static void WakeDemonFaceBeforeWaterRequestPrefix(EtgMultiplayerPlugin __instance, DemonFaceWaterEvent value)
        {
            if (__instance == null)
            {
                return;
            }
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null)
            {
                return;
            }
            bool bound = false;
            for (int i = 0; i < demonFaceWaterBindings.Count; i++)
            {
                DemonFaceWaterBinding binding = demonFaceWaterBindings[i];
                if (binding != null && binding.Face != null && binding.Dungeon == gm.Dungeon && binding.Id == value.Id)
                {
                    bound = true;
                    break;
                }
            }
            if (!MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, bound))
            {
                return;
            }
            // Finds the first candidate face in a valid scene whose EnvironmentId matches the
            // event. That face's room and parents are woken and a binding is ensured before the
            // original handler runs. When no face matches, nothing changes.
            foreach (DemonFaceController face in HiddenFloorCandidates<DemonFaceController>())
            {
                if (face == null)
                {
                    continue;
                }
                if (face.gameObject.scene.IsValid() && EnvironmentId(15, face) == value.Id)
                {
                    RoomHandler room = ResolveHiddenFloorRoom(face, gm.Dungeon);
                    __instance.WakeHiddenFloorRoom(room, face.transform);
                    EnsureDemonFaceWaterBinding(face, gm.Dungeon);
                    return;
                }
            }
        }

        /// <summary>
        /// Harmony postfix on a plugin method that returns a Component. In a started hosting
        /// session, when the returned component's GameObject is not active in the hierarchy, its
        /// room and parent chain are woken, which leaves the object active. Already active results,
        /// clients and a missing dungeon are left alone.
        /// </summary>
        private static void WakeSleepingShrinePostfix(EtgMultiplayerPlugin __instance, Component __result)
        {
            if (__instance == null || __instance.IsClient || !__instance.hosting || !__instance.sessionStarted
                || __result == null || __result.gameObject.activeInHierarchy)
            {
                return;
            }
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null)
            {
                return;
            }
            __instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(__result, gm.Dungeon), __result.transform);
        }
    }
}
