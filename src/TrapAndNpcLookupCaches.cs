/*
 * Keeps per-dungeon lookup state so that trap and NPC scans are not repeated every call.
 * TrapLookupCache maps positive ids to items, and all entries are dropped whenever SyncDungeon
 * sees a different dungeon object. A rebuild is BeginRebuild followed by AddRebuilt calls, after
 * which ShouldRebuild stays false until the cooldown passes. NeedsGunslingNpcRescan applies a
 * similar rule to the NPC cache from values the caller passes in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>Dungeon-owned trap lookup by id, cleared when the dungeon changes and rebuilt at most once per cooldown.</summary>
    internal sealed class TrapLookupCache<T> where T : class
    {
        internal const float RebuildCooldownSeconds = 2f;

        private readonly Dictionary<int, T> byId = new Dictionary<int, T>();
        private object cachedDungeon;
        private bool warm;
        private float nextRebuildAt;

        internal int Count { get { return byId.Count; } }
        internal bool IsWarm { get { return warm; } }
        internal Dictionary<int, T>.ValueCollection Values { get { return byId.Values; } }

        internal void Clear()
        {
            byId.Clear(); cachedDungeon = null; warm = false; nextRebuildAt = 0f;
        }
        internal void SyncDungeon(object dungeon)
        {
            // The check is by reference, so a different dungeon object always resets the cache
            // even if it looks equal.
            if (object.ReferenceEquals(cachedDungeon, dungeon)) return;
            cachedDungeon = dungeon; byId.Clear(); warm = false; nextRebuildAt = 0f;
        }
        internal bool TryGetCached(int id, out T item) { return byId.TryGetValue(id, out item); }
        internal void Remove(int id) { byId.Remove(id); }
        /// <summary>
        /// A time of 0 always forces a rebuild; otherwise, after BeginRebuild(10) this stays false
        /// until now reaches 12.
        /// </summary>
        internal bool ShouldRebuild(float now) { return !warm || now == 0f || now >= nextRebuildAt; }
        internal void BeginRebuild(float now)
        {
            // The map is emptied and marked warm before any AddRebuilt call, so items not re-added
            // in this pass are gone.
            byId.Clear(); warm = true; nextRebuildAt = now + RebuildCooldownSeconds;
        }
        internal void AddRebuilt(int id, T item)
        {
            // Non-positive ids and null items are dropped silently, which keeps id 0 free as a
            // "none" value.
            if (id > 0 && item != null) byId[id] = item;
        }
    }

    internal static class TrapAndNpcLookupRules
    {
        internal static bool NeedsGunslingNpcRescan(object cachedDungeon, object currentDungeon, bool cacheExists, bool hasAliveEntry, float now, float nextEmptyScanAt)
        {
            // A dungeon change or a missing cache always forces a rescan, whatever the other
            // inputs are.
            if (!object.ReferenceEquals(cachedDungeon, currentDungeon) || !cacheExists) return true;
            // While a live entry exists no rescan happens; an empty cache is rescanned only once
            // now passes nextEmptyScanAt, or when now is 0.
            return !hasAliveEntry && (now == 0f || now >= nextEmptyScanAt);
        }
    }
}
