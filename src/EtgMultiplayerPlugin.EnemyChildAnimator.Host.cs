/*
 * Replicates the animation state of sprite animators on enemy child objects from host to clients.
 * For each enemy GUID the host builds, once, a table of child paths found on the prefab. Each tick
 * it binds those paths on every tracked live or dying enemy, turns each child's clip, frame, flags
 * and local transform into a record, and broadcasts them in batches of up to 26. The client
 * validates each packet and applies each record or queues it. A Harmony prefix mutes ProcessEvents
 * for animators the client has bound as replicas. The GUID tables, per-id entities and replica
 * animator set are state shared by the host and client paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using tk2dRuntime.TileMap;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Shader property id used to read and compare the emissive power of a child's material.
        /// </summary>
        private static readonly int EnemyChildEmissivePowerId;
        /// <summary>
        /// Enemy GUIDs, compared case-insensitively, that get an empty "dedicated" table and are
        /// never sampled here.
        /// </summary>
        private static readonly string[] EnemyChildDedicatedGuids;
        /// <summary>
        /// Set only after the ProcessEvents prefix has been patched in.
        /// </summary>
        private static bool enemyChildHooksReady;
        /// <summary>
        /// Number of records waiting in the batch arrays. Every flush resets it to zero, and so
        /// does any tick while the host is not running a session.
        /// </summary>
        private int enemyChildQueued;
        /// <summary>
        /// Sequence number stamped on each queued record; it skips zero when it wraps.
        /// </summary>
        private uint enemyChildSeq;
        private long enemyChildSent, enemyChildKeySent, enemyChildBatches, enemyChildSendFailed;
        private long enemyChildDyingSent, enemyChildBindFailed, enemyChildTablesBuilt;
        private long enemyChildSlotsTotal, enemyChildReceived, enemyChildRejected;

        /// <summary>
        /// Client-side animators bound to a slot; the ProcessEvents prefix skips their events while
        /// they are in this set.
        /// </summary>
        private readonly HashSet<tk2dSpriteAnimator> enemyChildReplicaAnimators = new HashSet<tk2dSpriteAnimator>();
        private readonly HashSet<tk2dBaseSprite> enemyChildPresentedSprites = new HashSet<tk2dBaseSprite>();
        /// <summary>
        /// Slot tables keyed by enemy GUID, shared by every enemy id of that type.
        /// </summary>
        private readonly Dictionary<string, EnemyChildSlotTable> enemyChildTables = new Dictionary<string, EnemyChildSlotTable>();
        /// <summary>
        /// Per-id binding of a table to one actor object and its slots.
        /// </summary>
        private readonly Dictionary<ushort, EnemyChildEntity> enemyChildEntities = new Dictionary<ushort, EnemyChildEntity>();
        /// <summary>
        /// Host enemy ids to sample each tick; ids that yield nothing are dropped.
        /// </summary>
        private readonly HashSet<ushort> hostEnemyChildAnimatorCandidates = new HashSet<ushort>();
        /// <summary>
        /// Scratch list reused for both candidate pruning and entity pruning within one tick.
        /// </summary>
        private readonly List<ushort> enemyChildStale = new List<ushort>();
        /// <summary>
        /// The four batch arrays are parallel and indexed by enemyChildQueued, with 26 as the
        /// capacity checked before queueing. The slot array holds what to commit after a successful
        /// send, the key array marks key records for counters, and the clip array holds names for
        /// traces.
        /// </summary>
        private readonly EnemyChildAnimatorWire.Record[] enemyChildBatch = new EnemyChildAnimatorWire.Record[26];
        private readonly EnemyChildSlot[] enemyChildBatchSlots = new EnemyChildSlot[26];
        private readonly bool[] enemyChildBatchKey = new bool[26];
        private readonly string[] enemyChildBatchClip = new string[26];


        // Resolve once per enemy GUID; an empty table is cached too, so excluded enemies
        // cost one lookup ever. The small cap bounds a walk per unique enemy, never per echo.
        private EnemyChildSlotTable EnemyChildTableFor(string guid)
        {
            // An empty GUID yields null, which callers treat as nothing to sample.
            if (string.IsNullOrEmpty(guid)) return null;
            EnemyChildSlotTable cached;
            // Example: a "noPrefab" table built at time 10.0 gets retryAt 11.5. Lookups before
            // 11.5 reuse it, and the first lookup at or after 11.5 rebuilds it.
            if (this.enemyChildTables.TryGetValue(guid, out cached)
                && (!EnemyChildTableRetry(cached) || Time.unscaledTime < cached.retryAt)) return cached;
            cached = BuildEnemyChildTable(guid);
            cached.retryAt = Time.unscaledTime + 1.5f;
            this.enemyChildTables[guid] = cached;
            this.enemyChildTablesBuilt++;
            // Only tables with no exclusion add to the slot total; an "error" table has excluded
            // set and is not counted.
            if (cached.excluded == null) this.enemyChildSlotsTotal += cached.paths.Length;
            if (EnemyChildTraceOn()) EnemyChildTrace("table guid=" + EnemyChildGuidTag(guid)
                + " slots=" + cached.paths.Length + " excluded=" + (cached.excluded ?? "-")
                + " paths=" + (cached.paths.Length == 0 ? "-" : EnemyVfxToken(string.Join("|", cached.paths))));
            return cached;
        }

        // Transient states must not freeze their empty answer forever, or a hurt hook
        // loses the race against first spawn; retry on a wall interval, long answers stay cached.
        private static bool EnemyChildTableRetry(EnemyChildSlotTable table)
        {
            return table.excluded == "noPrefab" || table.excluded == "error";
        }

        private static EnemyChildSlotTable BuildEnemyChildTable(string guid)
        {
            EnemyChildSlotTable table = new EnemyChildSlotTable();
            table.guid = guid;
            table.paths = new string[0];
            table.hashes = new uint[0];
            // Dedicated GUIDs skip prefab resolution entirely.
            for (int i = 0; i < EnemyChildDedicatedGuids.Length; i++)
            {
                if (string.Equals(EnemyChildDedicatedGuids[i], guid, StringComparison.OrdinalIgnoreCase))
                {
                    table.excluded = "dedicated";
                    return table;
                }
            }
            AIActor actor = null;
            // A resolver that throws is treated as a missing prefab, so the table is retried
            // later.
            try { actor = ResolveEnemyResourcePrefab(guid); }
            catch (Exception) { actor = null; }
            if (actor == null)
            {
                table.excluded = "noPrefab"; // retried on the next wall interval
                return table;
            }
            try
            {
                // An enemy with a health bar is marked "boss" and gets no slots.
                if (actor.healthHaver != null && actor.healthHaver.HasHealthBar)
                {
                    table.excluded = "boss";
                    return table;
                }
                Transform root = actor.transform;
                // Inactive children are included, so children disabled on the prefab still get a
                // slot.
                tk2dSpriteAnimator[] animators = actor.GetComponentsInChildren<tk2dSpriteAnimator>(true);
                List<string> paths = new List<string>();
                // The root's own animator is skipped, duplicate paths collapse to one slot, and at
                // most 16 paths are kept in the order GetComponentsInChildren returns them. A
                // record's slot number is this list position, and its pathHash is the hash at that
                // position.
                for (int i = 0; i < animators.Length && paths.Count < 16; i++)
                {
                    tk2dSpriteAnimator animator = animators[i];
                    if (animator == null || animator.transform == root) continue;
                    string path = EnemyChildPath(root, animator.transform);
                    if (path != null && !paths.Contains(path)) paths.Add(path);
                }
                table.paths = paths.ToArray();
                table.hashes = new uint[table.paths.Length];
                // Each hash pairs with the path at the same index.
                for (int i = 0; i < table.paths.Length; i++)
                    table.hashes[i] = EnemyChildAnimatorWire.HashText(table.paths[i]);
            }
            catch (Exception) { table.paths = new string[0]; table.hashes = new uint[0]; table.excluded = "error"; }
            return table;
        }

        /// <summary>
        /// Builds the path by walking parents up from node and inserting each segment at the front.
        /// Each segment pairs a name with how many earlier siblings share that name, so duplicate
        /// names stay distinct: the second of two children named "Arm" gets sibling 1. Returns null
        /// when node is root itself or the parent chain ends before reaching root.
        /// </summary>
        private static string EnemyChildPath(Transform root, Transform node)
        {
            List<string> segments = new List<string>();
            Transform cursor = node;
            while (cursor != null && cursor != root)
            {
                Transform parent = cursor.parent;
                if (parent == null) return null;
                int sibling = 0;
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform child = parent.GetChild(i);
                    if (child == cursor) break;
                    if (child.name == cursor.name) sibling++;
                }
                segments.Insert(0, EnemyChildAnimatorWire.PathSegment(cursor.name, sibling));
                cursor = parent;
            }
            if (cursor != root || segments.Count == 0) return null;
            return string.Join("/", segments.ToArray());
        }

        /// <summary>
        /// Reverses EnemyChildPath. At each level it picks the child with the segment's name whose
        /// count among earlier same-named children equals the sibling number. It returns null on an
        /// unparseable segment, or once any level has too few matches, because the loop then stops
        /// with cursor null.
        /// </summary>
        private static Transform EnemyChildFind(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            string[] parts = path.Split('/');
            Transform cursor = root;
            for (int depth = 0; depth < parts.Length && cursor != null; depth++)
            {
                string name;
                int sibling;
                if (!EnemyChildAnimatorWire.TryPathSegment(parts[depth], out name, out sibling)) return null;
                Transform next = null;
                int match = 0;
                for (int i = 0; i < cursor.childCount; i++)
                {
                    Transform child = cursor.GetChild(i);
                    if (child.name != name) continue;
                    if (match == sibling) { next = child; break; }
                    match++;
                }
                cursor = next;
            }
            return cursor;
        }

        /// <summary>
        /// Reuses an id's entity only while it still points at the same actor object and the same
        /// GUID, and its table is not due for a retry. Otherwise the old entity's material swaps
        /// and set entries are released, and a fresh entity is built with one unbound slot per
        /// table path.
        /// </summary>
        private EnemyChildEntity EnemyChildEntityFor(ushort id, AIActor actor, string guid)
        {
            EnemyChildEntity entity;
            if (this.enemyChildEntities.TryGetValue(id, out entity) && object.ReferenceEquals(entity.actor, actor)
                && string.Equals(entity.table.guid, guid, StringComparison.OrdinalIgnoreCase)
                && (!EnemyChildTableRetry(entity.table) || Time.unscaledTime < entity.table.retryAt)) return entity;
            if (entity != null) ForgetEnemyChildEntity(entity);
            EnemyChildSlotTable table = this.EnemyChildTableFor(guid);
            // Only an empty GUID leads here.
            if (table == null) return null;
            entity = new EnemyChildEntity();
            entity.actor = actor;
            entity.table = table;
            entity.slots = new EnemyChildSlot[table.paths.Length];
            for (int i = 0; i < entity.slots.Length; i++) entity.slots[i] = new EnemyChildSlot();
            this.enemyChildEntities[id] = entity;
            if (EnemyChildTraceOn()) EnemyChildTrace("ent id=" + id + " guid=" + EnemyChildGuidTag(guid)
                + " slots=" + entity.slots.Length + " excluded=" + (table.excluded ?? "-") + " ms=" + Environment.TickCount);
            return entity;
        }

        // A missing or recycled child reads as a load miss, not a body loss: the sweep
        // keeps the entity, so when the live transform returns it slots back in place.
        private bool BindEnemyChildSlot(EnemyChildEntity entity, int index)
        {
            EnemyChildSlot slot = entity.slots[index];
            if (slot.bound)
            {
                // A bound slot stays valid while all its references are live and the child is
                // still under the actor.
                if (entity.actor != null && slot.transform != null && slot.animator != null
                    && slot.sprite != null && slot.transform.IsChildOf(entity.actor.transform)) return true;
                // The slot outlived its child; release its shared material so a rebound
                // sprite is never left holding a feedback clone the game did not own.
                this.enemyChildReplicaAnimators.Remove(slot.animator);
                this.enemyChildPresentedSprites.Remove(slot.sprite);
                ReleaseEnemyChildMaterial(slot);
                slot.bound = false;
            }
            if (entity.actor == null) return false;
            // The path is looked up again on the current actor, so a rebound slot always points at
            // that actor's own child.
            Transform child = EnemyChildFind(entity.actor.transform, entity.table.paths[index]);
            tk2dSpriteAnimator animator = child != null ? child.GetComponent<tk2dSpriteAnimator>() : null;
            tk2dBaseSprite sprite = child != null ? child.GetComponent<tk2dBaseSprite>() : null;
            // A child that has an animator but no sprite component falls back to the animator's
            // sprite.
            if (sprite == null && animator != null) sprite = animator.Sprite;
            // Each failed attempt adds to the counter, so a child missing for many frames counts
            // once per sample.
            if (child == null || animator == null || sprite == null)
            {
                this.enemyChildBindFailed++;
                return false;
            }
            slot.transform = child;
            slot.animator = animator;
            slot.sprite = sprite;
            slot.bound = true;
            // Only the client registers the animator as a replica, which is what lets the prefix
            // mute its events.
            if (this.IsClient) this.enemyChildReplicaAnimators.Add(animator);
            return true;
        }

        /// <summary>
        /// Patches tk2dSpriteAnimator.ProcessEvents(int, int, int) with EnemyChildEventsPrefix. If
        /// that overload cannot be found it throws, and enemyChildHooksReady stays false.
        /// </summary>
        private static void InstallEnemyChildAnimatorHooks(HarmonyLib.Harmony harmony)
        {
            MethodInfo events = AccessTools.Method(typeof(tk2dSpriteAnimator), "ProcessEvents",
                new Type[] { typeof(int), typeof(int), typeof(int) });
            if (events == null) throw new MissingMemberException("Enemy child animator ProcessEvents");
            harmony.Patch(events, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyChildEventsPrefix"));
            enemyChildHooksReady = true;
        }

        /// <summary>
        /// Returning false skips the original ProcessEvents. That happens only on a client for
        /// animators in the replica set; host animators and unrelated animators run normally, and a
        /// null plugin instance lets every call through.
        /// </summary>
        public static bool EnemyChildEventsPrefix(tk2dSpriteAnimator __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !plugin.IsClient || !plugin.enemyChildReplicaAnimators.Contains(__instance);
        }

        /// <summary>
        /// Undoes each slot's material swap and removes its animator and sprite from both sets.
        /// ReferenceEquals is used so that objects already destroyed, which compare equal to null
        /// under Unity's operator, are still removed. The entity itself stays in the dictionary;
        /// callers remove or replace it.
        /// </summary>
        private void ForgetEnemyChildEntity(EnemyChildEntity entity)
        {
            if (entity == null) return;
            for (int i = 0; i < entity.slots.Length; i++)
            {
                ReleaseEnemyChildMaterial(entity.slots[i]);
                if (!object.ReferenceEquals(entity.slots[i].animator, null))
                    this.enemyChildReplicaAnimators.Remove(entity.slots[i].animator);
                if (!object.ReferenceEquals(entity.slots[i].sprite, null))
                    this.enemyChildPresentedSprites.Remove(entity.slots[i].sprite);
            }
        }

        /// <summary>
        /// Does nothing unless an emissive clone exists. The baseline goes back only if the
        /// renderer still holds the clone, so any material set since then is left in place, and the
        /// clone is destroyed either way.
        /// </summary>
        private static void ReleaseEnemyChildMaterial(EnemyChildSlot slot)
        {
            if (slot.emissiveMaterial == null) return;
            if (slot.sprite != null)
            {
                slot.sprite.OverrideMaterialMode = slot.originalMaterialMode;
                Renderer renderer = slot.sprite.renderer;
                if (renderer != null && renderer.sharedMaterial == slot.emissiveMaterial)
                {
                    renderer.sharedMaterial = slot.emissiveBaseline;
                    if (!slot.sprite.usesOverrideMaterial) slot.sprite.ForceUpdateMaterial();
                }
            }
            UnityEngine.Object.Destroy(slot.emissiveMaterial);
            slot.emissiveMaterial = null;
            slot.emissiveBaseline = null;
        }

        private void RemoveEnemyChildEntity(ushort id)
        {
            EnemyChildEntity entity;
            if (this.enemyChildEntities.TryGetValue(id, out entity)) ForgetEnemyChildEntity(entity);
            this.enemyChildEntities.Remove(id);
        }

        /// <summary>
        /// An id becomes a candidate when its GUID has no table yet, has a table with slots, or has
        /// a table due for retry. GUIDs already known to be excluded with no slots are never
        /// tracked.
        /// </summary>
        private void TrackHostEnemyChildAnimator(ushort id, string guid)
        {
            if (string.IsNullOrEmpty(guid)) return;
            EnemyChildSlotTable known;
            if (!this.enemyChildTables.TryGetValue(guid, out known)
                || known.paths.Length > 0 || EnemyChildTableRetry(known)) this.hostEnemyChildAnimatorCandidates.Add(id);
        }

        /// <summary>
        /// Order matters: candidates are sampled, the batch is flushed, and only then are entities
        /// not touched this frame removed. An entity therefore lives only while its id keeps being
        /// sampled.
        /// </summary>
        private void TickEnemyChildAnimator()
        {
            if (!this.hosting || !this.sessionStarted)
            {
                // Zeroing the count while off-session keeps records from an earlier session from
                // being flushed later.
                this.enemyChildQueued = 0;
                return;
            }
            int frame = Time.frameCount;
            this.enemyChildStale.Clear();
            foreach (ushort id in this.hostEnemyChildAnimatorCandidates)
            {
                EnemyState rec;
                if (this.enemyStates.TryGetValue(id, out rec))
                {
                    // Enemies on another floor are skipped this tick but stay candidates.
                    if (rec == null || rec.floor != this.hostFloorCounter) continue;
                    if (rec.actor == null || !this.SampleEnemyChild(id, rec.actor, rec.guid, false, frame)) this.enemyChildStale.Add(id);
                    continue;
                }
                // An id with no live state falls back to its dying body, sampled with the dying
                // flag. With no body either, the id is dropped.
                AIActor dying = EnemyVfxDyingBodyFor(id);
                if (dying == null || !this.SampleEnemyChild(id, dying, dying.EnemyGuid, true, frame)) this.enemyChildStale.Add(id);
            }
            // Pruning happens after the loop because the set cannot change during foreach.
            for (int i = 0; i < this.enemyChildStale.Count; i++) this.hostEnemyChildAnimatorCandidates.Remove(this.enemyChildStale[i]);
            // Sends whatever is left below a full batch.
            this.FlushEnemyChildAnimator(frame);
            this.enemyChildStale.Clear();
            foreach (KeyValuePair<ushort, EnemyChildEntity> pair in this.enemyChildEntities)
                if (pair.Value.seenFrame != frame) this.enemyChildStale.Add(pair.Key);
            for (int i = 0; i < this.enemyChildStale.Count; i++) this.RemoveEnemyChildEntity(this.enemyChildStale[i]);
            this.ObserveEnemyChildren(frame);
            this.LogEnemyChildSummary();
        }

        // ---- Host: read childs state and queue a record ----
        private bool SampleEnemyChild(ushort id, AIActor actor, string guid, bool dying, int frame)
        {
            // The return value tells the tick whether to keep the id as a candidate. It is false
            // for an empty GUID or an empty table that will not be retried, and true otherwise,
            // even when nothing is queued.
            EnemyChildEntity entity = this.EnemyChildEntityFor(id, actor, guid);
            if (entity == null) return false;
            entity.seenFrame = frame;
            if (entity.slots.Length == 0) return EnemyChildTableRetry(entity.table);
            for (int index = 0; index < entity.slots.Length; index++)
            {
                // A slot that cannot bind is skipped this frame without dropping the entity.
                if (!this.BindEnemyChildSlot(entity, index)) continue;
                EnemyChildSlot probe = entity.slots[index];
                EnemyChildAnimatorWire.Record record = new EnemyChildAnimatorWire.Record();
                string clipName;
                ReadEnemyChildSlot(probe, dying, ref record, out clipName);
                bool playing = (record.flags & 8) != 0;
                tk2dSpriteAnimationClip clip = probe.animator.CurrentClip;
                bool resting = clip != null && clip.frames != null && clip.frames.Length <= 1;
                // Generation counts restarts of the same clip. It rises when the clip resumes
                // playing, or when a Once clip's frame moves backwards. Example: a Once clip last
                // seen at frame 5 and now at frame 0 with the same hash moves generation from 3 to
                // 4. Single-frame clips never bump it.
                if (playing && record.clipHash == probe.observedClipHash && !resting)
                {
                    if (!probe.observedPlaying
                        || (clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once && record.frame < probe.observedFrame))
                        probe.observedGeneration++;
                }
                probe.observedClipHash = record.clipHash;
                probe.observedFrame = record.frame;
                probe.observedPlaying = playing;
                record.generation = probe.observedGeneration;
                // Settling means the same clip with a frame behind the one last sent, for example
                // sent 7 and now 2; it forces a key record.
                bool settling = probe.primed && record.clipHash == probe.clipHash
                    && record.clipIndex == probe.clipIndex
                    && record.frame < probe.sentFrameIndex;
                // A key record is sent when the slot was never sent, or when any non-transform
                // field differs from what was last sent.
                bool key = !probe.primed || record.clipHash != probe.clipHash
                    || record.clipIndex != probe.clipIndex || record.flags != probe.flags
                    || record.generation != probe.generation || record.clipFps != probe.clipFps
                    || record.height != probe.height || record.emissivePower != probe.emissivePower
                    || settling;
                bool moved = record.x != probe.x || record.y != probe.y || record.z != probe.z
                    || record.rotation != probe.rotation || record.scaleX != probe.scaleX
                    || record.scaleY != probe.scaleY;
                // Example: last sent at frame 100. A moved child waits at 101 (age 1) and goes out
                // at 102, while an unchanged child goes out again at 115 as a refresh.
                int age = frame - probe.sentFrame;
                if (!key && !(moved && age >= 2) && age < 15)
                    continue;
                // A full batch of 26 is broadcast mid-pass so this record can still be queued.
                if (this.enemyChildQueued >= 26) this.FlushEnemyChildAnimator(frame);
                if (this.enemyChildQueued >= 26) return true; // this pass loses; retried next frame
                // The sequence number advances only for queued records.
                this.enemyChildSeq++;
                if (this.enemyChildSeq == 0) this.enemyChildSeq = 1;
                record.id = id;
                record.slot = (byte)index;
                record.pathHash = entity.table.hashes[index];
                record.seq = this.enemyChildSeq;
                this.enemyChildBatch[this.enemyChildQueued] = record;
                // The slot is kept beside its record so the flush can commit the sent state only
                // after a successful broadcast.
                this.enemyChildBatchSlots[this.enemyChildQueued] = probe;
                this.enemyChildBatchKey[this.enemyChildQueued] = key;
                this.enemyChildBatchClip[this.enemyChildQueued] = clipName;
                this.enemyChildQueued++;
            }
            return true;
        }

        /// <summary>
        /// Fills the record from the animator, sprite, renderer and local transform. Flag bits: 1 a
        /// usable clip, 2 renderer shown, 4 flipped, 8 playing, 16 transform fields present, 32
        /// dying body, 64 child active, 128 emissive override material. The clip fields keep their
        /// defaults when no usable clip exists.
        /// </summary>
        private static void ReadEnemyChildSlot(EnemyChildSlot slot, bool dying,
            ref EnemyChildAnimatorWire.Record record, out string clipName)
        {
            clipName = null;
            byte flags = 0;
            tk2dSpriteAnimator animator = slot.animator;
            tk2dSpriteAnimationClip clip = animator.CurrentClip;
            if (clip != null && clip.frames != null && clip.frames.Length > 0 && !string.IsNullOrEmpty(clip.name))
            {
                flags |= 1;
                clipName = clip.name;
                tk2dSpriteAnimation library = animator.Library;
                tk2dSpriteAnimationClip[] clips = library != null ? library.clips : null;
                // The clip index and hash are recomputed only when the clip object, the library's
                // clip array or the clip name changes, which avoids an IndexOf and a hash every
                // frame.
                if (!object.ReferenceEquals(slot.lastClip, clip) || !object.ReferenceEquals(slot.lastClips, clips)
                    || slot.lastClipName != clipName)
                {
                    int index = clips != null ? Array.IndexOf(clips, clip) : -1;
                    slot.lastClip = clip;
                    slot.lastClips = clips;
                    slot.lastClipName = clipName;
                    slot.lastClipHash = EnemyChildAnimatorWire.HashText(clipName);
                    // A clip missing from the library (index -1) clamps to 0.
                    slot.lastClipIndex = (ushort)Mathf.Clamp(index, 0, TrapOwnerFamily);
                }
                record.clipHash = slot.lastClipHash;
                record.clipIndex = slot.lastClipIndex;
                record.clipFps = animator.ClipFps;
                // The frame is clamped to the clip's last index and to the byte range.
                record.frame = (byte)Mathf.Clamp(EnemyChildPlayback.ReadFrame(animator), 0, Mathf.Min(clip.frames.Length - 1, 255));
                if (animator.enabled && animator.gameObject.activeInHierarchy && animator.Playing && !animator.Paused)
                {
                    // A single-frame Once clip never counts as playing, so it cannot trigger a
                    // generation bump.
                    if (clip.frames.Length != 1 || clip.wrapMode != tk2dSpriteAnimationClip.WrapMode.Once)
                        flags |= 8;
                }
            }
            tk2dBaseSprite sprite = slot.sprite;
            if (slot.transform.gameObject.activeInHierarchy) flags |= 64;
            Renderer renderer = sprite.renderer;
            record.height = sprite.HeightOffGround;
            Material material = renderer != null ? renderer.sharedMaterial : null;
            // emissivePower keeps its default when the material lacks the property.
            if (material != null && material.HasProperty(EnemyChildEmissivePowerId))
            {
                record.emissivePower = material.GetFloat(EnemyChildEmissivePowerId);
                if (sprite.usesOverrideMaterial) flags |= 128;
            }
            if (renderer != null && renderer.enabled && sprite.gameObject.activeInHierarchy) flags |= 2;
            if (sprite.FlipX) flags |= 4;
            Transform section = slot.transform;
            Vector3 position = section.localPosition;
            Vector3 scale = section.localScale;
            // Set every time, because position, rotation and scale are always filled.
            flags |= 16;
            record.x = EnemyChildAnimatorWire.QuantizePosition(position.x);
            record.y = EnemyChildAnimatorWire.QuantizePosition(position.y);
            record.z = EnemyChildAnimatorWire.QuantizePosition(position.z);
            record.rotation = EnemyChildAnimatorWire.QuantizeRotation(section.localEulerAngles.z);
            record.scaleX = EnemyChildAnimatorWire.QuantizeScale(scale.x);
            record.scaleY = EnemyChildAnimatorWire.QuantizeScale(scale.y);
            if (dying) flags |= 32;
            record.flags = flags;
        }

        private void FlushEnemyChildAnimator(int frame)
        {
            // The batch is emptied before sending. On failure only the failure counter moves and
            // the slots' sent state stays as it was, so the same changes qualify again at the next
            // sampling.
            int count = this.enemyChildQueued;
            this.enemyChildQueued = 0;
            if (count <= 0) return;
            byte[] packet = EnemyChildAnimatorWire.Build(this.enemyChildBatch, 0, count, WireRevision);
            if (packet == null || !this.BroadcastWorldPacket(packet)) { this.enemyChildSendFailed++; return; }
            this.enemyChildBatches++;
            this.enemyChildSent += count;
            bool trace = EnemyChildTraceOn();
            int ms = Environment.TickCount;
            for (int i = 0; i < count; i++)
            {
                EnemyChildAnimatorWire.Record record = this.enemyChildBatch[i];
                EnemyChildSlot slot = this.enemyChildBatchSlots[i];
                // Clearing the entry keeps a later batch from committing a stale slot.
                this.enemyChildBatchSlots[i] = null;
                if (slot == null) continue;
                slot.primed = true;
                slot.seq = record.seq;
                slot.sentFrame = frame;
                slot.clipFps = record.clipFps;
                slot.height = record.height;
                slot.emissivePower = record.emissivePower;
                slot.clipHash = record.clipHash;
                slot.clipIndex = record.clipIndex;
                slot.frame = record.frame;
                // sentFrameIndex is the reference SampleEnemyChild uses to detect settling.
                slot.sentFrameIndex = record.frame;
                slot.generation = record.generation;
                slot.flags = record.flags;
                slot.x = record.x;
                slot.y = record.y;
                slot.z = record.z;
                slot.rotation = record.rotation;
                slot.scaleX = record.scaleX;
                slot.scaleY = record.scaleY;
                if ((record.flags & 32) != 0) this.enemyChildDyingSent++;
                bool key = this.enemyChildBatchKey[i];
                if (key) this.enemyChildKeySent++;
                if (trace) EnemyChildTrace((key ? "tx" : "txframe") + " id=" + record.id + " slot=" + record.slot + " seq=" + record.seq
                    + " clip=" + EnemyVfxToken(this.enemyChildBatchClip[i]) + " frame=" + record.frame + " flags=" + record.flags
                    + " gen=" + record.generation + " ms=" + ms);
            }
        }

        private void HandleEnemyChildAnimator(byte[] data)
        {
            // Runs on the client only. An invalid packet is rejected whole, while unreadable
            // records are skipped one by one.
            if (!this.IsClient) return;
            if (!EnemyChildAnimatorWire.Valid(data, WireRevision))
            {
                this.enemyChildRejected++;
                return;
            }
            int count = EnemyChildAnimatorWire.Count(data);
            for (int i = 0; i < count; i++)
            {
                EnemyChildAnimatorWire.Record record;
                if (!EnemyChildAnimatorWire.TryRead(data, i, out record)) continue;
                this.enemyChildReceived++;
                if (EnemyChildTraceOn()) EnemyChildTrace("receive id=" + record.id + " slot=" + record.slot + " seq=" + record.seq
                    + " frame=" + record.frame + " flags=" + record.flags + " gen=" + record.generation + " ms=" + Environment.TickCount);
                if (!this.ApplyEnemyChildRecord(record)) this.QueueEnemyChildRecord(record); // body or slot not up yet
            }
        }

        /// <summary>
        /// Prefers the live state's actor and GUID, then falls back to the dying body and its
        /// EnemyGuid. It returns null, with a null GUID, when neither exists.
        /// </summary>
        private AIActor EnemyChildClientActor(ushort id, out string guid)
        {
            guid = null;
            EnemyState rec;
            if (this.enemyStates.TryGetValue(id, out rec) && rec != null && rec.actor != null)
            {
                guid = rec.guid;
                return rec.actor;
            }
            AIActor dying = EnemyVfxDyingBodyFor(id);
            if (dying != null) guid = dying.EnemyGuid;
            return dying;
        }
    }
}
