/*
 * Coroutines that finish escape-item world effects on the host and replay boss death animations on
 * a client. HostEscapeWorldHalf and HostRopeWorldHalf poll once per frame until the player in a
 * slot is standing in the destination room. Once that happens, they reset the room that was left
 * if it is eligible, kill that room's projectiles of the matching escape style, bump a counter and
 * log. Both wait at most six unscaled seconds, and both stop early when activeItemAnswerGeneration
 * changes. The three death-show routines drive animator clips on an AIActor, wait bounded or
 * externally signalled times, and end by calling RetireBossBody with ClipDone.
 */
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Per-pickup record pairing the original PickupObject with its state, token, position,
        /// optional reward pedestal and rainbow group, plus the owners for whom it has already been
        /// materialized.
        /// </summary>
        private sealed class PersonalLootTemplate
        {
            public PickupState state;
            public PickupObject original;
            public string token;
            public Vector2 position;
            public bool bossReward;
            public RewardPedestal pedestal;
            public byte pedestalVariant;
            public float pedestalPlacementRetryAt;
            public RainbowLootGroup rainbowGroup;
            /// <summary>
            /// The reference is readonly but the set's contents are not; a HashSet ignores a second
            /// Add of the same Guid, so an owner is recorded at most once.
            /// </summary>
            public readonly HashSet<Guid> materializedOwners = new HashSet<Guid>();
        }
        /// <summary>
        /// Host-side escape (TELEPORTER style) completion for one slot and answer ordinal; ends
        /// immediately when no peer holds the slot.
        /// </summary>
        private IEnumerator HostEscapeWorldHalf(RoomHandler from, RoomHandler to,
            int slot, uint ordinal, Action onArrived = null)
        {
            Peer peer;
            if (!TryPeerBySlot(slot, out peer)) yield break;
            // The incarnation is captured so a peer that reconnects into the same slot with a new
            // incarnationId ends the wait instead of inheriting it.
            Guid incarnation = peer.incarnationId;
            // Any later change to activeItemAnswerGeneration ends the loop and also skips clearing
            // escapeWorldPending below.
            int generation = activeItemAnswerGeneration;
            // Unscaled time keeps the six-second budget independent of pauses or slow motion.
            float deadline = Time.unscaledTime + 6f;
            bool arrived = false;
            bool acknowledged = false;
            // Once the controller reaches the destination room, allow at most
            // three more seconds for the owner's acknowledgement.
            while (Time.unscaledTime < deadline && generation ==
                    activeItemAnswerGeneration && TryPeerBySlot(slot, out peer) &&
                    peer.incarnationId == incarnation)
            {
                Vector2 position;
                // A zero position is treated as having no usable position, so that frame does not
                // count as an arrival.
                if (!arrived && TryCoopPosition(slot, out position) &&
                        position != Vector2.zero)
                {
                    // The position is floored to a cell before the room lookup, e.g. (10.7, 3.2)
                    // becomes (10, 3).
                    RoomHandler controller = GameManager.Instance.Dungeon.data
                        .GetAbsoluteRoomFromPosition(position.ToIntVector2(
                            VectorConversions.Floor));
                    if (controller == to)
                    {
                        arrived = true;
                        // The deadline is only ever extended, never shortened: arriving at t=1
                        // with a deadline of 6 gives 4, so 6 stays; arriving at t=5 moves the
                        // deadline to 8.
                        float extended = Time.unscaledTime + 3f;
                        if (extended > deadline) deadline = extended;
                    }
                }
                if (arrived)
                {
                    Dictionary<uint, ActiveItemAnswer> answersNow;
                    ActiveItemAnswer answerNow;
                    // The acknowledgement is only checked once arrived, so an ack that was already
                    // present is picked up on the very frame of arrival.
                    if (activeItemAnswers.TryGetValue(incarnation, out answersNow) &&
                            answersNow.TryGetValue(ordinal, out answerNow) &&
                            answerNow.ownerAcked)
                    {
                        acknowledged = true;
                        break;
                    }
                }
                yield return null;
            }
            Dictionary<uint, ActiveItemAnswer> answers;
            ActiveItemAnswer answer;
            // The pending flag is cleared whether or not the controller arrived or was
            // acknowledged, as long as the generation is unchanged and the answer still exists.
            if (generation == activeItemAnswerGeneration &&
                activeItemAnswers.TryGetValue(incarnation, out answers) &&
                answers.TryGetValue(ordinal, out answer))
            {
                answer.escapeWorldPending = false;
            }
            if (acknowledged)
            {
                // Only controllers that arrived and were acknowledged get here.
                if (onArrived != null) onArrived();
                // Eligible when the left room still has room-clear enemies or never had any
                // enemies; a room that has been cleared, or a null room, is not reset.
                bool resetEligible = from != null &&
                    (from.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear) ||
                    !from.EverHadEnemies);
                if (resetEligible)
                {
                    // A reset failure is logged; the style projectiles are still
                    // cleared below.
                    try
                    {
                        EscapeWorldReset(from,
                            PlayerController.EscapeSealedRoomStyle.TELEPORTER);
                    }
                    catch (Exception exception)
                    {
                        LogBoth("Escape room reset for " + RoomName(from) +
                            " failed: " + exception.Message);
                    }
                }
                // Only projectiles whose DieInAir returned without throwing are counted; nulls are
                // skipped and per-projectile exceptions are swallowed.
                int cleared = 0;
                ReadOnlyCollection<Projectile> styleProjectiles =
                    EscapeWorldProjectiles(from,
                        PlayerController.EscapeSealedRoomStyle.TELEPORTER);
                // The collection is walked from last to first.
                for (int index = styleProjectiles.Count - 1; index >= 0;
                        index--)
                {
                    Projectile projectile = styleProjectiles[index];
                    if (projectile == null) continue;
                    try { projectile.DieInAir(false, true, true, false); cleared++; }
                    catch (Exception) { }
                }
                // Run-wide tallies, incremented once per acknowledged escape.
                activeItemEscapeWorldHalves++;
                activeItemEscapeProjectilesCleared += cleared;
                LogBoth("Authoritative escape world half for slot " + slot +
                    " ordinal " + ordinal + ": cleared " + cleared +
                    " projectile(s), eligible=" + resetEligible +
                    " left=" + RoomName(from) + " arrived=" + RoomName(to));
            }
        }
        /// <summary>
        /// Rope (ESCAPE_SPIN style) variant of the escape world half. It has no peer or
        /// acknowledgement check; instead it guards on session state each frame. It acts as soon as
        /// the slot's player reaches the destination room.
        /// </summary>
        private IEnumerator HostRopeWorldHalf(RoomHandler from, RoomHandler to,
            int slot, uint ordinal)
        {
            int generation = activeItemAnswerGeneration;
            uint epoch = sessionEpoch;
            float deadline = Time.unscaledTime + 6f;
            bool arrived = false;
            while (Time.unscaledTime < deadline)
            {
                GameManager rope = GameManager.Instance;
                // Any session stop, generation or epoch change, or missing dungeon data ends the
                // coroutine without touching either room.
                if (!sessionStarted || generation != activeItemAnswerGeneration ||
                        epoch != sessionEpoch ||
                        rope == null || rope.Dungeon == null || rope.Dungeon.data == null)
                    yield break;
                Vector2 position;
                if (TryCoopPosition(slot, out position) && position != Vector2.zero)
                {
                    RoomHandler controller = GameManager.Instance.Dungeon.data
                        .GetAbsoluteRoomFromPosition(position.ToIntVector2(
                        VectorConversions.Floor));
                    if (controller == to)
                    {
                        arrived = true;
                        break;
                    }
                }
                // One poll per frame, up to six unscaled seconds after the coroutine starts.
                yield return null;
            }
            if (arrived)
            {
                GameManager escape = GameManager.Instance;
                // The session and dungeon state are rechecked after the loop, because the break
                // can happen in the same frame as the last check.
                arrived = sessionStarted && generation == activeItemAnswerGeneration &&
                    epoch == sessionEpoch &&
                    escape != null && escape.Dungeon != null &&
                    escape.Dungeon.data != null;
            }
            if (arrived)
            {
                // Same eligibility rule as the teleporter case, except that the dungeon's entrance
                // room is never reset.
                bool resetEligible = from != null && from !=
                    GameManager.Instance.Dungeon.data.Entrance &&
                    (from.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear) ||
                    !from.EverHadEnemies);
                if (resetEligible)
                {
                    // A reset failure is logged; the style projectiles are still
                    // cleared below.
                    try
                    {
                        EscapeWorldReset(from,
                            PlayerController.EscapeSealedRoomStyle.ESCAPE_SPIN);
                    }
                    catch (Exception exception)
                    {
                        LogBoth("Escape-rope room reset for " + RoomName(from) +
                            " failed: " + exception.Message);
                    }
                }
                // Projectiles are collected even when no reset ran, so a room that is not reset
                // still loses its escape-spin projectiles.
                ReadOnlyCollection<Projectile> styleProjectiles =
                    EscapeWorldProjectiles(from,
                        PlayerController.EscapeSealedRoomStyle.ESCAPE_SPIN);
                for (int index = styleProjectiles.Count - 1; index >= 0; index--)
                {
                    Projectile projectile = styleProjectiles[index];
                    if (projectile == null) continue;
                    projectile.DieInAir(false, true, true, false);
                }
                // Counted per rope arrival; unlike the teleporter path, no count of cleared
                // projectiles is kept.
                activeItemRopeWorldHalves++;
                LogBoth("Authoritative escape-rope world half for slot " + slot +
                    " ordinal " + ordinal + ": eligible=" + resetEligible +
                    " left=" + RoomName(from) + " arrived=" + RoomName(to));
            }
        }
        /// <summary>
        /// Client replay of the Meduzi death. It starts the death clip, then waits until the host's
        /// corpse terminal for this id appears in meduziCorpseTerminals. After that it plays
        /// "burst", which destroys the object, and retires the body once the object is gone or
        /// inactive.
        /// </summary>
        private IEnumerator ReplayMeduziDeathShowRoutine(AIActor actor, int token,
            ushort id)
        {
            bool fired = false;
            try
            {
                // Both animators are enabled before playing, so the clip can run even if they were
                // switched off earlier.
                if (actor.aiAnimator != null) actor.aiAnimator.enabled = true;
                if (actor.spriteAnimator != null) actor.spriteAnimator.enabled = true;
                if (actor.aiAnimator != null)
                    fired = actor.aiAnimator.PlayUntilCancelled("death", false);
                // Fall back to the sprite animator when the AI animator did not
                // start the death clip.
                if (!fired && actor.spriteAnimator != null)
                    actor.spriteAnimator.Play("death");
            }
            catch (Exception exception)
            {
                LogBoth("meduzi client death show: could not start death clip: " +
                    exception.Message);
            }
            // Reports 1 only when the AI animator started the clip; the sprite-animator fallback
            // logs 0.
            LogBoth("meduzi client death show: started=" + (fired ? 1 : 0));
            // This wait has no time limit; it ends only when the id arrives or the actor or its
            // GameObject is gone.
            while (actor != null && actor.gameObject != null &&
                !meduziCorpseTerminals.Contains(id))
                yield return null;
            // If the actor vanished while waiting, the burst is skipped and the body is retired
            // directly.
            if (actor == null || actor.gameObject == null)
            {
                RetireBossBody(actor, token, RetiringVisualReason.ClipDone);
                yield break;
            }
            if (actor.aiAnimator != null) actor.aiAnimator.enabled = false;
            if (actor.specRigidbody != null) actor.specRigidbody.enabled = false;
            actor.spriteAnimator.PlayAndDestroyObject("burst");
            // Waits for PlayAndDestroyObject to deactivate or destroy the object before retiring.
            while (actor != null && actor.gameObject != null &&
                actor.gameObject.activeSelf) yield return null;
            RetireBossBody(actor, token, RetiringVisualReason.ClipDone);
        }
        /// <summary>
        /// Client replay of the Resourceful Rat burrowing away. The rat walks toward the target
        /// from RatBurrowTarget, then plays its pitfall clip.
        /// </summary>
        private IEnumerator ReplayRatBurrowDeathShowRoutine(AIActor actor, int token)
        {
            // Increments the field and uses the new value as this show's number in the log.
            long show = ratBurrowShows += 1;
            Vector2 start = (Vector2)actor.transform.position;
            // Wait, play the grate animation, wait again, then walk to the
            // burrow target and play the pitfall clip.
            Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            // The room controller is found via the cell under the floored start position; if any
            // link in that chain is null, grate stays null and only the grate clip is skipped, not
            // the waits.
            CellData cell = dungeon != null && dungeon.data != null
                ? dungeon.data.GetCellSafe(Mathf.FloorToInt(start.x),
                    Mathf.FloorToInt(start.y)) : null;
            RoomHandler room = cell != null ? cell.parentRoom : null;
            ResourcefulRatBossRoomController controller = room != null &&
                room.hierarchyParent != null
                ? room.hierarchyParent.GetComponentInChildren<ResourcefulRatBossRoomController>()
                : null;
            tk2dSpriteAnimator grate = controller != null ? controller.grateAnimator : null;
            // These waits run on scaled time.
            float shadowBegin = Time.time + 0.66f;
            // First pause of 0.66 seconds, followed by a second of 0.33 seconds once the grate
            // clip starts.
            while (actor != null && Time.time < shadowBegin)
                yield return null;
            if (actor != null && grate != null)
            {
                tk2dSpriteAnimationClip clip = grate.GetClipByName("rat_grate");
                if (clip != null) grate.Play(clip);
            }
            float grateEnd = Time.time + 0.33f;
            while (actor != null && Time.time < grateEnd) yield return null;
            // A destroyed actor yields a zero center, and the later steps guard against the null
            // actor.
            Vector2 actorCenter = actor != null && actor.transform != null
                ? (Vector2)actor.transform.position : Vector2.zero;
            Vector2 center = RatBurrowTarget(actor, actorCenter);
            Vector2 source = actor != null && actor.specRigidbody != null
                ? actor.specRigidbody.UnitCenter : actorCenter;
            Vector2 direction = center - source;
            bool walkStarted = false;
            bool dodgeStarted = false;
            float length = 0f;
            if (actor != null && actor.aiAnimator != null)
            {
                actor.aiAnimator.enabled = true;
                if (actor.spriteAnimator != null) actor.spriteAnimator.enabled = true;
                actor.aiAnimator.LockFacingDirection = true;
                actor.aiAnimator.FacingDirection = direction.ToAngle();
            }
            // The walk runs only when the source lies outside a 4-by-4 box around the target; e.g.
            // a source at (5,5) with the target at (8,5) has x=5 below 6, so it walks.
            if (!source.IsWithin(center - new Vector2(2f, 2f),
                center + new Vector2(2f, 2f)))
            {
                walkStarted = PlayRetiringBossClip(actor, "move");
                float distance = direction.magnitude;
                // The distance is non-zero here, because a source outside the box cannot equal the
                // center.
                Vector2 normalized = direction / distance;
                float travelled = 0f;
                // The rat moves at 7 units per second, with travel time capped at 6 seconds (42
                // units). For example, a distance of 14 takes 2 seconds, and the dodge clip starts
                // once less than 2.5 units remain.
                while (length < distance && actor != null && travelled < 6f)
                {
                    if (!dodgeStarted && distance - length < 2.5f)
                        dodgeStarted = PlayRetiringBossClip(actor, "dodge");
                    travelled += BraveTime.DeltaTime;
                    length = Mathf.Min(distance, 7f * travelled);
                    // The new position is placed along the line from the transform position, while
                    // the direction was measured from the rigidbody center.
                    actor.transform.position = actorCenter + normalized * length;
                    yield return null;
                }
            }
            bool pitfallStarted = PlayRetiringBossClip(actor, "pitfall");
            float pitfallLength = 0f;
            try
            {
                // The clip length is read on the same frame the pitfall clip was requested; any
                // exception leaves it at 0.
                if (actor != null && actor.aiAnimator != null)
                    pitfallLength = actor.aiAnimator.CurrentClipLength;
            }
            catch (Exception) { }
            // The wait is clamped to 0–6 seconds, e.g. a clip length of 8 gives 6.
            float end = Time.time + Mathf.Clamp(pitfallLength, 0f, 6f);
            while (actor != null && actor.gameObject != null &&
                Time.time < end) yield return null;
            LogBoth("rat client burrow show complete: token=" + token + " move=" +
                (walkStarted ? 1 : 0) + " dodge=" + (dodgeStarted ? 1 : 0) +
                " pitfall=" + (pitfallStarted ? 1 : 0) + " pitfallLen=" +
                pitfallLength.ToString("0.00") + " walked=" +
                length.ToString("0.0") + " shows=" + show);
            RetireBossBody(actor, token, RetiringVisualReason.ClipDone);
        }
        /// <summary>
        /// Client replay of the mech boss death. It plays "death", waits one frame, reads the clip
        /// length, waits that long (at most 6 seconds), then retires the body.
        /// </summary>
        private IEnumerator ReplayMechDeathShowRoutine(AIActor actor, int token)
        {
            long show = mechDeathShows += 1;
            bool deathStarted = false;
            float length = 0f;
            try
            {
                if (actor != null && actor.aiAnimator != null)
                {
                    actor.aiAnimator.enabled = true;
                    if (actor.spriteAnimator != null) actor.spriteAnimator.enabled = true;
                }
                deathStarted = PlayRetiringBossClip(actor, "death");
            }
            catch (Exception exception)
            {
                LogBoth("mech client death show: could not start death: " +
                    exception.Message);
            }
            // The clip length is read one frame after the death clip was requested.
            yield return null;
            try
            {
                if (actor != null && actor.aiAnimator != null)
                    length = actor.aiAnimator.CurrentClipLength;
            }
            catch (Exception) { }
            LogBoth("mech client death show: token=" + token + " deathStarted=" +
                (deathStarted ? 1 : 0) + " clipLen=" + length.ToString("0.00") +
                " shows=" + show);
            float elapsed = 0f;
            float end = Mathf.Clamp(length, 0f, 6f);
            // Elapsed time is added after each yield using BraveTime.DeltaTime, so a clip length
            // of 0 ends the wait at once.
            while (actor != null && actor.gameObject != null && elapsed < end)
            {
                yield return null;
                elapsed += BraveTime.DeltaTime;
            }
            LogBoth("mech client death show complete: token=" + token + " death=" +
                (deathStarted ? 1 : 0) + " clipLen=" + length.ToString("0.00") +
                " shows=" + show);
            // Runs whether or not the clip started or the actor survived, so the token is always
            // retired here.
            RetireBossBody(actor, token, RetiringVisualReason.ClipDone);
        }
    }
}
