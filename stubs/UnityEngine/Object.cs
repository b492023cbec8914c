// Stand-in for Unity: UnityEngine.Object, the base of every engine object, with the rule that a destroyed
// object compares equal to null.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId = 1;
        private int m_instanceId;
        private string m_name = string.Empty;
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = s_nextId++;
        }

        public string name
        {
            get { return NameOf(); }
            set { SetName(value); }
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string NameOf() { return m_name; }
        internal virtual void SetName(string value) { m_name = value ?? string.Empty; }

        public int GetInstanceID() { return m_instanceId; }

        public override int GetHashCode() { return m_instanceId; }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareObjects(this, (Object)other);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        private static bool IsAlive(Object o) { return (object)o != null && !o.m_destroyed; }

        private static bool CompareObjects(Object a, Object b)
        {
            bool aNull = !IsAlive(a);
            bool bNull = !IsAlive(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object a, Object b) { return CompareObjects(a, b); }
        public static bool operator !=(Object a, Object b) { return !CompareObjects(a, b); }
        public static implicit operator bool(Object o) { return IsAlive(o); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }

        // Moves the object's root to the DontDestroyOnLoad scene.
        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            GameObject go = target as GameObject;
            if (go == null && target is Component c) go = c.gameObject;
            if (go != null) go.transform.root.gameObject.scene = SceneManagement.SceneManager.DontDestroyOnLoadScene;
        }

        // Marks the object destroyed at once; GameObjects and Components override to take their parts along.
        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        // The copy goes under parent at the given world position and rotation.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = TransformOf(copy);
            if (t != null)
            {
                t.SetParent(parent, false);
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = TransformOf(copy);
            if (t != null) t.SetParent(parent, false);
            return copy;
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            Object copy = Instantiate(original);
            Transform t = TransformOf(copy);
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return go.CloneHierarchy(null);
            if (original is Component comp)
            {
                GameObject clone = comp.gameObject.CloneHierarchy(null);
                return clone.FindCloneOf(comp);
            }
            Object copy = (Object)original.MemberwiseCloneObject();
            copy.m_name = original.name + "(Clone)";
            return copy;
        }

        // A field-by-field copy with its own id; OnCloned then gives it its own copies of mutable state.
        internal object MemberwiseCloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_instanceId = s_nextId++;
            copy.m_destroyed = false;
            copy.OnCloned();
            return copy;
        }

        internal virtual void OnCloned() { }

        private static Transform TransformOf(Object o)
        {
            if (o is GameObject g) return g.transform;
            if (o is Component c) return c.transform;
            return null;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        public static Object FindObjectOfType(Type type)
        {
            foreach (Object o in EnumerateLive(type, false)) return o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in EnumerateLive(typeof(T), false)) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return new List<Object>(EnumerateLive(type, false)).ToArray();
        }

        // Live scene objects of a type: GameObjects and the components on them.
        internal static IEnumerable<Object> EnumerateLive(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.AllObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
                {
                    foreach (Component c in go.ComponentList())
                    {
                        if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
                    }
                }
            }
        }
    }

    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }
}
