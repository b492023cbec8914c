/*
 * Keeps traps, switches and similar room objects in step between a host and its clients. On the
 * host, ApplyEnvironmentTrapRequest resolves a client's request to a live component and checks
 * that the sender stands near it. It then runs the matching game action and answers with an ack.
 * The Publish methods record each change in the shared environmentStates map under
 * EnvironmentId(6, component) with a bumped revision before calling PublishEnvironmentState.
 * Floor-trap lookups use static per-dungeon lists that RebuildTrapLookupCaches fills from every
 * scene root, and a Harmony postfix extends them for traps that start later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Handles a client's trigger request on the host. The lookups run in a fixed priority
        /// order, and each is skipped once an earlier one found something, so only one component is
        /// acted on. Each path sends one reply, except the retry path, which sends none. A miss
        /// gets the terminal state. An unknown or distant player gets ack 3. Ack 1 follows the
        /// action, even when the action did nothing or threw.
        /// </summary>
        private void ApplyEnvironmentTrapRequest(int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction, byte[] packet, bool retryOnIndexMiss)
        {
            // Captured before any lookup so the miss branch can tell whether a lookup rebuilt the
            // floor-trap index during this request. FindFloorTrap compares against the same value
            // to allow nearest-position fallback only after such a rebuild.
            float lookupRefreshAt = trapIndexRefreshAt;
            // Computed once and shared by every floor-trap lookup below. A true value lets those
            // lookups return inactive candidates and wake their room.
            bool wakeSleeping = MasteryHiddenFloorRules.ShouldWakeSleepingTargetOnHost(!IsClient && hosting, sessionStarted, false);
            // An id that exactly names a secret switch, door or bridge skips the floor-trap lookups.
            bool floorTarget = !IsExactExtraTarget(id, position);
            BasicTrapController basic = floorTarget ? FindFloorTrap(cachedBasicTraps, id, position, wakeSleeping, lookupRefreshAt) : null;
            ForgeCrushDoorController crush = basic == null && floorTarget ? FindFloorTrap(cachedCrushDoors, id, position, wakeSleeping, lookupRefreshAt) : null;
            MineCartSwitch mine = basic == null && crush == null && floorTarget ? FindFloorTrap(cachedMineCartSwitches, id, position, wakeSleeping, lookupRefreshAt) : null;
            ForgeFlamePipeController flamePipe = basic == null && crush == null && mine == null && floorTarget
                ? FindFloorTrap(cachedFlamePipes, id, position, wakeSleeping, lookupRefreshAt) : null;
            BrazierController brazier = basic == null && crush == null && mine == null && flamePipe == null && floorTarget
                ? FindFloorTrap(cachedBraziers, id, position, wakeSleeping, lookupRefreshAt) : null;
            AlarmMushroom alarm = basic == null && crush == null && mine == null && flamePipe == null && brazier == null && floorTarget
                ? FindFloorTrap(cachedAlarmMushrooms, id, position, wakeSleeping, lookupRefreshAt) : null;
            // The secret switch, door and bridge lookups do not test floorTarget. When
            // IsExactExtraTarget was true, they are the only lookups that run.
            SimpleSecretRoomTrigger hiddenSwitch = basic == null && crush == null && mine == null && flamePipe == null && brazier == null && alarm == null
                ? FindSimpleSecretSwitch(id, position) : null;
            InteractableDoorController hiddenDoor = basic == null && crush == null && mine == null && flamePipe == null && brazier == null && alarm == null && hiddenSwitch == null
                ? FindInteractableDoor(id, position) : null;
            InvisibleBridgeMaker hiddenBridge = basic == null && crush == null && mine == null && flamePipe == null && brazier == null && alarm == null && hiddenSwitch == null && hiddenDoor == null
                ? FindInvisibleBridge(id, position) : null;
            // At most one of the nine results is non-null, because each lookup runs only when
            // every earlier one returned null.
            Component go = (Component)basic ?? crush ?? mine ?? flamePipe ?? brazier ?? alarm ?? hiddenSwitch ?? hiddenDoor ?? (Component)hiddenBridge;
            if (go == null)
            {
                // A miss with retryOnIndexMiss set and an index that was not rebuilt during this
                // request may just be stale. Unless the id is already recorded as destroyed, the
                // request is dropped with no reply. A miss right after a rebuild, or with no index
                // at all, gets the terminal state instead.
                if (retryOnIndexMiss && lookupRefreshAt == trapIndexRefreshAt && trapIndexDungeon != null &&
                    (!environmentStates.TryGetValue(id, out EnvironmentState indexed) || !indexed.destroyed))
                {
                    return;
                }
                ReplyEnvironmentTerminalState(id, txn, source);
                return;
            }
            // Range check has to live somewhere - someone can fabricate a packet with any position.
            float maxDist = mine != null || flamePipe != null || hiddenBridge != null ? 40f * 40f : 8f * 8f;
            // Distances are squared: 1600 (40 units) for mine switches, flame pipes and bridges,
            // and 64 (8 units) for everything else. The check uses the last network position of
            // the peer in the given slot, so a missing peer or one without a position is rejected
            // like a distant one. For example, a remote 10 units from a basic trap gives 100 > 64
            // and gets ack status 3.
            if (!remotePlayers.TryGetValue(slot, out Peer remote) || !remote.hasPos || ((Vector2)remote.netPos - (Vector2)go.transform.position).sqrMagnitude > maxDist)
            {
                SendEnvironmentAck(source, 3, txn, id, 0f);
                return;
            }
            try
            {
                if (basic != null)
                {
                    basic.Trigger();
                }
                else if (crush != null && TryStartCrushDoor(crush))
                {
                    // Published only when TryStartCrushDoor returned true. Otherwise no other
                    // branch runs either, since every later target is null whenever crush is set.
                    PublishTrapTriggered(crush);
                }
                else if (mine != null)
                {
                    RoomHandler room = mine.GetAbsoluteParentRoom();
                    if (room != null)
                    {
                        // Every path mover in the switch's room is flipped between its normal and
                        // alternate targets, not only one track.
                        List<PathMover> movers = room.GetComponentsInRoom<PathMover>();
                        bool hasResult = false;
                        bool useAlt = false;
                        for (int i = 0; i < movers.Count; i++)
                        {
                            if (movers[i] == null)
                            {
                                continue;
                            }
                            movers[i].IsUsingAlternateTargets = !movers[i].IsUsingAlternateTargets;
                            // The first non-null mover, read after its flip, decides useAlt. A
                            // room with no non-null mover publishes nothing.
                            if (!hasResult)
                            {
                                useAlt = movers[i].IsUsingAlternateTargets;
                                hasResult = true;
                            }
                        }
                        if (hasResult)
                        {
                            PublishMineCartSwitchState(mine, useAlt);
                        }
                    }
                }
                else if (flamePipe != null)
                {
                    // m_hasBurst stops a second request from bursting the pipe again, and
                    // PublishFlamePipeBurst is also one-shot through terminalTrigger.
                    if (!flamePipe.m_hasBurst && TryBurstFlamePipe(flamePipe))
                    {
                        PublishFlamePipeBurst(flamePipe);
                    }
                }
                else if (brazier != null)
                {
                    // The direction byte carries the brazier action. TryDecodeBrazierAction splits
                    // it into either a break flag or a flip hit point. A value it cannot decode
                    // applies nothing but still gets ack 1.
                    if (TryDecodeBrazierAction(direction, out bool isBreak, out float fx, out float fy))
                    {
                        if (isBreak)
                        {
                            // A brazier whose rigidbody is missing or disabled counts as already
                            // broken, so the break is neither applied nor published twice. A break
                            // is published as action byte 15 with the terminal flag set.
                            bool alive = brazier.specRigidbody != null && brazier.specRigidbody.enabled;
                            if (alive && ApplyBrazierBreak(brazier))
                            {
                                PublishBrazierState(brazier, 15, true);
                            }
                        }
                        else
                        {
                            Vector2 hitPoint = new Vector2(fx, fy);
                            // A flip is applied only once. The hit point is re-encoded for the
                            // publish, so receivers get the same flip vector the host used.
                            if (!brazier.m_flipped && ApplyBrazierFlip(brazier, hitPoint, true))
                            {
                                PublishBrazierState(brazier, EncodeBrazierFlipVector(hitPoint.x, hitPoint.y), false);
                            }
                        }
                    }
                }
                else if (alarm != null)
                {
                    // TryStartHostAlarmMushroom leaves an already triggered mushroom alone.
                    // Nothing is published from this branch.
                    TryStartHostAlarmMushroom(alarm);
                }
                else if (hiddenSwitch != null)
                {
                    // Read before ApplySimpleSecretSwitch opens the room, so only a switch whose
                    // room was still closed is applied and published.
                    bool wasOpen = hiddenSwitch.referencedSecretRoom != null && hiddenSwitch.referencedSecretRoom.IsOpen;
                    if (!wasOpen && ApplySimpleSecretSwitch(hiddenSwitch))
                    {
                        PublishSimpleSecretSwitch(hiddenSwitch);
                    }
                }
                else if (hiddenDoor != null)
                {
                    // The door is opened only when it is closed and can open. It is published only
                    // if ApplyInteractableDoor reports success.
                    if (!InteractableDoorIsOpen(hiddenDoor) && InteractableDoorCanOpen(hiddenDoor) && ApplyInteractableDoor(hiddenDoor))
                    {
                        PublishInteractableDoor(hiddenDoor);
                    }
                }
                else if (hiddenBridge != null)
                {
                    AdvanceHostInvisibleBridge(hiddenBridge);
                }
                LogBoth("Environment trap request applied: id=" + id + " slot=" + slot + " at " + go.transform.position);
            }
            catch (Exception ex)
            {
                LogBoth("Environment trap request failed: " + ex.Message);
            }
            // Sent after the try block, so an action that threw or did nothing still answers the
            // request as handled.
            SendEnvironmentAck(source, 1, txn, id, 0f);
        }

        /// <summary>
        /// The three finders are checked in order. A result counts only when its own EnvironmentId
        /// equals the requested id, so an extra object found by position alone does not suppress
        /// the floor-trap lookups.
        /// </summary>
        private bool IsExactExtraTarget(int id, Vector2 position)
        {
            Component sw = FindSimpleSecretSwitch(id, position);
            if (sw != null && EnvironmentId(6, sw) == id)
            {
                return true;
            }
            Component door = FindInteractableDoor(id, position);
            if (door != null && EnvironmentId(6, door) == id)
            {
                return true;
            }
            Component bridge = FindInvisibleBridge(id, position);
            return bridge != null && EnvironmentId(6, bridge) == id;
        }

        /// <summary>
        /// Host-only and one-shot. The first call creates the state entry if needed, marks it
        /// terminal and publishes status 5 with detail 0. Later calls stop at the terminalTrigger
        /// check. A non-positive id is neither stored nor published.
        /// </summary>
        private void PublishFlamePipeBurst(ForgeFlamePipeController pipe)
        {
            if (pipe == null || !sessionStarted || IsClient)
            {
                return;
            }
            int id = EnvironmentId(6, pipe);
            if (id <= 0)
            {
                return;
            }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = pipe.transform.position };
                environmentStates[id] = state;
            }
            if (state.terminalTrigger)
            {
                return;
            }
            state.terminalTrigger = true;
            state.kind = 6;
            state.position = pipe.transform.position;
            // The revision is bumped on every publish and skips 0 when the counter wraps, so a
            // published state never carries revision 0. The other publishers below use the same
            // step.
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            if (verboseLogs)
            {
                LogBoth("Environment publish id=" + id + " kind=6 flamePipeBurst revision=" + state.revision);
            }
            PublishEnvironmentState(state, 5, 0);
        }

        /// <summary>
        /// Can publish many times, unlike the one-shot publishers. It skips only when lastStatus is
        /// 5 and both the action byte and the terminal flag match the stored values.
        /// terminalTrigger is sticky: after a break (15, true), a later flip with terminal false
        /// still publishes with the state terminal.
        /// </summary>
        private void PublishBrazierState(BrazierController brazier, byte action, bool terminal)
        {
            if (brazier == null || !sessionStarted || IsClient)
            {
                return;
            }
            int id = EnvironmentId(6, brazier);
            if (id <= 0)
            {
                return;
            }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = brazier.transform.position };
                environmentStates[id] = state;
            }
            if (state.lastStatus == 5 && state.switchDirection == action && state.terminalTrigger == terminal)
            {
                return;
            }
            state.kind = 6;
            state.position = brazier.transform.position;
            state.switchDirection = action;
            state.terminalTrigger = state.terminalTrigger || terminal;
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            if (verboseLogs)
            {
                LogBoth("Environment publish id=" + id + " kind=6 brazierAction=" + action + " revision=" + state.revision);
            }
            PublishEnvironmentState(state, 5, action);
        }

        /// <summary>
        /// Has no duplicate or terminal check, so each call bumps the revision and republishes,
        /// even when the encoded direction has not changed. The encoded direction is stored in
        /// switchDirection and sent as the detail byte.
        /// </summary>
        private void PublishMineCartSwitchState(MineCartSwitch sw, bool useAlternate)
        {
            if (sw == null || !sessionStarted || IsClient)
            {
                return;
            }
            int id = EnvironmentId(6, sw);
            if (id <= 0)
            {
                return;
            }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = sw.transform.position };
                environmentStates[id] = state;
            }
            state.kind = 6;
            state.position = sw.transform.position;
            state.switchDirection = EncodeMineCartSwitchDirection(useAlternate);
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            if (verboseLogs)
            {
                LogBoth("Environment publish id=" + id + " kind=6 mineSwitch alt=" + (useAlternate ? 1 : 0) + " revision=" + state.revision);
            }
            PublishEnvironmentState(state, 5, state.switchDirection);
        }

        /// <summary>
        /// Has no terminal flag and no duplicate check, so every call bumps the revision and
        /// republishes with detail 0. Its verbose log goes through EnvironmentLogThrottled under
        /// the trap-pub key.
        /// </summary>
        private void PublishTrapTriggered(Component trap)
        {
            if (trap == null || !sessionStarted || IsClient)
            {
                return;
            }
            int id = EnvironmentId(6, trap);
            if (id <= 0)
            {
                return;
            }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = trap.transform.position };
                environmentStates[id] = state;
            }
            state.kind = 6;
            state.position = trap.transform.position;
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            if (verboseLogs)
            {
                EnvironmentLogThrottled("trap-pub", "Environment publish id=" + id + " kind=6 triggered revision=" + state.revision + " pos=" + state.position);
            }
            PublishEnvironmentState(state, 5, 0);
        }

        /// <summary>
        /// Harmony postfix, static so it reaches the plugin through Instance. __0 is the patched
        /// method's first argument and becomes the detail byte of the publish.
        /// </summary>
        public static void HangingObjectTriggerPostfix(HangingObjectController __instance, int __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
            {
                return;
            }
            // The Harmony argument is clamped to 0..255 before it is narrowed to
            // a byte.
            plugin.PublishHangingTriggered(__instance, (byte)Mathf.Clamp(__0, 0, 255));
        }

        /// <summary>
        /// The interaction carries no index, so 0 is sent as the detail byte.
        /// </summary>
        public static void HangingObjectInteractPostfix(HangingObjectController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
            {
                return;
            }
            plugin.PublishHangingTriggered(__instance, 0);
        }

        /// <summary>
        /// Publishes only once the object has fallen, so a patched call that did not drop it sends
        /// nothing. After that, the terminal flag makes it one-shot. hangingTriggerPublishes counts
        /// each publish that goes out.
        /// </summary>
        private void PublishHangingTriggered(HangingObjectController hanging, byte index)
        {
            if (hanging == null || !sessionStarted || IsClient)
            {
                return;
            }
            if (!hanging.m_hasFallen)
            {
                return;
            }
            int id = EnvironmentId(6, hanging);
            if (id <= 0)
            {
                return;
            }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = hanging.transform.position };
                environmentStates[id] = state;
            }
            if (state.terminalTrigger)
            {
                return;
            }
            state.terminalTrigger = true;
            state.kind = 6;
            state.position = hanging.transform.position;
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            hangingTriggerPublishes++;
            if (verboseLogs)
            {
                EnvironmentLogThrottled("hanging-trigger", "Environment publish id=" + id + " kind=6 triggered(hanging) revision=" + state.revision + " index=" + index);
            }
            PublishEnvironmentState(state, 5, index);
        }

        /// <summary>
        /// Replays the fall through the game's TriggerFallInteracted method, found by name with
        /// AccessTools. The method is cached in hangingFallInteracted after it is found. A null
        /// object or a method that cannot be found returns false, and the lookup is tried again on
        /// the next call.
        /// </summary>
        private bool CallHangingFall(HangingObjectController hanging)
        {
            if (hanging == null)
            {
                return false;
            }
            if (hangingFallInteracted == null)
            {
                hangingFallInteracted = AccessTools.Method(typeof(HangingObjectController), "TriggerFallInteracted");
            }
            if (hangingFallInteracted == null)
            {
                return false;
            }
            hangingFallInteracted.Invoke(hanging, null);
            hangingTriggerReplays++;
            return true;
        }

        /// <summary>
        /// Empties all seven lists and forgets the indexed dungeon. A null trapIndexDungeon makes
        /// the next FindFloorTrap rebuild, and the zero refresh time leaves the timed rebuild
        /// already due.
        /// </summary>
        private static void ClearTrapLookupCaches()
        {
            trapIndexDungeon = null;
            trapIndexScenes = default(FloorScenes);
            trapIndexRefreshAt = 0f;
            cachedHangingTraps.Clear();
            cachedBasicTraps.Clear();
            cachedCrushDoors.Clear();
            cachedMineCartSwitches.Clear();
            cachedFlamePipes.Clear();
            cachedBraziers.Clear();
            cachedAlarmMushrooms.Clear();
        }

        /// <summary>
        /// Indexes every BraveBehaviour under each root of each floor scene, inactive ones
        /// included, and sets a refresh deadline half a second after now. Scenes are read in order
        /// until ReadRoots returns false. The shared scratch and root lists are cleared at the end
        /// so they keep no references between rebuilds.
        /// </summary>
        private static void RebuildTrapLookupCaches(Dungeon dungeon, float now)
        {
            ClearTrapLookupCaches();
            trapIndexDungeon = dungeon;
            trapIndexRefreshAt = now + 0.5f;
            trapIndexScenes = new FloorScenes(dungeon);
            for (int sceneIndex = 0; trapIndexScenes.ReadRoots(sceneIndex, trapIndexRoots); sceneIndex++)
            {
                for (int rootIndex = 0; rootIndex < trapIndexRoots.Count; rootIndex++)
                {
                    GameObject root = trapIndexRoots[rootIndex];
                    root.GetComponentsInChildren<BraveBehaviour>(true, trapIndexScratch);
                    for (int itemIndex = 0; itemIndex < trapIndexScratch.Count; itemIndex++)
                    {
                        IndexFloorTrap(trapIndexScratch[itemIndex]);
                    }
                }
            }

            trapIndexScratch.Clear();
            trapIndexRoots.Clear();
        }

        /// <summary>
        /// Harmony postfix that adds a trap starting after the last rebuild to the current index.
        /// Traps from another dungeon, or from outside the indexed scenes, are ignored.
        /// </summary>
        public static void FloorTrapStartedPostfix(BraveBehaviour __instance)
        {
            if (trapIndexDungeon != null && GameManager.HasInstance &&
                GameManager.Instance.Dungeon == trapIndexDungeon && trapIndexScenes.Contains(__instance.gameObject))
            {
                IndexFloorTrap(__instance);
            }
        }

        /// <summary>
        /// Adds the item to the first list whose type it matches. Items that are null, lack a
        /// transform or match none of the seven types are ignored.
        /// </summary>
        private static void IndexFloorTrap(BraveBehaviour item)
        {
            if (item == null || item.transform == null)
            {
                return;
            }
            if (item is BasicTrapController)
            {
                cachedBasicTraps.Add((BasicTrapController)item);
            }
            else if (item is HangingObjectController)
            {
                cachedHangingTraps.Add((HangingObjectController)item);
            }
            else if (item is ForgeCrushDoorController)
            {
                cachedCrushDoors.Add((ForgeCrushDoorController)item);
            }
            else if (item is MineCartSwitch)
            {
                cachedMineCartSwitches.Add((MineCartSwitch)item);
            }
            else if (item is ForgeFlamePipeController)
            {
                cachedFlamePipes.Add((ForgeFlamePipeController)item);
            }
            else if (item is BrazierController)
            {
                cachedBraziers.Add((BrazierController)item);
            }
            else if (item is AlarmMushroom)
            {
                cachedAlarmMushrooms.Add((AlarmMushroom)item);
            }
        }

        /// <summary>
        /// True when any of the seven lists holds the id. FindFloorTrap uses this to refuse
        /// nearest-position fallback for an id the index already knows.
        /// </summary>
        private static bool IsFloorTrapIdIndexed(int id)
        {
            return cachedBasicTraps.ContainsId(id) || cachedHangingTraps.ContainsId(id) || cachedCrushDoors.ContainsId(id) ||
                   cachedMineCartSwitches.ContainsId(id) || cachedFlamePipes.ContainsId(id) || cachedBraziers.ContainsId(id) ||
                   cachedAlarmMushrooms.ContainsId(id);
        }

        /// <summary>
        /// Search order: first an exact active match. If the index has expired, rebuild and try the
        /// exact active match again. Then an exact inactive match, when wakeSleeping allows it.
        /// Last come the nearest active and then nearest inactive candidates, only if the index was
        /// rebuilt since lookupRefreshAt was taken and no list holds the id. Active results return
        /// early, so only inactive ones reach the wake step at the end.
        /// </summary>
        private static T FindFloorTrap<T>(FloorTrapTargets<T> targets, int id, Vector2 position, bool wakeSleeping,
                                             float lookupRefreshAt = float.NaN)
            where T : Component
        {
            Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            if (dungeon == null)
            {
                return null;
            }
            // NaN means the caller captured no refresh time. The current one is used instead, so
            // nearest fallback becomes possible only if this call itself rebuilds.
            if (float.IsNaN(lookupRefreshAt))
            {
                lookupRefreshAt = trapIndexRefreshAt;
            }

            // A dungeon change invalidates every list. The rebuild also changes
            // trapIndexRefreshAt, which the fallback check below counts as a rebuild.
            if (trapIndexDungeon != dungeon)
            {
                RebuildTrapLookupCaches(dungeon, Time.unscaledTime);
            }

            T match = targets.FindExact(id, position, active: true);
            if (match != null)
            {
                return match;
            }
            float now = Time.unscaledTime;
            // Timed refresh happens at most once per 0.5 seconds of unscaled time. For example, an
            // index built at 10.0 is rebuilt by the first miss at or after 10.5.
            if (now >= trapIndexRefreshAt)
            {
                RebuildTrapLookupCaches(dungeon, now);
                match = targets.FindExact(id, position, active: true);
                if (match != null)
                {
                    return match;
                }
            }
            // Inactive candidates are considered only when the caller allows waking sleeping
            // targets.
            if (wakeSleeping)
            {
                match = targets.FindExact(id, position, active: false);
            }
            // If the id is indexed, a nearby id means nothing. Never promote a different-ID
            // candidate and use it just because the requested one is far away or sleeping.
            if (match == null && lookupRefreshAt != trapIndexRefreshAt && !IsFloorTrapIdIndexed(id))
            {
                match = targets.FindNearest(position, active: true);
                if (match != null)
                {
                    return match;
                }
                if (wakeSleeping)
                {
                    match = targets.FindNearest(position, active: false);
                }
            }
            if (match != null)
            {
                // Reached only with an inactive match. Its resolved hidden room and its transform
                // are passed to WakeHiddenFloorRoom.
                Instance.WakeHiddenFloorRoom(ResolveHiddenFloorRoom(match, dungeon), match.transform);
            }
            return match;
        }

        /// <summary>
        /// Never wakes sleeping targets and captures the refresh time inside the call. FindTrap and
        /// FindCrushDoor below follow the same pattern.
        /// </summary>
        private static HangingObjectController FindHanging(int id, Vector2 position)
        {
            return FindFloorTrap(cachedHangingTraps, id, position, wakeSleeping: false);
        }

        private static BasicTrapController FindTrap(int id, Vector2 position)
        {
            return FindFloorTrap(cachedBasicTraps, id, position, wakeSleeping: false);
        }

        private static ForgeCrushDoorController FindCrushDoor(int id, Vector2 position, float lookupRefreshAt = float.NaN)
        {
            return FindFloorTrap(cachedCrushDoors, id, position, wakeSleeping: false, lookupRefreshAt: lookupRefreshAt);
        }

        /// <summary>
        /// One-shot through terminalTrigger, like the flame pipe publish. Unlike that one, it
        /// always logs instead of only under verbose logs.
        /// </summary>
        private void PublishSimpleSecretSwitch(SimpleSecretRoomTrigger sw)
        {
            if (sw == null || !sessionStarted || IsClient)
            {
                return;
            }
            int id = EnvironmentId(6, sw);
            if (id <= 0)
            {
                return;
            }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = sw.transform.position };
                environmentStates[id] = state;
            }
            if (state.terminalTrigger)
            {
                return;
            }
            state.terminalTrigger = true;
            state.kind = 6;
            state.position = sw.transform.position;
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            LogBoth("Environment publish id=" + id + " kind=6 secretSwitchOpen revision=" + state.revision);
            PublishEnvironmentState(state, 5, 0);
        }

        /// <summary>
        /// One-shot through terminalTrigger, publishing status 5 with detail 0, and always logged.
        /// </summary>
        private void PublishAlarmMushroomTriggered(AlarmMushroom mushroom)
        {
            if (mushroom == null || !sessionStarted || IsClient)
            {
                return;
            }
            int id = EnvironmentId(6, mushroom);
            if (id <= 0)
            {
                return;
            }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = mushroom.transform.position };
                environmentStates[id] = state;
            }
            if (state.terminalTrigger)
            {
                return;
            }
            state.terminalTrigger = true;
            state.kind = 6;
            state.position = mushroom.transform.position;
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            LogBoth("Environment publish id=" + id + " kind=6 alarmMushroom revision=" + state.revision);
            PublishEnvironmentState(state, 5, 0);
        }

        /// <summary>
        /// Packs the eaten count and the release flag into one action byte. It then follows the
        /// brazier rule: a repeat of the same action and release flag after a status-5 publish is
        /// skipped, and terminalTrigger stays set once released.
        /// </summary>
        private void PublishBabyDragunJailState(BabyDragunJailController jail, int itemsEaten, bool released)
        {
            if (jail == null || !sessionStarted || IsClient)
            {
                return;
            }
            int id = EnvironmentId(6, jail);
            if (id <= 0)
            {
                return;
            }
            byte action = EncodeBabyDragunJailAction(itemsEaten, released);
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = jail.transform.position };
                environmentStates[id] = state;
            }
            if (state.lastStatus == 5 && state.switchDirection == action && state.terminalTrigger == released)
            {
                return;
            }
            state.kind = 6;
            state.position = jail.transform.position;
            state.switchDirection = action;
            state.terminalTrigger = state.terminalTrigger || released;
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            LogBoth("Environment publish id=" + id + " kind=6 babyDragun action=" + action + " revision=" + state.revision);
            PublishEnvironmentState(state, 5, action);
        }

        private static AlarmMushroom FindAlarmMushroom(int id, Vector2 position, float lookupRefreshAt = float.NaN)
        {
            return FindFloorTrap(cachedAlarmMushrooms, id, position, wakeSleeping: false, lookupRefreshAt: lookupRefreshAt);
        }

        /// <summary>
        /// Host path that starts the game's own Trigger coroutine on the mushroom. If m_triggered
        /// is already set, it returns true without starting it again. It returns false only for
        /// null.
        /// </summary>
        private static bool TryStartHostAlarmMushroom(AlarmMushroom mushroom)
        {
            if (mushroom == null)
            {
                return false;
            }
            if (mushroom.m_triggered)
            {
                return true;
            }
            mushroom.StartCoroutine(mushroom.Trigger());
            return true;
        }

        /// <summary>
        /// Replays the alarm on the receiving side instead of calling Trigger. It sets m_triggered
        /// first, so repeat calls and TryStartHostAlarmMushroom treat the mushroom as done. It then
        /// plays the alarm animation, spawns TriggerVFX 2 units above the rigidbody center and
        /// destroys the mushroom 2 seconds later.
        /// </summary>
        private static bool TryReplayAlarmMushroomVisuals(AlarmMushroom mushroom)
        {
            if (mushroom == null)
            {
                return false;
            }
            if (mushroom.m_triggered)
            {
                return true;
            }
            mushroom.m_triggered = true;
            if (mushroom.spriteAnimator != null)
            {
                mushroom.spriteAnimator.Play("alarm_mushroom_alarm");
            }
            if (mushroom.TriggerVFX != null && mushroom.specRigidbody != null)
            {
                SpawnManager.SpawnVFX(mushroom.TriggerVFX, mushroom.specRigidbody.UnitCenter + new Vector2(0f, 2f), Quaternion.identity);
            }
            mushroom.StartCoroutine(ClientAlarmMushroomDestroyRoutine(mushroom));
            return true;
        }

        /// <summary>
        /// Checked again after the 2 second wait because the mushroom may have been destroyed in
        /// the meantime.
        /// </summary>
        private static IEnumerator ClientAlarmMushroomDestroyRoutine(AlarmMushroom mushroom)
        {
            yield return new WaitForSeconds(2f);
            if (mushroom != null)
            {
                mushroom.DestroyMushroom();
            }
        }

        /// <summary>
        /// Makes sure the extra-target cache exists, then searches it with the same 4f value as the
        /// secret switch lookup, active objects only.
        /// </summary>
        private static BabyDragunJailController FindBabyDragunJail(int id, Vector2 position)
        {
            if (!EnsureExtraTrapLookupCache())
            {
                return null;
            }
            return FindExtraTrapInCache(cachedBabyDragunJails, id, position, 4f, includeInactiveValidScene: false);
        }

        /// <summary>
        /// Only raises the eaten count, so a count at or below the current one changes nothing and
        /// a repeated message cannot undo progress. One eat animation and munch sound play per
        /// increase, however many items it covers; going from 1 to 3 plays them once. Release puffs
        /// at the dragon and destroys the jail. Any non-null jail returns true.
        /// </summary>
        private static bool ApplyBabyDragunJailState(BabyDragunJailController jail, int itemsEaten, bool released)
        {
            if (jail == null)
            {
                return false;
            }
            int beforeEaten = jail.m_itemsEaten;
            if (itemsEaten > beforeEaten)
            {
                jail.m_itemsEaten = itemsEaten;
                if (jail.CagedBabyDragun != null && jail.CagedBabyDragun.spriteAnimator != null)
                {
                    jail.CagedBabyDragun.spriteAnimator.PlayForDuration("baby_dragun_weak_eat", -1f, "baby_dragun_weak_idle", false);
                }
                AkSoundEngine.PostEvent("Play_NPC_BabyDragun_Munch_01", jail.gameObject);
            }
            if (released)
            {
                if (jail.CagedBabyDragun != null)
                {
                    LootEngine.DoDefaultPurplePoof(jail.CagedBabyDragun.WorldCenter, false);
                }
                UnityEngine.Object.Destroy(jail.gameObject);
            }
            return true;
        }

        private static SimpleSecretRoomTrigger FindSimpleSecretSwitch(int id, Vector2 position)
        {
            if (!EnsureExtraTrapLookupCache())
            {
                return null;
            }
            return FindExtraTrapInCache(cachedSimpleSecretSwitches, id, position, 4f, includeInactiveValidScene: false);
        }

        /// <summary>
        /// The switch is removed from its room's interactables even when the room is already open,
        /// so it cannot be used again. The animation and OpenDoor run only for a closed room. It
        /// returns true whenever a secret room is referenced.
        /// </summary>
        private static bool ApplySimpleSecretSwitch(SimpleSecretRoomTrigger sw)
        {
            if (sw == null || sw.referencedSecretRoom == null)
            {
                return false;
            }
            if (sw.parentRoom != null)
            {
                sw.parentRoom.DeregisterInteractable(sw);
            }
            if (!sw.referencedSecretRoom.IsOpen)
            {
                if (sw.spriteAnimator != null)
                {
                    sw.spriteAnimator.Play();
                }
                sw.referencedSecretRoom.OpenDoor();
            }
            return true;
        }

        /// <summary>
        /// One-shot through terminalTrigger and always logged. The first call publishes status 5
        /// with detail 0.
        /// </summary>
        private void PublishInteractableDoor(InteractableDoorController door)
        {
            if (door == null || !sessionStarted || IsClient)
            {
                return;
            }
            int id = EnvironmentId(6, door);
            if (id <= 0)
            {
                return;
            }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = door.transform.position };
                environmentStates[id] = state;
            }
            if (state.terminalTrigger)
            {
                return;
            }
            state.terminalTrigger = true;
            state.kind = 6;
            state.position = door.transform.position;
            state.revision++;
            if (state.revision == 0)
            {
                state.revision = 1;
            }
            LogBoth("Environment publish id=" + id + " kind=6 interactableDoorOpen revision=" + state.revision);
            PublishEnvironmentState(state, 5, 0);
        }

        /// <summary>
        /// Unlike the switch and jail finders, this one also accepts inactive doors in a valid
        /// scene.
        /// </summary>
        private static InteractableDoorController FindInteractableDoor(int id, Vector2 position)
        {
            if (!EnsureExtraTrapLookupCache())
            {
                return null;
            }
            return FindExtraTrapInCache(cachedInteractableDoors, id, position, 4f, includeInactiveValidScene: true);
        }
    }
}
