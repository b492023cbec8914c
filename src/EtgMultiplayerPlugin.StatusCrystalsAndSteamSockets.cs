/*
 * Mirrors the ice and cheese crystals that status effects attach to enemies from the host to
 * clients, manages a native Steam networking sockets bridge, and clears statue trail views. On the
 * host, a transpiler routes crystal spawns through StatusCrystalSpawn, postfixes capture a first
 * record, and TickStatusCrystals resamples captured crystals every 0.05 seconds and broadcasts the
 * queue in batches. Clients check each record in HandleStatusCrystals, and ApplyStatusCrystal
 * keeps a sprite-only replica parented to the enemy while attached and placed in world space as
 * debris. InstallSteamSocketsBackend loads, probes and opens the bridge in stages;
 * UninstallSteamSocketsBackend unhooks the active transport before closing it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Incremented each time ClearStatueTrailGlow runs.
        /// </summary>
        private int statueTrailEpoch;

        private SteamP2PTransport steamTransport;
        /// <summary>
        /// Host side: crystals registered by StatusCrystalSpawn, keyed by the spawned VFX object so
        /// the effect-tick postfix can look them up from the effect's vfxObjects list.
        /// </summary>
        private readonly Dictionary<GameObject, StatusCrystalHost> statusCrystalHost = new Dictionary<GameObject, StatusCrystalHost>();
        /// <summary>
        /// Client side: replicas keyed by the host-assigned instance number carried in each record.
        /// </summary>
        private readonly Dictionary<uint, StatusCrystalClient> statusCrystalClient = new Dictionary<uint, StatusCrystalClient>();
        /// <summary>
        /// Host records waiting to be broadcast; filled by CaptureStatusCrystal and drained in
        /// batches of up to 15 by TickStatusCrystals.
        /// </summary>
        private readonly List<StatusCrystalsWire.Record> statusCrystalQueue = new List<StatusCrystalsWire.Record>();
        /// <summary>
        /// Scratch list of host crystals that came out Gone during a resample, removed from
        /// statusCrystalHost after that dictionary's loop ends.
        /// </summary>
        private readonly List<GameObject> statusCrystalGone = new List<GameObject>();
        /// <summary>
        /// Diagnostic strings set while installing the sockets bridge: the availability reason only
        /// on a load failure, failure and detail for whichever stage failed, and a summary of the
        /// capability probe.
        /// </summary>
        private string steamAvailabilityReason;
        private string steamSocketsFailure;
        private string steamSocketsDetail;
        private string steamSocketsProbeSummary;

        /// <summary>
        /// Removes one trail view; an unknown id is ignored. Line renderers are emptied and
        /// disabled first because Object.Destroy only takes effect at the end of the frame, so the
        /// lines would otherwise keep drawing for the rest of that frame.
        /// </summary>
        private void DestroyStatueTrailView(int id)
        {
            StatueTrailView view;
            if (!statueTrailViews.TryGetValue(id, out view)) return;
            if (view.staging != null)
            {
                foreach (LineRenderer line in view.staging.GetComponentsInChildren<LineRenderer>(true))
                    if (line != null) { line.positionCount = 0; line.enabled = false; }
                UnityEngine.Object.Destroy(view.staging);
            }
            statueTrailViews.Remove(id);
        }

        private void ClearStatueTrailGlow()
        {
            // Keys are copied to statueTrailIds first because DestroyStatueTrailView removes
            // entries from statueTrailViews, and changing a Dictionary while enumerating it
            // throws.
            statueTrailIds.Clear(); statueTrailIds.AddRange(statueTrailViews.Keys);
            foreach (int id in statueTrailIds) DestroyStatueTrailView(id);

            statueTrailOwners.Clear();
            statueTrailReplay.Clear();
            statueTrailAt = 0f; statueTrailPending.Clear(); statueTrailEpoch++;
        }
        /// <summary>
        /// Lazily built table shared by host and client: one row per crystal kind, and a crystal's
        /// resource byte on the wire is its index within that row.
        /// </summary>
        private static GameObject[][] statusCrystalResources;

        /// <summary>
        /// Builds the table once, on first use, from the crystal prefab lists of the projectile
        /// effects of two guns fetched by pickup id: freeze crystals in row 0, cheese crystals in
        /// row 1. Callers pick a row with the kind's numeric value minus one, so this row order has
        /// to stay in step with StatusCrystalKind. The pickup database has to be available at the
        /// first call, and the result is never rebuilt.
        /// </summary>
        private static GameObject[][] StatusCrystalResources()
        {
            if (statusCrystalResources == null)
            {
                Gun frostmaker = (Gun)PickupObjectDatabase.GetById(223);
                Gun aceOfSpades = (Gun)PickupObjectDatabase.GetById(626);
                statusCrystalResources = new GameObject[][] {
                    frostmaker.DefaultModule.projectiles[0].freezeEffect.FreezeCrystals.ToArray(),
                    aceOfSpades.DefaultModule.projectiles[0].cheeseEffect.CheeseCrystals.ToArray()
                };
            }
            return statusCrystalResources;
        }

        /// <summary>
        /// Host counter for record instance numbers; it is pre-incremented, so the first crystal
        /// after a reset gets 1.
        /// </summary>
        private uint statusCrystalNextInstance;
        /// <summary>
        /// Host counter stamped on every captured record; clients compare it to decide whether a
        /// record replaces the one they hold.
        /// </summary>
        private uint statusCrystalSequence;
        /// <summary>
        /// Countdown to the next 0.05 second resample of captured host crystals.
        /// </summary>
        private float statusCrystalSampleTimer;
        /// <summary>
        /// Patches EffectTick and DestroyCrystals on both the freeze and cheese effect types:
        /// EffectTick gets the spawn transpiler and the capture postfix, and DestroyCrystals gets
        /// the detach postfix.
        /// </summary>
        private void InstallStatusCrystalHooks(Harmony harmony)
        {
            Type[] effects = new Type[] { typeof(GameActorFreezeEffect), typeof(GameActorCheeseEffect) };
            foreach (Type effect in effects)
            {
                harmony.Patch(AccessTools.Method(effect, "EffectTick"), null,
                    new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StatusCrystalEffectTickPostfix"),
                    new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StatusCrystalSpawnTranspiler"));
                harmony.Patch(AccessTools.Method(effect, "DestroyCrystals"), null,
                    new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StatusCrystalDetachPostfix"));
            }
        }

        /// <summary>
        /// Rewrites every call to the four-argument SpawnVFX overload inside the patched EffectTick
        /// into a call to StatusCrystalSpawn, which takes the same four values plus the effect's
        /// actor, its effect data and the crystal kind. The kind is fixed per patched type: the
        /// freeze effect type gives Freeze and any other gives Cheese.
        /// </summary>
        private static IEnumerable<CodeInstruction> StatusCrystalSpawnTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            MethodInfo spawn = AccessTools.Method(typeof(SpawnManager), "SpawnVFX",
                new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) });
            MethodInfo capture = AccessTools.Method(typeof(EtgMultiplayerPlugin), "StatusCrystalSpawn");
            StatusCrystalKind kind = __originalMethod.DeclaringType == typeof(GameActorFreezeEffect)
                ? StatusCrystalKind.Freeze : StatusCrystalKind.Cheese;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(spawn))
                {
                    // SpawnVFX(prefab, position, rotation, ignores) => (..., bool, actor, effect, kind).
                    CodeInstruction actor = new CodeInstruction(OpCodes.Ldarg_1);
                    // Labels on the call move to the first injected load, so any branch that
                    // targeted the call still runs the three extra pushes and reaches the call
                    // with the stack StatusCrystalSpawn expects.
                    actor.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    // Arguments 1 and 2 of the instance method EffectTick are the actor and the
                    // effect data, the same pair the postfix receives.
                    yield return actor;
                    yield return new CodeInstruction(OpCodes.Ldarg_2);
                    yield return new CodeInstruction(OpCodes.Ldc_I4, (int)kind);
                    // Only the operand changes, so the original call instruction keeps its opcode
                    // and its place in the stream.
                    instruction.operand = capture;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Replacement for the effect's VFX spawn: it always spawns and returns the instance as
        /// before, and only registers it for replication when this game hosts a started session and
        /// the actor is a living, normal, non-boss enemy with a known enemy id. A prefab not found
        /// in its kind's resource row is logged and left unreplicated.
        /// </summary>
        private static GameObject StatusCrystalSpawn(GameObject prefab, Vector3 position,
            Quaternion rotation, bool ignoresPools, GameActor actor,
            RuntimeGameActorEffectData effectData, StatusCrystalKind kind)
        {
            GameObject instance = SpawnManager.SpawnVFX(prefab, position, rotation, ignoresPools);
            EtgMultiplayerPlugin plugin = Instance;
            AIActor enemy = actor as AIActor;
            if (plugin == null || !plugin.sessionStarted || !plugin.hosting || enemy == null ||
                !enemy.IsNormalEnemy || enemy.healthHaver.IsBoss || !enemy.healthHaver.IsAlive)
                return instance;
            int enemyId = plugin.EnemyIdForActor(enemy);
            if (enemyId < 0) return instance;
            // Example: a freeze prefab at index 3 of row 0 goes on the wire as resource 3, which a
            // client resolves back through the same table.
            int resource = Array.IndexOf(StatusCrystalResources()[(byte)kind - 1], prefab);
            if (resource < 0)
            {
                plugin.LogBoth("status crystal resource unresolved kind=" + kind + " prefab=" + prefab.name);
                return instance;
            }
            StatusCrystalHost crystal = new StatusCrystalHost();
            crystal.instance = instance; crystal.actor = enemy; crystal.effectData = effectData;
            crystal.record.enemyId = (ushort)enemyId; crystal.record.kind = kind;
            crystal.record.resource = (byte)resource;
            // The first crystal after a reset gets instance 1; the identity rotation (w = 1)
            // stands until the first capture fills in the real transform.
            crystal.record.instance = ++plugin.statusCrystalNextInstance;
            crystal.record.rotationW = 1f;
            // Nothing is queued yet; the first record is produced when a postfix captures the
            // crystal.
            plugin.statusCrystalHost.Add(instance, crystal);
            return instance;
        }

        /// <summary>
        /// Runs after every EffectTick on the host and captures each registered, not yet captured
        /// crystal of this effect once the actor is actually frozen or cheesed, as the crystal's
        /// kind requires. Later updates come from the timed resample, so this only yields the first
        /// record.
        /// </summary>
        private static void StatusCrystalEffectTickPostfix(GameActor actor, RuntimeGameActorEffectData effectData)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || effectData.vfxObjects == null) return;
            foreach (Tuple<GameObject, float> vfx in effectData.vfxObjects)
            {
                StatusCrystalHost crystal;
                if (!plugin.statusCrystalHost.TryGetValue(vfx.First, out crystal) || crystal.captured) continue;
                bool active = crystal.record.kind == StatusCrystalKind.Freeze
                    ? actor.IsFrozen : actor.IsCheezen;
                if (active) plugin.CaptureStatusCrystal(crystal);
            }
        }

        /// <summary>
        /// After DestroyCrystals, captures every host crystal tied to this exact effect data
        /// instance, whether captured before or not, so the detach is queued at once instead of
        /// waiting for the next resample. Matching is by reference.
        /// </summary>
        private static void StatusCrystalDetachPostfix(RuntimeGameActorEffectData effectData)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting) return;
            foreach (StatusCrystalHost crystal in plugin.statusCrystalHost.Values)
                if (object.ReferenceEquals(crystal.effectData, effectData))
                    plugin.CaptureStatusCrystal(crystal);
        }

        /// <summary>
        /// Stamps the record with a new sequence and the current frame, fills in its state, writes
        /// it back and queues it. The phase is Gone when the instance was destroyed, or when it is
        /// still attached but its enemy is no longer in enemyStates; otherwise it is Debris once
        /// the DebrisObject has been triggered and Attached before that.
        /// </summary>
        private void CaptureStatusCrystal(StatusCrystalHost crystal)
        {
            StatusCrystalsWire.Record record = crystal.record;
            record.sequence = ++statusCrystalSequence;
            record.hostFrame = (uint)Time.frameCount;
            DebrisObject debris = crystal.instance != null ? crystal.instance.GetComponent<DebrisObject>() : null;
            bool detached = debris != null && debris.HasBeenTriggered;
            if (crystal.instance == null || (!detached && !enemyStates.ContainsKey(record.enemyId)))
            {
                record.phase = StatusCrystalPhase.Gone;
                record.flags = 0;
            }
            else
            {
                Transform transform = crystal.instance.transform;
                tk2dSprite sprite = crystal.instance.GetComponent<tk2dSprite>();
                record.phase = detached ? StatusCrystalPhase.Debris : StatusCrystalPhase.Attached;
                // Attached crystals are sent relative to their parent enemy and debris in world
                // space, matching how ApplyStatusCrystal places them on clients; lossyScale
                // carries the world scale of detached debris.
                Vector3 position = detached ? transform.position : transform.localPosition;
                Quaternion rotation = detached ? transform.rotation : transform.localRotation;
                Vector3 scale = detached ? transform.lossyScale : transform.localScale;
                record.positionX = position.x; record.positionY = position.y; record.positionZ = position.z;
                record.rotationX = rotation.x; record.rotationY = rotation.y;
                record.rotationZ = rotation.z; record.rotationW = rotation.w;
                record.scaleX = scale.x; record.scaleY = scale.y; record.scaleZ = scale.z;
                record.height = sprite.HeightOffGround;
                record.spriteId = (ushort)sprite.spriteId;
                record.flags = 0;
                // Flag bits: 1 renderer enabled, 2 flip X, 4 flip Y, 8 attached to the enemy's own
                // sprite, 16 perpendicular, 32 object active. Example: a visible, active crystal
                // attached to the enemy sprite gives 1 + 8 + 32 = 41.
                if (sprite.renderer.enabled) record.flags |= 1;
                if (sprite.FlipX) record.flags |= 2;
                if (sprite.FlipY) record.flags |= 4;
                if (crystal.actor != null && sprite.attachParent == crystal.actor.sprite) record.flags |= 8;
                if (sprite.IsPerpendicular) record.flags |= 16;
                if (crystal.instance.activeSelf) record.flags |= 32;
                Color32 color = sprite.color;
                record.red = color.r; record.green = color.g; record.blue = color.b; record.alpha = color.a;
                record.sortingLayerId = sprite.renderer.sortingLayerID;
                record.sortingOrder = (short)sprite.SortingOrder;
            }
            // Marking it captured hands it to the timed resample in TickStatusCrystals.
            crystal.captured = true;
            crystal.record = record;
            statusCrystalQueue.Add(record);
        }

        /// <summary>
        /// Per-frame driver. The host resamples all captured crystals every 0.05 seconds, forgets
        /// those that came out Gone, and then sends the queue in packets of at most 15 records. A
        /// client instead retries any replica whose object is missing while its last record is not
        /// Gone.
        /// </summary>
        private void TickStatusCrystals(float deltaTime)
        {
            if (!sessionStarted) return;
            if (hosting)
            {
                statusCrystalSampleTimer -= deltaTime;
                if (statusCrystalSampleTimer <= 0f)
                {
                    // The timer is reset to a fixed value, so a long frame does not cause catch-up
                    // samples; at most one resample runs per tick.
                    statusCrystalSampleTimer = 0.05f;
                    foreach (StatusCrystalHost crystal in statusCrystalHost.Values)
                        if (crystal.captured)
                        {
                            CaptureStatusCrystal(crystal);
                            if (crystal.record.phase == StatusCrystalPhase.Gone) statusCrystalGone.Add(crystal.instance);
                        }
                    // Removal waits until the loop ends, because removing from statusCrystalHost
                    // while enumerating its values throws.
                    foreach (GameObject gone in statusCrystalGone) statusCrystalHost.Remove(gone);
                    statusCrystalGone.Clear();
                }
                while (statusCrystalQueue.Count > 0)
                {
                    // Example: 40 queued records go out as 15, 15 and 10. If a broadcast fails the
                    // method returns and the unsent records stay queued for the next tick.
                    int count = Math.Min(15, statusCrystalQueue.Count);
                    if (!BroadcastWorldPacket(StatusCrystalsWire.Build(statusCrystalQueue, 0, count, WireRevision))) return;
                    statusCrystalQueue.RemoveRange(0, count);
                }
            }
            else foreach (StatusCrystalClient crystal in statusCrystalClient.Values)
            {
                // A missing instance covers a replica whose object was destroyed, or one whose
                // Attached record was skipped because its enemy was not yet known;
                // ApplyStatusCrystal creates it once it can.
                if (crystal.instance == null && crystal.record.phase != StatusCrystalPhase.Gone)
                    ApplyStatusCrystal(crystal);
            }
        }

        /// <summary>
        /// Client decoder: byte 5 of the packet holds the record count, and packets shorter than 6
        /// bytes are ignored. Each record is checked against the resource table and the resource's
        /// sprite collection, creates a replica entry the first time its instance number is seen,
        /// and is dropped when SourceTickCodec.IsNewer does not rate its sequence newer than the
        /// stored one.
        /// </summary>
        private void HandleStatusCrystals(byte[] data)
        {
            if (data == null || data.Length < 6) return;
            GameObject[][] resources = StatusCrystalResources();
            for (int i = 0; i < data[5]; i++)
            {
                StatusCrystalsWire.Record record = StatusCrystalsWire.Read(data, i);
                // Kinds map to rows by subtracting one, so a kind of 0 gives -1 and is rejected
                // here along with any kind past the last row.
                int kindIndex = (byte)record.kind - 1;
                if (kindIndex < 0 || kindIndex >= resources.Length ||
                    record.resource >= resources[kindIndex].Length)
                {
                    LogBoth("status crystal resource unresolved kind=" + record.kind +
                        " resource=" + record.resource);
                    continue;
                }
                tk2dSprite resourceSprite = resources[kindIndex][record.resource]
                    .GetComponent<tk2dSprite>();
                // Checking the sprite id against the resource's collection keeps SetSprite in
                // ApplyStatusCrystal from receiving an id the collection does not define.
                if (record.spriteId >= resourceSprite.Collection.spriteDefinitions.Length)
                {
                    LogBoth("status crystal sprite unresolved kind=" + record.kind +
                        " resource=" + record.resource + " sprite=" + record.spriteId);
                    continue;
                }
                StatusCrystalClient crystal;
                if (!statusCrystalClient.TryGetValue(record.instance, out crystal))
                {
                    crystal = new StatusCrystalClient(); statusCrystalClient.Add(record.instance, crystal);
                }
                else if (!SourceTickCodec.IsNewer(record.sequence, crystal.record.sequence)) continue;
                crystal.record = record; ApplyStatusCrystal(crystal);
            }
        }

        /// <summary>
        /// Sets the replica enemy's IsFrozen to whether any client Freeze crystal for that enemy is
        /// still Attached, so the frozen state ends only when the last such crystal detaches or
        /// goes away.
        /// </summary>
        private void SyncReplicaFrozenFlag(int enemyId, AIActor actor)
        {
            if (actor == null) return;
            bool hasAttachedCrystal = false;
            foreach (StatusCrystalClient crystal in statusCrystalClient.Values)
                if (crystal.record.enemyId == enemyId &&
                    crystal.record.kind == StatusCrystalKind.Freeze &&
                    crystal.record.phase == StatusCrystalPhase.Attached) { hasAttachedCrystal = true; break; }
            actor.IsFrozen = hasAttachedCrystal;
        }

        /// <summary>
        /// Brings one client replica in line with its latest record. Gone destroys the replica and
        /// recomputes the frozen flag; an Attached record whose enemy is unknown or tombstoned is
        /// skipped without creating anything. Otherwise the replica is created from the resource
        /// prefab if needed, parented to the enemy while Attached or to the spawn manager's VFX
        /// root as debris, and given the record's transform, sprite, colour, sorting and
        /// visibility.
        /// </summary>
        private void ApplyStatusCrystal(StatusCrystalClient crystal)
        {
            StatusCrystalsWire.Record record = crystal.record;
            EnemyState enemy;
            AIActor actor = enemyStates.TryGetValue(record.enemyId, out enemy) ? enemy.actor : null;
            if (record.phase == StatusCrystalPhase.Gone)
            {
                // Detach before returning the host sprite dependency to its owner.
                if (crystal.sprite != null && crystal.sprite.attachParent != null)
                    crystal.sprite.attachParent.DetachRenderer(crystal.sprite);
                UnityEngine.Object.Destroy(crystal.instance);
                crystal.instance = null;
                // The stored record is Gone now, so this crystal no longer counts toward the
                // enemy's frozen flag.
                if (record.kind == StatusCrystalKind.Freeze) SyncReplicaFrozenFlag(record.enemyId, actor);
                return;
            }
            if (record.phase == StatusCrystalPhase.Attached &&
                (actor == null || IsEnemyTombstoned(record.enemyId))) return;
            if (record.kind == StatusCrystalKind.Freeze && actor != null)
            {
                // An Attached freeze crystal sets the flag directly; a Debris one recomputes it
                // from the crystals still attached.
                if (record.phase == StatusCrystalPhase.Attached) actor.IsFrozen = true;
                else SyncReplicaFrozenFlag(record.enemyId, actor);
            }
            if (crystal.instance == null)
            {
                crystal.instance = UnityEngine.Object.Instantiate(
                    StatusCrystalResources()[(byte)record.kind - 1][record.resource]);
                crystal.instance.name = "EtgmStatusCrystal_" + record.instance;
                crystal.detached = false;
                // Every behaviour except sprites is disabled and destroyed so the copy shows only
                // what records dictate; disabling matters because Object.Destroy is deferred to
                // the end of the frame.
                foreach (MonoBehaviour behaviour in crystal.instance.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour is tk2dBaseSprite) continue;
                    behaviour.enabled = false;
                    UnityEngine.Object.Destroy(behaviour);
                }
                crystal.sprite = crystal.instance.GetComponent<tk2dSprite>();
            }
            Transform target = crystal.instance.transform;
            // actor is non-null for an Attached record here, because such records return early
            // above when it is missing.
            target.parent = record.phase == StatusCrystalPhase.Attached
                ? actor.transform : SpawnManager.Instance.VFX;
            Vector3 position = new Vector3(record.positionX, record.positionY, record.positionZ);
            Quaternion rotation = new Quaternion(record.rotationX, record.rotationY,
                record.rotationZ, record.rotationW);
            if (record.phase == StatusCrystalPhase.Attached)
            {
                target.localPosition = position;
                target.localRotation = rotation;
            }
            else
            {
                target.position = position;
                target.rotation = rotation;
                // Preserve the same render layer as the vanilla detached crystal.
                if (!crystal.detached)
                {
                    crystal.detached = true;
                    // The layer is set only on the first switch to debris.
                    crystal.instance.SetLayerRecursively(LayerMask.NameToLayer("FG_Critical"));
                }
            }
            target.localScale = new Vector3(record.scaleX, record.scaleY, record.scaleZ);
            // Flag 8 attaches the replica's sprite to the enemy's sprite; without the flag or the
            // enemy, any existing attachment is removed. The attachment is only touched when the
            // parent sprite changes.
            tk2dBaseSprite actorSprite = (record.flags & 8) != 0 && actor != null ? actor.sprite : null;
            if (crystal.sprite.attachParent != actorSprite)
            {
                if (crystal.sprite.attachParent != null)
                    crystal.sprite.attachParent.DetachRenderer(crystal.sprite);
                if (actorSprite != null) actorSprite.AttachRenderer(crystal.sprite);
            }
            crystal.sprite.SetSprite(record.spriteId);
            crystal.sprite.HeightOffGround = record.height;
            crystal.sprite.IsPerpendicular = (record.flags & 16) != 0;
            crystal.sprite.FlipX = (record.flags & 2) != 0; crystal.sprite.FlipY = (record.flags & 4) != 0;
            crystal.sprite.color = new Color32(record.red, record.green, record.blue, record.alpha);
            crystal.sprite.renderer.sortingLayerID = record.sortingLayerId;
            crystal.sprite.SortingOrder = record.sortingOrder;
            // Activation comes before the renderer toggle, and UpdateZDepth runs last, after the
            // height and perpendicular state have been set.
            crystal.instance.SetActive((record.flags & 32) != 0);
            crystal.sprite.renderer.enabled = (record.flags & 1) != 0;
            crystal.sprite.UpdateZDepth();
        }

        /// <summary>
        /// Destroys all client replicas after detaching their sprites, then empties host and client
        /// state and resets both counters, so instance numbers and sequences start again at 1.
        /// </summary>
        private void ClearStatusCrystals()
        {
            foreach (StatusCrystalClient crystal in statusCrystalClient.Values)
            {
                if (crystal.sprite != null && crystal.sprite.attachParent != null)
                    crystal.sprite.attachParent.DetachRenderer(crystal.sprite);
                UnityEngine.Object.Destroy(crystal.instance);
            }
            statusCrystalClient.Clear(); statusCrystalHost.Clear();
            statusCrystalQueue.Clear(); statusCrystalGone.Clear();
            statusCrystalNextInstance = 0; statusCrystalSequence = 0;
            statusCrystalSampleTimer = 0;
        }

        /// <summary>
        /// True only while the bridge is loaded, a context token is held and no context close has
        /// thrown.
        /// </summary>
        internal bool SteamSocketsBackendReady
        {
            get { return !steamSocketsFaulted && steamSocketsNative != null && steamSocketsNative.IsLoaded && steamSocketsContextToken != 0; }
        }

        private SteamSocketsRoomPolicy steamSocketsRoomPolicy;
        private SteamSocketsNative steamSocketsNative;
        /// <summary>
        /// Context handle from OpenContext; 0 means no open context.
        /// </summary>
        private ulong steamSocketsContextToken;
        /// <summary>
        /// Incremented before each listen request and passed with it as its operation number.
        /// </summary>
        private long steamSocketsOperation;
        /// <summary>
        /// Set when closing the context throws; the bridge is then kept and
        /// SteamSocketsBackendReady stays false.
        /// </summary>
        private bool steamSocketsFaulted;
        /// <summary>
        /// Cached local SteamID and its text; 0 and null until a lookup returns a non-zero id.
        /// </summary>
        private static ulong cachedOwnSteamId;
        private static string cachedOwnSteamIdText;
        private static bool SteamRuntimeReady() { string probeReason; return SteamRuntimeReady(out probeReason); }

        /// <summary>
        /// Reports whether Steam is running and the game's SteamManager has finished its own
        /// initialisation, reading its private s_instance and m_bInitialized fields by reflection.
        /// The reason names the first check that failed, or the exception type; it is empty on
        /// success.
        /// </summary>
        private static bool SteamRuntimeReady(out string reason)
        {
            reason = "";
            try
            {
                if (!Steamworks.SteamAPI.IsSteamRunning())
                {
                    reason = "steam-not-running";
                    return false;
                }
                FieldInfo instanceField = typeof(SteamManager).GetField("s_instance",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (instanceField == null)
                {
                    reason = "manager-field-missing";
                    return false;
                }
                object manager = instanceField.GetValue(null);
                if (manager == null)
                {
                    reason = "waiting-for-game-steam";
                    return false;
                }
                FieldInfo initializedField = typeof(SteamManager).GetField("m_bInitialized",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (initializedField == null)
                {
                    reason = "init-field-missing";
                    return false;
                }
                if (!(bool)initializedField.GetValue(manager))
                {
                    reason = "game-steam-init-failed";
                    return false;
                }
                return true;
            }
            catch (Exception error)
            {
                reason = "runtime-check:" + error.GetType().Name;
                return false;
            }
        }

        private static ulong OwnSteamIdValue()
        {
            // Only a non-zero id is cached, so a zero or failed lookup is tried again on the next
            // call.
            if (cachedOwnSteamId != 0) return cachedOwnSteamId;
            try
            {
                cachedOwnSteamId = Steamworks.SteamUser.GetSteamID().m_SteamID;
                if (cachedOwnSteamId != 0)
                    cachedOwnSteamIdText = SteamIdText(cachedOwnSteamId);
            }
            catch (Exception)
            {
                // Transport selection and SDK calls make the final failure decision.
            }
            return cachedOwnSteamId;
        }

        /// <summary>
        /// Returns null until OwnSteamIdValue has obtained a non-zero id.
        /// </summary>
        private static string OwnSteamId()
        {
            OwnSteamIdValue();
            return cachedOwnSteamIdText;
        }
        /// <summary>
        /// Maps the peer to its SteamID through the transport of the selected backend, sockets or
        /// legacy, then applies SteamPacketAuthorized; a missing transport or an unknown peer is
        /// refused.
        /// </summary>
        private bool SteamPeerPacketAuthorized(PeerHandle peer, byte[] packet, int offset, int count)
        {
            if (SelectedSteamBackendKind() == SteamBackendKind.Sockets)
            {
                ulong socketsSteamId;
                return steamSocketsTransport != null && steamSocketsTransport.TryGetSteamId(peer, out socketsSteamId) &&
                    SteamPacketAuthorized(socketsSteamId, packet, offset, count);
            }
            Steamworks.CSteamID steamId;
            return steamTransport != null && steamTransport.TryPeerId(peer, out steamId) &&
                SteamPacketAuthorized(steamId.m_SteamID, packet, offset, count);
        }

        /// <summary>
        /// Prefers an etgm_native folder next to the loaded plugin assembly when the bridge DLL
        /// exists there, and otherwise returns etgm_native under the BepInEx plugins path without
        /// checking it.
        /// </summary>
        private static string SteamSocketsBridgeRoot()
        {
            string assemblyPath = typeof(EtgMultiplayerPlugin).Assembly.Location;
            if (!string.IsNullOrEmpty(assemblyPath))
            {
                string loadDirectory = Path.GetDirectoryName(assemblyPath);
                if (!string.IsNullOrEmpty(loadDirectory))
                {
                    string localRoot = Path.Combine(loadDirectory, "etgm_native");
                    if (File.Exists(Path.Combine(localRoot, "etgm_steamnet_bridge.dll")))
                        return localRoot;
                }
            }
            return Path.Combine(Paths.PluginPath, "etgm_native");
        }

        private static string SteamSocketsBridgePath()
        {
            return Path.Combine(SteamSocketsBridgeRoot(), "etgm_steamnet_bridge.dll");
        }

        /// <summary>
        /// Loads the native bridge, then probes capabilities, opens a context and starts relay, in
        /// that order, each needing the step before. Any failed stage records steamSocketsFailure
        /// and steamSocketsDetail and throws, and the catch uninstalls what was built before
        /// rethrowing. A previous bridge is torn down first, and if its context could not be closed
        /// the install is refused.
        /// </summary>
        private void InstallSteamSocketsBackend()
        {
            if (steamSocketsNative != null)
            {
                UninstallSteamSocketsBackend();
                if (steamSocketsNative != null)
                    throw new InvalidOperationException("Previous Steam sockets context cleanup is incomplete.");
            }
            string bridgePath = SteamSocketsBridgePath();
            SteamSocketsNative bridge;
            SteamSocketsNativeFailure loadFailure;
            string detail;
            if (!SteamSocketsNative.TryLoad(
                bridgePath, SteamSocketsBridgeRoot(), out bridge, out loadFailure, out detail,
                2026120301u))
            {
                steamAvailabilityReason = "sockets-bridge-installation";
                steamSocketsFailure = "bridge-load:" + loadFailure;
                steamSocketsDetail = detail ?? "";
                throw new InvalidOperationException(steamSocketsFailure + ":" + steamSocketsDetail);
            }
            steamSocketsNative = bridge;
            try
            {
                // Both the probe and OpenContext take this id, so a zero id aborts before either
                // native call.
                ulong localSteamId = OwnSteamIdValue();
                if (localSteamId == 0)
                    throw new InvalidOperationException("bridge-probe: no local SteamID to cross-check");
                EgmNetProbeResult probe = new EgmNetProbeResult();
                int probeResult = bridge.ProbeCapabilities(localSteamId, out probe);
                steamSocketsProbeSummary = "stage=" + probe.failureStage + " sockets=" +
                    SteamSocketsNativeText.Read(probe.socketsInterfaceAcquired_Text) + " utils=" +
                    SteamSocketsNativeText.Read(probe.utilsInterfaceAcquired_Text) + " identity=" +
                    probe.localIdentityMatchesGame + " relay=" + probe.relayAvailability +
                    " auth=" + probe.authenticationAvailability;
                if (probeResult != 0)
                {
                    steamSocketsFailure = "bridge-probe:" + SteamSocketsNative.DescribeResult(probeResult);
                    steamSocketsDetail = SteamSocketsNativeText.Read(probe.detail);
                    throw new InvalidOperationException(steamSocketsFailure + ":" + steamSocketsDetail);
                }
                EgmNetContextInfo info = new EgmNetContextInfo();
                int openResult = bridge.OpenContext(localSteamId, out info);
                if (openResult != 0)
                {
                    steamSocketsFailure = "bridge-open:" + SteamSocketsNative.DescribeResult(openResult);
                    steamSocketsDetail = "stage=" + info.failureStage + " " + SteamSocketsNativeText.Read(info.detail);
                    throw new InvalidOperationException(steamSocketsFailure + ":" + steamSocketsDetail);
                }
                steamSocketsContextToken = info.contextToken;
                // A success code with a zero token is treated as a failure, since 0 is the
                // no-context value everywhere else.
                if (steamSocketsContextToken == 0)
                {
                    steamSocketsFailure = "bridge-open: the bridge reported OK without a context token";
                    steamSocketsDetail = "";
                    throw new InvalidOperationException(steamSocketsFailure);
                }
                int relayAvailability;
                int authenticationAvailability;
                int relayResult = bridge.InitRelay(steamSocketsContextToken, out relayAvailability,
                    out authenticationAvailability);
                if (relayResult != 0)
                {
                    steamSocketsFailure = "bridge-relay:" + SteamSocketsNative.DescribeResult(relayResult);
                    steamSocketsDetail = "";
                    throw new InvalidOperationException(steamSocketsFailure);
                }
                // Clearing the failure strings marks this install as successful.
                steamSocketsFailure = "";
                steamSocketsDetail = "";
                LogBoth("Steam sockets backend installed: bridge=" + bridge.ModulePath +
                    " build=" + bridge.BuildId + " sdk=" + bridge.SdkHeaderId +
                    " context=" + steamSocketsContextToken +
                    " sockets=" + SteamSocketsNativeText.Read(info.socketsInterfaceAcquired) +
                    " utils=" + SteamSocketsNativeText.Read(info.utilsInterfaceAcquired) +
                    " callback=" + info.callbackDeliveryMode + " queue=" + info.queueCapacity +
                    " relay=" + relayAvailability + " auth=" + authenticationAvailability +
                    " probe[" + steamSocketsProbeSummary + "]");
            }
            catch
            {
                // Uninstall closes any opened context and disposes the bridge, so a failed install
                // leaves no native state unless the close itself throws.
                UninstallSteamSocketsBackend();
                throw;
            }
        }

        /// <summary>
        /// Unhooks the active transport before disposing anything: a pure Steam sockets transport
        /// leaves no active transport, and a hybrid host falls back to UDP when a UDP transport
        /// exists and its listen did not fail, otherwise to none. It then disposes the sockets
        /// transport, closes the context and disposes the bridge, logging a non-zero close result
        /// and carrying on.
        /// </summary>
        private void UninstallSteamSocketsBackend()
        {
            if (activeTransportKind == TransportKind.Steam && object.ReferenceEquals(activeTransport, steamSocketsTransport))
            {
                activeTransport = null;
                activeTransportKind = TransportKind.None;
            }
            else if (activeTransportKind == TransportKind.Hybrid)
            {
                hybridHostTransport = null;
                if (udpTransport != null && !listenFailed)
                {
                    activeTransport = udpTransport;
                    activeTransportKind = TransportKind.Udp;
                }
                else
                {
                    activeTransport = null;
                    activeTransportKind = TransportKind.None;
                }
            }
            if (steamSocketsTransport != null)
            {
                try { steamSocketsTransport.Dispose(); }
                catch (Exception error) { steamError = error.Message; }
                steamSocketsTransport = null;
            }
            if (steamSocketsNative != null)
            {
                if (steamSocketsContextToken != 0)
                {
                    try
                    {
                        int closeResult = steamSocketsNative.CloseContext(steamSocketsContextToken);
                        if (closeResult != 0)
                            LogBoth("Steam sockets context close returned " + SteamSocketsNative.DescribeResult(closeResult) + ".");
                    }
                    catch (Exception error)
                    {
                        // When closing throws, the bridge and token are kept and the backend is
                        // marked faulted, so SteamSocketsBackendReady stays false and
                        // InstallSteamSocketsBackend refuses to reinstall.
                        steamSocketsFaulted = true;
                        steamError = error.Message;
                        return;
                    }
                    steamSocketsContextToken = 0;
                }
                try { steamSocketsNative.Dispose(); }
                catch (Exception error) { steamError = error.Message; }
                steamSocketsNative = null;
            }
            steamSocketsProbeSummary = "";
        }

        /// <summary>
        /// Opens a host listener on the selected backend. For sockets it succeeds at once if
        /// already listening, otherwise applies the room policy and listens on virtual port 17
        /// under a fresh operation number; the legacy path calls Listen. Failures come back as
        /// error text with false.
        /// </summary>
        private bool BeginSteamHostListener(out string error)
        {
            error = "";
            if (SelectedSteamBackendKind() == SteamBackendKind.Sockets)
            {
                if (steamSocketsTransport == null)
                {
                    error = "the sockets transport is not installed";
                    return false;
                }
                if (steamSocketsTransport.GetStats().Listening != 0) return true;
                if (!steamSocketsRoomPolicy.Configure(steamSocketsTransport, false, out error)) return false;
                steamSocketsOperation++;
                if (!steamSocketsTransport.BeginListen(17,
                        steamSocketsOperation, out error)) return false;
                LogBoth("Steam sockets listener open: virtualPort=" +
                    17 + " operation=" + steamSocketsOperation);
                return true;
            }
            if (steamTransport == null)
            {
                error = "the legacy transport is not installed";
                return false;
            }
            if (!steamTransport.Listen())
            {
                error = "listen-refused";
                return false;
            }
            return true;
        }

    }

}
