// Stand-in for Unity: small engine types (layers, resources, assets, cursor, colliders, bodies, attributes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        private static readonly List<string> s_names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        // Layer names the code asks for get the next free layer index (up to 31).
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int index = s_names.IndexOf(layerName);
            if (index >= 0) return index;
            if (s_names.Count >= 32) return -1;
            s_names.Add(layerName);
            return s_names.Count - 1;
        }

        public static string LayerToName(int layer) { return layer >= 0 && layer < s_names.Count ? s_names[layer] : string.Empty; }
    }

    public static class Resources
    {
        // Scene objects of the type, inactive ones included, then the loaded assets (ScriptableObjects) of the type.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in Object.EnumerateLive(typeof(T), true)) list.Add((T)o);
            foreach (ScriptableObject asset in ScriptableObject.Loaded()) if (asset is T) list.Add((T)(Object)asset);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> list = new List<Object>(Object.EnumerateLive(type, true));
            foreach (ScriptableObject asset in ScriptableObject.Loaded()) if (type.IsInstanceOfType(asset)) list.Add(asset);
            return list.ToArray();
        }
    }

    // An asset object that lives outside the scene: loaded (made) once, it stays until it is destroyed.
    public class ScriptableObject : Object
    {
        private static readonly List<ScriptableObject> s_loaded = new List<ScriptableObject>();

        public ScriptableObject()
        {
            s_loaded.Add(this);
        }

        // The loaded assets, less the destroyed ones.
        internal static List<ScriptableObject> Loaded()
        {
            s_loaded.RemoveAll(asset => !asset);
            return new List<ScriptableObject>(s_loaded);
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum CursorLockMode
    {
        None = 0
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider2D : Behaviour
    {
    }

    public class Rigidbody : Component
    {
        public bool detectCollisions { get; set; } = true;
        public bool isKinematic { get; set; }
    }

    public sealed class Rigidbody2D : Component
    {
        public bool isKinematic { get; set; }
        public bool simulated { get; set; } = true;
    }

    public sealed class AnimationClip : Object
    {
        // Poses nothing: the stand-in keeps no animation curves.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public sealed class AnimationState
    {
        public AnimationClip clip { get; set; }
    }

    public sealed class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationState> m_states = new Dictionary<string, AnimationState>();

        public AnimationState this[string name]
        {
            get
            {
                AnimationState state;
                return m_states.TryGetValue(name, out state) ? state : null;
            }
        }
    }

    // An asynchronous load; the stand-in's loads finish at once.
    public class AsyncOperation : YieldInstruction
    {
        internal AsyncOperation() { }

        public bool isDone { get { return true; } }
        public float progress { get { return 1f; } }
        public bool allowSceneActivation { get; set; } = true;
    }

    // A loaded asset bundle. The stand-in loads none from disk, so a bundle holds no assets.
    public sealed class AssetBundle : Object
    {
        public bool isStreamedSceneAssetBundle { get; set; }

        public string[] GetAllAssetNames() { return new string[0]; }

        public T LoadAsset<T>(string name) where T : Object { return null; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; set; }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad = 0,
        BeforeSceneLoad = 1
    }
}
