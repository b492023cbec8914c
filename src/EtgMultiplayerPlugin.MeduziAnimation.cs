/*
 * Replicates the Meduzi boss's presentation from host to clients and limits which client-side
 * stuns get forwarded. On the host, Harmony postfixes on AnimationClip.SampleAnimation and on
 * AIAnimator's play and VFX methods pick out Meduzi actors. Each event gets a sequence number and
 * goes out as a 24-byte world packet; clients drop stale packets per enemy, then replay a Unity
 * clip sample or pass body commands on. Replayed samples sit in per-id dictionaries that a tick
 * retries, tracks and expires after five seconds. Other prefixes open Harmony __state-marked depth
 * scopes in which stun requests are forwarded, and a transpiler reroutes bank and intro audio
 * posts.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using EtgMultiplayer;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    private static void ClientTalkingGunHasEnemiesPrefix(
        TalkingGunModifier __instance,
        ref bool __state)
    {
        // __state starts false so the paired finalizer only undoes the depth increment when this
        // prefix actually made one, including when it returns early.
        __state = false;
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || __instance == null || TalkingGunOwnerField == null) return;
        // The wielder is read through a reflected field; if the value is not a PlayerController,
        // wielder is null and the local-wielder test fails.
        PlayerController wielder = TalkingGunOwnerField.GetValue(__instance) as PlayerController;
        PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientReplicaEnemyCheck(
            plugin.IsClient,
            plugin.sessionStarted,
            local != null && wielder == local))
        {
            // The depth is a counter rather than a flag so nested or overlapping calls each add
            // and later remove their own level.
            clientReplicaHasActiveEnemiesDepth++;
            __state = true;
        }
    }


    private static void ClientDirectStunScopeFinalizer(bool __state)
    {
        // Only calls whose prefix raised the scope lower it, and the > 0 check keeps the counter
        // from going negative.
        if (__state && clientDirectStunForwardDepth > 0)
            clientDirectStunForwardDepth--;
    }

    private static void ClientDirectStunForwardPrefix(
        BehaviorSpeculator __instance, float __0)
    {
        // Stuns are forwarded only inside a scope opened by one of the stun prefixes below, so
        // unrelated stuns on the client are left alone.
        if (clientDirectStunForwardDepth <= 0 || __instance == null) return;
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null) return;
        AIActor actor = __instance.aiActor;
        if (actor == null || actor.healthHaver == null) return;
        // Per-enemy send times are kept for one floor only; on a floor change the whole table is
        // dropped, so old ids cannot throttle new ones.
        if (plugin.clientDirectStunFloor != plugin.myFloor)
        {
            plugin.clientDirectStunFloor = plugin.myFloor;
            plugin.clientDirectStunLastSentAt.Clear();
        }
        int id = 0;
        EnemyState state;
        // An enemy found in the table but recorded on another floor is treated as unknown (id 0),
        // the same as one that was not found.
        if (plugin.TryFindEnemy(actor.healthHaver, out id, out state)
            && state.floor != plugin.myFloor)
            id = 0;
        float now = Time.unscaledTime;
        float last;
        // With no earlier send, lastRequest stays -999, so now - lastRequest is huge and the
        // 0.35-second gap test cannot block the first request.
        float lastRequest = -999f;
        if (id > 0 && plugin.clientDirectStunLastSentAt.TryGetValue(id, out last))
            lastRequest = last;
        if (!MasteryHiddenFloorRules.ShouldSendClientScopedStunRequest(
            plugin.IsClient,
            plugin.sessionStarted,
            clientDirectStunForwardDepth > 0,
            id,
            actor.healthHaver.IsBoss,
            __0,
            now - lastRequest,
            0.35f))
            return;
        // __0 is the patched method's first float argument and is packed with the id; only a
        // positive result is recorded and sent.
        int encoded = MasteryHiddenFloorRules.PackEnemyIdAndDurationTenths(id, __0);
        if (encoded > 0)
        {
            // The timestamp is stored only after a send, so a rejected or unencodable request does
            // not start the throttle window.
            plugin.clientDirectStunLastSentAt[id] = now;
            plugin.SendCustomEnvironmentTrapRequest(encoded, actor.CenterPosition, 202, 0);
        }
    }

    private static void ClientInstantAllStunPrefix(
        InstantlyDamageAllProjectile __instance, ref bool __state)
    {
        __state = false;
        EtgMultiplayerPlugin plugin = Instance;
        // Projectiles that do not apply stun never open a scope.
        if (plugin == null || __instance == null || !__instance.AppliesStun) return;
        PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientDirectStunForward(
            plugin.IsClient,
            plugin.sessionStarted,
            local != null && __instance.Owner == local))
        {
            clientDirectStunForwardDepth++;
            __state = true;
        }
    }

    private static void ClientCerebralBoreStunPrefix(
        CerebralBoreProjectile __instance, ref bool __state)
    {
        __state = false;
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || __instance == null) return;
        PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientDirectStunForward(
            plugin.IsClient,
            plugin.sessionStarted,
            local != null && __instance.Owner == local))
        {
            clientDirectStunForwardDepth++;
            __state = true;
        }
    }

    private static void ClientStunCompanionBehaviorPrefix(
        StunEnemiesBehavior __instance, ref bool __state)
    {
        __state = false;
        EtgMultiplayerPlugin plugin = Instance;
        // The companion actor comes from a reflected field on the behavior; a stun behavior on a
        // companion owned by the local player opens the scope.
        if (plugin == null || __instance == null || BehaviorBaseAiActorField == null) return;
        AIActor actor = BehaviorBaseAiActorField.GetValue(__instance) as AIActor;
        PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientDirectStunForward(
            plugin.IsClient,
            plugin.sessionStarted,
            local != null && actor != null && actor.CompanionOwner == local))
        {
            clientDirectStunForwardDepth++;
            __state = true;
        }
    }

    private void InstallMeduziAnimationHooks(Harmony harmony)
    {
        // AnimationClip is resolved by name, and a missing type throws, so a failed lookup aborts
        // hook installation instead of leaving it half done.
        Type clipType = AccessTools.TypeByName("UnityEngine.AnimationClip");
        if (clipType == null) throw new InvalidOperationException("native UnityEngine.AnimationClip is missing");
        // The two-parameter SampleAnimation overload is chosen explicitly, and its arguments
        // arrive in the postfix as __0 (target object) and __1 (time).
        harmony.Patch(
            AccessTools.Method(clipType, "SampleAnimation", new Type[] { typeof(GameObject), typeof(float) }),
            postfix: new HarmonyMethod(GetType(), "MeduziUnityAnimationSamplePostfix"));
        harmony.Patch(
            AccessTools.Method(typeof(AIAnimator), "PlayUntilCancelled"),
            postfix: new HarmonyMethod(GetType(), "MeduziAiPlayUntilCancelledPostfix"));
        harmony.Patch(
            AccessTools.Method(typeof(AIAnimator), "PlayUntilFinished"),
            postfix: new HarmonyMethod(GetType(), "MeduziAiPlayUntilFinishedPostfix"));
        harmony.Patch(
            AccessTools.Method(typeof(AIAnimator), nameof(AIAnimator.PlayVfx)),
            postfix: new HarmonyMethod(GetType(), nameof(MeduziVfxPlayPostfix)));
        harmony.Patch(
            AccessTools.Method(typeof(AIAnimator), nameof(AIAnimator.StopVfx)),
            postfix: new HarmonyMethod(GetType(), nameof(MeduziVfxStopPostfix)));
        InstallMeduziBodyAnimationHooks(harmony);
    }

    /// <summary>
    /// Shared gate for the VFX postfixes: it succeeds only during a session, outside a replay, for
    /// an actor with the Meduzi GUID that resolves to an enemy id.
    /// </summary>
    private static bool MeduziVfxActor(AIAnimator animator, out AIActor actor, out int id)
    {
        actor = null;
        id = -1;
        EtgMultiplayerPlugin plugin = Instance;
        // The replay-depth check keeps animator calls made while a client replays a packet from
        // being captured and sent again.
        if (animator == null || plugin == null || !plugin.sessionStarted ||
            plugin.meduziAnimationReplayDepth > 0) return false;
        actor = animator.GetComponent<AIActor>();
        return actor != null && actor.EnemyGuid == MeduziMuzzleGuid && plugin.TryFindEnemyActor(actor, out id);
    }

    public static void MeduziVfxPlayPostfix(AIAnimator __instance, string name)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.hosting)
            return;
        AIActor actor;
        int id;
        if (MeduziVfxActor(__instance, out actor, out id))
            plugin.SendMeduziAnimation(id, 10, 0, 0f, name);
    }

    public static void MeduziVfxStopPostfix(AIAnimator __instance, string name)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.hosting)
            return;
        AIActor actor;
        int id;
        if (MeduziVfxActor(__instance, out actor, out id))
            plugin.SendMeduziAnimation(id, 11, 0, 0f, name);
    }

    public static void MeduziUnityAnimationSamplePostfix(
        UnityEngine.Object __instance, GameObject __0, float __1)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.hosting || plugin.meduziAnimationReplayDepth > 0 ||
            __instance == null || __0 == null) return;
        // The actor is searched upward from the sampled object, since the clip may be sampled on a
        // child of the Meduzi actor.
        AIActor actor = __0.GetComponentInParent<AIActor>();
        int id;
        if (actor == null || actor.EnemyGuid != MeduziMuzzleGuid || !plugin.TryFindEnemyActor(actor, out id)) return;
        // Clip names map to directions 1 left, 2 right and 3 down; any other clip gives 0 and is
        // not sent. MeduziUnityName below reverses this mapping.
        int direction = __instance.name == "MeduziFireLeft" ? 1 :
            __instance.name == "MeduziFireRight" ? 2 : __instance.name == "MeduziFireDown" ? 3 : 0;
        if (direction == 0) return;
        plugin.SendMeduziAnimation(id, 3, direction, __1, __instance.name);
        plugin.TraceMeduziUnityPose(id, __0, __instance.name, __1);
    }

    public static void MeduziAiPlayUntilCancelledPostfix(
        AIAnimator __instance, string name, bool suppressHitStates, bool __result)
    {
        // Kind 1 marks PlayUntilCancelled and kind 2 PlayUntilFinished; the receiver and
        // IsMeduziUnderwaterCapture both rely on these numbers.
        MeduziCaptureAiAnimation(__instance, name, 1, suppressHitStates, __result);
    }

    public static void MeduziAiPlayUntilFinishedPostfix(
        AIAnimator __instance, string name, bool suppressHitStates, bool __result)
    {
        MeduziCaptureAiAnimation(__instance, name, 2, suppressHitStates, __result);
    }

    private static void MeduziCaptureAiAnimation(
        AIAnimator animator, string name, int kind, bool suppressHitStates, bool played)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.hosting || plugin.meduziAnimationReplayDepth > 0 ||
            animator == null || name == null) return;
        AIActor actor = animator.GetComponent<AIActor>();
        int id;
        if (actor == null || actor.EnemyGuid != MeduziMuzzleGuid ||
            !plugin.TryFindEnemyActor(actor, out id)) return;
        bool underwater = false;
        List<MeduziUnderwaterBehavior> behaviors = FindMeduziUnderwaters(actor);
        for (int i = 0; i < behaviors.Count; i++)
        {
            MeduziUnderwaterBehavior behavior = behaviors[i];
            if (IsMeduziUnderwaterCapture(behavior, kind, name))
            {
                underwater = true;
                break;
            }
        }
        // Dive and surface animations are sent as short kind 1 or 2 commands without a name; every
        // other animation goes through the body-animation capture.
        if (underwater)
            plugin.SendMeduziAnimation(id, kind, 0, 0f, name);
        else
            plugin.CaptureMeduziBodyAnimation(
                id, animator, name, kind == 1, suppressHitStates, played);
    }

    private static bool IsMeduziUnderwaterCapture(
        MeduziUnderwaterBehavior behavior, int kind, string name)
    {
        if (behavior == null)
            return false;
        // Kind 1 must match disappearAnim while the behavior state is 1, and kind 2 must match
        // reappearAnim while the state is 3; any other pairing is not an underwater capture.
        int state = kind == 2 ? 3 : 1;
        string expected = kind == 1 ? behavior.disappearAnim : behavior.reappearAnim;
        return MeduziState(behavior) == state && expected == name;
    }


    private void SendMeduziAnimation(int id, int kind, int direction, float time, string name)
    {
        // The id has to fit the two-byte field at offset 12, so ids outside 0..TrapOwnerFamily are
        // dropped before anything is built.
        if (id < 0 || id > TrapOwnerFamily) return;
        // Packet layout: bytes 0-3 magic, 4 packet type, 7 wire revision, 8-11 sequence, 12-13 id,
        // 14 kind, 15 direction, 16-19 time, 20-23 name key; bytes 5-6 stay zero.
        byte[] packet = new byte[24];
        Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
        // Unity clip samples (kind 3) use packet type 205 and every other kind uses 203, matching
        // the two validators on the receiving side.
        packet[4] = kind == 3 ? (byte)205 : (byte)203;
        packet[7] = WireRevision;
        // The sequence is pre-incremented, so the first packet carries 1, and a single counter
        // covers all Meduzi packets from this host.
        Array.Copy(BitConverter.GetBytes(++meduziSequence), 0, packet, 8, 4);
        Array.Copy(BitConverter.GetBytes((ushort)id), 0, packet, 12, 2);
        packet[14] = (byte)kind;
        packet[15] = (byte)direction;
        Array.Copy(BitConverter.GetBytes(time), 0, packet, 16, 4);
        // Only kinds 4 and up carry a name key; for kinds 1-3 bytes 20-23 stay zero because
        // direction and kind already identify the clip.
        if (kind >= 4)
            Array.Copy(BitConverter.GetBytes(string.IsNullOrEmpty(name)
                ? 0u : BossChildrenWire.Key(name)), 0, packet, 20, 4);
        BroadcastWorldPacket(packet);
        // Unity samples can fire once per sampled frame, so they are logged only when tracing is
        // on; every other kind is always logged.
        if (kind != 3 || MeduziAnimationTraceEnabled)
            LogBoth("meduzi animation host id=" + id + " kind=" + kind +
                " direction=" + direction + " name=" + (name ?? "-") +
                " time=" + time.ToString("F4"));
    }

    private void HandleMeduziAnimation(byte[] packet)
    {
        if (!MeduziPresentationWire.ValidAnimation(packet, WireRevision) &&
            !MeduziPresentationWire.ValidAnimationCommand(packet, WireRevision))
            return;
        int id = BitConverter.ToUInt16(packet, 12);
        uint sequence = BitConverter.ToUInt32(packet, 8);
        int kind = packet[14];
        // Clip samples and commands keep separate sequence tables, so a newer sample for an id
        // cannot make a command with an older sequence look stale, and the reverse.
        Dictionary<int, uint> generations = kind == 3 ? meduziAnimationSequences : meduziCommandSequences;
        uint previous;
        // Packets for tombstoned enemies, and packets not newer than the last one accepted for
        // that id and table, are dropped before any state changes.
        if (IsEnemyTombstoned(id) || (generations.TryGetValue(id, out previous) &&
            !BossChildrenWire.IsNewer(sequence, previous)))
            return;
        // The sequence is recorded before dispatch, so a packet that later fails to apply is still
        // not accepted again.
        generations[id] = sequence;
        if (kind != 3)
        {
            HandleMeduziBodyAnimation(
                id, kind, packet[15], BitConverter.ToSingle(packet, 16),
                BitConverter.ToUInt32(packet, 20));
            return;
        }
        MeduziAnimationSample sample = new MeduziAnimationSample
        {
            kind = kind, direction = packet[15],
            time = BitConverter.ToSingle(packet, 16),
            receivedAt = Time.unscaledTime,
            name = MeduziUnityName(packet[15])
        };
        // A newer sample replaces any pending one for the id; if the actor is not available yet,
        // the tick retries later.
        meduziUnitySamples[id] = sample;
        AIActor actor;
        if (TryGetBossChildrenActor(id, out actor) && actor != null)
            TryApplyMeduziAnimation(id, actor, sample);
    }

    private static string MeduziUnityName(int direction)
    {
        switch (direction)
        {
        case 1: return "MeduziFireLeft";
        case 2: return "MeduziFireRight";
        // Direction 3, and any value other than 1 or 2, maps to the down clip.
        default: return "MeduziFireDown";
        }
    }

    private static string MeduziUnderwaterName(AIActor actor, int kind)
    {
        // The actor argument is unused; kind 1 gives "dive" and every other kind gives "surface".
        if (kind != 1)
            return "surface";
        return "dive";
    }

    private bool TryApplyMeduziAnimation(int id, AIActor actor, MeduziAnimationSample sample)
    {
        // Returning true for a finished sample stops the tick from retrying it.
        if (sample.applied || sample.completed) return true;
        if (actor == null || actor.EnemyGuid != MeduziMuzzleGuid) return false;
        // Samples older than five seconds are marked completed instead of being played late.
        if (Time.unscaledTime - sample.receivedAt > 5f)
        {
            sample.completed = true;
            return false;
        }
        // While the depth is above zero, the host capture postfixes ignore the SampleAnimation and
        // Play calls made here; the finally block always restores it.
        meduziAnimationReplayDepth++;
        try
        {
            if (sample.kind == 3)
            {
                if (actor.bulletBank == null) return false;
                UnityEngine.Animation animation = actor.bulletBank.GetUnityAnimation();
                if (animation == null) return false;
                string clipName = MeduziUnityName(sample.direction);
                AnimationState state = animation[clipName];
                if (state == null || state.clip == null) return false;
                GameObject root = animation.gameObject;
                // Sampling the clip at the sent time poses the root object to match the host's
                // frame, rather than playing the clip.
                state.clip.SampleAnimation(root, sample.time);
                sample.applied = true;
                if (MeduziAnimationTraceEnabled)
                    LogBoth("meduzi animation client kind=unity name=" + clipName +
                        " clip=" + state.clip.name + " object=" + root.name +
                        " time=" + sample.time.ToString("F4"));
                TraceMeduziUnityPose(id, root, clipName, sample.time);
            }
            else
            {
                if (actor.aiAnimator == null || actor.spriteAnimator == null) return false;
                string name = MeduziUnderwaterName(actor, sample.kind);
                // The body replay's root is muted, and both animators are enabled, before the dive
                // or surface clip is played, so the clip is not blocked or overridden.
                MeduziBodyReplayFor(id, actor).MuteRoot(actor.spriteAnimator);
                actor.aiAnimator.enabled = true;
                actor.spriteAnimator.enabled = true;
                bool played = sample.kind == 1
                    ? actor.aiAnimator.PlayUntilCancelled(name, true)
                    : actor.aiAnimator.PlayUntilFinished(name, true);
                sample.applied = true;
                sample.name = name;
                sample.lastTraceAt = Time.unscaledTime;
                LogBoth("meduzi animation client kind=" + sample.kind + " name=" + name +
                    " played=" + (played ? 1 : 0) + " clip=" + (actor.spriteAnimator.CurrentClip == null
                        ? "-" : actor.spriteAnimator.CurrentClip.name));
            }
            return true;
        }
        catch (Exception ex)
        {
            // Failures are logged once per id and kind; for example id 7 kind 3 gives key 7 * 16 +
            // 3 = 115, and later failures with that key stay silent.
            if (meduziAnimationLogs.Add(id * 16 + sample.kind))
                LogBoth("meduzi animation replay failed: " + ex);
            return false;
        }
        finally { meduziAnimationReplayDepth--; }
    }

    private void TickMeduziAnimations()
    {
        TickMeduziAnimationSamples(meduziUnderwaterSamples);
        TickMeduziAnimationSamples(meduziUnitySamples);
        TickMeduziBodyAnimations();
    }

    private void TickMeduziAnimationSamples(Dictionary<int, MeduziAnimationSample> samples)
    {
        // Expired ids are collected in a list and removed after the loop, because removing entries
        // from a Dictionary while enumerating it throws.
        foreach (KeyValuePair<int, MeduziAnimationSample> pair in samples)
        {
            int id = pair.Key;
            MeduziAnimationSample sample = pair.Value;
            AIActor actor;
            // A sample whose actor cannot be resolved is skipped before the expiry check, so it
            // waits until the actor appears.
            if (!TryGetBossChildrenActor(id, out actor) || actor == null) continue;
            if (!sample.applied) TryApplyMeduziAnimation(id, actor, sample);
            if (sample.kind != 3)
            {
                tk2dSpriteAnimator animator = actor.spriteAnimator;
                string clip = (animator == null || animator.CurrentClip == null) ? null
                    : animator.CurrentClip.name;
                bool playing = animator != null && animator.IsPlaying(sample.name);
                // observedClip must first be seen before "not playing" counts as finished, so a
                // clip that has not started yet is not marked completed.
                if (sample.applied && clip == sample.name) sample.observedClip = true;
                if (sample.applied && sample.observedClip && !playing) sample.completed = true;
                // Frame traces are limited to one every 0.05 seconds of unscaled time per sample.
                if (MeduziAnimationTraceEnabled && Time.unscaledTime - sample.lastTraceAt >= 0.05f)
                {
                    sample.lastTraceAt = Time.unscaledTime;
                    LogMeduziBodyFrame(id, actor, sample, playing);
                }
            }
            if (sample.completed || Time.unscaledTime - sample.receivedAt > 5f)
                meduziAnimationExpired.Add(id);
        }
        for (int i = 0; i < meduziAnimationExpired.Count; i++)
            samples.Remove(meduziAnimationExpired[i]);
        meduziAnimationExpired.Clear();
    }

    private void LogMeduziBodyFrame(int id, AIActor actor, MeduziAnimationSample sample)
    {
        if (!MeduziAnimationTraceEnabled) return;
        bool playing = sample.kind != 0 && actor.spriteAnimator != null &&
            actor.spriteAnimator.IsPlaying(sample.name);
        LogMeduziBodyFrame(id, actor, sample, playing);
    }

    private void LogMeduziBodyFrame(
        int id, AIActor actor, MeduziAnimationSample sample, bool playing)
    {
        if (!MeduziAnimationTraceEnabled) return;
        tk2dSpriteAnimator animator = actor.spriteAnimator;
        string clip = animator != null && animator.CurrentClip != null ? animator.CurrentClip.name : "-";
        int frame = -1;
        float seconds = -1f;
        // Reading the frame and clip time may throw; the -1 defaults are then kept so the log line
        // is still written.
        try
        {
            if (animator != null && animator.CurrentClip != null)
            {
                frame = animator.CurrentFrame;
                seconds = animator.ClipTimeSeconds;
            }
        }
        catch (Exception)
        {
        }
        bool body = actor.sprite != null && actor.sprite.renderer != null && actor.sprite.renderer.enabled;
        Renderer shadowRenderer = actor.ShadowObject == null ? null : actor.ShadowObject.GetComponent<Renderer>();
        bool shadow = shadowRenderer != null && shadowRenderer.enabled;
        bool gun = actor.aiShooter != null && actor.aiShooter.CurrentGun != null &&
            actor.aiShooter.CurrentGun.sprite != null && actor.aiShooter.CurrentGun.sprite.renderer != null &&
            actor.aiShooter.CurrentGun.sprite.renderer.enabled;
        bool crawl = false;
        BossChildren children;
        // Crawl visibility counts only when the boss-children entry for this id belongs to the
        // same actor; it is true if any part at the crawl path is active.
        if (bossChildren != null && bossChildren.TryGetValue(id, out children) && children.actor == actor)
        {
            foreach (KeyValuePair<uint, BossChildView> view in children.parts)
            {
                if (view.Value.path != "$etgm-meduzi/crawl/" || view.Value.sprite == null) continue;
                crawl |= view.Value.sprite.gameObject.activeInHierarchy;
            }
        }
        LogBoth("meduzi animation frame id=" + id + " kind=" + sample.kind +
            " name=" + sample.name + " clip=" + clip + " frame=" + frame +
            " seconds=" + seconds.ToString("F4") + " playing=" + (playing ? 1 : 0) +
            " observedClip=" + (sample.observedClip ? 1 : 0) +
            " applied=" + (sample.applied ? 1 : 0) +
            " completed=" + (sample.completed ? 1 : 0) +
            " body=" + (body ? 1 : 0) + " crawl=" + (crawl ? 1 : 0) +
            " shadow=" + (shadow ? 1 : 0) + " gun=" + (gun ? 1 : 0) +
            " t=" + Time.unscaledTime.ToString("F4"));
    }

    private void TraceMeduziUnityPose(int id, GameObject root, string name, float time)
    {
        if (!MeduziAnimationTraceEnabled) return;
        // Inactive children are included, so the transform count matches across frames even while
        // parts are hidden.
        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        MeduziUnityPoseState state;
        // The cache is rebuilt when the child count changes; fresh arrays hold default values, so
        // the next pass logs every child whose pose differs from them.
        if (!meduziUnityPoses.TryGetValue(id, out state) || state.transforms.Length != transforms.Length)
        {
            state = new MeduziUnityPoseState
            {
                transforms = transforms,
                positions = new Vector3[transforms.Length],
                rotations = new Quaternion[transforms.Length],
                scales = new Vector3[transforms.Length]
            };
            meduziUnityPoses[id] = state;
        }
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform child = transforms[i];
            Vector3 position = child.localPosition;
            Quaternion rotation = child.localRotation;
            Vector3 scale = child.localScale;
            // Only children whose transform or local position, rotation or scale changed since the
            // last trace are logged, then the cache is updated for the next comparison.
            if (state.transforms[i] != child || state.positions[i] != position ||
                state.rotations[i] != rotation || state.scales[i] != scale)
                LogBoth("meduzi unity pose id=" + id + " name=" + name +
                    " time=" + time.ToString("F4") + " child=" + child.name +
                    " pos=" + position.ToString("F4") +
                    " rot=" + rotation.eulerAngles.ToString("F3") +
                    " scale=" + scale.ToString("F4"));
            state.transforms[i] = child;
            state.positions[i] = position;
            state.rotations[i] = rotation;
            state.scales[i] = scale;
        }
    }

    /// <summary>
    /// Clears every per-id table, including the sequence tables, so packets from a new session are
    /// not rejected as stale.
    /// </summary>
    private void ClearMeduziAnimations()
    {
        meduziUnderwaterSamples.Clear();
        meduziUnitySamples.Clear();
        meduziAnimationSequences.Clear();
        meduziCommandSequences.Clear();
        meduziAnimationLogs.Clear();
        meduziAnimationExpired.Clear();
        meduziUnityPoses.Clear();
        ClearMeduziBodyAnimations();
    }

    private void InstallMeduziBankAudio(Harmony harmony)
    {
        // These parameter types select the single CreateProjectileFromBank overload to patch.
        Type[] args = new[] { typeof(Vector2), typeof(float), typeof(string), typeof(string),
            typeof(bool), typeof(bool), typeof(bool) };
        harmony.Patch(
            AccessTools.Method(typeof(AIBulletBank), "CreateProjectileFromBank", args),
            transpiler: new HarmonyMethod(GetType(), "MeduziBankAudioTranspiler"));
        harmony.Patch(
            AccessTools.Method(typeof(AIBulletBank), "PostWwiseEvent"),
            transpiler: new HarmonyMethod(GetType(), "MeduziBankAudioTranspiler"));
        MethodInfo setSwitch = AccessTools.Method(typeof(AkSoundEngine), "SetSwitch",
            new[] { typeof(string), typeof(string), typeof(GameObject) });
        // A postfix on AkSoundEngine.SetSwitch(string, string, GameObject) runs after every switch
        // change.
        harmony.Patch(setSwitch, postfix: new HarmonyMethod(GetType(), "MeduziBankAudioSwitchPostfix"));
        harmony.Patch(
            AccessTools.Method(typeof(GenericIntroDoer), "InvariantUpdate"),
            transpiler: new HarmonyMethod(GetType(), "MeduziBankAudioTranspiler"));
    }

    public static IEnumerable<CodeInstruction> MeduziBankAudioTranspiler(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo post = AccessTools.Method(typeof(AkSoundEngine), "PostEvent",
            new[] { typeof(string), typeof(GameObject) });
        foreach (CodeInstruction instruction in instructions)
        {
            // Only direct calls to PostEvent(string, GameObject) are rewritten; every other
            // instruction passes through unchanged.
            if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, post))
            {
                CodeInstruction replacement = new CodeInstruction(
                    OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin),
                        "MeduziBankPostEvent"));
                replacement.labels.AddRange(instruction.labels);
                replacement.blocks.AddRange(instruction.blocks);
                // Argument 0 of the patched method is pushed after the two PostEvent arguments, so
                // MeduziBankPostEvent receives it as a third parameter.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return replacement;
            }
            else yield return instruction;
        }
    }
}

}
