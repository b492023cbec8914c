// Stand-in for the game's assembly (Assembly-CSharp): the bundled libraries the plug-in touches: the audio engine
// (Ak*), pathfinding, the prefab pool, the tunnel effect and namespaces the plug-in imports. Plain state; no sound
// plays and no path is searched.
using System;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public enum AKRESULT { AK_Fail, AK_Success }

public enum AkCallbackType { }

public class AkCallbackInfo
{
}

public delegate void AkEventCallback(object cookie, AkCallbackType type, AkCallbackInfo info);

public class AkAudioListener : MonoBehaviour
{
}

// The audio engine: events are counted per game object and nothing plays.
public static class AkSoundEngine
{
    private static uint s_nextPlayingId;
    private static readonly HashSet<GameObject> s_registered = new HashSet<GameObject>();

    public static bool IsInitialized() { return true; }

    /// <summary>
    /// Every call returns a new, nonzero playing ID and plays nothing, even for a null object or an
    /// unknown event name, unlike Wwise, which returns 0 (AK_INVALID_PLAYING_ID) when a post fails.
    /// </summary>
    public static uint PostEvent(string eventName, GameObject gameObject) { return ++s_nextPlayingId; }

    /// <summary>
    /// The callback and cookie are ignored, so the callback is never called, unlike Wwise, which
    /// calls it for the callback types asked for in flags, such as the end of the event.
    /// </summary>
    public static uint PostEvent(string eventName, GameObject gameObject, uint flags, AkEventCallback callback, object cookie)
    {
        return ++s_nextPlayingId;
    }

    public static AKRESULT RegisterGameObj(GameObject gameObject)
    {
        if (gameObject == null) return AKRESULT.AK_Fail;
        s_registered.Add(gameObject);
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnregisterGameObj(GameObject gameObject)
    {
        return s_registered.Remove(gameObject) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    }

    public static AKRESULT SetObjectPosition(GameObject gameObject, float posX, float posY, float posZ, float frontX, float frontY, float frontZ, float topX, float topY, float topZ)
    {
        return gameObject == null ? AKRESULT.AK_Fail : AKRESULT.AK_Success;
    }

    public static AKRESULT SetSwitch(string switchGroup, string switchState, GameObject gameObject)
    {
        return gameObject == null ? AKRESULT.AK_Fail : AKRESULT.AK_Success;
    }

    /// <summary>
    /// Stops nothing in this stub, unlike Wwise, which stops every sound playing on that game
    /// object.
    /// </summary>
    public static void StopAll(GameObject gameObject) { }

    /// <summary>
    /// Count is always set to 0 and the array is left untouched, unlike Wwise, which fills
    /// playingIds with the IDs of the sounds playing on the object and sets count to how many there
    /// are.
    /// </summary>
    public static AKRESULT GetPlayingIDsFromGameObject(GameObject gameObject, ref uint count, uint[] playingIds)
    {
        count = 0;
        return gameObject == null ? AKRESULT.AK_Fail : AKRESULT.AK_Success;
    }
}

namespace Pathfinding
{
    public delegate bool CellValidator(IntVector2 cellPos);

    public class Pathfinder : MonoBehaviour
    {
        private static Pathfinder m_instance;

        public static Pathfinder Instance
        {
            get { return m_instance; }
            set { m_instance = value; }
        }

        public static bool HasInstance { get { return m_instance != null; } }

        public void InitializeRegion(DungeonData data, IntVector2 basePosition, IntVector2 dimensions) { }

        public void DeregisterObstacle(OccupiedCells cells, RoomHandler room) { }
    }
}

namespace PathologicalGames
{
    // The pool behind SpawnManager.PoolManager; the plug-in removes a reflected projectile from it by reflection.
    public class SpawnPool
    {
        private readonly List<Transform> m_spawned = new List<Transform>();

        public void Remove(Transform instance) { m_spawned.Remove(instance); }
    }

    public class PrefabPool
    {
        private readonly List<Transform> m_spawned = new List<Transform>();
        private readonly List<Transform> m_despawned = new List<Transform>();

        private Transform prefab;

        internal Transform SpawnInstance(Vector3 pos, Quaternion rot)
        {
            Transform inst;
            if (m_despawned.Count > 0)
            {
                inst = m_despawned[m_despawned.Count - 1];
                m_despawned.RemoveAt(m_despawned.Count - 1);
            }
            else
            {
                inst = prefab != null ? ((GameObject)UnityEngine.Object.Instantiate(prefab.gameObject)).transform : new GameObject("pooled").transform;
            }
            inst.position = pos;
            inst.rotation = rot;
            inst.gameObject.SetActive(true);
            m_spawned.Add(inst);
            return inst;
        }

        internal bool DespawnInstance(Transform xform, bool sendEventMessage)
        {
            if (!m_spawned.Remove(xform)) return false;
            m_despawned.Add(xform);
            xform.gameObject.SetActive(false);
            return true;
        }
    }
}

namespace Kvant
{
    public class Tunnel : MonoBehaviour
    {
        public float radius = 1f;
        public float height = 1f;
        public float offset;
        public int noiseRepeat = 1;
        public float noiseFrequency = 1f;
        public int noiseDepth = 1;
        public float noiseClampMin;
        public float noiseClampMax = 1f;
        public float noiseElevation;
        public float noiseWarp;
        public Color lineColor = Color.white;
        public Material sharedMaterial;

        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }
    }
}

namespace FullInspector { internal static class NamespaceAnchor { } }
namespace FullSerializer { internal static class NamespaceAnchor { } }
namespace tk2dRuntime.TileMap { internal static class NamespaceAnchor { } }
namespace DaikonForge.Tween { internal static class NamespaceAnchor { } }
namespace HutongGames.PlayMaker.Events { internal static class NamespaceAnchor { } }

// Plays the audio events named on animation frames; the stand-in plays nothing.
public class AudioAnimatorListener : BraveBehaviour
{
    private void HandleAnimationEvent(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip, int frameNo)
    {
        tk2dSpriteAnimationFrame frame = clip == null || frameNo < 0 || frameNo >= clip.frames.Length ? null : clip.frames[frameNo];
        if (frame != null && !string.IsNullOrEmpty(frame.eventAudio)) AkSoundEngine.PostEvent(frame.eventAudio, gameObject);
    }
}
