/*
 * Replicates the body animation, VFX and bullet-bank audio of the enemy whose EnemyGuid equals
 * MeduziMuzzleGuid from host to clients. On the host, Harmony postfixes on AIAnimator end calls
 * and setters, plus a BehaviorSpeculator prefix/finalizer pair that records which attack behavior
 * is updating, turn animator changes into SendMeduziAnimation messages tagged with a numeric kind.
 * On a client, HandleMeduziBodyAnimation applies each command at once or queues it per enemy id
 * until the actor resolves, and TickMeduziBodyAnimations drains those queues a few ids per frame.
 * Client replays raise meduziAnimationReplayDepth so the capture hooks skip them, and
 * ClearMeduziBodyAnimations and DropMeduziRoot reset the shared per-id state.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Per-thread nesting count; a bank switch captured while it is nonzero on the current
        /// thread is dropped rather than observed.
        /// </summary>
        [ThreadStatic]
        private static int authoredAudioNativePlaybackDepth;
        /// <summary>
        /// Client intro state: clientMeduziIntroId is only compared while clientMeduziIntroStarted
        /// is true, and EndClientMeduziIntro clears the flag and the actor together.
        /// </summary>
        private bool clientMeduziIntroStarted;
        private AIActor clientMeduziIntroActor;
        private int clientMeduziIntroId;
        /// <summary>
        /// Raised around every animator call the client makes while replaying; the host capture
        /// paths return while it is above zero, so replayed calls are not captured and sent again.
        /// </summary>
        private int meduziAnimationReplayDepth;
        /// <summary>
        /// Round-robin position into meduziPendingBodyKeys; it persists across ticks so ids beyond
        /// the per-tick limit still get their turn.
        /// </summary>
        private int meduziPendingBodyCursor;
        /// <summary>
        /// Set only for the duration of a BehaviorSpeculator.Update of the boss;
        /// CaptureMeduziBodyAnimation sends play commands only while it names this plugin and the
        /// same id.
        /// </summary>
        [ThreadStatic]
        private static MeduziBodyBehaviorScope meduziBodyBehaviorScope;
        /// <summary>
        /// Latest underwater sample per id, written when a kind 1 or 2 command is applied.
        /// </summary>
        private readonly Dictionary<int, MeduziAnimationSample> meduziUnderwaterSamples = new Dictionary<int, MeduziAnimationSample>();
        private readonly Dictionary<int, MeduziAnimationSample> meduziUnitySamples = new Dictionary<int, MeduziAnimationSample>();
        /// <summary>
        /// Per-id replay record: the client keeps facing, lock and muted-root state here, and the
        /// host keeps the last played name for tracing.
        /// </summary>
        private readonly Dictionary<int, MeduziBodyReplay> meduziBodyReplays = new Dictionary<int, MeduziBodyReplay>();
        /// <summary>
        /// Host-only record of the last facing angle and lock flag sent per id, used to send kind 7
        /// only on change.
        /// </summary>
        private readonly Dictionary<int, MeduziBodyFacing> meduziBodyFacings = new Dictionary<int, MeduziBodyFacing>();
        /// <summary>
        /// Client queues of commands that could not be applied yet, capped at 32 ids and 32
        /// commands per id by HandleMeduziBodyAnimation.
        /// </summary>
        private readonly Dictionary<int, List<MeduziBodyCommand>> meduziPendingBody = new Dictionary<int, List<MeduziBodyCommand>>();
        /// <summary>
        /// Reused snapshot of meduziPendingBody keys so the tick can remove entries while walking
        /// them without allocating each frame.
        /// </summary>
        private readonly List<int> meduziPendingBodyKeys = new List<int>();
        /// <summary>
        /// Keys of the form id * 32 + kind, so each failure or missing clip is logged once per id
        /// and kind.
        /// </summary>
        private readonly HashSet<int> meduziBodyErrors = new HashSet<int>();

        /// <summary>
        /// Stands in for a bullet-bank PostEvent: sounds from any other actor, or with no actor
        /// found, go straight to AkSoundEngine; for the boss a client posts nothing and returns 0,
        /// and the host routes the event through PostAuthoredAudio.
        /// </summary>
        public static uint MeduziBankPostEvent(string eventName, GameObject emitter, Component source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            AIBulletBank bank = source as AIBulletBank;
            AIActor actor = bank != null
                ? bank.aiActor
                : source != null ? source.GetComponentInParent<AIActor>() : null;
            if (actor == null || actor.EnemyGuid != MeduziMuzzleGuid)
                return AkSoundEngine.PostEvent(eventName, emitter);
            if (plugin != null && plugin.IsClient)
                return 0u;
            if (plugin != null)
                plugin.LogBoth("meduzi bank audio host kind=event event=" + eventName);
            return PostAuthoredAudio(eventName, emitter, source, 4);
        }

        /// <summary>
        /// Harmony postfix using positional arguments: __0 is the switch group, __1 the state and
        /// __2 the emitter; only the host captures, and only for the authored switch group on an
        /// object under a bullet bank with an actor.
        /// </summary>
        public static void MeduziBankAudioSwitchPostfix(string __0, string __1, GameObject __2)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || __0 != AuthoredAudioSwitchGroup
                || __2 == null)
                return;
            AIBulletBank bank = __2.GetComponentInParent<AIBulletBank>();
            if (bank == null || bank.aiActor == null)
                return;
            plugin.CaptureMeduziBankSwitch(bank, __1, __2);
        }

        /// <summary>
        /// Host capture of a bank switch as an authored-audio observation stamped with the emitter
        /// position and a fresh serial.
        /// </summary>
        private void CaptureMeduziBankSwitch(AIBulletBank bank, string state,
            GameObject emitter)
        {
            AuthoredAudioOrigin origin = CaptureAuthoredAudioOrigin();
            if (origin.plugin == null || authoredAudioNativePlaybackDepth != 0) return;
            AuthoredAudioEnemyOwner enemyOwner = CaptureAuthoredAudioEnemyOwner(bank, 4);
            if (enemyOwner.state == null) return;
            AuthoredAudioEmitterOwner emitterOwner =
                CaptureAuthoredAudioEmitterOwner(emitter);
            origin.createdMs = (uint)Environment.TickCount;
            Vector3 position = emitter.transform.position;
            origin.x = position.x;
            origin.y = position.y;
            origin.z = position.z;
            origin.positionKnown = true;
            // Once the sequence reaches ulong.MaxValue it stops advancing and every later switch
            // gets serial 0.
            ulong serial = authoredAudioSequence == ulong.MaxValue
                ? 0ul
                : ++authoredAudioSequence;
            // The journal reservation is held only while ObserveAuthoredAudio runs; the finally
            // block cancels it and undoes the in-flight count even if the observation throws.
            if (enemyOwner.state != null && emitterOwner.lease != null)
                authoredAudioJournal.Reserve(serial);
            authoredAudioPostsInFlight++;
            try
            {
                ObserveAuthoredAudio(origin, state, emitter, bank, 4, 0u,
                    enemyOwner, emitterOwner, serial,
                    AuthoredAudioObservationOperation.SwitchEvent);
            }
            finally
            {
                authoredAudioPostsInFlight--;
                if (enemyOwner.state != null && emitterOwner.lease != null)
                    authoredAudioJournal.Cancel(serial);
            }
            if (bank.aiActor.EnemyGuid == MeduziMuzzleGuid)
                LogBoth("meduzi bank audio host kind=switch state=" + state);
        }

        /// <summary>
        /// Postfixes capture AIAnimator end calls and the lock, idle-override, move-override and
        /// facing setters; the BehaviorSpeculator prefix opens a behavior scope and the finalizer,
        /// which runs even when Update throws, closes it.
        /// </summary>
        private void InstallMeduziBodyAnimationHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(AIAnimator), "EndAnimationIf"),
                postfix: new HarmonyMethod(GetType(), "MeduziBodyEndIfPostfix"));
            harmony.Patch(AccessTools.Method(typeof(AIAnimator), "EndAnimation"),
                postfix: new HarmonyMethod(GetType(), "MeduziBodyEndAllPostfix"));
            harmony.Patch(AccessTools.Method(typeof(AIAnimator),
                    "set_LockFacingDirection"),
                postfix: new HarmonyMethod(GetType(), "MeduziBodyLockPostfix"));
            harmony.Patch(AccessTools.Method(typeof(AIAnimator),
                    "set_OverrideIdleAnimation"),
                postfix: new HarmonyMethod(GetType(), "MeduziBodyIdlePostfix"));
            harmony.Patch(AccessTools.Method(typeof(AIAnimator),
                    "set_OverrideMoveAnimation"),
                postfix: new HarmonyMethod(GetType(), "MeduziBodyMovePostfix"));
            harmony.Patch(AccessTools.Method(typeof(AIAnimator), "set_FacingDirection"),
                postfix: new HarmonyMethod(GetType(), "MeduziBodyFacingPostfix"));
            harmony.Patch(AccessTools.Method(typeof(BehaviorSpeculator), "Update"),
                prefix: new HarmonyMethod(GetType(), "MeduziBodyBehaviorPrefix"),
                finalizer: new HarmonyMethod(GetType(), "MeduziBodyBehaviorFinalizer"));
        }

        /// <summary>
        /// Saves any outer scope in __state and clears the current one first, so updates of other
        /// speculators run with no scope and only the boss's own update sets one.
        /// </summary>
        public static void MeduziBodyBehaviorPrefix(BehaviorSpeculator __instance,
            out MeduziBodyBehaviorScope __state)
        {
            __state = meduziBodyBehaviorScope;
            meduziBodyBehaviorScope = null;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting) return;
            AIActor actor = __instance.GetComponent<AIActor>();
            int id;
            if (actor == null || actor.EnemyGuid != MeduziMuzzleGuid
                || !plugin.TryFindEnemyActor(actor, out id))
                return;
            // Names the behavior for logging: the current child of an attack group if there is
            // one, else the active behavior's type, else the fixed fallback text.
            string behavior = "AttackBehaviors";
            BehaviorBase active = __instance.ActiveContinuousAttackBehavior;
            AttackBehaviorGroup group = active as AttackBehaviorGroup;
            if (group != null && group.CurrentBehavior != null)
                behavior = group.CurrentBehavior.GetType().Name;
            else if (active != null)
                behavior = active.GetType().Name;
            meduziBodyBehaviorScope = new MeduziBodyBehaviorScope { plugin = plugin,
                id = id, behavior = behavior };
        }

        /// <summary>
        /// Restores the scope saved by the prefix, so nested updates unwind correctly.
        /// </summary>
        public static void MeduziBodyBehaviorFinalizer(MeduziBodyBehaviorScope __state)
        {
            meduziBodyBehaviorScope = __state;
        }

        public static void MeduziBodyEndIfPostfix(AIAnimator __instance, string name,
            bool __result)
        {
            MeduziCaptureBodyEnd(__instance, name, __result);
        }

        /// <summary>
        /// Ending every animation is always captured, with a null name standing for all.
        /// </summary>
        public static void MeduziBodyEndAllPostfix(AIAnimator __instance)
        {
            MeduziCaptureBodyEnd(__instance, null, true);
        }

        public static void MeduziBodyLockPostfix(AIAnimator __instance)
        {
            MeduziCaptureBodyProperty(__instance, 7, null);
        }

        /// <summary>
        /// Facing changes are forwarded only while facing is locked; an unlocked facing is sent
        /// through CaptureMeduziBodyAnimatorState when a play is captured.
        /// </summary>
        public static void MeduziBodyFacingPostfix(AIAnimator __instance)
        {
            if (__instance != null && __instance.LockFacingDirection)
                MeduziCaptureBodyProperty(__instance, 7, null);
        }

        public static void MeduziBodyIdlePostfix(AIAnimator __instance, string value)
        {
            MeduziCaptureBodyProperty(__instance, 8, value);
        }

        public static void MeduziBodyMovePostfix(AIAnimator __instance, string value)
        {
            MeduziCaptureBodyProperty(__instance, 9, value);
        }

        /// <summary>
        /// Sends kind 6 only when the end actually happened (result true), on the host, outside a
        /// replay, and only for the boss.
        /// </summary>
        private static void MeduziCaptureBodyEnd(AIAnimator animator, string name,
            bool result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (!result || plugin == null || !plugin.hosting
                || plugin.meduziAnimationReplayDepth > 0) return;
            int id;
            if (!plugin.TryGetMeduziBodyActor(animator, out id)) return;
            plugin.SendMeduziAnimation(id, 6, 0, 0f, name);
        }

        /// <summary>
        /// Kind 7 carries the lock flag in flags and the facing angle in value and ignores name;
        /// kinds 8 and 9 send the override name, where null clears it.
        /// </summary>
        private static void MeduziCaptureBodyProperty(AIAnimator animator, int kind,
            string name)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting
                || plugin.meduziAnimationReplayDepth > 0) return;
            int id;
            if (!plugin.TryGetMeduziBodyActor(animator, out id)) return;
            if (kind == 7)
                plugin.SendMeduziAnimation(id, kind,
                    animator.LockFacingDirection ? 1 : 0,
                    animator.FacingDirection, null);
            else
                plugin.SendMeduziAnimation(id, kind, 0, 0f, name);
        }

        /// <summary>
        /// Leaves id at -1 unless the animator belongs to the boss and the enemy lookup succeeds.
        /// </summary>
        private bool TryGetMeduziBodyActor(AIAnimator animator, out int id)
        {
            id = -1;
            if (animator == null) return false;
            AIActor actor = animator.GetComponent<AIActor>();
            return actor != null && actor.EnemyGuid == MeduziMuzzleGuid
                   && TryFindEnemyActor(actor, out id);
        }

        /// <summary>
        /// Host capture of a play call: it is sent only if the clip played, the actor is alive, the
        /// animator is enabled and the current thread's behavior scope matches this plugin and id,
        /// so plays outside the boss's own behavior update are not replicated.
        /// </summary>
        private void CaptureMeduziBodyAnimation(int id, AIAnimator animator,
            string name, bool cancelled, bool suppressHitStates, bool played)
        {
            if (!played || animator == null || string.IsNullOrEmpty(name)) return;
            AIActor actor = animator.GetComponent<AIActor>();
            if (actor == null || actor.healthHaver == null
                || actor.healthHaver.IsDead) return;
            MeduziBodyBehaviorScope scope = meduziBodyBehaviorScope;
            if (scope == null || !ReferenceEquals(scope.plugin, this)
                || scope.id != id || !animator.enabled) return;
            // Sends any changed facing first, so the client has the right direction before it
            // picks a directional clip.
            CaptureMeduziBodyAnimatorState(id, actor);
            // Cancelled plays go out as kind 4 and play-until-finished as kind 5; bit 0 of flags
            // carries suppressHitStates.
            int kind = cancelled ? 4 : 5;
            SendMeduziAnimation(id, kind, suppressHitStates ? 1 : 0, 0f, name);
            MeduziBodyReplay replay;
            if (!meduziBodyReplays.TryGetValue(id, out replay))
                meduziBodyReplays[id] = replay = new MeduziBodyReplay();
            replay.actor = actor;
            replay.animator = animator;
            replay.name = name;
            LogBoth("meduzi body host call id=" + id + " kind=" + kind
                    + " name=" + name + " behavior=" + scope.behavior
                    + " facing=" + animator.FacingDirection.ToString("F3")
                    + " locked=" + (animator.LockFacingDirection ? 1 : 0));
        }

        /// <summary>
        /// Sends kind 7 only on first sight of the id or when angle or lock differs from the last
        /// sent value; for example a first call at 90 degrees locked sends (7, 1, 90) and an
        /// identical second call sends nothing.
        /// </summary>
        private void CaptureMeduziBodyAnimatorState(int id, AIActor actor)
        {
            if (!hosting || actor == null || actor.aiAnimator == null) return;
            AIAnimator animator = actor.aiAnimator;
            MeduziBodyFacing facing;
            bool known = meduziBodyFacings.TryGetValue(id, out facing);
            if (!known) meduziBodyFacings[id] = facing = new MeduziBodyFacing();
            if (!known || facing.angle != animator.FacingDirection
                || facing.locked != animator.LockFacingDirection)
            {
                facing.angle = animator.FacingDirection;
                facing.locked = animator.LockFacingDirection;
                SendMeduziAnimation(id, 7, facing.locked ? 1 : 0, facing.angle, null);
            }
            MeduziBodyReplay replay;
            // Trace frames are throttled to one per 0.05 seconds of unscaled time per id, and only
            // for the actor the replay record holds.
            if (MeduziAnimationTraceEnabled && meduziBodyReplays.TryGetValue(id, out replay)
                && replay.actor == actor && Time.unscaledTime - replay.tracedAt >= .05f)
            {
                replay.tracedAt = Time.unscaledTime;
                LogMeduziBodyFrame(id, actor, new MeduziAnimationSample { kind = 4,
                    name = replay.name }, animator.IsPlaying(replay.name));
            }
        }

        /// <summary>
        /// Reverse lookup of a wire key: hashes each usable animation name with
        /// BossChildrenWire.Key and returns the first whose key matches, skipping entries with no
        /// name, no animation or direction type None.
        /// </summary>
        private static string MeduziBodyLogicalName(AIAnimator animator, uint key)
        {
            if (animator == null || animator.OtherAnimations == null) return null;
            for (int i = 0; i < animator.OtherAnimations.Count; i++)
            {
                AIAnimator.NamedDirectionalAnimation candidate =
                    animator.OtherAnimations[i];
                if (candidate != null && !string.IsNullOrEmpty(candidate.name)
                    && candidate.anim != null
                    && candidate.anim.Type != DirectionalAnimation.DirectionType.None
                    && BossChildrenWire.Key(candidate.name) == key)
                    return candidate.name;
            }
            return null;
        }

        /// <summary>
        /// Resolves a logical name to the directional clip for the given facing and returns it only
        /// if the sprite library contains a clip of that name, so null means nothing playable
        /// exists.
        /// </summary>
        private static string MeduziBodyClip(AIAnimator animator, string logicalName,
            float facing)
        {
            if (animator == null || animator.spriteAnimator == null
                || animator.spriteAnimator.Library == null
                || animator.spriteAnimator.Library.clips == null
                || string.IsNullOrEmpty(logicalName)) return null;
            DirectionalAnimation anim = null;
            // The loop does not stop at a match, so the last entry with this name supplies the
            // directional animation; with none, the logical name itself is looked up as a clip.
            for (int i = 0; i < animator.OtherAnimations.Count; i++)
                if (animator.OtherAnimations[i] != null
                    && animator.OtherAnimations[i].name == logicalName)
                    anim = animator.OtherAnimations[i].anim;
            string directional = anim == null ? logicalName
                : anim.GetInfo(facing, false).name;
            foreach (tk2dSpriteAnimationClip clip in
                     animator.spriteAnimator.Library.clips)
                if (clip != null && clip.name == directional) return clip.name;
            return null;
        }

        /// <summary>
        /// Returns the replay record for this actor, replacing one that belonged to a different
        /// actor after restoring that record's root audio; the animator reference is refreshed on
        /// every call.
        /// </summary>
        private MeduziBodyReplay MeduziBodyReplayFor(int id, AIActor actor)
        {
            MeduziBodyReplay replay;
            if (!meduziBodyReplays.TryGetValue(id, out replay)
                || replay.actor != actor)
            {
                if (replay != null) replay.RestoreRootAudio();
                meduziBodyReplays[id] = replay = new MeduziBodyReplay { actor = actor };
            }
            replay.animator = actor.aiAnimator;
            return replay;
        }

        private void ReleaseMeduziRootAudio(int id)
        {
            MeduziBodyReplay replay;
            if (meduziBodyReplays.TryGetValue(id, out replay))
                replay.RestoreRootAudio();
        }

        /// <summary>
        /// Clears intro state, re-enables the AI animator and restores the time-scale setting saved
        /// in the replay record; the root animator is stopped and its audio released only if no
        /// clip or the intro clip is current, so a clip that has already taken over keeps playing.
        /// </summary>
        private void EndClientMeduziIntro()
        {
            AIActor actor = clientMeduziIntroActor;
            clientMeduziIntroActor = null;
            clientMeduziIntroStarted = false;
            if (actor != null && actor.aiAnimator != null)
                actor.aiAnimator.enabled = true;
            tk2dSpriteAnimator root = actor != null ? actor.spriteAnimator : null;
            MeduziBodyReplay replay;
            if (root != null && meduziBodyReplays.TryGetValue(clientMeduziIntroId,
                    out replay))
                root.ignoreTimeScale = replay.introIgnoreTimeScale;
            if (root != null && root.CurrentClip != null
                && root.CurrentClip.name != "intro")
                return;
            if (root != null) root.Stop();
            ReleaseMeduziRootAudio(clientMeduziIntroId);
        }

        /// <summary>
        /// Root audio must be released before the replay record is removed, because
        /// ReleaseMeduziRootAudio finds the record through meduziBodyReplays.
        /// </summary>
        private void DropMeduziRoot(int id)
        {
            if (clientMeduziIntroStarted && clientMeduziIntroId == id)
                EndClientMeduziIntro();
            ReleaseMeduziRootAudio(id);
            meduziBodyReplays.Remove(id);
            meduziPendingBody.Remove(id);
            meduziUnderwaterSamples.Remove(id);
            meduziUnitySamples.Remove(id);
        }

        /// <summary>
        /// Returns true when the intro or the AI animator owns the actor's root sprite animator,
        /// only syncing fps when the incoming clip is already current; otherwise it disables both
        /// animators, releases root audio and returns false.
        /// </summary>
        private bool ApplyMeduziRootFrame(int id, EnemyState state,
            tk2dSpriteAnimator root, tk2dSpriteAnimationClip clip)
        {
            if (root != state.actor.spriteAnimator || !root.enabled) return false;
            bool introOwned = clientMeduziIntroStarted && clientMeduziIntroId == id
                              && root.CurrentClip != null
                              && root.CurrentClip.name == "intro";
            // An incoming clip other than the intro ends a running client intro before ownership
            // is checked.
            if (introOwned && clip.name != "intro")
            {
                EndClientMeduziIntro();
                introOwned = false;
            }
            AIAnimator animator = state.actor.aiAnimator;
            // The AI animator counts as the owner while it is enabled and either playing something
            // other than idle or holding an idle or move override.
            bool replayOwned = animator != null && animator.enabled
                && (!animator.IsIdle()
                    || !string.IsNullOrEmpty(animator.OverrideIdleAnimation)
                    || !string.IsNullOrEmpty(animator.OverrideMoveAnimation));
            if (introOwned || replayOwned)
            {
                if (root.CurrentClip == clip && root.ClipFps != state.clipFps)
                    root.ClipFps = state.clipFps;
                return true;
            }
            if (animator != null) animator.enabled = false;
            root.enabled = false;
            ReleaseMeduziRootAudio(id);
            return false;
        }

        private void HandleMeduziBodyAnimation(int id, int kind, int flags,
            float value, uint key)
        {
            AIActor actor;
            List<MeduziBodyCommand> pending;
            // Commands are queued when the id already has a queue, so new ones never overtake
            // older ones, or when the boss actor cannot yet be resolved with both animators.
            if (meduziPendingBody.TryGetValue(id, out pending)
                || !TryGetBossChildrenActor(id, out actor)
                || actor == null || actor.EnemyGuid != MeduziMuzzleGuid
                || actor.aiAnimator == null || actor.spriteAnimator == null)
            {
                if (pending == null)
                {
                    // With 32 ids already queued, commands for a new id are dropped.
                    if (meduziPendingBody.Count >= 32) return;
                    meduziPendingBody[id] = pending = new List<MeduziBodyCommand>();
                }
                // A full queue drops its oldest command that is not kind 6, so end commands
                // survive; if all 32 are kind 6 the one at index 0 is dropped.
                if (pending.Count >= 32)
                {
                    int remove = 0;
                    for (int i = 0; i < pending.Count; i++)
                        if (pending[i].kind != 6) { remove = i; break; }
                    pending.RemoveAt(remove);
                }
                // Each queued command expires 15 seconds of unscaled time after it arrives.
                pending.Add(new MeduziBodyCommand { kind = kind, flags = flags, value = value,
                    key = key, expires = Time.unscaledTime + 15f });
                return;
            }
            ApplyMeduziBodyCommand(id, actor, kind, flags, value, key);
        }

        /// <summary>
        /// Client dispatch by kind: 1 and 2 underwater samples, 10 and 11 VFX play and stop, 7
        /// facing, 8 and 9 idle and move overrides, 6 end, and any other kind a play, with 5
        /// meaning play until finished.
        /// </summary>
        private void ApplyMeduziBodyCommand(int id, AIActor actor, int kind,
            int flags, float value, uint key)
        {
            if (actor.aiAnimator == null || actor.spriteAnimator == null) return;
            if (kind == 1 || kind == 2)
            {
                if (clientMeduziIntroStarted && clientMeduziIntroId == id)
                    EndClientMeduziIntro();
                MeduziAnimationSample sample = new MeduziAnimationSample {
                    kind = kind, receivedAt = Time.unscaledTime,
                    name = MeduziUnderwaterName(actor, kind) };
                meduziUnderwaterSamples[id] = sample;
                TryApplyMeduziAnimation(id, actor, sample);
                return;
            }
            MeduziBodyReplay replay = MeduziBodyReplayFor(id, actor);
            AIAnimator animator = actor.aiAnimator;
            // The VFX is found by hashing each OtherVFX name, the last match winning; an unknown
            // key is ignored without logging.
            if (kind == 10 || kind == 11)
            {
                string vfx = null;
                for (int i = 0; i < animator.OtherVFX.Count; i++)
                    if (BossChildrenWire.Key(animator.OtherVFX[i].name) == key)
                        vfx = animator.OtherVFX[i].name;
                if (vfx == null) return;
                meduziAnimationReplayDepth++;
                try
                {
                    if (kind == 10) animator.PlayVfx(vfx);
                    else animator.StopVfx(vfx);
                }
                finally { meduziAnimationReplayDepth--; }
                for (int i = 0; i < animator.OtherVFX.Count; i++)
                    if (animator.OtherVFX[i].name == vfx)
                        LogBoth("meduzi vfx client id=" + id + " kind=" + kind
                                + " name=" + vfx + " live="
                                + MeduziVfxLiveCount(animator.OtherVFX[i].vfxPool));
                return;
            }
            // Every early return in this try still passes through the finally, so the replay depth
            // always comes back down.
            meduziAnimationReplayDepth++;
            try {
                if (kind == 7)
                {
                    replay.facing = value;
                    replay.facingKnown = true;
                    replay.lockFacing = (flags & 1) != 0;
                    animator.FacingDirection = value;
                    animator.LockFacingDirection = replay.lockFacing;
                    return;
                }
                if (kind == 8 || kind == 9)
                {
                    // Key 0 clears the override; a nonzero key with no matching animation is
                    // reported as missing rather than clearing it.
                    string logicalName = key == 0u ? null
                        : MeduziBodyLogicalName(animator, key);
                    if (key != 0u && logicalName == null)
                    {
                        MeduziBodyMissing(id, kind, key);
                        return;
                    }
                    if (kind == 8) animator.OverrideIdleAnimation = logicalName;
                    else animator.OverrideMoveAnimation = logicalName;
                    if (logicalName != null)
                    {
                        // A named override needs both animators enabled to show, and the root's
                        // own audio is muted while the AI animator drives it.
                        replay.MuteRoot(actor.spriteAnimator);
                        animator.enabled = true;
                        actor.spriteAnimator.enabled = true;
                    }
                    return;
                }
                if (kind == 6)
                {
                    // Key 0 ends every animation, mirroring the host's end-all capture with a null
                    // name.
                    if (key == 0u) animator.EndAnimation();
                    else
                    {
                        string logicalName = MeduziBodyLogicalName(animator, key);
                        if (logicalName == null)
                        {
                            MeduziBodyMissing(id, kind, key);
                            return;
                        }
                        animator.EndAnimationIf(logicalName);
                    }
                    LogBoth("meduzi body client end id=" + id + " key=" + key);
                    return;
                }
                string name = MeduziBodyLogicalName(animator, key);
                if (name == null)
                {
                    MeduziBodyMissing(id, kind, key);
                    return;
                }
                if (clientMeduziIntroStarted && clientMeduziIntroId == id)
                    EndClientMeduziIntro();
                // Reapplies the last replicated facing and lock before playing, so the directional
                // clip chosen matches the host's.
                if (replay.facingKnown) animator.FacingDirection = replay.facing;
                animator.LockFacingDirection = replay.lockFacing;
                replay.MuteRoot(actor.spriteAnimator);
                animator.enabled = true;
                actor.spriteAnimator.enabled = true;
                bool loop = (flags & 1) != 0;
                bool played = kind == 5
                    ? animator.PlayUntilFinished(name, loop)
                    : animator.PlayUntilCancelled(name, loop);
                // A play that reports success but has no library clip for the current facing is
                // also reported as missing.
                if (!played || MeduziBodyClip(animator, name,
                        replay.facingKnown ? replay.facing : animator.FacingDirection) == null)
                {
                    MeduziBodyMissing(id, kind, key);
                    return;
                }
                replay.name = name;
                LogBoth("meduzi body client call id=" + id + " kind=" + kind
                        + " name=" + name + " facing="
                        + animator.FacingDirection.ToString("F3")
                        + " locked=" + (animator.LockFacingDirection ? 1 : 0));
            }
            catch (Exception ex)
            {
                // For kinds below 32 each id and kind gives a distinct key, for example id 5 kind
                // 6 gives 166; the set is shared with MeduziBodyMissing, so a pair is logged only
                // once across both.
                if (meduziBodyErrors.Add(id * 32 + kind))
                    LogBoth("meduzi body replay failed id=" + id + " " + ex);
            }
            finally { meduziAnimationReplayDepth--; }
        }

        private void MeduziBodyMissing(int id, int kind, uint key)
        {
            if (meduziBodyErrors.Add(id * 32 + kind))
                LogBoth("meduzi body replay missing authored clip id=" + id
                        + " kind=" + kind + " key=" + key);
        }

        /// <summary>
        /// Drains pending queues round-robin, at most 4 ids per tick and 8 commands per id, then on
        /// clients with tracing enabled logs throttled frames for each replay.
        /// </summary>
        private void TickMeduziBodyAnimations()
        {
            if (meduziPendingBody.Count > 0)
            {
                meduziPendingBodyKeys.Clear();
                meduziPendingBodyKeys.AddRange(meduziPendingBody.Keys);
                int count = meduziPendingBodyKeys.Count;
                // Wraps the cursor when the key count has shrunk; for example with 3 ids and
                // cursor 5 it becomes 2 and the tick visits the ids at positions 2, 0 and 1.
                meduziPendingBodyCursor %= count;
                for (int sampled = 0; sampled < Math.Min(count, 4); sampled++)
                {
                    int id = meduziPendingBodyKeys[meduziPendingBodyCursor];
                    if (++meduziPendingBodyCursor == count) meduziPendingBodyCursor = 0;
                    List<MeduziBodyCommand> commands;
                    if (!meduziPendingBody.TryGetValue(id, out commands)) continue;
                    int expired = 0;
                    // Expiry is checked only from the front, which holds the oldest commands
                    // because all get the same 15-second lifetime when appended.
                    while (expired < commands.Count
                           && Time.unscaledTime >= commands[expired].expires) expired++;
                    if (expired > 0) commands.RemoveRange(0, expired);
                    AIActor actor;
                    if (commands.Count > 0 && TryGetBossChildrenActor(id, out actor)
                        && actor != null && actor.EnemyGuid == MeduziMuzzleGuid
                        && actor.aiAnimator != null && actor.spriteAnimator != null)
                    {
                        int ready = Math.Min(commands.Count, 8);
                        for (int i = 0; i < ready; i++)
                        {
                            MeduziBodyCommand command = commands[i];
                            ApplyMeduziBodyCommand(id, actor, command.kind,
                                command.flags, command.value, command.key);
                        }
                        commands.RemoveRange(0, ready);
                    }
                    // Removing an empty queue lets HandleMeduziBodyAnimation apply later commands
                    // for this id directly again.
                    if (commands.Count == 0) meduziPendingBody.Remove(id);
                }
            }
            if (hosting || !MeduziAnimationTraceEnabled) return;
            foreach (KeyValuePair<int, MeduziBodyReplay> entry in meduziBodyReplays)
            {
                MeduziBodyReplay replay = entry.Value;
                AIActor actor = replay.actor;
                if (actor == null || replay.animator == null || string.IsNullOrEmpty(replay.name))
                    continue;
                bool playing = replay.animator.IsPlaying(replay.name);
                if (Time.unscaledTime - replay.tracedAt < .05f) continue;
                replay.tracedAt = Time.unscaledTime;
                LogMeduziBodyFrame(entry.Key, actor, new MeduziAnimationSample {
                    kind = 4, name = replay.name }, playing);
            }
        }

        /// <summary>
        /// Root audio is restored on every record before the dictionary is cleared; the behavior
        /// scope is reset only for the calling thread, since it is thread-static.
        /// </summary>
        private void ClearMeduziBodyAnimations()
        {
            foreach (MeduziBodyReplay replay in meduziBodyReplays.Values)
                replay.RestoreRootAudio();
            meduziBodyReplays.Clear();
            meduziBodyFacings.Clear();
            meduziPendingBody.Clear();
            meduziBodyErrors.Clear();
            meduziPendingBodyKeys.Clear();
            meduziPendingBodyCursor = 0;
            meduziBodyBehaviorScope = null;
        }
    }
}
