/*
 * Keeps forge hammer traps in step across a co-op session, with the host running each hammer and
 * clients replaying what it sends, and routes Foyer shortcut elevator rotation through the host.
 * On the host, Harmony prefixes take over the hammer's update, state change and movement: targets
 * are drawn from players in the hammer's room, tracking hammers follow their target, and
 * PublishForgeHammer broadcasts frames with position, phase, flags and per-animator clip state,
 * every 0.05 s while busy and every 12 s once idle. Clients turn each bound hammer into a replica,
 * skip its own logic, and HandleForgeHammer checks incoming frames before ApplyForgeHammer copies
 * them onto the hammer, animators and hitbox and applies impact damage once per impact count.
 * Projectiles fired by a hammer's bullet bank carry its id so clients can resolve their prefab.
 * The Foyer hooks record the elevator controller, stop a client's rotation at Start, and turn
 * plate presses into host requests.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {


        // -------------------------------------------------------------
        // ForgeHammer: host-authoritative target/state presentation.
        // -------------------------------------------------------------
        private ushort nextForgeHammerId;
        /// <summary>
        /// Every hammer seen in the session, on host and client alike, keyed by its controller;
        /// filled by TickForgeHammers.
        /// </summary>
        private readonly Dictionary<ForgeHammerController, ForgeHammerBinding> forgeHammers =
            new Dictionary<ForgeHammerController, ForgeHammerBinding>();
        /// <summary>
        /// Bindings by transport id; on the host filled at first publish, on a client when a frame
        /// is first matched. Used to route frames and to resolve projectile prefabs.
        /// </summary>
        private readonly Dictionary<ushort, ForgeHammerBinding> forgeHammerIds =
            new Dictionary<ushort, ForgeHammerBinding>();
        /// <summary>
        /// Scratch list of eligible target slots, rebuilt by each CollectForgeHammerTargets call
        /// and read right after it.
        /// </summary>
        private readonly List<byte> forgeHammerTargets = new List<byte>();

        /// <summary>
        /// Builds the slots a hammer in this room may aim at: the local player when alive in the
        /// room and not near a downed teammate, and each remote peer whose resolved room matches
        /// and which either has no co-op position or is not near a downed teammate.
        /// </summary>
        private void CollectForgeHammerTargets(Dungeonator.RoomHandler room)
        {
            // Cleared first so slots from an earlier room or call never linger.
            forgeHammerTargets.Clear();
            PlayerController local = GameManager.Instance.PrimaryPlayer;
            if (IsLivingLocalRoomOccupant(local) && local.CurrentRoom == room &&
                !IsPointNearDownedTeammate(local.CenterPosition)) forgeHammerTargets.Add(mySlot);
            foreach (KeyValuePair<int, Peer> entry in remotePlayers)
            {
                if (ResolveRemoteRoom(entry.Value) != room) continue;
                Vector2 position;
                if (!TryCoopPosition(entry.Key, out position) ||
                    !IsPointNearDownedTeammate(position)) forgeHammerTargets.Add((byte)entry.Key);
            }
        }

        /// <summary>
        /// True when the living local player or any remote peer resolved to this room is present,
        /// even one excluded from targeting; lets the update prefix tell an empty room from one
        /// with nobody targetable.
        /// </summary>
        private bool HasAnyLivingRoomOccupant(Dungeonator.RoomHandler room)
        {
            if (room == null) return false;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController local = gameManager != null ? gameManager.PrimaryPlayer : null;
            if (IsLivingLocalRoomOccupant(local) && local.CurrentRoom == room) return true;
            foreach (KeyValuePair<int, Peer> entry in remotePlayers)
                if (ResolveRemoteRoom(entry.Value) == room) return true;
            return false;
        }

        /// <summary>
        /// Harmony prefix for the hammer's update: returning true runs the game's own update, false
        /// skips it. Unbound hammers and play outside a session run natively; clients skip it,
        /// because their hammer is moved only by host frames.
        /// </summary>
        public static bool ForgeHammerUpdatePrefix(ForgeHammerController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            ForgeHammerBinding binding;
            if (plugin == null || !plugin.sessionStarted || !plugin.forgeHammers.TryGetValue(__instance, out binding)) return true;
            if (plugin.IsClient) return false;
            ForgeHammerController.HammerState state = __instance.m_state;
            bool active = __instance.m_isActive;
            // Only an idle but armed hammer needs a target check here; with no occupant left at
            // all it is deactivated and still goes through the timer step below.
            if (state == ForgeHammerController.HammerState.Gone)
            {
                if (!active) return false;
                plugin.CollectForgeHammerTargets(binding.Room);
                if (plugin.forgeHammerTargets.Count == 0)
                {
                    // An occupant that cannot be targeted right now keeps the
                    // hammer waiting instead of deactivating it.
                    if (!plugin.HasAnyLivingRoomOccupant(binding.Room)) __instance.Deactivate();
                    else return false;
                }
            }
            // Host timer step: counts down by scaled frame time, floored at 0, before the state
            // machine checks it. E.g. 0.3 left, delta 0.016 and time scale 1 give 0.284.
            __instance.m_timer = Mathf.Max(0f, __instance.m_timer - BraveTime.DeltaTime * __instance.LocalTimeScale);
            __instance.UpdateState(state);
            return false;
        }

        /// <summary>
        /// Harmony prefix on the hammer's state change. The host uses it to count impacts and to
        /// choose its own target at the start of a swing; other states fall through to the native
        /// handler.
        /// </summary>
        public static bool ForgeHammerStatePrefix(ForgeHammerController __instance,
            ForgeHammerController.HammerState state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            ForgeHammerBinding binding;
            if (plugin == null || !plugin.sessionStarted || !plugin.forgeHammers.TryGetValue(__instance, out binding)) return true;
            if (plugin.IsClient) return false;
            // The phase is the hammer state's numeric value narrowed to a byte, the same
            // conversion PublishForgeHammer uses and ApplyForgeHammer reverses.
            ForgeHammerPhase phase = (ForgeHammerPhase)(byte)(int)state;
            if (phase == ForgeHammerPhase.Grounded)
            {
                // Each landing bumps the impact counter that clients compare with AppliedImpact,
                // and starts a fresh list for the projectiles this landing spawns.
                binding.Impact++;
                binding.ImpactProjectiles.Clear();
            }
            if (phase != ForgeHammerPhase.PreSwing) return true;

            // With nobody targetable the hammer is deactivated, forced to Gone and given target
            // slot 255, without running the native pre-swing.
            plugin.CollectForgeHammerTargets(binding.Room);
            if (plugin.forgeHammerTargets.Count == 0)
            {
                __instance.Deactivate();
                __instance.m_state = ForgeHammerController.HammerState.Gone;
                binding.TargetSlot = 255;
                return false;
            }

            // Random.Range with ints excludes its upper bound, so each listed slot is equally
            // likely; with three slots the index is 0, 1 or 2.
            binding.TargetSlot = plugin.forgeHammerTargets[UnityEngine.Random.Range(0, plugin.forgeHammerTargets.Count)];
            if (binding.TargetSlot == plugin.mySlot)
            {
                binding.TargetPosition = GameManager.Instance.PrimaryPlayer.CenterPosition;
            }
            else
            {
                // Remote targets aim at the peer's network position plus its hitbox offset from
                // playerVitals.
                Peer target = plugin.remotePlayers[binding.TargetSlot];
                binding.TargetPosition = (UnityEngine.Vector2)target.netPos + plugin.playerVitals[binding.TargetSlot].hitboxOffset;
            }

            // Picks the swing side unless the hammer forces one: counts open cells from the target
            // toward the wall on each side, the target's own cell included, and attacks from the
            // left when the left wall is closer. E.g. 2 cells left and 5 right gives left; equal
            // counts give right.
            IntVector2 targetCell = Vector2Extensions.ToIntVector2(binding.TargetPosition, VectorConversions.Round);
            bool attackLeft = __instance.ForceLeft;
            if (!__instance.ForceLeft && !__instance.ForceRight)
            {
                int left = 0, right = 0;
                while (GameManager.Instance.Dungeon.data[targetCell + (IntVector2.Left * left)].type != Dungeonator.CellType.WALL) left++;
                while (GameManager.Instance.Dungeon.data[targetCell + (IntVector2.Right * right)].type != Dungeonator.CellType.WALL) right++;
                attackLeft = left < right;
            }
            // Sets what the native pre-swing would: side, in and out animations, the per-side
            // target offset that TrackForgeHammer subtracts, the target marker animation and the
            // flash timer.
            __instance.m_attackIsLeft = attackLeft;
            __instance.m_inAnim = attackLeft ? __instance.Hammer_Anim_In_Left : __instance.Hammer_Anim_In_Right;
            __instance.m_outAnim = attackLeft ? __instance.Hammer_Anim_Out_Left : __instance.Hammer_Anim_Out_Right;
            __instance.m_targetOffset = attackLeft ? new UnityEngine.Vector2(1.9375f, 1.9375f) : new UnityEngine.Vector2(4.625f, 1.9375f);
            __instance.TargetAnimator.StopAndResetFrame();
            __instance.TargetAnimator.renderer.enabled = __instance.TracksPlayer;
            __instance.TargetAnimator.PlayAndDisableRenderer(attackLeft ? "hammer_left_target" : "hammer_right_target");
            __instance.m_timer = __instance.FlashDurationBeforeAttack;
            // Tracking hammers are placed over the chosen target at once.
            if (__instance.TracksPlayer) plugin.TrackForgeHammer(binding);
            return false;
        }

        /// <summary>
        /// Harmony postfix on the state change: the host publishes right after each transition so
        /// clients see it without waiting for the timed publish.
        /// </summary>
        public static void ForgeHammerStatePostfix(ForgeHammerController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            ForgeHammerBinding binding;
            if (plugin != null && plugin.sessionStarted && plugin.hosting && !plugin.IsClient &&
                plugin.forgeHammers.TryGetValue(__instance, out binding)) plugin.PublishForgeHammer(binding);
        }

        /// <summary>
        /// Moves the hammer so its target offset lands on the target. The local player uses its
        /// center; a remote peer uses network position plus hitbox offset; a slot no longer present
        /// keeps the last position.
        /// </summary>
        private void TrackForgeHammer(ForgeHammerBinding binding)
        {
            Peer target;
            if (binding.TargetSlot == mySlot)
            {
                binding.TargetPosition = GameManager.Instance.PrimaryPlayer.CenterPosition;
            }
            else if (remotePlayers.TryGetValue(binding.TargetSlot, out target))
                binding.TargetPosition = (UnityEngine.Vector2)target.netPos + playerVitals[binding.TargetSlot].hitboxOffset;
            // The target is clamped one unit inside the room's area; the hammer origin is then
            // target minus offset, snapped to multiples of 0.0625, and both sprites are re-sorted
            // in depth.
            binding.TargetPosition = BraveMathCollege.ClampToBounds(binding.TargetPosition, binding.Room.area.UnitBottomLeft + UnityEngine.Vector2.one, binding.Room.area.UnitTopRight - UnityEngine.Vector2.one);
            UnityEngine.Vector2 offset = binding.Hammer.m_targetOffset;
            binding.Hammer.transform.position = (binding.TargetPosition - offset).Quantize(0.0625f);
            binding.Hammer.TargetAnimator.sprite.UpdateZDepth();
            binding.Hammer.sprite.UpdateZDepth();
        }

        /// <summary>
        /// Harmony prefix replacing the hammer's movement step on the host; clients skip it.
        /// </summary>
        public static bool ForgeHammerMovementPrefix(ForgeHammerController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            ForgeHammerBinding binding;
            if (plugin == null || !plugin.sessionStarted || !plugin.forgeHammers.TryGetValue(__instance, out binding)) return true;
            if (plugin.IsClient) return false;
            ForgeHammerPhase phase = (ForgeHammerPhase)(byte)(int)__instance.m_state;
            // Tracking runs through the whole pre-swing and into the swing while the extra track
            // timer lasts.
            if (__instance.TracksPlayer && (phase == ForgeHammerPhase.PreSwing ||
                (phase == ForgeHammerPhase.Swing && __instance.m_additionalTrackTimer > 0f))) plugin.TrackForgeHammer(binding);
            // Timed publish once due, skipped for a hammer that is Gone and inactive.
            if (plugin.hosting && Time.unscaledTime >= binding.PublishAt)
                if (phase != ForgeHammerPhase.Gone || __instance.m_isActive) plugin.PublishForgeHammer(binding);
            return false;
        }

        /// <summary>
        /// Builds and broadcasts one frame of the hammer's state; the first call assigns the
        /// transport id. Flag bits: 1 active, 2 attack from left, 4 hitbox enabled. At most 64
        /// impact projectile ids are sent.
        /// </summary>
        private void PublishForgeHammer(ForgeHammerBinding binding)
        {
            if (binding.Id == 0) { binding.Id = ++nextForgeHammerId; forgeHammerIds.Add(binding.Id, binding); }
            ForgeHammerController hammer = binding.Hammer;
            UnityEngine.Vector3 position = hammer.transform.position;
            int projectileCount = Math.Min(binding.ImpactProjectiles.Count, 64);
            uint[] projectileIds = projectileCount == 0 ? new uint[0] : new uint[projectileCount];
            for (int index = 0; index < projectileCount; index++) projectileIds[index] = binding.ImpactProjectiles[index];
            ForgeHammerFrame frame = new ForgeHammerFrame
            {
                HammerId = binding.Id, Sequence = ++binding.Sequence, SourceMillis = SourceMillisNow(),
                RoomX = binding.Room.area.basePosition.x, RoomY = binding.Room.area.basePosition.y,
                PlacedX = binding.PlacedPosition.x, PlacedY = binding.PlacedPosition.y, Impact = binding.Impact,
                Phase = (ForgeHammerPhase)(byte)(int)hammer.m_state, TargetSlot = binding.TargetSlot,
                Flags = (byte)((hammer.m_isActive ? 1 : 0) |
                    (hammer.m_attackIsLeft ? 2 : 0) |
                    (hammer.specRigidbody.enabled ? 4 : 0)),
                PositionX = position.x, PositionY = position.y, PositionZ = position.z,
                TargetX = binding.TargetPosition.x, TargetY = binding.TargetPosition.y, Projectiles = projectileIds
            };
            // One entry per bound animator, in the same order clients index theirs. A missing clip
            // is sent as TrapOwnerFamily, otherwise as the clip's index in its library. Flag bits:
            // 1 renderer on, 2 object active, 4 playing.
            for (int animation = 0; animation < binding.Animators.Length; animation++)
            {
                tk2dSpriteAnimator animator = binding.Animators[animation];
                tk2dSpriteAnimationClip clip = animator.CurrentClip;
                frame.Animations[animation] = new ForgeHammerAnimation
                {
                    Clip = clip == null ? (ushort)TrapOwnerFamily : (ushort)Array.IndexOf(animator.Library.clips, clip),
                    Frame = clip == null ? (ushort)0 : (ushort)animator.CurrentFrame,
                    Sprite = (ushort)animator.Sprite.spriteId,
                    Height = animator.Sprite.HeightOffGround,
                    Flags = (byte)((animator.renderer.enabled ? 1 : 0) |
                        (animator.gameObject.activeSelf ? 2 : 0) |
                        (animator.Playing ? 4 : 0))
                };
            }
            // Next publish after 0.05 s while the hammer is busy, or after 12 s once it is Gone
            // and inactive, so idle hammers are still refreshed for clients at a low rate.
            BroadcastWorldPacket(ForgeHammerWire.Encode(frame, WireRevision));
            binding.PublishAt = Time.unscaledTime + (frame.Phase == ForgeHammerPhase.Gone &&
                (frame.Flags & 1) == 0 ? 12f : 0.05f);
        }

        /// <summary>
        /// Host tick: an unpublished idle hammer is rechecked every 0.25 s and published only once
        /// it becomes active or leaves Gone, so idle hammers take no id.
        /// </summary>
        private void TickForgeHammerPublication(ForgeHammerBinding binding)
        {
            if (Time.unscaledTime < binding.PublishAt) return;
            if (binding.Id == 0 && !binding.Hammer.m_isActive && binding.Hammer.m_state == ForgeHammerController.HammerState.Gone)
            { binding.PublishAt = Time.unscaledTime + .25f; return; }
            PublishForgeHammer(binding);
        }

        /// <summary>
        /// Per-frame pass: passes any hammer in the scene list not yet bound to
        /// RegisterForgeHammer, then turns bindings into replicas on a client or runs timed
        /// publication on the host. Skipped while a level loads or no dungeon exists.
        /// </summary>
        private void TickForgeHammers()
        {
            GameManager gameManager = GameManager.Instance;
            if (!sessionStarted || gameManager == null || gameManager.IsLoadingLevel || gameManager.Dungeon == null) return;
            foreach (ForgeHammerController hammer in StaticReferenceManager.AllForgeHammers)
                if (hammer != null && !forgeHammers.ContainsKey(hammer))
                    RegisterForgeHammer(hammer, hammer.m_room, false);

            foreach (ForgeHammerBinding binding in forgeHammers.Values)
            {
                if (binding.Hammer == null) continue;
                if (IsClient)
                {
                    // First client tick for a hammer: its state is zeroed, its hitbox switched off
                    // and every animator stopped, hidden and disabled, so only host frames drive
                    // it.
                    if (!binding.Replica)
                    {
                        binding.Replica = true;
                        binding.Hammer.m_state = ForgeHammerController.HammerState.Gone;
                        binding.Hammer.m_isActive = false;
                        binding.Hammer.specRigidbody.enabled = false;
                        for (int index = 0; index < binding.Animators.Length; index++)
                        {
                            binding.Animators[index].Stop();
                            binding.Animators[index].renderer.enabled = false;
                            binding.Animators[index].enabled = false;
                        }
                    }
                    // The latest frame is reapplied each tick so the hammer holds the host's pose.
                    if (binding.Latest != null) ApplyForgeHammer(binding, binding.Latest);
                }
                else if (hosting) TickForgeHammerPublication(binding);
            }
        }

        /// <summary>
        /// Client handler for a hammer frame: decodes it, finds the binding, drops stale frames,
        /// checks each animation index, then stores and applies it.
        /// </summary>
        private void HandleForgeHammer(byte[] packet)
        {
            ForgeHammerFrame frame;
            ForgeHammerBinding binding;
            if (!ForgeHammerWire.TryRead(packet, WireRevision, out frame)) return;
            if (!forgeHammerIds.TryGetValue(frame.HammerId, out binding))
            {
                // The hammer id is transport-only; an unbound hammer is matched
                // by its room and placed position.
                foreach (ForgeHammerBinding candidate in forgeHammers.Values)
                    if (candidate.Id == 0 && candidate.Hammer != null &&
                        candidate.Room.area.basePosition.x == frame.RoomX &&
                        candidate.Room.area.basePosition.y == frame.RoomY &&
                        candidate.PlacedPosition.x == frame.PlacedX &&
                        candidate.PlacedPosition.y == frame.PlacedY)
                    { binding = candidate; break; }
                if (binding == null) return;
            }
            // Frames whose sequence is not above the last one applied are old or repeated and are
            // dropped.
            if (binding.Latest != null && frame.Sequence <= binding.Latest.Sequence) return;

            // Validate every animation field before mutating any Unity object.
            for (int animation = 0; animation < frame.Animations.Length; animation++)
            {
                ForgeHammerAnimation expected = frame.Animations[animation];
                tk2dSpriteAnimator animator = binding.Animators[animation];
                tk2dSpriteCollectionData collection = animator.Sprite.Collection;
                if (expected.Clip != TrapOwnerFamily)
                {
                    if (expected.Clip >= animator.Library.clips.Length) return;
                    tk2dSpriteAnimationClip resolved = animator.Library.clips[expected.Clip];
                    // Reject frames past the clip end, then clamp to its last frame.
                    if (expected.Frame > resolved.frames.Length || resolved.frames.Length == 0) return;
                    // The sprite id is checked against the collection of the frame it will show.
                    // E.g. a clip of 8 frames accepts Frame 8, read as frame 7, and rejects Frame
                    // 9.
                    collection = resolved.frames[Math.Min(expected.Frame, resolved.frames.Length - 1)].spriteCollection;
                }
                if (expected.Sprite >= collection.spriteDefinitions.Length) return;
            }

            // Binding the id here lets later frames and projectile lookups find this hammer
            // directly.
            binding.Id = frame.HammerId;
            forgeHammerIds[frame.HammerId] = binding;
            binding.Latest = frame;
            binding.Replica = true;
            ApplyForgeHammer(binding, frame);
        }

        /// <summary>
        /// Copies a frame onto the local hammer: transform, state, flags, each animator's clip,
        /// frame, sprite and depth, and the hitbox, then replays impact damage on local players.
        /// </summary>
        private void ApplyForgeHammer(ForgeHammerBinding binding, ForgeHammerFrame frame)
        {
            ForgeHammerController hammer = binding.Hammer;
            hammer.transform.position = new UnityEngine.Vector3(frame.PositionX, frame.PositionY, frame.PositionZ);
            hammer.m_state = (ForgeHammerController.HammerState)frame.Phase;
            hammer.m_isActive = (frame.Flags & 1) != 0;
            bool left = (frame.Flags & 2) != 0;
            hammer.m_attackIsLeft = left;
            for (int index = 0; index < binding.Animators.Length; index++)
            {
                tk2dSpriteAnimator animator = binding.Animators[index];
                ForgeHammerAnimation expected = frame.Animations[index];
                // Animators are disabled so they do not advance on their own; Play seeks into the
                // sent frame, the small offset keeping the time inside it, and Stop follows when
                // the host animator was not playing.
                animator.enabled = false;
                animator.gameObject.SetActive((expected.Flags & 2) != 0);
                if (expected.Clip == TrapOwnerFamily) animator.ForceClearCurrentClip();
                else
                {
                    tk2dSpriteAnimationClip clip = animator.Library.clips[expected.Clip];
                    int clampedFrame = Math.Min((int)expected.Frame, clip.frames.Length - 1);
                    animator.Play(clip, (clampedFrame + .001f) / clip.fps, clip.fps, true);
                    if ((expected.Flags & 4) == 0) animator.Stop();
                    animator.clipTime = expected.Frame;
                }
                animator.Sprite.SetSprite(expected.Sprite);
                animator.Sprite.HeightOffGround = expected.Height;
                animator.Sprite.UpdateZDepth();
                animator.renderer.enabled = (expected.Flags & 1) != 0;
            }

            SpeculativeRigidbody hitbox = hammer.specRigidbody;
            // The collider offset in pixels depends on the side; colliders are regenerated only
            // when that offset changes.
            int offset = left ? 16 : 59;
            if (hitbox.PixelColliders[0].ManualOffsetX != offset)
            {
                hitbox.PixelColliders[0].ManualOffsetX = offset;
                hitbox.PixelColliders[1].ManualOffsetX = offset;
                hitbox.ForceRegenerate();
            }
            hitbox.enabled = (frame.Flags & 4) != 0;
            hitbox.Reinitialize();

            // Damage is applied once per impact, because repeated frames of one landing carry the
            // same Impact and AppliedImpact skips them. Players mid blink-roll, with collisions
            // off, or near a downed teammate are spared; others take 0.5 damage and knockback away
            // from the hitbox center.
            if (frame.Phase == ForgeHammerPhase.Grounded && frame.Impact > binding.AppliedImpact)
            {
                binding.AppliedImpact = frame.Impact;
                foreach (SpeculativeRigidbody body in PhysicsEngine.Instance.GetOverlappingRigidbodies(
                    hitbox, null, false))
                {
                    PlayerController player = body.gameActor as PlayerController;
                    if (player == null || !body.CollideWithOthers) continue;
                    if (player.DodgeRollIsBlink && player.IsDodgeRolling) continue;
                    if (IsPointNearDownedTeammate(player.CenterPosition)) continue;
                    UnityEngine.Vector2 direction = body.UnitCenter - hitbox.UnitCenter;
                    if (body.healthHaver != null)
                        body.healthHaver.ApplyDamage(.5f, direction, StringTableManager.GetEnemiesString("#FORGE_HAMMER"),
                            CoreDamageTypes.None, DamageCategory.Normal, false);
                    if (body.knockbackDoer != null) body.knockbackDoer.ApplyKnockback(direction, hammer.KnockbackForcePlayers, false);
                }
                PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(hitbox);
            }
            if (hitbox.enabled) OnForgeHammerObstacleReinitialized(hitbox);
        }

        /// <summary>
        /// Hook for bullets spawned by a bank. Returns false when the bank is not a bound hammer's,
        /// true for a bound hammer. On the host it gives the hammer an id first, registers the
        /// projectile under TrapOwnerFamily with the bullet index and the id split into low and
        /// high byte, and records it for the current impact.
        /// </summary>
        private bool TryCaptureForgeHammerProjectile(AIBulletBank bank, string bulletName, UnityEngine.GameObject created)
        {
            ForgeHammerController hammer = bank.GetComponent<ForgeHammerController>();
            ForgeHammerBinding binding;
            if (hammer == null || hammer.bulletBank != bank ||
                !forgeHammers.TryGetValue(hammer, out binding)) return false;
            if (!sessionStarted || IsClient || !hosting) return true;
            if (binding.Id == 0) PublishForgeHammer(binding);
            int bullet = bank.Bullets.IndexOf(bank.GetBullet(bulletName));
            Projectile projectile = created.GetComponent<Projectile>();
            // Register as a host-owned trap projectile carrying the hammer id.
            RegisterHostProjectile(projectile, TrapOwnerFamily, 3, (ushort)bullet,
                (byte)binding.Id, (byte)(binding.Id >> 8));
            uint projectileId;
            if (hostProjectileIds.TryGetValue(projectile, out projectileId))
                binding.ImpactProjectiles.Add(projectileId);
            return true;
        }

        private Projectile ResolveForgeHammerProjectilePrefab(NetworkProjectile state)
        {
            ForgeHammerBinding binding;
            // Rebuilds the hammer id from the two bytes stored at capture: id 300 is sent as 44
            // and 1, and 44 | (1 << 8) gives 300. Unknown ids or bullet indices beyond the bank
            // give null.
            ushort hammerId = (ushort)(state.module | (state.variant << 8));
            if (!forgeHammerIds.TryGetValue(hammerId, out binding) || binding.Hammer == null) return null;
            List<AIBulletBank.Entry> bullets = binding.Hammer.bulletBank.Bullets;
            if (state.template >= bullets.Count) return null;
            return bullets[state.template].BulletObject.GetComponent<Projectile>();
        }

        /// <summary>
        /// Session teardown: replicas go back to Gone and inactive with their animators' saved
        /// enabled state restored, host-run hammers are force-stopped, and all maps and the id
        /// counter are reset so the next id is 1.
        /// </summary>
        private void ClearForgeHammers()
        {
            foreach (ForgeHammerBinding binding in forgeHammers.Values)
            {
                if (binding.Hammer == null) continue;
                if (binding.Replica)
                {
                    binding.Hammer.m_state = ForgeHammerController.HammerState.Gone;
                    binding.Hammer.m_isActive = false;
                    binding.Hammer.specRigidbody.enabled = false;
                    for (int index = 0; index < binding.Animators.Length; index++)
                    {
                        binding.Animators[index].Stop();
                        binding.Animators[index].renderer.enabled = false;
                        binding.Animators[index].enabled = binding.AnimatorEnabled[index];
                    }
                }
                else binding.Hammer.ForceStop();
            }
            forgeHammers.Clear();
            forgeHammerIds.Clear();
            forgeHammerTargets.Clear();
            nextForgeHammerId = 0;
        }

        /// <summary>
        /// Last shortcut elevator seen by any hook; rotation and payment handling act on it.
        /// </summary>
        private ShortcutElevatorController foyerShortcutController;
        /// <summary>
        /// Set by the Start prefix on a Foyer client and cleared by the Start finalizer; while set,
        /// the rotate coroutine prefix swaps in an empty coroutine.
        /// </summary>
        private bool suppressClientShortcutStartRotate;
        /// <summary>
        /// Marks shortcut state waiting to be applied; the Start finalizer applies it on a client.
        /// </summary>
        private bool hasPendingFoyerShortcutState;
        /// <summary>
        /// Reflected members of the controller; any may be null, and the hooks and plate binding
        /// below check them before use.
        /// </summary>
        private static readonly FieldInfo RushShortcuts;
        private static readonly MethodInfo RushRotateLeftMethod;
        private static readonly MethodInfo RushRotateRightMethod;
        /// <summary>
        /// Direction of the host's latest rotate coroutine: right when its change was zero or more.
        /// </summary>
        private bool lastHostShortcutDirRight;

        /// <summary>
        /// Installs the elevator hooks. Start gets a prefix and a finalizer, which Harmony runs
        /// even when Start throws, so the suppression flag is cleared. The rotate coroutine gets a
        /// prefix that can replace its enumerator and a transpiler on its MoveNext body.
        /// </summary>
        private void InstallFoyerBossRushHooks(Harmony harmony)
        {
            Type type = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(ShortcutElevatorController),
                "OnElevatorTriggerEnter"), new HarmonyMethod(type.GetMethod(nameof(FoyerBossRushPrefix))));
            harmony.Patch(AccessTools.Method(typeof(ShortcutElevatorController),
                "HandleRushTriggerEntered"), new HarmonyMethod(type.GetMethod(nameof(FoyerBossRushPaymentPrefix))));

            MethodInfo start = AccessTools.Method(typeof(ShortcutElevatorController), "Start");
            if (start != null)
                harmony.Patch(start, prefix: new HarmonyMethod(type,
                    nameof(FoyerShortcutStartPrefix)), finalizer: new HarmonyMethod(type,
                    nameof(FoyerShortcutStartFinalizer)));
            if (RushRotateLeftMethod != null)
                harmony.Patch(RushRotateLeftMethod, prefix: new HarmonyMethod(type,
                    nameof(FoyerShortcutRotateLeftPrefix)));
            if (RushRotateRightMethod != null)
                harmony.Patch(RushRotateRightMethod, prefix: new HarmonyMethod(type,
                    nameof(FoyerShortcutRotateRightPrefix)));

            MethodInfo rotateCoroutine = AccessTools.Method(typeof(ShortcutElevatorController), "RotateRight",
                new[] { typeof(string), typeof(string), typeof(int), typeof(int) });
            if (rotateCoroutine != null)
            {
                harmony.Patch(rotateCoroutine, prefix: new HarmonyMethod(type,
                    nameof(FoyerShortcutRotateCoroutinePrefix)));
                MethodInfo moveNext = AccessTools.EnumeratorMoveNext(rotateCoroutine);
                if (moveNext != null) harmony.Patch(moveNext, transpiler: new HarmonyMethod(type,
                    nameof(FoyerShortcutRotateMoveNextTranspiler)));
            }

            MethodInfo setPayment = AccessTools.Method(typeof(ShortcutElevatorController),
                "SetBossRushPaymentValid");
            if (setPayment != null)
                harmony.Patch(setPayment, postfix: new HarmonyMethod(type,
                    nameof(FoyerShortcutPaymentValidPostfix)));
        }

        /// <summary>
        /// Coroutine that ends at once; handed back in place of the real rotation.
        /// </summary>
        private static IEnumerator EmptyShortcutEnumerator()
        {
            yield break;
        }

        /// <summary>Tracks the shortcut elevator when its native Start runs.</summary>
        public static void FoyerShortcutStartPrefix(ShortcutElevatorController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            plugin.foyerShortcutController = __instance;
            // A client in the Foyer must not run the forced rotation that Start
            // triggers; the host drives the elevator.
            if (plugin.IsClient && GameManager.HasInstance && GameManager.Instance != null &&
                GameManager.Instance.IsFoyer)
                plugin.suppressClientShortcutStartRotate = true;
        }

        /// <summary>Ends the Start rotation suppression and, on a client, binds the plates and applies
        /// any shortcut state that is already pending.</summary>
        public static void FoyerShortcutStartFinalizer(ShortcutElevatorController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            plugin.suppressClientShortcutStartRotate = false;
            if (__instance == null || !GameManager.HasInstance || GameManager.Instance == null ||
                !GameManager.Instance.IsFoyer) return;
            plugin.foyerShortcutController = __instance;
            if (!plugin.IsClient) return;
            EnsureClientShortcutPlatesBound(__instance);
            // Shortcut state may arrive before the elevator exists; apply it now.
            if (plugin.hasPendingFoyerShortcutState) plugin.ApplyClientFoyerShortcutState(false);
        }

        /// <summary>When the controller has no current shortcut list, its rotate plates are left unbound;
        /// bind them to the controller's rotate methods.</summary>
        private static void EnsureClientShortcutPlatesBound(ShortcutElevatorController ctrl)
        {
            // Skips when shortcuts are already listed. Delegate.Combine appends the bound rotate
            // method, so handlers already on a plate still run, and presses then pass through the
            // rotate prefixes below.
            if (ctrl == null || RushShortcuts == null) return;
            List<ShortcutDefinition> current = RushShortcuts.GetValue(ctrl) as List<ShortcutDefinition>;
            if (current != null && current.Count > 0) return;
            if (ctrl.RotateLeftPlate != null && RushRotateLeftMethod != null)
            {
                Action<PressurePlate> zero = (Action<PressurePlate>)Delegate.CreateDelegate(
                    typeof(Action<PressurePlate>), ctrl, RushRotateLeftMethod);
                ctrl.RotateLeftPlate.OnPressurePlateDepressed = (Action<PressurePlate>)Delegate.Combine(
                    ctrl.RotateLeftPlate.OnPressurePlateDepressed, zero);
            }
            if (ctrl.RotateRightPlate != null && RushRotateRightMethod != null)
            {
                Action<PressurePlate> zero = (Action<PressurePlate>)Delegate.CreateDelegate(
                    typeof(Action<PressurePlate>), ctrl, RushRotateRightMethod);
                ctrl.RotateRightPlate.OnPressurePlateDepressed = (Action<PressurePlate>)Delegate.Combine(
                    ctrl.RotateRightPlate.OnPressurePlateDepressed, zero);
            }
        }

        public static bool FoyerShortcutRotateLeftPrefix(ShortcutElevatorController __instance, PressurePlate obj)
        {
            return HandleFoyerShortcutPlatePress(__instance, false);
        }

        public static bool FoyerShortcutRotateRightPrefix(ShortcutElevatorController __instance, PressurePlate obj)
        {
            return HandleFoyerShortcutPlatePress(__instance, true);
        }

        /// <summary>In a connected session, plate presses in the Foyer are host-authoritative: a client sends
        /// a rotate request, the host rotates. Without a session the native rotation runs.</summary>
        private static bool HandleFoyerShortcutPlatePress(ShortcutElevatorController elevator, bool dirRight)
        {
            // Returns true to let the native rotation run only outside the Foyer or with neither a
            // hosting nor a client role; otherwise it is skipped, a client sending a request and
            // the host rotating through TryHostRotateShortcut.
            EtgMultiplayerPlugin plugin = Instance;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (plugin == null || elevator == null || gameManager == null ||
                !gameManager.IsFoyer) return true;
            if (!plugin.hosting && !plugin.IsClient) return true;
            plugin.foyerShortcutController = elevator;
            if (plugin.IsClient)
            {
                plugin.SendFoyerShortcutRotateRequest(dirRight);
                return false;
            }
            plugin.TryHostRotateShortcut(elevator, dirRight);
            return false;
        }

        /// <summary>Replaces the rotation coroutine with an empty one on a client while Start suppression is
        /// armed; on the host, records the rotation direction.</summary>
        public static bool FoyerShortcutRotateCoroutinePrefix(ShortcutElevatorController __instance, int change,
            ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return true;
            plugin.foyerShortcutController = __instance;
            // Only while Start's rotation is suppressed; later client rotations run natively.
            if (plugin.IsClient && plugin.suppressClientShortcutStartRotate)
            {
                __result = EmptyShortcutEnumerator();
                return false;
            }
            // A change of 0 counts as right.
            if (plugin.hosting && !plugin.IsClient) plugin.lastHostShortcutDirRight = change >= 0;
            return true;
        }
    }
}
