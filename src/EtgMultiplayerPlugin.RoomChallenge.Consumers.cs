/*
 * Harmony hooks that take over three room challenge modifiers (zone control, curse pots, breakable
 * projectiles) whenever ChallengeGroupFor finds a ChallengeRoomGroup for the modifier, plus
 * friendly fire tracking for player shots inside such rooms. The non-client side simulates: it
 * advances zone time from participant positions, places curse pots and fires breakable bullets,
 * then publishes zone progress, positions and occupancy on the group. A client runs the zone
 * prefix against the last received progress, and ApplyRoomChallengeConsumerState rebuilds its zone
 * boxes from each received record. For friendly fire, a first-bounce postfix arms a shot through
 * ChallengeFriendlyFireRemember and ChallengeFriendlyFireSendArm. A blank prefix collects armed
 * shots in range into challengeFriendlyFireBlankCapture, and the matching postfix reports each one
 * once and empties the list.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returning true when the modifier has no group lets the game's own update run unchanged;
        /// every other path returns false, so the original is skipped. If another prefix has
        /// already cancelled the original, the method does nothing and keeps it cancelled.
        /// </summary>
        public static bool RoomChallengeZoneUpdatePrefix(
            ZoneControlChallengeModifier __instance,
            FlippableCover[] ___m_instanceBox,
            ref float ___m_timeElapsed,
            bool __runOriginal)
        {
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal) return false;
            bool wasClient = Instance.IsClient;
            // A client does not accumulate time itself; it overwrites the modifier's elapsed time
            // with the progress last received, so the outline scale below follows the non-client
            // value.
            if (wasClient) ___m_timeElapsed = group.ZoneProgress;
            // Every subscriber is locked first, and the box loop unlocks only those within
            // AuraRadius of some box, so a player can fire only while standing inside a zone.
            group.ZoneSubscribers = group.Subscribers;
            foreach (PlayerController subscriber in group.ZoneSubscribers)
                subscriber.IsGunLocked = true;
            // The lists are built only on the non-client side, which is the only path that reads
            // them.
            List<Vector2> positions = wasClient ? null : new List<Vector2>();
            List<bool> occupied = wasClient ? null : new List<bool>();
            bool any = false;
            for (int i = 0; i < ___m_instanceBox.Length; i++)
            {
                FlippableCover box = ___m_instanceBox[i];
                if (box == null) continue;
                any = true;
                // On a client the occupied flag is read from group.ZoneOccupied by box index, so
                // that array needs an entry for each index of a non-null box.
                bool active = wasClient && group.ZoneOccupied[i];
                if (!wasClient)
                {
                    // Counts participants inside this box's radius. Each box adds its own term to
                    // the shared elapsed time, so with several boxes the time moves by the sum of
                    // their terms each frame.
                    int enclosed = 0;
                    foreach (ChallengeParticipant participant in group.Participants)
                        if (Vector2.Distance(box.specRigidbody.UnitCenter, participant.Position)
                            < __instance.AuraRadius) enclosed++;
                    // Occupants add time and absentees take it away, scaled by DecayScale.
                    // Example: with 2 participants, 1 inside, DecayScale 0.5 and a 0.1 s frame,
                    // time rises by 0.1 × (1 − 0.5) = 0.05; with both outside it falls by 0.1. The
                    // result is held between 0 and WinTimer + 1.
                    ___m_timeElapsed = Mathf.Clamp(
                        ___m_timeElapsed + BraveTime.DeltaTime * (enclosed
                            - (group.Participants.Count - enclosed) * __instance.DecayScale),
                        0f, __instance.WinTimer + 1f);
                    active = enclosed > 0;
                    // Only non-null boxes are recorded, in array order, so these lists hold one
                    // entry per live box.
                    positions.Add(box.transform.position.XY());
                    occupied.Add(active);
                }
                foreach (PlayerController subscriber in group.ZoneSubscribers)
                    if (Vector2.Distance(box.specRigidbody.UnitCenter, subscriber.CenterPosition)
                        < __instance.AuraRadius) subscriber.IsGunLocked = false;
                RoomChallengeZoneAnimation.Invoke(
                    __instance, box.spriteAnimator, active);
            }
            // When no box remains, nothing can release the locks set above, so all subscribers are
            // unlocked here.
            if (!any)
                foreach (PlayerController subscriber in group.ZoneSubscribers)
                    subscriber.IsGunLocked = false;
            // The outline grows with progress. Mathf.Lerp clamps its fraction, so with WinTimer 10
            // an elapsed time of 5 gives 0.505, and any time at or above 10 gives 1.
            float scale = Mathf.Lerp(0.01f, 1f, ___m_timeElapsed / __instance.WinTimer);
            foreach (FlippableCover box in ___m_instanceBox)
                if (box != null) box.outlineEast.GetComponent<tk2dSprite>().scale =
                    new Vector3(scale, scale, scale);
            // Only the non-client side publishes progress. On a win it pops the boxes and
            // publishes empty arrays, which ApplyRoomChallengeConsumerState treats as the signal
            // to pop the boxes and release the locks on a client.
            if (!wasClient)
            {
                group.ZoneProgress = ___m_timeElapsed;
                if (___m_timeElapsed >= __instance.WinTimer)
                {
                    RoomChallengePopZoneBoxes.Invoke(__instance);
                    group.ZonePositions = new Vector2[0];
                    group.ZoneOccupied = new bool[0];
                }
                else
                {
                    group.ZonePositions = positions.ToArray();
                    group.ZoneOccupied = occupied.ToArray();
                }
            }
            return false;
        }

        /// <summary>
        /// Unlocks every player this machine locked for the zone, then empties the list so later
        /// releases do nothing.
        /// </summary>
        private static void ReleaseRoomChallengeConsumerLocalState(
            ChallengeRoomGroup group)
        {
            foreach (PlayerController player in group.ZoneSubscribers)
                player.IsGunLocked = false;
            group.ZoneSubscribers = new PlayerController[0];
        }

        /// <summary>
        /// Replaces the modifier's destroy handling for grouped challenges: releases the gun locks,
        /// pops the boxes and clears the published zone arrays, so no stale zone reaches a client.
        /// </summary>
        public static bool RoomChallengeZoneDestroyPrefix(
            ZoneControlChallengeModifier __instance,
            bool __runOriginal)
        {
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal) return false;
            ReleaseRoomChallengeConsumerLocalState(group);
            RoomChallengePopZoneBoxes.Invoke(__instance);
            group.ZonePositions = new Vector2[0];
            group.ZoneOccupied = new bool[0];
            return false;
        }

        /// <summary>
        /// Copies a received record into the group, then makes the live modifier match it. Boxes
        /// are reused by index, surplus boxes are popped and missing ones are created, and every
        /// box is moved to its received position with matching animation and outline. The final
        /// array is stored on both the group and the modifier. Without a bound ZoneModifier only
        /// the group data is updated.
        /// </summary>
        private void ApplyRoomChallengeConsumerState(
            ChallengeRoomGroup group,
            ChallengeRoomWire.GroupRecord record)
        {
            group.ZoneProgress = record.ZoneProgress;
            group.ZonePositions = new Vector2[record.ZonePositions.Length];
            for (int i = 0; i < group.ZonePositions.Length; i++)
            {
                // Converts each wire position into a Vector2, giving the group its own array.
                group.ZonePositions[i] = new Vector2(
                    record.ZonePositions[i].X, record.ZonePositions[i].Y);
            }
            group.ZoneOccupied = record.ZoneOccupied;
            ZoneControlChallengeModifier challenge = group.ZoneModifier;
            if (challenge == null) return;
            // Progress is written to the modifier before the empty check, so the modifier's time
            // matches the record even when the zone has finished.
            RoomChallengeZoneTimeField.SetValue(challenge, group.ZoneProgress);
            // No positions means the zone finished or was torn down: pop the boxes and unlock the
            // guns instead of rebuilding.
            if (group.ZonePositions.Length == 0)
            {
                RoomChallengePopZoneBoxes.Invoke(challenge);
                ReleaseRoomChallengeConsumerLocalState(group);
                return;
            }
            FlippableCover[] boxes = new FlippableCover[group.ZonePositions.Length];
            // Keeps the first min(old, new) boxes in place. Example: with 3 old boxes and 2
            // positions, boxes 0 and 1 are reused and the loop below pops box 2.
            Array.Copy(group.ZoneBoxes, boxes, Math.Min(group.ZoneBoxes.Length, boxes.Length));
            // Starts at the new length, so only surplus old boxes are popped; each pop runs as a
            // coroutine on the dungeon.
            for (int i = boxes.Length; i < group.ZoneBoxes.Length; i++)
                if (group.ZoneBoxes[i] != null)
                    GameManager.Instance.Dungeon.StartCoroutine(
                        RoomChallengePopZoneBox.Invoke(challenge, group.ZoneBoxes[i]));
            for (int i = 0; i < boxes.Length; i++)
            {
                Vector2 position = group.ZonePositions[i];
                // A null slot is a new index or a box that is gone. It gets a fresh box placed
                // relative to the room, so the absolute position minus the room's base is passed.
                if (boxes[i] == null)
                {
                    int indexOut;
                    GameObject instance = challenge.BoxPlaceable.InstantiateObject(
                        group.Room, position.ToIntVector2() - group.Room.area.basePosition, out indexOut);
                    boxes[i] = instance.GetComponent<FlippableCover>();
                    // Only newly created boxes play the entrance animation; reused boxes are
                    // simply moved.
                    boxes[i].GetComponentInChildren<tk2dSpriteAnimator>().Play("moving_box_in");
                    PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(
                        boxes[i].specRigidbody);
                }
                // The existing z is kept, so only the x and y placement changes.
                boxes[i].transform.position = new Vector3(
                    position.x, position.y, boxes[i].transform.position.z);
                // The rigidbody is reinitialized after the move so collision uses the new
                // position, and then the reinitialize hook runs.
                boxes[i].specRigidbody.Reinitialize();
                OnChallengeZoneBoxReinitialized(boxes[i].specRigidbody);
                RoomChallengeZoneAnimation.Invoke(
                    challenge, boxes[i].spriteAnimator, group.ZoneOccupied[i]);
                // Uses the same outline formula as the update prefix, so both paths show the same
                // growth.
                float scale = Mathf.Lerp(0.01f, 1f, group.ZoneProgress / challenge.WinTimer);
                boxes[i].outlineEast.GetComponent<tk2dSprite>().scale =
                    new Vector3(scale, scale, scale);
            }
            group.ZoneBoxes = boxes;
            // The modifier's private box field gets the same array, so the next update prefix
            // iterates exactly these boxes.
            RoomChallengeZoneBoxField.SetValue(challenge, boxes);
        }

        /// <summary>
        /// Grouped curse pots are placed only on the non-client side. A client skips the original
        /// entirely, so it creates no pots of its own.
        /// </summary>
        public static bool RoomChallengeCursePotStartPrefix(
            CursePotChallengeModifier __instance,
            bool __runOriginal)
        {
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal || Instance.IsClient) return false;
            // One pot per RoughAreaPerCursePot cells, using integer division, with at least one.
            // Example: 130 cells at 40 per pot gives 3 pots; 20 cells gives 1.
            int spawns = Mathf.Max(1, group.Room.CellsWithoutExits.Count
                / __instance.RoughAreaPerCursePot);
            // Rejects any cell whose center is within 8 units of a participant, so pots never
            // appear right beside a player.
            Pathfinding.CellValidator validator = delegate(IntVector2 position)
            {
                foreach (ChallengeParticipant p in group.Participants)
                    if (Vector2.Distance(p.Position, position.ToCenterVector2()) < 8f)
                        return false;
                return true;
            };
            for (int i = 0; i < spawns; i++)
            {
                // Requests a free 1×1 floor cell. A null result skips that attempt, so fewer pots
                // than the count can be placed.
                IntVector2? coordinates = group.Room.GetRandomAvailableCell(
                    new IntVector2?(IntVector2.One), new CellTypes?(CellTypes.FLOOR),
                    false, validator);
                if (coordinates.HasValue)
                {
                    CellData cell = GameManager.Instance.Dungeon.data[coordinates.Value];
                    // Rechecks the cell before use. The cast to object compares references
                    // directly, bypassing Unity's overloaded equality.
                    if ((object)cell.parentRoom == group.Room && cell.type == CellType.FLOOR
                        && !cell.isOccupied && !cell.containsTrap && !cell.isOccludedByTopWall)
                    {
                        // Marks the cell as a trap before spawning, so later attempts in this loop
                        // cannot pick the same cell.
                        cell.containsTrap = true;
                        Instance.SpawnRoomChallengePlaceable(
                            __instance, __instance.CursePot,
                            cell.position - group.Room.area.basePosition,
                            RoomChallengePlaceableKind.CursePot);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The non-client side replaces the start logic: it fetches the bullet bank the original
        /// would have cached, then subscribes to each unbroken breakable in the room that is not
        /// excluded from pot shots.
        /// </summary>
        public static bool RoomChallengeBreakableStartPrefix(
            BreakableProjectileChallengeModifier __instance,
            ref AIBulletBank ___m_bulletBank,
            bool __runOriginal)
        {
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal || Instance.IsClient) return false;
            ___m_bulletBank = __instance.GetComponent<AIBulletBank>();
            // The delegate is bound to this modifier and the break callback. A delegate built the
            // same way in the destroy prefix compares equal, so it can be removed there.
            Action<MinorBreakable> callback = (Action<MinorBreakable>)Delegate.CreateDelegate(
                typeof(Action<MinorBreakable>), __instance, RoomChallengeBreakableCallback);
            foreach (MinorBreakable breakable in StaticReferenceManager.AllMinorBreakables)
            {
                if (breakable == null || breakable.IsBroken
                    || breakable.CenterPoint.GetAbsoluteRoom() != group.Room
                    || breakable.IgnoredForPotShotsModifier) continue;
                breakable.OnBreakContext += callback;
                // Breakables are remembered on the group so the destroy prefix can unsubscribe
                // exactly these.
                group.ProjectileBreakables.Add(breakable);
            }
            return false;
        }

        /// <summary>
        /// Handles a break on the non-client side by aiming at the participant nearest to the
        /// broken object. It fires nothing when there are no participants or when that
        /// participant's EntryAge is below 3.
        /// </summary>
        public static bool RoomChallengeBreakableBrokenPrefix(
            BreakableProjectileChallengeModifier __instance,
            MinorBreakable mb,
            bool __runOriginal)
        {
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal || Instance.IsClient || __instance == null || mb == null)
                return false;
            ChallengeParticipant target = null;
            float nearest = float.MaxValue;
            foreach (ChallengeParticipant participant in group.Participants)
            {
                float distance = Vector2.Distance(participant.Position, mb.CenterPoint);
                if (distance < nearest)
                {
                    nearest = distance;
                    target = participant;
                }
            }
            if (target == null || target.EntryAge < 3f) return false;
            if (__instance.AimAtPlayer)
            {
                // An aimed shot is fired only when the target is more than 1 unit from the
                // breakable, so no zero-length direction is used. Unaimed mode uses a random unit
                // direction.
                if (nearest > 1f)
                    RoomChallengeFireBreakableBullet.Invoke(
                        __instance, mb.CenterPoint, target.Position - mb.CenterPoint);
            }
            else RoomChallengeFireBreakableBullet.Invoke(
                __instance, mb.CenterPoint, UnityEngine.Random.insideUnitCircle.normalized);
            return false;
        }

        /// <summary>
        /// Removes the break callback from every remembered breakable and clears the list, so
        /// breaks after teardown fire nothing.
        /// </summary>
        public static bool RoomChallengeBreakableDestroyPrefix(
            BreakableProjectileChallengeModifier __instance,
            bool __runOriginal)
        {
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            if (group == null) return true;
            if (!__runOriginal) return false;
            Action<MinorBreakable> callback = (Action<MinorBreakable>)Delegate.CreateDelegate(
                typeof(Action<MinorBreakable>), __instance, RoomChallengeBreakableCallback);
            foreach (MinorBreakable breakable in group.ProjectileBreakables)
                if (breakable != null) breakable.OnBreakContext -= callback;
            group.ProjectileBreakables.Clear();
            return false;
        }

        /// <summary>
        /// Patches FriendlyFireChallengeModifier.OnFirstBounce with a postfix and
        /// SilencerInstance.DestroyBulletsInRange with a prefix and postfix. The hooks are looked
        /// up by name, so they must stay public static.
        /// </summary>
        public static void InstallRoomChallengeFriendlyFireHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(FriendlyFireChallengeModifier), "OnFirstBounce"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                    .GetMethod(nameof(ChallengeFriendlyFireFirstBouncePostfix))));
            harmony.Patch(
                AccessTools.Method(typeof(SilencerInstance), "DestroyBulletsInRange"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                    .GetMethod(nameof(ChallengeFriendlyFireBlankPrefix))),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                    .GetMethod(nameof(ChallengeFriendlyFireBlankPostfix))));
        }

        /// <summary>
        /// Arms friendly fire when a projectile bounces for the first time off something other than
        /// a minor breakable. The projectile's owner must be subscribed to the binding and the shot
        /// must be tracked locally with a frame, lease and spawn kind.
        /// </summary>
        public static void ChallengeFriendlyFireFirstBouncePostfix(
            FriendlyFireChallengeModifier __instance, BounceProjModifier mod,
            SpeculativeRigidbody otherRigidbody)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || mod == null
                || otherRigidbody != null && otherRigidbody.minorBreakable != null)
                return;
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            ChallengeBinding binding;
            if (group == null || !group.LocalActive
                || !plugin.challengeModifierBindings.TryGetValue(__instance, out binding))
                return;
            Projectile projectile = mod.GetComponent<Projectile>();
            PlayerController owner = projectile == null
                ? null : projectile.Owner as PlayerController;
            if (owner == null || Array.IndexOf(binding.Subscribers, owner) < 0) return;
            PlayerShot local;
            if (!plugin.localPlayerShots.TryGetValue(projectile, out local)
                || local == null || local.frame == null || local.ownerLease == null
                || local.frame.kind == (byte)PlayerShotFrameWire.SpawnKind.None)
                return;
            // Only the machine that owns the shot arms it: a client uses its own slot and the
            // non-client side uses slot 0.
            int fixedSlot = plugin.IsClient ? plugin.mySlot : 0;
            if (local.ownerLease.slot != fixedSlot) return;
            float damage = ChallengeFriendlyFireRules.PlayerHitDamage(
                projectile.ModifiedDamage,
                (bool)ChallengeFriendlyFirePiercedField.GetValue(projectile),
                projectile.NumberHealthHaversHit,
                GameManager.Instance.PierceDamageScaling);
            // The negated comparison rejects zero, negative and NaN damage alike.
            if (!(damage > 0f)) return;
            ChallengeFriendlyFireWire.Event arm = new ChallengeFriendlyFireWire.Event {
                OwnerSlot = (byte)fixedSlot,
                Kind = (byte)ChallengeFriendlyFireWire.RequestKind.Arm,
                Room = NetworkRoomKey(group.Room.area.basePosition),
                Generation = group.Generation,
                ShotId = local.frame.id,
                Damage = damage,
                Flags = ChallengeFriendlyFireProjectileFlags(projectile),
                DamageTypes = (byte)projectile.damageTypes };
            // Remember returns null when the shot has already stopped or the event is stale, and
            // nothing is sent.
            ChallengeFriendlyFireArmedShot armed = plugin.ChallengeFriendlyFireRemember(arm);
            if (armed == null) return;
            armed.SourceProjectile = projectile;
            // The frame's spawn identity is copied onto the stored source after Remember, so the
            // arm packet can describe the projectile.
            armed.Source.Template = local.frame.template;
            armed.Source.Module = local.frame.module;
            armed.Source.Variant = local.frame.variant;
            armed.Source.Kind = local.frame.kind;
            plugin.ChallengeFriendlyFireSendArm(armed);
        }

        /// <summary>
        /// The capture list is cleared on every call, even when the hook is disabled, so the
        /// postfix never reports shots from an earlier blank.
        /// </summary>
        public static void ChallengeFriendlyFireBlankPrefix(
            Vector2 centerPoint, float radius, bool destroysEnemyBullets,
            bool destroysPlayerBullets = false, bool reflectsBullets = false)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.challengeFriendlyFireBlankCapture.Clear();
            // Only blanks that destroy enemy bullets count, and a blank that reflects bullets
            // without destroying player bullets is ignored.
            if (plugin == null || !plugin.sessionStarted || !destroysEnemyBullets
                || reflectsBullets && !destroysPlayerBullets) return;
            // Squared distances are compared against the squared radius, which avoids a square
            // root for each shot.
            float radiusSqr = radius * radius;
            foreach (ChallengeFriendlyFireArmedShot armed
                in plugin.challengeFriendlyFireArmed.Values)
            {
                if (armed.SourceProjectile != null
                    && plugin.localPlayerShots.ContainsKey(armed.SourceProjectile))
                {
                    Projectile projectile = armed.SourceProjectile;
                    // Local projectiles that have no sprite, are immune to blanks or are not
                    // force-blankable are skipped.
                    if (projectile.sprite == null || projectile.ImmuneToBlanks
                        || !projectile.ForcePlayerBlankable) continue;
                    Vector2 delta = projectile.sprite.WorldCenter - centerPoint;
                    if (delta.sqrMagnitude <= radiusSqr)
                        plugin.challengeFriendlyFireBlankCapture.Add(armed);
                    continue;
                }
                // A shot that is not local is located through the teammate's visual copy, keyed by
                // owner slot and shot id.
                PlayerShot remote;
                if (!plugin.teammateShots.TryGetValue(
                    PlayerShotKey(armed.OwnerSlot, armed.ShotId), out remote)
                    || remote.visual == null) continue;
                Vector2 teammateDelta = remote.visual.WorldCenter - centerPoint;
                if (teammateDelta.sqrMagnitude <= radiusSqr)
                    plugin.challengeFriendlyFireBlankCapture.Add(armed);
            }
        }

        /// <summary>
        /// Reports each captured shot once, guarded by BlankSent. A client sends a Blank request,
        /// while the non-client side accepts a Blank result directly with zero and default hit
        /// data.
        /// </summary>
        public static void ChallengeFriendlyFireBlankPostfix(
            Vector2 centerPoint, float radius, bool destroysEnemyBullets)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            for (int i = 0; i < plugin.challengeFriendlyFireBlankCapture.Count; i++)
            {
                ChallengeFriendlyFireArmedShot armed
                    = plugin.challengeFriendlyFireBlankCapture[i];
                if (armed.BlankSent) continue;
                armed.BlankSent = true;
                if (plugin.IsClient)
                    plugin.SendChallengeFriendlyFireRequest(
                        armed, (byte)ChallengeFriendlyFireWire.RequestKind.Blank);
                else plugin.ChallengeFriendlyFireAcceptResult(
                    armed, (byte)ChallengeFriendlyFireWire.ResultKind.Blank, 0,
                    default(Vector2), default(Vector3), default(Vector2));
            }
            plugin.challengeFriendlyFireBlankCapture.Clear();
        }

        /// <summary>
        /// Returns the group only if it exists, is not force-stopped and has the given generation,
        /// so events from an earlier run of the same room find nothing.
        /// </summary>
        private ChallengeRoomGroup ChallengeFriendlyFireGroup(
            int roomKey, uint generation)
        {
            ChallengeRoomGroup group;
            return challengeRoomGroups.TryGetValue(roomKey, out group)
                && !group.ForceStopped && group.Generation == generation
                ? group : null;
        }

        /// <summary>
        /// A local player can be hit only while the group is locally active, the player is a living
        /// occupant of the group's room, is not ethereal, is vulnerable and is not in an
        /// invulnerability animation frame.
        /// </summary>
        private bool ChallengeFriendlyFireLocalPlayerEligible(
            PlayerController player, ChallengeRoomGroup group)
        {
            return player != null && group != null && group.LocalActive
                && IsLivingLocalRoomOccupant(player) && player.CurrentRoom == group.Room
                && !player.IsEthereal && player.healthHaver.IsVulnerable
                && (player.spriteAnimator == null
                    || !player.spriteAnimator.QueryInvulnerabilityFrame());
        }

        /// <summary>
        /// Stores or refreshes an armed shot keyed by owner slot and shot id. It returns null if
        /// the shot's result is already stopped or the incoming HitIndex is older than the stored
        /// one.
        /// </summary>
        private ChallengeFriendlyFireArmedShot ChallengeFriendlyFireRemember(
            ChallengeFriendlyFireWire.Event value)
        {
            ulong key = PlayerShotKey(value.OwnerSlot, value.ShotId);
            ChallengeFriendlyFireShotResult result;
            if (challengeFriendlyFireResults.TryGetValue(key, out result) && result.Stopped)
                return null;
            ChallengeFriendlyFireArmedShot armed;
            if (challengeFriendlyFireArmed.TryGetValue(key, out armed))
            {
                if (value.HitIndex < armed.HitIndex) return null;
                // A newer hit index starts a new hit, so the claim and pending flags are reset; an
                // equal index only refreshes the data.
                if (value.HitIndex > armed.HitIndex)
                {
                    armed.HitIndex = value.HitIndex;
                    armed.ClaimSent = false;
                    armed.HitPending = false;
                }
                armed.Damage = value.Damage;
                armed.Flags = value.Flags;
                armed.DamageTypes = value.DamageTypes;
                armed.Source = value.Source;
                return armed;
            }
            armed = new ChallengeFriendlyFireArmedShot {
                OwnerSlot = value.OwnerSlot,
                ShotId = value.ShotId,
                RoomKey = value.Room,
                Generation = value.Generation,
                Damage = value.Damage,
                Flags = value.Flags,
                DamageTypes = value.DamageTypes,
                HitIndex = value.HitIndex,
                Source = value.Source,
                NextArmAt = Time.unscaledTime + 0.25f };
            challengeFriendlyFireArmed.Add(key, armed);
            return armed;
        }

        /// <summary>
        /// Bit 1 marks a black bullet and bit 2 ignoring damage caps. Bit 4 marks actor piercing,
        /// set by surviveRigidbodyCollisions alone or by a pierce modifier that allows actors and
        /// has beast mode level one or penetration above 0.
        /// </summary>
        private static byte ChallengeFriendlyFireProjectileFlags(Projectile projectile)
        {
            byte flags = (byte)(
                (projectile.IsBlackBullet ? 1 : 0)
                | (projectile.ignoreDamageCaps ? 2 : 0));
            PierceProjModifier pierce = projectile.GetComponent<PierceProjModifier>();
            if (projectile.BulletScriptSettings.surviveRigidbodyCollisions || pierce != null
                && (!pierce.preventPenetrationOfActors
                    && (pierce.BeastModeLevel == PierceProjModifier.BeastModeStatus.BEAST_MODE_LEVEL_ONE
                        || pierce.penetration > 0)))
                flags |= 4;
            return flags;
        }

        /// <summary>
        /// Finds the goop whose fireEffect is this effect. A cache miss triggers a full rescan of
        /// loaded goops at most every 2 s, but projectile callers may rescan sooner unless their
        /// effect's own retry time has not yet passed.
        /// </summary>
        private GoopDefinition FindFriendlyFireGoop(
            GameActorFireEffect effect, bool fromProjectile = false)
        {
            GoopDefinition found;
            if (friendlyFireGoops.TryGetValue(effect, out found) && found != null)
                return found;
            float now = Time.unscaledTime;
            if (now < friendlyFireGoopScanAt)
            {
                float retryAt;
                // Non-projectile callers inside the 2 s window just get null.
                if (!fromProjectile
                    || (friendlyFireUnresolved.TryGetValue(effect, out retryAt)
                        && now < retryAt)) return null;
            }
            friendlyFireGoopScanAt = now + 2f;
            // The cache is rebuilt from scratch, and the first goop found for each effect wins.
            friendlyFireGoops.Clear();
            foreach (GoopDefinition definition in Resources
                .FindObjectsOfTypeAll<GoopDefinition>())
                if (definition != null && definition.fireEffect != null
                    && !friendlyFireGoops.ContainsKey(definition.fireEffect))
                    friendlyFireGoops.Add(definition.fireEffect, definition);
            friendlyFireGoops.TryGetValue(effect, out found);
            if (fromProjectile && found == null)
            {
                if (!friendlyFireUnresolved.ContainsKey(effect))
                {
                    // At most 128 unresolved effects are tracked. When full, the oldest is dropped
                    // from both the queue and the dictionary before the new one is added.
                    if (friendlyFireUnresolvedOrder.Count == 128)
                        friendlyFireUnresolved.Remove(friendlyFireUnresolvedOrder.Dequeue());
                    friendlyFireUnresolvedOrder.Enqueue(effect);
                }
                // Each projectile miss pushes that effect's next retry 2 s ahead.
                friendlyFireUnresolved[effect] = now + 2f;
            }
            return found;
        }

        /// <summary>
        /// While the source projectile exists, damage and a full source snapshot are re-read from
        /// it, and a non-positive damage stops the send. Without a projectile, the stored values
        /// are sent as they are.
        /// </summary>
        private void ChallengeFriendlyFireSendArm(ChallengeFriendlyFireArmedShot armed)
        {
            if (armed.SourceProjectile != null)
            {
                Projectile projectile = armed.SourceProjectile;
                bool pierced = (bool)ChallengeFriendlyFirePiercedField.GetValue(projectile);
                float damage = ChallengeFriendlyFireRules.PlayerHitDamage(
                    projectile.ModifiedDamage, pierced, projectile.NumberHealthHaversHit,
                    GameManager.Instance.PierceDamageScaling);
                if (!(damage > 0f)) return;
                armed.Damage = damage;
                armed.BaseDamage = projectile.ModifiedDamage;
                armed.NativeHitCount = projectile.NumberHealthHaversHit;
                PierceProjModifier pierce = projectile.GetComponent<PierceProjModifier>();
                // Unlimited piercing is stored as int.MaxValue; otherwise the count is the
                // modifier's penetration when actor piercing is allowed, else 0.
                armed.RemainingPierces = projectile.BulletScriptSettings
                    .surviveRigidbodyCollisions || (pierce != null
                    && !pierce.preventPenetrationOfActors && pierce.BeastModeLevel
                    == PierceProjModifier.BeastModeStatus.BEAST_MODE_LEVEL_ONE)
                    ? int.MaxValue
                    : (pierce != null && !pierce.preventPenetrationOfActors
                        ? pierce.penetration : 0);
                armed.Flags = ChallengeFriendlyFireProjectileFlags(projectile);
                armed.DamageTypes = (byte)projectile.damageTypes;
                armed.Source.Force = projectile.baseData.force;
                Vector2 velocity = projectile.specRigidbody.Velocity;
                armed.Source.VelocityX = velocity.x;
                armed.Source.VelocityY = velocity.y;
                Vector2 motion = projectile.Direction * projectile.Speed;
                armed.Source.MotionX = motion.x;
                armed.Source.MotionY = motion.y;
                Vector2 knockback = projectile.HasFixedKnockbackDirection
                    ? BraveMathCollege.DegreesToVector(
                        projectile.FixedKnockbackDirection)
                    : projectile.LastVelocity;
                armed.Source.KnockbackX = knockback.x;
                armed.Source.KnockbackY = knockback.y;
                armed.Source.Angle = projectile.transform.eulerAngles.z;
                armed.Source.Flip = (byte)((projectile.sprite.FlipX ? 1 : 0)
                    | (projectile.sprite.FlipY ? 2 : 0));
                // Effect bits: 1 is a speed effect that affects players, 2 is a fire effect that
                // affects players, and 4 is a fire status effect in the status list.
                armed.Source.Effects = 0;
                if (projectile.AppliesSpeedModifier
                    && projectile.speedEffect.AffectsPlayers)
                    armed.Source.Effects |= 1;
                armed.Source.SpeedChance = projectile.SpeedApplyChance;
                if (projectile.AppliesFire && projectile.fireEffect.AffectsPlayers)
                {
                    armed.Source.Effects |= 2;
                    armed.Source.FireChance = projectile.FireApplyChance;
                    // The fire source is worked out again only when the fire effect changed or no
                    // source was found before. A value of 1 means a synergy processor provided the
                    // effect, 2 a goop named in FireGoop, and 0 none found.
                    if (!ReferenceEquals(armed.FireEffect, projectile.fireEffect)
                        || armed.Source.FireSource == 0)
                    {
                        armed.FireEffect = projectile.fireEffect;
                        armed.Source.FireSource = 0;
                        armed.Source.FireGoop = string.Empty;
                        ModifyProjectileSynergyProcessor synergy = projectile
                            .GetComponent<ModifyProjectileSynergyProcessor>();
                        if (synergy != null && ReferenceEquals(
                            synergy.FireEffect, projectile.fireEffect))
                            armed.Source.FireSource = 1;
                        else
                        {
                            PlayerController owner = projectile.Owner as PlayerController;
                            GoopDefinition goop = owner == null
                                ? null : owner.CurrentGoop;
                            // The owner's current goop is tried first, and the cached scan is used
                            // only when that goop's fire effect differs.
                            if (goop == null || !ReferenceEquals(
                                goop.fireEffect, projectile.fireEffect))
                                goop = FindFriendlyFireGoop(
                                    projectile.fireEffect, true);
                            if (goop != null)
                            {
                                armed.Source.FireSource = 2;
                                armed.Source.FireGoop = goop.name;
                            }
                        }
                    }
                }
                if (projectile.statusEffectsToApply.Exists(
                    effect => effect is GameActorFireEffect && effect.AffectsPlayers))
                    armed.Source.Effects |= 4;
            }
            ChallengeFriendlyFireWire.Event arm = new ChallengeFriendlyFireWire.Event {
                OwnerSlot = (byte)armed.OwnerSlot,
                Kind = (byte)ChallengeFriendlyFireWire.RequestKind.Arm,
                Room = armed.RoomKey, Generation = armed.Generation,
                ShotId = armed.ShotId, Damage = armed.Damage,
                Flags = armed.Flags, DamageTypes = armed.DamageTypes,
                HitIndex = armed.HitIndex, Source = armed.Source };
            byte[] packet = ChallengeFriendlyFireWire.Build(Magic,
                WireRevision, arm);
            // A client sends to its peer, while the non-client side broadcasts to everyone.
            if (IsClient) SendWorldPacket(packet, manualPeer);
            else BroadcastWorldPacket(packet);
            // Sets the next arm time 0.25 s after this send.
            armed.NextArmAt = Time.unscaledTime + 0.25f;
        }

        /// <summary>
        /// Builds a request carrying the hit contact, shot position and center, queues it with its
        /// next send 0.35 s later, and sends it once to the peer right away.
        /// </summary>
        private void SendChallengeFriendlyFireRequest(
            ChallengeFriendlyFireArmedShot armed, byte kind)
        {
            ChallengeFriendlyFireWire.Event value = new ChallengeFriendlyFireWire.Event {
                OwnerSlot = (byte)armed.OwnerSlot, Kind = kind,
                Room = armed.RoomKey, Generation = armed.Generation,
                ShotId = armed.ShotId, Flags = armed.Flags,
                DamageTypes = armed.DamageTypes, HitIndex = armed.HitIndex,
                ContactX = armed.Contact.x, ContactY = armed.Contact.y,
                ShotX = armed.HitPosition.x, ShotY = armed.HitPosition.y,
                ShotZ = armed.HitPosition.z, CenterX = armed.HitCenter.x,
                CenterY = armed.HitCenter.y };
            challengeFriendlyFireRequests.Add(new ChallengeFriendlyFireRequest {
                Value = value, NextSend = Time.unscaledTime + 0.35f });
            SendWorldPacket(ChallengeFriendlyFireWire.Build(Magic,
                WireRevision, value), manualPeer);
        }
    }
}
