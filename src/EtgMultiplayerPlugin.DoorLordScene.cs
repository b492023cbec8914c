/*
 * Mirrors two pieces of host-side world state to clients. The first is door-lock bookkeeping:
 * relocking, per-channel log throttling and diagnostics. The second is the "Door Lord" boss-door
 * intro scene. On the host, Harmony postfixes on the intro doer, the phantom door blocker and
 * placeable instantiation fill a per-enemy DoorLordScene and broadcast DoorLordSceneWire frames;
 * TickDoorLordScene resamples running intros and announces removed actors. On clients,
 * HandleDoorLordScene is the only place scenes are created or removed. It finds the matching boss
 * door, copies the seal sprite and eye animation, and rebuilds the blocker. TickDoorLordScene
 * retries lookups that have not matched yet. Both sides drop all scenes when the floor changes.
 */
using UnityEngine;
using BepInEx;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Dungeon = Dungeonator.Dungeon;
using DungeonData = Dungeonator.DungeonData;
using DungeonPlaceable = Dungeonator.DungeonPlaceable;
using RoomHandler = Dungeonator.RoomHandler;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Door-lock counters that only feed the DoorLockDiagnostics string.
        /// </summary>
        private long doorLockRelocks;
        private long doorLockStatesReceived;
        private long doorLockSnapshots;
        private long doorLockKeysCharged;
        private long doorLockKeyRefunds;
        private long doorLockRatRefunds;
        /// <summary>
        /// Counts messages DoorLog dropped since the last one it emitted, summed across all
        /// channels.
        /// </summary>
        private long doorLockLogSuppressed;
        /// <summary>
        /// Reflection handle used to read the boss door from a BossDoorMimicIntroDoer when a scene
        /// is tracked.
        /// </summary>
        private static readonly FieldInfo DoorLordBossDoor;
        /// <summary>
        /// Reflection handle for DungeonPlaceable.InstantiateInternal, which clients use to rebuild
        /// the phantom door blocker.
        /// </summary>
        private static readonly MethodInfo DoorLordInstantiateInternal;
        /// <summary>
        /// Host-wide counter stamped on every outgoing frame; clients use it to drop stale or
        /// duplicate frames.
        /// </summary>
        private uint doorLordSequence;
        /// <summary>
        /// Bit (1 &lt;&lt; kind) is set for each frame kind published, so the log shows which kinds
        /// have been sent.
        /// </summary>
        private int doorLordPublishKindMask;
        /// <summary>
        /// OR of all flag bytes published so far, used only for verbose logging.
        /// </summary>
        private int doorLordPublishFlagMask;
        private long doorLordPublished;
        private long doorLordPublishedEyeValid;
        private float doorLordTxLogAt;
        /// <summary>
        /// Floor the scenes belong to, with 0 meaning unset; a mismatch with the current floor
        /// clears all scenes.
        /// </summary>
        private int doorLordHostFloor;
        private bool doorLordHooksInstalled;

        /// <summary>
        /// Handles both lock kinds. A door controller only needs its flags reset. An interactable
        /// lock is also reactivated, and its animator callback is cleared and reset to the default
        /// frame so the lock shows locked again.
        /// </summary>
        private static void RelockDoor(object target)
        {
            var door = target as DungeonDoorController;
            if (door != null)
            {
                door.lockIsBusted = false;
                door.isLocked = true;
                return;
            }
            var inter = target as InteractableLock;
            if (inter != null)
            {
                inter.IsBusted = false;
                inter.IsLocked = true;
                if (inter.gameObject != null && !inter.gameObject.activeSelf)
                    inter.gameObject.SetActive(true);
                if (inter.spriteAnimator != null)
                {
                    inter.spriteAnimator.AnimationCompleted = null;
                    inter.spriteAnimator.StopAndResetFrameToDefault();
                }
            }
        }
        /// <summary>
        /// Last emit time per log channel, in unscaled seconds.
        /// </summary>
        private readonly Dictionary<string, float> doorLockLogLast = new Dictionary<string, float>();
        /// <summary>
        /// Scenes keyed by enemy id, so there is at most one scene per enemy id on either side.
        /// </summary>
        private readonly Dictionary<int, DoorLordScene> doorLordScenes = new Dictionary<int, DoorLordScene>();

        /// <summary>
        /// A client drains queued door states even before the scene is ready, passing the flag
        /// along, but sends requests only once ready. The host applies requests and snapshots only
        /// when ready.
        /// </summary>
        private void TickDoorLock(float dt)
        {
            if (!sessionStarted || !doorLockSyncEnabled) return;
            bool ready = DoorLockSceneReady();
            if (IsClient)
            {
                DrainDoorStates(ready);
                if (ready) TickDoorLockRequests();
            }
            else if (ready)
            {
                TickDoorLockApplies();
                TickDoorSnapshots(Time.unscaledTime);
            }
        }

        /// <summary>
        /// Emits at most one message per channel per second. For example, a second message on
        /// "unlock" 0.4 s after the first is counted as suppressed. The suppressed count is global,
        /// so it is reported and reset by the next message emitted on any channel.
        /// </summary>
        private void DoorLog(string channel, string message)
        {
            float now;
            if (doorLockLogLast.TryGetValue(channel, out now) && Time.unscaledTime - now < 1f)
            {
                doorLockLogSuppressed++;
                return;
            }
            doorLockLogLast[channel] = Time.unscaledTime;
            LogBoth(message + (doorLockLogSuppressed > 0 ? " (+" + doorLockLogSuppressed + " suppressed)" : ""));
            doorLockLogSuppressed = 0;
        }

        /// <summary>
        /// Builds a single-line summary of all door-lock counters plus the current pending-state
        /// queue length.
        /// </summary>
        private string DoorLockDiagnostics()
        {
            return "doorLock requests=" + doorLockRequests + " retries=" + doorLockRequestRetries
                + " expired=" + doorLockRequestExpired + " rejects=" + doorLockRejects
                + " unlocks=" + doorLockUnlocksApplied + " busted=" + doorLockBustedApplied
                + " relocks=" + doorLockRelocks + " statesSent=" + doorLockStatesSent
                + " statesRecv=" + doorLockStatesReceived + " dup=" + doorLockStateDuplicates
                + " snapshots=" + doorLockSnapshots + " lookupMiss=" + doorLockLookupMisses
                + " keysCharged=" + doorLockKeysCharged
                + " ratRefunds=" + doorLockRatRefunds + " keyRefunds=" + doorLockKeyRefunds
                + " queueDrops=" + doorLockQueueDrops
                + " pendingStates=" + pendingDoorStates.Count;
        }

        /// <summary>
        /// Resolves all six patch targets up front and throws MissingMemberException if any is
        /// missing or the boss-door field handle is null, so no hooks are patched in that case. The
        /// installed flag is set only after every patch succeeds.
        /// </summary>
        private void InstallDoorLordSceneHooks(Harmony harmony)
        {
            if (doorLordHooksInstalled) return;
            MethodInfo walkedIn = AccessTools.Method(typeof(BossDoorMimicIntroDoer), "PlayerWalkedIn",
                new[] { typeof(PlayerController), typeof(System.Collections.Generic.List<tk2dSpriteAnimator>) });
            MethodInfo startIntro = AccessTools.Method(typeof(BossDoorMimicIntroDoer), "StartIntro",
                new[] { typeof(System.Collections.Generic.List<tk2dSpriteAnimator>) });
            MethodInfo endIntro = AccessTools.Method(typeof(BossDoorMimicIntroDoer), "EndIntro", Type.EmptyTypes);
            MethodInfo sealBlocker = AccessTools.Method(typeof(DungeonDoorSubsidiaryBlocker), "Seal",
                Type.EmptyTypes);
            MethodInfo unsealBlocker = AccessTools.Method(typeof(DungeonDoorSubsidiaryBlocker), "Unseal",
                Type.EmptyTypes);
            MethodInfo instantiateInternal = AccessTools.Method(typeof(DungeonPlaceable), "InstantiateInternal",
                new[] { typeof(Dungeonator.DungeonPlaceableVariant), typeof(RoomHandler), typeof(IntVector2), typeof(bool) });
            if (walkedIn == null || startIntro == null || endIntro == null || sealBlocker == null || unsealBlocker == null
                || instantiateInternal == null || DoorLordBossDoor == null)
                throw new MissingMemberException("Door Lord scene lifecycle");
            Type owner = typeof(EtgMultiplayerPlugin);
            harmony.Patch(walkedIn, postfix: new HarmonyMethod(owner.GetMethod(nameof(DoorLordWalkedInPostfix))));
            harmony.Patch(startIntro, postfix: new HarmonyMethod(owner.GetMethod(nameof(DoorLordStartIntroPostfix))));
            harmony.Patch(endIntro, postfix: new HarmonyMethod(owner.GetMethod(nameof(DoorLordEndIntroPostfix))));
            harmony.Patch(sealBlocker, postfix: new HarmonyMethod(owner.GetMethod(nameof(DoorLordBlockerSealedPostfix))));
            harmony.Patch(unsealBlocker, postfix: new HarmonyMethod(owner.GetMethod(nameof(DoorLordBlockerUnsealedPostfix))));
            harmony.Patch(instantiateInternal, postfix: new HarmonyMethod(owner.GetMethod(nameof(DoorLordInstantiatePostfix))));
            doorLordHooksInstalled = true;
        }

        /// <summary>
        /// Each postfix returns early unless a session is running on the hosting side, so clients
        /// never track scenes from their own game events.
        /// </summary>
        public static void DoorLordWalkedInPostfix(BossDoorMimicIntroDoer __instance)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient || !mod.hosting || __instance == null) return;
            mod.TrackDoorLordScene(__instance);
        }

        /// <summary>
        /// Marks the intro as running and publishes kind 1 now. The first resample is due 0.1 s
        /// later, and TickDoorLordScene repeats it every 0.1 s while the intro runs.
        /// </summary>
        public static void DoorLordStartIntroPostfix(BossDoorMimicIntroDoer __instance)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient || !mod.hosting || __instance == null) return;
            DoorLordScene scene = mod.TrackDoorLordScene(__instance);
            if (scene == null) return;
            scene.introRunning = true;
            scene.nextSampleAt = Time.unscaledTime + 0.1f;
            mod.PublishDoorLordScene(scene, 1);
        }

        /// <summary>
        /// Ends sampling and picks up the blocker the intro created, so the kind 2 frame can carry
        /// its position and the instance flag.
        /// </summary>
        public static void DoorLordEndIntroPostfix(BossDoorMimicIntroDoer __instance)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient || !mod.hosting || __instance == null) return;
            DoorLordScene scene = mod.TrackDoorLordScene(__instance);
            if (scene == null) return;
            scene.introRunning = false;
            scene.blocker = __instance.PhantomDoorBlocker;
            scene.blockerInstance = scene.blocker == null ? null : scene.blocker.gameObject;
            mod.PublishDoorLordScene(scene, 2);
        }

        /// <summary>
        /// Sealing is published as kind 3 only once the blocker variant is known, because clients
        /// need the variant index to rebuild the blocker.
        /// </summary>
        public static void DoorLordBlockerSealedPostfix(DungeonDoorSubsidiaryBlocker __instance)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient || !mod.hosting || __instance == null) return;
            DoorLordScene scene = mod.FindDoorLordBlockerScene(__instance);
            if (scene == null) return;
            scene.blocker = __instance;
            scene.blockerInstance = __instance.gameObject;
            scene.blockerUnsealed = false;
            if (scene.blockerVariant < 0) return;
            mod.PublishDoorLordScene(scene, 3);
        }

        /// <summary>
        /// Same as the seal hook, but records the unsealed state and publishes kind 4. Clients use
        /// that state to unseal a blocker they create later.
        /// </summary>
        public static void DoorLordBlockerUnsealedPostfix(DungeonDoorSubsidiaryBlocker __instance)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient || !mod.hosting || __instance == null) return;
            DoorLordScene scene = mod.FindDoorLordBlockerScene(__instance);
            if (scene == null) return;
            scene.blocker = __instance;
            scene.blockerInstance = __instance.gameObject;
            scene.blockerUnsealed = true;
            if (scene.blockerVariant < 0) return;
            mod.PublishDoorLordScene(scene, 4);
        }

        // Capture the exact phantom-door blocker variant as the placeable is
        // created.
        public static void DoorLordInstantiatePostfix(DungeonPlaceable __instance,
            Dungeonator.DungeonPlaceableVariant __0, RoomHandler __1, GameObject __result)
        {
            // __0 and __1 are Harmony's positional names for the variant and room arguments of
            // InstantiateInternal.
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient || !mod.hosting
                || __instance == null || __0 == null || __1 == null || __result == null)
                return;
            Dungeonator.Dungeon dungeon = GameManager.HasInstance && GameManager.Instance.Dungeon != null
                ? GameManager.Instance.Dungeon : null;
            // Only instantiations from the dungeon's phantom blocker placeable are relevant; every
            // other placeable is ignored.
            if (dungeon == null || !ReferenceEquals(dungeon.phantomBlockerDoorObjects, __instance)
                || __instance.variantTiers == null) return;
            // The variant is sent as its index in variantTiers, so a client can pick the same
            // entry from its own dungeon.
            int variant = __instance.variantTiers.IndexOf(__0);
            if (variant < 0) return;
            // The blocker is given to the first scene whose actor is in the room it was spawned
            // for.
            foreach (DoorLordScene scene in mod.doorLordScenes.Values)
            {
                if (scene.actor == null || !ReferenceEquals(scene.actor.ParentRoom, __1)) continue;
                scene.blockerVariant = variant;
                scene.blocker = __result.GetComponent<DungeonDoorSubsidiaryBlocker>();
                scene.blockerInstance = __result;
                return;
            }
        }

        /// <summary>
        /// Matches by the stored component, its GameObject, or the intro's current
        /// PhantomDoorBlocker. This covers blockers seen before or after the intro assigned them.
        /// </summary>
        private DoorLordScene FindDoorLordBlockerScene(DungeonDoorSubsidiaryBlocker blocker)
        {
            foreach (DoorLordScene scene in doorLordScenes.Values)
            {
                if (ReferenceEquals(scene.blocker, blocker) || ReferenceEquals(scene.blockerInstance, blocker.gameObject)
                    || (scene.intro != null && ReferenceEquals(scene.intro.PhantomDoorBlocker, blocker))) return scene;
            }
            return null;
        }

        /// <summary>
        /// Returns null for a missing actor or an enemy id outside 0..TrapOwnerFamily. A different
        /// actor under the same id replaces the old scene, which resets its ordinal, variant and
        /// blocker.
        /// </summary>
        private DoorLordScene TrackDoorLordScene(BossDoorMimicIntroDoer intro)
        {
            AIActor actor = intro.GetComponent<AIActor>();
            int enemy = EnemyIdForActor(actor);
            if (actor == null || enemy < 0 || enemy > TrapOwnerFamily) return null;
            RoomHandler room = actor.ParentRoom;
            DoorLordScene scene;
            if (!doorLordScenes.TryGetValue(enemy, out scene) || scene.actor != actor)
            {
                // The first scene created records the host floor, which TickDoorLordScene later
                // compares against to clear the scenes.
                if (doorLordHostFloor == 0) doorLordHostFloor = hostFloorCounter;
                scene = new DoorLordScene { enemy = enemy, actor = actor };
                doorLordScenes[enemy] = scene;
            }
            scene.intro = intro;
            // The boss door is read only once per scene; later calls keep the first value.
            if (scene.door == null) scene.door = (DungeonDoorController)DoorLordBossDoor.GetValue(intro);
            if (room != null)
            {
                // The room's base cell is the key clients use to find the same room in their own
                // dungeon data.
                scene.roomX = room.area.basePosition.x;
                scene.roomY = room.area.basePosition.y;
            }
            if (scene.blocker == null && intro.PhantomDoorBlocker != null)
            {
                scene.blocker = intro.PhantomDoorBlocker;
                scene.blockerInstance = scene.blocker.gameObject;
            }
            return scene;
        }

        /// <summary>
        /// Needs the door, because positions and visibility come from its first seal animator's
        /// sprite. The per-scene ordinal and the global sequence are both incremented for every
        /// frame sent.
        /// </summary>
        private void PublishDoorLordScene(DoorLordScene scene, byte kind)
        {
            if (scene == null || scene.door == null) return;
            DungeonDoorController door = scene.door;
            tk2dBaseSprite visualSprite = door.sealAnimators != null && door.sealAnimators.Length > 0
                ? door.sealAnimators[0].Sprite : null;
            tk2dSpriteAnimator eye = FindDoorLordEye(door);
            // Falls back to the door transform when there is no seal sprite, so the client still
            // has a position to match doors by.
            Vector3 doorPosition = visualSprite == null ? door.transform.position : visualSprite.transform.position;
            // Without a blocker instance this is zero, and flag 1 stays clear so clients ignore
            // the blocker fields.
            Vector3 blockerPosition = scene.blockerInstance == null ? Vector3.zero : scene.blockerInstance.transform.position;
            var frame = new DoorLordSceneWire.Frame
            {
                kind = kind,
                enemy = scene.enemy,
                ordinal = ++scene.ordinal,
                sequence = ++doorLordSequence,
                doorX = doorPosition.x,
                doorY = doorPosition.y,
                doorZ = doorPosition.z,
                blockerX = blockerPosition.x,
                blockerY = blockerPosition.y,
                blockerZ = blockerPosition.z,
                eyeTime = eye == null ? 0f : eye.clipTime,
                eyeClip = EyeClipId(eye),
                blockerVariant = scene.blockerVariant,
                roomX = scene.roomX,
                roomY = scene.roomY
            };
            // Flag 64 means the room coordinates are valid.
            if (scene.actor != null && scene.actor.ParentRoom != null)
                frame.flags |= 64;
            // Other flags: 1 means a blocker instance exists, 2 means a door renderer is on, 4
            // means the eye clip id is valid, 8 means the eye renderer is on, 16 means the eye is
            // playing, and 32 means it is paused.
            if (scene.blockerInstance != null) frame.flags |= 1;
            if (DoorRenderersVisible(visualSprite)) frame.flags |= 2;
            if (eye != null && eye.CurrentClip != null && frame.eyeClip >= 0)
                frame.flags |= 4;
            if (eye != null && eye.Sprite != null && eye.Sprite.renderer != null && eye.Sprite.renderer.enabled)
                frame.flags |= 8;
            if (eye != null && eye.Playing) frame.flags |= 16;
            if (eye != null && eye.Paused) frame.flags |= 32;
            doorLordPublishKindMask |= 1 << kind;
            doorLordPublished++;
            doorLordPublishFlagMask |= frame.flags;
            if ((frame.flags & 4) != 0) doorLordPublishedEyeValid++;
            // Each publish is sent to clients right away.
            BroadcastWorldPacket(DoorLordSceneWire.Build(WireRevision, frame));
        }

        private static tk2dSpriteAnimator FindDoorLordEye(DungeonDoorController door)
        {
            if (door == null) return null;
            // Includes inactive children, so the eye is found even while it is hidden.
            tk2dSpriteAnimator[] animators = door.GetComponentsInChildren<tk2dSpriteAnimator>(true);
            for (int i = 0; i < animators.Length; i++)
                if (animators[i] != null && animators[i].name == "Eye Fire") return animators[i];
            return null;
        }

        /// <summary>
        /// Returns -1 when there is no eye, clip or library. That value keeps flag 4 clear on the
        /// host and skips eye playback on the client.
        /// </summary>
        private static int EyeClipId(tk2dSpriteAnimator eye)
        {
            if (eye == null || eye.CurrentClip == null || eye.Library == null) return -1;
            return eye.Library.GetClipIdByName(eye.CurrentClip);
        }

        /// <summary>
        /// True if any renderer under the sprite is enabled. Returns false for a null sprite, which
        /// clears flag 2 so clients hide the door sprite.
        /// </summary>
        private static bool DoorRenderersVisible(tk2dBaseSprite sprite)
        {
            if (sprite == null) return false;
            Renderer[] renderers = sprite.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null && renderers[i].enabled) return true;
            return false;
        }

        /// <summary>
        /// Host floor is taken from the first frame received. Kind 5 removes the scene, and any
        /// other kind creates the scene on demand.
        /// </summary>
        private void HandleDoorLordScene(byte[] data)
        {
            if (!IsClient || !sessionStarted) return;
            DoorLordSceneWire.Frame frame;
            if (!DoorLordSceneWire.TryRead(data, WireRevision, out frame)) return;
            if (doorLordHostFloor == 0) doorLordHostFloor = myFloor;
            DoorLordScene scene;
            if (!doorLordScenes.TryGetValue(frame.enemy, out scene)) scene = null;
            if (frame.kind == 5)
            {
                if (scene != null) RemoveDoorLordScene(scene);
                return;
            }
            if (scene == null)
            {
                scene = new DoorLordScene { enemy = frame.enemy };
                doorLordScenes[frame.enemy] = scene;
            }
            // The wrap-safe comparison drops frames that are not newer. For example,
            // last=4294967295 and new=1 give a difference of 2, so the frame is accepted; new=last
            // gives 0, so it is dropped. A lastSequence of 0 means nothing has been seen yet.
            if (scene.lastSequence != 0 && (int)(frame.sequence - scene.lastSequence) <= 0) return;
            scene.lastSequence = frame.sequence;
            scene.frame = frame;
            scene.hasFrame = true;
            if ((frame.flags & 64) != 0)
            {
                scene.roomX = frame.roomX;
                scene.roomY = frame.roomY;
            }
            // The door lookup may fail or be rate-limited. appliedSequence then stays behind
            // lastSequence so TickDoorLordScene applies the frame later.
            if (scene.door == null) scene.door = FindDoorLordDoor(scene, frame);
            if (scene.door != null && scene.appliedSequence != frame.sequence)
            {
                scene.appliedSequence = frame.sequence;
                ApplyDoorLordDoor(scene, frame);
            }
            // Blocker data is used only when the host had an instance and knew its variant.
            if ((frame.flags & 1) == 0 || frame.blockerVariant < 0) return;
            scene.hasBlockerFrame = true;
            if (frame.kind == 4) scene.blockerUnsealed = true;
            EnsureDoorLordBlocker(scene, frame);
            // Unseal runs even when the blocker already existed, so a kind 4 frame always opens
            // it.
            if (frame.kind == 4 && scene.blocker != null) scene.blocker.Unseal();
        }

        /// <summary>
        /// Picks the nearest door whose name starts with "GungeonBossDoor", by squared distance to
        /// the host's door position. After a miss the next lookup is blocked for 0.5 s; after a hit
        /// there is no delay.
        /// </summary>
        private static DungeonDoorController FindDoorLordDoor(DoorLordScene scene, DoorLordSceneWire.Frame frame)
        {
            float now = Time.unscaledTime;
            if (now < scene.nextDoorLookupAt) return null;
            DungeonDoorController[] doors = UnityEngine.Object.FindObjectsOfType<DungeonDoorController>();
            DungeonDoorController best = null;
            float bestDistance = float.MaxValue;
            Vector3 expected = new Vector3(frame.doorX, frame.doorY, frame.doorZ);
            for (int i = 0; i < doors.Length; i++)
            {
                DungeonDoorController door = doors[i];
                if (door == null || door.name == null || !door.name.StartsWith("GungeonBossDoor")) continue;
                float distance = (door.transform.position - expected).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = door;
            }
            scene.nextDoorLookupAt = best == null ? now + 0.5f : 0f;
            return best;
        }

        /// <summary>
        /// Shows or hides every renderer under the first seal sprite according to flag 2. The eye
        /// is driven only when flag 4 says the clip id is valid.
        /// </summary>
        private static void ApplyDoorLordDoor(DoorLordScene scene, DoorLordSceneWire.Frame frame)
        {
            if (scene.door == null || scene.door.sealAnimators == null || scene.door.sealAnimators.Length == 0)
                return;
            tk2dBaseSprite sprite = scene.door.sealAnimators[0].Sprite;
            if (sprite == null) return;
            bool visible = (frame.flags & 2) != 0;
            Renderer[] renderers = sprite.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null) renderers[i].enabled = visible;
            if ((frame.flags & 4) == 0) return;
            tk2dSpriteAnimator eye = FindDoorLordEye(scene.door);
            if (eye == null || eye.Library == null) return;
            tk2dSpriteAnimationClip clip = eye.Library.GetClipById(frame.eyeClip);
            if (clip == null || clip.frames == null || clip.frames.Length == 0) return;
            // Muting and clearing callbacks stop the replayed clip from running local sounds or
            // animation events. alwaysUpdateOffscreen keeps it updating off screen.
            eye.MuteAudio = true;
            eye.alwaysUpdateOffscreen = true;
            eye.OnPlayAnimationCalled = null;
            eye.AnimationCompleted = null;
            eye.AnimationEventTriggered = null;
            // The clip starts first; then clipTime is overwritten with the host's time. The frame
            // is clamped to the clip length, so eyeTime 7.6 on a 5-frame clip shows frame 4.
            eye.Play(clip, 0f, 0f, true);
            eye.clipTime = frame.eyeTime;
            eye.SetFrame(Mathf.Clamp((int)frame.eyeTime, 0, clip.frames.Length - 1), false);
            // The eye keeps running only if the host reported it playing and not paused; any other
            // state leaves it paused on the copied frame.
            if ((frame.flags & 32) != 0) eye.Pause();
            else if ((frame.flags & 16) != 0) eye.Resume();
            else eye.Pause();
            if (eye.Sprite != null && eye.Sprite.renderer != null)
                eye.Sprite.renderer.enabled = (frame.flags & 8) != 0;
        }

        /// <summary>
        /// Does nothing once a blocker exists. Otherwise it needs a valid variant index for the
        /// local placeable and valid room coordinates (flag 64) that match a local room.
        /// </summary>
        private void EnsureDoorLordBlocker(DoorLordScene scene, DoorLordSceneWire.Frame frame)
        {
            if (scene.blocker != null) return;
            Dungeon dungeon = GameManager.Instance.Dungeon;
            if (dungeon == null || dungeon.phantomBlockerDoorObjects == null || frame.blockerVariant < 0
                || (frame.flags & 64) == 0
                || frame.blockerVariant >= dungeon.phantomBlockerDoorObjects.variantTiers.Count) return;
            RoomHandler room = FindDoorLordRoom(dungeon, frame.roomX, frame.roomY);
            if (room == null) return;
            GameObject instance = (GameObject)DoorLordInstantiateInternal.Invoke(dungeon.phantomBlockerDoorObjects,
                new object[] { dungeon.phantomBlockerDoorObjects.variantTiers[frame.blockerVariant], room, new IntVector2(22, -5), false });
            if (instance == null) return;
            DungeonDoorSubsidiaryBlocker blocker = instance.GetComponent<DungeonDoorSubsidiaryBlocker>();
            if (blocker == null)
            {
                // An instance without the blocker component is destroyed and not kept, so a later
                // tick tries again.
                UnityEngine.Object.Destroy(instance);
                return;
            }
            scene.blocker = blocker;
            scene.blockerInstance = instance;
            // The spawn position is replaced with the host's exact blocker position before
            // sealing. The blocker is then unsealed if an earlier kind 4 frame said so.
            instance.transform.position = new Vector3(frame.blockerX, frame.blockerY, frame.blockerZ);
            blocker.Seal();
            if (scene.blockerUnsealed) blocker.Unseal();
        }

        /// <summary>
        /// Linear search for the room whose base cell equals the coordinates from the frame;
        /// returns null if none matches.
        /// </summary>
        private static RoomHandler FindDoorLordRoom(Dungeon dungeon, int roomX, int roomY)
        {
            if (dungeon == null || dungeon.data == null || dungeon.data.rooms == null) return null;
            for (int i = 0; i < dungeon.data.rooms.Count; i++)
            {
                RoomHandler room = dungeon.data.rooms[i];
                if (room != null && room.area != null && room.area.basePosition.x == roomX
                    && room.area.basePosition.y == roomY) return room;
            }
            return null;
        }

        /// <summary>
        /// Runs on both sides every tick. With no session, or on a host that is no longer hosting,
        /// all scenes are cleared.
        /// </summary>
        private void TickDoorLordScene()
        {
            if (!sessionStarted)
            {
                if (doorLordScenes.Count != 0) ClearDoorLordScene();
                return;
            }
            if (IsClient)
            {
                // A floor change on the client drops every mirrored scene.
                if (doorLordHostFloor != 0 && doorLordHostFloor != myFloor)
                {
                    ClearDoorLordScene();
                    return;
                }
                // Scene creation/removal belongs only to the packet handler.
                foreach (DoorLordScene scene in doorLordScenes.Values)
                {
                    // Scenes that have not received a frame yet are skipped. For the others, a
                    // failed door lookup or blocker creation is retried here until it succeeds.
                    if (!scene.hasFrame) continue;
                    if (scene.door == null) scene.door = FindDoorLordDoor(scene, scene.frame);
                    if (scene.door != null && scene.appliedSequence != scene.lastSequence)
                    {
                        scene.appliedSequence = scene.lastSequence;
                        ApplyDoorLordDoor(scene, scene.frame);
                    }
                    if (scene.hasBlockerFrame && scene.blocker == null) EnsureDoorLordBlocker(scene, scene.frame);
                }
                return;
            }
            if (!hosting) { if (doorLordScenes.Count != 0) ClearDoorLordScene(); return; }
            // The host drops all scenes when its floor counter moves past the recorded floor.
            if (doorLordHostFloor != 0 && doorLordHostFloor != hostFloorCounter)
            {
                ClearDoorLordScene();
                return;
            }
            List<int> ended = null;
            foreach (KeyValuePair<int, DoorLordScene> item in doorLordScenes)
            {
                DoorLordScene scene = item.Value;
                // A null actor means the boss is gone. The host sends a kind 5 frame so clients
                // remove their copy.
                if (scene.actor == null)
                {
                    var removed = new DoorLordSceneWire.Frame { kind = 5, enemy = scene.enemy,
                        ordinal = ++scene.ordinal, sequence = ++doorLordSequence };
                    BroadcastWorldPacket(DoorLordSceneWire.Build(WireRevision, removed));
                    // Keys are collected and removed after the loop, because the dictionary cannot
                    // be changed while it is being enumerated.
                    if (ended == null) ended = new List<int>();
                    ended.Add(item.Key);
                    continue;
                }
                // Only running intros are resampled, at most once every 0.1 s of unscaled time.
                if (!scene.introRunning || Time.unscaledTime < scene.nextSampleAt) continue;
                scene.nextSampleAt = Time.unscaledTime + 0.1f;
                PublishDoorLordScene(scene, 1);
            }
            if (ended != null) for (int i = 0; i < ended.Count; i++) doorLordScenes.Remove(ended[i]);
            // The verbose transmit log runs at most every 5 s and reports only the first scene
            // that has a door.
            if (verboseLogs && Time.unscaledTime >= doorLordTxLogAt)
            {
                doorLordTxLogAt = Time.unscaledTime + 5f;
                string eye = "no-door";
                foreach (DoorLordScene scene in doorLordScenes.Values)
                {
                    if (scene.door == null) continue;
                    tk2dSpriteAnimator e = FindDoorLordEye(scene.door);
                    eye = e == null ? "anim-not-found"
                        : "found clip=" + (e.CurrentClip == null ? "null" : e.CurrentClip.name)
                        + " id=" + EyeClipId(e) + " playing=" + (e.Playing ? 1 : 0)
                        + " animEnabled=" + (e.enabled ? 1 : 0)
                        + " renderer=" + (e.Sprite != null && e.Sprite.renderer != null && e.Sprite.renderer.enabled ? 1 : 0);
                    break;
                }
                LogBoth("DOORLORD-TX seq=" + doorLordSequence + " scenes=" + doorLordScenes.Count
                    + " publishKindMask=" + doorLordPublishKindMask + " published=" + doorLordPublished
                    + " publishFlagMask=" + doorLordPublishFlagMask + " publishedEyeValid=" + doorLordPublishedEyeValid
                    + " eye=" + eye);
            }
        }
    }
}
