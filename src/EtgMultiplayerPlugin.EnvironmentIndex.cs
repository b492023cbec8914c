using System;
using System.Collections.Generic;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // Replays of host environment states allowed per frame (EnvironmentReplayAllowed spends
        // them; ResetEnvironmentScanBudget restores the count at frame start).
        private const int EnvironmentReplaysPerFrame = 8;

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>The world tick of the environment: request and replay queues, table pushes,
        /// convergence, curse pots, kickables, rat trapdoors.</summary>
        private void TickEnvironment(float dt)
        {
            if (!sessionStarted || (!IsClient && !hosting)) return;
            bool ready = EnvironmentSceneReady();
            if (IsClient)
            {
                TickEnvironmentRequests();
                if (ready)
                {
                    DrainEnvironmentReplays(EnvironmentReplaysPerFrame);
                    DrainPendingEnvironmentObjects(4);
                    TickClientDragunBridge();
                    TickClientTablePush(dt);
                }
            }
            else if (ready && !IsHostOrClientLoading())
            {
                TickHostEnvironmentRequests();
                TickHostTablePush(dt);
                TickEnvironmentConvergence();
                TickCursePotStates();
            }
            TickKickables(dt);
            if (ready) TickRatTrapdoors(dt);
        }

        private void IndexEnvironmentObject(int id, Component found)
        {
            if (id <= 0 || found == null) return;
            if (environmentIndex.Count >= 8192) environmentIndex.Clear();
            environmentIndex[id] = found;
            environmentIndexMissingUntil.Remove(id);
        }

        /// <summary>The object still exists, is of the kind's type and still carries the id.</summary>
        private bool IsLiveEnvironmentTarget(Component found, int id, byte kind)
        {
            if (found == null || found.transform == null) return false;
            switch (kind)
            {
                case 1: if (!(found is MinorBreakable)) return false; break;
                case 2: if (!(found is MajorBreakable)) return false; break;
                case 3: if (!(found is BreakableObject)) return false; break;
                case 4: if (!(found is FlippableCover)) return false; break;
            }
            return EnvironmentId(kind, found) == id;
        }

        /// <summary>Looks the id up in the kind's list; records how many entries are live and the
        /// nearest one's distance to the reported position for the miss line.</summary>
        private Component SearchEnvironmentLists(int id, byte kind, Vector2 position)
        {
            switch (kind)
            {
                case 1: return SearchEnvironmentList(minorList, id, kind, position);
                case 2: return SearchEnvironmentList(majorList, id, kind, position);
                case 3: return SearchEnvironmentList(breakableList, id, kind, position);
                case 4: return SearchEnvironmentList(tableList, id, kind, position);
                default: return null;
            }
        }

        private Component SearchEnvironmentList<T>(List<T> list, int id, byte kind, Vector2 position) where T : Component
        {
            float nearest = float.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                T item = list[i];
                if (item == null) continue;
                environmentResolveListLive++;
                if (EnvironmentId(kind, item) == id) return item;
                float distance = Vector2.Distance(item.transform.position, position);
                if (distance < nearest) nearest = distance;
            }
            if (nearest < float.MaxValue) environmentResolveNearestX1000 = (int)Mathf.Min(nearest * 1000f, int.MaxValue);
            return null;
        }

        /// <summary>Indexes every live object of the kind under its current id.</summary>
        private void SeedEnvironmentKindIndex(byte kind)
        {
            switch (kind)
            {
                case 1: SeedEnvironmentList(minorList, kind); break;
                case 2: SeedEnvironmentList(majorList, kind); break;
                case 3: SeedEnvironmentList(breakableList, kind); break;
                case 4: SeedEnvironmentList(tableList, kind); break;
            }
        }

        private void SeedEnvironmentList<T>(List<T> list, byte kind) where T : Component
        {
            for (int i = 0; i < list.Count; i++)
            {
                T item = list[i];
                if (item == null) continue;
                int id = EnvironmentId(kind, item);
                if (id > 0) IndexEnvironmentObject(id, item);
            }
        }

        private void LogEnvironmentResolveMiss(int id, byte kind, Vector2 position)
        {
            // Each id is logged once per floor (ClearEnvironmentState empties the set).
            if (!environmentMissLoggedIds.Add(id)) return;
            EnvironmentLogThrottled("resolve-miss-" + kind, "Environment object not found: id=" + id + " kind=" + kind +
                " pos=" + position + " source=" + environmentResolveSource + " live=" + environmentResolveListLive +
                " nearest=" + (environmentResolveNearestX1000 < 0 ? "-" : (environmentResolveNearestX1000 / 1000f).ToString("0.000")) +
                " staleIndex=" + environmentResolveIndexStale + " cacheExpired=" + environmentResolveCacheExpired);
        }

        private string DescribeEnvironmentIndex()
        {
            return "idx" + environmentIndex.Count + ":hit" + environmentIndexHits + ":miss" + environmentIndexMisses +
                ":stale" + environmentIndexStale + ":rebuild" + environmentIndexRebuilds + ":scan" + environmentIndexScans +
                ":lists" + minorList.Count + "/" + majorList.Count + "/" + breakableList.Count + "/" + tableList.Count;
        }

        /// <summary>A table's id follows its position; after a move it is indexed again under the
        /// id the move gave it.</summary>
        private void ReindexTableAfterMove(FlippableCover cover)
        {
            if (cover == null) return;
            int id = TableId(cover);
            if (id <= 0) return;
            Component indexed;
            if (!environmentIndex.TryGetValue(id, out indexed) || indexed != cover) IndexEnvironmentObject(id, cover);
        }

        /// <summary>Reads a folding-table state's source item (wire id at bytes 32-35): the
        /// table prefab to place comes from that item.</summary>
        private bool ReadFoldingTableSource(EnvironmentState state, int sourceWire)
        {
            FoldingTableItem item = EnvironmentPickupPrefab(sourceWire) as FoldingTableItem;
            if (item == null || item.TableToSpawn == null) return false;
            state.tableSourceWire = sourceWire;
            state.tablePrefab = item.TableToSpawn;
            return true;
        }

        private FlippableCover PlaceFoldingTable(FlippableCover prefab, Vector2 position)
        {
            GameObject made = UnityEngine.Object.Instantiate(prefab.gameObject, new Vector3(position.x, position.y, 0f), Quaternion.identity);
            FlippableCover table = made != null ? made.GetComponent<FlippableCover>() : null;
            if (table == null) { if (made != null) UnityEngine.Object.Destroy(made); return null; }
            if (table.specRigidbody != null) table.specRigidbody.Reinitialize();
            if (environmentSceneObjects.Add(table)) tableList.Add(table);
            return table;
        }

        /// <summary>Client: places the host's folding table (state status 2, kind 4) at the state's
        /// position under the state's id. False while it cannot be placed yet.</summary>
        private bool TrySpawnFoldingTable(EnvironmentState state)
        {
            if (state == null || state.kind != 4 || state.tablePrefab == null || !EnvironmentSceneReady()) return false;
            Component existing;
            if (environmentIndex.TryGetValue(state.id, out existing) && existing != null) return true;
            FlippableCover table = PlaceFoldingTable(state.tablePrefab, state.position);
            if (table == null) return false;
            environmentTableIdByInstance[table.GetInstanceID()] = state.id;
            IndexEnvironmentObject(state.id, table);
            return true;
        }

        /// <summary>Host: places the item's table at the cell and publishes it (kind 4, status 2,
        /// with the item's wire id) so clients place the same table.</summary>
        private FlippableCover SpawnFoldingTableAuthoritative(Vector2 cell, FoldingTableItem folding)
        {
            if (folding == null || folding.TableToSpawn == null) return null;
            int sourceWire = EnvironmentWirePickupId(folding.PickupObjectId);
            if (sourceWire < 0) return null;
            FlippableCover table = PlaceFoldingTable(folding.TableToSpawn, cell);
            if (table == null) return null;
            int id = TableId(table);
            if (id <= 0) { UnityEngine.Object.Destroy(table.gameObject); return null; }
            IndexEnvironmentObject(id, table);
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = 4 };
                environmentStates[id] = state;
            }
            state.kind = 4;
            state.position = TableWorldPosition(table);
            state.tableSourceWire = sourceWire;
            state.tablePrefab = folding.TableToSpawn;
            state.revision++;
            if (state.revision == 0) state.revision = 1;
            PublishEnvironmentState(state, 2);
            return table;
        }

        // Open delegate over AIActor's own table-line check (bound in the static constructor, EtgMultiplayerPlugin.StaticInit.cs):
        // roll damage reaches an enemy only when no table stands between it and the player.
        private static readonly Func<AIActor, SpeculativeRigidbody, SpeculativeRigidbody, bool> RollCheckTableRaycast;
    }
}
