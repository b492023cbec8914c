/*
 * Records the Bashellisk death sequence on the host, streams it to clients and replays it there,
 * and also holds the background-input guard and baby dragun bookkeeping. On the host, a postfix on
 * the death coroutine wraps its iterator so each step samples the head, body segments and effects
 * spawned from the boss's own VFX pools, while a thread-static scope marks which capture is
 * running. The tick then publishes samples until the capture stops being current. On the client,
 * packets are validated and fed to a per-id assembler, and the stream tick applies the latest
 * complete frame to a view. The guard's prefixes change device detection, aim and camera offset
 * only while it is enabled and the window is unfocused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private BabyDragunCapture babyDragunCapture;
        private BabyDragunView babyDragunView;
        private BabyDragunController existingNativeBabyDragun;
        /// <summary>
        /// Capture whose death iterator is running on this thread; its getter and setter are handed
        /// to the ScopedNativeIterator, and the pool prefix and effect postfix read it.
        /// </summary>
        [ThreadStatic]
        private static BashelliskDeathCapture bashelliskDeathScope;
        /// <summary>
        /// True only while a VFXPool.SpawnAtPosition call on one of the current capture's pools is
        /// running; the prefix saves the outer value and the finalizer restores it, so nested
        /// spawns do not leak the flag.
        /// </summary>
        [ThreadStatic]
        private static bool bashelliskDeathPoolScope;
        /// <summary>
        /// Counts every capture error, but only the first 8 are logged.
        /// </summary>
        private int bashelliskCaptureErrors;
        /// <summary>
        /// Packet, refusal and frame counters used to limit client logging to the first few cases.
        /// </summary>
        private int bashelliskDeathPackets;
        private int bashelliskDeathInvalid;
        private int bashelliskDeathFrames;
        /// <summary>
        /// Master switch for the background guard; InstallBackgroundInputGuard patches nothing when
        /// it is false.
        /// </summary>
        internal static readonly bool backgroundInputGuard;
        /// <summary>
        /// Last guard state that was logged, so BackgroundNote logs only on a change.
        /// </summary>
        private static bool backgroundGuardActive;
        private static bool backgroundGuardLogged;
        /// <summary>
        /// Cached reflection handle for PlayerController.unadjustedAimPoint, looked up on first
        /// use.
        /// </summary>
        private static FieldInfo backgroundAimField;
        /// <summary>
        /// Remembers per prefab whether it carries a BabyDragunController; a null entry means the
        /// prefab was checked and has none.
        /// </summary>
        private readonly SceneAssetCache<GameObject, BabyDragunController> babyDragunPrefabChecks = new SceneAssetCache<GameObject, BabyDragunController>();
        /// <summary>
        /// Identity token compared by reference; ClearBashelliskDeathCaptures replaces it, so any
        /// capture still held by a running iterator stops being current.
        /// </summary>
        private object bashelliskCaptureGeneration;
        /// <summary>
        /// Live captures keyed by enemy-state id, capped at 32 by BeginBashelliskCapture.
        /// </summary>
        private readonly Dictionary<int, BashelliskDeathCapture> bashelliskDeathCaptures = new Dictionary<int, BashelliskDeathCapture>();
        /// <summary>
        /// Reused scratch list; expired ids are collected here because the dictionary cannot be
        /// changed while it is enumerated.
        /// </summary>
        private readonly List<int> bashelliskExpiredCaptures = new List<int>();

        private void RetireBabyDragunView(string reason)
        {
            BabyDragunView view = this.babyDragunView;
            if (view == null) return;
            // The field is cleared before Destroy, so a second call returns early instead of
            // destroying the root twice.
            this.babyDragunView = null;
            if (view.root != null) UnityEngine.Object.Destroy(view.root);
            this.LogBoth(string.Concat("BABY613 client view retired instance=", view.instanceKey, " reason=", reason));
        }
        private void ClearBabyDragun()
        {
            this.babyDragunCapture = null;
            this.existingNativeBabyDragun = null;
            // Emptying the prefab cache makes the next IsBabyDragunPrefab call query GetComponent
            // again.
            this.babyDragunPrefabChecks.Clear();
            this.RetireBabyDragunHost("clear");
            this.RetireBabyDragunView("clear");
        }
        private bool IsBabyDragunPrefab(GameObject prefab)
        {
            float now = UnityEngine.Time.unscaledTime;
            BabyDragunController cached;
            // Both hits and misses are cached, so a prefab without the controller returns false
            // from the cache instead of calling GetComponent again.
            if (this.babyDragunPrefabChecks.TryGet(prefab, now, out cached))
                return cached != null;
            BabyDragunController isBradalar = prefab.GetComponent<BabyDragunController>();
            this.babyDragunPrefabChecks.Record(prefab, isBradalar, now);
            return isBradalar != null;
        }
        private static bool BackgroundInputGuardActive()
        {
            // Active only when the guard is enabled and the application has lost focus.
            return backgroundInputGuard && !UnityEngine.Application.isFocused;
        }
        private static void BackgroundNote()
        {
            bool active = BackgroundInputGuardActive();
            // The first call always logs; later calls log only when the active state flips, e.g.
            // losing focus logs "active" once and regaining it logs "inactive" once.
            if (backgroundGuardLogged && active == backgroundGuardActive) return;
            backgroundGuardActive = active;
            backgroundGuardLogged = true;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
                plugin.LogBoth(string.Concat("BACKGROUND-INPUT-GUARD ", active ? "active" : "inactive",
                    " focused=", UnityEngine.Application.isFocused ? 1 : 0));
        }
        /// <summary>
        /// Each patch has its own try block, so one missing or failing target does not stop the
        /// other two; a method that cannot be found is skipped without counting, and the log
        /// reports how many of the 3 were installed.
        /// </summary>
        private void InstallBackgroundInputGuard(Harmony harmony)
        {
            if (!backgroundInputGuard) return;
            int installed = 0;
            try
            {
                MethodInfo devices = AccessTools.Method(typeof(BraveInput), "IsKeyboardAndMouse",
                    new Type[] { typeof(bool) });
                if (devices != null)
                {
                    harmony.Patch(devices, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("BackgroundDevicePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    installed++;
                }
            }
            catch (Exception e) { LogBoth("Background device patch failed: " + e.Message); }
            try
            {
                MethodInfo offset = AccessTools.Method(typeof(CameraController), "GetCoreOffset",
                    new Type[] { typeof(Vector2), typeof(bool), typeof(bool) });
                if (offset != null)
                {
                    harmony.Patch(offset, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("BackgroundCameraPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    installed++;
                }
            }
            catch (Exception e) { LogBoth("Background camera patch failed: " + e.Message); }
            try
            {
                MethodInfo aim = AccessTools.Method(typeof(PlayerController), "DetermineAimPointInWorld",
                    Type.EmptyTypes);
                if (aim != null)
                {
                    harmony.Patch(aim, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("BackgroundAimPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    installed++;
                }
            }
            catch (Exception e) { LogBoth("Background aim patch failed: " + e.Message); }
            LogBoth(string.Concat("BACKGROUND-INPUT-GUARD installed=", installed, "/3 enabled=", backgroundInputGuard));
        }
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so while the guard is
        /// active IsKeyboardAndMouse reports false without running.
        /// </summary>
        private static bool BackgroundDevicePrefix(ref bool __result)
        {
            BackgroundNote();
            if (!BackgroundInputGuardActive()) return true;
            __result = false;
            return false;
        }
        /// <summary>
        /// While the guard is active, the original aim calculation is skipped and the aim point
        /// comes from the unadjustedAimPoint field as it stands.
        /// </summary>
        private static bool BackgroundAimPrefix(PlayerController __instance, ref Vector3 __result)
        {
            BackgroundNote();
            if (!BackgroundInputGuardActive()) return true;
            // If the field cannot be found the handle stays null, the lookup is retried on each
            // call, and the aim falls back to the player's center at z 0.
            if (backgroundAimField == null)
                backgroundAimField = AccessTools.Field(typeof(PlayerController), "unadjustedAimPoint");
            __result = backgroundAimField != null ? (Vector3)backgroundAimField.GetValue(__instance)
                : new Vector3(__instance.CenterPosition.x, __instance.CenterPosition.y, 0.0f);
            return false;
        }
        /// <summary>
        /// A void prefix never skips the original; it only clears the aim-offset argument before
        /// the camera uses it.
        /// </summary>
        private static void BackgroundCameraPrefix(ref bool allowAimOffset)
        {
            BackgroundNote();
            if (BackgroundInputGuardActive()) allowAimOffset = false;
        }
        /// <summary>
        /// Patch wiring for the death capture: the coroutine postfix starts a capture, the
        /// SpawnAtPosition prefix and finalizer mark spawns from the boss's pools, the SpawnVFX
        /// postfixes record what those spawns create, and every despawn or pool reuse ends any
        /// earlier record of an instance.
        /// </summary>
        private void InstallBashelliskDeathCapture(Harmony harmony)
        {
            Type owner = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(BashelliskDeathController), "OnDeathCR"),
                postfix: new HarmonyMethod(owner, "ObserveBashelliskDeathIterator"));
            // A finalizer runs even when the original throws, so the pool scope is always
            // restored.
            harmony.Patch(AccessTools.Method(typeof(VFXPool), "SpawnAtPosition", new Type[] {
                typeof(Vector3), typeof(float), typeof(Transform), typeof(Vector2?), typeof(Vector2?),
                typeof(float?), typeof(bool), typeof(VFXComplex.SpawnMethod), typeof(tk2dBaseSprite), typeof(bool) }),
                prefix: new HarmonyMethod(owner, "BashelliskPoolPrefix"),
                finalizer: new HarmonyMethod(owner, "BashelliskPoolFinalizer"));
            Type[][] spawnTypes = new Type[][] {
                new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) },
                new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) },
                new Type[] { typeof(GameObject), typeof(bool) } };
            for (int i = 0; i < spawnTypes.Length; i++) harmony.Patch(
                AccessTools.Method(typeof(SpawnManager), "SpawnVFX", spawnTypes[i]),
                postfix: new HarmonyMethod(owner, "BashelliskEffectSpawned"));
            Type[][] despawnTypes = new Type[][] { new Type[] { typeof(GameObject) },
                new Type[] { typeof(GameObject), typeof(PathologicalGames.PrefabPool) } };
            for (int i = 0; i < despawnTypes.Length; i++) harmony.Patch(
                AccessTools.Method(typeof(SpawnManager), "Despawn", despawnTypes[i]),
                prefix: new HarmonyMethod(owner, "BashelliskLeaseEnded"));
            harmony.Patch(AccessTools.Method(typeof(PathologicalGames.PrefabPool), "DespawnInstance",
                new Type[] { typeof(Transform), typeof(bool) }),
                prefix: new HarmonyMethod(owner, "BashelliskPooledEffectRetired"));
            // A freshly borrowed pooled instance may still be listed from an earlier spawn, so the
            // postfix ends that old lease.
            harmony.Patch(AccessTools.Method(typeof(PathologicalGames.PrefabPool), "SpawnInstance",
                new Type[] { typeof(Vector3), typeof(Quaternion) }),
                postfix: new HarmonyMethod(owner, "BashelliskPooledEffectBorrowed"));
        }
        /// <summary>
        /// A capture stays current only on a started hosting session, on the floor and generation
        /// where it began, before its expiry time, and while enemy dummies can be created; failure
        /// handlers set expiresAt to negative infinity to make this false at once.
        /// </summary>
        private bool BashelliskCaptureCurrent(BashelliskDeathCapture capture)
        {
            return capture != null && !this.IsClient && this.hosting && this.sessionStarted
                && capture.floor == this.hostFloorCounter
                && object.ReferenceEquals(capture.generation, this.bashelliskCaptureGeneration)
                && BraveTime.ScaledTimeSinceStartup < capture.expiresAt && this.CanCreateEnemyDummies();
        }
        private void BashelliskCaptureFailed(Exception error)
        {
            // The counter keeps rising after 8, which silences further logs; the log call is
            // wrapped so a logging failure cannot throw out of a Harmony patch.
            if (++this.bashelliskCaptureErrors > 8) return;
            try { this.LogBoth("Bashellisk death observation failed: " + error); }
            catch { }
        }
        /// <summary>
        /// Returns null when the session gate fails, the actor is not tracked in enemyStates, it is
        /// already captured, or 32 captures exist. It throws when the authored prefab is missing or
        /// is the live actor itself.
        /// </summary>
        private BashelliskDeathCapture BeginBashelliskCapture(BashelliskDeathController controller)
        {
            if (controller == null) return null;
            if (this.IsClient || !this.hosting || !this.sessionStarted || !this.CanCreateEnemyDummies())
            { this.LogBoth("Bashellisk death capture skipped reason=session-or-dummy-gate"); return null; }
            AIActor actor = controller.GetComponent<AIActor>();
            BashelliskHeadController head = controller.GetComponent<BashelliskHeadController>();
            if (actor == null || head == null || actor.ParentRoom == null) return null;
            foreach (KeyValuePair<int, EnemyState> pair in this.enemyStates)
            {
                if (pair.Value.actor != actor) continue;
                // A second death coroutine for the same enemy gets no capture, so only one capture
                // exists per enemy-state id.
                if (this.bashelliskDeathCaptures.ContainsKey(pair.Key) || this.bashelliskDeathCaptures.Count >= 32)
                    return null;
                AIActor authoredPrefab = ResolveEnemyResourcePrefab(actor.EnemyGuid);
                if (authoredPrefab == null || object.ReferenceEquals(authoredPrefab, actor))
                    throw new InvalidOperationException("Bashellisk authored capture prefab unavailable");
                BashelliskDeathCapture capture = new BashelliskDeathCapture(
                    new BashelliskDeathResources(authoredPrefab));
                // The capture is added to the dictionary only as the last step, so if anything
                // here throws it is disposed, including its resources, and never tracked.
                try
                {
                capture.id = pair.Key;
                capture.floor = this.hostFloorCounter;
                capture.generation = this.bashelliskCaptureGeneration;
                capture.expiresAt = BraveTime.ScaledTimeSinceStartup + 8.0f;
                capture.actor = actor;
                capture.head = head;
                // Only the head VFX pool and each body segment's break VFX pool are registered;
                // spawns from any other pool are not recorded.
                if (controller.HeadVfx != null) capture.pools.Add(controller.HeadVfx);
                foreach (BashelliskSegment segment in head.Body)
                {
                    if (segment == null) continue;
                    // Segment count is capped at 255, the same bound the client
                    // passes to the wire validator.
                    if (capture.segments.Count >= 255)
                        throw new InvalidOperationException("Bashellisk native body exceeds capture bound");
                    capture.segments.Add(segment);
                    BashelliskBodyController body = segment as BashelliskBodyController;
                    if (body != null && body.majorBreakable != null && body.majorBreakable.breakVfx != null)
                        capture.pools.Add(body.majorBreakable.breakVfx);
                }
                this.bashelliskDeathCaptures.Add(pair.Key, capture);
                this.LogBoth(string.Concat("Bashellisk death capture begin id=", pair.Key,
                    " segments=", capture.segments.Count, " pools=", capture.pools.Count));
                return capture;
                }
                catch { DisposeBashelliskCapture(capture); throw; }
            }
            return null;
        }
        /// <summary>
        /// Postfix that replaces the coroutine's iterator. If anything throws before __result is
        /// reassigned, the game's own iterator runs unchanged, but a capture already registered
        /// remains until the tick expires it.
        /// </summary>
        private static void ObserveBashelliskDeathIterator(BashelliskDeathController __instance,
            ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __result == null) return;
            IEnumerator source;
            try
            {
                BashelliskDeathCapture capture = plugin.BeginBashelliskCapture(__instance);
                if (capture == null) return;
                source = new LightingEnumerator(__result, delegate(bool completed)
                {
                    // The callback samples without publishing and records whether the iterator
                    // completed; stale captures are skipped, so a disposed capture is never
                    // sampled.
                    if (!plugin.BashelliskCaptureCurrent(capture)) return;
                    ++capture.steps; capture.completed = completed;
                    plugin.SampleBashelliskCapture(capture, false);
                }, plugin.BashelliskCaptureFailed, null, null, null);
                // The wrapper receives accessors for the thread-static scope so the capture can be
                // marked while its iterator runs.
                __result = new ScopedNativeIterator<BashelliskDeathCapture>(
                    source, capture, () => bashelliskDeathScope,
                    value => { bashelliskDeathScope = value; }, null);
            }
            catch (Exception error) { plugin.BashelliskCaptureFailed(error); }
        }
        private static void BashelliskPoolPrefix(VFXPool __instance, out bool __state)
        {
            // The outer value goes into __state for the finalizer; the flag is then cleared so a
            // nested spawn from a foreign pool is not attributed to the capture.
            __state = bashelliskDeathPoolScope;
            bashelliskDeathPoolScope = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            try
            {
                // Set only if this pool was registered by the running capture, e.g. a body
                // segment's break VFX.
                if (plugin.BashelliskCaptureCurrent(bashelliskDeathScope))
                    bashelliskDeathPoolScope = bashelliskDeathScope.pools.Contains(__instance);
            }
            catch (Exception error) { plugin.BashelliskCaptureFailed(error); }
        }
        private static Exception BashelliskPoolFinalizer(Exception __exception, bool __state)
        {
            bashelliskDeathPoolScope = __state;
            // Returning the incoming exception rethrows it unchanged after the scope is restored.
            return __exception;
        }
        private static void BashelliskEffectSpawned(GameObject prefab, GameObject __result)
        {
            // The returned instance may be a reused object still listed from an earlier spawn, so
            // its old lease is ended in every capture before it is recorded again.
            BashelliskLeaseEnded(__result);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !bashelliskDeathPoolScope || __result == null) return;
            try
            {
                BashelliskDeathCapture capture = bashelliskDeathScope;
                if (!plugin.BashelliskCaptureCurrent(capture)) return;
                // effectSpawns is never decremented, so the cap of 128 limits total spawns over
                // the capture's life, not the number of live effects.
                if (capture.effectSpawns >= 128)
                    throw new InvalidOperationException("Bashellisk death effect capture capacity exceeded");
                capture.sampler.RegisterEffect(prefab, __result);
                ++capture.effectSpawns;
                capture.effects.Add(new BashelliskCapturedEffect { prefab = prefab, instance = __result });
            }
            catch (Exception error)
            {
                // A failure expires the capture, so the next tick ends and disposes it.
                if (bashelliskDeathScope != null) bashelliskDeathScope.expiresAt = float.NegativeInfinity;
                plugin.BashelliskCaptureFailed(error);
            }
        }
        private static void BashelliskPooledEffectRetired(Transform xform)
        {
            BashelliskLeaseEnded(xform == null ? null : xform.gameObject);
        }
        private static void BashelliskPooledEffectBorrowed(Transform __result)
        {
            BashelliskLeaseEnded(__result == null ? null : __result.gameObject);
        }
        /// <summary>
        /// Host-only. For every capture, tells the sampler to retire the instance and drops effect
        /// entries that Unity reports as destroyed or that IsInEffect matches against the instance.
        /// A failure expires only the capture that threw.
        /// </summary>
        private static void BashelliskLeaseEnded(GameObject instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || instance == null || plugin.IsClient || !plugin.hosting
                || plugin.bashelliskDeathCaptures.Count == 0) return;
            foreach (BashelliskDeathCapture capture in plugin.bashelliskDeathCaptures.Values)
            {
                try
                {
                    capture.sampler.RetireEffect(instance);
                    for (int i = capture.effects.Count - 1; i >= 0; --i)
                        if (capture.effects[i].instance == null ||
                            BashelliskDeathSampler.IsInEffect(capture.effects[i].instance, instance))
                            capture.effects.RemoveAt(i);
                }
                catch (Exception error)
                {
                    capture.expiresAt = float.NegativeInfinity;
                    plugin.BashelliskCaptureFailed(error);
                }
            }
        }
        /// <summary>
        /// Empties every collection and drops scene references so a disposed capture holds no game
        /// objects; resources are released last.
        /// </summary>
        private static void DisposeBashelliskCapture(BashelliskDeathCapture capture)
        {
            capture.sampler.Dispose();
            capture.effects.Clear();
            capture.segments.Clear();
            capture.pools.Clear();
            capture.actor = null;
            capture.head = null;
            capture.frame = null;
            capture.resources.Dispose();
        }
        /// <summary>
        /// Captures that are no longer current are collected and removed after the loop. Current
        /// ones publish a fresh sample at most every 50 ms of unscaled time: with sendAt 1.00, a
        /// tick at 1.03 is skipped and a tick at 1.05 publishes and moves sendAt to 1.10.
        /// </summary>
        private void TickBashelliskDeathCaptures()
        {
            if (this.bashelliskDeathCaptures.Count == 0) return;
            List<int> expired = this.bashelliskExpiredCaptures; expired.Clear();
            foreach (KeyValuePair<int, BashelliskDeathCapture> pair in this.bashelliskDeathCaptures)
            {
                if (!this.BashelliskCaptureCurrent(pair.Value)) { expired.Add(pair.Key); continue; }
                if (Time.unscaledTime < pair.Value.sendAt) continue;
                pair.Value.sendAt = Time.unscaledTime + 0.050f;
                // An exception while sampling or publishing ends the capture in this same tick.
                try { this.PublishBashelliskCapture(pair.Value, this.SampleBashelliskCapture(pair.Value, true)); }
                catch (Exception error) { expired.Add(pair.Key); this.BashelliskCaptureFailed(error); }
            }
            foreach (int id in expired)
            {
                // The remaining time is negative for timed-out captures and negative infinity for
                // ones expired by a failure.
                this.LogBoth(string.Concat("Bashellisk death capture end id=", id,
                    " steps=", this.bashelliskDeathCaptures[id].steps,
                    " samples=", this.bashelliskDeathCaptures[id].published,
                    " remaining=", (this.bashelliskDeathCaptures[id].expiresAt - BraveTime.ScaledTimeSinceStartup).ToString("F2")));
                DisposeBashelliskCapture(this.bashelliskDeathCaptures[id]);
                this.bashelliskDeathCaptures.Remove(id);
            }
        }
        private byte[][] SampleBashelliskCapture(BashelliskDeathCapture capture, bool publish = false)
        {
            // Counts every sample, including the unpublished ones taken from iterator steps.
            ++capture.published;
            // The id is sent as a ushort, so it must lie in 0 to 65535.
            if (capture.id < 0 || capture.id > 65535)
                throw new InvalidOperationException("Bashellisk capture owner out of range");
            // The root order is head, then body segments, then live effects; destroyed segments
            // and effects are skipped.
            List<GameObject> roots = new List<GameObject>();
            if (capture.head != null) roots.Add(capture.head.gameObject);
            foreach (BashelliskSegment segment in capture.segments)
                if (segment != null) roots.Add(segment.gameObject);
            foreach (BashelliskCapturedEffect effect in capture.effects)
                if (effect.instance != null) roots.Add(effect.instance);
            byte[][] chunks;
            // The frame is kept for PublishBashelliskCapture, and the chunks are returned as the
            // packets to broadcast.
            capture.frame = capture.sampler.Sample((ushort)capture.id, roots, capture.completed, out chunks, publish);
            return chunks;
        }
        private void ClearBashelliskDeathCaptures()
        {
            this.ClearBashelliskDeathStreams();
            // The generation is replaced before disposal, so closures still holding these captures
            // see them as stale.
            this.bashelliskCaptureGeneration = new object();
            foreach (BashelliskDeathCapture capture in this.bashelliskDeathCaptures.Values)
                DisposeBashelliskCapture(capture);
            this.bashelliskDeathCaptures.Clear();
        }
        private void PublishBashelliskCapture(BashelliskDeathCapture capture, byte[][] packets)
        {
            // Everything is checked again because sampling can run while the session state
            // changes; a capture without a frame publishes nothing.
            if (this.IsClient || !this.hosting || !this.sessionStarted
                || !this.BashelliskCaptureCurrent(capture) || capture.frame == null) return;
            foreach (byte[] packet in packets) this.BroadcastWorldPacket(packet);
            // Logs only the first four sequences and the ending frame.
            if (capture.frame.Sequence <= 4 || capture.frame.Ended)
                this.LogBoth(string.Concat("Bashellisk death publish seq=", capture.frame.Sequence,
                    " parts=", capture.frame.Parts.Length, " chunks=", packets.Length,
                    " ended=", capture.frame.Ended));
        }
        /// <summary>
        /// Client-side receiver. Every packet is counted, but only the first four refusals are
        /// logged with the wire validator's last rejection reason.
        /// </summary>
        private void HandleBashelliskDeath(byte[] packet)
        {
            ++this.bashelliskDeathPackets;
            if (!this.IsClient || !this.sessionStarted
                || !BashelliskDeathWire.Valid(packet, WireRevision))
            {
                if (++this.bashelliskDeathInvalid <= 4)
                    this.LogBoth("Bashellisk death packet refused [" + BashelliskDeathWire.LastRejection + "]");
                return;
            }
            GameManager manager = GameManager.Instance;
            // Packets that arrive during a level load or without a dungeon are dropped without a
            // stream being created.
            if (manager == null || manager.IsLoadingLevel || manager.Dungeon == null) return;
            // The stream id is read from the two bytes at offset 12.
            ushort id = BitConverter.ToUInt16(packet, 12);
            BashelliskDeathStream stream;
            if (!this.bashelliskDeathStreams.TryGetValue(id, out stream))
            {
                // A new stream is refused once 32 exist; closed streams stay in the dictionary
                // until ClearBashelliskDeathStreams, so they still count toward the limit.
                if (this.bashelliskDeathStreams.Count >= 32) return;
                stream = new BashelliskDeathStream();
                stream.assembler = new BashelliskDeathWire.Assembler(id);
                stream.expiresAt = BraveTime.ScaledTimeSinceStartup + 8.0f;
                this.bashelliskDeathStreams.Add(id, stream);
            }
            if (stream.closed) return;
            // After 8 seconds of scaled time from its first packet a stream closes and drops its
            // partial frame.
            if (BraveTime.ScaledTimeSinceStartup >= stream.expiresAt) { stream.closed = true; stream.frame = null; stream.assembler = null; return; }
            BashelliskDeathWire.Frame complete = stream.assembler.Accept(packet, WireRevision);
            // The assembler returns null until a full frame is complete.
            if (complete == null) return;
            stream.frame = complete;
            ++this.bashelliskDeathFrames;
            if (this.bashelliskDeathFrames <= 4)
                this.LogBoth(string.Concat("Bashellisk death frame assembled id=", id, " seq=", complete.Sequence,
                    " parts=", complete.Parts.Length, " ended=", complete.Ended));
            // An ending frame closes the stream but stays in stream.frame, so the stream tick can
            // still apply it once.
            if (complete.Ended) { stream.closed = true; stream.assembler = null; }
        }
        /// <summary>
        /// Streams are closed and their views disposed when the session is no longer a client
        /// session, when they expire, or, once a terminal frame was received, when the player's
        /// dungeon or room differs from the stream's.
        /// </summary>
        private void TickBashelliskDeathStreams()
        {
            foreach (BashelliskDeathStream stream in this.bashelliskDeathStreams.Values)
            {
                GameManager manager = GameManager.Instance;
                bool leave = stream.terminalReceived && (manager == null || manager.IsLoadingLevel
                    || manager.Dungeon != stream.dungeon || manager.PrimaryPlayer == null ||
                    manager.PrimaryPlayer.CurrentRoom != stream.room);
                if (!this.IsClient || !this.sessionStarted || leave
                    || BraveTime.ScaledTimeSinceStartup >= stream.expiresAt)
                {
                    if (stream.view != null || stream.resources != null)
                        this.LogBoth(string.Concat("Bashellisk death view dropped leave=", leave,
                            " expired=", BraveTime.ScaledTimeSinceStartup >= stream.expiresAt,
                            " terminal=", stream.terminalReceived));
                    stream.closed = true; stream.frame = null; stream.assembler = null; DisposeBashelliskView(stream); continue;
                }
                // Streams without a view or an assembled frame have nothing to draw yet.
                if (stream.view == null || stream.frame == null) continue;
                bool applied;
                try
                {
                    applied = stream.view.Apply(stream.frame, true);
                    // After the ending frame is applied the view is disposed; the frame stays but
                    // the null view skips later ticks.
                    if (stream.frame.Ended) DisposeBashelliskView(stream);
                }
                catch (Exception error)
                {
                    // A drawing error closes the stream for good, so later packets with this id
                    // are ignored.
                    stream.closed = true; stream.frame = null; stream.assembler = null; DisposeBashelliskView(stream);
                    this.LogBoth("Bashellisk death draw failed: " + error);
                    continue;
                }
                // Logs only the first three successful applies per stream.
                if (applied && stream.applies < 3)
                {
                    stream.applies++;
                    this.LogBoth(string.Concat("Bashellisk death view apply parts=",
                        stream.frame.Parts.Length, " seq=", stream.frame.Sequence, " closed=", stream.closed));
                }
            }
        }
        private void ClearBashelliskDeathStreams()
        {
            foreach (BashelliskDeathStream stream in this.bashelliskDeathStreams.Values)
                DisposeBashelliskView(stream);
            this.bashelliskDeathStreams.Clear();
        }
        /// <summary>
        /// Fields are nulled after disposal, so calling this again on the same stream does nothing.
        /// </summary>
        private static void DisposeBashelliskView(BashelliskDeathStream stream)
        {
            if (stream.view != null) { stream.view.Dispose(); stream.view = null; }
            if (stream.resources != null) { stream.resources.Dispose(); stream.resources = null; }
        }
        /// <summary>
        /// Logs the refusal with the current stream count and returns false, so a caller can return
        /// its result directly.
        /// </summary>
        private bool BashelliskViewRefused(int id, string reason)
        {
            this.LogBoth(string.Concat("Bashellisk death view refused id=", id, " reason=", reason,
                " streams=", this.bashelliskDeathStreams.Count));
            return false;
        }
    }
}
