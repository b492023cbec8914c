/*
 * Keeps room challenges consistent across a multiplayer session: hits on friendly-fire shots,
 * challenge placeables such as flame traps, curse pots and forge hammers, and the slowdown when a
 * challenge is revealed. The host spawns placeables, snapshots their state and broadcasts it in
 * batched world packets. Clients build or update local copies from those packets, and Harmony
 * prefixes and transpilers stop client traps from timing themselves. Friendly-fire arms live in
 * challengeFriendlyFireArmed under a ulong key, and each reported hit advances the arm and sends
 * it again. InstallRoomChallengePlaceableHooks and InstallPersonalChallengeRevealHooks must run
 * before any challenge starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using FullInspector;
using FullSerializer;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
  public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
    /// <summary>
    /// Applies a reported hit to an armed shot. If the projectile is local, the hit count and
    /// impact flag are written onto it through reflected fields. A stopping hit (flag bit 4 clear)
    /// builds a collision and kills the projectile, then returns without re-arming. A piercing hit
    /// marks the projectile pierced and spends one penetration. With no local projectile, only
    /// piercing hits count: pierces and damage are recomputed, and the arm is sent again for the
    /// next hit index.
    /// </summary>
    void ChallengeFriendlyFireAdvanceOwnerShot(ulong key, ChallengeFriendlyFireWire.Event value) {
      ChallengeFriendlyFireArmedShot arm;
      if (!challengeFriendlyFireArmed.TryGetValue(key, out arm)) return;
      var owner = ChallengeFriendlyFireFindLocalShot(value.OwnerSlot, value.ShotId);
      // Bit 4 of the event flags marks a hit the shot passes through; without it the hit ends the
      // shot.
      bool hit = (value.Flags & 4) != 0;
      if (owner != null) {
        int completed = (int)ChallengeFriendlyFireHitCountField.GetValue(owner);
        ChallengeFriendlyFireHitCountField.SetValue(owner, completed + 1);
        ChallengeFriendlyFireImpactedField.SetValue(owner, true);
        if (!hit) {
          SpeculativeRigidbody otherBody;
          // If the victim slot has no registered body, otherBody stays null and the other collider
          // below is null too.
          remoteTargetBodies.TryGetValue(value.VictimSlot, out otherBody);
          var collision = CollisionData.Pool.Allocate();
          var ownerVelocity = new Vector2(
            value.Source.VelocityX,
            value.Source.VelocityY);
          collision.Contact = new Vector2(value.ContactX, value.ContactY);
          // The normal points against the shot's travel direction; a zero velocity gives a zero
          // normal.
          collision.Normal = -ownerVelocity.normalized;
          collision.MyRigidbody = owner.specRigidbody;
          collision.OtherRigidbody = otherBody;
          collision.MyPixelCollider = owner.specRigidbody.PrimaryPixelCollider;
          collision.OtherPixelCollider =
            otherBody != null ? otherBody.HitboxPixelCollider : null;
          // The owner is moved by the pixel offset from its own centre to the centre reported in
          // the event.
          collision.NewPixelsToMove = PhysicsEngine.UnitToPixel(
            new Vector2(value.CenterX, value.CenterY) -
            owner.specRigidbody.UnitCenter);
          ChallengeFriendlyFireDeathMethod.Invoke(owner, new object[] { collision, true });
          // The pooled collision is returned once the death call finishes, and the finished shot
          // is not armed again.
          CollisionData.Pool.Free(ref collision);
          return;
        } else {
          ChallengeFriendlyFirePiercedField.SetValue(owner, true);
          // Only shots that would normally stop on rigidbodies spend penetration.
          if (!owner.BulletScriptSettings.surviveRigidbodyCollisions) {
            var pierce = owner.GetComponent<PierceProjModifier>();
            // Penetration drops only while it is above zero, so it never goes negative here.
            if (pierce != null &&
                pierce.BeastModeLevel !=
                  PierceProjModifier.BeastModeStatus.BEAST_MODE_LEVEL_ONE &&
                !pierce.preventPenetrationOfActors &&
                pierce.penetration > 0) {
              pierce.penetration--;
            }
          }
        }
      } else {
        // A stopping hit on a shot with no local projectile needs no local change and no new arm.
        if (!hit) return;
        arm.NativeHitCount++;
        // int.MaxValue stands for unlimited pierces and is never counted down.
        if (arm.RemainingPierces != int.MaxValue)
          arm.RemainingPierces--;
        arm.Damage = ChallengeFriendlyFireRules.PlayerHitDamage(
          arm.BaseDamage,
          true,
          arm.NativeHitCount,
          GameManager.Instance.PierceDamageScaling);
        // ~4 is the int -5, and unchecked lets it narrow to the byte mask 251, which clears bit 4.
        // The bit is set again only while pierces remain. For example, RemainingPierces going from
        // 1 to 0 leaves the bit clear, so the next hit stops the shot.
        arm.Flags &= unchecked((byte)~4);
        if (arm.RemainingPierces > 0)
          arm.Flags |= 4;
      }
      // The arm now waits for the hit after the reported one. Resetting the claim, pending flag
      // and arm time makes it act as a fresh arm when it is sent.
      arm.HitIndex = value.HitIndex + 1;
      arm.ClaimSent = false;
      arm.HitPending = false;
      arm.NextArmAt = 0;
      ChallengeFriendlyFireSendArm(arm);
    }
    /// <summary>
    /// Scans localPlayerShots in a straight line for the projectile whose frame id and owner lease
    /// slot both match. Entries with a null frame or lease are skipped, and null is returned when
    /// nothing matches.
    /// </summary>
    Projectile ChallengeFriendlyFireFindLocalShot(int ownerSlot, uint shotId) {
      foreach (var item in localPlayerShots) {
        if (item.Value != null && item.Value.frame != null &&
            item.Value.frame.id == shotId &&
            item.Value.ownerLease != null &&
            item.Value.ownerLease.slot == ownerSlot) {
          return item.Key;
        }
      }
      return null;
    }
    /// <summary>
    /// Kills the matching local projectile in mid-air; does nothing if no projectile matches.
    /// </summary>
    void ChallengeFriendlyFireStopLocalShot(int ownerSlot, uint shotId) {
      var projectile = ChallengeFriendlyFireFindLocalShot(ownerSlot, shotId);
      if (projectile != null) {
        projectile.DieInAir(false, true, true, false);
      }
    }
    /// <summary>
    /// The key goes into endedTeammateShots before the arm and the teammate visual are removed.
    /// </summary>
    void ChallengeFriendlyFireFinishShot(ulong key) {
      endedTeammateShots.Add(key);
      ChallengeFriendlyFireForget(key);
      DestroyTeammateShot(key, null);
    }
    /// <summary>
    /// When the visual ends, a last arm is sent while the source projectile is still set. The arm
    /// stays in the dictionary, marked VisualEnded, so later hit reports can still advance it.
    /// </summary>
    void ChallengeFriendlyFireVisualEnded(ulong key) {
      ChallengeFriendlyFireArmedShot arm;
      if (!challengeFriendlyFireArmed.TryGetValue(key, out arm)) return;
      if (arm.SourceProjectile != null)
        ChallengeFriendlyFireSendArm(arm);
      arm.SourceProjectile = null;
      arm.VisualEnded = true;
    }
    void ChallengeFriendlyFireForget(ulong key) {
      challengeFriendlyFireArmed.Remove(key);
    }
    /// <summary>
    /// Empties every friendly-fire table and zeroes the goop scan time. Nothing carries over to the
    /// next session.
    /// </summary>
    void ClearChallengeFriendlyFire() {
      challengeFriendlyFireArmed.Clear();
      challengeFriendlyFireResults.Clear();
      challengeFriendlyFireRequests.Clear();
      challengeFriendlyFireDeliveries.Clear();
      challengeFriendlyFireDepartedRecipients.Clear();
      challengeFriendlyFireTickKeys.Clear();
      challengeFriendlyFireBlankCapture.Clear();
      friendlyFireGoops.Clear();
      friendlyFireGoopScanAt = 0;
      friendlyFireUnresolved.Clear();
      friendlyFireUnresolvedOrder.Clear();
    }
    /// <summary>
    /// The hammer prefix has Priority.Last, so it runs after other prefixes and sees their decision
    /// in __runOriginal. Trap Update gets both a prefix and a transpiler that replaces its
    /// PlayerIsNearRoom check. TriggerTrap and the trap state setter are hooked so that only the
    /// host changes and publishes trap state.
    /// </summary>
    void InstallRoomChallengePlaceableHooks(Harmony harmony) {
      var type = typeof(EtgMultiplayerPlugin);
      harmony.Patch(AccessTools.Method(
        typeof(HammerTimeChallengeModifier),
        "Start"), prefix: new HarmonyMethod(
        type,
        "RoomChallengeHammerStartPrefix") { priority = Priority.Last });
      harmony.Patch(AccessTools.Method(typeof(BasicTrapController), "Start"),
        postfix: new HarmonyMethod(type,
          "RoomChallengeTrapStartPostfix"));
      harmony.Patch(AccessTools.Method(typeof(BasicTrapController), "Update"),
        prefix: new HarmonyMethod(type,
          "RoomChallengeTrapUpdatePrefix"),
        transpiler: new HarmonyMethod(type,
          "RoomChallengeTrapNearTranspiler"));
      harmony.Patch(AccessTools.Method(typeof(BasicTrapController),
          "TriggerTrap"),
        prefix: new HarmonyMethod(type,
          "RoomChallengeTrapTriggerPrefix"));
      harmony.Patch(ChallengeTrapSetState,
        postfix: new HarmonyMethod(type,
          "RoomChallengeTrapStatePostfix"));
      harmony.Patch(AccessTools.Method(typeof(GoopPlaceable), "PlayerEntered"),
        prefix: new HarmonyMethod(type,
          "RoomChallengeGoopEnteredPrefix"));
    }
    /// <summary>
    /// Runs on the host. It instantiates the prefab in the binding's room, builds the wire record
    /// and registers the placeable by id, and by trap when it has one. The dictionary indexer
    /// throws if the modifier has no binding. It returns null without registering anything when
    /// instantiation yields no object.
    /// </summary>
    GameObject SpawnRoomChallengePlaceable(ChallengeModifier modifier,
                                           DungeonPlaceable prefab,
                                           IntVector2 location,
                                           byte kind) {
      var binding = challengeModifierBindings[modifier];
      int variant;
      var instance = prefab.InstantiateObject(
        binding.Group.Room,
        location,
        out variant);
      if (instance == null)
        return null;
      var item = new ChallengePlaceable {
        Room = binding.Group.Room,
        Instance = instance,
        Record = new ChallengePlaceableWire.Record {
          Id = ++nextChallengePlaceable,
          Room = NetworkRoomKey(binding.Group.Room.area.basePosition),
          Generation = binding.Group.Generation,
          CatalogId = binding.CatalogId,
          Variant = (ushort)variant,
          Type = kind,
          Mode = (byte)binding.Group.Manager.ChallengeMode,
          LocationX = location.x,
          LocationY = location.y
        },
        Trap = instance.GetComponent<BasicTrapController>(),
        Minor = instance.GetComponent<MinorBreakable>(),
        Hammer = instance.GetComponent<ForgeHammerController>()
      };
      challengePlaceables.Add(item.Record.Id, item);
      if (item.Trap != null)
        challengeFlameTraps.Add(item.Trap, item);
      if (item.Minor != null) FreezeEnvironmentId(1, item.Minor);
      if (item.Hammer != null) {
        var hammerModifier = (HammerTimeChallengeModifier)(object)modifier;
        item.Hammer.MinTimeBetweenAttacks = hammerModifier.MinTimeBetweenAttacks;
        item.Hammer.MaxTimeBetweenAttacks = hammerModifier.MaxTimeBetweenAttacks;
        item.Hammer.PlacedPosition =
          location + item.Room.area.basePosition;
        RegisterForgeHammer(item.Hammer, item.Room, true);
        ForgeHammerBinding hammer = forgeHammers[item.Hammer];
        // Hammer ids are ushort and start at 1 after the counter is zeroed. The id goes into the
        // record so clients bind the same hammer.
        hammer.Id = nextForgeHammerId = (ushort)(nextForgeHammerId + 1);
        forgeHammerIds.Add(hammer.Id, hammer);
        item.Record.HammerId = hammer.Id;
        item.Hammer.Activate();
      }
      return instance;
    }
    /// <summary>
    /// Replaces the hammer modifier's Start for challenges that belong to a group. It always
    /// returns false for those, so the native Start never runs. Only the host spawns the hammer, at
    /// the room epicenter with kind 3, and only if no earlier prefix cancelled the call. Ungrouped
    /// modifiers run natively.
    /// </summary>
    public static bool RoomChallengeHammerStartPrefix(
        HammerTimeChallengeModifier __instance, bool __runOriginal) {
      var group = ChallengeGroupFor(__instance);
      if (group == null) return true;
      if (__runOriginal && !Instance.IsClient)
        Instance.SpawnRoomChallengePlaceable(__instance,
          __instance.HammerPlaceable, group.Room.Epicenter,
          3);
      return false;
    }
    /// <summary>
    /// Marks native Start as done. On clients the latest received record is then applied, because
    /// trap state is skipped until NativeStarted is set.
    /// </summary>
    public static void RoomChallengeTrapStartPostfix(BasicTrapController __instance) {
      ChallengePlaceable item;
      if (Instance != null &&
          Instance.challengeFlameTraps.TryGetValue(__instance, out item)) {
        item.NativeStarted = true;
        if (Instance.IsClient)
          Instance.ApplyRoomChallengePlaceable(item);
      }
    }
    /// <summary>
    /// Returning false on clients for synced traps cancels the native trigger entirely.
    /// </summary>
    public static bool RoomChallengeTrapTriggerPrefix(
        BasicTrapController __instance) {
      // Activation time is host-owned. A client must never make local gameplay
      // decisions that can disagree with the next synchronized phase packet.
      return Instance == null || !Instance.IsClient ||
        !Instance.challengeFlameTraps.ContainsKey(__instance);
    }
    /// <summary>
    /// On clients, cancels PlayerEntered for goop placeables that were created from challenge
    /// records. It scans all placeables in a straight line.
    /// </summary>
    public static bool RoomChallengeGoopEnteredPrefix(GoopPlaceable __instance) {
      if (Instance == null || !Instance.IsClient) return true;
      foreach (var item in Instance.challengePlaceables.Values) {
        if (item.Instance == __instance.gameObject) return false;
      }
      return true;
    }
    /// <summary>
    /// On clients this replaces Update for synced traps, which always return false, so native
    /// timing never runs. Damage is applied only after native Start, while the record phase is 2,
    /// while the game is unpaused, and only for footprint damage. Phase and timers come only from
    /// packets.
    /// </summary>
    public static bool RoomChallengeTrapUpdatePrefix(BasicTrapController __instance) {
      ChallengePlaceable item;
      if (Instance == null || !Instance.IsClient ||
          !Instance.challengeFlameTraps.TryGetValue(__instance, out item))
        return true;
      if (!item.NativeStarted || item.Record.Phase != 2
          || Time.timeScale == 0 ||
          __instance.damageMethod != BasicTrapController.DamageMethod.PlaceableFootprint)
        return false;
      var body = (SpeculativeRigidbody)ChallengeTrapFootprint.Invoke(
        __instance, null);
      // && binds tighter than ||, so damagesFlyingPlayers alone is enough to allow damage to a
      // body found on the footprint.
      if (body != null && (body.spriteAnimator.QueryGroundedFrame() &&
          (body.gameActor == null || !body.gameActor.IsFlying) ||
          __instance.damagesFlyingPlayers)) {
        ChallengeTrapDamage.Invoke(__instance, new object[] { body });
      }
      return false;
    }
    /// <summary>
    /// Rewrites each PlayerIsNearRoom call into a static call that also gets the trap. Ldarg_0 is
    /// inserted just before the call, so the stack holds manager, room, trap. The call's labels
    /// move to the inserted load, so branches that targeted the call still push the trap first.
    /// </summary>
    public static IEnumerable<CodeInstruction> RoomChallengeTrapNearTranspiler(
        IEnumerable<CodeInstruction> instructions) {
      var near = AccessTools.Method(typeof(GameManager), "PlayerIsNearRoom");
      foreach (var instruction in instructions) {
        if (instruction.Calls(near)) {
          var manager = new CodeInstruction(OpCodes.Ldarg_0);
          manager.labels.AddRange(instruction.labels);
          instruction.labels.Clear();
          yield return manager;
          instruction.opcode = OpCodes.Call;
          instruction.operand = AccessTools.Method(
            typeof(EtgMultiplayerPlugin), "RoomChallengeTrapNearRoom");
        }
        yield return instruction;
      }
    }
    /// <summary>
    /// Returns true when a local player is near the room. It returns false before a session starts.
    /// On the host, synced traps and timer-triggered non-projectile traps also count as near when a
    /// remote player's room is the room or connects to it. On clients, only unsynced timer traps
    /// outside the Ready state stay active.
    /// </summary>
    public static bool RoomChallengeTrapNearRoom(
        GameManager manager, RoomHandler room, BasicTrapController trap) {
      if (manager.PlayerIsNearRoom(room)) return true;
      var plugin = Instance;
      bool playerTrap = trap != null && !(trap is ProjectileTrapController) &&
        trap.triggerMethod == BasicTrapController.TriggerMethod.Timer;
      if (plugin == null || !plugin.sessionStarted || trap == null) return false;
      if (plugin.IsClient)
        return playerTrap && trap.m_state != BasicTrapController.State.Ready &&
          !plugin.challengeFlameTraps.ContainsKey(trap);
      if (!plugin.challengeFlameTraps.ContainsKey(trap) && !playerTrap)
        return false;
      foreach (var peer in plugin.remotePlayers.Values) {
        var peerRoom = plugin.ResolveRemoteRoom(peer);
        if (peerRoom == room || (peerRoom != null &&
            peerRoom.connectedRooms.Contains(room)))
          return true;
      }
      return false;
    }
    /// <summary>
    /// Zeroing PublishAt makes the host publish this trap on the next tick after any state change.
    /// </summary>
    public static void RoomChallengeTrapStatePostfix(BasicTrapController __instance) {
      ChallengePlaceable item;
      if (Instance != null && !Instance.IsClient &&
          Instance.challengeFlameTraps.TryGetValue(__instance, out item)) {
        item.PublishAt = 0;
      }
    }
    /// <summary>
    /// Runs on the host. Every placeable that is due is snapshotted. A missing instance sets flag
    /// 1, a broken minor sets flag 4, and a script-triggered trap sets flag 2. Unflagged traps
    /// republish every 0.05 s, everything else every 0.75 s. Records go out 19 per packet, each
    /// packet with its own sequence; for example, 45 due records are sent as 19, 19 and 7.
    /// </summary>
    void TickRoomChallengePlaceables() {
      if (!sessionStarted || !CanCreateEnemyDummies() || IsClient) return;
      // The shared scratch list is cleared first so no records from the previous tick are sent.
      var records = challengePlaceableSendScratch;
      records.Clear();
      foreach (var item in challengePlaceables.Values) {
        if (Time.unscaledTime < item.PublishAt) continue;
        var record = item.Record;
        if (item.Instance == null) {
          record.Flags |= 1;
        } else {
          var position = item.Instance.transform.position;
          record.X = position.x; record.Y = position.y; record.Z = position.z;
          if (item.Minor != null && item.Minor.IsBroken)
            record.Flags |= 4;
          if (item.Trap != null) {
            record.Phase = (byte)item.Trap.m_state;
            record.StateTimer = item.Trap.m_stateTimer;
            record.TriggerTimer = item.Trap.m_triggerTimer;
            record.DisabledTimer = item.Trap.m_disabledTimer;
            if (item.Trap.triggerMethod ==
                BasicTrapController.TriggerMethod.Script)
              record.Flags |= 2;
          }
        }
        records.Add(record);
        item.PublishAt = Time.unscaledTime +
          (item.Trap != null && record.Flags == 0 ? .05f : .75f);
      }
      if (records.Count == 0) return;
      for (int offset = 0; offset < records.Count;
           offset += 19) {
        BroadcastWorldPacket(ChallengePlaceableWire.Write(
          ++challengePlaceableSequence,
          WireRevision,
          records,
          offset,
          Math.Min(19, records.Count - offset)));
      }
    }
    /// <summary>
    /// Reads the sequence from byte 8 and the record count from byte 6. Known ids take the record
    /// only from a newer packet. Unknown ids are resolved to a room, a manager prefab (Mode 2 picks
    /// the mega manager), a catalog modifier and a prefab matching Type 1, 2 or 3. Any failure
    /// skips the record without registering it.
    /// </summary>
    void HandleRoomChallengePlaceables(byte[] packet) {
      if (!CanCreateEnemyDummies()) return;
      uint sequence = BitConverter.ToUInt32(packet, 8);
      bool hammerStateChanged = false;
      for (int i = 0; i < packet[6]; i++) {
        var record = ChallengePlaceableWire.Read(packet, i);
        ChallengePlaceable item;
        if (challengePlaceables.TryGetValue(record.Id, out item)) {
          // All records in a packet share its sequence, so a packet no newer than the last one
          // applied to this id is ignored.
          if (sequence <= item.Sequence) continue;
          item.Record = record;
          item.Sequence = sequence;
          ApplyRoomChallengePlaceable(item);
          continue;
        }
        var room = GameManager.Instance.Dungeon.data.rooms.Find(
          candidate => NetworkRoomKey(candidate.area.basePosition) == record.Room);
        if (room == null) continue;
        var path = record.Mode == 2 ?
          "Global Prefabs/_ChallengeMegaManager" :
          "Global Prefabs/_ChallengeManager";
        var manager = ((GameObject)BraveResources.Load(path, ".prefab"))
          .GetComponent<ChallengeManager>();
        var modifiers = RoomChallengeCatalog(manager);
        if (record.CatalogId >= modifiers.Count) continue;
        var modifier = modifiers[record.CatalogId];
        var prefab = record.Type == 1 &&
            modifier is FlameTrapChallengeModifier
          ? ((FlameTrapChallengeModifier)(object)modifier).FlameTrap
          : record.Type == 2 &&
            modifier is CursePotChallengeModifier
          ? ((CursePotChallengeModifier)(object)modifier).CursePot
          : record.Type == 3 &&
            modifier is HammerTimeChallengeModifier
          ? ((HammerTimeChallengeModifier)(object)modifier).HammerPlaceable
          : null;
        if (prefab == null || record.Variant >= prefab.variantTiers.Count)
          continue;
        item = new ChallengePlaceable { Room = room, Record = record,
          Sequence = sequence };
        challengePlaceables.Add(record.Id, item);
        // Mask 5 covers flags 1 and 4, removed or broken. Such ids stay registered with no
        // instance, so later packets for them take the known-id path.
        if ((record.Flags & 5) != 0) continue;
        var obstacle = prefab.variantTiers[record.Variant].GetOrLoadPlaceableObject;
        var behaviour = obstacle.GetComponent<DungeonPlaceableBehaviour>();
        var location = new IntVector2(record.LocationX, record.LocationY);
        var instance = behaviour != null
          ? behaviour.InstantiateObject(room, location)
          : DungeonPlaceableUtility.InstantiateDungeonPlaceable(
              obstacle, room, location);
        // Placement uses the grid location, then the object moves to the host's exact position.
        // The body is reinitialised so its collision matches the new position.
        instance.transform.position = new Vector3(record.X, record.Y, record.Z);
        var body = instance.GetComponentInChildren<SpeculativeRigidbody>();
        if (body != null) { body.Reinitialize();
          OnChallengeObstacleReinitialized(body); }
        item.Instance = instance;
        item.Trap = instance.GetComponent<BasicTrapController>();
        item.Minor = instance.GetComponent<MinorBreakable>();
        item.Hammer = instance.GetComponent<ForgeHammerController>();
        if (item.Trap != null)
          challengeFlameTraps.Add(item.Trap, item);
        if (item.Minor != null) FreezeEnvironmentId(1, item.Minor);
        if (item.Hammer != null) {
          item.Hammer.PlacedPosition = location + room.area.basePosition;
          RegisterForgeHammer(item.Hammer, room, true);
          var hammer = forgeHammers[item.Hammer];
          // The host's hammer id is stored by indexer, so a repeated id replaces the old entry
          // instead of throwing.
          hammer.Id = record.HammerId;
          forgeHammerIds[record.HammerId] = hammer;
          hammerStateChanged = true;
        }
        ApplyRoomChallengePlaceable(item);
      }
      // Forge hammers are ticked once, after all records, and only when this packet created a
      // hammer.
      if (hammerStateChanged) TickForgeHammers();
    }
    /// <summary>
    /// Flag 1 destroys the instance and stops. Flag 4 breaks an unbroken minor once with
    /// replayingEnvironment set, and the finally block restores it even if Break throws. Trap state
    /// waits for native Start; timers are written after the state call, so the host's values win
    /// over anything the state change set.
    /// </summary>
    void ApplyRoomChallengePlaceable(ChallengePlaceable item) {
      var record = item.Record;
      if ((record.Flags & 1) != 0) {
        UnityEngine.Object.Destroy(item.Instance);
        return;
      }
      if (item.Minor != null &&
          (record.Flags & 4) != 0 &&
          !item.Minor.IsBroken) {
        bool wasReplaying = replayingEnvironment;
        replayingEnvironment = true;
        try { item.Minor.Break(); }
        finally { replayingEnvironment = wasReplaying; }
      }
      if (item.Trap == null || !item.NativeStarted) return;
      // The phase byte indexes ChallengeTrapStates to get the enum value passed to the reflected
      // state setter.
      ChallengeTrapSetState.Invoke(item.Trap,
        new[] { ChallengeTrapStates.GetValue(record.Phase) });
      ChallengeTrapStateTimer.SetValue(item.Trap, record.StateTimer);
      ChallengeTrapTriggerTimer.SetValue(item.Trap, record.TriggerTimer);
      ChallengeTrapDisabledTimer.SetValue(item.Trap, record.DisabledTimer);
      if ((record.Flags & 2) != 0)
        item.Trap.triggerMethod =
          BasicTrapController.TriggerMethod.Script;
    }
    /// <summary>
    /// Runs on the host. Placeables from this room and generation are due for publishing at once.
    /// Only hammers are stopped, flagged removed and destroyed, so clients remove their copies on
    /// the next publish.
    /// </summary>
    void StopRoomChallengePlaceables(ChallengeRoomGroup group) {
      if (IsClient) return;
      int room = NetworkRoomKey(group.Room.area.basePosition);
      foreach (var item in challengePlaceables.Values) {
        if (item.Record.Room != room || item.Record.Generation !=
            group.Generation) continue;
        item.PublishAt = 0;
        if (item.Hammer == null) continue;
        item.Hammer.Deactivate();
        item.Hammer.ForceStop();
        item.Record.Flags |= 1;
        UnityEngine.Object.Destroy(item.Hammer.gameObject);
      }
    }
    /// <summary>
    /// Clients destroy the instances they built from packets, while the host leaves its spawned
    /// objects alone. Zeroing both counters restarts ids at 1 and lets a new sequence run begin.
    /// </summary>
    void ClearRoomChallengePlaceables() {
      if (IsClient) {
        foreach (var item in challengePlaceables.Values) UnityEngine.Object.Destroy(item.Instance);
      }
      challengePlaceables.Clear();
      challengeFlameTraps.Clear();
      nextChallengePlaceable = challengePlaceableSequence = 0;
    }
    /// <summary>
    /// The announcement method is a coroutine, so its compiled MoveNext is patched rather than the
    /// method itself.
    /// </summary>
    void InstallPersonalChallengeRevealHooks(Harmony harmony) {
      var allDungeonNext = AccessTools.Method(typeof(ChallengeManager),
        "HandleNewChallengeAnnouncements");
      var allDungeonMove = AccessTools.EnumeratorMoveNext(allDungeonNext);
      harmony.Patch(allDungeonMove,
        transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
          "PersonalChallengeRevealTranspiler"));
    }
    /// <summary>
    /// Swaps the operands of the BraveTime register and clear calls for plugin methods with the
    /// same parameters, so the stack layout stays unchanged.
    /// </summary>
    public static IEnumerable<CodeInstruction> PersonalChallengeRevealTranspiler(
        IEnumerable<CodeInstruction> instructions) {
      var register = AccessTools.Method(typeof(BraveTime),
        "RegisterTimeScaleMultiplier",
        new[] { typeof(float), typeof(GameObject) });
      var clear = AccessTools.Method(typeof(BraveTime),
        "ClearMultiplier", new[] { typeof(GameObject) });
      var personalRegister = AccessTools.Method(typeof(EtgMultiplayerPlugin),
        "RegisterPersonalChallengeRevealTimeScale");
      var personalClear = AccessTools.Method(typeof(EtgMultiplayerPlugin),
        "ClearPersonalChallengeRevealTimeScale");
      foreach (var instruction in instructions) {
        if (instruction.Calls(register)) {
          instruction.operand = personalRegister;
        } else if (instruction.Calls(clear)) {
          instruction.operand = personalClear;
        }
        yield return instruction;
      }
    }
    /// <summary>
    /// Outside a session this forwards to BraveTime. During a session the reveal slowdown is
    /// dropped, and the matching clear is dropped too.
    /// </summary>
    static void RegisterPersonalChallengeRevealTimeScale(
        float multiplier,
        GameObject source) {
      var plugin = Instance;
      if (plugin == null || !plugin.sessionStarted) {
        BraveTime.RegisterTimeScaleMultiplier(multiplier, source);
      }
    }
    static void ClearPersonalChallengeRevealTimeScale(GameObject source) {
      var plugin = Instance;
      if (plugin == null || !plugin.sessionStarted) {
        BraveTime.ClearMultiplier(source);
      }
    }
    /// <summary>
    /// Runs on the host, and only for breakable-projectile modifiers that have a bullet bank. The
    /// handler is stored on the binding so the same delegate instance can later be removed from the
    /// event.
    /// </summary>
    void ObserveRoomChallengeBank(ChallengeBinding binding) {
      if (IsClient || !(binding.Modifier is BreakableProjectileChallengeModifier))
        return;
      var bank =
        ((Component)binding.Modifier).GetComponent<AIBulletBank>();
      if (bank == null) return;
      binding.Bank = bank;
      binding.BankObserver = projectile =>
        CaptureBlankProjectile(ChallengeVoidbulonSource, projectile);
      bank.OnProjectileCreated += binding.BankObserver;
    }
    /// <summary>
    /// Works like the spawn path: variant 2 picks the mega manager, template indexes the modifier
    /// catalog, and module indexes that bank's bullets. Any index out of range, missing bank or
    /// missing bullet object gives null.
    /// </summary>
    Projectile ResolveRoomChallengeProjectile(NetworkProjectile state) {
      var path = state.variant == 2 ?
        "Global Prefabs/_ChallengeMegaManager" :
        "Global Prefabs/_ChallengeManager";
      var manager = ((GameObject)BraveResources.Load(path, ".prefab"))
        .GetComponent<ChallengeManager>();
      var bank = state.template < RoomChallengeCatalog(manager).Count
        ? ((Component)RoomChallengeCatalog(manager)[(int)state.template])
            .GetComponent<AIBulletBank>()
        : null;
      return bank != null && state.module < bank.Bullets.Count &&
        bank.Bullets[(int)state.module].BulletObject != null
        ? bank.Bullets[(int)state.module].BulletObject.GetComponent<Projectile>()
        : null;
    }
  }
}
