/*
 * Runs a downed coop player's ghost in a networked session. Harmony prefixes and transpilers make
 * a network ghost move, render, animate and drive the camera the way a native ghost does, and stop
 * it from using blanks or items. Ghost shots start as local Shoot input in TickGhostShots, which
 * becomes an intent that the host checks in AcceptGhostShotIntent and turns into a physical
 * projectile. The host broadcasts shot frames at 20 Hz, and clients build art-only views in
 * HandleGhostShotState and move them kinematically. ghostShots (keyed by frame Id) and
 * ghostShotBodies (keyed by rigidbody) are the shared state, and every shot ends through
 * EndGhostShot. Sequence numbers compared with SourceTickCodec.IsNewer reject duplicate or stale
 * intents and samples.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Undoes ghost exploration: it detaches the movement restrictor and forgets every room the
        /// ghost exposed. When a player is being restored, its current room is shown and marked
        /// natively visible first, and that room is then left out of the hiding pass, so it stays
        /// visible.
        /// </summary>
        private void ClearGhostExploration(PlayerController restoring = null)
        {
            // The handler is unsubscribed before the reference is dropped, so the old body stops
            // calling RestrictGhostMovement.
            if (ghostMovementBody != null)
                ghostMovementBody.MovementRestrictor -= RestrictGhostMovement;
            ghostMovementBody = null;
            if (restoring != null && ghostVisibleRooms.Count > 0 && restoring.CurrentRoom != null)
            {
                // A room's native visibility is reconstructed so natural sight,
                // rather than proximity, recovers its exact previous state.
                ShowGhostRoom(restoring.CurrentRoom, restoring, true);
                GhostRoomNativeVisible.SetValue(restoring.CurrentRoom, true);
            }
            // HideGhostRoom needs a primary player. Without one, the rooms are only forgotten
            // below and not hidden.
            if (GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null)
            {
                // The loop walks a snapshot list, so changes HideGhostRoom makes to
                // ghostVisibleRooms cannot break the enumeration.
                foreach (RoomHandler room in new List<RoomHandler>(ghostVisibleRooms))
                    if (restoring == null || room != restoring.CurrentRoom)
                        HideGhostRoom(room, GameManager.Instance.PrimaryPlayer);
            }
            // Both the set and the departure room are cleared, so the next exploration starts from
            // nothing.
            ghostVisibleRooms.Clear();
            ghostDepartureRoom = null;
        }
        /// <summary>
        /// Redirects calls to five RoomHandler methods to plugin static methods, pairing the two
        /// arrays by index: PlayerEnter goes to GhostRoomEnter, OnBecameInvisible to
        /// GhostRoomInvisible, and so on. The room instance is already on the stack, so each
        /// replacement must take the RoomHandler as its first parameter, followed by the original
        /// method's parameters.
        /// </summary>
        public static IEnumerable<CodeInstruction> GhostRoomProcessingTranspiler(IEnumerable<CodeInstruction> original)
        {
            var replacements = new Dictionary<MethodInfo, MethodInfo>();
            string[] natives = { "PlayerEnter", "OnBecameVisible", "PlayerExit", "OnBecameInvisible", "PlayerInCell" };
            string[] replacedNames = { "GhostRoomEnter", "GhostRoomVisible", "GhostRoomExit", "GhostRoomInvisible", "GhostRoomCell" };
            for (int i = 0; i < natives.Length; i++)
                replacements[AccessTools.Method(typeof(RoomHandler), natives[i])] =
                    AccessTools.Method(typeof(EtgMultiplayerPlugin), replacedNames[i]);
            foreach (CodeInstruction original_instruction in original)
            {
                // Each instruction is copied, so labels and exception blocks travel with it while
                // the original sequence is left untouched.
                CodeInstruction instruction = new CodeInstruction(original_instruction);
                MethodInfo called = instruction.operand as MethodInfo;
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && called != null && replacements.TryGetValue(called, out MethodInfo replacement))
                {
                    // The target is static, so the call must be a plain Call. Callvirt needs an
                    // instance method.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Derives the ghost's speed from the player's MovementSpeed. The speed gets a 1.5x
        /// out-of-combat boost when the option is on and no live mimic is within 40 units. The
        /// player's movement modifiers then run on a probe vector, and the result is scaled by 1.5.
        /// Example: MovementSpeed 7, out of combat, no mimic, gives 10.5; with modifiers that leave
        /// the vector unchanged it stays 10.5, and the method returns 15.75.
        /// </summary>
        private static float ComputeLocalGhostSpeed(PlayerController player)
        {
            // Without a player or stats the method returns 10.5 directly, with no modifier or 1.5
            // scaling applied.
            if (player == null || player.stats == null) return 10.5f;
            float baseSpeed = player.stats.MovementSpeed;
            if (!player.IsInCombat && GameManager.Options.IncreaseSpeedOutOfCombat)
            {
                bool nearMimic = false;
                if (StaticReferenceManager.AllEnemies != null)
                    foreach (AIActor enemy in StaticReferenceManager.AllEnemies)
                        if (enemy != null && enemy.IsMimicEnemy && !enemy.IsGone && (enemy.healthHaver == null || !enemy.healthHaver.IsDead) && Vector2.Distance(enemy.CenterPosition, player.CenterPosition) < 40f)
                        {
                            nearMimic = true;
                            break;
                        }
                if (!nearMimic) baseSpeed *= 1.5f;
            }
            // Only the probe's length matters after the modifiers run. The +x direction is
            // arbitrary.
            Vector2 commanded = Vector2.right * baseSpeed;
            Vector2 blocked = Vector2.zero;
            // If the reflected modifier field is unavailable, no modifier runs and the result is
            // simply baseSpeed times 1.5.
            GameActor.MovementModifier modifier = GhostMovementModifiersField != null
                ? (GameActor.MovementModifier)GhostMovementModifiersField.GetValue(player)
                : null;
            if (modifier != null)
                modifier(ref commanded, ref blocked);
            float equivalentAimSpeed = commanded.magnitude;
            if (equivalentAimSpeed <= 0.01f)
                // ETG's native ghost aim is not a normalized "full speed ball".
                // A hostile time slow can make an uncontended relative modifier
                // produce a zero vector; do not turn that into permanent death.
                equivalentAimSpeed = Mathf.Max(baseSpeed, 7f);
            return equivalentAimSpeed * 1.5f;
        }
        /// <summary>
        /// Snapshots the ghost speed into localGhostSpeed just before the primary player's own
        /// HealthHaver processes its downing. Every guard must pass: the plugin exists, it owns
        /// this player's coop death, the player is not already downed, and the instance is that
        /// player's health haver. Within this code the speed is computed only here, so later stat
        /// changes do not reach an active ghost.
        /// </summary>
        public static void GhostDownSpeedPrefix(HealthHaver __instance)
        {
            var plugin = Instance;
            var primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin == null || !plugin.OwnsCoopPlayerDeath(primary) || plugin.localDowned ||
                primary.healthHaver != __instance)
                return;
            plugin.localGhostSpeed = ComputeLocalGhostSpeed(primary);
        }
        /// <summary>
        /// For a network ghost, replaces the computed velocity with the reflected commanded
        /// direction times the snapshotted speed, and skips the original. Any other actor returns
        /// true and keeps native movement.
        /// </summary>
        public static bool GhostMovementPrefix(GameActor __instance, ref Vector2 __result)
        {
            var player = __instance as PlayerController;
            if (player == null || !IsNetworkGhost(player)) return true;
            __result = (Vector2)GhostCommandedDirectionField.GetValue(player) * Instance.localGhostSpeed;
            return false;
        }
        /// <summary>
        /// Recolors a network ghost to GhostFormColor and hides its shadow. Each body sprite gets
        /// an override material whose override colour is cleared and whose tint is white, so only
        /// the flat colour shows.
        /// </summary>
        public static void GhostFlatColorPrefix(PlayerController __instance, ref Color targetColor)
        {
            if (!IsNetworkGhost(__instance))
                return;
            targetColor = GhostFormColor;
            __instance.ToggleShadowVisiblity(false);
            foreach (tk2dBaseSprite sprite in __instance.healthHaver.bodySprites)
            {
                sprite.usesOverrideMaterial = true;
                // Reading Renderer.material gives this renderer its own material instance, so the
                // colour change does not spread to other users of the shared material.
                Material material = sprite.renderer.material;
                // Native ghosts apply this through the game's normal body
                // pipeline, including both the body and gun passes.
                material.SetColor("_OverrideColor", Color.clear);
                sprite.color = Color.white;
            }
        }
        /// <summary>
        /// Forces special flag 0 to 1 for network ghosts. Ghost shot materials set the same x
        /// component of _SpecialFlags to 1, so shots and body render alike.
        /// </summary>
        public static void GhostSpecialFlagPrefix(PlayerController __instance, int flagIndex, ref float val)
        {
            if (flagIndex == 0 && IsNetworkGhost(__instance))
                val = 1f;
        }
        /// <summary>
        /// Any attempt to turn a network ghost's shadow on is rewritten to false, keeping the
        /// shadow hidden after GhostFlatColorPrefix.
        /// </summary>
        public static void GhostShadowPrefix(GameActor __instance, ref bool value)
        {
            var player = __instance as PlayerController;
            if (player != null && IsNetworkGhost(player))
                value = false;
        }
        /// <summary>
        /// Skips the override-colour method entirely for network ghost players, so the cleared
        /// override colour set above is not overwritten.
        /// </summary>
        public static bool GhostOverrideColorPrefix(GameActor __instance)
        {
            return !(__instance is PlayerController player && IsNetworkGhost(player));
        }
        /// <summary>
        /// A network ghost's spaceship never runs its native fire method. Every other ship fires
        /// normally.
        /// </summary>
        public static bool GhostShipFirePrefix(PlayerSpaceshipController __instance)
        {
            return !IsNetworkGhost(__instance);
        }
        /// <summary>
        /// Used instead of reads of the IsGhost field in patched animation code. A network ghost
        /// reports false there, so it animates as a living body, while native ghosts keep true.
        /// </summary>
        public static bool GhostAnimationIsGhost(PlayerController player)
        {
            return player.IsGhost && !IsNetworkGhost(player);
        }
        /// <summary>
        /// Used instead of IsFlying in the same animation code. A network ghost player is reported
        /// as not flying, and every other actor keeps its real value.
        /// </summary>
        public static bool GhostAnimationIsFlying(GameActor actor)
        {
            return actor.IsFlying && !(actor is PlayerController player && IsNetworkGhost(player));
        }
        /// <summary>
        /// An Ldfld of IsGhost pops a PlayerController and pushes a bool, and a static call taking
        /// a PlayerController and returning a bool has the same stack effect. The same holds for
        /// the IsFlying getter, so swapping the opcode and operand is enough.
        /// </summary>
        public static IEnumerable<CodeInstruction> GhostAnimationTranspiler(IEnumerable<CodeInstruction> original)
        {
            FieldInfo ghost = AccessTools.Field(typeof(PlayerController), "IsGhost");
            MethodInfo flying = AccessTools.PropertyGetter(typeof(GameActor), "IsFlying");
            foreach (CodeInstruction original_instruction in original)
            {
                CodeInstruction instruction = new CodeInstruction(original_instruction);
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, ghost))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(GhostAnimationIsGhost));
                }
                else if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && Equals(instruction.operand, flying))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(GhostAnimationIsFlying));
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// While the local primary player is a network ghost, patched camera code sees manual
        /// control as on, even when the camera's own flag is off.
        /// </summary>
        public static bool GhostCameraManualControl(CameraController camera)
        {
            return camera.ManualControl || IsNetworkGhost(GameManager.Instance.PrimaryPlayer);
        }
        /// <summary>
        /// Every ManualControl getter call in the target becomes a static call with the same stack
        /// shape: the camera goes in and a bool comes out.
        /// </summary>
        public static IEnumerable<CodeInstruction> GhostCameraTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo manual = AccessTools.PropertyGetter(typeof(CameraController), "ManualControl");
            foreach (CodeInstruction original_instruction in original)
            {
                CodeInstruction instruction = new CodeInstruction(original_instruction);
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && Equals(instruction.operand, manual))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(GhostCameraManualControl));
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Patches an iterator's MoveNext. After each HealthHaver.ApplyDamage call, it inserts a
        /// check on the iterator's owner. If IsNetworkGhost is true, it stores -1 in $PC and
        /// returns false. Otherwise it branches to a labelled Nop and the original code continues.
        /// </summary>
        public static IEnumerable<CodeInstruction> GhostPitRespawnTranspiler(
            IEnumerable<CodeInstruction> original,
            MethodBase __originalMethod,
            ILGenerator generator)
        {
            // $this is the object the iterator belongs to, and it is what gets passed to
            // IsNetworkGhost.
            FieldInfo player = AccessTools.Field(__originalMethod.DeclaringType, "$this");
            foreach (CodeInstruction instruction in original)
            {
                // The original instruction is yielded first, so the ApplyDamage call has already
                // run when the inserted check executes.
                yield return new CodeInstruction(instruction);
                MethodInfo called = instruction.operand as MethodInfo;
                // Only calls named ApplyDamage that are declared on HealthHaver qualify. Each such
                // call gets its own check and label.
                if (called == null || called.DeclaringType != typeof(HealthHaver) || called.Name != "ApplyDamage")
                    continue;

                Label continuation = generator.DefineLabel();
                // Match ETG's native anti-softlock behavior: never emit the
                // binding warning while a coop ghost is waiting for its prayer.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, player);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "IsNetworkGhost"));
                // When the owner is not a network ghost, control jumps past the early return to
                // the resume Nop.
                yield return new CodeInstruction(OpCodes.Brfalse, continuation);
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldc_I4_M1);
                yield return new CodeInstruction(OpCodes.Stfld, AccessTools.Field(__originalMethod.DeclaringType, "$PC"));
                // An iterator's Dispose cannot return the false value requested
                // by MoveNext; suspend it permanently and let revival remove it.
                yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                yield return new CodeInstruction(OpCodes.Ret);
                // A fresh Nop carries the label, so no labels have to be moved off the next
                // original instruction.
                CodeInstruction resume = new CodeInstruction(OpCodes.Nop);
                resume.labels.Add(continuation);
                yield return resume;
            }
        }
        /// <summary>
        /// During a started session, blank use by any ghost (the native IsGhost flag) is counted
        /// and skipped. Outside a session, or for a living player, the original runs.
        /// </summary>
        public static bool GhostBlankPrefix(PlayerController __instance)
        {
            var plugin = Instance;
            // Blank has no network state yet, so a ghost proposal cannot affect
            // the authority. A valid prayer still reaches the original method.
            if (plugin == null || !plugin.sessionStarted || !__instance.IsGhost)
                return true;
            plugin.ghostBlankUseBlocked++;
            return false;
        }
        /// <summary>
        /// Refuses active-item use by a ghost in a started session. The caller sees a false result
        /// and a destroyTime of -1, and the original method is skipped.
        /// </summary>
        public static bool GhostActiveItemPrefix(PlayerController user, ref bool __result, ref float destroyTime)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !user.IsGhost)
                return true;
            plugin.ghostItemUseBlocked++;
            destroyTime = -1f;
            __result = false;
            return false;
        }
        /// <summary>
        /// Refuses a ghost's item action in a started session and counts each refusal in
        /// ghostItemUseBlocked.
        /// </summary>
        public static bool GhostItemActionPrefix(PlayerController __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !__instance.IsGhost)
                return true;
            plugin.ghostItemUseBlocked++;
            return false;
        }
        /// <summary>
        /// This prefix returns void, so the original always runs. It only counts item presses made
        /// while a ghost is in a session.
        /// </summary>
        public static void GhostItemInputPrefix(PlayerController __instance, GungeonActions ___m_activeActions)
        {
            var plugin = Instance;
            // ETG stores this private field per active action set; the public
            // accessor follows local multi-set switching. The standalone setting
            // remains authoritative even though a prayer currently uses Item.
            if (plugin == null || !plugin.sessionStarted || !__instance.IsGhost || ___m_activeActions == null)
                return;
            // WasPressed is true only on the frame the press starts, so holding the button counts
            // once.
            if (___m_activeActions.UseItemAction.WasPressed)
                plugin.ghostItemInputBlocked++;
        }
        /// <summary>
        /// Runs once per frame in three phases: advance or expire existing shots, turn local Shoot
        /// input into an intent, and on the host run the broadcast timer. Any loading, foyer,
        /// game-over or settlement state removes every shot instead.
        /// </summary>
        private void TickGhostShots(float deltaTime)
        {
            var game = GameManager.Instance;
            if (!sessionStarted || game == null || game.IsLoadingLevel || game.IsFoyer ||
                gameOverRequested || settlementPending || settlementFinalized)
            {
                ClearGhostShots(-1);
                return;
            }
            // Shot ages, client motion and the local fire cooldown all use BraveTime.DeltaTime.
            // Only the broadcast timer uses the deltaTime argument.
            float dt = BraveTime.DeltaTime;
            ghostShotTime += dt;
            // The loop walks a snapshot, so ending a shot inside it cannot disturb enumeration of
            // ghostShots.
            scratchGhostShots.Clear();
            scratchGhostShots.AddRange(ghostShots.Values);
            // Shots record the floor they were created on the same way (host counter on the host,
            // myFloor on clients), so a floor change ends them all.
            int floor = IsClient ? myFloor : hostFloorCounter;
            foreach (GhostShot shot in scratchGhostShots)
            {
                // A shot ends with outcome 5 once its owner disconnects, is revived, changes
                // identity or has a different death count, because any of these means the prayer
                // that fired it is over.
                if (!CoopSlotConnected(shot.frame.Slot) || !coopLives.TryGetValue(shot.frame.Slot, out CoopLife owner2) ||
                    !owner2.downed || owner2.identity != shot.identity || owner2.deaths != shot.frame.Episode || shot.floor != floor)
                {
                    EndGhostShot(shot, 5);
                    continue;
                }
                shot.frame.Age += dt;
                // Lifetime is 1.5 seconds. At the fixed 18 units per second, a shot travels at
                // most 27 units.
                if (shot.frame.Age >= 1.5f || shot.view == null)
                {
                    EndGhostShot(shot, 4);
                    continue;
                }
                // Clients extrapolate from the last velocity. The host instead reads the position
                // back from the physics-driven transform and keeps the body's velocity at the
                // fixed shot velocity.
                if (IsClient)
                {
                    // The authority still has the native body. The joiner's
                    // view is kinematic so remote mod state does not instantiate
                    // WorldController's enemy-only singleton.
                    shot.frame.X += shot.velocity.x * dt;
                    shot.frame.Y += shot.velocity.y * dt;
                    shot.view.transform.position = new Vector3(shot.frame.X, shot.frame.Y, shot.view.transform.position.z);
                }
                else
                {
                    Vector2 position = shot.view.transform.position;
                    shot.frame.X = position.x;
                    shot.frame.Y = position.y;
                    shot.body.Velocity = shot.velocity;
                }
                shot.sprite.UpdateZDepth();
            }

            var local = game.PrimaryPlayer;
            if (local != null && localDowned && local.IsGhost && local.AcceptingNonMotionInput && LocalVitalsReady() &&
                !game.IsPaused && !CheckpointLocalBlocked && Time.timeScale > 0f && !BackgroundInputGuardActive())
            {
                var input = BraveInput.GetInstanceForPlayer(local.PlayerIDX);
                if (input.GetButtonUp(GungeonActions.GungeonActionType.Shoot))
                    input.ConsumeButtonUp(GungeonActions.GungeonActionType.Shoot);
                // While SuppressThisClick is set, new Shoot presses are consumed and nothing
                // fires. The flag clears only once Shoot is no longer held.
                if (local.SuppressThisClick)
                {
                    if (input.GetButtonDown(GungeonActions.GungeonActionType.Shoot))
                        input.ConsumeButtonDown(GungeonActions.GungeonActionType.Shoot);
                    // Continued aiming by a held non-ghost button does not
                    // become an unsuppressed shot on release.
                    if (!input.ActiveActions.ShootAction.IsPressed)
                        local.SuppressThisClick = false;
                }
                else if (ghostShotTime >= nextLocalGhostShotAt &&
                    (input.GetButtonDown(GungeonActions.GungeonActionType.Shoot) ||
                     input.GetButton(GungeonActions.GungeonActionType.Shoot)))
                {
                    // A fresh press is consumed so native shooting does not also react to it.
                    // Holding the button keeps firing at the cooldown rate.
                    if (input.GetButtonDown(GungeonActions.GungeonActionType.Shoot))
                        input.ConsumeButtonDown(GungeonActions.GungeonActionType.Shoot);
                    // The aim point comes from a reflected method. The angle is measured from the
                    // ground collider centre, so an aim point straight above gives 90 degrees.
                    Vector3 aim = (Vector3)GhostShotAimMethod.Invoke(local, null);
                    Vector2 source = local.specRigidbody.GetUnitCenter(ColliderType.Ground);
                    // Episode ties the intent to this downing. RequestSequence increases with
                    // every shot, so the host can reject replays.
                    GhostShotIntent intent = new GhostShotIntent
                    {
                        Episode = localVitals.deaths,
                        RequestSequence = ++localGhostShotSequence,
                        Angle = ((Vector2)aim - source).ToAngle()
                    };
                    // A 0.2 second cooldown limits a held button to five intents per second.
                    nextLocalGhostShotAt = ghostShotTime + 0.2f;
                    ghostShotIntents++;
                    // A client sends the intent to the host. The host applies its own intent
                    // directly as slot 0.
                    if (IsClient)
                        SendWorldPacket(GhostShotWire.BuildIntent(WireRevision, intent), manualPeer);
                    else
                        AcceptGhostShotIntent(0, intent);
                }
            }

            if (!IsClient && hosting)
            {
                ghostShotSendTimer -= deltaTime;
                // The timer is reset only while shots exist. When idle it keeps running down, but
                // a new shot is broadcast at once by AcceptGhostShotIntent anyway.
                if (ghostShotSendTimer <= 0f && ghostShots.Count > 0)
                {
                    // Twenty authoritative trajectory ticks per second: smooth
                    // visual interpolation while remaining a tiny side channel.
                    ghostShotSendTimer = 0.05f;
                    BroadcastGhostShotState();
                }
            }
        }
        /// <summary>
        /// The authority's check of a shot intent. The owner must be downed, hold the slot's
        /// current identity, have a death count equal to the intent's episode, and be anchored to
        /// this floor, and the game must not be paused, loading or settling. The shot starts at the
        /// slot's coop position, not at a client-supplied point. Only the angle comes from the
        /// sender.
        /// </summary>
        private void AcceptGhostShotIntent(int slot, GhostShotIntent intent)
        {
            if (!hosting || IsClient || settlementPending || settlementFinalized ||
                gameOverRequested || GameManager.Instance.IsLoadingLevel ||
                GameManager.Instance.IsPaused || Time.timeScale <= 0f ||
                !coopLives.TryGetValue(slot, out CoopLife owner) || !owner.downed ||
                owner.identity != ParticipantForSlot(slot) || owner.deaths != intent.Episode ||
                owner.anchorFloor != hostFloorCounter || !TryCoopPosition(slot, out Vector2 origin))
                return;
            // Emitter state is rebuilt whenever identity or episode changes, so request sequences
            // start over for each downing and the previous downing's numbers cannot block new
            // shots.
            if (!ghostShotEmitters.TryGetValue(slot, out GhostShotEmitter emitter) ||
                emitter.identity != owner.identity || emitter.episode != intent.Episode)
            {
                emitter = new GhostShotEmitter { identity = owner.identity, episode = intent.Episode };
                ghostShotEmitters[slot] = emitter;
            }
            // Each prayer execution has its own source sequence. The tolerance
            // permits recovery reordering, while still rejecting duplicates.
            if (!SourceTickCodec.IsNewer(intent.RequestSequence, emitter.requestSequence))
                return;
            // The last accepted sequence is recorded, so a repeat of this intent fails the IsNewer
            // test above.
            emitter.requestSequence = intent.RequestSequence;
            // The Id comes from the host's own counter, which keeps frame Ids unique across slots.
            GhostShot shot = new GhostShot
            {
                identity = owner.identity,
                floor = hostFloorCounter,
                frame = new GhostShotFrame
                {
                    Id = ++nextGhostShotId,
                    Slot = slot,
                    Episode = intent.Episode,
                    RequestSequence = intent.RequestSequence,
                    X = origin.x,
                    Y = origin.y,
                    Angle = intent.Angle
                }
            };
            CreateGhostShotView(shot, true);
            ghostShots.Add(shot.frame.Id, shot);
            // This map lets GhostShotCollision find the shot from the rigidbody it receives.
            ghostShotBodies.Add(shot.body, shot);
            // Broadcasting at once means clients see the shot without waiting for the next 50 ms
            // tick.
            BroadcastGhostShotState();
        }
        /// <summary>
        /// Builds a shot's visual from the first projectile of the ghost gun's default module. The
        /// host instantiates the whole prefab, while clients copy only its sprite art. Both then
        /// share the same sprite and material setup, and only the host's copy gets its rigidbody
        /// configured for collision.
        /// </summary>
        private void CreateGhostShotView(GhostShot shot, bool physical)
        {
            var gun = (Gun)PickupObjectDatabase.GetById(GhostShotGunId);
            var projectile = gun.DefaultModule.projectiles[0];
            Quaternion rotation = Quaternion.Euler(0f, 0f, shot.frame.Angle);
            Vector3 position = new Vector3(shot.frame.X, shot.frame.Y, 0f);
            if (physical)
            {
                shot.view = UnityEngine.Object.Instantiate(
                    projectile.gameObject,
                    position,
                    rotation);
            }
            else
            {
                // The native projectile owns singleton-dependent collision and
                // lifecycle components. Clone only its display art so a remote
                // guard projectile cannot instantiate WorldController.
                shot.view = new GameObject();
                shot.view.transform.position = position;
                shot.view.transform.rotation = rotation;
                shot.view.transform.localScale = projectile.transform.localScale;
                tk2dBaseSprite sourceSprite = projectile.GetComponentInChildren<tk2dBaseSprite>(true);
                GameObject art = UnityEngine.Object.Instantiate(sourceSprite.gameObject);
                art.transform.SetParent(shot.view.transform, false);
                art.transform.localPosition = sourceSprite.transform.localPosition;
                art.transform.localRotation = sourceSprite.transform.localRotation;
                art.transform.localScale = sourceSprite.transform.localScale;
                art.SetActive(true);
            }
            shot.view.name = "EtgmGhostShot_" + shot.frame.Id;
            shot.sprite = shot.view.GetComponentInChildren<tk2dSprite>();
            // The prefab's sprite must have a child named "light". Find returns null otherwise,
            // and the .gameObject access then throws.
            UnityEngine.Object.DestroyImmediate(shot.sprite.transform.Find("light").gameObject);
            shot.sprite.scale *= 0.7f;
            shot.sprite.HeightOffGround = Projectile.CurrentProjectileDepth;
            // The projectile prefab shares procedural materials. Keep the
            // ghost's overrides and renderer private to this projectile view.
            shot.sprite.usesOverrideMaterial = true;
            // Copying the shared material keeps the colour and shader changes below from reaching
            // the prefab or other projectiles.
            shot.material = new Material(shot.sprite.renderer.sharedMaterial);
            // Native projectiles can retain the procedural shader captured at
            // prefab initialization. Use the player body shader directly so a
            // ghost shot always supports the PlayerShader ghost parameters.
            shot.material.shader = ShaderCache.Acquire("Brave/PlayerShader");
            shot.material.SetColor("_FlatColor", GhostFormColor);
            shot.material.SetColor("_OverrideColor", Color.clear);
            // An x component of 1 matches flag 0, which GhostSpecialFlagPrefix forces on for
            // network ghost bodies.
            shot.material.SetVector("_SpecialFlags", new Vector4(1f, 0f, 0f, 0f));
            shot.sprite.renderer.material = shot.material;
            // The tint keeps the art's colours but at 70 percent alpha.
            shot.sprite.color = new Color(1f, 1f, 1f, 0.7f);
            DepthLookupManager.ProcessRenderer(shot.sprite.renderer);
            // The velocity is fixed at 18 units per second along the shot angle, so 90 degrees
            // gives (0, 18). On clients it is never updated from later frames.
            shot.velocity = BraveMathCollege.DegreesToVector(shot.frame.Angle, 18f);
            if (physical)
            {
                // Keep the native projectile body authoritative. Detaching
                // those components breaks trigger lifecycle dispatches and
                // did not reliably even despawn after the guard/lifetime.
                var nativeProjectile = shot.view.GetComponent<Projectile>();
                nativeProjectile.enabled = false;
                shot.body = shot.view.GetComponent<SpeculativeRigidbody>();
                // Collisions with enemies that are not normal, and with companions, are skipped.
                // Walls and normal enemies still collide.
                shot.body.OnPreRigidbodyCollision = (self, ownCollider, other, otherCollider) =>
                {
                    if (other.aiActor != null && (!other.aiActor.IsNormalEnemy || other.aiActor.CompanionOwner != null))
                        PhysicsEngine.SkipCollision = true;
                };
                // Replace the projectile's native wall/tile callback: it may
                // deactivate the same GameObject before the coop key is applied.
                shot.body.OnPreTileCollision = null;
                shot.body.OnRigidbodyCollision = null;
                shot.body.OnTileCollision = null;
                // A kinematic body avoids Projectile.Start's global
                // WorldController sourced-motion lookup while preserving the
                // native rigidbody's wall and enemy-collision callbacks.
                UnityEngine.Object.DestroyImmediate(nativeProjectile);
                shot.body.sprite = shot.sprite;
                shot.body.TK2DSprite = shot.sprite;
                shot.body.CollideWithTileMap = true;
                shot.body.CollideWithOthers = true;
                shot.body.CanPush = false;
                shot.body.CanBePushed = false;
                shot.body.UpdateCollidersOnRotation = true;
                shot.body.UpdateCollidersOnScale = true;
                // Native players can also expose their rigidbody as
                // trigger-only; that makes hit boxes miss despite the Player
                // layer being correct.
                foreach (PixelCollider collider in shot.body.PixelColliders)
                {
                    collider.IsTrigger = false;
                    // OR-ing the PlayerCollider bit adds players to the ignore set, so shots pass
                    // through every player.
                    collider.CollisionLayerIgnoreOverride |= CollisionMask.LayerToMask(CollisionLayer.PlayerCollider);
                }
                // Both solid and trigger contacts end up in GhostShotCollision, which does nothing
                // for bodies not in ghostShotBodies.
                shot.body.OnCollision = GhostShotCollision;
                shot.body.OnTriggerCollision = (other, self, collision) => GhostShotCollision(collision);
                shot.body.Velocity = shot.velocity;
                shot.body.Reinitialize();
            }
            shot.sprite.UpdateZDepth();
            shot.view.SetActive(true);
        }
        /// <summary>
        /// Ends a host shot on contact and picks the outcome. A hit on anything without an AI
        /// actor's health haver gives 3. An actor that loses no health gives 2. An actor whose
        /// health drops gives 1. Outcomes 1 and 2 also update the hit and blocked counters.
        /// </summary>
        private void GhostShotCollision(CollisionData collision)
        {
            if (!ghostShotBodies.TryGetValue(collision.MyRigidbody, out GhostShot shot))
                return;
            byte outcome = 3;
            HealthHaver health = collision.OtherRigidbody == null ? null : collision.OtherRigidbody.healthHaver;
            if (health != null && health.aiActor != null)
            {
                outcome = 2;
                // Outcome 1 is decided by comparing health before and after the call, not by what
                // ApplyDamage returns.
                float before = health.GetCurrentHealth();
                // Native damage supplies the crit, status, armor and invulnerability
                // branches; no ghost-specific damage multiplier exists or is allowed.
                if (before > 0f && !collision.OtherRigidbody.ReflectProjectiles &&
                    (collision.OtherRigidbody.spriteAnimator == null || !collision.OtherRigidbody.spriteAnimator.QueryInvulnerabilityFrame()))
                {
                    // The projectile is already authoritative and destroyed
                    // below. Route its ordinary damage through the host-owned
                    // path without echoing it as a second world event.
                    ghostDamageTarget = health;
                    try
                    {
                        health.ApplyDamage(
                            0.1f,
                            shot.velocity.normalized,
                            GhostDamageSource,
                            CoreDamageTypes.None,
                            DamageCategory.Normal,
                            false,
                            collision.OtherPixelCollider,
                            false);
                    }
                    finally { ghostDamageTarget = null; }
                    if (health.GetCurrentHealth() < before)
                        outcome = 1;
                }
                if (outcome == 1)
                    ghostShotHits++;
                else
                    ghostShotBlocked++;
            }
            // The final position is the body's current unit position plus the pixel movement left
            // in this step, converted to units.
            Vector2 final = collision.MyRigidbody.Position.UnitPosition + PhysicsEngine.PixelToUnit(collision.NewPixelsToMove);
            shot.frame.X = final.x;
            shot.frame.Y = final.y;
            // This is authoritative kinematic motion outside the player path.
            // The native HitsWalls source uses these flags for its invalid
            // interior-wall deletion; do not replace that source branch with
            // mod-only removal logic.
            PhysicsEngine.CollisionHaltsVelocity = true;
            PhysicsEngine.HaltRemainingMovement = true;
            EndGhostShot(shot, outcome);
        }
        /// <summary>
        /// Sends every live frame in packets of at most 32, all stamped with one sequence number.
        /// Seventy shots, for example, go out as 32, 32 and 6 frames.
        /// </summary>
        private void BroadcastGhostShotState()
        {
            uint sequence = ++ghostShotSampleSequence;
            scratchGhostShotFrames.Clear();
            foreach (GhostShot shot in ghostShots.Values)
            {
                scratchGhostShotFrames.Add(shot.frame);
                if (scratchGhostShotFrames.Count == 32)
                {
                    BroadcastWorldPacket(GhostShotWire.BuildState(WireRevision, sequence, scratchGhostShotFrames));
                    scratchGhostShotFrames.Clear();
                }
            }
            if (scratchGhostShotFrames.Count > 0)
            {
                BroadcastWorldPacket(GhostShotWire.BuildState(WireRevision, sequence, scratchGhostShotFrames));
                scratchGhostShotFrames.Clear();
            }
        }
        private void HandleGhostShotState(byte[] packet)
        {
            // The sequence is read from byte 8 and the frame count from byte 6.
            uint sequence = BitConverter.ToUInt32(packet, 8);
            // Preserve a recovered absence if duplicate or stale datagrams
            // return, while an explicitly accepted newer sample still wins.
            if (sequence != receivedGhostShotSequence &&
                !SourceTickCodec.IsNewer(sequence, receivedGhostShotSequence))
                return;
            receivedGhostShotSequence = sequence;
            int count = BitConverter.ToUInt16(packet, 6);
            for (int i = 0; i < count; i++)
            {
                GhostShotFrame frame = GhostShotWire.ReadStateFrame(packet, i);
                // An unknown Id creates a client view only while its owner is downed in the same
                // episode. The shot is stamped with myFloor so the tick's floor check keeps it.
                if (!ghostShots.TryGetValue(frame.Id, out GhostShot shot))
                {
                    if (!coopLives.TryGetValue(frame.Slot, out CoopLife owner) || !owner.downed || owner.deaths != frame.Episode)
                        continue;
                    shot = new GhostShot { frame = frame, identity = owner.identity, floor = myFloor };
                    CreateGhostShotView(shot, false);
                    ghostShots.Add(frame.Id, shot);
                }
                else if (!SourceTickCodec.IsNewer(sequence, shot.sampleSequence))
                {
                    continue;
                }
                shot.frame = frame;
                shot.sampleSequence = sequence;
                // The view snaps to the host's position, and TickGhostShots then extrapolates from
                // there using the creation velocity.
                shot.view.transform.position = new Vector3(frame.X, frame.Y, shot.view.transform.position.z);
                shot.sprite.UpdateZDepth();
            }
        }
        /// <summary>
        /// The received sequence only ever moves forward here. An unknown Id is otherwise ignored.
        /// A known shot takes the host's final position and outcome before it is ended locally.
        /// </summary>
        private void HandleGhostShotEnd(byte[] packet)
        {
            GhostShotTerminal terminal = GhostShotWire.ReadEnd(packet);
            if (SourceTickCodec.IsNewer(terminal.SampleSequence, receivedGhostShotSequence))
                receivedGhostShotSequence = terminal.SampleSequence;
            if (!ghostShots.TryGetValue(terminal.Id, out GhostShot shot))
                return;
            shot.frame.X = terminal.X;
            shot.frame.Y = terminal.Y;
            EndGhostShot(shot, terminal.Outcome);
        }
    }
}
