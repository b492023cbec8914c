/*
 * Keeps one flat list of every MonoBehaviour, inactive ones included, found under the current
 * floor's scene roots, and hands out per-type arrays filtered from that list. RefreshIfNeeded must
 * run before Candidates or the typed properties. It rebuilds the list when the dungeon object, its
 * scene, the floor number or the room count changes, or on request once RefreshSeconds have
 * passed, and each rebuild empties the per-type cache. Candidates filters the list once per type
 * and reuses that array until the next rebuild or Clear. LoadedGoopCatalog keeps a separate,
 * similarly timed result of a search over all loaded objects. Shared is the single process-wide
 * instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    /// <summary>Cached component snapshots of the current floor's scene roots, refreshed on floor change or periodically.</summary>
    internal sealed class HiddenFloorSceneCache
    {
        /// <summary>
        /// The same interval applies to both same-floor component rebuilds and goop catalog
        /// reloads.
        /// </summary>
        internal const float RefreshSeconds = 2f;
        Dungeonator.Dungeon dungeon;
        int floor;
        Scene dungeonScene;
        int roomCount;
        float refreshAt;
        /// <summary>
        /// Scratch buffers reused across rebuilds and emptied afterwards, so they hold no scene
        /// objects between calls.
        /// </summary>
        readonly List<GameObject> roots = new List<GameObject>();
        readonly List<MonoBehaviour> rootComponents = new List<MonoBehaviour>();
        readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        /// <summary>
        /// Maps each requested type to its filtered array. It is cleared on every rebuild so stale
        /// arrays are never served.
        /// </summary>
        readonly Dictionary<Type, Array> typed = new Dictionary<Type, Array>();
        Dungeonator.Dungeon goopCatalogDungeon;
        int goopCatalogFloor;
        float goopCatalogRefreshAt;
        AppliesGoopDoerModifier[] goopCatalog;

        internal CrestDoorController[] CrestDoors { get { return Candidates<CrestDoorController>(); } }
        internal SecretFloorInteractableController[] SecretInteractables { get { return Candidates<SecretFloorInteractableController>(); } }
        internal FireplaceController[] Fireplaces { get { return Candidates<FireplaceController>(); } }
        internal SellCellController[] SellCells { get { return Candidates<SellCellController>(); } }
        internal HellDragZoneController[] HellDragZones { get { return Candidates<HellDragZoneController>(); } }
        internal ResourcefulRatMinesHiddenTrapdoor[] RatTrapdoors { get { return Candidates<ResourcefulRatMinesHiddenTrapdoor>(); } }
        internal SimpleSecretRoomTrigger[] SimpleSecretSwitches { get { return Candidates<SimpleSecretRoomTrigger>(); } }
        internal BabyDragunJailController[] BabyDragunJails { get { return Candidates<BabyDragunJailController>(); } }
        internal DemonFaceController[] DemonFaces { get { return Candidates<DemonFaceController>(); } }

        internal void Clear()
        {
            // Nulling the dungeon makes the next RefreshIfNeeded fail its same-dungeon test and
            // rebuild, and nulling the goop catalog forces a reload.
            dungeon = null;
            components.Clear();
            typed.Clear();
            goopCatalogDungeon = null;
            goopCatalog = null;
        }

        internal bool RefreshIfNeeded(Dungeonator.Dungeon current, int currentFloor, float now,
            bool refreshSameFloor)
        {
            if (current == null || current.data == null || !current.gameObject.scene.IsValid())
            {
                // ReferenceEquals tests the plain C# reference instead of Unity's overloaded null
                // check, so an entry held for a destroyed dungeon is still seen and cleared.
                if (!ReferenceEquals(dungeon, null)) Clear();
                return false;
            }
            Scene scene = current.gameObject.scene;
            int roomObjects = current.data.rooms == null ? 0 : current.data.rooms.Count;
            bool same = ReferenceEquals(dungeon, current) && dungeonScene == scene && floor == currentFloor;
            // For example, calling with refreshSameFloor on the same floor at now = 5 after a
            // rebuild at 4 keeps the cache until 6. A change in room count rebuilds at once.
            if (same && roomCount == roomObjects
                && (!refreshSameFloor || now < refreshAt)) return true;
            dungeon = current;
            dungeonScene = scene;
            floor = currentFloor;
            roomCount = roomObjects;
            refreshAt = now + RefreshSeconds;
            typed.Clear();
            components.Clear();
            FloorScenes floorScenes = new FloorScenes(current);
            // Root lists are read for index 0, 1 and so on, until ReadRoots reports that no more
            // exist.
            for (int index = 0; floorScenes.ReadRoots(index, roots); index++)
            {
                foreach (GameObject root in roots)
                {
                    if (root == null) continue;
                    // Passing true includes inactive children. This overload refills
                    // rootComponents on each call, so its contents are copied into components
                    // right away.
                    root.GetComponentsInChildren(true, rootComponents);
                    components.AddRange(rootComponents);
                }
            }
            rootComponents.Clear();
            roots.Clear();
            return true;
        }

        internal T[] Candidates<T>() where T : Component
        {
            Array cached;
            // Before the first rebuild, or after Clear, the component list is empty and every type
            // yields an empty array.
            if (typed.TryGetValue(typeof(T), out cached)) return (T[])cached;
            List<T> list = null;
            for (int index = 0; index < components.Count; index++)
            {
                // The cast goes through object because the list holds MonoBehaviour while T is
                // only constrained to Component. Objects that do not match become null and are
                // skipped.
                T item = (object)components[index] as T;
                if (item == null) continue;
                if (list == null) list = new List<T>();
                list.Add(item);
            }
            // The same array is returned to every caller, and all types with no match share one
            // empty array, so callers must not modify the result.
            T[] result = list == null ? Empty<T>.Items : list.ToArray();
            typed.Add(typeof(T), result);
            return result;
        }

        internal AppliesGoopDoerModifier[] LoadedGoopCatalog(Dungeonator.Dungeon current,
            int currentFloor, float now)
        {
            // The catalog is reloaded when it is missing, when the dungeon object or floor number
            // changes, or once RefreshSeconds have passed since the last load.
            if (goopCatalog == null || !ReferenceEquals(goopCatalogDungeon, current)
                || goopCatalogFloor != currentFloor || now >= goopCatalogRefreshAt)
            {
                goopCatalog = Resources.FindObjectsOfTypeAll<AppliesGoopDoerModifier>();
                goopCatalogDungeon = current;
                goopCatalogFloor = currentFloor;
                goopCatalogRefreshAt = now + RefreshSeconds;
            }
            return goopCatalog;
        }

        internal static readonly HiddenFloorSceneCache Shared = new HiddenFloorSceneCache();
        /// <summary>
        /// One zero-length array per element type, shared so that empty results allocate nothing.
        /// </summary>
        internal static class Empty<T> { internal static readonly T[] Items = new T[0]; }
    }
}
