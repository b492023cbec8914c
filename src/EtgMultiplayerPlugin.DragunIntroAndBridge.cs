/*
 * Keeps the Dragun boss encounter in step between host and clients, and also tears down door-lord
 * scenes and gates the payday drill. On the host, a postfix marks the death bridge as a kind-7
 * environment state published with status 5. Clients poll those states and extend the matching
 * local bridge once exactly one candidate is found. The intro is sampled by the host about every
 * 0.05 s per boss actor and broadcast as packets. Clients assemble the packets into per-id streams
 * and draw them on a lazily built DragunIntroVisual until the stream ends, goes stale or loses its
 * room, world or actor. A generation object shared by all captures invalidates them when replaced.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The scenes are copied to a list first because RemoveDoorLordScene removes entries from
        /// doorLordScenes, and changing the dictionary while enumerating it would throw. The
        /// sequence and publish masks are then reset so the next scene starts from zero.
        /// </summary>
        private void ClearDoorLordScene()
        {
            List<DoorLordScene> scenes = new List<DoorLordScene>(doorLordScenes.Values);
            for (int i = 0; i < scenes.Count; i++) RemoveDoorLordScene(scenes[i]);
            doorLordScenes.Clear();
            doorLordSequence = 0u;
            doorLordPublishKindMask = 0;
            doorLordPublishFlagMask = 0;
            doorLordPublished = 0;
            doorLordPublishedEyeValid = 0;
            doorLordHostFloor = 0;
        }

        /// <summary>
        /// Only the client destroys the blocker instance and re-shows the door seal. Both sides
        /// drop the blocker references. The dictionary entry is removed only while it still maps to
        /// this exact scene object, so a newer scene registered for the same enemy survives.
        /// </summary>
        private void RemoveDoorLordScene(DoorLordScene scene)
        {
            if (IsClient)
            {
                if (scene.blockerInstance != null) UnityEngine.Object.Destroy(scene.blockerInstance);
                RestoreDoorLordDoor(scene.door);
            }
            scene.blocker = null;
            scene.blockerInstance = null;
            DoorLordScene current;
            if (doorLordScenes.TryGetValue(scene.enemy, out current) && ReferenceEquals(current, scene))
                doorLordScenes.Remove(scene.enemy);
        }

        /// <summary>
        /// Re-enables every renderer under the first seal animator's sprite. It returns quietly
        /// when the door, its seal animators or that sprite are missing.
        /// </summary>
        private static void RestoreDoorLordDoor(DungeonDoorController door)
        {
            if (door == null || door.sealAnimators == null || door.sealAnimators.Length == 0) return;
            tk2dBaseSprite sprite = door.sealAnimators[0].Sprite;
            if (sprite == null) return;
            Renderer[] renderers = sprite.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].enabled = true;
        }

        /// <summary>
        /// Host-only postfix that runs after DraGunKilled is set and the bridge rigidbody is
        /// enabled. An existing state of another kind, or one already terminal, publishes nothing,
        /// so each bridge id is announced at most once. Otherwise a kind-7 state is created or
        /// reused and marked terminal, and its revision is bumped.
        /// </summary>
        public static void DragunDeathBridgePostfix(DraGunRoomPlaceable __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || p.IsClient || __instance == null || !__instance.DraGunKilled) return;
            MovingPlatform bridge = DragunDeathBridge.GetValue(__instance) as MovingPlatform;
            if (bridge == null || bridge.specRigidbody == null || !bridge.specRigidbody.enabled) return;
            // Ids of zero or below are treated as having no environment identity and are ignored.
            int id = EnvironmentId(7, __instance);
            if (id <= 0) return;
            EnvironmentState state;
            if (p.environmentStates.TryGetValue(id, out state))
            {
                if (state.kind != 7 || state.terminalTrigger)
                {
                    return;
                }
            }
            else
            {
                state = new EnvironmentState { id = id, kind = 7, position = __instance.transform.position };
                p.environmentStates[id] = state;
            }
            state.terminalTrigger = true;
            state.revision++;
            // If the increment wraps to 0 it is moved to 1, so 0 never labels a published
            // revision.
            if (state.revision == 0) state.revision = 1;
            // Status 5 is the value TryReplayDragunBridge requires in lastStatus before a client
            // will replay the bridge.
            p.PublishEnvironmentState(state, 5, 0);
            p.LogBoth("Dragun death bridge published: id=" + id + " revision=" + state.revision);
        }

        /// <summary>
        /// Client side; returns true once the bridge has been replayed. If the cached waiting
        /// candidate still matches but its bridge is not built yet, it keeps waiting. Otherwise it
        /// searches again, and a failed search postpones the next attempt by 0.5 s.
        /// ExtendDeathBridge runs before DraGunKilled and terminalTrigger are set, so a throw
        /// leaves the state open and it is retried on a later tick.
        /// </summary>
        private bool TryReplayDragunBridge(EnvironmentState state)
        {
            if (!IsClient || state == null || state.kind != 7 || state.lastStatus != 5) return false;
            if (state.terminalTrigger) return true;
            float now = Time.unscaledTime;
            if (now < state.dragunBridgeDiscoveryAt || !EnvironmentReplayAllowed()) return false;
            DraGunRoomPlaceable candidate = state.waitingDragunBridge;
            if (MatchesDragunBridge(candidate, state))
            {
                MovingPlatform ready = DragunDeathBridge.GetValue(candidate) as MovingPlatform;
                if (ready == null || ready.specRigidbody == null) return false;
            }
            // The cached candidate is dropped whether or not it matched. A fresh unique search
            // then decides which placeable is extended.
            state.waitingDragunBridge = null;
            candidate = FindDragunBridge(state);
            if (candidate == null) { state.dragunBridgeDiscoveryAt = now + 0.5f; return false; }
            MovingPlatform bridge = DragunDeathBridge.GetValue(candidate) as MovingPlatform;
            if (bridge == null || bridge.specRigidbody == null) { state.waitingDragunBridge = candidate; return false; }
            try
            {
                candidate.ExtendDeathBridge();
                candidate.DraGunKilled = true;
                state.terminalTrigger = true;
                LogBoth("Dragun death bridge replayed: id=" + state.id + " revision=" + state.revision);
                return true;
            }
            catch (Exception error)
            {
                EnvironmentLogThrottled("dragun-bridge", "Dragun bridge replay deferred: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// A candidate must be active, lie within 8 units of the published position (64 is 8
        /// squared) and produce the same environment id. For example, an offset of (3, 4) gives 25,
        /// which passes, while (6, 6) gives 72, which fails.
        /// </summary>
        private static bool MatchesDragunBridge(DraGunRoomPlaceable candidate, EnvironmentState state)
        {
            return candidate != null && candidate.gameObject.activeInHierarchy
                && ((Vector2)candidate.transform.position - state.position).sqrMagnitude <= 64f
                && EnvironmentId(7, candidate) == state.id;
        }

        /// <summary>
        /// Returns the single matching placeable. If two or more match it returns null, so an
        /// ambiguous scene is treated like an empty one and retried later.
        /// </summary>
        private static DraGunRoomPlaceable FindDragunBridge(EnvironmentState state)
        {
            DraGunRoomPlaceable chosen = null;
            DraGunRoomPlaceable[] bridges = UnityEngine.Object.FindObjectsOfType<DraGunRoomPlaceable>();
            for (int i = 0; i < bridges.Length; i++)
            {
                if (!MatchesDragunBridge(bridges[i], state)) continue;
                if (chosen != null) return null;
                chosen = bridges[i];
            }
            return chosen;
        }

        /// <summary>
        /// Only kind-7 states not yet terminal are retried. TryReplayDragunBridge changes state
        /// fields but never the dictionary, so enumerating it here is safe.
        /// </summary>
        private void TickClientDragunBridge()
        {
            foreach (KeyValuePair<int, EnvironmentState> entry in environmentStates)
            {
                EnvironmentState state = entry.Value;
                if (state.kind == 7 && !state.terminalTrigger) TryReplayDragunBridge(state);
            }
        }

        /// <summary>
        /// A capture stays current only while this peer hosts a started session on the same floor
        /// and the capture is not closed. Its generation must also be the same object;
        /// ClearDragunIntroCaptures replaces that object, which invalidates every older capture at
        /// once.
        /// </summary>
        private bool DragunCaptureCurrent(DragunIntroCapture capture)
        {
            return capture != null && !IsClient && hosting && sessionStarted &&
                capture.floor == hostFloorCounter && ReferenceEquals(capture.generation, dragunIntroCaptureGeneration) &&
                !capture.closed && CanCreateEnemyDummies();
        }

        private void DragunCaptureFailed(Exception error)
        {
            // Only the first 8 failures are logged, and the counter resets in
            // ClearDragunIntroCaptures. An exception thrown while logging is swallowed so capture
            // keeps running.
            if (++dragunIntroCaptureErrors <= 8) { try { LogBoth("Dragun intro observation failed: " + error); } catch { } }
        }

        /// <summary>
        /// Runs in two passes. The first closes every open capture that is no longer current, whose
        /// enemy state now points at another actor or floor, or whose enemy is tombstoned. For each
        /// one it sends a final ended frame with no roots so clients close their stream. The second
        /// pass opens captures for boss candidates carrying a Dragun intro or controller component
        /// and samples each at most every 0.05 s.
        /// </summary>
        private void TickDragunIntroCaptures()
        {
            if (IsClient || !hosting || !sessionStarted) return;
            if (!HasLiveBosses && dragunIntroCaptures.Count == 0) return;
            float now = Time.unscaledTime;
            foreach (DragunIntroCapture capture in dragunIntroCaptures.Values)
            {
                if (capture.closed) continue;
                EnemyState expected;
                if (!DragunCaptureCurrent(capture) || !enemyStates.TryGetValue(capture.id, out expected) ||
                    expected.actor != capture.actor || expected.floor != capture.floor ||
                    capture.actor == null || IsEnemyTombstoned(capture.id))
                {
                    capture.closed = true;
                    byte[][] endPackets;
                    capture.frame = capture.sampler.Sample((ushort)capture.id, null, true, null, out endPackets);
                    PublishDragunIntroFrame(endPackets);
                }
            }
            if (!CanCreateEnemyDummies()) return;
            foreach (KeyValuePair<int, EnemyState> pair in hostBossCandidates)
            {
                AIActor actor = pair.Value.actor;
                // The key must fit 0..TrapOwnerFamily because it is cast to ushort as the wire
                // owner id.
                if (pair.Key < 0 || pair.Key > TrapOwnerFamily ||
                    actor == null || pair.Value.floor != hostFloorCounter ||
                    IsEnemyTombstoned(pair.Key)) continue;
                if (actor.GetComponent<DraGunIntroDoer>() == null &&
                    actor.GetComponent<DraGunController>() == null) continue;
				DragunIntroCapture capture;
				if (!dragunIntroCaptures.TryGetValue(pair.Key, out capture))
				{
					// At most 32 captures exist. Closed ones stay in the dictionary and count
					// toward the cap until the next clear.
					if (dragunIntroCaptures.Count >= 32) continue;
					DragunIntroResources resources;
					try { resources = new DragunIntroResources(actor); }
					catch (InvalidOperationException error) { DragunCaptureFailed(error); continue; }
					// Resources are built from the live actor. A constructor failure is logged and
					// the actor is skipped; it is retried on the next tick because no capture was
					// stored.
					capture = new DragunIntroCapture(resources) { id = pair.Key, floor = hostFloorCounter, generation = dragunIntroCaptureGeneration, actor = actor };
					dragunIntroCaptures[pair.Key] = capture;
				}
                // A closed capture for this key is never reopened before a clear, and a capture
                // bound to a different actor is left alone.
                if (!DragunCaptureCurrent(capture) || capture.actor != actor || now < capture.sendAt) continue;
                capture.sendAt = now + 0.05f;
                // A sampling failure closes the capture and sends an ended frame, exactly as the
                // first pass does for stale captures.
                try { PublishDragunIntroFrame(SampleDragunIntroCapture(capture)); }
                catch (InvalidOperationException error)
                {
                    capture.closed = true;
                    byte[][] endPackets;
                    capture.frame = capture.sampler.Sample((ushort)capture.id, null, true, null, out endPackets);
                    PublishDragunIntroFrame(endPackets);
                    DragunCaptureFailed(error);
                }
            }
        }

        /// <summary>
        /// The range check repeats the caller's guard. An out-of-range id throws
        /// InvalidOperationException, which TickDragunIntroCaptures turns into an ended frame.
        /// Screen parts are sampled first and passed into the full sample with the resources' live
        /// roots.
        /// </summary>
        private byte[][] SampleDragunIntroCapture(DragunIntroCapture capture)
        {
            if (capture.id < 0 || capture.id > TrapOwnerFamily)
                throw new InvalidOperationException("Dragun capture owner out of range");
            DragunIntroWire.Part[] screenParts = capture.sampler.SampleScreen(capture.actor);
            byte[][] packets;
            capture.frame = capture.sampler.Sample((ushort)capture.id, capture.resources.LiveRoots(), false, screenParts, out packets);
            return packets;
        }

        /// <summary>
        /// Client stream state is reset here as well, so one call clears both the host and client
        /// halves of intro syncing.
        /// </summary>
        private void ClearDragunIntroCaptures()
        {
            ClearDragunIntroStreams();
            dragunIntroCaptureGeneration = new object();
            dragunIntroCaptures.Clear();
            dragunIntroCaptureErrors = 0;
        }

        /// <summary>
        /// Broadcasts each packet once, in order. An empty array sends nothing, and non-hosts send
        /// nothing.
        /// </summary>
        private void PublishDragunIntroFrame(byte[][] packets)
        {
            if (IsClient || !hosting || !sessionStarted) return;
            for (int produced = 0; produced < packets.Length; produced++) BroadcastWorldPacket(packets[produced]);
        }

        /// <summary>
        /// Client receive path. Bytes 12–13 of a validated packet carry the owner id, and each id
        /// gets one stream, up to 32; packets for further ids are only counted as dropped. The
        /// assembler returns a frame only when one is complete, and each frame stays fresh for 0.35
        /// s. An ended frame closes the stream for good, and later packets for that id are ignored
        /// until the streams are cleared.
        /// </summary>
        private void HandleDragunIntro(byte[] data)
        {
            if (!IsClient || !sessionStarted || data == null || !DragunIntroWire.Valid(data, WireRevision)) return;
            GameManager game = GameManager.Instance;
            if (game == null || game.IsLoadingLevel || game.Dungeon == null) return;
            int id = BitConverter.ToUInt16(data, 12);
            if (IsEnemyTombstoned(id)) return;
            DragunIntroStream stream;
            if (!dragunIntroStreams.TryGetValue(id, out stream))
            {
                if (dragunIntroStreams.Count >= 32) { dragunIntroStreamsDropped++; return; }
                stream = new DragunIntroStream { Assembler = new DragunIntroWire.Assembler((ushort)id), World = game.Dungeon };
                dragunIntroStreams[id] = stream;
            }
            if (stream.Closed) return;
            DragunIntroWire.Frame frame = stream.Assembler.Accept(data, WireRevision);
            if (frame == null) return;
            stream.Frame = frame; stream.FreshUntil = Time.unscaledTime + 0.35f;
            if (frame.Ended) { stream.Closed = true; DisposeDragunIntroView(stream); }
        }

        /// <summary>
        /// Sums the room-ambient mirror counts of every stream that currently has a view.
        /// </summary>
        private int DragunIntroRoomAmbientMirrors()
        {
            int count = 0;
            foreach (KeyValuePair<int, DragunIntroStream> pair in dragunIntroStreams)
                if (pair.Value != null && pair.Value.View != null)
                    count += pair.Value.View.RoomAmbientMirrors;
            return count;
        }

        /// <summary>
        /// Each nonzero fault counter sets one bit: 1 actorMissing, 2 wrongActor, 4
        /// resourceMissing, 8 roomMiss, 16 threw, 32 dropped. For example, actorMissing 3 and
        /// roomMiss 1 give faults 9 and volume 4. Verbose mode logs every 10 s. Otherwise a new
        /// fault combination logs at once, and an unchanged one logs only after the 10 s window and
        /// only if the volume changed.
        /// </summary>
        private void LogDragunIntroApply()
        {
            int faults = (dragunIntroApplyActorMissing != 0 ? 1 : 0) |
                (dragunIntroApplyWrongActor != 0 ? 2 : 0) |
                (dragunIntroApplyResourceMissing != 0 ? 4 : 0) |
                (dragunIntroApplyRoomMiss != 0 ? 8 : 0) |
                (dragunIntroApplyThrew != 0 ? 16 : 0) |
                (dragunIntroStreamsDropped != 0 ? 32 : 0);
            long volume = (long)dragunIntroApplyActorMissing + dragunIntroApplyWrongActor + dragunIntroApplyResourceMissing + dragunIntroApplyRoomMiss + dragunIntroApplyThrew + dragunIntroStreamsDropped;
            bool newFaultKind = faults != dragunIntroLoggedFaultKinds;
            float now = Time.unscaledTime;
            if (now < dragunIntroApplyLogAt && (verboseLogs || !newFaultKind)) return;
            if (!(!verboseLogs && !newFaultKind && volume == dragunIntroLoggedFaults)) { dragunIntroApplyLogAt = now + 10f; dragunIntroLoggedFaultKinds = faults; dragunIntroLoggedFaults = volume; LogBoth("dragun-intro apply ok=" + dragunIntroApplyOk + " sameSeq=" + dragunIntroApplySameSeq + " actorMissing=" + dragunIntroApplyActorMissing + " wrongActor=" + dragunIntroApplyWrongActor + " resourceMissing=" + dragunIntroApplyResourceMissing + " roomMiss=" + dragunIntroApplyRoomMiss + " threw=" + dragunIntroApplyThrew + " screenAmbient=" + dragunIntroScreenAmbient + " screenFade=" + dragunIntroScreenFade + " roomAmbient=" + DragunIntroRoomAmbientMirrors() + " dropped=" + dragunIntroStreamsDropped); }
        }

        /// <summary>
        /// Closes a stream when the level is loading, the dungeon object changed, the player left
        /// the room the stream bound to, the enemy is tombstoned, or its enemy state no longer
        /// holds the bound actor. A stream older than its freshness window only loses its view; it
        /// stays open, so a later frame rebuilds the view.
        /// </summary>
        private void TickDragunIntroStreams()
        {
            if (!IsClient) return;
            LogDragunIntroApply();
            if (dragunIntroStreams.Count == 0) return;
            GameManager game = GameManager.Instance;
            foreach (KeyValuePair<int, DragunIntroStream> pair in dragunIntroStreams)
            {
                DragunIntroStream stream = pair.Value;
                if (stream.Closed) continue;
                bool close = false;
                if (game == null || game.IsLoadingLevel || game.Dungeon == null) close = true;
                else if (stream.World != null && !ReferenceEquals(game.Dungeon, stream.World)) close = true;
                else if (stream.Room != null && game.PrimaryPlayer != null &&
                    !ReferenceEquals(game.PrimaryPlayer.CurrentRoom, stream.Room)) close = true;
                else if (IsEnemyTombstoned(pair.Key)) close = true;
                else if (stream.Actor != null)
                {
                    EnemyState state;
                    if (!enemyStates.TryGetValue(pair.Key, out state) || state.actor != stream.Actor) close = true;
                }
                if (close)
                {
                    stream.Closed = true;
                    DisposeDragunIntroView(stream);
                    continue;
                }
                if (stream.Frame == null || stream.Frame.Ended) continue;
                if (Time.unscaledTime > stream.FreshUntil)
                {
                    DisposeDragunIntroView(stream);
                    continue;
                }
                TryApplyDragunIntroFrame(pair.Key, stream);
            }
        }

        /// <summary>
        /// Bindings to world, room and actor are dropped only for closed streams. A stale but open
        /// stream keeps them, so later frames must still match the same actor and room.
        /// </summary>
        private static void DisposeDragunIntroView(DragunIntroStream stream)
        {
            if (stream.View != null) { stream.View.Dispose(); stream.View = null; }
            if (stream.Closed) { stream.World = null; stream.Room = null; stream.Actor = null; }
        }

        /// <summary>
        /// Skips a frame whose sequence was already drawn. The actor must carry a Dragun component
        /// and its replicated position must lie in the player's current room. The first successful
        /// apply binds the stream to that actor, world and room, and a later mismatch closes it.
        /// The view is built on first use; if the resource prefab's resources throw, the view is
        /// still built with null resources and the miss is counted. A throwing Apply closes the
        /// stream.
        /// </summary>
        private bool TryApplyDragunIntroFrame(int id, DragunIntroStream stream)
        {
            if (stream.Closed || stream.Frame == null || stream.Frame.Ended || Time.unscaledTime > stream.FreshUntil || IsEnemyTombstoned(id)) return false;
            if (stream.LastDrawnSequence == stream.Frame.Sequence) dragunIntroApplySameSeq++;
            if (stream.LastDrawnSequence == stream.Frame.Sequence) return false;
            AIActor actor;
            if (!TryGetBossChildrenActor(id, out actor) || actor == null) { dragunIntroApplyActorMissing++; return false; }
            if (actor.GetComponent<DraGunIntroDoer>() == null &&
                actor.GetComponent<DraGunController>() == null) { dragunIntroApplyActorMissing++; return false; }
            GameManager game = GameManager.Instance;
            if (game == null || game.PrimaryPlayer == null) return false;
            EnemyState state;
            if (!enemyStates.TryGetValue(id, out state) || state.actor != actor || !DragunIntroReplicaInRoom(state, game.PrimaryPlayer.CurrentRoom)) { dragunIntroApplyRoomMiss++; return false; }
            if (stream.Actor == null) stream.Actor = actor;
            else if (!ReferenceEquals(stream.Actor, actor)) { stream.Closed = true; DisposeDragunIntroView(stream); dragunIntroApplyWrongActor++; return false; }
            if (stream.World == null) stream.World = game.Dungeon;
            if (stream.Room == null) stream.Room = game.PrimaryPlayer.CurrentRoom;
            if (stream.View == null)
            {
                AIActor resourcePrefab = ResolveEnemyResourcePrefab(state.guid);
                if (resourcePrefab == null) { dragunIntroApplyResourceMissing++; return false; }
                DragunIntroResources resources = null;
                try { resources = new DragunIntroResources(resourcePrefab); }
                catch (InvalidOperationException) { dragunIntroApplyResourceMissing++; }
                stream.View = new DragunIntroVisual(stream.Frame.Enemy, resources);
                stream.View.CurrentRoom = stream.Room;
                // Gives the view a check on whether a boss death view currently exists.
                stream.View.YieldToDeathView = () => bossDeathView != null;
            }
            try { stream.View.Apply(stream.Frame, true); }
            catch (Exception error)
            {
                stream.Closed = true; DisposeDragunIntroView(stream); dragunIntroApplyThrew++;
                LogBoth("dragun-intro apply threw: " + error.Message);
                return false;
            }
            stream.LastDrawnSequence = stream.Frame.Sequence; dragunIntroApplyOk++;
            // Parts of kind 2 and kind 3 are tallied into the screenAmbient and screenFade
            // counters that LogDragunIntroApply reports.
            for (int produced = 0; produced < stream.Frame.Parts.Length; produced++)
            {
                if (stream.Frame.Parts[produced].Kind == 2) dragunIntroScreenAmbient++;
                else if (stream.Frame.Parts[produced].Kind == 3) dragunIntroScreenFade++;
            }
            return true;
        }

        /// <summary>
        /// The replicated net position is floored to a cell, for example (10.7, -0.2) becomes (10,
        /// -1). That cell must be in bounds and valid, and the room found at it must be the given
        /// room.
        /// </summary>
        private static bool DragunIntroReplicaInRoom(EnemyState state, RoomHandler room)
        {
            GameManager game = GameManager.Instance;
            if (room == null || game == null || game.Dungeon == null || game.Dungeon.data == null) return false;
            IntVector2 cell = new IntVector2(Mathf.FloorToInt(state.net.x), Mathf.FloorToInt(state.net.y));
            return game.Dungeon.data.CheckInBoundsAndValid(cell) && game.Dungeon.data.GetAbsoluteRoomFromPosition(cell) == room;
        }

        /// <summary>
        /// Log throttling always resets. The apply counters reset only when streams exist; with no
        /// streams, only the dropped count is cleared.
        /// </summary>
        private void ClearDragunIntroStreams()
        {
            dragunIntroApplyLogAt = 0f; dragunIntroLoggedFaultKinds = 0; dragunIntroLoggedFaults = 0;
            if (dragunIntroStreams.Count == 0) { dragunIntroStreamsDropped = 0; return; }
            dragunIntroApplyOk = dragunIntroApplySameSeq = dragunIntroApplyActorMissing = dragunIntroApplyWrongActor = dragunIntroApplyResourceMissing = dragunIntroApplyRoomMiss = dragunIntroApplyThrew = dragunIntroScreenAmbient = dragunIntroScreenFade = 0;
            foreach (KeyValuePair<int, DragunIntroStream> pair in dragunIntroStreams) DisposeDragunIntroView(pair.Value);
            dragunIntroStreams.Clear(); dragunIntroStreamsDropped = 0;
        }

        /// <summary>
        /// Patches the first instance method named OnBossDeath that takes one parameter. If none
        /// exists, the flag stays false and DragunThunderPrefix does nothing.
        /// </summary>
        private void InstallDragunThunderAudio(Harmony harmony)
        {
            MethodInfo target = null;
            foreach (MethodInfo method in typeof(DraGunDeathController).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name != "OnBossDeath") continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 1) continue;
                target = method;
                break;
            }
            if (target == null) return;
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DragunThunderPrefix"));
            dragunThunderHookInstalled = true;
        }

        /// <summary>
        /// Acts only for an active object whose actor is dead by IsDead or by health at or below 0.
        /// A throwing health query counts as alive and is tallied as skipped.
        /// </summary>
        public static void DragunThunderPrefix(BraveBehaviour __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.dragunThunderHookInstalled || __instance == null || !__instance.gameObject.activeInHierarchy) return;
            AIActor actor = __instance.aiActor;
            if (actor == null || actor.healthHaver == null) return;
            HealthHaver health = actor.healthHaver; bool dead;
            try { dead = health.IsDead || health.GetCurrentHealth() <= 0f; }
            catch (Exception) { dead = false; }
            if (!dead) { p.dragunThunderSkipped++; return; }
            p.CaptureDragunThunder(actor, __instance.gameObject);
        }

        /// <summary>
        /// Host only. It records a site-3, frame-kind-1 observation of the thunder event at the
        /// emitter's position, or marks the position unknown if reading it throws. The observation
        /// is dropped if admission fails.
        /// </summary>
        private void CaptureDragunThunder(AIActor actor, GameObject emitter)
        {
            if (IsClient) return;
            AuthoredAudioOrigin origin = CaptureAuthoredAudioOrigin();
            if (origin.plugin == null) return;
            AuthoredAudioEnemyOwner enemyOwner =
                CaptureAuthoredAudioEnemyOwner(actor, 3);
            AuthoredAudioEmitterOwner emitterOwner = CaptureAuthoredAudioEmitterOwner(emitter);
            origin.createdMs = unchecked((uint)Environment.TickCount);
            try { Vector3 p = emitter.transform.position; origin.x = p.x; origin.y = p.y; origin.z = p.z; origin.positionKnown = true; }
            catch (Exception) { origin.positionKnown = false; }
            // Once the sequence reaches ulong.MaxValue it stops advancing, and every later
            // observation gets sequence 0.
            ulong observationSequence = authoredAudioSequence == ulong.MaxValue ? 0UL : ++authoredAudioSequence;
            var authoredJournal = authoredAudioJournal;
            bool durableProof = authoredJournal != null && enemyOwner.state != null && emitterOwner.lease != null;
            // A journal slot is reserved only when a journal exists and both enemy and emitter
            // owners were captured.
            if (durableProof) authoredJournal.Reserve(observationSequence);
            AuthoredAudioObservation observation = new AuthoredAudioObservation {
                sequence = observationSequence, site = 3, playingId = 0, epoch = origin.epoch, floor = origin.floor,
                wire = origin.wire, eventName = DragunThunderEvent, source = actor, emitter = emitter,
                owner = enemyOwner, emitterOwner = emitterOwner, frameKind = 1,
                createdMs = origin.createdMs, x = origin.x, y = origin.y, z = origin.z, positionKnown = origin.positionKnown
            };
            if (!AuthoredAudioObservationAdmitted(observation))
            {
                dragunThunderSkipped++;
                return;
            }
            authoredAudioPostsInFlight++;
            try { ObserveAuthoredAudio(origin, DragunThunderEvent, emitter, actor, 3, 0, enemyOwner, emitterOwner, observationSequence, 1); }
            finally { authoredAudioPostsInFlight--; if (authoredJournal != null) authoredJournal.Cancel(observationSequence); }
            dragunThunderCaptured++;
            try
            {
                // LogBoth is looked up and invoked by reflection, and any failure there is
                // ignored.
                MethodInfo log = typeof(EtgMultiplayerPlugin).GetMethod("LogBoth", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                if (log != null) log.Invoke(this, new object[] { "dragun thunder captured id=" + enemyOwner.id + " captured=" + dragunThunderCaptured + " tc=" + unchecked((uint)Environment.TickCount) });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// On a client, returning false skips the chest interaction. This happens while a pending
        /// profile-13 request targets this chest's position, or an unfinished client drill context
        /// holds this chest.
        /// </summary>
        public static bool DrillChestInteractPrefix(Chest __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || !p.IsClient) return true;
            foreach (PendingActiveItemRequest pending in p.activeItemPending) if (pending.profile == 13 && pending.point == (Vector2)__instance.transform.position) return false;
            foreach (DrillTransitionContext drill in p.drillClientRooms.Values) if (ReferenceEquals(drill.Chest, __instance) && !drill.Completed) return false;
            return true;
        }

        /// <summary>
        /// Turns a usable result into unusable when the nearest interactable within 1 unit is a
        /// non-mimic chest and an unfinished drill context already started from the user's room.
        /// Clients check their client contexts and the host checks its host contexts.
        /// </summary>
        public static void DrillCanBeUsedPostfix(PlayerController user, ref bool __result)
        {
            EtgMultiplayerPlugin p = Instance; if (!__result || p == null || !p.sessionStarted) return;
            Chest chest = user.CurrentRoom.GetNearestInteractable(user.CenterPosition, 1f, user) as Chest;
            if (chest == null || chest.IsMimic) return;
            foreach (DrillTransitionContext drill in (p.IsClient ? (IEnumerable<DrillTransitionContext>)p.drillClientRooms.Values : p.drillHostRooms.Values))
                if (ReferenceEquals(drill.Source, user.CurrentRoom) && !drill.Completed) { __result = false; return; }
        }

        /// <summary>
        /// On a client with a non-mimic chest within 1 unit, the drill's use is submitted to the
        /// host as profile 13 at the chest position, and the local effect is skipped. Without such
        /// a chest the original effect runs. DrillChestInteractPrefix looks for pending requests
        /// with profile 13 at that point.
        /// </summary>
        public static bool DrillDoEffectPrefix(PaydayDrillItem __instance, PlayerController user)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || !p.IsClient) return true;
            Chest chest = user.CurrentRoom.GetNearestInteractable(user.CenterPosition, 1f, user) as Chest;
            if (chest == null || chest.IsMimic) return true;
            p.SubmitActiveProfile(__instance, (byte)13, chest.transform.position);
            return false;
        }
    }
}
