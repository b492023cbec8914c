/*
 * Processes client hit requests on the host and keeps the run statistics that those hits feed.
 * HandleEnemyHit validates a request and drops repeats through a per-connection sequence history.
 * It then applies the hit at once, queues it when the hit budget is spent, or records a zero
 * result, and most outcomes end with an acknowledgement from BuildHitAck. TickCombat drains the
 * deferred queue on the host; on a client it resends unacknowledged hits with backoff until
 * HandleEnemyHitAck removes them. Applied damage and observed deaths flow into per-slot
 * PlayerRunStats and a per-room ledger, and participantHistory keeps the records of departed
 * participants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Packet layout read here: byte 6 flags, byte 7 damage category, bytes 8-9 enemy id, 10-11
        /// collider index, 12-15 sequence, 16-19 damage, 20-27 direction, 28-31 damage-type bits,
        /// plus a float at 32 for full-shield and toxic-lake packets. Malformed or invalid input
        /// returns with no reply. A sequence that was already handled is answered from the cache or
        /// with a zero acknowledgement and is never applied twice.
        /// </summary>
        private void HandleEnemyHit(byte[] packet, PeerHandle source, Peer connection)
        {
            long profileStarted = profileClock.ElapsedTicks;
            if (packet == null || packet.Length < 32) return;
            uint sequence = BitConverter.ToUInt32(packet, 12);
            int id = BitConverter.ToUInt16(packet, 8);
            float damage = BitConverter.ToSingle(packet, 16);
            Vector2 direction = new Vector2(BitConverter.ToSingle(packet, 20), BitConverter.ToSingle(packet, 24));
            DamageCategory category = (DamageCategory)packet[7];
            // The upper six bits of byte 6 select a hit family, and the low two bits are separate
            // options passed to ApplyRemoteEnemyDamage. Every family value tested here is below
            // 64, so a flags byte with 0x40 or 0x80 set matches none of them.
            bool chainPacket = (packet[6] & 0xFC) == 40;
            bool sharkHitPacket = (packet[6] & 0xFC) == 44;
            bool sharkAreaPacket = (packet[6] & 0xFC) == 48;
            bool bowAreaPacket = (packet[6] & 0xFC) == 52;
            bool areaPacket = sharkAreaPacket || bowAreaPacket;
            bool chainLinkPacket = (packet[6] & 0xFC) == 4;
            bool chainFinalPacket = (packet[6] & 0xFC) == 8;
            bool rainbowPacket = (packet[6] & 0xFC) == 16;
            bool plasmaBeamPacket = (packet[6] & 0xFC) == 56;
            bool toxicLakeDotPacket = (packet[6] & 0xFC) == 60;
            bool swordSwipePacket = (packet[6] & 0xFC) == 32;
            bool knifeShield = (packet[6] & 0x40) != 0;
            bool fullShieldApplication = (packet[6] & 0x80) != 0;
            // Full-shield and toxic-lake packets carry a fifth float, so they need 36 bytes
            // instead of 32; that float is later used as the knockback force.
            if ((fullShieldApplication || toxicLakeDotPacket) && packet.Length < 36) return;
            float richArea = (fullShieldApplication || toxicLakeDotPacket) ? BitConverter.ToSingle(packet, 32) : 0f;
            bool chainLinkGeometry = chainLinkPacket && packet.Length == 52;
            // Sequence 0 is refused, as are NaN and infinite values and damage outside 0 to
            // 1,000,000. Zero damage is allowed only for carrier families: chain, shark hit,
            // 52-byte chain link, area and toxic lake. The category byte must name a defined
            // DamageCategory.
            bool valid = sequence != 0 && IsFinite(damage) && damage >= 0f &&
                (damage > 0f || chainPacket || sharkHitPacket || chainLinkGeometry || areaPacket || toxicLakeDotPacket) &&
                damage <= 1000000f && IsFinite(direction.x) && IsFinite(direction.y) &&
                IsFinite(richArea) &&
                Enum.IsDefined(typeof(DamageCategory), category);
            if (!valid) return;
            HitHistory history;
            // The history is created on the first packet from a connection and is keyed by the
            // Peer object.
            if (!hitHistories.TryGetValue(connection, out history))
            {
                history = new HitHistory();
                hitHistories[connection] = history;
            }
            byte[] cached;
            // A hit that already has a stored acknowledgement gets that same reply again, so a
            // client whose acknowledgement was lost receives the original applied and remaining
            // values.
            if (history.acknowledgements.TryGetValue(sequence, out cached)) { SendWorldPacket(cached, source); return; }
            // Unsigned subtraction cast to int gives the distance behind the newest sequence even
            // across wraparound. A sequence newer than highest gives a negative age, and -1 means
            // no history yet.
            int age = history.hasHighest ? (int)(history.highest - sequence) : -1;
            // Example: highest 5000 and sequence 2900 give age 2100; if the ring holds 2048 slots,
            // that counts as stale. Sequence 4000 gives age 1000 and checks slot 4000 % 2048 =
            // 1952, which is a repeat only if it still holds 4000.
            if ((history.hasHighest && age >= history.seen.Length) || history.seen[sequence % 2048] == sequence)
            {
                // Already executed or already inside the stale buffer. Never
                // re-execute. A queued peer has no acknowledgement cached yet.
                if (history.queued.Contains(sequence)) return;
                // The zero-valued acknowledgement is not cached; it only stops the client from
                // resending.
                SendWorldPacket(BuildHitAck(sequence, id, 0f, 0f), source);
                return;
            }
            float applied = 0f, remaining = 0f;
            // Devolver targets and freeze actions are parsed before the enemy lookup, so a
            // deferred hit can carry them.
            string[] assistedDevolverTargets = ReadDevolverTargets(packet);
            FreezeHitAction[] assistedFreezeHitActions = ReadFreezeHitActions(packet);
            hostHitRequestsReceived++;
            // Area, plasma-beam and toxic-lake packets may still reach an enemy that is already
            // dead; all other families require a living enemy on the current floor.
            if (enemyStates.TryGetValue(id, out EnemyState enemy) && enemy.actor != null &&
                enemy.floor == hostFloorCounter && enemy.actor.healthHaver != null &&
                (areaPacket || plasmaBeamPacket || toxicLakeDotPacket || !enemy.actor.healthHaver.IsDead))
            {
                bool knifeSwordHit = areaPacket;
                // Each family applies its own eligibility test; only the default branch needs an
                // enabled rigidbody that collides with others. Area hits are always eligible.
                bool eligible = knifeSwordHit ? true :
                    toxicLakeDotPacket ? (enemy.actor.IsNormalEnemy && enemy.actor.isActiveAndEnabled) :
                    (swordSwipePacket || knifeShield) ? enemy.actor.IsNormalEnemy :
                    (rainbowPacket || plasmaBeamPacket) ? (enemy.actor.IsNormalEnemy && !enemy.actor.IsGone) :
                    (chainLinkPacket || chainFinalPacket) ? enemy.actor.HasBeenEngaged :
                    (!enemy.actor.IsGone &&
                     enemy.actor.specRigidbody != null && enemy.actor.specRigidbody.enabled &&
                     enemy.actor.specRigidbody.CollideWithOthers);
                if (eligible)
                {
                    PixelCollider sourceCollider = null;
                    ushort colliderIndex = BitConverter.ToUInt16(packet, 10);
                    // TrapOwnerFamily is a sentinel index meaning no source collider.
                    if (colliderIndex != TrapOwnerFamily)
                    {
                        // The early return below leaves the sequence unmarked and sends no
                        // acknowledgement, so the client's resend loop in TickCombat keeps trying
                        // until its entry expires.
                        SpeculativeRigidbody body = enemy.actor.specRigidbody;
                        if (body == null || colliderIndex >= body.PixelColliders.Count)
                            // Reject before any damage is applied.
                            return;
                        sourceCollider = body.PixelColliders[colliderIndex];
                    }
                    HealthHaver enemyHealth = enemy.actor.healthHaver;
                    // Budget gate before anything is mutated: overload defers
                    // or drops the hit, never executes it partially.
                    if (hostHitBudget <= 0)
                    {
                        DeferredHostHitQueue sourceQueue = DeferredHitQueueFor(connection);
                        // At most 1024 hits are held in total and 256 per connection. A rejected
                        // hit is not marked as seen, so a later resend can still be accepted.
                        if (deferredHostHitCount >= 1024 ||
                            sourceQueue.hits.Count >= 256)
                        {
                            hostHitsQueueRejected++;
                            return;
                        }
                        DeferredHostHit deferred = new DeferredHostHit();
                        deferred.sequence = sequence; deferred.id = id;
                        deferred.colliderIndex = BitConverter.ToUInt16(packet, 10);
                        deferred.flags = packet[6]; deferred.damage = damage;
                        deferred.direction = direction; deferred.swordForce = richArea;
                        deferred.devolverTargets = assistedDevolverTargets;
                        deferred.freezeActions = assistedFreezeHitActions;
                        deferred.damageTypes = BitConverter.ToInt32(packet, 28);
                        deferred.category = category; deferred.source = source;
                        deferred.connection = connection;
                        deferred.receivedAt = Time.unscaledTime;
                        sourceQueue.hits.Enqueue(deferred); deferredHostHitCount++;
                        // A deferred hit is marked as seen and queued, so resends arriving before
                        // the drain are dropped silently at the stale check. DrainDeferredHostHits
                        // supplies the acknowledgement later.
                        history.seen[sequence % 2048] = sequence;
                        // The signed difference makes a wrapped sequence count as newer. For
                        // example, highest 0xFFFFFFFF and sequence 2 differ by 3.
                        if (!history.hasHighest || (int)(sequence - history.highest) > 0) history.highest = sequence;
                        history.hasHighest = true; history.queued.Add(sequence);
                        hostHitsDeferred++;
                        if (deferredHostHitCount > hostHitsQueueMax)
                            hostHitsQueueMax = deferredHostHitCount;
                        return;
                    }
                    history.seen[sequence % 2048] = sequence;
                    if (!history.hasHighest || (int)(sequence - history.highest) > 0) history.highest = sequence;
                    history.hasHighest = true;
                    float hostBefore = enemyHealth.GetCurrentHealth();
                    // preHitHealth and postHitHealth persist across calls; the unexplained-failure
                    // counter below reports them in its diagnostic string.
                    preHitHealth = hostBefore;
                    // Health events raised while this hit is applied are
                    // credited to this connection's slot; the previous slot is
                    // restored afterwards.
                    int eventSlot = applyingHitSlot;
                    applyingHitSlot = connection.assignedSlot;
                    long applicationStarted = profileClock.ElapsedTicks;
                    try
                    {
                        // A zero-amount packet of a carrier family is never
                        // applied as a 0 HP hit.
                        if (damage > 0f || (!chainPacket && !sharkHitPacket && !chainLinkGeometry && !areaPacket)) ApplyRemoteEnemyDamage(enemyHealth, damage, toxicLakeDotPacket ? Vector2.zero : direction,
                            bowAreaPacket ? string.Empty : chainLinkPacket ? StringTableManager.GetEnemiesString("#EXPLOSION", -1) :
                            chainFinalPacket ? "Chain Lightning" : (swordSwipePacket || plasmaBeamPacket) ? "projectile" :
                            knifeShield ? "Knife Shield" : "etgm-player-" + connection.assignedSlot,
                            (CoreDamageTypes)BitConverter.ToInt32(packet, 28), category,
                            (packet[6] & 0x01) != 0,
                            sourceCollider, (packet[6] & 0x02) != 0, packet[6]);
                        // For full-shield and toxic-lake packets, the extra float from offset 32
                        // is the knockback force along the packet direction.
                        if (fullShieldApplication && enemy.actor.knockbackDoer)
                            enemy.actor.knockbackDoer.ApplyKnockback(direction, richArea, false);
                        if (toxicLakeDotPacket && richArea != 0f && enemy.actor.knockbackDoer)
                            enemy.actor.knockbackDoer.ApplyKnockback(direction, richArea, false);
                    }
                    finally { applyingHitSlot = eventSlot; }
                    remaining = enemyHealth.GetCurrentHealth();
                    postHitHealth = remaining;
                    // Applied damage is measured from health rather than taken from the packet.
                    // For example, 30 before and 18 after gives 12; any rise in health is clamped
                    // to 0.
                    applied = Mathf.Max(0f, hostBefore - remaining);
                    if (applied > 0f) enemyHitsApplied++;
                    ApplyRemoteDevolver(enemy.actor, assistedDevolverTargets, connection.assignedSlot);
                    // Freeze actions from a chain-link hit are skipped once that hit has removed
                    // the actor.
                    if (!chainLinkPacket || !enemy.actor.IsGone)
                        ApplyRemoteFreezeHits(enemy.actor, assistedFreezeHitActions, connection.assignedSlot);
                    double appliedMs = ProfileSeconds(profileClock.ElapsedTicks - applicationStarted) * 1000.0;
                    appliedHitOrdinal++;
                    // Only hits applied immediately consume the budget; the deferred queue is
                    // drained with its own budget in TickCombat.
                    hostHitBudget--;
                    byte[] reply = BuildHitAck(sequence, id, applied, remaining);
                    // The acknowledgement cache keeps the most recent 2048 sequences in insertion
                    // order; older entries fall back to the zero acknowledgement path.
                    history.acknowledgements[sequence] = reply; history.order.Enqueue(sequence);
                    while (history.order.Count > 2048) history.acknowledgements.Remove(history.order.Dequeue());
                    SendWorldPacket(reply, source);
                    double totalHitMs = ProfileSeconds(profileClock.ElapsedTicks - profileStarted) * 1000.0;
                    // queueMs is the time spent in this handler outside the damage application,
                    // clamped at zero.
                    double queueMs = totalHitMs - appliedMs;
                    if (queueMs < 0.0) queueMs = 0.0;
                    ProfileCombatHit(appliedMs, queueMs);
                    return;
                }
            }
            // The first failing condition, checked in this order, picks which counter to raise.
            // The last counter is reached when the enemy passed these checks but failed the family
            // eligibility test or the outer condition.
            if (enemy == null) hostHitNoSuchEnemy++;
            else if (enemy.floor != hostFloorCounter) hostHitWrongFloor++;
            else if (enemy.actor == null || enemy.actor.IsGone) hostHitActorGone++;
            else if (enemy.actor.healthHaver == null || enemy.actor.healthHaver.IsDead) hostHitEnemyDead++;
            else if (enemy.actor.specRigidbody == null || !enemy.actor.specRigidbody.enabled || !enemy.actor.specRigidbody.CollideWithOthers) hostHitNoCollider++;
            else { hostHitUnexplained++; hostHitUnexplainedLast = "pre=" + preHitHealth.ToString("0.##", CultureInfo.InvariantCulture) + " post=" + postHitHealth.ToString("0.##", CultureInfo.InvariantCulture) + " dmg=" + damage.ToString("0.##", CultureInfo.InvariantCulture) + " seq=" + sequence; }
            // A hit that found no eligible enemy is still marked as seen and acknowledged with
            // zero applied and zero remaining, so the client stops resending it.
            history.seen[sequence % 2048] = sequence;
            if (!history.hasHighest || (int)(sequence - history.highest) > 0) history.highest = sequence;
            history.hasHighest = true;
            byte[] acknowledgement = BuildHitAck(sequence, id, applied, remaining);
            history.acknowledgements[sequence] = acknowledgement; history.order.Enqueue(sequence);
            while (history.order.Count > 2048) history.acknowledgements.Remove(history.order.Dequeue());
            SendWorldPacket(acknowledgement, source);
        }
        /// <summary>
        /// Applies up to budget queued hits, rechecking the enemy at drain time because it may have
        /// died, despawned or changed floor since the hit was queued. Each drained hit is
        /// acknowledged even when nothing was applied, and its cached reply replaces the queued
        /// marker in the connection's history.
        /// </summary>
        private void DrainDeferredHostHits(int budget)
        {
            while (budget > 0 && deferredHostHitCount > 0)
            {
                // A null result ends the drain early, even if deferredHostHitCount is still
                // positive.
                DeferredHostHit hit = DequeueFairHit();
                if (hit == null) { return; }
                budget--; hostHitsAppliedDeferred++;
                long applicationStarted = profileClock.ElapsedTicks;
                double enemyHitMs = 0.0;
                EnemyState enemy;
                float applied = 0f;
                float remaining = 0f;
                if (enemyStates.TryGetValue(hit.id, out enemy) && enemy.actor != null &&
                    enemy.floor == hostFloorCounter && enemy.actor.healthHaver != null)
                {
                    bool bowAreaPacket = (hit.flags & 0xFC) == 52;
                    bool sharkAreaPacket = (hit.flags & 0xFC) == 48;
                    bool chainLinkHit = (hit.flags & 0xFC) == 4;
                    bool chainFinalHit = (hit.flags & 0xFC) == 8;
                    bool rainbowHit = (hit.flags & 0xFC) == 16;
                    bool plasmaHit = (hit.flags & 0xFC) == 56;
                    bool toxicHit = (hit.flags & 0xFC) == 60;
                    bool swordSwipeHit = (hit.flags & 0xFC) == 32;
                    bool sharkArea = sharkAreaPacket || bowAreaPacket;
                    bool knifeShieldHit = (hit.flags & 0x40) != 0;
                    // As in HandleEnemyHit, area, plasma-beam and toxic-lake hits may land on a
                    // dead enemy.
                    if (sharkArea || plasmaHit || toxicHit ||
                        !enemy.actor.healthHaver.IsDead)
                    {
                        bool knifeSwordHit = sharkArea;
                        bool eligible = knifeSwordHit ? true :
                            toxicHit ? (enemy.actor.IsNormalEnemy && enemy.actor.isActiveAndEnabled) :
                            (swordSwipeHit || knifeShieldHit) ? enemy.actor.IsNormalEnemy :
                            (rainbowHit || plasmaHit) ? (enemy.actor.IsNormalEnemy && !enemy.actor.IsGone) :
                            (chainLinkHit || chainFinalHit) ? enemy.actor.HasBeenEngaged :
                            (!enemy.actor.IsGone &&
                             enemy.actor.specRigidbody != null && enemy.actor.specRigidbody.enabled &&
                             enemy.actor.specRigidbody.CollideWithOthers);
                        if (eligible)
                        {
                            PixelCollider sourceCollider = null;
                            if (hit.colliderIndex != TrapOwnerFamily)
                            {
                                SpeculativeRigidbody body = enemy.actor.specRigidbody;
                                // Unlike the immediate path, an out-of-range collider index here
                                // does not reject the hit; the hit is applied without a source
                                // collider.
                                if (body == null || hit.colliderIndex >= body.PixelColliders.Count) sourceCollider = null;
                                else sourceCollider = body.PixelColliders[hit.colliderIndex];
                            }
                            HealthHaver health = enemy.actor.healthHaver;
                            float before = health.GetCurrentHealth();
                            int eventSlot = applyingHitSlot;
                            // The connection may be null here, in which case events are credited
                            // to slot -1.
                            applyingHitSlot = hit.connection != null ? hit.connection.assignedSlot : -1;
                            long enemyHitStarted = profileClock.ElapsedTicks;
                            try
                            {
                                // Here zero damage is applied only when the hit carries neither
                                // devolver targets nor freeze actions; this test differs from the
                                // family check in HandleEnemyHit.
                                if (hit.damage > 0f || (hit.devolverTargets == null && hit.freezeActions == null)) ApplyRemoteEnemyDamage(health, hit.damage, toxicHit ? Vector2.zero : hit.direction,
                                    bowAreaPacket ? string.Empty : chainLinkHit ? StringTableManager.GetEnemiesString("#EXPLOSION", -1) :
                            chainFinalHit ? "Chain Lightning" : (swordSwipeHit || plasmaHit) ? "projectile" :
                            knifeShieldHit ? "Knife Shield" : ("etgm-player-" + (hit.connection != null ? hit.connection.assignedSlot : -1)),
                                    (CoreDamageTypes)hit.damageTypes, hit.category,
                                    (hit.flags & 0x01) != 0,
                                    sourceCollider, (hit.flags & 0x02) != 0, hit.flags);
                                if ((hit.flags & 0x80) != 0 && enemy.actor.knockbackDoer)
                                    enemy.actor.knockbackDoer.ApplyKnockback(hit.direction, hit.swordForce, false);
                                if (toxicHit && hit.swordForce != 0f && enemy.actor.knockbackDoer)
                                    enemy.actor.knockbackDoer.ApplyKnockback(hit.direction, hit.swordForce, false);
                            }
                            finally { applyingHitSlot = eventSlot; }
                            remaining = health.GetCurrentHealth();
                            applied = Mathf.Max(0f, before - remaining);
                            if (applied > 0f) enemyHitsApplied++;
                            ApplyRemoteDevolver(enemy.actor, hit.devolverTargets, hit.connection != null ? hit.connection.assignedSlot : -1);
                            if (!chainLinkHit || !enemy.actor.IsGone)
                                ApplyRemoteFreezeHits(enemy.actor, hit.freezeActions, hit.connection != null ? hit.connection.assignedSlot : -1);
                            enemyHitMs = ProfileSeconds(profileClock.ElapsedTicks - enemyHitStarted) * 1000.0;
                            appliedHitOrdinal++;

                        }
                    }
                }
                // The acknowledgement is sent even when the enemy was gone, and it then reports
                // zero applied and zero remaining.
                byte[] ack = BuildHitAck(hit.sequence, hit.id, applied, remaining);
                HitHistory history;
                // The history may have been removed with its connection; in that case the reply is
                // still sent but nothing is cached.
                if (hit.connection != null && hitHistories.TryGetValue(hit.connection, out history))
                {
                    history.queued.Remove(hit.sequence);
                    history.acknowledgements[hit.sequence] = ack;
                    history.order.Enqueue(hit.sequence);
                    while (history.order.Count > 2048) history.acknowledgements.Remove(history.order.Dequeue());
                }
                SendWorldPacket(ack, hit.source);
                double workMs = ProfileSeconds(profileClock.ElapsedTicks - applicationStarted) * 1000.0;
                PerfDeferredWork(workMs, "enemy-hit");
                double queueMs = workMs - enemyHitMs;
                if (queueMs < 0.0) queueMs = 0.0;
                ProfileCombatHit(enemyHitMs, queueMs);
                PerfBusinessApplied(hit.receivedAt, "enemy-hit");
            }
        }
        /// <summary>
        /// Removes every queued hit from one connection and lowers the global count by the number
        /// of hits removed.
        /// </summary>
        private void DiscardHostHitQueue(Peer connection)
        {
            // The reverse loop lets RemoveAt run without skipping the next queue.
            for (int i = deferredHostHitQueues.Count - 1; i >= 0; i--)
                if (object.ReferenceEquals(deferredHostHitQueues[i].connection, connection))
                {
                    deferredHostHitCount -= deferredHostHitQueues[i].hits.Count;
                    if (deferredHostHitCount < 0) deferredHostHitCount = 0;
                    deferredHostHitQueues.RemoveAt(i);
                    // The round-robin cursor is reset when removal leaves it past the end of the
                    // list.
                    if (deferredHostHitCursor >= deferredHostHitQueues.Count) deferredHostHitCursor = 0;
                }
        }

        /// <summary>
        /// Builds the type-33 acknowledgement: sequence at offset 8, applied damage at 12,
        /// remaining health at 16 and the enemy id as 16 bits at 20. HandleEnemyHitAck reads the
        /// sequence back from offset 8.
        /// </summary>
        private static byte[] BuildHitAck(uint sequence, int id, float applied, float remaining)
        {
            byte[] bytes = BuildPacket(33, 0, Vector3.zero, 0, 0, 0);
            Array.Copy(BitConverter.GetBytes(sequence), 0, bytes, 8, 4);
            Array.Copy(BitConverter.GetBytes(applied), 0, bytes, 12, 4);
            Array.Copy(BitConverter.GetBytes(remaining), 0, bytes, 16, 4);
            Array.Copy(BitConverter.GetBytes((ushort)id), 0, bytes, 20, 2);
            return bytes;
        }

        /// <summary>
        /// Removing the sequence ends client-side resends of that hit; an unknown sequence is
        /// ignored.
        /// </summary>
        private void HandleEnemyHitAck(byte[] data)
        {
            if (data == null || data.Length < 12) return;
            pendingEnemyHits.Remove(BitConverter.ToUInt32(data, 8));
        }

        private void TickCombat(float dt)
        {
            // The host applies at most four deferred hits per tick.
            if (!IsClient) DrainDeferredHostHits(4);
            if (IsClient)
            {
                if (pendingEnemyHits.Count > 0)
                {
                    int sent = 0;
                    List<uint> expired = null;
                    foreach (KeyValuePair<uint, PendingEnemyHit> pair in pendingEnemyHits)
                    {
                        PendingEnemyHit hit = pair.Value;
                        // A pending hit is dropped when the session ends, the epoch or floor
                        // changes, or its deadline passes. The deadline is not enforced while a
                        // settlement is pending.
                        if (!sessionStarted || hit.epoch != sessionEpoch || hit.floor != myFloor ||
                            (!settlementPending && Time.unscaledTime >= hit.expires))
                        {
                            if (expired == null) expired = new List<uint>();
                            expired.Add(pair.Key);
                        }
                        else if (sent < 32 && Time.unscaledTime >= hit.nextSend)
                        {
                            // At most 32 resends go out per tick; the rest wait for later ticks.
                            SendTo(hit.packet, manualPeer); sent++;
                            // The backoff starts at 0.3 s, doubles, and is capped at 1 s, giving
                            // 0.3, 0.6, 1.0, 1.0 and so on.
                            float interval = hit.retryInterval > 0f ? hit.retryInterval * 2f : 0.3f;
                            if (interval > 1f) interval = 1f;
                            hit.retryInterval = interval;
                            hit.nextSend = Time.unscaledTime + interval;
                        }
                    }
                    // Expired keys are collected first and removed after the loop, because a
                    // Dictionary cannot be modified while it is being enumerated.
                    if (expired != null)
                        foreach (uint sequence in expired) pendingEnemyHits.Remove(sequence);
                }
            }
            else if (hosting && sessionStarted && !settlementFinalized)
            {
                // The host broadcasts run stats once per second until settlement is finalized.
                statsTimer -= dt;
                if (statsTimer <= 0f) { statsTimer = 1f; BroadcastRunStats(); }
            }
            TickReplicaVisualStack(dt);
        }

        /// <summary>
        /// Returns the slot's stats record, creating it on first use and bringing its participant,
        /// departed flag, slot owner and character up to date. statsRevision rises on every change.
        /// </summary>
        private PlayerRunStats GetRunStats(int slot)
        {
            PlayerRunStats stats;
            if (!runStats.TryGetValue(slot, out stats)) { stats = new PlayerRunStats(); runStats[slot] = stats; statsRevision++; }
            Guid slotParticipant = ParticipantForSlot(slot);
            // A record is retired only when both the slot's current participant and the record's
            // participant are known and they differ.
            if (slotParticipant != Guid.Empty && stats.participantId != Guid.Empty && stats.participantId != slotParticipant)
            {
                // A different participant now owns this slot: retain the old
                // record and start a fresh one instead of inheriting it.
                RetireParticipantStats(slot, stats);
                stats = new PlayerRunStats();
                runStats[slot] = stats;
                statsInheritanceBlocked++;
                statsRevision++;
            }
            if (slotParticipant != Guid.Empty && stats.participantId != slotParticipant)
            {
                stats.participantId = slotParticipant;
                statsRevision++;
            }
            stats.slot = slot;
            bool connected = CoopSlotConnected(slot);
            // departed is kept as the opposite of the slot's connection state.
            if (stats.departed == connected) { stats.departed = !connected; statsRevision++; }
            if (stats.participantId != Guid.Empty)
            {
                Guid previousOwner;
                if (!statsSlotOwners.TryGetValue(slot, out previousOwner) || previousOwner != stats.participantId)
                {
                    statsSlotOwners[slot] = stats.participantId;
                }
            }
            // Slot zero has no remote Peer; its identity comes from the
            // primary player.
            byte identity = 255;
            if (slot == 0 && GameManager.Instance != null &&
                GameManager.Instance.PrimaryPlayer != null)
            {
                identity = (byte)GameManager.Instance.PrimaryPlayer.characterIdentity;
            }
            // 255 means the identity is unknown, and an unknown identity never overwrites the
            // stored character.
            if (slot != 0 && remotePlayers.TryGetValue(slot, out Peer remote) && remote.hasIdentity)
                identity = remote.charIdentity;
            if (identity != 255 && stats.character != identity)
            { stats.character = identity; statsRevision++; }
            return stats;
        }
        /// <summary>
        /// Keeps a departing participant's record as a retired snapshot in participantHistory,
        /// keyed by participant id.
        /// </summary>
        private void RetireParticipantStats(int slot, PlayerRunStats stats)
        {
            if (stats == null || stats.participantId == Guid.Empty) return;
            PlayerRunStats historical;
            // If history already holds a newer revision, compared with wraparound-safe signed
            // subtraction, that copy is retired instead of the live one.
            if (participantHistory.TryGetValue(stats.participantId, out historical) && historical != null &&
                (int)(historical.revision - stats.revision) > 0) stats = historical;
            PlayerRunStats retired = CloneRunStats(stats);
            retired.slot = slot; retired.departed = true; retired.retired = true;
            participantHistory[stats.participantId] = retired; statsRetainedRecords++;
            statsRetiredDirty = true;
            LogBoth("Participant record retained: " + stats.participantId.ToString("N") +
                " slot=" + slot + " damage=" + stats.damageDealt.ToString("F1", CultureInfo.InvariantCulture) +
                " kills=" + stats.kills + " taken=" + stats.damageTaken.ToString("F1", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Each live record is cloned rather than shared, so later changes to runStats do not alter
        /// the history copy until the next mirror.
        /// </summary>
        private void MirrorParticipantHistory()
        {
            // Keep the participant history current, keyed by the durable
            // participant id.
            foreach (KeyValuePair<int, PlayerRunStats> pair in runStats)
            {
                PlayerRunStats stats = pair.Value;
                if (stats == null || stats.participantId == Guid.Empty) continue;
                PlayerRunStats current = CloneRunStats(stats);
                current.slot = pair.Key;
                participantHistory[stats.participantId] = current;
            }
        }
        /// <summary>
        /// Returns history records whose slot is no longer held by the same participant. The list
        /// is a reused scratch buffer that is cleared on every call.
        /// </summary>
        private List<PlayerRunStats> RetiredParticipantRecords()
        {
            statsRetiredScratch.Clear();
            foreach (KeyValuePair<Guid, PlayerRunStats> pair in participantHistory)
            {
                PlayerRunStats current;
                if (!runStats.TryGetValue(pair.Value.slot, out current) || current == null ||
                    current.participantId != pair.Key)
                    statsRetiredScratch.Add(pair.Value);
            }
            return statsRetiredScratch;
        }
        /// <summary>
        /// An empty string means no room could be resolved; the ledger callers skip recording in
        /// that case.
        /// </summary>
        private static string RoomLedgerKey(HealthHaver health)
        {
            if (health == null) return "";
            AIActor actor = health.aiActor;
            if (actor == null) return "";
            RoomHandler room = actor.ParentRoom;
            if (room == null) return "";
            string roomName = room.GetRoomName();
            return string.IsNullOrEmpty(roomName) ? "" : roomName;
        }
        /// <summary>
        /// roomLedgerOrder records the order in which rooms were first seen.
        /// </summary>
        private RoomLedgerEntry RoomLedgerFor(string room)
        {
            RoomLedgerEntry entry;
            if (!roomLedger.TryGetValue(room, out entry))
            {
                entry = new RoomLedgerEntry(); entry.room = room; roomLedger[room] = entry;
                roomLedgerOrder.Add(room);
            }
            return entry;
        }
        /// <summary>
        /// Logs each slot's per-room shares, slots 0 to 3, summed across rooms next to the record's
        /// own damage totals. Only the host writes this log.
        /// </summary>
        private void LogRunStatsShares()
        {
            if (!hosting || IsClient) return;
            StringBuilder sb = new StringBuilder("Run stats shares at freeze:");
            for (int s = 0; s <= 3; s++)
            {
                PlayerRunStats st;
                if (!runStats.TryGetValue(s, out st) || st == null) continue;
                double roomDamage = 0.0, bossDamage = 0.0; int roomKills = 0;
                for (int i = 0; i < st.rooms.Count; i++)
                {
                    roomDamage += st.rooms[i].damage;
                    bossDamage += st.rooms[i].bossDamage;
                    roomKills += st.rooms[i].kills;
                }
                sb.Append(" [s").Append(s)
                  .Append(" rooms=").Append(st.rooms.Count)
                  .Append(" dmg=").Append(roomDamage.ToString("F1", CultureInfo.InvariantCulture))
                  .Append(" kills=").Append(roomKills)
                  .Append(" bosses=").Append(st.bosses)
                  .Append(" dealt=").Append(st.damageDealt.ToString("F1", CultureInfo.InvariantCulture))
                  .Append(" bossDamage=").Append(bossDamage.ToString("F1", CultureInfo.InvariantCulture))
                  .Append("]");
            }
            LogBoth(sb.ToString());
        }
        /// <summary>
        /// The room total always grows; a per-player share is added only for slots 0 to 3, and
        /// GetRunStats may create that slot's record.
        /// </summary>
        private void RecordRoomHit(HealthHaver health, float applied, int slot)
        {
            if (applied <= 0f) return;
            string room = RoomLedgerKey(health); if (room.Length == 0) return;
            RoomLedgerFor(room).damage += applied;
            if (slot >= 0 && slot <= 3)
            {
                RoomLedgerShare share = RoomShareFor(GetRunStats(slot), room);
                share.damage += applied;
                if (health.IsBoss) share.bossDamage += applied;
            }
            roomLedgerEvents++; statsRevision++;
        }
        // Rows carrying a wire room id match by the room's hash; other rows
        // match by the full room key.
        private static RoomLedgerShare RoomShareFor(PlayerRunStats stats, string room)
        {
            // The room hash is computed at most once, and only when a row with a wire id is met.
            ulong? wireRoom = null;
            for (int index = 0; index < stats.rooms.Count; index++)
            {
                RoomLedgerShare row = stats.rooms[index];
                if (row.wireRoom.HasValue)
                {
                    if (!wireRoom.HasValue) wireRoom = RoomShareHash(room);
                    if (row.wireRoom == wireRoom.Value) return row;
                }
                else if (row.room == room) return row;
            }
            // Rows created here store the room name and no wire id.
            RoomLedgerShare share = new RoomLedgerShare();
            share.room = room; stats.rooms.Add(share);
            return share;
        }
        /// <summary>
        /// Credits a kill once per enemy: only when the observed hit made a live enemy die, and
        /// only while the hosted session is open.
        /// </summary>
        private void NoteEnemyDeathCredit(HealthHaver health, DamageObservation observation)
        {
            if (!hosting || !sessionStarted || settlementFinalized ||
                health == null || observation == null || observation.wasDead || !health.IsDead) return;
            EnemyState enemy; int id;
            // The tracked enemy must be the same object the observation saw, on the current floor,
            // with its death not yet recorded.
            if (!TryFindEnemy(health, out id, out enemy) || enemy != observation.enemy ||
                enemy.floor != hostFloorCounter || enemy.deathObserved) return;
            enemy.deathObserved = true;
            enemy.deathParticipant = observation.participantId;
            if (enemy.deathParticipant != Guid.Empty)
                nativeCombatDeathOwners[health] = enemy.deathParticipant;
            PlayerRunStats stats = FindRecordedParticipant(enemy.deathParticipant);
            // If no record exists for the participant, the observation's slot is used, but only
            // while that participant still owns the slot.
            if (stats == null && enemy.deathParticipant != Guid.Empty &&
                observation.slot >= 0 && observation.slot <= 3 &&
                ParticipantForSlot(observation.slot) == enemy.deathParticipant)
                stats = GetRunStats(observation.slot);
            if (stats != null)
            {
                stats.kills++; stats.revision++;
                if (stats.retired) statsRetiredDirty = true;
                statsRevision++;
                MarkStatsBroadcastDirty();
            }
            // Deaths with no credited record, and boss deaths, are always logged.
            if (verboseLogs || stats == null || health.IsBoss)
                LogBoth("STATS-DEATH floor=" + enemy.floor + " native=" +
                    health.GetInstanceID() + " participant=" + enemy.deathParticipant.ToString("N") +
                    " totalCredited=" + (stats != null) + " room=" + RoomLedgerKey(health));
            RecordEnemyRoomDeath(enemy, health, health.IsBoss);
        }
        /// <summary>
        /// Searches live records first, then participantHistory.
        /// </summary>
        private PlayerRunStats FindRecordedParticipant(Guid participant)
        {
            if (participant == Guid.Empty) return null;
            foreach (PlayerRunStats stats in runStats.Values)
                if (stats != null && stats.participantId == participant) return stats;
            PlayerRunStats retired;
            return participantHistory.TryGetValue(participant, out retired) &&
                retired != null && retired.participantId == participant ? retired : null;
        }
        /// <summary>
        /// Adds a room kill for an enemy's body once, and credits the killer only if
        /// NoteEnemyDeathCredit observed the death.
        /// </summary>
        private void RecordEnemyRoomDeath(EnemyState enemy, HealthHaver health, bool boss)
        {
            string room;
            if (!hosting || !sessionStarted || settlementFinalized ||
                enemy == null || enemy.floor != hostFloorCounter || enemy.roomDeathRecorded ||
                health == null || enemy.actor == null ||
                enemy.actor.healthHaver != health || !health.IsDead) return;
            // Each body is recorded once per floor; the reference check tells
            // a recycled instance id apart from the recorded body.
            int nativeId = health.GetInstanceID();
            // The set of recorded bodies is reset when the floor changes.
            if (recordedRoomDeathFloor != hostFloorCounter)
            { recordedRoomDeathBodies.Clear(); recordedRoomDeathFloor = hostFloorCounter; }
            HealthHaver recorded;
            if (recordedRoomDeathBodies.TryGetValue(nativeId, out recorded) &&
                object.ReferenceEquals(recorded, health)) return;
            recordedRoomDeathBodies[nativeId] = health;
            enemy.roomDeathRecorded = true;
            PlayerRunStats killer = enemy.deathObserved ? FindRecordedParticipant(enemy.deathParticipant) : null;
            room = RoomLedgerKey(health);
            RecordRoomKill(room, boss, killer);
            if (verboseLogs || boss || killer == null || room.Length == 0)
                LogBoth("STATS-ROOM-DEATH floor=" + enemy.floor + " native=" + nativeId +
                    " observed=" + enemy.deathObserved + " participant=" + enemy.deathParticipant.ToString("N") +
                    " room=" + room + " boss=" + boss);
        }
        /// <summary>
        /// An empty room key records nothing. Otherwise the room total and, if a killer is given,
        /// that killer's room share both rise.
        /// </summary>
        private void RecordRoomKill(string room, bool boss, PlayerRunStats killer)
        {
            if (room.Length == 0) return;
            RoomLedgerEntry entry = RoomLedgerFor(room);
            entry.kills++;
            if (boss) entry.bosses++;
            if (killer != null)
            {
                RoomLedgerShare share = RoomShareFor(killer, room);
                share.kills++; if (boss) share.bosses++;
                killer.revision++;
                if (killer.retired) statsRetiredDirty = true;
            }
            roomLedgerEvents++; statsRevision++;
        }
    }
}
