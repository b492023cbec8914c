/*
 * Coroutine wrappers on the plugin keep host and clients in step around dungeon building and
 * scripted sequences. On the host, the native floor builder runs untouched and its finished layout
 * is captured as bytes that must survive an encode, decode and re-encode roundtrip. Clients skip
 * their builder and decode that layout from clientGenAuthority instead. The other routines forward
 * native enumerators one step at a time, set shared fields such as advancingGripMasterRespawn or
 * gunonReplayMoveNextDepth only while a step runs, and afterwards restore state, reply to the peer
 * or finish a replay lease in finally blocks.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // Lets the native builder run, then captures its layout for the clients,
        // refusing any layout that does not survive an encode/decode roundtrip.
        private IEnumerable RecordDungeonLayout(LoopDungeonGenerator generator, IEnumerable original)
        {
            // The descriptor is read before the builder runs. If currentFloorDescriptor is
            // replaced while it yields, the identity check below skips the capture.
            FloorDescriptor floor = currentFloorDescriptor;
            // Every native step is passed through unchanged. Capture happens only once the builder
            // has finished filling DeferredGeneratedData.
            foreach (object step in original)
                yield return step;
            if (ReferenceEquals(floor, currentFloorDescriptor) && OwnsDungeonLayout(generator))
            {
                // m_assignedFlow is private, so it is read by reflection. Its name is passed into
                // the encoding.
                string flowName = ((DungeonFlow)AccessTools.Field(typeof(LoopDungeonGenerator), "m_assignedFlow").GetValue(generator)).name;
                byte[] layout = DungeonLayoutCodec.Encode(generator.DeferredGeneratedData, floor.epoch, floor.generation, floor.seed, floor.scene, flowName);
                // The layout is decoded and encoded again. Matching bytes show the encoding is
                // stable for this layout; a mismatch throws before any host layout field is
                // overwritten.
                DungeonData decoded = DungeonLayoutCodec.Decode(layout, floor.epoch, floor.generation, floor.seed, floor.scene, false);
                byte[] reencoded = DungeonLayoutCodec.Encode(decoded, floor.epoch, floor.generation, floor.seed, floor.scene, flowName);
                if (!DungeonLayoutCodec.EqualBytes(layout, reencoded))
                    throw new InvalidDataException("Dungeon layout roundtrip differs.");
                // These four fields are written together, so the stored bytes always carry the
                // generation, epoch and seed they were built for.
                hostDungeonLayout = layout;
                hostDungeonLayoutFloor = floor.generation;
                hostDungeonLayoutEpoch = floor.epoch;
                hostDungeonLayoutSeed = floor.seed;
                dungeonLayoutsCaptured++;
                // The hash is logged as hex with the dashes removed. The replay path logs the same
                // hash, so capture and replay lines can be matched.
                LogBoth("DUNGEON-LAYOUT CAPTURE floor=" + floor.generation + " seed=" + floor.seed + " rooms=" + decoded.rooms.Count +
                    " bytes=" + layout.Length + " sha=" + BitConverter.ToString(ComputeGenAuthSha256(layout)).Replace("-", ""));
            }
        }

        // Replaces the local builder with the host's layout; without one the
        // floor is not generated at all.
        private IEnumerable ReplayDungeonLayout(LoopDungeonGenerator generator)
        {
            FloorDescriptor floor = currentFloorDescriptor;
            string encoded;
            // Both the readiness check for this generation and the stored key are required.
            // Because this is an iterator, the throw happens on the first MoveNext, not when the
            // method is called.
            if (!ClientGenAuthorityReadyForFloor(floor.generation) || !clientGenAuthority.TryGetValue(DungeonLayoutKey, out encoded))
                throw new InvalidDataException("Host dungeon layout is required; local generation refused.");
            // The layout is stored as a base64 string in clientGenAuthority.
            byte[] layout = Convert.FromBase64String(encoded);
            // The decoded layout takes the place of the builder's output. The yield break then
            // ends the sequence at once, so the caller sees generation as already complete.
            generator.DeferredGeneratedData = DungeonLayoutCodec.Decode(layout, floor.epoch, floor.generation, floor.seed, floor.scene, true);
            dungeonLayoutsReplayed++;
            LogBoth("DUNGEON-LAYOUT REPLAY floor=" + floor.generation + " seed=" + floor.seed + " rooms=" + generator.DeferredGeneratedData.rooms.Count +
                " sha=" + BitConverter.ToString(ComputeGenAuthSha256(layout)).Replace("-", "") + " localBuilder=skipped");
            yield break;
        }

        // Runs the native fuse routine and then reports how the chest ended up.
        private IEnumerator ObserveHostChestFuse(Chest chest, IEnumerator inner)
        {
            // A null inner routine is tolerated; the wrapper then goes straight to reporting.
            while (inner != null && inner.MoveNext())
                yield return inner.Current;
            // Only the host of a started session reports.
            if (chest == null || !sessionStarted || IsClient)
                yield break;
            // A chest that is neither broken nor open is published with status 10. Otherwise only
            // a tracked state whose lastStatus is 9 is updated: broken gives destroyed true and
            // status 1, opened gives status 3.
            if (!chest.IsBroken && !chest.IsOpen)
            {
                PublishChestFuseState(chest, 10);
            }
            else
            {
                // A non-positive id means the chest is not tracked, and nothing is changed.
                int id = EnvironmentId(5, chest);
                EnvironmentState state;
                if (id > 0 && environmentStates.TryGetValue(id, out state) && state.lastStatus == 9)
                {
                    if (chest.IsBroken)
                    {
                        state.destroyed = true;
                        state.lastStatus = 1;
                    }
                    else
                    {
                        state.lastStatus = 3;
                    }
                }
            }
        }

        // Advances the native respawn with the owned banish marked as current,
        // then restores camera, input and room and answers the peer.
        private IEnumerator ObserveGripMasterRespawn(OwnedGripMasterBanish owned, IEnumerator native)
        {
            // advancingGripMasterRespawn points at owned only during each MoveNext. The previous
            // value comes back even if MoveNext throws, so nested respawns unwind correctly.
            while (true)
            {
                OwnedGripMasterBanish previous = advancingGripMasterRespawn;
                advancingGripMasterRespawn = owned;
                bool advanced;
                try
                {
                    advanced = native.MoveNext();
                }
                finally
                {
                    advancingGripMasterRespawn = previous;
                }
                if (!advanced)
                    break;
                // The yield sits outside the swap, so code that runs while Unity waits sees the
                // earlier owner.
                yield return native.Current;
            }
            // Manual camera control is restored first. The saved position is reapplied only when
            // manual control was on.
            owned.Camera.SetManualControl(owned.CameraManual, false);
            if (owned.CameraManual)
                owned.Camera.OverridePosition = owned.CameraPosition;
            owned.Player.CurrentInputState = owned.Input;
            // The origin room is unsealed only if it is sealed and is not the room the player is
            // now in. applyingNetworkRoom is raised during the unseal and restored afterwards,
            // even on error.
            if (owned.Origin != null && owned.Origin != owned.Player.CurrentRoom && owned.Origin.IsSealed)
            {
                bool wasApplying = applyingNetworkRoom;
                applyingNetworkRoom = true;
                try
                {
                    owned.Origin.UnsealRoom();
                }
                finally
                {
                    applyingNetworkRoom = wasApplying;
                }
            }
            // A banish that has been superseded, or a session that has ended, restores local state
            // but sends no reply. Otherwise the reply is the original message with kind Applied,
            // stamped with unscaled time.
            if (ownedGripMasterBanish == owned && sessionStarted)
            {
                owned.Finished = true;
                owned.Reply = owned.Message.WithKind(GripMasterBanishKind.Applied);
                owned.SentAt = Time.unscaledTime;
                SendWorldPacket(GripMasterBanishWire.Build(WireRevision, owned.Reply), manualPeer);
            }
        }

        // Plays the boss death clip on the client, fades to white and then
        // hands over to the ending replay.
        private IEnumerator ReplayGuideDeathShowRoutine(AIActor actor, Component controller, int token)
        {
            guideDeathShows++;
            bool clipStarted = false;
            try
            {
                // Both animators are enabled and the child animator is hidden. If
                // PlayUntilCancelled returns false, or there is no aiAnimator, the sprite animator
                // plays "death" directly. Errors are only logged, so the show goes on.
                if (actor != null && actor.aiAnimator != null)
                {
                    actor.aiAnimator.enabled = true;
                    if (actor.spriteAnimator != null)
                        actor.spriteAnimator.enabled = true;
                    if (actor.aiAnimator.ChildAnimator != null)
                        actor.aiAnimator.ChildAnimator.gameObject.SetActive(false);
                    clipStarted = actor.aiAnimator.PlayUntilCancelled("death", true, null, -1f, false);
                }
                if (!clipStarted && actor != null && actor.spriteAnimator != null)
                {
                    actor.spriteAnimator.enabled = true;
                    actor.spriteAnimator.Play("death");
                }
            }
            catch (Exception startError)
            {
                LogBoth("guide client death: could not start death clip: " + startError.Message);
            }
            LogBoth("guide client death show: token=" + token + " clipStarted=" + (clipStarted ? 1 : 0) + " shows=" + guideDeathShows);
            // A frame passes before the clip is polled.
            yield return null;

            // Polling lasts at most 6 seconds of unscaled time. It stops as soon as the clip is
            // not playing or the actor is gone, and an IsPlaying exception counts as not playing.
            // clipSeen is true only if the clip was seen playing for at least one frame.
            float clipDeadline = Time.unscaledTime + 6f;
            bool clipSeen = false;
            while (actor != null && actor.gameObject != null && Time.unscaledTime < clipDeadline)
            {
                bool playing = false;
                try
                {
                    playing = actor.aiAnimator != null && actor.aiAnimator.IsPlaying("death");
                }
                catch (Exception)
                {
                }
                if (!playing)
                    break;
                clipSeen = true;
                yield return null;
            }

            // For example, if the clip ends at t=3, the hold lasts until t=4 and the white fade
            // runs until t=6. The abort flag cuts the waits short and prevents the fade.
            if (!clientEndingReplayAborted && actor != null && actor.gameObject != null)
            {
                float holdUntil = Time.unscaledTime + 1f;
                while (!clientEndingReplayAborted && Time.unscaledTime < holdUntil && actor != null && actor.gameObject != null)
                    yield return null;
                try
                {
                    if (!clientEndingReplayAborted)
                        Pixelator.Instance.FadeToColor(2f, Color.white, false, 0f);
                }
                catch (Exception fadeError)
                {
                    LogBoth("guide client death: white fade failed: " + fadeError.Message);
                }
                float fadeUntil = Time.unscaledTime + 2f;
                while (!clientEndingReplayAborted && Time.unscaledTime < fadeUntil && actor != null && actor.gameObject != null)
                    yield return null;
            }

            // The completion count and the body retirement run even after an abort or when the
            // actor is gone. The ending replay starts only if a GuidePastController exists.
            guideReplayCompletions++;
            LogBoth("guide client death show complete: token=" + token + " clipSeen=" + (clipSeen ? 1 : 0) +
                " completions=" + guideReplayCompletions + " endingRefusals=" + guideEndingRefusals);
            RetireBossBody(actor, token, RetiringVisualReason.ClipDone);
            GuidePastController guide = FindObjectOfType<GuidePastController>();
            if (guide == null)
                LogBoth("guide client ending unavailable: GuidePastController missing");
            else
                StartGuideEndingReplay(guide);
        }

        // Drives the ending on unscaled time; the replay is always finished,
        // whichever way the routine stops.
        private IEnumerator RunGuideEndingReplay(GuideEndingReplayLease lease)
        {
            try
            {
                // If the first advance fails, the routine stops and the finally block still
                // finishes the lease.
                if (!AdvanceGuideEnding(lease))
                    yield break;
                while (!lease.Finished)
                {
                    // Before each yield, the lease records the pending instruction and marks Unity
                    // as not yet resumed. The mark is set back once the routine continues.
                    object instruction = lease.Driver.Current;
                    lease.ResumedInstruction = instruction;
                    lease.UnityResumed = false;
                    // The instruction goes through GuideUnscaledWait rather than being yielded as
                    // is, which keeps the ending on unscaled time.
                    yield return GuideUnscaledWait(instruction);
                    lease.UnityResumed = true;
                    // Finished can be set while the routine waits, so it is checked before the
                    // driver advances again.
                    if (lease.Finished)
                        yield break;
                    if (!AdvanceGuideEnding(lease))
                        yield break;
                }
            }
            finally
            {
                // The depth is cleared before the driver's result is handed to
                // FinishGuideEndingReplay.
                guideEndingMoveNextDepth = 0;
                FinishGuideEndingReplay(lease, lease.Driver.Result);
            }
        }

        // Ticks the replay driver under its generation and finishes the replay
        // whichever way the routine stops.
        private IEnumerator RunGunonReplay(GunonReplayLease lease)
        {
            try
            {
                // The lease generation sits in gunonReplayMoveNextDepth only while Tick runs. It
                // is reset to 0 afterwards, even if Tick throws.
                gunonReplayMoveNextDepth = lease.Generation;
                try
                {
                    lease.ShakeOwned = lease.Driver.Tick();
                }
                finally
                {
                    gunonReplayMoveNextDepth = 0;
                }
                // If the first tick returns false, ShakeOwned stays false and the replay ends
                // here.
                if (!lease.ShakeOwned)
                    yield break;
                ObserveGunonReplayGlobals(lease);
                while (!lease.Finished)
                {
                    object instruction = lease.Driver.Current;
                    lease.ResumedInstruction = instruction;
                    lease.UnityResumed = false;
                    // Unlike the guide ending, the instruction is handed to Unity unchanged.
                    yield return instruction;
                    lease.UnityResumed = true;
                    if (lease.Finished)
                        yield break;
                    gunonReplayMoveNextDepth = lease.Generation;
                    bool ticked;
                    try
                    {
                        ticked = lease.Driver.Tick();
                    }
                    finally
                    {
                        gunonReplayMoveNextDepth = 0;
                    }
                    if (!ticked)
                        yield break;
                    ObserveGunonReplayGlobals(lease);
                    // Once the observed globals mark the ending as failed, the driver is aborted.
                    // The finally block still finishes the lease with the driver's result.
                    if (lease.EndingFailed)
                    {
                        lease.Driver.Abort();
                        yield break;
                    }
                }
            }
            finally
            {
                // The depth is cleared again here, which covers exits that happen outside a tick.
                gunonReplayMoveNextDepth = 0;
                FinishGunonReplay(lease, lease.Driver.Result);
            }
        }
    }
}
