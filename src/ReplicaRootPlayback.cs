/*
 * The constructor saves the animator's mute, autoplay and three callback fields, then installs
 * muted settings and a frame-event hook, and registers itself in a static per-actor table. While
 * an actor is registered, TryGetDeltaTime supplies its animator's tick, and frame events drive
 * outline changes. BeginClip should run at each clip start to snapshot the outline state that
 * RestoreOutlineAt falls back to. Restore drops the registration and re-adds the saved callbacks,
 * but only if this instance still holds the actor's slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    // Borrows an actor's root animator for replayed clips: audio, autoplay and
    // callbacks are detached while the replay runs and handed back on Restore.
    internal sealed class ReplicaRootPlayback
    {
        /// <summary>
        /// Holds one playback per actor. Constructing a second playback for the same actor
        /// overwrites the entry, and the first one's Restore then does nothing.
        /// </summary>
        private static readonly Dictionary<AIActor, ReplicaRootPlayback> active = new Dictionary<AIActor, ReplicaRootPlayback>();
        private readonly tk2dSpriteAnimator animator; private readonly AIActor actor;
        private readonly bool muteAudio; private readonly bool playAutomatically;
        private readonly Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> onPlay;
        private readonly Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> onCompleted;
        private readonly Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int> onFrame;
        private bool entryOutline; private bool appliedOutline;
        /// <summary>
        /// TryGetDeltaTime multiplies by this value: 1 keeps the game's rate, 0.5 halves it.
        /// </summary>
        internal float timeScale = 1f;

        internal ReplicaRootPlayback(tk2dSpriteAnimator animator, AIActor actor)
        {
            this.animator = animator; this.actor = actor;
            muteAudio = animator.MuteAudio; playAutomatically = animator.playAutomatically;
            onPlay = animator.OnPlayAnimationCalled; onFrame = animator.AnimationEventTriggered; onCompleted = animator.AnimationCompleted;
            animator.MuteAudio = true; animator.playAutomatically = false;
            // The frame-event delegate is replaced by the outline hook rather than cleared, so
            // outline events in replayed clips still take effect.
            animator.OnPlayAnimationCalled = null; animator.AnimationEventTriggered = ApplyFrameOutline; animator.AnimationCompleted = null;
            active[actor] = this;
        }

        // Mirrors the animator's own delta-time rules, scaled by the replay's
        // time scale, for actors currently under replay.
        internal static bool TryGetDeltaTime(tk2dSpriteAnimator animator, out float deltaTime)
        {
            deltaTime = 0f;
            ReplicaRootPlayback playback; AIActor owner = animator.aiActor;
            if (owner == null || !active.TryGetValue(owner, out playback)) return false;
            // Order matters: ignoreTimeScale discards every earlier factor, and the one-frame cap
            // applies last. For example, DeltaTime 0.05 with timeScale 2 gives 0.1; on a 30 fps
            // clip with maximumDeltaOneFrame, that is capped to about 0.0333.
            deltaTime = BraveTime.DeltaTime * playback.timeScale;
            if (playback.actor.IsBlackPhantom) deltaTime *= playback.actor.BlackPhantomProperties.LocalTimeScaleMultiplier;
            if (animator.OverrideTimeScale > 0f) deltaTime *= animator.OverrideTimeScale;
            if (animator.ignoreTimeScale) deltaTime = GameManager.INVARIANT_DELTA_TIME;
            if (animator.maximumDeltaOneFrame && animator.CurrentClip != null) deltaTime = Mathf.Min(deltaTime, 1f / animator.CurrentClip.fps);
            return true;
        }

        internal void BeginClip()
        {
            // Taken before any frame event of the clip runs. appliedOutline then records whether
            // this clip has changed the outline since.
            entryOutline = actor.procedurallyOutlined && SpriteOutlineManager.HasOutline(actor.sprite);
            appliedOutline = false;
        }

        private void ApplyFrameOutline(tk2dSpriteAnimator sender, tk2dSpriteAnimationClip clip, int frame) { ApplyOutline(clip.frames[frame].eventOutline); }

        private bool ApplyOutline(tk2dSpriteAnimationFrame.OutlineModifier outline)
        {
            bool turnOn = outline == tk2dSpriteAnimationFrame.OutlineModifier.TurnOn;
            // Any other modifier leaves the outline untouched and returns false, so
            // RestoreOutlineAt keeps searching backward.
            if (!turnOn && outline != tk2dSpriteAnimationFrame.OutlineModifier.TurnOff) return false;
            actor.SetOutlines(turnOn); appliedOutline = true; return true;
        }

        // Walks back from the given frame to the last outline event; without
        // one, the outline state from the clip's start is put back.
        internal void RestoreOutlineAt(tk2dSpriteAnimationClip clip, int frameIndex)
        {
            // frameIndex is inclusive and must lie within clip.frames. For example, seeking to
            // frame 5 when frame 2 turns the outline on reapplies on and stops there.
            for (int i = frameIndex; i >= 0; i--)
            {
                tk2dSpriteAnimationFrame frame = clip.frames[i];
                if (frame != null && frame.triggerEvent && ApplyOutline(frame.eventOutline)) return;
            }
            // Only reverts when this clip already changed the outline, so an actor the clip never
            // touched is not rewritten.
            if (appliedOutline) { actor.SetOutlines(entryOutline); appliedOutline = false; }
        }

        internal void Restore()
        {
            ReplicaRootPlayback current;
            // The table entry is removed before the animator null check. If the animator has since
            // been destroyed, the registration still ends but no settings are handed back.
            if (!active.TryGetValue(actor, out current) || current != this || !active.Remove(actor) || animator == null) return;
            animator.MuteAudio = muteAudio; animator.playAutomatically = playAutomatically;
            // Uses += rather than = so handlers added while the replay ran stay alongside the
            // saved ones.
            animator.OnPlayAnimationCalled += onPlay;
            animator.AnimationEventTriggered -= ApplyFrameOutline;
            animator.AnimationEventTriggered += onFrame;
            animator.AnimationCompleted += onCompleted;
        }
    }
}
