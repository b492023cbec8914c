/*
 * Drives a local tk2dSpriteAnimator to show a clip and frame received from elsewhere, with audio
 * muted and event callbacks cleared. Apply is the per-update entry point: it restarts, holds or
 * lets the animator run. It seeks back to the target frame only when ReadFrame and Drift show the
 * animator has strayed DriftFrames or more, and at most once per NudgeSeconds, tracked in the
 * caller's nudgeAt. Seek sets clip time and frame together and keeps a ping-pong clip on its
 * current leg.
 */
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Physics-free sprite playback for child animators: keeps a muted local animator on the
    /// received clip and frame.
    /// </summary>
    internal static class EnemyChildPlayback
    {
        public const int DriftFrames = 2;
        public const float NudgeSeconds = 0.2f;

        /// <summary>
        /// Returns -1 when there is no animator, clip or frames. For RandomFrame clips the frame
        /// comes from the truncated clipTime instead of CurrentFrame, and the result is clamped to
        /// a valid index.
        /// </summary>
        public static int ReadFrame(tk2dSpriteAnimator animator)
        {
            tk2dSpriteAnimationClip clip = animator != null ? animator.CurrentClip : null;
            if (clip == null || clip.frames == null || clip.frames.Length == 0)
            {
                return -1;
            }

            int current = clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.RandomFrame
                ? (int)animator.clipTime
                : animator.CurrentFrame;
            return Mathf.Clamp(current, 0, clip.frames.Length - 1);
        }

        /// <summary>Apply one clip/frame/playing/restart timeline to a muted animator. Caller owns
        /// component resolution. Returns the action taken.</summary>
        public static string Apply(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip, int frame,
                                   bool playing, bool restart, ref float nudgeAt, float now)
        {
            // Needs a non-null clip with at least one frame. A one-frame Once clip is treated as
            // stopped.
            frame = Mathf.Clamp(frame, 0, clip.frames.Length - 1);
            if (clip.frames.Length == 1 && clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once) playing = false;
            animator.playAutomatically = false;
            animator.deferNextStartClip = true;
            animator.MuteAudio = true;
            animator.alwaysUpdateOffscreen = true;
            // Clearing these on every call drops any handlers attached elsewhere.
            animator.OnPlayAnimationCalled = null;
            animator.AnimationCompleted = null;
            animator.AnimationEventTriggered = null;
            if (!animator.enabled) animator.enabled = true;

            bool clipChanged = animator.CurrentClip != clip;
            // The return values are play on a clip change, replay when asked to play with restart
            // set or the animator stopped, hold when paused, nudge after a seek, and keep
            // otherwise.
            if (clipChanged || (playing && (restart || !animator.Playing)))
            {
                animator.Stop();
                animator.Play(clip, 0, 0, true);
                Seek(animator, frame, false);
                if (playing) animator.Resume(); else animator.Pause();
                return clipChanged ? "play" : "replay";
            }

            if (!playing)
            {
                if (!animator.Paused) animator.Pause();
                if (ReadFrame(animator) != frame) Seek(animator, frame, true);
                return "hold";
            }

            if (animator.Paused) animator.Resume();
            int drift = Drift(ReadFrame(animator), frame, clip);
            // Example: a nudge at now 1.0 sets nudgeAt to 1.0. Drift seen again at 1.1 keeps
            // playing, while drift at 1.25 nudges again.
            if (drift >= DriftFrames && now - nudgeAt >= NudgeSeconds)
            {
                nudgeAt = now;
                Seek(animator, frame, true);
                return "nudge";
            }

            return "keep";
        }

        internal static void Seek(tk2dSpriteAnimator animator, int frame, bool keepDirection)
        {
            tk2dSpriteAnimationClip clip = animator.CurrentClip;
            int time = frame;
            // For ping-pong the period is 2n-2. With 5 frames the period is 8, so clipTime 6 lies
            // on the return leg and frame 2 maps to time 6.
            if (keepDirection && clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.PingPong && clip.frames.Length > 1)
            {
                int period = 2 * clip.frames.Length - 2;
                if ((int)animator.clipTime % period >= clip.frames.Length) time = period - frame;
            }
            animator.clipTime = time;
            animator.SetFrame(frame, false);
        }

        public static int Drift(int current, int target, tk2dSpriteAnimationClip clip)
        {
            int drift = System.Math.Abs(current - target);
            int cycle = clip.frames.Length;
            bool wrapped = clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Loop
                || clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.RandomLoop
                || clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.LoopFidget;
            if (clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.LoopSection && current >= clip.loopStart && target >= clip.loopStart)
            { cycle -= clip.loopStart; wrapped = true; }
            // Looping clips measure the short way round: with 8 frames, current 7 and target 0
            // give 1, which is below DriftFrames. LoopSection counts only the looping section when
            // both frames lie in it.
            if (wrapped && cycle > 0 && drift <= cycle) drift = System.Math.Min(drift, cycle - drift);
            return drift;
        }
    }
}
