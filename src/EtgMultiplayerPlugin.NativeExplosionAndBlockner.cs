/*
 * Mirrors two kinds of host-side game behavior to multiplayer peers. Explosion hooks wrap each
 * native explosion coroutine in a scope, collect the effect, warning and mech-death objects
 * spawned while that scope is current, and turn each into an EnemyExplosionWire frame for
 * QueueEnemyExplosionVisual. On the host, a kind-4 frame naming the original sequence is sent when
 * a remembered warning or mech effect despawns. The ManfredRival NPC is bound per room: the host
 * drives its PlayMaker machine and publishes phase frames, where phases 1 to 5 map to "Wait For
 * Path Complete", "Teleport to Center", "Begin Fight", "Success" and "Reset Room". Clients
 * suppress local actions, ask the host for phases 1 or 2, and replay the newest frame received;
 * checkpoint helpers validate NPC records against an epoch and floor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin {
        /// <summary>
        /// Shared counter for explosion frame Sequence values. Every increment skips 0, so after
        /// uint.MaxValue the next value is 1 and no frame ever carries Sequence 0.
        /// </summary>
        private uint explosionSequence;
        /// <summary>
        /// Unscaled time of the next NPC rescan in TickNpcBlockner. ClearNpcBlockner sets it to 0,
        /// so the next tick rescans at once.
        /// </summary>
        private float npcBlocknerScanAt;
        /// <summary>
        /// Warning frames keyed by the spawned object's instance ID. Each is kept until
        /// NativeExplosionDespawnPrefix sees that object despawn and queues the kind-4 removal
        /// frame for it.
        /// </summary>
        private readonly Dictionary<int, EnemyExplosionWire.Frame> nativeExplosionWarnings =
            new Dictionary<int, EnemyExplosionWire.Frame>();
        /// <summary>
        /// Mech death effect frames (kind 5), keyed and removed in the same way as the warnings
        /// above.
        /// </summary>
        private readonly Dictionary<int, EnemyExplosionWire.Frame> nativeMechDeathEffects =
            new Dictionary<int, EnemyExplosionWire.Frame>();
        /// <summary>
        /// Bindings keyed by NetworkRoomKey of the room's base position, so at most one NPC is
        /// tracked per room. The key also serves as the Id on the wire.
        /// </summary>
        private readonly Dictionary<int, NpcBlocknerBinding> npcBlockners = new Dictionary<int, NpcBlocknerBinding>();
        /// <summary>
        /// Client side: the newest state frame per binding Id, stored by HandleNpcBlocknerState and
        /// applied on each tick.
        /// </summary>
        private readonly Dictionary<int, NpcBlocknerFrame> npcBlocknerFrames = new Dictionary<int, NpcBlocknerFrame>();

        /// <summary>
        /// Acts only when the static scope passes NativeExplosionScopeCurrent. It replaces the
        /// returned enumerator with ScopeNativeExplosion's wrapper, carrying a fresh scope that
        /// copies the enemy, floor and room fields and adds this explosion's effect prefab, normal
        /// and kind.
        /// </summary>
        private static void NativeExplosionIteratorPostfix(ExplosionData data, Vector2 sourceNormal,
                                                           ref IEnumerator __result) {
            EtgMultiplayerPlugin plugin = Instance;
            NativeExplosionScope scope = nativeExplosionScope;
            if (plugin == null || !plugin.NativeExplosionScopeCurrent(scope) || __result == null || data == null) return;
            try {
                // A scope already marked as chain, or one that has already seen a warning effect
                // (kind 3), makes this a chain explosion. Chain explosions get kind 2 and all
                // others get kind 1.
                bool chain = scope.chainScope || scope.kind == 3;
                if (scope.source != null && ReferenceEquals(data, scope.source.LinearChainExplosionData)) chain = true;
                // Flags explosions that use the dungeon's shared default explosion data. The flag
                // stays false when no dungeon is loaded.
                bool defaultEffect = GameManager.Instance.Dungeon != null &&
                    ReferenceEquals(data, GameManager.Instance.Dungeon.sharedSettingsPrefab.DefaultExplosionData);
                NativeExplosionScope explosion = new NativeExplosionScope(){guid = scope.guid,
                    component = scope.component, floor = scope.floor, generation = scope.generation,
                    roomX = scope.roomX, roomY = scope.roomY, source = scope.source, effect = data.effect,
                    normal = sourceNormal, chainScope = chain, kind = chain ? (byte)2 : (byte)1,
                    defaultEffect = defaultEffect};
                __result = ScopeNativeExplosion(__result, explosion);
            }
            catch (Exception error) { plugin.NativeExplosionObservationFailed(error); }
        }
        /// <summary>
        /// Sorts each spawned instance by the scope's kind. Kind 5 keeps only prefabs found in the
        /// mech's explosionVfx list and remembers their index. Kinds 1 and 2 keep only the
        /// explosion's own effect prefab. Any other kind keeps the scope's warning effect and
        /// switches the scope to kind 3.
        /// </summary>
        private static void NativeExplosionSpawnPostfix(GameObject prefab, GameObject __result) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            try {
                NativeExplosionScope scope = nativeExplosionScope;
                if (!plugin.NativeExplosionScopeCurrent(scope) || __result == null) return;
                if (scope.kind == 5) {
                    // IndexOf returns -1 for a prefab that is not in the list, so unrelated spawns
                    // are ignored.
                    int index = scope.mech.explosionVfx.IndexOf(prefab);
                    if (index >= 0) { scope.spawned.Add(__result); scope.mechEffects[__result] = (ushort)index; }
                } else if (scope.kind == 1 || scope.kind == 2) {
                    if (prefab == scope.effect) scope.spawned.Add(__result);
                } else if (scope.warningEffect != null && prefab == scope.warningEffect) {
                    scope.kind = 3;
                    scope.spawned.Add(__result);
                }
            }
            catch (Exception error) { plugin.NativeExplosionObservationFailed(error); }
        }
        /// <summary>
        /// Builds one frame from the object's world position, z rotation and lossy scale, and gives
        /// it the next sequence number. Height is 0 when there is no sprite. Fps is 0 when there is
        /// no animator and is never negative. CreatedMs and SentMs come from TickCount cast to
        /// uint, so they wrap.
        /// </summary>
        private EnemyExplosionWire.Frame NativeExplosionFrame(NativeExplosionScope scope, GameObject go) {
            if (++explosionSequence == 0) explosionSequence++;
            Vector3 position = go.transform.position;
            Vector3 scale = go.transform.lossyScale;
            tk2dBaseSprite sprite = go.GetComponentInChildren<tk2dBaseSprite>();
            tk2dSpriteAnimator animator = go.GetComponentInChildren<tk2dSpriteAnimator>();
            uint now = (uint)Environment.TickCount;
            return new EnemyExplosionWire.Frame(){Sequence = explosionSequence, Enemy = scope.guid,
                Component = scope.component, Kind = scope.kind, DefaultEffect = scope.defaultEffect,
                RoomX = scope.roomX, RoomY = scope.roomY, X = position.x, Y = position.y, Z = position.z,
                Angle = go.transform.eulerAngles.z, ScaleX = scale.x, ScaleY = scale.y, ScaleZ = scale.z,
                Height = sprite == null ? 0f : sprite.HeightOffGround,
                Fps = animator == null ? 0f : Mathf.Max(0f, animator.ClipFps),
                NormalX = scope.normal.x, NormalY = scope.normal.y, CreatedMs = now, SentMs = now};
        }
        /// <summary>
        /// A scope that is no longer current has its collected spawns dropped without sending
        /// anything.
        /// </summary>
        private void FlushNativeExplosionSpawns(NativeExplosionScope scope) {
            if (scope == null) return;
            if (!NativeExplosionScopeCurrent(scope)) { scope.spawned.Clear(); return; }
            // The list is emptied before any frames are built, so each spawn is flushed only once.
            GameObject[] spawned = scope.spawned.ToArray();
            scope.spawned.Clear();
            foreach (GameObject go in spawned) {
                if (go == null) continue;
                EnemyExplosionWire.Frame frame = NativeExplosionFrame(scope, go);
                if (scope.kind == 5) {
                    // For mech effects the Component field carries the vfx list index rather than
                    // the scope's component, and the index entry is consumed here.
                    frame.Component = scope.mechEffects[go];
                    scope.mechEffects.Remove(go);
                }
                // An invalid frame is reported and then neither remembered nor queued.
                if (!EnemyExplosionWire.ValidFrame(frame)) {
                    NativeExplosionObservationFailed(new InvalidOperationException("native explosion frame invalid"));
                    continue;
                }
                // Only warnings and mech effects are remembered for a later removal frame.
                // Ordinary explosions are counted and queued only.
                if (scope.kind == 3) {
                    nativeExplosionWarnings[go.GetInstanceID()] = frame;
                    explosionWarningsObserved++;
                } else if (scope.kind == 5) {
                    nativeMechDeathEffects[go.GetInstanceID()] = frame;
                    explosionObserved++;
                } else explosionObserved++;
                QueueEnemyExplosionVisual(frame);
            }
        }
        /// <summary>
        /// Host only. An instance found in neither table returns without sending anything. The
        /// removal frame has kind 4 and Target set to the original frame's Sequence. It copies the
        /// enemy, component and room but carries no position.
        /// </summary>
        private static void NativeExplosionDespawnPrefix(GameObject instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || instance == null) return;
            try {
                EnemyExplosionWire.Frame origin;
                int id = instance.GetInstanceID();
                if (plugin.nativeExplosionWarnings.TryGetValue(id, out origin)) plugin.nativeExplosionWarnings.Remove(id);
                else if (plugin.nativeMechDeathEffects.TryGetValue(id, out origin)) plugin.nativeMechDeathEffects.Remove(id);
                else return;
                if (++plugin.explosionSequence == 0) plugin.explosionSequence++;
                uint now = (uint)Environment.TickCount;
                plugin.QueueEnemyExplosionVisual(new EnemyExplosionWire.Frame(){Sequence = plugin.explosionSequence,
                    Target = origin.Sequence, Kind = 4, Enemy = origin.Enemy, Component = origin.Component,
                    RoomX = origin.RoomX, RoomY = origin.RoomY, CreatedMs = now, SentMs = now});
            }
            catch (Exception error) { plugin.NativeExplosionObservationFailed(error); }
        }
        /// <summary>
        /// Patches OnEnter on the ten listed action types with a prefix and a postfix. The prefix
        /// priority of 800 equals Harmony's Priority.First, so it runs ahead of lower-priority
        /// prefixes and can skip the action. Death, room-event, enemy-deregister and string
        /// SendPlaymakerEvent hooks complete the set.
        /// </summary>
        private void InstallNpcBlocknerHooks(Harmony harmony) {
            Type self = typeof(EtgMultiplayerPlugin);
            Type[] actions = new Type[]{typeof(StartPathMoving), typeof(StopPathMoving),
                typeof(EnsurePlayersAreInRoomArea), typeof(BeginConversation), typeof(DialogueBox),
                typeof(SpawnEnemies), typeof(HutongGames.PlayMaker.Actions.SendMessage), typeof(PreloadBossBar),
                typeof(BecomeHostile), typeof(EndHositlity)};
            foreach (Type action in actions)
                harmony.Patch(AccessTools.Method(action, "OnEnter"),
                              new HarmonyMethod(self, "NpcBlocknerActionPrefix"){priority = 800},
                              new HarmonyMethod(self, "NpcBlocknerActionPostfix"));
            harmony.Patch(AccessTools.Method(typeof(AIActor), "ForceDeath"),
                          new HarmonyMethod(self, "NpcBlocknerDeathPrefix"));
            harmony.Patch(AccessTools.Method(typeof(Dungeonator.RoomHandler), "ProcessRoomEvents"),
                          postfix: new HarmonyMethod(self, "NpcBlocknerRoomEventPostfix"));
            harmony.Patch(AccessTools.Method(typeof(Dungeonator.RoomHandler), "DeregisterEnemy"),
                          postfix: new HarmonyMethod(self, "NpcBlocknerRoomClearedPostfix"));
            harmony.Patch(AccessTools.Method(typeof(BraveBehaviour), "SendPlaymakerEvent", new Type[]{typeof(string)}),
                          new HarmonyMethod(self, "NpcBlocknerEventPrefix"));
        }
        /// <summary>
        /// Returns null for other NPCs, for an NPC with no room, and for one without a machine
        /// named "ManfredRival". Binding the same NPC again returns the existing binding. A
        /// different NPC under the same room key has the old reset handler unsubscribed before it
        /// is replaced.
        /// </summary>
        private NpcBlocknerBinding BindNpcBlockner(TalkDoerLite npc) {
            if (npc == null || npc.name != "NPC_ManfredRival_001" && npc.name != "NPC_ManfredRival_001(Clone)") return null;
            Dungeonator.RoomHandler room = npc.ParentRoom;
            if (room == null) return null;
            int key = NetworkRoomKey(room.area.basePosition);
            NpcBlocknerBinding binding;
            if (npcBlockners.TryGetValue(key, out binding) && binding.Npc == npc) return binding;
            if (binding != null) binding.Room.OnDarkSoulsReset -= binding.Reset;
            PlayMakerFSM machine = Array.Find(npc.GetComponents<PlayMakerFSM>(),
                                              candidate => candidate.FsmName == "ManfredRival");
            if (machine == null) return null;
            // The native RestartOnEnable value is saved so ClearNpcBlockner can restore it after
            // binding turns it off.
            binding = new NpcBlocknerBinding(){Id = key, Npc = npc, Machine = machine, Room = room,
                NativeRestartOnEnable = machine.Fsm.RestartOnEnable};
            // This only arms the reset on the host, and only while the machine is active in "Wait
            // For Fight End". The state change itself happens in TickNpcBlockner.
            binding.Reset = () => {
                if (IsClient || !binding.Machine.Fsm.Active ||
                    binding.Machine.Fsm.ActiveState.Name != "Wait For Fight End") return;
                binding.PendingReset = true;
                if (binding.Npc.HostileObject != null)
                    binding.EndFacing = binding.Npc.HostileObject.aiAnimator.FacingDirection;
            };
            room.OnDarkSoulsReset += binding.Reset;
            // With RestartOnEnable off, re-enabling the machine's component does not send it back
            // to its start state and lose the networked phase.
            machine.Fsm.RestartOnEnable = false;
            npcBlockners[key] = binding;
            return binding;
        }
        /// <summary>
        /// Returning false skips the action's OnEnter. Actions that are Finished let the state
        /// continue without their effect. Actions skipped without Finish leave the state waiting
        /// until a host frame or the request timeout moves the machine. "present" means the primary
        /// player is in the NPC's room.
        /// </summary>
        public static bool NpcBlocknerActionPrefix(FsmStateAction __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance.Fsm.Name != "ManfredRival") return true;
            NpcBlocknerBinding binding = plugin.BindNpcBlockner(__instance.Owner.GetComponent<TalkDoerLite>());
            if (binding == null) return true;
            string state = __instance.State.Name;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            bool present = player != null && player.CurrentRoom == binding.Room;
            // The client never walks the NPC itself; in phase 0 it asks the host for phase 1.
            // Setting PublishAt to 0 makes the host publish phase 1 on the next tick.
            if (__instance is StartPathMoving && state == "Move Up") {
                if (plugin.IsClient) {
                    if (binding.Phase == 0) plugin.RequestNpcBlockner(binding, 1);
                    return false;
                }
                binding.Phase = 1; binding.PublishAt = 0f;
            }
            if (__instance is EnsurePlayersAreInRoomArea) {
                // Applying is true only while ApplyNpcBlocknerState forces a state, so transitions
                // driven by the host run this action normally on the client.
                if (plugin.IsClient && !binding.Applying && binding.Phase != 2 && binding.Phase != 3) {
                    if (binding.Phase == 1 || binding.Phase == 5) plugin.RequestNpcBlockner(binding, 2);
                    return false;
                }
                if (!plugin.IsClient && state == "Teleport to Center") { binding.Phase = 2; binding.PublishAt = 0f; }
                // When the primary player is not in the room, no teleport happens and the action
                // simply finishes.
                if (!present) { __instance.Finish(); return false; }
            }
            if (__instance is BeginConversation || __instance is DialogueBox) {
                bool shiledless = state == "Success Speech Shiledless";
                bool notice = state == "Teleport to Center" || state == "Final Notice";
                // Speeches are skipped when the player is absent. Non-shieldless speeches are also
                // skipped for a remotely driven encounter, and notice speeches are skipped when
                // the player is absent or on any client.
                if ((shiledless || state == "First Speech") && !present ||
                    !shiledless && (binding.RemoteDriven || notice && (!present || plugin.IsClient))) {
                    __instance.Finish(); return false;
                }
            }
            if (__instance is StopPathMoving && plugin.IsClient && !binding.Applying &&
                binding.Phase != 2 && binding.Phase != 3) { __instance.Finish(); return false; }
            if (__instance is PreloadBossBar && !present) { __instance.Finish(); return false; }
            // On clients the action finishes without running, so enemy spawns and the message are
            // left to the host.
            if (plugin.IsClient && (__instance is SpawnEnemies || __instance is HutongGames.PlayMaker.Actions.SendMessage)) {
                __instance.Finish(); return false;
            }
            // Before phase 3 the client holds this action unfinished. In phase 3 it only hides the
            // NPC, and HostileObject comes from the host's enemy through ApplyNpcBlocknerState.
            if (__instance is BecomeHostile && plugin.IsClient) {
                if (binding.Phase != 3) return false;
                SetNpcVisibility.SetVisible(binding.Npc, false);
                __instance.Finish(); return false;
            }
            // Handles the end of hostility on any client, on a host with a reset pending, or on a
            // host whose boss died after its hostile object was cleared.
            if (__instance is EndHositlity &&
                (plugin.IsClient || binding.PendingReset || binding.Npc.HostileObject == null && binding.BossDead)) {
                if (!plugin.IsClient || binding.Applying) {
                    // The client uses the host's last position. The host keeps the NPC in place
                    // for "Reset Room" and otherwise uses EndPosition, recorded when the boss
                    // died.
                    Vector2 position = plugin.IsClient ? new Vector2(binding.Received.X, binding.Received.Y)
                        : __instance.State.Name == "Reset Room" ? (Vector2)binding.Npc.transform.position
                        : binding.EndPosition;
                    binding.Npc.transform.position = new Vector3(position.x, position.y, binding.Npc.transform.position.z);
                    // The rigidbody is rebuilt after the move so its collider follows the NPC's
                    // transform, and the facing is then locked.
                    binding.Npc.specRigidbody.Reinitialize();
                    OnNpcBlocknerObstacleReinitialized(binding.Npc.specRigidbody);
                    SetNpcVisibility.SetVisible(binding.Npc, true);
                    binding.Npc.aiAnimator.FacingDirection = plugin.IsClient ? binding.Received.Facing : binding.EndFacing;
                    binding.Npc.aiAnimator.LockFacingDirection = true;
                }
                __instance.Finish(); return false;
            }
            return true;
        }
        /// <summary>
        /// Host only: records phase changes driven by the real actions. Setting PublishAt to 0
        /// publishes the change on the next tick.
        /// </summary>
        public static void NpcBlocknerActionPostfix(FsmStateAction __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient || __instance.Fsm.Name != "ManfredRival") return;
            NpcBlocknerBinding binding = plugin.BindNpcBlockner(__instance.Owner.GetComponent<TalkDoerLite>());
            if (binding == null) return;
            if (__instance is BecomeHostile) {
                binding.Enemy = plugin.EnemyIdForActor(binding.Npc.HostileObject);
                binding.Phase = 3;
                binding.BossDead = binding.RoomCleared = false;
                binding.RemoteDriven = false;
                binding.PublishAt = 0f;
                return;
            }
            if (__instance is EndHositlity) {
                if (__instance.State.Name == "Success") binding.Phase = 4;
                else if (__instance.State.Name == "Reset Room") {
                    // The reset increments Attempt, so client requests still carrying the old
                    // attempt are refused by ApplyNpcBlocknerRequest.
                    binding.Attempt++; binding.Phase = 5; binding.Enemy = -1;
                    binding.BossDead = false; binding.RoomCleared = false; binding.PendingReset = false;
                }
                binding.PublishAt = 0f;
            }
        }
        /// <summary>
        /// Filters "roomCleared" and "resetRoomLikeDarkSouls" sent to a bound NPC. Clients always
        /// block both events. The host always passes the reset and passes "roomCleared" only once
        /// the boss is dead and the room is cleared.
        /// </summary>
        public static bool NpcBlocknerEventPrefix(BraveBehaviour __instance, string eventName) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted ||
                eventName != "roomCleared" && eventName != "resetRoomLikeDarkSouls") return true;
            NpcBlocknerBinding binding = plugin.BindNpcBlockner(__instance as TalkDoerLite);
            if (binding == null) return true;
            // Example: the boss is dead but enemies remain, so roomCleared is blocked.
            // NpcBlocknerRoomClearedPostfix sends it later, once both flags are true.
            return !plugin.IsClient && (eventName != "roomCleared" || binding.BossDead && binding.RoomCleared);
        }
        public static void NpcBlocknerDeathPrefix(AIActor __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            foreach (NpcBlocknerBinding binding in plugin.npcBlockners.Values) {
                if (binding.Npc == null || binding.Npc.HostileObject != __instance) continue;
                binding.BossDead = true;
                // Moves the NPC so its collider's bottom-left lands where the boss's was. Example:
                // NPC at (10,10), NPC bottom-left (9.5,9.8), boss bottom-left (20,15) gives
                // (10,10)+(20,15)-(9.5,9.8) = (20.5,15.2).
                binding.EndPosition = (Vector2)binding.Npc.transform.position + __instance.specRigidbody.UnitBottomLeft -
                                      binding.Npc.specRigidbody.UnitBottomLeft;
                binding.EndFacing = __instance.aiAnimator.FacingDirection;
            }
        }
        public static void NpcBlocknerRoomEventPostfix(Dungeonator.RoomHandler __instance,
                                                       RoomEventTriggerCondition eventCondition) {
            EtgMultiplayerPlugin plugin = Instance;
            // Only ON_ENEMIES_CLEARED during the fight (phase 3) marks the room as cleared.
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient ||
                eventCondition != RoomEventTriggerCondition.ON_ENEMIES_CLEARED) return;
            NpcBlocknerBinding binding;
            if (plugin.npcBlockners.TryGetValue(NetworkRoomKey(__instance.area.basePosition), out binding) &&
                binding.Phase == 3) binding.RoomCleared = true;
        }
        /// <summary>
        /// When the covenant flag is set during a fight the boss has lost, the binding is marked
        /// Rewarded, and clients set the same flag from the published frames.
        /// </summary>
        private void NoteNpcBlocknerReward(GungeonFlags flag) {
            if (flag != GungeonFlags.ITEMSPECIFIC_MANFREDS_COVENANT) return;
            foreach (NpcBlocknerBinding binding in npcBlockners.Values)
                if (binding.Phase == 3 && binding.BossDead) binding.Rewarded = true;
        }
        /// <summary>
        /// Sends "roomCleared" to the machine only when the host is fighting (phase 3), the boss is
        /// dead, the room is cleared and the machine waits in "Wait For Fight End". TickNpcBlockner
        /// also calls this each tick as a retry.
        /// </summary>
        public static void NpcBlocknerRoomClearedPostfix(Dungeonator.RoomHandler __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            NpcBlocknerBinding binding;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient ||
                !plugin.npcBlockners.TryGetValue(NetworkRoomKey(__instance.area.basePosition), out binding) ||
                binding.Phase != 3 || !binding.BossDead || !binding.RoomCleared ||
                binding.Machine.Fsm.ActiveState.Name != "Wait For Fight End") return;
            binding.Machine.Fsm.Event("roomCleared");
        }
        private void RequestNpcBlockner(NpcBlocknerBinding binding, byte command) {
            // Only one command may be pending per binding. The request needs a ready transport and
            // a manual peer, and PendingAt starts the 5-second timeout in TickNpcBlockner.
            if (binding.PendingCommand != 0 || !TransportReady || !HasManualPeer) return;
            uint sequence = ++environmentRequestCounter;
            // Sequence 0 is skipped when the counter wraps.
            if (sequence == 0) sequence = ++environmentRequestCounter;
            binding.PendingCommand = command;
            binding.PendingAt = Time.unscaledTime;
            DispatchEnvironmentRequest(NpcBlocknerWire.Write(new NpcBlocknerFrame(){Id = binding.Id, Sequence = sequence,
                Attempt = binding.Attempt, Phase = command, Slot = mySlot, Request = true}, WireRevision),
                binding.Id, sequence);
        }
        /// <summary>
        /// Host side. It returns 1 only after accepting and forcing the state; 2, 3 and 4 are
        /// refusals. Checks in order: unknown or destroyed binding (3), machine not running (4),
        /// stale attempt (3), phase 2, 3 or 4 already reached or a repeated phase-1 request (2),
        /// requester down or outside the room (3), phase 1 already started (2), phase 2 requested
        /// before phase 1 (4).
        /// </summary>
        private byte ApplyNpcBlocknerRequest(byte[] packet, int slot) {
            NpcBlocknerFrame request = NpcBlocknerWire.Read(packet);
            NpcBlocknerBinding binding;
            if (!npcBlockners.TryGetValue(request.Id, out binding) || binding.Npc == null) return 3;
            if (!binding.Machine.Fsm.Started || !binding.Machine.Fsm.Active) return 4;
            if (request.Attempt != binding.Attempt) return 3;
            if (binding.Phase == 4 || binding.Phase == 3 || binding.Phase == 2 ||
                request.Phase == 1 && binding.RemoteDriven) return 2;
            Vector2 position;
            if (IsCoopDown(slot) || !TryCoopPosition(slot, out position) ||
                Vector3Extensions.GetAbsoluteRoom(position) != binding.Room) return 3;
            if (request.Phase == 1 && binding.Phase != 0) return 2;
            if (request.Phase == 2 && binding.Phase == 0) return 4;
            // RemoteDriven suppresses the host's own speeches and refuses further phase-1
            // requests.
            binding.RemoteDriven = true;
            HutongGames.PlayMaker.Actions.EndConversation.ForceEndConversation(binding.Npc);
            binding.Machine.Fsm.SetState(request.Phase == 1 ? "Look Behind You" : "Teleport to Center");
            binding.PublishAt = 0f;
            return 1;
        }
        private void HandleNpcBlocknerState(byte[] packet) {
            NpcBlocknerFrame frame = NpcBlocknerWire.Read(packet);
            NpcBlocknerFrame previous;
            // Request frames are ignored. The signed difference keeps ordering across wraparound:
            // previous 0xFFFFFFFF and new 1 give 2, so the new frame is accepted.
            if (frame.Request || npcBlocknerFrames.TryGetValue(frame.Id, out previous) &&
                unchecked((int)(frame.Sequence - previous.Sequence)) <= 0) return;
            npcBlocknerFrames[frame.Id] = frame;
        }
        private void ApplyNpcBlocknerState(NpcBlocknerBinding binding, NpcBlocknerFrame frame) {
            // A frame is discrete when its attempt or phase differs from the last applied pair.
            // Continuous fields are reapplied on every tick, while state changes run once per
            // discrete frame.
            bool discrete = binding.AppliedAttempt != frame.Attempt || binding.AppliedPhase != frame.Phase;
            binding.Received = frame; binding.Attempt = frame.Attempt; binding.Phase = frame.Phase;
            // The reward flag is set locally only if it is not already set.
            if (frame.Rewarded && !GameStatsManager.Instance.GetFlag(GungeonFlags.ITEMSPECIFIC_MANFREDS_COVENANT))
                GameStatsManager.Instance.SetFlag(GungeonFlags.ITEMSPECIFIC_MANFREDS_COVENANT, true);
            // Phase 0 leaves the NPC under its own idle behavior.
            if (frame.Phase == 0) return;
            PathMover path = binding.Npc.GetComponent<PathMover>();
            if (path != null) path.Paused = true;
            // The NPC passes through others only while walking up in phase 1.
            binding.Npc.specRigidbody.CollideWithOthers = frame.Phase != 1;
            binding.Npc.transform.position = new Vector3(frame.X, frame.Y, binding.Npc.transform.position.z);
            binding.Npc.specRigidbody.Reinitialize();
            OnNpcBlocknerObstacleReinitialized(binding.Npc.specRigidbody);
            binding.Npc.specRigidbody.Velocity = Vector2.zero;
            // In phase 4 the facing is set only on entry, so the facing locked by EndHositlity is
            // not overwritten on later ticks.
            if (frame.Phase != 4 || discrete) binding.Npc.aiAnimator.FacingDirection = frame.Facing;
            EnemyState state;
            // The NPC's hostile form maps to the host's enemy through enemyStates, or to null when
            // it is unknown or the enemy is -1.
            binding.Npc.HostileObject = frame.Enemy >= 0 && enemyStates.TryGetValue(frame.Enemy, out state)
                ? state.actor : null;
            if (!discrete) return;
            binding.AppliedAttempt = frame.Attempt; binding.AppliedPhase = frame.Phase;
            // A pending phase-2 request stays pending while the host is still in phase 1. Any
            // other discrete frame clears it.
            if (binding.PendingCommand == 1 || frame.Phase != 1) binding.PendingCommand = 0;
            // Applying lets the prefix run actions that it would otherwise block on the client.
            binding.Applying = true;
            try {
                HutongGames.PlayMaker.Actions.EndConversation.ForceEndConversation(binding.Npc);
                // HasDoneIntroYet is forced true before each forced state change.
                binding.Machine.FsmVariables.FindFsmBool("HasDoneIntroYet").Value = true;
                if (frame.Phase == 1) binding.Machine.Fsm.SetState("Wait For Path Complete");
                else if (frame.Phase == 2) binding.Machine.Fsm.SetState("Teleport to Center");
                else if (frame.Phase == 3) { SetNpcVisibility.SetVisible(binding.Npc, false); binding.Machine.Fsm.SetState("Begin Fight"); }
                else if (frame.Phase == 4) binding.Machine.Fsm.SetState("Success");
                else if (frame.Phase == 5) binding.Machine.Fsm.SetState("Reset Room");
            }
            finally { binding.Applying = false; }
        }
        /// <summary>
        /// Runs only when a session is active and the current floor is settled. It rescans NPCs
        /// once per second, then services each binding whose machine is running.
        /// </summary>
        private void TickNpcBlockner() {
            if (!sessionStarted || generationAssemblyOpen || currentFloorDescriptor == null ||
                IsHostOrClientLoading() || !FloorAlreadyStandsHere(currentFloorDescriptor)) return;
            if (IsClient) TickEnvironmentRequests(17);
            if (Time.unscaledTime >= npcBlocknerScanAt) {
                npcBlocknerScanAt = Time.unscaledTime + 1f;
                foreach (TalkDoerLite npc in StaticReferenceManager.AllNpcs) BindNpcBlockner(npc);
            }
            foreach (NpcBlocknerBinding binding in npcBlockners.Values) {
                if (binding.Npc == null || !binding.Machine.Fsm.Started || !binding.Machine.Fsm.Active) continue;
                if (!IsClient) {
                    // The host enters "Reset Room" here, outside the room's reset callback, and
                    // otherwise retries the roomCleared check.
                    if (binding.PendingReset) binding.Machine.Fsm.SetState("Reset Room");
                    else NpcBlocknerRoomClearedPostfix(binding.Room);
                }
                if (IsClient) {
                    NpcBlocknerFrame frame;
                    if (npcBlocknerFrames.TryGetValue(binding.Id, out frame)) ApplyNpcBlocknerState(binding, frame);
                    // After 5 seconds without an answer, the pending command is dropped and the
                    // machine returns to "Idle" in phase 0, or to "Wait For Player Approach"
                    // otherwise.
                    if (binding.PendingCommand != 0 && Time.unscaledTime - binding.PendingAt >= 5f) {
                        binding.PendingCommand = 0;
                        HutongGames.PlayMaker.Actions.EndConversation.ForceEndConversation(binding.Npc);
                        binding.Machine.Fsm.SetState(binding.Phase == 0 ? "Idle" : "Wait For Player Approach");
                    }
                } else if (Time.unscaledTime >= binding.PublishAt) {
                    // The host publishes about ten times per second, or on the next tick after
                    // PublishAt is set to 0.
                    binding.PublishAt = Time.unscaledTime + 0.1f;
                    Vector3 position = binding.Npc.transform.position;
                    BroadcastWorldPacket(NpcBlocknerWire.Write(new NpcBlocknerFrame(){Id = binding.Id,
                        Attempt = binding.Attempt, Sequence = ++binding.Sequence, Phase = binding.Phase,
                        Enemy = binding.Enemy, Rewarded = binding.Rewarded, X = position.x, Y = position.y,
                        Facing = binding.Npc.aiAnimator.FacingDirection}, WireRevision));
                }
            }
        }
        /// <summary>
        /// Unsubscribes each reset handler and restores each machine's native RestartOnEnable
        /// before dropping all bindings and received frames.
        /// </summary>
        private void ClearNpcBlockner() {
            foreach (NpcBlocknerBinding binding in npcBlockners.Values) {
                binding.Room.OnDarkSoulsReset -= binding.Reset;
                if (binding.Machine != null)
                    binding.Machine.Fsm.RestartOnEnable = binding.NativeRestartOnEnable;
            }
            npcBlockners.Clear();
            npcBlocknerFrames.Clear(); npcBlocknerScanAt = 0;
        }
        /// <summary>
        /// RequireRecovery failures surface as InvalidDataException, which NpcCheckpointMatches
        /// turns into false. The context needs a non-zero epoch and a destination floor from 1 to
        /// TrapOwnerFamily.
        /// </summary>
        private static void ValidateNpcCheckpoint(CheckpointPlayer player, uint epoch, int destinationFloor) {
            RequireRecovery(player != null && epoch != 0 && destinationFloor > 0 &&
                            destinationFloor <= TrapOwnerFamily, "Invalid NPC checkpoint context.");
            ValidateNpcContributionInventory(player.npcContributions, player.identity, player.inventory);
            // Trades are checked against the floor before the destination.
            NpcTradeCodec.ValidateOwner(player.npcTransactions, player.identity, epoch,
                                        destinationFloor - 1);
            // Each contribution must share the epoch and come from an earlier floor. Example:
            // destination 3 allows floors up to 2.
            foreach (NpcContribution reward in player.npcContributions)
                RequireRecovery(reward.epoch == epoch && reward.floor < destinationFloor,
                                "NPC contribution is outside the checkpoint snapshot.");
        }
        /// <summary>
        /// Requires a matching identity and slot, then reports validation failure as false instead
        /// of throwing.
        /// </summary>
        private static bool NpcCheckpointMatches(CheckpointPlayer player, Guid participant,
                                                 byte slot, uint epoch, int destinationFloor) {
            if (player == null || player.identity != participant || player.slot != slot) return false;
            try { ValidateNpcCheckpoint(player, epoch, destinationFloor); return true; }
            catch (InvalidDataException) { return false; }
        }
    }
}
