/*
 * Hooks two game systems for multiplayer: withdrawing stored half-hearts from the heart dispenser,
 * and the helicopter boss death sequence. For hearts, a prefix on Interact can block a withdrawal,
 * a postfix wraps the DelayedSpawnHalfHeart coroutine with a drop origin, and a transpiler
 * reroutes its LootEngine.SpawnItem call so the spawned pickup is registered under that origin.
 * For the helicopter, the host keeps one capture per enemy id, samples the body, shadow and
 * explosion effects whenever a wrapped death coroutine reports progress, and broadcasts frames of
 * at most 16 records. Clients turn those frames into per-enemy leases, apply them to the local
 * boss body in sequence order, and retire the body when a frame carries the end flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Marker that IsHeartStorageDrop expects as the first extra value of a pickup state.
        /// </summary>
        private const int HeartStorageDropSource = -1678001;
        /// <summary>
        /// When positive, the withdrawal prefix lets Interact run without checking pickup-drop
        /// capacity.
        /// </summary>
        private int heartLocalHalfHearts;
        /// <summary>
        /// Copied into each new drop origin by the delayed-spawn postfix; a value of 0 means the
        /// origin is neither queued as pending nor registered against its pickup.
        /// </summary>
        private uint heartLastNativeWithdrawTxn;
        /// <summary>
        /// Origin in effect for HeartStorageSpawnItem; while it is null, the rerouted call behaves
        /// exactly like LootEngine.SpawnItem.
        /// </summary>
        private HeartStorageDropOrigin heartStorageSpawning;

        /// <summary>
        /// Maps a spawned pickup's Unity instance ID to the origin of the withdrawal that produced
        /// it.
        /// </summary>
        private readonly Dictionary<int, HeartStorageDropOrigin> heartStorageDropSources = new Dictionary<int, HeartStorageDropOrigin>();
        /// <summary>
        /// Client-side origins whose coroutine has been wrapped but whose item has not spawned yet;
        /// HeartStorageSpawnItem removes them.
        /// </summary>
        private readonly HashSet<HeartStorageDropOrigin> pendingHeartStorageDropSpawns = new HashSet<HeartStorageDropOrigin>();
        /// <summary>
        /// Host-side captures keyed by enemy id; PrepareHelicopterDeath adds at most one per id,
        /// and the capture is removed once its big-explosion coroutine completes.
        /// </summary>
        private readonly Dictionary<int, HelicopterDeathCapture> helicopterCaptures = new Dictionary<int, HelicopterDeathCapture>();
        /// <summary>
        /// Client-side replay leases keyed by the wire id sent in each frame's Enemy field.
        /// </summary>
        private readonly Dictionary<int, HelicopterDeathLease> helicopterDeaths = new Dictionary<int, HelicopterDeathLease>();
        /// <summary>
        /// Leases whose end frame has arrived, appended after they leave helicopterDeaths.
        /// </summary>
        private readonly List<HelicopterDeathLease> helicopterEnded = new List<HelicopterDeathLease>();

        /// <summary>
        /// The transpiler patches the coroutine's MoveNext, where the SpawnItem call actually sits,
        /// while the postfix patches the method that creates the enumerator, so it can wrap the
        /// result before the first step runs.
        /// </summary>
        private void InstallHeartStorageDropHooks(Harmony harmony)
        {
            MethodInfo routine = AccessTools.Method(typeof(HeartDispenser), "DelayedSpawnHalfHeart");
            harmony.Patch(AccessTools.Method(typeof(HeartDispenser), "Interact"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("HeartStorageWithdrawCapacityPrefix")));
            harmony.Patch(AccessTools.EnumeratorMoveNext(routine),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("HeartStorageSpawnTranspiler")));
            harmony.Patch(routine,
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("HeartStorageDelayedSpawnPostfix")));
        }

        public static bool HeartStorageWithdrawCapacityPrefix(PlayerController __0)
        {
            // When this peer cannot admit one more transaction-owned drop, the withdrawal is skipped.
            EtgMultiplayerPlugin plugin = Instance;
            // A true return lets the native Interact run. The withdrawal is blocked only when
            // storage is on, half-hearts are stored, the player is below full health, no local
            // half-hearts are held, and CanAdmitLocalPickupDrop refuses.
            return plugin == null || !plugin.HeartStorageOn() || HeartDispenser.CurrentHalfHeartsStored <= 0 ||
                __0.healthHaver.GetCurrentHealthPercentage() >= 1f || plugin.heartLocalHalfHearts > 0 ||
                plugin.CanAdmitLocalPickupDrop();
        }

        public static IEnumerable<CodeInstruction> HeartStorageSpawnTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo spawn = AccessTools.Method(typeof(LootEngine), "SpawnItem");
            MethodInfo replacement = typeof(EtgMultiplayerPlugin).GetMethod("HeartStorageSpawnItem");
            foreach (CodeInstruction instruction in instructions)
            {
                // Every call to SpawnItem inside MoveNext is redirected; the replacement keeps the
                // same parameter list, so the stack layout is unchanged.
                if (instruction.Calls(spawn)) instruction.operand = replacement;
                yield return instruction;
            }
        }

        public static void HeartStorageDelayedSpawnPostfix(ref IEnumerator __result)
        {
            // Wrapping the iterator records the native half-heart transaction before SpawnItem runs.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.HeartStorageOn()) return;
            HeartStorageDropOrigin origin = new HeartStorageDropOrigin();
            origin.transaction = plugin.heartLastNativeWithdrawTxn;
            origin.epoch = plugin.sessionEpoch;
            // A client tags the origin with its own floor, and the host with its floor counter.
            origin.floor = plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter;
            // Only clients queue the origin as pending, and only when a native transaction number
            // is present.
            if (plugin.IsClient && origin.transaction != 0) plugin.pendingHeartStorageDropSpawns.Add(origin);
            __result = plugin.TrackHeartStorageSpawn(__result, origin);
        }

        public static DebrisObject HeartStorageSpawnItem(GameObject item, Vector3 position, Vector2 direction,
            float force, bool invalidUntilGrounded, bool doDefaultItemPoof, bool disableHeightBoost)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.heartStorageSpawning == null)
                return LootEngine.SpawnItem(item, position, direction, force, invalidUntilGrounded, doDefaultItemPoof, disableHeightBoost);
            // The previous flag value is saved and restored in finally, so a nested spawn or a
            // throwing SpawnItem cannot leave spawningSharedPickup stuck at true.
            bool previous = plugin.spawningSharedPickup;
            plugin.spawningSharedPickup = true;
            DebrisObject debris;
            try { debris = LootEngine.SpawnItem(item, position, direction, force, invalidUntilGrounded, doDefaultItemPoof, disableHeightBoost); }
            finally { plugin.spawningSharedPickup = previous; }
            PickupObject pickup = debris != null ? debris.GetComponent<PickupObject>() : null;
            // The origin leaves the pending set even if no pickup component came back.
            plugin.pendingHeartStorageDropSpawns.Remove(plugin.heartStorageSpawning);
            if (pickup != null && plugin.heartStorageSpawning.transaction != 0)
            {
                // Register under the actual pickup up front so its drop cause is known immediately.
                plugin.heartStorageDropSources[pickup.GetInstanceID()] = plugin.heartStorageSpawning;
                plugin.ObserveLocalDrop(pickup, debris);
            }
            return debris;
        }
        private static bool IsHeartStorageDrop(PickupState state)
        {
            // Matches a state only by exact values: kind 4, a 0.5 time cooldown compared with
            // exact float equality, no room cooldown, and exactly two boxed ints in extra, where
            // the first is HeartStorageDropSource and the second is nonzero. Any other shape, or a
            // null state, gives false.
            return state != null && (int)state.kind == 4 && state.timeCooldown == 0.5f &&
                state.roomCooldown == 0 && state.extra.Count == 2 && state.extra[0] is int &&
                (int)state.extra[0] == HeartStorageDropSource && state.extra[1] is int && (int)state.extra[1] != 0;
        }

        // Helicopter death scripts. The host captures the death sequence; clients replay it on the boss body.
        [ThreadStatic]
        private static HelicopterDeathCapture helicopterCaptureScope;
        /// <summary>
        /// Snapshot into each capture; a capture whose generation no longer matches is neither
        /// sampled nor allowed to collect effects.
        /// </summary>
        private int helicopterCaptureGeneration;
        /// <summary>
        /// Single counter shared by frames and records. Records are numbered before the frame that
        /// carries them, so a frame with body and shadow might get records 11 and 12 and frame 13.
        /// </summary>
        private uint helicopterSequence;
        private long helicopterShows;
        /// <summary>
        /// The counters from helicopterShows down to helicopterRetired are only incremented here;
        /// helicopterInvalid counts both host capture failures and client decode failures.
        /// </summary>
        private long helicopterFrames;
        private long helicopterSent;
        private long helicopterInvalid;
        private long helicopterReceived;
        private long helicopterReplayed;
        private long helicopterRetired;
        /// <summary>
        /// ReplayHelicopterDeathShow refuses to run until this flag is set.
        /// </summary>
        private bool helicopterReplayHooksInstalled;
        private static readonly MethodInfo HelicopterDeathRoutine;
        private static readonly MethodInfo HelicopterLittleRoutine;
        private static readonly MethodInfo HelicopterBigRoutine;
        private static readonly MethodInfo HelicopterSinkRoutine;

        private void InstallHelicopterDeathCapture(Harmony harmony)
        {
            MethodInfo entry = AccessTools.Method(typeof(HelicopterDeathController), "OnBossDeath", new Type[] { typeof(Vector2) });
            // Any unresolved target throws before patching starts, so a partial set of hooks is
            // never installed by this method.
            if (entry == null || HelicopterDeathRoutine == null || HelicopterLittleRoutine == null ||
                HelicopterBigRoutine == null || HelicopterSinkRoutine == null)
                throw new MissingMemberException("HelicopterDeathController death coroutines");
            harmony.Patch(entry, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HelicopterDeathEntryPrefix"));
            harmony.Patch(HelicopterDeathRoutine, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HelicopterDeathIteratorPostfix"));
            harmony.Patch(HelicopterLittleRoutine, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HelicopterLittleIteratorPostfix"));
            harmony.Patch(HelicopterBigRoutine, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HelicopterBigIteratorPostfix"));
            harmony.Patch(HelicopterSinkRoutine, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HelicopterSinkIteratorPostfix"));
            harmony.Patch(AccessTools.Method(typeof(SpawnManager), "SpawnVFX",
                new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HelicopterDeathEffectPostfix"));
            // Set only after every Patch call has returned without throwing.
            helicopterReplayHooksInstalled = true;
        }

        private static void HelicopterDeathEntryPrefix(HelicopterDeathController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            // Runs before the native OnBossDeath, and its errors are routed to
            // HelicopterCaptureFailed so the native death sequence still proceeds.
            try { plugin.PrepareHelicopterDeath(__instance); }
            catch (Exception error) { plugin.HelicopterCaptureFailed(error); }
        }
        private static void HelicopterDeathIteratorPostfix(HelicopterDeathController __instance, ref IEnumerator __result)
        {
            // Roles 0 to 3 identify the death, little-explosion, big-explosion and sink
            // coroutines; only role 2 can end a capture.
            HelicopterObserveIterator(__instance, 0, ref __result);
        }
        private static void HelicopterLittleIteratorPostfix(HelicopterDeathController __instance, ref IEnumerator __result)
        {
            HelicopterObserveIterator(__instance, 1, ref __result);
        }
        private static void HelicopterBigIteratorPostfix(HelicopterDeathController __instance, ref IEnumerator __result)
        {
            HelicopterObserveIterator(__instance, 2, ref __result);
        }
        private static void HelicopterSinkIteratorPostfix(HelicopterDeathController __instance, ref IEnumerator __result)
        {
            HelicopterObserveIterator(__instance, 3, ref __result);
        }

        /// <summary>
        /// Replaces the coroutine with two wrappers. The inner one calls SampleHelicopterDeath on
        /// progress and routes errors. The outer one receives getter and setter delegates for the
        /// thread-static helicopterCaptureScope, which HelicopterDeathEffectPostfix reads to link
        /// spawned VFX to this capture.
        /// </summary>
        private static void HelicopterObserveIterator(HelicopterDeathController controller, int role, ref IEnumerator result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || controller == null || result == null) return;
            try
            {
                HelicopterDeathCapture capture = plugin.BeginHelicopterCapture(controller);
                if (capture == null) return;
                IEnumerator observed = new LightingEnumerator(result, delegate(bool completed)
                {
                    // The capture is finished only when the big-explosion coroutine reports
                    // completion; the completion of the other three roles just triggers another
                    // sample.
                    plugin.SampleHelicopterDeath(capture, role == 2 && completed);
                }, delegate(Exception error)
                {
                    plugin.HelicopterCaptureFailed(error);
                });
                result = new ScopedNativeIterator<HelicopterDeathCapture>(observed, capture,
                    delegate { return helicopterCaptureScope; },
                    delegate(HelicopterDeathCapture value) { helicopterCaptureScope = value; });
            }
            catch (Exception error) { plugin.HelicopterCaptureFailed(error); }
        }

        private void PrepareHelicopterDeath(HelicopterDeathController controller)
        {
            // Skips setup when already inside a capture scope, on clients, and when not hosting an
            // active session.
            if (helicopterCaptureScope != null || IsClient || !hosting || !sessionStarted || controller == null) return;
            AIActor actor = controller.GetComponent<AIActor>();
            if (actor == null) return;
            int enemy = EnemyIdForActor(actor);
            if (enemy < 0) return;
            // A second death call for an enemy that already has a capture keeps the first capture,
            // with its original start time and generation.
            if (helicopterCaptures.ContainsKey(enemy)) return;
            helicopterCaptures[enemy] = new HelicopterDeathCapture { Enemy = enemy,
                Floor = hostFloorCounter, Actor = actor, Controller = controller,
                Generation = helicopterCaptureGeneration, Sequence = NextHelicopterSequence(), StartedAt = Time.unscaledTime };
            helicopterShows++;
        }

        /// <summary>
        /// Returns null when this peer is not the active host, when the actor has no enemy id, or
        /// when the stored capture belongs to a different actor object under the same id.
        /// </summary>
        private HelicopterDeathCapture BeginHelicopterCapture(HelicopterDeathController controller)
        {
            if (controller == null || IsClient || !hosting || !sessionStarted) return null;
            AIActor actor = controller.GetComponent<AIActor>();
            if (actor == null) return null;
            int enemy = EnemyIdForActor(actor);
            if (enemy < 0) return null;
            HelicopterDeathCapture capture;
            // Patch order between the original controller entry and these iterator postfixes is not contractual.
            if (!helicopterCaptures.TryGetValue(enemy, out capture))
                PrepareHelicopterDeath(controller);
            if (!helicopterCaptures.TryGetValue(enemy, out capture)) return null;
            return ReferenceEquals(capture.Actor, actor) ? capture : null;
        }

        /// <summary>
        /// Captures from an older generation or another floor are ignored here without being
        /// removed. A regular frame goes out only when records exist. The ending frame is sent with
        /// no records after the capture is marked ended and removed, so later samples cannot send
        /// more data for it.
        /// </summary>
        private void SampleHelicopterDeath(HelicopterDeathCapture capture, bool ended)
        {
            if (capture == null || capture.Ended || IsClient || !hosting || !sessionStarted ||
                capture.Generation != helicopterCaptureGeneration || capture.Floor != hostFloorCounter) return;
            HelicopterDeathWire.Record[] records = HelicopterDeathRecords(capture);
            if (records.Length > 0)
            {
                FrameHelicopterDeath(capture, records, false);
                helicopterFrames++;
            }
            if (!ended) return;
            capture.Ended = true;
            helicopterCaptures.Remove(capture.Enemy);
            FrameHelicopterDeath(capture, new HelicopterDeathWire.Record[0], true);
        }

        private HelicopterDeathWire.Record[] HelicopterDeathRecords(HelicopterDeathCapture capture)
        {
            var records = new List<HelicopterDeathWire.Record>();
            AIActor actor = capture.Actor;
            if (actor != null && actor.gameObject != null)
            {
                Vector3 p = actor.transform.position;
                string clip = HelicopterClip(actor);
                // Channel 1 marks a body still playing the "death" clip; any other clip, including
                // the "-" fallback, gives channel 2.
                records.Add(new HelicopterDeathWire.Record { kind = 0,
                    channel = clip == "death" ? (byte)1 : (byte)2,
                    sequence = NextHelicopterSequence(), x = p.x, y = p.y, z = p.z, angle = actor.transform.eulerAngles.z,
                    scaleX = actor.transform.lossyScale.x, scaleY = actor.transform.lossyScale.y,
                    height = actor.sprite == null ? 0f : actor.sprite.HeightOffGround,
                    visible = actor.sprite != null && actor.sprite.renderer.enabled && actor.gameObject.activeInHierarchy, age = Time.unscaledTime - capture.StartedAt,
                    clip = clip, frame = HelicopterFrame(actor) });
                if (actor.ShadowObject != null)
                {
                    // The shadow is sent by local position, relative to its parent, with unit
                    // scale.
                    Vector3 shadow = actor.ShadowObject.transform.localPosition;
                    records.Add(new HelicopterDeathWire.Record { kind = 1,
                        channel = 1, sequence = NextHelicopterSequence(),
                        x = shadow.x, y = shadow.y, z = shadow.z, scaleX = 1f, scaleY = 1f,
                        visible = actor.ShadowObject.activeInHierarchy });
                }
            }
            // FrameHelicopterDeath drops any frame above 16 records, so effects are withheld from
            // this frame instead. For example, body plus shadow (2) with 15 pending effects gives
            // 17, so only the 2 actor records are returned and the effect list is left untouched.
            if (records.Count + capture.Effects.Count > 16) return records.ToArray();
            for (int i = 0; i < capture.Effects.Count; i++)
            {
                HelicopterDeathEffect effect = capture.Effects[i];
                // Effects whose instance was destroyed (Unity null) are skipped, yet they still
                // counted toward the 16-record check above.
                if (effect == null || effect.Instance == null) continue;
                GameObject instance = effect.Instance;
                tk2dBaseSprite sprite = instance.GetComponent<tk2dBaseSprite>();
                tk2dSpriteAnimator animator = instance.GetComponent<tk2dSpriteAnimator>();
                Vector3 p = instance.transform.position;
                records.Add(new HelicopterDeathWire.Record { kind = 2,
                    channel = effect.Channel, source = effect.Source, sequence = NextHelicopterSequence(),
                    x = p.x, y = p.y, z = p.z, angle = instance.transform.eulerAngles.z,
                    scaleX = instance.transform.lossyScale.x, scaleY = instance.transform.lossyScale.y,
                    height = sprite == null ? 0f : sprite.HeightOffGround,
                    visible = sprite != null && sprite.renderer.enabled && instance.activeInHierarchy,
                    age = Time.unscaledTime - capture.StartedAt,
                    clip = animator == null || animator.CurrentClip == null ? "" : animator.CurrentClip.name,
                    frame = animator == null ? 0 : animator.CurrentFrame });
            }
            // Each collected effect is sent in at most one frame.
            capture.Effects.Clear();
            return records.ToArray();
        }

        /// <summary>
        /// Any exception while reading the animator falls back to frame 0.
        /// </summary>
        private static int HelicopterFrame(AIActor actor)
        {
            try
            {
                tk2dSpriteAnimator animator = actor.spriteAnimator;
                return animator == null ? 0 : animator.CurrentFrame;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Returns "-" when there is no animator or clip, or when reading them throws.
        /// </summary>
        private static string HelicopterClip(AIActor actor)
        {
            try
            {
                tk2dSpriteAnimator animator = actor.spriteAnimator;
                if (animator != null && animator.CurrentClip != null) return animator.CurrentClip.name;
            }
            catch (Exception) {}
            return "-";
        }

        private uint NextHelicopterSequence()
        {
            // Zero is never issued. When the counter is at uint.MaxValue, the first increment
            // wraps to 0 and the second gives 1.
            if (++helicopterSequence == 0) ++helicopterSequence;
            return helicopterSequence;
        }

        private void FrameHelicopterDeath(HelicopterDeathCapture capture, HelicopterDeathWire.Record[] records, bool ended)
        {
            // Over 16 records the frame is silently discarded; HelicopterDeathRecords keeps its
            // output within that limit.
            if (records == null || records.Length > 16) return;
            // With the actor gone, the frame falls back to the origin, unit scale, zero height and
            // not visible.
            Vector3 p = capture.Actor != null ? capture.Actor.transform.position : Vector3.zero;
            // Enemy is narrowed to ushort, so the client looks leases up by the low 16 bits of the
            // id.
            var frame = new HelicopterDeathWire.Frame { Enemy = (ushort)(capture.Enemy), Sequence = NextHelicopterSequence(),
                X = p.x, Y = p.y, Z = p.z, Angle = capture.Actor == null ? 0f : capture.Actor.transform.eulerAngles.z,
                ScaleX = capture.Actor == null ? 1f : capture.Actor.transform.lossyScale.x,
                ScaleY = capture.Actor == null ? 1f : capture.Actor.transform.lossyScale.y,
                Height = capture.Actor == null || capture.Actor.sprite == null ? 0f : capture.Actor.sprite.HeightOffGround,
                Visible = capture.Actor != null && capture.Actor.sprite != null && capture.Actor.sprite.renderer.enabled,
                Flags = ended ? (byte)1 : (byte)0,
                StartedMs = unchecked((uint)Environment.TickCount), Records = records };
            byte[] data = HelicopterDeathWire.Encode(frame, WireRevision);
            // The sent counter grows only when encoding produced data and the broadcast reported
            // success.
            if (data == null || !BroadcastWorldPacket(data)) return;
            helicopterSent++;
        }

        private void HelicopterCaptureFailed(Exception error)
        {
            // Every failure is counted, but only the first eight are logged (counter values 1
            // through 8), which caps log spam from a capture that fails every frame.
            if (++helicopterInvalid <= 8) LogBoth("Helicopter death capture failed: " + error);
        }

        /// <summary>
        /// Runs after every three-argument SpawnVFX call; it acts only inside a capture scope, and
        /// only for the controller's explosion (channel 1) or big-explosion (channel 2) prefab.
        /// Source is a per-capture counter, so each effect instance gets its own ordinal.
        /// </summary>
        private static void HelicopterDeathEffectPostfix(GameObject prefab, GameObject __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            HelicopterDeathCapture capture = helicopterCaptureScope;
            byte channel = 0;
            if (plugin == null || __result == null || !plugin.HelicopterCaptureCurrent(capture)) return;
            HelicopterDeathController controller = capture.Controller;
            if (ReferenceEquals(prefab, controller.explosionVfx)) channel = 1;
            else if (ReferenceEquals(prefab, controller.bigExplosionVfx)) channel = 2;
            else return;
            capture.Effects.Add(new HelicopterDeathEffect { Instance = __result, Channel = channel, Source = capture.NextEffect++ });
        }

        private bool HelicopterCaptureCurrent(HelicopterDeathCapture capture)
        {
            // The same liveness test SampleHelicopterDeath applies, plus a check that the captured
            // actor still exists.
            return capture != null && !capture.Ended && !IsClient && hosting && sessionStarted &&
                capture.Generation == helicopterCaptureGeneration && capture.Floor == hostFloorCounter &&
                capture.Actor != null && capture.Actor.gameObject != null;
        }

        /// <summary>
        /// Throws instead of returning on misuse: when not a client, when hooks are missing, or
        /// when either argument is null (the exception names actor in both cases).
        /// </summary>
        private void ReplayHelicopterDeathShow(AIActor actor, Component controller, int token)
        {
            if (!IsClient) throw new InvalidOperationException("Helicopter replay is a client replica path");
            if (!helicopterReplayHooksInstalled) throw new InvalidOperationException("Helicopter death capture hooks are not installed");
            if (actor == null || controller == null) throw new ArgumentNullException("actor");
            EnemyState state = null;
            // Linear scan to find the enemy state by actor reference; without a match, the lease
            // is stored under id 0.
            foreach (KeyValuePair<int, EnemyState> entry in enemyStates)
                if (entry.Value != null && ReferenceEquals(entry.Value.actor, actor)) { state = entry.Value; break; }
            int enemy = state != null ? state.wireId : 0;
            var lease = new HelicopterDeathLease { Actor = actor, Controller = controller, Token = token, LastFrameAt = Time.unscaledTime };
            // Overwrites any existing lease for this id, which resets LastSequence, so frames of
            // any positive sequence are accepted again.
            helicopterDeaths[enemy] = lease;
            helicopterReceived++;
            if (actor.aiAnimator != null)
            {
                actor.aiAnimator.enabled = true;
                if (actor.spriteAnimator != null) actor.spriteAnimator.enabled = true;
                // The lease is marked Started only when an AI animator was available to play the
                // death clip.
                actor.aiAnimator.PlayUntilCancelled("death");
                lease.Started = true;
            }
        }

        /// <summary>
        /// Lazily starts a replay for a known enemy; it does nothing if a lease already exists or
        /// if retiringVisuals declines to begin retiring this object.
        /// </summary>
        private void BeginHelicopterDeathReplay(EnemyState state)
        {
            if (state == null || state.actor == null) return;
            int enemy = state.wireId;
            if (helicopterDeaths.ContainsKey(enemy)) return;
            AIActor actor = state.actor;
            if (actor.gameObject == null) return;
            if (!retiringVisuals.Begin(actor.gameObject.GetInstanceID(), Time.unscaledTime)) return;
            // ManualDeathHandling is set before the replay so the host's frames, not local death
            // handling, drive the body until it is retired.
            if (actor.healthHaver != null) actor.healthHaver.ManualDeathHandling = true;
            // The controller is looked up by type name, and the token is the GameObject instance
            // ID that RetireBossBody later receives.
            var lease = new HelicopterDeathLease { Actor = actor, Controller = actor.GetComponent("HelicopterDeathController"),
                Token = actor.gameObject.GetInstanceID(), LastFrameAt = Time.unscaledTime };
            helicopterDeaths[enemy] = lease;
            helicopterReceived++;
            if (actor.aiAnimator != null)
            {
                actor.aiAnimator.enabled = true;
                if (actor.spriteAnimator != null) actor.spriteAnimator.enabled = true;
                actor.aiAnimator.PlayUntilCancelled("death");
                lease.Started = true;
            }
        }

        private void ApplyHelicopterDeath(byte[] data)
        {
            if (!IsClient) return;
            HelicopterDeathWire.Frame frame;
            if (!HelicopterDeathWire.TryRead(data, WireRevision, out frame)) { helicopterInvalid++; return; }
            HelicopterDeathLease lease;
            // A frame for an enemy with no lease starts one on demand, provided the enemy is
            // already known in enemyStates; otherwise the frame is dropped.
            if (!helicopterDeaths.TryGetValue(frame.Enemy, out lease))
            {
                EnemyState state;
                if (!enemyStates.TryGetValue(frame.Enemy, out state)) return;
                BeginHelicopterDeathReplay(state);
                if (!helicopterDeaths.TryGetValue(frame.Enemy, out lease)) return;
            }
            // Duplicate and out-of-order frames are dropped. Since the host never issues 0 and a
            // new lease starts at 0, the first frame always passes.
            if (frame.Sequence <= lease.LastSequence) return;
            lease.LastSequence = frame.Sequence;
            lease.LastFrameAt = Time.unscaledTime;
            // Records are applied in the order they were written: body, then shadow, then effects.
            for (int i = 0; i < frame.Records.Length; i++) ApplyHelicopterRecord(lease, frame.Records[i]);
            // The end flag removes the lease before retiring the body, so any later frame for the
            // same id would go through the lazy-start path again. The ending frame is still
            // counted as replayed.
            if ((frame.Flags & 1) != 0)
            {
                helicopterDeaths.Remove(frame.Enemy);
                lease.Ended = true;
                helicopterEnded.Add(lease);
                RetireBossBody(lease.Actor, lease.Token, RetiringVisualReason.ClipDone);
                helicopterRetired++;
            }
            helicopterReplayed++;
        }

        private void ApplyHelicopterRecord(HelicopterDeathLease lease, HelicopterDeathWire.Record record)
        {
            AIActor actor = lease.Actor;
            if (actor == null || actor.gameObject == null) return;
            if (record.kind == 0)
            {
                // The host sent lossyScale values, and they are written into localScale here.
                actor.transform.position = new Vector3(record.x, record.y, record.z);
                actor.transform.rotation = Quaternion.Euler(0f, 0f, record.angle);
                actor.transform.localScale = new Vector3(record.scaleX, record.scaleY, 1f);
                tk2dSpriteAnimator animator = actor.spriteAnimator;
                if (animator != null && !string.IsNullOrEmpty(record.clip))
                {
                    string current = animator.CurrentClip == null ? "" : animator.CurrentClip.name;
                    // The animation is restarted only when the clip name or frame differs, so
                    // matching frames do not reset playback every packet.
                    if (current != record.clip || animator.CurrentFrame != record.frame)
                        animator.PlayFromFrame(record.clip, record.frame);
                }
                if (actor.sprite != null)
                {
                    actor.sprite.HeightOffGround = record.height;
                    actor.sprite.renderer.enabled = record.visible;
                    // Z depth is recomputed after the height change so that the sort order follows
                    // the new height.
                    actor.sprite.UpdateZDepth();
                }
            }
            else if (record.kind == 1)
            {
                if (actor.ShadowObject != null)
                {
                    actor.ShadowObject.transform.localPosition = new Vector3(record.x, record.y, record.z);
                    actor.ShadowObject.SetActive(record.visible);
                }
            }
            else if (record.kind == 2)
            {
                // Effect records are passed on with the lease and actor. Record kinds other than
                // 0, 1 and 2 are ignored.
                ReplayHelicopterEffect(lease, record, actor);
            }
        }
    }
}
