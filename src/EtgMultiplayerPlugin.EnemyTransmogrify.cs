/*
 * Replicates three kinds of enemy state between the host and clients: toadie scepter sub-parts,
 * enemy transmogrification, and enemy animator VFX frame events. On the host, Harmony hooks around
 * AIActor.Transmogrify record the old enemy's wire id, position, target guid and effect token.
 * They note the first enemy spawned during the call and broadcast a packet if the old enemy was
 * retired. On a client, transmogrify packets go to a tracker, and the replica helpers here retire
 * the old enemy and either swap or create its replacement. Scepter bindings are applied from
 * pending records and pruned once abandoned. Rewritten frame-event calls let a client suppress
 * enemy VFX that it classifies as host-driven.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Logger = UnityEngine.Logger;
using UObject = UnityEngine.Object;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns false when there is no enemy state, actor, scepter binding or scepter, and true
        /// once the record is consumed. A scepter that has left its toadie is counted and its seq
        /// recorded without changing anything. Otherwise bit value 1 of the flags selects
        /// animation, bit value 8 sets the renderer's visibility, and the transform is applied from
        /// the record.
        /// </summary>
        private bool ApplyToadieScepterPart(int id, PendingSubPart pending)
        {
            EnemyState state;
            if (!enemyStates.TryGetValue(id, out state) || state == null || state.actor == null) return false;
            ToadieScepterView bound;
            if (!BindToadieScepterView(id, state.actor, out bound)) return false;
            if (bound.scepter == null) return false;
            // A scepter no longer parented to this toadie is only counted as detached.
            if (bound.scepter.parent != state.actor.transform)
            {
                toadieSceptersDetached++;
                // Recording the seq here marks this record as handled, even though nothing was
                // applied to the detached scepter.
                toadieScepterAppliedSeq[id] = pending.seq;
                return true;
            }
            // Animation is driven only when the enabled bit is set and an animator is bound; the
            // visibility and transform steps below run either way.
            bool enabled = 0 != (pending.flags & 1);
            if (enabled && bound.animator != null)
            {
                tk2dSpriteAnimationClip clip = FindEnemySubPartClip(bound.animator, pending.clipKey);
                if (clip == null || clip.frames == null || clip.frames.Length == 0)
                {
                    // A missing or empty clip adds to both the scepter and the general sub-part
                    // counters, and the rest of the record is still applied.
                    toadieSceptersClipMissing++;
                    enemySubPartsClipMissing++;
                }
                else
                {
                    if (!bound.animator.enabled)
                    {
                        try { bound.animator.enabled = true; enemySubPartsAnimatorEnabled++; }
                        catch (Exception) { }
                    }
                    // The wire frame is clamped into the clip, so frame 9 on a 6-frame clip plays
                    // frame 5, and a negative frame plays frame 0.
                    int clamped = Mathf.Clamp((int)pending.frame, 0, clip.frames.Length - 1);
                    try
                    {
                        if (bound.animator.CurrentClip != clip)
                        {
                            // The start time is frame divided by fps, so frame 3 at 12 fps starts
                            // 0.25 s into the clip; a zero or negative fps falls back to 1 to
                            // avoid dividing by zero.
                            float fps = clip.fps > 0f ? clip.fps : 1f;
                            bound.animator.Play(clip, clamped / fps, 0f, false);
                        }
                        else if (EnemyChildPlayback.Drift(bound.animator.CurrentFrame, clamped, clip) > 2)
                        {
                            EnemyChildPlayback.Seek(bound.animator, clamped, true);
                        }
                    }
                    catch (Exception) { toadieSceptersClipMissing++; }
                }
            }
            if (bound.sprite.renderer != null)
                bound.sprite.renderer.enabled = 0 != (pending.flags & 8);
            ApplyEnemySubPartTransform(bound.scepter, pending);
            // lastSeenAt is the timestamp that PruneStaleToadieScepters measures its 2.5 s window
            // against.
            bound.lastSeenAt = Time.unscaledTime;
            toadieScepterAppliedSeq[id] = pending.seq;
            toadieSceptersApplied++;
            enemySubPartsApplied++;
            return true;
        }

        /// <summary>
        /// Runs in two passes over the scepter maps. The first removes bindings that are null, or
        /// that are abandoned and have been unseen for at least 2.5 s of unscaled time. The second
        /// trims applied-seq entries for enemies that no longer exist once that map grows too
        /// large. Ids are gathered into scratch lists first, because a dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private void PruneStaleToadieScepters()
        {
            if (toadieScepterViews.Count == 0 && toadieScepterAppliedSeq.Count == 0) return;
            float now = Time.unscaledTime;
            enemySubPartsScratchIds.Clear();
            foreach (KeyValuePair<int, ToadieScepterView> pair in toadieScepterViews)
            {
                var view = pair.Value;
                // A null view is removed at once, without waiting for the stale window.
                if (view == null) { enemySubPartsScratchIds.Add(pair.Key); continue; }
                AIActor actor = null;
                EnemyState st;
                if (enemyStates.TryGetValue(pair.Key, out st) && st != null) actor = st.actor;
                // Only a binding whose scepter is gone, whose toadie is gone, or whose scepter is no longer
                // attached to its toadie clears, and only once it has gone unseen for the stale window.
                bool abandoned = view.scepter == null || actor == null ||
                                 view.scepter.parent != actor.transform;
                // The check uses unscaled time, so pausing or slowing game time does not stretch
                // the window.
                if (abandoned && (now - view.lastSeenAt) >= 2.5f)
                    enemySubPartsScratchIds.Add(pair.Key);
            }
            for (int i = 0; i < enemySubPartsScratchIds.Count; i++)
            {
                int id = enemySubPartsScratchIds[i];
                toadieScepterViews.Remove(id);
                toadieScepterAppliedSeq.Remove(id);
                toadieSceptersStale++;
                // This line shares the 24-line cap with LogEnemySubParts but does not add to the
                // counter itself.
                if (enemySubPartsLogLines < 24L)
                    LogBoth("ENEMY-SUB-PARTS toadie-scepter stale-cleared id=" + id + " after=" + 2.5f);
            }
            enemySubPartsScratchIds.Clear();
            // The trim runs only above twice the live enemy count plus 16, so with 10 enemies
            // tracked it starts at 37 entries. Below that, orphaned seqs are kept.
            if (toadieScepterAppliedSeq.Count > enemyStates.Count * 2 + 16)
            {
                foreach (KeyValuePair<int, uint> p in toadieScepterAppliedSeq)
                    if (!enemyStates.ContainsKey(p.Key))
                        enemySubPartsScratchKeysToadie.Add(p.Key);
                for (int i = 0; i < enemySubPartsScratchKeysToadie.Count; i++) toadieScepterAppliedSeq.Remove(enemySubPartsScratchKeysToadie[i]);
                enemySubPartsScratchKeysToadie.Clear();
            }
        }

        /// <summary>
        /// Logs a one-line snapshot of the cumulative sub-part and scepter counters. The shared
        /// line counter caps this at 24 snapshots.
        /// </summary>
        private void LogEnemySubParts()
        {
            if (enemySubPartsLogLines >= 24L) return;
            enemySubPartsLogLines++;
            LogBoth(
                "ENEMY-SUB-PARTS" +
                " sent=" + enemySubPartsSentRecords +
                " rx=" + enemySubPartsReceived +
                " applied=" + enemySubPartsApplied +
                " invalid=" + enemySubPartsInvalid +
                " stale=" + enemySubPartsStaleSeq +
                " missing=" + enemySubPartsMissing +
                " clipMissing=" + enemySubPartsClipMissing +
                " animatorEnabled=" + enemySubPartsAnimatorEnabled +
                " shadowApplied=" + enemySubPartsShadowApplied +
                " spriteMismatch=" + enemySubPartsSpriteMismatch +
                " pending=" + enemySubPartsPending.Count +
                " pendingDropped=" + enemySubPartsPendingDropped +
                " resolveFailed=" + enemySubPartsResolveFailed +
                " toadieScepterSent=" + toadieSceptersSent +
                " toadieScepterApplied=" + toadieSceptersApplied +
                " toadieScepterStopped=" + toadieSceptersStopped +
                " toadieScepterDetached=" + toadieSceptersDetached +
                " toadieScepterStale=" + toadieSceptersStale +
                " toadieScepterClipMissing=" + toadieSceptersClipMissing);
        }

        /// <summary>
        /// Throws when the target overload cannot be found, so a failed install is reported instead
        /// of silently missing. The prefix, postfix and finalizer share one
        /// EnemyTransmogrifyCapture per call through Harmony's __state.
        /// </summary>
        private void InstallEnemyTransmogrifyHooks(Harmony harmony)
        {
            MethodInfo original = AccessTools.Method(
                typeof(AIActor), "Transmogrify", new Type[] { typeof(AIActor), typeof(GameObject) });
            if (original == null) throw new MissingMemberException("AIActor.Transmogrify(AIActor, GameObject)");
            harmony.Patch(original,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyTransmogrifyPrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyTransmogrifyPostfix"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyTransmogrifyFinalizer"));
            LogBoth("Enemy transmogrify hook installed.");
        }

        /// <summary>
        /// Returning false skips the original Transmogrify for network replicas. Every other case
        /// returns true. Capture happens only on a hosting, non-client plugin in a started session,
        /// for an actor that has a wire id. When nothing is captured, __state stays inactive, and
        /// the postfix and finalizer then do nothing.
        /// </summary>
        public static bool EnemyTransmogrifyPrefix(
            AIActor __instance,
            AIActor EnemyPrefab,
            GameObject EffectVFX,
            ref EnemyTransmogrifyCapture __state)
        {
            if (IsNetworkEnemyReplica(__instance)) return false;
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted ||
                __instance == null || EnemyPrefab == null) return true;
            int oldId = plugin.EnemyIdForActor(__instance);
            if (oldId < 0) return true;
            // The capture position is the actor's center when it has a rigidbody, and its
            // transform position otherwise.
            Vector2 position = __instance.specRigidbody != null
                ? __instance.CenterPosition
                : (Vector2)__instance.transform.position;
            __state.active = true;
            __state.oldWireId = oldId;
            __state.wasErasedBefore = plugin.erasedEntities.ContainsKey(oldId);
            __state.wasDeadBefore = __instance.healthHaver != null && __instance.healthHaver.IsDead;
            // The previous spawn globals are saved so that the finalizer can restore them. This
            // lets a Transmogrify that nests inside another keep the outer call's record intact.
            __state.prevSpawnedWireId = transmogrifySpawnedWireId;
            __state.prevSpawnedGuid = transmogrifySpawnedGuid;
            __state.newGuid = EnemyResourceIdentity(EnemyPrefab);
            __state.prefabName = EnemyPrefab.name;
            __state.vfxName = ResolveTransmogrifyVfxWireToken(EffectVFX);
            __state.posX = position.x;
            __state.posY = position.y;
            // Raising the depth and clearing the spawn globals arms NoteTransmogrifySpawnedEnemy
            // to record the first enemy spawned during this call.
            transmogrifyCaptureDepth++;
            transmogrifySpawnedWireId = -1;
            transmogrifySpawnedGuid = null;
            return true;
        }

        /// <summary>
        /// Records a spawn only while a capture is open and no spawn has been recorded yet. Later
        /// spawns in the same capture are ignored.
        /// </summary>
        private static void NoteTransmogrifySpawnedEnemy(int wireId, string guid)
        {
            // First spawn inside a transmogrify prefix belongs to that capture, including cascaded transmogrifies.
            if (transmogrifyCaptureDepth <= 0 || transmogrifySpawnedWireId >= 0) return;
            transmogrifySpawnedWireId = wireId;
            transmogrifySpawnedGuid = guid;
        }

        /// <summary>
        /// Counts the old enemy as retired when the call newly erased its id, or newly killed or
        /// removed the actor. For example, wasDeadBefore false with IsDead now true means retired.
        /// Harmony runs the postfix before the finalizer, so the spawn globals still hold this
        /// call's spawn here.
        /// </summary>
        public static void EnemyTransmogrifyPostfix(
            AIActor __instance,
            EnemyTransmogrifyCapture __state)
        {
            if (!__state.active) return;
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted) return;
            bool retired = (!__state.wasErasedBefore && plugin.erasedEntities.ContainsKey(__state.oldWireId)) ||
                           (!__state.wasDeadBefore &&
                            (__instance == null ||
                             (__instance.healthHaver != null && __instance.healthHaver.IsDead)));
            if (!retired) return;
            // The old id is marked silently retired, and its erased and finalized-death entries
            // are cleared before the packet is built.
            plugin.silentRetiredEnemyIds.Add(__state.oldWireId);
            plugin.erasedEntities.Remove(__state.oldWireId);
            plugin.finalizedHostDeaths.Remove(__state.oldWireId);
            // The guid of the enemy actually spawned during the call is preferred; the prefab's
            // resource identity is the fallback.
            string guid = !string.IsNullOrEmpty(transmogrifySpawnedGuid)
                ? transmogrifySpawnedGuid
                : __state.newGuid;
            byte[] packet;
            // A packet is broadcast only when the tracker agrees to build one. A spawned wire id
            // of -1 is passed through when no spawn was seen.
            if (plugin.enemyTransmogrifyTracker.TryBuildHostPacket(
                    __state.oldWireId, transmogrifySpawnedWireId, guid, __state.prefabName,
                    __state.posX, __state.posY, __state.vfxName, WireRevision, out packet))
                plugin.BroadcastWorldPacket(packet);
        }

        /// <summary>
        /// Runs even when Transmogrify throws, which keeps the depth and spawn globals balanced.
        /// Returning __exception passes any exception through unchanged, and null when there was
        /// none.
        /// </summary>
        public static Exception EnemyTransmogrifyFinalizer(
            EnemyTransmogrifyCapture __state, Exception __exception)
        {
            if (__state.active)
            {
                // The depth is guarded so that it never drops below zero.
                if (transmogrifyCaptureDepth > 0) transmogrifyCaptureDepth--;
                transmogrifySpawnedWireId = __state.prevSpawnedWireId;
                transmogrifySpawnedGuid = __state.prevSpawnedGuid;
            }
            return __exception;
        }

        /// <summary>
        /// Ignores frames that fail to read at this wire revision. The client view is created on
        /// first use and reused after that.
        /// </summary>
        private void HandleEnemyTransmogrify(byte[] data)
        {
            EnemyTransmogrifyFrame change;
            if (!EnemyTransmogrifyWire.TryRead(data, WireRevision, out change)) return;
            // When bit value 8 of byte 5 is set, the effect is dropped unless the manual peer is
            // known and has stablePoof set.
            if ((data[5] & 8) != 0)
            {
                Peer peer;
                if (!peers.TryGetValue(manualPeer, out peer) || !peer.stablePoof)
                    change.HasVfx = false;
            }
            if (clientTransmogrifyView == null) clientTransmogrifyView = new ClientTransmogrifyView(this);
            enemyTransmogrifyTracker.ApplyClientFrame(change, clientTransmogrifyView);
        }

        private void ClearEnemyTransmogrify()
        {
            enemyTransmogrifyTracker.Reset();
            pendingTransmogrifiedIds.Clear();
        }

        /// <summary>
        /// Turns an effect prefab into a wire token. Null is returned for no effect or for an
        /// unregistered prefab. The vanilla poof gets its fixed token, and keys of up to 96
        /// characters are sent as they are.
        /// </summary>
        private static string ResolveTransmogrifyVfxWireToken(GameObject effectVfx)
        {
            if (effectVfx == null) return null;
            // The vanilla poof resource is sent by its own fixed token.
            if (effectVfx == ResourceCache.Acquire("Global VFX/VFX_Item_Spawn_Poof"))
                return "VFX_Item_Spawn_Poof";
            string key;
            if (!CompatApi.TryGetVisualAssetKey(effectVfx, out key)) return null;
            if (key.Length <= 96) return key;
            // Overlong registered keys go by their digest.
            return "#" + CompatVisualAssetRegistry.ComputeDigest(key).ToString("X16");
        }

        /// <summary>
        /// Reverses ResolveTransmogrifyVfxWireToken and returns null when a token cannot be parsed
        /// or resolved.
        /// </summary>
        private static GameObject ResolveTransmogrifyVfxPrefab(string vfxName)
        {
            if (string.IsNullOrEmpty(vfxName)) return null;
            if (vfxName == "VFX_Item_Spawn_Poof")
                return ResourceCache.Acquire("Global VFX/VFX_Item_Spawn_Poof") as GameObject;
            // Only a 17-character token that starts with '#' is treated as a digest. Anything else
            // is looked up as a key.
            if (vfxName.Length == 17 && vfxName[0] == '#')
            {
                ulong digest;
                if (!ulong.TryParse(vfxName.Substring(1), NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out digest)) return null;
                GameObject byDigest;
                return CompatApi.TryResolveVisualAssetDigest(digest, out byDigest) ? byDigest : null;
            }
            GameObject byKey;
            return CompatApi.TryResolveVisualAsset(vfxName, out byKey) ? byKey : null;
        }

        /// <summary>
        /// Clones the prefab with spawningDummy set for the duration of Instantiate; the finally
        /// block clears the flag even if Instantiate throws. The clone then gets a
        /// NetworkEnemyReplica, is activated, named and placed. Its scripts are disabled, and all
        /// of its colliders are disabled.
        /// </summary>
        private GameObject InstantiateTransmogrifyReplicaObject(int id, AIActor prefab, Vector3 position)
        {
            spawningDummy = true;
            GameObject replicaObject = null;
            try
            {
                replicaObject = UObject.Instantiate(prefab.gameObject) as GameObject;
                if (replicaObject != null)
                {
                    replicaObject.AddComponent<NetworkEnemyReplica>();
                    // A clone of an inactive prefab starts inactive; activate it.
                    if (!replicaObject.activeSelf) replicaObject.SetActive(true);
                }
            }
            finally
            {
                spawningDummy = false;
            }
            if (replicaObject == null) return null;
            replicaObject.name = "EtgmEnemy_" + id;
            replicaObject.transform.position = position;
            // Inactive children are included, so parts that activate later are disabled as well.
            MonoBehaviour[] behaviours = replicaObject.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                // When replicaStrictOff is set, every script is disabled. Otherwise sprites,
                // boss-intro particles, lights, attach points and powder-skull particles stay
                // enabled, so the clone stays visible.
                if (replicaStrictOff)
                {
                    behaviours[i].enabled = false;
                }
                else if (!(behaviours[i] is tk2dBaseSprite) &&
                    !(behaviours[i] is PlayParticleSystemDuringBossIntro) &&
                    !(behaviours[i] is AdditionalBraveLight) &&
                    !(behaviours[i] is tk2dSpriteAttachPoint) &&
                    !(behaviours[i] is PowderSkullParticleController))
                    behaviours[i].enabled = false;
            }
            Collider[] colliders = replicaObject.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++) colliders[i].enabled = false;
            return replicaObject;
        }

        /// <summary>
        /// Returns early for a negative or tombstoned id, and for an unresolvable guid. If a live
        /// replica with the same guid exists, it is only flagged as transmogrified. A live replica
        /// with another guid is replaced in place on the existing state. With no live replica, a
        /// new EnemyState is created. When dummies cannot be created yet, or when a spawn for the
        /// id is still pending, the id is queued in pendingTransmogrifiedIds.
        /// </summary>
        private void SwapOrMaterializeTransmogrifiedReplica(int newEntityId, string newGuid, Vector3 position)
        {
            if (newEntityId < 0 || IsEnemyTombstoned(newEntityId)) return;
            AIActor prefab = ResolveEnemyResourcePrefab(newGuid);
            if (prefab == null) return;
            // An AIActorDummy wraps the real AIActor in realPrefab; use the inner actor.
            AIActorDummy asDummy = prefab as AIActorDummy;
            if (asDummy != null)
            {
                GameObject realObj = asDummy.realPrefab;
                AIActor realActor = realObj != null ? realObj.GetComponent<AIActor>() : null;
                // The inner actor is searched on the real prefab's root first, then in its
                // children. If none is found, the dummy is used as it stands.
                if (realActor == null && realObj != null) realActor = realObj.GetComponentInChildren<AIActor>(true);
                if (realActor != null) prefab = realActor;
            }
            EnemyState existing;
            if (enemyStates.TryGetValue(newEntityId, out existing) && existing != null && existing.actor != null)
            {
                if (string.Equals(existing.guid, newGuid, StringComparison.Ordinal))
                {
                    existing.actor.IsTransmogrified = true;
                    return;
                }
                if (!CanCreateEnemyDummies())
                {
                    pendingTransmogrifiedIds.Add(newEntityId);
                    return;
                }
                // In the swap path, the new replica is created and fully bound before the old
                // object is despawned, so the id always maps to a live actor. Floor and wireId
                // keep their old values.
                GameObject oldObject = existing.actor.gameObject;
                GameObject replicaObject = InstantiateTransmogrifyReplicaObject(newEntityId, prefab, position);
                if (replicaObject == null) return;
                AIActor actor = replicaObject.GetComponent<AIActor>();
                if (actor == null) actor = replicaObject.GetComponentInChildren<AIActor>(true);
                if (actor == null)
                {
                    // A clone without an AIActor is destroyed, and the state is left unchanged.
                    UObject.Destroy(replicaObject);
                    return;
                }
                if (actor.forceUsesTrimmedBounds && actor.sprite != null)
                    actor.sprite.depthUsesTrimmedBounds = true;
                actor.IsTransmogrified = true;
                existing.replica = replicaObject.GetComponent<NetworkEnemyReplica>();
                existing.actor = actor;
                existing.guid = newGuid;
                existing.bodyHeight = actor.sprite != null ? actor.sprite.HeightOffGround : 0f;
                ConfigureEnemyHitCollider(existing);
                RestoreReplicaNativeVisuals(existing);
                RestoreReplicaGlitchBeholsterVisuals(existing);
                ScheduleReplicaBodyParts(actor);
                if (oldObject != null)
                {
                    DropReplicaBodyPartsFor(oldObject.GetComponent<AIActor>());
                    // The old object is returned to the pool when Despawn accepts it, and
                    // destroyed otherwise.
                    if (!SpawnManager.Despawn(oldObject)) UObject.Destroy(oldObject);
                }
                return;
            }
            if (pendingEnemySpawns.ContainsKey(newEntityId) || !CanCreateEnemyDummies())
            {
                pendingTransmogrifiedIds.Add(newEntityId);
                return;
            }
            GameObject newObject = InstantiateTransmogrifyReplicaObject(newEntityId, prefab, position);
            if (newObject == null) return;
            AIActor newActor = newObject.GetComponent<AIActor>();
            if (newActor == null) newActor = newObject.GetComponentInChildren<AIActor>(true);
            if (newActor == null)
            {
                UObject.Destroy(newObject);
                return;
            }
            if (newActor.forceUsesTrimmedBounds && newActor.sprite != null)
                newActor.sprite.depthUsesTrimmedBounds = true;
            newActor.IsTransmogrified = true;
            EnemyState state = new EnemyState();
            state.replica = newObject.GetComponent<NetworkEnemyReplica>();
            state.actor = newActor;
            state.bodyHeight = newActor.sprite != null ? newActor.sprite.HeightOffGround : 0f;
            state.guid = newGuid;
            state.floor = myFloor;
            state.wireId = (ushort)newEntityId;
            // A pending death descriptor marks the new state as terminal. Hittable is set only
            // when it is not terminal and the session has not started.
            state.clientTerminal = pendingDeathDescriptors.ContainsKey(newEntityId);
            state.hittable = !state.clientTerminal && !sessionStarted;
            state.prev = state.net = position;
            state.createdAt = Time.unscaledTime;
            state.visible = true;
            enemyStates[newEntityId] = state;
            missingEnemyIds.Remove(newEntityId);
            ApplyPendingEnemyStatus(newEntityId, state.actor);
            ApplyPendingEnemyHealth(newEntityId, state.actor);
            ApplyPendingEnemyChildAnim(newEntityId, state.actor);
            ApplyPendingEnemyChildAnimation(newEntityId, state.actor);
            ApplyPendingLichCosmics();
            // When no pending pose applies, the history is seeded with the spawn position at seq 0
            // so that interpolation has a starting point.
            if (!ApplyPendingEnemyPoseAfterSpawn(newEntityId, state, newObject))
            {
                state.history.Add(position.x, position.y, state.createdAt, 0u);
                ApplyEnemyVisibility(state);
            }
            ConfigureEnemyHitCollider(state);
            RestoreReplicaNativeVisuals(state);
            // Visibility is applied again after the native visuals are restored.
            ApplyEnemyVisibility(state);
            RestoreReplicaGlitchBeholsterVisuals(state);
            ScheduleReplicaBodyParts(state.actor);
        }

        /// <summary>
        /// Retires an old id on the client. It remembers its guid as dead, clears every pending
        /// queue for the id, buries it, and drops each per-enemy visual.
        /// </summary>
        private void RetireTransmogrifiedReplica(int oldId)
        {
            EnemyState oldState;
            bool known = enemyStates.TryGetValue(oldId, out oldState);
            string retiredGuid = known && oldState != null ? oldState.guid : null;
            byte[] pendingPacket;
            // The guid falls back to the pending spawn packet. This lookup has to come before
            // pendingEnemySpawns.Remove below, or that fallback is lost.
            if (string.IsNullOrEmpty(retiredGuid) && pendingEnemySpawns.TryGetValue(oldId, out pendingPacket))
                retiredGuid = EnemyGuidFromSpawnPacket(pendingPacket);
            RememberDeadEnemyGuid(oldId, retiredGuid);
            pendingEnemySpawns.Remove(oldId);
            NoteClientRoomClearTerminal(oldId, true);
            pendingToadieEvents.Remove(oldId);
            pendingEnemySpawnAt.Remove(oldId);
            pendingEnemyPoses.Remove(oldId);
            missingEnemyIds.Remove(oldId);
            BuryEnemyId(oldId);
            DropEnemyFlash(oldId, known && oldState != null ? oldState.actor : null);
            DropEnemyStatusVfx(oldId);
            DropReplicaBodyParts(oldId);
            DropEnemyLaser(oldId);
            DropMeduziRoot(oldId);
            DropBossActorVisual(oldId);
            RestoreLichCosmic(oldId);
            DropMimicBeam(oldId);
            DropDaggerReticles(oldId);
            DropTreadnaughtPresentation(oldId);
            DropBeholsterCharge(oldId);
            SilentRetireCompanionReplica(oldId, oldState, known);
        }

        // ----- enemy-vfx -----
        private static MethodInfo EnemyVfxPlayMethod()
        {
            // The installer and the transpiler both use this lookup, so the operand comparison
            // sees the same PlayVfx overload.
            return AccessTools.Method(typeof(AIAnimator), "PlayVfx", new Type[] { typeof(string), typeof(Vector2?), typeof(Vector2?), typeof(Vector2?) });
        }
        private static MethodInfo EnemyVfxStopMethod()
        {
            return AccessTools.Method(typeof(AIAnimator), "StopVfx", new Type[] { typeof(string) });
        }

        /// <summary>
        /// Resolves all five targets before patching any of them, and throws if one is missing.
        /// enemyVfxReady is set only after every patch succeeds, and EnemyVfxYieldFrameEvent does
        /// nothing until then.
        /// </summary>
        private void InstallEnemyVfxHooks(Harmony harmony)
        {
            MethodInfo play = EnemyVfxPlayMethod();
            MethodInfo stop = EnemyVfxStopMethod();
            MethodInfo preDeath = AccessTools.Method(typeof(AIAnimator), "OnPreDeath", new Type[] { typeof(Vector2) });
            MethodInfo frameEvents = AccessTools.Method(typeof(tk2dSpriteAnimator), "ProcessEvents",
                new Type[] { typeof(int), typeof(int), typeof(int) });
            MethodInfo warp = AccessTools.Method(typeof(tk2dSpriteAnimator), "WarpClipToLocalTime",
                new Type[] { typeof(tk2dSpriteAnimationClip), typeof(float), typeof(bool) });
            if (play == null || stop == null || preDeath == null || frameEvents == null || warp == null)
                throw new MissingMemberException("Enemy VFX hook targets");
            HarmonyMethod frame = new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyVfxFrameTranspiler");
            // The same transpiler is applied to both frame-event sites, so both must hold exactly
            // one PlayVfx call and one StopVfx call.
            harmony.Patch(frameEvents, transpiler: frame);
            harmony.Patch(warp, transpiler: frame);
            // PlayVfx and StopVfx share this finalizer, but they have different prefixes and
            // postfixes.
            HarmonyMethod callFinalizer = new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyVfxCallFinalizer");
            harmony.Patch(play,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyVfxPlayPrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyVfxPlayPostfix"),
                finalizer: callFinalizer);
            harmony.Patch(stop,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyVfxCallPrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyVfxStopPostfix"),
                finalizer: callFinalizer);
            harmony.Patch(preDeath,
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyVfxPreDeathPostfix"));
            enemyVfxReady = true;
            LogBoth("[enemy-vfx] hooks ready frameSites=2 frames=host trace=" +
                (EnemyVfxTraceAll() ? "all" : "budget"));
        }

        // Rebinds every PlayVfx/StopVfx call in the two animator frame-event sites to
        // EnemyVfxFramePlay/EnemyVfxFrameStop. Exactly one PlayVfx and one StopVfx must be found
        // per target body, or the patch fails with a named exception.
        public static IEnumerable<CodeInstruction> EnemyVfxFrameTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            MethodInfo play = EnemyVfxPlayMethod();
            MethodInfo stop = EnemyVfxStopMethod();
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int playSites = 0;
            int stopSites = 0;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction ins = code[i];
                // A callvirt can become a static call because the animator already on the stack
                // becomes the first argument of the replacement. EnemyVfxFramePlay and
                // EnemyVfxFrameStop take the animator first for this reason.
                if (ins.opcode != OpCodes.Callvirt && ins.opcode != OpCodes.Call) continue;
                // Each operand is compared with the MethodInfo found by the shared lookup, so only
                // the exact overloads are rewritten.
                if (Equals(ins.operand, (object)play))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "EnemyVfxFramePlay");
                    playSites++;
                }
                else if (Equals(ins.operand, (object)stop))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "EnemyVfxFrameStop");
                    stopSites++;
                }
            }
            if (playSites != 1 || stopSites != 1)
                throw new InvalidOperationException("Enemy VFX frame events in " +
                    (__originalMethod == null ? "?" : __originalMethod.Name) + " expected 1 PlayVfx + 1 StopVfx, found " +
                    playSites + "/" + stopSites);
            return code;
        }

        // Rebound frame-event calls land here. On a client the call may be yielded; otherwise it
        // runs inside the frame-event depth.
        public static void EnemyVfxFramePlay(
            AIAnimator animator, string name, Vector2? sourceNormal, Vector2? sourceVelocity, Vector2? position)
        {
            // Kind 1 marks a play event and kind 2 a stop event. When the event is yielded, the
            // real call and the note are both skipped.
            if (EnemyVfxYieldFrameEvent(animator, 1, name)) return;
            // The depth is raised around the real call and lowered in finally, even if PlayVfx
            // throws. The event is noted only after the call returns normally.
            enemyVfxFrameEventDepth++;
            try { animator.PlayVfx(name, sourceNormal, sourceVelocity, position); }
            finally { enemyVfxFrameEventDepth--; }
            EnemyVfxNoteFrameEvent(animator, 1, name);
        }

        public static void EnemyVfxFrameStop(AIAnimator animator, string name)
        {
            if (EnemyVfxYieldFrameEvent(animator, 2, name)) return;
            enemyVfxFrameEventDepth++;
            try { animator.StopVfx(name); }
            finally { enemyVfxFrameEventDepth--; }
            EnemyVfxNoteFrameEvent(animator, 2, name);
        }

        /// <summary>
        /// Returns true to suppress the event only when the hooks are ready and this plugin is a
        /// client in a started session. The name must be non-empty, and EnemyVfxClassify must
        /// return a non-negative id. A failure is reported and then returns false, so the animator
        /// runs its own VFX.
        /// </summary>
        private static bool EnemyVfxYieldFrameEvent(
            AIAnimator animator, byte kind, string name)
        {
            var plugin = Instance;
            if (plugin == null || !enemyVfxReady || !plugin.IsClient || !plugin.sessionStarted ||
                animator == null || string.IsNullOrEmpty(name)) return false;
            try
            {
                AIActor owner;
                int chainOwner;
                bool dying;
                string guid;
                // The call also passes whether enemyVfxCallDepth is above zero, and the
                // classification yields the owner, chain owner, dying flag and guid.
                int id = plugin.EnemyVfxClassify(animator, kind, name,
                    enemyVfxCallDepth > 0, out owner, out chainOwner, out dying, out guid);
                if (id < 0) return false;
                plugin.enemyVfxSuppressed++;
                // Each suppression is counted, but a trace line is written only when full tracing
                // is on.
                if (EnemyVfxTraceAll())
                    plugin.EnemyVfxTrace("frame side=C id=" + id + " guid=" + owner.EnemyGuid +
                        " kind=" + EnemyVfxKindName(kind) + " name=" + EnemyVfxToken(name) +
                        " tc=" + EnemyVfxClock() + " suppressed=1" +
                        (dying ? " dying=1" : "") +
                        (chainOwner > 0 ? " chain=" + chainOwner : ""));
                return true;
            }
            catch (Exception ex)
            {
                plugin.EnemyVfxCaptureFailed(ex);
                return false;
            }
        }
    }
}
