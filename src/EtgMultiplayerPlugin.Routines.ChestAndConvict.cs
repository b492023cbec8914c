/*
 * Coroutines run by the plugin for client boss lighting, boss smoke sampling, chest revival, local
 * clone preparation, and the Convict death and ending replays. Most take a value on entry, such as
 * a dungeon, a generation object, a session epoch or a lease. They compare it with the current
 * plugin field on each resume and stop once the two differ. Several use try/finally so that shared
 * state is reset whether the coroutine completes or breaks out early. That state includes the
 * smoke routine reference, the clone preparation flags and the ending replay depth.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private IEnumerator BindNetworkBossLight(BossLightHelper helper, Dungeon dungeon, RoomHandler room)
        {
            // Polls once per frame until the helper already has a health link, this side stops
            // being a client, or the dungeon changes. It binds the light to the first boss actor
            // on this client's floor whose position falls inside the given room.
            while (helper != null && IsClient && ReferenceEquals(dungeon, bossLightDungeon) && ReferenceEquals(dungeon, GameManager.Instance.Dungeon) && BossLightHealth.GetValue(helper) == null)
            {
                foreach (EnemyState state in enemyStates.Values)
                {
                    AIActor actor = state.actor;
                    if (state.floor == myFloor && actor != null && actor.healthHaver != null && actor.healthHaver.IsBoss && dungeon.GetRoomFromPosition(actor.transform.position.IntXY()) == room)
                    {
                        InitializeBossLight(helper, actor.healthHaver);
                        // One binding is enough, so the search ends here and any other boss in the
                        // room is left alone.
                        yield break;
                    }
                }
                yield return null;
            }
        }

        private IEnumerator ObserveCannonbalrogSmoke(object generation)
        {
            const float MinimumSampleInterval = 0.05f;

            try
            {
                object frameEnd = new WaitForEndOfFrame();
                float nextSample = 0f;
                // The passed generation acts as an ownership token: once the field points at
                // another object, this loop ends at its next check.
                while (ReferenceEquals(generation, cannonbalrogSmokeGeneration))
                {
                    yield return frameEnd;
                    // Checked again after the end-of-frame wait, because the generation can change
                    // while the frame runs.
                    if (!ReferenceEquals(generation, cannonbalrogSmokeGeneration))
                        break;
                    if (!CanCaptureCannonbalrogSmoke())
                    {
                        // When capture is no longer possible, every open capture is ended before
                        // leaving.
                        foreach (CannonbalrogSmokeCapture capture in cannonbalrogSmokeCaptures.Values)
                            EndCannonbalrogSmokeCapture(capture);
                        break;
                    }

                    float now = Time.unscaledTime;
                    // Samples at most every 0.05 seconds of unscaled time. With now at 1.00,
                    // nextSample becomes 1.05, so frames at 1.02 and 1.04 are skipped. A NaN or
                    // infinite clock skips sampling.
                    if (float.IsNaN(now) || float.IsInfinity(now) || now < nextSample)
                        continue;
                    nextSample = now + MinimumSampleInterval;
                    SampleCannonbalrogSmokeCaptures();
                    if (!HasLiveBosses)
                        break;
                }
            }
            finally
            {
                // Clears the routine reference only if this run still owns the generation, so a
                // newer routine's reference is kept.
                if (ReferenceEquals(generation, cannonbalrogSmokeGeneration))
                    cannonbalrogSmokeRoutine = null;
            }
        }

        private IEnumerator RunChestExchange(Chest chest, bool delay)
        {
            // Only the host commits a chest revival, targeting a player found near the chest's
            // bottom centre and using the host floor counter.
            if (!IsClient)
            {
                Vector2 anchor = chest.sprite.WorldBottomCenter;
                int slot = FindChestRevivalTarget(anchor);
                if (slot >= 0)
                {
                    CoopLife life = GetCoopLife(slot);
                    life.anchor = anchor;
                    // The delay flag picks the revival kind: Chest when delayed, ChestImmediate
                    // otherwise. The target's death count is passed as it stands.
                    CommitCoopRevival(slot, life.deaths, -1, hostFloorCounter, delay ? CoopRevivalKind.Chest : CoopRevivalKind.ChestImmediate);
                }
            }
            // The 0.7 second wait applies on host and client alike, before the open and fuse-stop
            // sounds.
            if (delay)
                yield return new WaitForSeconds(0.7f);
            AkSoundEngine.PostEvent("play_obj_chest_open_01", chest.gameObject);
            AkSoundEngine.PostEvent("stop_obj_fuse_loop_01", chest.gameObject);
        }

        private IEnumerator PrepareLocalClone(int floor, byte selected)
        {
            // Does nothing when no session runs or this floor already has a prepared clone, so
            // repeat calls for one floor are ignored.
            if (!sessionStarted || preparedCloneFloor == floor)
                yield break;
            // The epoch captured here lets the loop notice a session that ended or restarted while
            // the clone effect was running.
            uint owner = sessionEpoch;
            IEnumerator clone = null;
            bool completed = false;
            try
            {
                preparedCloneFloor = floor;
                localCloneSlot = selected;
                localCloneWaiting = false;
                clonePreparationPending = true;
                if (localDowned)
                    RestoreCoopPlayer(false);
                PlayerController player = GameManager.Instance.PrimaryPlayer;
                player.healthHaver.IsVulnerable = true;
                // The game's clone effect coroutine is stepped by hand, so the session and link
                // checks can run between its steps.
                clone = (IEnumerator)NativeCloneEffect.Invoke(player, null);
                if (!sessionStarted || sessionEpoch != owner || (IsClient && link != LinkState.Connected))
                    yield break;
                while (clone.MoveNext())
                {
                    yield return clone.Current;
                    if (!sessionStarted || sessionEpoch != owner || (IsClient && link != LinkState.Connected))
                        yield break;
                }
                // Set only when the clone effect ran to its end without an early exit.
                completed = true;
            }
            finally
            {
                bool disposed = false;
                try
                {
                    IDisposable disposable = clone as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                    disposed = true;
                }
                finally
                {
                    clonePreparationPending = false;
                    clonePreparationRoutine = null;
                    // If the effect did not finish or could not be disposed, the clone slots and
                    // prepared floor are cleared and the UI camera is turned back on, so a later
                    // call for this floor can try again.
                    if (!completed || !disposed)
                    {
                        localCloneSlot = teamCloneSlot = 0;
                        preparedCloneFloor = -1;
                        if (GameUIRoot.Instance != null)
                            GameUIRoot.Instance.ToggleUICamera(true);
                    }
                }
            }
        }

        private static IEnumerator RemoveCompanionBodiesAfterScripts(SpeculativeRigidbody[] bodies)
        {
            // Waits one frame so the bodies are destroyed only after this frame's scripts have
            // run.
            yield return null;
            for (int i = 0; i < bodies.Length; i++)
                if (bodies[i] != null)
                    UnityEngine.Object.Destroy(bodies[i]);
        }

        private IEnumerator ReplayConvictDeathShowRoutine(AIActor actor, Component controller, int token)
        {
            convictDeathShows++;
            bool started = false;
            // Position is taken up front, so the ending replay still receives it if the actor is
            // gone later.
            Vector3 position = actor != null && actor.transform != null ? actor.transform.position : Vector3.zero;
            try
            {
                if (actor != null && actor.aiAnimator != null)
                {
                    actor.aiAnimator.enabled = true;
                    if (actor.spriteAnimator != null)
                        actor.spriteAnimator.enabled = true;
                    if (actor.aiAnimator.ChildAnimator != null)
                        actor.aiAnimator.ChildAnimator.gameObject.SetActive(false);
                    // Tries the "die" animation first and falls back to "death"; started records
                    // whether either began.
                    started = actor.aiAnimator.PlayUntilCancelled("die", true, null, -1f, false) ||
                              actor.aiAnimator.PlayUntilCancelled("death", true, null, -1f, false);
                }
                // If the AI animator started nothing, the sprite animator plays "die" when that
                // clip exists and "death" otherwise.
                if (!started && actor != null && actor.spriteAnimator != null)
                {
                    actor.spriteAnimator.enabled = true;
                    if (actor.spriteAnimator.GetClipByName("die") != null)
                        actor.spriteAnimator.Play("die");
                    else
                        actor.spriteAnimator.Play("death");
                }
            }
            catch (Exception error)
            {
                LogBoth("convict client death: could not start death clip: " + error.Message);
            }
            LogBoth("convict client death show: token=" + token + " clipStarted=" + (started ? 1 : 0) + " shows=" + convictDeathShows);
            yield return null;

            // Waits while a die or death clip plays, for at most 6 seconds of unscaled time. The
            // first frame with neither playing ends the wait, and an animator exception counts as
            // not playing.
            float timeoutAt = Time.unscaledTime + 6f;
            bool observedClip = false;
            while (actor != null && actor.gameObject != null && Time.unscaledTime < timeoutAt)
            {
                bool playing = false;
                try
                {
                    playing = actor.aiAnimator != null && (actor.aiAnimator.IsPlaying("die") || actor.aiAnimator.IsPlaying("death"));
                }
                catch (Exception)
                {
                }
                if (playing)
                {
                    observedClip = true;
                    yield return null;
                    continue;
                }
                break;
            }
            convictReplayCompletions++;
            LogBoth("convict client death show complete: token=" + token + " clipSeen=" + (observedClip ? 1 : 0) +
                " completions=" + convictReplayCompletions + " endingRefusals=" + convictEndingRefusals);
            // The body is retired before the ending starts, whether or not the clip was seen.
            RetireBossBody(actor, token, RetiringVisualReason.ClipDone);
            ConvictPastController malformedOriginal = UnityEngine.Object.FindObjectOfType<ConvictPastController>();
            // The ending replay needs a ConvictPastController in the scene; without one the show
            // stops after retiring the body.
            if (malformedOriginal == null)
            {
                LogBoth("convict client ending unavailable: ConvictPastController missing");
                yield break;
            }
            StartConvictEndingReplay(malformedOriginal, position);
        }

        private IEnumerator RunConvictEndingReplay(ConvictEndingReplayLease lease)
        {
            try
            {
                // Steps the ending driver through AdvanceConvictEnding and yields each instruction
                // it produces through ConvictUnscaledWait. UnityResumed is false while Unity holds
                // that instruction and true once it resumes.
                while (AdvanceConvictEnding(lease) && !lease.Finished)
                {
                    object current = lease.Driver.Current;
                    lease.ResumedInstruction = current;
                    lease.UnityResumed = false;
                    yield return ConvictUnscaledWait(current);
                    lease.UnityResumed = true;
                    if (lease.Finished)
                        yield break;
                }
            }
            finally
            {
                // The depth reset and lease finish run on every exit, passing whatever result the
                // driver holds at that point.
                convictEndingMoveNextDepth = 0;
                FinishConvictEndingReplay(lease, lease.Driver.Result);
            }
        }
    }
}
