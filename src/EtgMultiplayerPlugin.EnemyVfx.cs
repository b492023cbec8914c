/*
 * Replicates enemy animator visual effects from host to clients. Patch hooks on AIAnimator (play,
 * stop and a kill-all before death) capture host events into a queue capped at 256 records. Each
 * record is keyed by network enemy id, a name hash and a child-animator chain depth, and the queue
 * is flushed as world packets of up to 32 records. The client decodes each packet and replays the
 * effect on its copy of the enemy, or on a recently dying body. Records whose enemy is not yet
 * known wait up to 1.5 seconds and are retried each tick in arrival order per id.
 * enemyVfxCallDepth marks nested patched calls, and enemyVfxReplayDepth keeps the client's own
 * replays from being captured again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Counts and traces animator frame events but never queues anything. It resolves the owner
        /// and enemy id the same way capture does.
        /// </summary>
        private static void EnemyVfxNoteFrameEvent(AIAnimator animator, byte kind, string name)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !enemyVfxReady || !p.sessionStarted || animator == null) return;
            try
            {
                AIActor owner = animator.aiActor;
                int chain = 0;
                // If the animator is not the actor's root animator, it is accepted only when it is
                // found strictly below the root in the ChildAnimator chain. A chain result of 0 or
                // -1 ends the call.
                if (owner == null || !ReferenceEquals(owner.aiAnimator, animator))
                {
                    if (owner == null) owner = animator.GetComponentInParent<AIActor>();
                    chain = EnemyVfxChainDepth(owner, animator);
                    if (chain <= 0) return;
                }
                bool dying = false;
                // A missing live id falls back to the dying-body map, so events fired during a
                // death animation are still counted.
                int id = p.EnemyIdForActor(owner);
                if (id < 0)
                {
                    id = p.EnemyVfxDyingIdFor(owner);
                    dying = id >= 0;
                }
                if (id < 0) return;
                p.enemyVfxFrameEvents++;
                if (EnemyVfxTraceAll())
                    p.EnemyVfxTrace("frame side=" + (p.IsClient ? "C" : "H") + " id=" + id + " guid=" + owner.EnemyGuid +
                        " kind=" + EnemyVfxKindName(kind) + " name=" + EnemyVfxToken(name) + " tc=" + EnemyVfxClock() + (dying ? " dying=1" : "") +
                        (chain > 0 ? " chain=" + chain : "") + (kind == 1 ? EnemyVfxPoolTrace(animator, name) : ""));
            }
            catch (Exception ex) { p.EnemyVfxCaptureFailed(ex); }
        }

        /// <summary>
        /// Pairs with EnemyVfxCallFinalizer. Every patched call raises the depth on entry and
        /// lowers it on exit, so a depth above 1 means this call runs inside another patched call.
        /// </summary>
        public static void EnemyVfxCallPrefix()
        {
            enemyVfxCallDepth++;
        }

        /// <summary>
        /// Copies the optional vectors into __state at entry, so the postfix receives the arguments
        /// as the caller passed them. It also raises the call depth like EnemyVfxCallPrefix.
        /// </summary>
        private static void EnemyVfxPlayPrefix(
            Vector2? sourceNormal, Vector2? sourceVelocity, Vector2? position,
            out EnemyVfxCallArgs __state)
        {
            enemyVfxCallDepth++;
            __state = new EnemyVfxCallArgs();
            __state.normal = sourceNormal;
            __state.velocity = sourceVelocity;
            __state.position = position;
        }

        /// <summary>
        /// Runs even when the patched method throws. It floors the depth at 0 and returns the
        /// caller's exception unchanged, so the exception still propagates.
        /// </summary>
        public static Exception EnemyVfxCallFinalizer(Exception __exception)
        {
            if (enemyVfxCallDepth > 0) enemyVfxCallDepth--;
            return __exception;
        }

        /// <summary>
        /// Host-only capture of a play event (kind 1). Unnamed plays are ignored because replay
        /// resolves effects by the hash of their name.
        /// </summary>
        private static void EnemyVfxPlayPostfix(AIAnimator __instance, string name, EnemyVfxCallArgs __state)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !enemyVfxReady || p.IsClient || !p.hosting || !p.sessionStarted || __instance == null ||
                string.IsNullOrEmpty(name)) return;
            try { p.CaptureEnemyVfx(__instance, 1, name, __state.normal, __state.velocity, __state.position); }
            catch (Exception ex) { p.EnemyVfxCaptureFailed(ex); }
        }

        /// <summary>
        /// Host-only capture of a stop event (kind 2). It carries no vectors.
        /// </summary>
        public static void EnemyVfxStopPostfix(AIAnimator __instance, string name)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !enemyVfxReady || p.IsClient || !p.hosting || !p.sessionStarted || __instance == null ||
                string.IsNullOrEmpty(name)) return;
            try
            {
                p.CaptureEnemyVfx(__instance, 2, name, null, null, null);
            }
            catch (Exception ex) { p.EnemyVfxCaptureFailed(ex); }
        }

        /// <summary>
        /// Captures a kill-all (kind 3) only for animators flagged to force-kill their VFX on
        /// pre-death. The record has no name.
        /// </summary>
        public static void EnemyVfxPreDeathPostfix(AIAnimator __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !enemyVfxReady || p.IsClient || !p.hosting || !p.sessionStarted || __instance == null ||
                !__instance.ForceKillVfxOnPreDeath) return;
            try { p.CaptureEnemyVfx(__instance, 3, null, null, null, null); }
            catch (Exception ex) { p.EnemyVfxCaptureFailed(ex); }
        }

        private void CaptureEnemyVfx(AIAnimator animator, byte kind, string name,
            Vector2? normal, Vector2? velocity, Vector2? position)
        {
            // Skips any call made while a replay is running, so effects replayed on this machine
            // are not queued as new events.
            if (enemyVfxReplayDepth > 0) return;
            bool frameEvent = enemyVfxFrameEventDepth > 0;
            AIActor owner;
            int chain;
            bool dying;
            string skip;
            // The nested flag comes from the call depth. Classify uses it to drop effects that
            // child animators play from inside another patched call.
            int id = EnemyVfxClassify(animator, kind, name, enemyVfxCallDepth > 1, out owner,
                out chain, out dying, out skip);
            if (id < 0)
            {
                EnemyVfxCountSkip(skip, owner, animator, kind, name, frameEvent);
                return;
            }
            EnemyVfxWire.Record record = new EnemyVfxWire.Record();
            record.id = (ushort)id;
            record.kind = kind;
            // A kill record has no name, so its hash is 0. The client never resolves a name for
            // kind 3.
            record.nameHash = kind == 3 ? 0U : EnemyVfxWire.HashName(name);
            record.hostMillis = EnemyVfxClock();
            if (kind == 1)
            {
                // Flag 1 marks an explicit world position. Values that fail EnemyVfxFinite are
                // left out rather than sent.
                if (position.HasValue && EnemyVfxFinite(position.Value))
                {
                    record.flags |= 1;
                    record.positionX = position.Value.x;
                    record.positionY = position.Value.y;
                }
                else if (!position.HasValue && EnemyVfxRootPoolsUnanchored(animator, name) &&
                    animator.specRigidbody != null)
                {
                    // Flag 8 applies when no position was given and the named root pools are
                    // unanchored. It sends the offset from the transform to the rigidbody centre
                    // instead of a world point. Example: centre (10.5, 4.25) with transform at
                    // (10, 4) sends (0.5, 0.25), which the client adds to its own transform
                    // position.
                    Vector2 pivot = animator.specRigidbody.UnitCenter;
                    Vector3 origin = animator.transform.position;
                    Vector2 delta = new Vector2(pivot.x - origin.x, pivot.y - origin.y);
                    if (EnemyVfxFinite(delta))
                    {
                        record.flags |= 8;
                        record.positionX = delta.x;
                        record.positionY = delta.y;
                    }
                }
                // Flag 2 marks a source normal and flag 4 a source velocity. Each is included only
                // when finite.
                if (normal.HasValue && EnemyVfxFinite(normal.Value))
                {
                    record.flags |= 2;
                    record.normalX = normal.Value.x;
                    record.normalY = normal.Value.y;
                }
                if (velocity.HasValue && EnemyVfxFinite(velocity.Value))
                {
                    record.flags |= 4;
                    record.velocityX = velocity.Value.x;
                    record.velocityY = velocity.Value.y;
                }
            }
            // The chain depth is packed into the flags, so the client can pick the same child
            // animator under its root.
            record.flags = EnemyVfxWire.WithChainDepth(record.flags, chain);
            if (!EnemyVfxWire.ValidRecord(record))
            {
                enemyVfxCaptureErrors++;
                return;
            }
            // When 256 records are already waiting for the next flush, further events are counted
            // as overflow and lost.
            if (enemyVfxQueue.Count >= 256)
            {
                enemyVfxOverflow++;
                return;
            }
            enemyVfxQueue.Add(record);
            enemyVfxCaptured++;
            if (frameEvent) enemyVfxCapturedFrame++;
            if (dying) enemyVfxCapturedDying++;
            // Without full tracing, a transmit line is written only while enemyVfxTraceLines is
            // below 48.
            if (EnemyVfxTraceAll() || enemyVfxTraceLines < 48)
                EnemyVfxTrace("tx id=" + id + " guid=" + owner.EnemyGuid + " kind=" +
                    EnemyVfxKindName(kind) + " name=" + EnemyVfxToken(name) + " src=" + (frameEvent ? "f" : "b") +
                    (dying ? " dying=1" : "") + (chain > 0 ? " chain=" + chain : "") + " flags=" + record.flags +
                    " ms=" + record.hostMillis + EnemyVfxVectorTrace(record) +
                    (kind == 1 ? EnemyVfxPoolTrace(animator, name) : ""));
        }

        /// <summary>
        /// Decides whether an event is sent. It returns the network id, or -1 with a skip reason.
        /// The order is: chain check, then exclusions, then name lookup, then id lookup.
        /// </summary>
        private int EnemyVfxClassify(AIAnimator animator, byte kind, string name,
            bool nested, out AIActor owner, out int chain, out bool dying, out string skip)
        {
            owner = animator.aiActor;
            chain = 0;
            dying = false;
            skip = null;
            if (owner == null || !ReferenceEquals(owner.aiAnimator, animator))
            {
                // Nested calls on non-root animators are skipped. Kill events are exempt from this
                // rule.
                if (kind != 3 && nested) { skip = "nested"; return -1; }
                if (owner == null) owner = animator.GetComponentInParent<AIActor>();
                chain = EnemyVfxChainDepth(owner, animator);
                if (chain <= 0) { skip = "child"; return -1; }
            }
            // Kill events bypass the exclusion and name checks because they carry no name.
            if (kind != 3 && EnemyVfxExcluded(owner, name)) { skip = "excluded"; return -1; }
            if (kind != 3 && !EnemyVfxNameKnown(animator, name)) { skip = "noName"; return -1; }
            int id = EnemyIdForActor(owner);
            if (id < 0)
            {
                id = EnemyVfxDyingIdFor(owner);
                dying = id >= 0;
            }
            // Ids above TrapOwnerFamily fall outside the networked range and are treated like
            // missing ids.
            if (id < 0 || id > TrapOwnerFamily) { skip = "unnetworked"; return -1; }
            return id;
        }

        /// <summary>
        /// Only the child, noName and unnetworked reasons reach the trace. Any reason other than
        /// the four named ones is counted as unnetworked.
        /// </summary>
        private void EnemyVfxCountSkip(string skip, AIActor owner, AIAnimator animator,
            byte kind, string name, bool frame)
        {
            if (skip == "nested") { enemyVfxSkipNested++; return; }
            if (skip == "excluded") { enemyVfxSkipExcluded++; return; }
            if (skip == "child") enemyVfxSkipChild++;
            else if (skip == "noName") enemyVfxSkipNoName++;
            else enemyVfxSkipUnnetworked++;
            if (EnemyVfxTraceAll())
                EnemyVfxTrace("skip reason=" + skip + " guid=" +
                    (owner != null ? owner.EnemyGuid : "-") + " kind=" + EnemyVfxKindName(kind) +
                    " name=" + EnemyVfxToken(name) + " src=" + (frame ? "f" : "b") +
                    (skip == "child" ? " path=" + EnemyVfxToken(animator.name) : "") +
                    " tc=" + EnemyVfxClock());
        }

        /// <summary>
        /// Returns the position of animator in the owner's ChildAnimator chain, from 0 for the root
        /// up to 7, or -1 if not found. The 8-step limit keeps a long or looping chain from
        /// stalling the walk.
        /// </summary>
        private static int EnemyVfxChainDepth(AIActor owner, AIAnimator animator)
        {
            if (owner == null || animator == null) return -1;
            AIAnimator current = owner.aiAnimator;
            for (int depth = 0; current != null && depth <= 7; depth++)
            {
                if (ReferenceEquals(current, animator)) return depth;
                current = current.ChildAnimator;
            }
            return -1;
        }

        /// <summary>
        /// Returns null when the chain is shorter than depth. The client then drops the record as a
        /// chain miss.
        /// </summary>
        private static AIAnimator EnemyVfxChainAt(AIAnimator root, int depth)
        {
            AIAnimator current = root;
            for (int i = 0; current != null && i < depth; i++) current = current.ChildAnimator;
            return current;
        }

        /// <summary>
        /// Runs each tick over every replicated enemy and every dying body, so despawned effects
        /// are cleared out of their pools.
        /// </summary>
        private void PruneReplicaVfxPools()
        {
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
                if (pair.Value != null) PruneVfxPools(pair.Value.actor);
            foreach (KeyValuePair<ushort, EnemyVfxDyingBody> pair in enemyVfxDying)
                PruneVfxPools(pair.Value.actor);
        }

        /// <summary>
        /// Walks the root animator and up to seven children. On each, it removes despawned
        /// instances from every named pool that has an effects list.
        /// </summary>
        private static void PruneVfxPools(AIActor actor)
        {
            if (actor == null) return;
            AIAnimator current = actor.aiAnimator;
            for (int depth = 0; current != null && depth <= 7; depth++)
            {
                if (current.OtherVFX != null)
                    for (int i = 0; i < current.OtherVFX.Count; i++)
                        if (current.OtherVFX[i] != null && current.OtherVFX[i].vfxPool != null &&
                            current.OtherVFX[i].vfxPool.effects != null)
                            current.OtherVFX[i].vfxPool.RemoveDespawnedVfx();
                current = current.ChildAnimator;
            }
        }

        /// <summary>
        /// Remembers a dying enemy under its id, so late effect events can still find the body. The
        /// entry for the same id is replaced if one exists.
        /// </summary>
        private void NoteEnemyVfxDying(int id, AIActor actor)
        {
            if (!IsClient && !hosting) return;
            if (actor == null || id < 0 || id > TrapOwnerFamily) return;
            // At 256 entries, expired bodies are pruned first. Only if the map is still full is
            // the entry with the earliest deadline evicted.
            if (enemyVfxDying.Count >= 256)
            {
                PruneEnemyVfxDying();
                if (enemyVfxDying.Count >= 256) EvictOldestEnemyVfxDying();
            }
            EnemyVfxDyingBody body = new EnemyVfxDyingBody();
            body.actor = actor;
            // The hold window is 18 scaled seconds for the AdvancedDraGun GUID and 8 for every
            // other enemy. It is measured from the time this method runs.
            float hold = actor.EnemyGuid == AdvancedDraGunEnemyGuid ? 18f : 8f;
            body.until = BraveTime.ScaledTimeSinceStartup + hold;
            enemyVfxDying[(ushort)id] = body;
            enemyVfxDyingNoted++;
            BossLightEnemyDying(actor);
        }

        /// <summary>
        /// Returns the body only inside its window. Expired entries are not removed here;
        /// PruneEnemyVfxDying does that.
        /// </summary>
        private AIActor EnemyVfxDyingBodyFor(ushort id)
        {
            EnemyVfxDyingBody body;
            if (!enemyVfxDying.TryGetValue(id, out body) || body.actor == null) return null;
            if (BraveTime.ScaledTimeSinceStartup > body.until) return null;
            return body.actor;
        }

        /// <summary>
        /// Finds the id by scanning for the same actor reference, ignoring expired entries. The
        /// scan is linear in the map size, which is at most 256.
        /// </summary>
        private int EnemyVfxDyingIdFor(AIActor actor)
        {
            if (actor == null || enemyVfxDying.Count == 0) return -1;
            float now = BraveTime.ScaledTimeSinceStartup;
            foreach (KeyValuePair<ushort, EnemyVfxDyingBody> pair in enemyVfxDying)
                if (ReferenceEquals(pair.Value.actor, actor) && now <= pair.Value.until) return pair.Key;
            return -1;
        }

        /// <summary>
        /// Collects stale keys into a reusable list first, because removing from a Dictionary while
        /// enumerating it throws. Stale means a destroyed actor or a passed deadline.
        /// </summary>
        private void PruneEnemyVfxDying()
        {
            if (enemyVfxDying.Count == 0) return;
            float now = BraveTime.ScaledTimeSinceStartup;
            enemyVfxDyingStale.Clear();
            foreach (KeyValuePair<ushort, EnemyVfxDyingBody> pair in enemyVfxDying)
                if (pair.Value.actor == null || now > pair.Value.until) enemyVfxDyingStale.Add(pair.Key);
            for (int i = 0; i < enemyVfxDyingStale.Count; i++) enemyVfxDying.Remove(enemyVfxDyingStale[i]);
            enemyVfxDyingStale.Clear();
        }

        /// <summary>
        /// Removes the entry with the smallest deadline. Because holds differ, this is not always
        /// the entry noted first. An empty map removes nothing.
        /// </summary>
        private void EvictOldestEnemyVfxDying()
        {
            bool found = false;
            ushort oldestId = 0;
            float oldestUntil = float.MaxValue;
            foreach (KeyValuePair<ushort, EnemyVfxDyingBody> pair in enemyVfxDying)
            {
                if (pair.Value.until < oldestUntil)
                {
                    oldestUntil = pair.Value.until;
                    oldestId = pair.Key;
                    found = true;
                }
            }
            if (found) enemyVfxDying.Remove(oldestId);
        }

        /// <summary>
        /// Marks effects that are never sent: every effect for the Meduzi muzzle GUID and for a
        /// further fixed GUID. For AdvancedDraGun, every effect except four named shakes is
        /// excluded. Also excluded are mimic intro shots and two Cannonbalrog eye effects.
        /// </summary>
        private static bool EnemyVfxExcluded(AIActor actor, string name)
        {
            if (actor.EnemyGuid == MeduziMuzzleGuid) return true;
            if (actor.EnemyGuid == "465da2bb086a4a88a803f79fe3a27677") return true;
            if (actor.EnemyGuid == AdvancedDraGunEnemyGuid)
                return name != "roar_shake" && name != "death_small_shake" &&
                    name != "death_big_shake" && name != "death_slow_shake";
            if (name == "intro_shoot" && HasMimicIntro(actor)) return true;
            if ((name == "eyeflash" || name == "shoot_vfx") && actor.EnemyGuid == CannonbalrogEyeGuid) return true;
            return false;
        }

        /// <summary>
        /// Looks for the name among named VFX pools and named screen shakes, starting at the given
        /// animator and walking up to seven children.
        /// </summary>
        private static bool EnemyVfxNameKnown(AIAnimator root, string name)
        {
            AIAnimator current = root;
            for (int depth = 0; current != null && depth < 8; depth++)
            {
                if (current.OtherVFX != null)
                    for (int i = 0; i < current.OtherVFX.Count; i++)
                        if (current.OtherVFX[i] != null && current.OtherVFX[i].name == name) return true;
                if (current.OtherScreenShake != null)
                    for (int i = 0; i < current.OtherScreenShake.Count; i++)
                        if (current.OtherScreenShake[i] != null && current.OtherScreenShake[i].name == name) return true;
                current = current.ChildAnimator;
            }
            return false;
        }

        /// <summary>
        /// Maps a received hash back to a name over the same chain that EnemyVfxNameKnown searches.
        /// It returns null when nothing matches, or when two different names share the hash;
        /// several pools with the same name are not ambiguous.
        /// </summary>
        private static string EnemyVfxResolveName(AIAnimator root, uint hash)
        {
            string match = null;
            AIAnimator current = root;
            for (int depth = 0; current != null && depth < 8; depth++)
            {
                if (current.OtherVFX != null)
                    for (int i = 0; i < current.OtherVFX.Count; i++)
                    {
                        AIAnimator.NamedVFXPool pool = current.OtherVFX[i];
                        if (pool == null || string.IsNullOrEmpty(pool.name)) continue;
                        if (EnemyVfxWire.HashName(pool.name) != hash) continue;
                        if (match != null && match != pool.name) return null;
                        match = pool.name;
                    }
                if (current.OtherScreenShake != null)
                    for (int i = 0; i < current.OtherScreenShake.Count; i++)
                    {
                        AIAnimator.NamedScreenShake shake = current.OtherScreenShake[i];
                        if (shake == null || string.IsNullOrEmpty(shake.name)) continue;
                        if (EnemyVfxWire.HashName(shake.name) != hash) continue;
                        if (match != null && match != shake.name) return null;
                        match = shake.name;
                    }
                current = current.ChildAnimator;
            }
            return match;
        }

        /// <summary>
        /// Checks only this animator, not its children. It is true when at least one pool has the
        /// name and none of those pools has an anchorTransform.
        /// </summary>
        private static bool EnemyVfxRootPoolsUnanchored(AIAnimator animator, string name)
        {
            if (animator == null || animator.OtherVFX == null) return false;
            bool found = false;
            for (int i = 0; i < animator.OtherVFX.Count; i++)
            {
                AIAnimator.NamedVFXPool pool = animator.OtherVFX[i];
                if (pool == null || pool.name != name) continue;
                if (pool.anchorTransform != null) return false;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Rejects NaN, infinities and magnitudes above 100000 on either axis. Values outside this
        /// range are not written into records.
        /// </summary>
        private static bool EnemyVfxFinite(Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && Math.Abs(value.x) <= 100000f &&
                !float.IsNaN(value.y) && !float.IsInfinity(value.y) && Math.Abs(value.y) <= 100000f;
        }

        /// <summary>
        /// Environment.TickCount is in milliseconds and wraps. The unchecked difference in the
        /// replay trace stays correct across the wrap. Example: host 4294967000, now 200 gives a
        /// difference of 496.
        /// </summary>
        private static uint EnemyVfxClock()
        {
            return unchecked((uint)Environment.TickCount);
        }

        /// <summary>
        /// Called by the host to send queued records. Dying entries are pruned first, even when the
        /// queue is empty.
        /// </summary>
        private void FlushEnemyVfx()
        {
            PruneEnemyVfxDying();
            if (enemyVfxQueue.Count == 0) return;
            int sent = 0;
            while (sent < enemyVfxQueue.Count)
            {
                // Splits the queue into packets of at most 32 records. Example: 70 records go out
                // as 32, 32 and 6, each with its own sequence number.
                int chunk = Math.Min(32, enemyVfxQueue.Count - sent);
                for (int i = 0; i < chunk; i++) enemyVfxChunk[i] = enemyVfxQueue[sent + i];
                uint sequence = ++enemyVfxSequence;
                // Sequence 0 is skipped when the counter wraps, so every packet carries a non-zero
                // sequence.
                if (sequence == 0) sequence = ++enemyVfxSequence;
                byte[] packet = EnemyVfxWire.Build(enemyVfxChunk, 0, chunk, sequence, WireRevision);
                if (packet == null || !BroadcastWorldPacket(packet))
                {
                    enemyVfxSendFailed += chunk;
                    // Do not requeue: playback is irreproducible after its live window.
                }
                else { enemyVfxSent += chunk; enemyVfxBatches++; }
                sent += chunk;
            }
            // The whole queue is cleared after one pass, whether each chunk was sent or failed.
            enemyVfxQueue.Clear();
        }

        /// <summary>
        /// Client side. The packet must match WireRevision, or the whole packet is counted invalid.
        /// A record that fails to read is counted invalid and skipped while the rest are still
        /// read.
        /// </summary>
        private void HandleEnemyVfx(byte[] data)
        {
            if (!IsClient) return;
            if (!EnemyVfxWire.Valid(data, WireRevision)) { enemyVfxInvalid++; return; }
            int count = EnemyVfxWire.Count(data);
            for (int i = 0; i < count; i++)
            {
                EnemyVfxWire.Record record;
                if (!EnemyVfxWire.TryRead(data, i, out record)) { enemyVfxInvalid++; continue; }
                enemyVfxReceived++;
                // If the same enemy already has waiting records, the new one is queued behind them
                // so order is kept per id. Otherwise it replays at once and is queued only if the
                // enemy is not yet known (result 1).
                if (EnemyVfxHasPending(record.id) || ReplayEnemyVfx(record, false) == 1)
                    QueueEnemyVfx(record);
            }
        }

        private bool EnemyVfxHasPending(ushort id)
        {
            for (int i = 0; i < enemyVfxPending.Count; i++)
                if (enemyVfxPending[i].record.id == id) return true;
            return false;
        }

        /// <summary>
        /// Each pending record expires 1.5 unscaled seconds after it is queued. At 256 pending
        /// records, every waiting record for this id is dropped along with the new one, and each is
        /// counted as overflow.
        /// </summary>
        private void QueueEnemyVfx(EnemyVfxWire.Record record)
        {
            if (enemyVfxPending.Count >= 256)
            {
                for (int i = enemyVfxPending.Count - 1; i >= 0; i--)
                    if (enemyVfxPending[i].record.id == record.id)
                    {
                        EnemyVfxDropOverflow(enemyVfxPending[i].record);
                        enemyVfxPending.RemoveAt(i);
                    }
                EnemyVfxDropOverflow(record);
                return;
            }
            EnemyVfxPending pending = new EnemyVfxPending();
            pending.record = record;
            pending.expiresAt = Time.unscaledTime + 1.5f;
            enemyVfxPending.Add(pending);
            enemyVfxQueued++;
        }

        private void EnemyVfxDropOverflow(EnemyVfxWire.Record record)
        {
            enemyVfxPendingOverflow++;
            if (EnemyVfxTraceAll())
                EnemyVfxTrace("drop reason=overflow id=" + record.id + " kind=" + EnemyVfxKindName(record.kind) +
                    " ms=" + record.hostMillis);
        }

        /// <summary>
        /// Returns 0 when the record was applied, 1 when the enemy is unknown but not tombstoned
        /// (so it may still arrive), and 2 when the record is dropped for good.
        /// </summary>
        private int ReplayEnemyVfx(EnemyVfxWire.Record record, bool late)
        {
            EnemyState state;
            // The live replica comes first; a dying body inside its hold window is the fallback.
            AIActor actor = enemyStates.TryGetValue(record.id, out state) && state != null ? state.actor : null;
            bool dying = false;
            if (actor == null)
            {
                actor = EnemyVfxDyingBodyFor(record.id);
                dying = actor != null;
            }
            AIAnimator animator = actor != null ? actor.aiAnimator : null;
            if (animator == null)
            {
                // A tombstoned id means the enemy is gone, so waiting would never succeed.
                if (!IsEnemyTombstoned(record.id)) return 1;
                enemyVfxGone++;
                if (EnemyVfxTraceAll())
                    EnemyVfxTrace("drop reason=gone id=" + record.id + " kind=" + EnemyVfxKindName(record.kind) +
                        " ms=" + record.hostMillis + " tc=" + EnemyVfxClock());
                return 2;
            }
            int chain = EnemyVfxWire.ChainDepth(record.flags);
            AIAnimator target = EnemyVfxChainAt(animator, chain);
            if (target == null)
            {
                enemyVfxUnresolved++;
                if (EnemyVfxTraceAll() || enemyVfxTraceLines < 48)
                    EnemyVfxTrace("drop reason=chain id=" + record.id + " guid=" + actor.EnemyGuid +
                        " kind=" + EnemyVfxKindName(record.kind) + " chain=" + chain + " ms=" + record.hostMillis);
                return 2;
            }
            // A kill destroys every live effect in the target animator's own pools. Child
            // animators are not included, and no name lookup is made.
            if (record.kind == 3)
            {
                if (target.OtherVFX != null)
                    for (int i = 0; i < target.OtherVFX.Count; i++)
                        if (target.OtherVFX[i] != null && target.OtherVFX[i].vfxPool != null &&
                            target.OtherVFX[i].vfxPool.effects != null)
                            target.OtherVFX[i].vfxPool.DestroyAll();
                enemyVfxKilled++;
                if (dying) enemyVfxDyingReplays++;
                if (EnemyVfxTraceAll() || enemyVfxTraceLines < 48)
                    EnemyVfxTrace("replay id=" + record.id + " guid=" + actor.EnemyGuid + " kind=kill" +
                        " ms=" + record.hostMillis + " tc=" + EnemyVfxClock() + " late=" + (late ? 1 : 0) +
                        (dying ? " dying=1" : "") + (chain > 0 ? " chain=" + chain : ""));
                return 0;
            }
            string vfxName = EnemyVfxResolveName(target, record.nameHash);
            if (vfxName == null)
            {
                enemyVfxUnresolved++;
                if (EnemyVfxTraceAll() || enemyVfxTraceLines < 48)
                    EnemyVfxTrace("drop reason=unresolved id=" + record.id + " guid=" + actor.EnemyGuid +
                        " kind=" + EnemyVfxKindName(record.kind) + " hash=" + record.nameHash.ToString("x8"));
                return 2;
            }
            // The flag bits rebuild the optional vectors exactly as the host set them.
            Vector2? normal = (record.flags & 2) != 0
                ? new Vector2(record.normalX, record.normalY) : (Vector2?)null;
            Vector2? velocity = (record.flags & 4) != 0
                ? new Vector2(record.velocityX, record.velocityY) : (Vector2?)null;
            Vector2? position = null;
            if ((record.flags & 1) != 0)
                position = new Vector2(record.positionX, record.positionY);
            else if ((record.flags & 8) != 0 && EnemyVfxRootPoolsUnanchored(target, vfxName))
            {
                Vector3 origin = target.transform.position;
                position = new Vector2(origin.x + record.positionX, origin.y + record.positionY);
            }
            // Raises the replay depth around the animator calls, so capture ignores anything they
            // trigger. The finally block restores it even after an exception.
            enemyVfxReplayDepth++;
            try
            {
                if (record.kind == 1)
                {
                    target.PlayVfx(vfxName, normal, velocity, position);
                    AIAnimator current = target;
                    for (int depth = 0; current != null && depth <= 7; depth++)
                    {
                        // After playing, each spawned object of every pool with this name is
                        // tagged. The walk covers the target and up to seven children. The tag is
                        // an EnemyVfxPoolReference holding the spawned list read through
                        // reflection.
                        foreach (AIAnimator.NamedVFXPool pool in current.OtherVFX)
                        {
                            if (pool.name != vfxName) continue;
                            VFXPool effectPool = pool.vfxPool;
                            foreach (VFXComplex effect in effectPool.effects)
                            {
                                List<GameObject> spawned = (List<GameObject>)
                                    EnemyVfxPoolReference.SpawnedObjects.GetValue(effect);
                                for (int i = 0; i < spawned.Count; i++)
                                {
                                    GameObject spawn = spawned[i];
                                    if (spawn == null) continue;
                                    EnemyVfxPoolReference reference = spawn.GetComponent<EnemyVfxPoolReference>();
                                    if (reference == null) reference = spawn.AddComponent<EnemyVfxPoolReference>();
                                    reference.references = spawned;
                                }
                            }
                        }
                        current = current.ChildAnimator;
                    }
                }
                else target.StopVfx(vfxName);
            }
            catch (Exception ex)
            {
                // Any exception during play, stop or tagging drops the record with result 2, so it
                // is not retried.
                enemyVfxFailed++;
                if (EnemyVfxTraceAll() || enemyVfxTraceLines < 48)
                    EnemyVfxTrace("drop reason=failed id=" + record.id + " name=" + EnemyVfxToken(vfxName) +
                        " error=" + ex.GetType().Name + ":" + EnemyVfxToken(ex.Message));
                return 2;
            }
            finally { enemyVfxReplayDepth--; }
            enemyVfxReplayed++;
            if (dying) enemyVfxDyingReplays++;
            if (EnemyVfxTraceAll() || enemyVfxTraceLines < 48)
            {
                uint now = EnemyVfxClock();
                EnemyVfxTrace("replay id=" + record.id + " guid=" + actor.EnemyGuid + " kind=" +
                    EnemyVfxKindName(record.kind) + " name=" + EnemyVfxToken(vfxName) +
                    " flags=" + record.flags + " ms=" + record.hostMillis + " tc=" + now +
                    " lat=" + unchecked((int)(now - record.hostMillis)) + " late=" + (late ? 1 : 0) +
                    (dying ? " dying=1" : "") + (chain > 0 ? " chain=" + chain : "") +
                    EnemyVfxVectorTrace(record) +
                    (record.kind == 1 ? EnemyVfxPoolTrace(target, vfxName) : ""));
            }
            return 0;
        }

        /// <summary>
        /// Per-tick upkeep: expire dying bodies, prune pools, retry pending records, then log the
        /// summary.
        /// </summary>
        private void TickEnemyVfx()
        {
            PruneEnemyVfxDying();
            PruneReplicaVfxPools();
            if (enemyVfxPending.Count > 0)
            {
                float now = Time.unscaledTime;
                enemyVfxWaitingIds.Clear();
                for (int i = 0; i < enemyVfxPending.Count; i++)
                {
                    EnemyVfxPending pending = enemyVfxPending[i];
                    // Expired records are removed in place, and i is decremented so the next
                    // element is not skipped.
                    if (now > pending.expiresAt)
                    {
                        enemyVfxExpired++;
                        if (EnemyVfxTraceAll())
                            EnemyVfxTrace("drop reason=expired id=" + pending.record.id + " kind=" +
                                EnemyVfxKindName(pending.record.kind) + " ms=" + pending.record.hostMillis);
                        enemyVfxPending.RemoveAt(i);
                        i--;
                        continue;
                    }
                    // Once one record for an id has waited (result 1), later records for that id
                    // are not tried this tick. This keeps them from replaying ahead of it.
                    if (enemyVfxWaitingIds.Contains(pending.record.id)) continue;
                    int result = ReplayEnemyVfx(pending.record, true);
                    if (result == 1) enemyVfxWaitingIds.Add(pending.record.id);
                    else enemyVfxPending.RemoveAt(i--);
                }
            }
            LogEnemyVfxSummary();
        }

        /// <summary>
        /// Discards all queued, pending, waiting and dying data. The counters are not reset.
        /// </summary>
        private void ClearEnemyVfx()
        {
            enemyVfxQueue.Clear();
            enemyVfxPending.Clear();
            enemyVfxWaitingIds.Clear();
            enemyVfxDying.Clear();
        }
    }
}
