// Stand-in for Unity: GameObject, the holder of components in the scene hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> s_all = new List<GameObject>();
        private readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        private string m_goName = string.Empty;
        private SceneManagement.Scene m_scene;

        public GameObject() : this(string.Empty) { }

        public GameObject(string name)
        {
            m_goName = name ?? string.Empty;
            tag = "Untagged";
            scene = SceneManagement.SceneManager.GetActiveScene();
            m_transform = new Transform();
            Attach(m_transform);
            s_all.Add(this);
        }

        internal override string NameOf() { return m_goName; }
        internal override void SetName(string value) { m_goName = value ?? string.Empty; }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored here, unlike Unity, where setting a tag that is not defined in the
        /// tag manager throws.
        /// </summary>
        public string tag { get; set; }

        // Children are in their root's scene.
        public SceneManagement.Scene scene
        {
            get { return m_transform.parent == null ? m_scene : m_transform.root.gameObject.scene; }
            internal set { m_scene = value; }
        }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf) return false;
                Transform p = m_transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string t) { return tag == t; }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) HierarchyActiveChanged(now);
        }

        // Sends Awake/OnEnable or OnDisable down the hierarchy when its active state in the hierarchy flips.
        internal void HierarchyActiveChanged(bool nowActive)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (!(c is Behaviour b) || b.m_destroyed) continue;
                if (nowActive)
                {
                    b.EnsureAwake();
                    if (b.enabled) b.SendEnabled(true);
                }
                else if (b.enabled && b.m_awoken)
                {
                    b.SendEnabled(false);
                }
            }
            for (int i = 0; i < m_transform.childCount; i++)
            {
                GameObject child = m_transform.GetChild(i).gameObject;
                if (child.m_activeSelf) child.HierarchyActiveChanged(nowActive);
            }
        }

        internal static List<GameObject> AllObjects() { return new List<GameObject>(s_all); }
        internal List<Component> ComponentList() { return m_components; }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return null;
            Component c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            // Only ParticleSystem gets a companion component added; unlike Unity, RequireComponent
            // attributes on other types add nothing here.
            if (c is ParticleSystem && GetComponent(typeof(ParticleSystemRenderer)) == null) Attach(new ParticleSystemRenderer());
            if (c is Behaviour b && activeInHierarchy)
            {
                b.EnsureAwake();
                if (b.enabled && !b.m_destroyed) b.SendEnabled(true);
            }
            return c;
        }

        internal void RemoveComponent(Component c) { m_components.Remove(c); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && c.GetType().Name == type) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            CollectComponents(typeof(T), list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            CollectComponents(typeof(T), results);
        }

        public Component[] GetComponents(Type type)
        {
            List<Component> list = new List<Component>();
            CollectComponents(type, list);
            return list.ToArray();
        }

        internal void CollectComponents<T>(Type type, List<T> into)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c)) into.Add((T)(object)c);
            }
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component own = GetComponent(type);
            if (own != null) return own;
            for (int i = 0; i < m_transform.childCount; i++)
            {
                Component found = m_transform.GetChild(i).gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(typeof(T), includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(typeof(T), includeInactive, result);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> list = new List<Component>();
            CollectInChildren(type, includeInactive, list);
            return list.ToArray();
        }

        private void CollectInChildren<T>(Type type, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !activeInHierarchy) return;
            CollectComponents(type, into);
            for (int i = 0; i < m_transform.childCount; i++)
            {
                m_transform.GetChild(i).gameObject.CollectInChildren(type, includeInactive, into);
            }
        }

        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

        public Component GetComponentInParent(Type type)
        {
            // The walk returns matches on inactive objects too, whereas Unity's
            // GetComponentInParent skips components on inactive GameObjects unless asked to
            // include them.
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                string trimmed = name.TrimStart('/');
                int slash = trimmed.IndexOf('/');
                string rootName = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                foreach (GameObject go in s_all)
                {
                    if (go.m_transform.parent != null || go.m_goName != rootName || !go.activeInHierarchy) continue;
                    if (slash < 0) return go;
                    Transform t = go.m_transform.Find(trimmed.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (GameObject go in s_all)
            {
                if (go.m_goName == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        public static GameObject FindGameObjectWithTag(string tag) { return FindWithTag(tag); }

        /// <summary>
        /// A tag that is not defined just finds nothing here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindWithTag(string tag)
        {
            foreach (GameObject go in s_all)
            {
                if (go.tag == tag && go.activeInHierarchy) return go;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy)
            {
                foreach (Component c in m_components.ToArray())
                {
                    if (c is Behaviour b && b.enabled && b.m_awoken && !b.m_destroyed) b.SendEnabled(false);
                }
            }
            for (int i = m_transform.childCount - 1; i >= 0; i--)
            {
                m_transform.GetChild(i).gameObject.DestroyNow();
            }
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Messages.Send(mb, "OnDestroy");
                c.m_destroyed = true;
                if (c is MonoBehaviour m) m.StopAllCoroutines();
            }
            m_destroyed = true;
            Transform parent = m_transform.parent;
            if (parent != null) parent.RemoveChild(m_transform);
            s_all.Remove(this);
        }

        // Copies this object, its components (field by field) and its children; references inside the copy that
        // pointed into the original hierarchy are pointed at the matching copies.
        internal GameObject CloneHierarchy(Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(Cloning.IdentityComparer.Instance);
            GameObject copy = CloneShallow(map, parent);
            copy.m_goName = m_goName + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is Component c && !(c is Transform)) Cloning.RemapFields(c, map);
            }
            copy.m_transform.localPosition = m_transform.localPosition;
            copy.m_transform.localRotation = m_transform.localRotation;
            copy.m_transform.localScale = m_transform.localScale;
            if (copy.activeInHierarchy) copy.WakeNewCopy();
            return copy;
        }

        private GameObject CloneShallow(Dictionary<Object, Object> map, Transform parent)
        {
            GameObject copy = new GameObject(m_goName);
            copy.m_activeSelf = m_activeSelf;
            copy.layer = layer;
            copy.tag = tag;
            map[this] = copy;
            map[m_transform] = copy.m_transform;
            if (parent != null) parent.AddChild(copy.m_transform);
            copy.m_transform.localPosition = m_transform.localPosition;
            copy.m_transform.localRotation = m_transform.localRotation;
            copy.m_transform.localScale = m_transform.localScale;
            foreach (Component c in m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // and the copy shares reference-type contents such as lists and arrays with the
                // original; Unity copies only serialized fields and gives the copy its own
                // serialized collections.
                Component cc = (Component)c.MemberwiseCloneObject();
                cc.m_gameObject = copy;
                if (cc is Behaviour b) b.ResetLifecycle();
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            for (int i = 0; i < m_transform.childCount; i++)
            {
                m_transform.GetChild(i).gameObject.CloneShallow(map, copy.m_transform);
            }
            return copy;
        }

        private void WakeNewCopy()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour b && !b.m_destroyed)
                {
                    b.EnsureAwake();
                    if (b.enabled && !b.m_destroyed) b.SendEnabled(true);
                }
            }
            for (int i = 0; i < m_transform.childCount; i++)
            {
                GameObject child = m_transform.GetChild(i).gameObject;
                if (child.m_activeSelf) child.WakeNewCopy();
            }
        }

        // The copy of a component sits at the same index on the copied object.
        internal Object FindCloneOf(Component original)
        {
            int index = original.gameObject.m_components.IndexOf(original);
            return index >= 0 && index < m_components.Count ? m_components[index] : null;
        }
    }
}
