/*
 * Mirrors traps laid by trap-spawning enemies from the host to clients, and also holds frame-gap
 * timing and render-hook diagnostics. On the host, three postfixes spot trap spawns, trap removals
 * and puff effects, match each trap to an owner record and a per-owner ordinal, and broadcast
 * small records whose kind is 1 for a spawn, 2 for a removal, 3 for dropping every trap of an
 * enemy, and 4 or 5 for a puff. Clients key each record by enemy and ordinal, apply it to a local
 * replica, or queue it until the enemy's spawner exists locally. TickFuselierTraps runs the
 * per-tick upkeep on both sides, clearing state on floor changes and pruning clients on room
 * changes.
 */
using BepInEx;
using Dungeonator;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Swaps the returned enumerator for a wrapper tied to the owner record, but only on a
        /// started host session; clients and plain single-player keep the unchanged enumerator.
        /// </summary>
        public static void FuselierSpawnTrapPostfix(TrapSpawnerController __instance, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted || __instance == null || __result == null) return;
            // A null owner means the spawner has no trap prefab or its enemy id is out of range,
            // so that spawner is not mirrored.
            FuselierTrapOwner owner = plugin.TrackFuselierTrapOwner(__instance);
            if (owner != null) __result = new FuselierSpawnTrapIterator(plugin, owner, __result);
        }

        /// <summary>
        /// The wrapper is applied only when the trap object being removed (__0) was bound by an
        /// earlier spawn capture; unbound traps keep their original enumerator.
        /// </summary>
        public static void FuselierDestroyTrapPostfix(TrapSpawnerController __instance, GameObject __0, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted || __instance == null || __0 == null || __result == null) return;
            FuselierTrapBinding binding;
            if (!plugin.fuselierTrapBindings.TryGetValue(__0.GetInstanceID(), out binding)) return;
            __result = new FuselierDestroyTrapIterator(plugin, binding, __0, __result);
        }

        /// <summary>
        /// Reacts only when the spawned effect is the same prefab as the puff of the capture in
        /// progress, so other effects spawned in that window are ignored.
        /// </summary>
        public static void FuselierSpawnVfxPostfix(GameObject __0, Vector3 __1, GameObject __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            FuselierTrapCapture capture = fuselierTrapCapture;
            if (plugin == null || capture == null || __0 == null || __result == null || capture.poofPrefab == null || __0 != capture.poofPrefab ||
                plugin.IsClient || !plugin.hosting || !plugin.sessionStarted) return;
            plugin.CaptureFuselierTrapPoof(capture, __1);
        }

        /// <summary>
        /// Returns one owner per spawner instance ID and creates it on first use; an enemy id below
        /// zero or above TrapOwnerFamily yields null.
        /// </summary>
        private FuselierTrapOwner TrackFuselierTrapOwner(TrapSpawnerController spawner)
        {
            if (spawner.Trap == null) return null;
            AIActor actor = spawner.GetComponent<AIActor>();
            int enemy = EnemyIdForActor(actor);
            if (enemy < 0 || enemy > TrapOwnerFamily) return null;
            int key = spawner.GetInstanceID();
            FuselierTrapOwner owner;
            if (fuselierTrapOwners.TryGetValue(key, out owner)) return owner;
            // The first owner on a floor stamps the host floor counter, which TickFuselierTraps
            // later compares to spot a floor change.
            if (fuselierTrapHostFloor == 0) fuselierTrapHostFloor = hostFloorCounter;
            owner = new FuselierTrapOwner { key = key, spawner = spawner, actor = actor, enemy = enemy };
            fuselierTrapOwners[key] = owner;
            return owner;
        }

        /// <summary>
        /// A capture with a binding belongs to a trap removal and reuses that trap's ordinal as
        /// kind 5; otherwise it belongs to a spawn and is sent as kind 4.
        /// </summary>
        private void CaptureFuselierTrapPoof(FuselierTrapCapture capture, Vector3 position)
        {
            if (capture.binding != null)
            {
                SendFuselierTrap(5, capture.binding.enemy, capture.binding.ordinal, position);
                return;
            }
            // Zero marks an unassigned ordinal; the puff takes the next one and stores it on the
            // capture, so the trap spawned in the same capture gets the same ordinal.
            if (capture.ordinal == 0) capture.ordinal = capture.owner.nextOrdinal++;
            SendFuselierTrap(4, capture.owner.enemy, capture.ordinal, position);
        }

        /// <summary>
        /// Detects a new trap by comparing the spawner's trap list, read by reflection, with the
        /// count saved before the spawn; for example priorCount 2 and a list of 3 takes traps[2].
        /// </summary>
        private void CaptureFuselierTrapSpawn(FuselierTrapOwner owner, FuselierTrapCapture capture)
        {
            List<GameObject> traps = (List<GameObject>)FuselierTrapList.GetValue(owner.spawner);
            if (traps.Count <= capture.priorCount) return;
            GameObject trap = traps[traps.Count - 1];
            if (trap == null) return;
            int instance = trap.GetInstanceID();
            // A trap already bound is not sent again, so a repeat capture of the same object sends
            // no second spawn.
            if (fuselierTrapBindings.ContainsKey(instance)) return;
            ushort ordinal = capture.ordinal;
            if (ordinal == 0) ordinal = capture.ordinal = owner.nextOrdinal++;
            // The binding is keyed by the trap's instance ID so the removal postfix can find the
            // enemy and ordinal from the object alone.
            fuselierTrapBindings[instance] = new FuselierTrapBinding { owner = owner, enemy = owner.enemy, ordinal = ordinal };
            SendFuselierTrap(1, owner.enemy, ordinal, trap.transform.position);
        }

        private void CaptureFuselierTrapDestroy(FuselierTrapBinding binding, int instance, Vector3 position)
        {
            FuselierTrapBinding bound;
            // The stored binding must be the same object passed in; if the owner was dropped or
            // the entry replaced meanwhile, no removal is sent.
            if (!fuselierTrapBindings.TryGetValue(instance, out bound) || !ReferenceEquals(bound, binding)) return;
            fuselierTrapBindings.Remove(instance);
            SendFuselierTrap(2, binding.enemy, binding.ordinal, position);
        }

        /// <summary>
        /// Each call advances the sequence even when Build returns null and nothing is broadcast;
        /// the enemy id is narrowed to 16 bits in the record.
        /// </summary>
        private void SendFuselierTrap(byte kind, int enemy, ushort ordinal, Vector3 position)
        {
            fuselierTrapSequence++;
            FuselierTrapWire.Record record = new FuselierTrapWire.Record {
                enemy = (ushort)enemy, ordinal = ordinal, kind = kind, sequence = fuselierTrapSequence,
                positionX = position.x, positionY = position.y, positionZ = position.z };
            byte[] packet = FuselierTrapWire.Build(WireRevision, record);
            if (packet != null) BroadcastWorldPacket(packet);
        }

        /// <summary>
        /// Pending keys pack the enemy in the upper 16 bits, so shifting right by 16 selects every
        /// ordinal of that enemy; keys are copied first because removal edits the dictionary.
        /// </summary>
        private void ClearFuselierTrapPending(int enemy)
        {
            List<int> keys = new List<int>();
            foreach (KeyValuePair<int, List<FuselierTrapWire.Record>> kvp in fuselierTrapPending)
                if (kvp.Key >> 16 == enemy) keys.Add(kvp.Key);
            for (int i = 0; i < keys.Count; i++) RemoveFuselierTrapPending(keys[i]);
        }

        /// <summary>
        /// Sends kind 3 with ordinal 0 so clients drop all of this enemy's traps, then erases every
        /// binding and the owner entry on the host.
        /// </summary>
        private void DropFuselierTrapOwner(FuselierTrapOwner owner)
        {
            SendFuselierTrap(3, owner.enemy, 0, Vector3.zero);
            ClearFuselierTrapPending(owner.enemy);
            List<int> keys = new List<int>();
            foreach (KeyValuePair<int, FuselierTrapBinding> kvp in fuselierTrapBindings)
                if (ReferenceEquals(kvp.Value.owner, owner)) keys.Add(kvp.Key);
            for (int i = 0; i < keys.Count; i++) fuselierTrapBindings.Remove(keys[i]);
            fuselierTrapOwners.Remove(owner.key);
        }

        /// <summary>
        /// Runs each tick and picks its branch by role: no session clears everything, a client
        /// tracks floor and room, a non-host clears owners, and a host checks its floor and drops
        /// dead owners.
        /// </summary>
        private void TickFuselierTraps()
        {
            if (!sessionStarted)
            {
                if (fuselierTrapOwners.Count != 0 || fuselierTrapReplicas.Count != 0 || fuselierTrapPoofs.Count != 0 || fuselierTrapPending.Count != 0)
                    ClearFuselierTraps();
                return;
            }
            if (IsClient)
            {
                if (fuselierTrapClientFloor != myFloor)
                {
                    // A change counts only when both the old and new floor are nonzero, so the
                    // first floor reading after a reset clears nothing.
                    if (fuselierTrapClientFloor != 0 && myFloor != 0) ClearFuselierTraps();
                    fuselierTrapClientFloor = myFloor;
                }
                GameManager game = GameManager.Instance;
                RoomHandler room = game != null && game.PrimaryPlayer != null ? game.PrimaryPlayer.CurrentRoom : null;
                // Requires a room from an earlier tick, so the first known room after a reset
                // prunes nothing; leaving a room removes replicas, puffs and queued records that
                // sit in other rooms.
                if (fuselierTrapRoomKnown && room != null && fuselierTrapRoom != room)
                {
                    ClearFuselierTrapsOutsideRoom(room);
                    ClearFuselierTrapPendingOutsideRoom(room);
                    fuselierTrapClientFloor = myFloor;
                }
                fuselierTrapRoom = room;
                fuselierTrapRoomKnown = room != null;
                // Queued records are retried every tick, since the enemy they wait for may have
                // appeared since the last try.
                if (fuselierTrapPending.Count != 0) RetryFuselierTrapPending();
                return;
            }
            if (!hosting)
            {
                if (fuselierTrapOwners.Count != 0) ClearFuselierTraps();
                return;
            }
            // A nonzero stamp that differs from the current floor counter means the host changed
            // floor; ClearFuselierTraps then sends kind 3 per owner before wiping state.
            if (fuselierTrapHostFloor != 0 && fuselierTrapHostFloor != hostFloorCounter)
            {
                ClearFuselierTraps();
                return;
            }
            // Owners whose spawner or actor has been destroyed are collected first, because
            // DropFuselierTrapOwner removes entries from the dictionary being enumerated.
            List<FuselierTrapOwner> dropped = null;
            foreach (FuselierTrapOwner owner in fuselierTrapOwners.Values)
            {
                if (owner.spawner == null || owner.actor == null)
                {
                    if (dropped == null) dropped = new List<FuselierTrapOwner>();
                    dropped.Add(owner);
                }
            }
            if (dropped == null) return;
            for (int i = 0; i < dropped.Count; i++) DropFuselierTrapOwner(dropped[i]);
        }

        /// <summary>
        /// Client side entry for one received record; records that fail TryRead are ignored.
        /// </summary>
        private void HandleFuselierTraps(byte[] data)
        {
            if (!IsClient || !sessionStarted) return;
            FuselierTrapWire.Record record;
            if (!FuselierTrapWire.TryRead(data, WireRevision, out record)) return;
            if (fuselierTrapClientFloor == 0) fuselierTrapClientFloor = myFloor;
            // Kind 3 carries no usable ordinal and clears every replica, puff and queued record of
            // the enemy.
            if (record.kind == 3)
            {
                ClearFuselierTrapEnemy(record.enemy);
                return;
            }
            // Combines enemy and ordinal into one key; enemy 3 with ordinal 7 gives 3 × 65536 + 7
            // = 196615.
            int key = record.enemy << 16 | record.ordinal;
            List<FuselierTrapWire.Record> pending;
            // A queue older than its 15-second lifetime is discarded before this record is
            // handled, so stale records are never replayed.
            if (fuselierTrapPending.TryGetValue(key, out pending) && Time.unscaledTime >= fuselierTrapPendingExpiry[key])
            {
                RemoveFuselierTrapPending(key);
                pending = null;
            }
            // Records are applied at once only when nothing is queued for the key; otherwise they
            // join the queue so order is kept behind earlier records.
            if (pending == null)
            {
                FuselierTrapReplica replica;
                if (fuselierTrapReplicas.TryGetValue(key, out replica) || TryCreateFuselierTrapReplica(record, key, out replica))
                {
                    HandleFuselierTrapRecord(record, replica);
                    return;
                }
                // At most 128 keys can be queued at once; a record for a new key beyond that is
                // dropped.
                if (fuselierTrapPending.Count >= 128) return;
                fuselierTrapPending[key] = pending = new List<FuselierTrapWire.Record>();
                fuselierTrapPendingExpiry[key] = Time.unscaledTime + 15f;
            }
            // A queue holds at most 16 records; when full only a removal (kind 2) is accepted, and
            // it replaces the last queued record so the trap can still be removed.
            if (pending.Count >= 16)
            {
                if (record.kind != 2) return;
                pending.RemoveAt(pending.Count - 1);
            }
            pending.Add(record);
        }

        /// <summary>
        /// Replays queued records in order, stopping at the first that still cannot build a
        /// replica, and removes only the applied prefix.
        /// </summary>
        private void DrainFuselierTrapPending(int key)
        {
            List<FuselierTrapWire.Record> records;
            if (!fuselierTrapPending.TryGetValue(key, out records)) return;
            // An expired queue is dropped instead of replayed.
            if (Time.unscaledTime >= fuselierTrapPendingExpiry[key])
            {
                RemoveFuselierTrapPending(key);
                return;
            }
            FuselierTrapReplica replica;
            fuselierTrapReplicas.TryGetValue(key, out replica);
            int handled = 0;
            for (; handled < records.Count; handled++)
            {
                if (replica == null && !TryCreateFuselierTrapReplica(records[handled], key, out replica)) break;
                HandleFuselierTrapRecord(records[handled], replica);
            }
            if (handled == 0) return;
            // With 5 queued records and a stop at index 2, two are removed and three stay for a
            // later retry.
            records.RemoveRange(0, handled);
            if (records.Count == 0) RemoveFuselierTrapPending(key);
        }

        /// <summary>
        /// Round-robins over queued keys, draining at most four per call so a long queue is spread
        /// across ticks.
        /// </summary>
        private void RetryFuselierTrapPending()
        {
            fuselierTrapRetryKeys.Clear();
            fuselierTrapRetryKeys.AddRange(fuselierTrapPending.Keys);
            int count = fuselierTrapRetryKeys.Count;
            if (count == 0) return;
            // The modulo keeps the saved cursor valid when keys were removed since the last call;
            // with 6 keys and cursor 5 this call drains indexes 5, 0, 1 and 2 and leaves the
            // cursor at 3.
            fuselierTrapRetryCursor %= count;
            for (int i = 0; i < Math.Min(count, 4); i++)
            {
                DrainFuselierTrapPending(fuselierTrapRetryKeys[fuselierTrapRetryCursor]);
                if (++fuselierTrapRetryCursor == count) fuselierTrapRetryCursor = 0;
            }
        }

        /// <summary>
        /// The queue and its expiry are removed together so the expiry lookups in
        /// HandleFuselierTraps and DrainFuselierTrapPending always find an entry for each queued
        /// key.
        /// </summary>
        private void RemoveFuselierTrapPending(int key)
        {
            fuselierTrapPending.Remove(key);
            fuselierTrapPendingExpiry.Remove(key);
        }

        /// <summary>
        /// Applies one record to a replica; a spawn records the room at its position first so room
        /// pruning works before the trap exists, and kinds other than 1, 2, 4 and 5 do nothing.
        /// </summary>
        private void HandleFuselierTrapRecord(FuselierTrapWire.Record record, FuselierTrapReplica replica)
        {
            Vector3 position = new Vector3(record.positionX, record.positionY, record.positionZ);
            if (record.kind == 1)
            {
                replica.room = FuselierTrapRoomAt(position);
                SpawnFuselierTrap(replica, position);
                return;
            }
            if (record.kind == 4 || record.kind == 5)
            {
                SpawnFuselierPoof(replica.enemy, replica.poofPrefab, position);
                return;
            }
            if (record.kind == 2) DestroyFuselierTrapReplica(replica);
        }

        /// <summary>
        /// A replica can be built only when the client has an actor for the enemy id carrying a
        /// TrapSpawnerController with a trap prefab; its prefabs and trigger delay come from that
        /// local spawner.
        /// </summary>
        private bool TryCreateFuselierTrapReplica(FuselierTrapWire.Record record, int key, out FuselierTrapReplica replica)
        {
            replica = null;
            EnemyState state;
            if (!enemyStates.TryGetValue(record.enemy, out state) || state.actor == null) return false;
            TrapSpawnerController spawner = state.actor.GetComponent<TrapSpawnerController>();
            if (spawner == null || spawner.Trap == null) return false;
            replica = new FuselierTrapReplica {
                trapPrefab = spawner.Trap, poofPrefab = spawner.PoofVfx, enemy = record.enemy, ordinal = record.ordinal,
                additionalTriggerDelay = spawner.AdditionalTriggerDelayTime,
                room = FuselierTrapRoomAt(new Vector3(record.positionX, record.positionY, record.positionZ)) };
            fuselierTrapReplicas[key] = replica;
            return true;
        }

        /// <summary>
        /// Floors x and y to a dungeon cell; a missing dungeon or an invalid cell gives null, which
        /// the room pruning treats as belonging to no other room.
        /// </summary>
        private static RoomHandler FuselierTrapRoomAt(Vector3 position)
        {
            GameManager game = GameManager.Instance;
            if (game == null || game.Dungeon == null || game.Dungeon.data == null) return null;
            IntVector2 cell = new IntVector2(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));
            if (!game.Dungeon.data.CheckInBoundsAndValid(cell)) return null;
            return game.Dungeon.data.GetAbsoluteRoomFromPosition(cell);
        }

        /// <summary>
        /// Puffs are stored per enemy with their room so they can be despawned by
        /// ClearFuselierTrapEnemy, room changes or a full clear.
        /// </summary>
        private void SpawnFuselierPoof(int enemy, GameObject poofPrefab, Vector3 position)
        {
            if (poofPrefab == null) return;
            GameObject poof = SpawnManager.SpawnVFX(poofPrefab, position, Quaternion.identity);
            if (poof == null) return;
            List<FuselierTrapPoof> poofs;
            if (!fuselierTrapPoofs.TryGetValue(enemy, out poofs))
            {
                poofs = new List<FuselierTrapPoof>();
                fuselierTrapPoofs[enemy] = poofs;
            }
            poofs.Add(new FuselierTrapPoof { instance = poof, room = FuselierTrapRoomAt(position) });
        }

        /// <summary>
        /// Skips when a trap instance already exists, so a repeated spawn record does not create a
        /// second trap for the same key.
        /// </summary>
        private void SpawnFuselierTrap(FuselierTrapReplica replica, Vector3 position)
        {
            if (replica.trapPrefab == null || replica.instance != null) return;
            GameObject trap = UnityEngine.Object.Instantiate<GameObject>(replica.trapPrefab, position, Quaternion.identity);
            if (trap == null) return;
            replica.instance = trap;
            // A positive extra delay is applied by temporarily disabling the new trap for that
            // many seconds.
            if (replica.additionalTriggerDelay > 0f)
            {
                BasicTrapController controller = trap.GetComponent<BasicTrapController>();
                if (controller != null) controller.TemporarilyDisableTrap(replica.additionalTriggerDelay);
            }
        }

        /// <summary>
        /// Also discards any queued records for the key, so records still waiting are not replayed
        /// onto a trap that is gone.
        /// </summary>
        private void DestroyFuselierTrapReplica(FuselierTrapReplica replica)
        {
            int key = replica.enemy << 16 | replica.ordinal;
            RemoveFuselierTrapPending(key);
            if (replica.instance != null) UnityEngine.Object.Destroy(replica.instance);
            fuselierTrapReplicas.Remove(key);
        }

        /// <summary>
        /// Keys are gathered before destroying, because DestroyFuselierTrapReplica removes entries
        /// from the replica dictionary.
        /// </summary>
        private void ClearFuselierTrapEnemy(int enemy)
        {
            ClearFuselierTrapPending(enemy);
            List<int> keys = new List<int>();
            foreach (KeyValuePair<int, FuselierTrapReplica> kvp in fuselierTrapReplicas)
                if (kvp.Value.enemy == enemy) keys.Add(kvp.Key);
            for (int i = 0; i < keys.Count; i++) DestroyFuselierTrapReplica(fuselierTrapReplicas[keys[i]]);
            List<FuselierTrapPoof> poofs;
            if (!fuselierTrapPoofs.TryGetValue(enemy, out poofs)) return;
            for (int i = 0; i < poofs.Count; i++)
                if (poofs[i].instance != null) SpawnManager.Despawn(poofs[i].instance);
            fuselierTrapPoofs.Remove(enemy);
        }

        /// <summary>
        /// Keeps only replicas and puffs in the given room or in no known room; a live instance is
        /// located by its current position, otherwise by the room stored when it was recorded.
        /// </summary>
        private void ClearFuselierTrapsOutsideRoom(RoomHandler room)
        {
            List<int> keys = new List<int>();
            foreach (KeyValuePair<int, FuselierTrapReplica> kvp in fuselierTrapReplicas)
            {
                FuselierTrapReplica replica = kvp.Value;
                RoomHandler trapRoom = replica.instance != null ? FuselierTrapRoomAt(replica.instance.transform.position) : replica.room;
                if (trapRoom != null && trapRoom != room) keys.Add(kvp.Key);
            }
            for (int i = 0; i < keys.Count; i++) DestroyFuselierTrapReplica(fuselierTrapReplicas[keys[i]]);
            List<int> enemies = new List<int>(fuselierTrapPoofs.Keys);
            for (int i = 0; i < enemies.Count; i++)
            {
                List<FuselierTrapPoof> poofs = fuselierTrapPoofs[enemies[i]];
                int kept = 0;
                for (int j = 0; j < poofs.Count; j++)
                {
                    FuselierTrapPoof poof = poofs[j];
                    RoomHandler poofRoom = poof.instance != null ? FuselierTrapRoomAt(poof.instance.transform.position) : poof.room;
                    // Compacts the list in place: kept puffs move to the front and the tail is
                    // removed after the loop, despawning those left behind.
                    if (poofRoom == null || poofRoom == room) poofs[kept++] = poof;
                    else if (poof.instance != null) SpawnManager.Despawn(poof.instance);
                }
                poofs.RemoveRange(kept, poofs.Count - kept);
                if (poofs.Count == 0) fuselierTrapPoofs.Remove(enemies[i]);
            }
        }

        /// <summary>
        /// A queue's room comes from its first spawn or removal record; a queue holding only puffs
        /// has no room and is kept.
        /// </summary>
        private void ClearFuselierTrapPendingOutsideRoom(RoomHandler room)
        {
            List<int> keys = new List<int>();
            foreach (KeyValuePair<int, List<FuselierTrapWire.Record>> kvp in fuselierTrapPending)
            {
                RoomHandler trapRoom = null;
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    FuselierTrapWire.Record record = kvp.Value[i];
                    if (record.kind == 1 || record.kind == 2)
                    {
                        trapRoom = FuselierTrapRoomAt(new Vector3(record.positionX, record.positionY, record.positionZ));
                        break;
                    }
                }
                if (trapRoom != null && trapRoom != room) keys.Add(kvp.Key);
            }
            for (int i = 0; i < keys.Count; i++) RemoveFuselierTrapPending(keys[i]);
        }

        /// <summary>
        /// Only a started host broadcasts kind 3 for each owner, and it does so before the owner
        /// table is cleared so clients learn which enemies to drop.
        /// </summary>
        private void ClearFuselierTraps()
        {
            if (!IsClient && hosting && sessionStarted)
            {
                foreach (FuselierTrapOwner owner in new List<FuselierTrapOwner>(fuselierTrapOwners.Values))
                    SendFuselierTrap(3, owner.enemy, 0, Vector3.zero);
            }
            foreach (FuselierTrapReplica replica in fuselierTrapReplicas.Values)
                if (replica.instance != null) UnityEngine.Object.Destroy(replica.instance);
            foreach (List<FuselierTrapPoof> poofs in fuselierTrapPoofs.Values)
                for (int i = 0; i < poofs.Count; i++)
                    if (poofs[i].instance != null) SpawnManager.Despawn(poofs[i].instance);
            fuselierTrapPoofs.Clear();
            fuselierTrapReplicas.Clear();
            fuselierTrapBindings.Clear();
            fuselierTrapOwners.Clear();
            fuselierTrapPending.Clear();
            fuselierTrapPendingExpiry.Clear();
            fuselierTrapRetryKeys.Clear();
            fuselierTrapRetryCursor = 0;
            fuselierTrapRoom = null;
            fuselierTrapRoomKnown = false;
            // Both floor markers return to zero, so the next owner or record stamps a fresh floor
            // instead of triggering another clear.
            fuselierTrapHostFloor = 0;
            fuselierTrapClientFloor = 0;
        }

        /// <summary>
        /// Ids outside the name table print as "#" followed by the number.
        /// </summary>
        private static string GapMarkName(int id)
        {
            if (id >= 0 && id < gapMarkNames.Length) return gapMarkNames[id];
            return "#" + id;
        }

        /// <summary>
        /// Cameras are kept as "instanceId|name" entries and matched by the "id|" prefix; an unseen
        /// camera is appended and its new index returned.
        /// </summary>
        private static int GapCamIndex(Camera camera)
        {
            if (camera == null) return -1;
            int id = camera.GetInstanceID();
            for (int i = 0; i < gapCamNames.Count; i++)
                if (gapCamNames[i].StartsWith(id + "|")) return i;
            gapCamNames.Add(id + "|" + camera.name);
            return gapCamNames.Count - 1;
        }

        private static string GapCamName(int idx)
        {
            if (idx < 0 || idx >= gapCamNames.Count) return "-";
            string entry = gapCamNames[idx];
            int separator = entry.IndexOf('|');
            if (separator >= 0) return entry.Substring(separator + 1);
            return entry;
        }

        /// <summary>
        /// Measures time since the previous mark and keeps the eight largest gaps, each with its
        /// start and end mark, camera and gen-0 collection delta.
        /// </summary>
        internal static void GapMark(int markId, Camera camera)
        {
            long now = Stopwatch.GetTimestamp();
            int cam = GapCamIndex(camera);
            int gc = GC.CollectionCount(0);
            if (gapLastId >= 0)
            {
                // Stopwatch ticks become milliseconds; with a frequency of 10,000,000, a
                // difference of 250,000 ticks gives 25 ms.
                long ms = (now - gapLastTick) * 1000L / Stopwatch.Frequency;
                int slot = -1;
                for (int i = 0; i < 8; i++)
                {
                    if (gapMs[i] == 0L) { slot = i; break; }
                }
                // With no empty slot, the smallest stored gap is the candidate, and it is replaced
                // only when the new gap is larger.
                if (slot < 0)
                {
                    slot = 0;
                    for (int i = 1; i < 8; i++)
                        if (gapMs[i] < gapMs[slot]) slot = i;
                }
                if (ms > gapMs[slot])
                {
                    gapMs[slot] = ms;
                    gapFrom[slot] = gapLastId;
                    gapTo[slot] = markId;
                    gapCam[slot] = cam;
                    // The collection delta is reported as -1, shown as "?", when either count is
                    // negative.
                    gapGc[slot] = gc >= 0 && gapLastGc >= 0 ? gc - gapLastGc : -1;
                }
            }
            gapLastTick = now;
            gapLastId = markId;
            gapLastCam = cam;
            gapLastGc = gc;
        }

        /// <summary>
        /// Clears the gap table and makes the current time and collection count the baseline for
        /// the next mark.
        /// </summary>
        internal void GapReset()
        {
            for (int i = 0; i < 8; i++)
            {
                gapMs[i] = 0L;
                gapFrom[i] = -1;
                gapTo[i] = -1;
                gapCam[i] = -1;
                gapGc[i] = -1;
            }
            gapLastTick = Stopwatch.GetTimestamp();
            gapLastId = -1;
            gapLastCam = -1;
            gapLastGc = GC.CollectionCount(0);
        }

        /// <summary>
        /// Reports up to the three largest gaps, largest first; each reported slot is zeroed, so
        /// the summary consumes what it prints.
        /// </summary>
        internal string GapSummary()
        {
            StringBuilder sb = new StringBuilder(400);
            for (int n = 0; n < 3; n++)
            {
                int best = -1;
                for (int i = 0; i < 8; i++)
                    if (gapMs[i] > 0L && (best < 0 || gapMs[i] > gapMs[best])) best = i;
                if (best < 0) break;
                sb.Append(" GAP ms=").Append(gapMs[best])
                  .Append(" from=").Append(GapMarkName(gapFrom[best]))
                  .Append(" to=").Append(GapMarkName(gapTo[best]))
                  .Append(" cam=").Append(GapCamName(gapCam[best]))
                  .Append(" gc=").Append(gapGc[best] < 0 ? "?" : gapGc[best].ToString());
                gapMs[best] = 0L;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs handler counts and names for the four render events, then wraps the three camera
        /// events; onBeforeRender is only listed, not wrapped, and any exception is logged and
        /// reported as false.
        /// </summary>
        internal bool InstallHookTimers()
        {
            string line = "HOOKS-LIST";
            try
            {
                line = line + " count=" + CountHooks(typeof(Application), "onBeforeRender") + "/" + CountHooks(typeof(Camera), "onPreCull") +
                    "/" + CountHooks(typeof(Camera), "onPreRender") + "/" + CountHooks(typeof(Camera), "onPostRender");
                line = line + " types=" + HookNames(typeof(Application), "onBeforeRender") + "," + HookNames(typeof(Camera), "onPreCull") +
                    "," + HookNames(typeof(Camera), "onPreRender") + "," + HookNames(typeof(Camera), "onPostRender");
                LogBoth(line);
                WrapCameraEvent("onPreCull", 3);
                WrapCameraEvent("onPreRender", 4);
                WrapCameraEvent("onPostRender", 5);
                return true;
            }
            catch (Exception ex)
            {
                LogBoth("HOOKS-FAIL ex=" + ex.GetType().Name + " msg=" + ex.Message);
                return false;
            }
        }

        private static FieldInfo EventField(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Reads the static delegate behind the event by reflection and counts its handlers; a
        /// missing field or no handlers gives zero.
        /// </summary>
        private static int CountHooks(Type type, string name)
        {
            Delegate hooks = EventField(type, name) == null ? null : EventField(type, name).GetValue(null) as Delegate;
            if (hooks != null) return hooks.GetInvocationList().Length;
            return 0;
        }

        /// <summary>
        /// Lists at most six handlers as "Type.Method" joined by "+", or "-" when there are none.
        /// </summary>
        private static string HookNames(Type type, string name)
        {
            Delegate hooks = EventField(type, name) == null ? null : EventField(type, name).GetValue(null) as Delegate;
            if (hooks == null) return "-";
            Delegate[] list = hooks.GetInvocationList();
            StringBuilder sb = new StringBuilder(120);
            for (int i = 0; i < list.Length && i < 6; i++)
            {
                if (i > 0) sb.Append('+');
                sb.Append(list[i].Method.DeclaringType.Name).Append('.').Append(list[i].Method.Name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the event's handler chain with each camera callback passed through
        /// WrapCameraHandler under the given mark id, counting each wrapped one in hookCount.
        /// </summary>
        private void WrapCameraEvent(string fieldName, int markId)
        {
            FieldInfo field = EventField(typeof(Camera), fieldName);
            if (field == null)
            {
                LogBoth("HOOKS-FAIL field=" + fieldName);
                return;
            }
            Delegate hooks = field.GetValue(null) as Delegate;
            if (hooks == null) return;
            Delegate[] list = hooks.GetInvocationList();
            Camera.CameraCallback combined = null;
            for (int i = 0; i < list.Length; i++)
            {
                Camera.CameraCallback callback = list[i] as Camera.CameraCallback;
                if (callback != null)
                {
                    Camera.CameraCallback wrapped = WrapCameraHandler(callback, markId);
                    combined = combined == null ? wrapped : (Camera.CameraCallback)Delegate.Combine(combined, wrapped);
                    hookCount++;
                }
            }
            // The field is overwritten only when at least one callback was wrapped; handlers that
            // are not camera callbacks are left out of the new chain.
            if (combined != null) field.SetValue(null, combined);
        }
    }
}
