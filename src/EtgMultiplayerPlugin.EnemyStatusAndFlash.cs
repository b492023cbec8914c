/*
 * Keeps enemy visuals on a client in step with the host: it replays shard bursts that were waiting
 * for their target, publishes spawn positions once the physics step has settled, and sends or
 * applies per-enemy status flags, override tint and damage-flash cues. On the host, Harmony
 * postfixes feed spawned actors through TrackEnemySpawnPosition and
 * CompletePendingEnemySpawnPositions into PublishEnemySpawnPosition. TickEnemyStatus samples each
 * enemy through ReadEnemyStatus and FlashSeqOf and batches 16-byte records through
 * SendEnemyStatusPacket. On clients, HandleEnemyStatus orders incoming records by sequence and
 * hands flash cues to ReceiveEnemyFlashSequence, and TickEnemyFlash paints the short white cue.
 * Both sides share enemyStates as the map from wire id to actor.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Retries each pending shard burst once per call until it replays, expires or turns out to
        /// be null. Successful replays are traced as late arrivals and removed; records that still
        /// cannot replay stay queued for the next call.
        /// </summary>
        private void TickEnemyShardFx()
        {
            if (shardBurstPending.Count == 0) return;
            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt on the current index never shifts an entry that has not
            // been visited yet.
            for (int i = shardBurstPending.Count - 1; i >= 0; i--)
            {
                EnemyShardBurstRecord record = shardBurstPending[i];
                if (record == null)
                {
                    shardBurstPending.RemoveAt(i);
                    continue;
                }
                // Expiry is measured on unscaled time, so pausing or slowing the game does not
                // keep a stale burst alive; an expired record counts as dropped, not replayed.
                if (now > record.expiresAt)
                {
                    shardBurstPending.RemoveAt(i);
                    shardDropped++;
                    continue;
                }
                // A failed replay leaves the record in place, to be tried again on a later tick
                // until expiresAt passes.
                if (!ReplayShardRecord(record, false)) continue;
                if (CanTraceShard())
                {
                    ShardTrace("rx-late id=" + record.id + " guid="
                        + ShardGuidFor(record.id) + " cluster="
                        + record.cluster + " object=" + record.objectIndex
                        + " hframe=" + record.hostFrame + " ok=1 pending=0 tc=" + ShardClock());
                }
                shardBurstPending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Resets all capture and replay bookkeeping at once, so a capture left open cannot attach
        /// ids from an earlier session to new bursts.
        /// </summary>
        private void ClearEnemyShardFx()
        {
            shardCaptureActive = false;
            shardCaptureOwner = null;
            shardDeathWireIds.Clear();
            shardCaptureBeforeIds.Clear();
            shardBurstBatch.Clear();
            shardBurstPending.Clear();
        }

        // Diagnostic counters; zero without a live instance.
        public static long ShardFxBurstsCaptured { get { return Instance != null ? Instance.shardBurstsCaptured : 0; } }
        public static long ShardFxRecordsSent { get { return Instance != null ? Instance.shardRecordsSent : 0; } }
        public static long ShardFxRecordsReceived { get { return Instance != null ? Instance.shardRecordsReceived : 0; } }
        public static long ShardFxReplays { get { return Instance != null ? Instance.shardReplays : 0; } }
        public static long ShardFxReplayMissing { get { return Instance != null ? Instance.shardReplayMissing : 0; } }
        public static long ShardFxDropped { get { return Instance != null ? Instance.shardDropped : 0; } }
        public static int ShardFxReplayFrameMax { get { return Instance != null ? Instance.shardReplayFrameMax : 0; } }
        public static long ShardFxInvalid { get { return Instance != null ? Instance.shardInvalid : 0; } }
        public static long ShardFxCapTruncated { get { return Instance != null ? Instance.shardCapTruncated : 0; } }
        /// <summary>
        /// These three sizes are constants and do not read instance state, so unlike the counters
        /// above they are non-zero even when no instance exists.
        /// </summary>
        public static int ShardFxRecordSize { get { return 28; } }
        public static int ShardFxRecordMax { get { return 41; } }
        public static int ShardFxHeaderSize { get { return 8; } }


        /// <summary>
        /// Emits at most 24 summary lines per instance, because shardBurstLogLines is never reset
        /// here; later calls return at once.
        /// </summary>
        private void LogEnemyShardFx()
        {
            if (shardBurstLogLines >= 24L) return;
            shardBurstLogLines++;
            LogBoth("SHARD-FX captured=" + shardBurstsCaptured
                + " sent=" + shardRecordsSent + " recv=" + shardRecordsReceived
                + " replay=" + shardReplays + " missing=" + shardReplayMissing
                + " dropped=" + shardDropped + " invalid=" + shardInvalid);
        }

        /// <summary>
        /// Hooks two points: the spawn handler that creates an enemy on another's death, and the
        /// physics engine's LateUpdate, which gives a point after each physics pass where deferred
        /// spawn positions can be finished.
        /// </summary>
        private void InstallEnemySpawnPositionHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(SpawnEnemyOnDeath), "HandleSpawn",
                    new Type[] { typeof(AIActor) }),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemySpawnPositionPostfix"));

            harmony.Patch(
                AccessTools.Method(typeof(PhysicsEngine), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemySpawnPhysicsPostfix"));
        }

        /// <summary>
        /// Harmony binds postfix arguments by parameter name, so spawnedActor must keep the name
        /// the patched HandleSpawn uses, or the actor will not be passed in. Only a hosting,
        /// started session with a real actor goes on to tracking.
        /// </summary>
        public static void EnemySpawnPositionPostfix(AIActor spawnedActor)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.hosting || !p.sessionStarted || spawnedActor == null)
                return;
            p.TrackEnemySpawnPosition(spawnedActor);
        }

        /// <summary>
        /// Runs after every physics LateUpdate. Outside a hosted, started session it empties the
        /// pending list, so actors queued under an earlier session are never published later.
        /// </summary>
        public static void EnemySpawnPhysicsPostfix()
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null)
                return;
            if (!p.hosting || !p.sessionStarted)
            {
                p.pendingEnemySpawnPositions.Clear();
                return;
            }
            p.CompletePendingEnemySpawnPositions();
        }

        /// <summary>
        /// An actor that still has imparted pixels to move has not reached its final spot, so
        /// publishing now would send a position the physics step is about to change; such actors
        /// wait for CompletePendingEnemySpawnPositions.
        /// </summary>
        private void TrackEnemySpawnPosition(AIActor actor)
        {
            if (actor.specRigidbody.ImpartedPixelsToMove != IntVector2.Zero)
            {
                pendingEnemySpawnPositions.Add(actor);
                return;
            }

            PublishEnemySpawnPosition(actor);
        }

        /// <summary>
        /// Walks backwards so RemoveAt is safe. Destroyed or disabled actors are dropped without
        /// publishing, actors still being pushed stay queued, and settled actors are published and
        /// removed.
        /// </summary>
        private void CompletePendingEnemySpawnPositions()
        {
            for (int i = pendingEnemySpawnPositions.Count - 1; i >= 0; i--)
            {
                AIActor actor = pendingEnemySpawnPositions[i];
                if (actor == null || actor.specRigidbody == null ||
                    !actor.specRigidbody.isActiveAndEnabled)
                {
                    pendingEnemySpawnPositions.RemoveAt(i);
                    continue;
                }
                if (actor.specRigidbody.ImpartedPixelsToMove != IntVector2.Zero)
                    continue;

                PublishEnemySpawnPosition(actor);
                pendingEnemySpawnPositions.RemoveAt(i);
            }
        }

        /// <summary>
        /// Publishes only when the actor is registered under an id and that id's state still points
        /// at this same actor, so a recycled id does not receive another actor's position.
        /// </summary>
        private void PublishEnemySpawnPosition(AIActor actor)
        {
            int id;
            if (!TryFindEnemyActor(actor, out id))
                return;
            EnemyState state;
            if (!enemyStates.TryGetValue(id, out state) ||
                state == null || state.actor != actor)
                return;

            Vector3 position = actor.transform.position;
            // An exact match with the last published position is skipped, to avoid sending a
            // duplicate definition for an actor that did not move.
            if (state.hasPublishedPosition &&
                position.x == state.publishedPosition.x &&
                position.y == state.publishedPosition.y &&
                position.z == state.publishedPosition.z)
                return;

            // Setting prev and net together makes both stored positions equal the new spot before
            // the definition is built and broadcast from this state.
            state.prev = state.net = position;
            BroadcastWorldPacket(BuildEnemyDefinition(id, state));
        }
        // Reads the actor's status flags and its current override tint.
        private static void ReadEnemyStatus(AIActor actor, out byte flags, out Color tint)
        {
            flags = 0;
            // With a null actor the result is flags 0 and white with zero alpha, which the host's
            // change test treats like any other sample.
            tint = new Color(1f, 1f, 1f, 0f);
            if (actor == null) return;
            tint = actor.CurrentOverrideColor;
            // An exception here is swallowed, so flags can hold only the bits set before the
            // failing check.
            try
            {
                if (actor.HasSourcedOverrideColor(StatusIdentifiers[0])) flags |= 4;
                if (actor.HasSourcedOverrideColor(StatusIdentifiers[1])) flags |= 2;
                if (actor.HasSourcedOverrideColor(StatusIdentifiers[2])) flags |= 1;
                if (actor.HasSourcedOverrideColor(StatusIdentifiers[3])) flags |= 8;
            }
            catch (Exception) { }
            // Any other override source besides "base" counts as a status tint.
            try
            {
                // The catch-all bit 16 is considered only when no known status bit is set and the
                // tint is visible, so it never sits alongside bits 1 to 8.
                if (flags == 0 && tint.a > 0f)
                {
                    List<string> sources = actor.m_overrideColorSources;
                    if (sources != null)
                        for (int i = 0; i < sources.Count; i++)
                        {
                            string source = sources[i];
                            if (!string.IsNullOrEmpty(source) && source != "base")
                            {
                                flags |= 1 << 4;
                                break;
                            }
                        }
                }
            }
            catch (Exception) { }
            // Stunned has no override colour, so derive it from the extant stun VFX.
            if (actor.behaviorSpeculator != null &&
                actor.behaviorSpeculator.m_extantStunVFX != null)
                flags |= 1 << 5;
            // Only a fire effect registered as "green_fire" sets this bit; other effect types
            // under that name are ignored.
            if (actor.GetEffect("green_fire") is GameActorFireEffect) flags |= 1 << 6;
            List<GameActorEffect> activeEffects = actor.m_activeEffects;
            List<RuntimeGameActorEffectData> activeEffectData = actor.m_activeEffectData;
            // m_activeEffects and m_activeEffectData are read as parallel lists by index; the loop
            // stops if the data list is shorter, rather than reading past its end.
            if (activeEffects != null && activeEffectData != null)
                for (int i = 0; i < activeEffects.Count; i++)
                {
                    if (i >= activeEffectData.Count) break;
                    AIActorDebuffEffect debuff = activeEffects[i] as AIActorDebuffEffect;
                    if (debuff == null || activeEffectData[i] == null ||
                        activeEffectData[i].instanceOverheadVFX == null)
                        continue;
                    // A debuff matches only when its overhead VFX is the same object as the wolf
                    // debuff's overhead VFX, and the first match ends the scan.
                    AIActorDebuffEffect wolf = WolfDebuffVisualEffect();
                    if (wolf != null && wolf.OverheadVFX != null &&
                        debuff.OverheadVFX == wolf.OverheadVFX)
                    {
                        flags |= 1 << 7;
                        break;
                    }
                }
        }

        // Host: publish changed status tint on a ~0.1s cadence, and a heartbeat
        // every second per actor in case the one datagram is lost.
        private void TickEnemyStatus(float dt)
        {
            // When no session is running, any leftover pending or last-sent status is cleared
            // once, so a new session starts without stale baselines.
            if (!sessionStarted)
            {
                if (enemyStatusPending.Count > 0 || enemyStatusLastSent.Count > 0)
                    ResetEnemyStatusState();
                return;
            }
            // The client side sends nothing; it advances deferred status, sparks and flashes, then
            // re-anchors status VFX to the mirrored actors every frame.
            if (!hosting)
            {
                TickPendingEnemyStatus(dt);
                TickBurningSparks(BraveTime.DeltaTime);
                TickEnemyFlash(dt);
                foreach (KeyValuePair<int, EnemyStatusVfx> pair in enemyStatusVfxByEntity)
                {
                    EnemyState state;
                    if (!enemyStates.TryGetValue(pair.Key, out state) ||
                        state.actor == null) continue;
                    AIActor actor = state.actor;
                    // The stun VFX follows the sprite's top centre but keeps its own z, so its
                    // draw depth does not change as it moves.
                    if (pair.Value.stunVfx != null)
                        pair.Value.stunVfx.transform.position =
                            actor.sprite.WorldTopCenter.ToVector3ZUp(pair.Value.stunVfx.transform.position.z);
                    bool attached = false;
                    tk2dBaseSprite indicator = pair.Value.debuffVfx;
                    if (indicator != null)
                    {
                        // Defaults to the actor's transform position and, when a hitbox exists,
                        // uses the hitbox top centre snapped to a 0.0625 grid instead; the
                        // indicator is hidden while the actor is gone.
                        Vector2 pos = actor.transform.position.XY();
                        if (actor.specRigidbody != null &&
                            actor.specRigidbody.HitboxPixelCollider != null)
                            pos = actor.specRigidbody.HitboxPixelCollider.UnitTopCenter.Quantize(0.0625f);
                        indicator.transform.position = pos;
                        indicator.renderer.enabled = !actor.IsGone;
                        attached = true;
                    }
                    for (int i = 0; i < pair.Value.objects.Count; i++)
                    {
                        GameObject behind = pair.Value.objects[i];
                        if (behind == null) continue;
                        // objects and identifiers are read as parallel lists; each effect's
                        // PlaysVFXOnActor picks the hitbox bottom centre, otherwise the top
                        // centre.
                        GameActorEffect effect = StatusEffectFor(pair.Value.identifiers[i]);
                        Vector2 point = actor.transform.position.XY();
                        if (actor.specRigidbody != null &&
                            actor.specRigidbody.HitboxPixelCollider != null)
                            point = (effect.PlaysVFXOnActor
                                ? actor.specRigidbody.HitboxPixelCollider.UnitBottomCenter
                                : actor.specRigidbody.HitboxPixelCollider.UnitTopCenter).Quantize(0.0625f);
                        behind.transform.position = point;
                        behind.GetComponent<tk2dBaseSprite>().renderer.enabled = !actor.IsGone;
                        attached = true;
                    }
                    // The sprite's z depth is refreshed only when some VFX was moved this frame.
                    if (attached && actor.sprite != null)
                        actor.sprite.UpdateZDepth();
                }
                return;
            }
            TickEnemyFlash(dt);

            enemyStatusRefreshTimer += dt;
            enemyStatusTimer += dt;
            // Poll fast while a status tint is running, then back off
            // once every enemy is clear — a slow steady cadence, fast only when
            // visual state is actually in flux.
            float interval = enemyStatusActive ? EnemyStatusFastInterval : 0.1f;
            if (enemyStatusTimer < interval) return;
            enemyStatusTimer = 0f;

            // Once a full second has built up, this pass resends every live enemy even if nothing
            // changed, serving as the heartbeat.
            bool refresh = enemyStatusRefreshTimer >= 1f;
            if (refresh) enemyStatusRefreshTimer = 0f;
            // With no enemies and no remembered sends there is nothing to change or refresh.
            if (enemyStates.Count == 0 && enemyStatusLastSent.Count == 0) return;

            byte[] packet = enemyStatusRecordScratch;
            int allocated = 0;
            bool anyActive = false;
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
            {
                try
                {
                    AIActor actor = pair.Value.actor;
                    if (actor == null || actor.healthHaver == null ||
                        actor.healthHaver.IsDead) continue;
                    byte flags;
                    Color tint;
                    ReadEnemyStatus(actor, out flags, out tint);
                    if (flags != 0) anyActive = true;

                    EnemyStatusSample sent;
                    // The tint lingers past a status ending (it fades last),
                    // so detect the transition and keep refreshing.
                    int flashCollider;
                    byte flashSeq = FlashSeqOf(pair.Key, out flashCollider);
                    // A record counts as changed if none was sent before, the flash cue or its
                    // collider differs, the flags differ, or any tint channel moved by more than
                    // 0.02. For example, red going from 0.50 to 0.51 is not a change, but 0.50 to
                    // 0.53 is.
                    bool changed = !enemyStatusLastSent.TryGetValue(pair.Key, out sent) ||
                                   sent.flashSeq != flashSeq ||
                                   sent.flashCollider != flashCollider ||
                                   sent.flags != flags ||
                                   Mathf.Abs(sent.tint.r - tint.r) > 0.02f ||
                                   Mathf.Abs(sent.tint.g - tint.g) > 0.02f ||
                                   Mathf.Abs(sent.tint.b - tint.b) > 0.02f ||
                                   Mathf.Abs(sent.tint.a - tint.a) > 0.02f;
                    if (!changed && !refresh) continue;
                    if (changed) enemyStatusChanges++;
                    if (enemyStatusLogged < 4L)
                    {
                        enemyStatusLogged++;
                        LogBoth("enemy status tx id=" + pair.Key + " flags=" + flags +
                                " tint=" + tint.r.ToString("F2") + "," + tint.g.ToString("F2") +
                                "," + tint.b.ToString("F2") + "," + tint.a.ToString("F2"));
                    }

                    // The remembered sample is updated before the bytes are written, so the next
                    // comparison is made against what this pass sends.
                    EnemyStatusSample remembered = sent ?? new EnemyStatusSample();
                    remembered.flags = flags;
                    remembered.tint = tint;
                    remembered.flashSeq = flashSeq;
                    remembered.flashCollider = flashCollider;
                    enemyStatusLastSent[pair.Key] = remembered;

                    // Each record takes 16 bytes after an 8-byte header: id (2 bytes), flags, four
                    // tint bytes, flashSeq, sequence (4 bytes) and flash collider (4 bytes). The
                    // third record in a batch starts at 8 + 2 * 16 = 40.
                    int slot = 8 + allocated * 16;
                    // The id is narrowed to 16 bits; ids above 65535 would wrap on the wire.
                    ProjectileWire.WriteUInt16(packet, slot, (ushort)pair.Key);
                    packet[slot + 2] = flags;
                    // Each channel is scaled to 0 to 255 and clamped; red 0.5 becomes 128, and an
                    // overbright 1.2 (306) is stored as 255.
                    packet[slot + 3] = (byte)Mathf.Clamp(Mathf.RoundToInt(tint.r * 255f), 0, 255);
                    packet[slot + 4] = (byte)Mathf.Clamp(Mathf.RoundToInt(tint.g * 255f), 0, 255);
                    packet[slot + 5] = (byte)Mathf.Clamp(Mathf.RoundToInt(tint.b * 255f), 0, 255);
                    packet[slot + 6] = (byte)Mathf.Clamp(Mathf.RoundToInt(tint.a * 255f), 0, 255);
                    packet[slot + 7] = flashSeq;
                    // The sequence is shared by all enemies and skips zero when it wraps.
                    if (++enemyStatusSequence == 0u) ++enemyStatusSequence;
                    ProjectileWire.WriteUInt32(packet, slot + 8, enemyStatusSequence);
                    // The collider index is written as its raw 32 bits, so -1 (no independent
                    // flasher) travels as 0xFFFFFFFF and reads back as -1.
                    ProjectileWire.WriteUInt32(packet, slot + 12, (uint)flashCollider);
                    allocated++;
                }
                catch (Exception ex)
                {
                    // Sampling failures are logged at most once every 5 seconds across all
                    // enemies, and the failing enemy is left out of this batch.
                    if (Time.unscaledTime >= enemyStatusErrorLogAt)
                    {
                        enemyStatusErrorLogAt = Time.unscaledTime + 5f;
                        LogBoth("enemy status sample failed id=" + pair.Key + ": " + ex.Message);
                    }
                }
                // A full batch is sent right away and the scratch buffer is reused from slot zero
                // for the rest of the enemies.
                if (allocated >= EnemyStatusSendLimit)
                {
                    SendEnemyStatusPacket(packet, allocated);
                    allocated = 0;
                }
            }
            if (allocated > 0) SendEnemyStatusPacket(packet, allocated);
            // enemyStatusActive reflects only this pass, so the interval switches back as soon as
            // a pass finds no enemy with status flags.
            enemyStatusActive = anyActive;
        }

        /// <summary>
        /// Fills the 8-byte header (magic, packet type 139, record count, wire revision); byte 5 is
        /// not written here.
        /// </summary>
        private void SendEnemyStatusPacket(byte[] packet, int count)
        {
            ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = 139;
            packet[6] = (byte)count;
            packet[7] = WireRevision;
            // Partial batches are copied into a cached buffer of exactly 8 + count * 16 bytes, one
            // per count, so the length matches what the validator demands. Three records make a
            // 56-byte packet. A full batch is broadcast straight from the scratch buffer.
            if (count != EnemyStatusSendLimit)
            {
                byte[] exact = enemyStatusPacketScratch[count];
                if (exact == null)
                    exact = enemyStatusPacketScratch[count] = new byte[8 + count * 16];
                Buffer.BlockCopy(packet, 0, exact, 0, exact.Length);
                packet = exact;
            }
            BroadcastWorldPacket(packet);
            enemyStatusSent += count;
        }

        private static bool ValidEnemyStatusPacket(byte[] data)
        {
            return ValidEnemyStatusPacketSlice(new PacketSlice(data));
        }

        /// <summary>
        /// Accepts only packets with the right magic, type 139, at most 60 records, the current
        /// revision and a length of exactly 8 + count * 16 bytes.
        /// </summary>
        private static bool ValidEnemyStatusPacketSlice(PacketSlice data)
        {
            bool basic = data.Length >= 8 && data.ReadUInt32(0) == Magic
                && data[4] == 139 && data[6] <= 60
                && data[7] == WireRevision
                && data.Length == 8 + data[6] * 16;
            if (!basic) return false;
            for (int i = 0; i < data[6]; i++)
                if (data.ReadInt32(8 + i * 16 + 12) < -1) return false;
            return true;
        }

        // Client: apply host tints (and heartbeats) to the mirrored body sprite.
        private void HandleEnemyStatus(byte[] data)
        {
            int count = data[6];
            for (int i = 0; i < count; i++)
            {
                int slot = 8 + i * 16;
                // Stops at a record that would run past the buffer instead of reading a partial
                // one.
                if (slot + 16 > data.Length) return;
                int id = BitConverter.ToUInt16(data, slot);
                byte flags = data[slot + 2];
                Color tint = new Color(
                    data[slot + 3] / 255f, data[slot + 4] / 255f,
                    data[slot + 5] / 255f, data[slot + 6] / 255f);
                byte flashSeq = data[slot + 7];
                uint sequence = BitConverter.ToUInt32(data, slot + 8);
                int flashCollider = BitConverter.ToInt32(data, slot + 12);
                enemyStatusReceived++;
                uint seenSequence;
                // Sequences are compared as a signed difference so wraparound still orders
                // correctly: with 0xFFFFFFFF seen, a new value of 1 gives (int)(1 - 0xFFFFFFFF) =
                // 2 and is accepted, while equal or older values are skipped.
                if (enemyStatusSequenceSeen.TryGetValue(id, out seenSequence) &&
                    (int)(sequence - seenSequence) <= 0) continue;
                EnemyState knownState;
                AIActor knownActor = null;
                if (enemyStates.TryGetValue(id, out knownState))
                    knownActor = knownState.actor;
                // With no mirrored actor yet, the record is deferred, and its sequence is marked
                // as seen only if DeferEnemyStatus actually kept it pending.
                if (knownActor == null)
                {
                    enemyStatusMissing++;
                    // Keep the latest tint pending until the actor arrives.
                    DeferEnemyStatus(id, flags, tint, flashSeq, flashCollider);
                    if (enemyStatusPending.ContainsKey(id))
                        enemyStatusSequenceSeen[id] = sequence;
                    continue;
                }
                // Recording the sequence and dropping any deferred copy before applying ensures an
                // older pending record cannot overwrite this one later.
                enemyStatusSequenceSeen[id] = sequence;
                enemyStatusPending.Remove(id);
                ReceiveEnemyFlashSequence(id, flashSeq, flashCollider);
                ApplyEnemyStatusToActor(id, knownActor, flags, tint);
            }
        }

        // Client: start the damage flash locally on a predicted hit. The host's
        // later record for the same cue is then deduped instead of flashing twice.
        private void TriggerLocalPredictedEnemyFlash(int id, int hitCollider)
        {
            if (!IsClient || hosting || !sessionStarted) return;
            EnemyFlashState flash;
            if (!enemyFlashByEntity.TryGetValue(id, out flash))
            {
                flash = new EnemyFlashState();
                enemyFlashByEntity[id] = flash;
            }
            flash.elapsed = 0f;
            flash.firstFrame = true;
            flash.hitCollider = hitCollider;
            localPredictedFlashAt[id] = Time.unscaledTime;
            enemyStatusFlashStarted++;
        }

        /// <summary>
        /// Starts a flash only when the id already has a recorded flash cue and the new one
        /// differs, so the first record for an enemy only sets the baseline. The received cue is
        /// always stored as the new baseline.
        /// </summary>
        private void ReceiveEnemyFlashSequence(int id, byte flashSeq,
            int flashCollider = -1)
        {
            byte seen;
            if (enemyFlashSeqSeen.TryGetValue(id, out seen) && seen != flashSeq)
            {
                float predictedAt;
                // Example: with cue 5 seen and 6 arriving 0.1 s after a local prediction, no new
                // flash starts and the prediction is used up; arriving 0.3 s later, it flashes
                // again.
                if (localPredictedFlashAt.TryGetValue(id, out predictedAt) &&
                    Time.unscaledTime - predictedAt < 0.25f)
                    // The local trigger already ran at that time: this record
                    // is its host twin, not a new hit.
                    localPredictedFlashAt.Remove(id);
                else
                {
                    EnemyFlashState flash;
                    if (!enemyFlashByEntity.TryGetValue(id, out flash))
                    {
                        flash = new EnemyFlashState();
                        enemyFlashByEntity[id] = flash;
                    }
                    // A new host hitbox-frame flash: restart the cue cleanly
                    // even if the previous one never decayed.
                    flash.elapsed = 0f;
                    flash.firstFrame = true;
                    flash.hitCollider = flashCollider;
                    enemyStatusFlashStarted++;
                }
            }
            enemyFlashSeqSeen[id] = flashSeq;
        }

        // Remember the native damage flash so the mirror reproduces it,
        // including the per-hitbox sprite when the hit had one.
        private void NoteEnemyFlash(HealthHaver haver, PixelCollider hitPixelCollider)
        {
            if (haver == null || haver.gameActor == null) return;
            int instance = haver.gameActor.gameObject != null
                ? haver.gameActor.gameObject.GetInstanceID() : 0;
            if (instance == 0) return;
            int id = EnemyIdOfInstance(instance);
            if (id < 0) return;
            EnemyFlashState flash;
            if (!enemyFlashByEntity.TryGetValue(id, out flash))
            {
                flash = new EnemyFlashState();
                enemyFlashByEntity[id] = flash;
            }
            // seq is a byte, so it wraps from 255 to 0; clients compare only for inequality, so
            // the wrap still reads as a new cue.
            flash.seq++;
            flash.hitCollider = -1;
            System.Collections.Generic.Dictionary<PixelCollider, tk2dBaseSprite> independents =
                (Dictionary<PixelCollider, tk2dBaseSprite>)IndependentDamageFlashersField.GetValue(haver);
            // If the collider is not in the rigidbody's list, IndexOf gives -1, which matches the
            // whole-body case.
            if (hitPixelCollider != null && independents != null &&
                independents.ContainsKey(hitPixelCollider))
                flash.hitCollider = haver.specRigidbody.PixelColliders.IndexOf(hitPixelCollider);
            enemyStatusFlashNative++;
        }

        /// <summary>
        /// Linear scan over all enemy states; returns -1 if no mirrored actor has this instance id.
        /// </summary>
        private int EnemyIdOfInstance(int instance)
        {
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
            {
                AIActor actor = pair.Value.actor;
                if (actor != null && actor.gameObject != null &&
                    actor.gameObject.GetInstanceID() == instance)
                    return pair.Key;
            }
            return -1;
        }

        /// <summary>
        /// An enemy that never flashed reports cue 0 and collider -1.
        /// </summary>
        private byte FlashSeqOf(int id, out int flashCollider)
        {
            EnemyFlashState flash;
            enemyFlashByEntity.TryGetValue(id, out flash);
            flashCollider = flash != null ? flash.hitCollider : -1;
            return flash != null ? flash.seq : (byte)0;
        }

        // Play the ~40ms white damage cue over the current status colour,
        // independent flashers included.
        private void TickEnemyFlash(float dt)
        {
            if (enemyFlashByEntity.Count == 0) return;
            enemyStatusFlashScratch.Clear();
            foreach (KeyValuePair<int, EnemyFlashState> pair in enemyFlashByEntity)
            {
                EnemyState state;
                AIActor actor = null;
                if (enemyStates.TryGetValue(pair.Key, out state))
                    actor = state.actor;
                if (actor == null)
                {
                    RestoreEnemyFlash(null, pair.Value);
                    enemyStatusFlashScratch.Add(pair.Key);
                    continue;
                }
                EnemyFlashState flash = pair.Value;
                // An idle flash keeps its entry, so the next cue reuses the same state.
                if (flash.elapsed < 0f) continue;
                // On the first frame elapsed stays 0 and surfaces from an earlier cue are restored
                // before new ones are gathered. A collider index of 0 or more limits the flash to
                // that collider's independent sprite.
                if (flash.firstFrame)
                {
                    // A new cue restarts the window.
                    if (flash.surfaces.Count != 0)
                        RestoreEnemyFlash(actor, flash);
                    flash.firstFrame = false;
                    flash.statusBefore = actor.CurrentOverrideColor;
                    flash.independent = flash.hitCollider >= 0;
                    flash.targetSprite = null;
                    if (flash.independent)
                    {
                        Dictionary<PixelCollider, tk2dBaseSprite> independents =
                            (Dictionary<PixelCollider, tk2dBaseSprite>)
                                IndependentDamageFlashersField.GetValue(actor.healthHaver);
                        if (independents != null &&
                            flash.hitCollider < actor.specRigidbody.PixelColliders.Count)
                            independents.TryGetValue(
                                actor.specRigidbody.PixelColliders[flash.hitCollider],
                                out flash.targetSprite);
                    }
                    actor.OverrideColorOverridden = true;
                }
                else
                    flash.elapsed += BraveTime.DeltaTime;
                // For the whole 0.04 s window, surfaces are collected each frame for the main
                // sprite (index -1) and every body sprite; duplicates are rejected by renderer.
                if (flash.elapsed < 0.04f)
                {
                    try
                    {
                        List<tk2dBaseSprite> bodySprites = actor.healthHaver.bodySprites;
                        for (int i = -1; i < bodySprites.Count; i++)
                        {
                            tk2dBaseSprite sprite = i < 0 ? actor.sprite : bodySprites[i];
                            if (flash.independent && sprite != flash.targetSprite)
                                continue;
                            AddEnemyFlashSprite(actor, flash, sprite, false);
                        }
                        // t falls from 1 to 0 over the window, blending each surface from white
                        // back to its base colour; at elapsed 0.01, t is 0.75.
                        float t = 1f - flash.elapsed / 0.04f;
                        for (int i = 0; i < flash.surfaces.Count; i++)
                        {
                            EnemyFlashSurface surface = flash.surfaces[i];
                            if (surface.tint != null)
                                surface.tint.Paint(flash,
                                    Color.Lerp(surface.outline ? surface.outlineColor
                                        : actor.CurrentOverrideColor, Color.white, t));
                        }
                    }
                    catch (Exception) { }
                    // An exception while painting is swallowed and the flash just continues on the
                    // next frame.
                    continue;
                }
                // After the window the flash is marked idle and its surfaces restored; a restore
                // failure is swallowed so the finished count still advances.
                flash.elapsed = -1f;
                try { RestoreEnemyFlash(actor, flash); }
                catch (Exception) { }
                enemyStatusFlashFinished++;
            }
            for (int i = 0; i < enemyStatusFlashScratch.Count; i++)
            {
                enemyFlashByEntity.Remove(enemyStatusFlashScratch[i]);
                enemyFlashSeqSeen.Remove(enemyStatusFlashScratch[i]);
            }
        }

        /// <summary>
        /// Outline sprites are added only when the main sprite was newly added, so an already
        /// tracked sprite does not add its outlines a second time.
        /// </summary>
        private static void AddEnemyFlashSprite(AIActor actor, EnemyFlashState flash,
            tk2dBaseSprite sprite, bool registered)
        {
            if (sprite == null || sprite.renderer == null) return;
            if (!AddEnemyFlashSurface(actor, flash, sprite, false, registered)) return;
            tk2dSprite[] outlineSprites = SpriteOutlineManager.GetOutlineSprites(sprite);
            for (int i = 0; i < outlineSprites.Length; i++)
                AddEnemyFlashSurface(actor, flash, outlineSprites[i], true, registered);
        }

        /// <summary>
        /// Returns false for a missing renderer, a renderer already tracked in this flash, or a
        /// tint that could not begin. Outline surfaces pass no sprite to the tint.
        /// </summary>
        private static bool AddEnemyFlashSurface(AIActor actor, EnemyFlashState flash,
            tk2dBaseSprite sprite, bool outline, bool registered)
        {
            if (sprite == null || sprite.renderer == null) return false;
            Renderer renderer = sprite.renderer;
            for (int i = 0; i < flash.surfaces.Count; i++)
                if (flash.surfaces[i].renderer == renderer) return false;
            ScopedPresentationTint tint = ScopedPresentationTint.Begin(
                renderer, flash, outline ? null : sprite);
            if (tint == null) return false;
            // Outlines keep their material's own _OverrideColor as the base to blend from; body
            // sprites use the actor's current override colour.
            Color outlineColor = outline ? renderer.sharedMaterial.GetColor("_OverrideColor")
                : actor.CurrentOverrideColor;
            flash.surfaces.Add(new EnemyFlashSurface {
                sprite = sprite, renderer = renderer, tint = tint,
                outline = outline, outlineColor = outlineColor
            });
            // When registered is true the new surface is painted at once with the current t;
            // TickEnemyFlash passes false and paints every surface in its own loop.
            if (registered)
                tint.Paint(flash, Color.Lerp(outlineColor, Color.white,
                    1f - flash.elapsed / 0.04f));
            return true;
        }
    }
}
