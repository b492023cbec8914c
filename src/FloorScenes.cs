using System.Collections.Generic;
using Dungeonator;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    // One-level identity for a dungeon instance's load sources. The prototype
    // may come from Resources, but its room topology lives in this exact scene
    // or in the sibling scene holding _Rooms or _Doors.
    internal struct FloorScenes
    {
        private readonly Dungeon dungeon;
        private readonly GameObject roomsHost;

        internal FloorScenes(Dungeon dungeon)
        {
            this.dungeon = dungeon;
            // If _Rooms is absent or sits in the dungeon's own scene, _Doors is tried instead.
            roomsHost = GameObject.Find("_Rooms");
            if (roomsHost == null || roomsHost.scene == dungeon.gameObject.scene)
                roomsHost = GameObject.Find("_Doors");
            // A host in the dungeon's own scene adds no second scene, so only a different scene is
            // kept.
            if (roomsHost != null && roomsHost.scene == dungeon.gameObject.scene)
                roomsHost = null;
        }

        internal bool Contains(GameObject target)
        {
            return target.scene == dungeon.gameObject.scene
                || (roomsHost != null && target.scene == roomsHost.scene);
        }

        /// <summary>
        /// Pass 0 reads the dungeon scene and pass 1 the sibling scene. It returns false when no
        /// pass remains, so callers can loop until false.
        /// </summary>
        internal bool ReadRoots(int pass, List<GameObject> roots)
        {
            roots.Clear();
            if (pass == 0) dungeon.gameObject.scene.GetRootGameObjects(roots);
            else if (pass == 1 && roomsHost != null)
                roomsHost.scene.GetRootGameObjects(roots);
            else return false;
            return true;
        }
    }
}
