// Stand-in for Unity: scenes. One scene is loaded for the whole run; DontDestroyOnLoad moves an object's root
// to the DontDestroyOnLoad scene.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int m_handle;

        internal Scene(int handle, string name, int buildIndex)
        {
            m_handle = handle;
            this.name = name;
            this.buildIndex = buildIndex;
        }

        public string name { get; }
        public int buildIndex { get; }
        public bool isLoaded { get { return m_handle != 0; } }

        public bool IsValid() { return m_handle != 0; }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (GameObject go in GameObject.AllObjects())
            {
                if (go.transform.parent == null && go.scene == this) rootGameObjects.Add(go);
            }
        }

        public static bool operator ==(Scene a, Scene b) { return a.m_handle == b.m_handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_handle != b.m_handle; }
        public override bool Equals(object other) { return other is Scene s && s.m_handle == m_handle; }
        public override int GetHashCode() { return m_handle; }
    }

    /// <summary>
    /// Empty in this stub; Unity's LoadSceneMode has Single and Additive.
    /// </summary>
    public enum LoadSceneMode
    {
    }

    public static class SceneManager
    {
        private static readonly Scene s_active = new Scene(1, "Main", 0);

        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1, "DontDestroyOnLoad", -1);

        /// <summary>
        /// Never raised in this stub, which loads no scene; Unity raises it after each scene load.
        /// </summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() { return s_active; }
    }
}
