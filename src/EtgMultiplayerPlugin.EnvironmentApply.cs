/*
 * Keeps doors, secret-room triggers, invisible bridges, the egg item, forge traps, braziers,
 * mine-cart switches and chests in step across a multiplayer session. Host-side publish methods
 * return early unless a session is running and this peer is not a client. They then reuse or
 * create the EnvironmentState stored under the object's EnvironmentId, bump its revision and pass
 * it to PublishEnvironmentState. Find methods turn a network id and position back into a scene
 * object through cached lookups, and Apply and TryReplay methods run the object's own game logic,
 * often with replayingTrap or replayingChestFuse set for the duration of the call.
 * ApplyEnvironmentRequest is the host's handler for a client request: it acks with a status byte
 * and falls back to ReplyEnvironmentTerminalState when the object cannot be used. On a client,
 * ChestKeyInteractPrefix spends a key at once and queues a request, and SettleChestKey refunds or
 * records that key once the host's status arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Opens a closed door with replayingTrap set, restoring the earlier flag value even if
        /// Open throws, so an enclosing replay keeps its flag. An already open door only has a
        /// still-enabled rigidbody turned off. Returns false only for a null door.
        /// </summary>
        private bool ApplyInteractableDoor(InteractableDoorController door)
        {
            if (door == null) { return false; }
            if (!InteractableDoorIsOpen(door))
            {
                bool replayWas = replayingTrap;
                replayingTrap = true;
                try { door.Open(); }
                finally { replayingTrap = replayWas; }
            }
            else if (door.specRigidbody != null && door.specRigidbody.enabled)
            {
                door.specRigidbody.enabled = false;
            }
            return true;
        }

        private void PublishComplexSecretTrigger(ComplexSecretRoomTrigger trigger)
        {
            if (trigger == null || !sessionStarted || IsClient) { return; }
            // Ids of zero or below are not published.
            int id = EnvironmentId(6, trigger);
            if (id <= 0) { return; }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = trigger.transform.position };
                environmentStates[id] = state;
            }
            // The trigger is one-shot: after the first publish, later calls return without bumping
            // the revision again.
            if (state.terminalTrigger) { return; }
            state.terminalTrigger = true;
            state.kind = 6;
            state.position = trigger.transform.position;
            // If the increment wraps to 0, the revision is set to 1, so 0 is never published as a
            // revision.
            state.revision++;
            if (state.revision == 0) { state.revision = 1; }
            LogBoth("Environment publish id=" + id + " kind=" + 6 + " complexSecretOpen revision=" + state.revision);

            PublishEnvironmentState(state, 5, 0);
        }

        /// <summary>
        /// Scans the cached triggers linearly and returns the first one whose scene is valid and
        /// whose referencedSecretRoom is this room. Returns null for a null room, for a cache that
        /// cannot be ensured, or when nothing matches.
        /// </summary>
        private static ComplexSecretRoomTrigger FindComplexSecretTriggerForRoom(SecretRoomManager room)
        {
            if (room == null || !EnsureExtraTrapLookupCache()) { return null; }
            for (int i = 0; i < cachedComplexSecretTriggers.Count; i++)
            {
                ComplexSecretRoomTrigger candidate = cachedComplexSecretTriggers[i];
                if (candidate != null && candidate.gameObject.scene.IsValid()
                    && candidate.referencedSecretRoom == room)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Delegates to FindExtraTrapInCache with 4f and true; FindInvisibleBridge passes the same
        /// 4f but false.
        /// </summary>
        private static ComplexSecretRoomTrigger FindComplexSecretTrigger(int id, Vector2 position)
        {
            if (!EnsureExtraTrapLookupCache()) { return null; }
            return FindExtraTrapInCache(cachedComplexSecretTriggers, id, position,
                4f, true);
        }

        /// <summary>
        /// Removes the trigger from its parent room's interactables, then opens the referenced
        /// secret room's door if it is not already open. The door is opened under the same
        /// save-and-restore replayingTrap guard as ApplyInteractableDoor. Returns false when the
        /// trigger or its room is missing.
        /// </summary>
        private bool ApplyComplexSecretTrigger(ComplexSecretRoomTrigger trigger)
        {
            if (trigger == null || trigger.referencedSecretRoom == null) { return false; }
            if (trigger.parentRoom != null) { trigger.parentRoom.DeregisterInteractable(trigger); }
            if (!trigger.referencedSecretRoom.IsOpen)
            {
                bool replayWas = replayingTrap;
                replayingTrap = true;
                try { trigger.referencedSecretRoom.OpenDoor(); }
                finally { replayingTrap = replayWas; }
            }
            return true;
        }

        /// <summary>
        /// Host step for a bridge: each call moves the per-id generation forward modulo 30,
        /// rebuilds the bridge locally and publishes the encoded generation. There is no terminal
        /// guard, so every call republishes with a new revision. Example: an unseen id starts at 0
        /// and the first call gives generation 1; after 29 the next call gives 0.
        /// </summary>
        private void AdvanceHostInvisibleBridge(InvisibleBridgeMaker bridge)
        {
            if (bridge == null || !sessionStarted || IsClient) { return; }
            int id = EnvironmentId(6, bridge);
            if (id <= 0) { return; }
            int oldGeneration;
            // When the id is missing, TryGetValue leaves oldGeneration at 0.
            invisibleBridgeGeneration.TryGetValue(id, out oldGeneration);
            int generation = (oldGeneration + 1) % 30;
            invisibleBridgeGeneration[id] = generation;
            bridge.RegenerateBridge();
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = bridge.transform.position };
                environmentStates[id] = state;
            }
            state.kind = 6;
            state.position = bridge.transform.position;
            // The encoded generation is both stored in switchDirection and sent as the extra
            // publish value.
            state.switchDirection = EncodeInvisibleBridgeGeneration(generation);
            state.revision++;
            if (state.revision == 0) { state.revision = 1; }
            LogBoth("Environment publish id=" + id + " kind=" + 6 + " invisibleBridgeGen=" + generation + " revision=" + state.revision);

            PublishEnvironmentState(state, 5, state.switchDirection);
        }

        /// <summary>
        /// One-shot like PublishComplexSecretTrigger: terminalTrigger stops any republish. The
        /// value 60 is both stored in switchDirection and passed as the extra publish value.
        /// </summary>
        private void PublishGungeonEggHatched(GungeonEggItem egg)
        {
            if (egg == null || !sessionStarted || IsClient) { return; }
            int id = EnvironmentId(6, egg);
            if (id <= 0) { return; }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 6, position = egg.transform.position };
                environmentStates[id] = state;
            }
            if (state.terminalTrigger) { return; }
            state.terminalTrigger = true;
            state.kind = 6;
            state.position = egg.transform.position;

            state.switchDirection = 60;
            state.revision++;
            if (state.revision == 0) { state.revision = 1; }
            LogBoth("Environment publish id=" + id + " kind=" + 6 + " gungeonEggHatched revision=" + state.revision);

            PublishEnvironmentState(state, 5, 60);
        }

        private static InvisibleBridgeMaker FindInvisibleBridge(int id, Vector2 position)
        {
            if (!EnsureExtraTrapLookupCache()) { return null; }
            return FindExtraTrapInCache(cachedInvisibleBridges, id, position,
                4f, false);
        }

        /// <summary>
        /// Client side: the bridge is rebuilt only when the received generation differs from the
        /// last one applied for this id, so repeated publishes of the same generation rebuild
        /// nothing. Returns true for any non-null bridge, even when nothing changed.
        /// </summary>
        private bool ApplyClientInvisibleBridge(InvisibleBridgeMaker bridge, int id, int gen)
        {
            if (bridge == null) { return false; }
            int current;
            if (invisibleBridgeGeneration.TryGetValue(id, out current) && current == gen) { return true; }
            invisibleBridgeGeneration[id] = gen;
            bridge.RegenerateBridge();
            return true;
        }

        /// <summary>
        /// An exact EnvironmentId match wins at once, even for a broken egg. Otherwise the nearest
        /// unbroken egg within distance 3 (squared 9) is chosen. Example: eggs at distances 2 and
        /// 2.5 give squared values 4 and 6.25, so the first is kept. An egg at 3.1 (9.61) is never
        /// picked by position. Because the test is &lt;=, a later egg at an equal distance replaces
        /// an earlier one.
        /// </summary>
        private static GungeonEggItem FindGungeonEgg(int id, Vector2 position)
        {
            if (!EnsureExtraTrapLookupCache()) { return null; }
            GungeonEggItem nearest = null;
            float bestDistanceSqr = 9f;
            for (int i = 0; i < cachedGungeonEggs.Count; i++)
            {
                GungeonEggItem egg = cachedGungeonEggs[i];
                // Null, transform-less or inactive eggs are never candidates, not even by id.
                if (egg == null || egg.transform == null || !egg.gameObject.activeInHierarchy) { continue; }
                if (EnvironmentId(6, egg) == id) { return egg; }
                if (egg.m_isBroken) { continue; }
                float distanceSqr = ((Vector2)egg.transform.position - position).sqrMagnitude;
                if (distanceSqr <= bestDistanceSqr)
                {
                    bestDistanceSqr = distanceSqr;
                    nearest = egg;
                }
            }
            return nearest;
        }

        /// <summary>
        /// An already broken egg counts as hatched and returns true without calling HatchToDragun.
        /// Otherwise it hatches with replayingTrap set, and the finally block sets the flag to
        /// false even if HatchToDragun throws.
        /// </summary>
        private bool TryReplayGungeonEggHatch(GungeonEggItem egg)
        {
            if (egg == null) { return false; }
            if (egg.m_isBroken) { return true; }
            try
            {
                replayingTrap = true;
                egg.HatchToDragun();
                return true;
            }
            finally
            {
                replayingTrap = false;
            }
        }

        /// <summary>
        /// Thin wrapper over FindFloorTrap on the cached pipes; lookupRefreshAt defaults to NaN and
        /// is passed through unchanged.
        /// </summary>
        private static ForgeFlamePipeController FindFlamePipe(int id, Vector2 position,
            float lookupRefreshAt = float.NaN)
        {
            return FindFloorTrap(cachedFlamePipes, id, position, false, lookupRefreshAt);
        }

        /// <summary>
        /// m_hasBurst is set before the coroutine starts, so a second call returns true without
        /// starting HandleBurst again.
        /// </summary>
        private static bool TryBurstFlamePipe(ForgeFlamePipeController pipe)
        {
            if (pipe == null) { return false; }
            if (pipe.m_hasBurst) { return true; }
            pipe.m_hasBurst = true;
            pipe.StartCoroutine(pipe.HandleBurst());
            return true;
        }

        private static BrazierController FindBrazier(int id, Vector2 position,
            float lookupRefreshAt = float.NaN)
        {
            return FindFloorTrap(cachedBraziers, id, position, false, lookupRefreshAt);
        }

        /// <summary>
        /// Returns true without effect if the brazier is already flipped. Otherwise it records the
        /// flip, removes the brazier from its room's interactables, plays the directional
        /// animation, emits embers and can lay a burning goop line.
        /// </summary>
        private static bool ApplyBrazierFlip(BrazierController brazier, Vector2 dir, bool spawnGoop)
        {
            if (brazier == null) { return false; }
            if (brazier.m_flipped) { return true; }

            // Directions with squared length at most 0.0001 (length 0.01) fall back to right;
            // others are normalized, e.g. (3,4) becomes (0.6,0.8).
            if (dir.sqrMagnitude <= 0.0001f) { dir = Vector2.right; }
            else { dir.Normalize(); }
            brazier.m_flipped = true;
            brazier.m_cachedFlipVector = dir;
            // The flip time comes from realtimeSinceStartup, not from scaled game time.
            brazier.m_flipTime = UnityEngine.Time.realtimeSinceStartup;

            if (GameManager.HasInstance && GameManager.Instance.Dungeon != null)
            {
                RoomHandler room = GameManager.Instance.Dungeon.GetRoomFromPosition(
                    brazier.transform.position.IntXY());
                if (room != null && room.IsRegistered(brazier)) { room.DeregisterInteractable(brazier); }
            }

            if (brazier.spriteAnimator != null && brazier.directionalAnimationInfo != null)
            {
                brazier.spriteAnimator.Play(brazier.directionalAnimationInfo.GetAnimationForVector(dir));
            }
            // The ember burst is skipped at LOW and VERY_LOW shader quality, and between 25 and 39
            // particles are emitted otherwise.
            if (brazier.specRigidbody != null
                && GameManager.Options.ShaderQuality != GameOptions.GenericHighMedLowOption.LOW
                && GameManager.Options.ShaderQuality != GameOptions.GenericHighMedLowOption.VERY_LOW)
            {
                GlobalSparksDoer.DoRandomParticleBurst(
                    UnityEngine.Random.Range(25, 40),
                    brazier.specRigidbody.UnitBottomLeft.ToVector3ZisY(),
                    brazier.specRigidbody.UnitTopRight.ToVector3ZisY(),
                    Vector3.up, 120f, 0.5f, null, null, null,
                    GlobalSparksDoer.SparksType.EMBERS_SWIRLING);
            }

            // Callers pass spawnGoop false to flip without goop. The line starts one unit from the
            // rigidbody center along the normalized BraveUtility.GetMajorAxis(dir) and runs
            // goopLength further, with half of goopWidth as its width. A 1.5 radius circle at the
            // start point is then ignited.
            if (spawnGoop && brazier.specRigidbody != null && brazier.goop != null)
            {
                Vector2 outward = BraveUtility.GetMajorAxis(dir).normalized;
                Vector2 start = brazier.specRigidbody.UnitCenter + outward;
                DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(brazier.goop)
                    .TimedAddGoopLine(start, start + outward * brazier.goopLength,
                        brazier.goopWidth / 2f, brazier.goopTime);
                DeadlyDeadlyGoopManager.IgniteGoopsCircle(start, 1.5f);
            }
            return true;
        }

        /// <summary>
        /// A missing or already disabled rigidbody counts as already broken and returns true.
        /// Disabling the rigidbody is the last visual step, so repeat calls hit that early return.
        /// A flipped brazier with directional break anims uses the animation for its cached flip
        /// vector; any other brazier uses BreakAnimName.
        /// </summary>
        private static bool ApplyBrazierBreak(BrazierController brazier)
        {
            if (brazier == null) { return false; }
            if (brazier.specRigidbody == null || !brazier.specRigidbody.enabled) { return true; }

            bool wasFlipped = brazier.m_flipped;
            Vector2 flip = brazier.m_cachedFlipVector;
            if (brazier.spriteAnimator != null)
            {
                string animName = wasFlipped && brazier.directionalBreakAnims != null
                    ? brazier.directionalBreakAnims.GetAnimationForVector(flip)
                    : brazier.BreakAnimName;
                if (!string.IsNullOrEmpty(animName)) { brazier.spriteAnimator.Play(animName); }
            }
            if (brazier.sprite != null)
            {
                // The sprite is laid flat, 1.25 below ground height, and its depth refreshed so it
                // draws as debris.
                brazier.sprite.IsPerpendicular = false;
                brazier.sprite.HeightOffGround = -1.25f;
                brazier.sprite.UpdateZDepth();
            }
            brazier.specRigidbody.enabled = false;

            RoomHandler room = brazier.transform.position.GetAbsoluteRoom();
            if (room != null && room.IsRegistered(brazier)) { room.DeregisterInteractable(brazier); }
            return true;
        }

        private static MineCartSwitch FindMineCartSwitch(int id, Vector2 position,
            float lookupRefreshAt = float.NaN)
        {
            return FindFloorTrap(cachedMineCartSwitches, id, position, false, lookupRefreshAt);
        }

        /// <summary>
        /// Sets IsUsingAlternateTargets on every PathMover in the switch's room to the given value.
        /// This is an absolute setting, not a toggle, so replaying the same state twice gives the
        /// same result. Returns false when the switch or its room is missing.
        /// </summary>
        private static bool ApplyMineCartSwitchRoomState(MineCartSwitch sw, bool useAlternate)
        {
            if (sw == null) { return false; }
            RoomHandler room = sw.GetAbsoluteParentRoom();
            if (room == null) { return false; }
            List<PathMover> movers = room.GetComponentsInRoom<PathMover>();
            for (int i = 0; i < movers.Count; i++)
            {
                if (movers[i] != null) { movers[i].IsUsingAlternateTargets = useAlternate; }
            }
            return true;
        }

        /// <summary>
        /// Host-only. Nothing is published for statuses that are not fuse statuses, for NPC
        /// personal rewards, for ids of zero or below, or for ids whose carry source is terminal. A
        /// repeat of the last status returns early, and ShouldApplyChestFuseTransition can reject
        /// the change given the chest's broken and open flags and the previous status.
        /// </summary>
        private void PublishChestFuseState(Chest chest, byte status)
        {
            if (chest == null || !sessionStarted || IsClient || !IsChestFuseStatus(status)) { return; }
            if (IsNpcPersonalReward(chest)) { return; }
            int id = EnvironmentId(5, chest);
            if (id <= 0 || IsChestCarrySourceTerminal(id)) { return; }
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState
                {
                    id = id,
                    kind = 5,
                    position = chest.transform.position
                };
                environmentStates[id] = state;
            }
            if (state.lastStatus == status) { return; }
            // A broken chest counts as broken before the terminal step unless the incoming status
            // is 11 itself.
            bool brokenBeforeTerminal = chest.IsBroken && status != 11;
            if (!ShouldApplyChestFuseTransition(brokenBeforeTerminal,
                    chest.IsOpen, state.lastStatus, status))
            {
                return;
            }
            state.kind = 5;
            state.position = chest.transform.position;
            state.fuseChest = chest;
            state.revision++;
            if (state.revision == 0) { state.revision = 1; }
            // Status 11 marks the state destroyed; status 10 sets fuseKillRepublishUntil to three
            // unscaled seconds ahead.
            if (status == 11) { state.destroyed = true; }
            else if (status == 10)
            {
                state.fuseKillRepublishUntil = UnityEngine.Time.unscaledTime
                    + 3f;
            }
            // Fuse publishes are logged only when verboseLogs is on.
            if (verboseLogs)
            {
                LogBoth("Environment publish id=" + id + " kind=" + 5
                    + " fuseStatus=" + status + " revision=" + state.revision);
            }

            PublishEnvironmentState(state, status, 0);
        }

        /// <summary>
        /// Returns true, meaning nothing left to do, for non-fuse statuses or terminal carry
        /// sources. The chest is looked up by FindTruthChest, then FindChestCarrySource, then a
        /// scan of StaticReferenceManager.AllChests by EnvironmentId, and false is returned if all
        /// three fail. Status 9 starts the countdown, status 10 kills the fuse, and any other fuse
        /// status explodes the chest.
        /// </summary>
        private bool TryReplayChestFuse(int id, Vector2 position, byte status)
        {
            if (!IsChestFuseStatus(status) || IsChestCarrySourceTerminal(id)) { return true; }
            Chest chest = FindTruthChest(id) ?? FindChestCarrySource(id, position);
            if (chest == null)
            {
                foreach (Chest candidate in StaticReferenceManager.AllChests)
                {
                    if (candidate != null && EnvironmentId(5, candidate) == id)
                    {
                        chest = candidate;
                        break;
                    }
                }
            }
            if (chest == null) { return false; }
            if (status == 9)
            {
                // A chest that is broken, open or picked up gets no countdown, but the replay
                // still counts as done.
                if (chest.IsBroken || chest.IsOpen || chest.pickedUp) { return true; }
                // The fuse check flag is set before the extantFuse test, even when a fuse already
                // exists and no new countdown starts.
                chest.m_hasBeenCheckedForFuses = true;
                if (chest.extantFuse != null) { return true; }
                chest.TriggerCountdownTimer();
                AkSoundEngine.PostEvent("Play_OBJ_fuse_loop_01", chest.gameObject);
                return true;
            }
            if (status == 10)
            {
                chest.ForceKillFuse();
                AkSoundEngine.PostEvent("stop_obj_fuse_loop_01", chest.gameObject);
                return true;
            }
            if (chest.IsBroken) { return true; }
            // The fuse is killed before the explosion. Success is judged by IsBroken afterwards,
            // and an exception is logged and reported as false.
            chest.ForceKillFuse();
            try
            {
                replayingChestFuse = true;
                chest.ExplodeInSadness();
                return chest.IsBroken;
            }
            catch (Exception ex)
            {
                LogBoth("Chest fuse explode replay failed: " + ex.Message);
                return false;
            }
            finally
            {
                replayingChestFuse = false;
            }
        }

        /// <summary>
        /// m_isCrushing is set before HandleCrush starts, so repeat calls return true without a
        /// second coroutine.
        /// </summary>
        private static bool TryStartCrushDoor(ForgeCrushDoorController door)
        {
            if (door == null) { return false; }
            if (door.m_isCrushing) { return true; }
            door.m_isCrushing = true;
            door.StartCoroutine(door.HandleCrush());
            return true;
        }

        /// <summary>
        /// Host handler for one client request packet. Fields read: int id at offset 8, position
        /// floats at 16 and 20, a selector byte at 24 (5 takes the flip path), kind at 25, damage
        /// flags at 27, damage float at 28 and direction floats at 32 and 36. The return value is
        /// always the status byte that was acked.
        /// </summary>
        private byte ApplyEnvironmentRequest(byte[] packet, int slot, uint txn, PeerHandle source)
        {
            int id = System.BitConverter.ToInt32(packet, 8);
            byte kind = packet[25];
            float damage = System.BitConverter.ToSingle(packet, 28);
            Vector2 position = new Vector2(System.BitConverter.ToSingle(packet, 16),
                System.BitConverter.ToSingle(packet, 20));
            // The requester's slot is recorded as environmentActorSlot, with
            // environmentActorExpiresAt four unscaled seconds ahead.
            environmentActorSlot = slot;
            environmentActorExpiresAt = UnityEngine.Time.unscaledTime + 4f;

            if (packet[24] == 5)
            {
                return ApplyEnvironmentFlipRequest(packet, id, slot, txn, source);
            }

            // For kind 5, OpenChestForClient's 4 (no chest) becomes a terminal reply. So does a 2
            // whose stored state is destroyed or last had status 3 or 7. Every other result is
            // acked as-is, and only 1 counts as applied.
            if (kind == 5)
            {
                if (IsChestCarrySourceTerminal(id))
                {
                    return ReplyEnvironmentTerminalState(id, txn, source);
                }
                byte openStatus = OpenChestForClient(id, position);
                EnvironmentState chestState;
                if (openStatus == 4 || (openStatus == 2 && environmentStates.TryGetValue(id, out chestState)
                    && (chestState.destroyed || chestState.lastStatus == 3
                        || chestState.lastStatus == 7)))
                {
                    return ReplyEnvironmentTerminalState(id, txn, source);
                }
                SendEnvironmentAck(source, openStatus, txn, id, 0f);
                if (openStatus == 1) { environmentRequestsApplied++; }
                return openStatus;
            }
            // Other kinds are resolved through FindEnvironmentObject; an unresolved object gets
            // the terminal reply instead of an error.
            Component component = FindEnvironmentObject(id, kind, position, 4, false);
            if (component == null)
            {
                return ReplyEnvironmentTerminalState(id, txn, source);
            }
            float applied = 0f;
            try
            {
                // An already destroyed major object is acked 2. Damage is capped at 100000, and
                // flag bits 1, 2 and 4 feed the three bool parameters of ApplyDamage in that
                // order.
                if (kind == 2)
                {
                    MajorBreakable major = (MajorBreakable)component;
                    if (major.IsDestroyed)
                    {
                        SendEnvironmentAck(source, 2, txn, id, 0f);
                        return 2;
                    }
                    float before = major.HitPoints;
                    Vector2 direction = new Vector2(System.BitConverter.ToSingle(packet, 32),
                        System.BitConverter.ToSingle(packet, 36));
                    byte damageFlags = packet[27];
                    major.ApplyDamage(Mathf.Min(damage, 100000f), direction,
                        (damageFlags & 1) != 0,
                        (damageFlags & 2) != 0,
                        (damageFlags & 4) != 0);
                    // The applied amount is the hit points actually lost, floored at 0. Example:
                    // 50 before and 20 after gives 30.
                    applied = Mathf.Max(0f, before - major.HitPoints);
                }
                else if (kind == 1)
                {
                    // A minor object that is already broken acks 2; otherwise breaking it counts
                    // as 1 applied.
                    MinorBreakable minor = (MinorBreakable)component;
                    if (minor.IsBroken)
                    {
                        SendEnvironmentAck(source, 2, txn, id, 0f);
                        return 2;
                    }
                    minor.Break();
                    applied = 1f;
                }
                else if (kind == 3)
                {
                    ((BreakableObject)component).Break();
                    applied = 1f;
                }
                else
                {
                    // Any kind other than 1, 2 or 3 reaching this point is refused with status 3.
                    SendEnvironmentAck(source, 3, txn, id, 0f);
                    return 3;
                }
            }
            catch (Exception ex)
            {
                LogBoth("Environment request failed: " + ex.Message);
                // A thrown exception while applying is logged and acked as 3.
                SendEnvironmentAck(source, 3, txn, id, 0f);
                return 3;
            }
            environmentRequestsApplied++;
            SendEnvironmentAck(source, 1, txn, id, applied);
            return 1;
        }

        /// <summary>
        /// Decides whether a request can be answered without applying anything. Kind 5 depends only
        /// on the carry-source terminal check, and kind 4 never qualifies. For other kinds an
        /// indexed object answers from its own broken or destroyed state before any stored state is
        /// read, so a live indexed object wins over a destroyed EnvironmentState. A non-expired
        /// missing mark also answers and bumps environmentNoWorkMissingCache.
        /// </summary>
        private bool EnvironmentRequestAnswersWithoutWork(int id, byte kind)
        {
            if (kind == 5)
            {
                return IsChestCarrySourceTerminal(id);
            }
            if (kind == 4)
            {
                return false;
            }
            Component indexed;
            if (environmentIndex.TryGetValue(id, out indexed))
            {
                MinorBreakable minor = indexed as MinorBreakable;
                if (minor != null) { return minor.IsBroken; }
                MajorBreakable major = indexed as MajorBreakable;
                return major != null && major.IsDestroyed;
            }
            EnvironmentState state;
            if (environmentStates.TryGetValue(id, out state) && state.destroyed)
            {
                return true;
            }
            float expiresAt;
            if (environmentIndexMissingUntil.TryGetValue(id, out expiresAt)
                && UnityEngine.Time.unscaledTime < expiresAt)
            {
                environmentNoWorkMissingCache++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replies for an id that cannot be worked on. A destroyed stored state is republished with
        /// status 1 and acked 2. A stored state whose last status was 3 or 7 is republished with
        /// that status and acked 2. Any other stored state is acked 3. Without a stored state, a
        /// broken or destroyed indexed object gets a synthesized state; anything else is acked 4.
        /// The return value always matches the ack.
        /// </summary>
        private byte ReplyEnvironmentTerminalState(int id, uint txn, PeerHandle source)
        {
            EnvironmentState state;
            if (environmentStates.TryGetValue(id, out state))
            {
                if (!state.destroyed)
                {
                    if (state.lastStatus == 3 || state.lastStatus == 7)
                    {
                        PublishEnvironmentState(state, state.lastStatus, 0);
                        SendEnvironmentAck(source, 2, txn, id, 0f);
                        return 2;
                    }
                    environmentUnknownReplies++;
                    EnvironmentLogThrottled("unknown-reply",
                        "Environment request for a non-terminal missing id=" + id);
                    SendEnvironmentAck(source, 3, txn, id, 0f);
                    return 3;
                }
                environmentTerminalReplies++;
                PublishEnvironmentState(state, 1, 0);
                SendEnvironmentAck(source, 2, txn, id, 0f);
                return 2;
            }
            Component indexed;
            if (environmentIndex.TryGetValue(id, out indexed) && EnvironmentIndexedTerminal(indexed))
            {
                // The synthesized state gets kind 2 for a MajorBreakable and 1 otherwise, revision
                // 1 and status 1, and is stored so the next request for this id takes the
                // stored-state branch.
                EnvironmentState synthesized = new EnvironmentState();
                synthesized.id = id;
                synthesized.kind = indexed is MajorBreakable
                    ? (byte)2 : (byte)1;
                synthesized.position = indexed != null ? (Vector2)indexed.transform.position : Vector2.zero;
                synthesized.destroyed = true;
                synthesized.lastStatus = 1;
                synthesized.revision = 1;
                environmentStates[id] = synthesized;
                environmentTerminalReplies++;
                EnvironmentLogThrottled("synthesized-terminal",
                    "Environment synthesized terminal id=" + id + " kind=" + synthesized.kind
                    + " txn=" + txn + " revision=" + synthesized.revision);
                PublishEnvironmentState(synthesized, 1, 0);
                SendEnvironmentAck(source, 2, txn, id, 0f);
                return 2;
            }
            environmentResolveBusyReplies++;
            EnvironmentLogThrottled("resolve-busy",
                "Environment request for an id not resolvable this frame=" + id);
            SendEnvironmentAck(source, 4, txn, id, 0f);
            return 4;
        }

        /// <summary>
        /// A null component and any type other than MinorBreakable or MajorBreakable count as not
        /// terminal.
        /// </summary>
        private static bool EnvironmentIndexedTerminal(Component indexed)
        {
            if (indexed == null) { return false; }
            MinorBreakable minor = indexed as MinorBreakable;
            if (minor != null) { return minor.IsBroken; }
            MajorBreakable major = indexed as MajorBreakable;
            return major != null && major.IsDestroyed;
        }

        /// <summary>
        /// Returns 4 when no chest is found and 2 when it is already picked up, open, broken,
        /// sealed or lock-broken. Returns 3 when there is no primary player or Open throws. A
        /// locked chest is unlocked first and then opened as the host's primary player.
        /// </summary>
        private byte OpenChestForClient(int id, Vector2 position)
        {
            Chest chest = FindTruthChest(id) ?? FindChestCarrySource(id, position);
            if (chest == null) { return 4; }
            if (chest.pickedUp || chest.IsOpen || chest.IsBroken || chest.IsSealed || chest.IsLockBroken)
            {
                return 2;
            }

            GameManager game = GameManager.Instance;
            PlayerController player = game != null ? game.PrimaryPlayer : null;
            if (player == null) { return 3; }
            try
            {
                bool wasLocked = chest.IsLocked;
                if (wasLocked) { chest.Unlock(); }
                PrepareRatChestBeforeClientOpen(chest);
                chest.Open(player);
                // After Open, the result is 1 only if the chest was picked up or glitched, or was
                // locked and is now a mimic. Example: an unlocked chest that stays unpicked and
                // unglitched returns 2.
                if (!chest.pickedUp && !chest.IsGlitched)
                {
                    if (!wasLocked || !ChestBecameMimic(chest))
                    {
                        return 2;
                    }
                }
                LogBoth("Chest opened for remote participant id=" + id);
                return 1;
            }
            catch (Exception ex)
            {
                LogBoth("Chest request failed: " + ex.Message);
                return 3;
            }
        }

        /// <summary>
        /// When a player already owns the single forced reward of a RAT chest, the forced
        /// contents are cleared and the chest falls back to the gun or item loot table
        /// before it is opened.
        /// </summary>
        private static void PrepareRatChestBeforeClientOpen(Chest chest)
        {
            // The chest is left unchanged unless it is a RAT chest with exactly one forced content
            // id and the game manager, player list and reward manager all exist.
            if (chest == null || chest.ChestIdentifier != Chest.SpecialChestIdentifier.RAT
                || chest.forceContentIds == null || chest.forceContentIds.Count != 1
                || !GameManager.HasInstance || GameManager.Instance == null
                || GameManager.Instance.AllPlayers == null
                || GameManager.Instance.RewardManager == null)
            {
                return;
            }
            foreach (PlayerController candidate in GameManager.Instance.AllPlayers)
            {
                if (candidate != null && candidate.HasPickupID(chest.forceContentIds[0]))
                {
                    chest.forceContentIds.Clear();
                    // Random.value picks between the gun and item tables with roughly even odds.
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        chest.ChestType = Chest.GeneralChestType.WEAPON;
                        chest.lootTable.lootTable = GameManager.Instance.RewardManager.GunsLootTable;
                    }
                    else
                    {
                        chest.ChestType = Chest.GeneralChestType.ITEM;
                        chest.lootTable.lootTable = GameManager.Instance.RewardManager.ItemsLootTable;
                    }
                    // The switch happens at most once, on the first player found owning the forced
                    // reward.
                    return;
                }
            }
        }

        private static bool ChestBecameMimic(Chest chest)
        {
            // A null chest is counted as a mimic.
            return chest == null || chest.IsMimic;
        }

        // Harmony prefix for a client opening a locked chest with a key: the key is spent
        // locally at once, a request is queued to the host, and the spend is held in escrow
        // until the host answers.
        public static bool ChestKeyInteractPrefix(Chest __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Returning true lets the game's own interaction run; this happens outside a client
            // session, during environment replay, or for NPC personal reward chests.
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted
                || plugin.replayingEnvironment || __instance == null
                || NpcPersonalSource(__instance) != null) { return true; }
            int id = EnvironmentId(5, __instance);
            // Returning false skips the game's interaction. A terminal carry source, or a key
            // already in escrow for the same chest, blocks a second spend.
            if (plugin.IsChestCarrySourceTerminal(id)) { return false; }
            foreach (ChestKeyEscrow existing in plugin.chestKeyEscrows.Values)
            {
                if (existing.id == id) { return false; }
            }
            // Chests that are unlocked, sealed or lock-broken go through normal interaction.
            if (!__instance.IsLocked || __instance.IsSealed || __instance.IsLockBroken) { return true; }
            // Chests that are already picked up, open or broken are swallowed, and so is any chest
            // that DrillChestInteractPrefix rejects.
            if (__instance.pickedUp || __instance.IsOpen || __instance.IsBroken
                || !DrillChestInteractPrefix(__instance)) { return false; }
            PlayerConsumables payer = __0.carriedConsumables;
            bool ratKey = __instance.ChestIdentifier == Chest.SpecialChestIdentifier.RAT;
            // A RAT chest needs a Resourceful Rat key. Other chests are left to the game with
            // infinite keys, with a hidden or missing lock animator, or with no key bullets.
            if (ratKey)
            {
                if (payer.ResourcefulRatKeys <= 0) { return true; }
            }
            else if (payer.InfiniteKeys || __instance.LockAnimator == null
                || !__instance.LockAnimator.renderer.enabled || payer.KeyBullets <= 0)
            {
                return true;
            }
            // With no id, no ready connection, or 256 queued sends, the interaction is dropped
            // before any key is spent.
            if (id <= 0 || !plugin.ChestRequestConnectionReady
                || plugin.pendingEnvironmentSends.Count >= 256)
            {
                return false;
            }
            Vector2 chestPosition = __instance.transform.position;
            if (!IsFinite(chestPosition.x) || !IsFinite(chestPosition.y)) { return false; }
            // The transaction counter skips 0 on wrap, so 0 is never used as a txn.
            uint txn = ++plugin.environmentRequestCounter;
            if (txn == 0) { txn = ++plugin.environmentRequestCounter; }
            // The request asks for kind 5 with damage 1, a zero direction and no damage flags.
            plugin.pendingEnvironmentSends.Add(plugin.BuildEnvironmentRequestPacket(id,
                5, 1f, chestPosition, txn,
                Vector2.zero, false, false, false));
            plugin.environmentSendsPaced++;
            plugin.chestKeyEscrows.Add(txn, new ChestKeyEscrow
                {
                    id = id,
                    payer = payer,
                    ratKey = ratKey,
                    queuedAt = UnityEngine.Time.unscaledTime
                });
            // The key is taken only after the request is queued and the escrow recorded, so every
            // spent key has an entry for SettleChestKey.
            if (ratKey) { payer.ResourcefulRatKeys -= 1; }
            else { payer.KeyBullets -= 1; }
            return false;
        }

        /// <summary>
        /// An unknown txn is ignored and the entry is removed before acting, so a duplicate ack
        /// settles a key only once.
        /// </summary>
        private void SettleChestKey(uint txn, byte status)
        {
            ChestKeyEscrow escrow;
            if (!chestKeyEscrows.TryGetValue(txn, out escrow)) { return; }
            chestKeyEscrows.Remove(txn);
            if (status != 1)
            {
                // Not granted: the key goes back to its payer.
                escrow.Refund();
                return;
            }
            // Granted: a regular key is recorded in the stats; a Rat key is not.
            if (!escrow.ratKey)
            {
                GameStatsManager.Instance.RegisterStatChange(TrackedStats.KEYS_BOUGHT, 1f);
            }
        }

        /// <summary>
        /// True only when the session has started, the transport is ready, a manual peer exists,
        /// the link is Connected and this peer has a nonzero slot.
        /// </summary>
        private bool ChestRequestConnectionReady
        {
            get
            {
                return sessionStarted && TransportReady && HasManualPeer
                    && link == LinkState.Connected && mySlot != 0;
            }
        }

        /// <summary>
        /// True while the key spent under this txn is still waiting for the host's answer.
        /// </summary>
        private bool HasChestKeyEscrow(uint txn)
        {
            return chestKeyEscrows.ContainsKey(txn);
        }
    }
}
